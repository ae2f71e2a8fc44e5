namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>Một lệnh kịch bản đã đăng ký (<see cref="All"/>): mã, tên hiện và thân lệnh.</summary>
    public sealed class Def
    {
        public string Id, Label;
        public Func<ScriptCtx, IEnumerable<Ask>> Run;
    }

    /// <summary>Số trong thông báo lệnh: cùng dạng người dùng gõ lại được (<see cref="ScriptCtx.F"/>).</summary>
    static string F(double v) => ScriptCtx.F(v);

    /// <summary>Lời nhắc / thông báo theo ngôn ngữ giao diện: tiếng Việt hoặc tiếng Anh.</summary>
    static string L(string vi, string en) => Lang.En ? en : vi;

    /// <summary>Trạng thái một tùy chọn trong lời nhắc: "bật" / "tắt".</summary>
    static string OnOff(bool on) => on ? "bật" : "tắt";
}
