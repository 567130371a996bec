using System;
using System.Globalization;

namespace Cydatra.App
{
    // Pure decision about the stored offer-claim ticket, a string
    // "campaignId|claimToken|untilTicks|deniedAccountId".
    //
    // EXPIRY. The ticket lives until the offer's validUntilUtc plus GraceMinutes,
    // but never longer than MaxAgeDays from its creation; without validUntilUtc -
    // MaxAgeDays. An account the server has already refused the token for is
    // remembered, and the ticket is not offered to that account again.
    internal static class OfferClaimTicketPolicy
    {
        /// <summary>
        /// Example: validUntilUtc ten days ahead gives until = now + 10 days 15 minutes. Sixty days
        /// ahead is cut to now + 30 days. Twenty minutes ago gives five minutes ago, so Encode
        /// returns null.
        /// </summary>
        public const int GraceMinutes = 15;
        public const int MaxAgeDays = 30;
        private const char Separator = '|';

        // Builds the ticket string. null - nothing to store: no campaign/token,
        // a separator inside them, or a lifetime that is already over.
        // `deniedAccountId` - the account the token was refused for; "" - none.
        public static string Encode(string campaignId, string claimToken,
                                    DateTime? validUntilUtc, DateTime nowUtc,
                                    string deniedAccountId)
        {
            if (string.IsNullOrEmpty(campaignId) || string.IsNullOrEmpty(claimToken))
            {
                return null;
            }
            if (campaignId.IndexOf(Separator) >= 0 || claimToken.IndexOf(Separator) >= 0)
            {
                return null;  // codes never contain it: a broken value is not stored
            }
            // Decoding reads the ticks as UTC and these comparisons ignore DateTime.Kind, so
            // nowUtc and validUntilUtc must both be UTC.
            DateTime maxUntil = nowUtc.AddDays(MaxAgeDays);
            DateTime until = validUntilUtc.HasValue
                ? validUntilUtc.Value.AddMinutes(GraceMinutes)
                : maxUntil;  // without a validity time - the maximum upper bound
            if (until > maxUntil)
            {
                until = maxUntil;
            }
            if (until <= nowUtc)
            {
                return null;  // upper bound in the past: no ticket at all
            }
            string denied = string.IsNullOrEmpty(deniedAccountId) ? string.Empty : deniedAccountId;
            if (denied.IndexOf(Separator) >= 0)
            {
                denied = string.Empty;  // account ids never contain it: a broken id is dropped
            }
            // Ticks are written in invariant form, so the ticket parses back the same under any UI
            // culture.
            return campaignId + Separator + claimToken + Separator
                + until.Ticks.ToString(CultureInfo.InvariantCulture) + Separator + denied;
        }

        // Alive = decodes and has not expired, whatever the account.
        public static bool IsAlive(string raw, DateTime nowUtc)
        {
            string campaignId;
            string claimToken;
            // A null accountId skips the denial check, so a ticket denied for some account still
            // counts as alive.
            return TryDecode(raw, nowUtc, null, out campaignId, out claimToken);
        }

        // Decodes a live ticket. Broken, expired or denied for `accountId` -
        // false. No accountId - the denial is not checked.
        public static bool TryDecode(string raw, DateTime nowUtc, string accountId,
                                     out string campaignId, out string claimToken)
        {
            campaignId = null;
            claimToken = null;
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }
            // Three fields make a ticket with no denial field. Fields past the fourth are ignored.
            string[] parts = raw.Split(Separator);
            if (parts.Length < 3)
            {
                return false;
            }
            long ticks;
            // The upper bound keeps new DateTime below from throwing ArgumentOutOfRangeException
            // on a garbled number.
            if (!long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                               out ticks) || ticks <= 0 || ticks > DateTime.MaxValue.Ticks)
            {
                return false;
            }
            if (new DateTime(ticks, DateTimeKind.Utc) <= nowUtc)
            {
                return false;
            }
            if (string.IsNullOrEmpty(parts[0]) || string.IsNullOrEmpty(parts[1]))
            {
                return false;
            }
            // A denial recorded for THIS account; for another account the same
            // token is still a full candidate.
            string denied = parts.Length > 3 ? parts[3] : string.Empty;
            if (!string.IsNullOrEmpty(accountId)
                && string.Equals(denied, accountId, StringComparison.Ordinal))
            {
                return false;
            }
            campaignId = parts[0];
            claimToken = parts[1];
            return true;
        }

        // Records that the server refused the token for `accountId`. Unchanged
        // when there is nothing to record; null when the ticket is broken or
        // expired.
        public static string MarkDenied(string raw, string accountId, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(accountId))
            {
                return raw;
            }
            string[] parts = raw.Split(Separator);
            // An id containing the separator would split into extra fields on decode, so nothing
            // is recorded.
            if (parts.Length < 3 || accountId.IndexOf(Separator) >= 0)
            {
                return raw;
            }
            long ticks;
            if (!long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                               out ticks) || ticks <= 0 || ticks > DateTime.MaxValue.Ticks)
            {
                return null;  // старый/невалидный формат — тикет все равно мёртв
            }
            if (new DateTime(ticks, DateTimeKind.Utc) <= nowUtc)
            {
                return null;  // the deadline has already come
            }
            // Only one denied account is kept. A new denial replaces the previous one, and fields
            // past the fourth are dropped.
            return parts[0] + Separator + parts[1] + Separator + parts[2] + Separator + accountId;
        }
    }
}
