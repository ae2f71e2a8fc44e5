using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using TorvoLia;

namespace Dalmerix.Studio
{
public sealed partial class MainWindow : Window
{
    // Phím trên trang khởi động: Esc đóng trang; phím bổ trợ / Tab / tổ hợp Ctrl, Meta bỏ qua;
    // phím khác đóng trang rồi để phím đi tiếp.
    bool StartPageKey(KeyEventArgs e)
    {
        if (!StartPageShown) return false;
        if (e.Key == Key.Escape)
        {
            HideStartPage();
            e.Handled = true;
            return true;
        }
        var k = e.Key;
        if (k == Key.LeftCtrl || k == Key.RightCtrl || k == Key.LeftShift || k == Key.RightShift
            || k == Key.LeftAlt || k == Key.RightAlt || k == Key.LWin || k == Key.RWin || k == Key.Tab)
            return false;
        // Ctrl and Meta shortcuts pass through with the start page still open, so they act on the
        // window behind it.
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0) return false;
        HideStartPage();
        // Returning false lets the key continue to the normal handlers after the page closes.
        return false;
    }

    void RemoveRecent(string path)
    {   // bỏ một tệp khỏi lịch sử gần đây (mở lỗi / người dùng gỡ)
        try {
            // Paths are compared ignoring case, so every casing of the same path is removed. Write
            // failures are swallowed.
            var l = RecentList(); l.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
            File.WriteAllLines(RecentPath, l, new UTF8Encoding(false));
        } catch { }
    }
    void MakeThumb(string path)
    {   // chụp mặt bằng thành ảnh minh hoạ (Thumbs)
        // No thumbnail is written when close prompts are off, which keeps automated runs from
        // leaving files.
        if (NoClosePrompt || Ed == null || string.IsNullOrEmpty(path)) return;   // autotest khỏi rác
        try { Thumbs.FromScene(Ed.ModelCs, path); } catch { }
    }
    // Thư mục các bản vẽ mẫu đi kèm (Studio/MauBanVe).
    internal static string SampleDir()
    {
        // App bundle: MauBanVe ; Studio thư mục khác / dev: cha chứa Studio/MauBanVe.
        var d = Path.Combine(AppContext.BaseDirectory, "MauBanVe");
        if (Directory.Exists(d)) return d;
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // The search checks the base directory and up to seven parent directories for
        // Studio/MauBanVe.
        for (int i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
        {
            var c = Path.Combine(dir.FullName, "Studio", "MauBanVe");
            if (Directory.Exists(c)) return c;
        }
        var env = Environment.GetEnvironmentVariable("DALMERIX_LIB");   // dev
        if (!string.IsNullOrEmpty(env))
        {
            // A malformed DALMERIX_LIB path is ignored instead of thrown.
            try { dir = new DirectoryInfo(env); } catch { dir = null; }
            for (int i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
            {
                var c = Path.Combine(dir.FullName, "Studio", "MauBanVe");
                if (Directory.Exists(c)) return c;
            }
        }
        return null;
    }
    string CopySamples()
    {
        var src = SampleDir();
        if (src == null) { Dlg.Msg(Lang.T("Không thấy thư mục bản vẽ mẫu (MauBanVe) — cài lại Lorlefen."), Lang.T("Bản vẽ mẫu"), this, DlgIcon.Warning); return null; }
        var dest = SampleCopyDir;
        try
        {
            Directory.CreateDirectory(dest);
            foreach (var f in Directory.GetFiles(src))
            {
                var to = Path.Combine(dest, Path.GetFileName(f));
                // Files already copied are kept, so any edits the user made to a sample copy
                // survive a second open.
                if (!File.Exists(to)) File.Copy(f, to); // CHÉP NGUYÊN TÊN — không đụng ruột/tên
            }
        }
        catch (Exception ex) { Dlg.Msg(Lang.T("Không chép được bản vẽ mẫu vào ") + dest + ": " + ex.Message, Lang.T("Bản vẽ mẫu"), this, DlgIcon.Warning); return null; }
        return dest;
    }
    void OpenSamples()
    {
        var dest = CopySamples(); if (dest == null) return;
        var fp = new FilePick { Title = Lang.T("Bản vẽ mẫu"), Filter = Lang.T("Bản vẽ (*.dwg;*.dxf)|*.dwg;*.dxf"),
                                InitialDirectory = dest, Multiselect = true };
        if (Dlg.PickOpen(fp, this)) OpenMany(fp.FileNames);
    }
    // Tên các bản vẽ mẫu (sort không phân biệt hoa thường).
    internal static List<string> SampleFiles()
    {
        var d = SampleDir();
        if (d == null) return new List<string>();
        try { return Directory.GetFiles(d, "*.dwg").Select(f => Path.GetFileName(f))
                  .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(); }
        catch { return new List<string>(); }
    }
    // Mở một bản vẽ mẫu (bản chép) — đóng trang khởi động trước.
    internal Task<bool> OpenSample(string dwg)
    {
        var dest = SampleCopyOf(dwg);
        if (dest == null) return Task.FromResult(false);
        HideStartPage();
        return OpenPath(dest, true);
    }
    internal string SampleCopyOf(string dwg)
    {
        var dest = CopySamples(); if (dest == null) return null;
        var to = Path.Combine(dest, Path.GetFileName(dwg));
        // The result is null when the named drawing is not among the copied samples.
        return File.Exists(to) ? to : null;
    }
    // ---------------- H3: PasteSmart — dán đúng theo bối cảnh ----------------
    internal static string MakeThumbFile(string path)
    {   // thumb offline / test: dựng → chụp → ghi ảnh (Thumbs)
        try {
            var fi = new FileInfo(path);
            // Files larger than 40 MB, and any extension other than .dwg or .dxf, give no
            // thumbnail.
            if (!fi.Exists || fi.Length > 40L * 1024 * 1024) return null;
            var ext = fi.Extension.ToLowerInvariant();
            if (ext != ".dwg" && ext != ".dxf") return null;
            var doc = DalmerixCad.Open(path);
            // The host path is registered before the scene is built, presumably so that references
            // are resolved relative to the drawing.
            XrefCache.SetHost(doc, path);
            var scene = CadScene.From(doc, Path.GetFileNameWithoutExtension(path));
            string outP = null;
            // This waits up to 90 s for the capture. On timeout or failure, outP stays null and
            // null is returned.
            Thumbs.FromScene(scene, path, x => outP = x).Wait(90000);
            return outP;
        } catch { return null; }
    }
    void InitPasteImage()
    {
        ScriptCmds.ClipCopiedHook = () => UiDo(() => _ = MarkClipImage());
        ScriptCmds.PasteOsHook = () => UiDo(() => _ = PasteSmart(true));
    }
    // H3: đọc ảnh từ clipboard (bitmap) — null nếu không có / lỗi
    async Task<Avalonia.Media.Imaging.Bitmap> ClipBitmap()
    {
        try {
            var cb = Clipboard;
            if (cb == null) return null;
            return await cb.TryGetBitmapAsync();
        } catch { return null; }
    }
    // dấu vân ảnh — hash SHA1 của byte PNG
    static string BitmapKey(Avalonia.Media.Imaging.Bitmap b)
    {
        try {
            using var pm = new System.IO.MemoryStream();
            b.Save(pm);
            using var sha = System.Security.Cryptography.SHA1.Create();
            return Convert.ToBase64String(sha.ComputeHash(pm.ToArray()));
        } catch { return null; }
    }
    // ghi nhớ clipboard đang là bitmap của ta (gọi ngay sau khi chép)
    internal async Task MarkClipImage()
    {
        var b = await ClipBitmap();
        // When the clipboard holds no bitmap, the old mark is cleared so a later foreign image is
        // not mistaken for ours.
        if (b == null) { clipImgStale = null; return; }
        using var _ = b;
        clipImgStale = BitmapKey(b);
    }
    // Ctrl+V: ảnh clipboard không phải của ta → dán OLE; còn lại → PASTECLIP
    // (hoặc báo bộ nhớ tạm trống khi cmdEmpty).
    internal async Task<bool> PasteSmart(bool cmdEmpty)
    {
        var img = await ClipBitmap();
        if (img != null)
        {
            // ảnh trùng dấu vân ảnh ta vừa chép ⇒ vẫn là dữ liệu lorlefen; mọi nguồn khác → dán ảnh.
            var key = BitmapKey(img);
            // The image counts as ours only when this app still holds its own clipboard data and
            // the PNG hash equals the one taken right after our copy. A failed hash (null) never
            // matches, so the image is pasted.
            bool isOurs = ScriptCmds.HasClip && key != null && key == clipImgStale;
            // PasteImageAs takes ownership and disposes the bitmap, so it is disposed here only on
            // the other path.
            if (!isOurs) { PasteImageAs(img, true); return true; }
            img.Dispose();
        }
        if (cmdEmpty)
        {
            PasteLastForTest = "none";
            AddHistory(Lang.T("Bộ nhớ tạm trống — chọn đối tượng rồi Ctrl+C, hoặc chép một ảnh (chụp màn hình…) rồi Ctrl+V"));
            return false;
        }
        PasteLastForTest = "lorlefen";
        StartCmd("PASTECLIP");
        return false;
    }
    // Ảnh clipboard: bitmap → PNG RIÊNG TỪNG ảnh (không ghi đè lên nhau).
    // ole=true → đối tượng OLE nằm trong bản vẽ; ole=false → IMAGE tham chiếu.
    void PasteImageAs(Avalonia.Media.Imaging.Bitmap b, bool ole)
    {
        string p;
        try
        {
            // IMAGE lưu PNG cạnh bản vẽ (thư mục <bản vẽ>_anh) ⇒ đi cùng bản vẽ;
            // bản vẽ chưa lưu → Documents\Lorlefen\anh_dan.
            string dir;
            // OLE snapshots go to the temp folder because the picture is embedded in the drawing.
            // IMAGE files are referenced by path, so they are kept next to the saved drawing.
            if (ole) dir = Path.Combine(Path.GetTempPath(), "Lorlefen", "dan_anh");   // tạm, snapshot trong OLE
            else if (Cur != null && !string.IsNullOrEmpty(Cur.Path) && File.Exists(Cur.Path))
                dir = Path.Combine(Path.GetDirectoryName(Cur.Path), Path.GetFileNameWithoutExtension(Cur.Path) + "_anh");
            else dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Lorlefen", "anh_dan");
            Directory.CreateDirectory(dir);
            // The millisecond timestamp keeps each pasted image in its own file. Two pastes within
            // the same millisecond would write to the same name.
            p = Path.Combine(dir, "anh_dan_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png");
            b.Save(p);
        }
        catch (Exception ex) { AddHistory(Lang.T("Không lưu được ảnh từ bộ nhớ tạm: ") + ex.Message); return; }
        finally { b.Dispose(); }
        if (ole)
        {
            ScriptCmds.PendingOleImage = p;
            PasteLastForTest = "ole";
            StartCmd("INSERTOBJ");   // OLE nhúng vào bản vẽ
        }
        else
        {
            ScriptCmds.PendingImage = p;
            PasteLastForTest = "image";
            StartCmd("IMAGEATTACH");   // IMAGE tham chiếu tệp PNG
            AddHistory(Lang.T("Ảnh lưu ở ") + p);
        }
    }
    // H1: Dán đặc biệt — menu theo NỘI DUNG clipboard
    async void PasteSpecial()
    {
        var bmp = await ClipBitmap();
        string txt = null;
        // Text is read only when there is no bitmap, so the MTEXT item is enabled only for
        // clipboards holding text and no image.
        try { var cb = Clipboard; if (cb != null && bmp == null) txt = await cb.TryGetTextAsync(); } catch { }
        var cm = new ContextMenu();
        void add(string h, bool on, Action act) {
            var mi = new MenuItem { Header = Lang.T(h), IsEnabled = on };
            mi.Click += (_, _) => act();
            cm.Items.Add(mi);
        }
        bool own = ScriptCmds.HasClip;
        add("Dán đối tượng (PASTECLIP)", own, () => StartCmd("PASTECLIP"));
        add("Dán thành block (PASTEBLOCK)", own, () => StartCmd("PASTEBLOCK"));
        add("Dán đúng tọa độ gốc (PASTEORIG)", own, () => StartCmd("PASTEORIG"));
        cm.Items.Add(new Separator());
        add("Ảnh → đối tượng OLE nằm trong bản vẽ (như Ctrl+V)", bmp != null,
            async () => { var b = await ClipBitmap(); if (b != null) PasteImageAs(b, true); });
        add("Ảnh → ảnh tham chiếu IMAGE (lưu tệp PNG cạnh bản vẽ)", bmp != null,
            async () => { var b = await ClipBitmap(); if (b != null) PasteImageAs(b, false); });
        add("Chữ → chữ nhiều dòng (MTEXT)", !string.IsNullOrWhiteSpace(txt),
            () => { ScriptCmds.PendingText = txt; StartCmd("MTEXT"); });
        // The probe bitmap is needed only to decide which items are enabled.
        if (bmp != null) bmp.Dispose();
        // When a probe is set, the menu is handed to it and never opened. The plan menu uses the
        // same hook.
        if (PasteSpecialProbe != null) { PasteSpecialProbe(cm); return; }
        cm.Open(View);
    }
    // Tầng nền (UiMem "mb_nen"): "khong" = không nền, "duoi" (mặc định) = tầng ngay dưới,
    // "tren" = tầng ngay trên, "moi" = mọi tầng dưới, "~Tên1|Tên2" = khoảng hai tầng, "=Tên" = đúng một tầng.
    internal string PlanUnderMode
    {
        // An empty or missing value and the flag "1" both mean "duoi", and "0" means "khong"; any
        // other stored value passes through unchanged, so "tren", "moi", "~A|B" and "=Name" reach
        // the menu as stored.
        get { var m = UiMem.Get("mb_nen") ?? ""; return m == "0" ? "khong" : (m == "" || m == "1" ? "duoi" : m); }   // cờ cũ: 0/1
        // A null or empty value is stored as "duoi", never as an empty string. Every set calls
        // ApplyPlan, so the view redraws even when the mode is unchanged.
        set { UiMem.Set("mb_nen", string.IsNullOrEmpty(value) ? "duoi" : value); ApplyPlan(); }
    }
    /// <summary>
    /// This is a boolean view over PlanUnderMode. Setting true always resets to "duoi", so a range
    /// or single-storey mode is lost when toggled off and on.
    /// </summary>
    internal bool PlanUnderlay { get => PlanUnderMode != "khong"; set => PlanUnderMode = value ? "duoi" : "khong"; }
    // KHUNG 3D THEO MẶT BẰNG: khung 3D chỉ hiện tầng đang mở,
    // cắt ngang ở mặt phẳng cắt (TorvoLia.UiMem); tắt để xem cả tòa.
    internal bool Plan3D    { get => UiMem.Get("mb_3d") != "0"; set { UiMem.Set("mb_3d", value ? "1" : "0"); ApplyPlan(); } }
    internal static double PlanCut
    {   // mặt cắt cách mặt sàn bao nhiêu mm (mặc định 1.200 = chiều cao nhìn tầng kiểu Revit)
        // Only a parse with the invariant culture that gives zero or more is kept. A missing,
        // unparsable or negative value falls back to 1200, so "1,5" does not parse as a decimal
        // here.
        get => double.TryParse(UiMem.Get("mb_cat"), System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out var d) && d >= 0 ? d : 1200;
    }
    // mặt cắt của mặt bằng TRẦN, bao nhiêu mm (mặc định 2.300).
    internal static double PlanCeilCut
    {
        // This follows the same rule as PlanCut, with a fallback of 2300 mm for the ceiling plan.
        get => double.TryParse(UiMem.Get("mb_cattran"), System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out var d) && d >= 0 ? d : 2300;
    }
    internal bool PlanRange2D { get => UiMem.Get("mb_2d") != "0"; set { UiMem.Set("mb_2d", value ? "1" : "0"); ApplyPlan(); } }
    public string PlanName => Cur == null || View.Plan == null ? null : View.Plan.Name;
    public bool   PlanCeiling => View.Plan != null && View.Plan.Ceiling;
    static string PlanElev(double m) => Dwg.FmtElev(m);   // 0 → "0.000"; 3.3 → "+3.300"; -0.45 → "-0.450"
    static int CeilView => DisciplineView.IndexOf("TRAN");   // bộ môn TRAN = trần
    List<Storey> PlanStoreys(bool all = false)
    {   // tầng có vùng (HasRegion) = dựng được mặt bằng; all=true → mọi tầng
        // Any failure loading the storeys gives an empty list, which hides the plan button.
        try { var t = Storeys.Get(KcCad.Load(Doc)); return all ? t : t.Where(q => q.HasRegion).ToList(); }
        catch { return new List<Storey>(); }
    }
    Control BuildPlanBtn()
    {   // nhãn "Mặt bằng: <tầng> ▾" trên thanh công cụ — bấm ra danh sách mặt bằng
        planBar = new Button { FontSize = 11, Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 6, 0),
                               MinHeight = 22, Focusable = false, VerticalAlignment = VerticalAlignment.Center,
                               IsVisible = false };
        ToolTip.SetTip(planBar, Lang.T("Mặt bằng tầng đang mở (như khung nhìn mặt bằng của Revit): chỉ hiện tầng đó, tầng dưới mờ làm nền — đổi tầng, về toàn bộ mô hình (XEMMB)"));
        planBar.Click += (_, _) => { var m = PlanMenu(); if (PlanMenuProbe != null) PlanMenuProbe(m); else m.Open(planBar); };
        return planBar;
    }
    void UpdatePlanBtn(List<Storey> sts = null)  // sts = danh sách tầng sẵn nếu đã có
    {
        if (planBar == null) return;
        // chỉ hiện ở không gian mô hình, không khi đang sửa block
        bool plan = Ed != null && (object)CurLayout == null && Ed.BlockEdit == null;
        // All storeys are counted here, so the button shows as soon as any storey exists, even one
        // with no region yet.
        if (sts == null) sts = plan ? PlanStoreys(true) : new List<Storey>();
        planBar.IsVisible = plan && sts.Count > 0;
        var pc = View.Plan;
        planBar.Content = (pc != null && pc.Ceiling ? Lang.T("Mặt bằng trần: ") : Lang.T("Mặt bằng: "))
                        + (pc != null ? pc.Name : Lang.T("Toàn bộ")) + "  ▾";
    }
    internal ContextMenu PlanMenu()
    {
        var m = new ContextMenu();
        var all = PlanStoreys(all: true);   // mọi tầng, kể cả tầng chưa có mặt bằng
        var cur = PlanName;
        bool ceil = PlanCeiling;
        // Only storeys with a region can open a plan. They are listed with the highest elevation
        // first.
        var sts = all.Where(q => q.HasRegion).OrderByDescending(q => q.Elev).ToList();   // trên cùng lên đầu
        foreach (var s in sts)
        {
            // The loop item is copied so that each click handler opens its own storey.
            var st = s;
            // The bullet marks the current floor plan only when no ceiling plan is open. The
            // ceiling submenu below does the reverse.
            var it = new MenuItem { Header = (!ceil && string.Equals(cur, s.Name, StringComparison.OrdinalIgnoreCase) ? "●  " : "     ") + s.Name + "   " + PlanElev(s.Elev),
                                    Tag = "plan:" + s.Name };
            it.Click += (_, _) => { OpenPlan(st.Name, false, true); CmdBox.Focus(); };
            m.Items.Add(it);
        }
        if (sts.Count > 0)               // mặt bằng TRẦN theo tầng, Revit-style
        {
            var ceilMenu = new MenuItem { Header = "     " + Lang.T("Mặt bằng trần"), Tag = "ceil" };
            foreach (var s in sts)
            {
                var st = s;
                var ci = new MenuItem { Header = (ceil && string.Equals(cur, s.Name, StringComparison.OrdinalIgnoreCase) ? "●  " : "     ") + s.Name + "   " + PlanElev(s.Elev),
                                        Tag = "ceil:" + s.Name };
                ci.Click += (_, _) => { OpenPlan(st.Name, true, true); CmdBox.Focus(); };
                ceilMenu.Items.Add(ci);
            }
            m.Items.Add(ceilMenu);
        }
        var ws = new MenuItem { Header = (cur == null ? "●  " : "     ") + Lang.T("Toàn bộ mô hình"), Tag = "plan:" };   // về toàn bộ mô hình
        // Closing the plan also zooms to the extents, so the whole model is in view.
        ws.Click += (_, _) => { ClosePlan(); View.ZoomExtents(); CmdBox.Focus(); };
        m.Items.Add(ws);
        m.Items.Add(new Separator());
        {   // TẦNG NỀN — mặt bằng tầng khác vẽ mờ dưới tầng đang mở
            var um = PlanUnderMode;
            var under = new MenuItem { Header = Lang.T("Tầng nền (hiện mờ)"), Tag = "underlay" };
            ToolTip.SetTip(under, Lang.T("Như Underlay của Revit: mặt bằng tầng khác vẽ mờ dưới tầng đang mở, đúng vị trí theo gốc trục — không chọn / sửa được"));
            void und(string text, string mode)
            {
                var it = new MenuItem { Header = (um == mode ? "●  " : "     ") + text, Tag = "under:" + mode };
                it.Click += (_, _) => { PlanUnderMode = mode; };
                under.Items.Add(it);
            }
            und(Lang.T("Tầng ngay dưới"), "duoi");
            und(Lang.T("Tầng ngay trên (nhìn lên)"), "tren");
            und(Lang.T("Mọi tầng dưới"), "moi");
            und(Lang.T("Không có nền"), "khong");
            // In range mode the stored text is "~Base|Top". A value with no "|" gives one part,
            // and the header then shows "?" for the top storey.
            bool mien = um.StartsWith("~", StringComparison.Ordinal);
            var range = mien ? um.Substring(1).Split('|') : null;
            {
                var r = new MenuItem { Header = (mien ? "●  " + Lang.T("Khoảng: ") + range[0] + " → " + (range.Length > 1 ? range[1] : "?") + "  " : "     ")
                               + Lang.T("Khoảng hai tầng… (MBNEN P)"), Tag = "under:~" };
                ToolTip.SetTip(r, Lang.T("Như Range: Base Level / Top Level của Underlay Revit — mọi tầng có cao độ trong khoảng hai tầng chọn làm nền"));
                // The "P" option is sent only if MBNEN is still running after it starts. If the
                // command finished at once, sending it would feed the next prompt.
                r.Click += (_, _) => { StartCmd("MBNEN"); if (!Ctl.IsIdle) Send("P"); };
                under.Items.Add(r);
            }
            if (sts.Count > 0) under.Items.Add(new Separator());
            foreach (var s in sts) und(s.Name, "=" + s.Name);
            m.Items.Add(under);
        }
        {   // KHOẢNG NHÌN — khung 3D và mặt bằng 2D theo mặt phẳng cắt
            // The cut is in mm and PlanElev takes metres, so 1200 is divided by 1000 to give 1.2
            // and is shown as "+1.200". A stored cut of 0 shows the whole-storey label.
            var p3 = new MenuItem { Header = Lang.T("Khung 3D theo mặt bằng đang mở") + "  (" + (PlanCut > 0 ? Lang.T("cắt ở ") + PlanElev(PlanCut / 1000) : Lang.T("cả tầng")) + ")",
                                    ToggleType = MenuItemToggleType.CheckBox,
                                    IsChecked = Plan3D, Tag = "plan3d" };
            ToolTip.SetTip(p3, Lang.T("Khoảng nhìn theo cao (View Range): khung 3D sống chỉ hiện tầng đang mở, cắt ngang ở mặt phẳng cắt (mặc định +1.200 so với sàn) — mặt bằng trần: nhìn từ mặt cắt lên sàn tầng trên"));
            p3.Click += (_, _) => Plan3D = !Plan3D;
            m.Items.Add(p3);
            var p2 = new MenuItem { Header = Lang.T("Khoảng nhìn trên mặt bằng 2D") + "  (" + (PlanCut > 0 ? Lang.T("cắt ở ") + PlanElev(PlanCut / 1000) : Lang.T("tắt"))
                                             + Lang.T(", trần ") + PlanElev(PlanCeilCut / 1000) + ")",
                                    ToggleType = MenuItemToggleType.CheckBox,
                                    IsChecked = PlanRange2D, Tag = "plan2d" };
            ToolTip.SetTip(p2, Lang.T("Theo cao độ khối 3D của từng đối tượng: nằm trên mặt cắt (tủ bếp trên, cửa sổ cao, tường trên lỗ mở) vẽ nét đứt, trần / đèn ẩn khỏi mặt bằng sàn, cả khối dưới sàn vẽ mờ; mặt bằng trần: khối dưới mặt cắt trần vẽ mờ — điện nước, móng / dầm / cột theo khung bộ môn"));
            p2.Click += (_, _) => PlanRange2D = !PlanRange2D;
            m.Items.Add(p2);
            {   // lệnh tầng / cao độ
                // The MBTANG item appears only while some storey still lacks a region, and its
                // text shows that count.
                int chuaMB = all.Count(t => !t.HasRegion);
                void cmd(string text, string code)
                {
                    var it = new MenuItem { Header = "     " + text, Tag = "cmd:" + code };
                    it.Click += (_, _) => StartCmd(code);
                    m.Items.Add(it);
                }
                cmd(Lang.T("Khoảng nhìn… (KHOANGNHIN)"), "KHOANGNHIN");
                if (chuaMB > 0) cmd(string.Format(Lang.T("Tạo mặt bằng cho {0} cao độ chưa có… (MBTANG)"), chuaMB), "MBTANG");
                cmd(Lang.T("Sửa / thêm cao độ… (CAODO)"), "CAODO");
                cmd(Lang.T("Quản lý tầng… (TANG)"), "TANG");
            }
        }
        return m;
    }
}
}
