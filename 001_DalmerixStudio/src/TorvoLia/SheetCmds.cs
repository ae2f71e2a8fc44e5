using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables.Collections;
using CSMath;
using Dalmerix;

namespace TorvoLia;

/// <summary>Dựng khung tên, dải thông tin và bảng mục lục cho bộ bản vẽ trong bản DWG.</summary>
public class SheetCmds
{
    public const string SetApp = "VNM_TRANGM";

    public class Opt
    {
        public bool Model, Arch, Dn;
        /// <summary>
        /// Keys are stored per discipline: electrical/plumbing, architecture or structure, with
        /// electrical/plumbing taking precedence.
        /// </summary>
        public string K(string k) => (Dn ? "dtdn" : Arch ? "dtkt" : "dtr") + k;   // tiền tố khóa lưu bản vẽ
        public string KindTo => Dn ? "TOD" : Arch ? "TOA" : "TO";
        public string KindHinh => Dn ? "HINHD" : Arch ? "HINHA" : "HINH";
        public string Cmd => Dn ? "DTRDN" : Arch ? "DTRKT" : "DTR";
        public string IndexTitle => IndexHead ?? (Dn ? "DANH MỤC BẢN VẼ ĐIỆN NƯỚC"
                                                  : Arch ? "DANH MỤC BẢN VẼ KIẾN TRÚC" : "DANH MỤC BẢN VẼ KẾT CẤU");
        public string IndexHead;
        public string DefPrefix => Dn ? "DN-" : Arch ? "KT-" : "KC-";
        public string Paper = "A3", Prefix = "KC-", Ve = "", Kt = "";
        public int Start = 1;
        public bool Plans = true, Details = true, Tables = true, Index = true, Replace = true;
        public bool Dense = true, Strip = true, Cover = true, Legend = true;
    }

    internal static Opt Load(Project prj, bool arch, bool dn = false)
    {
        // Electrical/plumbing implies Arch as well, but every Dn-dependent property tests Dn
        // first.
        var o = new Opt { Arch = arch || dn, Dn = dn };
        o.Prefix = o.DefPrefix;
        string v;
        // Empty paper and prefix values keep the defaults, while the drafter and checker names
        // accept an empty value.
        if (prj.S.TryGetValue(o.K("Paper"), out v) && v != "") o.Paper = v;
        if (prj.S.TryGetValue(o.K("Prefix"), out v) && v != "") o.Prefix = v;
        if (prj.S.TryGetValue(o.K("Ve"), out v)) o.Ve = v;
        if (prj.S.TryGetValue(o.K("Kt"), out v)) o.Kt = v;
        if (prj.S.TryGetValue(o.K("Model"), out v)) o.Model = v == "1";
        // Flags default on and are turned off only by an explicit "0"; Model is the reverse, on
        // only for "1".
        if (prj.S.TryGetValue(o.K("Dense"), out v)) o.Dense = v != "0";
        if (prj.S.TryGetValue(o.K("Strip"), out v)) o.Strip = v != "0";
        if (prj.S.TryGetValue(o.K("Cover"), out v)) o.Cover = v != "0";
        if (prj.S.TryGetValue(o.K("Legend"), out v)) o.Legend = v != "0";
        if (prj.S.TryGetValue(o.K("Plans"), out v)) o.Plans = v != "0";
        if (prj.S.TryGetValue(o.K("Details"), out v)) o.Details = v != "0";
        if (prj.S.TryGetValue(o.K("Tables"), out v)) o.Tables = v != "0";
        if (prj.S.TryGetValue(o.K("Index"), out v)) o.Index = v != "0";
        return o;
    }
    // --- mẫu A3 chuẩn: dải thông tin ---------------------------------------------------
    /// <summary>Khổ vẽ khi bật "Mẫu công ty": cùng kích thước nhưng dải thông tin cỡ A3 chuẩn.</summary>
    internal static Paper DesignPaper(Opt o)
    {
        var p = Paper.Of(o.Paper);
        return new Paper { Name = p.Name, W = p.W, H = p.H, Media = p.Media,
            TbR = o.Strip ? StripW(p) : 0, Strip = o.Strip };
    }

