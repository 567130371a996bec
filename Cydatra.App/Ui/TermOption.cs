namespace Cydatra.App.Ui
{
    /// <summary>
    /// One plan length for the term selector.
    /// </summary>
    internal sealed class TermOption
    {
        public int Months;
        public string Label;
        /// <summary>0 shows no saving badge.</summary>
        public int SavingPercent;
        public bool Selected;
        /// <summary>
        /// A disabled term is drawn faint and ignores clicks.
        /// </summary>
        public bool Enabled;
    }
}
