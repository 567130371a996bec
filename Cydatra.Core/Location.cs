/*
 * Declares the location status, reason kinds for a location request, its validation problems,
 * request outcomes and selection results. Several members are aliases that share an earlier
 * member's value.
 */
namespace Cydatra.Core
{
    public enum LocationStatus { Ok, Busy, Down }
    public enum LocationReasonKind { Games, Service, Speed, Work, Other, Site = Service }
    public enum LocationRequestProblem { None, NoCountry, CountryTooLong, NoReason, NoReasonText, ReasonTooLong }
    public enum LocationRequestOutcome { Ok, RateLimited, Rejected, Unavailable, Sent = Ok }
    public enum LocationSelectResult { Ignored, Changed, RetryNow, Unchanged = Ignored, Busy = RetryNow }
}
