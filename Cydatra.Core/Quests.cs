/*
 * Declares quest status and per-quest state, plus presentation options for alignment, animation,
 * animation speed, badges, input fields, and call-to-action style and size. NotStarted, Primary,
 * Soft, Secondary and Large are aliases of other members.
 */
namespace Cydatra.Core
{
    public enum QuestStatus { Active, Paused, Ended }
    public enum QuestState { Available, Started, Submitted, Approved, Rejected, Unknown, Skipped, NotStarted = Available }
    public enum QuestAlign { None, Left, Center }
    public enum QuestAnim { None, Pulse, Glow, Shine }
    public enum QuestAnimSpeed { Slow, Normal, Fast }
    public enum QuestBadgeKind { None, Dot, Fresh }
    public enum QuestFieldKind { Url, Text, Multiline }
    public enum QuestCtaKind { Filled, Tonal, Outlined, Primary = Filled, Soft = Tonal, Secondary = Outlined }
    public enum QuestCtaSize { Md, Lg, Large = Lg }
}
