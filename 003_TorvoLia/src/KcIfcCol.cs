using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

/// <summary>
/// Cột IFC — tách theo từng tầng: mỗi tầng một khối bê tông; thép dọc và đai
/// gom vào tầng chứa điểm thấp nhất của thanh.
/// </summary>
public static class KcIfcCol
{
    static double[] P(double x, double y, double z) => new[] { x, y, z };

    // =================== LAYOUT CÁC HÀNG DỌC (vỏ/lõi) ===================

    static double[] In(ColShop.Pos q) => q.Face >= 0
        ? (q.Face == 0 ? (q.Row == 0 ? new[] { 0.0, -1.0 } : new[] { 0.0, 1.0 }) : new[] { -1.0, 0.0 })
        : new[] { 1.0, 0.0 };

    // [ThreadStatic]: Build() đặt rồi Vert() dùng trên cùng luồng — an toàn khi dựng song song.
    [System.ThreadStatic] static double CB, CH;
    /// <summary>
    /// The end leg (foot or top hook) runs along the longer side of the section, turned back
    /// towards the centre according to which side of 1 the coordinate lies.
    /// </summary>
    static double[] Leg(ColShop.Pos q, double b, double h) => b >= h ? new[] { q.X > 1 ? -1.0 : 1.0, 0.0 } : new[] { 0.0, q.Y > 1 ? -1.0 : 1.0 };

    /// <summary>ĐA TUYẾN (x,y,z tuyệt đối) của một hàng dọc: chân + đoạn uốn + đoạn thẳng + móc ở đầu trên.</summary>
    static double[][] Vert(ColShop.Pos q, double zb, double crank, double rest, double off, double foot, double top)
    {
        var iv = In(q); double ix = iv[0], iy = iv[1];
        var uv = Leg(q, CB, CH); double ux = uv[0], uy = uv[1];
        var b = new List<double[]>();
        double x = q.X, y = q.Y;
        if (foot > 0) b.Add(P(x + ux * foot, y + uy * foot, zb));
        // Cranking is only drawn when the shift exceeds 0.5; smaller offsets give a straight bar
        // of length crank + rest.
        if (crank > 0 && off > 0.5)
        {
            // thép uốn: dịch vào trong một đoạn off, lên crank, uốn 10·off về trục
            double x0 = x + ix * off, y0 = y + iy * off;
            // Length of the inclined crank leg: horizontal shift off and rise 10·off give
            // off·√(1+100); it is subtracted from rest so the bar keeps its total length, clamped
            // at 0.
            double lc = off * System.Math.Sqrt(101.0);
            b.Add(P(x0, y0, zb));                                                 // chân đã dịch vào trong
            b.Add(P(x0, y0, zb + crank));                                         // lên hết đoạn crank
            b.Add(P(x, y, zb + crank + 10.0 * off));                              // uốn về trục
            b.Add(P(x, y, zb + crank + 10.0 * off + System.Math.Max(0, rest - lc))); // lên theo trục
        }
        else
        {
            b.Add(P(x, y, zb));
            b.Add(P(x, y, zb + crank + rest));                                    // thẳng lên
        }
        // The top hook starts at the last point, at its height, so it stays horizontal.
        if (top > 0) { var last = b[b.Count - 1]; b.Add(P(last[0] + ux * top, last[1] + uy * top, last[2])); }
        return b.ToArray();
    }

    public class Seg
    {
        public double Z0, H;       // cao độ sàn dưới, chiều cao tầng
        public string Label;
        public KcElem E;           // = tầng (geometry + bars)
    }

    /// <summary>Xây cột thành danh sách tầng; mỗi tầng đã có mảnh BTC + cốt thép. IFC/Excel/chi tiết dùng chung.</summary>
    public static List<Seg> Build(System.Func<string, KcElem> mk, Dictionary<string, double> p, Res r, double b, double h)
    {
        // Must be set before Shop/Plain, since every Vert call reads CB and CH.
        CB = b;
        CH = h;
        return ColShop.On(p) ? Shop(mk, p, r, b, h) : Plain(mk, p, r, b, h);
    }

    // =================== BÊ TÔNG ===================

    /// <summary>Danh sách tầng: mỗi tầng một phần tử với khối bê tông b×h cao H.</summary>
    static List<Seg> Segs(System.Func<string, KcElem> mk, IEnumerable<System.Tuple<double, double, string>> zs, double b, double h)
    {
        var segs = new List<Seg>();
        foreach (var (z0, hc, name) in zs)
        {
            var e = mk(name);
            e.Body.Add(KcSolid.Box(-b / 2, -h / 2, b / 2, h / 2, 0, hc));
            segs.Add(new Seg { Z0 = z0, H = hc, Label = name, E = e });
        }
        return segs;
    }

