/*
 * Interactive drawing commands: they edit a placed schedule table, export one to CSV, draw a
 * building section (MCAT) or elevation (MDUNG) from a plan cut line, and build a detailed WC room
 * drawing (CTWC). Each command is an iterator that yields prompts; after each yield it reads the
 * answer from c.R, where R.None means Enter or cancel and usually ends the command. Section and
 * elevation input goes into a KtSection.In key/value set and is drawn by KtSection.Build. The
 * result is tagged with a new group id, added to the editor and recorded with KtStair.Put:
 * formatted input, scale, entities, anchor point, boxes and sources. KtSectionRebuild later reads
 * such a record back and redraws it in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    #region KẾT CẤU — MẶT CẮT & MẶT ĐỨNG

    // ── Bảng thống kê — sửa cột/tiêu đề một bảng đã chèn: chọn trên bản vẽ. ──
    static IEnumerable<Ask> KtSchedEditCmd(ScriptCtx c)
    {
        // An iterator cannot take out or ref parameters, so PickSchedule hands the picked table
        // back through this callback; tbl stays null when nothing was picked.
        Insert tbl = null;
        foreach (var a in PickSchedule(c, x => tbl = x)) yield return a;
        if (tbl == null) yield break;
        // Reads the definition stored on the inserted table; null means it cannot be read, so the
        // command stops before changing anything.
        var old = KtSchedDef.DefOf(tbl);
        if (old == null) { c.Note("Bảng không đọc được định nghĩa."); yield break; }
        SchedDef d;
        // With the dialog enabled, the hook returns the edited definition, or null when cancelled.
        if (KtSchedDef.UseDialog)
        {
            d = KtSchedDef.DialogHook(c.Ed, old);
            if (d == null) yield break;
        }
        else
        {
            // The current definition is shown as its encoding with the first three characters
            // sliced off.
            yield return c.Text("định nghĩa mới (? = danh sách trường) — hiện: "
                                + old.Encode()[3..], "", true);
            // An empty or cancelled answer leaves the table untouched.
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            // "?" only lists the fields for the table's category and then ends without editing.
            if (c.R.Text.Trim() == "?") { c.Note(SchedFieldList(old.Cat)); yield break; }
            d = SchedParse(old, c.R.Text);
            if (d == null) { c.Note("Định nghĩa không đọc được"); yield break; }
        }
        // Replace returns a new insert that stands for the edited table; selecting it shows the
        // user the result.
        var nt = KtSchedDef.Replace(c.Ed, tbl, d);
        c.SetSelection(new List<Entity> { nt });
        // A blank title falls back to the category's default title, the same rule the CSV export
        // uses for its file name.
        c.Note($"Đã sửa bảng thống kê \"{(string.IsNullOrWhiteSpace(d.Title) ? KtSchedDef.CatOf(d.Cat).DefTitle : d.Title)}\".");
    }

    // ── Xuất bảng thống kê ra CSV — chọn trên bản vẽ, dùng đúng giá trị các ô của bảng. ──
    static IEnumerable<Ask> KtSchedExportCmd(ScriptCtx c)
    {
        Insert tbl = null;
        foreach (var a in PickSchedule(c, x => tbl = x)) yield return a;
        if (tbl == null) yield break;
        var d = KtSchedDef.DefOf(tbl);
        if (d == null) { c.Note("Bảng không đọc được định nghĩa."); yield break; }
        // Cells computes the cell values from the document for this definition and returns the
        // rows, plus headers and column widths through out parameters.
        double?[] widths; var rows = KtSchedDef.Cells(c.Doc, d, out var headers, out widths);
        var nm = string.IsNullOrWhiteSpace(d.Title) ? KtSchedDef.CatOf(d.Cat).DefTitle : d.Title;
        // Characters that are invalid in file names become '_', e.g. a title "CỬA/ĐI" gives the
        // file "CỬA_ĐI.csv".
        foreach (var ch in Path.GetInvalidFileNameChars()) nm = nm.Replace(ch, '_');
        var path = Path.Combine(OutDir(c), nm + ".csv");
        // A write failure is reported as a note, and the success message is skipped.
        try { KtTables.Csv(path, headers, rows); }
        catch (Exception e) { c.Note("Không ghi được CSV: " + e.Message); yield break; }
        c.Note($"Đã xuất {rows.Count} dòng ra {path}");
    }

    /// <summary>
    /// Each Reg call passes the command name, a display title, a second name and the handler;
    /// RegKtElevMb then adds the elevation-from-plan commands.
    /// </summary>
    static void RegKtSection()
    {
        Reg("MCAT", "MẶT CẮT CÔNG TRÌNH", "MCAT", KtSectionCmd);
        Reg("CNMC", "CẬP NHẬT MẶT CẮT", "CNMC", KtSectionUpdate);
        Reg("MDUNG", "MẶT ĐỨNG THEO MẶT BẰNG", "MDUNG", KtElevationCmd);
        Reg("TDMC", "TỰ CẬP NHẬT MẶT CẮT", "TDMC", KtLinkAutoCmd);
        Reg("CTWC", "CHI TIẾT PHÒNG VỆ SINH", "CTWC", KtWcCmd);
        RegKtElevMb();
    }

    // Ô Nét xa/Nét khuất — mặt cắt 3D & mặt đứng, mặc định "Không" (không đổi hình cũ).
    static SimpleForm.Field McFarField(double def) =>
        SimpleForm.Field.Num("far", "Nét xa — hình 3D: phần nhìn thấy sâu hơn … mm sau mặt cắt / mặt nhà gần nhất vẽ nhạt (lớp KT-NHIN-XA; 0 = không)", def);
    /// <summary>
    /// Pick field for hidden lines; index 0 is the form default, which McFarHid treats as "off".
    /// </summary>
    static SimpleForm.Field McHidField() =>
        SimpleForm.Field.Pick("hid", "Nét khuất — hình 3D (lớp KT-KHUAT, nét đứt)", 0, McHid);
    /// <summary>
    /// Copies the far and hidden options only when they are positive, so zero leaves the keys at
    /// their KtSection defaults. Far is written invariantly with up to three decimals, e.g. 1500.0
    /// → "1500" and 1500.25 → "1500.25".
    /// </summary>
    static void McFarHid(KtSection.In inp, SimpleForm.Values v)
    {
        if (v.N("far") > 0) inp.Set("far", v.N("far").ToString("0.###", CultureInfo.InvariantCulture));
        if (v.I("hid") > 0) inp.Set("hid", v.I("hid").ToString(CultureInfo.InvariantCulture));
    }

    // ── MẶT CẮT CÔNG TRÌNH — cắt ngang/dọc toàn nhà theo đường cắt trên mặt bằng. ──
    static IEnumerable<Ask> KtSectionCmd(ScriptCtx c)
    {
        // The form returns null when cancelled; field keys double as the input keys set below.
        var v = SimpleForm.Ask("Mặt cắt công trình (MCAT)", "mcat", new[] {
            SimpleForm.Field.Text("name", "Tên mặt cắt", "A-A"),
            SimpleForm.Field.Pick("src3d", "Hình vẽ", 0, McSrc),
            SimpleForm.Field.Pick("dir", "Hướng nhìn mặc định", 0, "Nhìn lên (cắt ngang) / nhìn trái (cắt dọc)", "Nhìn xuống (cắt ngang) / nhìn phải (cắt dọc)"),
            SimpleForm.Field.Text("floors", "Cao các tầng khi chưa khai báo TANG (mm)", "3300 3300"),
            SimpleForm.Field.Num("zero", "Cao độ sàn tầng 1 (mm)", 0),
            SimpleForm.Field.Num("ground", "Cao độ nền ngoài nhà (mm)", -450),
            SimpleForm.Field.Num("slab", "Dày sàn (mm)", 120),
            SimpleForm.Field.Num("beam", "Cao dầm dưới sàn (mm, 0 = không vẽ dầm)", 400),
            SimpleForm.Field.Num("beamb", "Rộng dầm tại trục không có tường (mm)", 220),
            SimpleForm.Field.Num("lintel", "Cao lanh tô trên ô cửa bị cắt (mm, 0 = không)", 150),
            SimpleForm.Field.Pick("conc", "Hatch bê tông (sàn, dầm, cột, lanh tô)", 0, "SOLID - Tô đặc", "Gạch chéo + chấm (BTCT)"),
            SimpleForm.Field.Num("parapet", "Cao tường chắn mái (mm, 0 = không)", 900),
            SimpleForm.Field.Num("depth", "Nhìn sâu tối đa sau đường cắt (mm)", 6000),
            McFarField(0), McHidField(),
            SimpleForm.Field.Pick("axes", "Vẽ trục + DIM trục", 1, McNo),
            SimpleForm.Field.Pick("ceil", "Vẽ trần thạch cao (+ ty treo)", 1, McNo),
            SimpleForm.Field.Num("ceilh", "Cao trần khi phòng chưa gán TRAN (mm, 0 = chỉ phòng đã gán)", 2700),
            SimpleForm.Field.Pick("steps", "Vẽ tam cấp trước cửa chính (tầng 1)", 1, McNo),
            SimpleForm.Field.Pick("earth", "Vẽ lớp đất dưới nền", 1, McNo),
            SimpleForm.Field.Num("pit", "Sâu hố PIT thang máy khi cắt qua hố (mm, 0 = không vẽ)", 1200),
            SimpleForm.Field.Pick("finish", "Lớp hoàn thiện sàn", 2, "Không vẽ", "Vữa cán nền + gạch lát", "Vữa cán nền + gạch lát, phòng ngủ sàn gỗ"),
            SimpleForm.Field.Num("finh", "Dày lớp hoàn thiện sàn: vữa + gạch / gỗ (mm)", 50) },
            "Đã khai báo TANG (vùng + gốc trục từng tầng) thì mỗi tầng cắt đúng mặt bằng của tầng đó. " +
            "Lorlefen chưa vẽ mái dốc MAI.", "Vẽ mặt cắt");
        if (v == null) yield break;

        // Starts from the full default key set; each Set then overwrites one key.
        var inp = new KtSection.In { V = KtSection.Defaults() };
        // Numbers are stored with the invariant culture so the saved input parses the same in any
        // locale, e.g. 3300.5 → "3300.5", not "3300,5".
        Func<double, string> fmt = x => x.ToString("0.###", CultureInfo.InvariantCulture);
        inp.Set("name", string.IsNullOrWhiteSpace(v.S("name")) ? "A-A" : v.S("name").Trim());
        inp.Set("dir", v.I("dir").ToString(CultureInfo.InvariantCulture));
        inp.Set("floors", v.S("floors"));
        foreach (var k in new[] { "zero", "ground", "slab", "beam", "beamb", "lintel", "parapet", "depth", "ceilh", "pit", "finh" })
            inp.Set(k, fmt(v.N(k)));
        foreach (var k in new[] { "conc", "axes", "ceil", "steps", "earth", "finish" })
            inp.Set(k, v.I(k).ToString(CultureInfo.InvariantCulture));
        inp.Set("furn", "1");                         // mặt cắt luôn vẽ nội thất trong phòng
        // Far and hidden lines only apply to the 3D drawing choice (src3d index 1).
        if (v.I("src3d") == 1) { inp.Set("src3d", "1"); McFarHid(inp, v); }

        yield return c.Point("MẶT CẮT: điểm đầu đường cắt trên MẶT BẰNG " +
                             "(cắt ngang hoặc dọc qua nhà)");
        if (c.R.None) yield break;
        double x1 = c.R.X, y1 = c.R.Y;
        // The returned prompt rubber-bands from the first point while the second is picked.
        var rb = c.Point("điểm cuối đường cắt", new XY(x1, y1));    // cao su dây từ điểm đầu
        yield return rb; if (c.R.None) yield break;
        double x2 = c.R.X, y2 = c.R.Y;

        // Đường cắt ngang hoặc dọc: kéo thẳng theo trục đa số.
        bool horiz = Math.Abs(x2 - x1) >= Math.Abs(y2 - y1);
        // Form choice 1 flips the default view: for a horizontal cut the vector becomes (0,-1)
        // instead of (0,1); for a vertical cut it becomes (1,0) instead of (-1,0).
        bool d0 = v.I("dir") == 1;
        double vx0 = horiz ? 0 : (d0 ? 1 : -1), vy0 = horiz ? (d0 ? -1 : 1) : 0;
        // Maps the default vector to the keyword offered as default, e.g. horizontal with (0,1) →
        // "L".
        string opts(double vx, double vy) => horiz
            ? (vy > 0 ? "L" : "X")          // mặt cắt ngang: L nhìn lên, X nhìn xuống
            : (vx < 0 ? "T" : "P");         // mặt cắt dọc: T nhìn trái, P nhìn phải
        yield return c.Key($"hướng nhìn [{(horiz ? "L lên / X xuống" : "T trái / P phải")}]",
                           horiz ? "L X" : "T P", opts(vx0, vy0));
        // With no keyword answer, the form's default direction stays.
        if (!c.R.None)
        {
            if (c.R.Is("L")) { vx0 = 0; vy0 = 1; }
            else if (c.R.Is("X")) { vx0 = 0; vy0 = -1; }
            else if (c.R.Is("T")) { vx0 = -1; vy0 = 0; }
            else if (c.R.Is("P")) { vx0 = 1; vy0 = 0; }
        }
        // The line snaps to its dominant axis; ties count as horizontal. E.g. (0,0)→(5000,300)
        // becomes (0,0)→(5000,0).
        if (horiz) y2 = y1; else x2 = x1;
        // After snapping, the length is just |dx| or |dy|; under 1000 drawing units is rejected,
        // e.g. (0,0)→(800,2000) snaps to length 2000 and passes.
        if (Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) < 1000)
        { c.Note("Đường cắt quá ngắn."); yield break; }

        // This point becomes PZ, the left origin at level ±0.000, and is stored as the anchor for
        // later rebuilds.
        yield return c.Point("điểm đặt mặt cắt: gốc TRÁI tại cốt ±0.000");
        if (c.R.None) yield break;

        inp.P1 = new[] { x1, y1 }; inp.P2 = new[] { x2, y2 };
        inp.VV = new[] { vx0, vy0 }; inp.PZ = new[] { c.R.X, c.R.Y };
        // Build returns either Err, or the entities with boxes, sources and a summary message.
        var r = KtSection.Build(c.Doc, inp);
        if (r.Err != null) { c.Note(r.Err); yield break; }

        // A fresh group id tags the new entities, and Put records them under kind "MCAT" with the
        // formatted input, current drawing scale and anchor PZ, so KtSectionRebuild can redraw
        // them.
        var gid = KtStair.NewId(c.Doc);
        KtStair.Tag(r.Ents, gid);
        c.Ed.AddEntities(r.Ents, "Mặt cắt " + inp.S("name"));
        KtStair.Put(c.Ed, gid, "MCAT", KtSection.Format(inp), KtDims.Scale(c.Doc),
                   r.Ents, inp.PZ[0], inp.PZ[1], r.Boxes, r.Srcs);
        c.Note(r.Msg);
    }

    // ── MẶT ĐỨNG — chiếu từ MẶT BẰNG, đường nhìn đặt NGOÀI nhà. Mỗi tầng vẽ mặt tường thấy
    //    đầu tiên + cửa + lan can + mái + tường chắn mái. ──
    static IEnumerable<Ask> KtElevationCmd(ScriptCtx c)
    {
        // Cancelling the form ends the command; the elevation form has no direction field, since
        // the direction comes from the key prompt only.
        var v = SimpleForm.Ask("Mặt đứng theo mặt bằng (MDUNG)", "mdung", new[] {
            SimpleForm.Field.Text("name", "Tên mặt đứng", ElevMbName),
            SimpleForm.Field.Pick("src3d", "Hình vẽ", 0, McSrc),
            SimpleForm.Field.Text("floors", "Cao các tầng khi chưa khai báo TANG (mm)", "3300 3300"),
            SimpleForm.Field.Num("zero", "Cao độ sàn tầng 1 (mm)", 0),
            SimpleForm.Field.Num("ground", "Cao độ nền ngoài nhà (mm)", -450),
            SimpleForm.Field.Num("slab", "Dày sàn (mm)", 120),
            SimpleForm.Field.Num("parapet", "Cao tường chắn mái (mm, 0 = không)", 900),
            SimpleForm.Field.Num("depth", "Nhìn sâu tối đa từ đường nhìn (mm — qua hết nhà)", 20000),
            McFarField(0), McHidField(),
            SimpleForm.Field.Pick("axes", "Vẽ trục + DIM trục", 1, McNo) },
            "Đường nhìn đặt NGOÀI nhà (cách mặt nhà), nhìn vào nhà: mỗi tầng vẽ mặt tường " +
            "thấy đầu tiên, cửa (hình mặt đứng thư viện), lan can, mái + tường chắn mái. " +
            "Đã khai báo TANG thì mỗi tầng lấy đúng mặt bằng của tầng đó.", "Vẽ mặt đứng");
        if (v == null) yield break;

        var inp = new KtSection.In { V = KtSection.Defaults() };
        Func<double, string> fmt = x => x.ToString("0.###", CultureInfo.InvariantCulture);
        // Putting "kind"="elev" at the front of the key set makes Build draw an elevation, and
        // Format keeps it, so a rebuild draws an elevation again.
        inp.V.Insert(0, new KeyValuePair<string, string>("kind", "elev"));
        // A blank name falls back to "MẶT ĐỨNG".
        inp.Set("name", string.IsNullOrWhiteSpace(v.S("name")) ? "MẶT ĐỨNG" : v.S("name").Trim());
        inp.Set("floors", v.S("floors"));
        foreach (var k in new[] { "zero", "ground", "slab", "parapet", "depth" }) inp.Set(k, fmt(v.N(k)));
        inp.Set("axes", v.I("axes").ToString(CultureInfo.InvariantCulture));
        if (v.I("src3d") == 1) { inp.Set("src3d", "1"); McFarHid(inp, v); }

        yield return c.Point("MẶT ĐỨNG: điểm đầu đường nhìn (NGOÀI nhà, song song mặt nhà)");
        if (c.R.None) yield break;
        double x1 = c.R.X, y1 = c.R.Y;
        yield return c.Point("điểm cuối đường nhìn", new XY(x1, y1));
        if (c.R.None) yield break;
        double x2 = c.R.X, y2 = c.R.Y;

        bool horiz = Math.Abs(x2 - x1) >= Math.Abs(y2 - y1);
        // The default vector faces into the building from a line placed outside it: (0,1) "L" for
        // a horizontal line, (-1,0) "T" for a vertical one.
        double vx = horiz ? 0 : -1, vy = horiz ? 1 : 0;   // mặc định: nhìn vào mặt nhà (L/T)
        yield return c.Key($"hướng nhìn vào nhà [{(horiz ? "L lên / X xuống" : "T trái / P phải")}]",
                           horiz ? "L X" : "T P", horiz ? "L" : "T");
        if (!c.R.None)
        {
            if (c.R.Is("L")) { vx = 0; vy = 1; }
            else if (c.R.Is("X")) { vx = 0; vy = -1; }
            else if (c.R.Is("T")) { vx = -1; vy = 0; }
            else if (c.R.Is("P")) { vx = 1; vy = 0; }
        }
        // Same dominant-axis snap and 1000-unit minimum as the section command.
        if (horiz) y2 = y1; else x2 = x1;
        if (Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) < 1000)
        { c.Note("Đường nhìn quá ngắn."); yield break; }

        yield return c.Point("điểm đặt mặt đứng: gốc TRÁI tại cốt ±0.000");
        if (c.R.None) yield break;

        inp.P1 = new[] { x1, y1 }; inp.P2 = new[] { x2, y2 };
        inp.VV = new[] { vx, vy }; inp.PZ = new[] { c.R.X, c.R.Y };
        var r = KtSection.Build(c.Doc, inp);
        if (r.Err != null) { c.Note(r.Err); yield break; }

        var gid = KtStair.NewId(c.Doc);
        KtStair.Tag(r.Ents, gid);
        c.Ed.AddEntities(r.Ents, inp.S("name"));
        // Elevations are recorded under kind "MCAT" too, so the same rebuild path handles them.
        KtStair.Put(c.Ed, gid, "MCAT", KtSection.Format(inp), KtDims.Scale(c.Doc),
                   r.Ents, inp.PZ[0], inp.PZ[1], r.Boxes, r.Srcs);
        c.Note(r.Msg);
    }

    // Vẽ lại một mặt cắt / mặt đứng (hoặc chi tiết WC) từ đầu vào đã lưu, dời theo gốc neo.
    internal static string KtSectionRebuild(CadEditor ed, KtStair.ViewRec v)
    {
        // WC detail records have their own input format and rebuild.
        if (v.Kind == "CTWC") return KtWcRebuild(ed, v);
        // Unparsable stored input returns an error line and leaves the drawing unchanged.
        var inp = KtSection.Parse(v.Input);
        if (inp == null) return v.Id + ": không đọc được đầu vào";
        // The stopwatch exists only when profiling is on; PT receives pf even when it is null.
        var pf = CadEditor.Prof != null ? Stopwatch.StartNew() : null;
        // The anchor shift moves the origin along with a moved anchor, e.g. a shift of (500,-200)
        // turns PZ (10000,0) into (10500,-200).
        var sh = KtStair.AnchorShift(ed.Doc, v);
        inp.PZ = new[] { inp.PZ[0] + sh.X, inp.PZ[1] + sh.Y };
        // Building before deleting means a failed build keeps the old drawing, as the returned
        // message says.
        var r = KtSection.Build(ed.Doc, inp);
        CadEditor.PT("", pf);
        if (r.Err != null) return v.Id + ": " + r.Err + " — giữ hình cũ";
        // Old entities are found by their stored handles; handles no longer in the document are
        // simply not matched.
        var hs = new HashSet<ulong>(v.Handles);
        var old = ed.Doc.Entities.Where(e => hs.Contains(e.Handle)).ToList();
        CadEditor.PT("", pf);
        if (old.Count > 0) ed.Delete(old);
        CadEditor.PT("", pf);
        // Reusing the record's id, not a new one, keeps the redrawn group under the same record.
        KtStair.Tag(r.Ents, v.Id);
        ed.AddEntities(r.Ents, "Vẽ lại mặt cắt " + inp.S("name"));
        CadEditor.PT("", pf);
        // A stored positive scale is kept; otherwise the document's current scale is used.
        KtStair.Put(ed, v.Id, "MCAT", KtSection.Format(inp),
                    v.Scale > 0 ? v.Scale : KtDims.Scale(ed.Doc), r.Ents, inp.PZ[0], inp.PZ[1], r.Boxes, r.Srcs);
        CadEditor.PT("", pf);
        return v.Id + " " + inp.S("name") + ": " + r.Ents.Count + " đối tượng";
    }

    // Chi tiết WC quanh phòng bấm: mặt bằng chi tiết (DIM tâm thiết bị → tường, mũi tên dốc sàn,
    // bảng thiết bị) + 2 mặt cắt ngang/dọc (ốp tường, trần, lát sàn). Có tỉ lệ chi tiết riêng.
    static IEnumerable<Ask> KtWcCmd(ScriptCtx c)
    {
        // Upper-cased names of existing details, so the name suggested next never clashes,
        // ignoring case.
        var used = new HashSet<string>(c.Doc.Entities.Select(DetailOf)
            .Where(d => d != null).Select(d => (d.Name ?? "").ToUpperInvariant()));
        var nm0 = TorvoLia.UiMem.Get("ctwc_name") ?? "WC1";
        // Splits off trailing digits: "WC12" gives prefix "WC" and 12, while "WC" gives 1. The
        // loop then counts up past used names, e.g. WC12 and WC13 taken → WC14.
        int k1 = nm0.Length; while (k1 > 0 && char.IsDigit(nm0[k1 - 1])) k1--;
        var pre = nm0[..k1]; int num = k1 < nm0.Length ? int.Parse(nm0[k1..], CultureInfo.InvariantCulture) : 1;
        while (used.Contains(nm0.ToUpperInvariant())) nm0 = pre + (++num);
        // The suggestion is remembered before the form; the name actually entered overwrites it
        // after the form.
        TorvoLia.UiMem.Set("ctwc_name", nm0);
        var v = SimpleForm.Ask("Chi tiết phòng vệ sinh (CTWC)", "ctwc", new[] {
            SimpleForm.Field.Text("name", "Tên / số hiệu chi tiết", nm0),
            SimpleForm.Field.Num("scale", "Tỉ lệ chi tiết 1 : …", 25),
            SimpleForm.Field.Num("margin", "Lấy thêm ra ngoài biên phòng (mm)", 400),
            SimpleForm.Field.Text("slope", "Ghi độ dốc sàn", "i=2%"),
            SimpleForm.Field.Num("level", "Cao độ sàn WC so với sàn nhà (mm)", -50),
            SimpleForm.Field.Pick("sections", "Vẽ 2 mặt cắt 1-1, 2-2 (ốp tường, trần, thiết bị)", 1, McNo),
            SimpleForm.Field.Pick("dir1", "Hướng nhìn mặt cắt 1-1 (cắt ngang)", 0, "Nhìn lên", "Nhìn xuống"),
            SimpleForm.Field.Pick("dir2", "Hướng nhìn mặt cắt 2-2 (cắt dọc)", 0, "Nhìn trái", "Nhìn phải"),
            SimpleForm.Field.Num("storey", "Cao tầng - sàn tới sàn (mm)", 3300),
            SimpleForm.Field.Num("slab", "Dày sàn BTCT (mm)", 120),
            SimpleForm.Field.Pick("conc", "Hatch bê tông sàn", 0, "SOLID - Tô đặc", "Gạch chéo + chấm (BTCT)"),
            SimpleForm.Field.Text("tile", "Ốp tường khi phòng chưa gán OPLEN", "GẠCH 300x600"),
            SimpleForm.Field.Num("tileh", "Cao ốp (mm, 0 = tới trần)", 0),
            SimpleForm.Field.Text("ceil", "Trần khi phòng chưa có TRAN", "TRẦN THẠCH CAO CHỐNG ẨM"),
            SimpleForm.Field.Num("ceilh", "Cao độ trần khi chưa có TRAN (mm)", 2700),
            SimpleForm.Field.Text("floor", "Lát sàn khi phòng chưa gán LSAN", "LÁT GẠCH CHỐNG TRƠN 300x300") },
            "Tự trích phòng, DIM tâm thiết bị tới mặt tường gần nhất, mũi tên dốc, bảng thiết bị; " +
            "mặt cắt lấy ốp / trần / lát sàn đã gán cho phòng.", "Chọn phòng");
        if (v == null) yield break;
        var inp = new KtSection.WcIn { V = KtSection.WcDefaults() };
        Func<double, string> fmt = x => x.ToString("0.###", CultureInfo.InvariantCulture);
        // Text fields are copied as typed, numbers invariantly, and pick fields as their index.
        foreach (var k in new[] { "name", "slope", "tile", "ceil", "floor" }) inp.Set(k, v.S(k));
        foreach (var k in new[] { "scale", "margin", "level", "storey", "slab", "tileh", "ceilh" })
            inp.Set(k, fmt(v.N(k)));
        foreach (var k in new[] { "sections", "dir1", "dir2", "conc" })
            inp.Set(k, v.I(k).ToString(CultureInfo.InvariantCulture));
        TorvoLia.UiMem.Set("ctwc_name", inp.S("name"));

        double dsm = KtDims.Scale(c.Doc);
        // scw = drawing scale ÷ detail scale, e.g. drawing 1:100 with detail 1:25 gives 4. A
        // detail of 1:200 gives 0.5 and is rejected below.
        double scw = dsm / Math.Max(1, v.N("scale", 25));   // mm vẽ = mm thực × scw (scw ≥ 1)
        double mg = v.N("margin", 400);
        if (scw < 1) { c.Note($"Tỉ lệ chi tiết phải lớn hơn tỉ lệ bản vẽ hiện tại (1:{dsm.ToString("0.##", CultureInfo.InvariantCulture)})."); yield break; }

        yield return c.Point("CHI TIẾT WC: bấm vào GIỮA phòng vệ sinh");
        if (c.R.None) yield break;
        inp.P = new[] { c.R.X, c.R.Y };
        // The box is indexed as low corner (0,1) and high corner (2,3); null means no room
        // boundary was found around the point.
        var box = KtSection.WcRoomBox(c.Doc, inp.P[0], inp.P[1]);
        if (box == null) { c.Note("Không dò được biên phòng quanh điểm bấm."); yield break; }
        // The drain point is optional; Enter leaves Drain unset.
        yield return c.Point("vị trí phễu thu sàn trên MẶT BẰNG (Enter bỏ qua)");
        if (!c.R.None) inp.Drain = new[] { c.R.X, c.R.Y };

        // Preview size is the room plus margin on both sides, times scw, e.g. a 2000×1500 room,
        // margin 400 and scw 4 give 11200×9200.
        double W = scw * (box[2] - box[0] + 2 * mg), H = scw * (box[3] - box[1] + 2 * mg);
        var hp = c.Point("điểm đặt hình chi tiết (góc dưới trái)");
        // The rubber band draws that rectangle with the cursor as its lower-left corner.
        hp.Rubber = (x, y) => new List<Seg> {
            Seg.Line(x, y, x + W, y), Seg.Line(x + W, y, x + W, y + H),
            Seg.Line(x + W, y + H, x, y + H), Seg.Line(x, y + H, x, y) };
        yield return hp;
        if (c.R.None) yield break;
        inp.Target = new[] { c.R.X, c.R.Y };

        // Sections option "0" skips both cut lines and their placement points.
        if (inp.S("sections") != "0")
        {
            inp.HasCuts = true;
            // Choice 1 means looking down (0,-1) for cut 1-1 and looking right (1,0) for cut 2-2;
            // the defaults are (0,1) and (-1,0).
            inp.V1 = inp.S("dir1") == "1" ? new[] { 0.0, -1 } : new[] { 0.0, 1 };
            inp.V2 = inp.S("dir2") == "1" ? new[] { 1.0, 0 } : new[] { -1.0, 0 };
            // A keyword flips the direction and asks again; a point or Enter leaves the loop, and
            // Enter leaves C1 unset for the room-centre default.
            for (;;)
            {
                yield return c.Point($"đường cắt 1-1 (NGANG, nhìn {(inp.V1[1] > 0 ? "LÊN" : "XUỐNG")}): " +
                                     $"bấm điểm trên MẶT BẰNG [L lên / X xuống] <giữa phòng>", null, "L X");
                if (c.R.Is("L")) { inp.V1 = new[] { 0.0, 1 }; continue; }
                if (c.R.Is("X")) { inp.V1 = new[] { 0.0, -1 }; continue; }
                break;
            }
            if (!c.R.None) inp.C1 = new[] { c.R.X, c.R.Y };
            for (;;)
            {
                yield return c.Point($"đường cắt 2-2 (DỌC, nhìn {(inp.V2[0] < 0 ? "TRÁI" : "PHẢI")}): " +
                                     $"bấm điểm trên MẶT BẰNG [T trái / P phải] <giữa phòng>", null, "T P");
                if (c.R.Is("T")) { inp.V2 = new[] { -1.0, 0 }; continue; }
                if (c.R.Is("P")) { inp.V2 = new[] { 1.0, 0 }; continue; }
                break;
            }
            if (!c.R.None) inp.C2 = new[] { c.R.X, c.R.Y };
            // Enter leaves Pt1 and Pt2 unset, so the cuts are placed automatically as the prompts
            // describe.
            yield return c.Point("điểm đặt MẶT CẮT 1-1 (góc dưới trái của sàn) " +
                                 "<tự đặt dưới hình chi tiết>");
            if (!c.R.None) inp.Pt1 = new[] { c.R.X, c.R.Y };
            yield return c.Point("điểm đặt MẶT CẮT 2-2 (góc dưới trái của sàn) " +
                                 "<tự đặt bên phải mặt cắt 1-1>");
            if (!c.R.None) inp.Pt2 = new[] { c.R.X, c.R.Y };
        }

        // WcBuild takes the editor rather than the document.
        var r = KtSection.WcBuild(c.Ed, inp);
        if (r.Err != null) { c.Note(r.Err); yield break; }
        var gid = KtStair.NewId(c.Doc);
        KtStair.Tag(r.Ents, gid);
        c.Ed.AddEntities(r.Ents, "Chi tiết WC " + inp.S("name"));
        // Recorded as kind "CTWC" with Target as the anchor; KtSectionRebuild sends such records
        // to KtWcRebuild.
        KtStair.Put(c.Ed, gid, "CTWC", KtSection.WcFormat(inp), KtDims.Scale(c.Doc),
                    r.Ents, inp.Target[0], inp.Target[1], r.Boxes, r.Srcs);
        c.Note(r.Msg + " Sửa mặt bằng thì chi tiết tự vẽ lại (TDMC).");
    }

    #endregion
}
