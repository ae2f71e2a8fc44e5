using ACadSharp.Entities;

namespace Dalmerix.Studio;

public sealed partial class CadEditor
{
    /// <summary>Bước sửa bản sao của nhóm làm việc vào nhật ký; đối tượng người khác giữ thì trả lại.</summary>
    partial void TeamCheck(HashSet<Entity> touched, ref string why) => why = KtTeam.Record(this, touched);
}
