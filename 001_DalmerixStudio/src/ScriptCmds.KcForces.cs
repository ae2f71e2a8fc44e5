/*
 * Turns a solved frame result into drawing entities and report text. ForceDiagrams samples beam
 * moments under the first load combination and builds one moment outline per beam chain, with peak
 * labels. It also adds N/M labels for the columns under the same combination and returns
 * everything in a list on one layer. All chains are sampled before any is drawn, because the
 * diagram scale depends on the largest moment and the median span across the whole model.
 * LateralReport formats wind, seismic, modal, per-level and P-Δ figures from the same result into
 * tab-separated text lines.
 */
using ACadSharp.Entities;
using CSMath;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // --- force diagrams on the drawing: beam M, column N / M labels --------
    internal static List<ACadSharp.Entities.Entity> ForceDiagrams(ACadSharp.CadDocument doc, KcSolver.Result r)
    {
        var m = r.M; CultureInfo c = CultureInfo.InvariantCulture; var made = new List<ACadSharp.Entities.Entity>();
        var lay = KtWalls.EnsureLayer(doc, "KC-NOILUC");
        // th is the text height, 1.8 units times the document scale. It also sets the gap between
        // a peak label and the curve.
        double s = KtDims.Scale(doc), th = 1.8 * s;
        double[] F = KcSolver.Combos[0].F;   // tổ hợp đặc trưng để vẽ
        // chain per frame
        var chains = r.Elems.Where(e => e.Kind == "B" && e.Frame >= 0).GroupBy(e => e.Frame)
            .Select(g => g.OrderBy(e => e.X0).ToList()).ToList();
        // mMax starts at 1e-9 so that the peak scale never divides by zero when every moment is
        // zero. envs is keyed by each chain's first element and holds [position, moment] pairs.
        double mMax = 1e-9; var scW = new List<double>(); var envs = new Dictionary<KcSolver.Elem, List<double[]>>();
        foreach (var seq in chains)
        {
            // Stations per span shrink as the span count grows, so each chain gets about 24
            // samples. Three spans give 8 stations each; ten spans give max(4, 2) = 4.
            int nPer = Math.Max(4, 24 / seq.Count);
            var env = seq.SelectMany(sp => KcSolver.Stations(sp, nPer).Select(x => new[] { sp.X0 + x, KcSolver.BeamM(sp, F, x) })).ToList();
            envs[seq[0]] = env; mMax = Math.Max(mMax, env.Max(p => Math.Abs(p[1])));
            // Only the first span's length feeds the scale width, using PL when it is positive and
            // L otherwise, converted from metres to mm.
            scW.Add((seq[0].PL > 0 ? seq[0].PL : seq[0].L) * 1000);
        }
        // After sorting, index Count/2 picks the median, or the upper middle value for even
        // counts. For example, widths 4000, 6000, 9000 give 6000; with no chains the width falls
        // back to 4000.
        scW.Sort(); double scaleRef = scW.Count > 0 ? scW[scW.Count / 2] : 4000;
        // The largest absolute moment is drawn at 30 % of the reference width. With a reference of
        // 6000 and mMax 120, peak is 15, so a moment of 120 plots 1800 mm off the axis.
        double peak = scaleRef * 0.30 / mMax;   // đỉnh biểu đồ theo % nhịp — dầm ngắn không lòi tràn khung
        foreach (var seq in chains)
        {
            var sp0 = seq[0]; double L = sp0.PL > 0 ? sp0.PL : sp0.L;
            var fr = m.Frames[sp0.Frame];
            var ni = r.Nodes[sp0.PNi >= 0 ? sp0.PNi : sp0.Ni]; var nj = r.Nodes[sp0.PNj >= 0 ? sp0.PNj : sp0.Nj];
            // This offset shifts the node line so that its midpoint lands on the frame's Px, Py.
            // Node coordinates are in metres, hence ×1000 for points and ×500 for half the summed
            // pair.
            double lox = fr.Px - (ni.X + nj.X) * 500, loy = fr.Py - (ni.Y + nj.Y) * 500; // body offset mm
            double p0x = ni.X * 1000 + lox, p0y = ni.Y * 1000 + loy, p1x = nj.X * 1000 + lox, p1y = nj.Y * 1000 + loy;
            double len = Math.Sqrt((p1x - p0x) * (p1x - p0x) + (p1y - p0y) * (p1y - p0y));
            // A chain whose end nodes lie within 1 mm of each other is skipped, since no axis
            // direction can be derived from it.
            if (len < 1) continue;
            // n is the unit axis and p turns it a quarter turn clockwise. Moments are offset along
            // p, so positive and negative values fall on opposite sides of the beam line.
            double nx = (p1x - p0x) / len, ny = (p1y - p0y) / len, px = ny, py = -nx;
            var poly = new ACadSharp.Entities.LwPolyline { Layer = lay, Color = new ACadSharp.Color(1), LineWeight = ACadSharp.LineWeightType.W35 };
            // The outline starts and ends on the axis endpoints so that the diagram closes back
            // onto the beam line.
            poly.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new XY(p0x, p0y)));
            foreach (var pt in envs[sp0])
            {
                // The station position is mapped onto the drawn length by pt[0] / L, since the two
                // ×1000 factors cancel.
                double xx = pt[0] * 1000 / (L * 1000) * len; double mm = pt[1] * peak;
                poly.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new XY(p0x + nx * xx + px * mm, p0y + ny * xx + py * mm)));
            }
            poly.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new XY(p1x, p1y)));
            Kx.Set(poly, ForceApp, fr.Label); made.Add(poly);
            // peak labels (min / max)
            var mn = envs[sp0].OrderBy(p => p[1]).First(); var mx = envs[sp0].OrderByDescending(p => p[1]).First();
            foreach (var pk in new[] { mn, mx })
            {
                // Extremes below 5 % of mMax are dropped, except a positive maximum, which is
                // always labelled.
                if (Math.Abs(pk[1]) < 0.05 * mMax && !(pk == mx && pk[1] > 0)) continue;
                // The label sits 0.8 text heights beyond the curve tip, on the side of the
                // moment's sign. Negative values are coloured 1 and others 5.
                double xx = pk[0] / L * len, mm = pk[1] * peak + (pk[1] >= 0 ? 1 : -1) * th * 0.8;
                var txt = new ACadSharp.Entities.MText { InsertPoint = new XYZ(p0x + nx * xx + px * mm, p0y + ny * xx + py * mm, 0), Height = th,
                    Value = pk[1].ToString("0.0", c), Layer = lay, Color = new ACadSharp.Color((short)(pk[1] < 0 ? 1 : 5)), AttachmentPoint = ACadSharp.Entities.AttachmentPointType.MiddleCenter };
                Kx.Set(txt, ForceApp, fr.Label); made.Add(txt);
            }
        }
        // column N/M labels (applied combination = the same tổ hợp đặc trưng)
        foreach (var el in r.Elems.Where(e => e.Kind == "C" && e.Frame >= 0))
        {
            // Forces are taken at position 0 of the column element. N is printed as -F8[0], and
            // the two moments as the magnitudes of components 4 and 5.
            var fr = m.Frames[el.Frame]; var F8 = KcSolver.Forces(el, F, 0);
            var txt = new ACadSharp.Entities.MText { InsertPoint = new XYZ(fr.Px + th, fr.Py + th, 0), Height = th * 0.85,
                Value = string.Create(c, $"N {-F8[0]:0} · M {Math.Abs(F8[4]):0.0}/{Math.Abs(F8[5]):0.0}"), Layer = lay, Color = new ACadSharp.Color(3), AttachmentPoint = ACadSharp.Entities.AttachmentPointType.BottomLeft };
            Kx.Set(txt, ForceApp, fr.Label); made.Add(txt);
        }
        return made;
    }

    // --- lateral: wind + seismic + P-Δ + drift report lines ----------------
    static List<string> LateralReport(KcSolver.Result r)
    {
        CultureInfo c = CultureInfo.InvariantCulture; var o = new List<string>();
        // The leading blank line separates this block from the preceding text. Mass in tonnes
        // times 9.81 gives the weight in kN.
        var lm = r.Lat; o.Add("");
        o.Add(string.Create(c, $"TẢI NGANG — sàn tuyệt đối cứng ({r.Diaph} thanh dàn cứng trong ô sàn); khối lượng G + {lm.PsiE:0.##}·Q = {r.MassT * 9.81:0} kN ({r.MassT:0.0} t)."));
        if (lm.Wind) o.Add(string.Create(c, $"Gió (TCVN 2737:2023): W = W3s,10 · k(z) · c · Gf = {lm.W0:0.##} · k(z) · {lm.C:0.##} · {lm.Gf:0.##}, địa hình {lm.Terrain} (k(z) = 2,01·(z/zg)^(2/α), Bảng 8); tổng lực gió X {r.Levels.Sum(L => L.Wx):0.0} kN, Y {r.Levels.Sum(L => L.Wy):0.0} kN."));
        if (lm.Seismic)
        {
            double[] sp = KcSolver.SoilPar(lm.Soil);
            // pct turns a mass fraction into a percentage with one decimal.
            string pct(double v) => (100 * v).ToString("0.0", c);
            o.Add(string.Create(c, $"Động đất (TCVN 9386:2012, {(r.Spectrum ? "PHỔ PHẢN ỨNG nhiều dạng — tổ hợp CQC, ζ = 5 %" : "tĩnh lực ngang tương đương")}): ag = γI·agR·g = {lm.GammaI * lm.AgR * 9.81:0.###} m/s², đất {lm.Soil} (S {sp[0].ToString()}, TB {sp[1].ToString()}, TC {sp[2].ToString()}, TD {sp[3].ToString()}), q {lm.Q:0.##}."));
            if (r.Modes.Count > 0)
            {
                o.Add($"  Dạng dao động (lặp không gian con, khối lượng G + ψE·Q tại nút các mức): {r.Modes.Count} dạng, tổng khối lượng hữu hiệu X {pct(r.ModalSumX)} % / Y {pct(r.ModalSumY)} % (TCVN 9386 4.3.3.3.1: ≥ 90 %).");
                o.Add("  Dạng\tT (s)\tMX (%)\tMY (%)\tXoắn (%)\tΣMX (%)\tΣMY (%)");
                double cx = 0, cy = 0; int idx = 0;
                // The running sums include every mode, but rows print only for the first 12 modes
                // and for later modes carrying more than 1 % mass in X or Y. As a result, the ΣMX
                // and ΣMY columns can jump between printed rows.
                foreach (var md in r.Modes) { cx += md.MX; cy += md.MY; idx++; if (idx <= 12 || md.MX > 0.01 || md.MY > 0.01)
                    o.Add(string.Create(c, $"  {idx}\t{md.T:0.000}\t{pct(md.MX)}\t{pct(md.MY)}\t{pct(md.MR)}\t{pct(cx)}\t{pct(cy)}")); }
            }
            // fb arrives already multiplied by amp, so fb / amp recovers the unamplified spectrum
            // shear for comparison with the static value. The P-Δ clause appears only when amp >
            // 1.
            string Dir(double t1, double t1Ray, double sd, double lam, double fbElf, double fb, double amp) =>
                string.Create(c, $"T1 = {t1:0.000} s (Rayleigh {t1Ray:0.000}), Sd = {sd:0.000} m/s², λ = {lam:0.00}, Fb tĩnh = Sd·m·λ = {fbElf:0.0} kN")
                + (r.Spectrum ? string.Create(c, $"; Fb phổ phản ứng (CQC) = {fb / amp:0.0} kN ({(fbElf > 0 ? (100 * fb / amp / fbElf).ToString("0", c) : "-")} % tĩnh)") : "")
                + (amp > 1 ? string.Create(c, $"; × P-Δ {amp:0.000} → {fb:0.0} kN") : "");
            o.Add($"  Phương X: {Dir(r.T1x, r.T1xRay, r.SdX, r.LamX, r.FbElfX, r.FbX, r.AmpX)}.");
            o.Add($"  Phương Y: {Dir(r.T1y, r.T1yRay, r.SdY, r.LamY, r.FbElfY, r.FbY, r.AmpY)}.{(r.Spectrum ? "" : " Lực mức Fi = Fb·zi·mi / Σ zj·mj.")}");
            if (lm.Torsion) o.Add(string.Create(c, $"  Xoắn ngẫu nhiên (4.3.2, 4.3.3.3.3): e = ± 0,05 L vuông góc phương động đất (lớn nhất X ± {r.EaX:0.00} m, Y ± {r.EaY:0.00} m), mô men tầng M = e·Fi (lực tầng tĩnh) — trường hợp TX / TY, tổ hợp động đất ± xoắn."));
            else o.Add("  Không xét xoắn ngẫu nhiên.");
        }
        o.Add("Mức\tz (m)\tW (kN)\tGió X / Y (kN)\tĐĐ X / Y (kN)\tLực cắt ĐĐ X / Y (kN)\tCV gió X / Y (mm)\tCV ĐĐ×q X / Y (mm)\tLệch tầng ĐĐ·ν / h\tθ P-Δ X / Y");
        double gridDf = 0, gridWm = 0, gridZ = 0; int gridK = 0;
        foreach (var L in r.Levels)
        {
            // The drift ratio takes the larger of the X and Y drifts, times ν = 0.5, over the
            // storey height. The height is floored at 0.1 m to avoid dividing by zero.
            double drt = Math.Max(Math.Abs(L.DrX), Math.Abs(L.DrY)) * 0.5 / Math.Max(0.1, L.H); gridDf = Math.Max(gridDf, drt);
            // gridWm and gridZ are overwritten on each pass, so after the loop they hold the last
            // level's wind displacement and elevation, which the check below uses.
            gridWm = Math.Max(Math.Abs(L.DWx), Math.Abs(L.DWy)); gridZ = L.Z;
            o.Add(string.Create(c, $"  {++gridK}\t{L.Z:0.00}\t{L.W:0}\t{L.Wx:0.0} / {L.Wy:0.0}\t{L.Ex:0.0} / {L.Ey:0.0}\t{L.Vx:0.0} / {L.Vy:0.0}\t{L.DWx * 1000:0.00} / {L.DWy * 1000:0.00}\t{L.DEx * 1000:0.0} / {L.DEy * 1000:0.0}\t{drt:0.0000}\t{L.ThX:0.000} / {L.ThY:0.000}"));
        }
        // For example, z = 30 m and a displacement of 0.04 m print 40.0 mm = H / 750, which is
        // within H / 500 and so passes.
        if (lm.Wind && gridZ > 0) o.Add(string.Create(c, $"Chuyển vị đỉnh do gió (tiêu chuẩn): {gridWm * 1000:0.0} mm = H / {(gridWm > 0 ? (gridZ / gridWm).ToString("0", c) : "∞")} (tham khảo giới hạn H / 500) — {(gridWm <= gridZ / 500 ? "đạt" : "VƯỢT")}."));
        if (lm.Seismic)
        {
            o.Add(string.Create(c, $"Lệch tầng động đất dr·ν / h lớn nhất {gridDf:0.0000} (ν = 0,5; tham khảo giới hạn 0,005 khi có tường xây giòn) — {(gridDf <= 0.005 ? "đạt" : "VƯỢT")}."));
            double th = Math.Max(r.ThetaX, r.ThetaY);   // 4.4.2.2: θ = Ptot·dr/(Vtot·h)
            // θ up to 0.1 is ignored and θ up to 0.3 reports the amplification, with a warning
            // above 0.2. Anything beyond 0.3 is reported as not permitted.
            o.Add(string.Create(c, $"P-Δ (4.4.2.2): θ = Ptot·dr / (Vtot·h) lớn nhất X {r.ThetaX:0.000} / Y {r.ThetaY:0.000} — {(th <= 0.1 ? "≤ 0,1: bỏ qua hiệu ứng bậc hai." : th <= 0.3 ? string.Create(c, $"> 0,1: hệ quả động đất đã nhân 1 / (1 − θ) = X {r.AmpX:0.000} / Y {r.AmpY:0.000}") + (th > 0.2 ? " (θ > 0,2 — nên phân tích bậc hai chính xác)" : "") + "." : "> 0,3: KHÔNG cho phép — tăng độ cứng ngang.")}"));
        }
        return o;
    }
}
