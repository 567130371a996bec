using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>End-to-end reachability of every server node of every location.
    /// Pure: connects and times, flips no route, touches no DNS; the injected
    /// <see cref="TcpConnectTimer"/> and <see cref="NodeAddressResolver"/> keep it
    /// testable. Up to <see cref="NodesPerCountry"/> nodes are measured per location.</summary>
    public sealed class LocationPinger
    {
        /// <summary>Nodes measured (and displayed) per location, in config order, so
        /// the measured set is stable across rounds.</summary>
        public const int NodesPerCountry = 3;

        /// <summary>The floor of a real answer. A connect that completes faster than
        /// this is an interception, never a measurement.</summary>
        public const int FloorMs = 2;

        /// <summary>Card sources an address second opinion may ride.</summary>
        public const int OpinionSources = 2;

        private const int WorkerStackBytes = 1048576;

        private enum NodePath { None, Card, Direct }

        private readonly TcpConnectTimer _connect;
        private readonly NodeAddressResolver _resolve;
        private readonly BypassSources _sources;
        private readonly BypassNameResolver _bypassResolve;

        public LocationPinger(TcpConnectTimer connect = null, NodeAddressResolver resolve = null,
                              BypassSources sources = null, BypassNameResolver bypassResolve = null)
        {
            _connect = connect ?? TcpConnectMs;
            _resolve = resolve ?? ResolveNode;
            _sources = sources ?? PingCards.Read;
            // The second-opinion resolver may be left unwired (null): then no node
            // is ever re-resolved.
            _bypassResolve = bypassResolve;
            Attempts = 2;
            TimeoutMs = 2000;
            Parallel = 8;
        }

        /// <summary>Connect attempts per node and path (default 2); the fastest
        /// healthy answer is kept.</summary>
        public int Attempts { get; set; }

        /// <summary>Per-attempt connect budget in milliseconds (default 2000).</summary>
        public int TimeoutMs { get; set; }

        /// <summary>How many nodes are measured concurrently (default 8).</summary>
        public int Parallel { get; set; }

        /// <summary>Measures the fixed nodes of the given locations. The sample time
        /// is taken per probe, after any tunnel stabilisation wait the caller does.</summary>
        /// <remarks>Per node: the card sources are tried first; the direct path is
        /// used only when no card reached the node and the tunnel is not bypassed.
        /// A failure that may be the tunnel in disguise re-resolves the node once
        /// through the second-opinion resolver.</remarks>
        public PingRound Measure(IList<ServerLocation> locations, bool bypassTunnel, DateTime nowUtc,
                                 string mustAnswerHost)
        {
            var codes = new List<string>();
            var nodes = new List<LocationNode>();
            foreach (var location in locations ?? new List<ServerLocation>())
            {
                if (!location.Selectable) continue;
                int taken = 0;
                foreach (var node in location.Nodes)
                {
                    // The post-increment counts every node seen, so only the first NodesPerCountry
                    // nodes in config order are taken. With five nodes, indices 0 to 2 are
                    // measured and the loop breaks at the fourth.
                    if (taken++ >= NodesPerCountry) break;
                    // codes and nodes are parallel lists. codes[i] is the location of nodes[i],
                    // and the grouping below relies on that pairing.
                    codes.Add(location.Code);
                    nodes.Add(node);
                }
            }
            // With no selectable location or no node, no round is produced rather than an empty
            // one.
            if (nodes.Count == 0) return null;

            var sources = SafeSources();
            // A bypassing round can only probe through a card, so with no card source there is
            // nothing to measure.
            if (bypassTunnel && sources.Count == 0) return null;
            var cards = sources.Count == 0 ? null : new CardPaths(sources);

            // Each worker writes only its own index, so the array needs no lock. The counters
            // beside it are shared and only change through Interlocked.
            var results = new NodePing[nodes.Count];
            int viaCard = 0, viaDirect = 0, reResolved = 0;
            Pool(nodes.Count, index =>
            {
                var node = nodes[index];
                IPAddress address;
                try { address = _resolve(node.Host); }
                catch (Exception) { address = null; }

                NodePath path;
                var ping = MeasureNode(node, address, cards, bypassTunnel, out path);
                // Only a failure that could be the tunnel in disguise (timeout,
                // unreachable, or no address) re-resolves, once, and the verdict
                // then follows the fresh answer.
                var fresh = SecondOpinion(node.Host, address, ping, cards);
                if (fresh != null)
                {
                    ping = MeasureNode(node, fresh, cards, bypassTunnel, out path);
                    Interlocked.Increment(ref reResolved);
                }
                results[index] = ping;
                if (path == NodePath.Card) Interlocked.Increment(ref viaCard);
                else if (path == NodePath.Direct) Interlocked.Increment(ref viaDirect);
            });

            var countries = new List<CountryPing>();
            var order = new List<string>();
            var byCode = new Dictionary<string, List<NodePing>>(StringComparer.Ordinal);
            // Grouping keeps the order in which codes first appear. Nodes coded DE, DE, FR give
            // the countries DE then FR.
            for (int i = 0; i < nodes.Count; i++)
            {
                List<NodePing> group;
                if (!byCode.TryGetValue(codes[i], out group))
                {
                    group = new List<NodePing>();
                    byCode[codes[i]] = group;
                    order.Add(codes[i]);
                }
                group.Add(results[i]);
            }
            foreach (var code in order) countries.Add(new CountryPing(code, byCode[code]));

            // These checks void the whole round. A normal round is always returned, even when
            // every node failed.
            if (bypassTunnel)
            {
                // No node answered at all (or no node is even addressable): the card
                // that is supposed to carry connect probes is not carrying them, so
                // the round must not be appended as if it were wall-clock latency.
                if (!results.Any(r => r != null && r.Ms != null)) return null;
                // The node being tunneled to must have answered; its silence voids
                // the round, while every other silent node counts as unreachable.
                var must = ServerLocations.NormalizeNodeHost(mustAnswerHost);
                if (must != null && results.Any(r => r != null && r.Host == must && r.Ms == null)) return null;
            }

            // Card and direct counts are reported only for non-bypassing rounds. The re-resolve
            // count is reported for both.
            return new PingRound(nowUtc, bypassTunnel, countries,
                bypassTunnel ? null : (int?)viaCard, bypassTunnel ? null : (int?)viaDirect, reResolved);
        }

        /// <summary>One node, judged. The card verdict stands unless no card reached
        /// the node; a bypassing round never falls back to the direct path. The card
        /// rules live in <see cref="ViaCards"/>.</summary>
        private NodePing MeasureNode(LocationNode node, IPAddress address, CardPaths cards,
                                     bool bypassTunnel, out NodePath path)
        {
            if (address == null)
            {
                path = NodePath.None;
                return new NodePing(node.Host, null, PingError.Dns);
            }
            if (cards != null)
            {
                bool noRoute;
                var byCard = ViaCards(node, address, cards, out noRoute);
                // The direct path is used only when cards exist but none got past unreachable and
                // the round is not bypassing.
                if (!noRoute || bypassTunnel) { path = NodePath.Card; return byCard; }
            }
            PingError? error;
            var direct = OnPath(address, node.Port, null, out error);
            path = NodePath.Direct;
            return new NodePing(node.Host, direct, error);
        }

        /// <summary>The fresh address, if any: a failure that could be the tunnel
        /// answering for the node (timeout, unreachable, no address) re-resolves once
        /// through the second-opinion resolver. Only an IPv4 address that differs from
        /// the measured one is returned. A node that answered is never asked.</summary>
        private IPAddress SecondOpinion(string host, IPAddress measured, NodePing ping, CardPaths cards)
        {
            // With no resolver wired, or when the node answered, no second opinion is taken.
            if (_bypassResolve == null || ping.Ms != null) return null;
            var error = ping.Error ?? PingError.Other;
            if (error != PingError.Timeout && error != PingError.Unreach && error != PingError.Dns) return null;
            IPAddress fresh;
            try { fresh = _bypassResolve(host, OpinionSourcesOf(cards)); }
            catch (Exception) { return null; }   // a dead resolver costs one opinion, never the row
            if (fresh == null || fresh.AddressFamily != AddressFamily.InterNetwork) return null;
            // A fresh address equal to the measured one returns null, so the same address is never
            // measured twice.
            return measured == null || !fresh.Equals(measured) ? fresh : null;
        }

        /// <summary>The cards an opinion may ride, in probe order: the proven one
        /// first, then the rest, up to <see cref="OpinionSources"/>.</summary>
        private static IList<IPAddress> OpinionSourcesOf(CardPaths cards)
        {
            var chosen = new List<IPAddress>();
            if (cards == null) return chosen;
            var tried = new HashSet<int>();
            // With an empty tried set, Next returns the proven card first. The loop stops at
            // OpinionSources or when the cards run out.
            for (int index = cards.Next(tried); index >= 0 && chosen.Count < OpinionSources;
                 index = cards.Next(tried))
            {
                tried.Add(index);
                chosen.Add(cards.Sources[index]);
            }
            return chosen;
        }

        private IList<IPAddress> SafeSources()
        {
            try { return _sources() ?? new List<IPAddress>(); }
            catch (Exception) { return new List<IPAddress>(); }  // no card source: nothing to bypass
        }

        /// <summary>Runs the task for every index from a small bounded pool; each
        /// index is taken by exactly one worker.</summary>
        private void Pool(int count, Action<int> task)
        {
            if (count <= 0) return;
            // Parallel of zero or less still gives one worker, and never more workers than
            // indices. For example, count 3 with Parallel 8 starts 3 threads.
            var workers = Math.Min(count, Math.Max(1, Parallel));
            // The counter starts at -1 so the first Increment hands out index 0.
            int next = -1;
            Exception failure = null;
            var threads = new List<Thread>(workers);
            for (int w = 0; w < workers; w++)
            {
                var thread = new Thread(() =>
                {
                    int i;
                    while ((i = Interlocked.Increment(ref next)) < count)
                    {
                        try { task(i); }
                        // One node's crash must not strand the others' results: the
                        // rethrow after the join still fails the round, but only
                        // after every finished node has been recorded.
                        catch (Exception e) { Interlocked.CompareExchange(ref failure, e, null); }
                    }
                }, WorkerStackBytes);
                // Background threads do not keep the process alive, but Join below still waits for
                // every worker.
                thread.IsBackground = true;
                thread.Name = "loc-ping";
                threads.Add(thread);
                thread.Start();
            }
            foreach (var thread in threads) thread.Join();
            // The rethrow happens after all workers joined, so results is complete for every node
            // that did not throw.
            if (failure != null) throw new AggregateException(failure);
        }

        /// <summary>One probe run per card; the first answer wins. <paramref name="noRoute"/>
        /// is true when no card got further than unreachable, so the direct path may
        /// decide instead.</summary>
        private NodePing ViaCards(LocationNode node, IPAddress address, CardPaths cards, out bool noRoute)
        {
            PingError? worst = null;
            bool quiet = false;   // any failure other than unreachable
            var tried = new HashSet<int>();
            for (int index = cards.Next(tried); index >= 0; index = cards.Next(tried))
            {
                tried.Add(index);
                PingError? error;
                var wire = OnPath(address, node.Port, cards.Sources[index], out error);
                if (wire != null)
                {
                    // Proving is first-wins across threads, so a race between nodes leaves one
                    // fixed proven card.
                    cards.Prove(index);
                    noRoute = false;
                    return new NodePing(node.Host, wire, null);
                }
                var e = error ?? PingError.Other;
                // A refusal or a reset is a contentful answer and is the verdict; so is
                // any failure on the proven card other than an interception.
                if ((e == PingError.Refused || e == PingError.Reset ||
                     (cards.Proven == index && e != PingError.Intercepted))) { noRoute = false; return new NodePing(node.Host, null, e); }
                // Timeout, interception and similar failures mean a card reached something. That
                // keeps the card verdict and blocks the direct fallback.
                if (e != PingError.Unreach && e != PingError.Other) quiet = true;
                // Timeout outranks interception, which outranks every other failure. Ties keep the
                // earlier card's error.
                if (Weight(e) > Weight(worst)) worst = e;   // the more telling failure represents
            }
            // No card got further than unreachable: the direct path decides.
            noRoute = !quiet;
            return new NodePing(node.Host, null, worst ?? PingError.Unreach);
        }

        private static int Weight(PingError? e)
        {
            switch (e)
            {
                case null: return 0;
                case PingError.Timeout: return 3;
                case PingError.Intercepted: return 2;
                default: return 1;
            }
        }

        /// <summary>Up to <see cref="Attempts"/> connects on one path, keeping the
        /// fastest healthy answer. A sub-<see cref="FloorMs"/> answer is no
        /// measurement at all and returns <see cref="PingError.Intercepted"/> at once.
        /// A timeout stops the retries, and so does an unreachable or unclassified
        /// failure on a card path.</summary>
        private int? OnPath(IPAddress address, int port, IPAddress source, out PingError? error)
        {
            int? fastest = null;
            PingError? issue = null;
            // At least one attempt is made even when Attempts is zero or negative.
            for (int attempt = 0; attempt < Math.Max(1, Attempts); attempt++)
            {
                PingError? tryError;
                var ms = Try(address, port, source, out tryError);
                if (ms != null)
                {
                    // One sub-floor answer voids the path at once, discarding any
                    // faster-than-floor-free answer already kept.
                    if (ms.Value < FloorMs)
                    {
                        error = PingError.Intercepted;
                        return null;
                    }
                    // With attempts of 40 ms then 35 ms, 35 is kept. A failed attempt after a
                    // success does not erase the success.
                    if (fastest == null || ms.Value < fastest.Value) fastest = ms;
                    continue;
                }
                issue = tryError;
                // The direct path retries unreachable and unclassified failures. A card path does
                // not, because its next card is the retry.
                if (tryError == PingError.Timeout ||
                    (source != null && (tryError == PingError.Unreach || tryError == PingError.Other))) break;
            }
            // Any healthy answer wins over a failure from another attempt.
            if (fastest != null) { error = null; return fastest.Value; }
            error = issue ?? PingError.Other;
            return null;
        }

        private int? Try(IPAddress address, int port, IPAddress source, out PingError? error)
        {
            try
            {
                var ms = _connect(address, port, source, TimeoutMs);
                error = null;
                // A negative time is clamped to 0. That value is below FloorMs, so OnPath reports
                // it as an interception.
                return ms < 0 ? 0 : ms;
            }
            catch (Exception e)
            {
                error = PingErrors.Classify(e);
                return null;
            }
        }

        /// <summary>Connects on the OS path, binding first when a source is given,
        /// and returns the connect time in milliseconds; throws
        /// <see cref="TimeoutException"/> past the budget. IPv4 only.</summary>
        public static int TcpConnectMs(IPAddress target, int port, IPAddress source, int timeoutMs)
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.NoDelay = true;
                // Port 0 lets the OS pick the local port while the source address pins the
                // outgoing card.
                if (source != null) socket.Bind(new IPEndPoint(source, 0));
                var watch = Stopwatch.StartNew();
                var async = socket.BeginConnect(new IPEndPoint(target, port), null, null);
                // On timeout the using block disposes the socket, which ends the pending connect.
                if (!async.AsyncWaitHandle.WaitOne(timeoutMs))
                    throw new TimeoutException("connect timeout");
                socket.EndConnect(async);
                // Rounding is away from zero, so 1.5 ms becomes 2 and meets FloorMs.
                return (int)Math.Round(watch.Elapsed.TotalMilliseconds, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>Host to IPv4: an IPv4 literal, else the first A record with a
        /// wall-clock-bounded lookup (a dead node name times out, never stalls for the
        /// OS timeout). Returns null when resolution fails.</summary>
        public static IPAddress ResolveNode(string host)
        {
            if (string.IsNullOrEmpty(host)) return null;
            IPAddress literal;
            if (IPAddress.TryParse(host, out literal))
                return literal.AddressFamily == AddressFamily.InterNetwork ? literal : null;
            var async = Dns.BeginGetHostAddresses(host, null, null);
            // The lookup gets 3000 ms. Past that, null is returned while the lookup itself is left
            // running.
            if (!async.AsyncWaitHandle.WaitOne(3000)) return null;
            foreach (var addr in Dns.EndGetHostAddresses(async))
                if (addr.AddressFamily == AddressFamily.InterNetwork) return addr;
            return null;
        }

        /// <summary>The cycling order of the card opinions: the proven card first,
        /// then the rest.</summary>
        private sealed class CardPaths
        {
            private int _proven = -1;

            public CardPaths(IList<IPAddress> sources) { Sources = sources; }
            public IList<IPAddress> Sources { get; private set; }
            public int Proven { get { return Volatile.Read(ref _proven); } }
            /// <summary>The first card that carried an answer becomes the proven one;
            /// later proofs do not replace it.</summary>
            public void Prove(int index) { Interlocked.CompareExchange(ref _proven, index, -1); }

            public int Next(HashSet<int> tried)
            {
                var proven = Proven;
                // The proven card is offered first until it has been tried. After that, the
                // remaining cards go in index order.
                if (proven >= 0 && !tried.Contains(proven)) return proven;
                for (int i = 0; i < Sources.Count; i++) if (!tried.Contains(i)) return i;
                return -1;
            }
        }
    }
}
