/*
 * Performs network cleanup in a fixed order (tunnel, core, proxy) and folds the results into one
 * outcome. A step that throws is reported as a phase name plus exception type and counts as
 * failed. The outcome reports overall Success and a compact key=value summary for logs.
 */
using System;

namespace Cydatra.App
{
    // Runs every network actuator and reports a composite result. Each call is
    // allowed to fail independently, and a later actuator is still attempted.
    internal static class NetworkRepairRunner
    {
        public static NetworkRepairOutcome Run(
            Func<TunnelCleanupResult> tunnel,
            Func<bool> core,
            Func<bool> proxy,
            Action<string> failure)
        {
            TunnelCleanupResult tunnelResult = null;
            bool coreOk = false;
            bool proxyOk = false;
            // The steps run in this order: tunnel, core, proxy. A throwing step leaves its result
            // at the failed default, which is null for the tunnel and false for the others.
            try { tunnelResult = tunnel(); }
            catch (Exception ex) { Report(failure, "tunnel", ex); }
            try { coreOk = core(); }
            catch (Exception ex) { Report(failure, "core", ex); }
            try { proxyOk = proxy(); }
            catch (Exception ex) { Report(failure, "proxy", ex); }
            return new NetworkRepairOutcome(coreOk, tunnelResult, proxyOk);
        }

        private static void Report(Action<string> failure, string phase, Exception ex)
        {
            // Exceptions from the failure callback itself are swallowed so the remaining steps
            // still run.
            try { if (failure != null) failure(phase + " " + ex.GetType().Name); } catch (Exception) { }
        }
    }

    internal sealed class TunnelCleanupResult
    {
        /// <summary>
        /// Both flags start true, so cleanup code only needs to clear the one that failed.
        /// </summary>
        public bool ProcessStopped = true;
        public bool RoutesRestored = true;
        public bool Success { get { return ProcessStopped && RoutesRestored; } }
    }

    internal sealed class NetworkRepairOutcome
    {
        public readonly bool CoreStopped;
        public readonly bool TunnelStopped;
        public readonly bool RoutesRestored;
        public readonly bool ProxyRestored;

        public NetworkRepairOutcome(
            bool coreStopped,
            TunnelCleanupResult tunnel,
            bool proxyRestored)
        {
            CoreStopped = coreStopped;
            // A missing tunnel result, for example one whose step threw, counts as failure for
            // both the tunnel and the routes.
            TunnelStopped = tunnel != null && tunnel.ProcessStopped;
            RoutesRestored = tunnel != null && tunnel.RoutesRestored;
            ProxyRestored = proxyRestored;
        }

        public bool Success
        {
            get { return CoreStopped && TunnelStopped && RoutesRestored && ProxyRestored; }
        }

        /// <summary>
        /// Produces output such as "core=ok tun=failed routes_dns=failed proxy=ok".
        /// </summary>
        public string Summary()
        {
            return "core=" + Word(CoreStopped)
                + " tun=" + Word(TunnelStopped)
                + " routes_dns=" + Word(RoutesRestored)
                + " proxy=" + Word(ProxyRestored);
        }

        private static string Word(bool ok) { return ok ? "ok" : "failed"; }
    }
}
