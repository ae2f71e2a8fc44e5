/*
 * Builds a paper-space layout with a 180 × 65 mm title block and a viewport, and runs the wall and
 * door quantity commands. KtLayout reads a template layout and two forms, builds the sheet
 * entities through KtenSheet, then asks for two model corners and creates the layout with a
 * viewport at a fixed scale. The quantity commands first pass QtyUnitsOk, gather selected entities
 * (walls resolved to a source entity through KtQty.Source), and write KT_QTY metadata inside
 * editor calls. Table blocks keep their scope list and text height in KT_QTABLE metadata, so
 * KtQtyUpdate and KtQtyCsv can recompute the report later from the same scope.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Xml.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace Dalmerix.Studio
{
public static partial class ScriptCmds
{
    /// <summary>The 180 × 65 mm title block at the bottom right of the sheet frame, ruled in 7-mm rows and
    /// filled from the form values. Returns the sheet entities, or null with err set.</summary>
    internal static List<Entity> KtenSheet(CadDocument doc, double pw, double ph, string project, string title,
        string sheet, double scale, SimpleForm.Values info, out string err)
    {
        // err starts null and each cell helper can set it through ref; the final return tests it,
        // so one failed cell discards the whole sheet.
        err = null;
        TextStyle kx = KtDoors.KtTextStyle(doc);
        var o = new List<Entity>();
        // keep skips nulls, so a helper that fails adds nothing to the list.
        Action<Entity> keep = e => { if (e != null) o.Add(e); };
        keep(KtenBox(doc, 20, 10, pw - 10, ph - 10, "KT-KHUNG"));
        // For a 420 mm wide sheet, bx = 230, so the block spans x 230..410 and ends on the frame's
        // right edge 10 mm in from the paper.
        double bx = pw - 190, by = 10;                             // title block corner
        Layer symbolLayer = KtWalls.EnsureLayer(doc, "KT-KYHIEU");
        keep(KtenBox(doc, bx, by, bx + 180, by + 65, "KT-KHUNG"));
        // v takes block-local coordinates and offsets them by bx, by; every ruling goes on the
        // symbol layer.
        Action<double, double, double, double> v = (x0, y0, x1, y1) =>
            o.Add(new Line { StartPoint = new XYZ(bx + x0, by + y0, 0), EndPoint = new XYZ(bx + x1, by + y1, 0), Layer = symbolLayer });
        // Below y = 49 the columns at 30 and 60 give a role column, an empty 30–60 column and a
        // person column, matching the rows filled at the end.
        foreach (double x in new double[] { 30, 60 }) v(x, 0, x, 49);
        v(90, 0, 90, 65);                                          // title column spans the full height
        // y = 49 separates the top 16 mm band, which holds the unit and client cells.
        v(0, 49, 180, 49);
        foreach (double y in new double[] { 7, 14, 21, 28, 35, 42 }) v(0, y, 90, y);   // left stack: 7-mm rows
        // y = 21 closes the title cell from below across the right half; y = 7 from 90 to 155
        // splits the scale and stage cells from the revision and date rows.
        v(90, 21, 180, 21); v(90, 7, 155, 7);
        foreach (double x in new double[] { 115, 155 }) v(x, 0, x, 21);
        // The four numbers after by read as x, y, width and height in block coordinates, so this
        // cell fills 0..90 × 49..65.
        keep(KtenCell(doc, kx, bx, by, 0, 49, 90, 16, "DON VI THIET KE", info.S("unit"), 2.5, ref err));
        keep(KtenCell(doc, kx, bx, by, 90, 49, 90, 16, info.S("client"), project, 2.5, ref err));
        keep(KtenCell(doc, kx, bx, by, 90, 21, 90, 28, "TEN BAN VE", title, 3.5, ref err));
        // The sheet number cell takes the whole 21 mm height of the last column, with the
        // discipline value as its label.
        keep(KtenCell(doc, kx, bx, by, 155, 0, 25, 21, info.S("discipline"), sheet, 2.5, ref err));
        keep(KtenCell(doc, kx, bx, by, 115, 7, 40, 14, "LOAI HO SO", info.S("stage"), 2.5, ref err));
        keep(KtenRow(doc, kx, bx, by, 115, 0, 40, info.S("date"), ref err));
        keep(KtenCell(doc, kx, bx, by, 90, 7, 25, 14, "TY LE", "1:" + KtRtos(doc, scale, 2), 2.5, ref err));
        // The revision row is kept aside so it can carry the KT_SHEET metadata before it is added;
        // a null row is skipped.
        TextEntity issue = KtenRow(doc, kx, bx, by, 90, 0, 25, "PB " + info.S("revision"), ref err);
        if (issue != null) { Kx.Set(issue, "KT_SHEET", sheet, title, "KT28-180x65"); o.Add(issue); }
        for (int r = 1; r <= 7; r++)
        {
            // r = 1 gives rowY = 42 and r = 7 gives 0, so the seven rows fill 0..49 on the 7 mm
            // grid lines.
            double rowY = 49 - r * 7;
            keep(KtenRow(doc, kx, bx, by, 0, rowY, 30, info.S("role" + r), ref err));
            keep(KtenRow(doc, kx, bx, by, 60, rowY, 30, info.S("person" + r), ref err));
        }
        // y = 78 falls between the block top (75) and the viewport bottom (85) placed by KtLayout.
        keep(KtText(doc, 25, 78, "DON VI: mm; CAO DO: m", 2.5, false, "KT-GHICHU"));
        return err == null ? o : null;
    }


    /// <summary>
    /// Each yield hands a prompt to the caller, and the answer is read from c.R afterwards; any
    /// yield break ends the command with nothing written.
    /// </summary>
    static IEnumerable<Ask> KtLayout(ScriptCtx c)
    {
        CadDocument doc = c.Doc;
        // Paper-space layouts in tab order.
        var srcs = doc.Layouts.Where(l => l.IsPaperSpace).OrderBy(l => l.TabOrder).ToList();
        if (srcs.Count == 0) { c.Note("Cần một Layout đã cài đặt khổ giấy và máy in."); yield break; }

        // When the remembered name already exists, the stored value moves on to NextLayoutName's
        // suggestion; the sheet number moves with it only if it equalled that name.
        string remembered = TorvoLia.UiMem.Get("kten_name");
        if (!string.IsNullOrEmpty(remembered) && LayoutExists(doc, remembered))
        {
            string suggestion = NextLayoutName(doc, remembered);
            TorvoLia.UiMem.Set("kten_name", suggestion);
            if (TorvoLia.UiMem.Get("kten_sheet") == remembered) TorvoLia.UiMem.Set("kten_sheet", suggestion);
        }

        // The default is the first mm layout whose short side is at least 210; FindIndex returns
        // −1 when none matches, and Max turns that into 0.
        int def = Math.Max(0, srcs.FindIndex(l => l.PaperUnits == PlotPaperUnits.Millimeters && Math.Min(l.PaperWidth, l.PaperHeight) >= 210));
        SimpleForm.Values v = SimpleForm.Ask("Layout khung tên 180 × 65 mm (KTEN)", "kten", new[] {
            SimpleForm.Field.Pick("pageset", "Thiết lập in theo Layout", def, srcs.Select(PageDesc).ToArray()),
            SimpleForm.Field.Text("name", "Tên Layout mới", "KT-01"),
            SimpleForm.Field.Text("project", "Tên công trình", "TEN CONG TRINH"),
            SimpleForm.Field.Text("title", "Tên bản vẽ", "MAT BANG"),
            SimpleForm.Field.Text("sheet", "Số hiệu bản vẽ", "KT-01"),
            SimpleForm.Field.Num("scale", "Tỉ lệ khung nhìn 1:N", KtDims.Scale(doc))
        }, "Bước tiếp theo: đơn vị, chủ đầu tư, loại hồ sơ, ngày và người thực hiện. Khung tên 180 × 65 ở góc dưới phải; chữ tràn ô sẽ báo để rút gọn.", "Tiếp");
        if (v == null) yield break;
        string name = v.S("name").Trim();
        double scale = v.N("scale");
        if (name == "" || name.IndexOfAny(LayoutBadChars) >= 0) { c.Note("Tên Layout trống hoặc có ký tự không dùng được (< > / \\ \" : ; ? * | , = `)."); yield break; }
        if (LayoutExists(doc, name)) { c.Note("Tên Layout đã tồn tại."); yield break; }
        if (!(scale > 0)) { c.Note("Tỉ lệ khung nhìn phải lớn hơn 0."); yield break; }

        // The picked index is clamped into range before indexing.
        Layout src = srcs[Math.Max(0, Math.Min(srcs.Count - 1, v.I("pageset")))];
        if (src.PaperUnits != PlotPaperUnits.Millimeters) { c.Note("Layout mẫu phải dùng đơn vị giấy mm."); yield break; }
        if (!(src.PaperWidth > 0 && src.PaperHeight > 0)) { c.Note($"Layout mẫu {src.Name} chưa cài đặt khổ giấy (Page Setup). Chọn Layout khác."); yield break; }

        double pw = src.PaperWidth, ph = src.PaperHeight;
        // At 90° or 270° rotation the width and height are swapped, so pw and ph describe the
        // sheet as drawn.
        if (src.PaperRotation == PlotRotation.Degrees90 || src.PaperRotation == PlotRotation.Degrees270) (pw, ph) = (ph, pw);
        // The viewport keeps 25 mm left, 15 right, 85 bottom and 15 top; A3 420 × 297 gives 380 ×
        // 197.
        double vw = pw - 40, vh = ph - 100;
        // Landscape A4 (297 × 210) still passes with vh = 110, while anything under 210 wide is
        // refused.
        if (pw < 210 || vw < 100 || vh < 100) { c.Note("Khổ giấy mẫu quá nhỏ / không hợp lệ."); yield break; }

        var kten = KtenTitleFields();
        SimpleForm.Values written = SimpleForm.Ask("Khung tên 180 × 65 mm (KTEN)", "kt28", kten, "Cột giữa của các dòng chức danh để trống cho chữ ký.", "Chọn vùng Model");
        if (written == null) yield break;
        // The sheet is built before any model point is asked, so a cell error stops the command
        // early.
        List<Entity> ents = KtenSheet(doc, pw, ph, v.S("project"), v.S("title"), v.S("sheet"), scale, written, out string ktenErr);
        if (ents == null) { c.Note(ktenErr); yield break; }

        yield return c.Point("góc thứ nhất vùng Model cần lên Layout");
        if (c.R.None) yield break;
        double ax = c.R.X, ay = c.R.Y;
        var p = c.Point("góc đối diện", new XY(ax, ay));
        p.Rubber = (x, y) => new List<Seg> { Seg.Line(ax, ay, x, ay), Seg.Line(x, ay, x, y), Seg.Line(x, y, ax, y), Seg.Line(ax, y, ax, ay) };
        // The tip shows the picked size in paper mm, model length / scale; 38000 at 1:100 shows
        // 380.
        p.Tip = (x, y) => (Math.Abs(x - ax) / scale).ToString("0", KCI) + " × " + (Math.Abs(y - ay) / scale).ToString("0", KCI)
            + " mm giấy (khung nhìn " + vw.ToString("0.#", KCI) + " × " + vh.ToString("0.#", KCI) + ")";
        yield return p;
        if (c.R.None) yield break;
        double bx = c.R.X, by = c.R.Y;
        // Each side is checked against the viewport at this scale; at 1:100 on A3, a 38000 × 19700
        // region just fits.
        if (Math.Abs(bx - ax) / scale > vw || Math.Abs(by - ay) / scale > vh) { c.Note("Vùng chọn vượt viewport ở tỷ lệ này. Chọn khổ lớn hơn hoặc tăng mẫu số tỷ lệ."); yield break; }

        // The viewport's paper centre is the middle of the 25/85 margins, and it views the middle
        // of the picked rectangle.
        Viewport vp = LayoutWriter.Viewport(doc, 25 + vw / 2, 85 + vh / 2, vw, vh, (ax + bx) / 2, (ay + by) / 2, scale);
        vp.Layer = KtWalls.EnsureLayer(doc, "KT-VPORT");
        // The new layout takes its page settings from src and receives the sheet entities and the
        // single viewport.
        LayoutWriter.CreateLike(c.Ed, name, src, ents, new List<Viewport> { vp });
        c.Note("Đã tạo Layout " + name + " (" + pw.ToString("0.#", KCI) + " × " + ph.ToString("0.#", KCI) + " mm theo " + src.Name
            + "), khung tên và viewport khóa tỷ lệ 1:" + KtRtos(doc, scale, 2) + ". Kiểm tra bằng lệnh IN (Các Layout).");
    }

    // Quantity commands.
    static void RegKtQty()
    {
        RegQs();
        Reg("GCAO", "GÁN THÔNG TIN KHỐI LƯỢNG", "GCAO", KtQtyAssign);
        Reg("GCAOT", "GÁN KHỐI LƯỢNG THEO BẢNG TƯỜNG", "GCAOT", KtQtyAssignWall);
        Reg("KLT", "BẢNG KHỐI LƯỢNG TƯỜNG / CỬA", "KLT", KtQtyTable);
        Reg("CNKL", "CẬP NHẬT BẢNG KHỐI LƯỢNG", "CNKL", KtQtyUpdate);
        Reg("CSVKL", "XUẤT CSV KHỐI LƯỢNG", "CSVKL", KtQtyCsv);
        Reg("DCKL", "CHỌN CẤU KIỆN THEO HANDLE", "DCKL", KtQtyFind);
        Reg("GTRAT", "GÁN MẶT TRÁT TƯỜNG", "GTRAT", KtQtyPlaster);
    }

    static bool QtyUnitsOk(ScriptCtx c)
    {
        UnitsType u = c.Doc.Header.InsUnits;
        // Unitless drawings are treated as mm; every other unit stops the command.
        if (u == UnitsType.Unitless || u == UnitsType.Millimeters) return true;
        c.Note("Khối lượng KT dùng mm. Bản vẽ đang khai báo đơn vị khác; chuẩn hóa hình học sang mm trước.");
        return false;
    }

    /// <summary>
    /// Writes KT_QTY as kind, code, floor, material, height, extra; a door insert that has
    /// KT_NOMINAL also gets KT_DOOR and its label attribute refreshed.
    /// </summary>
    static void QtyPut(Entity e, string kind, string code, string floor, string material, double height, double extra)
    {
        Kx.Set(e, "KT_QTY", kind, code, floor, material, height, extra);
        if (kind == "D" && e is Insert door && Kx.Has(door, "KT_NOMINAL"))
        {
            double width = KtQty.QuantityWidth(door);
            Kx.Set(door, "KT_DOOR", code, width, height, material,
                door.Layer != null && door.Layer.Name.Equals("KT-CUA-SO", StringComparison.OrdinalIgnoreCase) ? "CUA SO" : "CUA DI");
            foreach (AttributeEntity att in door.Attributes.Where(a => string.Equals(a.Tag, "KT_THONGSO", StringComparison.OrdinalIgnoreCase)))
                att.Value = code + " " + width.ToString("0", CultureInfo.InvariantCulture) + "X" + height.ToString("0", CultureInfo.InvariantCulture);
        }
    }

    static IEnumerable<Ask> KtQtyAssign(ScriptCtx c)
    {
        if (!QtyUnitsOk(c)) yield break;
        yield return c.Key("gán thông tin [T = tường / C = cửa]", "T C", "T");
        // Any answer other than C, including none, selects walls.
        bool wall = !c.R.Is("C");
        string kind = wall ? "W" : "D";
        yield return c.Select("chọn các cấu kiện cùng chiều cao / vật liệu (tường cùng chiều dày) rồi Enter");
        KtQty.Ctx sx = new KtQty.Ctx(c.Doc);
        List<Entity> scope = new List<Entity>();
        foreach (Entity e in c.R.Sel ?? new List<Entity>())
            if (wall ? KtQty.WallP(e) : KtQty.DoorP(e))
            {
                Entity src;
                // A wall piece resolves to its source entity; a KtQty.Fail aborts the command with
                // its message, and the Contains check lists a shared source only once.
                try { src = wall ? KtQty.Source(sx, e) : e; } catch (KtQty.Fail x) { c.Note(x.Message); yield break; }
                if (!scope.Contains(src)) scope.Add(src);
            }
        if (scope.Count == 0) { c.Note("Không có cấu kiện phù hợp. Cửa cần gán liên kết / kích thước ô mở trước."); yield break; }
        double h0 = wall ? 3000 : 2200;
        yield return c.Number("chiều cao mm", h0);
        // No answer or a value of 0 or less falls back to 3000 for walls or 2200 for doors.
        double height = !c.R.None && c.R.Num > 0 ? c.R.Num : h0;
        double e0 = wall ? 200 : 0;
        yield return c.Number(wall ? "chiều dày LÕI tường đồng nhất mm" : "cao độ đáy ô mở so với chân tường mm", e0);
        // Wall core thickness must be above 0, door sill height may be 0; anything else falls back
        // to the default.
        double extra = c.R.None || !(wall ? c.R.Num > 0 : c.R.Num >= 0) ? e0 : c.R.Num;
        yield return c.Text("mã / nhóm", wall ? "T" : "D", false);
        string code = QtyText(c, wall ? "T" : "D");
        yield return c.Text("tầng / khu vực", "T1", false);
        string floor = QtyText(c, "T1");
        yield return c.Text("vật liệu", wall ? "GACH" : "CUA", false);
        string material = QtyText(c, wall ? "GACH" : "CUA");
        // Locked layers are checked only after all prompts and before any edit.
        if (scope.Any(KtQty.Locked)) { c.Note("Layer bị khóa. Mở khóa trước khi gán thông tin."); yield break; }
        // Begin and End bracket the edit as one step; finally makes sure End runs even if an edit
        // throws.
        c.Ed.Begin("Gán thông tin khối lượng");
        try
        {
            c.Ed.EditProps(scope, e => QtyPut(e, kind, code, floor, material, height, extra), "Thông tin khối lượng");
            if (!wall) foreach (Insert door in scope.OfType<Insert>()) KtDoors.LabelSync(c.Ed, door, true);
        }
        finally { c.Ed.End(); }
        c.Note($"Đã gán thông tin cho {scope.Count} cấu kiện.");
    }

    static string QtyText(ScriptCtx c, string def)
    {
        string s = c.R.None || string.IsNullOrEmpty(c.R.Text) ? def : c.R.Text;
        // Texts longer than 100 characters are cut to 100.
        return s.Length <= 100 ? s : s.Substring(0, 100);
    }

    static IEnumerable<Ask> KtQtyAssignWall(ScriptCtx c)
    {
        if (!QtyUnitsOk(c)) yield break;
        WallOpts o = c.C.Wall;
        // The negated test also refuses NaN.
        if (!(o.Height > 0)) { c.Note("Chiều cao trên bảng Tường (mục 1) chưa hợp lệ."); yield break; }
        string desc = "cao " + o.Height.ToString("0", CultureInfo.InvariantCulture) + ", tầng " + (o.Floor ?? "T1") + ", " + o.QtyMaterial;
        yield return c.Select($"chọn tường cần gán theo bảng Tường ({desc}) rồi Enter");
        KtQty.Ctx sx = new KtQty.Ctx(c.Doc);
        List<Entity> scope = new List<Entity>();
        foreach (Entity e in c.R.Sel ?? new List<Entity>())
            if (KtQty.WallP(e))
            {
                Entity src;
                try { src = KtQty.Source(sx, e); } catch (KtQty.Fail x) { c.Note(x.Message); yield break; }
                if (!scope.Contains(src)) scope.Add(src);
            }
        if (scope.Count == 0) { c.Note("Không có tường KT trong vùng chọn."); yield break; }
        if (scope.Any(KtQty.Locked)) { c.Note("Layer bị khóa. Mở khóa trước khi gán thông tin."); yield break; }
        // A wall with valid W metadata keeps its code (m[1]) and thickness (m[5]); otherwise width
        // 220 gives code "T220". Floor, material and height always come from the wall options.
        c.Ed.EditProps(scope, e =>
        {
            List<object> m = KtQty.Meta(e);
            bool ok = KtQty.ValidMeta(m, "W");
            double w = ok ? Convert.ToDouble(m[5], CultureInfo.InvariantCulture) : o.Width;
            string code = ok ? (string)m[1] : "T" + w.ToString("0", CultureInfo.InvariantCulture);
            Kx.Set(e, "KT_QTY", "W", code, o.Floor ?? "T1", o.QtyMaterial, o.Height, w);
        }, "Thông tin khối lượng tường");
        c.Note($"Đã gán {desc} cho {scope.Count} tường.");
    }

    static Insert QtyTableBlock(ScriptCtx c, List<string> scope,
        List<string[]> rows, double x, double y, double h)
    {
        // Row texts pass through KtQty.Vi for display only; the metadata keeps the untranslated
        // scope.
        List<string[]> vi = rows.Select(r => r.Select(KtQty.Vi).ToArray()).ToList();
        Insert ins = KtTables.Make(c.Ed, KtQty.Vi(KtQty.Summary(rows)), KtQty.Headers.Select(KtQty.Vi).ToArray(), vi, x, y, h,
            QtyWidths, "KT_QTABLE");
        // The metadata layout "v1", text height, then the scope entries is what TableScope reads
        // back in the update and CSV commands.
        var meta = new List<object> { "v1", h };
        meta.AddRange(scope);
        Kx.Set(ins, "KT_QTABLE", meta.ToArray());
        return ins;
    }

    static IEnumerable<Ask> KtQtyTable(ScriptCtx c)
    {
        if (!QtyUnitsOk(c)) yield break;
        yield return c.Select("chọn tường / cửa cần tính (chọn tường sẽ lấy tất cả cửa liên kết) rồi Enter");
        KtQty.Ctx sx = new KtQty.Ctx(c.Doc);
        List<string> scope = KtQty.Scope(sx, c.R.Sel ?? new List<Entity>());
        if (scope.Count == 0) { c.Note("Không có tường / cửa KT trong phạm vi."); yield break; }
        List<string[]> rows;
        try { rows = KtQty.Report(sx, scope); } catch (KtQty.Fail x) { c.Note(x.Message); yield break; }
        c.Note(KtQty.Vi(KtQty.Summary(rows)));
        yield return c.Point("điểm đặt bảng khối lượng (Enter = không đặt bảng)");
        if (c.R.None) yield break;
        double x0 = c.R.X, y0 = c.R.Y;
        // The default text height is 2.5 × the drawing scale, so 250 at 1:100.
        double h0 = KtDims.Scale(c.Doc) * 2.5;
        yield return c.Number("chiều cao chữ bảng trong model mm", h0);
        double h = !c.R.None && c.R.Num > 0 ? c.R.Num : h0;
        // The 500 limit is checked after the prompts, so no table is placed for a larger scope.
        if (scope.Count > 500) { c.Note("Bảng tối đa 500 cấu kiện gốc. Chia theo tầng / khu vực."); yield break; }
        c.Ed.Begin("Bảng khối lượng KLT");
        try
        {
            Insert ins = QtyTableBlock(c, scope, rows, x0, y0, h);
            c.Ed.AddEntities(new List<Entity> { ins }, "Bảng khối lượng");
        }
        finally { c.Ed.End(); }
    }

    static bool IsQtyTable(Entity e) { return e is Insert && Kx.Has(e, "KT_QTABLE"); }

    static IEnumerable<Ask> KtQtyUpdate(ScriptCtx c)
    {
        yield return c.Pick("chọn bảng khối lượng cần cập nhật",
            e => IsQtyTable(e) ? null : "Chọn bảng KLT.");
        if (c.R.None || !IsQtyTable(c.R.Ent)) yield break;
        Insert old = (Insert)c.R.Ent;
        // h0 comes from the stored metadata; 0 or less falls back to 2.5 × scale below.
        List<string> scope = KtQty.TableScope(old, out double h0);
        if (scope == null) { c.Note("Chọn bảng KLT."); yield break; }
        if (KtQty.Locked(old)) { c.Note("Layer bảng bị khóa."); yield break; }
        KtQty.Ctx sx = new KtQty.Ctx(c.Doc);
        List<string[]> rows;
        List<string> opening;
        // The stored scope is resolved again before reporting, and the new table stores that
        // resolved list.
        try { opening = KtQty.ResolveScope(sx, scope); rows = KtQty.Report(sx, opening); }
        catch (KtQty.Fail x) { c.Note(x.Message); yield break; }
        c.Ed.Begin("Cập nhật bảng khối lượng");
        try
        {
            Insert ins = QtyTableBlock(c, opening, rows, old.InsertPoint.X, old.InsertPoint.Y,
                h0 > 0 ? h0 : 2.5 * KtDims.Scale(c.Doc));
            // The new table takes the old layer and insertion point; it is added and the old one
            // deleted inside the same Begin/End pair.
            ins.Layer = old.Layer;
            c.Ed.AddEntities(new List<Entity> { ins }, "Bảng khối lượng");
            c.Ed.Delete(new[] { old });
        }
        finally { c.Ed.End(); }
        c.Note("Đã tính lại và cập nhật bảng. " + KtQty.Vi(KtQty.Summary(rows)));
    }

    static IEnumerable<Ask> KtQtyCsv(ScriptCtx c)
    {
        yield return c.Pick("chọn bảng khối lượng để xuất số liệu MỚI",
            e => IsQtyTable(e) ? null : "Chọn bảng KLT.");
        if (c.R.None || !IsQtyTable(c.R.Ent)) yield break;
        // Figures are recomputed from the drawing through the stored scope, not read from the
        // table text.
        List<string> scope = KtQty.TableScope(c.R.Ent, out _);
        if (scope == null) { c.Note("Chọn bảng KLT."); yield break; }
        KtQty.Ctx sx = new KtQty.Ctx(c.Doc);
        List<string[]> rows;
        try { rows = KtQty.Report(sx, scope); } catch (KtQty.Fail x) { c.Note(x.Message); yield break; }
        // Without a UI the file goes to the default output folder; with one, cancelling the save
        // dialog ends the command.
        string path = Path.Combine(DefaultOutDir(), "Khoi_luong.csv");
        if (Dlg.HasUi)
        {
            var pf = new FilePick { Filter = "CSV (*.csv)|*.csv", FileName = "Khoi_luong.csv",
                                    Title = TorvoLia.Brand.Title("Lưu CSV khối lượng") };
            if (!Dlg.PickSave(pf)) yield break;
            path = pf.FileName;
        }
        // A write failure is reported with the exception message and nothing more is done.
        try { KtQty.WriteCsv(path, rows); }
        catch (Exception x) { c.Note("Không mở được CSV để ghi. " + x.Message); yield break; }
        c.Note($"Đã xuất {path} — {KtQty.Vi(KtQty.Summary(rows))}");
    }
}
}
