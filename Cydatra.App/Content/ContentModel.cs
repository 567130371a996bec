using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Cydatra.Core;

namespace Cydatra.App.Content {
    /// <summary>
    /// One typed content block. Every text value is already clamped to the v1
    /// wire limits when the block is parsed.
    /// </summary>
    public sealed class ContentBlock {
        public ContentBlockKind Kind;
        /// <summary>Stable block id (explicit or the positional fallback).</summary>
        public string Id;
        /// <summary>title/text/lead/callout body or list heading after control-character stripping.</summary>
        public string Text;
        /// <summary>title level, normalised to 1 or 2.</summary>
        public int Level;
        /// <summary>Validated tone word or null.</summary>
        public string Tone;
        /// <summary>steps/notes rows, each already clamped.</summary>
        public List<string> Items;
        /// <summary>button label.</summary>
        public string Label;
        /// <summary>https URL for a real link, or null.</summary>
        public string Url;
        /// <summary>client-native action word, or null.</summary>
        public string Action;
        /// <summary>"primary" or "secondary" (defaulted at parse time).</summary>
        public string Style;
        /// <summary>qr/keyfield source word.</summary>
        public string Source;

        /// <summary>Resolved reader font, or null to take the visual default.</summary>
        public System.Drawing.Font FontOverride;
        /// <summary>Resolved text/frame colour, or Empty to take the tone default.</summary>
        public System.Drawing.Color ColorOverride;
        /// <summary>Resolved fill colour, or Empty for none.</summary>
        public System.Drawing.Color FillOverride;
        /// <summary>Resolved heading alignment.</summary>
        public bool CenterOverride;

        /// <summary>Inline rich-text spans.</summary>
        public List<QuestSpan> Spans;
        /// <summary>Feed-card accent colour, Empty when unset.</summary>
        public System.Drawing.Color AccentOverride;
        /// <summary>Parsed inline runs cached for painting.</summary>
        internal System.Collections.Generic.List<Cydatra.App.Ui.RichTextLayout.Run> Runs;

        public ContentBlock() {
        }
    }

    /// <summary>One v1 document (one slot, or one feed card).</summary>
    public sealed class ContentDoc {
        public string Id;
        public int Ver;
        public string Title;
        public string Tone;
        public DateTime CreatedAtUtc;
        public bool Dismissible;
        public List<ContentBlock> Blocks;
        /// <summary>Broadcast form of this doc, or null.</summary>
        public BroadcastNotice Broadcast;
        /// <summary>Content-level mark key: "id:ver".</summary>
        public string MarkKey {
            // For example, Id "promo" and Ver 3 give "promo:3", and a null Id gives ":3". Raising
            // Ver yields a new key, so earlier read and hidden marks stop matching.
            get { return (Id ?? string.Empty) + ":" + Ver.ToString(CultureInfo.InvariantCulture); }
        }

        public ContentDoc() {
        }
    }

    /// <summary>A parsed v1 envelope.</summary>
    public sealed class ContentEnvelope {
        public int Rev;
        /// <summary>Server-declared TTL in seconds, already clamped to 900…86400.</summary>
        public int TtlS;
        /// <summary>Slot name → document; malformed slot names are dropped at parse.</summary>
        public Dictionary<string, ContentDoc> Docs;
        public List<ContentDoc> Feed;

        public ContentDoc Doc(string slot) {
            ContentDoc doc;
            // slot must not be null, because Dictionary.TryGetValue throws on a null key.
            if (Docs != null && Docs.TryGetValue(slot, out doc)) return doc;
            return null;
        }

        public ContentEnvelope() {
        }
    }

    /// <summary>
    /// v1 wire parsing and normalisation. Unknown block kinds are ignored
    /// (never an error), bad optional fields degrade instead of discarding
    /// the document, and every string is clamped during parse so nothing
    /// downstream is unbounded. Values are matched exactly; no locale,
    /// trimming or case folding changes a word.
    /// </summary>
    public static class ContentModel {
        public const int Schema = 1;
        public const int MaxResponseBytes = 131072;
        /// <summary>
        /// This limit applies to the serialized cache file, body plus metadata, both in Save and in
        /// Load.
        /// </summary>
        public const int MaxCacheBytes = 262144;
        public const int MaxSlots = 8;
        public const int MaxBlocks = 40;
        public const int MaxFeed = 20;
        public const int MaxTextTotal = 32768;
        public const int TtlMinS = 900;      // 15 minutes
        public const int TtlMaxS = 86400;    // 24 hours
        public const int TtlDefaultS = 21600; // 6 hours

