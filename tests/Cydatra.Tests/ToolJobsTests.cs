/*
 * Runs tool-side jobs. Bypass sites are normalised, saved, reloaded and fed to XrayConfigBuilder.
 * Signed update checks run against a root key fetched from StandIn. Clock verdicts and repair run
 * through FakeClock, and telemetry events and pulse update flags are sent to StandIn. Backend
 * tests first post scenario data to StandIn routes, then drive the program's clients and assert on
 * the results. The bypass test points XDG_DATA_HOME at a temporary directory and restores it in
 * finally. Get is a plain proxy-free HTTP helper, and FakeClock implements ISystemClockOps so
 * ClockRepair runs without touching the real clock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Cydatra.App;
using Cydatra.App.Clock;
using Cydatra.Core;
using Xunit;

namespace Cydatra.Tests
{
    public class ToolJobsTests
    {
        /// <summary>
        /// Any parseable link serves here; the bypass test checks only the domain rules in the
        /// built config.
        /// </summary>
        private const string Link = "vless://0b3f9e8a-1c2d-4e5f-8a9b-112233445566@node.example:8443"
            + "?type=tcp&security=tls&sni=node.example&fp=chrome#n";

        [Fact]
        public void BypassEntriesAreNormalisedAndBadOnesRefused()
        {
            Assert.Equal("example.org", BypassRules.NormalizeSite(" https://user@WWW.Example.org:443/path?q=1#top "));
            // A leading *. wildcard and a trailing dot are both dropped.
            Assert.Equal("mail.example.org", BypassRules.NormalizeSite("*.mail.example.org."));
            // Punycode names pass through unchanged.
            Assert.Equal("xn--80ak6aa92e.xn--p1ai", BypassRules.NormalizeSite("xn--80ak6aa92e.xn--p1ai"));
            // Invalid characters, a single-label name and blank input all give null.
            Assert.Null(BypassRules.NormalizeSite("bad_entry!!"));
            Assert.Null(BypassRules.NormalizeSite("localhost"));
            Assert.Null(BypassRules.NormalizeSite("   "));

            var rules = new BypassRules(true, new[] { "vk.com", "https://VK.com/feed", "bad_entry!!", "www.example.org" });
            Assert.Equal(new[] { "vk.com", "example.org" }, rules.Sites.ToArray());
        }

        [Fact]
        public void BypassSitesAddedAndRemovedAreKeptAndReachTheCoreConfig()
        {
            // Mono puts the local application data (where AppPaths keeps the list) under XDG_DATA_HOME.
            string home = Path.Combine(Path.GetTempPath(), "cydatra-bypass-" + Guid.NewGuid().ToString("N"));
            // The old value is kept so finally can restore it for later tests.
            string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            try
            {
                // Each WithAdded returns the updated rules, so calls chain. The URL is normalised
                // to example.org.
                BypassRules rules = BypassRules.Default.WithAdded("https://www.Example.org/path").WithAdded("vk.com");
                Assert.True(BypassStore.Save(rules));
                // Load, remove, save: the same round trip a user edit makes.
                Assert.True(BypassStore.Save(BypassStore.Load().WithRemoved("vk.com")));

                // What the next connect reads: the kept list, as a restart would load it.
                BypassRules kept = BypassStore.Load();
                Assert.Equal(new[] { "example.org" }, kept.Sites.ToArray());
                // The reloaded list must reach the core config as a domain rule, and the removed
                // site must be gone.
                string config = XrayConfigBuilder.Build(VlessLink.Parse(Link), kept, ConnectionMode.BrowserOnly);
                Assert.Contains("\"domain:example.org\"", config);
                Assert.DoesNotContain("vk.com", config);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
                if (Directory.Exists(home)) Directory.Delete(home, true);
            }
        }

        [Fact]
        public void SignedReleaseIsAcceptedOnlyUnderTrustedRootAndUntampered()
        {
            using (var standIn = new StandIn())
            {
                // StandIn is told which release to publish, and blobBase points back at it.
                standIn.Post("/stub/update/release", "{\"version\":\"9.9.9\",\"build\":\"tests\",\"channel\":\"stable\","
                    + "\"blobBase\":\"" + standIn.BaseUrl + "/blobs/\",\"files\":[{\"path\":\"CydatraSetup.exe\",\"size\":3,\"sha256\":\"abc\"}]}");
                // The root modulus comes from StandIn, so this test trusts a root that is not a
                // production one, as the last assertion checks.
                Dictionary<string, object> root = Json.ParseObject(Get(standIn.BaseUrl + "/stub/update/root"));
                var trusted = new ReleaseTrust(new[] { RsaPublicKey.FromBase64(Json.GetString(root, "n"), 65537) });
                var api = new TrialApi(standIn.BaseUrl, "device-1", "tests/1.0");
                // The same four values are passed to GetSignedRelease below.
                var context = new ReleaseContext("tests", "x64", "stable", "1.4.119", DateTime.UtcNow);
                string error;

                // Check needs two steps to pass: the key certificate under a trusted root, then
                // the release under its keys. On failure it returns null with error set, which the
                // assertion prints.
                SignedReleaseCheck check = new SignedUpdateChannel(api, trusted, null).Check(context, out error);
                Assert.True(check != null, error);
                Assert.Equal("9.9.9", check.Document.Version);
                Assert.Equal("CydatraSetup.exe", check.Document.Files.Single().Path);

                // A root the program does not trust: the key certificate is refused.
                RSAParameters stranger;
                // A freshly generated key serves as an untrusted root; only its public modulus is
                // used.
                using (var rsa = new RSACryptoServiceProvider(4096)) stranger = rsa.ExportParameters(false);
                var untrusted = new ReleaseTrust(new[] { new RsaPublicKey(stranger.Modulus, 65537) });
                Assert.Null(new SignedUpdateChannel(api, untrusted, null).Check(context, out error));
                Assert.Equal("подпись сертификата ключей не сходится", error);

                // The signed release with its version changed after signing.
                KeyCertificate keys = ReleaseVerifier.VerifyKeyCertificate(api.GetUpdateKeyCertificate(), trusted, null, out error);
                Dictionary<string, object> envelope = Json.ParseObject(api.GetSignedRelease("tests", "x64", "stable", "1.4.119"));
                string doc = Encoding.UTF8.GetString(Convert.FromBase64String(Json.GetString(envelope, "doc")));
                // Only the base64 doc is changed; alg, keyId and sig are copied as they were, so
                // only the signature check can catch it.
                string tampered = "{\"alg\":" + Json.Quote(Json.GetString(envelope, "alg")) + ",\"keyId\":" + Json.Quote(Json.GetString(envelope, "keyId"))
                    + ",\"doc\":" + Json.Quote(Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.Replace("9.9.9", "9.9.8"))))
                    + ",\"sig\":" + Json.Quote(Json.GetString(envelope, "sig")) + "}";
                Assert.Null(ReleaseVerifier.VerifyRelease(tampered, keys, context, null, out error));
                Assert.Equal("подпись релиза не сходится", error);
                Assert.False(ReleaseTrust.Production.RootKeys.Any(k => k.Modulus.SequenceEqual(trusted.RootKeys[0].Modulus)));
            }
        }

        [Fact]
        public void ClockVerdictFollowsTheOffsetAndRepairSetsTheNetworkTime()
        {
            DateTime build = ClockHealth.BuildStampUtc;
            DateTime seen = build.AddDays(100);
            // 29 minutes behind the last seen time is still Ok and 31 minutes is WentBackwards, so
            // the tolerance lies between.
            Assert.Equal(ClockVerdict.Ok, ClockHealth.Check(seen.AddMinutes(-29), build, seen).Verdict);
            Assert.Equal(ClockVerdict.WentBackwards, ClockHealth.Check(seen.AddMinutes(-31), build, seen).Verdict);
            // DateTime.MinValue stands for no time seen yet. 23 hours before the build stamp is
            // still Ok.
            Assert.Equal(ClockVerdict.Ok, ClockHealth.Check(build.AddHours(-23), build, DateTime.MinValue).Verdict);
            // 400 days before the build is BeforeBuild, and BehindBy measures from the build
            // stamp: exactly 400 days.
            ClockCheck behind = ClockHealth.Check(build.AddDays(-400), build, DateTime.MinValue);
            Assert.Equal(ClockVerdict.BeforeBuild, behind.Verdict);
            Assert.Equal(TimeSpan.FromDays(400), behind.BehindBy);

            // Time service unavailable: the clock is set from the network time.
            var ops = new FakeClock(build.AddDays(-400), build.AddDays(10));
            ClockRepairResult result = new ClockRepair(ops, behind).Run();
            Assert.Equal(ClockRepairOutcome.RepairedByNetworkDate, result.Outcome);
            Assert.Equal(build.AddDays(10), ops.NowUtc());
        }

        [Fact]
        public void TrackedEventsReachTheBackendAndThePulseCarriesTheUpdateFlag()
        {
            using (var standIn = new StandIn())
            {
                string directory = Path.Combine(standIn.Dir, "outbox");
                using (var client = new TelemetryClient(standIn.BaseUrl, "device-1", "tests/1.0"))
                {
                    // The token and the storage are set up before Track, so the event is kept in
                    // the outbox directory.
                    client.SetClientToken(null, "anonymous").Wait();
                    client.InitializeStorageAsync(new BoundedTelemetryOutbox(directory), "anonymous", false).Wait();
                    client.Track("tool_jobs_probe", "info", "from the test");
                    // Waits up to 20000 for delivery; the result must be true.
                    Assert.True(client.FlushBlocking(20000));
                }
                string state = Path.Combine(standIn.Dir, "state", "state.json");
                // The event may appear late in StandIn's state file, so this polls up to 50 times
                // at 100 ms, about five seconds.
                for (int i = 0; i < 50 && !StandIn.ReadShared(state).Contains("tool_jobs_probe"); i++) Thread.Sleep(100);
                Assert.Contains("tool_jobs_probe", StandIn.ReadShared(state));

                // A signed-in device's pulse hears of a newer build.
                string device = Guid.NewGuid().ToString();
                var auth = new AuthApi(AppSettings.ClientApiBaseUrl, device, AppSettings.AppTag, 10000);
                string email = "pulse" + standIn.Port + "@mail.ru";
                auth.Register(null, email, "correct-horse-9");
                string token = auth.VerifyEmail(standIn.ReadCode(email)).ClientToken;
                // Publishes a newer version that the pulse must report through OnUpdateFlag.
                standIn.Post("/stub/update/release", "{\"version\":\"9.9.9\",\"build\":\"legacy\"}");
                HeartbeatUpdateFlag flag = null;
                var pulse = new HeartbeatClient(standIn.BaseUrl, AppSettings.AppTag, () => new PulseSnapshot())
                {
                    DeviceId = device,
                    Enabled = true,
                    OnUpdateFlag = f => flag = f
                };
                pulse.SetClientToken(token);
                pulse.Beat(false);
                Assert.Equal("9.9.9", flag == null ? null : flag.Version);
                // A pre-release build is told of a later pre-release of the same version.
                Assert.Equal(UpdateCheckOutcome.UpdateAvailable, UpdateNoticePolicy.Classify("1.5.0-beta.2", "1.5.0-beta.10"));
            }
        }

        /// <summary>
        /// With Proxy null the request goes straight to StandIn on loopback, whatever the system
        /// proxy settings are.
        /// </summary>
        private static string Get(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = null;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Both time service operations fail, so ClockRepair has to fall back to
        /// FetchNetworkTimeUtc. SetSystemTimeUtc moves the time that NowUtc then reports.
        /// </summary>
        private sealed class FakeClock : ISystemClockOps
        {
            private readonly DateTime _network;
            private DateTime _now;

            public FakeClock(DateTime now, DateTime network)
            {
                _now = now;
                _network = network;
            }

            public DateTime NowUtc() { return _now; }
            public bool EnableTimeService() { return false; }
            public bool ResyncWithTimeService() { return false; }
            public DateTime FetchNetworkTimeUtc() { return _network; }
            public bool SetSystemTimeUtc(DateTime utc) { _now = utc; return true; }
        }
    }
}
