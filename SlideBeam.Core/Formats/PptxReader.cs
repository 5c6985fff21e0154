/*
 * Turns a .pptx package into the shared Presentation model. Read copies the input into memory,
 * opens it with the OpenXml SDK, reads the slide size, package properties and slide list, and
 * builds a MasterInfo for the default master. It then calls ReadSlide for each slide part in list
 * order. ReadSlide parses the XML with LINQ to XML and walks the master, layout and slide shape
 * trees through ReadTree, which hands each child to ReadShape, ReadPicture or ReadFrame; ReadText,
 * ReadFill and ReadColor resolve inherited text styles, fills and scheme colours along the way.
 * One Ctx per slide carries the slide part, the master, the layout and the id-to-element map that
 * the timing pass reads after the trees, while group offsets and scales travel down the recursion
 * as Xf values.
 */
using System.Globalization;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using SlideBeam.Core.Model;

namespace SlideBeam.Core.Formats;

/// <summary>
/// Liest .pptx mit dem OpenXml-SDK und liefert ein Präsentationsmodell wie von den anderen
/// Formaten: Textrahmen mit Schriftgröße, Farben, Ausrichtung und Stil, Bilder samt Zuschnitt,
/// Tabellen, Diagramme, Übergänge und Einblendungen. Fehler bei einzelnen Shapes sind
/// tolerant – die Folie bleibt, das Shape entfällt.
/// </summary>
public static class PptxReader
{
    /// <summary>
    /// A slide that throws inside ReadSlide still produces a Slide, with the error message in its
    /// notes, so the slide count and order match the package; a generated title slide is added only
    /// when the deck ends up with no slides at all.
    /// </summary>
    public static Presentation Read(Stream input)
    {
        // SDK verlangt ein seekbares Stream
        using var mem = new MemoryStream();
        input.CopyTo(mem);
        // Rewinds the copy after CopyTo; without this the SDK would start reading at the end of
        // the stream.
        mem.Position = 0;
        using var doc = PresentationDocument.Open(mem, false);
        // A package without a presentation part is rejected here with InvalidDataException, before
        // any model is built.
        var part = doc.PresentationPart ?? throw new InvalidDataException("Keine PowerPoint-Präsentation.");
        var pres = Load(part);
        var p = new Presentation();
        var sz = pres.Element(Pptx.P + "sldSz");
        if (sz != null)
        {
            // Width and height come from sldSz in EMU, converted with Pptx.Dip and rounded to
            // whole units. A missing cx or cy uses the fallback passed to L. Without sldSz the
            // Presentation keeps its own default size.
            p.Width = Math.Round(Pptx.Dip(L(sz, "cx", 12192000)));
            p.Height = Math.Round(Pptx.Dip(L(sz, "cy", 6858000)));
        }
        // Missing package properties become empty strings, so Title and Author are never null.
        p.Title = doc.PackageProperties.Title ?? "";
        p.Author = doc.PackageProperties.Creator ?? "";

        var parts = new List<SlidePart>();
        // Slide order follows the sldId entries, not the order of parts in the package. An entry
        // whose relationship is missing, or resolves to something other than a SlidePart, is
        // skipped silently, so the deck can be shorter than the list.
        foreach (var id in pres.Element(Pptx.P + "sldIdLst")?.Elements(Pptx.P + "sldId")
                          ?? Enumerable.Empty<XElement>())
        {
            var rid = (string?)id.Attribute(Pptx.R + "id");
            if (rid != null && part.TryGetPartById(rid, out var sp) && sp is SlidePart sp2)
                parts.Add(sp2);
        }

        // Master: über das Layout der ersten Folie, sonst der erste Master der Präsentation
        var master = parts.FirstOrDefault()?.SlideLayoutPart?.SlideMasterPart
                     ?? part.SlideMasterParts.FirstOrDefault();
        // Only this default master's theme becomes the presentation theme; slides on other masters
        // get their own MasterInfo in ReadSlide for colours and styles.
        var minfo = master != null ? new MasterInfo(master) : null;
        if (minfo != null) p.Theme = minfo.Theme;

        foreach (var sp in parts)
        {
            try { p.Slides.Add(ReadSlide(sp, p, minfo)); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                p.Slides.Add(new Slide { Notes = "Diese Folie konnte nicht gelesen werden: " + ex.Message });
            }
        }
        // An empty slide list, or one whose entries all failed to resolve, still yields one slide,
        // created by Layouts.Create with the key "titel".
        if (p.Slides.Count == 0) p.Slides.Add(Layouts.Create("titel", p));
        return p;
    }

    /// <summary>
    /// Parses a part's XML stream into a root element; the stream is closed when the method
    /// returns, and the tree does not depend on it. Nothing is cached, so every call parses the
    /// part again.
    /// </summary>
    private static XElement Load(OpenXmlPart part)
    {
        using var s = part.GetStream(FileMode.Open, FileAccess.Read);
        return XDocument.Load(s).Root!;
    }

    /// <summary>
    /// Reads an integer attribute with the invariant culture. It returns fallback when the element
    /// is null, the attribute is missing, or the text is not a whole number (e.g. "12.5"); a
    /// leading minus sign is accepted.
    /// </summary>
    private static long L(XElement? e, string attr, long fallback = 0)
        => e != null && long.TryParse((string?)e.Attribute(attr), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var v) ? v : fallback;

    // ── Folie ──────────────────────────────────────────────────────────────────────────

    private static Slide ReadSlide(SlidePart part, Presentation p, MasterInfo? defaultMaster)
    {
        var slideRoot = Load(part);
        var master = part.SlideLayoutPart?.SlideMasterPart;
        // A slide on a different master than the default gets its own MasterInfo, so scheme
        // colours, clrMap and txStyles come from that master; a slide without a layout or master
        // reuses the default.
        var minfo = master == null || master == defaultMaster?.Part ? defaultMaster : new MasterInfo(master);
        // Ctx is new for each slide, so ById only ever holds this slide's elements. The layout XML
        // is loaded once here and then shared by Inherited, LevelStyles and the background lookup.
        var ctx = new Ctx { Part = part, Master = minfo, Pres = p, LayoutPart = part.SlideLayoutPart };
        if (part.SlideLayoutPart != null) ctx.Layout = Load(part.SlideLayoutPart);

        // The slide is hidden only when show is exactly "0"; a missing attribute leaves it
        // visible.
        var slide = new Slide { Hidden = (string?)slideRoot.Attribute("show") == "0" };
        // Background cascade: slide, then layout, then master. Each level returns null when it has
        // no bg or no readable colour, and the next level is tried. Each call passes the part that
        // owns the XML, so image relationships resolve against the right part.
        slide.Background = ReadBackground(slideRoot, ctx, part)
                           ?? (ctx.Layout != null ? ReadBackground(ctx.Layout, ctx, part.SlideLayoutPart!) : null)
                           ?? (minfo != null ? ReadBackground(minfo.Master, ctx, minfo.Part) : null);

        // Master- und Layout-Hintergrundshapes zuerst – die Folie legt sich darüber
        var showMaster = (string?)slideRoot.Element(Pptx.P + "cSld")?.Parent?.Attribute("showMasterSp") != "0";
        // Master decorations need both the slide's and the layout's showMasterSp to allow them,
        // while layout decorations depend only on the slide's flag (read from the slide root, the
        // parent of cSld). Any value other than "0", including a missing one, allows them.
        // decorationsOnly drops placeholders and graphic frames.
        if (showMaster && minfo != null && (string?)ctx.Layout?.Attribute("showMasterSp") != "0")
            ReadTree(minfo.Master.Element(Pptx.P + "cSld")?.Element(Pptx.P + "spTree"),
                     ctx, slide, minfo.Part, decorationsOnly: true, Identity);
        if (showMaster && ctx.Layout != null)
            ReadTree(ctx.Layout.Element(Pptx.P + "cSld")?.Element(Pptx.P + "spTree"),
                     ctx, slide, part.SlideLayoutPart!, decorationsOnly: true, Identity);

        // The slide's own tree is read last, so its elements come after the decorations in
        // slide.Elements and, through Add, take over any drawing id they share.
        ReadTree(slideRoot.Element(Pptx.P + "cSld")?.Element(Pptx.P + "spTree"),
                 ctx, slide, part, decorationsOnly: false, Identity);

        // Notizen – der Body-Platzhalter im Notizblatt
        var np = part.NotesSlidePart;
        if (np != null)
        {
            // The notes text is the first sp whose first ph descendant has type "body". Each a:p
            // becomes one line, its a:t texts are joined with no separator, and the result is
            // trimmed. A ph without a type attribute is not matched here.
            var body = Load(np).Descendants(Pptx.P + "sp")
                .FirstOrDefault(s => (string?)s.Descendants(Pptx.P + "ph").FirstOrDefault()?.Attribute("type") == "body");
            if (body != null)
                slide.Notes = string.Join("\n", body.Descendants(Pptx.A + "p")
                    .Select(pp => string.Concat(pp.Descendants(Pptx.A + "t").Select(t => t.Value)))).Trim();
        }

        // Übergang
        var tr = slideRoot.Descendants(Pptx.P + "transition").FirstOrDefault();
        if (tr != null)
        {
            // The kind is the local name of the first child of p:transition. A transition with no
            // child maps to None, and any name not listed falls back to Fade.
            var type = tr.Elements().FirstOrDefault()?.Name.LocalName;
            slide.Transition = type switch
            {
                "fade" or "dissolve" => TransitionKind.Fade,
                "push" or "pull" => TransitionKind.Push,
                "wipe" or "plus" or "strips" or "circle" or "wedge" or "wheel" or "diamond" => TransitionKind.Wipe,
                "zoom" or "newsflash" => TransitionKind.Zoom,
                "cover" or "comb" or "blinds" or "checker" or "randomBar" => TransitionKind.Cover,
                "flip" or "cube" or "rotate" or "split" => TransitionKind.Flip,
                null => TransitionKind.None,
                _ => TransitionKind.Fade
            };
            // spd "fast" gives 0.35 s and "slow" 1 s; any other value, including a missing
            // attribute, gives 0.6 s.
            slide.TransitionSeconds = (string?)tr.Attribute("spd") switch { "fast" => .35, "slow" => 1, _ => .6 };
            // advTm is in milliseconds: advTm="5000" gives AdvanceAfter 5.0. Zero or a missing
            // value leaves AdvanceAfter untouched.
            var adv = L(tr, "advTm");
            if (adv > 0) slide.AdvanceAfter = adv / 1000.0;
        }

        // Einblendungseffekte aus der Timeline – auf die gerade gelesenen Elemente abbilden,
        // über die Zeichen-IDs, die der Baum vergibt.
        foreach (var tn in slideRoot.Descendants(Pptx.P + "timing").Descendants(Pptx.P + "cTn")
                     .Where(c => (string?)c.Attribute("presetClass") == "entr"))
        {
            // Only entrance effects are read. The first spTgt gives the shape id. A missing spid
            // reads as 0 and never matches, because Add does not register id 0, and targets with
            // no registered element (such as dropped shapes) are skipped.
            var target = tn.Descendants(Pptx.P + "spTgt").Select(t => (uint?)L(t, "spid")).FirstOrDefault();
            if (target is not { } spid || !ctx.ById.TryGetValue(spid, out var el)) continue;
            // presetID 2 gives FlyLeft when presetSubtype is 8 and FlyUp otherwise; 23, 31 and 53
            // give Zoom, 22 gives Wipe, and every other id gives Fade. When a shape has several
            // entrance effects, the last one in document order wins.
            var preset = (int)L(tn, "presetID");
            el.Animation = preset switch
            {
                2 => L(tn, "presetSubtype") == 8 ? AnimationKind.FlyLeft : AnimationKind.FlyUp,
                23 or 31 or 53 => AnimationKind.Zoom,
                22 => AnimationKind.Wipe,
                _ => AnimationKind.Fade
            };
        }
        return slide;
    }

