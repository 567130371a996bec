/*
 * Implements the network probes behind the verifier: raw TCP connects, DNS lookups, and HTTP GETs
 * that expect an empty 2xx reply, sent through the active tunnel or through a given HTTP proxy.
 * Each probe turns its result or exception into a ProbeOutcome with a short error code such as
 * connect_timeout, refused, reset, dns, tls, no_204 or other. Blocking calls run on thread-pool
 * workers under RunWithHardTimeout or RunHedged, which stop waiting shortly after the timeout and
 * call an abort action. The tunnel probe can race an owned endpoint against a fallback, starting
 * the fallback only after a hedge delay or an early primary finish.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Cydatra.Core
{
    public static class NetProbes
    {
        /// <summary>
        /// Waits on BeginConnect's handle. A timeout reports exactly timeoutMs as elapsed; connect
        /// errors surface from EndConnect as SocketException and are mapped by ClassifySocketError.
        /// </summary>
        public static ProbeOutcome Tcp(string host, int port, int timeoutMs)
        {
            int started = Environment.TickCount;
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // The connect uses the port returned by ApiHttp.RedirectPort for this host and
                    // port, not the port argument directly.
                    IAsyncResult connect = client.BeginConnect(host, ApiHttp.RedirectPort(host, port), null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(timeoutMs))
                        return ProbeOutcome.Failure("connect_timeout", timeoutMs);
                    client.EndConnect(connect);
                    return ProbeOutcome.Success(Environment.TickCount - started);
                }
            }
            catch (SocketException ex)
            {
                return ProbeOutcome.Failure(ClassifySocketError(ex.SocketErrorCode),
                    Environment.TickCount - started);
            }
            catch (Exception)
            {
                return ProbeOutcome.Failure("other", Environment.TickCount - started);
            }
        }

        /// <summary>
        /// An empty host or a non-positive timeout fails at once with other and 0 ms. No abort
        /// action is given, so after a timeout the lookup keeps running on its pool thread while
        /// the caller already has connect_timeout.
        /// </summary>
        public static ProbeOutcome ResolveName(string host, int timeoutMs)
        {
            if (string.IsNullOrEmpty(host) || timeoutMs <= 0)
                return ProbeOutcome.Failure("other", 0);

            int started = Environment.TickCount;
            return RunWithHardTimeout(
                delegate
                {
                    try
                    {
                        IPAddress[] addresses = Dns.GetHostAddresses(host);
                        int elapsedMs = Environment.TickCount - started;
                        // An empty address list is treated like a failed lookup.
                        return addresses != null && addresses.Length > 0
                            ? ProbeOutcome.Success(elapsedMs)
                            : ProbeOutcome.Failure("dns", elapsedMs);
                    }
                    catch (SocketException)
                    {
                        return ProbeOutcome.Failure("dns", Environment.TickCount - started);
                    }
                    catch (ArgumentException)
                    {
                        return ProbeOutcome.Failure("other", Environment.TickCount - started);
                    }
                },
                null,
                timeoutMs);
        }

        /// <summary>
        /// Convenience overload that allows the owned probe endpoint.
        /// </summary>
        public static ProbeOutcome Http204ViaTunnel(int timeoutMs)
        {
            return Http204ViaTunnel(timeoutMs, true);
        }

        public static ProbeOutcome Http204ViaTunnel(int timeoutMs, bool ownedProbeAllowed)
        {
            // Default: no proxy — traffic flows through whatever tunnel stack is active.
            return Http204Hedged(timeoutMs, null, ownedProbeAllowed);
        }

        public static ProbeOutcome Http204ViaProxy(string proxyHostPort, int timeoutMs)
        {
            return Http204ViaProxy(proxyHostPort, timeoutMs, true);
        }

        public static ProbeOutcome Http204ViaProxy(string proxyHostPort, int timeoutMs, bool ownedProbeAllowed)
        {
            // proxyHostPort is a host:port string, as built by ConnectVerifier.ForPlan.
            return Http204Hedged(timeoutMs, new WebProxy(proxyHostPort), ownedProbeAllowed);
        }

        /// <summary>
        /// Single-URL probe with no hedging; it is classified as a non-owned target, so no tunnel
        /// marker header is checked.
        /// </summary>
        public static ProbeOutcome Http204(string url, int timeoutMs, IWebProxy proxy)
        {
            int started = Environment.TickCount;
            HttpWebRequest request = CreateProbeRequest(url, timeoutMs, proxy);
            if (request == null)
                return ProbeOutcome.Failure("other", Environment.TickCount - started);

            HttpWebRequest pending = request;
            return RunWithHardTimeout(
                delegate { return Fetch(pending, started, false); },
                delegate { AbortQuietly(pending); },
                timeoutMs);
        }

        /// <summary>
        /// Both requests are built before either is sent, each with the full timeout. Without
        /// owned-probe permission only the fallback is fetched, with a skip primary code. Otherwise
        /// the owned primary races the fallback under RunHedged with the configured hedge delay.
        /// </summary>
        private static ProbeOutcome Http204Hedged(int timeoutMs, IWebProxy proxy, bool ownedProbeAllowed)
        {
            int started = Environment.TickCount;
            HttpWebRequest fallback = CreateProbeRequest(ConnectVerifier.FallbackTunnelProbeUrl, timeoutMs, proxy);

            if (!ownedProbeAllowed)
            {
                if (fallback == null)
                    return FallbackOnlyOutcome(ProbeOutcome.Failure("other", 0));

                HttpWebRequest only = fallback;
                ProbeOutcome onlyOutcome = RunWithHardTimeout(
                    delegate { return Fetch(only, started, false); },
                    delegate { AbortQuietly(only); },
                    timeoutMs);
                return FallbackOnlyOutcome(onlyOutcome);
            }

            HttpWebRequest primary = CreateProbeRequest(
                ConnectVerifier.PrimaryTunnelProbeUrl, timeoutMs, proxy);

            ProbeOutcome outcome = RunHedged(
                delegate
                {
                    // A primary that could not be built fails with other as soon as it runs, which
                    // makes RunHedged start the fallback without waiting for the hedge delay.
                    return primary == null
                        ? ProbeOutcome.Failure("other", Environment.TickCount - started)
                        : Fetch(primary, started, true);
                },
                delegate { AbortQuietly(primary); },
                delegate
                {
                    return fallback == null
                        ? ProbeOutcome.Failure("other", Environment.TickCount - started)
                        : Fetch(fallback, started, false);
                },
                delegate { AbortQuietly(fallback); },
                timeoutMs,
                ConnectVerifier.P2FallbackHedgeDelayMs);

            return outcome;
        }

        /// <summary>
        /// Any failure while building the request, including one from SecureTransport.Ensure or
        /// ApiHttp.Redirect, yields null, which callers turn into an other failure.
        /// </summary>
        private static HttpWebRequest CreateProbeRequest(string url, int timeoutMs, IWebProxy proxy)
        {
            try
            {
                SecureTransport.Ensure();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ApiHttp.Redirect(url));
                request.Proxy = proxy;
                request.Method = "GET";
                // Timeout bounds the wait for the response and ReadWriteTimeout bounds the body
                // read, both with the same value.
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                // Redirects are not followed, so a redirect answer is judged itself rather than
                // its target.
                request.AllowAutoRedirect = false;
                // Keep-alive is off, so each probe opens its own connection instead of reusing one
                // from an earlier probe.
                request.KeepAlive = false;
                return request;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void AbortQuietly(HttpWebRequest request)
        {
            if (request == null) return;
            try { request.Abort(); } catch (Exception) { }
        }

        /// <summary>
        /// Runs probe on a pool thread and waits timeoutMs plus 500 ms, for example 5500 ms for a
        /// 5000 ms timeout. On a miss it calls abort and returns connect_timeout with elapsed set
        /// to timeoutMs, and the worker's late result is dropped. Exceptions and null results
        /// become other.
        /// </summary>
        public static ProbeOutcome RunWithHardTimeout(Func<ProbeOutcome> probe, Action abort, int timeoutMs)
        {
            if (probe == null) return ProbeOutcome.Failure("other", 0);
            int started = Environment.TickCount;
            ProbeOutcome[] box = new ProbeOutcome[1];
            var done = new ManualResetEvent(false);
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try { box[0] = probe(); }
                catch (Exception) { box[0] = ProbeOutcome.Failure("other", Environment.TickCount - started); }
                finally { try { done.Set(); } catch (ObjectDisposedException) { } }
            });
            if (!done.WaitOne(timeoutMs + 500))
            {
                if (abort != null) abort();
                return ProbeOutcome.Failure("connect_timeout", timeoutMs);
            }
            return box[0] ?? ProbeOutcome.Failure("other", Environment.TickCount - started);
        }

        /// <summary>
        /// Per-target status code stored in PrimaryError and FallbackError: idle when the target
        /// never started, pending when it started but has not finished, ok on success, otherwise
        /// its error code.
        /// </summary>
        public static string TargetCode(bool started, ProbeOutcome outcome)
        {
            if (!started) return "idle";
            if (outcome == null) return "pending";
            return outcome.Ok ? "ok" : (outcome.Error ?? "other");
        }

        /// <summary>
        /// Wraps a fallback-only result. The primary code is always skip and the fallback code
        /// reflects the outcome; a success is rebuilt through SuccessViaFallback so that
        /// FallbackUsed is set.
        /// </summary>
        public static ProbeOutcome FallbackOnlyOutcome(ProbeOutcome fallbackOutcome)
        {
            ProbeOutcome f = fallbackOutcome ?? ProbeOutcome.Failure("other", 0);
            string fok = TargetCode(true, f);
            if (f.Ok)
                return ProbeOutcome.SuccessViaFallback(f.ElapsedMs).WithTargets("skip", fok);
            return f.WithTargets("skip", fok);
        }

        /// <summary>
        /// Runs primary at once and fallback later, re-checking shared state under a lock after
        /// every completion signal or timed wake-up. Returns the first success, with the primary
        /// preferred only if it completed first. If both fail, it returns the combined failure.
        /// After timeoutMs plus 500 ms it aborts whatever is running and returns the best result
        /// then available. Every return carries both target codes.
        /// </summary>
        public static ProbeOutcome RunHedged(Func<ProbeOutcome> primary, Action abortPrimary,
            Func<ProbeOutcome> fallback, Action abortFallback, int timeoutMs, int hedgeDelayMs)
        {
            // Invalid input returns at once, with neither target started.
            if (primary == null || fallback == null || timeoutMs <= 0)
                return ProbeOutcome.Failure("other", 0).WithTargets("idle", "idle");
            if (hedgeDelayMs < 0)
                hedgeDelayMs = 0;
            int started = Environment.TickCount;
            object gate = new object();
            bool[] done = new bool[2];
            ProbeOutcome[] outcomes = new ProbeOutcome[2];
            // completionOrder stores 1 or 2 for whichever worker finished first, so a primary
            // success beats a fallback success only if the primary finished earlier.
            int[] completionOrder = new int[2];
            int completionSequence = 0;
            bool fallbackStarted = false;
            // The loop re-reads all state under gate on every pass, so two completions merged into
            // one auto-reset wake-up are still both seen.
            var changed = new AutoResetEvent(false);

            Action<int, Func<ProbeOutcome>> launch = delegate(int index, Func<ProbeOutcome> probe)
            {
                ThreadPool.QueueUserWorkItem(delegate(object state)
                {
                    ProbeOutcome value;
                    try { value = probe() ?? ProbeOutcome.Failure("other", 0); }
                    catch (Exception) { value = ProbeOutcome.Failure("other", Environment.TickCount - started); }
                    lock (gate)
                    {
                        outcomes[index] = value;
                        done[index] = true;
                        completionOrder[index] = ++completionSequence;
                    }
                    changed.Set();
                });
            };

            // Primary runs immediately; fallback starts only after the hedge delay expires or
            // the primary has already failed — no unnecessary second 204 (e.g. VPN connect verify).
            launch(0, primary);

            int threshold = timeoutMs + 500;
            while (true)
            {
                ProbeOutcome winner = null;
                bool fallbackWon = false;
                bool launchFallback = false;
                bool bothFailed = false;
                ProbeOutcome failChoice = null;
                string pc;
                string fc;

                int elapsedBefore = Environment.TickCount - started;
                if (elapsedBefore < 0) elapsedBefore = 0;

                lock (gate)
                {
                    bool primaryOk = done[0] && outcomes[0] != null && outcomes[0].Ok;
                    bool fallbackOk = done[1] && outcomes[1] != null && outcomes[1].Ok;
                    if (primaryOk && (!fallbackOk || completionOrder[0] < completionOrder[1]))
                    {
                        winner = outcomes[0];
                    }
                    else if (fallbackOk)
                    {
                        winner = outcomes[1];
                        fallbackWon = true;
                    }
                    else
                    {
                        // Reaching here means there is no success yet, so a finished primary has
                        // failed. The fallback then starts right away instead of waiting for the
                        // hedge delay, and it starts at most once.
                        if (!fallbackStarted &&
                            (done[0] || elapsedBefore >= hedgeDelayMs))
                        {
                            fallbackStarted = true;
                            launchFallback = true;
                        }

                        // When both have finished without success, VerifyPolicy picks the more
                        // informative failure.
                        if (done[0] && done[1])
                        {
                            bothFailed = true;
                            failChoice = VerifyPolicy.SelectInformativeProbeFailure(outcomes[0], outcomes[1]);
                        }
                    }
                    // Codes are taken under the lock; a fallback launched on this pass shows as
                    // pending.
                    pc = TargetCode(true, done[0] ? outcomes[0] : null);
                    fc = TargetCode(fallbackStarted, done[1] ? outcomes[1] : null);
                }

                // Launching happens outside the lock, so the work item is never queued while gate
                // is held.
                if (launchFallback)
                    launch(1, fallback);
                if (winner != null)
                {
                    if (fallbackWon)
                    {
                        // The losing request is aborted. After a primary win, the fallback is
                        // aborted only if it was ever launched.
                        SafeAbort(abortPrimary);
                        // A fallback win is rebuilt through SuccessViaFallback, which keeps only
                        // its elapsed time and sets FallbackUsed.
                        return ProbeOutcome.SuccessViaFallback(winner.ElapsedMs).WithTargets(pc, fc);
                    }
                    if (fallbackStarted)
                        SafeAbort(abortFallback);
                    return winner.WithTargets(pc, fc);
                }
                if (bothFailed)
                {
                    int failEl = Environment.TickCount - started;
                    if (failEl < 0) failEl = 0;
                    // Elapsed is replaced with the total hedged time, not the chosen probe's own
                    // time.
                    return (failChoice ?? ProbeOutcome.Failure("other", 0)).WithElapsed(failEl).WithTargets(pc, fc);
                }

                // Once the threshold is reached, the results are read again, since a worker may
                // have finished after the pass above; a late success is still returned.
                if (elapsedBefore >= threshold)
                {
                    ProbeOutcome o0;
                    ProbeOutcome o1;
                    lock (gate)
                    {
                        o0 = done[0] ? outcomes[0] : null;
                        o1 = done[1] ? outcomes[1] : null;
                        pc = TargetCode(true, o0);
                        fc = TargetCode(fallbackStarted, o1);
                    }
                    SafeAbort(abortPrimary);
                    if (fallbackStarted) SafeAbort(abortFallback);
                    if (o0 != null && o0.Ok)
                        return o0.WithTargets(pc, fc);
                    if (o1 != null && o1.Ok)
                        return ProbeOutcome.SuccessViaFallback(o1.ElapsedMs).WithTargets(pc, fc);
                    // The synthetic connect_timeout joins the comparison, so a timeout is reported
                    // when neither finished probe is more informative.
                    ProbeOutcome timeoutFail = VerifyPolicy.SelectInformativeProbeFailure(
                        VerifyPolicy.SelectInformativeProbeFailure(o0, o1),
                        ProbeOutcome.Failure("connect_timeout", timeoutMs));
                    return timeoutFail.WithElapsed(elapsedBefore).WithTargets(pc, fc);
                }

                // Sleeps until the threshold, but no later than the hedge deadline while the
                // fallback has not started. Example: timeoutMs 5000, hedge 1000 and elapsed 300
                // give threshold 5500 and wait min(5200, 700) = 700 ms, so the next pass launches
                // the fallback.
                int wait = threshold - elapsedBefore;
                if (!fallbackStarted && elapsedBefore < hedgeDelayMs)
                    wait = Math.Min(wait, hedgeDelayMs - elapsedBefore);
                // At least 1 ms, so the loop never spins on a zero wait.
                changed.WaitOne(Math.Max(1, wait));
            }
        }

        private static void SafeAbort(Action abort)
        {
            if (abort == null) return;
            try { abort(); } catch (Exception) { }
        }

        /// <summary>
        /// A 2xx counts as ok only with an empty body. Owned targets also pass the X-Via-Tunnel
        /// header to ClassifyOwnedTunnelHttpProbe; others go to ClassifyTunnelHttpProbe. Error
        /// replies first try Reply5xx, then ClassifyWebException.
        /// </summary>
        private static ProbeOutcome Fetch(HttpWebRequest request, int started, bool ownedTarget)
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int status = (int)response.StatusCode;
                    bool ok = status >= 200 && status < 300 && HasEmptyBody(response);
                    string mark = response.Headers["X-Via-Tunnel"];
                    int elapsed = Environment.TickCount - started;
                    return ownedTarget
                        ? VerifyPolicy.ClassifyOwnedTunnelHttpProbe(status, ok, mark, elapsed)
                        : VerifyPolicy.ClassifyTunnelHttpProbe(status, ok, elapsed);
                }
            }
            catch (WebException ex)
            {
                // request.Proxy is non-null only for probes sent through a proxy by
                // Http204ViaProxy.
                ProbeOutcome reply = Reply5xx(ex, request.Proxy != null, ownedTarget,
                    Environment.TickCount - started);
                return reply ?? ProbeOutcome.Failure(ClassifyWebException(ex),
                    Environment.TickCount - started);
            }
            catch (Exception)
            {
                return ProbeOutcome.Failure("other", Environment.TickCount - started);
            }
        }

        // ProtocolError + >=500 is a real HTTP reply, not a transport failure: keep its
        // status/Server/bytes and decide where it came from instead of collapsing to http_5xx.
        private static ProbeOutcome Reply5xx(WebException ex, bool viaLocalProxy, bool ownedTarget, int elapsedMs)
        {
            if (ex == null || ex.Status != WebExceptionStatus.ProtocolError)
                return null;
            // Returns null for anything other than a 5xx reply, so Fetch falls back to the generic
            // classification.
            HttpWebResponse response = ex.Response as HttpWebResponse;
            if (response == null || (int)response.StatusCode < 500)
                return null;

            string respServer = null;
            string respHead = null;
            try
            {
                respServer = response.Headers["Server"];
                using (Stream stream = response.GetResponseStream())
                {
                    if (stream != null)
                    {
                        // A single Read of up to 64 bytes, so respHead may hold fewer bytes than
                        // the body has; SanitizeReplyBytes gets the count actually read.
                        byte[] buffer = new byte[64];
                        int read = stream.Read(buffer, 0, buffer.Length);
                        respHead = VerifyPolicy.SanitizeReplyBytes(buffer, read);
                    }
                }
            }
            catch (Exception) { }

            return VerifyPolicy.Classify5xxReply((int)response.StatusCode, respServer, respHead,
                viaLocalProxy, ownedTarget, elapsedMs);
        }

        /// <summary>
        /// Uses Content-Length when the server sent one. When it is unknown (-1, as with chunked
        /// replies), one byte is read and end of stream means empty. Any exception counts as not
        /// empty.
        /// </summary>
        public static bool HasEmptyBody(HttpWebResponse response)
        {
            if (response == null) return false;
            try
            {
                if (response.ContentLength == 0) return true;
                if (response.ContentLength > 0) return false;
                using (Stream stream = response.GetResponseStream())
                {
                    if (stream == null) return true;
                    byte[] buffer = new byte[1];
                    return stream.Read(buffer, 0, 1) <= 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Maps socket errors to the shared error codes: the DNS-related ones become dns and
        /// anything unlisted becomes other.
        /// </summary>
        public static string ClassifySocketError(SocketError error)
        {
            switch (error)
            {
                case SocketError.TimedOut:
                    return "connect_timeout";
                case SocketError.ConnectionRefused:
                    return "refused";
                case SocketError.ConnectionReset:
                case SocketError.ConnectionAborted:
                    return "reset";
                case SocketError.HostNotFound:
                case SocketError.TryAgain:
                case SocketError.NoData:
                    return "dns";
                default:
                    return "other";
            }
        }

        public static string ClassifyWebException(WebException ex)
        {
            if (ex == null) return "other";
            switch (ex.Status)
            {
                case WebExceptionStatus.Timeout:
                    return "connect_timeout";
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return "dns";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return "tls";
                case WebExceptionStatus.ConnectionClosed:
                    return "reset";
                // A connect failure without an inner SocketException is reported as refused.
                case WebExceptionStatus.ConnectFailure:
                    SocketException socketEx = ex.InnerException as SocketException;
                    return socketEx != null ? ClassifySocketError(socketEx.SocketErrorCode) : "refused";
                // Protocol errors below 500, such as a 404, become no_204. A 5xx here gets the
                // plain http_5xx code, used when Reply5xx produced no outcome.
                case WebExceptionStatus.ProtocolError:
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (response != null && (int)response.StatusCode >= 500) return "http_5xx";
                    return "no_204";
                default:
                    return "other";
            }
        }
    }
}
