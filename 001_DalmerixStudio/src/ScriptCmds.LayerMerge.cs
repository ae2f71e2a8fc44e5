/*
 * Scripted drawing commands for unit settings, duplicate removal, layer merge and delete, copying
 * to a layer, resetting properties to ByLayer, building boundaries from picked regions, and
 * joining TEXT into MTEXT. Each command is an iterator that yields prompts and reads the answer
 * from c.R after each yield. Edits go through the editor's RunFn, EditProps, Delete and
 * AddEntities with a do and an undo part. Multi-step edits are wrapped in Begin/End so they form
 * one undo step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    public static void SetUnits(CadEditor ed, UnitsType u, short luprec, short auprec,
        LinearUnitFormat lu, AngularUnitFormat au)
    {
        // The old header values are captured before RunFn runs, so the undo lambda restores
        // exactly what was there when the command started.
        var h = ed.Doc.Header;
        var (u0, l0, a0, lu0, au0) = (h.InsUnits, h.LinearUnitPrecision,
            h.AngularUnitPrecision, h.LinearUnitFormat, h.AngularUnit);
        ed.RunFn("Đơn vị bản vẽ",
            () => { h.InsUnits = u; h.LinearUnitPrecision = luprec; h.AngularUnitPrecision = auprec;
                h.LinearUnitFormat = lu; h.AngularUnit = au; },
            () => { h.InsUnits = u0; h.LinearUnitPrecision = l0; h.AngularUnitPrecision = a0;
                h.LinearUnitFormat = lu0; h.AngularUnit = au0; });
    }

    static IEnumerable<Ask> UnitsCmd(ScriptCtx c)
    {
        var h = c.Doc.Header;
        // With a UI the dialog does all the work and the typed prompts are skipped. Array.IndexOf
        // gives -1 for a unit not in UnitChoices, so Math.Max falls back to entry 0 for the note.
        if (Dlg.HasUi) { if (Dlg.ShowModal(new UnitsDialog(c.Ed)) == true)
            c.Note("Đơn vị chèn: " + UnitNames[Math.Max(0, Array.IndexOf(UnitChoices, h.InsUnits))]
                + ", số lẻ " + h.LinearUnitPrecision); yield break; }
        // The default keyword is MM only when the drawing is already in millimetres, otherwise K.
        yield return c.Key("đơn vị chèn [K không / MM / CM / M / IN / FT]", "K MM CM M IN FT",
            h.InsUnits == UnitsType.Millimeters ? "MM" : "K");
        if (c.R.None) yield break;
        // Keywords map to fixed UnitChoices slots 1 to 5. Anything else, including K, takes slot
        // 0.
        var u = c.R.Is("MM") ? UnitChoices[1] : c.R.Is("CM") ? UnitChoices[2]
            : c.R.Is("M") ? UnitChoices[3] : c.R.Is("IN") ? UnitChoices[4]
            : c.R.Is("FT") ? UnitChoices[5] : UnitChoices[0];
        yield return c.Number("số chữ số lẻ (0–8)", h.LinearUnitPrecision);
        if (c.R.None) yield break;
        // Clamped to 0..8 after rounding. For example 9.6 rounds to 10 and becomes 8, -2 becomes
        // 0, and 2.5 rounds to even and gives 2.
        short lp = (short)Math.Max(0, Math.Min(8, Math.Round(c.R.Num)));
        SetUnits(c.Ed, u, lp, h.AngularUnitPrecision);
        c.Note("INSUNITS = " + (short)u + ", LUPREC = " + lp);
    }

    static IEnumerable<Ask> OverkillCmd(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng cần xóa trùng");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        var sel = c.R.Sel.ToList();
        // Tolerance and the two switches are remembered between runs under the keys tol, ign and
        // e2e.
        var o = new OverkillOps.Opts { Tol = c.Mem("tol", 1e-6),
            IgnoreProps = c.Mem("ign", 0) != 0, EndToEnd = c.Mem("e2e", 0) != 0 };
        // Each key toggles one option and the prompt repeats. Enter (an empty key) or cancel ends
        // the loop and runs the command with the current options.
        for (;;)
        {
            yield return c.Key("dung sai " + F(o.Tol) + ", bỏ qua thuộc tính: "
                    + (o.IgnoreProps ? "có" : "không") + ", nối đầu – cuối: "
                    + (o.EndToEnd ? "có" : "không") + " [T dung sai / P thuộc tính / N nối / Enter = làm]",
                "T P N", "");
            if (c.R.None || string.IsNullOrEmpty(c.R.Key)) break;
            if (c.R.Is("P")) o.IgnoreProps = !o.IgnoreProps;
            else if (c.R.Is("N")) o.EndToEnd = !o.EndToEnd;
            else if (c.R.Is("T")) { yield return c.Number("dung sai", o.Tol);
                // A zero, negative or cancelled tolerance leaves the previous value unchanged.
                if (!c.R.None && c.R.Num > 0) o.Tol = c.R.Num; }
        }
        // The options are stored before running, so the next call starts from them.
        c.SetMem("tol", o.Tol); c.SetMem("ign", o.IgnoreProps ? 1 : 0); c.SetMem("e2e", o.EndToEnd ? 1 : 0);
        var r = OverkillOps.Run(c.Ed, sel, o);
        // The "nothing found" message is shown only when nothing is to be deleted and nothing is
        // to be extended.
        c.Note(r.Delete.Count == 0 && r.Extend.Count == 0
            ? "Không có đối tượng trùng"
            : "OVERKILL: xóa " + r.Delete.Count + " đối tượng (" + r.Dup + " trùng, "
                + r.Zero + " dài 0, " + r.Merged + " đường gộp vào đường thẳng hàng)");
    }

    // =========================================================== Lớp
    static List<Entity> EntitiesOnLayers(CadDocument doc, HashSet<string> ls)
    {
        // Walks every block record, not just model space, so entities inside block definitions are
        // collected too.
        var list = new List<Entity>();
        foreach (var br in doc.BlockRecords)
            foreach (var e in br.Entities)
            {
                if (e.Layer != null && ls.Contains(e.Layer.Name)) list.Add(e);
                // Attributes are read through their Insert and tested on their own layer. An
                // Insert and its attribute can both land in the list.
                if (e is Insert ins) foreach (var a in ins.Attributes)
                    if (a.Layer != null && ls.Contains(a.Layer.Name)) list.Add(a);
            }
        return list;
    }

    /// <summary>
    /// Layer 0 is matched exactly, while Defpoints is matched in any letter case.
    /// </summary>
    static bool Protected(CadDocument doc, string ln) => ln == "0"
        || ln.Equals("Defpoints", StringComparison.OrdinalIgnoreCase);

    // Gộp tập lớp vào lớp đích: chuyển đối tượng sang lớp đích (lớp hiện hành nằm trong tập
    // thì đổi sang lớp đích), xóa lớp cũ.  trả số đối tượng đã đổi lớp.
    public static int LayerMerge(CadEditor ed, IList<Layer> src, Layer target)
    {
        var doc = ed.Doc;
        // The target and protected layers are dropped from the source set, so merging a layer into
        // itself does nothing.
        var ls = src.Where(l => l != target && !Protected(doc, l.Name)).ToList();
        if (ls.Count == 0) return 0;
        // Names are compared ignoring case, matching the Defpoints test.
        var names = new HashSet<string>(ls.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
        var ents = EntitiesOnLayers(doc, names);
        int n = 0;
        // The current layer name is read before any change so the undo lambda can put it back.
        var curOld = ed.CurrentLayer?.Name ?? "0";
        ed.Begin("Gộp lớp vào " + target.Name);
        try
        {
            // The current layer would otherwise point at a removed layer, so it is moved to the
            // target first.
            if (names.Contains(curOld))
                ed.RunFn("Lớp hiện hành",
                    () => doc.Header.CurrentLayerName = target.Name,
                    () => doc.Header.CurrentLayerName = curOld);
            if (ents.Count > 0)
                n = ed.EditProps(ents, e => e.Layer = target, "Chuyển đối tượng sang " + target.Name);
            // Layers are removed only after their entities have moved. The undo re-adds the same
            // Layer objects that were removed.
            ed.RunFn("Bỏ lớp " + string.Join(", ", names),
                () => { foreach (var l in ls)
                    if (doc.Layers.Contains(l.Name)) doc.Layers.Remove(l.Name); },
                () => { foreach (var l in ls)
                    if (!doc.Layers.Contains(l.Name)) doc.Layers.Add(l); });
        }
        finally { ed.End(); }
        // Regen runs after End so the display reflects the whole grouped edit.
        ed.Regen();
        return n;
    }

    // Xóa tập lớp + đối tượng nằm trên (cả trong block); thuộc tính khối được chuyển
    // sang lớp 0.  trả số đối tượng đã xóa.
    public static int LayerDelete(CadEditor ed, IList<Layer> src, out string err)
    {
        err = null;
        var doc = ed.Doc;
        var cur = ed.CurrentLayer?.Name ?? "0";
        // Unlike the merge, the current layer is also excluded, matching the error text at the
        // next step.
        var ls = src.Where(l => !Protected(doc, l.Name)
            && !l.Name.Equals(cur, StringComparison.OrdinalIgnoreCase)).ToList();
        if (ls.Count == 0) { err = "Không xóa được lớp 0, Defpoints hoặc lớp hiện hành"; return 0; }
        var names = new HashSet<string>(ls.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
        var ents = EntitiesOnLayers(doc, names);
        // Attributes are split off. They are moved to layer 0 rather than deleted, and only the
        // remaining entities are removed.
        var attrs = ents.OfType<AttributeEntity>().Cast<Entity>().ToList();
        var plain = ents.Where(e => e is not AttributeEntity).ToList();
        doc.Layers.TryGetValue("0", out var l0);
        ed.Begin("Xóa lớp " + string.Join(", ", names));
        try
        {
            // If layer 0 cannot be found, attributes are left as they are.
            if (attrs.Count > 0 && l0 != null)
                ed.EditProps(attrs, e => e.Layer = l0, "Thuộc tính sang lớp 0");
            if (plain.Count > 0) ed.Delete(plain);
            ed.RunFn("Bỏ lớp",
                () => { foreach (var l in ls) if (doc.Layers.Contains(l.Name)) doc.Layers.Remove(l.Name); },
                () => { foreach (var l in ls) if (!doc.Layers.Contains(l.Name)) doc.Layers.Add(l); });
        }
        finally { ed.End(); }
        ed.Regen();
        // The count covers deleted entities only, not attributes that were moved.
        return plain.Count;
    }

    /// <summary>
    /// An iterator cannot have out parameters, so the chosen layer comes back through hold[0]. The
    /// slot is cleared first, so any early exit leaves null.
    /// </summary>
    static IEnumerable<Ask> AskLayer(ScriptCtx c, string prompt, Layer[] hold, bool allowEnter)
    {
        hold[0] = null;
        var a = c.Pick(prompt + " [N gõ tên]", null, "N", allowEnter ? "" : null);
        // AllowLocked lets objects on locked layers be picked, since only their layer is needed.
        a.AllowLocked = true;
        yield return a;
        // Enter (an empty key) or cancel ends with hold[0] still null, which callers treat as
        // done.
        if (c.R.None || (c.R.Key != null && c.R.Key.Length == 0)) yield break;
        if (c.R.Is("N"))
        {
            yield return c.Text("tên lớp", null, true);
            if (c.R.None) yield break;
            // The typed name is trimmed, and an unknown name only produces a note.
            if (c.Doc.Layers.TryGetValue(c.R.Text.Trim(), out var L)) hold[0] = L;
            else c.Note("Không có lớp \"" + c.R.Text.Trim() + "\"");
        }
        else if (c.R.Ent != null) hold[0] = c.R.Ent.Layer;
    }

    static IEnumerable<Ask> LayMrgCmd(ScriptCtx c)
    {
        var src = new List<Layer>();
        var h = new Layer[1];
        for (;;)
        {
            // Each nested prompt is passed up to the caller, so AskLayer runs as part of this
            // command's sequence. The count in the prompt shows how many layers have been picked
            // so far.
            foreach (var a in AskLayer(c, "chọn đối tượng trên lớp cần gộp (Enter = xong, "
                    + src.Count + " lớp)", h, true)) yield return a;
            if (h[0] == null) break;
            // Picking the same layer twice adds it only once.
            if (!src.Contains(h[0])) { src.Add(h[0]);
                c.Note("Lớp cần gộp: " + string.Join(", ", src.Select(l => l.Name))); }
        }
        if (src.Count == 0) yield break;
        foreach (var a in AskLayer(c, "chọn đối tượng trên lớp đích", h, false)) yield return a;
        if (h[0] == null) yield break;
        int n = LayerMerge(c.Ed, src, h[0]);
        // The target is left out of the reported list because LayerMerge skips it.
        c.Note("Đã gộp " + string.Join(", ", src.Where(l => l != h[0]).Select(l => l.Name))
            + " vào " + h[0].Name + " (" + n + " đối tượng)");
    }

    static IEnumerable<Ask> LayDelCmd(ScriptCtx c)
    {
        var src = new List<Layer>();
        var h = new Layer[1];
        for (;;)
        {
            foreach (var a in AskLayer(c, "chọn đối tượng trên lớp cần xóa (Enter = xong, "
                    + src.Count + " lớp)", h, true)) yield return a;
            if (h[0] == null) break;
            if (!src.Contains(h[0])) { src.Add(h[0]);
                c.Note("Lớp cần xóa: " + string.Join(", ", src.Select(l => l.Name))); }
        }
        if (src.Count == 0) yield break;
        // The count is computed up front for the confirmation prompt only. LayerDelete recomputes
        // its own set after filtering protected and current layers.
        var cnt = EntitiesOnLayers(c.Doc, new HashSet<string>(src.Select(l => l.Name),
            StringComparer.OrdinalIgnoreCase)).Count;
        yield return c.Key("xóa " + src.Count + " lớp và " + cnt
            + " đối tượng trên đó (cả trong block)? [C có / K không]", "C K", "K");
        // Anything other than C, including Enter on the default K, aborts.
        if (c.R.None || !c.R.Is("C")) yield break;
        int n = LayerDelete(c.Ed, src, out var err);
        c.Note(err ?? "Đã xóa lớp " + string.Join(", ", src.Select(l => l.Name)) + " (" + n + " đối tượng)");
    }

    // =========================================================== CopyToLayer
    static IEnumerable<Ask> CopyToLayerCmd(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng cần chép sang lớp khác");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        var sel = c.R.Sel.ToList();
        var h = new Layer[1];
        foreach (var a in AskLayer(c, "chọn đối tượng trên lớp đích", h, false)) yield return a;
        if (h[0] == null) yield break;
        var lay = h[0];
        // If Copy returns nothing, the command stops before any layer change.
        var copies = c.Ed.Copy(sel, 0, 0);
        if (copies == null || copies.Count == 0) { c.Note("Không chép được"); yield break; }
        c.Ed.EditProps(copies, e => e.Layer = lay, "Sang lớp " + lay.Name);
        // The preview shapes are built once from the copies and reused while the cursor moves.
        var ghost = c.PrimsOf(copies, 40000);
        var a2 = c.Point("điểm gốc để dời bản chép (Enter = giữ chỗ)", null, null, "");
        yield return a2;
        // A picked point comes back with a null Key, while Enter returns the empty key and leaves
        // the copies where they are.
        if (!c.R.None && c.R.Key == null)
        {
            var b = c.R.P;
            var a3 = c.Point("điểm đến", b);
            a3.Ghost = ghost;
            // The preview offset is cursor minus base. For example, base (10,5) and cursor (30,5)
            // move the preview by (20,0), the same offset Xform applies next.
            a3.GhostXf = (x, y) => Xf2.Move(x - b.X, y - b.Y);
            yield return a3;
            if (!c.R.None) c.Xform(copies, Xf2.Move(c.R.X - b.X, c.R.Y - b.Y), "Dời bản chép");
        }
        c.Note("Đã chép " + copies.Count + " đối tượng sang lớp " + lay.Name);
    }

    // =========================================================== Màu/đường/nét/trong suốt … = ByLayer
    static IEnumerable<Ask> SetByLayerCmd(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng đưa về ByLayer");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        var sel = c.R.Sel.ToList();
        yield return c.Key("đổi cả đối tượng trong block? [C có / K không]", "C K", "C");
        if (c.R.None) yield break;
        bool deep = c.R.Is("C");
        var all = new List<Entity>(sel);
        if (deep)
        {
            // xref được chọn trực tiếp: không bung khối của nó
            var seen = new HashSet<BlockRecord>(ReferenceEqualityComparer.Instance);
            // Only Inserts in the selection seed the walk. Blocks that XrefCache reports as xrefs
            // are not added at this level.
            var st = new Stack<BlockRecord>(sel.OfType<Insert>().Where(i => i.Block != null
                && !XrefCache.IsXref(i.Block)).Select(i => i.Block));
            while (st.Count > 0)
            {
                var br = st.Pop();
                // The seen set uses reference identity, so a block inserted many times, or nested
                // inside itself, is expanded once.
                if (!seen.Add(br)) continue;
                foreach (var e in br.Entities)
                {
                    all.Add(e);
                    if (e is Insert ii && ii.Block != null) st.Push(ii.Block);
                }
            }
        }
        // Block contents are shared definitions, so changing them affects every insert of that
        // block. A Regen is therefore forced after a deep change.
        int n = c.Ed.EditProps(all, e =>
        {
            e.Color = Color.ByLayer;
            e.LineType = LineType.ByLayer;
            e.LineWeight = LineWeightType.ByLayer;
            e.Transparency = Transparency.ByLayer;
        }, "Về ByLayer");
        if (deep) c.Ed.Regen();
        c.Note("Đã đưa " + n + " đối tượng về màu / kiểu đường / nét / trong suốt ByLayer");
    }

    // =========================================================== BOUNDARY
    static LwPolyline LoopPolyline(List<Seg> loop)
    {
        // Each segment contributes its start point as a vertex. IsClosed supplies the final
        // segment back to the first point.
        var pl = new LwPolyline { IsClosed = true };
        foreach (var s in loop)
            pl.Vertices.Add(new LwPolyline.Vertex(new XY(s.X0, s.Y0))
            { Bulge = s.IsArc ? Math.Tan(s.Sw / 4) : 0 });
        return pl;
    }

    static IEnumerable<Ask> BoundaryCmd(ScriptCtx c)
    {
        int made = 0;
        for (;;)
        {
            yield return c.Point("điểm bên trong vùng kín (Enter = xong)", null, null, "");
            // Enter or cancel leaves the loop. A failed region lookup shows a note and asks again.
            if (c.R.None || c.R.Key != null) break;
            var res = c.C.ScriptRegion(c.R.X, c.R.Y, out var err);
            if (res == null) { c.Note(err ?? "Không thấy vùng kín"); continue; }
            var list = new List<Entity>();
            foreach (var path in res.Paths)
            {
                var pl = LoopPolyline(path);
                // Each new polyline takes the editor's current settings before it is added.
                c.Ed.ApplyCurrent(pl);
                list.Add(pl);
            }
            c.Ed.AddEntities(list, "Tạo biên");
            made += list.Count;
            // The area is divided by 1e6 for display. For example, 2,500,000 shows as 2.5.
            c.Note("Đã tạo " + list.Count + " đa tuyến kín ("
                + (res.Holes.Count > 0 ? res.Holes.Count + " đảo, " : "") + "diện tích "
                + F(res.Area / 1e6) + " m²) — bấm tiếp hoặc Enter");
        }
        if (made > 0) c.Note("BOUNDARY: " + made + " đa tuyến kín");
    }

    // =========================================================== TXT2MTXT
    static IEnumerable<Ask> Txt2MtxtCmd(ScriptCtx c)
    {
        yield return c.Select("chọn các TEXT cần gộp thành một MTEXT");
        if (c.R.None || c.R.Sel == null) yield break;
        // Attribute definitions and attributes are filtered out, so only plain TEXT is joined.
        var ts = c.R.Sel.OfType<TextEntity>().Where(t => t is not AttributeDefinition
            && t is not AttributeEntity).ToList();
        if (ts.Count == 0) { c.Note("Không có TEXT trong tập chọn"); yield break; }
        var m = Txt2Mtxt(ts);
        // Adding the MTEXT and deleting the sources share one undo group, so a single undo
        // restores the original TEXT.
        c.Ed.Begin("TXT2MTXT");
        try
        {
            c.Ed.AddEntities(new List<Entity> { m }, "MTEXT");
            c.Ed.Delete(ts.Cast<Entity>().ToList());
        }
        finally { c.Ed.End(); }
        c.Note("Đã gộp " + ts.Count + " TEXT thành một MTEXT");
    }

}
