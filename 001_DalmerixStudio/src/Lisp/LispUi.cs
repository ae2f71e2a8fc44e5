namespace Dalmerix.Studio.Lisp;

/// <summary>Móc giao diện của LISP: cửa sổ gắn vào khi có (hộp thoại DCL, chọn tệp); không cửa sổ thì null.</summary>
public static class LispUi
{
    /// <summary>Hiện hộp thoại DCL (modal), trả về khi đóng.</summary>
    public static Func<LispDialog, int>? DialogHook;
    /// <summary>Hộp chọn tệp: tiêu đề, tên mặc định, đuôi, cờ getfiled → đường dẫn, "" khi huỷ.</summary>
    public static Func<string, string, string, int, string>? PickFileHook;

    /// <summary>Đường dẫn đã chọn; "" khi huỷ; null khi không có hộp chọn tệp.</summary>
    public static object? PickFile(string title, string def, string ext, int flags) => PickFileHook?.Invoke(title, def, ext, flags);
}