    /// <summary>Gom đa tuyến (z tuyệt đối) vào tầng chứa điểm thấp nhất.</summary>
    static void Put(List<Seg> segs, Bar bar, string role, string where, double[][] line, Dictionary<string, KcBars> sets)
    {
        if (bar == null) return;                                   // không có thanh ⇒ không vẽ
        double zmin = line.Min(q => q[2]);
        int si = 0;
        // Picks the last storey whose floor is at or below the bar's lowest point, with 1 unit of
        // tolerance; a bar starting below the first storey (starter bars in the support beam)
        // falls into storey 0.
        for (int g = 0; g < segs.Count; g++) if (zmin >= segs[g].Z0 - 1.0) si = g;
        var s = segs[si];
        // Gom toàn bộ thép cùng loại vào 1 ĐỐI TƯỢNG theo tầng — KHÔNG vẽ mỗi mảnh riêng.
        var key = si + "|" + bar.Key + "|" + bar.Mk + "|" + where;
        if (!sets.TryGetValue(key, out var set))
        {
            set = new KcBars { Bar = bar, Role = role, Where = where };
            sets[key] = set;
            s.E.Bars.Add(set);
        }
        // Stored coordinates are relative to the storey floor, because the storey's concrete box
        // is also built from z = 0.
        set.Lines.Add(line.Select(q => P(q[0], q[1], q[2] - s.Z0)).ToArray());
    }

