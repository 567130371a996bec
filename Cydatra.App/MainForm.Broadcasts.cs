/*
 * Decides when to show trial tray balloons or the paywall, turns server service notices into cards
 * and balloons, and keeps the broadcast store in step with the signed-in account. Trial state is a
 * key plus a bit set of marks persisted to AppSettings; WriteTrialNoticeKey resets the marks and
 * WriteTrialMark only adds bits, so a notice acted on for one key is not acted on again.
 * CheckTrialNotices asks TrialNoticePolicy for a paywall verdict first and only reaches the ended
 * and last-day balloon checks when the verdict is none of Open, Covered or Hold. Service notices
 * are remembered as seen before display, and at most one balloon is shown per pulse; that pending
 * balloon is later confirmed, displaced or timed out for telemetry. Broadcasts are restored once,
 * applied through a lazily built desk, persisted when the desk asks, and sealed or adopted at
 * account boundaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.Core;

namespace Cydatra.App
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Switching to a different key resets every per-key counter and flag and the persisted
        /// marks, so marks from an old trial period cannot suppress notices for the new one.
        /// Passing the current key returns early with nothing reset. State is loaded before the
        /// comparison is made.
        /// </summary>
        private void WriteTrialNoticeKey(long? key)
        {
            LoadTrialNoticeState();
            if (key == _trialNoticeKey) return;
            _trialNoticeKey = key;
            _trialNoticeMarks = 0;
            _trialBlockSeen = false;
            _trialLastDayAttempts = 0;
            _trialEndedAttempts = 0;
            _trialBalloonPending = TrayNoticeKind.None;
            // Settings failures are swallowed; the fields above already hold the new key, so the
            // session goes on with it even if it was not saved.
            try
            {
                AppSettings.TrialNoticeKey = key.HasValue ? key.Value.ToString(CultureInfo.InvariantCulture) : null;
                AppSettings.TrialNoticeMarks = 0;
            }
            catch (Exception) { }
            AppLog.Write("trial_key " + (key.HasValue ? TrialNoticePolicy.KeyText(key.Value) : "cleared"));
        }

        /// <summary>
        /// Marks only accumulate. Example: stored marks 0b01 with mark 0b10 gives 0b11 and one
        /// settings write; a second call with 0b10 leaves 0b11 unchanged and returns before
        /// writing.
        /// </summary>
        private void WriteTrialMark(TrialNoticeMarks mark)
        {
            LoadTrialNoticeState();
            int marks = _trialNoticeMarks | (int)mark;
            if (marks == _trialNoticeMarks) return;
            _trialNoticeMarks = marks;
            try { AppSettings.TrialNoticeMarks = marks; } catch (Exception) { }
        }

        /// <summary>
        /// Returns the value cached by RefreshWasTrialSnapshot; it stays stale until that method
        /// runs again after a key or account change.
        /// </summary>
        private bool TrialNoticeWasTrial()
        {
            return _trialWasTrialSnapshot;
        }

        private void RefreshWasTrialSnapshot()
        {
            var acc = _account;
            // A null account passes a null status, so WasTrial decides from the key and expiry
            // alone.
            _trialWasTrialSnapshot = TrialNoticePolicy.WasTrial(TrialNoticeKey(), acc != null ? acc.Status : null, AccountExpiresAtUtc());
        }

        /// <summary>
        /// The same test decides in HandleServiceNotices whether a tray balloon may be shown, so a
        /// demo session, a missing tray icon or a disposed form turns both off.
        /// </summary>
        private bool TrialNoticesEnabled()
        {
            return !_demo && _trayIcon != null && !IsDisposed;
        }

        /// <summary>
        /// Order matters: the key is updated first because the snapshot's WasTrial reads it, and
        /// the check runs last so it sees both the new key and the new snapshot.
        /// </summary>
        private void NoteAccountForTrialNotices()
        {
            if (_demo) return;
            var acc = _account;
            var key = TrialNoticePolicy.NextKey(TrialNoticeKey(), acc != null ? acc.Status : null, AccountExpiresAtUtc());
            WriteTrialNoticeKey(key);
            RefreshWasTrialSnapshot();
            CheckTrialNotices();
        }

        private void NoteTrialBlock(string where, bool serverSaysTrial)
        {
            if (_demo) return;
            // Demo sessions return before anything is queued; the real work is handed to OnUi as
            // NoteTrialBlockOnUi.
            OnUi(() => NoteTrialBlockOnUi(where, serverSaysTrial));
        }

        private void NoteTrialBlockOnUi(string where, bool serverSaysTrial)
        {
            // A manual subscription URL turns the block handling off entirely, matching the
            // ManualKey flag used in CheckTrialNotices.
            if (!TrialNoticesEnabled() || !string.IsNullOrEmpty(SafeManualSubUrl())) return;
            var acc = _account;
            string status = acc != null ? acc.Status : null;
            var expiresAt = AccountExpiresAtUtc();
            // When the server reports a trial, the policy may replace the key before the snapshot
            // is refreshed, so WasTrial below judges the adopted key.
            if (serverSaysTrial)
                WriteTrialNoticeKey(TrialNoticePolicy.AdoptKeyForServerTrialEnded(TrialNoticeKey(), expiresAt));
            RefreshWasTrialSnapshot();
            var key = TrialNoticeKey();
            if (!TrialNoticePolicy.WasTrial(key, status, expiresAt)) return;
            _trialBlockSeen = true;
            // _funnelTrialBlockedKey remembers the last key logged, so the funnel and block lines
            // are written once per key however often blocks repeat.
            if (_funnelTrialBlockedKey != key)
            {
                _funnelTrialBlockedKey = key;
                AppLog.Write("funnel step=trial_blocked key=" + TrialNoticePolicy.KeyText(key.Value));
                AppLog.Write("trial_notice block where=" + where);
            }
            CheckTrialNotices();
        }

        private void TickTrialNotices()
        {
            // TrialNoticePolicy decides from the milliseconds since the last check whether one is
            // due; CheckTrialNotices resets that tick on every run.
            if (_demo || !TrialNoticePolicy.CheckDue(MsSince(_trialNoticeCheckTick))) return;
            CheckTrialNotices();
        }

        private void CheckTrialNotices()
        {
            // Reentrancy guard: a call made while a check is already running returns at once. The
            // finally block clears the flag on every return path and on exceptions.
            if (_trialNoticeBusy) return;
            _trialNoticeBusy = true;
            try
            {
                // The tick is stamped before the enabled test, so even a disabled check restarts
                // the interval TickTrialNotices waits for.
                _trialNoticeCheckTick = Environment.TickCount;
                if (!TrialNoticesEnabled()) return;
                var acc = _account;
                string status = acc != null ? acc.Status : null;
                var expiresAt = AccountExpiresAtUtc();
                bool manualKey = !string.IsNullOrEmpty(SafeManualSubUrl());
                var key = TrialNoticeKey();
                var marks = TrialMarks();
                bool connecting = _state == ConnectionState.Connecting;
                // The verdict is built from a snapshot of everything that could make an automatic
                // window intrusive: open payment, offer or dialog windows, an install in flight, a
                // hidden or minimized window, or a connection attempt.
                var decision = TrialNoticePolicy.Paywall(new TrialPaywallInput
                {
                    Status = status,
                    ExpireAtUtc = expiresAt,
                    Key = key,
                    Marks = marks,
                    ManualKey = manualKey,
                    Preview = false,
                    BlockSeen = _trialBlockSeen,
                    StartupOfferSettled = _startupOfferSettled,
                    StartupOfferShown = _startupOfferShown,
                    PaymentOpen = _paymentForm != null,
                    OutstandingPayment = HasOutstandingPayment,
                    OfferFormOpen = _offerFormOpen,
                    DialogOpen = TopmostDialog() != null,
                    UpdateInFlight = _installGuard.InFlight,
                    WindowVisible = Visible && WindowState != FormWindowState.Minimized,
                    Connecting = connecting,
                    OfferLive = LiveOfferForPaywall() != null,
                });
                switch (decision.Verdict)
                {
                    case TrialPaywallVerdict.Open:
                        // For an offer target, BroadcastCountsTrialPaywall has three outcomes:
                        // true records the paywall as covered by a broadcast without opening
                        // anything, false stops with nothing recorded, and null falls through to
                        // open the offer automatically.
                        if (decision.Target == TrialPaywallTarget.Offer)
                        {
                            var offer = LiveOfferForPaywall();
                            bool? counts = BroadcastCountsTrialPaywall(offer != null ? offer.CampaignId : null);
                            if (counts == true)
                            {
                                MarkTrialPaywall("broadcast", "broadcast");
                                return;
                            }
                            if (counts == false) return;
                        }
                        OpenTrialPaywallAuto(decision.Target);
                        return;
                    // Covered records the paywall, and the ended mark if missing, without opening
                    // a window; Hold leaves everything for a later check.
                    case TrialPaywallVerdict.Covered:
                        MarkTrialPaywall(decision.Source, decision.Target);
                        return;
                    case TrialPaywallVerdict.Hold:
                        return;
                }

                // One input serves both balloon checks; Attempts starts as the ended counter and
                // is swapped for the last-day counter before LastDayReason, so each reason sees
                // its own retry count.
                var input = new TrialNoticeInput
                {
                    Status = status,
                    DaysLeft = acc != null ? acc.DaysLeft : 0,
                    ExpireAtUtc = expiresAt,
                    NowUtc = DateTime.UtcNow,
                    ClockSkewS = acc != null ? acc.ServerClockSkewS : null,
                    Key = key,
                    Marks = marks,
                    Attempts = _trialEndedAttempts,
                    ManualKey = manualKey,
                    Preview = false,
                    Connecting = connecting,
                    BlockSeen = _trialBlockSeen,
                    MsSinceLastBalloon = MsSinceLastBalloon(),
                };
                string endedReason = TrialNoticePolicy.EndedReason(input);
                // A null reason means show the balloon now. An "attempts" reason while the Ended
                // mark is still unset gives up and marks it so no more retries happen; any other
                // reason falls through to the last-day check.
                if (endedReason == null)
                {
                    ShowTrialBalloon(TrialNoticeKind.Ended, key.Value);
                    return;
                }
                if (endedReason == "attempts" && (marks & TrialNoticeMarks.Ended) == 0)
                {
                    GiveUpTrialBalloon(TrialNoticeKind.Ended, key.Value);
                    return;
                }
                input.Attempts = _trialLastDayAttempts;
                string lastDayReason = TrialNoticePolicy.LastDayReason(input);
                if (lastDayReason == null)
                {
                    ShowTrialBalloon(TrialNoticeKind.LastDay, key.Value);
                    return;
                }
                // The last-day check mirrors the ended one with its own counter and mark.
                if (lastDayReason == "attempts" && (marks & TrialNoticeMarks.LastDay) == 0)
                {
                    GiveUpTrialBalloon(TrialNoticeKind.LastDay, key.Value);
                    return;
                }
                // The clock-skew skip is logged once per form instance; the skew is written as "?"
                // when no account or no skew value exists.
                if (lastDayReason == "clock" && !_trialClockSkipLogged)
                {
                    _trialClockSkipLogged = true;
                    AppLog.Write("trial_notice skip kind=last_day reason=clock skew_s=" +
                                 (acc == null || !acc.ServerClockSkewS.HasValue ? "?" : acc.ServerClockSkewS.Value.ToString(CultureInfo.InvariantCulture)) +
                                 " key=" + TrialNoticePolicy.KeyText(key.Value));
                }
            }
            finally
            {
                _trialNoticeBusy = false;
            }
        }

        /// <summary>
        /// A negative value from either clock is treated as absent and the other is returned;
        /// otherwise the more recent balloon of either kind counts. Example: 5000 and 60000 give
        /// 5000; -1 and 60000 give 60000.
        /// </summary>
        private int MsSinceLastBalloon()
        {
            int sinceTray = MsSince(_trayBalloonTick);
            int sinceService = MsSince(_trayServiceBalloonTick);
            if (sinceTray < 0) return sinceService;
            if (sinceService < 0) return sinceTray;
            return Math.Min(sinceTray, sinceService);
        }

        /// <summary>
        /// Attempt counters go up when a balloon is requested, not when it is confirmed; marks are
        /// written only later by NoteTrialBalloonShown or GiveUpTrialBalloon, which is what lets
        /// the policy report "attempts" while a mark is still unset.
        /// </summary>
        private void ShowTrialBalloon(TrialNoticeKind kind, long key)
        {
            if (kind == TrialNoticeKind.LastDay)
            {
                _trialLastDayAttempts++;
                ShowTrayNotice(TrayNoticeKind.TrialLastDay, TrialLastDayNoticeTitle, TrialLastDayNoticeBody);
            }
            else
            {
                _trialEndedAttempts++;
                ShowTrayNotice(TrayNoticeKind.TrialEnded, TrialEndedNoticeTitle, TrialEndedNoticeBody);
            }
            FlashTaskbarAttention();
        }

        /// <summary>
        /// Any tray kind other than TrialLastDay maps to Ended. Without a key, or when the mark is
        /// already set, nothing is written or tracked, so repeated shown events count once per key.
        /// </summary>
        private void NoteTrialBalloonShown(TrayNoticeKind trayKind)
        {
            var kind = trayKind == TrayNoticeKind.TrialLastDay ? TrialNoticeKind.LastDay : TrialNoticeKind.Ended;
            var key = TrialNoticeKey();
            if (!key.HasValue || (TrialMarks() & TrialNoticePolicy.MarkFor(kind)) != 0) return;
            WriteTrialMark(TrialNoticePolicy.MarkFor(kind));
            AppLog.Write("trial_notice kind=" + TrialNoticePolicy.KindText(kind) + " shown=1 key=" + TrialNoticePolicy.KeyText(key.Value));
            TrackSubNotice(SubNoticeKindFor(kind), true, null, SubscriptionNoticePolicy.DaysLeft(AccountExpiresAtUtc(), DateTime.UtcNow));
        }

        private static string SubNoticeKindFor(TrialNoticeKind kind)
        {
            return kind == TrialNoticeKind.LastDay ? "trial_last_day" : "trial_ended";
        }

        /// <summary>
        /// Clearing the pending kind and then reusing the shown path means a click also confirms
        /// the balloon when no shown event arrived first.
        /// </summary>
        private void NoteTrialBalloonClicked(TrayNoticeKind trayKind)
        {
            _trialBalloonPending = TrayNoticeKind.None;
            NoteTrialBalloonShown(trayKind);
            var kind = trayKind == TrayNoticeKind.TrialLastDay ? TrialNoticeKind.LastDay : TrialNoticeKind.Ended;
            AppLog.Write("trial_notice_click kind=" + TrialNoticePolicy.KindText(kind));
        }

        /// <summary>
        /// Writing the mark as if shown stops further retries for this kind and key; the log and
        /// telemetry record shown=0 with reason unconfirmed.
        /// </summary>
        private void GiveUpTrialBalloon(TrialNoticeKind kind, long key)
        {
            _trialBalloonPending = TrayNoticeKind.None;
            WriteTrialMark(TrialNoticePolicy.MarkFor(kind));
            AppLog.Write("trial_notice kind=" + TrialNoticePolicy.KindText(kind) + " shown=0 reason=unconfirmed key=" + TrialNoticePolicy.KeyText(key));
            TrackSubNotice(SubNoticeKindFor(kind), false, "unconfirmed", SubscriptionNoticePolicy.DaysLeft(AccountExpiresAtUtc(), DateTime.UtcNow));
        }

        private OfferInfo LiveOfferForPaywall()
        {
            var offer = CurrentLiveOffer();
            // Only an offer that OfferPricePolicy considers live right now qualifies; an expired
            // or missing offer yields null.
            if (offer == null || !OfferPricePolicy.IsLive(offer, DateTime.UtcNow)) return null;
            return offer;
        }

        /// <summary>
        /// Automatic openings are always recorded with source "block" before the window opens.
        /// </summary>
        private void OpenTrialPaywallAuto(TrialPaywallTarget target)
        {
            MarkTrialPaywall("block", target);
            OpenTrialAddress(target);
        }

        /// <summary>
        /// User-initiated path: refused while the broadcast dialog is open, with the target chosen
        /// by whether a live offer exists at this moment.
        /// </summary>
        private void OpenTrialPaywall(string source)
        {
            if (!TrialNoticesEnabled()) return;
            if (_broadcastDialogOpen)
            {
                AppLog.Write("paywall_auto shown=0 source=" + source + " reason=broadcast");
                return;
            }
            var target = LiveOfferForPaywall() != null ? TrialPaywallTarget.Offer : TrialPaywallTarget.Plans;
            MarkTrialPaywall(source, target);
            OpenTrialAddress(target);
        }

        private void MarkTrialPaywall(string source, TrialPaywallTarget target)
        {
            MarkTrialPaywall(source, TrialNoticePolicy.TargetText(target));
        }

        /// <summary>
        /// The paywall mark is always set; if the ended balloon was never marked it is marked here
        /// too and logged and tracked as shown=0 with reason paywall.
        /// </summary>
        private void MarkTrialPaywall(string source, string targetText)
        {
            var key = TrialNoticeKey();
            string keyText = key.HasValue ? TrialNoticePolicy.KeyText(key.Value) : "-";
            WriteTrialMark(TrialNoticeMarks.Paywall);
            if ((TrialMarks() & TrialNoticeMarks.Ended) == 0)
            {
                WriteTrialMark(TrialNoticeMarks.Ended);
                AppLog.Write("trial_notice kind=ended shown=0 reason=paywall key=" + keyText);
                TrackSubNotice("trial_ended", false, "paywall", SubscriptionNoticePolicy.DaysLeft(AccountExpiresAtUtc(), DateTime.UtcNow));
            }
            AppLog.Write("paywall_auto shown=1 source=" + source + " target=" + targetText);
        }

        /// <summary>
        /// The offer promo opens only for a live offer with no payment form, outstanding payment or
        /// offer form open; otherwise it falls back to plans, unless a payment form is already
        /// open.
        /// </summary>
        private void OpenTrialAddress(TrialPaywallTarget target)
        {
            if (target == TrialPaywallTarget.Offer)
            {
                var offer = LiveOfferForPaywall();
                if (offer != null && _paymentForm == null && !HasOutstandingPayment && !_offerFormOpen)
                {
                    ShowOfferPromo(offer);
                    return;
                }
            }
            if (_paymentForm != null) return;
            OpenPlans(PlansModeForRenew(_account));
        }

        private void NoteFunnelPriceShown(string source)
        {
            // HashSet.Add returns false for a source already seen, so each source logs the funnel
            // step once per form instance; demo sessions log nothing.
            if (_demo || !_funnelPriceShown.Add(source)) return;
            AppLog.Write("funnel step=price_shown source=" + source);
        }

        /// <summary>
        /// Memory is loaded before the cards are restored because restoring iterates the loaded
        /// records.
        /// </summary>
        private void InitServiceNotices()
        {
            LoadServiceNoticeMemory();
            RestoreServiceNoticeCards();
        }

        private void LoadServiceNoticeMemory()
        {
            // Loads at most once per form; a parse or settings failure leaves an empty list, so
            // every notice then counts as unseen.
            if (_serviceNoticesLoaded) return;
            _serviceNoticesLoaded = true;
            try { _serviceNoticesSeen = ServiceNoticeMemory.Parse(AppSettings.ServiceNoticesSeen); }
            catch (Exception) { _serviceNoticesSeen = new List<ServiceNoticeMemory.Record>(); }
        }

        private bool IsServiceNoticeSeen(string id)
        {
            LoadServiceNoticeMemory();
            return ServiceNoticeMemory.Contains(_serviceNoticesSeen, id);
        }

        private void RememberServiceNotice(ServiceNotice notice)
        {
            LoadServiceNoticeMemory();
            // ServiceNoticeMemory.Add's result replaces the list, and the whole list is written
            // back as one formatted string; save failures are ignored.
            _serviceNoticesSeen = ServiceNoticeMemory.Add(_serviceNoticesSeen, ServiceNoticeMemory.FromNotice(notice));
            try { AppSettings.ServiceNoticesSeen = ServiceNoticeMemory.Format(_serviceNoticesSeen); } catch (Exception) { }
        }

        /// <summary>
        /// Rebuilds local cards for remembered notices that are still relevant; when several
        /// Expiring records qualify, the last in list order becomes the strip notice.
        /// </summary>
        private void RestoreServiceNoticeCards()
        {
            if (_demo || _contentStore == null) return;
            LoadServiceNoticeMemory();
            var now = DateTime.UtcNow;
            int restored = 0;
            foreach (var record in _serviceNoticesSeen)
            {
                if (!ServiceNoticeMemory.StillRelevant(record, now)) continue;
                var notice = record.ToNotice();
                _contentStore.PutLocal(BuildServiceNoticeCard(notice, now));
                if (notice.Kind == ServiceNoticeKind.Expiring) _stripNotice = notice;
                restored++;
            }
            if (restored > 0)
                AppLog.Write("service_notice restored cards=" + restored.ToString(CultureInfo.InvariantCulture));
        }

        private void OnPulseServiceNotices(IList<ServiceNotice> notices)
        {
            OnUi(() => HandleServiceNotices(notices));
        }

        /// <summary>
        /// For each notice: seen ones are skipped, logging each id once. Unseen ones are logged,
        /// then deferred without being remembered when a balloon was already shown this pulse or
        /// the balloon gap has not passed, so a later pulse can retry them. Otherwise the notice is
        /// remembered before the manual-key and enabled checks, so notices skipped for those
        /// reasons are tracked as not shown and never retried.
        /// </summary>
        private void HandleServiceNotices(IList<ServiceNotice> notices)
        {
            if (_demo || notices == null || IsDisposed) return;
            var now = DateTime.UtcNow;
            bool shownThisPulse = false;
            foreach (var notice in notices)
            {
                string slug = ServiceNotices.KindSlug(notice.Kind);
                if (IsServiceNoticeSeen(notice.Id))
                {
                    if (_serviceNoticeSkipLogged.Add(notice.Id))
                        AppLog.Write("service_notice skip id=" + notice.Id + " kind=" + slug + " reason=seen");
                    continue;
                }
                AppLog.Write("service_notice id=" + notice.Id + " kind=" + slug +
                             " trial=" + (notice.Trial ? "1" : "0") +
                             " autorenew=" + (notice.Autorenew ? "1" : "0") +
                             " access_until=" + IsoOrDash(notice.AccessUntilUtc) +
                             " created=" + IsoOrDash(notice.CreatedAtUtc) +
                             " category=" + (notice.Category ?? "-") +
                             " hours_left=" + SubscriptionNoticePolicy.HoursLeft(notice.AccessUntilUtc, now).ToString(CultureInfo.InvariantCulture));
                // shownThisPulse is set only after a balloon is actually shown, so notices dropped
                // for a manual key or preview do not use up the one balloon per pulse.
                if (shownThisPulse)
                {
                    AppLog.Write("service_notice deferred id=" + notice.Id + " reason=one_per_pulse");
                    continue;
                }
                if (!TrialNoticePolicy.BalloonGapPassed(MsSinceLastBalloon()))
                {
                    AppLog.Write("service_notice deferred id=" + notice.Id + " reason=balloon_gap");
                    continue;
                }
                string telemetryKind = SubscriptionNoticePolicy.TelemetryKind(notice, now);
                int daysLeft = SubscriptionNoticePolicy.DaysLeft(notice.AccessUntilUtc, now);
                RememberServiceNotice(notice);
                if (!string.IsNullOrEmpty(SafeManualSubUrl()))
                {
                    TrackSubNotice(telemetryKind, false, "manual_key", daysLeft);
                    continue;
                }
                AddServiceNoticeCard(notice, now);
                // An Expiring notice replaces the strip notice even when no balloon follows.
                if (notice.Kind == ServiceNoticeKind.Expiring)
                {
                    _stripNotice = notice;
                    UpdatePlanStrip();
                }
                if (!TrialNoticesEnabled())
                {
                    TrackSubNotice(telemetryKind, false, "preview", daysLeft);
                    continue;
                }
                shownThisPulse = true;
                ShowTrayNotice(notice.Kind == ServiceNoticeKind.Expired ? TrayNoticeKind.ServiceExpired : TrayNoticeKind.ServiceExpiring,
                               SubscriptionNoticePolicy.Title(notice, now), SubscriptionNoticePolicy.Body(notice));
                // The pending notice and its tick are resolved later by exactly one of
                // NoteServiceBalloonConfirmed, DisplaceServiceBalloon or TickServiceNotices.
                _serviceNoticePending = notice;
                _serviceNoticePendingTick = Environment.TickCount;
                FlashTaskbarAttention();
            }
        }

        private static string IsoOrDash(DateTime? utc)
        {
            if (!utc.HasValue) return "-";
            // The value is formatted as stored with a literal Z appended and no conversion, so
            // callers must pass UTC times.
            return utc.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clearing the pending notice first turns later confirm, displace or timeout calls into
        /// no-ops. Only an ordinal match on "click" sends reason click; any other method sends no
        /// reason.
        /// </summary>
        private void NoteServiceBalloonConfirmed(string how)
        {
            var notice = _serviceNoticePending;
            if (notice == null) return;
            _serviceNoticePending = null;
            _serviceNoticePendingTick = null;
            var now = DateTime.UtcNow;
            AppLog.Write("service_notice shown id=" + notice.Id + " via=" + how);
            TrackSubNotice(SubscriptionNoticePolicy.TelemetryKind(notice, now), true,
                           string.Equals(how, "click", StringComparison.Ordinal) ? "click" : null,
                           SubscriptionNoticePolicy.DaysLeft(notice.AccessUntilUtc, now));
        }

        /// <summary>
        /// Records the pending notice as not shown with reason displaced and clears it so no
        /// timeout report follows.
        /// </summary>
        private void DisplaceServiceBalloon()
        {
            var notice = _serviceNoticePending;
            if (notice == null) return;
            _serviceNoticePending = null;
            _serviceNoticePendingTick = null;
            var now = DateTime.UtcNow;
            TrackSubNotice(SubscriptionNoticePolicy.TelemetryKind(notice, now), false, "displaced", SubscriptionNoticePolicy.DaysLeft(notice.AccessUntilUtc, now));
        }

        private void TickServiceNotices()
        {
            var notice = _serviceNoticePending;
            // After 20000 ms without confirmation the notice is reported as unconfirmed. Example:
            // pending at tick T reports nothing at T+19999 and reports at T+20000.
            if (notice == null || MsSince(_serviceNoticePendingTick) < 20000) return;
            _serviceNoticePending = null;
            _serviceNoticePendingTick = null;
            var now = DateTime.UtcNow;
            TrackSubNotice(SubscriptionNoticePolicy.TelemetryKind(notice, now), false, "unconfirmed", SubscriptionNoticePolicy.DaysLeft(notice.AccessUntilUtc, now));
        }

        private void AddServiceNoticeCard(ServiceNotice notice, DateTime now)
        {
            if (_contentStore == null) return;
            // When PutLocal returns false the bell and the open notices form are not refreshed.
            if (!_contentStore.PutLocal(BuildServiceNoticeCard(notice, now))) return;
            UpdateBell();
            if (_noticesForm != null && !_noticesForm.IsDisposed) _noticesForm.ContentUpdated();
        }

        /// <summary>
        /// The card id combines a fixed prefix, the kind slug and the notice id, so restoring a
        /// remembered notice and adding it from a pulse target the same card. Expired notices get
        /// critical tone and others high; a missing creation time falls back to now.
        /// </summary>
        private static ContentDoc BuildServiceNoticeCard(ServiceNotice notice, DateTime now)
        {
            bool critical = notice.Kind == ServiceNoticeKind.Expired;
            return new ContentDoc
            {
                Id = "l:" + ServiceNotices.KindSlug(notice.Kind) + ":" + notice.Id,
                Ver = 1,
                Title = SubscriptionNoticePolicy.Title(notice, now),
                Tone = critical ? "critical" : "high",
                CreatedAtUtc = notice.CreatedAtUtc.GetValueOrDefault(now),
                Dismissible = true,
                Blocks = new List<ContentBlock>
                {
                    new ContentBlock
                    {
                        Kind = ContentBlockKind.Text,
                        Id = "text#0",
                        Text = SubscriptionNoticePolicy.Body(notice),
                        Tone = "normal",
                    },
                    new ContentBlock
                    {
                        Kind = ContentBlockKind.Button,
                        Id = "button#1",
                        Label = notice.Trial ? "Выбрать тариф" : "Продлить",
                        Action = "open_plans",
                        Style = "primary",
                    },
                },
            };
        }

        /// <summary>
        /// The strip notice is dropped once the account expiry is more than five minutes past the
        /// notice's access-until. Example: access-until 12:00 with expiry 12:06 drops it, expiry
        /// 12:04 keeps it. A null strip line also drops it.
        /// </summary>
        private void ApplyServiceNoticeToStrip(PlanStripModel model)
        {
            var notice = _stripNotice;
            if (model == null || notice == null) return;
            var now = DateTime.UtcNow;
            var expiresAt = AccountExpiresAtUtc();
            if (expiresAt.HasValue && notice.AccessUntilUtc.HasValue &&
                expiresAt.Value > notice.AccessUntilUtc.Value.AddMinutes(5))
            {
                _stripNotice = null;
                return;
            }
            string line = SubscriptionNoticePolicy.StripLine(notice, now);
            if (line == null)
            {
                _stripNotice = null;
                return;
            }
            int kind = (int)model.Kind;
            // Only model kinds whose numeric value lies from 2 to 7 are overwritten; other kinds
            // are left untouched while the notice is kept for later calls.
            if (kind < 2 || kind > 7) return;
            model.Subtitle = line;
            model.TrafficLine = null;
            model.Fraction = null;
            model.TrafficEmpty = false;
            // Warning is applied only when no accent was chosen, so a stronger accent already set
            // is preserved.
            if (model.Accent == default(PlanAccent)) model.Accent = PlanAccent.Warning;
            model.Status = line;
            model.StatusWarn = true;
            model.StatusDaysLeft = null;
            model.TrafficValue = null;
        }

        /// <summary>
        /// Every call is logged; telemetry is sent only with a telemetry client present and outside
        /// demo.
        /// </summary>
        private void TrackSubNotice(string kind, bool shown, string reason, int daysLeft)
        {
            AppLog.Write("sub_notice kind=" + kind + " shown=" + (shown ? "1" : "0") +
                         " reason=" + (string.IsNullOrEmpty(reason) ? "-" : reason) +
                         " days_left=" + daysLeft.ToString(CultureInfo.InvariantCulture));
            if (_telemetry != null && !_demo)
                _telemetry.Track("sub_notice", "info", kind, SubscriptionNoticePolicy.TelemetryData(kind, shown, reason, daysLeft), (string)null);
        }

        /// <summary>
        /// The desk is created on first access with the form's start time; its CampaignPaid
        /// callback reads the offer marks on every call and always answers false in demo.
        /// </summary>
        private Cydatra.Core.BroadcastDesk Broadcasts
        {
            get
            {
                if (_broadcastDesk == null) _broadcastDesk = new Cydatra.Core.BroadcastDesk(_startedAt)
                {
                    CampaignPaid = campaign => !_demo && OfferPromoPolicy.WasPaid(SafeOfferMarks(), campaign),
                };
                return _broadcastDesk;
            }
        }

        /// <summary>
        /// Returns the first 16 characters of a hash over a fixed prefix and the account id, or
        /// null for a null or empty id.
        /// </summary>
        internal static string BroadcastOwnerKey(string accountId)
        {
            if (string.IsNullOrEmpty(accountId)) return null;
            return DeviceId.Hash("cydatra-broadcast-owner|" + accountId).Substring(0, 16);
        }

        /// <summary>
        /// Requires both states, a non-empty earlier id and an ordinal match; a missing id never
        /// counts as the same account.
        /// </summary>
        internal static bool SameBroadcastAccount(AccountState before, AccountState after)
        {
            return before != null && after != null &&
                   !string.IsNullOrEmpty(before.AccountId) &&
                   string.Equals(before.AccountId, after.AccountId, StringComparison.Ordinal);
        }

        private string CurrentBroadcastOwner()
        {
            var acc = _account;
            return acc != null ? BroadcastOwnerKey(acc.AccountId) : null;
        }

        /// <summary>
        /// Demo always allows promo notices, and a settings read failure also defaults to allowing
        /// them.
        /// </summary>
        private bool BroadcastPromoOn()
        {
            if (_demo) return true;
            try { return AppSettings.PromoNoticesEnabled; } catch (Exception) { return true; }
        }

        /// <summary>
        /// Runs once per form instance; demo sessions are marked loaded without restoring anything.
        /// A restore failure is logged by exception type and the views are refreshed anyway.
        /// </summary>
        private void InitBroadcasts()
        {
            if (_broadcastsLoaded) return;
            _broadcastsLoaded = true;
            if (_demo) return;
            var desk = Broadcasts;
            try
            {
                // The ledger is restored before the store; the store receives the URL allow-list
                // check, the current time and the saved sealed flag.
                desk.Ledger.Restore(AppSettings.BroadcastsLedger);
                desk.Store.Restore(AppSettings.BroadcastsReceived, Cydatra.App.Content.ContentUrl.IsAllowed, DateTime.UtcNow, AppSettings.BroadcastsSealed);
            }
            catch (Exception ex) { AppLog.Write("broadcast: память не прочитана — " + ex.GetType().Name); }
            if (!desk.Store.IsEmpty)
                AppLog.Write("broadcast: с диска " + desk.Store.Count.ToString(CultureInfo.InvariantCulture) +
                             (desk.Store.Sealed ? " (запечатано границей аккаунта)" : string.Empty));
            RefreshBroadcastViews();
        }

        private void PersistBroadcasts()
        {
            // Skipped until InitBroadcasts has run, so an unloaded desk cannot overwrite saved
            // data; an empty ledger or store is stored as null.
            if (_demo || !_broadcastsLoaded) return;
            var desk = Broadcasts;
            try
            {
                AppSettings.BroadcastsLedger = desk.Ledger.IsEmpty ? null : desk.Ledger.ToJson();
                AppSettings.BroadcastsReceived = desk.Store.IsEmpty ? null : desk.Store.ToJson();
                AppSettings.BroadcastsSealed = desk.Store.Sealed;
            }
            catch (Exception ex) { AppLog.Write("broadcast: память не записана — " + ex.GetType().Name); }
        }

        private void OnPulseBroadcasts(IList<Cydatra.Core.BroadcastNotice> notices, bool fromPulse)
        {
            // fromPulse doubles as the log label and as the authoritative flag passed to Apply.
            OnUi(() => HandleBroadcasts(notices, fromPulse ? "пульс" : "ожидание", fromPulse));
        }

        private void HandleBroadcasts(IList<Cydatra.Core.BroadcastNotice> notices, string source, bool authoritative)
        {
            if (IsDisposed) return;
            // Loading first lets Apply merge with restored state instead of an empty desk.
            InitBroadcasts();
            var owner = CurrentBroadcastOwner();
            var res = Broadcasts.Apply(notices, authoritative, DateTime.UtcNow, owner);
            // Persistence and logging follow separate flags from Apply; the views are refreshed
            // and a prompt considered on every call regardless.
            if (res.Persist) PersistBroadcasts();
            if (res.Changed)
                AppLog.Write(res.Current.Count == 0
                    ? "broadcast (" + source + "): рассылок нет"
                    : "broadcast (" + source + "): " + string.Join("; ", res.Current));
            RefreshBroadcastViews();
            MaybePromptBroadcast();
        }

        private void SealBroadcasts(string why)
        {
            if (_demo) return;
            InitBroadcasts();
            // Seal returning true means the store changed, so only then is it persisted and
            // logged.
            if (Broadcasts.Seal())
            {
                PersistBroadcasts();
                AppLog.Write("broadcast: граница аккаунта (" + why + ") — хранилище запечатано (" +
                             Broadcasts.Store.Count.ToString(CultureInfo.InvariantCulture) + ")");
            }
            // The hold-log sets are cleared at every boundary, so hold messages can be logged
            // again for the next account.
            _broadcastOfferHoldLogged.Clear();
            _broadcastPaywallHoldLogged.Clear();
            RefreshBroadcastViews();
        }

        private void AdoptBroadcasts()
        {
            if (_demo) return;
            var owner = CurrentBroadcastOwner();
            // Without an account owner nothing is adopted; wasSealed is read before Adopt so the
            // log can report the store becoming visible again.
            if (owner == null) return;
            InitBroadcasts();
            bool wasSealed = Broadcasts.Store.Sealed;
            // Adopt returning false means nothing changed, so nothing is persisted, logged or
            // refreshed.
            if (!Broadcasts.Store.Adopt(owner)) return;
            PersistBroadcasts();
            if (wasSealed)
                AppLog.Write("broadcast: хранилище после границы аккаунта — снова видно (" +
                             Broadcasts.Store.Count.ToString(CultureInfo.InvariantCulture) + ")");
            RefreshBroadcastViews();
            MaybePromptBroadcast();
        }
    }
}
