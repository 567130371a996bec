using System;

namespace Cydatra.Core {
  // Exact inputs for the orphan-distrust decision; numeric defaults stay per-field so the tests
  // control every factor
  public sealed class TunReuseInput {
    public TunSessionState State;
    public bool ProcessAlive;
    public int ProvenInterfaceIndex;          // 0 — no proven adapter
    public bool AdapterUp;
    public bool Suspect;
    public long IdleMs;
    /// <summary>
    /// 0 or a negative value turns the idle axis off in Decide.
    /// </summary>
    public int IdleTimeoutMs = TunIdlePolicy.IdleTimeoutMs;
    public bool ResumedSinceDetach;
    public int ProcessSocksPort;              // port of the running process
    public int WantedSocksPort;               // 0 — axis off
    // Capability axes: a running process gets new ones by recreation, not by reusing an old capture
    public string WantedDirectSignature;      // null — axis not requested
    /// <summary>
    /// Empty by default, so any non-empty wanted signature reads as drift against a process that
    /// was started without rules.
    /// </summary>
    public string ProcessDirectSignature = string.Empty;  // signature of the running process
  }

  // Reuse/recreate verdict; Recreate hands off to the orphan stop + capture path
  public sealed class TunReuseVerdict {
    public TunReuseVerdict(TunReuseDecision decision, string reason, bool stopBeforeStart) {
      Decision = decision;
      // Reason is never null for callers.
      Reason = reason ?? string.Empty;
      StopBeforeStart = stopBeforeStart;
    }

    public TunReuseDecision Decision { get; private set; }
    public string Reason { get; private set; }
    public bool Reuse { get { return Decision == TunReuseDecision.Reuse; } }
    // true — a doubtful capture must die before the new start
    public bool StopBeforeStart { get; private set; }

    // One console line
    public string Summary() {
      // Example: "reuse=no reason=suspect stop_first=1".
      return "reuse=" + (Reuse ? "yes" : "no") + " reason=" + Reason +
          (StopBeforeStart ? " stop_first=1" : string.Empty);
    }
  }

  // Decision table (first match): none/starting/attached → recreate; dead process → recreate;
  // new SOCKS port → stop-first recreate; capability drift → stop-first recreate; suspect →
  // stop-first recreate; resumed since detach → stop-first recreate; idle timeout → stop-first
  // recreate; new NIC not proven → stop-first recreate; adapter down → stop-first recreate;
  // otherwise REUSE with reason idle_proven
  public static class TunReusePolicy {
    public const string ReasonIdleProven = "idle_proven";

    public const string ReasonNoInput = "no_input";
    public const string ReasonStateNone = "state_none";
    public const string ReasonStateStarting = "state_starting";
    public const string ReasonStateAttached = "state_attached";
    public const string ReasonProcessDead = "process_dead";
    public const string ReasonSuspect = "suspect";
    public const string ReasonResumed = "resumed";
    public const string ReasonIdleTimeout = "idle_timeout";
    public const string ReasonNoProvenAdapter = "no_proven_adapter";
    public const string ReasonAdapterDown = "adapter_down";
    public const string ReasonSocksPortChanged = "socks_port_changed";
    public const string ReasonDirectRulesChanged = "direct_rules_changed";

    public static TunReuseVerdict Decide(TunReuseInput input) {
      // Nothing is known about a process here, so no stop-first is requested.
      if (input == null) return Recreate(ReasonNoInput, false);
      bool alive = input.ProcessAlive;
      // Unsettled states always recreate. Stop-first follows liveness, so a live process in one of
      // these states is stopped before the new start.
      switch (input.State) {
        case TunSessionState.None:
          return Recreate(ReasonStateNone, alive);
        case TunSessionState.Starting:
          return Recreate(ReasonStateStarting, alive);
        case TunSessionState.Attached:
          return Recreate(ReasonStateAttached, alive);
      }
      // A dead process needs no stop before the new start.
      if (!alive) return Recreate(ReasonProcessDead, false);
      // Only checked when a port is wanted; example: wanted 1080 with the process on 1081 gives
      // socks_port_changed.
      if (input.WantedSocksPort > 0 && input.ProcessSocksPort != input.WantedSocksPort) {
        return Recreate(ReasonSocksPortChanged, true);
      }
      // A null process signature compares as empty, so a wanted empty signature (inactive rules)
      // matches a process without rules.
      if (input.WantedDirectSignature != null &&
          !string.Equals(
              input.ProcessDirectSignature ?? string.Empty,
              input.WantedDirectSignature,
              StringComparison.Ordinal)) {
        return Recreate(ReasonDirectRulesChanged, true);
      }
      if (input.Suspect) return Recreate(ReasonSuspect, true);
      if (input.ResumedSinceDetach) return Recreate(ReasonResumed, true);
      // Inclusive, like TunIdlePolicy.ShouldStopIdle.
      if (input.IdleTimeoutMs > 0 && input.IdleMs >= input.IdleTimeoutMs) {
        return Recreate(ReasonIdleTimeout, true);
      }
      // The first match is reported, so a suspect or idle capture is reported as such even when no
      // adapter was proven.
      if (input.ProvenInterfaceIndex <= 0) return Recreate(ReasonNoProvenAdapter, true);
      if (!input.AdapterUp) return Recreate(ReasonAdapterDown, true);
      // Only reached when the process is live, the axes match, it is not suspect or idle, and a
      // proven adapter is up.
      return new TunReuseVerdict(TunReuseDecision.Reuse, ReasonIdleProven, false);
    }

    private static TunReuseVerdict Recreate(string reason, bool stopBeforeStart) {
      return new TunReuseVerdict(TunReuseDecision.Recreate, reason, stopBeforeStart);
    }
  }
}
