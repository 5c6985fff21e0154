using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SlideBeam.App;
using SlideBeam.Core.Model;
using Xunit;

namespace SlideBeam.Tests;

/// <summary>Drives the editor window as a user does: keys, mouse clicks on controls, ribbon tabs and menus.</summary>
static class Ui
{
    /// <summary>The editor window in the wide layout (or narrower, for the compact one).</summary>
    public static MainWindow Open(double width = 1400)
    {
        var w = new MainWindow { Width = width, Height = 880, WindowState = WindowState.Normal };
        w.Show();
        Dispatcher.UIThread.RunJobs();
        return w;
    }

    public static void Key(this Window w, Key k, RawInputModifiers m = RawInputModifiers.None)
    {
        w.KeyPress(k, m, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A left click in the middle of the control, after the pending layout (a dialog just shown has its place).</summary>
    public static void Click(this Window w, Control c)
    {
        Dispatcher.UIThread.RunJobs();
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Clicks the ribbon control with this tooltip.</summary>
    public static T Press<T>(this Window w, string tip) where T : Control
    {
        var b = w.GetVisualDescendants().OfType<T>().First(c => ToolTip.GetTip(c) as string == tip);
        w.Click(b);
        return b;
    }

    public static void Tab(this Window w, string name) =>
        w.Click(w.GetVisualDescendants().OfType<RadioButton>().First(r => r.Tag as string == name));

    /// <summary>Opens a ribbon menu button and clicks one of its items.</summary>
    public static void Menu(this Window w, string tip, string item)
    {
        var b = w.Press<Button>(tip);
        w.Click(((MenuFlyout)b.Flyout!).Items.OfType<MenuItem>().First(m => m.Header as string == item));
    }

    /// <summary>Opens the drop-down and clicks the entry.</summary>
    public static void Choose(this Window w, ComboBox box, string item)
    {
        w.Click(box);
        w.Click(w.GetVisualDescendants().OfType<ComboBoxItem>().First(i => i.Content as string == item));
    }

    /// <summary>Clicks the topmost button showing this text: a dialog button, a backstage or choice row.</summary>
    public static void Button(this Window w, string text) =>
        w.Click(w.GetVisualDescendants().OfType<Button>().Last(b => b.IsEffectivelyVisible &&
            (b.Content as string == text || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text))));

    /// <summary>A point on the new presentation's slide (1280 × 720 units, centred in the canvas at zoom 1) in window coordinates.</summary>
    public static Point At(this SlideCanvas c, double x, double y)
    {
        double s = c.EffectiveScale;
        var p = new Point((c.Bounds.Width - 1280 * s) / 2 + x * s, (c.Bounds.Height - 720 * s) / 2 + y * s);
        return c.TranslatePoint(p, TopLevel.GetTopLevel(c)!)!.Value;
    }

    public static Point Centre(this SlideCanvas c, Element e) => c.At(e.X + e.W / 2, e.Y + e.H / 2);

    /// <summary>Runs the dispatcher until the work started by a key or click (file I/O, rendering) is done.</summary>
    public static void Until(Func<bool> done, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "Zeitüberschreitung");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
    }
}
