/*
 * Resolves the company edition's branding at startup and refreshes it from the company feed.
 * Initialize reads the company id and feed URL from assembly metadata, or from a company folder
 * beside the app. It then loads the bundled theme pack and keeps whichever of the bundled and
 * cached packs has the higher version for this company. CompanyPalette turns that theme's colors
 * into a palette based on Neon. CheckForUpdateAsync verifies a newer pack and stores it in the
 * data-directory cache, so the new theme only applies after the next Initialize.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Media;
using Peldevio.Ui;
using SlideBeam.Core.Branding;

namespace SlideBeam.App.Services;

/// <summary>
/// Firmen-Design für die Firmen-Edition: das in der App eingebettete Theme ist die
/// Grundlage (offline), ein per Firmen-Feed aktualisiertes Theme liegt als Cache daneben
/// und gewinnt, sobald es auf diesem Rechner ist; die höhere Version gilt.
/// </summary>
public static class CompanyBranding
{
    private const string CacheFile = "theme.zip";

    public static string CompanyId { get; private set; } = "";
    public static string Feed { get; private set; } = "";
    public static CompanyThemeData? Theme { get; private set; }
    public static bool IsCompanyBuild => CompanyId.Length > 0 && Feed.StartsWith("https://", StringComparison.Ordinal);
    public static string CompanyName => Theme?.CompanyName ?? "";

    /// <summary>Prüf-URL des eigenen Firmenfeeds (für die Update-Ebene).</summary>
    public static string? UpdateUrl => IsCompanyBuild ? Feed + "download/latest.json" : null;

    /// <summary>Metadaten aus dem Desktop-Programm (SlideBeam.Windows) lesen.</summary>
    public static void Initialize()
    {
        try
        {
            // Uses the first of the entry and platform assemblies that carries PeldevioCompanyId, else
            // the entry assembly.
            var entry = new[] { Assembly.GetEntryAssembly(), Platform.Current.GetType().Assembly }
                .FirstOrDefault(a => ReadMeta(a, "PeldevioCompanyId").Length > 0) ?? Assembly.GetEntryAssembly();
            string Meta(string key) => ReadMeta(entry, key);
            CompanyId = Meta("PeldevioCompanyId");
            Feed = Meta("PeldevioCompanyFeed");

            byte[]? packBytes = null;
            // With a metadata id, the theme pack comes from a manifest resource of the chosen
            // assembly. A missing resource leaves packBytes null.
            if (CompanyId.Length > 0)
            {
                using var s = entry?.GetManifestResourceStream("PeldevioCompanyTheme.zip");
                if (s is not null) { using var m = new MemoryStream(); s.CopyTo(m); packBytes = m.ToArray(); }
            }
            else
            {
                // Ohne Build-Property (PeldevioCompanyId): company/-Ordner neben der App.
                var dir = Path.Combine(AppContext.BaseDirectory, "company");
                var json = Path.Combine(dir, "company.json");
                if (File.Exists(json))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(json));
                    CompanyId = doc.RootElement.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
                    Feed = doc.RootElement.TryGetProperty("feed", out var f) ? f.GetString() ?? "" : "";
                    var zip = Path.Combine(dir, CacheFile);
                    if (File.Exists(zip)) packBytes = File.ReadAllBytes(zip);
                }
            }
            // Without a valid company build, Theme stays null, so CompanyPalette returns null and
            // CheckForUpdateAsync does nothing.
            if (!IsCompanyBuild) return;

            var bundled = packBytes is not null ? ReadPack(packBytes) : null;
            // Picks the higher-versioned pack of cache and bundle, ignoring packs that failed to
            // parse or carry another company id. If none is left, MaxBy yields null. Example:
            // bundled version 3 and cached version 5 select the cache.
            Theme = new[] { ReadCache(), bundled }
                .OfType<CompanyThemeData>()
                .Where(t => t.CompanyId == CompanyId)
                .MaxBy(t => t.Version);
        }
        catch { }
    }

    /// <summary>Neon-Palette mit den Farben der Firma (Schrift, Effekte und Glow bleiben).</summary>
    public static Palette? CompanyPalette()
    {
        var theme = Theme;
        if (theme is null || theme.Colors.Count == 0) return null;
        // Theme colors are packed RGB integers: shifting by 16 and 8 and truncating to a byte
        // splits them, so 0x3366CC gives red 0x33, green 0x66, blue 0xCC. Alpha is always 255, and
        // a missing key keeps the Neon color.
        Color C(string key, Color fallback) => theme.Colors.TryGetValue(key, out var c)
            ? Color.FromArgb(255, (byte)(c >> 16), (byte)(c >> 8), (byte)c) : fallback;
        var n = Palette.Neon;
        return new Palette
        {
            Name = "Firma",
            Bg0 = C("Bg0Color", n.Bg0), Bg1 = C("Bg1Color", n.Bg1),
            Bg2 = C("Bg2Color", n.Bg2), Bg3 = C("Bg3Color", n.Bg3),
            Line = C("LineColor", n.Line), LineBright = C("LineBrightColor", n.LineBright),
            Text = C("TextColor", n.Text), TextDim = C("TextDimColor", n.TextDim),
            TextMute = C("TextMuteColor", n.TextMute),
            Accent = C("AccentColor", n.Accent), Accent2 = C("Accent2Color", n.Accent2),
            Accent3 = C("Accent3Color", n.Accent3),
            Success = n.Success, Warning = n.Warning, Danger = n.Danger,
            Glow = true
        };
    }

    /// <summary>
    /// Versionsprüfung gegen den Firmenfeed. Liefert die neue Version dann, wenn
    /// das Cache-Theme aktualisiert wurde (wirkt beim nächsten Start).
    /// </summary>
    public static async Task<int?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        if (!IsCompanyBuild) return null;
        // Network errors, timeouts and cancellation all end in null rather than an exception.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // The user agent uses only the first space-separated word of the display version.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SlideBeam/" + UpdateService.DisplayVersion.Split(' ')[0] + " (Firmen-Edition)");
            var feed = CompanyTheme.ParseFeed(await http.GetStringAsync(Feed + "theme/theme.json", ct));
            // A download happens only for a feed version above the current theme's version, or
            // above 0 when no theme is loaded.
            if (feed is null || feed.Version <= (Theme?.Version ?? 0)) return null;
            var data = await http.GetByteArrayAsync(feed.PackUrl, ct);
            // The download must match the size and SHA-256 hash announced by the feed, with the
            // hex compared regardless of case, before it is parsed.
            if (data.Length != feed.Size || !Convert.ToHexString(SHA256.HashData(data)).Equals(feed.Sha256, StringComparison.OrdinalIgnoreCase))
                return null; // Paket beschädigt → verwerfen
            var pack = ReadPack(data);
            // The pack's own theme.json must agree with the feed on version and company id, so a
            // mismatched pack is never cached.
            if (pack is null || pack.Version != feed.Version || pack.CompanyId != CompanyId) return null;
            Directory.CreateDirectory(Platform.Current.DataDirectory);
            var path = Path.Combine(Platform.Current.DataDirectory, CacheFile);
            // Writing to a .tmp file and then moving it keeps a half-written download from
            // replacing a valid cache.
            await File.WriteAllBytesAsync(path + ".tmp", data, ct);
            File.Move(path + ".tmp", path, true);
            // The in-memory Theme is not changed here; ReadCache picks up the new pack on the next
            // Initialize.
            return feed.Version;
        }
        catch { return null; }
    }

    private static CompanyThemeData? ReadCache()
    {
        try
        {
            var path = Path.Combine(Platform.Current.DataDirectory, CacheFile);
            return File.Exists(path) ? ReadPack(File.ReadAllBytes(path)) : null;
        }
        catch { return null; }
    }

    private static CompanyThemeData? ReadPack(byte[] data)
    {
        // Rejects packs over 40 MiB (40 << 20 = 41,943,040 bytes) before opening the archive.
        if (data.Length > 40L << 20) return null;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            var entry = zip.GetEntry("theme.json");
            // theme.json must exist and its uncompressed length may not exceed 1 MiB (1,048,576
            // bytes). A null from CompanyTheme.Parse is passed through.
            if (entry is null || entry.Length > 1L << 20) return null;
            using var reader = new StreamReader(entry.Open());
            return CompanyTheme.Parse(reader.ReadToEnd());
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the trimmed value of the first AssemblyMetadata attribute with the given key.
    /// Returns an empty string when the assembly is null or has no such key.
    /// </summary>
    internal static string ReadMeta(Assembly? assembly, string key) =>
        assembly?.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(m => m.Key == key)?.Value?.Trim() ?? "";
}
