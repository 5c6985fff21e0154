/*
 * Builds the presenter's screen for a running show. The top bar holds the wall clock, the elapsed
 * talk time, the slide counter and the tool buttons. The current slide sits on the left, and the
 * right column shows a preview of the next slide with scrollable notes beneath it. All text and
 * the preview are refreshed by Update, which runs once on construction, on each Changed event of
 * the controller and every second from the timer. The timer and the Changed subscription are
 * released when the grid leaves the visual tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Peldevio.Ui;

namespace SlideBeam.App.Views;

/// <summary>Referenten-Ansicht: aktuelle Folie, Notizen, Timer, Vorschau der nächsten Folie.</summary>
public sealed class PresenterView : Grid
{
    readonly ShowController _c;
    readonly TextBlock _clock = new() { FontSize = 30, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White };
    readonly TextBlock _elapsed = new() { FontSize = 15, Foreground = new SolidColorBrush(Color.FromRgb(154, 171, 199)) };
    readonly TextBlock _counter = new() { FontSize = 15, Foreground = new SolidColorBrush(Color.FromRgb(154, 171, 199)) };
    readonly SelectableTextBlock _notes = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, LineHeight = 30 };
    readonly SlideThumb _next = new();
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Notes font size. The two buttons step it by 2 and clamp it to 12..48, so from 20 three
    /// "bigger" clicks give 26.
    /// </summary>
    double _notesSize = 20;
    /// <summary>Wird ausgelöst, wenn die Präsentation beendet werden soll.</summary>
    public event Action? EndRequested;
    /// <summary>
    /// Large view of the current slide. The laser and pen buttons switch its Tool.
    /// </summary>
    public ShowView Current { get; }

    public PresenterView(ShowController c)
    {
        _c = c;
        Background = new SolidColorBrush(Color.FromRgb(5, 9, 18));
        ColumnDefinitions = new ColumnDefinitions("3*,2*");
        RowDefinitions = new RowDefinitions("Auto,*,Auto");
        Current = new ShowView(c) { Margin = new Thickness(20, 10, 10, 10) };

        // Oben: Uhr, Timer, Zähler, Steuerung
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(20, 14, 20, 0) };
        top.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, Children = { _clock, new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _elapsed, _counter } } } });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        Btn(MaterialIconKind.ArrowLeft, "Zurück", c.Previous);
        Btn(MaterialIconKind.ArrowRight, "Weiter", c.Next);
        // Clicking the active tool's button again sets None. Choosing pen while the laser is on
        // switches straight to pen.
        Btn(MaterialIconKind.LaserPointer, "Laserpointer (L)", () => Current.Tool = Current.Tool == ShowView.PointerTool.Laser ? ShowView.PointerTool.None : ShowView.PointerTool.Laser);
        Btn(MaterialIconKind.Draw, "Stift (P) – E löscht", () => Current.Tool = Current.Tool == ShowView.PointerTool.Pen ? ShowView.PointerTool.None : ShowView.PointerTool.Pen);
        // Blank toggles between null and a value. Every view of the show, the audience window
        // included, must redraw.
        Btn(MaterialIconKind.MonitorOff, "Schwarzbild (B)", () => { c.Blank = c.Blank == null ? "schwarz" : null; c.Refresh(); });
        Btn(MaterialIconKind.FormatFontSizeDecrease, "Notizen kleiner", () => { _notesSize = Math.Max(12, _notesSize - 2); Update(); });
        Btn(MaterialIconKind.FormatFontSizeIncrease, "Notizen größer", () => { _notesSize = Math.Min(48, _notesSize + 2); Update(); });
        // Update is called at once so the elapsed text resets without waiting up to a second for
        // the next tick.
        Btn(MaterialIconKind.ClockRemove, "Zeit zurücksetzen", () => { c.Clock.Restart(); Update(); });
        Btn(MaterialIconKind.Close, "Präsentation beenden (Esc)", () => EndRequested?.Invoke());
        Grid.SetColumn(buttons, 1);
        top.Children.Add(buttons);
        Grid.SetColumnSpan(top, 2);
        Children.Add(top);

        // Links: große Ansicht
        Grid.SetRow(Current, 1);
        Children.Add(Current);

        // Rechts: Vorschau der nächsten Folie, darunter Notizen
        var right = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"), Margin = new Thickness(10, 10, 20, 10) };
        right.Children.Add(new TextBlock { Text = "NÄCHSTE FOLIE", FontSize = 11, FontWeight = FontWeight.SemiBold, LetterSpacing = 1.2, Foreground = new SolidColorBrush(Color.FromRgb(94, 112, 146)), Margin = new Thickness(0, 0, 0, 6) });
        var nextBorder = new Border { Child = _next, CornerRadius = new CornerRadius(6), ClipToBounds = true, BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromRgb(28, 43, 69)), HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetRow(nextBorder, 1);
        right.Children.Add(nextBorder);
        var notesHead = new TextBlock { Text = "NOTIZEN", FontSize = 11, FontWeight = FontWeight.SemiBold, LetterSpacing = 1.2, Foreground = new SolidColorBrush(Color.FromRgb(94, 112, 146)), Margin = new Thickness(0, 16, 0, 6) };
        Grid.SetRow(notesHead, 2);
        right.Children.Add(notesHead);
        var scroll = new ScrollViewer { Content = _notes };
        Grid.SetRow(scroll, 3);
        right.Children.Add(scroll);
        Grid.SetRow(right, 1);
        Grid.SetColumn(right, 1);
        Children.Add(right);
        // The preview follows the right column's width minus 4, but is never narrower than 120, so
        // a 300-wide column gives 296.
        right.SizeChanged += (_, e) => _next.Width = Math.Max(120, e.NewSize.Width - 4); // Vorschau in der Breite

        c.Changed += Update;
        _timer.Tick += (_, _) => Update();
        _timer.Start();
        // The Changed handler holds a reference to this view, and the timer would keep calling
        // Update after the view is gone.
        DetachedFromVisualTree += (_, _) => { _timer.Stop(); c.Changed -= Update; };
        Update();

        // Local helper that makes the button white and appends it, so buttons appear left to right
        // in call order. It uses buttons, so it can only run after that panel exists.
        Button Btn(MaterialIconKind k, string tip, Action a)
        {
            var b = UiKit.Tool(k, tip, a);
            b.Foreground = Brushes.White;
            buttons.Children.Add(b);
            return b;
        }
    }

    void Update()
    {
        _clock.Text = DateTime.Now.ToString("HH:mm");
        var e = _c.Clock.Elapsed;
        // TotalHours is cast to int so hours past 23 keep counting instead of wrapping. For
        // example, 1 h 5 min 9 s shows 1:05:09.
        _elapsed.Text = $"Vortrag läuft {(int)e.TotalHours}:{e.Minutes:00}:{e.Seconds:00}";
        // Position is zero-based, hence the +1. Once the show has ended, the counter shows "Ende"
        // instead.
        _counter.Text = _c.Ended ? "Ende" : $"Folie {_c.Position + 1} von {_c.Order.Count}";
        _notes.Text = _c.Current.Notes.Length > 0 ? _c.Current.Notes : "(keine Notizen zu dieser Folie)";
        _notes.FontSize = _notesSize;
        // Line height is 1.45 times the font size, so 20 gives 29. This replaces the initial 30 on
        // the first Update.
        _notes.LineHeight = _notesSize * 1.45;
        _next.Presentation = _c.P;
        _next.Slide = _c.NextSlide;
        // The preview is hidden whenever there is no next slide.
        _next.IsVisible = _c.NextSlide != null;
        _next.InvalidateVisual();
        // The preview is redrawn and remeasured on every call, including each timer tick, even
        // when the slide has not changed.
        _next.InvalidateMeasure();
    }
}