        public const string ActionTgAddProxy = "tg_add_proxy";
        public const string ActionOpenUrl = "open_url";

        // Slot names are backend wire identifiers.
        public const string SlotBell = "bell";
        public const string SlotPhone = "phone";
        public const string SlotTelegram = "tg";
        public const string SlotDevice2 = "device2";
        public const string SlotSite = "site";
        public const string SlotLegalOffer = "legal_offer";
        public const string SlotLegalPrivacy = "legal_privacy";
        public const string SlotPaywall = "paywall";

        public static ContentEnvelope ParseEnvelope(string json) {
            if (string.IsNullOrEmpty(json)) return null;
            System.Collections.Generic.Dictionary<string, object> root;
            try {
                root = Json.ParseObject(json);
            } catch (Exception) {
                return null;
            }
            return ParseEnvelope(root);
        }

        public static ContentEnvelope ParseEnvelope(
            System.Collections.Generic.Dictionary<string, object> root) {
            if (root == null) return null;
            // A negative rev becomes 0. A missing or non-numeric ttlS takes the 6-hour default
            // before clamping.
            var env = new ContentEnvelope {
                Rev = Math.Max(0, ReadInt(root, "rev", 0)),
                TtlS = ClampTtl(ReadInt(root, "ttlS", TtlDefaultS)),
                Docs = new Dictionary<string, ContentDoc>(StringComparer.Ordinal),
                Feed = new List<ContentDoc>(),
            };

            var docs = ReadObject(root, "docs");
            if (docs != null) {
                // Too many keys is structurally abnormal, not just a long map.
                if (docs.Count > MaxSlots) return null;
                foreach (var kv in docs) {
                    if (!IsSlotName(kv.Key)) continue;
                    var doc = ParseDoc(kv.Value as System.Collections.Generic.Dictionary<string, object>);
                    if (doc == null) continue;
                    env.Docs[kv.Key] = doc;
                }
            }

            var feed = ReadList(root, "feed");
            if (feed != null) {
                foreach (var item in feed) {
                    // The cap counts accepted cards only; a malformed card is skipped without
                    // using a place.
                    if (env.Feed.Count >= MaxFeed) break;
                    var card = ParseDoc(item as System.Collections.Generic.Dictionary<string, object>);
                    if (card != null) env.Feed.Add(card);
                }
            }
            return env;
        }

        public static int ClampTtl(int value) {
            // For example, 60 becomes 900 and 100000 becomes 86400.
            if (value < TtlMinS) return TtlMinS;
            if (value > TtlMaxS) return TtlMaxS;
            return value;
        }

        public static ContentDoc ParseDoc(System.Collections.Generic.Dictionary<string, object> obj) {
            if (obj == null) return null;
            var blocks = ReadList(obj, "blocks");
            // A missing or non-list blocks field rejects the document. An empty list yields a
            // document with no blocks.
            if (blocks == null) return null;

            var doc = new ContentDoc {
                Id = Clamp(Normalize(ReadScalarString(obj, "id")), 32),
                Ver = ReadInt(obj, "ver", 0),
                Title = Clamp(Normalize(ReadString(obj, "title")), 80),
                Tone = Enumerate(ReadString(obj, "tone"), "low", "normal", "high", "critical"),
                CreatedAtUtc = ParseIsoUtc(ReadString(obj, "createdAt")),
                Dismissible = ReadBool(obj, "dismissible", false),
                Blocks = new List<ContentBlock>(),
            };

            // Per-document ceiling over the summed text: parsing stops at the
            // first block that would exceed it.
            int textBudget = MaxTextTotal;
            for (int i = 0; i < blocks.Count; i++) {
                // Rejected blocks do not count toward MaxBlocks, but their array index still feeds
                // positional ids.
                if (doc.Blocks.Count >= MaxBlocks) break;
                var block = ParseBlock(blocks[i] as System.Collections.Generic.Dictionary<string, object>, i);
                if (block == null) continue;
                int cost = TextCost(block);
                // Parsing stops here, so a smaller block after an oversized one is never reached.
                // For example, costs of 20000 then 15000 leave 12768 after the first block and
                // stop at the second. Cost is measured in UTF-16 chars, so a surrogate pair costs
                // 2.
                if (cost > textBudget) break;
                textBudget -= cost;
                doc.Blocks.Add(block);
            }
            // This runs last, so edges and neighbours are judged on the final block list.
            CollapseDividers(doc.Blocks);
            return doc;
        }

