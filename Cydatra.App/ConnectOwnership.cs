namespace Cydatra.App {
    using Core;

    static class ConnectOwnership {
        /// <summary>
        /// True when attempt <paramref name="attemptEpoch"/> is still the current owner.
        /// </summary>
        public static bool MayAbort(int attemptEpoch, int ownerEpoch) {
            // A superseded attempt sees a different epoch and must not abort the newer attempt's
            // work.
            return attemptEpoch == ownerEpoch;
        }
    }

    /// <summary>
    /// Connects on start only for a Windows launch with auto-connect on, no URI command,
    /// and while still disconnected.
    /// </summary>
    static class StartupConnectPolicy {
        public static bool ShouldConnectOnStart(bool launchedByWindows, bool autoConnectEnabled,
                                                bool hasUriCommand, bool disconnected) {
            // Any single false condition, including a pending URI command, skips auto-connect.
            return launchedByWindows && autoConnectEnabled && !hasUriCommand && disconnected;
        }
    }
}
