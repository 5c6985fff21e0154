/*
 * Tests the pure update and theme rules on hand-built JSON strings without network or files. It
 * checks which manifest entry is offered against the local version+commit string, which download
 * URLs and hashes are refused, which ECDSA signatures verify, and how company theme files and
 * theme feeds are parsed. Each case asserts either the parsed values or a refusal as null, false
 * or an exception.
 */
using System.Security.Cryptography;
using SlideBeam.Core.Branding;
using SlideBeam.Core.Updates;
using Xunit;

namespace SlideBeam.Tests;

public class UpdateRulesTests
{
    /// <summary>
    /// The local build: version 1.0.0 with build metadata abc1234.0. The tests below treat the part
    /// before the dot as the source commit and the number after it as a rebuild counter.
    /// </summary>
    const string Local = "1.0.0+abc1234.0";
    /// <summary>
    /// A full 64-character hash in upper case; the parsed offers and feeds report it lower-cased.
    /// </summary>
    static readonly string Sha = new('A', 64);

    /// <summary>
    /// Builds one program entry with a single file keyed "exe". The triple-dollar raw string lets
    /// JSON braces stand literally, while {{{...}}} interpolates.
    /// </summary>
    static string Entry(string version, string commit = "abc1234.0", string url = "https://example.org/SlideBeam.exe", string? sha = null) =>
        $$$"""{"version":"{{{version}}}","commit":"{{{commit}}}","files":{"exe":{"archive_url":"{{{url}}}","sha256":"{{{sha ?? Sha}}}","size":1234} } }""";
    /// <summary>
    /// Wraps an entry in a "programs" object under the given key, SlideBeam unless a test passes
    /// another.
    /// </summary>
    static string Manifest(string entry, string key = "SlideBeam") => $$$"""{"programs":{"{{{key}}}":{{{entry}}}}}""";

    [Fact]
    public void Evaluate_offers_newer_versions_and_new_commits_only()
    {
        var offer = UpdateCheck.Evaluate(Manifest(Entry("1.0.1")), Local);
        Assert.NotNull(offer);
        // When only the version is newer, the label is just the version, and the hash comes back
        // lower-cased.
        Assert.Equal(("1.0.1", "1.0.1", new string('a', 64), 1234L), (offer.Version, offer.Label, offer.Sha256, offer.Size));
        Assert.Null(UpdateCheck.Evaluate(Manifest(Entry("0.9.12")), Local));
        Assert.Null(UpdateCheck.Evaluate(Manifest(Entry("1.0.0")), Local));
        // A pre-release of the installed version counts as older, so 1.0.1-rc1 is not offered to
        // 1.0.1.
        Assert.Null(UpdateCheck.Evaluate(Manifest(Entry("1.0.1-rc1")), "1.0.1+abc1234.0"));
        // Same version, another build of the same source (new icons) or another source revision.
        Assert.Equal("1.0.0 (abc1234, neue Icons)", UpdateCheck.Evaluate(Manifest(Entry("1.0.0", "abc1234.1")), Local)?.Label);
        // With a different commit, only the part before the dot appears in the label, and no icons
        // note is added.
        Assert.Equal("1.0.0 (def5678)", UpdateCheck.Evaluate(Manifest(Entry("1.0.0", "def5678.0")), Local)?.Label);
    }

    [Fact]
    public void Evaluate_refuses_http_urls_and_short_hashes()
    {
        // Plain http is refused even for a newer version, and so is a hash shorter than 64 hex
        // characters.
        Assert.Null(UpdateCheck.Evaluate(Manifest(Entry("2.0.0", url: "http://example.org/SlideBeam.exe")), Local));
        Assert.Null(UpdateCheck.Evaluate(Manifest(Entry("2.0.0", sha: "abc123")), Local));
    }

