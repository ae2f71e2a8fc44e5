using System;
using System.Collections.Generic;
using System.Linq;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Thiết kế thép theo TCVN 5574:2018 từ kết quả KcSolver: dầm (αm, ξ), cột chữ nhật
/// (lệch tâm, cốt đối xứng), cột tiết diện đặc biệt (thớ biến dạng), vách (lát cắt chân tầng) và
/// sàn (mô men ô bản theo tải ô sàn). Đơn vị vào kN, kN·m, m; thép ra mm².</summary>
public static class KcDesign
{
    public sealed class Mat
    {
        public string Concrete = "B20", Steel = "CB400V";
        public double Rb = 11.5, Rbt = 0.9, Rs = 350, Rsc = 350, Eb = 27500, Es = 200000, XiR = 0.533;
    }

    public sealed class Row
    {
        public string Kind, Label, Level = "", Sec = "", Gov = "", Note = "";
        public int Frame; public double B, H, AsTop, AsBot, Mneg, Mpos, Vmax, N, M2, M3;
    }

    public sealed class WallRow
    {
        public string Level = "", Label = "", Gov = "", BarV = "", BarH = "", BarB = "", ProvText = "", Note = "";
        public double L, T, N, V, M, Mo, AsV, AsH, Sig, LbReq, AsB; public bool Need; public bool? Ok;
    }

    public sealed class SlabRow
    {
        public string Level = "", Label = "", Kind = "", BarX = "", BarY = "", Note = "";
        public double Lx, Ly, T, Q, Mx, My, MxS, MyS, AsX, AsY, AsXS, AsYS; public bool? Ok;
    }

    /// <summary>Lát cắt chân vách một tầng: nội lực {N (nén +), V, M trong mặt vách} theo tổ hợp.</summary>
    public sealed class Cut
    {
        public int Id, Lv; public string Label = ""; internal KcSolver.Elem E;
        public double[] F(double[] comb)
        {
            var f = KcSolver.Forces(E, comb, 0);
            return new[] { -f[0], f[1], f[5] };
        }
    }

    static readonly (double B, double Rb)[] RbTab = { (10, 6), (15, 8.5), (20, 11.5), (25, 14.5), (30, 17), (35, 19.5), (40, 22), (45, 25), (50, 27.5), (55, 30), (60, 33) };

    /// <summary>Vật liệu của mô hình: Rb theo cấp B (nội suy bảng), Rbt, Rs theo mác thép (TorvoLia.Tcvn).</summary>
    public static Mat MatOf(KcAnalytic.Model m)
    {
        double b = Tcvn.ClassB(m.Mat);
        double rb = RbTab[0].Rb;
        for (int i = 0; i < RbTab.Length; i++)
        {
            if (b <= RbTab[i].B) { rb = i == 0 ? RbTab[0].Rb : RbTab[i - 1].Rb + (b - RbTab[i - 1].B) / (RbTab[i].B - RbTab[i - 1].B) * (RbTab[i].Rb - RbTab[i - 1].Rb); break; }
            rb = RbTab[i].Rb;
        }
        Tcvn.Steel(m.Rebar, out double rs, out _);
        var mat = new Mat { Concrete = m.Mat, Steel = m.Rebar, Rb = rb, Rbt = Tcvn.Rbt(m.Mat), Rs = rs, Rsc = Math.Min(rs, 400), Eb = m.E };
        mat.XiR = 0.8 / (1 + mat.Rs / (mat.Es * 0.0035));
        return mat;
    }

    /// <summary>Thép dầm chữ nhật chịu M (kN·m): αm = M/(Rb·b·h0²), ξ = 1 − √(1 − 2αm),
    /// As = ξ·Rb·b·h0/Rs, tối thiểu 0,1 % b·h0. Quá αR thì cần thép chịu nén (ghi chú).</summary>
    public static double BeamAs(Mat mat, double M, double b, double h, double a, out string note)
    {
        note = "";
        double bm = b * 1000, h0 = (h - a) * 1000, min = 0.001 * bm * h0;
        M = Math.Abs(M);
        if (M < 1e-9 || h0 <= 0) return min;
        double am = M * 1e6 / (mat.Rb * bm * h0 * h0), aR = mat.XiR * (1 - mat.XiR / 2);
        if (am > aR)
        {
            note = "αm " + am.ToString("0.000") + " > αR: cần thép chịu nén / tăng tiết diện";
            double asc = (M * 1e6 - aR * mat.Rb * bm * h0 * h0) / (mat.Rsc * (h0 - a * 1000));
            return Math.Max(min, (mat.XiR * mat.Rb * bm * h0 + mat.Rsc * asc) / mat.Rs);
        }
        double xi = 1 - Math.Sqrt(1 - 2 * am);
        return Math.Max(min, xi * mat.Rb * bm * h0 / mat.Rs);
    }

