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
            string dir = Path.Combine(Path.GetTempPath(), "cydatra-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            int[] ports = FreePorts(4);
            int backendPort = ports[0], vlessPort = ports[1];
            string uuid = Guid.NewGuid().ToString();
            var backend = Process.Start(new ProcessStartInfo("python3",
                "\"" + ServerScript() + "\" --port " + backendPort + " --state \"" + Path.Combine(dir, "state") + "\""
                + " --log \"" + Path.Combine(dir, "backend.log") + "\" --vless-host 127.0.0.1 --vless-port " + vlessPort
                + " --vless-uuid " + uuid + " --start-v2ray") { UseShellExecute = false });
            var core = new XrayProcess();
            try
            {
                Assert.True(WaitForPort(backendPort) && WaitForPort(vlessPort), "stand-in backend and VLESS server listen");
                VlessLink link = VlessLink.Parse("vless://" + uuid + "@127.0.0.1:" + vlessPort
                    + "?type=tcp&security=none&encryption=none#stand-in");
                string configPath = Path.Combine(dir, "config.json");
                File.WriteAllText(configPath, XrayConfigBuilder.BuildOnPorts(link, null, ConnectionMode.BrowserOnly,
                    new LocalPortPair(ports[2], ports[3])));

                core.Start(launcher, configPath, Path.Combine(dir, "cydatra-core.log"));
                Assert.True(WaitForPort(ports[3]), "core HTTP inbound listens");
                string page = FetchThroughHttpProxy(ports[3], "http://127.0.0.1:" + backendPort + "/stub/page");
                Assert.StartsWith("HTTP/1.", page);
                Assert.Contains(" 200 ", page.Substring(0, page.IndexOf('\n')));
                Assert.Contains("Cydatra stand-in page: fetched through the tunnel.", page);
                Assert.Contains("accepted tcp:127.0.0.1:" + backendPort,
                    File.ReadAllText(Path.Combine(dir, "state", "v2ray-server.log")));

                core.Stop();
                Assert.False(core.IsRunning);
                Assert.False(AnyProcessRuns(Path.Combine(dir, "config.v2ray.json")), "v2ray is gone with the core");
            }
            finally
            {
                core.Dispose();
                // SIGTERM: the backend stops its own v2ray on the way out.
                using (Process term = Process.Start(new ProcessStartInfo("kill", "-TERM " + backend.Id) { UseShellExecute = false }))
                    term.WaitForExit(5000);
                if (!backend.WaitForExit(10000)) backend.Kill();
                try { Directory.Delete(dir, true); }
                catch (IOException) { }
            }
        }

        private static string ServerScript()
        {
            for (string at = Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location); at != null; at = Path.GetDirectoryName(at))
            {
                string script = Path.Combine(at, "stubs", "backend", "server.py");
                if (File.Exists(script)) return script;
            }
            throw new FileNotFoundException("stubs/backend/server.py");
        }

        private static int[] FreePorts(int count)
        {
            var listeners = new TcpListener[count];
            var ports = new int[count];
            for (int i = 0; i < count; i++)
            {
                listeners[i] = new TcpListener(IPAddress.Loopback, 0);
                listeners[i].Start();
                ports[i] = ((IPEndPoint)listeners[i].LocalEndpoint).Port;
            }
            foreach (TcpListener listener in listeners) listener.Stop();
            return ports;
        }

        private static bool WaitForPort(int port)
        {
            for (int i = 0; i < 150; i++)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        return true;
                    }
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            return false;
        }

        /// <summary>Plain HTTP/1.1 through the proxy, as a browser pointed at the system proxy sends it.</summary>
        private static string FetchThroughHttpProxy(int proxyPort, string url)
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, proxyPort);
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
                    if (File.ReadAllText(Path.Combine(proc, "cmdline")).Contains(argument)) return true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return false;
        }
    }
}
