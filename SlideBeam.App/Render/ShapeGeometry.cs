/*
 * Builds Avalonia geometries for a set of shape kinds, each drawn in a local box from (0,0) to
 * (w,h), and gives the rectangle inside each shape where text is placed. Build first normalises
 * the size and then picks the outline by kind. Straight-edged shapes pass their corner points to
 * Poly, while the regular pentagon and the stars first compute points on the ellipse inscribed in
 * the box. The heart, cloud and callout are made from curves, overlapping ellipses or arcs.
 * TextArea works on the same w by h box without calling Build.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using SlideBeam.Core.Model;

namespace SlideBeam.App.Render
{
    public static class ShapeGeometry
    {
        public static Geometry Build(ShapeKind kind, double w, double h, double corner = 0.12)
        {
            // Negative sizes are mirrored to positive, and anything smaller than 0.1 is raised to
            // 0.1, so no shape collapses; for example w = -3 becomes 3 and w = 0 becomes 0.1.
            w = Math.Max(0.1, Math.Abs(w));
            h = Math.Max(0.1, Math.Abs(h));
            switch (kind)
            {
                case ShapeKind.Rect:
                    return new RectangleGeometry(new Rect(0, 0, w, h));
                case ShapeKind.RoundRect:
                {
                    // corner is a fraction of the shorter side, clamped to 0..0.5 so the radius
                    // never exceeds half that side; for example w = 200, h = 100 and corner 0.12
                    // give r = 12.
                    double r = Math.Min(w, h) * Math.Clamp(corner, 0, 0.5);
                    return new RectangleGeometry(new Rect(0, 0, w, h), r, r);
                }
                case ShapeKind.Ellipse:
                    return new EllipseGeometry(new Rect(0, 0, w, h));
                case ShapeKind.Triangle:
                    // The apex is at the top centre and the base runs along the bottom edge.
                    return Poly((w / 2, 0), (w, h), (0, h));
                case ShapeKind.RightTriangle:
                    // The right angle sits at the bottom-left corner.
                    return Poly((0, 0), (w, h), (0, h));
                case ShapeKind.Diamond:
                    return Poly((w / 2, 0), (w, h / 2), (w / 2, h), (0, h / 2));
                case ShapeKind.Pentagon:
                    // Starting at -90 degrees puts the first vertex straight up, because y grows
                    // downward.
                    return Regular(5, w, h, -90);
                case ShapeKind.Hexagon:
                    return Poly(
                        (w * 0.25, 0), (w * 0.75, 0), (w, h / 2),
                        (w * 0.75, h), (w * 0.25, h), (0, h / 2));
                case ShapeKind.Octagon:
                {
                    // The corner cut s is taken from the shorter side so the cuts are equal on
                    // both axes; for 100 by 100, s = 29, which leaves straight edges of 42.
                    double s = Math.Min(w, h) * 0.29;
                    return Poly(
                        (s, 0), (w - s, 0), (w, s), (w, h - s),
                        (w - s, h), (s, h), (0, h - s), (0, s));
                }
                case ShapeKind.Star5:
                    return Star(5, w, h, 0.382);
                case ShapeKind.Star8:
                    return Star(8, w, h, 0.62);
                case ShapeKind.ArrowRight:
                {
                    // hw is the head length along the shaft and is capped by both sides; the shaft
                    // covers the middle half of the height. For example w = 200 and h = 60 give hw
                    // = min(80, 30) = 30, so the head starts at x = 170.
                    double hw = Math.Min(w * 0.4, h * 0.5);
                    return Poly(
                        (0, h * 0.25), (w - hw, h * 0.25), (w - hw, 0),
                        (w, h / 2), (w - hw, h), (w - hw, h * 0.75), (0, h * 0.75));
                }
                case ShapeKind.ArrowLeft:
                {
                    double hw = Math.Min(w * 0.4, h * 0.5);
                    return Poly(
                        (w, h * 0.25), (hw, h * 0.25), (hw, 0),
                        (0, h / 2), (hw, h), (hw, h * 0.75), (w, h * 0.75));
                }
                case ShapeKind.ArrowUp:
                {
                    // Vertical arrows swap the roles of w and h: the head length is capped at 40%
                    // of the height and half the width.
                    double hw = Math.Min(h * 0.4, w * 0.5);
                    return Poly(
                        (w * 0.25, h), (w * 0.25, hw), (0, hw), (w / 2, 0),
                        (w, hw), (w * 0.75, hw), (w * 0.75, h));
                }
                case ShapeKind.ArrowDown:
                {
                    double hw = Math.Min(h * 0.4, w * 0.5);
                    return Poly(
                        (w * 0.25, 0), (w * 0.75, 0), (w * 0.75, h - hw),
                        (w, h - hw), (w / 2, h), (0, h - hw), (w * 0.25, h - hw));
                }
                case ShapeKind.Chevron:
                {
                    // The left notch is as deep as the right point is long, so the chevrons nest;
                    // both are capped at half of the shorter side.
                    double notch = Math.Min(w * 0.5, h * 0.5);
                    return Poly(
                        (0, 0), (w - notch, 0), (w, h / 2),
                        (w - notch, h), (0, h), (notch, h / 2));
                }
                case ShapeKind.Parallelogram:
                {
                    // The slant s shifts the top edge right by s and the bottom edge left by s,
                    // capped at a quarter of the width and half the height.
                    double s = Math.Min(w * 0.25, h * 0.5);
                    return Poly((s, 0), (w, 0), (w - s, h), (0, h));
                }
                case ShapeKind.Trapezoid:
                {
                    // The trapezoid uses the same cap as the parallelogram but narrows the top
                    // edge by s on each side.
                    double s = Math.Min(w * 0.25, h * 0.5);
                    return Poly((s, 0), (w - s, 0), (w, h), (0, h));
                }
                case ShapeKind.Plus:
                {
                    // Each arm is a third of the box, and the twelve points trace the outline
                    // starting at the top arm.
                    double t = w / 3, u = h / 3;
                    return Poly(
                        (t, 0), (w - t, 0), (w - t, u), (w, u), (w, h - u),
                        (w - t, h - u), (w - t, h), (t, h), (t, h - u),
                        (0, h - u), (0, u), (t, u));
                }
                case ShapeKind.Heart:
                    return Heart(w, h);
                case ShapeKind.Cloud:
                    return Cloud(w, h);
                case ShapeKind.Callout:
                    return Callout(w, h);
                // Any kind not handled above falls back to the plain rectangle.
                default:
                    return new RectangleGeometry(new Rect(0, 0, w, h));
            }
        }

        /// <summary>
        /// Builds one closed, filled polygon from the points in order; pts[0] is read
        /// unconditionally, so at least one point is needed.
        /// </summary>
        static Geometry Poly(params (double X, double Y)[] pts)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(pts[0].X, pts[0].Y), true);
                for (int i = 1; i < pts.Length; i++) ctx.LineTo(new Point(pts[i].X, pts[i].Y));
                // Closing the figure joins the last point back to the first, so callers list each
                // vertex only once.
                ctx.EndFigure(true);
            }
            return g;
        }

        /// <summary>Regular n-gon at startDeg.</summary>
        static Geometry Regular(int n, double w, double h, double startDeg)
        {
            var pts = new (double X, double Y)[n];
            for (int i = 0; i < n; i++)
            {
                // Vertices are spaced 360/n degrees apart around the ellipse inscribed in the box.
                double a = (startDeg + i * 360.0 / n) * Math.PI / 180.0;
                // For n == 5 only, the vertical radius is stretched by 1.05 and the shape is moved
                // down by 2.5% of h.
                pts[i] = (w / 2 + w / 2 * Math.Cos(a), h / 2 + h / 2 * Math.Sin(a) * (n == 5 ? 1.05 : 1)
                          + (n == 5 ? h * 0.025 : 0));
            }
            return Poly(pts);
        }

        static Geometry Star(int n, double w, double h, double inner)
        {
            var pts = new (double X, double Y)[n * 2];
            for (int i = 0; i < n * 2; i++)
            {
                // The 2n points step 180/n degrees from the top, which is 36 degrees for n = 5;
                // even indices sit on the outer ellipse and odd ones at the inner fraction of it.
                double ang = (-90 + i * 180.0 / n) * Math.PI / 180.0;
                double r = i % 2 == 0 ? 1.0 : inner;
                pts[i] = (w / 2 + w / 2 * r * Math.Cos(ang), h / 2 + h / 2 * r * Math.Sin(ang));
            }
            return Poly(pts);
        }

        static Geometry Heart(double w, double h)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                // The outline starts at the notch between the lobes, runs down the left lobe to
                // the tip at (w/2, h), and comes back up the right lobe; control points at -0.02h
                // reach slightly above the box.
                c.BeginFigure(new Point(w / 2, h * 0.28), true);
                c.CubicBezierTo(new Point(w * 0.50, h * 0.05), new Point(w * 0.02, h * -0.02), new Point(w * 0.02, h * 0.32));
                c.CubicBezierTo(new Point(w * 0.02, h * 0.58), new Point(w * 0.35, h * 0.74), new Point(w / 2, h));
                c.CubicBezierTo(new Point(w * 0.65, h * 0.74), new Point(w * 0.98, h * 0.58), new Point(w * 0.98, h * 0.32));
                c.CubicBezierTo(new Point(w * 0.98, h * -0.02), new Point(w * 0.50, h * 0.05), new Point(w / 2, h * 0.28));
                c.EndFigure(true);
            }
            return g;
        }

        static Geometry Cloud(double w, double h)
        {
            // NonZero fill makes the overlapping ellipses fill as one solid area, where EvenOdd
            // would leave holes in the overlaps.
            var gg = new GeometryGroup { FillRule = FillRule.NonZero };
            (double cx, double cy, double r)[] bumps =
            {
                (0.25, 0.60, 0.22), (0.42, 0.38, 0.25), (0.65, 0.35, 0.22),
                (0.80, 0.58, 0.20), (0.55, 0.68, 0.24), (0.32, 0.72, 0.18),
            };
            // Bump centres and radii are fractions of the box scaled separately by w and h, so the
            // bumps become ellipses when the box is not square.
            foreach (var (cx, cy, r) in bumps)
                gg.Children.Add(new EllipseGeometry(new Rect((cx - r) * w, (cy - r) * h, 2 * r * w, 2 * r * h)));
            return gg;
        }

        static Geometry Callout(double w, double h)
        {
            // The rounded body takes the top 78% of the height and the tail uses the rest; the
            // corner radius is 12% of the shorter of the width and the body height.
            double body = h * 0.78, r = Math.Min(w, body) * 0.12;
            var g = new StreamGeometry();
            // The using declaration disposes the context when the method exits, which finishes the
            // geometry before the caller uses it.
            using var c = g.Open();
            c.BeginFigure(new Point(r, 0), true);
            // The path runs clockwise, and each ArcTo rounds one corner with radius r.
            c.LineTo(new Point(w - r, 0)); c.ArcTo(new Point(w, r), new Size(r, r), 0, false, SweepDirection.Clockwise);
            c.LineTo(new Point(w, body - r)); c.ArcTo(new Point(w - r, body), new Size(r, r), 0, false, SweepDirection.Clockwise);
            // The bottom edge breaks out at 0.42w, goes down to the tail tip at (0.22w, h), and
            // rejoins the body at 0.26w.
            c.LineTo(new Point(w * 0.42, body));
            c.LineTo(new Point(w * 0.22, h));
            c.LineTo(new Point(w * 0.26, body));
            c.LineTo(new Point(r, body)); c.ArcTo(new Point(0, body - r), new Size(r, r), 0, false, SweepDirection.Clockwise);
            c.LineTo(new Point(0, r)); c.ArcTo(new Point(r, 0), new Size(r, r), 0, false, SweepDirection.Clockwise);
            c.EndFigure(true);
            return g;
        }

        /// <summary>Textbereich innerhalb der Form.</summary>
        public static Rect TextArea(ShapeKind kind, double w, double h) => kind switch
        {
            ShapeKind.Ellipse => new Rect(w * 0.146, h * 0.146, w * 0.708, h * 0.708),
            ShapeKind.Triangle => new Rect(w * 0.25, h * 0.45, w * 0.5, h * 0.5),
            ShapeKind.Diamond => new Rect(w * 0.25, h * 0.25, w * 0.5, h * 0.5),
            ShapeKind.Star5 or ShapeKind.Star8 => new Rect(w * 0.30, h * 0.33, w * 0.40, h * 0.40),
            ShapeKind.Callout => new Rect(0, 0, w, h * 0.78),
            ShapeKind.Chevron => new Rect(Math.Min(w * 0.5, h * 0.5) * 0.6, 0,
                                          w - Math.Min(w*0.5,h*0.5) * 1.2, h),
            ShapeKind.Cloud => new Rect(w * 0.18, h * 0.25, w * 0.64, h * 0.50),
            ShapeKind.Heart => new Rect(w * 0.20, h * 0.20, w * 0.60, h * 0.45),
            _ => new Rect(0, 0, w, h),
        };
    }
}
