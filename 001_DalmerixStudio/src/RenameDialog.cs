/*
 * Lets the user rename one item of the drawing at a time. Choosing a kind in the left list refills
 * the name list from ScriptCmds.RenameNames for ed.Doc. Picking a name copies it into the old and
 * new boxes. The rename button or Enter sends kind, old name and new text to
 * ScriptCmds.RenameItem, then refreshes the list and reselects the renamed entry. The filling flag
 * mutes both SelectionChanged handlers while code changes selection itself.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
namespace Dalmerix.Studio;
/// <summary>
/// Hộp Đổi tên. Chọn loại và mục từ danh sách của bản vẽ rồi gõ tên mới; báo luôn
/// lỗi khi mục không đổi được.
/// </summary>
public sealed class RenameDialog : AvaDialog {
 private readonly CadEditor ed;
 private readonly ListBox kinds = new() { Width = 150, Margin = new Avalonia.Thickness(0, 0, Util2Ui.Pad, 0) };
 private readonly ListBox names = new();
 private readonly TextBox oldBox = DlgUi.Box(""), newBox = DlgUi.Box("");
 private readonly TextBlock info = Util2Ui.Info();
 /// <summary>
 /// The list currently bound to names; FillNames replaces it, and TestPick, TestCount and the
 /// reselection after a rename read it.
 /// </summary>
 private List<string> shown = new();
 /// <summary>
 /// Set around code-driven selection changes so the handlers don't rerun FillNames or Picked, which
 /// would clear the boxes mid-update.
 /// </summary>
 private bool filling;
 public int Done { get; private set; } // số lần đổi tên — biết có gì mà lưu
 public RenameDialog(CadEditor e) {
  ed = e; Title = Lang.T("Đổi tên (RENAME)"); Width = 520; Height = 460; MinWidth = 380; MinHeight = 320;
  kinds.Name = "kinds"; names.Name = "list"; oldBox.Name = "oldname"; newBox.Name = "newname"; info.Name = "info";
  // The old name can only come from a list pick, and DoRename reads it from this box.
  oldBox.IsReadOnly = true;
  Util2Ui.Compact(kinds); Util2Ui.Compact(names);
  // Only display text is translated; Kind maps the selected index back into RenameKinds, so both
  // lists keep the same order.
  kinds.ItemsSource = ScriptCmds.RenameKinds.Select(k => Lang.X(k)).ToList();
  kinds.SelectionChanged += (_, _) => { if (!filling) FillNames(); };
  names.SelectionChanged += (_, _) => { if (!filling) Picked(); };

  var rename = DlgUi.Btn("Đổi tên thành:"); rename.Name = "rename"; rename.Margin = new Avalonia.Thickness(0, 0, Util2Ui.Pad, 0);
  rename.Click += (_, _) => DoRename();
  var close = DlgUi.Btn("Đóng", false, true); close.Name = "cancel"; close.Click += (_, _) => Close();

  var mid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
  mid.Children.Add(kinds);
  Grid.SetColumn(names, 1); mid.Children.Add(names);
  var right = new StackPanel { Margin = new Avalonia.Thickness(Util2Ui.Pad + 2, 0, Util2Ui.Pad + 2, 0) };
  right.Children.Add(DlgUi.Lbl("Tên cũ:")); right.Children.Add(oldBox);
  var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Avalonia.Thickness(0, Util2Ui.Pad, 0, 0) };
  row.Children.Add(rename);
  Grid.SetColumn(newBox, 1); row.Children.Add(newBox);
  right.Children.Add(row);
  right.Children.Add(info);
  newBox.KeyDown += (_, a) => { if (a.Key == Key.Enter) { DoRename(); a.Handled = true; } };

  var footer = new DockPanel();
  // Bar is docked bottom before right, so right sits just above it; body, added last, takes the
  // remaining space.
  var bar = DlgUi.Bar(close); DockPanel.SetDock(bar, Dock.Bottom); DockPanel.SetDock(right, Dock.Bottom); footer.Children.Add(bar); footer.Children.Add(right);

  var body = new Border { Child = mid, Margin = new Avalonia.Thickness(Util2Ui.Pad + 2, Util2Ui.Pad + 2, Util2Ui.Pad + 2, 0) };
  footer.Children.Add(body);
  Content = footer;
  // Selecting with filling set skips the handler, so FillNames runs exactly once here.
  filling = true; kinds.SelectedIndex = 1; filling = false;
  FillNames();
 }

 /// <summary>
 /// Null when nothing is selected (index -1) or the index falls outside RenameKinds.
 /// </summary>
 private string? Kind => kinds.SelectedIndex is int i && i >= 0 && i < ScriptCmds.RenameKinds.Length ? ScriptCmds.RenameKinds[i] : null;
 /// <summary>
 /// Drives the same path a user would; returns false for an unknown kind or a name missing from the
 /// refilled list.
 /// </summary>
 public bool TestPick(string kind, string name) {
  int i = Array.IndexOf(ScriptCmds.RenameKinds, kind);
  if (i < 0) return false;
  filling = true; kinds.SelectedIndex = i; filling = false; FillNames();
  if (!shown.Contains(name)) return false;
  filling = true; names.SelectedItem = name; filling = false; Picked();
  return true;
 }
 public int TestCount => shown.Count;
 public string TestInfo => info.Text!;

 private void FillNames() {
  var kind = Kind;
  filling = true;
  shown = kind != null ? ScriptCmds.RenameNames(ed.Doc, kind) : new();
  names.ItemsSource = shown;
  // Clearing selection and both boxes stops a stale old name from being renamed under a different
  // kind.
  names.SelectedIndex = -1;
  filling = false;
  oldBox.Text = ""; newBox.Text = "";
  // With no kind, the info line keeps its previous text.
  if (kind == null) return;
  info.Text = shown.Count + Lang.T(" mục (không đổi được: lớp 0, Defpoints, ByLayer / ByBlock / Continuous, block ẩn danh).");
 }
 private void Picked() {
  var picked = names.SelectedItem as string;
  // The new box starts as the old name so the user edits rather than retypes it.
  oldBox.Text = picked ?? ""; newBox.Text = picked ?? "";
  if (picked != null) { newBox.Focus(); newBox.SelectAll(); }
 }
 private void DoRename() {
  var kind = Kind; string old = oldBox.Text ?? "";
  if (kind == null || old.Length == 0) { info.Text = Lang.T("Chọn mục cần đổi tên."); return; }
  string? err = ScriptCmds.RenameItem(ed, kind, old, newBox.Text ?? "");
  // On error the list and boxes stay as they are, so the user can correct the new name and retry.
  if (err != null) { info.Text = Lang.T(err); info.Foreground = DlgUi.Err; return; }
  info.Foreground = DlgUi.Dim; Done++;
  // Captured before FillNames clears newBox.
  string nw = (newBox.Text ?? "").Trim();
  FillNames();
  // Case-insensitive lookup; if no entry matches, selection becomes null and Picked blanks both
  // boxes.
  filling = true; names.SelectedItem = shown.FirstOrDefault(n => n.Equals(nw, StringComparison.OrdinalIgnoreCase)); filling = false;
  Picked();
  info.Text = Lang.T("Đã đổi tên thành \"") + nw + Lang.T("\" (Ctrl+Z hoàn tác sau khi đóng hộp).");
 }
}
