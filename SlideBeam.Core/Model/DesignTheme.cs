using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SlideBeam.Core.Model;

/// <summary>
/// A complete color scheme with typography and global decoration switches — the
/// external form of "customizable page design". Any key missing from
/// <see cref="Colors"/> is derived from a base key or falls back to opaque black, so
/// adding keys in a future version never breaks old files.
/// </summary>
public sealed class DesignTheme
{
    /// <summary>
    /// The default name matches Neon, the default look.
    /// </summary>
    public string Name { get; set; } = "Neon";

    /// <summary>bg, bg2, surface, text, text2, accent1..accent6 — ARGB uint.</summary>
    public Dictionary<string, uint> Colors { get; set; } = new();

    public string HeadingFont { get; set; } = "Inter";
    public string BodyFont { get; set; } = "Inter";

    public bool GradientBackground { get; set; }
    public double GradientAngle { get; set; } = 135;
    public bool TitleAccentLine { get; set; }

    /// <summary>Resolved color; text2/bg2/surface derive from their base and accent4..6
    /// from accent1 when absent so old 3-color files stay usable. Unknown keys are
    /// opaque black.</summary>
    public uint Color(string key)
    {
        // A stored key always wins over a derived one.
        if (Colors.TryGetValue(key, out var v)) return v;
        // Derivation chains end at bg, text or accent1, so recursion terminates. For example,
        // surface falls back to bg2, then to bg, and becomes opaque black only if bg is also
        // missing.
        return key switch
        {
            "bg2" => Color("bg"),
            "surface" => Color("bg2"),
            "text2" => Color("text"),
            "accent4" or "accent5" or "accent6" => Color("accent1"),
            _ => 0xFF000000,
        };
    }

    /// <summary>Rough luminance check of the background.</summary>
    public bool IsDark
    {
        get
        {
            uint c = Color("bg");
            // Colors are ARGB and alpha is ignored, so a translucent background is judged by its
            // RGB alone.
            double r = ((c >> 16) & 0xFF) / 255.0, g = ((c >> 8) & 0xFF) / 255.0, b = (c & 0xFF) / 255.0;
            // This applies Rec. 709 weights to the encoded values. Neon's 0xFF050912 gives about
            // 0.035 (dark), and white gives 1.0 (light).
            return 0.2126 * r + 0.7152 * g + 0.0722 * b < 0.45;
        }
    }

    public DesignTheme Clone()
    {
        // MemberwiseClone would share the Colors dictionary, so it is copied and edits to the
        // clone never reach the original.
        var t = (DesignTheme)MemberwiseClone();
        t.Colors = new Dictionary<string, uint>(Colors);
        return t;
    }

    /// <summary>
    /// Pairs are applied in order, so a repeated key keeps its last value.
    /// </summary>
    private static DesignTheme Make(string name, string heading, string body, bool gradient, bool line,
                                    params (string, uint)[] colors)
    {
        var t = new DesignTheme { Name = name, HeadingFont = heading, BodyFont = body,
                                  GradientBackground = gradient, TitleAccentLine = line };
        foreach (var (k, v) in colors) t.Colors[k] = v;
        return t;
    }

    /// <summary>The default look: #050912 background, #00e5ff + #7c4dff accents, Inter,
    /// gradient background and accent line.</summary>
    public static DesignTheme Neon() => Make("Neon", "Inter", "Inter", gradient: true, line: true,
        ("bg", 0xFF050912), ("bg2", 0xFF0F1A2D), ("surface", 0xFF16253F),
        ("text", 0xFFE6EDF7), ("text2", 0xFF9AABC7),
        ("accent1", 0xFF00E5FF), ("accent2", 0xFF7C4DFF), ("accent3", 0xFFFF2BD6),
        ("accent4", 0xFF2BFFA3), ("accent5", 0xFFFFC24D), ("accent6", 0xFFFF4D6D));

    /// <summary>Clean light theme — dark text on white, blue/teal accents,
    /// flat background with an accent line.</summary>
    public static DesignTheme Klar() => Make("Klar", "Inter", "Inter", gradient: false, line: true,
        ("bg", 0xFFFFFFFF), ("bg2", 0xFFF2F5FA), ("surface", 0xFFEEF2F7),
        ("text", 0xFF1B2333), ("text2", 0xFF5A6578),
        ("accent1", 0xFF1F6FEB), ("accent2", 0xFF0EA5A4), ("accent3", 0xFFE5534B),
        ("accent4", 0xFF2DA44E), ("accent5", 0xFFD29922), ("accent6", 0xFF8250DF));

    /// <summary>Aurora — deep indigo with aqua/pink/yellow accents.</summary>
    public static DesignTheme Aurora() => Make("Aurora", "Inter", "Inter", gradient: true, line: false,
        ("bg", 0xFF2A1B5C), ("bg2", 0xFF0B5A86), ("surface", 0x33FFFFFF),
        ("text", 0xFFFFFFFF), ("text2", 0xFFD7DCF5),
        ("accent1", 0xFF7DF9FF), ("accent2", 0xFFFFB3F1), ("accent3", 0xFFFFE066),
        ("accent4", 0xFF9BFFB5), ("accent5", 0xFFFFA36B), ("accent6", 0xFFB59CFF));

