/*
 * Builds the stair dialog: a scrolling parameter form on the left, a live drawing preview on the
 * right, and a row of command buttons underneath. Every edit to a box, combo or check box
 * schedules one rebuild. The rebuild reads all the controls into a StairP, switches off the boxes
 * that the current stair kind does not use, asks StairGen for the drawing and shows its info and
 * warning lines. The nested DwgView paints that drawing with Skia and records where each dimension
 * number landed. Clicking one of those numbers writes a new value back into the matching form box
 * through GridParams and GridApply, and that change starts the rebuild cycle again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Hộp thoại Cầu thang: mặt bằng + mặt cắt; bấm vào con số kích thước trong
/// xem trước để sửa đúng thông số đó.</summary>
public sealed class StairForm : AvaDialog, IDisposable
{
    /// <summary>
    /// Set once from the constructor argument and passed unchanged to StairGen.Build and
    /// StairGen.Preview on every rebuild.
    /// </summary>
    readonly double S;
    /// <summary>
    /// Left null unless one of the group-command buttons closes the dialog, in which case it holds
    /// that button's command key ("MDUNG" or "MCAT").
    /// </summary>
    public string? HubCmd;
    /// <summary>
    /// Replaced as a whole object each time Read runs, so it always matches the controls as they
    /// were at the last Read.
    /// </summary>
    public StairP P = new StairP();

    ComboBox cKind = null!, cTurn = null!, cDir = null!, cView = null!;
    ComboBox cDraw = null!, cStep = null!;
    TextBox tH = null!, tN = null!, tB = null!, tW = null!, tLand = null!, tGap = null!;
    TextBox tK90 = null!, tK180 = null!, tLW = null!, tLD = null!, tLT = null!;
    TextBox tR = null!, tR0 = null!, tCut = null!, tAng = null!, tTx = null!, tSw = null!;
    TextBox tCutFl = null!, tSecName = null!, tTs = null!, tBd = null!, tHd = null!, tRailH = null!;
    CheckBox kRail = null!, kNum = null!, kDim = null!, kLvl = null!;
    DwgView pv = null!;
    TextBlock lblInfo = null!;
    /// <summary>
    /// busy blocks Rebuild and RebuildSoon while controls are being filled in bulk. pending makes
    /// sure at most one posted rebuild is waiting at any time.
    /// </summary>
    bool busy = true, pending;
    /// <summary>
    /// Maps each combo to its untranslated item array. Memory stores the array entry as a key, not
    /// the translated text the combo shows.
    /// </summary>
    readonly Dictionary<ComboBox, string[]> items = new();
    /// <summary>
    /// Key prefix for the text boxes, so the box key "h" is stored as "thang_h". The combo and
    /// check box keys spell out the same prefix by hand.
    /// </summary>
    private const string M = "thang_";

    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    internal static readonly IBrush Amber = new SolidColorBrush(Color.FromRgb(227, 164, 67));
    internal static readonly IBrush Brown = new SolidColorBrush(Color.FromRgb(143, 93, 15));
    internal static readonly IBrush Good = new SolidColorBrush(Color.FromRgb(124, 214, 124));

    /// <summary>
    /// Order matters here. The form is built first, then LoadMem fills it while busy is still true
    /// and before any change handler exists. The handlers are attached next, and only then is busy
    /// cleared and the first Rebuild run.
    /// </summary>
    public StairForm(double scale)
    {
        S = scale;
        Title = Lang.T("Cầu thang — mặt bằng, mặt cắt theo cách vẽ Việt Nam");
        FitSize(this, 1180, 780, 900, 560);
        var root = new Grid { Margin = new Thickness(14, 12, 14, 12),
                              ColumnDefinitions = new ColumnDefinitions("520,*"),
                              RowDefinitions = new RowDefinitions("*,Auto") };
        var form = new Grid { ColumnDefinitions = new ColumnDefinitions("250,*"),
                              Margin = new Thickness(0, 0, 14, 0) };
        root.Children.Add(new ScrollViewer { Content = form,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

        void Head(string s) => AddHead(form, s);
        void Row(string s, Control c) => AddRow(form, s, c);
        TextBox T(string n) { var t = DlgUi.Box(""); t.Name = n; return t; }
        // Registers the item array in items under the combo and selects entry 0. That is the
        // fallback for any combo that neither LoadMem nor Preset changes.
        ComboBox C(string n, string[] arr) { var c = Combo(arr); c.Name = n; items[c] = arr; c.SelectedIndex = 0; return c; }

        Head("Dạng thang");
        cKind = C("kind", StairP.Kinds);  Row("Loại thang", cKind);
        cTurn = C("turn", StairP.Turns);  Row("Chỗ quay", cTurn);
        cDir = C("dir", StairP.Dirs);     Row("Chiều quay", cDir);

        Head("Bậc");
        tH = T("h");                       Row("Chiều cao tầng (mm)", tH);
        var nstack = new StackPanel { Orientation = Orientation.Horizontal };
        tN = T("n"); tN.Width = 70;
        var auto = DlgUi.Btn("Tự tính (số lẻ)"); auto.Name = "auto"; auto.MinWidth = 0;
        nstack.Children.Add(tN); nstack.Children.Add(auto);
        Row("Số bậc (lẻ: 19, 21, 23…)", nstack);
        tB = T("b");                       Row("Mặt bậc b (mm)", tB);
        tW = T("w");                       Row("Bề rộng vế (mm)", tW);

        Head("Chiếu nghỉ / bậc quạt");
        tLand = T("land");                 Row("Chiều dài chiếu nghỉ (mm)", tLand);
        tGap = T("gap");                   Row("Giếng thang giữa 2 vế U (mm)", tGap);
        tK90 = T("k90");                   Row("Số bậc quạt ở góc 90°", tK90);
        tK180 = T("k180");                 Row("Số bậc quạt khi quay 180°", tK180);

        Head("Thang máy / thang tròn");
        tLW = T("lw");                     Row("Lòng giếng thang máy rộng (mm)", tLW);
        tLD = T("ld");                     Row("Lòng giếng thang máy sâu (mm)", tLD);
        tLT = T("lt");                     Row("Tường giếng thang máy (mm)", tLT);
        tR = T("r");                       Row("Thang tròn: bán kính ngoài (mm)", tR);
        tR0 = T("r0");                     Row("Thang tròn: bán kính trụ giữa (mm)", tR0);
        tSw = T("sw");                     Row("Thang tròn: góc quay cả tầng (°)", tSw);

        Head("Thể hiện");
        cView = C("view", StairP.Views);   Row("Mặt bằng", cView);
        tCut = T("cut");                   Row("Cao mặt cắt so với sàn (mm)", tCut);
        tAng = T("ang");                   Row("Góc xoay mặc định (°)", tAng);
        tTx = T("tx");                     Row("Cao chữ (mm giấy)", tTx);
        var chk = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        CheckBox mk(string n, string s) { var k = new CheckBox { Content = Lang.T(s), IsChecked = true, Margin = new Thickness(0, 0, 14, 0) };
            k.Name = n; chk.Children.Add(k); return k; }
        kRail = mk("rail", "Tay vịn"); kNum = mk("num", "Số bậc");
        kDim = mk("dim", "DIM vế"); kLvl = mk("lvl", "Cao độ chiếu nghỉ");
        AddSpan(form, chk);

        Head("Mặt cắt thang");
        cDraw = C("draw", StairP.Draws);   Row("Vẽ", cDraw);
        tCutFl = T("cutfl");               Row("Mặt cắt qua vế số", tCutFl);
        tSecName = T("secname");           Row("Tên mặt cắt (1 → 1-1)", tSecName);
        cStep = C("step", StairP.StepMats); Row("Bậc", cStep);
        tTs = T("ts");                     Row("Bản thang, chiếu nghỉ, sàn dày (mm)", tTs);
        var bd = new StackPanel { Orientation = Orientation.Horizontal };
        tBd = T("bd"); tBd.Width = 60;
        tHd = T("hd"); tHd.Width = 60;
        bd.Children.Add(tBd); bd.Children.Add(new TextBlock { Text = "x", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
        bd.Children.Add(tHd);
        Row("Dầm chiếu nghỉ, chiếu tới b x h", bd);
        tRailH = T("railh");               Row("Lan can cao (mm)", tRailH);

        var ok = DlgUi.Btn("Đồng ý — chọn điểm đặt", true, false);
        ok.Name = "ok"; ok.MinWidth = 190; ok.Background = Brown; ok.Foreground = Brushes.White;
        var cancel = DlgUi.Btn("Hủy", false, true); cancel.Name = "cancel"; cancel.MinWidth = 90;
        var old = DlgUi.Btn("Mặt đứng / cắt thang (hộp cũ)…");
        old.Name = "old";
        var btns = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                   Margin = new Thickness(0, 8, 0, 0) };
        btns.Children.Add(new TextBlock { Text = Lang.T("Lệnh cùng nhóm:"), Foreground = Amber,
            FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 2, 0) });
        // Each group button stores its command key in HubCmd and closes the dialog with a false
        // result, so the caller can tell it apart from a plain cancel.
        foreach (var cm in new[] { ("MDUNG", "Mặt đứng công trình…"), ("MCAT", "Mặt cắt công trình…") })
        {
            var b1 = DlgUi.Btn(cm.Item2, false, false); b1.Name = cm.Item1.ToLowerInvariant();
            b1.MinWidth = 0;
            // A fresh local copy per loop pass, so each click handler captures its own key rather
            // than a shared variable.
            string cmd = cm.Item1;
            b1.Click += (_, _) => { HubCmd = cmd; DialogResult = false; };
            btns.Children.Add(b1);
        }
        btns.Children.Add(old);
        btns.Children.Add(ok); btns.Children.Add(cancel);
        root.Children.Add(btns); Grid.SetRow(btns, 1); Grid.SetColumnSpan(btns, 2);

        var preview = PreviewPane(out pv, out lblInfo);
        Grid.SetColumn(preview, 1);
        root.Children.Add(preview);

        // The preview asks for editable parameters and writes edits through these two delegates.
        // Both use the form grid, so enabled state and labels decide what can be edited.
        pv.Params = () => GridParams(form);
        pv.Apply = (pp, v) => GridApply(form, pp, v);

        Content = root;
        LoadMem();

        // Fills the step count from StairP.AutoN using the floor height. It does nothing when the
        // height box is empty, unparsable or not positive.
        auto.Click += (_, _) => { double h = Num(tH, 0); if (h > 0) tN.Text = StairP.AutoN(h).ToString(CI); };
        // Boxes() is built again here; the dictionary is only used to reach the same text box
        // instances.
        foreach (var t in Boxes().Values)
            t.TextChanging += (_, _) => RebuildSoon();
        foreach (var c in new[] { cKind, cTurn, cDir, cView, cDraw, cStep })
            c.SelectionChanged += (_, _) => RebuildSoon();
        foreach (var k in new[] { kRail, kNum, kDim, kLvl })
            k.IsCheckedChanged += (_, _) => RebuildSoon();
        // Read runs before SaveMem, so the stored values and P are exactly what the user accepted.
        ok.Click += (_, _) => { Read(); SaveMem(); DialogResult = true; };
        cancel.Click += (_, _) => Close();
        // Closes with a false result and leaves HubCmd null.
        old.Click += (_, _) => DialogResult = false;

        // The one direct Rebuild that shows the loaded values. From now on, change handlers go
        // through RebuildSoon.
        busy = false;
        Rebuild();
    }

    public void Dispose() { }

    public void TestRebuild() => Rebuild();
    public string TestInfo => lblInfo.Text;
    public bool TestHasPreview => pv.D != null && pv.D.Es.Count > 0;
    public SkiaSharp.SKBitmap TestPreview(int w, int h) => pv.Snapshot(w, h);

    internal DwgView TestPv => pv;

    /// <summary>
    /// TextChanging fires before the new text is committed. Posting the rebuild at Background
    /// priority lets Read see the final text, and the pending flag merges a burst of keystrokes
    /// into one rebuild.
    /// </summary>
    void RebuildSoon()
    {
        if (busy || pending) return;
        pending = true;
        Dispatcher.UIThread.Post(() => { pending = false; Rebuild(); }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Each empty or unparsable box falls back to the default written beside it, for example 3600
    /// for the floor height and 21 steps. Count fields are rounded to whole numbers. A blank
    /// section name becomes "1".
    /// </summary>
    void Read()
    {
        P = new StairP {
            Kind = cKind.SelectedIndex, Turn = cTurn.SelectedIndex, Dir = cDir.SelectedIndex,
            View = cView.SelectedIndex,
            H = Num(tH, 3600), N = (int)Math.Round(Num(tN, 21)), B = Num(tB, 270), W = Num(tW, 1000),
            Land = Num(tLand, 1000), Gap = Num(tGap, 150),
            K90 = (int)Math.Round(Num(tK90, 3)), K180 = (int)Math.Round(Num(tK180, 5)),
            LiftW = Num(tLW, 1600), LiftD = Num(tLD, 1600), LiftT = Num(tLT, 200),
            R = Num(tR, 1200), R0 = Num(tR0, 150), Sweep = Num(tSw, 360),
            Cut = Num(tCut, 1500), Ang = Num(tAng, 0), TxtH = Num(tTx, 2.5),
            Rail = kRail.IsChecked == true, Num = kNum.IsChecked == true,
            Dim = kDim.IsChecked == true, Lvl = kLvl.IsChecked == true,
            Draw = cDraw.SelectedIndex, CutFl = (int)Math.Round(Num(tCutFl, 1)),
            StepMat = cStep.SelectedIndex, Ts = Num(tTs, 120),
            Bd = Num(tBd, 220), Hd = Num(tHd, 300), RailH = Num(tRailH, 900),
            SecName = (tSecName.Text ?? "").Trim() is { Length: > 0 } sn ? sn : "1",
        };
    }

    /// <summary>
    /// Read comes first because the enable rules below depend on the fresh P. The enabled state
    /// matters beyond looks: GridParams skips disabled boxes, so the preview only offers edits for
    /// parameters the current stair kind uses.
    /// </summary>
    void Rebuild()
    {
        if (busy) return;
        Read();
        int k = P.Kind;
        // Kind 6 is the only kind treated as having no flight. It enables only the boxes labelled
        // for the round stair and turns off width, tread and the section-detail boxes.
        bool hasUp = k != 6;
        cTurn.IsEnabled = k >= 2 && k <= 5;
        cDir.IsEnabled = k >= 2;
        // Landing length is used by kind 1, and by kind 3 only when its turn choice is 0.
        tLand.IsEnabled = k == 1 || (k == 3 && P.Turn == 0);
        tGap.IsEnabled = k == 3;                                // giếng thang giữa 2 vế
        // The pattern "is 2 or 4 or 5" binds before &&. The box is enabled for kinds 2, 4 and 5
        // only when the turn choice is 1.
        tK90.IsEnabled = k is 2 or 4 or 5 && P.Turn == 1;
        tK180.IsEnabled = k == 3 && P.Turn == 1;
        tLW.IsEnabled = tLD.IsEnabled = tLT.IsEnabled = k == 5;
        tR.IsEnabled = tR0.IsEnabled = tSw.IsEnabled = k == 6;
        tB.IsEnabled = k != 6 && k != 5;
        tW.IsEnabled = hasUp;
        // The cut height only matters for plan views 1 and 2.
        tCut.IsEnabled = P.View is 1 or 2;
        bool drawMc = P.Draw != 0;
        tCutFl.IsEnabled = drawMc && hasUp;
        tSecName.IsEnabled = tRailH.IsEnabled = drawMc;
        tTs.IsEnabled = tBd.IsEnabled = tHd.IsEnabled = cStep.IsEnabled = drawMc && hasUp;
        // Any exception from building or previewing is shown as an error line in the info label,
        // and the previous drawing stays in the preview.
        try
        {
            var o = StairGen.Build(P, S);
            pv.D = StairGen.Preview(o, S);
            // Green only when StairGen returned no warnings. With no warnings, a fixed success
            // line is added after the info lines.
            lblInfo.Foreground = o.Warn.Count > 0 ? DlgUi.Err : Good;
            lblInfo.Text = string.Join("\n", o.Info.Select(x => Lang.T(x)))
                         + (o.Warn.Count > 0 ? "\n⚠ " + string.Join("\n⚠ ", o.Warn.Select(x => Lang.T(x)))
                                             : Lang.T("\n✓ Hợp lý (bậc lẻ, 2h + b trong 600–650 mm)."));
        }
        catch (Exception ex)
        {
            lblInfo.Foreground = DlgUi.Err;
            lblInfo.Text = Lang.T("Lỗi: ") + ex.Message;
        }
    }

    /// <summary>Đặt sẵn thông số vào các ô rồi dựng lại xem trước.</summary>
    public void Preset(StairP d)
    {
        // With busy set, the TextChanging and SelectionChanged events raised by these assignments
        // queue no rebuild. One Rebuild runs at the end instead.
        busy = true;
        tH.Text = F(d.H); tN.Text = d.N.ToString(CI); tB.Text = F(d.B); tW.Text = F(d.W);
        tLand.Text = F(d.Land); tGap.Text = F(d.Gap); tK90.Text = d.K90.ToString(CI); tK180.Text = d.K180.ToString(CI);
        tLW.Text = F(d.LiftW); tLD.Text = F(d.LiftD); tLT.Text = F(d.LiftT);
        tR.Text = F(d.R); tR0.Text = F(d.R0); tSw.Text = F(d.Sweep);
        tCut.Text = F(d.Cut); tAng.Text = F(d.Ang); tTx.Text = F(d.TxtH);
        SetIdx(cKind, d.Kind); SetIdx(cTurn, d.Turn);
        SetIdx(cDraw, d.Draw); SetIdx(cStep, d.StepMat);
        tCutFl.Text = d.CutFl.ToString(CI); tSecName.Text = d.SecName;
        tTs.Text = F(d.Ts); tBd.Text = F(d.Bd); tHd.Text = F(d.Hd); tRailH.Text = F(d.RailH);
        SetIdx(cDir, d.Dir); SetIdx(cView, d.View);
        kRail.IsChecked = d.Rail; kNum.IsChecked = d.Num;
        kDim.IsChecked = d.Dim; kLvl.IsChecked = d.Lvl;
        busy = false;    // KHÔNG gọi RebuildSoon trong lúc busy
        Rebuild();
    }

    /// <summary>
    /// Two layers. First the defaults of a new StairP fill every box and most combos; then any
    /// value found in UiMem overwrites them. cDir and cView get no default here, so they keep the
    /// index 0 chosen when they were created unless memory holds a key.
    /// </summary>
    void LoadMem()
    {
        var d0 = new StairP();              // mặc định = StairP mới
        tH.Text = F(d0.H); tN.Text = d0.N.ToString(CI); tB.Text = F(d0.B); tW.Text = F(d0.W);
        tLand.Text = F(d0.Land); tGap.Text = F(d0.Gap); tK90.Text = d0.K90.ToString(CI); tK180.Text = d0.K180.ToString(CI);
        tLW.Text = F(d0.LiftW); tLD.Text = F(d0.LiftD); tLT.Text = F(d0.LiftT);
        tR.Text = F(d0.R); tR0.Text = F(d0.R0); tSw.Text = F(d0.Sweep);
        tCut.Text = F(d0.Cut); tAng.Text = F(d0.Ang); tTx.Text = F(d0.TxtH);
        SetIdx(cKind, d0.Kind); SetIdx(cTurn, d0.Turn);
        SetIdx(cDraw, d0.Draw); SetIdx(cStep, d0.StepMat);
        tCutFl.Text = d0.CutFl.ToString(CI); tSecName.Text = d0.SecName;
        tTs.Text = F(d0.Ts); tBd.Text = F(d0.Bd); tHd.Text = F(d0.Hd); tRailH.Text = F(d0.RailH);
        // Combos are restored by looking up the stored key in the untranslated array. A key that
        // no longer exists in the array leaves the default selection.
        MemLoad("thang_kind", cKind, items[cKind]); MemLoad("thang_turn", cTurn, items[cTurn]);
        MemLoad("thang_dir", cDir, items[cDir]); MemLoad("thang_view", cView, items[cView]);
        MemLoad("thang_draw", cDraw, items[cDraw]); MemLoad("thang_step", cStep, items[cStep]);
        foreach (var kv in Boxes()) MemLoad(M + kv.Key, kv.Value);
        MemLoad("thang_rail", kRail); MemLoad("thang_num", kNum);
        MemLoad("thang_dim", kDim); MemLoad("thang_lvl", kLvl);
    }

    /// <summary>
    /// Mirrors LoadMem key for key. It is called only from the OK button.
    /// </summary>
    void SaveMem()
    {
        MemSave("thang_kind", cKind, items[cKind]); MemSave("thang_turn", cTurn, items[cTurn]);
        MemSave("thang_dir", cDir, items[cDir]); MemSave("thang_view", cView, items[cView]);
        MemSave("thang_draw", cDraw, items[cDraw]); MemSave("thang_step", cStep, items[cStep]);
        foreach (var kv in Boxes()) MemSave(M + kv.Key, kv.Value);
        MemSave("thang_rail", kRail); MemSave("thang_num", kNum);
        MemSave("thang_dim", kDim); MemSave("thang_lvl", kLvl);
    }

    /// <summary>Các ô thông số theo khóa lưu.</summary>
    Dictionary<string, TextBox> Boxes() => new()
    {
        ["h"] = tH, ["n"] = tN, ["b"] = tB, ["w"] = tW,
        ["land"] = tLand, ["gap"] = tGap, ["k90"] = tK90, ["k180"] = tK180,
        ["lw"] = tLW, ["ld"] = tLD, ["lt"] = tLT,
        ["r"] = tR, ["r0"] = tR0, ["sw"] = tSw,
        ["cut"] = tCut, ["ang"] = tAng, ["tx"] = tTx,
        ["cutfl"] = tCutFl, ["secname"] = tSecName, ["ts"] = tTs,
        ["bd"] = tBd, ["hd"] = tHd, ["railh"] = tRailH,
    };

    /// <summary>
    /// A comma is turned into a dot and the text is parsed with the invariant culture, so "2,5" and
    /// "2.5" both give 2.5. Null, empty or unparsable text returns def.
    /// </summary>
    internal static double Num(TextBox t, double def) =>
        double.TryParse((t.Text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
    /// <summary>
    /// Up to three decimals with no trailing zeros and an invariant dot: 3600 gives "3600", 2.5
    /// gives "2.5".
    /// </summary>
    internal static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The count comes from ItemsSource when it is a collection, which is the case for combos built
    /// by Combo, and otherwise from ItemCount. An out-of-range index is ignored and the selection
    /// stays as it was.
    /// </summary>
    internal static void SetIdx(ComboBox c, int i)
    {
        int n = c.ItemsSource is System.Collections.ICollection col ? col.Count : c.ItemCount;
        if (i >= 0 && i < n) c.SelectedIndex = i;
    }

    /// <summary>
    /// Shows translated items through Lang.X. The untranslated array the caller passes in is the
    /// one memory uses for keys.
    /// </summary>
    internal static ComboBox Combo(string[] arr)
    {
        var c = new ComboBox { ItemsSource = arr.Select(x => Lang.X(x)).ToList(), MinHeight = 26,
                               HorizontalAlignment = HorizontalAlignment.Stretch };
        return c;
    }

    /// <summary>
    /// Each call adds a new Auto row at the bottom, so the order of AddHead, AddRow and AddSpan
    /// calls decides the layout. The heading spans both columns.
    /// </summary>
    internal static void AddHead(Grid t, string s)
    {
        int r = t.RowDefinitions.Count;
        t.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var h = new TextBlock { Text = Lang.T(s).ToUpper(CultureInfo.CurrentCulture), FontWeight = FontWeight.Bold,
                                FontSize = 12, Foreground = Amber, Margin = new Thickness(0, 10, 0, 3) };
        Grid.SetRow(h, r); Grid.SetColumnSpan(h, 2); t.Children.Add(h);
    }

    /// <summary>
    /// Label in column 0, control in column 1, on a newly added row. The label is returned so
    /// callers can change it later.
    /// </summary>
    internal static TextBlock AddRow(Grid t, string s, Control c)
    {
        int r = t.RowDefinitions.Count;
        t.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var lbl = new TextBlock { Text = Lang.T(s), TextWrapping = TextWrapping.Wrap,
                                  VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 8, 3) };
        Grid.SetRow(lbl, r); t.Children.Add(lbl);
        c.Margin = new Thickness(0, 2, 0, 2); c.VerticalAlignment = VerticalAlignment.Center;
        // Only a TextBox with no explicit width gets the standard 130 width. The boxes given 60 or
        // 70 earlier sit inside StackPanels, so the control passed here is the panel.
        if (c is TextBox && double.IsNaN(c.Width)) { c.Width = 130; c.HorizontalAlignment = HorizontalAlignment.Left; }
        Grid.SetRow(c, r); Grid.SetColumn(c, 1); t.Children.Add(c);
        return lbl;
    }

    internal static void AddSpan(Grid t, Control c)
    {
        int r = t.RowDefinitions.Count;
        t.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // An existing margin, such as the check box panel's, is kept.
        if (c.Margin == default) c.Margin = new Thickness(0, 2, 0, 2);
        Grid.SetRow(c, r); Grid.SetColumnSpan(c, 2); t.Children.Add(c);
    }

    /// <summary>Ô thông số của bảng này dùng được để sửa trong xem trước (còn hiện, còn dùng).</summary>
    internal static List<PvParam> GridParams(Grid? t)
    {
        var outList = new List<PvParam>();
        if (t == null) return outList;
        // Only TextBoxes that are direct children of the grid are seen. The step count and beam
        // size boxes live inside StackPanels, so they are never offered for editing in the
        // preview.
        foreach (var tb in t.Children.OfType<TextBox>())
        {
            if (string.IsNullOrEmpty(tb.Name) || Grid.GetColumn(tb) != 1) continue;
            // Disabled or hidden boxes are skipped, and Rebuild's enable rules decide which ones
            // are disabled.
            if (!tb.IsEnabled || !tb.IsEffectivelyVisible) continue;
            int r = Grid.GetRow(tb);
            var lab = t.Children.OfType<TextBlock>()
                .FirstOrDefault(x => Grid.GetRow(x) == r && Grid.GetColumn(x) == 0);
            string nhan = lab?.Text ?? "";
            // The label of the same row must contain "(mm)". The text before it becomes the
            // caption, so "Chiều cao tầng (mm)" yields "Chiều cao tầng". The last occurrence is
            // used.
            int at = nhan.LastIndexOf("(mm)", StringComparison.Ordinal);
            if (at < 0) continue;                // chỉ thông số độ dài
            if (!double.TryParse((tb.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double gt)) continue;
            // The key is the box Name, and GridApply uses that same name to find the box again.
            outList.Add(new PvParam(tb.Name!, nhan[..at].Trim(), "mm", gt));
        }
        return outList;
    }

    /// <summary>Ghi giá trị mới vào đúng ô thông số theo khóa.</summary>
    internal static string? GridApply(Grid? t, PvParam p, double v)
    {
        // Finds the box by the name stored as the parameter key. A null grid, a null parameter or
        // an unknown key returns the error text; null means success.
        var tb = t == null || p == null ? null : t.Children.OfType<TextBox>().FirstOrDefault(x => x.Name == p.Key);
        if (tb == null) return Lang.T("Không thấy ô thông số.");
        // The value is rounded to a whole number, so 1234.6 becomes "1235". Setting Text raises
        // TextChanging, which schedules the rebuild.
        tb.Text = Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
        return null;
    }

    /// <summary>
    /// Three rows: a title, the bordered preview that takes the remaining height, and the info
    /// label whose width is capped at 720.
    /// </summary>
    internal static Grid PreviewPane(out DwgView view, out TextBlock info)
    {
        var g = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(6, 0, 0, 0) };
        g.Children.Add(new TextBlock { Text = Lang.T("XEM TRƯỚC (lăn chuột: phóng, kéo: dời, nháy đúp: về đầu)"),
            FontWeight = FontWeight.Bold, FontSize = 12, Foreground = Amber,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        view = new DwgView { Name = "preview" };
        var border = new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), Child = view };
        Grid.SetRow(border, 1); g.Children.Add(border);
        info = new TextBlock { Name = "info", TextWrapping = TextWrapping.Wrap, MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        Grid.SetRow(info, 2); g.Children.Add(info);
        return g;
    }

    /// <summary>Cỡ cửa sổ theo màn hình. WorkingArea đã trừ thanh Dock/taskbar.</summary>
    internal static void FitSize(Window w, double width, double height, double minW, double minH)
    {
        try
        {
            var scr = w.Screens?.Primary;
            if (scr != null)
            {
                // WorkingArea is in device pixels, so it is divided by the scaling to compare in
                // logical units. A scaling of 0 or less is treated as 1.
                double k = scr.Scaling > 0 ? scr.Scaling : 1;
                double maxW = scr.WorkingArea.Width / k - 24;     // còn tay nắm + bóng rìa
                double maxH = scr.WorkingArea.Height / k - 48;    // còn tiêu đề + thanh Dock
                // A size is only capped when the screen gives more than 300. The minimum is
                // lowered so it never exceeds the size. Example: a 2560×1400 area at scaling 2
                // gives a 652 height cap, so 780 becomes 652 while minH stays 560.
                if (maxW > 300) { width = Math.Min(width, maxW); minW = Math.Min(minW, width); }
                if (maxH > 300) { height = Math.Min(height, maxH); minH = Math.Min(minH, height); }
            }
        }
        catch { }                                  // chưa có màn hình (kiểm thử không đầu)
        w.MinWidth = minW; w.MinHeight = minH;
        w.Width = width; w.Height = height;
    }

    // === MemLoad/MemSave cho TextBox, CheckBox, ComboBox (combo lưu theo khóa
    //     trong mảng tĩnh, ánh xạ Index↔Key ổn định). ===
    internal static void MemLoad(string k, TextBox t)
    {
        // Null means nothing has been stored yet, and the current text is kept. An empty stored
        // string still overwrites it.
        var v = UiMem.Get(k);
        if (v != null)
            t.Text = v;
    }
    internal static void MemSave(string k, TextBox t) => UiMem.Set(k, t.Text ?? "");

    /// <summary>
    /// Only "1" restores a ticked state; any other stored value unticks. Nothing stored keeps the
    /// current state.
    /// </summary>
    internal static void MemLoad(string k, CheckBox c)
    {
        var v = UiMem.Get(k);
        if (v != null)
            c.IsChecked = v == "1";
    }
    /// <summary>
    /// An indeterminate (null) state is saved as "0".
    /// </summary>
    internal static void MemSave(string k, CheckBox c) => UiMem.Set(k, c.IsChecked == true ? "1" : "0");

    internal static void MemLoad(string k, ComboBox cb, string[] arr)
    {
        var v = UiMem.Get(k);
        if (v == null)
            return;
        int ix = Array.IndexOf(arr, v);
        if (ix >= 0)
            SetIdx(cb, ix);
    }
    /// <summary>
    /// Saves the untranslated array entry for the selected index. No selection, or an index past
    /// the array, saves an empty string.
    /// </summary>
    internal static void MemSave(string k, ComboBox cb, string[] arr)
    {
        int ix = cb.SelectedIndex;
        UiMem.Set(k, ix >= 0 && ix < arr.Length ? arr[ix] : "");
    }

    /// <summary>
    /// Custom-drawn preview. It keeps its own zoom and pan, renders the drawing into a reused
    /// bitmap through Skia, then draws clickable hotspots on top of the dimension numbers.
    /// </summary>
    internal sealed class DwgView : Control
    {
        /// <summary>
        /// Created on first use by Face and then shared by all instances.
        /// </summary>
        static SKTypeface? arial, arialB;

        private TorvoLia.Dwg? d;
        /// <summary>
        /// Setting a drawing requests a repaint but keeps the current zoom and pan.
        /// </summary>
        public Dwg? D { get => d; set { d = value; InvalidateVisual(); } }

        public void ResetView() { zoom = 1; panX = panY = 0; }

        /// <summary>
        /// zoom multiplies the fit-to-window scale. panX and panY are offsets in logical pixels
        /// from the centred position. pan0X and pan0Y hold the pan at the moment the button went
        /// down.
        /// </summary>
        double zoom = 1, panX, panY, pan0X, pan0Y;
        /// <summary>
        /// Non-null only while a button is held after a press on this control.
        /// </summary>
        Point? drag;
        /// <summary>
        /// Reused between renders and only recreated when the pixel size changes.
        /// </summary>
        WriteableBitmap? frame;

        // === sửa thẳng trên xem trước: bấm vào con số kích thước để nhập lại
        //    thông số tương ứng. ===
        internal Func<List<PvParam>>? Params;
        /// <summary>
        /// Writes an edited value back. Its error string, when not null, reports a failure.
        /// </summary>
        internal Func<PvParam, double, string?>? Apply;
        /// <summary>
        /// Rebuilt after every render from the dimension boxes, so hotspots always match what is on
        /// screen.
        /// </summary>
        readonly List<PvHot> hots = new();
        PvHot? hot;
        Point downAt;
        /// <summary>
        /// Set once the pointer has travelled more than 4 pixels from where it went down. Until
        /// then a release counts as a click.
        /// </summary>
        bool moved;
        /// <summary>
        /// Counts completed renders.
        /// </summary>
        public int Frames;
        internal List<PvHot> TestHots => hots;
        /// <summary>
        /// Opens the editor for hotspot i as a click would. It returns true when PvEdit then
        /// reports an open editor or a positive QuietChoices count.
        /// </summary>
        internal bool TestClickHot(int i)
        {
            if (i < 0 || i >= hots.Count) return false;
            hot = hots[i];
            PvEdit.Edit(this, hot, Apply!);
            return PvEdit.Open != null || PvEdit.QuietChoices > 0;
        }
        /// <summary>
        /// Filled by Paint during Render with each dimension entity and the screen rectangle of its
        /// number, in logical pixels.
        /// </summary>
        readonly List<KeyValuePair<E, Rect>> dimBoxes = new();

        public DwgView() { Focusable = true; ClipToBounds = true; }

        /// <summary>
        /// Zooms about the pointer. Solving for the new pan keeps the drawing point under the
        /// cursor fixed. Example: width 400 (cx 200), pointer x 300, panX 0, zoom in by 1.2 gives
        /// panX = 100 − 100×1.2 = −20.
        /// </summary>
        protected override void OnPointerWheelChanged(Avalonia.Input.PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (e.Delta.Y == 0) return;
            // Each wheel event is one step of 1.2 in or out, whatever the size of its delta.
            double f = MacScroll.WheelNotch(e.Delta.Y) > 0 ? 1.2 : 1 / 1.2;
            var p = e.GetPosition(this);
            double cx = Bounds.Width / 2, cy = Bounds.Height / 2;
            panX = p.X - cx - (p.X - cx - panX) * f;
            panY = p.Y - cy - (p.Y - cy - panY) * f;
            zoom *= f; InvalidateVisual(); e.Handled = true;
        }

        /// <summary>
        /// A double click resets the view and ends any drag. Otherwise it records the press point
        /// and starting pan and captures the pointer, so moves outside the control still pan.
        /// </summary>
        protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (e.ClickCount == 2) { ResetView(); drag = null; InvalidateVisual(); e.Handled = true; return; }
            Focus();
            drag = e.GetPosition(this); downAt = drag.Value; moved = false;   // chưa biết click hay kéo
            pan0X = panX; pan0Y = panY; e.Pointer.Capture(this); e.Handled = true;
        }

        protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var p = e.GetPosition(this);
            // With no button held, the pointer only tracks which hotspot is under it. Cursor,
            // tooltip and repaint change only when that hotspot differs from the previous one.
            if (drag == null)
            {
                var hi = PvEdit.At(hots, p);
                if (!ReferenceEquals(hi, hot))
                {
                    hot = hi;
                    Cursor = hi != null ? new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) : Avalonia.Input.Cursor.Default;
                    ToolTip.SetTip(this, PvEdit.Tip(hi));
                    InvalidateVisual();
                }
                return;
            }
            // The distance is measured as |dx| + |dy|. Small jitter under 4 pixels neither pans
            // nor turns the click into a drag.
            if (Math.Abs(p.X - downAt.X) + Math.Abs(p.Y - downAt.Y) > 4) moved = true;
            if (!moved) return;
            // The pan is measured from the press point and added to the starting pan, so the
            // drawing follows the pointer without drifting.
            panX = pan0X + p.X - drag.Value.X;
            panY = pan0Y + p.Y - drag.Value.Y;
            InvalidateVisual();
        }

        protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (drag != null)
            {
                drag = null; e.Pointer.Capture(null);
                // A click only edits when it did not turn into a drag. The hotspot is looked up at
                // the release point.
                if (!moved)                                    // một cú chạm = một lần hỏi
                {
                    var hh = PvEdit.At(hots, e.GetPosition(this));
                    if (hh != null) { hot = hh; PvEdit.Edit(this, hh, Apply!); }
                }
            }
        }

        /// <summary>
        /// Renders at device resolution: the bitmap is sized Bounds × RenderScaling and then drawn
        /// back into logical Bounds. This keeps lines sharp on high-DPI screens while Paint works
        /// in logical units.
        /// </summary>
        public override void Render(Avalonia.Media.DrawingContext context)
        {
            var src = TopLevel.GetTopLevel(this);
            double rs = src?.RenderScaling ?? 1.0;
            // Also catches a NaN scaling, because any comparison with NaN is false.
            if (!(rs > 0)) rs = 1;
            int w = (int)Math.Round(Bounds.Width * rs), h = (int)Math.Round(Bounds.Height * rs);
            context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            // A zero-sized control allocates nothing and draws nothing.
            if (w < 1 || h < 1) return;
            if (frame == null || frame.PixelSize.Width != w || frame.PixelSize.Height != h)
            {
                frame?.Dispose();
                frame = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            }
            using (var lk = frame.Lock())
            using (var surf = SKSurface.Create(new SKImageInfo(lk.Size.Width, lk.Size.Height, SKColorType.Bgra8888, SKAlphaType.Premul), lk.Address, lk.RowBytes))
            {
                if (surf != null)
                {
                    var g = surf.Canvas;
                    g.Clear(Bg);
                    // After this scale, Paint's coordinates and the recorded dimBoxes are in
                    // logical pixels, the same units the pointer events use.
                    g.Scale((float)rs);                       // vẽ trong pixel logic
                    dimBoxes.Clear();
                    // A failure while painting leaves only the background colour in the frame, and
                    // the rest of Render still runs.
                    try { Paint(g, d!, Bounds.Width, Bounds.Height, zoom, panX, panY, dimBoxes); }
                    catch { }
                    g.Flush();
                }
            }
            context.DrawImage(frame, new Rect(0, 0, w, h), new Rect(Bounds.Size));
            // Must run after Paint has filled dimBoxes in this same pass; the hotspots are then
            // drawn over the bitmap.
            FindHots();
            PvEdit.Paint(context, hots, hot);
            Frames++;
        }

        /// <summary>Gắn các thông số sửa được vào từng con số kích thước vừa vẽ.</summary>
        private void FindHots()
        {
            // Hotspot objects are recreated on every render. The hovered one is carried over by
            // matching its rectangle position within half a pixel.
            var keep = hot;                             // giữ chấm đang rê qua mỗi lần vẽ
            hots.Clear(); hot = null;
            if (Params == null || Apply == null || dimBoxes.Count == 0) return;
            List<PvParam>? ps;
            // A throwing Params delegate is treated like an empty parameter list, and no hotspots
            // are shown.
            try { ps = Params(); } catch { ps = null; }
            if (ps == null || ps.Count == 0) return;
            var map = new List<KeyValuePair<E, List<PvParam>>>();
            var rs = new List<Rect>();
            foreach (var bx in dimBoxes)
            {
                // Only dimension numbers that PvParam.ForDim links to at least one parameter
                // become hotspots. rs is filled in the same order as map.
                var mine = PvParam.ForDim(bx.Key, ps);
                if (mine.Count == 0) continue;
                map.Add(new KeyValuePair<E, List<PvParam>>(bx.Key, mine));
                rs.Add(bx.Value);
            }
            PvParam.ResolveSpans(map);
            for (int i = 0; i < map.Count; i++)
            {
                var h = new PvHot(rs[i], map[i].Value);
                hots.Add(h);
                if (keep != null && Math.Abs(keep.R.X - h.R.X) < 0.5 && Math.Abs(keep.R.Y - h.R.Y) < 0.5)
                    hot = h;
            }
        }

        /// <summary>Cùng đường vẽ như Render, ra ảnh đủ cỡ.</summary>
        public SKBitmap Snapshot(int w, int h)
        {
            // A requested size below 1 is raised to 1. It uses the live zoom and pan, and it
            // records no dimension boxes.
            var bmp = new SKBitmap(Math.Max(1, w), Math.Max(1, h));
            using var g = new SKCanvas(bmp);
            g.Clear(Bg);
            Paint(g, d!, bmp.Width, bmp.Height, zoom, panX, panY);
            return bmp;
        }
        static readonly SKColor Bg = new SKColor(33, 40, 48);
        /// <summary>
        /// Keyed by layer name; entities on any other layer are drawn white.
        /// </summary>
        static readonly Dictionary<string, SKColor> Col = new()
        {
            ["BT"] = new SKColor(235, 238, 240), ["LOT"] = new SKColor(140, 150, 160),
            ["THEP"] = new SKColor(255, 85, 85), ["THEPMB"] = new SKColor(210, 80, 80),
            ["KT"] = new SKColor(70, 215, 130), ["TEXT"] = new SKColor(255, 215, 70),
            ["TRUC"] = new SKColor(225, 120, 240), ["TRUCKH"] = new SKColor(235, 238, 240),
            ["HATCH"] = new SKColor(80, 90, 100), ["DAT"] = new SKColor(180, 155, 115),
            ["COC"] = new SKColor(110, 165, 255),
            ["CAT"] = SKColors.White,
            ["BANG"] = new SKColor(220, 224, 228)};

        /// <summary>
        /// Arial is looked up once per weight, with the default typeface as the fallback.
        /// </summary>
        static SKTypeface Face(bool bold) => bold
            ? (arialB ??= SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) ?? SKTypeface.Default)
            : (arial ??= SKTypeface.FromFamilyName("Arial") ?? SKTypeface.Default);

        /// <summary>Vẽ một bản vẽ vào canvas, vừa khung; nếu có danh sách dims thì ghi lại
        /// ô chữ của từng con số kích thước.</summary>
        internal static void Paint(SKCanvas g, Dwg D, double W, double H, double zoom, double panX, double panY,
            List<KeyValuePair<E, Rect>>? dims = null)
        {
            // Fits the drawing's bounds plus a margin into W×H, then applies zoom and pan around
            // the centre. An empty or null drawing, or one with zero or invalid extent, draws
            // nothing.
            if (D == null || D.Es.Count == 0) return;
            // The margin is 4 units of D.S on each side. D.S is also used as the base size h for
            // dimension geometry.
            var bnd = D.Bounds(); double pad = 4 * D.S;
            double gw = bnd.W + 2 * pad, gh = bnd.Ht + 2 * pad;
            if (!(gw > 0) || !(gh > 0)) return;
            // Uniform scale, so the tighter axis decides. Example: bounds 10000×5000 with D.S 100
            // gives 10800×5800; in 800×600 that is min(0.0741, 0.1034) = 0.0741 before zoom.
            double k = Math.Min(W / gw, H / gh) * zoom;
            double mx = (bnd.X0 + bnd.X1) / 2, my = (bnd.Y0 + bnd.Y1) / 2;
            double cx = W / 2 + panX, cy = H / 2 + panY;
            double h = D.S;
            // Maps drawing coordinates to the screen. The y axis is flipped because the drawing's
            // y goes up while the canvas y goes down.
            Func<double, double, SKPoint> X = (x, y) =>
                new SKPoint((float)(cx + (x - mx) * k), (float)(cy - (y - my) * k));

            if (!Col.TryGetValue("TEXT", out var txt)) txt = SKColors.White;
            using var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke };
            using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
            foreach (var e in D.Es)
            {
                SKColor c = e.Ly != null && Col.TryGetValue(e.Ly, out var cc) ? cc : SKColors.White;
                // The stroke width depends on the layer. The dash pattern below scales with it,
                // using at least 1 per unit.
                float sw = e.Ly == "THEP" ? 2.6f : e.Ly == "CAT" ? 3.0f : e.Ly == "THEPMB" ? 1.8f
                    : e.Ly == "COC" ? 1.4f : e.Ly == "BT" || e.Ly == "BANG" ? 1.1f : 0.8f;
                line.Color = c; line.StrokeWidth = sw;
                float q = Math.Max(1f, sw);
                // DASHED is 3 on, 1 off. CENTER is long dash, gap, short dash, gap. The effect is
                // created per entity and disposed in the finally block.
                var pe = e.Lt == "DASHED" ? SKPathEffect.CreateDash(new[] { 3 * q, q }, 0)
                       : e.Lt == "CENTER" ? SKPathEffect.CreateDash(new[] { 3 * q, q, 1 * q, q }, 0) : null;
                line.PathEffect = pe;
                try
                {
                    switch (e.T)
                    {
                        case 'L':
                            g.DrawLine(X(e.X1, e.Y1), X(e.X2, e.Y2), line);
                            break;
                        case 'P':
                            if (e.Pts != null && e.Pts.Count >= 2)
                            {
                                using var path = new SKPath();
                                path.MoveTo(X(e.Pts[0][0], e.Pts[0][1]));
                                for (int i = 1; i < e.Pts.Count; i++) path.LineTo(X(e.Pts[i][0], e.Pts[i][1]));
                                if (e.Cl) path.Close();
                                g.DrawPath(path, line);
                            }
                            break;
                        case 'C': { var sc = X(e.X1, e.Y1); g.DrawCircle(sc, (float)(e.R * k), line); break; }
                        // A filled dot never gets a screen radius below 1.2, so it stays visible
                        // when zoomed out.
                        case 'D': { var sc = X(e.X1, e.Y1); fill.Color = c; g.DrawCircle(sc, (float)Math.Max(1.2, e.R * k), fill); break; }
                        case 'T': Txt(g, c, X(e.X1, e.Y1), e.S, e.H * k, e.Ha, e.Va, e.Rot, e.Bold); break;
                        case 'K':
                        {
                            // số trong vòng tròn, chữ ghi chú bên cạnh
                            bool ker = e.Ha != 'l';
                            // When Ha is not 'l', the circle sits to the right of X1 and the note
                            // is right-aligned to its left. With 'l' the whole layout is mirrored.
                            float rk = (float)(e.R * k);
                            {
                                var ck = X(e.X1 + (ker ? e.R : -e.R), e.Y1);
                                g.DrawCircle(ck, rk, line);
                                Txt(g, txt, ck, e.Pat, e.H * k, 'c', 'm');
                                Dwg.SplitLab(e.S, out var over, out var under);   // dòng trên + dòng dưới
                                double txk = ker ? e.X1 - 0.34 * e.H : e.X1 + 0.34 * e.H;
                                char aligk = ker ? 'r' : 'l';
                                // Va '0' puts the whole note on one centred line. Otherwise the
                                // two parts from SplitLab go above and below the centre line, and
                                // an empty part is skipped.
                                if (e.Va == '0') Txt(g, txt, X(txk, e.Y1), e.S, e.H * k, aligk, 'm');
                                else
                                {
                                    if (over != "") Txt(g, txt, X(txk, e.Y1 + 0.34 * e.H), over, e.H * k, aligk, 'b');
                                    if (under != "") Txt(g, txt, X(txk, e.Y1 - 0.30 * e.H), under, e.H * k, aligk, 't');
                                }
                            }
                            break;
                        }
                        case 'H':                                            // kích thước ngang
                        {
                            // s points from the measured points toward the dimension line.
                            // Extension lines start one h away from the object and run 0.5h past
                            // the dimension line.
                            double s = e.Y2 > e.Y1 ? 1 : -1;
                            foreach (double px in new[] { e.X1, e.X2 })
                                g.DrawLine(X(px, e.Y1 + s * h), X(px, e.Y2 + s * 1.5 * h), line);
                            // The dimension line runs 1.5h past each end, and each end gets a 45°
                            // tick 0.8h long on each side.
                            g.DrawLine(X(Math.Min(e.X1, e.X2) - 1.5 * h, e.Y2), X(Math.Max(e.X1, e.X2) + 1.5 * h, e.Y2), line);
                            foreach (double px in new[] { e.X1, e.X2 })
                                g.DrawLine(X(px - 0.8 * h, e.Y2 - 0.8 * h), X(px + 0.8 * h, e.Y2 + 0.8 * h), line);
                            // con số đưa ra ngoài khi đoạn quá ngắn
                            var hx = Calc.I(Math.Abs(e.X2 - e.X1) * (e.Lf > 0 ? e.Lf : 1));
                            // Rough text width: 1.21·h per character. With h 100, "270" gives 363.
                            // Against a 270 span (usable 190) the number moves past the far end by
                            // 181.5 + 140. A 1000 span keeps it centred.
                            double wd = 1.1 * 1.1 * h * hx.Length;
                            double cn = (e.X1 + e.X2) / 2;
                            if (wd > Math.Abs(e.X2 - e.X1) - 0.8 * h)
                                cn = Math.Max(e.X1, e.X2) + wd / 2 + 1.4 * h;
                            Txt(g, c, X(cn, e.Y2 + 0.7 * h), hx, 2.2 * h * k, 'c', 'b');   // chữ nằm trên đường kích thước
                            // The hit box is as wide as the estimated text and 2.2h tall, and it
                            // sits above the anchor because the text is bottom-aligned there.
                            if (dims != null) { var p = X(cn, e.Y2 + 0.7 * h); double half = wd * k / 2, ch = 2.2 * h * k; dims.Add(new KeyValuePair<E, Rect>(e, new Rect(p.X - half, p.Y - ch, 2 * half, ch))); }
                            break;
                        }
                        case 'V':                                            // kích thước đứng
                        {
                            // Same construction as the horizontal case with the axes swapped. The
                            // number is rotated 90° and placed left of the dimension line.
                            double s = e.X2 > e.X1 ? 1 : -1;
                            foreach (double py in new[] { e.Y1, e.Y2 })
                                g.DrawLine(X(e.X1 + s * h, py), X(e.X2 + s * 1.5 * h, py), line);
                            g.DrawLine(X(e.X2, Math.Min(e.Y1, e.Y2) - 1.5 * h), X(e.X2, Math.Max(e.Y1, e.Y2) + 1.5 * h), line);
                            foreach (double py in new[] { e.Y1, e.Y2 })
                                g.DrawLine(X(e.X2 - 0.8 * h, py - 0.8 * h), X(e.X2 + 0.8 * h, py + 0.8 * h), line);
                            var vz = Calc.I(Math.Abs(e.Y2 - e.Y1) * (e.Lf > 0 ? e.Lf : 1));
                            double wv = 1.1 * 1.1 * h * vz.Length;
                            double cyv = (e.Y1 + e.Y2) / 2;
                            // When the number does not fit, it is pushed above the top end, the
                            // same way the horizontal number is pushed right.
                            if (wv > Math.Abs(e.Y2 - e.Y1) - 0.8 * h)
                                cyv = Math.Max(e.Y1, e.Y2) + wv / 2 + 1.4 * h;
                            Txt(g, c, X(e.X2 - 0.7 * h, cyv), vz, 2.2 * h * k, 'c', 'b', 90);   // chữ xoay 90°
                            // The text is rotated, so the hit box is 2.2h wide and as tall as the
                            // estimated text, to the left of the anchor.
                            if (dims != null) { var p = X(e.X2 - 0.7 * h, cyv); double half = wv * k / 2, ch = 2.2 * h * k; dims.Add(new KeyValuePair<E, Rect>(e, new Rect(p.X - ch, p.Y - half, ch, 2 * half))); }
                            break;
                        }
                    }
                }
                finally { line.PathEffect = null; pe?.Dispose(); }
            }
        }

        /// <summary>
        /// Draws text anchored at a point. ha 'l', 'c' or 'r' sets the horizontal anchor; va 't',
        /// 'm' or any other value for the baseline sets the vertical one. rot is in degrees,
        /// counter-clockwise.
        /// </summary>
        static void Txt(SKCanvas g, SKColor c, SKPoint p, string s, double hpx, char ha, char va, double rot = 0, bool bold = false)
        {
            // Text under 4 pixels high is skipped rather than drawn as an unreadable smudge.
            if (hpx < 4 || string.IsNullOrEmpty(s)) return;
            // The font size is 1.25 × hpx.
            using var font = new SKFont(Face(bold), (float)(hpx * 1.25));
            using var paint = new SKPaint { IsAntialias = true, Color = c, Style = SKPaintStyle.Fill };
            float wpx = font.MeasureText(s);
            float x = ha == 'r' ? -wpx : ha == 'c' ? -wpx / 2 : 0f;
            float top = -font.Metrics.Ascent;
            // top is the ascent as a positive number. y + top is the baseline: 't' puts the top of
            // the letters at the anchor, the default puts the baseline on it, and 'm' puts it
            // roughly at mid-height.
            float y = va switch { 't' => 0f, 'm' => -top / 2 - (float)(hpx) * 0.10f, _ => -top };
            g.Save();
            g.Translate(p.X, p.Y);
            // The angle is negated because the canvas y axis points down, so a positive rot still
            // turns the text counter-clockwise on screen.
            if (rot != 0) g.RotateDegrees((float)-rot);
            g.DrawText(s, x, y + top, SKTextAlign.Left, font, paint);
            g.Restore();
        }
    }
}
