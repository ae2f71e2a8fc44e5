using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>
/// Hộp thoại "Chi tiết hố ga, cống thoát nước": một form cho mọi loại,
/// ô nhập đổ theo loại khi đổi LOẠI.
/// Bên phải có KHUNG XEM TRƯỚC — dùng <see cref="StairForm.DwgView"/>.
/// Mác bê tông bỏ trống là lấy theo mặc định của loại, ghi chữ là lấy chữ ghi.
/// </summary>
public sealed class DrainForm : AvaDialog, IDisposable
{
    public DrainP P;
    readonly ComboBox cKind;
    readonly TextBox tName, tConc, tLot;
    readonly Grid t;
    readonly StairForm.DwgView pv;
    readonly TextBlock lblInfo;
    int curKind = -1;
    bool busy = true;
    private readonly Dictionary<string, TextBox> box = new();
    private readonly Dictionary<string, ComboBox> cmb = new();
    bool pending;

    internal StairForm.DwgView TestPv => pv;
    public int TestKind => curKind;
    public void TestSetKind(int k) => cKind.SelectedIndex = k;
    public void TestRebuild() => Rebuild();
    public string TestInfo => lblInfo.Text;
    public bool TestHasPreview => pv.D != null && pv.D.Es.Count > 0;
    public DrainP TestRead() => Read();
    public bool TestSetOpt(string key, int i)
    {
        if (!cmb.TryGetValue(key, out ComboBox cb)) return false;
        StairForm.SetIdx(cb, i);
        return cb.SelectedIndex == i;
    }
    public SkiaSharp.SKBitmap TestPreview(int w, int h) => pv.Snapshot(w, h);

    /// <summary>Dựng hình sau một loạt thay đổi — gom lại qua Dispatcher (mức
    /// Background), không dựng lại ở mỗi phím.</summary>
    void RebuildSoon()
    {
        // Coalesces bursts of edits into one Rebuild: while a post is pending, further calls are
        // dropped, and while busy (filling or switching kind) nothing is queued at all. The flag
        // is cleared before Rebuild so edits made during it can queue another pass.
        if (busy || pending) return;
        pending = true;
        Dispatcher.UIThread.Post(() => { pending = false; Rebuild(); }, DispatcherPriority.Background);
    }

