using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>TKMONG: phản lực chân cột từ PTKC, thiết kế móng đơn và đài cọc theo loại, thuyết minh.</summary>
public static partial class KcFootDesign
{
    /// <summary>R: sức chịu tải tính toán của nền (kPa); Pc: của một cọc (kN); Redo: thiết kế lại cả móng đang đạt (cho phép giảm).</summary>
    public sealed class Opts { public double R = 200, Pc; public bool Redo; }

    /// <summary>Kết quả một loại móng: thông số cũ / mới, phản lực tiêu chuẩn và tính toán, áp lực đáy hoặc lực cọc.</summary>
    public sealed class FootRes
    {
        public string Id, Name, Kind, Note = "";
        public int Cols, Piles, Piles0;
        public Dictionary<string, double> Old, New;
        public List<Load> Service = new(), Ultimate = new();
        public List<string> Why = new();
        public double PTb, PMax, PMin, Rbt, AsX, AsY, Df, Bc, Hc, Ntc;
    }

    public sealed class Plan
    {
        public string Error;
        public List<FootRes> Types = new();
        public List<string> Fail = new();
        public int Matched, Columns, Footings;
        public double Vol0, Vol;
        /// <summary>Thông số mới của các loại có khác thông số cũ.</summary>
        public Dictionary<string, Dictionary<string, double>> Changes() => Types
            .Where(t => t.New.Any(kv => !t.Old.TryGetValue(kv.Key, out var o) || Math.Abs(o - kv.Value) > 1e-9))
            .ToDictionary(t => t.Id, t => new Dictionary<string, double>(t.New));
    }

