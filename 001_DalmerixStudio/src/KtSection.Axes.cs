using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CSMath;
using static Dalmerix.Studio.Kx;

namespace Dalmerix.Studio;

public static partial class KtSection
{
    // --- axes: every axis line square to the cut that the cut crosses (or, with a depth, whose
    // extent reaches into the covered bay), named by its nearest axis text. ---------------------
    private static List<Axis> Axes(Ctx c, double ox, double oy, double rx, double ry, double len,
        double vx = 0, double vy = 0, double axdepth = 0)
    {
        List<Axis> axes = [];
        foreach (Line l in c.AxisLines)
        {
            double px = l.StartPoint.X, py = l.StartPoint.Y, qx = l.EndPoint.X, qy = l.EndPoint.Y;
            double ld = Math.Sqrt((qx - px) * (qx - px) + (qy - py) * (qy - py));
            // Skip degenerate lines of length 1 or less, and any line not square to the cut: the
            // cosine between the line and the cut direction must stay under 0.05 (about 3 degrees
            // off square).
            if (ld <= 1 || Math.Abs(Dot2(qx - px, qy - py, rx, ry) / ld) >= 0.05)
                continue;
            double u;
            if (axdepth > 0)
            {
                // The axis line runs the FULL plan width — crossing the right direction proves
                // nothing. Where it POINTS must fall inside the one bay the cut covers.
                double du0 = Dot2(px - ox, py - oy, vx, vy), du1 = Dot2(qx - ox, qy - oy, vx, vy);
                // Keep the axis when its span along the view direction [min(du0,du1),
                // max(du0,du1)] overlaps [0, axdepth] at all; one end may lie outside the bay.
                if (Math.Max(du0, du1) < 0 || Math.Min(du0, du1) > axdepth) continue;
                // With a depth the position is the start point projected on the cut direction. The
                // line is square to the cut, so either end gives the same u to within the 0.05
                // tolerance.
                u = Dot2(px - ox, py - oy, rx, ry);
            }
            else
            {
                List<double> xs = Cross(new() { new[] { px, py, qx, qy } }, ox, oy, rx, ry);
                if (xs.Count == 0) continue;                      // axis not crossed by the cut at all
                // Only the first crossing is used; a single straight segment crosses the cut at
                // most once.
                u = xs[0];
            }
            // A 1-unit slack on each end keeps axes lying exactly on the cut's ends despite
            // rounding.
            if (u < -1 || u > len + 1) continue;
            // The name is the nearest axis text within 1600 of either end of the line whose
            // points lie within 300 of the line itself.
            string name = ""; double? nd = null;
            var tx = AxisTextPts(c);
            for (int i = 0; i < tx.Count; i++)
            {
                double[] pt = tx[i];
                double d = double.MaxValue;
                for (int k = 0; k + 1 < pt.Length; k += 2)
                {
                    double dx = pt[k], dy = pt[k + 1];
                    d = Math.Min(d, Math.Min(Math.Sqrt((dx - px) * (dx - px) + (dy - py) * (dy - py)),
                                             Math.Sqrt((dx - qx) * (dx - qx) + (dy - qy) * (dy - qy))));
                }
                // A text at 1600 or more from both ends is ignored, and a tie with the nearest so
                // far keeps the earlier text, so the first text in AxisTexts order wins among
                // equals.
                if (d >= 1600 || (nd is double pd && !(d < pd)))
                    continue;
                double w = double.MaxValue;
                for (int k = 0; k + 1 < pt.Length; k += 2)
                    w = Math.Min(w, Perp(pt[k], pt[k + 1], px, py, qx, qy));
                // Reject texts sitting beside the middle of the span: at least one of the text's
                // points must lie within 300 of the axis line.
                if (w >= 300)
                    continue;
                // AxisTexts holds only TextEntity and MText here; any other entity would throw on
                // this cast.
                name = c.AxisTexts[i] is TextEntity te ? te.Value : ((MText)c.AxisTexts[i]).PlainText;
                nd = d;
            }
            if (BubbleCheck)
            {
                // Answer only the texts one beside the whole span, exactly as the outer loop does.
                string bn = "";
                double? bd = null;
                foreach (Entity ge in c.AxisTexts)
                {
                    List<XYZ> gp = [];
                    if (ge is TextEntity ta) { gp.Add(ta.InsertPoint); if (ta.HorizontalAlignment != 0 || ta.VerticalAlignment != 0) gp.Add(ta.AlignmentPoint); }
                    else if (ge is MText mt) gp.Add(mt.InsertPoint);
                    double d = gp.Min(q => Math.Min(Math.Sqrt((q.X - px) * (q.X - px) + (q.Y - py) * (q.Y - py)),
                                                    Math.Sqrt((q.X - qx) * (q.X - qx) + (q.Y - qy) * (q.Y - qy))));
                    double d2 = gp.Min(q => Perp(q.X, q.Y, px, py, qx, qy));
                    if (d >= 1600 || (bd is double g2 && !(d < g2)) || d2 >= 300) continue;
                    bd = d; bn = ge is TextEntity tb ? tb.Value : ((MText)ge).PlainText;
                }
                // This is a self-check only. It counts how often the direct recomputation from the
                // entities disagrees with the name found through the cached points, and it never
                // changes the result.
                BubbleChecked++; if (bn != name) BubbleBad++;
            }
            // Two axis lines landing on the same cut position are kept once; the first one met
            // keeps its name and bubble, and only that line is added to Srcs.
            if (axes.Any(x => x.U == u)) continue;
            axes.Add(new Axis { U = u, Name = name ?? "", B = BubbleOf(c, px, py, qx, qy)});
            c.Srcs.Add(l);
        }
        return [.. axes.OrderBy(x => x.U)];
    }

