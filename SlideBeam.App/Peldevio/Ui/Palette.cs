using Avalonia.Media;

namespace Peldevio.Ui;

/// <summary>
/// Farben der Oberfläche. Jede Color-Eigenschaft wird unter ihrem Namen ("Bg0", "Accent" …) als
/// Anwendungsressource veröffentlicht; die Steuerelemente binden sie mit GetResourceObservable.
/// </summary>
public sealed class Palette
{
    public string Name { get; init; } = "";
    public Color Bg0 { get; init; }
    public Color Bg1 { get; init; }
    public Color Bg2 { get; init; }
    public Color Bg3 { get; init; }
    public Color Line { get; init; }
    public Color LineBright { get; init; }
    public Color Text { get; init; }
    public Color TextDim { get; init; }
    public Color TextMute { get; init; }
    public Color Accent { get; init; }
    public Color Accent2 { get; init; }
    public Color Accent3 { get; init; }
    public Color Success { get; init; }
    public Color Warning { get; init; }
    public Color Danger { get; init; }
    /// <summary>Leuchtende Schatten in Akzentfarbe statt schlichter Schlagschatten.</summary>
    public bool Glow { get; init; }

    /// <summary>Die Voreinstellung: futuristisch dunkel mit Cyan, Violett und Magenta.</summary>
    public static Palette Neon { get; } = new()
    {
        Name = "Neon",
        Bg0 = Color.Parse("#0A0E1A"), Bg1 = Color.Parse("#111827"), Bg2 = Color.Parse("#1A2236"), Bg3 = Color.Parse("#243049"),
        Line = Color.Parse("#2A3550"), LineBright = Color.Parse("#3D4E73"),
        Text = Color.Parse("#E6EDF7"), TextDim = Color.Parse("#9AA7BD"), TextMute = Color.Parse("#64708A"),
        Accent = Color.Parse("#00E5FF"), Accent2 = Color.Parse("#B14DFF"), Accent3 = Color.Parse("#FF3D9A"),
        Success = Color.Parse("#22E39B"), Warning = Color.Parse("#FFC24B"), Danger = Color.Parse("#FF5470"),
        Glow = true
    };

    /// <summary>Schlicht dunkel, ohne Leuchten.</summary>
    public static Palette Dark { get; } = new()
    {
        Name = "Dark",
        Bg0 = Color.Parse("#1E1E1E"), Bg1 = Color.Parse("#252526"), Bg2 = Color.Parse("#2D2D30"), Bg3 = Color.Parse("#3A3A3D"),
        Line = Color.Parse("#3F3F46"), LineBright = Color.Parse("#5A5A62"),
        Text = Color.Parse("#E8E8E8"), TextDim = Color.Parse("#A8A8A8"), TextMute = Color.Parse("#767676"),
        Accent = Color.Parse("#4C9AFF"), Accent2 = Color.Parse("#8B7CF6"), Accent3 = Color.Parse("#F5A524"),
        Success = Color.Parse("#3FB950"), Warning = Color.Parse("#D29922"), Danger = Color.Parse("#F85149"),
        Glow = false
    };

    /// <summary>Die Palette in Gebrauch; SlideBeamApp.ApplyTheme setzt sie.</summary>
    public static Palette Current { get; set; } = Neon;

    /// <summary>Jede Color-Eigenschaft mit ihrem Namen, so wie sie als Ressource veröffentlicht wird.</summary>
    public IEnumerable<(string Key, Color Color)> Colors() =>
        typeof(Palette).GetProperties().Where(p => p.PropertyType == typeof(Color))
            .Select(p => (p.Name, (Color)p.GetValue(this)!));

    /// <summary>Farbe der aktuellen Palette nach Eigenschaftsname, z. B. "Accent".</summary>
    public static IBrush Brush(string key) => new SolidColorBrush(Current.Colors().First(c => c.Key == key).Color);

    public static Color WithAlpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);
}
