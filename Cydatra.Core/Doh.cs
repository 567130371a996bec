using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Diagnostics;
using System.Security.Authentication;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>One public DoH endpoint, addressed by IP so asking it costs no
    /// second name lookup. The TLS name is what validates its certificate.</summary>
    public sealed class DohProvider
    {
        public DohProvider(string name, IPAddress address, string tlsHost, string path, int port = 443)
        {
            Name = name;
            Address = address;
            TlsHost = tlsHost;
            Path = path;
            Port = port;
        }

        public int Port { get; private set; }
        public string Name { get; private set; }
        public IPAddress Address { get; private set; }
        public string TlsHost { get; private set; }
        public string Path { get; private set; }
    }

    /// <summary>Resolves a hostname straight to an IPv4 address over HTTPS (DNS over
    /// HTTPS, JSON GET ?name=&amp;type=A), independently of the local resolver.
    /// Only A records are asked for; every request, read and write is bounded.</summary>
    public static class DohResolver
    {
        /// <summary>
        /// The per-ask budget shared by connect, handshake, write and reads; with MaxRequests asks,
        /// Resolve spends about 8 s at most on the wire.
        /// </summary>
        public const int RequestTimeoutMs = 2000;
        public const int MaxRequests = 4;   // providers(2) x sources(2): never more
        public const int MaxSources = 2;
        public const int MaxNameLength = 253;
        /// <summary>
        /// Bounds the raw response in Fetch, a Content-Length and the unchunked body alike;
        /// anything larger is refused, not truncated.
        /// </summary>
        public const int MaxResponseBytes = 64 * 1024;

        /// <summary>The DoH endpoints, asked in this order.</summary>
        public static readonly IList<DohProvider> Providers = new List<DohProvider>(new[]
        {
            new DohProvider("cloudflare", IPAddress.Parse("1.1.1.1"), "cloudflare-dns.com", "/dns-query"),
            new DohProvider("google", IPAddress.Parse("8.8.8.8"), "dns.google", "/resolve"),
        }).AsReadOnly();

        private static readonly byte[] Crlf = { 13, 10 };
        /// <summary>
        /// CRLFCRLF ends the HTTP head; the body starts right after it.
        /// </summary>
        private static readonly byte[] HeaderEnd = { 13, 10, 13, 10 };

        /// <summary>Asks the providers for an A record of host over the given
        /// sources; the first answer is returned. An IPv4 literal is the answer
        /// itself with no request. Any failure yields null.</summary>
        public static IPAddress Resolve(string host, IList<IPAddress> sources)
        {
            // Ask already catches per-provider failures; this covers everything else, so callers
            // only ever see an address or null.
            try { return Ask(host, sources, FetchLive); }
            catch (Exception) { return null; }   // no wire answer is one slow miss, never a fault
        }

        private static string FetchLive(DohProvider provider, IPAddress source, string name)
        {
            return Fetch(provider, source, name, RequestTimeoutMs);
        }

        /// <summary>Every provider over each source (at most <see cref="MaxSources"/>
        /// distinct IPv4 sources; the default route when none is given) until one
        /// returns an A record or <see cref="MaxRequests"/> asks are spent.</summary>
        public static IPAddress Ask(string host, IList<IPAddress> sources, DohFetch fetch)
        {
            // An IPv4 literal is caught before NormalizeName, which would otherwise accept digits
            // and dots as a hostname and send it to the providers.
            var literal = ParseIpv4(host == null ? null : host.Trim());
            if (literal != null) return literal;
            var name = NormalizeName(host);
            if (name == null || fetch == null) return null;

            // Distinct IPv4 sources in caller order, capped at MaxSources. Null and non-IPv4
            // entries are dropped because the socket in Fetch is InterNetwork only.
            var opinions = new List<IPAddress>();
            if (sources != null)
                foreach (var source in sources)
                {
                    if (opinions.Count >= DohResolver.MaxSources) break;
                    if (source != null && source.AddressFamily == AddressFamily.InterNetwork &&
                        !opinions.Contains(source)) opinions.Add(source);
                }
            if (opinions.Count == 0) opinions.Add(null);   // the route table picks the path

            var tries = 0;
            foreach (var source in opinions)
                foreach (var provider in Providers)
                {
                    // tries is counted before the check, so at most MaxRequests fetches run. With
                    // 2 sources x 2 providers the cap is exactly reached; it only bites if
                    // Providers grows.
                    if (tries++ >= DohResolver.MaxRequests) return null;
                    string body;
                    try { body = fetch(provider, source, name); }
                    catch (Exception) { body = null; }   // a failed ask is one miss
                    // A body with no usable A record (a non-zero Status, only other record types)
                    // counts as a miss, and the next provider or source is tried.
                    var answer = ParseAnswer(body);
                    if (answer != null) return answer;
                }
            return null;
        }

        /// <summary>A conservative hostname charset; anything outside it is not
        /// sent. Trailing dot stripped, lower-cased, length-bounded.</summary>
        public static string NormalizeName(string host)
        {
            if (host == null) return null;
            // Example: " Example.COM. " becomes "example.com". TrimEnd removes every trailing dot,
            // so "a.com.." becomes "a.com".
            var name = host.Trim().TrimEnd('.').ToLowerInvariant();
            if (name.Length == 0 || name.Length > MaxNameLength) return null;
            foreach (var c in name)
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '-')) return null;
            return name;
        }

        /// <summary>Strict dotted-quad parse (no lenient legacy forms, no
        /// octal/leading-zero reinterpretation — a lookalike never becomes a pin).</summary>
        public static IPAddress ParseIpv4(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var parts = text.Split('.');
            if (parts.Length != 4) return null;
            var bytes = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                var part = parts[i];
                if (part.Length < 1 || part.Length > 3 || (part.Length > 1 && part[0] == '0')) return null;
                int value = 0;
                foreach (var c in part)
                {
                    if (c < '0' || c > '9') return null;
                    value = value * 10 + (c - '0');
                }
                // Three digits can reach 999, so the byte range is checked after accumulating.
                if (value > 255) return null;
                bytes[i] = (byte)value;
            }
            return new IPAddress(bytes);
        }

        public static string RequestText(DohProvider provider, string name)
        { 
            // Connection: close makes the server end the stream, which is what lets an unframed
            // body finish at EOF.
            return "GET " + provider.Path + "?name=" + name + "&type=A HTTP/1.1\r\n" +
                   "Host: " + provider.TlsHost + "\r\n" +
                   "Accept: application/dns-json\r\nConnection: close\r\n\r\n";
        }

        /// <summary>The first A record of a NOERROR answer, or null when the
        /// answer carries none or is malformed. Records of other types are skipped.</summary>
        public static IPAddress ParseAnswer(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var root = Json.Parse(json) as Dictionary<string, object>;
                // Status 0 is NOERROR. Any other code, or a missing or non-numeric Status, yields
                // null.
                if (!NumberIs(root, "Status", 0)) return null;
                object answersObj;
                var answers = root.TryGetValue("Answer", out answersObj) ? answersObj as List<object> : null;
                if (answers == null) return null;
                foreach (var item in answers)
                {
                    var record = item as Dictionary<string, object>;
                    if (!NumberIs(record, "type", 1)) continue;   // 1 = A
                    // A type-1 record whose data isn't a strict dotted quad is skipped, so a later
                    // record still gets its chance.
                    var ip = ParseIpv4(Json.GetString(record, "data"));
                    if (ip != null) return ip;
                }
                return null;
            }
            catch (Exception) { return null; }
        }

        private static bool NumberIs(Dictionary<string, object> obj, string key, int expected)
        {
            object value;
            // Only a double equal to expected passes; a string "0" or a bool does not.
            return obj != null && obj.TryGetValue(key, out value) && value is double && (double)value == expected;
        }

        /// <summary>Strict framed reading of a buffer holding an HTTP response so
        /// far: the body once a complete framing (Content-Length, or chunked)
        /// has arrived, false to keep reading, true with body == null to stop
        /// and refuse (not a 200, EOF inside an unknown framing, chunked
        /// truncation, oversize). Unframed bodies read to EOF, where a
        /// premature close is the truncation itself.</summary>
        public static bool TryHttpBody(byte[] raw, int length, bool ended, out string body)
        {
            body = null;
            if (raw == null) return true;
            // length is the count of valid bytes, clamped so every scan stays inside raw.
            if (length > raw.Length) length = raw.Length;
            var headEnd = IndexOf(raw, 0, length, HeaderEnd);
            if (headEnd < 0) return ended;   // no complete head yet
            var lines = Encoding.ASCII.GetString(raw, 0, headEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var status = lines[0].Split(' ');
            // Only an HTTP/1.x 200 is an answer; any other status stops the read at once with no
            // body.
            if (status.Length < 2 || !status[0].StartsWith("HTTP/1.", StringComparison.Ordinal) || status[1] != "200")
                return true;
            var chunked = false;
            int? contentLength = null;
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0) continue;
                var name = lines[i].Substring(0, colon).Trim();
                var value = lines[i].Substring(colon + 1).Trim();
                if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                {
                    // Any mention of chunked wins: Content-Length is then ignored even when both
                    // headers are present.
                    if (value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0) chunked = true;
                }
                else if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    int parsed;
                    // NumberStyles.None refuses signs, spaces and separators. A length over
                    // MaxResponseBytes refuses before the body arrives. A repeated header keeps
                    // the last value.
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) ||
                        parsed > DohResolver.MaxResponseBytes) return true;
                    contentLength = parsed;
                }
            }
            var bodyStart = headEnd + HeaderEnd.Length;
            byte[] framed;
            if (chunked)
            {
                // false from TryUnchunk means more bytes are needed; at EOF this returns true with
                // body null, a refusal.
                if (!TryUnchunk(raw, bodyStart, length, out framed)) return ended;
                if (framed == null) return true;   // chunked truncation is not an answer
            }
            else if (contentLength != null)
            {
                // Bytes past Content-Length are ignored. Example: head ends at 100, Content-Length
                // 30: the body is complete once 134 bytes are buffered and is bytes 104..133.
                if (length - bodyStart < contentLength.Value) return ended;
                framed = new byte[contentLength.Value];
                Buffer.BlockCopy(raw, bodyStart, framed, 0, framed.Length);
            }
            else
            {
                if (!ended) return false;   // unframed body must read to EOF
                framed = new byte[length - bodyStart];
                Buffer.BlockCopy(raw, bodyStart, framed, 0, framed.Length);
            }
            body = Encoding.UTF8.GetString(framed);
            return true;
        }

        /// <summary>Strict chunked-body unframing over a byte range of a buffer.
        /// Chunk extensions are tolerated, every chunk's CRLF terminator is verified,
        /// and the body is bounded by MaxResponseBytes.</summary>
        /// <remarks>Returns true when the chunked framing is decided (body set on
        /// a clean terminator) or refused (data corrupt, oversize); false means
        /// the prefix simply is not complete yet. Hex overflow refuses rather
        /// than wrapping into a smaller misframed body.</remarks>
        public static bool TryUnchunk(byte[] data, int start, int end, out byte[] body)
        {
            body = null;
            // Bad bounds refuse (true, body null) instead of throwing.
            if (data == null || start < 0 || end > data.Length || start > end) return true;
            var output = new MemoryStream();
            var pos = start;
            while (true)
            {
                var lineEnd = IndexOf(data, pos, end, Crlf);
                if (lineEnd < 0) return false;   // size line not complete yet
                // Example: the size line "1a;ext=x" keeps "1a", a 26-byte chunk.
                var token = Encoding.ASCII.GetString(data, pos, lineEnd - pos);
                int semi = token.IndexOf(';');
                if (semi >= 0) token = token.Substring(0, semi);   // chunk extension
                token = token.Trim();
                int size;
                // With AllowHexSpecifier an 8-digit token parses as a two's-complement int, so
                // "FFFFFFFF" gives -1 and the size < 0 test refuses it; nine or more digits are
                // refused by length, and anything over MaxResponseBytes is refused outright.
                if (token.Length == 0 || token.Length > 8 ||
                    !int.TryParse(token, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out size) ||
                    size < 0 || size > DohResolver.MaxResponseBytes) return true;
                pos = lineEnd + Crlf.Length;
                if (size == 0)
                {
                    // Terminator chunk: trailers are not read.
                    body = output.ToArray();
                    return true;
                }
                if (end - pos < size + Crlf.Length) return false;   // chunk not complete yet
                if (!(data[pos + size] == 13 && data[pos + size + 1] == 10)) return true;   // corrupt framing
                output.Write(data, pos, size);
                if (output.Length > DohResolver.MaxResponseBytes) return true;   // cumulative framing bound
                pos += size + Crlf.Length;
            }
        }

        private static int IndexOf(byte[] data, int from, int end, byte[] pattern)
        {
            // Scans [from, end) only and returns the first match start, or -1.
            for (int i = from; i + pattern.Length <= end; i++)
            {
                bool hit = true;
                for (int j = 0; j < pattern.Length; j++) if (data[i + j] != pattern[j]) { hit = false; break; }
                if (hit) return i;
            }
            return -1;
        }

        /// <summary>One HTTPS GET: a TCP connect bound to the given source (null =
        /// default route), TLS 1.2 validated against the provider's name, and the
        /// response read until its framing completes. Every wait shares one
        /// deadline. Errors bubble to Ask's per-provider catch.</summary>
        public static string Fetch(DohProvider provider, IPAddress source, string name, int timeoutMs)
        {
            if (ApiHttp.BaseOverride != null)   // the override base answers DoH, over plain HTTP
                return ApiHttp.FetchText("https://" + provider.TlsHost + provider.Path + "?name=" + name + "&type=A",
                    "application/dns-json", timeoutMs, DohResolver.MaxResponseBytes);
            // One stopwatch for the whole request: connect, handshake, write and every read each
            // get what is left of timeoutMs, and Left throws once it is spent.
            var watch = Stopwatch.StartNew();
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.NoDelay = true;
                // Binding to the source before the connect fixes the outgoing address; port 0 lets
                // the OS pick the port.
                if (source != null) socket.Bind(new IPEndPoint(source, 0));
                var async = socket.BeginConnect(new IPEndPoint(provider.Address, provider.Port), null, null);
                if (!async.AsyncWaitHandle.WaitOne(Left(watch, timeoutMs))) throw new TimeoutException("doh connect timeout");
                socket.EndConnect(async);
                // ownsSocket is false because the outer using disposes the socket; the SslStream
                // closes the NetworkStream.
                using (var network = new NetworkStream(socket, ownsSocket: false))
                using (var tls = new SslStream(network, leaveInnerStreamOpen: false))
                {
                    // Only TLS 1.2 is offered. The certificate is checked against TlsHost, because
                    // the connection goes to a bare IP.
                    var shake = tls.BeginAuthenticateAsClient(provider.TlsHost, null, SslProtocols.Tls12, false, null, null);
                    if (!shake.AsyncWaitHandle.WaitOne(Left(watch, timeoutMs))) throw new TimeoutException("doh tls timeout");
                    tls.EndAuthenticateAsClient(shake);
                    var request = Encoding.ASCII.GetBytes(RequestText(provider, name));
                    // Write bounded like reads: a peer that stops reading must not
                    // stall the write.
                    network.WriteTimeout = Left(watch, timeoutMs);
                    tls.Write(request, 0, request.Length);
                    tls.Flush();
                    var buffer = new byte[4096];
                    var raw = new MemoryStream();
                    while (true)
                    {
                        var read = tls.BeginRead(buffer, 0, buffer.Length, null, null);
                        if (!read.AsyncWaitHandle.WaitOne(Left(watch, timeoutMs))) throw new TimeoutException("doh read timeout");
                        int n = tls.EndRead(read);
                        if (n > 0)
                        {
                            raw.Write(buffer, 0, n);
                            // This cap counts head plus body, so a response over MaxResponseBytes
                            // in total yields null even when its body alone would fit.
                            if (raw.Length > DohResolver.MaxResponseBytes) return null;
                        }
                        string body;
                        // GetBuffer avoids a copy, but only the first raw.Length bytes are valid,
                        // so that count is passed. n <= 0 marks EOF, which lets an unframed body
                        // finish and turns an incomplete framing into a refusal.
                        if (TryHttpBody(raw.GetBuffer(), (int)raw.Length, ended: n <= 0, out body)) return body;
                        if (n <= 0) return null;   // EOF and the framing never completed
                    }
                }
            }
        }

        private static int Left(Stopwatch watch, int timeoutMs)
        {
            // Example: timeoutMs 2000 with 1850 ms elapsed leaves 150 ms for the next wait.
            var left = timeoutMs - watch.ElapsedMilliseconds;
            if (left <= 0) throw new TimeoutException("doh deadline");
            return (int)left;
        }
    }
}
