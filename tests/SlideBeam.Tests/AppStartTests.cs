/*
 * Starts the real main window on the headless Avalonia platform and drives it with simulated keys,
 * tab and button clicks and combo-box choices. The tests check the title, the unsaved-changes
 * prompt, theme colours and window size kept in the settings. Settings and theme are shared static
 * state, so tests that change them put them back. The plain [Fact] tests need no window: they
 * check that a legacy data folder is taken over, which link kinds may be opened, and how numbers
 * with a comma are read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Peldevio.Ui;
using SlideBeam.App;
using SlideBeam.App.Services;
using SlideBeam.App.Views;
using SlideBeam.Windows;
using Xunit;

namespace SlideBeam.Tests;

/// <summary>
/// The start as the program does it: the shared headless app sets Platform.Current to the
/// WindowsPlatform and is built with SlideBeamApp.Configure; each test opens the main window.
/// </summary>
public sealed class AppStartTests
{
    [AvaloniaFact]
    public void Start_ShowsTheEditorOnATitleSlide_ShortcutsWork_AndClosingAsksAboutChanges()
    {
        var window = Ui.Open();
        Assert.IsType<MainView>(window.Content);
        Assert.Equal("Präsentation – SlideBeam", window.Title);
        // A new presentation starts with exactly one thumbnail, whose slide uses the layout
        // "titel".
        Assert.Equal("titel", Assert.Single(window.GetVisualDescendants().OfType<SlideThumb>()).Slide?.Layout);

        // Strg+M reaches MainView's shortcuts; the new slide marks the title as changed.
        window.KeyPress(Key.M, RawInputModifiers.Control, PhysicalKey.M, "m");
        // Runs queued dispatcher work so the key's effects are applied before the title is
        // checked.
        Dispatcher.UIThread.RunJobs();
        // The leading "●" marks unsaved changes in the title.
        Assert.Equal("● Präsentation – SlideBeam", window.Title);

        // The first close is answered with "Abbrechen", so the window stays open; the second is
        // answered with "Nicht speichern" and closes it.
        window.Close();
        Dispatcher.UIThread.RunJobs();
        window.Button("Abbrechen");
        Assert.True(window.IsVisible);
        window.Close();
        Dispatcher.UIThread.RunJobs();
        window.Button("Nicht speichern");
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public void Settings_ThemeDunkel_RepublishesTheColours()
    {
        var window = Ui.Open();
        var view = (MainView)window.Content!;
        try
        {
            // The default theme paints the view with the Neon palette's background.
            Assert.Equal(Palette.Neon.Bg0, ((ISolidColorBrush)view.Background!).Color);
            window.Tab("Datei");
            window.Button("Einstellungen");
            // The theme picker is taken to be the last combo box in the settings view.
            window.Choose(window.GetVisualDescendants().OfType<ComboBox>().Last(), "Dunkel (schlicht)");
            window.Button("Übernehmen");
            Assert.Equal("Dark", SlideBeamApp.EffectiveTheme);
            Assert.Equal(Palette.Dark.Bg0, ((ISolidColorBrush)view.Background!).Color);
        }
        finally
        {
            // Restores the default theme even when an assertion fails, so later tests do not
            // inherit the dark colours.
            SlideBeamApp.Settings.Theme = "";
            SlideBeamApp.ApplyTheme();
            window.Close();
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public void Window_TakesItsSizeFromTheSettings_AndSavesItOnClose()
    {
        // A width that cannot be used (NaN in a hand-edited file) falls back to the default.
        SlideBeamApp.Settings.WindowWidth = double.NaN;
        SlideBeamApp.Settings.WindowHeight = 700;
        // Not Ui.Open: that sets the size this test reads from the settings.
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The unusable width falls back to 1400 while the valid height of 700 is kept.
        Assert.Equal(new Size(1400, 700), window.ClientSize);
        // The changed width must be written on close; Load reads the file back with the height
        // kept and not maximized.
        window.Width = 1000;
        window.Close();
        Dispatcher.UIThread.RunJobs();
        var saved = AppSettings.Load();
        Assert.Equal((1000d, 700d, false), (saved.WindowWidth, saved.WindowHeight, saved.WindowMaximized));
    }

    [Fact]
    public void LegacyData_MovesTheOldFolder_AndKeepsAnExistingNewOne()
    {
        // Works in a fresh temporary folder so the user's real data is never touched.
        var root = Directory.CreateTempSubdirectory("slidebeam-legacy").FullName;
        string old = Path.Combine(root, "PeldevioShow"), current = Path.Combine(root, "SlideBeam");
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "einstellungen.json"), "{}");
        // The first call moves the old folder's content, returns the new path and removes the old
        // folder.
        Assert.Equal(current, LegacyData.Adopt(old, current));
        Assert.True(File.Exists(Path.Combine(current, "einstellungen.json")));
        Assert.False(Directory.Exists(old));

        // When the new folder already exists, a recreated old folder is left untouched and the new
        // path is still returned.
        Directory.CreateDirectory(old);
        Assert.Equal(current, LegacyData.Adopt(old, current));
        Assert.True(Directory.Exists(old));
        Directory.Delete(root, true);
    }

    [Fact]
    public void Links_OpenOnlyWebPagesMailAndExistingFolders()
    {
        // Web and mail links and existing folders are allowed; a file URI, here the test assembly
        // itself, and a javascript: link are refused.
        Assert.True(WindowsPlatform.IsSafeToOpen("https://example.org/x"));
        Assert.True(WindowsPlatform.IsSafeToOpen("mailto:info@example.org"));
        Assert.True(WindowsPlatform.IsSafeToOpen(new Uri(Path.GetTempPath()).AbsoluteUri));
        Assert.False(WindowsPlatform.IsSafeToOpen(new Uri(typeof(AppStartTests).Assembly.Location).AbsoluteUri));
        Assert.False(WindowsPlatform.IsSafeToOpen("javascript:alert(1)"));
    }

    [Fact]
    public void ParseNumber_ReadsGermanNumbers_AndRefusesText()
    {
        // A comma is read as the decimal separator; text that is no number gives null.
        Assert.Equal(12.5, InputParser.ParseNumber("12,5"));
        Assert.Null(InputParser.ParseNumber("abc"));
    }
}
