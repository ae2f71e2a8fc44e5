/*
 * Lets the user view and edit the annotation scales carried by n selected CAD objects in a modal
 * Avalonia dialog. The constructor builds the layout and copies the scale keys of counts into the
 * working list cur. The add and delete buttons change cur, and Fill then re-sorts cur into shown
 * and the list rows. Result receives a copy of cur only when OK is clicked. The add button opens a
 * second modal that lists the document's scales not yet present, and the public test members drive
 * the same logic without clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Objects;
using Scl = ACadSharp.Objects.Scale;

namespace Dalmerix.Studio;

public sealed class ObjectScaleDialog : AvaDialog
{
    /// <summary>
    /// Null until OK is clicked; then a new list of the working scales in insertion order, not the
    /// sorted display order.
    /// </summary>
    public List<Scl>? Result { get; private set; }

    private readonly CadDocument doc;
    private readonly int n;
    private readonly List<Scl> cur;
    /// <summary>
    /// Each pair holds a scale and how many of the n selected objects carry it; added scales are
    /// appended with count n.
    /// </summary>
    private List<KeyValuePair<Scl, int>> counts;
    private readonly ListBox list = new() { Name = "list",
        SelectionMode = SelectionMode.Multiple,
        MinHeight = 220 };
    /// <summary>
    /// Scales in the order the list box shows them, so index i of the list selection refers to
    /// shown[i]; rebuilt by every Fill.
    /// </summary>
    private List<Scl> shown = [];
    private const string NeedOne = "Đối tượng phải còn ít nhất một tỉ lệ chú thích";

    public ObjectScaleDialog(CadDocument doc,
        List<KeyValuePair<Scl, int>> counts, int n)
    {
        this.doc = doc;
        this.n = n;
        // A null counts becomes an empty list, so the dialog opens with no rows and an empty cur.
        this.counts = counts ?? [];
        Title = Lang.T("Tỉ lệ đối tượng chú thích");
        Width = 420; Height = 440; MinWidth = 340; MinHeight = 320;
        DlgUi.Compact(list);

        // Local working copy (Result is taken only on OK)
        cur = this.counts.Select(kv => kv.Key).ToList();

        var root = new DockPanel { Margin = new Thickness(10) };
        var head = new TextBlock
        {
            Name = "head",
            Text = Lang.T("Tỉ lệ chú thích của " + n + " đối tượng đã chọn:"),
            Margin = new Thickness(0, 0, 0, 6),
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        var ok = DlgUi.Btn("Đồng ý", true);
        ok.Name = "ok"; var cancel = DlgUi.Btn("Thôi", false, true);
        cancel.Name = "cancel";
        var bar = DlgUi.Bar([ok, cancel]);
        bar.Margin = new Thickness(0, 10, 0, 0);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        var add = DlgUi.Btn("Thêm…");
        add.Name = "add";
        var del = DlgUi.Btn("Xóa");
        del.Name = "delete";
        add.MinWidth = del.MinWidth = 96;
        add.Margin = new Thickness(0, 0, 0, 6);
        del.Margin = new Thickness(0);
        var side = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        side.Children.Add(add);
        side.Children.Add(del);
        DockPanel.SetDock(side, Dock.Right);
        root.Children.Add(side);
        root.Children.Add(new Border
        {
            Child = list,
            BorderBrush = DlgUi.Frame,
            BorderThickness = new Thickness(1)
        });
        Content = root;

        // Fills shown and the rows once; every later change to cur goes through Fill again so
        // selection indices keep matching shown.
        Fill();
        add.Click += (_, _) => {
            var pick = PickScales(Rest());
            if (pick != null) AddPicked(pick);
        };
        del.Click += (_, _) => {
            var err = Remove(SelScales());
            if (err != null) Dlg.Msg(Lang.T(err), Title, this);
        };
        ok.Click += (_, _) => {
            // Copies cur, so the caller's list is separate from the working list; closing with
            // cancel leaves Result null.
            Result = [.. cur];
            DialogResult = true;
        };
        cancel.Click += (_, _) => Close();
    }

    private string RowText(Scl s)
    {
        // Matches by reference, not by name; with no entry FirstOrDefault gives a default pair
        // whose Key is null, which the check below treats as no count.
        var c = counts.FirstOrDefault(x => ReferenceEquals(x.Key, s));
        // Only scales that some but not all objects carry get a suffix: with n = 5 and a count of
        // 2, a scale named 1:50 shows as "1:50   (2 / 5 " plus the translated word for objects and
        // ")".
        return s.Name + (c.Key != null && c.Value < n
            ? "   (" + c.Value + " / " + n + " " + Lang.T("đối tượng") + ")"
            : "");
    }
    private void Fill()
    {
        // Sorted ascending by Annot.K rather than by name, and the rows are built from this same
        // sequence so positions line up.
        shown = [.. cur.OrderBy(Annot.K)];
        list.ItemsSource = shown.Select(RowText).ToList();
    }
    // Current selection as Scale objects
    private List<Scl> SelScales()
    {
        var r = new List<Scl>();
        // Walks by index because the list items are strings; each selected position maps back to
        // its scale in shown.
        for (int i = 0; i < shown.Count; i++)
            if (list.Selection.IsSelected(i)) r.Add(shown[i]);
        return r;
    }
    // Document scales not in this object's list, positive and not the same
    // visible value (the label tolerance), ascending
    private List<Scl> Rest() =>
        [.. doc.Scales.Where(x => Annot.K(x) > 0
            && !cur.Any(c => AnnoTag.Same(Annot.K(c), Annot.K(x))))
            .OrderBy(Annot.K)];
    // Add the picked ones, their count set to the number of selected objects
    private void AddPicked(List<Scl> pick)
    {
        // Skips scales already in cur, so a scale is never listed twice.
        foreach (var p in pick) if (!cur.Contains(p)) cur.Add(p);
        // The new entries carry count n, so RowText shows them without a suffix.
        counts = [.. counts, .. pick.Select(p => new KeyValuePair<Scl, int>(p, n))];
        Fill();
    }
    // Remove selected rows; refused when that would empty the list.
    // Null on success, otherwise the message
    private string? Remove(List<Scl> sel)
    {
        // An empty selection is not an error: nothing changes and no message is shown.
        if (sel.Count == 0) return null;
        // Selecting every row would leave the objects with no scale, so the whole removal is
        // refused, not just trimmed.
        if (sel.Count >= cur.Count) return NeedOne;
        foreach (var s in sel) cur.Remove(s);
        Fill();
        return null;
    }
    // Sub-dialog listing the scales not in this object; null when nothing
    // chosen or none were shown
    private List<Scl>? PickScales(List<Scl> rest)
    {
        var lb = new ListBox { Name = "list",
            SelectionMode = SelectionMode.Multiple };
        DlgUi.Compact(lb);
        lb.ItemsSource = rest.Select(s => s.Name).ToList();
        var ok = DlgUi.Btn("Đồng ý", true);
        ok.Name = "ok"; var cancel = DlgUi.Btn("Thôi", false, true);
        cancel.Name = "cancel";
        var bar = DlgUi.Bar([ok, cancel]);
        bar.Margin = new Thickness(0, 10, 0, 0);
        var root = new DockPanel { Margin = new Thickness(10) };
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        if (rest.Count == 0)
        {
            var info = new TextBlock
            {
                Name = "info",
                Text = Lang.T("Bản vẽ không còn tỉ lệ chú thích nào khác để thêm."),
                Foreground = DlgUi.Dim,
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap
            };
            DockPanel.SetDock(info, Dock.Top);
            root.Children.Add(info);
        }
        root.Children.Add(new Border
        {
            Child = lb,
            BorderBrush = DlgUi.Frame,
            BorderThickness = new Thickness(1)
        });
        var dlg = new AvaDialog
        {
            Title = Lang.T("Thêm tỉ lệ cho đối tượng"),
            Width = 300, Height = 420, MinWidth = 240, MinHeight = 260,
            Content = root
        };
        List<Scl>? picked = null;
        // Reads selection indices against rest, whose order matches the name rows given to lb.
        System.Func<List<Scl>> chosen = () => {
            var r = new List<Scl>();
            for (int i = 0; i < rest.Count; i++)
                if (lb.Selection.IsSelected(i)) r.Add(rest[i]);
            return r;
        };
        ok.Click += (_, _) => {
            picked = chosen(); dlg.DialogResult = true;
        };
        cancel.Click += (_, _) => dlg.Close();
        lb.DoubleTapped += (_, _) => {
            // A double tap with no selected row does nothing; otherwise it accepts the same way as
            // OK.
            if (lb.SelectedIndex >= 0) { picked = chosen(); dlg.DialogResult = true; }
        };
        // Cancel, closing the window, or OK with no row selected all give null, so the caller adds
        // nothing.
        return Dlg.ShowModal(dlg, this) == true && picked is { Count: > 0 } ? picked : null;
    }
    //  Test hooks: the button handlers' logic, driven headless
    public int TestCount => shown.Count;
    public List<string> TestNames =>
        [.. shown.Select(s => s.Name)];
    public string? TestRow(int i) =>
        i < 0 || i >= shown.Count ? null : RowText(shown[i]);
    public int TestSelect(params string[] names)
    {
        // Clears the earlier selection first; names match case-insensitively, a null array selects
        // nothing, and the return is the number of rows selected.
        list.UnselectAll();
        int c = 0;
        for (int i = 0; i < shown.Count; i++)
            if (names != null &&
                names.Any(x => string.Equals(x, shown[i].Name,
                    StringComparison.OrdinalIgnoreCase)))
            {
                list.Selection.Select(i);
                c++;
            }
        return c;
    }
    public List<string> TestSelected =>
        [.. SelScales().Select(s => s.Name)];
    public List<string> TestRest =>
        [.. Rest().Select(s => s.Name)];
    public int TestAdd(params string[] names)
    {
        // Chooses by name only from Rest, so names already present or absent from the document are
        // ignored; it then follows the add button's path without the sub-dialog.
        var pick = Rest().Where(s => names != null &&
            names.Any(x => string.Equals(x, s.Name,
                StringComparison.OrdinalIgnoreCase))).ToList();
        if (pick.Count > 0) AddPicked(pick);
        return pick.Count;
    }
    public string? TestDelete() => Remove(SelScales());
}
