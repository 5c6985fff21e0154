/*
 * Windows entry point that installs the Windows platform, removes leftover update copies, and then
 * runs the Avalonia desktop lifetime with the given arguments.
 */
using Avalonia;
using SlideBeam.App;

namespace SlideBeam.Windows
{
    internal static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Picks the first argument that is not a switch and names an existing file, or null if
            // there is none.
            SlideBeamApp.StartupFile = args.FirstOrDefault(a => !a.StartsWith('-') && File.Exists(a));
            SlideBeam.App.Services.Platform.Current = new WindowsPlatform();
            WindowsPlatform.CleanupOldVersions();
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
            => SlideBeamApp.Configure(AppBuilder.Configure<SlideBeamApp>().UsePlatformDetect())
                .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);
    }
}
