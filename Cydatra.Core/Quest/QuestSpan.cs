namespace Cydatra.Core
{
    /// <summary>Кусок текста акции с выделением: полужирный (<c>**…**</c>) или акцент (<c>==…==</c>).</summary>
    public sealed class QuestSpan
    {
        public QuestSpan(string text, bool bold, bool accent)
        {
            // Text is never null, so renderers can measure it directly.
            Text = text ?? string.Empty;
            Bold = bold;
            Accent = accent;
        }

        public string Text { get; private set; }
        public bool Bold { get; private set; }
        public bool Accent { get; private set; }
    }
}
