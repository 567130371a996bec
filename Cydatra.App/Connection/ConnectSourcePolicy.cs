using System;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Which source a connect attempt counts as: "manual" (the user asked), "auto" (the program
    /// reacted to something), "autostart" (Windows started the program) or "reconnect".
    /// </summary>
    public static class ConnectSourcePolicy
    {
        /// <summary>
        /// The source the attempt is handled and reported under. An attempt without a source is
        /// the user's; an attempt started while the auto-reconnect series runs belongs to that
        /// series, unless the user asked for it.
        /// </summary>
        public static string Effective(string source, bool wasAutoReconnect)
        {
            // Null or empty counts as manual, so it is never turned into reconnect.
            string normalized = string.IsNullOrEmpty(source) ? ConnectivityEvents.SourceManual : source;
            // During the series, "auto" or "autostart" becomes "reconnect", while "manual" stays
            // as it is.
            if (wasAutoReconnect && !IsManual(normalized))
            {
                return ConnectivityEvents.SourceReconnect;
            }
            return normalized;
        }

        /// <summary>True for a source nobody is watching: anything the user did not ask for.</summary>
        public static bool IsUnattended(string source)
        {
            // Null or empty is treated as manual here too, matching Effective.
            return !string.IsNullOrEmpty(source) && !IsManual(source);
        }

        private static bool IsManual(string source)
        {
            return string.Equals(source, ConnectivityEvents.SourceManual, StringComparison.Ordinal);
        }
    }
}
