using System.Collections.Generic;
using System.Globalization;

namespace Cydatra.Core
{
    /// <summary>
    /// The line context the caller passes in: whether the served apps were
    /// applied for the current session, and how many apps the override cut off.
    /// Default is applied=false, cut=0.
    /// </summary>
    public sealed class BypassStateContext
    {
        public BypassStateContext(bool appsApplied, int overrideCut)
        {
            AppsApplied = appsApplied;
            // A negative cut is clamped to 0, so the snapshot never reports a negative
            // override_cut; for example, -3 is stored as 0.
            OverrideCut = overrideCut < 0 ? 0 : overrideCut;
        }

        /// <summary>True when the served apps are actually in force this session.</summary>
        public bool AppsApplied { get; private set; }

        /// <summary>Apps the override cut off (0 = no override).</summary>
        public int OverrideCut { get; private set; }

        /// <summary>
        /// Shared default instance. It can be reused because both properties have private setters.
        /// </summary>
        public static readonly BypassStateContext None = new BypassStateContext(false, 0);
    }

    /// <summary>
    /// The one source for the bypass snapshot (list_version, entries, user sites,
    /// server on/off, own on/off, keep, server apps, apps rejected, server dupes,
    /// override cut) used by the diag line, the signature and the key/value data.
    /// Pure: no UI, file, registry, service or process reads. Versions are sanitised
    /// through BypassList, numbers decimal-formatted.
    /// </summary>
    public static class BypassStateEvent
    {
        public const string KeyListVersion = "list_version";
        public const string KeyEntries = "entries";
        public const string KeyUserSites = "user_sites";
        public const string KeyServerOn = "server_on";
        public const string KeyOwnOn = "own_on";
        public const string KeyKeep = "keep";
        public const string KeyServerApps = "server_apps";
        public const string KeyAppsRejected = "apps_rejected";
        public const string KeyServerDup = "server_dup";
        public const string KeyOverrideCut = "override_cut";

        /// <summary>Key/value form with the default context.</summary>
        public static Dictionary<string, string> Data(BypassRules rules, string listVersion)
        {
            return Data(rules, listVersion, BypassStateContext.None);
        }

        /// <summary>
        /// Full snapshot. Server apps count only when the context says they were applied;
        /// otherwise 0. entries = AppliedServerCount.
        /// </summary>
        public static Dictionary<string, string> Data(
            BypassRules rules,
            string listVersion,
            BypassStateContext context)
        {
            // A null rules argument falls back to BypassRules.Default and a null context to None,
            // so a null argument reports the default state.
            var r = rules ?? BypassRules.Default;
            var ctx = context ?? BypassStateContext.None;
            // Server apps are reported only when the context marks them as applied. With 5 active
            // apps and AppsApplied=false, server_apps is "0".
            int appsActive = ctx.AppsApplied ? r.ActiveServerApps.Count : 0;
            // InvariantCulture keeps every number identical whatever the thread culture is, so the
            // signature and the diag line stay comparable across machines.
            return new Dictionary<string, string>
            {
                { KeyListVersion, BypassList.TelemetryVersion(listVersion) },
                { KeyEntries, r.AppliedServerCount.ToString(CultureInfo.InvariantCulture) },
                { KeyUserSites, r.Sites.Count.ToString(CultureInfo.InvariantCulture) },
                { KeyServerOn, r.ServerEnabled ? "1" : "0" },
                { KeyOwnOn, r.Enabled ? "1" : "0" },
                // effective keep set
                { KeyKeep, r.ActiveKeepSites.Count.ToString(CultureInfo.InvariantCulture) },
                { KeyServerApps, appsActive.ToString(CultureInfo.InvariantCulture) },
                // 0 while the server list is switched off
                { KeyAppsRejected, (r.ServerEnabled ? r.ServerAppsRejected : 0).ToString(CultureInfo.InvariantCulture) },
                { KeyServerDup, r.ServerDupCount.ToString(CultureInfo.InvariantCulture) },
                { KeyOverrideCut, ctx.OverrideCut.ToString(CultureInfo.InvariantCulture) }
            };
        }

        /// <summary>
        /// 10-key state digest with the default context.
        /// </summary>
        public static string Signature(BypassRules rules, string listVersion)
        {
            return Signature(rules, listVersion, BypassStateContext.None);
        }

        /// <summary>Context-aware 10-key state digest.</summary>
        public static string Signature(
            BypassRules rules,
            string listVersion,
            BypassStateContext context)
        {
            var d = Data(rules, listVersion, context);
            // The field order is fixed and positional. Reordering, adding or dropping a key
            // changes every signature, so the new value will not match one computed before the
            // change.
            return d[KeyListVersion] + "|" + d[KeyEntries] + "|" + d[KeyUserSites]
                + "|" + d[KeyServerOn] + "|" + d[KeyOwnOn] + "|" + d[KeyKeep]
                + "|" + d[KeyServerApps] + "|" + d[KeyAppsRejected]
                + "|" + d[KeyServerDup] + "|" + d[KeyOverrideCut];
        }

        /// <summary>One diag line carrying the same keys/values (no UI logic).</summary>
        public static string LogLine(BypassRules rules, string listVersion, string trigger)
        {
            return LogLine(rules, listVersion, trigger, BypassStateContext.None);
        }

        /// <summary>Context-aware diag line.</summary>
        public static string LogLine(
            BypassRules rules,
            string listVersion,
            string trigger,
            BypassStateContext context)
        {
            var d = Data(rules, listVersion, context);
            // The keys appear in the same order as in Signature. The trigger is appended as given,
            // while the list version goes through BypassList.TelemetryVersion.
            return "bypass_state trigger=" + trigger
                + " " + KeyListVersion + "=" + d[KeyListVersion]
                + " " + KeyEntries + "=" + d[KeyEntries]
                + " " + KeyUserSites + "=" + d[KeyUserSites]
                + " " + KeyServerOn + "=" + d[KeyServerOn]
                + " " + KeyOwnOn + "=" + d[KeyOwnOn]
                + " " + KeyKeep + "=" + d[KeyKeep]
                + " " + KeyServerApps + "=" + d[KeyServerApps]
                + " " + KeyAppsRejected + "=" + d[KeyAppsRejected]
                + " " + KeyServerDup + "=" + d[KeyServerDup]
                + " " + KeyOverrideCut + "=" + d[KeyOverrideCut];
        }
    }
}
