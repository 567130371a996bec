/*
 * Lists the three results of trying to repair the system clock.
 */
namespace Cydatra.App.Clock
{
    public enum ClockRepairOutcome
    {
        RepairedByTimeService,
        RepairedByNetworkDate,
        Failed
    }
}
