/*
 * Declares the sources of a browser recheck; Tick and WindowActivated are aliases of Auto and
 * Focus.
 */
namespace Cydatra.Core
{
    public enum BrowserRecheckSource { Auto, Focus, AfterOpen, Tick = Auto, WindowActivated = Focus }
}
