using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>Node ping failure wire tokens; every category without its own token ships as `other`.</summary>
    public static class PingErrors
    {
        public static string Wire(PingError error)
        {
            switch (error)
            {
                case PingError.Timeout: return "timeout";
                case PingError.Refused: return "refused";
                case PingError.Unreach: return "unreach";
                case PingError.Reset: return "reset";
                case PingError.Dns: return "dns";
                // Intercepted has no wire token of its own and ships as "other" here.
                default: return "other";
            }
        }

        /// <summary>Maps a connect failure to its category.</summary>
        public static PingError Classify(Exception error)
        {
            // Timeouts raised outside the socket layer are caught here, before the SocketException
            // cast.
            if (error is TimeoutException) return PingError.Timeout;
            var socketError = error as SocketException;
            if (socketError == null) return PingError.Other;
            switch (socketError.SocketErrorCode)
            {
                case SocketError.TimedOut: return PingError.Timeout;
                case SocketError.ConnectionRefused: return PingError.Refused;
                case SocketError.NetworkDown:
                case SocketError.NetworkUnreachable:
                case SocketError.HostUnreachable: return PingError.Unreach;
                case SocketError.ConnectionAborted:
                case SocketError.ConnectionReset: return PingError.Reset;
                default: return PingError.Other;
            }
        }
    }

    /// <summary>One node's ping result; a missing `Ms` always carries an error (default `Other`).</summary>
    public sealed class NodePing
    {
        public NodePing(string host, int? ms, PingError? error)
        {
            Host = host;
            Ms = ms;
            // The constructor enforces the pairing rule: a measured time always clears the error,
            // and a missing time with no error given becomes Other. Error is therefore non-null
            // exactly when Ms is null.
            Error = ms == null ? (PingError?)(error ?? PingError.Other) : null;
        }

        public string Host { get; private set; }
        /// <summary>Connect time, ms (report `ms`); `null` = unreachable.</summary>
        public int? Ms { get; private set; }
        /// <summary>Failure category, set only when `Ms == null`.</summary>
        public PingError? Error { get; private set; }

        internal void AppendJson(StringBuilder sb)
        {
            sb.Append("{\"host\":").Append(Json.Quote(Host));
            // The invariant culture keeps the numbers as plain ASCII digits in the JSON whatever
            // the thread culture.
            sb.Append(",\"ms\":").Append(Ms.HasValue ? Ms.Value.ToString(CultureInfo.InvariantCulture) : "null");
            // The constructor already guarantees an error whenever Ms is null; the fallback only
            // keeps the call total.
            if (Ms == null) sb.Append(",\"error\":").Append(Json.Quote(PingErrors.Wire(Error ?? PingError.Other)));
            sb.Append('}');
        }
    }

    /// <summary>One country's ping result: the fastest of its nodes.</summary>
    public sealed class CountryPing
    {
        public CountryPing(string code, IList<NodePing> nodes)
        {
            Code = code;
            // The caller's list is copied, so later changes to it do not reach this country. Null
            // becomes an empty node list.
            Nodes = new List<NodePing>(nodes ?? new List<NodePing>()).AsReadOnly();
        }

        public string Code { get; private set; }
        public IList<NodePing> Nodes { get; private set; }

        /// <summary>Fastest node time; `null` when no node answered.</summary>
        public int? Ms
        {
            get
            {
                int? best = null;
                foreach (var n in Nodes)
                    if (n.Ms != null && (best == null || n.Ms < best)) best = n.Ms;
                return best;
            }
        }

        /// <summary>Wire error: `null` when up; else the first node error that is not `Intercepted`
        /// (`Other` for no nodes, `Intercepted` when every node is intercepted).</summary>
        public PingError? Error
        {
            get
            {
                // A single answering node makes the whole country up, whatever errors its other
                // nodes carry.
                if (Ms != null) return null;
                foreach (var n in Nodes)
                    if (n.Error != null && n.Error != PingError.Intercepted) return n.Error;
                // Reaching this line means no node answered, and every error seen was Intercepted.
                // Example: nodes [Intercepted, Intercepted] give Intercepted, while [Intercepted,
                // Timeout] return Timeout from the loop above.
                return Nodes.Count == 0 ? PingError.Other : PingError.Intercepted;
            }
        }

        /// <summary>Down with a category other than `intercepted`.</summary>
        public bool Unreachable { get { var error = Error; return error != null && error != PingError.Intercepted; } }

        /// <summary>This country with `intercepted` nodes removed; `null` when none remain.</summary>
        internal CountryPing Measured()
        {
            var kept = new List<NodePing>();
            foreach (var node in Nodes) if (node.Error != PingError.Intercepted) kept.Add(node);
            if (kept.Count == 0) return null;
            // When nothing was removed, the same instance comes back so no copy is made.
            return kept.Count == Nodes.Count ? this : new CountryPing(Code, kept);
        }

        internal void AppendJson(StringBuilder sb)
        {
            int? ms = Ms;
            sb.Append("{\"code\":").Append(Json.Quote(Code));
            sb.Append(",\"ms\":").Append(ms.HasValue ? ms.Value.ToString(CultureInfo.InvariantCulture) : "null");
            if (ms == null) sb.Append(",\"error\":").Append(Json.Quote(PingErrors.Wire(Error ?? PingError.Other)));
            sb.Append(",\"nodes\":[");
            for (int i = 0; i < Nodes.Count; i++) { if (i > 0) sb.Append(','); Nodes[i].AppendJson(sb); }
            sb.Append("]}");
        }
    }

    /// <summary>One measured round: per-country pings plus the path split and re-resolve count.</summary>
    public sealed class PingRound
    {
        private readonly List<CountryPing> _countries;
        private readonly Dictionary<string, CountryPing> _byCode;

        public PingRound(DateTime atUtc, bool vpn, IList<CountryPing> countries, int? viaCard = null, int? viaDirect = null, int reResolved = 0)
        {
            AtUtc = atUtc;
            Vpn = vpn;
            ViaCard = viaCard;
            ViaDirect = viaDirect;
            // Negative counts are clamped, so ReDnsWire never prints a negative value.
            ReResolved = reResolved < 0 ? 0 : reResolved;
            _countries = new List<CountryPing>(countries ?? new List<CountryPing>());
            _byCode = new Dictionary<string, CountryPing>(StringComparer.Ordinal);
            // If a code appears twice, the indexer returns the later entry, but Countries, the
            // report and Wire still list both.
            foreach (var country in _countries) _byCode[country.Code] = country;
        }

        public DateTime AtUtc { get; private set; }
        public bool Vpn { get; private set; }
        /// <summary>Node probes that went through the card vs directly.</summary>
        public int? ViaCard { get; private set; }
        public int? ViaDirect { get; private set; }
        /// <summary>Wire form `path=card:N,direct:M`; `null` when either count is missing.</summary>
        public string PathWire { get { return ViaCard == null || ViaDirect == null ? null : "path=card:" + ViaCard.Value.ToString(CultureInfo.InvariantCulture) + ",direct:" + ViaDirect.Value.ToString(CultureInfo.InvariantCulture); } }
        /// <summary>Count of re-resolved nodes.</summary>
        public int ReResolved { get; private set; }

        /// <summary>Wire form `redns=N`; `null` when the count is zero.</summary>
        public string ReDnsWire { get { return ReResolved <= 0 ? null : "redns=" + ReResolved.ToString(CultureInfo.InvariantCulture); } }
        public IList<CountryPing> Countries { get { return _countries.AsReadOnly(); } }
        /// <summary>
        /// A null code yields null instead of reaching the dictionary, which would throw on a null
        /// key.
        /// </summary>
        public CountryPing this[string code] { get { CountryPing c; return code != null && _byCode.TryGetValue(code, out c) ? c : null; } }
        /// <summary>Per-country latency from this round; `null` = unknown / unreachable / not measured.</summary>
        public int? MsOf(string code) { var c = this[code]; return c == null ? null : c.Ms; }

        /// <summary>Fastest country among candidates with a latency from this round; `null` = none of them has one.</summary>
        public string FastestOf(IEnumerable<string> codes)
        {
            string best = null;
            int? bestMs = null;
            foreach (var code in codes ?? Enumerable.Empty<string>())
            {
                int? ms = MsOf(code);
                // The strict comparison keeps the earliest candidate on ties. Unknown codes and
                // codes without a time are passed over.
                if (ms != null && (bestMs == null || ms < bestMs)) { best = code; bestMs = ms; }
            }
            return best;
        }

        /// <summary>Countries that ship in the report (at least one node that is not intercepted).</summary>
        public int ReportCount { get { int n = 0; foreach (var country in _countries) if (country.Measured() != null) n++; return n; } }

        /// <summary>
        /// The report body `{"vpn":"on|off","results":[...]}`; intercepted nodes are left out,
        /// and countries with no other node are skipped.
        /// </summary>
        public string ToReportJson()
        {
            var sb = new StringBuilder();
            sb.Append("{\"vpn\":").Append(Json.Quote(Vpn ? "on" : "off")).Append(",\"results\":[");
            bool first = true;
            foreach (var raw in _countries)
            {
                var country = raw.Measured();
                // Countries left with no non-intercepted node are skipped, and the comma logic
                // depends on the first flag rather than on the index.
                if (country == null) continue;
                if (!first) sb.Append(',');
                first = false;
                country.AppendJson(sb);
            }
            sb.Append("]}");
            return sb.ToString();
        }

        public string Wire
        {
            get
            {
                var parts = new List<string>();
                foreach (var country in _countries)
                {
                    int? ms = country.Ms;
                    // An "x" marks a real failure and "-" marks an intercepted-only country.
                    // Unlike the report, this line keeps every country, e.g. "de=42 fr=x us=-".
                    parts.Add(country.Code + "=" + (ms == null ? (country.Unreachable ? "x" : "-") : ms.Value.ToString(CultureInfo.InvariantCulture)));
                }
                return string.Join(" ", parts.ToArray());
            }
        }
    }
}
