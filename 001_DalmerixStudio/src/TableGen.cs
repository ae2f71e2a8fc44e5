using ACadSharp;
using ACadSharp.Objects;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>Tạo bảng thống kê (ACE TableEntity): tiêu đề + tiêu đề cột + dòng dữ liệu.</summary>
public static class TableGen
{
    /// <summary>Style cho chiều cao chữ h (k = h/4,5): tiêu đề 6k, tiêu đề cột và dữ liệu 4,5k, lề 1,5k. Dùng "Standard" nếu khớp; h khác ra style riêng "DALMERIX_h".</summary>
    public static TableStyle EnsureStyle(CadDocument doc, TextStyle ts) => EnsureStyle(doc, ts, 4.5);
    public static TableStyle EnsureStyle(CadDocument doc, TextStyle ts, double h)
    {
        if (doc.TableStyles.TryGet("Standard", out TableStyle std))
        {
            // "Standard" is reused when it has no data height or when its height matches h.
            // Otherwise a height-specific style is used, so an existing Standard is never
            // rewritten.
            if (std.DataCellStyle == null || std.DataCellStyle.TextHeight <= 0 ||
                Math.Abs(std.DataCellStyle.TextHeight - h) < 1e-6) return std;
        }
        else if (Math.Abs(h - DefaultH) < 1e-6)
        {
            std = Make("Standard", h, ts); doc.TableStyles.Add(std); return std;
        }
        // The name uses the invariant culture with '.' replaced by '_', at most 2 decimals. For
        // example, h = 3.5 gives "DALMERIX_3_5". Heights that round to the same text share one
        // style.
        string nm = "DALMERIX_" + h.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', '_');
        if (doc.TableStyles.TryGet(nm, out TableStyle s)) return s;
        s = Make(nm, h, ts); doc.TableStyles.Add(s); return s;
    }
    /// <summary>Style theo căn lề ô dữ liệu ("DALMERIX_h_A{align}"); căn 2 hoặc ngoài 1..9 dùng style thường.</summary>
    public static TableStyle EnsureStyle(CadDocument doc, TextStyle ts, double h, int align)
    {
        // Alignment 2 is already the data default from Make, so it needs no separate style.
        if (align == 2 || align < 1 || align > 9) return EnsureStyle(doc, ts, h);
        string nm = "DALMERIX_" + h.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', '_') + "_A" + align;
        if (doc.TableStyles.TryGet(nm, out TableStyle s)) return s;
        s = Make(nm, h, ts); s.DataCellStyle.Alignment = align; doc.TableStyles.Add(s); return s;
    }
    /// <summary>Style với chiều cao chữ riêng cho dữ liệu/tiêu đề cột/tiêu đề; trùng mặc định (tiêu đề cột = dữ liệu, tiêu đề = dữ liệu×4/3) thì dùng style thường.</summary>
    public static TableStyle EnsureStyle(CadDocument doc, TextStyle ts,
                                         double hData, double hHeader, double hTitle)
    {
        // Exact default proportions reuse the single-height style. For example, data 3 with header
        // 3 and title 4 maps to "DALMERIX_3".
        if (Math.Abs(hHeader - hData) < 1e-9 && Math.Abs(hTitle - hData * 4 / 3) < 1e-9)
            return EnsureStyle(doc, ts, hData);
        string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', '_');
        string nm = "DALMERIX_" + F(hData) + "_" + F(hHeader) + "_" + F(hTitle);
        if (doc.TableStyles.TryGet(nm, out TableStyle s)) return s;
        s = Make(nm, hData, ts);
        s.HeaderCellStyle.TextHeight = hHeader;
        s.TitleCellStyle.TextHeight = hTitle;
        doc.TableStyles.Add(s); return s;
    }
    /// <summary>Style tuỳ ý (không thêm vào bản vẽ): chiều cao chữ riêng cho từng loại dòng.</summary>
    public static TableStyle MakeStyle(string name, double hData, double hHeader, double hTitle, TextStyle ts)
    {
        TableStyle s = Make(name, hData, ts);
        s.HeaderCellStyle.TextHeight = hHeader;
        s.TitleCellStyle.TextHeight = hTitle;
        return s;
    }
    private static TableStyle Make(string name, double h, TextStyle ts)
    {
        // All sizes scale with k = h/4.5. For example, h = 9 gives k = 2, a title height of 12,
        // data and header 9, and margins of 3.
        double k = h / DefaultH;
        var s = new TableStyle(name) { Description = name,
            HorizontalCellMargin = 1.5 * k, VerticalCellMargin = 1.5 * k };
        Cell(s.TitleCellStyle, 6 * k, 5, k, ts, true);
        // The title style carries the MergeAll flag, matching the full-row title merge made in
        // Create.
        s.TitleCellStyle.TableCellStylePropertyFlags = TableStyle.CellStylePropertyFlags.MergeAll;
        Cell(s.HeaderCellStyle, 4.5 * k, 5, k, ts, true);
        Cell(s.DataCellStyle,   4.5 * k, 2, k, ts, true);
        Cell(s.TableCellStyle,  0.18 * k, 1, k, null, false);
        s.TableCellStyle.MarginHorizontalSpacing = 0.18 * k;
        s.TableCellStyle.MarginVerticalSpacing = 0.18 * k;
        return s;
    }
    private static void Cell(TableStyle.CellStyle c, double th, int align,
                             double k, TextStyle ts, bool borders)
    {
        c.BackgroundColor = new Color(0, 0, 0);
        if (borders)
        {
            foreach (TableStyle.CellBorder b in new[] { c.BottomBorder, c.HorizontalInsideBorder,
                     c.LeftBorder, c.RightBorder, c.TopBorder, c.VerticalInsideBorder })
            { b.ApplyBorder = true; b.DoubleLineSpacing = 1.125 * k; }
        }
        c.HorizontalMargin = c.VerticalMargin = c.RightMargin = c.BottomMargin = 1.5 * k;
        c.ContentLayoutFlags = TableStyle.CellContentLayoutFlags.Flow;
        c.MarginVerticalSpacing = c.MarginHorizontalSpacing = 4.5 * k;
        c.MarginOverrideFlags = TableStyle.MarginFlags.Override;
        c.Type = TableStyle.CellStyleType.Table;
        c.Alignment = align; c.Scale = 1.0;
        c.TextHeight = th;
        if (ts != null) c.TextStyle = ts;
        c.ValueDataType = 0x200;
        c.ValueFormatString = "";
    }

