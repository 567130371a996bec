/*
 * Declares the kinds of refresh result; Refreshed and Success are both aliases of Ok.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace Cydatra.Core
{
    public enum MeRefreshKind { Ok, Transient, Unauthorized, Failed, Refreshed = Ok, Success = Ok }
}
