/*
 * Declares the assembly-internal decisions that can result from picking a default network adapter.
 */
namespace Cydatra.Core
{
    enum DefaultAdapterDecision { NoActiveMatch, SafeUnique, OnLinkAmbiguous, KnownVpn, MultipleActive }
}
