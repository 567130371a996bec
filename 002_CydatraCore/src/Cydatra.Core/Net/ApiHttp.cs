using System;
using System.Net;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Общий HTTP-слой к бэкенду.
    ///
    /// CreateRequest подменяет хост бэкенда на активный (BackendEndpoints) и не пускает
    /// запрос через наш же локальный прокси: системный прокси в режиме «браузер»
    /// указывает на ядро, и API ушёл бы в тоннель. Чужой (корпоративный) прокси
    /// остаётся в силе. GetResponse сообщает BackendEndpoints об успехе или серьёзном
    /// сбое хоста: два сбоя подряд переключают на резервный хост, а успех на резервном
    /// запускает пробу основного, которая закрывает переключение.
    /// </summary>
    public static class ApiHttp
    {
        /// <summary>Таймаут пробы основного хоста.</summary>
        private const int ProbeTimeoutMs = 10000;
        private const string NotedMark = "Cydatra.ApiHttp.Noted";

        // Хост бэкенда последнего запроса этого потока: сбой в GetRequestStream
        // GetResponse не видит, его засчитывает ApiRetry.Run.
        [ThreadStatic]
        private static string _lastBackendHost;

        private static int _confirming;

        /// <summary>Запрос к адресу: хост бэкенда заменяется на активный, наш локальный
        /// прокси обходится.</summary>
        public static HttpWebRequest CreateRequest(string url)
        {
            SecureTransport.Ensure();
            string target = BackendEndpoints.Instance.RewriteUrl(url);
            var request = (HttpWebRequest)WebRequest.Create(target);
            KeepOffLocalProxy(request);
            string host = request.RequestUri.Host;
            _lastBackendHost = BackendEndpoints.Instance.IsBackendHost(host) ? host : null;
            return request;
        }

        /// <summary>Ответ на запрос. Сбой пробрасывается как у HttpWebRequest.GetResponse:
        /// WebException, с ответом при HTTP-ошибке.</summary>
        public static HttpWebResponse GetResponse(HttpWebRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            string host = request.RequestUri.Host;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException error)
            {
                if (error.Response != null) NoteReached(host);
                else NoteUnreached(host, error);
                throw;
            }
            NoteReached(host);
            return response;
        }

        /// <summary>Проба основного хоста (generate_204) на резервном: успех возвращает
        /// все вызовы на основной. Вызывается с фонового потока.</summary>
        public static void ProbePrimaryEndpoint()
        {
            bool ok = ProbePrimary();
            BackendEndpoints.Instance.NotePrimaryProbe(ok);
        }

        /// <summary>Начало попытки в ApiRetry.Run: хост прошлой попытки забывается.</summary>
        internal static void BeginAttempt()
        {
            _lastBackendHost = null;
        }

        /// <summary>Сбой попытки, который GetResponse не видел (отказ ещё при отправке тела),
        /// засчитывается хосту бэкенда последнего запроса этого потока.</summary>
        internal static void NoteUnobservedFailure(Exception error)
        {
            string host = _lastBackendHost;
            if (host == null) return;
            WebException web = null;
            for (Exception current = error; current != null; current = current.InnerException)
            {
                web = current as WebException;
                if (web != null) break;
            }
            if (web == null || web.Response != null || web.Data.Contains(NotedMark)) return;
            NoteUnreached(host, web);
        }

        private static void NoteReached(string host)
        {
            BackendEndpoints endpoints = BackendEndpoints.Instance;
            if (!endpoints.IsBackendHost(host)) return;
            if (endpoints.NoteSuccess(host)) ConfirmSwitchAsync();
        }

        private static void NoteUnreached(string host, WebException error)
        {
            try
            {
                error.Data[NotedMark] = true;
            }
            catch (Exception)
            {
                // Data только для чтения — считаем без пометки.
            }
            BackendEndpoints endpoints = BackendEndpoints.Instance;
            if (!endpoints.IsBackendHost(host)) return;
            string reason = BackendEndpoints.FailureReasonOf(error);
            if (reason != null) endpoints.NoteFailure(host, reason);
        }

        // Резервный хост ответил после переключения: проба основного решает,
        // было ли это мигание (основной жив) или настоящее переключение.
        private static void ConfirmSwitchAsync()
        {
            if (Interlocked.CompareExchange(ref _confirming, 1, 0) != 0) return;
            try
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        BackendEndpoints.Instance.ResolvePendingSwitch(ProbePrimary());
                    }
                    catch (Exception)
                    {
                        // Проба не должна ронять поток пула.
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _confirming, 0);
                    }
                });
            }
            catch (Exception)
            {
                Interlocked.Exchange(ref _confirming, 0);
            }
        }

        private static bool ProbePrimary()
        {
            try
            {
                SecureTransport.Ensure();
                var request = (HttpWebRequest)WebRequest.Create(BackendEndpoints.Instance.PrimaryProbeUrl);
                KeepOffLocalProxy(request);
                request.Method = "GET";
                request.Timeout = ProbeTimeoutMs;
                request.ReadWriteTimeout = ProbeTimeoutMs;
                request.AllowAutoRedirect = false;
                request.KeepAlive = false;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Только 204: страница входа в Wi-Fi отвечает 200 или редиректом.
                    return response.StatusCode == HttpStatusCode.NoContent;
                }
            }
            catch (WebException error)
            {
                if (error.Response != null)
                {
                    try { error.Response.Close(); } catch (Exception) { }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Системный прокси, который указывает на наше ядро, ведёт API в тоннель;
        // такой запрос идёт напрямую. Прочие прокси не трогаются.
        private static void KeepOffLocalProxy(HttpWebRequest request)
        {
            try
            {
                IWebProxy proxy = request.Proxy;
                if (proxy == null) return;
                Uri target = request.RequestUri;
                if (proxy.IsBypassed(target)) return;
                Uri via = proxy.GetProxy(target);
                if (via == null || via == target) return;
                if (ProxyRepairPolicy.IsOurProxy(via.Authority)) request.Proxy = null;
            }
            catch (Exception)
            {
                // Настройки прокси не читаются — остаётся как есть.
            }
        }
    }
}
