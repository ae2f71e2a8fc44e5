using System.Globalization;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Ảnh phối cảnh mặt bằng / mặt cắt / mặt đứng dựng từ mô hình 3D: mặt bằng cắt ngang tầng ở CutH trên sàn,
/// mặt cắt bỏ phần trước đường cắt (X1,Y1)–(X2,Y2) nhìn theo (Vx,Vy), mặt đứng nhìn theo (Vx,Vy); chiếu song song
/// nhìn chếch từ trên, dò tia, đặt ảnh vào bản vẽ theo tỉ lệ mô hình. Thông số cất trong XData của ảnh để PCCN dựng lại.</summary>
public static class KtPersp3D
{
    public enum Kind { Plan, Section, Elev }

    public sealed class Spec
    {
        public Kind K;
        public int Level;
        public double CutH = 1400, H;
        public double X1, Y1, X2, Y2, Vx, Vy = 1;
        public bool HasLine;
        public string Title = "", Key = "";

        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        public override string ToString() => string.Join(";", "K=" + K, "L=" + Level.ToString(IC), "C=" + CutH.ToString("R", IC), "H=" + H.ToString("R", IC),
            "P=" + string.Join(",", new[] { X1, Y1, X2, Y2, Vx, Vy }.Select(v => v.ToString("R", IC))), "HL=" + (HasLine ? 1 : 0),
            "T=" + (Title ?? "").Replace(";", ","), "N=" + (Key ?? "").Replace(";", ","));