    static double Ea(double L, double h) => Math.Max(Math.Max(L / 600, h / 30), 0.01);

    /// <summary>Thép cột chữ nhật b×h (m) cốt đối xứng, tổng As hai phía (mm²) cho N (nén +, kN) và
    /// mô men hai phương: quy về một phương M = Mx + m0·(h/b)·My, e0 = max(M/N, ea), hệ số uốn dọc η.</summary>
    public static double ColumnAs(Mat mat, double N, double Mx, double My, double b, double h, double L, double a, out string note)
    {
        note = "";
        Mx = Math.Abs(Mx); My = Math.Abs(My);
        if (My / b > Mx / h) { (Mx, My) = (My, Mx); (b, h) = (h, b); }
        double M = Mx + 0.6 * h / b * My;
        double bm = b * 1000, hm = h * 1000, h0 = hm - a * 1000, za = h0 - a * 1000, Ab = bm * hm;
        double min = 2 * 0.001 * bm * h0;
        if (N <= 0)
        {
            // Kéo lệch tâm: thép hai phía chịu N và M.
            double t = (-N * 1000 / 2 + M * 1e6 / (za)) / mat.Rs;
            return Math.Max(min, 2 * t);
        }
        double l0 = 0.7 * L, e0 = Math.Max(M / N, Ea(L, h));
        double I = b * h * h * h / 12, D = 0.15 * mat.Eb * 1000 * I;
        double Ncr = Math.PI * Math.PI * D / (l0 * l0);
        double eta = l0 / h > 4 ? (N < Ncr ? 1 / (1 - N / Ncr) : 3) : 1;
        if (eta >= 3) note = "N gần lực tới hạn: tăng tiết diện";
        double e = eta * e0 * 1000 + (h0 - a * 1000) / 2;
        double Nn = N * 1000, x = Nn / (mat.Rb * bm), xR = mat.XiR * h0, As;
        if (x <= xR)
            As = (Nn * (e - h0 + x / 2)) / (mat.Rsc * za);
        else
        {
            // Lệch tâm bé: x = [ξR + (1 − ξR)/(1 + 50·ε0²)]·h0, ε0 = η·e0/h.
            double ep = eta * e0 / h;
            x = (mat.XiR + (1 - mat.XiR) / (1 + 50 * ep * ep)) * h0;
            As = (Nn * e - mat.Rb * bm * x * (h0 - x / 2)) / (mat.Rsc * za);
        }
        return Math.Max(min, 2 * Math.Max(0, As));
    }

