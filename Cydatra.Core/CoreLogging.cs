/*
 * Declares how much detail the core log records, with Debug as an alias of Full, and its two log
 * sources.
 */
namespace Cydatra.Core
{
    public enum CoreLogMode { Full, Redacted, Stats, Off, Debug = Full }
    public enum CoreLogSource { Xray, Tun }
}
