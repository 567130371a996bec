namespace Cydatra.Core
{
    public enum InstallerLaunch { Allow, SkipCooldown, AskHuman }
    public enum AutostartRefreshOutcome { Skipped, Unavailable, Missing, Current, RewrittenViaApi, RewrittenViaSchtasks, Failed, LegacyValueRemoved, LegacyValueRemovalFailed, LegacyValueClearFailed, None = Skipped, TaskRegistrationFailed = Failed }
    enum AutostartTaskState { Unavailable, Missing, Current, Stale }
}
