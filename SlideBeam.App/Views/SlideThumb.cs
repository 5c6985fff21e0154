/*
 * Draws a non-interactive preview of one slide, shrunk to the control's width. Layout keeps the
 * slide's aspect ratio, and Render clips to rounded corners and scales slide units down before
 * calling SlideRenderer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using SlideBeam.Core.Model;
using SlideBeam.App.Render;

namespace SlideBeam.App.Views;

/// <summary>Verkleinerte Folienvorschau ohne Interaktion (für die Slide-Leiste).</summary>
public sealed class SlideThumb : Control
{
    public SlideBeam.Core.Model.Presentation? Presentation { get; set; }
    public Slide? Slide { get; set; }
    public DesignTheme? ThemeOverride { get; set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Presentation is null) return default;
        // With unbounded width, as in a scrolling list, the width falls back to 160 and the height
        // follows the aspect ratio, so a 960×540 slide gives 160×90.
        var w = double.IsInfinity(availableSize.Width) ? 160 : availableSize.Width;
        return new Size(w, w * Presentation.Height / Presentation.Width);
    }

    public override void Render(DrawingContext dc)
    {
        if (Presentation is not { } p || Slide is not { } s) return;
        var scale = Bounds.Width / p.Width;
        var pres = p;
        // A theme override draws the slide against a bare presentation carrying only the size and
        // the override theme, leaving the real presentation untouched.
        if (ThemeOverride is not null)
            pres = new Presentation { Width = p.Width, Height = p.Height, Theme = ThemeOverride };
        using (dc.PushClip(new RoundedRect(new Rect(Bounds.Size), 4)))
        using (dc.PushTransform(Matrix.CreateScale(scale, scale)))
            SlideRenderer.Render(dc, pres, s);
    }
}