    /// <summary>Phản lực chân cột từ phân tích PTKC gom theo móng đơn / đài cọc chứa chân cột, rồi thiết kế từng loại.</summary>
    public static Plan Run(ACadSharp.CadDocument doc, KcSolver.Lateral lat, Opts o)
    {
        var plan = new Plan();
        var model = KcAnalytic.Build(doc);
        var r = KcSolver.Analyze(model, null, lat);
        if (r.Error != null) { plan.Error = "phân tích lỗi: " + r.Error; return plan; }
        var mat = KcDesign.MatOf(model);
        var feet = KcMembers.All(doc, KcMembers.ProjectOf(doc)).Where(k => k.It != null && (k.It.Type == "don" || k.It.Type == "coc" || k.It.Type == "bang")).ToList();
        plan.Footings = feet.Count;
        if (feet.Count == 0) { plan.Error = "bản vẽ chưa có móng đơn / băng / đài cọc."; return plan; }
        var byType = new Dictionary<string, FootRes>();
        // A strip carries all its columns at once: per strip and combination, one resultant about the strip's centre.
        var strips = new Dictionary<KcMembers.Inst, Dictionary<string, Load>>();
        var stripCols = new Dictionary<KcMembers.Inst, List<double>>();
        foreach (var e in r.Elems.Where(e => e.Kind == "C" && (r.Nodes[e.Ni].Fixed || r.Nodes[e.Nj].Fixed)))
        {
            plan.Columns++;
            bool atI = r.Nodes[e.Ni].Fixed;
            var nd = r.Nodes[atI ? e.Ni : e.Nj];
            double px = nd.X * 1000, py = nd.Y * 1000;
            // The footing whose plan outline holds the column foot, in the footing's own axes.
            var k = feet.FirstOrDefault(f =>
            {
                double dx = px - f.X, dy = py - f.Y, u = dx * f.Ux + dy * f.Uy, v = -dx * f.Uy + dy * f.Ux;
                return Math.Abs(u) <= (f.It.Type == "bang" ? f.L : f.It.P["A"]) / 2 + 1e-6 && Math.Abs(v) <= f.It.P["B"] / 2 + 1e-6;
            });
            if (k == null) continue;
            plan.Matched++;
            if (!byType.TryGetValue(k.It.Id, out var t))
                byType[k.It.Id] = t = new FootRes { Id = k.It.Id, Name = k.It.Name, Kind = k.It.Type, Old = new Dictionary<string, double>(k.It.P),
                    Df = Math.Max(0, k.It.P["cotDat"] - k.It.P["cotDay"]), Bc = k.It.P.GetValueOrDefault("bc"), Hc = k.It.P.GetValueOrDefault("hc"), Rbt = mat.Rbt };
            t.Cols++;
            foreach (var c in r.All)
            {
                // End forces at the foot: N is tension-positive in the member, so the foot carries −N.
                var f = KcSolver.Forces(e, c.F, atI ? 0 : e.L);
                var l = new Load { Name = c.Name, N = -f[0], Mx = f[4], My = f[5], Qx = f[2], Qy = f[1] };
                if (k.It.Type != "bang") { (c.Name == "TC" ? t.Service : t.Ultimate).Add(l); continue; }
                double uc = (px - k.X) * k.Ux + (py - k.Y) * k.Uy;
                if (!strips.TryGetValue(k, out var sl)) strips[k] = sl = new();
                if (!sl.TryGetValue(c.Name, out var sum)) sl[c.Name] = sum = new Load { Name = c.Name };
                sum.N += l.N; sum.Mx += l.Mx + l.N * uc / 1000; sum.My += l.My; sum.Qx += l.Qx; sum.Qy += l.Qy;
            }
            if (k.It.Type == "bang") { if (!stripCols.TryGetValue(k, out var us)) stripCols[k] = us = new(); us.Add((px - k.X) * k.Ux + (py - k.Y) * k.Uy); }
        }
        foreach (var (k, sl) in strips)
        {
            var t = byType[k.It.Id];
            foreach (var l in sl.Values) (l.Name == "TC" ? t.Service : t.Ultimate).Add(l);
            // Strip length and the longest span between columns or overhang past the end columns, mm.
            var us = stripCols[k].OrderBy(u => u).ToList();
            double span = us.Zip(us.Skip(1), (a, b) => b - a).DefaultIfEmpty().Max(), over = k.L / 2 - Math.Max(-us[0], us[^1]);
            t.Bc = t.Bc > 0 ? Math.Min(t.Bc, k.L) : k.L; t.Hc = Math.Max(t.Hc, Math.Max(span, 2 * over));
        }
        foreach (var t in byType.Values)
        {
            t.New = new Dictionary<string, double>();
            if (t.Kind == "coc") Cap(t, o); else if (t.Kind == "bang") Strip(t, o, mat.Rs); else Pad(t, o, mat.Rs);
            foreach (var key in t.New.Keys.ToList()) if (t.Old.TryGetValue(key, out var ov) && Math.Abs(ov - t.New[key]) > 1e-9) t.Why.Add(key + " " + ov + " → " + t.New[key]);
            if (t.Note.Length > 0) plan.Fail.Add(t.Name + ": " + t.Note);
            plan.Types.Add(t);
        }
        foreach (var k in feet.Where(k => k.It.Type == "don"))
        {
            plan.Vol0 += k.It.P["A"] * k.It.P["B"] * k.It.P["h"] / 1e9;
            var p = byType.TryGetValue(k.It.Id, out var t) ? t.New : k.It.P;
            plan.Vol += p["A"] * p["B"] * p["h"] / 1e9;
        }
        return plan;
    }

