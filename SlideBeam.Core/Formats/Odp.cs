/*
 * Converts a Presentation model to and from an OpenDocument presentation package, which is a zip
 * holding content.xml, styles.xml, meta.xml, a manifest and pictures. Write turns each slide and
 * element into draw XML, with WriteContext numbering the automatic styles and collecting picture
 * bytes, then writes the entries in a fixed order. Read loads the package into memory, indexes
 * styles by name and recolours the theme from the first master page. It then hands each page child
 * to ReadElement, which merges style chains and parses geometry, fill, stroke and text. Text goes
 * through ReadBlocks, ReadParagraph and ReadRuns, and ElementStyles needs the thread-static
 * context that Read sets.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using SlideBeam.Core.Model;

namespace SlideBeam.Core.Formats;

/// <summary>Liest und schreibt Foliendokumente nach OpenDocument 1.3 (odp). Schriften werden über
/// ihren Namen referenziert.</summary>
public static class Odp
{
    /// <summary>
    /// Device-independent pixels per centimetre, from 96 per inch and 2.54 cm per inch. That is
    /// about 37.795, so 96 dip is exactly 2.54 cm.
    /// </summary>
    const double DipPerCm = 96.0 / 2.54;
    /// <summary>
    /// These namespaces build and query every element and attribute name below, and Ns declares the
    /// same set as prefixes on each root element.
    /// </summary>
    static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";
    static readonly XNamespace Svg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    static readonly XNamespace Pres = "urn:oasis:names:tc:opendocument:xmlns:presentation:1.0";
    static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    static readonly XNamespace Manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
    static readonly XNamespace Smil = "urn:oasis:names:tc:opendocument:xmlns:smil-compatible:1.0";

    /// <summary>
    /// Converts dip to a centimetre length with at most three decimals and an invariant decimal
    /// point: 1280 dip gives "33.867cm" and 96 dip gives "2.54cm". Len does the reverse when
    /// reading.
    /// </summary>
    static string Cm(double dip) =>
        (dip / DipPerCm).ToString("0.###", CultureInfo.InvariantCulture) + "cm";

    /// <summary>
    /// Formats a point size with at most one decimal and an invariant decimal point: 18 gives
    /// "18pt" and 10.5 gives "10.5pt".
    /// </summary>
    static string Pt(double pt) =>
        (pt).ToString("0.#", CultureInfo.InvariantCulture) + "pt";

    /// <summary>
    /// Keeps only the low 24 bits, so alpha is dropped: 0x80FF0000 becomes "#ff0000". Transparency
    /// for solid fills is written separately as draw:opacity in AddFill.
    /// </summary>
    static string Hex(uint argb) => "#" + (argb & 0xFFFFFFu).ToString("x6");

    /// <summary>
    /// Mutable state for one Write call: the style counter, the automatic-styles element that
    /// collects every generated style, the theme for colour lookups, and the zip that the XML parts
    /// go into.
    /// </summary>
    sealed class WriteContext
    {
        /// <summary>
        /// One counter is shared by every style family, so each generated style name is unique
        /// across the document.
        /// </summary>
        public int styleNo;
        public XElement autoStyles = null!;
        public DesignTheme theme = null!;
        public ZipArchive zip = null!;

        /// <summary>
        /// Creates an automatic style of the given family, with props as its content, and returns
        /// its name. The prefix follows the family and the number is the pre-incremented counter:
        /// with styleNo at 4, "graphic" gives "gr5" and the next "paragraph" call gives "P6".
        /// Table-column and table-cell styles use "s". Styles must be created before content.xml is
        /// written, because they live in autoStyles inside it.
        /// </summary>
        public string NewStyle(string family, object[] props)
        {
            string name;
            name = (family == "graphic" ? "gr" : family == "paragraph" ? "P" :
                family == "text" ? "T" : family == "drawing-page" ? "dp" : "s")
                + ++styleNo;
            autoStyles.Add(new XElement(Style + "style",
                new XAttribute(Style + "name", name),
                new XAttribute(Style + "family", family),
                props));
            return name;
        }

        /// <summary>
        /// Turns a theme-relative colour into ARGB against the theme of this write.
        /// </summary>
        public uint Resolve(ColorRef c) => c.Resolve(theme);

        /// <summary>
        /// Serialises root as a new zip entry, with an XML declaration and UTF-8 without a byte
        /// order mark. Disposing the writer and the stream finishes the entry before the next one
        /// is created.
        /// </summary>
        public void WriteXml(string name, XElement root)
        {
            using Stream s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            using XmlWriter w = XmlWriter.Create(s, new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
            });
            new XDocument(new XDeclaration("1.0", "UTF-8", null), root).Save(w);
        }
    }

    /// <summary>
    /// Builds all three XML parts in memory first, then writes the package. renderChart supplies
    /// the PNG shown for a chart; when it is absent or returns null, that chart is left out of the
    /// output. The output stream stays open after the call.
    /// </summary>
    public static void Write(Stream output, Presentation p, Func<ChartElement, byte[]?>? renderChart = null)
    {
        WriteContext ctx = new();
        ctx.theme = p.Theme;
        // "LNum" is the list style of numbered paragraphs (see TextXml).
        ctx.autoStyles = new XElement(Office + "automatic-styles", new XElement(Text + "list-style", new XAttribute(Style + "name", "LNum"),
            new XElement(Text + "list-level-style-number", new XAttribute(Text + "level", 1), new XAttribute(Style + "num-format", "1"), new XAttribute(Style + "num-suffix", "."))));
        // Every picture to embed, with its package path and media type. The same path can be added
        // more than once, and only its first entry is used when the package and the manifest are
        // written.
        List<(string Path, byte[] Data, string Mime)> pictures = [];
        ctx.styleNo = 0;

        XElement office = new(Office + "presentation");
        // One-based slide number, used in the page name "Folie n" and in the id of a background
        // fill picture ("Bg" + n).
        int n = 0;
        foreach (Slide s in p.Slides)
        {
            n++;
            // Slides without their own background take PptxWriter's default for the theme, so
            // every page gets a drawing-page style that carries a fill.
            Background bg = s.Background ?? PptxWriter.DefaultBackground(ctx.theme);
            XElement props = new(Style + "drawing-page-properties",
                new XAttribute(Pres + "visibility", s.Hidden ? "hidden" : "visible"));
            AddFill(props, bg, ctx.theme, pictures, "Bg" + n);
            if (s.Transition != TransitionKind.None)
            {
                // Speed buckets: 0.4 s or less is fast, 0.9 s or more is slow, and anything
                // between is medium. Read maps these back to 0.35, 0.6 and 1 s, so a 0.5 s
                // transition returns as 0.6 s.
                props.Add(new XAttribute(Pres + "transition-speed",
                    s.TransitionSeconds <= 0.4 ? "fast" : s.TransitionSeconds >= 0.9 ? "slow" : "medium"));
                (string type, string sub) = s.Transition switch
                {
                    TransitionKind.Push => ("pushWipe", "fromRight"),
                    TransitionKind.Wipe => ("barWipe", "leftToRight"),
                    TransitionKind.Zoom => ("irisWipe", "rectangle"),
                    TransitionKind.Cover => ("slideWipe", "fromRight"),
                    TransitionKind.Flip => ("barnDoorWipe", "vertical"),
                    _ => ("fade", "crossfade"),
                };
                // Read maps the six SMIL types written here back to Push, Wipe, Zoom, Cover, Flip
                // and Fade. Any other kind is written as fade and therefore returns as Fade.
                props.Add(new XAttribute(Smil + "type", type), new XAttribute(Smil + "subtype", sub));
            }
            // Automatic advance is written as an ISO 8601 duration: 5.25 seconds gives "PT5.25S",
            // which Read parses back with XmlConvert.ToTimeSpan.
            if (s.AdvanceAfter > 0)
            {
                props.Add(new XAttribute(Pres + "transition-type", "automatic"),
                    new XAttribute(Pres + "duration", string.Create(CultureInfo.InvariantCulture, $"PT{s.AdvanceAfter:0.###}S")));
            }
            // The page properties become an automatic drawing-page style, and the page references
            // that style only by name.
            string pageStyle = ctx.NewStyle("drawing-page", [props]);
            // Every page uses the single master page "Standard", which styles.xml defines together
            // with its layout and its background style.
            XElement page = new(Draw + "page",
                new XAttribute(Draw + "name", "Folie " + n),
                new XAttribute(Draw + "style-name", pageStyle),
                new XAttribute(Draw + "master-page-name", "Standard"));
            // An untiled image background becomes a full-slide frame named "peldevio-background", which
            // Read turns back into the slide background.
            if (bg.Kind == FillKind.Image && bg.Image is { } bgPic && bg.Tile <= 0)
            {
                // The format is chosen from the first byte, where a leading 0xFF is taken as JPEG
                // and anything else as PNG. The slide id keeps the path unique per slide.
                string rel = "Pictures/bg-" + s.Id + (bgPic.Length > 2 && bgPic[0] == 0xFF ? ".jpg" : ".png");
                pictures.Add((rel, bgPic, bgPic.Length > 2 && bgPic[0] == 0xFF ? "image/jpeg" : "image/png"));
                // The frame sits at the origin and is sized to the presentation, so the picture
                // covers the whole page.
                page.Add(new XElement(Draw + "frame",
                    new XAttribute(Draw + "name", "peldevio-background"),
                    new XAttribute(Svg + "x", "0cm"), new XAttribute(Svg + "y", "0cm"),
                    new XAttribute(Svg + "width", Cm(p.Width)), new XAttribute(Svg + "height", Cm(p.Height)),
                    new XElement(Draw + "image",
                        new XAttribute(Xlink + "href", rel),
                        new XAttribute(Xlink + "type", "simple"),
                        new XAttribute(Xlink + "show", "embed"),
                        new XAttribute(Xlink + "actuate", "onLoad"))));
            }

            // Each element is written according to its kind below. geom holds the absolute size
            // plus either plain x and y or a rotation transform, and frames and custom shapes
            // share it.
            foreach (Element e in s.Elements)
            {
                // Width and height are written as absolute values, so a negative size in the model
                // still yields a positive frame size.
                List<object> geom =
                [
                    new XAttribute(Svg + "width", Cm(Math.Abs(e.W))),
                    new XAttribute(Svg + "height", Cm(Math.Abs(e.H))),
                ];
                // A rotation of 0.01 degrees or less is treated as none and written as plain svg:x
                // and svg:y.
                if (Math.Abs(e.Rotation) > 0.01)
                {
                    // draw:transform dreht um den Ursprung; die Verschiebung wird so gewählt,
                    // dass das Element um seinen Mittelpunkt gedreht erscheint.
                    double rad = -e.Rotation * Math.PI / 180;
                    // Example: X=0, Y=0, W=200, H=100 rotated 90° gives rad −π/2 and centre (100,
                    // 50), so the translate is (150, −50). ReadElement's inverse turns these back
                    // into X=0, Y=0 and a rotation of 90.
                    double cx0 = e.X + e.W / 2, cy0 = e.Y + e.H / 2;
                    double translateX = cx0 - (e.W / 2 * Math.Cos(rad) + e.H / 2 * Math.Sin(rad));
                    double translateY = cy0 - (-e.W / 2 * Math.Sin(rad) + e.H / 2 * Math.Cos(rad));
                    // The angle is written in radians with six decimals and the offsets in
                    // centimetres with three, so a round trip is exact only up to that rounding.
                    geom.Add(new XAttribute(Draw + "transform",
                        "rotate (" + rad.ToString("0.######", CultureInfo.InvariantCulture) + ") translate ("
                        + Cm(translateX) + " " + Cm(translateY) + ")"));
                }
                else
                {
                    geom.AddRange([new XAttribute(Svg + "x", Cm(e.X)), new XAttribute(Svg + "y", Cm(e.Y))]);
                }

                switch (e)
                {
                    // Lines are matched before the general ShapeElement case. They become
                    // draw:line with two endpoints instead of a frame with geom.
                    case ShapeElement { IsLine: true } line:
                        // A line without its own colour takes the theme's "text" colour. The dash
                        // enum's name is used as the draw:stroke-dash name, and styles.xml defines
                        // the styles "Dash" and "Dot".
                        XElement lineProps = new(Style + "graphic-properties",
                            new XAttribute(Svg + "stroke-color", Hex(ctx.Resolve(line.LineColor ?? ColorRef.Theme("text")))),
                            new XAttribute(Svg + "stroke-width", Cm(line.LineWidth)),
                            new XAttribute(Draw + "stroke", line.Dash == LineDash.Solid ? "solid" : "dash"),
                            line.Dash == LineDash.Solid ? null : new XAttribute(Draw + "stroke-dash", line.Dash.ToString()));
                        // Arrow lines reference the "Arrow" marker from styles.xml at their end
                        // point, with a marker width four times the line width.
                        if (line.Shape == ShapeKind.Arrow)
                        {
                            lineProps.Add(new XAttribute(Draw + "marker-end", "Arrow"),
                                new XAttribute(Draw + "marker-end-width", Cm(line.LineWidth * 4)));
                        }
                        string ls = ctx.NewStyle("graphic", [lineProps]);
                        // The endpoints are (X, Y) and (X+W, Y+H) with signed W and H, so the
                        // line's direction survives, and ReadElement recovers W and H as the
                        // differences.
                        page.Add(new XElement(Draw + "line",
                            new XAttribute(Draw + "style-name", ls),
                            new XAttribute(Svg + "x1", Cm(line.X)), new XAttribute(Svg + "y1", Cm(line.Y)),
                            new XAttribute(Svg + "x2", Cm(line.X + line.W)), new XAttribute(Svg + "y2", Cm(line.Y + line.H))));
                        break;
                    // Every other shape puts its fill, stroke, text anchoring, insets and optional
                    // shadow into one graphic style.
                    case ShapeElement sh:
                        XElement sp = new(Style + "graphic-properties");
                        AddFill(sp, sh.Fill, ctx.theme, pictures, e.Id);
                        // A shape without a line colour gets draw:stroke "none", and ReadElement
                        // then reads no outline for it.
                        if (sh.LineColor is { } lc)
                        {
                            sp.Add(new XAttribute(Draw + "stroke",
                                    sh.Dash == LineDash.Solid ? "solid" : "dash"),
                                sh.Dash == LineDash.Solid ? null : new XAttribute(Draw + "stroke-dash", sh.Dash.ToString()),
                                new XAttribute(Svg + "stroke-color", Hex(ctx.Resolve(lc))),
                                new XAttribute(Svg + "stroke-width", Cm(sh.LineWidth)));
                        }
                        else
                        {
                            sp.Add(new XAttribute(Draw + "stroke", "none"));
                        }
                        // Top is also the value written for any anchor other than Middle and
                        // Bottom, and ReadElement reads every unknown value back as Top.
                        sp.Add(new XAttribute(Draw + "textarea-vertical-align", sh.Text.Anchor switch
                        {
                            VAnchor.Middle => "middle",
                            VAnchor.Bottom => "bottom",
                            _ => "top",
                        }));
                        // The text insets become fo:padding values, which ReadElement reads back
                        // into InsetLeft, InsetRight, InsetTop and InsetBottom.
                        sp.Add(new XAttribute(Fo + "padding-left", Cm(sh.Text.InsetLeft)),
                            new XAttribute(Fo + "padding-right", Cm(sh.Text.InsetRight)),
                            new XAttribute(Fo + "padding-top", Cm(sh.Text.InsetTop)),
                            new XAttribute(Fo + "padding-bottom", Cm(sh.Text.InsetBottom)));
                        // Growing with the text is turned off and the minimum height is the model
                        // height, so the shape keeps its size.
                        sp.Add(new XAttribute(Draw + "auto-grow-height", "false"),
                            new XAttribute(Fo + "min-height", Cm(Math.Abs(sh.H))));
                        // The shadow uses fixed offsets and a fixed opacity; ReadElement only
                        // reads back whether it is visible.
                        if (sh.Shadow)
                        {
                            sp.Add(new XAttribute(Draw + "shadow", "visible"),
                                new XAttribute(Draw + "shadow-offset-x", "0.1cm"),
                                new XAttribute(Draw + "shadow-offset-y", "0.15cm"),
                                new XAttribute(Draw + "shadow-opacity", "40%"));
                        }
                        string ss = ctx.NewStyle("graphic", [sp]);
                        // TextXml is an iterator, but the XElement constructors below enumerate it
                        // at once, so its paragraph and text styles are added to autoStyles before
                        // content.xml is built.
                        IEnumerable<XElement> paras = TextXml(sh.Text, ctx.theme, ctx.NewStyle);
                        // Text boxes become a frame with a draw:text-box. Other shapes become a
                        // custom-shape with the text directly inside it and an enhanced-geometry
                        // whose type names the shape.
                        if (sh.IsTextBox)
                        {
                            // Name adds a draw:name only for placeholders, so ordinary shapes
                            // carry no name.
                            page.Add(new XElement(Draw + "frame", new XAttribute(Draw + "style-name", ss),
                                geom, Name(sh), new XElement(Draw + "text-box", paras)));
                        }
                        else
                        {
                            page.Add(new XElement(Draw + "custom-shape",
                                new XAttribute(Draw + "style-name", ss), geom, Name(sh),
                                paras,
                                new XElement(Draw + "enhanced-geometry", new XAttribute(Svg + "viewBox", "0 0 21600 21600"),
                                    new XAttribute(Draw + "type", OdfShape(sh.Shape)))));
                        }
                        break;
                    case ImageElement img:
                        // Only jpeg, svg and gif keep their own extension and media type; every
                        // other format is stored under .png as image/png.
                        string ext = img.Format switch
                        {
                            "jpeg" => "jpg", "svg" => "svg", "gif" => "gif", _ => "png",
                        };
                        // The element id makes the picture path unique.
                        string rel = "Pictures/" + img.Id + "." + ext;
                        pictures.Add((rel, img.Data, img.Format switch
                        {
                            "jpeg" => "image/jpeg", "svg" => "image/svg+xml", "gif" => "image/gif", _ => "image/png",
                        }));
                        // Image frames get neither stroke nor fill, so only the picture shows.
                        XElement pp = new(Style + "graphic-properties",
                            new XAttribute(Draw + "stroke", "none"), new XAttribute(Draw + "fill", "none"));
                        // Crop fractions become fo:clip percentages in the order top, right,
                        // bottom, left: CropTop 0.1 and CropLeft 0.05 give "rect(10%, 0%, 0%,
                        // 5%)".
                        if (img.CropLeft > 0 || img.CropTop > 0 || img.CropRight > 0 || img.CropBottom > 0)
                        {
                            pp.Add(new XAttribute(Fo + "clip",
                                string.Create(CultureInfo.InvariantCulture, $"rect({img.CropTop * 100:0.##}%, {img.CropRight * 100:0.##}%, {img.CropBottom * 100:0.##}%, {img.CropLeft * 100:0.##}%)")));
                        }
                        page.Add(new XElement(Draw + "frame",
                            new XAttribute(Draw + "style-name", ctx.NewStyle("graphic", [pp])),
                            geom,
                            new XElement(Draw + "image",
                                new XAttribute(Xlink + "href", rel), new XAttribute(Xlink + "type", "simple"),
                                new XAttribute(Xlink + "show", "embed"), new XAttribute(Xlink + "actuate", "onLoad"))));
                        break;
                    case ChartElement ch:
                        byte[]? chartPng = renderChart?.Invoke(ch);
                        if (chartPng is null)
                        {
                            // This continue moves on to the next element, so a chart without a
                            // rendered picture is absent from the page.
                            continue;
                        }
                        string chartRel = "Pictures/" + ch.Id + ".png";
                        pictures.Add((chartRel, chartPng, "image/png"));
                        // The chart's data is stored in svg:title after PptxWriter.ChartMarker, so
                        // ReadElement can rebuild a ChartElement instead of a plain image.
                        page.Add(new XElement(Draw + "frame",
                            geom,
                            new XAttribute(Svg + "title", PptxWriter.ChartMarker + PptxWriter.ChartJson(ch)),
                            new XElement(Draw + "image",
                                new XAttribute(Xlink + "href", chartRel), new XAttribute(Xlink + "type", "simple"),
                                new XAttribute(Xlink + "show", "embed"), new XAttribute(Xlink + "actuate", "onLoad"))));
                        break;
                    case TableElement t:
                        // Table frames get no graphic style. Column widths and cell fills are
                        // carried by table-column and table-cell styles instead.
                        XElement tbl = new(Table + "table");
                        // Each column width is the table width times its fraction, or an equal
                        // share when ColumnWidths has no entry for that column: W=600 with three
                        // columns and no widths gives 200 dip, written "5.292cm", for each column.
                        for (int c = 0; c < t.Columns; c++)
                        {
                            tbl.Add(new XElement(Table + "table-column",
                                new XAttribute(Table + "style-name", ctx.NewStyle("table-column",
                                    [new XElement(Style + "table-column-properties",
                                        new XAttribute(Style + "column-width",
                                            Cm(t.W * (t.ColumnWidths.Count > c ? t.ColumnWidths[c] : 1d / t.Columns))))]))));
                        }
                        uint accent = t.Accent.Resolve(ctx.theme);
                        for (int r = 0; r < t.Rows; r++)
                        {
                            XElement row = new(Table + "table-row");
                            for (int c = 0; c < t.Columns; c++)
                            {
                                // The header row takes the accent colour. Otherwise banded tables
                                // shade even row indexes with a 0.3 mix of surface and bg, so
                                // without a header row the first row is shaded too. All other
                                // cells have no fill.
                                uint? cellFill = r == 0 && t.HeaderRow ? accent
                                    : t.Banded && r % 2 == 0 ? PptxWriter.Mix(ctx.theme.Color("surface"), ctx.theme.Color("bg"), 0.3)
                                    : null;
                                XElement cellProps = new(Style + "graphic-properties",
                                    cellFill is { } cf
                                        ? new object[] { new XAttribute(Draw + "fill", "solid"), new XAttribute(Draw + "fill-color", Hex(cf)) }
                                        : new object[] { new XAttribute(Draw + "fill", "none") });
                                // The cell text is cloned so the default size and header bold and
                                // colour do not change the model. As in the renderer, runs with no
                                // size or exactly 18 pt take the table's size.
                                TextBody body = t.Cells[r][c].Clone();
                                foreach (TextRun run in body.Paragraphs.SelectMany(pp => pp.Runs))
                                {
                                    if (run.Size <= 0 || Math.Abs(run.Size - 18) < .01)
                                    {
                                        run.Size = t.FontSize;
                                    }
                                    if (r == 0 && t.HeaderRow)
                                    {
                                        run.Bold = true;
                                        // Header text without its own colour gets
                                        // PptxWriter.ReadableOn for the accent, and ??= keeps any
                                        // colour that was already set.
                                        run.Color ??= ColorRef.Argb(PptxWriter.ReadableOn(accent));
                                    }
                                }
                                // Every cell gets its own table-cell style, even when several
                                // cells have the same fill.
                                row.Add(new XElement(Table + "table-cell",
                                    new XAttribute(Table + "style-name",
                                        ctx.NewStyle("table-cell", [cellProps])),
                                    TextXml(body, ctx.theme, ctx.NewStyle)));
                            }
                            tbl.Add(row);
                        }
                        page.Add(new XElement(Draw + "frame", geom, tbl));
                        break;
                }
            }

            // Notes that are empty or only whitespace produce no notes page.
            if (s.Notes.Trim().Length > 0)
            {
                // The notes frame uses fixed centimetre geometry. Each line of the notes, with
                // CRLF normalised to LF, becomes one text:p, and Read joins these back with
                // newlines.
                page.Add(new XElement(Pres + "notes",
                    new XElement(Draw + "frame",
                        new XAttribute(Pres + "class", "notes"),
                        new XAttribute(Svg + "x", "2cm"), new XAttribute(Svg + "y", "14cm"),
                        new XAttribute(Svg + "width", "17cm"), new XAttribute(Svg + "height", "12cm"),
                        new XElement(Draw + "text-box", s.Notes.Replace("\r\n", "\n").Split('\n')
                            .Select(l => new XElement(Text + "p", l))))));
            }
            office.Add(page);
        }

        // content.xml holds the automatic styles collected while the slides were written, followed
        // by the body with all pages.
        XElement content = new(Office + "document-content", Ns(), new XAttribute(Office + "version", "1.3"), ctx.autoStyles,
            new XElement(Office + "body", office));

        // Page layout "PM1" sets the page size from the presentation with no margins, and Read
        // takes Width and Height from it.
        XElement pageLayout = new(Style + "page-layout", new XAttribute(Style + "name", "PM1"),
            new XElement(Style + "page-layout-properties",
                new XAttribute(Fo + "margin-top", "0cm"), new XAttribute(Fo + "margin-bottom", "0cm"),
                new XAttribute(Fo + "margin-left", "0cm"), new XAttribute(Fo + "margin-right", "0cm"),
                new XAttribute(Fo + "page-width", Cm(p.Width)), new XAttribute(Fo + "page-height", Cm(p.Height)),
                new XAttribute(Style + "print-orientation", "landscape")));
        // styles.xml defines the default text look for graphics (body font, 18 pt, the theme's
        // text colour), the Arrow marker, the two dash styles, and master page "Standard". That
        // master page's drawing-page style "Mdp1" fills with the theme's bg colour, which Read
        // turns back into the theme background.
        XElement styles = new(Office + "document-styles", Ns(), new XAttribute(Office + "version", "1.3"),
            new XElement(Office + "styles",
                new XElement(Style + "default-style", new XAttribute(Style + "family", "graphic"),
                    new XElement(Style + "text-properties",
                        new XAttribute(Style + "font-name", ctx.theme.BodyFont),
                        new XAttribute(Fo + "font-family", ctx.theme.BodyFont),
                        new XAttribute(Fo + "font-size", "18pt"),
                        new XAttribute(Fo + "color", Hex(ctx.theme.Color("text"))))),
                new XElement(Draw + "marker", new XAttribute(Draw + "name", "Arrow"),
                    new XAttribute(Svg + "viewBox", "0 0 20 30"), new XAttribute(Svg + "d", "M10 0l-10 30h20z")),
                // The dash styles named by draw:stroke-dash ("Dash", "Dot").
                new XElement(Draw + "stroke-dash", new XAttribute(Draw + "name", "Dash"), new XAttribute(Draw + "style", "rect"),
                    new XAttribute(Draw + "dots1", "1"), new XAttribute(Draw + "dots1-length", "0.3cm"), new XAttribute(Draw + "distance", "0.2cm")),
                new XElement(Draw + "stroke-dash", new XAttribute(Draw + "name", "Dot"), new XAttribute(Draw + "style", "round"),
                    new XAttribute(Draw + "dots1", "1"), new XAttribute(Draw + "dots1-length", "0.05cm"), new XAttribute(Draw + "distance", "0.1cm"))),
            new XElement(Office + "automatic-styles", pageLayout,
                new XElement(Style + "style", new XAttribute(Style + "name", "Mdp1"),
                    new XAttribute(Style + "family", "drawing-page"),
                    new XElement(Style + "drawing-page-properties",
                        new XAttribute(Draw + "fill", "solid"),
                        new XAttribute(Draw + "fill-color", Hex(ctx.theme.Color("bg")))))),
            new XElement(Office + "master-styles", new XElement(Style + "master-page",
                new XAttribute(Style + "name", "Standard"), new XAttribute(Style + "page-layout-name", "PM1"),
                new XAttribute(Draw + "style-name", "Mdp1"))));

        // meta.xml stores the title, which Read takes back from dc:title, and a generator name.
        XElement meta = new(Office + "document-meta", Ns(), new XAttribute(Office + "version", "1.3"),
            new XElement(Office + "meta",
                new XElement("{http://purl.org/dc/elements/1.1/}title", p.Title),
                new XElement("{urn:oasis:names:tc:opendocument:xmlns:meta:1.0}generator", "SlideBeam")));

        // The manifest lists the root media type, the three XML parts, and each distinct picture
        // path with its media type.
        XElement manifest = new(Manifest + "manifest", new XAttribute(XNamespace.Xmlns + "manifest", Manifest), new XAttribute(Manifest + "version", "1.3"),
            new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "/"),
                new XAttribute(Manifest + "version", "1.3"), new XAttribute(Manifest + "media-type", "application/vnd.oasis.opendocument.presentation")),
            new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "content.xml"), new XAttribute(Manifest + "media-type", "text/xml")),
            new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "styles.xml"), new XAttribute(Manifest + "media-type", "text/xml")),
            new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "meta.xml"), new XAttribute(Manifest + "media-type", "text/xml")),
            pictures.DistinctBy(x => x.Path)
                .Select(x => new XElement(Manifest + "file-entry",
                    new XAttribute(Manifest + "full-path", x.Path), new XAttribute(Manifest + "media-type", x.Mime))));

        // leaveOpen keeps the caller's stream open. Disposing the archive in finally finishes the
        // package even if writing an entry throws.
        ctx.zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        try
        {
            // mimetype muss erster Eintrag und unkomprimiert sein.
            using (Stream s = ctx.zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open())
            {
                s.Write(Encoding.ASCII.GetBytes("application/vnd.oasis.opendocument.presentation"));
            }
            // Entry order is mimetype, content, styles, meta, the pictures, and the manifest last.
            ctx.WriteXml("content.xml", content);
            ctx.WriteXml("styles.xml", styles);
            ctx.WriteXml("meta.xml", meta);
            // Pictures are stored uncompressed, once for each distinct path.
            foreach ((string pp, byte[] data, _) in pictures.DistinctBy(x => x.Path))
            {
                using Stream s = ctx.zip.CreateEntry(pp, CompressionLevel.NoCompression).Open();
                s.Write(data);
            }
            ctx.WriteXml("META-INF/manifest.xml", manifest);
        }
        finally
        {
            ctx.zip?.Dispose();
        }
    }

    /// <summary>
    /// These are the prefix declarations placed on every root element, so the serialised XML uses
    /// the usual ODF prefixes instead of generated ones.
    /// </summary>
    static object[] Ns() =>
    [
        new XAttribute(XNamespace.Xmlns + "office", Office),
        new XAttribute(XNamespace.Xmlns + "style", Style),
        new XAttribute(XNamespace.Xmlns + "text", Text),
        new XAttribute(XNamespace.Xmlns + "draw", Draw),
        new XAttribute(XNamespace.Xmlns + "fo", Fo),
        new XAttribute(XNamespace.Xmlns + "xlink", Xlink),
        new XAttribute(XNamespace.Xmlns + "svg", Svg),
        new XAttribute(XNamespace.Xmlns + "presentation", Pres),
        new XAttribute(XNamespace.Xmlns + "table", Table),
        new XAttribute(XNamespace.Xmlns + "smil", Smil),
        new XAttribute(XNamespace.Xmlns + "dc", "http://purl.org/dc/elements/1.1/"),
        new XAttribute(XNamespace.Xmlns + "meta", "urn:oasis:names:tc:opendocument:xmlns:meta:1.0"),
    ];

    /// <summary>
    /// Only placeholders get a draw:name. The "peldevio-" prefix is what ReadElement strips back off.
    /// </summary>
    static XAttribute? Name(ShapeElement s)
        => s.Placeholder.Length is 0 ? null : new XAttribute(Draw + "name", "peldevio-" + s.Placeholder);

    // ===================== Füllung =====================

    static void AddFill(XElement props, Background f, DesignTheme theme, List<(string, byte[], string)> pictures, string id)
    {
        // Writes the fill attributes for a page or a shape. Solid fills carry their alpha as
        // draw:opacity, and gradients are reduced to one colour. An image fill stores its picture
        // as Pictures/fill-<id>.png and writes a solid fill in the theme's bg colour. Any other
        // kind, or an image fill without a picture, writes draw:fill "none".
        switch (f.Kind)
        {
            case FillKind.Solid:
                uint c = f.Color.Resolve(theme);
                props.Add(new XAttribute(Draw + "fill", "solid"), new XAttribute(Draw + "fill-color", Hex(c)));
                // An alpha below 255 becomes a percentage: 0x80 (128) gives 128 / 2.55 ≈ 50.2,
                // written "50%", and ReadElement turns 50% back into 128.
                if (c >> 24 < 255)
                {
                    props.Add(new XAttribute(Draw + "opacity", $"{(c >> 24) / 2.55:0}%"));
                }
                break;
            case FillKind.Gradient:
                // Verläufe werden als Mischfarbe beider Endfarben geschrieben.
                props.Add(new XAttribute(Draw + "fill", "solid"),
                    new XAttribute(Draw + "fill-color", Hex(PptxWriter.Mix(f.Color.Resolve(theme), f.Color2.Resolve(theme), 0.5))));
                break;
            case FillKind.Image when f.Image is { } picture:
                string rel = "Pictures/fill-" + id + ".png";
                pictures.Add((rel, picture, "image/png"));
                props.Add(new XAttribute(Draw + "fill", "solid"),
                    new XAttribute(Draw + "fill-color", Hex(theme.Color("bg"))));
                break;
            default:
                props.Add(new XAttribute(Draw + "fill", "none"));
                break;
        }
    }

    // ===================== Text schreiben =====================

    static IEnumerable<XElement> TextXml(TextBody body, DesignTheme theme, Func<string, object[], string> newStyle)
    {
        // Each paragraph becomes a text:p with its own paragraph style, and each run becomes a
        // span with its own text style. Both are created through newStyle, so they land in the
        // document's automatic styles.
        foreach (Paragraph p in body.Paragraphs)
        {
            // Right alignment is written as "end", which ReadParagraph accepts along with "right".
            // SpaceAfter is in points and converted to dip before Cm: 6 pt gives 8 dip, written
            // "0.212cm". A line spacing of 1.2 gives "120%".
            XElement pp = new(Style + "paragraph-properties",
                new XAttribute(Fo + "text-align", p.Align switch
                {
                    HAlign.Center => "center",
                    HAlign.Right => "end",
                    HAlign.Justify => "justify",
                    _ => "start",
                }),
                new XAttribute(Fo + "margin-bottom", Cm(p.SpaceAfter * 96 / 72)),
                new XAttribute(Fo + "line-height", $"{p.LineSpacing * 100:0}%"));
            // The indent is 28 dip per level plus one step for any bullet: level 1 with a bullet
            // gives 56 dip, written "1.482cm", which ReadParagraph turns back into level 1.
            if (p.Level > 0 || p.Bullet != BulletKind.None)
            {
                pp.Add(new XAttribute(Fo + "margin-left", Cm(28 * (p.Level + (p.Bullet != BulletKind.None ? 1 : 0)))));
            }
            string ppn = newStyle("paragraph", [pp]);
            XElement o = new(Text + "p", new XAttribute(Text + "style-name", ppn));
            if (p.Bullet != BulletKind.None)
            {
                // Bullets and checks are written as literal "• " and "✓ " text before the runs,
                // and ReadParagraph recognises and strips them. Numbered paragraphs get no prefix
                // text, because the list style supplies the number.
                o.Add(p.Bullet == BulletKind.Number ? "" : p.Bullet == BulletKind.Check ? "✓ " : "• ");
            }
            // Empty runs are skipped, so they produce neither a span nor a style.
            foreach (TextRun r in p.Runs.Where(r => r.Text.Length > 0))
            {
                // Size and colour are always written, with the colour defaulting to the theme's
                // text colour. A run without a font takes the heading font in heading bodies and
                // the body font otherwise.
                XElement tp = new(Style + "text-properties",
                    new XAttribute(Fo + "font-size", Pt(r.Size)),
                    new XAttribute(Fo + "color", Hex((r.Color ?? ColorRef.Theme("text")).Resolve(theme))),
                    new XAttribute(Style + "font-name", r.Font ?? (body.Heading ? theme.HeadingFont : theme.BodyFont)),
                    new XAttribute(Fo + "font-family", r.Font ?? (body.Heading ? theme.HeadingFont : theme.BodyFont)));
                if (r.Bold)
                {
                    tp.Add(new XAttribute(Fo + "font-weight", "bold"));
                }
                if (r.Italic)
                {
                    tp.Add(new XAttribute(Fo + "font-style", "italic"));
                }
                if (r.Underline)
                {
                    tp.Add(new XAttribute(Style + "text-underline-style", "solid"),
                        new XAttribute(Style + "text-underline-width", "auto"),
                        new XAttribute(Style + "text-underline-color", "font-color"));
                }
                if (r.Strike)
                {
                    tp.Add(new XAttribute(Style + "text-line-through-style", "solid"));
                }
                if (r.Highlight is { } hc)
                {
                    tp.Add(new XAttribute(Fo + "background-color", Hex(hc.Resolve(theme))));
                }
                XElement node = new(Text + "span",
                    new XAttribute(Text + "style-name", newStyle("text", [tp])), r.Text);
                // A run with a non-empty link is wrapped in text:a, and ReadRuns gives every run
                // inside that element the link.
                o.Add(r.Link is { Length: > 0 } link
                    ? new XElement(Text + "a", new XAttribute(Xlink + "type", "simple"), new XAttribute(Xlink + "href", link), node)
                    : node);
            }
            // Numbered paragraphs are wrapped in a one-item list of the number style "LNum" so a
            // numbering is shown instead of a literal prefix.
            yield return p.Bullet == BulletKind.Number
                ? new XElement(Text + "list", new XAttribute(Text + "style-name", "LNum"), new XElement(Text + "list-item", o)) : o;
        }
    }

    /// <summary>
    /// Maps shape kinds to ODF enhanced-geometry type names. Kinds without an entry here, Rect
    /// included, are written as "rectangle".
    /// </summary>
    static string OdfShape(ShapeKind k) => k switch
    {
        ShapeKind.RoundRect => "round-rectangle",
        ShapeKind.Ellipse => "ellipse",
        ShapeKind.Triangle => "isosceles-triangle",
        ShapeKind.RightTriangle => "right-triangle",
        ShapeKind.Diamond => "diamond",
        ShapeKind.Pentagon => "pentagon",
        ShapeKind.Hexagon => "hexagon",
        ShapeKind.Octagon => "octagon",
        ShapeKind.Star5 => "star5",
        ShapeKind.Star8 => "star8",
        ShapeKind.ArrowRight => "right-arrow",
        ShapeKind.ArrowLeft => "left-arrow",
        ShapeKind.ArrowUp => "up-arrow",
        ShapeKind.ArrowDown => "down-arrow",
        ShapeKind.Chevron => "chevron",
        ShapeKind.Parallelogram => "parallelogram",
        ShapeKind.Trapezoid => "trapezoid",
        ShapeKind.Heart => "heart",
        ShapeKind.Cloud => "cloud",
        ShapeKind.Callout => "round-rectangular-callout",
        ShapeKind.Plus => "cross",
        _ => "rectangle",
    };

    /// <summary>
    /// Reverse mapping for custom-shape types. Several related ODF names fall into one kind; for
    /// example star4 to star24 all become Star8 and are written back as "star8". Unknown names give
    /// Rect.
    /// </summary>
    static ShapeKind FromOdf(string t) => t switch
    {
        "round-rectangle" or "round-quadrat" => ShapeKind.RoundRect,
        "ellipse" or "circle" => ShapeKind.Ellipse,
        "isosceles-triangle" => ShapeKind.Triangle,
        "right-triangle" => ShapeKind.RightTriangle,
        "diamond" or "flowchart-decision" => ShapeKind.Diamond,
        "pentagon-right" or "pentagon" => ShapeKind.Pentagon,
        "hexagon" => ShapeKind.Hexagon,
        "octagon" => ShapeKind.Octagon,
        "star5" => ShapeKind.Star5,
        "star12" or "star24" or "star8" or "star4" or "star6" => ShapeKind.Star8,
        "right-arrow" => ShapeKind.ArrowRight,
        "left-arrow" => ShapeKind.ArrowLeft,
        "up-arrow" => ShapeKind.ArrowUp,
        "down-arrow" => ShapeKind.ArrowDown,
        "chevron" => ShapeKind.Chevron,
        "parallelogram" => ShapeKind.Parallelogram,
        "trapezoid" => ShapeKind.Trapezoid,
        "heart" => ShapeKind.Heart,
        "cloud" => ShapeKind.Cloud,
        "round-callout" or "round-rectangular-callout" or "rectangular-callout" => ShapeKind.Callout,
        "cross" => ShapeKind.Plus,
        _ => ShapeKind.Rect,
    };

    // ===================== Lesen =====================

    public static Presentation Read(Stream input)
    {
        using MemoryStream mem = new();
        // The whole input is copied into memory and the archive reads from that copy. The caller's
        // stream is read to its end but not disposed.
        input.CopyTo(mem);
        mem.Position = 0;
        // PackageReader keeps the archive together with the named fill images that ReadFill and
        // ReadBytes use.
        PackageReader pkg = new();
        pkg.zip = new ZipArchive(mem, ZipArchiveMode.Read);
        try
        {
            // content.xml is required, and LoadXml throws InvalidDataException without it;
            // styles.xml and meta.xml are optional.
            XElement content = pkg.LoadXml("content.xml");
            XElement? styles = pkg.zip.GetEntry("styles.xml") is not null ? pkg.LoadXml("styles.xml") : null;

            Dictionary<string, XElement> all = [];
            // content.xml styles are added before styles.xml, and TryAdd keeps the first, so an
            // automatic style in content wins over a common style of the same name. List styles
            // are looked up here too (ReadBlocks).
            foreach (XElement st in content.Descendants(Style + "style").Concat(content.Descendants(Text + "list-style"))
                .Concat(styles?.Descendants(Style + "style") ?? []))
            {
                if ((string?)st.Attribute(Style + "name") is { } nm)
                {
                    all.TryAdd(nm, st);
                }
            }
            // Maps each presentation:class on the first master page's frames to its style name,
            // with the first entry for a class winning. ElementStyles uses this map so that
            // placeholders inherit the master formatting.
            Dictionary<string, string> classStyles = [];
            foreach (XElement fr in styles?
                .Descendants(Style + "master-page").FirstOrDefault()?.Elements(Draw + "frame") ?? [])
            {
                if ((string?)fr.Attribute(Pres + "class") is { } cls
                    && (string?)fr.Attribute(Pres + "style-name") is { } stName)
                {
                    classStyles.TryAdd(cls, stName);
                }
            }
            // ElementStyles reads this context thread-statically. It stays set on this thread
            // after Read returns, until the next Read replaces it.
            _ctx = new(all, classStyles);

            // The theme starts as DesignTheme.Klar() and its colours are then adjusted from the
            // master background below.
            Presentation p = new() { Theme = DesignTheme.Klar() };
            // The title is read from meta.xml, where Write puts it as dc:title.
            if (pkg.zip.GetEntry("meta.xml") is not null)
            {
                p.Title = pkg.LoadXml("meta.xml").Descendants("{http://purl.org/dc/elements/1.1/}title").FirstOrDefault()?.Value ?? "";
            }
            // The first page-layout-properties in styles.xml gives the page size.
            XElement? pageLayout = styles?.Descendants(Style + "page-layout-properties").FirstOrDefault();
            if (pageLayout is not null)
            {
                // Page size in dip, rounded to whole numbers, with 1280 by 720 as the fallback
                // when the attributes are missing: "33.867cm" gives 1280.
                p.Width = Math.Round(Len((string?)pageLayout.Attribute(Fo + "page-width"), 1280));
                p.Height = Math.Round(Len((string?)pageLayout.Attribute(Fo + "page-height"), 720));
            }
            // Named draw:fill-image elements from both parts, styles.xml first, with TryAdd
            // keeping the first of each name. ReadFill resolves draw:fill-image-name through this
            // map.
            pkg.fillImages = [];
            foreach (XElement fi in (styles?.Descendants(Draw + "fill-image") ?? [])
                .Concat(content.Descendants(Draw + "fill-image")))
            {
                if ((string?)fi.Attribute(Draw + "name") is { } fiName
                    && (string?)fi.Attribute(Xlink + "href") is { } fiHref)
                {
                    pkg.fillImages.TryAdd(fiName, fiHref);
                }
            }
            // Background for each master page name; a master page without a name is stored under
            // "". ReadFill gives null for missing properties and for fills it cannot read.
            Dictionary<string, Background?> masterFill = [];
            foreach (XElement mp in styles?.Descendants(Style + "master-page") ?? [])
            {
                XElement? st = (string?)mp.Attribute(Draw + "style-name") is { } stName
                    && all.TryGetValue(stName, out XElement? found) ? found : null;
                Background? f = pkg.ReadFill(st?.Element(Style + "drawing-page-properties"));
                masterFill[(string?)mp.Attribute(Style + "name") ?? ""] = f;
                // Count is 1 only right after the first master page is added, so only that page
                // recolours the theme, and only when its style was found.
                if (masterFill.Count == 1 && st is not null)
                {
                    // der Hintergrund der ersten Masterfolie färbt das Design
                    if ((string?)st.Element(Style + "drawing-page-properties")?
                        .Attribute(Draw + "fill-color") is { } bgc && TryColor(bgc, out uint cbg))
                    {
                        // bg and bg2 both take the master colour, text becomes
                        // PptxWriter.ReadableOn of it, and surface is PptxWriter.Mix of bg and
                        // that text colour at 0.08.
                        p.Theme.Colors["bg"] = cbg;
                        p.Theme.Colors["bg2"] = cbg;
                        p.Theme.Colors["text"] = PptxWriter.ReadableOn(cbg);
                        p.Theme.Colors["surface"] = PptxWriter.Mix(cbg, p.Theme.Colors["text"], 0.08);
                    }
                }
            }

            // Each draw:page anywhere in content.xml becomes one slide, in document order.
            foreach (XElement pg in content.Descendants(Draw + "page"))
            {
                Slide s = new();
                // Background precedence per slide is: the master page fill (cloned so slides do
                // not share it), then the page's own style fill, then a "peldevio-background" image
                // frame read below.
                if (masterFill.TryGetValue((string?)pg.Attribute(Draw + "master-page-name") ?? "", out Background? mBg))
                {
                    s.Background = mBg?.Clone();
                }
                if ((string?)pg.Attribute(Draw + "style-name") is { } name
                    && all.TryGetValue(name, out XElement? st))
                {
                    XElement? pr = st.Element(Style + "drawing-page-properties");
                    // A readable page fill replaces the master fill; when the page fill cannot be
                    // read, the master fill stays.
                    if (pkg.ReadFill(pr) is { } bgp) s.Background = bgp;
                    if ((string?)pr?.Attribute(Pres + "visibility") == "hidden")
                    {
                        s.Hidden = true;
                    }
                    // A missing smil:type means no transition, and any unrecognised type falls
                    // back to Fade. The speed maps back as in PptxReader, and an automatic
                    // transition-type brings back its ISO duration as AdvanceAfter.
                    s.Transition = (string?)pr?.Attribute(Smil + "type") switch
                    {
                        null => TransitionKind.None,
                        "fade" => TransitionKind.Fade,
                        "pushWipe" => TransitionKind.Push,
                        "irisWipe" or "ellipseWipe" => TransitionKind.Zoom,
                        "barWipe" or "clockWipe" or "fanWipe" => TransitionKind.Wipe,
                        "slideWipe" => TransitionKind.Cover,
                        "barnDoorWipe" => TransitionKind.Flip,
                        _ => TransitionKind.Fade,
                    };
                    // Unknown or missing speeds keep the model's default TransitionSeconds.
                    s.TransitionSeconds = (string?)pr?.Attribute(Pres + "transition-speed") switch { "fast" => .35, "medium" => .6, "slow" => 1, _ => s.TransitionSeconds };
                    if ((string?)pr?.Attribute(Pres + "transition-type") == "automatic" && (string?)pr.Attribute(Pres + "duration") is { } dur)
                    {
                        // A malformed duration leaves automatic advance off.
                        try
                        {
                            s.AdvanceAfter = XmlConvert.ToTimeSpan(dur).TotalSeconds;
                        }
                        catch (Exception ex) when (ex is FormatException or OverflowException)
                        {
                        }
                    }
                }

                // Only direct children of the page are read, and each one is read on its own, so a
                // failure affects only that child.
                foreach (XElement el in pg.Elements())
                {
                    try
                    {
                        // The background frame that Write produces becomes the slide background
                        // when its picture is found. Otherwise it falls through and is read like
                        // any other frame.
                        if ((string?)el.Attribute(Draw + "name") == "peldevio-background")
                        {
                            if (el.Element(Draw + "image") is { } im)
                            {
                                byte[]? bytes = pkg.ReadBytes((string?)im.Attribute(Xlink + "href"));
                                if (bytes is not null)
                                {
                                    s.Background = new Background { Kind = FillKind.Image, Image = bytes };
                                    continue;
                                }
                            }
                        }
                        // ReadElement returns null for children that do not become elements, such
                        // as notes, unhandled element names, frames whose picture is missing, or
                        // classed placeholders without text.
                        if (ReadElement(el, all, pkg.ReadBytes) is { } parsed)
                        {
                            s.Elements.Add(parsed);
                        }
                    }
                    catch (Exception ex) when (ex is FormatException or InvalidOperationException or ArgumentException)
                    {
                        // ein fehlerhaftes Element wird übersprungen, der Rest der Folie bleibt erhalten
                    }
                }

                // Only the first frame of class "notes" inside presentation:notes is read. Its
                // paragraphs are joined with LF and the result is trimmed.
                if (pg.Element(Pres + "notes") is { } noteHost
                    && noteHost.Descendants(Draw + "frame")
                        .FirstOrDefault(f => (string?)f.Attribute(Pres + "class") == "notes") is { } noteFrame)
                {
                    s.Notes = string.Join("\n", noteFrame.Descendants(Text + "p").Select(x => x.Value)).Trim();
                }
                p.Slides.Add(s);
            }
            // A package without pages still yields a presentation, with one slide from
            // Layouts.Create("titel", p).
            if (p.Slides.Count == 0)
            {
                p.Slides.Add(Layouts.Create("titel", p));
            }
            return p;
        }
        finally
        {
            // The archive is disposed here, and the memory copy is disposed by its using
            // declaration.
            pkg.zip?.Dispose();
        }
    }

    /// <summary>
    /// Yields a style and then its ancestors through style:parent-style-name, so the most specific
    /// style comes first. A name missing from the dictionary ends the walk, and the seen set stops
    /// a cycle: A → B → A yields A and B only.
    /// </summary>
    static IEnumerable<XElement> Chain(Dictionary<string, XElement> styles, string? name)
    {
        HashSet<string> seen = [];
        while (name is not null && seen.Add(name) && styles.TryGetValue(name, out XElement? st))
        {
            yield return st;
            name = (string?)st.Attribute(Style + "parent-style-name");
        }
    }

    // Beim Lesen gültige Styles und die Styles der Masterfolie je presentation:class
    // (Titel, Untertitel, Gliederung), von denen Platzhalter ihre Formatierung erben.
    sealed record ReadCtx(
        Dictionary<string, XElement> Styles,
        Dictionary<string, string> ClassStyles);
    /// <summary>
    /// Set by Read. On a thread that has not run Read it is null, and ElementStyles then skips
    /// class styles.
    /// </summary>
    [ThreadStatic] static ReadCtx? _ctx;

    /// <summary>
    /// Collects the style chains that apply to an element, most specific first: the draw:style-name
    /// chain, then the presentation:style-name chain, then the master style for its
    /// presentation:class.
    /// </summary>
    static List<XElement> ElementStyles(XElement el, Dictionary<string, XElement> styles)
    {
        List<XElement> result = [];
        result.AddRange(Chain(styles, (string?)el.Attribute(Draw + "style-name")));
        result.AddRange(Chain(styles, (string?)el.Attribute(Pres + "style-name")));
        if ((string?)el.Attribute(Pres + "class") is { } pc
            && _ctx is not null && _ctx.ClassStyles.TryGetValue(pc, out string? classStyle))
        {
            result.AddRange(Chain(styles, classStyle));
        }
        return result;
    }

    /// <summary>
    /// Returns the first graphic-properties value for attr along the sources, so the most specific
    /// style that sets it wins.
    /// </summary>
    static string? GAttr(List<XElement> sources, XName attr)
        => sources.Select(st => (string?)st.Element(Style + "graphic-properties")?.Attribute(attr))
            .FirstOrDefault(v => v is not null);

    static Element? ReadElement(XElement el, Dictionary<string, XElement> styles, Func<string, byte[]?> readBytes)
    {
        // Notes are read by Read itself, not as slide elements.
        if (el.Name == Pres + "notes")
        {
            return null;
        }
        List<XElement> sources = ElementStyles(el, styles);
        // Merges graphic-properties from all sources into one element. Applying them from least to
        // most specific lets a specific style overwrite an inherited value.
        XElement props = new(Style + "graphic-properties");
        foreach (XElement st in sources.AsEnumerable().Reverse())
        {
            foreach (XAttribute att in st.Element(Style + "graphic-properties")?.Attributes() ?? [])
            {
                props.SetAttributeValue(att.Name, att.Value);
            }
        }

        if (el.Name == Draw + "line")
        {
            // Lines keep signed W and H (x2−x1, y2−y1), so their direction survives. The presence
            // of any marker-end makes the line an arrow. The dash is read as for shapes.
            double x1 = Len((string?)el.Attribute(Svg + "x1")), y1 = Len((string?)el.Attribute(Svg + "y1")),
                x2 = Len((string?)el.Attribute(Svg + "x2")), y2 = Len((string?)el.Attribute(Svg + "y2"));
            return new ShapeElement
            {
                Shape = (string?)props?.Attribute(Draw + "marker-end") is not null ? ShapeKind.Arrow : ShapeKind.Line,
                X = x1, Y = y1, W = x2 - x1, H = y2 - y1,
                LineColor = (string?)props?.Attribute(Svg + "stroke-color") is { } lc && TryColor(lc, out uint cl)
                        ? ColorRef.Argb(cl) : ColorRef.Theme("text"),
                LineWidth = Math.Max(1, Len((string?)props?.Attribute(Svg + "stroke-width"), 2)),
                Dash = DashOf(props),
            };
        }
        // Only frames, custom shapes, rects and ellipses go further; groups, connectors and every
        // other drawing element give null.
        if (el.Name != Draw + "frame" && el.Name != Draw + "custom-shape"
            && el.Name != Draw + "rect" && el.Name != Draw + "ellipse")
        {
            return null;
        }
        // draw:transform zurückrechnen: aus Verschiebung und Winkel den Mittelpunkt und daraus
        // die linke obere Ecke bestimmen.
        double fx = Len((string?)el.Attribute(Svg + "x")), fy = Len((string?)el.Attribute(Svg + "y"));
        // A missing width or height falls back to 200 and 100 dip.
        double fw = Len((string?)el.Attribute(Svg + "width"), 200), fh = Len((string?)el.Attribute(Svg + "height"), 100);
        double rot = 0;
        if ((string?)el.Attribute(Draw + "transform") is { } tr)
        {
            // Only the form that Write produces, a rotate followed by a translate, is recognised.
            // Any other transform leaves the plain x and y and no rotation. The translate lengths
            // may carry units and go through Len.
            Match mTr = System.Text.RegularExpressions.Regex.Match(tr,
                @"rotate\s*\(\s*(-?[\d.eE+-]+)\s*\)\s*translate\s*\(\s*(-?[\d.]+\w*)\s+(-?[\d.]+\w*)\s*\)");
            if (mTr.Success)
            {
                double ang = double.Parse(mTr.Groups[1].Value, CultureInfo.InvariantCulture);
                double translateX = Len(mTr.Groups[2].Value), translateY = Len(mTr.Groups[3].Value);
                // This inverts Write: adding the rotated half size to the translation gives the
                // centre. For translate (150, −50), a size of 200 by 100 and angle −π/2, the
                // centre is (100, 50), so X=0, Y=0 and the rotation is 90.
                double mx = translateX + (fw / 2 * Math.Cos(ang) + fh / 2 * Math.Sin(ang));
                double my = translateY + (-fw / 2 * Math.Sin(ang) + fh / 2 * Math.Cos(ang));
                fx = mx - fw / 2;
                fy = my - fh / 2;
                rot = -ang * 180 / Math.PI;
            }
        }

        // A frame with an image is either a chart, recognised by the marker at the start of
        // svg:title (given as an attribute or as a child element), or a picture.
        if (el.Element(Draw + "image") is { } im)
        {
            string title = (string?)el.Attribute(Svg + "title") ?? el.Element(Svg + "title")?.Value ?? "";
            if (title.StartsWith(PptxWriter.ChartMarker, StringComparison.Ordinal))
            {
                ChartElement ch = new() { X = fx, Y = fy, W = fw, H = fh, Rotation = rot };
                try
                {
                    // Invalid JSON after the marker falls through, and the frame is read as an
                    // ordinary picture.
                    PptxWriter.ReadChartJson(ch, title[PptxWriter.ChartMarker.Length..]);
                    return ch;
                }
                catch (System.Text.Json.JsonException)
                {
                }
            }
            // A picture reference that is missing in the package gives no element.
            byte[]? data = readBytes((string?)im.Attribute(Xlink + "href"));
            // fo:clip is read in the writer's form, four percentages top, right, bottom, left.
            // A clip in lengths is ignored.
            double[] crop = [.. Regex.Matches((string?)props.Attribute(Fo + "clip") ?? "", @"([\d.]+)%")
                .Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) / 100)];
            // The format is chosen from the bytes: a leading 0xFF gives jpeg, a leading '<' with
            // more than four bytes gives svg, and anything else gives png. Crops apply only when
            // exactly four percentages were found.
            return data is null ? null : new ImageElement
            {
                X = fx, Y = fy, W = fw, H = fh, Rotation = rot, Data = data,
                CropTop = crop.Length == 4 ? crop[0] : 0, CropRight = crop.Length == 4 ? crop[1] : 0,
                CropBottom = crop.Length == 4 ? crop[2] : 0, CropLeft = crop.Length == 4 ? crop[3] : 0,
                Format = data.Length > 2 && data[0] == 0xFF ? "jpeg" : data.Length > 4 && data[0] == '<' ? "svg" : "png",
            };
        }

        if (el.Element(Table + "table") is { } tb)
        {
            // Rows are taken from all descendants, so rows nested in row groups are read as well.
            List<XElement> rowsXml = [.. tb.Descendants(Table + "table-row")];
            TableElement t = new() { X = fx, Y = fy, W = fw, H = fh };
            foreach (XElement row in rowsXml)
            {
                // Each cell's text is read with the shared styles and no inherited run.
                t.Cells.Add([..row.Elements(Table + "table-cell")
                    .Select(c => ReadText(c, styles))]);
            }
            if (t.Cells.Count == 0)
            {
                return null;
            }
            // Ragged rows are padded to the widest row with empty 18pt cells. Column widths come
            // from the table-column styles as fractions; without one positive width per column all
            // columns get equal width. A table without rows yields no element.
            int cols = t.Cells.Max(r => r.Count);
            // Example: rows with 3 and 2 cells make cols 3, and the second row gets one empty
            // cell.
            foreach (List<TextBody> r in t.Cells)
            {
                while (r.Count < cols)
                {
                    r.Add(TextBody.Plain("", 18));
                }
            }
            // A column without a resolvable width gets Len's fallback of 0, which fails the
            // positive check and switches every column to equal widths.
            List<double> widths = [.. tb.Elements(Table + "table-column").Select(c => Len(Chain(styles, (string?)c.Attribute(Table + "style-name"))
                .Select(st => Prop(st, Style + "table-column-properties", Style + "column-width")).FirstOrDefault(v => v is not null)))];
            // Widths are normalised to fractions of their sum: 5.292cm, 5.292cm and 10.583cm give
            // 0.25, 0.25 and 0.5.
            t.ColumnWidths = widths.Count == cols && widths.All(w => w > 0) ? [.. widths.Select(w => w / widths.Sum())] : [.. Enumerable.Repeat(1d / cols, cols)];
            return t;
        }

        // Everything else becomes a shape. Custom shapes take their kind from enhanced-geometry,
        // draw:ellipse becomes an ellipse, and frames and rects keep the model's default kind.
        ShapeElement shape = new() { X = fx, Y = fy, W = fw, H = fh, Rotation = rot };
        if (el.Name == Draw + "custom-shape")
        {
            shape.Shape = FromOdf((string?)el.Element(Draw + "enhanced-geometry")?.Attribute(Draw + "type") ?? "rectangle");
        }
        else if (el.Name == Draw + "ellipse")
        {
            shape.Shape = ShapeKind.Ellipse;
        }
        if (props is not null)
        {
            // A missing draw:fill counts as solid, so a bare fill-color still gives the shape a
            // fill. Non-solid fills leave the default. A draw:opacity below 100% sets the alpha:
            // "50%" gives 128.
            if (((string?)props.Attribute(Draw + "fill")) is "solid" or null
                && (string?)props.Attribute(Draw + "fill-color") is { } c && TryColor(c, out uint argb))
            {
                // Opacity goes through Len, so "50%" parses as 50, and a missing opacity counts as
                // 100. The value is clamped to 0–100 before scaling to 0–255.
                double opacity = Math.Clamp(Len((string?)props.Attribute(Draw + "opacity"), 100), 0, 100);
                // Example: 50% gives Math.Round(127.5), which is 128 because the default rounds to
                // even, and that becomes the alpha byte over the RGB.
                shape.Fill = Background.Solid(ColorRef.Argb(argb & 0xFFFFFF | (uint)Math.Round(opacity / 100 * 255) << 24));
            }
            shape.Shadow = (string?)props.Attribute(Draw + "shadow") == "visible";
            // An outline is read only for solid or dash strokes with a parseable colour; otherwise
            // LineColor, LineWidth and Dash keep the model defaults.
            if (((string?)props.Attribute(Draw + "stroke")) is "solid" or "dash"
                && (string?)props.Attribute(Svg + "stroke-color") is { } lc && TryColor(lc, out uint cl))
            {
                shape.LineColor = ColorRef.Argb(cl);
                shape.LineWidth = Math.Max(1, Len((string?)props.Attribute(Svg + "stroke-width"), 2));
                shape.Dash = DashOf(props);
            }
            shape.Text.Anchor = (string?)props.Attribute(Draw + "textarea-vertical-align") switch
            {
                "middle" => VAnchor.Middle,
                "bottom" => VAnchor.Bottom,
                _ => VAnchor.Top,
            };
        }
        // The text of a text box lies in draw:text-box, while a custom shape holds its paragraphs
        // directly.
        XElement textHost = el.Element(Draw + "text-box") ?? el;
        // The seed run collects text-properties from the same style sources, least specific first,
        // so paragraphs start from the master and graphic style formatting before their own styles
        // apply.
        TextRun seed = new();
        foreach (XElement st in sources.AsEnumerable().Reverse())
        {
            seed = RunFrom(st, seed);
        }
        // ReadText builds a new body, so the anchor read above is passed in to keep it.
        shape.Text = ReadText(textHost, styles, shape.Text.Anchor, seed);
        // The fo:padding-* insets; a missing one keeps the model default.
        shape.Text.InsetLeft = Len((string?)props.Attribute(Fo + "padding-left"), shape.Text.InsetLeft);
        shape.Text.InsetRight = Len((string?)props.Attribute(Fo + "padding-right"), shape.Text.InsetRight);
        shape.Text.InsetTop = Len((string?)props.Attribute(Fo + "padding-top"), shape.Text.InsetTop);
        shape.Text.InsetBottom = Len((string?)props.Attribute(Fo + "padding-bottom"), shape.Text.InsetBottom);
        // Der Platzhaltername (draw:name="peldevio-…") wird beim Schreiben gesetzt und hier zurückgelesen.
        string ph = (string?)el.Attribute(Draw + "name") ?? "";
        // The "peldevio-" prefix written by Name is stripped. A presentation:class of
        // title, subtitle or outline overrides the name.
        if (ph.StartsWith("peldevio-"))
        {
            shape.Placeholder = ph["peldevio-".Length..];
        }
        string? cls = (string?)el.Attribute(Pres + "class");
        if (cls == "title")
        {
            shape.Placeholder = "title";
            shape.Text.Heading = true;
        }
        else if (cls == "subtitle")
        {
            shape.Placeholder = "subtitle";
        }
        else if (cls is "outline")
        {
            shape.Placeholder = "body";
        }
        // A title placeholder known only from its "peldevio-" name is marked as a heading too, so
        // on writing its runs default to the heading font.
        if (shape.Placeholder == "title")
        {
            shape.Text.Heading = true;
        }
        // Placeholders that come from a presentation:class and carry no text are dropped. Named
        // "peldevio-" placeholders and unclassed shapes are kept even when empty.
        if (cls is not null && shape.Text.IsEmpty)
        {
            return null;
        }
        return shape;
    }

    static TextBody ReadText(XElement host, Dictionary<string, XElement> styles,
        VAnchor anchor = VAnchor.Top, TextRun? inherited = null)
    {
        // ReadBlocks fills this body through the shared TextState. A host without any paragraph
        // still gets one empty paragraph, so the body is never empty.
        TextBody body = new() { Paragraphs = [], Anchor = anchor };
        TextState state = new() { styles = styles, inherited = inherited, body = body };
        ReadBlocks(host, 0, ref state);
        if (body.Paragraphs.Count == 0)
        {
            body.Paragraphs.Add(new Paragraph());
        }
        return body;
    }

    /// <summary>
    /// draw:stroke "dash" gives Dash, or Dot when its draw:stroke-dash is the "Dot" style Write
    /// defines. Any other stroke is Solid.
    /// </summary>
    static LineDash DashOf(XElement? props) => (string?)props?.Attribute(Draw + "stroke") != "dash" ? LineDash.Solid
        : (string?)props!.Attribute(Draw + "stroke-dash") == "Dot" ? LineDash.Dot : LineDash.Dash;

    /// <summary>
    /// Applies one style's text-properties to a copy of run, so the caller's run is never changed.
    /// A style without text-properties returns the same instance. Only point sizes are read: "12pt"
    /// sets 12, while "16px" leaves the size as it was.
    /// </summary>
    static TextRun RunFrom(XElement style, TextRun run)
    {
        XElement? tp = style.Element(Style + "text-properties");
        if (tp is null)
        {
            return run;
        }
        run = run.Clone();
        if ((string?)tp.Attribute(Fo + "font-size") is { } size && size.EndsWith("pt")
            && double.TryParse(size[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out double pt))
        {
            run.Size = pt;
        }
        if ((string?)tp.Attribute(Fo + "font-weight") is { } fw)
        {
            // "bold" and the weights 600 to 900 count as bold; any other explicit weight, such as
            // "normal" or "400", clears bold.
            run.Bold = fw is "bold" or "600" or "700" or "800" or "900";
        }
        if ((string?)tp.Attribute(Fo + "font-style") is { } fst)
        {
            run.Italic = fst is "italic" or "oblique";
        }
        if ((string?)tp.Attribute(Style + "text-underline-style") is { } u && u != "none")
        {
            run.Underline = true;
        }
        if ((string?)tp.Attribute(Style + "text-line-through-style") is { } s && s != "none")
        {
            run.Strike = true;
        }
        if ((string?)tp.Attribute(Fo + "color") is { } c && TryColor(c, out uint argb))
        {
            run.Color = ColorRef.Argb(argb);
        }
        if ((string?)tp.Attribute(Fo + "background-color") is { } hc && TryColor(hc, out uint hl))
        {
            run.Highlight = ColorRef.Argb(hl);
        }
        // font-family wins over style:font-name, and quoted family names lose their surrounding
        // quotes.
        if ((string?)tp.Attribute(Fo + "font-family") is { } ff)
        {
            run.Font = ff.Trim('\'', '"');
        }
        else if ((string?)tp.Attribute(Style + "font-name") is { } fon)
        {
            run.Font = fon;
        }
        return run;
    }

    /// <summary>
    /// Reads one attribute from a named properties child of a style; the result is null when either
    /// the child or the attribute is missing.
    /// </summary>
    static string? Prop(XElement style, XName propsElement, XName attr)
        => (string?)style.Element(propsElement)?.Attribute(attr);

    /// <summary>
    /// Accepts only six hex digits, with or without '#', and makes the colour opaque: "#336699"
    /// gives 0xFF336699. Three-digit forms and colour names are rejected.
    /// </summary>
    static bool TryColor(string s, out uint argb)
    {
        argb = 0;
        s = s.Trim().TrimStart('#');
        if (s.Length != 6 || !uint.TryParse(s, NumberStyles.HexNumber, null, out uint rgb)) return false;
        argb = 0xFF000000 | rgb;
        return true;
    }

    // ===================== Lesezustand und Längen =====================

    /// Lesezustand für Text: Styles, geerbte Zeichenformatierung und der entstehende Textkörper
    struct ParagraphState { public Paragraph para; }
    /// <summary>
    /// Passed by ref through ReadBlocks, ReadParagraph and ReadRuns. body is the TextBody that
    /// every paragraph is added to, and inherited is the base run taken from the element styles.
    /// </summary>
    struct TextState { public Dictionary<string, XElement> styles; public TextRun? inherited; public TextBody body; }

    /// Längenangabe wie „2.54cm" oder „96pt" in dip umrechnen
    static double Len(string? s, double fallback = 0)
    {
        // Returns the fallback for null, blank or non-numeric input. The number is the leading run
        // of digits, signs, points and exponent letters; an 'e' followed by a letter ends it, so
        // "2em" reads 2 with the unit "em".
        if (string.IsNullOrWhiteSpace(s))
        {
            return fallback;
        }
        s = s.Trim();
        int i = 0;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] is '.' or '-' or '+'
            or 'E' or 'e') && (s[i] is not ('E' or 'e') || i + 1 >= s.Length
            || !char.IsLetter(s[i + 1]) || s[i + 1] == '-'))
        {
            i++;
        }
        if (!double.TryParse(s[..i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
        {
            return fallback;
        }
        // Any other unit, including "%", "px" and no unit at all, returns the bare number:
        // "2.54cm" gives 96, "12pt" gives 16, "1in" gives 96, and "50%" gives 50.
        return s[i..] switch
        {
            "cm" => v * DipPerCm,
            "mm" => v * DipPerCm / 10,
            "in" or "inch" => v * 96,
            "pt" => v * 96 / 72,
            "pc" => v * 16,
            _ => v,
        };
    }

    // ===================== Absätze und Listen =====================

    static void ReadBlocks(XElement node, int level, ref TextState state)
    {
        // Walks block children in order: paragraphs and headings become paragraphs at the current
        // level, lists are read item by item, and other block elements are skipped.
        foreach (XElement c in node.Elements())
        {
            if (c.Name == Text + "p" || c.Name == Text + "h")
            {
                ReadParagraph(c, level, BulletKind.None, ref state);
            }
            else if (c.Name == Text + "list")
            {
                // Items of a list whose style numbers this level are Number, all others Bullet.
                BulletKind kind = state.styles.TryGetValue((string?)c.Attribute(Text + "style-name") ?? "", out XElement? ls)
                    && ls.Elements(Text + "list-level-style-number").Any(x => (int?)x.Attribute(Text + "level") == level + 1)
                    ? BulletKind.Number : BulletKind.Bullet;
                // Inside each item only paragraphs and nested lists are read; a heading inside an
                // item is skipped.
                foreach (XElement it in c.Elements(Text + "list-item"))
                {
                    foreach (XElement o in it.Elements())
                    {
                        if (o.Name == Text + "p")
                        {
                            ReadParagraph(o, level, kind, ref state);
                        }
                        else if (o.Name == Text + "list")
                        {
                            // The nested list is wrapped in a temporary element, so ReadBlocks
                            // sees it as a list child one level deeper. LINQ to XML copies a node
                            // that already has a parent, so the source tree is not changed.
                            ReadBlocks(new XElement("w", o), level + 1, ref state);
                        }
                    }
                }
            }
        }
    }

    static void ReadParagraph(XElement pe, int level, BulletKind bullet, ref TextState state)
    {
        // The level and bullet come from list nesting and may be raised or replaced below.
        ParagraphState current = new() { para = new Paragraph { Runs = [], Level = level, Bullet = bullet } };
        double indent = 0;
        if ((string?)pe.Attribute(Text + "style-name") is { } styleName && state.styles.TryGetValue(styleName, out XElement? pst))
        {
            // Alignment, spacing and indent come from the paragraph's own style only, not from its
            // parents. "right" is accepted alongside "end".
            current.para.Align = Prop(pst, Style + "paragraph-properties", Fo + "text-align") switch
            {
                "center" => HAlign.Center,
                "end" or "right" => HAlign.Right,
                "justify" => HAlign.Justify,
                _ => HAlign.Left,
            };
            // fo:margin-bottom is the space after (in points), a percentage fo:line-height the
            // line spacing: "150%" gives 1.5.
            current.para.SpaceAfter = Math.Round(Len(Prop(pst, Style + "paragraph-properties", Fo + "margin-bottom"),
                current.para.SpaceAfter * 96 / 72) * 72 / 96, 1);
            if (Prop(pst, Style + "paragraph-properties", Fo + "line-height") is { } lh && lh.EndsWith('%'))
            {
                current.para.LineSpacing = Len(lh) / 100;
            }
            indent = Len(Prop(pst, Style + "paragraph-properties", Fo + "margin-left"));
        }
        // Run formatting starts from the inherited element run. The paragraph's style chain is
        // then applied from its root ancestor down, so the paragraph's own style is applied last.
        TextRun style = (state.inherited ?? new TextRun()).Clone();
        foreach (XElement st in Chain(state.styles, (string?)pe.Attribute(Text + "style-name")).Reverse())
        {
            style = RunFrom(st, style);
        }
        ReadRuns(pe, style, ref state, ref current);
        string pText = current.para.Text;
        // Literal bullet prefixes written by TextXml are recognised only outside lists. The first
        // run, which holds the prefix text node, loses its first two characters.
        if (bullet == BulletKind.None && (pText.StartsWith("• ") || pText.StartsWith("✓ ")))
        {
            current.para.Bullet = pText[0] == '✓' ? BulletKind.Check : BulletKind.Bullet;
            current.para.Runs[0].Text = current.para.Runs[0].Text.Length >= 2 ? current.para.Runs[0].Text[2..] : "";
        }
        // The writer indents 28 dip a level plus one step for a bullet (TextXml). List nesting
        // gives the least level.
        current.para.Level = Math.Max(level, (int)Math.Round(indent / 28) - (current.para.Bullet != BulletKind.None ? 1 : 0));
        // A paragraph without text still keeps one empty run that carries its style, so its size
        // and font survive.
        if (current.para.Runs.Count == 0)
        {
            current.para.Runs.Add(style);
        }
        current.para.Normalize();
        state.body.Paragraphs.Add(current.para);
    }

    // ===================== Textläufe =====================

    static void ReadRuns(XElement node, TextRun style, ref TextState state, ref ParagraphState current)
    {
        // Flattens inline content into runs. Each text node and each inline element below works on
        // a clone of the current style, so no two runs share an instance.
        foreach (XNode n in node.Nodes())
        {
            if (n is XText t)
            {
                TextRun r = style.Clone();
                r.Text = t.Value;
                current.para.Runs.Add(r);
            }
            else if (n is XElement e)
            {
                if (e.Name == Text + "span")
                {
                    // The span's style chain is applied root first onto a copy, so nested spans
                    // build on the outer span's formatting.
                    string sid = (string?)e.Attribute(Text + "style-name") ?? "";
                    TextRun rs = style.Clone();
                    foreach (XElement st in Chain(state.styles, sid).Reverse())
                    {
                        rs = RunFrom(st, rs);
                    }
                    ReadRuns(e, rs, ref state, ref current);
                }
                else if (e.Name == Text + "s")
                {
                    TextRun sp = style.Clone();
                    // text:s stands for c spaces, default 1, clamped to 0–65535: c="3" gives three
                    // spaces and c="-2" gives none.
                    sp.Text = new string(' ', Math.Clamp((int?)e.Attribute(Text + "c") ?? 1, 0, ushort.MaxValue));
                    current.para.Runs.Add(sp);
                }
                else if (e.Name == Text + "tab")
                {
                    TextRun tab = style.Clone();
                    tab.Text = "\t";
                    current.para.Runs.Add(tab);
                }
                else if (e.Name == Text + "a")
                {
                    TextRun linked = style.Clone();
                    linked.Link = (string?)e.Attribute(Xlink + "href");
                    ReadRuns(e, linked, ref state, ref current);
                }
                else if (e.Name == Text + "line-break")
                {
                    TextRun br = style.Clone();
                    // A line break becomes a single space, so the paragraph stays one line in the
                    // model.
                    br.Text = " ";
                    current.para.Runs.Add(br);
                }
                else
                {
                    // Any other inline element is read for its text, with the surrounding style.
                    ReadRuns(e, style, ref state, ref current);
                }
            }
        }
    }

    /// <summary>
    /// Holds the open archive and the map from fill image names to paths for the length of one
    /// Read.
    /// </summary>
    sealed class PackageReader
    {
        public ZipArchive zip = null!;
        public Dictionary<string, string> fillImages = null!;

        public XElement LoadXml(string name)
        {
            ZipArchiveEntry entry = zip.GetEntry(name)
                ?? throw new InvalidDataException(name + " fehlt – keine OpenDocument-Präsentation.");
            using Stream s = entry.Open();
            // PreserveWhitespace keeps whitespace-only text nodes, so the spaces between spans
            // survive as runs.
            return XDocument.Load(s, LoadOptions.PreserveWhitespace).Root!;
        }

        public byte[]? ReadBytes(string? href)
        {
            if (href is null)
            {
                return null;
            }
            // Package references may start with "./" or "/". All leading dots and slashes are
            // trimmed before the lookup, so "./Pictures/a.png" becomes "Pictures/a.png".
            ZipArchiveEntry? entry = zip.GetEntry(href.TrimStart('.', '/'));
            if (entry is null)
            {
                return null;
            }
            using Stream s = entry.Open();
            using MemoryStream ms = new();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Turns drawing-page properties into a background. Bitmap fills are resolved through the
        /// named fill image, with an optional tile width; solid and gradient fills become an opaque
        /// solid colour from fill-color; anything else gives null.
        /// </summary>
        public Background? ReadFill(XElement? props)
        {
            if (props is null)
            {
                return null;
            }
            string? fill = (string?)props.Attribute(Draw + "fill");
            if (fill == "bitmap" && (string?)props.Attribute(Draw + "fill-image-name") is { } name
                && fillImages.TryGetValue(name, out string? href) && ReadBytes(href) is { } picture)
            {
                Background f = new() { Kind = FillKind.Image, Image = picture };
                // Unless the image is stretched, a positive fill-image-width becomes the tile size
                // in dip. Write only turns backgrounds with a tile of 0 or less into a full-slide
                // frame.
                if ((string?)props.Attribute(Style + "repeat") != "stretch"
                    && (string?)props.Attribute(Draw + "fill-image-width") is { } w && Len(w) > 0)
                {
                    f.Tile = Len(w);
                }
                return f;
            }
            // A gradient keeps only its draw:fill-color, and the gradient definition itself is not
            // read.
            if ((fill == "solid" || fill == "gradient")
                && (string?)props.Attribute(Draw + "fill-color") is { } c && TryColor(c, out uint argb))
            {
                return Background.Solid(ColorRef.Argb(argb));
            }
            return null;
        }
    }
}
