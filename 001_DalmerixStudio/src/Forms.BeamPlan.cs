/*
 * Builds a parameter dialog for quickly drawing a plan of columns and beams, with a two-column
 * grid of section headings and labelled input rows. Grid spacings come from the project, and two
 * combo boxes list the project's beam items after a leading "none" entry. Beam choices, the axes
 * filter and the columns checkbox are restored from UiMem when the dialog opens. On OK, the dialog
 * checks that some spacing was entered, fills Opt, saves those choices back to UiMem and sets
 * DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using TorvoLia;

namespace Dalmerix.Studio
{
    // Dialog nhập tham số "Vẽ nhanh mặt bằng cột và dầm". Chọn kiểu dầm riêng cho
    // dầm vẽ theo trục chữ (ngang) và theo trục số (đứng); để "(không vẽ)" thì
    // bỏ qua dầm hướng đó.
    public sealed class BeamPlanForm : AvaDialog
    {
        public BeamPlanOpt Opt;
        static readonly IBrush HeadBrush =
            new SolidColorBrush(Color.FromRgb(227, 164, 67));
        readonly Project prj;
        readonly TextBox tX, tY, tAxes;
        readonly ComboBox cbH, cbV;
        readonly CheckBox cGrid, cCols;
        const string NoneItem = "(không vẽ)";
        /// <summary>
        /// Maps each beam combo to its untranslated item texts, in the same order as the displayed
        /// list. Index 0 is NoneItem and index k is the (k-1)th beam. The memory helpers compare
        /// these raw texts, so a saved choice still matches when the UI language changes.
        /// </summary>
        readonly Dictionary<ComboBox, List<string>> raw = new Dictionary<ComboBox, List<string>>();

        public BeamPlanForm(Project prj)
        {
            this.prj = prj;
            Title = Lang.T("Vẽ nhanh mặt bằng dầm");
            Width = 640;
            SizeToContent = SizeToContent.Height;
            CanResize = false;

            var grid = new Grid
            {
                Margin = new Thickness(14, 6, 14, 0),
                ColumnDefinitions = ColumnDefinitions.Parse("250,*"),
            };
            // Row cursor shared by head and row. Each call appends one auto-height row and
            // advances r, so the order of calls below sets the order on screen.
            int r = 0;

            Action<string> head = s =>
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var tx = new TextBlock
                {
                    Text = Lang.T(s).ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                    FontWeight = FontWeight.Bold,
                    FontSize = 12,
                    Foreground = HeadBrush,
                    Margin = new Thickness(0, 10, 0, 2),
                    TextWrapping = TextWrapping.Wrap,
                };
                Grid.SetRow(tx, r);
                Grid.SetColumnSpan(tx, 2);
                grid.Children.Add(tx);
                r++;
            };
            Action<string, Control> row = (s, c) =>
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                if (!string.IsNullOrEmpty(s))
                {
                    var lb = new TextBlock { Text = Lang.T(s), VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 6, 3) };
                    Grid.SetRow(lb, r);
                    grid.Children.Add(lb);
                }
                // Toggle buttons such as the checkboxes get a -2 top and bottom margin; every
                // other control gets 2.
                c.Margin = c is ToggleButton ? new Thickness(0, -2, 0, -2) : new Thickness(0, 2, 0, 2);
                c.HorizontalAlignment = HorizontalAlignment.Left;
                c.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetRow(c, r);
                Grid.SetColumn(c, 1);
                grid.Children.Add(c);
                r++;
            };
            Func<string, ComboBox> combo = nm =>
            {
                var items = new List<string> { NoneItem };
                foreach (var i in prj.Items.Where(i => Defs.IsBeam(i.Type)))
                    items.Add(i.Name + "  –  " + Calc.I(i.P["b"]) + "x" + Calc.I(i.P["h"]));
                var cb = new ComboBox
                {
                    Width = 280,
                    ItemsSource = items.Select((x, i) => i == 0 ? Lang.T(x) : x).ToList(),
                };
                cb.Name = nm;
                raw[cb] = items;
                // Defaults to the first beam when the project has any, otherwise to the "none"
                // entry.
                cb.SelectedIndex = items.Count > 1 ? 1 : 0;
                return cb;
            };

            head("Lưới trục (lấy từ LUOI)");
            tX = DlgUi.Box(prj.GridX, 300); tX.Name="xs"; row("Khoảng cách trục số (mm)", tX);
            tY = DlgUi.Box(prj.GridY, 300); tY.Name="ys"; row("Khoảng cách trục chữ (mm)", tY);
            cGrid = new CheckBox { Content = new TextBlock { Text = Lang.T("Vẽ lại lưới trục"), TextWrapping = TextWrapping.Wrap },
                IsChecked = !prj.HasOrigin }; cGrid.Name="grid"; row("", cGrid);

            head("Dầm");
            cbH = combo("beamh"); row("Dầm theo trục chữ (ngang)", cbH);
            cbV = combo("beamv"); row("Dầm theo trục số (đứng)", cbV);
            tAxes = DlgUi.Box("", 300); tAxes.Name="axes"; row("Chỉ các trục (vd 1,3,A,C)", tAxes);
            cCols = new CheckBox { Content = new TextBlock { Text = Lang.T("Vẽ cột tại giao trục (kích thước cột lấy từ dầm)"), TextWrapping = TextWrapping.Wrap },
                IsChecked = true }; cCols.Name="cols"; row("", cCols);
            // Must run after combo() has filled raw, because the ComboBox overload looks items up
            // there. A stored value overrides only these four controls; spacings and the grid
            // checkbox always start from the project.
            MemLoad("mbdH", cbH); MemLoad("mbdV", cbV);
            MemLoad("mbdAxes", tAxes); MemLoad("mbdCols", cCols);

            var ok = DlgUi.Btn("Chọn điểm giao trục đầu và vẽ", true);
            ok.Name="ok";
            var cancel = DlgUi.Btn("Hủy");
            cancel.Name="cancel";
            ok.Click += (s, e) =>
            {
                // Rejects the input only when both spacing boxes parse to nothing; one direction
                // alone is accepted.
                if (Views.ParseSp(tX.Text).Length == 0 && Views.ParseSp(tY.Text).Length == 0)
                {
                    Dlg.Msg("Nhập khoảng cách trục.", Title, this);
                    return;
                }
                // Uses the same filter over prj.Items as combo(), so combo index i maps to beams[i
                // - 1]. For example, SelectedIndex 2 picks beams[1], and index 0 gives null,
                // meaning no beam in that direction.
                var beams = prj.Items.Where(i => Defs.IsBeam(i.Type)).ToList();
                Opt = new BeamPlanOpt
                {
                    Xs = (tX.Text ?? "").Trim(),
                    Ys = (tY.Text ?? "").Trim(),
                    Grid = cGrid.IsChecked == true,
                    BeamH = cbH.SelectedIndex > 0 ? beams[cbH.SelectedIndex - 1] : null,
                    BeamV = cbV.SelectedIndex > 0 ? beams[cbV.SelectedIndex - 1] : null,
                    Cols = cCols.IsChecked == true,
                    Axes = (tAxes.Text ?? "").Trim(),
                };
                MemSave("mbdH", cbH); MemSave("mbdV", cbV);
                MemSave("mbdAxes", tAxes); MemSave("mbdCols", cCols);
                // Cancel only closes the dialog, so Opt is not assigned and nothing is saved.
                DialogResult = true;
            };
            cancel.Click += (s, e) => Close();

            var bar = DlgUi.Bar(ok, cancel); bar.Margin = DlgUi.BarPad;
            var sp = new StackPanel();
            sp.Children.Add(grid);
            sp.Children.Add(bar);
            Content = sp;
        }

        /// <summary>
        /// A stored "1" checks the box and any other stored value unchecks it. With no stored
        /// value, the checkbox keeps the state set in the constructor.
        /// </summary>
        static void MemLoad(string k, ToggleButton c)
        {
            var v = UiMem.Get(k);
            if (v != null) c.IsChecked = (v == "1");
        }
        static void MemSave(string k, ToggleButton c)
        {
            UiMem.Set(k, c.IsChecked == true ? "1" : "0");
        }
        static void MemLoad(string k, TextBox t)
        {
            var v = UiMem.Get(k);
            if (v != null) t.Text = v;
        }
        static void MemSave(string k, TextBox t)
        {
            UiMem.Set(k, t.Text ?? "");
        }
        /// <summary>
        /// Restores the combo selection by matching the stored raw text. If no entry matches, for
        /// example because that beam no longer exists, the default selection is left as it is.
        /// </summary>
        void MemLoad(string k, ComboBox cb)
        {
            var v = UiMem.Get(k);
            if (v == null || !raw.TryGetValue(cb, out var items)) return;
            int i = items.IndexOf(v);
            if (i >= 0) cb.SelectedIndex = i;
        }
        void MemSave(string k, ComboBox cb)
        {
            int i = cb.SelectedIndex;
            // Stores the raw text of the selected entry, or an empty string when nothing is
            // selected or the index falls outside the list.
            UiMem.Set(k, raw.TryGetValue(cb, out var items) && i >= 0 && i < items.Count ? items[i] : "");
        }
    }
}
