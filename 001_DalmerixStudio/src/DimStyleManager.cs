/*
 * A modal dialog lists the document's dimension styles, with a live preview and a usage count for
 * the selected one. Its buttons make a style current or create, modify or delete one. Fill
 * rebuilds the list items from names sorted case-insensitively. A parallel names list maps the
 * selected index back to a style, and the filling flag keeps selection events quiet while the list
 * is rebuilt. Each action goes through ScriptCmds; Fill and ShowStyle then refresh the list and
 * preview before the action's message replaces the description.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ACadSharp;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

namespace Dalmerix.Studio;

/// <summary>Quản lý kiểu Dimension — AutoCAD "Dimension Style Manager":
/// liệt kê kiểu + xem trước, Đặt hiện hành, Mới, Sửa, Xóa. Tạo/sửa/xóa đi qua
/// lệnh script (ScriptCmds).</summary>
public sealed class DimStyleManager : AvaDialog
{
    private readonly CadEditor ed;
    private readonly ListBox list = new() { Width = 200, Height = 300 };
    private readonly Image preview = new() { Width = 360, Height = 260, Stretch = Avalonia.Media.Stretch.Uniform };
    private readonly TextBlock title = new() { MaxWidth = 362, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock desc = new()
        { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = DlgUi.Dim, Margin = new(0, 6, 0, 0), Width = 362, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Style names in display order, index-aligned with the list items; Fill replaces the whole
    /// list.
    /// </summary>
    private List<string> names = new();
    /// <summary>
    /// True while Fill swaps items and selection, so SelectionChanged does not call ShowStyle in
    /// the middle of the rebuild; Fill calls it once at the end instead.
    /// </summary>
    private bool filling;
    /// <summary>
    /// Message of the last action, left null if nothing was done; New sets it before calling
    /// Modify, which may overwrite it.
    /// </summary>
    public string? Done { get; private set; }

    private CadDocument Doc => ed.Doc;
    private static string L(string vi, string en) => Lang.En ? en : vi;

    public DimStyleManager(CadEditor e)
    {
        ed = e;
        Title = L("Quản lý kiểu kích thước", "Dimension Style Manager");
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        list.Name = "list"; preview.Name = "preview"; desc.Name = "info";

        // ---- trái: danh sách kiểu ----
        var left = new StackPanel { Margin = new(14, 12, 12, 10) };
        left.Children.Add(new TextBlock { Text = L("Kiểu:", "Styles:"), Margin = new(0, 0, 0, 3) });
        left.Children.Add(list);

        // ---- giữa: xem trước + mô tả ----
        var mid = new StackPanel { Margin = new(0, 12, 12, 10) };
        mid.Children.Add(title);
        mid.Children.Add(new Avalonia.Controls.Border
        {
            BorderBrush = DimPreview.FrameBrush, BorderThickness = new Thickness(1),
            Background = DimPreview.BackBrush, Child = preview, Margin = new(0, 3, 0, 0),
        });
        mid.Children.Add(desc);

        // ---- phải: các nút ----
        var right = new StackPanel { Margin = new(0, 30, 14, 10), Width = 140 };
        Avalonia.Controls.Button Mk(string vi, string en, string name)
        {
            var b = new Avalonia.Controls.Button
            {
                Content = L(vi, en), Margin = new(0, 0, 0, 6), Padding = new(6, 4),
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            b.Name = name;
            right.Children.Add(b);
            return b;
        }
        var bCur = Mk("Đặt hiện hành", "Set Current", "current");
        var bNew = Mk("Mới…", "New...", "new");
        var bMod = Mk("Sửa…", "Modify...", "modify");
        var bDel = Mk("Xóa", "Delete", "delete");
        // The returned message is shown after the list is rebuilt, by which point the star has
        // moved to the new current style.
        bCur.Click += (_, _) => Act(st => { ScriptCmds.DimStyleSetCurrent(ed, st); return L("Kiểu hiện hành: ", "Current style: ") + st.Name; });
        bNew.Click += (_, _) => New();
        bMod.Click += (_, _) => Modify();
        // DimStyleDelete returns error text or null. On error, Act first shows the raw text and
        // this handler then replaces it with the translated one. refill makes Act select the
        // current style, because the deleted one is no longer in the list.
        bDel.Click += (_, _) =>
        {
            string? err = null;
            Act(st => (err = ScriptCmds.DimStyleDelete(ed, st)) ?? L("Đã xóa kiểu ", "Deleted style ") + st.Name, refill: true);
            if (err != null) desc.Text = Lang.T(err);
        };
        list.DoubleTapped += (_, _) => Modify();
        list.SelectionChanged += (_, _) => { if (!filling) ShowStyle(); };

        var close = DlgUi.Btn(L("Đóng", "Close"), false, true);
        close.Name = "cancel";
        close.Width = 90;
        close.Click += (_, _) => Close();

        var main = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        main.Children.Add(left);
        main.Children.Add(mid);
        main.Children.Add(right);
        var buttons = DlgUi.Bar(close);
        buttons.Margin = new(0, 0, 14, 12);
        Content = new StackPanel { Children = { main, buttons } };

        // Opens with the current style selected, or the first entry if it is not found.
        Fill(ScriptCmds.CurrentDimStyle(Doc));
        Opened += (_, _) => { if (list.SelectedItem != null) list.ScrollIntoView(list.SelectedItem!); };
    }

    /// <summary>
    /// Null when nothing is selected, when the index is outside names, or when that name no longer
    /// exists in the document's style table.
    /// </summary>
    private DimensionStyle? Sel => list.SelectedIndex >= 0 && list.SelectedIndex < names.Count
        && Doc.DimensionStyles.TryGetValue(names[list.SelectedIndex], out var st) ? st : null;

    private void Fill(DimensionStyle? select)
    {
        var cur = ScriptCmds.CurrentDimStyle(Doc);
        var nm = new List<string>();
        var items = new List<ListBoxItem>();
        // The current style is matched by reference and marked with a star; the others get three
        // spaces so their names line up.
        foreach (var st in Doc.DimensionStyles.OrderBy(s => s.Name, System.StringComparer.CurrentCultureIgnoreCase))
        {
            nm.Add(st.Name);
            items.Add(new ListBoxItem
                { Content = ReferenceEquals(st, cur) ? "★ " + st.Name : "   " + st.Name, Padding = new(8, 3), MinHeight = 0 });
        }
        filling = true;
        try
        {
            names = nm;
            list.ItemsSource = items;
            // Selection falls back in order: the requested style by name, else the first entry,
            // else -1 for an empty table.
            int i = select != null ? nm.IndexOf(select.Name) : -1;
            list.SelectedIndex = i >= 0 ? i : nm.Count > 0 ? 0 : -1;
        }
        finally { filling = false; }
        // Runs after filling is cleared, so the preview and description show the final selection.
        ShowStyle();
    }

    private void ShowStyle()
    {
        var st = Sel;
        if (st == null) return;
        title.Text = L("Xem trước: ", "Preview of: ") + st.Name;
        // The render size equals the Image size; a failed render returns null and leaves the
        // preview empty.
        preview.Source = DimPreview.Render(Doc, st, 360, 260);
        var dims = ScriptCmds.DimsOf(Doc, st).Count;
        desc.Text = st.Name + (ReferenceEquals(st, ScriptCmds.CurrentDimStyle(Doc)) ? L(" (hiện hành)", " (current)") : "")
            + " — " + dims + L(" DIM dùng kiểu này", " dimensions use this style");
    }

    /// <summary>
    /// Runs f on the selected style and turns any exception into the message, so a failing command
    /// still reports something and still refreshes the list.
    /// </summary>
    private void Act(System.Func<DimensionStyle, string> f, bool refill = false)
    {
        var st = Sel;
        if (st == null) return;
        string msg;
        try { msg = f(st); }
        catch (System.Exception ex) { msg = ex.Message; }
        Done = msg;
        // Fill ends in ShowStyle, which rewrites desc, so the message must be set after Fill or it
        // would be lost.
        Fill(refill ? ScriptCmds.CurrentDimStyle(Doc) : st);
        desc.Text = msg;
    }

    /// <summary>Tạo kiểu mới — bản sao kiểu đang chọn, rồi vào Sửa.</summary>
    private void New()
    {
        var baseSt = Sel;
        // With nothing selected the prompt names Standard, and DimStyleNew receives a null base.
        var baseName = baseSt?.Name ?? "Standard";
        var name = DlgUi3.Ask(this, L("Kiểu kích thước mới", "Create New Dimension Style"),
            L("Tên kiểu mới (bắt đầu từ " + baseName + "):", "New Style Name (Start With: " + baseName + "):"), L("Bản sao ", "Copy of ") + baseName);
        // A null answer means the prompt was cancelled; nothing is created.
        if (name == null) return;
        var err = ScriptCmds.DimStyleNew(ed, baseSt, name);
        if (err != null) { desc.Text = Lang.T(err); return; }
        // Selecting the new style makes Sel return it, so Modify below opens on the copy.
        Fill(Doc.DimensionStyles[name]);
        Done = L("Đã tạo kiểu ", "Created style ") + name;
        Modify();
    }

    private void Modify()
    {
        var st = Sel;
        if (st == null) return;
        var dlg = new DimStyleModifyDialog(ed, st);
        // Only an accepted dialog updates Done and the list; Fill(st) keeps the edited style
        // selected, and desc is written after it for the same reason as in Act.
        if (Dlg.ShowModal(dlg, this) == true)
        {
            Done = dlg.Done;
            Fill(st);
            desc.Text = Done;
        }
    }

    // ---- kiểm thử ----
    public bool TestSelect(string name)
    {
        // Matches names ordinally, ignoring case. Setting SelectedIndex fires SelectionChanged,
        // which runs ShowStyle because filling is false.
        int i = names.FindIndex(n => n.Equals(name ?? "", System.StringComparison.OrdinalIgnoreCase));
        if (i < 0) return false;
        list.SelectedIndex = i;
        return true;
    }
    public string? TestSelected => Sel?.Name;
    public int TestCount => names.Count;
    /// <summary>
    /// True when the last preview render produced a bitmap.
    /// </summary>
    public bool TestHasPreview => preview.Source != null;
    public string? TestInfo => desc.Text;
}
