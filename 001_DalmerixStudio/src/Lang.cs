namespace Dalmerix.Studio;

/// <summary>
/// Ngôn ngữ giao diện. Chữ trong mã viết bằng tiếng Việt; En bật tiếng Anh cho những chỗ có sẵn
/// hai bản (L("vi", "en"), Lang.En ? … : …). Chưa có bảng dịch nên T và X trả nguyên chữ.
/// </summary>
public static class Lang
{
    /// <summary>Giao diện tiếng Anh.</summary>
    public static bool En;

    /// <summary>Chữ giao diện theo ngôn ngữ đang dùng.</summary>
    public static string T(string s) => s;

    /// <summary>Tên mục trong danh sách (loại, kiểu) theo ngôn ngữ đang dùng.</summary>
    public static string X(string s) => s;
}
