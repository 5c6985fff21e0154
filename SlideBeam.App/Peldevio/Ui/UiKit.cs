using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Peldevio.Ui;

/// <summary>
/// Bausteine der Oberfläche, im Code gebaut. Das Aussehen kommt aus den Stilklassen
/// (tool, ghost, primary, dim …) und den Farbressourcen der Palette.
/// </summary>
public static class UiKit
{
    /// <summary>Fügt eine Stilklasse hinzu und gibt das Element zurück.</summary>
    public static T Class<T>(this T element, string cls) where T : StyledElement
    {
        element.Classes.Add(cls);
        return element;
    }

    public static Control Icon(MaterialIconKind icon, double size) =>
        new MaterialIcon { Kind = icon, Width = size, Height = size };

    /// <summary>Symbol mit Beschriftung daneben; ohne Beschriftung nur das Symbol. small setzt die
    /// Beschriftung klein wie im Menüband.</summary>
    public static Control IconLabel(MaterialIconKind icon, string? label, double size = 16, bool small = true)
    {
        if (label is null) return Icon(icon, size);
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = small ? 5 : 8 };
        panel.Children.Add(Icon(icon, size));
        panel.Children.Add(new TextBlock { Text = label, FontSize = small ? 12.5 : 14, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>Symbolknopf mit Tooltip und wahlweise Beschriftung (null = nur Symbol).</summary>
    public static Button Tool(MaterialIconKind icon, string tip, Action click, string? label = null) =>
        Wire(new Button(), icon, tip, click, label);

    /// <summary>Wie Tool, aber an/aus; IsChecked setzt der Aufrufer.</summary>
    public static ToggleButton Toggle(MaterialIconKind icon, string tip, Action click, string? label = null) =>
        Wire(new ToggleButton(), icon, tip, click, label);

    private static T Wire<T>(T b, MaterialIconKind icon, string tip, Action click, string? label) where T : Button
    {
        b.Content = IconLabel(icon, label);
        b.Classes.Add("tool");
        PeldevioToolTip.Set(b, tip);
        b.Click += (_, _) => click();
        return b;
    }

    public static Button Ghost(string text, Action click) => TextButton(text, click, "ghost");

    public static Button Primary(string text, Action click) => TextButton(text, click, "primary");

    private static Button TextButton(string text, Action click, string cls)
    {
        var b = new Button { Content = text }.Class(cls);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Dünner senkrechter Trenner zwischen Gruppen.</summary>
    public static Control VSep()
    {
        var line = new Border { Width = 1, Margin = new Thickness(6, 6) };
        line.Bind(Border.BackgroundProperty, line.GetResourceObservable("Line"));
        return line;
    }

    /// <summary>Waagerecht scrollende Leiste (das Menüband auf schmalen Fenstern).</summary>
    public static Control HScroll(Control content) => new ScrollViewer
    {
        Content = content,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
    };

    /// <summary>Befehlszeile der Backstage und der Auswahllisten: Symbol, Titel, darunter gedämpft der Untertitel.</summary>
    public static Control Row(MaterialIconKind icon, string title, string? subtitle, Action click)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14 });
        if (subtitle is not null)
            text.Children.Add(new TextBlock { Text = subtitle, FontSize = 12, Classes = { "dim" }, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
        var face = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        face.Children.Add(Icon(icon, 22));
        face.Children.Add(text);
        var b = new Button
        {
            Content = face, Padding = new Thickness(12, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left
        }.Class("tool");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Beschriftung über einem Feld.</summary>
    public static Control LabeledField(string label, Control control)
    {
        var panel = new StackPanel { Spacing = 3 };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Classes = { "dim" } });
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>Setzt das Steuerelement in eine Zelle des umgebenden Grids.</summary>
    public static Control Place(Control c, int row, int column)
    {
        Grid.SetRow(c, row);
        Grid.SetColumn(c, column);
        return c;
    }
}
