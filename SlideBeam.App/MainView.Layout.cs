/*
 * Builds the main view's controls into a DockPanel in one of two arrangements. The wide one has a
 * header, a tab strip, a ribbon, a status bar, a left slide strip, an optional properties pane and
 * optional notes. The compact one has a header, tools and a slide strip at the bottom. Both reuse
 * the same field-held controls, such as the title, the dirty dot, the ribbon host, the thumbnails
 * and Canvas, instead of creating new ones. DockPanel places children in the order they are added
 * and lets the last child fill what is left, so the slide stage is always added last. The status
 * bar toggles flip a setting, save it and call BuildLayout, which rebuilds the layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Material.Icons;
using Peldevio.Ui;
using SlideBeam.App.Services;
using SlideBeam.App.Views;
using SlideBeam.Core.Model;

namespace SlideBeam.App;

public sealed partial class MainView : UserControl
{
    // Zwei Seiten-Layouts: breit = Kopfzeile, Reiter, Ribbon, Statuszeile und Folienleiste links;
    // schmal = kompakte Kopfzeile, Werkzeuge und Folienleiste unten.

    /// <summary>Breites Layout: Kopfzeile mit Logo und Titel, Reiter, Ribbon, Statuszeile, Seitenleisten.</summary>
    private void BuildWide(DockPanel main)
    {
        Border header = new()
        {
            Padding = new(12, 6),
            BorderThickness = new(0),
        };
        // Binding through GetResourceObservable makes the background follow the "Bg1" resource
        // when it changes, not just its value at build time; all the other panes bind their
        // backgrounds and borders the same way.
        header.Bind(Border.BackgroundProperty, header.GetResourceObservable("Bg1"));
        // Three columns: brand in the auto-sized left column, actions in the auto-sized right one,
        // and the star column between them takes up the spare width.
        Grid headerGrid = new() { ColumnDefinitions = new("Auto,*,Auto") };

        // L: Logo + Schriftzug + Titel + Aenderungspunkt
        StackPanel brand = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Logo returns null if the asset cannot be loaded; the brand then starts directly with the
        // wordmark.
        Bitmap? logo = Logo();
        if (logo != null)
        {
            brand.Children.Add(new Image { Source = logo, Width = 26, Height = 26 });
        }
        TextBlock name = new()
        {
            FontSize = 16,
            LetterSpacing = 1.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The wordmark is two runs so "PELDEVIO" can carry the accent colour and a heavier weight than
        // "SHOW".
        name.Inlines!.Add(new Run("PELDEVIO") { FontWeight = FontWeight.SemiBold, Foreground = Palette.Brush("Accent") });
        name.Inlines.Add(new Run("SHOW") { FontWeight = FontWeight.Light });
        brand.Children.Add(name);
        brand.Children.Add(UiKit.VSep());
        brand.Children.Add(_titleText);
        // The dirty dot is the same instance in both layouts, so both builders bind its background
        // again.
        _dirtyDot.Bind(Border.BackgroundProperty, _dirtyDot.GetResourceObservable("Accent3"));
        brand.Children.Add(_dirtyDot);
        headerGrid.Children.Add(brand);

        // R: Rueckgaengig, Wiederholen, Speichern, Praesentieren
        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        actions.Children.Add(UiKit.Tool(MaterialIconKind.Undo, "Rückgängig (Strg+Z)", Undo));
        actions.Children.Add(UiKit.Tool(MaterialIconKind.Redo, "Wiederholen (Strg+Y)", Redo));
        // The returned task is discarded, so the click handler does not wait for the save to
        // finish.
        actions.Children.Add(UiKit.Tool(MaterialIconKind.ContentSave, "Speichern (Strg+S)", () =>
            _ = SaveAsync(false)));
        Button present = new()
        {
            Content = UiKit.IconLabel(MaterialIconKind.Play, "Präsentieren", 18, false),
            Margin = new(8, 0, 0, 0),
        };
        present.Classes.Add("primary");
        present.Padding = new(14, 6);
        ToolTip.SetTip(present, "Bildschirmpräsentation ab dieser Folie (Umschalt+F5) – F5 von Beginn");
        // The show starts at the slide currently held in _slideIndex; the tooltip names F5 as the
        // way to start from the beginning.
        present.Click += (_, _) => StartShow(_slideIndex, false);
        actions.Children.Add(present);
        Grid.SetColumn(actions, 2);
        headerGrid.Children.Add(actions);

        header.Child = headerGrid;
        DockPanel.SetDock(header, Dock.Top);
        main.Children.Add(header);

        // Reiterleiste
        Border tabs = new()
        {
            Padding = new(8, 0),
            Child = _tabStrip,
        };
        tabs.Bind(Border.BackgroundProperty, tabs.GetResourceObservable("Bg1"));
        DockPanel.SetDock(tabs, Dock.Top);
        main.Children.Add(tabs);
        // _tabStrip is already placed inside its border before BuildTabStrip fills it.
        BuildTabStrip();

        // Ribbon
        Border ribbon = new()
        {
            Padding = new(8, 4),
            BorderThickness = new(0, 1, 0, 1),
            Child = _ribbonHost,
            MinHeight = 50,
        };
        ribbon.Bind(Border.BackgroundProperty, ribbon.GetResourceObservable("Bg1"));
        ribbon.Bind(Border.BorderBrushProperty, ribbon.GetResourceObservable("Line"));
        DockPanel.SetDock(ribbon, Dock.Top);
        main.Children.Add(ribbon);
        // A rebuild never opens on the "Datei" tab. If _currentTab is "Datei", "Start" is selected
        // instead; any other value, for example "Start", is kept as it is.
        SelectTab(_currentTab == "Datei" ? "Start" : _currentTab);

        // Statuszeile: Status links, Notizen/Eigenschaften + Zoom rechts
        Border statusBar = new()
        {
            Padding = new(12, 3),
            BorderThickness = new(0, 1, 0, 0),
            MinHeight = 28,
        };
        statusBar.Bind(Border.BackgroundProperty, statusBar.GetResourceObservable("Bg1"));
        statusBar.Bind(Border.BorderBrushProperty, statusBar.GetResourceObservable("Line"));
        Grid statusGrid = new() { ColumnDefinitions = new("*,Auto") };
        // _status sits in the star column and gets all the width that the right-hand tools leave
        // free.
        statusGrid.Children.Add(_status);

        StackPanel right = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
        };
        // Each pane toggle flips its flag, persists the settings, then rebuilds the whole layout,
        // since the panes are only docked during a build.
        right.Children.Add(SmallTool(MaterialIconKind.NoteTextOutline, "Notizen ein/aus",
            () => { _settings.ShowNotes = !_settings.ShowNotes; _settings.Save(); BuildLayout(); }));
        right.Children.Add(SmallTool(MaterialIconKind.DockRight, "Eigenschaften ein/aus",
            () => { _settings.ShowProperties = !_settings.ShowProperties; _settings.Save(); BuildLayout(); }));
        right.Children.Add(UiKit.VSep());
        // Zoom steps by a factor of 1.2: from 1.0, one reduction gives about 0.833 and one
        // enlargement brings it back to 1.0. The fit button resets it to exactly 1.0.
        right.Children.Add(SmallTool(MaterialIconKind.Minus, "Verkleinern",
            () => Canvas.Zoom /= 1.2));
        right.Children.Add(_zoomText);
        right.Children.Add(SmallTool(MaterialIconKind.Plus, "Vergrößern",
            () => Canvas.Zoom *= 1.2));
        right.Children.Add(SmallTool(MaterialIconKind.FitToPageOutline, "Einpassen",
            () => Canvas.Zoom = 1.0));
        Grid.SetColumn(right, 1);
        statusGrid.Children.Add(right);

        statusBar.Child = statusGrid;
        DockPanel.SetDock(statusBar, Dock.Bottom);
        main.Children.Add(statusBar);

        // Folienleiste links
        BuildThumbList(true);
        // The wide strip is the fixed-width _thumbPane docked left, while the compact layout puts
        // _thumbs directly into a 92-high bottom border.
        _thumbPane.Width = 208;
        _thumbPane.Child = ThumbPaneContent();
        _thumbPane.Bind(Border.BackgroundProperty, _thumbPane.GetResourceObservable("Bg1"));
        _thumbPane.Bind(Border.BorderBrushProperty, _thumbPane.GetResourceObservable("Line"));
        DockPanel.SetDock(_thumbPane, Dock.Left);
        main.Children.Add(_thumbPane);

        // Eigenschaften rechts
        if (_settings.ShowProperties)
        {
            _propsPane.Child = new ScrollViewer
            {
                Content = _props,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            _propsPane.Bind(Border.BackgroundProperty, _propsPane.GetResourceObservable("Bg1"));
            _propsPane.Bind(Border.BorderBrushProperty, _propsPane.GetResourceObservable("Line"));
            DockPanel.SetDock(_propsPane, Dock.Right);
            main.Children.Add(_propsPane);
        }

        // Mitte: Notizen unten, Folie darueber
        DockPanel center = new();
        // Notes are docked at the bottom of the inner center panel, so they span only the width
        // between the side panes.
        if (_settings.ShowNotes)
        {
            _notesPane.Child = _notes;
            _notesPane.Bind(Border.BackgroundProperty, _notesPane.GetResourceObservable("Bg1"));
            _notesPane.Bind(Border.BorderBrushProperty, _notesPane.GetResourceObservable("Line"));
            DockPanel.SetDock(_notesPane, Dock.Bottom);
            center.Children.Add(_notesPane);
        }
        // The stage is the last child of center, so it fills whatever space the notes leave.
        Panel stage = new();
        stage.Bind(Panel.BackgroundProperty, stage.GetResourceObservable("Bg0"));
        stage.Children.Add(Canvas);
        center.Children.Add(stage);
        main.Children.Add(center);
    }

    /// <summary>Schmales Layout: kompakte Kopfzeile, Werkzeuge und Folienleiste unten.</summary>
    private void BuildCompact(DockPanel main)
    {
        Border header = new() { Padding = new(4, 4) };
        header.Bind(Border.BackgroundProperty, header.GetResourceObservable("Bg1"));
        Grid headerGrid = new() { ColumnDefinitions = new("Auto,*,Auto") };
        // The compact layout has no tab strip; this menu button opens the backstage instead of a
        // "Datei" tab.
        headerGrid.Children.Add(UiKit.Tool(MaterialIconKind.Menu, "Datei", ShowBackstage));

        StackPanel title = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new(4, 0),
        };
        title.Children.Add(_titleText);
        _dirtyDot.Bind(Border.BackgroundProperty, _dirtyDot.GetResourceObservable("Accent3"));
        title.Children.Add(_dirtyDot);
        Grid.SetColumn(title, 1);
        headerGrid.Children.Add(title);

        StackPanel actions = new() { Orientation = Orientation.Horizontal };
        actions.Children.Add(UiKit.Tool(MaterialIconKind.Undo, "Rückgängig", Undo));
        actions.Children.Add(UiKit.Tool(MaterialIconKind.Redo, "Wiederholen", Redo));
        actions.Children.Add(UiKit.Tool(MaterialIconKind.Play, "Präsentieren",
            () => StartShow(_slideIndex, false)));
        Grid.SetColumn(actions, 2);
        headerGrid.Children.Add(actions);

        header.Child = headerGrid;
        DockPanel.SetDock(header, Dock.Top);
        main.Children.Add(header);

        // Werkzeuge unten
        Border tools = new()
        {
            BorderThickness = new(0, 1, 0, 0),
            Padding = new(2),
        };
        tools.Bind(Border.BackgroundProperty, tools.GetResourceObservable("Bg1"));
        tools.Bind(Border.BorderBrushProperty, tools.GetResourceObservable("Line"));
        tools.Child = _ribbonHost;
        // Here the ribbon host shows the compact tool set instead of a tab selected through
        // SelectTab.
        _ribbonHost.Content = CompactTools();
        DockPanel.SetDock(tools, Dock.Bottom);
        main.Children.Add(tools);

        // Folienleiste unten
        BuildThumbList(false);
        Border thumbs = new()
        {
            Height = 92,
            BorderThickness = new(0, 1, 0, 0),
            Child = _thumbs,
        };
        thumbs.Bind(Border.BackgroundProperty, thumbs.GetResourceObservable("Bg1"));
        thumbs.Bind(Border.BorderBrushProperty, thumbs.GetResourceObservable("Line"));
        DockPanel.SetDock(thumbs, Dock.Bottom);
        main.Children.Add(thumbs);

        // Added last, so the stage fills the space between the header and the bottom bars.
        Panel stage = new();
        stage.Bind(Panel.BackgroundProperty, stage.GetResourceObservable("Bg0"));
        stage.Children.Add(Canvas);
        main.Children.Add(stage);
    }

    /// <summary>
    /// Wraps a UiKit tool button with a smaller minimum size and padding so it fits the 28-high
    /// status bar.
    /// </summary>
    private static Button SmallTool(MaterialIconKind kind, string tip, Action click)
    {
        Button b = UiKit.Tool(kind, tip, click);
        b.MinHeight = 24;
        b.MinWidth = 26;
        b.Padding = new(4, 2);
        return b;
    }

    /// <summary>Logo aus den Assets; null, falls es nicht geladen werden kann.</summary>
    internal static Bitmap? Logo()
    {
        // Any failure while opening or decoding the asset is swallowed and reported as null; the
        // using declaration disposes the stream when the method returns.
        try
        {
            using Stream s = AssetLoader.Open(new Uri("avares://SlideBeam.App/Assets/logo.png"));
            return new Bitmap(s);
        }
        catch { return null; }
    }
}
