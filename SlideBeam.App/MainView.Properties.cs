/*
 * Fills the properties panel `_props` with editors for the current state of the editor: slide
 * settings when nothing is selected, alignment and distribution tools when several elements are
 * selected, and position, size, type-specific and animation fields for a single element. Most
 * editors are built from small helpers such as Row, Num, Choice and Check, and each gets a
 * callback that writes the edited value straight into the slide, element or presentation object.
 * The buttons that move several elements first call `_doc.Snapshot` for the current slide. They
 * then change the elements, call `_doc.MarkChanged`, redraw the canvas and schedule a thumbnail
 * refresh, in that order.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SlideBeam.App.Services;
using SlideBeam.App.Views;
using SlideBeam.Core.Model;
using Material.Icons;
using Peldevio.Ui;
using static Peldevio.Ui.UiKit;

namespace SlideBeam.App;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Builds the panel for the current slide when no element is selected, and adds nothing if
    /// there is no current slide.
    /// </summary>
    private void SlideProperties()
    {
        var s = CurrentSlide; if (s is null) return;
        _props.Children.Add(new TextBlock { Text = $"Folie {_slideIndex + 1}" }.Class("h2"));
        _props.Children.Add(new TextBlock { Text = "Nichts ausgewählt – Einstellungen der Folie.", Classes = { "mute" }, FontSize = 12, TextWrapping = TextWrapping.Wrap });

        _props.Children.Add(Head("HINTERGRUND"));
        // A null Background means the slide follows the design, so the label says "Design".
        // Gradient and Image get their own labels, and every other FillKind is shown as a plain
        // colour.
        string kind = s.Background is null ? "Design" : s.Background.Kind switch { FillKind.Gradient => "Verlauf", FillKind.Image => "Bild", _ => "Farbe" };
        // The dialog task is discarded, so the click handler returns at once while the dialog runs
        // on its own.
        var bg = Ghost("Hintergrund: " + kind + " …", () => _ = BackgroundDialogAsync());
        bg.HorizontalAlignment = HorizontalAlignment.Stretch;
        _props.Children.Add(bg);

        _props.Children.Add(Head("ÜBERGANG"));
        _props.Children.Add(Row("Effekt", Choice(TransitionChoices, s.Transition, v => s.Transition = v)));
        // The duration is kept between 0.1 and 5 seconds, so typing 7 stores 5.0 and typing 0
        // stores 0.1.
        _props.Children.Add(Row("Dauer (s)", Num(s.TransitionSeconds, v => s.TransitionSeconds = Math.Clamp(v, 0.1, 5.0))));
        // Negative auto-advance times become 0.
        _props.Children.Add(Row("Weiter nach (s)", Num(s.AdvanceAfter, v => s.AdvanceAfter = Math.Max(0, v))));
        // The thumbnails are refreshed right away so the slide strip shows the hidden state.
        _props.Children.Add(Check("Folie ausblenden", s.Hidden, v => { s.Hidden = v; RefreshThumbs(); }));

        _props.Children.Add(Head("PRÄSENTATION"));
        // A read-only summary: the slide count, the aspect ratio taken from IsWide, and the theme
        // name.
        _props.Children.Add(new TextBlock { Text = $"{P.Slides.Count} Folien · {(P.IsWide ? "16:9" : "4:3")} · Design „{P.Theme.Name}“", Classes = { "dim" }, FontSize = 12.5, TextWrapping = TextWrapping.Wrap });
        var title = new TextBox { Text = P.Title, Watermark = "Titel der Präsentation" };
        // The title is saved only when focus leaves the box and the text differs from the stored
        // title, so clicking in and out does not mark the document changed. A null text is stored
        // as an empty string.
        title.LostFocus += (_, _) => { if (title.Text != P.Title) { P.Title = title.Text ?? ""; _doc.MarkChanged(); } };
        _props.Children.Add(title);
    }

    /// <summary>
    /// Builds the panel for a multi-selection: a count header, six alignment buttons, two
    /// distribution buttons, and then the shared arrange section.
    /// </summary>
    private void MultiProperties()
    {
        _props.Children.Add(new TextBlock { Text = $"{Canvas.Selected.Count} Elemente" }.Class("h2"));
        _props.Children.Add(Head("AUSRICHTEN"));
        var wrap = new WrapPanel();
        // Creates one icon button. Its apply callback gets the bounding box of the whole selection
        // and one element, and moves that element against the box.
        void Align(MaterialIconKind icon, string tip, Action<Rect, Element> apply)
        {
            var b = new Button
            {
                Width = 34, Height = 32, Margin = new Thickness(0, 0, 6, 6), CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                Content = new Material.Icons.Avalonia.MaterialIcon { Kind = icon, Width = 15, Height = 15 }
            };
            PeldevioToolTip.Set(b, tip); b.Classes.Add("tool");
            b.Click += (_, _) =>
            {
                // The snapshot is taken before any element moves, so one undo step restores the
                // positions of the whole selection.
                _doc.Snapshot(_slideIndex);
                // The bounds are read once, before the loop, so elements already moved do not
                // shift the reference box for the rest.
                var bounds = SelectionRect();
                foreach (var el in Canvas.Selected)
                    apply(bounds, el);
                _doc.MarkChanged(); Canvas.InvalidateVisual(); ScheduleThumbs();
            };
            wrap.Children.Add(b);
        }
        Align(MaterialIconKind.AlignHorizontalLeft, "Links",
            (b, e) => e.X = b.X);
        // Example: a box at X=100 with Width=200 and an element with W=50 gives X = 100 + 100 - 25
        // = 175.
        Align(MaterialIconKind.AlignHorizontalCenter, "Horizontal zentrieren",
            (b, e) => e.X = b.X + b.Width / 2 - e.W / 2);
        Align(MaterialIconKind.AlignHorizontalRight, "Rechts",
            (b, e) => e.X = b.Right - e.W);
        Align(MaterialIconKind.AlignVerticalTop, "Oben",
            (b, e) => e.Y = b.Y);
        Align(MaterialIconKind.AlignVerticalCenter, "Vertikal zentrieren",
            (b, e) => e.Y = b.Y + b.Height / 2 - e.H / 2);
        // The bottom edge of each element is placed on the bottom of the box.
        Align(MaterialIconKind.AlignVerticalBottom, "Unten",
            (b, e) => e.Y = b.Bottom - e.H);
        _props.Children.Add(wrap);

        _props.Children.Add(Head("VERTEILEN"));
        var distribute = new WrapPanel();
        distribute.Children.Add(Tool(MaterialIconKind.DistributeHorizontalCenter, "Horizontal gleichmäßig verteilen", () => Distribute(horizontal: true)));
        distribute.Children.Add(Tool(MaterialIconKind.DistributeVerticalCenter, "Vertikal gleichmäßig verteilen", () => Distribute(horizontal: false)));
        _props.Children.Add(distribute);

        ArrangeSection();
    }

    /// <summary>
    /// Returns the axis-aligned box around the X, Y, W and H of every selected element, without
    /// taking rotation into account. It needs at least one selected element, because LINQ Min and
    /// Max throw on an empty sequence.
    /// </summary>
    private Rect SelectionRect()
    {
        var list = Canvas.Selected;
        double l = list.Min(e => e.X), t = list.Min(e => e.Y);
        double r = list.Max(e => e.X + e.W), b = list.Max(e => e.Y + e.H);
        return new Rect(l, t, r - l, b - t);
    }

    private void Distribute(bool horizontal)
    {
        // The elements are sorted by their centre on the chosen axis, so the outermost two keep
        // their places and the rest are spaced between them.
        var items = Canvas.Selected.OrderBy(e => horizontal ? e.X + e.W / 2 : e.Y + e.H / 2).ToList();
        // With fewer than three elements there is nothing to spread. The method returns before the
        // snapshot, so no undo step is recorded.
        if (items.Count < 3) return;
        _doc.Snapshot(_slideIndex);
        double first = horizontal ? items[0].X + items[0].W / 2 : items[0].Y + items[0].H / 2;
        double last = horizontal ? items[^1].X + items[^1].W / 2 : items[^1].Y + items[^1].H / 2;
        for (int i = 1; i < items.Count - 1; i++)
        {
            // Example: four items with first centre 100 and last centre 400 put item 1 at 200 and
            // item 2 at 300.
            double center = first + (last - first) * i / (items.Count - 1);
            if (horizontal) items[i].X = center - items[i].W / 2;
            else items[i].Y = center - items[i].H / 2;
        }
        _doc.MarkChanged(); Canvas.InvalidateVisual(); ScheduleThumbs();
    }

    // -------------------------------------------------------------------------
    // Elementeigenschaften
    // -------------------------------------------------------------------------
    private void ElementProperties(Element e)
    {
        // The order of the patterns matters: lines and text boxes are checked before the general
        // ShapeElement case. A text box with a placeholder shows its prompt with " hinzufügen"
        // removed.
        string kind = e switch
        {
            ShapeElement { IsLine: true } => "Linie",
            ShapeElement { IsTextBox: true } => e.Placeholder.Length > 0 ? Layouts.Prompt(e.Placeholder).Replace(" hinzufügen", "") : "Textfeld",
            ShapeElement => "Form",
            ImageElement => "Bild",
            TableElement => "Tabelle",
            ChartElement => "Diagramm",
            _ => "Element"
        };
        _props.Children.Add(new TextBlock { Text = kind }.Class("h2"));
        _props.Children.Add(Head("POSITION UND GRÖSSE"));

        // The columns 0 and 2 hold the fields and column 1 is an 8-pixel gap. The rows 0, 2 and 4
        // hold the fields and rows 1 and 3 are 6-pixel spacers, so each Place call gets a row and
        // then a column.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*"), RowDefinitions = new RowDefinitions("Auto,6,Auto,6,Auto") };
        grid.Children.Add(Place(LabeledField("X", Num(e.X, v => e.X = v, "0.#")), 0, 0));
        grid.Children.Add(Place(LabeledField("Y", Num(e.Y, v => e.Y = v, "0.#")), 0, 2));
        grid.Children.Add(Place(LabeledField("Breite", Num(e.W, v => e.W = v, "0.#")), 2, 0));
        grid.Children.Add(Place(LabeledField("Höhe", Num(e.H, v => e.H = v, "0.#")), 2, 2));
        // Lines get no rotation or opacity fields.
        if (e is not ShapeElement { IsLine: true })
        {
            grid.Children.Add(Place(LabeledField("Drehung °", Num(e.Rotation, v => e.Rotation = v, "0.#")), 4, 0));
            // Opacity is stored from 0 to 1 but edited as a percentage: 0.75 shows as 75, and
            // typing 50 stores 0.5.
            grid.Children.Add(Place(LabeledField("Deckkraft %", Num(e.Opacity * 100, v => e.Opacity = v / 100.0, "0")), 4, 2));
        }
        _props.Children.Add(grid);

        switch (e)
        {
            case ShapeElement s:
                ShapeProperties(s);
                break;
            case ImageElement i:
                _props.Children.Add(Head("BILD"));
                // The corner radius is kept between 0 and 200.
                _props.Children.Add(Row("Ecken", Num(i.CornerRadius, v => i.CornerRadius = Math.Clamp(v, 0, 200))));
                _props.Children.Add(Row("Rahmen", ColorButton("Rahmenfarbe", i.BorderColor, "Kein Rahmen", v => i.BorderColor = v)));
                // The border width row appears only when the image already has a border colour. A
                // set width is never below 1.
                if (i.BorderColor is not null)
                    _props.Children.Add(Row("Rahmenbreite", Num(i.BorderWidth, v => i.BorderWidth = Math.Max(1, v))));
                _props.Children.Add(Check("Schatten", i.Shadow, v => i.Shadow = v));
                _props.Children.Add(Head("ZUSCHNEIDEN (%)"));
                var crop = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*"), RowDefinitions = new RowDefinitions("Auto,6,Auto") };
                void CropField(string label, double value, Action<double> set, int row, int col)
                {
                    // Crop values are edited as percentages and stored as fractions limited to 0
                    // to 0.95. For example, typing 120 stores 0.95 and typing -5 stores 0.
                    crop.Children.Add(Place(LabeledField(label, Num(value * 100, v => set(Math.Clamp(v / 100, 0, 0.95)))), row, col));
                }
                CropField("Links", i.CropLeft, v => i.CropLeft = v, 0, 0);
                CropField("Rechts", i.CropRight, v => i.CropRight = v, 0, 2);
                CropField("Oben", i.CropTop, v => i.CropTop = v, 2, 0);
                CropField("Unten", i.CropBottom, v => i.CropBottom = v, 2, 2);
                _props.Children.Add(crop);
                var picBar = new WrapPanel();
                picBar.Children.Add(Ghost("Ersetzen …", () => ReplaceImageAsync(i)));
                picBar.Children.Add(Ghost("Originalgröße", () => ResetImageSize(i)));
                // Both image buttons get the same spacing, with 4 above and 6 to the right.
                foreach (var c in picBar.Children.OfType<Control>()) c.Margin = new Thickness(0, 4, 6, 0);
                _props.Children.Add(picBar);
                break;
            case TableElement t:
                _props.Children.Add(Head("TABELLE"));
                _props.Children.Add(Check("Kopfzeile", t.HeaderRow, v => t.HeaderRow = v));
                _props.Children.Add(Check("Gebänderte Zeilen", t.Banded, v => t.Banded = v));
                // A null colour is ignored, so Accent always keeps a colour.
                _props.Children.Add(Row("Farbe", ColorButton("Kopfzeilenfarbe", t.Accent, null, v => { if (v is not null) t.Accent = v.Value; })));
                // The table font size is kept between 6 and 40.
                _props.Children.Add(Row("Schriftgröße", Num(t.FontSize, v => t.FontSize = Math.Clamp(v, 6, 40))));
                var rc = new WrapPanel();
                // Each table change goes through TableEdit, so it can be undone as one step.
                rc.Children.Add(Tool(MaterialIconKind.TableRowPlusAfter, "Zeile anfügen", () => TableEdit(t, () => t.GrowRows(1))));
                rc.Children.Add(Tool(MaterialIconKind.TableRowRemove, "Letzte Zeile entfernen", () => TableEdit(t, () => t.GrowRows(-1))));
                rc.Children.Add(Tool(MaterialIconKind.TableColumnPlusAfter, "Spalte anfügen", () => TableEdit(t, () => t.GrowCols(1))));
                rc.Children.Add(Tool(MaterialIconKind.TableColumnRemove, "Letzte Spalte entfernen", () => TableEdit(t, () => t.GrowCols(-1))));
                _props.Children.Add(rc);
                break;
            case ChartElement c:
                _props.Children.Add(Head("DIAGRAMM"));
                // Each chart kind is paired with its German label for the choice box.
                _props.Children.Add(Row("Art", Choice(
                    new[] { (ChartKind.Column, "Säulen"), (ChartKind.Bar, "Balken"), (ChartKind.Line, "Linie"), (ChartKind.Pie, "Kreis"), (ChartKind.Donut, "Ring") },
                    c.Chart, v => c.Chart = v)));
                _props.Children.Add(Check("Werte anzeigen", c.ShowValues, v => c.ShowValues = v));
                _props.Children.Add(Check("Legende", c.ShowLegend, v => c.ShowLegend = v));
                // The data button spans the full panel width and has its text centred.
                var data = Primary("Daten bearbeiten …", () => EditChartAsync(c)); data.HorizontalAlignment = HorizontalAlignment.Stretch; data.HorizontalContentAlignment = HorizontalAlignment.Center;
                _props.Children.Add(data);
                break;
        }
        // Animation
        _props.Children.Add(Head("ANIMATION"));
        // The entrance animation editor and the link editor below it are shown for every element
        // type.
        _props.Children.Add(Row("Eingang", Choice(AnimationChoices, e.Animation, v => e.Animation = v)));
        var link = new TextBox { Text = e.Link ?? "", Watermark = "https://… (Klick in der Präsentation)" };
        // A blank or whitespace-only link is stored as null, and any other text is trimmed. Unlike
        // the title, the document is marked changed on every focus loss, even when nothing was
        // edited.
        link.LostFocus += (_, _) => { e.Link = string.IsNullOrWhiteSpace(link.Text) ? null : link.Text!.Trim(); _doc.MarkChanged(); };
        _props.Children.Add(Row("Link", link));
        // The arrange section closes both the single-element panel and the multi-selection panel.
        ArrangeSection();
    }
}
