/*
 * Runs a headless regression suite on copies of sample drawings and returns 0 when every check
 * passes, 1 otherwise. Run handles the per-span beam part itself, then calls PileCaps and Strips.
 * All three share one Ok callback that writes a pass/fail line to the log and counts failures.
 * Each part opens its own drawing copy, attaches an EditController to a CadEditor and view, and
 * types commands through Submit. It then reads the resulting plan from static ScriptCmds
 * properties, so each check must follow the command whose plan it reads. Results are re-derived by
 * hand, and each part ends with an undo compared against an earlier snapshot.
 */
using ACadSharp.Entities;
using static Dalmerix.Studio.KcAutoDesign;
using static Dalmerix.Studio.KcFootDesign;
using System.Linq;
using System.Text;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Kiểm thử headless: tiết diện dầm theo nhịp (TKKC), đài cọc và móng băng
///  theo phản lực (TKMONG), kèm kiểm tay và hoàn tác.</summary>
internal static class HeadlessKcSpan
{
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;   // headless: không phụ thuộc máy

    /// <summary>
    /// Replaces the most populated row of single footings with one strip via MBA, sizes it with
    /// TKMONG at 60, then recomputes pressure, shear and steel independently. The snapshot q0 is
    /// taken after MBA, so the final undo is expected to return exactly to those values.
    /// </summary>
    static void Strips(string dir, string dwg, System.Text.StringBuilder log, System.Action<bool, string> Ok)
    {
        log.AppendLine("== móng băng theo phản lực (TKMONG)");
        // Copying with overwrite makes every run start from the unedited source drawing.
        var dwgB = Path.Combine(dir, "kcspan_bang.dwg"); File.Copy(dwg, dwgB, true);
        File.SetLastWriteTime(dwgB, DateTime.Now);
        var doc = DalmerixCad.Open(dwgB);
        var ed = new CadEditor(doc, CadScene.From(doc, "kcbang"));
        var ctl = new EditController();
        var vw = new ViewXf { W = 1600, H = 1000 };
        vw.Fit(-10000, -10000, 400000, 100000); ctl.Attach(ed, vw);
        var prj = KcMembers.ProjectOf(doc);
        // hàng móng đơn (không xoay) đông nhất cùng y (làm tròn)
        var row = KcMembers.All(doc, prj)
            .Where(k => k.It != null && k.It.Type == "don" && Math.Abs(Math.Sin(k.E.Rotation)) < 1e-6)
            .GroupBy(k => Math.Round(k.E.InsertPoint.Y)).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).FirstOrDefault();
        // Rows group by Y rounded to whole units, and only footings whose rotation has a sine near
        // zero qualify. The largest group wins, and ties go to the smaller Y. Fewer than three
        // footings fails the part and skips the rest.
        if (row == null || row.Count() < 3) { Ok(false, "biệt thự mẫu không có hàng ≥ 3 móng đơn cùng y"); return; }
        var fs = row.OrderBy(k => k.E.InsertPoint.X).ToList();
        // x0 and x1 are the outermost insert points after sorting by X; their distance is the
        // axis-to-axis length the strip must cover.
        double y = row.Key, x0 = fs[0].E.InsertPoint.X, x1 = fs[^1].E.InsertPoint.X;
        // The deletion forms one editor step between Begin and End, and finally guarantees End
        // runs even if Delete throws.
        ed.Begin("Bỏ hàng móng đơn");
        try { ed.Delete(fs.Select(k => (Entity)k.E).ToList()); }
        finally { ed.End(); }
        // Formats a point as "x,y" in invariant culture with at most three decimals, e.g. (1200.5,
        // 3000) gives "1200.5,3000".
        static string P(double a, double b) => a.ToString("0.###", IC) + "," + b.ToString("0.###", IC);
        // Answers the MBA prompts with 1000, the two end points and an empty line that ends input.
        foreach (var s in new[] { "MBA", "1000", P(x0, y), P(x1, y), "" }) ctl.Submit(s);
        // If the controller is still waiting for input, two Escape presses back out so that later
        // commands start from idle.
        if (!ctl.IsIdle) { ctl.Escape(); ctl.Escape(); }
        // dải dài trục–trục + chìa hai đầu
        var beam = KcMembers.All(doc, KcMembers.ProjectOf(doc)).FirstOrDefault(k => k.It != null && k.It.Type == "bang");
        // ext is clamped at zero; e.g. axes at 0 and 9000 with ext 500 expect a strip length of
        // 10000, accepted within 1 unit.
        double ext = beam != null ? Math.Max(0, beam.It.P["ext"]) : 0;
        Ok(beam != null && Math.Abs(beam.L - (x1 - x0 + 2 * ext)) < 1, "MBA: dải móng băng " + (beam != null ? beam.It.Name + " dài bản " + Math.Round(beam.L) + " (trục–trục " + (x1 - x0) + " + 2 × " + ext + ")" : "KHÔNG có") + " thay " + fs.Count + " móng đơn hàng y = " + y + " — " + ctl.Message);
        if (beam == null) return;
        var bId = beam.It.Id;
        // Re-reads the strip type from the project on each call, using NaN for a missing key, so
        // snapshots taken before and after edits compare key by key.
        Func<Dictionary<string, double>> snap = () =>
        {
            var typ = KcMembers.ProjectOf(doc).Items.First(i => i.Id == bId);
            return KcFootDesign.StripKeys.ToDictionary(k => k, k => typ.P.TryGetValue(k, out var v) ? v : double.NaN);
        };
        var q0 = snap();
        // Pc 60 followed by an empty line applies the design; ScriptCmds then holds only this
        // latest plan and report.
        ctl.Submit("TKMONG"); ctl.Submit("60"); ctl.Submit("");
        var p = ScriptCmds.LastFootPlan;
        var r = p?.Types.FirstOrDefault(t => t.Id == bId);
        File.WriteAllText(Path.Combine(dir, "tkmong_bang_baocao.txt"), ScriptCmds.LastFootReport ?? "", new UTF8Encoding(true));
        // Passing needs kind "bang", one column per removed footing, no "không đạt" in the note,
        // and a wider B than before.
        Ok(p != null && p.Error == null && r != null && r.Kind == "bang" && r.Cols == fs.Count
            && r.Note.IndexOf("không đạt", StringComparison.Ordinal) < 0 && r.New["B"] > r.Old["B"],
            "TKMONG (R 60): móng băng " + (r != null ? r.Name + " nhận " + r.Cols + " cột (" + fs.Count + " móng đơn cũ), B×h2 " + Math.Round(r.Old["B"]) + "×" + Math.Round(r.Old["h2"]) + " → " + Math.Round(r.New["B"]) + "×" + Math.Round(r.New["h2"]) + ", sườn " + Math.Round(r.New["bs"]) + "×" + Math.Round(r.New["H"]) + ", p tb / max / min " + Math.Round(r.PTb) + " / " + Math.Round(r.PMax) + " / " + Math.Round(r.PMin) + " kPa" + (r.Why.Count > 0 ? " (" + string.Join(", ", r.Why) + ")" : "") : "-")
            + (p != null && p.Fail.Count > 0 ? " — " + string.Join(" | ", p.Fail) : "") + " — " + ctl.Message);
        if (r == null) return;
        // KIỂM TAY áp lực: B đạt mọi tổ hợp tiêu chuẩn, B − 100 phải không đạt
        // hoặc dưới giới hạn (B nhỏ nhất)
        var it = KcMembers.ProjectOf(doc).Items.First(i => i.Id == bId);
        // df is the depth from ground level to footing bottom, clamped at zero.
        double Ltot = beam.L, Bn = it.P["B"], df = Math.Max(0, it.P["cotDat"] - it.P["cotDay"]);
        // A width passes when, for every service combination, Pressure's first value is at most
        // 60, its second at most 72 (1.2 × 60), and its third is not negative.
        Func<double, bool> passes = bw => r.Service.All(l =>
        {
            var pp2 = KcFootDesign.Pressure(l, Ltot, bw, df, 20);
            return pp2[0] <= 60 + 1e-6 && pp2[1] <= 72 + 1e-6 && pp2[2] >= -1e-6;
        });
        // B − 100 is tried only if it stays at or above max(600, bs + 400); e.g. bs 300 gives 700,
        // so B 800 tries 700 while B 700 counts as minimal.
        bool lowerPasses = Bn - 100 >= Math.Max(600, it.P["bs"] + 400) - 1e-9 && passes(Bn - 100);
        Ok(passes(Bn) && !lowerPasses && Math.Abs(Bn - r.New["B"]) < 1e-9,
            "kiểm tay áp lực: B " + Bn + " đạt mọi tổ hợp tiêu chuẩn (" + r.Service.Count + "), B − 100 " + (lowerPasses ? "VẪN ĐẠT (chưa nhỏ nhất)" : "không đạt / dưới giới hạn"));
        // BẢN: lực cắt tại mép sườn trên 1 m dài, thép ngang và thép sườn dưới phủ As yêu cầu
        double qu2 = r.Ultimate.Max(l => KcFootDesign.Pressure(l, Ltot, Bn, 0, 0)[1]);
        // Slab cantilever from the rib face in metres; e.g. B 1200 and bs 300 give (1200 − 300) /
        // 2 / 1000 = 0.45.
        double tra = Math.Max(0, (Bn - Math.Max(it.P["bs"], 300)) / 2) / 1000;
        // Shear per metre is pressure times cantilever; the effective depth is taken as h2 minus
        // 50.
        double Qmax = qu2 * tra, h2x = it.P["h2"] - 50;
        // Area per metre is one bar's area times 1000 / spacing; e.g. Ø12 a200 gives 113.1 × 5 ≈
        // 565 mm²/m.
        double As1 = Math.PI * it.P["d1"] * it.P["d1"] / 4 * 1000 / it.P["s1"];
        double As3 = it.P["n3"] * Math.PI * it.P["d3"] * it.P["d3"] / 4;
        Ok(Qmax <= 0.5 * r.Rbt * h2x + 1e-6 && As1 >= r.AsX - 1e-6 && As3 >= r.AsY - 1e-6,
            "bản: Q " + Math.Round(Qmax) + " ≤ " + Math.Round(0.5 * r.Rbt * h2x) + " kN/m (h2 " + it.P["h2"] + "), thép ngang Ø" + it.P["d1"] + " a" + it.P["s1"] + " = " + Math.Round(As1) + " ≥ " + Math.Round(r.AsX) + " mm²/m; sườn dưới " + it.P["n3"] + "Ø" + it.P["d3"] + " = " + Math.Round(As3) + " ≥ " + Math.Round(r.AsY) + " mm²");
        var pb = snap();
        // Counts planned values that differ from the drawing; zero means the plan was written
        // exactly.
        int same = r.New.Count(kv => Math.Abs(pb[kv.Key] - kv.Value) > 1e-9);
        // A second TKMONG with empty Pc input previews (X) and must find nothing to change on this
        // strip.
        ctl.Submit("TKMONG"); ctl.Submit(""); ctl.Submit("X");
        var p3 = ScriptCmds.LastFootPlan;
        Ok(same == 0 && p3 != null && p3.Error == null && !p3.Changes().ContainsKey(bId), "thông số loại = kế hoạch (" + same + " khác); TKMONG lần hai: móng băng " + (p3 != null && p3.Changes().ContainsKey(bId) ? "VẪN sửa" : "không cần sửa"));
        ed.Undo();
        var pa = snap();
        // Two NaN values count as equal, because a key missing both before and after is unchanged.
        Ok(KcFootDesign.StripKeys.All(k => Math.Abs(pa[k] - q0[k]) < 1e-9 || (double.IsNaN(pa[k]) && double.IsNaN(q0[k]))), "hoàn tác TKMONG: móng băng về thông số cũ");
    }

    /// <summary>
    /// Previews TKMONG at 450 without touching the drawing, then applies it at 150 and checks that
    /// pile counts rose with forces in range. It hand-checks the cap with the most piles, then
    /// verifies the remembered Pc, a no-change rerun and the undo.
    /// </summary>
    static void PileCaps(string dir, string dwg, System.Text.StringBuilder log, System.Action<bool, string> Ok)
    {
        log.AppendLine("== đài cọc theo phản lực (TKMONG)");
        var dwgC = Path.Combine(dir, "kcspan_coc.dwg"); File.Copy(dwg, dwgC, true);
        File.SetLastWriteTime(dwgC, DateTime.Now);
        var doc = DalmerixCad.Open(dwgC);
        var ed = new CadEditor(doc, CadScene.From(doc, "kccoc"));
        var ctl = new EditController();
        var vw = new ViewXf { W = 1600, H = 1000 };
        vw.Fit(-10000, -10000, 400000, 100000); ctl.Attach(ed, vw);
        // Snapshots every "coc" type by Id over CapKeys, using NaN for missing keys.
        Func<Dictionary<string, Dictionary<string, double>>> cp = () =>
            KcMembers.ProjectOf(doc).Items.Where(i => i.Type == "coc")
                .ToDictionary(i => i.Id, i => KcFootDesign.CapKeys.ToDictionary(k => k, k => i.P.TryGetValue(k, out var v) ? v : double.NaN));
        // Counts entries of a that are missing from b or differ by more than 1e-9; two NaN count
        // as equal, and keys present only in b are not counted.
        Func<Dictionary<string, Dictionary<string, double>>, Dictionary<string, Dictionary<string, double>>, int> diff = (a, b) =>
            a.Sum(kv => kv.Value.Count(q => !b.ContainsKey(kv.Key) || !b[kv.Key].TryGetValue(q.Key, out var v) || (!(Math.Abs(v - q.Value) < 1e-9) && !(double.IsNaN(v) && double.IsNaN(q.Value)))));
        var q0 = cp();
        // Pc 450 then X previews the design, so the pass condition also requires a zero diff
        // against q0.
        ctl.Submit("TKMONG"); ctl.Submit("450"); ctl.Submit("X");
        var p = ScriptCmds.LastFootPlan;
        File.WriteAllText(Path.Combine(dir, "tkmong_coc_xem450.txt"), ScriptCmds.LastFootReport ?? "", new UTF8Encoding(true));
        Ok(p != null && p.Error == null && p.Types.Count > 0 && p.Types.All(t => t.Kind == "coc") && p.Matched > 0 && diff(q0, cp()) == 0,
            "TKMONG (Pc 450 kN, xem trước): " + (p != null ? p.Error ?? p.Types.Count + " loại đài cọc, " + p.Matched + " / " + p.Columns + " chân cột trên " + p.Footings + " đài, P cọc max " + string.Join(", ", p.Types.Select(t => t.Name + " " + Math.Round(t.PMax))) : "-") + ", bản vẽ không đổi — " + ctl.Message);
        ctl.Submit("TKMONG"); ctl.Submit("150"); ctl.Submit("");
        var p2 = ScriptCmds.LastFootPlan;
        var q1 = cp();
        File.WriteAllText(Path.Combine(dir, "tkmong_coc_baocao.txt"), ScriptCmds.LastFootReport ?? "", new UTF8Encoding(true));
        // A null plan yields an empty list, which fails the check. Only types with an empty Note
        // must keep pile forces within 0..150.
        var upped = p2?.Types.Where(t => t.Piles > t.Piles0).ToList() ?? new List<FootRes>();
        Ok(p2 != null && p2.Error == null && upped.Count > 0 && p2.Types.Where(t => t.Note.Length == 0).All(t => t.PMax <= 150 + 1e-6 && t.PMin >= -1e-6),
            "TKMONG Pc 150 kN: " + (p2 == null ? "-" : upped.Count + " loại tăng số cọc (" + string.Join(", ", upped.Select(t => t.Name + " " + t.Piles0 + " → " + t.Piles + " cọc " + Math.Round(t.New["A"]) + "×" + Math.Round(t.New["B"]) + "×" + Math.Round(t.New["H"]))) + "), mọi P cọc ≤ 150 / ≥ 0" + (p2.Fail.Count > 0 ? " — " + string.Join(" | ", p2.Fail) : "")) + " — " + ctl.Message);
        if (p2 != null && upped.Count > 0)
        {   // KIỂM TAY: lưới cọc mới đạt, bớt một hàng thì vượt Pc
            // The raised type with the most piles is the one re-checked by hand.
            var t = upped.OrderByDescending(x => x.Piles).First();
            var it = KcMembers.ProjectOf(doc).Items.First(i => i.Id == t.Id);
            var cv = KcFootDesign.CapKeys.ToDictionary(k => k, k => it.P[k]);
            var pts = Calc.PilePos(cv);
            // The cap's own weight term is 22 × A × B (mm converted to m) × df; e.g. A = B = 1500
            // and df 1.5 give 22 × 1.5 × 1.5 × 1.5 = 74.25.
            double df = Math.Max(0, it.P["cotDat"] - it.P["cotDay"]), wUnit = 22 * cv["A"] / 1000 * cv["B"] / 1000 * df;
            double ex = it.P["ex"], ey = it.P["ey"];
            double pMax = t.Ultimate.Max(l => PileForces(l, pts, ex, ey, wUnit)[0]);
            double pMin = t.Ultimate.Min(l => PileForces(l, pts, ex, ey, wUnit)[1]);
            var Pl = new Dictionary<string, double>(cv);
            // One row is removed along the direction with more piles (nx on a tie), and the
            // maximum pile force must then exceed 150. If no pile is left, infinity is used, which
            // passes.
            if (cv["nx"] >= cv["ny"]) Pl["nx"] = cv["nx"] - 1; else Pl["ny"] = cv["ny"] - 1;
            double pLess = Pl["nx"] * Pl["ny"] >= 1 ? t.Ultimate.Max(l => PileForces(l, Calc.PilePos(Pl), ex, ey, wUnit)[0]) : double.PositiveInfinity;
            // chọc thủng: F = N − phần của các cọc trong tháp ≤ Rbt·2(bc + hc + 2h0)·h0
            double h0 = cv["H"] - Math.Max(50, it.P["aDay"]) - 10, bc = it.P["bc"], hc = it.P["hc"];
            double rbtH0 = t.Rbt * 2 * (bc + hc + 2 * h0) * h0 / 1000;
            // For each ultimate combination, each pile carries N / count, and piles within bc/2 +
            // h0 and hc/2 + h0 of the eccentric column point are subtracted. E.g. N 900 with 2 of
            // 6 piles inside gives 900 − 300 = 600.
            double F = t.Ultimate.Max(l => l.N - pts.Count(q => Math.Abs(q[0] - ex) <= bc / 2 + h0 + 1e-6 && Math.Abs(q[1] - ey) <= hc / 2 + h0 + 1e-6) * l.N / pts.Count);
            Ok(pMax <= 150 + 1e-6 && pMin >= -1e-6 && pLess > 150 && F <= rbtH0 + 1e-6 && Math.Abs(pMax - t.PMax) < 1e-6 && pts.Count == t.Piles,
                "kiểm tay " + t.Name + ": " + pts.Count + " cọc, P max " + pMax.ToString("0.0", IC) + " / min " + pMin.ToString("0.0", IC) + " kN (bớt một hàng → " + (double.IsInfinity(pLess) ? "∞" : pLess.ToString("0", IC)) + " > 150), chọc thủng F " + F.ToString("0", IC) + " ≤ " + rbtH0.ToString("0", IC) + " kN (H " + cv["H"] + ")");
        }
        // A null plan yields −1 and fails; a type missing from q1 counts all its planned values as
        // different.
        int g2 = p2 == null ? -1 : p2.Types.Sum(t => t.New.Count(kv => !q1.ContainsKey(t.Id) || Math.Abs(q1[t.Id][kv.Key] - kv.Value) > 1e-9));
        // The project must remember 150 as the Pc last applied, which the rerun with empty input
        // then relies on.
        KcCad.Load(doc).S.TryGetValue("cocP", out var pmem);
        Ok(g2 == 0 && pmem == "150", "thông số loại đài trong bản vẽ = kế hoạch (" + g2 + " khác), Pc nhớ trong dự án = " + pmem);
        ctl.Submit("TKMONG"); ctl.Submit(""); ctl.Submit("X");
        var p3 = ScriptCmds.LastFootPlan;
        Ok(p3 != null && p3.Error == null && p3.Changes().Count == 0, "TKMONG lần hai (Pc nhớ 150): " + (p3 == null ? "-" : p3.Changes().Count + " loại cần sửa") + " — " + ctl.Message);
        // Only the applied TKMONG changed parameters, so after undo the diff against q0 must be
        // zero.
        ed.Undo();
        Ok(diff(q0, cp()) == 0, "hoàn tác TKMONG: thông số đài về như cũ (" + diff(q0, cp()) + " khác)");
    }

    /// <summary>
    /// Returns 0 when no check failed and 1 otherwise. Without dwgFoot the strip part is recorded
    /// as a failure.
    /// </summary>
    public static int Run(string dir, string dwg, System.Text.StringBuilder log, string dwgFoot = null)
    {
        Directory.CreateDirectory(dir);
        int bad = 0;
        Action<bool, string> Ok = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
        try
        {
            var dwgX = Path.Combine(dir, "kcspan_nguon.dwg");
            File.Copy(dwg, dwgX, true);
            File.SetLastWriteTime(dwgX, DateTime.Now);
            var doc = DalmerixCad.Open(dwgX);
            var ed = new CadEditor(doc, CadScene.From(doc, "kcspan"));
            var ctl = new EditController();
            var view = new ViewXf { W = 1600, H = 1000 };
            view.Fit(-10000, -10000, 400000, 100000);
            ctl.Attach(ed, view);
            // The variable is set for the whole process and is not reset afterwards.
            Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);

            // ===== 1 nhịp ĐẶC THÙ
            // Mô hình phân tích chứa thanh nhịp, không phải dầm "nhịp 1" dài nguyên đoạn
            var model = KcAnalytic.Build(doc);
            var prj = KcMembers.ProjectOf(doc);
            // Maps a frame's source handle to the member type of its Insert, or null for any other
            // object.
            Func<ulong, Mong?> typeOf = h => doc.TryGetCadObject(h, out ACadSharp.CadObject? ch)
                && ch is Insert ins ? KcMembers.Of(prj, ins)?.It : null;
            // loại dầm có nhiều nhịp nhất trong mô hình phân tích
            var grp = model.Frames.Where(f => !f.Col && f.Src != 0)
                .GroupBy(f => typeOf(f.Src)).Where(g => g.Key != null && g.Key.Type == "dam")
                .Select(g => new { It = g.Key!, Sp = Views.ParseSp(g.Key!.TS("spans")).Length, N = g.Select(f => f.Span).Distinct().Count() })
                .Where(x => x.N >= 2 && x.Sp >= 2).OrderByDescending(x => x.N).ThenBy(x => x.It.Name, StringComparer.Ordinal).FirstOrDefault();
            // Candidates are non-column frames with a source whose type is "dam" and has at least
            // two distinct spans and two parsed spans. The most spans wins, with ties broken by
            // ordinal name.
            if (grp == null) { Ok(false, "nhà phố mẫu không có loại dầm ≥ 2 nhịp trong mô hình phân tích"); return bad; }
            var it = grp.It;
            string id = it.Id, name = it.Name;
            double bKC = it.P["b"], hKC = it.P["h"];
            int n = grp.N;
            // One value per span with only index 1 set; e.g. n = 3 gives "0 200 0". Index 1 reads
            // back as hh1 and as span key 2 in the model.
            string hsp = string.Join(" ", Enumerable.Range(0, n).Select(i => i == 1 ? "200" : "0"));
            ed.Begin("Nhịp 2 thấp");
            // Only the text parameter hsp changes, with no numeric values, as a single undo step.
            try { KcMembers.ApplyTypes(ed, new Dictionary<string, Dictionary<string, double>>(), new Dictionary<string, Dictionary<string, string>> { [id] = new() { ["hsp"] = hsp } }); }
            finally { ed.End(); }
            Func<Mong> Live = () => KcMembers.ProjectOf(doc).Items.First(i => i.Id == id);
            Ok(Live().TS("hsp") == hsp && Live().P.TryGetValue("hh1", out var ch) && Math.Abs(ch - 200) < 1e-9,
                "đặt loại " + name + " (" + n + " nhịp, " + bKC + "×" + hKC + ") hsp = \"" + hsp + "\" → hh1 = 200");
            // mô hình phân tích DỰNG LẠI từ bản vẽ: mọi nhịp phải đọc ra size MÌNH ĐÃ ĐẶT
            Func<KcAnalytic.Model, Dictionary<int, HashSet<string>>> secs = mm =>
            {
                var sizes = new Dictionary<int, HashSet<string>>();
                foreach (var f in mm.Frames.Where(f => !f.Col && f.Src != 0))
                {
                    var t = typeOf(f.Src);
                    if (t == null || t.Id != id) continue;
                    if (!sizes.TryGetValue(f.Span, out var s)) sizes[f.Span] = s = new();
                    s.Add(f.Sec);
                }
                return sizes;
            };
            var sizes = secs(KcAnalytic.Build(doc));   // model đầy đủ: nhịp đặt 0 cũng hiện
            // Section names join rounded b and h, e.g. "D220X500"; want200 is the name expected on
            // span 2 only.
            string wantO = "D" + Math.Round(bKC).ToString("0", IC) + "X" + Math.Round(hKC).ToString("0", IC), want200 = "D" + Math.Round(bKC).ToString("0", IC) + "X200";
            Ok(sizes.ContainsKey(2) && sizes[2].SetEquals(new[] { want200 }) && sizes.Where(kv => kv.Key != 2).All(kv => kv.Value.SetEquals(new[] { wantO })),
                "mô hình phân tích: thanh nhịp 2 " + want200 + ", nhịp khác " + wantO + " — " + string.Join("; ", sizes.OrderBy(kv => kv.Key).Select(kv => "nhịp " + kv.Key + ": " + string.Join(",", kv.Value))));

            // TKKC xem trước (X): loại không bị bỏ qua, bản vẽ chưa đổi
            ctl.Submit("TKKC"); ctl.Submit("X");
            var p1 = ScriptCmds.LastKcPlan;
            var r1 = p1?.Types.FirstOrDefault(t => t.Id == id);
            Ok(p1 != null && p1.Error == null && r1 != null && r1.Skip == null
                && Live().TS("hsp") == hsp, "TKKC X: loại " + name + " KHÔNG bị bỏ qua" + (r1 != null && r1.Skip != null ? " (" + r1.Skip + ")" : "") + ", bản vẽ chưa đổi — " + ctl.Message);
            ctl.Submit("TKKC"); ctl.Submit("");
            var p2 = ScriptCmds.LastKcPlan;
            var r2 = p2?.Types.FirstOrDefault(t => t.Id == id);
            File.WriteAllText(Path.Combine(dir, "tkkc_nhip_baocao.txt"), ScriptCmds.LastKcDesignReport ?? "", new UTF8Encoding(true));
            // A missing or non-positive per-span height falls back to the common h, the same rule
            // used for the other spans.
            double hh1 = Live().P.TryGetValue("hh1", out var h1) && h1 > 0 ? h1 : Live().P["h"];
            bool others = Enumerable.Range(0, n).Where(i => i != 1).All(i => Math.Abs((Live().P.TryGetValue("hh" + i, out var hh) && hh > 0 ? hh : Live().P["h"]) - hKC) < 1e-9);
            Ok(p2 != null && p2.Error == null && r2 != null && r2.Skip == null
                && hh1 >= 250 - 1e-9 && others && Math.Abs(Live().P["b"] - bKC) < 1e-9 && p2.Log.Any(l => l.Contains(name + " nhịp 2")),
                "TKKC: chỉ nhịp 2 tăng 200 → " + hh1 + " (hsp \"" + Live().TS("hsp") + "\", h chung " + Live().P["h"] + "), nhịp khác + b giữ " + bKC + "×" + hKC + " — " + (r2 != null ? string.Join(", ", r2.Why) + (r2.Note.Length > 0 ? "; " + r2.Note : "") : "-") + " — " + ctl.Message);
            // mô hình dựng lại từ bản vẽ đã sửa: nhịp 2 theo chiều cao mới, nhịp khác giữ nguyên
            var sizes2 = secs(KcAnalytic.Build(doc));
            string want2 = "D" + Math.Round(bKC).ToString("0", IC) + "X" + Math.Round(hh1).ToString("0", IC);
            Ok(sizes2.ContainsKey(2) && sizes2[2].SetEquals(new[] { want2 }) && sizes2.Where(kv => kv.Key != 2).All(kv => kv.Value.SetEquals(new[] { wantO })),
                "mô hình dựng lại từ bản vẽ đã sửa: nhịp 2 " + want2 + ", nhịp khác " + wantO);
            // thép một bộ cho cả loại phủ As yêu cầu trên và dưới
            bool meet = r2 != null && r2.ProvTop >= r2.ReqTop * 0.9999 && r2.ProvBot >= r2.ReqBot * 0.9999;
            Ok(meet, "thép một bộ cho cả loại: As trên " + (r2 != null ? Math.Round(r2.ProvTop) + " ≥ " + Math.Round(r2.ReqTop) + ", dưới " + Math.Round(r2.ProvBot) + " ≥ " + Math.Round(r2.ReqBot) + " — " + RebarText(false, r2.New) : "-"));

            // TKKC lần hai: loại không còn đổi tiết diện
            ctl.Submit("TKKC"); ctl.Submit("X");
            var p3 = ScriptCmds.LastKcPlan;
            var r3 = p3?.Types.FirstOrDefault(t => t.Id == id);
            Ok(p3 != null && r3 != null && r3.Skip == null && !r3.SecChanged && !p3.Log.Any(l => l.Contains(name + " nhịp")),
                "TKKC lần hai: loại " + name + " không còn đổi tiết diện" + (r3 != null && r3.SecChanged ? " (vẫn đổi: " + string.Join(", ", r3.Why) + ")" : ""));

            // The undo reverts TKKC, so hsp must return to the value set before the design run.
            ed.Undo();
            Ok(Live().TS("hsp") == hsp, "hoàn tác TKKC: hsp về \"" + Live().TS("hsp") + "\"");

            // Both foundation parts open their own copies, so they are unaffected by this part's
            // edits.
            PileCaps(dir, dwg, log, Ok);
            if (dwgFoot != null) Strips(dir, dwgFoot, log, Ok);
            else Ok(false, "thiếu bản vẽ có móng đơn (đối số thứ ba) cho phần móng băng");
        }
        catch (Exception ex) { Ok(false, "ngoại lệ: " + ex); }
        log.AppendLine("kcspantest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        return bad == 0 ? 0 : 1;
    }
}
