/*
 * Shows one slide of a presentation, lets the user select and edit its elements, and keeps screen
 * and slide coordinates in step. SlideMatrix maps slide units to control pixels from the fit
 * scale, zoom and pan, and ToSlide reverses it, so hit tests, handles, snapping and drags all work
 * in slide units. A left press chooses a Drag mode and snapshots the selection's geometry in _orig
 * and the first selected element's transform in _frame. Moves then rewrite elements from those
 * snapshots, and release or lost capture finishes the gesture. Every mutation is wrapped between
 * BeforeChange and Changed, which raises AfterChange. The text-editing hooks get the first chance
 * at each pointer and key event.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using SlideBeam.App.Render;
using SlideBeam.Core.Model;

namespace SlideBeam.App;

/// <summary>
/// Die Folienfläche des Editors: zeigt die aktuelle Folie eingepasst (Zoom 1) oder vergrößert, wählt Objekte
/// aus, verschiebt, skaliert und dreht sie (mit Einrasten und Hilfslinien), Raster, Tastatur und Zwischenablage.
/// Die Textbearbeitung steht in SlideCanvas.Text.cs.
/// </summary>
public sealed partial class SlideCanvas : Control
{
    const double FitMargin = 24;     // px rund um die eingepasste Folie
    const double SnapPx = 6;         // Fangweite in Bildschirmpixeln
    const double GridStep = 40;      // Rasterweite in Folieneinheiten
    const double CopyOffset = 20;    // Versatz von Kopien, die sonst genau auf dem Original lägen
    const double RotateGap = 24;     // px zwischen Oberkante und Drehgriff

    // Griffe in Anteilen der Elementgröße: Ecken und Kantenmitten im Uhrzeigersinn ab oben links; Index 8 = Drehen.
    static readonly (double X, double Y)[] Grips = [(0, 0), (.5, 0), (1, 0), (1, .5), (1, 1), (.5, 1), (0, 1), (0, .5)];

    // Kopierte Elemente: JSON in einem eigenen Format der Zwischenablage, dazu ihr Text als reiner Text.
    static readonly DataFormat<string> ClipFormat = DataFormat.CreateStringApplicationFormat("SlideBeam.Elements");
    /// <summary>
    /// Polymorphism is attached only to the Element base type, so a List&lt;Element&gt; is written
    /// with a discriminator per item ("shape", "image", "table", "chart") and PasteAsync can read
    /// the concrete types back.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true,   // Diagrammreihen sind Tupel
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                t =>
                {
                    if (t.Type == typeof(Element))
                        t.PolymorphismOptions = new()
                        {
                            DerivedTypes =
                            {
                                new(typeof(ShapeElement), "shape"), new(typeof(ImageElement), "image"),
                                new(typeof(TableElement), "table"), new(typeof(ChartElement), "chart"),
                            }
                        };
                }
            }
        }
    };

    /// <summary>
    /// None means hovering with no gesture; Band is the rubber-band selection rectangle; Pan is a
    /// middle-button drag of the view; LineEnd drags one end of a line shape.
    /// </summary>
    enum Drag { None, Move, Resize, Rotate, LineEnd, Band, Pan }

    /// <summary>
    /// Supplies the slide size for scaling and layout; null until the first Show, and most members
    /// return early or yield defaults while it is null.
    /// </summary>
    private Presentation? _p;
    /// <summary>
    /// Order matters: handle drags, Resize, Rotate and MoveLineEnd act on the first entry, and Tab
    /// continues from the last one.
    /// </summary>
    private readonly List<Element> _selected = new();
    private double _zoom = 1;
    private Vector _pan;             // Verschiebung der Folie aus der Mitte, in px
    private Drag _drag;
    private int _handle;
    private bool _changed;           // der laufende Zug hat die Folie verändert (BeforeChange ist gefallen)
    /// <summary>
    /// _downCtl and _lastCtl are control pixels at the press and at the last pan step; _downSlide
    /// is the press point in slide units and one band corner, with _bandEnd as the opposite corner.
    /// </summary>
    private Point _downCtl, _lastCtl, _downSlide, _bandEnd;
    private Element? _pressed;       // schon gewähltes Element unter einem einfachen Klick
    private Matrix _frame;           // Element-Matrix des gegriffenen Elements beim Drücken
    /// <summary>
    /// Geometry at press time, so each move sets positions from the start of the drag plus the
    /// total offset instead of adding up small steps and drifting.
    /// </summary>
    private List<(Element E, double X, double Y, double W, double H)> _orig = new();
    /// <summary>
    /// Snap guides in slide units; Vertical lines sit at an X, horizontal ones at a Y. Rebuilt on
    /// each move and cleared on press and release.
    /// </summary>
    private readonly List<(bool Vertical, double At)> _guides = new();
    /// <summary>
    /// Last cursor kind applied, so a new Cursor is created only when the hover kind changes.
    /// </summary>
    private StandardCursorType _cursor;

    public SlideCanvas()
    {
        // Needed for OnKeyDown to receive keys after OnPointerPressed calls Focus().
        Focusable = true;
        // When zoomed, the slide extends past the control and would otherwise draw over
        // neighbouring controls.
        ClipToBounds = true;
    }

    public bool TouchMode { get; set; }
    public bool SnapEnabled { get; set; }
    public bool ShowGrid { get; set; }

    public event Action? BeforeChange, AfterChange, SelectionChanged, TextStateChanged, ZoomChanged;
    public event Action<Element>? ElementActivated;
    /// <summary>
    /// Raised only when the view is not zoomed in: +1 for the wheel turned down (next), -1 for up
    /// (previous).
    /// </summary>
    public event Action<int>? WheelSlide;
    /// <summary>Rechtsklick: Punkt im Canvas, für das Kontextmenü.</summary>
    public new event Action<Point>? ContextRequested;

    /// <summary>1 = Folie mit Rand eingepasst; größer vergrößert um die Mitte der Ansicht.</summary>
    public double Zoom
    {
        get => _zoom;
        // The setter zooms around the centre of the control, so the slide point in the middle of
        // the view stays in place.
        set => ZoomAt(value, new Point(Bounds.Width / 2, Bounds.Height / 2));
    }

    /// <summary>Bildschirmpixel je Folieneinheit.</summary>
    public double EffectiveScale => _p is null ? 0
        : Math.Max(0.01, Math.Min((Bounds.Width - 2 * FitMargin) / _p.Width, (Bounds.Height - 2 * FitMargin) / _p.Height)) * _zoom;

    public Slide? Slide { get; private set; }
    public IReadOnlyList<Element> Selected => _selected;

    /// <summary>
    /// With keepSelection the running text edit survives and the selection is carried over by Id;
    /// otherwise editing ends and the selection is cleared.
    /// </summary>
    public void Show(Presentation p, Slide s, bool keepSelection = false)
    {
        if (!keepSelection) EndEdit();
        // True on the first call too, because EffectiveScale and the pan limits depend on the
        // slide size.
        var resized = _p is null || _p.Width != p.Width || _p.Height != p.Height;
        _p = p;
        Slide = s;
        // Die Auswahl folgt den Ids, so hält sie auch, wenn die Folie inzwischen eine Kopie ist.
        SetSelection(keepSelection ? s.Elements.Where(e => _selected.Any(x => x.Id == e.Id)).ToList() : []);
        if (resized) { ClampPan(); ZoomChanged?.Invoke(); }
        InvalidateVisual();
    }

    public void Select(Element? e)
    {
        EndEdit();
        SetSelection(e is null ? [] : [e]);
        InvalidateVisual();
    }

    public void SelectAll()
    {
        // While text is being edited, Ctrl+A selects the text, not the elements.
        if (IsEditingText) TextSelectAll();
        else if (Slide is not null) SetSelection(Slide.Elements.ToList());
    }

    private void SetSelection(List<Element> els)
    {
        // Compares references in order, so re-setting the same selection raises no
        // SelectionChanged and triggers no redraw.
        if (els.SequenceEqual(_selected)) return;
        _selected.Clear();
        _selected.AddRange(els);
        InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    /// <summary>Nach einer Änderung: neu zeichnen, dann AfterChange (ein Rückgängig-Schritt).</summary>
    private void Changed()
    {
        // Only selected shapes are passed to the renderer here; the edits that end in Changed act
        // on the selection.
        foreach (var s in _selected.OfType<ShapeElement>()) SlideRenderer.InvalidateText(s);
        InvalidateVisual();
        AfterChange?.Invoke();
    }

    // ---------------------------------------------------------------- Befehle

    public void DeleteSelected()
    {
        EndEdit();
        // Locked elements are neither removed nor deselected; they remain selected after the
        // delete.
        var gone = _selected.Where(e => !e.Locked).ToList();
        // A selection of only locked elements returns before BeforeChange, so no empty
        // BeforeChange/AfterChange pair is raised.
        if (Slide is null || gone.Count == 0) return;
        BeforeChange?.Invoke();
        Slide.Elements.RemoveAll(gone.Contains);
        SetSelection(_selected.Except(gone).ToList());
        Changed();
    }

    public void Duplicate()
    {
        EndEdit();
        if (Slide is null || _selected.Count == 0) return;
        // Iterating the slide, not _selected, clones in stacking order whatever order the elements
        // were picked in.
        AddCopies(Slide.Elements.Where(_selected.Contains).Select(e => e.Clone()).ToList());
    }

    public async Task CopyAsync(bool cut)
    {
        if (IsEditingText) { await TextCopyAsync(cut); return; }
        // Without a clipboard on the top level the copy does nothing, and a cut deletes nothing
        // either.
        if (Slide is null || _selected.Count == 0 || TopLevel.GetTopLevel(this)?.Clipboard is not { } cb) return;
        // In Stapelreihenfolge, damit das Einfügen sie ebenso übereinanderlegt.
        var els = Slide.Elements.Where(_selected.Contains).ToList();
        var item = new DataTransferItem();
        item.Set(ClipFormat, JsonSerializer.Serialize(els, Json));
        // Plain-text fallback for other programs: shape text, and tables as tab-separated cells
        // with one line per row. Images and charts give empty strings, which are dropped. Example:
        // a shape "A" and a 2×2 table give "A\nx\ty\nz\tw".
        var text = string.Join("\n", els.Select(e => e switch
        {
            ShapeElement s => s.Text.PlainText,
            TableElement t => string.Join("\n", t.Cells.Select(r => string.Join("\t", r.Select(c => c.PlainText)))),
            _ => "",
        }).Where(t => t.Length > 0));
        // Elements with no text put only the private JSON format on the clipboard.
        if (text.Length > 0) item.SetText(text);
        var data = new DataTransfer();
        data.Add(item);
        await cb.SetDataAsync(data);
        // Runs after the clipboard write has finished. Locked elements are copied, but
        // DeleteSelected leaves them on the slide.
        if (cut) DeleteSelected();
    }

    /// <summary>Eigene Elemente aus der Zwischenablage, sonst ihr Text als neues Textfeld.</summary>
    public async Task PasteAsync()
    {
        if (IsEditingText) { await TextPasteAsync(); return; }
        if (_p is null || TopLevel.GetTopLevel(this)?.Clipboard is not { } cb) return;
        List<Element>? els = null;
        if (await cb.TryGetValueAsync(ClipFormat) is { } json)
            try { els = JsonSerializer.Deserialize<List<Element>>(json, Json); } catch (JsonException) { }
        // Whitespace-only text adds nothing. The new shape spans 25 %–75 % of the slide width and
        // 40 %–54 % of its height, with trailing whitespace removed.
        if (els is null && await cb.TryGetTextAsync() is { } text && text.Trim().Length > 0)
            els = [new ShapeElement { X = _p.Width * 0.25, Y = _p.Height * 0.4, W = _p.Width * 0.5, H = _p.Height * 0.14, Text = TextBody.Plain(text.TrimEnd(), 24) }];
        if (els is { Count: > 0 } && Slide is not null) AddCopies(els);
    }

    /// <summary>Legt Kopien mit neuen Ids oben auf die Folie, versetzt, solange eine genau auf einem Element läge, und wählt sie.</summary>
    private void AddCopies(List<Element> copies)
    {
        // Callers check Slide before calling, hence the null-forgiving access.
        var els = Slide!.Elements;
        BeforeChange?.Invoke();
        // All copies shift together by CopyOffset until none sits within 0.5 units of an existing
        // element's X and Y. Example: duplicating an element at (100,100) twice yields copies at
        // (120,120) and then (140,140). The copies are not in els yet, so they are compared only
        // with elements already on the slide.
        while (copies.Any(c => els.Any(e => Math.Abs(e.X - c.X) < 0.5 && Math.Abs(e.Y - c.Y) < 0.5)))
            foreach (var c in copies) { c.X += CopyOffset; c.Y += CopyOffset; }
        // Fresh Ids come last, so a clone or pasted element never shares an Id with an original;
        // Show's selection matching by Id depends on that.
        foreach (var c in copies) { c.Id = Element.NewId(); els.Add(c); }
        SetSelection(copies);
        Changed();
    }

    /// <summary>
    /// Returns true when something is selected even if all of it is locked, so the arrow key is
    /// consumed. With nothing selected it returns false and the key is left unhandled.
    /// </summary>
    private bool Nudge(double dx, double dy)
    {
        var movable = _selected.Where(e => !e.Locked).ToList();
        if (movable.Count == 0) return _selected.Count > 0;
        BeforeChange?.Invoke();
        foreach (var e in movable) { e.X += dx; e.Y += dy; }
        Changed();
        return true;
    }

    // ---------------------------------------------------------------- Geometrie

    private Point Origin(double s) => _p is null ? default
        : new((Bounds.Width - _p.Width * s) / 2 + _pan.X, (Bounds.Height - _p.Height * s) / 2 + _pan.Y);

    /// <summary>Folie → Canvas: Skalierung, dann Lage der Folie in der Ansicht.</summary>
    private Matrix SlideMatrix
    {
        get
        {
            // Scale first, then translate. Example: a 1000×600 control with a 960×540 slide at
            // zoom 1 gives s = min(952/960, 552/540) ≈ 0.9917 and an origin of (24, 32.25).
            var s = EffectiveScale;
            var o = Origin(s);
            return Matrix.CreateScale(s, s) * Matrix.CreateTranslation(o.X, o.Y);
        }
    }

    private Point ToSlide(Point controlPoint)
    {
        // EffectiveScale is 0 without a presentation; the floor keeps the division finite.
        var s = Math.Max(EffectiveScale, 0.01);
        var o = Origin(s);
        return new((controlPoint.X - o.X) / s, (controlPoint.Y - o.Y) / s);
    }

    /// <summary>Die Folie darf nur so weit verschoben werden, wie sie über die Ansicht hinausragt.</summary>
    private void ClampPan()
    {
        if (_p is null) return;
        var s = EffectiveScale;
        // The allowed pan is half the overhang plus the margin, or zero when the slide fits, so an
        // unzoomed slide stays centred. Example: a slide drawn 2000 px wide in a 1000 px control
        // may shift up to 524 px either way.
        var mx = Math.Max(0, (_p.Width * s - Bounds.Width) / 2 + FitMargin);
        var my = Math.Max(0, (_p.Height * s - Bounds.Height) / 2 + FitMargin);
        _pan = new Vector(Math.Clamp(_pan.X, -mx, mx), Math.Clamp(_pan.Y, -my, my));
    }

    /// <summary>Zoomt so, dass der Folienpunkt unter <paramref name="anchor"/> stehen bleibt.</summary>
    private void ZoomAt(double zoom, Point anchor)
    {
        // Zoom stays between 0.1 and 8.
        zoom = Math.Clamp(zoom, 0.1, 8);
        // The slide point under the anchor is taken before _zoom changes, then the pan is
        // corrected by how far the new matrix moved it. ClampPan may still shift it when the
        // correction exceeds the pan limits.
        var at = ToSlide(anchor);
        _zoom = zoom;
        _pan += anchor - SlideMatrix.Transform(at);
        ClampPan();
        InvalidateVisual();
        ZoomChanged?.Invoke();
    }

    /// <summary>
    /// The fit scale depends on Bounds, so the pan limits change and listeners showing the zoom
    /// have to refresh.
    /// </summary>
    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        ClampPan();
        ZoomChanged?.Invoke();
    }

    /// <summary>Oberstes Element unter dem Folienpunkt; gedrehte Elemente im eigenen Rahmen, Linien mit Toleranz.</summary>
    private Element? HitTest(Point slidePoint)
    {
        if (Slide is null) return null;
        // Four screen pixels of slack, converted to slide units so the tolerance stays the same on
        // screen at any zoom.
        var tol = 4 / Math.Max(EffectiveScale, 0.01);
        // Walks from the last element down, because later elements are drawn on top.
        for (int i = Slide.Elements.Count - 1; i >= 0; i--)
        {
            var e = Slide.Elements[i];
            // An element whose transform cannot be inverted is never hit.
            if (!SlideRenderer.Transform(e).TryInvert(out var inv)) continue;
            var l = inv.Transform(slidePoint);
            if (e is ShapeElement { IsLine: true } line)
            {
                // Abstand zur Strecke (0,0)–(W,H)
                var len2 = e.W * e.W + e.H * e.H;
                // Projects the point onto the segment and clamps to its ends. Example: W=100, H=0
                // and a local point (50,3) give t=0.5 and a distance of 3, which hits when it is
                // at most LineWidth/2 plus the tolerance.
                var t = len2 == 0 ? 0 : Math.Clamp((l.X * e.W + l.Y * e.H) / len2, 0, 1);
                if (Math.Sqrt(Math.Pow(l.X - t * e.W, 2) + Math.Pow(l.Y - t * e.H, 2)) <= line.LineWidth / 2 + tol) return e;
            }
            else if (new Rect(0, 0, e.W, e.H).Normalize().Contains(l)) return e;
        }
        return null;
    }

    /// <summary>Achsenparalleler Umriss eines (auch gedrehten) Elements.</summary>
    private static Rect Box(Element e)
    {
        // Transforms the four corners and takes their minimum and maximum, so a rotated element
        // gets a larger upright box.
        var m = SlideRenderer.Transform(e);
        var pts = new[] { new Point(0, 0), new Point(e.W, 0), new Point(0, e.H), new Point(e.W, e.H) }.Select(p => m.Transform(p)).ToList();
        return new Rect(new Point(pts.Min(p => p.X), pts.Min(p => p.Y)), new Point(pts.Max(p => p.X), pts.Max(p => p.Y)));
    }

    /// <summary>Griffe in Folienkoordinaten: bei Linien die zwei Enden, sonst 8 Größengriffe und der Drehgriff.</summary>
    private List<Point> Handles(Element e)
    {
        var m = SlideRenderer.Transform(e);
        // Lines get two handles: index 0 at the start, 1 at (W,H).
        if (e is ShapeElement { IsLine: true }) return [m.Transform(default), m.Transform(new Point(e.W, e.H))];
        var list = Grips.Select(g => m.Transform(new Point(g.X * e.W, g.Y * e.H))).ToList();
        // The rotate grip sits RotateGap pixels above the top centre in the element's own frame;
        // dividing by the scale keeps that gap constant on screen while zooming.
        list.Add(m.Transform(new Point(e.W / 2, -RotateGap / Math.Max(EffectiveScale, 0.01))));
        return list;
    }

    private double HandleRadius => TouchMode ? 10 : 5;

    /// <summary>Griff unter dem Canvaspunkt (nur bei genau einem ungesperrten Element), sonst -1.</summary>
    private int HandleAt(Point ctl)
    {
        // Handles work only when exactly one unlocked element is selected; any other selection
        // yields -1.
        if (_selected is not [{ Locked: false } e]) return -1;
        var m = SlideMatrix;
        var h = Handles(e);
        for (int i = 0; i < h.Count; i++)
        {
            var d = m.Transform(h[i]) - ctl;
            // Three extra pixels beyond the drawn radius make the grips easier to catch.
            if (Math.Sqrt(d.X * d.X + d.Y * d.Y) <= HandleRadius + 3) return i;
        }
        return -1;
    }

    // ---------------------------------------------------------------- Zeichnen

    private IBrush Res(string key, uint fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b ? b
        : v is Color c ? new SolidColorBrush(c) : TextLayouter.Brush(fallback);

    public override void Render(DrawingContext dc)
    {
        // Durchsichtig gefüllt, damit der ganze Canvas Zeigerereignisse erhält.
        dc.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        // Without a slide only the transparent hit area is drawn.
        if (_p is null || Slide is null) return;
        var s = EffectiveScale;
        var accent = Res("Accent", 0xFF3B82F6);
        // Everything below is drawn in slide units, which is why pen widths are divided by s to
        // stay about one pixel wide on screen.
        using var _ = dc.PushTransform(SlideMatrix);
        var page = new Rect(0, 0, _p.Width, _p.Height);
        // Inflating by half a pixel keeps the page border just outside the slide content.
        dc.DrawRectangle(null, new Pen(Res("Line", 0x40808080), 1 / s), page.Inflate(0.5 / s));
        // The element being edited is drawn without its text, because RenderTextEditing draws that
        // text with the caret.
        SlideRenderer.Render(dc, _p, Slide, new SlideRenderOptions { ShowPlaceholders = true, SkipText = Editing?.Id });
        RenderTextEditing(dc);
        // The grid, guides, selection outlines and band are clipped to the page, so parts of them
        // beyond the slide edge are not shown.
        using var clip = dc.PushClip(page);
        if (ShowGrid)
        {
            var gp = new Pen(new SolidColorBrush(Color.FromArgb(70, 128, 128, 128)), 1 / s);
            // Lines fall at multiples of GridStep strictly inside the page; none is drawn on the
            // edges.
            for (var x = GridStep; x < _p.Width; x += GridStep) dc.DrawLine(gp, new Point(x, 0), new Point(x, _p.Height));
            for (var y = GridStep; y < _p.Height; y += GridStep) dc.DrawLine(gp, new Point(0, y), new Point(_p.Width, y));
        }
        var guide = new Pen(Res("Accent3", 0xFFFF3D9A), 1 / s);
        foreach (var (vertical, at) in _guides)
            dc.DrawLine(guide, vertical ? new Point(at, 0) : new Point(0, at), vertical ? new Point(at, _p.Height) : new Point(_p.Width, at));
        foreach (var e in _selected) DrawSelection(dc, e, accent, s);
        if (_drag == Drag.Band)
        {
            var band = new Rect(_downSlide, _bandEnd).Normalize();
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 128, 160, 255)), new Pen(accent, 1 / s), band);
        }
    }

    private void DrawSelection(DrawingContext dc, Element e, IBrush accent, double s)
    {
        // Locked elements get a dashed outline and no handles.
        var pen = new Pen(accent, 1.5 / s, e.Locked ? new DashStyle([3, 3], 0) : null);
        using (dc.PushTransform(SlideRenderer.Transform(e)))
        {
            if (e is ShapeElement { IsLine: true }) dc.DrawLine(new Pen(accent, 1 / s), default, new Point(e.W, e.H));
            else dc.DrawRectangle(null, pen, new Rect(0, 0, e.W, e.H).Normalize());
        }
        // Handles appear only for a single unlocked selection that is not being text-edited.
        if (_selected.Count != 1 || e.Locked || Editing == e) return;
        var h = Handles(e);
        var r = HandleRadius / s;
        var fill = Brushes.White;
        // Connects the top-middle grip (index 1) to the rotate grip (index 8); lines have only two
        // handles and skip it.
        if (h.Count > 2) dc.DrawLine(pen, h[1], h[8]);
        for (int i = 0; i < h.Count; i++)
        {
            // Circles mark the rotate grip and line ends; the resize grips are squares.
            if (i == 8 || h.Count == 2) dc.DrawEllipse(fill, pen, h[i], r, r);
            else dc.DrawRectangle(fill, pen, new Rect(h[i].X - r, h[i].Y - r, 2 * r, 2 * r));
        }
    }

    // ---------------------------------------------------------------- Maus

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_p is null || Slide is null) return;
        // Takes keyboard focus so the shortcuts in OnKeyDown reach this canvas.
        Focus();
        var ctl = e.GetPosition(this);
        var pt = ToSlide(ctl);
        // While text is edited, the text code may consume the press; then no gesture starts.
        if (TextPointerPressed(e, pt)) return;
        var props = e.GetCurrentPoint(this).Properties;
        // Resets all per-gesture state before a mode is chosen.
        _downCtl = _lastCtl = ctl;
        _downSlide = _bandEnd = pt;
        _changed = false;
        _pressed = null;
        _guides.Clear();
        // The middle button pans without touching the selection.
        if (props.IsMiddleButtonPressed) { _drag = Drag.Pan; e.Pointer.Capture(this); return; }
        // A right press does nothing here; the context menu is handled on release.
        if (!props.IsLeftButtonPressed) return;
        // A left press ends text editing before hit-testing; a double-click below re-enters it.
        EndEdit();
        var hit = HitTest(pt);
        // Double-click: charts, images and picture placeholders are handed out through
        // ElementActivated; non-line shapes and tables start text editing, and the same press is
        // forwarded to place the caret. Lines ignore it.
        if (e.ClickCount == 2 && hit is not null)
        {
            _drag = Drag.None;
            if (hit is ChartElement or ImageElement or ShapeElement { Placeholder: "picture" }) ElementActivated?.Invoke(hit);
            else if (hit is ShapeElement { IsLine: false } or TableElement)
            {
                BeginEdit(hit);
                TextPointerPressed(e, pt);
            }
            return;
        }
        bool add = (e.KeyModifiers & (KeyModifiers.Shift | KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        // Handles are tested before elements, so the rotate grip above an element and grips over
        // other elements still work.
        int h = HandleAt(ctl);
        if (h >= 0)
        {
            _handle = h;
            _drag = _selected[0] is ShapeElement { IsLine: true } ? Drag.LineEnd : h == 8 ? Drag.Rotate : Drag.Resize;
        }
        else if (hit is null)
        {
            // Without a modifier the band starts from an empty selection; with one it adds to the
            // current selection.
            if (!add) SetSelection([]);
            _drag = Drag.Band;
        }
        else if (add)
        {
            // A modifier toggles the hit element. Removing it starts no drag; adding it lets the
            // whole selection be dragged at once.
            SetSelection(_selected.Contains(hit) ? _selected.Where(x => x != hit).ToList() : [.. _selected, hit]);
            _drag = _selected.Contains(hit) ? Drag.Move : Drag.None;
        }
        else
        {
            // Pressing an element that is already selected keeps a multi-selection so it can be
            // dragged as a group; _pressed lets the release narrow it to this element if no drag
            // happened.
            if (_selected.Contains(hit)) _pressed = hit;
            else SetSelection([hit]);
            _drag = Drag.Move;
        }
        // For handle drags the first selected element is the only one, so _frame is the frame that
        // Resize and MoveLineEnd invert.
        if (_selected.Count > 0) _frame = SlideRenderer.Transform(_selected[0]);
        _orig = _selected.Select(x => (x, x.X, x.Y, x.W, x.H)).ToList();
        e.Pointer.Capture(this);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_p is null || Slide is null) return;
        var ctl = e.GetPosition(this);
        var pt = ToSlide(ctl);
        // Text selection drags take precedence over element gestures.
        if (TextPointerMoved(e, pt)) return;
        switch (_drag)
        {
            case Drag.None:
                // Hovering shows Cross over a handle, SizeAll over an element and Arrow elsewhere.
                var kind = HandleAt(ctl) >= 0 ? StandardCursorType.Cross : HitTest(pt) is not null ? StandardCursorType.SizeAll : StandardCursorType.Arrow;
                if (kind != _cursor) Cursor = new Cursor(_cursor = kind);
                return;
            case Drag.Pan:
                // Panning works in control pixels from the previous position, not in slide units.
                _pan += ctl - _lastCtl;
                _lastCtl = ctl;
                ClampPan();
                InvalidateVisual();
                return;
            case Drag.Band:
                _bandEnd = pt;
                InvalidateVisual();
                return;
        }
        // Erst nach 3 px Weg wird aus dem Klick ein Ziehen; gesperrte Elemente bleiben liegen.
        if (!_changed)
        {
            var d = ctl - _downCtl;
            if (Math.Sqrt(d.X * d.X + d.Y * d.Y) < 3 || _orig.All(o => o.E.Locked)) return;
            // Raised once per gesture, on the first real movement, so a plain click leaves no step
            // to undo.
            BeforeChange?.Invoke();
            _changed = true;
        }
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        switch (_drag)
        {
            // The offset is measured from the press point, matching the snapshot in _orig.
            case Drag.Move: MoveBy(pt - _downSlide); break;
            case Drag.Resize: Resize(pt, shift); break;
            case Drag.Rotate: Rotate(pt, shift); break;
            case Drag.LineEnd: MoveLineEnd(pt, shift); break;
        }
        // The view updates live, but AfterChange waits for the release so a whole drag is one
        // change.
        foreach (var s in _selected.OfType<ShapeElement>()) SlideRenderer.InvalidateText(s);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_p is null || Slide is null) return;
        var ctl = e.GetPosition(this);
        var pt = ToSlide(ctl);
        if (TextPointerReleased(e, pt)) return;
        // Right-click ends here, without touching the drag state set on press.
        if (e.InitialPressMouseButton == MouseButton.Right)
        {
            // Was nicht gewählt ist, wird es; ein Klick daneben hebt die Auswahl auf (außer beim Schreiben).
            var hit = HitTest(pt);
            if (hit is not null && !_selected.Contains(hit)) Select(hit);
            else if (hit is null && !IsEditingText) Select(null);
            ContextRequested?.Invoke(ctl);
            e.Handled = true;
            return;
        }
        // _drag is reset before the capture is released, so OnPointerCaptureLost, if it runs now,
        // returns early instead of calling Changed a second time.
        var drag = _drag;
        _drag = Drag.None;
        _guides.Clear();
        e.Pointer.Capture(null);
        if (drag == Drag.Band)
        {
            var band = new Rect(_downSlide, _bandEnd).Normalize();
            // Only elements whose whole bounding box lies in the band are taken, locked ones
            // included.
            var inside = Slide.Elements.Where(x => band.Contains(Box(x))).ToList();
            // A band under 3 px on both axes counts as a click, so the selection stays as it was
            // after the press.
            if (band.Width * EffectiveScale >= 3 || band.Height * EffectiveScale >= 3)
                SetSelection(_selected.Union(inside).ToList());
        }
        else if (_changed)
        {
            _changed = false;
            Changed();
        }
        // Klick ohne Ziehen auf ein Element einer Mehrfachauswahl: nur noch dieses.
        else if (_pressed is { } p && _selected.Count > 1) SetSelection([p]);
        InvalidateVisual();
    }

    /// <summary>Ein abgebrochener Zug (Fang verloren) schließt seinen Rückgängig-Schritt ab.</summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Without a running gesture there is nothing to finish.
        if (_drag == Drag.None) return;
        _drag = Drag.None;
        _guides.Clear();
        // A drag that already raised BeforeChange still gets its AfterChange, so the change is not
        // left half-recorded.
        if (_changed) { _changed = false; Changed(); }
        InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // && binds tighter than ||: the handler returns when there is no presentation or when both
        // deltas are zero.
        if (_p is null || e.Delta.Y == 0 && e.Delta.X == 0) return;
        e.Handled = true;
        // Ctrl or Cmd zooms by a factor of 1.2 per event at the pointer, using only the sign of
        // the delta (1 → 1.2 → 1.44). When zoomed in, the wheel pans by 60 px per unit of delta;
        // at zoom 1 or below, a vertical delta flips slides through WheelSlide.
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
            ZoomAt(_zoom * Math.Pow(1.2, Math.Sign(e.Delta.Y)), e.GetPosition(this));
        else if (_zoom > 1)
        {
            // Vergrößert blättert das Rad die Ansicht (Umschalt: waagerecht).
            _pan += e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? new Vector(e.Delta.Y * 60, 0) : e.Delta * 60;
            ClampPan();
            InvalidateVisual();
        }
        else if (e.Delta.Y != 0) WheelSlide?.Invoke(e.Delta.Y < 0 ? 1 : -1);
    }

    private void MoveBy(Vector d)
    {
        // Locked elements keep their place but still count as snap targets below.
        var moving = _orig.Where(o => !o.E.Locked).ToList();
        foreach (var o in moving) { o.E.X = o.X + d.X; o.E.Y = o.Y + d.Y; }
        _guides.Clear();
        if (!SnapEnabled || _p is null) return;
        // Kanten und Mitte der bewegten Auswahl rasten an Folienrand, Folienmitte und den übrigen Elementen ein.
        var box = moving.Select(o => Box(o.E)).Aggregate((a, b) => a.Union(b));
        var others = Slide!.Elements.Where(x => !moving.Any(o => o.E == x)).Select(Box).ToList();
        // Six screen pixels in slide units.
        var tol = SnapPx / EffectiveScale;
        // Left, centre and right of the moving box are tried against the other elements' edges and
        // centres and the slide's edges and middle. Example: at scale 1, a left edge at 98 near a
        // target at 100 gives a correction of +2 and a vertical guide at 100.
        var (sx, gx) = Snap([box.Left, box.Center.X, box.Right], others.SelectMany(r => new[] { r.Left, r.Center.X, r.Right }).Concat([0, _p.Width / 2, _p.Width]), tol);
        var (sy, gy) = Snap([box.Top, box.Center.Y, box.Bottom], others.SelectMany(r => new[] { r.Top, r.Center.Y, r.Bottom }).Concat([0, _p.Height / 2, _p.Height]), tol);
        // Each axis snaps independently, so an element can snap in X, Y, both or neither.
        foreach (var o in moving) { o.E.X += sx; o.E.Y += sy; }
        if (gx is { } x) _guides.Add((true, x));
        if (gy is { } y) _guides.Add((false, y));
    }

    /// <summary>Nächste Zielkante innerhalb der Fangweite: Korrektur und Lage der Hilfslinie.</summary>
    private static (double Delta, double? At) Snap(double[] own, IEnumerable<double> targets, double tol)
    {
        (double Delta, double? At) best = (0, null);
        // The null check accepts the first match in range; after that only a strictly closer one
        // replaces it, so ties keep the earlier target, and an exact match stays.
        foreach (var t in targets)
            foreach (var o in own)
                if (Math.Abs(t - o) <= tol && (best.At is null || Math.Abs(t - o) < Math.Abs(best.Delta))) best = (t - o, t);
        return best;
    }

    /// <summary>Größe im ungedrehten Rahmen des Elements; die gegenüberliegende Kante bleibt stehen.</summary>
    private void Resize(Point pt, bool keepRatio)
    {
        // Only one element can be resized, because handles exist only for a single selection.
        var (e, _, _, w, h) = _orig[0];
        var g = Grips[_handle];
        // The pointer is taken into the element's unrotated frame from press time, with the
        // original edges at 0 and w, h.
        if (!_frame.TryInvert(out var inv)) return;
        var l = inv.Transform(pt);
        const double min = 4;
        double x0 = 0, y0 = 0, x1 = w, y1 = h;
        // Dragged edges stop 4 units short of the opposite edge instead of flipping. Example:
        // w=100 and the left grip dragged to local x=120 gives x0=96, a width of 4.
        if (g.X == 0) x0 = Math.Min(l.X, x1 - min); else if (g.X == 1) x1 = Math.Max(l.X, min);
        if (g.Y == 0) y0 = Math.Min(l.Y, y1 - min); else if (g.Y == 1) y1 = Math.Max(l.Y, min);
        if (keepRatio && w > 0 && h > 0)
        {
            // An Kantengriffen bestimmt die gezogene Seite den Maßstab, an Ecken die stärker gezogene.
            var k = g.X == .5 ? (y1 - y0) / h : g.Y == .5 ? (x1 - x0) / w : Math.Max((x1 - x0) / w, (y1 - y0) / h);
            (x0, x1) = Span(g.X, w * k, w);
            (y0, y1) = Span(g.Y, h * k, h);
        }
        // Die neue Mitte im gedrehten Rahmen; gedreht wird weiter um die eigene Mitte.
        var c = _frame.Transform(new Point((x0 + x1) / 2, (y0 + y1) / 2));
        // The new centre computed above keeps the unmoved edge in place even when the element is
        // rotated.
        e.W = x1 - x0;
        e.H = y1 - y0;
        e.X = c.X - e.W / 2;
        e.Y = c.Y - e.H / 2;
    }

    /// <summary>
    /// Grip 0 keeps the far edge at orig, grip 1 keeps the near edge at 0, and a middle grip grows
    /// both ways. Example: orig=100 and size=150 on a middle grip gives (-25, 125).
    /// </summary>
    private static (double, double) Span(double grip, double size, double orig) =>
        grip == 0 ? (orig - size, orig) : grip == 1 ? (0, size) : ((orig - size) / 2, (orig + size) / 2);

    private void Rotate(Point pt, bool steps)
    {
        var (e, x, y, w, h) = _orig[0];
        // Angle from the original centre to the pointer; +90 makes a pointer straight above the
        // centre give 0°, because atan2 yields -90° there.
        var a = Math.Atan2(pt.Y - (y + h / 2), pt.X - (x + w / 2)) * 180 / Math.PI + 90;
        // Shift snaps the angle to multiples of 15°.
        if (steps) a = Math.Round(a / 15) * 15;
        // Normalises to [0, 360), so -30 becomes 330.
        e.Rotation = (a % 360 + 360) % 360;
    }

    private void MoveLineEnd(Point pt, bool straight)
    {
        // The ends come from the press-time frame, so the unmoved end stays exactly where it was
        // even for a rotated line.
        var (e, _, _, w, h) = _orig[0];
        var a = _frame.Transform(default);
        var b = _frame.Transform(new Point(w, h));
        var fix = _handle == 0 ? b : a;
        Vector v = pt - fix;
        if (straight)
        {
            // Auf die nächste 45°-Richtung projizieren.
            var ang = Math.Round(Math.Atan2(v.Y, v.X) / (Math.PI / 4)) * (Math.PI / 4);
            // Rounding to 12 digits makes cos(90°) exactly 0, so a vertical or horizontal line
            // gets W or H of exactly 0.
            var dir = new Vector(Math.Round(Math.Cos(ang), 12), Math.Round(Math.Sin(ang), 12));
            // Projects the drag vector onto the 45° direction, keeping only its component along
            // it.
            v = dir * (v.X * dir.X + v.Y * dir.Y);
        }
        var (s0, s1) = _handle == 0 ? (fix + v, b) : (a, fix + v);
        // The direction now lives in X, Y, W and H, so any earlier rotation is dropped; W and H
        // may be negative.
        e.Rotation = 0;
        e.X = s0.X;
        e.Y = s0.Y;
        e.W = s1.X - s0.X;
        e.H = s1.Y - s0.Y;
    }

    // ---------------------------------------------------------------- Tastatur

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || Slide is null) return;
        // While text is edited, its key handling comes first; only keys it refuses fall through to
        // Command.
        if (IsEditingText && TextKeyDown(e)) { e.Handled = true; return; }
        // Handled follows Command's result, so unused keys stay free for the rest of the window.
        e.Handled = Command(e.Key, (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
    }

    private bool Command(Key key, bool cmd, bool shift)
    {
        // With Ctrl or Cmd only these keys are handled; the clipboard tasks run without being
        // awaited.
        if (cmd)
            switch (key)
            {
                case Key.A: SelectAll(); return true;
                case Key.C: _ = CopyAsync(false); return true;
                case Key.X: _ = CopyAsync(true); return true;
                case Key.V: _ = PasteAsync(); return true;
                // During text editing Ctrl+D falls to default and stays unhandled.
                case Key.D when !IsEditingText: Duplicate(); return true;
                default: return false;
            }
        // While editing, TextKeyDown has already taken the keys that apply to the text.
        if (IsEditingText) return false;
        // Shift makes arrow keys move 10 units instead of 1.
        var step = shift ? 10 : 1;
        var els = Slide!.Elements;
        switch (key)
        {
            case Key.Left: return Nudge(-step, 0);
            case Key.Right: return Nudge(step, 0);
            case Key.Up: return Nudge(0, -step);
            case Key.Down: return Nudge(0, step);
            case Key.Delete or Key.Back when _selected.Count > 0: DeleteSelected(); return true;
            case Key.Escape when _selected.Count > 0: Select(null); return true;
            // Enter or F2 starts text editing only for one selected non-line shape or table.
            case Key.Enter or Key.F2 when _selected is [ShapeElement { IsLine: false } or TableElement]: BeginEdit(_selected[0]); return true;
            case Key.Tab when els.Count > 0:
                // Tab geht in Stapelreihenfolge weiter, Umschalt+Tab zurück, jeweils ringsum.
                var i = _selected.Count == 0 ? (shift ? els.Count : -1) : els.IndexOf(_selected[^1]);
                // The double modulo keeps the index non-negative. Example: 3 elements, i=0 with
                // Shift gives (−1 % 3 + 3) % 3 = 2.
                SetSelection([els[((i + (shift ? -1 : 1)) % els.Count + els.Count) % els.Count]]);
                return true;
            default: return false;
        }
    }
}
