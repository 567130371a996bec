namespace Cydatra.Core
{
    public enum CoreFailKind { Unknown, PortBusy, ConfigRejected, NotElevated, Crashed }

}
