/*
 * Fetches the bypass list with one conditional GET and turns every outcome into a
 * ContentFetchResult instead of an exception. The caller passes the ETag it holds. A 200 yields
 * Fresh with a body capped at 256 KiB through ContentApi.ReadBody, and a 304 yields NotModified.
 * Transport errors, other statuses and unexpected exceptions yield Failed with a short reason. The
 * device id can be replaced between calls through DeviceId, and each call reads it again when it
 * builds headers.
 */
using System.Net;
using Cydatra.App.Content;
using Cydatra.Core;

namespace Cydatra.App.Bypass
{
    /// <summary>
    /// Отдельный адрес под список обхода, не ContentApi. Только GET, без Authorization;
    /// 304 — NotModified, любой другой отказ — Failed. Транспорт готовит SecureTransport.Ensure().
    /// </summary>
    public sealed class BypassListApi
    {
        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly int _timeoutMs;
        /// <summary>
        /// This field is not readonly because the DeviceId setter may replace it after
        /// construction. Null becomes an empty string, which leaves out the x-hwid header.
        /// </summary>
        private string _deviceId;

        /// <summary>
        /// This runs once, before the type is first used, so every request that Fetch builds goes
        /// through transport settings prepared by SecureTransport.Ensure.
        /// </summary>
        static BypassListApi()
        {
            SecureTransport.Ensure();
        }

        public BypassListApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
            // Trailing slashes are trimmed so the path appended in Fetch does not produce a double
            // slash. A null base falls back to the built-in default.
            _baseUrl = (baseUrl ?? "https://cydatra.ru").TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        public string DeviceId
        {
            get { return _deviceId; }
            set { _deviceId = value ?? string.Empty; }
        }

        public ContentFetchResult Fetch(string etag)
        {
            HttpWebRequest request = ApiHttp.CreateRequest(_baseUrl + "/app/v1/bypass");
            request.Method = "GET";
            request.Timeout = _timeoutMs;
            request.ReadWriteTimeout = _timeoutMs;
            request.Accept = "application/json";
            request.UserAgent = _appTag;
            if (!string.IsNullOrEmpty(_deviceId)) request.Headers["x-hwid"] = _deviceId;
            if (!string.IsNullOrEmpty(_appTag)) request.Headers["X-Ion-App"] = _appTag;
            DeviceInfoHeaders.Apply(request);
            // Only a non-empty ETag makes the request conditional. Passing null or empty always
            // asks for the full list.
            if (!string.IsNullOrEmpty(etag)) request.Headers[HttpRequestHeader.IfNoneMatch] = etag;
            try
            {
                using (HttpWebResponse response = ApiHttp.GetResponse(request))
                {
                    // The 262144-byte ceiling matches BypassListCache.MaxFileBytes minus its
                    // wrapper allowance. A larger body comes back as null and is reported as
                    // Failed rather than truncated.
                    string body = ContentApi.ReadBody(response, 262144);
                    if (body == null) return Fail("body too large");
                    return new ContentFetchResult
                    {
                        Status = ContentFetchStatus.Fresh,
                        Body = body,
                        ETag = response.Headers["ETag"]
                    };
                }
            }
            catch (WebException error)
            {
                // HttpWebRequest raises a WebException for 304 and for every other non-success
                // status, so the response attached to the exception is where NotModified is
                // detected. No response at all means a transport failure such as a timeout, which
                // is reported by its WebExceptionStatus.
                HttpWebResponse response = error.Response as HttpWebResponse;
                if (response == null) return Fail("network " + error.Status.ToString());
                using (response)
                {
                    // A 304 that omits ETag keeps the caller's tag, so the store does not lose the
                    // value it will send next time.
                    if (response.StatusCode == HttpStatusCode.NotModified)
                        return new ContentFetchResult
                        {
                            Status = ContentFetchStatus.NotModified,
                            ETag = string.IsNullOrEmpty(response.Headers["ETag"]) ? etag : response.Headers["ETag"]
                        };
                    return Fail("http " + ((int)response.StatusCode).ToString());
                }
            }
            catch (System.Exception error)
            {
                // Other exceptions raised inside the request, for example an IO error while
                // reading, are reduced to their type name and reported rather than thrown.
                return Fail(error.GetType().Name);
            }
        }

        private static ContentFetchResult Fail(string reason)
        {
            return new ContentFetchResult { Status = ContentFetchStatus.Failed, Error = reason };
        }
    }
}
