/*
 * Builds a fixed-width dialog of labelled controls in a two-column grid, fills three combo boxes
 * from the project's items filtered by type, and restores the previous choices from UiMem. On OK
 * it checks that both spacing boxes parse, then packs every choice into a new QuickPlanOpt and
 * stores the choices back in UiMem. Finally it sets DialogResult. Combo choices are stored as the
 * item's text and found again by text, so the raw dictionary must be filled by Sel before any
 * combo is restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using TorvoLia;

namespace Dalmerix.Studio;
public sealed class QuickPlanForm : AvaDialog
{
    /// <summary>
    /// Holds a default QuickPlanOpt until Ok replaces it, so callers should read it only after a
    /// true DialogResult.
    /// </summary>
    public QuickPlanOpt Opt = new QuickPlanOpt();
    static readonly IBrush HeadBrush = new SolidColorBrush(Color.FromRgb(227, 164, 67));

    private readonly Project prj;
    private readonly TextBox tX, tY, tAxes;
    private readonly CheckBox cGrid, cV, cH, cSkip, cBH, cBV;
    private readonly RadioButton rCont, rSpan;
    private readonly ComboBox cbS, cbP, cbB;
    private const string NoneItem = "(không vẽ)";
    /// <summary>
    /// Keeps each combo's list before translation, because the first shown entry is localized.
    /// MemLoad and MemSave match stored text against this list.
    /// </summary>
    private readonly Dictionary<ComboBox, List<string>> raw = new Dictionary<ComboBox, List<string>>();

    public QuickPlanForm(Project prj)
    {
        this.prj = prj;
        Title = Lang.T("Vẽ nhanh mặt bằng móng");
        Width = 640; SizeToContent = SizeToContent.Height; CanResize = false;
        var g = new Grid { Margin = new Thickness(14, 6, 14, 0), ColumnDefinitions = new ColumnDefinitions("250,*") };
        // Next free grid row: Head and Row each add one Auto row and advance r, so controls appear
        // in the order they are built.
        int r = 0;
        void Head(string s)
        {
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var t = new TextBlock
            {
                Text = Lang.T(s).ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                FontWeight = FontWeight.Bold, FontSize = 12, Foreground = HeadBrush, Margin = new Thickness(0, 10, 0, 2)
            };
            t.TextWrapping = TextWrapping.Wrap;
            Grid.SetRow(t, r); Grid.SetColumnSpan(t, 2); g.Children.Add(t); r++;
        }
        void Row(string s, Control c)
        {
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            if (!string.IsNullOrEmpty(s))
            {
                var lb = new TextBlock { Text = Lang.T(s), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 6, 3) };
                Grid.SetRow(lb, r); g.Children.Add(lb);
            }
            // Toggle buttons get a small negative vertical margin, other controls a positive one.
            c.Margin = c is ToggleButton ? new Thickness(0, -2, 0, -2) : new Thickness(0, 2, 0, 2);
            c.HorizontalAlignment = HorizontalAlignment.Left; c.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(c, r); Grid.SetColumn(c, 1); g.Children.Add(c); r++;
        }
        CheckBox Chk(string s, bool v, string nm) => new CheckBox
        {
            Content = new TextBlock { Text = Lang.T(s), TextWrapping = TextWrapping.Wrap },
            IsChecked = v, Name = nm
        };
        // Index 0 is always NoneItem and entries 1.. follow prj.Items order for any type in the
        // '|' list. It preselects the first real item when one exists.
        ComboBox Sel(string type, string nm)
        {
            var items = new List<string> { NoneItem };
            foreach (var m in prj.Items.Where(i => type.Split('|').Contains(i.Type)))
                items.Add($"{m.Name}  –  {Defs.Label[m.Type]}");
            var c = new ComboBox { Width = 260, ItemsSource = items.Select((x, i) => i == 0 ? Lang.T(x) : x).ToList(), Name = nm };
            raw[c] = items;
            c.SelectedIndex = items.Count > 1 ? 1 : 0;
            return c;
        }
        Head("Lưới trục");
        tX = DlgUi.Box(prj.GridX, 300); tX.Name = "xs"; Row("Khoảng cách trục 1, 2, 3… (mm)", tX);
        tY = DlgUi.Box(prj.GridY, 300); tY.Name = "ys"; Row("Khoảng cách trục A, B, C… (mm)", tY);
        cGrid = Chk("Vẽ lưới trục, bong bóng, kích thước", true, "grid"); Row("", cGrid);

        Head("Móng băng");
        cbS = Sel("bang", "strip"); Row("Loại móng băng", cbS);
        cV = Chk("Theo các trục số 1, 2, 3… (phương đứng)", true, "stripv"); Row("", cV);
        cH = Chk("Theo các trục chữ A, B, C… (phương ngang)", true, "striph"); Row("", cH);
        tAxes = DlgUi.Box("", 300); tAxes.Name = "axes"; Row("Chỉ các trục (vd 1,3,A-C)", tAxes);
        rCont = new RadioButton { GroupName = "mbm_split", Content = Lang.T("Liên tục suốt trục"), IsChecked = true, Margin = new Thickness(0, 0, 16, 0), Name = "cont" };
        rSpan = new RadioButton { GroupName = "mbm_split", Content = Lang.T("Từng nhịp"), IsChecked = false, Name = "span" };
        Row("Cách chia đoạn", new StackPanel { Orientation = Orientation.Horizontal, Children = { rCont, rSpan } });

        Head("Móng đơn / đài cọc tại giao trục");
        // If a strip type was preselected, the point footing defaults to none. For example, a
        // project with one "bang" item gets cbS at 1 and cbP forced to 0.
        cbP = Sel("don|coc", "point"); if (cbS.SelectedIndex > 0) cbP.SelectedIndex = 0; Row("Loại móng", cbP);
        cSkip = Chk("Bỏ qua giao trục đã có móng băng", true, "skip"); Row("", cSkip);

        Head("Giằng móng (nối các móng tại giao trục)");
        // When no point footing is selected, the beam combo defaults to none too; the restores
        // below can still override both defaults.
        cbB = Sel("giang", "beam"); if (cbP.SelectedIndex == 0) cbB.SelectedIndex = 0; Row("Loại giằng", cbB);
        cBH = Chk("Phương ngang", true, "beamh"); Row("", cBH);
        cBV = Chk("Phương đứng", true, "beamv"); Row("", cBV);
        // nhớ lựa chọn lần trước
        MemLoad("mbGrid", cGrid); MemLoad("mbStrip", cbS); MemLoad("mbV", cV); MemLoad("mbH", cH);
        MemLoad("mbAxes", tAxes);
        // Each restore clears the partner radio, so at most one ends up checked. If both were
        // stored as "1", rSpan loads last and wins.
        MemLoad("mbCont", rCont); if (rCont.IsChecked == true) rSpan.IsChecked = false;
        MemLoad("mbSpan", rSpan); if (rSpan.IsChecked == true) rCont.IsChecked = false;
        MemLoad("mbPoint", cbP); MemLoad("mbSkip", cSkip); MemLoad("mbBeam", cbB); MemLoad("mbBH", cBH); MemLoad("mbBV", cBV);

        var ok = DlgUi.Btn("Chọn điểm giao trục 1-A và vẽ", true, false); ok.Name = "ok";
        var cc = DlgUi.Btn("Hủy", false, true); cc.Name = "cancel";
        ok.Click += (s, e) => Ok(); cc.Click += (s, e) => Close();
        var root = new DockPanel();
        var bar = DlgUi.Bar(ok, cc); bar.Margin = DlgUi.BarPad; DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer
        {
            Content = g, MaxHeight = 640,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = root;
        DlgUi.Cap(this, 1200, 800);
    }

    /// <summary>
    /// Sets both radios directly, with no restore or validation.
    /// </summary>
    public void TestContinuous(bool continuous)
    {
        rCont.IsChecked = continuous;
        rSpan.IsChecked = !continuous;
    }

    /// <summary>
    /// Returns null for none (0) or no selection (-1). Otherwise it repeats the same filter and
    /// order used to fill the combo, so SelectedIndex - 1 points back at the shown item.
    /// </summary>
    Mong Sel(ComboBox cb, string type)
    {
        if (cb.SelectedIndex <= 0) return null;
        return prj.Items.Where(i => type.Split('|').Contains(i.Type)).ToList()[cb.SelectedIndex - 1];
    }

    void Ok()
    {
        // If either spacing text parses to no values, the message is shown and the dialog stays
        // open with Opt unchanged.
        if (Views.ParseSp(tX.Text).Length == 0 || Views.ParseSp(tY.Text).Length == 0)
        {
            Dlg.Msg("Nhập khoảng cách trục cho cả hai phương (vd 3600 4200 hoặc 3x3600).", Title, this, DlgIcon.None);
            return;
        }
        Opt = new QuickPlanOpt
        {
            Xs = (tX.Text ?? "").Trim(), Ys = (tY.Text ?? "").Trim(),
            Grid = cGrid.IsChecked == true,
            Strip = Sel(cbS, "bang"),
            StripV = cV.IsChecked == true, StripH = cH.IsChecked == true,
            Axes = (tAxes.Text ?? "").Trim(),
            Continuous = rCont.IsChecked == true,
            Point = Sel(cbP, "don|coc"),
            SkipOnStrip = cSkip.IsChecked == true,
            Beam = Sel(cbB, "giang"),
            BeamH = cBH.IsChecked == true, BeamV = cBV.IsChecked == true
        };
        // ghi nhớ lựa chọn cho lần sau
        MemSave("mbGrid", cGrid); MemSave("mbStrip", cbS); MemSave("mbV", cV); MemSave("mbH", cH);
        // Choices are stored only on this OK path; Cancel closes without saving, so the next
        // opening restores the earlier choices.
        MemSave("mbAxes", tAxes);
        MemSave("mbCont", rCont); MemSave("mbSpan", rSpan); MemSave("mbPoint", cbP);
        MemSave("mbSkip", cSkip); MemSave("mbBeam", cbB); MemSave("mbBH", cBH); MemSave("mbBV", cBV);
        // Set last, after Opt and the stored choices are complete.
        DialogResult = true;
    }

    /// <summary>
    /// A missing key leaves the built-in default; any stored value other than "1" unchecks the
    /// control.
    /// </summary>
    static void MemLoad(string k, ToggleButton c)
    { string s = UiMem.Get(k); if (s != null) c.IsChecked = s == "1"; }
    static void MemSave(string k, ToggleButton c) => UiMem.Set(k, c.IsChecked == true ? "1" : "0");
    static void MemLoad(string k, TextBox t) { string s = UiMem.Get(k); if (s != null) t.Text = s; }
    /// <summary>
    /// A null Text is stored as an empty string.
    /// </summary>
    static void MemSave(string k, TextBox t) => UiMem.Set(k, t.Text ?? "");
    void MemLoad(string k, ComboBox cb)
    {
        // Does nothing if the key is missing or the combo was not built by Sel. Unknown text keeps
        // the default selection.
        string nm = UiMem.Get(k); if (nm == null || !raw.TryGetValue(cb, out var its)) return;
        int i = its.IndexOf(nm); if (i >= 0) cb.SelectedIndex = i; // không có -> giữ mặc định
    }
    /// <summary>
    /// Stores the untranslated text at the selected index, so the choice is found by name even if
    /// item order changes. NoneItem is stored in its untranslated form, and an index outside the
    /// list stores "".
    /// </summary>
    void MemSave(string k, ComboBox cb)
    {
        int i = cb.SelectedIndex;
        UiMem.Set(k, raw.TryGetValue(cb, out var its) && i >= 0 && i < its.Count ? its[i] : "");
    }
}
