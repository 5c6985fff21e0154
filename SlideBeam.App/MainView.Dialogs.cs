/*
 * Builds the modal dialogs for inserting tables, charts and QR codes, editing chart data, slide
 * backgrounds and design colors, and builds the slide thumbnail list. Each dialog creates Avalonia
 * controls and awaits Dialogs.ShowAsync or InputAsync. Only the accept result writes values back:
 * result 0, or 0 or 1 for the background dialog. Chart, background and theme edits change data
 * only through Change(...) or a _doc.Snapshot/MarkChanged pair. Until then, the user edits working
 * copies (a cloned theme, a cloned background fill, text boxes holding chart data), so the open
 * dialog leaves the document untouched. The thumbnail part configures _thumbs for a vertical or
 * horizontal layout and builds one view per ThumbItem with its number, status icons and context
 * menu.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Material.Icons;
using Peldevio.Ui;
using SlideBeam.App.Render;
using SlideBeam.App.Services;
using SlideBeam.App.Views;
using SlideBeam.Core.Model;

namespace SlideBeam.App;

public sealed partial class MainView
{
    // ---------------------------------------------------------- Einfügen

    private async Task InsertTableDialogAsync()
    {
        // def is the starting value of both spinners and also the fallback when a spinner's Value
        // is null, for example after the field was cleared.
        const int def = 3;
        var rows = new NumericUpDown { Value = def, Minimum = 1, Maximum = 30, Increment = 1, FormatString = "0" };
        var cols = new NumericUpDown { Value = def, Minimum = 1, Maximum = 12, Increment = 1, FormatString = "0" };
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(Row("Zeilen", rows));
        stack.Children.Add(Row("Spalten", cols));
        int result = await Dialogs.ShowAsync("Tabelle einfügen", stack, new[] { "Einfügen", "Abbrechen" }, 0, 1,
            null, MaterialIconKind.TableLarge, 360);
        // Only result 0, the "Einfügen" button, inserts; any other result returns without touching
        // the slide.
        if (result != 0) return;
        // The spinners keep the values within 1–30 rows and 1–12 columns; the decimal is cast to
        // int.
        InsertTable((int)(rows.Value ?? def), (int)(cols.Value ?? def));
    }

    private void InsertChart(ChartKind kind)
    {
        // The sample chart starts at 18% of the slide width and height and spans 64%, so it is
        // centered (0.18 + 0.64 + 0.18 = 1). A 1280×720 slide gives x 230.4, y 129.6 and size
        // 819.2×460.8.
        var chart = ChartElement.Sample(P.Width * 0.18, P.Height * 0.18, P.Width * 0.64, P.Height * 0.64);
        chart.Chart = kind;
        // Pie and donut charts get a single series of four shares that add up to 100, since these
        // kinds only show the first series.
        if (kind is ChartKind.Pie or ChartKind.Donut)
        {
            chart.Categories = new List<string> { "Produkt A", "Produkt B", "Produkt C", "Sonstige" };
            chart.Series = new List<(string, List<double>)>
                { ("Anteil", new List<double> { 42, 28, 18, 12 }) };
        }
        InsertElement(chart);
        // The result is not awaited and the chart is already inserted, so cancelling the data
        // dialog keeps the sample data.
        _ = EditChartAsync(chart);
    }

    private async Task EditChartAsync(ChartElement c)
    {
        var de = CultureInfo.GetCultureInfo("de-DE");
        // At least one category and one series, so the editor always has one value cell even for
        // an empty chart.
        int rows = Math.Max(1, c.Categories.Count);
        int cols = Math.Max(1, c.Series.Count);

        var grid = new Grid();
        var boxes = new List<List<TextBox>>(); // [Zeile][Spalte], Zeile 0 = Reihennamen, Spalte 0 = Kategorie

        // Build lays out rows+1 by cols+1 cells. Row 0 holds series names, column 0 holds category
        // names and the rest holds values. Existing boxes are reused through ??=, so typed text
        // survives adding or removing rows and columns. Only missing boxes are created, seeded
        // from the chart or with defaults such as "Reihe 3" beyond its data.
        void Build()
        {
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            grid.Children.Clear();
            for (int col = 0; col <= cols; col++)
                grid.ColumnDefinitions.Add(new ColumnDefinition(col == 0 ? GridLength.Star : GridLength.Auto));
            for (int r = 0; r <= rows; r++)
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            while (boxes.Count <= rows) boxes.Add(new List<TextBox>());
            // head[0] stays null because the top-left corner has no box; the loop starts at column
            // 1.
            var head = boxes[0];
            while (head.Count <= cols) head.Add(null!);
            for (int col = 1; col <= cols; col++)
            {
                head[col] ??= new TextBox
                {
                    Width = 118, Margin = new(2),
                    Text = col - 1 < c.Series.Count ? c.Series[col - 1].Name : $"Reihe {col}"
                };
                Grid.SetColumn(head[col], col); Grid.SetRow(head[col], 0);
                grid.Children.Add(head[col]);
            }
            for (int r = 1; r <= rows; r++)
            {
                var row = boxes[r];
                while (row.Count <= cols) row.Add(null!);
                row[0] ??= new TextBox
                {
                    Width = 118, Margin = new(2),
                    Text = r - 1 < c.Categories.Count ? c.Categories[r - 1] : $"Kategorie {r}"
                };
                Grid.SetColumn(row[0], 0); Grid.SetRow(row[0], r);
                grid.Children.Add(row[0]);
                for (int col = 1; col <= cols; col++)
                {
                    // The seed value is series col-1 at index r-1 when it exists, otherwise 0. It
                    // is formatted with de-DE, so 12.5 shows as "12,5".
                    double value = (col - 1 < c.Series.Count && c.Series[col - 1].Values is { } v && r - 1 < v.Count) ? v[r - 1] : 0;
                    row[col] ??= new TextBox { Width = 88, Margin = new(2), Text = value.ToString(de), TextAlignment = Avalonia.Media.TextAlignment.Right };
                    Grid.SetColumn(row[col], col); Grid.SetRow(row[col], r);
                    grid.Children.Add(row[col]);
                }
            }
        }
        void AddRow()
        {
            rows++;
            Build();
        }
        void AddCol()
        {
            cols++;
            Build();
        }
        // The first Build also seeds every box from the chart before the dialog opens.
        Build();

        var title = new TextBox { Text = c.ChartTitle, Watermark = "Diagrammtitel (optional)" };
        var tools = new WrapPanel();
        tools.Children.Add(Peldevio.Ui.UiKit.Tool(MaterialIconKind.TableRowPlusAfter, "Kategorie hinzufügen", AddRow, "Zeile"));
        // At least one category remains. The removed row's boxes stay in the list and come back
        // with their text if a row is added again.
        tools.Children.Add(Peldevio.Ui.UiKit.Tool(MaterialIconKind.TableRowRemove, "Letzte Kategorie entfernen", () => { if (rows > 1) { rows--; Build(); } }));
        tools.Children.Add(Peldevio.Ui.UiKit.Tool(MaterialIconKind.TableColumnPlusAfter, "Reihe hinzufügen", AddCol, "Reihe"));
        tools.Children.Add(Peldevio.Ui.UiKit.Tool(MaterialIconKind.TableColumnRemove, "Letzte Reihe entfernen", () => { if (cols > 1) { cols--; Build(); } }));

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(title);
        panel.Children.Add(tools);
        panel.Children.Add(new ScrollViewer { Content = grid, MaxHeight = 380, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        var tip = new TextBlock
        {
            Text = "Tipp: Zahlen mit Komma (12,5). Kreis- und Ringdiagramme zeigen nur die erste Reihe.",
            FontSize = 12
        };
        tip.Classes.Add("mute");
        tip.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        panel.Children.Add(tip);

        int result = await Dialogs.ShowAsync("Diagrammdaten", panel, new[] { "Übernehmen", "Abbrechen" }, 0, 1,
            null, MaterialIconKind.ChartBar, 640, true);
        if (result != 0) return;

        // The snapshot is taken before any chart property changes, so it holds the chart as it was
        // before this edit.
        _doc.Snapshot(_slideIndex);
        c.ChartTitle = (title.Text ?? "").Trim();
        // Only the first rows×cols boxes are read, so boxes of removed rows or columns are
        // ignored. A blank name falls back to "Kategorie n".
        c.Categories = Enumerable.Range(1, rows).Select(r => boxes[r][0].Text?.Trim() is { Length: > 0 } t ? t : $"Kategorie {r}").ToList();
        c.Series = Enumerable.Range(1, cols).Select(col => (
            Name: boxes[0][col].Text?.Trim() is { Length: > 0 } name ? name : $"Reihe {col}",
            Values: Enumerable.Range(1, rows).Select(r => double.TryParse(boxes[r][col].Text, NumberStyles.Float, de, out double d) ? d : 0).ToList())).ToList();
        // After the data is replaced, the document is marked changed, the canvas redraws and the
        // thumbnails are rescheduled.
        _doc.MarkChanged();
        Canvas.InvalidateVisual();
        ScheduleThumbs();
    }

    private async Task InsertQrAsync()
    {
        string? raw = await Dialogs.InputAsync("QR-Code einfügen", "Adresse oder Text – das Publikum kann ihn mit dem Handy scannen:",
            "https://", v => v.Trim().Length is 0 or > 1200 ? "Bitte 1–1200 Zeichen eingeben." : null, false, "Einfügen");
        if (string.IsNullOrWhiteSpace(raw) || raw.Trim() == "https://") return;
        try
        {
            using var gen = new QRCoder.QRCodeGenerator();
            // The trimmed text is encoded with error-correction level M.
            using var data = gen.CreateQrCode(raw.Trim(), QRCoder.QRCodeGenerator.ECCLevel.M);
            // Each module is 20 pixels wide; the first byte array gives the dark-module RGB color
            // and the second the light one.
            byte[] png = new QRCoder.PngByteQRCode(data).GetGraphic(20, new byte[] { 0x11, 0x18, 0x27 }, new byte[] { 0xFF, 0xFF, 0xFF });
            // The square is 36% of the shorter slide side and centered. On 1280×720 it is 259.2
            // wide at x 510.4, y 230.4.
            double size = Math.Min(P.Width, P.Height) * 0.36;
            var img = new ImageElement { Data = png, Format = "png", X = (P.Width - size) / 2, Y = (P.Height - size) / 2, W = size, H = size, CornerRadius = 8 };
            // Only text starting with "http", in any case, becomes the image's link; other text is
            // just encoded.
            if (raw.Trim().StartsWith("http", StringComparison.OrdinalIgnoreCase)) img.Link = raw.Trim();
            InsertElement(img);
        }
        catch (Exception ex)
        {
            // Any failure while encoding or rendering is shown in an error dialog, and nothing is
            // inserted.
            await ShowError("Der QR-Code konnte nicht erzeugt werden.\n\n" + ex.Message);
        }
    }

    private async Task BackgroundDialogAsync()
    {
        var slide = CurrentSlide;
        if (slide is null) return;
        // The dialog edits a clone of the slide's own background, or of the theme default when it
        // has none. The slide changes only on accept, and useDesign records the no-own-background
        // case.
        var bg = (slide.Background ?? Core.Formats.PptxWriter.DefaultBackground(P.Theme)).Clone();
        bool useDesign = slide.Background is null;

        // The preview slide shares the real element list but has its own Background, so only the
        // fill differs from the slide.
        var preview = new SlideThumb
        {
            Presentation = P,
            Slide = new Slide { Background = bg, Elements = slide.Elements },
            Width = 300
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new Border
        {
            Child = preview, CornerRadius = new(6), ClipToBounds = true, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        });
        var kinds = new (string Id, string Label)[] { ("Design", "Wie im Design"), ("Solid", "Farbe"), ("Gradient", "Verlauf"), ("Image", "Bild") };
        var kindBox = new ComboBox { ItemsSource = kinds.Select(k => k.Label).ToList(), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        // The index follows the kinds array; any fill kind other than gradient or image is shown
        // as "Farbe".
        kindBox.SelectedIndex = useDesign ? 0 : bg.Kind switch { FillKind.Gradient => 2, FillKind.Image => 3, _ => 1 };
        panel.Children.Add(kindBox);
        var details = new StackPanel { Spacing = 8 };
        panel.Children.Add(details);

        // Rebuilds the fields of the chosen kind (the kind ids equal FillKind names) and redraws
        // the preview; "Design" shows the design's own background and has no fields.
        void RefreshDetails()
        {
            // An index of -1 (no selection) also counts as the design background.
            useDesign = kindBox.SelectedIndex <= 0;
            // Switching kinds changes only bg.Kind, so colors, angle and image chosen earlier come
            // back when the user switches back.
            if (!useDesign) bg.Kind = Enum.Parse<FillKind>(kinds[kindBox.SelectedIndex].Id);
            preview.Slide!.Background = useDesign ? null : bg;
            preview.InvalidateVisual();
            details.Children.Clear();
            if (useDesign) return;
            if (bg.Kind == FillKind.Image)
            {
                details.Children.Add(UiKit.Ghost(bg.Image is null ? "Bild wählen …" : "Anderes Bild …", async () =>
                {
                    // The fill changes only when both picking and reading succeed. RefreshDetails
                    // then updates the button label and the preview.
                    if (await PickImageAsync() is { } f && await ReadImageAsync(f) is { } img) { bg.Image = img.Data; RefreshDetails(); }
                }));
                return;
            }
            // A solid fill has only this color field; a gradient uses it as the start color.
            details.Children.Add(Row(bg.Kind == FillKind.Gradient ? "Von" : "Farbe", ColorField(bg.Color, c => bg.Color = c)));
            if (bg.Kind != FillKind.Gradient) return;
            details.Children.Add(Row("Nach", ColorField(bg.Color2, c => bg.Color2 = c)));
            var angle = new NumericUpDown { Value = (decimal)bg.Angle, Minimum = 0, Maximum = 360, Increment = 15, FormatString = "0" };
            // The angle updates the preview directly instead of calling RefreshDetails, which
            // would clear the details panel and replace this spinner while it is being edited.
            angle.ValueChanged += (_, _) => { bg.Angle = (double)(angle.Value ?? 0); preview.InvalidateVisual(); };
            details.Children.Add(Row("Winkel °", angle));
        }
        Button ColorField(ColorRef current, Action<ColorRef> set)
        {
            // The swatch shows the color resolved against the presentation's theme.
            var b = new Button { Content = new Border { Width = 48, Height = 18, CornerRadius = new(4), Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromUInt32(current.Resolve(P.Theme))) } };
            // A picked color is stored and RefreshDetails rebuilds the fields, so the swatch shows
            // it. A null result changes nothing.
            b.Click += (_, _) => ColorPicker.Show(b, P.Theme, null, c => { if (c is { } v) { set(v); RefreshDetails(); } }, _mobile);
            return b;
        }
        kindBox.SelectionChanged += (_, _) => RefreshDetails();
        RefreshDetails();

        int r = await Dialogs.ShowAsync("Hintergrund", panel,
            new[] { "Diese Folie", "Alle Folien", "Abbrechen" }, 0, 2, null, MaterialIconKind.Image, 420);
        // Button 0 applies to this slide, 1 to all slides and 2 cancels; a negative result also
        // cancels.
        if (r < 0 || r == 2) return;
        if (!useDesign && bg.Kind == FillKind.Image && bg.Image is null) return; // gar kein Bild gewählt

        // null makes slides fall back to the design background. With "Alle Folien" every slide
        // gets the same bg instance.
        var final = useDesign ? null : bg;
        Change(() =>
        {
            if (r == 0) slide.Background = final;
            else foreach (var s in P.Slides) s.Background = final;
        });
    }

    // -------------------------------------------------------- Designfarben

    private async Task DesignColorsDialogAsync()
    {
        // Edits go to a cloned theme; P.Theme is replaced only on accept.
        var work = P.Theme.Clone();
        var entries = new (string Role, string Label)[]
        {
            ("bg", "Hintergrund"), ("bg2", "Hintergrund 2 (Verlauf)"), ("surface", "Flächen"), ("text", "Text"),
            ("text2", "Text gedämpft"), ("accent1", "Akzent 1"), ("accent2", "Akzent 2"), ("accent3", "Akzent 3"),
            ("accent4", "Akzent 4"), ("accent5", "Akzent 5"), ("accent6", "Akzent 6")
        };
        var panel = new StackPanel { Spacing = 6 };
        var gradient = new CheckBox { Content = "Hintergrund als Verlauf", IsChecked = work.GradientBackground };
        var line = new CheckBox { Content = "Leuchtlinie unter Titeln", IsChecked = work.TitleAccentLine };
        foreach (var (role, label) in entries)
        {
            // The mask drops the alpha byte, so 0xFF1E90FF is shown as "#1E90FF".
            var box = new TextBox { Text = "#" + (work.Color(role) & 0xFFFFFFu).ToString("X6"), Width = 110 };
            var sw = new Border { Width = 26, Height = 26, CornerRadius = new(5), Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromUInt32(work.Color(role))), Margin = new(0, 0, 8, 0) };
            box.TextChanged += (_, _) =>
            {
                string hex = (box.Text ?? "").Trim().TrimStart('#');
                // Only exactly six hex digits are applied, with alpha forced to FF. Partial input
                // such as "#1E9" leaves the previous color and swatch.
                if (hex.Length == 6 && uint.TryParse(hex, NumberStyles.HexNumber, null, out uint v))
                {
                    work.Colors[role] = 0xFF000000 | v;
                    sw.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromUInt32(work.Colors[role]));
                }
            };
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            row.Children.Add(sw);
            row.Children.Add(box);
            panel.Children.Add(Row(label, row));
        }
        panel.Children.Add(gradient);
        panel.Children.Add(line);
        var name = new TextBox { Text = work.Name };
        panel.Children.Add(Row("Name", name));

        int result = await Dialogs.ShowAsync("Farben des Designs", panel, new[] { "Übernehmen", "Abbrechen" }, 0, 1,
            null, MaterialIconKind.Palette, 440);
        if (result != 0) return;

        work.GradientBackground = gradient.IsChecked ?? false;
        work.TitleAccentLine = line.IsChecked ?? false;
        // A blank name keeps the theme's current name.
        work.Name = string.IsNullOrWhiteSpace(name.Text) ? work.Name : name.Text.Trim();
        Change(() =>
        {
            P.Theme = work;
            // After the theme swap, every shape's rendered text is invalidated, so text laid out
            // with the old theme is not reused.
            foreach (var sh in P.Slides.SelectMany(s => s.Elements).OfType<ShapeElement>())
                SlideRenderer.InvalidateText(sh);
        });
        // The cached "Entwurf" tab is dropped so it is rebuilt for the new theme. It is reselected
        // at once only when it is showing and the view is not compact.
        _tabs.Remove("Entwurf");
        if (_currentTab == "Entwurf" && !_compact) SelectTab("Entwurf");
    }

    // ------------------------------------------------------------ Folien

    private void BuildThumbList(bool vertical)
    {
        // Vertical layout scrolls only vertically and horizontal layout only horizontally, with
        // tighter spacing when vertical.
        _thumbs.ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Avalonia.Controls.Panel>(() =>
            new StackPanel { Orientation = vertical ? Avalonia.Layout.Orientation.Vertical : Avalonia.Layout.Orientation.Horizontal, Spacing = vertical ? 4 : 6 });
        ScrollViewer.SetHorizontalScrollBarVisibility(_thumbs, vertical ? Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled : Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(_thumbs, vertical ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        // A null item gets an empty panel instead of a thumbnail.
        _thumbs.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ThumbItem>((item, _) => item is null ? new Panel() : ThumbView(item, vertical));
        // The panel and template are reset on every call, but the selection handler is attached
        // only once. This keeps a layout switch from triggering GoTo twice.
        if (_thumbsBuilt) return;
        _thumbsBuilt = true;
        _thumbs.SelectionChanged += (_, _) =>
        {
            // _updatingUi suppresses navigation when the selection is set from code rather than by
            // the user.
            if (!_updatingUi && _thumbs.SelectedItem is ThumbItem item) GoTo(item.Index);
        };
    }

    private Control ThumbPaneContent()
    {
        // „Neue Folie" steht oben über der Miniaturliste
        var dock = new DockPanel();
        var add = new Button
        {
            Content = UiKit.IconLabel(MaterialIconKind.PlusCircleOutline, "Neue Folie"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new(10, 10, 10, 6)
        };
        add.Classes.Add("ghost");
        add.Click += (_, _) => AddSlide("inhalt");
        // The button docks at the top; _thumbs, added last, fills the remaining space.
        DockPanel.SetDock(add, Dock.Top);
        dock.Children.Add(add);
        dock.Children.Add(_thumbs);
        return dock;
    }

    private Control ThumbView(ThumbItem item, bool vertical)
    {
        var border = new Border { CornerRadius = new(5), BorderThickness = new(1), ClipToBounds = true };
        // The border color follows the "Line" resource and updates when that resource changes.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Line"));
        var thumb = new SlideThumb
        {
            Presentation = P,
            Slide = item.Slide,
            Width = vertical ? 150 : 112,
            Opacity = item.Slide.Hidden ? 0.45 : 1
        };
        border.Child = thumb;

        Control content;
        if (vertical)
        {
            // In vertical layout, a 22-pixel column holds the number and status icons, and the
            // thumbnail fills the rest.
            var grid = new Grid { ColumnDefinitions = new("22,*"), Margin = new(4, 4, 10, 4) };
            var tools = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Spacing = 4 };
            var number = new TextBlock
            {
                Text = (item.Index + 1).ToString(CultureInfo.InvariantCulture), FontSize = 11.5,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            number.Classes.Add("dim");
            tools.Children.Add(number);
            // The icons mark slides with a transition and hidden slides.
            if (item.Slide.Transition != TransitionKind.None)
                tools.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = MaterialIconKind.StarShootingOutline, Width = 12, Height = 12, Opacity = 0.7 });
            if (item.Slide.Hidden)
                tools.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = MaterialIconKind.EyeOffOutline, Width = 12, Height = 12, Opacity = 0.7 });
            grid.Children.Add(tools);
            Grid.SetColumn(border, 1);
            grid.Children.Add(border);
            content = grid;
        }
        else
        {
            var grid = new Grid { Margin = new(2, 6) };
            grid.Children.Add(border);
            // In horizontal layout, the number is a badge over the thumbnail's top-left corner, on
            // black with alpha 176 of 255.
            grid.Children.Add(new Border
            {
                CornerRadius = new(4), Padding = new(5, 1), Margin = new(3),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(176, 0, 0, 0)),
                Child = new TextBlock { Text = (item.Index + 1).ToString(CultureInfo.InvariantCulture), FontSize = 10, Foreground = Avalonia.Media.Brushes.White }
            });
            content = grid;
        }
        // Each view gets the menu for its slide index. On mobile a long press opens it; on
        // desktop, drag handling is attached instead.
        content.ContextMenu = SlideMenu(item.Index);
        if (_mobile)
            content.Holding += (_, _) => content.ContextMenu?.Open(content);
        else
            AttachSlideDrag(content, item.Index);
        return content;
    }
}
