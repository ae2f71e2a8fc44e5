using ACadSharp.Entities;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>
/// PURGE dialog: the unused named items of the drawing, grouped by kind and ticked for removal,
/// plus the zero-length objects and empty texts. Purge removes what is ticked in one undo step
/// and leaves the count in Purged.
/// </summary>
public sealed class PurgeDialog : AvaDialog
{
    public int Purged { get; private set; }

    public PurgeDialog(CadEditor ed)
    {
        Title = Lang.T("Dọn bản vẽ (PURGE)");
        // Both lists are read once, when the dialog is built; Purge works on that snapshot.
        var items = PurgeOps.Find(ed.Doc);
        var degen = PurgeOps.Degenerate(ed.Doc);
        var boxes = new List<Tuple<CheckBox, PurgeOps.Item>>();
        var list = new StackPanel();
        foreach (var g in items.GroupBy(i => i.Kind))
        {
            list.Children.Add(new TextBlock { Text = Lang.T(g.Key) + " (" + g.Count() + ")", FontWeight = FontWeight.SemiBold, Margin = new(0, 6, 0, 2) });
            foreach (var it in g.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
            {
                var cb = new CheckBox { Content = it.Name, IsChecked = true, Margin = new(12, 0, 0, 0) };
                boxes.Add(Tuple.Create(cb, it));
                list.Children.Add(cb);
            }
        }
        // With nothing degenerate, this box is unticked and disabled, so it cannot add an empty
        // purge.
        var zero = new CheckBox
        {
            Name = "degenerate", Content = Lang.T("Đối tượng dài 0 / chữ rỗng") + " (" + degen.Count + ")",
            IsChecked = degen.Count > 0, IsEnabled = degen.Count > 0, Margin = new(0, 8, 0, 0)
        };
        list.Children.Add(zero);
        if (items.Count == 0 && degen.Count == 0) list.Children.Add(DlgUi.Note("Không có gì để dọn"));

        var ok = DlgUi.Btn("Dọn", true, false); ok.Name = "ok";
        var cancel = DlgUi.Btn("Đóng", false, true); cancel.Name = "cancel";
        ok.Click += (_, _) =>
        {
            var pick = boxes.Where(b => b.Item1.IsChecked == true).Select(b => b.Item2).ToList();
            var ents = zero.IsChecked == true ? degen : new List<Entity>();
            // When nothing is ticked, PurgeOps is not called and Purged stays 0, yet the dialog
            // still closes with true.
            if (pick.Count + ents.Count > 0) Purged = PurgeOps.Purge(ed, pick, ents);
            DialogResult = true;
        };
        cancel.Click += (_, _) => Close();
        Content = DlgUi.Shell(list, DlgUi.Bar(ok, cancel));
        DlgUi.Resizable(this, 420, 520, 320, 260);
    }
}
