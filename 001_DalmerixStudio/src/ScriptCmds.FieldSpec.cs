namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>Trường chèn vào chữ: biến hệ thống (Var) hoặc thuộc tính đối tượng (Prop), mã định
    /// dạng, chữ trước và sau.</summary>
    public sealed class FieldSpec
    {
        public string Var, Prop, Fmt, Pre = "", Suf = "";
    }
}
