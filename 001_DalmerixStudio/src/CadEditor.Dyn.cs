using ACadSharp.Tables;

namespace Dalmerix.Studio;

public sealed partial class CadEditor
{
    /// <summary>Mô hình soạn block động của block đang sửa (null = không sửa block).</summary>
    public DynModel DynModel { get; private set; }

    partial void StartDyn(BlockRecord b) => DynModel = DynAuthor.Start(b);

    partial void EndDyn() => DynModel = null;

    partial void CommitDyn()
    {
        if (DynModel == null) return;
        string why = DynAuthor.Commit(this, DynModel);
        if (why != null) AutoNote = why;
    }
}
