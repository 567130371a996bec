using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    // Что именно выбрать, решает не Shell: объявлений несколько, а показывается либо одно, либо
    // ни одного, — и выбор сам по себе есть правило, проверить которое можно без приложения.
    public static class BroadcastPick
    {
        // Самое свежее по дате создания; запись без даты выбранную не вытесняет.
        public static BroadcastNotice Freshest(IEnumerable<BroadcastNotice> list)
        {
            BroadcastNotice best = null;
            foreach (BroadcastNotice n in list)
            {
                // The first item is taken even without a date, and any later dated item replaces
                // it.
                if (best == null) { best = n; continue; }
                if (!n.CreatedAtUtc.HasValue) continue;
                // Only a strictly newer date wins, so among equal dates the earlier item in the
                // list stays.
                if (!best.CreatedAtUtc.HasValue || n.CreatedAtUtc.Value > best.CreatedAtUtc.Value) best = n;
            }
            return best;
        }
        public static BroadcastNotice Modal(IEnumerable<BroadcastNotice> live,
            BroadcastLedger ledger, DateTime nowUtc)
        {
            List<BroadcastNotice> due = new List<BroadcastNotice>();
            foreach (BroadcastNotice n in live)
                if (ledger.ModalDue(n, nowUtc)) due.Add(n);
            return Freshest(due);
        }
        public static BroadcastNotice Banner(IEnumerable<BroadcastNotice> live,
            BroadcastLedger ledger, DateTime nowUtc)
        {
            List<BroadcastNotice> due = new List<BroadcastNotice>();
            foreach (BroadcastNotice n in live)
                if (ledger.BannerDue(n, nowUtc)) due.Add(n);
            return Freshest(due);
        }
        // Что занимает место плашки на главной: ошибка подключения, первое подключение или
        // объявление; null — ничего.
        public static string HomeBannerHeldBy(bool connectionError, bool firstConnect, bool stageNotice)
        {
            // The order is the priority: an error, then the first connection, then a notice.
            if (connectionError) return "error";
            if (firstConnect) return "first_connect";
            return stageNotice ? "notice" : null;
        }
        // Что мешает показать модальное объявление сейчас; null — ничего.
        public static string ModalBlocker(bool dialogOpen, bool updateOnScreen, bool offerOnScreen,
            bool checkoutOpen, bool paymentOutstanding, bool plansOnScreen, bool firstConnect,
            bool shellIsTop)
        {
            // The order sets which single reason is reported when several hold at once.
            if (dialogOpen) return "open";
            if (updateOnScreen) return "update";
            if (offerOnScreen) return "offer";
            if (checkoutOpen) return "checkout";
            if (paymentOutstanding) return "payment";
            if (plansOnScreen) return "plans";
            if (firstConnect) return "first_connect";
            if (!shellIsTop) return "route";
            return null;
        }
    }

    public sealed class BroadcastModalDecision
    {
        // None — показывать нечего; Show — показать сейчас; AfterOfferScreen — окно скидки уже
        // было показано; AwaitsOffer — скидка объявления ещё не подтверждена.
        public BroadcastModalVerdict Verdict;
        /// <summary>
        /// Null only with the None verdict; every other verdict carries the picked notice.
        /// </summary>
        public BroadcastNotice Notice;
    }
    public sealed class BroadcastApplyResult
    {
        /// <summary>
        /// Persist means storage changed and should be saved; Changed means storage or the current
        /// set changed.
        /// </summary>
        public bool Persist;
        public bool Changed;
        public List<BroadcastNotice> Current = new List<BroadcastNotice>();
    }
}
