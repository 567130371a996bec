/*
 * Keeps the client's persisted preferences and counters as values under a per-user registry key,
 * plus constants for the build and the traffic modes. Each property maps to one named value
 * through the Read and Write helpers: flags and counters are stored as DWORDs, text as strings,
 * and times as tick counts or round-trip strings. A missing key, a missing value, a value of the
 * wrong type or an empty string reads back as the property's fallback, and writing a null or empty
 * string deletes the value. Autostart goes through AutostartTask and also removes the old Run
 * registry value.
 */
namespace Cydatra.App {
    using Microsoft.Win32;
    using Cydatra.Core;
    using System;
    using System.Globalization;
    using System.Windows.Forms;

    internal static class AppSettings {
        public const string ClientApiBaseUrl = "https://cydatra.example";
        public const string AppVersion = "1.4.119";
        public const string BuildTag = "legacy";
        public const string ProductName = "Cydatra";
        public const string UpdateChannel = "stable";
        const string SettingsPath = "Software\\Cydatra";
        const string RunPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const string RunValueName = "Cydatra";
        public const ConnectionMode DefaultTrafficMode = ConnectionMode.FullTunnel;
        const string FullTunnelValue = "full";
        const string BrowserOnlyValue = "browser";

        public static string AppTag { get { return "legacy/1.4.119"; } }

        /// <summary>
        /// Arch reports the bitness of the operating system and ProcessArch that of the running
        /// process, so a 32-bit process on 64-bit Windows gives x64 here and x86 below.
        /// </summary>
        public static string Arch { get { return Environment.Is64BitOperatingSystem ? "x64" : "x86"; } }

        public static string ProcessArch { get { return Environment.Is64BitProcess ? "x64" : "x86"; } }

        public static string OsDescription {
            get {
                // Descriptions longer than 64 characters are cut to their first 64.
                string desc = OsVersion.Description();
                return desc.Length > 64 ? desc.Substring(0, 64) : desc;
            }
        }

        public static bool TelemetryEnabled {
            // Telemetry counts as on when the value is unset.
            get { return ReadBool("TelemetryEnabled", true); }
            // Turning telemetry off replaces the epoch with a fresh 32-hex-digit GUID before the
            // flag is stored; turning it on keeps the current epoch.
            set {
                if (!value) {
                    DiagnosticTelemetryEpoch = Guid.NewGuid().ToString("N");
                }
                WriteBool("TelemetryEnabled", value);
            }
        }

        public static string DiagnosticTelemetryEpoch {
            // The fallback is an empty string, not null, so an unset epoch reads as empty.
            get { return ReadString("DiagnosticTelemetryEpoch", ""); }
            set { WriteString("DiagnosticTelemetryEpoch", value); }
        }

        /// <summary>Базовый адрес вместо вшитых адресов бэкенда (ApiHttp.BaseOverride), например
        /// http://127.0.0.1:8080 для подставного бэкенда; не задан — вшитые адреса.</summary>
        public static string ApiBaseOverride {
            // Read-only here; unset or empty gives null.
            get { return ReadString("ApiBaseOverride", null); }
        }

        public static bool DiagnosticDebugAllowed {
            // Like telemetry, debug diagnostics count as allowed when unset.
            get { return ReadBool("DiagnosticDebugAllowed", true); }
            set { WriteBool("DiagnosticDebugAllowed", value); }
        }

        public static string DiagnosticDebugEpoch {
            get { return ReadString("DiagnosticDebugEpoch", ""); }
            set { WriteString("DiagnosticDebugEpoch", value); }
        }

        public static bool PromoNoticesEnabled {
            get { return ReadBool("PromoNotices", true); }
            set { WriteBool("PromoNotices", value); }
        }

        public static bool AutoConnectEnabled {
            // Auto-connect counts as on when unset.
            get { return ReadBool("AutoConnect", true); }
            set { WriteBool("AutoConnect", value); }
        }

