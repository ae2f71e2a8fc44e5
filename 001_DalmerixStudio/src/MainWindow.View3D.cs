using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>
/// Xem 3D ngay trong cửa sổ chính: khung 3D inline đặt trên canvas 2D. Các
/// thao tác xem 3D (ORBIT, DIR, STYLE, FITBOX) dùng chung cho lệnh và ribbon;
/// PLAN về mặt bằng 2D.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>Khung nhìn 3D inline (trên canvas 2D) hay không.</summary>
    public bool Is3D => main3D != null && main3D.IsVisible;

    internal View3DPane Main3DForTest => main3D;

    // ---- Mô hình 3D của bản vẽ hiện tại, dựng khi cần ------------------------
    /// <summary>Nối thao tác xem 3D vào lệnh script; lệnh thường bắt đầu khi
    /// đang xem 3D thì về 2D.</summary>
    private void InitView3D()
    {
        // Both the command line and the ribbon go through these hooks, so there is only one place
        // that handles 3D view logic.
        ScriptCmds.View3DHook = View3DOp;
        // Returns the camera direction only while 3D is showing; otherwise null.
        ScriptCmds.View3DState = () => Is3D ? new[] { main3D.Cam.Dx, main3D.Cam.Dy, main3D.Cam.Dz } : null;
        // Lệnh bình thường bắt đầu khi đang ở 3D → tự về 2D trừ khi là lệnh
        // giữ 3D (keep3D) hoặc lệnh UI.
        Ctl.Starting += c => { if (Is3D && c != null && !keep3D.Contains(c) && !c.StartsWith("UI:", System.StringComparison.Ordinal)) Exit3D(); };
    }

    private void Model3Changed()
    {
        model3Dirty = true;
        // This only marks the model stale; it is rebuilt on the next paint, so edits made in 2D
        // cost nothing here.
        if (Is3D) main3D.Invalidate(); // dựng lại khi nó VẼ — không dựng per-rev khi không xem 3D
    }

    private Model3D Model3Now()
    {
        if (Ed == null) return null;
        // Rebuilds when there is no model yet, when it is stale, or when a different editor is now
        // active.
        if (model3 == null || model3Dirty || !ReferenceEquals(model3Ed, Ed))
        {
            try { model3 = Model3D.Build(Doc); }
            catch (System.Exception ex) { model3 = new Model3D(); AddHistory("Không dựng được mô hình 3D: " + ex.Message); }
            model3Ed = Ed; model3Dirty = false;
        }
        return model3;
    }

    // ---- Một thao tác xem 3D duy nhất, dùng chung bởi lệnh chat VÀ ribbon --
    /// <summary>Thực hiện thao tác xem 3D — không phụ thuộc cách gọi. op: ORBIT,
    /// DIR, STYLE (a[0]=style), FITBOX (a = hướng + 6 hộp), PLAN (về 2D).</summary>
    private string View3DOp(string op, double[] a)
    {
        if (op == "PLAN") { Exit3D(); return null; }
        if (op == "STYLE")
        {
            var st = (VisualStyle3D)(int)a[0];
            // Choosing any style except Wire while in 2D enters 3D looking down (0,0,1) first;
            // Wire on its own stays in 2D.
            if (!Is3D && st != VisualStyle3D.Wire) { var e0 = Enter3DCheck() ?? Go3D(0, 0, 1); if (e0 != null) return e0; } // ribbon đổi kiểu cũng vào 3D
            if (main3D != null) { main3D.VStyle = st; main3D.Invalidate(); }
            return null;
        }
        string err = Enter3DCheck();
        if (err != null) return err;
        if (op == "ORBIT") { if (!Is3D) return Go3D(0, 0, 1); return null; }
        if (op == "DIR") return Go3D(a[0], a[1], a[2]);
        // The FITBOX array holds a direction in a[0..2] and a six-number box in a[3..8]; shorter
        // arrays fall through to the unknown-op message.
        if (op == "FITBOX" && a.Length >= 9)
        {
            EnsureMain3D();
            main3D.FitBox = new[] { a[3], a[4], a[5], a[6], a[7], a[8] };
            return Go3D(a[0], a[1], a[2]);
        }
        return "Thao tác xem 3D không rõ: " + op;
    }

    /// <summary>Điều kiện vào xem 3D — có lý do nếu không được (chung cho lệnh
    /// chat và ribbon).</summary>
    private string Enter3DCheck()
    {
        if (Ed == null) return "Chưa có bản vẽ";
        if (CurLayout != null) return "Xem 3D chỉ trong Mô hình — chuyển sang thẻ Mô hình trước";
        if (Ed.BlockEdit != null) return "Đang sửa block (BEDIT) — BCLOSE trước khi xem 3D";
        return null;
    }

    /// <summary>Tạo khung 3D inline nếu chưa có (cùng khung với View 2D, ngay sau View;
    /// chỉ hiện khi đang xem 3D).</summary>
    private void EnsureMain3D()
    {
        if (main3D != null) return;
        main3D = new View3DPane { Source = Model3Now, BottomInset = 0, Title = "3D", IsVisible = false };
        main3D.MenuAt += p => ShowMenu3D(p);
        // The pane is inserted right after View, so it is drawn above the 2D canvas but below
        // later children such as the test card.
        var host = (Panel)View.Parent!;
        host.Children.Insert(host.Children.IndexOf(View) + 1, main3D);
    }

    private string Go3D(double x, double y, double z, bool fit = true)
    {
        if (View.PanMode) EndPan(); // pan 2D hủy khi sang 3D
        EnsureMain3D();
        bool was = Is3D;
        // When entering from 2D the model is forced to rebuild, because edits made in 2D only
        // marked it dirty while 3D was hidden.
        if (!was) model3Dirty = true; // model3 có thể cũ từ lần 3D trước (không dựng khi đang 2D)
        main3D.IsVisible = true;
        main3D.SetDir(x, y, z, fit);
        var m = Model3Now();
        if (m != null && m.Empty) AddHistory("Bản vẽ không có đối tượng 3D (khối, mặt, lưới, đường có cao độ) — chỉ thấy mặt bằng nghiêng");
        if (!was) AddHistory("XEM 3D — chuột trái kéo = xoay, giữa = trượt, lăn = phóng, chuột phải = hướng nhìn; PLAN = về mặt bằng");
        return null;
    }

    /// <summary>Về mặt bằng 2D (PLAN). Idempotent.</summary>
    public void Exit3D()
    {
        if (!Is3D) return;
        main3D.IsVisible = false;
        // Dropping the model frees memory; the null editor reference makes Model3Now rebuild next
        // time.
        model3 = null; model3Ed = null; // giải phóng mô hình — dựng lại khi bật 3D lần sau
        View.InvalidateScene(); // vẽ lại cảnh 2D
        CmdBox.Focus();
    }

    // ---- menu chuột phải 3D --------------------------------------------------
    private void ShowMenu3D(Avalonia.Point p)
    {
        var menu = new ContextMenu();

        var view = new MenuItem { Header = Lang.T("Hướng nhìn") };
        var sideDirs = new[] { ("Trên","TREN"),("Dưới","DUOI"),("Trước","TRUOC"),("Sau","SAU"),
                               ("Trái","TRAI"),("Phải","PHAI"),(null,null),
                               ("Đẳng cự Tây Nam","SWISO"),("Đẳng cự Đông Nam","SEISO"),
                               ("Đẳng cự Đông Bắc","NEISO"),("Đẳng cự Tây Bắc","NWISO") };
        foreach (var (name, code) in sideDirs)
        {
            if (name == null) { view.Items.Add(new Separator()); continue; }
            string c = code;
            var it = new MenuItem { Header = Lang.T(name) };
            // The ISO entries are commands in their own right; the plain sides run VIEW3D and then
            // send the side code as its option.
            it.Click += (_, _) => { if (c.EndsWith("ISO", System.StringComparison.Ordinal)) StartCmd(c); else { StartCmd("VIEW3D"); Send(c); } };
            view.Items.Add(it);
        }
        menu.Items.Add(view);

        var style = new MenuItem { Header = Lang.T("Kiểu hiển thị") };
        foreach (var (name, st) in new[] { ("Khung dây", VisualStyle3D.Wire), ("Khuất", VisualStyle3D.Hidden), ("Tô bóng", VisualStyle3D.Shaded), ("Tô bóng có cạnh", VisualStyle3D.ShadedEdges) })
        {
            var st2 = st;
            var it = new MenuItem { Header = Lang.T(name), ToggleType = MenuItemToggleType.CheckBox, IsChecked = main3D.VStyle == st2 };
            it.Click += (_, _) => { main3D.VStyle = st2; main3D.Invalidate(); };
            style.Items.Add(it);
        }
        menu.Items.Add(style);

        menu.Items.Add(new Separator());
        var fit = new MenuItem { Header = Lang.T("Xem toàn bộ") };
        fit.Click += (_, _) => main3D.FitAll();
        menu.Items.Add(fit);
        var plan = new MenuItem { Header = Lang.T("Về mặt bằng (PLAN)") };
        plan.Click += (_, _) => { Exit3D(); AddHistory("Đã về mặt bằng"); };
        menu.Items.Add(plan);

        menu.Open(main3D);
    }
}
