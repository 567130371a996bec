using System;
using System.Collections.Generic;

namespace Cydatra.Core {
  // Suspect decisions; fail-safe default: uncertainty keeps the capture running
  public static class TunSuspectPolicy {
    // Tunnel reconnects on the same adapter before a further tunnel failure marks it suspect
    public const int TunnelFailuresBeforeSuspect = 2;

    // Sources that make the capture suspect on their own
    public static bool IsSuspect(TunSuspectSource source) {
      switch (source) {
        case TunSuspectSource.ReuseAttachFailed:
        case TunSuspectSource.PowerResume:
        case TunSuspectSource.ReconnectLoop:
        case TunSuspectSource.DetachLeftover:
        case TunSuspectSource.DetachUnverified:
          return true;
        // A single health-check tunnel failure alone does not make the capture suspect
        case TunSuspectSource.HealthCheckTunnel:
          return false;
        default:
          // Unknown sources are not suspect, in keeping with the fail-safe default.
          return false;
      }
    }

    // A tunnel failure after the node already burned the allowed reconnects on this adapter
    public static bool HealthCheckMakesSuspect(
        HealthTickVerdict verdict, int tunnelReconnectsOnThisAdapter) {
      // Example: with a bound of 2, a tunnel failure after 0 or 1 reconnects is tolerated; after 2
      // reconnects it marks the capture suspect.
      return verdict == HealthTickVerdict.TunnelFail &&
             tunnelReconnectsOnThisAdapter >= TunnelFailuresBeforeSuspect;
    }

    // Tunnel stages of the probe vocabulary (other kinds are uplink/other failures, not a
    // node death)
    public static bool IsTunnelStageKind(string kind) {
      // Ordinal match on the ExitDead verdict name or "tunnel_silent"; any other kind, including
      // null, is not a tunnel stage.
      return string.Equals(kind, VerifyPolicy.VerdictName(VerifyVerdict.ExitDead), StringComparison.Ordinal) ||
             string.Equals(kind, "tunnel_silent", StringComparison.Ordinal);
    }

    // EVERY reported node must die on its tunnel stage while the Direct baseline answered:
    // only then do failures of all nodes justify suspecting the capture
    public static bool AllNodesFailedMakesSuspect(IEnumerable<string> kinds, string directOk) {
      // directOk must be exactly "1". Any other value means the baseline did not answer, which
      // keeps the capture.
      if (!string.Equals(directOk, "1", StringComparison.Ordinal) || kinds == null) return false;
      bool any = false;
      foreach (string kind in kinds) {
        // A single non-tunnel kind (uplink or other failure) rules the whole set out.
        if (!IsTunnelStageKind(kind)) return false;
        any = true;
      }
      // An empty kind list is no evidence, so it gives false.
      return any;
    }

    public static bool AllNodesFailedMakesSuspect(VerdictTally verdicts, string directOk) {
      // A null tally gives false.
      return verdicts != null && AllNodesFailedMakesSuspect(verdicts.Kinds, directOk);
    }
  }
}
