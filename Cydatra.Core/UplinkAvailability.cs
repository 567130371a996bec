using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Cydatra.Core {
  // Tells whether a real (non-tunnel, non-virtual) uplink is up
  public static class UplinkAvailability {
    public static bool IsRealUplink(TunProcess.AdapterCandidate candidate) {
      // Only Up adapters count; loopback and tunnel types never do.
      if (candidate.Status != OperationalStatus.Up) return false;
      if (candidate.Type == NetworkInterfaceType.Loopback ||
          candidate.Type == NetworkInterfaceType.Tunnel) return false;
      // Our own adapter is excluded so the capture never counts as its own uplink.
      if (TunProcess.LooksLikeOurAdapter(candidate.Name, candidate.Description, "Cydatra")) return false;
      // Virtual and paired adapters (Hyper-V, Docker, VMware, VirtualBox, VPN) are not
      // told apart from a physical uplink by type alone
      return !NetworkRoutes.IsLikelyVpnOrVirtualAdapter(
          candidate.Name, candidate.Description, candidate.Type);
    }

    // Pure form of the decision: an empty inventory means the adapter listing returned
    // nothing, which is not evidence the network is down, so the caller's fallback decides
    public static bool IsRealUplinkUp(IList<TunProcess.AdapterCandidate> inventory, bool fallback) {
      if (inventory == null || inventory.Count == 0) return fallback;
      foreach (TunProcess.AdapterCandidate candidate in inventory) {
        // One real uplink is enough. A non-empty inventory with none gives false, not the
        // fallback.
        if (IsRealUplink(candidate)) return true;
      }
      return false;
    }

    public static bool IsRealUplinkUp() {
      IList<TunProcess.AdapterCandidate> inventory = TunProcess.CollectCandidates();
      // An empty inventory falls back to the OS-wide availability flag instead of reading as down.
      if (inventory.Count == 0) return SafeGetIsNetworkAvailable();
      return IsRealUplinkUp(inventory, false);
    }

    private static bool SafeGetIsNetworkAvailable() {
      // An exception here must not read as "down": that fallback value is what stops
      // the capture when the inventory is empty as well
      try { return NetworkInterface.GetIsNetworkAvailable(); } catch (NetworkInformationException) { return true; }
    }
  }
}