    // --- bubbles. ---------------------------------------------------------------------------
    /// <summary>The grid bubble at an end of the span [(px,py)-(qx,qy)]: the largest circle
    /// within 2500 that sits on the span's line beyond that end, together with every candidate
    /// entity whose box lies inside the square around its centre reaching back to the end.
    /// Null where neither end has one holding any entity.</summary>
    private static Bubble? BubbleOf(Ctx c, double px, double py, double qx, double qy)
    {
        // Try the start end first, then the far end. Each entry is the end point followed by the
        // direction pointing outward from it, so the start's bubble wins when both ends have one.
        foreach (var e in new[] { new[] { px, py, px - qx, py - qy }, new[] { qx, qy, qx - px, qy - py } })
        {
            double ex = e[0], ey = e[1];
            double al = Math.Sqrt(e[2] * e[2] + e[3] * e[3]);
            if (al < 1e-9) continue;
            double ax = e[2] / al, ay = e[3] / al;                       // outward along the span
            Circle? best = null;
            foreach (Circle o in c.Circles)
            {
                XYZ ce = o.Center;
                if (ce.X < ex - 2500 || ce.X > ex + 2500 || ce.Y < ey - 2500 || ce.Y > ey + 2500) continue;
                // The circle centre must lie more than 1 unit beyond the end, measured outward,
                // and within 1 unit of the span's line (cross product with the unit direction).
                if (Dot2(ce.X - ex, ce.Y - ey, ax, ay) <= 1 || Math.Abs(ax * (ce.Y - ey) - ay * (ce.X - ex)) >= 1) continue;
                if (best == null || o.Radius > best.Radius) best = o;
            }
            if (best == null) continue;
            double x = best.Center.X, y = best.Center.Y;
            // The window half-size is the end-to-centre distance plus 1. It reaches back to the
            // axis end, so the axis tip and any label inside the bubble fall in. Example: centre
            // 800 past the end gives rr = 801, a 1602-wide square. Dist subtracts the 1 again.
            double rr = Math.Sqrt((x - ex) * (x - ex) + (y - ey) * (y - ey)) + 1;
            // The candidates are sorted on xmin: find the first inside the window, then walk
            // until xmin leaves it.
            var cands = BubbleCands(c);
            int lo = 0, hi = cands.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                // This is a lower-bound binary search for the first candidate whose xmin is at
                // least x - rr. Because the list is sorted on xmin, every candidate before lo lies
                // partly left of the window.
                if (cands[mid].Item3[0] >= x - rr) hi = mid;
                else lo = mid + 1;
            }
            var inside = new List<System.Tuple<int, Entity, double[]>>();
            // The walk stops once xmin passes x + rr; no later candidate can start inside the
            // window.
            for (int k = lo; k < cands.Count && cands[k].Item3[0] <= x + rr; k++)
            {
                double[] b = cands[k].Item3;
                // The whole box must lie inside the window; a box that only partly overlaps it is
                // left out.
                if (b[1] >= y - rr && b[2] <= x + rr && b[3] <= y + rr) inside.Add(cands[k]);
            }
            // Ordering by entity index gives back model order, so the result matches a plain walk
            // over Doc.Entities; the check below compares the two with SequenceEqual.
            List<Entity> ents = [.. inside.OrderBy(t => t.Item1).Select(t => t.Item2)];
            if (BubbleCheck)
            {
                // The same window answered by a full walk of the model.
                List<Entity> full = [];
                foreach (Entity ge in c.Doc.Entities)
                {
                    if (ge is not Circle and not Line and not LwPolyline and not TextEntity and not MText and not Insert) continue;
                    double[] gb = BoxOf(ge);
                    if (gb != null && gb[0] >= x - rr && gb[1] >= y - rr && gb[2] <= x + rr && gb[3] <= y + rr) full.Add(ge);
                }
                BubbleChecked++; if (!full.SequenceEqual(ents)) BubbleBad++;
            }
            // A circle with no entity inside its window does not count, and the far end is tried
            // next.
            if (ents.Count > 0)
                return new Bubble { Cx = x, Cy = y, Dist = rr - 1, Ang = Math.Atan2(ay, ax), Ents = ents };
        }
        return null;
    }

    // --- per-ctx memos. Cached once per ctx they return the SAME objects. -------------------
    /// <summary>Insertion points of every axis text, in <see cref="Ctx.AxisTexts"/> order.</summary>
    private static List<double[]> AxisTextPts(Ctx c)
    {
        // The memo is built once per ctx and never invalidated. AxisTexts must not change after
        // the first call, or the indices here stop matching it.
        if (c.AxisTextPts != null) return c.AxisTextPts;
        var pts = new List<double[]>(c.AxisTexts.Count);
        foreach (Entity e in c.AxisTexts)
        {
            if (e is TextEntity t)
            {
                // Aligned text is placed by AlignmentPoint, while left/baseline text is placed by
                // InsertPoint. Both points are kept so that either one can count as near.
                bool close = t.HorizontalAlignment != 0 || (int)t.VerticalAlignment != 0;
                pts.Add(close ? new[] { t.InsertPoint.X, t.InsertPoint.Y, t.AlignmentPoint.X, t.AlignmentPoint.Y } : new[] { t.InsertPoint.X, t.InsertPoint.Y });
            }
            else if (e is MText m) pts.Add([m.InsertPoint.X, m.InsertPoint.Y]);
            else pts.Add([]);
        }
        return c.AxisTextPts = pts;
    }

    /// <summary>The bubble candidates — every circle, line, polyline, text, mtext and insert with
    /// a box — with their entity index, sorted on the box's xmin.</summary>
    private static List<System.Tuple<int, Entity, double[]>> BubbleCands(Ctx c)
    {
        if (c.BubbleCands != null) return c.BubbleCands;
        var cand = new List<System.Tuple<int, Entity, double[]>>();
        int i = 0;
        foreach (Entity e in c.Doc.Entities)
        {
            int idx = i++;
            if (e is not Circle and not Line and not LwPolyline and not TextEntity and not MText and not Insert) continue;
            double[] b = BoxOf(e);
            // Entities whose box is null or has a NaN xmin are skipped, because they would break
            // the sorted search.
            if (b != null && !double.IsNaN(b[0])) cand.Add(System.Tuple.Create(idx, e, b));
        }
        // OrderBy on a List<T> is a STABLE sort keyed on xmin: ties keep the candidate's original
        // entity order, which the equivalent comparator reproduces exactly.
        cand.Sort((x, y) => x.Item3[0] == y.Item3[0] ? x.Item1.CompareTo(y.Item1) : x.Item3[0].CompareTo(y.Item3[0]));
        return c.BubbleCands = cand;
    }

    /// <summary>[xmin, ymin, xmax, ymax] of an entity; a text's box is estimated from its height
    /// and character count around its anchor.</summary>
    private static double[] BoxOf(Entity e)
    {
        switch (e)
        {
            case Line l:
                return [Math.Min(l.StartPoint.X, l.EndPoint.X), Math.Min(l.StartPoint.Y, l.EndPoint.Y),
                        Math.Max(l.StartPoint.X, l.EndPoint.X), Math.Max(l.StartPoint.Y, l.EndPoint.Y)];
            case TextEntity t:
            {
                XYZ p = t.HorizontalAlignment != 0 || (int)t.VerticalAlignment != 0 ? t.AlignmentPoint : t.InsertPoint;
                // The width is estimated at 0.7 of the height per character, with at least one
                // character. Example: a height of 250 and the text "A12" give 525 wide, centred on
                // the anchor.
                double w = 0.7 * t.Height * Math.Max(1, (t.Value ?? "").Length);
                return [p.X - w / 2, p.Y - t.Height / 2, p.X + w / 2, p.Y + t.Height / 2];
            }
            case MText m:
            {
                double w = 0.7 * m.Height * Math.Max(1, (m.PlainText ?? "").Length);
                return [m.InsertPoint.X - w / 2, m.InsertPoint.Y - m.Height / 2, m.InsertPoint.X + w / 2, m.InsertPoint.Y + m.Height / 2];
            }
            default:
                return CmdKtAxisBox(e);
        }
    }

    private static double[] CmdKtAxisBox(Entity e) => ScriptCmds.EntBoxOf(e);

    // --- drawing helpers. -------------------------------------------------------------------
    private static void AddL(Ctx c, double x0, double y0, double x1, double y1, string lay)
    {
        c.Out.Add(new Line { StartPoint = new XYZ(x0, y0, 0), EndPoint = new XYZ(x1, y1, 0), Layer = c.L(lay) });
    }

    private static void AddP(Ctx c, IList<double[]> pts, string lay)
    {
        var pl = new LwPolyline { IsClosed = true, Layer = c.L(lay) };
        foreach (double[] p in pts)
            pl.Vertices.Add(new LwPolyline.Vertex(new XY(p[0], p[1])));
        c.Out.Add(pl);
    }

    private static void Rect(Ctx c, double ax, double ay, double bx, double by, string lay) =>
        AddP(c, new[] { new[] { ax, ay }, new[] { bx, ay }, new[] { bx, by }, new[] { ax, by } }, lay);

    /// <summary>The section's text style: KT-TEXT, else DALMERIX, else Standard.</summary>
    private static TextStyle? Style(CadDocument doc)
    {
        if (doc.TextStyles.TryGetValue("KT-TEXT", out TextStyle? st)) return st;
        if (doc.TextStyles.TryGetValue("DALMERIX", out st)) return st;
        return doc.TextStyles.TryGetValue("Standard", out st) ? st : null;
    }

    private static void Text(Ctx c, double x, double y, string s, double h, string lay, bool center = false)
    {
        var at = new XYZ(x, y, 0);
        var t = new TextEntity { Value = s ?? "", Height = h, InsertPoint = at, AlignmentPoint = at, Layer = c.L(lay) };
        TextStyle? st = Style(c.Doc);
        if (st != null) t.Style = st;
        if (center)
        {
            t.HorizontalAlignment = TextHorizontalAlignment.Center;
            t.VerticalAlignment = TextVerticalAlignmentType.Middle;
        }
        c.Out.Add(t);
    }

    /// <summary>A line from (px,py) to (qx,qy) with a filled head at (qx,qy).</summary>
    private static void Arrow(Ctx c, double px, double py, double qx, double qy, double size, string lay)
    {
        // The angle points from the head back toward the tail. The two barbs open ±0.35 rad (about
        // 20°) around it, so the head points at (qx,qy).
        double a = Math.Atan2(py - qy, px - qx);
        AddL(c, px, py, qx, qy, lay);
        AddP(c, new[] { new[] { qx, qy },
                        new[] { qx + size * Math.Cos(a + 0.35), qy + size * Math.Sin(a + 0.35) },
                        new[] { qx + size * Math.Cos(a - 0.35), qy + size * Math.Sin(a - 0.35) } }, lay);
    }

    /// <summary>A wipeout over the polygon, on a square frame so its clip boundary keeps scale.</summary>
    private static void Wipe(Ctx c, IList<double[]> pts)
    {
        // Fewer than 3 points can't bound an area, so no wipeout is made.
        if (pts.Count < 3) return;
        WipeVars.SectionOn(c.Doc);
        double x0 = pts.Min(q => q[0]), x1 = pts.Max(q => q[0]);
        double y0 = pts.Min(q => q[1]), y1 = pts.Max(q => q[1]);
        double side = Math.Max(x1 - x0, y1 - y0);
        if (side < 1e-6) return;
        // The frame is a square of the larger extent anchored at (x0, y1 - side), so its top edge
        // lines up with the polygon's top.
        double by = y1 - side;
        var w = new Wipeout
        {
            InsertPoint = new XYZ(x0, by, 0),
            UVector = new XYZ(side, 0, 0),
            VVector = new XYZ(0, side, 0),
            Size = new XY(1, 1),
            Layer = c.L("KT-CHITIET"),
            ClippingState = true,
        };
        // Clip coordinates are normalized to the unit frame centred at 0 with v flipped. Example:
        // with side 1000 and by 0, the point (x0+1000, 1000) maps to (0.5, -0.5).
        List<XY> clip = [.. pts.Select(q => new XY((q[0] - x0) / side - 0.5, 0.5 - (q[1] - by) / side))];
        // The clip boundary is closed by repeating its first vertex.
        clip.Add(clip[0]);
        w.ClipBoundaryVertices = clip;
        c.Out.Add(w);
    }

    /// <summary>Material hatch of the polygon; section materials (7 and up) have their own.</summary>
    private static void HatchPts(Ctx c, IList<double[]> pts, int mat)
    {
        // Material 0 or below draws no hatch.
        if (mat <= 0) return;
        double[] flat = new double[pts.Count * 2];
        for (int i = 0; i < pts.Count; i++)
        {
            flat[2 * i] = pts[i][0];
            flat[2 * i + 1] = pts[i][1];
        }
        // A hatch that fails to build is dropped without output, so the rest of the section is
        // still drawn.
        try
        {
            Hatch? h = mat >= 7
                ? SectionHatch(c, new List<double[]> { flat }, mat)
                : KtWalls.MakeHatch(c.Doc, new List<double[]> { flat }, mat, c.S, Math.PI / 4);
            if (h != null)
            {
                h.Layer = c.L("KT-HATCH");
                c.Out.Add(h);
            }
        }
        catch { }
    }

    /// <summary>Concrete (3) takes the section's own concrete material.</summary>
    private static int Conc(Ctx c, int mat) => mat != 3 ? mat : c.Conc;

    private static void HatchRect(Ctx c, double ax, double ay, double bx, double by, int mat) =>
        HatchPts(c, new[] { new[] { ax, ay }, new[] { bx, ay }, new[] { bx, by }, new[] { ax, by } }, Conc(c, mat));

    private static void Mask(Ctx c, double ax, double ay, double bx, double by) =>
        Wipe(c, new[] { new[] { ax, ay }, new[] { bx, ay }, new[] { bx, by }, new[] { ax, by } });

    /// <summary>A cut member: masked, outlined on KT-TUONG and hatched with its material.</summary>
    private static void CutBox(Ctx c, double ax, double ay, double bx, double by, int mat)
    {
        // The mask is drawn before the outline and hatch, so it blanks whatever lies under the
        // member before they are placed on top.
        Mask(c, ax, ay, bx, by);
        Rect(c, ax, ay, bx, by, "KT-TUONG");
        HatchRect(c, ax, ay, bx, by, mat);
    }

    /// <summary>The EARTH hatch (KT-DAT) over the polygon, a brick-like pattern scaled with the sheet.</summary>
    private static void Earth(Ctx c, IList<double[]> pts)
    {
        // The pattern repeats on an a×a tile, with a = 3 × the sheet scale. Horizontal dashes sit
        // at 0, 3/8 and 3/4 of a, and vertical dashes at 1/8, 1/2 and 7/8.
        double a = 3 * c.S;
        var pat = new HatchPattern("KT-DAT");
        foreach (double f in new[] { 0, 0.375, 0.75 })
            pat.Lines.Add(new HatchPattern.Line { Angle = 0, BasePoint = new XY(0, f * a), Offset = new XY(a, a), DashLengths = new List<double> { a, -a } });
        foreach (double f in new[] { 0.125, 0.5, 0.875 })
            pat.Lines.Add(new HatchPattern.Line { Angle = Math.PI / 2, BasePoint = new XY(f * a, 0.875 * a), Offset = new XY(-a, a), DashLengths = new List<double> { a, -a } });
        var h = new Hatch { IsAssociative = false, Layer = c.L("KT-HATCH"), Pattern = pat, PatternType = HatchPatternType.Custom };
        // The scale stays at 1 because the pattern geometry already carries c.S.
        KtWalls.SetScaleAngle(h, 1, 0);
        var path = new Hatch.BoundaryPath { Flags = BoundaryPathFlags.External | BoundaryPathFlags.Polyline };
        var edge = new Hatch.BoundaryPath.Polyline { IsClosed = true };
        foreach (double[] p in pts)
            edge.Vertices.Add(new XYZ(p[0], p[1], 0));
        path.Edges.Add(edge);
        h.Paths.Add(path);
        c.Out.Add(h);
    }

    /// <summary>A level mark; where z is a named level its entities carry that name.</summary>
    private static void Level(Ctx c, double x, double y, string txt, double h, bool below, double z = double.NaN)
    {
        List<Entity> ents = KtStair.Level(c.Doc, x, y, txt, h, below);
        // Levels are looked up by z rounded to a whole unit, so a z of 2999.6 finds the name
        // stored under 3000.
        if (!double.IsNaN(z) && c.LvNames != null && c.LvNames.TryGetValue((long)Math.Round(z), out string? lvName))
            foreach (Entity e in ents)
                Kx.Set(e, "DALMERIX_LEVEL", new object[] { lvName, z, KtDatum.RefY(e) });
        c.Out.AddRange(ents);
    }

    /// <summary>A level in metres: ±0.000, +1.200, -0.450.</summary>
    private static string Lv(double z) =>
        Math.Abs(z) < 0.5 ? "±0.000" : (z >= 0 ? "+" : "") + (z / 1000).ToString("0.000", IC);

    /// <summary>Each entity's extent [lo, hi] along x (or y); entities without one are skipped.</summary>
    internal static List<double[]> Spans(IEnumerable<Entity> es, bool alongY)
    {
        List<double[]> spans = [];
        foreach (Entity e in es)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            void Take(double x, double y)
            {
                double t = alongY ? y : x;
                if (double.IsNaN(t) || double.IsInfinity(t)) return;
                lo = Math.Min(lo, t);
                hi = Math.Max(hi, t);
            }
            switch (e)
            {
                case Line l:
                    Take(l.StartPoint.X, l.StartPoint.Y);
                    Take(l.EndPoint.X, l.EndPoint.Y);
                    break;
                case LwPolyline pl:
                    // Polylines with a negative normal Z are skipped, since their vertex X is
                    // mirrored in world space.
                    if (pl.Normal.Z >= 0)
                        foreach (LwPolyline.Vertex v in pl.Vertices)
                            Take(v.Location.X, v.Location.Y);
                    break;
                case Circle ci:
                    Take(ci.Center.X - ci.Radius, ci.Center.Y - ci.Radius);
                    Take(ci.Center.X + ci.Radius, ci.Center.Y + ci.Radius);
                    break;
                case Solid so:
                    Take(so.FirstCorner.X, so.FirstCorner.Y);
                    Take(so.SecondCorner.X, so.SecondCorner.Y);
                    Take(so.ThirdCorner.X, so.ThirdCorner.Y);
                    Take(so.FourthCorner.X, so.FourthCorner.Y);
                    break;
                case Hatch ha:
                    foreach (Hatch.BoundaryPath bp in ha.Paths)
                        foreach (Hatch.BoundaryPath.Edge ed in bp.Edges)
                        {
                            BoundingBox bb = ed.GetBoundingBox();
                            Take(bb.Min.X, bb.Min.Y);
                            Take(bb.Max.X, bb.Max.Y);
                        }
                    break;
            }
            // An entity with no finite point keeps lo > hi and adds no span.
            if (lo <= hi) spans.Add([lo, hi]);
        }
        return spans;
    }

    /// <summary>How far right the entities reach from x0, stopping at the first gap wider than
    /// <paramref name="gap"/>.</summary>
    internal static double RightReach(IEnumerable<Entity> es, double x0, double gap)
    {
        double reach = x0;
        // Only spans ending right of x0 count. They are taken in order of their left edge, so the
        // reach grows without leaving a hole behind.
        foreach (double[] s in Spans(es, false).Where(q => q[1] > x0).OrderBy(q => q[0]))
        {
            // The chain breaks at the first gap wider than the given gap; touching or overlapping
            // spans keep extending the reach.
            if (s[0] > reach + gap) break;
            reach = Math.Max(reach, s[1]);
        }
        return reach;
    }
}
