/*
 * Builds the quick-draw parameter form and binds each control to a getter/setter pair on the plan
 * options object o. Checkboxes, combos and numeric text boxes write a value only when it differs
 * from the current one, then call uib.MbtdRegen; display flags only repaint the preview. Every
 * bound control is registered in uib.mbtdCtl by key, and the per-level section is rebuilt whenever
 * the level list changes. The same part also loads an open-dialog thumbnail in the background and
 * drives the update dialog through its check, download and install steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    // ---------- Form mau ve nhanh: tham so nha + tung tang ----------
    private sealed partial class bga
    {
        // o tick: doi gia tri thi ve lai
        internal void AddCheck(Panel parent, string key, string label, Func<bool> getValue, Action<bool> setValue)
        {
            // IsChecked is set in the initializer, before the handler below is attached, so
            // building the form never triggers a regeneration.
            var cb = new CheckBox
            {
                Content = Lang.T(label),
                IsChecked = getValue(),
                Foreground = MbFg,
                Margin = new Thickness(0, 1, 8, 1)
            };
            cb.Name = key;
            // A later control with the same key replaces the earlier entry in the map.
            uib.mbtdCtl[key] = cb;
            if (parent is Grid g) Cell2(g, cb);
            else parent.Children.Add(cb);
            cb.IsCheckedChanged += (_, _) =>
            {
                bool v = cb.IsChecked.GetValueOrDefault();
                // Skips echoes where the box already matches the model, so only real user changes
                // write and regenerate.
                if (v == getValue()) return;
                setValue(v);
                uib.MbtdRegen();
            };
        }

        // o chon: nhan ben trai, combo 190px ben phai
        internal void AddCombo(Panel parent, string key, string label, string[] items, Func<int> getValue, Action<int> setValue, bool translate)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,190"), Margin = new Thickness(0, 2, 0, 2) };
            var cb = new ComboBox
            {
                ItemsSource = items.Select(x => translate ? Lang.T(x) : x).ToList(),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            cb.Name = key;
            // The stored value is clamped into the item range before selecting, e.g. 9 with seven
            // items selects index 6 and -3 selects 0.
            cb.SelectedIndex = Math.Max(0, Math.Min(items.Length - 1, getValue()));
            Grid.SetColumn(cb, 1);
            row.Children.Add(MbtdLabel(label));
            row.Children.Add(cb);
            parent.Children.Add(row);
            uib.mbtdCtl[key] = cb;
            cb.SelectionChanged += (_, _) =>
            {
                int i = cb.SelectedIndex;
                // An index of -1 (selection cleared) is ignored, as is reselecting the current
                // value.
                if (i < 0 || i == getValue()) return;
                setValue(i);
                uib.MbtdRegen();
            };
        }

        internal string[] Range(int from, int to)
        {
            // Produces one string per integer inclusive, e.g. Range(0, 6) gives seven items
            // "0".."6", so a combo index equals the number it shows. to = from - 1 gives an empty
            // array.
            return Enumerable.Range(from, to - from + 1).Select(i => i.ToString(ci)).ToArray();
        }

        internal double GetWidth() { return o.W; }
        /// <summary>
        /// Rounds to the nearest 10 using Math.Round's default midpoint-to-even rule: 1234 becomes
        /// 1230, and both 1235 and 1245 become 1240.
        /// </summary>
        internal void SetWidth(double v) { o.W = Math.Round(v / 10) * 10; }
        internal double GetDepth() { return o.D; }
        internal void SetDepth(double v) { o.D = Math.Round(v / 10) * 10; }
        internal double GetFront() { return o.Front; }
        internal void SetFront(double v) { o.Front = v; }
        internal double GetRear() { return o.Rear; }
        internal void SetRear(double v) { o.Rear = v; }
        /// <summary>
        /// Clamped to 0..1 so the two-item combo always gets a valid index.
        /// </summary>
        internal int GetHouse() { return Math.Max(0, Math.Min(1, o.House)); }

        // doi sang biet thu: chi dat mac pelroro tang khi danh sach tang con la mau chuan
        internal void SetHouse(int i)
        {
            // Only a real switch to 1 applies the defaults; choosing 1 again just saves and
            // rebuilds.
            if (i == 1 && o.House != 1)
            {
                bool tum = o.Levels.Count > 0 && o.Levels.Last().Tum;
                // The count excludes the Tum level and is at least 1, so a list holding only a Tum
                // level counts as one floor.
                int floors = Math.Max(1, o.Levels.Count(l => !l.Tum));
                string typical = TorvoLia.PgOpt.Typical(floors, tum).Save();
                string typicalFor = TorvoLia.PgOpt.TypicalFor(floors, tum, o.W, o.D, o.Front, o.Rear, o.To).Save();
                string current = o.Save();
                // Keeps only the ';'-separated segments starting with "L", so two saved strings
                // compare equal when their level parts match, whatever the other settings are.
                Func<string, string> levelsOf = x => string.Join(";", x.Split(';').Where(k => k.StartsWith("L")).ToArray());
                // The flag is true when the current levels equal either template, the plain one or
                // the one sized for the current lot.
                TorvoLia.PlanGen.VillaDefaults(o, levelsOf(typical) == levelsOf(current) || levelsOf(typicalFor) == levelsOf(current));
            }
            else if (i == 0)
            {
                o.House = 0;
                o.Side = 0;
            }
            TorvoLia.PlanState.Save();
            // Posting defers the rebuild until the current control event has finished, instead of
            // replacing the form from inside its own handler.
            Dispatcher.UIThread.Post(RebuildIfCurrent);
        }

        internal void RebuildIfCurrent()
        {
            // Skips the rebuild if another form has replaced this one, or the plan options object
            // has changed, since the post was queued.
            if (uib.mbtdForm == form && ReferenceEquals(TorvoLia.PlanState.Opt, o))
                uib.BuildMbtdForm();
        }

        internal double GetSide() { return o.Side; }
        internal void SetSide(double v) { o.Side = v; }
        internal bool GetParty() { return o.Party; }
        internal void SetParty(bool b) { o.Party = b; }
        internal bool GetFeng() { return o.Feng; }
        internal void SetFeng(bool b) { o.Feng = b; }
        internal int FloorCount() { return o.Levels.Count(l => !l.Tum); }
        internal bool HasTum() { return o.Levels.Any(l => l.Tum); }

        // dung lai khung tung tang (khoa "l<n>_...")
        internal void BuildLevels()
        {
            levelsBox.Children.Clear();
            // Removes stale per-level keys such as "l3_beds" so a reduced level count leaves none
            // behind; ToList copies the keys first because the dictionary cannot change while it
            // is enumerated.
            foreach (var k in uib.mbtdCtl.Keys.Where(k => k.Length > 2 && k[0] == 'l' && char.IsDigit(k[1])).ToList())
                uib.mbtdCtl.Remove(k);
            // n counts every level, Tum included, so a Tum level still gets its own "l<n>_" prefix
            // while its heading shows no number.
            int n = 0;
            foreach (var lv in o.Levels)
            {
                n++;
                string p = "l" + n + "_";
                levelsBox.Children.Add(new TextBlock
                {
                    Text = lv.Tum ? Lang.T("Tum") : Lang.T("Tầng") + " " + n,
                    Foreground = Brushes.White,
                    FontWeight = FontWeight.Bold,
                    Margin = new Thickness(0, 10, 0, 2)
                });
                var g = MbtdCheckGrid(levelsBox);
                AddCheck(g, p + "living", "Phòng khách", () => lv.Living, b => lv.Living = b);
                AddCheck(g, p + "kitchen", "Bếp + ăn", () => lv.Kitchen, b => lv.Kitchen = b);
                AddCheck(g, p + "kitchensep", "Bếp riêng", () => lv.KitchenSep, b => lv.KitchenSep = b);
                AddCheck(g, p + "worship", "Phòng thờ", () => lv.Worship, b => lv.Worship = b);
                AddCheck(g, p + "family", "Sinh hoạt chung", () => lv.Family, b => lv.Family = b);
                AddCheck(g, p + "balcony", "Ban công", () => lv.Balcony, b => lv.Balcony = b);
                AddCheck(g, p + "laundry", "Giặt phơi", () => lv.Laundry, b => lv.Laundry = b);
                AddCheck(g, p + "store", "Kho", () => lv.Store, b => lv.Store = b);
                AddCheck(g, p + "terrace", "Sân thượng", () => lv.Terrace, b => lv.Terrace = b);
                AddCheck(g, p + "garden", "Non bộ / sân vườn", () => lv.Garden, b => lv.Garden = b);
                AddCheck(g, p + "ensuite", "Phòng ngủ khép kín", () => lv.Ensuite, b => lv.Ensuite = b);
                AddCombo(levelsBox, p + "beds", "Số phòng ngủ", Range(0, 6), () => lv.Beds, i => lv.Beds = i, false);
                AddCombo(levelsBox, p + "wcs", "Số WC", Range(0, 6), () => lv.Wcs, i => lv.Wcs = i, false);
                // Parking is offered only when the first level is a normal floor.
                if (n == 1 && !lv.Tum)
                    AddCombo(levelsBox, p + "park", "Để xe", new[] { "Không", "Xe máy", "Gara ô tô" }, () => lv.Park, i => lv.Park = i, true);
            }
        }

        // so tang 1..8; giu tang cu, tang moi lay tu mau chuan
        internal void SetLevels(int n, bool tum)
        {
            // The count is clamped to 1..8 before anything is read from the template.
            n = Math.Max(1, Math.Min(8, n));
            var typical = TorvoLia.PgOpt.TypicalFor(n, tum, o.W, o.D, o.Front, o.Rear, o.To);
            var floors = o.Levels.Where(l => !l.Tum).ToList();
            var oldTum = o.Levels.FirstOrDefault(l => l.Tum);
            var levels = new List<TorvoLia.PgLevel>();
            for (int i = 0; i < n; i++)
                levels.Add(i < floors.Count ? floors[i] : typical.Levels[i]);
            if (tum)
                levels.Add(oldTum ?? typical.Levels.Last());
            o.Levels = levels;
            // Only the controls are rebuilt here. The regeneration comes from the AddCheck or
            // AddCombo handler that called the setter.
            BuildLevels();
        }

        /// <summary>
        /// The combo index is the floor count minus one, so index 0 means one floor.
        /// </summary>
        internal int GetFloorIndex() { return FloorCount() - 1; }
        internal void SetFloorIndex(int i) { SetLevels(i + 1, HasTum()); }
        internal void SetTum(bool b) { SetLevels(FloorCount(), b); }
        internal bool GetStair() { return o.Stair; }
        internal void SetStair(bool b) { o.Stair = b; }
        internal bool GetLift() { return o.Lift; }
        internal void SetLift(bool b) { o.Lift = b; }
        /// <summary>
        /// Any Style other than 1 reads as false, and writing stores only 0 or 1.
        /// </summary>
        internal bool GetStyle() { return o.Style == 1; }
        internal void SetStyle(bool b) { o.Style = b ? 1 : 0; }
        internal double GetH1() { return o.H1; }
        internal void SetH1(double v) { o.H1 = v; }
        internal double GetHn() { return o.Hn; }
        internal void SetHn(double v) { o.Hn = v; }
        internal double GetTo() { return o.To; }
        internal void SetTo(double v) { o.To = v; }
        internal double GetTi() { return o.Ti; }
        internal void SetTi(double v) { o.Ti = v; }
        internal int GetStairKind() { return o.StairKind; }
        internal void SetStairKind(int i) { o.StairKind = i; }
        internal int GetWell() { return o.Well; }
        internal void SetWell(int i) { o.Well = i; }
        internal int GetRoof() { return o.Roof; }
        internal void SetRoof(int i) { o.Roof = i; }

        internal void OnDrawClick(object s, RoutedEventArgs e)
        {
            try
            {
                // Pending edits are flushed before the command runs so it sees the latest values.
                uib.MbtdFlush();
                // Runs "MDMB" when it is available, otherwise "MDUNG". Any exception is shown
                // through MbtdSay instead of propagating.
                uib.MbtdRunCmd(MbtdHasCmd("MDMB") ? "MDMB" : "MDUNG");
            }
            catch (Exception ex) { uib.MbtdSay(ex.Message, true); }
        }

        internal void OnDrawNapClick(object s, RoutedEventArgs e)
        {
            try
            {
                uib.MbtdFlush();
                uib.MbtdRunCmd("MBTDNAP");
            }
            catch (Exception ex) { uib.MbtdSay(ex.Message, true); }
        }
    }

    // o so: nhap m thi doi ra mm; am hoac 0 (khi khong cho phep) thi bo qua
    private sealed class MbtdNumBinding
    {
        public TextBox ed;
        public bool zero;
        public bool meters;
        public Func<double> getValue;
        public Action<double> setValue;
        public bga ctx;

        internal void OnTextChanged(object s, TextChangedEventArgs e)
        {
            // A comma is read as a decimal point. Text that fails to parse, a negative number, or
            // zero while zero is not allowed leaves the model unchanged, so partial input while
            // typing is ignored.
            if (!double.TryParse((ed.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, ctx.ci, out double v) || v < 0 || (v == 0 && !zero))
                return;
            // With meters set, "3,5" becomes 3500.
            double mm = meters ? v * 1000 : v;
            // The 1e-6 tolerance stops regeneration when the text only echoes the stored value.
            if (Math.Abs(mm - getValue()) < 1e-6) return;
            setValue(mm);
            ctx.uib.MbtdRegen();
        }
    }

    // o tick hien thi: chi ve lai khung xem truoc
    private sealed class MbtdFlagBinding
    {
        public CheckBox cb;
        public string key;
        public bga ctx;

        internal void OnChanged(object s, RoutedEventArgs e)
        {
            bool v = cb.IsChecked.GetValueOrDefault();
            // Flags go to PlanState instead of o, and a change only repaints the preview without
            // regenerating.
            if (v == TorvoLia.PlanState.Flag(key)) return;
            TorvoLia.PlanState.SetFlag(key, v);
            ctx.uib.mbtdPv?.InvalidateVisual();
        }
    }

    // anh thu nho nap nen sau, chen duoi lop phu dang mo
    private sealed class OpenThumbLoad
    {
        public string path;
        public MainWindow owner;
        public Grid ov;

        internal string Load()
        {
            return Thumbs.Get(path);
        }

        internal void OnLoaded(Task<string> t)
        {
            // A faulted or cancelled load yields null and nothing is shown.
            string png = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
            if (png == null) return;
            Dispatcher.UIThread.Post(() =>
            {
                // Drops the image if the overlay has been closed or replaced since the load
                // started.
                if (owner.openOverlay != ov) return;
                try
                {
                    var img = new Image
                    {
                        Source = new Bitmap(png),
                        Stretch = Stretch.Uniform,
                        Opacity = 0.55,
                        Margin = new Thickness(24)
                    };
                    // Inserting at index 0 puts the thumbnail beneath the overlay's other
                    // children.
                    ov.Children.Insert(0, img);
                    owner.OpenPreviewKind = "thu nhỏ";
                    // Records which preview arrived and the elapsed time since openPreviewSw was
                    // started.
                    owner.OpenPreviewMs = owner.openPreviewSw.Elapsed.TotalMilliseconds;
                }
                catch { }
            });
        }
    }

    // hop thoai cap nhat: kiem tra, tai (co tien do), roi dong Lorlefen de cai
    private sealed class UpdateDialogState
    {
        public AvaDialog d;
        public Updater.Info info;
        public TextBlock state;
        public TextBlock notes;
        public Button getBtn;
        public string setupDir;
        public MainWindow owner;
        public ProgressBar bar;
        public CancellationTokenSource cts;

        internal void OnCloseClick(object s, RoutedEventArgs e)
        {
            d.Close();
        }

        internal void Show(Updater.Info i)
        {
            info = i;
            // An error stops here with red text, and the download button stays in whatever state
            // it already had.
            if (i.Error != null)
            {
                state.Text = Lang.T(i.Error);
                state.Foreground = DlgUi.Err;
                return;
            }
            if (!i.Newer)
            {
                // The wording depends on whether Updater.Current is known.
                state.Text = Updater.Current == null
                    ? Lang.T("Bản mới nhất trên dalmerix.vn: ") + i.Version + "."
                    : Lang.T("Đang dùng bản mới nhất (") + i.Version + ").";
                return;
            }
            // Size is in bytes, so 52428800 shows as " (50 MB)". A non-positive size omits the
            // part in brackets.
            state.Text = Lang.T("Có bản mới: ") + i.Version + (i.Size > 0 ? " (" + (i.Size / 1048576.0).ToString("0.#") + " MB)" : "") + ".";
            state.Foreground = Brushes.MediumSeaGreen;
            notes.Text = i.Notes ?? "";
            string why = Updater.CannotInstall();
            // When installing is not possible, the reason is appended to the notes and the button
            // stays disabled.
            if (why != null)
            {
                notes.Text = (notes.Text.Length > 0 ? notes.Text + "\n\n" : "") + Lang.T(why);
                notes.Foreground = DlgUi.Err;
                return;
            }
            // The button is enabled only for a newer version that can be installed.
            getBtn.IsEnabled = true;
        }

        internal void OnChecked(Task<Updater.Info> t)
        {
            // The result is read inside the posted action, so Show runs on the UI thread.
            Dispatcher.UIThread.Post(() => Show(t.Result));
        }

        internal void OnGetClick(object s, RoutedEventArgs e)
        {
            // The button works in two steps: the first click downloads, and once setupDir is set
            // the next click queues the install and closes the dialog and the window.
            if (setupDir != null)
            {
                owner.QueueInstall(setupDir);
                d.Close();
                owner.Close();
                return;
            }
            getBtn.IsEnabled = false;
            bar.IsVisible = true;
            cts = new CancellationTokenSource();
            state.Text = Lang.T("Đang tải bản ") + info.Version + "…";
            state.ClearValue(TextBlock.ForegroundProperty);
            // info and the token are captured in locals so the background task uses this request's
            // values.
            var i = info;
            var tok = cts.Token;
            Task.Run(() =>
            {
                string dir = Updater.Download(i, (got, total) => Dispatcher.UIThread.Post(() =>
                {
                    // Progress is scaled to thousandths, e.g. 5 MB of 20 MB sets 250. With an
                    // unknown total only the text updates.
                    if (total > 0) bar.Value = 1000.0 * got / total;
                    state.Text = Lang.T("Đang tải bản ") + i.Version + "… " + (got / 1048576.0).ToString("0.0")
                        + (total > 0 ? " / " + (total / 1048576.0).ToString("0.0") : "") + " MB";
                }), tok, out string err);
                return Tuple.Create(dir, err);
            }).ContinueWith(t => Dispatcher.UIThread.Post(() =>
            {
                setupDir = t.Result.Item1;
                // A null directory means the download failed. The error is shown and the button is
                // re-enabled so the user can try again.
                if (setupDir == null)
                {
                    state.Text = Lang.T(t.Result.Item2 ?? "");
                    state.Foreground = DlgUi.Err;
                    getBtn.IsEnabled = true;
                    bar.IsVisible = false;
                    return;
                }
                // The bar is set to 1000 on success so it ends full.
                bar.Value = 1000;
                state.Text = Lang.T("Đã tải + kiểm tra bản ") + i.Version + Lang.T(" (SHA-256 đúng). Bấm \"Đóng Lorlefen và cài\": Lorlefen hỏi lưu bản vẽ, đóng lại, cài bản mới rồi tự mở.");
                state.Foreground = Brushes.MediumSeaGreen;
                getBtn.Content = Lang.T("Đóng Lorlefen và cài");
                getBtn.IsEnabled = true;
            }));
        }

        internal void OnClosed(object s, EventArgs e)
        {
            // Closing the dialog cancels any running download, and an exception from Cancel is
            // ignored.
            try { cts?.Cancel(); } catch { }
        }
    }
}
