/*
 * Builds 3D beam bodies from span-bearing strips and estimates how much concrete and formwork is
 * counted twice where beams overlap in plan. Bodies pairs each strip with its beam item, copies
 * and adjusts the item's parameters, then inspects parallel neighbours to set which side carries
 * slab and whether the beam is an edge beam. Compute then samples each body on a plan grid and
 * along its side and cantilever end faces. Its totals subtract the union from the per-beam sum, so
 * only the overlap remains. Every body is read through its own local frame: s runs along the axis
 * and t across it, converted with World and Local.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Một dầm liên tục trong 3D. Tọa độ cục bộ: s dọc trục, t ngang.
    /// </summary>
    public class BeamBody
    {
        /// <summary>
        /// Strip instance whose X, Y is the world point for s = 0, t = 0. Its Rot sets ux and uy.
        /// </summary>
        public StripInst S;
        public Mong It;
        public BeamGeo G;
        public Dictionary<string, double> P; // tham số nhịp đã gán
        public double ux, uy;                // hướng trục (cos, sin)
        public int SlabSide;                 // +1 sàn bên t>0, -1 bên t<0, 0 không
        public bool Edge;                    // dầm biên (sàn một bên)

        /// <summary>
        /// Rotates (s, t) by the axis direction and adds the strip origin. With ux = 0, uy = 1, the
        /// point s = 100, t = 20 lands at (S.X − 20, S.Y + 100).
        /// </summary>
        public void World(double s, double t, out double x, out double y)
        {
            x = S.X + s * ux - t * uy;
            y = S.Y + s * uy + t * ux;
        }

        /// <summary>
        /// Exact inverse of World: projects the offset from the origin onto the axis (s) and onto
        /// its left normal (t). This holds because (ux, uy) is a unit vector.
        /// </summary>
        public void Local(double x, double y, out double s, out double t)
        {
            double dx = x - S.X, dy = y - S.Y;
            s = dx * ux + dy * uy;
            t = -dx * uy + dy * ux;
        }

        /// <summary>
        /// Strict test against the plan rectangle from xs to xe and ±b/2. A point lying exactly on
        /// an edge counts as outside.
        /// </summary>
        public bool Inside(double x, double y)
        {
            Local(x, y, out double s, out double t);
            return s > G.xs && s < G.xe && Math.Abs(t) < G.b / 2;
        }

        /// <summary>Chiều cao sườn tại s (trừ bản sàn).</summary>
        public double Hw(double s) => G.Hi(G.SpanAt(s)) - G.hs;

        /// <summary>Tổng chiều cao tại s (kể cả bản sàn).</summary>
        public double Hfull(double s) => G.Hi(G.SpanAt(s));
    }

    /// <summary>
    /// Count is the number of distinct overlapping beam pairs. Concrete and Form are the overlap
    /// amounts. The Adj values compare the grid totals with the supplied per-beam figures.
    /// </summary>
    public class BeamJoinResult
    {
        public int Count;
        public double Concrete, Form, AdjConcrete, AdjForm;
    }

    public static class BeamJoin
    {
        /// <summary>
        /// Dựng thân dầm từ các dải có nhịp, rồi xác định phía sàn và dầm biên của mỗi dầm.
        /// </summary>
        public static List<BeamBody> Bodies(Project prj, List<StripInst> strips)
        {
            var bs = new List<BeamBody>();
            foreach (var s in strips.Where(x => x.Spans != null))
            {
                // Matches on OrigName when set, otherwise Name, ignoring case. If nothing matches,
                // a second search tries Name alone.
                var it = prj.Items.FirstOrDefault(i => Defs.IsBeam(i.Type)
                    && string.Equals(i.OrigName ?? i.Name, s.Name, StringComparison.OrdinalIgnoreCase))
                    ?? prj.Items.FirstOrDefault(i => Defs.IsBeam(i.Type)
                    && string.Equals(i.Name, s.Name, StringComparison.OrdinalIgnoreCase));
                if (it == null) continue;
                // Works on a copy, so span overrides do not alter the item's own parameters.
                var p = new Dictionary<string, double>(it.P);
                Calc.SetSpans(p, Views.ParseSp(s.Spans));
                // Clears any old edge flag, so the first geometry is built as a non-edge beam. The
                // flag is written again after the neighbour scan.
                p.Remove("_bien");
                bs.Add(new BeamBody
                {
                    S = s, It = it, P = p, G = new BeamGeo(p, Calc.SpansOf(p)),
                    ux = Math.Cos(s.Rot), uy = Math.Sin(s.Rot),
                });
            }
            foreach (var b in bs)
            {
                bool left = false, right = false;
                foreach (var o in bs)
                {
                    // Skips itself and any beam that is not nearly parallel. The cross product of
                    // the two unit directions is the sine of the angle between them, so 0.02
                    // allows about 1.15°.
                    if (ReferenceEquals(o, b) || Math.Abs(b.ux * o.uy - b.uy * o.ux) > 0.02) continue;
                    b.Local(o.S.X, o.S.Y, out double _, out double to);
                    // Neighbours whose axes sit within the half-widths plus 50 of each other are
                    // touching or overlapping, not across a slab. They are ignored.
                    if (Math.Abs(to) < (b.G.b + o.G.b) / 2 + 50) continue;
                    o.World(o.G.xs, 0, out double ox0, out double oy0);
                    o.World(o.G.xe, 0, out double ox1, out double oy1);
                    b.Local(ox0, oy0, out double e0, out double _);
                    b.Local(ox1, oy1, out double e1, out double _);
                    // Projects the neighbour's end points onto this beam's axis. It requires at
                    // least 500 of shared length inside [xs, xe] before the neighbour counts as
                    // bounding a slab panel.
                    if (Math.Min(Math.Max(e0, e1), b.G.xe) - Math.Max(Math.Min(e0, e1), b.G.xs) < 500) continue;
                    if (to > 0) left = true; else right = true;
                }
                // +1 means slab only on the t > 0 side and −1 means slab only on t < 0. Neighbours
                // on both sides, or on neither, give 0.
                b.SlabSide = left && !right ? 1 : right && !left ? -1 : 0;
                b.It.P.TryGetValue("vt", out double vt);
                // A missing "vt" reads as 0. So an edge beam needs a slab (hs > 0) and either vt ≈
                // 2, or vt below 0.5 with slab found on exactly one side.
                b.Edge = b.G.hs > 0 && (Math.Abs(vt - 2) < 0.1 || (vt < 0.5 && b.SlabSide != 0));
                // Only the vt ≈ 2 case can reach here with SlabSide 0. The slab side then defaults
                // to +1.
                if (b.Edge && b.SlabSide == 0) b.SlabSide = 1;
                b.P["_bien"] = b.Edge ? 1 : 0;
                // Rebuilds the geometry so it reflects the new "_bien" value. Beams later in the
                // loop read this rebuilt G in their own neighbour checks.
                b.G = new BeamGeo(b.P, Calc.SpansOf(b.P));
            }
            return bs;
        }

        /// <summary>
        /// Even-odd ray casting over [x, y] vertices. Each edge that crosses the horizontal line
        /// through y to the right of x toggles the result.
        /// </summary>
        private static bool InPoly(List<double[]> pl, double x, double y)
        {
            bool r = false;
            for (int i = 0, j = pl.Count - 1; i < pl.Count; j = i++)
                if ((pl[i][1] > y) != (pl[j][1] > y)
                    && x < (pl[j][0] - pl[i][0]) * (y - pl[i][1]) / (pl[j][1] - pl[i][1]) + pl[i][0])
                    r = !r;
            return r;
        }

        /// <summary>
        /// Tính trên lưới ô của mỗi dầm. Cho mỗi ô không trùng cột: chỉ dầm cao nhất trong số
        /// các dầm chồng ô đó được tính vào phần hợp.
        /// Diện tích mặt đứng = chiều dài × (chiều cao riêng − chiều cao dầm cạnh che).
        /// </summary>
        public static BeamJoinResult Compute(List<BeamBody> bs, List<List<double[]>> cols,
                                             double[] calcC, double[] calcF)
        {
            cols = cols ?? new List<List<double[]>>();
            var r = new BeamJoinResult();
            // Columns are removed from every sample. A point inside any column polygon contributes
            // neither concrete nor formwork.
            Func<double, double, bool> inCol = (x, y) => cols.Any(c => InPoly(c, x, y));
            double konAlone = 0, konUnion = 0, cofAlone = 0, cofUnion = 0;
            var pairs = new HashSet<long>();

            for (int bi = 0; bi < bs.Count; bi++)
            {
                var b = bs[bi];
                var g = b.G;
                // lưới ô trên mặt bằng: chia đều bề rộng và chiều dài
                int nz = Math.Max(2, (int)Math.Ceiling(g.b / 10));
                int nx = Math.Max(2, (int)Math.Ceiling((g.xe - g.xs) / 5));
                double dz = g.b / nz, dx = (g.xe - g.xs) / nx, dA = dz * dx;
                for (int i = 0; i < nx; i++)
                {
                    double s = g.xs + (i + 0.5) * dx;
                    double hw = b.Hw(s);
                    for (int j = 0; j < nz; j++)
                    {
                        double t = -g.b / 2 + (j + 0.5) * dz;
                        b.World(s, t, out double x, out double y);
                        if (inCol(x, y)) continue;
                        // Every beam adds its own rib volume and bottom form area here, whether or
                        // not another beam also covers the point.
                        konAlone += hw * dA;
                        cofAlone += dA;
                        bool topmost = true;
                        for (int oi = 0; oi < bs.Count && topmost; oi++)
                        {
                            if (oi == bi) continue;
                            var o = bs[oi];
                            if (!o.Inside(x, y)) continue;
                            // Key that ignores order for the pair. It stays unique while indices
                            // stay below 100000.
                            pairs.Add(Math.Min(bi, oi) * 100000L + Math.Max(bi, oi));
                            o.Local(x, y, out double os, out double ot);
                            double ho = o.Hw(os);
                            // A beam loses the point to any other beam whose rib is more than 0.5
                            // higher. Within that tolerance the lower index wins, so each
                            // overlapped cell enters the union once. The scan stops at the first
                            // loss.
                            if (ho > hw + 0.5 || (Math.Abs(ho - hw) <= 0.5 && oi < bi)) topmost = false;
                        }
                        if (topmost) { konUnion += hw * dA; cofUnion += dA; }
                    }
                }
                // mặt đứng: hai mặt bên, rồi hai đầu công-xôn
                foreach (int side in new[] { -1, 1 })
                {
                    // The face opposite the slab on an edge beam is exposed for the full depth,
                    // including the slab. Other side faces count only the rib below the slab.
                    bool edge = b.Edge && side == -b.SlabSide;
                    for (int ix = 0; ix < nx; ix++)
                    {
                        double s = g.xs + (ix + 0.5) * dx;
                        // Samples 1 unit outside and 1 unit inside the face. The outer point finds
                        // the neighbour that may cover the face, and either point falling in a
                        // column drops the strip.
                        b.World(s, side * (g.b / 2 + 1), out double x, out double y);
                        b.World(s, side * (g.b / 2 - 1), out double xIn, out double yIn);
                        double h = edge ? b.Hfull(s) : b.Hw(s);
                        Face(bs, bi, x, y, xIn, yIn, h, b.Hw(s), dx, inCol, ref cofAlone, ref cofUnion);
                    }
                }
                // End faces are added only at ends flagged as cantilevers. They are sampled across
                // the width in strips of dz, with heights read 1 unit inside the end.
                foreach (double s0 in new[] { g.xs, g.xe })
                {
                    bool left = s0 == g.xs;
                    if (!(left ? g.CantL : g.CantR)) continue;
                    for (int j = 0; j < nz; j++)
                    {
                        double t = -g.b / 2 + (j + 0.5) * dz;
                        b.World(left ? s0 - 1 : s0 + 1, t, out double x, out double y);
                        b.World(left ? s0 + 1 : s0 - 1, t, out double xIn, out double yIn);
                        double ip = left ? g.xs + 1 : g.xe - 1;
                        Face(bs, bi, x, y, xIn, yIn, b.Hfull(ip), b.Hw(ip), dz, inCol, ref cofAlone, ref cofUnion);
                    }
                }
            }
            // Concrete and Form are what the per-beam sums count beyond the union, clamped at
            // zero. The Adj values are signed differences from the supplied per-beam totals.
            r.Count = pairs.Count;
            r.Concrete = Math.Max(0, konAlone - konUnion);
            r.Form = Math.Max(0, cofAlone - cofUnion);
            r.AdjConcrete = konAlone - calcC.Sum();
            r.AdjForm = cofAlone - calcF.Sum();
            return r;
        }

        private static void Face(List<BeamBody> bs, int i, double x, double y, double xIn, double yIn,
                                 double h, double hw, double len, Func<double, double, bool> inCol,
                                 ref double alone, ref double union)
        {
            // h × len always goes to the per-beam total. The union keeps only the part not hidden
            // by a neighbour at the outer point.
            if (inCol(xIn, yIn) || inCol(x, y)) return;
            double hTop = h;
            for (int j = 0; j < bs.Count; j++)
            {
                if (j == i || !bs[j].Inside(x, y)) continue;
                bs[j].Local(x, y, out double s, out double t);
                // The exposed height is this beam's rib depth minus the neighbour's, floored at 0
                // and never more than h. For example, hw = 500 beside a neighbour of 300 leaves
                // 200.
                hTop = Math.Min(hTop, Math.Max(0, hw - bs[j].Hw(s)));
            }
            alone += h * len;
            union += hTop * len;
        }
    }
}
