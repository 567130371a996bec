/*
 * Chooses the local SOCKS and HTTP ports. LocalPortPicker builds ten candidate pairs from
 * 10808/10809 in steps of 10. Its Pick takes the first pair whose ports both pass a freeness test
 * supplied by the caller. LocalPortProbe supplies that test from a known-busy list, one snapshot
 * of the listening TCP table and a real loopback bind, all under a one-second budget. The result
 * is an immutable LocalPorts with the chosen pair, its shift, the first busy port seen and that
 * port's holder, which LogLine renders. NextFree, WithBusy, ShouldRepick and CounterpartPort help
 * move to another pair when a port turns out busy during connect.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Cydatra.Core
{
    /// <summary>
    /// Immutable pair of two different ports, each in 1..65535; the constructor throws on anything
    /// else.
    /// </summary>
    public sealed class LocalPortPair
    {
        public LocalPortPair(int socks, int http)
        {
            if (socks <= 0 || socks > 65535) throw new ArgumentOutOfRangeException("socks");
            if (http <= 0 || http > 65535) throw new ArgumentOutOfRangeException("http");
            if (socks == http) throw new ArgumentException("socks и http не могут быть одним портом", "http");

            Socks = socks;
            Http = http;
        }

        public int Socks { get; private set; }

        public int Http { get; private set; }

        public bool Contains(int port)
        {
            return port == Socks || port == Http;
        }

        public override string ToString()
        {
            return "socks=" + Socks.ToString(CultureInfo.InvariantCulture) + " http=" + Http.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Immutable result of a pick; WithHolder returns a copy instead of changing it. A negative
    /// shift or busy port is clamped to 0, which LogLine reads as no shift and no busy port
    /// recorded.
    /// </summary>
    public sealed class LocalPorts
    {
        /// <summary>
        /// Default pair with a null Failure. Fallback uses the same pair but records a reason.
        /// </summary>
        public static readonly LocalPorts Default = new LocalPorts(LocalPortPicker.Default, 0, 0, false, null, null);

        public LocalPorts(LocalPortPair pair, int shift, int busyPort, bool exhausted, string holderName, string failure)
        {
            if (pair == null) throw new ArgumentNullException("pair");

            Pair = pair;
            Shift = shift < 0 ? 0 : shift;
            BusyPort = busyPort < 0 ? 0 : busyPort;
            Exhausted = exhausted;
            HolderName = holderName;
            Failure = failure;
        }

        public LocalPortPair Pair { get; private set; }

        public int Socks { get { return Pair.Socks; } }

        public int Http { get { return Pair.Http; } }

        public int Shift { get; private set; }

        public int BusyPort { get; private set; }

        public bool Exhausted { get; private set; }

        public string HolderName { get; private set; }

        public string Failure { get; private set; }

        public static LocalPorts Fallback(string failure)
        {
            // A null or empty reason becomes "unknown", so a fallback always prints " fail=" in
            // LogLine.
            return new LocalPorts(LocalPortPicker.Default, 0, 0, false, null, string.IsNullOrEmpty(failure) ? "unknown" : failure);
        }

        public LocalPorts WithHolder(string holderName)
        {
            return new LocalPorts(Pair, Shift, BusyPort, Exhausted, holderName, Failure);
        }

        public string LogLine()
        {
            string pair = "local_ports socks=" + Socks.ToString(CultureInfo.InvariantCulture) + " http=" + Http.ToString(CultureInfo.InvariantCulture);
            string holder = string.IsNullOrEmpty(HolderName) ? "?" : HolderName;

            // The forms are tried in the order exhausted, shifted, default. Pair 10828/10829 at
            // shift 2, busy 10808, holder "x" gives "local_ports socks=10828 http=10829 pick=shift
            // n=2 busy=10808 holder=x".
            if (Exhausted)
                return pair + " pick=none busy=" + BusyPort.ToString(CultureInfo.InvariantCulture) + " holder=" + holder;

            if (Shift > 0)
                return pair + " pick=shift n=" + Shift.ToString(CultureInfo.InvariantCulture) + " busy=" + BusyPort.ToString(CultureInfo.InvariantCulture) + " holder=" + holder;

            return pair + " pick=default" + (Failure == null ? string.Empty : " fail=" + Failure);
        }
    }

    public static class LocalPortPicker
    {
        /// <summary>
        /// Equal to the first entry of Candidates, which is what Fallback reverts to.
        /// </summary>
        public static readonly LocalPortPair Default = new LocalPortPair(10808, 10809);

        public const int PairCount = 10;

        public const int PairStep = 10;

        /// <summary>
        /// Static initializers run in textual order. Candidates must come before AllPorts, which
        /// flattens it. Lower indexes are preferred by Pick.
        /// </summary>
        public static readonly ReadOnlyCollection<LocalPortPair> Candidates = BuildCandidates();

        public static readonly ReadOnlyCollection<int> AllPorts = Flatten(Candidates);

        private static ReadOnlyCollection<LocalPortPair> BuildCandidates()
        {
            List<LocalPortPair> pairs = new List<LocalPortPair>(PairCount);
            for (int i = 0; i < PairCount; i++)
            {
                // For i=3 this gives 10838/10839, and i=9 gives the last pair, 10898/10899. A step
                // of 10 keeps pairs from overlapping.
                pairs.Add(new LocalPortPair(10808 + i * PairStep, 10809 + i * PairStep));
            }

            return new ReadOnlyCollection<LocalPortPair>(pairs);
        }

        /// <summary>
        /// Ports are flattened as socks then http for each pair, in candidate order.
        /// </summary>
        private static ReadOnlyCollection<int> Flatten(IList<LocalPortPair> pairs)
        {
            List<int> ports = new List<int>(pairs.Count * 2);
            foreach (LocalPortPair pair in pairs)
            {
                ports.Add(pair.Socks);
                ports.Add(pair.Http);
            }

            return new ReadOnlyCollection<int>(ports);
        }

        public static bool IsCandidatePort(int port)
        {
            foreach (int candidate in AllPorts)
            {
                if (candidate == port) return true;
            }

            return false;
        }

        /// <summary>
        /// With null or empty candidates this returns Fallback("no_candidates") before isFree is
        /// checked or called. The Http port is probed only when Socks is free. busyPort keeps only
        /// the first busy port across all pairs. If 10808 is busy and 10818/10819 are free, the
        /// result is index 1, Shift 1, BusyPort 10808. An exception from isFree is not caught here,
        /// and LocalPortProbe relies on that to stop at its budget.
        /// </summary>
        public static LocalPorts Pick(IList<LocalPortPair> candidates, Func<int, bool> isFree)
        {
            if (candidates == null || candidates.Count == 0) return LocalPorts.Fallback("no_candidates");
            if (isFree == null) throw new ArgumentNullException("isFree");

            int busyPort = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                LocalPortPair pair = candidates[i];
                if (pair == null) continue;

                if (!isFree(pair.Socks))
                {
                    if (busyPort == 0) busyPort = pair.Socks;
                    continue;
                }

                if (!isFree(pair.Http))
                {
                    if (busyPort == 0) busyPort = pair.Http;
                    continue;
                }

                // Shift is the list index, and skipped null entries still count toward it.
                return new LocalPorts(pair, i, i == 0 ? 0 : busyPort, false, null, null);
            }

            // When no pair fits, the first candidate comes back flagged Exhausted with Shift 0,
            // and the first busy port is kept for the holder lookup.
            return new LocalPorts(candidates[0], 0, busyPort, true, null, null);
        }

        /// <summary>
        /// Finds the first non-null pair with neither port in busyPorts. A null busyPorts list
        /// matches no port, so the first non-null pair wins. Returns null when nothing fits.
        /// </summary>
        public static LocalPortPair NextFree(IList<LocalPortPair> candidates, IList<int> busyPorts)
        {
            if (candidates == null) return null;

            foreach (LocalPortPair pair in candidates)
            {
                if (pair == null) continue;

                if (!Contains(busyPorts, pair.Socks) && !Contains(busyPorts, pair.Http)) return pair;
            }

            return null;
        }

        /// <summary>
        /// Never changes the input array. It returns the same array when port is zero or less or
        /// already present, otherwise a copy with port appended. A null array is treated as empty.
        /// </summary>
        public static int[] WithBusy(int[] busy, int port)
        {
            int[] source = busy ?? new int[0];
            if (port <= 0 || Contains(source, port)) return source;

            int[] merged = new int[source.Length + 1];
            Array.Copy(source, merged, source.Length);
            merged[source.Length] = port;
            return merged;
        }

        /// <summary>
        /// A repick happens at most once (repickUsed), only during connect, never after an
        /// exhausted pick, and only when a next pair exists.
        /// </summary>
        public static bool ShouldRepick(bool duringConnect, bool repickUsed, LocalPorts current, LocalPortPair next)
        {
            return duringConnect && !repickUsed && current != null && !current.Exhausted && next != null;
        }

        public static int CounterpartPort(LocalPortPair from, int busyPort, LocalPortPair to)
        {
            if (to == null) return 0;

            // The busy port's role carries over to the new pair: if it was from's HTTP port the
            // result is to.Http, otherwise, including a null from, it is to.Socks. From
            // 10808/10809 with busy 10809 to 10818/10819 gives 10819.
            return from != null && busyPort == from.Http ? to.Http : to.Socks;
        }

        public static bool Contains(IList<int> ports, int port)
        {
            if (ports == null) return false;

            foreach (int value in ports)
            {
                if (value == port) return true;
            }

            return false;
        }
    }

    public static class LocalPortProbe
    {
        /// <summary>
        /// Total time for the whole probe, checked at the start of each port test. It is not a
        /// per-port timeout, so one slow bind can run past it.
        /// </summary>
        public const int BudgetMs = 1000;

        public static LocalPorts Pick(IList<int> knownBusy)
        {
            Stopwatch clock = Stopwatch.StartNew();

            try
            {
                // The table is read once and reused for every port test and for the holder lookup.
                IList<ListeningPortRow> rows = TcpTable.ListeningTcp();

                LocalPorts picked = LocalPortPicker.Pick(LocalPortPicker.Candidates, delegate(int port)
                {
                    // Throwing ends LocalPortPicker.Pick mid-loop; the catch below turns it into
                    // Fallback("timeout").
                    if (clock.ElapsedMilliseconds > BudgetMs) throw new BudgetExceededException();
                    // Cheap list checks come first, so the real bind attempt runs only for ports
                    // not already ruled out.
                    if (LocalPortPicker.Contains(knownBusy, port)) return false;
                    if (rows != null && ListensAnywhere(rows, port)) return false;
                    return CanBind(port);
                });

                // A holder is looked up only when some port was busy, that is after a shift or an
                // exhausted pick.
                if (picked.Shift > 0 || picked.Exhausted)
                {
                    picked = picked.WithHolder(HolderName(picked.BusyPort, rows));
                }

                return picked;
            }
            catch (BudgetExceededException)
            {
                return LocalPorts.Fallback("timeout");
            }
            catch (Exception e)
            {
                // Any other failure, including from the table read, falls back to the default pair
                // and logs the exception type name as the reason.
                return LocalPorts.Fallback(e.GetType().Name);
            }
        }

        public static bool ListensAnywhere(IList<ListeningPortRow> rows, int port)
        {
            if (rows == null) return false;

            foreach (ListeningPortRow row in rows)
            {
                if (row != null && row.Port == port) return true;
            }

            return false;
        }

        /// <summary>
        /// A port counts as free only if both a TCP listener and a UDP socket can bind it on
        /// 127.0.0.1. Both are released before returning. A SocketException from either gives
        /// false; other exceptions reach the caller.
        /// </summary>
        public static bool CanBind(int port)
        {
            TcpListener tcp = null;
            try
            {
                tcp = new TcpListener(IPAddress.Loopback, port);
                tcp.Start();
                // The inheritance result is only logged; the probe goes on either way.
                if (!ChildHandles.DenyInheritance(tcp.Server))
                {
                    CoreLog.Write("port_probe port=" + port.ToString(CultureInfo.InvariantCulture) + " sock=tcp inherit=kept");
                }
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                if (tcp != null)
                {
                    // A failure while stopping is swallowed so that cleanup cannot turn a
                    // successful bind into false.
                    try { tcp.Stop(); }
                    catch (SocketException) { }
                }
            }

            try
            {
                using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
                {
                    if (!ChildHandles.DenyInheritance(udp.Client))
                    {
                        CoreLog.Write("port_probe port=" + port.ToString(CultureInfo.InvariantCulture) + " sock=udp inherit=kept");
                    }
                }
            }
            catch (SocketException)
            {
                return false;
            }

            return true;
        }

        private static string HolderName(int busyPort, IList<ListeningPortRow> rows)
        {
            // Without a busy port or a table, or on any error in Resolve, the name is "?".
            if (busyPort <= 0 || rows == null) return "?";

            try
            {
                PortHolderReport report = PortHolder.Resolve(busyPort, rows, PortHolder.ProcessNameOf);
                return report.Name;
            }
            catch (Exception)
            {
                return "?";
            }
        }

        private sealed class BudgetExceededException : Exception
        {
        }
    }
}
