/*
 * Registers ten script commands, each under a command name, a Vietnamese title and a
 * space-separated alias list, and implements the grid, ortho, attach and MOCORO commands. Each
 * command is an iterator: it yields an Ask prompt and, once resumed, reads the answer from c.R,
 * stopping when c.R.None is set. The grid and ortho commands change flags on the shared c.C state
 * and then call RaiseAidsChanged. ATTACH gets a path from a dialog or typed text and passes it to
 * the attach routine for its extension, handing PDF and image paths over through the PendingPdf
 * and PendingImage fields.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Attributes;
using CSMath;

namespace Dalmerix.Studio;
public static partial class ScriptCmds {
    /// <summary>
    /// BMPOUT reuses ImageOutCmd with the format fixed to bmp; the other entries map straight to
    /// one handler each.
    /// </summary>
    private static void RegAcad8() {
        Reg("GRIDDISPLAY",   "LƯỚI VẼ",                       "GRIDDISPLAY LUOIVE",                        GridCmd);
        Reg("ORTHO",         "VUÔNG GÓC",                     "ORTHO",                                     OrthoCmd);
        Reg("ATTACH",        "GẮN TỆP (THAM CHIẾU / ẢNH / PDF)", "ATTACH GANTEP",                                   AttachCmd);
        Reg("BMPOUT",        "XUẤT ẢNH BMP KHUNG NHÌN",       "BMPOUT",                                    c => ImageOutCmd(c, "bmp"));
        Reg("MOCORO",        "DỜI / CHÉP / XOAY / TỈ LỆ LIÊN TIẾP", "MOCORO",                                  MocoroCmd);
        Reg("DWGCOMPARE",    "SO SÁNH HAI BẢN VẼ",            "DWGCOMPARE COMPARE SOSANH",                 DwgCompareCmd);
        Reg("CREATESIMILAR", "TẠO GIỐNG ĐỐI TƯỢNG CHỌN",      "CREATESIMILAR TUONGTU",                     CreateSimilarCmd);
        Reg("TAGALL",        "GẮN NHÃN MỌI CỬA CHƯA CÓ NHÃN", "TAGALL GANNHANCUA",                         TagAllCmd);
        Reg("THINLINES",     "BẬT / TẮT NÉT MẢNH",            "THINLINES TL",                              ThinLinesCmd);
        Reg("SPLITELEMENT",  "TÁCH ĐỐI TƯỢNG / TƯỜNG TẠI ĐIỂM", "SPLITELEMENT TACHTUONG TACHDT",              SplitElementCmd);
    }

    /// <summary>GRIDDISPLAY: hiện/ẩn lưới vẽ, hoặc đặt khoảng lưới / khớp theo bước bắt.</summary>
    private static IEnumerable<Ask> GridCmd(ScriptCtx c) {
        var ec = c.C;
        // The answer is either a number, defaulting to the current grid unit, or one of four
        // keywords. The keywords are tested first, and anything else falls through to the number
        // branch.
        var a = c.Number("khoảng lưới hoặc [ON bật / OFF tắt / Snap theo bước / Major ô chính]", ec.GridUnit, null, false, false, "ON OFF SNAP MAJOR");
        yield return a;
        if (c.R.None) yield break;
        if (c.R.Is("ON")) { ec.GridOn = true; }
        else if (c.R.Is("OFF")) { ec.GridOn = false; }
        else if (c.R.Is("SNAP")) { ec.GridUnit = ec.SnapUnit; ec.GridOn = true; }
        else if (c.R.Is("MAJOR")) {
            var mj = c.Number("số ô lưới phụ trong một ô chính", ec.GridMajor, null, false, false);
            mj.Int = true; yield return mj;
            if (c.R.None) yield break;
            // The count is rounded and clamped to 1..100, so 0 becomes 1, 250 becomes 100 and 4.6
            // becomes 5.
            ec.GridMajor = Math.Max(1, Math.Min(100, (int)Math.Round(c.R.Num)));
        }
        else {
            // Written as a negated test so that NaN, for which NaN > 0 is false, is rejected along
            // with zero and negatives.
            if (!(c.R.Num > 0)) { c.Note("Khoảng lưới phải lớn hơn 0"); yield break; }
            ec.GridUnit = c.R.Num; ec.GridOn = true;
        }
        // Only reached after a setting has changed; every early exit above skips the notification.
        ec.RaiseAidsChanged();
        c.Note("Lưới " + (ec.GridOn ? "bật" : "tắt") + ", khoảng " + F(ec.GridUnit) + ", ô chính mỗi " + ec.GridMajor + " ô");
    }

    /// <summary>ORTHO: bật / tắt ràng buộc vuông góc.</summary>
    private static IEnumerable<Ask> OrthoCmd(ScriptCtx c) {
        var ec = c.C;
        // The default offered is the opposite of the current state, so pressing Enter toggles
        // ortho.
        yield return c.Key("chế độ vuông góc [ON bật / OFF tắt]", "ON OFF", ec.OrthoOn ? "OFF" : "ON");
        if (c.R.None) yield break;
        ec.OrthoOn = c.R.Is("ON");
        // Turning ortho on switches polar tracking off; turning ortho off leaves polar as it was.
        if (ec.OrthoOn) ec.PolarOn = false;
        ec.RaiseAidsChanged();
        c.Note(ec.OrthoOn ? "<Vuông góc bật>" : "<Vuông góc tắt>");
    }

    /// <summary>ATTACH: gắn tệp vào bản vẽ — DWG/DXF làm tham chiếu ngoài, PDF và ảnh
    /// (PNG/JPG/BMP/GIF/WEBP) qua lệnh gắn tương ứng. Không có giao diện thì gõ đường dẫn.</summary>
    private static IEnumerable<Ask> AttachCmd(ScriptCtx c) {
        string file = null;
        // With a UI, cancelling the open-file dialog ends the command. Without one, the typed path
        // has surrounding blanks and quotes trimmed, so a pasted quoted path still works.
        if (Dlg.HasUi) {
            var pk = new FilePick { Filter = Lang.T("Tệp gắn được (*.dwg;*.dxf;*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.dwg;*.dxf;*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp"), Title = Lang.T("Gắn tệp (ATTACH)") };
            if (!Dlg.PickOpen(pk)) yield break;
            file = pk.FileName;
        } else {
            yield return c.Text("tệp cần gắn (DWG / DXF / PDF / ảnh)", "", true);
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            file = c.R.Text.Trim().Trim('"');
        }
        if (!File.Exists(file)) { c.Note("Không có tệp " + file); yield break; }
        // Lowercasing lets .PDF and .pdf take the same branch; any extension not listed only
        // produces a note.
        string ext = Path.GetExtension(file).ToLowerInvariant();
        if (ext == ".dwg" || ext == ".dxf") foreach (var a in XAttachFile(c, file)) yield return a;
        else if (ext == ".pdf") {
            // The path is stored in the shared static before the attach routine runs, because that
            // routine takes its file from there.
            PendingPdf = file;
            foreach (var a in PdfAttachCmd(c)) yield return a;
        }
        else if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif" || ext == ".webp") {
            PendingImage = file;
            foreach (var a in ImageAttachCmd(c)) yield return a;
        }
        else c.Note("ATTACH: chưa gắn được tệp " + ext + " (DWF / DGN: dùng bản Windows)");
    }

    /// <summary>MOCORO: dời / chép / xoay / đổi tỉ lệ liên tiếp, mỗi lần bấm chuột một thao tác.</summary>
    private static IEnumerable<Ask> MocoroCmd(ScriptCtx c) {
        var sel = new List<Entity>();
        foreach (var a in SelectGroup(c, sel)) yield return a;
        if (sel.Count == 0) yield break;
        // The base point anchors every later move, rotate and scale, and each picked move shifts
        // the base to the picked point, so successive picks chain.
        yield return c.Point("điểm gốc");
        if (c.R.None) yield break;
        double bx = c.R.X, by = c.R.Y;
        bool copy = false;
        int ops = 0;

        // Loops until Enter or EXIT. COPY toggles between moving the selection and placing copies.
        // In copy mode, sel is replaced by the new copies, so the next operation acts on the
        // latest copy.
        while (true) {
            // The ghost is rebuilt each pass from the current sel, so it previews the entities
            // where they now are.
            var ghost = c.PrimsOf(sel);
            var a = c.Point("điểm thứ hai hoặc [Copy chép" + (copy ? " (đang bật)" : "") + " / Rotate xoay / Scale tỉ lệ / Base điểm gốc] <eXit thoát>", new XY(bx, by), "COPY ROTATE SCALE BASE EXIT");
            double gbx = bx, gby = by;                                       // chép bx/by: bx/by còn đổi ở vòng sau
            a.Ghost = ghost;
            a.GhostXf = (x, y) => Xf2.Move(x - gbx, y - gby);
            yield return a;
            if (c.R.None || c.R.Is("EXIT")) break;
            if (c.R.Is("COPY")) { copy = !copy; c.Note(copy ? "Chép: các điểm sau đặt bản chép" : "Dời: các điểm sau dời đối tượng"); continue; }
            if (c.R.Is("BASE")) {
                yield return c.Point("điểm gốc mới");
                if (!c.R.None) { bx = c.R.X; by = c.R.Y; }
                continue;
            }
            if (c.R.Is("ROTATE")) {
                // gõ góc (độ) hoặc bấm điểm (góc = hướng điểm bấm so với gốc xoay)
                var a0 = c.Number("góc xoay (độ) hoặc bấm điểm", 0.0, new XY(bx, by), false, true);
                { double rbx = bx, rby = by; a0.Ghost = ghost; a0.GhostXf = (x, y) => Xf2.Rotate(rbx, rby, Math.Atan2(y - rby, x - rbx)); }
                yield return a0;
                if (c.R.None) continue;
                // A pick gives the angle of the base-to-pick direction in radians, so a pick
                // straight above the base is 90°. A typed value is taken as degrees, so 90 becomes
                // π/2.
                double ang = c.R.Picked ? Math.Atan2(c.R.Y - by, c.R.X - bx) : c.R.Num * Math.PI / 180;
                var rq = Xf2.Rotate(bx, by, ang);
                if (copy) sel = CopyBy(c, sel, rq); else c.Xform(sel, rq, "MOCORO xoay");
                ops++;
                continue;
            }
            if (c.R.Is("SCALE")) {
                yield return c.Number("hệ số tỉ lệ", 1.0);
                if (c.R.None) continue;
                // A zero, negative or NaN factor is ignored without a note, and the loop prompts
                // again.
                if (!(c.R.Num > 0)) continue;
                var sq = Xf2.Scale(bx, by, c.R.Num);
                if (copy) sel = CopyBy(c, sel, sq); else c.Xform(sel, sq, "MOCORO tỉ lệ");
                ops++;
                continue;
            }
            // Any other answer is a point. For example, with base (0,0) and pick (5,2), the
            // selection moves by (5,2) and the base follows to (5,2).
            var m = Xf2.Move(c.R.X - bx, c.R.Y - by);
            if (copy) sel = CopyBy(c, sel, m); else c.Xform(sel, m, "MOCORO dời");
            bx = c.R.X; by = c.R.Y;                       // đối tượng đã ở điểm mới
            ops++;
        }
        // The final selection is the moved entities, or the last copies in copy mode; if no
        // operation ran, the selection is left as it was.
        if (ops > 0) c.SetSelection(sel);
        c.Note("MOCORO: " + ops + " thao tác");
    }
}
