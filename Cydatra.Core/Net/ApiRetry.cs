using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Повторы запросов к бэкенду и разбор сетевых сбоев.
    ///
    /// Идемпотентные запросы (GET, HEAD) повторяются при сбое канала без ответа сервера
    /// и при ответе шлюза 502/504; таймаут не повторяется: он уже потратил весь бюджет
    /// запроса. Остальные методы (POST /pay и прочие) повторяются только при отказе до
    /// отправки запроса: имя не разрешилось, соединение не установилось, TLS не собрался —
    /// тело до сервера точно не дошло, и повтор не создаст второй платёж.
    /// Любой HTTP-ответ, кроме 502/504 на идемпотентный запрос, не повторяется.
    /// </summary>
    public static class ApiRetry
    {
        // Идемпотентный запрос: три попытки; прочие: две (повтор только до отправки).
        private static readonly int[] IdempotentDelaysMs = { 500, 1500 };
        private static readonly int[] NonIdempotentDelaysMs = { 700 };

        /// <summary>Схема повторов для метода; путь или адрес в решение не входит,
        /// он не пишется и в журнал (в адресе подписки есть секрет).</summary>
        public static ApiRetrySchedule Schedule(string method, string pathAndQuery)
        {
            string verb = string.IsNullOrEmpty(method) ? "GET" : method.Trim().ToUpperInvariant();
            bool idempotent = verb == "GET" || verb == "HEAD" || verb == "OPTIONS";
            return idempotent
                ? new ApiRetrySchedule(verb, true, IdempotentDelaysMs)
                : new ApiRetrySchedule(verb, false, NonIdempotentDelaysMs);
        }

        /// <summary>Выполняет вызов по схеме: повтор после паузы, пока сбой повторяемый
        /// и попытки не кончились. Последний сбой пробрасывается как есть.</summary>
        public static T Run<T>(ApiRetrySchedule schedule, Func<T> attempt)
        {
            return Run(schedule, attempt, null, null);
        }

        /// <summary>То же со своей паузой и своим решением о повторе (null — по схеме).</summary>
        public static T Run<T>(ApiRetrySchedule schedule, Func<T> attempt, Action<int> sleep,
            Func<Exception, bool> retryable)
        {
            if (attempt == null) throw new ArgumentNullException("attempt");
            ApiRetrySchedule plan = schedule ?? Schedule("GET", null);
            Action<int> wait = sleep ?? Thread.Sleep;
            Func<Exception, bool> decide = retryable ?? plan.IsRetryable;
            for (int number = 1; ; number++)
            {
                try
                {
                    ApiHttp.BeginAttempt();
                    return attempt();
                }
                catch (Exception error) when (Retry(plan, number, decide, error))
                {
                    int delay = plan.DelayMs(number);
                    SafeLog("api_retry method=" + plan.Method
                        + " attempt=" + (number + 1).ToString(CultureInfo.InvariantCulture)
                        + "/" + plan.Attempts.ToString(CultureInfo.InvariantCulture)
                        + " after=" + Describe(error)
                        + " in_ms=" + delay.ToString(CultureInfo.InvariantCulture));
                    CloseResponse(error);
                    wait(delay);
                }
            }
        }

        private static bool Retry(ApiRetrySchedule plan, int number, Func<Exception, bool> decide, Exception error)
        {
            // Сбой канала, который не увидел ApiHttp.GetResponse (отказ в GetRequestStream),
            // тоже идёт в счёт серьёзных сбоев хоста бэкенда.
            ApiHttp.NoteUnobservedFailure(error);
            if (number >= plan.Attempts) return false;
            if (error is OperationCanceledException || error is ThreadAbortException) return false;
            try
            {
                return decide(error);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>HTTP-статус ответа из сбоя; 0 — ответа не было.</summary>
        public static int HttpStatusOf(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                var api = current as ApiException;
                if (api != null && api.StatusCode != 0) return api.StatusCode;
                var web = current as WebException;
                if (web != null)
                {
                    var response = web.Response as HttpWebResponse;
                    if (response == null) return 0;
                    try
                    {
                        return (int)response.StatusCode;
                    }
                    catch (ObjectDisposedException)
                    {
                        return 0;
                    }
                }
            }
            return 0;
        }

        /// <summary>Статус WebException из сбоя или из его причин; null — сбой не сетевой.</summary>
        public static WebExceptionStatus? WebStatusOf(Exception error)
        {
            WebException web = FindWeb(error);
            return web == null ? (WebExceptionStatus?)null : web.Status;
        }

        /// <summary>Запрос не ушёл с машины: имя не разрешилось, соединение не установилось
        /// или TLS не собрался. Тело до сервера не дошло.</summary>
        public static bool IsPreSend(Exception error)
        {
            WebException web = FindWeb(error);
            if (web != null)
            {
                if (web.Response != null) return false;
                switch (web.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.SecureChannelFailure:
                    case WebExceptionStatus.TrustFailure:
                        return true;
                    default:
                        return false;
                }
            }
            SocketException socket = FindSocket(error);
            if (socket == null) return false;
            switch (socket.SocketErrorCode)
            {
                case SocketError.HostNotFound:
                case SocketError.TryAgain:
                case SocketError.NoData:
                case SocketError.NoRecovery:
                case SocketError.ConnectionRefused:
                case SocketError.NetworkDown:
                case SocketError.NetworkUnreachable:
                case SocketError.HostUnreachable:
                case SocketError.AddressNotAvailable:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Сбой в разрешении имени: запрос не покинул машину.</summary>
        public static bool IsNameResolutionFailure(Exception error)
        {
            WebException web = FindWeb(error);
            if (web != null)
            {
                return web.Status == WebExceptionStatus.NameResolutionFailure
                    || web.Status == WebExceptionStatus.ProxyNameResolutionFailure;
            }
            SocketException socket = FindSocket(error);
            return socket != null && (socket.SocketErrorCode == SocketError.HostNotFound
                || socket.SocketErrorCode == SocketError.TryAgain
                || socket.SocketErrorCode == SocketError.NoData
                || socket.SocketErrorCode == SocketError.NoRecovery);
        }

        /// <summary>Сбой канала без ответа сервера: DNS, соединение, TLS, таймаут, обрыв.</summary>
        public static bool IsTransient(Exception error)
        {
            WebException web = FindWeb(error);
            if (web != null)
            {
                if (web.Response != null) return false;
                switch (web.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.PipelineFailure:
                    case WebExceptionStatus.ConnectionClosed:
                    case WebExceptionStatus.KeepAliveFailure:
                    case WebExceptionStatus.SecureChannelFailure:
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.Timeout:
                        return true;
                    default:
                        return false;
                }
            }
            var api = error as ApiException;
            if (api != null && api.StatusCode != 0) return false;
            return FindSocket(error) != null || FindIo(error) != null;
        }

        /// <summary>Решение схемы по умолчанию для идемпотентного запроса.</summary>
        internal static bool IsRetryableIdempotent(Exception error)
        {
            int status = HttpStatusOf(error);
            if (status != 0) return status == 502 || status == 504;
            if (!IsTransient(error)) return false;
            WebExceptionStatus? web = WebStatusOf(error);
            return web != WebExceptionStatus.Timeout && web != WebExceptionStatus.TrustFailure;
        }

        /// <summary>Решение схемы по умолчанию для неидемпотентного запроса.</summary>
        internal static bool IsRetryablePreSend(Exception error)
        {
            return IsPreSend(error) && WebStatusOf(error) != WebExceptionStatus.TrustFailure;
        }

        private static WebException FindWeb(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                var web = current as WebException;
                if (web != null) return web;
            }
            return null;
        }

        private static SocketException FindSocket(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                var socket = current as SocketException;
                if (socket != null) return socket;
            }
            return null;
        }

        private static IOException FindIo(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                var io = current as IOException;
                if (io != null) return io;
            }
            return null;
        }

        private static string Describe(Exception error)
        {
            int status = HttpStatusOf(error);
            if (status != 0) return "http_" + status.ToString(CultureInfo.InvariantCulture);
            WebExceptionStatus? web = WebStatusOf(error);
            return web.HasValue ? web.Value.ToString() : error.GetType().Name;
        }

        private static void CloseResponse(Exception error)
        {
            WebException web = FindWeb(error);
            if (web == null || web.Response == null) return;
            try
            {
                web.Response.Close();
            }
            catch (Exception)
            {
                // Ответ уже закрыт вызывающим.
            }
        }

        private static void SafeLog(string line)
        {
            try
            {
                CoreLog.Write(line);
            }
            catch (Exception)
            {
                // Журнал не должен ломать запрос.
            }
        }
    }

    /// <summary>Схема повторов одного вызова: число попыток, паузы и какие сбои повторяются.</summary>
    public sealed class ApiRetrySchedule
    {
        private readonly int[] _delaysMs;

        internal ApiRetrySchedule(string method, bool idempotent, int[] delaysMs)
        {
            Method = method;
            Idempotent = idempotent;
            _delaysMs = delaysMs ?? new int[0];
        }

        /// <summary>HTTP-метод вызова.</summary>
        internal string Method { get; private set; }

        /// <summary>Повтор безопасен при любом сбое канала (GET/HEAD).</summary>
        internal bool Idempotent { get; private set; }

        /// <summary>Верхняя граница попыток, включая первую.</summary>
        public int Attempts { get { return _delaysMs.Length + 1; } }

        /// <summary>Пауза после неудачной попытки с номером attempt (с 1).</summary>
        internal int DelayMs(int attempt)
        {
            if (_delaysMs.Length == 0) return 0;
            int index = attempt < 1 ? 0 : attempt - 1;
            return _delaysMs[Math.Min(index, _delaysMs.Length - 1)];
        }

        /// <summary>Повторяется ли сбой по этой схеме.</summary>
        internal bool IsRetryable(Exception error)
        {
            return Idempotent ? ApiRetry.IsRetryableIdempotent(error) : ApiRetry.IsRetryablePreSend(error);
        }
    }
}
