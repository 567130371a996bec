/*
 * Decides from version strings whether an update notice is due and which noticed version to keep,
 * treating empty or unparseable versions as "not newer" instead of letting UpdateChecker's
 * FormatException escape.
 */
using System;

namespace Cydatra.Core {
    /// <summary>
    /// Когда показывать уведомление о новой версии и какую версию помнить.
    /// </summary>
    public static class UpdateNoticePolicy {
        /// <summary>Новее ли кандидат; пустые и неразборчивые версии дают false.</summary>
        public static bool IsNewerSafe(string current, string candidate) {
            if (string.IsNullOrEmpty(current) || string.IsNullOrEmpty(candidate)) {
                return false;
            }

            try {
                return UpdateChecker.IsNewer(current, candidate);
            } catch (FormatException) {
                return false;
            }
        }

        public static UpdateCheckOutcome Classify(string currentVersion, string manifestVersion) {
            if (string.IsNullOrEmpty(manifestVersion) || string.IsNullOrEmpty(currentVersion)) {
                // An empty manifest or current version, like an unparseable one, maps to
                // NoManifest.
                return UpdateCheckOutcome.NoManifest;
            }

            try {
                return UpdateChecker.IsNewer(currentVersion, manifestVersion)
                    ? UpdateCheckOutcome.UpdateAvailable
                    : UpdateCheckOutcome.UpToDate;
            } catch (FormatException) {
                return UpdateCheckOutcome.NoManifest;
            }
        }

        public static bool ShouldShow(string currentVersion, string noticedVersion) {
            // A notice is due only when the remembered version is strictly newer than the running
            // one.
            return IsNewerSafe(currentVersion, noticedVersion);
        }

        /// <summary>Из сохранённой и пришедшей версии оставляет старшую из тех, что новее текущей.</summary>
        public static string Merge(string currentVersion, string storedVersion, string incomingVersion) {
            // Example with current 1.0.0: stored 1.2.0 and incoming 1.1.0 keep 1.2.0; a stored
            // 0.9.0 is discarded and 1.1.0 is returned; if neither is newer the result is null.
            string stored = IsNewerSafe(currentVersion, storedVersion) ? storedVersion.Trim() : null;
            string incoming = IsNewerSafe(currentVersion, incomingVersion) ? incomingVersion.Trim() : null;
            if (stored == null) {
                return incoming;
            }
            if (incoming == null) {
                return stored;
            }

            // Returned values are trimmed; when the two are equal the stored one is kept.
            return IsNewerSafe(stored, incoming) ? incoming : stored;
        }

        public static bool ShouldInstallMandatory(bool mandatory, string source, bool connected) {
            // True only for a mandatory update while not connected.
            return mandatory && !connected;
        }
    }
}
