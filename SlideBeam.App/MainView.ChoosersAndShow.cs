/*
 * Part of the main editor view that opens modal choosers and runs the slide show. The design,
 * transition and notes choosers build their content, await a Dialogs call, and only then change
 * the presentation: the design through ApplyDesign, transitions through Change, and notes through
 * a snapshot followed by MarkChanged. StartShow and EndShow share _show, _showView, _audience,
 * _showLayer and _windowStateBefore. EndShow tears down everything StartShow set up and returns
 * the editor to the last slide that was shown. The static tables pair model enum values with the
 * German labels used for galleries and choices.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using SlideBeam.App.Services;
using SlideBeam.App.Views;
using SlideBeam.Core.Model;
using static Peldevio.Ui.UiKit;
using Material.Icons;
using Media = Avalonia.Media;

namespace SlideBeam.App;

public sealed partial class MainView : UserControl
{
    // ---- Öffnen / Importieren ----
    private static readonly FilePickerFileType PresentationTypes = new("Präsentationen")
    {
        Patterns = new[] { "*.pptx", "*.odp" },
        MimeTypes = new[] { "application/vnd.openxmlformats-officedocument.presentationml.presentation", "application/vnd.oasis.opendocument.presentation" }
    };

    private async Task ChooseDesignAsync()
    {
        var designs = Designs();
        var gallery = new WrapPanel();
        // Written by the click closures below; it stays null if the dialog is closed with its own
        // button.
        DesignTheme? chosen = null;
        foreach (var design in designs)
        {
            // Each tile previews the design by rendering the current slide with ThemeOverride.
            // With nothing selected it falls back to the first slide, so at least one slide must
            // exist.
            var thumb = new SlideThumb { Presentation = P, Slide = CurrentSlide ?? P.Slides[0], ThemeOverride = design, Width = 140 };
            var panel = new StackPanel { Spacing = 4, Margin = new Thickness(4) };
            panel.Children.Add(new Border { Child = thumb, CornerRadius = new CornerRadius(6), ClipToBounds = true });
            panel.Children.Add(new TextBlock { Text = design.Name, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center });
            Button btn = new() { Content = panel, Background = Media.Brushes.Transparent, Padding = new Thickness(0) };
            btn.Click += (_, _) =>
            {
                chosen = design;
                // Closing the dialog here lets the awaited ShowAsync return; the selection is
                // applied only after that.
                Dialogs.CancelTop();
            };
            gallery.Children.Add(btn);
        }
        await Dialogs.ShowAsync("Design", gallery, new[] { "Schließen" }, -1, 0, null, null, 680, true);
        // Applying after the dialog has closed means closing without a pick leaves the design
        // untouched.
        if (chosen is not null)
            ApplyDesign(chosen);
    }

    /// <summary>
    /// Each entry pairs a model shape kind with the label shown for it.
    /// </summary>
    internal static readonly (ShapeKind Kind, string Name)[] ShapeGallery =
    {
        (ShapeKind.Rect, "Rechteck"), (ShapeKind.RoundRect, "Abgerundet"), (ShapeKind.Ellipse, "Ellipse"),
        (ShapeKind.Triangle, "Dreieck"), (ShapeKind.RightTriangle, "Rechtwinklig"), (ShapeKind.Diamond, "Raute"),
        (ShapeKind.Pentagon, "Fünfeck"), (ShapeKind.Hexagon, "Sechseck"), (ShapeKind.Octagon, "Achteck"),
        (ShapeKind.Star5, "Stern"), (ShapeKind.Star8, "Stern 8"), (ShapeKind.ArrowRight, "Pfeil rechts"),
        (ShapeKind.ArrowLeft, "Pfeil links"), (ShapeKind.ArrowUp, "Pfeil hoch"), (ShapeKind.ArrowDown, "Pfeil runter"),
        (ShapeKind.Chevron, "Chevron"), (ShapeKind.Parallelogram, "Parallelogramm"), (ShapeKind.Trapezoid, "Trapez"),
        (ShapeKind.Plus, "Plus"), (ShapeKind.Heart, "Herz"), (ShapeKind.Cloud, "Wolke"),
        (ShapeKind.Callout, "Sprechblase"), (ShapeKind.Line, "Linie"), (ShapeKind.Arrow, "Pfeillinie"),
    };

    /// <summary>
    /// ChooseTransitionAsync maps a result index i straight to entry i. The index equal to Length
    /// is the extra "all slides" row appended after these entries.
    /// </summary>
    internal static readonly (TransitionKind Kind, string Name)[] TransitionChoices =
    {
        (TransitionKind.None, "Keiner"), (TransitionKind.Fade, "Überblenden"), (TransitionKind.Push, "Schieben"),
        (TransitionKind.Wipe, "Wischen"), (TransitionKind.Zoom, "Zoom"), (TransitionKind.Cover, "Überdecken"),
        (TransitionKind.Flip, "Drehen")
    };

    internal static readonly (AnimationKind Kind, string Name)[] AnimationChoices =
    {
        (AnimationKind.None, "Keine"), (AnimationKind.Fade, "Einblenden"), (AnimationKind.FlyUp, "Von unten"),
        (AnimationKind.FlyLeft, "Von links"), (AnimationKind.Zoom, "Zoom"), (AnimationKind.Wipe, "Wischen")
    };

    // Tabs analog PowerPoint.
    private static readonly string[] TabNames = { "Datei", "Start", "Einfügen", "Entwurf", "Übergänge", "Animationen", "Präsentation", "Ansicht" };

    // ---- Übergänge & Eigenschaften ----

    private async Task ChooseTransitionAsync()
    {
        if (CurrentSlide is not { } s)
            return;
        // Builds one row per transition, with a checked icon on the slide's current kind. One
        // extra row is appended, so with 7 transitions a result of 7 means "apply to all".
        var choices = TransitionChoices.Select(t => (t.Kind == s.Transition ? MaterialIconKind.CheckboxMarkedCircle : MaterialIconKind.RadioboxBlank, t.Name, (string?)null))
            .Append((MaterialIconKind.CheckAll, "Aktuellen Übergang für alle Folien", (string?)null)).ToList();
        int i = await Dialogs.ChooseAsync("Übergang zu dieser Folie", choices);
        // A negative index means the chooser was dismissed.
        if (i < 0)
            return;
        if (i == TransitionChoices.Length)
        {
            // Copies both the kind and the duration of this slide to every slide, this one
            // included.
            Change(() => { foreach (var x in P.Slides) { x.Transition = s.Transition; x.TransitionSeconds = s.TransitionSeconds; } });
            Dialogs.Toast("Für alle Folien übernommen.", 3.2);
        }
        else
            Change(() => s.Transition = TransitionChoices[i].Kind);
    }

    // ---- Notizen, Format, Textbausteine, Nummern (Einfügen/Start) ----

    private async Task EditNotesAsync()
    {
        // Does nothing while no slide is selected.
        if (CurrentSlide is not { } s)
            return;
        string? text = await Dialogs.InputAsync($"Notizen zu Folie {_slideIndex + 1}",
            "Nur für Sie sichtbar – in der Referentenansicht und im Notizen-PDF.", s.Notes, multiline: true, ok: "Übernehmen");
        // Null means cancelled; identical text returns before the snapshot, so an unchanged edit
        // records nothing.
        if (text is null || text == s.Notes)
            return;
        // The snapshot is taken before the notes are overwritten. MarkChanged and LoadNotes run
        // only afterwards.
        _doc.Snapshot(_slideIndex);
        s.Notes = text;
        _doc.MarkChanged();
        LoadNotes();
    }

    private async Task ShowFormatSheetAsync()
    {
        // ShowAsync hängt den Inhalt in den Dialog – den Eigenschaften-Stapel kurz lösen und danach
        // wieder zurückholen, statt ihn zu duplizieren.
        _propsSheetOpen = true;
        // _propsSheetOpen is set before the refresh so RefreshProperties already sees the sheet as
        // open.
        RefreshProperties();
        Detach(_props);
        // The height is 60% of the view but never below 300. For example, 800 gives 480, while 400
        // gives 300.
        ScrollViewer propScroll = new() { Content = _props, MaxHeight = Math.Max(300, Bounds.Height * 0.6) };

        WrapPanel btns = new();
        // Each toggle reads the flag of the current run and applies its inverse to the whole
        // selection. Mixed formatting therefore ends up uniformly on or off.
        btns.Children.Add(FormatToggle(MaterialIconKind.FormatBold, "Fett", () =>
        { bool on = !Canvas.CurrentRun().Bold; Canvas.ApplyTextFormat(r => r.Bold = on); }));
        btns.Children.Add(FormatToggle(MaterialIconKind.FormatItalic, "Kursiv", () =>
        { bool on = !Canvas.CurrentRun().Italic; Canvas.ApplyTextFormat(r => r.Italic = on); }));
        btns.Children.Add(FormatToggle(MaterialIconKind.FormatUnderline, "Unterstrichen", () =>
        { bool on = !Canvas.CurrentRun().Underline; Canvas.ApplyTextFormat(r => r.Underline = on); }));
        // NextSize steps the size up (+1) or down (-1) from each run's own value.
        btns.Children.Add(Tool(MaterialIconKind.FormatFontSizeIncrease, "Größer", () => Canvas.ApplyTextFormat(r => r.Size = NextSize(r.Size, 1))));
        btns.Children.Add(Tool(MaterialIconKind.FormatFontSizeDecrease, "Kleiner", () => Canvas.ApplyTextFormat(r => r.Size = NextSize(r.Size, -1))));
        btns.Children.Add(ColorTool(MaterialIconKind.FormatColorText, "Textfarbe", "Automatisch", c => Canvas.ApplyTextFormat(r => r.Color = c)));
        btns.Children.Add(Tool(MaterialIconKind.FormatAlignLeft, "Links", () => Canvas.ApplyParagraphs(p => p.Align = HAlign.Left)));
        btns.Children.Add(Tool(MaterialIconKind.FormatAlignCenter, "Zentriert", () => Canvas.ApplyParagraphs(p => p.Align = HAlign.Center)));
        btns.Children.Add(Tool(MaterialIconKind.FormatListBulleted, "Aufzählung", () => ToggleBullets(BulletKind.Bullet)));

        StackPanel content = new() { Spacing = 6 };
        content.Children.Add(btns);
        content.Children.Add(propScroll);
        await Dialogs.ShowAsync("Format", content, new[] { "Fertig" }, 0, 0, null, null, 520, false);
        // After the dialog closes, the flag is cleared and _props is detached from the scroll
        // viewer again so it can be reattached elsewhere.
        _propsSheetOpen = false;
        Detach(_props);
    }


    /// <summary>Textbaustein als Textfeld-Element in der Folienmitte (im Textedit: direkt eingeben).</summary>
    private void InsertTextSnippet(string text)
    {
        // While text is being edited, the snippet goes in at the caret instead of into a new
        // shape.
        if (Canvas.IsEditingText)
        {
            Canvas.InsertText(text);
            return;
        }
        // The box starts at 30% of the width and spans 40%, with its top at 45% of the height and
        // a fixed height of 60. On 1280×720 that gives x 384, y 324, w 512.
        ShapeElement e = new()
        {
            X = P.Width * 0.30,
            Y = P.Height * 0.45,
            W = P.Width * 0.40,
            H = 60,
            Text = TextBody.Plain(text, 20, HAlign.Center)
        };
        InsertElement(e);
    }

    private void InsertSlideNumbers()
    {
        Change(() =>
        {
            for (int i = 0; i < P.Slides.Count; i++)
            {
                Slide s = P.Slides[i];
                // Earlier number boxes are removed first so repeated calls don't stack duplicates.
                // This runs before the first-slide skip, so slide 1 loses any old number too.
                s.Elements.RemoveAll(e => e is ShapeElement && e.Placeholder == "number");
                if (i == 0)
                    continue;
                // Anchored 140 from the right edge and 56 from the bottom; on 1280×720 the box
                // sits at x 1140, y 664. The shown number is i + 1, formatted with the invariant
                // culture.
                ShapeElement n = new()
                {
                    X = P.Width - 140, Y = P.Height - 56, W = 110, H = 36, Placeholder = "number",
                    Text = TextBody.Plain((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), 14, HAlign.Right)
                };
                // Uses the theme colour "text2" and turns off shrink-to-fit so the number keeps
                // its 14 size.
                n.Text.Paragraphs[0].Runs[0].Color = ColorRef.Theme("text2");
                n.Text.ShrinkToFit = false;
                s.Elements.Add(n);
            }
        });
        // The numbers are fixed text, so reordering slides leaves them stale until this is run
        // again.
        Dialogs.Toast("Foliennummern eingefügt (ab Folie 2). Nach dem Umsortieren erneut einfügen, um sie zu aktualisieren.", 3.2);
    }

    private void StartShow(int slide, bool previewOnly = false)
    {
        Canvas.EndEdit();
        HideBackstage();
        // The start slide is clamped into range, and looping is honoured only for a real show,
        // never for a preview.
        _show = new ShowController(P, Math.Clamp(slide, 0, P.Slides.Count - 1), _settings.LoopShow && !previewOnly);
        _show.Finished += EndShow;
        _showLayer.Children.Clear();

        Window? window = TopLevel.GetTopLevel(this) as Window;
        // The presenter view needs all of these: a non-preview run, a non-mobile platform, the
        // setting enabled, and more than one screen.
        if (!previewOnly && !_mobile && _settings.PresenterView && window?.Screens.ScreenCount > 1 && window is not null)
        {
            Screen current = window.Screens.ScreenFromWindow(window)!;
            // Targets the first screen that isn't the editor's, falling back to the primary
            // screen.
            Screen target = window.Screens.All.FirstOrDefault(s => !s.Equals(current)) ?? window.Screens.Primary!;
            ShowView audience = new(_show);
            // Position is in pixels, while Width and Height are divided by Scaling to get
            // device-independent units. For example, 3840 px at scaling 2 gives 1920.
            _audience = new Window
            {
                Content = audience,
                Title = "SlideBeam – Präsentation",
                WindowDecorations = WindowDecorations.None,
                Background = Media.Brushes.Black,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Position = target.Bounds.Position,
                Width = target.Bounds.Width / target.Scaling,
                Height = target.Bounds.Height / target.Scaling,
                Topmost = true,
                ShowInTaskbar = false
            };
            // Full screen is set once the window has opened on the target screen.
            _audience.Opened += (_, _) => _audience.WindowState = WindowState.FullScreen;
            _audience.KeyDown += OnShowKey;
            _audience.Show();
            PresenterView presenter = new(_show);
            presenter.EndRequested += EndShow;
            // _showView points at the presenter's current view, so OnShowKey forwards keys there.
            _showView = presenter.Current;
            _showLayer.Children.Add(presenter);
        }
        else
        {
            _showView = new ShowView(_show);
            _showLayer.Children.Add(_showView);
            if (window is not null && !previewOnly)
            {
                // Remembered so EndShow can restore the editor window's state.
                _windowStateBefore = window.WindowState;
                window.WindowState = WindowState.FullScreen;
            }
        }
        _showLayer.IsVisible = true;
        _applyInsets?.Invoke();
        Platform.Current.KeepScreenOn(true);

        // Tastatur im Show-Layer abfangen – auch solange Formatleiste/Ribbon Fokus hätten.
        _showLayer.AddHandler(KeyDownEvent, OnShowKey, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);
        // Focus goes to the show view so keys arrive without a click.
        _showView.Focus();
        if (previewOnly)
            Dialogs.Toast("Vorschau – Esc beendet", 2);
    }

    private void OnShowKey(object? sender, KeyEventArgs e)
    {
        // Every key is marked handled so it never reaches the editor. A true result from HandleKey
        // ends the show.
        if (_showView is null)
            return;
        if (_showView.HandleKey(e))
            EndShow();
        e.Handled = true;
    }

    private void EndShow()
    {
        if (_show is null)
            return;
        _show.Stop();
        // The slide index is read before _show is cleared. Position is clamped because it can run
        // past the order, e.g. Order [0,2,1] with Position 3 yields slide 1.
        int last = _show.Order[Math.Clamp(_show.Position, 0, _show.Order.Count - 1)];
        _show = null;
        _showView = null;
        _showLayer.RemoveHandler(KeyDownEvent, OnShowKey);
        _showLayer.Children.Clear();
        _showLayer.IsVisible = false;
        // With an audience window, the editor window was never made full screen. Otherwise the
        // saved state is restored, and a saved FullScreen becomes Normal.
        if (_audience is not null)
        {
            _audience.Close();
            _audience = null;
        }
        else if (TopLevel.GetTopLevel(this) is Window window && window.WindowState == WindowState.FullScreen)
            window.WindowState = _windowStateBefore == WindowState.FullScreen ? WindowState.Normal : _windowStateBefore;
        _applyInsets?.Invoke();
        Platform.Current.KeepScreenOn(false);

        // Returns the editor to the slide last shown, then takes focus back from the show.
        GoTo(last);
        Focus();
    }

    private sealed partial record ThumbItem(int Index, Slide Slide);

    // ---- Ribbon-Aufbau (analog PowerPoint: Dateireiter, Kurzbefehlsleiste, Reiter, Befehlsgruppen) ----

    internal static MenuItem MenuEntry(string header, MaterialIconKind icon, Action action, string? gesture = null)
    {
        // The gesture string is parsed with KeyGesture.Parse; with no gesture, none is shown.
        MenuItem item = new()
        {
            Header = header,
            Icon = Icon(icon, 16),
            InputGesture = gesture is not null ? KeyGesture.Parse(gesture) : null
        };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// In compact mode labels are null.
    /// </summary>
    private string? FullLabel(string s) => _compact ? null : s;

}
