using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using SlideBeam.App;
using SlideBeam.App.Services;
using SlideBeam.App.Views;
using SlideBeam.Core.Formats;
using SlideBeam.Core.Model;
using Xunit;

namespace SlideBeam.Tests;

/// <summary>
/// The jobs of the guide that the editor window offers, each driven as a user would: keys, ribbon
/// buttons, backstage rows, dialogs, drops. File pickers have no answer on the headless platform,
/// so files come in by the command line or a drop, and exports run the code that follows the pick.
/// </summary>
public sealed class JobTests
{
    const RawInputModifiers Ctrl = RawInputModifiers.Control;

    static ListBox Thumbs(Window w) => w.GetVisualDescendants().OfType<ListBox>().Single();
    static Presentation Pres(Window w) => Thumbs(w).GetVisualDescendants().OfType<SlideThumb>().First().Presentation!;
    static SlideCanvas Canvas(Window w) => w.GetVisualDescendants().OfType<SlideCanvas>().Single();

    /// <summary>A presentation file as another program left it: a title slide and a content slide.</summary>
    static string NewFile(string ext)
    {
        var p = Layouts.NewPresentation(DesignTheme.BuiltIn()[1], true);
        p.Slides.Add(Layouts.Create("inhalt", p));
        var path = Path.Combine(Directory.CreateTempSubdirectory("slidebeam-jobs").FullName, $"Vortrag-{Guid.NewGuid():N}.{ext}");
        using (var fs = File.Create(path)) PresentationFile.Save(fs, p, PresentationFile.FormatOf(path));
        return path;
    }

    /// <summary>Starts the editor with the file as the command-line argument.</summary>
    static MainWindow OpenFile(string path)
    {
        SlideBeamApp.StartupFile = path;
        try
        {
            var w = Ui.Open();
            Ui.Until(() => w.Title == Path.GetFileName(path) + " – SlideBeam");
            return w;
        }
        finally { SlideBeamApp.StartupFile = null; }
    }

    static void Discard(Window w)
    {
        w.Close();
        Dispatcher.UIThread.RunJobs();
        if (w.IsVisible) w.Button("Nicht speichern");
    }

    // ---- Folien, Rückgängig ----

    [AvaloniaFact]
    public void SlideInsertUndoesAndRedoes_EntfInTheThumbnailsDeletes_AndTheLastSlideStays()
    {
        var w = Ui.Open();
        var list = Thumbs(w);
        w.Key(Key.M, Ctrl);
        w.Key(Key.M, Ctrl);
        Assert.Equal((3, 2), (list.ItemCount, list.SelectedIndex));
        w.Key(Key.Z, Ctrl);
        Assert.Equal((2, 1), (list.ItemCount, list.SelectedIndex));
        w.Key(Key.Y, Ctrl);
        Assert.Equal((3, 2), (list.ItemCount, list.SelectedIndex));
        Assert.Equal(["titel", "inhalt", "inhalt"], Pres(w).Slides.Select(s => s.Layout));

        // Entf deletes the slide whose thumbnail has the focus, and goes on deleting in the rebuilt list.
        var title = Pres(w).Slides[0];
        w.Click(list.ContainerFromIndex(0)!);
        w.Key(Key.Delete);
        Assert.Equal(2, list.ItemCount);
        Assert.DoesNotContain(title, Pres(w).Slides);
        w.Key(Key.Delete);
        w.Key(Key.Delete);
        Assert.Equal(1, list.ItemCount);
        Discard(w);
    }

    // ---- Öffnen und Speichern ----

