/*
 * Runs the update service, company theme loading and license reading against a real HTTPS feed
 * server. The fixture picks a free port, starts the script with bash, waits until the port accepts
 * connections, and makes .NET trust the certificate the script generated. It then replaces the
 * global platform with one rooted in a temporary folder and writes a company file naming the
 * server as feed. The tests publish files with Serve and call the services. Dispose stops the
 * server, returns branding to a plain build, restores the earlier platform and removes the folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SlideBeam.App.Services;
using SlideBeam.Core.Updates;
using Xunit;

namespace SlideBeam.Tests;

/// <summary>
/// Runs stubs/feed-server.sh on a free 127.0.0.1 port over a temporary folder, trusts its certificate
/// through SSL_CERT_FILE, and makes this test run a company build whose feed is that server
/// (company/company.json beside the tests, data and cache in the temporary folder).
/// </summary>
public sealed class FeedServerFixture : IDisposable
{
    /// <summary>
    /// The temporary root holds www for the served files, certs, and the data and cache folders of
    /// the test platform.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("slidebeam-feed").FullName;
    public readonly string Url;
    private readonly Process _server;
    /// <summary>
    /// Captured when the field is initialised, before the constructor replaces Platform.Current, so
    /// Dispose can put it back.
    /// </summary>
    private readonly Platform _platform = Platform.Current;
    private static readonly string Company = Path.Combine(AppContext.BaseDirectory, "company");

    public FeedServerFixture()
    {
        // Binding to port 0 lets the OS pick a free port; the listener is stopped again so the
        // server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"https://127.0.0.1:{port}/";
        // The script gets the served folder and the port as arguments and the certificate folder
        // through FEED_CERT_DIR.
        var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(RepoRoot(), "stubs", "feed-server.sh"), Path.Combine(Root, "www"), port.ToString() })
            start.ArgumentList.Add(a);
        start.Environment["FEED_CERT_DIR"] = Path.Combine(Root, "certs");
        Directory.CreateDirectory(Path.Combine(Root, "www"));
        _server = Process.Start(start)!;
        // Drained so that openssl's messages (e.g. on the probing connections below) never fill the pipes.
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        // Polls every 100 ms until a TCP connect succeeds. The filter lets the SocketException
        // escape, and the fixture fail, once the server has exited or 20 seconds have passed.
        for (var wait = Stopwatch.StartNew(); ; Thread.Sleep(100))
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); break; }
            catch (SocketException) when (!_server.HasExited && wait.Elapsed < TimeSpan.FromSeconds(20)) { }
        }
        // .NET reads SSL_CERT_FILE natively when it first loads its trusted roots, so it is set in the
        // process environment itself (Environment.SetEnvironmentVariable would not reach it).
        setenv("SSL_CERT_FILE", Path.Combine(Root, "certs", "cert.pem"), 1);
        // The platform switch comes after the server is up and trusted. The company file with this
        // server as its feed is written before CompanyBranding.Initialize reads it.
        Platform.Current = new TestPlatform(Root);
        Directory.CreateDirectory(Company);
        File.WriteAllText(Path.Combine(Company, "company.json"), $$"""{ "id": "acme", "feed": "{{Url}}" }""");
        CompanyBranding.Initialize();
    }

    public void Serve(string path, byte[] data)
    {
        var file = Path.Combine(Root, "www", path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, data);
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, including anything the script started.
        _server.Kill(true);
        // Back to a plain build: first a company build without packs clears the theme, then none at all.
        foreach (var f in new[] { Path.Combine(Company, "theme.zip"), Path.Combine(Root, "data", "theme.zip") }) File.Delete(f);
        CompanyBranding.Initialize();
        Directory.Delete(Company, true);
        CompanyBranding.Initialize();
        Platform.Current = _platform;
        Directory.Delete(Root, true);
    }

    /// <summary>
    /// The libc setenv changes the native process environment, which ties this fixture to Unix-like
    /// systems.
    /// </summary>
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time; two levels up from the
    /// tests folder is the repository root that holds stubs.
    /// </summary>
    private static string RepoRoot([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    /// <summary>
    /// Puts data and cache under the fixture root and uses the entry SlideBeam with file key exe,
    /// matching the manifests built below. Opening URLs does nothing, and installing does nothing
    /// and returns null.
    /// </summary>
    private sealed class TestPlatform(string root) : DesktopPlatform
    {
        public override string Name => "Test";
        public override string DataDirectory => Path.Combine(root, "data");
        public override string CacheDirectory => Path.Combine(root, "cache");
        public override string UpdateEntry => "SlideBeam";
        public override string UpdateFileKey => "exe";
        public override void OpenUrl(string url) { }
        public override Task<string?> InstallUpdateAsync(string file) => Task.FromResult<string?>(null);
    }
}

/// <summary>
/// IClassFixture shares one server, platform and company file among all tests in this class.
/// </summary>
public sealed class UpdateTests(FeedServerFixture feed) : IClassFixture<FeedServerFixture>
{
    private static byte[] Json(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public async Task CheckAsyncRefusesAManifestSignedWithAnotherKey()
    {
        // The manifest content hardly matters here: it is signed with a fresh key, not the one
        // CheckAsync checks against, and the base64 signature is served beside it as
        // latest.json.sig.
        var manifest = Json($$"""{ "programs": { "SlideBeam": { "version": "99.0.0", "commit": "abcdef0", "files": { "exe": { "url": "{{feed.Url}}SlideBeam.exe", "sha256": "{{new string('a', 64)}}", "size": 10 } } } } }""");
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        feed.Serve("download/latest.json", manifest);
        feed.Serve("download/latest.json.sig", Json(Convert.ToBase64String(
            other.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))));

        // The update URL comes from the company feed: download/latest.json under the feed root.
        Assert.Equal(feed.Url + "download/latest.json", CompanyBranding.UpdateUrl);
        // A bad signature throws instead of quietly returning no offer.
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.CheckAsync(true));
        Assert.Equal("Die Signatur der Update-Liste ist ungültig – Update abgelehnt.", e.Message);
    }

    [Fact]
    public async Task DownloadAsyncReturnsOnlyAFileMatchingTheOffer()
    {
        // Random bytes, so the expected hash exists only for this run.
        var data = RandomNumberGenerator.GetBytes(300_000);
        feed.Serve("download/SlideBeam.exe", data);
        var sha = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        // Only the hash and size vary between calls; the URL always points at the served file.
        UpdateOffer Offer(string sha256, long size) => new("2.0.0", "abcdef0", "2.0.0", feed.Url + "download/SlideBeam.exe", sha256, size, null);
        var target = Path.Combine(Platform.Current.CacheDirectory, "SlideBeam.exe");

        // A wrong hash and a size one byte short each throw with the failing check named, and
        // neither leaves the target file in the cache.
        var wrongSha = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(Offer(new string('0', 64), data.Length), new Progress<double>(), TestContext.Current.CancellationToken));
        Assert.Contains("SHA-256", wrongSha.Message);
        var wrongSize = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(Offer(sha, data.Length - 1), new Progress<double>(), TestContext.Current.CancellationToken));
        Assert.Contains("Größe", wrongSize.Message);
        Assert.False(File.Exists(target));

        var reported = new List<double>();
        // SyncProgress reports on the calling thread, whereas Progress<T> posts to a captured
        // context, so every value is already in the list when the await returns.
        var file = await UpdateService.DownloadAsync(Offer(sha, data.Length), new SyncProgress(reported.Add), TestContext.Current.CancellationToken);
        Assert.Equal(target, file);
        Assert.Equal(data, File.ReadAllBytes(file));
        // The last report is 1, and no .part file is left in the cache after a successful
        // download.
        Assert.Equal(1, reported[^1]);
        Assert.Empty(Directory.GetFiles(Platform.Current.CacheDirectory, "*.part"));
    }

    [Fact]
    public async Task CompanyThemeFromTheFeedIsCachedAndWinsOnTheNextStart()
    {
        // The bundled pack beside the program is version 1.
        File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "company", "theme.zip"), Pack("acme", 1));
        // Initialize picks up the bundled pack just written beside the program.
        CompanyBranding.Initialize();
        Assert.Equal(1, CompanyBranding.Theme?.Version);

        // A valid pack for another company is not taken.
        Publish(Pack("other", 2));
        // A pack whose company id is not the configured acme is ignored: no version is returned
        // and nothing is cached.
        Assert.Null(await CompanyBranding.CheckForUpdateAsync(TestContext.Current.CancellationToken));
        var cache = Path.Combine(Platform.Current.DataDirectory, "theme.zip");
        Assert.False(File.Exists(cache));

        Publish(Pack("acme", 2));
        // The newer acme pack is downloaded, its version is returned and it is saved in the data
        // folder. The running theme stays at version 1 until the next Initialize, which then
        // prefers the cached version 2 and its company name.
        Assert.Equal(2, await CompanyBranding.CheckForUpdateAsync(TestContext.Current.CancellationToken));
        Assert.True(File.Exists(cache));
        Assert.Equal(1, CompanyBranding.Theme?.Version);
        CompanyBranding.Initialize();
        Assert.Equal(2, CompanyBranding.Theme?.Version);
        Assert.Equal("Acme 2", CompanyBranding.CompanyName);
    }

    private void Publish(byte[] pack)
    {
        feed.Serve("theme/pack.zip", pack);
        // The feed lists version 2 with the pack's upper-case hex SHA-256 and its exact length.
        feed.Serve("theme/theme.json", Json($$"""{ "version": 2, "pack": "{{feed.Url}}theme/pack.zip", "sha256": "{{Convert.ToHexString(SHA256.HashData(pack))}}", "size": {{pack.Length}} }"""));
    }

    private static byte[] Pack(string id, int version)
    {
        // The archive is disposed before ToArray because disposing writes the zip's central
        // directory; reading the stream earlier would give an incomplete zip.
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("theme.json").Open()))
            w.Write($$"""{ "schema": 1, "version": {{version}}, "company": { "id": "{{id}}", "name": "Acme {{version}}" }, "colors": { "AccentColor": "#3366CC" } }""");
        return ms.ToArray();
    }

    [Fact]
    public void LicenseIsNullWhenNoneIsStoredAndAnUnsignedOneIsInvalid()
    {
        // The fixture's data folder starts without a license file, so no license is found.
        Assert.Null(License.Current());
        var file = Path.Combine(Platform.Current.DataDirectory, "lizenz.json");
        Directory.CreateDirectory(Platform.Current.DataDirectory);
        // A license file with fields but no signature is still read, yet it is marked invalid with
        // an error about signing. The file is deleted afterwards so later tests see no license.
        File.WriteAllText(file, """{ "key": "ABCD-EFGH", "company": "Acme", "expires": "2999-12-31" }""");
        try
        {
            var lic = License.Current();
            Assert.False(lic?.Valid);
            Assert.Contains("signiert", lic!.Error);
        }
        finally { File.Delete(file); }
    }

    /// <summary>
    /// Calls the given action straight away on each report, with no thread switch.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
