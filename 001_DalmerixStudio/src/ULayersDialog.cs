/*
 * Shows one checkbox per layer of a PDF underlay, checked unless the layer is in off. Two buttons
 * check or uncheck every box. OK builds Result from the unchecked layers plus names in off that
 * aren't in layers, then sets DialogResult. Cancel only closes, leaving Result unassigned.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
namespace Dalmerix.Studio;
public sealed class ULayersDialog : AvaDialog {
 public HashSet<string> Result { get; private set; }
 private readonly List<CheckBox> boxes = new();
 /// <summary>
 /// Negative top and bottom margins pack the checkboxes closer than their default spacing.
 /// </summary>
 static readonly Thickness Tight = new(2, -3, 2, -3);
 public ULayersDialog(string file, List<string> layers, HashSet<string> off) {
  Title = Lang.T("Lớp nền PDF — ") + file; Width = 460; Height = 520; MinWidth = 320; MinHeight = 260;
  var p = new DockPanel { Margin = new Thickness(10) };
  var hint = new TextBlock { Text = Lang.T("Bỏ dấu để TẮT lớp của bản nền này (" + layers.Count + " lớp):"), Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
  DockPanel.SetDock(hint, Dock.Top); p.Children.Add(hint);
  var all = DlgUi.Btn("Bật hết"); all.Name = "all"; var none = DlgUi.Btn("Tắt hết"); none.Name = "none";
  var ok = DlgUi.Btn("Đồng ý", true); ok.Name = "ok"; var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
  var bar = DlgUi.Bar(ok, cancel); bar.Margin = new Thickness(0, 10, 0, 0); DockPanel.SetDock(bar, Dock.Bottom); p.Children.Add(bar);
  var tog = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
  all.Margin = new Thickness(0, 0, 6, 0); none.Margin = new Thickness(0, 0, 0, 0);
  tog.Children.Add(all); tog.Children.Add(none); DockPanel.SetDock(tog, Dock.Bottom); p.Children.Add(tog);
  var sp = new StackPanel { Margin = new Thickness(6, 4, 6, 4) }; sp.Name = "list";
  // Tag keeps the layer name so the OK handler and the test members can read it back.
  foreach (var n in layers) { var cb = new CheckBox { Content = new TextBlock { Text = n }, Tag = n, IsChecked = !off.Contains(n), Margin = Tight }; boxes.Add(cb); sp.Children.Add(cb); }
  var scroll = new ScrollViewer { Content = sp, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
  p.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), Child = scroll }); Content = p;
  all.Click += (_, _) => { foreach (var b in boxes) b.IsChecked = true; };
  none.Click += (_, _) => { foreach (var b in boxes) b.IsChecked = false; };
  ok.Click += (_, _) => {
   // Hidden names for layers outside this list are carried over so confirming doesn't lose them.
   var set = new HashSet<string>(off.Where(x => !layers.Contains(x)), StringComparer.Ordinal);
   // An unchecked or indeterminate (null) box both count as off.
   foreach (var b in boxes) if (b.IsChecked != true) set.Add((string)b.Tag!);
   Result = set; DialogResult = true;
  };
  cancel.Click += (_, _) => Close();
 }
 public int TestCount => boxes.Count;
 public bool TestSet(string name, bool on) {
  // With duplicate layer names only the first box is changed; returns false when no box has that
  // name.
  var b = boxes.FirstOrDefault(x => (string?)x.Tag == name);
  if (b == null) return false; b.IsChecked = on; return true;
 }
 /// <summary>
 /// Reads the live checkbox state, not Result, so it works before OK is pressed.
 /// </summary>
 public List<string> TestOff() => boxes.Where(b => b.IsChecked != true).Select(b => (string)b.Tag!).ToList();
}
