namespace Cydatra.Core
{
    public enum ChatActionKind { ModeFull, ModeBrowser, SendLogs }
    public enum ChatActionResult { None, Done, Unavailable, Failed }
}
