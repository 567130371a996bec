/*
 * Text size and weight scales for quest text; the later names in each enum are aliases that reuse
 * the numbers above them.
 */
namespace Cydatra.Core
{
    public enum QuestTextSize
    {
        None = 0,
        Sm = 1,
        Md = 2,
        Lg = 3,
        Xl = 4,
        Normal = None,
        Small = Sm,
        Body = Md,
        Heading = Lg,
        Title = Xl,
    }

    public enum QuestWeight
    {
        None = 0,
        Normal = 1,
        Medium = 2,
        Bold = 3,
        Regular = Normal,
    }
}