    /// <summary>Thang vẽ chung của tờ: thang xuất hiện nhiều nhất trong các view nhúng
    /// (bằng nhau thì lấy thang lớn hơn); tờ trống → 0.</summary>
    internal static double SheetScale(Sheet s)
    {
        if (s == null || s.Boxes.Count == 0) return 0;
        // Ties on count go to the larger scale value.
        return s.Boxes.GroupBy(b => b.Scale).OrderByDescending(gq => gq.Count())
            .ThenByDescending(gq => gq.Key).First().Key;
    }

    internal static double StripW(Paper p) => p.Name == "A1" ? 60 : p.Name == "A2" ? 50 : 40;

    /// <summary>Khung tên. Có dải bên phải → dải thông tin; không → khung cũ 180×50 ở góc dưới phải.</summary>
    internal static void TitleBlock(Dwg d, Paper p, string title, string no, string scale, Opt o, int nIndex)
    {
        // A right strip takes over entirely; the 180×50 block below is only for formats without
        // one.
        if (p.TbR > 0 && p.Strip) { TitleStrip(d, p, title, no, scale, o); return; }
        double x1 = p.W - 10, x0 = x1 - 180, y0 = 10, y1 = y0 + 50;
        d.P(Dwg.Rect(x0, y0, x1, y1), true, "KHUNG");
        // Rows from top are 12, 16 and 11 high, leaving 11 for the bottom row in the 50-high
        // block.
        double v1 = y1 - 12, v2 = v1 - 16, v3 = v2 - 11; // hàng 12 + 16 + 11, còn lại hàng dưới
        d.L(x0, v1, x1, v1, "BANG"); d.L(x0, v2, x1, v2, "BANG"); d.L(x0, v3, x1, v3, "BANG");
        double split = x0 + 32;
        d.L(split, y0, split, y1, "BANG"); // cột nhãn | nội dung
        d.T(x0 + 2, v1 + 4.5, "CÔNG TRÌNH", 2.2, 'l', 'b', 0, "TEXT", false);
        d.T(split + 2, v1 + 4, Fit(ProjectName(), 50), 3.5, 'l', 'b', 0, "TEXT", true);
        d.T(x0 + 2, v2 + 6.5, "TÊN BẢN VẼ", 2.2, 'l', 'b', 0, "TEXT", false);
        var tl = Wrap(title, 52);
        if (tl.Count == 1) d.T(split + 2, v2 + 6, tl[0], 3.2, 'l', 'b', 0, "TEXT", true);
        else { d.T(split + 2, v2 + 9, tl[0], 3, 'l', 'b', 0, "TEXT", true); d.T(split + 2, v2 + 3, tl[1], 3, 'l', 'b', 0, "TEXT", true); }
        // Hàng nhỏ: Người vẽ | Kiểm tra; hàng dưới: Tỉ lệ | Ngày | Số hiệu
        double sp2 = split + 74; d.L(sp2, v3, sp2, v2, "BANG");
        d.L(sp2 + 30, v3, sp2 + 30, v2, "BANG");
        d.T(x0 + 2, v3 + 4.0, "NGƯỜI VẼ", 2.2, 'l', 'b', 0, "TEXT", false);
        d.T(split + 2, v3 + 3.5, o.Ve, 3.0, 'l', 'b', 0, "TEXT", false);
        d.T(sp2 + 2, v3 + 4.0, "KIỂM TRA", 2.2, 'l', 'b', 0, "TEXT", false);
        d.T(sp2 + 32, v3 + 3.5, o.Kt, 3.0, 'l', 'b', 0, "TEXT", false);
        double sv = split + 30, sd = sv + 18, sno = sd + 34, sEnd = sno + 22;
        foreach (double xx in new[] { sv, sd, sno, sEnd }) d.L(xx, y0, xx, v3, "BANG");
        d.T(x0 + 2, y0 + 4.0, "TỈ LỆ", 2.2, 'l', 'b', 0, "TEXT", false);
        d.T(split + 2, y0 + 3.5, scale, 3.0, 'l', 'b', 0, "TEXT", false);
        d.T(sv + 2, y0 + 4.0, "NGÀY", 2.2, 'l', 'b', 0, "TEXT", false);
        d.T(sd + 2, y0 + 3.5, DateTime.Now.ToString("dd/MM/yyyy"), 3.0, 'l', 'b', 0, "TEXT", false);
        d.T(sno + 2, y0 + 4.0, "SỐ HIỆU", 2.2, 'l', 'b', 0, "TEXT", false);
        d.T(sEnd + 2, y0 + 3.0, no, 4, 'l', 'b', 0, "TEXT", true);
    }
    /// <summary>Đọc một khóa của dự án hiện hành; trống, không có hoặc lỗi → giá trị mặc định.</summary>
    internal static string PS(string k, string def)
    {
        // Any exception from the project lookup also falls back to the default.
        try { return Ctx.Prj != null && Ctx.Prj.S.TryGetValue(k, out var v) && !string.IsNullOrEmpty(v) ? v : def; }
        catch { return def; }
    }

