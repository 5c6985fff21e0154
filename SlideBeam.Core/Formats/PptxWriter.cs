/*
 * Converts a Presentation model into a PowerPoint package: Write creates one presentation part,
 * one slide master with a single blank layout and a shared theme, and a notes master with its own
 * theme, then adds one slide part per model slide. For each slide, SlideXml builds the slide XML
 * by sending every element to ShapeXml, PictureXml or TableXml. These share a per-slide
 * SlideContext that hands out shape IDs and collects animations, and they add image parts and
 * hyperlink relationships to the slide part as side effects. Feed then serializes the XML into the
 * part, and a timing tree is appended for the collected animations. Charts become pictures whose
 * description carries ChartMarker plus JSON from ChartJson, which ReadChartJson reads back.
 */
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SlideBeam.Core.Model;
using static SlideBeam.Core.Formats.Pptx;

namespace SlideBeam.Core.Formats;

/// <summary>
/// Erzeugt aus der Modell-Folie ein vollwertiges PPTX-Paket (OpenXML).
/// Diagramme werden als Bilder mit dem Marker <c>slidebeam-chart:</c> abgelegt:
/// Die Vorschau kann daraus ein Diagramm rendern, PowerPoint zeigt das Vorschaubild.
/// Die Quelldaten liegen in der Beschreibung des Bildes.
/// Hyperlinks, Speaker Notes und Übergänge werden zugeordnet, soweit PowerPoint sie kennt.
/// </summary>
public static class PptxWriter
{
    /// <summary>
    /// Prefix written before the chart JSON in a picture's descr attribute; text after the prefix
    /// is the same JSON format that ReadChartJson parses.
    /// </summary>
    public const string ChartMarker = "slidebeam-chart:";

    /// <summary>Schreibt die Präsentation als einziges PPTX in <paramref name="output"/>.</summary>
    public static void Write(Stream output, Presentation p, Func<ChartElement, byte[]>? renderChart = null)
    {
        // Because doc is disposed only when Write returns, everything set later, including the
        // package properties at the end, is part of the saved package.
        using var doc = PresentationDocument.Create(output, PresentationDocumentType.Presentation);
        var pres = doc.AddPresentationPart();
        var t = p.Theme;
        var dark = t.IsDark;

        // Master + Layout + Designtheme
        var master = pres.AddNewPart<SlideMasterPart>("rIdMaster");
        // The theme part is created under the master and then attached to the presentation part as
        // well, so both point at one shared theme part.
        var theme = master.AddNewPart<ThemePart>("rIdTheme");
        Feed(theme, ThemeXml(t));
        pres.AddPart(theme, "rIdTheme1");

        // The id rIdLayout1 must match the sldLayoutId entry that MasterXml writes, and the layout
        // gets a back-reference to the master under rIdMaster.
        var layout = master.AddNewPart<SlideLayoutPart>("rIdLayout1");
        layout.AddPart(master, "rIdMaster");
        Feed(layout, LayoutXml());
        // The master is fed after the layout relationship exists, because its XML lists the layout
        // by that relationship id.
        Feed(master, MasterXml(t, dark));

        // Notizenmaster + Notizentheme
        var notesMaster = pres.AddNewPart<NotesMasterPart>("rIdNotesMaster");
        var notesTheme = notesMaster.AddNewPart<ThemePart>("rIdTheme");
        Feed(notesTheme, ThemeXml(DesignTheme.Klar())); // Notizen immer hell/neutral
        Feed(notesMaster, NotesMasterXml());

        // Slide IDs start at 256 and increase by one per slide, while relationship ids are
        // rIdSlide1, rIdSlide2 and so on; for example, the third slide gets id 258 and rIdSlide3.
        var sldIds = new XElement(P + "sldIdLst");
        uint id = 256;
        var n = 0;
        foreach (var slide in p.Slides)
        {
            n++;
            var part = pres.AddNewPart<SlidePart>("rIdSlide" + n);
            part.AddPart(layout, "rIdLayout");
            // A new context per slide means shape IDs restart at 2 and only this slide's
            // animations reach its timing tree.
            var ctx = new SlideContext(part, t);
            // Building the XML also adds image parts and hyperlink relationships to part, so it
            // must run before Feed writes the XML that refers to them.
            var root = SlideXml(p, slide, ctx, renderChart);

            // Hyperlinks/Diagramme/… sind erst nach SlideXml registriert — damit die rIds im Part landen,
            // die im XML stehen; Relationships müssen außerhalb des Part-XML angelegt sein.
            Feed(part, root);
            // Notes consisting only of whitespace produce no notes slide; otherwise the untrimmed
            // text is written.
            if (slide.Notes.Trim().Length > 0)
            {
                // The notes slide links back to its slide and to the shared notes master, and the
                // two ids match what the notes XML expects.
                var np = part.AddNewPart<NotesSlidePart>("rIdNotes");
                np.AddPart(part, "rIdSlide");
                np.AddPart(notesMaster, "rIdNotesMaster");
                Feed(np, NotesXml(slide.Notes));
            }
            // Entries are appended in the order of p.Slides, and that order becomes the slide
            // order in the file.
            sldIds.Add(new XElement(P + "sldId", new XAttribute("id", id++), new XAttribute(R + "id", "rIdSlide" + n)));
        }

        // The slide size comes from the model's Width and Height through Pptx.Emu, while the notes
        // page size and the master id are fixed values.
        var presXml = new XElement(P + "presentation",
            new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "r", R),
            new XAttribute(XNamespace.Xmlns + "p", P), new XAttribute("saveSubsetFonts", "1"),
            new XElement(P + "sldMasterIdLst", new XElement(P + "sldMasterId", new XAttribute("id", "2147483648"),
                new XAttribute(R + "id", "rIdMaster"))),
            new XElement(P + "notesMasterIdLst", new XElement(P + "notesMasterId", new XAttribute(R + "id", "rIdNotesMaster"))),
            sldIds,
            new XElement(P + "sldSz", new XAttribute("cx", Pptx.Emu(p.Width)), new XAttribute("cy", Pptx.Emu(p.Height))),
            new XElement(P + "notesSz", new XAttribute("cx", 6858000), new XAttribute("cy", 9144000)),
            new XElement(P + "defaultTextStyle", new XElement(A + "defPPr", new XElement(A + "defRPr",
                new XAttribute("lang", "de-DE")))));
        // The presentation part is fed last because sldIds is filled during the slide loop.
        Feed(pres, presXml);

