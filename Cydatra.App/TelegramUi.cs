/*
 * Declares Telegram presence-source and outcome-tone enums across two namespaces.
 */
using System.Windows.Forms;

namespace Cydatra.App
{
    internal enum TelegramPresenceSource { None, Classic, Store }
}

namespace Cydatra.App.Ui
{
    /// <summary>
    /// Neutral equals None; Positive equals Success.
    /// </summary>
    internal enum TgOutcomeTone { None, Success, Warn, Neutral = None, Positive = Success }
}
