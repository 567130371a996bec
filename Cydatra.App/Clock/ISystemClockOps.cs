using System;

namespace Cydatra.App.Clock
{
    /// <summary>
    /// The clock machinery: what the OS says the time is, the Windows Time service,
    /// network time, and setting the system clock.
    /// </summary>
    public interface ISystemClockOps
    {
        /// <summary>The OS's current UTC time.</summary>
        DateTime NowUtc();

        /// <summary>
        /// Switches the Windows Time service on. True when the service started.
        /// </summary>
        bool EnableTimeService();

        /// <summary>
        /// Resyncs the clock through the time service. True on a clean resync.
        /// </summary>
        bool ResyncWithTimeService();

        /// <summary>
        /// Network time read without the time service.
        /// </summary>
        DateTime FetchNetworkTimeUtc();

        /// <summary>
        /// Sets the OS clock itself, in UTC. True when Windows accepted it.
        /// </summary>
        bool SetSystemTimeUtc(DateTime utc);
    }
}
