using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

// Bảng biểu: kiểu bảng (TABLESTYLE), chèn bảng (TABLE), sửa nội dung bảng (TABLEEDIT).
public static partial class ScriptCmds
{
    /// <summary>Tạo kiểu bảng mới với cao chữ dữ liệu/đầu cột/tiêu đề; null nếu được,
    /// không thì là câu lỗi.</summary>
    public static string TableStyleNew(CadEditor ed, string name, double hData, double hHeader, double hTitle)
    {
        var doc = ed.Doc;
        name = (name ?? "").Trim();
        if (name.Length == 0 || name.IndexOfAny(BadName) >= 0)
            return "Tên kiểu không hợp lệ";
        if (doc.TableStyles.TryGet(name, out _))
            return "Đã có kiểu " + name;
        if (hData <= 0 || hHeader <= 0 || hTitle <= 0) return "Cao chữ phải > 0";
        // The style is built once outside the undo pair, so redo re-adds the same object instead
        // of a fresh copy.
        var st = TableGen.MakeStyle(name, hData, hHeader, hTitle, ed.NewTextStyle());
        // Undo and redo both check by name first, so replaying either step twice neither
        // duplicates the style nor fails on a missing one.
        ed.RunFn("Tạo kiểu bảng " + name,
            () => { if (!doc.TableStyles.TryGet(name, out _)) doc.TableStyles.Add(st); },
            () => { if (doc.TableStyles.TryGet(name, out _)) doc.TableStyles.Remove(name); });
        return null;
    }

    /// <summary>Đổi cao chữ của kiểu (Undo được).</summary>
    public static void TableStyleModify(CadEditor ed, TableStyle st,
        double hData, double hHeader, double hTitle)
    {
        // Old heights are captured before RunFn so undo restores exactly these values, not
        // whatever the dialog sent.
        double d0 = st.DataCellStyle.TextHeight, e0 = st.HeaderCellStyle.TextHeight,
               t0 = st.TitleCellStyle.TextHeight;
        ed.RunFn("Sửa kiểu bảng " + st.Name,
            () => { st.DataCellStyle.TextHeight = hData;
                    st.HeaderCellStyle.TextHeight = hHeader;
                    st.TitleCellStyle.TextHeight = hTitle; },
            () => { st.DataCellStyle.TextHeight = d0;
                    st.HeaderCellStyle.TextHeight = e0;
                    st.TitleCellStyle.TextHeight = t0; });
    }

