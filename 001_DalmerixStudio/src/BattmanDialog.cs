/*
 * Shows a block's attribute definitions as an editable, reorderable list and returns the edited
 * set. The constructor wraps each definition in a Row holding an AttDefEdit copy. Changing the
 * selection calls Load, which copies that row into the text boxes and checkboxes, and each edit
 * there calls Save, which writes back into the row and refreshes its cells. Moving or deleting a
 * row rebuilds the whole list through Fill. The loading flag keeps Load's own assignments from
 * reaching Save, and the filling flag keeps rebuilds and code-driven selection from calling Load
 * early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>Hộp thoại sửa thuộc tính của một block (BATTMAN — quản lý thuộc tính block).
/// Sửa thẻ (đổi tên thẻ mà giá trị trong bản chèn vẫn được giữ), lời nhắc, giá trị mặc định
/// và các cờ Ẩn / Hằng / Kiểm tra / Đặt sẵn; có thể xóa và sắp thứ tự thuộc tính.</summary>
public sealed class BattmanDialog : AvaDialog
{
    /// <summary>Tiêu đề cột khai báo từ ngôn ngữ gốc — Lang.T dịch theo ngôn ngữ đang chọn.</summary>
    private static readonly string[] Heads = { "Thẻ", "Lời nhắc", "Mặc định", "Chế độ" };

    /// <summary>
    /// The header and every list item use this one column spec so their cells line up: tag 130,
    /// prompt takes the remaining width, default 150 and modes 130.
    /// </summary>
    private const string Cols = "130,*,150,130";

    /// <summary>
    /// Tag, Prompt and Default read straight through to E, so a row's cells show edits as soon as
    /// SetCells runs again after Save.
    /// </summary>
    public sealed class Row
    {
        /// <summary>Thuộc tính đang cầm (định nghĩa nằm trong BLOCK — không đụng tới bản chèn).</summary>
        public ScriptCmds.AttDefEdit E;
        public string Tag => E.Tag;
        public string Prompt => E.Prompt;
        public string Default => E.Default;

        /// <summary>
        /// Builds the modes text from the flags in a fixed order, for example Hidden|Preset gives
        /// "Ẩn, Đặt sẵn" and no flags gives an empty string; SetCells passes the whole joined text
        /// to Lang.T.
        /// </summary>
        public string Modes
        {
            get
            {
                var ms = new List<string>();
                var f = E.Flags;
                if ((f & AttributeFlags.Hidden) != 0) ms.Add("Ẩn");
                if ((f & AttributeFlags.Constant) != 0) ms.Add("Hằng");
                if ((f & AttributeFlags.Verify) != 0) ms.Add("Kiểm tra");
                if ((f & AttributeFlags.Preset) != 0) ms.Add("Đặt sẵn");
                return ms.Count == 0 ? "" : string.Join(", ", ms);
            }
        }
    }

    /// <summary>
    /// Stays null unless OK is pressed; Item1 holds the edits to apply and Item2 the state of the
    /// ATTSYNC checkbox.
    /// </summary>
    public Tuple<List<ScriptCmds.AttDefEdit>, bool> Result { get; private set; }

    /// <param name="refs">Số bản chèn của block (chỉ dùng cho dòng nhắc)</param>
    public BattmanDialog(BlockRecord br, int refs)
    {
        // The reference count is used only in the info line that Fill writes.
        this.refs = refs;
        Title = Lang.T("Quản lý thuộc tính block (BATTMAN) — ") + br.Name;
        DlgUi.Resizable(this, 660, 560, 560, 460);

        // Each definition becomes an AttDefEdit that keeps the original in Def; the dialog writes
        // only to these copies, never to the block itself.
        rows = ScriptCmds.AttDefs(br).Select(t => new Row { E = new ScriptCmds.AttDefEdit
        {
            Def = t, Tag = t.Tag, Prompt = t.Prompt, Default = t.Value, Flags = t.Flags
        } }).ToList();

        // ---- danh sách (cột cố định + tiêu đề + từng dòng, nhiều trường song song) ----
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols) };
        for (int i = 0; i < Heads.Length; i++)
        {
            var h = new TextBlock { Text = Lang.T(Heads[i]), FontSize = 12, Foreground = DlgUi.Dim,
                Margin = new Thickness(0, 4, 6, 4), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(h, i); head.Children.Add(h);
        }
        var headBox = new DockPanel { LastChildFill = true };
        var headBar = new Border { Background = DlgUi.Head, Padding = new Thickness(6, 0), Child = head };
        DockPanel.SetDock(headBar, Dock.Top);
        headBox.Children.Add(headBar);
        // The list is added last so LastChildFill stretches it under the docked header.
        headBox.Children.Add(list);
        var listWrap = new Border { Child = headBox, Margin = new Thickness(10, 10, 10, 4),
            BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1) };

        // ---- sửa một dòng ----
        var cell = DlgUi.Box("", double.NaN);
        tag = cell; prompt = DlgUi.Box("", double.NaN); def = DlgUi.Box("", double.NaN);
        hid = new CheckBox { Content = Lang.T("Ẩn"), Margin = new Thickness(0, 0, 12, 0) };
        con = new CheckBox { Content = Lang.T("Hằng"), Margin = new Thickness(0, 0, 12, 0) };
        ver = new CheckBox { Content = Lang.T("Kiểm tra"), Margin = new Thickness(0, 0, 12, 0) };
        pre = new CheckBox { Content = Lang.T("Đặt sẵn") };
        sync = new CheckBox { Content = Lang.T("Đồng bộ mọi bản chèn sau khi áp dụng (ATTSYNC)"),
            IsChecked = true, Margin = new Thickness(10, 2, 10, 0) };
        info = new TextBlock { Foreground = DlgUi.Dim, Margin = new Thickness(10, 4, 10, 0), TextWrapping = TextWrapping.Wrap };

        var form = DlgUi3.Form(new List<KeyValuePair<string, Control>>
        {
            new KeyValuePair<string, Control>("Thẻ", tag),
            new KeyValuePair<string, Control>("Lời nhắc", prompt),
            new KeyValuePair<string, Control>("Mặc định", def),
        });
        // The form is indexed as a grid with at least two columns, and its field column is widened
        // to 300.
        form.ColumnDefinitions[1].Width = new GridLength(300);

        var flagsLine = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(10, 0, 10, 0) };
        foreach (var cb in new[] { hid, con, ver, pre }) flagsLine.Children.Add(cb);

        var up = DlgUi.Btn("Lên", false, false); up.Name = "up";
        var down = DlgUi.Btn("Xuống", false, false); down.Name = "down";
        var delbtn = DlgUi.Btn("Xóa", false, false); delbtn.Name = "delete";
        up.Margin = new Thickness(0);
        var order = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 10, 0) };
        foreach (var b in new[] { up, down, delbtn }) order.Children.Add(b);

        var ok = DlgUi.Btn("Đồng ý", true, false); ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        var bar = DlgUi.Bar(new[] { ok, cancel });

        // Docking order matters: the button bar is docked first so it sits at the very bottom, the
        // edit panel goes above it, and listWrap, added last, fills the remaining space.
        var root = new DockPanel { LastChildFill = true };
        var bottom = new StackPanel();
        foreach (var c in new Control[] { order, form, flagsLine, sync, info }) bottom.Children.Add(c);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        root.Children.Add(listWrap);
        Content = root;

        list.Name = "list";
        // Handlers are attached before the first Fill; Fill's filling and loading guards keep that
        // initial fill from echoing back into Save.
        list.SelectionChanged += OnListSelectionChanged; tag.Name = "tag"; prompt.Name = "prompt"; def.Name = "value";
        hid.Name = "invisible"; con.Name = "constant"; ver.Name = "verify"; pre.Name = "preset";
        sync.Name = "sync"; info.Name = "info";
        foreach (var tb in new[] { tag, prompt, def }) tb.TextChanging += OnFieldTextChanging;
        foreach (var cb in new[] { hid, con, ver, pre }) cb.IsCheckedChanged += OnFlagChanged;
        up.Click += OnUpClick;
        down.Click += OnDownClick;
        delbtn.Click += OnDeleteClick;
        ok.Click += OnOkClick;
        cancel.Click += OnCancelClick;

        // Selects the first attribute, or nothing when the block has none.
        Fill(rows.Count > 0 ? 0 : -1);
    }

    private readonly List<Row> rows;
    private readonly List<ScriptCmds.AttDefEdit> deleted = new List<ScriptCmds.AttDefEdit>();
    private readonly ListBox list = new ListBox { MinHeight = 120 };
    /// <summary>
    /// Kept parallel to rows: cells[i] holds the four TextBlocks of rows[i], so Save can refresh
    /// one item without rebuilding the list.
    /// </summary>
    private readonly List<TextBlock[]> cells = new List<TextBlock[]>();
    private readonly TextBox tag, prompt, def;
    private readonly CheckBox hid, con, ver, pre, sync;
    private readonly TextBlock info;
    private readonly int refs;
    private bool loading, filling;

    /// <summary>
    /// Null when nothing is selected or the index has run past rows.
    /// </summary>
    private Row Sel => list.SelectedIndex >= 0 && list.SelectedIndex < rows.Count ? rows[list.SelectedIndex] : null;

    /// <summary>
    /// Returns the item's TextBlocks through tb so Fill can store them in cells.
    /// </summary>
    private static ListBoxItem ItemOf(Row r, out TextBlock[] tb)
    {
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols) };
        tb = new TextBlock[4];
        for (int i = 0; i < tb.Length; i++)
        {
            tb[i] = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            Grid.SetColumn(tb[i], i);
            head.Children.Add(tb[i]);
        }
        SetCells(tb, r);
        return new ListBoxItem { Content = head, Padding = new Thickness(6, 3),
            MinHeight = 0, HorizontalContentAlignment = HorizontalAlignment.Left };
    }

    private static void SetCells(TextBlock[] tb, Row r)
    {
        tb[0].Text = r.Tag ?? "";
        tb[1].Text = r.Prompt ?? "";
        tb[2].Text = r.Default ?? "";
        tb[3].Text = Lang.T(r.Modes);
    }

    /// <summary>
    /// Rebuilds every item from rows. Selection is set while filling is true, so SelectionChanged
    /// skips Load, then Load runs once at the end; an out-of-range sel becomes -1 and the form
    /// clears.
    /// </summary>
    private void Fill(int sel)
    {
        filling = true;
        try
        {
            list.Items.Clear();
            cells.Clear();
            foreach (var r in rows)
            {
                list.Items.Add(ItemOf(r, out var tb));
                cells.Add(tb);
            }
            list.SelectedIndex = sel >= 0 && sel < rows.Count ? sel : -1;
        }
        finally { filling = false; }
        // The counts are joined into the text before Lang.T, for example 3 attributes and 5
        // inserts.
        info.Text = Lang.T("Block có " + rows.Count + " thuộc tính, " + refs
            + " bản chèn. Đổi tên thẻ: bản chèn giữ giá trị.");
        Load();
    }

    private void Load()
    {
        var r = Sel;
        loading = true;
        try
        {
            // With no selected row, every field is blank and every checkbox is off.
            tag.Text = r?.E.Tag ?? "";
            prompt.Text = r?.E.Prompt ?? "";
            def.Text = r?.E.Default ?? "";
            var f = r != null ? r.E.Flags : AttributeFlags.None;
            hid.IsChecked = (f & AttributeFlags.Hidden) != 0;
            con.IsChecked = (f & AttributeFlags.Constant) != 0;
            ver.IsChecked = (f & AttributeFlags.Verify) != 0;
            pre.IsChecked = (f & AttributeFlags.Preset) != 0;
        }
        finally { loading = false; }
    }

    /// <summary>
    /// Skipped during Load; otherwise setting tag.Text for a newly selected row would call Save and
    /// write the previous row's prompt, default and flags, still in the boxes, into the new row.
    /// </summary>
    private void Save()
    {
        if (loading) return;
        int i = list.SelectedIndex;
        if (i < 0 || i >= rows.Count) return;
        var r = rows[i];
        // Tags are trimmed and upper-cased, so " name " is stored as "NAME", while the prompt and
        // default are kept exactly as typed.
        r.E.Tag = (tag.Text ?? "").Trim().ToUpperInvariant();
        r.E.Prompt = prompt.Text ?? "";
        r.E.Default = def.Text ?? "";
        // Flags are rebuilt only from the four checkboxes, so any other bits in the original Flags
        // are not carried over.
        var f = AttributeFlags.None;
        if (hid.IsChecked == true) f |= AttributeFlags.Hidden;
        if (con.IsChecked == true) f |= AttributeFlags.Constant;
        if (ver.IsChecked == true) f |= AttributeFlags.Verify;
        if (pre.IsChecked == true) f |= AttributeFlags.Preset;
        r.E.Flags = f;
        if (i < cells.Count) SetCells(cells[i], r);
    }

    /// <summary>
    /// d is -1 for up and +1 for down; moves that would leave the list do nothing. With A,B,C and B
    /// selected, down gives A,C,B and Fill(2) keeps B selected.
    /// </summary>
    private void Move(int d)
    {
        int i = list.SelectedIndex, j = i + d;
        if (i < 0 || i >= rows.Count || j < 0 || j >= rows.Count) return;
        var r = rows[i];
        rows.RemoveAt(i);
        rows.Insert(j, r);
        Fill(j);
    }

    // ==== kiểm thử tự động (gọi giữa chừng, trước khi bấm Đồng ý) ====
    public int TestCount => rows.Count;
    public List<string> TestTags => rows.Select(r => r.Tag).ToList();
    /// <summary>
    /// Tags match case-insensitively; an unknown tag makes FindIndex return -1, so the call returns
    /// false.
    /// </summary>
    public bool TestSelect(string tagName) => TestSelect(rows.FindIndex(r => string.Equals(r.Tag, tagName, StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Uses the same pattern as Fill: select while filling is true, then Load explicitly, so the
    /// form is loaded exactly once.
    /// </summary>
    public bool TestSelect(int i)
    {
        if (i < 0 || i >= rows.Count) return false;
        filling = true;
        try { list.SelectedIndex = i; } finally { filling = false; }
        Load();
        return true;
    }
    public string TestSelected => Sel?.Tag;
    /// <summary>Văn bản các cột của một dòng trong danh sách (thứ tự: thẻ, lời nhắc, mặc định, chế độ).</summary>
    public string TestRow(int i) => i < 0 || i >= cells.Count ? null : string.Join(" | ", cells[i].Select(x => x.Text ?? ""));

    /// <summary>
    /// Ignores selection events raised while Fill or TestSelect changes the selection.
    /// </summary>
    private void OnListSelectionChanged(object s, SelectionChangedEventArgs a) { if (!filling) Load(); }
    private void OnFieldTextChanging(object s, TextChangingEventArgs a) { Save(); }
    private void OnFlagChanged(object s, RoutedEventArgs a) { Save(); }
    private void OnUpClick(object s, RoutedEventArgs a) { Move(-1); }
    private void OnDownClick(object s, RoutedEventArgs a) { Move(1); }
    /// <summary>
    /// The removed edit is flagged Delete and kept in deleted so OK still returns it. The selection
    /// stays at the same index or moves to the new last row: deleting index 2 of 3 selects 1, and
    /// deleting the only row selects nothing.
    /// </summary>
    private void OnDeleteClick(object s, RoutedEventArgs a)
    {
        int i = list.SelectedIndex;
        if (i < 0 || i >= rows.Count) return;
        var r = rows[i];
        r.E.Delete = true;
        deleted.Add(r.E);
        rows.RemoveAt(i);
        Fill(rows.Count > 0 ? Math.Min(i, rows.Count - 1) : -1);
    }
    private void OnOkClick(object s, RoutedEventArgs a)
    {
        // Remaining edits come first in display order, then the deleted ones; an unset sync
        // checkbox counts as false.
        Result = Tuple.Create(rows.Select(r => r.E).Concat(deleted).ToList(), sync.IsChecked == true);
        DialogResult = true;
    }
    /// <summary>
    /// Closes without setting Result, so the caller sees null.
    /// </summary>
    private void OnCancelClick(object s, RoutedEventArgs a) { Close(); }
}
