/*
 * Builds the contents of the main view's ribbon tabs: the shape gallery, designs and slide size,
 * transitions, entrance animations, slide-show options and view options. It also builds the
 * compact phone toolbar and the new-slide layout chooser. Each tab method creates fresh controls.
 * Their handlers pass model edits to Change as lambdas. Toggles flip a value in _settings and save
 * it at once, and some also call BuildLayout to rebuild the window. Design, font and slide-size
 * edits invalidate the cached text of every ShapeElement so that SlideRenderer lays the text out
 * again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using static Peldevio.Ui.UiKit;
using SlideBeam.App.Render;
using SlideBeam.App.Services;
using SlideBeam.App.Views;
using SlideBeam.Core.Model;

namespace SlideBeam.App;

public sealed partial class MainView : UserControl
{
    // ---------------------------------------------------------------- Einfügen

    private Button ShapeMenuButton(string? label)
    {
        // The label is passed straight to IconLabel, and the compact toolbar passes null. The
        // chevron marks the button as opening a menu rather than acting directly.
        var b = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 3,
                Children =
                {
                    UiKit.IconLabel(MaterialIconKind.Shape, label, 18),
                    UiKit.Icon(MaterialIconKind.ChevronDown, 13),
                },
            },
        };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, "Form einfügen");
        // The lambda captures the button itself, so the gallery flyout is anchored under the
        // button that was clicked.
        b.Click += (_, _) => ShowShapeGallery(b);
        return b;
    }

    private void ShowShapeGallery(Control target)
    {
        // A new flyout and gallery are built on every click, so ShapeGallery is read again each
        // time it opens.
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // The panel width sets how many preview buttons fit in a row: 264 / 42 is about 6 on
        // desktop, and 300 / 48 is about 6 on mobile, before padding.
        var gallery = new WrapPanel { Width = _mobile ? 300 : 264 };
        foreach (var (kind, name) in ShapeGallery)
        {
            var preview = new ShapePreview { Kind = kind, Width = 30, Height = 24 };
            var btn = new Button
            {
                Content = preview,
                Width = _mobile ? 48 : 42, Height = _mobile ? 44 : 38,
                Padding = new Thickness(4),
            };
            btn.Classes.Add("tool");
            ToolTip.SetTip(btn, name);
            // The flyout is hidden before the shape is inserted. Each loop iteration captures its
            // own kind, so every button inserts its own shape.
            btn.Click += (_, _) => { flyout.Hide(); InsertShape(kind); };
            gallery.Children.Add(btn);
        }
        flyout.Content = gallery;
        flyout.ShowAt(target);
    }

    // ---------------------------------------------------------------- Entwurf

    private Control DesignTab()
    {
        var designs = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // With no slide selected, the previews use the first slide, so this needs P.Slides to hold
        // at least one slide.
        var current = CurrentSlide ?? P.Slides[0];
        foreach (var design in Designs())
        {
            // Every thumbnail renders the same slide through ThemeOverride, so the user compares
            // designs on their own content without changing P.
            var thumb = new Views.SlideThumb
            {
                Presentation = P, Slide = current, ThemeOverride = design,
                Width = _compact ? 72 : 96,
            };
            // The active design is found by comparing names. It gets a 2-pixel border and the
            // Accent resource, while the others get 1 pixel and Line.
            var cell = new Border { Child = thumb, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(design.Name == P.Theme.Name ? 2 : 1), ClipToBounds = true };
            // Binding through GetResourceObservable keeps the border brush in step when the
            // resource changes, for example after a UI theme switch.
            cell.Bind(Border.BorderBrushProperty, cell.GetResourceObservable(design.Name == P.Theme.Name ? "Accent" : "Line"));
            var btn = new Button { Content = cell, Padding = new Thickness(2), Background = Brushes.Transparent };
            ToolTip.SetTip(btn, "Design „" + design.Name + "“");
            btn.Click += (_, _) => ApplyDesign(design);
            designs.Children.Add(btn);
        }

        var strip = Strip(
            MenuButton(MaterialIconKind.ArrowExpandAll, "Foliengröße", FullLabel("Foliengröße"),
                ("Breitbild 16:9", () => SetSlideSize(true)), ("Standard 4:3", () => SetSlideSize(false))),
            UiKit.Tool(MaterialIconKind.FormatColorFill, "Hintergrund formatieren", () => BackgroundDialogAsync(), FullLabel("Hintergrund")),
            MenuButton(MaterialIconKind.FormatFont, "Schriften des Designs", FullLabel("Schriften"),
                ("Inter / Inter", () => SetDesignFonts("Inter", "Inter")),
                ("Carlito / Carlito (wie Calibri)", () => SetDesignFonts("Carlito", "Carlito")),
                ("Liberation Serif / Inter", () => SetDesignFonts("Liberation Serif", "Inter")),
                ("Liberation Sans / Liberation Sans", () => SetDesignFonts("Liberation Sans", "Liberation Sans"))),
            UiKit.Tool(MaterialIconKind.Palette, "Farben des Designs anpassen", () => DesignColorsDialogAsync(), FullLabel("Farben")));
        return Ribbon(UiKit.HScroll(designs), strip);
    }

    private void ApplyDesign(DesignTheme design)
    {
        Change(() =>
        {
            // Assigning a clone means later font or colour edits change only this presentation's
            // copy, not the entry returned by Designs().
            P.Theme = design.Clone();
            // Fonts and colours of the design feed into text layout, so every shape on every slide
            // drops its cached text.
            foreach (var s in P.Slides.SelectMany(x => x.Elements).OfType<ShapeElement>()) SlideRenderer.InvalidateText(s);
        });
        // The design name is stored as DefaultDesign in settings and saved right away, outside the
        // Change call.
        _settings.DefaultDesign = design.Name;
        _settings.Save();
        // Removing the cached tab makes SelectTab build it again with the new design highlighted;
        // the compact layout has no ribbon to show it in.
        _tabs.Remove("Entwurf");
        if (!_compact) SelectTab("Entwurf");
        Dialogs.Toast("Design „" + design.Name + "“ angewendet.");
    }

    private void SetDesignFonts(string heading, string body)
        => Change(() =>
        {
            P.Theme.HeadingFont = heading;
            P.Theme.BodyFont = body;
            foreach (var s in P.Slides.SelectMany(x => x.Elements).OfType<ShapeElement>()) SlideRenderer.InvalidateText(s);
        });

    private void SetSlideSize(bool wide)
    {
        // When the size already matches, nothing is changed and no toast is shown.
        if (P.IsWide == wide) return;
        Change(() =>
        {
            // Only the width changes, between 1280 and 960, and Y and height are left as they are.
            // Widening 960 to 1280 gives xShift = 160, which moves every element right by half the
            // added width. Narrowing 1280 to 960 gives scale = 0.75, so an element at X 160 with W
            // 400 becomes X 120 with W 300.
            double newW = wide ? 1280 : 960;
            var scale = newW / P.Width;
            var xShift = (newW - P.Width) / 2;
            foreach (var e in P.Slides.SelectMany(s => s.Elements))
            {
                if (wide) e.X += xShift;
                else
                {
                    e.X *= scale;
                    e.W *= scale;
                }
                // A changed width alters line wrapping, so the shape's cached text is invalidated.
                if (e is ShapeElement se) SlideRenderer.InvalidateText(se);
            }
            // The width is assigned last because scale and xShift above must read the old width.
            P.Width = newW;
        });
        Dialogs.Toast(wide ? "Foliengröße 16:9" : "Foliengröße 4:3");
    }

    // ---------------------------------------------------------------- Übergang & Animation

    private Control TransitionTab()
    {
        // The box is kept in a field. The handler returns while _updatingUi is set, so code that
        // sets the selection does not write it back into the slide.
        _transBox = new ComboBox
        {
            ItemsSource = TransitionChoices.Select(t => t.Name).ToList(),
            Width = 160, MinHeight = 32, VerticalAlignment = VerticalAlignment.Center,
        };
        _transBox.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared. Without a current slide there is
            // nothing to update.
            if (_updatingUi || CurrentSlide is not { } s || _transBox.SelectedIndex < 0) return;
            // The index maps straight into TransitionChoices because ItemsSource was built from
            // that list in the same order.
            var kind = TransitionChoices[_transBox.SelectedIndex].Kind;
            // Picking the transition the slide already has does not call Change.
            if (s.Transition == kind) return;
            Change(() => s.Transition = kind);
        };
        var transLabel = new TextBlock { Text = "Übergang zu dieser Folie", Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0) };
        var speed = MenuButton(MaterialIconKind.TimerOutline, "Dauer", _compact ? null : "Dauer",
            ("Schnell (0,35 s)", () => SetDuration(0.35)),
            ("Mittel (0,6 s)", () => SetDuration(0.6)),
            ("Langsam (1 s)", () => SetDuration(1.0)));
        // Each entry passes a number of seconds to SetAdvance, and "Bei Klick" passes 0.
        var advance = MenuButton(MaterialIconKind.TimerPlayOutline, "Automatisch weiter", _compact ? null : "Weiter nach",
            ("Bei Klick", () => SetAdvance(0)),
            ("3 Sekunden", () => SetAdvance(3)),
            ("5 Sekunden", () => SetAdvance(5)),
            ("10 Sekunden", () => SetAdvance(10)),
            ("30 Sekunden", () => SetAdvance(30)));
        // Copies the kind, duration and auto-advance of the current slide to every slide, itself
        // included. The thumbnails are then refreshed.
        var all = UiKit.Tool(MaterialIconKind.CheckAll, "Für alle Folien übernehmen", () =>
        {
            if (CurrentSlide is not { } s) return;
            Change(() =>
            {
                foreach (var x in P.Slides) { x.Transition = s.Transition; x.TransitionSeconds = s.TransitionSeconds; x.AdvanceAfter = s.AdvanceAfter; }
            });
            RefreshThumbs();
            Dialogs.Toast("Übergang auf alle Folien übertragen.");
        }, _compact ? null : "Für alle");
        // StartShow gets true here and in the animation tab. The slide-show tab passes false.
        var preview = UiKit.Tool(MaterialIconKind.PlayCircleOutline, "Vorschau", () => StartShow(_slideIndex, true), _compact ? null : "Vorschau");
        return Ribbon(
            Strip(transLabel, _transBox),
            Strip(speed, advance, all, preview));
    }

    /// <summary>
    /// With no current slide the menu choice does nothing.
    /// </summary>
    private void SetDuration(double seconds)
    {
        if (CurrentSlide is not { } slide) return;
        Change(() => slide.TransitionSeconds = seconds);
    }

    /// <summary>
    /// The value comes from the "Weiter nach" menu, where 0 is the "Bei Klick" entry.
    /// </summary>
    private void SetAdvance(double seconds)
    {
        if (CurrentSlide is not { } slide) return;
        Change(() => slide.AdvanceAfter = seconds);
    }

    private Control AnimationTab()
    {
        _animBox = new ComboBox
        {
            ItemsSource = AnimationChoices.Select(a => a.Name).ToList(),
            Width = 160, MinHeight = 32, VerticalAlignment = VerticalAlignment.Center,
        };
        // The handler does not use Change. It snapshots the slide, sets the kind on every selected
        // element, marks the document changed and refreshes the property panel. There is no
        // equality check, so choosing the kind already set still takes a snapshot.
        _animBox.SelectionChanged += (_, _) =>
        {
            if (_updatingUi || Canvas.Selected.Count == 0 || _animBox.SelectedIndex < 0) return;
            var kind = AnimationChoices[_animBox.SelectedIndex].Kind;
            _doc.Snapshot(_slideIndex);
            foreach (var e in Canvas.Selected) e.Animation = kind;
            _doc.MarkChanged();
            RefreshProperties();
        };
        var animLabel = new TextBlock { Text = "Eingang des ausgewählten Elements", Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0) };
        // This button only shows a message about playback order and changes nothing.
        Control order = UiKit.Tool(MaterialIconKind.InformationOutline, "Reihenfolge",
            () => Dialogs.MessageAsync("Animationen", "Elemente mit Eingangsanimation erscheinen in der Präsentation nacheinander per Klick (Leertaste, Pfeil rechts) – in der Reihenfolge ihrer Ebenen (hinten zuerst). Die Reihenfolge ändern Sie über „Anordnen“ (In den Vordergrund / Hintergrund)."));
        var preview = UiKit.Tool(MaterialIconKind.PlayCircleOutline, "Vorschau", () => StartShow(_slideIndex, true), _compact ? null : "Vorschau");
        var clear = UiKit.Tool(MaterialIconKind.AnimationOutline, "Alle Animationen dieser Folie entfernen", () =>
        {
            if (CurrentSlide is not { } s) return;
            // Every element on the current slide is set to AnimationKind.None in a single Change
            // call.
            Change(() => { foreach (var e in s.Elements) e.Animation = AnimationKind.None; });
        }, _compact ? null : "Alle entfernen");
        return Ribbon(Strip(animLabel, _animBox), Strip(preview, clear, order));
    }

    // ---------------------------------------------------------------- Bildschirmpräsentation

    private Control ShowTab()
    {
        var fromStart = Strip(
            UiKit.Tool(MaterialIconKind.PlayCircle, "Von Beginn an (F5)", () => StartShow(0, false), FullLabel("Von Beginn")),
            UiKit.Tool(MaterialIconKind.Play, "Ab aktueller Folie (Umschalt+F5)", () => StartShow(_slideIndex, false), FullLabel("Ab aktueller Folie")));
        // Each toggle flips the setting itself rather than reading IsChecked. IsChecked is
        // therefore set from the setting right after creation, so that the button starts in step.
        var presenter = UiKit.Toggle(MaterialIconKind.MonitorMultiple, "Referentenansicht (Notizen, nächste Folie, Zeit)",
            () => { _settings.PresenterView = !_settings.PresenterView; _settings.Save(); }, FullLabel("Referentenansicht"));
        presenter.IsChecked = _settings.PresenterView;
        var loop = UiKit.Toggle(MaterialIconKind.Repeat, "Endlos wiederholen (Kiosk)",
            () => { _settings.LoopShow = !_settings.LoopShow; _settings.Save(); }, FullLabel("Endlos"));
        loop.IsChecked = _settings.LoopShow;
        var hide = UiKit.Tool(MaterialIconKind.EyeOff, "Folie aus-/einblenden", ToggleHidden, FullLabel("Folie ausblenden"));
        return Ribbon(fromStart, Strip(presenter, loop, hide));
    }

    // ---------------------------------------------------------------- Ansicht

    private Control ViewTab()
    {
        // Zoom changes by a factor of 1.2 per click. Two zoom-ins from 1 give 1.44, and
        // "Einpassen" sets it back to 1.
        var zoom = Strip(
            UiKit.Tool(MaterialIconKind.MagnifyMinusOutline, "Verkleinern", () => Canvas.Zoom /= 1.2),
            UiKit.Tool(MaterialIconKind.FitToScreen, "Einpassen", () => Canvas.Zoom = 1, FullLabel("Einpassen")),
            UiKit.Tool(MaterialIconKind.MagnifyPlusOutline, "Vergrößern", () => Canvas.Zoom *= 1.2));
        var grid = UiKit.Toggle(MaterialIconKind.Grid, "Raster", () =>
        {
            // The canvas keeps its own ShowGrid copy, so it is mirrored here and then redrawn with
            // InvalidateVisual. The snap toggle below only changes behaviour and needs no redraw.
            _settings.ShowGrid = !_settings.ShowGrid; Canvas.ShowGrid = _settings.ShowGrid; _settings.Save(); Canvas.InvalidateVisual();
        }, FullLabel("Raster"));
        grid.IsChecked = _settings.ShowGrid;
        var snap = UiKit.Toggle(MaterialIconKind.Magnet, "An Hilfslinien einrasten", () =>
        {
            _settings.SnapToGuides = !_settings.SnapToGuides; Canvas.SnapEnabled = _settings.SnapToGuides; _settings.Save();
        }, FullLabel("Einrasten"));
        snap.IsChecked = _settings.SnapToGuides;
        var notes = UiKit.Toggle(MaterialIconKind.NoteText, "Notizen", () =>
        {
            // The notes panel and the property panel are part of the window layout, so turning
            // them on or off rebuilds it.
            _settings.ShowNotes = !_settings.ShowNotes; _settings.Save(); BuildLayout();
        }, FullLabel("Notizen"));
        notes.IsChecked = _settings.ShowNotes;
        var props = UiKit.Toggle(MaterialIconKind.DockRight, "Eigenschaften", () =>
        {
            _settings.ShowProperties = !_settings.ShowProperties; _settings.Save(); BuildLayout();
        }, FullLabel("Eigenschaften"));
        props.IsChecked = _settings.ShowProperties;
        var uiTheme = MenuButton(MaterialIconKind.ThemeLightDark, "Oberfläche", FullLabel("Oberfläche"),
            [.. UiThemes().Select(t => (t.Label, (Action)(() => SetUiTheme(t.Key))))]);
        return Ribbon(zoom, Strip(grid, snap), Strip(notes, props), uiTheme);
    }

    private List<(string Key, string Label)> UiThemes()
    {
        var list = new List<(string, string)>();
        // The company entry is offered only when CompanyPalette returns a palette. The company
        // name is added in parentheses only when it is not empty.
        if (CompanyBranding.CompanyPalette() != null)
            list.Add(("Firma", "Firmen-Design" + (CompanyBranding.CompanyName.Length > 0 ? " (" + CompanyBranding.CompanyName + ")" : "")));
        list.Add(("Neon", "Neon (futuristisch)"));
        list.Add(("Dark", "Dunkel (schlicht)"));
        return list;
    }

    private void SetUiTheme(string key)
    {
        // The theme key is saved first, then the theme is applied, and then the layout is rebuilt
        // so that all controls pick up the new resources.
        _settings.Theme = key; _settings.Save();
        SlideBeamApp.ApplyTheme();
        BuildLayout();
    }

    // ---------------------------------------------------------------- kompakte Leiste (Smartphone)

    private Control CompactTools() => UiKit.HScroll(new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 2,
        Children =
        {
            Tool(MaterialIconKind.AddCircleOutline, "Folie", () => _ = ChooseLayoutAsync()),
            Tool(MaterialIconKind.FormatText, "Text", InsertTextBox),
            ShapeMenuButton(null),
            Tool(MaterialIconKind.ImageAddOutline, "Bild", () => _ = InsertImageAsync()),
            Tool(MaterialIconKind.Table, "Tabelle", () => _ = InsertTableDialogAsync()),
            Tool(MaterialIconKind.ChartBar, "Diagramm", () => InsertChart(ChartKind.Column)),
            Tool(MaterialIconKind.FormatPaint, "Format", () => _ = ShowFormatSheetAsync()),
            Tool(MaterialIconKind.PaletteOutline, "Design", () => _ = ChooseDesignAsync()),
            Tool(MaterialIconKind.StarShooting, "Übergang", () => _ = ChooseTransitionAsync()),
            Tool(MaterialIconKind.NoteText, "Notizen", () => _ = EditNotesAsync()),
        },
    });

    // ---------------------------------------------------------------- Folienvorlage

    private async Task ChooseLayoutAsync()
    {
        // The dialog returns the index of the chosen entry in the list built from Layouts.All.
        var idx = await Dialogs.ChooseAsync("Neue Folie",
            SlideBeam.Core.Model.Layouts.All.Select(l => (MaterialIconKind.ViewGallery, l.Name, (string?)null)).ToList());
        // A negative index means no choice was made. Otherwise the same index is used to read
        // Layouts.All, and that entry's Key is passed to AddSlide.
        if (idx >= 0) AddSlide(SlideBeam.Core.Model.Layouts.All[idx].Key);
    }
}