    /// <summary>Tên block vô danh đầu tiên chưa dùng (*T1, *T2, …).</summary>
    private static string NextBlock(CadDocument doc)
    {
        // Probes *T1, *T2, … and returns the first free name. This assumes the document has
        // finitely many blocks, which always ends the loop.
        for (int i = 1; ; i++)
        {
            string nm = "*T" + i;
            if (!doc.BlockRecords.Contains(nm)) return nm;
        }
    }

    /// <summary>Tạo bảng từ lưới cells[r,c]; title: dòng 0 là tiêu đề (trộn cả dòng), header: dòng kế là tiêu đề cột; dataAlign: căn lề riêng từng cột dữ liệu.</summary>
    public static TableEntity Create(CadDocument doc, TableStyle st, XYZ tl, string[,] cells,
                                     double[] colW, double h, double rowH, bool title, bool header,
                                     TextStyle ts, int[] dataAlign = null)
    {
        int R = cells.GetLength(0), C = cells.GetLength(1);
        var blk = new BlockRecord(NextBlock(doc)) { IsAnonymous = true };
        // điểm chèn = góc trên-trái của bảng, hướng ngang +X
        var t = new TableEntity(blk) { InsertPoint = tl, HorizontalDirection = XYZ.AxisX };
        t.Style = st;
        // When colW has fewer entries than columns, the remaining columns repeat its last width.
        // An empty colW would throw here.
        for (int c = 0; c < C; c++) t.Columns.Add(new TableEntity.Column { Width = colW[Math.Min(c, colW.Length - 1)] });
        // Index of the first data row: 0, 1 or 2 depending on whether there is a title row and a
        // header row.
        int firstData = (title ? 1 : 0) + (header ? 1 : 0);
        for (int r = 0; r < R; r++)
        {
            var row = new TableEntity.Row { Height = rowH };
            row.CellStyle = (title && r == 0) ? TableStyle.CellStyle.DefaultTitleCellStyle
                : (header && r == (title ? 1 : 0)) ? TableStyle.CellStyle.DefaultHeaderCellStyle
                : TableStyle.CellStyle.DefaultDataCellStyle;
            for (int c = 0; c < C; c++)
            {
                var cell = new TableEntity.Cell();
                SetText(cell, cells[r, c]);
                // căn lề riêng của cột chỉ áp cho dòng dữ liệu; tiêu đề/tiêu đề cột giữ theo style
                if (r >= firstData && dataAlign != null && c < dataAlign.Length && dataAlign[c] >= 1 && dataAlign[c] <= 9)
                    SetCellAlign(cell, dataAlign[c]);
                row.Cells.Add(cell);
            }
            t.Rows.Add(row);
        }
        // Tiêu đề = merge cả dòng
        if (title && C > 1)
            t.MergedCellRanges.Add(new TableEntity.CellRange { TopRowIndex = 0, LeftColumnIndex = 0,
                                                               BottomRowIndex = 0, RightColumnIndex = C - 1 });
        Rebuild(t, h, ts);
        return t;
    }

    private const double DefaultH = 4.5;