    /// <summary>Schiefer — dark slate with amber/ice accents (technical deck look).</summary>
    public static DesignTheme Schiefer() => Make("Schiefer", "Inter", "Inter", gradient: false, line: true,
        ("bg", 0xFF22262E), ("bg2", 0xFF2C313B), ("surface", 0xFF353B47),
        ("text", 0xFFF1F3F6), ("text2", 0xFFAAB2BF),
        ("accent1", 0xFFFF8A3D), ("accent2", 0xFF4FC3F7), ("accent3", 0xFFFFD54F),
        ("accent4", 0xFF81C784), ("accent5", 0xFFE57373), ("accent6", 0xFFBA68C8));

    /// <summary>Papier — warm off-white with a serif heading and rust/forest accents.</summary>
    public static DesignTheme Papier() => Make("Papier", "Liberation Serif", "Inter", gradient: false, line: false,
        ("bg", 0xFFFBF7EF), ("bg2", 0xFFF1EADB), ("surface", 0xFFEDE4D2),
        ("text", 0xFF2D2A26), ("text2", 0xFF6B6459),
        ("accent1", 0xFFB5523B), ("accent2", 0xFF3D6B5E), ("accent3", 0xFFC9963B),
        ("accent4", 0xFF5B6F9E), ("accent5", 0xFF8E5B8F), ("accent6", 0xFF7A8B3D));

    /// <summary>Mitternacht — near-black stage with gold, copper and steel-blue accents.</summary>
    public static DesignTheme Mitternacht() => Make("Mitternacht", "Inter", "Inter", gradient: false, line: true,
        ("bg", 0xFF07080B), ("bg2", 0xFF12141A), ("surface", 0xFF1C1F27),
        ("text", 0xFFF5F3EE), ("text2", 0xFFA19D93),
        ("accent1", 0xFFE7B75F), ("accent2", 0xFFCE8D5A), ("accent3", 0xFF8FB8C9),
        ("accent4", 0xFF9FC490), ("accent5", 0xFFD47B7B), ("accent6", 0xFFB39DDB));

    /// <summary>Wald — deep green with a gradient background and mint/gold/sky accents.</summary>
    public static DesignTheme Wald() => Make("Wald", "Inter", "Inter", gradient: true, line: false,
        ("bg", 0xFF0E2A22), ("bg2", 0xFF1B4536), ("surface", 0xFF23503F),
        ("text", 0xFFEFF7F1), ("text2", 0xFFA9C9B6),
        ("accent1", 0xFF7BE0A0), ("accent2", 0xFFF2C14E), ("accent3", 0xFF5EC4E8),
        ("accent4", 0xFFF28C6B), ("accent5", 0xFFC7E36B), ("accent6", 0xFFB59CFF));

    /// <summary>Koralle — warm light stage with coral, teal and amber accents.</summary>
    public static DesignTheme Koralle() => Make("Koralle", "Inter", "Inter", gradient: false, line: true,
        ("bg", 0xFFFFF5F1), ("bg2", 0xFFFFE6DD), ("surface", 0xFFFFDCCF),
        ("text", 0xFF3A1F1A), ("text2", 0xFF7C5A52),
        ("accent1", 0xFFE8505B), ("accent2", 0xFF14919B), ("accent3", 0xFFF9A03F),
        ("accent4", 0xFF6C5B7B), ("accent5", 0xFF0B6E4F), ("accent6", 0xFF355C7D));

    /// <summary>All built-in themes in gallery order — one source of truth for the UI picker.</summary>
    public static IReadOnlyList<DesignTheme> BuiltIn() =>
        new[] { Neon(), Klar(), Aurora(), Schiefer(), Papier(), Mitternacht(), Wald(), Koralle() };

    /// <summary>"Company theme": a company palette mapped onto the theme colors.
    /// Neon provides the rest.</summary>
    public static DesignTheme FromCompany(string companyName, IReadOnlyDictionary<string, uint> palette)
    {
        // Starting from Neon leaves every unmapped key with a Neon color. accent4..6 therefore
        // stay Neon's and do not follow a company accent1.
        var t = Neon();
        void Map(string key, string paletteKey)
        {
            // The OR forces full opacity, so 0x1F6FEB becomes 0xFF1F6FEB and 0x801F6FEB also
            // becomes 0xFF1F6FEB.
            if (palette.TryGetValue(paletteKey, out uint v)) t.Colors[key] = 0xFF000000 | v;
        }
        // companyName must not be null; an empty name becomes "Firma".
        t.Name = companyName.Length > 0 ? companyName : "Firma";
        Map("bg", "Bg0Color"); Map("bg2", "Bg2Color"); Map("surface", "Bg3Color");
        Map("text", "TextColor"); Map("text2", "TextDimColor");
        Map("accent1", "AccentColor"); Map("accent2", "Accent2Color"); Map("accent3", "Accent3Color");
        return t;
    }
}
