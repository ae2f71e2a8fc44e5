/*
 * Registers the layer, viewport/layout, LISP-loading and markup commands and implements their
 * handlers as iterators. Each handler yields an Ask prompt and reads the user's answer from c.R
 * when it resumes, so any value still needed later must be copied out before the next yield.
 * LAYISO stores a per-document snapshot of layer states in iso, and LAYUNISO reads that snapshot
 * back and then removes it. Layer changes go through c.Ed.SetLayerState, and viewport and layout
 * changes go through LayoutOps. Space switches are requested through RequestSpace.
 */
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using Dalmerix.Studio.Lisp;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// Each entry takes a command name, a Vietnamese label, a space-separated alias string and the
    /// handler. LAYOFF/LAYFRZ share LayPick and LAYON/LAYTHW share LayAll, with the flag choosing
    /// the behaviour.
    /// </summary>
    static void RegLayer()
    {
        Reg("LAYISO", "CÔ LẬP LỚP", "LAYISO COLAPLOP", LayIso);
        Reg("LAYUNISO", "BỎ CÔ LẬP LỚP", "LAYUNISO BOCOLAP", LayUniso);
        Reg("LAYOFF", "TẮT LỚP", "LAYOFF TATLOP", c => LayPick(c, false));
        Reg("LAYFRZ", "ĐÓNG BĂNG LỚP", "LAYFRZ BANGLOP", c => LayPick(c, true));
        Reg("LAYON", "BẬT HẾT LỚP", "LAYON BATLOP", c => LayAll(c, true));
        Reg("LAYTHW", "LÀM TAN HẾT LỚP", "LAYTHW TANLOP", c => LayAll(c, false));
        Reg("LAYMCUR", "LỚP HIỆN HÀNH THEO ĐỐI TƯỢNG", "LAYMCUR", LayMcur);
        Reg("LAYCUR", "VÀO LỚP HIỆN HÀNH", "LAYCUR", LayCur);
        Reg("LAYMCH", "ĐỔI LỚP THEO MẪU", "LAYMCH DOILOP", LayMch);
    }

    /// <summary>
    /// Bit 1 of the layer flags is the DXF "frozen" flag; on/off is tracked separately by IsOn, so
    /// a layer can be off and frozen at once.
    /// </summary>
    static bool Frozen(Layer l) => ((int)l.Flags & 1) != 0;

    static IEnumerable<Ask> LayIso(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng trên các lớp cần cô lập rồi Enter");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        // Keep-set of distinct layers of the selected entities; entities without a layer
        // contribute nothing.
        var keep = new System.Collections.Generic.HashSet<Layer>(
            c.R.Sel.Where(e => e.Layer != null).Select(e => e.Layer));
        var cur = c.Ed.CurrentLayer;
        var st = new IsoState { Current = cur?.Name };
        int off = 0;
        foreach (var l in c.Doc.Layers.ToList())
        {
            // The snapshot records every layer, including ones that end up unchanged, so LAYUNISO
            // can compare and restore any of them.
            st.Saved.Add(Tuple.Create(l, l.IsOn, Frozen(l)));
            // Kept layers are only switched on, and other layers are only switched off. Frozen
            // state is passed through unchanged, so a frozen kept layer stays frozen. off counts
            // only layers that were actually on.
            if (keep.Contains(l)) { if (!l.IsOn) c.Ed.SetLayerState(l, true, Frozen(l)); }
            else if (l.IsOn) { c.Ed.SetLayerState(l, false, Frozen(l)); off++; }
        }
        // Removing before adding replaces any earlier snapshot for this document, so LAYUNISO
        // restores the state from before the most recent LAYISO.
        iso.Remove(c.Doc); iso.Add(c.Doc, st);
        // The current layer is moved into the kept set because it would otherwise be left switched
        // off.
        if (cur == null || !keep.Contains(cur))
            c.Ed.CurrentLayer = keep.First();
        // Lists at most five kept layer names, adding an ellipsis when there are more.
        c.Note($"Đã cô lập {keep.Count} lớp ({string.Join(", ", keep.Select(l => l.Name).Take(5))}{(keep.Count > 5 ? "…" : "")}), tắt {off} lớp khác — LAYUNISO để trả lại");
    }

    static IEnumerable<Ask> LayUniso(ScriptCtx c)
    {
        if (!iso.TryGetValue(c.Doc, out var st)) { c.Note("Chưa cô lập lớp nào (LAYISO) trong phiên này"); yield break; }
        int n = 0;
        // Restores only layers that still belong to this document and whose on/frozen state
        // differs from the snapshot. n therefore counts real changes, not all saved layers.
        foreach (var t in st.Saved)
            if (t.Item1.Document == c.Doc && (t.Item1.IsOn != t.Item2 || Frozen(t.Item1) != t.Item3))
            { c.Ed.SetLayerState(t.Item1, t.Item2, t.Item3); n++; }
        // The current layer is recovered by its saved name, so it is skipped if that name no
        // longer exists.
        if (st.Current != null && c.Doc.Layers.TryGetValue(st.Current, out var cur)) c.Ed.CurrentLayer = cur;
        // Dropping the snapshot means a second LAYUNISO reports that nothing is isolated.
        iso.Remove(c.Doc);
        c.Note($"Đã trả lại trạng thái {n} lớp như trước LAYISO");
    }

    static IEnumerable<Ask> LayPick(ScriptCtx c, bool freeze)
    {
        int n = 0;
        // Keeps asking for picks until Enter or an empty pick, so several layers can be handled in
        // one run.
        while (true)
        {
            yield return c.Pick("chọn đối tượng trên lớp cần " + (freeze ? "đóng băng" : "tắt") + " (Enter = xong)");
            if (c.R.None || c.R.Ent == null) break;
            var l = c.R.Ent.Layer;
            if (l == null) continue;
            var cur = c.Ed.CurrentLayer;
            if (freeze)
            {
                // The current layer cannot be frozen, so it is refused with a note and the loop
                // continues. Turning it off is allowed and only marked in the message below.
                if (cur != null && l == cur) { c.Note($"Không đóng băng được lớp hiện hành \"{l.Name}\""); continue; }
                // Freezing keeps the layer's on/off state, and turning off keeps its frozen state,
                // so each option changes exactly one of the two properties.
                c.Ed.SetLayerState(l, l.IsOn, true);
            }
            else c.Ed.SetLayerState(l, false, Frozen(l));
            n++;
            c.Note($"Lớp \"{l.Name}\" đã {(freeze ? "đóng băng" : "tắt")}" + (!freeze && cur != null && l == cur ? " (đang là lớp hiện hành)" : ""));
        }
        // The summary appears only for two or more layers, because each single pick already
        // produced its own note.
        if (n > 1) c.Note($"Đã {(freeze ? "đóng băng " : "tắt ")}{n} lớp");
    }

    static IEnumerable<Ask> LayAll(ScriptCtx c, bool on)
    {
        int n = 0;
        foreach (var l in c.Doc.Layers.ToList())
        {
            // LAYON (on = true) turns on layers that are off and keeps them frozen if they were.
            // LAYTHW (on = false) thaws frozen layers and keeps their on/off state. n counts only
            // layers that changed.
            if (on && !l.IsOn) { c.Ed.SetLayerState(l, true, Frozen(l)); n++; }
            if (!on && Frozen(l)) { c.Ed.SetLayerState(l, l.IsOn, false); n++; }
        }
        c.Note((on ? "Đã bật " + n : "Đã làm tan " + n) + " lớp");
        // Never prompts; the yield break only makes the method an iterator like the other
        // handlers.
        yield break;
    }

    static IEnumerable<Ask> LayMcur(ScriptCtx c)
    {
        yield return c.Pick("chọn đối tượng có lớp sẽ thành lớp hiện hành");
        if (c.R.None || c.R.Ent?.Layer == null) yield break;
        var l = c.R.Ent.Layer;
        // The layer is turned on and thawed before it becomes current, which keeps the rule from
        // LayPick that the current layer is never frozen.
        if (!l.IsOn || Frozen(l)) c.Ed.SetLayerState(l, true, false);
        c.Ed.CurrentLayer = l;
        c.Note("Lớp hiện hành: " + l.Name);
    }

    static IEnumerable<Ask> LayCur(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng đưa vào lớp hiện hành rồi Enter");
        if (c.R.None || c.R.Sel == null) yield break;
        var l = c.Ed.CurrentLayer;
        if (l == null) yield break;
        // The count shown is the value returned by SetLayer, not the size of the selection.
        c.Note($"Đã đưa {c.Ed.SetLayer(c.R.Sel, l)} đối tượng vào lớp hiện hành {l.Name}");
    }

    static IEnumerable<Ask> LayMch(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng cần đổi lớp rồi Enter");
        if (c.R.None || c.R.Sel == null) yield break;
        // The selection is copied out because the next Pick overwrites c.R.
        var sel = c.R.Sel;
        yield return c.Pick("chọn đối tượng trên lớp đích");
        if (c.R.None || c.R.Ent?.Layer == null) yield break;
        c.Note($"Đã đưa {c.Ed.SetLayer(sel, c.R.Ent.Layer)} đối tượng vào lớp {c.R.Ent.Layer.Name}");
    }

    // ---- Khung nhìn & Layout (AutoCAD kiểu VI + EN) ----
    static void RegLayout()
    {
        Reg("MVIEW", "KHUNG NHÌN", "MV MVIEW KHUNGNHIN", MView);
        Reg("LAYOUT", "LAYOUT", "LAYOUT LO -LAYOUT", LayoutCmd);
    }

    static IEnumerable<Ask> MView(ScriptCtx c)
    {
        var ec = c.C; var ed = ec.Ed;
        // Outside paper space it first asks to switch. If LayoutOps.Of still finds no layout
        // afterwards, the command stops with a note.
        if (!ed.InPaper) ec.RequestSpace("PSPACE");
        var lay = LayoutOps.Of(ed);
        if (lay == null) { c.Note("MVIEW chỉ dùng trong Layout — bấm thẻ Layout ở thanh trạng thái (AutoCAD: lệnh không dùng ở thẻ Model)"); yield break; }
        // The first prompt accepts either a point or a keyword, and F is the default. A plain
        // point falls through to the single-viewport path below.
        yield return c.Point("góc thứ nhất của khung nhìn hoặc [F vừa vùng in / ON bật / OFF tắt / L khóa / O theo đối tượng / 2 / 4]", default, "F ON OFF L O 2 4", "F");
        if (c.R.None) yield break;
        if (c.R.Is("ON") || c.R.Is("OFF"))
        {
            bool on = c.R.Is("ON");
            yield return c.Select("chọn khung nhìn cần " + (on ? "bật" : "tắt"));
            // The viewports are taken from the editor's current selection after the Select prompt,
            // filtered to Viewport entities. Other selected entities are ignored.
            var vs = ed.Selection.OfType<Viewport>().ToList();
            // The ViewportOff flag is set when switching viewports off and cleared when switching
            // them on.
            LayoutOps.SetFlag(ed, vs, ViewportStatusFlags.ViewportOff, !on, on ? "Bật khung nhìn" : "Tắt khung nhìn");
            c.Note((on ? "Đã bật " : "Đã tắt ") + vs.Count + " khung nhìn");
            yield break;
        }
        if (c.R.Is("L"))
        {
            yield return c.Key("khóa tỉ lệ khung nhìn [ON khóa / OFF mở]", "ON OFF", "ON");
            if (c.R.None) yield break;
            // Any answer other than OFF, including the default ON, locks the viewport zoom.
            bool on = !c.R.Is("OFF");
            yield return c.Select("chọn khung nhìn");
            var vs = ed.Selection.OfType<Viewport>().ToList();
            LayoutOps.SetFlag(ed, vs, ViewportStatusFlags.ViewportZoomLocking, on, on ? "Khóa khung nhìn" : "Mở khóa khung nhìn");
            c.Note((on ? "Đã khóa " : "Đã mở khóa ") + vs.Count + " khung nhìn");
            yield break;
        }
        if (c.R.Is("O"))
        {
            // The validator returns null to accept a pick and a message to reject it. Arc is
            // excluded explicitly because it is a Circle subtype in ACadSharp, so only full
            // circles and closed lightweight polylines pass.
            yield return c.Pick("chọn đa tuyến kín / đường tròn làm biên khung nhìn", e =>
                (e is Circle && !(e is Arc)) || (e is LwPolyline l && l.IsClosed) ? null : "Chọn đa tuyến KÍN hoặc đường tròn");
            if (c.R.None || c.R.Ent == null) yield break;
            var ent = c.R.Ent;
            var bx = ed.Cs.BoxOf(ent);
            if (bx == null) yield break;
            // bx is read as min X, min Y, max X, max Y. The viewport is centred on the box middle
            // and sized to the box width and height, and the entity is then attached as its clip
            // boundary.
            var vp = LayoutOps.FitViewport(ed.ModelCs, (bx[0] + bx[2]) / 2, (bx[1] + bx[3]) / 2, bx[2] - bx[0], bx[3] - bx[1], ed.CurrentLayer);
            vp.Boundary = ent;
            vp.Status |= ViewportStatusFlags.NonRectangularClipping;
            ed.AddEntities(new List<Entity> { vp }, "Khung nhìn theo biên");
            c.Note("Đã tạo khung nhìn theo biên " + LayoutOps.ScaleText(vp));
            yield break;
        }
        // With keyword 2 or 4 the area is split into tiles. Any other path, whether a point or F,
        // gives a single viewport.
        int split = c.R.Is("2") ? 2 : c.R.Is("4") ? 4 : 1;
        bool vert = true;
        double[] area;
        if (split == 2)
        {
            yield return c.Key("chia [N ngang / D dọc]", "N D", "D");
            if (c.R.None) yield break;
            // The default D gives a vertical cut with two side-by-side viewports, while N stacks
            // them top and bottom.
            vert = !c.R.Is("N");
        }
        if (split > 1)
        {
            // For splits, the area's first corner is asked for again, because the first prompt's
            // answer was the split keyword.
            yield return c.Point("góc thứ nhất vùng đặt khung nhìn hoặc [F vừa vùng in]", default, "F", "F");
            if (c.R.None) yield break;
        }
        if (c.R.Is("F"))
        {
            area = LayoutOps.PrintArea(lay);
        }
        else
        {
            var p1 = c.R.P;
            yield return c.Point("góc đối diện", p1);
            if (c.R.None) yield break;
            var p2 = c.R.P;
            // The two corners are normalised to min/max in any order. For example, (50, 80) and
            // (10, 20) give 10, 20, 50, 80.
            area = new[] { Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y) };
        }
        // Areas under one drawing unit in width or height are rejected.
        if (area[2] - area[0] < 1 || area[3] - area[1] < 1) { c.Note("Khung nhìn quá nhỏ"); yield break; }
        var tiles = new List<double[]>();
        if (split == 1) tiles.Add(area);
        else if (split == 2)
        {
            if (vert)
            {
                double mx = (area[0] + area[2]) / 2;
                tiles.Add(new[] { area[0], area[1], mx, area[3] });
                tiles.Add(new[] { mx, area[1], area[2], area[3] });
            }
            else
            {
                double my = (area[1] + area[3]) / 2;
                // For a horizontal split the upper half is added first, then the lower half.
                tiles.Add(new[] { area[0], my, area[2], area[3] });
                tiles.Add(new[] { area[0], area[1], area[2], my });
            }
        }
        else
        {
            // Four tiles are added as top-left, top-right, bottom-left, bottom-right. For area 0,
            // 0, 200, 100: mx = 100 and my = 50, so the first tile is 0, 50, 100, 100.
            double mx = (area[0] + area[2]) / 2, my = (area[1] + area[3]) / 2;
            tiles.Add(new[] { area[0], my, mx, area[3] });
            tiles.Add(new[] { mx, my, area[2], area[3] });
            tiles.Add(new[] { area[0], area[1], mx, my });
            tiles.Add(new[] { mx, area[1], area[2], my });
        }
        var vps = tiles.Select(t => (Entity)LayoutOps.FitViewport(ed.ModelCs, (t[0] + t[2]) / 2, (t[1] + t[3]) / 2, t[2] - t[0], t[3] - t[1], ed.CurrentLayer)).ToList();
        // All tiles are added in one call with a single description.
        ed.AddEntities(vps, vps.Count == 1 ? "Khung nhìn mới" : vps.Count + " khung nhìn mới");
        // The scale text comes from the first viewport only.
        c.Note($"Đã tạo {vps.Count} khung nhìn {LayoutOps.ScaleText((Viewport)vps[0])} — nháy đúp vào khung để sửa Model / đặt tỉ lệ ở thanh trạng thái");
    }

    static IEnumerable<Ask> LayoutCmd(ScriptCtx c)
    {
        var ec = c.C; var ed = ec.Ed; var doc = ed.Doc;
        var cur = LayoutOps.Of(ed);
        yield return c.Key("Layout: [N mới / C chép / R đổi tên / D xóa / S đặt hiện hành / ? liệt kê]", "N C R D S ?", "S");
        if (c.R.None) yield break;
        if (c.R.Is("?"))
        {
            // Lists each paper layout with its paper label and the count of its viewports with Id
            // above 1.
            var lines = LayoutOps.Paper(doc).Select(l => l.Name + "   " + LayoutOps.PaperLabel(l) + "   " + l.AssociatedBlock.Entities.OfType<Viewport>().Count(v => v.Id > 1) + " khung nhìn").ToList();
            c.Report("Danh sách Layout", string.Join(System.Environment.NewLine, lines));
            yield break;
        }
        if (c.R.Is("N"))
        {
            yield return c.Text("tên Layout mới", LayoutOps.NextName(doc));
            if (c.R.None) yield break;
            // A null answer becomes an empty name. An existing name is refused, not overwritten.
            string nm = (c.R.Text ?? "").Trim();
            if (LayoutOps.ByName(doc, nm) != null) { c.Note("Đã có Layout " + nm); yield break; }
            var nw = LayoutOps.New(ed, nm);
            ec.RequestSpace("LAYOUT:" + nw.Name);
            c.Note("Đã tạo Layout " + nw.Name);
            yield break;
        }
        // The chosen keyword is saved because the following Text prompt replaces c.R.
        string kw = c.R.Key;
        // The default is the current layout, then the first paper layout, then an empty string.
        yield return c.Text("Layout " + (c.R.Is("C") ? "cần chép" : c.R.Is("R") ? "cần đổi tên" : c.R.Is("D") ? "cần xóa" : "cần mở (Model = mô hình)"),
            cur != null ? cur.Name : LayoutOps.Paper(doc).FirstOrDefault()?.Name ?? "");
        if (c.R.None) yield break;
        string name = (c.R.Text ?? "").Trim();
        // "Model", in any letter case, is accepted only with S and switches to model space. With
        // C, R or D it goes through the normal lookup.
        if (name.Equals("Model", System.StringComparison.OrdinalIgnoreCase) && kw == "S") { ec.RequestSpace("MODEL"); yield break; }
        var lay = LayoutOps.ByName(doc, name);
        if (lay == null) { c.Note("Không có Layout " + name); yield break; }
        if (kw == "S") { ec.RequestSpace("LAYOUT:" + lay.Name); yield break; }
        if (kw == "D")
        {
            // Deleting the shown layout first switches to model space. Delete and Rename return a
            // message string on trouble or null on success, and null selects the success note.
            if (lay == cur) ec.RequestSpace("MODEL");
            string w = LayoutOps.Delete(ed, lay);
            ec.RequestSpace("REFRESH");
            c.Note(w ?? "Đã xóa Layout " + name);
            yield break;
        }
        if (kw == "R")
        {
            yield return c.Text("tên mới của Layout " + lay.Name, lay.Name);
            if (c.R.None) yield break;
            string w = LayoutOps.Rename(ed, lay, c.R.Text);
            ec.RequestSpace("REFRESH");
            // The note reads lay.Name after renaming, so it shows the name the layout actually
            // has.
            c.Note(w ?? "Đã đổi tên thành " + lay.Name);
            yield break;
        }
        if (kw == "C")
        {
            string def = lay.Name + " (2)";
            // The suggested copy name counts upward until it is free. If "A (2)" exists, the next
            // try is "A (3)".
            int k = 2;
            while (LayoutOps.ByName(doc, def) != null) def = lay.Name + " (" + (++k) + ")";
            yield return c.Text("tên Layout chép", def);
            if (c.R.None) yield break;
            string nm = (c.R.Text ?? "").Trim();
            if (LayoutOps.ByName(doc, nm) != null) { c.Note("Đã có Layout " + nm); yield break; }
            var copy = LayoutOps.Copy(ed, lay, nm);
            ec.RequestSpace("LAYOUT:" + copy.Name);
            c.Note("Đã chép Layout " + lay.Name + " → " + copy.Name);
        }
    }

    // APPLOAD / LISPSTARTUP / LISPCMDS / VLISP.
    static void RegLisp()
    {
        Reg("APPLOAD", "Nạp LISP", "AP NAPLISP LOADLISP", AppLoad);
        Reg("LISPSTARTUP", "Tự nạp LISP", "", LispStartup);
        Reg("LISPCMDS", "Lệnh LISP", "DSLISP", LispCmds);
        // VLISP only shows a message; Say is a one-note handler that never prompts.
        Reg("VLISP", "VLISP", "VLIDE", c => Say(c, "Lorlefen không có trình soạn Visual LISP — soạn tệp .lsp bằng trình soạn chữ rồi APPLOAD; gõ biểu thức (…) ngay ở dòng lệnh."));
    }

    static IEnumerable<Ask> Say(ScriptCtx c, string m) { c.Note(m); yield break; }

    static IEnumerable<Ask> AppLoad(ScriptCtx c)
    {
        // An empty string means the dialog was cancelled. A null result falls back to asking for
        // the path on the command line.
        string path = LispUi.PickFile("Nạp tệp AutoLISP", "", "lsp", 0) as string;
        if (path == "") yield break; // Huỷ
        if (path == null)
        {
            yield return c.Text("đường dẫn tệp .lsp", null, true);
            if (c.R.None) yield break;
            if (string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            // Surrounding double quotes are removed so a pasted quoted path works.
            path = c.R.Text.Trim().Trim('"');
        }
        // A path given without an extension is retried with .lsp, but only when the bare path does
        // not exist.
        if (!System.IO.File.Exists(path) && System.IO.File.Exists(path + ".lsp")) path += ".lsp";
        if (!System.IO.File.Exists(path)) { c.Note("Không thấy tệp " + path); yield break; }
        if (path.EndsWith(".fas", System.StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".vlx", System.StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".dfas", System.StringComparison.OrdinalIgnoreCase))
        { c.Note("Tệp LISP đã biên dịch (.fas / .vlx) không chạy được trong Lorlefen — cần tệp .lsp nguồn"); yield break; }
        // Prompts raised while the file loads are passed on to the caller, so its LISP can ask for
        // input.
        foreach (var a in LispRun.Load(c, new[] { path })) yield return a;
        var st = LispRun.Startup;
        // The auto-load question is skipped if the path is already listed, comparing
        // case-insensitively.
        if (st.Contains(path, System.StringComparer.OrdinalIgnoreCase)) yield break;
        yield return c.Key("tự nạp tệp này mỗi lần mở Lorlefen? [C có / K không]", "C K Y N", "K");
        if (c.R.Is("C") || c.R.Is("Y"))
        {
            st.Add(path);
            // The modified list is assigned back to LispRun.Startup, the same pattern LispCmds
            // uses when removing entries.
            LispRun.Startup = st;
            c.Note($"Đã thêm vào danh sách tự nạp ({st.Count} tệp) — bỏ: LISPCMDS");
        }
    }

    static IEnumerable<Ask> LispStartup(ScriptCtx c)
    {
        // Files that no longer exist are skipped without a message but remain in the auto-load
        // list. LISPCMDS marks them as missing.
        var files = LispRun.Startup.Where(System.IO.File.Exists).ToList();
        if (files.Count == 0) yield break;
        foreach (var a in LispRun.Load(c, files, true)) yield return a;
        c.Note("Đã tự nạp LISP: " + string.Join(", ", files.Select(System.IO.Path.GetFileName)));
    }

    static IEnumerable<Ask> LispCmds(ScriptCtx c)
    {
        var lisp = LispRun.Commands.ToList();
        var st = LispRun.Startup;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Lệnh LISP đã nạp ({lisp.Count}): " + (lisp.Count > 0 ? string.Join(" ", lisp) : "(chưa có)"));
        sb.AppendLine();
        sb.AppendLine("Tệp đã nạp trong phiên:");
        foreach (var f in LispRun.Loaded) sb.AppendLine("  " + f);
        sb.AppendLine();
        sb.AppendLine($"Tự nạp khi mở Lorlefen ({st.Count}):");
        // Entries are numbered from 1, which is the number the removal prompt expects.
        for (int i = 0; i < st.Count; i++) sb.AppendLine($"  {i + 1}. {st[i]}" + (System.IO.File.Exists(st[i]) ? "" : "  (KHÔNG THẤY TỆP)"));
        c.Report("Lệnh LISP", sb.ToString());
        if (st.Count == 0) yield break;
        yield return c.Text("bỏ tệp tự nạp số (Enter = thôi, * = bỏ hết)", "");
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        string t = c.R.Text.Trim();
        if (t == "*") { LispRun.Startup = new List<string>(); c.Note("Đã bỏ hết danh sách tự nạp"); yield break; }
        // Only a whole number within the listed range removes an entry; any other input does
        // nothing.
        if (int.TryParse(t, out int n) && n >= 1 && n <= st.Count)
        {
            string gone = st[n - 1];
            st.RemoveAt(n - 1);
            LispRun.Startup = st;
            c.Note("Đã bỏ tự nạp " + System.IO.Path.GetFileName(gone));
        }
    }

    static void RegMarkup()
    {
        Reg("MARKUP", "QUẢN LÝ ĐÁNH DẤU REVIEW", "MARKUP MSM DANHDAU", MarkupCmd);
        // MARKUPIMPORT starts the import flow with null for its second argument.
        Reg("MARKUPIMPORT", "NHẬP ĐÁNH DẤU TỪ PDF", "MARKUPIMPORT NHAPDANHDAU", c => MarkupImportFlow(c, null));
    }
}