    /// <summary>Móng đơn: đáy nhỏ nhất (bước 100, giữ tỉ lệ cạnh 1…2, chìa ≥ 200 quanh cột) có p tb ≤ R, p max ≤ 1,2R, p min ≥ 0;
    /// chiều cao (bước 50) chống chọc thủng; thép hai phương theo mômen tại mép cột, bước 100…200.</summary>
    static void Pad(FootRes t, Opts o, double rs)
    {
        double A0 = t.Old["A"], B0 = t.Old["B"], k0 = Math.Max(1, Math.Min(2, Math.Max(A0, B0) / Math.Min(A0, B0)));
        bool aLong = A0 >= B0;
        bool Ok(double a, double b) => t.Service.All(l => { var p = Pressure(l, a, b, t.Df, 20); return p[0] <= o.R + 1e-6 && p[1] <= 1.2 * o.R + 1e-6 && p[2] >= -1e-6; });
        double A = A0, B = B0;
        if (o.Redo || !Ok(A0, B0))
        {
            double g = Math.Ceiling((Math.Min(t.Bc, t.Hc) + 400) / 100 - 1e-9) * 100;
            for (; g < 20000; g += 100)
            {
                double big = Math.Ceiling(g * k0 / 100 - 1e-9) * 100;
                A = aLong ? big : g; B = aLong ? g : big;
                if (A >= t.Bc + 400 - 1e-9 && B >= t.Hc + 400 - 1e-9 && Ok(A, B)) break;
            }
            if (g >= 20000) t.Note = "không đạt áp lực nền R " + o.R + " kPa";
        }
        bool Punch(double h) => t.Ultimate.All(l =>
        {
            double h0 = h - 50, q = l.N / (A * B) * 1e6;
            return l.N - q * Math.Min(A, t.Bc + 2 * h0) * Math.Min(B, t.Hc + 2 * h0) / 1e6 <= t.Rbt * 2 * (t.Bc + t.Hc + 2 * h0) * h0 / 1000 + 1e-6;
        });
        double H = o.Redo ? 300 : t.Old["h"];
        while (!Punch(H) && H < 3000) H += 50;
        var ps = t.Service.Select(l => Pressure(l, A, B, t.Df, 20)).ToList();
        t.PTb = ps.Select(p => p[0]).DefaultIfEmpty().Max(); t.PMax = ps.Select(p => p[1]).DefaultIfEmpty().Max(); t.PMin = ps.Select(p => p[2]).DefaultIfEmpty().Min();
        t.Ntc = t.Service.Select(l => l.N).DefaultIfEmpty().Max();
        double qu = t.Ultimate.Select(l => Pressure(l, A, B, 0, 0)[1]).DefaultIfEmpty().Max(), h0s = H - 50;
        // Cantilever moments at the column faces, kN·m; As = M / (0.9 Rs h0).
        t.AsX = qu * B / 1000 * Math.Pow((A - t.Bc) / 2000, 2) / 2 * 1e6 / (0.9 * rs * h0s);
        t.AsY = qu * A / 1000 * Math.Pow((B - t.Hc) / 2000, 2) / 2 * 1e6 / (0.9 * rs * h0s);
        var (d1, s1) = Mesh(t.AsX, B); var (d2, s2) = Mesh(t.AsY, A);
        t.New = new Dictionary<string, double> { ["A"] = A, ["B"] = B, ["h"] = H, ["d1"] = d1, ["s1"] = s1, ["d2"] = d2, ["s2"] = s2 };
    }