    private static Background? ReadBackground(XElement root, Ctx ctx, OpenXmlPart part)
    {
        // Only the bg directly under cSld of the given root is considered.
        var bg = root.Element(Pptx.P + "cSld")?.Element(Pptx.P + "bg");
        if (bg == null) return null;
        var bgPr = bg.Element(Pptx.P + "bgPr");
        // When bgPr exists, its fill result is returned as it is, even if that is null, so bgRef
        // is not tried in that case.
        if (bgPr != null) return ReadFill(bgPr, ctx, part, null);
        // Hintergrund per Referenz auf den Stil – die Farbe der Referenz ist die Füllung
        var refEl = bg.Element(Pptx.P + "bgRef");
        // A bgRef becomes a solid fill from the colour inside it; its idx is not used to look up a
        // theme fill.
        if (refEl != null && ReadColor(refEl, ctx) is { } rc)
            return Background.Solid(rc);
        return null;
    }

    /// <summary>
    /// Transform for top-level trees: no offset and scale 1, so Map returns its input unchanged.
    /// </summary>
    private static readonly Xf Identity = new(0, 0, 1, 1);

    // ── Shape-Baum ─────────────────────────────────────────────────────────────────────

    private static void ReadTree(XElement? tree, Ctx ctx, Slide slide, OpenXmlPart part,
                                 bool decorationsOnly, Xf xf)
    {
        // A null tree reads as empty. Children are visited in document order, so a later child
        // lands later in slide.Elements.
        if (tree == null) return;
        foreach (var e in tree.Elements())
        {
            try
            {
                // The switch uses local names only, so the namespace prefix does not matter;
                // children with any other name are ignored.
                switch (e.Name.LocalName)
                {
                    case "sp":
                        // In decoration mode an sp or pic with any ph descendant is skipped. A
                        // null result from a reader drops the element without an error.
                        if (!decorationsOnly || !e.Descendants(Pptx.P + "ph").Any())
                            if (ReadShape(e, ctx, part, xf) is { } el) Add(slide, ctx, e, el);
                        break;
                    case "pic":
                        if (!decorationsOnly || !e.Descendants(Pptx.P + "ph").Any())
                            if (ReadPicture(e, ctx, part, xf) is { } el) Add(slide, ctx, e, el);
                        break;
                    case "graphicFrame":
                        // Tables and charts are read only from the slide itself, never from master
                        // or layout.
                        if (!decorationsOnly)
                            if (ReadFrame(e, ctx, part, xf) is { } el) Add(slide, ctx, e, el);
                        break;
                    case "grpSp":
                        // Gruppe: die Innenkoordinaten sind auf die Groupendrahmung bezogen –
                        // Offset+Skalierung rechnen, die Transformation sinkt
                        var grpXfrm = e.Element(Pptx.P + "grpSpPr")?.Element(Pptx.A + "xfrm");
                        // Children of a group are positioned in the chOff/chExt space, which is
                        // mapped onto the group's off/ext. The scale is ext/chExt and the origin
                        // is off − chOff × scale, then passed through the outer transform. Example
                        // with an identity outer transform, values after Pptx.Dip: off 100, ext
                        // 200, chOff 0, chExt 400 give sx 0.5 and origin 100, so a child at 400
                        // lands at 300.
                        var nxf = xf;
                        if (grpXfrm != null)
                        {
                            double Num(XElement? c, string name, long fallback = 0) => Pptx.Dip(L(c, name, fallback));
                            var off = grpXfrm.Element(Pptx.A + "off");
                            var ext = grpXfrm.Element(Pptx.A + "ext");
                            var chOff = grpXfrm.Element(Pptx.A + "chOff");
                            var chExt = grpXfrm.Element(Pptx.A + "chExt");
                            double gx = Num(off, "x"), gy = Num(off, "y"), gw = Num(ext, "cx"), gh = Num(ext, "cy");
                            double cOx = Num(chOff, "x"), cOy = Num(chOff, "y"),
                                   cw = Num(chExt, "cx", 1), ch = Num(chExt, "cy", 1);
                            // A child extent of zero or less keeps scale 1 on that axis, so there
                            // is no division by zero.
                            double sx = cw > 0 ? gw / cw : 1, sy = ch > 0 ? gh / ch : 1;
                            var (ox, oy) = xf.Map(gx - cOx * sx, gy - cOy * sy);
                            // The outer transform maps the group's origin, and the scales
                            // multiply, so nested groups compose from the outside in.
                            nxf = new Xf(ox, oy, sx * xf.Sx, sy * xf.Sy);
                        }
                        // The group's own children are read with the new transform. Without
                        // grpSpPr/xfrm they reuse the outer transform unchanged, and decoration
                        // mode carries over.
                        ReadTree(e, ctx, slide, part, decorationsOnly, nxf);
                        break;
                    case "AlternateContent":
                        // Fallback bevorzugen, sonst das erste Kind
                        var target = e.Elements().FirstOrDefault(c => c.Name.LocalName == "Fallback")
                                     ?? e.Elements().FirstOrDefault();
                        if (target != null) ReadTree(target, ctx, slide, part, decorationsOnly, xf);
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException
                                       or ArgumentException or KeyNotFoundException) { }
        }
    }

    private static void Add(Slide slide, Ctx ctx, XElement e, Element el)
    {
        // The id comes from the first cNvPr descendant; a missing or unparseable id reads as 0.
        // Elements are appended in call order, which is also their order in slide.Elements.
        var id = (uint)L(e.Descendants(Pptx.P + "cNvPr").FirstOrDefault(), "id");
        // The last element registered for an id wins. Master and layout decorations are added
        // before the slide's own shapes, so a slide shape takes over an id that a decoration has
        // too: timing targets name the slide's shapes. Elements with id 0 or no id are never
        // registered.
        if (id > 0) ctx.ById[id] = el;
        slide.Elements.Add(el);
    }

    private static (XElement? layout, XElement? master) Inherited(XElement e, Ctx ctx)
    {
        // Finds the layout and master shapes that a placeholder inherits from. The ph is taken
        // from the first nvPr; a missing type counts as "body"; a shape without ph returns (null,
        // null).
        var ph = e.Descendants(Pptx.P + "nvPr").FirstOrDefault()?.Element(Pptx.P + "ph");
        if (ph == null) return (null, null);
        var type = (string?)ph.Attribute("type") ?? "body";
        var idx = (string?)ph.Attribute("idx");
        XElement? Find(XElement? root)
        {
            if (root == null) return null;
            // Shapes are searched before pictures because the sequence puts every sp ahead of
            // every pic.
            var shapes = root.Descendants(Pptx.P + "sp").Concat(root.Descendants(Pptx.P + "pic")).ToList();
            // An exact idx match wins over a type match. Example: a slide ph type="body" idx="1"
            // takes the layout shape with idx="1" even if that one has a different type.
            if (idx != null)
            {
                var byIdx = shapes.FirstOrDefault(s =>
                    (string?)s.Descendants(Pptx.P + "ph").FirstOrDefault()?.Attribute("idx") == idx);
                if (byIdx != null) return byIdx;
            }
            // The type match goes through Norm on both sides, so a slide "ctrTitle" finds a layout
            // "title", and "obj" or "subTitle" find "body".
            return shapes.FirstOrDefault(s =>
            {
                var sph = s.Descendants(Pptx.P + "ph").FirstOrDefault();
                return sph != null && Norm((string?)sph.Attribute("type") ?? "body") == Norm(type);
            });
        }
        // Layout and master are searched independently with the same rules, so either half of the
        // pair can be null.
        return (Find(ctx.Layout), Find(ctx.Master?.Master));
    }

    // "ctrTitle" ist nach PowerPoint-Regel wie "title" auszulegen usw.
    internal static string Norm(string t) => t switch { "ctrTitle" => "title", "subTitle" or "obj" => "body", _ => t };

    private static string PhType(XElement e)
    {
        // Returns the raw type without Norm. A ph without type, or a ph found deeper than nvPr,
        // gives "body"; no ph at all gives the empty string, which callers treat as a free text
        // frame.
        var t = (string?)e.Descendants(Pptx.P + "nvPr").FirstOrDefault()?.Element(Pptx.P + "ph")?.Attribute("type");
        return t ?? (e.Descendants(Pptx.P + "ph").Any() ? "body" : "");
    }

    private static XElement? XfrmOf(XElement e, (XElement? layout, XElement? master) inh)
    {
        // spPr/xfrm → sp/xfrm → Layout → Master
        return e.Element(Pptx.P + "spPr")?.Element(Pptx.A + "xfrm")
                ?? e.Element(Pptx.P + "xfrm")
                ?? inh.layout?.Element(Pptx.P + "spPr")?.Element(Pptx.A + "xfrm")
                ?? inh.master?.Element(Pptx.P + "spPr")?.Element(Pptx.A + "xfrm");
    }

    /// <summary>Position/Größe eines Objekts (Alternate-Content/Gruppe natürlich schon eingerechnet).</summary>
    private static bool SetBounds(Element el, XElement? x, Xf xf)
    {
        // False only when there is no xfrm. Shapes and pictures are dropped on false; tables,
        // charts and chart pictures ignore the result and keep their default bounds.
        if (x == null) return false;
        double X = Pptx.Dip(L(x.Element(Pptx.A + "off"), "x"));
        double Y = Pptx.Dip(L(x.Element(Pptx.A + "off"), "y"));
        double W = Pptx.Dip(L(x.Element(Pptx.A + "ext"), "cx"));
        double H = Pptx.Dip(L(x.Element(Pptx.A + "ext"), "cy"));
        // Position goes through the full transform, while size is only scaled; all four values are
        // rounded to two decimals. In a group with Sx 0.5, a width of 200 becomes 100.
        var (nx, ny) = xf.Map(X, Y);
        el.X = Math.Round(nx, 2); el.Y = Math.Round(ny, 2);
        el.W = Math.Round(W * xf.Sx, 2);
        el.H = Math.Round(H * xf.Sy, 2);
        // rot is in 60000ths of a degree: rot="5400000" gives 90. Rotation is not changed by the
        // group transform.
        el.Rotation = L(x, "rot") / 60000.0;
        return true;
    }

    // ── Autoform / Textrahmen ──────────────────────────────────────────────────────────

    private static Element? ReadShape(XElement e, Ctx ctx, OpenXmlPart part, Xf xf)
    {
        // Inheritance is resolved first, because both the xfrm and the text styles can come from
        // the layout or master placeholder.
        var inh = Inherited(e, ctx);
        var ph = PhType(e);
        var shape = new ShapeElement();
        // A shape with no xfrm at any level is dropped.
        if (!SetBounds(shape, XfrmOf(e, inh), xf)) return null;

        var spPr = e.Element(Pptx.P + "spPr");
        var geom = spPr?.Element(Pptx.A + "prstGeom");
        if (geom != null)
        {
            // A missing prst counts as "rect" before Pptx.Kind maps it.
            shape.Shape = Pptx.Kind((string?)geom.Attribute("prst") ?? "rect");
            var adj = geom.Descendants(Pptx.A + "gd")
                          .FirstOrDefault(g => (string?)g.Attribute("name") == "adj")
                          ?.Attribute("fmla")?.Value;
            // For rounded rectangles the corner ratio is the adj guide "val N" divided by 100000:
            // "val 25000" gives 0.25. Without that guide, or with another formula, the ratio is
            // 0.1667.
            if (shape.Shape == ShapeKind.RoundRect)
                shape.Corner = adj is { } v && v.StartsWith("val ")
                    && double.TryParse(v[4..], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
                    ? a / 100000.0 : 0.1667;
        }
        else if ((string?)geom?.Attribute("prst") == null && spPr?.Element(Pptx.A + "custGeom") != null)
        {
            // Polygon – nicht abbildbar, als Rechteck
            shape.Shape = ShapeKind.Rect;
        }

        var style = e.Element(Pptx.P + "style");
        // The fill comes from spPr first. Only when that yields nothing does the style's fillRef
        // apply, and then only with idx above 0, using the colour inside fillRef.
        var fill = spPr != null ? ReadFill(spPr, ctx, part, style) : null;
        if (fill == null)
        {
            var fillRef = style?.Element(Pptx.A + "fillRef");
            if (fillRef != null && L(fillRef, "idx") > 0 && ReadColor(fillRef, ctx) is { } rc)
                fill = Background.Solid(rc);
        }
        // An image fill turns the shape into an ImageElement with the same bounds, and the shape's
        // text, outline and link are dropped. For a rounded rectangle the radius is the shorter
        // side times Corner: 100 by 50 with 0.1667 gives about 8.3.
        if (fill is { Kind: FillKind.Image, Image: { } img })
            return new ImageElement
            {
                X = shape.X, Y = shape.Y, W = shape.W, H = shape.H, Rotation = shape.Rotation,
                Data = img, Format = SniffFormat(img),
                CornerRadius = shape.Shape == ShapeKind.RoundRect ? Math.Min(shape.W, shape.H) * shape.Corner : 0
            };
        // Having no fill becomes an explicit FillKind.None, so Fill is never null from here on,
        // and the skip check further down relies on that.
        shape.Fill = fill ?? new Background { Kind = FillKind.None };

        var ln = spPr?.Element(Pptx.A + "ln");
        // The outline is read only when ln has no noFill. Its colour comes from ln/solidFill,
        // otherwise from the style's lnRef when idx is above 0.
        if (ln?.Element(Pptx.A + "noFill") == null)
        {
            shape.LineColor = ReadColor(ln?.Element(Pptx.A + "solidFill"), ctx);
            if (shape.LineColor == null && style?.Element(Pptx.A + "lnRef") is { } lnRef && L(lnRef, "idx") > 0
                && ln?.Element(Pptx.A + "noFill") == null)
                shape.LineColor = ReadColor(lnRef, ctx);
            // The width is ln w converted and raised to at least 0.5. A zero or missing w, or no
            // ln at all, gives 1.5.
            shape.LineWidth = ln != null && L(ln, "w") > 0 ? Math.Max(.5, Pptx.Dip(L(ln, "w"))) : 1.5;
            var dash = (string?)ln?.Element(Pptx.A + "prstDash")?.Attribute("val");
            // A missing dash or "solid" gives Solid, any preset containing "dot"
            // (case-insensitive) gives Dot, and every other preset gives Dash.
            shape.Dash = dash is null or "solid" ? LineDash.Solid : dash.Contains("dot", StringComparison.OrdinalIgnoreCase) ? LineDash.Dot : LineDash.Dash;
            // A Line whose head or tail end has a type other than "none" becomes an Arrow.
            if (shape.Shape == ShapeKind.Line && ((string?)ln?.Element(Pptx.A + "tailEnd")?.Attribute("type") is { } tail && tail != "none"
                                                  || (string?)ln?.Element(Pptx.A + "headEnd")?.Attribute("type") is { } head && head != "none"))
                shape.Shape = ShapeKind.Arrow;
        }
        // Linie ist als Rahmen erzeugt – die Endpunkte aus Position/Größe
        if (shape.IsLine)
        {
            var xfm = XfrmOf(e, inh);
            // Flips are stored as negative extents: flipV moves Y to the other edge and negates H,
            // so Y 10, H 40 becomes Y 50, H −40. flipH does the same with X and W.
            if ((string?)xfm?.Attribute("flipV") == "1") { shape.Y += shape.H; shape.H = -shape.H; }
            if ((string?)xfm?.Attribute("flipH") == "1") { shape.X += shape.W; shape.W = -shape.W; }
            // A line with no colour from spPr or the style gets the theme token "text".
            shape.LineColor ??= ColorRef.Theme("text");
        }
        // Shadow is only a flag: any outerShdw in spPr's effect list sets it, and its parameters
        // are not read.
        shape.Shadow = spPr?.Element(Pptx.A + "effectLst")?.Element(Pptx.A + "outerShdw") != null;

        // The style's fontRef colour becomes the default for runs that set no colour of their own.
        var textColor = ReadColor(style?.Element(Pptx.A + "fontRef"), ctx);
        var txBody = e.Element(Pptx.P + "txBody");
        // Without txBody the shape keeps the Text that a new ShapeElement starts with.
        if (txBody != null)
            shape.Text = ReadText(txBody, ctx, inh, ph, textColor);

        // Heading and Placeholder use the raw ph type, not Norm.
        shape.Text.Heading = ph is "title" or "ctrTitle";
        // subTitle maps to "subtitle", and body or obj map to "body" only when there is text; any
        // other type, including none, gives no role.
        shape.Placeholder = ph switch { "title" or "ctrTitle" => "title", "subTitle" => "subtitle", "body" or "obj" => !shape.Text.IsEmpty ? "body" : "", _ => "" };
        // Platzhalter ohne Text verlieren ihre Rolle
        if (shape.Placeholder.Length > 0 && shape.Text.IsEmpty) shape.Placeholder = "";
        // Viele Vorlagen benennen Rahmen „Titel/Text/Untertitel/Bild N" und füllen den
        // Typ nicht – der Name ist dann der Hinweis, was bei Klick die Maske öffnet
        var nmAttr = (string?)e.Descendants(Pptx.P + "cNvPr").FirstOrDefault()?.Attribute("name") ?? "";
        // The name checks run after the empty-text reset, so a named frame keeps its role even
        // without text. "Bild " applies only to sp, not pic. "Foliennummer " marks slide numbers.
        if (nmAttr.StartsWith("Titel ")) shape.Placeholder = "title";
        else if (nmAttr.StartsWith("Foliennummer ")) shape.Placeholder = "number";
        else if (nmAttr.StartsWith("Untertitel ")) shape.Placeholder = "subtitle";
        else if (nmAttr.StartsWith("Text ") && !nmAttr.StartsWith("Textfeld")) shape.Placeholder = "body";
        else if (nmAttr.StartsWith("Bild ") && e.Name.LocalName == "sp") shape.Placeholder = "picture";
        // Überschriftenschrift vererbt – fette Rubriken (Verfahrenshinweis/Neuerungen) als
        // Überschrift zeigen, ohne „Überschrift" im Namen tragen zu müssen
        if (shape.Placeholder == "title" || e.Descendants(Pptx.A + "latin")
                .Any(l => (string?)l.Attribute("typeface") == "+mj-lt"))
            shape.Text.Heading = true;

        // reine Schmuckrahmen/Überschriften ohne Text/Rand/Füllung überspringen –
        // eingefärbte Form ohne Text ist Schmuck, und die kommt mit (Bannerflächen)
        if (ph.Length > 0 && shape.Text.IsEmpty && shape.Fill.Kind == FillKind.None && shape.LineColor == null)
            return null;

        // A click hyperlink on cNvPr is resolved through the part's hyperlink relationships; an
        // unknown id gives a null link.
        if (e.Descendants(Pptx.P + "cNvPr").FirstOrDefault()?.Element(Pptx.A + "hlinkClick") is { } link)
            shape.Link = Rel(part, (string?)link.Attribute(Pptx.R + "id"));

        return shape;
    }

    /// <summary>
    /// Looks the id up only among the part's hyperlink relationships and returns the target URI as
    /// a string; a null id or no match gives null.
    /// </summary>
    private static string? Rel(OpenXmlPart part, string? id)
        => id == null ? null : part.HyperlinkRelationships.FirstOrDefault(r => r.Id == id)?.Uri.ToString();

    // ── Bild ───────────────────────────────────────────────────────────────────────────

    private static Element? ReadPicture(XElement e, Ctx ctx, OpenXmlPart part, Xf xf)
    {
        // Pictures can be placeholders too, so their bounds may come from the layout or master.
        var inh = Inherited(e, ctx);
        var cNv = e.Descendants(Pptx.P + "cNvPr").FirstOrDefault();
        var descr = (string?)cNv?.Attribute("descr") ?? "";
        // unsere eigene Diagramm-Kodierung
        if (descr.StartsWith(PptxWriter.ChartMarker, StringComparison.Ordinal))
        {
            // A descr that starts with PptxWriter.ChartMarker (compared ordinally) holds chart
            // data as JSON after the marker, and the picture is read back as a ChartElement with
            // its link. When the JSON does not parse, the code falls through and reads the
            // embedded image instead.
            var ch = new ChartElement { Link = cNv?.Element(Pptx.A + "hlinkClick") is { } cl ? Rel(part, (string?)cl.Attribute(Pptx.R + "id")) : null };
            // The bounds result is not checked here, so a chart picture without an xfrm keeps its
            // default bounds.
            SetBounds(ch, XfrmOf(e, inh), xf);
            try { PptxWriter.ReadChartJson(ch, descr[PptxWriter.ChartMarker.Length..]); return ch; }
            catch (System.Text.Json.JsonException) { /* Grafik bleibt stehen */ }
        }
        var relId = (string?)e.Element(Pptx.P + "blipFill")?.Element(Pptx.A + "blip")?.Attribute(Pptx.R + "embed");
        // Without an embed relationship that resolves to an ImagePart, the picture is dropped.
        if (relId == null || !part.TryGetPartById(relId, out var rp) || rp is not ImagePart img) return null;
        using var ms = new MemoryStream();
        using (var s = img.GetStream()) s.CopyTo(ms);
        // The image bytes are copied out of the package, and the format is guessed from those
        // bytes.
        var el = new ImageElement { Data = ms.ToArray(), Format = SniffFormat(ms.ToArray()) };
        // A picture without an xfrm at any level is dropped after its bytes have been read.
        if (!SetBounds(el, XfrmOf(e, inh), xf)) return null;
        if (e.Element(Pptx.P + "blipFill")?.Element(Pptx.A + "srcRect") is { } src)
        {
            // srcRect values are in 1/100000 of the image size: l="25000" crops a quarter from the
            // left. A missing side gives 0.
            el.CropLeft = L(src, "l") / 100000.0;
            el.CropTop = L(src, "t") / 100000.0;
            el.CropRight = L(src, "r") / 100000.0;
            el.CropBottom = L(src, "b") / 100000.0;
        }
        // Kreis-/Ellipsenmaske des Rahmens
        var geom = e.Element(Pptx.P + "spPr")?.Element(Pptx.A + "prstGeom")?.Attribute("prst")?.Value;
        // roundRect gets a fixed radius of 8 % of the shorter side (200 by 100 gives 8); ellipse
        // gets half the shorter side (gives 50). Any other geometry keeps the default radius.
        if (geom == "roundRect") el.CornerRadius = Math.Min(el.W, el.H) * .08;
        if (geom == "ellipse") el.CornerRadius = Math.Min(el.W, el.H) / 2;
        if (e.Element(Pptx.P + "spPr")?.Element(Pptx.A + "ln") is { } ln)
        {
            // A border is set only when ln has a readable solid colour; its width defaults to
            // 12700 EMU when w is missing and is raised to at least 1 after conversion.
            if (ReadColor(ln.Element(Pptx.A + "solidFill"), ctx) is { } lc)
            {
                el.BorderColor = lc;
                el.BorderWidth = Math.Max(1, Pptx.Dip(L(ln, "w", 12700)));
            }
        }
        // As with shapes, any outerShdw sets the shadow flag and its parameters are not read.
        el.Shadow = e.Element(Pptx.P + "spPr")?.Element(Pptx.A + "effectLst")?.Element(Pptx.A + "outerShdw") != null;
        if (cNv?.Element(Pptx.A + "hlinkClick") is { } link)
            el.Link = Rel(part, (string?)link.Attribute(Pptx.R + "id"));
        return el;
    }

    /// <summary>
    /// Checks the signatures in a fixed order and returns the first match; anything unrecognised,
    /// including an empty array, is reported as "png". Each test checks the length before indexing,
    /// so short arrays never go out of range.
    /// </summary>
    private static string? SniffFormat(byte[] d)
    {
        if (d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8) return "jpeg";
        if (d.Length > 3 && d[0] == 'G' && d[1] == 'I') return "gif";
        if (d.Length > 3 && d[0] == 'B' && d[1] == 'M') return "bmp";
        if (d.Length > 12 && d[8] == 'W' && d[9] == 'E') return "webp";
        // The svg test accepts '<' as the first byte, or '<' at index 3 when the first byte is
        // 0xEF.
        if (d.Length > 4 && (d[0] == '<' || (d[0] == 0xEF && d[3] == '<'))) return "svg";
        if (d.Length > 3 && d[0] == 0xD7 && d[1] == 0xCD) return "wmf";
        if (d.Length > 41 && d[40] == 0x20 && d[41] == 'E') return "emf";
        return "png";
    }

    // ── Tabellen und Diagramme ────────────────────────────────────────────────────────

    private static Element? ReadFrame(XElement e, Ctx ctx, OpenXmlPart part, Xf xf)
    {
        // Only the first graphicData is read. A frame that holds neither a table nor a resolvable
        // chart part is dropped.
        var gd = e.Descendants(Pptx.A + "graphicData").FirstOrDefault();
        if (gd == null) return null;
        // Graphic frames keep their xfrm directly under the frame and take nothing from
        // placeholders.
        var xfrm = e.Element(Pptx.P + "xfrm");
        // Tabelle
        if (gd.Element(Pptx.A + "tbl") is { } tbl)
        {
            // firstRow and bandRow count only when they are exactly "1".
            var table = new TableElement
            {
                HeaderRow = (string?)tbl.Element(Pptx.A + "tblPr")?.Attribute("firstRow") == "1",
                Banded = (string?)tbl.Element(Pptx.A + "tblPr")?.Attribute("bandRow") == "1",
                Link = e.Descendants(Pptx.P + "cNvPr").FirstOrDefault()?.Element(Pptx.A + "hlinkClick") is { } tl
                    ? Rel(part, (string?)tl.Attribute(Pptx.R + "id")) : null,
            };
            SetBounds(table, xfrm, xf);
            // Grid widths become fractions of their sum, and each width is raised to at least 1 so
            // a zero column still gets a share. Widths 3000 and 1000 give 0.75 and 0.25.
            var grid = tbl.Element(Pptx.A + "tblGrid")?.Elements(Pptx.A + "gridCol").Select(g => Math.Max(1, L(g, "w"))).ToList()
                       ?? [];
            double sum = Math.Max(1, grid.Sum());
            table.ColumnWidths = grid.Select(c => c / sum).ToList();
            // Cells have no placeholder to inherit from, so an empty pair and an empty ph type are
            // passed. Their text still falls back to the master's otherStyle and the
            // presentation's defaultTextStyle through LevelStyles.
            var inh = (layout: (XElement?)null, master: (XElement?)null);
            foreach (var tr in tbl.Elements(Pptx.A + "tr"))
            {
                var row = new List<TextBody>();
                foreach (var tc in tr.Elements(Pptx.A + "tc"))
                {
                    // Merged continuation cells become empty 18-point cells, so each row keeps its
                    // position count; the merge itself is not kept in the model.
                    if ((string?)tc.Attribute("hMerge") == "1" || (string?)tc.Attribute("vMerge") == "1")
                        row.Add(TextBody.Plain("", 18, HAlign.Left));       // vereinfacht
                    else
                    {
                        var tb = tc.Element(Pptx.A + "txBody") is { } t
                            ? ReadText(t, ctx, inh, "", null)
                            : TextBody.Plain("", 18, HAlign.Left);
                        // The writer's automatic header colour (readable on the cell fill) goes back
                        // to null; an explicit header colour is kept.
                        var auto = ReadColor(tc.Element(Pptx.A + "tcPr")?.Element(Pptx.A + "solidFill"), ctx) is { } hf
                            ? ColorRef.Argb(PptxWriter.ReadableOn(hf.Resolve(ctx.Pres.Theme))) : (ColorRef?)null;
                        // Runs are reset only while table.Rows is 0 and the table has a header
                        // row. Without a cell fill the comparison value is null, so runs with no
                        // colour stay as they are.
                        foreach (var r in tb.Paragraphs.SelectMany(pp => pp.Runs))
                            if (table.Rows == 0 && table.HeaderRow && r.Color == auto) r.Color = null;
                        row.Add(tb);
                    }
                }
                // A row with no tc is dropped, and a table with no remaining rows drops the whole
                // frame.
                if (row.Count > 0) table.Cells.Add(row);
            }
            if (table.Cells.Count == 0) return null;
            // Short rows are padded with empty cells up to the longest row. When the grid has a
            // different count, the widths become equal shares: 4 columns give 0.25 each.
            int cols = table.Cells.Max(r => r.Count);
            foreach (var row in table.Cells) while (row.Count < cols) row.Add(TextBody.Plain("", 18, HAlign.Left));
            if (table.ColumnWidths.Count != cols) table.ColumnWidths = Enumerable.Repeat(1.0 / cols, cols).ToList();
            // typische Zellgröße als Schriftgröße des Rahmens
            var sizes = table.Cells.SelectMany(r => r).SelectMany(b => b.Paragraphs).SelectMany(pp => pp.Runs)
                             .Select(r => r.Size).Where(s => s > 0).ToList();
            // FontSize is the mean of all run sizes above zero, and 16 when no run has a size.
            table.FontSize = sizes.Count > 0 ? sizes.Average() : 16;
            return table;
        }
        // Diagramm
        var relId = (string?)gd.Elements().FirstOrDefault(x => x.Name.LocalName == "chart")?.Attribute(Pptx.R + "id");
        if (relId != null && part.TryGetPartById(relId, out var rp) && rp is ChartPart cp)
        {
            var ch = ReadChart(Load(cp));
            if (ch != null) { SetBounds(ch, xfrm, xf); return ch; }
        }
        return null;
    }

    private static ChartElement? ReadChart(XElement root)
    {
        // Only the first plotArea child whose local name ends in "Chart" is read, so in a combined
        // chart only that first plot is kept.
        var c = (XNamespace)"http://schemas.openxmlformats.org/drawingml/2006/chart";
        var plot = root.Descendants(c + "plotArea").FirstOrDefault()?.Elements()
                       .FirstOrDefault(x => x.Name.LocalName.EndsWith("Chart"));
        if (plot == null) return null;
        // barDir "bar" gives a horizontal Bar and anything else a Column. Line, area and scatter
        // all become Line, and unknown kinds become Column. The title joins every text run in
        // chart/title, and is empty when there is no title.
        var ch = new ChartElement
        {
            Chart = plot.Name.LocalName switch
            {
                "barChart" or "bar3DChart" => (string?)plot.Element(c + "barDir")?.Attribute("val") == "bar"
                    ? ChartKind.Bar : ChartKind.Column,
                "lineChart" or "line3DChart" or "areaChart" or "scatterChart" => ChartKind.Line,
                "pieChart" or "pie3DChart" => ChartKind.Pie,
                "doughnutChart" => ChartKind.Donut,
                _ => ChartKind.Column
            },
            ChartTitle = string.Concat(root.Element(c + "chart")?.Element(c + "title")
                ?.Descendants(Pptx.A + "t").Select(t => t.Value) ?? Enumerable.Empty<string>())
        };
        foreach (var ser in plot.Elements(c + "ser"))
        {
            // The series name is the first cached value under tx; otherwise it is "Reihe N", with
            // N counting from 1.
            var name = ser.Element(c + "tx")?.Descendants(c + "v").FirstOrDefault()?.Value ?? $"Reihe {ch.Series.Count + 1}";
            // Values come from the cached points under val in document order; a value that does
            // not parse becomes 0.
            var vals = ser.Element(c + "val")?.Descendants(c + "pt")
                .Select(pt => double.TryParse(pt.Element(c + "v")?.Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var v) ? v : 0).ToList() ?? [];
            // Categories come from the first series that has any cached category points; later
            // series do not change them.
            if (ch.Categories.Count == 0)
                ch.Categories = ser.Element(c + "cat")?.Descendants(c + "pt")
                    .Select(pt => pt.Element(c + "v")?.Value ?? "").ToList() ?? [];
            ch.Series.Add((name, vals));
        }
        // No series means no chart, and the frame is dropped. Missing labels are numbered on: 2
        // labels and 4 values give the 2 labels plus "3" and "4".
        if (ch.Series.Count == 0) return null;
        int n = ch.Series.Max(s => s.Values.Count);
        while (ch.Categories.Count < n) ch.Categories.Add((ch.Categories.Count + 1).ToString(CultureInfo.InvariantCulture));
        return ch;
    }

    // ── Textkörper ─────────────────────────────────────────────────────────────────────

    private static IEnumerable<XElement> LevelStyles(XElement? txBody, Ctx ctx,
        (XElement? layout, XElement? master) inh, string ph, int lvl)
    {
        // Yields level properties from most to least specific: the text body's own lstStyle, the
        // layout and master placeholder lstStyle, the master's txStyles for the ph type, and for
        // free frames the presentation's defaultTextStyle. lvl is zero-based, so level 0 reads
        // lvl1pPr. Callers take the first value found, so this order sets the precedence.
        var lq = Pptx.A + $"lvl{lvl + 1}pPr";
        if (txBody?.Element(Pptx.A + "lstStyle")?.Element(lq) is { } own) yield return own;
        if (inh.layout?.Descendants(Pptx.A + "lstStyle").FirstOrDefault()?.Element(lq) is { } ls) yield return ls;
        if (inh.master?.Descendants(Pptx.A + "lstStyle").FirstOrDefault()?.Element(lq) is { } ms) yield return ms;
        // Textstil des Masters: typenabhängig (Titel/Körper/sonstige Platzhalter) – die
        // Größen-Ankerwerte des Rahmens stehen dort (z.B. 36/32 pt für Titel/Absätze)
        var txStyles = ctx.Master?.Master.Element(Pptx.P + "txStyles");
        // title and ctrTitle use titleStyle; body, obj and subTitle use bodyStyle; every other
        // type, including the empty one of free frames, uses otherStyle.
        var typeStyle = ph is "title" or "ctrTitle" ? txStyles?.Element(Pptx.P + "titleStyle")
            : ph is "body" or "obj" or "subTitle" ? txStyles?.Element(Pptx.P + "bodyStyle")
            : txStyles?.Element(Pptx.P + "otherStyle");
        if (typeStyle?.Element(lq) is { } mt) yield return mt;
        // Freie Textrahmen ohne Platzhalter fallen auf das defaultTextStyle der Präsentation zurück
        if (ph.Length == 0 && ctx.Part is { } sp && sp.SlideLayoutPart?.SlideMasterPart is { } mp
            && mp.GetParentParts().OfType<PresentationPart>().FirstOrDefault() is { } pp
            && Load(pp).Element(Pptx.P + "defaultTextStyle")?.Element(lq) is { } dts)
            yield return dts;
    }

    private static TextBody ReadText(XElement tx, Ctx ctx, (XElement? layout, XElement? master) inh,
                                     string ph, ColorRef? defaultColor)
    {
        var body = new TextBody { Paragraphs = [] };
        var bodyPr = tx.Element(Pptx.A + "bodyPr");
        // bodyPr is cascaded from the frame itself, then the first bodyPr of the layout and of the
        // master placeholder; null entries are skipped by CascadeAttr.
        var inhBodyPr = new[]
        {
            bodyPr,
            inh.layout?.Descendants(Pptx.A + "bodyPr").FirstOrDefault(),
            inh.master?.Descendants(Pptx.A + "bodyPr").FirstOrDefault()
        };
        // Inset values are in EMU and converted with Pptx.Dip. When no level sets one, left and
        // right default to 9.6 and top and bottom to 4.8.
        double Inset(XName a, double def) => CascadeAttr(inhBodyPr, a) is { } v && long.TryParse(v, out var l)
            ? Pptx.Dip(l) : def;
        body.InsetLeft = Inset("lIns", 9.6); body.InsetRight = Inset("rIns", 9.6);
        body.InsetTop = Inset("tIns", 4.8); body.InsetBottom = Inset("bIns", 4.8);
        // "ctr" gives Middle and "b" gives Bottom; any other value, or none, gives Top.
        body.Anchor = CascadeAttr(inhBodyPr, "anchor") switch
        {
            "ctr" => VAnchor.Middle, "b" => VAnchor.Bottom, _ => VAnchor.Top
        };
        // The first normAutofit in the cascade turns on ShrinkToFit. Its fontScale in 1/100000
        // scales every run: 90000 gives 0.9, so an 18-point run becomes 16.2. Without fontScale
        // the scale stays 1.
        var fit = inhBodyPr.Select(b => b?.Element(Pptx.A + "normAutofit"))
                  .FirstOrDefault(x => x != null);
        double scale = fit != null && L(fit, "fontScale") > 0 ? L(fit, "fontScale") / 100000.0 : 1;
        body.ShrinkToFit = fit != null;

        foreach (var para in tx.Elements(Pptx.A + "p"))
        {
            var pPr = para.Element(Pptx.A + "pPr");
            int level = (int)L(pPr, "lvl");
            // The paragraph's own pPr comes first, then the level styles for its lvl; a missing
            // lvl means level 0.
            var src = LevelStyles(tx, ctx, inh, ph, level).Prepend(pPr).Where(x => x != null).Cast<XElement>().ToList();
            var p = new Paragraph
            {
                Level = level,
                Align = CascadeAttr(src, "algn") switch
                {
                    "ctr" => HAlign.Center, "r" => HAlign.Right, "just" or "dist" => HAlign.Justify,
                    _ => HAlign.Left
                },
                Runs = []
            };
            // Only percentage spacing is read: lnSpc 150000 gives 1.5, clamped to 0.6 to 3. Point
            // spacing, or no lnSpc, gives 1.0.
            var lnSpc = Cascade(src, Pptx.A + "lnSpc")?.Element(Pptx.A + "spcPct");
            p.LineSpacing = lnSpc != null ? Math.Clamp(L(lnSpc, "val", 100000) / 100000.0, 0.6, 3) : 1.0;

            // Schriftgröße zuerst (Absatzmaße bauen darauf auf)
            double baseSize = src.Select(s => s.Element(Pptx.A + "defRPr")).Where(d => d != null)
                                 .Select(d => L(d, "sz") / 100.0).FirstOrDefault(v => v > 0, 18);
            // spcPts is in hundredths of a point (600 gives 6). spcPct is a share of 1.2 ×
            // baseSize, where baseSize is the first positive defRPr sz in the chain or 18: 50000
            // on a 20-point base gives 0.5 × 20 × 1.2 = 12.
            double SpcPt(XElement? sp) => sp?.Element(Pptx.A + "spcPts") is { } pts ? L(pts, "val") / 100.0
                : sp?.Element(Pptx.A + "spcPct") is { } pct ? L(pct, "val") / 100000.0 * baseSize * 1.2 : 0;
            p.SpaceAfter = SpcPt(Cascade(src, Pptx.A + "spcAft"));
            p.SpaceBefore = SpcPt(Cascade(src, Pptx.A + "spcBef"));

            // Aufzählung: erster explizit vorhandener Eintrag der Quellenkette je Bullet-Typ
            foreach (var s in src)
            {
                // Within one source the checks run in this order, and the first source holding any
                // bullet element decides. With none at all, Bullet keeps the Paragraph default. A
                // buChar of "✓" or "ü" counts as a check mark.
                if (s.Element(Pptx.A + "buNone") != null) { p.Bullet = BulletKind.None; break; }
                if (s.Element(Pptx.A + "buAutoNum") != null) { p.Bullet = BulletKind.Number; break; }
                if (s.Element(Pptx.A + "buChar") is { } bc)
                {
                    p.Bullet = (string?)bc.Attribute("char") switch { "✓" or "ü" => BulletKind.Check, _ => BulletKind.Bullet };
                    break;
                }
                if (s.Element(Pptx.A + "buBlip") != null) { p.Bullet = BulletKind.Bullet; break; }
            }

            // The defRPr elements of the same chain become the run defaults, which ReadRun places
            // after the run's own rPr.
            var defaults = src.Select(s => s.Element(Pptx.A + "defRPr")).Where(x => x != null).Cast<XElement>().ToList();
            foreach (var child in para.Elements())
            {
                // Text runs and fields are read the same way; a field contributes the text in its
                // a:t.
                if (child.Name == Pptx.A + "r" || child.Name == Pptx.A + "fld")
                {
                    var run = ReadRun(child.Element(Pptx.A + "rPr"), defaults, ctx, defaultColor, scale);
                    run.Text = child.Element(Pptx.A + "t")?.Value ?? "";
                    p.Runs.Add(run);
                }
                else if (child.Name == Pptx.A + "br")
                {
                    // A break closes the current paragraph and starts a copy with the same
                    // settings but no runs and no bullet, so one a:p can give several model
                    // paragraphs. An empty line before the break gets a run from the break's rPr,
                    // so it still has a size.
                    if (p.Runs.Count == 0) p.Runs.Add(ReadRun(child.Element(Pptx.A + "rPr"), defaults, ctx, defaultColor, scale));
                    body.Paragraphs.Add(p);
                    p = p.Clone(); p.Runs = []; p.Bullet = BulletKind.None;  // restliche Optionen
                }
            }
            // A paragraph with no runs gets one empty run from endParaRPr, so blank lines still
            // carry a font size.
            if (p.Runs.Count == 0) p.Runs.Add(ReadRun(para.Element(Pptx.A + "endParaRPr"), defaults, ctx, defaultColor, scale));
            p.Normalize();
            body.Paragraphs.Add(p);
        }
        // A text body with no a:p gets one default paragraph, so Paragraphs is never empty.
        if (body.Paragraphs.Count == 0) body.Paragraphs.Add(new Paragraph());
        return body;
    }

    /// <summary>Erster vorhandener Attributwert der Quellenkette.</summary>
    private static string? CascadeAttr(IEnumerable<XElement?> src, XName a)
        => src.Select(s => (string?)s?.Attribute(a)).FirstOrDefault(v => v != null);
    /// <summary>
    /// This overload and Cascade expect the list to be null-free already; both return from the
    /// first element that has the attribute or child, whatever its value.
    /// </summary>
    private static string? CascadeAttr(List<XElement> src, string a)
        => src.Select(s => (string?)s.Attribute(a)).FirstOrDefault(v => v != null);
    /// <summary>
    /// The whole first matching child is used; it is not merged with later ones in the chain.
    /// </summary>
    private static XElement? Cascade(List<XElement> src, XName n)
        => src.Select(s => s.Element(n)).FirstOrDefault(v => v != null);

    private static TextRun ReadRun(XElement? rPr, List<XElement> defaults, Ctx ctx, ColorRef? defaultColor, double fontScale)
    {
        // The run's own rPr goes first, then the defRPr elements of the paragraph chain.
        var src = defaults.Prepend(rPr).Where(x => x != null).Cast<XElement>().ToList();
        var r = new TextRun();
        // The size is the first sz in the chain, in hundredths of a point, or 18 when none; it is
        // multiplied by the autofit scale and rounded to 0.1. sz="2400" with scale 1 gives 24.
        r.Size = Math.Round((CascadeAttr(src, "sz") is { } sz && double.TryParse(sz, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v / 100.0 : 18) * fontScale, 1);
        // b and i count only as "1" or "true". An explicit "0" found first turns the style off
        // even when a later default sets it.
        r.Bold = CascadeAttr(src, "b") is "1" or "true";
        r.Italic = CascadeAttr(src, "i") is "1" or "true";
        // Underline is any u value except "none"; strike is any value except "noStrike".
        r.Underline = CascadeAttr(src, "u") is { } u && u != "none";
        r.Strike = CascadeAttr(src, "strike") is { } st && st != "noStrike";
        foreach (var s in src)                      // erster mit Farbangabe gewinnt
        {
            if (s.Element(Pptx.A + "solidFill") is { } solid) { r.Color = ReadColor(solid, ctx); break; }
            // For a gradient fill, the first gs stop gives the run colour.
            if (s.Element(Pptx.A + "gradFill") is { } grad)
            {
                // Farbverläufe: die erste Farbe als Ersatz eines echten Verlaufs
                r.Color = ReadColor(grad.Descendants(Pptx.A + "gs").FirstOrDefault(), ctx);
                break;
            }
        }
        // defaultColor applies only when no source in the chain has a solid or gradient fill.
        r.Color ??= defaultColor;
        if (r.Color is { IsTheme: true, ThemeKey: "text" }) r.Color = null;       // Standard-Textfarbe nicht festschreiben
        // Theme font references, and fonts equal to the master theme's body or heading font, are
        // stored as null; only other typefaces are kept.
        var font = src.Select(x => (string?)x.Element(Pptx.A + "latin")?.Attribute("typeface"))
                      .FirstOrDefault(t => t != null);
        r.Font = font is null or "+mn-lt" or "+mj-lt" || font == ctx.Master?.Theme.BodyFont || font == ctx.Master?.Theme.HeadingFont
            ? null : font;
        // Highlight and link are read only from the run's own rPr, never from inherited defaults.
        if (rPr?.Element(Pptx.A + "highlight") is { } hl) r.Highlight = ReadColor(hl, ctx);
        // Run links resolve through ctx.Part, the slide part of the current Ctx.
        if (rPr?.Element(Pptx.A + "hlinkClick") is { } rl) r.Link = Rel(ctx.Part, (string?)rl.Attribute(Pptx.R + "id"));
        return r;
    }

    // ── Füllung ────────────────────────────────────────────────────────────────────────

    private static Background? ReadFill(XElement container, Ctx ctx, OpenXmlPart part, XElement? style)
    {
        // noFill gives an explicit None fill, which differs from null (the container sets
        // nothing). The checks run noFill, solid, gradient, image; a solid or gradient whose
        // colour cannot be read falls through to the next kind.
        if (container.Element(Pptx.A + "noFill") != null) return new Background { Kind = FillKind.None };
        if (container.Element(Pptx.A + "solidFill") is { } solid && ReadColor(solid, ctx) is { } c)
            return Background.Solid(c);
        if (container.Element(Pptx.A + "gradFill") is { } grad)
        {
            // Stops are sorted by pos, and only the first and last colours are kept. lin ang is in
            // 60000ths of a degree: 2700000 gives 45. Without lin the angle is 90.
            var gs = grad.Element(Pptx.A + "gsLst")?.Elements(Pptx.A + "gs").OrderBy(g => L(g, "pos")).ToList() ?? [];
            if (gs.Count > 0)
            {
                var first = ReadColor(gs[0], ctx); var last = ReadColor(gs[^1], ctx);
                if (first != null && last != null)
                {
                    double angle = grad.Element(Pptx.A + "lin") is { } lin ? L(lin, "ang") / 60000.0 : 90;
                    return Background.Gradient(first.Value, last.Value, angle);
                }
            }
        }
        if (container.Element(Pptx.A + "blipFill") is { } blip &&
            (string?)blip.Element(Pptx.A + "blip")?.Attribute(Pptx.R + "embed") is { } relId &&
            part.TryGetPartById(relId, out var rp) && rp is DocumentFormat.OpenXml.Packaging.ImagePart img)
        {
            // The image bytes are copied out of the part; the fill holds the byte array, not the
            // stream.
            using var ms = new MemoryStream();
            using (var s = img.GetStream()) s.CopyTo(ms);
            var b = new Background { Kind = FillKind.Image, Image = ms.ToArray() };
            // Dimming was written as negative brightness: bright −30000 gives 0.3.
            if (blip.Element(Pptx.A + "blip")?.Element(Pptx.A + "lum") is { } lum) b.ImageDim = Math.Clamp(-L(lum, "bright") / 100000.0, 0, 1);
            // Kachelmuster – Bildbreite × Skalierung (100000 = 100 %)
            if (blip.Element(Pptx.A + "tile") is { } til && ImageInfo.Size(b.Image) is { } sz)
                b.Tile = Math.Max(4, sz.W * Math.Max(1, L(til, "sx", 100000)) / 100000.0);
            return b;
        }
        return null;
    }

    // ── Farben ─────────────────────────────────────────────────────────────────────────

    /// <param name="container">
    /// Element mit einem Farbkind als Geschwister (z.B. &lt;solidFill&gt;) oder das Farbkind
    /// selbst (z.B. &lt;gs&gt; mit &lt;schemeClr&gt; drin) – beide kommen vor.
    /// </param>
    private static ColorRef? ReadColor(XElement? container, Ctx ctx, uint? phClr = null)
    {
        // Accepts either the colour element itself or a parent, and takes its first colour child.
        // Null comes back when there is none, so callers can move on to other sources.
        var xml = container == null ? null
            : container.Name.LocalName is "srgbClr" or "schemeClr" or "sysClr" or "prstClr" or "scrgbClr"
                ? container
                : container.Elements().FirstOrDefault(x => x.Name.LocalName is
                    "srgbClr" or "schemeClr" or "sysClr" or "prstClr" or "scrgbClr");
        if (xml == null) return null;
        uint argb; string? key = null;
        switch (xml.Name.LocalName)
        {
            case "srgbClr":
                // The hex val is parsed and full opacity is forced; an unparseable value gives
                // opaque black. sysClr works the same way with lastClr.
                argb = 0xFF000000u | (uint.TryParse((string?)xml.Attribute("val"), NumberStyles.HexNumber, null, out var h) ? h : 0);
                break;
            case "sysClr":
                argb = 0xFF000000u | (uint.TryParse((string?)xml.Attribute("lastClr"), NumberStyles.HexNumber, null, out var h2) ? h2 : 0);
                break;
            case "schemeClr":
                var name = (string?)xml.Attribute("val") ?? "tx1";
                // phClr takes the phClr argument, or black when that is null, and gets no token.
                if (name == "phClr") { argb = phClr ?? 0xFF000000; break; }
                // Other scheme names resolve through the master's clrMap and scheme. Without a
                // master the colour is black and no token is set.
                argb = ctx.Master?.SchemeColor(name) ?? 0xFF000000;
                // PowerPoint zeigt die Tokens mit ihrem (eventuell verschobenen) Farbkontext
                key = ctx.Master?.OurKey(name);
                break;
            case "prstClr":
                // Only the six listed preset names are known; any other preset reads as black.
                argb = (string?)xml.Attribute("val") switch
                {
                    "white" => 0xFFFFFFFFu, "red" => 0xFFFF0000u, "blue" => 0xFF0000FFu, "green" => 0xFF008000u,
                    "yellow" => 0xFFFFFF00u, "gray" => 0xFF808080u, _ => 0xFF000000u
                };
                break;
            default:
                // scrgbClr and any other matched colour element read as opaque black.
                argb = 0xFF000000;
                break;
        }
        // Transformationen: tint, shade, lumMod/lumOff, alpha. Eine Transformation entkoppelt
        // das Token vom Farbkontext – die Farbe wird dann als fester Wert übernommen.
        bool transformed = false;
        // Transforms apply in document order to the resolved ARGB, and any of them turns a scheme
        // colour into a fixed ARGB. val is in 1/100000: lumMod 75000 followed by lumOff 25000
        // first multiplies the lightness by 0.75, then adds 0.25.
        foreach (var t in xml.Elements())
        {
            double v = L(t, "val") / 100000.0;
            switch (t.Name.LocalName)
            {
                case "lumMod": argb = Lum(argb, v, 0); transformed = true; break;
                case "lumOff": argb = Lum(argb, 1, v); transformed = true; break;
                // tint mixes toward white and shade toward black through PptxWriter.Mix with 1 −
                // val as the weight (tint 40000 passes 0.6); the previous alpha is kept.
                case "tint": argb = PptxWriter.Mix(argb, 0xFFFFFFFF, 1 - v) | (argb & 0xFF000000); transformed = true; break;
                case "shade": argb = PptxWriter.Mix(argb, 0xFF000000, 1 - v) | (argb & 0xFF000000); transformed = true; break;
                // alpha replaces the alpha byte: 50000 gives round(0.5 × 255) = 128.
                case "alpha": argb = (argb & 0x00FFFFFF) | ((uint)Math.Round(Math.Clamp(v, 0, 1) * 255) << 24); transformed = true; break;
            }
        }
        // An untransformed scheme colour becomes a theme token when the master maps it to one;
        // otherwise the resolved ARGB is returned.
        return key != null && !transformed ? ColorRef.Theme(key) : ColorRef.Argb(argb);
    }

    /// <summary>Helligkeit im HSL-Farbmodell (so wendet PowerPoint lumMod/lumOff an).</summary>
    private static uint Lum(uint argb, double mod, double off)
    {
        // Converts RGB to HSL, sets l to l × mod + off clamped to 0..1, and converts back while
        // keeping alpha. Grey 0x808080 has l ≈ 0.502; mod 0.5 gives l ≈ 0.251, which is 0x404040.
        double r0 = ((argb >> 16) & 0xFF) / 255.0, g0 = ((argb >> 8) & 0xFF) / 255.0, b0 = (argb & 0xFF) / 255.0;
        double max = Math.Max(r0, Math.Max(g0, b0)), min = Math.Min(r0, Math.Min(g0, b0));
        double h = 0, s = 0, l = (max + min) / 2;
        if (max != min)
        {
            double d = max - min;
            // Saturation is divided by (max + min) at or below half lightness and by (2 − max −
            // min) above it.
            s = l > .5 ? d / (2 - max - min) : d / (max + min);
            h = (max == r0 ? (g0 - b0) / d + (g0 < b0 ? 6 : 0) : max == g0 ? (b0 - r0) / d + 2 : (r0 - g0) / d + 4) / 6;
        }
        l = Math.Clamp(l * mod + off, 0, 1);
        double r, g, b;
        // A grey has zero saturation, so all three channels equal the new lightness.
        if (s == 0) r = g = b = l;
        else
        {
            double q = l < .5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
            static double Hue(double pp, double qq, double t)
            {
                // Hue wraps t into 0..1 and evaluates the piecewise HSL-to-RGB curve; red, green
                // and blue sample it at h + 1/3, h and h − 1/3.
                if (t < 0) t++; if (t > 1) t--;
                return t < 1 / 6.0 ? pp + (qq - pp) * 6 * t : t < .5 ? qq : t < 2 / 3.0 ? pp + (qq - pp) * (2 / 3.0 - t) * 6 : pp;
            }
            r = Hue(p, q, h + 1 / 3.0); g = Hue(p, q, h); b = Hue(p, q, h - 1 / 3.0);
        }
        return (argb & 0xFF000000) | ((uint)Math.Round(r * 255) << 16) | ((uint)Math.Round(g * 255) << 8) | (uint)Math.Round(b * 255);
    }

    // ── Farbtabelle des Vorlagendesigns ────────────────────────────────────────────────

    private sealed class MasterInfo
    {
        /// <summary>
        /// Built from this master's clrMap and theme part. Read assigns it to the presentation only
        /// for the default master; other masters serve colour lookups alone.
        /// </summary>
        public readonly DesignTheme Theme = new();
        public readonly Dictionary<string, string> ClrMap = new();      // tx1 → dk1 usw.
        public readonly Dictionary<string, uint> Scheme = new();        // dk1 → ARGB
        public readonly XElement Master;
        public readonly SlideMasterPart Part;

        /// <summary>
        /// Maps a logical name through clrMap; a name with no entry passes through unchanged.
        /// </summary>
        public string Resolve(string name) => ClrMap.TryGetValue(name, out var t) ? t : name;
        public string? OurKey(string scheme)   // Schema → unser Token (tx1 → text usw.)
        {
            // Returns the first token in Pptx.ThemeKeys whose scheme name matches directly or
            // after clrMap; null leaves the colour as fixed ARGB.
            foreach (var (k, s) in Pptx.ThemeKeys)
                if (s == scheme || Resolve(s) == scheme) return k;
            return null;
        }
        public uint SchemeColor(string name)
        {
            // Tries the mapped name first, then the raw name; a name found in neither gives opaque
            // black.
            if (Scheme.TryGetValue(Resolve(name), out var v) || Scheme.TryGetValue(name, out v)) return v;
            return 0xFF000000;
        }

        public MasterInfo(SlideMasterPart part)
        {
            Part = part;
            // The master XML is parsed once here and reused by every slide on this master.
            Master = PptxReader.Load(part);
            // Each clrMap attribute becomes an entry keyed by its local name.
            foreach (var a in Master.Element(Pptx.P + "clrMap")?.Attributes() ?? [])
                ClrMap[a.Name.LocalName] = a.Value;
            if (part.ThemePart is { } tp)
            {
                var thTheme = PptxReader.Load(tp);
                var sk = thTheme.Descendants(Pptx.A + "clrScheme").FirstOrDefault();
                if (sk != null)
                    foreach (var c in sk.Elements())
                    {
                        // Each scheme colour takes srgbClr val, otherwise sysClr lastClr, with
                        // full alpha forced; entries with neither, or with bad hex, are left out.
                        var hex = c.Element(Pptx.A + "srgbClr")?.Attribute("val")?.Value
                                  ?? c.Element(Pptx.A + "sysClr")?.Attribute("lastClr")?.Value;
                        if (hex != null && uint.TryParse(hex, NumberStyles.HexNumber, null, out var v))
                            Scheme[c.Name.LocalName] = v | 0xFF000000;
                    }
                // The theme name defaults to "Design". Fonts are replaced only when the major or
                // minor latin typeface is non-empty.
                Theme.Name = (string?)thTheme.Attribute("name") ?? "Design";
                var fs = thTheme.Descendants(Pptx.A + "fontScheme").FirstOrDefault();
                string? maj = (string?)fs?.Element(Pptx.A + "majorFont")?.Element(Pptx.A + "latin")?.Attribute("typeface");
                string? mnr = (string?)fs?.Element(Pptx.A + "minorFont")?.Element(Pptx.A + "latin")?.Attribute("typeface");
                if (!string.IsNullOrEmpty(maj)) Theme.HeadingFont = maj;
                if (!string.IsNullOrEmpty(mnr)) Theme.BodyFont = mnr;
            }
            // Token mit dem Farbkontext des Masters (text/light1/dark1 … – viele Layouts erwarten
            // text als die im Hintergrund verschobene Farbe, nicht die unveränderten Grundfarben)
            uint S(string mapped, uint fallback) => Scheme.TryGetValue(Resolve(mapped), out var v) ? v : fallback;
            // Tokens resolve through clrMap, so "text" is whatever tx1 maps to. Missing entries
            // fall back: bg to white, text to black, bg2 and text2 to bg and text, and every
            // accent to one fixed colour.
            Theme.Colors["bg"] = S("bg1", 0xFFFFFFFF);
            Theme.Colors["text"] = S("tx1", 0xFF000000);
            Theme.Colors["bg2"] = S("bg2", Theme.Colors["bg"]);
            Theme.Colors["text2"] = S("tx2", Theme.Colors["text"]);
            for (int i = 1; i <= 6; i++) Theme.Colors["accent" + i] = S("accent" + i, 0xFF264653);
            // surface is background and text combined through PptxWriter.Mix with weight 0.08.
            Theme.Colors["surface"] = PptxWriter.Mix(Theme.Colors["bg"], Theme.Colors["text"], .08);
            // Dialekt (Stil-Flags): der eingebauten Vorlage zuordnen – deren Farbtabelle
            // hat unsere Generierung geschrieben – und deren Verlauf/Akzentlinie übernehmen.
            var known = DesignTheme.BuiltIn().FirstOrDefault(b => b.Name == Theme.Name
                        && b.Color("accent1") == Theme.Colors["accent1"]);
            // When both the theme name and accent1 match a built-in DesignTheme, its gradient,
            // angle, title accent line and surface replace the computed values.
            if (known != null)
            {
                Theme.GradientBackground = known.GradientBackground;
                Theme.GradientAngle = known.GradientAngle;
                Theme.TitleAccentLine = known.TitleAccentLine;
                Theme.Colors["surface"] = known.Color("surface");
            }
        }
    }

    /// <summary>
    /// State shared by every reader of one slide: the slide part for relationships, the master for
    /// colours and text styles, the parsed layout for inheritance, and ById, which Add fills and
    /// the timing pass reads.
    /// </summary>
    private sealed class Ctx
    {
        public required SlidePart Part;
        public required MasterInfo? Master;
        public XElement? Layout;
        public SlideLayoutPart? LayoutPart;
        public required Presentation Pres;
        public readonly Dictionary<uint, Element> ById = new();
    }

    /// <summary>
    /// Offset and per-axis scale without rotation: Map computes Ox + x × Sx. Xf(100, 0, 0.5, 1)
    /// maps (400, 20) to (300, 20).
    /// </summary>
    private readonly record struct Xf(double Ox, double Oy, double Sx, double Sy)
    {
        public (double, double) Map(double x, double y) => (Ox + x * Sx, Oy + y * Sy);
    }
}
