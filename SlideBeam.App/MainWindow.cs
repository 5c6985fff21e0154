using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SlideBeam.App.Services;

namespace SlideBeam.App;

/// <summary>
/// The editor window: hosts MainView, takes its title, closes on its quit request and asks
/// before unsaved changes are lost. Its size is kept in the settings.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly MainView _view;
    /// <summary>Set once the user has agreed to close; the next Closing passes.</summary>
    private bool _mayClose;

    public MainWindow()
    {
        var s = SlideBeamApp.Settings;
        var defaults = new AppSettings();
        // Sizes may be NaN or infinite in a hand-edited settings file.
        Width = double.IsFinite(s.WindowWidth) && s.WindowWidth >= 200 ? s.WindowWidth : defaults.WindowWidth;
        Height = double.IsFinite(s.WindowHeight) && s.WindowHeight >= 200 ? s.WindowHeight : defaults.WindowHeight;
        WindowState = s.WindowMaximized ? WindowState.Maximized : WindowState.Normal;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // MainView starts on a new, unsaved "Präsentation" and reports its title only on the
        // next change.
        Title = "Präsentation – SlideBeam";
        Bind(BackgroundProperty, this.GetResourceObservable("Bg0"));

        _view = new MainView(SlideBeamApp.StartupFile);
        _view.TitleChanged += (_, title) => Title = title;
        // MainView has asked about unsaved changes before it requests quitting.
        _view.QuitRequested += (_, _) => { _mayClose = true; Close(); };
        // Shortcuts go first, before text boxes and the canvas see the keys.
        AddHandler(KeyDownEvent, _view.OnPreviewKeyDown, RoutingStrategies.Tunnel);
        BackRequested += _view.OnBackRequested;
        Content = _view;
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel) return;
        if (!_mayClose)
        {
            e.Cancel = true;
            // "Abbrechen" keeps the window open.
            if (!await _view.ConfirmDiscardAsync()) return;
            _mayClose = true;
            // Closing again from inside Closing is not allowed, so it waits for the dispatcher.
            Dispatcher.UIThread.Post(Close);
            return;
        }
        var s = SlideBeamApp.Settings;
        s.WindowMaximized = WindowState == WindowState.Maximized;
        // A maximised or full-screen window keeps the size it had before.
        if (WindowState == WindowState.Normal) (s.WindowWidth, s.WindowHeight) = (ClientSize.Width, ClientSize.Height);
        s.Save();
    }
}
