/*
 * Builds a color chooser in a flyout beneath a control and reports the choice through a callback.
 * From top to bottom it offers an optional button that reports null, one swatch per design color
 * that reports a theme key, and three rows of lighter or darker accents plus a row of fixed colors
 * that report ARGB values. Last comes a hex field that reports a hex string. Every choice goes
 * through one local Pick, which hides the flyout before calling back. Tint computes the shaded
 * accents and is public.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using SlideBeam.Core.Model;

namespace SlideBeam.App.Views;

/// <summary>
/// Einheitlicher Farb-Picker (PowerPoint-artig): Palette mit den Designfarben (als Designschlüssel
/// gespeichert, sie wandern bei Designwechsel automatisch mit), Tönungen der Akzente, darunter die
/// Standardfarben und eine freie Angabe.
/// </summary>
public static class ColorPicker
{
    /// <summary>
    /// Matches ThemeNames index by index. The first five entries are the non-accent keys, which the
    /// tint rows skip by position.
    /// </summary>
    private static readonly string[] ThemeKeys =
        ["bg", "bg2", "surface", "text", "text2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6"];

    private static readonly string[] ThemeNames =
        ["Hintergrund", "Hintergrund 2", "Fläche", "Text", "Text gedämpft", "Akzent 1", "Akzent 2", "Akzent 3", "Akzent 4", "Akzent 5", "Akzent 6"];

    public static void Show(Control target, DesignTheme theme, string? noneLabel, Action<ColorRef?> onPick, bool large = false)
    {
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, ShowMode = FlyoutShowMode.Standard };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(2), Spacing = 4, Width = large ? 320 : 286 };
        double size = large ? 28 : 22;

        // Hiding first means the flyout is already closed when the callback runs.
        void Pick(ColorRef? c) { flyout.Hide(); onPick(c); }

        // Without a label, this flyout offers no way to pick null.
        if (noneLabel != null)
        {
            var none = new Button
            {
                Content = noneLabel,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                MinHeight = large ? 40 : 30
            };
            none.Classes.Add("ghost");
            none.Click += (_, _) => Pick(null);
            panel.Children.Add(none);
        }

        panel.Children.Add(Caption("DESIGNFARBEN"));
        var themeWrap = new WrapPanel();
        // Each theme swatch shows the current design's color but reports ColorRef.Theme with the
        // key, so the stored choice follows a later design change.
        for (int i = 0; i < ThemeKeys.Length; i++)
            themeWrap.Children.Add(Swatch(theme.Color(ThemeKeys[i]), $"{ThemeNames[i]} (wandert mit dem Design)", size,
                ColorRef.Theme(ThemeKeys[i]), Pick));
        panel.Children.Add(themeWrap);

        // Tönungen je Akzent (PowerPoint-Effekt „dunkler/heller"): hell hellt auf, dunkel dunkelt ab.
        foreach (double t in new[] { 0.6, 0.3, -0.3 })
        {
            var wrap = new WrapPanel();
            // Skip(5) leaves accent1 to accent6, so each tint row holds six swatches.
            foreach (string key in ThemeKeys.Skip(5))
            {
                // Tinted colors are reported as fixed ARGB values, unlike the theme row, so they
                // stay the same after a design change.
                uint c = Tint(theme.Color(key), t);
                // The tooltip masks off alpha, so 0xFF1F6FEB reads as #1F6FEB.
                wrap.Children.Add(Swatch(c, $"#{c & 0xFFFFFF:X6}", size * 0.8, ColorRef.Argb(c), Pick));
            }
            panel.Children.Add(wrap);
        }

        panel.Children.Add(Caption("STANDARDFARBEN"));
        var stdWrap = new WrapPanel();
        foreach (uint c in Standard)
            stdWrap.Children.Add(Swatch(c, $"#{c & 0xFFFFFF:X6}", size, ColorRef.Argb(c), Pick));
        panel.Children.Add(stdWrap);

        panel.Children.Add(Caption("EIGENE FARBE"));
        var custom = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var hex = new TextBox { Watermark = "#RRGGBB", MinHeight = 32 };
        // Invalid input is ignored without feedback and the flyout stays open. Valid input is
        // reported as six uppercase hex digits without a leading '#'.
        void Apply()
        {
            string h = (hex.Text ?? "").Trim().TrimStart('#');
            // Three-digit shorthand doubles each character, so "f0a" becomes "ff00aa".
            if (h.Length == 3) h = string.Concat(h.Select(c => $"{c}{c}"));
            if (h.Length == 6 && uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out _))
                Pick(ColorRef.Hex(h.ToUpperInvariant()));
        }
        custom.Children.Add(hex);
        var ok = new Button { Content = "OK", Margin = new Avalonia.Thickness(6, 0, 0, 0) };
        ok.Classes.Add("ghost");
        ok.Click += (_, _) => Apply();
        // Enter in the field does the same as the OK button.
        hex.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) Apply(); };
        Grid.SetColumn(ok, 1);
        custom.Children.Add(ok);
        panel.Children.Add(custom);

        flyout.Content = panel;
        flyout.ShowAt(target);
    }

    private static TextBlock Caption(string text) => new TextBlock
    {
        Text = text,
        Classes = { "label" },
        Margin = new Avalonia.Thickness(2, 6, 0, 2)
    };

    private static Control Swatch(uint argb, string tip, double size, ColorRef value, Action<ColorRef?> pick)
    {
        // The thin semi-transparent grey border gives light swatches such as white a visible edge.
        var btn = new Button
        {
            Width = size, Height = size, Padding = new Avalonia.Thickness(0), Margin = new Avalonia.Thickness(1.5),
            CornerRadius = new Avalonia.CornerRadius(4),
            Background = new SolidColorBrush(Color.FromUInt32(argb)),
            BorderThickness = new Avalonia.Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x50, 0x80, 0x80, 0x80))
        };
        ToolTip.SetTip(btn, tip);
        btn.Click += (_, _) => pick(value);
        return btn;
    }

    /// <summary>t &gt; 0 hellt auf Richtung weiß, t &lt; 0 dunkelt Richtung schwarz.</summary>
    public static uint Tint(uint c, double t)
    {
        // For each channel, t >= 0 moves the value toward 255 by the fraction t, and t < 0 scales
        // it by 1 + t. For a channel value of 100, t = 0.6 gives 100 + 155 × 0.6 = 193, and t =
        // -0.3 gives 70. Clamping keeps values of t outside -1..1 in byte range.
        byte Ch(int shift)
        {
            double v = (c >> shift) & 0xFF;
            v = t >= 0 ? v + (255 - v) * t : v * (1 + t);
            return (byte)Math.Round(Math.Clamp(v, 0, 255));
        }
        // Alpha is always set to 0xFF, so any alpha in the input is dropped.
        return 0xFF000000u | (uint)Ch(16) << 16 | (uint)Ch(8) << 8 | Ch(0);
    }

    /// <summary>
    /// Fixed opaque ARGB colors for the standard row, in display order.
    /// </summary>
    private static readonly uint[] Standard =
    {
        0xFFFFFFFF, 0xFF000000, 0xFF7F7F7F, 0xFFC00000, 0xFFFF0000, 0xFFFFC000, 0xFFFFFF00, 0xFF92D050, 0xFF00B050, 0xFF00B0F0,
        0xFF0070C0, 0xFF7030A0, 0xFF00E5FF, 0xFF7C4DFF, 0xFFFF2BD6, 0xFF2BFFA3, 0xFFFFC24D, 0xFFFF4D6D, 0xFF1F6FEB, 0xFF0EA5A4,
        0xFFE8505B, 0xFFB5523B, 0xFF3D6B5E, 0xFFE7B75F
    };
}
