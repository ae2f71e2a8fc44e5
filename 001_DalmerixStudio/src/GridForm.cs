/*
 * Edits a project's axis grid in a dialog: X and Y span lists, the first axis number and letter,
 * bubble and dimension switches, axis extension, bubble sizes and a layer set. Every control
 * writes straight into prj.N, prj.S, GridX or GridY as it changes, then calls Redraw, which
 * rebuilds the drawing from the span strings, keys each span dimension as gx#i or gy#i and shows
 * it in the preview. Clicking a span number in the preview comes back through SpanParams and
 * SpanApply, which edit that span through its table, so the change reaches the project by the
 * table's Changed handler like any other edit. A snapshot taken in the constructor is written back
 * on close unless the OK button passed Valid and set Ok.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>Khung lưới trục: hai bảng khoảng cách X/Y (mỗi dòng một nhịp, chọn rồi Thêm/Tách/Xóa hoặc bấm đúp
/// để sửa), tên trục, bong bóng, kích thước, layer chung KT/KC, có xem trước và bấm vào số nhịp trên hình để
/// sửa.</summary>
public sealed class GridForm : AvaDialog
{
    private readonly TorvoLia.Project prj;
    /// <summary>
    /// Copies of prj.N and prj.S taken before any control can write to them; Restore puts them back
    /// when the dialog closes without Ok.
    /// </summary>
    private readonly Dictionary<string, double> oldN;
    private readonly Dictionary<string, string> oldS;
    /// <summary>
    /// Span strings as they were on open, restored together with oldN and oldS.
    /// </summary>
    private readonly string oldX;
    private readonly string oldY;
    private readonly MainForm.SpanTable tX;
    private readonly MainForm.SpanTable tY;
    private readonly TextBox tL0;
    private readonly TextBox nN0;
    private readonly TextBox nExt;
    private readonly CheckBox cT;
    private readonly CheckBox cB;
    private readonly CheckBox cL;
    private readonly CheckBox cR;
    private readonly CheckBox cDC;
    private readonly CheckBox cDT;
    private readonly CheckBox cDim;
    private readonly CheckBox cDmT;
    private readonly CheckBox cDmB;
    private readonly CheckBox cDmL;
    private readonly CheckBox cDmR;
    private readonly TextBlock lblInfo;
    private readonly TextBlock lblErr;
    /// <summary>
    /// Preview control; it gets its drawing from Redraw and calls SpanParams and SpanApply when a
    /// span number on the image is clicked.
    /// </summary>
    private readonly MainForm.KcView pv = new();
    /// <summary>
    /// While true, Redraw returns at once, so handlers that fire during construction do not build a
    /// preview from half-created controls; cleared at the end of the constructor.
    /// </summary>
    private bool busy = true;
    /// <summary>
    /// True only while SpanApply runs, telling Redraw to swap the drawing in place and keep the
    /// current zoom and pan instead of resetting the view.
    /// </summary>
    private bool pvKeep;

    /// <summary>
    /// Set only after Valid succeeds; the Closed handler reads it to decide whether to roll the
    /// project back.
    /// </summary>
    public bool Ok;

    public GridForm(TorvoLia.Project prj)
    {
        this.prj = prj;
        oldN = new Dictionary<string, double>(prj.N);
        oldS = new Dictionary<string, string>(prj.S);
        oldX = prj.GridX;
        oldY = prj.GridY;
        Title = TorvoLia.Brand.Title(Lang.T("Lưới trục — ") + TorvoLia.Ctx.GS("name"));
        Width = 1100;
        Height = 720;
        MinWidth = 860;
        MinHeight = 520;
        // The size set above is passed to FitScreen only after Width, Height and the minimums are
        // set.
        MainForm.FitScreen(this);

        pv.Name = "preview";
        // The preview pulls its clickable numbers from SpanParams and pushes edited values into
        // SpanApply.
        pv.Params = SpanParams;
        pv.Apply = SpanApply;
        DockPanel pvWrap = new()
        {
            Margin = new Thickness(0, 0, 0, 6),
            Children =
            {
                new TextBlock
                {
                    Text = Lang.T("Xem trước lưới trục"),
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0),
                }.Dock(Dock.Left),
                new TextBlock
                {
                    Text = Lang.T(
                        "Bấm số nhịp trên hình để sửa · Lăn chuột: phóng to · Kéo: di chuyển · Nhấp đúp: toàn cảnh"),
                    Foreground = DlgUi.Dim,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        lblInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, MinHeight = 26, Margin = new Thickness(0, 6, 0, 0) };
        lblInfo.Name = "info";
        DockPanel previewPane = new()
        {
            Margin = new Thickness(8),
            Children =
            {
                pvWrap.Dock(Dock.Top),
                lblInfo.Dock(Dock.Bottom),
                new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), Child = pv },
            },
        };

        // ---- trái: bảng khoảng cách + tên trục + bong bóng + kích thước + layer ----
        Grid form = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(10, 8, 16, 8),
        };
        // Adds c on a new Auto row spanning both columns and overwrites its margin, so any custom
        // margin must be set after this call.
        void full(Control c)
        {
            int r = form.RowDefinitions.Count;
            form.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            c.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(c, r);
            Grid.SetColumnSpan(c, 2);
            form.Children.Add(c);
        }
        void cap(string s)
        {
            TextBlock t = new()
            {
                Text = Lang.T(s).ToUpper(CultureInfo.CurrentCulture),
                FontWeight = FontWeight.Bold,
                FontSize = 11.5,
                Foreground = MainForm.Amber,
                TextWrapping = TextWrapping.Wrap,
            };
            // The first caption in the form gets no top gap; later ones get 10 to separate
            // sections.
            bool first = form.RowDefinitions.Count == 0;
            full(t);
            t.Margin = new Thickness(0, first ? 0 : 10, 0, 3);
        }
        // Adds a label in column 0 and the control, left-aligned, in column 1 of a new Auto row.
        void row(string s, Control c)
        {
            int r = form.RowDefinitions.Count;
            form.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            TextBlock t = new()
            {
                Text = Lang.T(s),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 5, 6, 3),
            };
            Grid.SetRow(t, r);
            form.Children.Add(t);
            c.Margin = new Thickness(0, 2, 0, 2);
            c.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetRow(c, r);
            Grid.SetColumn(c, 1);
            form.Children.Add(c);
        }
        // Builds a checkbox whose initial state is Ctx.G(k) > 0 and which writes 1 or 0 into
        // prj.N[k] and redraws on every toggle.
        CheckBox chk(string s, string k, string name)
        {
            CheckBox c = new() { Content = Lang.T(s), IsChecked = TorvoLia.Ctx.G(k) > 0 };
            c.Name = name;
            c.IsCheckedChanged += (_, _) =>
            {
                prj.N[k] = c.IsChecked == true ? 1 : 0;
                Redraw();
            };
            return c;
        }
        cap("Trục số (khoảng cách theo phương X)");
        tX = new MainForm.SpanTable(TorvoLia.Views.ParseSp(prj.GridX).ToList(), true, null, null, "gridx") { Height = 196 };
        full(tX);
        cap("Trục chữ (khoảng cách theo phương Y)");
        tY = new MainForm.SpanTable(TorvoLia.Views.ParseSp(prj.GridY).ToList(), false, null, null, "gridy") { Height = 196 };
        full(tY);
        full(new TextBlock
        {
            Text = Lang.T(
                "Chọn nhịp rồi bấm Sửa trục (hoặc nhấp đúp, F2) để sửa khoảng cách, Enter để xác nhận; phím Delete xóa trục."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = DlgUi.Dim,
        });
        lblErr = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Err };
        lblErr.Name = "err";
        full(lblErr);
        cap("Tên trục");
        // Starts from the stored gN0 when it parses as an integer, otherwise from 1; the callback
        // rounds and stores it as an invariant string, e.g. 2.6 becomes "3", then relabels the X
        // table.
        nN0 = MainForm.NumBox(int.TryParse(TorvoLia.Ctx.GS("gN0"), out int n0) ? n0 : 1, 0, 999, 0, 1, 80, v =>
        {
            prj.S["gN0"] = ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
            tX.Relabel();
            Redraw();
        });
        nN0.Name = "n0";
        row("Trục số bắt đầu từ", nN0);
        // At most two characters; the TextChanging handler below decides what is actually stored.
        tL0 = new TextBox { Text = TorvoLia.Ctx.GS("gL0"), Width = 80, MaxLength = 2, MinHeight = 26, Padding = new Thickness(5, 2) };
        tL0.Name = "l0";
        row("Trục chữ bắt đầu từ", tL0);
        cap("Bong bóng trục");
        WrapPanel bub = new();
        cT = chk("Trên", "gBT", "bt");
        cB = chk("Dưới", "gBB", "bb");
        cL = chk("Trái", "gBL", "bl");
        cR = chk("Phải", "gBR", "br");
        foreach (CheckBox c in new[] { cT, cB, cL, cR })
        {
            c.Margin = new Thickness(0, 2, 14, 2);
            bub.Children.Add(c);
        }
        full(bub);
        cap("Kích thước (DIM), đầu trục");
        cDim = chk("Ghi kích thước (DIM) lưới trục", "gDim", "dim");
        full(cDim);
        WrapPanel dims = new()
        {
            Children =
            {
                new TextBlock { Text = Lang.T("DIM phía:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) },
            },
        };
        cDmT = chk("Trên", "gDmT", "dmt");
        cDmB = chk("Dưới", "gDmB", "dmb");
        cDmL = chk("Trái", "gDmL", "dml");
        cDmR = chk("Phải", "gDmR", "dmr");
        foreach (CheckBox c in new[] { cDmT, cDmB, cDmL, cDmR })
        {
            c.Margin = new Thickness(0, 2, 14, 2);
            dims.Children.Add(c);
        }
        full(dims);
        // Indent set after full, since full overwrites the margin; the same holds for cDC and cDT
        // below.
        dims.Margin = new Thickness(18, 2, 0, 2);
        cDC = chk("Chuỗi kích thước từng nhịp", "gDimC", "dimc");
        full(cDC);
        cDC.Margin = new Thickness(18, 2, 0, 2);
        cDT = chk("Kích thước tổng", "gDimT", "dimt");
        full(cDT);
        cDT.Margin = new Thickness(18, 2, 0, 2);
        // The side, chain and total options are enabled only while the main DIM box is checked;
        // called once here so the initial state matches.
        void dimOn()
        {
            foreach (Control c in new Control[] { dims, cDC, cDT })
            {
                c.IsEnabled = cDim.IsChecked == true;
            }
        }
        cDim.IsCheckedChanged += (_, _) => dimOn();
        dimOn();
        // A negative stored extension is shown as 0; 0 is the value the label describes as
        // automatic.
        nExt = MainForm.NumBox(Math.Max(0, TorvoLia.Ctx.G("gExt")), 0, 100000, 0, 100, 90, v =>
        {
            prj.N["gExt"] = v;
            Redraw();
        });
        nExt.Name = "ext";
        row("Đầu trục ra ngoài móng (mm, 0 = tự động)", nExt);
        cap("Bóng số trục (mẫu kiến trúc, mm giấy)");
        // Numeric box for a bubble setting: the stored value is clamped into min..max, and the
        // step is 0.1 with two decimals, 0.5 with one, 1 otherwise, so gGap steps by 0.1 and gDia
        // by 0.5. The control name is the key lower-cased, e.g. gdia.
        TextBox M(string k, double min, double max, int dec)
        {
            TextBox num = MainForm.NumBox(Math.Clamp(TorvoLia.Ctx.G(k), min, max), min, max, dec,
                dec > 1 ? 0.1 : dec == 1 ? 0.5 : 1, 80, v =>
                {
                    prj.N[k] = v;
                    Redraw();
                });
            num.Name = k.ToLowerInvariant();
            return num;
        }
        row("Đường kính vòng ngoài", M("gDia", 4, 30, 1));
        row("Khoảng giữa hai vòng (0 = một vòng)", M("gGap", 0, 3, 2));
        row("Đoạn gạch tim nhô ra", M("gTick", 0, 10, 1));
        row("Cao chữ tên trục", M("gTxt", 1.5, 10, 1));
        cap("Bộ layer");
        ComboBox cLay = new() { Width = 360, MinHeight = 26, HorizontalAlignment = HorizontalAlignment.Left };
        cLay.Name = "layset";
        cLay.ItemsSource = new List<string> { Lang.T("Kết cấu (KC-TRUC, KC-KYHIEU, KC-TEXT…)"), Lang.T("Kiến trúc (KT-TRUC, KT-KYHIEU, KT-TENTRUC…)") };
        // Only the stored value "KT", in any case, selects the second entry; anything else,
        // including empty, selects the first.
        cLay.SelectedIndex = string.Equals(TorvoLia.Ctx.GS("gLay"), "KT", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        // Stores "KT" or "KC"; this does not call Redraw, so the preview does not change.
        cLay.SelectionChanged += (_, _) => prj.S["gLay"] = cLay.SelectedIndex == 1 ? "KT" : "KC";
        full(cLay);
        cLay.HorizontalAlignment = HorizontalAlignment.Left;
        full(new TextBlock
        {
            Text = Lang.T(
                "Một bộ lưới trục chung cho kiến trúc và kết cấu (lưu trong bản vẽ; MBM / MBD dùng lại). Trục lẻ: lệnh TRUC."),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360,
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = DlgUi.Dim,
        });

        // Fixed 400-wide column with horizontal scrolling off, so long labels wrap instead of
        // widening the form.
        ScrollViewer leftScroll = new()
        {
            Width = 400,
            Content = form,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        Button ok = DlgUi.Btn("Chọn điểm giao trục đầu và vẽ", true, false);
        ok.Name = "ok";
        ok.MinWidth = 240;
        ok.Background = MainForm.Accent;
        ok.Foreground = Brushes.White;
        // OK is refused while Valid fails, leaving the error text shown and the dialog open.
        ok.Click += (_, _) =>
        {
            if (!Valid())
            {
                return;
            }
            Ok = true;
            DialogResult = true;
        };
        Button cancel = DlgUi.Btn("Hủy", false, true);
        cancel.Name = "cancel";
        cancel.MinWidth = 90;
        // Closing without Ok triggers the Closed handler, which restores the snapshot.
        cancel.Click += (_, _) => Close();
        Content = new DockPanel
        {
            Children =
            {
                DlgUi.Bar(ok, cancel).Dock(Dock.Bottom),
                leftScroll.Dock(Dock.Left),
                previewPane,
            },
        };

        // Span edits, including ones made through SpanApply, land in the project here and trigger
        // a redraw.
        tX.Changed += () =>
        {
            prj.GridX = tX.Value;
            Redraw();
        };
        tY.Changed += () =>
        {
            prj.GridY = tY.Value;
            Redraw();
        };
        // Keeps only A–Z after upper-casing and stores "A" when nothing is left, e.g. "b1" stores
        // "B", then relabels the Y table.
        tL0.TextChanging += (_, _) =>
        {
            string z = new((tL0.Text ?? "").ToUpperInvariant().Where(ch => ch is >= 'A' and <= 'Z').ToArray());
            prj.S["gL0"] = z == "" ? "A" : z;
            tY.Relabel();
            Redraw();
        };
        // Only the shown text is upper-cased on leaving the box; the stored value was already
        // normalised while typing.
        tL0.LostFocus += (_, _) =>
        {
            string up = (tL0.Text ?? "").ToUpperInvariant();
            if (up != (tL0.Text ?? ""))
            {
                tL0.Text = up;
            }
        };
        // Runs on every close path, including Cancel and the window close button.
        Closed += (_, _) =>
        {
            if (!Ok)
            {
                Restore();
            }
        };
        // Construction is finished, so the first Redraw builds the initial preview.
        busy = false;
        Redraw();
    }

    /// <summary>Test: đặt nhịp từng phương trực tiếp.</summary>
    public void TestSetSpans(bool x, string spans) => (x ? tX : tY).TestSet(spans);
    /// <summary>Test: chuỗi nhịp hiện tại.</summary>
    public string TestSpans(bool x) => (x ? tX : tY).Value;
    public string TestInfo => lblInfo.Text;
    public string TestError => lblErr.Text;
    public bool TestHasPreview => pv.HasImage;
    /// <summary>
    /// Each clickable spot becomes its keys joined by commas, then "=" and the first parameter's
    /// ShowText.
    /// </summary>
    internal List<string> TestHots => pv.TestHots.Select(
        h => string.Join(",", h.Ps.Select(p => p.Key)) + "=" + h.Ps[0].ShowText).ToList();
    internal void TestRender() => pv.InvalidateVisual();
    /// <summary>
    /// Looks up the parameter the preview would offer for key; a missing key returns a message,
    /// otherwise the SpanApply result, which is null on success.
    /// </summary>
    internal string TestPv(string key, double v)
    {
        TorvoLia.PvParam? p = SpanParams().FirstOrDefault(q => q.Key == key);
        return p is null ? "không có số " + key : SpanApply(p, v);
    }

    /// <summary>Test: bấm nút Chọn điểm giao trục; trả <c>false</c> nếu còn thiếu trục.</summary>
    public bool TestOk()
    {
        // Same check and result as the OK button's click handler.
        if (!Valid())
        {
            return false;
        }
        Ok = true;
        DialogResult = true;
        return true;
    }

    /// <summary>
    /// Fails only when both directions parse to no spans; a grid with spans in one direction alone
    /// is accepted.
    /// </summary>
    private bool Valid()
    {
        if (TorvoLia.Views.ParseSp(prj.GridX).Length == 0 && TorvoLia.Views.ParseSp(prj.GridY).Length == 0)
        {
            lblErr.Text = Lang.T("Nhập ít nhất một khoảng cách trục.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Clears before refilling, so keys added during editing are removed rather than left behind.
    /// </summary>
    private void Restore()
    {
        prj.N.Clear();
        foreach (KeyValuePair<string, double> kv in oldN)
        {
            prj.N[kv.Key] = kv.Value;
        }
        prj.S.Clear();
        foreach (KeyValuePair<string, string> kv in oldS)
        {
            prj.S[kv.Key] = kv.Value;
        }
        prj.GridX = oldX;
        prj.GridY = oldY;
    }

    /// <summary>
    /// One parameter per span, X first then Y, keyed gx#i or gy#i with i the span index, labelled
    /// by the axes on both sides, e.g. index 0 spans AxisNum(0) to AxisNum(1). The keys match those
    /// TagSpans puts on the drawing.
    /// </summary>
    private List<TorvoLia.PvParam> SpanParams()
    {
        List<TorvoLia.PvParam> ps = [];
        double[] xs = TorvoLia.Views.ParseSp(prj.GridX);
        double[] ys = TorvoLia.Views.ParseSp(prj.GridY);
        for (int i = 0; i < xs.Length; i++)
        {
            ps.Add(new TorvoLia.PvParam(
                "gx#" + i.ToString(CultureInfo.InvariantCulture),
                "Nhịp trục " + TorvoLia.Views.AxisNum(i) + " – " + TorvoLia.Views.AxisNum(i + 1),
                "mm", xs[i]) { KeyOnly = true });
        }
        for (int i = 0; i < ys.Length; i++)
        {
            ps.Add(new TorvoLia.PvParam(
                "gy#" + i.ToString(CultureInfo.InvariantCulture),
                "Nhịp trục " + TorvoLia.Views.AxisChu(i) + " – " + TorvoLia.Views.AxisChu(i + 1),
                "mm", ys[i]) { KeyOnly = true });
        }
        return ps;
    }

    /// <summary>
    /// Returns null on success or a message for the preview to show.
    /// </summary>
    private string? SpanApply(TorvoLia.PvParam p, double v)
    {
        // Sửa kích thước 1 nhịp (giữ các nhịp khác): dùng đúng thao tác hủy được của bảng. Kích thước cả
        // lưới suy ra — đúng với hộp thoại này, vốn tự xây lại lưới theo bảng.
        if (p is null || !TorvoLia.PvParam.SpanKey(p.Key, out string axis, out int k))
        {
            return Lang.T("Không sửa được số này.");
        }
        // Values outside 100 to 200 000 mm are refused before any table is touched.
        if (v < 100 || v > 200000)
        {
            return Lang.T("Nhịp từ 100 tới 200 000 mm.");
        }
        // Any axis other than gx or gy leaves t null and gives the missing-span message.
        MainForm.SpanTable? t = axis == "gx" ? tX : axis == "gy" ? tY : null;
        // Any Redraw reached while SetAt runs keeps the current view; the finally clears the flag
        // even if SetAt throws.
        pvKeep = true;
        try
        {
            return t is not null && t.SetAt(k, Math.Round(v, 2)) ? null : Lang.T("Không còn nhịp này.");
        }
        finally
        {
            pvKeep = false;
        }
    }

    /// <summary>Gắn khóa số cho các đoạn đo từng nhịp: phương X → nhịp trục số (gx#i), phương Y → nhịp trục chữ
    /// (gy#i).</summary>
    private static void TagSpans(TorvoLia.Dwg d, double[] xs, double[] ys)
    {
        // Cumulative axis positions starting at 0: xs = [3000, 4500] gives X = [0, 3000, 7500]. An
        // untagged 'H' entity running from 3000 to 7500, within 0.5 at each end, gets key gx#1,
        // and the first matching span wins. 'V' entities are matched the same way against Y.
        List<double> X = [0], Y = [0];
        foreach (double v in xs)
        {
            X.Add(X[^1] + v);
        }
        foreach (double v in ys)
        {
            Y.Add(Y[^1] + v);
        }
        foreach (TorvoLia.E e in d.Es.Where(e => e.T is 'H' or 'V' && string.IsNullOrEmpty(e.K)))
        {
            bool h = e.T == 'H';
            List<double> S = h ? X : Y;
            double lo = h ? Math.Min(e.X1, e.X2) : Math.Min(e.Y1, e.Y2);
            double hi = h ? Math.Max(e.X1, e.X2) : Math.Max(e.Y1, e.Y2);
            for (int i = 0; i + 1 < S.Count; i++)
            {
                if (Math.Abs(lo - S[i]) < 0.5 && Math.Abs(hi - S[i + 1]) < 0.5)
                {
                    e.K = (h ? "gx#" : "gy#") + i.ToString(CultureInfo.InvariantCulture);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Clears the error, rebuilds the whole drawing from the span strings and keys its spans. The
    /// view resets unless pvKeep is set, then the summary line is updated.
    /// </summary>
    private void Redraw()
    {
        if (busy)
        {
            return;
        }
        double[] xs = TorvoLia.Views.ParseSp(prj.GridX);
        double[] ys = TorvoLia.Views.ParseSp(prj.GridY);
        lblErr.Text = "";
        try
        {
            double ext = TorvoLia.Views.GridExt(prj);
            TorvoLia.Dwg d = TorvoLia.Views.Grid(xs, ys, ext);
            // Trục số gắn khóa theo phương; giao thẳng đứng có khóa gx#i → bấm số nhịp trên hình để sửa đúng
            // nhịp đó. Trục lẻ bổ sung (không có trong công thức) chỉ đổi kích thước được khi tạo trục.
            TagSpans(d, xs, ys);
            if (pvKeep)
            {
                pv.Replace(d); // sửa kích thước 1 nhịp: giữ góc nhìn và số đã gán khóa
            }
            else
            {
                pv.D = d;
                pv.ResetView();
            }
            // Axis counts are spans plus one, so xs = [3000, 4500] reads as 3 axes from AxisNum(0)
            // to AxisNum(2) with a width of 7,500 mm.
            lblInfo.Text = Lang.T(string.Format(
                "Lưới {0} × {1} trục (trục {2} → {3}, {4} → {5}) · kích thước {6:#,0} × {7:#,0} mm",
                xs.Length + 1, ys.Length + 1,
                TorvoLia.Views.AxisNum(0), TorvoLia.Views.AxisNum(xs.Length),
                TorvoLia.Views.AxisChu(0), TorvoLia.Views.AxisChu(ys.Length),
                xs.Sum(), ys.Sum()));
        }
        catch (Exception ex)
        {
            // A failed build empties the preview and shows the exception message instead of the
            // summary.
            pv.D = null;
            lblInfo.Text = Lang.T("Không dựng được lưới: ") + ex.Message;
        }
    }
}
