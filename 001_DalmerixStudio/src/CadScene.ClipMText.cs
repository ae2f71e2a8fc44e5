/*
 * Clips newly added scene primitives and snap points against a boundary polygon, flattens hatch
 * boundary edges and wipeout frames into coordinate lists, and turns rich-text label strings into
 * paragraphs of formatted atoms with line positions. ClipRange replaces everything in Scene.Items
 * and Scene.Snaps from its start indices to the end, so those indices must be the counts taken
 * before the prims to clip were added. RichParse reads a string once, keeping a format stack for
 * braces and a paragraph-property object that is copied at each paragraph break. FaceOf resolves
 * an atom's format to a cached face, AtomInk measures an atom's vertical ink with it, and MLines
 * turns per-line heights into baseline offsets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Rasterizes a parsed CAD drawing (inch space, model space) into a single primitive
/// list — lines, arcs and vector text — so the whole thing
/// can be viewed, auto-fit, printed, snapped and hit-tested like any other Scene.
/// </summary>
public sealed partial class CadScene
{
    // ---- XREF clip rasterization ----

    private static double[] MapArr(double[] pts, Xf t)
    {
        // Copies coordinate pairs through t into a new array; with an odd length the trailing slot
        // is not mapped and stays 0.
        var r = new double[pts.Length];
        for (int i = 0; i + 1 < pts.Length; i += 2) t.Map(pts[i], pts[i + 1], out r[i], out r[i + 1]);
        return r;
    }

    /// <summary>Clip every prim and snap added since (<paramref name="n0"/>,<paramref name="s0"/>)
    /// to the boundary <paramref name="wp"/>: polylines are split by XClip, fills are sliced,
    /// text and snaps are kept only when their anchor lies inside or on it; snaps of dropped
    /// prims go, snaps of split prims follow the first piece.</summary>
    private void ClipRange(int n0, int s0, double[] wp, Xf fromClip, Xf toClip)
    {
        var sink = Scene;
        var keep = new List<Prim>();
        var map = new Dictionary<Prim, Prim?>(); // original → sub-piece (null = none)
        // When fromClip is the identity (the common case) points pass through unmapped
        // both ways; otherwise they are mapped into clip space and back.
        bool id = fromClip.A == 1 && fromClip.B == 0 && fromClip.C == 0 && fromClip.D == 1
                  && fromClip.E == 0 && fromClip.F == 0;
        // toK carries points into the boundary's space through toClip and frK carries clipped
        // results back through fromClip; on the identity both return the input array itself, not a
        // copy.
        double[] toK(double[] a) => id ? a : MapArr(a, toClip);
        double[] frK(double[] a) => id ? a : MapArr(a, fromClip);
        // Survivors collect in keep in their original order and replace the whole tail from n0
        // afterwards.
        for (int i = n0; i < sink.Items.Count; i++)
        {
            var pr = sink.Items[i];
            switch (pr.Kind)
            {
                // Polylines with at least two vertices (four coordinates) are split against wp.
                case PrimKind.Poly when pr.Pts is { Length: >= 4 } pt:
                    var segs = XClip.ClipPolyline(toK(pt), pr.Closed, wp);
                    if (segs == null) { keep.Add(pr); break; }      // fully inside
                    Prim? first = null;
                    foreach (var s in segs)
                    {
                        // Pieces with fewer than two vertices are discarded, so first can stay
                        // null and the original's snaps are then dropped.
                        if (s.Length < 4) continue;
                        var piece = pr.CloneShallow();
                        // Each piece is a shallow clone made open, with linetype break, mode and
                        // anchor cleared and Infinite off, so it carries none of the original's
                        // dash state.
                        piece.Pts = frK(s); piece.Closed = false;
                        piece.LtBreaks = null; piece.LtMode = 0;
                        piece.LtAnchor = 0; piece.Infinite = false;
                        // Bounds recomputes the piece's box from its new points.
                        piece.Bounds(piece.Pts); keep.Add(piece);
                        first ??= piece;
                    }
                    map[pr] = first;
                    break;
                case PrimKind.Poly:
                    // a polyline too short to slice is kept when its first vertex lies
                    // inside or on the boundary
                    if (pr.Pts is { Length: >= 2 } pp0)
                    {
                        // Only the first vertex is tested, with a tolerance OnTol derives from
                        // that point.
                        var pt2 = toK(new[] { pp0[0], pp0[1] });
                        if (XClip.InsideOrOn(wp, pt2[0], pt2[1], XClip.OnTol(pt2[0], pt2[1])))
                        {
                            keep.Add(pr); break;
                        }
                    }
                    map[pr] = null; break;                           // outside: drop
                case PrimKind.Text:
                    // Text is kept or dropped whole by its anchor X,Y.
                    var q = toK(new[] { pr.X, pr.Y });
                    if (XClip.InsideOrOn(wp, q[0], q[1], XClip.OnTol(q[0], q[1]))) keep.Add(pr);
                    else map[pr] = null;
                    break;
                default:
                    // Any other prim without both Pts and Loops is kept unclipped.
                    if (pr.Pts == null || pr.Loops == null) { keep.Add(pr); break; }
                    var fr = XClip.ClipFill(toK(pr.Pts), pr.Loops, wp);
                    if (fr == null) { map[pr] = null; break; }      // nothing left: drop
                    // Fills are changed in place, not cloned, so the prim keeps its identity, gets
                    // no map entry, and snaps that point to it stay unchanged.
                    pr.Pts = frK(fr.Item1); pr.Loops = fr.Item2;
                    pr.Bounds(pr.Pts); keep.Add(pr);
                    break;
            }
        }
        sink.Items.RemoveRange(n0, sink.Items.Count - n0);
        sink.Items.AddRange(keep);

        // A snap survives only if its own point is inside or on wp; then, if its prim was split,
        // it is rebuilt to point at the first piece, and if its prim was dropped it goes too.
        var ks = new List<SnapPt>(sink.Snaps.Count - s0);
        for (int i = s0; i < sink.Snaps.Count; i++)
        {
            var sp = sink.Snaps[i];
            var q = toK(new[] { sp.X, sp.Y });
            if (!XClip.InsideOrOn(wp, q[0], q[1], XClip.OnTol(q[0], q[1]))) continue;
            if (sp.P != null && map.TryGetValue(sp.P, out var np))
            { if (np == null) continue; sp = new SnapPt(sp.X, sp.Y, sp.K, np); }
            ks.Add(sp);
        }
        sink.Snaps.RemoveRange(s0, sink.Snaps.Count - s0);
        sink.Snaps.AddRange(ks);
    }

    /// <summary>Axis box of every box-bearing prim's extent from <paramref name="c0"/> on,
    /// mapped through <paramref name="inv"/> (each box's four corners) and padded by a small
    /// relative margin. An infinite prim yields an unbounded box; null when no prim
    /// carries a box.</summary>
    private static double[]? BackBox(List<Prim> items, int c0, Xf inv)
    {
        // Sentinels start inverted so that the first box sets all four extremes.
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        for (int i = c0; i < items.Count; i++)
        {
            var pp = items[i];
            // One infinite prim makes the whole result unbounded at once.
            if (pp.Infinite) return new[] { double.MinValue, double.MinValue, double.MaxValue, double.MaxValue };
            // A prim whose Bx0 exceeds Bx1 carries no box and is skipped.
            if (!(pp.Bx0 > pp.Bx1))
            {
                // All four corners are mapped, not just two, so a rotating inv still yields a box
                // that encloses the mapped rectangle.
                var c = new[] { pp.Bx0, pp.By0, pp.Bx1, pp.By0, pp.Bx1, pp.By1, pp.Bx0, pp.By1 };
                for (int k = 0; k < 8; k += 2)
                {
                    inv.Map(c[k], c[k + 1], out var bx, out var by);
                    x0 = Math.Min(x0, bx); y0 = Math.Min(y0, by);
                    x1 = Math.Max(x1, bx); y1 = Math.Max(y1, by);
                }
            }
        }
        // No box-bearing prim leaves x0 at MaxValue, above x1.
        if (x0 > x1) return null;
        // Margin scales with the coordinate size, at least 1e-6; for x in [-2,10] and y in [3,5]
        // it is 1e-6 × (10 + 5) = 1.5e-5.
        var m = 1e-6 * Math.Max(1, Math.Max(Math.Abs(x0), Math.Abs(x1)) + Math.Max(Math.Abs(y0), Math.Abs(y1)));
        return new[] { x0 - m, y0 - m, x1 + m, y1 + m };
    }

    /// <summary>
    /// Axis box {x0,y0,x1,y1} of the coordinate pairs in p; null when p holds no complete pair,
    /// since the sentinels then stay inverted.
    /// </summary>
    private static double[]? PtsBox(double[] p)
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        for (int i = 0; i + 1 < p.Length; i += 2)
        {
            x0 = Math.Min(x0, p[i]);
            y0 = Math.Min(y0, p[i + 1]);
            x1 = Math.Max(x1, p[i]);
            y1 = Math.Max(y1, p[i + 1]);
        }
        return !(x0 > x1) ? new[] { x0, y0, x1, y1 } : null;
    }

    /// <summary>
    /// Maps p in place and returns the same array, unlike MapPts, which leaves p unchanged and
    /// returns a new one.
    /// </summary>
    private static double[] MapIn(double[] p, Xf m)
    {
        for (int i = 0; i + 1 < p.Length; i += 2) m.Map(p[i], p[i + 1], out p[i], out p[i + 1]);
        return p;
    }

    private static double[] MapPts(double[] p, Xf m)
    {
        var r = new double[p.Length];
        for (int i = 0; i + 1 < p.Length; i += 2) m.Map(p[i], p[i + 1], out r[i], out r[i + 1]);
        return r;
    }
    /// <summary>
    /// Appends one hatch boundary edge to l as mapped x,y pairs; unsupported edge kinds and splines
    /// that cannot be sampled fall back to their bounding-box corners.
    /// </summary>
    private void HatchEdge(ACadSharp.Entities.Hatch.BoundaryPath.Edge ed, Xf m, List<double> l)
    {
        double bx, by;
        switch (ed)                                                 // ACadSharp.Hatch.BoundaryPath
        {
            case ACadSharp.Entities.Hatch.BoundaryPath.Polyline pl:
            {
                // ACad's Polyline edge IS a bulge chain — a segment with a non-zero
                // bulge is an ARC.
                var vs = pl.Vertices; int nv = vs.Count;
                // An edge with no vertices adds nothing.
                if (nv == 0) break;
                var bulges = pl.Bulges != null ? pl.Bulges.ToList() : null;
                // A closed chain adds one more segment from the last vertex back to vertex 0
                // through the modulo; three closed vertices give segments 0→1, 1→2 and 2→0.
                int segs = pl.IsClosed ? nv : nv - 1;
                // The start vertex is added once, before the per-segment AddBulge calls.
                m.Map(vs[0].X, vs[0].Y, out bx, out by); l.Add(bx); l.Add(by);
                for (int i = 0; i < segs; i++)
                {
                    var a = vs[i]; var b2 = vs[(i + 1) % nv];
                    m.Map(a.X, a.Y, out double ax, out double ay);
                    m.Map(b2.X, b2.Y, out double qx, out double qy);
                    // A missing bulge entry counts as 0, a straight segment.
                    double bg = bulges != null && i < bulges.Count ? bulges[i] : 0;
                    // A negative Det means m mirrors, which reverses turning direction, so the
                    // bulge sign is flipped; Det 0 is treated as positive.
                    Scene.AddBulge(l, ax, ay, qx, qy, bg * Math.Sign(m.Det == 0 ? 1 : m.Det));
                }
                break;
            }
            case ACadSharp.Entities.Hatch.BoundaryPath.Line ln:
                // A line edge adds its start and end points.
                m.Map(ln.Start.X, ln.Start.Y, out bx, out by);
                l.Add(bx); l.Add(by);
                m.Map(ln.End.X, ln.End.Y, out bx, out by);
                l.Add(bx); l.Add(by);
                break;
            case ACadSharp.Entities.Hatch.BoundaryPath.Arc ar:
            {
                // Clockwise arcs negate both angles, then the end is shifted by full turns until
                // the sweep is positive (CCW) or negative (CW); CCW from 6.11 to 0.17 rad becomes
                // 6.11 to 6.46, and equal angles give a full circle.
                double a1 = ar.StartAngle, a2 = ar.EndAngle;
                if (!ar.CounterClockWise) { a1 = -ar.StartAngle; a2 = -ar.EndAngle; }
                if (ar.CounterClockWise) while (a2 <= a1) a2 += 2 * Math.PI;
                else while (a2 >= a1) a2 -= 2 * Math.PI;
                // Points are generated in edge space and then mapped in place.
                l.AddRange(MapIn(Scene.ArcPts(ar.Center.X, ar.Center.Y, ar.Radius, a1, a2), m));
                break;
            }
            case ACadSharp.Entities.Hatch.BoundaryPath.Ellipse el:
            {
                double a1 = el.StartAngle, a2 = el.EndAngle;
                if (!el.CounterClockWise) { a1 = -el.StartAngle; a2 = -el.EndAngle; }
                if (el.CounterClockWise) while (a2 <= a1) a2 += 2 * Math.PI;
                else while (a2 >= a1) a2 -= 2 * Math.PI;
                // The minor axis is the major axis turned 90° and scaled by RadiusRatio: major
                // (2,0) with ratio 0.5 gives minor (0,1).
                double major = el.MajorAxisEndPoint.X, majorY = el.MajorAxisEndPoint.Y,
                       minX = -majorY * el.RadiusRatio, minY = major * el.RadiusRatio;
                // One segment per 5° (2π/72) of sweep, at least 8; a sweep of π gives 36 segments
                // and 37 points.
                int n = Math.Max(8, (int)Math.Ceiling(Math.Abs(a2 - a1) / (2 * Math.PI / 72)));
                for (int i = 0; i <= n; i++)
                {
                    double t = a1 + (a2 - a1) * i / n, ct = Math.Cos(t), st = Math.Sin(t);
                    m.Map(el.Center.X + major * ct + minX * st,
                          el.Center.Y + majorY * ct + minY * st, out double ex, out double ey);
                    l.Add(ex); l.Add(ey);
                }
                break;
            }
            case ACadSharp.Entities.Hatch.BoundaryPath.Spline sp:
            {
                // prefer the control points and knots; otherwise fit the fit points;
                // failing both, fall back to the edge's bounding box
                double[]? sk = null;
                // Control points are used only with a full knot vector, count ≥ controls + degree
                // + 1; four controls at degree 3 need 8 knots. Rational weights come from Z, and a
                // non-positive Z counts as 1.
                if (sp.ControlPoints.Count >= 2 && sp.Knots.Count >= sp.ControlPoints.Count + sp.Degree + 1)
                    sk = SplineEval.SampleNurbs(sp.Degree, sp.Knots,
                        sp.ControlPoints.Select(q => new XY(q.X, q.Y)).ToList(),
                        sp.IsRational ? sp.ControlPoints.Select(q => q.Z > 0 ? q.Z : 1).ToList() : null, MaxDepth);
                else if (sp.FitPoints.Count >= 2)
                {
                    // Fit points are converted to degree, controls and knots before sampling
                    // without weights.
                    if (SplineEval.Fit(sp.FitPoints, sp.StartTangent, sp.EndTangent, out var fd, out var fc, out var fk))
                        sk = SplineEval.SampleNurbs(fd, fk, fc, null, MaxDepth);
                }
                // Fewer than two sampled points falls through to the box fallback.
                if (sk != null && sk.Length >= 4) { l.AddRange(MapPts(sk, m)); break; }
                goto default;
            }
            default:
            {
                // The four box corners are added counterclockwise from the minimum corner.
                var bb = ed.GetBoundingBox();
                foreach (var c in new[] { new XY(bb.Min.X, bb.Min.Y), new XY(bb.Max.X, bb.Min.Y),
                                          new XY(bb.Max.X, bb.Max.Y), new XY(bb.Min.X, bb.Max.Y) })
                { m.Map(c.X, c.Y, out bx, out by); l.Add(bx); l.Add(by); }
                // record the unsupported edge type in the coverage report
                Count(Skipped, "HatchEdge." + ed.GetType().Name);
                break;
            }
        }
    }

    private static List<double>? WipeoutLoop(ACadSharp.Entities.Wipeout wp, Xf m)
    {
        // Boundary vertices are in image-centered units where -0.5..0.5 spans the image.
        var uv = wp.ClipBoundaryVertices;
        if (uv is not { Count: >= 2 }) return null;                 // unclipped image: no prim
        var verts = uv.ToList();
        if (verts.Count == 2)                                       // rectangular ClipType
            verts = new List<XY> { verts[0], new XY(verts[1].X, verts[0].Y), verts[1], new XY(verts[0].X, verts[1].Y) };

        var pts = new List<double>();
        var o = wp.InsertPoint; var uu = wp.UVector;
        var vv = wp.VVector; var sz = wp.Size;
        foreach (var a in verts)
        {
            // For size (100,50), vertex (-0.5,0.5) maps to px=0, py=0, the insert point, and
            // (0.5,-0.5) maps to px=100, py=50.
            double px = (a.X + 0.5) * sz.X, py = (0.5 - a.Y) * sz.Y;   // image-local, y flipped
            // Image-local offsets scale the U and V vectors from the insert point.
            double wx = o.X + px * uu.X + py * vv.X, wy = o.Y + px * uu.Y + py * vv.Y;
            m.Map(wx, wy, out wx, out wy);                          // through the container transform
            pts.Add(wx); pts.Add(wy);
        }
        return pts;
    }

    /// <summary>True when a label carries tabs, rich-text format codes or more than one
    /// width code and so needs the rich-text layout. Plain text returns false.</summary>
    internal static bool NeedsRich(string? v)
    {
        if (string.IsNullOrEmpty(v)) return false;
        if (v.IndexOf('\t') >= 0) return true;
        if (v.IndexOf('\\') < 0) return false;
        // Escaped backslashes are removed first so that text like C:\\Lib is not read as the \L
        // code.
        if (RichCode.IsMatch(v.Replace("\\\\", ""))) return true;
        // A single \W is not enough; "\W0.8;a" returns false, while "\W0.8;a\W1;b" returns true.
        int w = v.IndexOf(@"\W", StringComparison.Ordinal);
        return w >= 0 && v.IndexOf(@"\W", w + 2, StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Reads the argument after the code letter at i up to the next ';' or the end, leaving i on
    /// that ';' so the caller's loop steps past it. For "\H2.5x;AB" with i=1, raw is "2.5x", i
    /// becomes 6, and 2.5 is returned; unparsable text gives NaN.
    /// </summary>
    private static double Arg(string v, ref int i, out string raw)
    {
        int semi = v.IndexOf(';', i + 1);
        raw = semi < 0 ? v.Substring(i + 1) : v.Substring(i + 1, semi - i - 1);
        i = semi < 0 ? v.Length : semi;
        return double.TryParse(raw.Trim().TrimEnd('x', 'X'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var d) ? d : double.NaN;
    }

    /// <summary>
    /// Same parse without collecting paragraph properties.
    /// </summary>
    private static List<List<MAtom>> RichParse(string v, MFmt f0, double scaleH) =>
        RichParse(v, f0, scaleH, null);

    private static List<List<MAtom>> RichParse(string v, MFmt f0, double scaleH,
        List<MPara>? props)
    {
        var paras = new List<List<MAtom>>(); var cur = new List<MAtom>();
        var stack = new Stack<MFmt>(); var f = f0.Clone();
        var sb = new System.Text.StringBuilder();
        var pp = new MPara();
        // Each paragraph added also appends a copy of pp to props, so props[k] describes paras[k].
        void Flush() { paras.Add(cur); cur = new List<MAtom>(); if (props is not null) props.Add(pp.Clone()); }
        // Splits the buffered text at spaces into word atoms and one-space atoms, each with a copy
        // of the current format; "ab  c" gives "ab", " ", " ", "c".
        void Word()
        {
            if (sb.Length == 0) return;
            var w = sb.ToString(); sb.Clear();
            int j = 0;
            for (int k = 0; k <= w.Length; k++)
            {
                if (k == w.Length || w[k] == ' ')
                {
                    if (k > j) cur.Add(new MAtom { Text = w.Substring(j, k - j), F = f.Clone() });
                    if (k < w.Length) cur.Add(new MAtom { Text = " ", Space = true, F = f.Clone() });
                    j = k + 1;
                }
            }
        }
        for (int i = 0; i < v.Length; i++)
        {
            char ch = v[i];
            // Braces save and restore the whole format; an unmatched '}' leaves the format
            // unchanged.
            if (ch == '{') { Word(); stack.Push(f.Clone()); continue; }
            if (ch == '}') { Word(); if (stack.Count > 0) f = stack.Pop(); continue; }
            // A newline ends the paragraph; carriage returns are dropped.
            if (ch == '\n') { Word(); Flush(); continue; }
            if (ch == '\r') continue;
            if (ch == '\t') { Word(); cur.Add(new MAtom { Text = "", Tab = true, F = f.Clone() }); continue; }
            // A backslash as the last character is kept as literal text.
            if (ch != '\\' || i + 1 >= v.Length) { sb.Append(ch); continue; }
            char c = v[++i];
            switch (c)
            {
                case '\\': case '{': case '}': sb.Append(c); break;
                // \N, \P and \X all end the current paragraph.
                case 'N': case 'P': case 'X': Word(); Flush(); break;
                case '~': sb.Append('\u00A0'); break;
                case 'L': Word(); f.U = true; break;
                case 'l': Word(); f.U = false; break;
                case 'O': Word(); f.O = true; break;
                case 'o': Word(); f.O = false; break;
                case 'K': Word(); f.K = true; break;
                case 'k': Word(); f.K = false; break;
                // A trailing x multiplies the current height, otherwise the value is absolute
                // times scaleH: with H=2, "\H1.5x;" gives 3, and "\H0.25;" with scaleH 4 gives 1.
                // Non-positive or NaN values are ignored.
                case 'H': Word(); { double h = Arg(v, ref i, out var hr); if (h > 0) f.H = hr.Trim().EndsWith("x", StringComparison.OrdinalIgnoreCase) ? f.H * h : h * scaleH; } break;
                // Width factor works like height but without scaleH.
                case 'W': Word(); { double wd = Arg(v, ref i, out var wr); if (wd > 0) f.Wf = wr.Trim().EndsWith("x", StringComparison.OrdinalIgnoreCase) ? f.Wf * wd : wd; } break;
                // Oblique angle is read in degrees and stored in radians.
                case 'Q': Word(); { double ob = Arg(v, ref i, out _); if (!double.IsNaN(ob)) f.Obl = ob * Math.PI / 180; } break;
                // Tracking is clamped to 0.75–4, so "\T5;" gives 4.
                case 'T': Word(); { double tr = Arg(v, ref i, out _); if (tr > 0) f.Track = Math.Max(0.75, Math.Min(4.0, tr)); } break;
                case 'A': Word(); { double va = Arg(v, ref i, out _); if (!double.IsNaN(va)) f.VA = (int)va; } break;
                // An ACI colour clears any RGB set earlier.
                case 'C': Word(); { double ci = Arg(v, ref i, out _); if (!double.IsNaN(ci)) { f.Aci = (short)ci; f.Rgb = null; } } break;
                // The integer's low byte is red, the next green, the next blue; 255 gives pure
                // red.
                case 'c': Word(); { double rgb = Arg(v, ref i, out _); if (!double.IsNaN(rgb)) { int u = (int)rgb; f.Rgb = new SKColor((byte)u, (byte)(u >> 8), (byte)(u >> 16)); } } break;
                // The first '|' part names the font; uppercase F or a .shx name marks it SHX, and
                // b1/b0/i1/i0 parts set bold and italic even when the name is empty.
                case 'F': case 'f':
                    Word();
                    Arg(v, ref i, out var fa);
                    var fp = fa.Split('|');
                    var ff = fp[0].Trim();
                    if (ff.Length > 0) { f.Font = ff; f.Shx = c == 'F' || ff.EndsWith(".shx", StringComparison.OrdinalIgnoreCase); }
                    foreach (var mod in fp)
                        if (mod == "b1") f.Bold = true; else if (mod == "b0") f.Bold = false;
                        else if (mod == "i1") f.Ital = true; else if (mod == "i0") f.Ital = false;
                    break;
                case 'p':
                {
                    Word();
                    Arg(v, ref i, out var pr);
                    string body = pr ?? ""; double sc = scaleH; bool rel = false;
                    // A leading x makes values relative: they scale by the base format's height
                    // instead of scaleH, and '*' no longer resets.
                    if (body.StartsWith("x", StringComparison.OrdinalIgnoreCase))
                    { rel = true; body = body.Substring(1); sc = f0.H; }
                    bool acc = false; var acts = new List<double>(); bool anyT = false;
                    foreach (var raw in body.Split(','))
                    {
                        var o = raw.Trim();
                        if (o.Length == 0) continue;
                        char k = char.ToLowerInvariant(o[0]);
                        if (k == '*') { if (!rel) { acc = false; pp.I = pp.L = pp.R = 0; pp.Tabs = null; pp.Sp = '\0'; pp.SpF = 1; pp.B = pp.A = 0; } continue; }
                        // "s" sets line spacing mode m, e or a with a factor clamped to 0.25–4;
                        // "s*" restores the defaults.
                        if (k == 's') { acc = false; if (o.Length >= 2 && o[1] == '*') { pp.Sp = '\0'; pp.SpF = 1; } else { char u2 = o.Length >= 2 ? char.ToLowerInvariant(o[1]) : '\0'; if ((u2 == 'm' || u2 == 'e' || u2 == 'a') && double.TryParse(o.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out double sp)) { pp.Sp = u2; pp.SpF = Math.Max(0.25, Math.Min(4.0, sp)); } } continue; }
                        bool has = double.TryParse(o.Substring(char.IsLetter(o[0]) ? 1 : 0), NumberStyles.Float, CultureInfo.InvariantCulture, out double v3);
                        // "b*" and "a*" mean zero space before or after.
                        if ((k == 'b' || k == 'a') && o.Length == 2 && o[1] == '*') { has = true; v3 = 0; }
                        // After "t", bare numbers and values with a c, d or r prefix add tab stops
                        // until another key appears; "t2,4,c6" with a scale of 1 gives tabs 2, 4,
                        // 6.
                        if (k == 't') { acc = true; anyT = true; if (has) acts.Add(v3 * sc); continue; }
                        if (acc && (!char.IsLetter(o[0]) || k == 'c' || k == 'd' || k == 'r'))
                        { if (has) acts.Add(v3 * sc); continue; }
                        acc = false;
                        if (!has) continue;
                        if (k == 'i') pp.I = v3 * sc;
                        else if (k == 'l') pp.L = v3 * sc;
                        else if (k == 'r') pp.R = v3 * sc;
                        else if (k == 'b') pp.B = Math.Max(0.25, Math.Min(4.0, v3)) * sc;
                        else if (k == 'a') pp.A = Math.Max(0.25, Math.Min(4.0, v3)) * sc;
                    }
                    // Tabs are replaced only when a "t" item was present, and are stored in
                    // ascending order.
                    if (!anyT) break;
                    acts.Sort();
                    pp.Tabs = acts.ToArray();
                    break;
                }
                case 'S':
                {
                    Word();
                    Arg(v, ref i, out var sr);
                    // The split is at the first ^, / or #; "\S1/2;" gives Top "1", Bot "2" and
                    // style '/', and text with no separator becomes Top only with '/'.
                    int k = sr.IndexOfAny(new[] { '^', '/', '#' });
                    var a = new MAtom { F = f.Clone(), Text = "" };
                    if (k < 0) { a.Top = sr; a.Bot = ""; a.Stack = '/'; }
                    else { a.Top = sr.Substring(0, k); a.Bot = sr.Substring(k + 1); a.Stack = sr[k]; }
                    a.Top = a.Top.Replace("\\^", "^").Replace("\\/", "/").Replace("\\#", "#");
                    a.Bot = a.Bot.Replace("\\^", "^").Replace("\\/", "/").Replace("\\#", "#");
                    cur.Add(a);
                    break;
                }
                // An unknown code letter is kept as literal text, without its backslash.
                default: sb.Append(c); break;
            }
        }
        // The final flush makes trailing text the last paragraph, so an empty string yields one
        // empty paragraph.
        Word(); Flush(); return paras;
    }

    private static MFace FaceOf(MFmt f, TextStyle? style, SKTypeface? styleFace, float styleCapK)
    {
        // With no font override, bold or italic, the style's own face is returned uncached.
        if (f.Font == null && !f.Bold && !f.Ital)
            return new MFace { Face = styleFace, CapK = styleCapK, Shx = DimGen.ShxOf(style), St = style };
        // With no font name, the key starts with "\0" plus the style's file and family, so it
        // cannot match a key built from a named font.
        string key = (f.Font ?? "\0" + (style?.Filename ?? "") + "|" + (styleFace?.FamilyName ?? ""))
                     + "|" + f.Shx + "|" + f.Bold + "|" + f.Ital;
        faceCache ??= new Dictionary<string, MFace>(StringComparer.OrdinalIgnoreCase);
        if (faceCache.TryGetValue(key, out var hit)) return hit;
        MFace mf;
        // SHX fonts get ".shx" appended if needed; when ShxFont.Find returns null, a FendafenFace
        // for "Arial" gives the metrics, with CapK 0.
        if (f.Shx && f.Font != null)
        {
            string nm = f.Font.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) ? f.Font : f.Font + ".shx";
            var shx = ShxFont.Find(nm);
            var metric = shx == null ? DimGen.FendafenFace(new[] { "Arial" }) : null;
            mf = new MFace { Face = metric, CapK = 0, Shx = shx, Enc = VnLegacy.EncOf(nm) };
        }
        else
        {
            // The family is the font override, then the style's file name, then "Arial"; matching
            // exceptions are swallowed.
            string fam = f.Font ?? style?.Filename ?? "Arial";
            var enc = VnLegacy.EncOf(fam);
            SKTypeface? tf = null; try { tf = SKFontManager.Default.MatchFamily(fam, new SKFontStyle(f.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, f.Ital ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright)); } catch { }
            // With no match, or an explicit font that matched a different family, the style face's
            // family is tried (only without an override) and then FendafenFace; when the requested
            // family does match, any legacy encoding is cleared.
            if (tf == null || f.Font != null && !string.Equals(tf.FamilyName, fam, StringComparison.OrdinalIgnoreCase))
            { tf = null; try { if (f.Font == null && styleFace != null) tf = SKFontManager.Default.MatchFamily(styleFace.FamilyName, new SKFontStyle(f.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, f.Ital ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright)); } catch { } tf ??= DimGen.FendafenFace(new[] { "Arial" }); }
            else if (enc != VnEnc.None) enc = VnEnc.None;
            mf = new MFace { Face = tf, CapK = (float)DimGen.CapK(tf), Enc = enc };
        }
        faceCache[key] = mf; return mf;
    }

    private static void AtomInk(string s, MFmt f, MFace fc, double h, out double top, out double bot)
    {
        // Empty text has zero ink above and below.
        top = bot = 0;
        if (string.IsNullOrEmpty(s)) return;
        // Legacy-encoded text is converted to Unicode first; otherwise the style's display
        // transform applies.
        if (fc.Enc != VnEnc.None) s = VnLegacy.ToUnicode(s, fc.Enc);
        else if (fc.St != null) s = DimGen.DisplayText(fc.St, s);
        if (fc.Shx != null) DimGen.ShxInkV(fc.Shx, s, h, out top, out bot);
        else DimGen.FaceInkV(fc.Face, fc.CapK, s, h, out top, out bot);
    }

    /// <summary>
    /// Returns each line's baseline offset going downward from 0, and the block's bottom in bottom.
    /// </summary>
    private static double[] MLines(double h, double lsf, bool exact, double[] chh,
        double[] top, double[] bot, out double bottom)
    {
        int n = chh.Length;
        var loc = new double[n];
        double prev = 0;
        for (int i = 0; i < n; i++)
        {
            // Exact spacing is a fixed pitch of lsf × 5/3 × h from -h: with h=1 and lsf=1 the
            // baselines are -1, -2.667, -4.333.
            if (exact) loc[i] = -h - i * lsf * 5.0 / 3.0 * h;
            else
            {
                // Otherwise each line drops by its own height, max(chh, top), plus a gap of lsf ×
                // (previous height + (previous chh + h)/3); with h, chh and top all 1 and lsf 1,
                // this gives -1 and then -2.667.
                if (i > 0) prev -= lsf * (Math.Max(chh[i - 1], top[i - 1]) + (chh[i - 1] + h) / 3.0);
                loc[i] = prev - Math.Max(chh[i], top[i]);
            }
        }
        // No lines gives 0; exact mode puts the bottom h/3 below the last baseline, and otherwise
        // it is lowered only by a negative bottom ink.
        bottom = n == 0 ? 0 : exact ? loc[n - 1] - h / 3.0 : loc[n - 1] + Math.Min(0, bot[n - 1]);
        return loc;
    }
}
