namespace Cydatra.Core
{
    public enum OfferFailureKind { None, Revoked, Unavailable, Expired, Invalid }
    public enum OfferClaimResult { Ok, Invalid, Expired, NotEligible, NetworkError }
}
