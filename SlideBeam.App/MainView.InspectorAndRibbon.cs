/*
 * Builds the inspector rows for shapes and the arrange toolbar, applies undoable edits to the
 * selection, and assembles the ribbon with its tab strip. Most edits here follow one sequence:
 * snapshot the current slide for undo, change the model, mark the document changed, redraw the
 * canvas, and schedule thumbnail updates. Where the set of visible rows depends on the new value,
 * the properties panel is rebuilt afterwards. Ribbon tab contents are created on first selection
 * and cached by tab name. Small static helpers compose ribbon groups, tool strips and dropdown
 * menu buttons.
 */
namespace SlideBeam.App;

using Peldevio.Ui;

using SlideBeam.Core.Model;
using SlideBeam.App.Render;
using SlideBeam.App.Services;
using SlideBeam.App.Views;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;

using System;
using System.Linq;
using System.Text.Json;

public sealed partial class MainView : UserControl {

    // =====================================================================
    // Inspektor
    // =====================================================================

    void ShapeProperties(ShapeElement s) {
        // Lines and arrows get only the line section and then return, so fill, border and text
        // rows never appear for them; the arrow checkbox switches the shape between Arrow and
        // Line.
        if (s.IsLine) {
            _props.Children.Add(Head("LINIE"));
            // A line must keep a color, so a null pick falls back to the theme text color, unlike
            // the border picker below, which accepts null.
            _props.Children.Add(Row("Farbe", ColorButton("Linienfarbe", s.LineColor, null, v => s.LineColor = v ?? ColorRef.Theme("text"))));
            // Width is clamped to 0.5–40, so typing 0 stores 0.5.
            _props.Children.Add(Row("Stärke", Num(s.LineWidth, v => s.LineWidth = Math.Clamp(v, .5, 40), "0.#")));
            _props.Children.Add(Row("Art", Choice<LineDash>(
                [(LineDash.Solid, "Durchgezogen"), (LineDash.Dash, "Gestrichelt"), (LineDash.Dot, "Gepunktet")],
                s.Dash, v => s.Dash = v)));
            _props.Children.Add(Check("Pfeilspitze", s.Shape == ShapeKind.Arrow, v => s.Shape = v ? ShapeKind.Arrow : ShapeKind.Line));
            return;
        }
        _props.Children.Add(Head("FÜLLUNG"));
        // The chooser has no image entry, so an image fill is shown as Solid, and picking any
        // entry replaces the image kind.
        _props.Children.Add(Row("Art", Choice<FillKind>(
            [(FillKind.None, "Keine"), (FillKind.Solid, "Farbe"), (FillKind.Gradient, "Verlauf")],
            s.Fill.Kind == FillKind.Image ? FillKind.Solid : s.Fill.Kind,
            v => {
                s.Fill.Kind = v;
                // If both gradient colors are equal, the gradient would look flat, so the second
                // color is set to the accent2 theme color. RefreshProperties then rebuilds the
                // panel, which shows the color rows for the new kind.
                if (v == FillKind.Gradient && s.Fill.Color2 == s.Fill.Color)
                    s.Fill.Color2 = ColorRef.Theme("accent2");
                RefreshProperties();
            })));
        if (s.Fill.Kind is FillKind.Solid or FillKind.Gradient)
            _props.Children.Add(Row(s.Fill.Kind == FillKind.Gradient ? "Von" : "Farbe",
                ColorButton("Füllfarbe", s.Fill.Color, null, v => s.Fill.Color = v ?? ColorRef.Theme("accent1"))));
        if (s.Fill.Kind == FillKind.Gradient) {
            _props.Children.Add(Row("Nach", ColorButton("Zweite Farbe", s.Fill.Color2, null, v => s.Fill.Color2 = v ?? ColorRef.Theme("accent2"))));
            _props.Children.Add(Row("Winkel °", Num(s.Fill.Angle, v => s.Fill.Angle = v, "0.#")));
        }
        _props.Children.Add(Head("RAHMEN"));
        // Here null is allowed and labeled as no border; the width and dash rows below are only
        // built while a border color is set.
        _props.Children.Add(Row("Farbe", ColorButton("Rahmenfarbe", s.LineColor, "Kein Rahmen", v => s.LineColor = v)));
        if (s.LineColor is { }) {
            _props.Children.Add(Row("Stärke", Num(s.LineWidth, v => s.LineWidth = Math.Clamp(v, .5, 40), "0.#")));
            _props.Children.Add(Row("Art", Choice<LineDash>([(LineDash.Solid, "Durchgezogen"), (LineDash.Dash, "Gestrichelt"), (LineDash.Dot, "Gepunktet")], s.Dash, v => s.Dash = v)));
        }
        if (s.Shape == ShapeKind.RoundRect)
            _props.Children.Add(Row("Rundung %", Num(s.Corner * 100, v => s.Corner = Math.Clamp(v / 100, 0, .5), "0")));
        _props.Children.Add(Check("Schatten", s.Shadow, v => s.Shadow = v));
        _props.Children.Add(Head("TEXT"));
        _props.Children.Add(Row("Vertikal", Choice<VAnchor>([(VAnchor.Top, "Oben"), (VAnchor.Middle, "Mitte"), (VAnchor.Bottom, "Unten")], s.Text.Anchor, v => s.Text.Anchor = v)));
        _props.Children.Add(Check("Text bei Überlauf verkleinern", s.Text.ShrinkToFit, v => s.Text.ShrinkToFit = v));
        _props.Children.Add(Check("Überschrift-Schrift", s.Text.Heading, v => s.Text.Heading = v));
        // One field sets all four insets. Left and right take the value, and top and bottom take
        // 66% of it, so entering 12 gives 12 and 7.92. The field shows InsetLeft.
        _props.Children.Add(Row("Innenabstand", Num(s.Text.InsetLeft, v => {
            s.Text.InsetLeft = s.Text.InsetRight = Math.Clamp(v, 0, 200);
            s.Text.InsetTop = s.Text.InsetBottom = Math.Clamp(v * .66, 0, 200);
        }, "0.#")));
    }

