/*
 * Turns assistant replies into chat messages and runs them as tracked commands, builds the
 * bug-report dialog, and builds the command-line autocomplete list. ChatTrack runs a command
 * through RunCmd, then polls Ctl every 150 ms until it is idle, and posts any new Message or
 * LastReport text as a chat reply. ShowBugReport captures the window before its dialog opens and
 * lets the user draw red marks on the capture. It packs the description, an optional copy of the
 * open drawing and the marked PNG into one zip. The BugAccept, BugStrokes and BugAddStroke hooks
 * are set only while that dialog is being shown. AcSource builds the suggestion list once and
 * caches it in acAll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using Avalonia.Platform.Storage;
using Path = System.IO.Path;

namespace Dalmerix.Studio
{
    sealed partial class MainWindow
    {
        // ---- AI assistant (Hỏi Gallebex) integration ----
        ChatMsg ChatReplyMsg(AssistantGallebex.Reply r)
        {
            // An error reply becomes an "err" message carrying the translated error. A "keys"
            // reply appends the step list, and a "rule" reply shows an optional explanation line,
            // then an arrow and the sentence. Any other mode shows just the explanation. The reply
            // is kept on the message so it can be run later.
            if (r.Error != null) return new ChatMsg { Role = "err", Text = Lang.T(r.Error), Reply = r };
            if (r.Mode == "keys")
                return new ChatMsg { Role = "ai", Text = r.Explanation + "\n\n" + Lang.T("Các bước") + ":\n" + AssistantGallebex.StepsText(r), Reply = r };
            if (r.Mode == "rule")
                return new ChatMsg { Role = "ai", Text = (string.IsNullOrEmpty(r.Explanation) ? "" : r.Explanation + "\n") + "→ " + r.Sentence, Reply = r };
            return new ChatMsg { Role = "ai", Text = r.Explanation, Reply = r };
        }

        void ChatOnReply(AssistantGallebex.Reply r)
        {
            var msg = ChatReplyMsg(r);
            ChatAdd(msg);
            // Only error-free "rule" replies run automatically here, and their message is marked
            // Done first; other replies are only displayed.
            if (r.Error == null && r.Mode == "rule")
            {
                msg.Done = true;
                ChatRunReply(r, false);
            }
        }

        void ChatRunReply(AssistantGallebex.Reply r, bool keys)
        {
            // GallebexDef turns the reply into a runnable script definition. Null means it cannot
            // be run, so an error line is posted and nothing is tracked.
            var def = ScriptCmds.GallebexDef(r);
            if (def == null)
            {
                ChatAdd(new ChatMsg { Role = "err", Text = Lang.T("Không chạy được đề xuất này.") });
                return;
            }
            // The reply flag is false here, so a closing chat message appears only if the command
            // changed Ctl.Message or Ctl.LastReport.
            ChatTrack(keys ? Lang.T("Chạy các bước Gallebex đề xuất") : Lang.T("Trợ lý lệnh") + ": " + r.Sentence,
                () => { Ctl.RunScript(def); }, false);
        }

        void ChatRule(string text)
        {
            // Builds a one-off definition that hands the free text to AssistRun. The reply flag is
            // true, so a non-empty result is posted as an answer.
            var def = new ScriptCmds.Def { Id = "TROLY", Label = "TRỢ LÝ", Run = c => ScriptCmds.AssistRun(c, text, false) };
            ChatTrack(Lang.T("Trợ lý lệnh bằng lời"), () => { Ctl.RunScript(def); }, true);
        }

        /// <summary>Chạy lệnh, hiện một dòng trạng thái trong khung chat và chờ đến khi lệnh xong.</summary>
        void ChatTrack(string what, Action run, bool reply = false)
        {
            var row = new ChatMsg { Role = "tool", Text = what, State = Lang.T("đang làm…") };
            ChatAdd(row);
            // Snapshots taken before running, so the timer can tell output produced by this
            // command from text that was already there.
            string msg0 = Ctl.Message, rep0 = Ctl.LastReport;
            // A synchronous exception marks the row as failed and returns before the timer starts,
            // so the error never also gets a "done" state.
            try { RunCmd(run); }
            catch (Exception ex)
            {
                row.State = Lang.T("Lỗi");
                ChatAdd(new ChatMsg { Role = "err", Text = ex.Message });
                return;
            }
            int ticks = 0;
            // Polls every 150 ms. While the controller is busy (for example waiting for picks on
            // the drawing), the row shows a waiting state and re-renders only when that state
            // first changes. After 4000 ticks (4000 × 150 ms = 10 minutes) the loop stops and
            // reports done anyway.
            var tm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            tm.Tick += (s, e) =>
            {
                ticks++;
                if (!Ctl.IsIdle)
                {
                    string waiting = Lang.T("chờ bấm / chọn trên bản vẽ");
                    if (row.State != waiting)
                    {
                        row.State = waiting;
                        ChatRender();
                    }
                    if (ticks < 4000) return;
                }
                tm.Stop();
                row.State = Lang.T("Xong");
                // Text equal to the snapshot counts as nothing new, so a command that repeats the
                // previous message verbatim produces no reply.
                string msg = Ctl.Message != msg0 ? Ctl.Message : "";
                string rep = Ctl.LastReport != rep0 ? Ctl.LastReport : "";
                if (reply || msg.Length > 0 || rep.Length > 0)
                {
                    // Joins the parts with a blank line only when both exist. msg "A" and rep "B"
                    // give "A\n\nB", and an empty msg with rep "B" gives "B". With reply true but
                    // both empty, the trimmed text is empty and nothing is added.
                    string text = (msg + (rep.Length > 0 ? (msg.Length > 0 ? "\n\n" : "") + rep : "")).Trim();
                    if (text.Length > 0) ChatLog().Add(new ChatMsg { Role = "ai", Text = Lang.T(text) });
                }
                ChatRender();
            };
            tm.Start();
        }

        // ---- Báo lỗi / gửi góp ý (Help → Báo lỗi / góp ý…) ----
        internal Action<Window> BugReportProbe;
        /// <summary>
        /// Holds the path returned by CrashReport.Pack on the last successful accept.
        /// </summary>
        internal string LastBugZip; // đường dẫn file zip vừa tạo — self-test ghi nhận
        internal Action BugAccept;
        internal Func<int> BugStrokes;
        internal Action<double[]> BugAddStroke; // self-test: nét khoanh trên ảnh tỉ lệ 0..1

        // Bản sao bản vẽ đang mở — đóng gói CÙNG zip với ảnh + thông tin máy (người phát triển
        // mở được ngay, tái hiện nhanh). Tài liệu xem: ảnh cũng không "vô tội" bằng bản vẽ.
        /// <summary>Chụp nội dung cửa sổ hiện tại thành ảnh (đã scale theo màn hình) — dùng khi báo lỗi kèm ảnh.</summary>
        internal Avalonia.Media.Imaging.RenderTargetBitmap CaptureForReport()
        {
            try
            {
                // Renders the window's Content control. A missing control, a width under 2, or any
                // exception returns null, and then the dialog has no screenshot section. The pixel
                // size is the bounds times RenderScaling: 800×600 at scale 1.5 gives 1200×900 at
                // 144 DPI.
                var host = Content as Control;
                if (host == null || host.Bounds.Width < 2) return null;
                double s = RenderScaling;
                var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(
                    new PixelSize((int)Math.Round(host.Bounds.Width * s), (int)Math.Round(host.Bounds.Height * s)),
                    new Vector(96 * s, 96 * s));
                rtb.Render(host);
                return rtb;
            }
            catch { return null; }
        }

        /// <summary>Vẽ các nét đỏ khoanh lên ảnh chụp (tỉ lệ với pixel ảnh) rồi lưu PNG.</summary>
        static void SaveAnnotated(Avalonia.Media.Imaging.Bitmap shot, List<List<Point>> strokes, double viewW, string png)
        {
            // Encodes the Avalonia bitmap to a stream and decodes it with Skia, so the strokes can
            // be drawn with an SKCanvas.
            byte[] data;
            using (var ms = new MemoryStream())
            {
                shot.Save(ms);
                data = ms.ToArray();
            }
            using (var bmp = SKBitmap.Decode(data))
            {
                // Strokes are stored in dialog view units, and k maps them to image pixels. A 1200
                // px wide shot shown 640 wide gives k = 1.875, so the 3.5-unit pen becomes about
                // 6.56 px. Math.Max keeps k finite when viewW is 0.
                double k = bmp.Width / Math.Max(1.0, viewW); // toạ độ view → pixel ảnh
                using (var can = new SKCanvas(bmp))
                using (var pen = new SKPaint { Color = new SKColor(255, 48, 48), Style = SKPaintStyle.Stroke,
                    StrokeWidth = (float)(3.5 * k), StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, IsAntialias = true })
                {
                    foreach (var st in strokes.Where(x => x.Count > 0))
                    {
                        using (var path = new SKPath())
                        {
                            path.MoveTo((float)(st[0].X * k), (float)(st[0].Y * k));
                            // A click without movement leaves a single point. The extra 0.1 px
                            // segment lets the round cap paint it as a dot.
                            if (st.Count == 1) path.LineTo((float)(st[0].X * k) + 0.1f, (float)(st[0].Y * k));
                            for (int i = 1; i < st.Count; i++) path.LineTo((float)(st[i].X * k), (float)(st[i].Y * k));
                            can.DrawPath(path, pen);
                        }
                    }
                }
                // Re-encodes the marked bitmap as PNG and writes it to the given path, replacing
                // any existing file.
                using (var img = SKImage.FromBitmap(bmp))
                using (var enc = img.Encode(SKEncodedImageFormat.Png, 100))
                    File.WriteAllBytes(png, enc.ToArray());
            }
        }

        internal void ShowBugReport()
        {
            // Captured before the dialog exists, so the image shows the main window without the
            // dialog on top.
            var shot = CaptureForReport(); // chụp TRƯỚC khi mở hộp thoại (nền còn là lưới vẽ)
            var dlg = new AvaDialog { Title = Lang.T("Báo lỗi / góp ý"), SizeToContent = SizeToContent.WidthAndHeight, CanResize = false };
            var body = new StackPanel { Margin = new Thickness(14), Width = 640 };
            body.Children.Add(new TextBlock { Text = Lang.T("Mô tả lỗi hoặc góp ý (đang làm gì, bấm / gõ lệnh nào thì lỗi, mong muốn thế nào):"), TextWrapping = TextWrapping.Wrap });
            var box = new TextBox { Height = 90, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 8), VerticalContentAlignment = VerticalAlignment.Top, Name = "MoTa" };
            body.Children.Add(box);
            // ẢNH MÀN HÌNH + KHOANH CHỖ LỖI: chụp sẵn, rê chuột để khoanh đỏ đúng vùng.
            var strokes = new List<List<Point>>();
            CheckBox withShot = null;
            double viewW = 0, viewH = 0;
            if (shot != null)
            {
                // Vừa trong hộp thoại (≤ 640 rộng, ≤ 330 cao) — vẽ ĐÚNG theo tỉ lệ ảnh.
                viewW = 640;
                // Fits the preview at most 640 wide and 330 tall while keeping the aspect ratio. A
                // 1920×1080 shot first gives 640×360, and since 360 > 330 it becomes about
                // 586.7×330. A 1200×600 shot stays at 640×320.
                viewH = viewW * shot.PixelSize.Height / Math.Max(1, shot.PixelSize.Width);
                if (viewH > 330) { viewH = 330; viewW = viewH * shot.PixelSize.Width / Math.Max(1, shot.PixelSize.Height); }
                var hdr = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                var clr = DlgUi.Btn("Xóa nét khoanh", false, false);
                DockPanel.SetDock(clr, Dock.Right);
                hdr.Children.Add(clr);
                withShot = new CheckBox { Content = Lang.T("Kèm ảnh màn hình — rê chuột trên ảnh để khoanh / gạch chỗ lỗi"),
                    IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
                hdr.Children.Add(withShot);
                body.Children.Add(hdr);
                var ink = new Canvas { Width = viewW, Height = viewH,
                    Background = new ImageBrush(shot) { Stretch = Stretch.Fill }, Cursor = new Cursor(StandardCursorType.Cross),
                    Name = "Khoanh" };
                var red = new SolidColorBrush(Color.FromRgb(255, 48, 48));
                // The stroke currently being drawn, shared by the pointer handlers; both are null
                // between strokes.
                Polyline cur = null;
                List<Point> pts = null;
                // Uses the same color and thickness that SaveAnnotated later scales by k. Hit
                // testing is off so the pointer events keep reaching the canvas rather than the
                // line.
                Action<List<Point>> addLine = list =>
                {
                    var pl = new Polyline { Stroke = red, StrokeThickness = 3.5, StrokeLineCap = PenLineCap.Round,
                        StrokeJoin = PenLineJoin.Round, Points = new Points(list), IsHitTestVisible = false };
                    ink.Children.Add(pl);
                    cur = pl;
                };
                ink.PointerPressed += (s, e) =>
                {
                    if (!e.GetCurrentPoint(ink).Properties.IsLeftButtonPressed) return;
                    // The same list object goes into strokes, so points appended while moving are
                    // already recorded. Capturing the pointer keeps move and release events coming
                    // when the mouse leaves the canvas.
                    pts = new List<Point> { e.GetPosition(ink) };
                    strokes.Add(pts);
                    addLine(pts);
                    e.Pointer.Capture(ink);
                    e.Handled = true; // không lăn lên khu cuộn
                };
                ink.PointerMoved += (s, e) =>
                {
                    if (pts == null || cur == null) return;
                    var p = e.GetPosition(ink);
                    // Clamps each point to the canvas, so a drag past the edge cannot produce
                    // marks outside the image. The polyline gets a fresh Points collection on
                    // every move so it redraws.
                    p = new Point(Math.Max(0, Math.Min(viewW, p.X)), Math.Max(0, Math.Min(viewH, p.Y)));
                    pts.Add(p);
                    cur.Points = new Points(pts);
                };
                ink.PointerReleased += (s, e) =>
                {
                    pts = null;
                    cur = null;
                    e.Pointer.Capture(null);
                };
                clr.Click += (s, e) =>
                {
                    // Clears both the recorded strokes and their visible lines, so the saved PNG
                    // matches what is on screen.
                    strokes.Clear();
                    ink.Children.Clear();
                };
                BugStrokes = () => strokes.Count;
                // Self-test: khoanh tỉ lệ 0..1 (x,y,x,y,...)
                BugAddStroke = xy =>
                {
                    var list = new List<Point>();
                    for (int i = 0; i + 1 < xy.Length; i += 2)
                        list.Add(new Point(xy[i] * viewW, xy[i + 1] * viewH));
                    strokes.Add(list);
                    addLine(list);
                };
                body.Children.Add(new Border { Child = ink, BorderBrush = DlgUi.Dim, BorderThickness = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Left });
            }
            // Enabled only when an editor exists and unchecked by default, so a drawing copy is
            // attached only by explicit choice.
            var withDwg = new CheckBox { Content = Lang.T("Kèm bản vẽ đang mở") + (Cur != null ? " (" + Cur.Name + ")" : ""),
                IsEnabled = Ed != null, IsChecked = false, Margin = new Thickness(0, 8, 0, 0) };
            ToolTip.SetTip(withDwg, Lang.T("Bản sao bản vẽ giúp tái hiện lỗi nhanh. Không chọn nếu bản vẽ có nội dung cần giữ kín."));
            body.Children.Add(withDwg);
            // Falls back to the user profile when no desktop folder is reported. The timestamp has
            // minute resolution, so two reports made in the same minute target the same file name.
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desk)) desk = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string zip = Path.Combine(desk, "Lorlefen_BaoLoi_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".zip");
            if (BugReportProbe != null) zip = Path.Combine(Path.GetTempPath(), "Lorlefen_BaoLoi_thu_ava.zip");
            body.Children.Add(new TextBlock { Text = Lang.T("Tệp sẽ tạo: ") + zip + "\n" + Lang.T("Gồm: mô tả, ảnh màn hình đã khoanh, thông tin máy + phiên bản Lorlefen, lịch sử dòng lệnh, các báo lỗi 7 ngày gần đây. Lorlefen không tự gửi đi đâu — gửi tệp này cho người phát triển (Zalo / email)."), TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim, Margin = new Thickness(0, 8, 0, 0) });
            var ok = DlgUi.Btn("Tạo tệp gửi", true, false); ok.Name = "ok";
            var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
            cancel.Click += (s, e) => dlg.Close();
            body.Children.Add(DlgUi.Bar(ok, cancel));
            dlg.Content = body;
            // Gathers the parts in a temp folder named by process id. Invalid file-name characters
            // in the drawing name become '_', and ".dwg" is appended unless it is already there;
            // with no current drawing the name "BanVe" is used.
            Action accept = () =>
            {
                string dwgTmp = null, bmpTmp = null;
                string tmp = Path.Combine(Path.GetTempPath(), "Lorlefen_baoloi_" + Process.GetCurrentProcess().Id);
                try
                {
                    Directory.CreateDirectory(tmp);
                    if (withDwg.IsChecked == true && Ed != null)
                    {
                        string safe = string.Concat((Cur != null ? Cur.Name : "BanVe").Select(ch =>
                            Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
                        dwgTmp = Path.Combine(tmp, safe.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ? safe : safe + ".dwg");
                        DalmerixCad.Save(Ed.Doc, dwgTmp);
                    }
                    if (shot != null && withShot != null && withShot.IsChecked == true)
                    {
                        bmpTmp = Path.Combine(tmp, "manhinh.png");
                        SaveAnnotated(shot, strokes, viewW, bmpTmp);
                    }
                    // Parts that were not chosen are passed as null. The returned path is stored,
                    // and Tag = true marks the dialog as accepted before it closes.
                    string made = CrashReport.Pack(box.Text, zip, dwgTmp, bmpTmp);
                    LastBugZip = made;
                    dlg.Tag = true;
                    dlg.Close();
                    AddHistory(Lang.T("Đã tạo tệp báo lỗi ") + made + Lang.T(" — gửi tệp này cho người phát triển"));
                    // Revealing the file happens only interactively, and any failure to reveal it
                    // is ignored.
                    if (BugReportProbe == null) try { Dlg.Reveal(made); } catch { }
                }
                catch (Exception ex)
                {
                    // Headless trong self-test: KHÔNG popup modal (dừng cả bèn thử).
                    if (BugReportProbe != null) AddHistory("Không tạo được tệp báo lỗi: " + ex.Message);
                    else Dlg.Msg(Lang.T("Không tạo được tệp báo lỗi: ") + ex.Message, Lang.T("Báo lỗi"), dlg, DlgIcon.Warning);
                }
                finally
                {
                    // Deletes only the temp files this call created; the temp folder itself is
                    // left in place.
                    foreach (string f in new[] { dwgTmp, bmpTmp }) if (f != null) try { File.Delete(f); } catch { }
                }
            };
            ok.Click += (s, e) => accept();
            // Exposes the same accept path the OK button uses. When the show call returns, the
            // finally block clears every hook so it no longer refers to this dialog's strokes.
            BugAccept = accept;
            try { if (BugReportProbe != null) BugReportProbe(dlg); else Dlg.ShowModal(dlg, this); }
            finally { BugAccept = null; BugStrokes = null; BugAddStroke = null; }
        }

        /// <summary>Tên trong danh sách (là lệnh sẽ chạy).</summary>
        internal List<string> AcItems => acShown.Select(i => i.Typed).ToList();
        /// <summary>
        /// True only when the popup exists and is currently open.
        /// </summary>
        internal bool AcOpen => acPopup != null && acPopup.IsOpen;

        void InitAutoComplete(Panel row)
        {
            // Releasing the pointer on the list runs whichever suggestion is selected, if any.
            acList = new ListBox { MaxHeight = 330, MinWidth = 420, Background = new SolidColorBrush(Color.FromRgb(34, 41, 48)), FontSize = 13 };
            acList.PointerReleased += (s, e) => { var sel = SelectedAc(); if (sel != null) RunSuggestion(sel); };
            acPopup = new Popup
            {
                PlacementTarget = CmdBox,
                Placement = PlacementMode.TopEdgeAlignedLeft,
                IsLightDismissEnabled = false,
                Child = new Border { Child = acList, BorderBrush = new SolidColorBrush(Color.FromRgb(70, 82, 94)), BorderThickness = new Thickness(1) }
            };
            UiScaleAva.WrapPopup(acPopup); // phóng theo UI giống thanh lệnh dưới
            DockPanel.SetDock(acPopup, Dock.Left);
            // Inserted first in the row and docked left so it precedes the command box.
            row.Children.Insert(0, acPopup); // trước thanh lệnh để LÀ phần tử trước "❯" trong tab trật
            // The typed text is handed on as it changes: as live text where raw text is wanted (TEXT's
            // preview), else to the dynamic-input tip.
            CmdBox.PropertyChanged += (s, e) => { if (e.Property != TextBox.TextProperty) return; UpdateAutoComplete(); if (Ctl.WantsRawText) Ctl.LiveText = CmdBox.Text; else Ctl.DynText = CmdBox.Text; };
            // Posted so that focus has settled first. The popup closes only if the pointer is not
            // over the list and the box lacks focus, so clicking a suggestion does not close the
            // list before the release runs it.
            CmdBox.LostFocus += (s, e) => Dispatcher.UIThread.Post(() => { if (!acList.IsPointerOver && !CmdBox.IsFocused) CloseAc(); });
        }

        void CloseAc() { if (acPopup != null) acPopup.IsOpen = false; }

        AcItem SelectedAc()
        {
            // Returns null when nothing is selected or the index falls outside acShown.
            int i = acList != null ? acList.SelectedIndex : -1;
            return (i >= 0 && i < acShown.Count) ? acShown[i] : null;
        }

        /// <summary>Toàn bộ tên có thể gõ: Id+tên tiếng Việt, lệnh nội bộ (Label), item Window menu, tên tắt —
        /// gom THEO NHÃN Ở DẠNG MẢNH (để "lệnh ghi kịch…" hiện đúng "Kịch bản Lệnh" khi gõ "kb"/"k",
        /// và "chế…" hiện "Chế độ điểm chụp"); tên tắt tên được giữ.
        /// Tên lệnh chính ưu tiên hơn tên phụ trùng; loại tên kiểu "UI:Alt+F4" (nhãn phím).</summary>
        List<AcItem> AcSource()
        {
            // Returns the cached list; once built, this method never rebuilds it.
            if (acAll != null) return acAll;
            var map = new Dictionary<string, AcItem>(StringComparer.OrdinalIgnoreCase);
            // Skips blank names, "UI:" names and empty ids. Keys are trimmed and uppercased, and
            // the first entry for a key keeps its Id and Label; a later primary entry only raises
            // the Primary flag.
            Action<string, string, string, bool> add = (t, id, label, primary) =>
            {
                if (string.IsNullOrWhiteSpace(t) || t.StartsWith("UI:") || string.IsNullOrEmpty(id)) return;
                t = t.Trim().ToUpperInvariant();
                AcItem cur;
                if (!map.TryGetValue(t, out cur)) map[t] = new AcItem { Typed = t, Id = id, Label = label ?? id, Primary = primary };
                else if (primary) cur.Primary = true;
            };
            foreach (var u in UiCmds.Values)
            {
                if (u.Id.StartsWith("CTX_", StringComparison.Ordinal)) continue; // lệnh menu phụ tự đổi theo ngữ cảnh — không gợi ý chung
                // Gợi ý: mỗi TỪ gõ được + tên đầy đủ (nhãn tiếng Việt hiện lúc gõ "vi_die…").
                var parts = (u.Typed ?? "").Split(new[] { ' ', ',', '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(a => a.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.')).ToArray();
                for (int i = 0; i < parts.Length; i++) add(parts[i], u.Id, u.Label, i == 0);
                if (!u.Id.Contains(":")) add(u.Id, u.Id, u.Label, parts.Length == 0);
            }
            foreach (var w in WinCmds)
            {
                // Entry 0 is the id, entry 1 the label, and entry 2 the space-separated names; the
                // first name is primary.
                var parts = w[2].Split(' ');
                for (int i = 0; i < parts.Length; i++) add(parts[i], w[0], w[1], i == 0);
            }
            foreach (var p in ScriptCmds.AliasPairs)
            {
                ScriptCmds.Def d;
                // Script aliases are never primary. The label is the capitalized definition label,
                // or the target id when no definition exists.
                add(p.Key, p.Value, ScriptCmds.All.TryGetValue(p.Value, out d) ? Cap(d.Label) : p.Value, false);
            }
            foreach (var kv in EditController.UserAliases)
            {
                // User aliases whose target no longer resolves are skipped. Because the first
                // entry wins, an alias whose name was already added keeps the earlier Id and Label
                // and only becomes primary.
                string target = EditController.Alias(kv.Key); // chỉ tiếng Việt/lệnh nội bộ còn hiệu lực
                if (target == null) continue;
                ScriptCmds.Def d;
                add(kv.Key, target, (ScriptCmds.All.TryGetValue(target, out d) ? Cap(d.Label) : kv.Value) + " (tên tắt riêng)", true);
            }
            acAll = map.Values.ToList();
            return acAll;
        }

        static string Cap(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Lowercases the whole string, then uppercases the first character in the current
            // culture: "LINE TYPE" becomes "Line type".
            var lower = s.ToLower(CultureInfo.CurrentCulture);
            return char.ToUpper(lower[0], CultureInfo.CurrentCulture) + lower.Substring(1);
        }
    }
}
