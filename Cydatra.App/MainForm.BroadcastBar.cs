/*
 * Coordinates server-sent broadcast notices in the main window: a banner in the title bar, a modal
 * dialog shown during a launch, notice cards in the content store, and the actions their buttons
 * trigger. Broadcasts are weighed against discount offers. A fresh /offer result is recorded on
 * the shared Broadcasts desk and offers are judged again, while helpers decide whether an offer
 * balloon, startup promo or trial paywall should give way to a broadcast carrying the same
 * campaign. Changes to the desk are persisted and then the banner and cards are refreshed. The
 * same part also runs the Telegram proxy tab: detecting whether Telegram is installed, deciding if
 * the tab shows, fitting its menu label and running the add-proxy flow on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Cydatra.App.Content;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Runs on the UI thread through OnUi. It stores the offer and then re-judges discount
        /// broadcasts against it, so broadcasts tied to a lapsed campaign can be dropped.
        /// </summary>
        private void NoteBroadcastLiveOffer(OfferInfo offer, DateTime askedAtUtc)
        {
            OnUi(delegate
            {
                BroadcastDesk desk = Broadcasts;
                desk.LiveOffer = offer;
                // The offer itself is always replaced, but the as-of time only moves forward. A
                // late reply asked at 10:00 after one asked at 10:05 leaves LiveOfferAsOfUtc at
                // 10:05.
                if (!desk.LiveOfferAsOfUtc.HasValue || askedAtUtc > desk.LiveOfferAsOfUtc.Value)
                {
                    desk.LiveOfferAsOfUtc = askedAtUtc;
                }
                JudgeOfferBroadcasts("/offer");
            });
        }

        /// <summary>
        /// Skipped in demo, before broadcasts are loaded, and after the form is disposed. Otherwise
        /// the desk removes broadcasts whose offer no longer holds at the current time, and the
        /// reason is only used in the log line.
        /// </summary>
        private void JudgeOfferBroadcasts(string reason)
        {
            if (_demo || !_broadcastsLoaded || IsDisposed)
            {
                return;
            }
            BroadcastDesk desk = Broadcasts;
            List<StoredBroadcast> dropped = desk.JudgeOffers(DateTime.UtcNow);
            if (dropped.Count > 0)
            {
                // Each dropped broadcast is logged as "id/campaign". For example, notice 7 tied to
                // campaign spring gives "7/spring".
                List<string> codes = new List<string>();
                foreach (StoredBroadcast drop in dropped)
                {
                    codes.Add(drop.Notice.Id + "/" + drop.Notice.OfferCampaignId);
                }
                AppLog.Write("broadcast: со скидкой сняты (" + reason + "): " + string.Join(", ", codes.ToArray()));
                PersistBroadcasts();
                RefreshBroadcastViews();
            }
            // A launch modal was waiting for offer data. Clearing the flag and prompting again
            // lets the modal decision run with the offer that has just been judged.
            if (desk.ModalAwaitsOffer)
            {
                desk.ModalAwaitsOffer = false;
                MaybePromptBroadcast();
            }
        }

        /// <summary>
        /// Makes sure the desk is initialised first, so callers can use it before broadcasts were
        /// otherwise set up. The held set depends on the current time and on whether promos are on.
        /// </summary>
        private HashSet<string> BroadcastOfferCampaignsHeld()
        {
            InitBroadcasts();
            return Broadcasts.OfferCampaignsHeld(DateTime.UtcNow, BroadcastPromoOn());
        }

        /// <summary>
        /// Returns true when the offer balloon for this campaign should stay hidden because a
        /// broadcast with the same campaign takes its place. Demo mode and an empty campaign never
        /// hold it.
        /// </summary>
        private bool BroadcastHoldsOfferBalloon(string campaign)
        {
            if (_demo || string.IsNullOrEmpty(campaign))
            {
                return false;
            }
            if (!BroadcastOfferCampaignsHeld().Contains(campaign))
            {
                return false;
            }
            // If the broadcast for this campaign has not appeared yet and the window is hidden or
            // minimised, the modal cannot show (BroadcastModalBlockerNow reports "hidden"). In
            // that case the balloon is let through instead of being held for nothing.
            if (!Broadcasts.OfferShownThisLaunch.Contains(campaign)
                && (!Visible || WindowState == FormWindowState.Minimized))
            {
                return false;
            }
            // HashSet.Add returns false for a campaign already in the set, so the hold is logged
            // once per campaign for the life of that set.
            if (_broadcastOfferHoldLogged.Add(campaign))
            {
                AppLog.Write("notices: балун акции придержан — окно рассылки с той же кампанией (" + campaign + ") в этом запуске");
            }
            return true;
        }

        /// <summary>
        /// Held campaigns minus those already shown this launch are the ones still waiting. For
        /// example, held {A, B} with {A} shown leaves {B}, so the balloon yields and a modal prompt
        /// is tried. When nothing is left, it returns false and the balloon proceeds.
        /// </summary>
        private bool OfferBalloonYieldsToBroadcast()
        {
            if (_demo)
            {
                return false;
            }
            HashSet<string> shown = BroadcastOfferCampaignsHeld();
            shown.ExceptWith(Broadcasts.OfferShownThisLaunch);
            if (shown.Count == 0)
            {
                return false;
            }
            AppLog.Write("offer toast: окно рассылки со скидкой (" + string.Join(", ", shown) + ") вместо экрана акции");
            MaybePromptBroadcast();
            return true;
        }

        /// <summary>
        /// Callable from a worker thread: Invoke runs the check on the UI thread and blocks until
        /// it returns. A missing handle, disposal, or any exception during Invoke (such as the form
        /// closing) answers false, so the startup offer is not held.
        /// </summary>
        private bool StartupOfferHeldByBroadcast(string campaign)
        {
            if (_demo || IsDisposed || !IsHandleCreated)
            {
                return false;
            }
            try
            {
                return (bool)Invoke(new Func<bool>(delegate { return BroadcastHoldsStartupOffer(campaign); }));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the balloon check, this ignores window visibility and whether the broadcast was
        /// already shown. Holding applies whenever a broadcast holds the same campaign.
        /// </summary>
        private bool BroadcastHoldsStartupOffer(string campaign)
        {
            if (_demo || string.IsNullOrEmpty(campaign) || !BroadcastOfferCampaignsHeld().Contains(campaign))
            {
                return false;
            }
            AppLog.Write("offer: промо при запуске не показываю — окно рассылки с той же кампанией (" + campaign + ") в этом запуске");
            return true;
        }

        /// <summary>
        /// Tri-state answer. null means broadcasts have no say (demo, empty campaign, or no
        /// matching broadcast). true means the broadcast offer for this campaign was already shown
        /// this launch. false means the broadcast is still pending, so the automatic paywall is
        /// deferred and this is logged once per campaign.
        /// </summary>
        private bool? BroadcastCountsTrialPaywall(string campaign)
        {
            if (_demo || string.IsNullOrEmpty(campaign))
            {
                return null;
            }
            if (Broadcasts.OfferShownThisLaunch.Contains(campaign))
            {
                return true;
            }
            if (BroadcastOfferCampaignsHeld().Contains(campaign))
            {
                if (_broadcastPaywallHoldLogged.Add(campaign))
                {
                    AppLog.Write("paywall_auto: отложен — окно рассылки с той же кампанией (" + campaign + ") ждёт показа");
                }
                return false;
            }
            return null;
        }

        /// <summary>
        /// Records that the offer screen for this campaign appeared during this launch. Empty or
        /// null campaigns are ignored.
        /// </summary>
        private void NoteOfferScreenForBroadcasts(string campaign)
        {
            if (!string.IsNullOrEmpty(campaign))
            {
                Broadcasts.OfferScreenThisLaunch.Add(campaign);
            }
        }

        /// <summary>
        /// A missing notice or button is never usable. Actions other than OpenScreen, and
        /// OpenScreen without a target, count as usable. Quest and Telegram targets follow whether
        /// those tabs are currently shown, so the button is disabled when its tab is hidden.
        /// </summary>
        private bool BroadcastButtonUsable(BroadcastNotice n)
        {
            if (n == null || n.Button == null)
            {
                return false;
            }
            if (n.Button.Action != BroadcastAction.OpenScreen || !n.Button.Screen.HasValue)
            {
                return true;
            }
            switch (n.Button.Screen.Value)
            {
                case BroadcastScreen.Quest: return _questTab;
                case BroadcastScreen.Telegram: return _tgTab;
                default: return true;
            }
        }

        /// <summary>
        /// Nothing is redrawn on a disposed form. Cards are synced before the banner is updated.
        /// </summary>
        private void RefreshBroadcastViews()
        {
            if (IsDisposed)
            {
                return;
            }
            SyncBroadcastCards();
            UpdateBroadcastBar();
        }

        /// <summary>
        /// Mirrors the desk's current notices into the content store as local cards. A signature is
        /// built from each notice's serialized wire form plus a usability flag ("|1;" or "|0;").
        /// When the signature is unchanged, the store is left untouched.
        /// </summary>
        private void SyncBroadcastCards()
        {
            if (_contentStore == null)
            {
                return;
            }
            // Demo mode yields an empty list, so any cards still tracked are removed.
            List<BroadcastNotice> current = _demo ? new List<BroadcastNotice>() : Broadcasts.Current(DateTime.UtcNow);
            StringBuilder signature = new StringBuilder();
            foreach (BroadcastNotice notice in current)
            {
                signature.Append(Json.Serialize(notice.ToWire())).Append(BroadcastButtonUsable(notice) ? "|1;" : "|0;");
            }
            string sig = signature.ToString();
            if (string.Equals(sig, _broadcastCardsSignature, StringComparison.Ordinal))
            {
                return;
            }
            _broadcastCardsSignature = sig;

            // Tracked card ids use the "b:" + notice id form. Any tracked id missing from the live
            // set is removed from the store and from the tracking set.
            HashSet<string> live = new HashSet<string>(StringComparer.Ordinal);
            foreach (BroadcastNotice notice in current)
            {
                live.Add("b:" + notice.Id);
            }
            // Iterates over a copy because entries are removed from _broadcastCardIds inside the
            // loop.
            foreach (string id in new List<string>(_broadcastCardIds))
            {
                if (!live.Contains(id))
                {
                    _contentStore.RemoveLocal(id);
                    _broadcastCardIds.Remove(id);
                }
            }
            // Every current card is put again, walking the list from last to first, so changed
            // content or button usability replaces the stored card.
            for (int i = current.Count - 1; i >= 0; i--)
            {
                ContentDoc doc = BroadcastView.Card(current[i], BroadcastButtonUsable(current[i]));
                _contentStore.PutLocal(doc);
                _broadcastCardIds.Add(doc.Id);
            }
            // The bell and an open notices window are refreshed only when the signature changed.
            UpdateBell();
            if (_noticesForm != null && !_noticesForm.IsDisposed)
            {
                _noticesForm.ContentUpdated();
            }
        }

        /// <summary>
        /// Idempotent and needs the title bar. It returns without doing anything if the bar already
        /// exists or there is no title bar to host it. Title bar resizes re-run the layout.
        /// </summary>
        private void BuildBroadcastBar()
        {
            if (_titleBar == null || _broadcastBar != null)
            {
                return;
            }
            _broadcastBar = new BroadcastBar { Height = 36, Top = 4 };
            _broadcastBar.DetailsClicked += delegate { OnBroadcastBarDetails(); };
            _broadcastBar.ActionClicked += delegate { OnBroadcastBarAction(); };
            _broadcastBar.DismissClicked += delegate { OnBroadcastBarDismiss(); };
            _titleBar.Controls.Add(_broadcastBar);
            _titleBar.Resize += delegate { LayoutBroadcastBar(); };
            _broadcastBarTip = new ToolTip { InitialDelay = StageMinWidth, AutoPopDelay = ProxyGuardIntervalMs, ReshowDelay = 200 };
        }

        /// <summary>
        /// The banner shows only on the main screen (no section form open). It also needs no strip
        /// holding the banner slot (an error not caused by subscription, first connect, or the
        /// ext/loc notices), and broadcasts must be loaded or demo mode on.
        /// </summary>
        private void UpdateBroadcastBar()
        {
            if (_broadcastBar == null)
            {
                return;
            }
            bool onMain = _sectionForm == null;
            string strip = BroadcastPick.HomeBannerHeldBy(
                _state == ConnectionState.Error && !_errorNeedsSubscription, BroadcastFirstConnect(), _extNoticeShown || _locNoticeShown);
            BroadcastNotice pick = null;
            if (onMain && strip == null && (_demo || _broadcastsLoaded))
            {
                pick = Broadcasts.HomeBanner(DateTime.UtcNow, BroadcastPromoOn());
            }
            bool usable = BroadcastButtonUsable(pick);
            // The bar and its tooltip are reset only when the picked notice object or its
            // usability changes, which avoids needless redraws on repeated calls.
            if (!ReferenceEquals(pick, _broadcastBar.Notice) || usable != _broadcastBar.ButtonUsable)
            {
                _broadcastBar.SetNotice(pick, usable);
                if (_broadcastBarTip != null)
                {
                    _broadcastBarTip.SetToolTip(_broadcastBar, pick == null ? null : pick.Title);
                }
            }
            LayoutBroadcastBar();
            // Checked after layout, so a banner counts as shown only if it actually fitted and
            // became visible. It is persisted and reported only when the desk says this display
            // was newly noted.
            if (pick != null && _broadcastBar.Visible && !_demo && Broadcasts.NoteBannerShown(pick))
            {
                PersistBroadcasts();
                ReportBroadcast(pick, BroadcastDisplay.Banner, false, null);
            }
        }

        /// <summary>
        /// Sizes are designed for a 44 px title bar and scaled to its real height. With a 55 px
        /// bar, scale(36) = round(36*55/44) = 45 and scale(16) = 20. A zero height is treated as 1.
        /// </summary>
        private void LayoutBroadcastBar()
        {
            BroadcastBar bar = _broadcastBar;
            if (bar == null || _titleBar == null)
            {
                return;
            }
            int titleHeight = Math.Max(1, _titleBar.Height);
            Func<int, int> scale = v => (int)Math.Round(v * titleHeight / 44d);
            if (bar.Notice == null)
            {
                bar.Visible = false;
                return;
            }
            int rowHeight = scale(36);
            int width = _titleBar.Width;
            int margin = scale(16);
            int reserve = _titleBar.RightReserveWidth() + scale(8);
            int center = width / 2;
            // Half the room that fits on both sides of the centre. With width 1000, a 44 px bar
            // and a right reserve of 200+8, this is min(500-16, 1000-208-500) = 292, so the span
            // is at most 584.
            int halfRoom = Math.Min(center - margin, width - reserve - center);
            int span = Math.Min(scale(NoticeMaxWidth), halfRoom * 2);
            int left;
            int w;
            // По центру заголовка, если помещается; иначе от левого поля.
            if (span >= scale(220))
            {
                w = bar.PreferredWidth(span, rowHeight);
                left = center - w / 2;
            }
            else
            {
                int room = Math.Min(scale(NoticeMaxWidth), width - reserve - margin);
                w = bar.PreferredWidth(room, rowHeight);
                left = margin;
            }
            // Below the scaled 220 px minimum, the banner is hidden rather than squeezed.
            if (w < scale(220))
            {
                bar.Visible = false;
                return;
            }
            // Centred vertically: a 45 px row in a 55 px bar gets Top = 5.
            bar.Bounds = new Rectangle(left, (titleHeight - rowHeight) / 2, w, rowHeight);
            bar.Visible = true;
        }

        /// <summary>
        /// Ignored while any broadcast dialog is open. The flag is cleared in finally, so an
        /// exception from ShowDialog cannot leave later prompts blocked.
        /// </summary>
        private void OnBroadcastBarDetails()
        {
            BroadcastNotice notice = _broadcastBar == null ? null : _broadcastBar.Notice;
            if (notice == null || _broadcastDialogOpen)
            {
                return;
            }
            NoteUiClick("home_notice_details", "home", new Dictionary<string, string> { { "kind", "broadcast" } });
            bool usable = BroadcastButtonUsable(notice);
            bool pressed;
            using (BroadcastForm dialog = BroadcastForm.Details(notice, usable))
            {
                _broadcastDialogOpen = true;
                try
                {
                    dialog.ShowDialog(this);
                }
                finally
                {
                    _broadcastDialogOpen = false;
                }
                // ActionPressed is read before the dialog is disposed, and the action runs only
                // after the dialog has closed.
                pressed = dialog.ActionPressed;
            }
            if (pressed)
            {
                RunBroadcastAction(notice, "home");
            }
        }

        private void OnBroadcastBarAction()
        {
            BroadcastNotice notice = _broadcastBar == null ? null : _broadcastBar.Notice;
            if (notice != null)
            {
                RunBroadcastAction(notice, "home");
            }
        }

        /// <summary>
        /// HideBanner reports whether anything changed, and only a change is logged and persisted.
        /// The bar is always updated afterwards, so the next eligible notice can take the slot.
        /// </summary>
        private void OnBroadcastBarDismiss()
        {
            BroadcastNotice notice = _broadcastBar == null ? null : _broadcastBar.Notice;
            if (notice == null)
            {
                return;
            }
            if (Broadcasts.Ledger.HideBanner(notice.Id))
            {
                AppLog.Write("broadcast_banner скрыта id=" + notice.Id);
                PersistBroadcasts();
            }
            UpdateBroadcastBar();
        }

        /// <summary>
        /// Two-phase prompt. A cheap decision filters out calls with nothing to show, and
        /// _broadcastPromptQueued merges repeated calls into one posted callback. The callback
        /// decides again because the desk or offer state may have changed since it was queued.
        /// </summary>
        private void MaybePromptBroadcast()
        {
            if (_demo || IsDisposed || !IsHandleCreated || _broadcastPromptQueued || _broadcastDialogOpen || !_broadcastsLoaded)
            {
                return;
            }
            // Дешёвое предварительное решение: показывать нечего – в очередь не ставим.
            if (DecideBroadcastModal() == null)
            {
                return;
            }
            _broadcastPromptQueued = true;
            OnUi(delegate
            {
                _broadcastPromptQueued = false;
                BroadcastNotice n = DecideBroadcastModal();
                if (n != null)
                {
                    ShowBroadcastModal(n);
                }
            });
        }

        /// <summary>
        /// Maps the desk's verdict to a notice to show, or null. ModalAwaitsOffer is read before
        /// DecideModal, so the "waits for /offer" line is logged only when the flag was not already
        /// set on entry.
        /// </summary>
        private BroadcastNotice DecideBroadcastModal()
        {
            BroadcastDesk d = Broadcasts;
            bool waitedOffer = d.ModalAwaitsOffer;
            BroadcastModalDecision verdict = d.DecideModal(DateTime.UtcNow, BroadcastPromoOn(), _startupOfferSettled);
            switch (verdict.Verdict)
            {
                case BroadcastModalVerdict.Show:
                    return verdict.Notice;
                case BroadcastModalVerdict.HeldByOffer:
                    // Ровно раз на рассылку и запуск.
                    if (_broadcastAfterOfferLogged.Add(verdict.Notice.Id))
                    {
                        AppLog.Write("broadcast_modal придержано id=" + verdict.Notice.Id +
                                     " — экран акции " + verdict.Notice.OfferCampaignId + " в этом запуске уже был");
                    }
                    return null;
                case BroadcastModalVerdict.AwaitOffer:
                    if (!waitedOffer)
                    {
                        AppLog.Write("broadcast_modal ждёт /offer id=" + verdict.Notice.Id +
                                     " (кампания " + verdict.Notice.OfferCampaignId + ")");
                    }
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only the auth, notices and location routes allow a modal on top. The caller passes the
        /// negated result as a blocker.
        /// </summary>
        private bool BroadcastRouteOnTop()
        {
            string route = _nav.Current;
            return string.Equals(route, "auth", StringComparison.Ordinal)
                   || string.Equals(route, "notices", StringComparison.Ordinal)
                   || string.Equals(route, "location", StringComparison.Ordinal);
        }

        /// <summary>
        /// True only while connecting on a machine where the TUN adapter has never been seen. A
        /// failure reading settings counts as not first connect.
        /// </summary>
        private bool BroadcastFirstConnect()
        {
            if (_state != ConnectionState.Connecting)
            {
                return false;
            }
            try
            {
                return !AppSettings.TunAdapterSeen;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a short reason why a modal cannot appear now, or null when it can. The desk-side
        /// rules live in BroadcastPick.ModalBlocker, and the window check is added afterwards.
        /// </summary>
        private string BroadcastModalBlockerNow()
        {
            string blocker = BroadcastPick.ModalBlocker(
                _broadcastDialogOpen || TopmostDialog() != null, _installGuard.InFlight, _offerFormOpen,
                false, HasOutstandingPayment, _paymentForm != null, BroadcastFirstConnect(), !BroadcastRouteOnTop());
            // Окно не видно – не всплываем из трея.
            if (blocker == null && (!Visible || WindowState == FormWindowState.Minimized))
            {
                blocker = "hidden";
            }
            return blocker;
        }

        /// <summary>
        /// A blocked modal is dropped for now, not queued. The decline is logged once per id and
        /// blocker pair, for example "12:hidden" and later "12:auth" are separate lines.
        /// </summary>
        private void ShowBroadcastModal(BroadcastNotice n)
        {
            string blocker = BroadcastModalBlockerNow();
            if (blocker != null)
            {
                if (_broadcastDeclineLogged.Add(n.Id + ":" + blocker))
                {
                    AppLog.Write("broadcast_modal отложено id=" + n.Id + " reason=" + blocker);
                }
                return;
            }
            BroadcastDesk d = Broadcasts;
            bool offerVisible = BroadcastButtonUsable(n);
            BroadcastForm dialog;
            try
            {
                // Construction failures are logged by exception type only. The modal is then
                // skipped without touching the desk.
                dialog = BroadcastForm.AtLaunch(n, offerVisible);
            }
            catch (Exception ex)
            {
                AppLog.Write("broadcast_modal failed id=" + n.Id + ": " + ex.GetType().Name);
                return;
            }
            bool never, pressed;
            using (dialog)
            {
                _broadcastDialogOpen = true;
                try
                {
                    // The showing is recorded and persisted before ShowDialog blocks, so it is
                    // saved even if the app exits with the dialog open. The banner is updated
                    // first so it reflects the modal state.
                    d.NoteModalShown(n, DateTime.UtcNow);
                    AppLog.Write("broadcast_modal показано id=" + n.Id + " repeat=" + BroadcastWire.Of(n.Repeat));
                    PersistBroadcasts();
                    UpdateBroadcastBar();
                    dialog.ShowDialog(this);
                }
                finally
                {
                    _broadcastDialogOpen = false;
                }
                never = dialog.NeverAgain;
                // A press counts only if the button was usable when the dialog opened.
                pressed = dialog.ActionPressed && offerVisible;
            }
            // NoteModalClosed reports whether stored state changed and, through forgotten, whether
            // the notice was dropped. That flag is sent as never_again in the report.
            if (d.NoteModalClosed(n, never, out bool forgotten))
            {
                PersistBroadcasts();
                RefreshBroadcastViews();
            }
            ReportBroadcast(n, BroadcastDisplay.Modal, forgotten, pressed ? (BroadcastAction?)n.Button.Action : null);
            // The form may have been disposed while the modal was open.
            if (pressed && !IsDisposed)
            {
                RunBroadcastAction(n, "broadcast_modal");
            }
        }

        /// <summary>
        /// Does nothing when the button target is unavailable. Demo mode records the click and log
        /// line but performs no navigation.
        /// </summary>
        private void RunBroadcastAction(BroadcastNotice n, string screen)
        {
            if (n == null || n.Button == null || !BroadcastButtonUsable(n))
            {
                return; // цель недоступна
            }
            BroadcastButton b = n.Button;
            string act = BroadcastWire.Of(b.Action);
            // Телеметрия и лог – и в демо; сам переход – нет.
            NoteUiClick("broadcast_action", screen, new Dictionary<string, string> { { "id", n.Id }, { "action", act } });
            AppLog.Write("broadcast_action id=" + n.Id + " action=" + act + " screen=" + screen);
            if (_demo)
            {
                return;
            }
            switch (b.Action)
            {
                case BroadcastAction.OpenUrl:
                    // Links are opened only if they pass ContentUrl.IsAllowed. OpenOrCopy returns
                    // an empty string or a message that is then shown to the user.
                    if (string.IsNullOrEmpty(b.Url) || !ContentUrl.IsAllowed(b.Url))
                    {
                        AppLog.Write("content_link_blocked slot=broadcast id=" + n.Id);
                        break;
                    }
                    string linkMessage = ContentLinkOpen.OpenOrCopy(b.Url);
                    if (linkMessage.Length > 0)
                    {
                        MessageBox.Show(this, linkMessage, "Cydatra", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    break;
                case BroadcastAction.OpenOffer:
                    if (!string.IsNullOrEmpty(b.CampaignId))
                    {
                        OpenBroadcastOffer(n, b.CampaignId, screen);
                    }
                    break;
                // Remaining actions navigate to a screen. Without a screen, or with a screen not
                // listed here, nothing happens.
                default:
                    if (!b.Screen.HasValue)
                    {
                        break;
                    }
                    switch (b.Screen.Value)
                    {
                        case BroadcastScreen.Plans: OpenAccountScreen(AccountScreen.Plans); break;
                        case BroadcastScreen.Quest: OpenQuest(); break;
                        case BroadcastScreen.Telegram: OpenTelegram(); break;
                        case BroadcastScreen.AddDevice: OpenAddDevice(); break;
                        case BroadcastScreen.Support: OpenAccountScreen(AccountScreen.Support); break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Fetches the current offer off the UI thread. With a token it uses the authenticated
        /// endpoint. While signed out it uses the public endpoint with the stored ETag and then
        /// reads the remembered live offer. Any failure is logged and leaves offer null, which
        /// falls through to the Plans screen.
        /// </summary>
        private void OpenBroadcastOffer(BroadcastNotice n, string campaign, string screen)
        {
            // The account epoch is captured up front, and the UI callback discards the result if
            // the account changed while the request was in flight.
            int epoch = Volatile.Read(ref _accountEpoch);
            ThreadPool.QueueUserWorkItem(delegate
            {
                OfferInfo offer = null;
                try
                {
                    string tok = IsSignedOutBarrierUp() ? null : CachedToken();
                    if (!string.IsNullOrEmpty(tok))
                    {
                        DateTime asked = DateTime.UtcNow;
                        OfferResponse got = _billing.GetOfferResponse(tok);
                        RememberLiveOffer(got, asked);
                        offer = got == null ? null : got.Offer;
                    }
                    else
                    {
                        PublicOfferResponse resp = _billing.GetPublicOfferResponse(
                            _deviceId, SafeOfferInstallId(), CurrentPublicOfferETag());
                        RememberPublicOffer(resp);
                        offer = CurrentLiveOffer();
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("broadcast_offer failed: " + ex.GetType().Name);
                }
                OnUi(delegate
                {
                    if (IsDisposed || epoch != Volatile.Read(ref _accountEpoch))
                    {
                        return;
                    }
                    DateTime now = DateTime.UtcNow;
                    // The promo is shown only if the fetched offer is for the same campaign, its
                    // discount is active now, and that campaign was not already paid. Any mismatch
                    // opens Plans instead.
                    if (offer != null && string.Equals(offer.CampaignId, campaign, StringComparison.Ordinal)
                        && BroadcastDesk.DiscountActive(offer, now) && !OfferPromoPolicy.WasPaid(SafeOfferMarks(), campaign))
                    {
                        NoteUiClick("broadcast_offer", screen, new Dictionary<string, string> { { "id", n.Id } });
                        AppLog.Write("broadcast_offer id=" + n.Id + ": кампания " + campaign + " жива — промо");
                        ShowOfferPromo(offer);
                    }
                    else
                    {
                        AppLog.Write("broadcast_offer id=" + n.Id + ": кампании " + campaign + " нет — Тарифы");
                        OpenAccountScreen(AccountScreen.Plans);
                    }
                });
            });
        }

        /// <summary>
        /// Always writes the log line. Telemetry is sent only outside demo mode and when a
        /// telemetry sink exists.
        /// </summary>
        private void ReportBroadcast(BroadcastNotice n, BroadcastDisplay display, bool neverAgain, BroadcastAction? action)
        {
            AppLog.Write("broadcast_notice id=" + n.Id + " display=" + BroadcastWire.Of(display) + " shown=1 repeat=" +
                         BroadcastWire.Of(n.Repeat) + (neverAgain ? " never_again=1" : string.Empty) +
                         (action.HasValue ? " action=" + BroadcastWire.Of(action.Value) : string.Empty));
            if (_telemetry == null || _demo)
            {
                return;
            }
            _telemetry.Track("broadcast_notice", "info", n.Id, BroadcastEventData(n, display, neverAgain, action), null);
        }

        /// <summary>
        /// Always has id, display, shown=1 and repeat. never_again and action are added only when
        /// set, so a plain banner report has exactly four keys.
        /// </summary>
        internal static Dictionary<string, string> BroadcastEventData(BroadcastNotice n, BroadcastDisplay display, bool neverAgain, BroadcastAction? action)
        {
            Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "id", n.Id },
                { "display", BroadcastWire.Of(display) },
                { "shown", "1" },
                { "repeat", BroadcastWire.Of(n.Repeat) }
            };
            if (neverAgain)
            {
                data["never_again"] = "1";
            }
            if (action.HasValue)
            {
                data["action"] = BroadcastWire.Of(action.Value);
            }
            return data;
        }

        /// <summary>
        /// Drops the desk and clears the card signature so the next card sync rebuilds from
        /// scratch. "broadcast-offer" previews an offer notice, while "broadcast" and
        /// "broadcast-update" both preview a service notice. Any other mode leaves no notices
        /// applied.
        /// </summary>
        private void ApplyBroadcastPreview(string mode)
        {
            _broadcastDesk = null;
            _broadcastCardsSignature = string.Empty;
            if (mode == "broadcast" || mode == "broadcast-offer" || mode == "broadcast-update")
            {
                BroadcastNotice n = mode == "broadcast-offer"
                    ? BroadcastView.PreviewOffer()
                    : BroadcastView.PreviewService();
                Broadcasts.Apply(new List<BroadcastNotice> { n }, true, DateTime.UtcNow, null);
            }
            UpdateBroadcastBar();
        }

        /// <summary>
        /// Outside demo mode, presence is seeded from the remembered setting before the tab is
        /// evaluated, so the tab can be decided without a fresh detection.
        /// </summary>
        private void InitTelegramTab()
        {
            if (!_demo)
            {
                _tgPresence = TelegramPresence.FromRemembered(AppSettings.TelegramSeen);
            }
            ReadTelegramTab();
        }

        /// <summary>
        /// The tab needs a content doc with at least one block.
        /// </summary>
        internal static bool TelegramTabVisible(ContentDoc doc)
        {
            return doc != null && doc.Blocks != null && doc.Blocks.Count > 0;
        }

        /// <summary>
        /// Only a definite false hides the tab. null (unknown) leaves the decision to the doc
        /// alone.
        /// </summary>
        internal static bool TelegramTabVisible(ContentDoc doc, bool? telegramPresent)
        {
            return telegramPresent != false && TelegramTabVisible(doc);
        }

        /// <summary>
        /// null presence gives null (unknown). Installed gives true. Not installed hides the tab
        /// (false) unless the section is open, where null keeps it visible while the user is inside
        /// it.
        /// </summary>
        internal static bool? TelegramMenuVerdict(TelegramPresence presence, bool sectionOpen)
        {
            if (presence == null)
            {
                return null;
            }
            if (presence.Installed)
            {
                return true;
            }
            if (!sectionOpen)
            {
                return false;
            }
            return null;
        }

        /// <summary>
        /// Returns the presence to adopt, or null for no change. A missing fresh result changes
        /// nothing, a first result is adopted, and afterwards only a move from not installed to
        /// installed is adopted. For example, installed then missing keeps installed.
        /// </summary>
        internal static TelegramPresence NextTelegramPresence(TelegramPresence session, TelegramPresence fresh)
        {
            if (fresh == null)
            {
                return null;
            }
            if (session == null)
            {
                return fresh;
            }
            if (!fresh.Installed || session.Installed)
            {
                return null;
            }
            return fresh;
        }

        /// <summary>
        /// Demo mode returns a preview presence and touches no state. The session value changes
        /// only as NextTelegramPresence allows, but the fresh result is what is returned and
        /// remembered.
        /// </summary>
        private TelegramPresence QueryTelegramPresence()
        {
            if (_demo)
            {
                return TelegramPresence.ForPreview();
            }
            TelegramPresence fresh = TelegramPresence.Detect();
            TelegramPresence next = NextTelegramPresence(_tgPresence, fresh);
            if (next != null)
            {
                bool hadPresence = _tgPresence != null;
                _tgPresence = next;
                AppLog.Write(TelegramPresence.LogLine(next, hadPresence));
            }
            RememberTelegramPresence(fresh);
            return fresh;
        }

        private static void RememberTelegramPresence(TelegramPresence presence)
        {
            if (presence != null)
            {
                AppSettings.TelegramSeen = TelegramPresence.SourceWord(presence.Source);
            }
        }

        /// <summary>
        /// Stops checking once Telegram is known to be installed. A first detection, or a later one
        /// that finds Telegram installed, is adopted, remembered, and re-applied to the tab and
        /// side nav.
        /// </summary>
        private void RecheckTelegramPresence()
        {
            if (_demo || (_tgPresence != null && _tgPresence.Installed))
            {
                return;
            }
            TelegramPresence fresh = TelegramPresence.Detect();
            bool first = _tgPresence == null;
            if (!first && !fresh.Installed)
            {
                return;
            }
            _tgPresence = fresh;
            AppLog.Write(TelegramPresence.LogLine(fresh, !first));
            RememberTelegramPresence(fresh);
            ReadTelegramTab();
            UpdateSideNav();
        }

        /// <summary>
        /// Returns the first candidate whose measured width fits: the full title, then shorter
        /// labels. If none fits, the shortest label is returned anyway, so the result is never
        /// empty.
        /// </summary>
        internal static string FitTelegramMenuTitle(string title, Func<string, int> measure, int available)
        {
            string[] candidates =
            {
                TelegramProxyForm.TitleOf(new ContentDoc { Title = title }),
                "Прокси TG",
                "TG"
            };
            foreach (string candidate in candidates)
            {
                if (measure(candidate) <= available)
                {
                    return candidate;
                }
            }
            return candidates[candidates.Length - 1];
        }

        /// <summary>
        /// An open Telegram section counts as open for the verdict, which keeps the tab shown while
        /// the user is on it.
        /// </summary>
        private void ReadTelegramTab()
        {
            ContentDoc doc = _contentStore == null ? null : _contentStore.Doc("tg");
            _tgTab = TelegramTabVisible(doc, TelegramMenuVerdict(_tgPresence, _tgForm != null));
            _tgTabTitle = doc == null ? null : doc.Title;
        }

        /// <summary>
        /// Text is measured single-line without padding, and NoPrefix keeps an ampersand from being
        /// read as a mnemonic. Available room is at least 1 px.
        /// </summary>
        private string TelegramMenuLabel()
        {
            int room = _sideNav == null ? 0 : _sideNav.LabelRoomPx(false);
            Font font = SideNav.LabelFont(_sideNav != null && _sideNav.Narrow, true);
            return FitTelegramMenuTitle(_tgTabTitle,
                text => TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width,
                Math.Max(1, room));
        }

        /// <summary>
        /// If the doc change hides the tab while the section is open, the section is closed.
        /// Otherwise it reloads its content.
        /// </summary>
        private void OnTelegramContentChanged()
        {
            bool wasVisible = _tgTab;
            ReadTelegramTab();
            UpdateSideNav();
            if (wasVisible != _tgTab)
            {
                AppLog.Write("action_row_relayout reason=doc");
            }
            if (_tgForm == null || _tgForm.IsDisposed)
            {
                return;
            }
            if (_tgTab)
            {
                _tgForm.ContentUpdated();
            }
            else
            {
                _tgForm.Close();
            }
        }

        /// <summary>
        /// Entry requires a visible tab and a successful NavEnter. Presence is detected lazily the
        /// first time the section opens.
        /// </summary>
        private void OpenTelegram()
        {
            if (_demo || !_tgTab || !NavEnter("tg"))
            {
                return;
            }
            if (_tgPresence == null)
            {
                QueryTelegramPresence();
            }
            AttachTelegram();
        }

        /// <summary>
        /// _tgForm is set before the tab is re-read, so the verdict sees the section as open. On
        /// detach it is cleared and the tab re-evaluated, and the side nav is redrawn only when
        /// visibility changed.
        /// </summary>
        private void AttachTelegram()
        {
            TelegramProxyForm form = new TelegramProxyForm(_contentStore);
            form.AddRequested += delegate { OnTelegramAddRequested(); };
            _tgForm = form;
            AttachSection(form, new Action(delegate
            {
                _tgForm = null;
                bool wasVisible = _tgTab;
                ReadTelegramTab();
                if (wasVisible != _tgTab)
                {
                    UpdateSideNav();
                }
            }));
            bool before = _tgTab;
            ReadTelegramTab();
            if (before != _tgTab)
            {
                UpdateSideNav();
            }
            NoteUiScreen("screen_tg");
            _contentStore.RefreshAsync(CachedToken(), false);
        }

        /// <summary>
        /// Order matters: the local forwarder must be up to provide a port, and Telegram must be
        /// installed, before the worker is started. Each early exit shows and tracks its own
        /// result.
        /// </summary>
        private void OnTelegramAddRequested()
        {
            NoteUiClick("tg_add_click", "screen_tg");
            TelegramProxyForm form = _tgForm;
            if (form == null || form.IsDisposed)
            {
                return;
            }
            form.ShowOpening();
            TelegramSocksForwarder forwarder = EnsureTelegramForwarder();
            if (forwarder == null)
            {
                form.ShowResult("listener_down", 0);
                TrackTelegramAdd("listener_down", 0, false, false, false, false, false);
                return;
            }
            int port = forwarder.Port;
            if (!QueryTelegramPresence().Installed)
            {
                form.ShowResult("no_telegram", port);
                TrackTelegramAdd("no_telegram", port, false, false, false, false, false);
                return;
            }
            StartTelegramAddWorker(form, port);
        }

        /// <summary>
        /// If not connected, a signed-out user is shown the sign-in notice while the link is still
        /// opened without waiting. Otherwise a connect is started and the worker waits for the VPN.
        /// </summary>
        private void StartTelegramAddWorker(TelegramProxyForm form, int port)
        {
            bool connectedFirst = false;
            if (_state != ConnectionState.Connected)
            {
                if (IsSignedOutBarrierUp())
                {
                    form.ShowSignInNeeded(port);
                }
                else
                {
                    connectedFirst = true;
                    form.ShowConnecting();
                    BeginConnect("auto", true);
                }
            }
            bool waitForVpn = connectedFirst;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Blocks on the pool thread. If the Telegram screen was closed or replaced
                // meanwhile, the attempt is dropped and logged.
                bool vpnConnected = WaitForTelegramVpn(waitForVpn);
                if (!ReferenceEquals(_tgForm, form))
                {
                    AppLog.Write("tg_proxy_add_dropped reason=screen_gone connected_first=" + (connectedFirst ? "1" : "0") +
                                 " vpn_connected=" + (vpnConnected ? "1" : "0"));
                    return;
                }
                // The proxy link is opened from the worker thread. The result is posted to the UI,
                // and FinishTelegramAdd then runs on the worker, so it may run before the UI
                // update.
                string result = TelegramLinkOpen.Open(TelegramProxyLink.Build(port)) ? "opened" : "open_failed";
                OnUi(delegate
                {
                    if (form.IsDisposed)
                    {
                        return;
                    }
                    form.ShowResult(result, port);
                    if (waitForVpn && !vpnConnected)
                    {
                        form.ShowVpnFailure(LastConnectFailureText());
                    }
                });
                FinishTelegramAdd(result, port, connectedFirst, vpnConnected);
            });
        }
    }
}
