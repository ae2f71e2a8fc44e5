/*
 * Lays out one villa floor on a grid with a front projecting bay, a porch and a row of front rooms
 * beside it, a middle row for stair, hall and lift, and a rear row. VReach screens an arrangement
 * before VBuild draws it. Both use VMid to size the middle row, and the hall's x-span from VMid
 * decides which rooms reach circulation. AddUnit splits each ensuite bedroom into a bedroom and a
 * WC strip facing the middle row. VFinish numbers the plan, records the bay, places wall and porch
 * columns through VColumns and VPorchXs, and writes a summary. VMirror builds the left-right
 * flipped plan and remaps cell references.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        // Hàng giữa nhà biệt thự (x tăng): thang, sảnh, thang máy hoặc phòng giữa.
        private static List<object[]> VMid(PgOpt o, VGrid g, string hall, string mid)
        {
            var v = new List<object[]>();
            double poX0 = g.xL, poX1 = g.xR;

            // The order assumes the stair is on the left: stair, hall, then lift or middle room.
            // When the stair is on the right the whole list is reversed, so the lift or middle
            // room ends up at the left.
            var seq = new List<string>();
            if (g.Stair) seq.Add("THANG");
            seq.Add(hall);
            if (g.Lift) seq.Add("TM");
            else if (mid != null) seq.Add(mid);
            if (!g.StairLeft) seq.Reverse();

            // The hall slot stays 0 here, so hw.Sum() below counts only the other slots. The hall
            // then receives whatever width remains.
            double[] hw = new double[seq.Count];
            int hi = seq.IndexOf(hall);
            for (int i = 0; i < seq.Count; i++)
            {
                VSize(seq[i], out _, out double hh, out _);
                hw[i] = seq[i] == "THANG" ? g.Ls : (seq[i] == "TM" ? LiftShaft : (i == hi ? 0.0 : hh));
            }
            double ti = 0;
            // Adds one interior wall thickness for each neighbouring pair that Open does not join
            // into one space.
            for (int i = 0; i + 1 < seq.Count; i++) if (!Open(seq[i], seq[i + 1], o)) ti += o.Ti;
            // Example: xL=0, xR=10000, To=200, Ti=100, stair Ls=2500, a middle room of 3000, no
            // open pairs. Then ti=200 and the hall gets 10000-400-200-2500-3000 = 3900.
            hw[hi] = poX1 - poX0 - 2 * o.To - ti - hw.Sum();
            // A hall narrower than 1200 rejects the whole arrangement. Callers treat null as
            // failure.
            if (hw[hi] < 1200) return null;

            // xc walks clear (net) positions from the inner face of the outer wall. The recorded
            // boundaries sit on interior wall centre lines, and the first and last entries run to
            // the outer lines xL and xR.
            double xc = poX0 + o.To;
            double xend = poX0 + 0.0;
            for (int i = 0; i < seq.Count; i++)
            {
                xc += hw[i];
                bool ht = i + 1 < seq.Count && !Open(seq[i], seq[i + 1], o);
                // Continuing the example: the stair entry spans 0..2750, the hall 2750..6750 and
                // the middle room 6750..10000.
                double xa = i == seq.Count - 1 ? poX1 : (ht ? xc + o.Ti / 2 : xc);
                v.Add(new object[] { seq[i], xend, xa });
                xend = xa;
                if (ht) xc += o.Ti;
            }
            return v;
        }

        private static double VExt(PgOpt o, VGrid g, double x0, double x1, double h0, double h1, out bool wcLeft)
        {
            // Takes the full outer wall when the room edge lies on xL or xR, otherwise half an
            // interior wall.
            double ser = Math.Abs(x0 - g.xL) < 1 ? o.To : o.Ti / 2, ser1 = Math.Abs(x1 - g.xR) < 1 ? o.To : o.Ti / 2;
            double xa = x0 + ser + VWcr + o.Ti;
            double xb = x1 - ser1 - VWcr - o.Ti;
            // r is the room's contact with the hall span when the WC sits at the left end, and l
            // when it sits at the right. The WC width and its wall are excluded either way, and
            // either value can be negative when there is no overlap.
            double r = Math.Min(x1, h1) - Math.Max(xa, h0);
            double l = Math.Min(xb, h1) - Math.Max(x0, h0);
            // A tie puts the WC on the left. The larger contact is returned.
            wcLeft = r >= l;
            return Math.Max(r, l);
        }

        private static bool VReach(PgOpt o, VGrid g, VArr a)
        {
            var mid = VMid(o, g, a.Hall, a.Mid);
            if (mid == null) return false;
            var hp = mid.First(z => (string)z[0] == a.Hall);
            double pX0 = (double)hp[1], pX1 = (double)hp[2];
            // B units split the strip right of the bay (xa..xR); R units split the full width.
            // Either split failing rejects the arrangement.
            double[] xb = VSplit(a.B, g.xa, g.xR, o.Ti / 2, o.To, o.Ti);
            if (xb == null) return false;
            double[] xr = VSplit(a.R, g.xL, g.xR, o.To, o.To, o.Ti);
            if (xr == null) return false;

            // Minimum depth for an ensuite: WC depth, one interior wall and 2700 of bedroom.
            double okD = VWcrD + o.Ti + 2700;
            // dsD is the depth available to the B row, dkD is the net depth of the rear row, and
            // dtD is the depth of the front bay used by A.
            double dsD = g.DfNet, dkD = g.yR - g.y2 - o.Ti / 2 - o.To, dtD = g.DfNet + g.P;
            if (((a.A == "PNE" && dtD < okD) || (a.B.Contains("PNE") && dsD < okD) || (a.R.Contains("PNE") && dkD < okD)))
                return false;

            // Checks one row whose k units have boundaries xs (k+1 values). It requires that every
            // unit reaches the hall and that every corridor serves a purpose.
            Func<List<string>, double[], bool> bof = (us, xs) =>
            {
                int k = us.Count;
                bool[] rea = new bool[k];
                for (int i = 0; i < k; i++)
                {
                    string u = us[i]; double u0 = xs[i], u1 = xs[i + 1];
                    // These kinds count as reaching circulation by themselves.
                    if (u == "STHUONG" || u == "HALL" || u == "KHACH2") rea[i] = true;
                    else
                    {
                        bool wl;
                        // A unit reaches the hall when it touches the hall span by at least 1000.
                        // For an ensuite the WC strip is excluded through VExt.
                        double cg = u == "PNE" ? VExt(o, g, u0, u1, pX0, pX1, out wl) : Math.Min(u1, pX1) - Math.Max(u0, pX0);
                        rea[i] = cg >= 1000;
                    }
                }
                for (int i = 0; i < k; i++)
                {
                    if (rea[i]) continue;
                    // A unit that fails is still accepted if a neighbour is a reaching corridor or
                    // a hall, or if it is BEP beside AN.
                    if (!((i > 0 && (us[i - 1] == "COR" && rea[i - 1] || us[i - 1] == "HALL" || us[i] == "BEP" && us[i - 1] == "AN"))
                          || (i + 1 < k && (us[i + 1] == "COR" && rea[i + 1] || us[i + 1] == "HALL" || us[i] == "BEP" && us[i + 1] == "AN"))))
                        return false;
                }
                for (int i = 0; i < k; i++)
                {
                    if (us[i] != "COR") continue;
                    // Hành lang chỉ hợp lệ khi phục vụ một phòng bên cạnh không tiếp giáp sảnh.
                    bool ok = i > 0 && us[i - 1] != "STHUONG" && Math.Min(xs[i], pX1) - Math.Max(xs[i - 1], pX0) < 1000
                           || i + 1 < k && us[i + 1] != "STHUONG" && Math.Min(xs[i + 2], pX1) - Math.Max(xs[i + 1], pX0) < 1000;
                    if (!ok) return false;
                }
                return true;
            };
            // The bay unit A is exempt when it is KHACH or STHUONG. Otherwise it must touch the
            // hall by at least 1000, or the first B unit must be a corridor or hall.
            if (a.A != "KHACH" && a.A != "STHUONG")
            {
                bool wl;
                double rea = a.A == "PNE" ? VExt(o, g, g.xL, g.xa, pX0, pX1, out wl) : Math.Min(g.xa, pX1) - Math.Max(g.xL, pX0);
                bool anHanhLang = a.B.Count > 0 && (a.B[0] == "COR" || a.B[0] == "HALL");
                if (rea < 1000 && !anHanhLang) return false;
            }
            return bof(a.B, xb) && bof(a.R, xr);
        }

        private static PgFloor VBuild(PgOpt o, VGrid g, int i, string[] porch, VArr a, FloorSpec fs)
        {
            var f = new PgFloor();
            f.Level = fs.Level; f.Title = fs.Title; f.Height = fs.Height; f.Spec = fs;
            bool bot = fs.Bottom;
            double W = o.W, D = o.D;
            // The ground floor is surrounded by garden kinds, while upper floors use open-to-below
            // kinds.
            string outK = bot ? "SAN" : "THONG";
            void rect(string k, double x0, double y0, double x1, double y1)
            {
                // Degenerate cells under 1 unit in either direction are dropped silently.
                if (x1 - x0 < 1 || y1 - y0 < 1) return;
                var z = new PgCell(VKind(k), x0, y0, x1, y1);
                // Open-air kinds are flagged Air, which later filters such as the main-door search
                // rely on.
                if (k == "THONG" || k == "SAN" || k == "SANSAU" || k == "HIEN" || k == "BAL" || k == "STHUONG") z.Air = true;
                f.Cells.Add(z);
            }
            string inK = bot ? "SANSAU" : "THONG";
            // Site strips are laid out in order: the front yard across the full width, the two
            // side strips, then the rear band.
            rect(outK, 0, 0, W, g.yF);
            rect(outK, 0, g.yF, g.xL, g.yR);
            rect(outK, g.xR, g.yF, W, g.yR);
            rect(inK, 0, g.yR, W, D);              // dải sau: sân sau / thông tầng
            // The porch for this floor fills the front strip right of the bay, from yF to yM.
            rect(porch[i], g.xa, g.yF, g.xR, g.yM); // hiên trục giữa
            var mid = VMid(o, g, a.Hall, a.Mid);
            if (mid == null) return null;
            var hp = mid.First(z => (string)z[0] == a.Hall);
            double pX0 = (double)hp[1], pX1 = (double)hp[2];
            // The bay unit A spans from the front line yF back to the middle row at y1.
            AddUnit(f, o, a.A, g.xL, g.xa, g.yF, g.y1, true, g, pX0, pX1);

            double[] xb = VSplit(a.B, g.xa, g.xR, o.Ti / 2, o.To, o.Ti);
            if (xb == null) return null;
            for (int k = 0; k < a.B.Count; k++) AddUnit(f, o, a.B[k], xb[k], xb[k + 1], g.yM, g.y1, true, g, pX0, pX1);

            // Middle-row cells take their x-ranges straight from VMid and span y1..y2.
            foreach (var zm in mid) rect((string)zm[0], (double)zm[1], g.y1, (double)zm[2], g.y2);

            double[] xr = VSplit(a.R, g.xL, g.xR, o.To, o.To, o.Ti);
            if (xr == null) return null;
            for (int k = 0; k < a.R.Count; k++) AddUnit(f, o, a.R[k], xr[k], xr[k + 1], g.y2, g.yR, false, g, pX0, pX1);

            // Garden cells from yF back get the garden name. A hall in front of y1 is the entrance
            // hall; otherwise it is the stair hall.
            foreach (var z in f.Cells)
            {
                if (z.Kind == "SAN" && z.Y0 >= g.yF - 1) z.Name = "Sân vườn";
                if (z.Kind == "HIEN") z.Name = "Sảnh";
                if (z.Kind == "HALL") z.Name = z.Y0 < g.y1 - 1 ? "Sảnh vào" : "Sảnh thang";
            }
            // These run before the door step below, which reads the chosen cell's NetW, NX0 and
            // NX1.
            Walls(f, o, 2);
            Nets(f, o);
            if (bot)
            {
                var hien0 = f.Cells.FirstOrDefault(c => c.Kind == "HIEN");
                // The main door target is a hall, or failing that a living room, whose front edge
                // lies on yM right of the bay and which is not open-air.
                var ah = f.Cells.Where(c => !c.Air && (c.Kind == "HALL" || c.Kind == "KHACH")
                                            && Math.Abs(c.Y0 - g.yM) < 1 && c.X0 >= g.xa - 1).OrderBy(c => c.Kind == "HALL" ? 0 : 1).FirstOrDefault();
                if (hien0 == null || ah == null) return null;
                // Width is the net width less MissTho, floored to 100 and capped at 2200. For
                // example, 2350 after subtraction gives 2200, and 1150 gives 1100, which falls
                // below 1200 and rejects the floor.
                double wd = Math.Min(2200, Math.Floor((ah.NetW - MissTho) / 100) * 100);
                if (wd < 1200) return null;
                // The door is centred on the cell's net span, rounded to 10, and set on the outer
                // wall centre at yM.
                f.Opens.Add(new PgOpen { Kind = "CUACHINH", AlongX = true,
                    X = Math.Round((ah.NX0 + ah.NX1) / 2 / 10) * 10, Width = wd, WallT = o.To,
                    Y = g.yM + o.To / 2, Into = 1, CA = hien0, CB = ah, Height = 2700 });
            }
            // Openings receives a copy of the spec with Bottom set false and a fixed variant.
            var fs0 = new FloorSpec { Level = fs.Level, Title = fs.Title, Height = fs.Height, Prog = fs.Prog, Tpl = fs.Tpl, Top = fs.Top, Bottom = false };
            var v0 = new Variant { Sk = "U", Tpl = "V", Entry = 0 };
            Openings(f, o, fs0, v0);
            // Rear doors that touch the porch are discarded.
            f.Opens.RemoveAll(q => q.Kind == "CUASAU" && (q.CA?.Kind == "HIEN" || q.CB?.Kind == "HIEN"));
            var thang = f.Cells.FirstOrDefault(c => c.Kind == "THANG");
            if (thang != null)
            {
                // A U-turn stair fills the net rectangle of the stair cell and starts on the side
                // given by StairLeft.
                f.Stair = new PgStair { X0 = thang.NX0, X1 = thang.NX1, Y0 = thang.NY0, Y1 = thang.NY1,
                    Dir = 1, Flight = o.Flight, Risers = Risers(fs.Height),
                    Tread = 260, Kind = StairKind.Uturn, Turn = 0, Across = true, Gap = 100, Land = Math.Max(o.Flight, 900),
                    FirstSide = g.StairLeft ? -1 : 1, Bottom = fs.Bottom, Top = fs.Top };
                // Riser height is the floor height divided by the riser count from Risers.
                f.Stair.Riser = fs.Height / f.Stair.Risers;
            }
            f.Score = ScoreFloor(f, o, fs, v0);
            foreach (var z in f.Cells.Where(c => c.Kind == "STHUONG"))
                f.Score += fs.Top ? 2 + 0.2 * Math.Max(0, z.Area - MissEns) : 25 + 1.2 * z.Area;
            // An upper floor earns 4 when the solid cell on the front line inside the bay is SHC.
            var hien = f.Cells.FirstOrDefault(c => !c.Air && !c.Ext && Math.Abs(c.Y0 - g.yF) < 1 && c.X0 < g.xa - 1);
            if (hien != null && !bot && hien.Kind == "SHC") f.Score += 4;
            return f;
        }

        private static void AddUnit(PgFloor f, PgOpt o, string k, double x0, double x1, double y0, double y1,
            bool front, VGrid g, double h0, double h1)
        {
            Func<string, double, double, double, double, PgCell> add = (kk, a0, b0, a1, b1) =>
            {
                var z = new PgCell(VKind(kk), a0, b0, a1, b1);
                if (kk == "STHUONG") z.Air = true;
                f.Cells.Add(z);
                return z;
            };
            // Every kind except PNE becomes a single cell.
            if (k != "PNE") { add(k, x0, y0, x1, y1); return; }
            // The WC band sits on the side facing the middle row: at the back (y1) for front units
            // and at the front (y0) for rear units.
            double wy = front ? y1 - o.Ti - VWcrD : y0 + o.Ti + VWcrD;
            double ser = Math.Abs(x0 - g.xL) < 1 ? o.To : o.Ti / 2, ser1 = Math.Abs(x1 - g.xR) < 1 ? o.To : o.Ti / 2;
            VExt(o, g, x0, x1, h0, h1, out bool wcLeft);
            // wx is the centre line of the wall between the WC and the bedroom extension, on the
            // side VExt picked, rounded to 10.
            double wx = wcLeft ? x0 + ser + VWcr + o.Ti / 2 : x1 - ser1 - VWcr - o.Ti / 2;
            wx = Math.Round(wx / 10) * 10;
            if (front)
            {
                add("PN", x0, y0, x1, wy);
                // The piece beside the WC is bedroom space marked Ext, while the rest of the depth
                // stays one PN cell.
                if (wcLeft) { add("WCR", x0, wy, wx, y1); add("PN", wx, wy, x1, y1).Ext = true; }
                else { add("PN", x0, wy, wx, y1).Ext = true; add("WCR", wx, wy, x1, y1); }
            }
            else
            {
                if (wcLeft) { add("WCR", x0, y0, wx, wy); add("PN", wx, y0, x1, wy).Ext = true; }
                else { add("PN", x0, y0, wx, wy).Ext = true; add("WCR", wx, y0, x1, wy); }
                add("PN", x0, wy, x1, y1);
            }
        }

        /// <summary>Lật ngang mẫu: x → W − x (khối nhô sang bên phải).</summary>
        private static PgPlan VMirror(PgPlan p0, PgOpt o)
        {
            // Coordinates flip about o.W, while the plan's own W is copied unchanged.
            var r = new PgPlan { W = p0.W, D = p0.D, Score = p0.Score, Key = p0.Key };
            double W = o.W;
            foreach (var f0 in p0.Floors)
            {
                var f = new PgFloor { Level = f0.Level, Title = f0.Title, Height = f0.Height, Score = f0.Score };
                f.Notes.AddRange(f0.Notes);
                f.Spec = f0.Spec;
                var map = new Dictionary<PgCell, PgCell>();
                foreach (var c in f0.Cells)
                {
                    var z = new PgCell(c.Kind, W - c.X1, c.Y0, W - c.X0, c.Y1);
                    z.Name = c.Name; z.Air = c.Air; z.Ext = c.Ext; z.Under = c.Under; z.Extra = c.Extra;
                    // The net rectangle is flipped as well; its X ends swap, just as the outer
                    // rectangle's do.
                    z.NX0 = W - c.NX1; z.NX1 = W - c.NX0; z.NY0 = c.NY0; z.NY1 = c.NY1;
                    map[c] = z; f.Cells.Add(z);
                }
                foreach (var w in f0.Walls)
                    f.Walls.Add(new PgWall { X0 = W - w.X1, X1 = W - w.X0, Y0 = w.Y0, Y1 = w.Y1, T = w.T, Ext = w.Ext, Low = w.Low });
                foreach (var q in f0.Opens)
                {
                    var n = q.Copy();
                    n.X = W - q.X;
                    // Openings along x flip their hinge. Openings across x instead flip their
                    // swing direction Into and keep their hinge.
                    if (q.AlongX) n.Hinge = -q.Hinge; else n.Into = -q.Into;
                    if (!q.AlongX) n.Hinge = q.Hinge;
                    // Cell links are redirected to the flipped cells. A link to a cell outside
                    // this floor becomes null.
                    n.CA = q.CA != null && map.ContainsKey(q.CA) ? map[q.CA] : null;
                    n.CB = q.CB != null && map.ContainsKey(q.CB) ? map[q.CB] : null;
                    f.Opens.Add(n);
                }
                if (f0.Stair != null)
                {
                    var s = f0.Stair.Copy();
                    s.X0 = W - f0.Stair.X1; s.X1 = W - f0.Stair.X0;
                    // Mirroring flips the side the stair starts on.
                    s.FirstSide = -f0.Stair.FirstSide;
                    f.Stair = s;
                }
                r.Floors.Add(f);
            }
            return r;
        }

        private static void VFinish(PgPlan p, PgOpt o, VGrid g, bool mir)
        {
            Number(p, o);
            double W = o.W;
            Func<double, double> tx = xv => mir ? W - xv : xv;
            // The bay's x-range is transformed and re-ordered, because mirroring swaps its ends.
            double bx0 = Math.Min(tx(g.xL), tx(g.xa)), bx1 = Math.Max(tx(g.xL), tx(g.xa));
            p.Bay = new[] { bx0, g.yF, bx1, g.yR }; p.Villa = true;
            VColumns(p, o, g, mir);
            p.Notes.AddRange(CheckStack(p));
            bool hangLeft = g.StairLeft;
            // The stair is labelled left when the stair-left flag differs from the mirror flag.
            p.Summary = "Biệt thự: khối nhô " + (mir ? "bên phải" : "bên trái") + " rộng " + ((g.xa - g.xL) / 1000.0).ToString("0.0#")
                + " m, sảnh cột " + (mir ? "bên trái" : "bên phải")
                + (g.Stair ? ", thang giữa nhà " + (hangLeft != mir ? "bên trái" : "bên phải") : "")
                + (g.Lift ? " + thang máy" : "");
        }

        /// <summary>Cột theo lưới (khoảng ≤4500) mỗi tầng, nằm trên tường và né cửa;
        /// thêm cột tròn dưới hiên sảnh khi tầng trên phủ lên hiên.</summary>
        private static void VColumns(PgPlan p, PgOpt o, VGrid g, bool mir)
        {
            // Columns are square with side tm0, which is the outer wall thickness but at least
            // 220.
            double W = o.W, tm0 = Math.Max(o.To, 220);
            Func<double, double> tx = xv => mir ? W - xv : xv;
            var axX = new List<double> { g.xL + tm0 / 2.0, g.xa, g.xR - tm0 / 2.0 };
            var axY = new List<double> { g.yM + tm0 / 2.0, g.y1, g.y2, g.yR - tm0 / 2.0 };
            // Sorts and de-duplicates the x axes, then inserts evenly spaced axes so that no gap
            // exceeds 4500, each rounded to 50. Example: axes 110, 4000 and 9890 gain 6950 between
            // the last two (gap 5890 gives m=2).
            axX = new Func<List<double>, List<double>>(l =>
            {
                var r = new List<double>();
                l = l.Distinct().OrderBy(v => v).ToList();
                for (int i = 0; i < l.Count; i++)
                {
                    r.Add(l[i]);
                    if (i + 1 < l.Count)
                    {
                        double gap = l[i + 1] - l[i];
                        int m = (int)Math.Ceiling(gap / 4500 - 1e-6);
                        for (int k = 1; k < m; k++) r.Add(Math.Round((l[i] + gap * k / m) / 50.0) * 50.0);
                    }
                }
                return r;
            })(axX);
            var cands = new List<double[]>();
            // x is mirrored through tx; y is unaffected.
            foreach (double y in axY) foreach (double x in axX) cands.Add(new[] { tx(x), y });
            // Extra points along the front line of the bay: both corners, plus the middle when the
            // bay is wider than 4500.
            cands.Add(new[] { tx(g.xL + tm0 / 2.0), g.yF + tm0 / 2.0 });
            cands.Add(new[] { tx(g.xa - tm0 / 2.0), g.yF + tm0 / 2.0 });
            if (g.xa - g.xL > 4500) cands.Add(new[] { tx((g.xL + g.xa) / 2.0), g.yF + tm0 / 2.0 });
            List<PgCol> prev = null;
            for (int i = 0; i < p.Floors.Count; i++)
            {
                var f = p.Floors[i];
                var cs = new List<PgCol>();
                foreach (var q in cands)
                {
                    // A candidate is kept only when its centre lies within a wall that is not Low,
                    // with 1 of tolerance.
                    bool near = f.Walls.Any(w => !w.Low && q[0] > w.X0 - 1 && q[0] < w.X1 + 1 && q[1] > w.Y0 - 1 && q[1] < w.Y1 + 1);
                    if (!near) continue;
                    var c = new PgCol(q[0] - tm0 / 2, q[1] - tm0 / 2, q[0] + tm0 / 2, q[1] + tm0 / 2);
                    // Above the ground floor a column survives only if the floor below had one at
                    // the same corner, so columns stack.
                    if (prev != null && !prev.Any(d => Math.Abs(d.X0 - c.X0) < 1 && Math.Abs(d.Y0 - c.Y0) < 1)) continue;
                    // Columns that overlap an opening's clearance zone are skipped.
                    if (f.Opens.Any(d => VHitsOpen(d, c))) continue;
                    if (cs.Any(d => Math.Abs(d.X0 - c.X0) < 1 && Math.Abs(d.Y0 - c.Y0) < 1)) continue;
                    cs.Add(c);
                }
                // Cột tròn dưới hiên sảnh khi tầng trên (hoặc mái) phủ lên hiên
                var wcx = f.Cells.FirstOrDefault(c => c.Kind == "HIEN" || (c.Kind == "BAL" && c.Y0 >= g.yF - 1 && c.Y1 <= g.yM + 1));
                // The porch counts as covered when the next floor has a balcony or solid cell
                // spanning the full porch depth and overlapping its width by more than 1000. The
                // top floor uses Roof.
                bool above = i + 1 < p.Floors.Count
                    ? p.Floors[i + 1].Cells.Any(c => c.Y0 <= g.yF + 1 && c.Y1 >= g.yM - 1
                        && (c.Kind == "BAL" || !c.Air)
                        && Math.Min(c.X1, Math.Max(tx(g.xa), tx(g.xR))) - Math.Max(c.X0, Math.Min(tx(g.xa), tx(g.xR))) > 1000)
                    : o.Roof > 0;
                // Round columns start on floor 0 and continue upward only while the floor below
                // had round ones.
                if (wcx != null && above && (i == 0 || (prev?.Any(d => d.Round) ?? false)))
                {
                    double hx0 = Math.Min(tx(g.xa), tx(g.xR)), hx1 = Math.Max(tx(g.xa), tx(g.xR));
                    bool front = !mir;
                    // The inset of 200 is the column half-size. The extra 150 goes on the end next
                    // to the bay, which is hx0 when unmirrored and hx1 when mirrored.
                    double t0 = front ? hx0 + 200 + 150 : hx0 + 200;
                    double t1 = front ? hx1 - 200 : hx1 - 200 - 150;
                    foreach (double px in VPorchXs(t0, t1, p.Floors.Count > 0
                        ? p.Floors[0].Opens.FirstOrDefault(q => q.Kind == "CUACHINH" && q.AlongX) : null))
                    {
                        // Each round column is a 400 square centred 200 behind the front line yF.
                        double pc = Math.Round(px / 10) * 10, pyC = g.yF + 200;
                        var cp = new PgCol(pc - 200, pyC - 200, pc + 200, pyC + 200);
                        cp.Round = true;
                        // Upper floors keep a round column only when one below has the same X0.
                        if (prev == null || i <= 0 || prev.Any(d => d.Round && Math.Abs(d.X0 - cp.X0) < 1)) cs.Add(cp);
                    }
                }
                f.Cols = cs; prev = cs;
            }
        }

        /// <summary>Cột hiên sảnh: khoảng ≤3600 (tối đa 5400 c-c); né cửa chính.</summary>
        private static List<double> VPorchXs(double c0, double c1, PgOpen door)
        {
            double L = c1 - c0;
            // n1 is the fewest bays that keep spacing within 3600, at least 1.
            int n1 = Math.Max(1, (int)Math.Ceiling(L / 3600 - 1e-6));
            Func<int, List<double>> make = n0 =>
            {
                var r0 = new List<double>();
                for (int i = 0; i <= n0; i++) r0.Add(c0 + L * i / n0);
                return r0;
            };
            if (door == null || door.X < c0 || door.X > c1) return make(n1);
            // The no-column zone extends half the door width plus 400 on each side.
            double bxL = door.X - door.Width / 2.0 - 200 - 200, bxR = door.X + door.Width / 2.0 + 200 + 200;
            Func<List<double>, bool> free = xs =>
                !xs.Skip(1).Take(xs.Count - 2).Any(x => x > bxL && x < bxR);
            // Tries counts near n1 whose spacing does not exceed 5400. Example: c0=0, c1=7200 and
            // a 1000 door at 3600 give a 2700..4500 zone. n=2 puts a column at 3600, which fails,
            // and n=3 gives 0, 2400, 4800, 7200, which is accepted.
            foreach (int n0 in new[] { n1, n1 + 1, n1 - 1, n1 + 2, n1 - 2 })
            {
                if (n0 < 1 || L / n0 > 5400 + 1e-6) continue;
                var xs = make(n0);
                if (free(xs)) return xs;
            }
            var brk = new List<double> { c0 };
            // The fallback breaks the span at zone edges lying more than 700 from both ends.
            foreach (double b in new[] { bxL, bxR })
                if (b > c0 + 400 + 300 && b < c1 - 400 - 300) brk.Add(b);
            brk.Add(c1);
            var o2 = new List<double>();
            for (int b = 0; b + 1 < brk.Count; b++)
            {
                double a0 = brk[b], a1 = brk[b + 1];
                o2.Add(a0);
                // The segment holding the door gets no interior columns. Other segments are
                // subdivided so that no gap exceeds 3600.
                int m = door.X >= a0 && door.X <= a1 ? 1 : Math.Max(1, (int)Math.Ceiling((a1 - a0) / 3600 - 1e-6));
                for (int k = 1; k < m; k++) o2.Add(a0 + (a1 - a0) * k / m);
            }
            o2.Add(c1);
            return o2;
        }

        private static bool VHitsOpen(PgOpen q, PgCol c)
        {
            // The clearance reaches half the width plus 50 along the wall and half the wall
            // thickness plus 1 across it.
            double pad = q.Width / 2 + 50, zt = q.WallT / 2 + 1;
            double zx0 = q.AlongX ? q.X - pad : q.X - zt, zx1 = q.AlongX ? q.X + pad : q.X + zt;
            double zy0 = q.AlongX ? q.Y - zt : q.Y - pad, zy1 = q.AlongX ? q.Y + zt : q.Y + pad;
            // Strict comparisons mean a column only touching the zone edge does not count as a
            // hit.
            return c.X0 < zx1 && c.X1 > zx0 && c.Y0 < zy1 && c.Y1 > zy0;
        }
    }
}
