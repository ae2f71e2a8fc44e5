using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ACadSharp;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>Mẫu hiển thị lớp theo bộ môn (giống View Template của Revit): mỗi khung bộ môn là một
/// mẫu với trạng thái từng lớp Hiện / Mờ (nửa tông) / Ẩn; áp cho khung Mô hình, cây Dự án và khung
/// nhìn tờ in mang bộ môn đó (xem DisciplineView.cs).</summary>
public sealed class BomonDialog : AvaDialog
{
	private readonly CadDocument doc;
	/// <summary>
	/// Maps each view key to a map from layer name to an override letter ('H', 'M' or 'A'); a layer
	/// left at "Default" has no entry. When the caller passes a dictionary, edits are made directly
	/// in that object.
	/// </summary>
	private readonly Dictionary<string, Dictionary<string, char>> work;     // trạng thái đang sửa
	/// <summary>
	/// Maps a layer name to a discipline code picked by hand; the special key "*" holds the
	/// discipline chosen for the whole file.
	/// </summary>
	private readonly Dictionary<string, string> cls;                        // phân loại lớp đang sửa
	/// <summary>
	/// This set is computed once from the document and later passed to the classifier when the
	/// table is rebuilt.
	/// </summary>
	private readonly HashSet<string> dalmerix;
	private readonly ComboBox fileBox;
	private readonly ListBox views;
	private readonly TextBox filter;
	private readonly StackPanel rows;
	private readonly TextBlock info;
	/// <summary>
	/// Index into DisciplineView.Views of the view whose table is shown; the reset button, the
	/// table and the summary all read it.
	/// </summary>
	private int cur;
	/// <summary>
	/// Set while RefreshNames replaces the list items, so the selection handler ignores the
	/// selection changes that the rebuild itself causes.
	/// </summary>
	private bool busy;
	/// <summary>
	/// The header and every row grid use this same column spec, so the cells line up under their
	/// headings.
	/// </summary>
	private const string Cols = "200,180,80,130";       // Lớp | Bộ môn | Mặc định | Khung này

	/// <summary>
	/// Order matters: combo index 0 means no override, index 1 stores 'H', index 2 stores 'M' and
	/// index 3 stores 'A'.
	/// </summary>
	private static readonly string[] ModeNames  = { "Mặc định", "Hiện", "Mờ", "Ẩn" };
	/// <summary>
	/// Indexed by the value DefaultState returns: 0 visible, 1 hidden, 2 halftone. The English
	/// array in the table uses the same order.
	/// </summary>
	private static readonly string[] StateNames = { "Hiện", "Ẩn", "Mờ" };

	/// <summary>
	/// Assigned only by the OK button. It pairs the edited overrides with the discipline
	/// assignments.
	/// </summary>
	public Tuple<Dictionary<string, Dictionary<string, char>>, Dictionary<string, string>> Result { get; private set; }

	private static string L(string vi, string en) => Lang.En ? en : vi;