    /// <summary>Xóa kiểu (Standard không xóa; đang dùng thì chịu). Null nếu xong.</summary>
    public static string TableStyleDelete(CadEditor ed, TableStyle st)
    {
        var doc = ed.Doc;
        if (st.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase))
            return "Không xóa kiểu Standard";
        // A style still referenced by any table is refused; deleting it would leave those tables
        // without a style.
        if (TablesOf(doc, st) > 0)
            return "Kiểu " + st.Name + " đang được dùng";
        string name = st.Name;
        ed.RunFn("Xóa kiểu bảng " + name,
            () => { if (doc.TableStyles.TryGet(name, out _)) doc.TableStyles.Remove(name); },
            () => { if (!doc.TableStyles.TryGet(name, out _)) doc.TableStyles.Add(st); });
        // The current-style name is cleared outside the undo pair, so undoing the delete does not
        // make it current again.
        if (string.Equals(TableStyleCurrent, name, StringComparison.OrdinalIgnoreCase))
            TableStyleCurrent = null;
        return null;
    }

    // Kiểu bảng: có UI thì mở hộp thoại quản lý kiểu; console thì đặt hiện hành,
    // tạo mới hoặc liệt kê các kiểu.
    private static IEnumerable<Ask> TableStyleCmd(ScriptCtx c)
    {
        var doc = c.Doc;
        if (Dlg.HasUi)
        {
            var d = new TableStyleDialog(c.Ed);
            Dlg.ShowModal(d);
            if (d.Done != null) c.Note(d.Done);
            yield break;
        }
        // console: S đặt hiện hành, N tạo mới, ? liệt kê
        yield return c.Key("kiểu bảng [S đặt hiện hành / N mới / ? liệt kê]", "S N ?", "?");
        if (c.R.None) yield break;
        if (c.R.Is("?"))
        {
            var cur = CurrentTableStyle(doc);
            c.Report("Kiểu bảng", string.Join("\n", doc.TableStyles
                .Select(s => (ReferenceEquals(s, cur) ? "* " : "  ") + s.Name
                    + " | dữ liệu " + F(s.DataCellStyle.TextHeight)
                    + " | đầu cột " + F(s.HeaderCellStyle.TextHeight)
                    + " | tiêu đề " + F(s.TitleCellStyle.TextHeight)
                    + " | " + TablesOf(doc, s) + " bảng")));
            c.Note(doc.TableStyles.Count() + " kiểu bảng (* = hiện hành)");
            yield break;
        }
        bool nw = c.R.Is("N");
        yield return c.Text(nw ? L("tên kiểu mới", "Enter new table style name")
            : L("tên kiểu", "Enter table style name"), null, true);
        if (c.R.None) yield break;
        string name = c.R.Text.Trim();
        if (nw)
        {
            yield return c.Number(L("cao chữ dữ liệu", "Specify data text height"),
                DefTextHeight(doc));
            if (c.R.None) yield break;
            double h = c.R.Num;
            // Title height is 4/3 of the data height, e.g. 3.0 gives a 4.0 title; header uses the
            // data height.
            var err = TableStyleNew(c.Ed, name, h, h, h * 4.0 / 3.0); // tiêu đề = 4/3 cao chữ
            if (err != null) { c.Note(err); yield break; }
        }
        // After N this looks the new style up again, so the lookup failing covers both an unknown
        // name and a failed create.
        if (!doc.TableStyles.TryGet(name, out var st))
        {
            c.Note("Không có kiểu " + name);
            yield break;
        }
        TableStyleCurrent = st.Name;
        c.Note((nw ? "Đã tạo và đặt" : "Đã đặt") + " kiểu bảng hiện hành: " + st.Name);
    }

    // Chèn bảng: có UI thì hỏi qua hộp thoại "Insert Table", console thì hỏi số cột và
    // số hàng dữ liệu. Cao chữ lấy theo kiểu bảng hiện hành nếu có; kiểu khác cỡ thì
    // TableGen.EnsureStyle lo kiểu cùng cỡ.
    private static IEnumerable<Ask> TableCmd(ScriptCtx c)
    {
        var ed = c.Ed;
        var doc = c.Doc;
        int nc = 3, nr = 3;
        double h = ed.InPaper ? 2.5 : DefTextHeight(doc), cw = 0;
        bool title = true, header = true;
        var cst = CurrentTableStyle(doc);
        if (cst?.DataCellStyle != null && cst.DataCellStyle.TextHeight > 0) h = cst.DataCellStyle.TextHeight;
        if (Dlg.HasUi)
        {
            var d = new TableNewDialog(h);
            if (!Dlg.ShowModal(d).GetValueOrDefault()) yield break;
            nc = d.Cols; nr = d.DataRows; cw = d.ColWidth; h = d.TextH;
            title = d.TitleRow; header = d.HeaderRow;
        }
        else
        {
            yield return c.Number("số cột", 3);
            if (c.R.None) yield break;
            // Typed counts are rounded and clamped: columns to 1..50, e.g. 0 becomes 1 and 80
            // becomes 50.
            nc = Math.Max(1, Math.Min(50, (int)Math.Round(c.R.Num)));
            yield return c.Number("số hàng dữ liệu", 3);
            if (c.R.None) yield break;
            // Data rows may be 0 so a table can hold only title and header rows; the cap is 500.
            nr = Math.Max(0, Math.Min(500, (int)Math.Round(c.R.Num)));
        }
        // Default column width scales with text height, e.g. h = 4.5 gives width 40.
        if (cw <= 0) cw = h * 40.0 / 4.5;   // mặc định theo cao chữ
        yield return c.Point("góc trên trái của bảng");
        if (c.R.None) yield break;
        // số hàng = dữ liệu + tiêu đề + đầu cột
        int rows = nr + (title ? 1 : 0) + (header ? 1 : 0);
        // With no data, title or header rows the grid would have zero rows, so one row is kept.
        if (rows == 0) rows = 1;   // không hàng nào thì vẫn giữ 1 hàng
        var grid = new string[rows, nc];
        if (title) grid[0, 0] = "TIÊU ĐỀ";
        var ts = ed.NewTextStyle();
        // kiểu hiện hành nếu cùng cao chữ, không thì kiểu cùng cỡ từ TableGen.EnsureStyle
        var st = (cst?.DataCellStyle != null && Math.Abs(cst.DataCellStyle.TextHeight - h) < 1e-9)
            ? cst : TableGen.EnsureStyle(doc, ts, h);
        var t = TableGen.Create(doc, st, new XYZ(c.R.X, c.R.Y, 0), grid,
                    Enumerable.Repeat(cw, nc).ToArray(), h, h * 4.0 / 3.0 + 2 * h / 3.0,
                    title, header, ts);
        var l = ed.CurrentLayer;                   // xài layer hiện hành
        if (l != null) t.Layer = l;
        ed.AddEntities(new List<Entity>{ t }, "Chèn bảng " + rows + "×" + nc);
        // có UI thì mở ngay hộp sửa nội dung bảng vừa chèn
        if (Dlg.HasUi)
        {
            // The dialog treats row 1 as a merged title only when a title exists and there is more
            // than one column to merge.
            var ed2 = new TableEditDialog(TableGen.Grid(t), title && nc > 1);
            if (Dlg.ShowModal(ed2).GetValueOrDefault() && ed2.Result != null)
                TableGen.Edit(ed, t, ed2.Result, "Nhập nội dung bảng");
        }
        c.Note("Đã chèn bảng " + rows + " hàng × " + nc + " cột (kiểu " + st.Name
            + ") — nháy đúp bảng để sửa ô");
    }

    // Sửa bảng: chọn một bảng rồi sửa nội dung ô.
    private static IEnumerable<Ask> TableEditCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn bảng", e => e is TableEntity ? null : "Chọn bảng (ACAD_TABLE)");
        if (c.R.None) yield break;
        // The pick filter already rejects non-tables; this also ends the command if the picked
        // entity is not a table.
        if (c.R.Ent is not TableEntity t) yield break;
        foreach (var a in TableEditOn(c, t)) yield return a;
    }

    // Sửa nội dung bảng: có UI thì qua TableEditDialog, console thì hỏi từng ô
    // "hàng,cột" tới khi Enter trống.
    internal static IEnumerable<Ask> TableEditOn(ScriptCtx c, TableEntity t)
    {
        var grid = TableGen.Grid(t);
        if (Dlg.HasUi)
        {
            // A merge starting at row 0, column 0 and reaching the last column is taken as a title
            // row.
            bool meta = t.MergedCellRanges.Any(g => g.TopRowIndex == 0 && g.LeftColumnIndex == 0
                && g.RightColumnIndex == t.Columns.Count - 1);   // hàng 1 một ô chạy ngang = tiêu đề
            var d = new TableEditDialog(grid, meta);
            if (!Dlg.ShowModal(d).GetValueOrDefault() || d.Result == null) yield break;
            TableGen.Edit(c.Ed, t, d.Result, "Sửa bảng");
            c.Note("Đã sửa bảng");
            yield break;
        }
        int n = 0;
        while (true)
        {
            yield return c.Text("ô cần sửa \"hàng,cột\" (đếm từ 1; Enter = xong)", "");
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) break;
            var kv = c.R.Text.Split(',');
            // Input must be exactly "row,col", 1-based and inside the grid; anything else
            // re-prompts without ending the loop.
            if (kv.Length != 2 || !int.TryParse(kv[0].Trim(), out int r)
                || !int.TryParse(kv[1].Trim(), out int col)
                || r < 1 || col < 1 || r > grid.GetLength(0) || col > grid.GetLength(1))
            { c.Note("Gõ hàng,cột trong bảng (vd. 2,3)"); continue; }
            yield return c.Text("nội dung ô " + r + "," + col, grid[r - 1, col - 1], true);
            if (c.R.None) break;
            grid[r - 1, col - 1] = c.R.Text ?? "";
            n++;
        }
        // All console edits go in as one TableGen.Edit call, and only if at least one cell
        // changed.
        if (n > 0)
        {
            TableGen.Edit(c.Ed, t, grid, "Sửa bảng");
            c.Note("Đã sửa " + n + " ô");
        }
    }
}
