using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
namespace Dalmerix.Studio;
/// <summary>
/// Phần dựng giao diện dùng chung cho các hộp thoại nhỏ phụ trợ.
/// </summary>
internal static class Util2Ui {
 public const double Pad = 8;
 /// <summary>
 /// Dim, wrapping note placed under a control; top sets the gap above it.
 /// </summary>
 public static TextBlock Info(double top = 6) => new() { Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };
 /// <summary>Header cho dạng bảng — cùng bề rộng cột với dòng dữ liệu.</summary>
 public static Control Head(string cols, params string[] heads) {
  var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(cols) };
  // Extra columns with no heading stay blank; more headings than columns pile into the last
  // column.
  for (int i = 0; i < heads.Length; i++) {
   var t = new TextBlock { Text = Lang.T(heads[i]), FontSize = 12, Foreground = DlgUi.Dim, Margin = new Thickness(0, 4, 8, 4), TextTrimming = TextTrimming.CharacterEllipsis };
   Grid.SetColumn(t, i); grid.Children.Add(t);
  }
  return new Border { Background = DlgUi.Head, Padding = new Thickness(8, 0, 8, 0), Child = grid };
 }
 /// <summary>Ô chữ. Chuỗi dài không làm phình dòng — cắt ở cột.</summary>
 public static TextBlock Cell(string text, int col, bool dim = false, bool tip = false) {
  // Null becomes empty so the length checks below never throw.
  text ??= "";
  var t = new TextBlock {
   Text = text.Length > 400 ? text[..400] + "…" : text,
   FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
   TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0)
  };
  if (dim) t.Foreground = DlgUi.Dim;
  // No tooltip for empty text, since it would show an empty popup.
  if (tip && text.Length > 0) ToolTip.SetTip(t, text.Length > 1500 ? text[..1500] + "…" : text);
  Grid.SetColumn(t, col); return t;
 }
 /// <summary>Dòng của danh sách hẹp — thu khe đệm của mục để một dòng vẫn gọn.</summary>
 public static void Compact(ListBox list) {
  // Overrides the item padding resource for this list only, leaving other lists untouched.
  list.Resources["ListBoxItemPadding"] = new Thickness(8, 4, 8, 4);
 }
 /// <summary>
 /// Header is docked on top so the list fills the rest and scrolls under a fixed header.
 /// </summary>
 public static Control Table(Control head, ListBox list, Thickness margin) {
  Compact(list);
  var p = new DockPanel();
  DockPanel.SetDock(head, Dock.Top); p.Children.Add(head);
  p.Children.Add(list);
  return new Border { Child = p, Margin = margin, BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1) };
 }
}
