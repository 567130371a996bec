/*
 * Link kinds and proxy mark states; Unknown and Absent sit at zero, so each is its enum's default.
 */
namespace Cydatra.Core
{
    public enum RasLinkKind
    {
        Unknown = 0,
        None = 1,
        Provider = 2,
        Vpn = 3,
        Other = 4,
    }

    public enum RasProxyMark
    {
        Absent = 0,
        Dirty = 1,
        Clean = 2,
        Unreadable = 3,
    }
}