    [Fact]
    public void Evaluate_finds_the_legacy_entry_and_the_array_form()
    {
        // An entry under the key PeldevioShow is still found. In the array form, the entry whose
        // "name" is slidebeam is chosen. Entry's outer braces are cut off with [1..^1] so its
        // fields join that object.
        Assert.Equal("2.0.0", UpdateCheck.Evaluate(Manifest(Entry("2.0.0"), "PeldevioShow"), Local)?.Version);
        var array = $$$"""{"programs":[{"name":"other"},{"name":"slidebeam",{{{Entry("2.0.1")[1..^1]}}}}]}""";
        Assert.Equal("2.0.1", UpdateCheck.Evaluate(array, Local)?.Version);
        // An entry under an unrelated key gives no offer.
        Assert.Null(UpdateCheck.Evaluate(Manifest(Entry("2.0.0"), "Anderes"), Local));
    }

    [Fact]
    public void Verify_refuses_wrong_and_malformed_signatures()
    {
        var data = "{\"programs\":{}}"u8.ToArray();
        using var own = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Signs with a fresh P-256 key in DER form and passes the matching public key as PEM.
        // Without that third argument, Verify checks against its built-in key instead.
        var sig = Convert.ToBase64String(own.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        var ownPem = own.ExportSubjectPublicKeyInfoPem();
        Assert.True(ManifestSignature.Verify(data, sig, ownPem));
        Assert.False(ManifestSignature.Verify(data, sig));                 // not the pinned key
        Assert.False(ManifestSignature.Verify("{}"u8, sig, ownPem));       // other bytes
        Assert.False(ManifestSignature.Verify(data, "kein base64!", ownPem));
        Assert.False(ManifestSignature.Verify(data, "AAAA", ownPem));      // too short for DER
        Assert.False(ManifestSignature.Verify(data, " ", ownPem));
        // A signature from a P-384 key is refused even when checked with its own public key.
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var sig384 = Convert.ToBase64String(p384.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        Assert.False(ManifestSignature.Verify(data, sig384, p384.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public void CompanyTheme_parses_schema_1_and_keeps_valid_colours()
    {
        // Colours accept #RRGGBB, which gets opaque alpha FF, and eight-digit AARRGGBB without
        // '#'. A non-hex string and a number are dropped rather than failing the parse.
        var t = CompanyTheme.Parse("""
            {"schema":1,"version":3,"company":{"id":"acme","name":"Acme AG"},
             "colors":{"accent1":"#112233","bg":"80FFFFFF","text":"xyz","bg2":5}}
            """);
        Assert.Equal((3, "acme", "Acme AG"), (t.Version, t.CompanyId, t.CompanyName));
        Assert.Equal(new Dictionary<string, uint> { ["accent1"] = 0xFF112233, ["bg"] = 0x80FFFFFF }, t.Colors);
        // Any schema other than 1 throws instead of returning a partial theme.
        Assert.Equal("Unbekanntes Theme-Format.", Assert.Throws<FormatException>(() => CompanyTheme.Parse("""{"schema":2}""")).Message);
    }

    [Fact]
    public void CompanyTheme_feed_needs_https_a_full_hash_and_a_sane_size()
    {
        // Builds a feed with a valid https pack, the full test hash and a size of 1000; each case
        // below changes one field.
        static string Feed(string pack = "https://example.org/theme.zip", string? sha = null, long size = 1000) =>
            $$"""{"version":4,"pack":"{{pack}}","sha256":"{{sha ?? Sha}}","size":{{size}}}""";
        Assert.Equal(new CompanyThemeFeed(4, "https://example.org/theme.zip", new string('a', 64), 1000), CompanyTheme.ParseFeed(Feed()));
        Assert.Null(CompanyTheme.ParseFeed(Feed(pack: "http://example.org/theme.zip")));
        Assert.Null(CompanyTheme.ParseFeed(Feed(sha: "abc")));
        // A size of 0 and a size one over MaxPackSize are both refused, so the limit itself is
        // still allowed.
        Assert.Null(CompanyTheme.ParseFeed(Feed(size: 0)));
        Assert.Null(CompanyTheme.ParseFeed(Feed(size: CompanyTheme.MaxPackSize + 1)));
    }
}
