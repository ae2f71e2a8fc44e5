/*
 * Edits a draft of the project's storey levels, with a table on the left and a clickable elevation
 * sketch on the right. The constructor sorts the draft by ascending elevation. Table edits go
 * through EndEdit and clicks on sketch numbers go through ApplyParam; both call SetName, SetElev
 * or SetHeight, which change the draft and set Changed. Fill re-sorts List, rebuilds the rows (top
 * storey first) only when the storey sequence differs, and refreshes every row. It then calls
 * Select, which redraws the sketch. Apply commits the focused box and runs Valid before setting
 * DialogResult; Cancel clears Changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>
/// CÔNG CỤ CAO ĐỘ ("Cao độ tầng (CAODO)"): quản lý cao độ và cao tầng dự án. Nhập tên tầng,
/// cao độ (m kiểu VN), và chiều cao tầng (mm) của tầng đó — tầng trên cùng không có chiều cao. Sửa cao
/// độ → chỉ cao độ đó; sửa chiều cao tầng → DỜI mọi cao độ phía trên (giữ chiều cao các tầng khác).
/// Thêm / chèn giữa / xóa cao độ, tạo mẫu; sơ đồ cao độ bên phải, bấm số trên sơ đồ để sửa.
/// Mọi chỉnh sửa làm trên bản nháp, chỉ có hiệu lực khi bấm Áp dụng.
/// </summary>
public sealed class LevelForm : AvaDialog
{
	/// <summary>
	/// Star column widths shared by the header grid and every row grid, so header and cells line
	/// up.
	/// </summary>
	private const string Cols = "30*,22*,22*,26*";
	/// <summary>Hai cao độ cách nhau ít nhất 0,3 m.</summary>
	private const double MinGap = 0.3;
	/// <summary>
	/// Invariant culture for row control names and for mm formatting and parsing; commas are
	/// replaced by hand before parsing.
	/// </summary>
	private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
	private static readonly string[] Heads = ["Tên tầng", "Cao độ (m)", "Cao tầng (mm)", "Mặt bằng"];
	/// <summary>
	/// Holds one row Grid per entry of ui, in the same order.
	/// </summary>
	private readonly StackPanel rows = new();
	/// <summary>
	/// Row state in display order, which is the reverse of List (highest elevation first); Fill
	/// compares it against List to decide whether to rebuild.
	/// </summary>
	private readonly List<RowUi> ui = [];
	private readonly TextBlock lblInfo;
	private readonly TextBlock lblErr;
	private readonly Button bSample;
	/// <summary>Bản vẽ xem trước: mỗi cao độ một vạch (số = cao độ có thể sửa), hiện theo danh sách ngay khi sửa.</summary>
	private readonly MainForm.KcView pv = new();
	/// <summary>
	/// Selected storey, compared by reference; Fill clears it when the storey is no longer in List.
	/// </summary>
	private Storey? sel;
	/// <summary>
	/// busy blocks the focus handlers while code writes into the boxes; closed stops Fill, Redraw
	/// and lost-focus commits after the window closes; pvKeep makes Redraw call Replace instead of
	/// assigning and resetting the view.
	/// </summary>
	private bool busy, closed, pvKeep;
	/// <summary>Bản nháp cao độ (bản sao danh sách truyền vào), xếp theo cao độ tăng dần.</summary>
	public List<Storey> List;
	/// <summary>
	/// Set by every successful edit; Cancel resets it to false.
	/// </summary>
	public bool Changed;

	public LevelForm(List<Storey> list, string? select = null)
	{
		// A null list gives an empty draft; edits act on the Clone results, sorted ascending.
		List = (list ?? []).Select(t => t.Clone()).OrderBy(t => t.Elev).ToList();
		Title = Lang.T("Cao độ tầng (CAODO)");
		Width = 1060; Height = 640; MinWidth = 820; MinHeight = 460;
		MainForm.FitScreen(this);
		// Lets a Fill posted to the dispatcher, or a LostFocus raised during teardown, do nothing
		// once the window has closed.
		Closed += (_, _) => closed = true;
		rows.Name = "list";
		var head = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols), Background = DlgUi.Head };
		for (int ci = 0; ci < Heads.Length; ci++)
		{
			var t = new TextBlock { Text = Lang.T(Heads[ci]), FontSize = 12, Foreground = DlgUi.Dim, Margin = new Thickness(6, 4, 4, 4) };
			t.TextTrimming = TextTrimming.CharacterEllipsis;
			Grid.SetColumn(t, ci);
			head.Children.Add(t);
		}
		var left = new DockPanel();
		DockPanel.SetDock(head, Dock.Top);
		left.Children.Add(head);
		left.Children.Add(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
		var grid = new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), Child = left };
		var btns = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
		// Each button first calls Commit, so text still being typed in a focused box is applied
		// before the button action runs.
		Button Add(string t, string nm, Action h)
		{
			var b = DlgUi.Btn(t); b.Name = nm; b.MinWidth = 0; b.Margin = new Thickness(0, 0, 6, 6);
			b.Click += (_, _) => { Commit(); h(); };
			btns.Children.Add(b);
			return b;
		}
		Add("+ Thêm cao độ", "add", AddTop);
		Add("Chèn giữa", "insert", InsertAbove);
		Add("Xóa cao độ", "delete", DeleteSel);
		bSample = Add("Tạo mẫu (Móng, Tầng 1…3, Mái)", "sample", () =>
		{
			// A sample storey is skipped when an existing one has the same name (case-insensitive)
			// or lies within MinGap of it.
			foreach (var t in Storeys.Sample(3, 3.6, 3.3))
				if (!List.Any(x => string.Equals(x.Name, t.Name, StringComparison.OrdinalIgnoreCase)) && !List.Any(x => Math.Abs(x.Elev - t.Elev) < MinGap))
					List.Add(t);
			Changed = true; Fill();
		});
		lblErr = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Err, Margin = new Thickness(0, 2, 0, 0) };
		lblErr.Name = "err";
		var hint = new TextBlock
		{
			Text = Lang.T("Sửa chiều cao tầng = dời mọi cao độ phía trên (giữ chiều cao các tầng khác); sửa cao độ = chỉ cao độ đó. Áp dụng: "
				+ "mặt bằng cho cao độ mới, lưới trục chung, mặt cắt / mặt đứng, cầu thang, 3D theo cao độ mới."),
			TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim, Margin = new Thickness(0, 4, 0, 0)
		};
		var leftPanel = new DockPanel { Width = 470, Margin = new Thickness(12, 10, 8, 0) };
		var leftFoot = new StackPanel();
		leftFoot.Children.Add(btns);
		leftFoot.Children.Add(lblErr);
		leftFoot.Children.Add(hint);
		DockPanel.SetDock(leftFoot, Dock.Bottom);
		leftPanel.Children.Add(leftFoot);
		leftPanel.Children.Add(grid);
		// Cột phải: sơ đồ cao độ (trục đứng) + vạch vị trí cao độ đang chọn.
		pv.Name = "preview";
		pv.Params = Params;
		pv.Apply = ApplyParam;
		var pvHead = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
		var pvTitle = new TextBlock { Text = Lang.T("Sơ đồ cao độ"), FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
		DockPanel.SetDock(pvTitle, Dock.Left);
		pvHead.Children.Add(pvTitle);
		pvHead.Children.Add(new TextBlock { Text = Lang.T("Bấm số trên hình để sửa · Lăn chuột: phóng to · Kéo: di chuyển · Nhấp đúp: toàn cảnh"), Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
		lblInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, MinHeight = 22, Margin = new Thickness(0, 6, 0, 0) };
		lblInfo.Name = "info";
		var rightPanel = new DockPanel { Margin = new Thickness(8, 10, 12, 0) };
		DockPanel.SetDock(pvHead, Dock.Top);
		rightPanel.Children.Add(pvHead);
		DockPanel.SetDock(lblInfo, Dock.Bottom);
		rightPanel.Children.Add(lblInfo);
		rightPanel.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), Child = pv });
		var ok = DlgUi.Btn("Áp dụng", accent: true);
		ok.Name = "ok"; ok.MinWidth = 120; ok.Background = MainForm.Accent; ok.Foreground = Brushes.White;
		// On failure Valid has already put the reason in lblErr, and the dialog stays open.
		ok.Click += (_, _) => { Commit(); if (!Valid()) return; DialogResult = true; };
		var cancel = DlgUi.Btn("Hủy", cancel: true);
		cancel.Name = "cancel";
		// Clearing Changed lets the caller treat a cancelled dialog as unchanged, whatever was
		// edited.
		cancel.Click += (_, _) => { Changed = false; Close(); };
		var foot = DlgUi.Bar(ok, cancel);
		foot.Margin = new Thickness(12, 8, 12, 12);
		var body = new DockPanel();
		DockPanel.SetDock(foot, Dock.Bottom);
		body.Children.Add(foot);
		DockPanel.SetDock(leftPanel, Dock.Left);
		body.Children.Add(leftPanel);
		body.Children.Add(rightPanel);
		Content = body;
		// Preselects by name, case-insensitive; a null select leaves nothing selected.
		sel = List.FirstOrDefault(t => select != null && string.Equals(t.Name, select, StringComparison.OrdinalIgnoreCase));
		Fill();
	}

	/// <summary>
	/// Places a new storey above the top one at the last storey height. Example: storeys at 3.3 and
	/// 6.6 give a gap of 3.3, so the new one goes at 9.9. A single storey, or a gap under MinGap,
	/// uses 3.6; an empty list puts it at 0.
	/// </summary>
	private void AddTop()
	{
		double e = 0;
		if (List.Count > 0)
		{
			double gap = List.Count > 1 ? List[^1].Elev - List[^2].Elev : 3.6;
			if (gap < MinGap) gap = 3.6;
			e = List[^1].Elev + gap;
		}
		var t = new Storey { Name = NewName(), Elev = Math.Round(e, 3) };
		List.Add(t);
		sel = t; Changed = true; Fill();
	}

	/// <summary>
	/// Inserts midway between the selected storey and the next one up. If nothing is selected or
	/// the top is selected, it falls back to AddTop. The new storey is appended and Fill re-sorts.
	/// Example: 3.0 and 6.3 give 4.65.
	/// </summary>
	private void InsertAbove()
	{
		int i = sel != null ? List.IndexOf(sel) : -1;
		if (i < 0 || i + 1 >= List.Count) { AddTop(); return; }
		double lo = List[i].Elev, hi = List[i + 1].Elev;
		// At least twice MinGap is needed so both halves keep the 0.3 m minimum.
		if (hi - lo < 2 * MinGap) { lblErr.Text = Lang.T("Hai cao độ quá gần (< 0,6 m) — không chèn được ở giữa."); return; }
		var t = new Storey { Name = NewName(), Elev = Math.Round((lo + hi) / 2, 3) };
		List.Add(t);
		sel = t; Changed = true; Fill();
	}

	/// <summary>
	/// Asks for confirmation only when the storey has a plan region.
	/// </summary>
	private void DeleteSel()
	{
		if (sel == null || !List.Contains(sel)) { lblErr.Text = Lang.T("Chọn một cao độ trong bảng để xóa."); return; }
		if (sel.HasRegion && !Dlg.Ask(string.Format(Lang.T("Xóa cao độ {0}? Hình vẽ trong vùng mặt bằng của tầng vẫn giữ trên bản vẽ; lưới trục chung của tầng sẽ bỏ."), sel.Name), Title, this)) return;
		int at = List.IndexOf(sel);
		List.Remove(sel);
		// Selects the storey that now sits at the removed index, clamped to the list. Example:
		// deleting index 2 of 3 selects the new last storey, index 1.
		sel = List.Count == 0 ? null : List[Math.Max(0, Math.Min(at, List.Count - 1))];
		Changed = true; Fill();
	}

	private string NewName()
	{
		// Returns the first name made of the prefix plus n that no storey uses, compared
		// case-insensitively.
		for (int n = 1; ; n++) { string c = "Tầng " + n; if (!List.Any(t => string.Equals(t.Name, c, StringComparison.OrdinalIgnoreCase))) return c; }
	}

	/// <summary>Sửa cao độ tầng trong bản nháp; trả thông báo lỗi hoặc null.</summary>
	private string? SetElev(Storey t, double z)
	{
		// Rejects NaN and any magnitude over 10000 m, then rounds to the millimetre. Only this
		// storey moves; if the order changes, Fill re-sorts it.
		if (double.IsNaN(z) || Math.Abs(z) > 10000) return Lang.T("Cao độ không hợp lệ.");
		z = Math.Round(z, 3);
		// Excludes the storey itself by reference, so re-entering its own elevation does not count
		// as a clash.
		var clash = List.FirstOrDefault(q => !ReferenceEquals(q, t) && Math.Abs(q.Elev - z) < MinGap);
		if (clash != null) return string.Format(Lang.T("Cao độ {0} quá gần {1} ({2}) — hai cao độ cách nhau ít nhất 0,3 m."),
			Dwg.FmtElev(z), clash.Name, Dwg.FmtElev(clash.Elev));
		t.Elev = z; Changed = true;
		return null;
	}

	/// <summary>Đổi chiều cao tầng: dời mọi cao độ phía trên theo Δ (giữ chiều cao các tầng còn lại).</summary>
	private string? SetHeight(Storey t, double hmm)
	{
		int i = List.IndexOf(t);
		// The top storey, or one not in List, has no storey height.
		if (i < 0 || i + 1 >= List.Count) return Lang.T("Tầng trên cùng không có chiều cao tầng (thêm cao độ phía trên trước).");
		// The small tolerance below 300 accepts values that come out a hair under 300 after unit
		// conversion.
		if (double.IsNaN(hmm) || hmm < 299.999999 || hmm > 100000) return Lang.T("Chiều cao tầng từ 300 tới 100 000 mm.");
		// Delta in metres between the new rounded height and the current gap. Example: storeys at
		// 0, 3.3 and 6.6, with index 0 set to 3600 mm, give d = 0.3, so the upper storeys move to
		// 3.6 and 6.9.
		double d = Math.Round(hmm) / 1000.0 - (List[i + 1].Elev - List[i].Elev);
		if (Math.Abs(d) < 1e-9) return null;
		// Every storey above shifts by the same d, which keeps their mutual gaps; no clash check
		// is made here.
		for (int k = i + 1; k < List.Count; k++) List[k].Elev = Math.Round(List[k].Elev + d, 3);
		Changed = true;
		return null;
	}

	private string? SetName(Storey t, string n)
	{
		// Trims the name and replaces '~', ';' and '|' with '-', ',' and '/'.
		n = (n ?? "").Trim().Replace("~", "-").Replace(";", ",").Replace("|", "/");
		if (n == "") return Lang.T("Tên tầng trống.");
		if (List.Any(q => !ReferenceEquals(q, t) && string.Equals(q.Name, n, StringComparison.OrdinalIgnoreCase))) return string.Format(Lang.T("Đã có tầng {0}."), n);
		// Sets Changed only when the name really differs.
		if (n != t.Name) { t.Name = n; Changed = true; }
		return null;
	}

	/// <summary>Kiểm tra: không trùng tên, mọi cao độ cách nhau ≥ 0,3 m.</summary>
	private bool Valid()
	{
		// Groups by trimmed name, case-insensitive; the first group with more than one storey is
		// reported.
		var dup = List.GroupBy(t => t.Name.Trim(), StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
		if (dup != null) { lblErr.Text = string.Format(Lang.T("Trùng tên tầng {0}."), dup.Key); return false; }
		var a = List.OrderBy(t => t.Elev).ToList();
		// Checks adjacent gaps on a sorted copy; the 1e-9 tolerance lets a gap of exactly 0.3
		// after rounding pass.
		for (int i = 0; i + 1 < a.Count; i++)
			if (a[i + 1].Elev - a[i].Elev < MinGap - 1e-9) { lblErr.Text = string.Format(Lang.T("{0} và {1} cách nhau < 0,3 m."), a[i].Name, a[i + 1].Name); return false; }
		return true;
	}

	/// <summary>
	/// i is the display index (0 is the top row) and becomes the suffix of the box names.
	/// </summary>
	private RowUi MakeRow(Storey t, int i)
	{
		var u = new RowUi { T = t };
		u.G = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols), Background = Brushes.Transparent, MinHeight = 28 };
		TextBox Box() => new() { Padding = new Thickness(5, 2, 5, 2), MinHeight = 24, FontSize = 12.5, Margin = new Thickness(2, 1, 2, 1), VerticalAlignment = VerticalAlignment.Center };
		u.NameBox = Box();
		u.ElevBox = Box();
		u.HBox = Box();
		u.Reg = new TextBlock { Margin = new Thickness(6, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = DlgUi.Dim };
		u.Reg.TextTrimming = TextTrimming.CharacterEllipsis;
		u.NameBox.Name = "name" + i.ToString(IC);
		u.ElevBox.Name = "elev" + i.ToString(IC);
		u.HBox.Name = "height" + i.ToString(IC);
		Grid.SetColumn(u.ElevBox, 1);
		Grid.SetColumn(u.HBox, 2);
		Grid.SetColumn(u.Reg, 3);
		u.G.Children.Add(u.NameBox);
		u.G.Children.Add(u.ElevBox);
		u.G.Children.Add(u.HBox);
		u.G.Children.Add(u.Reg);
		// Clicking anywhere on the row selects its storey.
		u.G.PointerPressed += (_, _) => Select(u.T);
		foreach (var bx in new[] { u.NameBox, u.ElevBox, u.HBox })
		{
			// Focus selects the row unless busy, so Fill and ShowRow writing into the boxes do not
			// change the selection.
			bx.GotFocus += (_, _) => { if (!busy && sel != u.T) Select(u.T); };
			bx.LostFocus += (_, _) => { if (!busy && !closed) EndEdit(u, bx); };
			bx.KeyDown += (_, e) =>
			{
				// Enter commits the box; Escape rewrites the row from the storey and drops the
				// typed text.
				if (e.Key == Key.Enter) { EndEdit(u, bx); e.Handled = true; }
				else if (e.Key == Key.Escape) { ShowRow(u); e.Handled = true; }
			};
		}
		return u;
	}

	private void ShowRow(RowUi u)
	{
		// Saves and restores busy instead of clearing it, so a call from inside Fill leaves busy
		// true.
		bool b = busy; busy = true;
		try
		{
			var t = u.T;
			int i = List.IndexOf(t);
			u.NameBox.Text = t.Name;
			u.ElevBox.Text = Dwg.FmtElev(t.Elev);
			// The height is the gap to the next storey in the ascending List, in mm. The top
			// storey gets NaN, shown as an empty read-only box.
			double h = i >= 0 && i + 1 < List.Count ? (List[i + 1].Elev - t.Elev) * 1000 : double.NaN;
			u.HBox.Text = double.IsNaN(h) ? "" : Math.Round(h).ToString("0", IC);
			u.HBox.IsReadOnly = double.IsNaN(h);
			ToolTip.SetTip(u.HBox, double.IsNaN(h) ? Lang.T("Tầng trên cùng") : Lang.T("Sửa = dời mọi cao độ phía trên"));
			// Region size in metres comes from the X and Y bounds, shown only when the storey has
			// a region.
			u.Reg.Text = t.HasRegion ? Lang.T("Có") + " (" + Calc.I((t.X1 - t.X0) / 1000.0) + "×" + Calc.I((t.Y1 - t.Y0) / 1000.0) + " m)" : Lang.T("— (tạo khi áp dụng)");
		}
		finally { busy = b; }
	}

	private void EndEdit(RowUi u, TextBox bx)
	{
		// Ignores rows whose storey has been deleted.
		if (!List.Contains(u.T)) return;
		string s = (bx.Text ?? "").Trim();
		string? err = null; bool changed = false;
		if (bx == u.NameBox)
		{
			if (s != u.T.Name) { err = SetName(u.T, s); changed = true; }
		}
		else if (bx == u.ElevBox)
		{
			double z = KtDatum.ParseElev(s);
			// Elevations with a magnitude over 50 are taken as millimetres, so "3600" becomes 3.6.
			if (!double.IsNaN(z) && Math.Abs(z) > 50) z /= 1000.0;
			// Changes over 0.5 mm count as an edit. NaN is passed on so that SetElev reports the
			// error.
			if (double.IsNaN(z) || Math.Abs(z - u.T.Elev) > 0.0005) { err = SetElev(u.T, z); changed = true; }
		}
		else
		{
			int i = List.IndexOf(u.T);
			// A blank box or the top storey's box is ignored.
			if (i + 1 < List.Count && s != "")
			{
				double hmm = Math.Round((List[i + 1].Elev - u.T.Elev) * 1000);
				if (!double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float, IC, out double v))
				{
					err = Lang.T("Chiều cao tầng phải là số (mm)."); changed = true;
				}
				else
				{
					// Values between 0 and 50 are taken as metres, so "3.3" becomes 3300 mm.
					if (v > 0 && v < 50) v *= 1000.0;
					if (Math.Abs(v - hmm) > 0.5) { err = SetHeight(u.T, v); changed = true; }
				}
			}
		}
		lblErr.Text = err ?? "";
		if (changed && err == null)
		{
			// Dựng lại bảng theo danh sách mới (thứ tự cao độ có thể đã đổi).
			Dispatcher.UIThread.Post(() => Fill());
			return;
		}
		// On an error or no change, the row is redrawn from the storey, which discards invalid
		// text; the error stays in lblErr.
		ShowRow(u);
	}

	private void Commit()
	{
		// Applies pending text from whichever box has focus, so button actions and Apply see the
		// latest input.
		foreach (var u in ui.ToList())
			foreach (var bx in new[] { u.NameBox, u.ElevBox, u.HBox })
				if (bx.IsFocused || bx.IsKeyboardFocusWithin) EndEdit(u, bx);
	}

	private void Select(Storey? t)
	{
		sel = t;
		// Highlights by reference, then redraws, so every Fill ends with a fresh sketch.
		foreach (var u in ui) u.G.Background = ReferenceEquals(u.T, t) ? DlgUi.Sel : Brushes.Transparent;
		Redraw();
	}

	private void Fill()
	{
		if (closed) return;
		busy = true;
		try
		{
			// Re-sorts because edits change Elev in place and inserts append at the end.
			List = List.OrderBy(t => t.Elev).ToList();
			if (sel != null && !List.Contains(sel)) sel = null;
			var desc = List.AsEnumerable().Reverse().ToList();
			// Rebuilds only when the row storeys differ by reference; value-only edits keep the
			// existing boxes.
			if (ui.Count != desc.Count || !ui.Select(x => x.T).SequenceEqual(desc))
			{
				rows.Children.Clear();
				ui.Clear();
				for (int i = 0; i < desc.Count; i++)
				{
					var u = MakeRow(desc[i], i);
					ui.Add(u);
					rows.Children.Add(u.G);
				}
			}
			foreach (var u in ui) ShowRow(u);
			// The sample button shows only while the list is empty.
			bSample.IsVisible = List.Count == 0;
		}
		finally { busy = false; }
		Select(sel);
	}

	/// <summary>
	/// Sơ đồ cao độ dựng từ danh sách hiện tại: mỗi cao độ một vạch (tô đậm cao độ đang chọn) + tên + số cao độ,
	/// kích thước chiều cao tầng giữa các vạch. Mỗi số tag theo chỉ số cao độ để bấm vào sửa đúng số.
	/// Trả null khi chưa có cao độ nào.
	/// </summary>
	internal static Dwg? Sketch(List<Storey> l, Storey? sel)
	{
		if (l == null || l.Count == 0) return null;
		// Works in millimetres; lo and hi come from the first and last storey, so l must be
		// ascending.
		double lo = l[0].Elev * 1000, hi = l[^1].Elev * 1000;
		// span is at least 3000 and hpt is span / 55, at least 40. Example: 0 to 9.9 m gives span
		// 9900, hpt 180 and xMark 10800.
		double span = Math.Max(3000, hi - lo);
		double hpt = Math.Max(40, span / 55);
		double xMark = 60 * hpt;
		var d = new Dwg(hpt);
		for (int i = 0; i < l.Count; i++)
		{
			var t = l[i];
			double y = t.Elev * 1000;
			bool s = ReferenceEquals(t, sel);
			// The selected storey is drawn with a different layer string and no line-type
			// argument.
			d.L(0, y, xMark, y, s ? "THEP" : "TRUC", s ? null : "CENTER");
			int from = d.Es.Count;
			d.ElevText(xMark - 6 * hpt, y, Dwg.FmtElev(t.Elev));
			// Key "z#i" uses the index into l; Params builds the same keys, so a clicked number
			// maps back to the same storey.
			PvParam.Tag(d, from, "z#" + i.ToString(IC));
			d.T(2 * hpt, y + 0.8 * hpt, t.Name, 3, 'l', 'b', 0, s ? "THEP" : "TEXT", b: s);
		}
		for (int i = 0; i + 1 < l.Count; i++)
		{
			int from = d.Es.Count;
			d.DimV(l[i].Elev * 1000, l[i + 1].Elev * 1000, 0, -6 * hpt);
			// Key "h#i" marks the height between storeys i and i + 1.
			PvParam.Tag(d, from, "h#" + i.ToString(IC));
		}
		return d;
	}

	private void Redraw()
	{
		if (closed) return;
		try
		{
			var d = Sketch(List, sel);
			// Replace is used while ApplyParam refreshes the sketch; otherwise the drawing is
			// assigned and ResetView is called.
			if (pvKeep) pv.Replace(d);
			else { pv.D = d; pv.ResetView(); }
			// The summary shows the count, lowest to highest elevation, and total height in mm.
			lblInfo.Text = List.Count == 0
				? Lang.T("Chưa có cao độ — bấm + Thêm cao độ hoặc Tạo mẫu.")
				: string.Format(Lang.T("{0} cao độ, {1} → {2}; tổng cao {3:#,0} mm"), List.Count,
					Dwg.FmtElev(List[0].Elev), Dwg.FmtElev(List[^1].Elev), Math.Round((List[^1].Elev - List[0].Elev) * 1000));
		}
		catch (Exception ex) { pv.D = null; lblInfo.Text = Lang.T("Không dựng được sơ đồ: ") + ex.Message; }
	}

	/// <summary>Các số trên sơ đồ: cao độ (m, có dấu) + chiều cao từng tầng (mm). <see cref="Sketch"/> tag y hệt.</summary>
	private List<PvParam> Params()
	{
		var ps = new List<PvParam>();
		for (int i = 0; i < List.Count; i++)
		{
			// Elevations are signed metres; heights exist only for storeys that have one above.
			ps.Add(new PvParam("z#" + i.ToString(IC), "Cao độ " + List[i].Name, "m", List[i].Elev) { Signed = true, KeyOnly = true });
			if (i + 1 < List.Count) ps.Add(new PvParam("h#" + i.ToString(IC), "Chiều cao tầng " + List[i].Name, "mm", Math.Round((List[i + 1].Elev - List[i].Elev) * 1000)) { KeyOnly = true });
		}
		return ps;
	}

	/// <summary>Bấm số trên sơ đồ → sửa cao độ/chiều cao (cùng quy tắc như sửa trong bảng: đổi chiều cao = dời mọi cao độ phía trên).</summary>
	private string? ApplyParam(PvParam p, double v)
	{
		// SpanKey splits the key into kind and index; an index outside the current List is
		// rejected.
		if (p == null || !PvParam.SpanKey(p.Key, out var kind, out var i) || i < 0 || i >= List.Count) return Lang.T("Không còn cao độ này.");
		var t = List[i];
		// Uses the same SetElev and SetHeight as the table, so a height edit here also shifts
		// every storey above.
		string? err = kind == "z" ? SetElev(t, v) : kind == "h" ? SetHeight(t, v) : Lang.T("Không sửa được số này.");
		if (err != null) return err;
		sel = t;
		lblErr.Text = "";
		// pvKeep is on only during this Fill, and the finally resets it even if Fill throws.
		pvKeep = true;
		try { Fill(); } finally { pvKeep = false; }
		return null;
	}

	// ------------------------------------------------------------------ test

	public int TestRows => ui.Count;

	/// <summary>
	/// Row index is in display order; columns 0 to 3 are name, elevation, height and region;
	/// out-of-range values return null.
	/// </summary>
	public string? TestCell(int i, int c)
		=> i < 0 || i >= ui.Count ? null : c switch
		{
			0 => ui[i].NameBox.Text ?? "",
			1 => ui[i].ElevBox.Text ?? "",
			2 => ui[i].HBox.Text ?? "",
			3 => ui[i].Reg.Text ?? "",
			_ => null
		};

	/// <summary>
	/// Calls Fill directly when there is no error, so results are visible at once. Returns the
	/// error text, or an empty string on success.
	/// </summary>
	public string? TestEdit(int i, int c, string text)
	{
		if (i < 0 || i >= ui.Count) return "ngoài bảng";
		var u = ui[i];
		var bx = c == 0 ? u.NameBox : c == 1 ? u.ElevBox : u.HBox;
		bx.Text = text;
		EndEdit(u, bx);
		if (lblErr.Text == "") Fill();
		return lblErr.Text;
	}

	public bool TestSelect(int i)
	{
		if (i < 0 || i >= ui.Count) return false;
		Select(ui[i].T);
		return true;
	}

	/// <summary>
	/// Commits first, like the button click handler.
	/// </summary>
	public void TestButton(string name)
	{
		Commit();
		if (name == "add") AddTop();
		else if (name == "insert") InsertAbove();
		else if (name == "delete") DeleteSel();
	}

	public string? TestError => lblErr.Text;

	public string? TestInfo => lblInfo.Text;

	public bool TestHasPreview => pv.HasImage;

	/// <summary>
	/// Each hot area is formatted as its keys joined by commas, "=", then the first parameter's
	/// shown text.
	/// </summary>
	internal List<string> TestHots => pv.TestHots.Select(h => string.Join(",", h.Ps.Select(p => p.Key)) + "=" + h.Ps[0].ShowText).ToList();

	internal void TestRender() => pv.InvalidateVisual();

	/// <summary>
	/// Looks up the key in the same list the sketch uses before applying the value.
	/// </summary>
	internal string? TestPv(string key, double v)
	{
		var p = Params().FirstOrDefault(q => q.Key == key);
		return p == null ? "không có số " + key : ApplyParam(p, v);
	}

	/// <summary>
	/// Same steps as the Apply button; returns false when Valid fails.
	/// </summary>
	public bool TestOk()
	{
		Commit();
		if (!Valid()) return false;
		DialogResult = true;
		return true;
	}

	/// <summary>
	/// Controls for one row plus its storey; MakeRow sets every field right after construction.
	/// </summary>
	private sealed class RowUi
	{
		public Storey T = null!;
		public Grid G = null!;
		public TextBox NameBox = null!;
		public TextBox ElevBox = null!;
		public TextBox HBox = null!;
		public TextBlock Reg = null!;
	}
}
