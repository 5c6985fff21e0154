using System;
using System.Collections.Generic;
using Avalonia.Media;

namespace SlideBeam.App.Render;

/// <summary>
/// Family / typeface resolution.  Embedded metric-compatible fonts (Carlito / Liberation, plus
/// Inter) stand in for Office fonts that aren't installed; installed system fonts are used as-is.
/// Serif-looking names fall back to Liberation Serif.
/// </summary>
public static class Fonts
{
    /// <summary>
    /// Embedded faces are addressed as "Collection#Family"; Carlito and Liberation names resolve
    /// against it.
    /// </summary>
    public const string Collection = "fonts:SlideBeam";

    /// <summary>
    /// Keyed by the trimmed name, case-insensitive, so "arial" and " Arial " share one entry.
    /// </summary>
    private static readonly Dictionary<string, FontFamily> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static FontFamily Family(string? name)
    {
        // Null or blank names resolve to Inter.
        name = string.IsNullOrWhiteSpace(name) ? "Inter" : name.Trim();
        if (Cache.TryGetValue(name, out var f)) return f;

        FontFamily resolved;
        if (name.Equals("Inter", StringComparison.OrdinalIgnoreCase))
        {
            resolved = new FontFamily("fonts:Inter#Inter");
        }
        else if (name.StartsWith("Liberation ", StringComparison.OrdinalIgnoreCase)
                 || name.Equals("Carlito", StringComparison.OrdinalIgnoreCase))
        {
            resolved = new FontFamily($"{Collection}#{name}");
        }
        else if (InstalledFonts.Contains(name))
        {
            resolved = new FontFamily(name);  // system font, used as-is
        }
        else
        {
            // Metric/style substitution onto the embedded faces.
            var n = name.ToLowerInvariant();
            // Order matters: the first match wins. "Calibri Light" becomes Carlito, "Courier"
            // becomes Mono before the serif test, and "Microsoft Sans Serif" skips Serif because
            // it contains "sans".
            string sub =
                n.StartsWith("calibri") || n.StartsWith("segoe") || n.StartsWith("candara") ||
                n.StartsWith("corbel") ? "Carlito" :
                n.Contains("mono") || n.Contains("courier") || n.Contains("consol") || n.Contains("code")
                    ? "Liberation Mono" :
                n.Contains("times") || (n.Contains("serif") && !n.Contains("sans")) ||
                n.Contains("georgia") || n.Contains("cambria") || n.Contains("garamond") ||
                n.Contains("book") || n.Contains("palatino")
                    ? "Liberation Serif" :
                n.Contains("arial") || n.Contains("helvetica") || n.Contains("liberation sans")
                    ? "Liberation Sans" :
                "Inter";
            // Every substitute is Inter, Carlito or "Liberation …", so this recursion ends in the
            // first two branches.
            resolved = Family(sub);
        }
        Cache[name] = resolved;
        return resolved;
    }

    private static readonly Dictionary<(string, bool, bool), Typeface> Faces = new();

    /// <summary>
    /// Resolved typeface, verified to exist: when no glyph typeface can be loaded for it,
    /// the embedded Inter family is used instead.
    /// </summary>
    public static Typeface Typeface(string? name = null, bool bold = false, bool italic = false)
    {
        // The key keeps the raw name, so case and spacing variants get separate entries that still
        // share one cached family.
        var key = (name ?? "", bold, italic);
        if (Faces.TryGetValue(key, out var tf)) return tf;
        tf = new Typeface(Family(name), italic ? FontStyle.Italic : FontStyle.Normal,
                          bold ? FontWeight.Bold : FontWeight.Normal);
        // If no glyph face loads, embedded Inter is used with the same style and weight.
        if (!FontManager.Current.TryGetGlyphTypeface(tf, out _))
            tf = new Typeface(new FontFamily("fonts:Inter#Inter"),
                              italic ? FontStyle.Italic : FontStyle.Normal,
                              bold ? FontWeight.Bold : FontWeight.Normal);
        Faces[key] = tf;
        return tf;
    }

    public static readonly string[] Common =
    {
        "Inter", "Carlito", "Liberation Sans", "Liberation Serif", "Liberation Mono",
        "Arial", "Calibri", "Segoe UI", "Helvetica", "Verdana", "Georgia", "Times New Roman",
        "Cambria", "Garamond", "Courier New", "Consolas", "Roboto", "Open Sans", "Montserrat",
    };

    private static HashSet<string>? _installedFonts;
    private static HashSet<string> InstalledFonts
    {
        get
        {
            // Built once. If enumeration fails, the empty set stays cached, so every non-embedded
            // name goes through substitution.
            if (_installedFonts is not null) return _installedFonts;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var ff in FontManager.Current.SystemFonts)
                    set.Add(ff.Name);
            }
            catch
            {
                // Enumeration can fail on headless or fontless systems; fall back to
                // substitution rather than crashing layout.
            }
            return _installedFonts = set;
        }
    }
}
