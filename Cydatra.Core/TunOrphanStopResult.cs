namespace Cydatra.Core {
  // Orphan stop result extended with the optional legacy adapter cleanup outcome
  public sealed class TunOrphanStopResult : OwnedProcessStopResult {
    // null = legacy adapter/root cleanup was not requested for this command
    public LegacyTunCleanupResult AdapterCleanup;

    public override bool Changed {
      // A removed legacy adapter counts as a change even when no process was stopped.
      get { return base.Changed || (AdapterCleanup != null && AdapterCleanup.Removed); }
    }

    public override string Summary() {
      // Example suffix when cleanup was not requested: " adapter={not_run}".
      return base.Summary() + " adapter={" +
          (AdapterCleanup == null ? "not_run" : AdapterCleanup.Summary()) + "}";
    }
  }
}
