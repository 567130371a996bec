using System;
using System.Drawing;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// The showcase page's spacing and the arithmetic that places it, kept apart from the control
    /// so the placement can be checked without a window.
    /// </summary>
    /// <remarks>
    /// The constants are design pixels at the base 96 DPI; the caller's scale function turns them
    /// into device pixels.
    /// </remarks>
    internal static class ShowcaseLayout
    {
        public const int Pad = 16;
        public const int HeaderRowHeight = 24;
        public const int HeaderGap = 8;
        public const int SignInGap = 16;
        public const int ChipHeight = 24;
        public const int ChipGap = 8;
        public const int SwitchGap = 12;
        public const int CardGap = 12;
        public const int MinCardWidth = 240;
        public const int LegalGap = 8;
        public const int LineHeight = 16;
        public const int LineGap = 4;
        public const int StatusGap = 8;
        public const int StatusHeight = 18;
        public const int BlockGap = 16;
        /// <summary>
        /// Also used as the advance of the chip row.
        /// </summary>
        public const int TrustTwoLines = 32;

        /// <summary>
        /// The default client height.
        /// </summary>
        public const int PageHeight = 408;

        /// <summary>
        /// Whether a row of this many cards spares every card MinCardWidth once the gaps between
        /// them are taken out.
        /// </summary>
        internal static bool FitsInRow(int width, int count, Func<int, int> s)
        {
            // With zero or one card there is no gap to take out, so one card always fits whatever
            // the width.
            if (count <= 1)
            {
                return true;
            }
            // The gaps are scaled as one sum, so they round once. At 96 DPI three cards fit 780
            // pixels, since (780 - 24) / 3 = 252 ≥ 240, but not 740, which gives 238.
            return (width - s(CardGap * (count - 1))) / count >= s(MinCardWidth);
        }

        internal sealed class Input
        {
            public int Left;
            public int Width;
            /// <summary>The context line's height, or 0 for the design's single header row.</summary>
            public int PaywallHeight;
            /// <summary>The width of the account line that shares the header row; 0 when there is none.</summary>
            public int SignInWidth;
            public int ChipWidth;
            /// <summary>The number of terms on the switch; the switch is placed only for two or more.</summary>
            public int TermCount;
            public int CardCount;
            public bool Strike;
            public int LegalHeight;
            public bool Receipt;
            public bool Status;
            public bool Perks;
            public int TrustHeight;
            /// <summary>
            /// The card placed first when the cards are stacked. -1 keeps the load order, and a
            /// value outside the cards does the same.
            /// </summary>
            public int AnchorIndex = -1;
        }

        internal sealed class Result
        {
            public Rectangle Header;
            public Rectangle Context;
            public Rectangle SignIn;
            public Rectangle Chip;
            public Rectangle Switch;
            public Rectangle[] Cards = new Rectangle[0];
            public bool Stacked;
            public Rectangle[] Legals = new Rectangle[0];
            public Rectangle Browser;
            public Rectangle Receipt;
            public Rectangle Status;
            public bool PerksGrid;
            public Rectangle Perks;
            public Rectangle Trust;
            public int CardsBottom;
            public int LegalBottom;
            public int Bottom;
        }

        internal static Result Compute(Input input, Func<int, int> s)
        {
            var result = new Result();
            int left = input.Left;
            int width = Math.Max(0, input.Width);
            int y = Pad;
            // Two accumulators. y holds design pixels and is scaled at every use, so rounding does
            // not add up row by row. extra holds heights the caller already gave in device pixels:
            // the paywall, legal and trust heights.
            int extra = 0; // height added over the rows the layout already budgets for

            // At 150%, the chip top with a one-row header is 0 + s(16 + 24 + 8) = 72.
            Func<int> origin = () => extra + s(y);

            int top = origin();
            int pillHeight = s(HeaderRowHeight);
            // A context line taller than the design's one row makes the header taller by its height.
            int context = input.SignInWidth > 0 ? Math.Max(0, width - input.SignInWidth - s(SignInGap)) : width;
            // PaywallHeight is in device pixels. When it is taller than a header row, it goes into
            // extra instead of y, so the header's height is counted once.
            if (input.PaywallHeight > pillHeight)
            {
                pillHeight = input.PaywallHeight;
                extra += input.PaywallHeight;
            }
            else
            {
                y += HeaderRowHeight;
            }
            result.Header = new Rectangle(left, top, width, pillHeight);
            result.Context = new Rectangle(left, top, context, input.PaywallHeight > 0 ? input.PaywallHeight : s(HeaderRowHeight));
            if (input.SignInWidth > 0)
            {
                // The account line is capped at the width and sits against the right edge. The
                // context keeps what is left after the sign-in gap, and never less than 0.
                int signIn = Math.Min(input.SignInWidth, width);
                result.SignIn = new Rectangle(left + width - signIn, top, signIn, s(HeaderRowHeight));
            }

            y += HeaderGap;
            if (input.ChipWidth > 0)
            {
                result.Chip = new Rectangle(left, origin(), Math.Min(input.ChipWidth, width), s(ChipHeight));
                // The chip is 24 pixels tall and the row advances by 32 design pixels, leaving 8
                // below the chip.
                y += TrustTwoLines;
            }
            if (input.TermCount >= 2)
            {
                // Centred and capped at the width. Three terms want 3 * 168 + 8 = 512 design
                // pixels.
                int switchWidth = Math.Min(width, s(TermSwitch.DesignWidthFor(input.TermCount)));
                result.Switch = new Rectangle(left + (width - switchWidth) / 2, origin(), switchWidth, s(TermSwitch.DesignHeight));
                y += TermSwitch.DesignHeight + SwitchGap;
            }

            int count = Math.Max(0, input.CardCount);
            // Design pixels. This height is scaled at each use.
            int cardHeight = PlanPriceCard.DesignHeightFor(input.Strike);
            result.Cards = new Rectangle[count];
            result.Stacked = !FitsInRow(width, count, s);

            if (count > 0 && !result.Stacked)
            {
                int cardTop = origin();
                int gap = s(CardGap);
                int cardWidth = (width - s(CardGap * (count - 1))) / count;
                for (int i = 0; i < count; i++)
                {
                    int x = left + i * (cardWidth + gap);
                    // The last card takes the remainder so the row ends exactly at left + width.
                    // For 770 pixels and three cards, (770 - 24) / 3 = 248 with 2 left over, so
                    // the last card is 250 wide.
                    int w = i == count - 1 ? left + width - x : cardWidth;
                    result.Cards[i] = new Rectangle(x, cardTop, w, s(cardHeight));
                }
                y += cardHeight;
                result.CardsBottom = origin();
                y += LegalGap;
                // One legal line spans the whole row. Its height is in device pixels and is added
                // through extra.
                result.Legals = new[] { new Rectangle(left, origin(), width, input.LegalHeight) };
                extra += input.LegalHeight;
                result.LegalBottom = origin();
            }
            else if (count > 0)
            {
                // One per row, with the anchor card first and the rest in load order.
                int[] order = new int[count];
                int at = 0;
                // An anchor outside 0..count-1 never equals a loop index. Every card is then added
                // in order, and order fills exactly.
                if (input.AnchorIndex >= 0 && input.AnchorIndex < count)
                {
                    order[at++] = input.AnchorIndex;
                }
                for (int i = 0; i < count; i++)
                {
                    if (i != input.AnchorIndex)
                    {
                        order[at++] = i;
                    }
                }
                // Legals are indexed by row and Cards by card index, so Legals[row] sits under
                // Cards[order[row]].
                result.Legals = new Rectangle[count];
                for (int row = 0; row < count; row++)
                {
                    if (row > 0)
                    {
                        y += CardGap;
                    }
                    result.Cards[order[row]] = new Rectangle(left, origin(), width, s(cardHeight));
                    y += cardHeight;
                    result.CardsBottom = origin();
                    y += LegalGap;
                    result.Legals[row] = new Rectangle(left, origin(), width, input.LegalHeight);
                    extra += input.LegalHeight;
                }
                result.LegalBottom = origin();
            }

            // With no cards the page ends below the header, chip and switch. Browser, receipt,
            // status, perks and trust stay empty.
            if (count == 0)
            {
                result.Bottom = origin();
                return result;
            }

            y += LineGap;
            result.Browser = new Rectangle(left, origin(), width, s(LineHeight));
            y += LineHeight;
            if (input.Receipt)
            {
                y += LineGap;
                result.Receipt = new Rectangle(left, origin(), width, s(LineHeight));
                y += LineHeight;
            }
            if (input.Status)
            {
                y += StatusGap;
                result.Status = new Rectangle(left, origin(), width, s(StatusHeight));
                y += StatusHeight;
            }
            if (input.Perks)
            {
                result.PerksGrid = PerksStrip.UsesGrid(width, s);
                int perksHeight = PerksStrip.DesignHeightFor(result.PerksGrid);
                y += BlockGap;
                result.Perks = new Rectangle(left, origin(), width, s(perksHeight));
                y += perksHeight;
            }
            y += BlockGap;
            // TrustHeight is in device pixels, like the legal heights.
            result.Trust = new Rectangle(left, origin(), width, input.TrustHeight);
            extra += input.TrustHeight;
            result.Bottom = origin();
            return result;
        }
    }
}
