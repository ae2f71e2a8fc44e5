/*
 * Runs a self-test of the Vietnamese spell checker and the DIMINSPECT command, logging pass/fail
 * lines to report.txt in dir and to the console, and returns 0 only when no check failed. Checks
 * run in sequence: FendafenSpell is called directly, then on an optional HUONG_DAN.md and up to
 * eight .dwg files under tests. After that, an EditController drives -SPELL and DIMINSPECT on a
 * fresh document. The stored "spell_dict" value is saved first and restored in finally, because
 * the -SPELL D step writes into it. Each DIMINSPECT check depends on the block state that the
 * previous call left on dimA.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Dalmerix.Studio;

internal static class SpellTest
{
    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        // B appends a labelled pass/fail line and counts failures in bad, and bad alone decides
        // the exit code.
        int bad = 0; void B(bool c, string s) { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; }
        // Captured before the try so the finally block can restore the user dictionary even when a
        // check throws; null is restored as an empty string.
        string? oldDict = TorvoLia.UiMem.Get("spell_dict");
        try
        {
            // ---- Từ Việt đúng có dấu phải NẰM trong bộ từ điển ----
            string[] vt = ("người tường nguyễn quyết quyển khuya huyện giường gì gìn thuở " +
                "hoà hòa thuỷ thủy kiến trúc bê tông cốt thép mặt bằng tầng trệt cửa sổ phòng " +
                "khách ngủ bếp vệ sinh tuần khuếch quạt xoong oái").Split(' ');
            // Collects every word the checker rejects, so a failure names each false positive
            // instead of only a count.
            var vtSai = vt.Where(w => !FendafenSpell.Valid(w)).ToList();
            B(vtSai.Count == 0, $"âm tiết hợp lệ ({vt.Length})" +
                (vtSai.Count > 0 ? " — báo nhầm: " + string.Join(" ", vtSai) : ""));

            // 0) 4 loại lỗi chính
            foreach (var (sai, gio) in new[] { ("nguời", "người"), ("tuờng", "tường"), ("tưòng", "tường"), ("hoà", "") })
            {
                var iss = FendafenSpell.Check(sai);
                // An empty expected word marks a case that must report no issue at all, such as
                // "hoà" with its alternate tone placement.
                if (gio.Length == 0) B(iss.Count == 0, $"\"{sai}\" không báo lỗi");
                else B(iss.Count == 1 && FendafenSpell.Suggest(sai).Contains(gio),
                    $"\"{sai}\" lỗi, gợi ý có \"{gio}\" ({string.Join(", ", FendafenSpell.Suggest(sai))})");
            }
            // Telex chưa chuyển; viết tắt/viết hoa bỏ qua
            var mix = FendafenSpell.Check("Nhaf tuowngf dduowngf MAX box Office");
            // Expects exactly three issues in this order: all-caps "MAX", "box" and capitalised
            // "Office" must be skipped, while the three Telex-typed words get converted
            // suggestions.
            B(mix.Count == 3 && mix[0].Suggest == "Nhà" && mix[1].Suggest == "tường" && mix[2].Suggest == "đường",
                "Telex chưa chuyển: " + string.Join(", ", mix.Select(t => t.Word + "→" + t.Suggest)) +
                " (MAX / box / Office bỏ qua)");
            var loap = FendafenSpell.Check("tường của của nhà");
            B(loap.Count == 1 && loap[0].Why == "lặp từ", "lặp từ \"của của\"");

            // ---- HUONG_DAN.md: càng ít báo oan càng tốt ----
            string? dan = null;
            foreach (var c in new[] { Path.Combine(Directory.GetCurrentDirectory(), "HUONG_DAN.md"),
                                      Path.Combine(AppContext.BaseDirectory, "HUONG_DAN.md") })
                if (File.Exists(c)) { dan = c; break; }
            if (dan != null)
            {
                string noi = File.ReadAllText(dan);
                var hddReal = FendafenSpell.Check(noi);
                // Counts letter runs as words; the check below allows one issue per 500 words with
                // integer division, so a 1,200-word file tolerates 2 and a file under 500 words
                // tolerates none.
                int nchu = Regex.Matches(noi, @"\p{L}+").Count;
                var hddTop = hddReal.GroupBy(i => $"{i.Word} ({i.Why}{(i.Suggest.Length > 0 ? " → " + i.Suggest : "")})")
                    .OrderByDescending(g => g.Count()).Take(40).Select(g => g.Key + " ×" + g.Count());
                B(hddReal.Count <= nchu / 500,
                    $"HUONG_DAN.md: {hddReal.Count} chỗ báo / {nchu} chữ");
                log.AppendLine("    " + string.Join("\n    ", hddTop));
            }
            else log.AppendLine("  (bỏ qua HUONG_DAN.md: không thấy)");

            // ---- độ chính xác thực địa: file .dwg có sẵn trong tests/ ----
            string tdir = Path.Combine(Directory.GetCurrentDirectory(), "tests");
            // Files are sorted and capped at eight so runs are repeatable; a file that fails to
            // open only logs its message, and these files add counts to the log but no pass/fail
            // check.
            if (Directory.Exists(tdir))
                foreach (string dwgp in Directory.GetFiles(tdir, "*.dwg")
                    .OrderBy(x => x).Take(8))
                    try
                    {
                        var doc = DalmerixCad.Open(dwgp); var edr = new CadEditor(doc, CadScene.From(doc, "sp"));
                        var hits = ScriptCmds.TextHits(edr, doc.Entities);
                        var flagged = hits.SelectMany(h => FendafenSpell.Check(ScriptCmds.SpellPlain(h.Get())))
                            .ToList();
                        log.AppendLine($"    {Path.GetFileName(dwgp)}: {hits.Count} chỗ có chữ, {flagged.Count} báo — " +
                            string.Join(", ", flagged.GroupBy(i => i.Word + (i.Suggest.Length > 0 ? "→" + i.Suggest : "")).OrderByDescending(g => g.Count()).Take(12)
                                .Select(g => $"{g.Key}×{g.Count()}")));
                    }
                    catch (Exception e) { log.AppendLine($"    {Path.GetFileName(dwgp)}: {e.Message}"); }

            // Empties the user dictionary so earlier additions cannot hide issues from the -SPELL
            // checks below.
            TorvoLia.UiMem.Set("spell_dict", "");
            var doc2 = DalmerixCad.NewDocument(); var ed = new CadEditor(doc2, CadScene.From(doc2, "spell"));
            var ctl = new EditController(); ctl.Attach(ed, new ViewXf { W = 1600, H = 1000, K = 0.1, Cx = 0, Cy = 0 });
            // Submits the tokens, keeps the message, then escapes up to twice so a command still
            // waiting for input cannot swallow the next run's tokens.
            Func<string[], string> run = toks => { foreach (var t in toks) ctl.Submit(t); string msg = ctl.Message ?? ""; if (!ctl.IsIdle) { ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); } return msg; };
            var t1 = new ACadSharp.Entities.TextEntity { Value = "Tuờng gạch nhaf của của tôi", Height = 100, InsertPoint = new CSMath.XYZ(0, 0, 0) };
            var t2 = new ACadSharp.Entities.MText { Value = "{\\fArial|b0;Phòng\\Pngủ} và tuờng", Height = 100, InsertPoint = new CSMath.XYZ(0, 500, 0) };
            ed.AddEntities(new() { t1, t2 }, "chữ");
            // Four issues are expected: "Tuờng", "nhaf" and the repeated "của" in t1, and "tuờng"
            // in t2; the MText formatting codes must add none.
            string mo = run(new[] { "-SPELL", "L" });
            B(mo.Contains("4 lỗi"), "SPELL L (liệt kê): " + mo);
            // Each "C" accepts one of the four corrections; the expected values show the duplicate
            // word dropped and the MText format codes left intact.
            string d = run(new[] { "-SPELL", "T", "C", "C", "C", "C" });
            B(t1.Value == "Tường gạch nhà của tôi" && t2.Value == "{\\fArial|b0;Phòng\\Pngủ} và tường",
                $"SPELL sửa: \"{t1.Value}\" / \"{t2.Value}\" — {d}");
            // A single Undo must revert all four edits, so the corrections have to be recorded as
            // one step.
            ed.Undo(); B(t1.Value == "Tuờng gạch nhaf của của tôi", "hoàn tác SPELL (một bước)");
            // After the undo, "D" must add the first flagged word to the user dictionary; the
            // remaining tokens answer the later prompts.
            run(new[] { "-SPELL", "T", "D", "B", "B", "C" });
            B((TorvoLia.UiMem.Get("spell_dict") ?? "").Contains("tuờng"), "D thêm vào từ điển người dùng");

            // SpellCheck (hộp SPELL) dùng bộ từ điển vi-Lorlefen
            var sp = SpellCheck.Open(null, out _);
            // Two issues are expected here, "Tuờng" and "nhaf", because this sentence has no
            // repeated word.
            var ketqua = sp?.Check("Tuờng gạch nhaf của tôi");
            B(SpellCheck.Languages().Contains("vi-Lorlefen") && sp != null && ketqua!.Count == 2 &&
              (sp.Suggest("Tuờng").FirstOrDefault() == "Tường"),
              $"SpellCheck (hộp SPELL): ngôn ngữ {sp?.Language ?? "-"}, {ketqua?.Count ?? 0} từ sai, gợi ý {string.Join(", ", sp?.Suggest("Tuờng") ?? [])}");

            var dimA = KtDims.Aligned(new CSMath.XYZ(0, -2000, 0), new CSMath.XYZ(3000, -2000, 0), 1500, -2500);
            KtDims.Add(ed, new List<ACadSharp.Entities.Dimension> { dimA }, "dim");
            // Returns -1 when the dimension has no block, so a missing block fails the arc check
            // instead of throwing.
            int Cung() => dimA.Block == null ? -1 : dimA.Block.Entities.OfType<ACadSharp.Entities.Arc>().Count();
            List<string> Nhan() => dimA.Block != null
                ? dimA.Block.Entities.OfType<ACadSharp.Entities.MText>().Select(x => x.Value).ToList()
                : new List<string>();
            // Baseline line count taken before any inspection, so later checks measure added frame
            // lines relative to it.
            int NetVePelroro = dimA.Block!.Entities.OfType<ACadSharp.Entities.Line>().Count();

            // Selects the dimension with two corner points around the point 1500,-2500 given to
            // Aligned; the empty token ends selection, and the last tokens must yield two arcs,
            // label A and 100%.
            string sds = run(new[] { "DIMINSPECT", "C", "1400,-2600", "1600,-2400", "", "R", "A", "100%" });
            B(Cung() == 2 && Nhan().Contains("A") && Nhan().Contains("100%"),
              $"DIMINSPECT tròn: 2 cung, nhãn A, 100% ({string.Join(" | ", Nhan())}) — {sds}");
            // Switching to the pointed shape must remove both arcs and add exactly eight lines
            // over the baseline, with label B and 50%.
            run(new[] { "DIMINSPECT", "C", "1400,-2600", "1600,-2400", "", "A", "B", "50%" });
            B(Cung() == 0 && dimA.Block.Entities.OfType<ACadSharp.Entities.Line>().Count() == NetVePelroro + 8 &&
                Nhan().Contains("50%"),
                $"DIMINSPECT góc nhọn: 8 nét khung + vách ({dimA.Block.Entities.OfType<ACadSharp.Entities.Line>().Count() - NetVePelroro})");

            string f = Path.Combine(dir, "spelltest.dwg");
            DalmerixCad.Save(doc2, f);
            // Reopening from disk checks that the inspection data survive a save: InspectOf must
            // return 2, "B" and "50%".
            var dimB = DalmerixCad.Open(f).Entities.OfType<ACadSharp.Entities.Dimension>().FirstOrDefault();
            B(dimB is not null && DimGen.InspectOf(dimB, out int rr, out string kk, out string pp) && rr == 2 && kk == "B" && pp == "50%",
              "lưu → mở lại: kiểm tra góc nhọn / B / 50%");
            // "X" removes the inspection, so the arcs, the 50% label and every extra line must be
            // gone.
            run(new[] { "DIMINSPECT", "C", "1400,-2600", "1600,-2400", "", "X" });
            B(Cung() == 0 && !Nhan().Contains("50%") &&
              dimA.Block.Entities.OfType<ACadSharp.Entities.Line>().Count() == NetVePelroro, "DIMINSPECT X bỏ kiểm tra");
        }
        catch (Exception ex) { B(false, "ngoại lệ: " + ex); }
        finally { TorvoLia.UiMem.Set("spell_dict", oldDict ?? ""); }
        log.AppendLine($"spelltest: {(bad == 0 ? "ĐẠT" : bad + " lỗi")}");
        // Written as UTF-8 with a byte-order mark so the Vietnamese text is detected as UTF-8 by
        // readers that rely on it.
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new UTF8Encoding(true));
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }
}
