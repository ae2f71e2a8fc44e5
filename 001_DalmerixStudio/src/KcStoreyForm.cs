/*
 * Shows an editable table of storeys (name, floor elevation, derived storey height, plan-region
 * summary, architectural flag) next to a column of action buttons, and writes edits straight into
 * the Storey objects held in List. Text boxes are typed into freely: Pull copies their text into
 * the model, and Fill re-sorts List by elevation and rebuilds or refreshes the rows. Commit runs
 * Pull first whenever a row differs from its storey, so adding, deleting or sampling never drops
 * typed text. The busy flag stops control events from re-entering while Fill or ShowRow set
 * values. Callers read List, Changed, Saved and PickFor after the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using TorvoLia;
using static Dalmerix.Studio.DlgUi;

namespace Dalmerix.Studio;

public sealed class KcStoreyForm : AvaDialog
{
    /// <summary>
    /// Fill replaces this with a new sorted list instead of changing it in place, so callers must
    /// read this field after closing rather than keep the list they passed in.
    /// </summary>
    public List<Storey> List;
    public bool Changed;
    public bool Saved;
    /// <summary>
    /// Set by the pick button to the selected storey just before the window closes; Saved stays
    /// false on that path.
    /// </summary>
    public Storey PickFor;
    public KcStoreyForm(List<Storey> list, Func<List<Storey>, Storey, Storey, bool, int> copyFn,
        bool changed, int select, bool ar = false)
    {
        List = list ?? new List<Storey>();
        copy = copyFn;
        Changed = changed;
        arch = ar;
        // If Ctx.GS throws, the failure is swallowed and the title simply ends without a code.
        string code = ""; try { code = Ctx.GS("name"); } catch { }
        Title = Lang.T(arch ? "Khai báo tầng (kiến trúc, điện nước) — " : "Quản lý tầng — ") + code;
    // Cửa sổ có thể phóng to nhưng KHÔNG quá màn hình (biết miền làm việc).
    Width = 820; Height = 540; MinWidth = 660; MinHeight = 400;
    DlgUi.Cap(this, 1200, 800);
        // Fill and the row handlers check this flag so that nothing is rebuilt or written after
        // the window has gone.
        Closed += (s, e) => closed = true;
        rows.Name = "list";
        cbSrc.Name = "source"; chkAll.Name = "copyall";
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols), Background = Head };
        for (int i = 0; i < Heads.Length; i++)
        {
            var h = new TextBlock { Text = Lang.T(Heads[i]), FontSize = 12, Foreground = Dim,
                Margin = new Thickness(6, 4, 4, 4), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
            // Cột Kiến trúc: chú thích ý nghĩa ô đánh dấu mặt bằng kiến trúc.
            if (i == 4) ToolTip.SetTip(h, Lang.T(
                "Mặt bằng kiến trúc / điện nước: không ghi tên \"MẶT BẰNG KẾT CẤU\", dàn trang DTRKT nhận làm mặt bằng kiến trúc"));
            Grid.SetColumn(h, i); head.Children.Add(h);
        }
        var region = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        region.Children.Add(head);
        region.Children.Add(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        var frame = new Border { BorderBrush = Frame, BorderThickness = new Thickness(1), Child = region };
        var side = new StackPanel { Width = 250, Margin = new Thickness(12, 0, 0, 0) };
        // Each button is appended to the side panel as it is created, so the call order below is
        // the on-screen order.
        Button btnbk(string t, string nm, Action h)
        {
            var b = Btn(t, false);
            b.Name = nm;
            b.Margin = new Thickness(0, 0, 0, 6);
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.Content = new TextBlock { Text = Lang.T(t), TextWrapping = Avalonia.Media.TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center };
            b.Click += (s, e) => h();
            side.Children.Add(b);
            return b;
        }
        btnbk("+ Thêm tầng", "add", () =>
        {
            Commit();
            // A new storey sits 3.3 above the highest one, e.g. a maximum of 6.6 gives 9.9; an
            // empty list starts at 0. The name uses the count before adding, so three storeys give
            // "Tầng 4".
            double elev = List.Count > 0 ? List.Max(t => t.Elev) + 3.3 : 0;
            List.Add(new Storey { Name = "Tầng " + (List.Count + 1), Elev = Math.Round(elev, 3), Arch = arch });
            Changed = true; Fill();
        });
        btnbk(arch ? "Tạo mẫu (Tầng 1…3, Mái)" : "Tạo mẫu (Móng, Tầng 1…3, Mái)", "sample", () =>
        {
            // Mẫu điện nước (arch) không có tầng Móng dưới đất.
            Commit();
            // Samples are skipped when a storey with the same name already exists, and in arch
            // mode also when their elevation is below zero.
            foreach (var t in Storeys.Sample(3, 3.6, 3.3))
                if (!(arch && t.Elev < 0) && !List.Any(x => x.Name == t.Name)) { t.Arch = arch; List.Add(t); }
            Changed = true; Fill();
        });
        btnbk("Xóa tầng", "delete", () =>
        {
            Commit();
            // Cur is null when nothing is selected or the selected storey is no longer in List.
            var t = Cur();
            if (t == null) return;
            List.Remove(t);
            Changed = true; Fill();
        });
        btnbk("Chọn vùng mặt bằng…", "pick", () =>
        {
            // Typed text is written without a posted refresh because the window is about to close.
            Pull(false);
            var t = Cur();
            if (t == null) return;
            PickFor = t;
            Close();
        });
        side.Children.Add(new TextBlock { Text = Lang.T("Chép mặt bằng từ tầng:"), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 3) });
        side.Children.Add(cbSrc);
        chkAll.Content = new TextBlock { Text = Lang.T("Chép cả cấu kiện"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        chkAll.Margin = new Thickness(0, 2, 0, 2);
        side.Children.Add(chkAll);
        var memCK = UiMem.Get("tangChepCK");
        if (memCK != null) chkAll.IsChecked = memCK == "1";
        chkAll.IsCheckedChanged += (s, e) => UiMem.Set("tangChepCK", chkAll.IsChecked == true ? "1" : "0");
        btnbk("Chép sang tầng đang chọn", "copy", CopyTo);
        side.Children.Add(new TextBlock
        {
            Text = Lang.T(arch
                ? "Vùng mặt bằng: khung chữ nhật bao trọn mặt bằng kiến trúc của tầng (phòng có nhãn PHONG), khung không in. Điểm gốc: giao trục 1-A. Ô Kiến trúc: không ghi tên \"MẶT BẰNG KẾT CẤU\"."
                : "Vùng mặt bằng: khung chữ nhật bao mặt bằng của tầng (khung không in). Điểm gốc (giao trục 1-A) dùng để chép, đối chiếu giữa các tầng. Ô Kiến trúc: mặt bằng kiến trúc / điện nước — không ghi tên \"MẶT BẰNG KẾT CẤU\"."),
            Foreground = Dim, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
        });
        var okB = Btn("Lưu và đóng", false);
        okB.Name = "ok";
        okB.Click += (s, e) => { Pull(false); Changed = Saved = true; DialogResult = true; };
        var caB = Btn("Hủy", false, true);
        caB.Name = "cancel";
        // Cancel only clears Changed; Storey objects already updated by Pull or the Arch checkbox
        // keep their new values.
        caB.Click += (s, e) => { Changed = false; Close(); };
        var buttons = Bar(okB, caB);
        buttons.Margin = new Thickness(0, 10, 0, 12);
        var row = new DockPanel { Margin = new Thickness(14, 12, 14, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(side, Dock.Right);
        row.Children.Add(buttons);
        row.Children.Add(side);
        row.Children.Add(frame);
        Content = row;
        // Selects the row at index select, clamped to the last row; a negative value falls back to
        // the first row.
        Fill(select);
    }
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
    static readonly string[] Heads = { "Tên tầng", "Cao độ sàn (m)", "Cao tầng (m)", "Vùng mặt bằng", "Kiến trúc" };
    readonly Func<List<Storey>, Storey, Storey, bool, int> copy;
    readonly StackPanel rows = new StackPanel();
    readonly ComboBox cbSrc = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
    readonly CheckBox chkAll = new CheckBox { IsChecked = true };
    /// <summary>
    /// Links one Storey to its row controls; T identifies the row for selection and for Fill's
    /// check on whether rows can be reused.
    /// </summary>
    sealed class RowUi
    {
        public Storey T;
        public Grid G;
        public TextBox NameBox, ElevBox;
        public TextBlock H, Reg;
        public CheckBox Arch;
    }
    readonly List<RowUi> ui = new List<RowUi>();
    Storey sel;
    /// <summary>
    /// Remembers the position of the selection so that, after a deletion, the row at the same index
    /// (clamped) is selected.
    /// </summary>
    int selIdx = -1;
    bool busy, closed;
    readonly bool arch;
    /// <summary>
    /// The header and every row grid share these star widths, which keeps the columns aligned.
    /// </summary>
    const string Cols = "27*,19*,16*,26*,12*";
    const string ArchTip = "Mặt bằng kiến trúc / điện nước: không ghi tên \"MẶT BẰNG KẾT CẤU\", dàn trang DTRKT nhận làm mặt bằng kiến trúc";

    Storey Cur() => sel != null && List.Contains(sel) ? sel : null;

    void Select(Storey t)
    {
        sel = t;
        selIdx = t != null ? List.IndexOf(t) : -1;
        foreach (var u in ui)
            u.G.Background = u.T == t ? Sel : Avalonia.Media.Brushes.Transparent;
    }

    RowUi MakeRow(Storey t, int i)
    {
        var u = new RowUi
        {
            T = t,
            G = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols), Background = Avalonia.Media.Brushes.Transparent, MinHeight = 28 },
            NameBox = new TextBox { Padding = new Thickness(5, 2, 5, 2), MinHeight = 24, FontSize = 12.5, Margin = new Thickness(2, 1, 2, 1), VerticalAlignment = VerticalAlignment.Center },
            ElevBox = new TextBox { Padding = new Thickness(5, 2, 5, 2), MinHeight = 24, FontSize = 12.5, Margin = new Thickness(2, 1, 2, 1), VerticalAlignment = VerticalAlignment.Center },
            H = new TextBlock { Margin = new Thickness(6, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center },
            Reg = new TextBlock { Margin = new Thickness(6, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
            Arch = new CheckBox { Margin = new Thickness(8, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, MinWidth = 0, Padding = new Thickness(0) },
        };
        ToolTip.SetTip(u.Arch, Lang.T(ArchTip));
        // Names carry the row's position at creation; Fill rebuilds the rows whenever the order
        // changes, so they stay in step.
        u.NameBox.Name = "name" + i;
        u.ElevBox.Name = "elev" + i;
        u.Arch.Name = "arch" + i;
        Grid.SetColumn(u.ElevBox, 1);
        Grid.SetColumn(u.H, 2);
        Grid.SetColumn(u.Reg, 3);
        Grid.SetColumn(u.Arch, 4);
        u.G.Children.Add(u.NameBox);
        u.G.Children.Add(u.ElevBox);
        u.G.Children.Add(u.H);
        u.G.Children.Add(u.Reg);
        u.G.Children.Add(u.Arch);
        u.G.PointerPressed += (s, a) => Select(u.T);
        // Đánh dấu tầng là mặt bằng kiến trúc ngay trên bảng tầng; ghi thẳng vào Storey.
        u.Arch.IsCheckedChanged += (s, a) =>
        {
            // ShowRow sets IsChecked while busy; returning here keeps a display refresh from
            // marking the dialog Changed.
            if (busy || closed) return;
            bool on = u.Arch.IsChecked == true;
            if (u.T.Arch == on) return;
            u.T.Arch = on;
            Changed = true;
            if (sel != u.T) Select(u.T);   // đổi dòng: tô nền theo tầng đang đánh dấu
        };
        foreach (var tb in new[] { u.NameBox, u.ElevBox })
        {
            tb.GotFocus += (s, a) => { if (!busy && sel != u.T) Select(u.T); };
            // Leaving a box commits it through EndEdit, the same path Enter takes.
            tb.LostFocus += (s, a) => { if (!busy && !closed) EndEdit(u); };
            tb.KeyDown += (s, a) =>
            {
                if (a.Key == Avalonia.Input.Key.Enter) { EndEdit(u); a.Handled = true; }
                // Esc: trả ô về dữ liệu tầng.
                else if (a.Key == Avalonia.Input.Key.Escape) { ShowRow(u, ui.IndexOf(u)); a.Handled = true; }
            };
        }
        return u;
    }

    void ShowRow(RowUi u, int i)
    {
        // IndexOf returns -1 for a row no longer in ui, so nothing is shown for it.
        if (i < 0) return;
        // The previous busy value is restored rather than cleared, because Fill calls this while
        // already busy.
        bool was = busy; busy = true;
        try
        {
            var t = u.T;
            double h = Storeys.Height(List, i);
            u.NameBox.Text = t.Name;
            u.ElevBox.Text = t.Elev.ToString("0.000", IC);
            // A height of zero or less, as Storeys.Height may return for some rows, is shown as an
            // empty cell.
            u.H.Text = h > 0 ? h.ToString("0.00", IC) : "";
            // Extents are divided by 1000 before formatting, e.g. X1 - X0 = 24000 passes 24 to
            // Calc.I for the width.
            u.Reg.Text = t.HasRegion
                ? Lang.T("Có") + " (" + Calc.I((t.X1 - t.X0) / 1000) + "×" + Calc.I((t.Y1 - t.Y0) / 1000) + " m)"
                : "—";
            u.Arch.IsChecked = t.Arch;
        }
        finally { busy = was; }
    }

    // True nếu ô đang gõ khác dữ liệu tháp.
    bool Dirty(RowUi u)
    {
        // An empty name never counts as a change, matching Pull, which keeps the old name in that
        // case.
        string nm = (u.NameBox.Text ?? "").Trim();
        if (nm != "" && nm != u.T.Name) return true;
        // A comma is treated as the decimal point, so "3,5" parses as 3.5. Unparsable text counts
        // as unchanged.
        return double.TryParse((u.ElevBox.Text ?? "").Replace(',', '.'),
                               System.Globalization.NumberStyles.Float, IC, out double v) && v != u.T.Elev;
    }

    // Chỉ sắp lại tháp (cao độ đổi) khi ô có thay đổi.
    void EndEdit(RowUi u)
    {
        // Text such as "3.30" for an elevation of 3.3 is not dirty, so ShowRow rewrites it as
        // "3.300" without re-sorting.
        if (Dirty(u)) Pull();            // đổi cần sắp tầng; giữ chọn tầng đang sửa
        else ShowRow(u, ui.IndexOf(u));  // giả (tab/định dạng): trả về đúng dữ liệu tháp
    }

    void Commit()
    {
        // Ghi các ô đang gõ dở (nếu khác dữ liệu) trước khi đổi danh sách tầng.
        if (ui.Any(Dirty)) Pull(false);
    }

    void Fill(int keep = -1)
    {
        if (closed) return;
        busy = true;
        try
        {
            // OrderBy is stable, so storeys with equal elevation keep their previous relative
            // order.
            List = List.OrderBy(t => t.Elev).ToList();
            Storey refSel = null;
            // Selection priority: an explicit keep index (clamped), then the current storey if it
            // still exists, then the old index clamped. Example: deleting the last of four at
            // index 3 leaves three rows and selects index 2.
            if (keep >= 0) { if (List.Count > 0) refSel = List[Math.Min(keep, List.Count - 1)]; }
            else if (sel != null && List.Contains(sel)) refSel = sel;
            else if (List.Count > 0) refSel = List[Math.Max(0, Math.Min(selIdx, List.Count - 1))];
            // Rows are rebuilt only when the set or order of storeys changed; otherwise the
            // existing controls are reused and keep focus.
            bool sameRows = ui.Count == List.Count && ui.Select(x => x.T).SequenceEqual(List);
            if (!sameRows)
            {
                rows.Children.Clear();
                ui.Clear();
                for (int i = 0; i < List.Count; i++)
                {
                    var u = MakeRow(List[i], i);
                    ui.Add(u);
                    rows.Children.Add(u.G);
                }
            }
            for (int i = 0; i < ui.Count; i++) ShowRow(ui[i], i);
            Select(refSel);

            // The source combo keeps its previous choice by name, else takes the first storey with
            // a region, else -1 when none has one.
            var oldSrc = cbSrc.SelectedItem as string;
            var srcs = List.Where(t => t.HasRegion).Select(t => t.Name).ToList();
            cbSrc.ItemsSource = srcs;
            int si = oldSrc != null ? srcs.IndexOf(oldSrc) : -1;
            cbSrc.SelectedIndex = si >= 0 ? si : (srcs.Count > 0 ? 0 : -1);
        }
        finally { busy = false; }
    }

    // refresh: dựng lại bảng sau khi ghi.
    void Pull(bool refresh = true)
    {
        // Ignored while Fill or ShowRow are writing controls, so their own text changes are never
        // read back as edits.
        if (busy) return;
        // Ghi tên/cao độ đang gõ vào mô hình.
        foreach (var u in ui)
        {
            string nm = (u.NameBox.Text ?? "").Trim();
            // A blank name or an unparsable elevation leaves that storey value as it was.
            if (nm != "") u.T.Name = nm;
            if (double.TryParse((u.ElevBox.Text ?? "").Replace(',', '.'),
                    System.Globalization.NumberStyles.Float, IC, out double v))
                u.T.Elev = v;
        }
        Changed = true;
        // Fill is posted rather than called, so rows are rebuilt after the current focus or key
        // handler returns, not while a control that Fill may remove is still handling its event.
        if (refresh) Dispatcher.UIThread.Post(() => Fill());
    }

    void CopyTo()
    {
        Pull(false);
        var dst = Cur();
        // The source is found by index among storeys with a region. This relies on the same filter
        // and order that Fill used to fill the combo.
        var src = List.Where(t => t.HasRegion).ElementAtOrDefault(cbSrc.SelectedIndex);
        if (dst == null || src == null || dst == src) { Dlg.Msg("Chọn tầng đích trong bảng (khác tầng nguồn).", Title, this, DlgIcon.None); return; }
        // Overwriting a storey that already has a region needs the user's confirmation.
        if (dst.HasRegion && !Dlg.Ask("Tầng " + dst.Name + " đã có vùng mặt bằng. Chép chồng vào vùng này?", Title, this, DlgIcon.Question, true)) return;
        // The copy function receives the whole list, the source, the destination and the checkbox
        // state, and returns the count shown in the message.
        int n = copy(List, src, dst, chkAll.IsChecked == true);
        Changed = true;
        Fill();
        Dlg.Msg("Đã chép " + n + " đối tượng từ " + src.Name + " sang " + dst.Name + ".", Title, this, DlgIcon.None);
    }

    // --- kiểm thử tự động (qua Api) ---
    public int TestRows => ui.Count;

    /// <summary>
    /// Returns -1 when there is no valid selection.
    /// </summary>
    public int TestSelected => Cur() == null ? -1 : List.IndexOf(Cur());

    public bool TestSelect(int i)
    {
        if (i < 0 || i >= ui.Count) return false;
        Select(ui[i].T);
        return true;
    }

    public bool TestEdit(int i, string name, string elev)
    {
        // cột: 0 tên, 1 cao độ (đúng như Pull)
        if (i < 0 || i >= ui.Count) return false;
        var u = ui[i];
        if (name != null) u.NameBox.Text = name;
        if (elev != null) u.ElevBox.Text = elev;
        // This follows the same path as EndEdit, but Fill runs at once instead of being posted, so
        // callers can read cells straight after.
        if (Dirty(u)) { Pull(false); Fill(); } else ShowRow(u, i);
        return true;
    }

    public string TestCell(int i, int c)
    {
        if (i < 0 || i >= ui.Count) return null;
        var u = ui[i];
        // Column 4 reports the checkbox as "1" or "0"; an unknown column gives null.
        return c switch
        {
            0 => u.NameBox.Text ?? "",
            1 => u.ElevBox.Text ?? "",
            2 => u.H.Text ?? "",
            3 => u.Reg.Text ?? "",
            4 => u.Arch.IsChecked == true ? "1" : "0",
            _ => null
        };
    }

    public bool TestArch(int i, bool on)
    {
        if (i < 0 || i >= ui.Count) return false;
        // Setting IsChecked fires the row's IsCheckedChanged handler, so this follows the same
        // path as a click.
        ui[i].Arch.IsChecked = on;
        return true;
    }
}
