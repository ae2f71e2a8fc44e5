using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ACadSharp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dalmerix.Studio.Plugins;
using Color = Avalonia.Media.Color;

namespace Dalmerix.Studio;

/// <summary>Cửa sổ chính Lorlefen — bản Avalonia.</summary>
public sealed partial class MainWindow : Window
{
    private void BuildQpCard()
    {
        var dim = new SolidColorBrush(Color.Parse("#9AA6B2"));
        var amber = new SolidColorBrush(Color.Parse("#E3A443"));
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var x = new TextBlock
        {
            Text = "✕", Foreground = dim, Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
        };
        ToolTip.SetTip(x, Lang.T("Đóng (Esc bỏ chọn)"));
        x.PointerReleased += (s, e) => { QpHide(); e.Handled = true; };
        DockPanel.SetDock(x, Dock.Right);
        top.Children.Add(x);
        qpTitle = new TextBlock
        {
            Foreground = Brushes.White, FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        top.Children.Add(qpTitle);
        // thanh tiêu đề — kéo để đặt khung ở chỗ cố định
        // (chọn lại ▸ Thuộc tính nhanh trong OP về chế độ gần đối tượng)
        top.Background = Brushes.Transparent;
        top.Cursor = new Cursor(StandardCursorType.SizeAll);
        ToolTip.SetTip(top, Lang.T("Kéo để đặt khung ở chỗ cố định"));
        Point? dragFrom = null;
        Thickness m0 = default;
        top.PointerPressed += (s, e) =>
        {
            // Presses on the close glyph are ignored here, so clicking ✕ closes the card and does
            // not start a drag.
            if (e.Source == x || !e.GetCurrentPoint(top).Properties.IsLeftButtonPressed) return;
            // Positions are taken relative to canvasHost, the card's parent, so pointer movement
            // maps straight onto the card's left and top margins.
            dragFrom = e.GetPosition(canvasHost);
            m0 = qpCard!.Margin;
            // Capturing the pointer keeps move and release events coming to the title bar even
            // when the pointer leaves the card during the drag.
            e.Pointer.Capture(top);
            e.Handled = true;
        };
        top.PointerMoved += (s, e) =>
        {
            if (dragFrom == null) return;
            var p = e.GetPosition(canvasHost);
            var sw = canvasHost!.Bounds.Width;
            var sh = canvasHost.Bounds.Height;
            // The card's left edge is clamped between 0 and 120 px short of the host's width, so
            // some of the card always stays grabbable. For example, with a 1000 px host the left
            // edge stays between 0 and 880.
            var left = Math.Max(0, Math.Min(sw - 120, m0.Left + p.X - dragFrom.Value.X));
            // The top is clamped the same way, between 0 and 40 px above the bottom edge of the
            // host.
            var tp = Math.Max(0, Math.Min(sh - 40, m0.Top + p.Y - dragFrom.Value.Y));
            qpCard!.Margin = new Thickness(left, tp, 0, 0);
            e.Handled = true;
        };
        top.PointerReleased += (s, e) =>
        {
            if (dragFrom == null) return;
            var end = e.GetPosition(canvasHost);
            // A total movement of more than 3 px counts as a drag. A plain click leaves the card
            // where it is and does not switch it to a fixed position.
            var moved = Math.Abs(end.X - dragFrom.Value.X) + Math.Abs(end.Y - dragFrom.Value.Y) > 3;
            dragFrom = null;
            e.Pointer.Capture(null);
            e.Handled = true;
            if (moved)
            {
                // The position is fixed only after the release, using the clamped margin that the
                // last move set.
                QpSetFixed(qpCard!.Margin.Left, qpCard!.Margin.Top);
                AddHistory(Lang.T("Thuộc tính nhanh: đặt cố định ở chỗ này (OP ▸ Chọn ▸ Thuộc tính nhanh để về cạnh đối tượng)"));
            }
        };
        qpBody = new StackPanel();
        var all = new TextBlock
        {
            Text = Lang.T("Tất cả thuộc tính…"), Foreground = amber, Cursor = new Cursor(StandardCursorType.Hand),
            TextDecorations = TextDecorations.Underline, Margin = new Thickness(4, 6, 0, 0),
            Background = Brushes.Transparent,
        };
        // Opening the full properties panel hides the quick card first, so the two never show at
        // the same time.
        all.PointerReleased += (s, e) => { QpHide(); ShowSide(0); e.Handled = true; };
        var stack = new StackPanel();
        stack.Children.Add(top);
        stack.Children.Add(qpBody);
        stack.Children.Add(all);
        qpCard = new Border
        {
            Child = stack,
            Width = 290,
            Padding = new Thickness(10, 8, 10, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromArgb(0xF4, 0x22, 0x29, 0x30)),
            BorderBrush = new SolidColorBrush(Color.Parse("#46525E")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            IsVisible = false,
        };
        // The card starts hidden; it shows only when something else sets IsVisible.
        canvasHost.Children.Add(qpCard);
    }

    public bool RegenBusy => regenBusy;

    /// <summary>Dồn <c>BuildScene</c> ra nền — nhiều nét mới không treo UI.</summary>
    private bool RegenBackground(CadEditor ed)
    {
        // A rebuild already in flight counts as handled, so the caller does not also rebuild in
        // the foreground.
        if (regenBusy) return true;
        // Returning false leaves the rebuild to the caller; only the visible tab is sent to the
        // background.
        if (ed == null || ed != Ed) return false;       // chỉ tab đang hiển thị (tab khác dựng khi kích hoạt)
        long prims = 0;
        try
        {
            // Model-space items are always counted, and the current space is added only when it is
            // a different object, so model space is never counted twice.
            prims = ed.ModelCs.Scene.Items.Count;
            if (!ReferenceEquals(ed.Cs, ed.ModelCs)) prims += ed.Cs.Scene.Items.Count;
        }
        catch { }
        // Small scenes return false so the caller rebuilds them directly, without disabling the
        // window or showing progress.
        if (prims < RegenBgMin) return false;
        // The flag is set before posting, so a second call made before RunRegen starts still sees
        // the rebuild as busy.
        regenBusy = true;
        Dispatcher.UIThread.Post(async () => await RunRegen(ed, prims));
        return true;
    }

    private async Task RunRegen(CadEditor ed, long prims)
    {
        // rời máy trạng thái trước khi khoá UI
        try { Ctl.OnLeave(); } catch { }
        var body = Content as Control;
        if (body != null) body.IsEnabled = false;      // chặn UI trong lúc dựng lại
        var sw = Stopwatch.StartNew();
        var old = statusInfo.Text;
        var tick = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // The ticker shows whole elapsed seconds, for example 2700 ms shows as "2 s".
        tick.Tick += (_, _) => statusInfo.Text = Lang.T("Đang dựng lại hình ") + prims.ToString("N0")
            + Lang.T(" nét… ") + (sw.ElapsedMilliseconds / 1000).ToString() + " s";
        statusInfo.Text = Lang.T("Đang dựng lại hình ") + prims.ToString("N0") + Lang.T(" nét…");
        tick.Start();
        Exception? err = null;
        // Only the scene rebuild runs off the UI thread; the whole window body is disabled
        // meanwhile, so no input can change the editor while RegenScenes runs.
        try { await Task.Run(() => ed.RegenScenes()); }
        catch (Exception e) { err = e; }
        finally
        {
            tick.Stop();
            if (body != null) body.IsEnabled = true;
            regenBusy = false;
            statusInfo.Text = old;
        }
        LastRegenMs = sw.Elapsed.TotalMilliseconds;
        // The background is redrawn only when the rebuild succeeded and the same tab is still
        // shown; the user may have switched tabs while it ran.
        try { if (err == null && ed == Ed) View.InvalidateSceneBackground(); } catch { }
        try { ed.NotifyChanged(); } catch { }
        if (err != null) AddHistory(Lang.T("REGEN lỗi: ") + err.Message);
        else AddHistory(Lang.T("Đã dựng lại hình ") + Doc.Entities.Count().ToString("N0")
            + Lang.T(" đối tượng (") + (LastRegenMs / 1000).ToString("0.0") + " s)");
        try { CmdBox.Focus(); } catch { }
    }

    // ============================================================== đăng ký · mở file ngoài vào · cập nhật · theo OS
    private void ReleaseStartup()
    {
        // app đã chạy mà mở thêm file (Lorlefen.exe f1 f2… / nhấp file) → mở ở bản đang chạy
        SingleInstance.StartServer(files => Dispatcher.UIThread.Post(() =>
        {
            // Files from other instances arrive on the server's thread, so opening them is posted
            // to the UI thread.
            try { OpenFromOtherInstance(files); } catch { }
        }));
        Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            try { StartupLoads(); } catch { }     // plugin startup rồi mới lệnh LISPSTARTUP
        }, DispatcherPriority.Background);
        // Finder files that arrive before the window opens are queued until MacOpenReady runs at
        // background priority.
        Opened += (_, _) => Dispatcher.UIThread.Post(MacOpenReady, DispatcherPriority.Background);
        Opened += (_, _) => Dispatcher.UIThread.Post(() => { try { UpdateStartup(); } catch { } }, DispatcherPriority.Background);
    }