    // ---- cột mở sàn ----
    static List<Seg> Shop(System.Func<string, KcElem> mk, Dictionary<string, double> p, Res r, double b, double h)
    {
        var ss = ColShop.Storeys(p);
        if (ss.Count == 0) return new List<Seg>();
        var segs = Segs(mk, ss.Select(s => System.Tuple.Create(s.Z0, s.H, s.Name)), b, h);
        var sets = new Dictionary<string, KcBars>();
        var a = p["a"]; var dd = p["dd"]; var hd = p["hd"];
        // V is used for optional keys, which default to 0; "top" is read with p[...] and throws if
        // it is missing.
        int chan = (int)V(p, "chan"); bool top = p["top"] > 0;
        // When hdChan is not given or is ≤ 0, the support-beam depth falls back to hd; cTop is the
        // cover at the top of the beam.
        double hdChan = V(p, "hdChan") > 0 ? p["hdChan"] : hd, cTop = 70;

        var chans = new HashSet<int>();
        for (int k = 0; k < (int)V(p, "chN"); k++) chans.Add((int)V(p, "ch" + k));
        Bar Look(string k) => r.At.TryGetValue(k, out var b2) ? b2 : null;
        // Falls back to group 0 of the same storey and kind when that group has no bar of its own.
        Bar Main(int k, int g, int kind) => Look("c" + k + "g" + g + "t" + kind) ?? Look("c" + k + "g0t" + kind);

        void Ver(ColShop.St s, int si, bool last, bool cutBelow)
        {
            double zb = s.Z0;
            // For the first storey with chan == 2, the bars drop into the support beam: with
            // hdChan = 500 the bar foot is at −430.
            double transDz = cutBelow ? -(hdChan - cTop) : 0;      // hạ xuống trong dầm đỡ
            double offh = cutBelow ? 0 : s.Off;
            var qs = ColShop.Layout(p, s.D);
            foreach (var q in qs)
            {
                // Group 1 only takes the beam drop; other groups, when not cut below, are raised
                // by Lap + Gap.
                double extra = q.G == 1 ? transDz : (cutBelow ? transDz : s.Lap + s.Gap);
                bool chanPos = q.Face != 0 && chans.Contains(q.Row);
                Bar t;
                double[][] line;
                // Kinds 1 and above (top anchorage) only apply to the last storey when top is on;
                // shop-drawing rows take a kind from TopG.
                if (!last || !top) t = Main(si, q.G, 0);
                else if (chanPos) { var tq = TopG(p, q); t = Main(si, q.G, 1 + tq); }
                else t = Main(si, q.G, 1);
                if (t != null && t.Dims != null)
                {
                    var dm = t.Dims;
                    if (t.Type == "K" && dm.Length >= 2) line = Vert(q, zb + extra, dm[0], dm[1], offh, 0, 0);
                    else if (t.Type == "KL" && dm.Length >= 3) line = Vert(q, zb + extra, dm[0], dm[1], offh, 0, dm[2]);
                    else if (t.Type == "L" && dm.Length >= 2) line = Vert(q, zb + extra, 0, dm[0], 0, dm[1], 0);
                    else if (t.Type == "U" && dm.Length >= 3) line = Vert(q, zb + extra, 0, dm[1], 0, dm[0], dm[2]);
                    else line = Vert(q, zb + extra, 0, dm.Sum(), 0, 0, 0);
                    Put(segs, t, "MAIN", "thép dọc " + s.Name.ToLowerInvariant(), line, sets);
                }
            }

            // Thép ngang: đai (st) + đai móc (ct)
            var ah = Look("st") ?? r.Bars.FirstOrDefault(x => x.Key.StartsWith("st"));
            var ab = Look("ct") ?? r.Bars.FirstOrDefault(x => x.Key.StartsWith("ct"));
            if (ah != null && ah.Dims != null && ah.Dims.Length >= 2)
                foreach (var dt in ColShop.Ties(p, s))
                    Put(segs, ah, "LIGATURE", "đai " + s.Name.ToLowerInvariant(), KcIfc.HoopH(0, 0, s.Z0 + dt, ah.Dims[0], ah.Dims[1], ah.D, s.D), sets);
            if (ab != null && ab.Dims != null && ab.Dims.Length >= 1)
            {
                var gi = new List<int>();
                for (int k = 0; k < (int)V(p, "giN"); k++) gi.Add((int)V(p, "gi" + k));
                foreach (var dt in ColShop.CrossTies(p, s))
                    foreach (int side in gi)
                    {
                        var sp = qs.FirstOrDefault(x => x.Face < 0 && x.Row == side);
                        if (sp == null) continue;
                        // The tie centre is lowered by one bar diameter below the tie level.
                        double L = ab.Dims[0] / 2.0, zc = s.Z0 + dt - ab.D;
                        Put(segs, ab, "LIGATURE", "đai móc " + s.Name.ToLowerInvariant(), KcIfc.Tie(P(-L, sp.Y, zc), P(L, sp.Y, zc), P(0, 1, 0), ab.D, s.D), sets);
                    }
            }
        }

        var d1 = ss[0];
        if (chan == 1)   // nối thẳng: thép chờ trong dầm đỡ ghi vào tầng đầu
        {
            // Starter bars follow the layout of the previous diameter (DPrev) and are drawn from
            // the beam bottom upwards, so Put assigns them to storey 0.
            foreach (var q in ColShop.Layout(p, d1.DPrev))
            {
                var w = Look(q.G == 1 ? "w1" : "w2");
                if (w != null && w.Dims != null && w.Dims.Length >= 2)
                    Put(segs, w, "MAIN", "thép chờ trong dầm đỡ", Vert(q, -(hdChan - cTop), 0, w.Dims[0], 0, w.Dims[1], 0), sets);
            }
        }
        for (int k = 0; k < ss.Count; k++)
        {
            var s = ss[k]; bool last = k == ss.Count - 1;
            // Only the first storey is cut below, and only when chan == 2.
            bool cutBelow = chan == 2 && k == 0;
            Ver(s, k, last, cutBelow);
        }
        return segs;
    }

    static int TopG(Dictionary<string, double> p, ColShop.Pos q)
    {
        for (int k = 0; k < (int)V(p, "chN"); k++)
            if ((int)V(p, "ch" + k) == q.Row) return (int)V(p, (q.Face < 0 ? "nCL" : "nCR") + k, q.G);
        return q.G;
    }
    static double V(Dictionary<string, double> p, string k, double def = 0) => p.TryGetValue(k, out var v) ? v : def;

