/*
 * Decides whether to relaunch the update installer from the last attempted version, its time and
 * how many attempts it has had. A version change resets the count through NextAttemptCount,
 * repeated tries of the same version are spaced by CooldownMinutes, and after MaxSilentAttempts
 * the decision escalates to AskHuman once per AskIntervalMinutes; DecisionLine formats the result
 * for the log.
 */
using System;
using System.Globalization;

namespace Cydatra.Core {
    /// <summary>
    /// Можно ли снова запустить установщик той же или новой версии.
    /// </summary>
    public static class UpdateRetryPolicy {
        public const int CooldownMinutes = 15;
        public const int MaxSilentAttempts = 3;
        public const int AskIntervalMinutes = 60;
        private const int ClockSkewToleranceHours = 24;

        public static InstallerLaunch ShouldLaunchInstaller(
                string currentVersion
                , string targetVersion
                , string lastAttemptVersion
                , DateTime? lastAttemptUtc
                , int attemptCount
                , DateTime nowUtc) {
            // With no record of a previous attempt the launch is always allowed.
            if (!lastAttemptUtc.HasValue || string.IsNullOrEmpty(lastAttemptVersion)) {
                return InstallerLaunch.Allow;
            }

            TimeSpan sinceLast = nowUtc - lastAttemptUtc.Value;
            // A clock that moved back by up to a day still goes through the rules below, where a
            // negative sinceLast counts as inside the waiting period.
            if (sinceLast < TimeSpan.Zero && sinceLast < TimeSpan.FromHours(-ClockSkewToleranceHours)) {
                return InstallerLaunch.Allow; // часы ушли назад больше чем на сутки
            }

            if (!string.Equals((targetVersion ?? string.Empty).Trim(), lastAttemptVersion.Trim(), StringComparison.Ordinal)) {
                // A target newer than the last attempted version skips the wait; an older or
                // unparseable one waits out the cooldown.
                if (UpdateNoticePolicy.IsNewerSafe(lastAttemptVersion, targetVersion)) {
                    return InstallerLaunch.Allow;
                }

                return sinceLast < TimeSpan.FromMinutes(CooldownMinutes)
                    ? InstallerLaunch.SkipCooldown
                    : InstallerLaunch.Allow;
            }

            if (attemptCount >= MaxSilentAttempts) {
                // Example with attemptCount 3 for the same version: 30 minutes since the last try
                // gives SkipCooldown, 70 minutes gives AskHuman.
                return sinceLast >= TimeSpan.FromMinutes(AskIntervalMinutes)
                    ? InstallerLaunch.AskHuman
                    : InstallerLaunch.SkipCooldown;
            }

            // Below the attempt cap, 10 minutes after the last try gives SkipCooldown and 20
            // minutes gives Allow.
            return sinceLast < TimeSpan.FromMinutes(CooldownMinutes)
                ? InstallerLaunch.SkipCooldown
                : InstallerLaunch.Allow;
        }

        public static int NextAttemptCount(string lastAttemptVersion, string targetVersion, int attemptCount) {
            if (string.IsNullOrEmpty(lastAttemptVersion)
                || !string.Equals((targetVersion ?? string.Empty).Trim(), lastAttemptVersion.Trim(), StringComparison.Ordinal)) {
                return 1;
            }

            // A negative count is treated as 0, so the result is at least 1.
            return (attemptCount < 0 ? 0 : attemptCount) + 1;
        }

        public static string DecisionLine(InstallerLaunch decision, string version, int attemptCount) {
            string name;
            switch (decision) {
                case InstallerLaunch.SkipCooldown:
                    name = "skip_cooldown";
                    break;
                case InstallerLaunch.AskHuman:
                    name = "ask_human";
                    break;
                default:
                    name = "allow";
                    break;
            }

            // Example: "update_retry decision=ask_human version=1.4.0 attempts=3"; an empty
            // version prints "-".
            return "update_retry decision=" + name
                + " version=" + (string.IsNullOrEmpty(version) ? "-" : version.Trim())
                + " attempts=" + (attemptCount < 0 ? 0 : attemptCount).ToString(CultureInfo.InvariantCulture);
        }
    }
}