    /// <summary>Móng băng (chiều dài ở Bc, nhịp lớn nhất giữa cột hoặc hai lần đoạn chìa ở Hc): bề rộng B nhỏ nhất (bước 100,
    /// ≥ max(600, bs + 400)) đạt áp lực nền; bản cánh h2 (bước 50) chịu cắt tại mép sườn 0,5·Rbt·h0 và thép ngang theo mômen
    /// công xôn; thép sườn dưới theo mômen dầm liên tục q·l²/10 trên nhịp lớn nhất.</summary>
    static void Strip(FootRes t, Opts o, double rs)
    {
        double L = t.Bc, bs = t.Old["bs"], Hr = t.Old["H"], B = t.Old["B"], bMin = Math.Max(600, bs + 400);
        bool Ok(double b) => t.Service.All(l => { var p = Pressure(l, L, b, t.Df, 20); return p[0] <= o.R + 1e-6 && p[1] <= 1.2 * o.R + 1e-6 && p[2] >= -1e-6; });
        if (o.Redo || !Ok(B))
        {
            B = Math.Ceiling(bMin / 100 - 1e-9) * 100;
            while (!Ok(B) && B < 10000) B += 100;
            if (!Ok(B)) t.Note = "không đạt áp lực nền R " + o.R + " kPa";
        }
        double qu = t.Ultimate.Select(l => Pressure(l, L, B, 0, 0)[1]).DefaultIfEmpty().Max(), tra = Math.Max(0, (B - Math.Max(bs, 300)) / 2) / 1000;
        double h2 = o.Redo ? 250 : t.Old["h2"];
        while (qu * tra > 0.5 * t.Rbt * (h2 - 50) + 1e-6 && h2 < Hr) h2 += 50;
        t.AsX = qu * tra * tra / 2 * 1e6 / (0.9 * rs * (h2 - 50));
        double d1 = 25, s1 = 100;
        foreach (var d in new double[] { 10, 12, 14, 16, 18, 20, 22, 25 })
        {
            double s = Math.Floor(Math.Min(200, Math.PI * d * d / 4 * 1000 / Math.Max(t.AsX, 1e-9)) / 10) * 10;
            if (s >= 100) { d1 = d; s1 = s; break; }
        }
        double qLin = t.Ultimate.Select(l => l.N).DefaultIfEmpty().Max() / (L / 1000), lm = t.Hc / 1000;
        t.AsY = qLin * lm * lm / 10 * 1e6 / (0.9 * rs * (Hr - 50));
        double d3 = 25, n3 = Math.Max(2, Math.Ceiling(t.AsY / (Math.PI * 25 * 25 / 4) - 1e-9));
        foreach (var d in new double[] { 16, 18, 20, 22, 25 })
        {
            double n = Math.Max(2, Math.Ceiling(t.AsY / (Math.PI * d * d / 4) - 1e-9));
            if (n <= 6) { d3 = d; n3 = n; break; }
        }
        var ps = t.Service.Select(l => Pressure(l, L, B, t.Df, 20)).ToList();
        t.PTb = ps.Select(p => p[0]).DefaultIfEmpty().Max(); t.PMax = ps.Select(p => p[1]).DefaultIfEmpty().Max(); t.PMin = ps.Select(p => p[2]).DefaultIfEmpty().Min();
        t.Ntc = t.Service.Select(l => l.N).DefaultIfEmpty().Max();
        t.New = new Dictionary<string, double> { ["B"] = B, ["h2"] = h2, ["bs"] = bs, ["H"] = Hr, ["d1"] = d1, ["s1"] = s1, ["n3"] = n3, ["d3"] = d3 };
    }

    /// <summary>Lưới thép đáy đủ As trên bề rộng <paramref name="w"/> (lớp bảo vệ 50 hai đầu): Ø nhỏ nhất với bước lớn nhất 100…200 (bội 10).</summary>
    static (double d, double s) Mesh(double As, double w)
    {
        foreach (var d in new double[] { 12, 14, 16, 18, 20, 22, 25 })
            for (double s = 200; s >= 100; s -= 10)
                if ((Math.Floor((w - 100) / s + 1e-9) + 1) * Math.PI * d * d / 4 >= As - 1e-6) return (d, s);
        return (25, 100);
    }

