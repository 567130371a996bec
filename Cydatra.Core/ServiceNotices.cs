/*
 * Turns a decoded JSON response into a bounded, de-duplicated list of subscription notices. Parse
 * walks the "notices" array and hands each element to ParseOne. ParseOne rejects an item whose id
 * fails IsValidId or whose kind TryParseKind does not know, then normalises the category and reads
 * the optional data block. Dates go through ParseUtc and come back as UTC values. KindSlug maps a
 * kind back to its wire string, the reverse of TryParseKind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cydatra.Core
{
    // Parsing of service notices about the subscription.
    public static class ServiceNotices
    {
        public const string KindExpiring = "subscription_expiring";
        public const string KindEnded = "subscription_ended";

        // A notice id stays printable and separator-free, and bounded in length.
        public const int MaxIdLength = 64;

        // How many notices one response may yield.
        public const int MaxPerPulse = 20;

        // Body:
        //   {"notices":[{"id":"n_1","kind":"subscription_expiring","category":"renewal_notice",
        //                "createdAt":"…","data":{"accessUntil":"…","trial":false,"autorenew":true}}]}
        // Unknown kinds are skipped rather than guessed at; duplicate ids are dropped.
        public static List<ServiceNotice> Parse(Dictionary<string, object> obj)
        {
            object raw;
            if (obj == null || !obj.TryGetValue("notices", out raw))
            {
                return null;
            }
            // The array must arrive as a List<object>; any other shape, or an empty array, yields
            // null.
            List<object> items = raw as List<object>;
            if (items == null || items.Count == 0)
            {
                return null;
            }
            List<ServiceNotice> notices = new List<ServiceNotice>();
            // Ids are compared ordinally after trimming, so "N_1" and "n_1" are distinct while "
            // n_1" and "n_1" collide; the first of a colliding pair is kept.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object item in items)
            {
                // The cap counts accepted notices only, so rejected or duplicate items do not use
                // it up; for example, 25 valid unique items keep the first 20.
                if (notices.Count >= MaxPerPulse)
                {
                    // Beyond the cap a notice is dropped, not deferred.
                    break;
                }
                // An element that is not a JSON object reaches ParseOne as null and is skipped.
                ServiceNotice notice = ParseOne(item as Dictionary<string, object>);
                if (notice != null && seen.Add(notice.Id))
                {
                    notices.Add(notice);
                }
            }
            // When every item was rejected the result is null rather than an empty list, the same
            // as when the array is missing.
            return notices.Count == 0 ? null : notices;
        }

        public static ServiceNotice ParseOne(Dictionary<string, object> item)
        {
            if (item == null)
            {
                return null;
            }
            string id = Json.GetScalarString(item, "id");
            if (!IsValidId(id))
            {
                return null;
            }
            ServiceNoticeKind kind;
            if (!TryParseKind(Json.GetString(item, "kind"), out kind))
            {
                return null;
            }
            // A missing or non-object data block leaves AccessUntilUtc null and both flags false.
            Dictionary<string, object> data = item.ContainsKey("data")
                ? item["data"] as Dictionary<string, object> : null;
            string category = Json.GetString(item, "category");
            // The stored id is the trimmed text IsValidId checked. A category of only spaces is
            // not null or empty, so after trimming it is stored as an empty string, not null.
            return new ServiceNotice
            {
                Id = id.Trim(),
                Kind = kind,
                Category = string.IsNullOrEmpty(category) ? null : category.Trim().ToLowerInvariant(),
                CreatedAtUtc = ParseUtc(Json.GetString(item, "createdAt")),
                AccessUntilUtc = data == null ? null : ParseUtc(Json.GetString(data, "accessUntil")),
                Trial = data != null && Json.GetBool(data, "trial", false),
                Autorenew = data != null && Json.GetBool(data, "autorenew", false),
            };
        }

        /// <summary>
        /// Matching ignores case and surrounding whitespace, so " Subscription_Ended " gives
        /// SubscriptionEnded. When false is returned, the out value is only a placeholder.
        /// </summary>
        public static bool TryParseKind(string raw, out ServiceNoticeKind kind)
        {
            kind = ServiceNoticeKind.SubscriptionExpiring;
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }
            switch (raw.Trim().ToLowerInvariant())
            {
                case KindExpiring:
                    kind = ServiceNoticeKind.SubscriptionExpiring;
                    return true;
                case KindEnded:
                    kind = ServiceNoticeKind.SubscriptionEnded;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Any kind other than SubscriptionEnded maps to the expiring slug, so the two known kinds
        /// round-trip through TryParseKind.
        /// </summary>
        public static string KindSlug(ServiceNoticeKind kind)
        {
            return kind == ServiceNoticeKind.SubscriptionEnded ? KindEnded : KindExpiring;
        }

        /// <summary>
        /// The checks run on the trimmed id, so outer spaces pass but inner ones fail. For example,
        /// " n_1 " is valid, while "a;b", "a|b" and "a b" are not, and neither is a 65-character
        /// id.
        /// </summary>
        public static bool IsValidId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            string clean = id.Trim();
            if (clean.Length == 0 || clean.Length > MaxIdLength)
            {
                return false;
            }
            for (int i = 0; i < clean.Length; i++)
            {
                char c = clean[i];
                if (c == ';' || c == '|' || char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Text without a zone is taken as UTC, and text with an offset is shifted to UTC;
        /// SpecifyKind stamps the result Utc. Unparseable text gives null rather than an exception.
        /// </summary>
        public static DateTime? ParseUtc(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }
            DateTime parsed;
            if (!DateTime.TryParse(raw.Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                return null;
            }
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

    } // class ServiceNotices
} // namespace Cydatra.Core
