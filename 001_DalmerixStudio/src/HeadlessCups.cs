using System.Text;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>
/// <c>dotnet run -- ALL cup &lt;dir&gt; [bản.dwg]</c> — kiểm in qua CUPS (ngoài Windows): dựng một thư mục CUPS
/// giả (lpstat / lp giả bằng script), trỏ <see cref="PlotCups"/> vào đó qua <c>LORLEFEN_CUPS_BIN</c>, rồi kiểm:
/// máy in &amp; máy in mặc định lấy từ lpstat; khổ bản vẽ → khổ giấy CUPS (A3 / A4 đứng / A2 / A0 / tên CUPS
/// cho khổ lạ); gọi <c>lp</c> đúng cờ (scaling theo Ép vừa / 1:1, số bản, tên việc, máy in); mỗi khổ giấy
/// một việc in, PDF in ra đúng số trang; lỗi ngắn của lp hiện nguyên; chưa chọn máy in / không có trang → báo rõ.
/// </summary>
public static class HeadlessCups
{
    /// <summary>Trả 0 khi mọi mục đạt, 1 khi có mục sai. Lỗi ngoại lệ cũng là sai.</summary>
    public static int Run(string dir, string? dwg, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        int bad = 0;
        Action<bool, string> T = (ok, msg) =>
        {
            log.AppendLine((ok ? "  ĐẠT  " : "  SAI   ") + msg);
            if (!ok) bad++;
        };
        // GDI handles printing on Windows, so this check passes there without faking CUPS.
        if (OperatingSystem.IsWindows())
        {
            // Windows in qua GDI — bài CUPS chỉ chạy ngoài Windows.
            T(true, "Windows: in qua GDI (PlotGdi) — bỏ qua bài CUPS");
            return 0;
        }
        string bin = Path.Combine(dir, "cupsbin"), log2 = Path.Combine(dir, "lp_log.txt");
        Directory.CreateDirectory(bin);
        // Stale logs and PDFs from an earlier run would shift the job numbering and the page
        // counts.
        if (File.Exists(log2)) File.Delete(log2);
        foreach (string f in Directory.GetFiles(dir, "nhan_*.pdf")) File.Delete(f);
        void Script(string name, string body)
        {
            string p = Path.Combine(bin, name);
            File.WriteAllText(p, "#!/bin/sh\n" + body.Replace("\r", ""));
            // 755 để gọi được — WriteAllText không dựng mode thực thi.
            File.SetUnixFileMode(p, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                                   | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
        // lpstat giả: -e → máy in; -d → mặc định.
        Script("lpstat",
            "case \"$1\" in\n" +
            " -e) printf 'May_A3_Ricoh\\nHP_LaserJet_A4\\n' ;;\n" +
            " -d) echo \"system default destination: HP_LaserJet_A4\" ;;\n" +
            "esac\nexit 0\n");
        // lp giả: ghi đủ cờ (mỗi --- là một yêu cầu), chép PDF vào thư mục để đếm trang,
        // trả "request id" hoặc lỗi ngắn khi có file cờ lp_fail trong thư mục.
        Script("lp",
            $"LOG='{log2}'\nDIR='{dir}'\n" +
            "if [ -f \"$DIR/lp_fail\" ]; then echo 'lp: The printer or class does not exist.' >&2; exit 1; fi\n" +
            "n=$(grep -c '^---' \"$LOG\" 2>/dev/null || echo 0)\nlast=''\n" +
            "for a in \"$@\"; do printf '%s\\n' \"$a\" >> \"$LOG\"; last=\"$a\"; done\n" +
            "echo '---' >> \"$LOG\"\ncp \"$last\" \"$DIR/nhan_$n.pdf\"\n" +
            "echo \"request id is HP_LaserJet_A4-$((n+7)) (1 file(s))\"\nexit 0\n");
        // The previous value is kept so the finally block can restore it even when a check throws.
        string? oldBin = Environment.GetEnvironmentVariable("LORLEFEN_CUPS_BIN");
        try
        {
            Environment.SetEnvironmentVariable("LORLEFEN_CUPS_BIN", bin);
            var names = PlotCups.Printers(out string def);
            T(PlotCups.Available && names.Count == 2 && names[0] == "May_A3_Ricoh" && def == "HP_LaserJet_A4",
              $"lpstat: {names.Count} máy in ({string.Join(", ", names)}), mặc định {def}");
            T(PlotCups.Media(420, 297) == "A3" && PlotCups.Media(210, 297) == "A4" && PlotCups.Media(594, 420) == "A2"
              && PlotCups.Media(1189, 841) == "A0" && PlotCups.Media(500, 300) == "Custom.300x500mm",
              "khổ CUPS: A3 / A4 đứng / A2 / A0 / 500×300 → " + PlotCups.Media(500, 300));
            // Ba trang lấy từ khung bản vẽ: A3 ngang, A4 ngang, A3 ngang.
            CadScene sc = CadScene.From(DalmerixCad.Open(dwg!), "cups");
            // Bounding box over all drawable items, skipping snap-only ones; it is seeded with
            // ±1e300 so the first item always sets every edge.
            double[] bb = sc.Scene.Items.Where(p => !p.SnapOnly).Aggregate(new[] { 1e300, 1e300, -1e300, -1e300 },
                (b, p) => new[] { Math.Min(b[0], p.Bx0), Math.Min(b[1], p.By0), Math.Max(b[2], p.Bx1), Math.Max(b[3], p.By1) });
            // hw and hh are a quarter of the width and height, so each page window covers one
            // quarter-by-quarter patch of the drawing.
            double mx = (bb[0] + bb[2]) / 2, my = (bb[1] + bb[3]) / 2, hw = (bb[2] - bb[0]) / 4, hh = (bb[3] - bb[1]) / 4;
            var three = new List<PlotPage>
            {
                new PlotPage { Name = "1", X0 = bb[0], Y0 = bb[1], X1 = bb[0] + hw, Y1 = bb[1] + hh, PW = 420, PH = 297 },
                new PlotPage { Name = "2", X0 = mx, Y0 = my, X1 = mx + hw, Y1 = my + hh, PW = 297, PH = 210 },
                new PlotPage { Name = "3", X0 = mx - hw, Y0 = my - hh, X1 = mx, Y1 = my, PW = 420, PH = 297 }
            };
            string? e0 = PlotCups.Print(sc, three, new PlotOpts(), "May_A3_Ricoh", 2, true, "NhaPho in thu", out string ref2);
            // Each lp call appends its arguments one per line and then a "---" line, so splitting
            // on "---\n" gives one argument list per print job.
            var jobs = File.Exists(log2) ? File.ReadAllText(log2).Split(["---\n"], StringSplitOptions.RemoveEmptyEntries)
                .Select(r => r.Split('\n', StringSplitOptions.None).Where(x => x.Length > 0).ToList()).ToList() : new List<List<string>>();
            // Đọc PDF in ra: đếm /Type /Page (không tính /Pages).
            Func<string, int> Pages = f => File.Exists(f) ? System.Text.RegularExpressions.Regex.Matches(
                File.ReadAllText(f, System.Text.Encoding.Latin1), @"/Type\s*/Page[^s]").Count : -1;
            // Three pages of two sizes must give exactly two jobs, one per paper size, with the A3
            // pages grouped first; the job title gets the size appended in parentheses.
            bool jobsOk = jobs.Count == 2
              && jobs[0].Contains("media=A3") && jobs[1].Contains("media=A4")
              && jobs.All(r => r.Contains("-d") && r[r.IndexOf("-d") + 1] == "May_A3_Ricoh"
                               && r[r.IndexOf("-n") + 1] == "2" && r.Contains("print-scaling=fit"))
              && jobs[0][jobs[0].IndexOf("-t") + 1] == "NhaPho in thu (A3)";
            // The fake lp copies the last argument to nhan_<n>.pdf, where n is the number of jobs
            // already logged, so nhan_0 is the A3 job and nhan_1 the A4 job.
            int pagesA3 = Pages(Path.Combine(dir, "nhan_0.pdf")), pagesA4 = Pages(Path.Combine(dir, "nhan_1.pdf"));
            // The fake lp reports ids n+7, so the two jobs must come back as HP_LaserJet_A4-7 and
            // -8; the A3 PDF holds pages 1 and 3, the A4 PDF page 2.
            T(e0 == null && jobsOk && pagesA3 == 2 && pagesA4 == 1
              && ref2.Contains("HP_LaserJet_A4-7") && ref2.Contains("HP_LaserJet_A4-8"),
              $"in 3 trang (A3, A4, A3) × 2 bản, vừa vùng in → {jobs.Count} việc in (media " +
              string.Join(" / ", jobs.Select(r => r.FirstOrDefault(x => x.StartsWith("media=")))) +
              $"), PDF A3 {pagesA3} trang, A4 {pagesA4} trang — {e0 ?? ref2}");
            // Clearing the log restarts the job counter at zero and leaves only the next call's
            // arguments, so it can be read as a flat list of lines.
            File.Delete(log2);
            // 1:1 và tên việc TRỐNG → mặc định (scaling=none, "Lorlefen", 1 bản), in một trang.
            string? e1 = PlotCups.Print(sc, three.Take(1).ToList(), new PlotOpts(), "HP_LaserJet_A4", 1, false, "", out string ref1);
            var j1 = File.Exists(log2) ? File.ReadAllLines(log2).ToList() : new List<string>();
            T(e1 == null && j1.Contains("print-scaling=none") && j1[j1.IndexOf("-t") + 1] == "Lorlefen" && j1[j1.IndexOf("-n") + 1] == "1",
              $"1:1, tên việc trống → \"Lorlefen\", 1 bản — {e1 ?? ref1}");
            // lp lỗi ngắn → thông báo nguyên.
            File.WriteAllText(Path.Combine(dir, "lp_fail"), "1");
            // While the lp_fail flag file exists the fake lp writes a short error to stderr and
            // exits 1; the message must reach the caller unchanged along with the printer name.
            string? ef = PlotCups.Print(sc, three.Take(1).ToList(), new PlotOpts(), "May_A3_Ricoh", 1, true, "x", out string ref3);
            // The flag is removed straight away so the later checks are not affected by the
            // failure path.
            File.Delete(Path.Combine(dir, "lp_fail"));
            T(ef != null && ef.Contains("does not exist") && ef.Contains("May_A3_Ricoh"),
              $"lp báo lỗi → thông báo: {ef}");
            // Chưa chọn máy in / không có trang.
            T(PlotCups.Print(sc, three, new PlotOpts(), " ", 1, true, "x", out _) == "Chưa chọn máy in"
              && PlotCups.Print(sc, new List<PlotPage>(), new PlotOpts(), "a", 1, true, "x", out _) == "Không có trang nào để in",
              "chưa chọn máy in / không có trang → báo, không gọi lp");
        }
        catch (Exception ex) { T(false, "ngoại lệ: " + ex); }
        finally { Environment.SetEnvironmentVariable("LORLEFEN_CUPS_BIN", oldBin); }
        log.AppendLine("cupstest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        return bad == 0 ? 0 : 1;
    }
}
