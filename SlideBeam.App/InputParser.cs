using System.Globalization;

namespace SlideBeam.App;

/// <summary>Reading what the user typed into the editor's fields.</summary>
public static class InputParser
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// A number as the properties panel shows it ("12,5"); a point is taken as the decimal sign
    /// too. Null for anything else, including NaN and infinity.
    /// </summary>
    public static double? ParseNumber(string? text)
    {
        text = text?.Trim();
        return double.TryParse(text, NumberStyles.Float, German, out var v)
               || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
            ? double.IsFinite(v) ? v : null
            : null;
    }
}
