/*
 * Drives the offer (promo) screen, the claim of public offer codes, the price showcase in the
 * payment window and the tray balloons that heartbeat ("pulse") notices trigger. Background
 * workers fetch the offer from billing, check it against the offer policy and the per-campaign
 * marks kept in AppSettings, and then hand the screen to the UI thread through OnUi. The live
 * offer, its policy and the public ETag are shared across threads under _offerGate; the showcase
 * and the broadcast logic read that cached state. Pulse callbacks update tray and support state on
 * the UI thread, and heartbeat waits are queued on the thread pool.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        // Ждём ФАКТ: сервер выпустил номер подписки (subRev ненулевой). Демо — сразу.
        private void WaitForNonZeroSubRev(int timeoutMs, Func<bool> cancelled, string keyPollReason)
        {
            // _pulse is copied to a local once, so the lambdas below keep using the same instance
            // even if the field changes while the wait runs.
            var pulse = _pulse;
            if (_demo || pulse == null) return;
            // Run returns a SubscriptionRevisionWaitOutcome. Only TimedOut is logged; the caller
            // then goes on without the number. The Waiting callback starts a key poll with the
            // caller's reason, and it swaps the status hint to the activating text only while a
            // subscription activation is open.
            if (new SubscriptionRevisionWait
            {
                SubRev = () => pulse.SubRev,
                Cancelled = cancelled,
                Waiting = () =>
                {
                    AppLog.Write("subscription: subRev=0 — подписка ещё не выпущена панелью, жду номер");
                    pulse.StartKeyPoll(keyPollReason);
                    // Пока ждём сервер, не показываем «подписка уже оформлена».
                    if (SubActivation.IsOpen(Environment.TickCount))
                        SetStatusHint(StageActivatingText);
                },
            }.Run(timeoutMs) == SubscriptionRevisionWaitOutcome.TimedOut)
                AppLog.Write("subscription: номер не дождались за " + timeoutMs + " мс — пробую как есть");
        }

        // На старте номер устройства может быть ещё пустым: воркеры ждут его под таймаутом,
        // а не работают с пустым номером машины.
        private bool WaitForDeviceId(int timeoutMs)
        {
            // Demo mode has no real device, so it counts as ready at once.
            if (_demo) return true;
            // Elapsed time comes from subtracting int tick counts, which stays correct when
            // Environment.TickCount wraps around. With timeoutMs 30000 and 250 ms sleeps, the loop
            // checks about 120 times before it returns false.
            int started = Environment.TickCount;
            while (!HasDeviceId)
            {
                if (Environment.TickCount - started >= timeoutMs) return false;
                // This blocks the calling thread, so call it only from a worker and never from the
                // UI thread.
                System.Threading.Thread.Sleep(250);
            }
            return true;
        }

        /// <summary>
        /// Background check for the startup promo. A signed-in user gets the personal offer by
        /// token; a guest gets the public offer by device id, install id and the last ETag. Both
        /// results go through the same policy gate before ShowOfferPromo is posted to the UI
        /// thread.
        /// </summary>
        private void OfferPromoWorker()
        {
            try
            {

                // Waits up to 30 s for the device id, because the guest request sends _deviceId.
                if (!WaitForDeviceId(30000))
                {
                    AppLog.Write("offer: промо не показываю — HWID не готов");
                    return;
                }
                string token = CachedToken();
                bool asGuest = string.IsNullOrEmpty(token);
                OfferPolicy policy;
                OfferInfo offer;
                if (!asGuest)
                {
                    // After sign-out the cached token may still exist, so the barrier is checked
                    // before the token is used.
                    if (IsSignedOutBarrierUp())
                    {
                        AppLog.Write("offer: промо не показываю — выход из аккаунта");
                        return;
                    }
                    // The time is taken before the request, so broadcasts compare against the
                    // moment the question was asked, not when the answer came back.
                    DateTime offerAskedAt = DateTime.UtcNow;
                    var response = _billing.GetOfferResponse(token);
                    RememberLiveOffer(response, offerAskedAt);
                    // A response without a policy falls back to the defaults, as RememberLiveOffer
                    // does for the cached copy.
                    policy = response.Policy ?? OfferPolicy.Defaults();
                    offer = response.Offer;
                }
                else
                {
                    // The guest path reads offer and policy from the cache after
                    // RememberPublicOffer. On a non-Live status, such as an unchanged ETag, the
                    // offer remembered earlier is used.
                    var publicResponse = _billing.GetPublicOfferResponse(_deviceId, SafeOfferInstallId(), CurrentPublicOfferETag());
                    RememberPublicOffer(publicResponse);
                    // Ошибку транспорта — только в лог.
                    if (publicResponse.Status == PublicOfferStatus.TransportError)
                    {
                        AppLog.Write("offer: промо не показываю — публичная ручка не ответила (" + publicResponse.Error + ")");
                        return;
                    }
                    policy = CurrentOfferPolicy();
                    offer = CurrentLiveOffer();
                }
                if (offer == null)
                {
                    AppLog.Write("offer: промо не показываю — сервер акции не дал (политика " + (policy.FromServer ? "сервера" : "по умолчанию") + (asGuest ? ", гость" : "") + ")");
                    return;
                }
                // If settings cannot be read, this counts as never opened.
                bool plansViewed = SafePlansViewed();

                bool subscriptionEnded = false;
                // /me is called only when the policy demands an ended subscription, and only for
                // signed-in users. Any failed or empty answer skips the promo instead of guessing
                // the status.
                if (policy.RequireExpiredSubscription && !asGuest)
                {
                    MeRefresh me = _api.TryGetMe(token);
                    if (me.Kind != MeRefreshKind.Success || me.Account == null)
                    {
                        AppLog.Write("offer: промо не показываю — /me не ответил (" + me.Kind + ")");
                        return;
                    }
                    subscriptionEnded = ExpiredSubscriptionPolicy.IsEnded(me.Account.Status);
                }

                // Guests skip the /me check, so OfferPromoPolicy decides what "ended" means for
                // them from the signed-in flag.
                bool mayShow = OfferPromoPolicy.SubscriptionEndedFor(!asGuest, subscriptionEnded);

                string marks = SafeOfferMarks();
                bool outstanding = HasOutstandingPayment;
                // The same decision is rebuilt by PromoSkipReason only to word the log line; that
                // method receives mayShow in its subscriptionEnded slot.
                if (!OfferPromoPolicy.ShouldShow(mayShow, plansViewed, offer, outstanding, marks, DateTime.UtcNow, policy))
                {
                    AppLog.Write("offer: промо не показываю — " + PromoSkipReason(offer, policy, mayShow, plansViewed, outstanding, marks)
                        + " (кампания " + offer.CampaignId + ", режим " + policy.ScreenMode + ", показов " + OfferPromoPolicy.ShowCount(marks, offer.CampaignId) + ", политика " + (policy.FromServer ? "сервера" : "по умолчанию") + ")");
                    return;
                }
                // A pending broadcast can take over the startup slot. The method returns here, and
                // finally still runs.
                if (StartupOfferHeldByBroadcast(offer.CampaignId)) return;
                AppLog.Write("offer: показываю промо (кампания " + offer.CampaignId + ", режим " + policy.ScreenMode + ")");
                _startupOfferShown = true;
                OnUi(() => ShowOfferPromo(offer));
            }
            catch (Exception ex) { AppLog.Write("offer_check_fail " + ex.GetType().Name + ": " + ex.Message); }
            finally
            {
                // The finally block runs on every path, including early returns and exceptions, so
                // the broadcast prompt is never left waiting for a startup offer decision.
                _startupOfferSettled = true;
                OnUi(() => MaybePromptBroadcast());
            }
        }

        /// <summary>
        /// Runs on the UI thread. It records the show, runs the modal OfferForm and then acts on
        /// what the user did in it: a claimed offer, a started or finished payment, a dismissal or
        /// a request to open the plans.
        /// </summary>
        private void ShowOfferPromo(OfferInfo offer)
        {
            // Demo mode and a disposed form never show the promo.
            if (_demo || IsDisposed) return;
            // Открыт ли платёж — смотрим в момент показа, а не в момент запуска: к этому часу владелец уже
            // мог нажать «купить», и поверх платёжного окна возник бы второй экран (PC-9).
            if (_paymentForm != null || HasOutstandingPayment) return;
            // Уже открытый экран — второй рядом не даём (PC-7).
            if (_offerFormOpen)
            {
                AppLog.Write("offer: промо не показываю — промо-экран уже открыт");
                return;
            }
            // The shown mark is written before the dialog opens, so a dismissed or interrupted
            // screen still counts toward MaxShows and the cooldown checks.
            SafeWriteOfferMark(offer.CampaignId);
            TrackOfferEvent("offer_shown", offer.CampaignId);
            NoteFunnelPriceShown("offer");
            // Кампанию экрана запоминаем: по ней решают широковещания.
            NoteOfferScreenForBroadcasts(offer.CampaignId);
            using (var form = new OfferForm(_billing, _clientToken, EnsureClientToken, offer, _contentStore, TrackOfferEvent))
            {
                // The flag is cleared in finally, so an exception from ShowDialog cannot leave
                // later promos blocked forever.
                _offerFormOpen = true;
                try { form.ShowDialog(this); }
                finally { _offerFormOpen = false; }
                // A claimed offer replaces the live one and clears the stored claim ticket,
                // because the code has been used. The showcase is then refreshed from the new
                // offer.
                if (form.Claimed && form.ClaimedOffer != null)
                {
                    lock (_offerGate) _liveOffer = form.ClaimedOffer;
                    SafeWriteOfferClaimTicket(null);
                    OnUi(() => PushShowcaseOffer());
                }
                // The payment start time is kept even if the payment did not finish, so
                // HasOutstandingPayment can block later promos.
                if (form.PaymentStartedUtc.HasValue) _outstandingPaymentUtc = form.PaymentStartedUtc;
                if (form.Paid)
                {
                    // The paid mark makes WasPaid true for this campaign, which stops
                    // StopAfterPaid promos and the showcase price for it.
                    SafeWriteOfferPaidMark(offer.CampaignId);
                    OnUi(() => PushShowcaseOffer());
                    JudgeOfferBroadcasts("оплачено");
                    NoteScreenPaymentConfirmed();
                }
                // The account is refreshed whenever money may have moved, whether the payment is
                // confirmed or only started.
                if (form.Paid || form.PaymentStartedUtc.HasValue) RefreshAccountAfterPaymentAsync();
                if (!form.Accepted) TrackOfferEvent("offer_dismissed", offer.CampaignId);
                // «Тарифы» из промо — обычное открытие тарифов
                if (form.PlansRequested) OnUi(() => OpenPayment(CachedToken()));
            }
        }

        /// <summary>
        /// Logs each offer event and queues it for attribution only when a campaign id is present.
        /// </summary>
        private void TrackOfferEvent(string name, string campaignId)
        {
            // Событие без кампании ей не принадлежит — писать очередь, где campaign_id NULL, значит копить мусор, которого маркетинг не увидит (P1-9).
            // Лог при этом остаётся: запись, что событие состоялось, но не уехало.
            if (string.IsNullOrEmpty(campaignId))
            {
                AppLog.Write("offer_event " + name + " без кампании — не отправляю");
                return;
            }
            AppLog.Write("offer_event " + name + " campaign=" + campaignId);
            QueueAttributionAppEvent(name, campaignId);
        }

        /// <summary>
        /// Writes only when the flag is still false, so repeated calls do not rewrite settings.
        /// Storage errors are swallowed.
        /// </summary>
        private static void SafeMarkPlansViewed()
        {
            try { if (!AppSettings.PlansViewed) AppSettings.PlansViewed = true; } catch (Exception) { }
        }

        /// <summary>
        /// A read failure counts as "plans not viewed", which can hold back promos that require
        /// RequirePlansViewed.
        /// </summary>
        private static bool SafePlansViewed()
        {
            try { return AppSettings.PlansViewed; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Builds the log text for a promo skip by checking the same conditions in a fixed order
        /// and returning the first that matches. For example, with MaxShows 3 and three shown marks
        /// it returns the shows count text; with MaxShows 0 the limit check is off. If nothing
        /// matches, a generic reason is returned.
        /// </summary>
        private static string PromoSkipReason(OfferInfo offer, OfferPolicy policy, bool subscriptionEnded, bool plansViewed, bool outstandingPayment, string marks)
        {
            if (outstandingPayment) return "есть незакрытый платёж";
            if (policy.RequireExpiredSubscription && !subscriptionEnded) return "подписка действует";
            if (policy.RequirePlansViewed && !plansViewed) return "«Тарифы» ни разу не открывали";
            if (offer.ValidUntilUtc.HasValue && offer.ValidUntilUtc.Value <= DateTime.UtcNow) return "акция закончилась";
            if (offer.IsUsedUp) return "скидка израсходована";
            if (policy.StopAfterPaid && OfferPromoPolicy.WasPaid(marks, offer.CampaignId)) return "кампанию уже оплатили";
            int shown = OfferPromoPolicy.ShowCount(marks, offer.CampaignId);
            if (policy.MaxShows > 0 && shown >= policy.MaxShows) return "показали " + shown + " раз из " + policy.MaxShows;
            DateTime last;
            if (OfferPromoPolicy.TryLastShown(marks, offer.CampaignId, out last))
                return "показывали " + HoursAgo(last, DateTime.UtcNow) + " назад, ещё не остыло";
            return "правило показа не сошлось";
        }

        /// <summary>
        /// Formats an elapsed time for the skip log. 90 minutes gives TotalHours 1.5 and prints "1
        /// ч"; 45 minutes prints "45 мин"; a negative span prints "в будущем".
        /// </summary>
        private static string HoursAgo(DateTime pastUtc, DateTime nowUtc)
        {
            TimeSpan span = nowUtc - pastUtc;
            if (span.Ticks < 0) return "в будущем";
            return span.TotalHours >= 1 ? ((int)span.TotalHours) + " ч" : ((int)span.TotalMinutes) + " мин";
        }

        /// <summary>
        /// Returns null when settings cannot be read, and callers pass that null on to
        /// OfferPromoPolicy as it is.
        /// </summary>
        private static string SafeOfferMarks()
        {
            try { return AppSettings.OfferShownMarks; }
            catch (Exception) { return null; }
        }

        private static void SafeWriteOfferMark(string campaignId)
        {
            // Reads the current marks again just before writing, so the new show is added to the
            // latest stored value and not to an older snapshot.
            try { AppSettings.OfferShownMarks = OfferPromoPolicy.MarkShown(AppSettings.OfferShownMarks, campaignId, DateTime.UtcNow); }
            catch (Exception) { }
        }

        private static void SafeWriteOfferPaidMark(string campaignId)
        {
            // Same read-then-write pattern as SafeWriteOfferMark, but it records payment for the
            // campaign.
            try { AppSettings.OfferShownMarks = OfferPromoPolicy.MarkPaid(AppSettings.OfferShownMarks, campaignId, DateTime.UtcNow); }
            catch (Exception) { }
        }

        private static string SafeOfferClaimTicket()
        {
            try { return AppSettings.OfferClaimTicket; }
            catch (Exception) { return null; }
        }

        private static void SafeWriteOfferClaimTicket(string value)
        {
            try { AppSettings.OfferClaimTicket = value; }
            catch (Exception) { }
        }

        /// <summary>
        /// Only public offers that carry a claim token produce a ticket. The ticket stores
        /// campaign, token, expiry and the time it was written, so the claim can run after the user
        /// signs in.
        /// </summary>
        private static void RememberOfferClaimTicket(OfferInfo offer)
        {
            if (offer == null || !offer.IsPublic || string.IsNullOrEmpty(offer.ClaimToken)) return;
            var put = OfferClaimTicketPolicy.Encode(
                offer.CampaignId,
                offer.ClaimToken,
                offer.ValidUntilUtc,
                DateTime.UtcNow,
                null);
            // An empty encoding leaves any existing ticket unchanged.
            if (string.IsNullOrEmpty(put)) return;
            SafeWriteOfferClaimTicket(put);
        }

        /// <summary>
        /// Reads the account id under _accountSessionLock, so the value is taken consistently with
        /// session changes; any failure yields null.
        /// </summary>
        private string SafeAccountId()
        {
            try { lock (_accountSessionLock) return _account == null ? null : _account.AccountId; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Queues the redemption of a stored public claim ticket for a signed-in client token. It
        /// does nothing without billing, a token or a ticket.
        /// </summary>
        private void QueueOfferClaim(string clientToken)
        {
            if (_billing == null || string.IsNullOrEmpty(clientToken)) return;
            if (string.IsNullOrEmpty(SafeOfferClaimTicket())) return;
            // Очередь на claim привязана к эпохе: после выхода/смены аккаунта устаревшую работу отбрасываем (PC-15).
            int accountEpoch = CurrentAccountEpoch();
            lock (_offerClaimLock)
            {
                // Один и тот же токен уже в обработке — заново очередь не ставим, иначе пачка параллельных клейм-потоков.
                if (string.Equals(_offerClaimQueuedToken, clientToken, StringComparison.Ordinal)) return;
                // Duplicates are filtered by client token under _offerClaimLock, so a second call
                // with the same token queues no second worker.
                _offerClaimQueuedToken = clientToken;
            }
            ThreadPool.QueueUserWorkItem(delegate { OfferClaimWorker(clientToken, accountEpoch); });
        }

        /// <summary>
        /// Redeems the stored ticket on a pool thread. It checks that the session is still current,
        /// drops expired tickets, decodes the code for this account, calls ClaimOffer and then
        /// updates the ticket according to the result.
        /// </summary>
        private void OfferClaimWorker(string clientToken, int accountEpoch)
        {
            try
            {
                if (!IsAccountSessionCurrent(accountEpoch, clientToken)) return;
                string ticket = SafeOfferClaimTicket();
                DateTime now = DateTime.UtcNow;
                // An expired ticket is erased so it is not retried. An empty ticket is just a
                // return with nothing to log.
                if (!OfferClaimTicketPolicy.IsAlive(ticket, now))
                {
                    if (!string.IsNullOrEmpty(ticket))
                    {
                        SafeWriteOfferClaimTicket(null);
                        AppLog.Write("offer claim: билет протух — стёрт");
                    }
                    return;
                }
                var accountId = SafeAccountId();
                string campaignId, code;
                // TryDecode gets the account id, so a ticket already marked denied for this
                // account fails here without another server call.
                if (!OfferClaimTicketPolicy.TryDecode(ticket, now, accountId, out campaignId, out code))
                {
                    AppLog.Write("offer claim: этому аккаунту уже отказано — не повторяю");
                    return;
                }
                var result = _billing.ClaimOffer(clientToken, code);
                AppLog.Write("offer claim: " + result + " (кампания " + campaignId + ")");
                // Granted, OfferGone and AlreadyClaimed all end the ticket's life. Any other
                // result keeps it for a later attempt, except NotYours, which is recorded per
                // account.
                if (result == OfferClaimResult.Granted)
                {
                    SafeWriteOfferClaimTicket(null);
                    // The offer is fetched again only if the session has not changed during the
                    // claim, so another account's cache is never filled with it.
                    if (IsAccountSessionCurrent(accountEpoch, clientToken))
                    {
                        DateTime askedAt = DateTime.UtcNow;
                        RememberLiveOffer(_billing.GetOfferResponse(clientToken), askedAt);
                    }
                }
                else if (result == OfferClaimResult.OfferGone || result == OfferClaimResult.AlreadyClaimed)
                {
                    SafeWriteOfferClaimTicket(null);
                }
                else if (result == OfferClaimResult.NotYours && !string.IsNullOrEmpty(accountId))
                {
                    // Отказ — ТОЛЬКО этому аккаунту; следующий владелец машины на этом инсталле себе свой код возьмёт.
                    SafeWriteOfferClaimTicket(OfferClaimTicketPolicy.MarkDenied(ticket, accountId, now));
                }
            }
            catch (Exception ex) { AppLog.Write("offer_claim_fail " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Replaces the cached live offer and policy together under _offerGate, so readers never
        /// see an offer paired with another response's policy. A null response leaves the cache
        /// unchanged.
        /// </summary>
        private void RememberLiveOffer(OfferResponse response)
        {
            if (response == null) return;
            lock (_offerGate)
            {
                _liveOffer = response.Offer;
                _offerPolicy = response.Policy ?? OfferPolicy.Defaults();
            }
            // The showcase is refreshed on the UI thread after the lock is released.
            OnUi(() => PushShowcaseOffer());
        }

        // Широковещания оценивают «не оказался ли адресат на акции» по этим ответам.
        // Пустой ответ («акции нет») всё равно несёт положение пользователя.
        private void RememberLiveOffer(OfferResponse response, DateTime askedAtUtc)
        {
            // Updates the cache first, then tells broadcasts what the server answered, including a
            // null offer.
            RememberLiveOffer(response);
            if (response != null) NoteBroadcastLiveOffer(response.Offer, askedAtUtc);
        }

        /// <summary>
        /// Handles the guest offer answer. Only a Live answer replaces offer, policy and ETag and
        /// stores a claim ticket. For other statuses, a non-empty ETag is still kept for the next
        /// conditional request, and the offer cached earlier stays in place.
        /// </summary>
        private void RememberPublicOffer(PublicOfferResponse response)
        {
            if (response == null) return;
            if (response.Status == PublicOfferStatus.Live)
            {
                lock (_offerGate)
                {
                    _liveOffer = response.Offer;
                    _offerPolicy = response.Policy ?? OfferPolicy.Defaults();
                    _publicOfferEtag = response.ETag;
                }
                RememberOfferClaimTicket(response.Offer);
                OnUi(() => PushShowcaseOffer());
            }
            else if (!string.IsNullOrEmpty(response.ETag))
            {
                lock (_offerGate) { _publicOfferEtag = response.ETag; }
            }
        }

        /// <summary>
        /// The ETag is sent back with the next public request, which lets the server answer without
        /// resending an offer it already gave.
        /// </summary>
        private string CurrentPublicOfferETag()
        {
            lock (_offerGate) return _publicOfferEtag;
        }

        private OfferInfo CurrentLiveOffer()
        {
            lock (_offerGate) return _liveOffer;
        }

        private string SafeOfferInstallId()
        {
            try { return _attribution == null ? null : _attribution.TryGetInstallId(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Never returns null: a missing policy becomes the defaults.
        /// </summary>
        private OfferPolicy CurrentOfferPolicy()
        {
            lock (_offerGate) return _offerPolicy ?? OfferPolicy.Defaults();
        }

        // Витрина тарифов показывает цену акции, только живую СЕЙЧАС.
        // Кампанию, уже оплаченную с этой машины, на витрину не выпускаем.
        private void PushShowcaseOffer()
        {
            // Does nothing unless the payment window is open, so it can be called freely after any
            // change to the offer.
            var form = _paymentForm;
            if (form == null || form.IsDisposed) return;
            OfferInfo offer;
            OfferPolicy policy;
            // Offer and policy are copied together under the lock and then checked outside it.
            lock (_offerGate)
            {
                offer = _liveOffer;
                policy = _offerPolicy ?? OfferPolicy.Defaults();
            }
            string shownReason = OfferPricePolicy.ShowcaseBlockReason(offer, policy, true, DateTime.UtcNow);
            // When ShowcaseBlockReason returns null the offer may go on the showcase; any reason
            // text blocks it.
            OfferInfo shown = shownReason == null ? offer : null;
            if (shown != null && OfferPromoPolicy.WasPaid(SafeOfferMarks(), shown.CampaignId))
            {
                shownReason = "кампанию уже оплатили с этой машины";
                shown = null;
            }
            AppLog.Write(shown == null
                ? "витрина: цены акции не применяю — " + shownReason
                : "витрина: применяю цены акции (кампания " + shown.CampaignId + ", строк сетки " + shown.AllPeriods.Count + ")");
            // Null clears the offer prices in the payment window, so a blocked or paid campaign
            // takes away prices it showed before.
            form.ApplyShowcaseOffer(shown);
        }

        private void OnPulseNotices(HeartbeatNotices notices)
        {
            // Pulse callbacks can arrive off the UI thread, so the handling is posted to it.
            OnUi(() => HandlePulseNotices(notices));
        }

        // Гейт поддержки держится наготове до того, как владелец заглянул в чат.
        private void OnPulseSupportGate(SupportGate gate)
        {
            OnUi(() =>
            {
                // The gate is stored even when the chat is closed, so a chat opened later can use
                // it.
                _supportGate = gate;
                if (_chatForm != null) _chatForm.ApplySupportGate(gate);
            });
        }

        // Короткий серверный сигнал, когда в платёжном окне нужно остаться тихим (PC-8). Пока такого
        // ответа нет, держим окно по своим признакам.
        private static bool ServerAsksHeartbeatWait()
        {
            return false;
        }

        // Пульс раздал новый subRev — перечитываем /me.
        private void OnPulseSubRev(int subRev)
        {
            // WakeActivation runs on the calling thread; the account refresh and the retry for
            // this subRev run on the UI thread.
            AppLog.Write("subscription: subRev " + subRev + " — перечитываю /me и ссылки");
            WakeActivation();
            OnUi(() =>
            {
                RefreshAccountAsync();
                MaybeRetryOnSubRev(subRev);
            });
        }

        private bool ShouldHoldHeartbeatWait()
        {
            // The expiry is a long shared across threads, so it is read with Interlocked to avoid
            // a torn 64-bit read. Zero or less means no known expiry.
            long ticks = Interlocked.Read(ref _expiresAtUtcTicks);
            int? secondsLeft = HeartbeatWaitPolicy.SecondsUntil(ticks <= 0
                ? (DateTime?)null : new DateTime(ticks, DateTimeKind.Utc), DateTime.UtcNow);
            // The wait decision combines the billing screen, the support chat, the time since the
            // payment started, the seconds until expiry and the server flag.
            return HeartbeatWaitPolicy.ShouldWait(_billingScreenOpen, _supportChatOpen,
                MsSincePayment(), secondsLeft, ServerAsksHeartbeatWait());
        }

        /// <summary>
        /// Returns -1 when no payment has started, and otherwise the int tick difference, which
        /// stays correct across TickCount wraparound.
        /// </summary>
        private int MsSincePayment()
        {
            int started = _lastPaymentTick;
            return started == 0 ? -1 : Environment.TickCount - started;
        }

        private void NotePaymentStartedForWait()
        {
            // Zero is the "no payment" sentinel, so a real tick of 0 is stored as 1. The 1 ms
            // error is harmless and a real start can never look like none.
            int now = Environment.TickCount;
            _lastPaymentTick = now == 0 ? 1 : now;
            KickHeartbeatWait();
        }

        private void NoteSubscriptionExpiryForWait(DateTime? expiresAtUtc)
        {
            // Stored as UTC ticks, with 0 meaning unknown. ShouldHoldHeartbeatWait reads that 0
            // back as no expiry.
            long ticks = expiresAtUtc.HasValue ? expiresAtUtc.Value.ToUniversalTime().Ticks : 0;
            Interlocked.Exchange(ref _expiresAtUtcTicks, ticks);
            KickHeartbeatWait(); // момент конца пришёл — решение пересидеть могло перестать быть верным
        }

        // Не на UI-потоке: пульс ходит в сеть.
        private void KickHeartbeatWait()
        {
            var pulse = _pulse;
            if (pulse == null) return;
            // The beat goes to a pool thread and its exceptions are swallowed, so a network
            // failure cannot reach the caller.
            ThreadPool.QueueUserWorkItem(delegate { try { pulse.Beat(); } catch (Exception) { } });
        }

        // ------- НАПОМИНАНИЕ О ПОДДЕРЖКЕ И АКЦИИ В ТРЕЕ -------
        private void HandlePulseNotices(HeartbeatNotices notices)
        {
            if (_demo || notices == null || _trayIcon == null || IsDisposed) return;
            WriteGated("pulse_notices", "notices (пульс): supportUnread=" + NoticeNum(notices.SupportUnread)
                + " (помним " + NoticeNum(SupportNoticeBaseline()) + ") lastId=" + NoticeNum(notices.SupportLastMessageId)
                + " (уведомляли до " + NoticeNum(SupportNoticeId()) + ") offerPending=" + (notices.OfferPending ? "true" : "false")
                + " campaign=" + NoticeText(notices.OfferCampaignId));
            UpdateSupportBlink(notices);

            // "Chat open" means the window is visible, not minimized, and on the support page;
            // only then is the support balloon held back.
            bool chatOpen = Visible && WindowState != FormWindowState.Minimized
                && string.Equals(_nav.Current, "support", StringComparison.Ordinal);
            int baseline = SupportNoticeBaseline();
            bool hasId = notices.SupportLastMessageId.HasValue;
            int notified = SupportNoticeId();
            bool showSupport = hasId
                ? TrayNoticePolicy.ShouldShowSupportById(notices.SupportLastMessageId, notices.SupportUnread, notified)
                : TrayNoticePolicy.ShouldShowSupport(notices.SupportUnread, baseline);
            // When a balloon is shown, the id or baseline is saved before the tray call, and the
            // return skips the offer balloon for this pulse.
            if (!chatOpen && showSupport)
            {
                // Запоминаем момент раздачи, а не момент клика: «увидел балун» ≠ «ознакомился».
                if (hasId)
                {
                    WriteSupportNoticeId(TrayNoticePolicy.SupportNotifiedIdAfter(notices.SupportLastMessageId, notified));
                    AppLog.Write("notices: балун поддержки показываю — новый ответ #" + NoticeNum(notices.SupportLastMessageId)
                        + " (уведомляли до " + NoticeNum(notified) + ")");
                }
                else
                {
                    WriteSupportNoticeBaseline(TrayNoticePolicy.SupportBaselineAfterShow(notices.SupportUnread));
                    AppLog.Write("notices: балун поддержки показываю — счётчик вырос (" + NoticeNum(baseline)
                        + " → " + NoticeNum(notices.SupportUnread) + ")");
                }
                ShowTrayNotice(TrayNoticeKind.Support, SupportNoticeTitle,
                    string.IsNullOrEmpty(notices.SupportPreview) ? SupportNoticeText : notices.SupportPreview);
                return;
            }
            else if (showSupport)
            {
                // Nothing is saved here, so the same support news can still make a balloon on a
                // later pulse once the chat is no longer in view.
                WriteGated("pulse_support_quiet", "notices: балуна поддержки нет — открыт раздел поддержки при видимом окне (не запомнено, догонит следующим пульсом)");
            }
            else if (hasId)
            {
                // With no balloon, the notified id may still move forward, so an old message is
                // not announced later as new.
                int moved = TrayNoticePolicy.SupportNotifiedIdAfter(notices.SupportLastMessageId, notified);
                if (moved != notified)
                {
                    // Непрочитанного нет, а сообщение давнее — планка вверх, иначе в тишину рвануло бы потом.
                    WriteSupportNoticeId(moved);
                    AppLog.Write("notices: балуна поддержки нет — непрочитанного нет, планка сдвинута до #" + NoticeNum(moved));
                }
                else if (notices.SupportUnread.HasValue && notices.SupportUnread.Value > 0)
                    WriteGated("pulse_support_quiet", "notices: балуна поддержки нет — про ответ #" + NoticeNum(notices.SupportLastMessageId) + " уже уведомляли");
            }
            else if (notices.SupportUnread.HasValue && notices.SupportUnread.Value > 0)
            {
                WriteGated("pulse_support_quiet", "notices: балуна поддержки нет — счётчик не вырос ("
                    + NoticeNum(baseline) + " → " + NoticeNum(notices.SupportUnread) + ")");
            }
            // The counter baseline is recomputed on every path that reaches here and is saved only
            // when it changes, which avoids a settings write on every pulse.
            int newBaseline = TrayNoticePolicy.SupportBaselineWithoutShow(notices.SupportUnread, baseline);
            if (newBaseline != baseline) WriteSupportNoticeBaseline(newBaseline);

            OfferPolicy offerPolicy = CurrentOfferPolicy();
            if (offerPolicy.ToastDisabled)
            {
                if (notices.OfferPending)
                    WriteGated("pulse_offer_quiet", "notices: балуна акции нет — сервер выключил его политикой");
            }
            else if (!notices.OfferPending || !BroadcastHoldsOfferBalloon(notices.OfferCampaignId))
            {
                if (TrayNoticePolicy.ShouldShowOffer(notices.OfferPending, notices.OfferCampaignId,
                    offerPolicy.ToastOncePerCampaign ? OfferNoticeCampaign() : null))
                {
                    if (offerPolicy.ToastOncePerCampaign || OfferNoticeCooldownPassed(offerPolicy.ToastCooldownS))
                    {
                        // The campaign is saved in both modes, so switching to once-per-campaign
                        // later still knows what was shown.
                        WriteOfferNoticeCampaign(notices.OfferCampaignId);
                        AppLog.Write("notices: балун акции показываю (кампания " + NoticeText(notices.OfferCampaignId) + ", режим " + offerPolicy.ToastMode + ")");
                        ShowTrayNotice(TrayNoticeKind.Offer, OfferNoticeTitle, OfferNoticeText);
                        return;
                    }
                }
                if (notices.OfferPending)
                    WriteGated("pulse_offer_quiet", "notices: балуна акции нет — " + (string.IsNullOrEmpty(notices.OfferCampaignId) ? "сервер не прислал id кампании" : "эту кампанию уже показывали") + " (режим " + offerPolicy.ToastMode + ")");
            }
        }

        /// <summary>
        /// Formats an int for logs with the invariant culture, and a dash for null.
        /// </summary>
        private static string NoticeNum(int? value) { return value.HasValue ? value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—"; }
        private static string NoticeText(string value) { return string.IsNullOrEmpty(value) ? "—" : value; }

        /// <summary>
        /// Shows an app balloon. It first displaces a service balloon, then records which kind is
        /// on screen and when, so a click can be routed and later balloons know what to displace.
        /// </summary>
        private void ShowTrayNotice(TrayNoticeKind kind, string title, string text)
        {
            DisplaceServiceBalloon();
            _trayBalloonKind = kind;
            _trayServiceBalloonTick = null;        // балун службы уже за спиной
            _trayBalloonTick = Environment.TickCount;  // теперь его вытеснять
            // Точку старта пробного ставим, когда Windows подтвердит показ — его можно вытеснить раньше.
            _trialBalloonPending = TrayNoticePolicy.IsTrialNotice(kind) ? kind : TrayNoticeKind.None;
            _trayIcon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
            AppLog.Write("notices: балун отдан Windows «" + title + "»");
        }

        // Клик по балуну: поддержка ведёт в чат, любой из своих — восстанавливает и фокусирует окно.
        private void OnTrayBalloonClicked()
        {
            TrayNoticeKind kind = _trayBalloonKind;
            bool serviceOnScreen = TrayNoticePolicy.ServiceBalloonOnScreen(MsSince(_trayServiceBalloonTick));
            TrayNoticeTarget target = TrayNoticePolicy.ClickTarget(kind, serviceOnScreen);

            if (!serviceOnScreen)
            {
                _trayBalloonKind = TrayNoticeKind.None;
                if (TrayNoticePolicy.IsTrialNotice(kind)) NoteTrialBalloonClicked(kind);
                if (TrayNoticePolicy.IsServiceNotice(kind)) NoteServiceBalloonConfirmed("click");
            }

            // The window is restored before any navigation, so chat, promo, plans or paywall open
            // in a visible window.
            RestoreWindow();
            switch (target)
            {
                case TrayNoticeTarget.ToChat: OpenChat(); break;
                case TrayNoticeTarget.ToOffer:
                    // A broadcast can take the offer click; otherwise the promo opens through the
                    // same network path as the automatic one.
                    if (!OfferBalloonYieldsToBroadcast()) OpenOfferPromoFromNotice();
                    break;
                case TrayNoticeTarget.ToPlans: OpenPlans(PlansModeForRenew(_account)); break;
                case TrayNoticeTarget.ToPaywall: OpenTrialPaywall("toast"); break;
            }
        }

        // Windows подтвердил показ: только с этого момента пробный считается выставленным (PC-7).
        private void OnTrayBalloonShown()
        {
            // The trial pending kind is consumed once, so a repeated shown event cannot record the
            // same trial balloon twice.
            NoteServiceBalloonConfirmed("shown");
            var pending = _trialBalloonPending;
            if (pending == TrayNoticeKind.None) return;
            _trialBalloonPending = TrayNoticeKind.None;
            NoteTrialBalloonShown(pending);
        }

        // То же промо-окно, что автопоказ (PC-8).
        private void OpenOfferPromoFromNotice()
        {
            ThreadPool.QueueUserWorkItem(delegate { OfferNoticeWorker(); });
        }

        // Сеть не в потоке интерфейса.
        private void OfferNoticeWorker()
        {
            // Signed-in only: without a token or after sign-out the click does nothing. The
            // fetched answer refreshes the cache and the broadcasts even when no promo follows.
            Core.OfferInfo offer;
            try
            {
                if (IsSignedOutBarrierUp()) return;
                string token = CachedToken();
                if (string.IsNullOrEmpty(token)) return;
                DateTime offerAskedAt = DateTime.UtcNow;
                var response = _billing.GetOfferResponse(token);
                RememberLiveOffer(response, offerAskedAt);
                offer = response.Offer;
                if (offer == null)
                {
                    AppLog.Write("offer: клик по балуну — сервер акции не дал");
                    return;
                }
                // Окно само зайдёт в «устарела», но балун не обещает то, чего сейчас нет (PC-F2-RMB).
                if (!OfferPricePolicy.IsLive(offer, DateTime.UtcNow))
                {
                    AppLog.Write("offer: клик по балуну — акция уже не живая (кампания " + offer.CampaignId + ")");
                    return;
                }
                // ShowOfferPromo checks payment and open-screen state again on the UI thread
                // before it shows anything.
                OnUi(() => ShowOfferPromo(offer));
            }
            catch (Exception ex) { AppLog.Write("offer_notice_open_fail " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Loaded from settings once and cached in _supportNoticeBaseline. A read failure caches 0.
        /// </summary>
        private int SupportNoticeBaseline()
        {
            if (!_supportNoticeBaseline.HasValue)
            {
                try { _supportNoticeBaseline = AppSettings.SupportUnreadNotified; }
                catch (Exception) { _supportNoticeBaseline = 0; }
            }
            return _supportNoticeBaseline.Value;
        }

        /// <summary>
        /// The cache is updated even when saving fails, so this session stays consistent while the
        /// stored value may lag.
        /// </summary>
        private void WriteSupportNoticeBaseline(int value)
        {
            _supportNoticeBaseline = value;
            try { AppSettings.SupportUnreadNotified = value; }
            catch (Exception) { }
        }

        /// <summary>
        /// Same lazy load as SupportNoticeBaseline, for the last support message id already
        /// announced.
        /// </summary>
        private int SupportNoticeId()
        {
            if (!_supportNoticeId.HasValue)
            {
                try { _supportNoticeId = AppSettings.SupportNotifiedId; }
                catch (Exception) { _supportNoticeId = 0; }
            }
            return _supportNoticeId.Value;
        }

        /// <summary>
        /// Like WriteSupportNoticeBaseline: cache first, then a best-effort save to settings.
        /// </summary>
        private void WriteSupportNoticeId(int value)
        {
            _supportNoticeId = value;
            try { AppSettings.SupportNotifiedId = value; }
            catch (Exception) { }
        }
    }
}
