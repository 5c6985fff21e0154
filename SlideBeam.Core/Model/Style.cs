using System.Globalization;

namespace SlideBeam.Core.Model;

/// <summary>
/// Colour that either follows the theme (resolves per render) or is a literal "#RRGGBB".
/// Theme refs survive theme switching.
/// </summary>
public readonly record struct ColorRef(string Value) {
    /// <summary>
    /// The "theme:" prefix is 6 characters long, which is why ThemeKey slices from index 6.
    /// </summary>
    public static ColorRef Theme(string key) => new("theme:" + key);
    public static ColorRef Hex(string hex) => new(hex.StartsWith('#') ? hex : "#" + hex);
    /// <summary>
    /// Formats all 8 hex digits, alpha included.
    /// </summary>
    public static ColorRef Argb(uint argb) => new($"#{argb:X8}");

    public bool IsTheme => Value.StartsWith("theme:", StringComparison.Ordinal);
    public string ThemeKey => IsTheme ? Value[6..] : "";

    /// <summary>0xAARRGGBB.</summary>
    public uint Resolve(DesignTheme theme) {
        if (IsTheme) return theme.Color(ThemeKey);
        var h = Value.TrimStart('#');
        // Six-digit colours get an opaque alpha: "#3366CC" resolves to 0xFF3366CC. Text that won't
        // parse falls back to opaque black.
        if (h.Length == 6) h = "FF" + h;
        return uint.TryParse(h, NumberStyles.HexNumber, null, out var v) ? v : 0xFF000000;
    }
    public override string ToString() => Value;
}

/// <summary>Fill spec used by slides and elements alike.</summary>
public sealed class Background {
    public FillKind Kind { get; set; } = FillKind.Solid;
    public ColorRef Color { get; set; } = ColorRef.Theme("bg");
    public ColorRef Color2 { get; set; } = ColorRef.Theme("bg2");
    public double Angle { get; set; } = 90;          // degrees, 0 = left→right
    public byte[]? Image { get; set; }               // image fill (PNG/JPEG)
    public double ImageDim { get; set; }             // 0..1 overlay to keep text legible
    public double Tile { get; set; }                 // >0: tile the image at this scale

    /// <summary>
    /// Shallow copy: a copy shares the Image byte array with its source.
    /// </summary>
    public Background Clone() => (Background)MemberwiseClone();
    public static Background Solid(ColorRef c) => new() { Kind = FillKind.Solid, Color = c };
    public static Background Gradient(ColorRef a, ColorRef b, double angle = 90) =>
        new() { Kind = FillKind.Gradient, Color = a, Color2 = b, Angle = angle };
}
