/*
 * Saves and restores the window's UI state as key=value lines in the text file at UiStatePath.
 * This covers drafting aids, pick and snap sizes, UI scale, theme, ribbon, workspace and the last
 * normal window bounds. UiStateNow gathers the current values, SaveUiState merges them into the
 * existing file, and LoadUiState parses them back with range checks. Window placement is tracked
 * as the window moves and resizes, and it is restored only when it overlaps a screen. The file
 * also runs a usability trial, in which a 400 ms timer and a CommandEnded handler record per-task
 * counters against task lists whose Done checks inspect the trial tab's entities or the commands
 * run.
 */
using Avalonia;
using Avalonia.Controls;
using Clipper2Lib;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Static, so the scale can be read without a window instance. It returns 100 when the file is
    /// missing, unreadable, or holds a percentage that is not listed in OptionsDialog.UiScales, so
    /// "cogiaodien=130" gives 100 unless 130 is one of the listed scales.
    /// </summary>
    private static int SavedUiScale()
    {
        try
        {
            if (!File.Exists(UiStatePath)) return 100;
            foreach (var line in File.ReadAllLines(UiStatePath))
            {
                // Splitting with a limit of two keeps any further '=' inside the value, and lines
                // without '=' give a single part and are skipped.
                var kv = line.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && kv[0].Trim() == "cogiaodien" && int.TryParse(kv[1].Trim(), out int pct) && Array.IndexOf(OptionsDialog.UiScales, pct) >= 0) return pct;
            }
        }
        catch { }
        return 100;
    }

    public int UiScalePct => uiScale;
    internal IReadOnlyList<LayoutTransformControl> ScaledPartsForTest => scaledParts;
    internal Menu MainMenuForTest => mainMenu;

    public void SetUiScale(int pct)
    {
        // An unlisted percentage is not rejected but falls back to 100.
        if (Array.IndexOf(OptionsDialog.UiScales, pct) < 0) pct = 100;
        uiScale = pct;
        // For example, 125 gives k = 1.25, which becomes both the horizontal and vertical factor
        // of every scaled part's layout transform.
        double k = pct / 100.0;
        UiScaleAva.K = k;
        UiScaleAva.Hook();
        foreach (var part in scaledParts) part.LayoutTransform = new ScaleTransform(k, k);
        UiScaleAva.Apply();
    }

    /// <summary>
    /// Builds the ordered key/value list that SaveUiState writes. Flags become "1" or "0", and the
    /// theme becomes "hethong" when it follows the system, otherwise "sang" or "toi" depending on
    /// lightUi.
    /// </summary>
    private List<KeyValuePair<string, string>> UiStateNow()
    {
        static KeyValuePair<string, string> kv(string k, string v) => new(k, v);
        var list = new List<KeyValuePair<string, string>>
        {
            kv("batdiem", Ctl.SnapOn ? "1" : "0"),
            kv("vuonggoc", Ctl.OrthoOn ? "1" : "0"),
            kv("osmode", Ctl.OsMode.ToString(UCI)),
            kv("docuc", Ctl.PolarOn ? "1" : "0"),
            kv("docuc_goc", Ctl.PolarInc.ToString("0.####", UCI)),
            kv("dotheo", Ctl.OTrackOn ? "1" : "0"),
            kv("nhapdong", Ctl.DynOn ? "1" : "0"),
            kv("chuthap2", Ctl.CursorSize.ToString(UCI)),
            kv("chuotphai", RightClickMode.ToString(UCI)),
            kv("tuluu", Ctl.SaveTime.ToString(UCI)),
            kv("obchon", EditController.PickPx.ToString("0.##", UCI)),
            kv("obatdiem", EditController.SnapPx.ToString("0.##", UCI)),
            kv("conam", EditController.GripPx.ToString("0.##", UCI)),
            kv("codaubat", EditController.MarkerPx.ToString("0.##", UCI)),
            kv("cogiaodien", uiScale.ToString(UCI)),
            kv("chude", themeAuto ? "hethong" : lightUi ? "sang" : "toi"),
        };
        // The placement key is left out when there are no acceptable bounds, so SaveUiState keeps
        // any placement line already in the file unchanged.
        if (PlacementNow() != null) list.Add(kv("cuaso_ava", PlacementNow()!));
        // A ribbon index outside UiLayout.RibbonDef is saved as 0, so the range check in
        // LoadUiState accepts it.
        list.Add(kv("ribbon_ava", RibbonTab < UiLayout.RibbonDef.Length ? RibbonTab.ToString(UCI) : "0"));
        list.Add(kv("ribbon_thu_ava", RibbonMini ? "1" : "0"));
        list.Add(kv("thanhmenu_ava", MenuBarOn ? "1" : "0"));
        list.Add(kv("bang_rong_ava", SideWidth.ToString("0", UCI)));
        list.Add(kv("khonggian_ava", WorkspaceName));
        list.Add(kv("thenangcao_ava", WorkspaceAdvanced ? "1" : "0"));
        list.Add(kv("trangthai_an_ava", StatusHiddenText));
        return list;
    }

    /// <summary>
    /// Each call adds new handlers for moves and for client-size or window-state changes, and they
    /// all feed NotePlacement.
    /// </summary>
    private void TrackPlacement()
    {
        PositionChanged += (_, _) => NotePlacement();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == ClientSizeProperty || e.Property == WindowStateProperty) NotePlacement();
        };
    }

    private void NotePlacement()
    {
        // Bounds are recorded only in the Normal state with a laid-out width, so a maximized or
        // minimized window never overwrites the size the window returns to.
        if (WindowState != WindowState.Normal || ClientSize.Width < 2) return;
        normPos = Position;
        normW = ClientSize.Width;
        normH = ClientSize.Height;
        normKnown = true;
    }

    /// <summary>
    /// Produces "x,y,w,h,m" with width and height rounded to integers and m = 1 when maximized, for
    /// example "100,50,1280,800,0". It returns null when no bounds are known or PlacementOk rejects
    /// them.
    /// </summary>
    private string? PlacementNow()
    {
        if (!normKnown) NotePlacement();
        if (!normKnown || !PlacementOk(normPos.X, normPos.Y, normW, normH)) return null;
        var nums = new[] { normPos.X, normPos.Y, (int)Math.Round(normW), (int)Math.Round(normH) };
        return string.Join(",", nums.Select(d => d.ToString(UCI))) + "," + (WindowState == WindowState.Maximized ? "1" : "0");
    }

    private bool PlacementOk(int x, int y, double w, double h)
    {
        // The negated comparisons also reject NaN. Size must be at least 600 × 400 and below 20000
        // on each side.
        if (!(w >= 600) || !(h >= 400) || !(w < 20000) || !(h < 20000)) return false;
        try
        {
            var all = Screens?.All;
            if (all == null || all.Count == 0) return false;
            // Width and height are multiplied by the screen's Scaling to compare in pixels, and
            // one screen with at least 160 × 100 of overlap is enough. For example, x = 1900 with
            // w = 800 on a 1920-wide screen at scaling 1 gives ox = 1920 − 1900 = 20, so that
            // screen does not count.
            foreach (var s in all)
            {
                double sc = s.Scaling > 0 ? s.Scaling : 1;
                var b = s.Bounds;
                double ox = Math.Min(x + w * sc, b.X + b.Width) - Math.Max(x, b.X);
                double oy = Math.Min(y + h * sc, b.Y + b.Height) - Math.Max(y, b.Y);
                if (ox >= 160 && oy >= 100) return true;
            }
        }
        catch { }
        // Having no screens, or any exception while reading them, counts as not visible.
        return false;
    }

    private void RestorePlacement(string v)
    {
        var parts = (v ?? "").Split(',');
        // Fewer than four fields, or a field that does not parse, leaves the startup placement
        // untouched.
        if (parts.Length < 4
            || !int.TryParse(parts[0], NumberStyles.Integer, UCI, out int x)
            || !int.TryParse(parts[1], NumberStyles.Integer, UCI, out int y)
            || !double.TryParse(parts[2], NumberStyles.Float, UCI, out double w)
            || !double.TryParse(parts[3], NumberStyles.Float, UCI, out double h)) return;
        if (!PlacementOk(x, y, w, h)) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = new PixelPoint(x, y);
        Width = w;
        Height = h;
        // The normal bounds are stored here so PlacementNow can save them again before any move or
        // resize event fires.
        normPos = Position;
        normW = w;
        normH = h;
        normKnown = true;
        // Maximizing happens after the normal bounds are set, so un-maximizing returns to the
        // saved size.
        if (parts.Length > 4 && parts[4] == "1") WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Used when there is no state file or no saved workspace: the "Kiến trúc" workspace without
    /// advanced mode, with the menu bar hidden except on macOS.
    /// </summary>
    private void NewUiDefaults()
    {
        SetWorkspace("Kiến trúc", false);
        if (!OperatingSystem.IsMacOS()) SetMenuBar(false);
    }

    /// <summary>
    /// Returns how many drafting-aid and size settings were accepted, plus one for the workspace.
    /// Placement, ribbon, side width, scale and status entries are applied but not counted. An
    /// exception stops further applying and returns the count reached so far.
    /// </summary>
    public int LoadUiState()
    {
        int n = 0;
        try
        {
            if (!File.Exists(UiStatePath)) { NewUiDefaults(); return 0; }
            var map = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(UiStatePath))
            {
                var kv = line.Split(new[] { '=' }, 2);
                // A later line with the same key overwrites an earlier one.
                if (kv.Length == 2) map[kv[0].Trim()] = kv[1].Trim();
            }
            string? s;
            int i;
            double d;
            // For batdiem, any value other than "0" turns snapping on, while the other flags need
            // exactly "1".
            if (map.TryGetValue("batdiem", out s)) { Ctl.SnapOn = s != "0"; n++; }
            if (map.TryGetValue("vuonggoc", out s)) { Ctl.OrthoOn = s == "1"; n++; }
            // The mask keeps only the low ten bits, so 1500 becomes 476.
            if (map.TryGetValue("osmode", out s) && int.TryParse(s, out i)) { Ctl.OsMode = i & 1023; n++; }
            if (map.TryGetValue("docuc", out s)) { Ctl.PolarOn = s == "1"; n++; }
            if (map.TryGetValue("docuc_goc", out s) && double.TryParse(s, NumberStyles.Float, UCI, out d) && d > 0) { Ctl.PolarInc = d; n++; }
            if (map.TryGetValue("dotheo", out s)) { Ctl.OTrackOn = s == "1"; n++; }
            if (map.TryGetValue("nhapdong", out s)) { Ctl.DynOn = s == "1"; n++; }
            if (map.TryGetValue("chuthap2", out s) && int.TryParse(s, out i) && i >= 1 && i <= 100) { Ctl.CursorSize = i; n++; }
            if (map.TryGetValue("chuotphai", out s) && int.TryParse(s, out i) && i >= 0 && i <= 2) { RightClickMode = i; n++; }
            if (map.TryGetValue("tuluu", out s) && int.TryParse(s, out i) && i >= 0 && i <= 600) { Ctl.SaveTime = i; n++; }
            if (map.TryGetValue("obchon", out s) && double.TryParse(s, NumberStyles.Float, UCI, out d) && d >= 1 && d <= 50) { EditController.PickPx = d; n++; }
            if (map.TryGetValue("obatdiem", out s) && double.TryParse(s, NumberStyles.Float, UCI, out d) && d >= 1 && d <= 50) { EditController.SnapPx = d; n++; }
            if (map.TryGetValue("conam", out s) && double.TryParse(s, NumberStyles.Float, UCI, out d) && d >= 1 && d <= 50) { EditController.GripPx = d; n++; }
            if (map.TryGetValue("codaubat", out s) && double.TryParse(s, NumberStyles.Float, UCI, out d) && d >= 2 && d <= 20) { EditController.MarkerPx = d; n++; }
            // Placement is skipped while NoClosePrompt is set.
            if (map.TryGetValue("cuaso_ava", out s) && !NoClosePrompt) RestorePlacement(s);
            if (map.TryGetValue("ribbon_ava", out s) && int.TryParse(s, out i) && i >= 0 && i < UiLayout.RibbonDef.Length) SelectRibbonTab(i);
            if (map.TryGetValue("ribbon_thu_ava", out s)) SetRibbonMini(s == "1");
            if (map.TryGetValue("thanhmenu_ava", out s)) SetMenuBar(s != "0");
            if (map.TryGetValue("bang_rong_ava", out s) && double.TryParse(s, NumberStyles.Float, UCI, out d)) SideWidth = d;
            // The scale is reapplied only when it differs from the current one.
            if (map.TryGetValue("cogiaodien", out s) && int.TryParse(s, out i) && Array.IndexOf(OptionsDialog.UiScales, i) >= 0 && i != uiScale) SetUiScale(i);
            if (map.TryGetValue("trangthai_an_ava", out s)) LoadStatusHidden(s);
            if (map.TryGetValue("khonggian_ava", out s))
            {
                SetWorkspace(s, map.TryGetValue("thenangcao_ava", out var adv) && adv == "1");
                n++;
            }
            else NewUiDefaults();
            // Ortho and polar are never left on together after loading; ortho wins.
            if (Ctl.OrthoOn && Ctl.PolarOn) Ctl.PolarOn = false;
            SyncAids();
        }
        catch { }
        return n;
    }

    /// <summary>
    /// Lines whose key is produced now are rewritten in place with the new value once, and later
    /// duplicates of that key are dropped. Other lines, including unknown keys and keys not
    /// produced this time, are kept verbatim, and new keys are appended. It returns false on any
    /// exception.
    /// </summary>
    public bool SaveUiState()
    {
        try
        {
            var now = UiStateNow();
            var keys = new HashSet<string>(now.Select(k => k.Key));
            var old = File.Exists(UiStatePath) ? File.ReadAllLines(UiStatePath).ToList() : new List<string>();
            var lines = new List<string>();
            var written = new HashSet<string>();
            foreach (var line in old)
            {
                int eq = line.IndexOf('=');
                // A line starting with '=' or lacking one has no key and is copied unchanged.
                string? key = eq > 0 ? line.Substring(0, eq).Trim() : null;
                if (key != null && keys.Contains(key))
                {
                    if (written.Add(key)) lines.Add(key + "=" + now.First(k => k.Key == key).Value);
                }
                else lines.Add(line);
            }
            foreach (var kv in now)
                if (!written.Contains(kv.Key)) lines.Add(kv.Key + "=" + kv.Value);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(UiStatePath)!);
            // The file is written as UTF-8 without a byte-order mark.
            File.WriteAllLines(UiStatePath, lines, new UTF8Encoding(false));
            return true;
        }
        catch { return false; }
    }

    private void SetLanguage(bool en)
    {
        // A failure to store the choice is swallowed, and the history message still appears.
        try { TorvoLia.UiMem.Set("ava_lang", en ? "en" : "vi"); } catch { }
        AddHistory(en ? "Language: English — takes effect the next time Lorlefen starts" : "Ngôn ngữ: Tiếng Việt — có hiệu lực khi mở lại Lorlefen");
    }

    internal bool UxActive => ux != null;
    internal int UxIndex => ux == null ? -1 : uxIdx;
    internal string? UxKind => ux == null ? null : uxKind;
    /// <summary>
    /// One character per task: "x" when the result is "xong", "." when there is no result yet, "-"
    /// for any other result. For example, "xx-.." means two done, one ended otherwise and two
    /// pending.
    /// </summary>
    internal string UxState => ux == null ? "" : string.Concat(ux.Select(t => t.Result == "xong" ? "x" : t.Result == null ? "." : "-"));
    internal void TestUxBegin() => UxBeginTimer();
    internal void TestUxTick() => UxTick();
    internal void TestUxSkip() => UxSkip();
    internal void TestUxStop() => UxStop();
    /// <summary>
    /// Null unless a trial is running with a valid index, so the counters below record nothing
    /// outside an active task.
    /// </summary>
    private UxTask? UxCur => (ux != null && uxRunning && uxIdx >= 0 && uxIdx < ux.Count) ? ux[uxIdx] : null;
    private void UxFindOpened() { var c = UxCur; if (c != null) c.FindOpens++; }
    /// <summary>
    /// Records each non-blank search as "query → choice", with a placeholder when nothing was
    /// picked.
    /// </summary>
    private void UxQuery(string q, string? picked) { var c = UxCur; if (c != null && !string.IsNullOrWhiteSpace(q)) c.Queries.Add(q.Trim() + " → " + (picked ?? "(không chọn)")); }
    private void UxHelp() { var c = UxCur; if (c != null) c.Help++; }
    private void UxTabClick() { var c = UxCur; if (c != null) c.Tabs++; }

    private void UxHistory(string s)
    {
        var c = UxCur;
        if (c == null || s == null) return;
        // Unknown commands are counted from the prefix of the history message text.
        if (s.StartsWith("Không biết lệnh", StringComparison.Ordinal) || s.StartsWith("Lệnh AutoCAD \"", StringComparison.Ordinal)) c.Unknown++;
    }

    private static string UxTitle(string kind) => kind == "kt" ? "Kiến trúc" : kind == "kc" ? "Kết cấu" : kind == "qs" ? "Khối lượng (QS)" : "2D cơ bản";

    /// <summary>
    /// Any start page, tour or earlier trial is closed first. An empty or null kind falls through
    /// to a new blank drawing.
    /// </summary>
    public void StartUx(string kind)
    {
        HideStartPage(); EndTour(); UxEnd();
        kind ??= "";
        // Khối lượng bắt đầu từ một bản vẽ mẫu đã lưu sẵn, không phải một bản vẽ trống.
        if (kind == "qs")
        {
            var samples = SampleFiles();
            // Prefers the first sample whose name contains "5x14", otherwise the first sample. A
            // copy is opened so the trial does not change the sample itself.
            string? pick = samples.FirstOrDefault(f => f.IndexOf("5x14", StringComparison.OrdinalIgnoreCase) >= 0) ?? samples.FirstOrDefault();
            string? copy = pick != null ? SampleCopyOf(pick) : null;
            if (copy != null)
            {
                // The trial begins after opening completes, posted back to the UI thread, on the
                // copy's tab or else the current tab.
                _ = OpenPath(copy, true).ContinueWith(_ => Dispatcher.UIThread.Post(() => UxBegin(kind, TabOf(copy) ?? Cur!)));
                return;
            }
        }
        NewDrawing(); UxBegin(kind, Cur!);
    }

    private List<UxTask> UxTasks(string kind)
    {
        // Reads uxTab each time it is called, so every Done check sees the trial tab's current
        // entities, and an empty sequence when there is no tab or document.
        IEnumerable<ACadSharp.Entities.Entity> ents() => uxTab?.Doc?.Entities ?? Enumerable.Empty<ACadSharp.Entities.Entity>();
        // Accepts closed four-vertex polylines whose bounding box is 6000 by 4000 in either
        // orientation, within 60 on the long side and 40 on the short side. For example, 6050 ×
        // 3970 passes and 4000 × 6000 passes.
        Func<LwPolyline, bool> rect = p =>
        {
            if (p == null || !p.IsClosed || p.Vertices.Count != 4) return false;
            double x1 = p.Vertices.Min(v => v.Location.X), x2 = p.Vertices.Max(v => v.Location.X), y1 = p.Vertices.Min(v => v.Location.Y), y2 = p.Vertices.Max(v => v.Location.Y);
            double w = x2 - x1, h = y2 - y1, mx = Math.Max(w, h), mn = Math.Min(w, h);
            return Math.Abs(mx - 6000) <= 60 && Math.Abs(mn - 4000) <= 40;
        };
        // Counts as saved when the tab has a file path and its editor reports no unsaved changes.
        Func<bool> saved = () => uxTab != null && !string.IsNullOrEmpty(uxTab.Path) && uxTab.Ed != null && !uxTab.Ed.Modified;

        if (kind == "kt") return new List<UxTask>
        {
            new() { Title = "Tường", Goal = "Vẽ tường bao quanh một phòng khoảng 4000 × 5000.", Done = () => ents().Any(KtModel.IsWall) },
            new() { Title = "Cửa", Goal = "Đặt một cửa đi vào một bức tường.", Done = () => ents().Any(e => e is Insert && Kx.Has(e, "KT_HOST")) },
            new() { Title = "Cột", Goal = "Đặt một cột ở góc phòng.", Done = () => ents().Any(KtModel.IsColumn) },
            new() { Title = "Tên phòng", Goal = "Ghi tên và diện tích cho phòng.", Done = () => ents().Any(e => Kx.Has(e, "KT_ROOM")) },
            new() { Title = "3D", Goal = "Xem mô hình 3D của phòng vừa vẽ.", Done = () => Live3DOn || Ran("LIVE3D", "3DS", "MH3D") },
        };
        if (kind == "kc") return new List<UxTask>
        {
            new() { Title = "Lưới trục", Goal = "Dựng lưới trục kết cấu khoảng 3 × 3 nhịp.", Done = () => Ran("LUOI", "LUOIKT") },
            new() { Title = "Cột", Goal = "Đặt cột tại các giao trục.", Done = () => Ran("DCOT") },
            new() { Title = "Dầm", Goal = "Đặt dầm nối các cột.", Done = () => Ran("DD", "MBD") },
            new() { Title = "Sàn", Goal = "Đặt sàn cho các ô giữa dầm.", Done = () => Ran("DSAN") },
            new() { Title = "Thống kê thép", Goal = "Lập bảng thống kê cốt thép.", Done = () => Ran("TKTH", "CATTHEP", "KLTH") },
        };
        if (kind == "qs") return new List<UxTask>
        {
            new() { Title = "Soát dữ liệu", Goal = "Kiểm xem bản vẽ còn thiếu dữ liệu gì trước khi tính khối lượng.", Done = () => Ran("SKL") },
            new() { Title = "Tường / cửa", Goal = "Lập bảng khối lượng tường và cửa.", Done = () => Ran("KLT") },
            new() { Title = "Diện tích", Goal = "Đo diện tích một phòng bất kỳ.", Done = () => Ran("AREA", "MEASUREGEOM", "MEA", "BDT", "PHONG") },
            new() { Title = "Tổng hợp", Goal = "Lập bảng tổng hợp khối lượng theo tầng.", Done = () => Ran("THKL") },
            new() { Title = "Excel", Goal = "Xuất khối lượng ra Excel.", Done = () => Ran("KLKT", "DUTOAN", "KLLOP", "XUATBTK") },
            new() { Title = "Chỉ kết cấu", Goal = "Cho khung vẽ chỉ hiện phần kết cấu (kiến trúc ẩn hoặc mờ).", Done = () => Ed != null && DisciplineView.Views[Ed.Discipline].Group == "KC" },
        };
        // Any kind other than "kt", "kc" or "qs" gets the basic 2D task list.
        var list = new List<UxTask>
        {
            new() { Title = "Hình chữ nhật", Goal = "Vẽ một hình chữ nhật 6000 × 4000.", Done = () => ents().OfType<LwPolyline>().Any(rect) },
            new() { Title = "Kích thước", Goal = "Ghi kích thước cạnh dài (6000) của hình chữ nhật.", Done = () => ents().OfType<Dimension>().Any(d => Math.Abs(d.Measurement - 6000) < 1) },
            new() { Title = "Lớp", Goal = "Đưa hình chữ nhật sang một lớp mới tên TUONG.", Done = () => ents().OfType<LwPolyline>().Any(p => rect(p) && p.Layer != null && string.Equals(p.Layer.Name, "TUONG", StringComparison.OrdinalIgnoreCase)) },
            new() { Title = "Chép", Goal = "Chép thêm một hình chữ nhật giống hệt sang bên phải.", Done = () => ents().OfType<LwPolyline>().Count(rect) >= 2 },
            new() { Title = "Lưu", Goal = "Lưu bản vẽ thành tệp.", Done = saved },
        };
        return list;
    }

    private void UxBegin(string kind, DocTab tab)
    {
        UxEnd();
        // The trial starts with the first task but not running; uxIdx and uxRunning gate UxCur.
        uxKind = kind; uxTab = tab; uxIdx = 0; uxRunning = false;
        tourRan.Clear();
        uxWin = this;
        ux = UxTasks(kind);
        // The CommandEnded handler is added once per window. It reads uxWin when it runs instead
        // of capturing this, so it reports to whichever window last began a trial. Cancelled
        // commands count only as Cancels, while others go to TourSaw and the current task's Cmds,
        // with UNDO and U also counting as Undo.
        if (!uxHooked)
        {
            uxHooked = true;
            EditController.CommandEnded += (c, name, cancelled) =>
            {
                var w = uxWin;
                if (w == null || w.ux == null) return;
                var t = w.UxCur;
                if (cancelled) { if (t != null) t.Cancels++; return; }
                w.TourSaw(name);
                if (t != null)
                {
                    t.Cmds.Add(name);
                    if (name == "UNDO" || name == "U") t.Undo++;
                }
            };
        }
        BuildUxCard();
        // A new timer is created after UxEnd has run, and it calls UxTick every 400 ms.
        uxTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        uxTimer.Tick += (_, _) => UxTick();
        uxTimer.Start();
        AddHistory(Lang.T("Thử nghiệm sử dụng — ") + Lang.T(UxTitle(kind)) + Lang.T(": đọc việc ở thẻ góc trên phải rồi bấm Bắt đầu. Lorlefen chỉ đo thời gian và số lần phải tìm, lưu trên máy này."));
    }
    /// <summary>
    /// Builds a new solid brush from a colour string on each call. Color.Parse throws if the string
    /// is not a valid colour.
    /// </summary>
    private static IBrush UxBr(string hex) => new SolidColorBrush(Avalonia.Media.Color.Parse(hex));
}
