/*
 * Declares the hint values for an adapter warmup wait and its outcomes; ProcessDied and AppError
 * share the values of Died and Error.
 */
namespace Cydatra.Core
{
    public enum AdapterWaitHint { Default, FirstTime, LongWait }
    public enum AdapterWarmupOutcome { Ok, Busy, NoFiles, Skipped, Timeout, Died, Error, HardLimit, ProcessDied = Died, AppError = Error }
}
