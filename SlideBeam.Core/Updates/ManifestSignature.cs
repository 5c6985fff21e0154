/*
 * Downloads an update manifest and its detached signature over HTTP, and accepts the manifest only
 * when an ECDSA P-256 signature over SHA-256, DER-encoded and Base64-wrapped, verifies against the
 * embedded public key. FetchVerifiedAsync reads the manifest first and then the same URL with
 * ".sig" appended, both through GetBytesAsync. Verify reports malformed signatures or keys as
 * false instead of throwing. FetchVerifiedAsync turns a failed signature download or a failed
 * check into InvalidDataException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SlideBeam.Core.Updates;

/// <summary>
/// Verifies the ECDSA-P256 signature (SHA-256, DER-encoded, Base64) of a latest.json
/// against a compile-time-pinned public key.
/// </summary>
public static class ManifestSignature
{
    /// <summary>Public key (SPKI DER, Base64).</summary>
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPJYvDVCkzCIrQR1gN7REYnqaNv8k\n" +
        "RwmFj/dQOAxkL28J4bBgIUfW/ArIh96Tz6eI7PdjQnpWec8yz4Vi6XSopw==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>Verifies strict base64 of a fetched signature over the manifest bytes.</summary>
    public static bool Verify(ReadOnlySpan<byte> manifest, string signatureBase64,
                              string publicKeyPem = PublicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64)) return false;
        byte[] sig;
        try { sig = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { return false; }
        // A minimal DER signature (two one-byte integers) is 8 bytes, so shorter input is rejected
        // before any key work; 80 sits above the largest P-256 DER encoding.
        if (sig.Length < 8 || sig.Length > 80) return false;
        using var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportFromPem(publicKeyPem.AsSpan());
            // Refuses a caller-supplied PEM whose key is not 256 bits, so the optional parameter
            // cannot weaken the curve.
            if (ecdsa.KeySize != 256) return false;
            // Rfc3279DerSequence expects the DER SEQUENCE form, so a raw r||s signature fails
            // here.
            return ecdsa.VerifyData(manifest, sig, HashAlgorithmName.SHA256,
                                    DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Fetches latest.json, fetches latest.json.sig,
    /// verifies, then hands the manifest text to the caller.</summary>
    public static async Task<string> FetchVerifiedAsync(HttpClient http, string url,
                                                        CancellationToken ct = default)
    {
        byte[] manifest = await GetBytesAsync(http, url, ct).ConfigureAwait(false);
        string sigB64;
        try
        {
            // Base64 is pure ASCII; Verify trims surrounding whitespace such as a trailing
            // newline.
            sigB64 = Encoding.ASCII.GetString(await GetBytesAsync(http, url + ".sig", ct)
                .ConfigureAwait(false));
        }
        catch (HttpRequestException e)
        {
            throw new InvalidDataException("Die Update-Liste ist nicht signiert – Update abgelehnt.", e);
        }
        if (!Verify(manifest, sigB64, PublicKeyPem))
            throw new InvalidDataException("Die Signatur der Update-Liste ist ungültig – Update abgelehnt.");
        // Decodes the exact bytes that were verified, so the caller parses only signed content.
        return Encoding.UTF8.GetString(manifest);
    }

    /// <summary>Fetches an 8 MB-capped payload, bypassing caches.</summary>
    private static async Task<byte[]> GetBytesAsync(HttpClient http, string url,
                                                    CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // NoCache asks caches along the way to revalidate with the server before answering.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true,
        };
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        long? length = response.Content.Headers.ContentLength;
        // A missing Content-Length makes the lifted comparison false, so such responses are read
        // in full.
        if (length > 8L * 1024 * 1024)
            throw new InvalidDataException("Update-Liste zu groß.");
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }
}
