/*
 * Represents flat 2D contours as lists of line and arc pieces and does the geometry on them. Seg
 * keeps both endpoints for every piece, and for arcs also the centre, radius, start angle and
 * signed sweep, so each piece is walked by a parameter t running from 0 at its start to 1 at its
 * end. Curves.Of turns ACadSharp lines, arcs, circles and lightweight polylines lying in the XY
 * plane into such lists. Intersect and IntersectInf find where two pieces cross. NearestParam and
 * Piece address a polyline by a fractional counter: piece index plus the parameter inside that
 * piece.
 */
using ACadSharp.Entities;
using CSMath;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Dalmerix.Studio
{
    /// <summary>Линия/дуга — самодостаточный примитив (у ACad дуга хранит только Normal+Radius).</summary>
    public struct Seg
    {
        /// <summary>
        /// When false the piece is a straight line and the arc fields below stay zero.
        /// </summary>
        public bool IsArc;
        /// <summary>
        /// Endpoints are kept for arcs too, so callers can read the ends of any piece the same way.
        /// </summary>
        public double X0, Y0, X1, Y1;
        /// <summary>
        /// A0 is the start angle in radians and Sw is the signed sweep: positive runs
        /// counter-clockwise, negative clockwise.
        /// </summary>
        public double Cx, Cy, R, A0, Sw; // только для дуги

        public static Seg Line(double x0, double y0, double x1, double y1) => new() { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1 };
        /// <summary>
        /// The endpoints are computed from the angles, so for a full circle (sw = 2π) the end
        /// coincides with the start.
        /// </summary>
        public static Seg Arc(double cx, double cy, double r, double a0, double sw)
            => new() { IsArc = true, Cx = cx, Cy = cy, R = r, A0 = a0, Sw = sw,
                       X0 = cx + r * Math.Cos(a0), Y0 = cy + r * Math.Sin(a0),
                       X1 = cx + r * Math.Cos(a0 + sw), Y1 = cy + r * Math.Sin(a0 + sw) };
        /// <summary>Отрезок с bulge (DXF LWPOLYLINE) → линия или дуга.</summary>
        public static Seg Bulge(double x0, double y0, double x1, double y1, double b)
        {
            // A zero bulge means a straight edge.
            if (Math.Abs(b) < 1e-12) return Line(x0, y0, x1, y1);
            double d = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            // Coincident vertices would divide by zero below, so they become a degenerate line.
            if (d < 1e-12) return Line(x0, y0, x1, y1);
            // The bulge is the tangent of a quarter of the included angle, so b = 1 gives a half
            // circle (sw = π) and a negative b turns clockwise.
            double sw = 4 * Math.Atan(b);
            double r = d / (2 * Math.Sin(Math.Abs(sw) / 2));
            // h is the signed distance from the chord midpoint to the centre, measured along the
            // chord's left normal. For b = 1 from (0,0) to (2,0): d = 2, r = 1, h = 0, so the
            // centre is (1,0) and A0 = π.
            double h = r * Math.Cos(sw / 2) * Math.Sign(sw);
            double cx = (x0 + x1) / 2 - (y1 - y0) / d * h, cy = (y0 + y1) / 2 + (x1 - x0) / d * h;
            // The given vertices are stored as the endpoints instead of being recomputed from the
            // angles, so chained pieces meet exactly.
            return new Seg { IsArc = true, Cx = cx, Cy = cy, R = r, A0 = Math.Atan2(y0 - cy, x0 - cx), Sw = sw,
                X0 = x0, Y0 = y0, X1 = x1, Y1 = y1 };
        }
        public double Length => IsArc ? Math.Abs(Sw) * R : Math.Sqrt((X1 - X0) * (X1 - X0) + (Y1 - Y0) * (Y1 - Y0));
        public XY At(double t) => IsArc
            ? new XY(Cx + R * Math.Cos(A0 + t * Sw), Cy + R * Math.Sin(A0 + t * Sw))
            : new XY(X0 + t * (X1 - X0), Y0 + t * (Y1 - Y0));
        public XY Dir(double t)
        {
            // A zero-length line has no direction and falls back to the +X unit vector.
            if (!IsArc) { double l = Length; return l > 0 ? new XY((X1 - X0) / l, (Y1 - Y0) / l) : new XY(1, 0); }
            // The tangent is the radius vector turned 90°, and its sign follows the sweep
            // direction, so it always points the way t grows.
            double th = A0 + t * Sw, s = Math.Sign(Sw);
            return new XY(-Math.Sin(th) * s, Math.Cos(th) * s);
        }
        public double ArcParam(double th) // положение угла внутри дуги [0..1]
        {
            // Measures the angle from A0 in the sweep direction, so clockwise arcs are handled by
            // mirroring the difference.
            double u = Sw >= 0 ? th - A0 : A0 - th;
            // After wrapping, u lies in [0, 2π). Points outside the arc therefore get values above
            // 1 and never negative ones. Example: A0 = 0, Sw = π/2, th = −π/2 gives u = 3π/2 and a
            // parameter of 3.
            u %= 2 * Math.PI; if (u < 0) u += 2 * Math.PI;
            return u / Math.Abs(Sw);
        }
        /// <summary>Параметр проекции точки (x,y): для линии — t вдоль отрезка (может выходить за 0..1); для дуги — положение угла внутри дуги.</summary>
        public double Param(double x, double y)
        {
            if (!IsArc)
            {
                double dx = X1 - X0, dy = Y1 - Y0, l2 = dx * dx + dy * dy;
                return l2 > 0 ? ((x - X0) * dx + (y - Y0) * dy) / l2 : 0;
            }
            // For arcs only the angle of the point matters; its distance from the centre is
            // ignored.
            return ArcParam(Math.Atan2(y - Cy, x - Cx));
        }
        public double Dist(double x, double y) // расстояние до куска (вне отрезка — по концу/радиусу)
        {
            double t = Param(x, y);
            // A parameter above 1 means the angle falls outside the arc, so the nearer endpoint
            // gives the distance.
            if (IsArc && t > 1) { var d0 = Math.Sqrt((x - X0) * (x - X0) + (y - Y0) * (y - Y0)); var d1 = Math.Sqrt((x - X1) * (x - X1) + (y - Y1) * (y - Y1)); return Math.Min(d0, d1); }
            t = Math.Max(0, Math.Min(1, t)); var p = At(t);
            return Math.Sqrt((x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y));
        }
        public Seg Sub(double t0, double t1) // часть куска от t0 до t1
        {
            // The new arc keeps the centre and radius and starts at the angle reached at t0.
            if (IsArc) return Arc(Cx, Cy, R, A0 + t0 * Sw, (t1 - t0) * Sw);
            var p = At(t0); var q = At(t1); return Line(p.X, p.Y, q.X, q.Y);
        }
        /// <summary>
        /// This inverts the 4·atan used in Bulge, giving a value ready to write as an LWPOLYLINE
        /// vertex bulge.
        /// </summary>
        public double BulgeValue => IsArc ? Math.Tan(Sw / 4) : 0;
    }

    public static class Curves
    {
        /// <summary>
        /// Tolerance used for normal components and for circle-overlap bounds.
        /// </summary>
        public const double Eps = 1e-9;
        /// <summary>Куски контура модели Z=0; null — не планарный (не в XY) или неподдерживаемый тип.</summary>
        public static List<Seg>? Of(ACadSharp.Entities.Entity e, out bool closed)
        {
            closed = false;
            switch (e)
            {
                case ACadSharp.Entities.Line l:
                    return new List<Seg> { Seg.Line(l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y) };
                case ACadSharp.Entities.Arc a:
                {
                    // Only arcs whose normal is ±Z lie in the XY plane. Others are rejected with
                    // null.
                    if (Math.Abs(a.Normal.X) > Eps || Math.Abs(a.Normal.Y) > Eps) return null;
                    // The sweep is normalised into (0, 2π]. Equal start and end angles give a full
                    // turn.
                    double sw = a.EndAngle - a.StartAngle;
                    while (sw <= 0) sw += Math.PI * 2;
                    while (sw > Math.PI * 2) sw -= Math.PI * 2;
                    // With normal −Z the object coordinate system mirrors X. The centre X is
                    // negated, the start angle θ becomes π − θ, and the sweep runs clockwise.
                    if (a.Normal.Z < 0) return new List<Seg> { Seg.Arc(-a.Center.X, a.Center.Y, a.Radius, Math.PI - a.StartAngle, -sw) };
                    return new List<Seg> { Seg.Arc(a.Center.X, a.Center.Y, a.Radius, a.StartAngle, sw) };
                }
                case Circle c:
                {
                    if (Math.Abs(c.Normal.X) > Eps || Math.Abs(c.Normal.Y) > Eps) return null;
                    closed = true;
                    // The same X mirroring as for arcs. The circle always starts at angle 0 and
                    // sweeps +2π.
                    double flip = c.Normal.Z < 0 ? -1 : 1;
                    return new List<Seg> { Seg.Arc(flip * c.Center.X, c.Center.Y, c.Radius, 0, 2 * Math.PI) };
                }
                case LwPolyline p:
                {
                    // A polyline with fewer than two vertices has no edge, so it yields null like
                    // an unsupported entity.
                    if (Math.Abs(p.Normal.X) > Eps || Math.Abs(p.Normal.Y) > Eps || p.Vertices.Count < 2) return null;
                    double flip = p.Normal.Z < 0 ? -1 : 1;
                    int n = p.Vertices.Count; closed = p.IsClosed;
                    var segs = new List<Seg>();
                    // A closed polyline adds the edge from the last vertex back to the first
                    // through the modulo index.
                    for (int i = 0; i < (closed ? n : n - 1); i++)
                    {
                        var v0 = p.Vertices[i].Location; var v1 = p.Vertices[(i + 1) % n].Location;
                        // The bulge is negated together with X, because mirroring reverses the
                        // turning direction.
                        segs.Add(Seg.Bulge(flip * v0.X, v0.Y, flip * v1.X, v1.Y, flip * p.Vertices[i].Bulge));
                    }
                    return segs;
                }
            }
            return null;
        }
        // ─── пересечения пар кусков (включая дуги и теоретические продления до ∞) ───
        static double Cross(double ax, double ay, double bx, double by) => ax * by - ay * bx;
        /// <summary>Точки пересечения двух кусков: {x, y, tA, tB}.</summary>
        public static List<double[]> Intersect(Seg a, Seg b, bool extA = false) // extA: A — бесконеч. линия
        {
            // Index 2 always holds A's parameter and index 3 B's, whichever of them is the arc.
            var res = new List<double[]>();          // {x,y,tA,tB} valid only within [0,1]
            var cands = new List<double[]>();        // {x,y,paramA,paramB} — any param
            if (!a.IsArc && !b.IsArc)
            {
                double dx1 = a.X1 - a.X0, dy1 = a.Y1 - a.Y0, dx2 = b.X1 - b.X0, dy2 = b.Y1 - b.Y0;
                double den = Cross(dx1, dy1, dx2, dy2);
                // Near-parallel lines are rejected with a threshold scaled to the size of the
                // direction products, so this does not depend on units.
                if (Math.Abs(den) < 1e-14 * Math.Max(1, Math.Abs(dx1 * dy2) + Math.Abs(dy1 * dx2))) return res;
                // Solves A0 + t·dA = B0 + u·dB with 2D cross products. At this point t and u may
                // lie outside [0,1].
                double t = Cross(b.X0 - a.X0, b.Y0 - a.Y0, dx2, dy2) / den;
                double u = Cross(b.X0 - a.X0, b.Y0 - a.Y0, dx1, dy1) / den;
                cands.Add(new[] { a.X0 + t * dx1, a.Y0 + t * dy1, t, u });
            }
            else if (a.IsArc != b.IsArc)
            {
                Seg ln = a.IsArc ? b : a, ar = a.IsArc ? a : b;
                double dx = ln.X1 - ln.X0, dy = ln.Y1 - ln.Y0;
                double ox = ln.X0 - ar.Cx, oy = ln.Y0 - ar.Cy;
                // Substituting the line into the circle equation gives A·t² + B·t + C = 0 in the
                // line parameter t.
                double A = dx * dx + dy * dy, B = 2 * (ox * dx + oy * dy), C = ox * ox + oy * oy - ar.R * ar.R;
                double disc = B * B - 4 * A * C;
                if (A < 1e-24 || disc < -1e-9 * Math.Max(1, B * B)) return res;
                disc = Math.Max(0, disc); double sq = Math.Sqrt(disc);
                // A near-zero discriminant is treated as a tangent with a single touching point.
                foreach (double t in disc < 1e-18 ? new[] { -B / (2 * A) } : new[] { (-B - sq) / (2 * A), (-B + sq) / (2 * A) })
                {
                    double px = ln.X0 + t * dx, py = ln.Y0 + t * dy;
                    double u = ar.ArcParam(Math.Atan2(py - ar.Cy, px - ar.Cx));
                    cands.Add(a.IsArc ? new[] { px, py, u, t } : new[] { px, py, t, u });
                }
            }
            else
            {
                double dx = b.Cx - a.Cx, dy = b.Cy - a.Cy, d = Math.Sqrt(dx * dx + dy * dy);
                // Concentric circles and circles too far apart or nested inside each other have no
                // crossing.
                if (d < 1e-12 || d > a.R + b.R + Eps || d < Math.Abs(a.R - b.R) - Eps) return res;
                // k is the distance from A's centre to the common chord along the line of centres,
                // and s is half the chord length.
                double k = (a.R * a.R - b.R * b.R + d * d) / (2 * d);
                double s2 = a.R * a.R - k * k; double s = s2 > 0 ? Math.Sqrt(s2) : 0;
                double vx = a.Cx + k * dx / d, vy = a.Cy + k * dy / d;
                // When s is tiny the circles touch at one point, so only one candidate is added.
                foreach (double sg in s < 1e-12 ? new[] { -1d } : new[] { -1.0, 1.0 })
                {
                    double px = vx - sg * s * dy / d, py = vy + sg * s * dx / d;
                    cands.Add(new[] { px, py, a.ArcParam(Math.Atan2(py - a.Cy, px - a.Cx)), b.ArcParam(Math.Atan2(py - b.Cy, px - b.Cx)) });
                }
            }
            foreach (var q in cands)
            {
                double ta = q[2], tb = q[3]; // могут выходить за пределы [0,1]
                // A full-circle arc accepts any angular parameter.
                bool okB = (tb >= -1e-9 && tb <= 1 + 1e-9) || (b.IsArc && Math.Abs(Math.Abs(b.Sw) - 2 * Math.PI) < 1e-12);
                // With extA set, A's range check is skipped, so A acts as an unbounded line or,
                // for arcs, as whatever its parameter allows.
                if (!extA && !(ta >= -1e-9 && ta <= 1 + 1e-9) && !(a.IsArc && Math.Abs(Math.Abs(a.Sw) - 2 * Math.PI) < 1e-12)) continue;
                if (okB) res.Add(q);
            }
            return res;
        }
        /// <summary>Пересечения с теоретическими продолжениями обоих кусков до ∞.</summary>
        public static List<XY> IntersectInf(Seg a, Seg b)
        {
            // A and B are struct copies, so widening the sweep to a full circle leaves the
            // caller's pieces untouched. Their endpoints are not recomputed.
            var A = a; var B = b; if (A.IsArc) A.Sw = 2 * Math.PI; if (B.IsArc) B.Sw = 2 * Math.PI;
            if (!A.IsArc && !B.IsArc)
            {
                double dx1 = A.X1 - A.X0, dy1 = A.Y1 - A.Y0, dx2 = B.X1 - B.X0, dy2 = B.Y1 - B.Y0;
                double den = Cross(dx1, dy1, dx2, dy2);
                if (Math.Abs(den) < 1e-14 * Math.Max(1, Math.Abs(dx1 * dy2) + Math.Abs(dy1 * dx2))) return new List<XY>();
                double t = Cross(B.X0 - A.X0, B.Y0 - A.Y0, dx2, dy2) / den;
                return new List<XY> { new XY(A.X0 + t * dx1, A.Y0 + t * dy1) };
            }
            // After the swap A is the circle whenever exactly one piece is an arc.
            if (!A.IsArc) (A, B) = (B, A); // A — дуга/окружность
            if (!B.IsArc)
            {
                double dx = B.X1 - B.X0, dy = B.Y1 - B.Y0, nl = Math.Sqrt(dx * dx + dy * dy);
                if (nl < 1e-12) return new List<XY>();
                // This scale factor makes the extended line reach past the circle on both sides,
                // because the extension exceeds the distance from B0 to the centre plus the
                // radius.
                double ext = (A.R + Math.Abs(A.Cx - B.X0) + Math.Abs(A.Cy - B.Y0) + nl) * 4 / nl;
                // Intersect still checks the line's own parameter range, so a long finite line
                // stands in for the infinite one.
                var infl = Seg.Line(B.X0 - dx * ext, B.Y0 - dy * ext, B.X1 + dx * ext, B.Y1 + dy * ext);
                return Intersect(A, infl, extA: true).Select(r => new XY(r[0], r[1])).ToList();
            }
            return Intersect(A, B, extA: true).Select(r => new XY(r[0], r[1])).ToList();
        }
        /// <summary>Ближайшая точка полилинии (список кусков): дробный счётчик — номер куска плюс параметр в куске.</summary>
        public static double NearestParam(List<Seg> segs, double x, double y, out double dist)
        {
            // With an empty list this returns 0 and the distance stays at double.MaxValue.
            double fbk = 0; dist = double.MaxValue;
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i]; double t = s.Param(x, y);
                // Outside an arc's angular range the parameter snaps to the nearer endpoint.
                if (s.IsArc && t > 1) { double d0 = Math.Sqrt(Math.Pow(x - s.X0, 2) + Math.Pow(y - s.Y0, 2)), d1 = Math.Sqrt(Math.Pow(x - s.X1, 2) + Math.Pow(y - s.Y1, 2)); t = d0 < d1 ? 0 : 1; }
                t = Math.Max(0, Math.Min(1, t));
                var p = s.At(t); double d = Math.Sqrt((x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y));
                // The strict comparison keeps the earlier piece on ties. Example: a nearest point
                // a quarter of the way along piece 2 gives 2.25.
                if (d < dist) { dist = d; fbk = i + t; }
            }
            return fbk;
        }
        /// <summary>Кусок полилинии [g0..g1) (дробные счётчики, циклические), нормализованно.</summary>
        public static List<Seg> Piece(List<Seg> segs, double g0, double g1)
        {
            var res = new List<Seg>();
            int n = segs.Count;
            // Pieces that wrap past the end are requested with g1 beyond the piece count. A g1 not
            // above g0 yields an empty list.
            if (g1 - g0 < 1e-12) return res;
            // Example: with 4 pieces, g0 = 3.5 and g1 = 5.25 visit c = 3, 4 and 5, giving the
            // second half of piece 3, all of piece 0 and the first quarter of piece 1.
            for (int c = (int)Math.Floor(g0 + 1e-12); c < Math.Ceiling(g1 - 1e-12); c++)
            {
                // a and b are the local parameters inside piece c, clipped to the requested range.
                double a = Math.Max(g0, c) - c, b = Math.Min(g1, c + 1) - c;
                if (b - a < 1e-12) continue;
                // The double modulo maps any counter, including a negative one, onto a valid piece
                // index.
                var s0 = segs[((c % n) + n) % n];
                // Whole pieces are reused as they are, so their exact endpoints are preserved.
                res.Add(a <= 1e-12 && b >= 1 - 1e-12 ? s0 : s0.Sub(a, b));
            }
            return res;
        }
    }
}
