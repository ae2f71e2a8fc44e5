using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>
/// Trang bắt đầu phủ trên khung vẽ khi chưa có bản vẽ: Bản vẽ mới, Mở…, và các bản vẽ mở gần đây
/// (bấm để mở).
/// </summary>
public sealed class StartPage : Border
{
    readonly MainWindow w;
    readonly StackPanel recent;

    public StartPage(MainWindow owner)
    {
        w = owner;
        Background = DlgUi.Back;
        Name = "start_page";
        var page = new StackPanel { Margin = new Thickness(48, 36), MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
        page.Children.Add(new TextBlock { Text = "Lorlefen", FontSize = 28, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 18) });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 24) };
        var nw = DlgUi.Btn("Bản vẽ mới", true, false); nw.Name = "sp_new"; nw.Margin = new Thickness(0, 0, 8, 0);
        var op = DlgUi.Btn("Mở…", false, false); op.Name = "sp_open";
        nw.Click += (_, _) => w.StartCmd("NEW");
        op.Click += (_, _) => w.StartCmd("OPEN");
        row.Children.Add(nw); row.Children.Add(op);
        page.Children.Add(row);
        page.Children.Add(new TextBlock { Text = Lang.T("Gần đây"), Foreground = DlgUi.Dim, Margin = new Thickness(0, 0, 0, 6) });
        recent = new StackPanel { Name = "sp_recent" };
        page.Children.Add(recent);
        Child = new ScrollViewer { Content = page };
    }

    /// <summary>Dựng lại danh sách gần đây (tệp không còn thì bỏ qua).</summary>
    public void Refresh()
    {
        recent.Children.Clear();
        foreach (var f in MainWindow.RecentList().Where(File.Exists))
        {
            var b = new Button { Content = Path.GetFileName(f), Background = Brushes.Transparent, Padding = new Thickness(4, 2) };
            ToolTip.SetTip(b, f);
            var path = f;
            b.Click += async (_, _) => await w.OpenPath(path);
            recent.Children.Add(b);
        }
        if (recent.Children.Count == 0) recent.Children.Add(new TextBlock { Text = Lang.T("(chưa có)"), Foreground = DlgUi.Dim });
    }
}
