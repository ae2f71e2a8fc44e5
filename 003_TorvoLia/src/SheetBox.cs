using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorvoLia;

/// <summary>Khổ giấy (mm): khung lề trái 20, các lề khác 10; khung tên 180×50 ở góc dưới phải
/// (cao thêm RevH cho bảng sửa đổi), hoặc dải thông tin bên phải rộng TbR / dải dưới cao TbB khi
/// bật Strip. AX0..AY1 là vùng dán bản vẽ.</summary>
public class Paper
{
    public string Name = "A3", Media;
    public double W = 420, H = 297, TbR, TbB;
    public bool Strip;
    /// <summary>Chiều cao dành cho bảng sửa đổi trên khung tên (mm).</summary>
    public static double RevH;
    public static readonly string[] Choices = { "A3", "A2", "A1" };

    public string Label => Name + " " + W.ToString(CultureInfo.InvariantCulture) + "×" + H.ToString(CultureInfo.InvariantCulture);
    /// <summary>Khung tên [x0, y0, x1, y1]; null khi tờ dùng dải thông tin.</summary>
    public double[] TitleBox => Strip && (TbR > 0 || TbB > 0) ? null : new[] { W - 190, 10, W - 10, 60 + RevH };
    public double AX0 => 21;
    public double AX1 => W - 11 - (Strip ? TbR : 0);
    public double AY0 => TitleBox != null ? TitleBox[3] + 5 : 11 + (Strip ? TbB : 0);
    public double AY1 => H - 11;

    /// <summary>Khổ ngang theo tên (A3, A2, A1, A0, A4); tên lạ → A3.</summary>
    public static Paper Of(string name)
    {
        var (n, w, h) = (name ?? "").Trim().ToUpperInvariant() switch
        {
            "A4" => ("A4", 297.0, 210.0), "A2" => ("A2", 594.0, 420.0),
            "A1" => ("A1", 841.0, 594.0), "A0" => ("A0", 1189.0, 841.0), _ => ("A3", 420.0, 297.0)
        };
        return Mk(n, w, h);
    }
    static Paper Mk(string n, double w, double h) => new Paper { Name = n, W = w, H = h,
        Media = "ISO_full_bleed_" + n + "_(" + w.ToString("0.00", CultureInfo.InvariantCulture) + "_x_" + h.ToString("0.00", CultureInfo.InvariantCulture) + "_MM)" };

    /// <summary>Cặp khổ có dải thông tin: ngang (dải phải) và đứng (dải dưới), cùng bề rộng dải.</summary>
    public static void StripPair(string name, out Paper land, out Paper port)
    {
        land = Of(name);
        double sw = land.Name == "A1" ? 60 : land.Name == "A2" ? 50 : 40;
        land.Strip = true; land.TbR = sw;
        port = Mk(land.Name, land.H, land.W);
        port.Strip = true; port.TbB = sw;
    }
}

/// <summary>Một tờ đã dàn: các khung hình đặt trên nó, khổ giấy, số hiệu và tên tờ.</summary>
public class Sheet
{
    public List<SheetBox> Boxes = new List<SheetBox>();
    public Paper Paper;
    public string No, Title;
}

/// <summary>Khung một hình cần dàn: vùng X0..Y1 theo đơn vị bản vẽ, tỉ lệ 1:Scale; PX/PY là góc
/// dưới trái trên giấy (mm) do bộ xếp đặt.</summary>
public class SheetBox
{
    public double X0, Y0, X1, Y1, Scale = 1, PX, PY;
    public double PW => (X1 - X0) / Scale;
    public double PH => (Y1 - Y0) / Scale;
    public string Title, ScaleLabel, ScaleLabel0, Group = "", Chain, OriKey;
    public bool Plan, NewSheet;
    public int Order;
    public object Tag;
    /// <summary>Gấp bảng qua nhiều tờ: Flow bắt buộc (cao hơn khổ), FlowOpt khi được phép.</summary>
    public object Flow, FlowOpt;
    /// <summary>Hình gốc khi khung này là một đoạn cắt ra từ nó.</summary>
    public SheetBox Whole;
    /// <summary>Các mảnh vẽ: x0, y0, x1, y1, dời x, dời y, cờ.</summary>
    public List<double[]> Parts;
    /// <summary>Đường kẻ ngang của bảng (y, x0, x1), khung chữ (x0, y0, x1, y1), nhãn đầu trục.</summary>
    public List<double[]> HLines, Texts, Heads;
    /// <summary>Các vị trí trục có thể cắt mặt bằng dài.</summary>
    public List<double> Cuts;
    public double NotesY = double.NaN, NotesX0, NotesX1, TotY = double.NaN;
}