    /// <summary>Thép cột tiết diện bất kỳ (0 chữ nhật, 1 tròn D = B, 2 chữ L nhánh t1/t2) theo thớ biến dạng:
    /// tổng As rải đều theo chu vi nhỏ nhất để (N, max(M hợp lực, N·ea)) nằm trong biểu đồ tương tác.</summary>
    public static double ColumnAsShape(Mat mat, double N, double Mx, double My, int shape, double B, double H, double t1, double t2, double L, double a, out string note)
    {
        note = "";
        // Lưới thớ bê tông (mm) và các điểm thép rải trên đường bao thép.
        var cells = new List<(double x, double y, double A)>();
        double n = 40, dx = B * 1000 / n, dy = H * 1000 / n;
        bool In(double x, double y) => shape switch
        {
            1 => x * x + y * y <= B * B * 1e6 / 4,
            2 => x >= -B * 500 && x <= B * 500 && y >= -H * 500 && y <= H * 500 && (x <= -B * 500 + t1 * 1000 || y <= -H * 500 + t2 * 1000),
            _ => Math.Abs(x) <= B * 500 && Math.Abs(y) <= H * 500,
        };
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
            {
                double x = -B * 500 + (i + 0.5) * dx, y = -H * 500 + (j + 0.5) * dy;
                if (In(x, y)) cells.Add((x, y, dx * dy));
            }
        double Ac = cells.Sum(c => c.A), cx = cells.Sum(c => c.x * c.A) / Ac, cy = cells.Sum(c => c.y * c.A) / Ac;
        cells = cells.Select(c => (c.x - cx, c.y - cy, c.A)).ToList();
        var bars = new List<(double x, double y)>();
        double am = a * 1000;
        if (shape == 1)
            for (int k = 0; k < 16; k++) { double t = 2 * Math.PI * k / 16, r = B * 500 - am; bars.Add((r * Math.Cos(t) - cx, r * Math.Sin(t) - cy)); }
        else
        {
            // Thép ở các thớ biên cách mép a: lấy các ô sát biên.
            foreach (var c in cells)
            {
                bool edge = !In(c.x + cx + am, c.y + cy) || !In(c.x + cx - am, c.y + cy) || !In(c.x + cx, c.y + cy + am) || !In(c.x + cx, c.y + cy - am);
                bool deep = In(c.x + cx + am * 0.5, c.y + cy) && In(c.x + cx - am * 0.5, c.y + cy) && In(c.x + cx, c.y + cy + am * 0.5) && In(c.x + cx, c.y + cy - am * 0.5);
                if (edge && deep) bars.Add((c.x, c.y));
            }
            if (bars.Count == 0) bars.Add((0, 0));
        }
        double hMin = shape == 1 ? B : Math.Min(B, H);
        double M = Math.Sqrt(Mx * Mx + My * My), ang = M > 0 ? Math.Atan2(My, Mx) : 0;
        double Md = Math.Max(M, Math.Abs(N) * Ea(L, hMin));
        double Nn = N * 1000, Mn = Md * 1e6;
        // Trục uốn theo hướng mô men: thớ xa nhất phía nén theo hướng (−sin, cos) của vectơ mô men.
        double ux = -Math.Sin(ang), uy = Math.Cos(ang);
        if (M == 0) { ux = 0; uy = 1; }
        double Capacity(double As)
        {
            // Với As cho trước: tìm độ sâu vùng nén để Σ lực = N, trả về mô men chịu được.
            double ab = As / bars.Count;
            var dc = cells.Select(c => c.x * ux + c.y * uy).ToList(); var ds = bars.Select(s => s.x * ux + s.y * uy).ToList();
            double top = dc.Max(), bot = dc.Min();
            (double n, double m) Res(double c)
            {
                double nn = 0, mm = 0, lim = top - c;
                for (int i = 0; i < cells.Count; i++) if (dc[i] >= lim) { nn += mat.Rb * cells[i].A; mm += mat.Rb * cells[i].A * dc[i]; }
                foreach (var d in ds)
                {
                    double eps = c > 0 ? 0.0035 * (d - lim) / c : -1, s = Math.Clamp(eps * mat.Es, -mat.Rs, mat.Rsc);
                    nn += s * ab; mm += s * ab * d;
                }
                return (nn, mm);
            }
            double lo = 1e-6, hi = (top - bot) * 20;
            if (Res(hi).n < Nn) return -1;
            if (Res(lo).n > Nn) return -1;
            for (int it = 0; it < 60; it++) { double mid = (lo + hi) / 2; if (Res(mid).n < Nn) lo = mid; else hi = mid; }
            return Res((lo + hi) / 2).m;
        }
        double min = 0.002 * Ac, aLo = min, aHi = Math.Max(min, 0.08 * Ac);
        if (Capacity(aLo) >= Mn) return aLo;
        if (!(Capacity(aHi) >= Mn)) { note = "vượt 8 % diện tích: tăng tiết diện"; return aHi; }
        for (int it = 0; it < 50; it++) { double mid = (aLo + aHi) / 2; if (Capacity(mid) >= Mn) aHi = mid; else aLo = mid; }
        return aHi;
    }

    static string LevelName(KcAnalytic.Model m, int lv) => lv >= 0 && lv < m.Levels.Count ? m.Levels[lv].Name ?? "" : "";

