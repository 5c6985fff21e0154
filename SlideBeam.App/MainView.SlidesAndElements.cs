/*
 * Handles the slide thumbnail list and the elements on the editing canvas, including the
 * properties panel for them. Slide operations (add, duplicate, delete, hide, move, drag
 * reordering) pass their list change to Change, usually with the index to select afterwards.
 * Element operations (arranging, locking, property edits) first end text editing. They then take a
 * snapshot of the current slide through _doc.Snapshot, change the model, call MarkChanged, redraw
 * the canvas and schedule a thumbnail refresh. RefreshProperties rebuilds the panel from scratch,
 * and the editor factories Num, ColorButton, Choice and Check wrap every apply callback in that
 * same sequence.
 */
#nullable enable

using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using SkiaSharp;
using SlideBeam.Core.Model;
using SlideBeam.App.Render;
using SlideBeam.App.Views;
using Peldevio.Ui;

namespace SlideBeam.App;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// A custom drag format that carries the dragged slide's index as invariant-culture text. The
    /// drop handler reacts only to this format, so other drag data is ignored.
    /// </summary>
    private static readonly DataFormat<string> SlideFormat = DataFormat.CreateStringApplicationFormat("slidebeam.slide");

    /// <summary>
    /// Makes one thumbnail control both a drag source and a drop target for its slide position
    /// index. A drop from another thumbnail becomes MoveSlide(from, index).
    /// </summary>
    private void AttachSlideDrag(Control c, int index)
    {
        // Per-control closure state. The pressing event is kept because DoDragDropAsync needs the
        // pointer event that started the gesture.
        Point? start = null;
        PointerPressedEventArgs? press = null;
        c.PointerPressed += (_, e) => { if (e.GetCurrentPoint(c).Properties.IsLeftButtonPressed) { start = e.GetPosition(c); press = e; } };
        // Releasing the button clears the start point, so a later move cannot begin a drag.
        c.PointerReleased += (_, _) => start = null;
        c.PointerMoved += async (_, e) =>
        {
            if (start is not { } s || press is null || !e.GetCurrentPoint(c).Properties.IsLeftButtonPressed) return;
            // Only vertical travel counts. Pressed at Y=40, a move to Y=47 does nothing, while
            // Y=51 (11 units) starts the drag.
            if (Math.Abs(e.GetPosition(c).Y - s.Y) < 10) return;
            // The start point is cleared before awaiting, so PointerMoved events during the
            // running drag cannot start a second drag.
            start = null;
            var data = new DataTransfer();
            data.Add(DataTransferItem.Create(SlideFormat, index.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Move);
        };
        DragDrop.SetAllowDrop(c, true);
        c.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // A drop onto the slide's own thumbnail, or with unparsable data, is left unhandled
            // and changes nothing.
            if (e.DataTransfer.TryGetValue(SlideFormat) is string s && int.TryParse(s, out var from) && from != index)
            {
                e.Handled = true;
                MoveSlide(from, index);
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    /// <summary>
    /// Rebuilds every thumbnail item from P.Slides. _updatingUi is raised around the assignments so
    /// code that checks it can tell these selection changes come from here.
    /// </summary>
    private void RefreshThumbs()
    {
        _updatingUi = true;
        _thumbs.ItemsSource = P.Slides.Select((s, i) => new ThumbItem(i, s)).ToList();
        // DeleteSlide never removes the last slide, so the upper bound stays at least 0 and the
        // clamp range is valid.
        _thumbs.SelectedIndex = Math.Clamp(_slideIndex, 0, P.Slides.Count - 1);
        _updatingUi = false;
        UpdateStatus();
    }

    /// <summary>
    /// Only "new slide after" and the two move entries use index. Duplicate, hide and delete act on
    /// the current slide (_slideIndex).
    /// </summary>
    private ContextMenu SlideMenu(int index)
    {
        var m = new ContextMenu();
        m.Items.Add(MenuEntry("Neue Folie danach", MaterialIconKind.Plus, () => { _slideIndex = index; AddSlide("inhalt"); }));
        m.Items.Add(MenuEntry("Duplizieren", MaterialIconKind.ContentDuplicate, DuplicateSlide));
        m.Items.Add(MenuEntry(P.Slides[index].Hidden ? "Einblenden" : "Ausblenden", MaterialIconKind.EyeOffOutline, ToggleHidden));
        m.Items.Add(new Separator());
        // On the first or last slide these moves fall outside the list and MoveSlide ignores them.
        m.Items.Add(MenuEntry("Nach oben", MaterialIconKind.ArrowUpThin, () => MoveSlide(index, index - 1)));
        m.Items.Add(MenuEntry("Nach unten", MaterialIconKind.ArrowDownThin, () => MoveSlide(index, index + 1)));
        m.Items.Add(new Separator());
        m.Items.Add(MenuEntry("Löschen", MaterialIconKind.DeleteOutline, DeleteSlide));
        return m;
    }

    // ---------------- slide operations ----------------
    private void AddSlide(string layout)
    {
        // The new slide goes directly after the current one, and the second argument to Change
        // selects it.
        var slide = Layouts.Create(layout, P);
        Change(() => P.Slides.Insert(_slideIndex + 1, slide), _slideIndex + 1);
    }

    private void DuplicateSlide()
    {
        if (CurrentSlide is not { } current) return;
        var copy = current.Duplicate();
        Change(() => P.Slides.Insert(_slideIndex + 1, copy), _slideIndex + 1);
    }

    private void DeleteSlide()
    {
        if (P.Slides.Count <= 1) { Dialogs.Toast("Die letzte Folie bleibt erhalten."); return; }
        // The selection index is computed before removal, and Count - 2 is the last index
        // afterwards. With 5 slides, deleting index 4 selects 3, while deleting index 1 selects
        // the slide that moved into position 1.
        Change(() => P.Slides.RemoveAt(_slideIndex), Math.Min(_slideIndex, P.Slides.Count - 2));
    }

    private void ToggleHidden()
    {
        if (CurrentSlide is not { } s) return;
        // No index is passed, so the selection stays on the current slide.
        Change(() => s.Hidden = !s.Hidden);
    }

    private void MoveSlide(int from, int to)
    {
        // Out-of-range targets and no-op moves return before any change is recorded.
        if (to < 0 || to >= P.Slides.Count || from == to) return;
        Change(() =>
        {
            // Removing first shifts later slides down, and inserting at to leaves the slide at
            // index to. For [A,B,C,D] with 0→2, the result is [B,C,A,D].
            var s = P.Slides[from];
            P.Slides.RemoveAt(from);
            P.Slides.Insert(to, s);
        }, to);
    }

    // ----- canvas / element manipulation -----
    private void ShowCanvasMenu(Point at)
    {
        // The entries depend on three states: text editing, an element selection, or an empty
        // selection.
        var menu = new ContextMenu();

        if (Canvas.IsEditingText)
        {
            // Im Textbearbeitungsmodus nur Zwischenablage- und Markierungsbefehle
            menu.Items.Add(MenuEntry("Ausschneiden", MaterialIconKind.ContentCut, () => Canvas.CopyAsync(true), "Ctrl+X"));
            menu.Items.Add(MenuEntry("Kopieren", MaterialIconKind.ContentCopy, () => Canvas.CopyAsync(false), "Ctrl+C"));
            menu.Items.Add(MenuEntry("Einfügen", MaterialIconKind.ContentPaste, () => Canvas.PasteAsync(), "Ctrl+V"));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuEntry("Alles markieren", MaterialIconKind.SelectAll, Canvas.SelectAll, "Ctrl+A"));
        }
        else if (Canvas.Selected.Count > 0)
        {
            menu.Items.Add(MenuEntry("Ausschneiden", MaterialIconKind.ContentCut, () => Canvas.CopyAsync(true), "Ctrl+X"));
            menu.Items.Add(MenuEntry("Kopieren", MaterialIconKind.ContentCopy, () => Canvas.CopyAsync(false), "Ctrl+C"));
            menu.Items.Add(MenuEntry("Einfügen", MaterialIconKind.ContentPaste, () => Canvas.PasteAsync(), "Ctrl+V"));
            menu.Items.Add(MenuEntry("Duplizieren", MaterialIconKind.ContentDuplicate, Canvas.Duplicate, "Ctrl+D"));
            menu.Items.Add(new Separator());
            // Text editing is offered only for a single non-line shape or a table.
            if (Canvas.Selected.Count == 1 && Canvas.Selected[0] is ShapeElement { IsLine: false } or TableElement)
                menu.Items.Add(MenuEntry("Text bearbeiten", MaterialIconKind.FormatText, () => Canvas.BeginEdit(Canvas.Selected[0]), "F2"));
            if (Canvas.Selected.Count == 1 && Canvas.Selected[0] is ChartElement c) menu.Items.Add(MenuEntry("Diagrammdaten bearbeiten …", MaterialIconKind.ChartLine, () => EditChartAsync(c)));
            // int.MaxValue and int.MinValue act as markers for "to front" and "to back" in
            // Arrange.
            menu.Items.Add(MenuEntry("In den Vordergrund", MaterialIconKind.ArrangeBringToFront, () => Arrange(int.MaxValue)));
            menu.Items.Add(MenuEntry("Eine Ebene nach vorne", MaterialIconKind.ArrangeBringForward, () => Arrange(1)));
            menu.Items.Add(MenuEntry("Eine Ebene nach hinten", MaterialIconKind.ArrangeSendBackward, () => Arrange(-1)));
            menu.Items.Add(MenuEntry("In den Hintergrund", MaterialIconKind.ArrangeSendToBack, () => Arrange(int.MinValue)));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuEntry(Canvas.Selected.All(x => x.Locked) ? "Entsperren" : "Sperren", MaterialIconKind.LockOutline, ToggleLock));
            menu.Items.Add(MenuEntry("Löschen", MaterialIconKind.DeleteOutline, Canvas.DeleteSelected, "Delete"));
        }
        else
        {
            menu.Items.Add(MenuEntry("Einfügen", MaterialIconKind.ContentPaste, () => Canvas.PasteAsync(), "Ctrl+V"));
            menu.Items.Add(MenuEntry("Textfeld", MaterialIconKind.FormatText, InsertTextBox));
            menu.Items.Add(MenuEntry("Bild …", MaterialIconKind.ImageOutline, () => InsertImageAsync()));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuEntry("Neue Folie", MaterialIconKind.Plus, () => AddSlide("inhalt"), "Ctrl+M"));
            menu.Items.Add(MenuEntry("Hintergrund …", MaterialIconKind.FormatColorFill, () => BackgroundDialogAsync()));
            menu.Items.Add(MenuEntry("Ab hier präsentieren", MaterialIconKind.Play, () => StartShow(_slideIndex, false), "Shift+F5"));
        }
        menu.PlacementTarget = Canvas;
        menu.Placement = PlacementMode.Pointer;
        menu.Open(Canvas);
    }

    /// <summary>
    /// Changes z-order by moving selected elements within s.Elements, where a higher index is drawn
    /// later, on top.
    /// </summary>
    private void Arrange(int delta)
    {
        if (CurrentSlide is not { } s || Canvas.Selected.Count == 0) return;
        Canvas.EndEdit();
        _doc.Snapshot(_slideIndex);
        // The filter keeps the slide's stacking order rather than the order of selection.
        var sel = s.Elements.Where(Canvas.Selected.Contains).ToList();
        // Raising goes from the top of the stack down, so with a +1 step a lower selected element
        // never hops over a selected one above it that has not moved yet. To front and to back go
        // the other way round, so the moved elements keep their order among themselves.
        foreach (var e in delta is (> 0 and < int.MaxValue) or int.MinValue ? sel.AsEnumerable().Reverse() : sel)
        {
            // Removing first means the clamp range 0..Count allows a move to the very top. For
            // [A,B,C,D], B +1 gives i=1, [A,C,D], then insert at 2, giving [A,C,B,D].
            var i = s.Elements.IndexOf(e);
            s.Elements.RemoveAt(i);
            // To back with selection [B,D] runs reversed. D goes to 0, giving [D,A,B,C], then B
            // goes to 0, giving [B,D,A,C], so B stays below D.
            var target = delta == int.MaxValue ? s.Elements.Count
                       : delta == int.MinValue ? 0
                       : Math.Clamp(i + delta, 0, s.Elements.Count);
            s.Elements.Insert(target, e);
        }
        _doc.MarkChanged();
        Canvas.InvalidateVisual();
        ScheduleThumbs();
    }

    private void ToggleLock()
    {
        // Unlocks only when every selected element is locked. A mixed selection gets locked
        // entirely.
        var lockIt = !Canvas.Selected.All(x => x.Locked);
        _doc.Snapshot(_slideIndex);
        foreach (var e in Canvas.Selected) e.Locked = lockIt;
        _doc.MarkChanged();
        Canvas.InvalidateVisual();
        RefreshProperties();
    }

    /// <summary>Öffnet den passenden Editor (Diagramm, Bild, Bildplatzhalter) zum aktivierten Element.</summary>
    private void OnElementActivated(Element e)
    {
        // Opens the editor matching the element type; other element types do nothing. The async
        // editors are started without awaiting.
        if (e is ChartElement c) EditChartAsync(c);
        else if (e is ImageElement img) ReplaceImageAsync(img);
        else if (e is ShapeElement { Placeholder: "picture" } pic) FillPicturePlaceholderAsync(pic);
    }

    // ============================================================
    // properties panel
    // ============================================================
    private void RefreshProperties()
    {
        // In the compact layout the panel is rebuilt only while its sheet is open.
        if (_compact && !_propsSheetOpen) return;
        _props.Children.Clear();
        var sel = Canvas.Selected;
        if (sel.Count == 0) { SlideProperties(); return; }
        if (sel.Count > 1) { MultiProperties(); return; }
        ElementProperties(sel[0]);
    }

    private static TextBlock Head(string text) => new TextBlock { Text = text, Classes = { "label" }, Margin = new Thickness(0, 6, 0, 0) };

    private Control Row(string label, Control control)
    {
        // The label sits in a fixed 96-unit column and the control fills the rest.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("96,*"), };
        g.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Classes = { "dim" }, FontSize = 12.5 });
        Grid.SetColumn(control, 1);
        g.Children.Add(control);
        return g;
    }

    /// <summary>
    /// Shows the value in German number format. The value is committed when the box loses focus,
    /// parsed by InputParser.ParseNumber.
    /// </summary>
    private TextBox Num(double value, Action<double> apply, string format = "0.#")
    {
        var tb = new TextBox
        {
            Text = value.ToString(format, System.Globalization.CultureInfo.GetCultureInfo("de-DE")),
            MinHeight = 30, Padding = new Thickness(8, 4), HorizontalContentAlignment = HorizontalAlignment.Right,
        };
        TextInputOptions.SetContentType(tb, TextInputContentType.Number);
        // Return hands the focus to the editor; the value is committed by the LostFocus handler.
        tb.KeyDown += (_, e) => { if (e.Key == Key.Return) Focus(); };
        tb.LostFocus += (_, _) =>
        {
            var parsed = InputParser.ParseNumber(tb.Text);
            // Unparsable text is reset to the original value and nothing is recorded.
            if (parsed is not { } v) { tb.Text = value.ToString(format, System.Globalization.CultureInfo.GetCultureInfo("de-DE")); return; }
            // An unchanged value, within 0.0001, creates no snapshot, so refocusing does not add
            // an undo step.
            if (Math.Abs(v - value) < 0.0001) return;
            Canvas.EndEdit();
            _doc.Snapshot(_slideIndex);
            apply(v);
            _doc.MarkChanged();
            Canvas.InvalidateVisual();
            ScheduleThumbs();
            // The captured value is now stale, so the panel is rebuilt to recreate this box with
            // the new number.
            RefreshProperties();
        };
        return tb;
    }

    /// <summary>
    /// The swatch shows the colour resolved against P.Theme. The caption shows a theme colour's
    /// name, a direct colour's stored Value, or noneLabel, with "–" as the last fallback.
    /// </summary>
    private Button ColorButton(string label, ColorRef? current, string? noneLabel, Action<ColorRef?> apply)
    {
        var swatch = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1),
            BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(96, 128, 128, 128)),
            Background = current is { } c ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromUInt32(c.Resolve(P.Theme))) : Brushes.Transparent,
        };
        var caption = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        caption.Children.Add(swatch);
        caption.Children.Add(new TextBlock { Text = current is { } cc ? (cc.IsTheme ? ThemeColorName(cc.ThemeKey) : cc.Value) : noneLabel ?? "–", VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 });
        var b = new Button { Content = caption, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, MinHeight = 30, 
            Classes = { "ghost" }, Padding = new Thickness(8, 4) };
        ToolTip.SetTip(b, label);
        b.Click += (_, _) => ColorPicker.Show(b, P.Theme, noneLabel, d =>
        {
            Canvas.EndEdit();
            _doc.Snapshot(_slideIndex);
            apply(d);
            // Text caches of selected shapes are dropped because the colour can change how their
            // text is drawn.
            foreach (var e in Canvas.Selected.OfType<ShapeElement>()) SlideRenderer.InvalidateText(e);
            _doc.MarkChanged();
            Canvas.InvalidateVisual();
            ScheduleThumbs();
            RefreshProperties();
        }, _mobile);
        return b;
    }

    /// <summary>
    /// Keys starting with "accent" take the rest as a number, so "accent3" becomes "Akzent 3".
    /// Unknown keys are shown unchanged.
    /// </summary>
    private static string ThemeColorName(string key) => key switch
    {
        "bg" => "Hintergrund", "bg2" => "Hintergrund 2", "surface" => "Fläche", "text" => "Text", "text2" => "Text gedämpft",
        _ when key.StartsWith("accent") => "Akzent " + key[6..],
        _ => key,
    };

    private ComboBox Choice<T>(IReadOnlyList<(T Value, string Label)> items, T current, Action<T> apply)
    {
        var cb = new ComboBox { ItemsSource = items.Select(i => i.Label).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 30 };
        // If current is not among the items, IndexOf gives -1 and the first entry is shown without
        // being applied.
        cb.SelectedIndex = Math.Max(0, items.Select(i => i.Value).ToList().IndexOf(current));
        cb.SelectionChanged += (_, _) =>
        {
            // Choosing the value already applied is ignored. current then tracks the last applied
            // value, so later comparisons use it.
            if (cb.SelectedIndex < 0 || EqualityComparer<T>.Default.Equals(items[cb.SelectedIndex].Value, current)) return;
            current = items[cb.SelectedIndex].Value;
            Canvas.EndEdit();
            _doc.Snapshot(_slideIndex);
            apply(current);
            foreach (var e in Canvas.Selected.OfType<ShapeElement>()) SlideRenderer.InvalidateText(e);
            _doc.MarkChanged();
            Canvas.InvalidateVisual();
            ScheduleThumbs();
        };
        return cb;
    }

    private CheckBox Check(string label, bool value, Action<bool> apply)
    {
        var c = new CheckBox { Content = label, IsChecked = value };
        // Each toggle applies and records a snapshot. There is no equality check here.
        c.IsCheckedChanged += (_, _) =>
        {
            Canvas.EndEdit();
            _doc.Snapshot(_slideIndex);
            apply(c.IsChecked == true);
            foreach (var e in Canvas.Selected.OfType<ShapeElement>()) SlideRenderer.InvalidateText(e);
            _doc.MarkChanged();
            Canvas.InvalidateVisual();
            ScheduleThumbs();
        };
        return c;
    }
}
