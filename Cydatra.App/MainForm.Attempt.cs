using Cydatra.Core;

namespace Cydatra.App
{
    partial class MainForm
    {
        // What the previous attempt left parked for the next one (a crash during connect, the node
        // circle to resume, an all-nodes stop) is cleared once an attempt takes over or gives up.
        private void ResetParkState()
        {
            _crashedDuringConnect = false;
            _crashKind = CoreFailKind.None;
            _resumeCircleFromNextNode = false;
            _allNodesFailedStop = false;
        }

        // The node this attempt dials becomes the active one, and the bypass rules it starts the core
        // with are reported once per distinct state.
        private void AdoptAttemptDiagnostics(VlessLink active, BypassRules bypass)
        {
            _activeProfile = active;
            // The name shown is the node's Remark, or its Host when the Remark is empty; it is
            // null when there is no active node.
            _nodeName = active == null ? null
                : (string.IsNullOrEmpty(active.Remark) ? active.Host : active.Remark);
            // With no bypass rules nothing is reported, but the node above is still adopted.
            if (bypass != null)
                ReportBypassState(bypass, "core_start", BypassStateContextFor(bypass, _activeMode, false));
        }
    }
}
