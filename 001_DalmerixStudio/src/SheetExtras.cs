/*
 * Produces the extra sheets that sit outside the design set: a cover and a legend with general
 * notes. Pages decides from the option flags which of them exist and in what order. Build then
 * renders one Page. It creates a TorvoLia.Dwg, draws the sheet border and frame, and branches on
 * Page.Legend to either Cover, or to TitleBlock followed by Legend. Legend also creates ACadSharp
 * lines and hatches directly on document layers and collects them in a shared list. Build appends
 * that list after the entities emitted from the Dwg.
 */
using ACadSharp.Entities;
namespace Dalmerix.Studio;

/// <summary>Phần trang/phần bản vẽ thêm ngoài thiết kế: bìa hạng mục + ký hiệu & ghi chú chung.</summary>
public static class SheetExtras
{
    /// <summary>Trang ngoài thiết kế, theo thứ tự: Bìa → Ký hiệu & ghi chú chung.</summary>
    public static List<Page> Pages(TorvoLia.SheetCmds.Opt o)
    {
        var r = new List<Page>();
        // The cover is added first, only when Cover is set, and its title ends with the discipline
        // label. For example, Prefix "A" gives the number "ABIA".
        if (o.Cover) r.Add(new Page { No = o.Prefix + "BIA", Title = "BÌA HẠNG MỤC " + Discipline(o) });
        // The legend page is skipped whenever Dn is set, even if Legend is requested. Its Legend
        // flag is what later routes Build into the legend branch.
        if (o.Legend && !o.Dn) r.Add(new Page { No = o.Prefix + "KH", Title = "KÝ HIỆU VÀ GHI CHÚ CHUNG", Legend = true });
        return r;
    }
    /// <summary>
    /// Dn takes precedence over Arch; when neither flag is set, the third label is used.
    /// </summary>
    static string Discipline(TorvoLia.SheetCmds.Opt o) => o.Dn ? "ĐIỆN NƯỚC" : (o.Arch ? "KIẾN TRÚC" : "KẾT CẤU");
    /// <summary>Dựng trang ngoài thiết kế: bìa, hoặc khung tên + ký hiệu & ghi chú chung.</summary>
    public static List<Entity> Build(ACadSharp.CadDocument doc, TorvoLia.Paper p, TorvoLia.SheetCmds.Opt o, Page pg)
    {
        var d = new TorvoLia.Dwg(1);
        // The outer rectangle spans the whole paper; the inner frame below is inset 20 on the left
        // and 10 on the other sides.
        d.P(TorvoLia.Dwg.Rect(0, 0, p.W, p.H), true, "BANG");
        d.P(TorvoLia.Dwg.Rect(20, 10, p.W - 10, p.H - 10), true, "KHUNG");
        var ex = new List<Entity>();
        // Any page whose Legend flag is false is rendered as a cover, whatever its number or
        // title.
        if (!pg.Legend) Cover(d, p, o);
        else
        {
            TorvoLia.SheetCmds.TitleBlock(d, p, pg.Title, pg.No, "", o, 0);
            Legend(doc, d, p, o, ex);
        }
        // The Dwg content is emitted first, and the directly built lines and hatches are appended
        // after it.
        var es = KcCad.Emit(doc, d, 0, 0, null, null); es.AddRange(ex);
        return es;
    }
    static string PS(string k, string def) => TorvoLia.SheetCmds.PS(k, def);
    static void Cover(TorvoLia.Dwg d, TorvoLia.Paper p, TorvoLia.SheetCmds.Opt o)
    {
        // cx is the horizontal centre of the inner frame, and k scales every offset and text
        // height against a 297 sheet height. For example, H 420 gives k ≈ 1.414.
        double cx = (20 + p.W - 10) / 2, cy = p.H / 2, k = p.H / 297;
        // When no project-name setting exists, the name falls back to the context value "name".
        string du = PS("sdDuAn", TorvoLia.Ctx.GS("name")), cdt = PS("sdCdt", ""), tk = PS("sdTk", ""), dd = PS("tkDiaDiem", "");
        // The designer and owner lines are omitted when their settings are empty, so the remaining
        // lines keep fixed offsets.
        if (tk != "") d.T(cx, cy + 62 * k, tk.ToUpperInvariant(), 6 * k, 'c', 'm', 0, "TEXT", true);
        if (cdt != "") d.T(cx, cy + 36 * k, "CHỦ ĐẦU TƯ: " + cdt.ToUpperInvariant(), 4 * k, 'c', 'm', 0, "TEXT", false);
        d.T(cx, cy + 24 * k, "DỰ ÁN: " + du.ToUpperInvariant(), 5 * k, 'c', 'm', 0, "TEXT", true);
        d.T(cx, cy, "HẠNG MỤC : " + Discipline(o), 10 * k, 'c', 'm', 0, "TEXT", true);
        d.T(cx, cy - 16 * k, PS("tkLoaiHS", "THIẾT KẾ THI CÔNG"), 4.5 * k, 'c', 'm', 0, "TEXT");
        // Only the last segment after a '-' or ',' is kept. For example, "A, B - C" gives "C".
        string vung = dd != "" ? dd.Split(new[] { '-', ',' }).Last().Trim() : "";
        // The bottom line is the region plus the current year, or the year alone when no location
        // is set.
        d.T(cx, 10 + 14 * k, (vung != "" ? vung.ToUpperInvariant() + ", " : "") + DateTime.Now.Year.ToString(System.Globalization.CultureInfo.InvariantCulture), 3.5 * k, 'c', 'm', 0, "TEXT");
    }
    static void Legend(ACadSharp.CadDocument doc, TorvoLia.Dwg d, TorvoLia.Paper p, TorvoLia.SheetCmds.Opt o, List<Entity> extra)
    {
        // Example: with W 420 and TbR 60, the usable width is 420 − 15 − 60 − 35 = 310, measured
        // from the left margin of 35.
        double L = 35, T = p.H - 10 - 18, W = p.W - 10 - 5 - p.TbR - L;
        d.T(L + W / 2, T + 6, "%%uKÝ HIỆU VÀ GHI CHÚ CHUNG", 6, 'c', 'm', 0, "TEXT", true);
        double x = L, y = T - 8;
        // Ô chú thích nét: hạng mục KT vẽ đường thật trên lớp của bản vẽ (KtWalls) kèm bề rộng nét và màu.
        d.T(x, y, "%%uNÉT CƠ BẢN", 3.5, 'l', 'm', 0, "TEXT", true); y -= 8;
        // Each row pairs a layer name with its caption. The architectural table is used when Arch
        // is set; otherwise the other table is used.
        var con = o.Arch ? new[]{ new[]{"KT-TUONG","NÉT CẮT (TƯỜNG, SÀN BỊ CẮT)"},new[]{"KT-COT","NÉT CỘT, TRỤ"},new[]{"KT-NHIN","NÉT THẤY"},new[]{"KT-CHITIET","NÉT MẢNH"},new[]{"KT-CUA-DI","NÉT CỬA"},new[]{"KT-KHUAT","NÉT KHUẤT"},new[]{"KT-TRUC","NÉT TIM TRỤC"},new[]{"KT-DIM","NÉT KÍCH THƯỚC"},new[]{"KT-NOITHAT","NÉT NỘI THẤT"},new[]{"KT-HATCH","NÉT HATCH VẬT LIỆU"},new[]{"KT-KYHIEU","NÉT KÝ HIỆU"} }
                   : new[]{ new[]{"THEP","CỐT THÉP"},new[]{"CAT","VẾT CẮT, GẠCH CHÂN TÊN HÌNH"},new[]{"COT","CỘT TRÊN MẶT BẰNG"},new[]{"COC","CỌC"},new[]{"MB","KÝ HIỆU MÓNG TRÊN MẶT BẰNG"},new[]{"BT","ĐƯỜNG BAO BÊ TÔNG"},new[]{"TRUC","TIM TRỤC"},new[]{"KT","KÍCH THƯỚC"},new[]{"HATCH","KÝ HIỆU VẬT LIỆU"} };
        foreach (var c in con)
        {
            if (o.Arch)
            {
                // The sample line is a real entity on the document's own layer, so it shows that
                // layer's colour and linetype. It goes into extra, not into d.
                var ln = KtWalls.EnsureLayer(doc, c[0]);
                extra.Add(new Line { StartPoint = new CSMath.XYZ(x, y, 0), EndPoint = new CSMath.XYZ(x + 30, y, 0), Layer = ln });   // chú thích y hệt bản vẽ
                // For these two layers the sample line is given LineTypeScale 1.
                if (c[0] == "KT-TRUC" || c[0] == "KT-KHUAT") { extra[extra.Count - 1].LineTypeScale = 1; }
                KtWalls.HsktRow(c[0], out var col, out var wmm, out _);
                // The width value is divided by 100 before display. For example, 35 prints as
                // "0.35 mm".
                d.T(x + 34, y, c[1] + " — " + (wmm / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " mm, màu " + col, 2.2, 'l');
            }
            else { d.L(x, y, x + 30, y, c[0], c[0] == "TRUC" ? TorvoLia.Acad.LtName("CENTER") : null); d.T(x + 34, y, c[1], 2.2, 'l'); }
            // Rows are spaced 7 units apart, so each extra layer row pushes the material section
            // lower.
            y -= 7;
        }
        y -= 4; d.T(x, y, "%%uCHÚ THÍCH VẬT LIỆU", 3.5, 'l', 'm', 0, "TEXT", true); y -= 9;
        // Ô vật liệu: khung + mẫu gạch theo mã vật liệu (KtWalls.MakeHatch).
        foreach (var mat in new[] { Tuple.Create(1, "TƯỜNG GẠCH"), Tuple.Create(2, "BÊ TÔNG"), Tuple.Create(3, "BÊ TÔNG CỐT THÉP"), Tuple.Create(4, "ĐÁ"), Tuple.Create(6, "CỘT, BTCT BỊ CẮT (TÔ ĐẶC)") })
        {
            d.P(TorvoLia.Dwg.Rect(x, y - 3.5, x + 18, y + 3.5), true, "BANG", null);
            // If MakeHatch returns null or throws, the box is left without a pattern, but its
            // caption is still written.
            try { var h0 = KtWalls.MakeHatch(doc, new List<double[]> { new[] { x, y - 3.5, x + 18, y - 3.5, x + 18, y + 3.5, x, y + 3.5 } }, mat.Item1, 1.2, 0); if (h0 != null) extra.Add(h0); } catch { }
            d.T(x + 24, y, "KÝ HIỆU " + mat.Item2, 2.2, 'l');
            y -= 10;
        }
        // The second column starts at L + min(170, 0.52·W), and y restarts at the top. For
        // example, W 310 gives x2 = 35 + 161.2 = 196.2.
        double x2 = L + Math.Min(170, W * 0.52); y = T - 8;
        d.T(x2, y, "%%uKÝ HIỆU", 3.5, 'l', 'm', 0, "TEXT", true); y -= 12;
        // The lambda reads y when it is called, so each nh call must come before that row's y
        // decrement.
        Action<string> nh = (s) => d.T(x2 + 42, y, s, 2.2, 'l');
        d.C(x2 + 8, y, 4, "BANG"); d.T(x2 + 8, y, "A", 3, 'c'); d.L(x2 + 12, y, x2 + 32, y, "TRUC", TorvoLia.Acad.LtName("CENTER")); nh("KÝ HIỆU TRỤC (Ø 8, CHỮ 3,0)"); y -= 14;
        d.P(TorvoLia.Dwg.Rect(x2 + 2, y - 2.5, x2 + 20, y + 2.5), true, "BANG"); d.T(x2 + 11, y, "±0.000", 2.5, 'c'); d.P(new System.Collections.Generic.List<double[]> { new[] { x2 + 22, y - 2.5 }, new[] { x2 + 25, y + 1.0 }, new[] { x2 + 19, y + 1.0 } }, true, "BANG"); nh("CỐT CAO ĐỘ TRÊN MẶT BẰNG"); y -= 12;
        d.P(new System.Collections.Generic.List<double[]> { new[] { x2 + 8, y - 2.0 }, new[] { x2 + 10.5, y + 1.5 }, new[] { x2 + 5.5, y + 1.5 } }, true, "BANG"); d.L(x2 + 2, y - 2.0, x2 + 30, y - 2.0, "BANG"); d.T(x2 + 12, y + 0.5, "+3.600", 2.5, 'l', 'b'); nh("CỐT CAO ĐỘ TRÊN MẶT CẮT, MẶT ĐỨNG"); y -= 14;
        // The sample sheet reference uses the current prefix plus "05".
        d.C(x2 + 8, y, 5, "BANG"); d.L(x2 + 3, y, x2 + 13, y, "BANG"); d.T(x2 + 8, y + 2.3, "1", 2.5, 'c'); d.T(x2 + 8, y - 2.3, o.Prefix + "05", 1.6, 'c'); d.L(x2 + 13, y, x2 + 32, y, "CAT"); nh("KÝ HIỆU MẶT CẮT / CHI TIẾT (SỐ / TỜ)"); y -= 14;
        d.T(x2 + 17, y + 2, "PHÒNG KHÁCH", 2.5, 'c'); d.T(x2 + 17, y - 2, "(S=30M²)", 2.0, 'c'); nh("TÊN PHÒNG + DIỆN TÍCH"); y -= 14;
        d.C(x2 + 8, y, 4.5, "BANG"); d.L(x2 + 3.5, y, x2 + 12.5, y, "BANG"); d.T(x2 + 8, y + 2, "D1", 2.2, 'c'); d.T(x2 + 8, y - 2, "900", 1.6, 'c'); nh("KÝ HIỆU CỬA ĐI / CỬA SỔ (MÃ / RỘNG)"); y -= 16;
        d.T(x2, y, "%%uQUY CÁCH KÍCH THƯỚC VÀ GHI CHÚ", 3.5, 'l', 'm', 0, "TEXT", true); y -= 10;
        // Giá trị đọc từ thông số kích thước chuẩn của tài liệu (KtDims.Std)
        var sd = KtDims.Std(doc);
        // The texts come from KtDims.Std keys txt, asz, exe and fxl. The fixed-length clause
        // appears only when fxl is positive.
        foreach (var nl in new[]{ "- CHỮ KÍCH THƯỚC " + sd["txt"].ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + " MM, GẠCH CHÉO " + sd["asz"].ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + " MM",
                                  "- ĐƯỜNG GIÓNG SÁT VẬT, VƯỢT " + sd["exe"].ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + " MM" + (sd["fxl"] > 0 ? ", DÀI CỐ ĐỊNH " + sd["fxl"].ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " MM" : ""),
                                  "- MẶT BẰNG GHI 2–3 HÀNG KÍCH THƯỚC MỖI PHÍA: TỔNG – TRỤC – CHI TIẾT",
                                  "- TÊN HÌNH CHỮ HOA GẠCH CHÂN, DƯỚI LÀ TỈ LỆ",
                                  "- KÍCH THƯỚC GHI THEO MM, CAO ĐỘ GHI THEO M",
                                  "- KHI THI CÔNG CẦN XEM CÁC BẢN VẼ LIÊN QUAN, KIỂM TRA KÍCH THƯỚC THỰC TẾ" })
        { d.T(x2, y, nl, 2.2, 'l'); y -= 6; }
    }

    /// <summary>
    /// Legend selects the legend branch in Build; No and Title also feed the title block.
    /// </summary>
    public sealed class Page { public string No, Title; public bool Legend; }
}
