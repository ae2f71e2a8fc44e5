using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Lệnh thuộc tính block: ATTDEF, -ATTEDIT, -ATTSYNC.</summary>
public static partial class ScriptCmds
{
    /// <summary>ATTDEF (-ATTDEF): đặt một định nghĩa thẻ thuộc tính tại điểm chọn; gom vào
    /// block bằng lệnh BLOCK.</summary>
    static IEnumerable<Ask> AttDef(ScriptCtx c)
    {
        var ed = c.Ed;
        var doc = c.Doc;
        var flags = AttributeFlags.None;
        var st = ed.NewTextStyle();
        double h = DefTextHeight(doc), rot = 0;
        int just = 0;
        string tag, prompt, defv;
        if (Dlg.HasUi)
        {
            // Hộp thoại — chọn điểm đặt vẫn ở dòng lệnh sau OK.
            var dlg = new AttDefDialog(doc, null, h, st?.Name);
            if (!Dlg.ShowModal(dlg).GetValueOrDefault()) yield break;
            (tag, prompt, defv) = (dlg.Tag, dlg.PromptText, dlg.Default);
            flags = dlg.Flags; h = dlg.TextHeight;
            // The dialog gives the angle in degrees, while the entity stores radians, so 90
            // becomes about 1.5708.
            rot = dlg.RotationDeg * Math.PI / 180; just = dlg.Justify;
            if (dlg.StyleName != null && doc.TextStyles.TryGetValue(dlg.StyleName, out var s)) st = s;
        }
        else
        {
            // Thứ tự câu hỏi: Tag, Prompt, Default, chiều cao
            yield return c.Text("thẻ thuộc tính (tag)", null, false);
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            // Tags are upper-cased and spaces become underscores, so "part no" is stored as
            // "PART_NO".
            tag = c.R.Text!.Trim().ToUpperInvariant().Replace(' ', '_');
            yield return c.Text("lời nhắc", tag, true);
            if (c.R.None) yield break;
            prompt = c.R.Text ?? "";
            yield return c.Text("giá trị mặc định", "", true);
            if (c.R.None) yield break;
            defv = c.R.Text ?? "";
            yield return c.Number("chiều cao chữ", h);
            if (c.R.None) yield break;
            // A zero or negative height keeps the drawing default.
            if (c.R.Num > 0) h = c.R.Num;
        }
        yield return c.Point("điểm đặt thuộc tính " + tag);
        if (c.R.None) yield break;
        // The point is placed on the XY plane with Z forced to 0.
        var p = new XYZ(c.R.X, c.R.Y, 0);
        var ad = new AttributeDefinition
        {
            Tag = tag, Prompt = prompt, Value = defv, Height = h, Rotation = rot,
            InsertPoint = p, AlignmentPoint = p, Flags = flags,
        };
        if (st != null) ad.Style = st;
        // Justify 1 and 3 are centred horizontally, and only 3 is also centred vertically. Any
        // value other than 1, 2 or 3 keeps the default alignment.
        if (just is 1 or 3) ad.HorizontalAlignment = TextHorizontalAlignment.Center;
        else if (just == 2) ad.HorizontalAlignment = TextHorizontalAlignment.Right;
        if (just == 3) ad.VerticalAlignment = TextVerticalAlignmentType.Middle;
        var lay = ed.CurrentLayer;
        if (lay != null) ad.Layer = lay;
        ed.AddEntities([ad], "Định nghĩa thuộc tính " + tag);
        c.Note("Đã đặt định nghĩa thuộc tính " + tag + " — gom vào block bằng lệnh BLOCK");
    }

