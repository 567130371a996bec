/*
 * Declares internal enums for a DNS mutation phase, a parse outcome and a registry read state.
 */
namespace Cydatra.Core
{
    enum DnsMutationPhase { None, OverrideStarted, RestoreStarted }
    enum ParseOutcome { Unreadable, NoBranch, Found }
    enum DnsRegistryState { Unreadable, KeyGone, Read }
}
