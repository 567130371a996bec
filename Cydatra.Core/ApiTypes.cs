/*
 * Plain data holders for payment, billing and offer replies, with computed properties that turn
 * string statuses and optional fields into booleans. Status checks use exact, case-sensitive
 * ordinal matches. OfferInfo keeps its token in a private field and hides it from both readers
 * when the offer is public. Each offer response starts with its own freshly built default
 * OfferPolicy, so Policy is non-null unless a caller replaces it.
 */
using System;
using System.Collections.Generic;

namespace Cydatra.Core;

public sealed class PayResponse
{
    public string PaymentId;
    public string ConfirmationUrl;
    public string ConfirmationOpenUrl;
    public bool Reused;
    public string Status;
    public int? RenewalAmountRub;
}

public sealed class PaymentStatus
{
    public string Status;
    public string ExpireAt;
    public DateTime? ExpireAtUtc;
    public bool? AutoRenew;
    public int? AmountRub;
    public DateTime? ConfirmationOpenedAtUtc;
    public int? ConfirmationOpenCount;
    public DateTime? ConfirmationReturnedAtUtc;

    /// <summary>
    /// Null when neither the count nor the opened time is set; otherwise true if the count is above
    /// zero or an opened time exists. Example: count 0 and no time gives false, count 0 with a time
    /// gives true.
    /// </summary>
    public bool? ConfirmationSeen =>
        ConfirmationOpenCount.HasValue || ConfirmationOpenedAtUtc.HasValue
            ? ((ConfirmationOpenCount.HasValue && ConfirmationOpenCount.Value > 0)
               || ConfirmationOpenedAtUtc.HasValue)
            : (bool?)null;

    /// <summary>
    /// The match is case-sensitive, so "Pending" or a null Status makes all three checks false.
    /// </summary>
    public bool IsPending
        => string.Equals(Status, "pending", StringComparison.Ordinal);

    public bool IsSucceeded
        => string.Equals(Status, "succeeded", StringComparison.Ordinal);

    public bool IsCanceled
        => string.Equals(Status, "canceled", StringComparison.Ordinal);
}

public sealed class TopupPackage
{
    public string Code;
    public string Title;
    public int Gb;
    public int PriceRub;
}

public sealed class BillingInfo
{
    public bool RecurrentsAvailable;
    public bool HasSavedMethod;
    public string SavedCardLast4;
    public bool? AutoRenew;
    public string NextChargeAt;
    public int? NextChargeRub;
    public string PlanTitle;
}

public sealed class OfferPeriod
{
    public string PeriodCode;
    public int FullRub;
    public int OfferRub;
    public string PayCode;
    public string PlanTitle;
}

public sealed class OfferInfo
{
    public string CampaignId;
    /// <summary>
    /// Kept apart from OfferToken so the getter can hide it for public offers while CanPay and
    /// PayToken still read the stored value.
    /// </summary>
    string _offerToken;
    public string ClaimToken;
    public bool IsPublic;
    public string Title;
    public string Text;
    public int DiscountPercent;
    public string PlanCode;
    public string PlanTitle;
    public List<OfferPeriod> Periods = new List<OfferPeriod>();
    public List<OfferPeriod> AllPeriods = new List<OfferPeriod>();
    public DateTime? ValidUntilUtc;
    public int? UsesAllowed;
    public int? UsesLeft;

    /// <summary>
    /// The setter stores the value even while IsPublic is true; setting IsPublic to false later
    /// makes it readable.
    /// </summary>
    public string OfferToken { get { return IsPublic ? null : _offerToken; } set { _offerToken = value; } }

    /// <summary>
    /// A null UsesLeft counts as not used up; 0 or a negative count does.
    /// </summary>
    public bool IsUsedUp => UsesLeft.HasValue && UsesLeft.Value <= 0;

    public bool CanPay => !IsPublic && !string.IsNullOrEmpty(_offerToken);

    // Null for a public (no-token) offer or when no token is set.
    public string PayToken => CanPay ? _offerToken : null;
}

public sealed class OfferPolicy
{
    public const int SupportedVersion = 1;
    public const string ScreenModeEveryLaunch = "every_launch";
    public const string ScreenModeCooldown = "cooldown";
    public const string ScreenModeOnce = "once";
    public const string ToastModeOncePerCampaign = "once_per_campaign";
    /// <summary>
    /// Same string as ScreenModeCooldown, but it is compared against ToastMode instead of
    /// ScreenMode.
    /// </summary>
    public const string ToastModeCooldown = "cooldown";
    public const string ToastModeOff = "off";

    public bool FromServer;
    public int PolicyVersion = SupportedVersion;
    public string ScreenMode = ScreenModeCooldown;
    public int ScreenCooldownS = DefaultScreenCooldownS;
    public bool RequireExpiredSubscription = true;
    public bool RequirePlansViewed = true;
    public bool StopAfterPaid = true;
    public int CacheMaxAgeS = DefaultCacheMaxAgeS;
    public string ToastMode = ToastModeOncePerCampaign;
    /// <summary>
    /// Starts at the screen default of 86400 s, which is one day.
    /// </summary>
    public int ToastCooldownS = DefaultScreenCooldownS;

    /// <summary>
    /// MinCooldownS is one hour, MaxCooldownS and DefaultCacheMaxAgeS are 2,592,000 s (30 days),
    /// and the refresh range runs from 900 s to 604,800 s.
    /// </summary>
    public const int DefaultScreenCooldownS = 86400;
    public const int DefaultCacheMaxAgeS = 30 * 86400;
    public const int MinCooldownS = 3600;
    public const int MaxCooldownS = 30 * 86400;
    public const int MaxShowsCeiling = 50;
    public const int MinRefreshEveryS = 15 * 60;
    public const int MaxRefreshEveryS = 7 * 86400;

    /// <summary>
    /// These have no initializer, so a default policy has MaxShows 0, RefreshEveryS 0 and
    /// ApplyPricesToShowcase false.
    /// </summary>
    public int MaxShows;
    public int RefreshEveryS;
    public bool ApplyPricesToShowcase;

    public bool ScreenEveryLaunch
        => string.Equals(ScreenMode, ScreenModeEveryLaunch, StringComparison.Ordinal);
    public bool ScreenOnce
        => string.Equals(ScreenMode, ScreenModeOnce, StringComparison.Ordinal);
    public bool ToastDisabled
        => string.Equals(ToastMode, ToastModeOff, StringComparison.Ordinal);
    public bool ToastOncePerCampaign
        => string.Equals(ToastMode, ToastModeOncePerCampaign, StringComparison.Ordinal);

    /// <summary>
    /// Each call builds a new instance, so changing one policy never alters another.
    /// </summary>
    public static OfferPolicy Defaults() => new OfferPolicy();
}

public sealed class OfferResponse
{
    public OfferInfo Offer;
    public string Body;
    public OfferPolicy Policy = OfferPolicy.Defaults();
}

public sealed class PublicOfferResponse
{
    public PublicOfferStatus Status;
    public OfferInfo Offer;
    public string Body;
    public OfferPolicy Policy = OfferPolicy.Defaults();
    public string ETag;
    public string Error;

    public bool IsOk => Status == PublicOfferStatus.Ok;
}

public sealed class OfferPayRejection
{
    public OfferFailureKind Kind;
    public string Code;
    public int? FullRub;

    /// <summary>
    /// True for any Kind other than None, whatever Code holds.
    /// </summary>
    public bool IsOfferProblem => Kind != OfferFailureKind.None;
}