        // A divider at the start, at the end or next to another one paints
        // nothing but a full-width strip, so it is dropped.
        private static void CollapseDividers(System.Collections.Generic.List<ContentBlock> blocks) {
            // The loop walks backwards so RemoveAt never shifts an index still to be visited.
            // atEdge uses the current Count, so removing a trailing divider exposes the one before
            // it. For example, [D, T, D, D] becomes [T], and [T, D, D, T] becomes [T, D, T].
            for (int index = blocks.Count - 1; index >= 0; index--) {
                if (blocks[index].Kind != ContentBlockKind.Divider) continue;
                bool atEdge = index == 0 || index == blocks.Count - 1;
                bool doubled = index > 0 && blocks[index - 1].Kind == ContentBlockKind.Divider;
                if (atEdge || doubled) blocks.RemoveAt(index);
            }
        }

        private static int TextCost(ContentBlock block) {
            int cost = 0;
            // For a list block, Text holds the heading, so the heading counts too. A button costs
            // its label.
            if (block.Text != null) cost += block.Text.Length;
            if (block.Label != null) cost += block.Label.Length;
            if (block.Items != null) foreach (var item in block.Items) cost += item.Length;
            return cost;
        }

        public static ContentBlock ParseBlock(
            System.Collections.Generic.Dictionary<string, object> obj, int index) {
            if (obj == null) return null;
            string kind = ReadString(obj, "kind");
            // A name that fits the grammar but is not a known kind still reaches the default case
            // and returns null.
            if (!IsKindName(kind)) return null;
            // The id is read before any kind-specific check and uses the raw array position. For
            // example, the fourth entry gets "text#3" even if earlier entries were dropped.
            var block = new ContentBlock { Id = ReadBlockId(obj, kind, index) };

            switch (kind) {
                case "title":
                    block.Kind = ContentBlockKind.Title;
                    block.Text = Clamp(Normalize(ReadString(obj, "text")), 120);
                    // Any level other than exactly 2, including a missing one, becomes 1.
                    block.Level = ReadInt(obj, "level", 1) == 2 ? 2 : 1;
                    return string.IsNullOrEmpty(block.Text) ? null : block;
                case "text":
                    block.Kind = ContentBlockKind.Text;
                    block.Text = Clamp(Normalize(ReadString(obj, "text")), 1200);
                    block.Tone = Enumerate(ReadString(obj, "tone"), "normal", "muted");
                    return string.IsNullOrEmpty(block.Text) ? null : block;
                case "lead":
                    block.Kind = ContentBlockKind.Lead;
                    block.Text = Clamp(Normalize(ReadString(obj, "text")), 300);
                    return string.IsNullOrEmpty(block.Text) ? null : block;
                case "steps":
                    block.Kind = ContentBlockKind.Steps;
                    block.Items = ReadSteps(obj);
                    return block.Items.Count == 0 ? null : block;
                case "list":
                    block.Kind = ContentBlockKind.List;
                    block.Text = Clamp(Normalize(ReadString(obj, "title")), 80);
                    block.Items = ReadNotes(obj);
                    return block.Items.Count == 0 ? null : block;
                case "button":
                    block.Kind = ContentBlockKind.Button;
                    return ReadButton(obj, block) ? block : null;
                case "keyfield":
                    block.Kind = ContentBlockKind.KeyField;
                    block.Source = Enumerate(ReadString(obj, "source"), "subUrl");
                    // Only "subUrl" is accepted; any other source drops the block.
                    return block.Source == null ? null : block;
                case "qr":
                    block.Kind = ContentBlockKind.Qr;
                    block.Source = Enumerate(ReadString(obj, "source"), "subUrl");
                    return block.Source == null ? null : block;
                case "divider":
                    block.Kind = ContentBlockKind.Divider;
                    return block;
                case "callout":
                    block.Kind = ContentBlockKind.Callout;
                    block.Text = Clamp(Normalize(ReadString(obj, "text")), 400);
                    // An unknown or missing tone falls back to "warn", unlike a text block, whose
                    // tone may stay null.
                    block.Tone = Enumerate(ReadString(obj, "tone"), "info", "warn", "danger") ?? "warn";
                    return string.IsNullOrEmpty(block.Text) ? null : block;
                default:
                    return null;
            }
        }

        private static List<string> ReadSteps(System.Collections.Generic.Dictionary<string, object> obj) {
            var items = new List<string>();
            var list = ReadList(obj, "items");
            if (list == null) return items;
            foreach (var raw in list) {
                // The cap counts kept rows; non-string or empty rows are skipped without using a
                // place.
                if (items.Count >= 12) break;
                string text = Clamp(Normalize(raw as string), 200);
                if (!string.IsNullOrEmpty(text)) items.Add(text);
            }
            return items;
        }