    /// <summary>Tên dự án nguồn chung: bìa trên cùng một trường — sửa một chỗ là mọi tờ theo.</summary>
    internal static string ProjectName() => PS("sdDuAn", Ctx.GS("name"));

    /// <summary>Dải thông tin bên phải (rộng 60 A1 / 50 A2 / 40 A3): các hàng theo bước lưới bằng
    /// 1/277 chiều cao vùng khung; cỡ chữ theo bước lưới, giới hạn theo bề rộng dải.</summary>
    internal static void TitleStrip(Dwg d, Paper p, string title, string no, string scale, Opt o)
    {
        double x1 = p.W - 10, x0 = x1 - p.TbR, ys = 10, yt = p.H - 10, bw = p.TbR;
        // The 277 divisor makes the row heights below add up to the strip height:
        // 7+22+34+30+24+7×14.5+12 = 230.5 steps, and the title cell stretches down to 12 steps
        // above the bottom. E.g. an A3 sheet 297 high gives (287-10)/277 = 1.0 mm per step.
        double hs = (yt - ys) / 277.0;                                  // bước lưới = 1/277 chiều cao
        // Text factor is the grid step, clamped below at 0.7 and above at strip width / 40, so a
        // 40-wide A3 strip caps it at 1.0 and a 60-wide A1 strip at 1.5.
        double tf = Math.Min(Math.Max(0.7, hs), bw / 40.0);
        double midx = (x0 + x1) / 2;
        d.L(x0, ys, x0, yt, "KHUNG");
        double yy = yt;
        Func<double, double> row = h =>
        {
            // Each call moves the running cursor yy down by h grid steps and draws the separator,
            // so rows must be drawn top to bottom in this order.
            yy -= h * hs;
            d.L(x0, yy, x1, yy, "BANG");
            return yy;
        };
        Action<double, string> cap = (y, s) => d.T(x0 + 1.2, y - 1.2 - 1.5 * tf, "%%u" + s, 1.5 * tf, 'l', 'b', 0, "TEXT", false);
        Func<string, int, List<string>> wrap = (s, n) => Wrap(s, n);
        // Characters per line estimated as usable width over 1.364 × text factor, never fewer than
        // 10; e.g. A3 strip 40 wide with tf 1.0 gives (40-3)/1.364 ≈ 27.
        int nc = (int)Math.Max(10, (bw - 3) / (1.364 * tf));            // số ký tự vừa một dòng
        double hRev = yy; row(7);                                       // ngày hoàn thành
        d.T(x0 + 1.2, (yy + hRev) / 2, "NGÀY HOÀN THÀNH", 1.5 * tf, 'l', 'm', 0, "TEXT", false);
        d.T(x1 - 1.2, (yy + hRev) / 2, PS("tkNgay", DateTime.Now.ToString("MM/yyyy")), 2 * tf, 'r', 'm', 0, "TEXT", false);
        double hL = yy; row(22);                                        // bảng hiệu đính
        // The 22-step revision block is split into 5.5 line heights: 1.5 for the heading band, 1
        // for the column labels and 3 for revision rows.
        double lh = (hL - yy) / 5.5;
        d.T(midx, hL - lh * 0.75, "HIỆU ĐÍNH", 1.6 * tf, 'c', 'm', 0, "TEXT", false);
        double tabT = hL - lh * 1.5;
        d.L(x0, tabT, x1, tabT, "BANG");
        double[] cx = { x0, x0 + bw * 0.18, x0 + bw * 0.46, x0 + bw * 0.73, x1 };
        string[] lb = { "LẦN", "NGÀY", "THIẾT KẾ", "DUYỆT" };
        for (int k = 0; k < 4; k++) d.T((cx[k] + cx[k + 1]) / 2, tabT - lh / 2, lb[k], 1.3 * tf, 'c', 'm', 0, "TEXT", false);
        for (int k = 1; k < 4; k++) d.L(cx[k], tabT, cx[k], yy, "BANG");
        for (int k = 1; k <= 3; k++) d.L(x0, tabT - k * lh, x1, tabT - k * lh, "BANG");
        var revs = new List<string[]>();                                // dcRevs thắng sdRevs
        // Revisions are separated by '~' and fields by ';'; a line needs at least two fields and a
        // non-blank first field to count. Field 2 is not drawn; field 3 goes in the designer
        // column only when present.
        foreach (var line in PS("dcRevs", PS("sdRevs", "")).Split('~'))
        { var f = line.Split(';'); if (f.Length >= 2 && f[0].Trim() != "") revs.Add(f); }
        // Only the last three revisions fit the three table rows; earlier entries are skipped, and
        // rows are numbered from the first shown one.
        int from = Math.Max(0, revs.Count - 3);                         // tối đa 3 lần gần nhất
        for (int k = from; k < revs.Count; k++)
        {
            double ry = tabT - lh * (k - from + 1.5);
            d.T((cx[0] + cx[1]) / 2, ry, Fit(revs[k][0], 4), 1.3 * tf, 'c', 'm', 0, "TEXT", false);
            d.T((cx[1] + cx[2]) / 2, ry, Fit(revs[k][1], 10), 1.3 * tf, 'c', 'm', 0, "TEXT", false);
            if (revs[k].Length > 3) d.T((cx[2] + cx[3]) / 2, ry, Fit(revs[k][3], 9), 1.3 * tf, 'c', 'm', 0, "TEXT", false);
        }
        { double hCdt = yy; row(34);                                    // chủ đầu tư
          cap(hCdt, "CHỦ ĐẦU TƯ");
          var cd = wrap(PS("sdCdt", ""), (int)(nc * 0.65));
          for (int i = 0; i < cd.Count; i++) d.T(midx, hCdt - (10 + 4.5 * i) * hs, cd[i], 3.0 * tf, 'c', 'm', 0, "TEXT", true);
          cap(hCdt - 17 * hs, "CHỮ KÝ CHỦ ĐẦU TƯ");
          cap(hCdt - 26 * hs, "ĐỊA ĐIỂM");
          d.T(midx, yy + 3.2 * hs, Fit(PS("tkDiaDiem", ""), nc), 2.0 * tf, 'c', 'm', 0, "TEXT", true);
        }
        { double hD = yy; row(30);
          cap(hD, "DỰ ÁN");
          var du = wrap(PS("sdDuAn", Ctx.GS("name")), (int)(nc * 0.6));
          for (int i = 0; i < du.Count; i++) d.T(midx, hD - (10 + 5 * i) * hs, du[i], 3.5 * tf, 'c', 'm', 0, "TEXT", true);
          cap(hD - 21 * hs, "ĐỊA ĐIỂM");
          d.T(midx, yy + 3.2 * hs, Fit(PS("tkDiaDiem", ""), nc), 2.0 * tf, 'c', 'm', 0, "TEXT", true);
        }
        {   // đơn vị thiết kế và các chức danh
            double hTk = yy; row(24);
            d.P(Dwg.Rect(x0 + 1.5, yy + 1.5, x1 - 1.5, hTk - 1.5), true, "BANG"); // khung trong ô đơn vị thiết kế
            var tk = wrap(PS("sdTk", "ĐƠN VỊ THIẾT KẾ"), (int)(nc * 0.7));
            for (int i = 0; i < tk.Count; i++) d.T(midx, hTk - (6 + 4.2 * i) * hs, tk[i], 2.8 * tf, 'c', 'm', 0, "TEXT", true);
            var dvdc = PS("tkDvDiaChi", "").Split('~');
            for (int i = 0; i < dvdc.Length && i < 3; i++)
                if (dvdc[i].Trim() != "") d.T(midx, hTk - (15 + 2.6 * i) * hs, Fit(dvdc[i].Trim(), (int)(nc * 1.4)), 1.4 * tf, 'c', 'm', 0, "TEXT", false);
            var rows6 = new[]
            { new[] { "GIÁM ĐỐC ĐIỀU HÀNH", PS("tkGiamDoc", "") },
              new[] { "CHỦ NHIỆM DỰ ÁN", PS("tkChuNhiem", "") },
              new[] { "CHỦ TRÌ THIẾT KẾ", PS("tkChuTri", "") },
              new[] { "CHỦ TRÌ TK KẾT CẤU", PS("tkChuTriKC", "") },
              new[] { "CHỦ TRÌ ĐIỆN, NƯỚC", PS("tkChuTriDN", "") },
              new[] { "NGƯỜI VẼ", o?.Ve ?? "" },
              new[] { "NGƯỜI KIỂM", o != null && o.Kt != "" ? o.Kt : PS("tkKiem", "") } };
            // All seven role rows are drawn even when the name is empty, so the strip layout does
            // not shift between projects.
            foreach (var r6 in rows6) // 7 hàng chức danh, hàng trống vẫn giữ chỗ
            { double h6 = yy; row(14.5); cap(h6, r6[0]);
              if (!string.IsNullOrEmpty(r6[1]))
                  d.T(x0 + 1.2, yy + 1.3 * hs, Fit(r6[1].ToUpperInvariant(), (int)(nc * 1.15)), 1.8 * tf, 'l', 'b', 0, "TEXT", false); }
        }
        double yTen;
        {   // Loại hồ sơ — trước Tên bản vẽ; tên BV giãn cho tới ô tỉ lệ / số hiệu
            double hLhs = yy; row(12); cap(hLhs, "LOẠI HỒ SƠ");
            d.T(midx, yy + 4.0 * hs, Fit(PS("tkLoaiHS", "THIẾT KẾ THI CÔNG"), (int)(nc * 0.75)), 2.6 * tf, 'c', 'm', 0, "TEXT", true);
            // The title cell has no fixed height: it runs from the current cursor down to yTen,
            // which sits 12 grid steps above the bottom for the scale and sheet-number cells.
            double hNo = yy; yTen = ys + 12 * hs;                       // ô tỉ lệ / số hiệu: 12 bước
            d.L(x0, yTen, x1, yTen, "BANG");
            cap(hNo, "TÊN BẢN VẼ");
            var parts = new List<string>();
            string rest = (title ?? "").Trim();
            int maxT = (int)(nc * 0.8);
            // Title is split into at most four lines; each pass takes Wrap's first line and strips
            // separators from the remainder. The length check stops the loop when Wrap returns the
            // text unchanged.
            while (rest.Length > 0 && parts.Count < 4)
            { var wl = Wrap(rest, maxT); parts.Add(wl[0]);
              rest = wl.Count > 1 && rest.Length > wl[0].Length
                  ? rest.Substring(Math.Min(rest.Length, wl[0].Length)).Trim(' ', ';', ',') : ""; }
            // Centre between 4 steps below the cell top (leaving room for the caption) and yTen;
            // lines are spread 1.6 × font height apart around that centre.
            double yCenter = (hNo - 4 * hs + yTen) / 2, fh = 2.6 * tf;  // căn giữa ô
            for (int i = 0; i < parts.Count; i++)
                d.T(midx, yCenter + (parts.Count - 1) / 2.0 * 1.6 * fh - i * 1.6 * fh, parts[i], fh, 'c', 'm', 0, "TEXT", true);
        }
        double mid = x0 + bw * 0.45;                                   // tỉ lệ (trái) | số hiệu (phải)
        d.L(mid, ys, mid, yTen, "BANG");
        d.T(x0 + 1.2, yTen - 1.2 - 1.5 * tf, "%%uTỈ LỆ", 1.5 * tf, 'l', 'b', 0, "TEXT", false);
        d.T((x0 + mid) / 2, ys + 3.5 * hs, scale ?? "", 2.2 * tf, 'c', 'm', 0, "TEXT", false);
        d.T((mid + x1) / 2, (ys + yTen) / 2, no ?? "", 3.2 * tf, 'c', 'm', 0, "TEXT", true);
    }



