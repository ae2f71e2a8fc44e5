using System.Globalization;

namespace Dalmerix.Studio;

/// <summary>Chữ ghi chú trên bản vẽ: chữ in hoa, khối dòng gạch đầu dòng, ngắt dòng theo số ký tự và cấu tạo sàn theo mã (N1 … SM).</summary>
public static class KtNoteText
{
    /// <summary>Chữ in hoa theo bảng chữ tiếng Việt (KtRooms.VnUpper).</summary>
    public static string Up(string s) => KtRooms.VnUpper(s);

    /// <summary>Mỗi mục một dòng in hoa, mở đầu "- " (hoặc "1. ", "2. " … khi đánh số).</summary>
    public static List<string> Block(IEnumerable<string> items, bool numbered)
        => items.Where(s => !string.IsNullOrWhiteSpace(s)).Select((s, i) => (numbered ? (i + 1) + ". " : "- ") + Up(s.Trim())).ToList();

    /// <summary>Ngắt theo từ, mỗi dòng tới n ký tự; dòng mở đầu "- " thì các dòng sau thụt hai khoảng trắng.</summary>
    public static List<string> Wrap(string s, int n)
    {
        var o = new List<string>();
        string ind = (s ?? "").StartsWith("- ", StringComparison.Ordinal) ? "  " : "", cur = "";
        foreach (var w in (s ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (cur.Length > 0 && cur.Length + 1 + w.Length > n) { o.Add(cur); cur = ind + w; }
            else cur = cur.Length == 0 ? w : cur + " " + w;
        }
        if (cur.Trim().Length > 0) o.Add(cur);
        return o;
    }

    /// <summary>Sàn các tầng (mã S…) có trần bên dưới; nền tầng 1 (N…) thì không.</summary>
    public static bool FinHasCeil(string code) => code != null && code.StartsWith("S", StringComparison.Ordinal);

    /// <summary>
    /// Cấu tạo sàn theo mã: dòng đầu là tên, các dòng sau là các lớp từ trên xuống — lớp lát
    /// (kích thước gạch mk nếu có), vữa lót dày fin, chống thấm ở sàn ướt, kết cấu (sàn BTCT dày slab
    /// hoặc bê tông lót nền), trần theo trat ("TC" thạch cao, "TRAT" trát trần, "NGOAI" trát trần
    /// ngoài trời). Mã lạ cho danh sách rỗng.
    /// </summary>
    public static List<string> FinLines(string code, double slab, double fin, string mk, string trat)
    {
        string name = code switch
        {
            "N1" => "NỀN TẦNG 1", "NV" => "NỀN KHU VỆ SINH TẦNG 1", "S1" => "SÀN CÁC TẦNG", "S2" => "SÀN GỖ CÁC TẦNG",
            "SV" => "SÀN KHU VỆ SINH", "SB" => "SÀN BAN CÔNG, LÔ GIA", "SM" => "SÀN MÁI", _ => null
        };
        if (name == null) return new List<string>();
        string D(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
        bool wet = code == "NV" || code == "SV" || code == "SB" || code == "SM";
        var o = new List<string> { name };
        o.Add(code == "S2" ? "- SÀN GỖ + LỚP LÓT CÁCH ẨM" : code == "SM" ? "- LÁT GẠCH CHỐNG NÓNG" : "- LÁT GẠCH " + (string.IsNullOrEmpty(mk) ? "CERAMIC" : mk));
        if (fin > 0) o.Add("- VỮA XI MĂNG M75 LÓT DÀY " + D(fin));
        if (wet) o.Add("- CHỐNG THẤM" + (code == "SM" ? " + TẠO DỐC THOÁT NƯỚC" : " CỔ ỐNG, CHÂN TƯỜNG"));
        if (code.StartsWith("N", StringComparison.Ordinal)) { o.Add("- BÊ TÔNG LÓT M100 DÀY 100"); o.Add("- ĐẤT TÔN NỀN ĐẦM CHẶT K95"); }
        else o.Add("- SÀN BTCT DÀY " + D(slab));
        if (trat == "TC") o.Add("- TRẦN THẠCH CAO KHUNG XƯƠNG CHÌM");
        else if (trat == "TRAT") o.Add("- TRÁT TRẦN VỮA XI MĂNG M75 DÀY 15, BẢ MATÍT, SƠN");
        else if (trat == "NGOAI") o.Add("- TRÁT TRẦN VỮA XI MĂNG M75 DÀY 15, SƠN NGOÀI TRỜI");
        return o;
    }
}
