/*
 * Checks clash detection in two parts. In a new document it draws four walls with TU and runs
 * CLASHDETECT on that fixed layout. It then expects exactly one Clash markup at the crossing, a
 * known overlap volume, no duplicate on a rerun, and the markup reaching state 3 once a wall is
 * moved away. For each drawing passed in, it builds the model with the two groups' layers shown,
 * runs the filtered and unfiltered clash searches, and only logs counts and timings. The UiMem
 * "wall_autojoin" setting and KtLive3D.Hidden are restored afterwards.
 */
using System.Text;
using ACadSharp.Entities;
using TorvoLia;
namespace Dalmerix.Studio;

// Kiểm thử va chạm: (1) cảnh dựng sẵn — kết quả tất định; (2) các tổ hợp bộ môn trên bản vẽ thật.
internal static class ClashTest
{
    public static int Run(string dir, string[] dwgs)
    {
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        int bad = 0;
        void B(bool c, string s) { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; }
        string wa0 = UiMem.Get("wall_autojoin");
        try
        {
            // Forced to "0" for the scene; the finally block writes back the earlier value, or ""
            // if there was none.
            UiMem.Set("wall_autojoin", "0");
            var doc = DalmerixCad.NewDocument();
            var ed = new CadEditor(doc, CadScene.From(doc, "clash")) { AfterStep = KtLinkAuto.Run };
            var c = new EditController();
            c.Attach(ed, new ViewXf { W = 1600, H = 1000, K = 0.05, Cx = 3000, Cy = 0 });
            string Sub(string[] toks) { foreach (var t in toks) c.Submit(t); var m = c.Message ?? ""; if (!c.IsIdle) { c.Escape(); if (!c.IsIdle) c.Escape(); } return m; }
            B(ScriptCmds.Alias("CLASHDETECT") != null && ScriptCmds.Alias("VACHAMBIM") != null, "tên lệnh CLASHDETECT / VACHAMBIM");
            // cảnh: tường đứng cắt tường ngang tại (3000, 0); 2 tường còn lại chỉ chạm nhau
            Sub(new[] { "TU", "D220", "V0", "M1", "0,0", "6000,0", "" });
            // Crosses the first wall at (3000, 0). With width 220, the fourth wall's face at 6110
            // − 110 = 6000 meets the third wall's end, so those two only touch.
            Sub(new[] { "TU", "D220", "V0", "M1", "3000,-1500", "3000,1500", "" });
            Sub(new[] { "TU", "D220", "V0", "M1", "0,3000", "6000,3000", "" });
            Sub(new[] { "TU", "D220", "V0", "M1", "6110,2000", "6110,5000", "" });
            string m1 = Sub(new[] { "CLASHDETECT", "KT", "KT", "5", "L" });
            var marks = ScriptCmds.Markups(doc).Where(m => m.Type == "Clash").ToList();
            var mdl = KtLive3D.Build(doc);
            var one = marks.FirstOrDefault();
            // The markup's centre is the midpoint of Box[0..1] and Box[2..3]. A missing markup
            // yields (0, 0), which fails the distance check.
            double cx = one == null || one.Box == null ? 0 : (one.Box[0] + one.Box[2]) / 2, cy = one == null || one.Box == null ? 0 : (one.Box[1] + one.Box[3]) / 2;
            B(marks.Count == 1 && Math.Abs(cx - 3000) < 400 && Math.Abs(cy) < 400,
              "2 tường cắt chéo → 1 va chạm tại ≈ (3000, 0): " + marks.Count + " — " + m1);
            // --- định lượng: thể tích chồng lấn = 0,22 × 0,22 × chiều cao tường (cắt nhau trọn chiều cao)
            var solsK = KtClash.Solids(mdl.Model, KtClash.Groups["KT"]);
            var one3 = KtClash.Run(solsK, solsK, 5, 1000);
            // Wall height is taken as the box's z extent (B[5] − B[2]), using the tallest wall.
            double h1 = solsK.Where(q => q.Cat == "TUONG").Max(q => q.B[5] - q.B[2]);
            // Full-height crossing means a 220 × 220 × h prism. With h = 3000 that is 1.452e8 mm³,
            // or 145.2 dm³, and 2% tolerance is allowed.
            double expN = 220.0 * 220 * h1;
            B(one3.Count == 1 && Math.Abs(one3[0].Vol - expN) < expN * 0.02,
              "thể tích chồng lấn " + (one3.Count == 0 ? 0 : Math.Round(one3[0].Vol / 1e6, 3)) + " dm³ ≈ 0,22 × 0,22 × " + Math.Round(h1 / 1000, 2) + " m = " + Math.Round(expN / 1e6, 3) + " dm³");
            string m2 = Sub(new[] { "CLASHDETECT", "KT", "KT", "5", "L" });
            // A second run over the same scene must leave the markup count at one rather than
            // adding another.
            B(ScriptCmds.Markups(doc).Count(m => m.Type == "Clash") == 1, "chạy lại không nhân đôi — " + m2);
            // xử lý va chạm: dời một tường ra xa → chạy lại: va chạm cũ biến mất ("Đã xong")
            var wv = doc.Entities.First(e => KtModel.IsWall(e) && KtModel.Box(e) != null && Math.Abs(KtModel.Box(e)![1] + 1500) < 1);
            ed.Move(new[] { wv }, 0, 6500);
            string m3 = Sub(new[] { "CLASHDETECT", "KT", "KT", "5", "L" });
            var after2 = ScriptCmds.Markups(doc).Where(m => m.Type == "Clash").ToList();
            B(after2.Count >= 1 && after2.All(m => m.State == 3), "dời tường ra → chạy lại: va chạm cũ tự \"Đã xong\" — " + m3);
            string dwg2 = Path.Combine(dir, "clashtest.dwg");
            DalmerixCad.Save(doc, dwg2);
            foreach (var p in dwgs ?? Array.Empty<string>())
            {
                if (!File.Exists(p)) { log.AppendLine("  (không có " + p + ")"); continue; }
                var d = DalmerixCad.Open(p);
                // mỗi tổ hợp: hiện các lớp của 2 nhóm khi dựng mô hình, rồi khôi phục danh sách ẩn
                foreach (var (a, b) in new[] { ("KT", "KC"), ("DN", "KC"), ("KC", "KC") })
                {
                    // Hidden is snapshotted so the finally below restores it exactly, even if
                    // Build throws.
                    var hid0 = new HashSet<string>(KtLive3D.Hidden);
                    KtLive3D mm;
                    try
                    {
                        foreach (var g in KtClash.Groups[a].Concat(KtClash.Groups[b])) KtLive3D.Hidden.Remove(g);
                        mm = KtLive3D.Build(d);
                    }
                    finally { KtLive3D.Hidden.Clear(); foreach (var g in hid0) KtLive3D.Hidden.Add(g); }
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var sa = KtClash.Solids(mm.Model, KtClash.Groups[a]);
                    // For a group paired with itself, the same solid list is reused on both sides.
                    var sb = a == b ? sa : KtClash.Solids(mm.Model, KtClash.Groups[b]);
                    // The stopwatch covers solid extraction, the filtered run (which reports how
                    // many hits it dropped), and the raw run used for comparison.
                    var hits = KtClash.Run(sa, sb, 5, 1000, true, out int dropped);  // có lọc
                    int raw = KtClash.Run(sa, sb, 5, 1000).Count;                     // thô, không lọc
                    log.AppendLine("    " + Path.GetFileName(p) + " " + a + " × " + b + ": " + sa.Count + " × " + sb.Count + " khối ("
                        + sa.Count(s => !s.Closed) + " / " + sb.Count(s => !s.Closed) + " hở), " + raw + " chồng lấn thô → "
                        + hits.Count + " va chạm sau lọc (bỏ " + dropped + "), " + sw.ElapsedMilliseconds + " ms"
                        + (hits.Count > 0 ? " — vd. " + string.Join("; ", hits.Take(4).Select(q => KtClash.Name(q.A) + " × " + KtClash.Name(q.B) + " " + Math.Round(q.Vol / 1e6, 2) + " dm³")) : ""));
                }
            }
        }
        catch (Exception x) { B(false, "ngoại lệ: " + x); }
        finally { UiMem.Set("wall_autojoin", wa0 ?? ""); }
        log.AppendLine("clashtest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new UTF8Encoding(true));
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }
}
