/*
 * Carries init-only render settings: a placeholder flag, an optional string, and an optional
 * per-Element ElementState callback.
 */
using SlideBeam.Core.Model;

namespace SlideBeam.App.Render
{
    public sealed class SlideRenderOptions
    {
        public bool ShowPlaceholders { get; init; }
        public string? SkipText { get; init; }
        public Func<Element, ElementState?>? State { get; init; }
    }
}
