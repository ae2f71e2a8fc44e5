/*
 * Two modal dialogs for working with block definitions in the current drawing. BlockPickDialog
 * lists the blocks that BEDIT can edit. It draws a preview of the selected one with the same scene
 * renderer used for Model Space, and leaves the chosen block in Result. XrefDialog shows one table
 * row per external reference. Reload, detach and bind run through a shared wrapper that catches
 * errors, rebuilds the rows and reports the outcome. Attach only picks a file and closes, so the
 * dialog's owner does the attaching through AttachPath.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Avalonia.Layout;
using Avalonia.Input;

namespace Dalmerix.Studio;

// Hộp chọn block cho BEDIT: danh sách + ảnh xem trước.
public sealed class BlockPickDialog : AvaDialog
{
    readonly ACadSharp.CadDocument doc;
    /// <summary>
    /// Both Ok and ShowPreview look blocks up here by name, so if two blocks share a name, the
    /// first one wins.
    /// </summary>
    readonly List<BlockRecord> blocks;
    readonly ListBox list = new ListBox { Width = 230, Margin = new Thickness(0, 0, 10, 0) };
    readonly Image preview = new Image { Width = 260, Height = 260, Stretch = Avalonia.Media.Stretch.Uniform };
    readonly TextBlock info = new TextBlock { Foreground = DlgUi.Dim, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 0), MaxWidth = 260, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>
    /// Stays null unless Ok finds a block matching the selection. DialogResult is set to true only
    /// in that case.
    /// </summary>
    public BlockRecord? Result { get; private set; }

    public BlockPickDialog(ACadSharp.CadDocument d)
    {
        doc = d; blocks = ScriptCmds.EditableBlocks(d);
        Title = Lang.T("Sửa định nghĩa block (BEDIT)"); Width = 560; Height = 430;
        MinWidth = 540; MinHeight = 400;
        list.Name = nameof(list); preview.Name = nameof(preview); info.Name = nameof(info);
        Util2Ui.Compact(list);
        // The items are plain name strings, so SelectedItem is a string and is compared against
        // BlockRecord.Name.
        list.ItemsSource = blocks.Select(x => x.Name).ToList();

        var ok = DlgUi.Btn("Sửa block", accent: true); ok.Name = "ok";
        ok.Click += (_, _) => Ok();
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel"; cancel.Click += (_, _) => Close();

        var prev = new StackPanel();
        prev.Children.Add(new Avalonia.Controls.Border { Child = preview,
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(33, 40, 48)),  // nền xem trước
            BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left });
        prev.Children.Add(info);
        var split = new DockPanel { Margin = new Thickness(10, 10, 10, 0) };
        DockPanel.SetDock(list, Dock.Left); split.Children.Add(list); split.Children.Add(prev);

        var bar = DlgUi.Bar(ok, cancel);
        DockPanel.SetDock(bar, Dock.Bottom);
        Content = new DockPanel
        {
            Children =
            {
                bar, split,
            }
        };

        // SelectionChanged is hooked up only after this line, so the first preview has to be drawn
        // by an explicit call.
        if (blocks.Count > 0) { list.SelectedIndex = 0; ShowPreview(); }
        else info.Text = Lang.T("Bản vẽ không có block thường để sửa (block động / ẩn danh / XREF không sửa bằng BEDIT).");
        list.SelectionChanged += (_, _) => ShowPreview();
        list.DoubleTapped += (_, _) => Ok();
        Opened += (_, _) => { if (list.SelectedItem != null) list.ScrollIntoView(list.SelectedItem); list.Focus(); };
    }

    // Hook kiểm thử: chọn block theo tên (kéo theo dựng ảnh xem trước).
    public void TestPick(string name) => list.SelectedItem = name;
    public int TestCount => blocks.Count;
    public bool TestHasPreview => preview.Source != null;

    void Ok()
    {
        // With nothing selected, SelectedItem as string is null and no name matches, so the dialog
        // stays open.
        Result = blocks.FirstOrDefault(x => x.Name == list.SelectedItem as string);
        if (Result != null) DialogResult = true;
    }

    // Dựng ảnh xem trước của block bằng cùng bộ vẽ cảnh như Model Space;
    // lỗi khi dựng hiện ở dòng thông tin.
    void ShowPreview()
    {
        // Cleared first so that an empty block, a missing selection or a render error never leaves
        // the previous block's image showing.
        preview.Source = null;
        var b = blocks.FirstOrDefault(x => x.Name == list.SelectedItem as string);
        if (b == null) return;
        try
        {
            var s = CadScene.FromBlock(doc, b, b.Name).Scene;
            int prims = b.Entities.Count();
            // A block whose scene is empty still reports its entity count, but it gets no image.
            if (s.Empty) { info.Text = b.Name + " — " + prims + Lang.T(" đối tượng (không có hình)"); return; }
            // The bitmap is twice the 260-pixel Image, which scales it down with Uniform stretch.
            const int S = 520;
            using var bmp = new SkiaSharp.SKBitmap(S, S);
            using (var c = new SkiaSharp.SKCanvas(bmp))
            {
                c.Clear(SceneRenderer.Background);
                // The 1e-6 floor keeps a zero-width or zero-height extent, such as a single
                // horizontal line, from collapsing the fit box.
                double rw = Math.Max(s.X1 - s.X0, 1e-6), rh = Math.Max(s.Y1 - s.Y0, 1e-6);   // cùng khung để GIỮ TỈ LỆ hình
                // The margin is 6% of the larger side on every edge. For example, a 100×40 extent
                // gives a padding of 6, so the fitted box is 112×52.
                double padC = Math.Max(rw, rh) * 0.06;
                var xf = new ViewXf { W = S, H = S };
                xf.Fit(s.X0 - padC, s.Y0 - padC, s.X1 + padC, s.Y1 + padC);
                SceneRenderer.Render(c, s, xf);
                preview.Source = AvaUi.ToBitmap(bmp);
            }
            // Counts only top-level Model Space inserts that point at this record. Inserts nested
            // inside other blocks are not counted.
            int insertCount = doc.Entities.OfType<Insert>().Count(i => i.Block == b);
            info.Text = b.Name + " — " + prims + Lang.T(" đối tượng, ") + insertCount + Lang.T(" bản chèn trong Model.");
        }
        catch (Exception ex) { info.Text = Lang.T("Không dựng được ảnh xem trước: ") + ex.Message; }
    }
}

// Hộp thoại XREF: bảng tham chiếu + thao tác gắn / nạp lại / gỡ / đường dẫn.
public sealed class XrefDialog : AvaDialog
{
    /// <summary>
    /// A per-row snapshot taken during Fill. B keeps the record so that actions can work on the
    /// real reference.
    /// </summary>
    sealed class Row { public string Name = "", Status = "", Path = ""; public int Count; public BlockRecord B = null!; }
    readonly ScriptCtx c;
    readonly ListBox list = new ListBox();
    readonly TextBlock info = Util2Ui.Info(6);
    List<Row> rows = new List<Row>();
    // Bảng bằng Grid + header dùng chung: cột thẳng hàng.
    const string Cols = "160,110,*,70";
    /// <summary>
    /// Set only by Attach or TestAttach just before closing. The owner reads it after the dialog
    /// closes and performs the attach itself.
    /// </summary>
    public string? AttachPath { get; private set; }

    public XrefDialog(ScriptCtx ctx)
    {
        c = ctx; Title = Lang.T("Tham chiếu ngoài (XREF)"); Width = 760; Height = 420;
        MinWidth = 560;
        MinHeight = 300;
        list.Name = nameof(list); info.Name = nameof(info);
        // Each Row is drawn as a Grid that uses the same column string as the header.
        list.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Row>((r, _) => RowView(r));

        var attach = DlgUi.Btn("Gắn tệp…"); attach.Name = "attach"; attach.Click += (_, _) => Attach();
        var reload = DlgUi.Btn("Nạp lại"); reload.Name = "reload";
        reload.Click += (_, _) => Do(r => { ScriptCmds.ReloadXref(c.Ed, r.B); return Lang.T("Đã nạp lại ") + r.Name; });
        var detach = DlgUi.Btn("Gỡ"); detach.Name = "detach";
        detach.Click += (_, _) => Do(r => { int n = ScriptCmds.DetachXref(c.Ed, r.B); return Lang.T("Đã gỡ ") + r.Name + " (" + n + Lang.T(" bản chèn)"); });
        var bind = DlgUi.Btn("Gắn vào bản vẽ"); bind.Name = "bind";
        bind.Click += (_, _) => Do(r =>
        {
            // BindXref returns null on success and fills path. Otherwise it returns an error text,
            // which is shown instead of the success message.
            string msg = ScriptCmds.BindXref(c, r.B, out string path);
            c.Ed.Regen();
            return msg == null ? Lang.T("Đã gắn ") + r.Name + Lang.T(" thành block thường (") + Lang.T(path) + ")" : Lang.T(msg);
        });
        var repath = DlgUi.Btn("Đổi đường dẫn…"); repath.Name = "path"; repath.Click += (_, _) => Repath();
        var cancel = DlgUi.Btn("Đóng", false, true); cancel.Name = "cancel"; cancel.Click += (_, _) => Close();

        var split = new DockPanel();
        var bottom = new StackPanel();
        bottom.Children.Add(info);
        DockPanel.SetDock(bottom, Dock.Bottom);
        split.Children.Add(bottom);
        split.Children.Add(Util2Ui.Table(
            Util2Ui.Head(Cols, new[] { "Tên", "Trạng thái", "Đường dẫn lưu", "Bản chèn" }),
            list, new Thickness(0)));
        // Nút tách trái/phải: nút Đóng dính mép phải.
        Content = DlgUi.Shell(split, DlgUi.BarLR(new Control[] { attach, reload, detach, bind, repath }, new[] { cancel }), false);
        // Raised after the content has been built. Width is then pushed up to at least the new
        // minimum.
        MinWidth = 700;
        if (Width < MinWidth) Width = MinWidth;
        DlgUi.Cap(this);   // cap trước khi nạp hàng
        Fill();
    }

    static Control RowView(Row? r)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols) };
        // A null item gets an empty grid so the template never fails.
        if (r == null) return g;
        g.Children.Add(Util2Ui.Cell(r.Name, 0));
        g.Children.Add(Util2Ui.Cell(Lang.T(r.Status), 1));
        g.Children.Add(Util2Ui.Cell(r.Path, 2, dim: true));
        // The count uses the invariant culture so it does not change with the locale.
        g.Children.Add(Util2Ui.Cell(r.Count.ToString(CultureInfo.InvariantCulture), 3, false, false));
        return g;
    }

    // Hook kiểm thử.
    public int TestCount => rows.Count;
    /// <summary>
    /// Returns false without changing the selection when no row has that name.
    /// </summary>
    public bool TestSelect(string name)
    {
        int i = rows.FindIndex(r => r.Name == name);
        if (i < 0) return false;
        list.SelectedIndex = i;
        return true;
    }
    public string TestRow(int i)
        => i < 0 || i >= rows.Count ? null : rows[i].Name + " | " + rows[i].Status + " | " + rows[i].Path + " | " + rows[i].Count;
    public void TestAttach(string file)
    {
        AttachPath = file;  // qua đúng lối đóng hộp thật: chủ dialog lo gắn
        Close();
    }
    public bool TestRepath(string file)
    {
        if (!(list.SelectedItem is Row r)) return false;
        RepathTo(r, file);
        return true;
    }

    void Fill()
    {
        var doc = c.Doc;
        // Rows are rebuilt from the document each time, so Status, Path and Count reflect the
        // latest action, and the selection goes back to the first row.
        rows = ScriptCmds.Xrefs(doc).Select(b => new Row
        {
            Name = b.Name, Status = XrefCache.Status(doc, b), Path = b.BlockEntity.XRefPath,
            Count = ScriptCmds.InsertsOf(doc, b).Count, B = b,
        }).ToList();
        list.ItemsSource = rows;
        if (rows.Count > 0) list.SelectedIndex = 0;
        info.Text = rows.Count == 0 ? Lang.T("Bản vẽ chưa có tham chiếu ngoài — \"Gắn tệp…\" để gắn DWG / DXF.")
            : rows.Count + Lang.T(" tham chiếu ngoài. Đường dẫn tương đối tính theo thư mục bản vẽ (")
              + (XrefCache.HostPath(doc) ?? Lang.T("chưa lưu")) + ").";
    }

    /// <summary>
    /// Requires a selected row. Any exception from the action becomes the message text. Fill runs
    /// in both cases so that the table matches the document, and then the undo hint is added to the
    /// message.
    /// </summary>
    void Do(Func<Row, string> f)
    {
        // Without a selection the action is not run and the table is not refreshed.
        if (!(list.SelectedItem is Row r)) { info.Text = Lang.T("Chọn một tham chiếu."); return; }
        string msg;
        try { msg = f(r); } catch (Exception e) { msg = Lang.T("Lỗi: ") + e.Message; }
        Fill();
        info.Text = msg + Lang.T(" (Ctrl+Z hoàn tác sau khi đóng hộp).");
    }

    void Attach()
    {
        var dlg = new FilePick { Filter = Lang.T("Bản vẽ (*.dwg;*.dxf)|*.dwg;*.dxf"), Title = Lang.T("Gắn tham chiếu ngoài") };
        if (!Dlg.PickOpen(dlg, this)) return;
        // Nothing is attached here. Closing hands the chosen path to the owner.
        AttachPath = dlg.FileName;
        Close();
    }

    void Repath()
    {
        if (!(list.SelectedItem is Row r)) { info.Text = Lang.T("Chọn một tham chiếu."); return; }
        var dlg = new FilePick { Filter = Lang.T("Bản vẽ (*.dwg;*.dxf)|*.dwg;*.dxf"), Title = Lang.T("Tệp mới cho ") + r.Name };
        if (!Dlg.PickOpen(dlg, this)) return;
        RepathTo(r, dlg.FileName);
    }

    /// <summary>
    /// Stores the new path and then reloads from it before refreshing the table. Exceptions are not
    /// caught here, so they reach the caller.
    /// </summary>
    void RepathTo(Row r, string file)
    {
        ScriptCmds.RepathXref(c.Ed, r.B, file);
        ScriptCmds.ReloadXref(c.Ed, r.B);    // nạp theo tệp mới ngay
        Fill();
        info.Text = Lang.T("Đã đổi đường dẫn ") + r.Name + ".";
    }
}
