namespace Cydatra.Core {
    /// <summary>
    /// Завершается ли сеанс Windows: сигнал получен не раньше чем <see cref="WindowMs"/> назад.
    /// </summary>
    public static class SessionEndPolicy {
        public const int WindowMs = 300000;

        public static bool IsEndingNow(bool signalSeen, int msSinceSignal) {
            // 300000 ms is five minutes. A signal exactly five minutes old no longer counts, and a
            // negative age does.
            return signalSeen && msSinceSignal < WindowMs;
        }
    }
}
