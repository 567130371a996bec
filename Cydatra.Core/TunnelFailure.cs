/*
 * Maps a failed full-traffic start to a TunnelBlockReason, either from the engine's log tail
 * (Classify) or from an adapter that never appeared (ClassifyTimeout). Log text is lower-cased
 * once and searched ordinally for English and Russian phrases in a fixed priority order, and the
 * first matching group decides. Facts from the environment only refine the result when the report
 * is complete. Driver failures pass through TunnelCapability.Refine, so on Windows 10 or newer
 * they become WrongBuildForThisWindows.
 */
using System;

namespace Cydatra.Core
{
    public static class TunnelFailure
    {
        // Classifies the tail of the engine's log. An unfamiliar tail is Unknown. An incomplete
        // environment report is ignored.
        public static TunnelBlockReason Classify(string logTail, EnvironmentReport environment)
        {
            if (string.IsNullOrEmpty(logTail))
            {
                return TunnelBlockReason.Unknown;
            }
            if (environment != null && !environment.Complete)
            {
                // A half-read copy attributes nothing.
                environment = null;
            }
            // Lower-casing once lets every phrase below be written in lower case; ToLowerInvariant
            // also folds Cyrillic, so the Russian phrases match too.
            var text = logTail.ToLowerInvariant();
            // This check comes first, so an unsupported-driver line wins even if the tail also
            // mentions missing modules or adapter creation.
            if (Contains(text, "unsupported driver"))
            {
                return TunnelBlockReason.OutdatedClient;
            }
            if (Contains(text, "unable to load library") || Contains(text, "unable to load dll")
                || Contains(text, "the specified module could not be found")
                || Contains(text, "не найден указанный модуль"))
            {
                // Without a complete report a library load failure cannot be attributed, so it
                // stays Unknown instead of becoming MissingFiles.
                if (environment == null)
                {
                    return TunnelBlockReason.Unknown;
                }
                // Only with the Wintun file present on a possible Windows 7 whose DLL-search flags
                // are false is the missing update blamed. Every other case, including an absent
                // Wintun file, reports missing files.
                if (environment.Wintun.Exists)
                {
                    if (environment.IsWindows7 != false && environment.DllSearchFlags == false)
                    {
                        return TunnelBlockReason.NoDllSearchUpdate;
                    }
                }
                return TunnelBlockReason.MissingFiles;
            }
            // An adapter that already exists becomes AdapterBusy, which Evaluate shows as nothing
            // wrong.
            if (Contains(text, "file already exists")
                || Contains(text, "already exists") || Contains(text, "уже существует"))
            {
                return TunnelBlockReason.AdapterBusy;
            }
            // Signature refusal, access denial and the generic driver failure all need one of
            // these phrases. A signature word alone, with none of them, falls through to Unknown.
            bool driverInstallMentioned = Contains(text, "create adapter")
                || Contains(text, "creating adapter") || Contains(text, "creating interface")
                || Contains(text, "create tun") || Contains(text, "open tun")
                || Contains(text, "installing driver");
            if (driverInstallMentioned && LooksLikeSignatureRefusal(text))
            {
                return TunnelBlockReason.NoSha2Update;
            }
            if (driverInstallMentioned)
            {
                if (Contains(text, "access is denied")
                    || Contains(text, "отказано в доступе"))
                {
                    return TunnelBlockReason.NoAdminRights;
                }
            }
            if (driverInstallMentioned)
            {
                // When the log names no cause but SHA-2 support is known to be missing, the update
                // is blamed; otherwise Refine may turn the failure into WrongBuildForThisWindows.
                if (environment != null && environment.Sha2 == Sha2Support.Missing)
                {
                    return TunnelBlockReason.NoSha2Update;
                }
                return TunnelCapability.Refine(TunnelBlockReason.DriverInstallFailed, environment);
            }
            return TunnelBlockReason.Unknown;
        }

        // An adapter that did not appear in time: without SHA-2 support and without an installed
        // driver that means the missing update; otherwise it is a timeout.
        public static TunnelBlockReason ClassifyTimeout(EnvironmentReport environment)
        {
            if (environment != null && !environment.Complete)
            {
                environment = null;
            }
            // With SHA-2 missing and DriverInstalled not true the result is NoSha2Update; with the
            // driver installed the timeout goes to Refine instead.
            if (environment != null && environment.Sha2 == Sha2Support.Missing
                && environment.DriverInstalled != true)
            {
                return TunnelBlockReason.NoSha2Update;
            }
            return TunnelCapability.Refine(TunnelBlockReason.AdapterTimeout, environment);
        }

        private static bool LooksLikeSignatureRefusal(string text)
        {
            // Matching is deliberately loose. The short Russian stem and the bare English words
            // match several phrasings of a refused signature.
            return Contains(text, "0x800b") || Contains(text, "e000024b")
                || Contains(text, "signature") || Contains(text, "signed")
                || Contains(text, "certificate chain") || Contains(text, "подпис");
        }

        private static bool Contains(string haystack, string needle)
        {
            return haystack.IndexOf(needle, StringComparison.Ordinal) >= 0;
        }
    }
}
