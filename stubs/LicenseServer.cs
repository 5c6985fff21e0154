// Stand-in for the maker's licence server (phone edition), which cannot be reached from here: it refuses
// every key and stores nothing, so no licence is ever activated. Compiled into SlideBeam.App.
namespace SlideBeam.App.Services;

public static class LicenseServer
{
    /// <summary>Schlüssel beim Lizenzserver aktivieren; liefert null bei Erfolg, sonst die Ablehnung.</summary>
    public static Task<string?> ActivateAsync(string product, string key)
        => Task.FromResult<string?>(key.Trim().Length == 0
            ? "Bitte einen Lizenzschlüssel eingeben."
            : "Der Lizenzserver hat den Schlüssel für " + product + " abgelehnt.");
}
