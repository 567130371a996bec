/*
 * Maps a click, given the connection state and the account flags, to one action.
 */
namespace Cydatra.App {
    using Ui;

    static class DialClickPolicy {
        /// <summary>
        /// Local line state is authoritative over a possibly stale account status.
        /// </summary>
        public static DialClickAction Decide(UiConnectionState state, string accountStatus,
                                             bool signedOut, bool manualKey) {
            if (state == UiConnectionState.Disconnecting) {
                return DialClickAction.None;
            }
            // A connected or connecting line gets Connect before any account check, so the
            // signed-out and expired flags cannot block it.
            if (state == UiConnectionState.Connected || state == UiConnectionState.Connecting) {
                return DialClickAction.Connect;
            }
            if (signedOut) {
                return DialClickAction.OpenAuth;
            }
            // The status must equal expired exactly, case included; with a manual key it falls
            // through, so disconnected plus expired plus a manual key gives Connect.
            if (!manualKey && string.Equals(accountStatus, "expired", System.StringComparison.Ordinal)) {
                return DialClickAction.OpenRenew;
            }
            return DialClickAction.Connect;
        }
    }
}
