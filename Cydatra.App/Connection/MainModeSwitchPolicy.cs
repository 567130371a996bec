using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// The «Весь трафик / Только браузер» switch on the main screen.
    /// </summary>
    internal static class MainModeSwitchPolicy
    {
        /// <summary>
        /// While connected the switch shows the mode that actually runs (a fallback to the
        /// browser-only mode included); otherwise the mode the user chose.
        /// </summary>
        public static ConnectionMode ModeToShow(bool connected, ConnectionMode active, ConnectionMode selected)
        {
            // While connected the switch shows the active mode, so a fallback to browser-only is
            // visible instead of the user's unchanged choice.
            return connected ? active : selected;
        }

        /// <summary>
        /// Mid-connection a flip is refused, and so is choosing the mode that already runs.
        /// A connected session switches by reconnecting; otherwise the choice is only saved.
        /// </summary>
        public static MainModeSwitchAction Decide(bool busy, bool connected, ConnectionMode active, ConnectionMode chosen)
        {
            if (busy)
            {
                // Busy wins over everything: a flip during a connect is dropped, not saved for
                // later.
                return MainModeSwitchAction.Ignore;
            }
            if (!connected)
            {
                return MainModeSwitchAction.SaveOnly;
            }
            // A different mode while connected is saved and takes effect only through the
            // reconnect.
            return chosen == active ? MainModeSwitchAction.Ignore : MainModeSwitchAction.SaveAndReconnect;
        }
    }
}