    // Chọn khung tên theo khổ: dải phải, dải dưới hoặc khung cũ.
    static void TitleAny(Dwg d, Paper p, string title, string no, string scale, Opt o, int nIndex)
    {
        if (p.Strip && p.TbR > 0) { TitleStrip(d, p, title, no, scale, o); return; }
        if (p.Strip && p.TbB > 0) { TitleBand(d, p, title, no, scale, o); return; }
        TitleBlock(d, p, title, no, scale, o, nIndex);
    }

    static void TitleBand(Dwg d, Paper p, string title, string no, string scale, Opt o)
    {
        // The band starts at x 20, leaving the wider left margin for binding, and spans the sheet
        // up to the 10 right margin.
        double x0 = 20, x1 = p.W - 10, s0 = 10, s1 = s0 + p.TbB, midY = (s0 + s1) / 2;
        d.L(x0, s1, x1, s1, "KHUNG");
        double W = x1 - x0;
        // Column shares 24/38/16/11 % leave 11 % for the sheet number.
        double c1 = x0 + W * 0.24, c2 = c1 + W * 0.38, c3 = c2 + W * 0.16, c4 = c3 + W * 0.11;
        foreach (var x in new[] { c1, c2, c3, c4 }) d.L(x, s0, x, s1, "BANG");
        d.L(c2, midY, c4, midY, "BANG");
        d.T(x0 + 2, s1 - 3.5, "CÔNG TRÌNH", 2.0, 'l', 'b', 0, "TEXT", false);
        var pl = WrapN(ProjectName(), (int)((c1 - x0 - 4) / 2.2), 3);
        for (int i = 0; i < pl.Count; i++) d.T((x0 + c1) / 2, s1 - 10 - i * 4.2, pl[i], 2.8, 'c', 'b', 0, "TEXT", true);
        d.T(c1 + 2, s1 - 3.5, "TÊN BẢN VẼ", 2.0, 'l', 'b', 0, "TEXT", false);
        var tl = WrapN(title, (int)((c2 - c1 - 4) / 2.3), 3);
        for (int i = 0; i < tl.Count; i++) d.T((c1 + c2) / 2, s1 - 10.5 - i * 4.6, tl[i], 3.0, 'c', 'b', 0, "TEXT", true);
        d.T(c2 + 2, s1 - 3.5, "NGƯỜI VẼ", 2.0, 'l', 'b', 0, "TEXT", false);
        d.T((c2 + c3) / 2, midY + 2, Fit(o.Ve, 16), 2.6, 'c', 'b', 0, "TEXT", false);
        d.T(c2 + 2, midY - 3.5, "KIỂM TRA", 2.0, 'l', 'b', 0, "TEXT", false);
        d.T((c2 + c3) / 2, s0 + 2.5, Fit(o.Kt, 16), 2.6, 'c', 'b', 0, "TEXT", false);
        d.T(c3 + 2, s1 - 3.5, "TỈ LỆ", 2.0, 'l', 'b', 0, "TEXT", false);
        d.T((c3 + c4) / 2, midY + 2, scale, 2.8, 'c', 'b', 0, "TEXT", true);
        d.T(c3 + 2, midY - 3.5, "NGÀY", 2.0, 'l', 'b', 0, "TEXT", false);
        d.T((c3 + c4) / 2, s0 + 2.5, DateTime.Now.ToString("dd/MM/yyyy"), 2.4, 'c', 'b', 0, "TEXT", false);
        d.T(c4 + 2, s1 - 3.5, "SỐ HIỆU", 2.0, 'l', 'b', 0, "TEXT", false);
        d.T((c4 + x1) / 2, midY - 3.5, no, 5, 'c', 'b', 0, "TEXT", true);
    }

