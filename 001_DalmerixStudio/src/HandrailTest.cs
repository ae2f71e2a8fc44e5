/*
 * Checks handrail profiles end to end on one document. It draws a railing, gives it a free-form
 * profile taken from a closed polyline, and checks that a long profile string is split across
 * several XDATA strings and read back intact. It also checks the swept handrail and post heights,
 * switches to the preset and round handrails with undo, confirms that a newly drawn railing reuses
 * the remembered profile, and saves and reopens the drawing. The UiMem keys it changes are
 * restored in finally. The log, report file and return code work as in the floor test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>Kiểm thử tay vịn lan can: tiết diện tùy ý lấy từ đa tuyến, XDATA nhiều chuỗi, khối quét dọc đường, trụ,
///  mẫu nấm gỗ, hoàn tác, tiết diện nhớ cho lan can vẽ tiếp, ghi / đọc lại.</summary>
static class HandrailTest
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Rounds to two decimals with the invariant culture.
    /// </summary>
    static string F(double v) => Math.Round(v, 2).ToString("0.##", CI);

    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new System.Text.StringBuilder();
        int bad = 0; Action<bool, string> Ok = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
        var doc = DalmerixCad.NewDocument();
        var editor = new CadEditor(doc, CadScene.From(doc, "handrail"));
        var ctl = new EditController(); ctl.Attach(editor, new ViewXf { W = 1600, H = 1000 });
        string savedProf = TorvoLia.UiMem.Get("lancan_kieu_prof"), savedRH = TorvoLia.UiMem.Get("lancan_kieu_hr"); // nhớ giá trị cũ để trả lại sau khi chạy
        Action<string, string[]> f = (title, toks) => {
            foreach (var tk in toks) ctl.Submit(tk);
            var msg = (ctl.Message ?? "").Replace("\n", " ");
            var idle = ctl.IsIdle;
            if (!idle) { ctl.Escape(); ctl.Escape(); }
            log.AppendLine((idle ? "  ok   " : "  LỖI  ") + title + (msg.Length > 0 ? " — " + (msg.Length > 240 ? msg.Substring(0, 240) + "…" : msg) : ""));
            if (!idle) bad++;
        };
        try
        {
            // Clearing the remembered profile lets the first railing start without one.
            TorvoLia.UiMem.Set("lancan_kieu_prof", "");
            ctl.View.Fit(-1000, -1000, 6000, 3000);
            // Railing of height 1000 along an L path (0,0)–(3000,0)–(3000,2000).
            f("LANCAN song sắt cao 1000", new[] { "LANCAN", "S", "H", "1000", "0,0", "3000,0", "3000,2000", "" });
            var lc = doc.Entities.OfType<LwPolyline>().FirstOrDefault(e => KtElems.RailOf(e) != null);
            Ok(lc != null, "có lan can");
            // Tiết diện tùy ý: đa tuyến đóng gồm hai cung (bulge 1), tức một hình tròn Ø60.
            var prof = new LwPolyline { IsClosed = true };
            prof.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(4500, 1000)) { Bulge = 1 });
            prof.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(4560, 1000)) { Bulge = 1 });
            editor.AddEntities(new List<Entity> { prof }, "Tiết diện");
            // The pick (4530,1030) is the top of the Ø60 circle centred at (4530,1000).
            f("TAYVIN theo đa tuyến tròn", new[] { "TAYVIN", "ALL", "", "4530,1030", "" });
            var rl = KtElems.RailOf(lc);
            var pts = rl.ProfPts;
            // Requiring at least 20 vertices shows that the two arcs were sampled into points.
            Ok(pts != null && pts.Count >= 20, "tiết diện tùy ý: " + (pts != null ? pts.Count + " đỉnh, chuỗi " + rl.Prof.Length + " ký tự" : "không có"));
            var poly = new List<double[]>();
            // 64 points on a circle of radius 31.25 centred at (0,-31.25), so its top touches y =
            // 0; it serves only to make a profile string longer than 240 characters.
            for (int i = 0; i < 64; i++) poly.Add(new[] { 31.25 * Math.Cos(i * Math.PI / 32), -31.25 + 31.25 * Math.Sin(i * Math.PI / 32) });
            var rWide = KtElems.RailOf(lc); rWide.Prof = KtElems.ProfString(poly);
            // 64 đỉnh cho chuỗi dài hơn 240 ký tự: XDATA phải chia thành nhiều chuỗi rồi đọc lại nguyên vẹn.
            var pl = new LwPolyline();
            KtElems.SetRail(pl, rWide);
            var xs = Kx.Values(pl, "KT_RAIL").OfType<string>().ToList();
            // Every stored chunk must be at most 240 characters, and reading them back must
            // rebuild the exact string.
            Ok(rWide.Prof.Length > 240 && xs.Count >= 2 && xs.All(x => x.Length <= 240) && KtElems.RailOf(pl).Prof == rWide.Prof,
               "tiết diện " + rWide.Prof.Length + " ký tự → XDATA " + xs.Count + " chuỗi, đọc lại trùng");
            var size = pts != null ? KtElems.ProfSize(pts) : new[] { 0d, 0d };
            Ok(Math.Abs(size[0] - 60) < 0.5 && Math.Abs(size[1] - 60) < 0.5, "cỡ tiết diện 60 × 60 (" + F(size[0]) + " × " + F(size[1]) + ")");
            // The plan line width has to equal the 60 profile width, whether it is set as one
            // constant width or per vertex.
            Ok(Math.Abs(lc.ConstantWidth - 60) < 0.5 || lc.Vertices.All(v => Math.Abs(v.StartWidth - 60) < 0.5), "rộng nét mặt bằng = 60");
            bool openR; var geomR = KtElems.RailPieces(KtElems.PathOf(lc, out openR), openR, rl);
            var gR = geomR.Where(x => x.What == "tay vịn").ToList();
            Ok(gR.Count == 1 && gR[0].Tris != null, "tay vịn quét MỘT khối dọc cả đường (" + gR.Count + ")");
            if (gR.Count == 1 && gR[0].Tris != null)
            {
                var T = gR[0].Tris;
                double zlo = double.MaxValue, zhi = double.MinValue, axlo = double.MaxValue, axhi = double.MinValue, aylo = double.MaxValue, ayhi = double.MinValue;
                for (int i = 0; i + 2 < T.Count; i += 3) { zlo = Math.Min(zlo, T[i + 2]); zhi = Math.Max(zhi, T[i + 2]); axlo = Math.Min(axlo, T[i]); axhi = Math.Max(axhi, T[i]); ayhi = Math.Max(ayhi, T[i + 1]); aylo = Math.Min(aylo, T[i + 1]); }
                // The top sits at the rail height of 1000 and the bottom one profile height (60)
                // lower, at 940.
                Ok(Math.Abs(zhi - 1000) < 0.5 && Math.Abs(zlo - 940) < 0.5, "tay vịn z " + F(zlo) + "…" + F(zhi) + " (940…1000)");
                // The corner pushes out to x 3030 and y -30, which is half of 60 beyond the path;
                // the ends stay at x 0 and y 2000 because the caps are square.
                Ok(Math.Abs(axlo) < 1 && Math.Abs(axhi - 3030) < 1 && Math.Abs(aylo + 30) < 1 && Math.Abs(ayhi - 2000) < 1,
                   "khung mặt bằng x " + F(axlo) + "…" + F(axhi) + ", y " + F(aylo) + "…" + F(ayhi) + " (nối vát góc, nắp vuông đầu)");
            }
            var post = geomR.Where(x => x.What == "trụ lan can").ToList();
            // Posts must stop at the underside of the handrail rather than at the rail height.
            Ok(post.Count > 0 && post.All(x => Math.Abs(x.Zt - 940) < 0.5), "trụ tới đáy tay vịn 940");
            f("TAYVIN mẫu nấm gỗ", new[] { "TAYVIN", "ALL", "", "N" });
            rl = KtElems.RailOf(lc);
            size = rl.ProfPts != null ? KtElems.ProfSize(rl.ProfPts) : new[] { 0d, 0d };
            // Preset N is expected to measure 70 × 55, with Hw at 70.
            Ok(Math.Abs(size[0] - 70) < 0.5 && Math.Abs(size[1] - 55) < 0.5 && Math.Abs(rl.Hw - 70) < 0.5,
               "nấm gỗ 70 × 55 (" + F(size[0]) + " × " + F(size[1]) + ", Hw " + F(rl.Hw) + ")");
            editor.Undo();
            rl = KtElems.RailOf(lc);
            Ok(rl.ProfPts != null && Math.Abs(KtElems.ProfSize(rl.ProfPts)[0] - 60) < 0.5, "hoàn tác → về tiết diện tròn 60");
            // Lan can vẽ tiếp phải mang tiết diện vừa đặt.
            f("LANCAN vẽ tiếp dùng tiết diện nhớ", new[] { "LANCAN", "S", "H", "900", "0,3000", "2000,3000", "" });
            // The new railing is told apart from the first by its height of 900.
            var lc2 = doc.Entities.OfType<LwPolyline>().Select(KtElems.RailOf).FirstOrDefault(x => x != null && Math.Abs(x.H - 900) < 1);
            Ok(lc2 != null && lc2.ProfPts != null, "lan can mới mang tiết diện vừa đặt");
            f("TAYVIN T tròn (bỏ tiết diện)", new[] { "TAYVIN", "ALL", "", "T" });
            rl = KtElems.RailOf(lc);
            Ok(rl.ProfPts == null && rl.HRound, "T: tay vịn tròn, không còn tiết diện tùy ý");
            // Undo puts back the Ø60 profile, which the saved file is then compared against.
            editor.Undo();
            // Ghi rồi đọc lại: tiết diện nằm trong XDATA.
            var dwg = Path.Combine(dir, "handrail.dwg");
            DalmerixCad.Save(doc, dwg);
            // The reopened railing is found by its height of 1000.
            var back = DalmerixCad.Open(dwg).Entities.OfType<LwPolyline>().Select(KtElems.RailOf).FirstOrDefault(x => x != null && Math.Abs(x.H - 1000) < 1);
            Ok(back != null && back.Prof == KtElems.RailOf(lc).Prof, "ghi / đọc lại giữ nguyên tiết diện");
        }
        catch (Exception ex) { Ok(false, ex.ToString()); }
        finally { TorvoLia.UiMem.Set("lancan_kieu_prof", savedProf ?? ""); TorvoLia.UiMem.Set("lancan_kieu_hr", savedRH ?? ""); }
        log.AppendLine("handrailtest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new System.Text.UTF8Encoding(true));
        Console.Write(log);
        return bad != 0 ? 1 : 0;
    }
}
