/*
 * Builds the Start and Insert ribbon tabs of the main view and keeps the Start tab's controls in
 * step with the text under the caret. StartTab creates the slide, clipboard, font, style,
 * paragraph and drawing strips and wires each button to a Canvas or document call. The font, size
 * and toggle controls are stored in fields so that RefreshRibbonState can later show the current
 * run's formatting in them. While it does so, it sets _updatingUi, which the combo box handlers
 * check so that showing a value does not apply it again as a format change. InsertTab assembles
 * the insert buttons the same way and delegates to insert methods of the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using SlideBeam.App.Render;
using SlideBeam.App.Services;
using SlideBeam.App.Views;
using SlideBeam.Core;
using SlideBeam.Core.Model;

namespace SlideBeam.App;

public sealed partial class MainView : UserControl
{
    // ---------------------------------------------------------------------
    // Registerkarten
    // ---------------------------------------------------------------------
    Control StartTab()
    {
        // The new-slide menu gets one entry per layout in Layouts.All, and each entry captures its
        // own layout key for AddSlide.
        var slides = Strip(
            MenuButton(MaterialIconKind.ViewAgenda, "Neue Folie (Strg+M)", "Neue Folie",
                Layouts.All.Select(l => (l.Name, (Action)(() => AddSlide(l.Key)))).ToArray()),
            UiKit.Tool(MaterialIconKind.ContentDuplicate, "Folie duplizieren", DuplicateSlide),
            UiKit.Tool(MaterialIconKind.DeleteOutline, "Folie löschen", DeleteSlide));
        var clipboard = Strip(
            UiKit.Tool(MaterialIconKind.ContentCut, "Ausschneiden (Strg+X)", () => Canvas.CopyAsync(true)),
            UiKit.Tool(MaterialIconKind.ContentCopy, "Kopieren (Strg+C)", () => Canvas.CopyAsync(false)),
            UiKit.Tool(MaterialIconKind.ContentPaste, "Einfügen (Strg+V)", () => { Canvas.PasteAsync(); }));
        // Schrift
        _fontBox = new ComboBox { Width = 150, ItemsSource = (new[] { "(Design-Schrift)" }).Concat(Fonts.Common).ToList(), SelectedIndex = 0, MinHeight = 32, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(_fontBox, "Schriftart");
        _fontBox.SelectionChanged += (_, _) =>
        {
            // Skips changes made by RefreshRibbonState and anything that is not a string. Any name
            // starting with '(' (the first entry, "(Design-Schrift)") maps to a null font, so the
            // run falls back to the design font.
            if (_updatingUi || _fontBox.SelectedItem is not string sel) return;
            var font = sel.StartsWith('(') ? null : sel;
            Canvas.ApplyTextFormat(r => r.Font = font);
        };
        _sizeBox = new ComboBox { Width = 74, ItemsSource = new[] { 10, 12, 14, 16, 18, 20, 24, 28, 32, 36, 40, 44, 54, 60, 72, 96, 120 }.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList(), MinHeight = 32, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(_sizeBox, "Schriftgröße (pt)");
        _sizeBox.SelectionChanged += (_, _) =>
        {
            // Sizes are stored as invariant-culture strings, so they are parsed with the invariant
            // culture too; unparsable text or a programmatic change applies nothing.
            if (_updatingUi || _sizeBox.SelectedItem is not string s
                || !double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var size)) return;
            Canvas.ApplyTextFormat(r => r.Size = size);
        };
        var fontStrip = Strip(_fontBox, _sizeBox,
            UiKit.Tool(MaterialIconKind.FormatFontSizeIncrease, "Größer", () => Canvas.ApplyTextFormat(r => r.Size = NextSize(r.Size, +1))),
            UiKit.Tool(MaterialIconKind.FormatFontSizeDecrease, "Kleiner", () => Canvas.ApplyTextFormat(r => r.Size = NextSize(r.Size, -1))));
        fontStrip.Spacing = 4;
        // The new state is read once from the current run and then written to every affected run,
        // so a mixed selection becomes uniformly bold rather than having each run flip on its own.
        _boldBtn = FormatToggle(MaterialIconKind.FormatBold, "Fett (Strg+B)", () => { bool on = !Canvas.CurrentRun().Bold; Canvas.ApplyTextFormat(r => r.Bold = on); });
        _italicBtn = FormatToggle(MaterialIconKind.FormatItalic, "Kursiv (Strg+I)", () => { bool on = !Canvas.CurrentRun().Italic; Canvas.ApplyTextFormat(r => r.Italic = on); });
        _underBtn = FormatToggle(MaterialIconKind.FormatUnderline, "Unterstrichen (Strg+U)", () => { bool on = !Canvas.CurrentRun().Underline; Canvas.ApplyTextFormat(r => r.Underline = on); });
        _strikeBtn = FormatToggle(MaterialIconKind.FormatStrikethrough, "Durchgestrichen", () => { bool on = !Canvas.CurrentRun().Strike; Canvas.ApplyTextFormat(r => r.Strike = on); });
        var style = Strip(_boldBtn, _italicBtn, _underBtn, _strikeBtn,
            ColorTool(MaterialIconKind.FormatColorText, "Textfarbe", "Automatisch", c => Canvas.ApplyTextFormat(r => r.Color = c)),
            ColorTool(MaterialIconKind.Marker, "Hervorheben", "Keine", c => Canvas.ApplyTextFormat(r => r.Highlight = c)));
        // Absatz
        var para = Strip(
            UiKit.Tool(MaterialIconKind.FormatAlignLeft, "Linksbündig", () => Canvas.ApplyParagraphs(p => p.Align = HAlign.Left)),
            UiKit.Tool(MaterialIconKind.FormatAlignCenter, "Zentriert", () => Canvas.ApplyParagraphs(p => p.Align = HAlign.Center)),
            UiKit.Tool(MaterialIconKind.FormatAlignRight, "Rechtsbündig", () => Canvas.ApplyParagraphs(p => p.Align = HAlign.Right)),
            UiKit.Tool(MaterialIconKind.FormatAlignJustify, "Blocksatz", () => Canvas.ApplyParagraphs(p => p.Align = HAlign.Justify)),
            UiKit.Tool(MaterialIconKind.FormatListBulleted, "Aufzählung", () => ToggleBullets(BulletKind.Bullet)),
            UiKit.Tool(MaterialIconKind.FormatListNumbered, "Nummerierung", () => ToggleBullets(BulletKind.Number)),
            UiKit.Tool(MaterialIconKind.FormatListChecks, "Häkchen-Liste", () => ToggleBullets(BulletKind.Check)),
            UiKit.Tool(MaterialIconKind.FormatIndentDecrease, "Ebene höher (Umschalt+Tab)", () => Canvas.ChangeLevel(-1)),
            UiKit.Tool(MaterialIconKind.FormatIndentIncrease, "Ebene tiefer (Tab)", () => Canvas.ChangeLevel(+1)),
            MenuButton(MaterialIconKind.FormatLineSpacing, "Zeilenabstand", null,
                ("1,0", () => Canvas.ApplyParagraphs(p => p.LineSpacing = 1.0)),
                ("1,15", () => Canvas.ApplyParagraphs(p => p.LineSpacing = 1.15)),
                ("1,5", () => Canvas.ApplyParagraphs(p => p.LineSpacing = 1.5)),
                ("2,0", () => Canvas.ApplyParagraphs(p => p.LineSpacing = 2.0)),
                ("-", null),
                ("Abstand nach Absätzen: 0 pt", () => Canvas.ApplyParagraphs(p => p.SpaceAfter = 0)),
                ("Abstand nach Absätzen: 6 pt", () => Canvas.ApplyParagraphs(p => p.SpaceAfter = 6)),
                ("Abstand nach Absätzen: 12 pt", () => Canvas.ApplyParagraphs(p => p.SpaceAfter = 12))),
            MenuButton(MaterialIconKind.FormatTextdirectionLToR, "Text im Rahmen ausrichten", null,
                ("Oben", () => Canvas.ApplyBody(b => b.Anchor = VAnchor.Top)),
                ("Mitte", () => Canvas.ApplyBody(b => b.Anchor = VAnchor.Middle)),
                ("Unten", () => Canvas.ApplyBody(b => b.Anchor = VAnchor.Bottom)))       );
        // Zeichnen
        var draw = Strip(
            ColorTool(MaterialIconKind.FormatColorFill, "Füllfarbe der Form", "Keine Füllung",
                c => ApplyToShapes(s => s.Fill = c is { } cc ? SlideBeam.Core.Model.Background.Solid(cc) : new Background { Kind = FillKind.None })),
            ColorTool(MaterialIconKind.BorderColor, "Rahmenfarbe", "Kein Rahmen", c =>
                ApplyToShapes(s => s.LineColor = c)));
        // The strips appear in the ribbon in the order they are passed here.
        return Ribbon(slides, clipboard, fontStrip, style, para, draw);
    }

    /// <summary>
    /// Steps a font size to the next entry of a fixed ladder, with a 0.1 tolerance so a size that
    /// sits on a step moves off it. Upward, 12 gives 14 and 13 gives 14; above 144 it falls back to
    /// size + 8, so 144 gives 152. Downward, 13 gives 12; below 8 it falls back to size - 2 but
    /// never below 6, so 8 gives 6 and 7 gives 6.
    /// </summary>
    static double NextSize(double size, int dir)
    {
        double[] steps = [8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 40, 44, 48, 54, 60, 66, 72, 80, 88, 96, 120, 144];
        if (dir > 0) return steps.FirstOrDefault(s => s > size + 0.1, size + 8);
        return steps.LastOrDefault(s => s < size - 0.1, Math.Max(6, size - 2));
    }

    void ToggleBullets(BulletKind kind)
    {
        // A missing current paragraph counts as having no bullets, so the click applies the chosen
        // kind.
        var current = Canvas.CurrentParagraph()?.Bullet ?? BulletKind.None;
        // Clicking the kind already in use removes the bullets; any other kind replaces the
        // current one. All affected paragraphs get the same result.
        var target = current == kind ? BulletKind.None : kind;
        Canvas.ApplyParagraphs(p => p.Bullet = target);
    }

    /// <summary>
    /// Creates a toolbar button with an icon above a small color bar. The bar starts in the theme's
    /// Accent color and, after a pick, shows the chosen color resolved against the current theme.
    /// </summary>
    Button ColorTool(MaterialIconKind kind, string tip, string noneLabel, Action<ColorRef?> apply)
    {
        var stack = new Grid { Width = 22, Height = 22 };
        stack.Children.Add(new MaterialIcon { Kind = kind, Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center });
        var bar = new Border { Height = 4, CornerRadius = new CornerRadius(1), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(2, 0) };
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("Accent"));
        stack.Children.Add(bar);
        var btn = new Button { Content = stack };
        btn.Classes.Add("tool");
        btn.Focusable = false;
        ToolTip.SetTip(btn, tip);
        // The picker passes null for its none option (noneLabel). apply still receives the null,
        // but the bar keeps its previous color.
        btn.Click += (_, _) => ColorPicker.Show(btn, P.Theme, noneLabel, c =>
        {
            apply(c);
            if (c is { } col) bar.Background = new SolidColorBrush(Color.FromUInt32(col.Resolve(P.Theme)));
        }, _mobile);
        return btn;
    }

    /// <summary>
    /// Collects the selected shapes plus the shape being edited, without adding it twice. With no
    /// shape it only shows a toast.
    /// </summary>
    void ApplyToShapes(Action<ShapeElement> apply)
    {
        var targets = Canvas.Selected.OfType<ShapeElement>().ToList();
        if (Canvas.Editing is ShapeElement ed && !targets.Contains(ed)) targets.Add(ed);
        if (targets.Count == 0) { Dialogs.Toast("Bitte zuerst eine Form auswählen.", 3.2); return; }
        // The snapshot is taken before any shape changes, so it holds the slide as it was.
        _doc.Snapshot(_slideIndex);
        // Cached text layout is invalidated for each changed shape; after the loop the document is
        // marked changed, the canvas is redrawn, thumbnails are scheduled and the property panel
        // is refreshed.
        foreach (var t in targets) { apply(t); SlideRenderer.InvalidateText(t); }
        _doc.MarkChanged();
        Canvas.InvalidateVisual();
        ScheduleThumbs();
        RefreshProperties();
    }

    /// <summary>
    /// Returns early until StartTab has created the combo boxes.
    /// </summary>
    private void RefreshRibbonState()
    {
        if (_fontBox is null || _sizeBox is null) return;
        // The flag stays set for the whole update so that the SelectionChanged handlers ignore
        // these assignments; the finally block resets it even if an update throws.
        _updatingUi = true;
        try
        {
            var r = Canvas.CurrentRun();
            var items = (List<string>)_fontBox.ItemsSource!;
            // A null font selects index 0, the design-font entry.
            int idx = r.Font is null ? 0 : items.IndexOf(r.Font);
            // A font that is not in the list yet is appended and selected. The source is cleared
            // and set again because adding to a List does not notify the combo box.
            if (idx < 0)
            {
                items.Add(r.Font!);
                _fontBox.ItemsSource = null; _fontBox.ItemsSource = items;
                idx = items.Count - 1;
            }
            _fontBox.SelectedIndex = idx;
            var sizes = (List<string>)_sizeBox.ItemsSource!;
            // The size is shown with at most one decimal, so 10.5 becomes "10.5" and 12 becomes
            // "12".
            var sizeText = r.Size.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            // An unknown size is added and the list is re-sorted numerically, so "13" lands
            // between "12" and "14" instead of after "120" as a string sort would put it.
            if (!sizes.Contains(sizeText)) { sizes.Add(sizeText); sizes.Sort((a, b) => double.Parse(a, System.Globalization.CultureInfo.InvariantCulture).CompareTo(double.Parse(b, System.Globalization.CultureInfo.InvariantCulture))); _sizeBox.ItemsSource = null; _sizeBox.ItemsSource = sizes; }
            _sizeBox.SelectedItem = sizeText;
            if (_boldBtn is not null) _boldBtn.IsChecked = r.Bold;
            if (_italicBtn is not null) _italicBtn.IsChecked = r.Italic;
            if (_underBtn is not null) _underBtn.IsChecked = r.Underline;
            if (_strikeBtn is not null) _strikeBtn.IsChecked = r.Strike;
            if (_animBox is not null)
            {
                var sel = Canvas.Selected.FirstOrDefault();
                _animBox.IsEnabled = sel is not null;
                // Only the first selected element decides the shown animation. If its kind is not
                // in AnimationChoices, FindIndex returns -1 and the selection is cleared.
                _animBox.SelectedIndex = sel is null ? 0 : Array.FindIndex(AnimationChoices, a => a.Kind == sel.Animation);
            }
            // The transition box follows the current slide and is left untouched when there is
            // none.
            if (_transBox is not null && CurrentSlide is { } s)
                _transBox.SelectedIndex = Array.FindIndex(TransitionChoices, t => t.Kind == s.Transition);
        }
        finally { _updatingUi = false; }
    }

    /// <summary>
    /// Builds the Insert tab with object, line and text strips; most buttons carry a full label
    /// from FullLabel.
    /// </summary>
    Control InsertTab()
    {
        var objects = Strip(
            UiKit.Tool(MaterialIconKind.FormatText, "Textfeld", InsertTextBox, FullLabel("Textfeld")),
            ShapeMenuButton(FullLabel("Form")),
            UiKit.Tool(MaterialIconKind.ImageOutline, "Bild aus Datei", () => InsertImageAsync(), FullLabel("Bild")),
            MenuButton(MaterialIconKind.TableLarge, "Tabelle", FullLabel("Tabelle"),
                ("2 × 2", () => InsertTable(2, 2)), ("3 × 3", () => InsertTable(3, 3)),
                ("4 × 3", () => InsertTable(4, 3)), ("5 × 4", () => InsertTable(5, 4)),
                ("Andere Größe …", () => InsertTableDialogAsync())),
            MenuButton(MaterialIconKind.ChartBar, "Diagramm", FullLabel("Diagramm"),
                ("Säulen", () => InsertChart(ChartKind.Column)), ("Balken", () => InsertChart(ChartKind.Bar)),
                ("Linie", () => InsertChart(ChartKind.Line)), ("Kreis", () => InsertChart(ChartKind.Pie)),
                ("Ring", () => InsertChart(ChartKind.Donut))));
        var lines = Strip(
            UiKit.Tool(MaterialIconKind.VectorLine, "Linie", () => InsertShape(ShapeKind.Line)),
            UiKit.Tool(MaterialIconKind.ArrowRight, "Pfeil", () => InsertShape(ShapeKind.Arrow)));
        // The date is formatted with the German culture: day, full month name, four-digit year.
        var text = Strip(
            UiKit.Tool(MaterialIconKind.CalendarOutline, "Datum einfügen", () => InsertTextSnippet(DateTime.Now.ToString("d. MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))), FullLabel("Datum")),
            UiKit.Tool(MaterialIconKind.Numeric, "Foliennummer einfügen", InsertSlideNumbers, FullLabel("Foliennummern")),
            UiKit.Tool(MaterialIconKind.QrcodeScan, "QR-Code (Link als Code auf der Folie)", () => InsertQrAsync(), FullLabel("QR-Code")));
        return Ribbon(objects, lines, text);
    }
}
