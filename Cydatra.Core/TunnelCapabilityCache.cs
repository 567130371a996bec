using System;
using System.Globalization;

namespace Cydatra.Core
{
    // A remembered finding with the stamp of the support files it was made for; it is believed
    // only for the same stamp and only for a limited number of days.
    public sealed class TunnelCapabilityCache
    {
        public TunnelBlockReason Reason;
        public DateTime CheckedUtc;

        private const int FormatVersion = 1;
        private const char Separator = ';';
        public string Stamp = string.Empty;

        /// <summary>
        /// The line has the form "1;&lt;reason number&gt;;&lt;UTC time to the
        /// second&gt;;&lt;stamp&gt;". The reason is stored as its number, so renumbering the enum
        /// changes what stored entries mean.
        /// </summary>
        public static string Serialize(TunnelBlockReason reason, string stamp, DateTime checkedUtc)
        {
            return FormatVersion.ToString(CultureInfo.InvariantCulture) + Separator
                + ((int)reason).ToString(CultureInfo.InvariantCulture) + Separator
                + checkedUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ",
                    CultureInfo.InvariantCulture) + Separator
                + Sanitize(stamp);
        }

        // Null for anything unreadable: a broken cache is no cache, and another format version
        // is declined rather than misread.
        public static TunnelCapabilityCache Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }
            // A stamp containing ';' splits into extra parts, so four is the minimum and more is
            // allowed.
            string[] part = raw.Split(Separator);
            if (part.Length < 4)
            {
                return null;
            }
            int version;
            // NumberStyles.None rejects signs and whitespace, so " 1" or "+1" is declined.
            if (!int.TryParse(part[0], NumberStyles.None, CultureInfo.InvariantCulture, out version)
                || version != FormatVersion)
            {
                return null;
            }
            int reason;
            if (!int.TryParse(part[1], NumberStyles.None, CultureInfo.InvariantCulture, out reason)
                || !Enum.IsDefined(typeof(TunnelBlockReason), reason))
            {
                return null;
            }
            DateTime checkedUtc;
            if (!DateTime.TryParseExact(part[2], "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out checkedUtc))
            {
                return null;
            }
            // The stamp may itself contain the separator, so the remaining parts are joined back.
            return new TunnelCapabilityCache { Reason = (TunnelBlockReason)reason, CheckedUtc = checkedUtc,
                Stamp = string.Join(Separator.ToString(), part, 3, part.Length - 3) };
        }

        // A finding is believed when the stamp is the same, it is not dated more than a day in the
        // future, and the number of days has not run out.
        public bool IsFresh(string currentStamp, DateTime nowUtc, int ttlDays)
        {
            // The current stamp is sanitized like the stored one, so stamps that differ only in
            // line breaks compare equal.
            if (!string.Equals(Stamp, Sanitize(currentStamp), StringComparison.Ordinal))
            {
                return false;
            }
            if (CheckedUtc > nowUtc.AddDays(1))
            {
                return false;
            }
            // The limit is inclusive: with ttlDays 7, a check made exactly 7 days ago is still
            // fresh, and one second later it is not.
            return nowUtc - CheckedUtc <= TimeSpan.FromDays(ttlDays);
        }

        private static string Sanitize(string value)
        {
            // Only line breaks are replaced, so the serialized entry stays on one line. Separators
            // are kept and rejoined by Parse.
            return string.IsNullOrEmpty(value)
                ? string.Empty
                : value.Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