    // ---- cột dân dụng ----
    static List<Seg> Plain(System.Func<string, KcElem> mk, Dictionary<string, double> p, Res r, double b, double h)
    {
        var runs = BodyCalc.ColRuns(p);
        var zs = new List<System.Tuple<double, double, string>>();
        foreach (var run in runs)
            for (int k = 0; k < run.N; k++)
                zs.Add(System.Tuple.Create(run.Z0 + k * run.H, run.H, "tầng " + (run.From + k)));   // tên: số tầng liên tục qua các đợt
        var segs = Segs(mk, zs, b, h);
        var sets = new Dictionary<string, KcBars>();

        // Các hàng dọc theo ColShop.Layout (vị trí tuyệt đối)
        var a = p["a"]; var dM = p["dM"]; var dd = p["dd"];
        // The hook length is at least 75, otherwise 6 tie diameters: dd = 10 gives 75, dd = 16
        // gives 96.
        double hk = System.Math.Max(75, 6 * dd);
        var qs = ColShop.Layout(p, dM);
        // Thứ tự đường: phớt trái (Row 1) → mặt Row 0 theo X tăng → lõi theo Row
        // → mặt Row nH+1 theo X giảm → các hàng trái còn lại theo Row giảm
        var qO = new List<ColShop.Pos>();
        // nH is at least 2, so the opposite face row nH + 1 is at least 3.
        int nH = System.Math.Max(2, (int)p["nH"]);
        // First throws when Row 1 of face −1 is missing from the layout.
        qO.Add(qs.First(q => q.Face == -1 && q.Row == 1));                       // phớt trái
        qO.AddRange(qs.Where(q => q.Face == 0 && q.Row == 0).OrderBy(q => q.X)); // mặt Row 0
        qO.AddRange(qs.Where(q => q.Face == 1).OrderBy(q => q.Row));             // lõi
        qO.AddRange(qs.Where(q => q.Face == 0 && q.Row == nH + 1).OrderByDescending(q => q.X)); // mặt Row nH+1
        qO.AddRange(qs.Where(q => q.Face == -1 && q.Row > 1).OrderByDescending(q => q.Row));
        double baseLap = BodyCalc.Lap(dM);
        double stagger = Tcvn.Stagger ? Tcvn.StaggerShift(baseLap) : 0;   // 0 = tắt (mọi đường cùng cao độ nối)
        Bar ByKey(string k) => r.Bars.FirstOrDefault(x => x.Key == k);
        for (int ri = 0; ri < runs.Count; ri++)
        {
            var run = runs[ri];
            // The first run uses key "m", later runs use "m1", "m2", ….
            string kp = ri == 0 ? "m" : "m" + ri;                // thép dọc của đợt
            var m = ByKey(kp);
            var ms = ByKey(kp + "s");                            // thép dọc đợt trên cùng
            for (int k = 0; k < run.N; k++)
            {
                double zb = run.Z0 + k * run.H;
                for (int qi = 0; qi < qO.Count; qi++)
                {
                    var q = qO[qi];
                    bool odd = qi % 2 == 1;                      // đường LẺ nâng cao hơn đường chẵn bên cạnh
                    // Only odd lines of the top run use the "s" bar, when one exists.
                    Bar t = (run.Top && ms != null) && odd ? ms : m;
                    if (t == null || t.Dims == null) continue;
                    double extra = zb + (odd && Tcvn.Stagger ? stagger : 0);
                    double[][] line;
                    if (t.Type == "L" && t.Dims.Length >= 2)
                        line = Vert(q, extra, 0, t.Dims[1], 0, 0, t.Dims[0]);
                    else
                        line = Vert(q, extra, 0, t.Dims.Sum(), 0, 0, 0);
                    Put(segs, t, "MAIN", "thép dọc tầng " + (run.From + k), line, sets);
                }
                var st = ByKey("st");                                   // đai vỏ
                var lh = ByKey("lh");
                var lb = ByKey("lb");
                foreach (var dt in BodyCalc.ColTies(BodyCalc.ColP(p, run)))
                {
                    double tz = zb + dt;
                    if (st != null && st.Dims != null && st.Dims.Length >= 2) Put(segs, st, "LIGATURE", "đai", KcIfc.HoopH(0, 0, tz, st.Dims[0], st.Dims[1], st.D, dM), sets);
                    if (lh != null)                                     // đai móc mặt Row 0
                        foreach (var q in qs.Where(q => q.Face == 0 && q.Row == 0))
                            Put(segs, lh, "LIGATURE", "đai móc", KcIfc.Hooked(P(q.X, q.Y, tz - dd), P(q.X, -q.Y, tz - dd), P(1, 0, 0), hk, dd, dM), sets);
                    if (lb != null)                                     // đai móc ngang (lb): Row 2..nH-1
                        foreach (var q in qs.Where(q => q.Face < 0 && q.Row > 1 && q.Row < nH))
                            Put(segs, lb, "LIGATURE", "đai móc", KcIfc.Hooked(P(q.X, q.Y, tz - dd), P(-q.X, q.Y, tz - dd), P(0, 1, 0), hk, dd, dM), sets);
                }
            }
        }
        return segs;
    }
}
