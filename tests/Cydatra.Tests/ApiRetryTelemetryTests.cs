/*
 * Checks ApiRetry.Run against schedules from ApiRetry.Schedule(method, path), driving it with a
 * delegate that always or once throws, counting its calls and collecting the requested waits
 * through the sleep callback instead of sleeping. Then checks TelemetryClient against a
 * BoundedTelemetryOutbox in a fresh temporary directory: events are tracked, FlushBlocking is
 * called, and what the outbox holds on disk is read back with Load. Each telemetry test deletes
 * its directory in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Cydatra.Core;
using Xunit;

namespace Cydatra.Tests
{
    public class ApiRetryTelemetryTests
    {
        /// <summary>
        /// Builds a failure with status code 0 and a WebException of the given status, the form
        /// these tests use for a channel failure as opposed to an HTTP answer such as 500 or 502.
        /// </summary>
        private static ApiException NetworkError(WebExceptionStatus status)
        {
            return new ApiException(0, "network_error", "x", new WebException("x", status));
        }

        /// <summary>
        /// The delegate always throws, so Run has to end by throwing; the attempt count is returned
        /// and the recorded waits come back through sleeps.
        /// </summary>
        private static int Attempts(string method, Exception failure, out List<int> sleeps)
        {
            int attempts = 0;
            var waits = new List<int>();
            Assert.ThrowsAny<Exception>(() => ApiRetry.Run<int>(ApiRetry.Schedule(method, "/app/v1/me"),
                () => { attempts++; throw failure; }, waits.Add, null));
            sleeps = waits;
            return attempts;
        }

        [Fact]
        public void IdempotentCallRetriesChannelFailureUpToTheBound()
        {
            ApiRetrySchedule schedule = ApiRetry.Schedule("GET", "/app/v1/me");
            List<int> sleeps;
            int attempts = Attempts("GET", NetworkError(WebExceptionStatus.ConnectFailure), out sleeps);
            Assert.Equal(3, schedule.Attempts);
            Assert.Equal(schedule.Attempts, attempts);
            // Three attempts give two waits, one between each pair of tries.
            Assert.Equal(schedule.Attempts - 1, sleeps.Count);
            Assert.True(sleeps.All(ms => ms > 0));
        }

        [Fact]
        public void PostRetriesOnlyWhenTheRequestNeverLeft()
        {
            List<int> sleeps;
            // NameResolutionFailure gets one retry on POST, while Timeout and ReceiveFailure get
            // none; the Empty check covers only the last call's waits.
            Assert.Equal(2, Attempts("POST", NetworkError(WebExceptionStatus.NameResolutionFailure), out sleeps));
            Assert.Equal(1, Attempts("POST", NetworkError(WebExceptionStatus.Timeout), out sleeps));
            Assert.Equal(1, Attempts("POST", NetworkError(WebExceptionStatus.ReceiveFailure), out sleeps));
            Assert.Empty(sleeps);
        }

        [Fact]
        public void HttpAnswersAreNotRetriedExceptGatewayErrorsOnGet()
        {
            List<int> sleeps;
            Assert.Equal(1, Attempts("GET", new ApiException(500, "http_500", "x"), out sleeps));
            Assert.Equal(1, Attempts("GET", new ApiException(429, "rate_limited", "x"), out sleeps));
            // GET retries a ConnectFailure but not a Timeout; of the HTTP answers only 502 is
            // retried, with the full three attempts on GET and none on POST.
            Assert.Equal(1, Attempts("GET", NetworkError(WebExceptionStatus.Timeout), out sleeps));
            Assert.Equal(3, Attempts("GET", new ApiException(502, "http_502", "x"), out sleeps));
            Assert.Equal(1, Attempts("POST", new ApiException(502, "http_502", "x"), out sleeps));
        }

        [Fact]
        public void TransientFailureThenSuccessReturnsTheValue()
        {
            int attempts = 0;
            // The first attempt throws ConnectionClosed and the second returns 42, which Run
            // passes back; the sleep callback ignores the wait.
            int value = ApiRetry.Run(ApiRetry.Schedule("GET", "/health"), () =>
            {
                if (++attempts == 1) throw NetworkError(WebExceptionStatus.ConnectionClosed);
                return 42;
            }, ms => { }, null);
            Assert.Equal(42, value);
            Assert.Equal(2, attempts);
        }

        // Сервер недоступен (закрытый порт): события остаются в дисковой очереди.
        private static TelemetryClient StartClient(string directory, out BoundedTelemetryOutbox outbox)
        {
            outbox = new BoundedTelemetryOutbox(directory);
            var client = new TelemetryClient("http://127.0.0.1:9", "device-1", "tests/1.0");
            client.SetClientToken(null, "anonymous").Wait();
            // Each setup task is waited on, so the client is ready before any Track call.
            client.InitializeStorageAsync(outbox, "anonymous", false).Wait();
            return client;
        }

        private static string TempDir()
        {
            return Path.Combine(Path.GetTempPath(), "cydatra-telemetry-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void TrackedEventsAreQueuedIntoTheOutbox()
        {
            string directory = TempDir();
            try
            {
                BoundedTelemetryOutbox outbox;
                using (TelemetryClient client = StartClient(directory, out outbox))
                {
                    client.Track("app_start", "info");
                    client.Track("ui_click", "info", "home", new Dictionary<string, string> { { "button", "connect" } });
                    // After this debug policy call the next app_log is not stored, while the
                    // manual log sent just after is stored as app_log with Manual set.
                    client.ApplyDebugPolicy(false, "epoch-1").Wait();
                    client.Track("app_log", "info", "debug line is not allowed now");
                    Assert.True(client.TrackManualLog("line the user sent"));
                    client.FlushBlocking(20000);

                    IList<TelemetryStoredEvent> stored = outbox.Load();
                    // Types are sorted with ordinal comparison, so the check does not depend on
                    // the order Load returns them in.
                    Assert.Equal(new[] { "app_log", "app_start", "ui_click" },
                        stored.Select(r => r.Event.Type).OrderBy(t => t, StringComparer.Ordinal).ToArray());
                    Assert.True(stored.Single(r => r.Event.Type == "app_log").Event.Manual);
                    Assert.All(stored, r => Assert.Equal("device-1", r.Headers["x-hwid"]));
                }
            }
            finally
            {
                // An IOException while deleting is swallowed so cleanup cannot fail the test.
                try { Directory.Delete(directory, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void CriticalEventsBeyondTheOutboxBoundAreDroppedAndCounted()
        {
            string directory = TempDir();
            try
            {
                BoundedTelemetryOutbox outbox;
                using (TelemetryClient client = StartClient(directory, out outbox))
                {
                    for (int i = 0; i < 1005; i++)
                    {
                        client.Track("connect_fail", "error", "attempt " + i);
                    }
                    Assert.True(client.FlushBlocking(120000));

                    int critical = outbox.Load().Count(r => r.Critical);
                    // Between 1 and 1000 of the 1005 error events stay in the outbox; every one
                    // not stored must be counted under Capacity and Critical, e.g. 1000 stored
                    // leaves 5 counted.
                    Assert.InRange(critical, 1, 1000);
                    Assert.True(outbox.Dropped > 0);
                    Assert.Equal(1005 - critical,
                        outbox.DropCounts.Get(TelemetryDropReason.Capacity, TelemetryDropClass.Critical));
                }
            }
            finally
            {
                try { Directory.Delete(directory, true); } catch (IOException) { }
            }
        }
    }
}
