/*
 * Each command runs as a coroutine: it yields an Ask prompt, then reads the reply from c.R when
 * resumed, and stops as soon as c.R.None reports a cancelled prompt. The commands cover grouping,
 * editing text, dimension, table and attribute content, scaling text, editing hatches, and opening
 * and closing block editing. Block mode switches are handed to c.Later instead of running inside
 * the coroutine step. The reflection helpers snapshot and restore the public settable properties
 * of a type, so dimension-style edits can be undone by replaying before and after arrays through
 * ed.RunFn.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using Group = ACadSharp.Objects.Group;

namespace Dalmerix.Studio;

/// <summary>Các lệnh CAD viết bằng ScriptApi (coroutine): vào lệnh rồi trả lời từng bước, giống gõ dòng lệnh CAD.</summary>
public static partial class ScriptCmds
{
    #region Nhóm + tiện ích

    /// <summary>GROUP: chọn đối tượng + đặt tên nhóm — hoàn tác được.</summary>
    static IEnumerable<Ask> GroupCmd(ScriptCtx c)
    {
        CadDocument doc = c.Doc;
        yield return c.Select("chọn đối tượng cho nhóm");
        // A cancelled or empty selection ends the command before any name is asked, so no group is
        // created.
        if (c.R.None || c.R.Sel is null || c.R.Sel.Count == 0) yield break;
        List<Entity> sel = [.. c.R.Sel];
        // The generated name is computed before the prompt so it can be offered as the default and
        // reused when the reply is blank.
        string def = GroupOps.NextName(doc);
        yield return c.Text("tên nhóm", def);
        if (c.R.None) yield break;
        string nm = (c.R.Text ?? "").Trim();
        if (nm.Length == 0 || nm.StartsWith("*")) nm = def; // "*" = tên tự sinh
        // GroupOps.Make returns null on success, so the success note appears only through the ??
        // fallback; otherwise Make's own message is shown.
        c.Note(GroupOps.Make(c.Ed, nm, sel, "") ?? $"Đã tạo nhóm {nm} ({sel.Count} đối tượng) — bấm một thành viên là chọn cả nhóm (Ctrl+Shift+A bật / tắt)");
    }

    /// <summary>UNGROUP: bỏ các nhóm chứa đối tượng bấm.</summary>
    static IEnumerable<Ask> UngroupCmd(ScriptCtx c)
    {
        CadDocument doc = c.Doc;
        // The validator returns null to accept or a message to reject, so only entities belonging
        // to at least one group can be picked.
        yield return c.Pick("chọn một đối tượng của nhóm", e => GroupOps.Containing(doc, e).Count == 0 ? "Đối tượng không thuộc nhóm nào" : null);
        if (c.R.None || c.R.Ent is null) yield break;
        // Containing is queried again on the returned entity, and the check below exits without
        // change if it comes back empty.
        List<Group> gs = GroupOps.Containing(doc, c.R.Ent);
        if (gs.Count == 0) yield break;
        // Every group containing the entity is dropped, not just the first one.
        GroupOps.Drop(c.Ed, gs);
        c.SetSelection([]);
        c.Note("Đã bỏ nhóm " + string.Join(", ", gs.Select(g => g.Name)));
    }

    /// <summary>Sửa chữ / thuộc tính / kích thước / bảng — hoàn tác được. Có giao diện: mở ô sửa chữ; không giao diện: hỏi dòng.</summary>
    static IEnumerable<Ask> TextEditCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn chữ / thuộc tính / kích thước / bảng cần sửa", new Func<Entity, string?>(e => {
            // The validator accepts text, MText, dimensions and tables, plus block inserts that
            // carry at least one attribute.
            if (e is TextEntity or MText or Dimension or TableEntity || e is Insert i && i.Attributes.Count > 0) return null;
            return "Chọn chữ, kích thước, bảng hoặc block có thuộc tính"; }));
        if (c.R.None) yield break;
        if (c.R.Ent is null) yield break;
        Entity ent = c.R.Ent;
        // Tables and attributed inserts delegate to sub-coroutines whose Asks are forwarded one by
        // one; the yield break after each stops the later branches from running.
        if (ent is TableEntity t) { foreach (Ask a in TableEditOn(c, t)) yield return a; yield break; }
        if (ent is Insert ins) { foreach (Ask a in AttEditOn(c, ins)) yield return a; yield break; }
        if (ent is Dimension d)
        {
            // An empty override text is shown as "<>" so the default prompt reads as the measured
            // value.
            yield return c.Text("chữ kích thước (<> = số đo; Enter giữ)", string.IsNullOrEmpty(d.Text) ? "<>" : d.Text);
            if (c.R.None) yield break;
            // A reply of "<>" is stored as an empty string, the same state the default represents.
            // Any other reply, such as "R25", becomes the literal override.
            string newText = c.R.Text == "<>" ? "" : c.R.Text!;
            string old = d.Text;
            // The previous text is captured before the closure so undo can restore it. Rebuild
            // errors are swallowed in both directions, so the text change still applies.
            c.Ed.RunFn("Sửa chữ kích thước", () => { d.Text = newText; try { DimGen.Rebuild(d); } catch { } }, () => { d.Text = old; try { DimGen.Rebuild(d); } catch { } }, [d]);
            yield break;
        }
        // With a UI, editing goes to the in-place text editor and this command records nothing
        // itself.
        if (Dlg.HasUi) { c.C.RequestEditText(ent); yield break; }
        // Only TextEntity or MText can reach here, because every other accepted type has already
        // returned; the cast relies on that.
        string cur = ent is TextEntity te ? te.Value : ((MText)ent).Value;
        yield return c.Text("nội dung mới", cur);
        if (c.R.None) yield break;
        c.Ed.SetText(ent, c.R.Text!);
    }

    /// <summary>SCALETEXT: nhiều chữ — chiều cao mới hoặc [S] hệ số — hoàn tác được.</summary>
    static IEnumerable<Ask> ScaleTextCmd(ScriptCtx c)
    {
        yield return c.Select("chọn chữ cần đổi cao");
        if (c.R.None || c.R.Sel is null) yield break;
        List<Entity> texts = [.. c.R.Sel.Where(e => e is TextEntity or MText)];
        if (texts.Count == 0) { c.Note("Không có chữ trong tập chọn"); yield break; }
        // The first text in the selection supplies the default height.
        double cur = texts[0] is TextEntity t0 ? t0.Height : ((MText)texts[0]).Height;
        // The "S" keyword switches from an absolute height to a scale factor.
        yield return c.Number("chiều cao mới hoặc [S hệ số]", cur, null, false, false, "S");
        if (c.R.None) yield break;
        if (c.R.Is("S"))
        {
            yield return c.Number("hệ số tỉ lệ", 1);
            // A non-positive factor ends the command silently without editing anything.
            if (c.R.None || c.R.Num <= 0) yield break;
            double k = c.R.Num;
            // Each text is multiplied by k, so relative sizes are kept. For example, heights 2.5
            // and 5 with k = 2 become 5 and 10.
            c.Ed.EditProps(texts, e => { if (e is TextEntity te) te.Height *= k; else if (e is MText mt) mt.Height *= k; }, "Đổi cao chữ × " + F(k));
        }
        else
        {
            double h = c.R.Num;
            // Absolute mode gives every selected text the same height, and zero or negative values
            // are refused.
            if (h <= 0) { c.Note("Chiều cao phải > 0"); yield break; }
            c.Ed.EditProps(texts, e => { if (e is TextEntity te) te.Height = h; else if (e is MText mt) mt.Height = h; }, "Đổi cao chữ " + F(h));
        }
        c.Note($"Đã đổi cao {texts.Count} chữ");
    }

    /// <summary>HATCHEDIT: chọn hatch rồi mở bảng Thuộc tính để sửa mẫu / góc / tỉ lệ.</summary>
    static IEnumerable<Ask> HatchEditCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn hatch", e => e is Hatch ? null : "Chọn hatch");
        if (c.R.None || c.R.Ent is null) yield break;
        // The hatch is made the only selection before the properties panel is requested for it.
        c.SetSelection([c.R.Ent]);
        c.C.RequestProperties(c.R.Ent);
        c.Note("Sửa mẫu / góc / tỉ lệ hatch trong bảng Thuộc tính bên phải");
    }
    #endregion

    #region Block editor (BEDIT/BCLOSE)
    /// <summary>Danh sách block sửa được, xếp theo tên.</summary>
    public static List<BlockRecord> EditableBlocks(CadDocument doc) =>
        [.. doc.BlockRecords.Where(b => CadEditor.BlockEditBlocked(doc, b) is null).OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>
    /// Resolves which block to edit in a fixed order: a single selected insert, then the picker
    /// dialog, then a typed name or a picked insert when there is no UI.
    /// </summary>
    static IEnumerable<Ask> BEditCmd(ScriptCtx c)
    {
        CadDocument doc = c.Doc;
        // Only one block can be edited at a time, so a second BEDIT is refused until BCLOSE runs.
        if (c.Ed.BlockEdit is not null) { c.Note("Đang sửa block " + c.Ed.BlockEdit.Name + " — BCLOSE trước"); yield break; }
        BlockRecord? br = null;
        List<Insert> selIns = [.. c.Ed.Selection.OfType<Insert>()];
        // DynBlock.Definition is tried first; when it returns null, the insert's own Block record
        // is used.
        if (selIns.Count == 1) br = DynBlock.Definition(selIns[0]) ?? selIns[0].Block;
        else if (Dlg.HasUi)
        {
            BlockPickDialog pd = new(doc);
            if (Dlg.ShowModal(pd) != true || pd.Result is null) yield break;
            br = pd.Result;
        }
        else
        {
            yield return c.Text("tên block cần sửa (Enter = chọn bản chèn)", "");
            if (c.R.None) yield break;
            string nm = (c.R.Text ?? "").Trim();
            // A typed name must match an existing block record, or the command ends with a note.
            if (nm.Length > 0) { if (!doc.BlockRecords.TryGetValue(nm, out br)) { c.Note($"Không có block \"{nm}\""); yield break; } }
            else
            {
                yield return c.Pick("chọn bản chèn block", e => e is Insert ? null : "Chọn block");
                if (c.R.None || c.R.Ent is not Insert bk) yield break;
                br = DynBlock.Definition(bk) ?? bk.Block;
            }
        }
        // The blocked check runs on every path, including the dialog and the single-selection
        // path.
        string? why = CadEditor.BlockEditBlocked(doc, br);
        if (why is not null) { c.Note(why); yield break; }
        BlockRecord target = br; var ctl = c.C; var ed = c.Ed;
        // BeginBlockEdit and the space switch are deferred through c.Later, while the note below
        // is printed immediately.
        c.Later(() => { ed.BeginBlockEdit(target); ctl.RequestSpace("BEDIT"); });
        c.Note($"Sửa block {br.Name} — vẽ / sửa như bình thường (dấu + = điểm gốc của block); BCLOSE để lưu hoặc bỏ");
    }

    static IEnumerable<Ask> BCloseCmd(ScriptCtx c)
    {
        BlockRecord? br = c.Ed.BlockEdit;
        if (br is null) { c.Note("Không có block đang sửa (BEDIT)"); yield break; }
        // The number of edit steps decides whether the user is asked to save or discard.
        int steps = c.Ed.BlockEditSteps;
        bool save = true;
        // With zero steps there is nothing to lose, so save stays true and no question is asked.
        if (steps > 0)
        {
            if (Dlg.HasUi)
            {
                bool? ok = Dlg.AskCancel(Lang.T($"Lưu thay đổi của block \"{br.Name}\" ({steps} bước sửa)?\nCó = lưu, Không = bỏ thay đổi."), Lang.T("Đóng sửa block (BCLOSE)"), null, DlgIcon.Question, true);
                if (ok is not bool b) yield break; // Hủy: vẫn đang sửa block
                // In the dialog, Yes maps to save and No maps to discard.
                save = b;
            }
            else { yield return c.Key($"lưu thay đổi block {br.Name}? [L lưu / B bỏ]", "L B", "L"); if (c.R.None) yield break; save = !c.R.Is("B"); }
        }
        var ctl = c.C; var ed = c.Ed; bool sv = save; string bn = br.Name;
        // Inserts referencing the block are counted from doc.Entities before closing, and the
        // count is used only in the note.
        int usage = c.Doc.Entities.OfType<Insert>().Count(i => i.Block == br);
        c.Later(() => { ed.EndBlockEdit(sv); ctl.RequestSpace("BCLOSE"); });
        // There are three notes: no change, saved with the step count and insert count, or
        // discarded.
        c.Note(steps == 0 ? $"Đóng sửa block {bn} (không đổi gì)" : sv ? $"Đã lưu block {bn} ({steps} bước sửa thành một bước hoàn tác; {usage} bản chèn vẽ lại)" : $"Đã bỏ thay đổi của block {bn}");
    }

    #endregion
    #region Câu 12 nhóm 2 (lệnh cơ bản còn lại): DIMSTYLE / STYLE / LINETYPE / UNITS hộp thoại + COLOR/LAYER/LTYPE/LWEIGHT (lớp hiện hành) + OVERKILL + LAYMRG + LAYDEL + CHPROP + BOUNDARY + TXT2MTXT
    /// <summary>
    /// Each Reg call passes a command name, a display title, a space-separated alias list and the
    /// handler.
    /// </summary>
    static void RegUtil3()
    {
        Reg("DIMSTYLE", "KIỂU KÍCH THƯỚC", "D DST DDIM DIMSTY -DIMSTYLE", DimStyleCmd);
        Reg("STYLE", "KIỂU CHỮ", "ST -STYLE DDSTYLE", StyleCmd);
        Reg("LINETYPE", "KIỂU ĐƯỜNG", "LT LTYPE -LINETYPE DDLTYPE", LinetypeCmd);
        Reg("UNITS", "ĐƠN VỊ", "UN -UNITS DDUNITS", UnitsCmd);
        Reg("COLOR", "MÀU HIỆN HÀNH", "COL COLOUR CECOLOR", ColorCmd);
        Reg("CELTYPE", "KIỂU ĐƯỜNG HIỆN HÀNH", "CELTYPE", CeltypeCmd);
        Reg("CELWEIGHT", "NÉT HIỆN HÀNH", "CELWEIGHT LWEIGHT LW", CelweightCmd);
        Reg("CELTSCALE", "TỈ LỆ KIỂU ĐƯỜNG HIỆN HÀNH", "CELTSCALE", CeltscaleCmd);
        Reg("OVERKILL", "XÓA TRÙNG", "OVERKILL -OVERKILL OV XOATRUNG", OverkillCmd);
        Reg("LAYMRG", "GỘP LỚP", "LAYMRG -LAYMRG", LayMrgCmd);
        Reg("LAYDEL", "XÓA LỚP", "LAYDEL -LAYDEL", LayDelCmd);
        Reg("COPYTOLAYER", "CHÉP SANG LỚP", "COPYTOLAYER", CopyToLayerCmd);
        Reg("SETBYLAYER", "VỀ THEO LỚP", "SETBYLAYER", SetByLayerCmd);
        Reg("CHPROP", "ĐỔI THUỘC TÍNH", "CHPROP CHANGE -CH", ChProp);
        Reg("BOUNDARY", "TẠO BIÊN", "BO BOUNDARY -BOUNDARY BPOLY", BoundaryCmd);
        Reg("TXT2MTXT", "GỘP CHỮ THÀNH MTEXT", "TXT2MTXT T2M", Txt2MtxtCmd);
        Reg("JUSTIFYTEXT", "ĐỔI CĂN LỀ CHỮ", "JUSTIFYTEXT", JustifyTextCmd);
        Reg("PASTEBLOCK", "DÁN THÀNH BLOCK", "PASTEBLOCK", PasteBlockCmd);
        Reg("DIMTEDIT", "DỜI CHỮ KÍCH THƯỚC", "DIMTEDIT DIMTED", DimTEditCmd);
        Reg("DIMEDIT", "SỬA KÍCH THƯỚC", "DIMEDIT DED", DimEditCmd);
        Reg("QDIM", "KÍCH THƯỚC NHANH", "QDIM", QDim);
        Reg("DIMSPACE", "GIÃN CÁCH KÍCH THƯỚC", "DIMSPACE", DimSpaceCmd);
        Reg("DIMCENTER", "DẤU TÂM", "DCE DIMCENTER CENTERMARK", DimCenterCmd);
        Reg("VPLAYER", "LỚP THEO KHUNG NHÌN", "VPLAYER", VpLayerCmd);
        Reg("CHSPACE", "ĐỔI KHÔNG GIAN", "CHSPACE", ChSpaceCmd);
    }
    /// <summary>Thuộc tính công khai đọc/ghi được khai báo trên chính kiểu t (trừ Name, Flags).</summary>
    internal static PropertyInfo[] SettableProps(Type t) => t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.DeclaringType == t && p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.Name != "Name" && p.Name != "Flags" && p.GetSetMethod() is not null).ToArray();
    /// <summary>
    /// Returns one value per property in the same order as ps, and a getter that throws yields null
    /// at that position.
    /// </summary>
    internal static object?[] SnapAll(object o, PropertyInfo[] ps) => [.. ps.Select(p => { try { return p.GetValue(o); } catch { return null; } })];
    internal static void RestoreAll(object o, PropertyInfo[] ps, object?[] v)
    {
        // The arrays must be parallel, as produced by SnapAll with the same ps. Null is skipped
        // for value-type properties because it cannot be assigned, and setter errors are ignored
        // so the remaining properties are still restored.
        for (int i = 0; i < ps.Length; i++) { try { if (ps[i].PropertyType.IsValueType && v[i] is null) continue; ps[i].SetValue(o, v[i]); } catch { } }
    }
    /// <summary>Kiểu kích thước hiện hành (theo Header.CurrentDimensionStyleName, không có thì kiểu đầu tiên).</summary>
    public static DimensionStyle? CurrentDimStyle(CadDocument doc)
    {
        // If the lookup fails or throws, the first style is used instead, and null is returned
        // when there are no styles.
        try { if (doc.DimensionStyles.TryGetValue(doc.Header.CurrentDimensionStyleName, out DimensionStyle ds)) return ds; } catch { }
        return doc.DimensionStyles.FirstOrDefault();
    }
    /// <summary>Kích thước (DIM) trong model/paper layout dùng kiểu ds.</summary>
    public static List<Dimension> DimsOf(CadDocument doc, DimensionStyle ds) => [.. doc.BlockRecords.Where(b => b.Name.StartsWith("*Model", StringComparison.OrdinalIgnoreCase) || b.Name.StartsWith("*Paper", StringComparison.OrdinalIgnoreCase)).SelectMany(b => b.Entities.OfType<Dimension>()).Where(d => ReferenceEquals(d.Style, ds))];
    /// <summary>Đặt kiểu kích thước hiện hành — hoàn tác được.</summary>
    public static void DimStyleSetCurrent(CadEditor ed, DimensionStyle ds)
    {
        var doc = ed.Doc;
        string? old = null; try { old = doc.Header.CurrentDimensionStyleName; } catch { }
        // The header override style is snapshotted before the change so undo can restore its
        // values.
        DimensionStyle? hdr = KtHeaderOverrides(doc); object?[]? hOld = hdr is null ? null : SnapAll(hdr, DimProps);
        // Undo restores the previous current name only if that style still exists.
        ed.RunFn("Kiểu kích thước hiện hành " + ds.Name, () => { doc.Header.CurrentDimensionStyleName = ds.Name; if (hdr is not null) KtCopyDimVars(ds, hdr); }, () => { if (old is not null && doc.DimensionStyles.Contains(old)) doc.Header.CurrentDimensionStyleName = old; if (hdr is not null) RestoreAll(hdr, DimProps, hOld!); });
    }
    /// <summary>Tạo kiểu mới (sao chép thuộc tính kiểu gốc) — hoàn tác được.</summary>
    public static string? DimStyleNew(CadEditor ed, DimensionStyle? src, string name)
    {
        var doc = ed.Doc;
        name = (name ?? "").Trim();
        // Returns an error message on failure and null on success. Blank names and names
        // containing BadName characters are rejected.
        if (name.Length == 0 || name.IndexOfAny(BadName) >= 0) return "Tên kiểu không hợp lệ";
        if (doc.DimensionStyles.Contains(name)) return "Đã có kiểu " + name;
        DimensionStyle ns = new(name);
        // When a source is given, every DimProps value is copied into the new style before it is
        // added.
        if (src is not null) RestoreAll(ns, DimProps, SnapAll(src, DimProps));
        // Add and remove are both guarded by Contains, so repeated redo or undo does not throw on
        // duplicates.
        ed.RunFn("Tạo kiểu kích thước " + name, () => { if (!doc.DimensionStyles.Contains(name)) doc.DimensionStyles.Add(ns); }, () => { if (doc.DimensionStyles.Contains(name)) doc.DimensionStyles.Remove(name); });
        return null;
    }
    /// <summary>Sửa thuộc tính kiểu kích thước qua apply — hoàn tác được; update=true thì dựng lại các kích thước dùng kiểu đó.</summary>
    public static int DimStyleModify(CadEditor ed, DimensionStyle ds, Action<DimensionStyle> apply, bool update)
    {
        var doc = ed.Doc;
        object?[] before = SnapAll(ds, DimProps);
        // apply mutates the live style immediately, between two snapshots. The redo action then
        // replays the after state instead of calling apply again.
        apply(ds);
        object?[] after = SnapAll(ds, DimProps);
        bool isCur = ReferenceEquals(CurrentDimStyle(doc), ds);
        // Header overrides are synced only when the edited style is the current one.
        DimensionStyle? hdr = isCur ? KtHeaderOverrides(doc) : null;
        object?[]? hOld = hdr is null ? null : SnapAll(hdr, DimProps);
        int changed = 0;
        // Begin and End wrap the style change and the rebuild into one undo step, and finally
        // ensures End runs even if a step throws.
        ed.Begin("Sửa kiểu kích thước " + ds.Name);
        try
        {
            ed.RunFn("Sửa kiểu kích thước " + ds.Name, () => { RestoreAll(ds, DimProps, after); if (hdr is not null) KtCopyDimVars(ds, hdr); }, () => { RestoreAll(ds, DimProps, before); if (hdr is not null) RestoreAll(hdr, DimProps, hOld!); });
            if (update)
            {
                // Only dimensions that DimGen.CanRebuild are rebuilt, and the count returned by
                // EditProps becomes the method's result.
                List<Entity> ents = [.. DimsOf(doc, ds).Where(DimGen.CanRebuild).Cast<Entity>()];
                if (ents.Count > 0) changed = ed.EditProps(ents, (Entity e) => DimGen.Rebuild((Dimension)e), "Dựng lại DIM theo kiểu " + ds.Name);
            }
        }
        finally { ed.End(); }
        return changed;
    }

    #endregion
}
