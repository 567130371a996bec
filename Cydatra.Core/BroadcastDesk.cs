using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    // Объявления, полученные при входе: хранилище, журнал показов и решение, что и когда показать.
    public sealed class BroadcastDesk
    {
        public readonly BroadcastStore Store = new BroadcastStore();
        public readonly BroadcastLedger Ledger = new BroadcastLedger();
        // Объявления, которые сервер прислал как действующие.
        private readonly HashSet<string> _onNow = new HashSet<string>(StringComparer.Ordinal);

        public BroadcastDesk(DateTime startedAtUtc)
        {
            // Normalised to UTC so OfferProven can compare it with ReceivedAtUtc.
            StartedAtUtc = BroadcastText.AsUtc(startedAtUtc);
        }

        // Модальное объявление уже показано за этот запуск.
        public bool ModalShownThisLaunch { get; private set; }
        // Скидки, объявления о которых уже показаны окном за этот запуск.
        public readonly HashSet<string> OfferShownThisLaunch =
            new HashSet<string>(StringComparer.Ordinal);
        // Скидки, окно выбора которых уже показано за этот запуск.
        public readonly HashSet<string> OfferScreenThisLaunch =
            new HashSet<string>(StringComparer.Ordinal);

        // Действующее предложение и время, на которое оно известно.
        public OfferInfo LiveOffer;
        public DateTime? LiveOfferAsOfUtc;

        // Выбранное модальное объявление ждёт подтверждения своей скидки.
        public bool ModalAwaitsOffer;

        public DateTime StartedAtUtc { get; private set; }
        public bool PulseSeen { get; private set; }
        // Скидка действует: не израсходована и срок не истёк.
        public static bool DiscountActive(OfferInfo offer, DateTime nowUtc)
        {
            return offer != null && !offer.IsUsedUp
                && (!offer.ValidUntilUtc.HasValue || offer.ValidUntilUtc.Value > BroadcastText.AsUtc(nowUtc));
        }
        // Оплачена ли кампания; ошибка проверки считается «не оплачена».
        private bool Paid(string campaign)
        {
            // Any exception from the callback counts as unpaid, so a failing check never removes
            // an announcement.
            try { return campaign != null && CampaignPaid != null && CampaignPaid(campaign); }
            catch (Exception) { return false; }
        }
        public Func<string, bool> CampaignPaid;
        // true — скидка, к которой относится объявление, оплачена или закончилась, либо известно
        // предложение новее самого объявления.
        public bool OfferDead(StoredBroadcast e, DateTime nowUtc)
        {
            string campaign = e.Notice.OfferCampaignId;
            // An announcement without a campaign is never dropped because of an offer.
            if (campaign == null) return false;
            if (Paid(campaign)) return true;
            OfferInfo offer = LiveOffer;
            // An offer for the same campaign decides by DiscountActive alone. For any other
            // campaign, the announcement dies once the known offer is newer than its receipt.
            if (offer != null && string.Equals(offer.CampaignId, campaign, StringComparison.Ordinal))
                return !DiscountActive(offer, nowUtc);
            return LiveOfferAsOfUtc.HasValue && LiveOfferAsOfUtc.Value > e.ReceivedAtUtc;
        }
        // true, когда объявление без скидки, получено в этом запуске или его скидка подтверждена
        // действующим предложением.
        public bool OfferProven(BroadcastNotice n, DateTime nowUtc)
        {
            string campaign = n.OfferCampaignId;
            StoredBroadcast recorded = Store[n.Id];
            if (campaign == null || recorded == null) return true;
            // An entry received in this launch counts as proven. An entry from an earlier snapshot
            // needs a live offer for its own campaign.
            if (recorded.ReceivedAtUtc >= StartedAtUtc) return true;
            OfferInfo offer = LiveOffer;
            return LiveOfferAsOfUtc.HasValue && offer != null
                && string.Equals(offer.CampaignId, campaign, StringComparison.Ordinal)
                && DiscountActive(offer, nowUtc);
        }
        // Запись видна, не устарела, не истекла, и её скидка жива.
        public bool Live(StoredBroadcast e, DateTime nowUtc)
        {
            return Store.Visible(e)
                && !e.GoneAt(nowUtc) && !e.Notice.ExpiredAt(nowUtc) && !OfferDead(e, nowUtc);
        }
        // Живая запись, которая либо одноразовая, либо прислана сервером как действующая.
        public bool InForce(StoredBroadcast e, DateTime nowUtc)
        {
            // A repeating notice also needs to be in _onNow. A Once notice stays in force for as
            // long as it is live.
            return Live(e, nowUtc)
                && (e.Notice.Repeat == BroadcastRepeat.Once || _onNow.Contains(e.Notice.Id));
        }

        public List<BroadcastNotice> Current(DateTime nowUtc)
        {
            List<BroadcastNotice> result = new List<BroadcastNotice>();
            foreach (StoredBroadcast e in Store.Entries)
                if (InForce(e, nowUtc)) result.Add(e.Notice);
            return result;
        }

        // Действующие объявления; рекламные — только если реклама включена.
        public List<BroadcastNotice> Visible(DateTime nowUtc, bool promoEnabled)
        {
            List<BroadcastNotice> result = new List<BroadcastNotice>();
            foreach (BroadcastNotice n in Current(nowUtc))
                if (promoEnabled || !n.Marketing) result.Add(n);
            return result;
        }
        public BroadcastNotice HomeBanner(DateTime nowUtc, bool promoEnabled)
        {
            return BroadcastPick.Banner(Visible(nowUtc, promoEnabled), Ledger, nowUtc);
        }

        // Записывает присланные объявления с владельцем owner (пустой — без владельца). Полный
        // список (authoritative) заменяет набор действующих.
        public BroadcastApplyResult Apply(IList<BroadcastNotice> list, bool authoritative,
            DateTime nowUtc, string owner)
        {
            BroadcastApplyResult res = new BroadcastApplyResult();
            // A null list is treated as empty, so an authoritative null clears every repeating
            // notice.
            list = list ?? new List<BroadcastNotice>();
            HashSet<string> wasLive = new HashSet<string>(StringComparer.Ordinal);
            // Taken before any change, so that Changed reflects a shift in the current set.
            foreach (BroadcastNotice n in Current(nowUtc)) wasLive.Add(n.Id);

            bool persist = false;
            foreach (BroadcastNotice n in list)
            {
                // An empty owner becomes null, and Put then keeps the previous owner unless the
                // store is sealed.
                if (Store.Put(n, nowUtc, string.IsNullOrEmpty(owner) ? null : owner)) persist = true;
            }

        // Повторяющиеся объявления, которых нет в полном списке, больше не действуют.
            bool removed = false;
            if (authoritative)
            {
                HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (BroadcastNotice n in list) ids.Add(n.Id);
                _onNow.Clear();
                _onNow.UnionWith(ids);
                // Marks that a full list has arrived; OfferCampaignsHeld stops counting unlisted
                // repeating entries after this.
                PulseSeen = true;
                removed = Store.RemoveWhere(delegate (StoredBroadcast e)
                {
                    return e.Notice.Repeat != BroadcastRepeat.Once && !ids.Contains(e.Notice.Id);
                });
            }
            else
            {
                // Частичный список только добавляет действующие объявления.
                foreach (BroadcastNotice n in list) _onNow.Add(n.Id);
            }

        // Объявления о недействующих скидках удаляются.
            if (Store.RemoveWhere(delegate (StoredBroadcast e) { return Store.Visible(e) && OfferDead(e, nowUtc); }))
                removed = true;

            // Expired entries are pruned after the offer removal, and any of the three removals
            // makes Persist true.
            bool pruned = Store.Prune(nowUtc);
            res.Persist = persist || removed || pruned;
            res.Current = Current(nowUtc);

            HashSet<string> now = new HashSet<string>(StringComparer.Ordinal);
            foreach (BroadcastNotice n in res.Current) now.Add(n.Id);
            // Changed is also true when storage changed but the current set stayed the same.
            res.Changed = persist || !wasLive.SetEquals(now);
            return res;
        }
        // Удаляет видимые записи с недействующей скидкой и возвращает их.
        public List<StoredBroadcast> JudgeOffers(DateTime nowUtc)
        {
            List<StoredBroadcast> dead = new List<StoredBroadcast>();
            foreach (StoredBroadcast e in Store.Entries)
                if (Store.Visible(e) && OfferDead(e, nowUtc)) dead.Add(e);
            if (dead.Count > 0)
            {
                HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (StoredBroadcast e in dead) ids.Add(e.Notice.Id);
                Store.RemoveWhere(delegate (StoredBroadcast e) { return ids.Contains(e.Notice.Id); });
            }
            return dead;
        }

        public BroadcastModalDecision DecideModal(DateTime nowUtc, bool promoEnabled, bool startupSettled)
        {
            BroadcastModalDecision d = new BroadcastModalDecision { Verdict = BroadcastModalVerdict.None };
            // After one modal this launch, or before startup settles, no modal is proposed.
            if (ModalShownThisLaunch || !startupSettled) return d;
            BroadcastNotice pick = BroadcastPick.Modal(Visible(nowUtc, promoEnabled), Ledger, nowUtc);
            if (pick == null) return d;
            d.Notice = pick;
            string campaign = pick.OfferCampaignId;
            // This is checked before proof: if this campaign's offer screen was already shown, the
            // modal goes after it.
            if (campaign != null && OfferScreenThisLaunch.Contains(campaign))
            {
                d.Verdict = BroadcastModalVerdict.AfterOfferScreen;
                return d;
            }
            if (!OfferProven(pick, nowUtc))
            {
                ModalAwaitsOffer = true;
                d.Verdict = BroadcastModalVerdict.AwaitsOffer;
                return d;
            }
            d.Verdict = BroadcastModalVerdict.Show;
            return d;
        }

        // Скидки, которые держат модальные объявления: уже показанные за запуск и скидка
        // объявления, которое показалось бы сейчас.
        public HashSet<string> OfferCampaignsHeld(DateTime nowUtc, bool promoEnabled)
        {
            // A copy, so callers can change the result without touching OfferShownThisLaunch.
            HashSet<string> held = new HashSet<string>(OfferShownThisLaunch, StringComparer.Ordinal);
            // После показа модального за этот запуск другого уже не будет.
            if (ModalShownThisLaunch) return held;
            List<BroadcastNotice> live = Visible(nowUtc, promoEnabled);
            if (!PulseSeen)
                // Пока полного списка не было, повторяющиеся записи из хранилища тоже учитываются.
                foreach (StoredBroadcast e in Store.Entries)
                    if (e.Notice.Repeat != BroadcastRepeat.Once && !_onNow.Contains(e.Notice.Id) && Live(e, nowUtc))
                        if (promoEnabled || !e.Notice.Marketing) live.Add(e.Notice);
            // The loop skips ids in _onNow because Visible already holds them, so no entry is
            // counted twice.
            BroadcastNotice pick = BroadcastPick.Modal(live, Ledger, nowUtc);
            if (pick != null && pick.OfferCampaignId != null) held.Add(pick.OfferCampaignId);
            return held;
        }

        public void NoteModalShown(BroadcastNotice n, DateTime nowUtc)
        {
            // Makes every later DecideModal on this desk return None.
            ModalShownThisLaunch = true;
            string campaign = n.OfferCampaignId;
            if (campaign != null) OfferShownThisLaunch.Add(campaign);
            Ledger.NoteModalShown(n.Id, nowUtc);
        }
        public bool NoteModalClosed(BroadcastNotice n, bool neverAgain, out bool never)
        {
            // Never-again applies only when the user asked for it and the notice offers it. The
            // result is true only when the ledger changed.
            never = neverAgain && n.OffersNeverAgain;
            return never && Ledger.MarkNeverAgain(n.Id);
        }
        public bool NoteBannerShown(BroadcastNotice n)
        {
            // MarkBannerReported returns false on repeat calls, so each banner is reported once.
            return n != null && n.Display == BroadcastDisplay.Banner && Ledger.MarkBannerReported(n.Id);
        }

        // Сбрасывает всё, что известно за этот запуск, и запечатывает хранилище.
        public bool Seal()
        {
            _onNow.Clear();
            PulseSeen = false;
            OfferShownThisLaunch.Clear();
            OfferScreenThisLaunch.Clear();
            // With the offer cleared, OfferDead and OfferProven rely only on CampaignPaid and the
            // receipt times until a new offer is set.
            LiveOffer = null;
            LiveOfferAsOfUtc = null;
            return Store.Seal();
        }
    }
}