    /// <summary>Hỏi giá trị từng thuộc tính của block theo thứ tự định nghĩa, bỏ qua thẻ
    /// hằng số và đặt sẵn.</summary>
    internal static IEnumerable<Ask> AskAttributes(ScriptCtx c, BlockRecord br,
        Dictionary<string, string> values)
    {
        foreach (var ad in br.AttributeDefinitions.ToList())
        {
            if (ad.Flags.HasFlag(AttributeFlags.Constant)
                || ad.Flags.HasFlag(AttributeFlags.Preset)) continue;  // hằng số/đặt sẵn: dùng y nguyên
            yield return c.Text(string.IsNullOrWhiteSpace(ad.Prompt) ? ad.Tag : ad.Prompt,
                ad.Value ?? "", true);             // Enter ⇒ mặc định
            if (c.R.None)
            { values.Clear(); values["\0"] = ""; break; }          // hủy toàn lệnh
            values[ad.Tag] = c.R.Text ?? "";
        }
    }

    /// <summary>-ATTEDIT: sửa thuộc tính một bản chèn theo thứ tự thẻ, Enter giữ nguyên.</summary>
    static IEnumerable<Ask> AttEdit(ScriptCtx c)
    {
        yield return c.Pick("chọn block có thuộc tính",
            e => e is Insert ins && ins.Attributes.Count > 0
                ? null : "Chọn block có thuộc tính (ATTDEF + BLOCK)");
        if (c.R.None || c.R.Ent is not Insert ins) yield break;
        foreach (var a in AttEditOn(c, ins)) yield return a;
    }

    /// <summary>Sửa thuộc tính của một bản chèn: hộp thoại khi có giao diện, không thì hỏi
    /// từng thẻ tại dòng lệnh.</summary>
    internal static IEnumerable<Ask> AttEditOn(ScriptCtx c, Insert ins)
    {
        var vals = new Dictionary<AttributeEntity, string>();              // (ô → giá trị mới)
        if (Dlg.HasUi)
        {
            var dlg = new AttEditDialog(ins);                              // hộp thoại DDATTE
            if (!Dlg.ShowModal(dlg).GetValueOrDefault()) yield break;
            foreach (var kv in dlg.Values) vals[kv.Key] = kv.Value;
        }
        else
        {
            // Lời nhắc lấy từ định nghĩa cùng thẻ, không có thì dùng tên thẻ.
            var defs = ins.Block != null ? ins.Block.AttributeDefinitions.ToList()
                : [];
            foreach (var at in ins.Attributes.ToList())
            {
                var ad = defs.FirstOrDefault(d => d.Tag == at.Tag);
                yield return c.Text(ad != null && !string.IsNullOrWhiteSpace(ad.Prompt)
                    ? ad.Prompt : at.Tag, at.Value ?? "", true);  // Enter ⇒ giữ giá trị cũ
                if (c.R.None) yield break;
                // Only changed values are recorded, so pressing Enter on every prompt leaves vals
                // empty and no undo step is created.
                if ((c.R.Text ?? "") != at.Value) vals[at] = c.R.Text ?? "";
            }
        }
        if (vals.Count == 0) { c.Note("Không đổi thuộc tính nào"); yield break; }
        c.Ed.EditProps([ins], _ =>
        {
            foreach (var kv in vals) kv.Key.Value = kv.Value;
        }, "Sửa thuộc tính block");
        c.Note("Đã sửa " + vals.Count + " thuộc tính");
    }

    /// <summary>-ATTSYNC: đồng bộ mọi bản chèn của một block theo định nghĩa thuộc tính hiện
    /// tại — pick một bản chèn rồi áp cho toàn block; thẻ còn lại giữ giá trị.</summary>
    static IEnumerable<Ask> AttSync(ScriptCtx c)
    {
        var doc = c.Doc;
        yield return c.Pick("chọn một bản chèn của block cần đồng bộ thuộc tính",
            e => e is Insert ins && ins.Block != null && !ins.Block.Name.StartsWith("*")
                ? null : "Chọn bản chèn block");
        if (c.R.None || c.R.Ent is not Insert { Block: { } br }) yield break;

        int n = SyncAttributes(c.Ed, br);
        c.Note(n == 0 ? "Không có bản chèn nào cần đồng bộ"
            : "Đã đồng bộ thuộc tính " + n + " bản chèn của block " + br.Name);
    }

