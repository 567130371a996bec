/*
 * Runs one connect attempt for an epoch, blocking where it waits (sleeps, an awaited acquisition)
 * and sending UI changes through OnUi or PublishIfCurrent. It waits for the network and gets the
 * subscription URL and server list, falling back to a cached list when the fetch fails in a
 * recoverable way. It then walks the list node by node: it picks full-tunnel or browser-proxy
 * mode, writes a core config, starts the core, waits for its local port, may start the tunnel
 * adapter, and runs a verifier. A failed node is marked tried and the next untried one is taken
 * until the time budget or the list runs out, with a subscription refetch when the failover policy
 * allows one. After a successful verify it confirms the handshake, applies or restores the system
 * proxy and publishes the connected state. An epoch check follows each blocking step, so a
 * superseded run returns early, and errors that escape the body are mapped to sign-in, denial
 * cards or a message in the outer catch blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// epoch tags this run, and each IsStale(epoch) check ends the worker once IsStale reports
        /// it superseded. source is the raw trigger and is reduced to connectSource by
        /// ConnectSourcePolicy.
        /// </summary>
        private void ConnectWorkerCore(int epoch, string source, bool fullTunnelRequested)
        {
            // The account epoch is captured before any waiting, so the first guard and
            // EnsureAccountAndSubUrl can tell whether the signed-in account changed in the
            // meantime.
            int accountEpoch = CurrentAccountEpoch();
            // TrialAsk carries the by-hand flag into EnsureAccountAndSubUrl and comes back with
            // DeniedByLever and Requested. These drive the trial-disabled card and the API failure
            // classification in the outer catch.
            TrialAsk trialAsk = new TrialAsk { ByHand = _connectByHand };
            bool fromCache = false;
            // attemptTick marks the start of the whole run. The budget-stop log and the
            // all-nodes-failed event measure total duration from it, while the node budget is
            // measured from subReadyTick.
            int attemptTick = Environment.TickCount;
            string subUrl = null;
            // These describe whether the server list came from a stale copy. On the cache fallback
            // paths they keep their defaults: false, null and an age of -1.
            bool subStale = false;
            string subStaleReason = null;
            int subStaleAgeS = -1;
            // Filled by PrecheckSubscriptionAccess and passed again to QuerySubscriptionAccess
            // when every node has failed.
            bool sessionBlocked = false;
            try
            {
                // A superseded epoch or a changed account ends the run here with no message.
                if (IsStale(epoch) || !IsAccountEpochCurrent(accountEpoch)) return;
                if (!WaitForStartupNetworkReady(epoch)) return;
                // _reconnecting is read once, and the effective source, node choice and telemetry
                // all use this snapshot rather than the live field.
                bool wasAutoReconnect = _reconnecting;
                string connectSource = ConnectSourcePolicy.Effective(source, wasAutoReconnect);
                // Uptime is passed to both the network wait and the core-ready budget, so both can
                // depend on how long the machine has been up.
                long bootMs = SystemUptime.Milliseconds();
                if (!WaitForNetworkReady(epoch, connectSource, bootMs)) return;
                // The argument drops from 45000 here to 30000 before each failover node and to
                // 8000 after a verified connect.
                NetworkTransition.Mark(45000);
                SetStatusHint(StageAccountText);
                // When PublishIfCurrent returns false the epoch is no longer current, and the
                // worker leaves without showing a failure. The same pattern repeats throughout.
                if (!_connectionOperations.PublishIfCurrent(epoch, () => SetStatus("Проверяем доступ..."))) return;
                string profilesLocation = null;
                List<VlessLink> profiles;
                try
                {
                    // This call can throw ApiException, WebException or
                    // SubscriptionActivatingException, which the catch blocks below can turn into
                    // a cached list. If it throws, subUrl stays null, and later code checks for
                    // that before refetching.
                    subUrl = EnsureAccountAndSubUrl(trialAsk, accountEpoch);
                    if (IsStale(epoch)) return;
                    // A trial refused by the lever goes straight to the trial-disabled card, ahead
                    // of the empty-URL handling.
                    if (trialAsk.DeniedByLever) { FailWithDeniedCard(epoch, SubscriptionDeniedCard.TrialDisabled, null); return; }
                    // An empty URL is first mapped to a denial card from the account state. Only
                    // when no card applies is it treated as the server giving no key, with a
                    // try-later message.
                    if (string.IsNullOrEmpty(subUrl))
                    {
                        SubscriptionDeniedCard card = SubscriptionAccessPolicy.CardForAccount(_account);
                        if (card != SubscriptionDeniedCard.None)
                        {
                            if (card == SubscriptionDeniedCard.TrialDisabled) AppLog.Write("trial_disabled: платный вход вместо пробного");
                            FailWithDeniedCard(epoch, card, null);
                            return;
                        }
                        TrackSubEmptyOnce("server returned empty subUrl");
                        FailUnlessStale(epoch, "Сервер не выдал ключ доступа. Попробуйте позже.");
                        return;
                    }
                    AccountState accountNow = _account;
                    // A manually set subscription URL skips this account-status check, and also
                    // the mid-circle check inside the node loop.
                    bool usingManual = !string.IsNullOrEmpty(AppSettings.SubscriptionUrl);
                    // When the account status is one ExpiredSubscriptionPolicy treats as ended,
                    // SubscriptionCacheStore is cleared before failing with the subscription-ended
                    // note, and a trial block is recorded for the "me" stage.
                    if (!usingManual && accountNow != null && ExpiredSubscriptionPolicy.IsEnded(accountNow.Status))
                    {
                        SubscriptionCacheStore.Clear();
                        TrackSubEmptyOnce("account status: " + accountNow.Status);
                        FailUnlessStale(epoch, SubscriptionEndedNote(), needsSubscription: true);
                        NoteTrialBlock("me", false);
                        return;
                    }
                    SubscriptionAccess connectAccess = null;
                    // Besides the denial card, the pre-check returns the access details and
                    // sessionBlocked through out parameters. A card other than None ends the run
                    // with the denial UI, tagged preconnect.
                    SubscriptionDeniedCard accessCard = PrecheckSubscriptionAccess(epoch, source, usingManual, out connectAccess, out sessionBlocked);
                    if (IsStale(epoch)) return;
                    if (accessCard != SubscriptionDeniedCard.None) { FailWithSubscriptionDenied(epoch, accessCard, connectAccess, "preconnect"); return; }
                    SetStatusHint(StageProfilesText);
                    if (!_connectionOperations.PublishIfCurrent(epoch, () => SetStatus("Загружаем список серверов..."))) return;
                    // Waits up to SubRevWaitForFetchMs for a non-zero subscription revision, with
                    // the lambda reporting whether a payment activation or reconciliation is
                    // pending. The epoch is rechecked afterwards because the wait blocks.
                    WaitForNonZeroSubRev(SubRevWaitForFetchMs, () => PayActivationPending || PayReconciling);
                    if (IsStale(epoch)) return;
                    // A null result ends the run with no message from this method.
                    SubscriptionResult subResult = FetchSubscriptionWithPayRetry(subUrl, epoch);
                    if (IsStale(epoch) || subResult == null) return;
                    // After a payment settles, a body served from an old copy can predate it. The
                    // policy weighs the copy's stale flag and age against the settle tick, and
                    // when needed the worker sleeps PaymentRefreshPolicy.Pause and refetches once,
                    // passing the old result along.
                    if (PaymentRefreshPolicy.LinksNeedRefetch(subResult.Stale, subResult.StaleAgeS, _paymentSettle.SettledTick, Environment.TickCount))
                    {
                        AppLog.Write("subscription: после оплаты тело из копии возрастом "
                            + subResult.StaleAgeS.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + " с (потолок " + 3600.ToString() + " с) — перечитываю");
                        Thread.Sleep(PaymentRefreshPolicy.Pause);
                        if (IsStale(epoch)) return;
                        subResult = RefetchSubscriptionAfterStaleCopy(subUrl, epoch, subResult);
                        if (IsStale(epoch) || subResult == null) return;
                    }
                    // The stale details are copied out so failure logs and telemetry inside the
                    // node loop can report them.
                    profiles = subResult.Profiles;
                    subStale = subResult.Stale;
                    subStaleReason = subResult.StaleReason;
                    subStaleAgeS = subResult.StaleAgeS;
                    NoteSubscriptionLocation(subResult);
                    // Unsupported subscriptions and empty lists end the run before anything is
                    // cached. In this method Save is reached only with a non-empty list, both here
                    // and after a refresh.
                    if (ReportUnsupportedSubscription(epoch, subResult)) return;
                    if (profiles.Count == 0) { FailForStub(epoch, subResult); return; }
                    SubscriptionCacheStore.Save(subUrl, profiles, accountNow, subResult);
                    profilesLocation = LinksLocationOf(subResult);
                    // Recorded after a successful fetch. KeySeenStore.SecondsSince for the same
                    // URL is read before the node loop and feeds the fresh-key message choice.
                    KeySeenStore.Note(subUrl, DateTime.UtcNow);
                }
                catch (ApiException apiFailure)
                {
                    // Only transient API failures fall back to the cache. Any other code is
                    // rethrown to the outer ApiException handler, which maps it to sign-in, a
                    // trial card or an error message.
                    if (!ConnectFallbackPolicy.IsTransientApiFailure(apiFailure)) throw;
                    // A null list means nothing connectable is cached. cacheHit is still given to
                    // FailIfCacheSubscriptionEnded, which can end the run with an
                    // ended-subscription failure instead of rethrowing the original error.
                    List<VlessLink> cacheServable = LoadConnectableCache(out SubscriptionSnapshot cacheHit);
                    if (cacheServable == null)
                    {
                        if (FailIfCacheSubscriptionEnded(epoch, cacheHit)) return;
                        throw;
                    }
                    profiles = cacheServable;
                    fromCache = true;
                    profilesLocation = ServerLocations.HeaderValue(cacheHit.Location);
                    AppLog.Write("connect_from_cache api " + apiFailure.Code + ": " + apiFailure.Message);
                }
                catch (WebException subFetchFailure)
                {
                    // Unlike the API case, every WebException tries the cache; there is no
                    // transient filter.
                    List<VlessLink> cacheServable = LoadConnectableCache(out SubscriptionSnapshot cacheHit);
                    if (cacheServable == null)
                    {
                        if (FailIfCacheSubscriptionEnded(epoch, cacheHit)) return;
                        throw;
                    }
                    profiles = cacheServable;
                    fromCache = true;
                    profilesLocation = ServerLocations.HeaderValue(cacheHit.Location);
                    AppLog.Write("connect_from_cache sub_fetch " + subFetchFailure.Message);
                }
                catch (SubscriptionActivatingException activating)
                {
                    // An activating subscription either runs on cached nodes or is rethrown to
                    // FailSubscriptionActivating. This path has no ended-subscription check.
                    List<VlessLink> cacheServable = LoadConnectableCache(out SubscriptionSnapshot cacheHit);
                    if (cacheServable == null) throw;
                    profiles = cacheServable;
                    fromCache = true;
                    profilesLocation = ServerLocations.HeaderValue(cacheHit.Location);
                    AppLog.Write("connect_from_cache sub_activating " + activating.Message);
                }
                // subReadyTick marks when a server list became available. AttemptBudget measures
                // failover time from here, so the network and fetch waits above do not count
                // against it.
                int subReadyTick = Environment.TickCount;
                // A null return from the buildable filter ends the run.
                profiles = ApplyBuildableFilter(epoch, profiles); if (profiles == null) return;
                // The held profile is read once and handed to ChooseStart by node key; it is null
                // when nothing is held.
                VlessLink held = _activeProfile;
                // The readiness budget depends on the effective source and uptime. Budgets of
                // 120000 or more are logged together with those inputs.
                int coreReadyBudget = CoreReadyBudget.For(connectSource, bootMs);
                if (coreReadyBudget >= 120000)
                {
                    AppLog.Write("core_ready_budget seq=" + epoch.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " budget_ms=" + coreReadyBudget.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " source=" + connectSource
                        + " since_boot_s=" + (bootMs / 1000L).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                bool crashedDuringConnect = false;
                CoreFailKind crashKind = CoreFailKind.None;
                bool resumeCircle = false;
                // Park state is reset on the UI side before the first node. The same reset runs
                // again on a budget stop and after all nodes fail.
                if (!_connectionOperations.PublishIfCurrent(epoch, () =>
                    {
                        ResetParkState();
                    })) return;
                // This applies only to automatic reconnects where the loop detector prefers
                // another node. When it is set, NodeSwitched is called and the chosen start node
                // is logged.
                bool loopAntidote = wasAutoReconnect && _loopDetector.PreferDifferentNode;
                bool crashAntidote = resumeCircle
                    || ReconnectStartPolicy.PreferDifferentNode(wasAutoReconnect, loopAntidote, crashedDuringConnect, crashKind);
                VlessLink start = FailoverPolicy.ChooseStart(profiles, held == null ? null : FailoverPolicy.NodeKey(held), crashAntidote);
                if (resumeCircle) AppLog.Write("circle_resume: budget stop — starting with node " + start.Host);
                if (loopAntidote)
                {
                    _loopDetector.NodeSwitched();
                    AppLog.Write("reconnect_loop_antidote: starting with node " + start.Host);
                }
                else if (crashAntidote)
                    AppLog.Write("crash_antidote: starting with node " + start.Host
                        + " core_fail_kind=" + CoreFailureClassifier.Name(crashKind));
                else if (crashedDuringConnect)
                    AppLog.Write("crash_antidote: skipped, local cause core_fail_kind=" + CoreFailureClassifier.Name(crashKind));

                // Per-run failover state: the keys of tried nodes, the refresh bookkeeping, and a
                // detector of repeated identical failures whose Suspected flag hurries later
                // verifications.
                FailoverPolicy failover = new FailoverPolicy();
                SharedFailureDetector detector = new SharedFailureDetector();
                string stopReason = "circle";
                // The core log length before the first attempt. At exhaustion, ReadCoreLogSince
                // returns what the core wrote across every node of this run.
                long coreLogMark = XrayProcess.LogLength(AppPaths.CoreLogPath);
                // circleVerdicts and sawVlessCauses accumulate over all nodes. They feed the
                // exhaustion log, the telemetry, the fresh-key text and the tunnel-suspect
                // decision.
                VerdictTally circleVerdicts = new VerdictTally();
                bool foundInternet = false;
                string internetBy = null;
                VerdictTally sawVlessCauses = new VerdictTally();
                int subKeySeenS = KeySeenStore.SecondsSince(subUrl, DateTime.UtcNow);
                // Runs once, before the loop; each attempt then loads its own BypassRules.
                WaitForFirstBypassList(connectSource);
                int attempt = 0;
                VlessLink active = start;
                ConnectionMode attemptMode;
                TunnelDiagnosis tunnelProblem;
                VerifyResult verify;
                // One iteration per node. It ends with break on a successful verify, with return
                // on any terminal failure, or with active set to the next untried node.
                while (true)
                {
                    attempt++;
                    // On the UI thread this clears the proxy-block flags and shows the target on
                    // the first attempt. On later attempts it calls TrySwitchList only when
                    // LocationById is empty.
                    OnUi(() =>
                    {
                        _proxyBlocked = false;
                        _proxyBlockReason = ProxyBlockReason.None;
                        if (attempt == 1) SetStatus("Подключаем " + ConnectTargetName(active) + "...");
                        else if (LocationById.Count == 0) TrySwitchList();
                        UpdateConnectUi();
                    });
                    if (IsStale(epoch)) return;
                    BypassRules bypass = LoadBypassRules();
                    // The connection operation is acquired by blocking on an async call, with
                    // AbortStaleAttempt as the callback for a superseded epoch. A false result
                    // ends the run.
                    if (!_connectionOperations.AcquireAsync(epoch, () => AbortStaleAttempt(epoch)).GetAwaiter().GetResult()) return;
                    // If an update install started during the wait, this run gives way to it
                    // without a message.
                    if (WaitForInstallFilesIfSetupRunning(epoch) == UpdateFilesWaitOutcome.InstallStarted) return;
                    // A missing core executable ends the whole run, not just this node.
                    if (!File.Exists(AppPaths.CoreExePath))
                    {
                        _telemetry.Track("core_start_fail", "error", "core binary missing: cydatra-core7.exe");
                        FailUnlessStale(epoch, "Не найден файл защиты рядом с приложением — обычно его удаляет антивирус. Переустановите Cydatra.");
                        return;
                    }
                    if (IsStale(epoch)) return;
                    // The mode is re-read from _selectedMode on each attempt. A Full choice that
                    // fell back to Browser on one node is therefore tried as Full again on the
                    // next.
                    attemptMode = _selectedMode;
                    tunnelProblem = null;
                    bool attemptSessionBlocked = false;
                    TunnelPlan plan = null;
                    bool ownedProbeAllowed = true;
                    List<string> ownedProbeIps = new List<string>();
                    // Probe hosts are built from the subscription URL and the node host, then
                    // filtered by the API bypass guard. SafeManualSubUrl is used when subUrl is
                    // empty, as on a cache fallback after EnsureAccountAndSubUrl threw.
                    string[] probeHosts = ApiBypassGuard.Session.Filter(VerifyPolicy.BuildProbeHosts(
                        "https://cydatra.example", string.IsNullOrEmpty(subUrl) ? SafeManualSubUrl() : subUrl, active.Host));
                    // Full mode checks in order: a session block for this source, then a general
                    // tunnel blocker, then route preparation. The first problem found switches
                    // this attempt to Browser mode.
                    if (attemptMode == ConnectionMode.Full)
                    {
                        tunnelProblem = DescribeSessionBlock(connectSource);
                        attemptSessionBlocked = tunnelProblem != null;
                        if (tunnelProblem == null) tunnelProblem = DescribeTunnelBlocker();
                        if (tunnelProblem == null)
                        {
                            int tunPrepareStart = Environment.TickCount;
                            AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " phase=tun_prepare status=start");
                            try
                            {
                                // A failed lookup of the owned probe host only empties the address
                                // list and is logged. Tunnel preparation still goes ahead.
                                try { ownedProbeIps = NetworkRoutes.ResolveServerAddresses("probe.example"); }
                                catch (Exception probeDnsFail)
                                {
                                    ownedProbeIps = new List<string>();
                                    AppLog.Write("verify_primary_preflight_skip " + probeDnsFail.GetType().Name);
                                }
                                List<string> resolved = _routes.ResolvePreparationAddresses(active.Host, probeHosts, ownedProbeIps);
                                // The plan comes from _routes.Prepare run as a connect operation.
                                // A null plan ends the run with no message.
                                plan = RunConnectOperation(epoch, () => _routes.Prepare(active.Host), null);
                                if (plan == null) return;
                                // Checks, from the prepared plan and the probe's resolved
                                // addresses, whether the owned probe can go through the tunnel. If
                                // it cannot, the verify plan marks the primary probe as not
                                // allowed.
                                ownedProbeAllowed = OwnedProbeCanTraverseTunnel(plan, ownedProbeIps);
                                if (!ownedProbeAllowed)
                                    AppLog.Write("verify_primary_preflight_skip route_collision_or_dns");
                                AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                                    + " phase=tun_prepare status=ok elapsed_ms="
                                    + (Environment.TickCount - tunPrepareStart).ToString(CultureInfo.InvariantCulture));
                            }
                            catch (Exception tunPrepareFail)
                            {
                                AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                                    + " phase=tun_prepare status=fail elapsed_ms="
                                    + (Environment.TickCount - tunPrepareStart).ToString(CultureInfo.InvariantCulture)
                                    + " error=" + tunPrepareFail.GetType().Name);
                                AppLog.Write("tun_prepare_fail seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " "
                                    + tunPrepareFail.GetType().Name + ": " + tunPrepareFail.Message);
                                // A preparation failure stops any tunnel state and becomes
                                // tunnelProblem. That downgrades this attempt to Browser mode and
                                // is passed on to proxy failure messages and the connected status.
                                StopTunnel(TunStopReasonBrowserOnly);
                                tunnelProblem = DescribeTunnelFailure(tunPrepareFail);
                            }
                        }
                        if (tunnelProblem != null)
                        {
                            attemptMode = ConnectionMode.Browser;
                            // The tunnel route check no longer applies once the attempt is in
                            // Browser mode, so the primary probe is allowed again.
                            ownedProbeAllowed = true;
                        }
                    }
                    // Covers both a downgrade and a Browser selection while a tunnel from earlier
                    // is still in a running state.
                    if (attemptMode == ConnectionMode.Browser && _tunState != TunSessionState.NotRunning)
                        StopTunnel(TunStopReasonBrowserOnly);
                    // Torrent ports are collected only for a Full attempt that has a prepared
                    // plan. Otherwise the config builder gets null.
                    IList<int> dialPorts = attemptMode == ConnectionMode.Full && plan != null ? CollectTorrentPorts() : null;
                    // Local ports are picked fresh for each attempt, avoiding _busyLocalPorts.
                    // They are stored in _sessionPorts only after the core starts.
                    LocalPorts ports = LocalPortProbe.Pick(_busyLocalPorts);
                    AppLog.Write(ports.LogLine());
                    // _attemptDirectRules is instance state rebuilt on every attempt from the
                    // mode, plan and bypass rules. Its details are logged only when it is active.
                    _attemptDirectRules = BuildDirectRules(attemptMode, plan, bypass);
                    if (_attemptDirectRules.Active)
                        AppLog.Write("direct_rules if=" + _attemptDirectRules.InterfaceIndex.ToString(CultureInfo.InvariantCulture)
                            + " procs=" + _attemptDirectRules.ProcessNames.Count.ToString(CultureInfo.InvariantCulture)
                            + " server_apps=" + bypass.ActiveServerApps.Count.ToString(CultureInfo.InvariantCulture)
                            + " quic_block=" + (XrayConfigBuilder.QuicBlockBelongsHere(attemptMode, true, bypass) ? "1" : "0"));
                    // The plan-derived arguments become null or 0 when no plan was prepared.
                    string configJson = XrayConfigBuilder.Build(active, bypass, attemptMode, plan == null ? null : plan.DialAddress, plan == null ? null : plan.DefaultRoute.InterfaceAddress, dialPorts, ports.Pair, plan == null ? 0 : plan.PhysicalInterfaceIndex);
                    // Holds the dialPorts list only when the torrent policy gives an address to
                    // send through, otherwise null. It is stored next to the session ports inside
                    // the start operation.
                    IList<int> coveredTorrentPorts = plan != null && TorrentBypassPolicy.SendThroughAddress(attemptMode, plan.DefaultRoute.InterfaceAddress) != null ? dialPorts : null;
                    // Diagnostics for this node and bypass set are adopted on the UI side before
                    // the core starts; a false result ends the run.
                    if (!_connectionOperations.PublishIfCurrent(epoch, () => AdoptAttemptDiagnostics(active, bypass)))
                        return;
                    if (IsStale(epoch)) { AbortStaleAttempt(epoch); return; }
                    SetStatusHint(attempt == 1 ? StageCoreText : StageFailoverText);
                    if (!_connectionOperations.PublishIfCurrent(epoch, () => SetStatus("Запускаем ядро...")))
                        return;
                    int spawnStart = Environment.TickCount;
                    // Within one connect operation, any running core is stopped before the shared
                    // config file is overwritten as UTF-8 without a byte order mark. The new core
                    // is then started, and the ports are recorded only once Start has returned.
                    if (!RunConnectOperation(epoch, () =>
                    {
                        if (_core.IsRunning) StopCore();
                        File.WriteAllText(AppPaths.ConfigPath, configJson, new System.Text.UTF8Encoding(false));
                        _core.Start(AppPaths.CoreExePath, AppPaths.ConfigPath, AppPaths.CoreLogPath, epoch);
                        _sessionPorts = ports;
                        _coveredTorrentPorts = coveredTorrentPorts;
                    })) return;
                    int spawnMs = Environment.TickCount - spawnStart;
                    AppLog.Write("core_start ok pid=" + (_core.Pid.HasValue ? _core.Pid.Value.ToString(CultureInfo.InvariantCulture) : "none") + " seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " spawn_ms=" + spawnMs.ToString(CultureInfo.InvariantCulture));
                    int waitStart = Environment.TickCount;
                    if (IsStale(epoch)) { AbortStaleAttempt(epoch); return; }
                    if (!_connectionOperations.PublishIfCurrent(epoch, () => SetStatus("Устанавливаем соединение...")))
                        return;
                    LocalPortWaitReport readyReport = new LocalPortWaitReport();
                    // Waits for the core's local port within coreReadyBudget. Only Listening
                    // counts as ready, and readyReport collects details for the failure line.
                    LocalPortWait ready = WaitForCoreReady(attemptMode, coreReadyBudget, epoch, readyReport);
                    bool ok = ready == LocalPortWait.Listening;
                    int waitMs = Environment.TickCount - waitStart;
                    AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " phase=core_ready status="
                        + (ok ? "ok" : "fail") + " elapsed_ms=" + (spawnMs + waitMs).ToString(CultureInfo.InvariantCulture)
                        + " spawn_ms=" + spawnMs.ToString(CultureInfo.InvariantCulture)
                        + " wait_ms=" + waitMs.ToString(CultureInfo.InvariantCulture));
                    // A core that never listens ends the whole run instead of moving on to another
                    // node. The log tail goes to the report line and to telemetry, and the run
                    // tail is written line by line before the timeout message.
                    if (!ok)
                    {
                        if (IsStale(epoch)) { AbortStaleAttempt(epoch); return; }
                        string tail = ReadCoreLogTail();
                        AppLog.Write("core_not_listening: inbound port did not open in time");
                        AppLog.Write(CoreReadyReport.Line(ready, _core.LastExitCode, waitMs, spawnMs, tail == null ? 0 : tail.Length, coreReadyBudget, connectSource, readyReport));
                        _telemetry.Track("core_start_fail", "error", CoreReadyReport.Message(ready), null, tail);
                        WriteCoreTailLines(ReadCoreRunTailForWire());
                        FailUnlessStale(epoch, "Соединение не установилось за отведённое время. Попробуйте ещё раз.");
                        return;
                    }
                    if (IsStale(epoch)) { AbortStaleAttempt(epoch); return; }
                    // If StartTunnelAdapter returns false, the tunnel was stopped under this
                    // attempt and the run aborts as stale. An exception instead downgrades to
                    // Browser mode and restarts the core for browser-only use, unless the epoch
                    // went stale meanwhile.
                    if (attemptMode == ConnectionMode.Full)
                    {
                        bool tunnelStopped = false;
                        try { tunnelStopped = !StartTunnelAdapter(plan, epoch); }
                        catch (Exception tunnelFail)
                        {
                            if (IsStale(epoch))
                            {
                                AppLog.Write("tun_start_cancelled seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " " + tunnelFail.GetType().Name);
                                AbortStaleAttempt(epoch);
                                return;
                            }
                            AppLog.Write("tun_start_fail seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " " + tunnelFail.GetType().Name + ": " + tunnelFail.Message);
                            StopTunnel(TunStopReasonCreateFail);
                            tunnelProblem = DescribeTunnelFailure(tunnelFail);
                            attemptMode = ConnectionMode.Browser;
                            RestartCoreForBrowserOnly(active, bypass, coreReadyBudget, epoch);
                        }
                        if (tunnelStopped) { AbortStaleAttempt(epoch); return; }
                    }
                    if (IsStale(epoch)) { AbortStaleAttempt(epoch); return; }
                    SetStatusHint(StageVerifyText);
                    if (!_connectionOperations.PublishIfCurrent(epoch, () => SetStatus("Ждём ответ сервиса...")))
                        return;
                    int verifyStart = Environment.TickCount;
                    AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " phase=verify status=start mode="
                        + (attemptMode == ConnectionMode.Full ? "full" : "browser"));
                    AppLog.Write("verify_p2_targets primary=probe.example fallback=cp.cloudflare.com"
                        + " primary_allowed=" + (ownedProbeAllowed ? "1" : "0"));
                    // The verifier cancels itself when the epoch goes stale or
                    // ShouldStopStaleLoops is true. Hurried is set once the detector suspects a
                    // shared failure, giving the hurried series logged below.
                    ConnectVerifier verifier = ConnectVerifier.ForPlan(
                        BuildVerifyPlan(active, attemptMode, plan, probeHosts, ownedProbeAllowed, _sessionPorts.Http),
                        () => IsStale(epoch) || ShouldStopStaleLoops());
                    verifier.Hurried = detector.Suspected;
                    verify = verifier.Run();
                    AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " phase=verify status=done verdict="
                        + VerifyPolicy.VerdictName(verify.Verdict) + " elapsed_ms=" + (Environment.TickCount - verifyStart).ToString(CultureInfo.InvariantCulture));
                    // Cancellation is handled as a stale run whatever the verdict.
                    if (verify.Cancelled || IsStale(epoch)) { AbortStaleAttempt(epoch); return; }
                    // AdapterBroken is terminal. It is reported as having no untried nodes, the UI
                    // hands back after the tunnel failure, and no other node is tried.
                    if (verify.Verdict == VerifyVerdict.AdapterBroken)
                    {
                        ReportVerifyFailure(active, attemptMode, verify, epoch, attempt, false, failover, null, subKeySeenS, subStale, subStaleReason, subStaleAgeS, null);
                        OnUi(() => HandBackAfterTunnelFail());
                        FailUnlessStale(epoch, VerifyFailureText(verify.Verdict));
                        return;
                    }
                    if (verify.Verdict == VerifyVerdict.Success)
                    {
                        break;
                    }
                    // Every verdict other than success marks this node's key as tried and adds the
                    // verdict to the tally before the next node is sought.
                    string pickKey = FailoverPolicy.NodeKey(active);
                    failover.MarkTried(pickKey);
                    circleVerdicts.Add(VerifyPolicy.VerdictName(verify.Verdict));
                    // foundInternet records that some path other than this node worked. Direct
                    // overrides an earlier node_tcp, but node_tcp never replaces direct:
                    // TunnelBroken on node 1 gives node_tcp, then DirectOk "1" on node 2 gives
                    // direct.
                    if (verify.DirectOk == "1") { foundInternet = true; internetBy = "direct"; }
                    else if (verify.Verdict == VerifyVerdict.TunnelBroken)
                    {
                        foundInternet = true;
                        if (internetBy == null) internetBy = "node_tcp";
                    }
                    // The core's fresh log segment is classified only for TunnelBroken; every
                    // other verdict uses Unknown.
                    CoreDialKind dialKind = verify.Verdict == VerifyVerdict.TunnelBroken
                        ? CoreDialDiagnosis.Classify(CoreFailureClassifier.FreshSegment(ReadCoreRunTail()))
                        : CoreDialKind.Unknown;
                    string verifyCause = VerifyPolicy.TunnelCause(attemptMode, verify.Stage, verify.Error, verify.Verdict, dialKind);
                    if (verifyCause != null) sawVlessCauses.Add(verifyCause);
                    ReportVerifyFailure(active, attemptMode, verify, epoch, attempt, failover.HasUntried(profiles), failover, verifyCause, subKeySeenS, subStale, subStaleReason, subStaleAgeS,
                        verify.Verdict == VerifyVerdict.TunnelBroken ? CoreDialDiagnosis.Name(dialKind) : null);
                    // Feeds the shared-failure detector with verdict, cause, error and host. The
                    // hurried-series note is logged at the moment the streak equals two, not for
                    // later values.
                    detector.Add(VerifyPolicy.VerdictName(verify.Verdict), verifyCause, verify.Error, active.Host);
                    if (detector.Streak == 2) AppLog.Write("failover: " + detector.Streak.ToString(CultureInfo.InvariantCulture) + " одинаковых отказа подряд (" + detector.Signature + ") — остаток круга идёт поспешной серией P2");
                    int elapsedAttemptMs = Environment.TickCount - subReadyTick;
                    // A new node starts only while AttemptBudget allows the time elapsed since
                    // subReadyTick. Otherwise next is null even if untried nodes remain.
                    VlessLink next = AttemptBudget.MayStartNextNode(elapsedAttemptMs) ? failover.NextUntried(profiles, pickKey) : null;
                    if (next == null)
                    {
                        // stopReason separates a budget stop, where untried nodes remain, from an
                        // exhausted list. On a budget stop the UI resets park state and shows a
                        // searching-again status.
                        stopReason = FailoverStopReasons.Of(failover.HasUntried(profiles));
                        if (stopReason == "budget")
                        {
                            if (!_connectionOperations.PublishIfCurrent(epoch, () =>
                            {
                                SetStatus("Все серверы заняты, ищем снова...");
                                ResetParkState();
                            })) return;
                            AppLog.Write("failover: стоп по потолку времени elapsed_ms=" + elapsedAttemptMs.ToString(CultureInfo.InvariantCulture)
                                + " attempt_ms=" + (Environment.TickCount - attemptTick).ToString(CultureInfo.InvariantCulture) + " — непробованные ноды остались, «Повторить» продолжит круг");
                        }
                    }
                    // With no next node, the tunnel is detached, the core is stopped with its
                    // errors ignored so teardown continues, and the system proxy is restored, all
                    // before any refresh or final failure.
                    if (next == null)
                    {
                        DetachTunnel();
                        try { StopCore(); } catch (Exception) { }
                        RestoreSystemProxy("circle-exhausted");
                    }
                    // A refetch is tried only with a known URL and when the failover policy asks
                    // for one. A fetch error and an activating response both leave refreshed null.
                    if (next == null && !string.IsNullOrEmpty(subUrl) && failover.ShouldRefreshSubscription(profiles))
                    {
                        AppLog.Write("failover_refresh: circle exhausted, refetching subscription");
                        SubscriptionResult refreshed = null;
                        try { refreshed = _subscription.Fetch(subUrl); }
                        catch (Exception refreshFail) { AppLog.Write("failover_refresh_fail " + refreshFail.GetType().Name + ": " + refreshFail.Message); }
                        if (refreshed != null && refreshed.Activating)
                        {
                            AppLog.Write("failover_refresh_fail activating " + SubscriptionActivation.OutcomeWord(refreshed.HttpStatus));
                            refreshed = null;
                        }
                        if (IsStale(epoch)) return;
                        // A refreshed list goes through the same unsupported and empty checks as
                        // the first fetch, followed by the same cache save and key-seen note.
                        if (refreshed != null && ReportUnsupportedSubscription(epoch, refreshed)) return;
                        if (refreshed != null && refreshed.Profiles.Count == 0) { FailForStub(epoch, refreshed); return; }
                        if (refreshed != null)
                        {
                            NoteSubscriptionLocation(refreshed);
                            SubscriptionCacheStore.Save(subUrl, refreshed.Profiles, _account, refreshed);
                            KeySeenStore.Note(subUrl, DateTime.UtcNow);
                            // The stale details and key age are replaced so the exhaustion report
                            // describes the refreshed list.
                            subStale = refreshed.Stale; subStaleReason = refreshed.StaleReason; subStaleAgeS = refreshed.StaleAgeS;
                            subKeySeenS = KeySeenStore.SecondsSince(subUrl, DateTime.UtcNow);
                        }
                        // RegisterRefresh receives the new list or null. When it returns true, the
                        // buildable subset of the refreshed profiles replaces the list and the
                        // next untried node is taken from it.
                        if (failover.RegisterRefresh(refreshed == null ? null : refreshed.Profiles))
                        {
                            profiles = new List<VlessLink>(XrayTransport.SelectBuildable(refreshed.Profiles).Links);
                            profilesLocation = LinksLocationOf(refreshed);
                            next = failover.NextUntried(profiles, pickKey);
                        }
                    }
                    if (next == null)
                    {
                        SubscriptionAccess exhaustedAccess;
                        string exhaustedAccessHint;
                        // The access query runs after the loop so a denied subscription can
                        // explain the failures. It is given foundInternet and sessionBlocked.
                        SubscriptionDeniedCard accessCard = QuerySubscriptionAccess(epoch, foundInternet, sessionBlocked,
                            out exhaustedAccess, out exhaustedAccessHint);
                        AppLog.Write("all_nodes_failed tried=" + failover.TriedCount.ToString()
                            + " internet=" + (foundInternet ? "1" : "0")
                            + " refreshed=" + (failover.RefreshUsed ? "1" : "0")
                            + " verdicts=" + circleVerdicts.Summary
                            + " causes=" + sawVlessCauses.Summary + " key_seen_s=" + subKeySeenS.ToString(CultureInfo.InvariantCulture)
                            + " sub_stale=" + (subStale ? "1" : "0") + SubStaleSuffix(subStale, subStaleReason, subStaleAgeS) + (foundInternet && internetBy != null ? " internet_by=" + internetBy : string.Empty)
                            + " sub_access=" + exhaustedAccessHint + " stop=" + stopReason);
                        string coreTail = null;
                        // The core log and the all-nodes-failed event are produced only when
                        // access is not denied. The gate decides emission from the reconnect flag
                        // and the current time.
                        if (accessCard == SubscriptionDeniedCard.None)
                        {
                            coreTail = ReadCoreLogSince(coreLogMark);
                            WriteCoreTailLines(coreTail);
                            if (_allNodesFailedGate.MayEmit(wasAutoReconnect, DateTime.UtcNow))
                                _telemetry.Enqueue(ConnectivityEvents.AllNodesFailed(WithLocation(new ConnectContext
                                {
                                    LaunchSeq = _launchSeq,
                                    ConnectSeq = epoch,
                                    Attempt = attempt,
                                    Mode = attemptMode == ConnectionMode.Browser ? "browser" : "full",
                                    ApiBypassOff = ApiBypassGuard.Session.AnyRolledBack
                                }), foundInternet, failover.TriedCount, failover.RefreshUsed, circleVerdicts,
                                Environment.TickCount - attemptTick, wasAutoReconnect ? "reconnect" : "connect", coreTail,
                                sawVlessCauses, subKeySeenS, subStale, internetBy, subStaleReason, subStaleAgeS));
                        }
                        if (!_connectionOperations.PublishIfCurrent(epoch, () => ResetParkState())) return;
                        string directOk = internetBy == "direct" ? "1" : "0";
                        // A Full attempt arms the no-traffic soft lock only when both the verdict
                        // tally and the cause tally look tunnel-suspect, given whether direct
                        // access worked.
                        if (attemptMode == ConnectionMode.Full
                            && TunSuspectPolicy.AllNodesFailedMakesSuspect(circleVerdicts, directOk)
                            && TunSuspectPolicy.AllNodesFailedMakesSuspect(sawVlessCauses, directOk))
                            RunConnectOperation(epoch, () => ArmNoTrafficSoftLock("tun_s2b_all_nodes_failed"));
                        // A denial card takes precedence over the generic failure text.
                        if (accessCard != SubscriptionDeniedCard.None)
                        {
                            FailWithSubscriptionDenied(epoch, accessCard, exhaustedAccess, "all_nodes_failed");
                            return;
                        }
                        // The message is the fresh-key text when the causes and key age look like
                        // a new key. Otherwise it is the budget text on a budget stop, or else the
                        // generic all-failed text.
                        FailUnlessStale(epoch, VerifyPolicy.LooksLikeFreshKey(sawVlessCauses, subKeySeenS) ? AllNodesFailedFreshKeyText
                            : stopReason == "budget" ? ConnectBudgetText : AllNodesFailedText);
                        return;
                    }
                    if (IsStale(epoch)) { AbortStaleAttempt(epoch); return; }
                    // The account is re-read each time a next node is found. A status that turned
                    // ended during the loop stops it with the same cleanup as the pre-check.
                    AccountState expiredAccount = _account;
                    if (string.IsNullOrEmpty(AppSettings.SubscriptionUrl) && expiredAccount != null
                        && ExpiredSubscriptionPolicy.IsEnded(expiredAccount.Status))
                    {
                        AppLog.Write("connect_blocked_expired: /me turned " + expiredAccount.Status
                            + " mid-circle after " + failover.TriedCount.ToString(CultureInfo.InvariantCulture) + " node(s) — circle stopped");
                        SubscriptionCacheStore.Clear();
                        TrackSubEmptyOnce("account status (mid-circle): " + expiredAccount.Status);
                        FailUnlessStale(epoch, SubscriptionEndedNote(), needsSubscription: true);
                        NoteTrialBlock("mid_circle", false);
                        return;
                    }
                    SetStatusHint(StageFailoverText);
                    NetworkTransition.Mark(30000);
                    AppLog.Write("failover_next node=" + next.Host + " attempt=" + (attempt + 1).ToString());
                    // active changes only here, so after break it names the verified node.
                    active = next;
                }
                if (!_connectionOperations.PublishIfCurrent(epoch, () => SetStatus("Проверяем связь...")))
                    return;
                // After the loop, verify holds the successful result and attemptMode the mode of
                // the verified node. The native handshake is confirmed as a connect operation, and
                // false ends the run.
                if (!RunConnectOperation(epoch, () => Cydatra.Core.TunnelNativeHandshake.TryConfirm(TunPipe, _core, epoch))) return;
                // tried is TriedCount + 1 because the verified node was never marked tried.
                AppLog.Write("connect_verified ok node=" + active.Host + " variant=" + ClientCaps.VariantLabel(active) + " p1=" + verify.ProbeTcpMs.ToString() + "мс p2=" + verify.ProbeTunnelMs.ToString() + "мс total=" + verify.ElapsedMs.ToString() + "мс tried=" + (failover.TriedCount + 1).ToString() + " p2_primary=" + (verify.P2Primary ?? "-") + " p2_fallback=" + (verify.P2Fallback ?? "-") + (verify.ProbeUnavailable ? " probe_unavailable=1" : string.Empty));
                // The probe was unavailable but the verdict was still success. The HTTP status is
                // logged and sent as its own event.
                if (verify.ProbeUnavailable)
                {
                    AppLog.Write("probe_unavailable err=probe_5xx status=" + verify.HttpStatus.ToString(CultureInfo.InvariantCulture) + " node=" + active.Host);
                    _telemetry.Enqueue(ConnectivityEvents.ProbeUnavailable(WithLocation(new ConnectContext
                    {
                        LaunchSeq = _launchSeq,
                        ConnectSeq = epoch,
                        Attempt = attempt,
                        Mode = attemptMode == ConnectionMode.Browser ? "browser" : "full",
                        ApiBypassOff = ApiBypassGuard.Session.AnyRolledBack
                    }), active.Host, "probe_5xx", verify.HttpStatus));
                }
                NetworkTransition.Mark(8000);
                // A 2xx answer other than 204 still counts as success; only this log line notes
                // it.
                if (verify.P2Non204) AppLog.Write("verify_p2_no_204: P2 ответила 2xx, но не 204 — засчитано как успех (возможен captive-портал)");
                if (verify.P2FallbackUsed) AppLog.Write("verify_p2_fallback_used target=cp.cloudflare.com");
                // Browser mode inspects proxy capability first, applies the system proxy, then
                // reads the state back and compares it with the session HTTP port. In Full mode
                // the system proxy is restored instead.
                if (attemptMode == ConnectionMode.Browser)
                {
                    ProxyBlockReason proxyHint = ProxyCapability.InspectBeforeApply();
                    AppLog.Write("proxy_hint " + proxyHint.ToString());
                    OnUi(() => SetStatus("Включаем системный прокси..."));
                    try { if (!RunConnectOperation(epoch, () => ApplySystemProxyWithRollbackLoop("browser-port"))) return; }
                    catch (SystemProxyBlockedException proxyBlocked)
                    {
                        // A blocked proxy write becomes a user message built from the hint and any
                        // tunnel problem from this attempt.
                        FailUnlessStale(epoch, ExplainProxyBlock(proxyBlocked, proxyHint, tunnelProblem));
                        return;
                    }
                    SystemProxyState proxyProof = ReadProxyStateSafely();
                    ProxyApplyResult appliedResult = ProxyCapability.ClassifyApplied(proxyProof, _sessionPorts.Http);
                    // A readback other than Applied is logged. The connect is refused only when
                    // ShouldRefuse says so for that result and hint.
                    if (appliedResult != ProxyApplyResult.Applied)
                        AppLog.Write("proxy_readback " + appliedResult.ToString() + " hint=" + proxyHint.ToString() + " " + ProxyCapability.DescribeVerdict(proxyProof, _sessionPorts.Http));
                    if (ProxyCapability.ShouldRefuse(appliedResult, proxyHint))
                    {
                        FailUnlessStale(epoch, ExplainProxyNotApplied(appliedResult, proxyHint, tunnelProblem));
                        return;
                    }
                }
                else RestoreSystemProxy("full-tunnel");
                if (IsStale(epoch)) { AbortStaleAttempt(epoch); return; }
                // Values are copied into locals before the UI lambda, so it publishes this
                // attempt's mode, tunnel problem and caveat. The caveat exists only for Full mode.
                ConnectionMode connectedMode = attemptMode;
                TunnelDiagnosis reason = tunnelProblem;
                string caveat = connectedMode == ConnectionMode.Full ? DescribeTunnelCaveat() : null;
                // The connected state, ports, status text and dependent UI are all updated in a
                // single UI call.
                OnUi(() =>
                {
                    CurConnectedMode = connectedMode;
                    SetState(ConnectionState.Connected, "Подключено");
                    ApplySessionPorts();
                    TunnelProblem = reason;
                    SetStatus(caveat == null ? StatusConnectedText(connectedMode) : ConnectedWithCaveatText(caveat), StatusPhase.Ok);
                    UpdateConnectUi();
                    PostTunnelFreezeReport("witness_nonrecoverable", FreezeOriginTunnelWitness, FreezeOutcomeContinued, TunStatusFromWatcher(),
                        "event=witness_nonrecoverable\ncontinued=1\nre_arm_count=" + _tunWitnessReArmCount.ToString(CultureInfo.InvariantCulture)
                        + " full_recreate_count=" + _tunWitnessFullRecreateCount.ToString(CultureInfo.InvariantCulture) + "\n", true);
                    UpdateBypassWarns();
                    ApplyLocationChip();
                    UpdateHeroAutofit();
                });
            }
            catch (ApiException ex)
            {
                // An auth-required code leads to sign-in instead of an error message.
                if (string.Equals(ex.Code, AuthRequiredCode, StringComparison.Ordinal))
                {
                    AppLog.Write("connect_auth_required: показываем вход");
                    RequireSignInUnlessStale(epoch, source);
                    return;
                }
                AppLog.Write("api_error " + ex.Code + ": " + ex.Message);
                // The verdict from the code and the trial flag picks the telemetry event type and
                // whether the API is reported as unreachable.
                ConnectFailureVerdict apiVerdict = ConnectFailureTelemetry.Classify(ex.Code, trialAsk.Requested);
                _telemetry.Track(apiVerdict.EventType, "error", (apiVerdict.ApiUnreachable ? "api unreachable: " : string.Empty) + ex.Code + ": " + ex.Message);
                // trial_disabled shows the paid-entry card after telemetry has recorded it.
                if (string.Equals(ex.Code, "trial_disabled", StringComparison.Ordinal))
                {
                    AppLog.Write("trial_disabled: платный вход вместо пробного");
                    FailWithDeniedCard(epoch, SubscriptionDeniedCard.TrialDisabled, null);
                    return;
                }
                FailUnlessStale(epoch, DescribeApiError(ex));
            }
            catch (WebException ex)
            {
                // Reached when no cached list could replace a failed fetch, or from a WebException
                // raised after the list was loaded.
                AppLog.Write("sub_fetch_fail " + ex.Message);
                _telemetry.Track("sub_fetch_fail", "error", ex.Message);
                FailUnlessStale(epoch, NetworkErrorText());
            }
            catch (SubscriptionActivatingException activating)
            {
                // Reached when an activating subscription had no cached nodes to fall back on.
                FailSubscriptionActivating(epoch, activating);
            }
            catch (Exception ex)
            {
                string detail = "connect_fail " + ex.GetType().Name + ": " + ex.Message;
                AppLog.Write(detail);
                // Staleness is checked before telemetry: a failure in a superseded run is logged
                // locally but not sent.
                bool abortedStale = IsStale(epoch);
                string netDetail = NetworkFailureDetail.Describe(ex);
                AppLog.Write("connect_fail_code phase=" + _connectPhaseForDiag + " seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                    + " stale=" + (abortedStale ? "yes" : "no") + (netDetail.Length > 0 ? " " + netDetail : string.Empty));
                if (!abortedStale)
                {
                    // Only the sanitized detail, plus any network detail, is sent with the event.
                    string wire = AppLogStream.SanitizeForWire(detail) + (netDetail.Length > 0 ? " " + netDetail : string.Empty);
                    _telemetry.Track("connect_fail", "error", wire);
                }
                FailUnlessStale(epoch, "Не удалось поднять соединение. Подробности — в журнале.");
            }
        }
    }
}
