/*
 * Shows the named layer states stored in the editor's document and lets the user save, restore or
 * delete them, with each action handed to LayerTools. Fill reloads the names from ed.Doc, selects
 * the first one and writes the count into the info line. Each action stores its result message in
 * Done and shows it below the list.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
namespace Dalmerix.Studio
{
/// <summary>Trạng thái lớp (LAYERSTATE) — lưu/trả/xóa, lưu vào bản vẽ.</summary>
public sealed class LayerStateDialog : AvaDialog
{
    /// <summary>
    /// A non-null string returned by LayerTools replaces the success text. Done stays null until
    /// some action has run.
    /// </summary>
    public string Done { get; private set; }
    private readonly CadEditor ed;
    private readonly ListBox list;
    private readonly TextBlock info;

    public LayerStateDialog(CadEditor e)
    {
        ed = e;
        Title = Lang.T("Trạng thái lớp (LAYERSTATE)");
        DlgUi.Resizable(this, 480, 380, 420, 300);
        list = new ListBox { MinHeight = 120 };
        info = new TextBlock { Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        var save = DlgUi.Btn("Lưu mới…");
        save.Click += delegate
        {
            string n = AvaUi.EditText("Lưu trạng thái lớp",
                "TrangThai" + (LayerTools.StateNames(ed.Doc).Count + 1), false);
            if (string.IsNullOrWhiteSpace(n)) return;
            string e1 = LayerTools.SaveState(ed, n.Trim(), "");
            Done = e1 ?? "Đã lưu trạng thái lớp " + n.Trim(); Fill(); info.Text = Lang.T(Done);
        };
        var rest = DlgUi.Btn("Trả lại");
        rest.Click += delegate
        {
            string n = list.SelectedItem as string; if (n == null) return;
            // Restoring leaves the set of names unchanged, so Fill is not called here, unlike save
            // and delete.
            string e1 = LayerTools.RestoreState(ed, n);
            Done = e1 ?? "Đã trả trạng thái lớp " + n; info.Text = Lang.T(Done);
        };
        var del = DlgUi.Btn("Xóa");
        del.Click += delegate
        {
            string n = list.SelectedItem as string; if (n == null) return;
            string e1 = LayerTools.DeleteState(ed, n);
            Done = e1 ?? "Đã xóa trạng thái " + n; Fill(); info.Text = Lang.T(Done);
        };
        var close = DlgUi.Btn("Đóng", accent: true);
        close.Click += delegate { Close(); };
        // A double-tap raises the restore button's Click event, so it runs the same handler as
        // pressing that button.
        list.DoubleTapped += delegate { rest.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
        DlgUi.Compact(list);
        var body = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(info, Dock.Bottom); body.Children.Add(info);
        body.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), Child = list });
        Content = DlgUi.Shell(body, DlgUi.BarLR(new Control[] { save, del }, new[] { rest, close }), false);
        Fill();
    }

    private void Fill()
    {
        var names = LayerTools.StateNames(ed.Doc);
        list.ItemsSource = names;
        // With no states, nothing is selected, so restore and delete return early.
        if (names.Count > 0) list.SelectedIndex = 0;
        info.Text = names.Count + Lang.T(" trạng thái lớp (lưu trong bản vẽ như AutoCAD — AutoCAD mở được bằng Layer States Manager).");
    }
}
}
