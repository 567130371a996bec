namespace Cydatra.Core
{
    public static class ReconnectStartPolicy
    {
        /// <summary>
        /// Решает, начинать ли переподключение с другой ноды: при автопереподключении
        /// со включённым противоядием от петли, либо когда ядро упало во время дозвона
        /// по причине, которая не считается местной
        /// </summary>
        public static bool PreferDifferentNode(bool wasAutoReconnect, bool loopAntidote, bool crashedDuringConnect, CoreFailKind kind)
        {
            // With the antidote on, an automatic reconnect switches nodes whatever the crash
            // state.
            if (wasAutoReconnect && loopAntidote) return true;
            // Otherwise only a crash during connecting that is not classed as local moves to
            // another node.
            return crashedDuringConnect && !CoreFailureClassifier.IsLocal(kind);
        }
    }
}
