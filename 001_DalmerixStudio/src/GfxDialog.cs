using System;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio
{
    // Tùy chọn hiển thị đồ họa 3D — cửa sổ riêng.
    public sealed class GfxDialog : AvaDialog
    {
        readonly System.Func<bool> applyFn;
        readonly System.Action    restoreFn;
        public event System.Action Applied;

        public VisualStyle3D Style { get; private set; }

        /// <summary>Mức chi tiết mô hình có đổi khi Áp dụng hay không → host phải dựng lại cảnh mới có hiệu lực.</summary>
        public bool DetailChanged { get; private set; }

        static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>Trị ô combo "Nắng": (tên, phương vị, độ cao); mục cuối "Tùy chỉnh" không có hướng cố định.</summary>
        static readonly (string Ten, double Az, double Alt)[] Suns = {
            ("Buổi sáng (Đông, 30°)", 90, 30), ("Đông Nam (40°)", 135, 40), ("Buổi trưa (Nam, 70°)", 180, 70),
            ("Buổi chiều (Tây, 30°)", 270, 30), ("Tùy chỉnh", double.NaN, double.NaN) };

        public GfxDialog(VisualStyle3D cur)
        {
            Title = Lang.T("Tùy chọn hiển thị đồ họa"); Width = 470; SizeToContent = SizeToContent.Height; CanResize = false;
            Style = cur;
            // The snapshot has to be taken before any control can write to Gfx3D. Apply changes
            // the globals immediately, so this snapshot is the only way back.
            var saved = Gfx3D.Save(); var savedVs = cur;               // chụp lại trạng thái lúc mở — "Thôi" hoàn nguyên

            var g = new Grid { Margin = DlgUi.Pad };
            g.ColumnDefinitions = new ColumnDefinitions("170,*");
            int row = 0;
            void Row(string lab, Control ctl) {
                g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                // An empty label still adds an empty cell, so the control stays in column 1. A
                // null label instead makes the control span both columns.
                if (lab != null) { var t = new TextBlock { Text = lab.Length > 0 ? Lang.T(lab) : "", VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0,4,8,4) };
                              Grid.SetRow(t, row); g.Children.Add(t); }
                // CheckBox: lề dọc âm để các hàng hộp check nằm sát nhau
                ctl.Margin = ctl is CheckBox ? new Avalonia.Thickness(0, -2, 0, -2) : new Avalonia.Thickness(0,4,0,4);
                // Every call adds a new Auto row, so controls appear in the order Row is called.
                Grid.SetRow(ctl, row); Grid.SetColumn(ctl, lab != null ? 1 : 0);
                if (lab == null) Grid.SetColumnSpan(ctl, 2);
                g.Children.Add(ctl); row++;
            }
            TextBlock Head(string s) => new TextBlock { Text = Lang.T(s), FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0,8,0,2) };

            // — Kiểu vẽ —
            var cbVs = new ComboBox { ItemsSource = ScriptCmds.Vs3Names.Select(n => Lang.T(n)).ToList(), HorizontalAlignment = HorizontalAlignment.Left,
                                      SelectedIndex = (int)cur, Name = "style" };
            var chEdges = new CheckBox { Content = Lang.T("Hiện cạnh ở kiểu Thực tế (Show Edges)"), IsChecked = Gfx3D.RealEdges, Name = "edges" };
            var chSil   = new CheckBox { Content = Lang.T("Nét viền đậm (Silhouettes)"), IsChecked = Gfx3D.Silhouettes, VerticalAlignment = VerticalAlignment.Center, Name = "silhouettes" };
            var cbSilW  = new ComboBox { Width = 80, Margin = new Avalonia.Thickness(10,0,0,0), VerticalAlignment = VerticalAlignment.Center,
                                         ItemsSource = Enumerable.Range(1,6).Select(i => i + " px").ToList(), SelectedIndex = Math.Max(0, Math.Min(5, Gfx3D.SilW - 1)), Name = "silwidth" };
            var silPanel = new StackPanel { Orientation = Orientation.Horizontal, Children = { chSil, cbSilW } };

            // — Bóng —
            var chSh = new CheckBox { Content = Lang.T("Bóng đổ theo nắng (Cast Shadows)"), IsChecked = Gfx3D.Shadows, Name = "shadows" };
            var chAo = new CheckBox { Content = Lang.T("Bóng môi trường (Ambient Shadows)"), IsChecked = Gfx3D.Ambient, Name = "ambient" };

            // — Ánh sáng — nắng preset chuẩn: Buổi sáng (Đông 30°) / Đông Nam (40°) / Buổi trưa (Nam 70°) / Buổi chiều (Tây 30°) + Tùy chỉnh (phương vị + độ cao)
            var cbSun = new ComboBox { ItemsSource = Suns.Select(t => Lang.T(t.Ten)).ToList(), HorizontalAlignment = HorizontalAlignment.Left, Name = "sun" };
            var tbAz  = DlgUi.Box(Gfx3D.SunAz.ToString("0.#", IC), 64);   tbAz.Name = "azimuth";
            var tbAlt = DlgUi.Box(Gfx3D.SunAlt.ToString("0.#", IC), 64);  tbAlt.Name = "altitude";
            var sunCustom = new StackPanel { Orientation = Orientation.Horizontal,
                Children = { new TextBlock { Text = Lang.T("phương vị"), VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0,0,6,0) }, tbAz,
                             new TextBlock { Text = Lang.T("°   độ cao"), VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(4,0,6,0) }, tbAlt,
                             new TextBlock { Text = "°", VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(4,0,0,0) } } };
            // Presets are matched within 0.01° on both angles. The NaN entry never matches because
            // any comparison with NaN is false.
            int sunIdx = Array.FindIndex(Suns, t => Math.Abs(t.Az - Gfx3D.SunAz) < .01 && Math.Abs(t.Alt - Gfx3D.SunAlt) < .01);
            cbSun.SelectedIndex = sunIdx >= 0 ? sunIdx : Suns.Length - 1;   // hướng không trùng preset nào → "Tùy chỉnh"
            bool busy = false;
            // SelectedIndex can be -1 while the selection is being cleared, so it is clamped to 0
            // before indexing Suns.
            cbSun.SelectionChanged += (s, e) => { var sp = Suns[Math.Max(0, cbSun.SelectedIndex)];
                if (double.IsNaN(sp.Az)) return;                            // Tùy chỉnh: phương vị/độ cao do người dùng nhập
                // busy is raised while the preset values are written, so the TextChanging handlers
                // below don't switch the combo back to "Tùy chỉnh" mid-update.
                busy = true; tbAz.Text = sp.Az.ToString("0", IC); tbAlt.Text = sp.Alt.ToString("0", IC); busy = false; };
            // Any manual edit of azimuth or altitude selects the last entry, "Tùy chỉnh", so the
            // combo never shows a preset that no longer matches the boxes.
            Action custom = () => { if (!busy) cbSun.SelectedIndex = Suns.Length - 1; };
            tbAz.TextChanging += (s, e) => custom(); tbAlt.TextChanging += (s, e) => custom();
            var slLight = new Slider { Minimum = 0, Maximum = 90, Value = Gfx3D.Light, TickFrequency = 5, IsSnapToTickEnabled = true,
                                       SmallChange = 5, LargeChange = 10, Width = 200, VerticalAlignment = VerticalAlignment.Center, Name = "light" };
            var lbLight = new TextBlock { Text = Gfx3D.Light + " %", VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(8,0,0,0), Name = "lightval" };
            // The slider snaps to steps of 5, so the cast to int only drops a zero fractional
            // part.
            slLight.ValueChanged += (s, e) => lbLight.Text = (int)slLight.Value + " %";
            var lightPanel = new StackPanel { Orientation = Orientation.Horizontal, Children = { slLight, lbLight } };

            // — Nền khung 3D —
            var cbBg = new ComboBox { ItemsSource = Gfx3D.BgNames.Select(n => Lang.T(n)).ToList(), HorizontalAlignment = HorizontalAlignment.Left,
                                      SelectedIndex = Gfx3D.Bg, Name = "background" };
            // — Mức chi tiết mô hình —
            var cbDet = new ComboBox { ItemsSource = Gfx3D.DetailNames.Select(n => Lang.T(n)).ToList(), HorizontalAlignment = HorizontalAlignment.Left,
                                       SelectedIndex = Gfx3D.Detail, Name = "detail" };

            Row(null, Head("Mô hình"));
            // Đổi mức chi tiết → DetailChanged báo host dựng lại cảnh; Thôi thì hoàn nguyên.
            Row("Kiểu hiển thị", cbVs);   Row("Mức chi tiết", cbDet);   Row(null, chEdges); Row(null, silPanel);
            Row(null, Head("Bóng"));      Row(null, chSh); Row(null, chAo);
            Row(null, Head("Ánh sáng"));  Row("Nắng", cbSun); Row("", sunCustom);
            Row("Ánh sáng môi trường", lightPanel);
            Row(null, Head("Nền"));       Row("Nền khung 3D", cbBg);

            var ok = DlgUi.Btn("Đồng ý", true, false);              ok.Name = "ok";
            var ap = DlgUi.Btn("Áp dụng", false, false);            ap.Name = "apply";
            var ca = DlgUi.Btn("Thôi", false, true);                ca.Name = "cancel";
            var bar = DlgUi.Bar(ok, ap, ca); bar.Margin = DlgUi.BarPad;
            var root = new DockPanel(); DockPanel.SetDock(bar, Dock.Bottom);
            root.Children.Add(bar); root.Children.Add(g); Content = root;

            bool Apply() {
                // Đọc số theo InvariantCulture (dấu phẩy coi như dấu chấm).
                //   Số lỗi → BÁO + giữ cửa sổ, KHÔNG reset giá trị mặc định âm thầm.
                bool okAz = double.TryParse((tbAz.Text ?? "").Replace(',', '.'), NumberStyles.Float, IC, out double az);
                bool okAlt = double.TryParse((tbAlt.Text ?? "").Replace(',', '.'), NumberStyles.Float, IC, out double alt);
                // Returning false keeps the window open both for OK and for Apply.
                if (!okAz || !okAlt) { Dlg.Msg(Lang.T("Phương vị / độ cao nắng phải là số (độ)"), Title, this, DlgIcon.None); return false; }
                // Math.Max(0, …) covers SelectedIndex -1 (no selection), falling back to the first
                // entry instead of casting a negative value.
                Style = (VisualStyle3D)Math.Max(0, cbVs.SelectedIndex);
                Gfx3D.RealEdges = chEdges.IsChecked == true;
                // The width combo lists 1–6 px at indices 0–5, so the stored width is index + 1.
                // The constructor maps it back with SilW - 1, clamped to 0..5.
                Gfx3D.Silhouettes = chSil.IsChecked == true; Gfx3D.SilW = Math.Max(0, cbSilW.SelectedIndex) + 1;
                Gfx3D.Shadows = chSh.IsChecked == true; Gfx3D.Ambient = chAo.IsChecked == true;
                // Azimuth wraps into [0, 360) even for negative input, e.g. -30 → (-30 + 360) %
                // 360 = 330 and 725 → 5. Altitude is clamped to [2, 89.5], so 0 becomes 2 and 95
                // becomes 89.5.
                Gfx3D.SunAz = (az % 360 + 360) % 360;   Gfx3D.SunAlt = Math.Max(2, Math.Min(89.5, alt));
                Gfx3D.Light = (int)slLight.Value;
                Gfx3D.Bg = Math.Max(0, cbBg.SelectedIndex);
                // DetailChanged is computed before the new detail is stored. It is only true when
                // this Apply actually changed the level, and a second Apply with the same value
                // resets it to false.
                int det = Math.Max(0, cbDet.SelectedIndex); DetailChanged = det != Gfx3D.Detail; Gfx3D.Detail = det;
                Applied?.Invoke(); return true;
            }
            // Restore loads the snapshot taken when the window opened, not the last applied state,
            // so Cancel also undoes earlier Apply clicks. DetailChanged tells the host whether the
            // restored detail level needs a scene rebuild.
            void Restore() { int oldDet = Gfx3D.Detail; Gfx3D.Load(saved); DetailChanged = oldDet != Gfx3D.Detail; Style = savedVs; Applied?.Invoke(); }
            // The local functions are kept in fields so that TestApply and TestRestore run exactly
            // the same paths as the buttons.
            applyFn = Apply; restoreFn = Restore;
            ap.Click += (s, e) => Apply();
            // Đồng ý: ÁP mọi thiết lập + ĐÓNG (lỗi số → giữ cửa). Thôi: bỏ thay đổi, hoàn nguyên trạng thái lúc mở.
            ok.Click += (s, e) => { if (Apply()) DialogResult = true; };
            // Cancel restores first and then closes, so the host's Applied handler sees the
            // original settings before the window goes away.
            ca.Click += (s, e) => { Restore(); Close(); };
        }

        /// <summary>Test harness: đúng đường bấm "Áp dụng" (xác thực combobox/giá trị số).</summary>
        public bool TestApply() => applyFn();
        /// <summary>Test harness: đúng đường bấm "Thôi" (khôi phục trạng thái lúc mở).</summary>
        public void TestRestore() => restoreFn();
    }
}
