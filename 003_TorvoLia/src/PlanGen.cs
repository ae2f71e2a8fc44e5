/*
 * Builds 2D geometry in two independent ways. UnionPoly merges the NX0..NY1 rectangles of a cell
 * list into one outline, together with bridge strips over gaps where X0..Y1 bounds meet, and
 * returns it as a flat x,y list. StairLines returns stair segments as x1,y1,x2,y2 arrays, computed
 * in a local run/cross frame and mapped onto the stair's bounds, and can append a walking path to
 * a list the caller passes in.
 */
using System; using System.Collections.Generic; using System.Linq; namespace TorvoLia
{
    public static partial class PlanGen
    {
        private static List<double> UnionPoly(List<PgCell> cs)
        {
            var bs = cs.Select(c => new[] { c.NX0, c.NY0, c.NX1, c.NY1 }).ToList();
            foreach (var a in cs) foreach (var b in cs) { if (a == b || !Touch(a, b)) continue;
                // A strip fills the gap when a's X1 is within 1 of b's X0 and their N-ranges are
                // more than 1 apart; it spans the y range shared by all four spans. For example,
                // bounds 0..100 and 100..200 with N-ranges 10..90 and 110..190 give
                // [90,10,110,90]. The next line does the same vertically.
                if (System.Math.Abs(a.X1 - b.X0) < 1 && b.NX0 - a.NX1 > 1) { double o = System.Math.Max(System.Math.Max(a.Y0, b.Y0), System.Math.Max(a.NY0, b.NY0)), e = System.Math.Min(System.Math.Min(a.Y1, b.Y1), System.Math.Min(a.NY1, b.NY1)); if (e - o > 1) bs.Add(new[] { a.NX1, o, b.NX0, e }); }
                if (System.Math.Abs(a.Y1 - b.Y0) < 1 && b.NY0 - a.NY1 > 1) { double o = System.Math.Max(System.Math.Max(a.X0, b.X0), System.Math.Max(a.NX0, b.NX0)), e = System.Math.Min(System.Math.Min(a.X1, b.X1), System.Math.Min(a.NX1, b.NX1)); if (e - o > 1) bs.Add(new[] { o, a.NY1, e, b.NY0 }); } }
            // A value within 2 of the last kept value collapses onto it, so 0, 1.5, 3 become 0, 3.
            System.Func<IEnumerable<double>, List<double>> edges = vs => { var es = new List<double>(); foreach (var v in vs.OrderBy(v => v)) if (es.Count == 0 || v - es.Last() > 2) es.Add(v); return es; };
            var ex = edges(bs.SelectMany(q => new[] { q[0], q[2] }));
            var ey = edges(bs.SelectMany(q => new[] { q[1], q[3] }));
            int nx = ex.Count - 1, ny = ey.Count - 1;
            // With fewer than two distinct edges on either axis, including an empty cell list, the
            // result is empty.
            if (nx < 1 || ny < 1) return new List<double>();
            var occ = new bool[nx, ny];
            // A grid cell is covered when its midpoint lies strictly inside a rectangle, which
            // tolerates edges moved by the merge.
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++) { double mx = (ex[i] + ex[i + 1]) / 2, my = (ey[j] + ey[j + 1]) / 2; occ[i, j] = bs.Any(q => mx > q[0] && mx < q[2] && my > q[1] && my < q[3]); }
            System.Func<int, int, bool> F = (i, j) => i >= 0 && j >= 0 && i < nx && j < ny && occ[i, j];
            var segs = new List<int[]>();
            // Sides facing uncovered cells are emitted in bottom, right, top, left order, so outer
            // boundaries get positive signed area and holes get negative area.
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++) { if (!occ[i, j]) continue;
                if (!F(i, j - 1)) segs.Add(new[] { i, j, i + 1, j });
                if (!F(i + 1, j)) segs.Add(new[] { i + 1, j, i + 1, j + 1 });
                if (!F(i, j + 1)) segs.Add(new[] { i + 1, j + 1, i, j + 1 });
                if (!F(i - 1, j)) segs.Add(new[] { i, j + 1, i, j }); }
            var loops = new List<List<double[]>>();
            while (segs.Count > 0)
            {
                var l = new List<double[]>();
                var start = segs[0]; var cur = start;
                // The chain follows matching endpoints; where two segments start at a vertex, the
                // first in the list wins. A dead end or the 10000-step cap can leave the chain
                // open.
                for (int g = 0; g < 10000 && cur != null; g++) { segs.Remove(cur); l.Add(new[] { ex[cur[0]], ey[cur[1]] }); if (cur[2] == start[0] && cur[3] == start[1]) break; var c0 = cur; cur = segs.FirstOrDefault(q => q[0] == c0[2] && q[1] == c0[3]); }
                if (l.Count >= 3) loops.Add(l);
            }
            if (loops.Count == 0) return new List<double>();
            double sarea(List<double[]> l) { double s = 0; for (int i = 0; i < l.Count; i++) { var a = l[i]; var b = l[(i + 1) % l.Count]; s += a[0] * b[1] - b[0] * a[1]; } return s / 2; }
            // Only the loop with the largest positive area is kept, so holes and smaller islands
            // are dropped.
            var lp = loops.OrderByDescending(l => sarea(l)).First();
            int _g;
            for (_g = 1; _g > 0; )
            {
                _g = 0;
                for (int i = 0; i < lp.Count && lp.Count > 3; i++)
                {
                    var p = lp[(i + lp.Count - 1) % lp.Count]; var m = lp[i]; var n = lp[(i + 1) % lp.Count];
                    double cc = (m[0] - p[0]) * (n[1] - m[1]) - (m[1] - p[1]) * (n[0] - m[0]);
                    // A vertex is removed if it repeats its predecessor or is collinear with its
                    // neighbours (cross product under 1). The scan restarts after each removal and
                    // stops after a clean pass or at three vertices.
                    if (System.Math.Abs(m[0] - p[0]) + System.Math.Abs(m[1] - p[1]) < 1 || System.Math.Abs(cc) < 1) { lp.RemoveAt(i); _g = 1; break; }
                }
            }
            return lp.SelectMany(p => p).ToList();
        }
        public static List<double[]> StairLines(PgStair s, List<double[]> walk)
        {
            // Preset lines are returned as copied arrays. When walk is not null, points are
            // appended to it.
            if (s.Lines != null) return s.Lines.Select(l => (double[])l.Clone()).ToList();
            var L = new List<double[]>();
            // An even riser count is made odd (16 becomes 17), and rr is the tread count.
            int R = (s.Risers % 2 == 0) ? s.Risers + 1 : s.Risers, rr = R - 1;
            double F = s.Flight, T = s.Tread, G = s.Gap > 0 ? s.Gap : 100;
            double ox, oy, ax, ay, cx, cy;
            // The Across branch overwrites G with s.Gap, so the default of 100 never applies here.
            if (s.Across) { G = s.Gap; ox = s.FirstSide < 0 ? s.X1 : s.X0; oy = s.Dir > 0 ? s.Y0 : s.Y1; ax = s.FirstSide < 0 ? -1 : 1; ay = 0; cx = 0; cy = s.Dir; }
            else { ox = s.FirstSide < 0 ? s.X0 : s.X1; oy = s.Dir > 0 ? s.Y0 + s.Arrive : s.Y1 - s.Arrive; ax = 0; ay = s.Dir; cx = s.FirstSide < 0 ? 1 : -1; cy = 0; }
            // P maps local a (along the run) and c (across it) to plan coordinates.
            Func<double, double, double[]> P = (a, c) => new[] { ox + ax * a + cx * c, oy + ay * a + cy * c };
            Action<double, double, double, double> L2 = (a1, c1, a2, c2) => { var u = P(a1, c1); var v = P(a2, c2); L.Add(new[] { u[0], u[1], v[0], v[1] }); };
            if (s.Kind == StairKind.Uturn)
            {
                int w = s.Turn == 1 ? (s.Winders > 0 ? s.Winders : 5) : 1;
                int sd = rr - w;
                // The treads left after the winders are split with the larger half first; for 17
                // risers and 5 winders, sd=11, A=6 and B=5.
                int A = (sd + 1) / 2, B = sd - A;
                double span = A * T, land = s.Turn == 1 ? F : Math.Max(F, s.Land);
                for (int i = 0; i <= A; i++) L2(i * T, 0, i * T, F);
                for (int i = 0; i <= B; i++) L2(span - i * T, F + G, span - i * T, 2 * F + G);
                L2(0, F, span, F); L2(0, F + G, span, F + G);
                if (s.Turn == 1)
                {
                    double px = span, py = F + G / 2;
                    for (int i = 1; i < w; i++)
                    {
                        double th = Math.PI * i / w, sn = Math.Sin(th), cs = -Math.Cos(th);
                        // Each winder line starts at (span, F+G/2) and stops at a=span+F or at c=0
                        // or c=2F+G, whichever comes first; for w=5 the angles are 36°, 72°, 108°
                        // and 144°.
                        double k = Math.Min(Math.Abs(sn) > 1e-6 ? F / Math.Abs(sn) : 1e9, Math.Abs(cs) > 1e-6 ? (F + G / 2) / Math.Abs(cs) : 1e9);
                        L2(px, py, px + sn * k, py + cs * k);
                    }
                }
                else L2(span, 0, span, 2 * F + G);
                // The walk runs along the first flight's centre, across the landing and back to
                // the second flight's last tread.
                if (walk != null) { walk.Add(P(0, F / 2)); walk.Add(P(span + land / 2, F / 2)); walk.Add(P(span + land / 2, 1.5 * F + G)); walk.Add(P(span - B * T, 1.5 * F + G)); }
            }
            else if (s.Kind == StairKind.IRunTurn)
            {
                // One riser goes to the landing; for rr=16 this gives A=8 and B=7.
                int R2 = rr - 1, A = (R2 + 1) / 2, B = R2 - A;
                double land = Math.Max(F, s.Land);
                for (int i = 0; i <= A; i++) L2(i * T, 0, i * T, F);
                for (int i = 0; i <= B; i++) L2(A * T + land + i * T, 0, A * T + land + i * T, F);
                L2(0, F, A * T + land + B * T, F);
                if (walk != null) { walk.Add(P(0, F / 2)); walk.Add(P(A * T + land + B * T, F / 2)); }
            }
            else
            {
                for (int i = 0; i <= rr; i++) L2(i * T, 0, i * T, F);
                L2(0, F, rr * T, F);
                if (walk != null) { walk.Add(P(0, F / 2)); walk.Add(P(rr * T, F / 2)); }
            }
            return L;
        }
    }
}