    /// <summary>Đài cọc: lưới cọc ít cọc nhất (giữ bước cọc, mép đài cũ) có P max ≤ Pc, P min ≥ 0 dưới mọi tổ hợp tính toán
    /// (trọng lượng đài + đất 22 kN/m³); chiều cao (bước 50) chống chọc thủng.</summary>
    static void Cap(FootRes t, Opts o)
    {
        var p = new Dictionary<string, double>(t.Old);
        double ex = p["ex"], ey = p["ey"], mx = (p["A"] - (p["nx"] - 1) * p["sx"]) / 2, my = (p["B"] - (p["ny"] - 1) * p["sy"]) / 2;
        t.Piles0 = Calc.PilePos(p).Count;
        double[] Forces(Dictionary<string, double> q)
        {
            var pts = Calc.PilePos(q);
            double w = 22 * q["A"] / 1000 * q["B"] / 1000 * t.Df;
            return new[] { t.Ultimate.Select(l => PileForces(l, pts, ex, ey, w)[0]).DefaultIfEmpty().Max(), t.Ultimate.Select(l => PileForces(l, pts, ex, ey, w)[1]).DefaultIfEmpty().Min() };
        }
        bool Ok(Dictionary<string, double> q) { var f = Forces(q); return f[0] <= o.Pc + 1e-6 && f[1] >= -1e-6; }
        if (o.Redo || !Ok(p))
        {
            var grids = Enumerable.Range(1, 8).SelectMany(nx => Enumerable.Range(1, 8).Select(ny => (nx, ny)))
                .Where(g => o.Redo || g.nx * g.ny > t.Piles0).OrderBy(g => g.nx * g.ny).ThenBy(g => Math.Abs(g.nx - g.ny));
            bool found = false;
            foreach (var (nx, ny) in grids)
            {
                var q = new Dictionary<string, double>(p) { ["pat"] = 0, ["nx"] = nx, ["ny"] = ny, ["A"] = (nx - 1) * p["sx"] + 2 * mx, ["B"] = (ny - 1) * p["sy"] + 2 * my };
                if (Ok(q)) { p = q; found = true; break; }
            }
            if (!found) t.Note = "không đạt Pc " + o.Pc + " kN với lưới 8 × 8 cọc";
        }
        var pos = Calc.PilePos(p);
        double cover = Math.Max(50, p["aDay"]) + 10;
        bool Punch(double h) => t.Ultimate.All(l =>
        {
            double h0 = h - cover;
            int inside = pos.Count(q => Math.Abs(q[0] - ex) <= t.Bc / 2 + h0 + 1e-6 && Math.Abs(q[1] - ey) <= t.Hc / 2 + h0 + 1e-6);
            return l.N - inside * l.N / pos.Count <= t.Rbt * 2 * (t.Bc + t.Hc + 2 * h0) * h0 / 1000 + 1e-6;
        });
        double H = o.Redo ? 500 : p["H"];
        while (!Punch(H) && H < 4000) H += 50;
        var fr = Forces(p);
        t.PMax = fr[0]; t.PMin = fr[1]; t.Piles = pos.Count;
        t.Ntc = t.Service.Select(l => l.N).DefaultIfEmpty().Max();
        t.New = CapKeys.ToDictionary(k => k, k => k == "H" ? H : p[k]);
    }

    /// <summary>Thuyết minh TKMONG: mỗi loại một dòng (kích thước cũ → mới, áp lực / lực cọc), rồi các loại không đạt.</summary>
    public static List<string> Report(Plan p, Opts o, KcSolver.Lateral lat)
    {
        static string F(double v) => Math.Round(v).ToString("0", Calc.IC);
        var L = new List<string> { "THIẾT KẾ MÓNG — R = " + F(o.R) + " kPa" + (o.Pc > 0 ? ", Pc = " + F(o.Pc) + " kN" : "")
            + "; " + p.Matched + " / " + p.Columns + " chân cột trên " + p.Footings + " móng" };
        foreach (var t in p.Types)
            L.Add(t.Name + " (" + t.Cols + " cột, N tc " + F(t.Ntc) + " kN): "
                + string.Join(", ", t.New.Select(kv => kv.Key + " " + (t.Old.TryGetValue(kv.Key, out var v) && Math.Abs(v - kv.Value) > 1e-9 ? F(v) + " → " : "") + F(kv.Value)))
                + (t.Kind == "coc" ? "; P cọc max / min " + F(t.PMax) + " / " + F(t.PMin) + " kN" : "; p tb / max / min " + F(t.PTb) + " / " + F(t.PMax) + " / " + F(t.PMin) + " kPa")
                + (t.Note.Length > 0 ? " — " + t.Note : ""));
        if (p.Fail.Count > 0) L.Add("KHÔNG ĐẠT: " + string.Join(" | ", p.Fail));
        return L;
    }
}