    static List<string> WrapN(string s, int n, int maxLines)
    {
        var r = new List<string>();
        s = (s ?? "").Trim();
        // Widths below 4 are raised to 4 so cutting always makes progress.
        if (n < 4) n = 4;
        while (s.Length > 0 && r.Count < maxLines)
        {
            // The last allowed line takes all remaining text, shortened with an ellipsis.
            if (s.Length <= n || r.Count == maxLines - 1) { r.Add(Fit(s, n)); break; }
            int cut = s.LastIndexOfAny(new[] { ' ', ';', ',' }, n);
            // A break point in the first third of the line is ignored and the text is cut hard at
            // n characters, so lines are not left very short.
            if (cut < n / 3) cut = n;
            r.Add(s.Substring(0, cut).TrimEnd(' ', ';', ','));
            s = s.Substring(cut).Trim(' ', ';', ',');
        }
        if (r.Count == 0) r.Add("");
        return r;
    }

    /// <summary>
    /// Longer text keeps n-1 characters plus an ellipsis, so the result is exactly n characters; n
    /// must be at least 1.
    /// </summary>
    internal static string Fit(string s, int n) { s = s ?? ""; return s.Length <= n ? s : s.Substring(0, n - 1) + "…"; }

    static List<string> Wrap(string s, int n)
    {
        s = (s ?? "").Trim();
        if (s.Length <= n) return new List<string> { s };
        int cut = s.LastIndexOfAny(new[] { ' ', ';', ',' }, n);
        // Only two lines are ever returned; a break point before half the width is ignored and the
        // cut falls at n, and the second line is truncated with an ellipsis.
        if (cut < n / 2) cut = n;
        var parts = new List<string> { s.Substring(0, cut).TrimEnd() };
        parts.Add(Fit(s.Substring(cut).Trim(' ', ';', ','), n));
        return parts;
    }

