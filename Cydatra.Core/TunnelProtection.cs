/*
 * Declares the verdicts of a health tick; Healthy and TunnelBroken are aliases of Ok and
 * TunnelFail.
 */
using System.Net.NetworkInformation;

namespace Cydatra.Core
{
    public enum HealthTickVerdict { Ok, NodeFail, TunnelFail, Healthy = Ok, TunnelBroken = TunnelFail }
}