    /// <summary>Chép một lần các thiết lập nhớ của bản WPF (<c>HKCU\Software\TorvoLia\UiMem</c>) sang bản Avalonia,
    /// không đè thiết lập đã có.</summary>
    private static void ImportWpfSettings()
    {
        // A flag in UiMem makes this import run once. The flag is set even if reading the registry
        // fails, so the import is not tried again.
        if (!OperatingSystem.IsWindows() || TorvoLia.UiMem.Get("ava_nhap_wpf") == "1") return;
        int n = 0;
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\TorvoLia\UiMem");
            if (k != null) foreach (var name in k.GetValueNames())
            {
                // Values that already exist are never overwritten; only values stored as strings
                // are copied.
                if (string.IsNullOrEmpty(name) || TorvoLia.UiMem.Get(name) != null) continue;
                if (k.GetValue(name) is string s) { TorvoLia.UiMem.Set(name, s); n++; }
            }
        }
        catch { }
        TorvoLia.UiMem.Set("ava_nhap_wpf", "1");
        if (n > 0) Trace.WriteLine("Lorlefen: đã chép " + n + " thiết lập nhớ của bản WPF");
    }

    /// <summary>File được đưa vào từ một bản Lorlefen khác (Lorlefen.exe f1 f2…, nhấp file…): bung cửa sổ lên trước
    /// rồi mở các file có thật.</summary>
    public void OpenFromOtherInstance(string[] files)
    {
        try
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // ép lên đầu một thoáng, không để cửa sổ nằm cố định trên mọi cửa sổ
            Topmost = true; Topmost = false;
        }
        catch { }
        // Empty paths and paths that do not exist are skipped. When nothing is left, the history
        // lists the file names that could not be opened.
        var list = files.Where(f => !string.IsNullOrEmpty(f) && System.IO.File.Exists(f)).ToList();
        if (list.Count == 0) { AddHistory(Lang.T("Không mở được: ") + string.Join(", ", files.Select(f => System.IO.Path.GetFileName(f ?? "")))); return; }
        OpenMany(list);
    }

    /// <summary>File được mở từ Finder — xếp hàng đến khi cửa sổ sẵn sàng rồi mới mở.</summary>
    public void OpenFromFinder(string[] files)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Until the window is ready, files are only queued. Duplicates are dropped later, when
            // the queue is drained.
            if (!finderReady) { finderPending.AddRange(files); return; }
            try { OpenFromOtherInstance(files); } catch { }
        });
    }

    private void MacOpenReady()
    {
        finderReady = true;
        if (finderPending.Count == 0) return;
        var files = finderPending.Distinct().ToArray();
        finderPending.Clear();
        try { OpenFromOtherInstance(files); } catch { }
    }

    /// <summary>Nạp các plugin startup rồi, nếu có file LISP startup và máy trạng thái rảnh, chạy lệnh <c>LISPSTARTUP</c>.</summary>
    private void StartupLoads()
    {
        if (Plugins.PluginLoader.Startup.Count > 0 && PluginLoader.LoadStartup() is { } msg) AddHistory(msg);
        // The LISP startup command starts only when the state machine is idle, so it never
        // interrupts a command that is running.
        if (Lisp.LispRun.Startup.Count > 0 && Ctl.IsIdle) Ctl.Start("LISPSTARTUP");
    }

    /// <summary>Kiểm tra bản mới ở nền, mỗi ngày một lần; có bản mới thì báo trên thanh trạng thái
    /// và hỏi người dùng một lần cho mỗi bản.</summary>
    private void UpdateStartup()
    {
        if (Updater.Current == null || !Updater.Supported) return;
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // The check runs at most once a day. The date is saved only after a check that returns no
        // error, so a failed check is tried again at the next start.
        if (TorvoLia.UiMem.Get("capnhat_ngay") == today) return;
        Task.Run(() =>
        {
            var i = Updater.Check();
            if (i.Error != null) return;                            // lỗi → lần sau thử lại
            Dispatcher.UIThread.Post(() =>
            {
                TorvoLia.UiMem.Set("capnhat_ngay", today);
                if (!i.Newer) return;
                statusInfo.Text = Lang.T("Có bản Lorlefen mới ") + i.Version + Lang.T(" — Trợ giúp ▸ Kiểm tra cập nhật…");
                // The version is saved before the user is asked, so declining still counts as
                // asked for that version.
                if (TorvoLia.UiMem.Get("capnhat_hoi") == i.Version) return;   // mỗi bản chỉ hỏi một lần
                TorvoLia.UiMem.Set("capnhat_hoi", i.Version);
                if (AvaUi.Ask(Lang.T("Có bản Lorlefen mới (") + i.Version + Lang.T(", đang dùng ") + Updater.Current + ")." + (string.IsNullOrEmpty(i.Notes) ? "" : "\n\n" + i.Notes) + "\n\n" + Lang.T("Xem và cập nhật ngay?"), Lang.T("Cập nhật Lorlefen"), false) == true) ShowUpdate(i);
            });
        });
    }

    /// <summary>Trợ giúp ▸ Kiểm tra cập nhật… — xem bản mới, tải và hẹn cài khi người dùng bấm.</summary>
    public void ShowUpdate(Updater.Info? known = null)
    {
        var dlg = new AvaDialog { Title = "Cập nhật Lorlefen", SizeToContent = SizeToContent.WidthAndHeight, CanResize = false };
        var stack = new StackPanel { Width = 520, Spacing = 6 };
        stack.Children.Add(new TextBlock { Text = Lang.T("Phiên bản đang dùng: ") + (Updater.Current ?? Lang.T("bản dựng tay (không kiểm cập nhật)")) });
        var state = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold, Text = Lang.T("Đang kiểm tra bản mới…") };
        var notes = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim };
        var bar = new ProgressBar { Height = 14, Minimum = 0, Maximum = 1000, IsVisible = false, Margin = new Thickness(0, 4, 0, 0) };
        stack.Children.Add(state); stack.Children.Add(notes); stack.Children.Add(bar);
        var get = DlgUi.Btn("Tải và cài", true, false); get.IsEnabled = false; get.Name = "get";
        var close = DlgUi.Btn("Đóng", false, true); close.Name = "close";
        var st = new UpdateDialogState { d = dlg, state = state, notes = notes, getBtn = get, bar = bar, owner = this };
        close.Click += st.OnCloseClick; get.Click += st.OnGetClick; dlg.Closed += st.OnClosed;
        dlg.Content = DlgUi.Shell(stack, DlgUi.Bar(get, close), false);
        // bản nền vừa thấy có bản mới thì hiện sẵn, không kiểm lại
        if (known != null) st.Show(known);
        else Task.Run(() => Updater.Check()).ContinueWith(st.OnChecked);
        AvaUi.ShowModal(dlg, this);
        CmdBox.Focus();
    }

    /// <summary>Hẹn cài bản đã tải khi đóng Lorlefen (chỉ hẹn một lần).</summary>
    private void QueueInstall(string setupDir)
    {
        // Only one install is ever queued, so repeated downloads do not attach more than one
        // install handler to Closed.
        if (updateQueued) return;
        updateQueued = true;
        Closed += (_, _) =>
        {
            try { Updater.InstallAfterExit(setupDir, "", 0); } catch { }
        };
        statusInfo.Text = Lang.T("Bản cập nhật sẽ được cài khi đóng Lorlefen.");
    }

    /// <summary>Nhóm của lệnh theo vị trí trên ribbon — dùng tô màu biểu tượng; lệnh không có trên ribbon thuộc nhóm "chung".</summary>
    private static string CatOf(string? id)
    {
        // The map is built the first time it is needed. When a command appears in several ribbon
        // places, the first one found sets its category.
        if (catOf == null)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var tab in UiLayout.RibbonDef.Concat(UiLayout.AllContextTabs))
                foreach (var panel in tab.Skip(1))
                    foreach (var grp in panel.Skip(1))
                        foreach (var c in UiLayout.ColumnIds(grp))
                            if (!d.ContainsKey(c)) d[c] = UiLayout.Category(tab[0][0], panel[0]);
            catOf = d;
        }
        return id != null && catOf.TryGetValue(id, out var cat) ? cat : "chung";
    }

    /// <summary>Biểu tượng lệnh, tô theo màu nhóm của lệnh.</summary>
    private Control CmdIcon(string? id, double dip)
    {
        if (id == null || !UiCmds.TryGetValue(id, out var u))
            return IconOf(null, dip);
        return IconOf(u.Icon, dip, ThemeAva.Sk(Tok.CategorySk(CatOf(id))));
    }

    /// <summary>Nạp danh mục lệnh (CmdCatalog.tsv) và lệnh giao diện (UiCmds.tsv) từ tài nguyên nhúng.</summary>
    private void LoadCatalog()
    {
        // The catalogs load only once; a second call does nothing while Catalog has entries.
        if (Catalog.Count > 0) return;
        foreach (var line in ReadRes("Dalmerix.Studio.CmdCatalog.tsv"))
        {
            var c = line.Split('\t');
            if (c.Length >= 5)
                Catalog.Add(new CatCmd { Menu = c[0], Group = c[1], Code = c[2], Name = c[3], Typed = c[4],
                    Icon = c.Length > 5 ? c[5] : "", Desc = c.Length > 6 ? c[6] : "" });
        }
        foreach (var line in ReadRes("Dalmerix.Studio.UiCmds.tsv"))
        {
            var c = line.Split('\t');
            if (c.Length >= 7)
            {
                // An id that appears again replaces its earlier entry but keeps its first position
                // in the order.
                if (!UiCmds.ContainsKey(c[0])) uiOrder.Add(c[0]);  // thứ tự tsv = thứ tự đăng ký (menu/ribbon/bảng)
                UiCmds[c[0]] = new UiInfo { Id = c[0], Label = c[1], En = c[2], Typed = c[3], Icon = c[4],
                    Tip = c[5], Editor = c[6] == "E", Check = c.Length > 7 && c[7] == "C" };
            }
        }
    }

    /// <summary>
    /// Blank lines and lines starting with # are skipped. If the resource is missing or cannot be
    /// read, the lines read so far are returned, or none at all.
    /// </summary>
    private static IEnumerable<string> ReadRes(string name)
    {
        var list = new List<string>();
        try
        {
            using var st = typeof(MainWindow).Assembly.GetManifestResourceStream(name)!;
            using var rd = new System.IO.StreamReader(st, System.Text.Encoding.UTF8);
            string? ln;
            while ((ln = rd.ReadLine()) != null) if (ln.Length > 0 && ln[0] != '#') list.Add(ln);
        }
        catch { }
        return list;
    }

    /// <summary>
    /// LANG_ labels are shown as written, never translated, so each language name appears in its
    /// own language.
    /// </summary>
    public string LabelOf(string id) =>
        UiCmds.TryGetValue(id, out var u) ? (id.StartsWith("LANG_", StringComparison.Ordinal) ? u.Label
            : Lang.En && !string.IsNullOrEmpty(u.En) ? u.En : Lang.T(u.Label)) : id;

    private string TipOf(UiInfo u) => LabelOf(u.Id) + (!string.IsNullOrEmpty(u.Typed) ? "  (" + u.Typed + ")" : "")
        + (!string.IsNullOrEmpty(u.Tip) ? "\n" + Lang.T(u.Tip) : "");

    /// <summary>Biểu tượng lệnh với màu nhấn mặc định.</summary>
    private static Control IconOf(string? icon, double dip) => IconOf(icon, dip, IconAcc);

    /// <summary>Ảnh biểu tượng cỡ <paramref name="dip"/> (vẽ ở 2× điểm ảnh); không có ảnh thì trả ô trống cùng cỡ.</summary>
    private static Control IconOf(string? icon, double dip, SkiaSharp.SKColor acc)
    {
        Avalonia.Media.Imaging.Bitmap? bmp = null;
        // The bitmap is drawn at twice the size, for example 32 px for a 16 dip icon, so it stays
        // sharp on high-density screens.
        try { if (!string.IsNullOrEmpty(icon)) bmp = IconArt.Get(icon!, (int)Math.Round(dip * 2.0), IconFg, acc); } catch { }
        if (bmp != null)
            return new Image { Source = bmp, Width = dip, Height = dip };
        // An empty box of the same size keeps rows aligned when an icon is missing.
        return new Border { Width = dip, Height = dip };
    }

    private void RunUi(string id)
    {
        StartCmd(id);
        if (phoneRibbon && !ribbonMini) SetRibbonMini(true);  // ribbon kiểu điện thoại: thu gọn lại sau khi chạy lệnh
    }

    /// <summary>OP ▸ Giao diện ▸ Hiển thị Menu.</summary>
    public bool MenuBarOn => menuBarOn;

    public void SetMenuBar(bool on)
    {
        menuBarOn = on;
        if (mainMenu != null) mainMenu.IsVisible = on && !MacMenuActive;
        PlaceTopRow();
    }

    /// <summary>Nút ứng dụng đang nằm trên hàng thẻ ribbon.</summary>
    internal bool TopRowMerged => appBtn != null && ReferenceEquals(appBtn.Parent, ribbonHead);

    private void PlaceTopRow()
    {
        if (menuRow == null || ribbonHead == null || appBtn == null || qatPanel == null) return;
        // The menu row is used only when the menu is on and the macOS system menu is not in use;
        // otherwise the app button goes back to the ribbon tab row.
        bool gộp = menuBarOn && !MacMenuActive;
        void Rút(Control c) { if (c.Parent is Panel p) p.Children.Remove(c); }
        // The button is moved only when it is not already in the target row, so repeated calls do
        // not insert it twice.
        if (gộp && !ReferenceEquals(appBtn.Parent, menuRow))
        {
            Rút(appBtn); Rút(qatPanel);
            DockPanel.SetDock(appBtn, Dock.Left);
            menuRow.Children.Insert(0, appBtn);                 // hàng menu: ⚙ bên trái
            DockPanel.SetDock(qatPanel, Dock.Right);
            menuRow.Children.Insert(1, qatPanel);
        }
        else if (!gộp && !ReferenceEquals(appBtn.Parent, ribbonHead))
        {
            Rút(appBtn); Rút(qatPanel);                         // menu tắt: ⚙ và thanh truy cập nhanh về hàng thẻ ribbon
            DockPanel.SetDock(appBtn, Dock.Left);
            ribbonHead.Children.Insert(0, appBtn);
            DockPanel.SetDock(qatPanel, Dock.Right);
            // The quick-access panel goes in before tabRow so that it docks before the tab row
            // fills the rest of the space.
            ribbonHead.Children.Insert(ribbonHead.Children.IndexOf(tabRow), qatPanel);
        }
        menuRow.IsVisible = gộp;
        // xếp lại thẻ ribbon sau khi đổi chỗ
        Avalonia.Threading.Dispatcher.UIThread.Post(LayoutRibbonTabs, Avalonia.Threading.DispatcherPriority.Background);
    }

    private bool MacMenuActive => macMenuOn;
}
