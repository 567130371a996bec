using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Cydatra.Core
{
    // Manages the Windows system-wide proxy (the HTTP proxy entry) through the per-user registry,
    // so browsers and the WinInet stack route traffic via the local proxy endpoint.
    public sealed class SystemProxy
    {
        internal const string RegistryPath =
            @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        // WinInet refresh; lets a settings change reach IE and compatible apps immediately.
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(
            IntPtr hInternet, int option, IntPtr buffer, int bufferLength);
        private const int InternetOptionSettingsChanged = 39;        // INTERNET_OPTION_SETTINGS_CHANGED
        private const int InternetOptionRefresh = 37;                // INTERNET_OPTION_REFRESH
        private const int InternetOptionProxySettingsChanged = 95;   // INTERNET_OPTION_PROXY_SETTINGS_CHANGED

        public const int MaxOverrideLength = 2000;
        /// <summary>
        /// Time limit for the walk over phonebook entries in ClearOwnProxyFromRasEntries. Entries
        /// not reached in time make the walk report failure.
        /// </summary>
        private const int RasSweepBudgetMs = 1500;
        public const int StartupListenerConfirmMs = 3000;

        // Every move over the system proxy — turning it on, turning it off, reading it — goes one
        // at a time through this lock.
        private static readonly object _sync = new object();

        /// <summary>
        /// _sync is static, so this one lock covers every SystemProxy instance, not just this one.
        /// </summary>
        public static object SyncRoot
        {
            get { return _sync; }
        }

        private readonly string _backupPath;
        private readonly string _registryPath;
        private readonly string _rasMarkPath;
        private readonly bool _live;

        // Healthy successful writes are only logged once per session.
        private bool _healthyWriteLogged;

        public SystemProxy(string backupPath = null)
            : this(backupPath, null)
        {
        }

        internal SystemProxy(string backupPath, string registryPath)
        {
            // With the default path the mark file is proxy-backup-ras.txt in the same Cydatra
            // folder.
            _backupPath = backupPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cydatra", "proxy-backup.txt");
            // The mark about the dial-up entries is kept next to the backup file.
            _rasMarkPath = Path.Combine(Path.GetDirectoryName(_backupPath) ?? string.Empty,
                                        Path.GetFileNameWithoutExtension(_backupPath) + "-ras" + ".txt");
            // Any other registry path makes the instance non-live: the LAN connection settings,
            // the dial-up entries and the mark file are then never read or written.
            _live = string.IsNullOrEmpty(registryPath) || registryPath == RegistryPath;
            _registryPath = string.IsNullOrEmpty(registryPath) ? RegistryPath : registryPath;
        }

        // Local endpoint, wherever the running proxy listens. The sweep must use the same
        // port as the one we advertise.
        private int _httpPort = 10809;

        // What a connection entry held before this program changed it. Kept in memory only.
        private readonly Dictionary<string, WinInetConnections.View> _rasBefore =
            new Dictionary<string, WinInetConnections.View>(StringComparer.OrdinalIgnoreCase);


        /// <summary>
        /// Always loopback; only the port varies.
        /// </summary>
        public string ProxyAddress
        {
            get { return "127.0.0.1:" + _httpPort.ToString(CultureInfo.InvariantCulture); }
        }

        public int HttpPort
        {
            get { return _httpPort; }
            // Zero, negative or above-65535 values fall back to 10809 instead of throwing.
            set { _httpPort = value > 0 && value <= 65535 ? value : 10809; }
        }

        // True when the value is our own loopback endpoint.
        public static bool IsOurProxy(string proxyServer)
        {
            return ProxyRepairPolicy.IsOurProxy(proxyServer);
        }

        /// <summary>
        /// Throws SystemProxyBlockedException when the key cannot be written or the backup cannot
        /// be saved. Nothing is written in either case.
        /// </summary>
        public void Enable(BypassRules rules = null)
        {
            lock (SyncRoot)
            {
                EnableCore(rules);
            }
        }

        private void EnableCore(BypassRules rules)
        {
            // Empty when rules are null or there are no active sites.
            string overrideValue = BuildProxyOverride(rules);
            string bypass = overrideValue;
            using (RegistryKey key = OpenForWrite())
            {
                // Saved once on the first enable; a later watchdog re-enable must not overwrite it,
                // otherwise the backup ends up containing our own proxy instead of the real one.
                SaveBackupIfAbsent(key);
                // Read right after the save, so on the first enable this is the state just
                // captured. It is null when the file cannot be read.
                ProxySnapshot before = ReadBackup();
                try
                {
                    // Server and override go in before ProxyEnable=1, so the proxy is switched on
                    // only once its endpoint is in place.
                    key.SetValue("ProxyServer", ProxyAddress, RegistryValueKind.String);
                    // With no sites and no saved override, whatever ProxyOverride holds now is
                    // left as it is.
                    if (overrideValue.Length > 0)
                    {
                        key.SetValue("ProxyOverride", overrideValue, RegistryValueKind.String);
                    }
                    else if (before != null && before.HasOverride)
                    {
                        // No matching sites: the override is put back the way it was, without the loopback token.
                        bypass = WithoutLoopbackToken(before.Override) ?? string.Empty;
                        // An empty result deletes the value instead of writing an empty string.
                        ApplyOverride(key, WithoutLoopbackToken(before.Override));
                    }
                    key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                }
                catch (UnauthorizedAccessException e) { throw Blocked(e); }
                catch (System.Security.SecurityException e) { throw Blocked(e); }
            }
            // The mark is read before and after the per-connection writes, to see whether the keys
            // were ours already and stayed ours.
            string lightBefore = ReadLightKeysMark();
            // This runs after the registry key is closed, still under the lock.
            string connectionsTrace = ApplyPerConnection(bypass, out bool anyFailed);
            NotifyWinInet();
            string lightMark = ReadLightKeysMark();
            // Any doubt forces a log line every time. A clean write is logged only the first time
            // for this instance.
            bool investigate = lightBefore != "mine" || lightMark != "mine" || anyFailed;
            if (investigate || !_healthyWriteLogged)
            {
                if (!investigate) _healthyWriteLogged = true;
                CoreLog.Write("proxy_write_check before=" + lightBefore + " after=" + lightMark + " " + connectionsTrace);
            }
        }

        // The LAN settings and every phonebook connection entry get the same endpoint and override.
        private string ApplyPerConnection(string bypass, out bool anyFailed)
        {
            anyFailed = false;
            // A non-live instance touches nothing and says so in the trace.
            if (!_live) return "lan=skip conn=0";
            // A null name means the LAN settings rather than a phonebook entry.
            string lan = WinInetConnections.TurnProxyOn(null, ProxyAddress, bypass) ? "ok" : "fail";
            int asked = 0, failed = 0;
            var touched = new System.Collections.Generic.List<string>();
            System.Collections.Generic.IList<string> phonebook = RasConnections.PhonebookEntryNames();
            // The mark goes to dirty before any entry is changed, so a run stopped halfway still
            // leaves a trace for the next start.
            if (phonebook.Count > 0) MarkRas(RasProxyMark.Dirty);
            foreach (string name in phonebook)
            {
                if (WinInetConnections.TurnProxyOn(name, ProxyAddress, bypass, out WinInetConnections.View before))
                {
                    asked++;
                    touched.Add(name);
                    // Only the first non-ours view of an entry is kept. A later re-enable sees our
                    // endpoint there and must not replace the real prior value.
                    if (before != null && before.Known && !ProxyRepairPolicy.IsOurProxy(before.Server) && !_rasBefore.ContainsKey(name))
                        _rasBefore[name] = before;
                }
                else failed++;
            }
            // Read back the entries that were turned on: the proxy on and our endpoint in it.
            int back = 0, unread = 0;
            // Only the entries reported as turned on are read back.
            foreach (string name in touched)
            {
                WinInetConnections.View after = WinInetConnections.Read(name);
                // Unreadable entries are not counted as back, so they also make back differ from
                // asked.
                if (after == null || !after.Known) unread++;
                else if (after.ProxyOn && ProxyRepairPolicy.IsOurProxy(after.Server)) back++;
            }
            // Example: asked=3, back=2 sets anyFailed even though no write reported failure.
            anyFailed = lan != "ok" || failed > 0 || back != asked;
            string trace = "lan=" + lan + " conn=" + asked.ToString(CultureInfo.InvariantCulture);
            if (asked > 0 || failed > 0) trace += " connBack=" + back.ToString(CultureInfo.InvariantCulture);
            if (failed > 0) trace += " connFail=" + failed.ToString(CultureInfo.InvariantCulture);
            if (unread > 0) trace += " connUnread=" + unread.ToString(CultureInfo.InvariantCulture);
            return trace;
        }

        // Where the keys point: the proxy switched on and Cydatra's own endpoint in it.
        // Unreadable state gives "?".
        private string ReadLightKeysMark()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_registryPath))
                {
                    if (key == null) return "?";
                    // A missing ProxyEnable, or one that is not a DWORD, counts as 0.
                    int enable = key.GetValue("ProxyEnable") is int enableValue ? enableValue : 0;
                    string server = key.GetValue("ProxyServer") as string ?? string.Empty;
                    return ProxyCapability.Where(true, enable != 0, server, _httpPort);
                }
            }
            catch (UnauthorizedAccessException) { return "?"; }
            catch (System.Security.SecurityException) { return "?"; }
            catch (IOException) { return "?"; }
        }

        private RegistryKey OpenForWrite()
        {
            RegistryKey key;
            try
            {
                // CreateSubKey also creates the key when it does not exist.
                key = Registry.CurrentUser.CreateSubKey(_registryPath);
            }
            catch (UnauthorizedAccessException e) { throw Blocked(e); }
            catch (System.Security.SecurityException e) { throw Blocked(e); }
            catch (IOException e) { throw Blocked(e); }

            // A null key is handled the same as an access refusal.
            if (key == null) throw Blocked(null);
            return key;
        }

        private static SystemProxyBlockedException Blocked(Exception inner)
        {
            // The refusal is classified when the exception is built, so the reason reflects the
            // state at that moment.
            ProxyBlockReason reason = ProxyCapability.ClassifyRefusal();
            return new SystemProxyBlockedException(
                reason, "system proxy write refused (" + reason + ")", inner);
        }

        // What we put in the registry's matching-site list: local addresses plus each active site
        // and its subdomains.
        //
        // The list is not limitless: if it got longer than MaxOverrideLength the whole value would
        // be discarded. It is cut down to fit by dropping trailing sites.
        public static string BuildProxyOverride(BypassRules rules)
        {
            int cut;
            return BuildProxyOverride(rules, out cut);
        }

        // How many matching sites did not fit into the override.
        public static int OverrideCutCount(BypassRules rules)
        {
            int cut;
            BuildProxyOverride(rules, out cut);
            return cut;
        }

        public static string BuildProxyOverride(BypassRules rules, out int cut)
        {
            cut = 0;
            IList<string> all = rules == null ? null : rules.ActiveSitesExceptKept;
            if (all == null || all.Count == 0) return string.Empty;
            // The capacity is only an estimate; the builder grows as needed.
            var sb = new StringBuilder(16 + all.Count * 24);
            // "<local>" is added only when there is at least one site. Empty rules give an empty
            // string, not "<local>".
            sb.Append("<local>");
            int kept = 0;
            foreach (string site in all)
            {
                // Each site adds 2*len+4 characters: ";", the site, ";*." and the site again.
                // "<local>" (7) plus "example.com" (11 → 26) gives 33. The first site that does
                // not fit ends the loop, so shorter sites after it are dropped too.
                if (sb.Length + site.Length * 2 + 4 > MaxOverrideLength) break;
                sb.Append(';').Append(site).Append(";*.").Append(site);
                kept++;
            }
            // cut counts every site after the first one that did not fit.
            cut = all.Count - kept;
            return sb.ToString();
        }

        public bool Disable()
        {
            lock (SyncRoot)
            {
                // Same path as EnsureOff: the restore does not hold back for a port that still
                // answers.
                return RestoreCore(respectListener: false);
            }
        }

        // Final system return. Unlike the watchdog sweep it does not give up just because
        // our port still answers: the listener can be one that is shutting down.
        public bool EnsureOff()
        {
            lock (SyncRoot)
            {
                return RestoreCore(respectListener: false);
            }
        }

        // Turns the LAN connection settings to direct by force.
        public bool ForceLanDirect(out string how)
        {
            // A non-live instance returns at once without taking the lock.
            if (!_live) { how = "skip"; return false; }
            lock (SyncRoot)
            {
                return WinInetConnections.ForceLanDirect(out how);
            }
        }

        // A stale "ours" setting whose proxy no longer listens is pulled off; a setting of ours whose
        // proxy is alive (when respectListener is set) and a setting that is not ours are never touched.
        private bool ForceOffIfOurs(bool respectListener)
        {
            // Keys that cannot be read count as off, so they are never taken as ours.
            int enable = 0;
            string server = string.Empty;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_registryPath, false))
                {
                    if (key != null)
                    {
                        enable = key.GetValue("ProxyEnable") is int e ? e : 0;
                        server = key.GetValue("ProxyServer") as string ?? string.Empty;
                    }
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            catch (IOException) { }

            bool keysMine = enable != 0 && ProxyRepairPolicy.IsOurProxy(server);
            WinInetConnections.View blob = _live ? WinInetConnections.Read() : null;
            bool blobMine = blob != null && blob.Known && blob.ProxyOn && ProxyRepairPolicy.IsOurProxy(blob.Server);
            // The entries are swept before anything else, so they are cleared even when neither
            // the keys nor the LAN settings are ours.
            bool entriesCleared = ClearOwnProxyFromRasEntries(respectListener);
            if (!keysMine && !blobMine) return entriesCleared;
            if (respectListener)
            {
                // A listener is checked only on a side that is ours; a live one leaves that side
                // untouched.
                if (keysMine && SomeoneListensOn(server)) keysMine = false;
                if (blobMine && SomeoneListensOn(blob.Server)) blobMine = false;
                if (!keysMine && !blobMine) return entriesCleared;
            }

            // The result starts from the entry sweep, so a failed sweep makes the call return
            // false even when the keys were cleared.
            bool keysOk = entriesCleared;
            if (keysMine)
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_registryPath, true))
                    {
                        if (key == null) { keysOk = false; }
                        else
                        {
                            // Only ProxyEnable and ProxyServer change; ProxyOverride stays as it
                            // is.
                            key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                            key.DeleteValue("ProxyServer", false);
                        }
                    }
                }
                catch (UnauthorizedAccessException) { keysOk = false; }
                catch (System.Security.SecurityException) { keysOk = false; }
                catch (IOException) { keysOk = false; }
            }
            if (blobMine)
            {
                if (!WinInetConnections.TurnProxyOff(blob, out string toBlob)) keysOk = false;
                CoreLog.Write("proxy_connections_off " + toBlob);
            }
            // Sent even after a failed write, since part of the change may already be in place.
            NotifyWinInet();
            return keysOk;
        }

        // For each phonebook entry: when the proxy is on and points at our endpoint, and nothing
        // listens there, the entry is turned off and given back what it held before, if known.
        private bool ClearOwnProxyFromRasEntries(bool respectListener)
        {
            bool ok = true;
            int cleared = 0, unread = 0;
            IList<string> names = RasConnections.PhonebookEntryNames(out bool unreadable);
            // An unreadable list makes the result false. The loop still walks whatever names came
            // back.
            if (unreadable) { ok = false; CoreLog.Write("proxy_conn_off list=failed"); }
            var budget = Stopwatch.StartNew();
            int listeningSkip = 0, turnFail = 0;
            foreach (string name in names)
            {
                if (budget.ElapsedMilliseconds > RasSweepBudgetMs)
                {
                    ok = false;
                    // "left" counts every entry not cleared or unread, including entries skipped
                    // as not ours.
                    CoreLog.Write("proxy_conn_off budget=out left=" + (names.Count - cleared - unread).ToString(CultureInfo.InvariantCulture));
                    break;
                }
                WinInetConnections.View blob = _live ? WinInetConnections.Read(name) : null;
                // A view that came back but could not be decoded counts as unread, not as "not
                // ours".
                if (blob != null && !blob.Known) { unread++; ok = false; continue; }
                if (blob == null || !blob.ProxyOn || !ProxyRepairPolicy.IsOurProxy(blob.Server)) continue;
                if (respectListener && SomeoneListensOn(blob.Server)) { listeningSkip++; continue; }
                // _rasBefore lives only in memory, so after a restart before is null here.
                WinInetConnections.View before = _rasBefore.TryGetValue(name, out WinInetConnections.View remembered) ? remembered : null;
                // The remembered view is dropped only on success, so a later retry can still give
                // it back.
                if (WinInetConnections.TurnProxyOff(blob, name, before, out string trail)) { cleared++; _rasBefore.Remove(name); }
                else { turnFail++; ok = false; }
            }
            if (cleared > 0) NotifyWinInet();
            if (cleared > 0 || !ok)
                CoreLog.Write("proxy_conn_off cleared=" + cleared.ToString(CultureInfo.InvariantCulture)
                    + (unread > 0 ? " unread=" + unread.ToString(CultureInfo.InvariantCulture) : string.Empty)
                    + (ok ? string.Empty : " failed=yes"));
            if (_live)
            {
                // Clean is written only when every entry was handled and none was skipped for a
                // live listener. Unread entries or a spent budget alone leave the mark unchanged.
                if (ok && listeningSkip == 0) MarkRas(RasProxyMark.Clean);
                else if (listeningSkip > 0 || turnFail > 0) MarkRas(RasProxyMark.Dirty);
            }
            return ok;
        }

        // A one-time pause before a second listener check; cleared after its first use.
        public int ListenerConfirmDelayMs { get; set; }

        public bool SomeoneListensOn(string proxyServer)
        {
            // A server that is not our endpoint never counts as listening.
            if (!ProxyRepairPolicy.TryGetOurPort(proxyServer, out int port)) return false;
            if (IsPortListening(port))
            {
                CoreLog.Write("proxy_off_skipped: на порту " + port.ToString(CultureInfo.InvariantCulture) + " кто-то слушает");
                return true;
            }
            int delayMs = ListenerConfirmDelayMs;
            if (delayMs <= 0) return false;
            // The delay is cleared before the sleep, so further checks in the same sweep do not
            // pause again.
            ListenerConfirmDelayMs = 0;
            // Blocks the calling thread, and when reached from the public methods it does so while
            // holding SyncRoot.
            System.Threading.Thread.Sleep(delayMs);
            if (!IsPortListening(port)) return false;
            CoreLog.Write("proxy_off_skipped: на порту " + port.ToString(CultureInfo.InvariantCulture) + " никого не было, а через " + delayMs.ToString(CultureInfo.InvariantCulture) + " мс появился — это чужая служба, которая ещё поднималась");
            return true;
        }

        // Restores the user's original proxy settings from the startup backup, if one exists.
        public bool RestoreFromBackupIfAny()
        {
            lock (SyncRoot)
            {
                return RestoreCore(respectListener: true);
            }
        }

        // With respectListener a setting that points at our own, currently working endpoint is
        // kept and the backup waits.
        private bool RestoreCore(bool respectListener)
        {
            // An unreadable backup also comes back null and takes the no-backup path.
            ProxySnapshot snapshot = ReadBackup();
            if (snapshot == null)
            {
                // No backup: a stale "our" proxy whose server is gone is cleared, but a setting
                // that belongs to someone or to the user is never touched.
                return ForceOffIfOurs(respectListener);
            }
            // The snapshot is what the system proxy looked like before Cydatra. If now it points
            // to someone else's proxy, blindly applying it would stomp on that third-party setting.
            // Drop the stale snapshot and leave the current settings alone.
            SystemProxyState now = ReadState();
            // Enable and Server here come from Summarize, so a foreign proxy in either the keys or
            // the connection settings drops the snapshot.
            if (now.Enable != 0 && !now.Ours && !string.IsNullOrEmpty(now.Server))
            {
                CoreLog.Write("proxy_backup_dropped: в настройках чужой прокси «" + now.Server + "», снимок устарел и не применяется");
                // The backup is deleted so later restores do not try it again.
                TryDeleteBackup();
                return ForceOffIfOurs(respectListener);
            }
            if (respectListener && now.Ours && SomeoneListensOn(now.Server))
            {
                // Our settings still work; the restore is postponed.
                CoreLog.Write("proxy_backup_postponed: настройки пока рабочие, снимок ждёт");
                // The backup stays on disk for a later call.
                return true;
            }
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_registryPath))
                {
                    if (key == null) return false;
                    // Disable first, then put the original values back, and only re-enable at the
                    // very end if the original state was enabled.
                    key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                    // An empty server in the backup removes the value rather than writing an empty
                    // string.
                    if (string.IsNullOrEmpty(snapshot.Server))
                    {
                        key.DeleteValue("ProxyServer", false);
                    }
                    else
                    {
                        key.SetValue("ProxyServer", snapshot.Server, RegistryValueKind.String);
                    }
                    // Without an override in the snapshot, the current ProxyOverride is left as it
                    // is.
                    if (snapshot.HasOverride)
                    {
                        ApplyOverride(key, snapshot.Override);
                    }
                    // A snapshot with Enable 0 needs no second write; 0 is already in place.
                    if (snapshot.Enable != 0)
                    {
                        key.SetValue("ProxyEnable", snapshot.Enable, RegistryValueKind.DWord);
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // The backup is kept on failure, so a later call can try again.
                NotifyWinInet();
                return false;
            }
            catch (System.Security.SecurityException)
            {
                NotifyWinInet();
                return false;
            }
            catch (IOException)
            {
                NotifyWinInet();
                return false;
            }
            NotifyWinInet();
            // The backup is deleted only after every value has been written.
            TryDeleteBackup();
            // The connection settings and the dial-up entries are cleared of our endpoint as well.
            return ForceOffIfOurs(respectListener);
        }

        private void TryDeleteBackup()
        {
            try { File.Delete(_backupPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
        }

        // The loopback token, wherever it sits in the list.
        internal static string WithoutLoopbackToken(string value)
        {
            // Null and empty are returned unchanged.
            if (string.IsNullOrEmpty(value)) return value;
            string[] tokens = value.Split(new[] { ';' });
            var kept = new List<string>(tokens.Length);
            foreach (string token in tokens)
                if (!string.Equals(token.Trim(), "<-loopback>", StringComparison.OrdinalIgnoreCase))
                    kept.Add(token);
            return string.Join(";", kept.ToArray());
        }

        private static void ApplyOverride(RegistryKey key, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                key.DeleteValue("ProxyOverride", false);
            }
            else
            {
                key.SetValue("ProxyOverride", value, RegistryValueKind.String);
            }
        }

        // Saves the settings as they were before Cydatra changed them, once, as plain
        // "name=value" lines.
        private void SaveBackupIfAbsent(RegistryKey key)
        {
            // An existing file always wins, so repeated enables keep the first capture.
            if (File.Exists(_backupPath)) return;
            int enable = 0;
            string server = string.Empty;
            string proxyOverride = string.Empty;
            if (key != null)
            {
                enable = key.GetValue("ProxyEnable") is int e ? e : 0;
                server = key.GetValue("ProxyServer") as string ?? string.Empty;
                proxyOverride = key.GetValue("ProxyOverride") as string ?? string.Empty;
            }
            // Our own endpoint never goes into the backup.
            if (ProxyRepairPolicy.IsOurProxy(server))
            {
                // Enable is cleared too, so restoring this backup leaves the proxy off rather than
                // on with no server.
                enable = 0;
                server = string.Empty;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_backupPath));
                // One "name=value" line per value, in this order.
                File.WriteAllLines(_backupPath, new[]
                {
                    "ProxyEnable=" + enable.ToString(CultureInfo.InvariantCulture),
                    "ProxyServer=" + OneLine(server),
                    "ProxyOverride=" + OneLine(proxyOverride)
                });
            }
            catch (IOException e) { throw SnapshotFailed(e); }
            catch (UnauthorizedAccessException e) { throw SnapshotFailed(e); }
            catch (System.Security.SecurityException e) { throw SnapshotFailed(e); }
        }

        // The snapshot is the one place where letting the error through is the right call: the old
        // proxy values can never be rebuilt once Cydatra has written over them.
        private static SystemProxyBlockedException SnapshotFailed(Exception inner)
        {
            return new SystemProxyBlockedException(
                ProxyBlockReason.SnapshotFailed,
                "previous proxy settings could not be saved",
                inner);
        }

        // A value with a line break in it would end the backup file where it does not end,
        // and the next start would read an override where there is none.
        private static string OneLine(string value)
        {
            return value == null ? string.Empty : value.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }

        private ProxySnapshot ReadBackup()
        {
            if (!File.Exists(_backupPath)) return null;
            string[] lines;
            try { lines = File.ReadAllLines(_backupPath); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (System.Security.SecurityException) { return null; }
            // ParseSnapshot reads the lines and SanitizeSnapshot then works on the parsed
            // snapshot.
            return ProxyRepairPolicy.SanitizeSnapshot(ProxyRepairPolicy.ParseSnapshot(lines));
        }

        // Tells WinInet/WinHTTP that proxy settings changed, so already-running apps and the
        // system stack re-read them instead of keeping the old value cached.
        private static void NotifyWinInet()
        {
            try
            {
                // Return values are ignored. A missing wininet.dll or entry point is swallowed by
                // the catches below.
                InternetSetOption(IntPtr.Zero, InternetOptionProxySettingsChanged, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
            }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }

        public SystemProxyState ReadState()
        {
            var state = new SystemProxyState();
            ReadLightKeys(state);
            // ReadState uses the full LAN read; ReadStateQuietly uses ReadRawLan.
            WinInetConnections.View blob = _live ? WinInetConnections.Read() : null;
            TakeConnections(state, blob);
            return Summarize(state);
        }

        // Reads the keys and the raw LAN connection settings only.
        public SystemProxyState ReadStateQuietly(out bool blobUnreadable)
        {
            var state = new SystemProxyState();
            ReadLightKeys(state);
            blobUnreadable = false;
            WinInetConnections.View blob = _live ? WinInetConnections.ReadRawLan(out blobUnreadable) : null;
            TakeConnections(state, blob);
            return Summarize(state);
        }

        // The look over the system proxy at startup and an account of it.
        public string StartupTrace(bool usedBefore, out SystemProxyState quiet)
        {
            bool blobUnreadable;
            quiet = ReadStateQuietly(out blobUnreadable);
            // When the settings are machine-wide, the per-user connection read is reported as
            // unreadable.
            if (_live && ProxyCapability.SettingsAreMachineWide()) blobUnreadable = true;
            bool registryMine = quiet.RegistryKnown && quiet.RegistryEnable != 0
                && ProxyRepairPolicy.IsOurProxy(quiet.RegistryServer);
            bool connectionsMine = quiet.ConnectionsKnown && quiet.ConnectionsProxyOn
                && ProxyRepairPolicy.IsOurProxy(quiet.ConnectionsServer);
            return ProxyRepairPolicy.StartupTrace(
                BackupExists, ReadRasMark(), usedBefore,
                quiet.RegistryKnown, registryMine, connectionsMine, blobUnreadable);
        }

        public bool BackupExists
        {
            get { return File.Exists(_backupPath); }
        }

        // A backup on disk, or a dial-up mark that is dirty or unreadable.
        public bool HasTraceOnDisk
        {
            get
            {
                if (BackupExists) return true;
                RasProxyMark mark = ReadRasMark();
                // An unreadable mark counts as a trace, so it is never taken as clean.
                return mark == RasProxyMark.Dirty || mark == RasProxyMark.Unreadable;
            }
        }

        // Whether we put our endpoint in the connection entries, kept as a file next to the backup
        // so a later start knows the entries may carry it.
        public RasProxyMark ReadRasMark()
        {
            try
            {
                // A missing file is Absent, which is a different state from Unreadable.
                if (!File.Exists(_rasMarkPath)) return RasProxyMark.Absent;
                return ProxyRepairPolicy.ParseRasMark(File.ReadAllLines(_rasMarkPath));
            }
            catch (IOException) { return RasProxyMark.Unreadable; }
            catch (UnauthorizedAccessException) { return RasProxyMark.Unreadable; }
            catch (System.Security.SecurityException) { return RasProxyMark.Unreadable; }
        }

        private void MarkRas(RasProxyMark state)
        {
            // The file is rewritten and logged only when the stored state differs.
            if (!_live || ReadRasMark() == state) return;
            string word = state == RasProxyMark.Clean ? "clean" : "dirty";
            CoreLog.Write(WriteRasMark(_rasMarkPath, state) ? "proxy_ras_mark " + word
                                     : "proxy_ras_mark_fail " + word);
        }

        internal static bool WriteRasMark(string path, RasProxyMark state)
        {
            // Only Clean and Dirty are ever written; any other state returns false without
            // touching the file.
            if (state != RasProxyMark.Clean && state != RasProxyMark.Dirty) return false;
            string word = state == RasProxyMark.Clean ? "clean" : "dirty";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, new[] { word });
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Security.SecurityException) { return false; }
        }

        private void ReadLightKeys(SystemProxyState state)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_registryPath, false))
                {
                    if (key != null)
                    {
                        // RegistryKnown is set only when the key opens; an exception leaves the
                        // defaults in place.
                        state.RegistryKnown = true;
                        state.RegistryEnable = key.GetValue("ProxyEnable") is int enable ? enable : 0;
                        state.RegistryServer = key.GetValue("ProxyServer") as string ?? string.Empty;
                    }
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            catch (IOException) { }
        }

        private static void TakeConnections(SystemProxyState state, WinInetConnections.View blob)
        {
            // Connection fields are set only for a view that was read and decoded.
            if (blob != null && blob.Known)
            {
                state.ConnectionsKnown = true;
                state.ConnectionsProxyOn = blob.ProxyOn;
                state.ConnectionsServer = blob.Server ?? string.Empty;
                state.ConnectionsSource = blob.Source;
            }
        }

        // Switched on in either the keys or the connection settings counts as on, whether ours or not.
        // The keys' server comes first.
        private static SystemProxyState Summarize(SystemProxyState state)
        {
            if (state.RegistryEnable != 0) { state.Enable = 1; state.Server = state.RegistryServer; }
            if (state.ConnectionsProxyOn)
            {
                state.Enable = 1;
                if (string.IsNullOrEmpty(state.Server)) state.Server = state.ConnectionsServer;
            }
            state.Server = state.Server ?? string.Empty;
            // Ours depends only on the combined server, not on which side supplied it.
            state.Ours = ProxyRepairPolicy.TryGetOurPort(state.Server, out int port);
            state.Port = port;
            return state;
        }

        // Endpoints this machine currently listens on, in "address:port" form. Null when the
        // platform refuses to enumerate.
        public static IList<string> ActiveTcpListeners()
        {
            try
            {
                IPEndPoint[] listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                var result = new List<string>(listeners.Length);
                // IPEndPoint.ToString gives "addr:port", with brackets around IPv6 addresses.
                foreach (IPEndPoint ep in listeners) result.Add(ep.ToString());
                return result;
            }
            catch (NetworkInformationException) { return null; }
            catch (NotSupportedException) { return null; }
        }

        // Whether anything listens on the port, read from the listener table; where the table
        // cannot be read, by trying to connect.
        public static bool IsPortListening(int port)
        {
            // Ports of 0 or below are never treated as listening.
            if (port <= 0) return false;
            IList<string> listeners = ActiveTcpListeners();
            if (listeners != null) return ProxyRepairPolicy.ListenerMatch(listeners, port);
            return ProbeLoopbackPort(port);
        }

        // A connect attempt on loopback. A timeout or an unclear failure counts as listening,
        // which is the safe side.
        private static bool ProbeLoopbackPort(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    IAsyncResult open = client.BeginConnect("127.0.0.1", port, null, null);
                    // No answer within 300 ms counts as listening.
                    if (!open.AsyncWaitHandle.WaitOne(300)) return true;
                    // A refused connection throws SocketException here and returns false.
                    client.EndConnect(open);
                    return true;
                }
            }
            catch (SocketException) { return false; }
            catch (ObjectDisposedException) { return true; }
            catch (InvalidOperationException) { return true; }
        }
    }

    // A snapshot of the system proxy settings: the keys, the connection settings, and the
    // combined view of them.
    public sealed class SystemProxyState
    {
        /// <summary>
        /// Combined flag from Summarize: 1 when either the keys or the connection settings have the
        /// proxy on.
        /// </summary>
        public int Enable;
        public bool RegistryKnown;
        public int RegistryEnable;
        public bool ConnectionsKnown;
        public bool ConnectionsProxyOn;
        public string ConnectionsSource;
        /// <summary>
        /// Set from TryGetOurPort on the combined Server, which also fills Port.
        /// </summary>
        public bool Ours;
        public int Port;

        public string Describe()
        {
            return "proxyEnable=" + Enable.ToString(CultureInfo.InvariantCulture)
                + " proxyServer=" + (string.IsNullOrEmpty(Server) ? "нет" : Server)
                + " ключи=" + RegistryEnable.ToString(CultureInfo.InvariantCulture)
                + " подключения=" + (ConnectionsKnown ? (ConnectionsProxyOn ? "вкл" : "выкл") + "/" + (ConnectionsSource ?? "?") : "?")
                + " наш=" + (Ours ? "да" : "нет");
        }

        /// <summary>
        /// These start empty, and Summarize keeps Server non-null.
        /// </summary>
        public string Server = string.Empty;
        public string RegistryServer = string.Empty;
        public string ConnectionsServer = string.Empty;
    }
}
