using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class DynBlock
{
    /// <summary>
    /// Đặt giá trị <paramref name="v"/> cho insert thành một bước hoàn tác được: insert chuyển
    /// sang block *U mới tính theo giá trị đó (block vào bản vẽ trong chính bước ấy). Trả lỗi,
    /// hoặc null khi đã áp.
    /// </summary>
    public static string? Apply(CadEditor ed, Insert ins, DynValues v, string what)
    {
        var dd = DynDef.Of(Definition(ins));
        if (dd == null) return "Không phải block động";
        if (dd.Unsupported != null) return "Block động có phần chưa hỗ trợ: " + dd.Unsupported;
        var old = ins.Block;
        var nb = Rep(ed.Doc, dd, v);
        ed.RunFn(what, () => { if (!ed.Doc.BlockRecords.Contains(nb.Name)) ed.Doc.BlockRecords.Add(nb); InsBlock.SetValue(ins, nb); },
            () => InsBlock.SetValue(ins, old), new List<Entity> { ins });
        return null;
    }
}
