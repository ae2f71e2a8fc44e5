using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;

namespace Dalmerix.Studio;

// Hàng nút ở đáy khung 3D sống và menu chuột phải của nó: hướng nhìn, kiểu hiển thị, mức chi tiết, bóng đổ.
public sealed partial class MainWindow : Window
{
    ContextMenu MenuLive3D()
    {
        var m = new ContextMenu();
        m.Items.Add(Sub3("Hướng nhìn", ItemsDirs()));
        m.Items.Add(Sub3("Kiểu hiển thị", ItemsStyles()));
        m.Items.Add(Sub3("Mức chi tiết", ItemsDetail()));
        m.Items.Add(new Separator());
        foreach (var mi in Live3DMenuItems()) m.Items.Add(mi);
        return m;
    }

    void BuildPane3DBar()
    {
        pane3DBar.Children.Clear();
        Button Btn(string text) => new Button { Content = text, FontSize = 11, Padding = new Thickness(8, 1, 8, 1),
            Margin = new Thickness(0, 0, 4, 0), MinHeight = 22, Focusable = false };
        void Drop(string text, Func<List<object>> items)
        {
            var b = Btn(Lang.T(text) + " ▾");
            b.Click += (_, _) => { var m = new ContextMenu(); foreach (var x in items()) m.Items.Add(x); m.Open(b); };
            pane3DBar.Children.Add(b);
        }
        Drop("Hướng nhìn", ItemsDirs);
        Drop("Kiểu", ItemsStyles);
        Drop("Chi tiết", ItemsDetail);
        shadowBtn = Btn(ShadowLabel());
        shadowBtn.Click += (_, _) =>
        {
            Gfx3D.Shadows = !Gfx3D.Shadows;
            shadowBtn.Content = ShadowLabel();
            Pane3D.Invalidate();
            CmdBox.Focus();
        };
        pane3DBar.Children.Add(shadowBtn);
    }

    /// <summary>Kiểu hiển thị của khung 3D, nhớ cho lần mở sau.</summary>
    void SetLiveStyle(VisualStyle3D s)
    {
        Pane3D.VStyle = s;
        if (!Quiet3D) try { TorvoLia.UiMem.Set("live3d_vs", ((int)s).ToString()); } catch { }
        Pane3D.Invalidate();
    }
}
