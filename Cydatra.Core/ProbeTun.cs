/*
 * Declares the kinds of offer failure and the results of a claim; many alias names map onto five
 * and six underlying values respectively.
 */
namespace Cydatra.Core
{
    public enum OfferFailureKind { None, Revoked, Unavailable, Expired, Invalid, Closed = Revoked, NotStarted = Unavailable, StalePrice = Invalid }
    public enum OfferClaimResult { Ok, Invalid, Expired, NotEligible, NetworkError, AlreadyClaimed, Granted = Ok, Accepted = Ok, InvalidToken = Invalid, Closed = Expired, OfferGone = Expired, NotYours = NotEligible, Network = NetworkError, Duplicate = AlreadyClaimed }
}
