using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>Cutting one storey's plan along the section line.</summary>
public static partial class KtSection
{
    /// <summary>
    /// What the line from (ox, oy) along (rx, ry), len long, cuts on the plan, as spans of U along
    /// it: walls and columns with their hatch, the rooms (finish, ceiling, floor openings, lifts),
    /// railings, finish layers and the openings it passes through; and what it sees looking
    /// (vx, vy) as far as depth: openings in the walls ahead and furniture.
    /// </summary>
    private static Data StoreyData(Ctx c, double ox, double oy, double rx, double ry, double vx, double vy, double len, double depth)
    {
        var d = new Data { Ox = ox, Oy = oy, Vx = vx, Vy = vy };
        var box = SrcBox(ox, oy, rx, ry, vx, vy, len, depth);
        var stairs = StairHs(c, box);
        List<double[]> Across(List<double[]> loops) => Intervals(new List<List<double[]>> { loops }, ox, oy, rx, ry, len);

        var walls = new List<Tuple<double[], int>>();
        var seen = new List<double[]>();
        foreach (var w in c.WallSrc.Where(s => Near(s.Item3, box, 0) && !Kx.Has(s.Item1, "KT_HOSTW"))
                     .Concat(c.WallVis.Where(v => !stairs.Contains(v.Item1.Handle) && Near(v.Item3, box, 0))))
        {
            seen.AddRange(Segs(w.Item2));
            var cut = Across(w.Item2);
            if (cut.Count == 0) continue;
            int m = WMatOf(c, w.Item1);
            foreach (var iv in cut) walls.Add(Tuple.Create(iv, m));
            c.Srcs.Add(w.Item1);
        }
        foreach (var w in walls.OrderBy(t => t.Item1[0])) { d.Walls.Add(w.Item1); d.WallM.Add(w.Item2); }
        foreach (var cv in c.Cols.Where(q => Near(q.Item3, box, 0)))
        {
            seen.AddRange(Segs(cv.Item2));
            foreach (var iv in Across(cv.Item2)) { d.Cols.Add(iv); d.ColM.Add(OwnCut(c, cv.Item1, 3)); c.Srcs.Add(cv.Item1); }
        }
        var solid = d.Walls.Concat(d.Cols).ToList();
        if (solid.Count > 0) { d.UA = solid.Min(q => q[0]); d.UB = solid.Max(q => q[1]); }

        foreach (var rl in c.Rails.Where(q => Near(q.Item3, box, 0)))
            foreach (var iv in Across(rl.Item2)) { d.Rails.Add(iv); c.Srcs.Add(rl.Item1); }
        foreach (var f in c.Fins.Where(q => Near(q.Item3, box, 0)))
            foreach (var iv in Across(f.Item2)) d.FinCuts.Add(Tuple.Create(iv[0], iv[1], FinCut(c, f.Item1, f.Item4)));

        foreach (var rm in c.Rooms)
        {
            if (!c.RoomLoops.TryGetValue(rm, out var loops)) c.RoomLoops[rm] = loops = KtEdit.Loops(rm);
            if (loops.Count == 0) continue;
            c.RoomName.TryGetValue(rm.Handle, out string name);
            string ok = OpenKind(name);
            c.RoomFloor.TryGetValue(rm.Handle, out string floor);
            bool lift = name != null && (" " + KtDoors.Norm(name) + " ").Contains(" THANG MAY ");
            foreach (var iv in Intervals(new List<List<double[]>> { loops }, ox, oy, rx, ry, len))
            {
                if (ok != null) d.Open.Add(new Gap { G0 = iv[0], G1 = iv[1], Kind = ok });
                d.Fin.Add(new Gap { G0 = iv[0], G1 = iv[1], Kind = FinKind(c, rm, name, ok), Mat = floor });
                bool own = c.RoomCeil.TryGetValue(rm.Handle, out double zc);
                if (c.Ceil && ok == null && !lift && (own || c.CeilH > 0))
                    d.Ceil.Add(new Gap { G0 = iv[0], G1 = iv[1], Zc = own ? zc : c.CeilH, Assigned = own });
                // A lift shaft: its span and the 200 walls of the pit on each side.
                if (lift) d.Lifts.Add(new[] { iv[0], iv[1], 200.0, 200.0 });
            }
        }

        foreach (var op in Openings(c, box, 2200, 900, 1400))
        {
            double u = Dot2(op.Cx - ox, op.Cy - oy, rx, ry), y = Dot2(op.Cx - ox, op.Cy - oy, vx, vy);
            double along = Math.Abs(Dot2(Math.Cos(op.A), Math.Sin(op.A), rx, ry));
            if (u < 0 || u > len) continue;
            // The line passes through an opening of a wall it crosses.
            if (along < 0.5 && Math.Abs(y) <= op.W / 2)
            {
                d.Cuts.Add(new Cut { U = u, Sill = op.Sill, H = op.H, Win = op.Win, E = op.E });
                if (!op.Win) d.Mains.Add(new Main { U = u, W = op.W, IsCut = true });
            }
            // An opening of a wall ahead, seen when no wall stands nearer than its own.
            else if (along > 0.9 && y > 0 && y <= depth)
            {
                double? hit = First(seen, ox + u * rx, oy + u * ry, vx, vy);
                if (hit.HasValue && hit.Value < y - 300) continue;
                d.Fars.Add(new WFar { U0 = u - op.W / 2, U1 = u + op.W / 2, F0 = u - op.W / 2, F1 = u + op.W / 2, Sill = op.Sill, H = op.H, Win = op.Win, E = op.E });
                if (!op.Win) d.Mains.Add(new Main { U = u, W = op.W });
            }
        }
        d.Cuts.Sort((a, b) => a.U.CompareTo(b.U));

        foreach (var ins in c.Inserts)
        {
            string ly = Ly(ins);
            if (Kx.Has(ins, "KT_OPENING") || !(ly == "KT-NOITHAT" || ly == "KT-THIETBI")) continue;
            double u = Dot2(ins.InsertPoint.X - ox, ins.InsertPoint.Y - oy, rx, ry), y = Dot2(ins.InsertPoint.X - ox, ins.InsertPoint.Y - oy, vx, vy);
            if (u >= 0 && u <= len && y > 0 && y <= depth) d.Furn.Add(ins);
        }
        return d;
    }

