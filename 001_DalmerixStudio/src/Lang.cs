using System.IO;

namespace Dalmerix.Studio;

/// <summary>
/// Ngôn ngữ giao diện: chữ trong mã là tiếng Việt; khi <see cref="En"/> thì dịch sang tiếng Anh
/// theo bảng Lang.tsv (dòng "tiếng Việt TAB tiếng Anh"). Lựa chọn lưu ở UiMem "ava_lang"
/// (SetLanguage) và có hiệu lực từ lần mở sau, nên chỉ đọc một lần.
/// </summary>
public static class Lang
{
    static bool? en;
    static Dictionary<string, string> table;

    /// <summary>Giao diện tiếng Anh.</summary>
    public static bool En => en ??= TorvoLia.UiMem.Get("ava_lang") == "en";

    /// <summary>Chữ viết trong mã: bản tiếng Anh khi En và bảng có mục đó, còn lại trả nguyên.</summary>
    public static string T(string text)
    {
        if (!En || string.IsNullOrEmpty(text)) return text;
        return Table().TryGetValue(text, out var t) ? t : text;
    }

    /// <summary>Tên lấy từ dữ liệu (danh mục, loại, đơn vị…): cùng bảng, cùng quy tắc với T.</summary>
    public static string X(string name) => T(name);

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