        // If the model has no title, the first line of the first non-empty title placeholder is
        // used; with none found, the title is empty.
        doc.PackageProperties.Title = p.Title.Length > 0 ? p.Title
            : FirstTitle(p);
        doc.PackageProperties.Creator = p.Author.Length > 0 ? p.Author : "SlideBeam";
        // Created and Modified get the same UTC instant.
        doc.PackageProperties.Created = doc.PackageProperties.Modified = DateTime.UtcNow;
    }

    /// <summary>Erster nicht-leerer Titeltext — als Fallback für den Dokumenttitel.</summary>
    static string FirstTitle(Presentation p) => p.Slides.SelectMany(s => s.Elements)
        .OfType<ShapeElement>().FirstOrDefault(e => e.Placeholder == "title" && !e.Text.IsEmpty)?.Text.PlainText
        .Split('\n')[0] ?? "";

    /// <summary>Zustand pro Folie: Part, Theme, nächste Shape-ID und vorgemerkte Animationen.</summary>
    sealed class SlideContext
    {
        /// <summary>
        /// NextId starts at 2 because id 1 belongs to the group shape that SlideXml writes at the
        /// root of every shape tree.
        /// </summary>
        public SlideContext(SlidePart part, DesignTheme theme) { Part = part; Theme = theme; NextId = 2; }
        /// <summary>
        /// NvProps advances this counter once per element; callers read it before calling NvProps,
        /// so a name like "Form 5" matches shape id 5.
        /// </summary>
        public uint NextId;
        public SlidePart Part { get; }
        public DesignTheme Theme { get; }
        /// <summary>
        /// Each entry pairs a shape id with its animation kind in element order, and TimingXml
        /// plays them in this order, one click per entry.
        /// </summary>
        public readonly List<(uint Id, AnimationKind Kind)> Animations = [];
    }

    /// <summary>
    /// Serializes root as UTF-8 without a byte-order mark under a standalone XML declaration, then
    /// rewinds the stream so FeedData reads it from the start.
    /// </summary>
    static void Feed(OpenXmlPart part, XElement root)
    {
        using var ms = new MemoryStream();
        using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(w);
        ms.Position = 0;
        part.FeedData(ms);
    }

    /// <summary>
    /// Builds the full slide element; elements are emitted in model order, so later elements are
    /// drawn above earlier ones.
    /// </summary>
    static XElement SlideXml(Presentation p, Slide slide, SlideContext ctx, Func<ChartElement, byte[]>? renderChart)
    {
        // The root group has id 1 and an all-zero transform, so child coordinates are slide
        // coordinates.
        var tree = new XElement(P + "spTree",
            new XElement(P + "nvGrpSpPr", new XElement(P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")),
                new XElement(P + "cNvGrpSpPr"), new XElement(P + "nvPr")),
            new XElement(P + "grpSpPr", new XElement(A + "xfrm",
                new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                new XElement(A + "ext", new XAttribute("cx", 0), new XAttribute("cy", 0)),
                new XElement(A + "chOff", new XAttribute("x", 0), new XAttribute("y", 0)),
                new XElement(A + "chExt", new XAttribute("cx", 0), new XAttribute("cy", 0)))));
        foreach (var element in slide.Elements)
        {
            // Element types not listed produce null and are skipped, and charts are always stored
            // as a PNG part, using the placeholder image when no renderer is given.
            var el = element switch
            {
                ShapeElement s => ShapeXml(s, ctx),
                ImageElement i => PictureXml(i, ctx, i.Data, i.Format, null),
                TableElement tb => TableXml(tb, ctx),
                ChartElement c => PictureXml(c, ctx, renderChart?.Invoke(c) ?? Placeholder(), "png", ChartMarker + ChartJson(c)),
                _ => null,
            };
            if (el != null) tree.Add(el);
        }

        // A slide without its own background falls back to the theme default, so every slide
        // writes an explicit bg element.
        var bg = slide.Background ?? DefaultBackground(ctx.Theme);
        // A null attribute is ignored by XElement, so show="0" appears only on hidden slides.
        var sld = new XElement(P + "sld",
            new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "r", R),
            new XAttribute(XNamespace.Xmlns + "p", P),
            slide.Hidden ? new XAttribute("show", "0") : null,
            new XElement(P + "cSld",
                new XElement(P + "bg", new XElement(P + "bgPr", FillXml(bg, ctx), new XElement(A + "effectLst"))),
                tree),
            new XElement(P + "clrMapOvr", new XElement(A + "masterClrMapping")));
        // The transition is appended before the timing element, which is the order the slide
        // schema requires.
        var trans = TransitionXml(slide);
        if (trans != null) sld.Add(trans);
        // A timing tree is added only if at least one element on this slide registered an
        // animation.
        if (ctx.Animations.Count > 0) sld.Add(TimingXml(ctx.Animations));
        return sld;
    }

    /// <summary>Standardhintergrund: Verlauf, wenn das Theme es vorsieht, sonst einfache Fläche.</summary>
    public static Background DefaultBackground(DesignTheme t) => t.GradientBackground
        ? Background.Gradient(ColorRef.Theme("bg"), ColorRef.Theme("bg2"), t.GradientAngle)
        : Background.Solid(ColorRef.Theme("bg"));

    /// <summary>Nicht-visuelle Eigenschaften samt Hyperlink; merkt Animationen für die Zeitachse vor.</summary>
    static XElement NvProps(Element e, SlideContext ctx, string name, XElement cnv, string? descr = null)
    {
        // The animation is recorded under the same id written to cNvPr, which is how TimingXml
        // targets this shape.
        var id = ctx.NextId++;
        if (e.Animation != AnimationKind.None) ctx.Animations.Add((id, e.Animation));
        var cNvPr = new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", name));
        if (descr != null) cNvPr.Add(new XAttribute("descr", descr));
        if (!string.IsNullOrEmpty(e.Link))
        {
            // Each link adds its own external relationship, even if the same URL already occurs on
            // the slide.
            var rel = ctx.Part.AddHyperlinkRelationship(new Uri(e.Link!, UriKind.RelativeOrAbsolute), true);
            cNvPr.Add(new XElement(A + "hlinkClick", new XAttribute(R + "id", rel.Id)));
        }
        // The wrapper element has no namespace and never reaches the output: callers copy its
        // Elements() into nvSpPr, nvPicPr or nvGraphicFramePr.
        return new XElement("nv", cNvPr, cnv, new XElement(P + "nvPr"));
    }

    /// <summary>
    /// Rotation is written in 60000ths of a degree, e.g. 15° → 900000, and is left out below 0.01°.
    /// Width and height are at least 1, except for flipable lines, which may be 0: their offset is
    /// the minimum corner, the extent |W|×|H|, and a negative W or H sets flipH or flipV.
    /// </summary>
    static XElement Xfrm(Element e, bool flipable = false)
    {
        // For example, a flipable line with X=100 and W=-40 gets off x=60, cx for 40 and
        // flipH="1"; a normal shape with W=0 gets cx for 1.
        return new XElement(A + "xfrm",
            Math.Abs(e.Rotation) > 0.01 ? new XAttribute("rot", Pptx.I(e.Rotation * 60000)) : null,
            flipable && e.W < 0 ? new XAttribute("flipH", "1") : null, flipable && e.H < 0 ? new XAttribute("flipV", "1") : null,
            new XElement(A + "off", new XAttribute("x", Pptx.Emu(Math.Min(e.X, e.X + e.W))), new XAttribute("y", Pptx.Emu(Math.Min(e.Y, e.Y + e.H)))),
            new XElement(A + "ext", new XAttribute("cx", Pptx.Emu(Math.Max(flipable ? 0 : 1, Math.Abs(e.W)))),
                new XAttribute("cy", Pptx.Emu(Math.Max(flipable ? 0 : 1, Math.Abs(e.H))))));
    }

    /// <summary>
    /// Names for known placeholder roles; null lets ShapeXml fall back to text box or generic shape
    /// naming.
    /// </summary>
    static string? PlaceholderName(string? ph) => ph switch
    {
        "title" => "Titel", "subtitle" => "Untertitel", "body" => "Text", "picture" => "Bild", "number" => "Foliennummer", _ => null,
    };

    static XElement ShapeXml(ShapeElement s, SlideContext ctx)
    {
        // The generated name is only a label, and the following number is the id the shape will
        // receive.
        var name = PlaceholderName(s.Placeholder) ?? (s.IsTextBox ? "Textfeld" : "Form");
        var cnv = NvProps(s, ctx, name + " " + ctx.NextId, new XElement(P + "cNvSpPr",
            s.IsTextBox ? new XAttribute("txBox", "1") : null));

        // Only rounded rectangles get an adjust value: Corner is clamped to 0–0.5 and scaled by
        // 100000, so 0.25 gives 25000 and 0.8 is capped at 50000.
        var geom = new XElement(A + "prstGeom", new XAttribute("prst", Pptx.Prst(s.Shape)),
            new XElement(A + "avLst", s.Shape == ShapeKind.RoundRect
                ? new XElement(A + "gd", new XAttribute("name", "adj"),
                    new XAttribute("fmla", "val " + Pptx.I(Math.Clamp(s.Corner, 0, 0.5) * 100000))) : null));

        // Lines use the flipable transform and never get a fill, while every other shape writes
        // its fill through FillXml.
        var spPr = new XElement(P + "spPr", Xfrm(s, s.IsLine), geom,
            s.IsLine ? new XElement(A + "noFill") : FillXml(s.Fill, ctx));
        // Without a line color, an explicit no-fill outline is written; Dash selects "dash", and
        // any other non-solid style becomes "sysDot".
        if (s.LineColor is { } lc)
        {
            var ln = new XElement(A + "ln", new XAttribute("w", Pptx.Emu(s.LineWidth)),
                new XElement(A + "solidFill", ColorXml(lc, ctx)));
            if (s.Dash != LineDash.Solid)
                ln.Add(new XElement(A + "prstDash", new XAttribute("val", s.Dash == LineDash.Dash ? "dash" : "sysDot")));
            // The triangle tail is written only for arrows that also have a line color.
            if (s.Shape == ShapeKind.Arrow) ln.Add(new XElement(A + "tailEnd", new XAttribute("type", "triangle")));
            spPr.Add(ln);
        }
        else spPr.Add(new XElement(A + "ln", new XElement(A + "noFill")));
        if (s.Shadow) spPr.Add(ShadowXml());

        // Lines get no text body, while every other shape gets one, even when its text is empty.
        var sp = new XElement(P + "sp", new XElement(P + "nvSpPr", cnv.Elements()), spPr);
        if (!s.IsLine) sp.Add(TxBodyXml(P + "txBody", s.Text, ctx));
        return sp;
    }

    /// <summary>
    /// A fixed black drop shadow shared by shapes and pictures that has no theme colors.
    /// </summary>
    static XElement ShadowXml() => new(A + "effectLst", new XElement(A + "outerShdw",
        new XAttribute("blurRad", 228600), new XAttribute("dist", 76200), new XAttribute("dir", 5400000),
        new XAttribute("algn", "t"), new XAttribute("rotWithShape", "0"),
        new XElement(A + "srgbClr", new XAttribute("val", "000000"),
            new XElement(A + "alpha", new XAttribute("val", 45000)))));

    /// <summary>
    /// Format names are matched exactly against the listed strings, and anything else is stored as
    /// PNG.
    /// </summary>
    static XElement PictureXml(Element e, SlideContext ctx, byte[] data, string format, string? descr)
    {
        var pt = format switch
        {
            "jpeg" or "jpg" => ImagePartType.Jpeg, "gif" => ImagePartType.Gif, "bmp" => ImagePartType.Bmp,
            "svg" => ImagePartType.Svg, "tiff" => ImagePartType.Tiff, _ => ImagePartType.Png,
        };
        // The image part and its relationship id must exist before the blip element can reference
        // it.
        var img = ctx.Part.AddImagePart(pt);
        using (var ms = new MemoryStream(data)) img.FeedData(ms);
        var rId = ctx.Part.GetIdOfPart(img);

        var cnv = NvProps(e, ctx, (e is ChartElement ? "Diagramm " : "Bild ") + ctx.NextId,
            new XElement(P + "cNvPicPr", new XElement(A + "picLocks", new XAttribute("noChangeAspect", "1"))), descr);
        var blipFill = new XElement(P + "blipFill",
            new XElement(A + "blip", new XAttribute(R + "embed", rId)));
        // Crop values are fractions scaled by 100000 and written only if at least one side is
        // positive; for example, CropLeft 0.1 gives l=10000.
        if (e is ImageElement im && (im.CropLeft > 0 || im.CropTop > 0 || im.CropRight > 0 || im.CropBottom > 0))
            blipFill.Add(new XElement(A + "srcRect", new XAttribute("l", Pptx.I(im.CropLeft * 100000)),
                new XAttribute("t", Pptx.I(im.CropTop * 100000)), new XAttribute("r", Pptx.I(im.CropRight * 100000)),
                new XAttribute("b", Pptx.I(im.CropBottom * 100000))));
        blipFill.Add(new XElement(A + "stretch", new XElement(A + "fillRect")));

        // The radius is taken relative to the shorter side, clamped to 0–0.5; radius 20 on a
        // 200×100 image gives 20/100 = 0.2, or 20000, and Max(1, …) keeps the divisor at least 1.
        var corner = e is ImageElement i && i.CornerRadius > 0;
        var geom = new XElement(A + "prstGeom", new XAttribute("prst", corner ? "roundRect" : "rect"),
            new XElement(A + "avLst", corner ? new XElement(A + "gd", new XAttribute("name", "adj"),
                new XAttribute("fmla", "val " + Pptx.I(Math.Clamp(((ImageElement)e).CornerRadius / Math.Max(1, Math.Min(e.W, e.H)), 0, 0.5) * 100000))) : null));
        var spPr = new XElement(P + "spPr", Xfrm(e), geom);
        // A border needs both a color and a positive width; otherwise no ln element is written.
        if (e is ImageElement im2 && im2.BorderColor is { } bc && im2.BorderWidth > 0)
            spPr.Add(new XElement(A + "ln", new XAttribute("w", Pptx.Emu(im2.BorderWidth)),
                new XElement(A + "solidFill", ColorXml(bc, ctx))));
        if (e is ImageElement im3 && im3.Shadow) spPr.Add(ShadowXml());

        return new XElement(P + "pic", new XElement(P + "nvPicPr", cnv.Elements()), blipFill, spPr);
    }

    /// <summary>
    /// Tables are written as a graphic frame holding a DrawingML table, with every cell styled
    /// inline instead of through a table style.
    /// </summary>
    static XElement TableXml(TableElement t, SlideContext ctx)
    {
        var cnv = NvProps(t, ctx, "Tabelle " + ctx.NextId,
            new XElement(P + "cNvGraphicFramePr", new XElement(A + "graphicFrameLocks",
                new XAttribute("noGrp", "1"))), null);
        var grid = new XElement(A + "tblGrid");
        // Custom widths are used only when there is one per column; otherwise each column gets an
        // equal share.
        var widths = t.ColumnWidths.Count == t.Columns ? t.ColumnWidths
            : Enumerable.Repeat(1.0 / Math.Max(1, t.Columns), t.Columns).ToList();
        // Widths are relative and scaled to the table width: [1, 3] on a table 400 wide gives
        // columns of 100 and 300.
        var total = widths.Sum();
        foreach (var w in widths) grid.Add(new XElement(A + "gridCol", new XAttribute("w", Pptx.Emu(t.W * w / total))));

        var tbl = new XElement(A + "tbl", new XElement(A + "tblPr",
            t.HeaderRow ? new XAttribute("firstRow", "1") : null, t.Banded ? new XAttribute("bandRow", "1") : null), grid);

        // Every row gets the same height, H divided by the row count, and Max(1, …) keeps a zero
        // row count from dividing by zero.
        var rowH = t.H / Math.Max(1, t.Rows);
        var accent = t.Accent.Resolve(ctx.Theme);
        for (var r = 0; r < t.Rows; r++)
        {
            var tr = new XElement(A + "tr", new XAttribute("h", Pptx.Emu(rowH)));
            for (var c = 0; c < t.Columns; c++)
            {
                // The cell is cloned, so header bolding and default sizes never change the model.
                // As in the renderer, runs with no size or exactly 18 pt take the table's size.
                var body = t.Cells[r][c].Clone();
                foreach (var run in body.Paragraphs.SelectMany(pp => pp.Runs))
                {
                    if (run.Size <= 0 || Math.Abs(run.Size - 18) < .01) run.Size = t.FontSize;
                    // Header runs are always bold, and an explicit run color is kept; only
                    // uncolored runs get the readable color for the accent background.
                    if (r == 0 && t.HeaderRow)
                    {
                        run.Bold = true;
                        run.Color ??= ColorRef.Argb(ReadableOn(accent));
                    }
                }

                // Cell margins and centered vertical anchoring are fixed for all cells.
                var tcPr = new XElement(A + "tcPr", new XAttribute("marL", Pptx.Emu(8)),
                    new XAttribute("marR", Pptx.Emu(8)), new XAttribute("marT", Pptx.Emu(5)), new XAttribute("marB", Pptx.Emu(5)),
                    new XAttribute("anchor", "ctr"));
                // All four cell borders share one width and a color mixed 60% of the way from
                // text2 toward bg.
                foreach (var lin in new[] { "lnL", "lnR", "lnT", "lnB" })
                    tcPr.Add(new XElement(A + lin, new XAttribute("w", 12700),
                        new XElement(A + "solidFill", new XElement(A + "srgbClr",
                            new XAttribute("val", Pptx.Hex(Mix(ctx.Theme.Color("text2"), ctx.Theme.Color("bg"), .6)))))));
                // With a header, rows 2, 4, … are tinted; without one, rows 1, 3, … are tinted, so
                // in both cases the tint falls on every second data row, starting with the second.
                uint? fill = r == 0 && t.HeaderRow ? accent
                    : t.Banded && r % 2 == (t.HeaderRow ? 0 : 1) ? Mix(ctx.Theme.Color("surface"), ctx.Theme.Color("bg"), .3)
                    : null;
                tcPr.Add(fill is { } f ? new XElement(A + "solidFill", new XElement(A + "srgbClr", new XAttribute("val", Pptx.Hex(f)))) : new XElement(A + "noFill"));

                // The text body comes before tcPr inside each cell, as the table cell schema
                // orders them.
                tr.Add(new XElement(A + "tc", TxBodyXml(A + "txBody", body, ctx, table: true), tcPr));
            }
            tbl.Add(tr);
        }

        // The frame uses X, Y, W and H directly, so table rotation and negative sizes are not
        // written.
        return new XElement(P + "graphicFrame", new XElement(P + "nvGraphicFramePr", cnv.Elements()),
            new XElement(P + "xfrm", new XElement(A + "off", new XAttribute("x", Pptx.Emu(t.X)), new XAttribute("y", Pptx.Emu(t.Y))),
                new XElement(A + "ext", new XAttribute("cx", Pptx.Emu(t.W)), new XAttribute("cy", Pptx.Emu(t.H)))),
            new XElement(A + "graphic", new XElement(A + "graphicData",
                new XAttribute("uri", "http://schemas.openxmlformats.org/drawingml/2006/table"), tbl)));
    }

    /// <summary>Mischt zwei Farben linear (t = 0 → a, t = 1 → b); Ergebnis ist deckend.</summary>
    public static uint Mix(uint a, uint b, double t)
    {
        // Each channel moves from a toward b by t and is rounded; for example, channel 0x00 to
        // 0xff at t = 0.6 gives 153, or 0x99.
        byte C(int shift) => (byte)Math.Round(((a >> shift) & 0xff) + ((double)((b >> shift) & 0xff) - ((a >> shift) & 0xff)) * t);
        // The alpha byte is always 0xff, so the alpha of both inputs is dropped.
        return 0xff000000 | (uint)C(16) << 16 | (uint)C(8) << 8 | C(0);
    }

    public static uint ReadableOn(uint bg)
    {
        // A weighted sum of the raw 0–255 channels scaled to 0–1, ignoring alpha; pure yellow
        // gives 0.9278 and pure blue 0.0722.
        var l = 0.2126 * ((bg >> 16) & 255) / 255 + 0.7152 * ((bg >> 8) & 255) / 255 + 0.0722 * (bg & 255) / 255;
        // Backgrounds brighter than 0.55 get the dark text color 0xff111827, all others white.
        return l > 0.55 ? 0xff111827 : 0xffffffff;
    }

    static XElement TxBodyXml(XName name, TextBody t, SlideContext ctx, bool table = false)
    {
        // Insets come from the model; table cells get no autofit element, while other bodies get
        // normAutofit or noAutofit depending on ShrinkToFit.
        var bodyPr = new XElement(A + "bodyPr", new XAttribute("wrap", "square"),
            new XAttribute("lIns", Pptx.Emu(t.InsetLeft)), new XAttribute("tIns", Pptx.Emu(t.InsetTop)),
            new XAttribute("rIns", Pptx.Emu(t.InsetRight)), new XAttribute("bIns", Pptx.Emu(t.InsetBottom)),
            new XAttribute("rtlCol", "0"), new XAttribute("anchor",
                t.Anchor switch { VAnchor.Middle => "ctr", VAnchor.Bottom => "b", _ => "t" }),
            table ? null : t.ShrinkToFit ? new XElement(A + "normAutofit") : new XElement(A + "noAutofit"));
        var body = new XElement(name, bodyPr, new XElement(A + "lstStyle"));

        foreach (var par in t.Paragraphs)
        {
            var pPr = new XElement(A + "pPr",
                par.Align != HAlign.Left ? new XAttribute("algn", par.Align == HAlign.Center ? "ctr" : par.Align == HAlign.Right ? "r" : "just") : null,
                par.Level > 0 ? new XAttribute("lvl", par.Level) : null);
            // Bulleted paragraphs hang: at level 1, marL is 56 and indent -28, so the bullet sits
            // at 28 and the text at 56; without bullets, level n is simply indented by 28·n.
            var indentPerLevel = 28.0;
            if (par.Bullet != BulletKind.None)
                pPr.Add(new XAttribute("marL", Pptx.Emu(indentPerLevel * (par.Level + 1))),
                    new XAttribute("indent", -Pptx.Emu(indentPerLevel)));
            else if (par.Level > 0) pPr.Add(new XAttribute("marL", Pptx.Emu(indentPerLevel * par.Level)), new XAttribute("indent", 0));
            // Line spacing is a factor scaled by 100000, so 1.2 gives 120000; space before is
            // written only when positive, space after always.
            pPr.Add(new XElement(A + "lnSpc", new XElement(A + "spcPct", new XAttribute("val", Pptx.I(par.LineSpacing * 100000)))));
            if (par.SpaceBefore > 0)
                pPr.Add(new XElement(A + "spcBef", new XElement(A + "spcPts", new XAttribute("val", Pptx.I(par.SpaceBefore * 100)))));
            pPr.Add(new XElement(A + "spcAft", new XElement(A + "spcPts", new XAttribute("val", Pptx.I(par.SpaceAfter * 100)))));
            // All bullet kinds take their color from the accent1 theme slot; plain bullets
            // alternate between a dot and a dash by level parity.
            switch (par.Bullet)
            {
                case BulletKind.Bullet:
                    pPr.Add(new XElement(A + "buClr", ColorXml(ColorRef.Theme("accent1"), ctx)),
                        new XElement(A + "buFont", new XAttribute("typeface", "Arial")),
                        new XElement(A + "buChar", new XAttribute("char", par.Level % 2 == 0 ? "•" : "–")));
                    break;
                case BulletKind.Number:
                    pPr.Add(new XElement(A + "buClr", ColorXml(ColorRef.Theme("accent1"), ctx)),
                        new XElement(A + "buFont", new XAttribute("typeface", "+mj-lt")),
                        new XElement(A + "buAutoNum", new XAttribute("type", "arabicPeriod")));
                    break;
                case BulletKind.Check:
                    pPr.Add(new XElement(A + "buClr", ColorXml(ColorRef.Theme("accent1"), ctx)),
                        new XElement(A + "buFont", new XAttribute("typeface", "Segoe UI Symbol")),
                        new XElement(A + "buChar", new XAttribute("char", "✓")));
                    break;
                default: pPr.Add(new XElement(A + "buNone")); break;
            }

            var p = new XElement(A + "p", pPr);
            // Runs with empty text are skipped, but the paragraph itself and its end properties
            // remain, so empty lines are kept.
            foreach (var r in par.Runs.Where(r => r.Text.Length > 0)) p.Add(new XElement(A + "r",
                RunProps(A + "rPr", r, t, ctx), new XElement(A + "t", r.Text)));
            // End-of-paragraph properties copy the last run, even an empty one, or a default
            // TextRun when the paragraph has no runs.
            var last = par.Runs.LastOrDefault() ?? new TextRun();
            p.Add(RunProps(A + "endParaRPr", last, t, ctx));
            body.Add(p);
        }

        return body;
    }

    static XElement RunProps(XName name, TextRun r, TextBody t, SlideContext ctx)
    {
        // Size is scaled by 100, so 18 gives sz=2400; language and the dirty flag are fixed.
        var rPr = new XElement(name, new XAttribute("lang", "de-DE"), new XAttribute("sz", Pptx.I(r.Size * 100)),
            r.Bold ? new XAttribute("b", "1") : null, r.Italic ? new XAttribute("i", "1") : null,
            r.Underline ? new XAttribute("u", "sng") : null, r.Strike ? new XAttribute("strike", "sngStrike") : null,
            new XAttribute("dirty", "0"));
        // Runs without a color get the theme text color explicitly instead of inheriting it.
        if (r.Color is { } col) rPr.Add(new XElement(A + "solidFill", ColorXml(col, ctx)));
        else rPr.Add(new XElement(A + "solidFill", ColorXml(ColorRef.Theme("text"), ctx)));
        if (r.Highlight is { } h) rPr.Add(new XElement(A + "highlight", ColorXml(h, ctx)));
        // An explicit font wins; otherwise heading bodies use the major theme font and all others
        // the minor one.
        var font = r.Font ?? (t.Heading ? "+mj-lt" : "+mn-lt");
        rPr.Add(new XElement(A + "latin", new XAttribute("typeface", font)));
        // Links are written only on run properties, so the end-of-paragraph copy of the last run
        // does not add a second relationship.
        if (!string.IsNullOrEmpty(r.Link) && name == A + "rPr")
        {
            var rel = ctx.Part.AddHyperlinkRelationship(new Uri(r.Link!, UriKind.RelativeOrAbsolute), true);
            rPr.Add(new XElement(A + "hlinkClick", new XAttribute(R + "id", rel.Id)));
        }
        return rPr;
    }

    static XElement ColorXml(ColorRef c, SlideContext ctx)
    {
        // Theme colors with a known slot are written as scheme references so they follow the
        // package theme; all other colors are resolved to ARGB.
        if (c.IsTheme && Pptx.ThemeKeys.FirstOrDefault(k => k.Key == c.ThemeKey).Slot is { } sc)
            return new XElement(A + "schemeClr", new XAttribute("val", sc));
        var argb = c.Resolve(ctx.Theme);
        var a = new XElement(A + "srgbClr", new XAttribute("val", Pptx.Hex(argb)));
        var alpha = argb >> 24;
        // Opacity comes from the top byte and is written only when below 255; alpha 128 gives
        // about 50196.
        if (alpha < 255) a.Add(new XElement(A + "alpha", new XAttribute("val", Pptx.I(alpha / 255.0 * 100000))));
        return a;
    }

    /// <summary>
    /// Converts a model background into DrawingML fill XML, adding an image part to the slide when
    /// needed.
    /// </summary>
    static XElement FillXml(Background f, SlideContext ctx)
    {
        switch (f.Kind)
        {
            case FillKind.Solid: return new XElement(A + "solidFill", ColorXml(f.Color, ctx));
            case FillKind.Gradient:
                return new XElement(A + "gradFill", new XAttribute("rotWithShape", "1"),
                    new XElement(A + "gsLst",
                        new XElement(A + "gs", new XAttribute("pos", 0), ColorXml(f.Color, ctx)),
                        new XElement(A + "gs", new XAttribute("pos", 100000), ColorXml(f.Color2, ctx))),
                    new XElement(A + "lin", new XAttribute("ang", Pptx.I((f.Angle % 360 + 360) % 360 * 60000)), new XAttribute("scaled", "0")));
            // Image fills with null or empty data do not match this case and fall through to
            // noFill.
            case FillKind.Image when f.Image is { Length: > 0 } data:
            {
                var img = ctx.Part.AddImagePart(Sniff(data));
                using (var ms = new MemoryStream(data)) img.FeedData(ms);
                var blip = new XElement(A + "blip", new XAttribute(R + "embed", ctx.Part.GetIdOfPart(img)));
                // ImageDim darkens the picture: 0.3 gives bright=-30000.
                if (f.ImageDim > 0) blip.Add(new XElement(A + "lum", new XAttribute("bright", Pptx.I(-f.ImageDim * 100000))));
                if (f.Tile > 0)
                {
                    var size = ImageInfo.Size(data);
                    // Tiling needs a known positive image width; for example, Tile 50 on an image
                    // 200 wide gives a scale of 25000, and if the size is unknown the image is
                    // stretched.
                    if (size is { W: > 0 } s) return new XElement(A + "blipFill",
                        new XAttribute("dpi", 0), new XAttribute("rotWithShape", "1"), blip,
                        new XElement(A + "srcRect"),
                        new XElement(A + "tile", new XAttribute("tx", 0), new XAttribute("ty", 0),
                            new XAttribute("sx", Pptx.I(f.Tile / s.W * 100000)), new XAttribute("sy", Pptx.I(f.Tile / s.W * 100000)),
                            new XAttribute("flip", "none"), new XAttribute("algn", "tl")));
                }

                return new XElement(A + "blipFill", new XAttribute("dpi", 0), new XAttribute("rotWithShape", "1"), blip,
                    new XElement(A + "srcRect"), new XElement(A + "stretch", new XElement(A + "fillRect")));
            }
            default: return new XElement(A + "noFill");
        }
    }

    /// <summary>
    /// Only the first two bytes are compared, and arrays of three or fewer bytes, like any
    /// unmatched data, are treated as PNG.
    /// </summary>
    static PartTypeInfo Sniff(byte[] d) => d.Length > 3 && d[0] == 0xff && d[1] == 0xd8 ? ImagePartType.Jpeg
        : d.Length > 3 && d[0] == 0x47 && d[1] == 0x49 ? ImagePartType.Gif
        : d.Length > 3 && d[0] == 0x42 && d[1] == 0x4d ? ImagePartType.Bmp : ImagePartType.Png;

    static XElement? TransitionXml(Slide s)
    {
        // Null means the slide has neither an effect nor auto-advance, so no transition element is
        // written.
        if (s.Transition == TransitionKind.None && s.AdvanceAfter <= 0) return null;
        // Duration picks one of three speed classes: 0.3 s is fast, 0.6 s medium and 1.0 s slow.
        var spd = s.TransitionSeconds <= 0.4 ? "fast" : s.TransitionSeconds >= 0.9 ? "slow" : "med";
        var trans = new XElement(P + "transition",
            new XAttribute("spd", spd));
        // Auto-advance is in seconds and written in milliseconds: 2.5 gives advTm=2500.
        if (s.AdvanceAfter > 0) trans.Add(new XAttribute("advTm", Pptx.I(s.AdvanceAfter * 1000)));
        // Flip is written as a vertical split, and unknown kinds add no effect, leaving only speed
        // and timing.
        XElement? effect = s.Transition switch
        {
            TransitionKind.Fade => new XElement(P + "fade"),
            TransitionKind.Push => new XElement(P + "push", new XAttribute("dir", "l")),
            TransitionKind.Wipe => new XElement(P + "wipe", new XAttribute("dir", "r")),
            TransitionKind.Zoom => new XElement(P + "zoom"),
            TransitionKind.Cover => new XElement(P + "cover", new XAttribute("dir", "l")),
            TransitionKind.Flip => new XElement(P + "split", new XAttribute("orient", "vert"), new XAttribute("dir", "out")),
            _ => null,
        };
        if (effect != null) trans.Add(effect);
        return trans;
    }

    static XElement TimingXml(List<(uint Id, AnimationKind Kind)> anims)
    {
        var seq = new XElement(P + "childTnLst");
        // Ids 1 and 2 are the root and main-sequence nodes below, so numbering starts at 3; each
        // animation uses five ids, so the first uses 3–7 and the second 8–12.
        var newId = 3;
        foreach (var (id, kind) in anims)
        {
            // Each kind selects a preset triple; every preset is written with class "entr", and
            // kinds not listed share the default triple.
            var (preset, sub, cls) = kind switch
            {
                AnimationKind.FlyUp => (2, 4, "entr"), AnimationKind.FlyLeft => (2, 8, "entr"),
                AnimationKind.Zoom => (53, 16, "entr"), AnimationKind.Wipe => (22, 8, "entr"),
                _ => (10, 0, "entr"),
            };
            // tgt is used in two behaviors, and each use gets its own copy through the XElement
            // copy constructor.
            var tgt = new XElement(P + "tgtEl", new XElement(P + "spTgt", new XAttribute("spid", id)));
            // The inner list is built first, so its two nodes take the lower ids, before the three
            // wrapping nodes take theirs.
            var inner = new XElement(P + "childTnLst",
                new XElement(P + "set", new XElement(P + "cBhvr",
                    new XElement(P + "cTn", new XAttribute("id", newId++), new XAttribute("dur", "1"),
                        new XAttribute("fill", "hold"), new XElement(P + "stCondLst",
                            new XElement(P + "cond", new XAttribute("delay", "0")))),
                    new XElement(tgt),
                    new XElement(P + "attrNameLst", new XElement(P + "attrName", "style.visibility"))),
                    new XElement(P + "to", new XElement(P + "strVal", new XAttribute("val", "visible")))),
                new XElement(P + "animEffect", new XAttribute("transition", "in"),
                    new XAttribute("filter", kind == AnimationKind.Wipe ? "wipe(left)" : "fade"),
                    new XElement(P + "cBhvr", new XElement(P + "cTn", new XAttribute("id", newId++), new XAttribute("dur", "500")),
                        new XElement(tgt))));
            // The outer node waits for an indefinite trigger, so each animation starts on its own
            // click in list order.
            seq.Add(new XElement(P + "par", new XElement(P + "cTn", new XAttribute("id", newId++),
                new XAttribute("fill", "hold"), new XElement(P + "stCondLst", new XElement(P + "cond",
                    new XAttribute("delay", "indefinite"))),
                new XElement(P + "childTnLst", new XElement(P + "par", new XElement(P + "cTn", new XAttribute("id", newId++),
                    new XAttribute("fill", "hold"), new XElement(P + "stCondLst", new XElement(P + "cond",
                        new XAttribute("delay", "0"))), new XElement(P + "childTnLst", new XElement(P + "par",
                    new XElement(P + "cTn", new XAttribute("id", newId++), new XAttribute("presetID", preset),
                        new XAttribute("presetClass", cls), new XAttribute("presetSubtype", sub), new XAttribute("fill", "hold"), new XAttribute("nodeType", "clickEffect"),
                        new XElement(P + "stCondLst", new XElement(P + "cond", new XAttribute("delay", "0"))), inner)))))))));
        }
        // The main sequence reacts to previous and next events on the slide, and seq holds the
        // per-click nodes built above.
        return new XElement(P + "timing", new XElement(P + "tnLst", new XElement(P + "par", new XElement(P + "cTn",
            new XAttribute("id", 1), new XAttribute("dur", "indefinite"), new XAttribute("restart", "never"),
            new XAttribute("nodeType", "tmRoot"), new XElement(P + "childTnLst", new XElement(P + "seq",
                new XAttribute("concurrent", "1"), new XAttribute("nextAc", "seek"), new XElement(P + "cTn", new XAttribute("id", 2),
                    new XAttribute("dur", "indefinite"), new XAttribute("nodeType", "mainSeq"), seq),
                new XElement(P + "prevCondLst", new XElement(P + "cond", new XAttribute("evt", "onPrev"), new XAttribute("delay", "0"),
                    new XElement(P + "tgtEl", new XElement(P + "sldTgt")))),
                new XElement(P + "nextCondLst", new XElement(P + "cond", new XAttribute("evt", "onNext"), new XAttribute("delay", "0"),
                    new XElement(P + "tgtEl", new XElement(P + "sldTgt"))))))))));
    }

    /// <summary>Diagramm-Quelldaten als JSON; wird hinter <see cref="ChartMarker"/> in der Bildbeschreibung abgelegt.</summary>
    public static string ChartJson(ChartElement c) => JsonSerializer.Serialize(new
    {
        kind = c.Chart.ToString(), title = c.ChartTitle, values = c.ShowValues, legend = c.ShowLegend,
        categories = c.Categories, series = c.Series.Select(s => new { name = s.Name, values = s.Values }),
    });

    /// <summary>
    /// Fills the chart from JSON in the ChartJson format: kind, categories and series are required,
    /// since GetProperty throws without them, while title, values and legend are optional.
    /// </summary>
    public static void ReadChartJson(ChartElement c, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        // An unknown kind name leaves the chart's existing kind unchanged.
        if (Enum.TryParse<ChartKind>(r.GetProperty("kind").GetString(), out var k)) c.Chart = k;
        c.ChartTitle = r.TryGetProperty("title", out var ti) ? ti.GetString() ?? "" : "";
        // Missing flags default to true, so older JSON without them still shows values and
        // legends.
        c.ShowValues = !r.TryGetProperty("values", out var v) || v.GetBoolean();
        c.ShowLegend = !r.TryGetProperty("legend", out var lg) || lg.GetBoolean();
        c.Categories = r.GetProperty("categories").EnumerateArray().Select(x => x.GetString() ?? "").ToList();
        // Null names and categories become empty strings, and each series is read as a (name,
        // values) pair.
        c.Series = r.GetProperty("series").EnumerateArray()
            .Select(s => (s.GetProperty("name").GetString() ?? "",
                s.GetProperty("values").EnumerateArray().Select(x => x.GetDouble()).ToList())).ToList();
    }

    /// <summary>1×1-PNG als Platzhalter, wenn für ein Diagramm kein Vorschaubild gerendert wurde.</summary>
    static byte[] Placeholder() => Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==");

    /// <summary>
    /// Returns a new minimal shape tree each call, with the group id 1 that slide shapes number
    /// after; master, layout and notes parts use it as their base.
    /// </summary>
    static XElement EmptyTree() => new(P + "spTree", new XElement(P + "nvGrpSpPr",
        new XElement(P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")),
        new XElement(P + "cNvGrpSpPr"), new XElement(P + "nvPr")), new XElement(P + "grpSpPr"));

    // ---------------------------------------------------------------------------------
    // Master/Layout/Theme (minimal aber theme-bewusst — alle Farben/Schriften kommen von hier)
    static XElement MasterXml(DesignTheme t, bool dark)
    {
        // Builds first-level paragraph defaults with the size scaled by 100 and text colored
        // through tx1.
        XElement Lvl(string name, double size, string font) => new(A + name,
            new XAttribute("marL", 0), new XAttribute("algn", "l"), new XAttribute("defTabSz", 914400),
            new XAttribute("rtl", "0"), new XAttribute("eaLnBrk", "1"), new XAttribute("latinLnBrk", "0"),
            new XAttribute("hangingPunct", "1"),
            new XElement(A + "defRPr", new XAttribute("sz", Pptx.I(size * 100)), new XAttribute("kern", "1200"),
                new XElement(A + "solidFill", new XElement(A + "schemeClr", new XAttribute("val", "tx1"))),
                new XElement(A + "latin", new XAttribute("typeface", font))));
        // Dark themes map bg1 to dk1 and tx1 to lt1; since ThemeXml stores the theme background in
        // dk1 and the text in lt1 for dark themes, bg1 always resolves to the background and tx1
        // to the text.
        return new XElement(P + "sldMaster", new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "r", R),
            new XAttribute(XNamespace.Xmlns + "p", P),
            new XElement(P + "cSld", new XElement(P + "bg", new XElement(P + "bgRef", new XAttribute("idx", 1001),
                new XElement(A + "schemeClr", new XAttribute("val", "bg1")))), EmptyTree()),
            dark ? new XElement(P + "clrMap", new XAttribute("bg1", "dk1"), new XAttribute("tx1", "lt1"), new XAttribute("bg2", "dk2"),
                new XAttribute("tx2", "lt2"), Accents(), new XAttribute("hlink", "hlink"), new XAttribute("folHlink", "folHlink"))
                : new XElement(P + "clrMap", new XAttribute("bg1", "lt1"), new XAttribute("tx1", "dk1"), new XAttribute("bg2", "lt2"),
                    new XAttribute("tx2", "dk2"), Accents(), new XAttribute("hlink", "hlink"), new XAttribute("folHlink", "folHlink")),
            new XElement(P + "sldLayoutIdLst", new XElement(P + "sldLayoutId", new XAttribute("id", "2147483649"), new XAttribute(R + "id", "rIdLayout1"))),
            new XElement(P + "txStyles", new XElement(P + "titleStyle", Lvl("lvl1pPr", 40, "+mj-lt")),
                new XElement(P + "bodyStyle", Lvl("lvl1pPr", 24, "+mn-lt")),
                new XElement(P + "otherStyle", Lvl("lvl1pPr", 18, "+mn-lt"))));
    }

    /// <summary>
    /// Maps accent1–accent6 to themselves; the object array lets the attributes be spread into a
    /// clrMap element.
    /// </summary>
    static object[] Accents() => Enumerable.Range(1, 6).Select(i => new XAttribute("accent" + i, "accent" + i)).ToArray();

    /// <summary>
    /// A blank layout with an empty shape tree that takes its color mapping from the master, so
    /// slides inherit all styling from master and theme.
    /// </summary>
    static XElement LayoutXml() => new(P + "sldLayout", new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "r", R),
        new XAttribute(XNamespace.Xmlns + "p", P), new XAttribute("type", "blank"), new XAttribute("preserve", "1"),
        new XElement(P + "cSld", new XAttribute("name", "Leer"), EmptyTree()),
        new XElement(P + "clrMapOvr", new XElement(A + "masterClrMapping")));

    static XElement ThemeXml(DesignTheme t)
    {
        // Local helpers: colors are written as opaque hex values, and fills and lines use the
        // phClr placeholder, so they take the color of whatever uses them.
        XElement Clr(string name, uint argb) => new(A + name, new XElement(A + "srgbClr", new XAttribute("val", Pptx.Hex(argb))));
        XElement Font(string name, string face) => new(A + name, new XElement(A + "latin", new XAttribute("typeface", face)),
            new XElement(A + "ea", new XAttribute("typeface", "")), new XElement(A + "cs", new XAttribute("typeface", "")));
        XElement Solid() => new(A + "solidFill", new XElement(A + "schemeClr", new XAttribute("val", "phClr")));
        XElement Line(int w) => new(A + "ln", new XAttribute("w", w), Solid());
        var dark = t.IsDark;
        // Light themes put text in dk1 and background in lt1; dark themes swap them, which the
        // clrMap in MasterXml reverses.
        var cs = new XElement(A + "clrScheme", new XAttribute("name", t.Name),
            Clr("dk1", dark ? t.Color("bg") : t.Color("text")), Clr("lt1", dark ? t.Color("text") : t.Color("bg")),
            Clr("dk2", dark ? t.Color("bg2") : t.Color("text2")), Clr("lt2", dark ? t.Color("text2") : t.Color("bg2")),
            Clr("accent1", t.Color("accent1")), Clr("accent2", t.Color("accent2")), Clr("accent3", t.Color("accent3")),
            Clr("accent4", t.Color("accent4")), Clr("accent5", t.Color("accent5")), Clr("accent6", t.Color("accent6")),
            Clr("hlink", t.Color("accent1")), Clr("folHlink", t.Color("accent2")));
        // The format scheme is minimal: three placeholder fills, three lines of increasing width,
        // three empty effects and three background fills.
        var fs = new XElement(A + "fmtScheme", new XAttribute("name", "SlideBeam"),
            new XElement(A + "fillStyleLst", Solid(), Solid(), Solid()),
            new XElement(A + "lnStyleLst", Line(6350), Line(12700), Line(19050)),
            new XElement(A + "effectStyleLst",
                new XElement(A + "effectStyle", new XElement(A + "effectLst")),
                new XElement(A + "effectStyle", new XElement(A + "effectLst")),
                new XElement(A + "effectStyle", new XElement(A + "effectLst"))),
            new XElement(A + "bgFillStyleLst", Solid(), Solid(), Solid()));
        // The heading font becomes the major font and the body font the minor font, which the
        // +mj-lt and +mn-lt references in runs and bullets resolve to.
        return new XElement(A + "theme", new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute("name", t.Name),
            new XElement(A + "themeElements", cs, new XElement(A + "fontScheme", new XAttribute("name", t.Name),
                Font("majorFont", t.HeadingFont), Font("minorFont", t.BodyFont)), fs));
    }

    /// <summary>
    /// Uses the fixed light mapping, matching the light theme that Write gives the notes master.
    /// </summary>
    static XElement NotesMasterXml() => new(P + "notesMaster", new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "r", R),
        new XAttribute(XNamespace.Xmlns + "p", P),
        new XElement(P + "cSld", new XElement(P + "bg", new XElement(P + "bgRef", new XAttribute("idx", 1001),
            new XElement(A + "schemeClr", new XAttribute("val", "bg1")))), EmptyTree()),
        new XElement(P + "clrMap", new XAttribute("bg1", "lt1"), new XAttribute("tx1", "dk1"), new XAttribute("bg2", "lt2"),
            new XAttribute("tx2", "dk2"), Accents(), new XAttribute("hlink", "hlink"), new XAttribute("folHlink", "folHlink")));

    /// <summary>
    /// Builds a notes page with a slide image placeholder and a body placeholder holding the notes
    /// text.
    /// </summary>
    static XElement NotesXml(string notes)
    {
        var body = new XElement(P + "txBody", new XElement(A + "bodyPr"), new XElement(A + "lstStyle"));
        // Windows line breaks are normalized first, and each line becomes one paragraph; empty
        // lines become empty paragraphs, so blank lines are kept.
        foreach (var line in notes.Replace("\r\n", "\n").Split('\n'))
            body.Add(new XElement(A + "p", line.Length > 0 ? new XElement(A + "r",
                new XElement(A + "rPr", new XAttribute("lang", "de-DE")), new XElement(A + "t", line)) : null));
        // The slide image placeholder takes id 2 and the notes body id 3 with index 1, both after
        // the group id 1 from EmptyTree.
        var tree = EmptyTree();
        tree.Add(new XElement(P + "sp", new XElement(P + "nvSpPr", new XElement(P + "cNvPr",
            new XAttribute("id", 2), new XAttribute("name", "Folienbild")),
            new XElement(P + "cNvSpPr", new XElement(A + "spLocks", new XAttribute("noGrp", "1"), new XAttribute("noRot", "1"), new XAttribute("noChangeAspect", "1"))),
            new XElement(P + "nvPr", new XElement(P + "ph", new XAttribute("type", "sldImg")))), new XElement(P + "spPr")));
        tree.Add(new XElement(P + "sp", new XElement(P + "nvSpPr", new XElement(P + "cNvPr", new XAttribute("id", 3), new XAttribute("name", "Notizen")),
            new XElement(P + "cNvSpPr", new XElement(A + "spLocks", new XAttribute("noGrp", "1"))),
            new XElement(P + "nvPr", new XElement(P + "ph", new XAttribute("type", "body"), new XAttribute("idx", 1)))), new XElement(P + "spPr"), body));
        return new XElement(P + "notes", new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "r", R),
            new XAttribute(XNamespace.Xmlns + "p", P),
            new XElement(P + "cSld", tree), new XElement(P + "clrMapOvr", new XElement(A + "masterClrMapping")));
    }
}