    [AvaloniaFact]
    public void FileFromTheCommandLine_SavesWithStrgSInItsOwnFormat_AndReopensFromTheRecentFiles()
    {
        foreach (var ext in new[] { "pptx", "odp" })
        {
            var path = NewFile(ext);
            var w = OpenFile(path);
            Assert.Equal(2, Thumbs(w).ItemCount);
            w.Key(Key.M, Ctrl);
            var notes = w.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Notizen für den Vortrag …");
            w.Click(notes);
            w.KeyTextInput("Zahlen nennen");
            Assert.Equal("Zahlen nennen", Pres(w).Slides[1].Notes);
            Assert.StartsWith("● ", w.Title);
            w.Key(Key.S, Ctrl);
            Ui.Until(() => w.Title?.StartsWith("● ") == false);
            w.Close();

            using (var zip = ZipFile.OpenRead(path))
                Assert.Equal(ext == "odp", zip.GetEntry("content.xml") != null);
            // The file comes back from the backstage's recent files.
            var again = Ui.Open();
            again.Tab("Datei");
            again.Button(Path.GetFileName(path));
            Ui.Until(() => again.Title == Path.GetFileName(path) + " – SlideBeam");
            Assert.DoesNotContain(again.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "ZULETZT VERWENDET");
            var slides = Pres(again).Slides;
            Assert.Equal(3, slides.Count);
            Assert.Equal("Zahlen nennen", slides[1].Notes);
            again.Close();
        }
    }

