namespace Cydatra.Core
{
    public enum CoreLogMode { Full, Redacted, Stats, Off }
    public enum CoreLogSource { Xray, Tun }
}
