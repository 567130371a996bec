/*
 * Lists the three verdicts a system clock check can reach.
 */
namespace Cydatra.App.Clock
{
    public enum ClockVerdict
    {
        Ok,
        BeforeBuild,
        WentBackwards
    }
}