    /// <summary>
    /// Beams cut by the line between UA and UB: one over each wall and column (at least the beam
    /// width wide) and one on each grid axis, overlapping ones joined.
    /// </summary>
    private static List<double[]> Beams(Ctx c, List<double[]> walls, List<double[]> cols, double ua, double ub)
    {
        var at = walls.Concat(cols).Select(w => (w[0] + w[1]) / 2 is var m && w[1] - w[0] < c.Bb ? new[] { m - c.Bb / 2, m + c.Bb / 2 } : new[] { w[0], w[1] }).ToList();
        at.AddRange((c.Bax ?? new List<double>()).Select(u => new[] { u - c.Bb / 2, u + c.Bb / 2 }));
        var o = new List<double[]>();
        foreach (var b in at.Where(b => b[1] > ua && b[0] < ub).Select(b => new[] { Math.Max(ua, b[0]), Math.Min(ub, b[1]) }).OrderBy(b => b[0]))
            if (o.Count > 0 && b[0] <= o[^1][1]) o[^1][1] = Math.Max(o[^1][1], b[1]); else o.Add(b);
        return o;
    }

    /// <summary>An opening the line passes through: its family cut when it has one, else frame and glass (window) or leaf (door) across the wall.</summary>
    private static void OpCut(Ctx c, Cut op, double[] w, double z0, Func<double, double> fx, Func<double, double> fy,
        double ox, double oy, double rx, double ry)
    {
        if (FamCut(c, op, z0, fx, fy, ox, oy, rx, ry)) return;
        double zb = z0 + op.Sill, zt = zb + op.H, m = (w[0] + w[1]) / 2;
        Rect(c, fx(w[0]), fy(zt - 50), fx(w[1]), fy(zt), "KT-CHITIET");
        if (op.Win)
        {
            Rect(c, fx(w[0]), fy(zb), fx(w[1]), fy(zb + 50), "KT-CHITIET");
            AddL(c, fx(m - 10), fy(zb + 50), fx(m - 10), fy(zt - 50), "KT-CHITIET");
            AddL(c, fx(m + 10), fy(zb + 50), fx(m + 10), fy(zt - 50), "KT-CHITIET");
        }
        else AddL(c, fx(m), fy(zb), fx(m), fy(zt - 50), "KT-CHITIET");
    }

    /// <summary>An opening seen ahead, drawn from its family; false leaves the plain outline to the caller.</summary>
    private static bool OpElev(Ctx c, WFar f, double zb, Func<double, double> fx, Func<double, double> fy,
        double ox, double oy, double rx, double ry)
        => f.E != null && FamFront(c, f.E, f.F0, f.F1, zb + f.Sill, fx, fy, rx, ry);

    /// <summary>
    /// A suspended ceiling from g0 to g1 at zc: 15 boards (what CeilUnder looks for) with hangers to
    /// the soffit zs every 1200, left open over the spans in skip; cove adds a 300 × 150 light cove at both ends.
    /// </summary>
    private static void Ceiling(Ctx c, double g0, double g1, double zc, double zs, Func<double, double> fx, Func<double, double> fy,
        List<double[]> skip, bool cove)
    {
        foreach (var p in Minus(g0, g1, skip))
        {
            Rect(c, fx(p[0]), fy(zc), fx(p[1]), fy(zc + 15), "KT-CHITIET");
            for (double x = p[0] + 600; x < p[1] - 300; x += 1200) AddL(c, fx(x), fy(zc + 15), fx(x), fy(zs), "KT-CHITIET");
        }
        if (!cove || g1 - g0 < 900) return;
        Rect(c, fx(g0), fy(zc + 15), fx(g0 + 300), fy(zc + 165), "KT-CHITIET");
        Rect(c, fx(g1 - 300), fy(zc + 15), fx(g1), fy(zc + 165), "KT-CHITIET");
    }

    /// <summary>A stair's section drawing, its base at level z.</summary>
    private static void StairDraw(Ctx c, StairCut s, double z, Func<double, double> fx, Func<double, double> fy)
        => c.Out.AddRange(KtStair.Emit(c.Doc, s.O.Sec, c.S, fx(0), fy(z), 0));
}
