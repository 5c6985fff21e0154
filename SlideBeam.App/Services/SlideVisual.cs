/*
 * Wraps one slide as a control sized to the presentation's slide dimensions, so export code can
 * lay it out and render it through SlideRenderer at any scale.
 */
using Avalonia.Controls;
using Avalonia.Media;
using SlideBeam.Core.Model;
using SlideBeam.App.Render;

namespace SlideBeam.App.Services;

/// <summary>Eine Folie als Steuerelement in Foliengröße (für den Export).</summary>
public sealed class SlideVisual : Control
{
    private readonly Presentation _p;
    private readonly Slide _s;

    public SlideVisual(Presentation p, Slide s)
    {
        _p = p;
        _s = s;
        Width = p.Width;
        Height = p.Height;
    }

    public override void Render(DrawingContext dc) => SlideRenderer.Render(dc, _p, _s);
}
