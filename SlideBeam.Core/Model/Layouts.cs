/*
 * Builds slides from a fixed set of layout keys by adding placeholder ShapeElements whose bounds
 * are fractions of the presentation's Width and Height, rounded to whole units. A local Add helper
 * creates each text box with one paragraph holding one styled run and appends it to the slide
 * being built. Prompt gives the hint text for an empty placeholder, and NewPresentation creates a
 * deck that starts with one title slide.
 */
namespace SlideBeam.Core.Model;

/// <summary>
/// Layout catalogue: each builder fills a slide with placeholder shapes laid out
/// proportionally against the presentation's real dimensions, so a 16:9 and a
/// 4:3 deck both get sensible spacing.
/// </summary>
public static class Layouts {

    /// <summary>
    /// Key and display-name pairs. Create has no case for "leer", so that key, like any unknown
    /// key, returns a slide with Layout set and no elements.
    /// </summary>
    public static readonly (string Key, string Name)[] All = {
        ("titel", "Titelfolie"), ("inhalt", "Titel und Inhalt"),
        ("abschnitt", "Abschnitt"), ("zwei", "Zwei Spalten"),
        ("vergleich", "Vergleich"), ("nurtitel", "Nur Titel"),
        ("bildtext", "Bild mit Text"), ("zitat", "Zitat"),
        ("zahl", "Große Zahl"), ("leer", "Leer"),
    };

