using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Types;
using ACadSharp.Types.Units;
using Path = System.IO.Path;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    // ── MainWindow.Studio — dòng trạng thái đa kiểu, mỗi kiểu bật/tắt ──

    /// <summary>Nhóm nút dòng trạng thái: UNITS (đơn vị), tỉ lệ, các bật/tắt trợ giúp vẽ và nút menu ≡.</summary>
    private Control BuildAids()
    {
        var a = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
        aidsPanel = a;

        unitsBtn = StatusChip("st_units", out unitsText, Lang.T("Đơn vị bản vẽ (INSUNITS) — bấm để đổi (UNITS)"));
        unitsBtn.Name = "st_units";
        unitsBtn.Click += (_, _) => { RunUi("UNITS"); CmdBox.Focus(); };
        scaleBtn = StatusChip("st_scale", out scaleText, Lang.T("Tỉ lệ bản vẽ (DIMSCALE): chữ, kích thước, ký hiệu và lệnh Dalmerix vẽ theo tỉ lệ này — bấm để chọn"));
        scaleBtn.Name = "st_scale";
        scaleBtn.Click += (_, _) => ShowScaleMenu();
        a.Children.Add(unitsBtn);
        a.Children.Add(scaleBtn);
        a.Children.Add(new Border { Width = 1, Height = 16, Background = Line, Margin = new Thickness(5, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });

        a.Children.Add(BuildQpButton());   // thuộc tính nhanh
        tSnap = Aid("snap", "Bắt điểm", "bắt điểm đối tượng (F3); chuột phải ô lệnh / gõ OS để chọn kiểu bắt", "st_osnap",
            () => Ctl.SnapOn, v => Ctl.SnapOn = v);
        // Ortho and polar exclude each other: turning one on turns the other off.
        tOrtho = Aid("ortho", "Vuông góc", "chỉ vẽ ngang / dọc (F8)", "st_ortho", () => Ctl.OrthoOn, v => { Ctl.OrthoOn = v; if (v) Ctl.PolarOn = false; });
        tGrid = Aid("grid", "Lưới", "hiện lưới nền (F7)", "st_grid", () => Ctl.GridOn, v => { Ctl.GridOn = v; View.InvalidateScene(); });
        tPolar = Aid("polar", "Dò cực", "gióng theo bước góc (F10)", "st_polar", () => Ctl.PolarOn, v => { Ctl.PolarOn = v; if (v) Ctl.OrthoOn = false; });
        tOtrack = Aid("otrack", "Dò theo", "dừng trên điểm bắt để lấy làm mốc gióng (F11)", "st_otrack", () => Ctl.OTrackOn, v => Ctl.OTrackOn = v);
        tDyn = Aid("dyn", "Nhập động", "dòng nhắc + chữ gõ cạnh con trỏ; điểm thứ hai x,y là TƯƠNG ĐỐI, # = tuyệt đối (F12)", "st_dyn", () => Ctl.DynOn, v => Ctl.DynOn = v);
        var tLwt = Aid("lwt", "Nét đậm", "hiện bề dày nét trên màn hình (LWDISPLAY)", "st_lwt",
            () => SceneRenderer.ShowLineWeights,
            v => { SceneRenderer.ShowLineWeights = v; if (Doc != null) Doc.Header.DisplayLineWeight = v; View.InvalidateScene(); });
        foreach (var b in new[] { tSnap, tOrtho, tGrid, tPolar, tOtrack, tDyn, tLwt })
            a.Children.Add(b);

        // Nút menu ≡: chọn phần hiện trên thanh trạng thái.
        statusMenuBtn = new Button { Content = new TextBlock { Text = "≡", FontSize = 15, Foreground = Tok.DimBrush },
            Background = Brushes.Transparent, Padding = new Thickness(7, 0, 7, 1), Margin = new Thickness(3, 0, 0, 0),
            Focusable = false, VerticalAlignment = VerticalAlignment.Center, MinHeight = 22 };
        statusMenuBtn.Name = "st_menu";
        ToolTip.SetTip(statusMenuBtn, Lang.T("Chọn phần hiện trên thanh trạng thái (như nút Customization của AutoCAD)"));
        statusMenuBtn.Click += (_, _) => ShowStatusMenu();
        a.Children.Add(statusMenuBtn);
        // Hidden parts are applied only after all buttons exist, since StatusParts lists only the
        // controls that are not null.
        ApplyStatusHidden();
        return a;
    }

    /// <summary>Nút thanh trạng thái tự dựng (icon + chữ) cho UNITS / Tỉ lệ — đồng bộ kiểu với toggle.</summary>
    private Button StatusChip(string icon, out TextBlock text, string tip)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        var img = new Image { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
        // A missing or failing icon leaves the chip showing text only.
        try { img.Source = IconArt.Get(icon, 28, AidOff, AidOff); } catch { }
        sp.Children.Add(img);
        text = new TextBlock { FontSize = 12, Foreground = Tok.DimBrush, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(text);
        var b = new Button { Content = sp, Background = Brushes.Transparent, Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(1, 0, 1, 0), Focusable = false, MinHeight = 22, VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(4) };
        ToolTip.SetTip(b, tip);
        return b;
    }

    // ── Thanh trạng thái tuỳ chỉnh: mỗi phần tử có khoá, có thể ẩn/hiện ──

    /// <summary>Tất cả phần hiện trên thanh trạng thái (gồm phần luôn có mặt như toạ độ).</summary>
    private List<Tuple<string, Control, string>> StatusParts()
    {
        var l = new List<Tuple<string, Control, string>>();
        if (statusCoord != null) l.Add(Tuple.Create("coord", (Control)statusCoord, "Tọa độ con trỏ"));
        if (unitsBtn != null) l.Add(Tuple.Create("units", (Control)unitsBtn, "Đơn vị bản vẽ"));
        if (scaleBtn != null) l.Add(Tuple.Create("scale", (Control)scaleBtn, "Tỉ lệ bản vẽ"));
        if (qpButton != null) l.Add(Tuple.Create("qp", (Control)qpButton, "Thuộc tính nhanh"));
        // "qp" is skipped here because the quick-properties button is already listed above.
        foreach (var d in aidDefs) if (d.Key != "qp") l.Add(Tuple.Create(d.Key, (Control)d.Btn, d.Text));
        return l;
    }

    /// <summary>Áp trạng thái ẩn/hiện lên các phần của dòng trạng thái.</summary>
    private void ApplyStatusHidden()
    {
        foreach (var t in StatusParts())
            t.Item2.IsVisible = !statusHidden.Contains(t.Item1);
    }

    /// <summary>Ẩn/hiện 1 phần.</summary>
    internal void SetStatusPart(string key, bool show)
    {
        if (show) statusHidden.Remove(key); else statusHidden.Add(key);
        ApplyStatusHidden();
    }

    /// <summary>Nạp danh sách khoá phần ẩn, cách nhau dấu phẩy.</summary>
    internal void LoadStatusHidden(string v)
    {
        statusHidden.Clear();
        // Empty entries are skipped and keys are trimmed, so "grid, ,snap" hides grid and snap.
        // Null or empty input shows every part.
        foreach (var t in (v ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            statusHidden.Add(t.Trim());
        ApplyStatusHidden();
    }

    /// <summary>Menu bật/tắt từng phần thanh trạng thái.</summary>
    private void ShowStatusMenu()
    {
        var cm = new ContextMenu();
        cm.Items.Add(new MenuItem { Header = Lang.T("Hiện trên thanh trạng thái:"), IsEnabled = false });
        foreach (var s in StatusParts())
        {
            var key = s.Item1;
            var mi = new MenuItem { Header = Lang.T(s.Item3), ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = !statusHidden.Contains(key), Tag = "st:" + key };
            // The click flips the part's state: a hidden part is shown and a visible one is
            // hidden.
            mi.Click += (_, _) => { SetStatusPart(key, statusHidden.Contains(key)); CmdBox.Focus(); };
            cm.Items.Add(mi);
        }
        cm.Items.Add(new Separator());
        var all = new MenuItem { Header = Lang.T("Hiện tất cả"), Tag = "st:all" };
        all.Click += (_, _) => { statusHidden.Clear(); ApplyStatusHidden(); };
        cm.Items.Add(all);
        var ds = new MenuItem { Header = Lang.T("Thiết lập vẽ (bắt điểm, dò cực, lưới)…"), Tag = "st:dsettings" };
        ds.Click += (_, _) => RunUi("DSETTINGS");
        cm.Items.Add(ds);
        // When the probe is set, it receives the built menu and the menu is not opened.
        if (StatusMenuProbe != null) { StatusMenuProbe(cm); return; }
        cm.Open(statusMenuBtn);
    }

    /// <summary>Nhãn tỉ lệ kiểu AutoCAD: 2 ⇒ "1:2", 0,5 ⇒ "2:1".</summary>
    private static string ScaleLabel(double k)
    {
        // Zero, negative and NaN scales all show "1:1". For example, 4 gives "1:4", 0.25 gives
        // "4:1", and 3 gives "1:3".
        if (!(k > 0)) return "1:1";
        return k >= 1 ? "1:" + k.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                      : (1 / k).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ":1";
    }

    /// <summary>Menu chọn tỉ lệ bản vẽ (DIMSCALE) — mở từ chỉ báo "1:1" ở thanh trạng thái.</summary>
    private void ShowScaleMenu()
    {
        if (Doc == null) return;
        double cur = Doc.Header.DimensionScaleFactor;
        var cm = new ContextMenu();
        foreach (double k in StdScales)
        {
            double kk = k;
            var mi = new MenuItem { Header = ScaleLabel(k), ToggleType = MenuItemToggleType.Radio,
                IsChecked = Math.Abs(cur - k) < 1e-9, Tag = "sc:" + k.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            mi.Click += (_, _) => SetDrawingScale(kk);
            cm.Items.Add(mi);
        }
        cm.Items.Add(new Separator());
        var other = new MenuItem { Header = Lang.T("Khác… (gõ DIMSCALE)"), Tag = "sc:other" };
        other.Click += (_, _) => { if (!Ctl.IsIdle) Ctl.Escape(); Send("DIMSCALE"); CmdBox.Focus(); };
        cm.Items.Add(other);
        if (StatusMenuProbe != null) { StatusMenuProbe(cm); return; }
        cm.Open(scaleBtn);
    }

    /// <summary>Đặt tỉ lệ bản vẽ = DIMSCALE.</summary>
    internal void SetDrawingScale(double k)
    {
        if (Doc == null || !(k > 0)) return;
        // Any running command is cancelled first so that "DIMSCALE" and its value go to a fresh
        // prompt, not into the middle of another command.
        if (!Ctl.IsIdle) Ctl.Escape();
        Send("DIMSCALE");
        // The value is sent in invariant culture with up to 6 decimals, so a comma decimal
        // separator never reaches the command line.
        Send(k.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture));
        RefreshStatusExtras();
        CmdBox.Focus();
    }

    /// <summary>Nhãn đơn vị cho thanh trạng thái (Millimeters → "mm", Meters → "m", ...).</summary>
    private static string UnitsLabel(ACadSharp.Types.Units.UnitsType u)
    {
        // Units are matched by their enum name; any name not listed here is shown as is.
        switch (u.ToString())
        {
            case "Millimeters": return "mm";
            case "Centimeters": return "cm";
            case "Meters": return "m";
            case "Kilometers": return "km";
            case "Inches": return "in";
            case "Feet": return "ft";
            case "Decimeters": return "dm";
            case "Unitless": return Lang.T("không đơn vị");
            default: return u.ToString();
        }
    }

    /// <summary>Cập nhật chỉ báo đơn vị và tỉ lệ (dòng trạng thái) theo bản vẽ hiện tại;
    /// bỏ qua khi không đổi để khỏi đặt Text lặp.</summary>
    private void RefreshStatusExtras()
    {
        if (unitsText == null || scaleText == null) return;
        if (Doc == null) { unitsText.Text = ""; scaleText.Text = ""; return; }
        string units;
        // If reading INSUNITS fails, "?" is shown instead of breaking the refresh.
        try { units = UnitsLabel(Doc.Header.InsUnits); } catch { units = "?"; }
        string scale = ScaleLabel(Doc.Header.DimensionScaleFactor);
        // Text is set only when it changes, which avoids extra layout work on every refresh.
        if (unitsText.Text != units) unitsText.Text = units;
        if (scaleText.Text != scale) scaleText.Text = scale;
    }

    // ── Dalmerix Studio: chế độ quay/chụp video bản demo, chỉ bật khi có cờ riêng ──

    /// <summary>Khởi tạo Studio khi mở cửa sổ.</summary>
    private void InitStudio()
    {
        if (!Program.Studio) return;
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalmerixStudio", "studio");
            Directory.CreateDirectory(dir);
            // Studio uses its own folder for UI memory, logs, recent files, recovery and UI state,
            // so demo sessions do not touch the user's normal settings. If setup fails, the
            // defaults are kept.
            TorvoLia.UiMem.Dir = dir; TorvoLia.UiMem.Reload();        // bộ nhớ giao diện riêng cho Studio
            TorvoLia.RibbonUi.LogDir = dir;
            VnLisp.Load();
            RecentPath = Path.Combine(dir, "ganday.txt");        // tệp gần đây — tách riêng Studio
            RecoverDir = Path.Combine(dir, "khoiphuc");              // thư mục khôi phục — tách riêng Studio
            UiStatePath = Path.Combine(dir, "giaodien.txt");     // chế độ giao diện — tách riêng Studio
        }
        catch { }
        StudioSetOut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Lorlefen Studio"));
        // STUDIO → UI:STUDIO; chuỗi khác nhường lại hook trước đó.
        var prevAlias = EditController.UiAliasHook;
        // The earlier alias hook is chained, so only "STUDIO" in any case and with spaces trimmed
        // is taken over; all other text still reaches the previous hook.
        EditController.UiAliasHook = t =>
            t != null && string.Equals(t.Trim(), "STUDIO", StringComparison.OrdinalIgnoreCase)
                ? "UI:STUDIO" : prevAlias?.Invoke(t);
        // StudioShow and the start-up script are posted at Background priority so they run after
        // the window has laid out. Errors go to the Studio log instead of escaping the Opened
        // handler.
        Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            try
            {
                StudioShow();
                if (Program.StudioScript != null)
                    StudioRunScript(Program.StudioScript);
            }
            catch (Exception ex) { StudioSay("LỖI: " + ex.Message); }
        }, DispatcherPriority.Background);
        // Shutdown runs only when no other Closing handler cancelled the close; a cancelled close
        // leaves recording and layout untouched.
        Closing += (_, e) => { if (!e.Cancel) StudioShutdown(); };
    }

    internal void StudioSetOut(string dir)
    {
        studioOutDir = dir;
        try
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);
        }
        catch { }
    }

    /// <summary>Lệnh STUDIO → bảng Studio.</summary>
    private bool RunStudioCmd(string id)
    {
        // Chỉ khi app được bật chế độ Studio — app bình thường không đổi gì.
        if (!Program.Studio || id != "STUDIO") return false;
        StudioShow();
        return true;
    }

    /// <summary>Dừng ghi, trả bố cục và vị trí cửa sổ, đóng bảng Studio khi app đóng.</summary>
    private void StudioShutdown()
    {
        try
        {
            // The stop flag is set before the recording is ended, and the layout and window
            // placement are put back, so the next normal start does not inherit Studio's window
            // size.
            studioStop = true;
            if (studioRec != null) StudioRecStop();        // ghi đang chạy dở khi đóng cửa sổ
            if (studioUi != 0) StudioSetUi(0);        // trả bố cục UI
            if (studioPlaced)                          // trả cửa sổ đúng chỗ + cỡ
            {
                normPos = studioPos0; normW = studioW0; normH = studioH0; normKnown = true;
            }
            if (studioPanel != null)
            {
                // The field is cleared before Close so any code reacting to the panel closing sees
                // it as already gone.
                var p = studioPanel; studioPanel = null;
                p.Close();
            }
        }
        catch { }
    }

    /// <summary>Chữ trạng thái Studio: ô trạng thái + studio.log trong thư mục xuất.</summary>
    internal void StudioSay(string s)
    {
        studioNote = s ?? "";
        try { if (studioStatus != null) studioStatus.Text = studioNote; } catch { }
        try
        {
            Directory.CreateDirectory(studioOutDir);
            File.AppendAllText(Path.Combine(studioOutDir, "studio.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + s + Environment.NewLine, new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>Chờ bố cục + render xong một vòng UI.</summary>
    private async Task StudioSettle() =>
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

    /// <summary>Phần tử chạy Studio: Content, hoặc vùng CAD khi chế độ CHỈ QUAY.</summary>
    private Control StudioTarget => studioUi == 3 ? (Control)View : Content as Control;

    /// <summary>Phần tử con trực tiếp của root chứa inner (null nếu không nằm trong root).</summary>
    private static Control StudioSlot(Panel root, Control inner)
    {
        // This walks up from inner until the parent is root, giving the top-level slot to toggle.
        // If inner is outside root, the walk ends at null.
        Visual v = inner;
        while (v != null && v.GetVisualParent() != root)
            v = v.GetVisualParent();
        return v as Control;
    }

    /// <summary>Bố cục Studio: 0 đầy đủ, 1 ẩn menu/ribbon/bảng thuộc tính/thanh bên, 2 chỉ phần cuối + bảng lệnh, 3 chỉ phần cuối (CHỈ QUAY).</summary>
    internal void StudioSetUi(int mode)
    {
        var root = Content as Panel;
        if (root == null || root.Children.Count < 2) return;
        mode = Math.Max(0, Math.Min(3, mode));
        // Clean-screen mode is turned off first; otherwise its own hiding would mix with the
        // Studio layout and end up in the snapshot.
        if (cleanScreen) CleanScreen(false);
        // The visibility snapshot is taken once, and again only if the child count changes. Every
        // mode starts by putting that snapshot back, so moving between modes never stacks up
        // hidden panels and mode 0 is a plain restore.
        if (studioVis == null || studioVis.Length != root.Children.Count)
            studioVis = root.Children.Select(c => c.IsVisible).ToArray();   // lần đầu: nhớ thấy-nào-ẩn-nào
        for (int i = 0; i < root.Children.Count; i++)
            root.Children[i].IsVisible = studioVis[i];                      // phục hồi trước khi xếp lại
        // The last child of root is always kept visible in every mode; modes 2 and 3 keep it
        // alone, plus the command area in mode 2.
        int vaoIdx = root.Children.Count - 1;
        // Luôn giữ phần tử cuối của root.
        var keep = new HashSet<Control> { root.Children[vaoIdx] };
        if (mode == 1)
        {
            // Ẩn menu, ribbon, bảng thuộc tính, thanh bên.
            var off = new List<Control> { StudioSlot(root, menuBar), StudioSlot(root, ribbonBar) };
            var pnl = StudioSlot(root, propsPanel);
            off.Add(pnl);
            off.Add(StudioSlot(root, sideStrip));
            // The child right after the properties panel is hidden with it, but never the last
            // child. The i + 1 < vaoIdx check guards that.
            int i = pnl == null ? -1 : root.Children.IndexOf(pnl);          // phần ngay sau propsPanel
            if (i >= 0 && i + 1 < vaoIdx) off.Add(root.Children[i + 1]);
            // StudioSlot returns null for controls that are not under root, so those entries are
            // skipped.
            foreach (var c in off) if (c != null) c.IsVisible = false;
        }
        else if (mode >= 2)
        {
            // Mode 2: giữ cả bảng lệnh; mode 3: tắt nốt = CHỈ QUAY.
            if (mode == 2 && StudioSlot(root, cmdArea) is Control ca) keep.Add(ca);
            foreach (var c in root.Children)
                if (!keep.Contains(c)) c.IsVisible = false;
        }
        studioUi = mode;
        View.InvalidateScene();
    }

    /// <summary>Đặt vùng quay đúng w×h pixel; w hoặc h ≤ 0 ⇒ trả cửa sổ nguyên trạng.</summary>
    internal async Task<bool> StudioSetFrame(int w, int h)
    {
        // Restoring sets Normal first so the stored size and position apply. Maximized is
        // reapplied afterwards, otherwise the restore bounds would be lost.
        if (w <= 0 || h <= 0)                          // 0 0 ⇒ trả cửa sổ nguyên trạng
        {
            if (studioPlaced)
            {
                WindowState = WindowState.Normal;
                Width = studioW0; Height = studioH0; Position = studioPos0;
                if (studioState0 == WindowState.Maximized) WindowState = WindowState.Maximized;   // khôi phục phóng to
            }
            await StudioSettle();
            return true;
        }
        // The original placement is captured only on the first call, so repeated frame changes
        // still restore the pre-Studio window. Remembered normal bounds are preferred over the
        // current ones, since a maximized window's Position and ClientSize are not its restore
        // size.
        if (!studioPlaced)
        {
            studioState0 = WindowState;
            if (!normKnown) NotePlacement();
            studioPos0 = normKnown ? normPos : Position;
            studioW0 = normKnown ? normW : ClientSize.Width;
            studioH0 = normKnown ? normH : ClientSize.Height;
            studioPlaced = true;
        }
        // Width and Height have no effect while the window is maximized. The state is dropped
        // first, then one UI round and a short delay let the system finish leaving that state.
        if (WindowState != WindowState.Normal)             // khôi phục cửa sổ phóng to trước khi đặt kích thước
        {
            WindowState = WindowState.Normal;
            await StudioSettle();
            await Task.Delay(120);                               // để hệ thống bỏ trạng thái phóng to
        }
        // Lowering the minimums lets small frames such as 320×240 be reached. Moving the window to
        // the working area's top-left gives the largest frames the most room.
        MinWidth = 320; MinHeight = 240;                         // sàn nhỏ để mọi khung đều vừa màn hình
        var scr = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (scr != null) Position = new PixelPoint(scr.WorkingArea.X, scr.WorkingArea.Y);
        double s = RenderScaling;
        // The window is resized up to six times and re-measured after each try. Window chrome,
        // panels and system limits can make a single resize land off target; the loop stops once
        // both gaps are under 0.01 DIP.
        for (int i = 0; i < 6; i++)
        {
            await StudioSettle();
            await Task.Delay(60);                                // để hệ thống ghi nhận xong
            // The target is read fresh each pass because StudioSetUi may have switched between
            // Content and View, and the old bounds would then be stale.
            var t = StudioTarget;                                // đọc lại vùng quay SAU khi bố cục đổi
            if (t == null) return false;
            // Targets are in DIPs, so pixel sizes are divided by RenderScaling: at scale 1.5 a
            // 1920×1080 frame asks for 1280×720. Any gap is added to the window's own client size,
            // because the capture area is only part of the window.
            double dw = w / s - t.Bounds.Width;
            double dh = h / s - t.Bounds.Height;
            if (Math.Abs(dw) < 0.01 && Math.Abs(dh) < 0.01) return true;
            Width = ClientSize.Width + dw;
            Height = ClientSize.Height + dh;
        }
        // When the loop runs out of tries, the actual size is reported in pixels so the log can be
        // compared with the requested w × h.
        var f = StudioTarget;
        StudioSay("Không đặt được khung " + w + " × " + h
            + " (màn hình không đủ chỗ?) — vùng quay đang " + (int)Math.Round(f.Bounds.Width * s) + " × " + (int)Math.Round(f.Bounds.Height * s));
        return false;
    }

    /// <summary>Chép pixel của bitmap vào vùng đệm.</summary>
    private static void StudioPixels(Avalonia.Media.Imaging.Bitmap b, int w, int h, byte[] dst)
    {
        // The buffer is pinned so CopyPixels can write through a raw pointer. The stride w * 4
        // assumes 4 bytes per pixel, so dst must hold at least w*h*4 bytes.
        var pin = GCHandle.Alloc(dst, GCHandleType.Pinned);
        try { b.CopyPixels(new PixelRect(0, 0, w, h), pin.AddrOfPinnedObject(), dst.Length, w * 4); }
        finally { pin.Free(); }
    }
}
