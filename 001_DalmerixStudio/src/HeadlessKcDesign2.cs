/*
 * Runs a scripted end-to-end test of the structural design commands without a user interface, and
 * returns how many checks failed. It copies a source drawing into a test folder and opens it in an
 * editor driven by an edit controller. It enlarges every column and beam, then runs the design
 * command as a preview, as an in-place reduction and as a level-grouped split. After each run it
 * compares the drawing's type parameters, the static results in ScriptCmds and undo/redo behaviour
 * against the plan. A save-and-reopen round follows, then a footing-design round on a second
 * drawing.
 */
using ACadSharp;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Dalmerix.Studio;

/// <summary>Kiểm thử không giao diện: TKKC thường (N — tự tách loại cột theo nhóm tầng) và TKMONG (XT móng).</summary>
internal static class HeadlessKcDesign2
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Relative difference of a from b; the 1e-12 floor stops a zero b from dividing by zero. For
    /// example, Rel(1.001, 1) = 0.001.
    /// </summary>
    static double Rel(double a, double b) => Math.Abs(a - b) / Math.Max(1e-12, Math.Abs(b));
    /// <summary>
    /// Formats with invariant culture so the log always uses a dot as decimal separator; the
    /// default pattern gives two decimals.
    /// </summary>
    static string F(double v, string f = "0.00") => v.ToString(f, IC);

    /// <summary>
    /// Writes each check to log and returns the failure count, where 0 means every check passed;
    /// dwgFoot may be null, which fails one check and skips the footing stage.
    /// </summary>
    public static int Run(string dir, string dwg, string? dwgFoot, StringBuilder log)
    {
        int bad = 0;
        // Records one check: prints a pass or fail marker before the text and counts each failure
        // in bad.
        void Eval(bool c, string s) { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; }
        Directory.CreateDirectory(dir);

        try
        {
            // ===== bản vẽ nguồn: chép sang thư mục kiểm thử rồi mở
            string dwg2 = Path.Combine(dir, "kcdesign2_nguon.dwg");
            // Overwrites any copy left by an earlier run, so the source drawings themselves are
            // never opened or saved.
            File.Copy(dwg, dwg2, true); File.SetLastWriteTime(dwg2, DateTime.Now);
            var doc = DalmerixCad.Open(dwg2);
            var ed = new CadEditor(doc, CadScene.From(doc, "kcdesign2"));
            var ctl = new EditController();
            // The same view transform is reused for every controller created later in the test.
            var vx = new ViewXf { W = 1600, H = 1000 }; vx.Fit(-10000, -10000, 400000, 100000);
            ctl.Attach(ed, vx);
            Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);
            // Snapshots, per column or beam type Id, every key in the design key list; a key the
            // type lacks becomes NaN, so missing keys can still be compared.
            Func<Dictionary<string, Dictionary<string, double>>> Prof = () => KcMembers.ProjectOf(doc).Items.Where(i => i.Type == "cot" || i.Type == "dam")
                .ToDictionary(i => i.Id, i => i.Type == "cot"
                    ? KcAutoDesign.ColKeys.ToDictionary(k => k, k => i.P.TryGetValue(k, out var v) ? v : double.NaN)
                    : KcAutoDesign.BeamKeys.ToDictionary(k => k, k => i.P.TryGetValue(k, out var v) ? v : double.NaN));
            // Counts differences from a to b: 1000 if the type counts differ, plus one for each
            // parameter of a that is missing in b or differs by 1e-9 or more. Two NaNs count as
            // equal, but NaN against a number counts as a difference. Keys present only in b are
            // seen only through the count penalty.
            Func<Dictionary<string, Dictionary<string, double>>, Dictionary<string, Dictionary<string, double>>, int> ProfDiff = (a, b) =>
                (a.Count != b.Count ? 1000 : 0) + a.Sum(kv => kv.Value.Count(p => !b.ContainsKey(kv.Key) || !b[kv.Key].TryGetValue(p.Key, out var v) || (!(Math.Abs(v - p.Value) < 1e-9) && !(double.IsNaN(v) && double.IsNaN(p.Value)))));
            Stopwatch swT = Stopwatch.StartNew();
            // Logs the time since the previous marker and restarts the stopwatch, so each label
            // shows the duration of that stage alone.
            Action<string> T = name => { log.AppendLine($"    [{name} " + swT.Elapsed.TotalSeconds.ToString("0.0", IC) + " s]"); swT.Restart(); };
            // Feeds the analysis command a fixed answer sequence, so the model is set up before
            // any design runs.
            foreach (var c in new[] { "PTKC", "T", "C", "0.95", "B", "1.4", "0.85", "C", "0.1", "C", "3.3", "1", "P", "C", "K" }) ctl.Submit(c);
            var proj = KcMembers.ProjectOf(doc);
            // Enlarges every column to 500×600 and every beam to h 700 so the design has room to
            // shrink them.
            var m0 = proj.Items.Where(i => i.Type == "cot").ToDictionary(i => i.Id, _ => (Dictionary<string, double>)new() { ["b"] = 500, ["h"] = 600 });
            foreach (var i in proj.Items.Where(i => i.Type == "dam")) m0[i.Id] = new() { ["h"] = 700 };
            // End runs in finally so the enlargement always closes as one undo step; later undo
            // checks compare back to this state.
            ed.Begin("Phồng tiết diện"); try { KcMembers.ApplyTypes(ed, m0, null); } finally { ed.End(); }
            T("phồng tiết diện");
            // prof is the enlarged baseline, and nTypes is the column plus beam type count every
            // later run is measured against.
            var prof = Prof(); int nTypes = prof.Count;
            // ===== TKKC XR: xem trước, bản vẽ không đổi
            ctl.Submit("TKKC"); ctl.Submit("XR"); T("TKKC XR");
            // ScriptCmds keeps only the latest command's results, so each is read right after its
            // command.
            var rr = ScriptCmds.LastKcPlan;
            // The preview must produce a plan with at least one reduction step and a smaller
            // concrete volume, while leaving the drawing parameters unchanged.
            Eval(rr != null && rr.Error == null && ProfDiff(prof, Prof()) == 0 && rr.LogDown.Count > 0 && rr.Vol < rr.Vol0,
                $"TKKC XR (xem trước giảm): {(rr != null ? rr.LogDown.Count + " bước giảm, bê tông " + F(rr.Vol0) + " → " + F(rr.Vol) + " m³" : "-")}, bản vẽ không đổi — {ctl.Message}");
            ctl.Submit("TKKC"); ctl.Submit("R"); T("TKKC R");
            var pr = ScriptCmds.LastKcPlan; var sR = Prof();
            var aR = ScriptCmds.LastAnalysis;
            // A missing check list gives -1, which fails the == 0 test.
            int failR = ScriptCmds.LastCheck?.Count(x => !x.Ok) ?? -1;
            // The report is saved with a UTF-8 byte-order mark; a null report writes an empty
            // file.
            File.WriteAllText(Path.Combine(dir, "tkkc_R_baocao.txt"), ScriptCmds.LastKcDesignReport ?? "", new UTF8Encoding(true));
            // Lower limits for every type the plan did not skip: columns at least 200 on b and h;
            // beams at least 250 deep and no narrower in h than in b.
            bool lowerR = pr != null && pr.Types.Where(t => t.Skip == null).All(t => t.Col ? t.New["b"] >= 200 - 1e-9 && t.New["h"] >= 200 - 1e-9
                : t.New["h"] >= 250 - 1e-9 && t.New["h"] >= t.New["b"] - 1e-9);
            // Applied reduction must cut volume below 85 % of the start, keep both stiffness
            // ratios at or below 1, leave no failing member, split no types and keep the type
            // count.
            Eval(pr != null && pr.Error == null && pr.Fail.Count == 0 && pr.Vol < 0.85 * pr.Vol0 && pr.GX <= 1 + 1e-9 && pr.GY <= 1 + 1e-9
                && failR == 0 && lowerR && pr.Splits().Count == 0 && sR.Count == nTypes,
                $"TKKC R: {(pr != null ? $"bê tông {F(pr.Vol0)} → {F(pr.Vol)} m³ (−{F((1 - pr.Vol / pr.Vol0) * 100, "0.0")} %), {pr.LogDown.Count} bước giảm, {pr.Log.Count} bước tăng lại, độ cứng ngang X {F(pr.GX * 100, "0")} % / Y {F(pr.GY * 100, "0")} %, PTKC lại {failR} THIẾU, tiết diện ≥ giới hạn dưới: {(lowerR ? "đạt" : "SAI")}" + (pr.Fail.Count > 0 ? " — " + string.Join(" | ", pr.Fail) : "") : "-")} — {ctl.Message}");
            // Runs only when both results exist: re-analysing the drawing must reproduce the last
            // design iteration's periods (relative 1e-6) and element count.
            if (pr != null && aR != null && pr.Last != null)
                Eval(Rel(aR.T1x, pr.Last.T1x) < 1e-6 && Rel(aR.T1y, pr.Last.T1y) < 1e-6 && aR.Elems.Count == pr.Last.Elems.Count,
                    $"R: mô hình dựng lại từ bản vẽ = lần lặp cuối (T1 X {F(aR.T1x, "0.000000")} / {F(pr.Last.T1x, "0.000000")} s)");
            // Counts planned parameters that the drawing does not hold; a type absent from the
            // drawing counts all its planned keys.
            int diffR = pr == null ? -1 : pr.Types.Where(t => t.Skip == null).Sum(t => sR.TryGetValue(t.Id, out var d0) ? t.New.Count(kv => Math.Abs(d0[kv.Key] - kv.Value) > 1e-9) : t.New.Count);
            Eval(diffR == 0, $"R: thông số loại trong bản vẽ = kế hoạch ({diffR} khác)");
            // ===== hoàn tác một bước
            ed.Undo(); T("hoàn tác R");
            Eval(ProfDiff(prof, Prof()) == 0, $"hoàn tác TKKC R: thông số loại về trạng thái phồng ({ProfDiff(prof, Prof())} khác)");
            // ===== THI CÔNG TỐI ƯU (N — tự tách loại cột theo nhóm tầng)
            ctl.Submit("TKKC"); ctl.Submit("N"); T("TKKC N");
            var pn = ScriptCmds.LastKcPlan; var sN = Prof();
            var aN = ScriptCmds.LastAnalysis;
            int failN = ScriptCmds.LastCheck?.Count(x => !x.Ok) ?? -1;
            File.WriteAllText(Path.Combine(dir, "tkkc_N_baocao.txt"), ScriptCmds.LastKcDesignReport ?? "", new UTF8Encoding(true));
            var splitted = pn != null ? pn.Splits() : new List<KcAutoDesign.TypeRes>();
            var docN = KcMembers.ProjectOf(doc);
            // Split mode must create at least one new named type per split, each with levels. The
            // type count must grow by exactly the number of splits, with no failures and stiffness
            // ratios within 1.
            bool spOk = pn != null && pn.Error == null && pn.Fail.Count == 0 && splitted.Count > 0
                && splitted.All(t => t.NewName != null && t.Levels.Length > 0)
                && sN.Count == nTypes + splitted.Count && failN == 0 && pn.GX <= 1 + 1e-9 && pn.GY <= 1 + 1e-9;
            Eval(spOk, $"TKKC N: {(pn != null ? $"{splitted.Count} loại mới theo tầng ({string.Join(", ", splitted.Take(6).Select(t => t.Name + " → " + t.NewName + " [" + t.Levels + "] " + Math.Round(t.New["b"]) + "×" + Math.Round(t.New["h"])))}{(splitted.Count > 6 ? "…" : "")}), loại cột / dầm {nTypes} → {sN.Count}, bê tông {F(pn.Vol0)} → {F(pn.Vol)} m³, PTKC lại {failN} THIẾU, độ cứng ngang X {F(pn.GX * 100, "0")} % / Y {F(pn.GY * 100, "0")} %" + (pn.Fail.Count > 0 ? " — " + string.Join(" | ", pn.Fail) : "") : "-")} — {ctl.Message}");
            // đối chiếu bản vẽ cột với kế hoạch N: mỗi loại tách xong phải là đúng tên/kích thước theo nhóm tầng
            int diffN = 0, chkN = 0, instN = 0;
            // Each split type's new name must exist in the drawing with every planned parameter
            // within 1e-9.
            foreach (var t in splitted) {
                var inst = docN.Items.FirstOrDefault(i => i.Name == t.NewName);
                if (inst == null) { diffN++; continue; }
                foreach (var kv in t.New) if (!inst.P.TryGetValue(kv.Key, out var v0) || Math.Abs(v0 - kv.Value) > 1e-9) chkN++;
            }
            var allN = KcMembers.All(doc, docN);
            // For every new or level-grouped type, counts its non-reference inserts and requires
            // that number to equal the plan's insert list.
            foreach (var t in pn.Types.Where(t => t.Skip == null && (t.NewType || t.Levels.Length > 0))) {
                string nm = t.NewType ? t.NewName : t.Name;
                int cnt = allN.Count(k => k.It.Name == nm && k.S != KcMembers.Shape.Ref); instN += cnt;
                if (cnt != t.Inserts.Count) diffN++;
            }
            Eval(diffN == 0 && chkN == 0 && instN > 0, $"N: {instN} bản chèn thuộc đúng loại theo nhóm tầng ({diffN} sai), thông số loại mới = kế hoạch ({chkN} khác)");
            // mỗi nhóm loại cùng gốc: tiết diện nhóm tầng dưới ≥ nhóm tầng trên (cột)
            int grpN = 0;
            // Within each group sharing an origin Id, in plan order, no column area may exceed the
            // previous entry's. For example, 400×500 = 200000 followed by 400×400 = 160000 passes,
            // while the reverse counts once.
            foreach (var grp in pn.Types.Where(t => t.Skip == null && t.Col && (t.NewType || t.Levels.Length > 0)).GroupBy(t => t.Id)) {
                var L = grp.ToList();
                for (int j = 1; j < L.Count; j++) if (L[j].New["b"] * L[j].New["h"] > L[j - 1].New["b"] * L[j - 1].New["h"] + 1e-6) grpN++;
            }
            // Split mode may use at most 2 % more concrete than the R plan.
            Eval(grpN == 0 && pr != null && pn.Vol <= pr.Vol * 1.02, $"N: cột nhóm tầng trên không lớn hơn nhóm dưới ({grpN} ngược), bê tông {F(pn.Vol)} ≤ phương án R {(pr != null ? F(pr.Vol) : "-")} m³");
            if (pn != null && aN != null && pn.Last != null)
                Eval(Rel(aN.T1x, pn.Last.T1x) < 1e-6 && Rel(aN.T1y, pn.Last.T1y) < 1e-6 && aN.Elems.Count == pn.Last.Elems.Count,
                    $"N: mô hình dựng lại từ bản vẽ (đã tách loại) = lần lặp cuối (T1 X {F(aN.T1x, "0.000000")} / {F(pn.Last.T1x, "0.000000")} s)");
            // Undo must give back the enlarged baseline, since R was already undone before N ran,
            // and Redo must restore N's parameters exactly.
            ed.Undo(); var rA = Prof(); ed.Redo(); var rB = Prof(); T("hoàn tác + làm lại N");
            Eval(ProfDiff(prof, rA) == 0 && ProfDiff(sN, rB) == 0,
                $"hoàn tác TKKC N → {rA.Count} loại như lúc phồng ({ProfDiff(prof, rA)} khác), làm lại → {rB.Count} loại ({ProfDiff(sN, rB)} khác)");
            // ===== lưu → mở lại: PTKC / TKKC thường không biến đổi
            string sv = Path.Combine(dir, "kcdesign2.dwg");
            // The reopened copy gets its own editor and controller, so the checks read only what
            // was saved.
            DalmerixCad.Save(doc, sv);
            var docM = DalmerixCad.Open(sv);
            var edM = new CadEditor(docM, CadScene.From(docM, "kcdesign2b"));
            var ctlM = new EditController(); ctlM.Attach(edM, vx);
            T("lưu + mở");
            // Empty answers take the defaults: re-analysis must find no failing member, and the
            // default design run must propose no changes.
            ctlM.Submit("PTKC"); ctlM.Submit(""); T("PTKC mở lại");
            int diffM = ScriptCmds.LastCheck?.Count(x => !x.Ok) ?? -1;
            ctlM.Submit("TKKC"); ctlM.Submit(""); T("TKKC thường sau N");
            var pm = ScriptCmds.LastKcPlan;
            Eval(diffM == 0 && pm != null && pm.Error == null && pm.Changes().Count == 0,
                $"lưu → mở lại: PTKC {diffM} THIẾU; TKKC thường: {(pm != null ? pm.Changes().Count + " loại cần sửa" : "-")} — {ctlM.Message}");

            // Without the footing drawing, the footing stage is recorded as one failure and the
            // earlier result is returned.
            if (dwgFoot is null) { Eval(false, "thiếu bản vẽ có móng đơn (đối số thứ ba)"); return bad; }
            // ===== TKMONG (XT móng cho kết quả tính mặc định R = 150 kPa)
            string dwgF = Path.Combine(dir, "kcdesign2_mong.dwg");
            File.Copy(dwgFoot, dwgF, true); File.SetLastWriteTime(dwgF, DateTime.Now);
            var doc3 = DalmerixCad.Open(dwgF);
            var edF = new CadEditor(doc3, CadScene.From(doc3, "kcdesign2c"));
            var ctlF = new EditController(); ctlF.Attach(edF, vx);
            // Same snapshot shape as Prof, but for isolated footing types and the footing key
            // list.
            Func<Dictionary<string, Dictionary<string, double>>> FootProf = () => KcMembers.ProjectOf(doc3).Items.Where(i => i.Type == "don")
                .ToDictionary(i => i.Id, i => KcFootDesign.Keys.ToDictionary(k => k, k => i.P.TryGetValue(k, out var v) ? v : double.NaN));
            var fprof = FootProf();
            // Preview at R = 150: it must match columns to footings and leave the drawing
            // unchanged.
            ctlF.Submit("TKMONG"); ctlF.Submit("150"); ctlF.Submit("XT"); T("TKMONG XT");
            var pF = ScriptCmds.LastFootPlan;
            File.WriteAllText(Path.Combine(dir, "tkmong_baocao.txt"), ScriptCmds.LastFootReport ?? "", new UTF8Encoding(true));
            Eval(pF != null && pF.Error == null && pF.Types.Count > 0 && pF.Matched > 0 && ProfDiff(fprof, FootProf()) == 0,
                $"TKMONG XT (R = 150 kPa, xem trước): {(pF != null ? (pF.Error ?? $"{pF.Types.Count} loại móng đơn, {pF.Matched} / {pF.Columns} chân cột trên {pF.Footings} móng, bê tông đế {F(pF.Vol0)} → {F(pF.Vol)} m³") : "-")}, bản vẽ không đổi — {ctlF.Message}");
            // kiểm tay kế hoạch: áp lực đáy ≤ giá trị tính toán tương ứng của R, đáy tỷ lệ, chọc thủng dùng nội lực cơ bản,
            // diện tích + chiều rộng thép thực đặt đủ, bước 100…200 mm; và đế đáp ứng đủ (không thể nhỏ hơn đáp ứng)
            if (pF != null && pF.Error == null)
            {
                int press = 0, tight = 0, punch = 0, steelN = 0; string ex = "";
                // Checks only types with service loads and no note; h0 is the base depth minus 50.
                foreach (var t in pF.Types.Where(t => t.Service.Count > 0 && t.Note.Length == 0)) {
                    double ba = t.New["A"], bb0 = t.New["B"], bh = t.New["h"], h0 = bh - 50;
                    foreach (var l in t.Service) {
                        var pp = KcFootDesign.Pressure(l, ba, bb0, t.Df, 20);
                        // Entries 0, 1 and 2 are checked against 150, 180 (1.2·R) and a floor of
                        // 0.
                        if (pp[0] > 150 + 1e-6 || pp[1] > 180 + 1e-6 || pp[2] < -1e-6) press++;
                    }
                    // Tries the next smaller base: the short side 100 less, and the long side that
                    // times the old aspect ratio (clamped to 1…2), rounded up to 100. For example,
                    // old 2400×2000 and new 2000×1800 give g1 1700, k0 1.2 and long side
                    // ceil(20.4)·100 = 2100, so the trial is 2100×1700.
                    double g1 = Math.Min(ba, bb0) - 100, k0 = Math.Max(1, Math.Min(2, Math.Max(t.Old["A"], t.Old["B"]) / Math.Min(t.Old["A"], t.Old["B"])));
                    double sNear = Math.Ceiling(g1 * k0 / 100 - 1e-9) * 100, a1 = t.Old["A"] >= t.Old["B"] ? sNear : g1, b1 = t.Old["A"] >= t.Old["B"] ? g1 : sNear;
                    // If that smaller base still clears the column by 400 each way and passes
                    // every pressure check, the plan was not minimal and tight is counted.
                    if (a1 >= t.Bc + 400 - 1e-9 && b1 >= t.Hc + 400 - 1e-9 && g1 >= Math.Min(t.Bc, t.Hc) + 400 - 1e-9
                        && t.Service.All(l => { var pp = KcFootDesign.Pressure(l, a1, b1, t.Df, 20); return pp[0] <= 150 + 1e-6 && pp[1] <= 180 + 1e-6 && pp[2] >= -1e-6; })) tight++;
                    foreach (var l in t.Ultimate) {
                        // Punching resistance is Rbt times the perimeter 2(Bc+Hc+2h0) times h0
                        // over 1000. The load is N minus the uniform base reaction inside the
                        // column-plus-2h0 prism, clipped to the base.
                        double h0b = 2 * (t.Bc + t.Hc + 2 * h0), rbt = t.Rbt, vRb = rbt * h0b * h0 / 1000;
                        double qUb = l.N / (ba * bb0) * 1000000, vUb = l.N - qUb * Math.Min(ba, t.Bc + 2 * h0) * Math.Min(bb0, t.Hc + 2 * h0) / 1e6;
                        if (vUb > vRb + 1e-6) punch++;
                    }
                    // Bar counts fit the side less 100 at the given spacing. For example, B 1800
                    // with s1 150 gives floor(11.33)+1 = 12 bars; their total area must reach the
                    // required steel, and both spacings must lie within 100…200.
                    double nX = Math.Floor((bb0 - 100) / t.New["s1"] + 1e-9) + 1, nY = Math.Floor((ba - 100) / t.New["s2"] + 1e-9) + 1;
                    if (nX * Math.PI * t.New["d1"] * t.New["d1"] / 4 < t.AsX - 1e-6 || nY * Math.PI * t.New["d2"] * t.New["d2"] / 4 < t.AsY - 1e-6
                        || t.New["s1"] < 100 - 1e-9 || t.New["s1"] > 200 + 1e-9 || t.New["s2"] < 100 - 1e-9 || t.New["s2"] > 200 + 1e-9) steelN++;
                    // Only the first checked type is described in the log as an example.
                    if (ex.Length == 0) ex = $" (vd {t.Name}: N tc {Math.Round(t.Ntc)} kN → đế {Math.Round(ba)}×{Math.Round(bb0)}×{Math.Round(bh)}, p tb / max / min {Math.Round(t.PTb)} / {Math.Round(t.PMax)} / {Math.Round(t.PMin)} kPa, thép X Ø{t.New["d1"]} a{t.New["s1"]}, Y Ø{t.New["d2"]} a{t.New["s2"]})";
                }
                Eval(press == 0 && tight == 0 && punch == 0 && steelN == 0 && pF.Fail.Count == 0, $"kiểm tay kế hoạch móng: áp lực đáy đạt ({press} sai), đế nhỏ nhất ({tight} còn bớt được), chọc thủng đạt ({punch} sai), thép đủ + bước 100…200 ({steelN} sai){ex}" + (pF.Fail.Count > 0 ? " — " + string.Join(" | ", pF.Fail) : ""));
                // thi công
                int undo0 = edF.UndoCount;
                ctlF.Submit("TKMONG"); ctlF.Submit("150"); ctlF.Submit("T"); T("TKMONG T");
                var pW = ScriptCmds.LastFootPlan; var fW = FootProf();
                int diffF = pW == null ? -1 : pW.Types.Sum(t => t.New.Count(kv => !fW.ContainsKey(t.Id) || Math.Abs(fW[t.Id][kv.Key] - kv.Value) > 1e-9));
                // R must be stored in the project data under "mongR"; a missing entry leaves rmem
                // null and fails.
                KcCad.Load(doc3, null).S.TryGetValue("mongR", out var rmem);
                Eval(pW != null && pW.Error == null && diffF == 0 && edF.UndoCount == undo0 + 1 && rmem == "150",
                     $"TKMONG T: ghi {pW?.Changes().Count ?? 0} loại móng, thông số loại = kế hoạch ({diffF} khác), một bước hoàn tác, R nhớ trong dự án = {rmem} — {ctlF.Message}");
                // Two empty answers reuse the remembered R and the default mode, and must find
                // nothing left to change.
                ctlF.Submit("TKMONG"); ctlF.Submit(""); ctlF.Submit(""); T("TKMONG lần hai");
                var pF2 = ScriptCmds.LastFootPlan;
                Eval(pF2 != null && pF2.Error == null && pF2.Changes().Count == 0,
                     $"TKMONG lần hai (mặc định — chỉ sửa móng thiếu, R nhớ 150): {(pF2 != null ? pF2.Changes().Count + " loại cần sửa" : "-")} — {ctlF.Message}");
                // nền yếu: R nhỏ hơn → đế không nhỏ hơn phương án 150 (chỉ sửa loại thiếu)
                ctlF.Submit("TKMONG"); ctlF.Submit("80"); ctlF.Submit("X"); T("TKMONG nền yếu");
                var pS = ScriptCmds.LastFootPlan;
                Eval(pS != null && pS.Error == null
                     && pS.Types.Where(t => t.Service.Count > 0 && t.Note.Length == 0).All(t => t.New["A"] * t.New["B"] >= fW[t.Id]["A"] * fW[t.Id]["B"] - 1e-6)
                     && (pS.Changes().Count > 0 || pS.Fail.Count > 0),
                     $"nền yếu R = 80 kPa (xem trước, chỉ sửa móng thiếu): {(pS != null ? pS.Changes().Count + " loại phải tăng đế" + (pS.Fail.Count > 0 ? ", " + pS.Fail.Count + " KHÔNG ĐẠT (cần móng băng / cọc)" : "") : "-")}; đế không nhỏ hơn phương án R 150");
                // The check passes only if this single Undo returns the footings to the original
                // drawing; Redo then reapplies the T step.
                edF.Undo(); Eval(ProfDiff(fprof, FootProf()) == 0, $"hoàn tác TKMONG T: thông số móng như cũ ({ProfDiff(fprof, FootProf())} khác)");
                edF.Redo();
            }
        }
        catch (Exception e) { Eval(false, "LỖI: " + e); }
        return bad;
    }
}