    public static Slide Create(string key, Presentation p) {
        double W = p.Width, H = p.Height;
        // For W = 1280 the margin is round(83.2) = 83; for W = 960 it is round(62.4) = 62. With H
        // = 720 the title height is 122.4, which Add rounds to 122.
        double m = Math.Round(W * 0.065);                 // outer margin
        double titleH = H * 0.17;
        // The local function Add captures s and appends each shape to it, so s must exist before
        // any case runs.
        var s = new Slide { Layout = key };

        switch (key) {
            case "titel":
                Add("title", m, H * 0.30, W - 2 * m, H * 0.24, 54, heading: true, align: HAlign.Center, anchor: VAnchor.Bottom, bold: true);
                Add("subtitle", m, H * 0.56, W - 2 * m, H * 0.14, 24, color: "text2", align: HAlign.Center);
                break;
            case "inhalt":
                Add("title", m, H * 0.06, W - 2 * m, titleH, 40, heading: true, anchor: VAnchor.Bottom, bold: true);
                Add("body", m, H * 0.27, W - 2 * m, H * 0.64, 24, bullet: BulletKind.Bullet);
                break;
            case "abschnitt":
                Add("title", m, H * 0.36, W - 2 * m, H * 0.2, 48, heading: true, anchor: VAnchor.Bottom, bold: true);
                Add("subtitle", m, H * 0.58, W - 2 * m, H * 0.12, 22, color: "accent1");
                break;
            case "zwei": {
                // Three margins (left, middle, right) are removed and the rest is split in two.
                // For W = 1280: (1280 − 249) / 2 = 515.5, and the second column starts at 2·83 +
                // 515.5 = 681.5. Add rounds both values to even, giving 516 and 682.
                double cw = (W - 3 * m) / 2;
                Add("title", m, H * 0.06, W - 2 * m, titleH, 40, heading: true, anchor: VAnchor.Bottom, bold: true);
                Add("body", m, H * 0.27, cw, H * 0.64, 22, bullet: BulletKind.Bullet);
                Add("body", 2 * m + cw, H * 0.27, cw, H * 0.64, 22, bullet: BulletKind.Bullet);
                break;
            }
            case "vergleich": {
                double cw = (W - 3 * m) / 2;
                Add("title", m, H * 0.06, W - 2 * m, titleH, 40, heading: true, anchor: VAnchor.Bottom, bold: true);
                Add("subtitle", m, H * 0.26, cw, H * 0.09, 24, bold: true, color: "accent1");
                Add("body", m, H * 0.36, cw, H * 0.56, 20, bullet: BulletKind.Bullet);
                Add("subtitle", 2 * m + cw, H * 0.26, cw, H * 0.09, 24, bold: true, color: "accent2");
                Add("body", 2 * m + cw, H * 0.36, cw, H * 0.56, 20, bullet: BulletKind.Bullet);
                break;
            }
            case "nurtitel":
                Add("title", m, H * 0.06, W - 2 * m, titleH, 40, heading: true, anchor: VAnchor.Bottom, bold: true);
                break;
            case "bildtext":
                Add("title", m, H * 0.10, W * 0.42 - m, H * 0.22, 36, heading: true, anchor: VAnchor.Bottom, bold: true);
                Add("body", m, H * 0.36, W * 0.42 - m, H * 0.52, 20);
                // The picture placeholder is built directly rather than through Add. It is a
                // rounded rectangle with a solid "surface" fill and one centred, empty run in
                // text2. Its right edge works out to 0.48W + 0.52W − m = W − m.
                s.Elements.Add(new ShapeElement {
                    X = Math.Round(W * 0.48), Y = Math.Round(H * 0.10), W = Math.Round(W * 0.52 - m), H = Math.Round(H * 0.80),
                    Placeholder = "picture", Shape = ShapeKind.RoundRect, Corner = 0.04,
                    Fill = Background.Solid(ColorRef.Theme("surface")),
                    Text = new TextBody { Anchor = VAnchor.Middle, Paragraphs = new() { new Paragraph { Align = HAlign.Center, Runs = new() { new TextRun { Size = 18, Color = ColorRef.Theme("text2") } } } } },
                });
                break;
            case "zitat":
                // The quote is a "body" placeholder styled as a heading, with a wider inset of 1.6
                // margins on each side.
                Add("body", m * 1.6, H * 0.22, W - 3.2 * m, H * 0.40, 40, heading: true, align: HAlign.Center, anchor: VAnchor.Middle);
                Add("subtitle", m * 1.6, H * 0.66, W - 3.2 * m, H * 0.10, 22, color: "accent1", align: HAlign.Center);
                break;
            case "zahl":
                Add("title", m, H * 0.18, W - 2 * m, H * 0.36, 120, heading: true, align: HAlign.Center, anchor: VAnchor.Bottom, color: "accent1", bold: true);
                Add("subtitle", m, H * 0.58, W - 2 * m, H * 0.16, 28, align: HAlign.Center, color: "text2");
                break;
        }
        return s;

        // Positions and sizes are rounded here. The color key "text" becomes a null run colour, so
        // the run inherits the body text colour; any other key becomes a theme ColorRef.
        ShapeElement Add(string placeholder, double x, double y, double bw, double bh, double size,
            bool heading = false, HAlign align = HAlign.Left, VAnchor anchor = VAnchor.Top,
            BulletKind bullet = BulletKind.None, string color = "text", bool bold = false) {
            var sh = new ShapeElement {
                X = Math.Round(x), Y = Math.Round(y), W = Math.Round(bw), H = Math.Round(bh), Placeholder = placeholder,
                Text = new TextBody {
                    Heading = heading, Anchor = anchor,
                    Paragraphs = new() {
                        new Paragraph {
                            Align = align, Bullet = bullet,
                            Runs = new() { new TextRun { Size = size, Bold = bold, Color = color == "text" ? null : ColorRef.Theme(color) } },
                        },
                    },
                },
            };
            if (!heading) sh.Text.ShrinkToFit = true;
            s.Elements.Add(sh);
            return sh;
        }
    }

    /// <summary>
    /// Placeholders without a prompt, such as "number" or "", return an empty string.
    /// </summary>
    public static string Prompt(string placeholder) => placeholder switch {
        "title" => "Titel hinzufügen",
        "subtitle" => "Untertitel hinzufügen",
        "body" => "Text hinzufügen",
        "picture" => "Bild einfügen",
        _ => "",
    };

    /// <summary>
    /// Wide gives 1280×720 and otherwise 960×720. The dimensions are set before Create is called,
    /// because Create sizes everything from p.Width and p.Height.
    /// </summary>
    public static Presentation NewPresentation(DesignTheme theme, bool wide = true) {
        var p = new Presentation { Theme = theme, Width = wide ? 1280 : 960, Height = 720 };
        p.Slides.Add(Create("titel", p));
        return p;
    }
}
