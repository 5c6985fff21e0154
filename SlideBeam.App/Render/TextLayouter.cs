/*
 * Turns a text body into per-paragraph Avalonia TextLayouts placed in slide space, then answers
 * caret, selection and hit-test questions against that same result. TextLayouter.Layout clamps the
 * insets and calls Build; for shrink-to-fit it rebuilds at a smaller scale up to eight times, then
 * applies vertical anchoring by shifting each paragraph's Y. Build walks the paragraphs top to
 * bottom, turns runs into styled spans, and accumulates Y from space before, layout height and
 * space after. LaidText maps between points and TextPos (paragraph index, character offset) using
 * each paragraph's origin and Length, so positions are indices into the list Build produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;
using Avalonia.Utilities;
using SlideBeam.Core.Model;
using TextRun = SlideBeam.Core.Model.TextRun;

namespace SlideBeam.App.Render;

/// <summary>
/// A laid-out paragraph: the TextLayout plus its slide-space origin and the plain-text length.
/// </summary>
public sealed class LaidParagraph
{
    public required TextLayout Layout { get; init; }
    public required double X { get; init; }          // slide space, incl. level indent
    /// <summary>
    /// Settable because Layout shifts it after Build to apply Middle or Bottom anchoring.
    /// </summary>
    public required double Y { get; set; }           // slide space
    /// <summary>
    /// Used as the upper clamp for offsets in HitTest, Caret and LineEdge, so a prompt paragraph
    /// only ever yields offset 0.
    /// </summary>
    public required int Length { get; init; }        // prompt paragraphs report 0
    public string? Bullet { get; init; }
    public double BulletX { get; init; }
    public IBrush? BulletBrush { get; init; }
    public double BulletSize { get; init; }
    public Typeface BulletFace { get; init; }
    public double Height => Layout.Height;
}

/// <summary>
/// A shape's text laid out in slide-space DIPs (100%; the host canvas scales).  The same object
/// serves drawing, hit-testing, selection rects and caret placement.
/// </summary>
public sealed class LaidText
{
    public List<LaidParagraph> Paragraphs { get; } = new();
    public Rect Area { get; init; }
    /// <summary>
    /// The shrink-to-fit factor the layout was built with; the caret width and the empty-paragraph
    /// marker width scale with it.
    /// </summary>
    public double Scale { get; set; } = 1;
    /// <summary>
    /// Distance from the first paragraph's top to the last layout's bottom, excluding the last
    /// paragraph's SpaceAfter; Layout compares it with the inner height.
    /// </summary>
    public double ContentHeight { get; set; }

    public void Draw(DrawingContext dc)
    {
        foreach (var p in Paragraphs)
        {
            if (p.Bullet is not null && p.BulletBrush is not null)
            {
                var b = new TextLayout(p.Bullet, p.BulletFace, p.BulletSize, p.BulletBrush);
                // Baseline-align with the paragraph's first line.
                var firstLine = p.Layout.TextLines.FirstOrDefault();
                // A paragraph with no lines falls back to BulletSize as its baseline.
                double firstBaseline = firstLine?.Baseline ?? p.BulletSize;
                // Subtracting the bullet's own baseline puts both baselines on one y: first
                // baseline 20 and bullet baseline 16 draw the bullet 4 DIPs below p.Y.
                b.Draw(dc, new Point(p.BulletX, p.Y + firstBaseline - b.TextLines[0].Baseline));
            }
            p.Layout.Draw(dc, new Point(p.X, p.Y));
        }
    }

    public TextPos HitTest(Point pt)
    {
        if (Paragraphs.Count == 0) return new TextPos(0, 0);
        // Points below every paragraph fall into the last one; points above the first still match
        // paragraph 0 in the loop.
        int pi = Paragraphs.Count - 1;
        for (int i = 0; i < Paragraphs.Count; i++)
        {
            if (pt.Y < Paragraphs[i].Y + Paragraphs[i].Height) { pi = i; break; }
        }
        var p = Paragraphs[pi];
        // Y is clamped into the paragraph's height so points in the gap above or below still land
        // on one of its lines instead of missing the layout.
        var r = p.Layout.HitTestPoint(new Point(pt.X - p.X,
                                                 Math.Clamp(pt.Y - p.Y, 0, Math.Max(0, p.Height - 0.5))));
        // A trailing hit is on the right half of a character, so the caret goes after it: position
        // 3 trailing gives offset 4.
        int off = r.TextPosition + (r.IsTrailing ? 1 : 0);
        // The clamp keeps the placeholder space of an empty paragraph from producing offset 1.
        return new TextPos(pi, Math.Clamp(off, 0, p.Length));
    }

    public Rect Caret(TextPos pos)
    {
        // With no paragraphs, a default 1.5 by 20 caret sits at the area's corner.
        if (Paragraphs.Count == 0) return new Rect(Area.X, Area.Y, 1.5, 20);
        var p = Paragraphs[Math.Clamp(pos.Para, 0, Paragraphs.Count - 1)];
        var c = p.Layout.HitTestTextPosition(Math.Clamp(pos.Offset, 0, p.Length));
        // At scale 1 the caret is 2 DIPs wide; once shrinking drops the scale below 0.75, it stays
        // at 1.5.
        return new Rect(p.X + c.X, p.Y + c.Y, Math.Max(1.5, 2 * Scale), Math.Max(4, c.Height));
    }

    public IEnumerable<Rect> Selection(TextPos a, TextPos b)
    {
        // Orders the endpoints so the loop runs forward whichever way the selection was dragged.
        if (b < a) (a, b) = (b, a);
        for (int pi = a.Para; pi <= b.Para && pi < Paragraphs.Count; pi++)
        {
            var p = Paragraphs[pi];
            // Only the first and last paragraphs are cut at the endpoint offsets; paragraphs
            // between are covered whole.
            int s = pi == a.Para ? a.Offset : 0;
            int e = pi == b.Para ? b.Offset : p.Length;
            if (e <= s)
            {
                // This also marks a first paragraph whose selection starts at its end; an empty
                // range in the last paragraph draws nothing.
                if (pi != b.Para)   // empty paragraph mid-selection: show a small marker
                    yield return new Rect(p.X, p.Y, 6 * Scale, Math.Max(4, p.Height));
                continue;
            }
            // Width is at least 2 so very narrow ranges stay visible.
            foreach (var r in p.Layout.HitTestTextRange(s, e - s))
                yield return new Rect(p.X + r.X, p.Y + r.Y, Math.Max(2, r.Width), r.Height);
        }
    }

    /// Move the caret one visual line up (-1) / down (+1) keeping the x position.
    public TextPos Vertical(TextPos pos, int dir)
    {
        var caret = Caret(pos);
        // Probes 2 DIPs beyond the caret's top or bottom edge, at the caret's x.
        var target = new Point(caret.X, dir < 0 ? caret.Y - 2 : caret.Bottom + 2);
        // Above a paragraph's first line lies the space between paragraphs, which HitTest gives
        // to the paragraph below: Up probes the last line of the paragraph above instead.
        if (dir < 0 && pos.Para > 0 && target.Y < Paragraphs[pos.Para].Y)
            target = target.WithY(Paragraphs[pos.Para - 1].Y + Paragraphs[pos.Para - 1].Height - 1);
        var hit = HitTest(target);
        // On the first/last line, jump to the start/end of the text.
        if (dir < 0 && caret.Y <= Paragraphs[0].Y + 1) return new TextPos(0, 0);
        // A caret bottom within 1 DIP of the last paragraph's bottom counts as the last line, so
        // Down goes to the end of the text.
        if (dir > 0 && caret.Bottom >= Paragraphs[^1].Y + Paragraphs[^1].Height - 1)
            return new TextPos(Paragraphs.Count - 1, Paragraphs[^1].Length);
        return hit;
    }

    /// Start/end of the visual line containing pos (Home / End keys).
    public TextPos LineEdge(TextPos pos, bool end)
    {
        // The paragraph index is clamped; pos.Offset is not, and the last line absorbs any
        // overflow.
        var p = Paragraphs[Math.Clamp(pos.Para, 0, Paragraphs.Count - 1)];
        int start = 0;
        foreach (var line in p.Layout.TextLines)
        {
            int len = line.Length;
            // An offset exactly at a line boundary belongs to the earlier line: with lines of
            // length 6 and 5, offset 6 gives Home 0.
            if (pos.Offset <= start + len || line == p.Layout.TextLines[^1])
            {
                if (!end) return new TextPos(pos.Para, start);
                int e = start + len;
                // TextLine.Length includes the soft-wrap space/break char; End should sit
                // before it (at end of the glyphs) unless this is the last line.
                if (line != p.Layout.TextLines[^1] && e > start) e -= 1;
                // Min with Length keeps End at 0 in an empty paragraph, whose layout holds one
                // placeholder space.
                return new TextPos(pos.Para, Math.Min(e, p.Length));
            }
            start += len;
        }
        // Reached only when the layout has no lines.
        return pos;
    }
}

/// <summary>
/// Text body -> laid-out, anchored, autofit-scaled block.  Each shrink-to-fit step scales
/// by 0.9; we shrink layout and text together.
/// </summary>
public static class TextLayouter
{
    /// PowerPoint points -> DIPs (96/72).
    public const double PtToDip = 96.0 / 72.0;

    public static LaidText Layout(TextBody body, Rect area, DesignTheme theme, uint? fillColor,
                                  bool showPrompt = false, string prompt = "")
    {
        double scale = 1;
        // Each inset is capped at 12% of the box's size, so a 100-DIP-wide box keeps at most 12
        // DIPs per side.
        double insetL = Math.Min(body.InsetLeft, area.Width * 0.12);
        double insetR = Math.Min(body.InsetRight, area.Width * 0.12);
        double insetT = Math.Min(body.InsetTop, area.Height * 0.12);
        double insetB = Math.Min(body.InsetBottom, area.Height * 0.12);
        // The inner rect is never smaller than 4 by 4.
        var inner = new Rect(area.X + insetL, area.Y + insetT,
                             Math.Max(4, area.Width - insetL - insetR),
                             Math.Max(4, area.Height - insetT - insetB));

        var laid = Build(body, inner, theme, fillColor, scale, showPrompt, prompt);
        if (body.ShrinkToFit)
        {
            // At most eight 0.9 steps, ending near scale 0.43, with 0.5 DIP of tolerance; anything
            // still overflowing is left as is.
            for (int i = 0; i < 8 && laid.ContentHeight > inner.Height + 0.5; i++)
            {
                scale *= 0.9;
                laid = Build(body, inner, theme, fillColor, scale, showPrompt, prompt);
            }
        }

        double slack = inner.Height - laid.ContentHeight;
        // With inner height 100 and content 60, Middle shifts down by 20 and Bottom by 40;
        // overflow makes the offset negative, so the text extends above the box.
        double off = body.Anchor switch { VAnchor.Middle => slack / 2, VAnchor.Bottom => slack, _ => 0 };
        if (body.Anchor != VAnchor.Top || slack < 0)
            foreach (var p in laid.Paragraphs)
                p.Y += body.Anchor == VAnchor.Top ? 0 : off;
        return laid;
    }

    /// <summary>
    /// Near-black or white foreground picked by the fill's luminance when the fill is mostly
    /// opaque; otherwise the slide theme's text color.
    /// </summary>
    public static uint DefaultTextColor(DesignTheme theme, uint? fill)
    {
        // The fill counts only when its alpha byte is 96 or more.
        if (fill is { } f && (f >> 24) >= 96)
        {
            double r = ((f >> 16) & 0xFF) / 255.0, g = ((f >> 8) & 0xFF) / 255.0, b = (f & 0xFF) / 255.0;
            // Rec. 709 luminance weights: yellow gives 0.2126 + 0.7152 = 0.93, above 0.55, so it
            // gets the near-black text.
            double lum = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            return lum > 0.55 ? 0xFF111827u : 0xFFFFFFFFu;
        }
        return theme.Color("text");
    }

    /// <summary>
    /// Creates a new brush on every call.
    /// </summary>
    public static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(Color.FromUInt32(argb));

    private static LaidText Build(TextBody body, Rect inner, DesignTheme theme, uint? fillColor,
                                  double scale, bool showPrompt, string prompt)
    {
        var laid = new LaidText { Area = inner, Scale = scale };
        double y = inner.Y;
        uint defColor = DefaultTextColor(theme, fillColor);
        string defFont = body.Heading ? theme.HeadingFont : theme.BodyFont;
        // The prompt only shows for an empty body and replaces just the first paragraph.
        bool prompting = showPrompt && body.IsEmpty && prompt.Length > 0;

        // These carry across paragraphs so numbering continues through consecutive numbered
        // paragraphs at the same level.
        int olCounter = 0, olPrevLevel = -1;
        foreach (var p in body.Paragraphs)
        {
            // A paragraph without runs gets one default run, so runs[0] and Max are defined.
            var runs = p.Runs.Count > 0 ? p.Runs : new List<TextRun> { new() };
            // A size of 0 or less means 18 pt; a 24 pt run at scale 1 gives 32 DIPs.
            double maxSize = runs.Max(r => r.Size > 0 ? r.Size : 18) * PtToDip * scale;

            string text = p.Text;
            var spans = new List<ValueSpan<TextRunProperties>>();
            int start = 0;
            if (prompting && p == body.Paragraphs[0])
            {
                text = prompt;
                var promptFace = Fonts.Typeface(runs[0].Font ?? defFont, runs[0].Bold, runs[0].Italic);
                // Keeps the default RGB and sets alpha to 0x80, so the prompt draws half
                // transparent.
                var c = Brush((defColor & 0x00FFFFFFu) | 0x80000000u);
                spans.Add(new ValueSpan<TextRunProperties>(0, text.Length,
                    new GenericTextRunProperties(promptFace, (runs[0].Size > 0 ? runs[0].Size : 18) * PtToDip * scale,
                        null, c)));
            }
            else
            {
                foreach (var r in runs)
                {
                    // Empty runs add no span and do not advance start.
                    if (r.Text.Length == 0) continue;
                    var typeface = Fonts.Typeface(r.Font ?? defFont, r.Bold, r.Italic);
                    // Link runs are underlined even when Underline is not set.
                    var decs = r.Underline || r.Link != null ? TextDecorations.Underline : null;
                    if (r.Strike) decs = decs == null ? TextDecorations.Strikethrough
                                                      : new TextDecorationCollection(decs.Concat(TextDecorations.Strikethrough));
                    // Color precedence is the run's own color, then accent1 for links, then the
                    // default text color.
                    var fg = r.Color is { } rc ? rc.Resolve(theme) : r.Link != null ? theme.Color("accent1") : defColor;
                    IBrush? hl = r.Highlight is { } hc ? Brush(hc.Resolve(theme)) : null;
                    spans.Add(new ValueSpan<TextRunProperties>(start, r.Text.Length,
                        new GenericTextRunProperties(typeface, (r.Size > 0 ? r.Size : 18) * PtToDip * scale,
                            decs, Brush(fg), hl)));
                    start += r.Text.Length;
                }
            }
            // Numbered list counters reset at non-numbered paragraphs and when the level changes.
            if (p.Level != olPrevLevel || p.Bullet != BulletKind.Number) olCounter = 0;
            olPrevLevel = p.Level;

            // Paragraphs without text get no bullet; even levels use a dot, odd levels a dash.
            string? bulletStr = text.Length == 0 ? null : p.Bullet switch
            {
                BulletKind.Bullet => p.Level % 2 == 0 ? "•" : "–",
                BulletKind.Number => (++olCounter).ToString(CultureInfo.InvariantCulture) + ".",
                BulletKind.Check => "✓",
                _ => null,
            };

            double levInd = 28 * scale;
            // Bullet column: at least one level indent, proportional to the text size.
            double bulletMargin = p.Bullet == BulletKind.None ? 0 : Math.Max(levInd, maxSize * (p.Bullet == BulletKind.Number ? 1.4 : 0.9));
            double indent = p.Level * levInd + bulletMargin;
            // Wrapping width never drops below 10 DIPs, even with deep indents.
            double wrap = Math.Max(10, inner.Width - indent);
            var paraTf = Fonts.Typeface(runs[0].Font ?? defFont, runs[0].Bold, runs[0].Italic);
            var align = p.Align switch { HAlign.Center => TextAlignment.Center, HAlign.Right => TextAlignment.Right,
                                         HAlign.Justify => TextAlignment.Justify, _ => TextAlignment.Left };
            // Line height keyed to the paragraph's dominant font size.
            double lineHeight = maxSize * 1.2 * p.LineSpacing;

            var layoutText = text.Length == 0 ? " " : text;
            // An empty paragraph is laid out as one styled space so it still has a line for the
            // caret and hit-testing.
            if (text.Length == 0) spans = new() { new ValueSpan<TextRunProperties>(0, 1,
                new GenericTextRunProperties(paraTf,
                    (runs[0].Size > 0 ? runs[0].Size : 18) * PtToDip * scale, null, Brush(defColor))) };

            // Line height is maxSize × 1.2 × LineSpacing: 32 DIPs at spacing 1 gives 38.4.
            var layout = new TextLayout(layoutText, paraTf, maxSize, Brush(defColor),
                textAlignment: align, textWrapping: TextWrapping.Wrap, textTrimming: TextTrimming.None,
                maxWidth: wrap, lineHeight: lineHeight, textStyleOverrides: spans);

            // SpaceBefore is added before the paragraph's Y is recorded, and SpaceAfter after its
            // height.
            y += p.SpaceBefore * PtToDip * scale;
            laid.Paragraphs.Add(new LaidParagraph
            {
                Layout = layout,
                X = inner.X + indent, Y = y,
                Length = prompting ? 0 : text.Length,   // prompt text is not editable content
                Bullet = prompting ? null : bulletStr,
                BulletX = inner.X + p.Level * levInd,
                // Bullets take the theme's accent color.
                BulletBrush = Brush(theme.Color("accent1")),
                BulletSize = maxSize * (p.Bullet == BulletKind.Bullet ? 1.0 : 0.95),
                BulletFace = Fonts.Typeface(defFont, p.Bullet == BulletKind.Number, false),
            });
            y += layout.Height + p.SpaceAfter * PtToDip * scale;
        }
        // The last paragraph's SpaceAfter is subtracted so trailing spacing does not trigger
        // shrinking or shift anchoring.
        laid.ContentHeight = (y - inner.Y) - (body.Paragraphs.Count > 0
            ? body.Paragraphs[^1].SpaceAfter * PtToDip * scale : 0);
        return laid;
    }
}
