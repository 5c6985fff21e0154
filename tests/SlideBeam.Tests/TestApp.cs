using Avalonia;
using Avalonia.Headless;
using SlideBeam.App;
using SlideBeam.App.Services;
using SlideBeam.Windows;
using Xunit;
using Xunit.v3;

[assembly: AvaloniaTestApplication(typeof(SlideBeam.Tests.TestApp))]
// Platform.Current, the settings and the company files beside the tests are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: SlideBeam.Tests.NoBackupFromEarlierTests]

namespace SlideBeam.Tests;

/// <summary>The program's own start (WindowsPlatform, SlideBeamApp.Configure) on the headless platform with Skia.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Platform.Current = new WindowsPlatform();
        // A fresh data folder (no backup to recover) and no update check against the real server.
        var data = Platform.Current.DataDirectory;
        // Only the portable folder beside the tests is emptied, never a profile folder.
        if (!data.StartsWith(AppContext.BaseDirectory)) throw new InvalidOperationException("Der Testordner ist nicht beschreibbar: " + data);
        Directory.Delete(data, true);
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "einstellungen.json"), "{\"CheckUpdatesOnStartup\": false}");
        return SlideBeamApp.Configure(AppBuilder.Configure<SlideBeamApp>())
            .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

/// <summary>
/// Windows that earlier tests left open with changes back up every minute; each test starts without
/// such a backup, so no recovery prompt covers its window.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class NoBackupFromEarlierTestsAttribute : BeforeAfterTestAttribute
{
    public override void Before(System.Reflection.MethodInfo methodUnderTest, IXunitTest test)
    {
        // Before the headless app starts, and under the update tests' own platform, there is no window.
        if (Platform.Current is not WindowsPlatform) return;
        foreach (var f in new[] { "wiederherstellen.pptx", "wiederherstellen.txt" })
            File.Delete(Path.Combine(Platform.Current.DataDirectory, f));
    }
}
