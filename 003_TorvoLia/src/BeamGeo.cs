using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Hình học một dầm cấp N: spans, cột (vẽ–nhịp–ngàm), hầm, chỉ thép 4 vùng (nhòm 1/4, mép
    /// vẽ tới hết thép), moc treo, thép đai dày ở gối.
    /// </summary>
    public class BeamGeo
    {
        public double[]  Spans;
        public double[]  Ax;
        public double[]  Hh;             // chiều cao từng nhịp
        public double    b, h, hs, bc, cL, cR, c, xs, xe;
        public Dictionary<string, double> P;
        public double KeoL, KeoR;
        public double DTop, DBot, CT;
        public bool   Edge;
        public double[] CL, CR;          // cột mỗi điểm gãy
        public double[] SL, SR;          // dấu sóng mỗi nhịp
        public double[] BN, BD;          // thép đáy mỗi nhịp (Nhất): số thanh × ∅
        public bool   PerSpanBot;
        public double BotNeo;            // thép neo full
        private double gv0;
        public double[] ZL, ZR;          // chiều dài vùng dày mỗi nhịp (−1: mặc định)
        private double Dmax, Dd;
        private bool   GdL, GdR;
        private double HgL, HgR;
        public List<double[]> Hd = new();   // mỗi event giảm cao = {aStart, aEnd, delta, slope}
        public BeamGeo(Dictionary<string, double> p, double[] spans)
        {
            P = p; Spans = spans.Length > 0 ? spans : new[] { 4000.0 };
            Ax = new double[Spans.Length + 1];
            for (int k = 0; k < Spans.Length; k++) Ax[k + 1] = Ax[k] + Spans[k];
            b = p["b"]; h = p["h"]; bc = p["bc"]; cL = p["cL"]; cR = p["cR"];
            c = Ctx.G("c");
            Hh = new double[Spans.Length];
            for (int i = 0; i < Hh.Length; i++) Hh[i] = p.TryGetValue("hh" + i, out var hi) && hi > 0 ? hi : h;
            CL = new double[Spans.Length + 1]; CR = new double[Spans.Length + 1];
            for (int k = 0; k <= Spans.Length; k++)
            {
                // Non-short-circuit & makes both TryGetValue calls run, so cl and cr are always
                // assigned; the pair is used only when both keys exist, else each side falls back
                // to half the column width.
                bool hasC = p.TryGetValue("cgl" + k, out var cl) & p.TryGetValue("cgr" + k, out var cr);
                CL[k] = hasC ? cl : bc / 2; CR[k] = hasC ? cr : bc / 2;
            }
            ZL = new double[Spans.Length]; ZR = new double[Spans.Length];
            for (int k = 0; k < Spans.Length; k++)
            { bool hz = p.TryGetValue("dzl" + k, out var zl) & p.TryGetValue("dzr" + k, out var zr); ZL[k] = hz ? zl : -1; ZR[k] = hz ? zr : -1; }
            SL = new double[Spans.Length]; SR = new double[Spans.Length]; BN = new double[Spans.Length]; BD = new double[Spans.Length];
            bool neo = false;
            for (int k = 0; k < Spans.Length; k++)
            {
                SL[k] = p.TryGetValue("dsl" + k, out var sl) && sl > 0 ? sl : p["s1"];
                SR[k] = p.TryGetValue("dsr" + k, out var sr) && sr > 0 ? sr : p["s1"];
                // Precedence reads as (bn-lookup & bd-lookup) && bn >= 1, so a per-span bottom
                // override needs both keys and at least one bar; otherwise the global nBot/dBot
                // apply.
                bool hb = p.TryGetValue("bn" + k, out var bn) & p.TryGetValue("bd" + k, out var bd) && bn >= 1;
                BN[k] = hb ? bn : p["nBot"]; BD[k] = hb ? bd : p["dBot"];
                neo |= hb;
            }
            BotNeo = p.TryGetValue("botNeo", out gv0) && gv0 > 0 ? gv0 : 0;
            PerSpanBot = neo || BotNeo > 0;
            // hs giới hạn bằng cao dầm nhỏ nhất − 50
            hs = Math.Min(p["hs"], Hh.Min() - 50);
            CT = BeamCalc.TopCover(p, hs, c);
            Dmax = Math.Max(p["dTop"], p["dBot"]); Dd = p["dd"];
            GdL = p.TryGetValue("gd0", out var gd) && gd > 0; HgL = GdL ? gd : 0;
            GdR = p.TryGetValue("gd" + Spans.Length, out gd) && gd > 0; HgR = GdR ? gd : 0;
            // xs is the left drawing limit: the cantilever length cL if it is longer than the half
            // column CL[0], otherwise the column face. xe does the same on the right.
            xs = cL > CL[0] ? -cL : -CL[0];
            xe = Ax[^1] + (cR > CR[Spans.Length] ? cR : CR[Spans.Length]);
            // An explicit _bien key decides; without it, edge status comes from vt == 2. Either
            // way it needs hs > 0.
            Edge = hs > 0 && (p.TryGetValue("_bien", out var vt) ? vt > 0 : p.TryGetValue("vt", out vt) && Math.Abs(vt - 2) < .1);
            // Tie lengths are ignored at a cantilever end.
            KeoL = !CantL && p.TryGetValue("keoL", out var kl) && kl > 0 ? kl : 0;
            KeoR = !CantR && p.TryGetValue("keoR", out var kr) && kr > 0 ? kr : 0;
            // sườn giảm cao — khai N event {aStart,aEnd,delta,slope}
            if (p.TryGetValue("hdN", out var hdN))
                for (int k = 0; k < (int)hdN; k++)
                {
                    if (!(p.TryGetValue($"hd{k}a", out var a) && p.TryGetValue($"hd{k}b", out var bb) && p.TryGetValue($"hd{k}z", out var z) && z > 0)) continue;
                    if (!p.TryGetValue($"hd{k}l", out var sl) || sl <= 0)
                        sl = Math.Ceiling(Math.Max(1, Ctx.G("uonHdD")) * z / 10) * 10;
                    a = Math.Max(a, xs); bb = Math.Min(bb, xe);
                    // Events are clipped to [xs, xe], and anything shorter than 50 after clipping
                    // is dropped.
                    if (bb - a < 50) continue;
                    Hd.Add(new[] { a, bb, z, sl });
                }
            Hd = Hd.OrderBy(s => s[0]).ToList(); // xếp theo a (N event, chồng chéo được)
            DTop = p["dTop"]; DBot = p["dBot"];
            Vb = BeamHanger.Of(p);
        }
        public List<BeamHanger> Vb = new();    // ngàm dầm→ngàm dầm N treo
        public bool HasHd => Hd.Count > 0;
        // ---- giảm sâu: độ lài tại x ——— profile CHUNG ±0.5 (để min/max giảm diêm là loại bỏ chính xác) ----
        public double Dz(double x) { double v = 0; foreach (var s in Hd) if (x >= s[0] - .5 && x <= s[1] + .5) v = Math.Max(v, s[2]); return v; }
        // ---- đỉnh dầm giảm dốc HAI BÊN sườn (mỗi bên một khéo riêng, event tại a→a−L, a→a+L) ----
        public double TopOff(double x) { double o = 0; foreach (double[] s in Hd)
            { double a = s[0], bb = s[1], dz = s[2], L = s[3], t = 0;
              // The flat part [a, bb] takes the full drop; outside it the top ramps linearly over
              // length L, e.g. dz=200, L=400, x=a−100 gives 200·300/400 = 150. Ramps are skipped
              // at the beam ends (a near xs, bb near xe), where the drop runs off the edge.
              if (x >= a - .5 && x <= bb + .5) t = dz; else if (a > xs + 1 && x < a && x > a - L) t = dz * (x - a + L) / L;
              else if (bb < xe - 1 && x > bb && x < bb + L) t = dz * (bb + L - x) / L; o = Math.Max(o, t); } return o; }
        public List<double> TopBreaks(double x1, double x2)
        { var b = new List<double>(); foreach (double[] s in Hd) { if (s[0] > xs + 1) { b.Add(s[0] - s[3]); b.Add(s[0]); } if (s[1] < xe - 1) { b.Add(s[1]); b.Add(s[1] + s[3]); } }
            return b.Where(x => x > x1 + .5 && x < x2 - .5).OrderBy(x => x).ToList(); }
        public List<double[]> TopPath(double x1, double x2, double z)
        { var path = new List<double[]> { new[] { x1, z - TopOff(x1) } };
            foreach (double x in TopBreaks(x1, x2)) path.Add(new[] { x, z - TopOff(x) });
            path.Add(new[] { x2, z - TopOff(x2) });
            // When the section starts or ends inside a ramp, the end vertex is flattened to its
            // neighbour's height, so the path begins or ends level instead of on the slope.
            if (InCrank(x1)) path[0][1] = path[1][1];   // mặt cắt BAN đầu nằm trong tay vít — giữ cao nguyên
            if (path.Count > 2 && InCrank(x2)) path[^1][1] = path[^2][1];
            return path; }
        // nằm trong tay vít? (trong đoạn dốc, cách hai đầu hơn 0.5)
        public bool InCrank(double x) => Hd.Any(s => (s[0] > xs + 1 && x > s[0] - s[3] + .5 && x < s[0] - .5) || (s[1] < xe - 1 && x > s[1] + .5 && x < s[1] + s[3] - .5));
        // Khúc vít: mỗi khéo = {x, L (ngang), dz (đứng)}
        public List<double[]> Kinks(double x1, double x2)
        { var ks = new List<double[]>();
            foreach (double[] s in Hd)
            {
                // Only ramps lying wholly within [x1, x2] are listed, with x measured from x1; a
                // left ramp goes down (+dz) and a right ramp comes back up (−dz).
                if (s[0] > xs + 1 && s[0] - s[3] >= x1 - .5 && s[0] <= x2 + .5) ks.Add(new[] { s[0] - s[3] - x1, s[3], s[2] });
                if (s[1] < xe - 1 && s[1] >= x1 - .5 && s[1] + s[3] <= x2 + .5) ks.Add(new[] { s[1] - x1, s[3], -s[2] }); } // cao nguyên ĐI XUỐNG ở bên phải
            return ks.OrderBy(k => k[0]).ToList(); }
        /// <summary>
        /// This is the extra bar length each kink adds over its horizontal run, e.g. L=400, dz=300
        /// adds 500 − 400 = 100.
        /// </summary>
        public double KinkExtra(double x1, double x2) => Kinks(x1, x2).Sum(k => Math.Sqrt(k[1] * k[1] + k[2] * k[2]) - k[1]);
        // chiều cao trong tại hai đầu dầm (trừ giảm cao tại mép)
        public double InHL => InH(0) - Dz(xs);
        public double InHR => InH(N - 1) - Dz(xe);
        // thép treo: thanh trên → chéo xuống thanh dưới → chéo lên thanh trên
        public double VbZt(BeamHanger q) => Ht - Dz(q.X) - CT - Dd - DTop - q.D / 2;       // tâm thanh trên (lớp 1, dọc theo mặt dầm cao)
        public double VbZb(BeamHanger q) { int s = SpanAt(q.X); return Bot(s) + c + Dd + BD[s] + q.D / 2; } // tâm thanh dưới (lớp 1, phẳng nhịp đáy)
        /// <summary>
        /// Without an input offset, the diagonal runs at 60°: rise 520 gives 520/tan60° ≈ 300.2,
        /// rounded to 300.
        /// </summary>
        public double VbDx(BeamHanger q) => q.Dx > 0 ? q.Dx : Math.Round((VbZt(q) - VbZb(q)) / Math.Tan(Math.PI / 3) / 10) * 10; // lệch X theo góc 60° khi không nhập
        /// <summary>
        /// The default anchor leg is vbNeoD diameters (at least 1), rounded up to 10.
        /// </summary>
        public double VbLeg(BeamHanger q) => q.Leg > 0 ? q.Leg : Math.Ceiling(Math.Max(1, Ctx.G("vbNeoD")) * q.D / 10) * 10;
        /// <summary>Polyline: móc trái → chéo xuống → thanh dưới → chéo lên → móc phải.</summary>
        public List<double[]> VbPath(BeamHanger q)
        { double zt = VbZt(q), zb = VbZb(q), dx = VbDx(q), lg = VbLeg(q);
          double L = q.X - q.W / 2, R = q.X + q.W / 2;
          return new List<double[]> { new[] { L - dx - lg, zt }, new[] { L - dx, zt }, new[] { L, zb }, new[] { R, zb }, new[] { R + dx, zt }, new[] { R + dx + lg, zt } }; }
        public double InH(int i) => Hi(i) - c - CT - 2 * Dd;
        /// <summary>
        /// x at or beyond the last axis maps to the last span, and x left of zero maps to span 0.
        /// </summary>
        public int SpanAt(double x) { for (int s = 0; s < N; s++) if (x < Ax[s + 1]) return s; return N - 1; }
        public int N => Spans.Length;
        /// <summary>
        /// The index is clamped so callers may pass −1 or N without going out of range.
        /// </summary>
        public double Hi(int i) => Hh[Math.Max(0, Math.Min(Hh.Length - 1, i))];
        // cao lớn nhất; đáy nhịp i = Ht − Hi(i)
        public double Ht => Hh.Max();
        public double Bot(int i) => Ht - Hi(i);
        public bool SameH => Hh.All(v => Math.Abs(v - Hh[0]) < 1);
        // bề rộng cột mỗi điểm gãy
        public double ColW(int k) => CL[k] + CR[k];
        // nhịp thông thủy i (giữa hai mép cột)
        public double Ln(int i) => FaceR(i) - FaceL(i);
        public double FaceL(int i) => Ax[i] + CR[i];
        public double FaceR(int i) => Ax[i + 1] - CL[i + 1];
        // vùng dày: 1/4 mỗi bên — có ZL/ZR riêng (≥0) thì dùng, không vượt nhịp
        public double ZoneL(int i) => ZL[i] >= 0 ? Math.Min(ZL[i], Ln(i)) : Ln(i) / 4;
        public double ZoneR(int i) => ZR[i] >= 0 ? Math.Min(ZR[i], Ln(i)) : Ln(i) / 4;
        public bool CantL => cL > CL[0];
        // ---- giới hạn chân thép và móc ----
        public double LegCap(bool left) => (left ? GdL : GdR) ? (left ? HgL : HgR) - c - CT - 2 * Dd : 1e9;
        public double MocCapEnd(bool left, double d, double ins = 0)
            => MocOn ? Math.Max(0, Math.Floor(((left ? InHL : InHR) - d - ins) / 10 + 1e-9) * 10) : 1e9;
        public double MocCapIn(int i, double x, double d) => MocOn ? Math.Max(0, Math.Floor((InH(i) - Dz(x) - d) / 10 + 1e-9) * 10) : 1e9;
        static bool MocOn => Ctx.G("kcMocH") > 0 && !BeamCalc.MocOff;
        // vị trí hàng thép đầu dầm từ mép: công xôn c+đai, có gối c+đai+10, còn lại 60;
        // các hàng cách nhau ceil((Dmax+25)/10)·10
        public double EndIn(bool left, int slot)
        { double step = Math.Ceiling((Dmax + 25) / 10) * 10;
          bool cant = left ? CantL : CantR, bc = left ? GdL : GdR;
          return (cant ? c + Dd : bc ? c + Dd + 10 : 60) + slot * step; }
        public bool CantR => cR > CR[Spans.Length];
        public double Total => Ax[^1];
        // vùng dày (nhòm 1/4): mép..+Z hoặc −Z..mép, theo từng nhịp. Ngoài nhịp mọi gối = dày.
        public bool Dense(double x)
        {
            // Anything past the outer column faces, or on a column between spans, counts as dense;
            // the ±1 lets points on a zone edge count as dense.
            if (x < FaceL(0) || x > FaceR(N - 1)) return true;
            for (int k = 0; k < N; k++)
            {
                if (x < FaceL(k)) return true;
                if (x <= FaceR(k)) return x <= FaceL(k) + ZoneL(k) + 1 || x >= FaceR(k) - ZoneR(k) - 1;
            }
            return true; // giữa 2 nhịp (cột)
        }
    }

    /// <summary>
    /// Thép phụ: N thanh ∅D trên hoặc dưới, trong đoạn [A, B], 1 hoặc 2 lớp.
    /// </summary>
    public class BeamExtra
    {
        public int I, N; public double D, A, B; public bool Top; public int Lay; // 1 lớp / 2 lớp sát nhau
        public string Key => "bs" + I;
        public static List<BeamExtra> Of(Dictionary<string, double> p)
        {
            var l = new List<BeamExtra>();
            if (!p.TryGetValue("bsN", out var n)) return l;
            for (int k = 0; k < (int)n; k++)
                if (p.TryGetValue($"bs{k}t", out var t) && p.TryGetValue($"bs{k}n", out var nn) && p.TryGetValue($"bs{k}d", out var d) && p.TryGetValue($"bs{k}a", out var a) && p.TryGetValue($"bs{k}b", out var bb))
                    l.Add(new BeamExtra { I = k, Top = t > .5, N = (int)Math.Round(nn), D = d, A = a, B = bb, Lay = p.TryGetValue($"bs{k}l", out var lay) && lay >= 1.5 ? 2 : 1 });
            return l;
        }
        public bool Covers(double x) => A - .5 <= x && x <= B + .5;
    }

    /// <summary>Ngàm dầm→ngàm dầm N treo (điểm treo tại X).</summary>
    public class BeamHanger
    {
        public int I, N; public double X, W, D, Leg, Dx;
        public static List<BeamHanger> Of(Dictionary<string, double> p)
        {
            var l = new List<BeamHanger>();
            if (!p.TryGetValue("vbN", out var n)) return l;
            for (int k = 0; k < (int)n; k++)
                if (p.TryGetValue($"vb{k}x", out var x) && p.TryGetValue($"vb{k}w", out var w) && p.TryGetValue($"vb{k}n", out var nn) && p.TryGetValue($"vb{k}d", out var d))
                    l.Add(new BeamHanger { I = k, X = x, W = w, N = (int)Math.Round(nn), D = d, Leg = p.TryGetValue($"vb{k}l", out var lg) ? lg : 0, Dx = p.TryGetValue($"vb{k}s", out var dx) ? dx : 0 });
            return l;
        }
    }
}
