/*
 * Drives the editor window on the headless Avalonia platform with simulated mouse and keys, and
 * checks how objects on a slide move, resize, restack, copy, paste and snap. Each test builds a
 * fresh Editor, which opens a window, inserts a rectangle through the ribbon and leaves it
 * selected with the canvas focused. Positions are given in slide units and turned into window
 * points by the canvas's At and Centre. Drag distances are window pixels, so the expected change
 * in slide units is the distance divided by EffectiveScale.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SlideBeam.App;
using SlideBeam.Core.Model;
using Xunit;

namespace SlideBeam.Tests;

/// <summary>Objekte auf der Folie bearbeiten, im Programmfenster mit Maus und Tastatur wie ein Benutzer.</summary>
public class CanvasTests
{
    /// <summary>Das Editorfenster mit einem Rechteck, eingefügt über das Menüband (Einfügen › Form › Rechteck).</summary>
    sealed class Editor
    {
        /// <summary>
        /// A new window per Editor, so no test sees another test's slides or undo history.
        /// </summary>
        public readonly Window W = Ui.Open();
        /// <summary>
        /// The only SlideCanvas in the window; Single throws if the layout ever holds none or
        /// several.
        /// </summary>
        public readonly SlideCanvas Canvas;
        public readonly ShapeElement Rect;

        public Editor()
        {
            // The canvas is looked up before the ribbon clicks, so it is the editor's canvas and
            // not something inside the shape flyout.
            Canvas = W.GetVisualDescendants().OfType<SlideCanvas>().Single();
            W.Tab("Einfügen");
            W.Press<Button>("Form einfügen");
            // Die Formengalerie öffnet als Flyout über dem Fenster.
            W.Press<Button>("Rechteck");
            // The rectangle is found as the one selected element right after insertion; the cast
            // fails the test if the selection is anything other than a single ShapeElement.
            Rect = (ShapeElement)Canvas.Selected.Single();
            // Focus on the canvas lets Ctrl+Z, Delete, Tab and the other keys in the tests reach
            // it instead of the ribbon button that was pressed last.
            Canvas.Focus();
        }

        /// <summary>
        /// Sends a press, two moves with the left button held (halfway, then the full way) and a
        /// release, passing mods to every event so Shift stays held for the whole gesture.
        /// </summary>
        public void Drag(Point from, Vector by, RawInputModifiers mods = RawInputModifiers.None)
        {
            W.MouseDown(from, MouseButton.Left, mods);
            W.MouseMove(from + by / 2, mods | RawInputModifiers.LeftMouseButton);
            W.MouseMove(from + by, mods | RawInputModifiers.LeftMouseButton);
            W.MouseUp(from + by, MouseButton.Left, mods);
            // Runs the queued dispatcher work, so the model and the properties pane are up to date
            // before the caller asserts.
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>
        /// The current slide's live element list, in stacking order from bottom to top, as the
        /// to-front test relies on.
        /// </summary>
        public List<Element> Elements => Canvas.Slide!.Elements;

        /// <summary>Der Text des Felds unter dieser Beschriftung im Eigenschaftenbereich.</summary>
        public string? Field(string label) =>
            ((Panel)W.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == label).Parent!).Children.OfType<TextBox>().Single().Text;
    }

    /// <summary>
    /// Snapping is switched off first, so the rectangle lands exactly where the pointer moved it.
    /// </summary>
    [AvaloniaFact]
    public void Dragging_moves_by_the_distance_over_the_scale_and_undo_puts_it_back()
    {
        var ed = new Editor();
        ed.Canvas.SnapEnabled = false;
        var r = ed.Rect;
        // Example: at scale 0.5, a drag of 120 by 45 pixels moves the rectangle 240 by 90 slide
        // units.
        var (x, y, s) = (r.X, r.Y, ed.Canvas.EffectiveScale);
        ed.Drag(ed.Canvas.Centre(r), new Vector(120, 45));
        Assert.Equal(x + 120 / s, r.X, 6);
        Assert.Equal(y + 45 / s, r.Y, 6);
        // Der Eigenschaftenbereich zeigt die neue Lage, ohne neu zu wählen.
        Assert.Equal(r.X.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("de-DE")), ed.Field("X"));

        ed.W.Key(Key.Z, RawInputModifiers.Control);
        // The element is looked up again by Id rather than reusing r, so the check holds whether
        // undo puts back the same instance or a new one.
        var back = ed.Elements.Single(e => e.Id == r.Id);
        Assert.Equal((x, y), (back.X, back.Y));
    }

    [AvaloniaFact]
    public void Shift_resize_keeps_the_aspect_ratio_and_locked_elements_stay()
    {
        var ed = new Editor();
        var r = ed.Rect;
        // Example: a 400 × 200 rectangle at scale 0.5 dragged 60 px right grows to 520 wide, and
        // Shift makes it 260 high, keeping 2:1.
        var (w, h, s) = (r.W, r.H, ed.Canvas.EffectiveScale);
        // Der Griff unten rechts, nach rechts weiter als nach unten: die Breite bestimmt den Maßstab.
        ed.Drag(ed.Canvas.At(r.X + r.W, r.Y + r.H), new Vector(60, 10), RawInputModifiers.Shift);
        Assert.Equal(w + 60 / s, r.W, 6);
        Assert.Equal(w / h, r.W / r.H, 6);

        // Once locked, neither a move from the centre, nor a drag on the corner handle, nor Delete
        // may change the rectangle or remove it.
        r.Locked = true;
        var (x, y, rw) = (r.X, r.Y, r.W);
        ed.Drag(ed.Canvas.Centre(r), new Vector(80, 80));
        ed.Drag(ed.Canvas.At(r.X + r.W, r.Y + r.H), new Vector(40, 40));
        ed.W.Key(Key.Delete);
        Assert.Equal((x, y, rw), (r.X, r.Y, r.W));
        Assert.Contains(r, ed.Elements);
    }

    [AvaloniaFact]
    public void To_front_and_to_back_keep_the_order_of_the_selected_elements()
    {
        var ed = new Editor();
        // On the new title slide the two placeholders come before the inserted rectangle, so the
        // list starts as bottom, middle, rectangle.
        var (bottom, middle, r) = (ed.Elements[0], ed.Elements[1], ed.Rect);
        // Umschalt+Klick nimmt den untersten Platzhalter zum Rechteck dazu.
        var p = ed.Canvas.At(bottom.X + 10, bottom.Y + 10);
        ed.W.MouseDown(p, MouseButton.Left, RawInputModifiers.Shift);
        ed.W.MouseUp(p, MouseButton.Left, RawInputModifiers.Shift);
        Assert.Equal(2, ed.Canvas.Selected.Count);
        ed.W.Press<Button>("In den Vordergrund");
        // To front lifts the selected bottom and rectangle above middle but keeps bottom below the
        // rectangle; to back then drops both under middle, again in their own order.
        Assert.Equal([middle, bottom, r], ed.Elements);
        ed.W.Press<Button>("In den Hintergrund");
        Assert.Equal([bottom, r, middle], ed.Elements);
    }

    [AvaloniaFact]
    public void Copy_paste_on_another_slide_delete_and_tab_order()
    {
        var ed = new Editor();
        var r = ed.Rect;
        ed.W.Key(Key.C, RawInputModifiers.Control);
        // Ctrl+M adds a new slide and shows it, so the copied rectangle is not on the slide the
        // paste goes to.
        ed.W.Key(Key.M, RawInputModifiers.Control);
        Assert.DoesNotContain(r, ed.Elements);

        ed.W.Key(Key.V, RawInputModifiers.Control);
        var pasted = Assert.Single(ed.Canvas.Selected);
        Assert.Contains(pasted, ed.Elements);
        Assert.NotEqual(r.Id, pasted.Id);
        // The first paste gets a new Id but the same position and size, since nothing lies at that
        // place on the new slide yet.
        Assert.Equal((r.X, r.Y, r.W, r.H), (pasted.X, pasted.Y, pasted.W, pasted.H));
        // Ein zweites Einfügen läge genau auf dem ersten und wird versetzt.
        ed.W.Key(Key.V, RawInputModifiers.Control);
        var second = Assert.Single(ed.Canvas.Selected);
        Assert.True(second.X > pasted.X && second.Y > pasted.Y);

        ed.W.Key(Key.Delete);
        Assert.Empty(ed.Canvas.Selected);
        Assert.DoesNotContain(second, ed.Elements);
        Assert.Contains(pasted, ed.Elements);

        // Tab geht in Stapelreihenfolge weiter und ringsum, Umschalt+Tab zurück.
        var els = ed.Elements.ToList();
        // With N elements this presses Tab N+1 times, so the last press wraps from the top element
        // back to the first.
        foreach (var expected in els.Append(els[0]))
        {
            ed.W.Key(Key.Tab);
            Assert.Same(expected, Assert.Single(ed.Canvas.Selected));
        }
        // Shift+Tab from the first element goes back around to the last one.
        ed.W.Key(Key.Tab, RawInputModifiers.Shift);
        Assert.Same(els[^1], Assert.Single(ed.Canvas.Selected));
    }

    [AvaloniaFact]
    public void A_drag_ending_3px_from_the_slide_centre_snaps_onto_it_only_with_snapping()
    {
        var ed = new Editor();
        var r = ed.Rect;
        // Nur das Rechteck bleibt, damit allein Folienrand und -mitte Fangziele sind.
        while (ed.Elements.Count > 1) { ed.W.Key(Key.Escape); ed.W.Key(Key.Tab); ed.W.Key(Key.Delete); }
        // The rectangle's centre before any drag, which the test takes to be the slide centre.
        var (mx, my, s) = (r.X + r.W / 2, r.Y + r.H / 2, ed.Canvas.EffectiveScale);

        foreach (var snap in new[] { true, false })
        {
            // The first drag always runs without snapping, moving the rectangle 150 by 100 pixels
            // away from its start.
            ed.Canvas.SnapEnabled = false;
            ed.Drag(ed.Canvas.Centre(r), new Vector(150, 100));
            ed.Canvas.SnapEnabled = snap;
            // Ein anderer Griffpunkt als beim letzten Drücken, sonst zählte es als Doppelklick.
            ed.Drag(ed.Canvas.Centre(r) + new Vector(20, 20), new Vector(-147, -97));
            // Without snapping the 3 pixels stay; at scale 0.5 that is 6 slide units on each axis.
            var off = snap ? 0 : 3 / s;
            Assert.Equal(mx + off, r.X + r.W / 2, 6);
            Assert.Equal(my + off, r.Y + r.H / 2, 6);
        }
    }
}
