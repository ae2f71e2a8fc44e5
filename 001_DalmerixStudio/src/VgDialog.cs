/*
 * Builds a fixed-size dialog that edits per-category display overrides held in a
 * KtModelVis.ViewState. The constructor reads each code in KtModelVis.VgCodes from the starting
 * state's Vg map through VgParse. It lays out one row of controls per code under a header grid
 * that uses the same column widths. Each row keeps its picked ACI number itself, since the color
 * button only displays it. OK calls Collect, which rebuilds Vg from the rows through VgSpec,
 * copies in entries for codes outside the table, and stores the outcome in Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Dalmerix.Studio;

/// <summary>Visibility/Graphics by category — KTDOHA. One row per category: Show / Halftone / Color override
/// (ACI swatch) / Lineweight combo; a Detail level combo at the foot. OK returns the ViewState
/// (also used by MAUKN template save).</summary>
public sealed class VgDialog : AvaDialog
{
  /// <summary>
  /// Assigned only when OK is clicked, so it keeps its default after Cancel.
  /// </summary>
  public KtModelVis.ViewState Result { get; private set; }

  /// <summary>
  /// Starting state. A null start becomes a fresh ViewState, and Collect works on a clone of it.
  /// </summary>
  private readonly KtModelVis.ViewState v;
  private readonly List<Row> rows = [];
  private readonly ComboBox detail = new() { Width = 160, MinHeight = 26 };
  /// <summary>
  /// Shared by the header grid and every row grid so that the five columns line up.
  /// </summary>
  private const string Cols = "170,70,80,150,120";
  private static string L(string vi, string en) => Lang.En ? en : vi;

  private sealed class Row
  {
    public string Code;
    public CheckBox Show;
    public CheckBox Half;
    public Button Color;
    public ComboBox Lw;
    /// <summary>
    /// ACI color index for this category; 0 means no color override, and the button then reads "By
    /// object".
    /// </summary>
    public int Aci;
  }

  public VgDialog(string target, KtModelVis.ViewState start)
  {
    v = start ?? new KtModelVis.ViewState();
    Title = L("Hiển thị theo loại — ", "Visibility/Graphics — ") + Lang.T(target ?? "");
    SizeToContent = SizeToContent.WidthAndHeight; CanResize = false;

    var pane = new StackPanel();
    pane.Children.Add(new TextBlock
    {
      Text = L("Ghi đè cách hiện từng loại cấu kiện (áp cả khi in; vào mẫu khung nhìn — MAUKN):",
               "Per-category display overrides (also when plotting; saved in view templates — MAUKN):"),
      Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap, MaxWidth = 590,
      HorizontalAlignment = HorizontalAlignment.Left
    });

    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols) };
    string[] head = [L("Loại", "Category"), L("Hiện", "Visible"), L("Nửa tông", "Halftone"), L("Màu", "Color"), L("Bề dày nét", "Lineweight")];
    for (var i = 0; i < head.Length; i++)
    {
      var h = new TextBlock { Text = head[i], FontSize = 12, Foreground = DlgUi.Dim, Margin = new Thickness(0, 4, 6, 4) };
      Grid.SetColumn(h, i); grid.Children.Add(h);
    }
    var stack = new StackPanel();
    stack.Children.Add(new Border { Background = DlgUi.Head, Padding = new Thickness(8, 0, 8, 0), Child = grid });

    // Item 0, "—", means no lineweight; item k stands for VgLws[k-1], shown in hundredths of a
    // millimetre, so 25 reads "0.25 mm".
    var lwItems = new List<string> { "—" }.Concat(KtModelVis.VgLws.Select(w => (w / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " mm")).ToList();
    for (var i = 0; i < KtModelVis.VgCodes.Length; i++)
    {
      var code = KtModelVis.VgCodes[i];
      v.Vg.TryGetValue(code, out var spec);
      KtModelVis.VgParse(spec, out var show, out var half, out var aci, out var lw);
      // The show flag from VgParse goes into the Visible box inverted, and Collect inverts the box
      // again before calling VgSpec.
      var row = new Row
      {
        Code = code, Aci = aci,
        Show = new CheckBox { IsChecked = !show, Name = "show_" + code, VerticalAlignment = VerticalAlignment.Center },
        Half = new CheckBox { IsChecked = half, Name = "half_" + code, VerticalAlignment = VerticalAlignment.Center },
        Color = new Button { Name = "color_" + code, Padding = new Thickness(6, 1, 6, 1), MinWidth = 130, HorizontalContentAlignment = HorizontalAlignment.Left },
        Lw = new ComboBox { Name = "lw_" + code, ItemsSource = lwItems, Width = 110, MinHeight = 24, Padding = new Thickness(6, 1, 2, 1) }
      };
      // A lineweight not found in VgLws selects item 0; otherwise the index is shifted by one to
      // step past the "—" item.
      var li = Array.IndexOf(KtModelVis.VgLws, lw);
      row.Lw.SelectedIndex = li < 0 ? 0 : li + 1;
      var r0 = row;
      row.Color.Click += (_, _) =>
      {
        // Opens the picker on the row's current ACI color, or on ByLayer when no override is set.
        var pre = r0.Aci > 0 ? new ACadSharp.Color((short)r0.Aci) : ACadSharp.Color.ByLayer;
        var pi = ColorDialog.Pick(this, pre, true);
        if (pi == null) return;
        // ByLayer, ByBlock and true-color picks have no ACI number to keep, so they clear the
        // override to 0.
        r0.Aci = pi.Value.IsByLayer || pi.Value.IsByBlock || pi.Value.IsTrueColor ? 0 : pi.Value.Index;
        PaintColor(r0);
      };
      PaintColor(row);

      var line = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols), Margin = new Thickness(8, 1, 8, 1) };
      var name = new TextBlock { Text = Lang.T(KtModelVis.VgNames[i]), VerticalAlignment = VerticalAlignment.Center };
      Control[] cells = [name, row.Show, row.Half, row.Color, row.Lw];
      for (var k = 0; k < cells.Length; k++) { Grid.SetColumn(cells[k], k); line.Children.Add(cells[k]); }
      stack.Children.Add(line);
      rows.Add(row);
    }
    pane.Children.Add(new Border { Child = stack, BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1),
      HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(0, 0, 0, 4) });

    var detRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
    detRow.Children.Add(new TextBlock { Text = L("Mức chi tiết:", "Detail level:"), Width = 110, VerticalAlignment = VerticalAlignment.Center });
    detail.Name = "detail";
    detail.ItemsSource = new[] { L("Không đặt", "Not set") }.Concat(View2D.DetailNames.Select(x => Lang.T(x))).ToList();
    // Detail -1 means not set and selects item 0; level n selects item n+1.
    detail.SelectedIndex = v.Detail < 0 ? 0 : v.Detail + 1;
    detRow.Children.Add(detail);
    detRow.Children.Add(new TextBlock { Text = L("thô: tường chỉ viền · trung bình: không lớp vữa", "coarse: walls outline only · medium: no plaster"),
      Foreground = DlgUi.Dim, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
    pane.Children.Add(detRow);

    var reset = new Button { Content = L("Bỏ hết ghi đè", "Reset all"), Name = "reset", Padding = new Thickness(10, 3, 10, 3) };
    reset.Click += (_, _) =>
    {
      // Puts every row back to visible, no halftone, no color and no lineweight, which Collect
      // then passes to VgSpec as (false, false, 0, 0).
      foreach (var r in rows) { r.Show.IsChecked = true; r.Half.IsChecked = false; r.Aci = 0; PaintColor(r); r.Lw.SelectedIndex = 0; }
      detail.SelectedIndex = 0;
    };
    var ok = DlgUi.Btn("Đồng ý", true, false); ok.Name = "ok";
    var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
    ok.Click += (_, _) => { Result = Collect(); DialogResult = true; };
    cancel.Click += (_, _) => DialogResult = false;

    Content = DlgUi.Shell(pane, DlgUi.BarLR([reset], [ok, cancel]), false);
  }

  /// <summary>
  /// Rebuilds the button content from r.Aci and adds a swatch only when an ACI color is set, so it
  /// must run after each change to Aci.
  /// </summary>
  private void PaintColor(Row r)
  {
    var sp = new StackPanel { Orientation = Orientation.Horizontal };
    if (r.Aci > 0)
      sp.Children.Add(new Border { Width = 16, Height = 12, Margin = new Thickness(0, 0, 6, 0),
        BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
        Background = ColorDialog.BrushOf(new ACadSharp.Color((short)r.Aci)), VerticalAlignment = VerticalAlignment.Center });
    sp.Children.Add(new TextBlock { Text = r.Aci > 0 ? L("Màu ", "Color ") + r.Aci : L("Theo đối tượng", "By object"), VerticalAlignment = VerticalAlignment.Center });
    r.Color.Content = sp;
  }

  /// <summary>All rows → ViewState (codes not in the table are preserved in Vg).</summary>
  public KtModelVis.ViewState Collect()
  {
    // Vg is emptied and refilled from the rows, so a row whose VgSpec returns null drops out of
    // the map.
    var s = v.Clone();
    s.Vg.Clear();
    foreach (var r in rows)
    {
      var li = r.Lw.SelectedIndex;
      // Reverses the constructor's mapping: item 0 or an index past the list gives lineweight 0.
      var lw = li > 0 && li <= KtModelVis.VgLws.Length ? KtModelVis.VgLws[li - 1] : 0;
      var spec = KtModelVis.VgSpec(!r.Show.IsChecked.GetValueOrDefault(), r.Half.IsChecked.GetValueOrDefault(), r.Aci, lw);
      if (spec != null) s.Vg[r.Code] = spec;
    }
    // Entries outside the table with an empty value are not carried over.
    foreach (var kv in v.Vg)
      if (!KtModelVis.VgCodes.Contains(kv.Key) && !string.IsNullOrEmpty(kv.Value)) s.Vg[kv.Key] = kv.Value;
    // Item 0 maps back to -1; item 3, for example, stores detail level 2.
    s.Detail = detail.SelectedIndex <= 0 ? -1 : detail.SelectedIndex - 1;
    return s;
  }

  /// <summary>Test surface: drive a row by code.</summary>
  public void TestSet(string code, bool? show = null, bool? half = null, int? aci = null, int? lwIndex = null)
  {
    // First throws when no row has this code.
    var r = rows.First(x => x.Code == code);
    if (show != null) r.Show.IsChecked = show;
    if (half != null) r.Half.IsChecked = half;
    if (aci != null) { r.Aci = aci.Value; PaintColor(r); }
    // lwIndex is the combo item index, so 0 is "—" and 1 is VgLws[0].
    if (lwIndex != null) r.Lw.SelectedIndex = lwIndex.Value;
  }
  /// <summary>
  /// Uses the same item numbering that Collect reads: 0 is not set, and item i is detail level i-1.
  /// </summary>
  public void TestDetail(int i) => detail.SelectedIndex = i;
}
