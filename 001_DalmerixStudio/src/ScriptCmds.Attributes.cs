using System.Globalization;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // ---------- thay block ----------

    /// <summary>Đặt block khác cho các bản chèn (giữ gốc/tỉ lệ/quay/thuộc tính). Đồng bộ thẻ thuộc tính: thẻ cùng tên
    /// giữ giá trị, thẻ thừa bỏ, thẻ mới lấy giá trị mặc định.
    /// UNDO nguyên vẹn. Trả số bản chèn đã đổi.</summary>
    internal static int ReplaceBlock(CadEditor ed, List<Insert> inss, BlockRecord to)
    {
        // Tags that exist on the reference but not on the target block get no entry here, so they
        // are dropped.
        var toAttDefs = to.AttributeDefinitions.Where(d => !d.Flags.HasFlag(AttributeFlags.Constant)).ToList(); // thẻ hằng (Constant) không sinh ATTRIB
        var olds = new List<Tuple<Insert, BlockRecord, List<AttributeEntity>, NonGraphicalObject>>();
        var news = new List<List<AttributeEntity>>();
        foreach (var e in inss)
        {
            // The reference's own representation object is saved here so undo can put it back,
            // because the redo step removes it.
            NonGraphicalObject rep = null;
            if (e.XDictionary != null && e.XDictionary.TryGetEntry<NonGraphicalObject>("AcDbBlockRepresentation", out var g)) rep = g;
            olds.Add(Tuple.Create(e, e.Block, e.Attributes.ToList(), rep));
            var list = new List<AttributeEntity>();
            foreach (var ad in toAttDefs)
            {
                // Tags match without regard to case, so a "NO" tag on the new block keeps the
                // value of "No" from the old one. If the old reference has the same tag twice,
                // only the first is used.
                var old = e.Attributes.FirstOrDefault(a => string.Equals(a.Tag, ad.Tag, StringComparison.OrdinalIgnoreCase));
                // The new attribute is built from the target definition, so it takes the new
                // block's position and style. Only the value, layer and colour carry over from the
                // old attribute.
                var na = new AttributeEntity(ad) { Value = old != null ? old.Value : ad.Value };
                if (old != null) { na.Layer = old.Layer; na.Color = old.Color; }
                list.Add(na);
            }
            news.Add(list);
        }
        Action<Insert, List<AttributeEntity>> setAtts = (ins, list) =>
        {
            // Every old attribute is removed before the new list is added, so a tag can never end
            // up twice on a reference. Undo reuses this same helper with the saved originals.
            foreach (var a in ins.Attributes.ToList()) ins.Attributes.Remove(a);
            CadEditor.ResetEmpty(ins.Attributes);
            foreach (var a in list) ins.Attributes.Add(a);
        };
        ed.RunFn("Thay block → " + to.Name,
            () =>
            {
                for (int k = 0; k < olds.Count; k++)
                {
                    var e = olds[k].Item1;
                    if (olds[k].Item4 != null && e.XDictionary != null) e.XDictionary.Remove("AcDbBlockRepresentation"); // block mới lấy bản thể hiển thị mặc định
                    // Attributes are placed only after the block is swapped, so that
                    // PlaceAttributes works against the new definition.
                    DynBlock.InsBlock.SetValue(e, to); setAtts(e, news[k]); CadEditor.PlaceAttributes(e);
                }
            },
            () =>
            {
                for (int k = 0; k < olds.Count; k++)
                {
                    var e = olds[k].Item1;
                    DynBlock.InsBlock.SetValue(e, olds[k].Item2); setAtts(e, olds[k].Item3);
                    var ng = olds[k].Item4;
                    // The entry is added back only if it is missing, so repeated undo/redo cycles
                    // never add it twice. Its name is reset before it is added.
                    if (ng != null && e.XDictionary != null && !e.XDictionary.ContainsKey("AcDbBlockRepresentation")) { ng.Name = "AcDbBlockRepresentation"; e.XDictionary.Add("AcDbBlockRepresentation", ng); }
                }
            }, inss.Cast<Entity>().ToList());
        // This is the number of references requested, counted before the edit, not a count of the
        // ones that actually changed.
        return inss.Count;
    }

    // ---------- chữ: TEXTFIT = giãn chữ đã chọn vừa hai điểm ----------

    /// <summary>Bề rộng dòng chữ theo hệ số rộng hiện tại của chữ.</summary>
    static double TextAdvance(TextEntity t)
    {
        DimGen.TextInk(DimGen.DisplayText(t.Style, CadScene.TextValue(t.Value ?? "", out _)), t.Style, t.Height,
            out _, out _, out _, out _, out double adv);
        // The measured advance is divided by the style width factor and multiplied by the entity's
        // own factor. A value of zero or less counts as 1, so a missing width never divides by
        // zero.
        double fw = t.Style != null && t.Style.Width > 0 ? t.Style.Width : 1;
        return adv * (t.WidthFactor > 0 ? t.WidthFactor : 1) / fw;
    }
    /// <summary>TEXTFIT: chọn chữ một dòng, kéo/nhập điểm cuối mới của chữ → hệ số rộng giãn cho vừa.
    /// Đổi WidthFactor của chính TextEntity; chữ không căn trái thì tính lại điểm căn.</summary>
    static IEnumerable<Ask> TextFitCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn chữ (TEXT)", e => (e is TextEntity) && !(e is AttributeBase) ? null : "Chọn chữ một dòng (TEXT)");
        if (c.R.None || !(c.R.Ent is TextEntity t)) yield break;
        if (t.HorizontalAlignment == TextHorizontalAlignment.Fit || t.HorizontalAlignment == TextHorizontalAlignment.Aligned)
        { c.Note("Chữ căn Fit / Aligned đã tự giãn theo hai điểm"); yield break; }
        double w0 = TextAdvance(t);
        if (w0 <= 1e-9) { c.Note("Chữ rỗng"); yield break; }
        XY s = new XY(t.InsertPoint.X, t.InsertPoint.Y);
        double ca = Math.Cos(t.Rotation), sa = Math.Sin(t.Rotation);
        Ask pa = c.Point("điểm cuối mới của chữ (bề rộng hiện " + F(Math.Round(w0, 3)) + ")", s);
        pa.Rubber = (x, y) =>
        {
            // The cursor is projected onto the text's baseline direction, so the rubber band stays
            // on the baseline even if the cursor drifts sideways.
            double d = (x - s.X) * ca + (y - s.Y) * sa;
            return RectSegs(new[] { s, new XY(s.X + d * ca, s.Y + d * sa) });
        };
        yield return pa;
        if (c.R.None) yield break;
        // L is the signed distance along the baseline. A point behind the start, or on it, gives L
        // ≤ 0 and is rejected below.
        double L = (c.R.X - s.X) * ca + (c.R.Y - s.Y) * sa;
        if (L <= 1e-9) { c.Note("Điểm cuối phải nằm phía sau điểm đầu của chữ"); yield break; }
        // The new factor scales the old one by L/w0. For example, factor 1, width 10 and L 15 give
        // 1.5.
        double wf = (t.WidthFactor > 0 ? t.WidthFactor : 1) * L / w0;
        // Neo gióng trái: nếu chữ không căn thường (Center/Middle/Right/BL...) thì di neo sang lề trái cùng hàng để cả lề trái và giữa dòng cố định.
        c.Ed.EditProps(new Entity[] { t }, e =>
        {
            var x = (TextEntity)e;
            x.WidthFactor = wf;
            if (x.HorizontalAlignment != TextHorizontalAlignment.Left || x.VerticalAlignment != TextVerticalAlignmentType.Baseline)
            {
                // Offset is read after WidthFactor changes, so the alignment point is worked out
                // for the new width. The insert point s stays fixed in place.
                TextPlace.Offset(x, out double ox, out double oy);
                // The offset is rotated by the text's angle into drawing coordinates around s.
                x.AlignmentPoint = new XYZ(s.X + ox * ca - oy * sa, s.Y + ox * sa + oy * ca, x.InsertPoint.Z);
            }
        }, "Giãn chữ (TEXTFIT)");
        c.Note("Hệ số rộng " + F(Math.Round(wf, 4)) + " (bề rộng " + F(Math.Round(L, 3)) + ")");
    }

    /// <summary>Làm sạch một ô ATTOUT/ATTIN: tab và xuống dòng đổi thành dấu cách để không vỡ dòng/cột.</summary>
    static string AttCell(string s) => (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");

    /// <summary>ATTOUT bộ nhớ: bản chèn có thẻ + giá trị ra chuỗi ngăn bằng tab (cột HANDLE, BLOCKNAME rồi từng thẻ).</summary>
    internal static string AttOutText(IList<Insert> ins)
    {
        var tags = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // cùng thẻ lặp giữa các block → 1 cột (cột BLOCKNAME phân biệt)
        foreach (var i in ins) foreach (var a in i.Attributes) if (seen.Add(a.Tag ?? "")) tags.Add(a.Tag ?? "");
        var sb = new System.Text.StringBuilder();
        sb.Append("HANDLE\tBLOCKNAME"); foreach (var t in tags) sb.Append('\t').Append(AttCell(t));
        sb.Append("\r\n");
        foreach (var i in ins)
        {
            // The apostrophe before the handle stops a spreadsheet from reading a hex handle like
            // "1E5" as a number. ATTIN strips it off again.
            sb.Append('\'').Append(i.Handle.ToString("X")).Append('\t').Append(AttCell(BlockNameOf(i)));
            foreach (var t in tags)
            {
                var a = i.Attributes.FirstOrDefault(x => string.Equals(x.Tag, t, StringComparison.OrdinalIgnoreCase));
                // "<>" marks a tag this reference doesn't have. ATTIN skips that cell, so an empty
                // value written here is still a real value.
                sb.Append('\t').Append(a != null ? AttCell(a.Value) : "<>");
            }
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>ATTIN: nạp text → tìm bản chèn theo handle → đắp giá trị (chỉ bản chèn đổi, không phá bản chèn khác). Trả [số đổi, số không tìm thấy].</summary>
    internal static int[] AttInApply(CadEditor ed, string text)
    {
        // Blank lines are dropped. Row 0 is always taken as the header, even when it isn't one.
        var lines = text.Replace("\r\n", "\n").Split('\n').Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) return new[] { 0, 0 };
        var head = lines[0].Split('\t');
        int hCol = Array.FindIndex(head, h => h.Trim().Equals("HANDLE", StringComparison.OrdinalIgnoreCase));
        // Without a HANDLE header, the first column is taken as the handle.
        if (hCol < 0) hCol = 0;
        // gom cả bản chèn đổi xong bọc 1 mục
        var vals = new Dictionary<Insert, List<KeyValuePair<AttributeEntity, string>>>(ReferenceEqualityComparer.Instance);
        int missing = 0;
        for (int r = 1; r < lines.Count; r++)
        {
            var cells = lines[r].Split('\t');
            if (cells.Length <= hCol) continue;
            ulong hv;
            // A handle that isn't valid hex and a handle that isn't an Insert both count as
            // missing rows.
            if (!ulong.TryParse(cells[hCol].Trim().TrimStart('\''), System.Globalization.NumberStyles.HexNumber, U11, out hv)) { missing++; continue; }
            if (!(ed.Doc.GetCadObject(hv) is Insert ins)) { missing++; continue; }
            for (int c = 0; c < head.Length && c < cells.Length; c++)
            {
                // The value is compared unchanged, with no trimming, so spaces in a cell become
                // part of the value.
                if (c == hCol || head[c].Trim().Equals("BLOCKNAME", StringComparison.OrdinalIgnoreCase) || cells[c] == "<>") continue;
                var a = ins.Attributes.FirstOrDefault(x => string.Equals(x.Tag, head[c].Trim(), StringComparison.OrdinalIgnoreCase));
                // Only real changes are recorded, so a file with no edits makes no undo step.
                if (a == null || a.Value == cells[c]) continue;
                // If the same handle appears on several rows, their changes add up. A later row
                // wins for the same tag.
                if (!vals.TryGetValue(ins, out var l)) vals[ins] = l = new List<KeyValuePair<AttributeEntity, string>>();
                l.Add(new KeyValuePair<AttributeEntity, string>(a, cells[c]));
            }
        }
        // All changed references are collected into a single EditProps call, so one undo restores
        // every one of them.
        if (vals.Count > 0) ed.EditProps(vals.Keys.Cast<Entity>(), e =>
        {
            foreach (var p in vals[(Insert)e]) p.Key.Value = p.Value;
        }, "Nhập thuộc tính (ATTIN)");
        // The first count is references changed, not attributes changed.
        return new[] { vals.Count, missing };
    }

    /// <summary>ATTOUT: xuất thuộc tính các block đã chọn ra tệp văn bản tab để sửa rồi nạp lại bằng ATTIN.</summary>
    static IEnumerable<Ask> AttOutCmd(ScriptCtx c)
    {
        yield return c.Select("chọn block có thuộc tính (Enter = mọi block trong không gian đang vẽ)");
        var ins = (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0
            ? (ICollection<Entity>)(c.Ed.Space ?? c.Doc.ModelSpace).Entities.ToList()
            : c.R.Sel).OfType<Insert>().Where(i => !(i is TableEntity) && i.Attributes.Any()).ToList();
        if (ins.Count == 0) { c.Note("Không có block có thuộc tính"); yield break; }
        string path;
        if (Dlg.HasUi)
        {
            var fp = new FilePick { Filter = Lang.T("Tệp văn bản (*.txt)|*.txt"), FileName = "ThuocTinh.txt" };
            if (!Dlg.PickSave(fp, null)) yield break;
            path = fp.FileName;
        }
        else // không có giao diện: ghi thẳng vào thư mục xuất, không ghi đè
            path = UniqueFile(DefaultOutDir(), "ATTOUT", ".txt");
        System.IO.File.WriteAllText(path, AttOutText(ins), new System.Text.UTF8Encoding(true)); // BOM: Excel nhận UTF-8, tiếng Việt không vỡ
        c.Note("ATTOUT: " + ins.Count + " bản chèn → " + path + " (sửa trong Excel, lưu dạng văn bản tab rồi ATTIN)");
    }

    static IEnumerable<Ask> AttInCmd(ScriptCtx c)
    {
        string path = null;
        if (Dlg.HasUi)
        {
            var fp = new FilePick { Filter = Lang.T("Tệp văn bản (*.txt)|*.txt|Mọi tệp|*.*") };
            if (!Dlg.PickOpen(fp, null)) yield break;
            path = fp.FileName;
        }
        // If a UI exists but the user cancels, the method has already exited, so this prompt runs
        // only without a UI.
        if (path == null)
        {
            yield return c.Text("đường dẫn tệp ATTOUT (.txt)", null, true);
            if (c.R.None) yield break;
            path = c.R.Text.Trim().Trim('"');
        }
        if (!System.IO.File.Exists(path)) { c.Note("Không có tệp " + path); yield break; }
        string text;
        // Reading as UTF-8 also accepts the BOM that ATTOUT writes.
        try { text = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8); }
        catch (Exception ex) { c.Note("Không đọc được tệp: " + ex.Message); yield break; }
        var r = AttInApply(c.Ed, text);
        c.Note("ATTIN: đổi thuộc tính " + r[0] + " bản chèn"
            + (r[1] > 0 ? " — " + r[1] + " dòng không tìm thấy bản chèn (handle)" : ""));
    }

    // ---------- GATTE: sửa thuộc tính hàng loạt theo thẻ ----------

    /// <summary>Sửa giá trị một thẻ thuộc tính: chọn thẻ → giá trị mới → ép tất cả bản chèn cùng block (hoặc chọn rồi Enter).</summary>
    static IEnumerable<Ask> GatteCmd(ScriptCtx c)
    {
        var hb = new BlockRecord[1];
        foreach (var q in AskBlock(c, "có thuộc tính", hb)) yield return q;
        var b = hb[0];
        if (b == null) yield break;
        var tags = b.AttributeDefinitions.Where(d => !d.Flags.HasFlag(AttributeFlags.Constant)).Select(d => d.Tag).ToList(); // thẻ hằng không có trên bản chèn để sửa
        var inss = InsertsNamed(c.Doc, b.Name).Where(i => i.Attributes.Any()).ToList();
        // Tags taken from references are case-folded, so a tag that differs only by case appears
        // once.
        if (tags.Count == 0 && inss.Count > 0)                                  // block dở/mồ côi không còn định nghĩa thuộc tính: lấy thẻ từ chính bản chèn
            tags = inss.SelectMany(i => i.Attributes.Select(a => a.Tag)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (tags.Count == 0 || inss.Count == 0)
        { c.Note("Block " + b.Name + " không có bản chèn có thuộc tính"); yield break; }
        yield return c.Text("thẻ thuộc tính (" + string.Join(", ", tags) + ")", tags[0]);
        if (c.R.None) yield break;
        string tag = tags.FirstOrDefault(t => string.Equals(t, c.R.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (tag == null) { c.Note("Không có thẻ " + c.R.Text); yield break; }
        yield return c.Text("giá trị mới", null, true);
        if (c.R.None) yield break;
        string val = c.R.Text;
        yield return c.Key("có " + inss.Count + " bản chèn — đổi [Y tất cả / S chọn]", "Y S", "Y");
        if (c.R.None) yield break;
        if (c.R.Is("S"))
        {
            yield return c.Select("chọn các bản chèn cần đổi");
            if (c.R.None) yield break;
            if (c.R.Sel == null) yield break;
            var set = new HashSet<Entity>(c.R.Sel, ReferenceEqualityComparer.Instance);
            // The selection only narrows the block's own references. Chosen entities from other
            // blocks are ignored.
            inss = inss.Where(i => set.Contains(i)).ToList();
        }
        // Targets already holding this value are skipped, so the count reports only references
        // that actually change.
        var targets = inss.Where(i => i.Attributes.Any(a => string.Equals(a.Tag, tag, StringComparison.OrdinalIgnoreCase) && a.Value != val)).ToList();
        if (targets.Count > 0)
            c.Ed.EditProps(targets, e =>
            {
                foreach (var a in ((Insert)e).Attributes)
                    if (string.Equals(a.Tag, tag, StringComparison.OrdinalIgnoreCase)) a.Value = val;
            }, "Sửa thuộc tính " + tag + " (GATTE)");
        c.Note("Đã đặt " + tag + " = \"" + val + "\" cho " + targets.Count + " bản chèn " + b.Name);
    }

    // ---------- ATTREDEF: định nghĩa lại block, giữ nguyên bản chèn và giá trị thuộc tính ----------

    /// <summary>Định nghĩa lại block với hình mới (thường kèm thẻ mới) rồi đồng bộ thuộc tính: thẻ cùng tên giữ giá trị,
    /// thẻ mới lấy mặc định, thẻ thừa bỏ.</summary>
    static IEnumerable<Ask> AttRedefCmd(ScriptCtx c)
    {
        yield return c.Text("tên block cần định nghĩa lại", null, true);
        if (c.R.None) yield break;
        string name = c.R.Text.Trim();
        if (!c.Doc.BlockRecords.TryGetValue(name, out var b) || name.StartsWith("*")) { c.Note("Không có block \"" + name + "\""); yield break; }
        if (b.Flags.HasFlag(BlockTypeFlags.XRef) || b.IsDynamic) { c.Note("ATTREDEF không dùng cho XREF / block động (dùng BEDIT)"); yield break; }
        yield return c.Select("chọn đối tượng cho định nghĩa mới (cả định nghĩa thuộc tính) rồi Enter");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        // Viewports are left out of the new definition.
        var sel = c.R.Sel.Where(e => !(e is Viewport)).ToList();
        yield return c.Point("điểm gốc của định nghĩa mới");
        if (c.R.None) yield break;
        XY org = c.R.P;
        // tách khỏi bản vẽ và dời về gốc mới
        var newOnes = new List<Entity>();
        foreach (var e0 in sel)
        {
            var e = CadEditor.Detach(e0);
            // An entity is kept only when the move returns null. Any other result is dropped from
            // the definition, though it is still deleted below.
            if (CadEditor.XformDetached(e, Xf2.Move(-org.X, -org.Y)) == null) newOnes.Add(e);
        }
        var bp0 = b.BlockEntity.BasePoint;
        // The base point is reset to zero because the geometry has already been shifted by -org.
        // This step has its own undo entry, separate from Redefine.
        c.Ed.RunFn("Gốc block " + b.Name, () => b.BlockEntity.BasePoint = CSMath.XYZ.Zero, () => b.BlockEntity.BasePoint = bp0);
        c.Ed.Redefine(b, newOnes, "Định nghĩa lại block " + b.Name);
        // The sources are deleted only after their detached copies are in the block.
        c.Ed.Delete(sel); // xoá nguồn khỏi bản vẽ
        // SyncAttributes runs last, so the references are rebuilt against the redefined attribute
        // definitions.
        int u = SyncAttributes(c.Ed, b);
        c.Note("Đã định nghĩa lại " + b.Name + " (" + newOnes.Count + " đối tượng), đồng bộ thuộc tính "
            + u + " bản chèn (giữ giá trị theo thẻ)");
    }

    // ---------- BASE: điểm gốc bản vẽ (khi chèn bản vẽ này vào bản vẽ khác) ----------

    static IEnumerable<Ask> BaseCmd(ScriptCtx c)
    {
        var h = c.Doc.Header;
        var old = h.ModelSpaceInsertionBase;
        yield return c.Point("điểm gốc bản vẽ (INSBASE) <" + F(old.X) + "," + F(old.Y) + ">");
        if (c.R.None) yield break;
        // Z is always written as 0, whatever the old base point's Z was.
        var nw = new XYZ(c.R.X, c.R.Y, 0);
        // The empty entity list is passed because this edit changes only the header, not any
        // entity.
        c.Ed.RunFn("INSBASE", () => h.ModelSpaceInsertionBase = nw, () => h.ModelSpaceInsertionBase = old, new List<Entity>());
        c.Note("INSBASE = " + F(nw.X) + "," + F(nw.Y) + " (gốc khi chèn bản vẽ này vào bản vẽ khác)");
    }
}
