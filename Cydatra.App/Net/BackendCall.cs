/*
 * Sends HTTP requests to a backend base URL with device, app and bearer headers, and turns every
 * failure into an ApiException. The JSON overload of Execute encodes the body as UTF-8 and passes
 * it to the byte overload, which runs ExecuteOnce under an ApiRetry schedule chosen from the
 * method and path. ExecuteOnce builds the request, writes the body and reads a response of at most
 * 16 MiB. HTTP error responses are passed to ErrorBodySeen and then to TrialApi.ParseError;
 * failures with no response become network_error with status 0. The static helpers turn a reply
 * into a dictionary, then read longs and UTC times from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>Ответ бэкенда: код и сырое тело.</summary>
    internal struct BackendReply
    {
        public int StatusCode;
        public byte[] Body;

        public string Text
        {
            // A null or empty body yields an empty string instead of a decoding call.
            get { return Body == null || Body.Length == 0 ? string.Empty : Encoding.UTF8.GetString(Body); }
        }
    }

    /// <summary>
    /// Общий транспорт клиентов аккаунта и поддержки: тот же слой, что у клиентов Core
    /// (ApiHttp, ApiRetry, DeviceInfoHeaders), заголовки x-hwid и X-Ion-App, Bearer-токен.
    /// HTTP-ошибка превращается в ApiException разбором тела { code, detail, context }.
    /// </summary>
    internal sealed class BackendCall
    {
        /// <summary>Верхняя граница тела ответа: больше не читаем.</summary>
        private const int MaxBodyBytes = 16 * 1024 * 1024;

        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly int _timeoutMs;
        /// <summary>
        /// The field is volatile so that a DeviceId set on another thread is seen by the next
        /// attempt. ExecuteOnce reads it once into a local.
        /// </summary>
        private volatile string _deviceId;

        static BackendCall()
        {
            SecureTransport.Ensure();
        }

        public BackendCall(string baseUrl, string deviceId, string appTag, int timeoutMs)
        {
            // Trailing slashes are trimmed so that a path starting with a slash does not produce a
            // doubled slash when the strings are joined.
            _baseUrl = (baseUrl ?? TrialApi.DefaultBaseUrl).TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            // A zero or negative timeout becomes 20000 ms. The value is used as both the response
            // timeout and the read/write timeout.
            _timeoutMs = timeoutMs > 0 ? timeoutMs : 20000;
        }

        public string DeviceId
        {
            get { return _deviceId; }
            set { _deviceId = value ?? string.Empty; }
        }

        /// <summary>Тело каждого ответа с ошибкой, до того как из него сделано исключение.</summary>
        public Action<string> ErrorBodySeen;

        /// <summary>JSON-запрос (тело null — без тела) с повтором по расписанию ApiRetry.</summary>
        public BackendReply Execute(string method, string pathAndQuery, string jsonBody, string bearerToken)
        {
            // Only a null jsonBody means no body. An empty string still sends a zero-length body
            // with an application/json content type.
            byte[] payload = jsonBody == null ? null : Encoding.UTF8.GetBytes(jsonBody);
            string contentType = jsonBody == null ? null : "application/json";
            return Execute(method, pathAndQuery, payload, contentType, bearerToken, "application/json");
        }

        /// <summary>Запрос с произвольным телом (загрузка файла) и ожидаемым типом ответа.</summary>
        public BackendReply Execute(string method, string pathAndQuery, byte[] body, string contentType,
            string bearerToken, string accept)
        {
            // The lambda calls ExecuteOnce again on each attempt, so the request and headers are
            // rebuilt each time and pick up the current device id. The same body array is reused.
            return ApiRetry.Run(
                ApiRetry.Schedule(method, pathAndQuery),
                () => ExecuteOnce(method, pathAndQuery, body, contentType, bearerToken, accept));
        }

        private BackendReply ExecuteOnce(string method, string pathAndQuery, byte[] body, string contentType,
            string bearerToken, string accept)
        {
            var request = ApiHttp.CreateRequest(_baseUrl + pathAndQuery);
            request.Method = method;
            request.Timeout = _timeoutMs;
            request.ReadWriteTimeout = _timeoutMs;
            request.Accept = accept ?? "application/json";
            request.UserAgent = _appTag;
            // The value is copied once so that the empty check and the header see the same value,
            // even if DeviceId changes meanwhile.
            string deviceId = _deviceId;
            if (!string.IsNullOrEmpty(deviceId))
            {
                request.Headers["x-hwid"] = deviceId;
            }
            if (!string.IsNullOrEmpty(_appTag))
            {
                request.Headers["X-Ion-App"] = _appTag;
            }
            DeviceInfoHeaders.Apply(request);
            if (!string.IsNullOrEmpty(bearerToken))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;
            }
            if (body != null)
            {
                // With a body and no contentType, the body is sent as application/octet-stream.
                request.ContentType = contentType ?? "application/octet-stream";
                request.ContentLength = body.Length;
            }
            else if (method != "GET")
            {
                // A bodyless request other than GET, such as an empty POST, declares
                // Content-Length 0 explicitly.
                request.ContentLength = 0;
            }
            try
            {
                if (body != null)
                {
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                using (var response = ApiHttp.GetResponse(request))
                {
                    return new BackendReply
                    {
                        StatusCode = (int)response.StatusCode,
                        Body = ReadBody(response),
                    };
                }
            }
            catch (WebException ex)
            {
                // A WebException with no HTTP response (for example a refused connection or a
                // timeout) has no status, so it becomes status 0 with network_error.
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    throw new ApiException(0, "network_error", ex.Message, ex);
                }
                using (response)
                {
                    int status = (int)response.StatusCode;
                    string raw;
                    try
                    {
                        byte[] bytes = ReadBody(response);
                        raw = bytes.Length == 0 ? string.Empty : Encoding.UTF8.GetString(bytes);
                    }
                    catch (Exception)
                    {
                        // If reading the error body fails, including when it is over the size cap,
                        // the status description stands in, so ParseError still gets some text.
                        raw = response.StatusDescription;
                    }
                    // The delegate is copied to a local so that an unsubscribe between the check
                    // and the call cannot leave a null. A throwing handler is ignored so that the
                    // ApiException is still raised.
                    var seen = ErrorBodySeen;
                    if (seen != null)
                    {
                        try { seen(raw); }
                        catch (Exception) { }
                    }
                    throw TrialApi.ParseError(status, raw);
                }
            }
            catch (IOException ex)
            {
                // I/O failures while writing the body or reading the response are reported the
                // same way as a missing response.
                throw new ApiException(0, "network_error", ex.Message, ex);
            }
        }

        private static byte[] ReadBody(HttpWebResponse response)
        {
            using (var stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return new byte[0];
                }
                using (var buffer = new MemoryStream())
                {
                    var chunk = new byte[16384];
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        // The check runs before the write, so the buffer never exceeds the cap. A
                        // body of exactly 16 MiB passes, while one byte more throws
                        // response_too_large with the response's status.
                        if (buffer.Length + read > MaxBodyBytes)
                        {
                            throw new ApiException((int)response.StatusCode, "response_too_large",
                                "Ответ сервера слишком большой");
                        }
                        buffer.Write(chunk, 0, read);
                    }
                    return buffer.ToArray();
                }
            }
        }

        // ---- разбор JSON, общий для клиентов ----

        /// <summary>Тело ответа как объект; пустое тело — пустой объект, не JSON — bad_response.</summary>
        public static Dictionary<string, object> ParseObject(BackendReply reply)
        {
            string text = reply.Text;
            // A whitespace-only body counts as empty and yields an empty dictionary.
            if (text.Trim().Length == 0)
            {
                return new Dictionary<string, object>(StringComparer.Ordinal);
            }
            try
            {
                var obj = Json.ParseObject(text);
                // A null result from Json.ParseObject is treated as "not an object" and ends up as
                // bad_response.
                if (obj == null)
                {
                    throw new FormatException("ожидался объект");
                }
                return obj;
            }
            catch (Exception ex)
            {
                // Any parse failure is wrapped with the reply's own status code.
                throw new ApiException(reply.StatusCode, "bad_response", "Некорректный ответ сервера: " + ex.Message);
            }
        }

        /// <summary>Целое из JSON (число любого вида или строка с числом); нет поля — fallback.</summary>
        public static long ReadLong(Dictionary<string, object> obj, string key, long fallback)
        {
            object raw;
            if (obj == null || !obj.TryGetValue(key, out raw) || raw == null)
            {
                return fallback;
            }
            try
            {
                // Strings are parsed as integers only. For example, "42" gives 42, while "4.5" or
                // "1e3" give the fallback.
                if (raw is string)
                {
                    long parsed;
                    return long.TryParse((string)raw, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
                }
                // Booleans are excluded up front, because as IConvertible true would otherwise
                // become 1.
                if (raw is bool)
                {
                    return fallback;
                }
                var convertible = raw as IConvertible;
                if (convertible == null)
                {
                    return fallback;
                }
                double value = convertible.ToDouble(CultureInfo.InvariantCulture);
                // NaN and values outside the long range fall back instead of overflowing the cast.
                // Infinities fail the range comparisons too.
                if (double.IsNaN(value) || value > long.MaxValue || value < long.MinValue)
                {
                    return fallback;
                }
                // Math.Round uses banker's rounding here: 2.5 gives 2 and 3.5 gives 4.
                return (long)Math.Round(value);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>Время ISO 8601 в UTC; нет или не разбирается — DateTime.MinValue.</summary>
        public static DateTime ReadUtc(Dictionary<string, object> obj, string key)
        {
            string raw = Json.GetString(obj, key);
            DateTime parsed;
            // AssumeUniversal reads a time without an offset as UTC, and AdjustToUniversal shifts
            // an offset time to UTC. For example, 12:00+03:00 becomes 09:00.
            if (string.IsNullOrEmpty(raw)
                || !DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out parsed))
            {
                return DateTime.MinValue;
            }
            // The Kind is set explicitly so that callers comparing against other UTC times get
            // DateTimeKind.Utc.
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }
    }
}