    /// <summary>Thêm vào/bớt khỏi các bản chèn của block những thuộc tính vừa thêm/xóa ở định
    /// nghĩa (giữ giá trị của thẻ còn lại). Trả số bản chèn thay đổi.</summary>
    internal static int SyncAttributes(CadEditor ed, BlockRecord br)
    {
        var doc = ed.Doc;
        // Constant definitions are left out, so insertions carry no attribute entity for them.
        var defs = br.AttributeDefinitions.Where(d =>
            !d.Flags.HasFlag(AttributeFlags.Constant)).ToList();
        // Insertions are searched in every block record, so insertions nested inside other blocks
        // are synchronised as well.
        var inserts = doc.BlockRecords.SelectMany(b => b.Entities).OfType<Insert>()
            .Where(i => i.Block == br).ToList();
        var olds = new List<KeyValuePair<Insert, List<AttributeEntity>>>();
        var news = new List<KeyValuePair<Insert, List<AttributeEntity>>>();
        foreach (var ins in inserts)
        {
            var have = ins.Attributes.ToList();
            var set = new List<AttributeEntity>();
            foreach (var ad in defs)
            {
                var ex = have.FirstOrDefault(a => a.Tag == ad.Tag);
                // Thuộc tính mới dựng từ định nghĩa, giữ giá trị cũ nếu có thẻ trùng
                var at = new AttributeEntity(ad) { Value = ex != null ? ex.Value : ad.Value };
                set.Add(at);
            }
            // An insertion counts as unchanged only if its tags match the non-constant definitions
            // in the same order, with height equal to the definition height times the absolute Y
            // scale, and the same style object or no style on the definition. For example, a
            // definition of height 2.5 on an insertion with Y scale -2 expects an attribute height
            // of 5.
            bool same = have.Count == set.Count && have.Zip(set, (a, b) => a.Tag == b.Tag)
                .All(x => x)
                && have.All(a =>
                {
                    // First cannot throw here, because the tag check above already failed for any
                    // tag that is missing from the definitions.
                    var d = defs.First(q => q.Tag == a.Tag);
                    return a.Height == d.Height * Math.Abs(ins.YScale)
                        && (ReferenceEquals(a.Style, d.Style) || d.Style == null);
                });
            if (!same)
            {
                // Keeping the original attribute objects lets undo restore them exactly, including
                // values on tags that the new definitions drop.
                olds.Add(new(ins, have));
                news.Add(new(ins, set));
            }
        }
        if (news.Count == 0) return 0;
        void put(List<KeyValuePair<Insert, List<AttributeEntity>>> set)
        {
            foreach (var kv in set)
            {
                // Old attributes are removed one by one from a copied list, because changing the
                // collection while iterating it would fail.
                foreach (var a in kv.Key.Attributes.ToList()) kv.Key.Attributes.Remove(a);
                // This reset must run before the new list is added, so the same put can apply both
                // the new and the old sets for redo and undo.
                CadEditor.ResetEmpty(kv.Key.Attributes);
                foreach (var a in kv.Value) kv.Key.Attributes.Add(a);
                CadEditor.PlaceAttributes(kv.Key);                     // đặt vị trí từng thẻ
            }
        }
        ed.RunFn("Đồng bộ thuộc tính " + br.Name, () => put(news), () => put(olds),
            news.Select(k => (Entity)k.Key).ToList());
        return news.Count;
    }

    static void RegBattman() => Reg("BATTMAN", "QUẢN LÝ THUỘC TÍNH BLOCK",
        "BATTMAN -BATTMAN", BattmanCmd);

    /// <summary>Các định nghĩa thuộc tính nằm trực tiếp trong block.</summary>
    internal static List<AttributeDefinition> AttDefs(BlockRecord br) =>
        br.Entities.OfType<AttributeDefinition>().ToList();
}
