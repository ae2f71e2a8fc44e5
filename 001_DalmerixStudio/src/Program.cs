/*
 * Runs the main window's document tabs, its discipline preview, its recent-files list and its
 * deferred memory trimming. Load wraps a drawing in a DocTab with its own editor. Activate saves
 * the outgoing tab's view and copies the incoming tab's document, editor, history and space into
 * the window's shared fields. CloseTab and ConfirmCloseAll ask before dropping modified work, and
 * RefreshDocTabs rebuilds the tab strip from Tabs after each change. BomonPreviewFor wraps
 * BomonPreviewImage, which counts entity states per discipline mode and then draws a fixed 660×500
 * SkiaSharp bitmap while holding RenderGate.Lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Tables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Measures the status bar in window coordinates and returns a readable summary. ok is true
    /// only if every check passes: the discipline button is visible and ends within the width, the
    /// aids panel starts at or after it (0.5 DIP slack), the menu button fits, the layout tab
    /// strip's extent exceeds its viewport, and the button text is drawn with a non-transparent
    /// solid brush at least 10 DIP wide.
    /// </summary>
    internal string StatusBarProbe(out bool ok)
    {
        // Forces a layout pass so the bounds reflect the current window size before anything is
        // measured.
        UpdateLayout();
        double w = ClientSize.Width;
        // When TranslatePoint finds no path to the window, right yields MaxValue and left yields
        // MinValue, so the fit checks that use them fail.
        Func<Control, double> right = c => { var p = c.TranslatePoint(new Point(c.Bounds.Width, 0), this); return p.HasValue ? p.Value.X : double.MaxValue; };
        Func<Control, double> left = c => { var p = c.TranslatePoint(new Point(0, 0), this); return p.HasValue ? p.Value.X : double.MinValue; };
        double dR = right(discBar), aL = left(aidsPanel), mR = right(statusMenuBtn);
        // With no layoutScroll, both widths are 0, so ld > lv is false and ok is false.
        double ld = layoutScroll?.Extent.Width ?? 0, lv = layoutScroll?.Viewport.Width ?? 0;
        bool txt = discBar.Foreground is ISolidColorBrush sb && sb.Color.A > 0 && discBar.Bounds.Width >= 10;
        ok = discBar.IsVisible && dR <= w + 0.5 && aL >= dR - 0.5 && mR <= w + 0.5 && ld > lv && txt;
        return "cửa sổ " + w.ToString("0") + " DIP: nút \"" + discBar.Content + "\" đến x " + dR.ToString("0") + ", phần công tắc từ " + aL.ToString("0") + ", nút ≡ đến " + mR.ToString("0") +
               "; dãy thẻ " + ld.ToString("0") + " / chỗ " + lv.ToString("0") + " DIP; chữ thấy được " + txt;
    }

    /// <summary>
    /// Returns null unless the current editor has a model scene and edits d. The returned function
    /// takes a mode and an assignment map and gives back the preview image and a caption with the
    /// counts.
    /// </summary>
    internal Func<int, Dictionary<string, string>, Tuple<Bitmap, string>> BomonPreviewFor(CadDocument d, DisciplineView.Prepared pre)
    {
        var ed = Ed;
        if (ed?.ModelCs == null || ed.Doc != d) return null;
        var cs = ed.ModelCs;
        return (mode, asg) =>
        {
            int vis, half, hid;
            // prof slots: 0 counting, 1 scene copy, 2 drawing, 3 lock wait (all in ms), 4 gen-2
            // collections during the call.
            var prof = new long[5]; int gc0 = GC.CollectionCount(2); var wall = System.Diagnostics.Stopwatch.StartNew(); long mem0 = GC.GetAllocatedBytesForCurrentThread();
            Bitmap img;
            using (var bmp = BomonPreviewImage(d, cs, mode, asg, pre, out vis, out half, out hid, prof))
            {
                img = AvaUi.ToBitmap(bmp);
                // The pixel at (1,1) is taken as background. Every third pixel in each direction
                // is marked ink when its summed RGB difference from that pixel exceeds 40. For
                // example, (60,35,41) against (30,35,41) differs by 30 and is not counted.
                int ink = 0; var c0 = bmp.GetPixel(1, 1);
                for (int yy = 0; yy < bmp.Height; yy += 3)
                    for (int xx = 0; xx < bmp.Width; xx += 3)
                    { var c = bmp.GetPixel(xx, yy); if (Math.Abs(c.Red - c0.Red) + Math.Abs(c.Green - c0.Green) + Math.Abs(c.Blue - c0.Blue) > 40) ink++; }
                LastPreviewInk = ink;
            }
            prof[4] = GC.CollectionCount(2) - gc0;
            // Shifting by 20 converts the allocated bytes to whole MiB, rounded down.
            LastPreviewProf = $"đếm {prof[0]}, chờ khóa {prof[3]}, phạm vi {prof[1]}, vẽ {prof[2]}, cả ảnh {wall.ElapsedMilliseconds}, GC2 {prof[4]}, cấp phát {(GC.GetAllocatedBytesForCurrentThread() - mem0) >> 20} MB";
            var vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
            return Tuple.Create(img, Lang.T(DisciplineView.Title(mode)) + ": " + Lang.T("hiện ") + vis.ToString("N0", vi) + Lang.T(" · mờ ") + half.ToString("N0", vi) + Lang.T(" · ẩn ") + hid.ToString("N0", vi) + Lang.T(" đối tượng"));
        };
    }
    /// <summary>
    /// Counting happens before the lock and rendering inside it, so other renderers are blocked
    /// only while the scene is copied and drawn. The caller owns the returned bitmap and must
    /// dispose it. prof is optional.
    /// </summary>
    internal static SkiaSharp.SKBitmap BomonPreviewImage(CadDocument doc, CadScene cs, int mode, Dictionary<string, string> asg, DisciplineView.Prepared pre, out int vis, out int half, out int hid, long[] prof = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (pre == null) pre = DisciplineView.Prepare(doc);
        // neut maps a count key to a state: 1 is hidden, 2 is half (dimmed), and any other value
        // is visible.
        var neut = DisciplineView.State(doc, mode, asg, pre);
        vis = 0; half = 0; hid = 0; int idnt = 0;
        foreach (var kv in pre.Counts)
        {
            int st = neut(kv.Key); idnt += kv.Value;
            if (st == 1) hid += kv.Value; else if (st == 2) half += kv.Value; else vis += kv.Value;
        }
        // Entities not covered by pre.Counts are counted as visible. For example, Total 1000 with
        // counted keys summing to 950 adds 50. Math.Max stops the figure going negative.
        vis += Math.Max(0, pre.Total - idnt);
        if (prof != null) { prof[0] = sw.ElapsedMilliseconds; sw.Restart(); }
        var bmp = new SkiaSharp.SKBitmap(660, 500);
        lock (RenderGate.Lock)
        {
            if (prof != null && prof.Length > 3) { prof[3] = sw.ElapsedMilliseconds; sw.Restart(); }
            // The extents come from an unfiltered view copy, so every mode is framed the same way.
            // They are cached in pre.Ext. When nothing is visible an empty array is cached, so
            // later calls skip drawing without measuring again.
            var ext = pre.Ext ?? (pre.Ext = cs.ViewCopy().VisibleExtents(out var a, out var c, out var b, out var d2) ? new double[] { a, c, b, d2 } : new double[0]);
            var sc = cs.ViewCopy(neut);
            if (prof != null) { prof[1] = sw.ElapsedMilliseconds; sw.Restart(); }
            using (var canvas = new SkiaSharp.SKCanvas(bmp))
            {
                canvas.Clear(new SkiaSharp.SKColor(0x1E, 0x23, 0x29));
                if (ext.Length == 4)
                {
                    // The margin is 3% of the larger side. Extents of 0..200 by 0..100 give a
                    // margin of 6 on every side.
                    double pad = Math.Max(ext[2] - ext[0], ext[3] - ext[1]) * 0.03;
                    var fv = new ViewXf { W = 660, H = 500 };
                    fv.Fit(ext[0] - pad, ext[1] - pad, ext[2] + pad, ext[3] + pad);
                    SceneRenderer.Render(canvas, sc, fv);
                }
                canvas.Flush();
            }
            if (prof != null) prof[2] = sw.ElapsedMilliseconds;
        }
        return bmp;
    }

    void UpdateDisciplineBtn()
    {
        if (discBar == null) return;
        // The button is shown only in model space, with no paper layout and no block being edited.
        discBar.IsVisible = Ed != null && CurLayout == null && Ed.BlockEdit == null;
        discBar.Content = Lang.T("Bộ môn: ") + Lang.T(DisciplineView.Title(Ed != null ? Ed.Discipline : 0)) + "  ▾";
    }

    Control BuildDocTabs()
    {
        docTabs = new StackPanel { Orientation = Orientation.Horizontal };
        var bar = new Border { Background = BarBg, Height = 30, BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0) };
        var scroll = new ScrollViewer { Content = docTabs, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        bar.Child = scroll;
        return bar;
    }

    /// <summary>
    /// A tab with no file path, no modifications and no entities. Load replaces such a tab in place
    /// instead of adding a new one.
    /// </summary>
    static bool Untouched(DocTab t)
    {
        return t != null && string.IsNullOrEmpty(t.Path) && !t.Ed.Modified
            && !System.Linq.Enumerable.Any(t.Doc.Entities);
    }

    /// <summary>
    /// Clears and recreates every tab control from Tabs. " *" marks modified drawings and "◨" marks
    /// RightTab.
    /// </summary>
    void RefreshDocTabs()
    {
        if (docTabs == null) return;
        docTabs.Children.Clear();
        foreach (var t in Tabs)
        {
            var tab = t; bool on = t == Cur;
            var name = new TextBlock { Text = t.Name + (t.Ed.Modified ? " *" : "") + (t == RightTab ? "  ◨" : ""), VerticalAlignment = VerticalAlignment.Center, FontSize = 12,
                Foreground = on ? Brushes.White : Dim, Margin = new Thickness(10, 0, 6, 0), MaxWidth = 220, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
            var close = new Button { Content = "×", FontSize = 12, Padding = new Thickness(5, 0, 5, 1), MinHeight = 18, MinWidth = 18, Background = Brushes.Transparent, Foreground = Dim,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
            // Tab buttons are not focusable, so a click leaves keyboard input with CmdBox.
            close.Focusable = false;
            close.Click += (s, e) => { CloseTab(tab); CmdBox.Focus(); e.Handled = true; };
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(name); panel.Children.Add(close);
            var border = new Border { Background = on ? PanelBg : Brushes.Transparent, BorderBrush = on ? Accent : Brushes.Transparent, BorderThickness = new Thickness(0, 2, 0, 0),
                Margin = new Thickness(1, 0, 1, 0), Child = panel, Cursor = new Cursor(StandardCursorType.Hand) };
            ToolTip.SetTip(border, string.IsNullOrEmpty(t.Path) ? t.Name : t.Path);
            border.PointerPressed += (s, e) =>
            {
                // Middle button closes and left button activates. Right button opens the tab menu
                // and returns early, so CmdBox does not take focus away from the menu.
                var up = e.GetCurrentPoint(border).Properties.PointerUpdateKind;
                if (up == PointerUpdateKind.MiddleButtonPressed) CloseTab(tab);
                else if (up == PointerUpdateKind.LeftButtonPressed) Activate(tab);
                else if (up == PointerUpdateKind.RightButtonPressed) { DocTabMenu(tab, border); e.Handled = true; return; }
                CmdBox.Focus();
            };
            docTabs.Children.Add(border);
        }
        var add = new Button { Content = "+", FontSize = 14, Padding = new Thickness(8, 0, 8, 1), MinHeight = 22, Background = Brushes.Transparent, Foreground = Dim,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        add.Focusable = false;
        ToolTip.SetTip(add, Lang.T("Bản vẽ mới (Ctrl+N)"));
        add.Click += (s, e) => { NewDrawing(); CmdBox.Focus(); };
        docTabs.Children.Add(add);
    }

    /// <summary>
    /// Wraps d in a new DocTab and editor and makes it current. Each Changed event is routed
    /// through UiDo. It refreshes the view, prompt, properties and browser only while this tab is
    /// current, and always redraws the tab strip.
    /// </summary>
    public void Load(CadDocument d, string name, string path, CadScene cs = null)
    {
        // Registers the file path with XrefCache for this document, so it happens only when a path
        // is given.
        if (!string.IsNullOrEmpty(path)) XrefCache.SetHost(d, path);
        var t = new DocTab { Doc = d, Name = name, Path = path ?? "" };
        t.Ed = new CadEditor(d, cs ?? CadScene.From(d, name)) { AfterStep = KtLinkAuto.Run };
        t.Ed.Changed += () => UiDo(() =>
        {
            if (Cur == t)
            {
                RefreshAfterLayoutOp();
                View.InvalidateScene(); UpdatePrompt(); RefreshProps(); BrowserDirty(); Model3Changed();
                PlanFollow(t);
            }
            RefreshDocTabs();
        });
        TrackChanges(t);
        // An untouched current tab gives its slot in Tabs to the new tab, keeping its position.
        // Cur is cleared first, so Activate does not save the discarded tab's view.
        if (Cur != null && Untouched(Cur))
        {
            var tt = Cur;
            Tabs[Tabs.IndexOf(Cur)] = t;
            Cur = null; ForgetTab(tt);
        }
        else Tabs.Add(t);
        Activate(t);
        AddHistory("Đã mở " + name + " — " + System.Linq.Enumerable.Count(d.Entities) + " đối tượng");
    }

    /// <summary>
    /// Matches tabs by full path, ignoring case. If path cannot be resolved, the raw string is
    /// compared instead.
    /// </summary>
    public DocTab TabOf(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        string full;
        try { full = Path.GetFullPath(path); } catch { full = path; }
        return Tabs.FirstOrDefault(t => !string.IsNullOrEmpty(t.Path) && string.Equals(Path.GetFullPath(t.Path), full, StringComparison.OrdinalIgnoreCase));
    }

    public void Activate(DocTab tab)
    {
        if (tab == null) return;
        var fromTab = Cur;
        // Cancels any running command, escaping a second time for nested states. Errors are
        // ignored so switching tabs cannot be blocked.
        if (!Ctl.IsIdle) { try { Ctl.Escape(); if (!Ctl.IsIdle) Ctl.Escape(); } catch { } }
        if (Cur != null && Cur != tab) { try { ScriptCmds.LayerWindowClose(); } catch { } }
        // The outgoing view is saved only if the tab is still open and the view has a positive
        // width and scale. While working inside a paper viewport, the paper view is saved rather
        // than the model view.
        if (Cur != null && Cur != tab && Tabs.Contains(Cur) && View.View.W > 0 && View.View.K > 0)
        {
            var v = InMspace ? View.Paper.Pv : View.View;
            Cur.Cx = v.Cx; Cur.Cy = v.Cy; Cur.K = v.K; Cur.HasView = true; Cur.Layout = CurLayout;
            Cur.LastNote = lastNote;
            SaveSpaceView(false);
        }
        Cur = tab;
        Doc = tab.Doc;
        Ed = tab.Ed;
        DocName = tab.Name;
        DocPath = tab.Path;
        history = tab.History;
        Ctl.Attach(Ed, View.View);
        try
        {
            SceneRenderer.ShowLineWeights = Doc.Header.DisplayLineWeight;
            // Grid and snap settings come from the "*Active" viewport table entry. Spacings at or
            // below 1e-9 are ignored, and the grid falls back to the snap unit.
            var vp = System.Linq.Enumerable.FirstOrDefault(Doc.VPorts, v => string.Equals(v.Name, "*Active", StringComparison.OrdinalIgnoreCase));
            if (vp != null)
            {
                Ctl.GridOn = vp.ShowGrid;
                Ctl.SnapGridOn = vp.SnapOn;
                if (vp.SnapSpacing.X > 1e-9) Ctl.SnapUnit = vp.SnapSpacing.X;
                Ctl.GridUnit = vp.GridSpacing.X > 1e-9 ? vp.GridSpacing.X : Ctl.SnapUnit;
                if (vp.MinorGridLinesPerMajorGridLine > 0) Ctl.GridMajor = vp.MinorGridLinesPerMajorGridLine;
            }
        }
        catch { }
        PaperInfo pi = null;
        CurLayout = null;
        try
        {
            // In block edit the saved layout is kept as is. Otherwise the saved layout is restored
            // only if it still exists in Doc.Layouts, building its PaperInfo; any other case uses
            // model space. On failure, model space is used with no paper info.
            if (Ed.BlockEdit != null) CurLayout = tab.Layout;
            else if (tab.Layout != null && tab.Layout.AssociatedBlock != null && System.Linq.Enumerable.Any(Doc.Layouts, l => l == tab.Layout))
            { Ed.SetSpace(tab.Layout.AssociatedBlock); pi = PaperInfo.Of(tab.Layout, Ed.ModelCs, Ed.Cs); CurLayout = tab.Layout; }
            else Ed.SetSpace(Doc.ModelSpace);
        }
        catch { CurLayout = null; pi = null; }
        Ctl.PaperMode = pi != null;
        Ctl.LightBg = pi != null;
        View.Paper = pi;
        if (tab.HasView) View.SetScene(Ed.Cs.Scene, tab.Cx, tab.Cy, tab.K);
        else View.SetScene(Ed.Cs.Scene);
        // The saved active viewport is entered again only if it is still owned by this layout's
        // block. If entering fails, it is cleared.
        if (pi != null && tab.ActiveVp != null && ((ACadSharp.CadObject)tab.ActiveVp).Owner == tab.Layout.AssociatedBlock)
        {
            try { EnterMspace(tab.ActiveVp, true, true); } catch { tab.ActiveVp = null; }
        }
        else if (Ed.BlockEdit == null)
        {
            tab.ActiveVp = null;
        }
        lastNote = Ctl.Message;
        lastX = double.NaN;
        // Shows only the last 200 history entries.
        historyText.Text = string.Join("\n", System.Linq.Enumerable.Skip(history, Math.Max(0, history.Count - 200)));
        SyncAids();
        RefreshLayoutTabs();
        UpdateVpInfo();
        RefreshDocTabs();
        UpdatePrompt();
        RefreshProps();
        Live3DSessionChanged();
        BrowserDirty();
        AssistDocChanged();
        Exit3D();
        RefreshRibbonState();
        try { SplitAfterActivate(fromTab); } catch { }
    }

    /// <summary>
    /// Returns false when closing is refused: a regeneration is running or the user cancels.
    /// Returns true for a null or unknown tab.
    /// </summary>
    public bool CloseTab(DocTab tab, bool ask = true)
    {
        if (tab == null || !Tabs.Contains(tab)) return true;
        if (regenBusy) { AddHistory("Đang dựng lại hình — đợi xong rồi đóng bản vẽ"); return false; }
        if (ask && tab.Ed.Modified)
        {
            Activate(tab);
            var ans = AvaUi.Ask(Lang.T("Lưu thay đổi của ") + "\"" + tab.Name + "\"?", "Lorlefen");
            // A null answer is cancel. A true answer saves, and a failed save aborts the close. A
            // false answer discards the changes.
            if (ans == null) return false;
            if (ans == true && !Save(false)) return false;
        }
        int i = Tabs.IndexOf(tab);
        Tabs.RemoveAt(i);
        try { SplitTabClosed(tab); } catch { }
        ForgetTab(tab);
        if (Cur == tab) Cur = null;
        // Closing the last tab creates a fresh empty drawing, so Tabs never stays empty.
        if (Tabs.Count == 0)
        {
            EndTourIfTab(tab);
            NewDrawing();
            if (!NoClosePrompt) ShowStartPage();
            TrimMemoryLater();
            return true;
        }
        // Activates the tab now at the removed index, or the new last tab. With three tabs,
        // closing index 2 leaves two, and Min(2,1) picks index 1.
        if (Cur == null) Activate(Tabs[Math.Min(i, Tabs.Count - 1)]);
        else RefreshDocTabs();
        TrimMemoryLater();
        return true;
    }

    /// <summary>
    /// Debounces: each call restarts a 2.5 s timer. When it fires it forces a blocking, compacting
    /// gen-2 collection. It skips this when all tabs together hold more than 600000 scene items, a
    /// file is opening, or a command is active.
    /// </summary>
    void TrimMemoryLater()
    {
        if (trimTimer == null)
        {
            trimTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            trimTimer.Tick += (s, e) =>
            {
                trimTimer.Stop();
                long total = 0;
                foreach (var t in Tabs)
                    try { total += t.Ed?.ModelCs?.Scene?.Items.Count ?? 0; } catch { }
                if (total > 600000 || OpenBusy > 0 || !Ctl.IsIdle) return;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try { GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true); } catch { }
                LastTrimMs = sw.Elapsed.TotalMilliseconds;
                Trims++;
            };
        }
        trimTimer.Stop();
        trimTimer.Start();
    }

    public void NextTab(int d)
    {
        if (Tabs.Count < 2 || Cur == null) return;
        // Adding Count keeps the index non-negative. With index 0, d = -1 and 3 tabs, (0 - 1 + 3)
        // % 3 = 2, the last tab.
        int i = (Tabs.IndexOf(Cur) + d + Tabs.Count) % Tabs.Count;
        Activate(Tabs[i]);
    }

    bool ConfirmCloseAll()
    {
        // Loops over a snapshot, because Activate and Save may change Tabs. A cancel or a failed
        // save stops the loop and returns false.
        foreach (var t in Tabs.ToList())
        {
            if (!t.Ed.Modified) continue;
            Activate(t);
            var ans = AvaUi.Ask(Lang.T("Lưu thay đổi của ") + "\"" + t.Name + "\"?", "Lorlefen");
            if (ans == null) return false;
            if (ans == true && !Save(false)) return false;
        }
        return true;
    }

    /// <summary>
    /// Reads one path per line, trims and rebases each, drops blanks and case-insensitive
    /// duplicates (keeping the first), and caps the list at RecentMax. Any error yields an empty
    /// list.
    /// </summary>
    public static List<string> RecentList()
    {
        try
        {
            if (!File.Exists(RecentPath)) return new List<string>();
            return File.ReadAllLines(RecentPath, Encoding.UTF8)
                .Select(l => Rebase(l.Trim()))
                .Where(l => l.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(RecentMax).ToList();
        }
        catch { return new List<string>(); }
    }

    static string Rebase(string p)
    {
        // Acts only on iOS, and only for a stored path that no longer exists. The part after
        // "/Documents/" is moved under the current Documents folder and used if that file exists.
        if (p.Length == 0 || !OperatingSystem.IsIOS() || File.Exists(p)) return p;
        int k = p.IndexOf("/Documents/", StringComparison.Ordinal);
        if (k < 0) return p;
        try
        {
            var alt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), p.Substring(k + "/Documents/".Length));
            return File.Exists(alt) ? alt : p;
        }
        catch { return p; }
    }

    /// <summary>
    /// Moves path to the front of the list, removing case-insensitive duplicates. Files under
    /// RecoverDir are never recorded. The list is written as UTF-8 without a byte-order mark, and
    /// all errors are ignored.
    /// </summary>
    public void AddRecent(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            path = Path.GetFullPath(path);
            if (path.StartsWith(Path.GetFullPath(RecoverDir), StringComparison.OrdinalIgnoreCase)) return;
            var list = RecentList();
            list.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, path);
            Directory.CreateDirectory(Path.GetDirectoryName(RecentPath));
            File.WriteAllLines(RecentPath, list.Take(RecentMax), new UTF8Encoding(false));
        }
        catch { }
    }

    MenuItem BuildRecentMenu(MenuItem fileMenu)
    {
        recentMenu = new MenuItem { Header = Lang.T("Bản vẽ gần đây") };
        var first = new MenuItem { Header = Lang.T("(chưa có)"), IsEnabled = false };
        recentMenu.Items.Add(first);
        // The list is rebuilt only when the File menu itself opens. The Source check ignores
        // opening events that bubble up from its submenus.
        fileMenu.SubmenuOpened += (s, e) => { if (e.Source == fileMenu) FillRecent(); };
        return recentMenu;
    }
    public List<KeyValuePair<string, bool>> FillRecent() => FillRecentInto(recentMenu);
}
