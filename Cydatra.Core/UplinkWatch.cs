using System;
using System.Collections.Generic;

namespace Cydatra.Core {
  // One current-inventory snapshot entry; caller refreshes this (never from the record alone)
  public sealed class UplinkNic {
    public UplinkNic(
        int index, bool up, IEnumerable<string> ipv4, bool hasIpv4Gateway, bool ownTunnel) {
      Index = index;
      Up = up;
      // The addresses are copied into a new list, so later changes to the caller's sequence do not
      // reach the snapshot. Null becomes an empty list.
      Ipv4 = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
          new List<string>(ipv4 ?? new string[0]));
      HasIpv4Gateway = hasIpv4Gateway;
      OwnTunnel = ownTunnel;
    }

    public int Index { get; private set; }
    public bool Up { get; private set; }
    public IList<string> Ipv4 { get; private set; }
    public bool HasIpv4Gateway { get; private set; }
    public bool OwnTunnel { get; private set; }
  }

  public static class UplinkWatch {
    public const string ReasonInterfaceGone = "iface_gone";
    public const string ReasonInterfaceDown = "iface_down";
    public const string ReasonAddressGone = "addr_gone";

    // Strict reason only with at least one online non-tunnel gateway — without one the
    // watcher intentionally stays silent until the network comes back
    public static string Verdict(int physicalIndex, string interfaceAddress, IList<UplinkNic> nics) {
      // With no recorded interface or no inventory there is no verdict.
      if (physicalIndex <= 0 || nics == null || nics.Count == 0) return null;
      string strict = null;
      UplinkNic record = null;
      foreach (UplinkNic nic in nics) {
        // The first entry with the index wins; null entries are skipped.
        if (nic != null && nic.Index == physicalIndex) { record = nic; break; }
      }
      if (record == null) strict = ReasonInterfaceGone;
      else if (!record.Up) strict = ReasonInterfaceDown;
      else if (!string.IsNullOrEmpty(interfaceAddress) &&
               !ContainsOrdinal(record.Ipv4, interfaceAddress.Trim())) strict = ReasonAddressGone;
      if (strict == null) return null;
      // Another live gateway uplink confirms the reason; for addr_gone the recorded
      // interface itself counts as well
      foreach (UplinkNic nic in nics) {
        // Only an up, non-tunnel interface with an IPv4 gateway and at least one address can
        // confirm.
        if (nic == null || nic.OwnTunnel || !nic.Up || !nic.HasIpv4Gateway || nic.Ipv4.Count == 0) continue;
        if (nic.Index != physicalIndex || strict == ReasonAddressGone) return strict;
      }
      // No confirming gateway, so the watcher stays silent.
      return null;
    }

    private static bool ContainsOrdinal(IList<string> values, string wanted) {
      foreach (string v in values) if (string.Equals(v, wanted, StringComparison.Ordinal)) return true;
      return false;
    }
  }
}
