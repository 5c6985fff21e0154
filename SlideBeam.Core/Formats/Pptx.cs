using System.Linq;

namespace SlideBeam.Core.Formats;

// =========================================================================
// .pptx — Office Open XML helpers.
//
// EMU is the unit: 914400 EMU per inch. The renderer's DIP unit is 1/96 inch,
// so one DIP is 9525 EMU.
// =========================================================================

internal static class Pptx
{
    /// <summary>
    /// A is the DrawingML namespace for a: elements, P is PresentationML for p: elements, and R is
    /// used for relationship-id attributes such as r:id.
    /// </summary>
    public static readonly System.Xml.Linq.XNamespace        A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    public static readonly System.Xml.Linq.XNamespace        P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    public static readonly System.Xml.Linq.XNamespace        R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// 914400 EMU per inch divided by 96 DIP per inch gives 9525.
    /// </summary>
    public const double                                      EmuPerDip = 9525.0;

    // EMU ↔ DIP, rounded — the layout pass works in sub-pixel floats but EMU
    // is integer, so the round trip introduces at most 1/9525 of a DIP error
    // which is well under any visible threshold.
    public static long   Emu(double dip) => (long)System.Math.Round(dip * EmuPerDip);
    /// <summary>
    /// Not rounded, so Dip(Emu(x)) can differ from x by up to half an EMU. For example, 9525 gives
    /// 1.0 and 914400 gives 96.0.
    /// </summary>
    public static double Dip(long  emu)  => emu / EmuPerDip;

    /// <summary>
    /// Math.Round rounds halves to even by default, so 2.5 gives "2" and 3.5 gives "4". The
    /// invariant culture keeps the text free of group separators and locale-specific signs.
    /// </summary>
    public static string I(double v) => ((long)System.Math.Round(v)).ToString(System.Globalization.CultureInfo.InvariantCulture);

    // Preset geometry names we round-trip — anything missing here degrades to
    // "rect" on export, so Prst/Kind must stay in exact 1:1 agreement.
    public static readonly (SlideBeam.Core.Model.ShapeKind Kind, string Prst)[] Shapes =
    [
        (SlideBeam.Core.Model.ShapeKind.Rect,       "rect"),
        (SlideBeam.Core.Model.ShapeKind.RoundRect,  "roundRect"),
        (SlideBeam.Core.Model.ShapeKind.Ellipse,    "ellipse"),
        (SlideBeam.Core.Model.ShapeKind.Triangle,   "triangle"),
        (SlideBeam.Core.Model.ShapeKind.RightTriangle,"rtTriangle"),
        (SlideBeam.Core.Model.ShapeKind.Diamond,    "diamond"),
        (SlideBeam.Core.Model.ShapeKind.Pentagon,   "pentagon"),
        (SlideBeam.Core.Model.ShapeKind.Hexagon,    "hexagon"),
        (SlideBeam.Core.Model.ShapeKind.Octagon,    "octagon"),
        (SlideBeam.Core.Model.ShapeKind.Star5,      "star5"),
        (SlideBeam.Core.Model.ShapeKind.Star8,      "star8"),
        (SlideBeam.Core.Model.ShapeKind.ArrowRight, "rightArrow"),
        (SlideBeam.Core.Model.ShapeKind.ArrowLeft,  "leftArrow"),
        (SlideBeam.Core.Model.ShapeKind.ArrowUp,    "upArrow"),
        (SlideBeam.Core.Model.ShapeKind.ArrowDown,  "downArrow"),
        (SlideBeam.Core.Model.ShapeKind.Chevron,    "chevron"),
        (SlideBeam.Core.Model.ShapeKind.Parallelogram,"parallelogram"),
        (SlideBeam.Core.Model.ShapeKind.Trapezoid,  "trapezoid"),
        (SlideBeam.Core.Model.ShapeKind.Heart,      "heart"),
        (SlideBeam.Core.Model.ShapeKind.Cloud,      "cloud"),
        (SlideBeam.Core.Model.ShapeKind.Callout,    "wedgeRoundRectCallout"),
        (SlideBeam.Core.Model.ShapeKind.Plus,       "plus"),
        (SlideBeam.Core.Model.ShapeKind.Line,       "line"),
        (SlideBeam.Core.Model.ShapeKind.Arrow,      "straightConnector1"),
    ];

    /// <summary>
    /// A kind with no entry gives the default tuple, whose Prst is null, so the ?? turns it into
    /// "rect". If a kind were listed twice, the first entry would win. Kind maps
    /// "straightConnector1" to Arrow through its own switch arm, so this table and that switch must
    /// agree.
    /// </summary>
    public static string Prst(SlideBeam.Core.Model.ShapeKind k) => Shapes.FirstOrDefault(s => s.Kind == k).Prst ?? "rect";
    // PowerPoint's "flowChartProcess"/"flowChartDecision"/"flowChartTerminator"/
    // "wedgeRectCallout"/"wedgeEllipseCallout" and the narrow 4/6/7/10/12-point
    // stars are common in the wild; without these aliases imports drift to
    // Rect/Star5 on round-trip even though the model has a direct equivalent.
    public static SlideBeam.Core.Model.ShapeKind Kind(string prst) => prst switch {
                "homePlate"                                                                 => SlideBeam.Core.Model.ShapeKind.Pentagon,
                "snip1Rect" or "snipRoundRect" or "round2SameRect" or "round1Rect"         => SlideBeam.Core.Model.ShapeKind.RoundRect,
                "flowChartProcess"                                                          => SlideBeam.Core.Model.ShapeKind.Rect,
                "flowChartDecision"                                                         => SlideBeam.Core.Model.ShapeKind.Diamond,
                "flowChartTerminator"                                                       => SlideBeam.Core.Model.ShapeKind.RoundRect,
                "wedgeRectCallout" or "wedgeEllipseCallout" or "cloudCallout"               => SlideBeam.Core.Model.ShapeKind.Callout,
                "star4" or "star6" or "star7" or "star10" or "star12"                       => SlideBeam.Core.Model.ShapeKind.Star8,
                "notchedRightArrow" or "stripedRightArrow"                                  => SlideBeam.Core.Model.ShapeKind.ArrowRight,
                "curvedConnector3" or "bentConnector3" or "straightConnector1"              => SlideBeam.Core.Model.ShapeKind.Arrow,
                "flowChartConnector"                                                        => SlideBeam.Core.Model.ShapeKind.Ellipse,
                _                                                                           => Shapes.FirstOrDefault(s => s.Prst == prst) is { Prst: not null } b ? b.Kind : SlideBeam.Core.Model.ShapeKind.Rect,
            };

    // ARGB (high byte ignored per OOXML sRGB hexBinary) for <a:srgbClr>.
    public static string Hex(uint argb) => (argb & 0xFFFFFF).ToString("X6");

    // Model color key → theme color slot ("tx1/bg1/accent1..6").
    public static readonly (string Key, string Slot)[] ThemeKeys =
    [
        ("text","tx1"), ("bg","bg1"), ("text2","tx2"), ("bg2","bg2"),
        ("accent1","accent1"), ("accent2","accent2"), ("accent3","accent3"),
        ("accent4","accent4"), ("accent5","accent5"), ("accent6","accent6"),
    ];
}
