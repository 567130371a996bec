/*
 * Declares internal outcomes for handling a missing DNS adapter and the decision taken when
 * restoring DNS settings.
 */
namespace Cydatra.Core
{
    enum MissingDnsAdapterOutcome { DeferNoGuid, DeferRegistryUnreadable, DeferOverrideInRegistry, ReleaseKeyGone, ReleasePreserved, ReleaseAlreadyOriginal }
    enum DnsRestoreDecision { RestoreOriginal, AlreadyOriginal, PreserveChanged, RetryUnknown }
}
