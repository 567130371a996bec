/*
 * Turns a sequence of content blocks into one painted column of titles, paragraphs, numbered
 * steps, bulleted lists, callout boxes and divider lines. SetBlocks keeps the textual blocks and
 * drops the cached layout. Measure walks the blocks once for a given width and records a Row per
 * block with its top offset, height, font and text flags, then caches the total height. OnResize
 * and OnPaint re-run Measure whenever the width no longer matches the cached one. Painting only
 * replays the stored rows, so measured and drawn geometry come from the same numbers, and the
 * static text helpers decide wrapping the same way for both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.Core;

namespace Cydatra.App.Ui;

/// <summary>
/// Paints a list of content blocks. Measure() lays out the blocks and reports the height they
/// need; the owning page sizes the content block to exactly that value.
/// </summary>
internal sealed class ContentView : Control
{
    // Vertical rhythm between blocks.
    private const int TitleGapTop = 16, TitleGapBottom = 8;
    /// <summary>
    /// Level-2 titles use these smaller gaps instead of the Title ones; a first block of either
    /// level gets no top gap.
    /// </summary>
    private const int SubtitleGapTop = 12, SubtitleGapBottom = 6;
    private const int TextGapBottom = 10;
    private const int StepsGapBottom = 10;
    private const int StepGap = 8;
    /// <summary>
    /// Callout gaps sit outside the box and the pads inside it, so a callout row is its text height
    /// plus 2 × CalloutPadY, e.g. 34 + 20 = 54.
    /// </summary>
    private const int CalloutGapTop = 4, CalloutGapBottom = 12;
    private const int CalloutPadX = 12, CalloutPadY = 10;
    private const int DividerGap = 12;
    /// <summary>
    /// Also the floor of each step's height and of the text width in steps, lists and callouts, so
    /// a very narrow view still lays text out in at least 20 pixels.
    /// </summary>
    private const int StepBadge = 20;  // design StepBadge
    private const int StepIndent = 30;  // design StepLabel margin: text starts past the badge gap
    private const int BulletDot = 5;  // design Dot
    private const int ListIndent = 30;  // design BulletItem/List margin: item text starts past the dot gap
    /// <summary>
    /// ListGap separates items, ListTitleGapBottom separates the optional heading from the first
    /// item, and ListGapBottom follows the whole list.
    /// </summary>
    private const int ListGap = 8;
    private const int ListGapBottom = 10;
    private const int ListTitleGapBottom = 8;
    // Measuring and drawing both use NoPadding so the wrap decision is the same in both.
    private const TextFormatFlags WrapFlags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
    /// <summary>
    /// Without WordBreak, explicit newlines still break lines but long lines do not wrap; FlagsFor
    /// adds SingleLine or swaps in WrapFlags per text.
    /// </summary>
    private const TextFormatFlags NaturalFlags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
    /// <summary>
    /// Last result of Measure with the trailing gap removed; it keeps its previous value when
    /// Measure gets a non-positive width.
    /// </summary>
    private int _measuredHeight;
    /// <summary>
    /// Holds only blocks that passed IsTextual; _rows below is the layout built from them and is
    /// rebuilt by each uncached Measure.
    /// </summary>
    private readonly List<ContentBlock> _blocks = new List<ContentBlock>();
    private readonly List<Row> _rows = new List<Row>();
    /// <summary>
    /// -1 marks no valid layout; no real width equals it, so the next Measure or paint rebuilds
    /// _rows.
    /// </summary>
    private int _measuredWidth = -1;
    /// <summary>
    /// Bold variants for rich text, keyed by family name and point size; the view owns these fonts
    /// and disposes them in Dispose.
    /// </summary>
    private readonly Dictionary<string, Font> _boldFonts = new Dictionary<string, Font>(StringComparer.Ordinal);

    public ContentView()
    {
        // Double-buffered user painting with ResizeRedraw, so the whole control repaints from the
        // row layout on every size change.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Not a keyboard stop for the tab cycle.
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Brand.Surface;
        Font = Brand.FontBody;
    }

    /// <summary>Height the text needs at the current width. Call <see cref="Measure"/> before reading while the control's Width is still 0.</summary>
    public int PreferredHeight => _measuredHeight;

    public bool IsEmpty => _blocks.Count == 0;

    /// <summary>Keeps the textual blocks in document order; other block kinds are ignored.</summary>
    public void SetBlocks(IEnumerable<ContentBlock> blocks)
    {
        // Null entries and non-textual kinds are dropped, so every stored block is handled by one
        // of Measure's cases.
        _blocks.Clear();
        if (blocks != null)
        {
            foreach (ContentBlock block in blocks)
            {
                if (block != null && IsTextual(block.Kind)) _blocks.Add(block);
            }
        }

        // Resetting the cached width forces the next Measure or OnPaint to lay out the new blocks
        // even when the width is unchanged.
        _measuredWidth = -1;
        Invalidate();
    }

    /// <summary>
    /// Divider counts as textual here even though it carries no text, so it survives SetBlocks.
    /// </summary>
    public static bool IsTextual(ContentBlockKind kind)
    {
        switch (kind)
        {
            case ContentBlockKind.Title:
            case ContentBlockKind.Text:
            case ContentBlockKind.Lead:
            case ContentBlockKind.Steps:
            case ContentBlockKind.List:
            case ContentBlockKind.Callout:
            case ContentBlockKind.Divider:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns the cached height when the width matches the last layout; otherwise stacks blocks
    /// with y carrying each block's top gap, height and bottom gap. Example: a level-1 title 30
    /// high, then a 20-high paragraph, puts the title at 0 and y at 38, the paragraph at 38 and y
    /// at 68, and returns 68 − 10 = 58 once the paragraph's trailing gap is removed.
    /// </summary>
    public int Measure(int width)
    {
        // A zero or negative width returns 0 without touching the cached rows, width or height.
        if (width <= 0) return 0;
        if (_measuredWidth == width) return _measuredHeight;

        _rows.Clear();
        int y = 0;
        for (int index = 0; index < _blocks.Count; index++)
        {
            ContentBlock block = _blocks[index];
            bool first = index == 0;
            switch (block.Kind)
            {
                case ContentBlockKind.Title:
                {
                    // Level 2 is drawn with the heading font; any other level uses the title font,
                    // unless the block supplies its own font.
                    Font font = block.FontOverride ?? (block.Level == 2 ? Brand.FontHeading : Brand.FontTitle);
                    int gap = first ? 0 : block.Level == 2 ? SubtitleGapTop : TitleGapTop;
                    int bottom = block.Level == 2 ? SubtitleGapBottom : TitleGapBottom;
                    y += gap;
                    int height = MeasureText(block.Text!, font, width);
                    // Flags are computed at the same width as the height, so the painted text
                    // wraps exactly where it was measured.
                    _rows.Add(new Row { Block = block, Top = y, Height = height, Font = font, Flags = FlagsFor(block.Text!, font, width) });
                    y += height + bottom;
                    break;
                }
                case ContentBlockKind.Text:
                case ContentBlockKind.Lead:
                {
                    Font font = block.FontOverride ?? Brand.FontBody;
                    // Either Spans or Runs send the block through the rich layout, whose own
                    // height replaces MeasureText.
                    if ((block.Spans != null && block.Spans.Count > 0) || (block.Runs != null && block.Runs.Count > 0))
                    {
                        RichTextLayout.Layout rich = BuildRich(block, font, width);
                        _rows.Add(new Row { Block = block, Top = y, Height = rich.Height, Font = font, Rich = rich });
                        y += rich.Height + TextGapBottom;
                    }
                    else
                    {
                        int height = MeasureText(block.Text!, font, width);
                        _rows.Add(new Row { Block = block, Top = y, Height = height, Font = font, Flags = FlagsFor(block.Text!, font, width) });
                        y += height + TextGapBottom;
                    }
                    break;
                }
                case ContentBlockKind.Steps:
                {
                    // Item offsets are stored relative to row.Top so PaintSteps can add them to
                    // the row's position.
                    Row row = new Row { Block = block, Top = y, Height = 0, Font = Brand.FontBody };
                    row.ItemTops = new int[block.Items.Count];
                    row.ItemHeights = new int[block.Items.Count];
                    row.ItemFlags = new TextFormatFlags[block.Items.Count];
                    // Design StepLabel margin: text starts past the badge gap.
                    int labelWidth = System.Math.Max(StepBadge, width - StepIndent);
                    int stacked = 0;
                    for (int i = 0; i < block.Items.Count; i++)
                    {
                        // Each step is at least one badge tall, so a short one-line label still
                        // leaves room for its number circle.
                        int height = System.Math.Max(StepBadge, MeasureText(block.Items[i], Brand.FontBody, labelWidth));
                        row.ItemTops[i] = stacked;
                        row.ItemHeights[i] = height;
                        row.ItemFlags[i] = FlagsFor(block.Items[i], Brand.FontBody, labelWidth);
                        // StepGap only goes between items: with heights 20 and 36 the tops are 0
                        // and 28 and the row is 64 high.
                        stacked += height + (i == block.Items.Count - 1 ? 0 : StepGap);
                    }

                    row.Height = stacked;
                    _rows.Add(row);
                    y += stacked + StepsGapBottom;
                    break;
                }
                case ContentBlockKind.List:
                {
                    Row row = new Row { Block = block, Top = y, Font = Brand.FontBody };
                    // Empty list text means no heading; InnerHeight then stays 0, which PaintList
                    // uses to skip drawing one.
                    int titleHeight = string.IsNullOrEmpty(block.Text) ? 0 : MeasureText(block.Text!, Brand.FontHeading, width);
                    row.InnerHeight = titleHeight;
                    row.Flags = titleHeight == 0 ? NaturalFlags : FlagsFor(block.Text!, Brand.FontHeading, width);
                    row.ItemTops = new int[block.Items.Count];
                    row.ItemHeights = new int[block.Items.Count];
                    row.ItemFlags = new TextFormatFlags[block.Items.Count];
                    // Item text width uses the StepBadge floor; the list heading above is measured
                    // at the full width.
                    int labelWidth = System.Math.Max(StepBadge, width - ListIndent);
                    // Items start below the heading plus ListTitleGapBottom, e.g. a 24-high
                    // heading puts the first item at 32.
                    int stacked = titleHeight == 0 ? 0 : titleHeight + ListTitleGapBottom;
                    for (int i = 0; i < block.Items.Count; i++)
                    {
                        int height = MeasureText(block.Items[i], Brand.FontBody, labelWidth);
                        row.ItemTops[i] = stacked;
                        row.ItemHeights[i] = height;
                        row.ItemFlags[i] = FlagsFor(block.Items[i], Brand.FontBody, labelWidth);
                        stacked += height + (i == block.Items.Count - 1 ? 0 : ListGap);
                    }

                    row.Height = stacked;
                    _rows.Add(row);
                    y += stacked + ListGapBottom;
                    break;
                }
                case ContentBlockKind.Callout:
                {
                    // Callouts get a top gap, unlike paragraphs, except when they open the view.
                    y += first ? 0 : CalloutGapTop;
                    Font font = block.FontOverride ?? Brand.FontSmall;
                    // Text is measured in the box minus horizontal padding on both sides;
                    // PaintCallout recomputes the same width from Width.
                    int innerWidth = System.Math.Max(StepBadge, width - CalloutPadX * 2);
                    int textHeight = MeasureText(block.Text!, font, innerWidth);
                    int rowHeight = textHeight + CalloutPadY * 2;
                    _rows.Add(new Row { Block = block, Top = y, Height = rowHeight, Font = font, InnerHeight = textHeight, Flags = FlagsFor(block.Text!, font, innerWidth) });
                    y += rowHeight + CalloutGapBottom;
                    break;
                }
                case ContentBlockKind.Divider:
                    // A divider is a 1-pixel row with DividerGap on both sides.
                    y += DividerGap;
                    _rows.Add(new Row { Block = block, Top = y, Height = 1, Font = Brand.FontBody });
                    y += 1 + DividerGap;
                    break;
                default:
                    break;
            }
        }

        _measuredWidth = width;
        // The last block's bottom gap is taken back so the reported height ends at its last
        // painted pixel; Max keeps the result non-negative.
        _measuredHeight = System.Math.Max(0, y - TrailingGap());
        return _measuredHeight;
    }

    /// <summary>Margin reclaimed so the content block ends right below the last block.</summary>
    private int TrailingGap()
    {
        if (_rows.Count == 0) return 0;
        // Each case mirrors the bottom gap Measure adds after that block kind, so the two switches
        // must change together.
        switch (_rows[_rows.Count - 1].Block!.Kind)
        {
            case ContentBlockKind.Title:
                return _rows[_rows.Count - 1].Block!.Level == 2 ? SubtitleGapBottom : TitleGapBottom;
            case ContentBlockKind.Text:
            case ContentBlockKind.Lead:
                return TextGapBottom;
            case ContentBlockKind.Steps:
                return StepsGapBottom;
            case ContentBlockKind.List:
                return ListGapBottom;
            case ContentBlockKind.Callout:
                return CalloutGapBottom;
            case ContentBlockKind.Divider:
                return DividerGap;
            default:
                return 0;
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Clearing the cache makes the layout rebuild even at a matching width and keeps
        // PreferredHeight current after a resize.
        _measuredWidth = -1;
        Measure(Width);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Brand.PrepareGraphics(g);
        g.Clear(BackColor);
        // Covers a layout invalidated without a resize, such as new blocks from SetBlocks.
        if (_measuredWidth != Width) Measure(Width);
        Rectangle clip = e.ClipRectangle;
        foreach (Row row in _rows)
        {
            // Rows entirely above or below the invalid rectangle are skipped; rows touching it are
            // redrawn whole.
            if (row.Top > clip.Bottom || row.Top + row.Height < clip.Top) continue;
            PaintRow(g, row);
        }
    }

    private static TextFormatFlags AlignFlags(Row row)
    {
        // Centering only reaches text drawn through AlignFlags: titles, plain paragraphs, list
        // headings and callout text.
        return row.Block!.CenterOverride ? row.Flags | TextFormatFlags.HorizontalCenter : row.Flags;
    }

    private void PaintRow(Graphics g, Row row)
    {
        ContentBlock block = row.Block!;
        switch (block.Kind)
        {
            case ContentBlockKind.Title:
                // An empty ColorOverride means no override, so the brand text color is used.
                TextRenderer.DrawText(g, block.Text!, row.Font!, new Rectangle(0, row.Top, Width, row.Height), block.ColorOverride == Color.Empty ? Brand.Text : block.ColorOverride, AlignFlags(row));
                break;
            case ContentBlockKind.Text:
            case ContentBlockKind.Lead:
            {
                // Lead blocks and the "muted" tone draw in the muted color; a set ColorOverride
                // wins over both.
                Color color = block.Kind == ContentBlockKind.Lead || string.Equals(block.Tone, "muted", StringComparison.Ordinal) ? Brand.TextMuted : Brand.Text;
                if (block.ColorOverride != Color.Empty) color = block.ColorOverride;
                if (row.Rich != null)
                {
                    // Rich text is placed at the row's top-left and also gets an accent color, the
                    // block's AccentOverride when set.
                    RichTextLayout.Paint(g, row.Rich, 0, row.Top, color, block.AccentOverride == Color.Empty ? Brand.Accent : block.AccentOverride);
                }
                else
                {
                    TextRenderer.DrawText(g, block.Text!, row.Font!, new Rectangle(0, row.Top, Width, row.Height), color, AlignFlags(row));
                }

                break;
            }
            case ContentBlockKind.Steps:
                PaintSteps(g, row);
                break;
            case ContentBlockKind.List:
                PaintList(g, row);
                break;
            case ContentBlockKind.Callout:
                PaintCallout(g, row);
                break;
            case ContentBlockKind.Divider:
                using (Pen pen = new Pen(Brand.Border))
                {
                    // The half-pixel offset centers the 1-pixel pen on a pixel row so the line
                    // stays crisp.
                    g.DrawLine(pen, 0, row.Top + 0.5f, Width, row.Top + 0.5f);
                }

                break;
        }
    }

    private void PaintSteps(Graphics g, Row row)
    {
        List<string> items = row.Block!.Items;
        // Recomputed from Width, which equals the width Measure used because OnPaint measures at
        // Width first.
        int labelWidth = System.Math.Max(StepBadge, Width - StepIndent);
        for (int i = 0; i < items.Count; i++)
        {
            int top = row.Top + row.ItemTops![i];
            // Filled AccentSoft badge circle on the pixel grid at (0.5, top+0.5).
            RectangleF circle = new RectangleF(0.5f, top + 0.5f, StepBadge - 1, StepBadge - 1);
            // A corner radius of half the badge size turns the rounded rectangle into a full
            // circle.
            Brand.FillRounded(g, circle, StepBadge / 2f, Brand.AccentSoft);
            // Step numbers are 1-based and culture-invariant, centered in the badge square.
            TextRenderer.DrawText(g, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), Brand.FontSmallBold, new Rectangle(0, top, StepBadge, StepBadge), Brand.Accent,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The label uses the flags and height Measure chose for this item at the same label
            // width.
            TextRenderer.DrawText(g, items[i], Brand.FontBody, new Rectangle(StepIndent, top, labelWidth, row.ItemHeights![i]), Brand.Text, row.ItemFlags![i]);
        }
    }

    /// <summary>Design BulletItem: 5x5 round accent dot, then the item text past the dot gap.</summary>
    private void PaintList(Graphics g, Row row)
    {
        ContentBlock block = row.Block!;
        int labelWidth = System.Math.Max(StepBadge, Width - ListIndent);
        if (row.InnerHeight > 0)
        {
            TextRenderer.DrawText(g, block.Text!, Brand.FontHeading, new Rectangle(0, row.Top, Width, row.InnerHeight), Brand.Text, AlignFlags(row));
        }

        List<string> items = block.Items;
        for (int i = 0; i < items.Count; i++)
        {
            int top = row.Top + row.ItemTops![i];
            // The dot is centered on the first text line, not the whole item: with a 17-pixel body
            // font it sits (17 − 5) / 2 = 6 pixels below the item top.
            int textHeight = System.Math.Max(BulletDot, Brand.FontBody.Height);
            // x = 7.5 keeps the dot inside the 30-pixel indent, on the half-pixel grid.
            RectangleF dot = new RectangleF(7.5f, top + (textHeight - BulletDot) / 2f, BulletDot, BulletDot);
            Brand.FillRounded(g, dot, BulletDot / 2f, Brand.Accent);
            TextRenderer.DrawText(g, items[i], Brand.FontBody, new Rectangle(ListIndent, top, labelWidth, row.ItemHeights![i]), Brand.Text, row.ItemFlags![i]);
        }
    }

    private void PaintCallout(Graphics g, Row row)
    {
        Color fill;
        Color fore;
        // Tone picks the base colors; FillOverride and ColorOverride then replace fill and
        // foreground one by one.
        CalloutColors(row.Block!.Tone, out fill, out fore);
        if (row.Block.FillOverride != Color.Empty) fill = row.Block.FillOverride;
        if (row.Block.ColorOverride != Color.Empty) fore = row.Block.ColorOverride;

        // The half-pixel inset with width and height reduced by one keeps the 1-pixel outline
        // inside the row bounds.
        RectangleF rectangle = new RectangleF(0.5f, row.Top + 0.5f, Width - 1, row.Height - 1);
        Brand.FillRounded(g, rectangle, 10, fill);
        // The outline is the foreground color at alpha 60, a faint border in the tone's hue.
        Brand.StrokeRounded(g, rectangle, 10, Brand.Alpha(fore, 60), 1);
        TextRenderer.DrawText(g, row.Block.Text!, row.Font!,
            new Rectangle(CalloutPadX, row.Top + CalloutPadY, System.Math.Max(StepBadge, Width - CalloutPadX * 2), row.InnerHeight), fore, AlignFlags(row));
    }

    /// <summary>Fill and foreground colors of a callout tone.</summary>
    public static void CalloutColors(string? tone, out Color fill, out Color fore)
    {
        // Null or unknown tones fall back to the accent colors; matching is ordinal and
        // case-sensitive.
        switch (tone)
        {
            case "danger": fill = Brand.DangerSoft; fore = Brand.Danger; break;
            case "warn": fill = Brand.WarnSoft; fore = Brand.Warn; break;
            default: fill = Brand.AccentSoft; fore = Brand.Accent; break;
        }
    }

    /// <summary>Tolerance of the wrap test: half the font height.</summary>
    private static int MeasureBias(Font font)
    {
        // Integer division: a 17-pixel font gives a bias of 8.
        return font.Height / 2;
    }

    public static bool NeedsWrap(string text, Font font, int width)
    {
        if (string.IsNullOrEmpty(text) || width <= 0) return false;
        // Compares the unwrapped width with the available width plus the bias: with a 20-pixel
        // font and width 300, a 309-pixel line counts as fitting and a 311-pixel line wraps.
        return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), NaturalFlags).Width > width + MeasureBias(font);
    }

    private RichTextLayout.Layout BuildRich(ContentBlock block, Font font, int width)
    {
        // The Graphics comes from this control and is disposed as soon as the layout is built.
        Font bold = BoldOf(font);
        using (Graphics g = CreateGraphics())
        {
            // Runs win over Spans when both are set.
            return block.Runs != null && block.Runs.Count > 0
                ? RichTextLayout.Build(block.Runs, font, bold, width, g)
                : RichTextLayout.Build(block.Spans, font, bold, width, g);
        }
    }

    private Font BoldOf(Font font)
    {
        // An already bold font is returned as is and not cached, so Dispose never frees a font it
        // did not create.
        if (font.Bold) return font;
        // The round-trip "R" format keeps distinct point sizes from sharing a key.
        string key = font.FontFamily.Name + "|" + font.SizeInPoints.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        Font cached;
        if (_boldFonts.TryGetValue(key, out cached)) return cached;
        cached = new Font(font.FontFamily, font.SizeInPoints, FontStyle.Bold);
        _boldFonts[key] = cached;
        return cached;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the cached bold fonts are owned here; Brand fonts and override fonts are left
            // alone.
            foreach (Font font in _boldFonts.Values) font.Dispose();
            _boldFonts.Clear();
        }

        base.Dispose(disposing);
    }

    /// <summary>Height of the text at the full width, with XAML TextWrapping="Wrap" emulated when a line would exceed <paramref name="width"/>.</summary>
    public static int MeasureText(string text, Font font, int width)
    {
        // Empty text or a non-positive width takes no space.
        if (string.IsNullOrEmpty(text) || width <= 0) return 0;
        // Text that needs no wrapping is measured unconstrained.
        if (!NeedsWrap(text, font, width)) return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), NaturalFlags).Height;
        // Only text wider than width plus the bias is measured with WordBreak at the given width.
        return TextRenderer.MeasureText(text, font, new Size(width, int.MaxValue), NaturalFlags | TextFormatFlags.WordBreak).Height;
    }

    /// <summary>
    /// <see cref="MeasureText"/> at the system DPI factor, with the width given and the height
    /// returned in layout units; at 96 DPI it equals <see cref="MeasureText"/>.
    /// </summary>
    public static int MeasureTextFor(Control? owner, string text, Font font, int width)
    {
        // Factor ignores the control and uses the system or simulated DPI, so a null owner is
        // accepted here.
        float factor = Dpi.Factor(owner!);
        // Within 0.01% of a factor of 1 no conversion is done.
        if (factor <= 1.0001f && factor >= 0.9999f) return MeasureText(text, font, width);
        if (Dpi.Simulating)
        {
            // While simulating, the font grows by the factor and the width is scaled to pixels;
            // the height comes back divided by the factor and rounded up. At 1.5, width 200
            // becomes 300 and a measured 45 returns 30.
            using (Font scaled = new Font(font.FontFamily, font.SizeInPoints * factor, font.Style, GraphicsUnit.Point))
            {
                return Dpi.ToDesign(MeasureText(text, scaled, Dpi.Scale(width, factor)), factor);
            }
        }

        // A realized control is measured after its Scale() call: text and width already in pixels.
        return owner != null && owner.IsHandleCreated ? MeasureText(text, font, width) : Dpi.ToDesign(MeasureText(text, font, Dpi.Scale(width, factor)), factor);
    }

    /// <summary>
    /// Three outcomes: fitting text without a newline gets SingleLine; fitting text with a newline
    /// gets NaturalFlags so its lines still break; text over the bias gets WrapFlags. Null text
    /// falls through to NaturalFlags.
    /// </summary>
    public static TextFormatFlags FlagsFor(string text, Font font, int width)
    {
        // GDI keeps unwrapped text on its one line; other renderers wrap it at the rectangle's edge unless told SingleLine.
        if (text != null && text.IndexOf('\n') < 0 && !NeedsWrap(text, font, width)) return NaturalFlags | TextFormatFlags.SingleLine;
        return NeedsWrap(text, font, width) ? WrapFlags : NaturalFlags;
    }

    /// <summary>
    /// One laid-out block: Top is its y in the control and Height its painted extent without
    /// surrounding gaps. InnerHeight is a list's heading height or a callout's text height, and the
    /// Item arrays hold step or list item offsets relative to Top.
    /// </summary>
    private sealed class Row
    {
        public ContentBlock? Block;
        public int Top;
        public int Height;
        public Font? Font;
        public int InnerHeight;
        public TextFormatFlags Flags;
        public RichTextLayout.Layout? Rich;
        public int[]? ItemTops;
        public int[]? ItemHeights;
        public TextFormatFlags[]? ItemFlags;
    }
}