    /// <summary>Loại dòng: 0 tiêu đề bảng, 1 tiêu đề cột, 2 dữ liệu.</summary>
    private static string RowKind(TableEntity t, int r)
    {
        var cs = t.Rows[r].CellStyle;
        // Rows with a cell style are classified by its name. Rows without one fall back to the
        // suppress flags of the table style, but only for tables in the old format.
        if (cs != null) return IsTitle(t.Rows[r]) ? "Title" : IsHeader(t.Rows[r]) ? "Header" : "Data";
        if (!SaveCompat.OldFormatTable(t)) return "Data";
        bool hasTitle = t.Style == null || !t.Style.SuppressTitle;
        bool hasHdr = t.Style == null || !t.Style.SuppressHeaderRow;
        if (hasTitle && r == 0) return "Title";
        if (hasHdr && r == (hasTitle ? 1 : 0)) return "Header";
        return "Data";
    }
    private static void RowFmt(TableEntity t, string kind, double h, out double th, out int align)
    {
        TableStyle.CellStyle cs = t.Style == null ? null : kind == "Title" ? t.Style.TitleCellStyle : kind == "Header" ? t.Style.HeaderCellStyle : t.Style.DataCellStyle;
        // The style's own height wins when it is above 0.2. Otherwise the title uses h×4/3 and the
        // other rows use h.
        th = cs != null && cs.TextHeight > 0.2 ? cs.TextHeight : kind == "Title" ? h * 4 / 3 : h;
        // Alignment 1-9 trước; không hợp lệ thì lấy CellAlignment
        int ca = cs == null ? 0 : cs.Alignment >= 1 && cs.Alignment <= 9 ? cs.Alignment : (int)cs.CellAlignment;
        // Without a valid alignment, data cells default to 2 (top center) and title and header
        // cells to 5 (middle center).
        align = ca >= 1 && ca <= 9 ? ca : (kind == "Data" ? 2 : 5);
    }
    private static bool Has(TableStyle.CellStyle s, TableStyle.CellStylePropertyFlags f)
        => s != null && s.HasData && (((s.DalmerixStyleOverrideFlags ?? s.PropertyOverrideFlags) & f) != 0);
    /// <summary>Chiều cao chữ và căn lề thực của ô: style theo loại dòng, rồi override bảng → cột → Dalmerix cũ → dòng → ô → nội dung.</summary>
    private static void CellFmt(TableEntity t, int r, int c, double h, out double th, out int align)
    {
        string kind = RowKind(t, r);
        RowFmt(t, kind, h, out th, out align);
        TableEntity.Row row = t.Rows[r];
        TableEntity.Cell cell = c < row.Cells.Count ? row.Cells[c] : null;
        TableEntity.Column col = c < t.Columns.Count ? t.Columns[c] : null;
        const TableStyle.CellStylePropertyFlags fA = TableStyle.CellStylePropertyFlags.Alignment;
        const TableStyle.CellStylePropertyFlags fH = TableStyle.CellStylePropertyFlags.TextHeight;
        // StyleOverride bảng: chỉ áp khi flag bật
        if (Has(t.CellStyleOverride, fA)) align = t.CellStyleOverride.Alignment;
        if (Has(t.CellStyleOverride, fH)) th = t.CellStyleOverride.TextHeight;
        if (col != null && Has(col.CellStyleOverride, fA)) align = col.CellStyleOverride.Alignment;
        if (col != null && Has(col.CellStyleOverride, fH)) th = col.CellStyleOverride.TextHeight;
        // Dalmerix cũ: định dạng theo loại dòng
        if (t.DalmerixOldOverrides.TryGetValue("T:" + kind + "RowAlign", out object ro)) align = Convert.ToInt32(ro);
        if (t.DalmerixOldOverrides.TryGetValue("T:" + kind + "RowHeight", out object rh) && rh is double dh && dh > 0) th = dh;
        if (Has(row.CellStyleOverride, fA)) align = row.CellStyleOverride.Alignment;
        if (Has(row.CellStyleOverride, fH)) th = row.CellStyleOverride.TextHeight;
        if (cell != null)
        {
            // cờ cũ theo bit: 0x01 căn lề, 0x20 chiều cao chữ
            if ((cell.DalmerixOldFlags & 0x01) != 0 && (int)cell.StyleOverride.CellAlignment >= 1)
                align = (int)cell.StyleOverride.CellAlignment;
            if ((cell.DalmerixOldFlags & 0x20) != 0 && cell.StyleOverride.TextHeight > 0) th = cell.StyleOverride.TextHeight;
            // StyleOverride của ô (chỉ khi flag bật)
            if (Has(cell.StyleOverride, fA)) align = cell.StyleOverride.Alignment;
            if (Has(cell.StyleOverride, fH)) th = cell.StyleOverride.TextHeight;
            TableEntity.CellContent cv = ValueContent(cell);
            if (cv != null && cv.Format.HasData && (cv.Format.PropertyOverrideFlags & fA) != 0) align = cv.Format.Alignment;
            if (cv != null && cv.Format.HasData && (cv.Format.PropertyOverrideFlags & fH) != 0 && cv.Format.TextHeight > 0)
                th = cv.Format.TextHeight;
        }
        // A value from an override can be outside 1..9. Clamping to the row-kind default keeps the
        // hp/vp arithmetic in Rebuild valid.
        if (align < 1 || align > 9) align = kind == "Data" ? 2 : 5; // cờ căn sai → mặc định theo loại dòng
    }
    /// <summary>Margin ngang/dọc của ô: override bảng → Dalmerix cũ → style dữ liệu (mặc định h/3).</summary>
    private static void MarginOf(TableEntity t, double h, out double mh, out double mv)
    {
        TableStyle.CellStyle o = t.CellStyleOverride;
        // The table override margin is used only when both the MarginLeft property flag and the
        // Override margin flag are set.
        if (Has(o, TableStyle.CellStylePropertyFlags.MarginLeft) && o.MarginOverrideFlags.HasFlag(TableStyle.MarginFlags.Override))
        { mh = o.HorizontalMargin; mv = o.VerticalMargin; return; }
        if (t.DalmerixOldOverrides.TryGetValue("T:HorizontalCellMargin", out object hx) && hx is double hd)
        { mh = hd; mv = t.DalmerixOldOverrides.TryGetValue("T:VerticalCellMargin", out object vx) && vx is double vd ? vd : hd; return; }
        double dm = t.Style != null && t.Style.DataCellStyle != null ? t.Style.DataCellStyle.HorizontalMargin : 0;
        // Data-style margins of 0.07 or less count as unset. The fallback is h/3, for example 1.5
        // for h = 4.5.
        mh = mv = dm > 0.07 ? dm : h / 3.0;
    }
    /// <summary>Nội dung block trong ô bảng.</summary>
    public static TableEntity.CellContent BlockContent(TableEntity.Cell cell) =>
        cell.Contents.FirstOrDefault(x => x.ContentType == TableEntity.TableCellContentType.Block && x.Block != null);

    /// <summary>Khung bao của block (so với điểm gốc block); null nếu không có gì.</summary>
    public static double[] BlockBounds(BlockRecord blk)
    {
        // The bounds start inverted, so a block with no measurable entities fails the final check
        // and returns null.
        double xn = double.MaxValue, yn = double.MaxValue, xx = double.MinValue, yx = double.MinValue;
        XYZ bp = blk.BlockEntity != null ? blk.BlockEntity.BasePoint : XYZ.Zero;
        foreach (Entity e in blk.Entities)
        {
            // Attribute definitions and invisible entities do not count toward the fitted size.
            // Entities whose box cannot be computed are skipped.
            if (e is AttributeDefinition || e.IsInvisible) continue;
            double[] b; try { b = ScriptCmds.EntBoxOf(e); } catch { b = null; }
            if (b == null) continue;
            xn = Math.Min(xn, b[0] - bp.X); yn = Math.Min(yn, b[1] - bp.Y);
            xx = Math.Max(xx, b[2] - bp.X); yx = Math.Max(yx, b[3] - bp.Y);
        }
        return xn <= xx && yn <= yx ? new[] { xn, yn, xx, yx } : null;
    }

