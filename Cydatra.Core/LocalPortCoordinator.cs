/*
 * Declares the outcomes of waiting on a local port; Listening is an alias of Open.
 */
using System.Net.Sockets;
using System.Threading;

namespace Cydatra.Core
{
    public enum LocalPortWait { Open, ProcessGone, Timeout, Listening = Open }
}
