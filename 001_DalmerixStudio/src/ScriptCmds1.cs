/*
 * Implements interactive script commands as iterators that yield Ask prompts, and registers them
 * through the Reg* methods. After each yield the code reads c.R to choose the next step, so the
 * order of yields is the order of the dialogue. The perspective commands (plan, section,
 * elevation) each fill a KtPersp3D.Spec and pass it to PerspPlace. Other commands cover demolition
 * by phase, copying and monitoring linked models, printing frames to PDF, and purge and audit.
 * Defaults such as the cut height and the paper size are remembered between runs through
 * c.Mem/SetMem and UiMem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // PHỐI CẢNH MẶT BẰNG — chọn tầng (tầng có mặt bằng) và cao độ mặt cắt ngang.
    static IEnumerable<Ask> PerspPlanCmd(ScriptCtx c)
    {
        var doc = KcCad.Load(c.Doc);
        // Only storeys with a plan region are kept. Their 1-based position in this filtered list
        // is the number the user types, so the numbering follows the order Storeys.Get returns.
        var sts = Storeys.Get(doc).Where(t => t.HasRegion).ToList();
        if (sts.Count == 0)
        {
            c.Note("PCMB: chưa khai báo tầng (TANG — vùng mặt bằng + gốc trục từng tầng); phối cảnh dựng từ mặt bằng các tầng.");
            yield break;
        }

        // nums lists the accepted keys "1 2 … n", and desc shows each number with its storey name,
        // for example "[1 Tầng 1 / 2 Tầng 2]".
        string nums = string.Join(" ", Enumerable.Range(1, sts.Count).Select(i => i.ToString(CultureInfo.InvariantCulture)));
        string desc = "[" + string.Join(" / ", sts.Select((t, i) => (i + 1).ToString(CultureInfo.InvariantCulture) + " " + t.Name)) + "]";
        // mặc định: tầng thấp nhất không nằm dưới mặt đất
        int first = 0;
        // Picks the lowest storey with Elev >= -0.05. A below-ground first candidate is replaced
        // by any storey at or above that level. Example: elevations -3.0, 0.0, 3.2 give first=1,
        // because index 1 replaces the below-ground index 0 and 3.2 is not lower than 0.0, so the
        // default key is "2". If every storey is below ground, first stays 0.
        for (int i = 0; i < sts.Count; i++)
            if (sts[i].Elev >= -0.05 && (sts[first].Elev < -0.05 || sts[i].Elev < sts[first].Elev)) first = i;
        yield return c.Key("PHỐI CẢNH MẶT BẰNG: tầng " + desc, nums, (first + 1).ToString(CultureInfo.InvariantCulture));

        int lv = first;
        // Only a numeric key from 1 to Count changes lv. No reply, or any other text, keeps the
        // computed default.
        if (!c.R.None && c.R.Key != null && int.TryParse(c.R.Key, out int pn) && pn >= 1 && pn <= sts.Count) lv = pn - 1;

        // cao độ mặt cắt ngang tính từ sàn tầng lv
        double cutH = c.Mem("pcmb_cut", 1400);
        // The default is the remembered height, 1400 on first use. A reply of zero or less keeps
        // it. The range check runs before SetMem, so an out-of-range entry ends the command
        // without overwriting the remembered value.
        yield return c.Number("cao độ mặt cắt ngang tính từ sàn tầng (mm)", cutH, null);
        if (!c.R.None && c.R.Num > 0) cutH = c.R.Num;
        if (cutH < 300 || cutH > 6000) { c.Note("Cao độ cắt phải trong khoảng 300…6000 mm."); yield break; }
        c.SetMem("pcmb_cut", cutH);
        string lvName = sts[lv].Name.Trim();
        // Level takes lv, the index within the filtered list. Title and Key are both built from
        // the trimmed storey name.
        var sp = new KtPersp3D.Spec
        {
            K = KtPersp3D.Kind.Plan, Level = lv, CutH = cutH,
            Title = "PHỐI CẢNH MẶT BẰNG " + lvName.ToUpper(CultureInfo.CurrentCulture), Key = "MB " + lvName, H = 1700,
        };
        // PerspPlace's own prompts are passed through, so the caller sees one continuous dialogue.
        foreach (var s in PerspPlace(c, sp)) yield return s;
    }

    // PHỐI CẢNH MẶT CẮT — bản có vẽ, hoặc đường cắt mới trên mặt bằng.
    static IEnumerable<Ask> PerspSectionCmd(ScriptCtx c)
    {
        // Existing section views come back as name/value pairs holding P1, P2 and VV. The accepted
        // keys are their numbers plus "M"; the default is "1" when a view exists and "M"
        // otherwise.
        var views = PerspViews(c, false);
        string nums = string.Join(" ", Enumerable.Range(1, views.Count).Select(i => i.ToString(CultureInfo.InvariantCulture))) + " M";
        yield return c.Key("PHỐI CẢNH MẶT CẮT: mặt cắt " + PerspOpts(views, "M đường cắt mới"), nums,
            views.Count > 0 ? "1" : "M");
        // No reply falls back to the same default. Any key that is not a valid view number, "M"
        // included, leads to the new-line branch.
        string pick = c.R.None || c.R.Key == null ? (views.Count > 0 ? "1" : "M") : c.R.Key;

        var sp = new KtPersp3D.Spec { K = KtPersp3D.Kind.Section };
        string name;
        if (int.TryParse(pick, out int n) && n >= 1 && n <= views.Count)
        {
            var v = views[n - 1].Value;
            name = views[n - 1].Key;
            sp.X1 = v.P1[0]; sp.Y1 = v.P1[1]; sp.X2 = v.P2[0]; sp.Y2 = v.P2[1];
            sp.Vx = v.VV[0]; sp.Vy = v.VV[1];
        }
        else
        {
            yield return c.Point("điểm đầu đường cắt trên MẶT BẰNG");
            if (c.R.None) yield break;
            double x1 = c.R.X, y1 = c.R.Y;
            yield return c.Point("điểm cuối đường cắt", new XY(x1, y1));
            if (c.R.None) yield break;
            double x2 = c.R.X, y2 = c.R.Y;
            // Snaps the line to the dominant axis, and ties count as horizontal. Example:
            // (0,0)→(5000,800) has |dx|=5000 ≥ 800, so y2 becomes 0 and the line runs from (0,0)
            // to (5000,0).
            bool horiz = Math.Abs(x2 - x1) >= Math.Abs(y2 - y1);
            if (horiz) y2 = y1; else x2 = x1;                             // đường cắt bám trục
            // After snapping, one of the two differences is zero, so the sum is the line's length.
            // Anything under 1000 ends the command.
            if (Math.Abs(x2 - x1) + Math.Abs(y2 - y1) < 1000) { c.Note("Đường cắt quá ngắn."); yield break; }
            // hướng nhìn vuông góc đường cắt — mặc định L (lên) / P (phải)
            double vx = horiz ? 0 : 1, vy = horiz ? 1 : 0;
            // Only the two directions perpendicular to the line are offered. No reply keeps the
            // default: up for a horizontal line, right for a vertical one.
            yield return c.Key("hướng nhìn [" + (horiz ? "L lên / X xuống" : "T trái / P phải") + "]",
                horiz ? "L X" : "T P", horiz ? "L" : "P");
            if (!c.R.None)
            {
                if (c.R.Is("L")) { vx = 0; vy = 1; }
                else if (c.R.Is("X")) { vx = 0; vy = -1; }
                else if (c.R.Is("T")) { vx = -1; vy = 0; }
                else if (c.R.Is("P")) { vx = 1; vy = 0; }
            }
            yield return c.Text("tên mặt cắt", "A-A");
            // An empty or whitespace name falls back to "A-A".
            name = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? "A-A" : c.R.Text.Trim();
            sp.X1 = x1; sp.Y1 = y1; sp.X2 = x2; sp.Y2 = y2; sp.Vx = vx; sp.Vy = vy;
        }
        sp.Title = "PHỐI CẢNH MẶT CẮT " + name.ToUpper(CultureInfo.CurrentCulture);
        sp.Key = "MC " + name;
        foreach (var s in PerspPlace(c, sp)) yield return s;
    }

    // PHỐI CẢNH MẶT ĐỨNG — bản có vẽ, hoặc đường mới (hướng nhìn vào nhà)
    static IEnumerable<Ask> PerspElevCmd(ScriptCtx c)
    {
        // Same selection scheme as the section command, but PerspViews is asked for elevation
        // views.
        var views = PerspViews(c, true);
        string nums = string.Join(" ", Enumerable.Range(1, views.Count).Select(i => i.ToString(CultureInfo.InvariantCulture))) + " M";
        yield return c.Key("PHỐI CẢNH MẶT ĐỨNG: mặt đứng " + PerspOpts(views, "M theo hướng nhìn"), nums,
            views.Count > 0 ? "1" : "M");
        string pick = c.R.None || c.R.Key == null ? (views.Count > 0 ? "1" : "M") : c.R.Key;

        var sp = new KtPersp3D.Spec { K = KtPersp3D.Kind.Elev };
        string name;
        if (int.TryParse(pick, out int n) && n >= 1 && n <= views.Count)
        {
            var v = views[n - 1].Value;
            name = views[n - 1].Key;
            sp.X1 = v.P1[0]; sp.Y1 = v.P1[1]; sp.X2 = v.P2[0]; sp.Y2 = v.P2[1];
            sp.Vx = v.VV[0]; sp.Vy = v.VV[1];
            // HasLine is set only when an existing elevation is reused; a new elevation leaves it
            // at its default.
            sp.HasLine = true;
        }
        else
        {
            yield return c.Key("hướng nhìn vào nhà [L lên / X xuống / T trái / P phải]", "L X T P", "L");
            // T maps to (-1,0), P to (1,0), L to (0,1) and X to (0,-1). No reply counts as L.
            string d = c.R.None || c.R.Key == null ? "L" : c.R.Key.ToUpperInvariant();
            sp.Vx = d == "T" ? -1 : d == "P" ? 1 : 0;
            sp.Vy = d == "L" ? 1 : d == "X" ? -1 : 0;
            // nhìn lên = MẶT ĐỨNG CHÍNH
            string def = d == "L" ? ElevMbName : d == "X" ? "MẶT ĐỨNG SAU"
                       : d == "P" ? "MẶT ĐỨNG BÊN TRÁI" : "MẶT ĐỨNG BÊN PHẢI";
            // The suggested name follows the chosen direction, with ElevMbName used for L.
            yield return c.Text("tên mặt đứng", def);
            name = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? def : c.R.Text.Trim();
            // Both endpoints are set to the centre of the first storey region that has one, so the
            // spec carries a point rather than a line. With no such storey, the coordinates keep
            // their defaults.
            var sh = Storeys.Get(KcCad.Load(c.Doc)).FirstOrDefault(t => t.HasRegion);
            if (sh != null)                                                // đường nhìn qua tâm nhà
            {
                sp.X1 = sp.X2 = (sh.X0 + sh.X1) / 2;
                sp.Y1 = sp.Y2 = (sh.Y0 + sh.Y1) / 2;
            }
        }
        string U = name.ToUpper(CultureInfo.CurrentCulture);
        // When the normalized upper-cased name already starts with "MAT DUNG", the title is not
        // given the elevation prefix a second time.
        sp.Title = "PHỐI CẢNH " + (KtSheetArch.Norm(U).StartsWith("MAT DUNG") ? U : "MẶT ĐỨNG " + U);
        sp.Key = "MD " + name;
        foreach (var s in PerspPlace(c, sp)) yield return s;
    }

    static void RegPhase()
    {
        // Each call passes a command name, a display title, a space-separated list of names that
        // can be typed, and the handler.
        Reg("GIAIDOAN", "GIAI ĐOẠN", "GIAIDOAN PHASES PHASE", PhaseCmd);
        Reg("PHADO", "PHÁ DỠ", "PHADO DEMOLISH", DemolishCmd);
        Reg("PHUONGAN", "PHƯƠNG ÁN THIẾT KẾ", "PHUONGAN DESIGNOPTIONS", OptionCmd);
        Reg("NHOMMH", "NHÓM MÔ HÌNH", "NHOMMH MODELGROUP", ModelGroupCmd);
        Reg("NHOMCT", "NHÓM CHI TIẾT", "NHOMCT DETAILGROUP", DetailGroupCmd);
        Reg("GIAMSAT", "CHÉP / GIÁM SÁT", "GIAMSAT COPYMONITOR", MonitorCmd);
        Reg("KTGIAMSAT", "SOÁT GIÁM SÁT", "KTGIAMSAT COORDINATIONREVIEW", MonitorReviewCmd);
    }

    // ------- Phá dỡ -----------------------------------------------------
    static IEnumerable<Ask> DemolishCore(ScriptCtx c, List<Entity> sel, bool demolish)
    {
        TorvoLia.Project doc0 = KcCad.Load(c.Doc);
        var phases = KtModelVis.Phases(doc0);
        KtModelVis.ViewState view = KtModelVis.View(c.Doc);
        // viewPh is the index, within phases, of the phase the current view shows; it is used both
        // to filter entities and as the demolition phase.
        int viewPh = KtModelVis.ViewPhase(phases, view);

        var targets = new List<Entity>();
        int futureSkip = 0;
        foreach (Entity e in sel)
        {
            KtModelVis.PhaseOf(c.Doc, e, phases, out int ph, out _);
            // When demolishing, an entity created in a phase after the view phase is skipped and
            // counted. When undoing, every selected entity is kept.
            if (demolish && ph > viewPh) { futureSkip++; continue; }      // chưa tồn tại ở giai đoạn hiển thị
            targets.Add(e);
        }
        if (targets.Count == 0) { c.Note("Không có đối tượng nào " + (futureSkip > 0 ? "(tạo ở giai đoạn sau giai đoạn khung nhìn)" : "")); yield break; }

        // The lambda runs for each target inside one edit labelled by the last argument, and done
        // is the count that EditProps returns.
        int done = c.Ed.EditProps(targets, e =>
        {
            KtModelVis.PhaseOf(c.Doc, e, phases, out int ph, out _);
            // LORLEFEN_PHASE receives the entity's creation phase name and then either the view
            // phase name (demolish) or an empty string (undo).
            Kx.Set(e, "LORLEFEN_PHASE", phases[ph], demolish ? phases[viewPh] : "");
        }, demolish ? "Phá dỡ" : "Bỏ phá dỡ");
        // Called once, after all targets have been edited.
        KtModelVis.Apply(c.Ed);
        c.Note((demolish ? "Đã PHÁ DỠ " + done + " đối tượng ở giai đoạn " + phases[viewPh]
                         : "Bỏ phá dỡ " + done + " đối tượng") + (futureSkip > 0 ? " (bỏ " + futureSkip + " đối tượng tạo ở giai đoạn sau)" : "") + ".");
    }

    static IEnumerable<Ask> DemolishCmd(ScriptCtx c)
    {
        // Creates two default phases and saves them before anything is selected, so the phase
        // lookup in DemolishCore finds a non-empty list.
        if (KtModelVis.Phases(KcCad.Load(c.Doc)).Count == 0)
        {
            var doc = KcCad.Open(c.Ed);
            KtModelVis.SetPhases(doc, new[] { "Hiện trạng", "Xây mới" });
            KcCad.Save(c.Ed, doc);
            c.Note("Dự án chưa có giai đoạn — đã tạo Hiện trạng → Xây mới (khung nhìn: Xây mới).");
        }
        yield return c.Select("chọn đối tượng PHÁ DỠ rồi Enter");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        // The selection goes through KtModelVis.WithMembers before it reaches DemolishCore.
        foreach (Ask s in DemolishCore(c, KtModelVis.WithMembers(c.Doc, c.R.Sel), true)) yield return s;
    }

    // ------- Phương án thiết kế ---------------------------------------
    static KtModelVis.OptSet? SetByName(List<KtModelVis.OptSet> sets, string? s)
    {
        // Null becomes an empty string and is trimmed. Matching ignores case under the current
        // culture, and the result is null when no set matches.
        s = (s ?? "").Trim();
        return sets.FirstOrDefault(q => string.Equals(q.Name, s, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Both group commands share NhomModelLayout; the flag is true only for detail groups.
    /// </summary>
    static IEnumerable<Ask> ModelGroupCmd(ScriptCtx c) => NhomModelLayout(c, false);
    static IEnumerable<Ask> DetailGroupCmd(ScriptCtx c) => NhomModelLayout(c, true);

    // CHÉP / GIÁM SÁT — chép lưới trục / cao độ tầng từ mô hình Lorlefen liên kết rồi giám sát thay đổi.
    static IEnumerable<Ask> MonitorCmd(ScriptCtx c)
    {
        var links = KtDwgLink.Load(c.Doc);
        if (links.Count == 0) { c.Note("Chưa có mô hình Lorlefen liên kết — LKDCAD trước."); yield break; }
        int idx = 0;
        // The user is asked for a number only when more than one link exists. The reply is
        // rounded, so 2.4 gives idx 1, and an out-of-range number ends the command.
        if (links.Count > 1)
        {
            c.Report("Mô hình liên kết", string.Join("\n", links.Select((l, i) => (i + 1) + ". " + l.Path)));
            yield return c.Number("số thứ tự mô hình liên kết", 1);
            if (c.R.None) yield break;
            idx = (int)Math.Round(c.R.Num) - 1;
            if (idx < 0 || idx >= links.Count) { c.Note("Không có liên kết số " + (idx + 1) + "."); yield break; }
        }
        yield return c.Key("CHÉP + GIÁM SÁT từ " + links[idx].Path + " [L lưới trục / C cao độ tầng / A cả hai] <A>", "L C A", "A");
        // "C" copies only storey levels and "L" only the grid. "A" or no reply copies both.
        bool grid = !c.R.Is("C");
        bool storeys = !c.R.Is("L");
        // ok decides whether msg is shown as the success detail or on its own as the whole note.
        string msg = KtMonitor.CopyMonitor(c.Ed, links[idx], grid, storeys, out bool ok);
        c.Note(ok ? "Đã chép + giám sát (" + msg + "). Tệp liên kết đổi lưới / cao độ → KTGIAMSAT để soát." : msg);
    }

    // Soát giám sát: C chấp nhận (theo liên kết) / B bỏ qua / X thôi giám sát.
    static IEnumerable<Ask> MonitorReviewCmd(ScriptCtx c)
    {
        var notes = new List<string>();
        // Review fills notes and returns the differences. The monitor list is loaded separately,
        // and an empty list ends the command before any difference is shown.
        var diffs = KtMonitor.Review(c.Doc, notes);
        var mons = KtMonitor.Load(KcCad.Load(c.Doc));
        if (mons.Count == 0) { c.Note("Chưa giám sát gì — GIAMSAT trước."); yield break; }
        if (diffs.Count == 0)
        {
            yield return c.Key("Không có khác biệt với " + mons.Count + " mô hình đang giám sát" + (notes.Count > 0 ? " (" + string.Join("; ", notes) + ")" : "")
                + " [X thôi giám sát / Enter xong]", "X");
            // With no differences, only "X" does anything: it stops every monitored link.
            if (c.R.Is("X")) { foreach (var m in mons) KtMonitor.Stop(c.Ed, m.Path); c.Note("Đã thôi giám sát " + mons.Count + " liên kết."); }
            yield break;
        }
        int nAcc = 0, nSkip = 0;
        // Each difference is prompted in turn. "C" resolves it by accepting the link, "B" resolves
        // it by rejecting, and "X" stops that link. Enter leaves it for a later review and is not
        // counted.
        foreach (var df in diffs)
        {
            c.Report("Soát giám sát — " + df.M.Path, string.Join("\n", df.Lines));
            yield return c.Key(df.M.Path + ": " + df.Lines.Count + " khác biệt (" + string.Join("; ", df.Lines.Take(3)) + (df.Lines.Count > 3 ? "…" : "")
                + ") [C chấp nhận — bản này theo liên kết / B bỏ qua / X thôi giám sát / Enter để sau]", "C B X");
            if (c.R.Is("C")) { string m = KtMonitor.Resolve(c.Ed, df, true); nAcc++; c.Note("Chấp nhận: " + m); }
            else if (c.R.Is("B")) { KtMonitor.Resolve(c.Ed, df, false); nSkip++; }
            else if (c.R.Is("X")) KtMonitor.Stop(c.Ed, df.M.Path);
        }
        // Stopped and deferred differences appear only in the total, not in either count.
        c.Note("Soát giám sát: chấp nhận " + nAcc + ", bỏ qua " + nSkip + " / " + diffs.Count + " mô hình có khác biệt.");
    }

    // IN THEO KHUNG TÊN
    static void RegPrint()
    {
        Reg("INKHUNG", "IN PDF THEO KHUNG", "INKHUNG PDFKHUNG INHL", PrintFrames);
    }

    static IEnumerable<Ask> PrintFrames(ScriptCtx c)
    {
        yield return c.Select("chọn khung tên (block) hoặc pline khung in — chọn MỘT khung để in mọi khung giống, rồi Enter");
        // A null selection is treated as empty.
        var pick = (c.R.Sel ?? new List<Entity>()).ToList();
        if (pick.Count == 0) { c.Note("Chưa chọn khung nào."); yield break; }
        var frames = pick;
        // The search for similar frames runs only when exactly one frame is picked, and the prompt
        // appears only when more than one match is found. Any answer other than "M" prints all
        // matches.
        if (pick.Count == 1)
        {
            var similar = Plot.SimilarFrames(c.Ed.Cs, pick[0]);
            if (similar.Count > 1)
            {
                yield return c.Key("in [G = mọi khung giống (" + similar.Count + " — " + Plot.FrameKind(pick[0]) + ") / M = chỉ khung này] <G>", "G M", "G");
                if (!c.R.Is("M")) frames = similar;
            }
        }
        string kho = UiMem.Get("inkhung_kho");
        // A remembered value other than the five paper sizes falls back to A3.
        if (kho != "A4" && kho != "A3" && kho != "A2" && kho != "A1" && kho != "A0") kho = "A3";
        yield return c.Key("khổ giấy [A4 / A3 / A2 / A1 / A0] <" + kho + ">", "A4 A3 A2 A1 A0", kho);
        // Any non-empty key replaces the size, which is then remembered for the next run.
        if (!string.IsNullOrEmpty(c.R.Key)) kho = c.R.Key!.ToUpperInvariant();
        UiMem.Set("inkhung_kho", kho);
        var pages = Plot.FramePages(c.Ed.Cs, frames, kho);
        if (pages.Count == 0) { c.Note("Khung đã chọn không có hình để in."); yield break; }
        c.SetSelection(frames);
        // Pages with K > 0 count as exact scale. Up to three distinct scales are listed, for
        // example K values 100 and 50 give "1:100, 1:50".
        int exact = pages.Count(p => p.K > 0);
        c.Note("In theo khung: " + pages.Count + " trang " + kho
             + (exact > 0 ? " (" + exact + " trang đúng tỉ lệ 1:" + string.Join(", 1:", pages.Where(p => p.K > 0).Select(p => p.K.ToString("0.##")).Distinct().Take(3)) + ")" : "") + ".");
        // A null scene title falls back to "BanVe", and the PDF file name is built from it.
        string name = c.Ed.Cs.Scene.Title ?? "BanVe";
        // Output is deferred through c.Later. When RequestPdf returns true, nothing more is done.
        // Otherwise the pages are written to a unique "<title>_khung.pdf" in the default output
        // folder, and the note shows either the error or the path.
        c.Later(() =>
        {
            if (c.RequestPdf(pages, name)) return;
            string path = UniqueFile(DefaultOutDir(), Path.GetFileNameWithoutExtension(name) + "_khung", ".pdf");
            string? err = Plot.Pdf(c.Ed.Cs, pages, new PlotOpts(), path);
            c.Note(err ?? "Đã in " + pages.Count + " trang: " + path);
        });
    }

    // DỌN BẢN VẼ / KIỂM LỖI BẢN VẼ
    static void RegPurge()
    {
        Reg("PURGE", "DỌN BẢN VẼ", "PU PURGE DONBANVE", PurgeCmd);
        Reg("-PURGE", "DỌN BẢN VẼ", "-PU -PURGE", PurgeLine);
        Reg("AUDIT", "KIỂM LỖI BẢN VẼ", "AUDIT KIEMLOI", AuditCmd);
    }

    static IEnumerable<Ask> PurgeCmd(ScriptCtx c)
    {
        // Without a UI, the command-line variant runs in place of the dialog.
        if (!Dlg.HasUi) { foreach (var a in PurgeLine(c)) yield return a; yield break; }
        var dlg = new PurgeDialog(c.Ed);
        Dlg.ShowModal(dlg);
        if (dlg.Purged > 0) c.Note("Đã dọn " + dlg.Purged + " mục / đối tượng (Ctrl+Z hoàn tác được)");
    }

    static IEnumerable<Ask> PurgeLine(ScriptCtx c)
    {
        yield return c.Key("dọn [B block / LA lớp / LT kiểu đường / ST kiểu chữ / D kiểu kích thước / T kiểu bảng / M kiểu ghi chú / R regapp / Z dài 0 / E chữ rỗng / A tất cả]",
            "B LA LT ST D T M R Z E A", "A");
        if (c.R.None) yield break;
        // The null-forgiving operator relies on the None check just above.
        string k = c.R.Key!.ToUpperInvariant();
        var items = PurgeOps.Find(c.Doc);
        // Each key selects one Kind label and "A" selects all of them. "Z" and "E" match no table
        // kind, so they only affect the degenerate entities.
        Func<string, bool> pick = kind => k == "A"
            || (k == "B" && kind == "Block") || (k == "LA" && kind == "Lớp") || (k == "LT" && kind == "Kiểu đường")
            || (k == "ST" && kind == "Kiểu chữ") || (k == "D" && kind == "Kiểu kích thước")
            || (k == "T" && kind == "Kiểu bảng") || (k == "M" && kind == "Kiểu ghi chú") || (k == "R" && kind == "Regapp");
        var tabs = items.Where(i => pick(i.Kind)).ToList();
        var zero = PurgeOps.Degenerate(c.Doc);
        // "A" takes every degenerate entity, "Z" only non-text ones and "E" only TextEntity/MText.
        // Any other key takes none, so "LA", for example, purges layers alone.
        var degen = k == "A" ? zero
                  : k == "Z" ? zero.Where(e => !(e is TextEntity) && !(e is MText)).ToList()
                  : k == "E" ? zero.Where(e => e is TextEntity || e is MText).ToList()
                  : new List<Entity>();
        if (tabs.Count == 0 && degen.Count == 0) { c.Note("Không có gì để dọn"); yield break; }
        int done = PurgeOps.Purge(c.Ed, tabs, degen);
        var parts = new StringBuilder();
        // The summary groups the purged table items by Kind, and the trailing "; " is trimmed off
        // before display.
        foreach (var g in tabs.GroupBy(i => i.Kind))
            parts.Append(g.Key + " " + g.Count() + "; ");
        if (degen.Count > 0) parts.Append("đối tượng dài 0 / chữ rỗng " + degen.Count);
        c.Note("Đã dọn " + done + ": " + parts.ToString().TrimEnd(' ', ';'));
    }

    static IEnumerable<Ask> AuditCmd(ScriptCtx c)
    {
        yield return c.Key("sửa lỗi tìm thấy? [C có / K không]", "C K Y N", "C");
        if (c.R.None) yield break;
        // Both "C" and "Y" turn fixing on, so the command also accepts Y/N.
        bool fix = c.R.Is("C") || c.R.Is("Y");
        // n is the number of objects checked. Fix runs only when fixing was chosen and at least
        // one problem was found.
        var found = PurgeOps.Audit(c.Doc, out int n);
        if (fix && found.Count > 0) PurgeOps.Fix(c.Ed, found);
        var rep = new StringBuilder();
        rep.AppendLine("Đã kiểm " + n + " đối tượng.");
        foreach (var f in found) rep.AppendLine("  " + f.What + (fix ? "  — đã sửa" : ""));
        // The fixed count reported is the number found whenever fixing was chosen; it is not taken
        // from Fix.
        rep.AppendLine("Tổng lỗi tìm thấy " + found.Count + ", đã sửa " + (fix ? found.Count : 0));
        // The detailed report opens only when problems were found; the short note is always shown.
        if (found.Count > 0) c.Report("Kiểm lỗi bản vẽ (AUDIT)", rep.ToString());
        c.Note("Tổng lỗi tìm thấy " + found.Count + ", đã sửa " + (fix ? found.Count : 0)
             + (found.Count > 0 && !fix ? " — chạy lại AUDIT, chọn C để sửa" : ""));
    }

    static void RegPersp3D()
    {
        Reg("PCMB", "PHỐI CẢNH MẶT BẰNG", "PCMB", PerspPlanCmd);
        Reg("PCMC", "PHỐI CẢNH MẶT CẮT", "PCMC", PerspSectionCmd);
        Reg("PCMD", "PHỐI CẢNH MẶT ĐỨNG", "PCMD", PerspElevCmd);
        // PCCN asks nothing: it shows KtPerspAuto.Update's message and returns an empty sequence.
        Reg("PCCN", "CẬP NHẬT ẢNH PHỐI CẢNH", "PCCN", c => { c.Note(KtPerspAuto.Update(c.Ed)); return Enumerable.Empty<Ask>(); });
    }
}
