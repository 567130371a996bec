/*
 * Checks end to end that the core executable next to the test assembly, started by XrayProcess
 * with a BrowserOnly config, fetches a page over its HTTP inbound through the VLESS server that
 * StandIn runs, and that stopping the core also ends its child process. Three free ports are
 * taken: the first for the VLESS server and the other two for the core's local inbounds, where
 * ports[2] is the HTTP proxy. AnyProcessRuns reads /proc, so the final check depends on a
 * Linux-style process filesystem.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Cydatra.Core;
using Xunit;

namespace Cydatra.Tests
{
    /// <summary>The core beside the program (the stand-in launcher, which runs v2ray) carries a page
    /// from the stand-in backend through the stand-in VLESS server.</summary>
    public class CoreLauncherTests
    {
        [Fact]
        public void CoreStartedByXrayProcessCarriesTrafficThroughVless()
        {
            string launcher = Path.Combine(Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location), XrayProcess.CoreExeName);
            Assert.True(File.Exists(launcher), "the App build places the core beside its output");
            // All three ports are taken at once so the VLESS server and both inbounds get distinct
            // ports.
            int[] ports = StandIn.FreePorts(3);
            int vlessPort = ports[0];
            string uuid = Guid.NewGuid().ToString();
            using (var standIn = new StandIn("--vless-host 127.0.0.1 --vless-port " + vlessPort + " --vless-uuid " + uuid + " --start-v2ray"))
            using (var core = new XrayProcess())
            {
                string dir = standIn.Dir;
                int backendPort = standIn.Port;
                Assert.True(StandIn.WaitForPort(vlessPort), "the stand-in VLESS server listens");
                VlessLink link = VlessLink.Parse("vless://" + uuid + "@127.0.0.1:" + vlessPort
                    + "?type=tcp&security=none&encryption=none#stand-in");
                string configPath = Path.Combine(dir, "config.json");
                File.WriteAllText(configPath, XrayConfigBuilder.BuildOnPorts(link, null, ConnectionMode.BrowserOnly,
                    new LocalPortPair(ports[1], ports[2])));
                Assert.Equal(string.Empty, TunDirectRules.None.JoinNames()); // what a connect outside full tunnel carries

                core.Start(launcher, configPath, Path.Combine(dir, "cydatra-core.log"));
                // Start can return before the inbound binds, so the test waits for the port before
                // it sends a request.
                Assert.True(StandIn.WaitForPort(ports[2]), "core HTTP inbound listens");
                string page = FetchThroughHttpProxy(ports[2], "http://127.0.0.1:" + backendPort + "/stub/page");
                Assert.StartsWith("HTTP/1.", page);
                // Only the status line is searched, so a " 200 " in the body cannot make the check
                // pass.
                Assert.Contains(" 200 ", page.Substring(0, page.IndexOf('\n')));
                Assert.Contains("Cydatra stand-in page: fetched through the tunnel.", page);

                core.Stop();
                Assert.False(core.IsRunning);
                Assert.False(AnyProcessRuns(Path.Combine(dir, "config.v2ray.json")), "v2ray is gone with the core");
            }
        }

        /// <summary>Plain HTTP/1.1 through the proxy, as a browser pointed at the system proxy sends it.</summary>
        private static string FetchThroughHttpProxy(int proxyPort, string url)
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, proxyPort);
                // With a 10-second timeout, ReadToEnd fails instead of hanging if the proxy never
                // closes the connection.
                client.ReceiveTimeout = 10000;
                NetworkStream stream = client.GetStream();
                byte[] request = Encoding.ASCII.GetBytes("GET " + url + " HTTP/1.1\r\nHost: " + new Uri(url).Authority
                    + "\r\nConnection: close\r\n\r\n");
                stream.Write(request, 0, request.Length);
                using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
            }
        }

        private static bool AnyProcessRuns(string argument)
        {
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // A cmdline holds NUL-separated arguments, so a substring match finds the
                    // config path in any argument. A process that exits during the scan throws,
                    // and the catches skip it.
                    if (File.ReadAllText(Path.Combine(proc, "cmdline")).Contains(argument)) return true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return false;
        }
    }
}
