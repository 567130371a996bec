namespace Cydatra.Core
{
    public enum LocationStatus { Ok, Busy, Down }
    public enum LocationReasonKind { Games, Service, Speed, Work, Other }
    public enum LocationRequestProblem { None, NoCountry, CountryTooLong, NoReason, NoReasonText, ReasonTooLong }
    public enum LocationRequestOutcome { Ok, RateLimited, Rejected, Unavailable }
    public enum LocationSelectResult { Ignored, Changed, RetryNow }
}
