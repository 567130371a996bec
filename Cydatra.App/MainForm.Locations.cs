/*
 * Drives the country-location part of the main window's hero card. It lays out the dial, status,
 * country button, notice, error line and auto button. It reacts to connection and network changes,
 * and it runs the background work: catalog fetches, ping measurements, subscription probes, ping
 * reports and country requests. Each piece of background work runs on the thread pool and comes
 * back through OnUi. On the UI thread its busy flag (_locProbeBusy, _locCatalogFetching,
 * _locPingBusy) is cleared, so only one of each kind is in flight at a time. Most paths that
 * change the model clear _locButtonSignature and call UpdateModeLine or PushLocationPicker, so the
 * button and any open picker are rebuilt from _loc.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using Cydatra.Core;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    public sealed partial class MainForm : System.Windows.Forms.Form, System.Windows.Forms.IMessageFilter
    {
        /// <summary>
        /// Раскладка строки локации: круг, статус и кнопка выбора страны. При
        /// открытой плашке кнопка уступает ей место.
        /// </summary>

        private int LayoutLocationRow()
        {
            // Until all three controls exist nothing is laid out, and the caller gets a shift of
            // 0.
            if (_locButton == null || _dial == null || _statusLabel == null)
                return 0;
            // The button gives way only while the location feature is visible and
            // LocationButtonYields decides the grid, the strip and the currently shown notice
            // block leave it no room.
            bool yield = _loc.Visible && LocationButtonYields(_grid,
                _stripShown, ShownNoticeBlock());
            // The yield state is logged only when it flips, so repeated layout passes do not
            // repeat the entry; demo mode skips the log.
            if (yield != _locButtonYielded)
            {
                _locButtonYielded = yield;
                if (!_demo)
                    AppLog.Write("location_button " +
                        (yield ? "уступила плашке" : "вернулась"));
            }
            // The button band stays reserved whenever the feature is visible, even while the
            // button itself yields, so the dial and text do not jump when the notice appears or
            // goes away.
            bool buttonShown = _loc.Visible && !yield;
            bool buttonBand = _loc.Visible;
            // At most one of locGive and locGrow is non-zero: the dial shrinks by locGive to make
            // room for the band, or grows by locGrow when there is no band.
            int locGive = buttonBand ? LocationDialGive(_grid) : 0;
            int locGrow = buttonBand ? 0 : LocationDialGrow(_grid);
            int dialDrop = DialDrop(_grid, buttonBand);
            // Example: DialSize 200 with the band and locGive 20 gives a 180 design-px dial,
            // centred by (HeroCardWidth - 180) / 2 before S scales it.
            int diameter = _grid.DialSize - locGive + locGrow;
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(
                S((HeroCardWidth - diameter) / 2),
                S(HeroDialTop + dialDrop),
                S(diameter), S(diameter));
            // Bounds and Top are assigned only when they differ, so a layout pass with unchanged
            // values leaves the controls alone.
            if (_dial.Bounds != rect)
                _dial.Bounds = rect;
            // The status label moves by the same give, grow and drop as the dial, keeping its
            // distance below the dial in every case.
            int statusTop = S(_grid.StatusTop - locGive + locGrow + dialDrop);
            if (_statusLabel.Top != statusTop)
                _statusLabel.Top = statusTop;

            // The return value is the design-px shift for content below the row: locGrow +
            // dialDrop without a band, dialDrop - locGive when the band is reserved but empty, and
            // LocationTextShift + dialDrop with the button shown.
            _locButton.Visible = buttonShown;
            if (!buttonBand)
                return locGrow + dialDrop;
            if (!buttonShown)
                return dialDrop - locGive;
            // The view is refreshed before the width is measured, because the preferred width
            // depends on the text the view puts on the button.
            ApplyLocationButtonView();
            int locButtonHeight = S(36);
            // PreferredWidthFor takes the height in device pixels (36 design px scaled). Its
            // result is converted back to layout units and then capped at HeroTextWidth, so a long
            // label cannot grow past the text column.
            int contentWidth = Cydatra.App.Ui.Dpi.ToLayout(this,
                _locButton.PreferredWidthFor(Cydatra.App.Ui.Dpi.Scale(
                    this, 36)));
            int locButtonWidth = Math.Min(S(HeroTextWidth), contentWidth);
            // The button is centred in the card and placed at LocationButtonTop, moved down by the
            // same dialDrop as the dial.
            System.Drawing.Rectangle locRect = new System.Drawing.Rectangle(
                (S(HeroCardWidth) - locButtonWidth) / 2,
                S(LocationButtonTop(_grid) + dialDrop),
                locButtonWidth, locButtonHeight);
            if (_locButton.Bounds != locRect)
                _locButton.Bounds = locRect;
            return LocationTextShift(_grid) + dialDrop;
        }

        /// <summary>
        /// Насколько опускается круг (дизайн-px, &gt;=0): половина свободного
        /// воздуха карточки.
        /// </summary>
        internal static int DialDrop(MainForm.Grid grid, bool buttonBand)
        {
            // Example: Air 10 with the band gives 10 / 2 = 5. Without the band and
            // LocationDialGrow 20, it gives (10 + 44 - 20) / 2 = 17. A negative sum is clamped to
            // 0 before halving.
            int reclaimed = grid.Air
                          + (buttonBand ? 0 : 44 - LocationDialGrow(grid));
            return Math.Max(0, reclaimed) / 2;
        }

        private void ApplyLocationButtonView()
        {
            // The view depends on the connection state, the active host and the latest ping round,
            // so it is rebuilt from the model on every call.
            LocationButtonView view = _loc.Button(
                _state == ConnectionState.Connected,
                _state == ConnectionState.Connecting,
                LocationActiveHost(), _locPings);
            // The signature joins flag, label, ms and switching flag, for example "-|<label>|42|0"
            // for no flag, 42 ms and no switch. The view is reassigned only when that string
            // changes; setting _locButtonSignature to null forces the next call to reassign.
            string signature = (view.FlagCode ?? "-") + "|" + view.Label +
                "|" + (view.Ms.HasValue
                    ? view.Ms.Value.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                    : "-") + "|" + (view.Switching ? "1" : "0");
            if (signature == _locButtonSignature)
                return;
            _locButtonSignature = signature;
            _locButton.View = view;
        }

        /// <summary>
        /// Текст кнопки выбора так, как он нарисован; без кнопки — null.
        /// </summary>
        internal string LocationButtonText
        {
            get
            {
                // Null when there is no button control or the location feature is hidden.
                if (_locButton == null || !_loc.Visible)
                    return null;
                // The view is applied here too, so the returned text matches the current state
                // even if no layout pass has run since the last change.
                ApplyLocationButtonView();
                return _locButton.DisplayText;
            }
        }

        /// <summary>
        /// Host lookup order: the active profile while connected; otherwise, if the loaded profiles
        /// belong to the current choice wire, the active profile or else the first profile;
        /// otherwise the seed host, but only when it was seeded for the same wire; else null.
        /// </summary>
        private string LocationActiveHost()
        {
            VlessLink active = _activeProfile;
            if (_state == ConnectionState.Connected && active != null)
                return active.Host;
            string wire = _loc.ChoiceWire;
            IList<VlessLink> profiles = _profiles;
            // This is plain string equality, so two null wires also count as a match.
            if (_profilesLocation == wire)
            {
                if (active != null)
                    return active.Host;
                if (profiles != null && profiles.Count > 0)
                    return profiles[0].Host;
            }
            if (_locSeedWire != wire)
                return null;
            return _locSeedHost;
        }

        private bool LocationAutoWanted()
        {
            // The auto option is offered only in the Error state with an explicit country choice,
            // and only when no other error path applies: subscription, device limit, support, or a
            // tunnel fix other than None.
            return _state == ConnectionState.Error && !_accountClosedHero &&
                _loc.Choice != null && !_errorNeedsSubscription &&
                !_errorDeviceLimit && !_errorSupport &&
                (_errorFix == null || _errorFix.Fix == TunnelFixKind.None);
        }

        private void LayoutLocationAutoButton(int designTop)
        {
            // designTop is in design pixels and is scaled with S before use.
            if (_locAutoButton == null)
                return;
            bool wanted = LocationAutoWanted();
            _locAutoButton.Visible = wanted;
            // With no auto button the retry button is centred on its own, using the card's actual
            // pixel width.
            if (!wanted)
            {
                // Без пункта кнопка Повторить стоит одна — по центру карточки.
                if (_retryButton != null && _heroCard != null)
                    _retryButton.Left = (_heroCard.Width - _retryButton.Width) / 2;
                return;
            }
            // The label is measured in device pixels on one line with no prefix handling or
            // padding; the unbounded size keeps the measurement from wrapping.
            int textWidth = System.Windows.Forms.TextRenderer.MeasureText(
                LocationConnectAuto, _locAutoButton.Font,
                new System.Drawing.Size(int.MaxValue, int.MaxValue),
                System.Windows.Forms.TextFormatFlags.NoPrefix |
                    System.Windows.Forms.TextFormatFlags.SingleLine |
                    System.Windows.Forms.TextFormatFlags.NoPadding).Width;
            // Ширина по тексту + 24 с каждого края.
            int locWidth = Cydatra.App.Ui.Dpi.ToLayout(this, textWidth) +
                S(24) * 2;
            int gap = S(8);
            int pairWidth = _retryButton.Width + gap + locWidth;
            // Пара кнопок — по центру карточки.
            int pairLeft = Math.Max(0, (S(HeroCardWidth) - pairWidth) / 2);
            _retryButton.Left = pairLeft;
            // The auto button sits one gap to the right of retry and takes retry's height, so the
            // two form one row.
            _locAutoButton.SetBounds(pairLeft + _retryButton.Width + gap, S(designTop),
                locWidth, _retryButton.Height);
        }

        /// <summary>
        /// Верх плашки внутри области: по центру, но не выше верха текста.
        /// </summary>
        private static int NoticeTopIn(int textTop, int region, int block)
        {
            // Example: textTop 100, region 80, block 50 gives 100 + 15 = 115. With block 90 the
            // half-difference is negative, it is clamped to 0, and the top stays at 100.
            return textTop + Math.Max(0, (region - block) / 2);
        }

        private bool LocationNoticeWanted()
        {
            // There is no notice on the closed-account hero, and none without a notice control.
            if (_locNotice == null || _accountClosedHero)
                return false;
            bool connected = _state == ConnectionState.Connected;
            // Only the Connected and Disconnected states can carry a notice; transitions and Error
            // never do.
            if (!connected && _state != ConnectionState.Disconnected)
                return false;
            return _loc.NoticeFor(connected) != null;
        }

        /// <summary>
        /// Показывает плашку о подмене или сбросе страны, если она помещается на
        /// карточке.
        /// </summary>
        /// <param name="modeLineWarns">Строка режима предупреждает — плашка
        /// оставляет её на месте.</param>
        private void ApplyLocationNotice(bool modeLineWarns)
        {
            // The notice is hidden first, so one that is no longer wanted or no longer fits
            // disappears even when nothing new is shown.
            HideLocationNotice();
            if (!LocationNoticeWanted())
                return;
            bool connected = _state == ConnectionState.Connected;
            // When disconnected, or when the mode line is warning, the notice is laid out to leave
            // the mode line in place. That choice changes the block size checked for fit and is
            // handed on as keepsLine.
            bool installing = !connected || modeLineWarns;
            if (!LocationNoticeFits(_grid, LocationNoticeBlock(installing)))
                return;
            ShowLocationNotice(installing);
        }

        private void ShowLocationNotice(bool keepsLine)
        {
            // The notice is read again from the model; if it has gone since the check, everything
            // is hidden and the shown flags are reset.
            LocationNotice notice = _loc.NoticeFor(
                _state == ConnectionState.Connected);
            if (notice == null)
            {
                HideLocationNotice();
                return;
            }
            string name = LocationName(notice.Code);
            _locNotice.Tone = Cydatra.App.Ui.HeroNoticeTone.Info;
            // Dropped and fallback notices use different title formats and hints; the country name
            // is put into the format with the invariant culture.
            _locNotice.Text = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                notice.Dropped ? LocationDroppedTitleFormat : LocationFallbackTitleFormat,
                name);
            _locNotice.Hint = notice.Dropped
                ? LocationDroppedHint : LocationFallbackHint;
            _locNotice.HintSecond = notice.Dropped
                ? LocationDroppedHintSecond : LocationFallbackHintSecond;
            // These flags feed LocationNoticeShown and LocationNoticeKeepsModeLine;
            // HideLocationNotice resets both.
            _locNoticeShown = true;
            _locNoticeKeepsModeLine = keepsLine;
            _locNotice.Visible = true;
            // The timer label is always hidden behind the notice. The mode label is cleared,
            // hidden and loses its tooltip only when the notice takes its place.
            _timerLabel.Visible = false;
            if (!keepsLine)
            {
                _modeLabel.Text = string.Empty;
                _modeLabel.Visible = false;
                _modeLabel.Cursor = System.Windows.Forms.Cursors.Default;
            }
            if (_modeLineTip != null)
            {
                if (!keepsLine)
                    _modeLineTip.SetToolTip(_modeLabel, string.Empty);
                _modeLineTip.SetToolTip(_locNotice, "Нажмите, чтобы скрыть");
            }
        }

        private void HideLocationNotice()
        {
            // Both flags are cleared even when the control is null, so the properties never report
            // a notice that cannot be shown.
            _locNoticeShown = false;
            _locNoticeKeepsModeLine = false;
            if (_locNotice != null)
                _locNotice.Visible = false;
        }

        internal bool LocationNoticeShown
        {
            get { return _locNoticeShown; }
        }

        /// <summary>Кнопка выбора видна и не уступила место плашке.</summary>
        internal bool LocationButtonShown
        {
            get
            {
                // Reads the yield state stored by the last LayoutLocationRow, not a fresh
                // computation.
                return _locButton != null && _loc.Visible &&
                    !_locButtonYielded;
            }
        }

        /// <summary>Плашка показана и оставляет строку режима на месте.</summary>
        internal bool LocationNoticeKeepsModeLine
        {
            get { return _locNoticeShown && _locNoticeKeepsModeLine; }
        }

        /// <summary>
        /// Строка «страна не отвечает» под ошибкой. Возвращает занятую высоту.
        /// </summary>
        private int LayoutLocationErrorLine(int designTop)
        {
            // The return value is the design height used: 26 when the line is shown, otherwise 0.
            // LocationErrorLineHeight must give the same answer without touching the control.
            if (_locErrorLine == null)
                return 0;
            bool wanted = LocationAutoWanted();
            _locErrorLine.Visible = wanted;
            if (!wanted)
                return 0;
            // The line names the chosen country, so it only makes sense while LocationAutoWanted
            // holds, and that requires a non-null choice.
            _locErrorLine.Text = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                LocationNotAnsweringFormat, LocationName(_loc.Choice));
            _locErrorLine.Top = S(designTop);
            return 26;
        }

        /// <summary>Текст строки выбора сейчас — для логов и тестов; без строки — null.</summary>
        internal string LocationErrorLineText
        {
            get
            {
                // Null whenever the line would not be shown, even if the control still holds older
                // text.
                if (!LocationAutoWanted() || _locErrorLine == null)
                    return null;
                return _locErrorLine.Text;
            }
        }

        /// <summary>Занимает ли строка выбора место на карточке сейчас — без отрисовки.</summary>
        private int LocationErrorLineHeight()
        {
            // Mirrors LayoutLocationErrorLine for measuring passes, without changing visibility or
            // text.
            if (_locErrorLine == null || !LocationAutoWanted())
                return 0;
            return 26;
        }

        private void DismissLocationNotice()
        {
            // The model forgets the notice, and UpdateModeLine then rebuilds the hero text without
            // it.
            _loc.DismissNotice();
            AppLog.Write("location notice dismissed");
            UpdateModeLine();
        }

        /// <summary>Название кода: каталог, иначе страновой словарь, иначе сырой код.</summary>
        private string LocationName(string code)
        {
            // Example: a code missing from the catalog and from the country dictionary comes back
            // upper-cased, such as "xx" giving "XX"; a null code gives an empty string.
            ServerLocation placed = _loc.Catalog.ByCode(code);
            if (placed != null)
                return placed.NameRu;
            string country = LocationCountryNames.NameOf(code);
            return country ?? (code ?? string.Empty).ToUpperInvariant();
        }

        private void OnLocationStateChanged(ConnectionState state)
        {
            // Any state other than Connected hides the notice. On Disconnected, a mode-line
            // refresh is queued when the model has a notice for the disconnected case, so it can
            // appear there.
            if (state != ConnectionState.Connected)
            {
                HideLocationNotice();
                if (state == ConnectionState.Disconnected &&
                    _loc.NoticeFor(false) != null)
                    OnUi(UpdateModeLine);
            }
            // When a session ends, the model is told and any pending fallback retry timer is
            // stopped; nothing else runs for these states.
            if (state == ConnectionState.Disconnected ||
                state == ConnectionState.Error)
            {
                _loc.ConnectionEnded();
                CancelLocationFallbackRetry();
                return;
            }
            // The rest handles only Connected outside demo mode.
            if (state != ConnectionState.Connected || _demo)
                return;
            // A pending reconnect is consumed once. The reconnect is queued through OnUi and runs
            // only if the state is still Connected by then.
            if (_loc.ConsumeReconnectOnConnected())
            {
                AppLog.Write("location: доводим смену страны переподключением (" +
                    _loc.ChoiceWire + ")");
                OnUi(delegate
                {
                    if (_state == ConnectionState.Connected)
                        BeginConnect();
                });
                return;
            }
            // Pings are rescheduled after connecting only when none were accepted yet, or when the
            // network generation moved since the accepted round.
            bool changedWhileAway =
                _locPings == null || _locPingsNetworkGen != _locNetworkGen;
            if (changedWhileAway && _loc.Catalog.HasNodes)
                ScheduleLocationPing("подключение");
        }

        /// <summary>
        /// Замер через несколько секунд после события, а не в момент его.
        /// </summary>
        private void ScheduleLocationPing(string source)
        {
            // One settle timer is reused. Each call restarts the 5-second wait and replaces the
            // source, so a burst of events gives one measurement labelled with the last source.
            if (_demo || _shutdownStarted)
                return;
            if (_locPingSettleTimer == null)
            {
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 5 * 1000;
                timer.Tick += delegate
                {
                    timer.Stop();
                    // The tick stops the timer, making it one-shot, and passes force as true to
                    // MeasureLocationPings, which hands it to PingDue.
                    MeasureLocationPings(_locPingSettleSource ?? "подключение", true);
                };
                _locPingSettleTimer = timer;
            }
            _locPingSettleSource = source;
            _locPingSettleTimer.Stop();
            _locPingSettleTimer.Start();
        }

        private void OnLocationNetworkChanged()
        {
            if (_demo || !_loc.Catalog.HasNodes)
                return;
            // Raising the generation makes an in-flight measurement fail its check in
            // AcceptLocationPings, and it marks the last accepted round as stale for
            // OnLocationStateChanged.
            _locNetworkGen++;
            ScheduleLocationPing("сеть");
        }

        /// <summary>
        /// Выбор страны с кнопки или карты. Повторное нажатие во время смены
        /// выбора запускает пробу подписки.
        /// </summary>
        private void SelectLocation(string code, string source)
        {
            // The state is read before Select, because the model decides from it and the reconnect
            // below depends on having been connected at the moment of the click.
            bool wasConnected = _state == ConnectionState.Connected;
            bool busy = _state == ConnectionState.Connecting;
            string before = _loc.ChoiceWire;
            LocationSelectResult result = _loc.Select(code, wasConnected, busy);
            if (result == LocationSelectResult.Unchanged)
                return;
            // Busy means the same country was chosen again while a switch was under way; instead
            // of another switch, the subscription is probed now.
            if (result == LocationSelectResult.Busy)
            {
                AppLog.Write("location select " + _loc.ChoiceWire +
                    " повторно — пробуем сейчас src=" + source);
                LocationProbe("повтор");
                return;
            }
            // Order: save the choice, drop a retry meant for the old country, log and note the
            // click, force a button rebuild, refresh the mode line, then reconnect only if
            // connected at entry.
            PersistLocationChoice();
            CancelLocationFallbackRetry();
            AppLog.Write("location select " + _loc.ChoiceWire +
                " (было " + before + ") src=" + source);
            NoteUiClick("location_select", "home",
                new Dictionary<string, string>
                    { { "loc", _loc.ChoiceWire } });
            _locButtonSignature = null;
            UpdateModeLine();
            if (wasConnected && !_demo)
                BeginConnect();
        }

        /// <summary>
        /// Сохраняет выбор в подписке, кэше подписки и настройках; ошибка записи
        /// настроек только пишется в лог.
        /// </summary>
        private void PersistLocationChoice()
        {
            // The in-memory subscription takes the choice even in demo mode; the subscription
            // cache and the settings are written only outside it.
            _subscription.Location = _loc.Choice;
            if (_demo)
                return;
            SubscriptionCacheStore.ConnectLocation = _loc.Choice;
            try
            {
                AppSettings.ServerLocation = _loc.Choice;
            }
            catch (Exception error)
            {
                AppLog.Write("location_save_fail " + error.GetType().Name);
            }
        }

        private void ConnectViaAutoLocation()
        {
            NoteUiClick("location_via_auto", "home");
            // A null code selects automatic choice. A manual connect follows outside demo mode,
            // since SelectLocation reconnects only from the Connected state.
            SelectLocation(null, "error");
            if (!_demo)
                ConnectByHand();
        }

        /// <summary>
        /// У ответа подписки запрошена локация — фоновый поток, в UI только отметка.
        /// </summary>
        private void NoteSubscriptionLocation(SubscriptionResult subscription)
        {
            // Runs on a background thread; served and requested are copied into locals before the
            // UI delegate uses them.
            if (subscription == null || subscription.RequestedLocation == null)
                return;
            ServedLocation served = subscription.Served;
            string requested = subscription.RequestedLocation;
            OnUi(delegate
            {
                ApplyServedLocation(served, requested, "подписка");
            });
        }

        private LocationServedResult ApplyServedLocation(ServedLocation served,
            string requested, string source)
        {
            // The previous served value is kept only to decide whether the fallback log entry is
            // new.
            ServedLocation before = _loc.Served;
            LocationServedResult result = _loc.NoteServed(served, requested);
            // A stale result answers an earlier choice, so only a log entry is written and the
            // button, retry and picker are left as they were.
            if (result.Stale)
            {
                AppLog.Write("location served под прежний выбор (" +
                    requested + ") — жду ответ под " + _loc.ChoiceWire);
                return result;
            }
            if (served.Fallback != null &&
                (before.Fallback != served.Fallback || before.Code != served.Code))
            {
                AppLog.Write("location fallback " + served.Fallback +
                    " requested=" + requested + " served=" + (served.Code ?? "?"));
            }
            // Exactly one timer action follows: a dropped choice is saved and cancels the retry, a
            // RetryIn schedules a retry for the current choice, and anything else cancels it.
            if (result.DroppedToAuto != null)
            {
                AppLog.Write("location " + result.DroppedToAuto +
                    " сервер не знает (unknown) — выбор сброшен на auto");
                PersistLocationChoice();
                CancelLocationFallbackRetry();
            }
            else if (result.RetryIn.HasValue)
            {
                ScheduleLocationFallbackRetry(result.RetryIn.Value, _loc.Choice);
            }
            else
            {
                CancelLocationFallbackRetry();
            }
            _locButtonSignature = null;
            UpdateModeLine();
            PushLocationPicker();
            // The catalog refresh is requested here, but its schedule still decides whether a
            // fetch is due.
            RefreshLocationsAsync(source, false);
            return result;
        }

        /// <summary>
        /// Повтор запроса страны, пока она выдаётся через «авто». Проба уходит,
        /// только если подмена всё ещё в силе для того же кода.
        /// </summary>
        private void ScheduleLocationFallbackRetry(TimeSpan delay, string code)
        {
            if (_demo || _shutdownStarted)
                return;
            // The previous timer is stopped and disposed before a new one replaces it, so at most
            // one fallback retry is pending.
            if (_locFallbackTimer != null)
            {
                _locFallbackTimer.Stop();
                _locFallbackTimer.Dispose();
            }
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            _locFallbackTimer = timer;
            // The code is captured so the tick tests the fallback for the country that scheduled
            // it, not for whatever is chosen later.
            string captured = code;
            // The interval is clamped to at least 1000 ms and at most int.MaxValue. Example: 0.2 s
            // becomes 1000 ms and 90 s becomes 90000.
            timer.Interval = (int)Math.Min(int.MaxValue,
                Math.Max(1000, delay.TotalMilliseconds));
            timer.Tick += delegate
            {
                timer.Stop();
                if (_shutdownStarted)
                    return;
                if (!_loc.FallbackStillFor(captured))
                    return;
                // A tick while not connected or while a probe is running is not dropped; it is
                // rearmed with the model's next delay.
                if (_state != ConnectionState.Connected || _locProbeBusy)
                {
                    RearmLocationFallbackRetry(captured,
                        _locProbeBusy ? "проба занята" : "переход");
                    return;
                }
                LocationProbe("подмена");
            };
            _locFallbackTimer.Start();
            // Whole seconds are logged, with any fraction cut off.
            AppLog.Write("location " + code + " выдан через auto — повтор через " +
                ((int)delay.TotalSeconds).ToString(
                    System.Globalization.CultureInfo.InvariantCulture) + " с");
        }

        private void RearmLocationFallbackRetry(string code, string why)
        {
            if (_demo || _shutdownStarted || !_loc.FallbackStillFor(code))
                return;
            // Rearming happens only during a live or starting connection; in other states the
            // retry is left to lapse.
            if (_state != ConnectionState.Connected &&
                _state != ConnectionState.Connecting)
            {
                return;
            }
            AppLog.Write("location повтор подмены не дошёл до ответа (" + why +
                ") — следующий");
            ScheduleLocationFallbackRetry(_loc.NextFallbackRetry(), code);
        }

        private void CancelLocationFallbackRetry()
        {
            if (_locFallbackTimer != null)
                _locFallbackTimer.Stop();
        }

        /// <summary>
        /// Перечитывает подписку в живой сессии, чтобы узнать, какая страна
        /// выдаётся сейчас. Только при подключении и не в демо.
        /// </summary>
        private void LocationProbe(string source)
        {
            // Probes are single-flight: _locProbeBusy is set here and cleared only in the UI
            // callback.
            if (_demo || _shutdownStarted || _teardownActive || _locProbeBusy ||
                _state != ConnectionState.Connected)
            {
                return;
            }
            _locProbeBusy = true;
            // The account epoch is captured so that an account change while the probe runs stops
            // the subscription fetch.
            int accountEpoch = CurrentAccountEpoch();
            string code = _loc.Choice;
            ThreadPool.QueueUserWorkItem(delegate
            {
                SubscriptionResult result = null;
                try
                {
                    // The fetch runs only with a non-empty subscription URL and an unchanged
                    // epoch. An exception is logged by type and leaves the result null.
                    string subUrl = EnsureAccountAndSubUrl(
                        new TrialAsk(), accountEpoch);
                    if (!string.IsNullOrEmpty(subUrl) &&
                        IsAccountEpochCurrent(accountEpoch))
                    {
                        result = _subscription.Fetch(subUrl);
                    }
                }
                catch (Exception error)
                {
                    AppLog.Write("location probe fail " + error.GetType().Name + " src=" + source);
                }
                SubscriptionResult captured = result;
                OnUi(delegate
                {
                    // The busy flag is cleared before the shutdown check, so it never stays set
                    // after a probe returns.
                    _locProbeBusy = false;
                    if (_shutdownStarted)
                        return;
                    // No answer, or an answer without a requested location, counts as a failed
                    // probe and rearms the fallback retry for the captured code.
                    if (captured == null || captured.RequestedLocation == null)
                    {
                        RearmLocationFallbackRetry(code, "нет ответа");
                        return;
                    }
                    // The fallback state is read before ApplyServedLocation updates the model, so
                    // it describes the state before this response.
                    bool wasFallback = _loc.FellBack(true);
                    if (ApplyServedLocation(captured.Served,
                        captured.RequestedLocation, source).Stale)
                    {
                        return;
                    }
                    // Reconnect only when the choice had been served by fallback and this answer
                    // serves it directly with at least one profile.
                    if (wasFallback && _state == ConnectionState.Connected &&
                        _loc.Choice != null && captured.Served.Fallback == null &&
                        captured.Profiles.Count > 0)
                    {
                        AppLog.Write("location " + _loc.ChoiceWire +
                            " снова выдаётся — переподключаемся src=" + source);
                        BeginConnect("auto");
                    }
                });
            });
        }

        private Cydatra.Core.LocationsApi NewLocationsApi()
        {
            // A fresh client is built for each catalog fetch, ping report and country request,
            // passing the device id and app tag.
            return new Cydatra.Core.LocationsApi("https://service.example", _deviceId,
                AppSettings.AppTag, 20000);
        }

        /// <summary>
        /// Свежий каталог стран с сайта, по расписанию; «окно» — пользователь
        /// открыл выбор. Ответ применяется в UI-потоке.
        /// </summary>
        private void RefreshLocationsAsync(string source, bool open)
        {
            // Only one catalog fetch runs at a time; _locCatalogFetching is cleared on the UI
            // thread when it finishes.
            if (_demo || _shutdownStarted || _locCatalogFetching)
                return;
            if (!HasDeviceId)
            {
                // Without a device id only the first deferred reason is kept;
                // OnLocationsDeviceIdReady replays it once the id exists.
                _locCatalogAfterHwid = _locCatalogAfterHwid ?? source;
                return;
            }
            string token = CachedToken();
            // The schedule throttles fetches per session token; open marks a request made because
            // the picker was opened.
            if (!_locCatalogSchedule.Due(token, DateTime.UtcNow, open))
                return;
            // A changed session takes over the log source, whatever event triggered the fetch.
            if (_locCatalogSchedule.SessionChanged(token))
                source = "сессия";
            _locCatalogFetching = true;
            Cydatra.Core.LocationsApi api = NewLocationsApi();
            ThreadPool.QueueUserWorkItem(delegate
            {
                Cydatra.Core.LocationsCatalog catalog = null;
                string body = string.Empty;
                Exception failure = null;
                try
                {
                    // The raw body is returned alongside the parsed catalog so that
                    // ApplyLocationsCatalog can store it in the settings.
                    catalog = api.Fetch(token, out body);
                }
                catch (Exception error)
                {
                    failure = error;
                }
                OnUi(delegate
                {
                    _locCatalogFetching = false;
                    if (_demo || _shutdownStarted)
                        return;
                    if (failure != null)
                    {
                        // The inner exception type is logged when present, otherwise the outer
                        // type.
                        AppLog.Write("locations fetch_fail " +
                            (failure.InnerException != null
                                ? failure.InnerException.GetType().Name
                                : failure.GetType().Name) + " src=" + source);
                        return;
                    }
                    ApplyLocationsCatalog(catalog, body, source);
                });
            });
        }

        /// <summary>
        /// Id устройства появился после отложенного запроса каталога — догоняем
        /// его с той же причиной.
        /// </summary>
        private void OnLocationsDeviceIdReady()
        {
            string source = _locCatalogAfterHwid;
            // Nothing to do when no fetch was deferred, or when the id is still missing.
            if (source == null || !HasDeviceId)
                return;
            // The reason is cleared before queuing, so a second ready signal does not fetch twice.
            _locCatalogAfterHwid = null;
            OnUi(delegate
            {
                RefreshLocationsAsync(source, false);
            });
        }

        /// <summary>
        /// Сессия сменилась — каталог запрашивается заново.
        /// </summary>
        private void CheckLocationsSession()
        {
            // Demo mode and an unchanged session token skip the fetch.
            if (_demo || !_locCatalogSchedule.SessionChanged(CachedToken()))
                return;
            RefreshLocationsAsync("сессия", false);
        }

        private void ApplyLocationsCatalog(Cydatra.Core.LocationsCatalog catalog,
            string body, string source)
        {
            bool wasVisible = _loc.Visible;
            bool dropped;
            // ApplyCatalog returns the code it dropped from the choice when that country has left
            // the catalog. The dropped flag set with no code leads, while connected, to a probe of
            // the subscription.
            string droppedCode = _loc.ApplyCatalog(catalog, out dropped);
            try
            {
                // The body is saved only for a non-empty catalog; an empty one clears the stored
                // body. A save failure is only logged.
                AppSettings.LocationsBody = catalog.IsEmpty ? null : body;
            }
            catch (Exception error)
            {
                AppLog.Write("location_catalog_save_fail " + error.GetType().Name);
            }
            AppLog.Write("locations ok n=" + catalog.Locations.Count.ToString(
                System.Globalization.CultureInfo.InvariantCulture) +
                " request=" + (catalog.RequestEnabled ? "1" : "0") +
                " nodes=" + (catalog.HasNodes ? "1" : "0") + " src=" + source);
            if (wasVisible != _loc.Visible)
                AppLog.Write("location_button " +
                    (_loc.Visible ? "shown" : "hidden"));
            if (droppedCode != null)
            {
                AppLog.Write("location " + droppedCode +
                    " нет в каталоге — выбор сброшен на auto");
                PersistLocationChoice();
                CancelLocationFallbackRetry();
                // Reconnect through auto only when the links in use belong to the dropped country;
                // otherwise saving the choice is enough.
                if (_state == ConnectionState.Connected &&
                    _loc.LinksChoice == droppedCode)
                    BeginConnect("auto");
            }
            else if (dropped && _state == ConnectionState.Connected)
            {
                AppLog.Write("location " + _loc.ChoiceWire +
                    " снова доступна — перечитываю подписку");
                LocationProbe("вернулась");
            }
            // After any catalog the button, mode line, counters and picker are refreshed, and a
            // ping round is requested without force.
            _locButtonSignature = null;
            UpdateModeLine();
            UpdateCounters();
            PushLocationPicker();
            MeasureLocationPings(source, false);
        }

        /// <summary>
        /// Замер задержек до стран каталога в фоне. Результат принимается, только
        /// если состояние, эпоха подключения и сеть за время замера не сменились.
        /// </summary>
        private void MeasureLocationPings(string source, bool force)
        {
            bool bypass;
            if (_demo || _shutdownStarted || _teardownActive ||
                !_loc.Catalog.HasNodes)
            {
                return;
            }
            // While a round is running, the latest source replaces any earlier pending one and
            // force is OR-ed in, so a forced request is not lost; RunPendingLocationPing replays
            // it once.
            if (_locPingBusy)
            {
                // Замер уже идёт — запрос ждёт его конца.
                _locPingPendingSource = source;
                _locPingPendingForce |= force;
                return;
            }
            ConnectionState state = _state;
            // Connected measures with tunnel bypass; Disconnected and Error measure directly.
            // Transitions and unknown states skip measuring and are not queued.
            switch (state)
            {
                case ConnectionState.Connected:
                    bypass = true;
                    break;
                case ConnectionState.Disconnected:
                case ConnectionState.Error:
                    bypass = false;
                    break;
                case ConnectionState.Connecting:
                case ConnectionState.Disconnecting:
                    return;
                default:
                    return;
            }
            DateTime rightNow = DateTime.UtcNow;
            // The attempt time is recorded before the round starts, so calls during the round or
            // right after it are throttled by PingDue.
            if (!LocationPolicy.PingDue(_locPingTriedUtc, rightNow, force))
                return;
            _locPingTriedUtc = rightNow;
            _locPingBusy = true;
            // Epoch, network generation and node list are snapshotted here; AcceptLocationPings
            // compares them against the live values.
            int epoch = ConnectEpoch;
            int networkGen = _locNetworkGen;
            IList<ServerLocation> locations = _loc.Catalog.Locations;
            // Подключённый хост меряется отдельно при обходе туннеля.
            string must = bypass && _activeProfile != null
                ? _activeProfile.Host : null;
            ThreadPool.QueueUserWorkItem(delegate
            {
                PingRound round = null;
                Exception failure = null;
                try
                {
                    // Names are resolved through the bypass resolver built on DohResolver.Resolve;
                    // the round is timestamped when measuring starts.
                    round = new LocationPinger(null, null, null,
                        new BypassNameResolver(DohResolver.Resolve)).Measure(locations,
                        bypass, DateTime.UtcNow, must);
                }
                catch (Exception error)
                {
                    failure = error;
                }
                OnUi(delegate
                {
                    _locPingBusy = false;
                    // The busy flag is cleared before accepting, and the pending request runs in
                    // finally even if accepting throws.
                    try
                    {
                        AcceptLocationPings(round, failure, state, epoch,
                            networkGen, bypass, source, force);
                    }
                    finally
                    {
                        RunPendingLocationPing();
                    }
                });
            });
        }

        private void AcceptLocationPings(PingRound round, Exception failure,
            ConnectionState state, int epoch, int networkGen, bool bypass,
            string source, bool force)
        {
            if (_shutdownStarted)
                return;
            if (failure != null)
            {
                AppLog.Write("loc_ping fail " + failure.GetType().Name + " src=" + source);
                return;
            }
            // A state or connect epoch change discards the round and clears the attempt time, so
            // the next request is not throttled.
            if (_state != state || ConnectEpoch != epoch)
            {
                _locPingTriedUtc = null;
                AppLog.Write("loc_ping skip: состояние сменилось src=" + source);
                return;
            }
            // A network change discards the round too and schedules a settled re-measure for the
            // new network.
            if (_locNetworkGen != networkGen)
            {
                _locPingTriedUtc = null;
                AppLog.Write("loc_ping skip: сеть сменилась src=" + source);
                ScheduleLocationPing("сеть");
                return;
            }
            string route = bypass ? "on" : "off";
            if (round == null)
            {
                AppLog.Write("loc_ping none vpn=" + route + " src=" + source);
                return;
            }
            // The accepted generation is stored with the round; OnLocationStateChanged compares it
            // with _locNetworkGen to decide whether to re-measure.
            _locPings = round;
            _locPingsNetworkGen = networkGen;
            string via = round.PathWire;
            string hosts = round.ReDnsWire;
            AppLog.Write("loc_ping " + round.Wire + " vpn=" + route +
                (via == null ? string.Empty : " " + via) +
                (hosts == null ? string.Empty : " " + hosts) + " src=" + source);
            _locButtonSignature = null;
            UpdateCounters();
            PushLocationPicker();
            // Only a round accepted here is reported, never an older one.
            ReportLocationPings(round, force); // только свежих замеров
        }

        private void RunPendingLocationPing()
        {
            string pending = _locPingPendingSource;
            if (pending == null)
                return;
            // The pending request is cleared before it is replayed, because MeasureLocationPings
            // may queue a new pending request itself.
            bool forced = _locPingPendingForce;
            _locPingPendingSource = null;
            _locPingPendingForce = false;
            MeasureLocationPings(pending, forced);
        }

        /// <summary>
        /// Отдаёт сайту то, что замерил клиент. Ответ не читается, кроме признака
        /// успеха и паузы до следующего отчёта.
        /// </summary>
        private void ReportLocationPings(PingRound round, bool force)
        {
            string token = CachedToken();
            // A report needs a session token and a device id.
            if (string.IsNullOrEmpty(token) || !HasDeviceId || _shutdownStarted)
                return;
            DateTime rightNow = DateTime.UtcNow;
            // ReportDue weighs the last report time, any mute deadline, force and the round's
            // report count.
            if (!LocationPolicy.ReportDue(rightNow, _locReportAtUtc,
                _locReportMuteUntilUtc, force, round.ReportCount))
            {
                return;
            }
            // The report time is set before sending, so a failed send also counts against the next
            // ReportDue check.
            _locReportAtUtc = rightNow;
            string json = round.ToReportJson();
            Cydatra.Core.LocationsApi api = NewLocationsApi();
            ThreadPool.QueueUserWorkItem(delegate
            {
                Cydatra.Core.LocationPingReportResult result =
                    api.ReportPings(token, json);
                OnUi(delegate
                {
                    if (result.Ok)
                    {
                        AppLog.Write("loc_ping report ok");
                        return;
                    }
                    // A failed report may carry a mute period; the deadline is set from the time
                    // the answer arrived and is logged in whole minutes.
                    TimeSpan? mute = LocationPolicy.ReportMute(result);
                    if (mute.HasValue)
                        _locReportMuteUntilUtc = DateTime.UtcNow + mute.Value;
                    AppLog.Write("loc_ping report " + result.Code +
                        (mute.HasValue
                            ? " mute=" + ((int)mute.Value.TotalMinutes).ToString(
                                System.Globalization.CultureInfo.InvariantCulture) + "m"
                            : string.Empty));
                });
            });
        }

        private LocationPickerModel LocationPickerModelNow()
        {
            LocationsCatalog catalog = _loc.Catalog;
            // In demo mode a fixed non-empty token is used, so the request option there depends
            // only on RequestEnabled.
            string token = _demo ? "preview" : CachedToken();
            return new LocationPickerModel
            {
                Catalog = catalog,
                Choice = _loc.Choice,
                Pings = _locPings,
                AutoNowCode = _loc.Choice == null
                    ? _loc.CountryOfHost(LocationActiveHost()) : null,
                // «Сообщить» — только когда сервер принимает заявки и есть сессия.
                CanRequest = catalog.RequestEnabled &&
                    !string.IsNullOrEmpty(token) };
        }

        private void OpenLocationPicker()
        {
            NoteUiClick("location_open", "home");
            // When navigation refuses the section, nothing is attached or fetched.
            if (!NavEnter("location"))
                return;
            AttachLocationPicker();
            // The fetch passes open as true; the ping round is requested without force, so PingDue
            // may still skip it.
            RefreshLocationsAsync("окно", true);
            MeasureLocationPings("окно", false);
        }

        private void AttachLocationPicker()
        {
            // The preview form has no request sender attached, so demo mode cannot send country
            // requests.
            LocationForm form = _demo
                ? LocationForm.CreateForPreview(string.Empty, LocationPickerModelNow())
                : new LocationForm(LocationPickerModelNow());
            // The code is copied and the selection goes through OnUi, so it runs on the UI thread
            // whichever thread raised the event.
            form.LocationChosen += (sender, e) =>
            {
                string code = e.Code;
                OnUi(delegate
                {
                    SelectLocation(code, "picker");
                });
            };
            if (!_demo)
            {
                form.RequestSender = SendLocationRequest;
            }
            _locationForm = form;
            // The reference is cleared when the section is detached; PushLocationPicker also
            // checks IsDisposed.
            AttachSection(form, delegate { _locationForm = null; });
        }

        private void PushLocationPicker()
        {
            LocationForm form = _locationForm;
            // Pushes a fresh model only to a live form; with no picker open nothing happens.
            if (form != null && !form.IsDisposed)
                form.UpdateModel(LocationPickerModelNow());
        }

        /// <summary>Отправка заявки на страну с токеном сессии; итог пишется в лог и телеметрию кликов.</summary>
        private LocationRequestOutcome SendLocationRequest(LocationRequest request)
        {
            // Нет id устройства — заявку не отправляем.
            if (!HasDeviceId)
            {
                // Without a device id the request is reported as unavailable and nothing is sent.
                AppLog.Write("location_request unavailable reply=no_hwid");
                return LocationRequestOutcome.Unavailable;
            }
            string reply;
            // The call runs on the caller's thread; only the click note is sent to the UI thread.
            LocationRequestOutcome outcome = NewLocationsApi().Request(
                CachedToken(), request, out reply);
            // The normalised code may be null; it is logged as "-" and left out of the click
            // fields.
            string code = ServerLocations.NormalizeCode(request.Code);
            AppLog.Write("location_request " + OutcomeWire(outcome) +
                " code=" + (code ?? "-") + " kind=" +
                (request.Kind.HasValue
                    ? LocationRequest.Wire(request.Kind.Value)
                    : "-") + " reply=" + reply);
            Dictionary<string, string> extra = new Dictionary<string, string>
                { { "result", OutcomeWire(outcome) } };
            if (code != null)
                extra["code"] = code;
            if (request.Kind.HasValue)
                extra["kind"] = LocationRequest.Wire(request.Kind.Value);
            OnUi(delegate
            {
                NoteUiClick("location_request", "home", extra);
            });
            return outcome;
        }

        /// <summary>
        /// Sent, RateLimited and Rejected have their own wire names; every other value, including
        /// Unavailable, maps to "unavailable".
        /// </summary>
        private static string OutcomeWire(LocationRequestOutcome outcome)
        {
            switch (outcome)
            {
                case LocationRequestOutcome.Sent:
                    return "ok";
                case LocationRequestOutcome.RateLimited:
                    return "rate_limited";
                case LocationRequestOutcome.Rejected:
                    return "rejected";
                default:
                    return "unavailable";
            }
        }

        /// <summary>Поля телеметрии выбора вместе с хостом и мс замера; пусто — null.</summary>
        private Dictionary<string, string> LocationTelemetry()
        {
            // The fields are built from the current choice, the active host and the latest pings;
            // an empty set becomes null, so callers can skip it.
            Dictionary<string, string> fields = _loc.TelemetryFields(
                LocationActiveHost(), _locPings);
            return fields.Count == 0 ? null : fields;
        }

        /// <summary>
        /// Добавляет поля выбора локации в контекст подключения.
        /// </summary>
        private ConnectContext WithLocation(ConnectContext context)
        {
            // Any existing Location value is replaced, and may be set to null.
            context.Location = LocationTelemetry();
            return context;
        }

        /// <summary>Дописывает поля выбора, не перетирая уже заданные.</summary>
        private void AddLocationFields(Dictionary<string, string> data)
        {
            Dictionary<string, string> location = LocationTelemetry();
            if (location == null)
                return;
            foreach (KeyValuePair<string, string> pair in location)
            {
                // Keys the caller has already set win over location fields with the same name.
                if (!data.ContainsKey(pair.Key))
                    data[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Экран показан: перерисовать кнопку выбора и запросить каталог.
        /// </summary>
        private void OnLocationsShown()
        {
            // The signature is cleared so that the layout below reapplies the button view even if
            // nothing changed.
            _locButtonSignature = null;
            LayoutHeroText();
            if (!_demo)
                RefreshLocationsAsync("старт", false);
        }

        private void StopLocationTimers()
        {
            // Both timers are stopped and their references dropped. The pending ping source and
            // the deferred catalog reason are cleared, so neither is replayed later.
            StopTimer(_locPingSettleTimer);
            StopTimer(_locFallbackTimer);
            _locPingSettleTimer = null;
            _locFallbackTimer = null;
            _locPingPendingSource = null;
            _locCatalogAfterHwid = null;
        }

        /// <summary>
        /// Снимает с демо-состояния хвост «@N» и возвращает N, ограниченное
        /// MainShrinkCeiling; без хвоста или при неразборчивом числе — null.
        /// </summary>

        internal static int? TakePreviewShrink(ref string demoState)
        {
            // A null state is treated as empty. Only the last '@' counts, so "a@b@12" keeps "a@b".
            string state = demoState ?? string.Empty;
            int mark = state.LastIndexOf('@');
            if (mark < 0)
                return null;
            int pixels;
            // NumberStyles.None accepts only digits, so "@-5", "@ 5" and "@" fail to parse.
            bool parsed = int.TryParse(state.Substring(mark + 1),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out pixels);
            // The tail is removed even when it does not parse. Example: "connected@40" leaves
            // "connected" and returns 40, capped at MainShrinkCeiling; "x@abc" leaves "x" and
            // returns null.
            demoState = state.Substring(0, mark);
            if (!parsed)
                return null;
            return Math.Max(0, Math.Min(MainShrinkCeiling, pixels));
        }
    }
}
