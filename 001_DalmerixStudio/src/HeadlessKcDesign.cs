/*
 * Runs a scripted end-to-end check of the PTKC and TKKC commands on a copy of a drawing, writing
 * one pass/fail line per check to the log and returning how many checks failed. Commands are fed
 * through an EditController attached to a CadEditor, and results are read back from the static
 * ScriptCmds.Last* properties after each command. The sequence is: store a setting, analyse,
 * preview the design, apply it with the G reply, undo, auto-design, check the formulas by hand,
 * undo and redo, then save, reopen and run both commands again. The local Thr snapshot of
 * member-type parameters is compared with Diff after each step to show what a command changed.
 */
using System;
using System.Linq;
using System.Text;

namespace Dalmerix.Studio;

internal static class HeadlessKcDesign
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in logged numbers on any machine
    /// locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Relative difference with the denominator floored at 1e-12, so a zero b does not divide by
    /// zero; e.g. Rel(1.000001, 1) = 1e-6.
    /// </summary>
    private static double Rel(double a, double b) => Math.Abs(a - b) / Math.Max(1e-12, Math.Abs(b));
    /// <summary>
    /// Cross-section area of a round bar of diameter d; e.g. d = 20 gives about 314.16.
    /// </summary>
    private static double Ab(double d) => Math.PI * d * d / 4;
    /// <summary>
    /// True when every key of plan that also exists in P matches within 1e-9; keys missing from P
    /// are ignored, so an empty plan gives true.
    /// </summary>
    private static bool AutoDesignKeysSame(
        System.Collections.Generic.Dictionary<string, double> plan,
        System.Collections.Generic.Dictionary<string, double> P)
    {
        foreach (var kv in plan)
            if (P.TryGetValue(kv.Key, out var v) && Math.Abs(v - kv.Value) > 1e-9) return false;
        return true;
    }

    /// <summary>
    /// Creates dir if needed and returns the failed-check count, so 0 means every check passed.
    /// </summary>
    public static int Run(string dir, string dwg, StringBuilder log)
    {
        System.IO.Directory.CreateDirectory(dir);
        int bad = 0;
        // Logs one marked line and counts a failure; every check below goes through here.
        void Chk(bool ok, string msg)
        {
            log.AppendLine((ok ? "  ĐẠT  " : "  SAI   ") + msg);
            if (!ok) bad++;
        }
        try
        {
            string dwgSrc = System.IO.Path.Combine(dir, "kcdesign_nguon.dwg");
            // The source drawing is copied and only the copy is opened and later saved, so the
            // input file is left as it was.
            System.IO.File.Copy(dwg, dwgSrc, true);
            System.IO.File.SetLastWriteTime(dwgSrc, DateTime.Now);
            var doc = DalmerixCad.Open(dwgSrc);
            var ed = new CadEditor(doc, CadScene.From(doc, "kcdesign"));
            var ctl = new EditController();
            var view = new ViewXf { W = 1600, H = 1000 };
            view.Fit(-10000, -10000, 400000, 100000);
            ctl.Attach(ed, view);
            // Sets a process-wide variable to the test folder; it stays set after Run returns.
            Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);

            // Snapshot keyed by member Id for "cot" and "dam" items, each holding ColKeys or
            // BeamKeys; a missing parameter becomes NaN so the key is still compared. A duplicate
            // Id makes ToDictionary throw, which the outer catch counts as a failure.
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, double>> Thr()
                => KcMembers.ProjectOf(doc).Items
                    .Where(i => i.Type == "cot" || i.Type == "dam")
                    .ToDictionary(i => i.Id, i => (i.Type == "cot" ? KcAutoDesign.ColKeys : KcAutoDesign.BeamKeys)
                        .ToDictionary(k => k, k => i.P.TryGetValue(k, out var v) ? v : double.NaN));
            // Counts parameters of a that differ in b: a missing member or key counts, a gap over
            // 1e-9 counts, NaN against a number counts, and NaN on both sides is equal. Only a is
            // walked, so members found only in b add nothing.
            int Diff(System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, double>> a,
                     System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, double>> b)
                => a.Sum(kv => kv.Value.Count(p =>
                    !b.ContainsKey(kv.Key) || !b[kv.Key].TryGetValue(p.Key, out var v) ||
                    (!(Math.Abs(v - p.Value) < 1e-9) && !(double.IsNaN(v) && double.IsNaN(p.Value)))));

            // Baseline taken before any command runs.
            var thr0 = Thr();
            int ent0 = doc.Entities.Count();

            var swT = System.Diagnostics.Stopwatch.StartNew();
            // Logs seconds since the previous lap and restarts the clock, so each label times one
            // step.
            Action<string> Lap = name => { log.AppendLine($"    [{name} {swT.Elapsed.TotalSeconds.ToString("0.0", IC)} s]"); swT.Restart(); };
            foreach (var cmd in new[] { "PTKC", "T", "C", "0.95", "B", "1.4", "0.85", "C", "0.1", "C", "3.3", "1", "P", "C", "K" })
                ctl.Submit(cmd);
            // Reads the stored setting back from the project; ts stays null if it was never saved.
            KcCad.Load(doc, null).S.TryGetValue("ptkcTaiNgang", out var ts);
            Chk(ts != null && ts.EndsWith(";P;1"), $"thiết lập tải ngang lưu trong dự án: {ts}");
            ctl.Submit("PTKC"); ctl.Submit("");
            Lap("PTKC đầu");
            // -1 when no check result exists, which fails the check0 > 0 test below.
            int check0 = ScriptCmds.LastCheck?.Count(x => !x.Ok) ?? -1;
            // The entity count is re-taken after the analysis, so the preview check compares with
            // the drawing as it stands now.
            var thrP = Thr(); ent0 = doc.Entities.Count();
            Chk(check0 > 0 && Diff(thr0, thrP) == 0,
                $"PTKC trước thiết kế: {check0} / {ScriptCmds.LastCheck?.Count ?? 0} cấu kiện THIẾU thép, θ X {ScriptCmds.LastAnalysis?.ThetaX.ToString("0.000", IC) ?? "-"}");

            ctl.Submit("TKKC"); ctl.Submit("X");   // xem trước
            Lap("TKKC X");
            var planX = ScriptCmds.LastKcPlan;
            var thrX = Thr();
            // The preview must return an error-free plan with changes and G0X above 1.0, while
            // leaving the parameters and the entity count untouched.
            Chk(planX != null && planX.Error == null && Diff(thr0, thrX) == 0 && doc.Entities.Count() == ent0
                && planX.Changes().Count > 0 && planX.G0X > 1.0,
                $"TKKC X (xem trước): {(planX != null ? planX.Types.Count + " loại, " + planX.Changes().Count + " sẽ sửa, θ / giới hạn X " + (planX.G0X * 100).ToString("0", IC) + " → " + (planX.GX * 100).ToString("0", IC) + " %" : "không có kế hoạch")}, bản vẽ không đổi ({Diff(thr0, thrX)} thông số khác) — {ctl.Message}");

            ctl.Submit("TKKC"); ctl.Submit("G");
            Lap("TKKC G");
            var plan = ScriptCmds.LastKcPlan;
            var thrG = Thr();

            // hold needs every type to be skipped or keep its section, and then every member's b
            // and h to match the baseline.
            bool hold = plan != null && plan.Types.All(t => t.Skip != null || !t.SecChanged);
            if (hold) hold = thrG.All(kv => Math.Abs(kv.Value["b"] - thr0[kv.Key]["b"]) < 1e-9 && Math.Abs(kv.Value["h"] - thr0[kv.Key]["h"]) < 1e-9);
            int check1 = ScriptCmds.LastCheck?.Count(x => !x.Ok) ?? -1;
            // One analysis is expected, or two when SlabExtra is set; the failing count must drop
            // but may stay above zero.
            Chk(hold && plan.Analyses == 1 + (plan.SlabExtra ? 1 : 0) && check1 >= 0 && check1 < check0,
                $"TKKC G (giữ tiết diện): tiết diện không đổi, {plan.Changes().Count} loại đổi thép, PTKC lại {check1} THIẾU (trước {check0}; còn lại = tiết diện quá nhỏ, thép không đặt vừa) — {ctl.Message}");

            // Thép sàn khi phân tích thêm sàn: mọi ô sàn cần thép phải được đặt.
            {
                var proj = KcMembers.ProjectOf(doc);
                int slabOk = 0, slabBad = 0;
                var slabNotes = new System.Collections.Generic.List<string>();
                foreach (var w in plan.Slabs.Where(x => x.Skip == null))
                {
                    // A slab type with no matching project item counts as wrong.
                    var it = proj.Items.FirstOrDefault(i => i.Id == w.Id);
                    if (it == null) { slabBad++; continue; }
                    // Prefers the value saved in the project and falls back to the planned one.
                    double V(string k) => it.P.TryGetValue(k, out var x) ? x : w.New[k];
                    // Steel area per metre width: bar area × 1000 / spacing; e.g. d 10 at 200
                    // gives 78.54 × 5 ≈ 392.7. Zero spacing gives 0.
                    double N(string d, string sp) => V(sp) > 0 ? Math.PI * V(d) * V(d) / 4 * 1000 / V(sp) : 0;
                    // Spacing limit: 200 for T ≤ 150, else min(1.5T, 400); e.g. T = 200 gives 300.
                    double smax = w.T <= 150 ? 200 : Math.Min(1.5 * w.T, 400);
                    // Q holds four areas in the same order as w.Req; the two layouts pick
                    // different bar/spacing pairs.
                    var Q = w.Cant ? new[] { N("dp", "sp"), N("d2", "s2"), N("dp", "sp"), N("d1", "s1") }
                                   : new[] { N("d1", "s1"), N("dm", "sm"), N("d2", "s2"), N("dm", "sm") };
                    bool sameKeys = AutoDesignKeysSame(w.New, it.P);
                    // Each area must reach 99.9% of its requirement, unless the note contains
                    // "tăng dày", which waives all four.
                    bool enough = Enumerable.Range(0, 4).All(k => Q[k] >= w.Req[k] * 0.999 || w.Note.Contains("tăng dày"));
                    bool spaced = (w.Cant ? new[] { "sp", "s2", "s1" } : new[] { "s1", "s2", "sm" }).All(k => V(k) <= smax + 1e-9);
                    if (sameKeys && enough && spaced) slabOk++; else slabBad++;
                    slabNotes.Add($"{w.Name} {w.Cuts} ô: yc {string.Join("/", w.Req.Select(x => Math.Round(x)))} → {(w.Changed ? "đổi" : "giữ")}");
                }
                // Passes only with SlabExtra on, at least one slab type correct, none wrong, and
                // the report naming slab types.
                Chk(plan.SlabExtra && plan.Slabs.Count > 0 && slabOk > 0 && slabBad == 0
                    && (ScriptCmds.LastKcDesignReport ?? "").Contains("Loại ô sàn"),
                    $"TKKC G thép sàn (phân tích thêm sàn vỏ {plan.SlabExtra}): {slabOk} loại ô sàn đủ thép + bước đúng, {slabBad} sai — {string.Join("; ", slabNotes)}");
            }

            // Undoing G must bring every parameter back to the baseline.
            ed.Undo(); Lap("hoàn tác G");
            var thrU = Thr();
            Chk(Diff(thr0, thrU) == 0, $"hoàn tác TKKC G: thông số loại về như cũ ({Diff(thr0, thrU)} khác)");

            ctl.Submit("TKKC"); ctl.Submit("");   // tự thiết kế
            Lap("TKKC");
            var plan2 = ScriptCmds.LastKcPlan;
            var thr1 = Thr();

            // Saves the last design report as UTF-8 with a byte-order mark.
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "tkkc_baocao.txt"), ScriptCmds.LastKcDesignReport ?? "", new UTF8Encoding(true));
            int check2 = ScriptCmds.LastCheck?.Count(x => !x.Ok) ?? -1;
            var ana = ScriptCmds.LastAnalysis;
            // The ratios GX and GY may not exceed 1 and θ may not exceed 0.2 (each with a tiny
            // tolerance), no failures are listed and re-analysis finds no failing member.
            Chk(plan2 != null && plan2.Error == null && plan2.GX <= 1.000000001 && plan2.GY <= 1.000000001
                && plan2.Fail.Count == 0 && check2 == 0 && ana != null && ana.ThetaX <= 0.200000001 && ana.ThetaY <= 0.200000001,
                "TKKC: " + (plan2 == null ? "-" :
                $"{plan2.Iter} vòng, {plan2.Analyses} lần phân tích, {Math.Round(plan2.Ms)} ms; độ cứng ngang X " +
                $"{(plan2.G0X * 100).ToString("0", IC)} → {(plan2.GX * 100).ToString("0", IC)} %, " +
                $"Y {(plan2.G0Y * 100).ToString("0", IC)} → {(plan2.GY * 100).ToString("0", IC)} %; θ PTKC lại X / Y " +
                $"{(ana != null ? ana.ThetaX.ToString("0.000", IC) + " / " + ana.ThetaY.ToString("0.000", IC) : "-")}; bê tông " +
                $"{plan2.Vol0.ToString("0.00", IC)} → {plan2.Vol.ToString("0.00", IC)} m³; " +
                $"{plan2.Types.Count(t => t.Skip == null && t.SecChanged)} loại đổi tiết diện; PTKC lại {check2} THIẾU" +
                $"{(plan2.Fail.Count > 0 ? " — " + string.Join(" | ", plan2.Fail) : "")}") + $" — {ctl.Message}");
            // A fresh analysis of the edited drawing must match the design loop's last iteration:
            // periods and Fb within 1e-6 relative and the same element count. Skipped when any of
            // them is null.
            if (plan2 != null && ana != null && plan2.Last != null)
                Chk(Rel(ana.T1x, plan2.Last.T1x) < 1e-6 && Rel(ana.T1y, plan2.Last.T1y) < 1e-6
                    && Rel(ana.FbX, plan2.Last.FbX) < 1e-6 && Rel(ana.FbY, plan2.Last.FbY) < 1e-6 && ana.Elems.Count == plan2.Last.Elems.Count,
                    $"dựng lại từ bản vẽ đã sửa = lần lặp cuối: T1 X {ana.T1x.ToString("0.000000", IC)} / {plan2.Last.T1x.ToString("0.000000", IC)}, Y {ana.T1y.ToString("0.000000", IC)} / {plan2.Last.T1y.ToString("0.000000", IC)} s, Fb X {ana.FbX.ToString("0.000", IC)} / {plan2.Last.FbX.ToString("0.000", IC)} kN, {ana.Elems.Count} phần tử");

            // Kiểm tra lại công thức thiết kế bằng sách, không dùng lại cùng một đường tính.
            int dChanged = 0, dSpaceBad = 0, dRebarBad = 0, dMissing = 0;
            string wrongExample = "";
            foreach (var row in plan2.Types.Where(t => t.Skip == null))
            {
                // A member missing from thr1 counts every planned key as changed.
                foreach (var kv in row.New)
                    if (!thr1.ContainsKey(row.Id) || Math.Abs(thr1[row.Id][kv.Key] - kv.Value) > 1e-9) dChanged++;
                var P = row.New;
                double b = P["b"], h = P["h"];
                if (row.Col)
                {
                    // Bar count with corners counted once: 2·nB plus 2·(nH−2); e.g. nB 3, nH 4
                    // gives 10.
                    double a2 = P["nB"] * 2 + Math.Max(0, P["nH"] - 2) * 2;
                    if (a2 * Ab(P["dM"]) * 1.0001 < row.ReqTop) dMissing++;
                    foreach (var side in new[] { Tuple.Create(b, P["nB"]), Tuple.Create(h, P["nH"]) })
                    {
                        // Centre spacing across one face; e.g. 300 − 2·(25+8) − 20 over 2 gives
                        // 107, leaving 87 clear of 20 mm bars. With one bar the division gives
                        // infinity and counts as bad.
                        var s = (side.Item1 - 2 * (25 + P["dd"]) - P["dM"]) / (side.Item2 - 1);
                        if (s > 400.001 || s - P["dM"] < Math.Max(P["dM"], 50) - 1e-6) dSpaceBad++;
                    }
                    // Tie rules: dd ≥ dM/4, s2 ≤ 15·dM, s1 ≤ 175.
                    if (P["dd"] < P["dM"] / 4 - 1e-9 || P["s2"] > 15 * P["dM"] + 1e-9 || P["s1"] > 175.000000001) dRebarBad++;
                }
                else
                {
                    // The 1.0001 factor lets a provided area up to 0.01% short still pass.
                    if ((P["nTop"] * Ab(P["dTop"]) + P["nG1"] * Ab(P["dG1"])) * 1.0001 < row.ReqTop ||
                        (P["nBot"] * Ab(P["dBot"]) + P["nN1"] * Ab(P["dN1"])) * 1.0001 < row.ReqBot) dMissing++;
                    foreach (var side in new[] { true, false })
                    {
                        double n = side ? P["nTop"] + P["nG1"] : P["nBot"] + P["nN1"];
                        double d = side ? Math.Max(P["dTop"], P["nG1"] > 0 ? P["dG1"] : 0)
                                       : Math.Max(P["dBot"], P["nN1"] > 0 ? P["dN1"] : 0);
                        double area = side ? P["nTop"] * P["dTop"] + P["nG1"] * P["dG1"] : P["nBot"] * P["dBot"] + P["nN1"] * P["dN1"];
                        // One row must fit: bar diameters plus (n−1) gaps of max(d, 30 top / 25
                        // bottom) within b − 2·(25 + max(6, dd)); e.g. b 250, dd 8 leaves 184, and
                        // three 20 mm top bars need 120.
                        if (area + (n - 1) * Math.Max(d, side ? 30 : 25) > b - 2 * (25 + Math.Max(6, P["dd"])) + 1e-6) dSpaceBad++;
                    }
                    double hd = h - 50, q = 0.9, ndd = 2;
                    // Zero when V·1000 ≤ 0.5·q·b·hd; else max((V·1000 − 0.75·q·b·hd)/(1.5·hd),
                    // 0.25·q·b). E.g. b 220, h 500, V 150 kN: (150000 − 66825)/675 ≈ 123.2 N/mm.
                    double qneed = row.V * 1000 <= 0.5 * q * b * hd ? 0 : Math.Max((row.V * 1000 - 0.75 * q * b * hd) / (1.5 * hd), 0.25 * q * b);
                    // Stirrup capacity with two legs; e.g. dd 8 at s1 100 gives 340·50.27/100 ≈
                    // 170.9 N/mm, enough for 123.2.
                    double qsw = 170.0 * ndd * Ab(P["dd"]) / P["s1"];
                    if (qsw < qneed * 0.9999 || P["s1"] > Math.Min(h / 4, 225) + 1e-9 || P["s2"] < P["s1"])
                    {
                        dRebarBad++;
                        // Only the first example is kept, pass or fail, so a later failure adds no
                        // detail once a passing example exists.
                        if (wrongExample.Length == 0)
                            wrongExample = $" ({row.Name}: qsw {qsw.ToString("0.0", IC)} / cần {qneed.ToString("0.0", IC)}, s1 {P["s1"]})";
                    }
                    else if (wrongExample.Length == 0 && row.V > 0)
                        wrongExample = $" (vd {row.Name} Q {row.V.ToString("0.0", IC)} kN: qsw {qsw.ToString("0.0", IC)} ≥ cần {qneed.ToString("0.0", IC)} N/mm, Ø{P["dd"]} a{P["s1"]})";
                }
            }
            Chk(dChanged == 0 && dSpaceBad == 0 && dRebarBad == 0 && dMissing == 0,
                $"thông số loại = kế hoạch ({dChanged} khác), thép đủ ({dMissing} thiếu), đặt vừa ({dSpaceBad} không vừa), đai đúng công thức tay ({dRebarBad} sai)" + wrongExample);

            // Undo/Redo/lưu/mở lại
            ed.Undo();
            // Undo must restore the baseline, and redo must restore the designed values.
            var thrAfterUndo = Thr(); ed.Redo();
            var thrAfterRedo = Thr(); Lap("hoàn tác + làm lại");
            Chk(Diff(thr0, thrAfterUndo) == 0 && Diff(thr1, thrAfterRedo) == 0,
                $"hoàn tác TKKC → thông số cũ ({Diff(thr0, thrAfterUndo)} khác), làm lại → mới ({Diff(thr1, thrAfterRedo)} khác)");

            string path = System.IO.Path.Combine(dir, "kcdesign.dwg");
            DalmerixCad.Save(doc, path);
            // Reopens the saved file in a new document and controller, reusing the first view.
            var doc2 = DalmerixCad.Open(path);
            var ed2 = new CadEditor(doc2, CadScene.From(doc2, "kcdesign2"));
            var ctl2 = new EditController();
            ctl2.Attach(ed2, view);
            Lap("lưu + mở");
            ctl2.Submit("PTKC"); ctl2.Submit("");
            Lap("PTKC mở lại");
            int check3 = ScriptCmds.LastCheck?.Count(x => !x.Ok) ?? -1;
            ctl2.Submit("TKKC"); ctl2.Submit("");
            Lap("TKKC lần hai");
            var plan3 = ScriptCmds.LastKcPlan;
            // After reload, the analysis must find no failing member and a second design must
            // propose no changes.
            Chk(check3 == 0 && plan3 != null && plan3.Error == null && plan3.Changes().Count == 0,
                $"lưu → mở lại: PTKC {check3} THIẾU; TKKC lần hai: {(plan3 != null ? plan3.Changes().Count + " loại cần sửa, " + plan3.Analyses + " lần phân tích" : "-")} — {ctl2.Message}");
        }
        catch (Exception ex)
        {
            // Any exception is logged in full and counted as a single failure on top of those
            // already counted.
            Chk(false, "LỖI: " + ex);
        }
        return bad;
    }
}
