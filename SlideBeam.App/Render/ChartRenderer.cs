/*
 * Draws a chart element with Avalonia drawing calls in its own local coordinates. Draw sizes the
 * fonts from the element's size and places an optional centered title at the top and an optional
 * legend row at the bottom. It passes the space left over to Pie for pie and donut charts, and to
 * Axes for every other kind. Axes works out a rounded value scale with NiceStep, draws gridlines
 * and labels, then draws lines or grouped bars. Series colors cycle through the theme's six accent
 * colors, both in the legend and in the chart itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using SlideBeam.Core.Model;

namespace SlideBeam.App.Render;

/// <summary>Native chart rendering for <see cref="ChartElement"/>: bar, horizontal bar, line, pie, donut
/// with axes, gridlines, category labels, legend and optional value labels. Works on any DrawingContext.
/// Colors are the deck theme's accents.</summary>
public static class ChartRenderer
{
    /// <summary>
    /// Cycles through theme colors accent1 to accent6, so series index 6 reuses accent1.
    /// </summary>
    private static uint SeriesColor(DesignTheme t, int i) => t.Color("accent" + (i % 6 + 1));

    /// <summary>
    /// Builds a single text line with no wrapping; text wider than maxWidth is cut off with an
    /// ellipsis.
    /// </summary>
    private static TextLayout Label(string text, double size, uint color, bool bold = false, double maxWidth = double.PositiveInfinity,
        TextAlignment align = TextAlignment.Left)
        => new(text, Fonts.Typeface(null, bold), size, TextLayouter.Brush(color), align, TextWrapping.NoWrap,
            TextTrimming.CharacterEllipsis, null, FlowDirection.LeftToRight, maxWidth, double.PositiveInfinity, double.NaN, 0, 0);

    /// <summary>
    /// Values within 0.001 of a whole number print without decimals, all others with one decimal,
    /// using German separators: 1234.0 gives "1.234" and 1234.56 gives "1.234,6".
    /// </summary>
    public static string Format(double v)
        => Math.Abs(v - Math.Round(v)) < 0.001 ? Math.Round(v).ToString("N0", CultureInfo.GetCultureInfo("de-DE")) : v.ToString("N1", CultureInfo.GetCultureInfo("de-DE"));

    /// <summary>Draws a chart inside the element's bounds (local coordinates).</summary>
    public static void Draw(DrawingContext dc, DesignTheme t, ChartElement c)
    {
        double W = c.W, H = c.H;
        uint text = t.Color("text"), dim = t.Color("text2");
        // Font size is the smaller side divided by 22, kept between 10 and 22: a 440×330 chart
        // gets 15.
        double fs = Math.Clamp(Math.Min(W, H) / 22, 10, 22);
        double pad = 4;

        double top = pad;
        if (c.ChartTitle.Length > 0)
        {
            var title = Label(c.ChartTitle, fs * 1.35, text, true, W, TextAlignment.Center);
            title.Draw(dc, new Point(0, pad));
            // Everything below the title starts after its height plus a gap of 0.6 × fs.
            top += title.Height + fs * 0.6;
        }

        // Legend: one row of colored swatches + names at the bottom.
        double bottom = 0;
        if (c.ShowLegend && c.Series.Count > 0)
        {
            // Pie/donut have one value series; its legend entries are the category names (the slices).
            var names = c.Chart is ChartKind.Pie or ChartKind.Donut
                ? c.Categories : c.Series.Select(s => s.Name).ToList();
            double x = 0, rowH = fs * 1.6;
            var items = names.Select((n, i) => (n, i, lay: Label(n, fs, dim))).ToList();
            double total = items.Sum(it => it.lay.Width + fs * 2.2);
            // The legend row is centered; when it is wider than the chart it starts at the left
            // edge and runs past the right edge.
            x = Math.Max(0, (W - total) / 2);
            foreach (var (_, i, lay) in items)
            {
                // The swatch is an fs × 0.8 square; its text starts at fs × 1.1, and each entry
                // advances by its text width plus fs × 2.2, matching the total measured above.
                dc.FillRectangle(TextLayouter.Brush(SeriesColor(t, i)), new Rect(x, H - rowH + fs * 0.35, fs * 0.8, fs * 0.8), 2);
                lay.Draw(dc, new Point(x + fs * 1.1, H - rowH + fs * 0.15));
                x += lay.Width + fs * 2.2;
            }
            // The legend row's height plus a small gap is taken off the bottom of the plotting
            // area.
            bottom = rowH + fs * 0.4;
        }

        // The remaining area is never less than 10 high, even when the title and legend fill the
        // element.
        var area = new Rect(0, top, W, Math.Max(10, H - top - bottom));
        if (c.Chart is ChartKind.Pie or ChartKind.Donut) { Pie(dc, t, c, area, fs); return; }
        Axes(dc, t, c, area, fs);
    }

    private static void Axes(DrawingContext dc, DesignTheme t, ChartElement c, Rect area, double fs)
    {
        // With no values at all the list holds one 0, so Max and Min below cannot fail on an empty
        // sequence.
        var allValues = c.Series.SelectMany(s => s.Values).DefaultIfEmpty(0).ToList();
        // The scale always includes 0, so bars have a baseline even when every value is positive
        // or every value is negative.
        double max = Math.Max(0, allValues.Max()), min = Math.Min(0, allValues.Min());
        // When all values are equal (for example all zero), the range is widened to 1 so the
        // divisions by max − min below never divide by zero.
        if (max - min < 1e-9) max = min + 1;
        // Aims for about five gridline steps, then widens min and max to whole steps: values 0 to
        // 37 give a raw step of 7.4, rounded to 10, so the axis runs 0 to 40 in 4 steps.
        double step = NiceStep((max - min) / 5);
        max = Math.Ceiling(max / step) * step;
        min = Math.Floor(min / step) * step;

        uint dim = t.Color("text2");
        // Keeps the low 24 color bits of the dim text color and sets the top (alpha) byte to 0x40,
        // making the gridlines a faint version of that color.
        var gridPen = new Pen(TextLayouter.Brush((dim & 0xFFFFFFu) | 0x40000000), 1);
        // Only ChartKind.Bar is laid out with categories down the left side and values along the
        // bottom; the other axis kinds put categories along the bottom.
        bool horizontal = c.Chart == ChartKind.Bar;

        // Value-axis labels.
        double labelWidth = Enumerable.Range(0, (int)Math.Round((max - min) / step) + 1).Select(i => Label(Format(min + i * step), fs * 0.85, dim).Width).DefaultIfEmpty(20).Max() + 8;
        double catWidth = horizontal ? c.Categories.Select(s => Label(s, fs * 0.9, dim).Width).DefaultIfEmpty(20).Max() + 10 : 0;
        // The category label column takes at most 35% of the width. In the vertical layout, the
        // value labels take the left margin and fs × 2.2 is kept below the plot for category
        // labels.
        var plot = horizontal
            ? new Rect(area.X + Math.Min(catWidth, area.Width * 0.35), area.Y, area.Width - Math.Min(catWidth, area.Width * 0.35) - 8, area.Height - fs * 1.6)
            : new Rect(area.X + labelWidth, area.Y + fs * 0.5, area.Width - labelWidth - 4, area.Height - fs * 2.2);
        // Too little room to draw a meaningful plot, so nothing beyond the title and legend is
        // drawn.
        if (plot.Width < 10 || plot.Height < 10) return;

        // Grid + value labels.
        int steps = (int)Math.Round((max - min) / step);
        for (int i = 0; i <= steps; i++)
        {
            double v = min + i * step;
            var lab = Label(Format(v), fs * 0.85, dim);
            if (horizontal)
            {
                double x = plot.X + (v - min) / (max - min) * plot.Width;
                dc.DrawLine(gridPen, new Point(x, plot.Y), new Point(x, plot.Bottom));
                lab.Draw(dc, new Point(x - lab.Width / 2, plot.Bottom + 4));
            }
            else
            {
                double y = plot.Bottom - (v - min) / (max - min) * plot.Height;
                dc.DrawLine(gridPen, new Point(plot.X, y), new Point(plot.Right, y));
                lab.Draw(dc, new Point(plot.X - lab.Width - 6, y - lab.Height / 2));
            }
        }

        int cats = c.Categories.Count, nSeries = Math.Max(1, c.Series.Count);
        if (cats == 0) return;
        // Each category gets an equal slot along the category axis; line points and bar groups are
        // placed within their slot.
        double slot = (horizontal ? plot.Height : plot.Width) / cats;

        // Category labels on the category axis.
        for (int i = 0; i < cats; i++)
        {
            var lab = Label(c.Categories[i], fs * 0.9, dim, false, horizontal ? catWidth : slot - 4, horizontal ? TextAlignment.Right : TextAlignment.Center);
            if (horizontal)
                lab.Draw(dc, new Point(plot.X - catWidth, plot.Y + slot * i + slot / 2 - lab.Height / 2));
            else
                lab.Draw(dc, new Point(plot.X + slot * i + 2, plot.Bottom + 6));
        }

        // Value origin: where 0 sits on the value axis; bars grow from there.
        double zero = horizontal ? plot.X + (0 - min) / (max - min) * plot.Width : plot.Bottom - (0 - min) / (max - min) * plot.Height;

        if (c.Chart == ChartKind.Line)
        {
            for (int s = 0; s < c.Series.Count; s++)
            {
                var pen = new Pen(TextLayouter.Brush(SeriesColor(t, s)), Math.Max(2, fs * 0.2), null,
                    PenLineCap.Round, PenLineJoin.Round);
                // Values past the category count are ignored. Each point sits at the center of its
                // category's slot, at the height of its value on the scale.
                var pts = c.Series[s].Values.Take(cats).Select((v, i) => new Point(
                    plot.X + slot * i + slot / 2,
                    plot.Bottom - (v - min) / (max - min) * plot.Height)).ToList();
                // Segments are drawn before the markers, so the markers cover the joints.
                for (int i = 1; i < pts.Count; i++) dc.DrawLine(pen, pts[i - 1], pts[i]);
                foreach (var (pt, i) in pts.Select((p, i) => (p, i)))
                {
                    // Markers are circles filled with the background color and ringed with the
                    // series pen, giving hollow dots.
                    dc.DrawEllipse(TextLayouter.Brush(t.Color("bg")), pen, pt, fs * 0.3, fs * 0.3);
                    if (c.ShowValues)
                    {
                        var lab = Label(Format(c.Series[s].Values[i]), fs * 0.8, t.Color("text"));
                        lab.Draw(dc, new Point(pt.X - lab.Width / 2, pt.Y - lab.Height - fs * 0.4));
                    }
                }
            }
            return;
        }

        // Bars (vertical or horizontal), grouped per category.
        double groupFill = slot * 0.74, bar = groupFill / nSeries;
        // The bars of one category fill the middle 74% of its slot, leaving 13% on each side, and
        // the series share that width equally. With a 100-wide slot and 2 series, each bar gets
        // 37; series 1 starts at 13 + 37 = 50 and is drawn 34.04 wide.
        for (int s = 0; s < c.Series.Count; s++)
        {
            var brush = TextLayouter.Brush(SeriesColor(t, s));
            for (int i = 0; i < Math.Min(cats, c.Series[s].Values.Count); i++)
            {
                double v = c.Series[s].Values[i];
                Rect r;
                double offset = slot * i + slot * 0.13 + bar * s;
                if (horizontal)
                {
                    double xEnd = plot.X + (v - min) / (max - min) * plot.Width;
                    // Bars run from the zero line to the value, so negative values extend left of
                    // zero; Math.Min and Math.Abs keep the rectangle's width positive.
                    r = new Rect(Math.Min(zero, xEnd), plot.Y + offset, Math.Abs(xEnd - zero), bar * 0.92);
                }
                else
                {
                    double yEnd = plot.Bottom - (v - min) / (max - min) * plot.Height;
                    // Negative values hang below the zero line.
                    r = new Rect(plot.X + offset, Math.Min(zero, yEnd), bar * 0.92, Math.Abs(zero - yEnd));
                }
                // The corner radius is at most 4 and at most 15% of the bar width, so thin bars
                // stay nearly square.
                dc.FillRectangle(brush, r, (float)Math.Min(4, bar * 0.15));
                // Value labels are drawn only when the bar is wider than 1.2 × fs, so they are not
                // squeezed onto narrow bars.
                if (c.ShowValues && bar > fs * 1.2)
                {
                    var lab = Label(Format(v), fs * 0.8, t.Color("text"));
                    if (horizontal) lab.Draw(dc, new Point(r.Right + 4, r.Y + r.Height / 2 - lab.Height / 2));
                    else lab.Draw(dc, new Point(r.X + r.Width / 2 - lab.Width / 2, r.Y - lab.Height - 2));
                }
            }
        }
    }

    private static void Pie(DrawingContext dc, DesignTheme t, ChartElement c, Rect area, double fs)
    {
        // Only the first series is drawn; its values are the slices, one per category, in the same
        // color order as the legend.
        var series = c.Series.FirstOrDefault().Values ?? new List<double>();
        // Zero and negative values are left out of the total and skipped below, so they get no
        // slice.
        double total = series.Where(v => v > 0).Sum();
        if (total <= 0) return;
        // The radius fits the smaller side of the area, less a 4-unit margin.
        double r = Math.Min(area.Width, area.Height) / 2 - 4;
        var center = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        Point P(double deg, double radius) => new(center.X + radius * Math.Cos(deg * Math.PI / 180), center.Y + radius * Math.Sin(deg * Math.PI / 180));

        // Screen y points down, so −90° is the top of the circle and increasing angles move
        // clockwise.
        double angle = -90;
        // A donut's hole has 55% of the outer radius.
        double inner = c.Chart == ChartKind.Donut ? r * 0.55 : 0;
        for (int i = 0; i < series.Count; i++)
        {
            if (series[i] <= 0) continue;
            double sweep = series[i] / total * 360;
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                bool large = sweep > 180;
                // A slice of the whole circle cannot be drawn as one arc, because its start and
                // end points are the same. It is drawn as two arcs instead, stopping at 359.9° so
                // the end point differs from the start.
                if (sweep >= 359.99)
                {
                    ctx.BeginFigure(P(angle, r), true);
                    ctx.ArcTo(P(angle + 180, r), new Size(r, r), 0, false, SweepDirection.Clockwise);
                    ctx.ArcTo(P(angle + 359.9, r), new Size(r, r), 0, false, SweepDirection.Clockwise);
                    // A doughnut cuts its inner circle out, drawn the other way round.
                    if (inner > 0)
                    {
                        ctx.EndFigure(true);
                        ctx.BeginFigure(P(angle + 359.9, inner), true);
                        ctx.ArcTo(P(angle + 180, inner), new Size(inner, inner), 0, false, SweepDirection.CounterClockwise);
                        ctx.ArcTo(P(angle, inner), new Size(inner, inner), 0, false, SweepDirection.CounterClockwise);
                    }
                }
                else
                {
                    // A pie wedge starts at the center. A donut segment starts on the inner
                    // circle, goes out, follows the outer arc, comes back in, and returns along
                    // the inner arc counter-clockwise.
                    ctx.BeginFigure(inner > 0 ? P(angle, inner) : center, true);
                    ctx.LineTo(P(angle, r));
                    ctx.ArcTo(P(angle + sweep, r), new Size(r, r), 0, large, SweepDirection.Clockwise);
                    if (inner > 0)
                    {
                        ctx.LineTo(P(angle + sweep, inner));
                        ctx.ArcTo(P(angle, inner), new Size(inner, inner), 0, large, SweepDirection.CounterClockwise);
                    }
                }
                ctx.EndFigure(true);
            }
            // A 2-unit outline in the background color separates neighbouring slices.
            dc.DrawGeometry(TextLayouter.Brush(SeriesColor(t, i)), new Pen(TextLayouter.Brush(t.Color("bg")), 2), g);
            // Slices of 12° or less get no percentage label.
            if (c.ShowValues && sweep > 12)
            {
                // The label sits at the slice's middle angle: halfway across the ring for a donut,
                // at 62% of the radius for a pie.
                double mid = (angle + sweep / 2) * Math.PI / 180, lr = inner > 0 ? (r + inner) / 2 : r * 0.62;
                var pct = Label($"{series[i] / total * 100:0} %", fs * 0.9, TextLayouter.DefaultTextColor(t, SeriesColor(t, i)), true);
                pct.Draw(dc, new Point(center.X + lr * Math.Cos(mid) - pct.Width / 2, center.Y + lr * Math.Sin(mid) - pct.Height / 2));
            }
            angle += sweep;
        }
    }

    /// <summary>
    /// Rounds a raw step up to 1, 2, 2.5, 5 or 10 times a power of ten. For 340: e = 100 and f =
    /// 3.4, which rounds up to 5, giving 500. For 0.23: f = 2.3 rounds up to 2.5, giving 0.25. Zero
    /// or negative input returns 1.
    /// </summary>
    private static double NiceStep(double raw)
    {
        if (raw <= 0) return 1;
        double e = Math.Pow(10, Math.Floor(Math.Log10(raw))), f = raw / e;
        return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 2.5 ? 2.5 : f <= 5 ? 5 : 10) * e;
    }
}
