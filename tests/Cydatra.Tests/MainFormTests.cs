using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App;
using Cydatra.App.Ui;
using Cydatra.Core;
using Xunit;

// Tests share the process-wide ApiHttp.BaseOverride, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cydatra.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void SideNavigationClickOpensItsSection()
        {
            // Nothing leaves this machine: every backend call goes to a local listener that refuses it.
            ApiHttp.BaseOverride = ClosedBackend.Url;
            // Telemetry is switched off; the same fixed device id goes to the window.
            using (var telemetry = new TelemetryClient("http://127.0.0.1:9", "0123456789abcdef0123456789abcdef", AppSettings.AppTag) { Enabled = false })
            using (var form = new MainForm(telemetry, "0123456789abcdef0123456789abcdef"))
            {
                form.Show();
                // Pumps queued messages so creation and then the click are handled before the
                // checks.
                Application.DoEvents();
                // Single: exactly one Settings button must exist in the control tree.
                SideNavButton settings = Descendants(form).OfType<SideNavButton>().Single(b => b.Item == SideNavItem.Settings);

                settings.PerformClickForTest();
                Application.DoEvents();

                // _sectionForm is private and read by reflection, so renaming the field breaks
                // this test.
                var section = (Form)typeof(MainForm).GetField("_sectionForm", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                Assert.IsType<SettingsForm>(section);
                Exit(form);
            }
        }

        [Fact]
        public void ATokenObtainedWithTheWindowOpenReachesTheHeartbeatAndTheQuestTab()
        {
            // A data folder of its own: no stored token, so the window starts without an account.
            string data = Path.Combine(Path.GetTempPath(), "cydatra-data-" + Guid.NewGuid().ToString("N"));
            // Environment variables and QuestTab are process-wide, so both are reset in finally.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // The Quest tab starts hidden, so its appearance shows the new token reached the
            // window.
            AppSettings.QuestTab = false;
            try
            {
                string device = Guid.NewGuid().ToString("N");
                using (var standIn = new StandIn())
                using (var telemetry = new TelemetryClient(standIn.BaseUrl, device, AppSettings.AppTag))
                using (var form = new MainForm(telemetry, device))
                {
                    form.Show();
                    // What the support chat's first message does: the account is made while the window is open.
                    var ensure = typeof(MainForm).GetMethod("EnsureClientToken", BindingFlags.Instance | BindingFlags.NonPublic);
                    // Runs off the UI thread as the chat does; the swallowed exception lets a
                    // failure show as a failed assert, not a crashed thread.
                    new Thread(delegate() { try { ensure.Invoke(form, null); } catch (TargetInvocationException) { } }).Start();
                    // Up to 400 × 50 ms = 20 s, ending early once the heartbeat is logged and the
                    // Quest button exists.
                    for (int i = 0; i < 400 && !(StandIn.ReadShared(standIn.LogPath).Contains("POST /app/v1/heartbeat")
                        && Descendants(form).OfType<SideNavButton>().Any(b => b.Item == SideNavItem.Quest)); i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(50);
                    }

                    // /trial is where the account is made; the heartbeat must follow it.
                    Assert.Contains("POST /app/v1/trial", StandIn.ReadShared(standIn.LogPath));
                    Assert.Contains("POST /app/v1/heartbeat", StandIn.ReadShared(standIn.LogPath));
                    Assert.Contains(Descendants(form).OfType<SideNavButton>(), b => b.Item == SideNavItem.Quest);
                    Exit(form);
                }
            }
            finally
            {
                AppSettings.QuestTab = false;
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                // A file still held open leaves the folder behind without failing the test.
                try { Directory.Delete(data, true); }
                catch (IOException) { }
            }
        }

        // The program's «Выход»: its shutdown stops the heartbeat and the timers. A window only closed would go on
        // sending for the rest of the run, and Mono cannot end the runner while one of its requests waits on the
        // thread pool that the shutdown has already stopped.
        private static void Exit(MainForm form)
        {
            // ExitApp is private, so it is called by reflection; then waits up to 200 × 50 ms = 10
            // s for disposal while pumping messages.
            typeof(MainForm).GetMethod("ExitApp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
            for (int i = 0; i < 200 && !form.IsDisposed; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        // Answers 404 to everything for the rest of the run: a refusal that the window's background requests take
        // as final (on a 503 attribution retries for minutes), so they end at once.
        private static class ClosedBackend
        {
            /// <summary>
            /// Static initializer: the listener starts once, on first use of Url, and serves every
            /// test.
            /// </summary>
            internal static readonly string Url = Start();

            private static string Start()
            {
                // Port 0 lets the system pick a free port; the probe releases it for HttpListener.
                var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                probe.Start();
                int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                var listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                new Thread(delegate()
                {
                    // Loops for the whole run; as a background thread it does not keep the process
                    // alive.
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                }) { IsBackground = true }.Start();
                return "http://127.0.0.1:" + port;
            }
        }

        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control root)
        {
            // Depth-first: each child comes before its own children.
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in Descendants(child))
                    yield return nested;
            }
        }
    }
}
