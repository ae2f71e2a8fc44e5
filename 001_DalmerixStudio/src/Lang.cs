using System.IO;

namespace Dalmerix.Studio;

/// <summary>
/// Ngôn ngữ giao diện. Chữ trong mã viết bằng tiếng Việt; En bật tiếng Anh: những chỗ có sẵn hai
/// bản (L("vi", "en"), Lang.En ? … : …) chọn bản tiếng Anh, còn T và X dịch theo bảng Lang.tsv
/// (dòng "tiếng Việt TAB tiếng Anh"), không có mục thì trả nguyên chữ. En đặt lúc khởi động theo
/// lựa chọn đã lưu (UiMem "ava_lang").
/// </summary>
public static class Lang
{
    /// <summary>Giao diện tiếng Anh.</summary>
    public static bool En;

    static Dictionary<string, string> table;

    /// <summary>Chữ giao diện theo ngôn ngữ đang dùng.</summary>
    public static string T(string s)
    {
        if (!En || string.IsNullOrEmpty(s)) return s;
        return Table().TryGetValue(s, out var t) ? t : s;
    }

    /// <summary>Tên mục trong danh sách (loại, kiểu) theo ngôn ngữ đang dùng: cùng bảng với T.</summary>
    public static string X(string s) => T(s);

    static Dictionary<string, string> Table()
    {
        if (table != null) return table;
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var st = typeof(Lang).Assembly.GetManifestResourceStream("Dalmerix.Studio.Lang.tsv"))
            if (st != null)
                using (var rd = new StreamReader(st, System.Text.Encoding.UTF8))
                    for (string ln; (ln = rd.ReadLine()) != null;)
                    {
                        int tab = ln.IndexOf('\t');
                        if (tab > 0 && ln[0] != '#') map[ln[..tab]] = ln[(tab + 1)..];
                    }
        return table = map;
    }
}
