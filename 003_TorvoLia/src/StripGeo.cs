using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    // Hình học một ĐÀ (dải) trong mặt bằng: gốc (X,Y), trục dài L theo Rot.
    // Chiều cao theo phương ngang: mép h1, thoải lên h2; có gân thì gân cao H.
    // Đáy luôn nằm ngang tại cotDay.
    public class StripGeo
    {
        public Mong It;
        public double X, Y, L, B, h1, h2, bs, es, H, z0;
        public double tl, el;                 // chiều dày lót đáy, phần lót mở rộng ra ngoài
        double ux, uy, nx, ny;                // trục s (dọc), t (ngang) trong mặt bằng
        public double sR0, sR1;               // phạm vi gân theo s (mm từ tâm)
        double rL, rR;                        // mép gân theo t
        double wL, wR;                        // chiều rộng phần thoải mỗi bên
        bool rib;

        /// <summary>
        /// The beam axis s follows Rot and t is its left normal; Rot is used as radians here.
        /// </summary>
        public StripGeo(Mong it, StripInst s)
        {
            var p = it.P;
            It = it; X = s.X; Y = s.Y; L = s.L;
            double rd = s.Rot;
            ux = Math.Cos(rd); uy = Math.Sin(rd);
            nx = -uy; ny = ux;
            // h2 is clamped to at least h1 so the slope never goes downward toward the centre.
            B = p["B"]; h1 = p["h1"]; h2 = Math.Max(h1, p["h2"]);
            bs = p["bs"];
            es = it.V("es");                  // lệch tâm dầm (0 = dầm đặt giữa đà)
            rib = bs > 0;
            H = rib ? Math.Max(p["H"], h2) : h2;
            // The rib is centred on the beam line offset es; the slope widths wL and wR are
            // measured from each footing edge to the rib.
            rL = es - bs / 2; rR = es + bs / 2;          // gân căn theo tâm dầm (đối xứng)
            wL = rL + B / 2; wR = B / 2 - rR;            // thoải mỗi chiều
            // cotDay is in metres and z0 in mm.
            z0 = p["cotDay"] * 1000;                   // đáy nằm ngang
            tl = Ctx.G("tl"); el = Ctx.G("el");
            // RbL and RbR pull the rib in from each end, set by StripRib.Assign.
            sR0 = -L / 2 + s.RbL;                     // gân lùi vào từ hai đầu
            sR1 = L / 2 - s.RbR;
        }

        // Trong phạm vi gân theo s?
        bool RibAt(double s) { return s >= sR0 - 1e-6 && s <= sR1 + 1e-6; }

        // Chiều cao tại (s,t): t lệch tâm dầm, s dọc đà
        public double Height(double s, double t)
        {
            double base_ = Height(t);
            // Outside the rib's s range, the rib strip drops to the slope height h2.
            if (rib && !RibAt(s) && t >= rL && t <= rR) base_ = h2;
            return base_;
        }

        // Tọa độ local theo trục đà (qua tâm dầm)
        public void Local(double x, double y, out double s, out double t)
        {
            double dx = x - X, dy = y - Y;
            s = dx * ux + dy * uy;
            // Adding es puts t=0 on the strip centre line, matching Height's ±B/2 range.
            t = dx * nx + dy * ny + es;       // gốc t theo tâm dầm
        }
        // Ngược lại: từ (s,t) → tọa độ thế giới
        public void World(double s, double t, out double x, out double y)
        {
            double dt = t - es;            // tọa độ theo gốc tâm dầm
            x = X + s * ux + dt * nx;
            y = Y + s * uy + dt * ny;
        }

        // Chiều cao theo t (lệch ngang so với tâm dầm)
        //  Trong dải gân (rL ≤ t ≤ rR): cao = H.
        //  Phần còn lại thoải theo wL hoặc wR.
        public double Height(double t)
        {
            // Outside the width, 1e-6 tolerance included, the height is 0.
            if (t < -B / 2 - 1e-6 || t > B / 2 + 1e-6) return 0;
            if (rib)
            {
                    if (t >= rL && t <= rR) return H;
                    // A slope narrower than 1 mm is treated as vertical and takes the rib height
                    // H.
                    if (t < rL) return wL >= 1 ? h1 + (h2 - h1) * (t + B / 2) / wL : H;
                    return wR >= 1 ? h1 + (h2 - h1) * (B / 2 - t) / wR : H;
            }
            else
            {
                // Without a rib the ridge sits at t = es, and each side rises from h1 at the edge
                // to h2 there.
                if (t <= es) { double w = es + B / 2; return w >= 1 ? h1 + (h2 - h1) * (t + B / 2) / w : h2; }
                double u = B / 2 - es; return u >= 1 ? h1 + (h2 - h1) * (B / 2 - t) / u : h2;
            }
        }

        // Điểm (x,y) có nằm trong khối rắn không? Trả đáy/đỉnh (đã trừ co)
        public bool Solid(double x, double y, double shrink, out double bot, out double top)
        {
            double s, t; Local(x, y, out s, out t);
            bot = z0; top = z0;
            // A positive shrink pulls the accepted region in from every face, so points lying on a
            // face are excluded.
            if (Math.Abs(s) > L / 2 - shrink || Math.Abs(t) > B / 2 - shrink) return false;
            top = z0 + Height(s, t);
            return true;
        }

        // Trong phạm vi lót (thân đà mở rộng el về mọi phía)?
        public bool InLot(double x, double y)
        {
            double s, t; Local(x, y, out s, out t);
            return Math.Abs(s) <= L / 2 + el && Math.Abs(t) <= B / 2 + el;
        }

        // Hộp bao mặt bằng của thân đà nới ra grow (để dò va chạm giữa hai đà)
        public double[] Box(double grow)
        {
            // Returns {minX, minY, maxX, maxY} from the four rotated corners of the grown body.
            double lo = 1e18, lx = 1e18, hi = -1e18, hx = -1e18;
            foreach (int i in new[] { -1, 1 })
                foreach (int j in new[] { -1, 1 })
                {
                    double x, y;
                    World(i * (L / 2 + grow), j * (B / 2 + grow), out x, out y);
                    lo = Math.Min(lo, x); hi = Math.Max(hi, x);
                    lx = Math.Min(lx, y); hx = Math.Max(hx, y);
                }
            return new[] { lo, lx, hi, hx };
        }

        // Điểm (x,y) nằm trên một MẶT NGOÀI của thân đà có pháp tuyến trùng hướng (wx,wy)?
        // Trả bot/top (cao đáy/đỉnh) của mặt tại đó; false khi không gặp.
        public bool OnFace(double x, double y, double wx, double wy, out double bot, out double top)
        {
            double s, t; Local(x, y, out s, out t);
            bot = z0; top = z0;
            double fx = 0, fy = 0, ht = 0;
            bool hit = false;
            if (Math.Abs(s) <= L / 2 + 1)
            {
                // A point within 1 mm of a side face is taken as on it; height is sampled 0.001
                // inside so Height stays in range.
                if (Math.Abs(t + B / 2) < 1) { fx = -nx; fy = -ny; ht = Height(s, -B / 2 + 0.001); hit = true; }
                else if (Math.Abs(t - B / 2) < 1) { fx = nx; fy = ny; ht = Height(s, B / 2 - 0.001); hit = true; }
            }
            if (!hit && Math.Abs(t) <= B / 2 + 1)
            {
                if (Math.Abs(s + L / 2) < 1) { fx = -ux; fy = -uy; ht = Height(s, Math.Max(-B / 2 + 0.001, Math.Min(B / 2 - 0.001, t))); hit = true; }
                else if (Math.Abs(s - L / 2) < 1) { fx = ux; fy = uy; ht = Height(s, Math.Max(-B / 2 + 0.001, Math.Min(B / 2 - 0.001, t))); hit = true; }
            }
            // Only faces whose outward normal matches (wx, wy) within about 8° count.
            if (!hit || fx * wx + fy * wy < 0.99) return false;
            top = z0 + ht;
            return true;
        }

        // Mẫu điểm trên từng MẶT NGOÀI của thân đà: (x, y, đáy, đỉnh, diện tích, pháp tuyến)
        public IEnumerable<double[]> FormSamples(double ds)
        {
            foreach (double t in new[] { -B / 2, B / 2 })
            {
                double sg = t < 0 ? -1 : 1;
                // Samples sit at the midpoints of ds cells; each one stands for ds × height of
                // face area.
                for (double s = -L / 2 + ds / 2; s < L / 2; s += ds)
                {
                    double h = Height(s, t < 0 ? t + .001 : t - .001), x, y;
                    World(s, t, out x, out y);
                    yield return new[] { x, y, z0, z0 + h, ds, sg * nx, sg * ny };
                }
            }
            if (rib)
                foreach (double tr in new[] { wL >= 1 ? rL : double.NaN, wR >= 1 ? rR : double.NaN })
                {
                    // mặt bên gân
                    double t = tr;
                    // The rib side is skipped when the rib is no taller than h2 or its slope width
                    // is under 1 mm.
                    if (double.IsNaN(t) || H <= h2) continue;
                    double sg = t < es ? -1 : 1;
                    for (double s = sR0 + ds / 2; s < sR1; s += ds)
                    {
                        double x, y; World(s, t, out x, out y);
                        yield return new[] { x, y, z0 + h2, z0 + H, ds, sg * nx, sg * ny };
                    }
                }
            if (rib && H > h2)
                foreach (double sr in new[] { sR0 > -L / 2 + 1 ? sR0 : double.NaN, sR1 < L / 2 - 1 ? sR1 : double.NaN })
                {
                    if (double.IsNaN(sr)) continue;
                    // mặt đầu gân (chỉ khi gân lùi vào từ đầu đà)
                    double s = sr;
                    double sg = s < 0 ? -1 : 1;
                    for (double t = rL + ds / 2; t < rR; t += ds)
                    {
                        double x, y; World(s, t, out x, out y);
                        yield return new[] { x, y, z0 + h2, z0 + H, ds, sg * ux, sg * uy };
                    }
                }
            // mặt đầu s = ±L/2
            foreach (double s in new[] { -L / 2, L / 2 })
                for (double t = -B / 2 + ds / 2; t < B / 2; t += ds)
                {
                    double x, y; World(s, t, out x, out y);
                    int sg = s < 0 ? -1 : 1;
                    yield return new[] { x, y, z0, z0 + Height(s, t), ds, sg * ux, sg * uy };
                }
        }
    }

    // Phần trùng lặp giữa các đà, cần trừ một lần
    public class JoinResult
    {
        public int Count;
        public double Concrete;   // m3 bê tông bị trùng
        public double Lining;     // m3 lót bị trùng
        public double Form;       // m2 ván khuôn bị khử (gặp thân đà hàng xóm)
    }

    public static class StripRib
    {
        // Đặt đoạn lùi gân (RbL/RbR) tại mỗi đầu đà theo các đà có gân lân cận
        public static void Assign(Project prj, List<StripInst> strips)
        {
            var rbs = new List<Tuple<StripInst, Mong>>();
            foreach (var s in strips.Where(x => x.Spans == null))
            {
                // Matching tries OrigName (or Name) first, then Name, ignoring case; strips with
                // Spans are skipped and keep their set-back.
                var it = prj.Items.FirstOrDefault(i => i.Type == "bang" && string.Equals(i.OrigName ?? i.Name, s.Name, StringComparison.OrdinalIgnoreCase))
                         ?? prj.Items.FirstOrDefault(i => i.Type == "bang" && string.Equals(i.Name, s.Name, StringComparison.OrdinalIgnoreCase));
                s.RbL = 0; s.RbR = 0;
                if (it != null && it.P["bs"] > 0) rbs.Add(Tuple.Create(s, it));
            }
            foreach (var me in rbs)
            {
                var a = me.Item1;
                double ca = Math.Cos(a.Rot), sa = Math.Sin(a.Rot), bs = me.Item2.P["bs"];
                double ext = me.Item2.P["ext"];
                foreach (int end in new[] { -1, 1 })
                {
                    double px = a.X + end * a.L / 2 * ca, py = a.Y + end * a.L / 2 * sa;
                    bool onS = false; double bestF = double.MaxValue;
                    // Default set-back from a free end is ext less half the rib width, never
                    // negative.
                    double cut = Math.Max(0, ext - bs / 2);
                    foreach (var nb in rbs)
                    {
                        if (ReferenceEquals(nb, me)) continue;
                        var b = nb.Item1;
                        double cb = Math.Cos(b.Rot), sb = Math.Sin(b.Rot);
                        // dlong is the sine and dlat the cosine of the angle between the axes;
                        // 0.02 allows about 1°.
                        double dlong = ca * sb - sa * cb, dlat = ca * cb + sa * sb;      // hướng song/vuông góc
                        if (Math.Abs(dlong) < 0.02)                     // song song
                        {
                            double lat = -(b.X - a.X) * sa + (b.Y - a.Y) * ca;
                            // Parallel strips count only when collinear within 5 mm and meeting
                            // end to end, which then cancels the set-back.
                            if (Math.Abs(lat) > 5) continue;  // phải cùng trục
                            foreach (int eb in new[] { -1, 1 })
                            {
                                double qx = b.X + eb * b.L / 2 * cb, qy = b.Y + eb * b.L / 2 * sb;
                                if (Math.Abs(qx - px) < 5 && Math.Abs(qy - py) < 5) onS = true;
                            }
                        }
                        else if (Math.Abs(dlat) < 0.02)                // vuông góc
                        {
                            // đà b cắt ngang trục đà a gần đầu này
                            double proj = (b.X - a.X) * ca + (b.Y - a.Y) * sa;     // từ tâm a
                            double gap = a.L / 2 - end * proj;                     // khoảng từ đầu này đến trục đà b
                            // The crossing strip must lie from 1 mm beyond this end up to ext+50
                            // inward; the nearest one sets the cut.
                            if (gap < -1 || gap > ext + 50) continue;
                            if (Math.Abs((a.X + proj * ca - b.X) * cb + (a.Y + proj * sa - b.Y) * sb) > b.L / 2 + 1) continue; // lệch ngang
                            if (gap < bestF) { bestF = gap; cut = Math.Max(0, gap - nb.Item2.P["bs"] / 2); }
                        }
                    }
                    if (onS) cut = 0;
                    // The cut is capped at L/2-100 so each rib half keeps at least 100 mm.
                    cut = Math.Round(Math.Min(cut, a.L / 2 - 100));
                    if (end < 0) a.RbL = cut; else a.RbR = cut;
                }
            }
        }
    }
    public static class StripJoin
    {
        static bool Overlap(double[] a, double[] b)
        {
            return a[0] < b[2] && b[0] < a[2] && a[1] < b[3] && b[1] < a[3];
        }

        // Tổng trùng lặp bê tông/lót/ván khuôn giữa các cặp đà
        public static JoinResult Compute(List<StripGeo> gs)
        {
            var r = new JoinResult();
            for (int i = 0; i < gs.Count; i++)
                for (int j = i + 1; j < gs.Count; j++)
                {
                    var a = gs[i]; var b = gs[j];
                    // Bỏ qua cặp có hộp bao (kể cả phần lót mở rộng) không chồng nhau
                    var ba = a.Box(a.el); var bb = b.Box(b.el);
                    if (!Overlap(ba, bb)) continue;
                    // The grid step is Bmin/80 held within 5 to 25 mm, trading accuracy for the
                    // quadratic sampling cost.
                    double ds = Math.Max(5, Math.Min(25, Math.Min(a.B, b.B) / 80));
                    double body = 0, lot = 0, form = 0;
                    double lo = Math.Max(ba[0], bb[0]), hi = Math.Min(ba[2], bb[2]);
                    double lo2 = Math.Max(ba[1], bb[1]), hi2 = Math.Min(ba[3], bb[3]);
                    for (double x = lo + ds / 2; x < hi; x += ds)
                        for (double y = lo2 + ds / 2; y < hi2; y += ds)
                        {
                            double ab, at, cb, ct;
                            if (a.Solid(x, y, 0, out ab, out at) && b.Solid(x, y, 0, out cb, out ct))
                                body += Math.Max(0, Math.Min(at, ct) - Math.Max(ab, cb)) * ds * ds;
                            if (a.tl > 0 && a.InLot(x, y) && b.InLot(x, y))
                                lot += Math.Max(0, Math.Min(a.z0, b.z0) - Math.Max(a.z0 - a.tl, b.z0 - b.tl)) * ds * ds;
                        }
                    // Ván khuôn: mẫu trên MẶT NGOÀI đà A, loại phần rơi vào trong thân đà B
                    for (int k = 0; k < 2; k++)
                    {
                        var A = k == 0 ? a : b;
                        var B = k == 0 ? b : a;
                        foreach (var p in A.FormSamples(ds))
                        {
                            double pb, pt;
                            // A 0.5 mm shrink keeps face samples that only touch B's faces out of
                            // the inside test.
                            if (B.Solid(p[0], p[1], 0.5, out pb, out pt))                // trong thân B?
                                form += Math.Max(0, Math.Min(p[3], pt) - Math.Max(p[2], pb)) * p[4];
                            else if (k == 0 && B.OnFace(p[0], p[1], p[5], p[6], out pb, out pt))
                                // mặt A áp sát MẶT NGOÀI đà B cùng hướng: trừ phần ván trùng
                                form += Math.Max(0, Math.Min(p[3], pt) - Math.Max(p[2], pb)) * p[4];
                        }
                    }
                    // CHỈ trừ khi phần trùng vượt ngưỡng
                    if (body > 1000 || lot > 1000 || form > 100)
                    {
                        r.Count++;
                        // mm³ divided by 1e9 gives m³, and mm² by 1e6 gives m².
                        r.Concrete += body / 1e9;      // m3 bê tông trùng
                        r.Lining += lot / 1e9;          // m3 lót trùng
                        r.Form += form / 1e6;          // m2 ván khuôn được khử
                    }
                }
            return r;
        }
    }
}
