using System;
using System.Net;

namespace Cydatra.Core {
    /// <summary>
    /// Правила повторов при скачивании обновления: по каким ответам повторять,
    /// через какую паузу и какой адрес считать допустимым источником файла.
    ///
    /// Это чистая политика решений в Core, без сети и диска: таймеры, запросы
    /// и файлы остаются снаружи.
    /// </summary>
    public static class UpdateDownloadPolicy {
        /// <summary>
        /// Попыток внутри одного цикла скачивания.
        /// </summary>
        public const int MaxAttempts = 3;

        /// <summary>
        /// 416 = «Range Not Satisfiable»: сервер отверг докачку по диапазону.
        /// </summary>
        public const int RangeNotSatisfiable = 416;

        /// <summary>
        /// Пауза перед следующей попыткой, мс: 3 с после первой попытки, дальше 10 с.
        /// </summary>
        public static int RetryDelayMs(int attempt) {
            // attempt = сколько попыток уже сделали; паузу ставим перед attempt+1.
            return attempt <= 1 ? 3000 : 10000;
        }

        /// <summary>
        /// Повторять ли после провала: при обрыве без кода, 408/429, 5xx и 416,
        /// пока не исчерпан <see cref="MaxAttempts"/>. Остальные коды окончательные.
        /// </summary>
        public static bool ShouldRetry(int attemptsDone, HttpStatusCode? status) {
            // Once MaxAttempts is reached nothing is retried, whatever the status.
            if (attemptsDone >= MaxAttempts) {
                return false;
            }
            if (!status.HasValue) {
                return true; // обрыв без кода - сеть могла вернуться
            }
            int code = (int)status.Value;
            // 429 is written as a cast from its number.
            if (code == (int)HttpStatusCode.RequestTimeout || code == (int)(HttpStatusCode)429) {
                return true;
            }
            // Any code of 500 or more counts, including values above 599.
            if (code >= 500) {
                return true; // 5xx - сбой сервера или шлюза
            }
            if (code == RangeNotSatisfiable) {
                return true;
            }
            return false; // остальные коды - окончательные
        }

        /// <summary>
        /// Транспортные провалы, где повтор может победить: WebException, IOException,
        /// UnauthorizedAccessException, ObjectDisposedException и SocketException.
        /// </summary>
        public static bool IsRetryableTransport(Exception ex) {
            // Only the exception's own type is tested; an exception that merely wraps one of these
            // is not retryable.
            return ex is WebException || ex is System.IO.IOException || ex is UnauthorizedAccessException
                || ex is ObjectDisposedException || ex is System.Net.Sockets.SocketException;
        }

        /// <summary>
        /// Нужен ли свежий манифест для нового источника: только при 404/410.
        /// </summary>
        public static bool ShouldRefreshManifest(HttpStatusCode? status) {
            // A failure without a response never asks for a new manifest.
            if (!status.HasValue) {
                return false;
            }
            int code = (int)status.Value;
            if (code == (int)HttpStatusCode.NotFound || code == (int)HttpStatusCode.Gone) {
                return true; // 404/410: путь устарел у источника
            }
            return false;
        }

        /// <summary>
        /// Адрес файла допустим только по https и на том же бэкенде, что и базовый адрес.
        /// </summary>
        public static bool IsTrustedDownloadUrl(string raw, string baseUrl, BackendEndpoints endpoints) {
            Uri url, backend;
            // An address at the override is accepted before the scheme and host checks run.
            if (ApiHttp.AtOverride(raw)) return true;   // BaseOverride стоит вместо бэкенда
            if (endpoints == null || !Uri.TryCreate(raw, UriKind.Absolute, out url)
                || !Uri.TryCreate(baseUrl, UriKind.Absolute, out backend)) {
                return false;
            }

            // The scheme match ignores case; the host decision is left to SameBackend, with the
            // base host first.
            return string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && endpoints.SameBackend(backend.Host, url.Host);
        }

        /// <summary>Код ответа из WebException (null, если сбой без ответа сервера).</summary>
        public static HttpStatusCode? StatusOf(Exception error) {
            WebException webEx = error as WebException;
            // A WebException without an HTTP response (no connection, timeout) yields null, which
            // ShouldRetry treats as a retryable drop.
            HttpWebResponse response = webEx == null ? null : webEx.Response as HttpWebResponse;
            return response == null ? (HttpStatusCode?)null : response.StatusCode;
        }
    }
}