    /// <summary>
    /// Editing is ended before the snapshot, then the action runs. The panel is rebuilt last
    /// because a table edit can change the rows it shows.
    /// </summary>
    void TableEdit(TableElement t, Action a) {
        Canvas.EndEdit();
        _doc.Snapshot(_slideIndex);
        a();
        _doc.MarkChanged();
        Canvas.InvalidateVisual();
        ScheduleThumbs();
        RefreshProperties();
    }

    void ArrangeSection() {
        _props.Children.Add(Head("ANORDNEN"));
        WrapPanel tools = new();
        // int.MaxValue and int.MinValue move the selection all the way to the front or back, while
        // ±1 moves it one layer.
        tools.Children.Add(UiKit.Tool(MaterialIconKind.ArrangeBringToFront, "In den Vordergrund", () => Arrange(int.MaxValue)));
        tools.Children.Add(UiKit.Tool(MaterialIconKind.ArrangeBringForward, "Eine Ebene nach vorne", () => Arrange(1)));
        tools.Children.Add(UiKit.Tool(MaterialIconKind.ArrangeSendBackward, "Eine Ebene nach hinten", () => Arrange(-1)));
        tools.Children.Add(UiKit.Tool(MaterialIconKind.ArrangeSendToBack, "In den Hintergrund", () => Arrange(int.MinValue)));
        tools.Children.Add(UiKit.Tool(MaterialIconKind.AlignHorizontalCenter, "Auf der Folie horizontal zentrieren", () => CenterOnSlide(true)));
        tools.Children.Add(UiKit.Tool(MaterialIconKind.AlignVerticalCenter, "Auf der Folie vertikal zentrieren", () => CenterOnSlide(false)));
        // The icon is chosen when the panel is built: it shows the unlock icon only when every
        // selected element is locked.
        tools.Children.Add(UiKit.Tool(Canvas.Selected.All(x => x.Locked) ? MaterialIconKind.LockOpen : MaterialIconKind.Lock, "Sperren/Entsperren", ToggleLock));
        tools.Children.Add(UiKit.Tool(MaterialIconKind.ContentDuplicate, "Duplizieren (Strg+D)", Canvas.Duplicate));
        tools.Children.Add(UiKit.Tool(MaterialIconKind.DeleteOutline, "Löschen (Entf)", Canvas.DeleteSelected));
        _props.Children.Add(tools);
    }

    void CenterOnSlide(bool horizontal) {
        // An empty selection returns before the snapshot, so it leaves no undo entry.
        if (Canvas.Selected.Count == 0) return;
        Rect r = SelectionRect();
        _doc.Snapshot(_slideIndex);
        // The shift is the slide center minus the selection center. With a slide width of 1280 and
        // a selection at X 100 with width 200, dx is 640 − 200 = 440. Every element moves by the
        // same amount, so their relative layout is kept.
        double dx = horizontal ? P.Width / 2 - (r.X + r.Width / 2) : 0;
        double dy = horizontal ? 0 : P.Height / 2 - (r.Y + r.Height / 2);
        foreach (Element e in Canvas.Selected) { e.X += dx; e.Y += dy; }
        _doc.MarkChanged();
        Canvas.InvalidateVisual();
        ScheduleThumbs();
    }