        public static DateTime ResumeAfterUpdateMark {
            get {
                string raw = ReadString("ResumeAfterUpdate", null);
                long ticks;
                // Stored as a decimal tick count; missing, unparsable or out-of-range text reads
                // as DateTime.MinValue, and any stored ticks come back with Utc kind, whatever
                // kind was written.
                if (string.IsNullOrEmpty(raw) || !long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)
                        || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) {
                    return DateTime.MinValue;
                }
                return new DateTime(ticks, DateTimeKind.Utc);
            }
            set {
                // Writing MinValue deletes the value, so it reads back as MinValue again.
                WriteString("ResumeAfterUpdate", value == DateTime.MinValue ? null : value.Ticks.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static bool TunAdapterSeen {
            get { return ReadBool("TunAdapterSeen", false); }
            set { WriteBool("TunAdapterSeen", value); }
        }

        public static string TunnelVerdict {
            get { return ReadString("TunnelVerdict", null); }
            set { WriteString("TunnelVerdict", value); }
        }

        public static string FallbackNoticeShownFor {
            get { return ReadString("FallbackNoticeShown", null); }
            set { WriteString("FallbackNoticeShown", value); }
        }

        public static ConnectionMode TrafficMode {
            get {
                string raw = ReadString("TrafficMode", null);
                // Matching ignores case, so Browser reads as BrowserOnly; a missing or unknown
                // value reads as FullTunnel.
                if (string.Equals(raw, BrowserOnlyValue, StringComparison.OrdinalIgnoreCase)) {
                    return ConnectionMode.BrowserOnly;
                }
                if (string.Equals(raw, FullTunnelValue, StringComparison.OrdinalIgnoreCase)) {
                    return ConnectionMode.FullTunnel;
                }
                return ConnectionMode.FullTunnel;
            }
            set {
                // Any mode other than BrowserOnly is stored as full.
                WriteString("TrafficMode", value == ConnectionMode.BrowserOnly ? BrowserOnlyValue : FullTunnelValue);
            }
        }

        public static string ModeTitle(ConnectionMode mode) {
            return ConnectionModes.Title(mode);
        }

        public static string ModeDescription(ConnectionMode mode) {
            return ConnectionModes.Hint(mode);
        }

        public static string SubscriptionUrl {
            get { return ReadString("SubscriptionUrl", null); }
            set { WriteString("SubscriptionUrl", value); }
        }

        public static bool AccountSignedOut {
            get { return ReadBool("AccountSignedOut", false); }
            set { WriteBool("AccountSignedOut", value); }
        }

        public static string SkippedUpdateVersion {
            get { return ReadString("SkippedUpdateVersion", null); }
            set { WriteString("SkippedUpdateVersion", value); }
        }

        public static string SilentUpdateAttemptVersion {
            get { return ReadString("SilentUpdateAttemptVersion", null); }
            set { WriteString("SilentUpdateAttemptVersion", value); }
        }

        public static DateTime? SilentUpdateAttemptAtUtc {
            get {
                // Stored as round-trip o text in UTC; empty or unparsable text reads as null, and
                // a parsed time is converted to UTC again on the way out.
                string raw = ReadString("SilentUpdateAttemptAtUtc", null);
                if (string.IsNullOrEmpty(raw)) {
                    return null;
                }
                DateTime parsed;
                if (!DateTime.TryParseExact(raw, "o", CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out parsed)) {
                    return null;
                }
                return parsed.ToUniversalTime();
            }
            set {
                WriteString("SilentUpdateAttemptAtUtc",
                    value == null ? null : value.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            }
        }

        public static DateTime? BrowserExtReportedAtUtc {
            // Same storage scheme as SilentUpdateAttemptAtUtc: round-trip text in UTC, null when
            // missing or unparsable.
            get {
                string raw = ReadString("BrowserExtReportedAtUtc", null);
                if (string.IsNullOrEmpty(raw)) {
                    return null;
                }
                DateTime parsed;
                if (!DateTime.TryParseExact(raw, "o", CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out parsed)) {
                    return null;
                }
                return parsed.ToUniversalTime();
            }
            set {
                WriteString("BrowserExtReportedAtUtc",
                    value == null ? null : value.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            }
        }

        public static string BrowserExtLastHolder {
            get { return ReadString("BrowserExtLastHolder", null); }
            set { WriteString("BrowserExtLastHolder", value); }
        }

        public static int SilentUpdateAttemptCount {
            get { return ReadInt("SilentUpdateAttemptCount", 0); }
            set { WriteInt("SilentUpdateAttemptCount", value); }
        }

        public static string UpdateNoticeSeenVersion {
            get { return ReadString("UpdateNoticeSeenVersion", null); }
            set { WriteString("UpdateNoticeSeenVersion", value); }
        }

        public static int UpdateNoticeShownCount {
            get { return ReadInt("UpdateNoticeShownCount", 0); }
            set { WriteInt("UpdateNoticeShownCount", value); }
        }

        public static bool PlansViewed {
            get { return ReadBool("PlansViewed", false); }
            set { WriteBool("PlansViewed", value); }
        }

        public static bool? LastTrialOffer {
            get {
                // A tri-state held in one DWORD: 1 is true, 0 is false, and -1 or any other number
                // is null; a missing value defaults to -1 and so reads as null.
                int raw = ReadInt("TrialOffer", -1);
                if (raw == 1) {
                    return true;
                }
                if (raw == 0) {
                    return false;
                }
                return null;
            }
            set { WriteInt("TrialOffer", value == null ? -1 : (value.Value ? 1 : 0)); }
        }

        public static string TelegramSeen {
            get { return ReadString("TelegramSeen", null); }
            set { WriteString("TelegramSeen", value); }
        }

        public static string OfferShownMarks {
            get { return ReadString("OfferShownMarks", null); }
            set { WriteString("OfferShownMarks", value); }
        }

        public static string OfferClaimTicket {
            get { return ReadString("OfferClaimTicket", null); }
            set { WriteString("OfferClaimTicket", value); }
        }

        public static bool QuestTab {
            get { return ReadBool("QuestTab", false); }
            set { WriteBool("QuestTab", value); }
        }

        public static string QuestTabTitle {
            get { return ReadString("QuestTabTitle", null); }
            set { WriteString("QuestTabTitle", value); }
        }

        public static string ServerLocation {
            // The code goes through NormalizeCode on both read and write, so a value written in
            // another form still reads back normalized.
            get { return ServerLocations.NormalizeCode(ReadString("ServerLocation", null)); }
            set { WriteString("ServerLocation", ServerLocations.NormalizeCode(value)); }
        }

        public static string LocationsBody {
            get { return ReadString("LocationsBody", null); }
            set { WriteString("LocationsBody", value); }
        }

        public static string CoreLogLeversStored {
            get { return ReadString("CoreLogLevers", null); }
            set { WriteString("CoreLogLevers", value); }
        }

        public static string AccountSnapshot {
            get { return ReadString("AccountSnapshot", null); }
            set { WriteString("AccountSnapshot", value); }
        }

        public static string BackendHost {
            get { return ReadString("BackendHost", null); }
            set { WriteString("BackendHost", value); }
        }

        public static string QuestClicks {
            get { return ReadString("QuestClicks", null); }
            set { WriteString("QuestClicks", value); }
        }

        public static int QuestBadgeSeenRev {
            // Defaults to -1 rather than 0 when unset.
            get { return ReadInt("QuestBadgeSeenRev", -1); }
            set { WriteInt("QuestBadgeSeenRev", value); }
        }

        public static int SupportUnreadNotified {
            get { return ReadInt("SupportUnreadNotified", 0); }
            set { WriteInt("SupportUnreadNotified", value); }
        }

        public static int SupportNotifiedId {
            get { return ReadInt("SupportNotifiedId", 0); }
            set { WriteInt("SupportNotifiedId", value); }
        }

        public static string ChatActionsDone {
            get { return ReadString("ChatActionsDone", null); }
            set { WriteString("ChatActionsDone", value); }
        }

        public static string SupportContactsCache {
            get { return ReadString("SupportContactsCache", null); }
            set { WriteString("SupportContactsCache", value); }
        }

        public static int SupportUnreadSeen {
            get { return ReadInt("SupportUnreadSeen", 0); }
            set { WriteInt("SupportUnreadSeen", value); }
        }

        public static string OfferNoticeCampaign {
            get { return ReadString("OfferNoticeCampaign", null); }
            set { WriteString("OfferNoticeCampaign", value); }
        }

        public static string OfferNoticeShownAt {
            get { return ReadString("OfferNoticeShownAt", null); }
            set { WriteString("OfferNoticeShownAt", value); }
        }

        public static string TrialNoticeKey {
            get { return ReadString("TrialNoticeKey", null); }
            set { WriteString("TrialNoticeKey", value); }
        }

        public static string ServiceNoticesSeen {
            get { return ReadString("ServiceNoticesSeen", null); }
            set { WriteString("ServiceNoticesSeen", value); }
        }

        public static string BroadcastsLedger {
            get { return ReadString("Broadcasts", null); }
            set { WriteString("Broadcasts", value); }
        }

        public static string BroadcastsReceived {
            get { return ReadString("BroadcastsReceived", null); }
            set { WriteString("BroadcastsReceived", value); }
        }

        public static bool BroadcastsSealed {
            get { return ReadBool("BroadcastsSealed", false); }
            set { WriteBool("BroadcastsSealed", value); }
        }

        public static int TrialNoticeMarks {
            get { return ReadInt("TrialNoticeMarks", 0); }
            set { WriteInt("TrialNoticeMarks", value); }
        }

        public static string AccountEmail {
            get { return ReadString("AccountEmail", null); }
            set { WriteString("AccountEmail", value); }
        }

        /// <summary>
        /// Whether the client should come up with Windows. Setting it also removes any leftover
        /// Run value and records that the autostart question has been decided.
        /// </summary>
        public static bool AutoStartEnabled {
            get { return AutostartTask.IsEnabled(); }
            set {
                // The result of SetEnabled is not consulted, so the question counts as decided
                // after any set; an exception from ClearStaleRunValues leaves it undecided.
                AutostartTask.SetEnabled(value, Application.ExecutablePath);
                ClearStaleRunValues();
                AutoStartDecided = true;
            }
        }

        /// <summary>
        /// Whether the autostart question has already been settled.
        /// </summary>
        public static bool AutoStartDecided {
            get { return ReadBool("AutostartDecided", false); }
            set { WriteBool("AutostartDecided", value); }
        }

        /// <summary>
        /// First-run default: enable with Windows once. Runs only until settled.
        /// </summary>
        public static bool ApplyAutostartDefault() {
            try {
                // Once the question is decided this returns false at once, so it acts only until
                // the first decision.
                if (AutoStartDecided) {
                    return false;
                }
                bool taskExists = AutostartTask.IsEnabled();
                bool enabled = false;
                // The Run value is cleared only when the task was actually enabled, and the
                // question is marked decided even when the default says not to enable.
                if (AutostartTask.ShouldEnableByDefault(triggerHasArgs: false, taskExists)) {
                    enabled = AutostartTask.SetEnabled(true, Application.ExecutablePath);
                    if (enabled) {
                        ClearStaleRunValues();
                    }
                }
                AutoStartDecided = true;
                return enabled;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Re-registers the autostart task until both its command line and its settings have
        /// been settled for an installed copy.
        /// </summary>
        public static AutostartRefreshOutcome RefreshAutostartTask(out string drift) {
            drift = string.Empty;
            try {
                // Each flag is set only when Refresh reports an outcome that settles its part, so
                // an unsettled part is retried on later calls; the command line is rewritten only
                // while the args flag is still unset.
                bool argsApplied = ReadBool("AutostartArgsApplied", false);
                bool apiApplied = ReadBool("AutostartApiApplied", false);
                if (argsApplied && apiApplied) {
                    return AutostartRefreshOutcome.None;
                }
                string exePath = Application.ExecutablePath;
                // Copies without an uninstaller are left alone and return None, with neither flag
                // written.
                if (!IsInstalledCopy(exePath)) {
                    return AutostartRefreshOutcome.None;
                }
                AutostartRefreshOutcome outcome = AutostartTask.Refresh(exePath, !argsApplied, out drift);
                if (!argsApplied && AutostartTask.SettlesCommand(outcome)) {
                    WriteBool("AutostartArgsApplied", true);
                }
                if (!apiApplied && AutostartTask.SettlesSettings(outcome)) {
                    WriteBool("AutostartApiApplied", true);
                }
                // These three legacy outcomes all lead to another attempt to delete the Run value.
                if (outcome == AutostartRefreshOutcome.LegacyValueRemoved
                        || outcome == AutostartRefreshOutcome.LegacyValueRemovalFailed
                        || outcome == AutostartRefreshOutcome.LegacyValueClearFailed) {
                    ClearStaleRunValues();
                }
                return outcome;
            } catch (Exception) {
                // Any exception, including one from the Run value cleanup, is reported as a task
                // registration failure.
                return AutostartRefreshOutcome.TaskRegistrationFailed;
            }
        }

        /// <summary>
        /// A copy counts as installed only when an uninstaller sits beside the executable.
        /// </summary>
        static bool IsInstalledCopy(string exePath) {
            try {
                // Any file matching unins*.exe in the executable's folder counts; a rootless path
                // or any I/O error counts as not installed.
                string dir = System.IO.Path.GetDirectoryName(exePath);
                return !string.IsNullOrEmpty(dir)
                    && System.IO.Directory.GetFiles(dir, "unins*.exe").Length > 0;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Removes the legacy Run value so it cannot fire alongside the scheduled task.
        /// </summary>
        static void ClearStaleRunValues() {
            // The key is first opened read-only, so write access is requested only when the value
            // exists; DeleteValue with false does not throw if the value vanished in between.
            // Errors here are not caught and reach the caller.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunPath, false)) {
                if (run == null || run.GetValue(RunValueName) == null) {
                    return;
                }
            }
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunPath, true)) {
                if (run == null) {
                    return;
                }
                run.DeleteValue(RunValueName, false);
            }
        }

        static bool ReadBool(string name, bool fallback) {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsPath)) {
                object value = key == null ? null : key.GetValue(name);
                // Only a DWORD value counts: any nonzero number is true, and a value of another
                // type gives the fallback.
                return value is int ? ((int)value) != 0 : fallback;
            }
        }

        static void WriteBool(string name, bool value) {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsPath)) {
                // Writing creates the key if it is missing.
                key.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        static int ReadInt(string name, int fallback) {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsPath)) {
                object value = key == null ? null : key.GetValue(name);
                return value is int ? (int)value : fallback;
            }
        }

        static void WriteInt(string name, int value) {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsPath)) {
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        static string ReadString(string name, string fallback) {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsPath)) {
                // A non-string value or an empty string reads as the fallback.
                string value = key == null ? null : key.GetValue(name) as string;
                return string.IsNullOrEmpty(value) ? fallback : value;
            }
        }

