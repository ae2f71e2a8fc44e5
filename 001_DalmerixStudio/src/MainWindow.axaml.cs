using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using Avalonia.Threading;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    // === KHUNG 3D SỐNG (WYSIWYG) ===
    // Vùng 3D bày ngang bên phải: dựng khối từ các phần tử 2D đang dùng (KtLive3D), đổi là
    // nhìn thấy ngay trong lúc vẽ, bấm chọn trong 3D = chọn trên mặt bằng.

    /// <summary>Bọc mặt bằng trong lưới 3 cột, phía phải là khung 3D sống — sẵn, ẩn tới khi bật.
    /// Trả lưới bọc mới.</summary>
    public Control WrapLive3D(Control plan)
    {
        Pane3D ??= new View3DPane();
        // Columns 1 and 2 start at zero width, so only the plan shows until ShowLive3D widens the
        // splitter and 3D columns.
        viewSplit = new Grid { ColumnDefinitions = new ColumnDefinitions("*,0,0") };   // 0,0 = ẩn
        Grid.SetColumn(plan, 0);
        viewSplit.Children.Add(plan);
        split3D = new GridSplitter { Width = 5, Background = Split3DBg,
            ResizeDirection = GridResizeDirection.Columns, ResizeBehavior = GridResizeBehavior.PreviousAndNext, IsVisible = false };
        Grid.SetColumn(split3D, 1); viewSplit.Children.Add(split3D);
        // Cột phải: khung 3D + hàng nút nằm ở đáy khung — TÁCH RIÊNG khỏi StatusBar.
        pane3DBar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 2) };
        var bar3D = new Border { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom, Background = Bar3DBg,
            BorderBrush = Split3DBg, BorderThickness = new Thickness(0, 1, 0, 0), Child = pane3DBar };
        pane3DHost = new Grid { IsVisible = false };
        pane3DHost.Children.Add(Pane3D);
        pane3DHost.Children.Add(bar3D);
        Grid.SetColumn(pane3DHost, 2); viewSplit.Children.Add(pane3DHost);
        return viewSplit;
    }

    // === PHÍM 3D ===
    /// <summary>Phím đi bộ tới khung 3D khi trỏ đang ở trên nó — nhưng KHÔNG cướp việc đang
    /// nhập lệnh (ô có chữ). Đang đi bộ thì phím đi bộ được xử lý trước hết.</summary>
    public bool Live3DKey(KeyEventArgs e)
    {
        if (Pane3D == null) return false;
        bool hasC = CtrlOrCmd(e.KeyModifiers);
        bool shiftIn = (e.KeyModifiers & KeyModifiers.Shift) != 0;
        bool cmdEmpty = (CmdBox.Text ?? "").Length == 0;
        // While walking, walk keys win over everything else, but only when the command box is
        // empty and Ctrl/Cmd is not held, so typed commands and shortcuts still work.
        if (Walking && cmdEmpty && !hasC && WalkKeyDown(e.Key)) { e.Handled = true; return true; }
        // Phối cảnh + trỏ trong khung → phím đi bộ vào thẳng khung 3D
        if (Live3DOn && Pane3D.IsPointerOver && Pane3D.Perspective && !hasC && cmdEmpty && Pane3D.WalkKey(e.Key, shiftIn))
        { e.Handled = true; return true; }
        return false;
    }

    // === LỆNH 3D ===
    public bool RunLive3DCmd(string id)
    {
        // Command ids are compared trimmed and upper-cased; a null id matches nothing and returns
        // false.
        switch ((id ?? "").Trim().ToUpperInvariant())
        {
            case "LIVE3D":       ShowLive3D(!Live3DOn); return true;
            case "THEP3D":       Rebar3DToggle(); return true;
            case "SECTIONBOX":   SectionBoxToggle(); return true;
            case "PROJECTBROWSER": return RunPanelCmd("PROJECTBROWSER");
            default:
                return false;
        }
    }

    /// <summary>Tên lệnh gõ → id UI</summary>
    private static string? Live3DAlias(string t) => (t ?? "").Trim().ToUpperInvariant() switch
    {
        "LIVE3D" or "3DS" => "UI:LIVE3D",
        "THEP3D" => "UI:THEP3D",
        "SECTIONBOX" or "BX" => "UI:SECTIONBOX",
        "PB" or "PROJECTBROWSER" => "UI:PROJECTBROWSER",
        _ => null,
    };

    public List<MenuItem> Live3DMenuItems()
    {
        // The header is passed raw because it is already translated and carries the typed alias
        // after the label.
        miLive3D  = Mi3(Lang.T("Khung 3D sống") + "    3DS", () => ShowLive3D(!Live3DOn), Live3DOn, true, true);
        miBox3D   = Mi3(Lang.T("Hộp cắt 3D") + "    BX", SectionBoxToggle, Live3DOn && Pane3D != null && Pane3D.BoxOn, true, true);
        miRebar3D = Mi3(Lang.T("Cốt thép 3D") + "    THEP3D", Rebar3DToggle, KtLive3D.Rebar, true, true);
        ToolTip.SetTip(miLive3D, Lang.T("Chia khung mặt bằng | 3D như Revit: 3D dựng từ mặt bằng Dalmerix theo tầng (tường, cửa, cột, sàn, mái, thang) tự cập nhật khi sửa; bấm chọn trong 3D = chọn trên mặt bằng; khối điều hướng, hộp cắt, theo tầng"));
        return new() { miLive3D, miBox3D, miRebar3D };
    }

    private void SyncLive3DMenu()
    {
        if (miLive3D != null) miLive3D.IsChecked = Live3DOn;
        if (miBox3D != null) miBox3D.IsChecked = Live3DOn && Pane3D != null && Pane3D.BoxOn;
        if (miRebar3D != null) miRebar3D.IsChecked = KtLive3D.Rebar;
    }

    private MenuItem Mi3(string header, System.Action? a, bool? check = null, bool enabled = true, bool raw = false)
    {
        var m = new MenuItem { Header = raw ? header : Lang.T(header), IsEnabled = enabled };
        if (check != null) { m.ToggleType = MenuItemToggleType.CheckBox; m.IsChecked = check.Value; }
        // Every menu action hands focus back to the command box so typing continues there.
        if (a != null) m.Click += (_, __) => { a(); CmdBox.Focus(); };
        return m;
    }

    private MenuItem Sub3(string header, List<object> items)
    {
        var m = new MenuItem { Header = Lang.T(header) };
        foreach (var i in items) m.Items.Add(i);
        return m;
    }

    private void ShowMenu3D(ContextMenu? m)
    {
        if (m == null || m.Items.Count == 0 || Pane3D == null) return;
        m.Open(Pane3D);
    }

    public void InitLive3D()
    {
        Pane3D ??= new View3DPane();
        Pane3D.Source = () => LiveNow()?.Model;
        Pane3D.Selected = o => o is Entity en && Ed != null && Ed.Selection.Contains(en);
        // Hướng mặt trời: cùng KtSun.Dir với bóng đổ 2D
        Pane3D.SunDirHook = () => Doc == null ? null : KtSun.Dir(Doc, out _, out _);
        // Bật/tắt đèn: cùng khóa nhớ với lệnh đèn 2D
        Pane3D.LampsHook = () => TorvoLia.UiMem.Get("render_den") != "0";
        Pane3D.GridHook = Grid3D;
        Pane3D.InputPlaneHook = Plane3D;
        Pane3D.SnapNearHook = () => Ctl != null && (Ctl.OsMode & 512) != 0;
        // Ẩn/cách ly phần tử trên 2D thì 3D cũng ẩn theo
        Pane3D.Shown = o =>
        {
            var s = Ed?.ModelCs.Scene;
            if (s == null) return true;
            // An object whose ObjMode flag is 1 is always hidden, before the discipline, ONLY and
            // HIDDEN filters are checked.
            if (s.ObjMode != null && o != null && s.ObjMode.TryGetValue(o, out byte mk) && mk == 1) return false;
            // Lọc bộ môn: phần tử lớp sai bộ môn thì ẩn đồng bộ trong 3D
            if (Ed.Discipline != 0 && o is Entity enl && Ed.ModelCs.ViewLayer != null
                && Ed.ModelCs.ViewLayer(enl.Layer?.Name ?? "") != 0) return false;
            // When an ONLY set exists it decides alone and the HIDDEN set is ignored; a null
            // object is then not shown.
            if (s.ObjOnly != null) return o != null && s.ObjOnly.Contains(o);
            return s.ObjHidden == null || o == null || !s.ObjHidden.Contains(o);
        };
        // Khóa hiển thị = ObjModeVer + bộ môn + lọc lớp + tập ONLY/HIDDEN
        Pane3D.ShownKey = () =>
        {
            var s = Ed?.ModelCs.Scene;
            if (s == null) return 0L;
            // The key changes whenever the visibility state changes. Each term has its own prime
            // multiplier so the terms do not cancel each other. Identity hashes get +1 so a hash
            // of 0 still shifts the key, and the Count terms catch a set that is edited in place.
            long k = s.ObjModeVer * 7919L;
            k += Ed.Discipline * 104729L +
                (Ed.Discipline != 0 && Ed.ModelCs.ViewLayer != null
                    ? 15485863L * (System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Ed.ModelCs.ViewLayer) + 1L) : 0L);
            if (s.ObjOnly != null)
                k += 1000003L * (System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(s.ObjOnly) + 1L) + 7L * s.ObjOnly.Count + 1L;
            if (s.ObjHidden != null)
                k += 31L * (System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(s.ObjHidden) + 1L) + 13L * s.ObjHidden.Count + 2L;
            return k;
        };
        // Bấm trong khung sống = chọn trên mặt bằng 2D
        Pane3D.Picked += Live3DPicked;
        // Double-click trong 3D = chọn và phóng tới phần tử
        Pane3D.DoublePicked += o => { Live3DPicked(o, false); if (o is Entity en3) ZoomToEntity(en3); };
        Pane3D.MenuAt += (Avalonia.Point p) => ShowMenu3D(MenuLive3D());
        ScriptCmds.Gfx3DHook = Gfx3DFromCmd;
        ScriptCmds.FamilyEditorHook = (d, n) =>
        {
            if (!Dlg.HasUi) return null;
            var win = new FamilyEditor(d, n);
            return Dlg.ShowModal(win, this) == true ? win.Result : null;
        };
        ScriptCmds.Persp3DHook = (mode, fov) =>
        {
            if (!Live3DOn) ShowLive3D(true);
            // A negative mode toggles the projection; otherwise 1 means perspective and any other
            // value means parallel. A fov of 0 or less keeps the current angle.
            bool persp = mode < 0 ? !Pane3D.Perspective : mode == 1;
            Pane3D.Perspective = persp; if (fov > 0) Pane3D.FovDeg = fov;
            return persp ? Lang.T("Khung 3D: phối cảnh, góc nhìn ") + Pane3D.FovDeg.ToString("0") +
                Lang.T("° — kéo chuột phải = quay đầu nhìn quanh, phím mũi tên / PageUp / PageDown = đi bộ, lăn = tiến / lùi")
                : Lang.T("Khung 3D: chiếu song song");
        };
        ScriptCmds.Camera3DHook = (eye, tgt) =>
        {
            if (!Live3DOn) ShowLive3D(true);
            Pane3D.LookFrom(eye[0], eye[1], eye[2], tgt[0], tgt[1], tgt[2]);
            return Lang.T("Khung 3D: đã đặt camera phối cảnh");
        };
        InitWalk();
        // Góc 3D có tên
        ScriptCmds.View3DGetHook = () => Live3DOn ? Pane3D.CurrentView() : null;
        ScriptCmds.View3DSetHook = (View3DState v) =>
        {
            if (!Live3DOn) ShowLive3D(true);
            Pane3D.Title = string.IsNullOrWhiteSpace(v.Name) ? "3D" : v.Name;
            Pane3D.ApplyView(v);
            return Lang.T("Khung 3D: góc nhìn ") + v.Name + (v.Persp ? Lang.T(" (phối cảnh)") : Lang.T(" (song song)"));
        };
        ScriptCmds.IfcOpenHook = () =>
        {
            if (!Dlg.HasUi) return null;
            var dlg = new FilePick { Filter =
                Lang.T("Mô hình IFC / 3D (*.ifc;*.obj;*.fbx;*.glb;*.gltf;*.dae;*.skp)|*.ifc;*.obj;*.fbx;*.glb;*.gltf;*.dae;*.skp|Mô hình IFC (*.ifc)|*.ifc|Mô hình 3D (*.obj;*.fbx;*.glb;*.gltf;*.dae;*.skp)|*.obj;*.fbx;*.glb;*.gltf;*.dae;*.skp"),
                Title = Lang.T("Liên kết IFC / mô hình 3D") };
            return Dlg.PickOpen(dlg, this) ? dlg.FileName : null;
        };
        // The dirty flag is set first, so showing the pane or calling LiveNow rebuilds the model
        // instead of reusing the cached one.
        ScriptCmds.Live3DRefreshHook = () => UiDo(() => { liveDirty = true; if (!Live3DOn) ShowLive3D(true); else { LiveNow(); Pane3D.Invalidate(); } });
        ScriptCmds.Dn3DRefreshHook = ScriptCmds.Live3DRefreshHook;
        ScriptCmds.DocPathHook = () => !string.IsNullOrEmpty(DocPath) ? DocPath : null;
        ScriptCmds.TeamReloadHook = (string p) => UiDo(() => ReloadFromFile(p));
        ScriptCmds.TeamOpenHook = (string p) => UiDo(() => OpenPath(p, true));
        ScriptCmds.DwgLinkOpenHook = () =>
        {
            if (!Dlg.HasUi) return null;
            var dlg = new FilePick { Filter = Lang.T("Bản vẽ (*.dwg)|*.dwg"), Title = Lang.T("Liên kết mô hình Lorlefen") };
            return Dlg.PickOpen(dlg, this) ? dlg.FileName : null;
        };
        // Tệp xuất 3D — buộc mang đúng đuôi theo loại đã chọn
        ScriptCmds.Export3DPathHook = def =>
        { if (!Dlg.HasUi) return def; string ext = (Path.GetExtension(def) ?? "").ToLowerInvariant();
            var win = new FilePick { Filter = Lang.T(
            "Collada — SketchUp, Lumion, 3ds Max (*.dae)|*.dae|" +
            "OBJ — Lumion, Twinmotion, Blender (*.obj)|*.obj|" +
            "glTF — Twinmotion, 3D Viewer, web (*.glb)|*.glb|" +
            "FBX — 3ds Max, Blender, Unity, Unreal (*.fbx)|*.fbx|" +
            "SketchUp (*.skp — cần SketchUp trên máy)|*.skp"),
                FilterIndex = ext == ".obj" ? 2 : ext == ".glb" ? 3 : ext == ".fbx" ? 4 : ext == ".skp" ? 5 : 1,
                FileName = Path.GetFileName(def), AddExtension = true };
            // GetDirectoryName can throw on a malformed path; the dialog then just opens without a
            // start folder.
            try { win.InitialDirectory = Path.GetDirectoryName(def); } catch { }
            if (!Dlg.PickSave(win, this)) return null;
            string outp = win.FileName;
            // FilterIndex is 1-based in the order of the filter list: 2 = .obj, 3 = .glb, 4 =
            // .fbx, 5 = .skp, anything else = .dae. The chosen type wins over whatever extension
            // was typed.
            string need = win.FilterIndex == 2 ? ".obj" : win.FilterIndex == 3 ? ".glb" : win.FilterIndex == 4 ? ".fbx" : win.FilterIndex == 5 ? ".skp" : ".dae";
            if (!string.Equals(Path.GetExtension(outp), need, StringComparison.OrdinalIgnoreCase))
                outp = Path.ChangeExtension(outp, need);
            return outp; };
        // Hộp chọn tệp chung cho lệnh mở/lưu dữ liệu
        ScriptCmds.FilePickHook = (def, filter, save) =>
        { if (!Dlg.HasUi) return save ? def : null;
            if (save)
            {
                var win = new FilePick { Filter = Lang.T(filter), FileName = Path.GetFileName(def), AddExtension = true };
                try { win.InitialDirectory = Path.GetDirectoryName(def); } catch { }
                if (!Dlg.PickSave(win, this)) return null;
                // Bộ lọc có SAP2000 (*.s2k) thì mang đuôi theo loại đã chọn
                string wantExt = win.FilterIndex == 2 ? ".s2k" : ".e2k";
                return filter.Contains("*.s2k") && !win.FileName.EndsWith(wantExt, StringComparison.OrdinalIgnoreCase)
                    ? Path.ChangeExtension(win.FileName, wantExt) : win.FileName;
            }
            // Open dialogs always get an extra "all files" entry after the given filter.
            var dlg = new FilePick { Filter = Lang.T(filter) + "|" + Lang.T("Mọi tệp") + " (*.*)|*.*" };
            // The default may already be a folder; in that case it is used directly as the start
            // folder.
            try { dlg.InitialDirectory = Directory.Exists(def) ? def : Path.GetDirectoryName(def); } catch { }
            return Dlg.PickOpen(dlg, this) ? dlg.FileName : null; };
        ScriptCmds.IfcPathHook = def =>
        { if (!Dlg.HasUi) return def;
            var win = new FilePick { Filter = Lang.T("IFC 2x3 (*.ifc)|*.ifc"), FileName = Path.GetFileName(def) };
            try { win.InitialDirectory = Path.GetDirectoryName(def); } catch { }
            return Dlg.PickSave(win, this) ? win.FileName : null; };
        // The stored visual style is applied only when it is within 0..5, the accepted range of
        // the enum cast. Any read or parse error keeps the defaults.
        if (!Quiet3D) { try { Gfx3D.Load(TorvoLia.UiMem.Get("gfx3d")); if (int.TryParse(TorvoLia.UiMem.Get("live3d_vs"), out int vs) && vs is >= 0 and <= 5) Pane3D.VStyle = (VisualStyle3D)vs; } catch { } }
        Pane3D.Grips = LiveGrips;
        // Nhập điểm ngay trong khung 3D khi lệnh đang chờ điểm 3D
        Pane3D.InputActive = () => Ed != null && live != null && Ctl.Wants3D;
        // Mặt phẳng nhập = cao độ tầng đang làm việc
        Pane3D.InputPlaneZ = () => WorkLevel3D()?.Z0 ?? 0;
        Pane3D.InputHover = (x, y, z, it) => Input3D(x, y, z, it, false);
        Pane3D.InputClick = (x, y, z, it) => Input3D(x, y, z, it, true);
        Pane3D.Note += s => { AddHistory(s); RefreshProps(); };
        // Kéo di chuyển trong 3D: chỉ phần tử đang chọn của bản vẽ hiện hành, khi không có lệnh
        Pane3D.Movable = o => o is Entity en && Ed != null && Ctl.IsIdle && Ed.Selection.Contains(en) && en.Document == Doc;
        // Một khối gắn trên phần tử chủ thì chỉ trượt dọc theo hướng xoay của nó
        Pane3D.MoveConstrain = (dx, dy) =>
        {
            // The constraint applies only to a single selected Insert that has a host; anything
            // else moves freely.
            if (Ed == null || Ed.Selection.Count != 1 || Enumerable.First(Ed.Selection) is not Insert hin
                || KtTempDims.HostSource(Doc, hin) == null) return null;
            double rot = hin.Rotation;
            // This keeps only the drag component along the insert's rotation (in radians). For
            // example, rot = 0 with a drag of (3, 4) gives along = 3 and a result of (3, 0).
            // Returning null leaves the drag unconstrained.
            double along = dx * Math.Cos(rot) + dy * Math.Sin(rot);
            return new[] { along * Math.Cos(rot), along * Math.Sin(rot) };
        };
        Pane3D.MoveDropped += (dx, dy, copy) => { AddHistory(Move3D(dx, dy, copy)); RefreshProps(); Pane3D.Invalidate(); };
        if (!Quiet3D) try { KtLive3D.Rebar = TorvoLia.UiMem.Get("live3d_thep") == "1";
            // A saved hidden-category list takes precedence, and only names found in KtLive3D.Cats
            // are accepted. The older furniture flag is read only when no list was saved.
            if (TorvoLia.UiMem.Get("live3d_hide") is string hid) { foreach (string c4 in hid.Split(',')) if (Array.IndexOf(KtLive3D.Cats, c4) >= 0) KtLive3D.Hidden.Add(c4); }
            else if (TorvoLia.UiMem.Get("live3d_furn") == "0") KtLive3D.FurnOn = false; } catch { }
        // The 250 ms timer debounces edits. LiveChanged restarts it on every change, so a burst of
        // edits rebuilds the model once, 250 ms after the last one.
        liveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };   // gom các thay đổi liên tiếp
        liveTimer.Tick += (_, __) => { liveTimer.Stop(); if (Live3DOn) { LiveNow(); Pane3D.Invalidate(); } };
        Ctl.SelectionChanged += () => UiDo(() => { if (Live3DOn) Pane3D.Invalidate(); });
        Ctl.StateChanged += () => UiDo(() => { if (Live3DOn) Pane3D.CheckShown(); });
        var prevAlias = EditController.UiAliasHook;
        // The previous alias hook is kept and called for names this window does not know, so other
        // handlers in the chain keep working.
        EditController.UiAliasHook = t => Live3DAlias(t) is string ui ? ui : prevAlias?.Invoke(t);
        BuildPane3DBar();   // hàng nút trên khung 3D
        if (Ed != null) Live3DSessionChanged();
    }

    /// <summary>Phiên đổi: bắt thay đổi của bản vẽ mới (một lần mỗi phiên), vẽ lại nếu đang bật</summary>
    public void Live3DSessionChanged()
    {
        if (Pane3D == null) return;
        WalkStop(null);    // đổi bản vẽ = dừng đi bộ
        CadEditor? e0 = Ed;
        // Each editor is hooked only once. liveHooked remembers editors already subscribed, so
        // reopening a drawing does not add duplicate Changed handlers.
        if (e0 != null && !liveHooked.TryGetValue(e0, out _))
        {
            liveHooked.Add(e0, new object());
            // The Ed == e0 check drops change events from a drawing that is no longer the active
            // one.
            e0.Changed += () => UiDo(() => { if (Ed == e0) LiveChanged(); });
        }
        if (Live3DOn) Pane3D.Invalidate();
    }

    public void LiveChanged()
    {
        liveDirty = true;
        // Stop then Start resets the countdown. When the pane is off, only the dirty flag is set,
        // and the rebuild waits for the next LiveNow.
        if (liveTimer != null && Live3DOn) { liveTimer.Stop(); liveTimer.Start(); }
    }

    public KtLive3D? LiveNow()
    {
        if (Ed == null) return null;
        if (live == null || liveDirty || liveEd != Ed)
        {
            // This must be computed before liveEd is overwritten below, or a drawing switch could
            // never be detected.
            bool switched = liveEd != null && liveEd != Ed;
            try { live = KtLive3D.Build(Doc); }
            catch (Exception ex) { live = new KtLive3D(); AddHistory(Lang.T("Không dựng được mô hình 3D: ") + ex.Message); }
            liveEd = Ed; liveDirty = false;
            // Chuyển sang bản vẽ khác → khớp khung nhìn với mô hình mới
            if (switched && Live3DOn)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Pane3D.FitAll());
        }
        return live;
    }

    /// <summary>Bật/tắt khung 3D sống bên phải mặt bằng.</summary>
    public void ShowLive3D(bool on)
    {
        // Asking for the state that is already on is a no-op; this also keeps the saved ratio from
        // being overwritten on a repeated hide.
        if (pane3DHost == null || viewSplit == null || on == Live3DOn) return;
        var cols = viewSplit.ColumnDefinitions;
        if (on)
        {
            if (CurLayout != null) SetLayout(null);   // đang trong bản vẽ trình bày → về không gian mô hình
            // The default 3D share is 0.45 of the width. A stored ratio is used only when it
            // parses with the invariant culture and lies strictly between 0.15 and 0.85.
            double ratio = 0.45;
            try
            {
                if (double.TryParse(TorvoLia.UiMem.Get("live3d_ratio"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double r) && r > 0.15 && r < 0.85) ratio = r;
            }
            catch { }
            // The star weights split the width. With ratio 0.45, the plan gets 0.55*, the splitter
            // 5 px and the 3D pane 0.45*.
            cols[0].Width = new GridLength(1 - ratio, GridUnitType.Star); cols[1].Width = new GridLength(5);
            cols[2].Width = new GridLength(ratio, GridUnitType.Star);
            split3D!.IsVisible = true; pane3DHost.IsVisible = true;
            // Forcing dirty makes LiveNow rebuild from the current drawing rather than reuse a
            // model from before the pane was hidden.
            liveDirty = true;
            Pane3D!.FitAll();
            var l3 = LiveNow();
            AddHistory(Lang.T("Khung 3D sống: ") + (l3 != null && l3.HasKt
                ? l3.Parts.ToString() + Lang.T(" khối từ mặt bằng Dalmerix, ") + l3.Levels.Count + Lang.T(" tầng")
                : Lang.T("bản vẽ chưa có tường KT / khối 3D"))
                + Lang.T(" — bấm chọn trong 3D = chọn trên mặt bằng; kéo trái xoay, giữa trượt, lăn phóng; chuột phải: hướng nhìn, hộp cắt, theo tầng"));
            try { if (View.Plan != null) ApplyPlan(); } catch { }
        }
        else
        {
            WalkStop(null);
            // Nhớ tỉ lệ bề rộng khung 3D cho lần bật sau
            double dockW = cols[0].ActualWidth, paneW = Pane3D!.Bounds.Width;
            // The ratio is saved as 3D width over total width, for example 900 / (1100 + 900) =
            // 0.45. The > 10 guard skips saving when the layout has no real size yet, which would
            // give a meaningless ratio.
            if (!Quiet3D && dockW + paneW > 10) { try { TorvoLia.UiMem.Set("live3d_ratio", (paneW / (dockW + paneW)).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)); } catch { } }
            split3D!.IsVisible = false; pane3DHost.IsVisible = false; cols[1].Width = new GridLength(0); cols[2].Width = new GridLength(0); cols[0].Width = new GridLength(1, GridUnitType.Star);
            // The model is dropped on hide, so the next show always builds from the current
            // drawing.
            live = null; liveEd = null;
        }
        SyncLive3DMenu();
        View.InvalidateScene();
        CmdBox.Focus();
    }
}
