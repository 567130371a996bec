/*
 * Fetches app content with one conditional, optionally authorized GET and reports the result as a
 * ContentFetchResult rather than an exception. The request carries the requested slots, fixed
 * build, version and language query values, device headers, an optional bearer token and an
 * optional If-None-Match. A 200 maps to Fresh, a 304 to NotModified and failures to Failed, as in
 * the bypass client. BypassListApi also uses ReadBody, with its own byte limit.
 */
using System;
using System.IO;
using System.Net;
using Cydatra.Core;

namespace Cydatra.App.Content
{
    /// <summary>
    /// Body is set only for Fresh and Error only for Failed. ETag comes from the response, or from
    /// the request for a 304 that carries none.
    /// </summary>
    public sealed class ContentFetchResult
    {
        public ContentFetchStatus Status;
        public string Body;
        public string ETag;
        public string Error;
    }

    public sealed class ContentApi
    {
        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly int _timeoutMs;
        private string _deviceId;

        static ContentApi()
        {
            SecureTransport.Ensure();
        }

        public ContentApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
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

        public ContentFetchResult Fetch(string slots, string etag, string bearerToken)
        {
            // A null slots value defaults to phone, and every value is escaped before it is joined
            // into the query.
            string url = _baseUrl + "/app/v1/content?slots=" + Uri.EscapeDataString(slots ?? "phone")
                         + "&build=" + Uri.EscapeDataString("legacy")
                         + "&ver=" + Uri.EscapeDataString("1.4.119")
                         + "&lang=ru";
            HttpWebRequest request = ApiHttp.CreateRequest(url);
            request.Method = "GET";
            request.Timeout = _timeoutMs;
            request.ReadWriteTimeout = _timeoutMs;
            request.Accept = "application/json";
            request.UserAgent = _appTag;
            if (!string.IsNullOrEmpty(_deviceId)) request.Headers["x-hwid"] = _deviceId;
            if (!string.IsNullOrEmpty(_appTag)) request.Headers["X-Ion-App"] = _appTag;
            DeviceInfoHeaders.Apply(request);
            // Authorization is added only when the token is non-empty, so requests without a token
            // still go out.
            if (!string.IsNullOrEmpty(bearerToken)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;
            if (!string.IsNullOrEmpty(etag)) request.Headers[HttpRequestHeader.IfNoneMatch] = etag;
            try
            {
                using (HttpWebResponse response = ApiHttp.GetResponse(request))
                {
                    return ReadFresh(response);
                }
            }
            catch (WebException error)
            {
                HttpWebResponse response = error.Response as HttpWebResponse;
                // No HTTP response means a transport failure, which is reported by its
                // WebExceptionStatus.
                if (response == null) return Fail("network " + error.Status.ToString());
                using (response)
                {
                    // HttpWebRequest surfaces 304 as a WebException, so NotModified is detected
                    // here.
                    if (response.StatusCode == HttpStatusCode.NotModified)
                        return new ContentFetchResult { Status = ContentFetchStatus.NotModified, ETag = string.IsNullOrEmpty(response.Headers["ETag"]) ? etag : response.Headers["ETag"] };
                    return Fail("http " + ((int)response.StatusCode).ToString());
                }
            }
            catch (Exception error)
            {
                return Fail(error.GetType().Name);
            }
        }

        private static ContentFetchResult Fail(string reason)
        {
            return new ContentFetchResult { Status = ContentFetchStatus.Failed, Error = reason };
        }

        private static ContentFetchResult ReadFresh(HttpWebResponse response)
        {
            string body = ReadBody(response);
            // The content ceiling is 128 KiB, which matches ContentCache.MaxFileBytes minus its
            // wrapper allowance.
            if (body == null) return Fail("body too large");
            return new ContentFetchResult { Status = ContentFetchStatus.Fresh, Body = body, ETag = response.Headers["ETag"] };
        }

        private static string ReadBody(HttpWebResponse response)
        {
            return ReadBody(response, 128 * 1024);
        }

        internal static string ReadBody(HttpWebResponse response, int maxBytes)
        {
            Stream stream = response.GetResponseStream();
            // A response without a stream reads as an empty body, not as null, so it is reported
            // as Fresh.
            if (stream == null) return string.Empty;
            using (stream)
            {
                byte[] buffer = new byte[8192];
                using (MemoryStream bytes = new MemoryStream())
                {
                    while (true)
                    {
                        int got = stream.Read(buffer, 0, buffer.Length);
                        if (got <= 0) break;
                        // The check runs before each write, so exactly maxBytes is accepted and
                        // one more byte returns null. With 131072, sixteen full 8192-byte reads
                        // fit, and any further byte fails.
                        if (bytes.Length + got > maxBytes) return null;
                        bytes.Write(buffer, 0, got);
                    }
                    // Bytes are decoded as UTF-8 only after the whole body is collected, so a
                    // multibyte character split across two reads stays intact.
                    return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
                }
            }
        }
    }
}
