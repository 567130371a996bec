namespace Cydatra.Core {
  public static class TunIdlePolicy {
    /// <summary>
    /// 600000 ms, ten minutes.
    /// </summary>
    public const int IdleTimeoutMs = 10 * 60 * 1000;

    // Graceful stop budget for the natural idle stop on the shutdown path
    public const int IdleShutdownGracefulStopMs = 3000;

    public const int HungAppTimeoutMs = 5000;

    public const string StopReasonIdle = "idle";

    /// <summary>
    /// Inclusive: exactly IdleTimeoutMs of idle time already stops.
    /// </summary>
    public static bool ShouldStopIdle(long idleMs) {
      return idleMs >= IdleTimeoutMs;
    }

    // Graceful stop wait: regular stop, idle stop on the shutdown path, other shutdown stops
    public static int GracefulStopMs(bool shutdownPath, bool idle) {
      // 4500 ms outside the shutdown path, 3000 for idle on it, 700 otherwise.
      if (!shutdownPath) return 4500;
      if (idle) return IdleShutdownGracefulStopMs;
      return 700;
    }

    // Forced fallback wait (Kill(true) + its WaitForExit)
    public static int ForceWaitMs(bool shutdownPath) {
      return shutdownPath ? 1500 : HungAppTimeoutMs;
    }
  }
}
