/*
 * Declares the kinds of chat action, each with several alias names, and the result of running an
 * action.
 */
namespace Cydatra.Core
{
    public enum ChatActionKind { ModeFull, ModeBrowser, SendLogs, GetCustomPrice, FullTunnel = ModeFull, SwitchFull = ModeFull, BrowserMode = ModeBrowser, SwitchProxy = ModeBrowser, ManualLogs = SendLogs }
    public enum ChatActionResult { None, Done, Unavailable, Failed }
}
