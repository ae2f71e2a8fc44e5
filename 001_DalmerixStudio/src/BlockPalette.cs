using ACadSharp.Tables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>
/// Bảng Block (thẻ thứ hai của bảng bên): các block đặt tên của bản vẽ đang mở; bấm đúp một block
/// để chèn nó (-INSERT, hỏi điểm đặt trên khung vẽ).
/// </summary>
public sealed class BlockPalette : DockPanel
{
    readonly MainWindow w;
    readonly TextBlock info;
    readonly ListBox list;

    public BlockPalette(MainWindow owner)
    {
        w = owner;
        (info, list) = Build(this, "bp_list", null);
        list.DoubleTapped += (_, _) => { if (list.SelectedItem is string n) Insert(n); };
    }

    /// <summary>Khung chung của bảng bên: dòng ghi chú, thanh trên (nếu có), danh sách lấp phần còn lại.</summary>
    internal static (TextBlock info, ListBox list) Build(DockPanel p, string listName, Control top)
    {
        var info = new TextBlock { Foreground = DlgUi.Dim, FontSize = 11, Margin = new Thickness(6, 4, 6, 6), TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(info, Dock.Top);
        p.Children.Add(info);
        if (top != null) { DockPanel.SetDock(top, Dock.Top); p.Children.Add(top); }
        var list = new ListBox { Name = listName };
        DlgUi.Compact(list);
        p.Children.Add(list);
        return (info, list);
    }

    /// <summary>Block đặt tên: bỏ *Model_Space, *Paper_Space, block vô danh (*…) và tham chiếu ngoài.</summary>
    public static List<string> Names(ACadSharp.CadDocument doc)
        => doc.BlockRecords.Where(b => !b.Name.StartsWith("*") && !b.Flags.HasFlag(ACadSharp.Blocks.BlockTypeFlags.XRef))
              .Select(b => b.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    public void Refresh()
    {
        var doc = w.Doc;
        if (doc == null) { list.ItemsSource = null; info.Text = Lang.T("Chưa có bản vẽ"); return; }
        var names = Names(doc);
        list.ItemsSource = names;
        info.Text = names.Count == 0 ? Lang.T("Bản vẽ chưa có block") : Lang.T("Bấm đúp một block để chèn");
    }

    void Insert(string name)
    {
        w.Send("-INSERT");
        w.Send(name);
    }
}
