/*
 * Supplies Windows-specific paths, link opening and self-update to the shared desktop platform.
 * The data folder is chosen once, on first access: a folder beside the executable if it can be
 * written to, otherwise one under the roaming application data. An update renames the running
 * executable aside, moves the downloaded file into its place and restarts it. The renamed copy is
 * deleted by CleanupOldVersions on a later start. InstallUpdateAsync returns a user-facing message
 * when the update cannot finish normally.
 */
using System.Diagnostics;
using SlideBeam.App.Services;

namespace SlideBeam.Windows
{
    internal sealed class WindowsPlatform : DesktopPlatform
    {
        public override string Name => "Windows";
        private static readonly Lazy<string> Root = new(() =>
        {
            string portable = LegacyData.Adopt(Path.Combine(AppContext.BaseDirectory, "PeldevioShow-Daten"),
                                               Path.Combine(AppContext.BaseDirectory, "SlideBeam-Daten"));
            try
            {
                // Writing and deleting a probe file tests whether the folder is writable, and any
                // exception, such as from a read-only install folder, switches to the per-user
                // folder.
                Directory.CreateDirectory(portable);
                string probe = Path.Combine(portable, ".schreibtest");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return portable;
            }
            catch
            {
                string fallback = LegacyData.Adopt(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PeldevioShow"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SlideBeam"));
                Directory.CreateDirectory(fallback);
                return fallback;
            }
        });
        public override string DataDirectory => Root.Value;
        public override string CacheDirectory => Path.Combine(Path.GetTempPath(), "SlideBeam");
        public override string UpdateEntry => "SlideBeam";
        public override string UpdateFileKey => "exe";

        public override void OpenUrl(string url)
        {
            // Only links that pass this check reach the shell, and launch errors are ignored.
            if (!IsSafeToOpen(url)) return;
            try
            {
                using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        internal static bool IsSafeToOpen(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            // Web links are accepted only with a non-empty host.
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) return !string.IsNullOrEmpty(uri.Host);
            if (uri.Scheme == Uri.UriSchemeMailto) return true;
            // File URIs must be local rather than UNC and must name an existing directory, so a
            // link to a document or program file returns false.
            return uri.IsFile && !uri.IsUnc && Directory.Exists(uri.LocalPath);
        }

        public override Task<string?> InstallUpdateAsync(string file)
        {
            var current = Environment.ProcessPath;
            if (current is null || !File.Exists(current))
                return Task.FromResult<string?>("Die laufende Programmdatei wurde nicht gefunden. Bitte die neue Version von der Download-Seite laden.");
            // The local-time suffix keeps each renamed copy distinct and matches the .old-*
            // pattern that CleanupOldVersions deletes.
            var oldPath = $"{current}.old-{DateTime.Now:yyyyMMddHHmmss}";
            // A PeldevioShow.exe is installed as SlideBeam.exe beside it. Its old copy is still matched
            // by the PeldevioShow pattern at cleanup.
            var targetName = Path.GetFileName(current).Equals("PeldevioShow.exe", StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(Path.GetDirectoryName(current)!, "SlideBeam.exe")
                : current;
            try
            {
                // The running file is moved aside first to free its name. If moving the new file
                // in fails, the old one is moved back and the error is rethrown.
                File.Move(current, oldPath);
                try { File.Move(file, targetName); }
                catch { File.Move(oldPath, current); throw; }
            }
            catch (UnauthorizedAccessException)
            {
                return Task.FromResult<string?>("SlideBeam darf seine Programmdatei hier nicht ersetzen (z. B. unter „C:\\Programme“). Bitte die neue Version von https://www.slidebeam.example/download laden.");
            }
            try
            {
                // By the time this runs, the files are already swapped. So if starting the new
                // executable fails, the message says the update takes effect on the next launch.
                Process.Start(new ProcessStartInfo(targetName) { UseShellExecute = false,
                                                                 WorkingDirectory = Path.GetDirectoryName(targetName) })?.Dispose();
                Environment.Exit(0);
            }
            catch
            {
                return Task.FromResult<string?>("Das Update ist installiert und gilt ab dem nächsten Start.");
            }
            return Task.FromResult<string?>(null);
        }

        /// Entfernt bei jedem Start Reste früherer Updates (Windows konnte die laufende exe erst danach löschen).
        public static void CleanupOldVersions()
        {
            try
            {
                var current = Environment.ProcessPath;
                if (current is null) return;
                var dir = Path.GetDirectoryName(current)!;
                // Also matches PeldevioShow copies whatever the current name. A copy that cannot be
                // deleted stays until a later start.
                foreach (var leftover in Directory.EnumerateFiles(dir, Path.GetFileName(current) + ".old-*")
                         .Concat(Directory.EnumerateFiles(dir, "PeldevioShow.exe.old-*")))
                {
                    // Each deletion is tried separately, so one locked copy does not stop the
                    // rest.
                    try { File.Delete(leftover); } catch { }
                }
            }
            catch { }
        }
    }
}
