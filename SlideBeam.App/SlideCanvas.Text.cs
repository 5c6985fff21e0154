using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using SlideBeam.App.Render;
using SlideBeam.Core.Model;
using TextRun = SlideBeam.Core.Model.TextRun;

namespace SlideBeam.App;

/// <summary>
/// Textbearbeitung des Canvas: Text direkt auf der Folie bearbeiten — in Formen und in Tabellenzellen.
/// Caret und Auswahl sind TextPos im TextBody; die Geometrie kommt aus LaidText.
/// </summary>
public sealed partial class SlideCanvas
{
    /// <summary>The shape or table whose text is being edited; null when not editing.</summary>
    public Element? Editing { get; private set; }
    public bool IsEditingText => Editing != null;

    // Edited table cell; the caret and the selection's other end (equal when nothing is selected).
    int _row, _col;
    TextPos _caret, _anchor;
    // BeforeChange is raised once per edit, so one undo step takes back the whole edit.
    bool _editChanged, _dragText, _caretOn;
    DispatcherTimer? _blink;

    TextPos SelStart => _anchor < _caret ? _anchor : _caret;
    TextPos SelEnd => _anchor < _caret ? _caret : _anchor;

    /// <summary>The edited body: the shape's text or the current table cell. Never without a paragraph.</summary>
    TextBody? Body()
    {
        var b = Editing switch
        {
            ShapeElement s => s.Text,
            TableElement t when _row < t.Rows && _col < t.Columns => t.Cells[_row][_col],
            _ => null,
        };
        if (b is { Paragraphs.Count: 0 }) b.Paragraphs.Add(new Paragraph());
        return b;
    }

    /// <summary>Text bodies of the selection, for formatting while not editing.</summary>
    IEnumerable<TextBody> SelectedBodies() => _selected.SelectMany(e => e switch
    {
        ShapeElement { IsLine: false } s => [s.Text],
        TableElement t => t.Cells.SelectMany(r => r),
        _ => Enumerable.Empty<TextBody>(),
    }).Where(b => b.Paragraphs.Count > 0);

