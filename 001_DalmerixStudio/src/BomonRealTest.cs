
/*
 * Checks, for each drawing file, how DisciplineView assigns layers to disciplines, and reports on
 * it. For every file it opens the document, builds a scene and times both steps. It tallies
 * objects by layer, logs each layer's discipline and the reason given for it, then applies every
 * discipline view in turn to count layers and objects as shown, dimmed or hidden. For the T, KT,
 * KC and DN views it renders a PNG inside a trimmed frame. Each file's text goes to the console
 * and to report.txt before the next file starts.
 */
namespace Dalmerix.Studio;

/// <summary>
/// --bomon-real: nhận bộ môn TỪNG LỚP của bản vẽ thật, đo thời gian, đếm lớp và đối tượng theo
/// DisciplineView.State đang áp (hiện/mờ/ẩn), chụp ảnh các bộ môn T, KT, KC, DN để KIỂM CHỨNG TỰ MẮT.
/// </summary>
internal static class BomonRealTest
{
    /// <summary>Đo từng tệp, GHI BÁO CÁO NGAY sau mỗi tệp: một tệp nặng treo thì tệp trước vẫn còn.</summary>
    public static int Run(string dir, string[] dwgs)
    {
        // The folder is created first so that the per-file append to report.txt has somewhere to
        // write.
        Directory.CreateDirectory(dir);
        var rep = new System.Text.StringBuilder();
        int fail = 0;
        foreach (var f in dwgs)
        {
            // An exception counts one failure but does not stop the loop; lines One wrote before
            // throwing stay in the builder, followed by the error line.
            try { One(f, dir, rep); }
            catch (Exception ex) { rep.AppendLine("  SAI   " + Path.GetFileName(f) + ": ngoại lệ " + ex); fail++; }
            // Clearing after each flush keeps a file's text from being written again with the next
            // file; AppendAllText adds to any existing report.txt, and UTF8Encoding(false) writes
            // no BOM.
            Console.Write(rep);
            File.AppendAllText(Path.Combine(dir, "report.txt"), rep.ToString(), new System.Text.UTF8Encoding(false));
            rep.Clear();
        }
        Console.WriteLine("bomonreal: " + (fail == 0 ? "XONG" : fail + " lỗi"));
        return fail == 0 ? 0 : 1;
    }

    /// <summary>
    /// Prefix match ignores case, so "kc-dam" gives "KC-"; DALMERIX- falls in the KT- bucket, DH-
    /// in the DN- bucket, and anything else in "khác".
    /// </summary>
    private static string Grp(string n)
    {
        if (n.StartsWith("KT-", StringComparison.OrdinalIgnoreCase) || n.StartsWith("DALMERIX-", StringComparison.OrdinalIgnoreCase)) return "KT-";
        if (n.StartsWith("KC-", StringComparison.OrdinalIgnoreCase)) return "KC-";
        if (n.StartsWith("DN-", StringComparison.OrdinalIgnoreCase) || n.StartsWith("DH-", StringComparison.OrdinalIgnoreCase)) return "DN-";
        return "khác";
    }

