/*
 * Decides whether a subscription, a cached snapshot or a server access answer can go on to a
 * connection, and turns tunnel and system-proxy failures into diagnoses shown to the user.
 * Subscription results and cached snapshots pass through the filter and check methods here. Each
 * one either lets the connect flow continue or ends the attempt through FailUnlessStale or
 * FailWithDeniedCard. Steps that wait on the network take an epoch and recheck IsStale, so an
 * answer for an attempt that has been replaced is dropped rather than shown. Telemetry about empty
 * or denied subscriptions is gated by two interlocked flags, and tunnel failure evidence is
 * throttled by static state guarded by EvidenceSync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App
{
    // Единственное окно: вход → подписка → страна → подключение.
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Works from any thread. CompareExchange sets _subEmptyReported from 0 to 1 and returns
        /// the old value, so the policy receives false on the first call and true afterwards. The
        /// policy alone decides whether a repeat is still reported.
        /// </summary>
        private void TrackSubEmptyOnce(string message)
        {
            if (!ExpiredSubscriptionPolicy.ShouldReportSubEmpty(
                    Interlocked.CompareExchange(ref _subEmptyReported, 1, 0) != 0))
                return;
            _telemetry.Track("sub_empty", "info", message);
        }

        // Сервер уже решил: узел есть, но транспорта Cydatra пока не умеет. Пробовать
        // другие пути бессмысленно, а «обратитесь в поддержку» ввело бы в заблуждение.
        private bool ReportUnsupportedSubscription(int epoch, SubscriptionResult subscription)
        {
            // A null result or one with nothing unsupported returns false, so the caller carries
            // on with its normal empty-profile handling.
            if (subscription == null || !subscription.AnyUnsupported)
                return false;

            string reason = subscription.UnsupportedSummary;
            AppLog.Write("subscription_unsupported " + reason +
                         " usable=" + subscription.Profiles.Count.ToString(
                             CultureInfo.InvariantCulture));

            // In a mixed subscription, where some nodes are unsupported and some usable, the
            // unsupported ones are only logged and the method returns false. The flow then
            // continues with the usable profiles.
            if (!subscription.UnsupportedOnly)
                return false;

            TrackSubEmptyOnce("unsupported transport: " + reason);
            // Passes false as the third argument, unlike the ended-subscription path, which passes
            // true. Returning true tells the caller the attempt has already been failed.
            FailUnlessStale(epoch, UnsupportedTransportText, false);
            return true;
        }

        // Нераспознанные ссылки отсекаются до выгрузки: если не осталось ни одной
        // пригодной, подключение завершается сообщением об обновлении.
        private List<VlessLink> ApplyBuildableFilter(int epoch, List<VlessLink> profiles)
        {
            BuildableLinkSet buildable = XrayTransport.SelectBuildable(profiles);
            // When nothing was dropped, the caller's own list instance comes back unchanged.
            // Otherwise the caller gets a new list.
            if (!buildable.AnyDropped)
                return profiles;

            AppLog.Write("links_unbuildable " + buildable.Summary +
                         " usable=" + buildable.Links.Count.ToString(CultureInfo.InvariantCulture));
            // A null return means the attempt has already been failed with the update message. The
            // caller must stop rather than treat null as an empty list.
            if (buildable.Links.Count == 0)
            {
                TrackSubEmptyOnce("unbuildable links: " + buildable.Summary);
                FailUnlessStale(epoch, UnsupportedTransportText, false);
                return null;
            }

            return new List<VlessLink>(buildable.Links);
        }

        // Кэш берём, только если он читается и под выбранную локацию: тот же файл
        // хранит подборку других локаций, и старый снимок нельзя считать пригодным.
        private static List<VlessLink> LoadConnectableCache(out SubscriptionSnapshot snapshot)
        {
            snapshot = SubscriptionCacheStore.Load();
            if (snapshot == null)
                return null;

            string location = SubscriptionCacheStore.ConnectLocation;
            if (!SubscriptionCacheStore.MatchesLocation(snapshot, location))
            {
                AppLog.Write("connect_from_cache skip: снимок под " +
                             ServerLocations.HeaderValue(snapshot.Location) + ", выбор " +
                             ServerLocations.HeaderValue(location));
                return null;
            }

            List<VlessLink> cached = SubscriptionCacheStore.ParseLinks(snapshot);
            // The first argument is always true here, because a snapshot was loaded. Freshness
            // then depends on there being parsed links, on the snapshot status and on the expiry
            // compared with the current UTC time.
            bool fresh = ConnectFallbackPolicy.ShouldConnectFromCache(
                true, cached.Count > 0, snapshot.Status, snapshot.ExpireAtUtc, DateTime.UtcNow);

            return fresh ? cached : null;
        }

        // Снимок из кэша может принадлежать уже закончившейся подписке:
        // проверяем и статус, и дату окончания.
        private bool FailIfCacheSubscriptionEnded(int epoch, SubscriptionSnapshot snapshot)
        {
            if (snapshot == null)
                return false;

            // Either condition is enough. An expiry equal to the current UTC instant already
            // counts as ended. A snapshot with no expiry is judged by its status alone.
            bool ended = ExpiredSubscriptionPolicy.IsEnded(snapshot.Status) ||
                         (snapshot.ExpireAtUtc.HasValue &&
                          snapshot.ExpireAtUtc.Value <= DateTime.UtcNow);
            if (!ended)
                return false;

            AppLog.Write("connect_blocked_expired: cached subscription snapshot " +
                         (snapshot.Status ?? "?"));
            TrackSubEmptyOnce("cached subscription ended: " +
                              (snapshot.Status ?? "no status"));
            // Passes true here, unlike the unsupported-transport failures. The note text depends
            // on whether the account was on a trial.
            FailUnlessStale(epoch, SubscriptionEndedNote(), true);
            NoteTrialBlock("cached_sub", false);
            return true;
        }

        /// <summary>
        /// Covers both a stub subscription and a real subscription that returned no vless links.
        /// Only the telemetry text tells the two apart, while the card comes from
        /// SubscriptionAccessPolicy.CardForStub.
        /// </summary>
        private void FailForStub(int epoch, SubscriptionResult subscription)
        {
            bool stub = subscription.IsStub;
            TrackSubEmptyOnce(stub
                ? "subscription stub: " + (subscription.Title ?? "?") +
                  (subscription.SubState == null ? string.Empty
                      : " x-sub-state=" + subscription.SubState)
                : "subscription returned no vless links");
            // The cache is cleared before the card is shown. A later connect then cannot fall back
            // to links from the subscription the server just refused.
            SubscriptionCacheStore.Clear();
            SubscriptionDeniedCard card = SubscriptionAccessPolicy.CardForStub(subscription);
            AppLog.Write("sub_stub card=" + card.ToString() +
                         " x-sub-state=" + (subscription.SubState ?? "-") +
                         " announce=" + (string.IsNullOrEmpty(subscription.Announce) ? "0" : "1"));
            FailWithDeniedCard(epoch, card, subscription.Announce);
        }

        // Спрашиваем после полного провала всех узлов.
        private SubscriptionDeniedCard QuerySubscriptionAccess(int epoch, bool internetSeen,
                                                               bool preconnectAllowed,
                                                               out SubscriptionAccess access,
                                                               out string logTag)
        {
            access = null;
            string token = CachedToken();
            // If the precheck already received an "allowed" answer, the server is not asked again
            // after the nodes fail. The log tag records this as "preallowed".
            if (preconnectAllowed)
            {
                AppLog.Write("sub_access skip stage=all_nodes_failed preallowed");
                logTag = "preallowed";
                return SubscriptionDeniedCard.None;
            }
            if (!SubscriptionAccessPolicy.ShouldCheck(internetSeen, !string.IsNullOrEmpty(token)))
            {
                AppLog.Write("sub_access skip stage=all_nodes_failed internet=" +
                             (internetSeen ? "1" : "0") + " token=" +
                             (string.IsNullOrEmpty(token) ? "0" : "1"));
                logTag = "skip";
                return SubscriptionDeniedCard.None;
            }
            // The wait here is 5000 ms, compared with 3000 ms in the preconnect check, because
            // this call runs only after every node has failed.
            return CallSubscriptionAccess(epoch, "all_nodes_failed", token, 5000, out access, out logTag);
        }

        // Решение ДО поднятия TUN. /v1/sub/access бьёт по серверу с кулдауном.
        private SubscriptionDeniedCard PrecheckSubscriptionAccess(int epoch, string source,
                                                                  bool manualKey,
                                                                  out SubscriptionAccess access,
                                                                  out bool preconnectAllowed)
        {
            access = null;
            preconnectAllowed = false;
            string token = CachedToken();
            // The source actually used for the policy can differ from the one passed in while
            // _reconnecting is set.
            string effective = ConnectSourcePolicy.Effective(source, _reconnecting);
            DateTime now = DateTime.UtcNow;
            // The last-check time is kept as ticks in a long, so Interlocked.Read and Exchange can
            // share it safely across threads without a lock.
            DateTime lastPrecheck = new DateTime(
                Interlocked.Read(ref _lastPrecheckTicks), DateTimeKind.Utc);
            if (!SubscriptionAccessPolicy.ShouldPrecheck(effective, manualKey,
                    !string.IsNullOrEmpty(token), lastPrecheck, now))
            {
                AppLog.Write("sub_access skip stage=preconnect source=" + effective +
                             " manual_key=" + (manualKey ? "1" : "0") + " token=" +
                             (string.IsNullOrEmpty(token) ? "0" : "1"));
                return SubscriptionDeniedCard.None;
            }
            // The time is stamped before the request goes out. A check that times out or fails
            // still starts the cooldown, so repeated connects do not hammer the endpoint.
            Interlocked.Exchange(ref _lastPrecheckTicks, now.Ticks);

            string ignored;
            CallSubscriptionAccess(epoch, "preconnect", token, 3000, out access, out ignored);
            // The card is derived even when the call failed or was stale and access stayed null.
            // In that case PreconnectCard decides, and it also sets preconnectAllowed for a later
            // QuerySubscriptionAccess.
            return SubscriptionAccessPolicy.PreconnectCard(access, out preconnectAllowed);
        }

        /// <summary>
        /// Every path assigns logTag: "stale", "fail", "just_paid", "allowed" or "denied:" followed
        /// by the reason or "-". Network errors never produce a denial card; they become None, so a
        /// failed check does not block connecting.
        /// </summary>
        private SubscriptionDeniedCard CallSubscriptionAccess(int epoch, string stage,
                                                              string token, int timeoutMs,
                                                              out SubscriptionAccess access,
                                                              out string logTag)
        {
            access = null;
            if (IsStale(epoch))
            {
                AppLog.Write("sub_access skip stage=" + stage + " stale");
                logTag = "stale";
                return SubscriptionDeniedCard.None;
            }

            SubscriptionAccess result;
            try { result = _api.GetSubscriptionAccess(token, timeoutMs); }
            catch (Exception ex)
            {
                AppLog.Write("sub_access_fail stage=" + stage + " " + ex.GetType().Name + ": " + ex.Message);
                logTag = "fail";
                return SubscriptionDeniedCard.None;
            }

            AppLog.Write(result.SummaryAt(stage));
            // The call can block for up to timeoutMs, and the attempt may be replaced during that
            // time. A second stale check keeps an old answer from setting access or producing a
            // card.
            if (IsStale(epoch))
            {
                AppLog.Write("sub_access skip stage=" + stage + " stale");
                logTag = "stale";
                return SubscriptionDeniedCard.None;
            }

            access = result;
            SubscriptionDeniedCard card = SubscriptionAccessPolicy.CardFor(result);
            // Пришли с оплаты: отказ trial_disabled сразу после платежа пропускаем,
            // любой другой отказ показываем как есть.
            if (card == SubscriptionDeniedCard.TrialDisabled
                && _paymentSettle.JustSettled(Environment.TickCount))
            {
                AppLog.Write("sub_access skip stage=" + stage + " just_paid trial_disabled");
                // access is cleared together with the card, so callers see a just-paid skip the
                // same way they see a call that produced no answer.
                access = null;
                logTag = "just_paid";
                return SubscriptionDeniedCard.None;
            }
            if (card == SubscriptionDeniedCard.None)
            {
                logTag = "allowed";
                return SubscriptionDeniedCard.None;
            }
            logTag = "denied:" + (string.IsNullOrEmpty(result.Reason) ? "-" : result.Reason);
            return card;
        }

        // race-guard: запоздалая карточка не должна накладываться на уже живое
        // подключение/переподключение.
        private void FailWithSubscriptionDenied(int epoch, SubscriptionDeniedCard card,
                                                SubscriptionAccess access, string stage)
        {
            // A stale attempt does nothing at all. There is no telemetry, no cache clear and no
            // card, so a live connection keeps both its cache and its screen.
            if (IsStale(epoch))
                return;
            TrackSubAccessDeniedOnce(access, stage);
            SubscriptionCacheStore.Clear();
            FailWithDeniedCard(epoch, card, null);
        }

        private void TrackSubAccessDeniedOnce(SubscriptionAccess access, string stage)
        {
            // Uses its own flag, _subAccessReported, separate from _subEmptyReported. A denial can
            // therefore be reported even after an empty-subscription event was sent. The caller
            // must pass a non-null access.
            if (!ExpiredSubscriptionPolicy.ShouldReportSubEmpty(
                    Interlocked.CompareExchange(ref _subAccessReported, 1, 0) != 0))
                return;
            // Any stage other than "preconnect" is reported as the after-all-nodes-failed phase.
            string phase = stage == "preconnect"
                ? "before connect"
                : "after all nodes failed";
            _telemetry.Track("sub_empty", "info", "subscription access denied " + phase +
                ": reason=" + (string.IsNullOrEmpty(access.Reason) ? "-" : access.Reason) +
                " trial=" + (access.IsTrial ? "1" : "0") +
                " panel=" + (string.IsNullOrEmpty(access.PanelPath) ? "?" : access.PanelPath));
        }

        private string SubscriptionEndedNote()
        {
            if (!TrialNoticeWasTrial())
                return "Продление вернёт доступ сразу";
            return "Выберите тариф — доступ вернётся сразу";
        }

        private DateTime? AccountExpiresAtUtc()
        {
            // _account is copied once into a local, so a concurrent replacement cannot change it
            // between the null check and the parse.
            AccountState account = _account;
            if (account == null || string.IsNullOrEmpty(account.ExpireAt))
                return null;

            DateTime parsed;
            // AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal
            // converts one that has an offset. For example, a time written with +03:00 comes back
            // three hours earlier, with Kind set to Utc. Text that does not parse yields null
            // rather than an error.
            return DateTime.TryParse(account.ExpireAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)
                ? (DateTime?)parsed
                : null;
        }

        private static string FirstSentence(string text)
        {
            string t = (text ?? string.Empty).Trim();
            // Only a period followed by a space ends a sentence, and a match at index 0 is
            // ignored. For example, "Done. Retry later" becomes "Done.", while "v1.2 failed" stays
            // whole.
            int dot = t.IndexOf(". ", StringComparison.Ordinal);
            if (dot > 0)
                t = t.Substring(0, dot + 1);
            // The result is capped at 110 characters. A 150-character sentence keeps its first 109
            // characters, drops trailing spaces and gets one ellipsis character added.
            if (t.Length > 110)
                t = t.Substring(0, 109).TrimEnd() + "…";
            return t;
        }

        private static string DescribeApiError(ApiException ex)
        {
            switch (ex.Code)
            {
                case AuthRequiredCode: return SignedOutSignInText;
                case "rate_limited":
                    // Minutes use integer division with a floor of 1. For example, 30 seconds
                    // shows 1, 150 seconds shows 2 and 3600 seconds shows 60. A zero or negative
                    // value gives the wording without a number.
                    return ex.RetryAfterSeconds > 0
                        ? "Слишком много запросов. Повторите через " +
                          Math.Max(1, ex.RetryAfterSeconds / 60).ToString(CultureInfo.InvariantCulture) + " мин."
                        : "Слишком много запросов. Повторите позже.";
                case "bad_hwid": return "Не удалось определить устройство — перезапустите компьютер и напишите в поддержку.";
                case "network_error": return NetworkErrorText();
                case BadSubUrlCode: return "Это не похоже на ключ — проверьте, что скопировали его целиком. Уберите его в настройках или впишите заново.";
                default: return "Сервер ответил ошибкой. Попробуйте позже.";
            }
        }

        private static string NetworkErrorText()
        {
            // The default text is passed in and compared by reference. Anything
            // DescribeNetworkFailure returns as a different string object counts as a diagnosis
            // and is logged before being shown.
            string text = SecureTransport.DescribeNetworkFailure(
                "Нет сети или сервер недоступен. Повторите попытку.");
            if (!ReferenceEquals(text, "Нет сети или сервер недоступен. Повторите попытку."))
                AppLog.Write("tls_diagnosis_shown " + text);
            return text;
        }

        private static string TunExePath
        {
            // The TUN helper and the driver DLL are looked up in the folder of the running
            // executable, not in the working directory.
            get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "cydatra-tun.exe"); }
        }

        private static string TunDriverPath
        {
            get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "wintun.dll"); }
        }

        private static string TunLogPath { get { return AppPaths.TunLogPath; } }

        // Главный путь Э9 — TUN. Не хватает драйвера или снят VPN-allow — так прямо и
        // говорим: какой файл, что сделать.
        private TunnelDiagnosis DescribeTunnelBlocker()
        {
            // Refresh is called with false. A null result means the tunnel is available and
            // nothing blocks it.
            TunnelDiagnosis diagnosis = TunnelGate.Refresh(false);
            return diagnosis.Available ? null : diagnosis;
        }

        // Провал TUN уже подтвердил факт: драйвер не встаёт. Перепробы в том же сеансе
        // просят ровно то же, поэтому блок сеанса их пропускает.
        private TunnelDiagnosis DescribeSessionBlock(string source)
        {
            TunnelSessionBlock block = TunnelGate.SessionBlock;
            int now = Environment.TickCount;
            bool manual = string.Equals(source, "manual", StringComparison.Ordinal);
            // A null return means this attempt may go ahead. The manual flag is true only for the
            // exact ordinal source "manual", and the block decides on its own whether that changes
            // the skip.
            if (!block.ShouldSkipAttempt(manual, now))
                return null;

            AppLog.Write("tun_session_block skip reason=DriverInstallFailed" +
                         " code=" + (block.Codes ?? "none") +
                         " age_s=" + (block.AgeMs(now) / StartupRestoreNoticeMs).ToString(
                             CultureInfo.InvariantCulture) +
                         " source=" + (source ?? "unknown") +
                         " count=" + block.Count.ToString(CultureInfo.InvariantCulture));
            return block.Describe();
        }

        // Таймаут сам по себе ничего не объясняет: причину выводим из окружения
        // или из лога туннеля.
        private TunnelDiagnosis DescribeTunnelFailure(Exception ex)
        {
            // Causes are checked in a fixed order: another VPN, then route setup, then an adapter
            // timeout, and only then the tunnel log. The more specific exception types come first,
            // so they never reach log parsing.
            OtherVpnActiveException otherVpn = ex as OtherVpnActiveException;
            if (otherVpn != null)
            {
                AppLog.Write("vpn_coexistence fallback=browser_only reason=" + otherVpn.Reason);
                return TunnelCapability.Describe(TunnelBlockReason.OtherVpnActive);
            }

            if (ex is NetworkRoutesException)
                return TunnelCapability.Describe(TunnelBlockReason.TrafficRoutingFailed);

            TunAdapterTimeoutException timeout = ex as TunAdapterTimeoutException;
            if (timeout != null)
            {
                EnvironmentReport environment = TunnelGate.Environment;
                TunnelBlockReason toReason = TunnelFailure.ClassifyTimeout(environment);
                AppLog.Write("tun_failure_classified " + toReason.ToString());
                AppLog.Write("tun_fail_code reason=" + toReason.ToString() + " code=none" +
                             " ex=" + ex.GetType().Name +
                             " waited_ms=" + timeout.WaitedMs.ToString(CultureInfo.InvariantCulture) +
                             " budget_ms=" + timeout.TimeoutMs.ToString(CultureInfo.InvariantCulture));
                WriteTunnelFailureEvidence();
                // AdapterNeverUp is not remembered, and unlike the log-based branch the timeout
                // branch never calls NoteSessionFailure. A timeout therefore does not start a
                // session block against later retries.
                if (toReason != TunnelBlockReason.AdapterNeverUp)
                    TunnelGate.Remember(toReason);
                return environment != null
                    ? TunnelCapability.Describe(toReason, environment.OsArch, environment.OsHeader)
                    : TunnelCapability.Describe(toReason);
            }

            // Only the last 4096 characters of the tunnel log are used to classify the failure and
            // extract the code. The evidence writer reads a wider 16384-character tail.
            string tunLog = TunProcess.ReadLogTail(TunLogPath, 4096);
            TunnelBlockReason reason = TunnelGate.Explain(tunLog);
            AppLog.Write("tun_failure_classified " + reason.ToString());
            string code = TunnelFailureCode.Extract(tunLog);
            string detail = NetworkFailureDetail.Describe(ex);
            AppLog.Write("tun_fail_code reason=" + reason.ToString() + " code=" +
                         (code == null ? "none" : code) + " ex=" + ex.GetType().Name +
                         (detail.Length > 0 ? " " + detail : string.Empty));
            WriteTunnelFailureEvidence();
            // Both the gate and the session block record this failure. Later attempts in the same
            // session can then be skipped through DescribeSessionBlock.
            TunnelGate.Remember(reason);
            TunnelGate.NoteSessionFailure(reason, code);
            EnvironmentReport envReport = TunnelGate.Environment;
            return envReport != null
                ? TunnelCapability.Describe(reason, envReport.OsArch, envReport.OsHeader)
                : TunnelCapability.Describe(reason);
        }

        private static string ReadCoreLogTail()
        {
            // The tail is redacted before it is returned. Any read or redaction error yields null,
            // which WriteCoreTailLines treats as nothing to write.
            try { return CoreLogTailRedactor.Redact(XrayProcess.ReadLogTail(AppPaths.CoreLogPath, 16384)); }
            catch (Exception) { return null; }
        }

        private static void WriteCoreTailLines(string tail)
        {
            if (string.IsNullOrEmpty(tail))
                return;
            // Empty lines from CR/LF splitting are removed before the tail is prepared. Each log
            // entry is numbered as i/total so the pieces can be put back together in order.
            List<string> lines = WireLines.PrepareTail(tail.Split(new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries), 470, 4000);
            for (int i = 0; i < lines.Count; i++)
                AppLog.Write("core_tail " + (i + 1).ToString(CultureInfo.InvariantCulture) + "/" +
                             lines.Count.ToString(CultureInfo.InvariantCulture) + ": " + lines[i]);
        }

        private static string ReadCoreLogSince(long offset)
        {
            // Reads the core log from a given offset and caps it at CoreCircleMaxChars. Failures
            // return null, just as ReadCoreLogTail does.
            try { return CoreLogTailRedactor.Redact(XrayProcess.ReadLogFrom(AppPaths.CoreLogPath, offset, CoreCircleMaxChars)); }
            catch (Exception) { return null; }
        }

        // Хвосты логов пишем построчно и не чаще одного раза за EvidenceIntervalMs.
        private static void WriteTunnelFailureEvidence()
        {
            int now = Environment.TickCount;
            lock (EvidenceSync)
            {
                // The first call always writes, because _evidenceWrittenOnce starts false. After
                // that, calls within EvidenceIntervalMs of the last write only log how many were
                // skipped. The lock covers only this bookkeeping; the file reads below run outside
                // it.
                if (_evidenceWrittenOnce && now - _lastEvidenceTick < EvidenceIntervalMs)
                {
                    _evidenceSkipped++;
                    AppLog.Write("tun_tail skipped since_ms=" +
                                 (now - _lastEvidenceTick).ToString(CultureInfo.InvariantCulture) +
                                 " skipped=" + _evidenceSkipped.ToString(CultureInfo.InvariantCulture));
                    return;
                }
                _evidenceWrittenOnce = true;
                _lastEvidenceTick = now;
                _evidenceSkipped = 0;
            }
            // The adapter facts are logged before any file read, so they appear even when reading
            // the tunnel log fails.
            AppLog.Write("tun_tail env " + EnvironmentReport.DescribeAdapterFacts());
            string tail;
            try { tail = TunProcess.ReadLogTail(TunLogPath, 16384); }
            catch (Exception ex)
            {
                AppLog.Write("tun_tail read_fail " + ex.GetType().Name);
                return;
            }
            WriteEvidenceLines("tun_tail", SplitTail(tail));

            // Сбои установки драйвера видны только в журнале SetupAPI: берём его
            // свежий хвост за последние минуты.
            SetupApiLog.ReadResult parsed;
            SetupApiLog.Stats stats;
            IList<string> lines;
            try
            {
                // Reads up to 262144 bytes from the end of the SetupAPI log. A null Text means the
                // read failed; the reason is in Error, and the rest of the evidence step is
                // skipped.
                parsed = SetupApiLog.ReadTail(SetupApiLog.DefaultPath(), 262144);
                if (parsed.Text == null)
                {
                    AppLog.Write("setupapi_tail read_fail " + parsed.Error);
                    return;
                }
                // The cutoff is five minutes before the current local time.
                lines = SetupApiLog.Extract(parsed.Text,
                    DateTime.Now.AddMinutes(-5), 3, 60, out stats);
            }
            catch (Exception ex)
            {
                AppLog.Write("setupapi_tail read_fail " + ex.GetType().Name);
                return;
            }
            AppLog.Write("setupapi_tail bytes=" + parsed.Bytes.ToString(CultureInfo.InvariantCulture) +
                         " " + stats.Describe());
            WriteEvidenceLines("setupapi_tail", lines);
        }

        private static IList<string> SplitTail(string tail)
        {
            List<string> lines = new List<string>();
            // Never returns null. An empty or null tail gives an empty list, which
            // WriteEvidenceLines logs as "none".
            if (string.IsNullOrEmpty(tail))
                return lines;
            lines.AddRange(tail.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            return lines;
        }

        private static void WriteEvidenceLines(string prefix, IList<string> lines)
        {
            if (lines == null || lines.Count == 0)
            {
                AppLog.Write(prefix + " none");
                return;
            }
            // Every source line is split again by WireLines.Split with 470. The numbering
            // therefore counts the resulting pieces, not the original lines.
            List<string> out_ = new List<string>(lines.Count);
            foreach (string line in lines)
                out_.AddRange(WireLines.Split(line, 470));
            for (int i = 0; i < out_.Count; i++)
                AppLog.Write(prefix + " " + (i + 1).ToString(CultureInfo.InvariantCulture) + "/" +
                             out_.Count.ToString(CultureInfo.InvariantCulture) + ": " + out_[i]);
        }

        private bool RestoreSystemProxyCore(string where)
        {
            try
            {
                // A successful Disable resets _proxyStuckWarned, so a later failure in the same
                // session shows the warning again.
                if (_systemProxy.Disable())
                {
                    _proxyStuckWarned = false;
                    return true;
                }
                AppLog.Write("proxy_restore_blocked " + where);
            }
            catch (Exception ex)
            {
                AppLog.Write("proxy_restore_fail " + where + " " + ex.GetType().Name + ": " + ex.Message);
            }

            // The failure path is reached both when Disable returns false and when it throws.
            // Telemetry errors are swallowed so they cannot stop the guard and the warning that
            // follow.
            try
            {
                _telemetry.Track("connect_fail", "error", "system proxy could not be restored",
                    new Dictionary<string, string> { { "proxyBlock", "Restore" }, { "where", where } });
                _telemetry.Flush();
            }
            catch (Exception) {}
            // ArmProxyGuard is run through OnUi because this method can be called off the UI
            // thread.
            OnUi(new MethodInvoker(delegate { ArmProxyGuard("stuck"); }));

            // Предупреждение — один раз на сеанс.
            if (!_proxyStuckWarned)
            {
                _proxyStuckWarned = true;
                WarnProxyStuck();
            }
            return false;
        }

        // Показывается в потоке UI: с владельцем, если окно видно, иначе без него.
        private void WarnProxyStuck()
        {
            // Nothing is shown in demo mode or while the session is ending. Off the UI thread, the
            // call re-posts itself through OnUi and returns.
            if (_demo || _sessionEnding)
                return;
            if (InvokeRequired)
            {
                OnUi(new MethodInvoker(WarnProxyStuck));
                return;
            }
            string text =
                "Windows не дала вернуть настройки прокси в прежний вид. Сейчас браузеры ходят через выключённый VPN, и страницы в них открываться не будут." +
                Environment.NewLine + Environment.NewLine +
                "Верните их сами: «Панель управления» → «Свойства обозревателя» → вкладка «Подключения» → «Настройка сети» → снимите галочку «Использовать прокси-сервер для локальных подключений». Интернет вернётся сразу.";
            try
            {
                // The form is used as the owner only while it is alive, has a handle and is
                // visible. Otherwise the box is shown without an owner, so it still appears when
                // the window is hidden.
                if (!IsDisposed && !Disposing && IsHandleCreated && Visible)
                    MessageBox.Show(this, text, "Cydatra", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                else
                    MessageBox.Show(text, "Cydatra", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                AppLog.Write("proxy_warn_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private TunnelDiagnosis ExplainProxyBlock(SystemProxyBlockedException ex,
                                                  ProxyBlockReason hint,
                                                  TunnelDiagnosis modeBlocker)
        {
            AppLog.Write("proxy_blocked " + ex.Reason + ": " + ex.Message);
            // "refused" is sent as the proxyApply telemetry value. ExplainProxyNotApplied sends
            // the ProxyApplyResult name in that slot.
            return ExplainProxyTrouble(ex.Reason, hint, "refused", modeBlocker);
        }

        private TunnelDiagnosis ExplainProxyNotApplied(ProxyApplyResult applied, ProxyBlockReason hint,
                                                       TunnelDiagnosis modeBlocker)
        {
            AppLog.Write("proxy_not_applied " + applied + " hint=" + hint);
            // The reason comes from the hint through ExplainNotApplied, while the hint itself is
            // also reported separately.
            return ExplainProxyTrouble(ProxyCapability.ExplainNotApplied(hint), hint, applied.ToString(),
                                       modeBlocker);
        }

        private TunnelDiagnosis ExplainProxyTrouble(ProxyBlockReason reason, ProxyBlockReason hint,
                                                    string applied, TunnelDiagnosis modeBlocker)
        {
            // Вызывающие уже ходили в среду за блокером режима: ответ берётся готовым.
            TunnelDiagnosis blocker;
            if (modeBlocker != null)
            {
                blocker = modeBlocker;
            }
            else
            {
                // If refreshing the environment throws, the blocker becomes null and the
                // explanation still goes ahead without a mode blocker.
                try { blocker = TunnelGate.Refresh(false); }
                catch (Exception ex)
                {
                    AppLog.Write("proxy_block_env_fail " + ex.GetType().Name);
                    blocker = null;
                }
            }
            TunnelDiagnosis d = ProxyCapability.Describe(reason, blocker);
            AppLog.Write("proxy_blocked_explained " + d.Code + " fix=" + d.Fix);
            _telemetry.Track("connect_fail", "error", "proxy blocked: " + d.Code,
                new Dictionary<string, string>
                {
                    { "proxyBlock", reason.ToString() }, { "proxyHint", hint.ToString() },
                    { "proxyApply", applied },
                    { "modeBlock", blocker == null || blocker.Available ? "none" : blocker.Reason.ToString() },
                    { "arch", AppSettings.Arch }
                });
            _telemetry.Flush();
            return d;
        }

        private SystemProxyState ReadProxyStateSafely()
        {
            // A null return means the state could not be read, so callers must handle null.
            try { return _systemProxy.ReadState(); }
            catch (Exception ex)
            {
                AppLog.Write("proxy_state_read_fail " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        private static bool IsElevated()
        {
            return EnvironmentReport.IsElevated();
        }

        private bool StartTunnelAdapter(TunnelPlan plan, int epoch)
        {
            // This overload always passes true as the third argument.
            return StartTunnelAdapter(plan, epoch, true);
        }
    }
}
