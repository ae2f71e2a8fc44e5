/*
 * Script commands for dimension spacing (DIMSPACE), centre marks (DIMCENTER), per-viewport layer
 * freezing (VPLAYER), moving entities between paper and model through a viewport (CHSPACE), and
 * layer lock and layer-state commands. Each command handler is an iterator that yields an Ask
 * prompt and then reads the answer from c.R; a None answer ends the command. The public helpers
 * (DimSpace, CenterMark, VpLayer, ChangeSpace) hold the geometry and editing logic and go through
 * CadEditor, so each edit becomes one undo step. PaperToModel and ModelToPaper build inverse
 * transforms from the same viewport values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using Avalonia.Controls;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // ================= DIMSPACE — giãn cách đều các kích thước =================

    /// <summary>Dời các kích thước cùng hướng đo với <paramref name="b"/> để đường kích thước thứ k về mỗi phía
    /// cách <paramref name="b"/> đúng k lần <paramref name="spacing"/>.
    /// Một undo duy nhất. Trả số kích thước đã dời.</summary>
    public static int DimSpace(CadEditor ed, Dimension b, IList<Dimension> ds, double spacing)
    {
        // The base dimension must report a normal through DimNormal, or nothing moves and 0 is
        // returned. off(d) projects a definition point onto that normal to get its signed offset
        // along the measuring direction.
        if (DimNormal(b) is not XY n) return 0;
        double off(Dimension d) => d.DefinitionPoint.X * n.X + d.DefinitionPoint.Y * n.Y;
        double o0 = off(b);
        // cùng hướng đo (pháp tuyến ±n)
        var peers = ds.Where(d => d != b && DimNormal(d) is XY nn && Math.Abs(Math.Abs(nn.X * n.X + nn.Y * n.Y) - 1) < 1e-6).ToList();
        // Peers are the selected dimensions whose normal is parallel or antiparallel to n. Every
        // offset is still measured along the base n. moves maps each peer to the signed distance
        // it must travel along n.
        var moves = new Dictionary<Dimension, double>();
        // Side 1 also takes peers that sit on the base offset (within 1e-9), so coincident
        // dimensions are pushed to the positive side.
        foreach (int side in new[] { 1, -1 })
        {
            var line = peers.Where(d => Math.Sign(off(d) - o0) == side || (side == 1 && Math.Abs(off(d) - o0) < 1e-9))
                            .OrderBy(d => Math.Abs(off(d) - o0)).ToList();
            // Sorted by distance, the k-th peer goes to o0 ± (k+1)·spacing. Example: o0=0, spacing
            // 10, peers at 3, 25 and -4 give targets 10, 20 and -10, so the moves are 7, -5 and
            // -6.
            for (int k = 0; k < line.Count; k++)
                moves[line[k]] = o0 + side * (k + 1) * spacing - off(line[k]);   // kích thước gốc đứng yên làm mốc
        }
        // Peers already in place (move ≤ 1e-9) are left out, so they are not counted. If none
        // remain, no undo entry is made.
        var es = moves.Keys.Where(d => Math.Abs(moves[d]) > 1e-9).Cast<Entity>().ToList();
        if (es.Count == 0) return 0;
        return ed.EditProps(es, e =>
        {
            var dd = (Dimension)e; double mv = moves[dd];
            // Only the offset along n changes; Z is kept.
            dd.DefinitionPoint = new XYZ(dd.DefinitionPoint.X + n.X * mv, dd.DefinitionPoint.Y + n.Y * mv, dd.DefinitionPoint.Z);
            // Text placed by the user is shifted by the same amount so it stays with its dimension
            // line.
            if (dd.IsTextUserDefinedLocation)
                dd.TextMiddlePoint = new XYZ(dd.TextMiddlePoint.X + n.X * mv, dd.TextMiddlePoint.Y + n.Y * mv, dd.TextMiddlePoint.Z);
            // Geometry is rebuilt only when DimGen.Unsupported returns null for this dimension.
            if (DimGen.Unsupported(dd) is null) DimGen.Rebuild(dd);
        }, "Giãn cách kích thước");
    }

    static IEnumerable<Ask> DimSpaceCmd(ScriptCtx c)
    {
        // The filter returns null to accept an entity and a message to reject it. Only linear and
        // aligned dimensions can be the base.
        yield return c.Pick("chọn kích thước gốc",
            e => e is DimensionLinear || e is DimensionAligned ? null : "Chọn DIM thẳng / nghiêng");
        if (c.R.None || c.R.Ent is not Dimension b) yield break;
        yield return c.Select("chọn các kích thước cần giãn cách");
        if (c.R.None || c.R.Sel is null) yield break;
        var ds = c.R.Sel.OfType<Dimension>().ToList();
        var sty = b.Style;
        // The default spacing is twice the scaled text height. For example, TextHeight 2.5 with
        // ScaleFactor 1 gives txt 2.5 and a default of 5. With no style, txt is 2.5. A
        // non-positive scale counts as 1.
        double txt = sty is not null ? sty.TextHeight * (sty.ScaleFactor > 0 ? sty.ScaleFactor : 1) : 2.5;
        yield return c.Number("khoảng cách hoặc [A tự động = 2 lần cao chữ]", 2 * txt, keys: "A");
        if (c.R.None) yield break;
        // Keyword A takes the automatic value; otherwise the typed number is used as entered.
        double spacing = c.R.Is("A") ? 2 * txt : c.R.Num;
        int n = DimSpace(c.Ed, b, ds, spacing);
        c.Note(n == 0 ? "Không có DIM song song nào cần dời" : $"Đã giãn cách {n} kích thước, khoảng {F(spacing)}");
    }

    // ================= DIMCENTER — dấu tâm / tâm đường tròn (chặt, có liên kết) =================

    /// <summary>Sinh dấu tâm cho <paramref name="cen"/> bán kính <paramref name="r"/>: chữ thập qua tâm, khoảng cách tâm→đầu
    /// d = |DIMCEN|; DIMCEN &lt; 0 thì thêm các vạch kéo dài trên hai trục (hở 2d ở tâm, tới r+d). DIMCEN = 0 → rỗng.</summary>
    public static List<Entity> CenterMark(XYZ cen, double r, double dimcen)
    {
        var ls = new List<Entity>();
        // Only the size of DIMCEN sets the arm length; its sign only switches the extension lines
        // on.
        double d = Math.Abs(dimcen);
        // A zero or NaN size gives an empty list.
        if (d <= 0) return ls;
        // Every segment is built at Z=0, whatever cen.Z is.
        void Seg(double a, double b, double cc, double dd) => ls.Add(new Line(new XYZ(cen.X + a, cen.Y + b, 0), new XYZ(cen.X + cc, cen.Y + dd, 0)));
        Seg(-d, 0, d, 0); Seg(0, -d, 0, d);                       // chữ thập qua tâm
        // r + d > 2d is the same as r > d, so extensions appear only when the circle is larger
        // than the mark. Example: r=10, dimcen=-2 gives a cross from -2 to 2 plus segments from 4
        // to 12 on each half-axis.
        if (dimcen < 0 && r + d > 2 * d)                           // vạch kéo dài mỗi chiều tới (r + d)
        {
            Seg(2 * d, 0, r + d, 0); Seg(-2 * d, 0, -(r + d), 0);
            Seg(0, 2 * d, 0, r + d); Seg(0, -2 * d, 0, -(r + d));
        }
        return ls;
    }

    static IEnumerable<Ask> DimCenterCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn đường tròn / cung", e => e is Circle ? null : "Chọn đường tròn hoặc cung");
        if (c.R.None || c.R.Ent is not Circle circle) yield break;
        var sty = CurrentDimStyle(c.Doc);
        // The size comes from the current dimension style times its scale factor. With no style,
        // 2.5 is used. A non-positive factor counts as 1.
        double scale = sty is not null && sty.ScaleFactor > 0 ? sty.ScaleFactor : 1;
        double dimcen = (sty?.CenterMarkSize ?? 2.5) * scale;
        // A negative size passes on so that CenterMark adds extension lines; only zero stops the
        // command.
        if (Math.Abs(dimcen) < 1e-12) { c.Note($"DIMCEN của kiểu {sty?.Name} = 0 — đặt cỡ dấu tâm trong DIMSTYLE"); yield break; }
        var ls = CenterMark(circle.Center, circle.Radius, dimcen);
        // Each line takes the current colour and layer before it is tagged and added.
        foreach (var e in ls) c.Ed.ApplyCurrent(e);        // dấu tâm theo màu/lớp hiện hành
        // The mark lines are tagged with the circle, the size and a 12-character id cut from a
        // GUID's hex digits, before they are added to the drawing.
        CenterAssoc.TagMark(ls, circle, dimcen, Guid.NewGuid().ToString("N").Substring(0, 12));
        c.Ed.AddEntities(ls, "Dấu tâm");
        c.Note($"Đã vẽ dấu tâm ({ls.Count} đường, DIMCEN {F(dimcen)})");
    }

    // ================= Khung nhìn & lớp =================

    static List<Viewport> LayoutViewports(CadDocument doc, Layout? l)
        => l is null || l.AssociatedBlock is null ? [] : l.AssociatedBlock.Entities.OfType<Viewport>().Where(v => v.Id > 1).ToList();

    /// <summary>Đóng băng (<paramref name="freeze"/>) hoặc tan (<paramref name="freeze"/>=false) các lớp trên các khung nhìn. Trả số thay đổi.
    /// Một undo phục hồi cả bộ FrozenLayers.</summary>
    public static int VpLayer(CadEditor ed, IList<Viewport> vps, IList<Layer> ls, bool freeze)
    {
        // Each viewport's frozen-layer list is copied up front; the undo action restores these
        // lists whole.
        var before = vps.ToDictionary(v => v, v => v.FrozenLayers.ToList());
        // ch counts the viewport–layer pairs whose state would flip. Example: 2 viewports × 3
        // layers, with one pair already frozen, gives 5 when freezing.
        int ch = 0;
        foreach (var v in vps) foreach (var l in ls)
        {
            bool was = v.FrozenLayers.Contains(l);
            if (freeze != was) ch++;
        }
        // When nothing would change, no undo step is recorded.
        if (ch == 0) return 0;
        // RunFn gets a name, the do action, the undo action and the viewports being changed.
        ed.RunFn((freeze ? "Đóng băng" : "Tan") + " lớp theo khung nhìn", () =>
        {
            foreach (var v in vps) foreach (var l in ls)
            {
                // Freezing checks first so a layer is never listed twice; unfreezing just removes
                // it.
                if (freeze && !v.FrozenLayers.Contains(l)) v.FrozenLayers.Add(l);
                if (!freeze) v.FrozenLayers.Remove(l);
            }
        }, () =>
        {
            foreach (var kv in before) { kv.Key.FrozenLayers.Clear(); kv.Key.FrozenLayers.AddRange(kv.Value); }
        }, vps.Cast<Entity>().ToList());
        return ch;
    }

    static IEnumerable<Ask> VpLayerCmd(ScriptCtx c)
    {
        var doc = c.Doc;
        // The layout comes from the LayoutNow callback when one is set, otherwise from the editor.
        var lay = c.C.LayoutNow != null ? c.C.LayoutNow.Invoke() : LayoutOps.Of(c.Ed);
        if (lay is null) { c.Note("VPLAYER chỉ dùng trong Layout"); yield break; }
        var all = LayoutViewports(doc, lay);
        if (all.Count == 0) { c.Note($"Layout {lay.Name} không có khung nhìn"); yield break; }
        yield return c.Key("[F đóng băng / T tan / ? liệt kê]", "F T ?", "F");
        if (c.R.None) yield break;
        if (c.R.Is("?"))
        {
            // Null entries in a viewport's frozen list are skipped; an empty list is shown as a
            // dash.
            c.Report("Lớp đóng băng theo khung nhìn",
                string.Join("\n", all.Select(v => $"Khung nhìn {v.Id} ({LayoutOps.ScaleText(v)}): {(v.FrozenLayers.Count == 0 ? "—" : string.Join(", ", v.FrozenLayers.Where(x => x is not null).Select(x => x.Name)))}")));
            yield break;
        }
        bool fz = c.R.Is("F");
        yield return c.Text("tên lớp (cách nhau dấu phẩy, * ? = đại diện)");
        if (c.R.None) yield break;
        // Patterns are comma-separated and trimmed, empty pieces are dropped, and each layer name
        // is tested with WildEq.
        var pats = c.R.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        var ls = doc.Layers.Where(l => pats.Any(p => WildEq(l.Name, p))).ToList();
        if (ls.Count == 0) { c.Note("Không có lớp khớp"); yield break; }
        var vnow = c.C.ViewportNow?.Invoke();
        // The default answer is C when a viewport is active, otherwise A.
        yield return c.Key("khung nhìn [C hiện hành / S chọn / A tất cả]", "C S A", vnow is not null ? "C" : "A");
        if (c.R.None) yield break;
        List<Viewport> targets;
        if (c.R.Is("C"))
        {
            if (vnow is null) { c.Note("Chưa làm việc trong khung nhìn nào (nháy đúp vào khung nhìn trước)"); yield break; }
            targets = new() { vnow };
        }
        else if (c.R.Is("S"))
        {
            yield return c.Select("chọn khung nhìn");
            if (c.R.None || c.R.Sel is null) yield break;
            // Only viewports with Id > 1 are kept, the same rule LayoutViewports uses.
            targets = c.R.Sel.OfType<Viewport>().Where(v => v.Id > 1).ToList();
        }
        else targets = all;
        if (targets.Count == 0) { c.Note("Không có khung nhìn"); yield break; }
        int n = VpLayer(c.Ed, targets, ls, fz);
        // A refresh is requested after the change.
        c.C.RequestSpace("REFRESH");
        c.Note($"{(fz ? "Đóng băng" : "Tan")} {string.Join(", ", ls.Select(l => l.Name))} trong {targets.Count} khung nhìn ({n} thay đổi)");
    }

    // ---- CHSPACE ----

    /// <summary>Biến đổi từ giấy (trong khung nhìn) sang model: xoay −θ, tỉ lệ ViewHeight/Height, dời tâm khung nhìn
    /// về tâm nhìn model; ModelToPaper là nghịch đảo.</summary>
    public static Xf2 PaperToModel(Viewport vp)
    {
        // k is model units per paper unit. Example: Height 100 and ViewHeight 500 give k=5. A zero
        // height falls back to 1.
        double k = vp.Height > 0 ? vp.ViewHeight / vp.Height : 1;
        double a = -vp.TwistAngle;
        LayoutOps.VpCenterModel(vp, out double cx, out double cy);
        // The base point is the viewport's paper centre. Dx and Dy carry it to the model view
        // centre that VpCenterModel reports.
        return new Xf2 { Cos = Math.Cos(a), Sin = Math.Sin(a), Ang = a, K = k, Bx = vp.Center.X, By = vp.Center.Y, Dx = cx - vp.Center.X, Dy = cy - vp.Center.Y };
    }
    public static Xf2 ModelToPaper(Viewport vp)
    {
        double k = vp.Height > 0 ? vp.ViewHeight / vp.Height : 1;
        double a = vp.TwistAngle;
        LayoutOps.VpCenterModel(vp, out double cx, out double cy);
        // This mirrors PaperToModel: the twist is positive, K=1/k (0.2 for the example above), the
        // base is the model centre, and the offset leads back to the paper centre.
        return new Xf2 { Cos = Math.Cos(a), Sin = Math.Sin(a), Ang = a, K = 1 / k, Bx = cx, By = cy, Dx = vp.Center.X - cx, Dy = vp.Center.Y - cy };
    }

    /// <summary>Chuyển thực thể giữa model (wcs) ↔ giấy (placement qua <paramref name="vp"/>): xóa gốc + thêm bản biến đổi
    /// vào không gian đích. Bỏ qua Viewport/đối tượng không biến đổi được. Trả số đã chuyển; <paramref name="skipped"/> mô tả phần bỏ qua.</summary>
    public static int ChangeSpace(CadEditor ed, IList<Entity> es, Viewport vp, bool toModel, out string? skipped)
    {
        var doc = ed.Doc;
        skipped = null;
        var t = toModel ? PaperToModel(vp) : ModelToPaper(vp);
        var clones = new List<Entity>(); var toDelete = new List<Entity>(); int bad = 0;
        foreach (var e in es)
        {
            // Viewports themselves are never moved; they count as skipped.
            if (e is Viewport) { bad++; continue; }
            // Each entity is detached as a clone; if Detach throws, the entity is skipped and the
            // original is left alone.
            Entity clone; try { clone = CadEditor.Detach(e); } catch { bad++; continue; }
            // A non-null result from XformDetached marks the clone as not transformable, so it is
            // dropped.
            if (CadEditor.XformDetached(clone, t) is not null) { bad++; continue; }
            // The original is deleted only when its clone was made and transformed.
            clones.Add(clone); toDelete.Add(e);
        }
        // If nothing can be converted, the drawing is unchanged and skipped holds the count.
        if (clones.Count == 0) { skipped = $"{bad} đối tượng không chuyển được"; return 0; }
        // Paper-bound clones go into the block record that owns the viewport.
        var tgt = toModel ? doc.ModelSpace : ((CadObject)vp).Owner as BlockRecord;
        // Begin/End group the add and the delete into one CHSPACE undo step; finally makes sure
        // End runs even if either call throws.
        ed.Begin("CHSPACE");
        try { ed.AddTo(tgt, clones, "Sang " + (toModel ? "model" : "giấy")); ed.Delete(toDelete); }
        finally { ed.End(); }
        if (bad > 0) skipped = $"{bad} đối tượng bỏ qua";
        return clones.Count;
    }

    static IEnumerable<Ask> ChSpaceCmd(ScriptCtx c)
    {
        var doc = c.Doc;
        var lay = c.C.LayoutNow != null ? c.C.LayoutNow.Invoke() : LayoutOps.Of(c.Ed);
        if (lay is null) { c.Note("CHSPACE chỉ dùng trong Layout (giấy ↔ model qua khung nhìn)"); yield break; }
        // The direction follows the current space: anything other than model space means paper to
        // model.
        bool inPaper = !ReferenceEquals(c.Ed.Space, doc.ModelSpace);
        yield return c.Select(inPaper ? "chọn đối tượng giấy chuyển vào model" : "chọn đối tượng model chuyển ra giấy");
        if (c.R.None || c.R.Sel is null || c.R.Sel.Count == 0) yield break;
        var sel = c.R.Sel.ToList();
        var vnow = c.C.ViewportNow?.Invoke();
        // With no active viewport, a layout with exactly one viewport uses it; otherwise the user
        // must pick one.
        if (vnow is null)
        {
            var vps = LayoutViewports(doc, lay);
            if (vps.Count == 1) vnow = vps[0];
            else
            {
                yield return c.Pick("chọn khung nhìn để chuyển qua",
                    e => e is Viewport v && v.Id > 1 ? null : "Chọn khung nhìn");
                if (c.R.None || c.R.Ent is not Viewport pv) yield break;
                vnow = pv;
            }
        }
        int n = ChangeSpace(c.Ed, sel, vnow, inPaper, out string? skip);
        c.Note(n == 0 ? skip ?? "Không chuyển được" : $"Đã chuyển {n} đối tượng sang {(inPaper ? "model" : "giấy")} (tỉ lệ {LayoutOps.ScaleText(vnow)})" + (skip is null ? "" : "; " + skip));
    }

    static void RegUtil4()
    {
        // Each Reg call gives the command name, a display title, a space-separated list of names
        // that start it, and the handler.
        Reg("LAYER", "LỚP", "LA LAYER -LAYER DDLMODES LAYERPALETTE", CmdLayer);
        Reg("LAYLCK", "KHÓA LỚP", "LAYLCK", c => LayLock(c, true));
        Reg("LAYULK", "MỞ KHÓA LỚP", "LAYULK", c => LayLock(c, false));
        Reg("LAYERSTATE", "TRẠNG THÁI LỚP", "LAS LAYERSTATE -LAYERSTATE", LayerStateCmd);
    }

    /// <summary>Lớp có tên khớp danh sách (phẩy, * ? wildcard).</summary>
    public static List<Layer> LayersMatching(CadDocument doc, string? list)
    {
        // A null list counts as empty, so no layer matches.
        var pats = (list ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        return doc.Layers.Where(l => pats.Any(p => WildEq(l.Name, p))).ToList();
    }

    /// <summary>
    /// Holds the open Layer Properties dialog, if any, so it can be closed from elsewhere.
    /// </summary>
    static LayerDialog? layerWin;

    /// <summary>Đóng cửa sổ Layer Properties nếu đang mở.</summary>
    public static void LayerWindowClose()
    {
        // Errors from Close are ignored, and the field is cleared either way.
        if (layerWin is not null) { try { layerWin.Close(); } catch { } layerWin = null; }
    }

    /// <summary>LAYLCK / LAYULK: khóa hoặc mở khóa lớp của đối tượng chọn.</summary>
    static IEnumerable<Ask> LayLock(ScriptCtx c, bool lk)
    {
        var p = c.Pick(lk ? "chọn đối tượng trên lớp cần khóa" : "chọn đối tượng trên lớp cần mở khóa");
        // Without this, entities on locked layers could not be picked, so LAYULK would have
        // nothing to select.
        p.AllowLocked = true;   // cho phép chọn đối tượng trên lớp đã khóa
        yield return p;
        // An entity without a Layer ends the command.
        if (c.R.None || c.R.Ent?.Layer is not Layer l) yield break;
        LayerTools.SetFlag(c.Ed, [l], LayerFlags.Locked, lk, (lk ? "Khóa" : "Mở khóa") + " lớp " + l.Name);
        c.Note((lk ? "Đã khóa" : "Đã mở khóa") + " lớp " + l.Name);
    }

    /// <summary>LAYERSTATE: có giao diện thì mở hộp thoại trạng thái lớp. Không GUI: REPL S/R/D/?.</summary>
    static IEnumerable<Ask> LayerStateCmd(ScriptCtx c)
    {
        // With a UI, the modal dialog does the work; its Done text, if any, becomes the note.
        if (Dlg.HasUi)
        {
            var dlg = new LayerStateDialog(c.Ed);
            Dlg.ShowModal(dlg);
            if (dlg.Done is string done) c.Note(done);
            yield break;
        }
        // The text prompt offers S, R, D or ?, with ? as the default.
        yield return c.Key("trạng thái lớp [S lưu / R trả lại / D xóa / ? liệt kê]", "S R D ?", "?");
        if (c.R.None) yield break;
        if (c.R.Is("?"))
        {
            var ss = LayerTools.StateNames(c.Doc);
            c.Report("Trạng thái lớp", ss.Count == 0 ? "Chưa có trạng thái lớp" : string.Join("\n", ss));
            c.Note(ss.Count + " trạng thái lớp");
            yield break;
        }
        string kw = c.R.Key; string? done2;
        yield return c.Text("tên trạng thái", null, true);
        if (c.R.None) yield break;
        // Each LayerTools call yields null on success, which is replaced by the success message;
        // any other string is shown as it is.
        string nm = c.R.Text.Trim(), msg = kw == "S" ? (LayerTools.SaveState(c.Ed, nm, "") ?? $"Đã lưu trạng thái lớp {nm}")
                                      : kw == "R" ? (LayerTools.RestoreState(c.Ed, nm) ?? $"Đã trả trạng thái lớp {nm}")
                                      : (LayerTools.DeleteState(c.Ed, nm) ?? $"Đã xóa trạng thái lớp {nm}");
        done2 = msg;
        c.Note(done2);
    }

    /// <summary>
    /// UNION, SUBTRACT and INTERSECT share BoolCmd and differ only in the RegionOps operation they
    /// pass.
    /// </summary>
    static void RegUtil6()
    {
        Reg("REGION", "TẠO REGION", "REG REGION", RegionCmd);
        Reg("UNION", "HỢP REGION / KHỐI 3D", "UNI UNION",
            c => BoolCmd(c, RegionOps.Op.Union));
        Reg("SUBTRACT", "TRỪ REGION / KHỐI 3D", "SU SUBTRACT",
            c => BoolCmd(c, RegionOps.Op.Subtract));
        Reg("INTERSECT", "GIAO REGION / KHỐI 3D", "INTERSECT GIAO",
            c => BoolCmd(c, RegionOps.Op.Intersect));
        Reg("MASSPROP", "TÍNH CHẤT REGION", "MASSPROP", MassPropCmd);
    }

    /// <summary>Copy layer/màu/loại nét/tỷ lệ/độ dày/trong suốt từ thực thể mẫu sang thực thể mới.</summary>
    static void CopyLook(Entity from, Entity to)
    {
        // Layer, colour, line type, line type scale, line weight and transparency are copied;
        // geometry is left alone.
        to.Layer = from.Layer; to.Color = from.Color; to.LineType = from.LineType;
        to.LineTypeScale = from.LineTypeScale; to.LineWeight = from.LineWeight;
        to.Transparency = from.Transparency;
    }
}
