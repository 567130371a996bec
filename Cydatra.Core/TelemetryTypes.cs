/*
 * Telemetry types: why and how an event is dropped, the event type names, an internal send
 * delegate and the delivery tiers. Drop class and drop reason describe an event that is lost. An
 * event type is named by one of the string constants. The send delegate takes an endpoint,
 * headers, a body and a cancellation token and returns a TelemetrySendResult.
 */
using System.Collections.Generic;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Ordinary is zero and Standard aliases it, so a drop class left unset reads as Ordinary;
    /// Unknown is a real value at 2 and is not the default.
    /// </summary>
    public enum TelemetryDropClass
    {
        Ordinary = 0,
        Critical = 1,
        Unknown = 2,
        Standard = Ordinary,
    }

    /// <summary>
    /// Invalid is zero, so an unset drop reason reads as Invalid; there is no separate none value.
    /// </summary>
    public enum TelemetryDropReason
    {
        Invalid = 0,
        Capacity = 1,
        Expired = 2,
        Corrupt = 3,
        Storage = 4,
    }

    /// <summary>
    /// The string value, not the field name, is the event type, so BrowserExtensions yields
    /// browser_ext. Renaming a field keeps the string, while editing a string changes the event
    /// type for every use of that constant.
    /// </summary>
    public static class TelemetryEventTypes
    {
        public const string AppStart = "app_start";
        public const string AppUpdateInstalled = "app_update_installed";
        public const string ConnectAttempt = "connect_attempt";
        public const string ConnectSuccess = "connect_success";
        public const string ConnectFail = "connect_fail";
        public const string Disconnect = "disconnect";
        public const string CoreCrash = "core_crash";
        public const string CoreStartFail = "core_start_fail";
        public const string SubFetchFail = "sub_fetch_fail";
        public const string SubEmpty = "sub_empty";
        public const string TrialRequestFail = "trial_request_fail";
        public const string AuthFail = "auth_fail";
        public const string UpdateCheckFail = "update_check_fail";
        public const string UpdateDownloadFail = "update_download_fail";
        public const string UncaughtException = "uncaught_exception";
        public const string AppStop = "app_stop";
        public const string AppLog = "app_log";
        public const string TorrentPortsUncovered = "torrent_ports_uncovered";
        public const string BrowserExtensions = "browser_ext";
        public const string ConnectVerified = "connect_verified";
        public const string NodeProbeFail = "node_probe_fail";
        public const string AllNodesFailed = "all_nodes_failed";
        public const string ReconnectLoop = "reconnect_loop";
        public const string SelfHeal = "self_heal";
        public const string UpdatePromptShown = "update_prompt_shown";
        public const string UpdatePromptLater = "update_prompt_later";
        public const string UpdatePromptAccepted = "update_prompt_accepted";
        public const string PayStep = "pay_step";
        public const string PayFail = "pay_fail";
        public const string PayResult = "pay_result";
        public const string UiClick = "ui_click";
        public const string UiScreen = "ui_screen";
        public const string EndpointSwitch = "endpoint_switch";
        public const string EndpointBack = "endpoint_back";
        public const string UninstallStarted = "uninstall_started";
        public const string UninstallOfferShown = "uninstall_offer_shown";
        public const string UninstallOfferSkipped = "uninstall_offer_skipped";
        public const string UninstallOfferTaken = "uninstall_offer_taken";
        public const string UninstallOfferDeclined = "uninstall_offer_declined";
        public const string UninstallCompleted = "uninstall_completed";
        public const string ChatAction = "chat_action";
        public const string TgProxyAdd = "tg_proxy_add";
        public const string SubNotice = "sub_notice";
        public const string BroadcastNotice = "broadcast_notice";
        public const string ProbeUnavailable = "probe_unavailable";
        public const string BypassState = "bypass_state";
    }

    /// <summary>
    /// Since the delegate is internal, only this assembly can name it. Any method that has this
    /// signature can be passed as the sender. The token lets the caller stop a send that is in
    /// progress.
    /// </summary>
    internal delegate TelemetrySendResult TelemetrySend(
        string endpoint,
        IDictionary<string, string> headers,
        string body,
        CancellationToken cancellation
    );

    /// <summary>
    /// Evidence is zero and so is the tier of an unset value; the values rise from Evidence to
    /// Routine.
    /// </summary>
    public enum WireTier
    {
        Evidence = 0,
        Failure = 1,
        ConnectDiagnostic = 2,
        Routine = 3,
    }
}
