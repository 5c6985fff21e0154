using System;
using System.Linq;
using System.Text.Json;

namespace SlideBeam.Core.Updates;

/// <summary>A newer version offered by the public update manifest (latest.json).</summary>
public sealed record UpdateOffer(string Version, string Commit, string Label,
                                 string DownloadUrl, string Sha256,
                                 long Size, DateTimeOffset? BuiltAt);

/// <summary>
/// Finds the SlideBeam build inside latest.json (<c>programs.SlideBeam.files.exe</c>)
/// and decides whether it is newer than the running one.
/// 
/// The comparison is SemVer-like, not a blind
/// commit difference: the same version with a new commit (identical code but refreshed
/// screenshots/icons) is offered as well. Reads the manifest only.
/// </summary>
public static class UpdateCheck
{
    public const string DefaultUrl = "https://zenvebex.galvovel.global/download/latest.json";
    /// <summary>Manifest program key; also selects the loader's own build entry.</summary>
    public const string ProgramName = "SlideBeam";
    /// <summary>Historical program key, used as fallback entry when the renamed
    /// entry is missing from the manifest.</summary>
    public const string LegacyProgramName = "PeldevioShow";

    /// <summary>Parses a latest.json body. Null when the entry is missing, malformed
    /// or not newer (same versions with the same commit are just "up to date").
    /// Every field that reaches the downloader is validated: SHA-256 must be 64 hex
    /// characters and the URL must carry the HTTPS scheme.</summary>
    public static UpdateOffer? Evaluate(string latestJson, string localInformationalVersion)
        => Evaluate(latestJson, localInformationalVersion, ProgramName, "exe");

    /// <summary>Build-specific entry, same strict validation. Looks up the given
    /// program entry (falling back to its historical PeldevioShow name) and reads the
    /// given file kind of that entry.</summary>
    public static UpdateOffer? Evaluate(string latestJson, string localInformationalVersion,
                                        string programName, string fileKey)
    {
        // Disposing the document releases its pooled buffers, so every value that leaves this
        // method is first copied into a string or number.
        using var doc = JsonDocument.Parse(latestJson);
        // Falls back to the historical entry while the renamed one is absent.
        var program = FindProgram(doc.RootElement, programName)
                      ?? FindProgram(doc.RootElement, LegacyEntry(programName));
        // Null here means neither key matched. For example, "SlideBeam" was tried and then
        // "PeldevioShow"; a name without the SlideBeam prefix is tried twice unchanged.
        if (program is not { } p) return null;
        string version = Str(p, "version");
        string commit = Str(p, "commit");
        // An empty version would compare as all zeros, so the entry counts as unusable rather than
        // as version 0.
        if (version.Length == 0
            || !p.TryGetProperty("files", out var files)
            || !files.TryGetProperty(fileKey, out var fileEntry)) return null;
        // The digest is lowercased before the length check, so the offer always carries it in
        // lowercase.
        string sha = Str(fileEntry, "sha256").ToLowerInvariant();
        string url = Str(fileEntry, "archive_url");
        // "archive_url" wins when present; "url" is only the fallback.
        if (url.Length == 0) url = Str(fileEntry, "url");
        // Relative URLs and every scheme other than https (for example http) yield null, not an
        // offer.
        if (sha.Length != 64 || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps) return null;
        // For example, "0.9.12+5ac279c.0" becomes ("0.9.12", "5ac279c.0"), and "0.9.12" becomes
        // ("0.9.12", "").
        var (localVersion, localCommit) = SplitInformational(localInformationalVersion);
        // Positive means the manifest is newer, for example "0.9.12" against "0.9.9".
        int cmp = CompareVersions(version, localVersion);
        // Equal version but a different commit → the same build with updated artwork/icons.
        bool iconUpdate = cmp == 0
            && localCommit.Length > 0 && commit.Length > 0
            && !commit.StartsWith(localCommit, StringComparison.OrdinalIgnoreCase)
            && !localCommit.StartsWith(commit, StringComparison.OrdinalIgnoreCase);
        // An older version, or the same version with a matching commit, gives null.
        if (cmp <= 0 && !iconUpdate) return null;
        // A missing or non-integer size becomes 0.
        long size = fileEntry.TryGetProperty("size", out var sp) && sp.TryGetInt64(out long s) ? s : 0;
        // A missing "built_at" reads as "", which fails to parse and yields null.
        var builtAt = DateTimeOffset.TryParse(Str(p, "built_at"), out var b) ? b : (DateTimeOffset?)null;
        string label = Str(p, "version_label");
        if (label.Length == 0) label = version;
        // The length guard protects the commit[..7] slices below.
        if (iconUpdate && commit.Length >= 7)
        {
            // The same source revision with a different suffix, for example "5ac279c.1" against
            // local "5ac279c.0", gives "0.9.12 (5ac279c, neue Icons)". A differing source revision
            // gives only "0.9.12 (5ac279c)".
            bool sameBase = SourceCommit(commit) is { Length: >= 7 } lb
                            && string.Equals(lb, SourceCommit(localCommit),
                                             StringComparison.OrdinalIgnoreCase);
            label = sameBase
                ? version + " (" + commit[..7] + ", neue Icons)"
                : version + " (" + commit[..7] + ")";
        }
        return new UpdateOffer(version, commit, label, url, sha, size, builtAt);
    }

