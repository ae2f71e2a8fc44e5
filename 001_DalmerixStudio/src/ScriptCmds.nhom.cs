/*
 * Two prompt-driven commands, each written as an iterator of Ask prompts. The caller shows each
 * yielded prompt and then resumes the iterator, and only then is the answer available in c.R.
 * NhomModelLayout lists, creates, places, updates, ungroups or edits instances of model or detail
 * groups through KtModelGroup. KcAxis repeatedly places numbered axes and keeps the last name and
 * the both-ends flag in shared static fields, so numbering carries over to the next run.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CSMath;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using Dalmerix.Studio;
using TorvoLia;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// Drives the model-group command (dt false) or the detail-group command (dt true) as a prompt
    /// sequence. Each yield hands a prompt to the caller, and c.R is read only after the caller
    /// resumes.
    /// </summary>
    /// <summary>Pick filter: null when the entity belongs to a group instance, else why not.</summary>
    static string NhomName(Entity e) => KtModelGroup.Of(e.Document, e) != null ? null : "không thuộc bản nhóm";

    /// <summary>
    /// Every branch ends with yield break after a single note or report, so one run performs
    /// exactly one action.
    /// </summary>
    static IEnumerable<Ask> NhomModelLayout(ScriptCtx c, bool dt)
    {
        string cmd = dt ? "NHOMCT" : "NHOMMH", KIND = dt ? "nhóm chi tiết" : "nhóm mô hình";
        // Only instances whose Detail flag equals dt are counted, so model and detail groups never
        // mix in the lists, counts or defaults.
        var all = KtModelGroup.All(c.Doc).Where(i => i.Detail == dt).ToList();
        var kinds = all.Select(i => i.Type).Distinct().ToList();
        Ask ask = c.Key((dt ? "NHÓM CHI TIẾT (" : "NHÓM MÔ HÌNH (") + kinds.Count + " kiểu, " + all.Count + " bản) [T tạo / D đặt thêm bản / C cập nhật các bản theo bản đã sửa / " +
            "A thêm đối tượng / B bỏ đối tượng / R rã bản / ? danh sách] <T>", "T D C A B R ?", "T");
        yield return ask;
        if (c.R.None) yield break;
        // An answer with no key falls back to T (create), matching the default shown in the
        // prompt.
        string m = c.R.Key ?? "T";
        if (m == "?")   // danh sách các kiểu đã có (có trong bản vẽ hay không)
        {
            var rows = kinds.Select(k =>
            {
                // A kind with exactly one instance gets a line with its position, angle in degrees
                // and source; a kind with several gets a count line instead.
                var one = all.Count(i => i.Type == k) == 1 ? all.First(i => i.Type == k) : null;
                if (one != null) return "Kiểu nhóm \"" + k + "\" — " + one.Members.Count + " đối tượng, tại (" + F(one.X) + ", " + F(one.Y) + ") xoay " + F(one.A * 180 / Math.PI) + "°, vẽ lại từ " + one.GroupName;
                int dem = all.Count(i => i.Type == k);
                // The percentage is 100 minus 20 per extra instance; for example, 3 instances give
                // 100 - 40 = 60%.
                return "Kiểu nhóm \"" + k + "\" — " + dem + " bản (hạng " + (100 - 20 * (dem - 1)) + "%): khác gốc/góc/cỡ hoặc vẽ lại từ bản khác — N chọn \"" + k + "\" rồi nhấp \"Tách\" tách một bản (khác góc/cỡ) thành kiểu riêng (bản có vẽ lại làm gốc).";
            }).ToList();
            c.Report(dt ? "Nhóm chi tiết" : "Nhóm mô hình", rows.Count > 0 ? string.Join("\n", rows) : "Chưa có " + KIND + " — " + cmd + " T.");
            yield break;
        }
        if (m == "T")   // tạo từ các đối tượng đã chọn
        {
            ask = c.Select(dt ? "chọn đối tượng 2D của nhóm (nét, chữ, hatch, kích thước, block) rồi Enter" : "chọn đối tượng của nhóm (cả tường / cửa / đồ đạc) rồi Enter");
            yield return ask;
            if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
            var sel = c.R.Sel.ToList();
            ask = c.Point("điểm gốc của nhóm", null);
            yield return ask;
            if (c.R.None) yield break;
            XY o = c.R.P;
            // The suggested kind name is numbered one past the existing kind count; with 2 kinds
            // it suggests "Nhóm 3".
            ask = c.Text("tên kiểu nhóm", "Nhóm " + (kinds.Count + 1), true);
            yield return ask;
            string warn = KtModelGroup.Create(c.Ed, sel, c.R.Text, o.X, o.Y, out KtModelGroup.Inst made, dt);
            // A non-null warning from Create replaces the success message, and made is read only
            // when there is no warning.
            c.Note(warn ?? "Đã tạo " + KIND + " \"" + made.Type + "\" (" + made.Members.Count + " đối tượng). " + cmd + " D đặt thêm bản" + (dt ? " (Mô hình hoặc Layout đang mở)" : "") + "; " +
                "sửa một bản rồi " + cmd + " C để mọi bản theo.");
            yield break;
        }
        if (m == "D")   // đặt thêm bản
        {
            if (kinds.Count == 0) { c.Note("Chưa có " + KIND + " — " + cmd + " T."); yield break; }
            ask = c.Text("kiểu nhóm <" + kinds[0] + ">", kinds[0], true);
            yield return ask;
            // A null result from Match means the typed text names no existing kind, and the
            // command stops.
            string t = Match(kinds, c.R.Text);
            if (t == null) { c.Note("Không có kiểu \"" + c.R.Text + "\"."); yield break; }
            // The first instance of the kind supplies the base angle for the new placement.
            KtModelGroup.Inst proto = all.First(i => i.Type == t);
            ask = c.Point("điểm đặt", null);
            yield return ask;
            if (c.R.None) yield break;
            XY o = c.R.P;
            ask = c.Number("góc xoay (độ)", 0, o);
            yield return ask;
            // The entered degrees are converted to radians and added to the prototype's angle; for
            // example, 90 with proto.A = 0 gives π/2. If the prompt gets no answer, 0 is passed.
            double ay = c.R.None ? 0 : c.R.Num * Math.PI / 180 + proto.A;   // góc so với bản gốc
            c.Note(KtModelGroup.Place(c.Ed, t, o.X, o.Y, ay, out KtModelGroup.Inst placed, dt) ?? "Đã đặt bản mới của " + KIND + " \"" + t + "\" (" + placed.Members.Count + " đối tượng).");
            yield break;
        }
        // The pick filter accepts only entities that belong to a group instance, since NhomName
        // returns null for them.
        ask = c.Pick("chọn một đối tượng của bản nhóm", e => NhomName(e));
        yield return ask;
        if (c.R.None || c.R.Ent == null) yield break;
        KtModelGroup.Inst inst = KtModelGroup.Of(c.Doc, c.R.Ent);
        // An instance from the other family (detail vs model) is ignored without a message.
        if (inst == null || inst.Detail != dt) yield break;
        if (m == "C") { int n = KtModelGroup.Update(c.Ed, inst, out string canhBao); c.Note("Đã cập nhật " + n + " bản khác của " + KIND + " \"" + inst.Type + "\" theo bản đã chọn" + (canhBao != null ? " — " + canhBao : "") + "."); yield break; }
        if (m == "R") { KtModelGroup.Ungroup(c.Ed, inst); c.Note("Đã rã bản " + KIND + " \"" + inst.Type + "\" (" + inst.Members.Count + " đối tượng thành đối tượng thường)."); yield break; }
        ask = c.Select(m == "A" ? "chọn đối tượng thêm vào bản nhóm rồi Enter" : "chọn đối tượng bỏ khỏi bản nhóm rồi Enter");
        yield return ask;
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        // Key A adds members; B, or any other key that reaches this point, removes them.
        int d = m == "A" ? KtModelGroup.AddMembers(c.Ed, inst, c.R.Sel) : KtModelGroup.RemoveMembers(c.Ed, inst, c.R.Sel);
        c.Note((m == "A" ? "Thêm " : "Bỏ ") + d + " đối tượng " + (m == "A" ? "vào" : "khỏi") + " bản nhóm \"" + inst.Type + "\" — " + cmd + " C để các bản khác theo.");
    }

    // ============================================================================
    //   TRỤC VÀ LƯỚI TRỤC (KC) — đối tượng DỮ LIỆU tầng Mô hình; bóng số + Ten/Haidau khi đưa vượt đường từ nhãn
    static IEnumerable<Ask> KcAxis(ScriptCtx c)
    {
        KcCad.Open(c.Ed);
        // Numbering continues from the last axis placed in an earlier run, or starts at "1".
        string name = axisLast == null ? "1" : KcAxisNext(axisLast);
        while (true)
        {
            Ask ask = c.Point("điểm đặt bóng số trục " + name + " [Ten/Haidau=" + (axisBoth ? "Bat" : "Tat") + "] (Enter = kết thúc)", null, "TEN HAIDAU T H");
            yield return ask;
            // A key starting with T renames the next axis; any other key (HAIDAU or H) toggles
            // bubbles at both ends. The loop then asks for the start point again.
            if (c.R.Key != null)
            {
                if (c.R.Key.StartsWith("T"))   // đổi tên trục
                {
                    ask = c.Text("tên trục", name, false);
                    yield return ask;
                    string ten = KcAns(c, name);
                    // An empty answer keeps the current name; otherwise the name is upper-cased.
                    if (ten != "") name = ten.ToUpperInvariant();
                }
                else axisBoth = !axisBoth;     // bóng số ở cả hai đầu
                continue;
            }
            if (c.R.None) yield break;
            XY a = c.R.P;
            ask = c.Point("điểm cuối trục " + name, a);
            // Copying name into nm fixes the label the preview closure shows, even if name changes
            // later.
            string nm = name;
            // The preview flattens the emitted axis entities into segments; an entity with no
            // curves contributes an empty list.
            ask.Rubber = (x, y) => KcCad.Emit(c.Doc, KcAxisDwg(a, new XY(x, y), nm), a.X, a.Y, null, null).SelectMany(e => Curves.Of(e, out _) ?? new List<Seg>()).ToList();
            yield return ask;
            if (c.R.None) yield break;
            XY b = c.R.P;
            // The points count as coincident when the summed axis differences are below 1e-6; the
            // command then asks for a new start point instead of ending.
            if (Math.Abs(b.X - a.X) + Math.Abs(b.Y - a.Y) < 1e-6) { c.Note("Hai điểm trùng nhau."); continue; }
            try
            {
                // When AddExtra succeeds, the axis joins the shared project grid and its name is
                // read back from the grid's last entry. Otherwise it is drawn only in this
                // drawing.
                if (KtDatum.AddExtra(c.Ed, TorvoLia.Ctx.Prj, a.X, a.Y, b.X, b.Y, name, axisBoth))
                    c.Note("Trục " + (name = KtDatum.LoadGrid(TorvoLia.Ctx.Prj).E[^1].Name) + " thêm vào lưới trục chung (mọi tầng).");
                else
                    KcCad.EmitAxes(c.Ed, KcAxisDwg(a, b, name), a.X, a.Y, "Trục " + name);
            }
            catch (Exception ex)
            {
                // Any drawing error ends the command, so axisLast keeps the last axis that was
                // placed successfully.
                c.Note("Lỗi vẽ trục: " + ex.Message);
                yield break;
            }
            // Remembering the name lets the next run continue the sequence, and the following axis
            // gets the next name at once.
            axisLast = name;
            name = KcAxisNext(name);
        }
    }
}
