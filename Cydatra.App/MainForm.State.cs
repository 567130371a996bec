using System;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    public sealed partial class MainForm
    {
        // Every worker thread talks to the UI through here; safe during shutdown or after close.
        private void OnUi(MethodInvoker action)
        {
            // Without a live handle the action is silently dropped, not queued for later.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            // The form can close between the check and the call. That race drops the action
            // instead of throwing on a worker thread. The action runs later and asynchronously on
            // the UI thread.
            try { BeginInvoke(action); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        }

        // Trial wording follows the central policy (contract section 5.14): no technical labels or internal ids in the UI.
        // The strip is the single place the account state is shown; the status line stays a connection status.
        private void UpdatePlanStrip()
        {
            // Nothing to do until the strip exists.
            if (_planStrip == null) return;
            _planModel = PlanStripPolicy.For(_account, _accountEmail, IsSignedOutBarrierUp(),
                null, HasSession(), TrialNoticeWasTrial(), TrialOfferAvailable());
            ApplyServiceNoticeToStrip(_planModel);
            _planStrip.Apply(_planModel);
            // E4-E7 have no tile to carry their wording, so the error card keeps it and the strip stays down.
            _stripShown = _state != ConnectionState.Error || MoneyGateInError();
            _planStrip.Visible = _stripShown && PlanStrip.ShowsTile(_planModel);
            // This must follow the model update because the hero reads _planModel.
            ApplyAccountClosedHero();
            UpdateSignInLink();
            LayoutHeroText();
        }

        // The money states own the hero outright: the status line and the question text, never the
        // control. Returns true while the hero is in that state, so the generic paths step aside for their frames.
        // A session that is still attaching keeps its own hero first — the account answer belongs to the next disconnect.
        private bool ApplyAccountClosedHero()
        {
            // Connecting and connected states are never gated, so a session that is attaching
            // keeps its own hero.
            bool gated = _planModel != null && (_state == ConnectionState.Disconnected || MoneyGateInError())
                && (_planModel.Kind == PlanStripKind.E1 || _planModel.Kind == PlanStripKind.E2 || _planModel.Kind == PlanStripKind.E3);
            bool alarm = gated && _planModel.StatusTone == PlanAccent.Critical;
            bool wasGated = _accountClosedHero;
            _accountClosedHero = gated;
            // The alarm is reset whenever the gate is not in effect.
            if (_dial != null) _dial.Alarm = alarm;
            if (!gated)
            {
                // The disconnected text is rewritten only when leaving the gate, so repeated calls
                // don't overwrite other status text.
                if (wasGated && _state == ConnectionState.Disconnected)
                {
                    _statusLabel.Text = "Отключено";
                    _statusLabel.Font = FitHeadline(_statusLabel.Text);
                    _statusLabel.ForeColor = StatusColor(ConnectionState.Disconnected);
                    _errorLabel.Text = string.Empty;
                    _errorLabel.Visible = false;
                    _retryButton.Visible = false;
                    UpdateCounters();
                    UpdateModeLine();
                }
                else if (wasGated && _state == ConnectionState.Error) RestoreErrorCard();
                return false;
            }
            // In a money-gate error the dial shows disconnected, not error.
            if (_dial != null && _state == ConnectionState.Error) _dial.State = UiConnectionState.Disconnected;
            string title = PlanStripPolicy.GateTitle(_planModel) ?? string.Empty;
            _statusLabel.Text = title;
            _statusLabel.Font = FitHeadline(title);
            _statusLabel.ForeColor = alarm ? Brand.Danger : StatusColor(ConnectionState.Disconnected);
            _errorLabel.Text = _planModel.Subtitle ?? string.Empty;
            _errorLabel.ForeColor = Brand.TextMuted;
            _errorLabel.Visible = _errorLabel.Text.Length > 0;
            _retryButton.Visible = false;
            _countersLabel.Visible = false;
            _timerLabel.Visible = false;
            _modeLabel.Visible = false;
            return true;
        }

        // The bordered error surface is the backend-step home; every specialized E3 card (device limit, fix hints, the duplicate subscription)
        // keeps its own wording and its return button, so only the plain E3 carries a backend step here.
        private bool MoneyGateInError()
        {
            return _state == ConnectionState.Error && _errorNeedsSubscription && !_errorDeviceLimit && !_errorSupport && _errorFix == null
                && _planModel != null && (_planModel.Kind == PlanStripKind.E1 || _planModel.Kind == PlanStripKind.E2 || _planModel.Kind == PlanStripKind.E3);
        }

        // The blocking gate's title and subtitle, exactly as BeginConnect staged them.
        private void RestoreErrorCard()
        {
            if (_dial != null) _dial.State = UiConnectionState.Error;
            // A null or empty headline falls back to the generic failure text.
            string headline = string.IsNullOrEmpty(_errorHeadline) ? "Не удалось подключиться" : _errorHeadline;
            _statusLabel.Text = headline;
            _statusLabel.Font = FitHeadline(headline);
            _statusLabel.ForeColor = Brand.Danger;
            _errorLabel.Text = _errorCardText ?? string.Empty;
            _errorLabel.ForeColor = Brand.Danger;
            _errorLabel.Visible = _errorLabel.Text.Length > 0;
            _retryButton.Visible = true;
            SizeRetryButton();
        }

        // The retry button sizes to its own label so no language clips it or pushes the text out of the card.
        private void SizeRetryButton()
        {
            // The width is at least S(RetryButtonWidth), otherwise the single-line text width plus
            // S(16) on each side. A 100-px label with S(16) at 16 gives 132.
            int measured = Math.Max(S(RetryButtonWidth),
                TextRenderer.MeasureText(_retryButton.Text, _retryButton.Font,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + S(16) * 2);
            // The button is centred in the hero card with integer division. A button wider than
            // the card gets a negative left edge.
            _retryButton.SetBounds((_heroCard.Width - measured) / 2, _retryButton.Top, measured, _retryButton.Height);
        }

        // True only for a real device session. Demo, mock and unsigned previews have no account to report,
        // so the strip keeps its long-standing "no trial info" look there instead of parking a letter badge.
        private bool HasSession()
        {
            return !_demo && !string.IsNullOrEmpty(CachedToken());
        }

        // The strip now carries the account state, so the footer link only appears when there is no account in it.
        private void UpdateSignInLink()
        {
            UpdateSideNav();
        }

        private static string ReadAccountEmail()
        {
            try
            {
                // A read failure and an empty value both come back as null, so callers only need
                // to test for null.
                string value = AppSettings.AccountEmail;
                return string.IsNullOrEmpty(value) ? null : value;
            }
            catch (Exception) { return null; }
        }

        // Day-count agreement for the Russian wording: 1 день / 2 дня / 5 дней.
        internal static string DaysText(int days)
        {
            // Delegates so the strip and this form share one agreement rule.
            return PlanStripTexts.DaysText(days);
        }
    }
}
