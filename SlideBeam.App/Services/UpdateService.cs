using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using SlideBeam.Core.Updates;

namespace SlideBeam.App.Services;

/// <summary>
/// Update-Prüfung gegen die signierte Update-Liste (eigener Firmenfeed oder der öffentliche)
/// und Download der angebotenen Datei mit Größen- und SHA-256-Prüfung.
/// </summary>
public static class UpdateService
{
    /// <summary>InformationalVersion of the program, e.g. "1.0.0+5ac279c.0"; compared by UpdateCheck.</summary>
    private static string Informational =>
        (Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly)
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

    /// <summary>
    /// "1.0.0 (5ac279c)", or just "1.0.0" without a commit. The plain version comes first, followed by a space:
    /// CompanyBranding splits on ' ' for its User-Agent.
    /// </summary>
    public static string DisplayVersion
    {
        get
        {
            var (version, commit) = UpdateCheck.SplitInformational(Informational);
            commit = UpdateCheck.SourceCommit(commit);
            return commit.Length == 0 ? version : version + " (" + commit[..Math.Min(7, commit.Length)] + ")";
        }
    }

    private static HttpClient Http(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SlideBeam/" + DisplayVersion.Split(' ')[0]);
        return http;
    }

    /// <summary>
    /// Lädt und verifiziert die Update-Liste und liefert das Angebot, null ohne neuere Version.
    /// Network errors and an unsigned or wrongly signed list throw to the caller, which shows them.
    /// </summary>
    public static async Task<UpdateOffer?> CheckAsync(bool manual)
    {
        using var http = Http(TimeSpan.FromSeconds(30));
        var json = await ManifestSignature.FetchVerifiedAsync(http, CompanyBranding.UpdateUrl ?? UpdateCheck.DefaultUrl);
        return UpdateCheck.Evaluate(json, Informational, Platform.Current.UpdateEntry, Platform.Current.UpdateFileKey);
    }

    /// <summary>
    /// Lädt die angebotene Datei in den Cache-Ordner (Fortschritt 0..1) und liefert ihren Pfad.
    /// A size (when the offer names one) or SHA-256 that differs from the offer throws and leaves no file.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateOffer offer, IProgress<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Platform.Current.CacheDirectory);
        var name = Path.GetFileName(new Uri(offer.DownloadUrl).LocalPath);
        var path = Path.Combine(Platform.Current.CacheDirectory, name.Length > 0 ? name : "SlideBeam-Update");
        var part = path + ".part";
        try
        {
            using var http = Http(TimeSpan.FromMinutes(30));
            using var response = await http.GetAsync(offer.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            long total = offer.Size > 0 ? offer.Size : response.Content.Headers.ContentLength ?? 0;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long done = 0;
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = File.Create(part))
            {
                var buffer = new byte[81920];
                int n;
                progress.Report(0);
                while ((n = await input.ReadAsync(buffer, ct)) > 0)
                {
                    done += n;
                    // More bytes than announced is refused at once instead of filling the disk.
                    if (offer.Size > 0 && done > offer.Size) break;
                    sha.AppendData(buffer, 0, n);
                    await output.WriteAsync(buffer.AsMemory(0, n), ct);
                    if (total > 0) progress.Report(Math.Min(1, (double)done / total));
                }
            }
            if (offer.Size > 0 && done != offer.Size)
                throw new InvalidDataException($"Die geladene Datei hat die falsche Größe ({done} statt {offer.Size} Bytes) – Update abgelehnt.");
            if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Die Prüfsumme (SHA-256) der geladenen Datei stimmt nicht – Update abgelehnt.");
            progress.Report(1);
            File.Move(part, path, true);
            return path;
        }
        finally
        {
            // A refused, failed or cancelled download leaves nothing behind.
            try { File.Delete(part); } catch { }
        }
    }
}
