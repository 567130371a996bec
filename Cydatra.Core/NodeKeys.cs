/*
 * Declares where a node key came from; Account shares the value of Server.
 */
namespace Cydatra.Core
{
    public enum KeySource { None, Server, Manual, Account = Server }
}
