/*
 * Places the title block of a drawing sheet in one of three forms chosen from the paper settings:
 * a column against the right edge, a band along the bottom, or the standard block. Coordinates are
 * sheet millimetres with a 10 mm margin at the right, bottom and top edges. The band starts 20 mm
 * from the left. Project names and sheet titles are split by WrapN into a bounded number of lines
 * before they reach the text calls. Each cell position is derived from the paper width and height.
 */
using System;
using System.Collections.Generic;
using ACadSharp.Objects;
using TorvoLia;
using static TorvoLia.SheetCmds;
namespace Dalmerix.Studio;

// Khung tên bản vẽ: dải dọc bên phải, dải ngang dưới đáy hoặc khung tên chuẩn.
public static class KtSheetTitle
{
    /// <summary>
    /// A positive TbR wins over a positive TbB when Strip is set. Otherwise the standard block is
    /// used, including when Strip is set but both sizes are zero or negative. Only that path
    /// receives nIndex.
    /// </summary>
    public static void Any(Dwg d, Paper p, string title, string no, string scale, Opt o, int nIndex)
    {
        if (p.Strip && p.TbR > 0) SheetCmds.TitleStrip(d, p, title, no, scale, o);
        else if (p.Strip && p.TbB > 0) Band(d, p, title, no, scale, o);
        else SheetCmds.TitleBlock(d, p, title, no, scale, o, nIndex);
    }
    // Khối cột bên phải khổ giấy.
    private static void Strip(Dwg d, Paper p, string title, string no, string scale, Opt o)
    {
        // The column runs from TbR mm left of the right margin to that margin. For example, W=420
        // and TbR=60 give x1=410, x0=350 and the value centre xM=380.
        double x1 = p.W - 10, x0 = x1 - p.TbR, y0 = 10, yTop = p.H - 10;
        double xL = x0 + 2, xM = (x0 + x1) / 2;
        d.L(x0, y0, x0, yTop, "KHUNG");
        // Characters per line are the inner width less 4 mm of padding, divided by 2.184. A 60 mm
        // column gives (60-4)/2.184 = 25.6, which truncates to 25.
        int nCh = (int)((x1 - x0 - 4) / 2.184);   // chữ cao 2.8 rộng ~2.18mm/ký tự
        void hr(double yy) => d.L(x0, yy, x1, yy, "BANG");
        // Upper cells stack downward from yTop. Each subtraction is the height of the cell just
        // labelled: 26, 28, 14, 12 and 12.
        double yy_ = yTop;
        d.T(xL, yy_ - 3.5, "ĐƠN VỊ THIẾT KẾ", 2, 'l', 'b', 0, "TEXT");
        yy_ -= 26; hr(yy_); d.T(xL, yy_ - 3.5, "CÔNG TRÌNH", 2, 'l', 'b', 0, "TEXT");
        // tên công trình tối đa 4 dòng, căn giữa ô.
        var pLines = WrapN(ProjectName(), nCh, 4);
        for (int i = 0; i < pLines.Count; i++)
            d.T(xM, yy_ - 8.5 - i * 4.4, pLines[i], 2.8, 'c', 'b', 0, "TEXT", true);
        yy_ -= 28; hr(yy_); d.T(xL, yy_ - 3.5, "CHỦ ĐẦU TƯ", 2, 'l', 'b', 0, "TEXT");
        d.T(xM, yy_ - 9.5, Fit(PS("sdCdt", ""), nCh), 2.8, 'c', 'b', 0, "TEXT", true);
        yy_ -= 14; hr(yy_); d.T(xL, yy_ - 3.5, "NGƯỜI VẼ", 2, 'l', 'b', 0, "TEXT");
        d.T(xM, yy_ - 9, Fit(o.Ve, nCh), 2.8, 'c', 'b', 0, "TEXT");
        yy_ -= 12; hr(yy_); d.T(xL, yy_ - 3.5, "KIỂM TRA", 2, 'l', 'b', 0, "TEXT");
        d.T(xM, yy_ - 9, Fit(o.Kt, nCh), 2.8, 'c', 'b', 0, "TEXT");
        yy_ -= 12; hr(yy_);
        // Các ô dưới neo từ đáy khung lên.
        double yBot = yy_, yy = y0;
        d.T(xL, yy + 13, "SỐ HIỆU", 2, 'l', 'b', 0, "TEXT");
        d.T(xM, yy + 3.5, no, 5, 'c', 'b', 0, "TEXT", true);
        yy += 17; hr(yy); d.T(xL, yy + 7, "NGÀY", 2, 'l', 'b', 0, "TEXT");
        d.T(x1 - 2, yy + 2.2, DateTime.Now.ToString("dd/MM/yyyy"), 2.6, 'r', 'b', 0, "TEXT");
        yy += 10.5; hr(yy); d.T(xL, yy + 7, "TỈ LỆ", 2, 'l', 'b', 0, "TEXT");
        d.T(x1 - 2, yy + 2.2, scale, 2.8, 'r', 'b', 0, "TEXT", true);
        yy += 10.5; hr(yy);
        var tl = WrapN(title, nCh, 7);          // tên bản vẽ tối đa 7 dòng
        // The title cell is at least 30 mm high and grows by 4.6 per line plus 9 for the label, so
        // 5 lines give 32. If that would come within 4 mm of yBot, it shrinks to the remaining
        // space. The 14 mm floor takes precedence over that gap.
        double cellH = Math.Max(30, 9 + tl.Count * 4.6);
        if (yy + cellH > yBot - 4) cellH = Math.Max(14, yBot - 4 - yy);   // không tràn lên ô trên
        d.T(xL, yy + cellH - 3.5, "TÊN BẢN VẼ", 2, 'l', 'b', 0, "TEXT");
        // This centres the text block vertically by putting half the free space
        // (cellH-9-lines*4.6) under the label. With cellH 30 and 2 lines, 11.8/2 = 5.9, so the
        // first baseline is at yy+30-9.5-5.9 = yy+14.6.
        double y2 = yy + cellH - 9.5 - (cellH - 9 - tl.Count * 4.6) / 2;   // khối chữ giữa ô
        for (int i = 0; i < tl.Count; i++)
            d.T(xM, y2 - i * 4.6, tl[i], 2.8, 'c', 'b', 0, "TEXT", true);
        yy += cellH; hr(yy);
    }
    // Bảng tên dạng dải ngang sát đáy khổ giấy, cao TbB.
    private static void Band(Dwg d, Paper p, string title, string no, string scale, Opt o)
    {
        // The band is TbB high above the 10 mm bottom margin. yh splits it into the upper and
        // lower rows used by the two-row cells.
        double x0 = 20, x1 = p.W - 10, y0 = 10, y1 = y0 + p.TbB, yh = (y0 + y1) / 2;
        d.L(x0, y1, x1, y1, "KHUNG");
        double w = x1 - x0;
        // Columns take 24%, 38%, 16% and 11% of the width, and the sheet number gets the remaining
        // 11%. With W=420, w=390, which gives xA=113.6, xB=261.8, xC=324.2, xD=367.1 and x1=410.
        double xA = x0 + w * 0.24, xB = xA + w * 0.38, xC = xB + w * 0.16, xD = xC + w * 0.11;
        foreach (var kx in new[] { xA, xB, xC, xD }) d.L(kx, y0, kx, y1, "BANG");
        // Only the columns between xB and xD are split at half height.
        d.L(xB, yh, xD, yh, "BANG");
        d.T(x0 + 2, y1 - 3.5, "CÔNG TRÌNH", 2, 'l', 'b', 0, "TEXT");
        // Each column uses its own glyph-width estimate: 2.2 here, and 2.3 for the larger 3.0
        // title text. Each column allows up to 3 lines.
        var pl = WrapN(ProjectName(), (int)((xA - x0 - 4) / 2.2), 3);
        for (int i = 0; i < pl.Count; i++)
            d.T((x0 + xA) / 2, y1 - 10 - i * 4.2, pl[i], 2.8, 'c', 'b', 0, "TEXT", true);
        d.T(xA + 2, y1 - 3.5, "TÊN BẢN VẼ", 2, 'l', 'b', 0, "TEXT");
        var tl = WrapN(title, (int)((xB - xA - 4) / 2.3), 3);
        for (int i = 0; i < tl.Count; i++)
            d.T((xA + xB) / 2, y1 - 10.5 - i * 4.6, tl[i], 3.0, 'c', 'b', 0, "TEXT", true);
        d.T(xB + 2, y1 - 3.5, "NGƯỜI VẼ", 2, 'l', 'b', 0, "TEXT");
        // Names are limited to 16 characters here, regardless of column width.
        d.T((xB + xC) / 2, yh + 2, Fit(o.Ve, 16), 2.6, 'c', 'b', 0, "TEXT");
        d.T(xB + 2, yh - 3.5, "KIỂM TRA", 2, 'l', 'b', 0, "TEXT");
        d.T((xB + xC) / 2, y0 + 2.5, Fit(o.Kt, 16), 2.6, 'c', 'b', 0, "TEXT");
        d.T(xC + 2, y1 - 3.5, "TỈ LỆ", 2, 'l', 'b', 0, "TEXT");
        d.T((xC + xD) / 2, yh + 2, scale, 2.8, 'c', 'b', 0, "TEXT", true);
        d.T(xC + 2, yh - 3.5, "NGÀY", 2, 'l', 'b', 0, "TEXT");
        d.T((xC + xD) / 2, y0 + 2.5, DateTime.Now.ToString("dd/MM/yyyy"), 2.4, 'c', 'b', 0, "TEXT");
        d.T(xD + 2, y1 - 3.5, "SỐ HIỆU", 2, 'l', 'b', 0, "TEXT");
        d.T((xD + x1) / 2, yh - 3.5, no, 5, 'c', 'b', 0, "TEXT", true);
    }
    /// <param name="n">ký tự tối đa / dòng</param> <param name="maxLines">số dòng tối đa</param>
    private static List<string> WrapN(string s, int n, int maxLines)
    {
        // This is a greedy wrapper. Each pass breaks at the last space, semicolon or comma at or
        // before index n, and the leading separators of the next piece are trimmed.
        var lines = new List<string>();
        s = (s ?? "").Trim();
        // The floor of 4 keeps n/3 at least 1.
        if (n < 4) n = 4;
        while (s.Length > 0 && lines.Count < maxLines)
        {
            // On the last allowed line, the whole remainder goes to Fit instead of being split
            // further.
            if (s.Length <= n || lines.Count == maxLines - 1) { lines.Add(Fit(s, n)); break; }
            // The search runs backward from index n. With n=25, a space at index 20 gives cut=20.
            // It gives -1 when no separator is found.
            int cut = s.LastIndexOfAny(new[] { ' ', ';', ',' }, n);
            // A break in the first third would leave a very short line, so the text is cut hard at
            // n instead. With n=25, any break before index 8, or none at all, gives cut=25.
            if (cut < n / 3) cut = n;
            // A comma at the cut stays on the current line. A space or semicolon is left to be
            // trimmed from the next piece.
            int head = cut < s.Length && s[cut] == ',' ? cut + 1 : cut;
            lines.Add(s[..head].TrimEnd(' ', ';'));
            s = s[head..].Trim(' ', ';', ',');
        }
        // Empty or blank input still yields one empty line, so the line count used by callers is
        // at least 1.
        if (lines.Count == 0) lines.Add("");
        return lines;
    }
}
