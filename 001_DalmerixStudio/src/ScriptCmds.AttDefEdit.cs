using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>Một dòng sửa định nghĩa thuộc tính của khối (BATTMAN): định nghĩa gốc (null = dòng
    /// mới), tag, lời nhắc, giá trị mặc định, cờ, và đánh dấu xoá.</summary>
    public sealed class AttDefEdit
    {
        public AttributeDefinition Def;
        public string Tag, Prompt, Default;
        public AttributeFlags Flags;
        public bool Delete;
    }
}
