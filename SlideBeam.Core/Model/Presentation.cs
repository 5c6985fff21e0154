/*
 * Holds a deck's size, theme and slides. Each Slide holds its elements plus background, notes,
 * visibility, transition and auto-advance settings. Clone copies the theme, slides and elements
 * but keeps every Id. Duplicate clones a slide and then assigns new ids.
 */
namespace SlideBeam.Core.Model;

/// <summary>One deck. Units are abstract "slide units"; width/height in those
/// units define the aspect ratio.</summary>
public sealed class Presentation {
    public double Width { get; set; } = 1280;
    public double Height { get; set; } = 720;
    public DesignTheme Theme { get; set; } = DesignTheme.Neon();
    public List<Slide> Slides { get; set; } = new();
    public string Title { get; set; } = "";
    public string Author { get; set; } = "";

    public Presentation Clone() {
        var p = (Presentation)MemberwiseClone();
        p.Theme = Theme.Clone();
        p.Slides = Slides.Select(s => s.Clone()).ToList();
        return p;
    }

    /// <summary>
    /// 1280/720 ≈ 1.78 counts as wide; 960/720 ≈ 1.33 does not.
    /// </summary>
    public bool IsWide => Width / Height > 1.5;
}

public sealed class Slide {
    public string Id { get; set; } = NewId();
    public List<Element> Elements { get; set; } = new();
    public Background? Background { get; set; }
    public string Notes { get; set; } = "";
    public bool Hidden { get; set; }
    public TransitionKind Transition { get; set; }
    public double TransitionSeconds { get; set; } = 0.5;
    /// <summary>Auto-advance delay in seconds (0 = off), used when presenting.</summary>
    public double AdvanceAfter { get; set; }
    /// <summary>The layout this slide was created from.</summary>
    public string Layout { get; set; } = "";

    public static string NewId() => Guid.NewGuid().ToString("N")[..10];

    public Slide Clone() {
        var s = (Slide)MemberwiseClone();
        // A null background stays null. Otherwise the copy gets its own Background, so changing it
        // leaves the original slide untouched.
        s.Background = Background?.Clone();
        s.Elements = Elements.Select(e => e.Clone()).ToList();
        return s;
    }

    /// <summary>
    /// Gives the slide and each copied element fresh ids, so the copy can sit in the same deck
    /// without id clashes.
    /// </summary>
    public Slide Duplicate() {
        var s = Clone();
        s.Id = NewId();
        foreach (var e in s.Elements) e.Id = Element.NewId();
        return s;
    }
}
