/*
 * Saves a deck covering every layout, element kind, text attribute and slide setting into the PPTX
 * and ODP formats, reads it back and checks what survives. Deck builds the presentation, RoundTrip
 * writes it to memory and opens it again, and AssertCommon checks what both formats must keep,
 * while each format's own test adds the values only that format holds. Further tests change a
 * saved PPTX package by hand to check how layout shapes and slide animations are matched, and
 * check that Open refuses files that are not presentations with a German message.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using SlideBeam.Core.Formats;
using SlideBeam.Core.Model;
using Xunit;

namespace SlideBeam.Tests;

/// <summary>
/// Tests that need no window, working on the model and file formats directly.
/// </summary>
public class FormatRoundTripTests
{
    /// <summary>
    /// Image bytes used for the image element and the image background, and returned by the save
    /// callback whenever an image is requested.
    /// </summary>
    static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==");
    const string Url = "https://example.org/a";
    /// <summary>
    /// Every shape kind except Line and Arrow, which are drawn on the slide before last with
    /// negative or zero extents.
    /// </summary>
    static readonly ShapeKind[] Kinds = Enum.GetValues<ShapeKind>().Where(k => k is not (ShapeKind.Line or ShapeKind.Arrow)).ToArray();

    /// <summary>One slide per layout key (the title slide filled in), then one slide holding every element kind.</summary>
    static Presentation Deck()
    {
        var p = new Presentation { Theme = DesignTheme.Klar(), Title = "Quartalsbericht" };
        // Layouts.All gives the layout keys in order, so the first slides match a freshly built
        // deck one by one.
        foreach (var (key, _) in Layouts.All) p.Slides.Add(Layouts.Create(key, p));
        // Gives the title placeholder its text; AssertCommon checks that the text and the layout's
        // styling come back.
        p.Slides[0].Elements[0].As<ShapeElement>().Text.Paragraphs[0].Runs[0].Text = "Hallo";

        var text = new ShapeElement { X = 40, Y = 40, W = 500, H = 300, Rotation = 30, Animation = AnimationKind.FlyLeft };
        text.Text.InsetLeft = 20;
        // The first paragraph has one run per character attribute; the other three cover each
        // bullet kind with alignment, level and spacing.
        text.Text.Paragraphs = [
            new() { Runs = [
                new() { Text = "Fett", Bold = true, Size = 20 },
                new() { Text = " kursiv", Italic = true, Color = ColorRef.Hex("#00AA00") },
                new() { Text = " Link", Underline = true, Link = Url },
                new() { Text = " durch", Strike = true, Highlight = ColorRef.Hex("#FFFF00") }] },
            new() { Runs = [new() { Text = "Punkt" }], Bullet = BulletKind.Bullet, Align = HAlign.Center, Level = 1, LineSpacing = 1.5, SpaceAfter = 12 },
            new() { Runs = [new() { Text = "Eins" }], Bullet = BulletKind.Number },
            new() { Runs = [new() { Text = "Erledigt" }], Bullet = BulletKind.Check, Align = HAlign.Right }];
        // Three rows and two columns, as AssertCommon checks after reading back.
        var table = TableElement.Create(3, 2, 600, 40, 400, 150);
        table.Link = Url; table.Animation = AnimationKind.Wipe; table.ColumnWidths = [0.7, 0.3];
        // Each cell gets its own text, e.g. "Z2S1" for row 2, column 1, so cells cannot change
        // places unnoticed.
        foreach (var (row, r) in table.Cells.Select((row, r) => (row, r)))
            foreach (var (cell, c) in row.Select((cell, c) => (cell, c))) cell.Paragraphs[0].Runs[0].Text = $"Z{r}S{c}";
        // Only this cell is coloured; the PPTX test checks that the cell next to it stays without
        // a colour.
        table.Cells[0][1].Paragraphs[0].Runs[0].Color = ColorRef.Hex("#FF0000");
        // Sample supplies two data series; AssertCommon checks the values of the second.
        var chart = ChartElement.Sample(600, 300, 300, 200);
        chart.Chart = ChartKind.Pie; chart.ChartTitle = "Umsatz"; chart.Link = Url; chart.Animation = AnimationKind.Zoom;
        // This slide is read back as the one before last; it also carries notes, hidden state, a
        // transition, an automatic advance and an image background.
        var s = new Slide
        {
            Notes = "Sprechernotiz\nZeile 2", Hidden = true, Transition = TransitionKind.Push, TransitionSeconds = 1, AdvanceAfter = 2.5,
            Background = new Background { Kind = FillKind.Image, Image = Png, ImageDim = 0.3 },
            Elements = [
                text, table, chart,
                new ImageElement { X = 10, Y = 400, W = 100, H = 80, Data = Png, CropLeft = 0.125, Link = Url, Animation = AnimationKind.FlyUp },
                new ShapeElement { Shape = ShapeKind.Line, X = 400, Y = 500, W = -200, H = 50, LineColor = ColorRef.Hex("#112233"), Dash = LineDash.Dash },
                new ShapeElement { Shape = ShapeKind.Arrow, X = 700, Y = 600, W = 0, H = -80, LineColor = ColorRef.Hex("#112233"), Dash = LineDash.Dot },
                new ShapeElement { X = 1150, Y = 670, W = 110, H = 36, Placeholder = "number", Text = TextBody.Plain("8", 14) },
            ],
        };
        p.Slides.Add(s);
        p.Slides.Add(new Slide
        {
            Background = Background.Gradient(ColorRef.Hex("#102030"), ColorRef.Hex("#405060"), 45), Transition = TransitionKind.Fade,
            Elements = Kinds.Select((k, i) => (Element)new ShapeElement
            {
                // Shapes are placed 50 units apart in a row; the eight-digit colour lets
                // AssertCommon compare all 32 bits, not just the 24 that Rgb keeps.
                Shape = k, X = 20 + i * 50, Y = 20, W = 40, H = 40, Fill = Background.Solid(ColorRef.Hex("#80336699")),
                LineColor = ColorRef.Hex("#000000"), Link = Url, Shadow = i == 0,
            }).ToList(),
        });
        return p;
    }

    /// <summary>
    /// Saves Deck into memory and opens the bytes again; the file name only supplies the extension
    /// that selects the reader.
    /// </summary>
    static (Presentation Back, byte[] File) RoundTrip(FileFormat f)
    {
        using var ms = new MemoryStream();
        PresentationFile.Save(ms, Deck(), f, _ => Png);
        var bytes = ms.ToArray();
        // The bytes are returned too, so the ODP test can look inside the saved package.
        return (PresentationFile.Open(new MemoryStream(bytes), f == FileFormat.Odp ? "x.odp" : "x.pptx"), bytes);
    }

    /// <summary>
    /// Resolves theme-relative colours against the presentation's theme and keeps the low 24 bits;
    /// a missing colour fails the test.
    /// </summary>
    static uint Rgb(ColorRef? c, Presentation p) => c!.Value.Resolve(p.Theme) & 0xFFFFFF;

    /// <summary>What both formats keep.</summary>
    static void AssertCommon(Presentation p)
    {
        Assert.Equal("Quartalsbericht", p.Title);
        // All the layout slides, plus the element slide and the shape slide.
        Assert.Equal(Layouts.All.Length + 2, p.Slides.Count);
        var fresh = Deck();
        // Each layout slide must come back with the same placeholders in the same order as a
        // freshly built deck.
        for (int i = 0; i < Layouts.All.Length; i++)
            Assert.Equal(fresh.Slides[i].Elements.Select(e => e.Placeholder), p.Slides[i].Elements.Select(e => e.Placeholder));
        // The title slide's title keeps its one styled paragraph.
        var title = p.Slides[0].Elements[0].As<ShapeElement>().Text;
        // Exactly one paragraph with exactly one run; any extra empty paragraph or split run fails
        // here.
        var tr = Assert.Single(Assert.Single(title.Paragraphs).Runs);
        Assert.True(title.Heading);
        // Deck set only the text; size 54, bold and centred come from the title layout and must
        // survive the file.
        Assert.Equal(("Hallo", 54.0, true, HAlign.Center), (tr.Text, tr.Size, tr.Bold, title.Paragraphs[0].Align));

        var s = p.Slides[^2];
        Assert.True(s.Hidden);
        Assert.Equal("Sprechernotiz\nZeile 2", s.Notes);
        Assert.Equal((TransitionKind.Push, 1.0, 2.5), (s.Transition, s.TransitionSeconds, s.AdvanceAfter));
        Assert.Equal(FillKind.Image, s.Background!.Kind);
        var text = s.Elements[0].As<ShapeElement>();
        // Rotation and position are compared with small tolerances, so rounding in the written
        // values does not fail the test.
        Assert.Equal(30, text.Rotation, 0.01);
        Assert.Equal(40, text.X, 0.1);
        var runs = text.Text.Paragraphs[0].Runs;
        Assert.Equal("Fett kursiv Link durch", text.Text.Paragraphs[0].Text);
        Assert.True(runs[0].Bold && runs[0].Size == 20 && runs[1].Italic && runs[2].Underline && runs[3].Strike);
        Assert.Equal(0x00AA00u, Rgb(runs[1].Color, p));
        Assert.Equal(Url, runs[2].Link);
        Assert.Equal(0xFFFF00u, Rgb(runs[3].Highlight, p));
        Assert.Equal(20, text.Text.InsetLeft, 0.1);
        var punkt = text.Text.Paragraphs[1];
        Assert.Equal((1, 1.5, 12.0), (punkt.Level, punkt.LineSpacing, punkt.SpaceAfter));
        Assert.Equal([BulletKind.None, BulletKind.Bullet, BulletKind.Number, BulletKind.Check], text.Text.Paragraphs.Select(x => x.Bullet));
        Assert.Equal([HAlign.Left, HAlign.Center, HAlign.Left, HAlign.Right], text.Text.Paragraphs.Select(x => x.Align));
        Assert.Equal(["Punkt", "Eins", "Erledigt"], text.Text.Paragraphs.Skip(1).Select(x => x.Text));

        var table = s.Elements[1].As<TableElement>();
        Assert.Equal((3, 2), (table.Rows, table.Columns));
        Assert.Equal("Z2S1", table.Cells[2][1].PlainText);
        // Deck sets no cell size, so every run reading back as 16 shows the table's default size
        // is written out.
        Assert.All(table.Cells.SelectMany(r => r).SelectMany(c => c.Paragraphs[0].Runs), r => Assert.Equal(16, r.Size));
        Assert.Equal(0xFF0000u, Rgb(table.Cells[0][1].Paragraphs[0].Runs[0].Color, p));
        Assert.Equal(0.7, table.ColumnWidths[0], 0.001);
        var chart = s.Elements[2].As<ChartElement>();
        Assert.Equal((ChartKind.Pie, "Umsatz", 2), (chart.Chart, chart.ChartTitle, chart.Series.Count));
        Assert.Equal([48.0, 63, 72, 86], chart.Series[1].Values);
        Assert.Equal(Png, s.Elements[3].As<ImageElement>().Data);
        Assert.Equal(0.125, s.Elements[3].As<ImageElement>().CropLeft, 0.001);
        var line = s.Elements[4].As<ShapeElement>();
        // Each value is rounded, so a read-back width near -200 still counts as -200 and its sign
        // is kept.
        Assert.Equal((ShapeKind.Line, 400.0, 500.0, -200.0, 50.0, LineDash.Dash), (line.Shape, Math.Round(line.X), Math.Round(line.Y), Math.Round(line.W), Math.Round(line.H), line.Dash));
        Assert.Equal(0x112233u, Rgb(line.LineColor, p));
        var arrow = s.Elements[5].As<ShapeElement>();
        Assert.Equal((ShapeKind.Arrow, 0.0, -80.0, LineDash.Dot), (arrow.Shape, Math.Round(arrow.W), Math.Round(arrow.H), arrow.Dash));
        Assert.Equal("number", s.Elements[6].Placeholder);

        var shapes = p.Slides[^1];
        // The shape kinds must come back in the same order, none replaced by another kind.
        Assert.Equal(Kinds, shapes.Elements.Select(e => e.As<ShapeElement>().Shape));
        var first = shapes.Elements[0].As<ShapeElement>();
        // The full 32-bit value, upper byte included, must survive.
        Assert.Equal(0x80336699u, first.Fill.Color.Resolve(p.Theme));
        Assert.True(first.Shadow);
        Assert.Equal(TransitionKind.Fade, shapes.Transition);
    }

    /// <summary>
    /// Besides the common checks, PPTX also keeps image dimming, animations, links, the table's
    /// font size, uncoloured cells and gradient angle and colour.
    /// </summary>
    [Fact]
    public void Pptx_round_trip_keeps_the_deck()
    {
        var (p, _) = RoundTrip(FileFormat.Pptx);
        AssertCommon(p);
        var s = p.Slides[^2];
        Assert.Equal(0.3, s.Background!.ImageDim, 0.001);
        // The first five elements of the slide are the text, table, chart, image and line, in
        // Deck's order.
        Assert.Equal([AnimationKind.FlyLeft, AnimationKind.Wipe, AnimationKind.Zoom, AnimationKind.FlyUp, AnimationKind.None],
            s.Elements.Take(5).Select(e => e.Animation));
        // The table, chart and image keep their link; the line had none.
        Assert.Equal([Url, Url, Url, null], s.Elements.Skip(1).Take(4).Select(e => e.Link));
        var table = s.Elements[1].As<TableElement>();
        Assert.Equal(16, table.FontSize);
        Assert.Null(table.Cells[0][0].Paragraphs[0].Runs[0].Color);
        Assert.Equal(Url, p.Slides[^1].Elements[0].Link);
        var bg = p.Slides[^1].Background!;
        Assert.Equal((FillKind.Gradient, 45.0, 0x405060u), (bg.Kind, bg.Angle, Rgb(bg.Color2, p)));
    }

    [Fact]
    public void Odp_round_trip_keeps_the_deck_and_writes_invariant_numbers()
    {
        var culture = CultureInfo.CurrentCulture;
        // German culture writes 2.5 as "2,5", so finding the dotted values below shows the writer
        // formats numbers culture-independently.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var (p, file) = RoundTrip(FileFormat.Odp);
            AssertCommon(p);
            using var zip = new ZipArchive(new MemoryStream(file));
            var content = new StreamReader(zip.GetEntry("content.xml")!.Open()).ReadToEnd();
            // AdvanceAfter of 2.5 seconds, written as an ISO 8601 duration.
            Assert.Contains("\"PT2.5S\"", content);
            // CropLeft 0.125 becomes 12.5 % in the last (left) position of the clip rectangle.
            Assert.Contains("rect(0%, 0%, 0%, 12.5%)", content);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void Pptx_layout_shape_with_the_id_of_an_animated_slide_shape_keeps_its_own_kind_and_no_animation()
    {
        var p = new Presentation { Theme = DesignTheme.Klar() };
        p.Slides.Add(new Slide { Elements = [new ShapeElement { W = 100, H = 50, Animation = AnimationKind.Zoom }] });
        var ms = new MemoryStream();
        PresentationFile.Save(ms, p, FileFormat.Pptx, _ => Png);
        // leaveOpen keeps the memory stream usable for ToArray after the archive writes its
        // changes.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
        {
            // Another program's layout: a flowchart process box with the drawing id 2, as the slide's first shape.
            var entry = zip.Entries.Single(e => e.FullName.StartsWith("ppt/slideLayouts/") && e.FullName.EndsWith(".xml"));
            XNamespace pn = "http://schemas.openxmlformats.org/presentationml/2006/main", an = "http://schemas.openxmlformats.org/drawingml/2006/main";
            XDocument layout;
            using (var s = entry.Open()) layout = XDocument.Load(s);
            // Adds the process shape to the layout's shape tree with id 2, which the slide's own
            // shape also uses.
            layout.Descendants(pn + "spTree").Single().Add(new XElement(pn + "sp",
                new XElement(pn + "nvSpPr", new XElement(pn + "cNvPr", new XAttribute("id", 2), new XAttribute("name", "Prozess")), new XElement(pn + "cNvSpPr"), new XElement(pn + "nvPr")),
                new XElement(pn + "spPr", new XElement(an + "xfrm", new XElement(an + "off", new XAttribute("x", 0), new XAttribute("y", 0)), new XElement(an + "ext", new XAttribute("cx", 914400), new XAttribute("cy", 914400))),
                    new XElement(an + "prstGeom", new XAttribute("prst", "flowChartProcess")))));
            using var w = entry.Open();
            // The entry is emptied first, so the new XML leaves no old bytes behind it.
            w.SetLength(0);
            layout.Save(w);
        }
        var back = PresentationFile.Open(new MemoryStream(ms.ToArray()), "x.pptx").Slides[0].Elements.Cast<ShapeElement>();
        // The layout shape comes first, read as a rectangle and without animation; the Zoom
        // animation stays on the slide's own shape.
        Assert.Equal([(ShapeKind.Rect, AnimationKind.None), (ShapeKind.Rect, AnimationKind.Zoom)], back.Select(e => (e.Shape, e.Animation)));
    }

    [Fact]
    public void Open_gives_a_German_message_for_what_is_no_presentation()
    {
        // Open must throw InvalidDataException, and its message must contain the given German
        // text.
        static void Refused(byte[] data, string message) => Assert.Contains(message,
            Assert.Throws<InvalidDataException>(() => PresentationFile.Open(new MemoryStream(data), "x.pptx")).Message);
        // Builds an uncompressed zip holding a single entry with the given text.
        static byte[] Zip(string entry, string text)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry(entry, CompressionLevel.NoCompression).Open())) w.Write(text);
            return ms.ToArray();
        }
        // Bytes that are neither a zip nor a known older format.
        Refused([1, 2, 3, 4, 5], "keine PowerPoint- oder OpenDocument-Präsentation");
        Refused([0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1], "alte PowerPoint-Datei (.ppt)");
        // A valid zip that holds none of the presentation parts.
        Refused(Zip("a.txt", "x"), "Keine PowerPoint-Präsentation");
        // The mimetype names an OpenDocument presentation, but the content part is missing.
        Refused(Zip("mimetype", "application/vnd.oasis.opendocument.presentation"), "content.xml fehlt");
    }
}

/// <summary>
/// A typed cast for the round-trip checks that fails the test instead of throwing a cast error.
/// </summary>
static class ElementCast
{
    /// <summary>
    /// Assert.IsType checks the exact type, not a derived one, and returns the element typed as T.
    /// </summary>
    public static T As<T>(this Element e) where T : Element => Assert.IsType<T>(e);
}