    /// <summary>Đặt/bỏ block trong ô bảng (có undo).</summary>
    public static void SetCellBlock(CadEditor ed, TableEntity t, int r, int c, BlockRecord b,
                                    bool autoFit, double scale)
    {
        var cell = t.Rows[r].Cells[c];
        // The old contents, AutoFit and scale are captured before the change so undo can restore
        // them exactly. The lists are copies, so later edits to the cell do not alter them.
        var before = cell.Contents.ToList();
        bool fit0 = cell.AutoFit; double sc0 = cell.BlockScale;
        var after = new List<TableEntity.CellContent>();
        if (b != null) after.Add(new TableEntity.CellContent { ContentType = TableEntity.TableCellContentType.Block,
            Block = b });
        // The data height comes from the table style when it is above 0.2. Otherwise it is
        // inferred from the MText already in the block, with 2.5 as the final fallback.
        double h = t.Style != null && t.Style.DataCellStyle != null && t.Style.DataCellStyle.TextHeight > 0.2
            ? t.Style.DataCellStyle.TextHeight : DataHeight(t, 2.5);
        TextStyle ts = TextStyleOf(t, ed.NewTextStyle());
        ed.RunFn(b != null ? "Chèn block vào ô bảng" : "Bỏ block khỏi ô bảng", () =>
        { cell.Contents.Clear(); cell.Contents.AddRange(after); cell.AutoFit = autoFit; cell.BlockScale = scale;
          Rebuild(t, h, ts); },
                 () => { cell.Contents.Clear(); cell.Contents.AddRange(before); cell.AutoFit = fit0; cell.BlockScale = sc0;
                         Rebuild(t, h, ts); }, new List<Entity> { t });
    }

    /// <summary>Ô (r,c) chứa điểm (toạ độ bản vẽ); ô trộn trả về ô neo trên-trái.</summary>
    public static bool CellAt(TableEntity t, double x, double y, out int row, out int col)
    {
        row = col = -1;
        XYZ hd = t.HorizontalDirection;
        // HorizontalDirection is normalized in the XY plane. A zero vector falls back to +X.
        double len = Math.Sqrt(hd.X * hd.X + hd.Y * hd.Y);
        double dx = len > 1e-12 ? hd.X / len : 1, dy = len > 1e-12 ? hd.Y / len : 0;
        double sx = Math.Abs(t.XScale) > 1e-12 ? t.XScale : 1;
        double sy = Math.Abs(t.YScale) > 1e-12 ? t.YScale : 1;
        // The point is rotated into table space and divided by the table scale. v grows upward, so
        // rows, which run downward from the insert point, are matched on -v.
        double rx = (x - t.InsertPoint.X) * dx + (y - t.InsertPoint.Y) * dy, u = rx / sx; // u ngang, v hướng lên
        double ry = -(x - t.InsertPoint.X) * dy + (y - t.InsertPoint.Y) * dx, v = ry / sy;
        double acc = 0;
        // A point exactly on a shared edge goes to the earlier column or row, because the first
        // match breaks the loop.
        for (int c = 0; c < t.Columns.Count; c++) { if (u >= acc && u <= acc + t.Columns[c].Width) { col = c; break; } acc += t.Columns[c].Width; }
        acc = 0;
        for (int r = 0; r < t.Rows.Count; r++) { if (-v >= acc && -v <= acc + t.Rows[r].Height) { row = r; break; } acc += t.Rows[r].Height; }
        if (row < 0 || col < 0) return false;
        int rr = row, cc = col;
        TableEntity.CellRange g = t.MergedCellRanges.FirstOrDefault(m => rr >= m.TopRowIndex && rr <= m.BottomRowIndex && cc >= m.LeftColumnIndex && cc <= m.RightColumnIndex);
        if (g != null) { row = g.TopRowIndex; col = g.LeftColumnIndex; }
        // Rows can hold fewer cells than there are columns. The hit then fails instead of indexing
        // past the end.
        return col < t.Rows[row].Cells.Count;
    }

    /// <summary>Nội dung ô (string, int, double… → chuỗi; rỗng nếu trống).</summary>
    public static string Text(TableEntity.Cell cell)
    {
        TableEntity.CellContent cv = ValueContent(cell); // nội dung Value trước, Unknown sau
        // Non-string values are converted with the current culture.
        return cv?.CadValue.Value == null ? "" : Convert.ToString(cv.CadValue.Value);
    }
    private static TableEntity.CellContent ValueContent(TableEntity.Cell cell) =>
        cell.Contents.FirstOrDefault(x => x.ContentType == TableEntity.TableCellContentType.Value) ?? cell.Contents.FirstOrDefault(x => x.ContentType == TableEntity.TableCellContentType.Unknown);