    private static void One(string f, string dir, System.Text.StringBuilder log)
    {
        var name = Path.GetFileNameWithoutExtension(f);
        // Size is bytes over 1048576 with one decimal, e.g. 5242880 bytes prints "5.0 MB".
        log.AppendLine($"== {Path.GetFileName(f)} ({new FileInfo(f).Length / 1048576.0:0.0} MB)");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var doc = DalmerixCad.Open(f);
        XrefCache.SetHost(doc, f);
        // tOpen covers both Open and SetHost; the restart makes tScene measure only the scene
        // build.
        var tOpen = sw.ElapsedMilliseconds; sw.Restart();
        // LORLEFEN_SIGDUMP=1: ghi lại mẫu chữ mà bộ nhận bộ môn thấy, tối đa 12 mẫu mỗi bộ môn.
        var dump = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // The hook is set only when the variable is exactly "1". It files samples under its second
        // argument and keeps the first 12 per key. Newlines are flattened so each sample stays on
        // one report line. It stays active until it is cleared right after Classifier runs.
        if (Environment.GetEnvironmentVariable("LORLEFEN_SIGDUMP") == "1")
            DisciplineView.SigDump = (l, c, t) =>
            {
                if (!dump.TryGetValue(c, out var ls)) dump[c] = ls = new List<string>();
                if (ls.Count < 12) ls.Add(l + ": " + t.Replace('\n', ' ').Replace('\r', ' '));
            };
        var scene = CadScene.From(doc, name);
        var tScene = sw.ElapsedMilliseconds; sw.Restart();
        var editor = new CadEditor(doc, scene);
        // Entities without a layer are dropped. byLayer keys ignore case, so layers differing only
        // in case are merged into one count.
        var ents = doc.ModelSpace.Entities.Where(e => e.Layer != null).ToList();
        var byLayer = ents.GroupBy(e => e.Layer!.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        log.AppendLine($"  mở {tOpen} ms, dựng cảnh {tScene} ms; {doc.Layers.Count()} lớp, {ents.Count} đối tượng Mô hình");
        log.AppendLine("  theo nhóm tên lớp: " + string.Join(", ", ents.GroupBy(e => Grp(e.Layer!.Name)).OrderByDescending(g => g.Count()).Select(g => g.Key + " " + g.Count())));
        var cls = DisciplineView.Classifier(doc, DisciplineView.DalmerixLayers(doc));
        DisciplineView.SigDump = null;
        foreach (var kv in dump)
            log.AppendLine("  mẫu chữ " + kv.Key + ": " + string.Join(" ‖ ", kv.Value));
        // Layers for which the classifier returns null are totalled under "Dalmerix", and groups
        // are ordered by object count, not layer count.
        log.AppendLine($"  bộ môn của tệp: {DisciplineView.FileClass(doc) ?? "không rõ"}; đối tượng theo bộ môn tự nhận: " +
            string.Join(", ", byLayer.GroupBy(kv => cls(kv.Key) ?? "Dalmerix").OrderByDescending(g => g.Sum(kv => kv.Value)).Select(g => $"{g.Key} {g.Sum(kv => kv.Value)}")));
        log.AppendLine("  lớp nhiều nhất: " + string.Join(", ", byLayer.OrderByDescending(kv => kv.Value).Take(40).Select(kv => kv.Key + " " + kv.Value + " [" + (cls(kv.Key) ?? "Dalmerix") + "]")));

        // TỰ NHẬN THỨC THEO BỘ MÔN của bản vẽ lạ: mỗi lớp, lớp đó THUỘC bộ môn nào và VÌ SAO.
        // 'chưa rõ' là trả lời hợp lệ, không phải lỗi.
        var explain = DisciplineView.Explainer(doc, DisciplineView.DalmerixLayers(doc));
        // fClassFrom is printed in brackets only when it is non-null.
        var fClass = DisciplineView.FileClassWhy(doc, null, out var fClassFrom);
        var infos = byLayer.ToDictionary(kv => kv.Key, kv => explain(kv.Key), StringComparer.OrdinalIgnoreCase);
        // Gom lý do nhận bộ môn theo loại căn cứ.
        static string Kind(string? r)
            => r == null ? "?" : r.StartsWith("gán tay") ? "gán tay"
             : r.StartsWith("bộ quy tắc") ? "bộ quy tắc" : r.StartsWith("lớp Dalmerix") ? "Dalmerix"
             : r.StartsWith("tên lớp") ? "tên lớp" : r.StartsWith("nội dung") ? "nội dung"
             : r.StartsWith("theo XREF") || r.StartsWith("lớp mang") ? "XREF"
             : r.StartsWith("quy tắc lớp Dalmerix") || r.StartsWith("chưa rõ") ? "chưa rõ" : "theo tệp";

        // unk counts layers, while unkObjs sums the objects on those layers.
        int unk = infos.Count(kv => kv.Value.Unknown);
        var unkObjs = infos.Where(kv => kv.Value.Unknown).Sum(kv => byLayer[kv.Key]);
        log.AppendLine($"  bản vẽ Dalmerix: {DisciplineView.IsDalmerixDrawing(doc)}; bộ môn của tệp: {fClass ?? "không rõ"}" + (fClassFrom != null ? $" ({fClassFrom})" : ""));
        // Kind buckets each reason by its leading words: a null reason gives "?" and any unmatched
        // text gives "theo tệp". Buckets are weighted by object count.
        log.AppendLine($"  CHƯA RÕ: {unk} lớp, {unkObjs} / {ents.Count} đối tượng; nhận theo: " +
            string.Join(", ", infos.GroupBy(kv => Kind(kv.Value.Reason)).OrderByDescending(g => g.Sum(kv => byLayer[kv.Key])).Select(g => g.Key + " " + g.Sum(kv => byLayer[kv.Key]))));
        log.AppendLine("  lớp chưa rõ nhiều nhất: " + string.Join(", ", infos.Where(kv => kv.Value.Unknown)
            .OrderByDescending(kv => byLayer[kv.Key]).Take(12).Select(kv => kv.Key + " " + byLayer[kv.Key])));
        // infos was built from every byLayer key, so each of these 14 lookups finds an entry.
        log.AppendLine("  lý do (lớp nhiều nhất): " + string.Join(" | ",
            byLayer.OrderByDescending(kv => kv.Value).Take(14).Select(kv => kv.Key + " → " + (infos[kv.Key].Code ?? "Dalmerix/?") + " (" + infos[kv.Key].Reason + ")")));
        // Lớp XREF (có '|') và XREF đã gắn (có '$số$'): bộ môn mà mỗi lớp ấy được nhận.
        {
            // Names containing '|' or a run like "$0$" are picked up; the count covers all of
            // them, but only the first 12 are listed.
            var xn = doc.Layers.Select(l => l.Name).Where(n => n != null && (n.Contains('|') || System.Text.RegularExpressions.Regex.IsMatch(n, @"\$\d+\$"))).ToList();
            if (xn.Count > 0)
                log.AppendLine($"  lớp XREF / XREF gắn: {xn.Count} — " + string.Join(", ", xn.Take(12).Select(n => n + " [" + (cls(n) ?? "Dalmerix") + "]")));
        }
        // Bỏ điểm cô lập (ngoài 3%–97%) trước khi lấy khung ảnh.
        bool bok = scene.Scene.VisibleExtents(out double bx0, out double by0, out double bx1, out double by1);
        var pts = new List<double>(); var pty = new List<double>();
        // Bounding boxes whose Max.X is below Min.X are skipped, and any exception from
        // GetBoundingBox is swallowed, so such entities add no centre.
        foreach (var e in ents) { try { var b = e.GetBoundingBox(); if (b.Max.X >= b.Min.X) { pts.Add((b.Min.X + b.Max.X) / 2); pty.Add((b.Min.Y + b.Max.Y) / 2); } } catch { } }
        if (pts.Count > 20)
        {
            pts.Sort(); pty.Sort();
            // X and Y centres are sorted separately. With n = 100, k0 = 3 and k1 = 97, so the
            // frame spans those percentile centres plus an 8% margin on each side.
            int n = pts.Count, k0 = n * 3 / 100, k1 = n * 97 / 100;
            double dx = pts[k1] - pts[k0], dy = pty[k1] - pty[k0];
            // Max and Min mean trimming can only shrink the visible extents, never widen them.
            bx0 = Math.Max(bx0, pts[k0] - .08 * dx); bx1 = Math.Min(bx1, pts[k1] + .08 * dx);
            by0 = Math.Max(by0, pty[k0] - .08 * dy); by1 = Math.Min(by1, pty[k1] + .08 * dy);
        }

        foreach (var d in DisciplineView.Views)
        {
            var idx = DisciplineView.IndexOf(d.Key);
            // tApply times only Apply, not the counting that follows.
            sw.Restart(); DisciplineView.Apply(editor, idx); var tApply = sw.ElapsedMilliseconds;
            var state = DisciplineView.State(doc, idx);
            int lOn = 0, lDim = 0, lOff = 0, oOn = 0, oOff = 0, oDim = 0;
            foreach (var l in doc.Layers)
            {
                if (string.IsNullOrEmpty(l.Name)) continue;
                var s = state(l.Name);
                // State 0 counts as shown, 1 as dimmed, and any other value as hidden.
                if (s == 0) lOn++; else if (s == 1) lDim++; else lOff++;
            }
            foreach (var kv in byLayer)
            {
                var s = state(kv.Key);
                if (s == 0) oOn += kv.Value; else if (s == 1) oDim += kv.Value; else oOff += kv.Value;
            }
            // The title is padded to 26 characters so the counts line up across views.
            log.AppendLine($"  {DisciplineView.Title(idx).PadRight(26)} lớp hiện / mờ / ẩn {lOn} / {lDim} / {lOff}; đối tượng {oOn} / {oDim} / {oOff} (áp {tApply} ms)");
            if (bok && (d.Key == "T" || d.Key == "KT" || d.Key == "KC" || d.Key == "DN"))
                Png(scene, bx0, by0, bx1, by1, Path.Combine(dir, name + "_" + d.Key + ".png"));
        }
        // Khung nhìn Layout: đếm khung nhìn đã gắn bộ môn, rồi trả bộ môn về mặc định.
        var vps = DisciplineView.AllViewports(doc).ToList();
        log.AppendLine($"  khung nhìn Layout: {vps.Count}, đã gắn bộ môn: {vps.Count(p => DisciplineView.KeyOf(p) != null)}" +
            (vps.Any(p => DisciplineView.KeyOf(p) != null) ? " (" + string.Join(", ", vps.Where(p => DisciplineView.KeyOf(p) != null).GroupBy(p => DisciplineView.KeyOf(p)!).Select(g => g.Key + " " + g.Count())) + ")" : ""));
        DisciplineView.Apply(editor, 0);
    }

    private static void Png(CadScene cs, double x0, double y0, double x1, double y1, string path)
    {
        // The 1e-6 floor keeps a zero-width or zero-height frame from dividing by zero.
        double w = Math.Max(1e-6, x1 - x0), h = Math.Max(1e-6, y1 - y0);
        // Width starts at 2400 and height follows the aspect ratio, clamped to 300–2400. For w =
        // 100 and h = 300, height clamps to 2400 and width is recomputed to 800; for w = 300 and h
        // = 100, the image is 2400 × 800.
        int pw = 2400; int ph = (int)Math.Max(300, Math.Min(2400, pw * h / w));
        if (ph == 2400) pw = (int)Math.Max(300, ph * w / h);
        var view = new ViewXf { W = pw, H = ph };
        // Scale fits the tighter axis, then takes 97% of it to leave a thin border.
        double k = Math.Min(pw / w, ph / h) * 0.97;
        view.K = k; view.Cx = (x0 + x1) / 2; view.Cy = (y0 + y1) / 2;
        // Colours whose RGB sum exceeds 600 turn black so they show on the white background; all
        // others are darkened to 70%.
        var style = new RenderStyle
        {
            Background = SkiaSharp.SKColors.White,
            Map = c => (c.Red + c.Green + c.Blue) > 600 ? SkiaSharp.SKColors.Black : new SkiaSharp.SKColor((byte)(c.Red * .7), (byte)(c.Green * .7), (byte)(c.Blue * .7)),
            Print = true, Widths = [1.0f, 1.6f, 2.4f],
        };
        // The surface, snapshot, encoded data and file stream are all disposed by using
        // declarations when Png returns.
        using var surf = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(pw, ph));
        SceneRenderer.Render(surf.Canvas, cs.Scene, view, null, style: style);
        using var img = surf.Snapshot();
        using var dat = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
        using var fs = File.Create(path);
        dat.SaveTo(fs);
    }
}
