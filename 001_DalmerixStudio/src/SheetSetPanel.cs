using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>
/// Bảng Tập bản vẽ (thẻ thứ ba của bảng bên): các tờ của tập đang mở (SheetSet.Current); bấm đúp
/// một tờ để mở bản vẽ của nó tại Layout đó. Tự làm mới khi lệnh SHEETSET đổi tập.
/// </summary>
public sealed class SheetSetPanel : DockPanel
{
    readonly MainWindow w;
    readonly TextBlock info;
    readonly ListBox list;

    public SheetSetPanel(MainWindow owner)
    {
        w = owner;
        var open = DlgUi.Btn("Tập bản vẽ…", false, false); open.Name = "ss_cmd"; open.Margin = new Thickness(6, 0, 6, 6);
        open.Click += (_, _) => w.StartCmd("SHEETSET");
        (info, list) = BlockPalette.Build(this, "ss_list", open);
        list.DoubleTapped += (_, _) => { if (list.SelectedIndex >= 0) OpenSheet(list.SelectedIndex); };
        var prev = ScriptCmds.SheetSetChanged;
        ScriptCmds.SheetSetChanged = () => { prev?.Invoke(); Avalonia.Threading.Dispatcher.UIThread.Post(Refresh); };
    }

    public void Refresh()
    {
        var set = SheetSet.Current;
        if (set == null) { list.ItemsSource = null; info.Text = Lang.T("Chưa mở tập bản vẽ"); return; }
        info.Text = Lang.T("Tập ") + "\"" + set.Name + "\": " + set.Sheets.Count + Lang.T(" tờ — bấm đúp để mở");
        list.ItemsSource = set.Sheets.Select(sh => sh.Layout + "  —  " + Path.GetFileName(set.FullPath(sh))).ToList();
    }

    async void OpenSheet(int i)
    {
        var set = SheetSet.Current;
        if (set == null || i >= set.Sheets.Count) return;
        var sh = set.Sheets[i];
        if (!await w.OpenPath(set.FullPath(sh))) return;
        var lay = w.Doc == null ? null : LayoutOps.ByName(w.Doc, sh.Layout);
        if (lay != null) w.SetLayout(lay);
    }
}