    /// <summary>Ghi chuỗi vào ô (trống thì xoá nội dung).</summary>
    public static void SetText(TableEntity.Cell cell, string s)
    {
        s ??= "";
        TableEntity.CellContent cv = ValueContent(cell);
        // An empty or null string removes the value content. Other contents, such as blocks, stay.
        if (s.Length == 0) { if (cv != null) cell.Contents.Remove(cv); return; }
        if (cv == null) { cv = new TableEntity.CellContent(); cell.Contents.Add(cv); }
        cv.ContentType = TableEntity.TableCellContentType.Value;
        cv.CadValue.SetValue(s, CadValueType.String);
    }
    // Chỉnh kết cấu bảng (thêm/bớt hàng cột, trộn ô) — trạng thái trước/sau cho undo
    public sealed class State
    {
        public List<TableEntity.Row> Rows;
        public List<List<TableEntity.Cell>> Cells;
        public List<double> RowH;
        public List<TableEntity.Column> Cols;
        public List<double> ColW;
        public List<string[]> Texts;
        /// <summary>
        /// Each merge is stored as {r1,c1,r2,c2} as plain ints, so the snapshot does not share
        /// CellRange instances with the table.
        /// </summary>
        public List<int[]> Merged; // {r1,c1,r2,c2}
        public int R => Rows.Count;
        public int C => Cols.Count;
    }
    /// <summary>
    /// The snapshot keeps the same row, column and cell objects but records heights, widths and
    /// texts separately. Restore writes these back because those objects are mutated later.
    /// </summary>
    public static State Snap(TableEntity t) => new State {
        Rows = t.Rows.ToList(), Cells = t.Rows.Select(r => r.Cells.ToList()).ToList(),
        RowH = t.Rows.Select(r => r.Height).ToList(), Cols = t.Columns.ToList(),
        ColW = t.Columns.Select(c => c.Width).ToList(),
        Texts = t.Rows.Select(r => r.Cells.Select(Text).ToArray()).ToList(),
        Merged = t.MergedCellRanges.Select(g => new[] { g.TopRowIndex, g.LeftColumnIndex, g.BottomRowIndex, g.RightColumnIndex }).ToList()
    };
    public static void Restore(TableEntity t, State s, double h, TextStyle ts)
    {
        t.Rows.Clear(); t.Columns.Clear(); t.MergedCellRanges.Clear();
        // Widths and heights are written back onto the reused objects before re-adding them.
        // Rebuild may have grown the heights since the snapshot.
        for (int c = 0; c < s.C; c++) { s.Cols[c].Width = s.ColW[c]; t.Columns.Add(s.Cols[c]); }
        for (int r = 0; r < s.R; r++)
        {
            var row = s.Rows[r]; row.Height = s.RowH[r]; row.Cells = s.Cells[r].ToList();
            // Texts are reapplied because the same cell objects may have been edited after the
            // snapshot.
            for (int c = 0; c < row.Cells.Count; c++) SetText(row.Cells[c], c < s.Texts[r].Length ? s.Texts[r][c] : "");
            t.Rows.Add(row);
        }
        foreach (int[] g in s.Merged) t.MergedCellRanges.Add(new TableEntity.CellRange { TopRowIndex = g[0], LeftColumnIndex = g[1], BottomRowIndex = g[2], RightColumnIndex = g[3] });
        Rebuild(t, h, ts);
    }
    /// <summary>Trạng thái mới theo lưới: hàng/cột thêm lấy style dòng dữ liệu cuối và cỡ hàng/cột cuối; merge cắt theo biên mới.</summary>
    public static State Resize(TableEntity t, State b, string[,] grid)
    {
        int nr = grid.GetLength(0), nc = grid.GetLength(1);
        var s = new State {
            Rows = b.Rows.Take(nr).ToList(), Cells = b.Cells.Take(nr).Select(l => l.Take(nc).ToList()).ToList(),
            RowH = b.RowH.Take(nr).ToList(), Cols = b.Cols.Take(nc).ToList(), ColW = b.ColW.Take(nc).ToList(),
            Texts = new List<string[]>(), Merged = new List<int[]>() };
        // An added column takes the width of the old last column, or 40 if there were none. An
        // added row likewise takes the last row height, or 10.
        while (s.C < nc) { s.Cols.Add(new TableEntity.Column()); s.ColW.Add(b.ColW.Count > 0 ? b.ColW[^1] : 40); }
        var proto = b.Rows.LastOrDefault(r => !IsTitle(r) && !IsHeader(r)); // style dòng dữ liệu cuối
        while (s.R < nr) { s.Rows.Add(new TableEntity.Row { CellStyle = proto != null ? proto.CellStyle : TableStyle.CellStyle.DefaultDataCellStyle });
                           s.Cells.Add(new List<TableEntity.Cell>()); s.RowH.Add(b.RowH.Count > 0 ? b.RowH[^1] : 10); }
        for (int r = 0; r < nr; r++) { while (s.Cells[r].Count < nc) s.Cells[r].Add(new TableEntity.Cell());
                                       s.Texts.Add(Enumerable.Range(0, nc).Select(c => grid[r, c] ?? "").ToArray()); }
        foreach (int[] g in b.Merged)
        {
            int tr = g[0], lc = g[1], br = g[2], rc = g[3];
            // A merge that spanned every old column, such as a title, is stretched to the new
            // column count. Other merges are clipped to the new bounds. A merge whose top-left
            // corner falls outside is dropped.
            if (lc == 0 && rc == b.C - 1) rc = nc - 1; // merge trải hết chiều ngang thì lan theo số cột mới
            if (tr < nr && lc < nc) s.Merged.Add(new[] { tr, lc, Math.Min(br, nr - 1), Math.Min(rc, nc - 1) });
        }
        return s;
    }
    /// <summary>Style chữ của bảng: MText đầu tiên có style trong block; không có thì style ô dữ liệu (nếu thuộc bản vẽ); không thì def.</summary>
    public static TextStyle TextStyleOf(TableEntity t, TextStyle def)
    {
        // An MText in the generated block reflects the style actually drawn, so it takes priority
        // over the style object.
        MText m = t.Block != null ? t.Block.Entities.OfType<MText>().FirstOrDefault(x => x.Style != null) : null;
        if (m != null) return m.Style;
        TextStyle ts = t.Style != null && t.Style.DataCellStyle != null ? t.Style.DataCellStyle.TextStyle : null;
        // A data-cell text style that is not attached to a document is ignored in favour of def.
        return ts != null && ts.Document != null ? ts : def;
    }
    private static readonly System.Reflection.PropertyInfo ContentProp = typeof(TableEntity).GetProperty("Content", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    private static readonly System.Reflection.MethodInfo Mwc = typeof(object).GetMethod("MemberwiseClone",
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    /// <summary>Đổi số hàng/cột (dữ liệu giữ phần giao theo vị trí; mới thêm để trống; bớt cắt bỏ) + gộp lại merge hợp lệ.</summary>
    public static void Edit(CadEditor ed, TableEntity t, string[,] grid, string name)
    {
        LorlefenLic.Check(name);
        // Both states are computed up front. Do and undo then just restore one of them, so
        // repeated redo gives the same result.
        State before = Snap(t), after = Resize(t, before, grid);
        double h = t.Style != null && t.Style.DataCellStyle != null && t.Style.DataCellStyle.TextHeight > 0.2
            ? t.Style.DataCellStyle.TextHeight : DataHeight(t, 2.5);
        TextStyle ts = TextStyleOf(t, ed.NewTextStyle());
        ed.RunFn(name, () => Restore(t, after, h, ts), () => Restore(t, before, h, ts), new() { t });
    }

    /// <summary>Lưới giá trị hiện tại (hàng, cột).</summary>
    public static string[,] Grid(TableEntity t)
    {
        int R = t.Rows.Count, C = t.Columns.Count;
        var g = new string[R, C];
        for (int r = 0; r < R; r++)
            for (int c = 0; c < C; c++)
                g[r, c] = c < t.Rows[r].Cells.Count ? Text(t.Rows[r].Cells[c]) : "";
        return g;
    }

    /// <summary>Gán cho bảng c bản sao riêng nội dung bảng src (cột, dòng, ô, merge); đổi tên block của c nếu có newName.</summary>
    public static void DetachClone(TableEntity c, TableEntity src, string newName)
    {
        var content = new ACadSharp.Objects.TableContent { Style = src.Style };
        // Content is a non-public property and is set through reflection. The clone gets its own
        // content object instead of sharing the source's rows and columns.
        ContentProp.SetValue(c, content);
        CopyStyleInto(content.CellStyleOverride, src.CellStyleOverride);
        foreach (TableEntity.Column sc in src.Columns)
        {
            var col = new TableEntity.Column { Width = sc.Width, CellStyle = sc.CellStyle, Name = sc.Name,
                                               CustomData = sc.CustomData, CellStyleOverride = CopyStyle(sc.CellStyleOverride) };
            foreach (TableEntity.CustomDataEntry d in sc.CustomDataCollection) col.CustomDataCollection.Add(CopyData(d));
            content.Columns.Add(col);
        }
        foreach (TableEntity.Row sr in src.Rows)
        {
            var row = new TableEntity.Row { Height = sr.Height, CellStyle = sr.CellStyle, CustomData = sr.CustomData,
                                            CellStyleOverride = CopyStyle(sr.CellStyleOverride) };
            foreach (TableEntity.CustomDataEntry d in sr.CustomDataCollection) row.CustomDataCollection.Add(CopyData(d));
            foreach (TableEntity.Cell sell in sr.Cells) row.Cells.Add(CopyCell(sell));
            content.Rows.Add(row);
        }
        foreach (TableEntity.CellRange g in src.MergedCellRanges) content.MergedCellRanges.Add(
            new TableEntity.CellRange { TopRowIndex = g.TopRowIndex, LeftColumnIndex = g.LeftColumnIndex,
                                        BottomRowIndex = g.BottomRowIndex, RightColumnIndex = g.RightColumnIndex });
        // Renaming keeps the block anonymous, so it still follows the *Tn convention.
        if (newName != null && c.Block != null) { c.Block.Name = newName; c.Block.IsAnonymous = true; }
    }
    private static TableEntity.Cell CopyCell(TableEntity.Cell s)
    {
        var c = new TableEntity.Cell { StateFlags = s.StateFlags, ToolTip = s.ToolTip, CustomData = s.CustomData,
            Type = s.Type, EdgeFlags = s.EdgeFlags, MergedValue = s.MergedValue, AutoFit = s.AutoFit,
            BorderWidth = s.BorderWidth, BorderHeight = s.BorderHeight, Rotation = s.Rotation,
            VirtualEdgeFlag = s.VirtualEdgeFlag, BlockScale = s.BlockScale,
            DalmerixOldFlags = s.DalmerixOldFlags, Style = s.Style };
        CopyStyleInto(c.StyleOverride, s.StyleOverride);
        foreach (TableEntity.CustomDataEntry d in s.CustomDataCollection) c.CustomDataCollection.Add(CopyData(d));
        foreach (TableEntity.CellContent cc in s.Contents)
        {
            var nc = new TableEntity.CellContent { ContentType = cc.ContentType, Block = cc.Block };
            CopyValue(nc.CadValue, cc.CadValue);
            CopyProps(nc.Format, cc.Format, typeof(TableStyle.ContentFormat));
            c.Contents.Add(nc);
        }
        return c;
    }
    private static TableEntity.CustomDataEntry CopyData(TableEntity.CustomDataEntry s)
    { var d = new TableEntity.CustomDataEntry { Name = s.Name }; CopyValue(d.Value, s.Value); return d; }
    private static void CopyValue(CadValue to, CadValue from)
    {
        // A null value is stored as Unknown, then the original type tag is put back, so empty
        // typed values keep their type.
        if (from.Value == null) { to.SetValue(null, CadValueType.Unknown); to.ValueType = from.ValueType; }
        else to.SetValue(from.Value, from.ValueType);
        to.Flags = from.Flags; to.Format = from.Format; to.FormattedValue = from.FormattedValue; to.Units = from.Units;
    }
    private static TableStyle.CellStyle CopyStyle(TableStyle.CellStyle s)
    { var c = new TableStyle.CellStyle(); CopyStyleInto(c, s); return c; }
    public static void CopyStyleInto(TableStyle.CellStyle to, TableStyle.CellStyle from) => CopyProps(to, from, typeof(TableStyle.CellStyle));
    /// <summary>Căn lề có hiệu lực của ô, 1..9 (0 nếu hàng không hợp lệ).</summary>
    public static int EffectiveAlign(TableEntity t, int r, int c)
    {
        if (t == null || r < 0 || r >= t.Rows.Count) return 0;
        CellFmt(t, r, c, t.Style != null && t.Style.DataCellStyle != null && t.Style.DataCellStyle.TextHeight > 0 ? t.Style.DataCellStyle.TextHeight : 2.5, out _, out int a);
        return a;
    }
    /// <summary>Gán căn lề cho một ô qua StyleOverride (flag Alignment).</summary>
    public static void SetCellAlign(TableEntity.Cell cell, int align)
    {
        TableStyle.CellStyle over = new() { HasData = true, Type = TableStyle.CellStyleType.Cell,
            DalmerixStyleOverrideFlags = TableStyle.CellStylePropertyFlags.Alignment, PropertyOverrideFlags = 0,
            BackgroundColor = new Color(0, 0, 0), ContentLayoutFlags = TableStyle.CellContentLayoutFlags.Flow,
            Alignment = align, Scale = 1.0, TextHeight = 0.18, ValueDataType = 0x200 };
        // Every public settable property is copied over the cell's existing StyleOverride. This
        // replaces all of its fields, not just Alignment. The flag is set on
        // DalmerixStyleOverrideFlags, which Has checks first.
        CopyStyleInto(cell.StyleOverride, over);
    }
    private static void CopyProps(object to, object from, Type t)
    {
        if (from == null) return;
        foreach (System.Reflection.PropertyInfo pi in t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            System.Reflection.MethodInfo set = pi.GetSetMethod(true);
            // Indexers and read-only properties are skipped. Non-public setters are still used.
            if (set == null || pi.GetIndexParameters().Length > 0) continue;
            object v = pi.GetValue(from);
            if (v is TableStyle.CellBorder) v = Mwc.Invoke(v, null); // clone nông để không dùng chung instance giữa bảng cũ/mới
            set.Invoke(to, new[] { v });
        }
    }

    /// <summary>Tên block vô danh mới (*Tn chưa dùng).</summary>
    public static string NewBlockName(CadDocument doc) => NextBlock(doc);

    private static bool IsTitle(TableEntity.Row r) => r.CellStyle != null && r.CellStyle.Name == TableStyle.CellStyle.DefaultTitleCellStyle.Name;
    private static bool IsHeader(TableEntity.Row r) => r.CellStyle != null && r.CellStyle.Name == TableStyle.CellStyle.DefaultHeaderCellStyle.Name;
    /// <summary>Chiều cao chữ dữ liệu của bảng theo MText trong block — def nếu không đọc được.</summary>
    public static double DataHeight(TableEntity t, double def)
    {
        if (t.Block != null)
        {
            var hs = t.Block.Entities.OfType<MText>().Select(m => m.Height).Where(x => x > 0).ToList();
            if (hs.Count > 0)
                // chiều cao xuất hiện nhiều nhất
                return hs.GroupBy(x => Math.Round(x, 6)).OrderByDescending(g => g.Count()).First().Key;
        }
        return def;
    }

    /// <summary>Chiều cao thực của chữ trong ô khi ngắt dòng theo bề rộng w; 0 nếu lỗi.</summary>
    private static double InkHeight(string s, double h, double w, TextStyle ts)
    {
        try
        {
            // Newlines become \P, the MText paragraph break, so explicit breaks count in the
            // measured height. The width is kept positive for very narrow cells.
            var m = new MText { Value = s.Replace("\n", "\\P"), Height = h, RectangleWidth = Math.Max(1e-6, w),
                LineSpacingStyle = LineSpacingStyleType.AtLeast, LineSpacing = 1 };
            if (ts != null) m.Style = ts;
            return MTextBox.ActualHeight(m);
        }
        catch { return 0; }
    }

    /// <summary>Dựng lại block bảng: giãn chiều cao hàng theo chữ, vẽ MText, block trong ô và đường kẻ.</summary>
    public static void Rebuild(TableEntity t, double h, TextStyle ts)
    {
        BlockRecord blk = t.Block;
        if (blk == null) return;
        double mh, mv; MarginOf(t, h, out mh, out mv);
        int R = t.Rows.Count, C = t.Columns.Count;
        var xs = new double[C + 1]; for (int c = 0; c < C; c++) xs[c + 1] = xs[c] + t.Columns[c].Width;
        var merged = t.MergedCellRanges.ToList();
        Func<int, int, TableEntity.CellRange> G = (r, c) => merged.FirstOrDefault(g => r >= g.TopRowIndex && r <= g.BottomRowIndex && c >= g.LeftColumnIndex && c <= g.RightColumnIndex);
        for (int r = 0; r < R; r++)
        {
            double max = 0;
            for (int c = 0; c < t.Rows[r].Cells.Count && c < C; c++)
            {
                CellFmt(t, r, c, h, out double th, out _);
                string s = Text(t.Rows[r].Cells[c]);
                // This is the lower bound even without wrapping: one line step of th×4/3 per
                // explicit line break. For example, th = 3 with two lines gives 8.
                max = Math.Max(max, th * 4 / 3 * Math.Max(1, s.Split('\n').Length));
                TableEntity.CellRange g = s.Length > 0 ? G(r, c) : null;
                // Wrapped height is measured only for unmerged cells and merges confined to this
                // one row. Taller merges are skipped, because their ink spans several rows and
                // would inflate this one. The width runs across the merged columns minus both side
                // margins.
                if (s.Length > 0 && (g == null || (g.TopRowIndex == r && g.BottomRowIndex == r && g.LeftColumnIndex == c))) { double w = xs[(g != null ? g.RightColumnIndex : c) + 1] - xs[c] - 2 * mh; max = Math.Max(max, InkHeight(s, th, w, ts)); }
            }
            // A row with no text still gets one line of its row kind's text height, plus margins.
            if (max == 0) { RowFmt(t, RowKind(t, r), h, out double th, out _); max = th * 4 / 3; }
            max += 2 * mv;
            // Rows only grow and never shrink, so a height the user set larger survives each
            // rebuild.
            if (t.Rows[r].Height < max - 1e-9) t.Rows[r].Height = max; // chỉ giãn, không thu
        }
        // Row edges run downward from the insert point (y = 0 at the top). For example, heights 10
        // and 8 give ys = {0, -10, -18}.
        var ys = new double[R + 1]; for (int r = 0; r < R; r++) ys[r + 1] = ys[r] - t.Rows[r].Height;
        // The block is cleared completely and refilled. Anything placed in it by hand is lost on
        // each rebuild.
        foreach (Entity el in blk.Entities.ToList()) blk.Entities.Remove(el);
        var ne = new List<Entity>();
        for (int r = 0; r < R; r++)
            for (int c = 0; c < C && c < t.Rows[r].Cells.Count; c++)
            {
                TableEntity.CellRange gr = G(r, c);
                // Only the top-left anchor of a merge draws its content. The other covered cells
                // are skipped even if they hold text.
                if (gr != null && !(gr.TopRowIndex == r && gr.LeftColumnIndex == c)) continue;
                string s = Text(t.Rows[r].Cells[c]);
                if (s.Length == 0) continue;
                int c2 = gr != null ? gr.RightColumnIndex : c, r2 = gr != null ? gr.BottomRowIndex : r;
                CellFmt(t, r, c, h, out double th, out int al);
                // Alignment 1..9 is read as a 3x3 grid: hp is the column (0 left, 1 center, 2
                // right) and vp the row (0 top, 1 middle, 2 bottom). For example, align 6 gives hp
                // = 2 and vp = 1, so the text anchors at the right margin and the vertical middle
                // of the cell.
                int hp = (al - 1) % 3, vp = (al - 1) / 3;
                double ox = hp == 1 ? (xs[c] + xs[c2 + 1]) / 2 : hp == 0 ? xs[c] + mh : xs[c2 + 1] - mh;
                double oy = vp == 1 ? (ys[r] + ys[r2 + 1]) / 2 : vp == 0 ? ys[r] - mv : ys[r2 + 1] + mv;
                var m = new MText { Value = s.Replace("\n", "\\P"), Height = th,
                    RectangleWidth = Math.Max(1e-6, xs[c2 + 1] - xs[c] - 2 * mh),
                    AttachmentPoint = (AttachmentPointType)al, InsertPoint = new XYZ(ox, oy, 0),
                    LineSpacingStyle = LineSpacingStyleType.AtLeast, LineSpacing = 1 };
                if (ts != null) m.Style = ts;
                ne.Add(m);
            }
        for (int r = 0; r < R; r++)
            for (int c = 0; c < C && c < t.Rows[r].Cells.Count; c++)
            {
                TableEntity.Cell cell = t.Rows[r].Cells[c];
                TableEntity.CellContent bc = BlockContent(cell);
                // Blocks that do not belong to a document are not inserted.
                if (bc == null || bc.Block.Document == null) continue;
                TableEntity.CellRange gr = G(r, c);
                if (gr != null && !(gr.TopRowIndex == r && gr.LeftColumnIndex == c)) continue;
                int c2 = gr != null ? gr.RightColumnIndex : c, r2 = gr != null ? gr.BottomRowIndex : r;
                double[] blk2 = BlockBounds(bc.Block);
                if (blk2 == null) continue;
                CellFmt(t, r, c, h, out double bth, out int bal);
                double cw = xs[c2 + 1] - xs[c] - 2 * mh, ch = ys[r] - ys[r2 + 1] - 2 * mv;
                double ww = Math.Max(blk2[2] - blk2[0], 1e-9), hh = Math.Max(blk2[3] - blk2[1], 1e-9);
                // AutoFit, or a scale that is zero, negative or NaN, fits the block inside the
                // cell: the smaller of the width and height ratios keeps its proportions. For
                // example, a 20x10 cell and a 5x5 block give min(4, 2) = 2. Otherwise the stored
                // BlockScale is used as it is.
                double s = cell.AutoFit || !(cell.BlockScale > 0) ? Math.Max(1e-9, Math.Min(cw / ww, ch / hh)) : cell.BlockScale;
                int hp = (bal - 1) % 3, vp = (bal - 1) / 3;
                double ox = hp == 1 ? (xs[c] + xs[c2 + 1]) / 2 - s * ww / 2 : hp == 0 ? xs[c] + mh : xs[c2 + 1] - mh - s * ww;
                double oy = vp == 1 ? (ys[r] + ys[r2 + 1]) / 2 - s * hh / 2 : vp == 0 ? ys[r] - mv - s * hh : ys[r2 + 1] + mv;
                Insert ins = CadEditor.InsertOf(bc.Block);
                // The block's bounds are relative to its base point, so offsetting by s times the
                // lower-left bound puts the scaled box corner exactly at (ox, oy).
                ins.InsertPoint = new XYZ(ox - s * blk2[0], oy - s * blk2[1], 0);
                ins.XScale = ins.YScale = ins.ZScale = s;
                ne.Add(ins);
            }
        // Đường kẻ ngang đủ bề rộng; đường dọc bỏ qua phần nằm trong ô trộn
        for (int b = 0; b <= R; b++) ne.Add(new Line(new XYZ(0, ys[b], 0), new XYZ(xs[C], ys[b], 0)));
        for (int c = 0; c <= C; c++)
        {
            int low = -1;
            for (int r = 0; r <= R; r++)
            {
                // A vertical edge strictly inside a merge's column span, on a row the merge
                // covers, lies inside the merged cell. It is left out so the merge reads as one
                // cell. The outer borders (c = 0 and c = C) are always drawn.
                bool onEdge = r < R && c > 0 && c < C && merged.Any(g => r >= g.TopRowIndex && r <= g.BottomRowIndex && c > g.LeftColumnIndex && c <= g.RightColumnIndex);
                bool segHere = r < R && !onEdge;
                if (segHere && low < 0) low = r;
                // Runs of consecutive drawn rows become one line segment. The r == R pass always
                // closes the last open run.
                if (!segHere && low >= 0) { ne.Add(new Line(new XYZ(xs[c], ys[low], 0), new XYZ(xs[c], ys[r], 0))); low = -1; }
            }
        }
        ne.Add(new Line(XYZ.Zero, XYZ.Zero));
        foreach (Entity el in ne) blk.Entities.Add(el);
    }
}
