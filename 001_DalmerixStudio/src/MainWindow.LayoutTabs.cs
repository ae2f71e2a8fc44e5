using System;
using ACadSharp.Objects;
using Avalonia.Controls;

namespace Dalmerix.Studio;

// Thẻ Layout ở dưới khung vẽ: menu chuột phải, layout mới, đổi tên — qua lệnh LAYOUT.
public sealed partial class MainWindow : Window
{
    /// <summary>Menu chuột phải của thẻ layout l (null = thẻ Mô hình).</summary>
    ContextMenu LayoutTabMenu(Layout? l)
    {
        var m = new ContextMenu();
        void It(string text, Action a)
        {
            var i = new MenuItem { Header = Lang.T(text) };
            i.Click += (_, _) => { a(); CmdBox.Focus(); };
            m.Items.Add(i);
        }
        It("Layout mới", NewLayoutUi);
        if (l == null) return m;
        It("Chép layout", () => LayoutCmd("C", l.Name, ""));
        It("Đổi tên…", () => RenameLayoutUi(l, null));
        It("Xóa layout", () =>
        {
            if (AvaUi.Ask(Lang.T("Xóa Layout ") + l.Name + "?", "Lorlefen", false) == true) LayoutCmd("D", l.Name);
        });
        It("Thiết lập trang…", () => { SetLayout(l); StartCmd("PAGESETUP"); });
        return m;
    }

    /// <summary>Layout mới với tên kế tiếp (LAYOUT ▸ N).</summary>
    void NewLayoutUi() => LayoutCmd("N", "");

    /// <summary>Đổi tên layout l; name = null thì hỏi tên.</summary>
    void RenameLayoutUi(Layout l, string? name)
    {
        name ??= AvaUi.EditText(Lang.T("Đổi tên Layout"), l.Name, false);
        if (string.IsNullOrWhiteSpace(name) || Ed == null) return;
        AddHistory(LayoutOps.Rename(Ed, l, name) ?? Lang.T("Đã đổi tên thành ") + l.Name);
        RefreshLayoutTabs();
    }

    // Chạy lệnh LAYOUT với tuỳ chọn kw và các câu trả lời tiếp theo.
    void LayoutCmd(string kw, params string[] answers)
    {
        StartCmd("LAYOUT");
        Send(kw);
        foreach (var a in answers) Send(a);
    }
}