    // --- Mục lục ------------------------------------------
    /// <summary>Tỉ lệ hiển thị cho cột Tỉ lệ của mục lục: nhãn tỉ lệ của view, không có thì 1:thang;
    /// các view nhúng khác nhau thì ghi "Như hình".</summary>
    internal static string ScaleText(Sheet s)
    {
        var v = s.Boxes.Select(b => b.ScaleLabel ?? "1:" + b.Scale.ToString(CultureInfo.InvariantCulture)).Distinct().ToList();
        // The dash label is dropped only when other labels exist, so a sheet whose views all carry
        // it still shows the dash.
        if (v.Count > 1) v.Remove("—");
        return v.Count == 1 ? v[0] : "Như hình";
    }

    /// <summary>Bảng mục lục: vừa chỗ trên khung tên thì một bảng; không thì một bảng cao ở cột cạnh
    /// khung tên; vẫn không đủ thì chia thành nhiều cột liên tiếp.</summary>
    internal static void IndexTable(Dwg d, Paper p, List<Sheet> sheets, string paperName, string head)
    {
        double x0 = 35, y1 = p.H - 10 - 25;
        double wid = p.W - 20 - 10 - 30, ydat = y1 - 10 - 50 - 5;  // trên khung tên cao 50
        double ytall = y1 - 10 - 5, Qavail = p.W - 10 - 180 - 8 - x0; // cột cạnh khung tên rộng 180
        // Toggle "Mẫu công ty": chừa dải bên phải và chiều cao dải dưới.
        if (p.Strip) { wid -= p.TbR; ydat = y1 - 10 - p.TbB - 5; ytall = ydat; Qavail = wid; }
        int n = sheets.Count + 1;                           // + hàng tiêu đề
        // The tall side column is used only when the table overflows the space above the title
        // block, the side column is at least 120 wide and all rows fit at the 4.5 minimum row
        // height.
        bool ncTall = n * 4.5 > ydat && Qavail >= 120 && n * 4.5 <= ytall;
        d.T(x0 + (ncTall ? Qavail : Math.Min(wid, 286)) / 2, y1 + 10, head, 5, 'c', 'b', 0, "TEXT", true);
        if (n * 4.5 <= ydat || Qavail < 120)                // vừa chỗ hoặc cột cạnh quá hẹp: một bảng
            Tab(d, x0, y1, wid, sheets, 0, sheets.Count, Math.Max(4.5, Math.Min(8, ydat / n)), paperName);
        else if (n * 4.5 <= ytall)                          // một bảng cao ở cột cạnh khung tên
            Tab(d, x0, y1, Qavail, sheets, 0, sheets.Count, Math.Max(4.5, Math.Min(8, ytall / n)), paperName);
        else
        {
            // Chia nhiều cột liên tiếp.
            int cols = 2; double trial = ydat / ((sheets.Count + 1) / 2 + 1);
            // When two columns would give rows under 4.5, try up to four columns, stopping at the
            // first whose row height reaches 3.2; with four it is used even if still below.
            if (trial < 4.5) { cols = 2; for (; cols < 4; cols++) { trial = ydat / ((sheets.Count + cols - 1) / cols + 1); if (trial >= 3.2) break; } trial = ydat / ((sheets.Count + cols - 1) / cols + 1); }
            double rh = Math.Min(8.0, trial);
            // Columns share the width with an 8-unit gap between neighbours.
            double colW = (wid - 8 * (cols - 1)) / cols;
            int per = (sheets.Count + cols - 1) / cols;     // ceil để không lọt tờ
            for (int i = 0; i < cols; i++)
            {
                int i0 = i * per, cnt = Math.Min(per, sheets.Count - i0);
                // With the ceiling split the last columns can be empty, e.g. 5 sheets in 4 columns
                // gives 2 per column and only three columns drawn.
                if (cnt <= 0) break;
                Tab(d, x0 + i * (colW + 8), y1, colW, sheets, i0, cnt, rh, paperName);
            }
        }
    }

