using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

// Bộ nhớ tạm của chương trình (COPYCLIP / CUTCLIP / COPYBASE / PASTECLIP / PASTEORIG) và BLOCK.
public static partial class ScriptCmds
{
    /// <summary>Bộ nhớ tạm đang có đối tượng chép từ chương trình.</summary>
    public static bool HasClip => clip != null && clip.Ents.Count > 0;

    /// <summary>Chép (cut = rồi xóa bản gốc) các đối tượng chọn vào bộ nhớ tạm; điểm gốc là góc trái dưới,
    /// hoặc điểm hỏi khi withBase.</summary>
    static IEnumerable<Ask> ClipImpl(ScriptCtx c, bool cut, bool withBase)
    {
        yield return c.Select();
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        var sel = c.R.Sel.ToList();
        double[] box = BoxOfSel(c, sel);
        double bx = box[0], by = box[1];
        if (withBase)
        {
            yield return c.Point(L("điểm gốc", "Specify base point"));
            if (c.R.None) yield break;
            bx = c.R.X; by = c.R.Y;
        }
        var cd = ClipOf(c.Doc, sel, out int skipped);
        if (cd.Ents.Count == 0) { c.Note("Không chép được đối tượng nào"); yield break; }
        cd.Bx = bx; cd.By = by;
        cd.Prims = c.PrimsOf(cd.Ents);
        clip = cd;
        if (cut) c.Erase(sel);
        ClipCopiedHook?.Invoke();
        c.Note((cut ? "Đã cắt " : "Đã chép ") + cd.Ents.Count + " đối tượng vào bộ nhớ tạm" + (skipped > 0 ? " (" + skipped + " không chép được)" : ""));
    }

    /// <summary>Dán bộ nhớ tạm: tại điểm chèn (gốc của bộ nhớ tạm tới điểm đó) hoặc tại chỗ cũ (orig).
    /// Bộ nhớ tạm của chương trình trống thì dán nội dung bộ nhớ tạm của máy.</summary>
    static IEnumerable<Ask> PasteImpl(ScriptCtx c, bool orig)
    {
        var cd = clip;
        if (cd == null || cd.Ents.Count == 0)
        {
            if (PasteOsHook != null) c.Later(PasteOsHook);
            else c.Note("Bộ nhớ tạm trống — chọn đối tượng rồi Ctrl+C trước");
            yield break;
        }
        double dx = 0, dy = 0;
        if (!orig)
        {
            var ask = c.Point(L("điểm chèn", "Specify insertion point"));
            ask.Ghost = cd.Prims; ask.GhostXf = (x, y) => Xf2.Move(x - cd.Bx, y - cd.By);
            yield return ask;
            if (c.R.None) yield break;
            dx = c.R.X - cd.Bx; dy = c.R.Y - cd.By;
        }
        var made = PasteData(c, cd, dx, dy, out int lost);
        c.SetSelection(made);
        c.Note("Đã dán " + made.Count + " đối tượng" + (lost > 0 ? ", " + lost + " không dán được" : ""));
    }

    /// <summary>BLOCK: các đối tượng chọn thành block mới (điểm gốc hỏi), thay bằng một bản chèn tại chỗ.</summary>
    static IEnumerable<Ask> BlockCmd(ScriptCtx c)
    {
        yield return c.Select(L("chọn đối tượng làm block rồi Enter", "Select objects"));
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        var sel = c.R.Sel.ToList();
        var doc = c.Doc;
        yield return c.Text(L("tên block", "Enter block name"), null, true);
        if (c.R.None) yield break;
        string name = (c.R.Text ?? "").Trim();
        if (name.Length == 0 || name.StartsWith("*")) { c.Note("Tên block không hợp lệ"); yield break; }
        if (doc.BlockRecords.Contains(name)) { c.Note("Đã có block \"" + name + "\" — đặt tên khác"); yield break; }
        yield return c.Point(L("điểm gốc của block", "Specify base point"));
        if (c.R.None) yield break;
        var bp = new XYZ(c.R.X, c.R.Y, 0);
        var br = new BlockRecord(name) { BlockEntity = { BasePoint = bp } };
        foreach (var e in sel) br.Entities.Add(CadEditor.Detach(e));
        var ins = OnLayer(c, CadEditor.InsertOf(br));
        ins.InsertPoint = bp;
        c.Ed.Begin("Tạo block " + name);
        try
        {
            // Hoàn tác để lại định nghĩa (không dùng); làm lại không thêm lần hai.
            c.Ed.RunFn("Tạo block " + name, () => { if (!doc.BlockRecords.Contains(name)) doc.BlockRecords.Add(br); }, () => { });
            c.Ed.Delete(sel);
            c.Ed.AddEntities(new List<Entity> { ins }, "Chèn block " + name);
        }
        finally { c.Ed.End(); }
        c.Note("Đã tạo block " + name + " (" + sel.Count + " đối tượng) và thay bằng bản chèn");
    }
}