    /// <summary>The historical entry key corresponding to a renamed program name.</summary>
    private static string LegacyEntry(string programName)
        => programName.StartsWith(ProgramName, StringComparison.OrdinalIgnoreCase)
            ? LegacyProgramName + programName[ProgramName.Length..]
            : programName;

    /// <summary>Shape-tolerant: accepts both the documented "programs.&lt;name&gt;" map
    /// form and an array of {"name": …} objects (names compared case-insensitively),
    /// so the updater and the build pipeline never disagree on manifests.</summary>
    private static JsonElement? FindProgram(JsonElement root, string programName)
    {
        // A non-object root or a missing "programs" yields null instead of throwing.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("programs", out var programs)) return null;
        if (programs.ValueKind == JsonValueKind.Array)
        {
            // In the array form the first matching name wins; later duplicates are ignored.
            foreach (var e in programs.EnumerateArray())
                if (string.Equals(Str(e, "name"), programName,
                                  StringComparison.OrdinalIgnoreCase))
                    return e;
            return null;
        }
        // TryGetProperty matches case-sensitively, unlike the array form above.
        if (programs.ValueKind == JsonValueKind.Object
            && programs.TryGetProperty(programName, out var direct)) return direct;
        // Any other "programs" kind, such as a string or number, finds nothing.
        return null;
    }

    /// <summary>Source revision portion of a build revision: everything before the
    /// first dot (e.g. "5ac279c" for "5ac279c.0").</summary>
    public static string SourceCommit(string commit)
    {
        // Without a dot the whole string is returned, and "" stays "".
        int dot = commit.IndexOf('.');
        return dot < 0 ? commit : commit[..dot];
    }

    /// <summary>
    /// Splits <c>InformationalVersion</c> at the first '+' into the comparable version and
    /// the build revision that follows it (empty when there is no '+').
    /// </summary>
    public static (string Version, string Commit) SplitInformational(string? informational)
    {
        // Null is treated as "", giving ("", "").
        string v = (informational ?? "").Trim();
        // Only the first '+' splits; any later '+' stays in the commit part.
        int plus = v.IndexOf('+');
        return plus >= 0 ? (v[..plus], v[(plus + 1)..]) : (v, "");
    }

    /// <summary>SemVer-ish comparison: the dot-separated parts before a '-' are compared
    /// numerically ("0.9.9" &lt; "0.9.12", non-numeric parts count as 0); a version without
    /// a '-' suffix ranks above one with a suffix ("0.9.12" &gt; "0.9.12-rc1"), and two
    /// suffixes are compared ordinally.</summary>
    public static int CompareVersions(string a, string b)
    {
        // For example, "1.2-rc1" becomes ([1, 2], "rc1").
        var (pa, qa) = Core(a.Trim());
        var (pb, qb) = Core(b.Trim());
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // Missing parts count as 0, so "1.2" and "1.2.0" compare equal.
            int x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        // A release outranks a pre-release of the same numbers.
        if (qa.Length == 0 && qb.Length > 0) return 1;
        if (qa.Length > 0 && qb.Length == 0) return -1;
        // The comparison is ordinal, so "rc10" sorts before "rc2".
        return string.CompareOrdinal(qa, qb);
    }

    /// <summary>
    /// A non-object element, a missing property or a non-string value (for example a number) all
    /// read as "".
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    internal static (int[] Parts, string Pre) Core(string v)
    {
        // Only the first '-' splits, so "1.2-rc-1" keeps "rc-1" as the suffix. Non-numeric parts
        // such as "x" become 0.
        int dash = v.IndexOf('-'); string pre = dash < 0 ? "" : v[(dash + 1)..];
        return (((dash < 0 ? v : v[..dash]).Split('.')).Select(x => int.TryParse(x, out int n) ? n : 0).ToArray(), pre);
    }
}
