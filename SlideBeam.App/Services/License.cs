using System.Globalization;
using System.Text.Json;
using SlideBeam.Core.Updates;

namespace SlideBeam.App.Services;

/// <summary>
/// Lizenz der Telefon-Edition (nur wo Platform.RequiresLicense): lizenz.json im Datenordner, vom
/// Lizenzserver signiert (lizenz.json.sig, geprüft mit dem fest eingebauten Schlüssel des Herstellers).
/// </summary>
public static class License
{
    private static string FilePath => Path.Combine(Platform.Current.DataDirectory, "lizenz.json");

    /// <summary>
    /// The stored licence, or null when none is stored. A licence that is not validly signed, cannot be
    /// read or has expired comes back with Valid = false and a German error.
    /// </summary>
    public static LicenseInfo? Current()
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            var data = File.ReadAllBytes(FilePath);
            var sig = File.Exists(FilePath + ".sig") ? File.ReadAllText(FilePath + ".sig") : "";
            using var doc = JsonDocument.Parse(data);
            string? Str(string name) => doc.RootElement.TryGetProperty(name, out var v) ? v.GetString() : null;
            var key = Str("key") ?? "";
            var expires = Str("expires");
            string error = "";
            if (key.Length == 0 || !ManifestSignature.Verify(data, sig))
                error = "Die gespeicherte Lizenz ist nicht gültig signiert. Bitte den Lizenzschlüssel erneut aktivieren.";
            // The licence is valid through its expiry day; an unreadable date counts as expired.
            else if (expires != null && (!DateTime.TryParse(expires, CultureInfo.InvariantCulture, DateTimeStyles.None, out var until)
                                         || until.Date < DateTime.Today))
                error = "Die Lizenz ist am " + (until == default ? expires : until.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)) + " abgelaufen.";
            return new LicenseInfo
            {
                Valid = error.Length == 0, Key = key, Company = Str("company") ?? "", Label = Str("label"),
                Expires = expires, Error = error
            };
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or IOException)
        {
            return new LicenseInfo { Error = "Die gespeicherte Lizenz ist beschädigt." };
        }
    }
}
