using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Cydatra.App;
using Cydatra.Core;
using Xunit;

namespace Cydatra.Tests
{
    /// <summary>
    /// The account clients against the stand-in backend (stubs/backend/server.py): the built-in
    /// base address stays as it is, ApiHttp.BaseOverride sends every call to the stand-in.
    /// </summary>
    public class BackendStandInTests
    {
        [Fact]
        public void RegisterVerifyAndSignInThroughTheOverride()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cydatra-standin-" + Guid.NewGuid().ToString("N"));
            string log = Path.Combine(dir, "backend.log");
            Directory.CreateDirectory(dir);
            int port = FreePort();
            Process backend = Process.Start(new ProcessStartInfo("python3",
                "\"" + FindServer() + "\" --port " + port + " --state \"" + Path.Combine(dir, "state") + "\" --log \"" + log + "\"")
            {
                UseShellExecute = false
            });
            try
            {
                string baseUrl = "http://127.0.0.1:" + port;
                WaitUntilAnswering(baseUrl + "/health");
                ApiHttp.BaseOverride = baseUrl;

                var auth = new AuthApi(AppSettings.ClientApiBaseUrl, Guid.NewGuid().ToString(), AppSettings.AppTag, 10000);
                string email = "user" + port + "@mail.ru";
                auth.Register(null, email, "correct-horse-9");
                AccountState verified = auth.VerifyEmail(ReadCode(log, email));
                AccountState signedIn = auth.Login(email, "correct-horse-9", "test-pc", "Windows 10", AppSettings.AppVersion);

                Assert.False(string.IsNullOrEmpty(verified.ClientToken));
                Assert.Equal(verified.AccountId, signedIn.AccountId);
                Assert.StartsWith(baseUrl + "/sub/", signedIn.SubUrl);
                var wrong = Assert.Throws<ApiException>(() => auth.Login(email, "wrong-password", "test-pc", "Windows 10", AppSettings.AppVersion));
                Assert.Equal(401, wrong.StatusCode);
            }
            finally
            {
                ApiHttp.BaseOverride = null;
                try { backend.Kill(); backend.WaitForExit(5000); } catch (InvalidOperationException) { }
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindServer()
        {
            for (var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location)); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, "stubs", "backend", "server.py");
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException("stubs/backend/server.py not found above the test directory");
        }

        private static void WaitUntilAnswering(string url)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Proxy = null;
                    request.Timeout = 1000;
                    using (request.GetResponse()) return;
                }
                catch (WebException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        // The stand-in sends no mail: it writes "code for <email>: NNNNNN" to its log.
        private static string ReadCode(string log, string email)
        {
            var pattern = new Regex("code for " + Regex.Escape(email) + ": (\\d{6})");
            for (int i = 0; i < 50; i++)
            {
                if (File.Exists(log))
                {
                    string text;
                    using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var reader = new StreamReader(stream))
                    {
                        text = reader.ReadToEnd();
                    }
                    Match match = pattern.Match(text);
                    if (match.Success) return match.Groups[1].Value;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no code for " + email + " in the stand-in log");
        }
    }
}
