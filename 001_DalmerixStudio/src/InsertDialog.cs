/*
 * Builds the block-insert dialog. The left side holds a filter box above the block list. The right
 * side holds a preview, an info text, an on-screen checkbox and a scale/angle grid. A button bar
 * sits at the bottom. Event handlers are attached only after every control exists, then the option
 * state is synced and the list is filled with def preselected.
 */
using Avalonia;
using Avalonia.Controls;

namespace Dalmerix.Studio;

public sealed partial class InsertDialog
{
    /// <summary>Hộp chèn: lọc theo tên, danh sách block có ảnh xem trước, tỉ lệ, góc, đặt trên màn hình;
    /// def = block chọn sẵn.</summary>
    public InsertDialog(ACadSharp.CadDocument doc, List<ACadSharp.Tables.BlockRecord> blocks, string? def)
    {
        this.doc = doc; this.blocks = blocks;
        Title = Lang.T("Chèn block (INSERT)");
        DlgUi.Resizable(this, 760, 520, 560, 380);
        filter = DlgUi.Box("");
        list = new ListBox { MinWidth = 220 };
        DlgUi.Compact(list);
        preview = new Image { Stretch = Avalonia.Media.Stretch.Uniform, MinWidth = 260, Height = 260 };
        info = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = DlgUi.Dim };
        scaleBox = DlgUi.Box("1", 90); rotBox = DlgUi.Box("0", 90);
        onScreen = new CheckBox { Content = Lang.T("Đặt trên màn hình (hỏi tỉ lệ, góc sau)"), IsChecked = true };

        var opts = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var rows = new RowAdder { Target = opts };
        rows.AddRow(0, "Tỉ lệ", scaleBox);
        rows.AddRow(1, "Góc (độ)", rotBox);
        var left = new DockPanel();
        // The filter is docked to the top, and the list is added last so it fills the rest of the
        // DockPanel.
        DockPanel.SetDock(filter, Dock.Top); left.Children.Add(filter);
        left.Children.Add(list);
        var right = new StackPanel { Spacing = 6, Margin = new Thickness(12, 0, 0, 0) };
        right.Children.Add(preview); right.Children.Add(info); right.Children.Add(onScreen); right.Children.Add(opts);
        // The left column is fixed at 260 wide and the right column takes the remaining width. The
        // left panel stays in column 0 by default.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("260,*") };
        Grid.SetColumn(right, 1);
        body.Children.Add(left); body.Children.Add(right);

        var pick = DlgUi.Btn("Chọn tệp DWG…"); pick.Click += PickFile_Click;
        var ok = DlgUi.Btn("Chèn", true); ok.Click += Ok_Click;
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Click += Cancel_Click;
        Content = DlgUi.Shell(body, DlgUi.BarLR(new Control[] { pick }, ok, cancel), false);

        filter.TextChanged += Filter_TextChanged;
        list.SelectionChanged += List_SelectionChanged;
        list.DoubleTapped += List_DoubleTapped;
        onScreen.IsCheckedChanged += OnScreen_Changed;
        Opened += Dialog_Opened;
        // Called directly because the checkbox was already checked before the handler was
        // attached, so no change event reports that first state.
        OnScreen_Changed(null, null);
        // Runs last so the handlers above are already attached when the list is filled and def is
        // selected.
        Fill(def);
    }
}
