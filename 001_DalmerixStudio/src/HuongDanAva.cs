/*
 * Builds the generated manual page from a hand-written HTML source. The command-table marker is
 * replaced by rows from the embedded UiCmds.tsv, arranged in UiLayout.MenuDef order, and the
 * version and date markers are blanked. The image folder is copied next to the output. The code
 * then checks that every command token in the source can be typed and that every referenced image
 * exists. With check on, the output is compared with the committed HuongDan.html beside the
 * source. Every problem becomes a log line and raises the error count, and Run returns 0 only when
 * there are none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalmerix.Studio;

/// <summary>HuongDanAva.html — trang kỹ thuật song ngữ Việt/English của Đồ tool, chạy bằng Đồ tool. Phụ lục lệnh
/// sinh từ Studio/HuongDan/HuongDan.src.html: ngôn bản gõ/cờ/ảnh GIỮ tay, còn dòng lệnh và biểu tượng kéo từ
/// <c>Studio/Ui/UiCmds.tsv</c> + <c>UiLayout.MenuDef</c> của CHÍNH bản Đồ tool đang chạy — một nguồn sự thật.</summary>
internal static class HuongDanAva
{
    /// <summary>
    /// Holds one table row. Only columns 0, 1, 3, 4 and 5 are kept.
    /// </summary>
    private sealed class Cmd { public string? Id, Label, Typed, Icon, Tip; }

    private static Dictionary<string, Cmd> LoadCmds()
    {
        var d = new Dictionary<string, Cmd>(StringComparer.Ordinal);
        // If the resource is absent, the StreamReader constructor throws, and Run's catch records
        // that as an error.
        using var s = typeof(MainWindow).Assembly.GetManifestResourceStream("Dalmerix.Studio.UiCmds.tsv")!;
        using var sr = new StreamReader(s, Encoding.UTF8);
        string? ln;
        while ((ln = sr.ReadLine()) != null)
        {
            // Blank lines and lines starting with '#' are comments in the table.
            if (ln.Length == 0 || ln[0] == '#') continue;
            var f = ln.Split('\t');
            // A row needs at least seven tab-separated fields. A repeated id overwrites the
            // earlier row.
            if (f.Length >= 7) d[f[0]] = new Cmd { Id = f[0], Label = f[1], Typed = f[3], Icon = f[4], Tip = f[5] };
        }
        return d;
    }

    /// <summary>
    /// Uses the same prefix rules as IconArt.Get but emits inline SVG with fixed colours. An
    /// unknown or null key returns an empty string, which leaves the icon cell blank.
    /// </summary>
    private static string IconSvg(string? key)
    {
        if (key is null || !Icons.Defs.TryGetValue(key, out var p)) return "";
        var b = new StringBuilder("<svg class=\"ic\" viewBox=\"0 0 24 24\" fill=\"none\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\">");
        foreach (var raw in p.Split('|'))
        {
            var s = raw; bool fill = false, acc = false, dash = false;
            // At most one prefix is stripped from each path. AF: sets both fill and accent.
            if (s.StartsWith("AF:")) { fill = acc = true; s = s[3..]; }
            else if (s.StartsWith("F:")) { fill = true; s = s[2..]; }
            else if (s.StartsWith("A:")) { acc = true; s = s[2..]; }
            else if (s.StartsWith("D:")) { dash = true; s = s[2..]; }
            var col = acc ? "#c47f1c" : "#3b4651";
            b.Append("<path d=\"").Append(System.Net.WebUtility.HtmlEncode(s)).Append("\" stroke=\"").Append(col).Append('"');
            if (fill) b.Append(" fill=\"").Append(col).Append('"');
            if (dash) b.Append(" stroke-dasharray=\"1.6 1.6\"");
            b.Append("/>");
        }
        return b.Append("</svg>").ToString();
    }

    /// <summary>
    /// Builds a lowercase search key without diacritics. FormD splits accented letters into a base
    /// letter plus combining marks, and the marks are dropped. đ and Đ do not decompose, so they
    /// are mapped by hand, for example "Đường" becomes "duong".
    /// </summary>
    private static string NoMarks(string? s)
    {
        var n = (s ?? "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var ch in n)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch == 'đ' ? 'd' : ch == 'Đ' ? 'D' : ch);
        return sb.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Walks the menu groups in order. Element 0 is the group title and the rest are command ids or
    /// subheadings. count returns the number of command rows emitted, and a command listed in two
    /// groups is counted twice.
    /// </summary>
    private static string CommandReferenceHtml(Dictionary<string, Cmd> cmds, out int count)
    {
        var sb = new StringBuilder();
        count = 0;
        // Một lệnh có thể nằm ở nhiều nhóm menu: chỉ lần đầu mang `id`, các lần sau bỏ trống để trang không có id trùng.
        var done = new HashSet<string>(StringComparer.Ordinal);
        foreach (var g in UiLayout.MenuDef)
        {
            // Underscores are removed from the title, so "_Ve" becomes "Ve".
            var grp = g[0].Replace("_", "");
            var row = new StringBuilder(); int n = 0;
            foreach (var m in g.Skip(1))
            {
                // A '#' entry becomes a subheading row spanning all four columns.
                if (m.StartsWith("#")) { row.Append("<tr><td colspan=\"4\" class=\"cmdsub\">").Append(System.Net.WebUtility.HtmlEncode(m[1..])).Append("</td></tr>"); continue; }
                // Menu ids that have no row in the table are skipped without any log line.
                if (!cmds.TryGetValue(m, out var c)) continue;
                var ty = c.Typed ?? ""; var lab = c.Label ?? ""; var tip = c.Tip ?? "";
                row.Append("<tr");
                if (done.Add(c.Id!)) row.Append(" id=\"lenh-").Append(System.Net.WebUtility.HtmlEncode(c.Id)).Append('"');
                // data-k carries the search key built from the typed text, label, tip and id.
                row.Append(" data-k=\"").Append(System.Net.WebUtility.HtmlEncode(NoMarks(ty + " " + lab + " " + tip + " " + c.Id)))
                   .Append("\"><td>").Append(IconSvg(c.Icon)).Append("</td><td>").Append(System.Net.WebUtility.HtmlEncode(ty))
                   .Append("</td><td>").Append(System.Net.WebUtility.HtmlEncode(lab)).Append("</td><td>").Append(System.Net.WebUtility.HtmlEncode(tip)).Append("</td></tr>");
                n++;
            }
            // A group whose entries produced no command rows is omitted, even if it had
            // subheadings.
            if (n == 0) continue;
            count += n;
            sb.Append("<div class=\"cmdgrp\"><h3>").Append(System.Net.WebUtility.HtmlEncode(grp)).Append("</h3><table class=\"cmd\"><tr>")
              .Append("<th></th><th>Gõ</th><th>Lệnh</th><th>Dùng để</th></tr>").Append(row).Append("</table></div>\n");
        }
        return sb.ToString();
    }

    /// <summary>Mã gõ được bộ soạn (EditController), ScriptCmds, lệnh cửa sổ chính hoặc bảng lệnh (mã/chữ gõ) nhận.</summary>
    private static bool KnownTyped(string t, Dictionary<string, Cmd> cmds)
        => EditController.Alias(t) != null
        || ScriptCmds.Alias(t) != null || Dalmerix.Studio.MainWindow.RunWinCmdKnown(t)
        || cmds.Values.Any(u => string.Equals(u.Id, t, StringComparison.OrdinalIgnoreCase)
                             || (u.Typed ?? "").Split(new[] { ' ', ',', '/' }, StringSplitOptions.RemoveEmptyEntries).Any(a => string.Equals(a, t, StringComparison.OrdinalIgnoreCase)));

    public static int Run(string src, string outDir, bool check, StringBuilder log)
    {
        int bad = 0;
        try
        {
            Directory.CreateDirectory(outDir);
            var cmds = LoadCmds();
            var html = File.ReadAllText(src, Encoding.UTF8);
            // srcHtml keeps the hand-written text, so the checks below scan the source and not the
            // inserted table.
            var srcHtml = html;
            var refTable = CommandReferenceHtml(cmds, out int n);
            html = html.Replace("<!--BANG_LENH-->", refTable)
                       // chỗ đánh dấu phiên bản và ngày để trống.
                       .Replace("<!--PHIENBAN-->", "").Replace("<!--NGAY-->", "");
            log.AppendLine("lệnh trong phụ lục: " + n + " (bảng lệnh Ui\\UiCmds.tsv: " + cmds.Count + " mã)");

            // Chép thư mục ảnh cạnh tệp nguồn sang thư mục đầu ra để trang sinh ra đủ ảnh.
            var fromDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(src))!, "anh");
            if (Directory.Exists(fromDir))
            {
                Directory.CreateDirectory(Path.Combine(outDir, "anh"));
                foreach (var f in Directory.GetFiles(fromDir))
                {
                    var to = Path.Combine(outDir, "anh", Path.GetFileName(f));
                    // When the output folder is the source folder, each file would be copied onto
                    // itself, so it is skipped.
                    if (!string.Equals(Path.GetFullPath(f), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase))
                        File.Copy(f, to, true);
                }
            }

            // Mã trong <code> phải gõ được; bỏ qua các chữ tuỳ chọn/chế độ chọn và bắt điểm.
            var unknown = new List<string>();
            // Captures code tokens of 1–14 characters made of uppercase letters, digits, '?' and
            // '-'. Tokens starting with '?' and tokens already listed are skipped.
            foreach (Match m in Regex.Matches(srcHtml, "<code>([A-Z0-9?-]{1,14})</code>"))
            {
                var t = m.Groups[1].Value;
                if (t.StartsWith("?") || unknown.Contains(t) || KnownTyped(t, cmds)) continue;
                unknown.Add(t);
            }
            // Selection-mode words and object-snap keywords are allowed only after scanning, by
            // removing them from the unknown list.
            foreach (var ok in new[] { "W", "C", "F", "WP", "CP", "ALL", "L", "P", "R", "A", "U", "END", "MID", "CEN", "INT", "PER", "TAN", "NEA", "T" }) unknown.Remove(ok);
            unknown.Remove("-TEXT");
            foreach (var u2 in unknown) { log.AppendLine("LOI  lệnh trong hướng dẫn không gõ được: " + u2); bad++; }

            // Image paths are resolved against the source folder, not the output folder.
            foreach (Match m in Regex.Matches(srcHtml, "src=\"(anh/[^\"]+)\""))
                if (!File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(src))!, m.Groups[1].Value)))
                { log.AppendLine("LOI  thiếu ảnh " + m.Groups[1].Value); bad++; }

            var dst = Path.Combine(outDir, "HuongDan.html");
            // So với bản HuongDan.html đã commit cạnh tệp nguồn.
            var committed = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(src))!, "HuongDan.html");
            // The committed file is read before writing, because dst is the same file when outDir
            // is the source folder.
            var committedText = check && File.Exists(committed) ? File.ReadAllText(committed, Encoding.UTF8) : null;
            File.WriteAllText(dst, html, new UTF8Encoding(false));
            if (check)
            {
                // A missing committed file also counts as stale.
                if (committedText == null || committedText != html)
                { log.AppendLine("LOI  Studio\\HuongDan\\HuongDan.html cũ — chạy lại --huongdan Studio\\HuongDan\\HuongDan.src.html Studio\\HuongDan"); bad++; }
                else log.AppendLine("  HuongDan.html đã commit trùng bản sinh");
            }
            // The size is whole kilobytes by integer division, so 1500 bytes shows as 1 KB.
            log.AppendLine("  ra: " + dst + " (" + new FileInfo(dst).Length / 1024 + " KB)");
        }
        catch (Exception ex) { log.AppendLine("LOI  " + ex); bad++; }
        log.AppendLine("huongdan: " + (bad == 0 ? "DAT" : bad + " LOI"));
        // The exit code is 0 only when no error was counted.
        return bad == 0 ? 0 : 1;
    }
}
