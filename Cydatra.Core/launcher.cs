/*
 * Declares core failure kinds; None is an alias of Unknown, and Panic and CoreDied are aliases of
 * Crashed.
 */
namespace Cydatra.Core
{
    public enum CoreFailKind { Unknown, PortBusy, ConfigRejected, NotElevated, Crashed, None = Unknown, Panic = Crashed, CoreDied = Crashed }

}
