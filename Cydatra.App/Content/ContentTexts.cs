/*
 * Supplies the fixed Russian-language strings for the phone-setup and notices screens, and turns
 * an already filtered notice feed into display rows. NoticeCards.FromFeed decorates each document
 * with kind, title, unread flag, rank and badge, and records its feed position. Order then splits
 * the rows into unread and read groups and sorts each group. The unread test uses the same read
 * key as ContentStore.UnreadCount, and the plan-selling check reuses ContentStore.IsPromotional.
 * Badges are chosen in a fixed order: broadcast first, then the two subscription lifecycle ids,
 * then tone. A document that matches an earlier case never reaches a later one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Cydatra.App.Ui;

namespace Cydatra.App.Content
{
    // Fixed text for the phone and notices views.
    internal static class ContentTexts
    {
        public const string PhoneTitle = "VPN на телефон";
        public const string PhoneIntro =
            "Для iPhone своего приложения у нас нет — телефон подключается через сторонний клиент VPN "
            + "с поддержкой подписок. Ключ один на все ваши устройства.";
        public const string StepsTitle = "Что сделать";
        public const string PhoneLinkUrl = "https://cydatra.example/go/phone";
        public const string PhoneLinkLabel = "Какое приложение поставить";

        public const string KeyTitle = "Ключ доступа";
        public const string KeyWarning =
            "Ключ — как пароль: он только для ваших устройств. Чужое устройство займёт ваше место";
        public const string KeyMissing = "Ключ появится после первого подключения.";
        public const string CopyKey = "Скопировать ключ";
        public const string CopyDone = "Ключ скопирован";
        public const string CopyFailed = "Не удалось скопировать ключ";

        public const string AndroidTitle = "Cydatra для Android";
        public const string AndroidLead = "Приложение скачивается с нашего сайта, магазин не нужен.";
        public const string AndroidSiteUrl = "https://cydatra.example/";
        public const string AndroidStepOpen = "Откройте cydatra.example на телефоне — наведите камеру на код или наберите адрес.";
        public const string AndroidStepDownload = "Нажмите «Скачать для Android» и разрешите установку, когда телефон спросит.";
        public const string AndroidStepSignIn =
            "Откройте Cydatra. Если у вас есть аккаунт — войдите по почте: подписка одна на все устройства.";
        public const string AndroidSite = "cydatra.example";
        public const string IphoneNote = "Если у вас iPhone — инструкция ниже.";

        public const string NoticesTitle = "Уведомления";
        public const string NoticesEmpty = "Пока ничего нового";
        public const string NoticesEmptyHint = "Здесь появятся важные сообщения о подписке и наши новости";
        public const string NoticesGroupNew = "Новые";
        public const string NoticesGroupRead = "Прочитанные";
        public const string NoticesEnd = "Это все уведомления — новые появятся здесь";
        public const string NoticeToday = "Сегодня";
        public const string NoticeYesterday = "Вчера";
        /// <summary>
        /// AgeText fills {0} with the day count, so 5 days renders as "5 дн. назад".
        /// </summary>
        public const string NoticeDaysAgoFormat = "{0} дн. назад";
        public const string NoticeDismiss = "Скрыть";
        // A doc that reached the client without a title still gets a row
        // instead of an empty line.
        public const string NoticeUntitled = "Сообщение";


        /// <summary>
        /// A new list is built on every call, so a caller can change it without affecting later
        /// calls.
        /// </summary>
        public static List<string> Steps()
        {
            return new List<string>
            {
                "Установите на телефон клиент VPN, поддерживающий подписки",
                "Нажмите здесь «Скопировать ключ» и перенесите его на свой телефон",
                "Добавьте подписку в приложении: вставьте ключ из буфера"
            };
        }

        /// <summary>
        /// Zero or a negative limit yields an empty string rather than a count of zero. The number
        /// is formatted with the invariant culture, so it renders the same whatever the user's
        /// locale.
        /// </summary>
        public static string SlotsLine(int deviceLimit)
        {
            if (deviceLimit <= 0) return string.Empty;
            return "Устройств в подписке: " + deviceLimit.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the three Android steps in the order open, download, sign in, as a fresh list on
        /// each call.
        /// </summary>
        public static List<string> AndroidSteps()
        {
            return new List<string> { AndroidStepOpen, AndroidStepDownload, AndroidStepSignIn };
        }
    }

    // What one row shows, derived from its document.
    internal sealed class NoticeCard
    {
        public ContentDoc Doc;
        public NoticeCardKind Kind;
        public string Title;
        public DateTime CreatedAtUtc;
        /// <summary>
        /// True when marks is null or lacks the read key for the document's mark key. Order uses it
        /// to decide which group the row joins.
        /// </summary>
        public bool IsNew;
        // Higher outranks: critical above high, above everything else.
        public int Rank;
        /// <summary>
        /// The glyph and both badge colours come from BadgeFor and are fixed when the row is built.
        /// </summary>
        public LineIcons.Glyph Glyph;
        public Color BadgeFill;
        public Color BadgeInk;
        // Position in the order the server returned, for a stable sort.
        public int SourceIndex;

        /// <summary>
        /// Reads through to the document, so a row without one is never dismissible and has an
        /// empty key.
        /// </summary>
        public bool Dismissible { get { return Doc != null && Doc.Dismissible; } }
        public string Key { get { return Doc == null ? string.Empty : Doc.MarkKey; } }
    }

    internal sealed class NoticeGroups
    {
        /// <summary>
        /// Only Order fills these lists. The fields are readonly, so the lists are never replaced,
        /// but their contents do change.
        /// </summary>
        public readonly List<NoticeCard> Fresh = new List<NoticeCard>();
        public readonly List<NoticeCard> Read = new List<NoticeCard>();

        public int Count { get { return Fresh.Count + Read.Count; } }

        /// <summary>
        /// Fresh rows come before Read rows, each group in the order Order left it. A new list is
        /// returned.
        /// </summary>
        public List<NoticeCard> All()
        {
            var all = new List<NoticeCard>(Fresh);
            all.AddRange(Read);
            return all;
        }
    }

    internal static class NoticeCards
    {
        // Rows in server order, decorated but not yet ordered: grouping needs
        // the unread marks, nothing else does.
        public static List<NoticeCard> FromFeed(IList<ContentDoc> visibleFeed, ICollection<string> marks)
        {
            var rows = new List<NoticeCard>();
            // A null feed gives no rows rather than an exception.
            if (visibleFeed == null) return rows;
            for (int i = 0; i < visibleFeed.Count; i++)
            {
                ContentDoc doc = visibleFeed[i];
                // Null entries are skipped but i still advances, so SourceIndex keeps the feed
                // position: with a null at index 1, the next row gets SourceIndex 2.
                if (doc == null) continue;
                LineIcons.Glyph glyph;
                Color fill;
                Color ink;
                // The badge is computed before the initializer because out arguments cannot be
                // assigned inside an object initializer.
                BadgeFor(doc, out glyph, out fill, out ink);
                rows.Add(new NoticeCard
                {
                    Doc = doc,
                    Kind = KindOf(doc),
                    Title = TitleOf(doc),
                    CreatedAtUtc = doc.CreatedAtUtc,
                    IsNew = marks == null || !marks.Contains(ContentMarks.ReadKey(doc.MarkKey)),
                    Rank = RankOf(doc.Tone),
                    Glyph = glyph,
                    BadgeFill = fill,
                    BadgeInk = ink,
                    SourceIndex = i
                });
            }
            return rows;
        }

        // Unread first, severity descending inside it, then newest-first in
        // both groups. Ties keep the server's order.
        public static NoticeGroups Order(IEnumerable<NoticeCard> cards)
        {
            var groups = new NoticeGroups();
            // A null input gives two empty groups.
            if (cards == null) return groups;
            foreach (NoticeCard card in cards)
            {
                if (card == null) continue;
                (card.IsNew ? groups.Fresh : groups.Read).Add(card);
            }
            // Fresh rows sort by Rank first, so critical (3) comes before high (2), which comes
            // before every other tone (0). Equal ranks fall through to ByDate. Read rows ignore
            // rank entirely.
            groups.Fresh.Sort(delegate(NoticeCard a, NoticeCard b)
            {
                int byRank = b.Rank.CompareTo(a.Rank);
                return byRank != 0 ? byRank : ByDate(a, b);
            });
            groups.Read.Sort(ByDate);
            return groups;
        }

        // No timestamp sorts below a real one, ties fall back to source order.
        private static int ByDate(NoticeCard a, NoticeCard b)
        {
            // DateTime.MinValue stands for a missing timestamp.
            bool aDated = a.CreatedAtUtc != DateTime.MinValue;
            bool bDated = b.CreatedAtUtc != DateTime.MinValue;
            if (aDated != bDated) return aDated ? -1 : 1;
            if (aDated)
            {
                // Comparing b against a puts newer first: a day-old row precedes a week-old one.
                // List.Sort is not stable, so the SourceIndex fallback below keeps ties
                // deterministic.
                int byDate = b.CreatedAtUtc.CompareTo(a.CreatedAtUtc);
                if (byDate != 0) return byDate;
            }
            return a.SourceIndex.CompareTo(b.SourceIndex);
        }

        public static int RankOf(string tone)
        {
            // "low", unknown and null tones all rank 0.
            return string.Equals(tone, "critical", StringComparison.Ordinal) ? 3
                : string.Equals(tone, "high", StringComparison.Ordinal) ? 2
                : 0;
        }

        public static string AgeText(DateTime createdUtc, DateTime nowLocal)
        {
            // A row with no timestamp shows no age at all.
            if (createdUtc == DateTime.MinValue) return string.Empty;
            // Any Kind other than Local, including Unspecified, is treated as UTC before
            // conversion.
            DateTime local = createdUtc.Kind == DateTimeKind.Local ? createdUtc : DateTime.SpecifyKind(createdUtc, DateTimeKind.Utc).ToLocalTime();
            // The count is calendar days between local dates, not 24-hour spans. A notice from
            // 23:50 reads as yesterday at 00:10.
            int days = (nowLocal.Date - local.Date).Days;
            // Zero and negative counts both give "today", so a timestamp slightly in the future
            // still reads as today.
            if (days <= 0) return Content.ContentTexts.NoticeToday;
            if (days == 1) return Content.ContentTexts.NoticeYesterday;
            return string.Format(CultureInfo.InvariantCulture, Content.ContentTexts.NoticeDaysAgoFormat, days);
        }

        // A broadcast is listed as such; otherwise a subscription lifecycle
        // notice, or a plain feed entry.
        public static NoticeCardKind KindOf(ContentDoc doc)
        {
            // The broadcast check comes first, so a broadcast whose id has an l: prefix is still
            // listed as a broadcast.
            if (doc != null && doc.Broadcast != null) return NoticeCardKind.Broadcast;
            return SubscriptionKind(doc) != null ? NoticeCardKind.Subscription : NoticeCardKind.Feed;
        }

        // The two personal lifecycle ids with the fixed badges. Anything else
        // under the l: prefix keeps the tone-based badge, so a new event needs
        // no client change to be listed.
        private static string SubscriptionKind(ContentDoc doc)
        {
            string id = doc == null ? null : doc.Id;
            // Prefix matching is ordinal and case-sensitive.
            if (id == null || !id.StartsWith("l:", StringComparison.Ordinal)) return null;
            if (id.StartsWith("l:subscription_ended:", StringComparison.Ordinal)) return "subscription_ended";
            if (id.StartsWith("l:subscription_expiring:", StringComparison.Ordinal)) return "subscription_expiring";
            return null;
        }

        public static string TitleOf(ContentDoc doc)
        {
            // A null document or an empty title falls back to the placeholder title.
            return !string.IsNullOrEmpty(doc == null ? null : doc.Title) ? doc.Title : ContentTexts.NoticeUntitled;
        }

        // A promotional document with a button that opens the plans.
        public static bool SellsPlans(ContentDoc doc)
        {
            // A non-promotional document never sells plans, even if it has an open_plans button. A
            // document with no blocks returns false.
            if (doc == null || doc.Blocks == null || !ContentStore.IsPromotional(doc)) return false;
            foreach (ContentBlock block in doc.Blocks)
            {
                if (block != null && block.Kind == ContentBlockKind.Button
                    && string.Equals(block.Action, "open_plans", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        public static void BadgeFor(ContentDoc doc, out LineIcons.Glyph glyph, out Color fill, out Color ink)
        {
            if (doc != null && doc.Broadcast != null)
            {
                // Broadcasts take both their glyph and their colours from BroadcastView, whatever
                // their id or tone.
                glyph = BroadcastView.GlyphFor(doc.Broadcast);
                BroadcastView.ToneColors(doc.Broadcast.Tone, out fill, out ink);
                return;
            }
            string subscriptionKind = SubscriptionKind(doc);
            if (subscriptionKind != null)
            {
                // An ended subscription gets the slashed circle in danger colours; an expiring one
                // gets the clock in warning colours.
                bool ended = string.Equals(subscriptionKind, "subscription_ended", StringComparison.Ordinal);
                glyph = ended ? LineIcons.Glyph.CircleSlash : LineIcons.Glyph.Clock;
                fill = ended ? Brand.DangerSoft : Brand.WarnSoft;
                ink = ended ? Brand.Danger : Brand.Warn;
                return;
            }
            string tone = doc == null ? null : doc.Tone;
            // Critical and high tones reuse the same colour pairs as ended and expiring
            // subscriptions.
            if (string.Equals(tone, "critical", StringComparison.Ordinal))
            {
                glyph = LineIcons.Glyph.TriangleAlert;
                fill = Brand.DangerSoft;
                ink = Brand.Danger;
                return;
            }
            if (string.Equals(tone, "high", StringComparison.Ordinal))
            {
                glyph = LineIcons.Glyph.Megaphone;
                fill = Brand.WarnSoft;
                ink = Brand.Warn;
                return;
            }
            // This point is reached only by non-broadcast documents that are neither lifecycle
            // notices nor critical or high in tone. A gift marks one that sells plans, and a tag
            // marks any other; both use neutral colours.
            glyph = SellsPlans(doc) ? LineIcons.Glyph.Gift : LineIcons.Glyph.Tag;
            fill = Brand.Neutral;
            ink = Brand.Text;
        }
    }
}
