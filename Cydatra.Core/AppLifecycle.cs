/*
 * Declares the choices for launching an installer, the outcomes of an autostart refresh, and the
 * assembly-internal states of an autostart task.
 */
namespace Cydatra.Core
{
    public enum InstallerLaunch { Allow, SkipCooldown, AskHuman }
    public enum AutostartRefreshOutcome { Skipped, Unavailable, Missing, Current, RewrittenViaApi, RewrittenViaSchtasks, Failed, None, TaskRegistrationFailed, LegacyValueRemoved, LegacyValueRemovalFailed, LegacyValueClearFailed }
    enum AutostartTaskState { Unavailable, Missing, Current, Stale }
}
