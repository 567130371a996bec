using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App
{
    // The connect flow's own state and its narration: the status line while an attempt runs, the
    // connected headline, the waits between the steps and what a committed session shows.
    partial class MainForm
    {
        // How a status line reads: a step of a pending connect, or the connected result.
        private enum StatusPhase
        {
            Progress,
            Ok
        }

        /// <summary>
        /// The same text is used by DescribeTunnelCaveat and by UpdateConnectUi, so both show one
        /// caveat wording.
        /// </summary>
        private const string TunnelCaveatText = "часть сайтов может открываться в обход VPN";
        /// <summary>
        /// The pause grows with each round: 300 ms after round 1 and 600 ms after round 2. There is
        /// no pause after the last round, so at most 900 ms is spent sleeping.
        /// </summary>
        private const int ProxyApplyRounds = 3;
        private const int ProxyApplyPauseMs = 300;

        // Set by the proxy step when Windows refused or did not keep our proxy; cleared at every attempt.
        private volatile bool _proxyBlocked;
        private volatile ProxyBlockReason _proxyBlockReason;

        // Torrent ports the running core config sends straight to the uplink (full tunnel only).
        private volatile IList<int> _coveredTorrentPorts;

        // The connected session's mode is the active mode every other part reads.
        private ConnectionMode CurConnectedMode
        {
            get { return _activeMode; }
            set { _activeMode = value; }
        }

        // Why «Весь трафик» fell back to the browser for this session: the mode line's fallback reason.
        private TunnelDiagnosis TunnelProblem
        {
            get { return _modeFallbackDiagnosis; }
            set
            {
                _modeFallbackDiagnosis = value;
                _modeFallbackReason = value == null ? null : value.Short;
            }
        }

        // Countries of the current catalog, by code.
        private IDictionary<string, ServerLocation> LocationById
        {
            get
            {
                // A fresh map is built on every read. Null entries and null codes are skipped, and
                // with duplicate codes the last location wins.
                Dictionary<string, ServerLocation> byId = new Dictionary<string, ServerLocation>(StringComparer.Ordinal);
                foreach (ServerLocation location in _loc.Catalog.Locations)
                {
                    if (location != null && location.Code != null) byId[location.Code] = location;
                }
                return byId;
            }
        }

        // A payment confirmation is still being reconciled with the account.
        private bool PayReconciling
        {
            // Any non-zero value means a refresh is busy.
            get { return Volatile.Read(ref _paymentRefreshBusy) != 0; }
        }

        // A payment has just settled: its subscription activation is under way in the payment flow.
        private bool PayActivationPending
        {
            get { return _paymentSettle.JustSettled(Environment.TickCount); }
        }

        private void SetStatus(string text)
        {
            SetStatus(text, StatusPhase.Progress);
        }

        // The headline under the dial. A progress line only narrates a pending connect and the Ok line
        // only a connected session, so a late post from a finished attempt never overwrites the result.
        private void SetStatus(string text, StatusPhase phase)
        {
            if (InvokeRequired)
            {
                OnUi(delegate { SetStatus(text, phase); });
                return;
            }
            if (_statusLabel == null || string.IsNullOrEmpty(text)) return;
            // An Ok line is shown only while Connected and a progress line only while Connecting.
            // Any other state drops the text, as does the account-closed hero.
            ConnectionState owner = phase == StatusPhase.Ok ? ConnectionState.Connected : ConnectionState.Connecting;
            if (_state != owner || _accountClosedHero) return;
            // A trailing "..." becomes one ellipsis character, so "Подключение..." shows as
            // "Подключение…".
            string shown = text.EndsWith("...", StringComparison.Ordinal) ? text.Substring(0, text.Length - 3) + "…" : text;
            _statusLabel.Text = shown;
            _statusLabel.Font = FitHeadline(shown);
            _statusLabel.ForeColor = StatusColor(owner);
            if (_trayIcon != null)
            {
                string tip = "Cydatra — " + shown;
                // The tray tooltip is kept within 63 characters. Longer text is cut to 60
                // characters plus "…", which gives 61.
                _trayIcon.Text = tip.Length <= 63 ? tip : tip.Substring(0, 60) + "…";
            }
        }

        // The second line of a pending connect: what the attempt is waiting for right now.
        private void SetStatusHint(string hint)
        {
            if (InvokeRequired)
            {
                OnUi(delegate { SetStatusHint(hint); });
                return;
            }
            if (_state != ConnectionState.Connecting) return;
            // Repeating the same hint does not redraw the counters.
            if (string.Equals(_statusHint, hint, StringComparison.Ordinal)) return;
            _statusHint = hint;
            if (_countersLabel != null) UpdateCounters();
        }

        private static string StatusConnectedText(ConnectionMode mode)
        {
            return mode == ConnectionMode.BrowserOnly
                ? "Подключено · " + ConnectionModes.Title(mode).ToLower(RussianCulture)
                : "Подключено";
        }

        private static string ConnectedWithCaveatText(string caveat)
        {
            return string.IsNullOrEmpty(caveat) ? "Подключено" : "Подключено, но " + caveat;
        }

        // A full tunnel that came up with part of its settings missing (tunnel DNS, the uplink's DNS)
        // still carries traffic, but names and some requests may go around it: said once, with the
        // reasons in the log. Null when the tunnel is whole.
        private string DescribeTunnelCaveat()
        {
            IList<string> warnings = TunnelRouteWarnings();
            if (warnings.Count == 0) return null;
            AppLog.Write("tun_caveat warnings=" + warnings.Count.ToString(CultureInfo.InvariantCulture)
                + ": " + string.Join(" | ", new List<string>(warnings).ToArray()));
            return TunnelCaveatText;
        }

        private IList<string> TunnelRouteWarnings()
        {
            // A null list or any exception counts as no warnings, so a failing query reads as a
            // whole tunnel with no caveat.
            try { return _routes.Warnings ?? new List<string>(); }
            catch (Exception) { return new List<string>(); }
        }

        // What the status line names while the first node is dialled: its country, else its name.
        private string ConnectTargetName(VlessLink link)
        {
            string code = link == null ? null : _loc.CountryOfHost(link.Host);
            ServerLocation country = code == null ? null : _loc.Catalog.ByCode(code);
            if (country != null && !string.IsNullOrEmpty(country.NameRu)) return "«" + country.NameRu + "»";
            if (link != null && !string.IsNullOrEmpty(link.Remark)) return "«" + link.Remark + "»";
            return "сервер";
        }

        // The connect-related parts of the window, brought in line with the attempt or the session.
        private void UpdateConnectUi()
        {
            if (IsDisposed || _statusLabel == null) return;
            bool connected = _state == ConnectionState.Connected;
            // The session start is never earlier than the moment the state became Connected.
            if (connected && _sessionStartUtc < _stateSince) _sessionStartUtc = _stateSince;
            // This is recomputed on every update without logging; DescribeTunnelCaveat is the one
            // that writes the reasons to the log.
            _modeCaveat = connected && _activeMode == ConnectionMode.FullTunnel && TunnelRouteWarnings().Count > 0
                ? TunnelCaveatText : null;
            if (connected) NoteModeFallbackNotice();
            UpdateModeSwitch();
            UpdateModeLine();
            UpdateCounters();
        }

        // A fallback to the browser is said once per reason: the mode line shows it on the window,
        // the tray says it when the window is out of sight.
        private void NoteModeFallbackNotice()
        {
            string reason = _modeFallbackReason;
            // Each reason is noted only once; seeing the same reason again does nothing.
            if (reason == null || string.Equals(reason, _fallbackNoticeReason, StringComparison.Ordinal)) return;
            _fallbackNoticeReason = reason;
            WriteFallbackNoticeShownFor(reason);
            AppLog.Write("mode_fallback_notice reason=" + reason);
            // The reason is recorded before the visibility check. So a window that is open now
            // will not get a balloon later for the same reason.
            if (_demo || _trayIcon == null || (Visible && WindowState != FormWindowState.Minimized)) return;
            _trayServiceBalloonTick = Environment.TickCount;
            _trayIcon.ShowBalloonTip(5000, "Включён режим «" + AppSettings.ModeTitle(ConnectionMode.BrowserOnly) + "»",
                "Включить «" + AppSettings.ModeTitle(ConnectionMode.FullTunnel) + "» не удалось: " + reason + ".", ToolTipIcon.Info);
        }

        // Waits for the core's local port of this mode (SOCKS for the tunnel, HTTP for the browser).
        // A slow start past the base budget is said in the hint; the wait ends at once when the
        // core dies, the attempt goes stale or the program is leaving.
        private LocalPortWait WaitForCoreReady(ConnectionMode mode, int budgetMs, int epoch, LocalPortWaitReport report)
        {
            LocalPorts ports = _sessionPorts;
            int port = ConnectionModes.ReadyPort(mode, ports == null ? null : ports.Pair);
            int started = Environment.TickCount;
            bool hinted = false;
            return ConnectionModeController.WaitForLocalPortDetailed(port, budgetMs, delegate
            {
                if (IsStale(epoch) || ShouldStopStaleLoops()) return false;
                // Unchecked subtraction keeps the elapsed time right when Environment.TickCount
                // wraps past int.MaxValue.
                if (!hinted && CoreReadyBudget.HintDue(budgetMs, unchecked(Environment.TickCount - started)))
                {
                    hinted = true;
                    AppLog.Write("core_ready_slow seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                        + " port=" + port.ToString(CultureInfo.InvariantCulture)
                        + " budget_ms=" + budgetMs.ToString(CultureInfo.InvariantCulture));
                    SetStatusHint(CoreReadyBudget.HintTextFor(budgetMs));
                }
                // Returning false ends the wait early: the attempt is stale, the program is
                // leaving, or the core is no longer running.
                return _core.IsRunning;
            }, report);
        }

        // The tunnel could not come up after the core was started for it: the core is started again
        // with a browser-only config on the same ports, so the attempt goes on through the proxy.
        private void RestartCoreForBrowserOnly(VlessLink active, BypassRules bypass, int coreReadyBudget, int epoch)
        {
            if (active == null || IsStale(epoch)) return;
            string seq = epoch.ToString(CultureInfo.InvariantCulture);
            // With no session ports, the default pair is used, so the restart still has ports to
            // bind.
            LocalPorts ports = _sessionPorts ?? LocalPorts.Default;
            string configJson = XrayConfigBuilder.Build(active, bypass, ConnectionMode.BrowserOnly, null, null, null, ports.Pair, 0);
            int restartStart = Environment.TickCount;
            AppLog.Write("core_restart_browser_only seq=" + seq + " node=" + active.Host);
            bool restarted = RunConnectOperation(epoch, delegate
            {
                // The browser-only config carries no tunnel direct rules and no torrent ports. The
                // state that described them is dropped with the old core.
                _attemptDirectRules = TunDirectRules.None;
                _coveredTorrentPorts = null;
                // The core started for the tunnel is stopped before its config file is overwritten
                // and a new core is started from it.
                StopCore();
                // UTF8Encoding(false) writes the config without a byte order mark.
                File.WriteAllText(AppPaths.ConfigPath, configJson, new UTF8Encoding(false));
                _core.Start(AppPaths.CoreExePath, AppPaths.ConfigPath, AppPaths.CoreLogPath, epoch);
            });
            // A failed or stale restart returns without waiting for the port.
            if (!restarted || IsStale(epoch)) return;
            LocalPortWaitReport report = new LocalPortWaitReport();
            LocalPortWait ready = WaitForCoreReady(ConnectionMode.BrowserOnly, coreReadyBudget, epoch, report);
            int elapsed = Environment.TickCount - restartStart;
            AppLog.Write("core_restart_browser_only seq=" + seq + " " + CoreReadyReport.ProbeSummary(ready, report)
                + " elapsed_ms=" + elapsed.ToString(CultureInfo.InvariantCulture));
            // Telemetry gets a failure only for an attempt that is still current and whose port
            // did not open.
            if (ready == LocalPortWait.Open || IsStale(epoch)) return;
            string tail = ReadCoreLogTail();
            _telemetry.Track("core_start_fail", "error", CoreReadyReport.Message(ready) + " (browser-only restart)", null, tail);
        }

        // Loops of a running attempt (the connect check among them) stop when the program is leaving,
        // whatever the attempt's epoch says.
        private bool ShouldStopStaleLoops()
        {
            return _shutdownStarted || _teardownActive || SessionEndingNow() || IsDisposed;
        }

        // The connected session's local ports become the ones the system proxy advertises and sweeps.
        private void ApplySessionPorts()
        {
            LocalPorts ports = _sessionPorts;
            if (ports == null) return;
            _systemProxy.HttpPort = ports.Http;
            AppLog.Write("session_ports " + ports.Pair.ToString());
        }

        // Points Windows' proxy at this session's HTTP port. Something on the machine may roll the
        // setting back right after the write (a policy, another program): each round writes it again
        // and reads it back, up to ProxyApplyRounds. A refused write is noted and passed to the caller.
        private bool ApplySystemProxyWithRollbackLoop(string where)
        {
            LocalPorts ports = _sessionPorts;
            // Without session ports, the default HTTP port is advertised.
            int port = ports == null ? LocalPortPicker.Default.Http : ports.Http;
            BypassRules rules = LoadBypassRules();
            _systemProxy.HttpPort = port;
            ProxyApplyResult applied = ProxyApplyResult.Unknown;
            int round = 0;
            while (round < ProxyApplyRounds)
            {
                round++;
                try
                {
                    _systemProxy.Enable(rules);
                }
                catch (SystemProxyBlockedException blocked)
                {
                    _proxyBlocked = true;
                    _proxyBlockReason = blocked.Reason;
                    AppLog.Write("proxy_apply_refused where=" + where + " round=" + round.ToString(CultureInfo.InvariantCulture)
                        + " reason=" + blocked.Reason.ToString());
                    // A refusal ends the loop on the first round. The blocked flag and reason are
                    // already set when the exception reaches the caller.
                    throw;
                }
                SystemProxyState state = ReadProxyStateSafely();
                applied = ProxyCapability.ClassifyApplied(state, port);
                // An Unknown result stops the retries because the state could not be read. It
                // still returns false below, yet is not marked as blocked.
                if (applied == ProxyApplyResult.Applied || applied == ProxyApplyResult.Unknown) break;
                AppLog.Write("proxy_apply_rollback where=" + where + " round=" + round.ToString(CultureInfo.InvariantCulture)
                    + " result=" + applied.ToString() + " " + ProxyCapability.DescribeVerdict(state, port));
                if (round < ProxyApplyRounds) Thread.Sleep(ProxyApplyPauseMs * round);
            }
            // Only a rollback that outlives every round is marked NotApplied. This method sets the
            // blocked flag but never clears it.
            if (applied != ProxyApplyResult.Applied && applied != ProxyApplyResult.Unknown)
            {
                _proxyBlocked = true;
                _proxyBlockReason = ProxyBlockReason.NotApplied;
            }
            AppLog.Write("proxy_apply where=" + where + " result=" + applied.ToString()
                + " rounds=" + round.ToString(CultureInfo.InvariantCulture) + " port=" + port.ToString(CultureInfo.InvariantCulture));
            // A copy of the label is captured for the posted delegate.
            string trace = where;
            OnUi(delegate { WatchProxyFromStart(trace); });
            return applied == ProxyApplyResult.Applied;
        }

        // The country button follows the node the session runs on.
        private void ApplyLocationChip()
        {
            // Clearing the signature makes the button view build again even when the node looks
            // unchanged.
            _locButtonSignature = null;
            if (_locButton != null && _loc.Visible && !_locButtonYielded) ApplyLocationButtonView();
            PushLocationPicker();
        }

        // A node failed and no country list is known yet: fetch it, so a country can be chosen
        // instead of the one that does not answer.
        private void TrySwitchList()
        {
            if (_demo || _shutdownStarted || _locCatalogFetching) return;
            RefreshLocationsAsync("перебор", false);
            // This is logged only when the refresh actually started a fetch.
            if (_locCatalogFetching) AppLog.Write("location catalog empty on failover — fetching the list");
        }

        // Warnings about traffic that goes around the VPN belong to the session now in place: a
        // browser session whose proxy Windows did not keep, and the bypass screen's notes.
        private void UpdateBypassWarns()
        {
            bool connected = _state == ConnectionState.Connected;
            bool browserOnly = _activeMode == ConnectionMode.BrowserOnly;
            bool proxyWarn = connected && browserOnly && _proxyBlocked;
            // The log line is written only when the warning turns on, not on every update while it
            // stays on.
            if (proxyWarn && !_browserBypass)
                AppLog.Write("browser_bypass proxy_not_kept reason=" + _proxyBlockReason.ToString());
            _browserBypass = proxyWarn;
            IList<int> direct = _coveredTorrentPorts;
            // Torrent ports sent directly are noted only for a connected session that is not
            // browser-only.
            if (connected && !browserOnly && direct != null && direct.Count > 0)
                AppLog.Write("torrent_ports_direct n=" + direct.Count.ToString(CultureInfo.InvariantCulture));
            BypassForm bypassForm = _sectionForm as BypassForm;
            if (bypassForm != null && !bypassForm.IsDisposed)
            {
                bypassForm.VpnConnected = connected;
                // An uplink index of zero or below counts as a full tunnel without a bound uplink.
                bypassForm.FullTunnelUnbound = connected && _activeMode == ConnectionMode.FullTunnel && _sessionUplinkIndex <= 0;
            }
            UpdateModeLine();
        }

        // The headline keeps the largest font its text fits, and the hero block is laid out again.
        private void UpdateHeroAutofit()
        {
            if (_statusLabel == null) return;
            _statusLabel.Font = FitHeadline(_statusLabel.Text);
            LayoutHeroText();
            CenterStage();
        }
    }
}