	public BomonDialog(CadDocument d, int start,
	                   Dictionary<string, Dictionary<string, char>> ov, Dictionary<string, string> asg = null)
	{
		doc = d;
		// Maps created here compare keys case-insensitively, so "Wall" and "WALL" are the same
		// layer.
		work = ov ?? new(StringComparer.OrdinalIgnoreCase);
		cls  = asg ?? new(StringComparer.OrdinalIgnoreCase);
		dalmerix = DisciplineView.DalmerixLayers(d);
		Title = L("Mẫu hiển thị bộ môn", "Discipline view templates");
		SizeToContent = SizeToContent.WidthAndHeight;
		CanResize = false;

		var page = new StackPanel();

		// ── mô tả + bộ môn của tệp (như ViewClassDialog) ──
		page.Children.Add(new TextBlock {
			Text = L("Mỗi khung bộ môn là một mẫu (như View Template của Revit): chọn khung bên trái, "
			       + "đặt từng lớp Hiện / Mờ (nửa tông, in cả khi in) / Ẩn. Áp cho khung Mô hình, "
			       + "cây Dự án và khung nhìn tờ in mang bộ môn đó (lớp đóng băng cập nhật theo).",
			       "Each discipline view is a template (like a Revit View Template): pick a view, "
			       + "set each layer Visible / Halftone / Hidden. Applies to the Model view, "
			       + "Project tree and sheet viewports of that discipline."),
			TextWrapping = TextWrapping.Wrap,
			MaxWidth = 880, Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left });
		var filePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
		filePanel.Children.Add(new TextBlock {
			Text = L("Bộ môn của tệp:", "File discipline:"),
			VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
		// This value is used only to label the first "Auto" entry. It may be null, in which case
		// the label falls back to the layer-name hint.
		string auto = DisciplineView.AutoFileClass(d);
		fileBox = new ComboBox {
			Name = "file", Width = 260, MinHeight = 24,
			ItemsSource = DisciplineView.FileCodes.Select(c => c.Length == 0
				? L("Tự động", "Auto") + " (" + (auto != null ? Lang.T(DisciplineView.ClassName(auto))
				      : L("không rõ — theo tên lớp", "unknown — by layer name")) + ")"
				: Lang.T(DisciplineView.ClassName(c))).ToList() };
		cls.TryGetValue("*", out string fv);
		// IndexOf returns -1 when "*" is unset or holds a code not in the list. Math.Max clamps
		// that to 0, which selects Auto.
		fileBox.SelectedIndex = Math.Max(0, Array.IndexOf(DisciplineView.FileCodes, fv ?? ""));
		filePanel.Children.Add(fileBox);
		filePanel.Children.Add(new TextBlock {
			Text = L("lớp chưa nhận ra theo tên thuộc bộ môn này; XREF không rõ bộ môn = nền kiến trúc",
			         "unrecognised layers belong to it; unknown XREFs = architectural underlay"),
			Foreground = DlgUi.Dim, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(10, 0, 0, 0) });
		page.Children.Add(filePanel);
		fileBox.SelectionChanged += (s, e) => {
			int k = fileBox.SelectedIndex;
			// Index 0, or -1 when nothing is selected, clears the file discipline. The table is
			// rebuilt because classification and default states depend on "*".
			if (k <= 0) cls.Remove("*"); else cls["*"] = DisciplineView.FileCodes[k];
			Fill();
		};

		// ── danh sách khung + bảng từng lớp ──
		var body = new StackPanel { Orientation = Orientation.Horizontal };
		views = new ListBox {
			Name = "views", Width = 230, Height = 460,
			ItemsSource = Enumerable.Range(0, DisciplineView.Views.Length)
				.Select(i => Lang.T(DisciplineView.Title(i)) + (Has(i) ? "  ✎" : "")).ToList() };
		body.Children.Add(views);

		var right = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
		var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
		filter = new TextBox { Name = "filter", Width = 220, Watermark = "lọc tên lớp…" };
		bar.Children.Add(filter);
		var reset = new Button { Name = "reset", Content = L("Về mặc định", "Reset view"), Margin = new Thickness(8, 0, 0, 0),
		                         Padding = new Thickness(10, 3, 10, 3) };
		bar.Children.Add(reset);
		right.Children.Add(bar);
		var header = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols) };
		string[] heads = { L("Lớp", "Layer"), L("Bộ môn", "Discipline"), L("Mặc định", "Default"), L("Khung này", "This view") };
		for (int i = 0; i < heads.Length; i++) {
			var h = new TextBlock { Text = heads[i], FontSize = 12, Foreground = DlgUi.Dim,
			                        Margin = new Thickness(0, 4, 6, 4) };
			Grid.SetColumn(h, i);
			header.Children.Add(h);
		}
		right.Children.Add(new Border { Background = DlgUi.Head, Padding = new Thickness(8, 0, 8, 0), Child = header });
		rows = new StackPanel();
		right.Children.Add(new ScrollViewer { Content = rows, Height = 380, Width = 650,
		                                       HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
		info = new TextBlock { Foreground = DlgUi.Dim, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 640 };
		right.Children.Add(info);
		body.Children.Add(right);
		page.Children.Add(body);

		views.SelectionChanged += (s, e) => {
			// Returning early while busy keeps cur from being changed by a selection reset during
			// RefreshNames.
			if (busy || views.SelectedIndex < 0) return;
			cur = views.SelectedIndex;
			Fill();
		};
		// Every edit to the filter text rebuilds the whole table.
		filter.TextChanged += (s, e) => Fill();
		reset.Click += (s, e) => {
			// Dropping the view key removes all of this view's overrides at once. RefreshNames
			// then drops the "✎" mark.
			work.Remove(DisciplineView.Views[cur].Key);
			RefreshNames();
			Fill();
		};

		// ── nút ──
		var ok = DlgUi.Btn("Đồng ý", true, false);     ok.Name = "ok";
		var cancel = DlgUi.Btn("Thôi", false, true);   cancel.Name = "cancel";
		ok.Click += (s, e) => { Result = Tuple.Create(work, cls); DialogResult = true; };
		cancel.Click += (s, e) => DialogResult = false;
		Content = DlgUi.Shell(page, DlgUi.Bar(ok, cancel), false);

		// Clamps the requested start view into range. With 10 views, a start of -3 gives 0 and a
		// start of 25 gives 9.
		cur = Math.Max(0, Math.Min(DisciplineView.Views.Length - 1, start));
		views.SelectedIndex = cur;
		// Builds the table explicitly for cur instead of relying only on the selection handler.
		Fill();
	}

	/// <summary>Khung i có cấu hình riêng = có ít nhất một lớp khác "Mặc định"?</summary>
	private bool Has(int i)
	{ return work.TryGetValue(DisciplineView.Views[i].Key, out var m) && m.Count > 0; }

	private void RefreshNames()
	{
		// The index is kept before ItemsSource is replaced, then restored after the new list is in
		// place.
		int sel = cur;
		busy = true;
		try {
			views.ItemsSource = Enumerable.Range(0, DisciplineView.Views.Length)
				.Select(i => Lang.T(DisciplineView.Title(i)) + (Has(i) ? "  ✎" : "")).ToList();
			views.SelectedIndex = sel;
		} finally { busy = false; }
	}

	private void Fill()
	{
		rows.Children.Clear();
		// The default-state function is built for the current view and discipline assignments, and
		// each row's handlers reuse it.
		Func<string, int> def = DisciplineView.DefaultState(doc, cur, cls);
		string key = DisciplineView.Views[cur].Key;
		// phân loại tính chỉ với [*] = bộ môn của tệp (nếu đã chọn).
		var dcApply = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (cls.TryGetValue("*", out string fv)) dcApply["*"] = fv;
		Func<string, string> dc = DisciplineView.Classifier(doc, dalmerix, dcApply, null);
		work.TryGetValue(key, out var over);
		// The trimmed filter is matched as a case-insensitive substring. An empty filter keeps
		// every layer; layers with empty names are always skipped.
		string f = (filter.Text ?? "").Trim();
		foreach (string name in doc.Layers.Select(l => l.Name)
				.Where(n => !string.IsNullOrEmpty(n)
					&& (f.Length == 0 || n.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0))
				.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()) {
			int d = def(name);
			// When the view has no override for this layer, st stays '\0' and the mode combo shows
			// "Default".
			char st = '\0'; over?.TryGetValue(name, out st);
			var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols), Margin = new Thickness(8, 1, 8, 1) };
			var lbl = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center,
			                          TextTrimming = TextTrimming.CharacterEllipsis };
			ToolTip.SetTip(lbl, name);
			// cột Bộ môn: "Tự động" kèm bộ môn nhận ra theo tên; không nhận ra = lớp của Dalmerix.
			string ac = dc(name);
			var combo = new ComboBox {
				Name = "cls_" + name, Width = 172, MinHeight = 24, Padding = new Thickness(6, 1, 2, 1),
				ItemsSource = DisciplineView.ClassCodes.Select(c => c.Length == 0
					? L("Tự động", "Auto") + " (" + (ac != null ? Lang.T(DisciplineView.ClassName(ac)) : "Dalmerix") + ")"
					: Lang.T(DisciplineView.ClassName(c))).ToList() };
			cls.TryGetValue(name, out string cs);
			// As with the file combo, an unknown or missing code falls back to index 0, "Auto".
			combo.SelectedIndex = Math.Max(0, Array.IndexOf(DisciplineView.ClassCodes, cs ?? ""));
			// cột Mặc định: trạng thái mặc định của lớp trong khung này
			string ln = name;
			var effort = new TextBlock { Text = L(StateNames[d], new[] { "Visible", "Hidden", "Halftone" }[d]),
			                             Foreground = DlgUi.Dim, VerticalAlignment = VerticalAlignment.Center };
			var cb = new ComboBox {
				Name = "mode_" + name, ItemsSource = ModeNames.Select(x => Lang.T(x)).ToList(), Width = 120, MinHeight = 24,
				Padding = new Thickness(6, 1, 2, 1) };
			// Maps the stored letter back to its combo index, the reverse of the mapping used when
			// saving.
			cb.SelectedIndex = st == 'H' ? 1 : st == 'M' ? 2 : st == 'A' ? 3 : 0;
			combo.SelectionChanged += (s, e) => {
				int k = combo.SelectedIndex;
				if (k <= 0) cls.Remove(ln); else cls[ln] = DisciplineView.ClassCodes[k];
				// Changing the discipline can change the layer's default in this view, so the
				// Default column is recomputed.
				effort.Text = L(StateNames[def(ln)], new[] { "Visible", "Hidden", "Halftone" }[def(ln)]);
				UpdateInfo();
			};
			cb.SelectionChanged += (s, e) => {
				// The inner map is created only when the first override is set for this view.
				if (!work.TryGetValue(key, out var m)) work[key] = m = new(StringComparer.OrdinalIgnoreCase);
				if (cb.SelectedIndex <= 0) m.Remove(ln);
				else m[ln] = cb.SelectedIndex == 1 ? 'H' : cb.SelectedIndex == 2 ? 'M' : 'A';
				// Removing an emptied map makes Has return false, so the "✎" mark disappears after
				// RefreshNames.
				if (m.Count == 0) work.Remove(key);
				RefreshNames();
				UpdateInfo();
			};
			Control[] cells = { lbl, combo, effort, cb };
			for (int k = 0; k < cells.Length; k++) { Grid.SetColumn(cells[k], k); grid.Children.Add(cells[k]); }
			rows.Children.Add(grid);
		}
		UpdateInfo();
	}

	private void UpdateInfo()
	{
		Func<string, int> def = DisciplineView.DefaultState(doc, cur, cls);
		work.TryGetValue(DisciplineView.Views[cur].Key, out var over);
		int vis = 0, half = 0, hid = 0;
		foreach (var l in doc.Layers) {
			if (string.IsNullOrEmpty(l.Name)) continue;
			char st = '\0'; over?.TryGetValue(l.Name, out st);
			// Override letters become states: 'H' gives 0, 'M' gives 2 and 'A' gives 1. Without an
			// override the computed default is used, for example a default of 1 counts as hidden.
			int s = st == 'H' ? 0 : st == 'M' ? 2 : st == 'A' ? 1 : def(l.Name);
			if (s == 0) vis++; else if (s == 1) hid++; else half++;
		}
		// Produces text such as "View Name: 12 visible, 3 halftone, 5 hidden — overridden 2
		// layers." The override part appears only when the view has overrides.
		info.Text = L("Khung ", "View ") + Lang.T(DisciplineView.Title(cur)) + ": " + vis + L(" lớp hiện, ", " visible, ")
			+ half + L(" mờ, ", " halftone, ") + hid + L(" ẩn", " hidden")
			+ (over != null && over.Count > 0 ? L(" — đã sửa ", " — overridden ") + over.Count + L(" lớp", " layers") : "") + ".";
	}
}
