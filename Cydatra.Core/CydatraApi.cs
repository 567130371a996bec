/*
 * Field-only data holders with no behaviour. They hold an account snapshot, the result of a
 * refresh (a kind together with an account and an ApiException) and the description of an
 * available update.
 */
namespace Cydatra.Core
{
    public sealed class AccountState
    {
        public string ClientToken;
        public string AccountId;
        public string SubUrl;
        public string Status;
        public string ExpireAt;
        public int DaysLeft;
        public int DeviceLimit;
        /// <summary>
        /// Nullable fields keep a missing value apart from false or zero.
        /// </summary>
        public bool? AutoRenew;
        public string PlanTitle;
        public string PlanCode;
        public bool IsTrial;
        public long? TrafficUsedBytes;
        public int? TrafficLimitGb;
        public string TrafficResetAt;
        public string SupportCode;
        public int? DevicesUsed;
        public bool? TrialGranted;
        public string TrialReason;
        public int? ServerClockSkewS;
    }

    public sealed class MeRefresh
    {
        public MeRefreshKind Kind;
        public AccountState Account;
        /// <summary>
        /// Uses the ApiException type that is declared alongside, so its status code, error code
        /// and retry data travel with the refresh result.
        /// </summary>
        public ApiException Error;
    }

    public sealed class UpdateManifest
    {
        public string Version;
        public string Url;
        public string Sha256;
        public bool Mandatory;
        public string Notes;
        public string ReleasedAt;
    }
}