        private static List<string> ReadNotes(System.Collections.Generic.Dictionary<string, object> obj) {
            var items = new List<string>();
            var list = ReadList(obj, "items");
            if (list == null) return items;
            foreach (var raw in list) {
                // This works the same as steps, but with at most 8 rows of up to 300 code points
                // each.
                if (items.Count >= 8) break;
                string text = Clamp(Normalize(raw as string), 300);
                if (!string.IsNullOrEmpty(text)) items.Add(text);
            }
            return items;
        }

        // A button needs exactly one of an allow-listed https URL or a known
        // native action. An open_url action additionally requires an
        // allow-listed URL, so a broken URL never renders at all.
        private static bool ReadButton(System.Collections.Generic.Dictionary<string, object> obj,
                                       ContentBlock block) {
            block.Label = Clamp(Normalize(ReadString(obj, "label")), 40);
            if (string.IsNullOrEmpty(block.Label)) return false;
            block.Style = Enumerate(ReadString(obj, "style"), "primary", "secondary") ?? "secondary";

            string url = ReadString(obj, "url");
            string action = ReadString(obj, "action");
            bool hasUrl = !string.IsNullOrEmpty(url);
            bool hasAction = !string.IsNullOrEmpty(action);

            // This is checked before the exactly-one rule, so open_url is the only case where both
            // url and action may be present.
            if (string.Equals(action, ActionOpenUrl, StringComparison.Ordinal)) {
                if (!hasUrl || !ContentUrl.IsAllowed(url)) return false;
                block.Action = ActionOpenUrl;
                block.Url = url;
                return true;
            }
            // A button with both fields or with neither is rejected.
            if (hasUrl == hasAction) return false;

            if (hasUrl) {
                if (!ContentUrl.IsAllowed(url)) return false;
                block.Url = url;
                return true;
            }
            // Actions also lists open_url, but that case has already returned above.
            block.Action = Enumerate(action, Actions);
            return block.Action != null;
        }

