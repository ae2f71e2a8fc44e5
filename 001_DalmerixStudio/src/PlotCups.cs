using System.Diagnostics;
using System.Globalization;

namespace Dalmerix.Studio;

/// <summary>
/// In qua CUPS (ngoài Windows): danh sách máy in và máy in mặc định lấy từ <c>lpstat</c>; mỗi khổ giấy một việc in
/// <c>lp</c> gửi một tệp PDF các trang cùng khổ. Thư mục chứa lpstat / lp đặt bằng <c>LORLEFEN_CUPS_BIN</c> (trống = PATH).
/// </summary>
public static class PlotCups
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>Đường dẫn công cụ CUPS; null khi không có.</summary>
    static string Tool(string name)
    {
        string dir = Environment.GetEnvironmentVariable("LORLEFEN_CUPS_BIN");
        var dirs = !string.IsNullOrEmpty(dir) ? new[] { dir } : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
        return dirs.Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);
    }

    /// <summary>Có CUPS (lpstat) trên máy này.</summary>
    public static bool Available => !OperatingSystem.IsWindows() && Tool("lpstat") != null;

    /// <summary>Chạy công cụ; trả mã thoát, chữ ra và lỗi.</summary>
    static int Run(string name, IEnumerable<string> args, out string output, out string error)
    {
        output = error = "";
        string exe = Tool(name);
        if (exe == null) { error = name + ": không có trên máy này"; return -1; }
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync();
        output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        error = err.Result;
        return p.ExitCode;
    }

    /// <summary>Các máy in (lpstat -e) và máy in mặc định (lpstat -d; null khi chưa đặt).</summary>
    public static List<string> Printers(out string def)
    {
        def = null;
        Run("lpstat", new[] { "-e" }, out string list, out _);
        var names = list.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        Run("lpstat", new[] { "-d" }, out string d, out _);
        int i = d.IndexOf(':');
        if (i >= 0 && d.Trim().Length > i + 1) def = d[(i + 1)..].Trim();
        return names;
    }

    static readonly (string Name, double W, double H)[] Iso =
        { ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594), ("A3", 297, 420), ("A4", 210, 297), ("A5", 148, 210) };

    /// <summary>Tên khổ giấy CUPS của trang w × h mm (đứng hay ngang như nhau): A0…A5, khổ lạ "Custom.<ngắn>x<dài>mm".</summary>
    public static string Media(double w, double h)
    {
        double a = Math.Min(w, h), b = Math.Max(w, h);
        foreach (var s in Iso) if (Math.Abs(a - s.W) <= 1 && Math.Abs(b - s.H) <= 1) return s.Name;
        return "Custom." + a.ToString("0.##", IC) + "x" + b.ToString("0.##", IC) + "mm";
    }

    /// <summary>In các trang ra máy in: mỗi khổ giấy một việc in (tên việc thêm "(khổ)" khi có nhiều khổ), copies bản,
    /// fit = co vừa vùng in, không thì 1:1. null = đã gửi (refs = mã việc in của lp); khác null = lỗi.</summary>
    public static string Print(CadScene cs, List<PlotPage> pages, PlotOpts o, string printer, int copies, bool fit, string title, out string refs)
    {
        refs = "";
        if (string.IsNullOrWhiteSpace(printer)) return "Chưa chọn máy in";
        if (pages == null || pages.Count == 0) return "Không có trang nào để in";
        string job = string.IsNullOrWhiteSpace(title) ? "Lorlefen" : title.Trim();
        var groups = pages.GroupBy(p => Media(p.PW, p.PH)).ToList();
        var ids = new List<string>();
        foreach (var g in groups)
        {
            string pdf = Path.Combine(Path.GetTempPath(), "lorlefen_in_" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                string err = Plot.Pdf(cs, g.ToList(), o, pdf);
                if (err != null) return err;
                var args = new List<string> { "-d", printer.Trim(), "-n", Math.Max(1, copies).ToString(IC),
                    "-t", groups.Count > 1 ? job + " (" + g.Key + ")" : job,
                    "-o", "media=" + g.Key, "-o", "print-scaling=" + (fit ? "fit" : "none"), pdf };
                int code = Run("lp", args, out string outp, out string errp);
                if (code != 0)
                    return "Máy in " + printer.Trim() + ": " + (errp.Trim().Length > 0 ? errp.Trim() : outp.Trim().Length > 0 ? outp.Trim() : "lp lỗi " + code);
                ids.Add(outp.Trim());
            }
            finally { try { File.Delete(pdf); } catch { } }
        }
        refs = "Đã gửi " + groups.Count + " việc in tới " + printer.Trim() + ": " + string.Join("; ", ids);
        return null;
    }
}