    /// <summary>Thiết kế mỗi đoạn dầm (thép trên/dưới theo bao M−/M+) và mỗi cột-tầng (As tổng)
    /// theo mọi tổ hợp của kết quả; Gov = tổ hợp quyết định.</summary>
    public static List<Row> Run(KcSolver.Result r, out Mat mat)
    {
        var m = r.M; mat = MatOf(m); var rows = new List<Row>(); var ma = mat;
        var combos = r.All.Skip(1).ToList();   // bỏ tổ hợp đặc trưng
        foreach (var g in r.Elems.Where(e => e.Frame >= 0 && (e.Kind == "B" || e.Kind == "C")).GroupBy(e => e.Frame))
        {
            var f = m.Frames[g.Key]; var s = m.FSecs[f.Sec]; var els = g.ToList();
            var row = new Row { Kind = f.Col ? "C" : "B", Frame = g.Key, Label = f.Label ?? "", Level = LevelName(m, f.Lv), Sec = f.Sec, B = s.B, H = s.H };
            double best = -1;
            foreach (var cb in combos)
                foreach (var e in els)
                {
                    if (!f.Col)
                    {
                        foreach (var x in KcSolver.Stations(e, 10))
                        {
                            var fo = KcSolver.Forces(e, cb.F, x); double mm = -fo[4];
                            if (-mm > row.Mneg) row.Mneg = -mm;
                            if (mm > row.Mpos) row.Mpos = mm;
                            row.Vmax = Math.Max(row.Vmax, Math.Abs(fo[2]));
                        }
                        double at = BeamAs(ma, row.Mneg, s.B, s.H, 0.05, out _), ab = BeamAs(ma, row.Mpos, s.B, s.H, 0.05, out _);
                        if (at + ab > best + 1e-9) { best = at + ab; row.Gov = cb.Name; }
                    }
                    else
                        foreach (var x in new[] { 0, e.L })
                        {
                            var fo = KcSolver.Forces(e, cb.F, x); double nn = -fo[0], m2 = Math.Abs(fo[4]), m3 = Math.Abs(fo[5]);
                            double L = e.L;
                            double a = s.Shape > 0 ? ColumnAsShape(ma, nn, m2, m3, s.Shape, s.B, s.H, s.T1, s.T2, L, 0.04, out _)
                                                   : ColumnAs(ma, nn, m3, m2, s.B, s.H, L, 0.04, out _);
                            row.N = Math.Max(row.N, nn); row.Vmax = Math.Max(row.Vmax, Math.Abs(fo[1]) + Math.Abs(fo[2]));
                            if (a > best + 1e-9) { best = a; row.Gov = cb.Name; row.M2 = m2; row.M3 = m3; row.AsTop = a; }
                        }
                }
            if (!f.Col)
            {
                row.AsTop = BeamAs(ma, row.Mneg, s.B, s.H, 0.05, out var n1);
                row.AsBot = BeamAs(ma, row.Mpos, s.B, s.H, 0.05, out var n2);
                row.M3 = Math.Max(row.Mneg, row.Mpos); row.Note = (n1 + " " + n2).Trim();
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Các lát cắt vách: mỗi tấm vách một lát ở chân (phần tử cột tương đương).</summary>
    public static List<Cut> WallCuts(KcSolver.Result r)
    {
        var cuts = new List<Cut>();
        foreach (var e in r.Elems.Where(e => e.Kind == "W" && e.Area >= 0))
            cuts.Add(new Cut { Id = cuts.Count, Lv = r.M.Areas[e.Area].Lv, Label = r.M.Areas[e.Area].Label ?? "", E = e });
        return cuts;
    }

    static string Bars(double asPerM, double d)
    {
        double a1 = Math.PI * d * d / 4, s = Math.Floor(Math.Min(200, a1 * 1000 / Math.Max(asPerM, 1e-9)) / 10) * 10;
        return "Φ" + d + "a" + Math.Max(100, s);
    }

    /// <summary>Thép vách theo lát cắt chân tầng: uốn trong mặt vách với N, ứng suất mép
    /// σ = N/A + M/W quyết định vùng biên; thép đứng/ngang tối thiểu 0,25 % mỗi mặt.
    /// par(Src) trả thông số cấu kiện đã vẽ (tb thép đứng, đk) để so.</summary>
    public static List<WallRow> WallDesign(KcSolver.Result r, Mat mat, Func<ulong, Dictionary<string, double>> par)
    {
        var rows = new List<WallRow>();
        foreach (var cut in WallCuts(r))
        {
            var a = r.M.Areas[cut.E.Area]; double L = cut.E.B, t = cut.E.H;
            var w = new WallRow { Level = LevelName(r.M, a.Lv), Label = cut.Label, L = L, T = t };
            double worst = -1;
            foreach (var cb in r.All.Skip(1))
            {
                var f = cut.F(cb.F); double sig = (f[0] / (L * t) + Math.Abs(f[2]) * 6 / (t * L * L)) / 1000;
                if (sig > worst) { worst = sig; w.Gov = cb.Name; w.N = f[0]; w.V = f[1]; w.M = Math.Abs(f[2]); w.Sig = sig; }
            }
            w.Mo = w.M + Math.Max(0, w.N) * Ea(cut.E.L, L);
            double face = 0.0025 * t * 1e6 / 2;   // mm²/m mỗi mặt
            w.AsV = face; w.AsH = face;
            w.Need = w.Sig > 0.2 * mat.Rb;
            double lb = w.Need ? Math.Max(0.15 * L, 1.5 * t) * 1000 : 0;
            w.LbReq = lb;
            if (w.Need)
            {
                double zb = L * 1000 - lb;
                double asb = (w.Mo * 1e6 / Math.Max(zb, 1) - w.N * 1000 / 2) / mat.Rs;
                w.AsB = Math.Max(0.01 * lb * t * 1000, asb);
            }
            w.BarV = Bars(w.AsV, 12); w.BarH = Bars(w.AsH, 10);
            w.BarB = w.Need ? Math.Ceiling(w.AsB / (Math.PI * 16 * 16 / 4)) + "Φ16" : "";
            var p = par?.Invoke(a.Src);
            if (p != null && p.TryGetValue("d", out double d) && p.TryGetValue("a", out double s) && s > 0)
            {
                double prov = Math.PI * d * d / 4 * 1000 / s;
                w.ProvText = "Φ" + d + "a" + s; w.Ok = prov >= w.AsV - 1e-6;
                if (w.Ok == false) w.Note = "thép đứng thiếu";
            }
            rows.Add(w);
        }
        return rows;
    }

    /// <summary>Thép sàn theo ô: ô bản kê bốn cạnh (ly/lx ≤ 2) mô men giữa nhịp và gối theo hệ số
    /// ô ngàm, ô bản dầm (ly/lx > 2) theo dải một phương ql²/24 và ql²/12; q = 1,1·bản thân + 1,2·(phụ tải + hoạt tải).</summary>
    public static List<SlabRow> SlabDesign(KcSolver.Result r, Mat mat, Func<ulong, Dictionary<string, double>> par)
    {
        var rows = new List<SlabRow>(); var m = r.M; var jo = m.Joints.ToDictionary(j => j.Id);
        foreach (var a in m.Areas.Where(a => !a.Wall && a.Js.Count >= 3 && a.Js.All(jo.ContainsKey)))
        {
            var ps = a.Js.Select(id => jo[id]).ToList();
            double ca = Math.Cos(a.Ang * Math.PI / 180), sa = Math.Sin(a.Ang * Math.PI / 180);
            var u = ps.Select(p => p.X * ca + p.Y * sa).ToList(); var v = ps.Select(p => -p.X * sa + p.Y * ca).ToList();
            double lx = u.Max() - u.Min(), ly = v.Max() - v.Min();
            bool swap = lx > ly; if (swap) (lx, ly) = (ly, lx);
            double t = m.ASecs.TryGetValue(a.Sec ?? "", out var sec) ? sec.T : 0.1;
            double q = 1.1 * 25 * t + 1.2 * (a.Sdl + a.Live);
            var row = new SlabRow { Level = LevelName(m, a.Lv), Label = a.Label ?? "", T = t, Lx = lx, Ly = ly, Q = q };
            double mx, my, mxs, mys;
            if (ly / lx > 2)
            {
                row.Kind = "bản dầm";
                mx = q * lx * lx / 24; mxs = q * lx * lx / 12; my = 0; mys = 0;
            }
            else
            {
                // Ô ngàm bốn cạnh: chia tải theo độ võng dải giữa (qx·lx⁴ = qy·ly⁴).
                row.Kind = "bản kê bốn cạnh";
                double r4 = Math.Pow(ly / lx, 4), qx = q * r4 / (1 + r4), qy = q - qx;
                mx = qx * lx * lx / 24; mxs = qx * lx * lx / 12; my = qy * ly * ly / 24; mys = qy * ly * ly / 12;
            }
            if (swap) { (mx, my) = (my, mx); (mxs, mys) = (mys, mxs); }
            row.Mx = mx; row.My = my; row.MxS = mxs; row.MyS = mys;
            double h = t, a0 = 0.02;
            row.AsX = BeamAs(mat, mx, 1, h, a0, out _); row.AsY = BeamAs(mat, my, 1, h, a0 + 0.01, out _);
            row.AsXS = BeamAs(mat, mxs, 1, h, a0, out _); row.AsYS = BeamAs(mat, mys, 1, h, a0 + 0.01, out _);
            row.BarX = Bars(Math.Max(row.AsX, row.AsXS), 8); row.BarY = Bars(Math.Max(row.AsY, row.AsYS), 8);
            var p = par?.Invoke(a.Src);
            if (p != null && p.TryGetValue("d", out double d) && p.TryGetValue("a", out double s) && s > 0)
            {
                double prov = Math.PI * d * d / 4 * 1000 / s;
                row.Ok = prov >= Math.Max(Math.Max(row.AsX, row.AsXS), Math.Max(row.AsY, row.AsYS)) - 1e-6;
                if (row.Ok == false) row.Note = "thép sàn thiếu";
            }
            rows.Add(row);
        }
        return rows;
    }
}
