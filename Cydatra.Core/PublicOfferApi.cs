/*
 * Declares the statuses of a public offer fetch; Live and TransportError are aliases of Ok and
 * Failed.
 */
namespace Cydatra.Core
{
    public enum PublicOfferStatus { Ok, NotModified, Failed, Live = Ok, TransportError = Failed }
}
