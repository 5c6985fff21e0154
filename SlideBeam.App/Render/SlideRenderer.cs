/*
 * Draws a presentation slide onto an Avalonia DrawingContext. Render clips to the slide size,
 * paints the background, then passes each element to DrawElement, which combines the element's
 * position and rotation with an optional animation state before dispatching to the shape, image,
 * table or chart drawer. Decoded bitmaps and laid-out shape text are kept in weak-keyed tables
 * tied to the byte array or element instance. A text layout is reused only while a key string
 * built from every layout-relevant property still matches, and InvalidateText drops it. Tables are
 * measured by LayoutTable before DrawTable paints fills, borders and cell text.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SlideBeam.Core.Formats;
using SlideBeam.Core.Model;

namespace SlideBeam.App.Render;

/// <summary>
/// Zeichnet die Folien nativ mit Avalonias DrawingContext — alle Objekttypen (Formen, Bilder,
/// Tabellen, Diagramme) sind abgedeckt.
/// </summary>
public static class SlideRenderer
{
    /// <summary>Rastert ein Slide-Bild gecacht und auf max. 2.400 px Breite begrenzt.</summary>
    static readonly ConditionalWeakTable<byte[], Bitmap?> Images = [];

    public static Bitmap? Image(byte[] data)
    {
        // An empty array returns null before the cache is consulted, so it never gets an entry.
        if (data.Length == 0) return null;
        // Entries are keyed by array identity, so only the same byte[] instance hits the cache,
        // and an entry lives only as long as that array. A failed decode stores null and is not
        // retried. Wider pictures are scaled down to 2400 px; smaller ones keep their size.
        return Images.GetValue(data, d =>
        {
            // Any exception from reading the size or decoding lands in the catch below, so the
            // cached value for that array is null.
            try
            {
                using var ms = new MemoryStream(d);
                return ImageInfo.Size(d) is { W: > 2400 } ? Avalonia.Media.Imaging.Bitmap.DecodeToWidth(ms, 2400) : new Avalonia.Media.Imaging.Bitmap(ms);
            }
            catch { return null; }
        });
    }

    public static void Render(DrawingContext dc, Presentation p, Slide s, SlideRenderOptions? opts = null)
    {
        // A missing options object is replaced by a default instance, so the members below can be
        // read without null checks.
        opts ??= new();
        var rect = new Rect(0, 0, p.Width, p.Height);
        // Hintergrund füllt mit Clip — auch bei verformter Vorschau bleibt keine Transparenz sichtbar.
        using var clip = dc.PushClip(rect);
        // A slide without its own background gets the writer's theme default.
        DrawBackground(dc, s.Background ?? PptxWriter.DefaultBackground(p.Theme), rect, p.Theme);
        foreach (var e in s.Elements)
        {
            // The state callback may return null, and the element is then drawn as stored; a state
            // with opacity zero or below skips the element before any transform or layout work.
            var st = opts.State?.Invoke(e);
            if (st is { Opacity: <= 0 }) continue;
            DrawElement(dc, p, e, opts, st);
        }
    }

    public static void DrawBackground(DrawingContext dc, Background bg, Rect rect, DesignTheme theme)
    {
        switch (bg.Kind)
        {
            case FillKind.Gradient:
                dc.FillRectangle(Gradient(bg, theme), rect);
                break;
            case FillKind.Image:
                // Tile is the tile width in slide units, and the height follows the bitmap's
                // aspect ratio. For example, Tile 200 on a 400×300 bitmap gives 200×150 tiles. If
                // decoding failed, the next check gets the same cached null and the branch falls
                // back to the solid colour.
                if (bg.Image != null && bg.Tile > 0 && Image(bg.Image) is { } tb)
                {
                    var tile = bg.Tile * tb.Size.Height / Math.Max(1, tb.Size.Width);
                    dc.FillRectangle(new ImageBrush(tb)
                    {
                        TileMode = TileMode.Tile,
                        DestinationRect = new RelativeRect(0, 0, bg.Tile, tile, RelativeUnit.Absolute),
                        Stretch = Stretch.Fill
                    }, rect);
                    break;
                }
                if (bg.Image != null && Image(bg.Image) is { } ib)
                {
                    // The picture is cropped to the slide's aspect ratio and stretched over it.
                    // ImageDim is an alpha fraction, so 0.4 gives a black overlay with alpha 102.
                    var src = Cover(ib.Size, rect.Size);
                    dc.DrawImage(ib, src, rect);
                    if (bg.ImageDim > 0) dc.FillRectangle(new SolidColorBrush(Color.FromArgb((byte)(bg.ImageDim * 255), 0, 0, 0)), rect);
                }
                else dc.FillRectangle(TextLayouter.Brush(bg.Color.Resolve(theme)), rect);
                break;
            case FillKind.None:
                // FillKind.None ignores bg.Color and uses the theme's "bg" colour.
                dc.FillRectangle(TextLayouter.Brush(theme.Color("bg")), rect);
                break;
            default:
                dc.FillRectangle(TextLayouter.Brush(bg.Color.Resolve(theme)), rect);
                break;
        }
    }

    /// <summary>Quellausschnitt eines Bildes, der den Zielbereich füllt (object-fit: cover) — ohne Verzerrung.</summary>
    public static Rect Cover(Size img, Size target)
    {
        // Worked example: a 1000×500 image into an 800×600 target gives k = max(0.8, 1.2) = 1.2,
        // so w = 666.67 and h = 500. The source rect starts at x = 166.67, y = 0, which trims the
        // sides evenly.
        var k = Math.Max(target.Width / img.Width, target.Height / img.Height);
        var w = target.Width / k;
        var h = target.Height / k;
        return new Rect((img.Width - w) / 2, (img.Height - h) / 2, w, h);
    }

    public static IBrush Gradient(Background bg, DesignTheme theme)
    {
        // The direction vector has length 0.5, so start and end lie on a circle around the box
        // centre in relative units. Angle 0 runs left to right (0,0.5)→(1,0.5), and 90 runs top to
        // bottom because y grows downward.
        var rad = bg.Angle * Math.PI / 180.0;
        var dx = Math.Cos(rad) / 2; var dy = Math.Sin(rad) / 2;
        var b = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.5 - dx, 0.5 - dy, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.5 + dx, 0.5 + dy, RelativeUnit.Relative)
        };
        b.GradientStops.Add(new GradientStop(Avalonia.Media.Color.FromUInt32(bg.Color.Resolve(theme)), 0));
        b.GradientStops.Add(new GradientStop(Avalonia.Media.Color.FromUInt32(bg.Color2.Resolve(theme)), 1));
        return b;
    }

    /// <summary>
    /// Any kind other than Solid or Gradient yields null, so a shape of that kind has no interior
    /// brush.
    /// </summary>
    public static IBrush? Fill(Background f, DesignTheme theme) =>
        f.Kind switch
        {
            FillKind.Solid => TextLayouter.Brush(f.Color.Resolve(theme)),
            FillKind.Gradient => Gradient(f, theme),
            _ => null
        };

    /// <summary>Element-Matrix wie im Canvas-Overlay: Rotation um den Mittelpunkt.</summary>
    public static Matrix Transform(Element e)
    {
        // Avalonia multiplies row vectors, so the left-most matrix applies first: the centre moves
        // to the origin, the element rotates by degrees, the centre moves back, and then the
        // element is placed at X,Y. Rotations of 0.01° or less are ignored.
        var m = Matrix.CreateTranslation(e.X, e.Y);
        if (Math.Abs(e.Rotation) > 0.01)
        {
            var c = e.W / 2; var h = e.H / 2;
            m = Matrix.CreateTranslation(-c, -h)
              * Matrix.CreateRotation(e.Rotation * Math.PI / 180)
              * Matrix.CreateTranslation(c, h) * m;
        }
        return m;
    }

    public static void DrawElement(DrawingContext dc, Presentation p, Element e, SlideRenderOptions opts, ElementState? st = null)
    {
        // Eingang (Zoom/Aufziehen) um den Mittelpunkt des Elements — wirkt gem. PPTX als Vorgang.
        var m = Transform(e);
        if (st is { } anim)
        {
            // The scale runs about the element centre. The animation offset is applied before the
            // element matrix, so it is in the element's local and possibly rotated space.
            var c = e.W / 2; var h = e.H / 2;
            m = Matrix.CreateTranslation(-c, -h) * Matrix.CreateScale(anim.Scale, anim.Scale)
              * Matrix.CreateTranslation(c + anim.OffsetX, h + anim.OffsetY) * m;
        }
        using var t = dc.PushTransform(m);
        // Element and animation opacity multiply, so 0.8 × 0.5 draws at 0.4.
        using var op = dc.PushOpacity(Math.Clamp(e.Opacity * (st?.Opacity ?? 1), 0, 1));
        using IDisposable? clip = st is { Reveal: < 1 } a
            ? dc.PushClip(new Rect(0, 0, Math.Max(0, e.W * a.Reveal), Math.Abs(e.H) + 4))
            : null;
        // Element types not listed here draw nothing, though the transform and opacity were still
        // pushed.
        switch (e)
        {
            case ShapeElement s: DrawShape(dc, p, s, opts); break;
            case ImageElement i: DrawImage(dc, p, i); break;
            case TableElement tb: DrawTable(dc, p, tb); break;
            case ChartElement c: ChartRenderer.Draw(dc, p.Theme, c); break;
        }
    }

    public static LaidText LayoutText(ShapeElement s, DesignTheme theme, bool showPrompt)
    {
        var area = ShapeGeometry.TextArea(s.Shape, s.W, s.H);
        // The fill is handed to the layouter for text contrast. A gradient counts as the 50 % mix
        // of its two colours.
        uint? fill = s.Fill.Kind switch
        {
            FillKind.Solid => s.Fill.Color.Resolve(theme),
            FillKind.Gradient => PptxWriter.Mix(s.Fill.Color.Resolve(theme), s.Fill.Color2.Resolve(theme), 0.5),
            _ => null
        };
        var key = Key(s, theme, showPrompt);
        // A hit needs the same element instance and an identical key string, and it returns the
        // same LaidText object that was returned before.
        if (TextCache.TryGetValue(s, out var prev) && prev.Item1 == key) return prev.Item2;
        var laid = TextLayouter.Layout(s.Text, area, theme, fill, showPrompt, Layouts.Prompt(s.Placeholder));
        // AddOrUpdate replaces any stale entry for this element, so each shape holds at most one
        // layout.
        TextCache.AddOrUpdate(s, Tuple.Create(key, laid));
        return laid;
    }

    static readonly ConditionalWeakTable<ShapeElement, Tuple<string, LaidText>> TextCache = [];

    /// <summary>Alles, was das Textlayout beeinflusst — Form, Text, Format, Theme, Fill-Kontrast.</summary>
    static string Key(ShapeElement s, DesignTheme theme, bool prompt)
    {
        var sb = new System.Text.StringBuilder();
        // The '¶' and '|' markers separate paragraphs and runs, so moving text across a run
        // boundary changes the key even when the concatenated text stays the same.
        sb.Append(s.W.ToString(CultureInfo.InvariantCulture)).Append('x').Append(s.H.ToString(CultureInfo.InvariantCulture))
          .Append(s.Shape).Append(prompt).Append(theme.Name).Append(theme.HeadingFont).Append(theme.BodyFont)
          .Append(theme.Color("text")).Append(theme.Color("accent1")).Append(s.Fill.Kind).Append(s.Fill.Color).Append(s.Fill.Color2)
          .Append(s.Text.Anchor).Append(s.Text.ShrinkToFit).Append(s.Text.Heading)
          .Append(s.Text.InsetLeft).Append(s.Text.InsetTop).Append(s.Text.InsetRight).Append(s.Text.InsetBottom);
        foreach (var para in s.Text.Paragraphs)
        {
            sb.Append('¶').Append(para.Align).Append(para.Level).Append(para.Bullet).Append(para.LineSpacing)
              .Append(para.SpaceAfter).Append(para.SpaceBefore);
            foreach (var r in para.Runs)
                sb.Append('|').Append(r.Text).Append(r.Font).Append(r.Size).Append(r.Bold).Append(r.Italic).Append(r.Underline)
                  .Append(r.Strike).Append(r.Color).Append(r.Highlight).Append(r.Link);
        }
        return sb.ToString();
    }

    /// <summary>Cache leeren, wenn sich ein Element ändert.</summary>
    public static void InvalidateText(ShapeElement s) => TextCache.Remove(s);

    static void DrawShape(DrawingContext dc, Presentation p, ShapeElement s, SlideRenderOptions opts)
    {
        var theme = p.Theme;
        // A line runs from the local origin to (W,H), so a negative W or H makes it point left or
        // up. Its colour defaults to the theme "text" colour, and only ShapeKind.Arrow gets a head
        // at the end point.
        if (s.IsLine)
        {
            var col = (s.LineColor ?? ColorRef.Theme("text")).Resolve(theme);
            var pen = new Pen(TextLayouter.Brush(col), s.LineWidth, Dash(s.Dash), PenLineCap.Round);
            var a = new Point(0, 0); var b = new Point(s.W, s.H);
            dc.DrawLine(pen, a, b);
            if (s.Shape == ShapeKind.Arrow) DrawArrowHead(dc, a, b, col, s.LineWidth);
            return;
        }
        var geom = ShapeGeometry.Build(s.Shape, s.W, s.H, s.Corner);
        var brush = Fill(s.Fill, theme);
        var outline = s.LineColor is { } lc
            ? new Pen(TextLayouter.Brush(lc.Resolve(theme)), s.LineWidth, Dash(s.Dash), PenLineCap.Flat, PenLineJoin.Round)
            : null;
        // The shadow is only drawn when the shape has a fill or outline, and it is painted first
        // so it sits underneath.
        if (s.Shadow && (brush != null || outline != null)) DrawShadow(dc, geom);
        if (brush != null || outline != null) dc.DrawGeometry(brush, outline, geom);
        var ph = opts.ShowPlaceholders && s.Placeholder.Length > 0 && s.Text.IsEmpty;
        // The hint outline keeps text2's RGB and forces alpha to 0x90, because & binds tighter
        // than |. It appears only on shapes with neither fill nor outline.
        if (ph && brush == null && outline == null)
        {
            // Platzhalterumriss — nur bei eingeblendeten Platzhaltern
            dc.DrawRectangle(null, new Pen(TextLayouter.Brush(theme.Color("text2") & 0xFFFFFFu | 0x90000000u), 1.5, new DashStyle(new double[] { 4, 4 }, 0)), new Rect(0, 0, s.W, s.H), 6, 6);
        }
        // The theme's title accent bar is only drawn for unfilled title placeholders that have
        // text. Layout uses showPrompt false, which matches the text-drawing call below because ph
        // is false when text exists, so that second call is a cache hit.
        if (s.Placeholder == "title" && theme.TitleAccentLine && !s.Text.IsEmpty && brush == null)
        {
            var laid = LayoutText(s, theme, false);
            var last = laid.Paragraphs.LastOrDefault();
            if (last != null)
            {
                // The bar sits 6 units under the last paragraph, clamped to H − 2. For example, Y
                // 40 with height 30 gives 76, but 68 in a 70-high box. Only the first paragraph's
                // alignment decides between a centred bar (W/2 − 60 for a 120 bar) and the text
                // area's left edge.
                var ly = Math.Min(s.H - 2, last.Y + last.Height + 6);
                var barX = s.Text.Paragraphs[0].Align == HAlign.Center ? s.W / 2 - 60 : laid.Area.X;
                var grad = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative)
                };
                grad.GradientStops.Add(new(Avalonia.Media.Color.FromUInt32(theme.Color("accent1")), 0));
                grad.GradientStops.Add(new(Avalonia.Media.Color.FromUInt32(theme.Color("accent2")), .55));
                grad.GradientStops.Add(new(Avalonia.Media.Color.FromUInt32(theme.Color("accent3")), 1));
                dc.FillRectangle(grad, new Rect(barX, ly, 120, 4), 2);
            }
        }
        // The shape body is already drawn at this point; SkipText only suppresses the text of the
        // matching element.
        if (opts.SkipText == s.Id) return;
        if (s.Placeholder == "picture" && s.Text.IsEmpty && !opts.ShowPlaceholders) return;
        if (!s.Text.IsEmpty || ph)
        {
            var laid = LayoutText(s, theme, ph);
            // Text may overhang the box by 2 units on each side before being clipped.
            using var clip = dc.PushClip(new Rect(-2, -2, s.W + 4, s.H + 4));
            laid.Draw(dc);
        }
    }

    /// <summary>
    /// Solid and any other value return null, which gives a continuous stroke.
    /// </summary>
    static IDashStyle? Dash(LineDash d) => d switch
    {
        LineDash.Dash => new DashStyle(new double[] { 4, 3 }, 0),
        LineDash.Dot => new DashStyle(new double[] { 1, 2 }, 0),
        _ => null
    };

    static void DrawArrowHead(DrawingContext dc, Point a, Point b, uint color, double width)
    {
        var dir = b - a;
        var len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
        // Lines shorter than 1 unit get no head, which also keeps the division below away from
        // zero.
        if (len < 1) return;
        var u = new Vector(dir.X / len, dir.Y / len);
        // The head length is max(10, 4 × width), with base corners half that length to each side.
        // For example, width 5 gives a head 20 long and 20 wide with its tip on the end point.
        var hl = Math.Max(10, width * 4);
        var perp = new Vector(-u.Y, u.X);
        var p1 = b - u * hl + perp * hl * 0.5;
        var p2 = b - u * hl - perp * hl * 0.5;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(b, true); ctx.LineTo(p1); ctx.LineTo(p2); ctx.EndFigure(true);
        }
        dc.DrawGeometry(TextLayouter.Brush(color), null, g);
    }

    /// <summary>Weiches Schlagschatten-Imitat: mehrfach versetzt in Halbtransparenz (statt teurem Blur).</summary>
    static void DrawShadow(DrawingContext dc, Geometry geom)
    {
        // Four copies are drawn, farthest first: offsets (6.4,9.6) down to (1.6,2.4) with alpha
        // 10, 14, 18 and 22. The overlaps darken toward the shape.
        for (int i = 4; i >= 1; i--)
        {
            using var t = dc.PushTransform(Matrix.CreateTranslation(i * 1.6, i * 2.4));
            dc.DrawGeometry(new SolidColorBrush(Avalonia.Media.Color.FromArgb((byte)(26 - i * 4), 0, 0, 0)), null, geom);
        }
    }

    static void DrawImage(DrawingContext dc, Presentation p, ImageElement img)
    {
        var rect = new Rect(0, 0, img.W, img.H);
        var bmp = Image(img.Data);
        // Schatten VOR dem Bild zeichnen, sonst deckt der fast transparente Kernbereich das Bild ab.
        if (img.Shadow) DrawShadow(dc, new RectangleGeometry(rect, img.CornerRadius, img.CornerRadius));
        // A bitmap that cannot be decoded is replaced by a dashed grey box labelled with the
        // upper-cased format name.
        if (bmp == null)
        {
            dc.DrawRectangle(new SolidColorBrush(Avalonia.Media.Color.FromArgb(48, 128, 128, 128)),
                new Pen(Brushes.Gray, 1, new DashStyle(new double[] { 4, 4 }, 0)), rect, 6, 6);
            var ft = new Avalonia.Media.TextFormatting.TextLayout(img.Format.ToUpperInvariant() + "-Bild",
                Fonts.Typeface(null, false, false), 14, Brushes.Gray);
            ft.Draw(dc, new Point(img.W / 2 - ft.Width / 2, img.H / 2 - ft.Height / 2));
            return;
        }
        var size = bmp.Size;
        // Crop values are fractions of the bitmap size. For example, 1000 px wide with CropLeft
        // 0.1 and CropRight 0.2 gives a source x of 100 and a width of 700. Max(1) keeps a
        // one-pixel source when crops add up to 1 or more.
        var src = new Rect(size.Width * img.CropLeft, size.Height * img.CropTop,
            Math.Max(1, size.Width * (1 - img.CropLeft - img.CropRight)),
            Math.Max(1, size.Height * (1 - img.CropTop - img.CropBottom)));
        if (img.CornerRadius > 0)
        {
            // The clip radius is capped at half the shorter side, so it cannot exceed a pill
            // shape.
            using var clip = dc.PushClip(new RoundedRect(rect, Math.Min(img.CornerRadius, Math.Min(img.W, img.H) / 2)));
            dc.DrawImage(bmp, src, rect);
        }
        else dc.DrawImage(bmp, src, rect);
        // Deflating by half the pen width keeps the border stroke inside the image bounds.
        if (img.BorderColor is { } bc && img.BorderWidth > 0)
            dc.DrawRectangle(null, new Pen(TextLayouter.Brush(bc.Resolve(p.Theme)), img.BorderWidth),
                rect.Deflate(img.BorderWidth / 2), img.CornerRadius, img.CornerRadius);
    }

    /// <summary>
    /// Spaltenbreiten, Zeilenhöhen und Zellen-Layouts einer Tabelle — Zeilen wachsen mit ihrem Inhalt.
    /// </summary>
    public static (double[] Rows, double[] Cols, LaidText[,] Cells) LayoutTable(TableElement t, DesignTheme theme)
    {
        int R = t.Rows, C = t.Columns;
        var cols = new double[C];
        // Column widths are weights when their count matches the column count, and equal
        // otherwise. For example, W 600 with [1,2,3] gives 100, 200 and 300. The 1e-4 floor avoids
        // dividing by zero.
        double sum = t.ColumnWidths.Count == C ? t.ColumnWidths.Sum() : C;
        for (int c = 0; c < C; c++)
            cols[c] = t.W * (t.ColumnWidths.Count == C ? t.ColumnWidths[c] : 1) / Math.Max(1e-4, sum);
        var cells = new LaidText[R, C];
        var rows = new double[R];
        // Each row gets at least its even share of H, so content can make the total table taller
        // than H but never shorter.
        double minRowHeight = t.H / Math.Max(1, R);
        uint accent = t.Accent.Resolve(theme);
        for (int r = 0; r < R; r++)
        {
            double h = 0;
            for (int c = 0; c < C; c++)
            {
                // Each cell's text is cloned before forcing insets, top anchoring and no
                // shrinking, so the model's cells are left unchanged. Cells must cover every row
                // and column index.
                var body = t.Cells[r][c].Clone();
                body.InsetLeft = body.InsetRight = 10; body.InsetTop = body.InsetBottom = 6;
                body.ShrinkToFit = false; body.Anchor = VAnchor.Top;
                foreach (var run in body.Paragraphs.SelectMany(pp => pp.Runs))
                {
                    // Runs of size 0 or exactly 18 take the table's FontSize, and header-row runs
                    // become bold.
                    if (run.Size <= 0 || Math.Abs(run.Size - 18) < .01) run.Size = t.FontSize;
                    if (r == 0 && t.HeaderRow) run.Bold = true;
                }
                uint? hc = r == 0 && t.HeaderRow ? accent : null;
                // The layout height of 1000 leaves room to measure full content. The header accent
                // is passed as the fill for text contrast.
                var laid = TextLayouter.Layout(body, new Rect(0, 0, cols[c], 1000), theme, hc, false, "");
                cells[r, c] = laid;
                h = Math.Max(h, laid.ContentHeight + 12);
            }
            rows[r] = Math.Max(minRowHeight, h);
        }
        return (rows, cols, cells);
    }

    static void DrawTable(DrawingContext dc, Presentation p, TableElement t)
    {
        var theme = p.Theme;
        // A table with no rows or columns draws nothing, not even a border.
        if (t.Rows == 0 || t.Columns == 0) return;
        var (rows, cols, cells) = LayoutTable(t, theme);
        uint accent = t.Accent.Resolve(theme);
        uint band = PptxWriter.Mix(theme.Color("surface"), theme.Color("bg"), .3);
        var border = new Pen(TextLayouter.Brush(PptxWriter.Mix(theme.Color("text2"), theme.Color("bg"), .6)), 1);
        double y = 0;
        for (int r = 0; r < t.Rows; r++)
        {
            double x = 0;
            for (int c = 0; c < t.Columns; c++)
            {
                var cell = new Rect(x, y, cols[c], rows[r]);
                // With a header, even rows from 2 on are banded; without one, odd rows are. For
                // example, header rows give bands on 2 and 4, and plain tables on 1 and 3.
                uint? fill = r == 0 && t.HeaderRow ? accent
                    : t.Banded && r % 2 == (t.HeaderRow ? 0 : 1) ? band : null;
                if (fill != null) dc.FillRectangle(TextLayouter.Brush(fill.Value), cell);
                dc.DrawRectangle(null, border, cell);
                var laid = cells[r, c];
                // The 12 matches the padding added in LayoutTable, so the tallest cell starts at
                // the row top. A 60-high row with 28 of content is offset by 10.
                double ty = y + (rows[r] - laid.ContentHeight - 12) / 2; // vertikal zentriert
                // This transform is disposed at the end of each column iteration, so cell offsets
                // do not accumulate.
                using var cellTransform = dc.PushTransform(Matrix.CreateTranslation(x, ty));
                laid.Draw(dc);
                x += cols[c];
            }
            y += rows[r];
        }
    }
}
