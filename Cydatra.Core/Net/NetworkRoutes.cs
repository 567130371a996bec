using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Cydatra.Core
{
    /// <summary>
    /// Routes and DNS of the "whole computer" mode. <see cref="Prepare"/> pins the VPN server
    /// (and the API hosts that must stay reachable) to the physical uplink; <see cref="Attach"/>
    /// gives the tunnel adapter its address, sends everything else into it through the two
    /// default-route halves and points DNS at the tunnel. Every change is written to a snapshot
    /// file before it is made, so <see cref="RestoreFromBackupIfAny"/> can take it back after
    /// a normal stop, a crash or a power cut. Changes go through the IP Helper API; where that
    /// is not available route.exe and netsh.exe do the same.
    /// </summary>
    public sealed partial class NetworkRoutes
    {
        public const string SnapshotFileName = "route-snapshot.txt";

        /// <summary>Address of the tunnel adapter and its peer (a /30 of our own).</summary>
        public const string TunAddress = "172.19.7.2";
        public const string TunGateway = "172.19.7.1";
        public const int TunPrefixLength = 30;
        public const string TunMask = "255.255.255.252";

        public const int PinMetric = 1;
        public const int HalfMetric = 1;
        public const int ToolTimeoutMs = 8000;
        public const int DnsTimeoutMs = 5000;
        public const int DefaultRestoreBudgetMs = 10000;
        public const int RestoreHardGraceMs = 5000;

        /// <summary>How long a resolution from <see cref="ResolvePreparationAddresses"/> is used by
        /// the next <see cref="Prepare"/> of the same server.</summary>
        public const int PreparedResolutionTtlMs = 120000;

        private const int AddressReadyWaitMs = 2000;
        private const int HalfRetryBudgetMs = 4000;
        private const int RetryStepMs = 250;

        /// <summary>Resolvers the tunnel adapter (and, for the session, the uplink) uses.</summary>
        public static readonly ReadOnlyCollection<string> TunnelDnsServers =
            new ReadOnlyCollection<string>(new List<string> { "1.1.1.1", "8.8.8.8" });

        private static readonly ReadOnlyCollection<string> NoStrings =
            new ReadOnlyCollection<string>(new List<string>());

        private readonly object _sync = new object();
        private readonly object _warningsSync = new object();
        private readonly string _snapshotPath;
        private readonly INetConfigApi _api;
        private readonly List<string> _warnings = new List<string>();
        private RouteSnapshot _active;
        private TunnelPlan _plan;
        private int _epoch;
        private TunnelAddressResolution _prepared;
        private string _preparedHost;
        private int _preparedTick;
        private List<KeyValuePair<string, List<string>>> _apiBypassByHost;
        private string _lastAttachTimings = string.Empty;

        /// <param name="snapshotPath">Snapshot file; null — the machine-wide default.</param>
        public NetworkRoutes(string snapshotPath = null)
            : this(snapshotPath, IpHelperNetConfig.Shared)
        {
        }

        /// <summary>
        /// The API can be replaced here; null falls back to the shared IP Helper one.
        /// </summary>
        internal NetworkRoutes(string snapshotPath, INetConfigApi api)
        {
            _snapshotPath = string.IsNullOrEmpty(snapshotPath) ? DefaultSnapshotPath() : snapshotPath;
            _api = api ?? IpHelperNetConfig.Shared;
        }

        /// <summary>Things the last operation could not do that the user should know about.</summary>
        public IList<string> Warnings
        {
            get
            {
                // A copy is returned, so callers never see the list change under them.
                lock (_warningsSync) return new ReadOnlyCollection<string>(new List<string>(_warnings));
            }
        }

        /// <summary>Phase timings of the last <see cref="Attach"/>, for the log.</summary>
        public string LastAttachTimings
        {
            get { lock (_warningsSync) return _lastAttachTimings; }
        }

        /// <summary>True when a snapshot of changes still waits to be taken back.</summary>
        public bool HasPendingSnapshot
        {
            // This is read without the lock, so it is a hint that may be briefly out of date.
            get { return _active != null || File.Exists(_snapshotPath); }
        }

        /// <summary>
        /// The default route Windows would use now (lowest route plus interface metric, our own
        /// adapter left out); null when there is none.
        /// </summary>
        public DefaultRoute ReadDefaultRoute()
        {
            Uplink uplink = FindUplink(ReadIpv4Routes());
            return uplink == null ? null : uplink.Route;
        }

        /// <summary>
        /// Resolves what the coming <see cref="Prepare"/> pins to the uplink: the server's
        /// addresses first, then those of the probe/API hosts. Addresses of our own probe
        /// (<paramref name="ownedProbeIps"/>) are never pinned: that probe must go through the
        /// tunnel to prove it. A probe host that does not resolve simply stays in the tunnel.
        /// Throws <see cref="NetworkRoutesException"/> when the server itself does not resolve.
        /// </summary>
        public List<string> ResolvePreparationAddresses(string serverHost, IEnumerable<string> probeHosts,
            IEnumerable<string> ownedProbeIps)
        {
            List<string> server = ResolveServerAddresses(serverHost);
            HashSet<string> owned = new HashSet<string>(ownedProbeIps ?? new string[0], StringComparer.Ordinal);
            string serverName = HostOf(serverHost);
            List<KeyValuePair<string, List<string>>> bypass = new List<KeyValuePair<string, List<string>>>();
            HashSet<string> seenHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> all = new List<string>(server);

            foreach (string probe in probeHosts ?? new string[0])
            {
                string host = HostOf(probe);
                // The server's own host is skipped: its addresses are already first in the list.
                if (host.Length == 0 || string.Equals(host, serverName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!seenHosts.Add(host)) continue;

                List<string> addresses;
                try
                {
                    addresses = ResolveServerAddresses(host);
                }
                catch (NetworkRoutesException ex)
                {
                    CoreLog.Write("api_bypass_resolve_fail host=" + host + " " + ex.Message);
                    continue;
                }

                List<string> kept = new List<string>();
                foreach (string address in addresses)
                {
                    // An owned probe address is still pinned when the server shares it, because
                    // the server needs that route anyway.
                    if (owned.Contains(address) && !server.Contains(address)) continue;
                    if (!kept.Contains(address)) kept.Add(address);
                    if (!all.Contains(address)) all.Add(address);
                }
                if (kept.Count > 0) bypass.Add(new KeyValuePair<string, List<string>>(host, kept));
            }

            lock (_sync)
            {
                _prepared = new TunnelAddressResolution(server, bypass, new List<string>());
                _preparedHost = serverName;
                _preparedTick = Environment.TickCount;
            }
            return all;
        }

        /// <summary>
        /// First half of the tunnel: takes back an earlier session's leftovers, checks that no
        /// other VPN holds the traffic, reads the uplink and pins the server's addresses (and
        /// the API hosts of a fresh <see cref="ResolvePreparationAddresses"/>) to it.
        /// Throws <see cref="OtherVpnActiveException"/> when another VPN is active and
        /// <see cref="NetworkRoutesException"/> when the server cannot be pinned.
        /// </summary>
        public TunnelPlan Prepare(string serverHost)
        {
            lock (_sync)
            {
                ResetWarnings();
                if (string.IsNullOrEmpty(serverHost)) throw new NetworkRoutesException("Не указан адрес сервера.");

                if (_active != null || File.Exists(_snapshotPath))
                {
                    // RestoreCore is called directly. RestoreFromBackupIfAny would take _sync on
                    // its worker thread while this thread holds it, and would wait out its whole
                    // hard limit.
                    RestoreResult leftover = RestoreCore(DefaultRestoreBudgetMs);
                    if (!leftover.Success)
                    {
                        Warn("Сетевые настройки прошлого сеанса вернулись не полностью: " + leftover.ErrorSummary);
                    }
                }

                TunnelAddressResolution resolution = TakePrepared(serverHost);
                if (resolution == null)
                {
                    resolution = new TunnelAddressResolution(ResolveServerAddresses(serverHost),
                        new List<KeyValuePair<string, List<string>>>(), new List<string>());
                }
                foreach (string warning in resolution.Warnings) Warn(warning);

                IList<NetRoute> routes = ReadIpv4Routes();
                RejectForeignCapture(routes);
                Uplink uplink = FindUplink(routes);
                if (uplink == null) throw new NetworkRoutesException("Нет подключения к интернету: не найден маршрут по умолчанию.");
                if (uplink.IsVpn)
                {
                    CoreLog.Write("vpn_coexistence default_via=" + uplink.Index.ToString(CultureInfo.InvariantCulture));
                    throw new OtherVpnActiveException("default_via_vpn");
                }

                List<string> apiBypass = new List<string>();
                List<KeyValuePair<string, List<string>>> byHost = new List<KeyValuePair<string, List<string>>>();
                foreach (KeyValuePair<string, List<string>> host in resolution.ApiBypassByHost)
                {
                    List<string> kept = new List<string>();
                    foreach (string address in host.Value)
                    {
                        // Server addresses are filtered out of every host's list, so they are
                        // owned only as server pins and DropApiBypass can never take them away.
                        if (resolution.ServerIps.Contains(address)) continue;
                        kept.Add(address);
                        if (!apiBypass.Contains(address)) apiBypass.Add(address);
                    }
                    // A host is kept even when its list ends up empty, so DropApiBypass still
                    // finds and forgets it.
                    byHost.Add(new KeyValuePair<string, List<string>>(host.Key, kept));
                }

                RouteSnapshot snapshot = new RouteSnapshot();
                snapshot.CreatedUtc = DateTime.UtcNow;
                snapshot.ServerIps = new List<string>(resolution.ServerIps);
                snapshot.ApiBypassIps = new List<string>(apiBypass);
                snapshot.Gateway = uplink.Route.Gateway;
                snapshot.GatewayIsOnLink = uplink.Route.IsOnLink;
                snapshot.PhysicalIfIndex = uplink.Index;
                snapshot.PhysicalIfName = uplink.Name;
                snapshot.PhysicalIfGuid = uplink.Guid;
                // The snapshot is stored, in memory and on disk, before the first route changes,
                // so a crash during pinning leaves something RestoreCore can replay.
                _active = snapshot;
                Save(snapshot);

                try
                {
                    foreach (string address in resolution.ServerIps)
                    {
                        string error = Pin(snapshot, address, snapshot.OwnedServerIps);
                        if (error != null)
                        {
                            throw new NetworkRoutesException("Маршрут к серверу " + address + " не добавлен: " + error);
                        }
                    }
                }
                catch (NetworkRoutesException)
                {
                    // A server that cannot be pinned undoes everything, including the pins already
                    // made, and clears _active and _plan. A failed API-host pin is only logged
                    // below, because the tunnel still works without it.
                    RestoreCore(DefaultRestoreBudgetMs);
                    throw;
                }

                foreach (string address in apiBypass)
                {
                    string error = Pin(snapshot, address, snapshot.OwnedApiBypassIps);
                    if (error != null) CoreLog.Write("api_bypass_pin_fail ip=" + address + " " + error);
                }

                _apiBypassByHost = byHost;
                // Each Prepare gets a new epoch. Attach with the epoch of an older plan is refused
                // rather than applied to routes pinned for another server.
                _epoch++;
                _plan = new TunnelPlan(resolution.ServerIps, uplink.Route, uplink.Index, uplink.Name, _epoch, apiBypass);
                CoreLog.Write("routes_prepared epoch=" + _epoch.ToString(CultureInfo.InvariantCulture) +
                    " if=" + uplink.Index.ToString(CultureInfo.InvariantCulture) +
                    " servers=" + snapshot.OwnedServerIps.Count.ToString(CultureInfo.InvariantCulture) + "/" +
                    resolution.ServerIps.Count.ToString(CultureInfo.InvariantCulture) +
                    " api=" + snapshot.OwnedApiBypassIps.Count.ToString(CultureInfo.InvariantCulture) + "/" +
                    apiBypass.Count.ToString(CultureInfo.InvariantCulture) +
                    (uplink.Route.IsOnLink ? " onlink=1" : string.Empty));
                return _plan;
            }
        }

        /// <summary>
        /// Second half: the tunnel adapter (<paramref name="tunInterfaceIndex"/>) of the plan
        /// <paramref name="epoch"/> gets its address, both default-route halves and the tunnel
        /// DNS; the uplink's DNS is pointed at the tunnel resolvers for the session.
        /// Throws <see cref="NetworkRoutesException"/> when traffic could not be sent into the tunnel.
        /// </summary>
        public void Attach(int tunInterfaceIndex, int epoch)
        {
            lock (_sync)
            {
                ResetWarnings();
                RouteSnapshot snapshot = _active;
                if (_plan == null || snapshot == null) throw new NetworkRoutesException("Маршруты не подготовлены.");
                if (_plan.Epoch != epoch) throw new NetworkRoutesException("План маршрутов устарел.");
                if (tunInterfaceIndex <= 0) throw new NetworkRoutesException("Не известен интерфейс туннеля.");

                StringBuilder timings = new StringBuilder();
                Stopwatch phase = Stopwatch.StartNew();

                NetworkInterface tun = InterfaceByIndex(tunInterfaceIndex);
                // The tunnel index and GUID are saved before the adapter changes, so a restore
                // after a crash can find the adapter and release its address.
                snapshot.TunIfIndex = tunInterfaceIndex;
                snapshot.TunIfGuid = tun == null ? string.Empty : NormalizeGuid(tun.Id);
                Save(snapshot);

                // With duplicate address detection off, the address is usable at once, which the
                // halves below depend on.
                ApiStep("tun_dad_off", () => _api.DisableIpv4Dad(tunInterfaceIndex));
                AssignTunAddress(tunInterfaceIndex);
                timings.Append("addr=").Append(Lap(phase));

                // Ownership is saved before the first half is added. Removing halves that were
                // never added is harmless; leaving added halves unrecorded is not.
                snapshot.TunnelRoutesOwned = true;
                Save(snapshot);
                foreach (RoutePrefix half in DefaultRouteHalves)
                {
                    AddHalf(tunInterfaceIndex, half);
                }
                timings.Append(" halves=").Append(Lap(phase));

                // This comes after the halves: IPv6 is blocked only once IPv4 traffic is going
                // into the tunnel.
                BlockIpv6(snapshot, tunInterfaceIndex);
                timings.Append(" v6=").Append(Lap(phase));

                if (!ApplyDns(tunInterfaceIndex, snapshot.TunIfGuid, TunnelDnsServers))
                {
                    Warn("DNS туннеля не настроен: имена сайтов может разрешать провайдер.");
                }
                OverrideUplinkDns(snapshot);
                timings.Append(" dns=").Append(Lap(phase));

                // Answers cached from the uplink's resolvers would otherwise outlive the switch to
                // the tunnel DNS.
                ApiStep("dns_flush", () => _api.FlushResolverCache(DnsTimeoutMs));
                timings.Append(" flush=").Append(Lap(phase));

                lock (_warningsSync) _lastAttachTimings = timings.ToString();
                CoreLog.Write("routes_attached epoch=" + epoch.ToString(CultureInfo.InvariantCulture) +
                    " tun_if=" + tunInterfaceIndex.ToString(CultureInfo.InvariantCulture) + " " + timings);
            }
        }

        /// <summary>
        /// Stops pinning one API host to the uplink: its owned routes are removed (addresses the
        /// server or another pinned host still needs stay) and the snapshot forgets them.
        /// Answers the addresses whose routes were removed.
        /// </summary>
        public IList<string> DropApiBypass(string host)
        {
            lock (_sync)
            {
                List<string> dropped = new List<string>();
                string name = HostOf(host);
                RouteSnapshot snapshot = _active;
                if (name.Length == 0 || snapshot == null || _apiBypassByHost == null) return dropped;

                int found = -1;
                for (int i = 0; i < _apiBypassByHost.Count; i++)
                {
                    if (string.Equals(_apiBypassByHost[i].Key, name, StringComparison.OrdinalIgnoreCase)) { found = i; break; }
                }
                if (found < 0) return dropped;

                List<string> addresses = _apiBypassByHost[found].Value;
                // The host leaves the list first, so StillPinnedByAnotherHost checks only the
                // other hosts.
                _apiBypassByHost.RemoveAt(found);
                foreach (string address in addresses)
                {
                    if (snapshot.ServerIps.Contains(address) || StillPinnedByAnotherHost(address)) continue;
                    if (snapshot.OwnedApiBypassIps.Contains(address))
                    {
                        string error = Unpin(snapshot, address);
                        if (error != null)
                        {
                            CoreLog.Write("api_bypass_drop_fail ip=" + address + " " + error);
                            // A route that could not be removed stays in both lists, so restore
                            // tries it again.
                            continue;
                        }
                        snapshot.OwnedApiBypassIps.Remove(address);
                        dropped.Add(address);
                    }
                    // An address that is not owned, and so was never added by us, is simply
                    // forgotten.
                    snapshot.ApiBypassIps.Remove(address);
                }
                Save(snapshot);
                return dropped;
            }
        }

        /// <summary>
        /// Takes back every change the snapshot records (this session's or one left by a crash):
        /// tunnel routes, pinned routes, IPv6 block, DNS, the adapter address. Stops starting new
        /// steps after <paramref name="budgetMs"/> and returns by <paramref name="hardLimitMs"/>
        /// (0 — the budget plus a grace) even if a system call hangs. The snapshot is deleted
        /// once everything is back (or nothing more can ever be done with it).
        /// </summary>
        public RestoreResult RestoreFromBackupIfAny(int budgetMs = DefaultRestoreBudgetMs, int hardLimitMs = 0)
        {
            // This is only a quick exit. RestoreCore checks again under the lock.
            if (_active == null && !File.Exists(_snapshotPath)) return RestoreResult.Nothing;
            int budget = Math.Max(0, budgetMs);
            // With defaults: budget 10000 ms, hard limit 10000 + 5000 = 15000 ms. A negative
            // budget is clamped to 0, which starts only the steps reached within the first
            // millisecond.
            int hardLimit = hardLimitMs > 0 ? hardLimitMs : budget + RestoreHardGraceMs;

            RestoreResult result = null;
            Exception failure = null;
            // The worker is a background thread, so a system call hanging past the hard limit
            // neither blocks the caller nor keeps the process alive. It may still hold _sync after
            // this method returns.
            Thread worker = new Thread(delegate()
            {
                try
                {
                    lock (_sync)
                    {
                        ResetWarnings();
                        result = RestoreCore(budget);
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            worker.IsBackground = true;
            worker.Name = "cydatra-route-restore";
            worker.Start();
            if (!worker.Join(hardLimit))
            {
                CoreLog.Write("route_restore hard_limit_ms=" + hardLimit.ToString(CultureInfo.InvariantCulture));
                return new RestoreResult(false, new List<string>
                {
                    "восстановление не уложилось в " + hardLimit.ToString(CultureInfo.InvariantCulture) + " мс"
                });
            }
            if (failure != null)
            {
                return new RestoreResult(false, new List<string> { failure.GetType().Name + ": " + failure.Message });
            }
            return result ?? RestoreResult.Nothing;
        }

        private RestoreResult RestoreCore(int budgetMs)
        {
            RouteSnapshot snapshot = _active;
            bool damaged = false;
            if (snapshot == null)
            {
                bool unreadable;
                snapshot = Load(out damaged, out unreadable);
                if (unreadable)
                {
                    // An unreadable file is left in place, so a later attempt can try again.
                    return new RestoreResult(false, false, new List<string> { "снимок сетевых настроек не читается" });
                }
                if (snapshot == null) return RestoreResult.Nothing;
            }

            Stopwatch clock = Stopwatch.StartNew();
            List<string> errors = new List<string>();
            bool beyondRepair = false;

            // The halves go before the pins. While the halves stand, an unpinned server address
            // would route into the tunnel itself.
            if (snapshot.TunnelRoutesOwned && snapshot.TunIfIndex > 0)
            {
                Step(errors, clock, budgetMs, "tunnel_routes", () => RemoveHalves(snapshot.TunIfIndex));
            }
            if (snapshot.Ipv6BlackholeIfIndex > 0)
            {
                Step(errors, clock, budgetMs, "ipv6_block", () => RemoveIpv6Block(snapshot.Ipv6BlackholeIfIndex));
            }
            foreach (string address in Union(snapshot.OwnedServerIps, snapshot.OwnedApiBypassIps))
            {
                string ip = address;
                Step(errors, clock, budgetMs, "pin " + ip, () => Unpin(snapshot, ip));
            }
            // A copy is iterated because RestoreDns removes each backup it puts back.
            foreach (DnsBackup backup in new List<DnsBackup>(snapshot.DnsBackups))
            {
                // Phase None means the adapter's DNS was never touched, so there is nothing to
                // undo.
                if (backup.MutationPhase == DnsMutationPhase.None) continue;
                if (backup.Source != DnsConfig.SourceStatic && backup.Source != DnsConfig.SourceDhcp)
                {
                    // What the adapter had before is not known: no replay can bring it back.
                    beyondRepair = true;
                    errors.Add("dns " + backup.Name + ": прежние настройки неизвестны");
                    continue;
                }
                DnsBackup item = backup;
                Step(errors, clock, budgetMs, "dns " + backup.Name, () => RestoreDns(snapshot, item));
            }
            // Adapter release and the cache flush run outside Step, so they are not cut off by the
            // budget and never add to the error list.
            if (snapshot.TunIfIndex > 0)
            {
                ReleaseTunAdapter(snapshot);
            }
            ApiStep("dns_flush", () => _api.FlushResolverCache(DnsTimeoutMs));

            bool success = errors.Count == 0;
            // The in-memory state goes even on partial success. HasPendingSnapshot and the next
            // Prepare then rely on the file saved below.
            _active = null;
            _plan = null;
            _apiBypassByHost = null;
            // A beyond-repair snapshot is deleted even with errors: retrying could never succeed,
            // and the file would otherwise block every later session.
            if (success || beyondRepair)
            {
                DeleteSnapshotFile();
            }
            else
            {
                // Kept for the next attempt: every step is safe to repeat.
                Save(snapshot);
            }
            CoreLog.Write("route_restore " + (success ? "ok" : "partial") +
                (damaged ? " damaged=1" : string.Empty) + (beyondRepair ? " beyond_repair=1" : string.Empty) +
                " ms=" + clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) +
                (success ? string.Empty : " errors=" + errors.Count.ToString(CultureInfo.InvariantCulture)));
            return new RestoreResult(success, damaged, beyondRepair, errors);
        }

        private static void Step(List<string> errors, Stopwatch clock, int budgetMs, string name, Func<string> action)
        {
            // A step starts only while elapsed time is at most the budget. A step already running
            // when the budget passes is allowed to finish.
            if (clock.ElapsedMilliseconds > budgetMs)
            {
                errors.Add(name + ": не хватило времени");
                return;
            }
            string error;
            try
            {
                error = action();
            }
            catch (NetworkRoutesException ex)
            {
                error = ex.Message;
            }
            if (error != null) errors.Add(name + ": " + error);
        }

        // ---- pins to the uplink ----

        /// <summary>Pins one address to the uplink; null on success. A route that was already
        /// there is used but not owned, so it is never removed by us.</summary>
        private string Pin(RouteSnapshot snapshot, string address, IList<string> owned)
        {
            string gateway = UplinkGateway(snapshot);
            NetRoute route = new NetRoute(NetRoute.Ipv4, snapshot.PhysicalIfIndex, address, 32, gateway, PinMetric);
            bool present = false;
            int code = Call(() => _api.GetRoute(route, out present));
            // A failed GetRoute is not trusted as "absent"; the add is still attempted.
            if (code == NetApiError.Success && present) return null;

            // Owned before the change: a crash in between over-claims one route at most.
            if (!owned.Contains(address)) owned.Add(address);
            Save(snapshot);
            code = Call(() => _api.AddRoute(route));
            if (code == NetApiError.Success) return null;
            if (code == NetApiError.ObjectAlreadyExists)
            {
                // The route appeared between GetRoute and AddRoute, so it belongs to someone else
                // and must not be removed on restore.
                owned.Remove(address);
                Save(snapshot);
                return null;
            }

            try
            {
                RunTool("route.exe", BuildRouteAddArguments(address, "255.255.255.255", gateway, PinMetric,
                    snapshot.PhysicalIfIndex), ToolTimeoutMs);
                return null;
            }
            catch (NetworkRoutesException ex)
            {
                owned.Remove(address);
                Save(snapshot);
                // An already-existing route counts as success, but ownership stays dropped for the
                // same reason.
                return IsAlreadyExistsToolFailure(ex) ? null : ex.Message;
            }
        }

        private string Unpin(RouteSnapshot snapshot, string address)
        {
            string gateway = UplinkGateway(snapshot);
            NetRoute route = new NetRoute(NetRoute.Ipv4, snapshot.PhysicalIfIndex, address, 32, gateway, PinMetric);
            // Without a known uplink index the API delete is not attempted and route.exe alone is
            // used.
            if (snapshot.PhysicalIfIndex > 0 && ApiStep("pin_del", () => AcceptMissing(_api.DeleteRoute(route))))
            {
                return null;
            }
            try
            {
                RunTool("route.exe", BuildRouteDeleteArguments(address, "255.255.255.255", gateway,
                    snapshot.PhysicalIfIndex), ToolTimeoutMs);
                return null;
            }
            catch (NetworkRoutesException ex)
            {
                return IsMissingToolFailure(ex) ? null : ex.Message;
            }
        }

        private bool StillPinnedByAnotherHost(string address)
        {
            foreach (KeyValuePair<string, List<string>> host in _apiBypassByHost)
            {
                if (host.Value.Contains(address)) return true;
            }
            return false;
        }

        private static string UplinkGateway(RouteSnapshot snapshot)
        {
            // An on-link uplink, or a gateway that is not an IPv4 literal, pins with the on-link
            // next hop instead.
            return snapshot.GatewayIsOnLink || !IsIpv4Literal(snapshot.Gateway) ? NetRoute.OnLinkIpv4 : snapshot.Gateway;
        }

        // ---- the tunnel adapter ----

        private void AssignTunAddress(int tunIf)
        {
            int code = Call(() => _api.AddIpv4Address(tunIf, TunAddress, TunPrefixLength));
            // ObjectAlreadyExists is accepted, because the adapter may still carry the address
            // from an earlier session.
            if (code != NetApiError.Success && code != NetApiError.ObjectAlreadyExists)
            {
                CoreLog.Write("net_api_step op=tun_addr code=" + code.ToString(CultureInfo.InvariantCulture));
                try
                {
                    RunTool("netsh.exe", "interface ipv4 set address name=\"" + tunIf.ToString(CultureInfo.InvariantCulture) +
                        "\" source=static address=" + TunAddress + " mask=" + TunMask + " gateway=none store=active",
                        ToolTimeoutMs);
                }
                catch (NetworkRoutesException ex)
                {
                    throw new NetworkRoutesException("Адрес адаптера туннеля не назначен: " + ex.Message, ex);
                }
            }

            // The halves need the address in place; with duplicate detection off it is at once.
            Stopwatch wait = Stopwatch.StartNew();
            while (wait.ElapsedMilliseconds < AddressReadyWaitMs)
            {
                bool present = false;
                // A failed read ends the wait rather than spinning. After about 8 reads (2000 /
                // 250) the halves are tried anyway, and AddHalf retries them on its own.
                int read = Call(() => _api.GetIpv4Address(tunIf, TunAddress, out present));
                if (read != NetApiError.Success || present) return;
                Thread.Sleep(RetryStepMs);
            }
            CoreLog.Write("tun_addr_not_seen wait_ms=" + AddressReadyWaitMs.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Windows 7 refuses routes through a fresh adapter for its first seconds, so
        /// the API is retried for a while before route.exe gets its turn.</summary>
        private void AddHalf(int tunIf, RoutePrefix half)
        {
            // A /1 beats the /0 default route by longest-prefix match, whatever the metric. The
            // /32 pins in turn beat the /1 halves.
            NetRoute route = new NetRoute(NetRoute.Ipv4, tunIf, half.Destination, 1, TunGateway, HalfMetric);
            Stopwatch clock = Stopwatch.StartNew();
            int code;
            while (true)
            {
                code = Call(() => _api.AddRoute(route));
                if (code == NetApiError.Success || code == NetApiError.ObjectAlreadyExists) return;
                // Missing API entry points or denied access will not change on retry, so route.exe
                // is tried at once.
                if (code == NetApiError.ModNotFound || code == NetApiError.ProcNotFound ||
                    code == NetApiError.AccessDenied) break;
                // Other errors are retried every 250 ms for up to 4000 ms, about 16 attempts.
                if (clock.ElapsedMilliseconds >= HalfRetryBudgetMs) break;
                Thread.Sleep(RetryStepMs);
            }
            CoreLog.Write("net_api_step op=half_add code=" + code.ToString(CultureInfo.InvariantCulture));
            try
            {
                RunTool("route.exe", BuildRouteAddArguments(half.Destination, half.Mask, TunGateway, HalfMetric, tunIf),
                    ToolTimeoutMs);
            }
            catch (NetworkRoutesException ex)
            {
                if (IsAlreadyExistsToolFailure(ex)) return;
                throw new NetworkRoutesException("Маршрут " + half + " в туннель не добавлен: " + ex.Message, ex);
            }
        }

        private string RemoveHalves(int tunIf)
        {
            if (ApiStep("tunnel_half_del", () => DeleteTunnelHalvesOnInterface(_api, tunIf))) return null;
            string failure = null;
            // Both halves are tried even after one fails; the first failure is the one reported.
            foreach (RoutePrefix half in DefaultRouteHalves)
            {
                try
                {
                    RunTool("route.exe", BuildRouteDeleteArguments(half.Destination, half.Mask, TunGateway, tunIf), ToolTimeoutMs);
                }
                catch (NetworkRoutesException ex)
                {
                    if (!IsMissingToolFailure(ex) && failure == null) failure = ex.Message;
                }
            }
            return failure;
        }

        /// <summary>IPv6 would bypass an IPv4-only tunnel: both IPv6 halves go to the tunnel
        /// adapter, which has no IPv6 address, so IPv6 connections fail and programs fall back
        /// to IPv4. Best effort: an adapter without IPv6 needs nothing.</summary>
        private void BlockIpv6(RouteSnapshot snapshot, int tunIf)
        {
            // The index is saved before the first route, and reset below when neither route went
            // in, so restore only looks for a block that may exist.
            snapshot.Ipv6BlackholeIfIndex = tunIf;
            Save(snapshot);
            int added = 0;
            // "::/1" and "8000::/1" together cover the whole IPv6 space, and each is more specific
            // than a ::/0 default.
            foreach (string prefix in new[] { "::", "8000::" })
            {
                string destination = prefix;
                int code = Call(() => _api.AddRoute(new NetRoute(NetRoute.Ipv6, tunIf, destination, 1, NetRoute.OnLinkIpv6, HalfMetric)));
                if (code == NetApiError.Success || code == NetApiError.ObjectAlreadyExists) added++;
                else CoreLog.Write("ipv6_block_fail prefix=" + destination + " code=" + code.ToString(CultureInfo.InvariantCulture));
            }
            if (added == 0)
            {
                snapshot.Ipv6BlackholeIfIndex = 0;
                Save(snapshot);
            }
        }

        private string RemoveIpv6Block(int tunIf)
        {
            string failure = null;
            foreach (string prefix in new[] { "::", "8000::" })
            {
                string destination = prefix;
                NetRoute route = new NetRoute(NetRoute.Ipv6, tunIf, destination, 1, NetRoute.OnLinkIpv6, HalfMetric);
                if (ApiStep("ipv6_block_del", () => AcceptMissing(_api.DeleteRoute(route)))) continue;
                try
                {
                    RunTool("netsh.exe", "interface ipv6 delete route prefix=" + destination + "/1 interface=\"" +
                        tunIf.ToString(CultureInfo.InvariantCulture) + "\" store=active", ToolTimeoutMs);
                }
                catch (NetworkRoutesException ex)
                {
                    if (!IsMissingToolFailure(ex) && failure == null) failure = ex.Message;
                }
            }
            return failure;
        }

        /// <summary>The adapter usually leaves with the tunnel process; when it is still here its
        /// address and DNS go, so a later tunnel starts clean. Not an error when it is gone.</summary>
        private void ReleaseTunAdapter(RouteSnapshot snapshot)
        {
            NetworkInterface tun = InterfaceByIndex(snapshot.TunIfIndex);
            if (tun == null) return;
            string guid = NormalizeGuid(tun.Id);
            // With no GUID recorded, the index alone decides.
            if (snapshot.TunIfGuid.Length > 0 && !string.Equals(guid, snapshot.TunIfGuid, StringComparison.OrdinalIgnoreCase))
            {
                return; // The index now belongs to another adapter.
            }
            if (!ApiStep("tun_addr_del", () => AcceptMissing(_api.DeleteIpv4Address(snapshot.TunIfIndex, TunAddress))))
            {
                try
                {
                    RunTool("netsh.exe", BuildDeleteAddressArguments(snapshot.TunIfIndex.ToString(CultureInfo.InvariantCulture),
                        TunAddress), ToolTimeoutMs);
                }
                catch (NetworkRoutesException ex)
                {
                    if (!IsMissingToolFailure(ex)) CoreLog.Write("tun_addr_del_fail " + ex.Message);
                }
            }
            if (guid.Length > 0)
            {
                ApiStep("tun_dns_clear", () => _api.SetInterfaceDns(snapshot.TunIfIndex, guid, NoStrings, DnsTimeoutMs));
            }
        }

        // ---- DNS ----

        private void OverrideUplinkDns(RouteSnapshot snapshot)
        {
            string guid = NormalizeGuid(snapshot.PhysicalIfGuid);
            if (guid.Length == 0)
            {
                Warn("DNS основного подключения не изменён: не удалось определить подключение.");
                return;
            }
            DnsRegistryRead read = ReadDnsRegistry(guid);
            // A missing key and an unreadable key are treated alike: there is nothing to put back.
            if (read.State != DnsRegistryState.Read)
            {
                // Without the old setting it could never be put back, so it is left alone.
                Warn("DNS основного подключения не изменён: прежние настройки не читаются.");
                return;
            }

            DnsBackup backup = new DnsBackup(guid, snapshot.PhysicalIfName, read.Dns.Source, read.Dns.Servers);
            // The backup is saved in the OverrideStarted phase before anything changes. If the
            // change then fails, replaying the old settings on restore is harmless.
            backup.SetMutationPhase(DnsMutationPhase.OverrideStarted);
            snapshot.DnsBackups.Add(backup);
            Save(snapshot);
            if (!ApplyDns(snapshot.PhysicalIfIndex, guid, TunnelDnsServers))
            {
                Warn("DNS основного подключения не изменён: запросы имён могут идти мимо VPN.");
            }
        }

        private string RestoreDns(RouteSnapshot snapshot, DnsBackup backup)
        {
            // The restore phase is saved before the change. The backup leaves the snapshot only
            // once the old setting is back, so a failure leaves it for the next attempt.
            backup.SetMutationPhase(DnsMutationPhase.RestoreStarted);
            Save(snapshot);
            // A DHCP adapter gets an empty list, which hands it back to DHCP rather than fixing
            // the servers it had at that moment.
            IList<string> servers = backup.Source == DnsConfig.SourceStatic ? (IList<string>)backup.Servers : NoStrings;
            NetworkInterface nic = InterfaceById(backup.Guid);
            // When the adapter is gone the index is 0, so only the GUID-based API path is tried.
            int index = nic == null ? 0 : GetIpv4Index(nic);
            if (!ApplyDns(index, backup.Guid, servers))
            {
                return "не удалось вернуть DNS (" + backup.Source + ")";
            }
            snapshot.DnsBackups.Remove(backup);
            Save(snapshot);
            return null;
        }

        /// <summary>Sets the interface's DNS servers (an empty list hands it back to DHCP).</summary>
        private bool ApplyDns(int interfaceIndex, string guid, IList<string> servers)
        {
            // The API path needs a GUID and the netsh fallback needs an index above 0; with
            // neither available this returns false.
            if (!string.IsNullOrEmpty(guid) &&
                ApiStep("dns_set", () => _api.SetInterfaceDns(interfaceIndex, guid, servers, DnsTimeoutMs)))
            {
                return true;
            }
            if (interfaceIndex <= 0) return false;

            string name = "name=\"" + interfaceIndex.ToString(CultureInfo.InvariantCulture) + "\"";
            try
            {
                // An empty list maps to source=dhcp, the same meaning the API path gives it.
                if (servers == null || servers.Count == 0)
                {
                    RunTool("netsh.exe", "interface ipv4 set dnsservers " + name + " source=dhcp", ToolTimeoutMs);
                    return true;
                }
                for (int i = 0; i < servers.Count; i++)
                {
                    // Each server must pass RequireIpv4 before it enters the netsh command line.
                    RequireIpv4(servers[i]);
                    RunTool("netsh.exe", i == 0
                        ? "interface ipv4 set dnsservers " + name + " source=static address=" + servers[i] + " register=none validate=no"
                        : "interface ipv4 add dnsservers " + name + " address=" + servers[i] + " index=" +
                            (i + 1).ToString(CultureInfo.InvariantCulture) + " validate=no",
                        ToolTimeoutMs);
                }
                return true;
            }
            catch (NetworkRoutesException ex)
            {
                CoreLog.Write("dns_set_tool_fail if=" + interfaceIndex.ToString(CultureInfo.InvariantCulture) + " " + ex.Message);
                return false;
            }
        }

        /// <summary>The adapter's DNS as Windows keeps it: static servers in NameServer, the
        /// DHCP-given ones in DhcpNameServer.</summary>
        private static DnsRegistryRead ReadDnsRegistry(string guid)
        {
            string path = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + guid;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, false))
                {
                    if (key == null) return DnsRegistryRead.KeyGone;
                    List<string> configured = SplitServers(key.GetValue("NameServer") as string);
                    // Non-empty static servers take precedence. Otherwise the source is DHCP, even
                    // when DhcpNameServer is empty.
                    if (configured.Count > 0) return DnsRegistryRead.Value(new DnsConfig(DnsConfig.SourceStatic, configured));
                    List<string> dhcp = SplitServers(key.GetValue("DhcpNameServer") as string);
                    return DnsRegistryRead.Value(new DnsConfig(DnsConfig.SourceDhcp, dhcp));
                }
            }
            catch (System.Security.SecurityException) { return DnsRegistryRead.Unreadable; }
            catch (UnauthorizedAccessException) { return DnsRegistryRead.Unreadable; }
            catch (IOException) { return DnsRegistryRead.Unreadable; }
        }

        private static List<string> SplitServers(string value)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(value)) return result;
            foreach (string item in value.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string server = item.Trim();
                if (IsIpv4Literal(server) && !result.Contains(server)) result.Add(server);
            }
            return result;
        }

        // ---- uplink and foreign VPNs ----

        private sealed class Uplink
        {
            public int Index;
            public string Name = string.Empty;
            public string Guid = string.Empty;
            public bool IsVpn;
            public DefaultRoute Route;
        }

        /// <summary>IPv4 routing table through the API; null when it cannot be read.</summary>
        private IList<NetRoute> ReadIpv4Routes()
        {
            IList<NetRoute> routes = null;
            int code = Call(() => _api.ListRoutes(NetRoute.Ipv4, out routes));
            if (code != NetApiError.Success)
            {
                CoreLog.Write("net_routes_list_fail code=" + code.ToString(CultureInfo.InvariantCulture));
                return null;
            }
            return routes ?? new List<NetRoute>();
        }

        /// <summary>Another VPN that already captures everything through its own default-route
        /// halves is not overridden: its interface, routes and DNS stay untouched.</summary>
        private static void RejectForeignCapture(IList<NetRoute> routes)
        {
            if (routes == null) return;
            foreach (NetRoute route in routes)
            {
                if (!IsDefaultHalf(route)) continue;
                NetworkInterface nic = InterfaceByIndex(route.InterfaceIndex);
                // Halves on our own adapter, such as leftovers, do not count as another VPN.
                if (nic != null && TunProcess.LooksLikeOurAdapter(nic.Name, nic.Description, TunProcess.AdapterName)) continue;
                CoreLog.Write("vpn_coexistence foreign_halves if=" + route.InterfaceIndex.ToString(CultureInfo.InvariantCulture));
                throw new OtherVpnActiveException("foreign_default_halves");
            }
        }

        private static Uplink FindUplink(IList<NetRoute> routes)
        {
            NetworkInterface[] nics;
            try
            {
                nics = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException) { nics = new NetworkInterface[0]; }
            catch (NotSupportedException) { nics = new NetworkInterface[0]; }

            return routes != null ? FromRoutingTable(routes, nics) : FromAdapterGateways(nics);
        }

        private static Uplink FromRoutingTable(IList<NetRoute> routes, NetworkInterface[] nics)
        {
            Uplink best = null;
            long bestMetric = long.MaxValue;
            foreach (NetRoute route in routes)
            {
                if (route.Family != NetRoute.Ipv4 || route.PrefixLength != 0 || route.Destination != "0.0.0.0") continue;
                NetworkInterface nic = FindByIndex(nics, route.InterfaceIndex);
                // A route whose adapter is not in the list is still considered; only a known
                // unusable adapter is skipped.
                if (nic != null && !IsUsableUplink(nic)) continue;
                int interfaceMetric;
                IpHelperNetConfig.TryGetInterfaceMetric(route.InterfaceIndex, out interfaceMetric);
                // The sum is taken in long so two large metrics cannot overflow. For example,
                // route 25 plus interface 35 gives 60; the value is clamped back to int below.
                long metric = (long)route.Metric + interfaceMetric;
                // On equal metrics the first route listed wins.
                if (metric >= bestMetric) continue;
                bestMetric = metric;
                best = Describe(nic, route.InterfaceIndex,
                    route.IsOnLink ? NetRoute.OnLinkIpv4 : route.NextHop, (int)Math.Min(metric, int.MaxValue), route.IsOnLink);
            }
            return best;
        }

        /// <summary>Without the routing table the adapters' own gateways tell the uplink.</summary>
        private static Uplink FromAdapterGateways(NetworkInterface[] nics)
        {
            Uplink fallback = null;
            foreach (NetworkInterface nic in nics)
            {
                try
                {
                    if (!IsUsableUplink(nic)) continue;
                    int index = GetIpv4Index(nic);
                    if (index <= 0) continue;
                    foreach (GatewayIPAddressInformation gateway in nic.GetIPProperties().GatewayAddresses)
                    {
                        string address = gateway.Address.ToString();
                        if (!IsIpv4Literal(address)) continue;
                        bool onLink = address == NetRoute.OnLinkIpv4;
                        Uplink uplink = Describe(nic, index, address, 0, onLink);
                        // The first non-VPN gateway wins. A VPN one is returned only when nothing
                        // else exists, so Prepare can refuse it.
                        if (!uplink.IsVpn) return uplink;
                        if (fallback == null) fallback = uplink;
                    }
                }
                catch (NetworkInformationException) { }
                catch (NotSupportedException) { }
            }
            return fallback;
        }

        private static bool IsUsableUplink(NetworkInterface nic)
        {
            try
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) return false;
                if (nic.OperationalStatus != OperationalStatus.Up) return false;
                return !TunProcess.LooksLikeOurAdapter(nic.Name, nic.Description, TunProcess.AdapterName);
            }
            catch (NetworkInformationException) { return false; }
            catch (NotSupportedException) { return true; }
        }

        private static Uplink Describe(NetworkInterface nic, int index, string gateway, int metric, bool onLink)
        {
            Uplink uplink = new Uplink();
            uplink.Index = index;
            string address = string.Empty;
            if (nic != null)
            {
                try
                {
                    uplink.Name = nic.Name ?? string.Empty;
                    uplink.Guid = NormalizeGuid(nic.Id);
                    uplink.IsVpn = IsVpnAdapter(nic.Name, nic.Description, nic.NetworkInterfaceType);
                    address = FirstIpv4(nic);
                }
                catch (NetworkInformationException) { }
                catch (NotSupportedException) { }
            }
            uplink.Route = new DefaultRoute(gateway, address, metric, onLink);
            return uplink;
        }

        private static string FirstIpv4(NetworkInterface nic)
        {
            foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
            {
                string text = unicast.Address.ToString();
                // Link-local 169.254.x.x addresses are skipped: such an adapter has no usable
                // address.
                if (IsIpv4Literal(text) && !text.StartsWith("169.254.", StringComparison.Ordinal)) return text;
            }
            return string.Empty;
        }

        private static NetworkInterface FindByIndex(NetworkInterface[] nics, int index)
        {
            foreach (NetworkInterface nic in nics)
            {
                if (GetIpv4Index(nic) == index) return nic;
            }
            return null;
        }

        private static NetworkInterface InterfaceByIndex(int index)
        {
            if (index <= 0) return null;
            try
            {
                return FindByIndex(NetworkInterface.GetAllNetworkInterfaces(), index);
            }
            catch (NetworkInformationException) { return null; }
            catch (NotSupportedException) { return null; }
        }

        private static NetworkInterface InterfaceById(string guid)
        {
            string wanted = NormalizeGuid(guid);
            if (wanted.Length == 0) return null;
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (string.Equals(NormalizeGuid(nic.Id), wanted, StringComparison.OrdinalIgnoreCase)) return nic;
                }
            }
            catch (NetworkInformationException) { }
            catch (NotSupportedException) { }
            return null;
        }

        // ---- snapshot file ----

        private static string DefaultSnapshotPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Cydatra", SnapshotFileName);
        }

        /// <summary>Written whole to a temporary file and swapped in, so a torn write never
        /// replaces a good snapshot. A snapshot that cannot be written is logged: the session
        /// keeps its copy in memory.</summary>
        private void Save(RouteSnapshot snapshot)
        {
            string temp = _snapshotPath + ".tmp";
            try
            {
                string dir = Path.GetDirectoryName(_snapshotPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllLines(temp, snapshot.Format(), new UTF8Encoding(false));
                // File.Replace needs an existing target, so the first save moves the file instead.
                // The file is written as UTF-8 without a byte order mark.
                if (File.Exists(_snapshotPath)) File.Replace(temp, _snapshotPath, null);
                else File.Move(temp, _snapshotPath);
            }
            catch (IOException ex) { CoreLog.Write("route_snapshot_write_fail " + ex.GetType().Name + ": " + ex.Message); }
            catch (UnauthorizedAccessException ex) { CoreLog.Write("route_snapshot_write_fail " + ex.GetType().Name + ": " + ex.Message); }
            catch (System.Security.SecurityException ex) { CoreLog.Write("route_snapshot_write_fail " + ex.GetType().Name + ": " + ex.Message); }
        }

        private RouteSnapshot Load(out bool damaged, out bool unreadable)
        {
            damaged = false;
            unreadable = false;
            try
            {
                if (!File.Exists(_snapshotPath)) return null;
                RouteSnapshot snapshot = RouteSnapshot.Parse(File.ReadAllLines(_snapshotPath, Encoding.UTF8));
                // A damaged snapshot is still replayed as far as it goes; it is only flagged in
                // the log.
                damaged = !snapshot.IsComplete;
                return snapshot;
            }
            catch (IOException) { unreadable = true; }
            catch (UnauthorizedAccessException) { unreadable = true; }
            catch (System.Security.SecurityException) { unreadable = true; }
            return null;
        }

        private void DeleteSnapshotFile()
        {
            try
            {
                File.Delete(_snapshotPath);
            }
            catch (IOException ex) { CoreLog.Write("route_snapshot_delete_fail " + ex.Message); }
            catch (UnauthorizedAccessException ex) { CoreLog.Write("route_snapshot_delete_fail " + ex.Message); }
        }

        // ---- small helpers ----

        private TunnelAddressResolution TakePrepared(string serverHost)
        {
            TunnelAddressResolution prepared = _prepared;
            // Tick arithmetic is unchecked so a TickCount wrap still gives the true elapsed time.
            // For example, prepared at int.MaxValue - 1000 and read at int.MinValue + 500 gives
            // 1501 ms, well within the 120000 ms TTL.
            bool fresh = prepared != null &&
                string.Equals(_preparedHost, HostOf(serverHost), StringComparison.OrdinalIgnoreCase) &&
                unchecked(Environment.TickCount - _preparedTick) < PreparedResolutionTtlMs;
            // The resolution is used once, fresh or not, so a stale one or one for another host
            // never reaches a later Prepare.
            _prepared = null;
            _preparedHost = null;
            return fresh ? prepared : null;
        }

        private int Call(Func<int> call)
        {
            try
            {
                return call();
            }
            catch (Exception ex)
            {
                return NetApiError.FromException(ex);
            }
        }

        private void ResetWarnings()
        {
            lock (_warningsSync) _warnings.Clear();
        }

        private void Warn(string warning)
        {
            if (string.IsNullOrEmpty(warning)) return;
            lock (_warningsSync)
            {
                // The same warning is reported only once per operation.
                if (!_warnings.Contains(warning)) _warnings.Add(warning);
            }
            CoreLog.Write("routes_warning " + warning);
        }

        private static string Lap(Stopwatch phase)
        {
            string text = phase.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture);
            phase.Restart();
            return text;
        }

        private static string NormalizeGuid(string value)
        {
            Guid parsed;
            // GUIDs are compared in braced upper-case form, the form the Tcpip Interfaces registry
            // keys use. Text that is not a GUID becomes empty.
            return Guid.TryParse(value ?? string.Empty, out parsed) ? parsed.ToString("B").ToUpperInvariant() : string.Empty;
        }

        private static List<string> Union(IList<string> first, IList<string> second)
        {
            List<string> result = new List<string>();
            foreach (string item in first) if (!result.Contains(item)) result.Add(item);
            foreach (string item in second) if (!result.Contains(item)) result.Add(item);
            return result;
        }
    }
}