    [AvaloniaFact]
    public async Task DroppedPresentationOpens_DroppedPictureIsInsertedFittedAndCentred()
    {
        var w = Ui.Open();
        async Task Drop(string path)
        {
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateFile((await w.StorageProvider.TryGetFileFromPathAsync(new Uri(path)))!));
            var at = new Point(w.Bounds.Width / 2, w.Bounds.Height / 2);
            w.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
            w.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Copy);
        }
        var deck = NewFile("pptx");
        await Drop(deck);
        Ui.Until(() => w.Title == Path.GetFileName(deck) + " – SlideBeam");
        Assert.Equal(2, Thumbs(w).ItemCount);

        // A wide picture shrinks into 80 % of the slide, a small one keeps its size; both sit in the middle.
        foreach (var (pw, ph, ew, eh) in new[] { (2000, 500, 1024.0, 256.0), (100, 50, 100.0, 50.0) })
        {
            var png = Path.Combine(Path.GetDirectoryName(deck)!, $"bild{pw}.png");
            using (var bmp = new SKBitmap(pw, ph))
            using (var data = bmp.Encode(SKEncodedImageFormat.Png, 100))
                File.WriteAllBytes(png, data.ToArray());
            var count = Canvas(w).Slide!.Elements.Count;
            await Drop(png);
            Ui.Until(() => Canvas(w).Slide!.Elements.Count > count);
            var img = (ImageElement)Assert.Single(Canvas(w).Selected);
            Assert.Equal(ew, img.W, 6);
            Assert.Equal(eh, img.H, 6);
            Assert.Equal(640, img.X + img.W / 2, 6);
            Assert.Equal(360, img.Y + img.H / 2, 6);
        }
    }

    // ---- Export ----

    [AvaloniaFact]
    public async Task PdfHasOnePagePerVisibleSlide_NotesPagesToo_HandoutsOfferTheirSizes_PngIsTwiceTheSlideWidth()
    {
        var w = Ui.Open();
        w.Key(Key.M, Ctrl);
        w.Key(Key.M, Ctrl);
        w.Tab("Präsentation");
        w.Press<Button>("Folie aus-/einblenden");
        var p = Pres(w);
        Assert.Equal([false, false, true], p.Slides.Select(s => s.Hidden));

        // Strg+P and the backstage rows ask for a target first; what they write after the pick is this.
        static int Pages(byte[] pdf) => Regex.Matches(Encoding.Latin1.GetString(pdf), @"/Type\s*/Page\b").Count;
        Assert.Equal(2, Pages(await Export.PdfAsync(p, 1)));
        Assert.Equal(2, Pages(await Export.PdfAsync(p, 0)));
        using (var png = SKBitmap.Decode(Export.Png(p, p.Slides[0], (int)p.Width * 2)))
            Assert.Equal((2560, 1440), (png.Width, png.Height));

        w.Tab("Datei");
        w.Button("Handzettel (PDF)");
        Assert.Contains(w.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "6 Folien je Seite");
    }

    // ---- Präsentation ----

    [AvaloniaFact]
    public void F5_StepsThroughTheAnimationsThenTheSlides_AndEscEndsOnTheLastShownSlide()
    {
        var w = Ui.Open();
        w.Tab("Einfügen");
        w.Press<Button>("Linie");
        w.Tab("Animationen");
        var anim = w.GetVisualDescendants().OfType<ComboBox>().First(c => c.ItemsSource is List<string> l && l.Contains("Einblenden"));
        w.Choose(anim, "Einblenden");
        Assert.Equal(AnimationKind.Fade, Canvas(w).Selected.Single().Animation);
        w.Key(Key.M, Ctrl);
        w.Key(Key.M, Ctrl);

        w.Key(Key.F5);
        Assert.Single(w.GetVisualDescendants().OfType<ShowView>());
        Assert.Equal(WindowState.FullScreen, w.WindowState);
        // The first step shows the line on slide 1, the second goes on to slide 2.
        w.Key(Key.Space);
        w.Key(Key.Right);
        w.Key(Key.Escape);
        Assert.Empty(w.GetVisualDescendants().OfType<ShowView>());
        Assert.Equal(WindowState.Normal, w.WindowState);
        Assert.Equal(1, Thumbs(w).SelectedIndex);
    }

    // ---- Entwurf ----

    [AvaloniaFact]
    public void DesignGalleryRedrawsEverySlide_StrgNStartsInTheChosenDesignAndSize()
    {
        var s = SlideBeamApp.Settings;
        var (design, wide) = (s.DefaultDesign, s.DefaultWide);
        try
        {
            var w = Ui.Open();
            w.Key(Key.M, Ctrl);
            var p = Pres(w);
            var before = p.Slides.Select(x => Export.Png(p, x, 64)).ToList();
            w.Tab("Entwurf");
            var pick = p.Theme.Name == "Papier" ? "Klar" : "Papier";
            w.Press<Button>($"Design „{pick}“");
            Assert.Equal(pick, p.Theme.Name);
            Assert.All(p.Slides.Zip(before), x => Assert.NotEqual(x.Second, Export.Png(p, x.First, 64)));
            // A colour chosen in the background dialog replaces the design's background on this slide.
            w.Press<Button>("Hintergrund formatieren");
            w.Choose(w.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource is List<string> l && l.Contains("Farbe")), "Farbe");
            w.Button("Diese Folie");
            Assert.Equal(FillKind.Solid, Canvas(w).Slide!.Background?.Kind);

            // Strg+N asks about the changes first, then offers the designs and the slide size.
            w.Key(Key.N, Ctrl);
            w.Button("Nicht speichern");
            w.Choose(w.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource is string[] a && a.Contains("Standard 4:3")), "Standard 4:3");
            w.Button("Wald");
            p = Pres(w);
            Assert.Equal(("Wald", 960.0, 1), (p.Theme.Name, p.Width, p.Slides.Count));
            Assert.Equal("Präsentation – SlideBeam", w.Title);
        }
        finally
        {
            (s.DefaultDesign, s.DefaultWide) = (design, wide);
            s.Save();
        }
    }

    // ---- Einfügen ----

    [AvaloniaFact]
    public void InsertRibbon_QrCodeFromALink_TableOfAChosenSize_PieChartThroughItsDataEditor()
    {
        var w = Ui.Open();
        var canvas = Canvas(w);
        w.Tab("Einfügen");
        w.Press<Button>("QR-Code (Link als Code auf der Folie)");
        // The box opens on "https://" with all of it selected; typing replaces it.
        w.KeyTextInput("https://example.org/folien");
        w.Button("Einfügen");
        var qr = Assert.IsType<ImageElement>(Assert.Single(canvas.Selected));
        Assert.Equal(("https://example.org/folien", 720 * 0.36, 720 * 0.36), (qr.Link, qr.W, qr.H));
        using (var code = SKBitmap.Decode(qr.Data)) Assert.Equal(code.Width, code.Height);

        w.Menu("Tabelle", "Andere Größe …");
        var sizes = w.GetVisualDescendants().OfType<NumericUpDown>().ToList();
        (sizes[0].Value, sizes[1].Value) = (4, 2);
        w.Button("Einfügen");
        var table = Assert.IsType<TableElement>(canvas.Editing);
        Assert.Equal((4, 2), (table.Rows, table.Columns));
        w.Key(Key.Escape);

        w.Menu("Diagramm", "Kreis");
        w.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Diagrammtitel (optional)").Text = "Marktanteile";
        w.Button("Übernehmen");
        var chart = Assert.IsType<ChartElement>(Assert.Single(canvas.Selected));
        Assert.Equal((ChartKind.Pie, "Marktanteile", 1), (chart.Chart, chart.ChartTitle, chart.Series.Count));
        Assert.Equal([qr, table, chart], canvas.Slide!.Elements.TakeLast(3));
    }

    // ---- Schmales Fenster ----

    [AvaloniaFact]
    public void NarrowWindow_ShowsTheCompactTools_WhoseTransitionAndDesignChoosersApply()
    {
        var s = SlideBeamApp.Settings;
        var (design, notes) = (s.DefaultDesign, s.ShowNotes);
        try
        {
            var w = Ui.Open(800);
            Assert.Empty(w.GetVisualDescendants().OfType<RadioButton>());
            w.Press<Button>("Übergang");
            w.Button("Überblenden");
            var p = Pres(w);
            Assert.Equal(TransitionKind.Fade, p.Slides[0].Transition);

            var pick = p.Theme.Name == "Koralle" ? "Wald" : "Koralle";
            w.Press<Button>("Design");
            w.Button(pick);
            Assert.Equal(pick, p.Theme.Name);
            // The design ribbon belongs to the wide layout; the compact tools stay.
            Assert.Contains(w.GetVisualDescendants().OfType<Button>(), b => ToolTip.GetTip(b) as string == "Übergang");

            w.Width = 1200;
            Dispatcher.UIThread.RunJobs();
            Assert.NotEmpty(w.GetVisualDescendants().OfType<RadioButton>());
            // The wide layout is built again when a pane is switched off and on.
            w.Tab("Ansicht");
            foreach (var shown in new[] { false, true })
            {
                w.Press<ToggleButton>("Notizen");
                Assert.Equal(shown, w.GetVisualDescendants().OfType<TextBox>().Any(t => t.PlaceholderText == "Notizen für den Vortrag …"));
            }
        }
        finally
        {
            (s.DefaultDesign, s.ShowNotes) = (design, notes);
            s.Save();
        }
    }

    // ---- Automatisch sichern ----

    [AvaloniaFact]
    public async Task AutosaveWritesABackupWithinAMinute_TheNextStartRestoresIt_AndSavesToTheOriginalFile()
    {
        var path = NewFile("odp");
        var w = OpenFile(path);
        w.Key(Key.M, Ctrl);
        // Other tests' windows may back up too; this one's backup names its file.
        var info = Path.Combine(Platform.Current.DataDirectory, "wiederherstellen.txt");
        // The autosave timer runs on real time, which only passes while the dispatcher is left to itself.
        for (var end = DateTime.UtcNow.AddSeconds(75); !(File.Exists(info) && File.ReadAllLines(info)[0] == Path.GetFileName(path)); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "Keine Sicherung nach 75 s");

        var next = Ui.Open();
        next.Button("Wiederherstellen");
        Assert.Equal("● " + Path.GetFileName(path) + " – SlideBeam", next.Title);
        Assert.Equal(3, Thumbs(next).ItemCount);
        next.Key(Key.S, Ctrl);
        Ui.Until(() => next.Title?.StartsWith("● ") == false);
        Assert.False(File.Exists(info));
        using (var fs = File.OpenRead(path)) Assert.Equal(3, PresentationFile.Open(fs, path).Slides.Count);
        using (var zip = ZipFile.OpenRead(path)) Assert.NotNull(zip.GetEntry("content.xml"));
        // Both windows end clean, so neither backs up again while later tests run (keys go to the focused window).
        w.Press<Button>("Speichern (Strg+S)");
        Ui.Until(() => w.Title?.StartsWith("● ") == false);
        w.Close();
        next.Close();
    }
}
