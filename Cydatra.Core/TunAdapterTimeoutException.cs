/*
 * Reports that an adapter failed to appear within its time budget while its process still ran,
 * keeping both millisecond figures as properties and in an invariant-culture message.
 */
using System.Globalization;
using System.IO;

namespace Cydatra.Core {
  // Adapter readiness timeout while the process is still running
  public sealed class TunAdapterTimeoutException : IOException {
    /// <summary>
    /// Both values are stored and printed as given, with no range check.
    /// </summary>
    public TunAdapterTimeoutException(int waitedMs, int timeoutMs)
        : base("adapter did not appear in " +
            waitedMs.ToString(CultureInfo.InvariantCulture) + " ms (budget " +
            timeoutMs.ToString(CultureInfo.InvariantCulture) + " ms), process still running") {
      WaitedMs = waitedMs;
      TimeoutMs = timeoutMs;
    }

    public int WaitedMs { get; private set; }
    public int TimeoutMs { get; private set; }
  }
}
