/*
 * Parses a company theme from JSON into a version, company id and name, and a table of named ARGB
 * colors, and parses a feed entry for a downloadable pack. A feed entry is rejected unless it
 * names an absolute https URL, a 64-character hash and a size from 1 byte to 40 MB. BuildMap pairs
 * base-palette colors with the company colors stored under the same key. MapColor uses those pairs
 * to recolor any ARGB value: exact matches take the company color, nearby colors keep their offset
 * from the nearest base color, and distant colors stay as they are. Alpha is set aside while the
 * RGB part is mapped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace SlideBeam.Core.Branding;

/// <summary>Dokument-Theme einer Firma.</summary>
public sealed class CompanyThemeData
{
    public int Version { get; init; }
    public string CompanyId { get; init; } = "";
    public string CompanyName { get; init; } = "";
    public IReadOnlyDictionary<string, uint> Colors { get; init; } = new Dictionary<string, uint>();
}

/// <summary>Feed-Eintrag; Größe höchstens 40 MB.</summary>
public sealed record CompanyThemeFeed(int Version, string PackUrl, string Sha256, long Size);

public static class CompanyTheme
{
    /// <summary>
    /// 40 * 1024 * 1024 = 41,943,040 bytes; ParseFeed rejects any larger size.
    /// </summary>
    public const long MaxPackSize = 40L * 1024 * 1024;
    private const int SchemaVersion = 1;

    public static CompanyThemeData Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing "schema" reads as 0, so it fails this check just like any value other than 1.
        if (root.ValueKind != JsonValueKind.Object || Int(root, "schema", 0) != SchemaVersion)
            throw new FormatException("Unbekanntes Theme-Format.");
        var colors = new Dictionary<string, uint>(StringComparer.Ordinal);
        // Entries that are not strings or not valid colors are skipped; a later entry with the
        // same name overwrites an earlier one.
        if (root.TryGetProperty("colors", out var cols) && cols.ValueKind == JsonValueKind.Object)
            foreach (var p in cols.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String && TryParseColor(p.Value.GetString(), out var c))
                    colors[p.Name] = c;
        // Without "company" the default element has kind Undefined, so Str yields "" for both id
        // and name.
        var company = root.TryGetProperty("company", out var co) ? co : default;
        return new CompanyThemeData
        {
            Version = Int(root, "version", 0),
            CompanyId = Str(company, "id"),
            CompanyName = Str(company, "name"),
            Colors = colors,
        };
    }

    public static CompanyThemeFeed? ParseFeed(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return null;
        var pack = Str(root, "pack");
        var sha = Str(root, "sha256").ToLowerInvariant();
        // A missing or non-integer size becomes 0, which the size check below rejects.
        var size = root.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) ? n : 0L;
        if (!Uri.TryCreate(pack, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return null;
        if (sha.Length != 64 || size <= 0 || size > MaxPackSize) return null;
        return new CompanyThemeFeed(Int(root, "version", 0), pack, sha, size);
    }

    /// <summary>"RRGGBB" oder "#AARRGGBB" -> ARGB-Wert.</summary>
    public static bool TryParseColor(string value, out uint argb)
    {
        argb = 0;
        var text = (value ?? "").Trim().TrimStart('#');
        // Six digits get an opaque alpha prepended, e.g. "#1A2B3C" -> "FF1A2B3C" -> 0xFF1A2B3C.
        // Null becomes "" and fails; on failure argb ends as 0.
        if (text.Length == 6) text = "FF" + text;
        return text.Length == 8 && uint.TryParse(text, NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out argb);
    }

    /// <summary>Theme-Palette-Eintrag -> Firmenfarbe (nur gleiche Keys).</summary>
    public static IReadOnlyList<(uint From, uint To)> BuildMap(
        IReadOnlyDictionary<string, uint> basePalette, IReadOnlyDictionary<string, uint> company)
    {
        var map = new List<(uint From, uint To)>();
        // Alpha is stripped from both sides. When two keys share one base RGB, the pair from the
        // key enumerated first is kept, so each From appears once.
        foreach (var (key, from) in basePalette)
            if (company.TryGetValue(key, out var to) &&
                !map.Exists(m => (m.From & 0xFFFFFF) == (from & 0xFFFFFF)))
                map.Add((from & 0xFFFFFF, to & 0xFFFFFF));
        return map;
    }

    /// <summary>
    /// Mappt Grundfarben. Für freie Shape-
    /// Farben wird die Abweichung vom gemappten Grundwert auf den neuen Bezug
    /// angewendet: Firmen-Akzent bleibt Firmen-Akzent, Rot-Importe bleiben rot.
    /// </summary>
    public static uint MapColor(uint argb, IReadOnlyList<(uint From, uint To)> map, int maxDistance = 48)
    {
        int Ch(uint g, int shift) => (int)((g >> shift) & 0xFF);
        if (map.Count == 0) return argb;
        var alpha = argb & 0xFF000000;
        var rgb = argb & 0xFFFFFF;
        (uint From, uint To) best = default;
        var bestDistance = int.MaxValue;
        foreach (var item in map)
        {
            var d = Distance(rgb, item.From);
            if (d < bestDistance) { bestDistance = d; best = item; }
        }
        // An exact hit keeps the input's alpha and takes the company RGB unchanged.
        if (bestDistance == 0) return alpha | best.To;
        // With the default of 48, colors farther than that from every base color are returned
        // unchanged, alpha included.
        if (bestDistance > maxDistance) return argb;
        // Adds each channel's offset (To − From) to the input, clamped to 0..255. With From
        // 0x4472C4, To 0xC00000 and input 0x4A78C8 (distance 9): red 74+192−68=198, green
        // 120+0−114=6, blue 200+0−196=4, giving 0xC60604.
        uint Shift(int shift) => (uint)(Math.Clamp(Ch(rgb, shift) + Ch(best.To, shift) - Ch(best.From, shift), 0, 255) << shift);
        return alpha | Shift(16) | Shift(8) | Shift(0);
    }

    /// <summary>
    /// Euclidean RGB distance truncated to an int; it ranges from 0 to 441 for white against black.
    /// </summary>
    private static int Distance(uint a, uint b)
    {
        var r = (((int)(a >> 16)) & 0xFF) - (((int)(b >> 16)) & 0xFF);
        var g = (((int)(a >> 8)) & 0xFF) - (((int)(b >> 8)) & 0xFF);
        var c = ((int)a & 0xFF) - ((int)b & 0xFF);
        return (int)Math.Sqrt(r * r + g * g + c * c);
    }

    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
           v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Yields the fallback when the element is not an object or the property is missing or does not
    /// fit an Int32.
    /// </summary>
    private static int Int(JsonElement e, string name, int fallback)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
           v.TryGetInt32(out var n) ? n : fallback;
}
