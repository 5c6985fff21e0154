using Avalonia;
using Avalonia.Headless;
using SlideBeam.App;
using SlideBeam.App.Services;
using SlideBeam.Windows;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(SlideBeam.Tests.TestApp))]
// Platform.Current, the settings and the company files beside the tests are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SlideBeam.Tests;

/// <summary>The program's own start (WindowsPlatform, SlideBeamApp.Configure) on the headless platform with Skia.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Platform.Current = new WindowsPlatform();
        // A fresh data folder (no backup to recover) and no update check against the real server.
        var data = Platform.Current.DataDirectory;
        Directory.Delete(data, true);
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "einstellungen.json"), "{\"CheckUpdatesOnStartup\": false}");
        return SlideBeamApp.Configure(AppBuilder.Configure<SlideBeamApp>())
            .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