    static void Tab(Dwg d, double x0, double y1, double avail, List<Sheet> sheets, int i0, int n, double rowH, string paperName)
    {
        // avail = bề rộng vùng điền; từ 286 trở lên dùng cột cố định, hẹp hơn thì cột tên co lại.
        double[] wsTry = avail >= 286 ? new[] { 15.0, 28, 200, 18, 25 } : new[] { 12.0, 24, Math.Max(40, avail - 70), 14, 20 };
        var x = new List<double> { x0 };
        foreach (double w in wsTry) x.Add(x[x.Count - 1] + w);
        string[] hd = { "STT", "SỐ HIỆU", "TÊN BẢN VẼ", "KHỔ", "TỈ LỆ" };
        int rows = n + 1;                                   // + hàng tiêu đề
        double ftxt = rowH >= 6.5 ? 2.5 : rowH >= 4.0 ? 2.0 : 1.8, yb = y1 - rowH * rows;
        // Title length is width over 0.73 × font height, capped at 110 characters.
        int maxChar = Math.Min(110, (int)(wsTry[2] / (ftxt * 0.73)));
        // Top border, header underline and bottom are drawn on the frame layer; inner row lines on
        // the table layer.
        for (int r = 0; r <= rows; r++) d.L(x[0], y1 - r * rowH, x[5], y1 - r * rowH, r == 0 || r == 1 || r == rows ? "KHUNG" : "BANG");
        foreach (double v in x) d.L(v, y1, v, yb, v == x[0] || v == x[5] ? "KHUNG" : "BANG");
        for (int i = 0; i < 5; i++) d.T((x[i] + x[i + 1]) / 2, y1 - rowH / 2, hd[i], ftxt, 'c', 'm', 0, "TEXT", true);
        for (int r = 0; r < n; r++) { var s = sheets[i0 + r]; double ry = y1 - rowH * (r + 1.5);
            // Running number continues across split columns because it is based on i0.
            d.T((x[0] + x[1]) / 2, ry, (i0 + r + 1).ToString(), ftxt, 'c', 'm', 0, "TEXT", false);
            d.T((x[1] + x[2]) / 2, ry, s.No, ftxt, 'c', 'm', 0, "TEXT", false);
            d.T(x[2] + 2, ry, Fit(s.Title, maxChar), ftxt, 'l', 'm', 0, "TEXT", false);
            d.T((x[3] + x[4]) / 2, ry, paperName, ftxt, 'c', 'm', 0, "TEXT", false);
            d.T((x[4] + x[5]) / 2, ry, ScaleText(s), ftxt, 'c', 'm', 0, "TEXT", false); }
    }

    public SheetCmds() { }
}
