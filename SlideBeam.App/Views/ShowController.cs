/*
 * Runs a presentation as a state machine over a slide order, an animation step count for the
 * current slide and a running transition. Next and Previous move through animation steps before
 * changing slides. GoTo is the one place that switches slides, resets the step and starts a
 * transition. Timed state is not pushed: the caller's frame loop must call Tick to advance
 * TransitionT and end element animations, and StateOf then says how each element is drawn. A
 * one-shot timer calls Next for slides with automatic advance, and Changed tells views to redraw.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Threading;
using SlideBeam.App.Render;
using SlideBeam.Core.Model;

namespace SlideBeam.App.Views;

/// <summary>
/// Die laufende Präsentation: Folienreihenfolge, Schritt-Zustand der Animationen, Übergänge,
/// schwarz/weiß-Taste und automatisches Weiterschalten.
/// </summary>
public sealed class ShowController
{
    public Presentation P { get; }
    /// <summary>Folienreihenfolge (verborgene Folien übersprungen, außer Startfolie).</summary>
    public List<int> Order { get; }
    /// <summary>
    /// Index into Order, not into P.Slides.
    /// </summary>
    public int Position { get; private set; }
    public int Step { get; private set; }                 // wie viele Animationen dieser Folie gezeigt sind
    public bool Loop { get; init; }
    public bool Ended { get; private set; }               // hinter letzter Folie: schwarz
    public string? Blank { get; set; }                    // "schwarz" | "weiß"

    public double TransitionT { get; private set; } = 1;  // 0..1, 1 = Übergang fertig
    public int? FromPosition { get; private set; }
    public bool Backwards { get; private set; }
    public event Action? Changed;
    public event Action? Finished;

    public readonly Stopwatch Clock = Stopwatch.StartNew();   // Wiedergabezeit: Medien, laufende Animationen
    private readonly Stopwatch _transitionClock = new();
    /// <summary>
    /// Length of the current transition in seconds. GoTo sets it, and it is added to the
    /// auto-advance interval while a transition runs.
    /// </summary>
    private double _transitionDuration = 0.5;
    private readonly Stopwatch _anim = new();
    /// <summary>Freihandlinien je Folie.</summary>
    public readonly Dictionary<int, List<List<Point>>> Ink = new();

    private readonly DispatcherTimer _advance = new();
    /// <summary>
    /// The element whose entrance animation is playing, or null. Tick clears it after 0.5 s, and so
    /// do a step back and a slide change.
    /// </summary>
    private Element? _animating;

    public ShowController(Presentation p, int startSlide, bool loop)
    {
        P = p;
        Loop = loop;
        // The start slide stays in the order even when hidden, so a show can start on it.
        Order = Enumerable.Range(0, p.Slides.Count)
            .Where(i => !p.Slides[i].Hidden || i == startSlide)
            .ToList();
        // Keeps Order non-empty so that Position 0 always has an entry.
        if (Order.Count == 0) Order.Add(0);
        // A start slide missing from the order gives IndexOf -1, which becomes position 0.
        Position = Math.Max(0, Order.IndexOf(startSlide));
        // Stopping the timer before Next makes it fire once. ScheduleAdvance restarts it when the
        // new state needs it.
        _advance.Tick += (_, _) => { _advance.Stop(); Next(); };
        ScheduleAdvance();
    }

    public Slide Current => P.Slides[Order[Position]];
    /// <summary>Die Folie, die nach „Weiter" als nächstes kommt (für die Vorschau im Dozentenfenster).</summary>
    public Slide? NextSlide =>
        Position + 1 < Order.Count ? P.Slides[Order[Position + 1]]
                                   : (Loop ? P.Slides[Order[0]] : null);
    public int SlideNumber => Order[Position] + 1;

    /// <summary>
    /// Animation order is the order of Elements on the slide, and each step reveals the next one.
    /// </summary>
    private List<Element> Animated(Slide s) => s.Elements.Where(e => e.Animation != AnimationKind.None).ToList();
    public bool IsAnimating => TransitionT < 1 || _animating != null;

    /// <summary>Weiter-Taste: erst alle Schritte der aktuellen Folie, dann nächste Folie.</summary>
    public void Next()
    {
        // Past the last slide, a further Next only raises Finished and leaves the state unchanged.
        if (Ended) { Finished?.Invoke(); return; }
        Blank = null;
        var anim = Animated(Current);
        if (Step < anim.Count)
        {
            _animating = anim[Step];
            Step++;
            _anim.Restart();
            Changed?.Invoke();
            // Restarting the timer after each step makes every revealed element wait the full
            // AdvanceAfter before the next automatic Next.
            ScheduleAdvance();
            return;
        }
        if (Position + 1 >= Order.Count)
        {
            // With Loop the show wraps to the first entry of Order. Otherwise it shows black and
            // stops the timer.
            if (Loop) GoTo(0, backwards: false);
            else { Ended = true; _advance.Stop(); Changed?.Invoke(); }
            return;
        }
        GoTo(Position + 1, backwards: false);
    }

    public void Previous()
    {
        Blank = null;
        // Going back first leaves the black end screen, then undoes steps one at a time, then
        // moves to the previous slide.
        if (Ended) { Ended = false; Changed?.Invoke(); return; }
        // The last revealed element is hidden at once, with no reverse animation.
        if (Step > 0) { Step--; _animating = null; Changed?.Invoke(); return; }
        // The previous slide opens with all its animation steps already shown.
        if (Position > 0) GoTo(Position - 1, backwards: true, showAll: true);
    }

    public void GoTo(int position, bool backwards, bool showAll = false, bool animate = true)
    {
        position = Math.Clamp(position, 0, Order.Count - 1);
        // FromPosition is read before Position changes, so it names the slide being left. It is
        // cleared again when no transition runs.
        FromPosition = Position;
        Position = position;
        Backwards = backwards;
        Ended = false;
        Step = showAll ? Animated(Current).Count : 0;
        _animating = null;
        // Jumping to the current position, or without animate, gets no transition.
        if (!animate || Current.Transition == TransitionKind.None || FromPosition == Position)
        {
            TransitionT = 1;
            FromPosition = null;
        }
        else
        {
            // A TransitionSeconds of 5 gives 3 s, and 0 gives 0.15 s.
            _transitionDuration = Math.Clamp(Current.TransitionSeconds, 0.15, 3.0);
            TransitionT = 0;
            _transitionClock.Restart();
        }
        ScheduleAdvance();
        Changed?.Invoke();
    }
    public void GoToSlideNumber(int number)
    {
        // Numbers are 1-based slide indices. A hidden slide that is not in Order is ignored.
        int idx = Order.IndexOf(number - 1);
        if (idx >= 0) GoTo(idx, backwards: idx < Position);
    }

    private void ScheduleAdvance()
    {
        _advance.Stop();
        var s = Current;
        if (s.AdvanceAfter > 0)
        {
            // AdvanceAfter 4 during a 0.5 s transition gives 4.5 s, so the wait counts from the
            // end of the transition. AdvanceAfter 0 or less leaves the timer stopped.
            _advance.Interval = TimeSpan.FromSeconds(s.AdvanceAfter + (TransitionT < 1 ? _transitionDuration : 0));
            _advance.Start();
        }
    }

    /// <summary>Uhr-Takt. Liefert true, solange ein Effekt läuft.</summary>
    public bool Tick()
    {
        bool active = false;
        if (TransitionT < 1)
        {
            // TransitionT is the elapsed fraction of the duration, capped at 1. Once it reaches 1,
            // the outgoing slide is dropped.
            TransitionT = Math.Min(1, _transitionClock.Elapsed.TotalSeconds / _transitionDuration);
            if (TransitionT >= 1) FromPosition = null;
            active = true;
        }
        if (_animating != null)
        {
            // Element animations last a fixed 0.5 s, the same value StateOf uses.
            if (_anim.Elapsed.TotalSeconds >= 0.50) _animating = null;
            active = true;
        }
        return active;
    }

    /// <summary>Animations-Zustand eines Elements; null = volle Sichtbarkeit.</summary>
    public ElementState? StateOf(Slide s, Element e)
    {
        if (e.Animation == AnimationKind.None) return null;
        // Andere Folien: animierte Elemente verborgen, außer auf der Folie, von der gerade übergeblendet wird.
        if (s != Current)
        {
            // When Ended, other slides return null and draw fully. Otherwise only the slide being
            // left keeps its elements visible, and any other slide hides its animated elements.
            if (!Ended && s != (FromPosition is int from ? P.Slides[Order[from]] : null))
                return new ElementState(0, 0, 0, 1, 1);
            return null;
        }
        var anim = Animated(s);
        int idx = anim.IndexOf(e);
        // Elements at or past Step are not yet revealed and get the same hidden state as on other
        // slides.
        if (idx >= Step) return new ElementState(0, 0, 0, 1, 1);   // noch nicht gezeigt
        if (e != _animating) return null;
        // 0.25 s into the animation gives a linear 0.5 and an eased 0.875.
        double t = Ease(Math.Min(1, _anim.Elapsed.TotalSeconds / 0.50));
        return e.Animation switch
        {
            AnimationKind.FlyUp => new ElementState(t, 0, (1 - t) * 80, 1, 1),
            AnimationKind.FlyLeft => new ElementState(t, -(1 - t) * 120, 0, 1, 1),
            AnimationKind.Zoom => new ElementState(t, 0, 0, 0.3 + 0.7 * t, 1),
            AnimationKind.Wipe => new ElementState(1, 0, 0, 1, t),
            _ => new ElementState(t, 0, 0, 1, 1)
        };
    }

    /// <summary>
    /// Cubic ease-out: fast at the start, slow at the end, mapping 0 to 0 and 1 to 1.
    /// </summary>
    public static double Ease(double t) => 1 - Math.Pow(1 - t, 3);

    /// <summary>
    /// Stops only the auto-advance timer and leaves the clocks and events as they are.
    /// </summary>
    public void Stop() => _advance.Stop();

    /// <summary>Blank or Ink changed: every view of the show redraws (the audience window too).</summary>
    public void Refresh() => Changed?.Invoke();
}