    public DrainForm(int kind)
    {
        Title = Lang.T("Chi tiết hố ga, cống thoát nước");
        StairForm.FitSize(this, 1180, 780, 900, 560);

        var root = new Grid { Margin = new Thickness(14, 12, 14, 12),
            ColumnDefinitions = new ColumnDefinitions("520,*"), RowDefinitions = new RowDefinitions("*,Auto") };
        t = new Grid { ColumnDefinitions = new ColumnDefinitions("300,*"), Margin = new Thickness(0, 0, 14, 0) };
        root.Children.Add(new ScrollViewer { Content = t,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

        cKind = StairForm.Combo(DrainP.Kinds); cKind.Name = "kind";
        Func<string, TextBox> mk = n => { var b = DlgUi.Box("", double.NaN); b.Name = n; b.Width = 196; b.HorizontalAlignment = HorizontalAlignment.Left; return b; };
        tName = mk("name"); tConc = mk("conc"); tLot = mk("lot");

        var bOk = DlgUi.Btn("Đồng ý — chọn điểm đặt", true); bOk.Name = "ok"; bOk.MinWidth = 190;
        bOk.Background = StairForm.Brown; bOk.Foreground = Brushes.White;
        var bCancel = DlgUi.Btn("Hủy", false, true); bCancel.Name = "cancel"; bCancel.MinWidth = 90;
        var bRes = DlgUi.Btn("Về mặc định", false); bRes.Name = "default";
        var bot = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        bot.Children.Add(bRes); bot.Children.Add(bOk); bot.Children.Add(bCancel);
        Grid.SetRow(bot, 1); Grid.SetColumnSpan(bot, 2); root.Children.Add(bot);

        // KHUNG XEM TRƯỚC: sửa 1 ô là thấy ngay.
        Grid rt = StairForm.PreviewPane(out pv, out lblInfo);
        Grid.SetColumn(rt, 1); root.Children.Add(rt);
        pv.Params = PvParams;
        pv.Apply = PvApply;

        Content = root;

        ShowKind(kind);
        // Remember runs before ShowKind, while curKind and the fields still belong to the old
        // kind, so its values are stored under the old kind's key.
        cKind.SelectionChanged += (s, e) => { if (busy) return; Remember(); ShowKind(cKind.SelectedIndex); };
        // Về mặc định — đổ mặc định của loại đang xem rồi vẽ lại.
        bRes.Click += (s, e) => { Fill(DrainP.Defaults(curKind)); Rebuild(); };

        // Gõ tên/mác là thấy chữ ghi lên tờ vẽ ngay; gom lại để không dựng lại
        // ở mỗi phím khi gõ nhanh.
        foreach (var c in new[] { tName, tConc, tLot })
            c.TextChanging += (s, e) => RebuildSoon();
        // Read runs before Remember so the returned parameters and the stored memory come from the
        // same field values.
        bOk.Click += (s, e) => { P = Read(); Remember(); DialogResult = true; };
        bCancel.Click += (s, e) => Close();
    }

    public void Dispose() { }

    /// <summary>Dựng lại các dòng ô nhập theo LOẠI.</summary>
    void BuildRows()
    {
        t.Children.Clear(); t.RowDefinitions.Clear();
        box.Clear(); cmb.Clear();
        StairForm.AddHead(t, "Loại chi tiết");
        StairForm.AddRow(t, "Loại", cKind);
        StairForm.AddRow(t, "Tên / ghi thêm vào tiêu đề", tName);
        StairForm.AddRow(t, curKind == 2
            ? "Mác bê tông đế" : "Mác bê tông (BTCT)", tConc);
        if (curKind <= 1 || curKind == 4)
            StairForm.AddRow(t, "Mác bê tông lót", tLot);

        StairForm.AddHead(t, "Thông số");
        foreach (DrainFld f in DrainP.Fields(curKind))
        {
            if (f.Opts != null)
            {
                ComboBox c = StairForm.Combo(f.Opts);
                c.Name = f.K;
                cmb[f.K] = c;
                StairForm.AddRow(t, f.L, c);
                // đổi lựa chọn là vẽ lại xem trước.
                c.SelectionChanged += (s, e) => RebuildSoon();
            }
            else
            {
                TextBox tb = DlgUi.Box("", double.NaN);
                tb.Name = f.K;
                box[f.K] = tb;
                StairForm.AddRow(t, f.U == "mm" ? Lang.T(f.L) + " (mm)" : f.L, tb);
                tb.TextChanging += (s, e) => RebuildSoon();
            }
        }
    }

    static string F(double v) => StairForm.F(v);
    static double Num(TextBox t, double def) => StairForm.Num(t, def);

    /// <summary>Đổ thông số ra các ô nhập và ô chọn.</summary>
    void Fill(DrainP d)
    {
        busy = true;
        tName.Text = d.Name ?? "";
        tConc.Text = d.Conc ?? "";
        tLot.Text = d.Lot ?? "";
        foreach (DrainFld f in DrainP.Fields(curKind))
        {
            if (box.TryGetValue(f.K, out TextBox tb))
                tb.Text = F(d[f.K]);
            else if (cmb.TryGetValue(f.K, out ComboBox cb))
                StairForm.SetIdx(cb, Math.Max(0, Math.Min(f.Opts.Length - 1, (int)Math.Round(d[f.K]))));
        }
        // Fill ends with busy false even when called inside ShowKind; ShowKind sets it false again
        // itself, and Preset resets it after Fill.
        busy = false;
    }

    /// <summary>Mở form ở ĐÚNG loại, đổ ra form rồi vẽ xem trước.</summary>
    public void Preset(DrainP d)
    {
        ShowKind(d.Kind);
        Fill(d);
        busy = false;
        Rebuild();
    }

    /// <summary>Chuyển sang xem một loại: dựng lại dòng ô, đổ bộ nhớ đã lưu của
    /// loại ấy qua <see cref="DrainP.Parse"/>, vẽ xem trước.</summary>
    void ShowKind(int kind)
    {
        // busy stays true through SetIdx, BuildRows and Fill so that the kind combo's
        // SelectionChanged and every TextChanging raised by filling neither re-enter ShowKind,
        // save memory of the wrong kind, nor queue rebuilds.
        busy = true;
        // Clamped so an out-of-range kind, including the initial -1 or a stale stored value, still
        // shows a valid type.
        curKind = Math.Max(0, Math.Min(DrainP.Kinds.Length - 1, kind));
        // Chọn Ở ĐÂY — trước khi dựng lại dòng và trước khi đổ bộ nhớ.
        StairForm.SetIdx(cKind, curKind);
        BuildRows();
        string mem = null;
        // A failing memory store must not stop the form opening; Parse receives null and falls
        // back to the kind's defaults.
        try { mem = UiMem.Get("hg" + curKind); } catch { }
        Fill(DrainP.Parse(mem, curKind));
        busy = false;
        Rebuild();
    }

    void Remember()
    {
        // curKind is -1 only before the first ShowKind; nothing is saved then.
        if (curKind < 0) return;
        try
        {
            UiMem.Set("hg" + curKind, Read().Save());
            UiMem.Set("hg_kind", curKind.ToString(CultureInfo.InvariantCulture));
        }
        catch { }
    }

    DrainP Read()
    {
        var d = DrainP.Defaults(curKind);
        // Blank concrete grades fall back to the kind's defaults, so the drawing always has a
        // grade to label.
        string c = (tConc.Text ?? "").Trim(), lo = (tLot.Text ?? "").Trim();
        var n = new DrainP
        {
            Kind = curKind, Name = (tName.Text ?? "").Trim(),
            Conc = c == "" ? d.Conc : c, Lot = lo == "" ? d.Lot : lo,
        };
        foreach (DrainFld f in DrainP.Fields(curKind))
            n.V[f.K] = box.TryGetValue(f.K, out TextBox tb) ? Num(tb, f.Def)
                : cmb.TryGetValue(f.K, out ComboBox cb) && cb.SelectedIndex >= 0
                    ? cb.SelectedIndex : f.Def;
        return n;
    }

    // ---- xem trước ----

    List<PvParam> PvParams()
    {
        var list = new List<PvParam>();
        foreach (DrainFld f in DrainP.Fields(curKind))
            if (f.U == "mm" && box.TryGetValue(f.K, out TextBox tb) && tb.IsEnabled)
                list.Add(new PvParam(f.K, Lang.T(f.L), "mm", Num(tb, f.Def)));
        return list;
    }

    /// <summary>Gõ số lên hình — ghi vào ô, vẽ lại. null = nhận; không có ô
    /// tương ứng thì trả thông báo.</summary>
    string PvApply(PvParam p, double v)
    {
        if (p == null || !box.TryGetValue(p.Key, out TextBox tb))
            return Lang.T("Không thấy ô thông số.");
        // Values typed on the drawing are rounded to whole millimetres; setting Text fires
        // TextChanging, which schedules the redraw.
        tb.Text = Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
        return null;
    }

    void Rebuild()
    {
        // While filling, the fields are half-written, so a rebuild would draw a mix of old and new
        // values.
        if (busy) return;
        try
        {
            DrainP d = Read();
            var notes = new List<string>();
            // Checked may adjust values and explains each change in notes; any note turns the
            // status red but still draws.
            d.Checked(notes);
            Dwg dw = DrainGen.Build(d);
            pv.D = dw;
            Bnd b = dw.Bounds();
            double k = d["scale"];
            lblInfo.Foreground = notes.Count > 0 ? DlgUi.Err : StairForm.Good;
            // Paper size is model size divided by the scale, e.g. 2400 mm wide at 1:50 takes 48 mm
            // of paper.
            lblInfo.Text = Lang.T("Khung chi tiết ") + F(Math.Round(b.W)) + " × " + F(Math.Round(b.Ht))
                + Lang.T(" mm — ở tỉ lệ 1:") + F(k) + Lang.T(" chiếm ")
                + F(Math.Round(b.W / k)) + " × " + F(Math.Round(b.Ht / k)) + Lang.T(" mm giấy.")
                + (notes.Count > 0 ? "\n⚠ " + Lang.T("Đã chỉnh khi vẽ: ") + string.Join("; ", notes)
                                   : "\n✓ " + Lang.T("Thông số hợp lý."));
        }
        catch (Exception ex)
        {
            lblInfo.Foreground = DlgUi.Err;
            lblInfo.Text = Lang.T("Lỗi: ") + ex.Message;
        }
    }
}
