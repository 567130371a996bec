/*
 * Finds and removes a leftover Wintun tunnel adapter whose owning process is no longer running,
 * proving ownership through a marker file that records the adapter's interface GUID. Remember
 * writes the marker, and ReadMarker with ParseMarker reads it back. CleanupOrphaned scans every
 * network interface and first strips the legacy address and tunnel routes from adapters of the
 * expected shape. Only when the marker GUID matches a live adapter and no owning process runs does
 * it remove that exact device through SetupAPI and delete the marker. Counters and an outcome
 * string are recorded in a LegacyTunCleanupResult, whose Summary renders them as one line.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Cydatra.Core
{
    /// <summary>
    /// All members are static and share no mutable state; the marker file on disk is the only thing
    /// that persists between calls.
    /// </summary>
    public static class LegacyTunOwnership
    {
        public const string MarkerFileName = "legacy-tun-owner.txt";
        public const int MarkerVersion = 1;
        /// <summary>
        /// Reported as NativeError both when removal is skipped up front for a 32-bit process on a
        /// 64-bit OS and when SetupAPI itself returns this code.
        /// </summary>
        public const uint ErrorInWow64 = 3758096949U; /* 0xE0000235 */

        /// <summary>
        /// The device setup class GUID for network adapters. It scopes the SetupAPI device list and
        /// forms part of the registry path to each adapter's Connection key.
        /// </summary>
        private const string NetworkClass = "{4D36E972-E325-11CE-BFC1-08002BE10318}";
        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);
        private const uint DifRemove = 5;
        private const uint DiRemoveDeviceGlobal = 0x00000001;
        /// <summary>
        /// Timeout passed to each route.exe or netsh.exe invocation during legacy network cleanup.
        /// </summary>
        private const int LegacyNetworkStepTimeoutMs = 1500;

        [System.Runtime.InteropServices.DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(
            ref Guid classGuid, string enumerator, IntPtr hwndParent, uint flags);

        [System.Runtime.InteropServices.DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiOpenDeviceInfo(
            IntPtr deviceInfoSet, string deviceInstanceId, IntPtr hwndParent,
            uint openFlags, ref SpDevinfoData deviceInfoData);

        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(
            IntPtr deviceInfoSet, ref SpDevinfoData deviceInfoData,
            ref SpRemoveDeviceParams classInstallParams, int classInstallParamsSize);

        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(
            uint installFunction, IntPtr deviceInfoSet,
            ref SpDevinfoData deviceInfoData);

        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct SpClassInstallHeader
        {
            public uint CbSize;
            public uint InstallFunction;
        }

        /// <summary>
        /// Mirrors SP_DEVINFO_DATA; CbSize must be set to the marshalled size before
        /// SetupDiOpenDeviceInfo will accept it.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct SpDevinfoData
        {
            public uint CbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// Mirrors SP_REMOVEDEVICE_PARAMS. The header's CbSize is the header size alone, while the
        /// whole struct size is passed separately to SetupDiSetClassInstallParams.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct SpRemoveDeviceParams
        {
            public SpClassInstallHeader ClassInstallHeader;
            public uint Scope;
            public uint HwProfile;
        }

        /// <summary>
        /// Resolves to CommonApplicationData\Cydatra\legacy-tun-owner.txt, so every user and
        /// process on the machine reads and writes the same marker.
        /// </summary>
        public static string DefaultMarkerPath()
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Cydatra", MarkerFileName);
        }

        /// <summary>
        /// Canonicalizes any GUID text Guid.TryParse accepts into uppercase braced form, e.g.
        /// "4d36e972-e325-11ce-bfc1-08002be10318" becomes "{4D36E972-E325-11CE-BFC1-08002BE10318}".
        /// Unparseable or null input yields null, which callers treat as "no match".
        /// </summary>
        public static string NormalizeGuid(string value)
        {
            Guid parsed;
            if (!Guid.TryParse(value, out parsed)) {
                return null;
            }

            return parsed.ToString("B").ToUpperInvariant();
        }

        /// <summary>
        /// Produces the three marker lines, with End=1 last; ParseMarker rejects a file lacking
        /// that terminator. An invalid GUID throws ArgumentException, which Remember catches.
        /// </summary>
        public static string[] FormatMarker(string adapterGuid)
        {
            string normalized = NormalizeGuid(adapterGuid);
            if (normalized == null) {
                throw new ArgumentException("adapterGuid");
            }

            return new string[]
            {
                "Version=" + MarkerVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "AdapterGuid=" + normalized,
                "End=1"
            };
        }

        /// <summary>
        /// Returns the normalized GUID only when the file carries End=1 and Version equal to
        /// MarkerVersion; otherwise it returns null. Lines are scanned in order and a repeated key
        /// overwrites the earlier value.
        /// </summary>
        public static string ParseMarker(IList<string> lines)
        {
            if (lines == null) {
                return null;
            }

            int version = 0;
            string guid = null;
            bool ended = false;
            foreach (string rawLine in lines) {
                if (rawLine == null) {
                    continue;
                }

                int splitAt = rawLine.IndexOf('=');
                // A line with no '=' or with '=' in the first position has no key and is skipped.
                if (splitAt <= 0) {
                    continue;
                }

                string key = rawLine.Substring(0, splitAt);
                string value = rawLine.Substring(splitAt + 1);
                if (key == "Version") {
                    // On a parse failure TryParse sets version to 0, which then fails the version
                    // check below.
                    int.TryParse(value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out version);
                } else if (key == "AdapterGuid") {
                    guid = NormalizeGuid(value);
                } else if (key == "End") {
                    ended = value == "1";
                }
            }

            // Returns null for a truncated or foreign file. An accepted file can still return null
            // when AdapterGuid was absent or unparseable.
            if (!ended || version != MarkerVersion) {
                return null;
            }

            return guid;
        }

        /// <summary>
        /// Returns false instead of throwing on a bad GUID or on any I/O, access or security
        /// failure. On false, the marker may be missing or still hold its earlier contents.
        /// </summary>
        public static bool Remember(string adapterGuid)
        {
            string path = DefaultMarkerPath();
            string temp = path + ".tmp";
            try {
                string[] lines = FormatMarker(adapterGuid);
                string directory = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) {
                    System.IO.Directory.CreateDirectory(directory);
                }

                // The lines go to a sibling .tmp file first and are then swapped into place, so a
                // reader does not see a half-written marker at the final path.
                System.IO.File.WriteAllLines(temp, lines);
                if (System.IO.File.Exists(path)) {
                    // File.Replace requires the destination to exist, so a first write uses Move
                    // instead. The null argument means no backup copy is kept.
                    System.IO.File.Replace(temp, path, null);
                } else {
                    System.IO.File.Move(temp, path);
                }

                return true;
            } catch (ArgumentException) {
                return false;
            } catch (System.IO.IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            } catch (System.Security.SecurityException) {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable or fails ParseMarker validation;
        /// callers cannot tell these cases apart, apart from the "missing" versus "valid"
        /// MarkerState.
        /// </summary>
        public static string ReadMarker()
        {
            string path = DefaultMarkerPath();
            try {
                return System.IO.File.Exists(path) ? ParseMarker(System.IO.File.ReadAllLines(path)) : null;
            } catch (System.IO.IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            } catch (System.Security.SecurityException) {
                return null;
            }
        }

        /// <summary>
        /// Both GUIDs must parse and compare equal, and the adapter must also pass
        /// TunProcess.LooksLikeOurAdapter. A matching GUID on an adapter of the wrong shape is not
        /// treated as owned.
        /// </summary>
        public static bool IsProvenOwnedAdapter(
            string name, string description, string adapterGuid, string markerGuid)
        {
            string adapterId = NormalizeGuid(adapterGuid);
            string expected = NormalizeGuid(markerGuid);
            return adapterId != null && expected != null &&
                string.Equals(adapterId, expected, StringComparison.OrdinalIgnoreCase) &&
                TunProcess.LooksLikeOurAdapter(name, description, "Cydatra");
        }

        /// <summary>
        /// A 32-bit OS gives true; a 64-bit OS gives true only for a 64-bit process. For example,
        /// (true, false) gives false, which CleanupOrphaned reports as "wow64_skipped".
        /// </summary>
        public static bool CanUseSetupApiRemoval(bool is64BitOperatingSystem, bool is64BitProcess)
        {
            return !is64BitOperatingSystem || is64BitProcess;
        }

        /// <summary>
        /// Needs no marker: an adapter of the expected shape qualifies when it carries the legacy
        /// address, has a positive IPv4 index and the owning process is not running.
        /// </summary>
        public static bool IsLegacyNetworkCleanupCandidate(
            string name, string description, bool hasLegacyAddress,
            int ipv4Index, bool ownedProcessStillRunning)
        {
            return !ownedProcessStillRunning && hasLegacyAddress && ipv4Index > 0 &&
                TunProcess.LooksLikeOurAdapter(name, description, "Cydatra");
        }

        /// <summary>
        /// Returns the IPv4 index of the first adapter matching the marker, or 0 when there is no
        /// valid marker, no match, or the interface inventory throws.
        /// </summary>
        public static int FindProvenOwnedAdapterIndex()
        {
            string marker = ReadMarker();
            if (marker == null) {
                return 0;
            }

            try {
                foreach (System.Net.NetworkInformation.NetworkInterface nic in
                    System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                    if (IsProvenOwnedAdapter(nic.Name, nic.Description, nic.Id, marker)) {
                        return NetworkRoutes.GetIpv4Index(nic);
                    }
                }
            } catch (System.Net.NetworkInformation.NetworkInformationException) {
            }

            return 0;
        }

        /// <summary>
        /// The order matters. Legacy network cleanup runs for every candidate before any marker
        /// decision. Device removal then happens only after the marker match, process, bitness and
        /// SetupAPI checks all pass, and the marker is deleted only once the adapter is seen to be
        /// gone.
        /// </summary>
        public static LegacyTunCleanupResult CleanupOrphaned(bool ownedProcessStillRunning)
        {
            LegacyTunCleanupResult result = new LegacyTunCleanupResult();
            string marker = ReadMarker();
            // An invalid or unreadable marker is also reported as "missing", because ReadMarker
            // returns null for all of these.
            result.MarkerState = marker == null ? "missing" : "valid";

            System.Net.NetworkInformation.NetworkInterface[] interfaces;
            try {
                interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                result.InventoryAvailable = true;
            } catch (System.Net.NetworkInformation.NetworkInformationException) {
                result.Outcome = "inventory_failed";
                return result;
            }

            System.Net.NetworkInformation.NetworkInterface markerNic = null;
            List<int> legacyCandidates = new List<int>();
            // One pass gathers statistics, legacy network candidates and the marker match. If more
            // than one adapter matched the marker, the last one wins, while MarkerMatches counts
            // them all.
            foreach (System.Net.NetworkInformation.NetworkInterface nic in interfaces) {
                result.TotalAdapters++;
                if (TunProcess.IsWintunDescription(nic.Description)) {
                    result.WintunAdapters++;
                }

                if (!TunProcess.LooksLikeOurAdapter(nic.Name, nic.Description, "Cydatra")) {
                    continue;
                }

                result.StrictOwnedShape++;
                if (HasLegacyAddress(nic)) {
                    result.LegacyAddressCandidates++;
                    int idx = NetworkRoutes.GetIpv4Index(nic);
                    if (IsLegacyNetworkCleanupCandidate(
                            nic.Name, nic.Description, true, idx, ownedProcessStillRunning)) {
                        // Candidates are deduplicated by interface index, so each index is
                        // neutralized once.
                        if (!legacyCandidates.Contains(idx)) {
                            legacyCandidates.Add(idx);
                        }
                    }
                }

                if (IsProvenOwnedAdapter(nic.Name, nic.Description, nic.Id, marker)) {
                    markerNic = nic;
                    result.MarkerMatches++;
                }
            }

            foreach (int index in legacyCandidates) {
                result.LegacyNetworkCandidates++;
                NeutralizeLegacyNetwork(index, result);
            }

            // With a marker but no matching adapter, the marker is dropped only when the GUID is
            // absent from both the interface list and the registry. Otherwise the mismatch is
            // reported and the marker is kept.
            if (marker != null && markerNic == null) {
                if (!InterfaceGuidExists(marker)) {
                    result.MarkerDeleted = DeleteMarker();
                    result.Outcome = "already_gone";
                } else {
                    result.Outcome = "marker_mismatch";
                }
                return result;
            }

            if (markerNic == null) {
                // Outcome chosen when no marker matched. With legacy addresses present, it reports
                // that cleanup was attempted if any network step ran, and otherwise that a
                // candidate was seen. Steps run only when the owning process is not running.
                result.Outcome = result.LegacyAddressCandidates > 0
                    ? (result.LegacyNetworkSteps > 0
                        ? "unmarked_network_cleanup_attempted"
                        : "unmarked_legacy_candidate")
                    : "nothing_owned";
                return result;
            }

            if (ownedProcessStillRunning) {
                result.Outcome = "process_alive";
                return result;
            }

            // SetupAPI device removal is not attempted from a 32-bit process on a 64-bit OS; the
            // outcome still carries ErrorInWow64 so the Summary shows it.
            if (!CanUseSetupApiRemoval(
                    Environment.Is64BitOperatingSystem, Environment.Is64BitProcess)) {
                result.Outcome = "wow64_skipped";
                result.NativeError = ErrorInWow64;
                return result;
            }

            result.RemoveAttempted = true;
            uint error;
            if (!RemoveExactDevice(markerNic.Id, out error)) {
                result.Outcome = error == ErrorInWow64 ? "wow64_failed" : "remove_failed";
                result.NativeError = error;
                return result;
            }

            // Polls up to 10 times at 100 ms intervals, about one second in all, for the adapter
            // to vanish from both the interface list and the registry.
            for (int wait = 0; wait < 10 && InterfaceGuidExists(marker); wait++) {
                System.Threading.Thread.Sleep(100);
            }

            // One final check after the wait. If the adapter is still present, or an inventory
            // failure makes it look present, the marker is kept so a later run can retry.
            if (InterfaceGuidExists(marker)) {
                result.Outcome = "remove_not_observed";
                return result;
            }

            result.Removed = true;
            result.MarkerDeleted = DeleteMarker();
            result.Outcome = "removed";
            return result;
        }

        private static void NeutralizeLegacyNetwork(
            int interfaceIndex, LegacyTunCleanupResult result)
        {
            NeutralizeLegacyNetwork(
                interfaceIndex,
                result,
                IpHelperNetConfig.Shared,
                NetworkRoutes.RunTool);
        }

        /// <summary>
        /// Receives the config API and the tool runner as parameters, while the private overload
        /// binds IpHelperNetConfig.Shared and NetworkRoutes.RunTool. Every step counts into
        /// LegacyNetworkSteps, and each failure also counts into LegacyNetworkFailures.
        /// </summary>
        internal static void NeutralizeLegacyNetwork(
            int interfaceIndex,
            LegacyTunCleanupResult result,
            INetConfigApi api,
            Func<string, string, int, ToolResult> tool)
        {
            if (!TryLegacyNetworkApiStep(
                    result,
                    "legacy_half_del",
                    () => NetworkRoutes.DeleteTunnelHalvesOnInterface(
                        api,
                        interfaceIndex))) {
                // Fallback when the API route deletion fails: for each default-route half,
                // route.exe deletes the route via each of the two gateways, so each half costs two
                // steps.
                foreach (RoutePrefix prefix in NetworkRoutes.DefaultRouteHalves) {
                    RoutePrefix p = prefix;
                    TryLegacyNetworkStep(result, () => tool(
                        "route.exe",
                        NetworkRoutes.BuildRouteDeleteArguments(
                            p.Destination, p.Mask,
                            "172.19.7.2",
                            interfaceIndex),
                        LegacyNetworkStepTimeoutMs));
                    TryLegacyNetworkStep(result, () => tool(
                        "route.exe",
                        NetworkRoutes.BuildRouteDeleteArguments(
                            p.Destination, p.Mask,
                            "172.19.7.1",
                            interfaceIndex),
                        LegacyNetworkStepTimeoutMs));
                }
            }

            string interfaceRef = interfaceIndex.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            // The address delete goes through NetworkRoutes.AcceptMissing, so an address that is
            // already gone can count as success; netsh is tried only when the API step fails.
            if (!TryLegacyNetworkApiStep(
                    result,
                    "legacy_addr_del",
                    () => NetworkRoutes.AcceptMissing(
                        api.DeleteIpv4Address(
                            interfaceIndex,
                            "172.19.7.2")))) {
                TryLegacyNetworkStep(result, () => tool(
                    "netsh.exe",
                    NetworkRoutes.BuildDeleteAddressArguments(
                        interfaceRef,
                        "172.19.7.2"),
                    LegacyNetworkStepTimeoutMs));
            }
            // Always runs, even after a successful API delete, to clear the persistent copy of the
            // address through netsh.
            TryLegacyNetworkStep(result, () => tool(
                "netsh.exe",
                NetworkRoutes.BuildDeleteAddressArguments(
                    interfaceRef,
                    "172.19.7.2",
                    "persistent"),
                LegacyNetworkStepTimeoutMs));
        }

        /// <summary>
        /// Increments LegacyNetworkSteps before the call and LegacyNetworkFailures only when
        /// NetworkRoutes.ApiStep reports failure; the bool lets callers pick a fallback.
        /// </summary>
        private static bool TryLegacyNetworkApiStep(
            LegacyTunCleanupResult result,
            string op,
            Func<int> call)
        {
            result.LegacyNetworkSteps++;
            if (NetworkRoutes.ApiStep(op, call)) {
                return true;
            }

            result.LegacyNetworkFailures++;
            return false;
        }

        /// <summary>
        /// The ToolResult returned by the tool is not inspected here; only a thrown
        /// NetworkRoutesException counts as a failure, and any other exception propagates to the
        /// caller.
        /// </summary>
        private static void TryLegacyNetworkStep(
            LegacyTunCleanupResult result, Action action)
        {
            result.LegacyNetworkSteps++;
            try {
                action();
            } catch (NetworkRoutesException) {
                result.LegacyNetworkFailures++;
            }
        }

        /// <summary>
        /// Matches the IPv4 address by exact string comparison, and treats an inventory exception
        /// as "no legacy address".
        /// </summary>
        private static bool HasLegacyAddress(System.Net.NetworkInformation.NetworkInterface nic)
        {
            try {
                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation address in
                    nic.GetIPProperties().UnicastAddresses) {
                    if (address.Address.AddressFamily ==
                            System.Net.Sockets.AddressFamily.InterNetwork &&
                        string.Equals(address.Address.ToString(), "172.19.7.2", StringComparison.Ordinal)) {
                        return true;
                    }
                }
            } catch (System.Net.NetworkInformation.NetworkInformationException) {
                return false;
            }

            return false;
        }

        /// <summary>
        /// File.Delete does not throw when the file is absent, so a marker that is already gone
        /// still returns true.
        /// </summary>
        private static bool DeleteMarker()
        {
            try {
                System.IO.File.Delete(DefaultMarkerPath());
                return true;
            } catch (System.IO.IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            } catch (System.Security.SecurityException) {
                return false;
            }
        }

        /// <summary>
        /// Falls back to the registry Connection key when the adapter is absent from the live
        /// interface list. The GUID therefore counts as gone only when both sources lack it, and an
        /// unparseable GUID returns false.
        /// </summary>
        private static bool InterfaceGuidExists(string adapterGuid)
        {
            string expected = NormalizeGuid(adapterGuid);
            if (expected == null) {
                return false;
            }

            try {
                foreach (System.Net.NetworkInformation.NetworkInterface nic in
                    System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                    if (string.Equals(NormalizeGuid(nic.Id), expected, StringComparison.OrdinalIgnoreCase)) {
                        return true;
                    }
                }
            } catch (System.Net.NetworkInformation.NetworkInformationException) {
                // A failed inventory must never be treated as proof that
                // the device is absent; fail closed in callers.
                return true;
            }

            return ConnectionKeyExists(expected);
        }

        /// <summary>
        /// A key that is absent gives false. A permission error gives true, like the inventory
        /// failure above.
        /// </summary>
        private static bool ConnectionKeyExists(string normalizedGuid)
        {
            string path = "SYSTEM\\CurrentControlSet\\Control\\Network\\" + NetworkClass + "\\" + normalizedGuid + "\\Connection";
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path)) {
                    return key != null;
                }
            } catch (System.Security.SecurityException) {
                // Registry proof failure is ownership-uncertain; never delete.
                return true;
            } catch (UnauthorizedAccessException) {
                return true;
            }
        }

        /// <summary>
        /// Reads the Plug and Play device instance ID stored under the adapter's Connection key,
        /// returning null when the key, the value or access is missing.
        /// </summary>
        private static string ReadPnpInstanceId(string normalizedGuid)
        {
            string path = "SYSTEM\\CurrentControlSet\\Control\\Network\\" + NetworkClass + "\\" + normalizedGuid + "\\Connection";
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path)) {
                    return key == null ? null : key.GetValue("PnpInstanceID") as string;
                }
            } catch (System.Security.SecurityException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
        }

        /// <summary>
        /// Removes exactly one device, located by the PnP instance ID recorded for this interface
        /// GUID. On failure, error holds the Win32 or SetupAPI code from the failing step.
        /// </summary>
        private static bool RemoveExactDevice(string adapterGuid, out uint error)
        {
            error = 0;
            string normalized = NormalizeGuid(adapterGuid);
            string pnpInstanceId = normalized == null ? null : ReadPnpInstanceId(normalized);
            // Only an instance ID containing "WINTUN" is accepted, so a GUID that maps to any
            // other kind of device is never removed.
            if (string.IsNullOrEmpty(pnpInstanceId) ||
                pnpInstanceId.IndexOf("WINTUN", StringComparison.OrdinalIgnoreCase) < 0) {
                error = 2; // ERROR_FILE_NOT_FOUND
                return false;
            }

            Guid adapterClass = new Guid(NetworkClass);
            // Flags of 0 list the network class devices without filtering to those currently
            // present, so SetupDiOpenDeviceInfo below can locate the instance by its ID.
            IntPtr devices = SetupDiGetClassDevs(ref adapterClass, null, IntPtr.Zero, 0);
            if (devices == InvalidHandleValue) {
                error = LastError();
                return false;
            }

            try {
                SpDevinfoData deviceInfo = new SpDevinfoData();
                deviceInfo.CbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(SpDevinfoData));
                if (!SetupDiOpenDeviceInfo(devices, pnpInstanceId, IntPtr.Zero, 0,
                        ref deviceInfo)) {
                    error = LastError();
                    return false;
                }

                SpRemoveDeviceParams parameters = new SpRemoveDeviceParams();
                parameters.ClassInstallHeader.CbSize =
                    (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(SpClassInstallHeader));
                parameters.ClassInstallHeader.InstallFunction = DifRemove;
                parameters.Scope = DiRemoveDeviceGlobal;
                parameters.HwProfile = 0;
                // Attaches DIF_REMOVE parameters with global scope to the opened device.
                // SetupDiCallClassInstaller then performs the removal.
                if (!SetupDiSetClassInstallParams(devices, ref deviceInfo, ref parameters,
                        System.Runtime.InteropServices.Marshal.SizeOf(typeof(SpRemoveDeviceParams)))) {
                    error = LastError();
                    return false;
                }

                if (!SetupDiCallClassInstaller(DifRemove, devices, ref deviceInfo)) {
                    error = LastError();
                    return false;
                }

                return true;
            } finally {
                // The device list is destroyed on every path after a successful open, including
                // early returns.
                SetupDiDestroyDeviceInfoList(devices);
            }
        }

        /// <summary>
        /// The unchecked cast keeps the bit pattern, so negative HRESULT-style codes such as
        /// ErrorInWow64 compare equal to the uint constant.
        /// </summary>
        private static uint LastError()
        {
            return unchecked((uint)System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        }
    }

    /// <summary>
    /// Mutable record of one CleanupOrphaned run; the field initializers give the reported state
    /// when a step returns early.
    /// </summary>
    public sealed class LegacyTunCleanupResult
    {
        public string MarkerState = "missing";
        public bool InventoryAvailable;
        public int TotalAdapters;
        public int WintunAdapters;
        public int StrictOwnedShape;
        public int LegacyAddressCandidates;
        public int LegacyNetworkCandidates;
        public int LegacyNetworkSteps;
        public int LegacyNetworkFailures;
        public int MarkerMatches;
        public bool RemoveAttempted;
        public bool Removed;
        public bool MarkerDeleted;
        public string Outcome = "nothing_owned";
        public uint NativeError;

        /// <summary>
        /// Builds a single space-separated key=value line with invariant number formatting. winerr
        /// is appended as eight uppercase hex digits only when NativeError is nonzero.
        /// </summary>
        public string Summary()
        {
            return "marker=" + MarkerState +
                " inventory=" + (InventoryAvailable ? "ok" : "failed") +
                " total=" + TotalAdapters.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " wintun=" + WintunAdapters.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " owned_shape=" + StrictOwnedShape.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " legacy_addr=" + LegacyAddressCandidates.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " network_candidates=" + LegacyNetworkCandidates.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " network_steps=" + LegacyNetworkSteps.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " network_failures=" + LegacyNetworkFailures.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " marker_match=" + MarkerMatches.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " remove=" + (RemoveAttempted ? "attempted" : "no") +
                " outcome=" + Outcome +
                (NativeError == 0 ? string.Empty : " winerr=0x" +
                    NativeError.ToString("X8", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