    void ResetImageSize(ImageElement img) {
        // If the image data cannot be turned into a bitmap, the method returns before the
        // snapshot.
        var bmp = SlideRenderer.Image(img.Data);
        if (bmp is null) return;
        _doc.Snapshot(_slideIndex);
        double w = bmp.Size.Width, h = bmp.Size.Height;
        // The image is fitted into 80% of the slide and never enlarged. For a 4000×3000 bitmap on
        // a 1280×720 slide, the scale is min(1, 0.256, 0.192) = 0.192, which gives 768×576.
        // Cropping is cleared as well.
        double scale = Math.Min(1, Math.Min(P.Width * 0.8 / w, P.Height * 0.8 / h));
        img.W = Math.Round(w * scale); img.H = Math.Round(h * scale);
        img.CropLeft = img.CropRight = img.CropTop = img.CropBottom = 0;
        _doc.MarkChanged();
        Canvas.InvalidateVisual();
        RefreshProperties();
        ScheduleThumbs();
    }

    // =====================================================================
    // Menüband
    // =====================================================================

    void BuildTabStrip() {
        // The strip is cleared first so rebuilding does not duplicate buttons.
        _tabStrip.Children.Clear();
        foreach (string t in TabNames) {
            RadioButton rb = new() { Content = t, Tag = t, GroupName = "ribbon",
                Classes = { "tab" } };
            rb.Click += (_, _) => {
                // The file tab opens the backstage instead of a ribbon. Its radio button is
                // unchecked and the previous tab is selected again, so the strip and ribbon stay
                // consistent.
                if (t == "Datei") {
                    ShowBackstage();
                    rb.IsChecked = false;
                    SelectTab(_currentTab);
                    return;
                }
                SelectTab(t);
            };
            _tabStrip.Children.Add(rb);
        }
    }

    void SelectTab(string key) {
        _currentTab = key;
        // Checked states are set here as well, so selecting a tab from code also updates the
        // strip.
        foreach (RadioButton rb in _tabStrip.Children.OfType<RadioButton>())
            rb.IsChecked = (string)rb.Tag == key;
        // A tab is built once and then reused from _tabs. An unknown key builds the Start tab but
        // caches it under that unknown key.
        if (!_tabs.TryGetValue(key, out Control ribbon)) {
            ribbon = key switch {
                "Start" => StartTab(),
                "Einfügen" => InsertTab(),
                "Entwurf" => DesignTab(),
                "Übergänge" => TransitionTab(),
                "Animationen" => AnimationTab(),
                "Präsentation" => ShowTab(),
                "Ansicht" => ViewTab(),
                _ => StartTab()
            };
            _tabs[key] = ribbon;
        }
        _ribbonHost.Content = ribbon;
        // Cached ribbons can be out of date, so their state is refreshed each time one is shown.
        RefreshRibbonState();
    }

    private static Control Ribbon(params Control[] groups) {
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        for (int i = 0; i < groups.Length; i++) {
            // Separators go only between groups, never before the first group or after the last.
            if (i > 0) strip.Children.Add(UiKit.VSep());
            strip.Children.Add(groups[i]);
        }
        return UiKit.HScroll(strip);
    }

    /// <summary>Mehrere Werkzeuge in einer nicht umbrechenden Zeile.</summary>
    static StackPanel Strip(params Control[] items) {
        StackPanel p = new() { Orientation = Orientation.Horizontal, Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center };
        foreach (Control it in items) p.Children.Add(it);
        return p;
    }

    /// <summary>Klappmenü unter großem Werkzeug.</summary>
    static Button MenuButton(MaterialIconKind kind, string tip, string label,
            params (string label, Action click)[] items) {
        StackPanel face = new() { Orientation = Orientation.Horizontal, Spacing = 3 };
        face.Children.Add(UiKit.IconLabel(kind, label));
        face.Children.Add(UiKit.Icon(MaterialIconKind.ChevronDown, 13));
        Button b = new() { Content = face, Classes = { "tool" } };
        ToolTip.SetTip(b, tip);
        MenuFlyout flyout = new();
        foreach (var (text, click) in items) {
            // A "-" entry becomes a separator. An item with a null action is added with no click
            // handler.
            if (text == "-") { flyout.Items.Add(new Separator()); continue; }
            MenuItem mi = new() { Header = text };
            if (click != null) mi.Click += (_, _) => click();
            flyout.Items.Add(mi);
        }
        b.Flyout = flyout;
        return b;
    }

    /// <summary>An/aus-Werkzeug ohne Tastaturfokus.</summary>
    ToggleButton FormatToggle(MaterialIconKind kind, string tip, Action click) {
        var b = UiKit.Toggle(kind, tip, click);
        // The toggle cannot take keyboard focus, so clicking it leaves focus where it was.
        b.Focusable = false;
        return b;
    }
}
