using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using SlideBeam.App.Render;
using SlideBeam.App.Services;

namespace SlideBeam.App;

/// <summary>
/// The Avalonia application: fonts, the Fluent theme with the app's own style classes, the UI
/// palette as brush resources, the settings, and the main window.
/// </summary>
public sealed class SlideBeamApp : Application
{
    /// <summary>Set by the program before start; opened instead of a new presentation.</summary>
    public static string? StartupFile { get; set; }
    public static AppSettings Settings { get; private set; } = new();
    /// <summary>The UI theme in use: "Neon", "Dark" or "Firma" (only when there is a company palette).</summary>
    public static string EffectiveTheme => Palette.Current.Name;

    /// <summary>
    /// What every start needs: Inter (the UI font and "fonts:Inter#Inter") and the embedded
    /// Carlito and Liberation faces as "fonts:SlideBeam", which stand in for Office fonts.
    /// </summary>
    public static AppBuilder Configure(AppBuilder builder) => builder
        .WithInterFont()
        .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" })
        .ConfigureFonts(fm => fm.AddFontCollection(new EmbeddedFontCollection(
            new Uri(Fonts.Collection), new Uri("avares://SlideBeam.App/Assets/Fonts"))));

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new MaterialIconStyles(null));
        Styles.Add(ClassStyles());
        // The company theme must be read before the palette and MainView use it, and after the
        // program has set Platform.Current, whose folder holds its cache.
        CompanyBranding.Initialize();
        Settings = AppSettings.Load();
        ApplyTheme();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The presenter's audience window must not keep the program running.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Applies Settings.Theme: "Firma" needs a company palette, "Dark" is the plain one, anything
    /// else (also the empty setting) is Neon. The colours are published as brushes under the
    /// palette's names, so resource bindings follow at once; Fluent follows light or dark.
    /// </summary>
    public static void ApplyTheme()
    {
        var company = Settings.Theme == "Firma" ? CompanyBranding.CompanyPalette() : null;
        Palette.Current = company ?? (Settings.Theme == "Dark" ? Palette.Dark : Palette.Neon);
        if (Current is not { } app) return;
        foreach (var (key, color) in Palette.Current.Colors())
            app.Resources[key] = new SolidColorBrush(color);
        // Fluent's own controls (check boxes, selections) take the accent too.
        app.Resources["SystemAccentColor"] = Palette.Current.Accent;
        var bg = Palette.Current.Bg0;
        app.RequestedThemeVariant = bg.R * 299 + bg.G * 587 + bg.B * 114 < 128_000 ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    // ---------------------------------------------------------------- Stilklassen

    private static Styles ClassStyles()
    {
        var styles = new Styles();
        void Add(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
        {
            var style = new Style(selector);
            foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
            styles.Add(style);
        }
        // Colours are looked up by key, so the styles follow ApplyTheme.
        static DynamicResourceExtension R(string key) => new(key);
        // Fluent paints buttons and text boxes through parts of their templates.
        static Selector Part(Selector s) => s.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");

        // Ribbon tool buttons, also toggles: flat until hovered, accent when checked.
        Add(x => x.Is<Button>().Class("tool"),
            (TemplatedControl.BackgroundProperty, Brushes.Transparent), (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.ForegroundProperty, R("Text")), (TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            (TemplatedControl.PaddingProperty, new Thickness(6, 4)));
        Add(x => Part(x.Is<Button>().Class("tool").Class(":pointerover")),
            (ContentPresenter.BackgroundProperty, R("Bg3")), (ContentPresenter.ForegroundProperty, R("Text")));
        Add(x => Part(x.Is<Button>().Class("tool").Class(":pressed")), (ContentPresenter.BackgroundProperty, R("Line")));
        Add(x => Part(x.Is<Button>().Class("tool").Class(":checked")),
            (ContentPresenter.BackgroundProperty, R("Bg3")), (ContentPresenter.ForegroundProperty, R("Accent")));
        Add(x => Part(x.Is<Button>().Class("tool").Class(":disabled")),
            (ContentPresenter.BackgroundProperty, Brushes.Transparent), (ContentPresenter.ForegroundProperty, R("TextMute")));

        // The main action: accent filled.
        Add(x => x.Is<Button>().Class("primary"),
            (TemplatedControl.BackgroundProperty, R("Accent")), (TemplatedControl.ForegroundProperty, R("Bg0")),
            (TemplatedControl.FontWeightProperty, FontWeight.SemiBold), (TemplatedControl.CornerRadiusProperty, new CornerRadius(8)));
        Add(x => Part(x.Is<Button>().Class("primary").Class(":pointerover")),
            (ContentPresenter.BackgroundProperty, R("Accent2")), (ContentPresenter.ForegroundProperty, R("Bg0")));
        Add(x => Part(x.Is<Button>().Class("primary").Class(":pressed")),
            (ContentPresenter.BackgroundProperty, R("Accent3")), (ContentPresenter.ForegroundProperty, R("Bg0")));

        // Secondary actions: outlined.
        Add(x => x.Is<Button>().Class("ghost"),
            (TemplatedControl.BackgroundProperty, Brushes.Transparent), (TemplatedControl.BorderBrushProperty, R("Line")),
            (TemplatedControl.BorderThicknessProperty, new Thickness(1)), (TemplatedControl.ForegroundProperty, R("Text")),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(8)));
        Add(x => Part(x.Is<Button>().Class("ghost").Class(":pointerover")),
            (ContentPresenter.BackgroundProperty, R("Bg2")), (ContentPresenter.BorderBrushProperty, R("LineBright")),
            (ContentPresenter.ForegroundProperty, R("Text")));

        Add(x => x.OfType<Border>().Class("card"),
            (Border.BackgroundProperty, R("Bg1")), (Border.BorderBrushProperty, R("Line")),
            (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(12)));

        // Ribbon tabs: radio buttons drawn as text with an accent underline when checked.
        Add(x => x.OfType<RadioButton>().Class("tab"),
            (TemplatedControl.TemplateProperty, new FuncControlTemplate<RadioButton>((rb, _) => new Border
            {
                [!Border.BackgroundProperty] = rb[!TemplatedControl.BackgroundProperty],
                [!Border.BorderBrushProperty] = rb[!TemplatedControl.BorderBrushProperty],
                [!Border.BorderThicknessProperty] = rb[!TemplatedControl.BorderThicknessProperty],
                [!Decorator.PaddingProperty] = rb[!TemplatedControl.PaddingProperty],
                Child = new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    [!ContentPresenter.ContentProperty] = rb[!ContentControl.ContentProperty],
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            })),
            (TemplatedControl.BackgroundProperty, Brushes.Transparent), (TemplatedControl.BorderBrushProperty, Brushes.Transparent),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 2)), (TemplatedControl.PaddingProperty, new Thickness(12, 6)),
            (TemplatedControl.ForegroundProperty, R("TextDim")), (TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        Add(x => x.OfType<RadioButton>().Class("tab").Class(":pointerover"), (TemplatedControl.ForegroundProperty, R("Text")));
        Add(x => x.OfType<RadioButton>().Class("tab").Class(":checked"),
            (TemplatedControl.ForegroundProperty, R("Accent")), (TemplatedControl.BorderBrushProperty, R("Accent")));

        // Text classes; the foreground is inherited, so they work on any control.
        Add(x => x.Class("h1"), (TextBlock.FontSizeProperty, 26d), (TextBlock.FontWeightProperty, FontWeight.Bold),
            (TextBlock.ForegroundProperty, R("Text")));
        Add(x => x.Class("h2"), (TextBlock.FontSizeProperty, 18d), (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.ForegroundProperty, R("Text")));
        Add(x => x.Class("label"), (TextBlock.FontSizeProperty, 11d), (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.LetterSpacingProperty, 1d), (TextBlock.ForegroundProperty, R("TextMute")));
        Add(x => x.Class("dim"), (TextBlock.ForegroundProperty, R("TextDim")));
        Add(x => x.Class("mute"), (TextBlock.ForegroundProperty, R("TextMute")));
        Add(x => x.Class("accent"), (TextBlock.ForegroundProperty, R("Accent")));

        // The notes box: no frame and no fill, also when hovered or focused.
        Add(x => x.OfType<TextBox>().Class("bare"), (TemplatedControl.ForegroundProperty, R("Text")));
        foreach (var state in new[] { "", ":pointerover", ":focus" })
            Add(x => (state == "" ? x.OfType<TextBox>().Class("bare") : x.OfType<TextBox>().Class("bare").Class(state))
                    .Template().OfType<Border>().Name("PART_BorderElement"),
                (Border.BackgroundProperty, Brushes.Transparent), (Border.BorderThicknessProperty, new Thickness(0)));

        // Phone layout: tool buttons big enough for a finger.
        Add(x => x.Class("touch").Descendant().Is<Button>().Class("tool"),
            (Layoutable.MinWidthProperty, 44d), (Layoutable.MinHeightProperty, 44d));
        return styles;
    }
}
