using System;
using System.IO;
using System.Net;
using System.Text;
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
    ///
    /// BaseOverride (задаётся при запуске, до первого клиента) уводит все запросы
    /// к бэкенду, пробы и DoH на один базовый адрес, например на подставной бэкенд
    /// http://127.0.0.1:порт; без него всё идёт на вшитые адреса.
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

        private static volatile Uri _baseOverride;

        /// <summary>Базовый адрес вместо вшитых адресов бэкенда (http или https, с портом);
        /// null или пустая строка — без подмены. Негодный адрес пишется в лог и не действует.</summary>
        public static string BaseOverride
        {
            get
            {
                Uri value = _baseOverride;
                return value == null ? null : value.AbsoluteUri.TrimEnd('/');
            }
            set
            {
                Uri parsed = null;
                if (!string.IsNullOrEmpty(value) && (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out parsed)
                    || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)))
                {
                    CoreLog.Write("api_base_override ignored: not an http(s) address");
                    parsed = null;
                }
                _baseOverride = parsed;
                if (parsed == null) return;
                // Every client now talks to one host: the default two connections per host would queue them all.
                ServicePointManager.FindServicePoint(parsed).ConnectionLimit = 64;
                CoreLog.Write("api_base_override " + parsed.GetLeftPart(UriPartial.Authority));
            }
        }

        /// <summary>Адрес с учётом BaseOverride: у внешнего http(s)-адреса схема, хост и порт
        /// меняются на базовые, путь и запрос остаются. Без подмены, локальный адрес и адрес,
        /// уже указывающий на базовый, — как есть.</summary>
        public static string Redirect(string url)
        {
            Uri via = _baseOverride;
            Uri original;
            if (via == null || string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out original)) return url;
            if (original.Scheme != Uri.UriSchemeHttp && original.Scheme != Uri.UriSchemeHttps) return url;
            if (original.IsLoopback || string.Equals(original.Authority, via.Authority, StringComparison.OrdinalIgnoreCase)) return url;
            return via.GetLeftPart(UriPartial.Path).TrimEnd('/') + original.PathAndQuery;
        }

        /// <summary>Порт прямого TCP-набора: набор хоста BaseOverride на https-порт бэкенда (443)
        /// идёт на порт базового адреса. Прочие наборы — как есть.</summary>
        public static int RedirectPort(string host, int port)
        {
            Uri via = _baseOverride;
            if (via == null || port != 443 || via.Port == port) return port;
            return string.Equals((host ?? string.Empty).Trim(), via.Host, StringComparison.OrdinalIgnoreCase) ? via.Port : port;
        }

        /// <summary>Лежит ли адрес на базовом адресе BaseOverride (false без подмены).</summary>
        public static bool AtOverride(string url)
        {
            Uri via = _baseOverride;
            Uri parsed;
            return via != null && Uri.TryCreate(url, UriKind.Absolute, out parsed)
                && string.Equals(parsed.Scheme, via.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(parsed.Authority, via.Authority, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Тело ответа 200 на GET (через CreateRequest, с подменой), не длиннее maxBytes;
        /// иначе null. Для DoH при BaseOverride: подставной бэкенд отвечает по http.</summary>
        public static string FetchText(string url, string accept, int timeoutMs, int maxBytes)
        {
            var request = CreateRequest(url);
            request.Method = "GET";
            request.Accept = accept;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.AllowAutoRedirect = false;
            request.KeepAlive = false;
            using (var response = GetResponse(request))
            using (var stream = response.GetResponseStream())
            {
                if (response.StatusCode != HttpStatusCode.OK || stream == null) return null;
                var buffer = new MemoryStream();
                var chunk = new byte[4096];
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.Write(chunk, 0, read);
                    if (buffer.Length > maxBytes) return null;
                }
                return Encoding.UTF8.GetString(buffer.ToArray());
            }
        }

        /// <summary>Запрос к адресу: хост бэкенда заменяется на активный, наш локальный
        /// прокси обходится.</summary>
        public static HttpWebRequest CreateRequest(string url)
        {
            SecureTransport.Ensure();
            string target = Redirect(BackendEndpoints.Instance.RewriteUrl(url));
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
                var request = (HttpWebRequest)WebRequest.Create(Redirect(BackendEndpoints.Instance.PrimaryProbeUrl));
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
