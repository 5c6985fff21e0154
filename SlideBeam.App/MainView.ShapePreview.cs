/*
 * Draws a small preview of a shape kind in the current accent colour: line and arrow kinds as one
 * stroke, every other kind as a built geometry that is filled and outlined.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using SkiaSharp;
using SlideBeam.App.Render;
using SlideBeam.App.Services;
using SlideBeam.App.Views;
using SlideBeam.Core;
using SlideBeam.Core.Model;
using static Peldevio.Ui.UiKit;

namespace SlideBeam.App;

public sealed partial class MainView : UserControl
{
    private sealed partial record ThumbItem;

    private sealed class ShapePreview : Control
    {
        public ShapeKind Kind { get; init; }
        public override void Render(DrawingContext dc)
        {
            // The accent is read on every render, so a palette change shows up on the next redraw
            // without rebuilding the control.
            var ac = Palette.Current.Accent;
            // Miter joins keep the outline's corners sharp rather than rounded.
            var pen = new Pen(new SolidColorBrush(ac), 1.4, lineJoin: PenLineJoin.Miter);
            if (Kind is ShapeKind.Line or ShapeKind.Arrow)
            {
                // Both line kinds preview as one diagonal from bottom-left to top-right; the
                // 2-pixel inset keeps the 1.4-wide stroke inside the control's bounds.
                dc.DrawLine(pen, new Point(2, Bounds.Height - 2), new Point(Bounds.Width - 2, 2));
                return;
            }
            // The geometry is built to the control's full width and height, so it scales with
            // whatever size the layout gives the preview.
            var geo = ShapeGeometry.Build(Kind, Bounds.Width, Bounds.Height, 0.12);
            // The fill and the outline both come from the same accent, with the fill passed
            // through Palette.WithAlpha at 64.
            dc.DrawGeometry(new SolidColorBrush(Palette.WithAlpha(ac, 64)), pen, geo);
        }
    }
}
