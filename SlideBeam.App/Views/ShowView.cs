/*
 * Draws a presentation inside a black control, scaled and centred to keep the slide's aspect
 * ratio, and turns pointer, wheel and key input into navigation calls on a shared ShowController.
 * The controller's Changed event leads to Kick, which keeps requesting animation frames only while
 * the controller's Tick reports that work remains. Render chooses one of three outputs in order:
 * the end screen, a blank fill, or the slide (possibly mid-transition) with ink, laser dot and
 * typed-number hint on top. Pen strokes are stored in slide coordinates in the controller's Ink
 * map, keyed by position, so they stay in place when the control is resized. Keys arrive through
 * HandleKey, whose true result asks the caller to end the show.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using SlideBeam.App.Render;
using SlideBeam.App.Services;
using SlideBeam.Core.Model;

namespace SlideBeam.App.Views;

/// <summary>Vollbild-Präsentation: rendert die aktuelle (bzw. übergangende) Folie auf schwarzem Grund,
/// cursortasten/klick bedienen, Zeiger- und Folienwahl-Tasten zeigen einen Hinweis.</summary>
public sealed class ShowView : Control
{
    /// <summary>
    /// Tool changes through the P and L keys or the public setter. Laser shows a dot that follows
    /// the pointer, and Pen records strokes on a left press.
    /// </summary>
    public enum PointerTool { None, Laser, Pen }
    private readonly ShowController _c;
    /// <summary>
    /// Digits collected from number keys. Enter jumps to that slide number, Backspace drops the
    /// last digit, and while the buffer is non-empty a "Folie n" hint is drawn.
    /// </summary>
    private string _typed = "";
    public PointerTool Tool { get; set; }
    /// <summary>
    /// Only pointer press and wheel check this flag. HandleKey and pointer moves do not, so the
    /// host decides whether keys reach a non-interactive view.
    /// </summary>
    public bool Interactive { get; init; } = true; // „live"-Publikumsansicht ohne Eingabe
    /// <summary>
    /// Laser position in control coordinates, not slide coordinates. It is cleared when the pointer
    /// leaves.
    /// </summary>
    private Point? _laser;
    /// <summary>
    /// The stroke being drawn, in slide coordinates. The same list instance is stored in Ink, so
    /// appending to it extends the stored stroke.
    /// </summary>
    private System.Collections.Generic.List<Point>? _stroke;
    /// <summary>
    /// Press position in control coordinates for a press that is not a pen press. The release
    /// compares against it to tell a swipe from a click.
    /// </summary>
    private Point? _swipeStart;
    /// <summary>
    /// Keeps at most one animation frame pending when Changed fires several times before the next
    /// frame.
    /// </summary>
    private bool _frameRequested;

    public ShowView(ShowController c)
    {
        _c = c;
        Focusable = true;
        ClipToBounds = true;
        // Removing the handler on detach stops the controller from calling into a view that is no
        // longer shown.
        _c.Changed += Kick;
        DetachedFromVisualTree += (_, _) => _c.Changed -= Kick;
    }

    /// <summary>Ein Frame anfordern und — nur dann, wenn <see cref="ShowController.Tick"/> sie (noch)
    /// braucht — sofort den nächsten. Keiner zeitgesteuerten Übergang (Folien-/Freigabemodus) bleibt nutzlos
    /// zu 60 Hz stehen.</summary>
    private void Kick()
    {
        InvalidateVisual();
        // If a frame is already pending, or the control has no top level yet, only the redraw is
        // queued.
        if (_frameRequested || TopLevel.GetTopLevel(this) is not { } top) return;
        _frameRequested = true;
        top.RequestAnimationFrame(_ =>
        {
            _frameRequested = false;
            // While Tick returns true the animation is still running, so Kick schedules another
            // frame. Otherwise one last redraw shows the final state.
            if (_c.Tick()) Kick(); else InvalidateVisual();
        });
    }

    private (double scale, Point origin) Fit()
    {
        // Uniform scale from the smaller ratio, then centring. Example: bounds 1920×1200 and slide
        // 960×540 give ratios 2 and 2.22, so s=2, the drawn size is 1920×1080, ox=0 and oy=60.
        double s = System.Math.Min(Bounds.Width / _c.P.Width, Bounds.Height / _c.P.Height);
        double ox = (Bounds.Width - _c.P.Width * s) / 2, oy = (Bounds.Height - _c.P.Height * s) / 2;
        return (s, new Point(ox, oy));
    }

    public override void Render(DrawingContext dc)
    {
        // The full black fill also paints the bars left around the fitted slide.
        dc.FillRectangle(Brushes.Black, new Rect(Bounds.Size));
        var (scale, origin) = Fit();
        var rect = new Rect(origin, new Size(_c.P.Width * scale, _c.P.Height * scale));

        if (_c.Ended)
        {
            var t = new TextLayout("Ende der Präsentation – klicken oder Esc zum Beenden", Fonts.Typeface(), 18,
                new SolidColorBrush(Color.FromRgb(154, 171, 199)));
            t.Draw(dc, new Point(Bounds.Width / 2 - t.Width / 2, Bounds.Height / 2 - t.Height / 2));
            return;
        }
        if (_c.Blank != null)
        {
            // Any value other than "weiß" fills black. Returning here skips ink, laser and the
            // number hint.
            dc.FillRectangle(_c.Blank == "weiß" ? Brushes.White : Brushes.Black, rect);
            return;
        }

        // FromPosition indexes Order. The old slide is drawn only while it is set and the eased
        // progress is below 1.
        double p = ShowController.Ease(_c.TransitionT);
        var from = _c.FromPosition is { } pos ? _c.P.Slides[_c.Order[pos]] : null;
        var to = _c.Current;
        // The clip keeps sliding or zooming slides from painting over the bars outside the slide
        // rectangle.
        using (dc.PushClip(rect))
        {
            if (from != null && p < 1) DrawTransition(dc, from, to, p, scale, origin);
            else DrawSlide(dc, to, scale, origin, 1, Matrix.Identity);

            if (_c.Ink.TryGetValue(_c.Position, out var strokes))
            {
                // Line width follows the slide scale with a minimum of 2.5. Each stroke is drawn
                // as segments between consecutive points, so a single-point stroke draws nothing.
                var pen = new Pen(new SolidColorBrush(Color.FromRgb(0xFF, 0x2B, 0xD6)), System.Math.Max(2.5, 4 * scale),
                    lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
                foreach (var stroke in strokes)
                    for (int i = 1; i < stroke.Count; i++)
                        dc.DrawLine(pen, new Point(origin.X + stroke[i - 1].X * scale, origin.Y + stroke[i - 1].Y * scale),
                                         new Point(origin.X + stroke[i].X * scale, origin.Y + stroke[i].Y * scale));
            }

            if (_laser is { } lp && Tool == PointerTool.Laser)
            {
                // Three rings are drawn largest first: radius 18 at alpha 120, then 14 at 80, then
                // 10 at 40. A solid dot of radius 6 with a white outline follows.
                for (int r = 3; r >= 1; r--)
                    dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(40 * r), 255, 40, 60)), null, lp, 6 + r * 4, 6 + r * 4);
                dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(255, 60, 80)), new Pen(Brushes.White, 1.5), lp, 6, 6);
            }

            if (_typed.Length > 0)
            {
                var t = new TextLayout($"Folie {_typed}", Fonts.Typeface(bold: true), 22, Brushes.White);
                dc.FillRectangle(new SolidColorBrush(Color.FromArgb(192, 0, 0, 0)), new Rect(20, 20, t.Width + 24, t.Height + 12), 8);
                t.Draw(dc, new Point(32, 26));
            }
        }
    }

    /// <summary>
    /// The matrices apply left to right: scale, then move by origin, then extra. Extra therefore
    /// works in control pixels, which is why the transitions use the scaled w and the control-space
    /// centre.
    /// </summary>
    private void DrawSlide(DrawingContext dc, Slide s, double scale, Point origin, double opacity, Matrix extra)
    {
        using (dc.PushOpacity(opacity))
        using (dc.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(origin.X, origin.Y) * extra))
            SlideRenderer.Render(dc, _c.P, s, new SlideRenderOptions { State = e => _c.StateOf(s, e) });
    }

    /// <summary>Rendert die Übergangsanimation der Ziel-Folie (PPTX-Übergangstypen & Richtung).</summary>
    private void DrawTransition(DrawingContext dc, Slide from, Slide to, double t, double scale, Point origin)
    {
        double w = _c.P.Width * scale, h = _c.P.Height * scale;
        // Going backwards flips the horizontal direction of Push and Cover, so the new slide
        // enters from the left.
        double sign = _c.Backwards ? -1 : 1;

        switch (to.Transition)
        {
            case TransitionKind.Push:
                // Example with w=1000 and t=0.25: the old slide is shifted by -250 and the new one
                // by +750, so both move left together.
                DrawSlide(dc, from, scale, origin, 1, Matrix.CreateTranslation(-sign * w * t, 0));
                DrawSlide(dc, to, scale, origin, 1, Matrix.CreateTranslation(sign * w * (1 - t), 0));
                break;
            case TransitionKind.Cover:
                DrawSlide(dc, from, scale, origin, 1, Matrix.Identity);
                DrawSlide(dc, to, scale, origin, 1, Matrix.CreateTranslation(sign * w * (1 - t), 0));
                break;
            case TransitionKind.Wipe:
                DrawSlide(dc, from, scale, origin, 1, Matrix.Identity);
                // Wipe reveals the new slide from the left edge over a width of w·t. It does not
                // use sign.
                using (dc.PushClip(new Rect(origin.X, origin.Y, w * t, h)))
                    DrawSlide(dc, to, scale, origin, 1, Matrix.Identity);
                break;
            case TransitionKind.Zoom:
                {
                    DrawSlide(dc, from, scale, origin, 1 - t, Matrix.Identity);
                    // The new slide grows from 60% to 100% about the slide centre while fading in,
                    // as the old slide fades out. At t=0.5, z is 0.8.
                    double z = 0.6 + 0.4 * t;
                    var c0 = new Point(origin.X + w / 2, origin.Y + h / 2);
                    var zm = Matrix.CreateTranslation(-c0.X, -c0.Y) * Matrix.CreateScale(z, z) * Matrix.CreateTranslation(c0.X, c0.Y);
                    DrawSlide(dc, to, scale, origin, t, zm);
                    break;
                }
            case TransitionKind.Flip:
                {
                    var center = new Point(origin.X + w / 2, origin.Y + h / 2);
                    // In the first half the old slide is squeezed horizontally toward zero width,
                    // and in the second half the new slide widens back to full. At t=0.25 the old
                    // slide is at 0.5 width, and at t=0.75 the new one is. The 0.001 floor avoids
                    // a zero scale.
                    double scaleX = t < 0.5 ? System.Math.Max(0.001, 1 - t * 2) : System.Math.Max(0.001, (t - 0.5) * 2);
                    Slide s = t < 0.5 ? from : to;
                    DrawSlide(dc, s, scale, origin, 1, Matrix.CreateTranslation(-center.X, -center.Y) * Matrix.CreateScale(scaleX, 1) * Matrix.CreateTranslation(center.X, center.Y));
                    break;
                }
            // The new slide is drawn at opacity t over the fully opaque old slide.
            default: // Fade/Dissolve
                DrawSlide(dc, from, scale, origin, 1, Matrix.Identity);
                DrawSlide(dc, to, scale, origin, t, Matrix.Identity);
                break;
        }
    }

    /// <summary>
    /// Inverse of the Fit mapping. With s=2 and origin (0,60), the control point (400,260) maps to
    /// slide point (200,100).
    /// </summary>
    private Point ToSlide(Point p)
    {
        var (s, o) = Fit();
        return new Point((p.X - o.X) / s, (p.Y - o.Y) / s);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Ignoring the press means no stroke or swipe starts, so the matching release does
        // nothing.
        if (!Interactive) return;
        Focus();
        var pt = e.GetCurrentPoint(this);
        var pos = e.GetPosition(this);
        // A left press with the pen starts a stroke and creates the Ink list for this position on
        // first use. Capture keeps moves coming while the pointer is outside. A right press goes
        // back, and any other press records a swipe start.
        if (Tool == PointerTool.Pen && pt.Properties.IsLeftButtonPressed)
        {
            _stroke = new System.Collections.Generic.List<Point> { ToSlide(pos) };
            if (!_c.Ink.TryGetValue(_c.Position, out var strokes)) _c.Ink[_c.Position] = strokes = new System.Collections.Generic.List<System.Collections.Generic.List<Point>>();
            strokes.Add(_stroke);
            e.Pointer.Capture(this);
        }
        else if (pt.Properties.IsRightButtonPressed) _c.Previous();
        else { _swipeStart = pos; e.Pointer.Capture(this); }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var pos = e.GetPosition(this);
        // The laser follows the pointer whether or not a button is held.
        if (Tool == PointerTool.Laser) { _laser = pos; InvalidateVisual(); }
        if (_stroke != null) { _stroke.Add(ToSlide(pos)); _c.Refresh(); }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        e.Pointer.Capture(null);
        // Ending a stroke never navigates.
        if (_stroke != null) { _stroke = null; return; }
        if (_swipeStart is not { } start) return;
        _swipeStart = null;
        var end = e.GetPosition(this);
        double deltaX = end.X - start.X;
        // A horizontal drag over 60 px counts as a swipe. Example: start X 300 and end X 200 give
        // a delta of -100, which calls Next. A rightward drag calls Previous.
        if (System.Math.Abs(deltaX) > 60) { if (deltaX < 0) _c.Next(); else _c.Previous(); return; }
        // Releases without a swipe that did not start with the left button do nothing.
        if (e.InitialPressMouseButton != MouseButton.Left) return;

        // A link hit at the release point opens the link and suppresses advancing.
        string? link = HitLink(ToSlide(end));
        if (link != null) { Platform.Current.OpenUrl(link); return; }
        // Tipp auf einem Touchscreen: linkes Drittel = zurück, sonst vor; jeder andere Klick geht vorwärts.
        if (e.Pointer.Type == PointerType.Touch && end.X < Bounds.Width / 3) _c.Previous();
        else _c.Next();
    }

    /// <summary>Ein Link von der obersten getroffenen Form unter einem Slide-Punkt (Form-Link hat Vorrang vor
    /// einem Link am Run-Text, wie in PowerPoint). Treffer auf die Form-Box im lokalen Koordinatensystem der
    /// Form.</summary>
    private string? HitLink(Point p)
    {
        // Elements are checked from last to first, so a later element in the list wins over an
        // earlier one.
        foreach (var el in Enumerable.Reverse(_c.Current.Elements))
        {
            // The release point is mapped into the element's local space through the inverted
            // element transform, then tested against its W×H box.
            var local = SlideRenderer.Transform(el).Invert().Transform(p);
            if (local.X < 0 || local.Y < 0 || local.X > el.W || local.Y > el.H) continue;
            if (!string.IsNullOrEmpty(el.Link)) return el.Link;
            if (el is not ShapeElement st) continue;
            // Hitting anywhere in the shape box returns the first run link in paragraph order, not
            // the run under the point.
            var runLink = st.Text.Paragraphs.SelectMany(pp => pp.Runs).FirstOrDefault(r => r.Link != null)?.Link;
            if (runLink != null) return runLink;
        }
        return null;
    }

    protected override void OnPointerExited(PointerEventArgs e) { base.OnPointerExited(e); _laser = null; InvalidateVisual(); }
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (!Interactive) return;
        // Wheel down (negative Y) advances, wheel up goes back.
        if (e.Delta.Y < 0) _c.Next(); else if (e.Delta.Y > 0) _c.Previous();
        // Marking the wheel event handled stops it from reaching later handlers.
        e.Handled = true;
    }

    /// <summary>true = Esc, ohne dass überhaupt ein Zeiger aktiv ist: der Aufrufer beendet dann die
    /// Präsentation. Mit aktivem Zeiger schaltet Esc nur den Zeiger aus — false.</summary>
    public bool HandleKey(KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Each branch that breaks falls through to mark the key handled. Unlisted keys return
            // false unhandled, so other handlers can still use them.
            case Key.Right or Key.Down or Key.Space or Key.PageDown or Key.N: _c.Next(); break;
            case Key.Enter:
                // If the digits do not parse, for example because they overflow int, Enter
                // advances instead. The buffer is cleared in both cases.
                if (_typed.Length > 0 && int.TryParse(_typed, out int n)) _c.GoToSlideNumber(n); else _c.Next();
                _typed = ""; InvalidateVisual(); break;
            case Key.Left or Key.Up or Key.PageUp: _c.Previous(); break;
            case Key.Back:
                // Backspace edits the typed number first and only goes back a slide when the
                // buffer is empty.
                if (_typed.Length > 0) { _typed = _typed[..^1]; InvalidateVisual(); } else _c.Previous();
                break;
            case Key.P: Tool = Tool == PointerTool.Pen ? PointerTool.None : PointerTool.Pen; Cursor = Tool == PointerTool.Pen ? new Cursor(StandardCursorType.Cross) : Cursor.Default; break;
            // Home and End jump without animation, so no transition frames run.
            case Key.Home: _c.GoTo(0, backwards: true, animate: false); break;
            case Key.End: _c.GoTo(_c.Order.Count - 1, backwards: false, animate: false); break;
            // The digit keys are consecutive in the Key enum, so the offset gives the digit: D7
            // becomes '7'.
            case >= Key.D0 and <= Key.D9: _typed += (char)('0' + (e.Key - Key.D0)); InvalidateVisual(); break;
            case >= Key.NumPad0 and <= Key.NumPad9: _typed += (char)('0' + (e.Key - Key.NumPad0)); InvalidateVisual(); break;
            // Pressing B again clears the blank. Pressing W while black is active switches
            // straight to white.
            case Key.B or Key.OemPeriod: _c.Blank = _c.Blank == "schwarz" ? null : "schwarz"; _c.Refresh(); break;
            case Key.W or Key.OemComma: _c.Blank = _c.Blank == "weiß" ? null : "weiß"; _c.Refresh(); break;
            case Key.L: Tool = Tool == PointerTool.Laser ? PointerTool.None : PointerTool.Laser; Cursor = Tool == PointerTool.Laser ? new Cursor(StandardCursorType.None) : Cursor.Default; InvalidateVisual(); break;
            // Removes every ink stroke stored for the current position.
            case Key.E: _c.Ink.Remove(_c.Position); _c.Refresh(); break;
            // Escape first switches off an active tool and cursor. Only with no tool active does
            // it return true, and that return skips marking the key handled.
            case Key.Escape: if (Tool != PointerTool.None) { Tool = PointerTool.None; Cursor = Cursor.Default; InvalidateVisual(); } else return true; break;
            default: return false;
        }
        e.Handled = true;
        return false;
    }
}