        /// <summary>Đọc lại chuỗi của ToString; null khi thiếu loại hoặc số hỏng.</summary>
        public static Spec Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var kv = new Dictionary<string, string>();
            foreach (var e in s.Split(';')) { int i = e.IndexOf('='); if (i > 0) kv[e[..i]] = e[(i + 1)..]; }
            if (!kv.TryGetValue("K", out var k) || !Enum.TryParse<Kind>(k, out var kind)) return null;
            var sp = new Spec { K = kind, Title = kv.GetValueOrDefault("T", ""), Key = kv.GetValueOrDefault("N", ""), HasLine = kv.GetValueOrDefault("HL") == "1" };
            try
            {
                sp.Level = int.Parse(kv.GetValueOrDefault("L", "0"), IC);
                sp.CutH = double.Parse(kv.GetValueOrDefault("C", "1400"), NumberStyles.Float, IC);
                sp.H = double.Parse(kv.GetValueOrDefault("H", "0"), NumberStyles.Float, IC);
                var p = kv.GetValueOrDefault("P", "0,0,0,0,0,1").Split(',').Select(v => double.Parse(v, NumberStyles.Float, IC)).ToArray();
                sp.X1 = p[0]; sp.Y1 = p[1]; sp.X2 = p[2]; sp.Y2 = p[3]; sp.Vx = p[4]; sp.Vy = p[5];
            }
            catch (Exception) { return null; }
            return sp;
        }
    }

    /// <summary>Dựng ảnh theo sp vào tệp file, đặt góc trên-trái ở (x, yTop); S tỉ lệ bản vẽ (cỡ chữ tên ảnh). Trả câu báo.</summary>
    public static string Make(CadEditor ed, Spec sp, string file, double x, double yTop, double S)
    {
        var doc = ed.Doc;
        var live = KtLive3D.Build(doc);
        var sts = Storeys.Get(KcCad.Load(doc)).Where(t => t.HasRegion).ToList();
        // mặt phẳng giữ lại: n·p <= w (mặt bằng: dưới cao độ cắt; mặt cắt: phía sau đường cắt)
        double[] n = null; double w = 0; int keepLevel = -1;
        double dx = 0, dy = 0;
        if (sp.K == Kind.Plan)
        {
            if (sp.Level < 0 || sp.Level >= sts.Count) return "PCMB: không có tầng " + (sp.Level + 1);
            keepLevel = live.Levels.FindIndex(l => l.Name == sts[sp.Level].Name);
            if (keepLevel < 0) return "PCMB: tầng " + sts[sp.Level].Name + " chưa có mô hình 3D";
            n = new[] { 0.0, 0, 1 }; w = live.Levels[keepLevel].Z0 + sp.CutH;
        }
        else
        {
            // đường vẽ trên mặt bằng của tầng chứa nó → toạ độ 3D
            var st = sts.FirstOrDefault(t => t.Contains((sp.X1 + sp.X2) / 2, (sp.Y1 + sp.Y2) / 2));
            var lv = st == null ? null : live.Levels.FirstOrDefault(l => l.Name == st.Name);
            if (lv != null) { dx = lv.Dx; dy = lv.Dy; }
            if (sp.K == Kind.Section) { n = new[] { -sp.Vx, -sp.Vy, 0 }; w = -(sp.Vx * (sp.X1 + dx) + sp.Vy * (sp.Y1 + dy)); }
        }
        var T = new List<double[]>(); var M = new List<int>(); var mats = new List<KtRayRender.Mat>(); var byRgb = new Dictionary<int, int>();
        foreach (var it in live.Model.Items)
        {
            if (!it.Face || it.P == null || it.Lamp != null || keepLevel >= 0 && it.Level != keepLevel) continue;
            int rgb = it.C.Red << 16 | it.C.Green << 8 | it.C.Blue;
            if (!byRgb.TryGetValue(rgb, out int m)) { mats.Add(new KtRayRender.Mat { Rgb = rgb }); byRgb[rgb] = m = mats.Count - 1; }
            for (int t = 0; t + 8 < it.P.Length; t += 9)
            {
                var tri = new List<double[]> { new double[] { it.P[t], it.P[t + 1], it.P[t + 2] }, new double[] { it.P[t + 3], it.P[t + 4], it.P[t + 5] }, new double[] { it.P[t + 6], it.P[t + 7], it.P[t + 8] } };
                var poly = n == null ? tri : Clip(tri, n, w);
                for (int k = 1; k + 1 < poly.Count; k++) { T.Add(poly[0].Concat(poly[k]).Concat(poly[k + 1]).ToArray()); M.Add(m); }
            }
        }
        if (T.Count == 0) return sp.Title + ": không có gì để dựng";
        // nhìn chếch từ trên: mặt bằng từ góc tây nam, mặt cắt / mặt đứng theo hướng nhìn
        double[] f = sp.K == Kind.Plan ? new[] { 1.0, 1, -1.6 } : new[] { sp.Vx, sp.Vy, -0.35 };
        double fl = Math.Sqrt(f.Sum(v => v * v)); f = f.Select(v => v / fl).ToArray();
        double rl = Math.Sqrt(f[0] * f[0] + f[1] * f[1]); double[] r = { f[1] / rl, -f[0] / rl, 0 };
        double[] u = { r[1] * f[2] - r[2] * f[1], r[2] * f[0] - r[0] * f[2], r[0] * f[1] - r[1] * f[0] };
        double r0 = double.MaxValue, r1 = double.MinValue, u0 = double.MaxValue, u1 = double.MinValue, d0 = double.MaxValue;
        foreach (var t in T)
            for (int k = 0; k < 9; k += 3)
            {
                double pr = t[k] * r[0] + t[k + 1] * r[1] + t[k + 2] * r[2], pu = t[k] * u[0] + t[k + 1] * u[1] + t[k + 2] * u[2], pd = t[k] * f[0] + t[k + 1] * f[1] + t[k + 2] * f[2];
                r0 = Math.Min(r0, pr); r1 = Math.Max(r1, pr); u0 = Math.Min(u0, pu); u1 = Math.Max(u1, pu); d0 = Math.Min(d0, pd);
            }
        double margin = 0.04 * Math.Max(r1 - r0, u1 - u0), wm = r1 - r0 + 2 * margin, hm = u1 - u0 + 2 * margin;
        int H = sp.H > 0 ? (int)Math.Min(2400, sp.H) : 900, W = Math.Max(8, (int)Math.Round(H * wm / hm));
        double cr = (r0 + r1) / 2, cu = (u0 + u1) / 2, back = d0 - 1000;
        var cam = new KtRayRender.Cam
        {
            W = W, H = H, F = f, R = r, U = u, OrthoK = H / hm,
            E = new[] { r[0] * cr + u[0] * cu + f[0] * back, r[1] * cr + u[1] * cu + f[1] * back, r[2] * cr + u[2] * cu + f[2] * back },
        };
        double zMin = T.Min(t => Math.Min(t[2], Math.Min(t[5], t[8])));
        string msg = KtRayRender.Render(T, mats, M, cam, KtSun.Vec(Gfx3D.SunAz, Gfx3D.SunAlt), zMin, null, new KtRayRender.Opts { Spp = 2, Lamps = false }, file, out _);
        // ảnh giữ tỉ lệ mô hình: một điểm ảnh = hm / H mm
        PlaceImage(ed, file, W, H, x, yTop - hm, hm / H, KtPerspAuto.App, KtPerspAuto.Chunks("PCMB", sp.ToString()), sp.Title, S);
        return sp.Title + " → " + file + " (" + msg + ")";
    }

    /// <summary>Giữ phần đa giác có n·p &lt;= w (Sutherland–Hodgman).</summary>
    static List<double[]> Clip(List<double[]> poly, double[] n, double w)
    {
        var o = new List<double[]>();
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % poly.Count];
            double da = a[0] * n[0] + a[1] * n[1] + a[2] * n[2] - w, db = b[0] * n[0] + b[1] * n[1] + b[2] * n[2] - w;
            if (da <= 0) o.Add(a);
            if (da < 0 != db < 0 && da != db) { double s = da / (da - db); o.Add(new[] { a[0] + (b[0] - a[0]) * s, a[1] + (b[1] - a[1]) * s, a[2] + (b[2] - a[2]) * s }); }
        }
        return o;
    }

    /// <summary>Đặt (hoặc cập nhật ảnh cũ cùng tệp) ảnh w×h điểm ảnh, góc dưới-trái (x, y), mỗi điểm ảnh px đơn vị bản vẽ,
    /// XData app = data, tên ảnh bên dưới (chữ cao 3.5·S).</summary>
    internal static RasterImage PlaceImage(CadEditor ed, string file, int w, int h, double x, double y, double px, string app, object[] data, string title, double S)
    {
        var doc = ed.Doc;
        var old = doc.Entities.OfType<RasterImage>().FirstOrDefault(i => i.Definition != null
            && string.Equals(XrefCache.ResolveFile(doc, i.Definition.FileName) ?? i.Definition.FileName, file, StringComparison.OrdinalIgnoreCase));
        void Set(RasterImage img)
        {
            img.InsertPoint = new CSMath.XYZ(x, y, 0);
            img.UVector = new CSMath.XYZ(px, 0, 0); img.VVector = new CSMath.XYZ(0, px, 0);
            img.Size = new CSMath.XY(w, h); img.Definition.Size = new CSMath.XY(w, h);
            Kx.Set(img, app, data);
        }
        if (old != null) { ed.EditProps(new[] { old }, e => Set((RasterImage)e), "Ảnh phối cảnh"); return old; }
        var def = new ACadSharp.Objects.ImageDefinition(Path.GetFileNameWithoutExtension(file) + "_" + DateTime.UtcNow.Ticks.ToString("X"))
        {
            FileName = XrefCache.StorePath(doc, file), Size = new CSMath.XY(w, h), DefaultSize = new CSMath.XY(1, 1), IsLoaded = true,
        };
        var ni = new RasterImage(def) { Flags = ImageDisplayFlags.ShowImage | ImageDisplayFlags.ShowNotAlignedImage, Layer = KtWalls.EnsureLayer(doc, "KT-PHOICANH") };
        Set(ni);
        var ents = new List<Entity> { ni };
        if (!string.IsNullOrEmpty(title))
            ents.Add(new TextEntity { Value = title, Height = 3.5 * S, InsertPoint = new CSMath.XYZ(x, y - 7 * S, 0), Layer = ni.Layer });
        ed.AddEntities(ents, "Ảnh phối cảnh");
        return ni;
    }
}
