namespace Cydatra.Core
{
    // Какая подсказка должна быть на кнопках запуска/остановки, пока виртуального сетевого
    // адаптера ещё нет.
    public static class AdapterWaitHintPolicy
    {
        // Время ожидания, после которого показывается подсказка о долгом ожидании.
        public const int LongWaitAfterMs = 15000;

        public const string LongWaitText = "Windows создаёт сетевое подключение — иногда это занимает до минуты";

        public static AdapterWaitHint HintAt(int elapsedMs, bool firstTime)
        {
            // The first launch wins over elapsed time and keeps the FirstTime hint even after
            // LongWaitAfterMs.
            if (firstTime) return AdapterWaitHint.FirstTime;
            // The bound is strict: at 14999 ms the hint stays Default, and from exactly 15000 ms
            // it becomes LongWait.
            if (elapsedMs < LongWaitAfterMs) return AdapterWaitHint.Default;
            return AdapterWaitHint.LongWait;
        }

        // При первом запуске кнопка не переключается.
        public static bool NeedsSwitch(bool firstTime)
        {
            return !firstTime;
        }
    }
}
