using Avalonia.Controls;

namespace Peldevio.Ui;

/// <summary>Der Tooltip der Werkzeuge, an einer Stelle gesetzt.</summary>
public static class PeldevioToolTip
{
    public static void Set(Control c, string tip) => ToolTip.SetTip(c, tip);
}