    public void BeginEdit(Element e)
    {
        if (e is not (ShapeElement { IsLine: false } or TableElement { Rows: > 0, Columns: > 0 }) || Editing == e) return;
        EndEdit();
        if (_selected.Count != 1 || _selected[0] != e) Select(e);
        Editing = e;
        _editChanged = false;
        (_row, _col) = (0, 0);
        // Shapes start with the caret after their text, tables in the first cell.
        _caret = _anchor = e is ShapeElement ? TextEdit.End(Body()!) : new TextPos(0, 0);
        if (_blink is null)
        {
            _blink = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(530) };
            _blink.Tick += (_, _) => { _caretOn = !_caretOn; InvalidateVisual(); };
        }
        Moved();
    }

    /// <summary>Leaves editing. Changes are already in the model, so nothing else is committed.</summary>
    public void EndEdit()
    {
        if (Editing is not { } e) return;
        _blink?.Stop();
        Editing = null;
        _dragText = false;
        if (e is ShapeElement s) SlideRenderer.InvalidateText(s);
        InvalidateVisual();
        TextStateChanged?.Invoke();
    }

    /// <summary>Style at the caret or selection start; else of the first selected text; else a default run.</summary>
    public TextRun CurrentRun()
    {
        if (Body() is { } b) return TextEdit.StyleOf(b, _anchor, _caret);
        return SelectedBodies().FirstOrDefault() is { } f ? TextEdit.StyleOf(f, default, default) : new TextRun();
    }

    public Paragraph? CurrentParagraph() =>
        Body() is { } b ? b.Paragraphs[TextEdit.Clamp(b, SelStart).Para] : SelectedBodies().FirstOrDefault()?.Paragraphs[0];

    /// <summary>Formats the selection (an empty one: the whole body, as TextEdit.Format does), or all selected text.</summary>
    public void ApplyTextFormat(Action<TextRun> f)
    {
        if (Body() is { } b) TextChange(() => TextEdit.Format(b, _anchor, _caret, f));
        else ForSelected(s => TextEdit.Format(s, default, default, f));
    }

    /// <summary>The paragraphs touched by the selection or caret, or every paragraph of the selected text.</summary>
    public void ApplyParagraphs(Action<Paragraph> f)
    {
        if (Body() is { } b)
            TextChange(() => { foreach (var p in b.Paragraphs.Take(SelEnd.Para + 1).Skip(SelStart.Para)) f(p); });
        else ForSelected(s => s.Paragraphs.ForEach(f));
    }

    public void ApplyBody(Action<TextBody> f)
    {
        if (Body() is { } b) TextChange(() => f(b));
        else ForSelected(f);
    }

    public void ChangeLevel(int delta) => ApplyParagraphs(p => p.Level = Math.Clamp(p.Level + delta, 0, 8));

    /// <summary>Types text at the caret, replacing the selection; "\n" breaks paragraphs.</summary>
    public void InsertText(string text)
    {
        if (Body() is not { } b) return;
        TextChange(() =>
        {
            // The replaced text's style carries over to what replaces it.
            var style = TextEdit.StyleOf(b, _anchor, _caret).Clone();
            var at = TextEdit.Delete(b, _anchor, _caret);
            _caret = _anchor = TextEdit.Insert(b, at, text, style);
        });
    }

    void ForSelected(Action<TextBody> f)
    {
        var bodies = SelectedBodies().ToList();
        if (bodies.Count > 0) TextChange(() => bodies.ForEach(f));
    }

    /// <summary>One text change: undo snapshot (once per edit), the change, fresh layout, redraw.</summary>
    void TextChange(Action change)
    {
        if (!_editChanged) BeforeChange?.Invoke();
        _editChanged = IsEditingText;
        change();
        if (Body() is { } b) { _caret = TextEdit.Clamp(b, _caret); _anchor = TextEdit.Clamp(b, _anchor); }
        foreach (var s in _selected.Append(Editing).OfType<ShapeElement>()) SlideRenderer.InvalidateText(s);
        AfterChange?.Invoke();
        Moved();
    }

    /// <summary>
    /// After a caret move or change: caret shown again, blink restarted, ribbon follows the style.
    /// The keyboard comes back to the text after a ribbon click took it.
    /// </summary>
    void Moved()
    {
        _caretOn = true;
        _blink?.Stop();
        if (IsEditingText) { Focus(); _blink?.Start(); }
        InvalidateVisual();
        TextStateChanged?.Invoke();
    }

    /// <summary>Laid-out edited text and its offset inside the element (a table cell's position).</summary>
    (LaidText Laid, Vector Offset) Laid()
    {
        if (Editing is TableElement t)
        {
            var (rows, cols, cells) = SlideRenderer.LayoutTable(t, _p!.Theme);
            var laid = cells[_row, _col];
            // The same vertical centring as SlideRenderer.DrawTable.
            return (laid, new Vector(cols.Take(_col).Sum(), rows.Take(_row).Sum() + (rows[_row] - laid.ContentHeight - 12) / 2));
        }
        var s = (ShapeElement)Editing!;
        return (SlideRenderer.LayoutText(s, _p!.Theme, s.Placeholder.Length > 0 && s.Text.IsEmpty), default);
    }

    // ---------------------------------------------------------------------
    // Zeichnen (in Folieneinheiten, vom Canvas nach der Folie aufgerufen)
    // ---------------------------------------------------------------------
    private void RenderTextEditing(DrawingContext dc)
    {
        if (Editing is not { } e || _p is null || Slide?.Elements.Contains(e) != true || Body() is not { } b) return;
        _caret = TextEdit.Clamp(b, _caret); _anchor = TextEdit.Clamp(b, _anchor);
        var theme = _p.Theme;
        var (laid, off) = Laid();
        using var t = dc.PushTransform(SlideRenderer.Transform(e));
        using var o = dc.PushTransform(Matrix.CreateTranslation(off));
        if (_anchor != _caret)
        {
            var sel = TextLayouter.Brush(theme.Color("accent1") & 0x00FFFFFFu | 0x59000000u);
            foreach (var r in laid.Selection(_anchor, _caret)) dc.FillRectangle(sel, r);
        }
        // Tables draw their cells themselves; a shape's text was skipped by the renderer (SkipText).
        if (e is ShapeElement s)
            using (dc.PushClip(new Rect(-2, -2, s.W + 4, s.H + 4))) laid.Draw(dc);
        if (_caretOn && _anchor == _caret)
        {
            uint? fill = e switch
            {
                ShapeElement { Fill.Kind: FillKind.Solid } f => f.Fill.Color.Resolve(theme),
                TableElement { HeaderRow: true } tb when _row == 0 => tb.Accent.Resolve(theme),
                _ => null,
            };
            var color = CurrentRun().Color?.Resolve(theme) ?? TextLayouter.DefaultTextColor(theme, fill);
            dc.FillRectangle(TextLayouter.Brush(color), laid.Caret(_caret));
        }
    }

    // ---------------------------------------------------------------------
    // Maus
    // ---------------------------------------------------------------------
    /// <summary>Caret position under a slide point, or null outside the edited element (tables: switches the cell).</summary>
    TextPos? TextAt(Point slidePt, bool pickCell)
    {
        var e = Editing!;
        var local = slidePt.Transform(SlideRenderer.Transform(e).Invert());
        if (pickCell)
        {
            if (e is not TableElement t) { if (!new Rect(0, 0, e.W, e.H).Contains(local)) return null; }
            else
            {
                // Rows grow with their content, so the table may reach below H.
                var (rows, cols, _) = SlideRenderer.LayoutTable(t, _p!.Theme);
                if (!new Rect(0, 0, cols.Sum(), rows.Sum()).Contains(local)) return null;
                (_row, _col) = (Index(rows, local.Y), Index(cols, local.X));
            }
        }
        var (laid, off) = Laid();
        return TextEdit.Clamp(Body()!, laid.HitTest(local - off));
    }

    static int Index(double[] sizes, double at)
    {
        int i = 0;
        for (double edge = sizes[0]; i < sizes.Length - 1 && at > edge; edge += sizes[++i]) { }
        return i;
    }

    /// <summary>A click on a selected text shape outside its border band (so it can still be dragged).</summary>
    bool ClickStartsEdit(Element el, Point slidePt)
    {
        var local = slidePt.Transform(SlideRenderer.Transform(el).Invert());
        return el switch
        {
            ShapeElement { Placeholder: "picture" } => false,
            ShapeElement { IsLine: false } s when s.IsTextBox || s.Placeholder.Length > 0 || !s.Text.IsEmpty =>
                SlideRenderer.LayoutText(s, _p!.Theme, false).Area.Contains(local),
            TableElement t => new Rect(0, 0, t.W, t.H).Deflate(6).Contains(local),
            _ => false,
        };
    }

    private bool TextPointerPressed(PointerPressedEventArgs e, Point slidePt)
    {
        bool left = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var hit = HitTest(slidePt);
        if (Editing is null)
        {
            if (!left || e.KeyModifiers != KeyModifiers.None || _selected.Count != 1 || hit != _selected[0]
                || !ClickStartsEdit(hit, slidePt)) return false;
            BeginEdit(hit);
        }
        if (hit != null && hit != Editing) { EndEdit(); return false; }
        int row = _row, col = _col;
        if (TextAt(slidePt, true) is not { } pos) { EndEdit(); return false; }
        // Right click: the canvas context menu (SlideCanvas.cs), caret stays.
        if (!left) { (_row, _col) = (row, col); return false; }
        if (e.ClickCount >= 2)
        {
            var (s, en) = TextEdit.WordAt(Body()!.Paragraphs[pos.Para].Text, pos.Offset);
            (_anchor, _caret) = (new TextPos(pos.Para, s), new TextPos(pos.Para, en));
        }
        else
        {
            // Shift extends only within the same cell.
            _caret = pos;
            if (!shift || row != _row || col != _col) _anchor = pos;
            _dragText = true;
            e.Pointer.Capture(this);
        }
        Moved();
        return true;
    }

    private bool TextPointerMoved(PointerEventArgs e, Point slidePt)
    {
        if (!_dragText || Editing is null) return false;
        if (TextAt(slidePt, false) is { } pos && pos != _caret) { _caret = pos; Moved(); }
        return true;
    }

    private bool TextPointerReleased(PointerReleasedEventArgs e, Point slidePt)
    {
        if (!_dragText) return false;
        _dragText = false;
        e.Pointer.Capture(null);
        return true;
    }

    // ---------------------------------------------------------------------
    // Tastatur
    // ---------------------------------------------------------------------
    protected override void OnTextInput(TextInputEventArgs e)
    {
        // Control characters (Enter, Backspace, Tab) arrive as keys; TextInput brings only printable text.
        var text = e.Text is null ? "" : new string(e.Text.Where(c => !char.IsControl(c)).ToArray());
        if (IsEditingText && text.Length > 0) { InsertText(text); e.Handled = true; }
        else base.OnTextInput(e);
    }

    private bool TextKeyDown(KeyEventArgs e)
    {
        if (Body() is not { } b) return false;
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool cmd = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        var table = Editing as TableElement;
        TextPos to;
        switch (e.Key)
        {
            case Key.Escape:
                EndEdit();
                return true;
            case Key.B or Key.I or Key.U when cmd:
                var r = CurrentRun();
                bool on = !(e.Key == Key.B ? r.Bold : e.Key == Key.I ? r.Italic : r.Underline);
                ApplyTextFormat(e.Key == Key.B ? x => x.Bold = on : e.Key == Key.I ? x => x.Italic = on : x => x.Underline = on);
                return true;
            case Key.Enter:
                InsertText("\n");
                return true;
            case Key.Back or Key.Delete:
                if (_anchor == _caret)
                {
                    var next = Step(b, _caret, e.Key == Key.Back ? -1 : 1);
                    if (next == _caret) return true;
                    _anchor = next;
                }
                TextChange(() => _caret = _anchor = TextEdit.Delete(b, _anchor, _caret));
                return true;
            case Key.Tab when table != null:
                int i = _row * table.Columns + _col + (shift ? -1 : 1);
                if (i >= 0 && i < table.Rows * table.Columns) GoCell(i / table.Columns, i % table.Columns, true, true);
                return true;
            case Key.Tab when CurrentParagraph()!.Bullet != BulletKind.None:
                ChangeLevel(shift ? -1 : 1);
                return true;
            case Key.Tab:
                InsertText("\t");
                return true;
            case Key.Left or Key.Right:
                int d = e.Key == Key.Left ? -1 : 1;
                if (!shift && _anchor != _caret) to = d < 0 ? SelStart : SelEnd;
                else if ((to = Step(b, _caret, d)) == _caret && table != null && !shift)
                {
                    // At the cell's edge the arrow leaves the cell.
                    int j = _row * table.Columns + _col + d;
                    if (j >= 0 && j < table.Rows * table.Columns) GoCell(j / table.Columns, j % table.Columns, d < 0);
                    return true;
                }
                break;
            case Key.Up or Key.Down:
                int v = e.Key == Key.Up ? -1 : 1;
                var laid = Laid().Laid;
                var c = laid.Caret(_caret);
                bool edge = v < 0 ? c.Y <= laid.Paragraphs[0].Y + 1 : c.Bottom >= laid.Paragraphs[^1].Y + laid.Paragraphs[^1].Height - 1;
                if (edge && table != null && !shift)
                {
                    if (_row + v >= 0 && _row + v < table.Rows) GoCell(_row + v, _col, v < 0);
                    return true;
                }
                to = TextEdit.Clamp(b, laid.Vertical(_caret, v));
                break;
            case Key.Home or Key.End:
                to = cmd ? (e.Key == Key.Home ? new TextPos(0, 0) : TextEdit.End(b)) : Laid().Laid.LineEdge(_caret, e.Key == Key.End);
                break;
            default:
                return false;
        }
        _caret = to;
        if (!shift) _anchor = to;
        Moved();
        return true;
    }

    /// <summary>One character left or right, across paragraph ends; surrogate pairs count as one.</summary>
    static TextPos Step(TextBody b, TextPos p, int d)
    {
        string t = b.Paragraphs[p.Para].Text;
        if (d < 0)
        {
            if (p.Offset > 0) return p with { Offset = p.Offset - (p.Offset > 1 && char.IsLowSurrogate(t[p.Offset - 1]) ? 2 : 1) };
            return p.Para > 0 ? new TextPos(p.Para - 1, b.Paragraphs[p.Para - 1].Length) : p;
        }
        if (p.Offset < t.Length) return p with { Offset = p.Offset + (char.IsHighSurrogate(t[p.Offset]) && p.Offset + 1 < t.Length ? 2 : 1) };
        return p.Para < b.Paragraphs.Count - 1 ? new TextPos(p.Para + 1, 0) : p;
    }

    /// <summary>Moves to another table cell: caret at its start or end, or all its text selected (Tab).</summary>
    void GoCell(int row, int col, bool atEnd, bool all = false)
    {
        (_row, _col) = (row, col);
        var end = TextEdit.End(Body()!);
        _caret = atEnd ? end : new TextPos(0, 0);
        _anchor = all ? new TextPos(0, 0) : _caret;
        Moved();
    }

    // ---------------------------------------------------------------------
    // Zwischenablage (nur Text)
    // ---------------------------------------------------------------------
    private void TextSelectAll()
    {
        if (Body() is not { } b) return;
        (_anchor, _caret) = (new TextPos(0, 0), TextEdit.End(b));
        Moved();
    }

    private async Task TextCopyAsync(bool cut)
    {
        if (Body() is not { } b || _anchor == _caret || TopLevel.GetTopLevel(this)?.Clipboard is not { } cb) return;
        await cb.SetTextAsync(TextEdit.Slice(b, _anchor, _caret));
        if (cut && Body() == b) TextChange(() => _caret = _anchor = TextEdit.Delete(b, _anchor, _caret));
    }

    private async Task TextPasteAsync()
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } cb) return;
        var text = await cb.TryGetTextAsync();
        if (!string.IsNullOrEmpty(text)) InsertText(text);
    }
}