        private static string ReadBlockId(System.Collections.Generic.Dictionary<string, object> obj,
                                          string kind, int index) {
            string id = ReadString(obj, "id");
            // An explicit id must be non-empty, at most 64 chars and made of plain characters.
            // Anything else falls back to kind#index.
            if (!string.IsNullOrEmpty(id) && id.Length <= 64 && IsPlainId(id)) return id;
            return kind + "#" + index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>ASCII name grammar: [a-z][a-z0-9_]{0,31}.</summary>
        public static bool IsKindName(string value) {
            if (string.IsNullOrEmpty(value) || value.Length > 32) return false;
            // For example, "callout" and "legal_offer" pass, while "Title", "2x" and any name over
            // 32 chars fail.
            if (value[0] < 'a' || value[0] > 'z') return false;
            for (int index = 1; index < value.Length; index++) {
                char c = value[index];
                if (c < 'a' || c > 'z') {
                    if (c < '0' || c > '9') {
                        if (c != '_') return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Slot names share the same grammar.</summary>
        public static bool IsSlotName(string value) {
            return IsKindName(value);
        }

        /// <summary>Block id grammar: ASCII letters, digits, '.', '_', ':' and '-'.</summary>
        private static bool IsPlainId(string value) {
            // An empty string passes here; ReadBlockId rejects an empty id first.
            foreach (char c in value) {
                bool ok = c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9'
                    || c == '.' || c == '_' || c == ':' || c == '-';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// Remove control characters (tab and LF are kept), line/paragraph
        /// separators and bidi embedding/override marks.
        /// </summary>
        public static string Normalize(string value) {
            if (string.IsNullOrEmpty(value)) return value;
            StringBuilder sb = null;
            for (int index = 0; index < value.Length; index++) {
                char c = value[index];
                // CR is dropped while LF is kept, so "a\r\nb" becomes "a\nb".
                bool drop = c <= 8 || c == '\v' || c == '\f' || c == '\r'
                    || c >= 0x0E && c <= 0x1F
                    || c == 0x2028 || c == 0x2029
                    || c >= 0x202A && c <= 0x202E;
                if (!drop) {
                    if (sb != null) sb.Append(c);
                    continue;
                }
                // The builder is created only at the first dropped char, and the prefix before
                // that char is copied into it. A string with nothing to drop comes back as the
                // same instance.
                if (sb == null) {
                    sb = new StringBuilder(value.Length);
                    sb.Append(value, 0, index);
                }
            }
            return sb == null ? value : sb.ToString();
        }

        /// <summary>
        /// Truncate to a code-point ceiling. Counts a surrogate pair as one
        /// code point so the cut never splits an emoji.
        /// </summary>
        public static string Clamp(string value, int maxCodePoints) {
            if (string.IsNullOrEmpty(value)) return value;
            int count = 0;
            for (int index = 0; index < value.Length; index++) {
                // A lone surrogate counts as one code point on its own.
                bool pair = char.IsHighSurrogate(value[index]) && index + 1 < value.Length
                    && char.IsLowSurrogate(value[index + 1]);
                count += 1;
                // The cut falls before the first code point past the limit. For example, "ab"
                // followed by one surrogate pair and then "c", with a limit of 3, keeps "ab" and
                // the pair, four UTF-16 chars in all.
                if (count > maxCodePoints) return value.Substring(0, index);
                if (pair) index += 1;
            }
            return value;
        }

        /// <summary>Exact, case-sensitive lookup against a closed vocabulary.</summary>
        public static string Enumerate(string value, params string[] allowed) {
            // The allowed word itself is returned. Null or empty input always gives null.
            if (string.IsNullOrEmpty(value)) return null;
            foreach (var word in allowed) {
                if (string.Equals(value, word, StringComparison.Ordinal)) return word;
            }
            return null;
        }

        private static string ReadString(System.Collections.Generic.Dictionary<string, object> obj, string key) {
            object value;
            // obj must not be null. A present value of another type, such as a number, bool or
            // object, reads as null, the same as a missing key.
            if (!obj.TryGetValue(key, out value)) return null;
            return value as string;
        }

        /// <summary>
        /// A string, an integer-valued number, or null. Used for ids, where a
        /// numeric id is a reasonable thing a producer could legitimately emit;
        /// a fractional or infinite number is not, so it degrades to null.
        /// </summary>
        private static string ReadScalarString(System.Collections.Generic.Dictionary<string, object> obj, string key) {
            object value;
            if (!obj.TryGetValue(key, out value) || value == null) return null;
            string text = value as string;
            if (text != null) return text;
            if (value is double) {
                double number = (double)value;
                // NaN fails the Floor comparison, so it is rejected too. For example, 42.0 gives
                // "42", -3.0 gives "-3" and 1.5 gives null.
                if (number != Math.Floor(number) || double.IsInfinity(number)) return null;
                return ((long)number).ToString(CultureInfo.InvariantCulture);
            }
            return null;
        }

        private static int ReadInt(System.Collections.Generic.Dictionary<string, object> obj, string key, int fallback) {
            object value;
            if (!obj.TryGetValue(key, out value) || !(value is double)) return fallback;
            double number = (double)value;
            // Infinities fail the range test. In-range values truncate toward zero, so 2.9 reads
            // as 2 and -2.9 as -2.
            if (double.IsNaN(number) || number > int.MaxValue || number < int.MinValue) return fallback;
            return (int)number;
        }

        private static bool ReadBool(System.Collections.Generic.Dictionary<string, object> obj, string key, bool fallback) {
            object value;
            // Only a JSON boolean counts; the string "true" or the number 1 yields fallback.
            if (!obj.TryGetValue(key, out value) || !(value is bool)) return fallback;
            return (bool)value;
        }

        private static System.Collections.Generic.Dictionary<string, object> ReadObject(
                System.Collections.Generic.Dictionary<string, object> obj, string key) {
            object value;
            if (!obj.TryGetValue(key, out value)) return null;
            // A value of the wrong type reads as null, the same as a missing key.
            return value as System.Collections.Generic.Dictionary<string, object>;
        }

        private static System.Collections.Generic.List<object> ReadList(
                System.Collections.Generic.Dictionary<string, object> obj, string key) {
            object value;
            if (!obj.TryGetValue(key, out value)) return null;
            // A value of the wrong type reads as null, the same as a missing key.
            return value as System.Collections.Generic.List<object>;
        }

        /// <summary>Parse an ISO-8601 UTC timestamp, or MinValue when absent/unparseable.</summary>
        public static DateTime ParseIsoUtc(string value) {
            if (string.IsNullOrEmpty(value)) return DateTime.MinValue;
            DateTime parsed;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)) return parsed;
            return DateTime.MinValue;
        }

        /// <summary>Client-native actions the server is allowed to reference.</summary>
        public static readonly string[] Actions = {
            "open_plans", "open_phone", "open_support", "open_profile", "copy_key",
            ActionTgAddProxy, ActionOpenUrl,
        };
    }
}