        static void WriteString(string name, string value) {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsPath)) {
                // Null or empty deletes the value rather than storing an empty string, which
                // matches how ReadString treats empty as unset.
                if (string.IsNullOrEmpty(value)) {
                    key.DeleteValue(name, false);
                } else {
                    key.SetValue(name, value, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// Total app launches on this machine. 0 when unreadable.
        /// </summary>
        public static int LaunchCount {
            get {
                // Unlike the other readers, this one catches registry errors and reads them as 0.
                try {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsPath)) {
                        object value = key == null ? null : key.GetValue("LaunchCount");
                        return value is int ? (int)value : 0;
                    }
                } catch (Exception) {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Increments the stored launch count and returns the new value. Overflow wraps to 1.
        /// </summary>
        public static int BumpLaunchCount() {
            const int CounterWrapThreshold = int.MaxValue;
            const int WrappedCount = 1;
            int current = 0;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsPath)) {
                object value = key.GetValue("LaunchCount");
                if (value is int) {
                    current = (int)value;
                }
                // Example: a stored 41 gives 42, which is written and returned; a stored
                // 2147483647 gives 1; a missing or non-DWORD value counts from 0 and gives 1.
                int next = current == CounterWrapThreshold ? WrappedCount : current + 1;
                key.SetValue("LaunchCount", next, RegistryValueKind.DWord);
                return next;
            }
        }

        /// <summary>
        /// Formats a count independently of the user's culture.
        /// </summary>
        public static string FormatInt(int value) {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
