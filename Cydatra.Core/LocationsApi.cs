using System.Net;

namespace Cydatra.Core
{
    /// <summary>Outcome of a location request.</summary>
    public enum LocationRequestOutcome { Ok, Rejected, Unavailable, RateLimited }

    /// <summary>Network-free validation problem of a location request.</summary>
    public enum LocationRequestProblem { None, NoCountry, CountryTooLong, NoReason, NoReasonText, ReasonTooLong }

    /// <summary>`reasonKind` values of a location request.</summary>
    public enum LocationReasonKind { Games, Service, Speed, Work, Other }

    /// <summary>`status` row value of the location catalog.</summary>
    public enum LocationStatus { Ok, Busy, Down }

    /// <summary>`load` row hint.</summary>
    public enum LocationLoad { None, Low, Mid, High }

    /// <summary>Node ping failure category.</summary>
    public enum PingError { Timeout, Refused, Unreach, Reset, Dns, Other, Intercepted }
}
