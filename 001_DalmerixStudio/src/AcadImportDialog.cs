namespace Dalmerix.Studio;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

/// <summary>Bảng kê nhập thiết lập từ AutoCAD - chỉ mục đã khác Lorlefen, đã dựng sẵn.</summary>
public sealed class AcadImportDialog : AvaDialog
{
	public int TestCount { get; private set; }

	public AcadImportDialog(List<AcadImportItem> items, string where)
	{
		Title = Lang.T("Nhập thiết lập từ AutoCAD");
		DlgUi.Resizable(this, 640, 560, 480, 360);
		var root = new DockPanel();
		root.Margin = new Thickness(14, 12, 14, 0);
		var head = new TextBlock
		{
			Text = Lang.T("Hồ sơ AutoCAD: ") + where + "\n" + Lang.T("Chọn mục cần mang sang Lorlefen (AutoCAD không bị thay đổi gì):"),
			TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
		};
		DockPanel.SetDock(head, Dock.Top);
		root.Children.Add(head);
		var ok = DlgUi.Btn("Nhập", true);
		ok.Name = "ok";
		ok.Click += (s, e) =>
		{
			// Tag = true marks acceptance. Cancel and closing the window leave Tag unset.
			Tag = true;
			Close();
		};
		var no = DlgUi.Btn("Hủy", false, true);
		no.Name = "cancel";
		no.Click += (s, e) => Close();
		var bar = DlgUi.Bar(ok, no);
		bar.Margin = new Thickness(0, 10, 0, 12);
		DockPanel.SetDock(bar, Dock.Bottom);
		root.Children.Add(bar);
		var list = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
		foreach (var grp in items.GroupBy(i => i.Group))
		{
			list.Children.Add(new TextBlock
			{
				Text = Lang.T(grp.Key), FontWeight = Avalonia.Media.FontWeight.SemiBold,
				Margin = new Thickness(0, 8, 0, 2)
			});
			foreach (var it in grp)
			{
				var it2 = it; // biến bắt giữ (closure) cần bản riêng mỗi mục
				var cb = new CheckBox
				{
					IsChecked = it.Check, Margin = new Thickness(8, 1, 0, 1),
					Content = new TextBlock
					{
						Text = Lang.T(it.Text) + (string.IsNullOrEmpty(it.Detail) ? "" : "   — " + Lang.T(it.Detail)),
						TextWrapping = Avalonia.Media.TextWrapping.Wrap
					}
				};
				// The choice is written back into the item, so the caller reads Check from the
				// list after the dialog closes.
				cb.IsCheckedChanged += (s, e) => it2.Check = cb.IsChecked == true;
				list.Children.Add(cb);
				// Counts one per checkbox shown. Group headers are not counted.
				TestCount++;
			}
		}

		// Groups only come from items, so an empty list would otherwise show nothing at all.
		if (items.Count == 0)
			list.Children.Add(new TextBlock
			{
				Text = Lang.T("Không có thiết lập nào khác với Lorlefen để nhập."), Foreground = DlgUi.Dim
			});
		// DockPanel: dòng nút neo DƯỚI với kích thước tự nhiên, danh sách lấp phần dư
		// rồi cuộn trong đúng phần đó - hai vùng không bao giờ đè nhau
		var scroll = new ScrollViewer
		{
			Content = list, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
		};
		// The scroll viewer is added last so it takes the space left between the header and the
		// button bar.
		root.Children.Add(scroll);
		Content = root;
	}
}
