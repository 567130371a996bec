/*
 * Defines the attribution vocabulary: outcome enums for first-open, app-event and bind calls,
 * internal delivery and dedup kinds, fixed event name strings, two feature switches, and the HTTP
 * delegate and API interface used to send events. The interface returns an AttributionDelivery
 * from each of its three send operations and exposes a readable and writable device identifier.
 * The delegate takes a URL, a header dictionary and a body string and returns an
 * AttributionHttpResponse.
 */
using System.Collections.Generic;

namespace Cydatra.Core
{
    public enum AttributionAppEventOutcome { Disabled, Unsupported, NoIdentity, Deduplicated, Delivered, PermanentFailure, PendingRetry, StorageUnavailable }
    public enum AttributionBindOutcome { Disabled, NoIdentity, Bound, PermanentFailure, PendingRetry, StorageUnavailable }
    public enum AttributionFirstOpenOutcome { Disabled, Staged, Delivered, PermanentFailure, PendingRetry, StorageUnavailable, StorageMismatch }
    /// <summary>
    /// Delivered is an alias with the same value as Accepted, so the two compare equal and cannot
    /// be told apart once stored.
    /// </summary>
    enum AttributionDeliveryKind { Accepted, PermanentFailure, Retry, Delivered = Accepted }
    /// <summary>
    /// OncePerCampaign has the same value as OncePerInstall; the other four members keep their
    /// declaration-order values 0 to 3.
    /// </summary>
    enum AttributionEventDedup { OncePerInstall, OncePerUtcDay, OncePerUtcDayPerCampaign, PerOccurrence, OncePerCampaign = OncePerInstall }

    public static class AttributionEventNames
    {
        /// <summary>
        /// These are const strings, so their text is copied into callers at compile time, and
        /// changing one requires those callers to be rebuilt.
        /// </summary>
        public const string InstallCompleted = "install_completed";
        public const string AppActive = "app_active";
        public const string ConnectionSuccess = "connection_success";
        public const string PlansViewed = "plans_viewed";
        public const string CheckoutStarted = "checkout_started";
        public const string OfferShown = "offer_shown";
        public const string OfferAccepted = "offer_accepted";
        public const string OfferDismissed = "offer_dismissed";
    }

    public static class AttributionFeatures
    {
        /// <summary>
        /// Both switches are const true, so conditions that test them are fixed when the code is
        /// compiled.
        /// </summary>
        public const bool CaptureEnabled = true;
        public const bool DeliveryEnabled = true;
    }

    delegate AttributionHttpResponse AttributionHttpCall(string url, IDictionary<string, string> headers, string body);

    interface IAttributionApi
    {
        string DeviceHwid { get; set; }
        AttributionDelivery SendFirstOpen(AttributionFirstOpenEvent value);
        AttributionDelivery SendAppEvent(AttributionAppEvent value);
        AttributionDelivery Bind(string installId, string clientToken);
    }
}
