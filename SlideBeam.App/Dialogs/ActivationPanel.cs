using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SlideBeam.App.Services;

namespace SlideBeam.App.Dialogs;

/// <summary>
/// Aktivierung der Lizenz über dem (noch inaktiven) Editor: Produkt, Grund, Schlüsselfeld und
/// „Aktivieren“. Activated is raised only when the licence server accepts the key.
/// </summary>
public sealed class ActivationPanel : UserControl
{
    public event EventHandler? Activated;

    public ActivationPanel(string product, string error)
    {
        var key = new TextBox { PlaceholderText = "Lizenzschlüssel", Width = 320 };
        var status = new TextBlock { Text = error, TextWrapping = TextWrapping.Wrap, Classes = { "dim" } };
        var activate = new Button { Content = "Aktivieren", Classes = { "primary" }, HorizontalAlignment = HorizontalAlignment.Right };
        activate.Click += async (_, _) =>
        {
            activate.IsEnabled = false;
            status.Text = "Lizenzserver wird gefragt …";
            var refusal = await LicenseServer.ActivateAsync(product, key.Text ?? "");
            activate.IsEnabled = true;
            status.Text = refusal ?? "";
            if (refusal is null) Activated?.Invoke(this, EventArgs.Empty);
        };

        var body = new StackPanel { Spacing = 12, Width = 360 };
        body.Children.Add(new TextBlock { Text = product + " aktivieren", Classes = { "h1" } });
        body.Children.Add(status);
        body.Children.Add(key);
        body.Children.Add(activate);
        var card = new Border
        {
            Child = body, Padding = new Thickness(24), Classes = { "card" },
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        // The panel covers the whole editor so nothing behind it can be used before activation.
        var cover = new Panel { Children = { card } };
        cover.Bind(Panel.BackgroundProperty, cover.GetResourceObservable("Bg0"));
        Content = cover;
    }
}
