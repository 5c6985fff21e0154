/*
 * Renders slides and charts off-screen for export: single slides or charts to PNG through a
 * RenderTargetBitmap, and whole presentations to PDF through a Skia PDF document. Each path builds
 * an Avalonia control tree that is not attached to a window, runs Measure and Arrange by hand,
 * then renders it. For PDF, RenderScaled shrinks the 96-dpi layout by 0.75 into PDF points. Pages
 * hold either one slide at slide size, or several slides per A4 page with notes or note lines.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Skia.Helpers;
using SkiaSharp;
using SlideBeam.Core.Model;
using SlideBeam.App.Render;

namespace SlideBeam.App.Services;

public static class Export
{
    public static byte[] Png(Presentation p, Slide s, int width)
    {
        // Scale maps slide units to pixels, and the dpi rises by the same factor so the control
        // still lays out in slide units. Example: width 1920 for a slide 960 wide gives scale 2,
        // 192 dpi and twice the slide height, rounded.
        var scale = width / p.Width;
        using var bmp = new RenderTargetBitmap(new PixelSize(width, (int)Math.Round(p.Height * scale)),
            new Avalonia.Vector(96 * scale, 96 * scale));
        var v = new SlideVisual(p, s);
        // Layout runs by hand because the control is not in a visual tree. It is laid out at slide
        // size and enlarged only through the bitmap dpi.
        v.Measure(new Size(p.Width, p.Height));
        v.Arrange(new Rect(0, 0, p.Width, p.Height));
        bmp.Render(v);
        using var ms = new MemoryStream();
        bmp.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Ein Diagramm als PNG (Diagramm-Dialog). Rendert in doppelter Auflösung (192 dpi),
    /// damit es in der App scharf bleibt.
    /// </summary>
    public static byte[] ChartPng(Presentation p, ChartElement c)
    {
        var slide = new Slide { Background = Background.Solid(ColorRef.Theme("bg")) };
        // Works on a clone moved to the origin with no rotation, so the chart fills its own
        // presentation and the caller's element stays untouched.
        var ch = (ChartElement)c.Clone();
        ch.X = ch.Y = 0; ch.Rotation = 0;
        // The temporary presentation is the chart's size, at least 10 units each way, and uses the
        // source theme.
        var pres = new Presentation
        {
            Width = Math.Max(10, c.W), Height = Math.Max(10, c.H),
            Theme = p.Theme, Slides = { slide }
        };
        slide.Background = new Background { Kind = FillKind.None }; // Folienhintergrund bleibt transparent
        slide.Elements.Add(ch);

        // Zoom 2 doubles both pixel size and dpi, so a 300×200 chart yields a 600×400 bitmap.
        const double zoom = 2;
        using var bmp = new RenderTargetBitmap(
            new PixelSize((int)(pres.Width * zoom), (int)(pres.Height * zoom)),
            new Avalonia.Vector(96 * zoom, 96 * zoom));
        var v = new ChartVisual(pres, ch);
        v.Measure(new Size(pres.Width, pres.Height));
        v.Arrange(new Rect(0, 0, pres.Width, pres.Height));
        bmp.Render(v);
        using var ms = new MemoryStream();
        bmp.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Draws only the chart with the presentation theme, without slide background or other
    /// elements.
    /// </summary>
    private sealed class ChartVisual : Control
    {
        private readonly Presentation _p;
        private readonly ChartElement _c;
        public ChartVisual(Presentation p, ChartElement c) { _p = p; _c = c; }
        public override void Render(DrawingContext dc) => ChartRenderer.Draw(dc, _p.Theme, _c);
    }

    /// <param name="perPage">1 = eine Folie je Seite in Foliengröße (Standard), 0 = eine je A4-Seite mit Notizen darunter,
    /// 3 = drei je A4-Seite mit Notizlinien, sonst so viele je A4-Seite (ab sechs zweispaltig).</param>
    public static async Task<byte[]> PdfAsync(Presentation p, int perPage = 1, bool includeHidden = false)
    {
        // Hidden slides are left out unless includeHidden is set.
        var slides = p.Slides.Where(s => includeHidden || !s.Hidden).ToList();
        using var ms = new MemoryStream();
        var meta = new SKDocumentPdfMetadata
        {
            Title = p.Title,
            Author = p.Author,
            Creator = "SlideBeam",
            Producer = "SlideBeam (GalvoVel)",
            Creation = DateTime.Now,
            Modified = DateTime.Now
        };
        // The PDF is written into the memory stream and is only complete after doc.Close below.
        using var doc = SKDocument.CreatePdf(ms, meta);
        if (perPage == 1)
        {
            foreach (var s in slides)
            {
                // 0.75 converts 96-dpi units to 72-dpi PDF points, so a 960×540 slide gives a
                // 720×405 point page.
                var w = p.Width * 0.75;
                var h = p.Height * 0.75;
                var canvas = doc.BeginPage((float)w, (float)h);
                await RenderScaled(canvas, new SlideVisual(p, s), p.Width, p.Height, 0.75);
                doc.EndPage();
            }
        }
        else
        {
            // A4 hochkant: eine Folie mit Notizen | drei mit Notizlinien | mehrere je Seite, alle Folien.
            var per = perPage == 0 ? 1 : perPage;
            // A4 portrait in points. The layout canvas below is the same page at 96 dpi, since
            // 793.7 × 0.75 = 595.275 and 1122.5 × 0.75 = 841.875.
            const float pw = 595.275f, ph = 841.875f;
            // per is the number of slides on each page, with mode 0 counting as one.
            for (var i = 0; i < slides.Count; i += per)
            {
                var canvas = doc.BeginPage(pw, ph);
                var page = new Canvas { Width = 793.7, Height = 1122.5, Background = Brushes.White };
                const double margin = 60, gap = 26;
                // Six or more slides per page use two columns, and the row count rounds up.
                // Example: per 6 gives 2 columns, 3 rows, cell width (793.7 − 120 − 26) / 2 =
                // 323.85 and cell height (1122.5 − 120 − 52) / 3 ≈ 316.83.
                var cols = per >= 6 ? 2 : 1;
                var rows = (per + cols - 1) / cols;
                var cellW = (793.7 - 2 * margin - (cols - 1) * gap) / cols;
                // Mode 0 fixes the cell at 449 units high, leaving the lower part of the page for
                // notes.
                var cellH = perPage == 0 ? 449 : (1122.5 - 2 * margin - (rows - 1) * gap) / rows;
                for (var k = 0; k < per && i + k < slides.Count; k++)
                {
                    var slide = slides[i + k];
                    var col = k % cols;
                    var row = k / cols;
                    // Scale fits the slide into its cell. In mode 3 the slide may take only 48% of
                    // the cell width, so a 960×540 slide in a 673.7-wide cell gets min(323.38/960,
                    // 316.83/540) ≈ 0.337.
                    var scale = Math.Min((perPage == 3 ? cellW * 0.48 : cellW) / p.Width, cellH / p.Height);
                    var wSlide = p.Width * scale;
                    var hSlide = p.Height * scale;
                    var thumb = new LayoutTransformControl
                    {
                        Child = new SlideVisual(p, slide),
                        LayoutTransform = new ScaleTransform(scale, scale)
                    };
                    var holder = new Border
                    {
                        Child = thumb,
                        BorderBrush = new SolidColorBrush(Color.Parse("#C9D1DE")),
                        BorderThickness = new Thickness(1)
                    };
                    Canvas.SetLeft(holder, margin + col * (cellW + gap));
                    Canvas.SetTop(holder, margin + row * (cellH + gap));
                    page.Children.Add(holder);
                    // The label shows the slide's position in the full presentation, so numbers
                    // match the editor even when hidden slides are skipped. It sits 4 units below
                    // the scaled slide.
                    var label = new TextBlock
                    {
                        Text = (p.Slides.IndexOf(slide) + 1).ToString(),
                        FontSize = 10,
                        Foreground = new SolidColorBrush(Color.Parse("#7A859A"))
                    };
                    Canvas.SetLeft(label, margin + col * (cellW + gap));
                    Canvas.SetTop(label, margin + row * (cellH + gap) + hSlide + 4);
                    page.Children.Add(label);
                    if (perPage == 3 || perPage == 0)
                    {
                        // Notizlinien rechts (sechs Zeilen) bzw. Notiztext darunter.
                        var nLeft = perPage == 0 ? margin : margin + wSlide + 24;
                        // In mode 0 the notes sit 30 units below the slide across the full content
                        // width. In mode 3 the lines start 24 units right of the slide, aligned
                        // with its row.
                        var nTop = perPage == 0 ? margin + hSlide + 30 : margin + row * (cellH + gap);
                        var nWidth = perPage == 0 ? (793.7 - 2 * margin) : 793.7 - margin - nLeft;
                        if (perPage == 0)
                        {
                            var notes = new TextBlock
                            {
                                Text = slide.Notes,
                                Width = nWidth,
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                FontSize = 14,
                                LineHeight = 21,
                                Foreground = new SolidColorBrush(Color.Parse("#1B2333"))
                            };
                            Canvas.SetLeft(notes, nLeft);
                            Canvas.SetTop(notes, nTop);
                            page.Children.Add(notes);
                        }
                        else
                        {
                            const int lines = 6;
                            for (var line = 0; line < lines; line++)
                            {
                                var h = new Border
                                {
                                    Width = nWidth,
                                    Height = 1,
                                    Background = new SolidColorBrush(Color.Parse("#C9D1DE"))
                                };
                                Canvas.SetLeft(h, nLeft);
                                // Six lines spread down the slide height, starting 18 units below
                                // the row top; the last lies at 18 + 5 × (hSlide − 18) / 6.
                                Canvas.SetTop(h, nTop + 18 + line * (hSlide - 18) / lines);
                                page.Children.Add(h);
                            }
                        }
                    }
                }
                // The whole A4 canvas is drawn at 0.75, mapping 793.7 units onto 595.275 points.
                await RenderScaled(canvas, page, 793.7, 1122.5, 0.75);
                doc.EndPage();
            }
        }
        // Close finishes the PDF, so reading the stream before it would give an incomplete file.
        doc.Close();
        return ms.ToArray();
    }

    /// <summary>
    /// Wraps content in a scale transform, lays it out at the scaled size and draws it onto the
    /// Skia canvas at 96 dpi. Save and Restore keep each call's canvas state from leaking into
    /// later drawing.
    /// </summary>
    private static async Task RenderScaled(SKCanvas canvas, Control content, double w, double h, double scale)
    {
        var transform = new LayoutTransformControl
        {
            Child = content,
            LayoutTransform = new ScaleTransform(scale, scale)
        };
        var size = new Size(w * scale, h * scale);
        transform.Measure(size);
        transform.Arrange(new Rect(size));
        canvas.Save();
        await DrawingContextHelper.RenderAsync(canvas, transform, new Rect(size), new Avalonia.Vector(96, 96));
        canvas.Restore();
    }
}
