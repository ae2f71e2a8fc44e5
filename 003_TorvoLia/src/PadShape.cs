using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    // ===========================================================
    //  PadShape.cs — hình học mặt bằng cho bệ móng.
    //  Dựa trên đa giác, nên cột 2 và móng cắt chéo xử lý tự nhiên.
    // ===========================================================
    public static class PadShape
    {
        /// <summary>
        /// Returns the value stored under k, or d when the key is absent, so optional parameters
        /// default to 0 unless a default is given.
        /// </summary>
        public static double Pv(Dictionary<string, double> p, string k, double d = 0)
        {
            double v;
            return p.TryGetValue(k, out v) ? v : d;
        }
        /// <summary>
        /// The chamfer applies only when both vx and vy exceed 1 mm; a cut on one axis alone keeps
        /// the plain rectangle.
        /// </summary>
        public static bool Cut(Dictionary<string, double> p)
        {
            return Pv(p, "vx") > 1 && Pv(p, "vy") > 1;
        }
        public static bool Col2(Dictionary<string, double> p)
        {
            return Pv(p, "c2") > 0;
        }
        public static double TopA(Dictionary<string, double> p)
        {
            double ag = Ctx.G("a");
            double hs = Pv(p, "hsan");
            // With a slab thickness the top cover is the larger of the global cover and the slab
            // stack, so it never drops below the global cover.
            return hs > 0 ? Math.Max(ag, BeamCalc.SlabStack(hs)) : ag;
        }

        // ---------- Đa giác mặt bằng (mm), O = tâm móng; off = lùi vào mép thép ----------
        public static List<double[]> Outline(Dictionary<string, double> p, double off = 0)
        {
            // Half sizes, because the outline is centred on the footing centre O.
            double a = p["A"] / 2, b = p["B"] / 2;
            double vx = Pv(p, "vx"), vy = Pv(p, "vy");
            List<double[]> pg;
            pg = new List<double[]>();
            // Vertices are listed counter-clockwise from the bottom-left corner, which the outward
            // normal in Offset relies on.
            pg.Add(new double[] { -a, -b });
            pg.Add(new double[] { a, -b });
            if (Cut(p))
            {
                // The chamfer removes the two top corners only, for example A=2000, B=1600,
                // vx=300, vy=200 gives (1000,600) then (700,800).
                pg.Add(new double[] { a, b - vy });
                pg.Add(new double[] { a - vx, b });
                pg.Add(new double[] { -a + vx, b });
                pg.Add(new double[] { -a, b - vy });
            }
            else
            {
                pg.Add(new double[] { a, b });
                pg.Add(new double[] { -a, b });
            }
            // A zero offset returns the polygon unchanged, avoiding the line intersections in
            // Offset.
            return Math.Abs(off) < 1e-9 ? pg : Offset(pg, off);
        }

        // Thu nhỏ/phóng đa giác (g.a = lùi mép thép hoặc đẩy ra beamOut).
        // Mỗi cạnh giữ NGUYÊN hướng, chỉ dời theo pháp tuyến; đỉnh mới = giao 2 cạnh kề lệch.
        public static List<double[]> Offset(List<double[]> pg, double off)
        {
            // First pass: each edge is shifted along its normal by off and stored as point plus
            // direction (px, py, ex, ey); a negative off shrinks a CCW polygon.
            int n = pg.Count;
            List<double[]> cl;
            cl = new List<double[]>();
            for (int i = 0; i < n; i++)
            {
                double[] v1 = pg[i], v2 = pg[(i + 1) % n];
                double ex = v2[0] - v1[0], ey = v2[1] - v1[1], len = Math.Sqrt(ex * ex + ey * ey);
                // A zero-length edge (duplicate vertex) gives len 0 and NaN here.
                double nx = ey / len, ny = -ex / len;           // pháp tuyến ra ngoài (đa giác CCW)
                cl.Add(new double[] { v1[0] + nx * off, v1[1] + ny * off, ex, ey });
            }
            List<double[]> sl;
            sl = new List<double[]>();
            for (int i = 0; i < n; i++)
            {
                double[] a = cl[(i + n - 1) % n], b = cl[i];
                // The cross product of the previous and current edge directions is zero when they
                // are parallel.
                double den = a[2] * b[3] - a[3] * b[2];
                // For parallel neighbours there is no intersection, so the shifted start of the
                // current edge is used instead.
                if (Math.Abs(den) < 1e-12) { sl.Add(new double[] { b[0], b[1] }); continue; }
                double u = ((b[0] - a[0]) * b[3] - (b[1] - a[1]) * b[2]) / den;
                sl.Add(new double[] { a[0] + u * a[2], a[1] + u * a[3] });
            }
            return sl;
        }

        // Dải chiều dài chắn đa giác tại x = v (trục đứng) hoặc y = v (trục ngang)
        public static double[] Chord(List<double[]> pg, double v, bool theoX)
        {
            int n = pg.Count;
            // q is the coordinate compared with v and so is the one read along the chord; theoX
            // cuts at x=v and returns a y range.
            int q = theoX ? 1 : 0, so = theoX ? 0 : 1;
            double lo = double.MaxValue, hi = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                double[] p = pg[i], q2 = pg[(i + 1) % n];
                double a = p[q], b = q2[q];
                // Both ends on the same side of v means the edge does not cross the line.
                if ((a - v) * (b - v) > 0) continue;
                if (Math.Abs(b - a) < 1e-9 && Math.Abs(a - v) > 1e-9) continue;
                double x;
                // An edge lying exactly on the line adds its whole span instead of dividing by
                // zero.
                if (Math.Abs(b - a) < 1e-9) { lo = Math.Min(lo, Math.Min(p[so], q2[so])); hi = Math.Max(hi, Math.Max(p[so], q2[so])); continue; }
                x = p[so] + (v - a) / (b - a) * (q2[so] - p[so]);
                lo = Math.Min(lo, x); hi = Math.Max(hi, x);
            }
            // Null means the line misses the polygon; otherwise lo..hi spans every crossing, which
            // is exact only for convex outlines.
            return hi < lo ? null : new double[] { lo, hi };
        }

        /// <summary>
        /// Shoelace formula; the absolute value makes the result independent of vertex order.
        /// </summary>
        public static double Area(List<double[]> pg)
        {
            double s = 0;
            for (int i = 0; i < pg.Count; i++)
            {
                double[] p = pg[i], q = pg[(i + 1) % pg.Count];
                s += p[0] * q[1] - q[0] * p[1];
            }
            return Math.Abs(s) / 2;
        }
        public static double Perim(List<double[]> pg)
        {
            double s = 0;
            for (int i = 0; i < pg.Count; i++)
            {
                double[] p = pg[i], q = pg[(i + 1) % pg.Count];
                s += Math.Sqrt((q[0] - p[0]) * (q[0] - p[0]) + (q[1] - p[1]) * (q[1] - p[1]));
            }
            return s;
        }

        // Vị trí thanh (mm từ tâm): rải đều, cách mép một lớp bảo vệ a
        public static double[] Pos(Dictionary<string, double> p, bool theoX, double s)
        {
            double ag = Ctx.G("a");
            // Bars along X are placed across the B side, so the spread length is B minus cover on
            // both ends.
            double L = (theoX ? p["B"] : p["A"]) - 2 * ag;
            return Calc.Spread(L, Calc.Cnt(L, s));
        }

        // ---------- Một cụm thép lưới, tự thu khi cắt chéo ----------
        public static void Mesh(Res r, Dictionary<string, double> p, string key, string name,
            double d, double s, string type, double hook, bool theoX, string lab)
        {
            // The bar envelope is the outline shrunk inward by the cover a.
            List<double[]> og = Outline(p, -Ctx.G("a"));  // mép cụm thép (lùi vào lớp bảo vệ a)
            double nomL = (theoX ? p["A"] : p["B"]) - 2 * Ctx.G("a");
            List<int> lens;
            lens = new List<int>();
            int thr = 0;
            double[] pos = Pos(p, theoX, s);
            foreach (double v in pos)
            {
                double[] ch = Chord(og, v, theoX);
                if (ch == null) continue;
                double L = ch[1] - ch[0];
                // The 1 mm tolerance absorbs rounding so full-length bars are not classed as
                // chamfered.
                if (L >= nomL - 1) thr++;               // thanh thường: đủ chiều dài danh nghĩa
                else if (L > 4 * d) lens.Add((int)Math.Round(L));  // thanh vát: ngắn hơn → dài thay đổi
            }
            if (thr > 0) r.Bars.Add(Calc.Bar(key, name, d, type, new double[] { hook, nomL, hook }, thr, lab));
            if (lens.Count == 0) return;
            int h = (int)Math.Round(hook);
            var bar = Calc.Bar(key + "v", name + ", vùng vát (dài thay đổi)", d, type, new double[] { hook, lens.Max(), hook }, lens.Count, lab);
            bar.Avg = true;
            // Each variable length gets both hooks added; Len is their rounded average and the
            // shape shows the min÷max range.
            bar.Lens = lens.Select(v => v + 2 * h).ToArray();
            bar.Len = (int)Math.Round(bar.Lens.Average());
            bar.Txt = new[] { h.ToString(), lens.Min() + "÷" + lens.Max(), h.ToString() };
            r.Bars.Add(bar);
        }

        // ---------- Cổ cột 2: giống cổ cột chính, nhưng tâm lệch và xoay ----------
        public static NeckB Neck2(Dictionary<string, double> p)
        {
            var q = new Dictionary<string, double>();
            // Column 2 uses its own keys with fixed defaults; only dd is read from the main column
            // and is required.
            q["bc"] = Pv(p, "bc2", 250); q["hc"] = Pv(p, "hc2", 500);
            q["nX"] = Pv(p, "nX2", 2); q["nY"] = Pv(p, "nY2", 3);
            q["dc"] = Pv(p, "dc2", 20); q["dd"] = p["dd"]; q["ex"] = 0; q["ey"] = 0;
            var b = Calc.Neck(q);                       // hình bao của cột 2 tại gốc
            // The rotation is given in degrees; the neck is built at the origin, then rotated and
            // moved to (ex2, ey2).
            double a = Pv(p, "rot2") * Math.PI / 180, cs = Math.Cos(a), sn = Math.Sin(a);
            double ex2 = Pv(p, "ex2"), ey2 = Pv(p, "ey2");
            b.Pts = b.Pts.Select(v => new[] { ex2 + v[0] * cs - v[1] * sn, ey2 + v[0] * sn + v[1] * cs }).ToList();
            return b;
        }

        // Hình chữ nhật cột 2 (bc×hc, tâm lệch, xoay), thu vào off
        public static List<double[]> Col2Rect(Dictionary<string, double> p, double off = 0)
        {
            // off shrinks each half side, so off greater than half a side turns that side inside
            // out.
            double bc = Pv(p, "bc2", 250) / 2 - off, hc = Pv(p, "hc2", 500) / 2 - off, a = Pv(p, "rot2") * Math.PI / 180, cs = Math.Cos(a), sn = Math.Sin(a);
            double ex2 = Pv(p, "ex2"), ey2 = Pv(p, "ey2");
            var raw = new[] { new[] { -bc, -hc }, new[] { bc, -hc }, new[] { bc, hc }, new[] { -bc, hc } };
            return raw.Select(v => new[] { ex2 + v[0] * cs - v[1] * sn, ey2 + v[0] * sn + v[1] * cs }).ToList();
        }
    }
}
