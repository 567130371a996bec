using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    /// <summary>
    /// Finds the ports that running torrent clients listen on, so that in full-tunnel mode
    /// their traffic can be sent out of the real adapter instead of through the VPN.
    /// </summary>
    public static class TorrentPortScan
    {
        /// <summary>Most ports one routing rule carries; the rest stay in the tunnel.</summary>
        public const int MaxRulePorts = 32;

        /// <summary>Ports below this belong to ordinary services (web, mail, DNS) and never go into the rule.</summary>
        public const int FirstRulePort = 1024;

        // Process names (without .exe) of common torrent clients.
        private static readonly string[] ClientProcesses = new string[]
        {
            "qbittorrent", "utorrent", "bittorrent", "utweb", "bitcomet", "deluge", "deluged",
            "transmission-qt", "transmission-daemon", "tixati", "biglybt", "azureus", "vuze",
            "frostwire", "mediaget", "zona", "picotorrent", "tribler", "halite",
        };

        /// <summary>
        /// Ports of non-loopback TCP listeners and UDP endpoints owned by torrent clients, sorted
        /// and without repeats; null when neither table could be read.
        /// </summary>
        public static IList<int> CollectPorts(IList<ListeningPortRow> tcp, IList<ListeningPortRow> udp,
            Func<int, string> processNameOf)
        {
            // One unreadable table still yields a list. When nothing matches, the result is an
            // empty list rather than null.
            if (tcp == null && udp == null) return null;
            var ports = new SortedSet<int>();
            // Verdicts are keyed by PID and shared across both tables, so a client with both TCP
            // and UDP endpoints is looked up once.
            var verdicts = new Dictionary<int, bool>();
            AddClientPorts(ports, verdicts, tcp, processNameOf);
            AddClientPorts(ports, verdicts, udp, processNameOf);
            return new List<int>(ports);
        }

        private static void AddClientPorts(SortedSet<int> ports, Dictionary<int, bool> verdicts,
            IList<ListeningPortRow> rows, Func<int, string> processNameOf)
        {
            if (rows == null || processNameOf == null) return;
            foreach (ListeningPortRow row in rows)
            {
                // Rows with no owner or a port outside 1..65535 are skipped before any process
                // lookup.
                if (row == null || row.Loopback || row.OwnerPid <= 0 || row.Port <= 0 || row.Port > 65535) continue;
                bool client;
                if (!verdicts.TryGetValue(row.OwnerPid, out client))
                {
                    string name;
                    // A failing lookup counts as "not a client", and that verdict is cached for
                    // the PID as well.
                    try { name = processNameOf(row.OwnerPid); }
                    catch (Exception) { name = null; }
                    client = IsClient(name);
                    verdicts[row.OwnerPid] = client;
                }
                if (client) ports.Add(row.Port);
            }
        }

        private static bool IsClient(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return false;
            string name = processName.Trim();
            // "qBittorrent.exe " becomes "qBittorrent", which matches case-insensitively.
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            foreach (string client in ClientProcesses)
            {
                if (string.Equals(name, client, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// The ports that go into the core's direct rule: no well-known ports, no repeats,
        /// ascending, at most <see cref="MaxRulePorts"/>. Null for null.
        /// </summary>
        public static IList<int> RulePorts(IList<int> torrentPorts)
        {
            if (torrentPorts == null) return null;
            var ports = new SortedSet<int>();
            foreach (int port in torrentPorts)
            {
                // For example, [6881, 80, 6881, 70000] gives [6881].
                if (port >= FirstRulePort && port <= 65535) ports.Add(port);
            }
            var result = new List<int>();
            foreach (int port in ports)
            {
                // The cap is applied after sorting, so the 32 lowest ports are kept and the higher
                // ones are dropped.
                if (result.Count >= MaxRulePorts) break;
                result.Add(port);
            }
            return result;
        }

        /// <summary>Executable names of the torrent clients, for the tunnel's per-process direct rule.</summary>
        public static IList<string> ProcessRuleNames()
        {
            var names = new List<string>(ClientProcesses.Length);
            foreach (string client in ClientProcesses) names.Add(client + ".exe");
            // Each call builds a fresh list, and callers get a read-only view of it.
            return names.AsReadOnly();
        }
    }
}
