/*
 * Builds connectivity, self-heal and update-prompt telemetry as TelemetryEvent objects whose Data
 * maps string keys to string values. Every builder except UpdatePrompt starts from Common, which
 * stamps the ConnectContext ids, mode and bypass flag and then merges the location snapshot.
 * Integers are written with the invariant culture. Optional fields are added only when they carry
 * a value: negative timings or ages, empty strings and null flags leave their keys out entirely.
 * The short NodeProbeFail overloads all reach the VerifyResult overload, which unpacks the probe
 * into the field-level overload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cydatra.Core
{
    // Builders for the connectivity telemetry payloads.
    // Each event also carries the context's location snapshot.
    public sealed class ConnectContext
    {
        /// <summary>
        /// Sequence ids and the attempt number are written as invariant-culture integers into
        /// launch_seq, connect_seq and attempt on every event built from this context.
        /// </summary>
        public int LaunchSeq;
        public int ConnectSeq;
        public int Attempt;
        /// <summary>
        /// Sent as "mode", with null written as an empty string; ModeFull and ModeBrowser below are
        /// the mode literals this class defines.
        /// </summary>
        public string Mode;
        /// <summary>
        /// Sent as bypass_off, written as "1" or "0".
        /// </summary>
        public bool ApiBypassOff;
        // Location snapshot merged into every event.
        public Dictionary<string, string> Location;
    }

    // Fixed literal values used by the connectivity event protocol.
    public static class ConnectivityEvents
    {
        // Connection modes.
        public const string ModeFull = "full";
        public const string ModeBrowser = "browser";
        // connect_verified.data.source and all_nodes_failed.data.trigger.
        public const string SourceManual = "manual";
        public const string SourceAuto = "auto";
        public const string SourceAutostart = "autostart";
        public const string SourceReconnect = "reconnect";
        public const string TriggerConnect = "connect";
        public const string TriggerReconnect = "reconnect";
        // Verdict used when the core process itself failed.
        public const string VerdictCoreExit = "core_exit";
        // Tunnel break causes.
        public const string CauseClosed = "tunnel_closed";
        public const string CauseSilent = "tunnel_silent";
        public const string CauseReset = "tunnel_reset";
        public const string CauseUnknown = "unknown";
        // all_nodes_failed.data.internet_by - how internet=1 was proven.
        public const string InternetByDirect = "direct";
        public const string InternetByNodeTcp = "node_tcp";
        public const string InternetByErrClass = "err_class";
        // Update event sources.
        public const string UpdateSourceHeartbeat = "heartbeat";
        public const string UpdateSourceManifest = "manifest";
        public const string UpdateSourceStartup = "startup";
        // probe_unavailable data.err values.
        public const string ProbeErrProbe5xx = "probe_5xx";
        public const string ProbeErrProbeTimeout = "probe_timeout";
        /// <summary>
        /// ProbeUnavailable falls back to this value when it is given a null or empty err.
        /// </summary>
        public const string ProbeErrOther = "other";

        /// <summary>
        /// Info-level event. The keys tried, total_ms, reconnect, source and cycle are always
        /// present. Probe timings appear only when they are non-negative, variant only when it is
        /// non-empty, and p2_no_204 only when the flag is set, so a missing p2_no_204 key means
        /// false rather than "0".
        /// </summary>
        public static TelemetryEvent ConnectVerified(
            ConnectContext ctx,
            string node,
            int tried,
            int probeTcpMs,
            int probeTunnelMs,
            int totalMs,
            bool autoReconnect,
            string source,
            int cycle,
            bool p2Non204 = false,
            string variant = null)
        {
            Dictionary<string, string> data = Common(ctx);
            data["node"] = node ?? string.Empty;
            AddVariant(data, variant);
            data["tried"] = Num(tried);
            AddMs(data, "probe_tcp_ms", probeTcpMs);
            AddMs(data, "probe_tunnel_ms", probeTunnelMs);
            data["total_ms"] = Num(totalMs);
            data["reconnect"] = autoReconnect ? "1" : "0";
            data["source"] = source ?? string.Empty;
            data["cycle"] = Num(cycle);
            if (p2Non204)
            {
                data["p2_no_204"] = "1";
            }

            return new TelemetryEvent
            {
                Type = "connect_verified",
                Level = "info",
                Message = "connect_verified",
                Data = data
            };
        }

        /// <summary>
        /// Field-level builder that every other NodeProbeFail overload reaches. The verdict string
        /// doubles as the event message and the level is fixed at warning. A null directOk is
        /// reported as "skip", while err, cause, key and subscription ages, and reply headers are
        /// added only when they carry a value.
        /// </summary>
        public static TelemetryEvent NodeProbeFail(
            ConnectContext ctx,
            string node,
            string stage,
            string verdict,
            string directOk,
            string error,
            int probeTcpMs,
            int probeTunnelMs,
            bool failover,
            int elapsedMs,
            string cause = null,
            int keySeenS = -1,
            bool? subStale = null,
            string subStaleReason = null,
            int subStaleAgeS = -1,
            string variant = null,
            string respServer = null,
            string respHead = null)
        {
            Dictionary<string, string> data = Common(ctx);
            data["node"] = node ?? string.Empty;
            AddVariant(data, variant);
            data["stage"] = stage ?? string.Empty;
            data["verdict"] = verdict ?? string.Empty;
            data["direct_ok"] = directOk ?? "skip";
            if (!string.IsNullOrEmpty(error))
            {
                data["err"] = error;
            }

            AddMs(data, "probe_tcp_ms", probeTcpMs);
            AddMs(data, "probe_tunnel_ms", probeTunnelMs);
            data["failover"] = failover ? "1" : "0";
            data["elapsed_ms"] = Num(elapsedMs);
            if (!string.IsNullOrEmpty(cause))
            {
                data["cause"] = cause;
            }
            // Optional keys are written after the fixed ones; none of their names clash with the
            // keys set above.
            AddKeyAge(data, keySeenS, subStale, subStaleReason, subStaleAgeS);
            AddReply(data, respServer, respHead);

            return new TelemetryEvent
            {
                Type = "node_probe_fail",
                Level = "warning",
                Message = verdict,
                Data = data
            };
        }

        /// <summary>
        /// Shortest overload: it passes no cause, a key age of -1 and a null stale flag, so cause,
        /// key_seen_s and sub_stale are all omitted.
        /// </summary>
        public static TelemetryEvent NodeProbeFail(
            ConnectContext ctx,
            string node,
            VerifyResult probe,
            bool failover)
        {
            return NodeProbeFail(ctx, node, probe, failover, null, -1, null);
        }

        /// <summary>
        /// Passes a null reason and an age of -1, so sub_stale_reason and sub_stale_age never
        /// appear through this overload.
        /// </summary>
        public static TelemetryEvent NodeProbeFail(
            ConnectContext ctx,
            string node,
            VerifyResult probe,
            bool failover,
            string cause,
            int keySeenS,
            bool? subStale)
        {
            return NodeProbeFail(ctx, node, probe, failover, cause, keySeenS, subStale, null, -1);
        }

        /// <summary>
        /// Unpacks the VerifyResult, turning its numeric verdict into a name with
        /// VerifyPolicy.VerdictName; probe must not be null, because its members are read directly.
        /// </summary>
        public static TelemetryEvent NodeProbeFail(
            ConnectContext ctx,
            string node,
            VerifyResult probe,
            bool failover,
            string cause,
            int keySeenS,
            bool? subStale,
            string subStaleReason,
            int subStaleAgeS,
            string variant = null)
        {
            return NodeProbeFail(
                ctx,
                node,
                probe.Stage,
                VerifyPolicy.VerdictName(probe.Verdict),
                probe.DirectOk,
                probe.Error,
                probe.ProbeTcpMs,
                probe.ProbeTunnelMs,
                failover,
                probe.ElapsedMs,
                cause,
                keySeenS,
                subStale,
                subStaleReason,
                subStaleAgeS,
                variant,
                probe.RespServer,
                probe.RespHead);
        }

        /// <summary>
        /// Copies the probe reply's server and head strings only when they are non-empty.
        /// </summary>
        private static void AddReply(IDictionary<string, string> data, string respServer, string respHead)
        {
            if (!string.IsNullOrEmpty(respServer)) data["resp_server"] = respServer;
            if (!string.IsNullOrEmpty(respHead)) data["resp_head"] = respHead;
        }

        /// <summary>
        /// A negative status is clamped to 0, and the resolved err value is reused as the message.
        /// For example, err null and status -1 give err=other, status=0 and message "other".
        /// </summary>
        public static TelemetryEvent ProbeUnavailable(
            ConnectContext ctx, string node, string err, int status)
        {
            Dictionary<string, string> data = Common(ctx);
            data["node"] = node ?? string.Empty;
            data["err"] = string.IsNullOrEmpty(err) ? ProbeErrOther : err;
            data["status"] = Num(status < 0 ? 0 : status);
            return new TelemetryEvent
            {
                Type = "probe_unavailable",
                Level = "warning",
                Message = data["err"],
                Data = data
            };
        }

        // Adds "variant" only when one is given.
        private static void AddVariant(IDictionary<string, string> data, string variant)
        {
            if (!string.IsNullOrEmpty(variant))
            {
                data["variant"] = variant;
            }
        }

        /// <summary>
        /// A keySeenS of -1, the default, means unknown and is omitted, and a null subStale omits
        /// sub_stale together with both detail keys. For example, subStale=false with reason "x"
        /// and age 30 writes only sub_stale=0.
        /// </summary>
        private static void AddKeyAge(
            IDictionary<string, string> data,
            int keySeenS,
            bool? subStale,
            string subStaleReason = null,
            int subStaleAgeS = -1)
        {
            if (keySeenS >= 0)
            {
                data["key_seen_s"] = Num(keySeenS);
            }
            if (subStale.HasValue)
            {
                data["sub_stale"] = subStale.Value ? "1" : "0";
                // Reason and age are only added when the subscription is stale.
                if (subStale.Value && !string.IsNullOrEmpty(subStaleReason))
                {
                    data["sub_stale_reason"] = subStaleReason;
                }
                if (subStale.Value && subStaleAgeS >= 0)
                {
                    data["sub_stale_age"] = Num(subStaleAgeS);
                }
            }
        }

        /// <summary>
        /// Error-level event for a cycle in which no node passed. Each tally contributes its
        /// summary and last entry only when it counted at least one item. internet_by is written
        /// only when internetAlive is true, because it records how internet=1 was established. The
        /// core log tail travels on the event itself, outside Data.
        /// </summary>
        public static TelemetryEvent AllNodesFailed(
            ConnectContext ctx,
            bool internetAlive,
            int tried,
            bool refreshed,
            VerdictTally tally,
            int totalMs,
            string trigger,
            string coreLogTail,
            VerdictTally causes = null,
            int keySeenS = -1,
            bool? subStale = null,
            string internetBy = null,
            string subStaleReason = null,
            int subStaleAgeS = -1)
        {
            Dictionary<string, string> data = Common(ctx);
            data["internet"] = internetAlive ? "1" : "0";
            data["tried"] = Num(tried);
            data["refreshed"] = refreshed ? "1" : "0";
            if (tally != null && tally.Total > 0)
            {
                data["verdict_summary"] = tally.Summary;
                data["last_verdict"] = tally.Last;
            }
            data["total_ms"] = Num(totalMs);
            data["trigger"] = trigger ?? string.Empty;
            if (causes != null && causes.Total > 0)
            {
                data["cause_summary"] = causes.Summary;
                data["last_cause"] = causes.Last;
            }
            AddKeyAge(data, keySeenS, subStale, subStaleReason, subStaleAgeS);
            if (internetAlive && !string.IsNullOrEmpty(internetBy))
            {
                data["internet_by"] = internetBy;
            }

            return new TelemetryEvent
            {
                Type = "all_nodes_failed",
                Level = "error",
                Message = "internet=" + (internetAlive ? "1" : "0"),
                Data = data,
                CoreLogTail = coreLogTail
            };
        }

        // An empty or "verified" last verdict is reported as core_exit.
        public static string LoopLastVerdict(string lastVerdict)
        {
            // The comparison is ordinal, so a value that differs from the verified name only in
            // letter case passes through unchanged.
            if (string.IsNullOrEmpty(lastVerdict)
                || string.Equals(
                    lastVerdict,
                    VerifyPolicy.VerdictName(VerifyVerdict.Verified),
                    StringComparison.Ordinal))
            {
                return VerdictCoreExit;
            }
            return lastVerdict;
        }

        public static TelemetryEvent ReconnectLoop(
            ConnectContext ctx,
            string node,
            string lastVerdict,
            ReconnectLoopDetector.LoopReport report)
        {
            // A null report yields count=0 and avg_uptime_s=0 instead of throwing. window_s is the
            // fixed 600 whatever the report holds, and last_verdict is filtered through
            // LoopLastVerdict.
            Dictionary<string, string> data = Common(ctx);
            data["count"] = Num(report == null ? 0 : report.Count);
            data["window_s"] = Num(600);
            data["node"] = node ?? string.Empty;
            data["last_verdict"] = LoopLastVerdict(lastVerdict);
            data["avg_uptime_s"] = Num(report == null ? 0 : report.AvgUptimeS);
            return new TelemetryEvent
            {
                Type = "reconnect_loop",
                Level = "warning",
                Message = "count=" + Num(report == null ? 0 : report.Count),
                Data = data
            };
        }

        // Self-heal outcome; bad outcomes are sent as warning, others as info.
        public static TelemetryEvent SelfHeal(
            ConnectContext ctx, SelfHealTrack track, string outcome, int offlineMs, int cycle)
        {
            // A null track blanks stage and node and zeroes checks, uptime and attempts, and
            // negative offlineMs and cycle are clamped to 0. The message joins stage and outcome
            // with a slash, so stage "a" with outcome "b" gives "a/b".
            Dictionary<string, string> data = Common(ctx);
            string stage = track == null ? string.Empty : track.Stage;
            data["stage"] = stage;
            data["checks"] = Num(track == null ? 0 : track.Checks);
            data["offline_ms"] = Num(offlineMs < 0 ? 0 : offlineMs);
            data["node"] = track == null ? string.Empty : track.Node;
            AddVariant(data, track == null ? null : track.Variant);
            data["uptime_s"] = Num(track == null ? 0 : track.UptimeS);
            data["outcome"] = outcome ?? string.Empty;
            data["attempts"] = Num(track == null ? 0 : track.Attempts);
            data["cycle"] = Num(cycle < 0 ? 0 : cycle);
            return new TelemetryEvent
            {
                Type = "self_heal",
                Level = SelfHealOutcome.IsBad(outcome) ? "warning" : "info",
                Message = stage + "/" + (outcome ?? string.Empty),
                Data = data
            };
        }

        // Update prompt telemetry; carries no connection context.
        public static TelemetryEvent UpdatePrompt(
            string type, string version, bool mandatory, string source, int shownCount)
        {
            // The caller's type becomes both Type and Message, and Data holds only these four
            // keys, with no launch ids or location fields.
            Dictionary<string, string> data = new Dictionary<string, string>
            {
                { "version", version ?? string.Empty },
                { "mandatory", mandatory ? "1" : "0" },
                { "source", source ?? string.Empty },
                { "shown_count", Num(shownCount) }
            };
            return new TelemetryEvent { Type = type, Level = "info", Message = type, Data = data };
        }

        // Every connectivity event carries launch/cycle ids plus the location
        // block. Location entries never override the common keys.
        private static Dictionary<string, string> Common(ConnectContext ctx)
        {
            // A null context is replaced by a default one, so the event still carries
            // launch_seq=0, connect_seq=0, attempt=0, an empty mode and bypass_off=0.
            ConnectContext c = ctx ?? new ConnectContext();
            Dictionary<string, string> data = new Dictionary<string, string>
            {
                { "launch_seq", Num(c.LaunchSeq) },
                { "connect_seq", Num(c.ConnectSeq) },
                { "attempt", Num(c.Attempt) },
                { "mode", c.Mode ?? string.Empty },
                { "bypass_off", c.ApiBypassOff ? "1" : "0" }
            };
            // Builders write their own keys after this merge through the indexer, so a location
            // entry with the same name as a builder key, such as node, is overwritten by the
            // builder's value.
            if (c.Location != null)
            {
                foreach (KeyValuePair<string, string> kv in c.Location)
                {
                    if (!data.ContainsKey(kv.Key))
                    {
                        data[kv.Key] = kv.Value;
                    }
                }
            }
            return data;
        }

        private static string Num(int value)
        {
            // The invariant culture keeps the digits and the minus sign the same on every machine
            // locale.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        // Negative probe timings mark a probe that never ran and are left out.
        private static void AddMs(Dictionary<string, string> data, string key, int valueMs)
        {
            // Zero passes this test, so a probe timed at 0 ms is still reported.
            if (valueMs >= 0)
            {
                data[key] = Num(valueMs);
            }
        }
    }
}
