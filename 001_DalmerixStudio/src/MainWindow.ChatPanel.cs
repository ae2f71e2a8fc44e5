/*
 * Builds three pieces of the main window's UI: a drawing-check results dialog, a site-note editor
 * dialog, and the assistant chat panel. The check dialog keeps one open window in `checkWin`. Its
 * rows are rebuilt by a shared `fill` closure, and the selected row is sent to the caller's `zoom`
 * callback. The chat panel keeps one `ChatSession` per current document in `chatSessions`, loading
 * each session's saved history on first use. Chat output is redrawn on a 90 ms timer whenever
 * `chatDirty` is set. When the window closes, each session's agent and the shared AI server are
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using SkiaSharp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Color = Avalonia.Media.Color;

namespace Dalmerix.Studio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Shows check results in a non-modal window. `rerun` produces a fresh item list for the
        /// re-check button, and `zoom` receives an item's X, Y and Size.
        /// </summary>
        private void ShowCheckList(string title, List<DrawCheck.Item> list,
            Func<List<DrawCheck.Item>> rerun, Action<double, double, double> zoom)
        {
            // Closes any earlier check window first, ignoring errors, so at most one stays
            // referenced in `checkWin`.
            if (checkWin != null) { try { checkWin.Close(); } catch { } checkWin = null; }
            var w = new AvaDialog { Title = Lang.T(title), Width = 820, Height = 460,
                ShowInTaskbar = false };
            var p = new DockPanel { Margin = new Thickness(10) };
            var sum = new TextBlock { Margin = new Thickness(0, 0, 0, 6), Foreground = DlgUi.Dim,
                TextWrapping = TextWrapping.Wrap };
            DockPanel.SetDock(sum, Dock.Top);
            p.Children.Add(sum);
            // Uses the same "80,130,*" column widths as every row built in `fill`, so the header
            // lines up with the list.
            var head = new Grid { ColumnDefinitions = new ColumnDefinitions("80,130,*") };
            head.Margin = new Thickness(4, 0, 4, 4);
            foreach (var (t, c) in new[] { ("Mức", 0), ("Nhóm", 1), ("Nội dung", 2) })
            {
                var tb = new TextBlock { Text = Lang.T(t), FontWeight = FontWeight.SemiBold };
                Grid.SetColumn(tb, c); head.Children.Add(tb);
            }
            DockPanel.SetDock(head, Dock.Top); p.Children.Add(head);
            var lv = new ListBox { Name = "list" };
            var rerunB = DlgUi.Btn("Soát lại"); var copyB = DlgUi.Btn("Chép danh sách");
            var closeB = DlgUi.Btn("Đóng", cancel: true); closeB.Name = "cancel";
            var bar = DlgUi.Bar(rerunB, copyB, closeB);
            // In a `DockPanel` the last child fills the remaining space. The bar is therefore
            // docked and added before the list, which is added last so it takes the middle.
            DockPanel.SetDock(bar, Dock.Bottom);
            p.Children.Add(bar);
            p.Children.Add(lv);
            // `fill` and `go` share this variable, so `lv.SelectedIndex` always indexes the rows
            // currently shown.
            var rows = new List<DrawCheck.Item>();
            Action<List<DrawCheck.Item>> fill = l =>
            {
                // Copies the input so that later changes to the caller's list cannot shift indexes
                // under the current selection.
                rows = l.ToList();
                CheckRowsForTest = rows.Count;
                lv.ItemsSource = rows.Select<DrawCheck.Item, Control>(it =>
                {
                    var g = new Grid { ColumnDefinitions = new ColumnDefinitions("80,130,*") };
                    // `Level` is used directly as an index into `Item.Names`, and only level 0 is
                    // drawn in the error colour.
                    var l0 = new TextBlock { Text = Lang.T(DrawCheck.Item.Names[it.Level]),
                        Foreground = it.Level == 0 ? DlgUi.Err : Brushes.White };
                    var l1 = new TextBlock { Text = Lang.T(it.Group) };
                    Grid.SetColumn(l1, 1);
                    // A layout suffix is added only for items without a position (`Has` false)
                    // whose `Space` is not empty. For example, `Has` false with `Space` "A1" gives
                    // the text plus "  (Layout A1)".
                    var l2 = new TextBlock { Text = Lang.T(it.Text)
                        + (it.Has ? "" : it.Space.Length > 0 ? "  (Layout " + it.Space + ")" : ""),
                        TextTrimming = TextTrimming.CharacterEllipsis };
                    Grid.SetColumn(l2, 2);
                    g.Children.Add(l0); g.Children.Add(l1); g.Children.Add(l2);
                    return g;
                }).ToList();
                // Counts only levels 0, 1 and 2 for the summary, taken from the list passed to
                // `fill`.
                int err = l.Count(i => i.Level == 0), warn = l.Count(i => i.Level == 1), note = l.Count(i => i.Level == 2);
                sum.Text = Lang.T(err + " lỗi, " + warn + " cảnh báo, " + note + " lưu ý")
                    + " — " + Lang.T("bấm đúp một dòng để phóng tới chỗ đó");
            };
            fill(list);
            // Zooms only when the selection is within `rows` and the item has a position, so items
            // without coordinates do nothing.
            Action go = () =>
            {
                int i = lv.SelectedIndex;
                if (i >= 0 && i < rows.Count && rows[i].Has)
                    zoom(rows[i].X, rows[i].Y, rows[i].Size);
            };
            lv.DoubleTapped += (s, e) => go();
            lv.KeyDown += (s, e) => { if (e.Key == Avalonia.Input.Key.Enter) { go(); e.Handled = true; } };
            // Reassigns the captured `list` so the copy button exports the latest results. If
            // `rerun` throws, the old rows stay and the exception message replaces the summary.
            rerunB.Click += (s, e) => { try { list = rerun(); fill(list); } catch (Exception ex) { sum.Text = ex.Message; } };
            // Copy failures are silently ignored.
            copyB.Click += (s, e) => { try { Dlg.SetClipText(DrawCheck.Text(list)); } catch { } };
            closeB.Click += (s, e) => w.Close();
            w.Content = p;
            // Clears `checkWin` only if it still refers to this window. Closing an older window
            // after a newer one has opened therefore keeps the newer reference.
            w.Closed += (s, e) => { if (ReferenceEquals(checkWin, w)) checkWin = null; };
            checkWin = w;
            Dlg.Show(w, this);
        }

        /// <summary>
        /// Opens a modal editor for the site note attached to an entity. It returns without a
        /// dialog when there is no editor, when `NoClosePrompt` is set, or when the entity has no
        /// note.
        /// </summary>
        private void ShowSiteNote(Entity e)
        {
            if (Ed == null || NoClosePrompt) return;
            var n = SiteNotes.Of(Ed.Doc, e);
            if (n == null) return;
            var d = new AvaDialog { Title = Lang.T("Ghi chú công trường") + " " + n.No,
                SizeToContent = SizeToContent.WidthAndHeight, CanResize = false };
            var p = new StackPanel { Margin = new Thickness(14), Width = 560 };
            p.Children.Add(new TextBlock { Text = n.When + (string.IsNullOrEmpty(n.Who) ? "" : " — " + n.Who),
                Foreground = DlgUi.Dim });
            var box = new TextBox { Text = n.Text, Height = 90, AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
            p.Children.Add(box);
            var done = new CheckBox { Content = Lang.T("Đã xử lý"), IsChecked = n.Done };
            p.Children.Add(done);
            // A null path means there is no usable photo file. The else branch then reports a
            // missing file, together with the photo folder, only when the note names a photo.
            string? photo = SiteNotes.PhotoPath(Ed.Doc, Ed.Cs.Scene.Title, n);
            if (photo != null)
            {
                // If the bitmap fails to load, an error line with the photo name is shown in place
                // of the image.
                try
                {
                    p.Children.Add(new Avalonia.Controls.Image
                    {
                        Source = new Avalonia.Media.Imaging.Bitmap(photo),
                        MaxHeight = 400, MaxWidth = 560,
                        Margin = new Thickness(0, 8, 0, 0),
                        Stretch = Stretch.Uniform,
                    });
                }
                catch
                {
                    p.Children.Add(new TextBlock { Text = Lang.T("Không đọc được ảnh") + " " + n.Photo,
                        Foreground = DlgUi.Err });
                }
            }
            else if (!string.IsNullOrEmpty(n.Photo))
                p.Children.Add(new TextBlock { Text = Lang.T("Thiếu tệp ảnh") + " " + n.Photo
                    + " (" + SiteNotes.PhotoDir(Ed.Doc, Ed.Cs.Scene.Title) + ")",
                    Foreground = DlgUi.Err, TextWrapping = TextWrapping.Wrap });
            var saveB = DlgUi.Btn("Lưu", true); saveB.Name = "ok";
            // The open-photo button is enabled only when a photo path was found.
            var openB = DlgUi.Btn("Mở ảnh"); openB.IsEnabled = photo != null;
            var closeB = DlgUi.Btn("Đóng", cancel: true); closeB.Name = "cancel";
            p.Children.Add(DlgUi.Bar(saveB, openB, closeB));
            d.Content = p;
            openB.Click += (s, a) => { try { Dlg.Open(photo); } catch { } };
            closeB.Click += (s, a) => d.Close();
            // Saves only when the trimmed text or the done flag differs from the note, and closes
            // the dialog either way. `Replace` gets the drawing scale, or 100 when `KtDims.Scale`
            // returns zero or less. For example, a scale of 0 passes 100. A history entry records
            // the note number and its new state.
            saveB.Click += (s, a) =>
            {
                string text = (box.Text ?? "").Trim();
                bool isDone = done.IsChecked == true;
                if (text != n.Text || isDone != n.Done)
                {
                    n.Text = text;
                    n.Done = isDone;
                    double sc = KtDims.Scale(Ed.Doc);
                    SiteNotes.Replace(Ed, n, sc > 0 ? sc : 100);
                    AddHistory(Lang.T("Ghi chú") + " " + n.No + ": "
                        + (isDone ? Lang.T("ĐÃ XỬ LÝ") : Lang.T("chưa xử lý")));
                }
                d.Close();
            };
            Dlg.ShowModal(d, this);
        }

        /// <summary>
        /// Formats each chat message as role, an optional tool name, text, and an optional
        /// bracketed state. For example, a "tool" message named "x" with text "ok" and state "done"
        /// gives "tool: x ok [done]".
        /// </summary>
        internal List<string> ChatForTest
            => ChatLog().Select(m => m.Role + ": "
                + (m.Role == "tool" && m.Name != null ? m.Name + " " : "")
                + m.Text + (m.State != null ? " [" + m.State + "]" : "")).ToList();
        internal TextBox? ChatInputForTest => chatInput;
        internal int AssistTab => assistTab;
        internal bool ChatBusyForTest => chatBusy;
        /// <summary>
        /// Folder for AI data files, resolved on every access rather than cached.
        /// </summary>
        private static string AiDir
        {
            get
            {
                // LORLEFEN_AI_DIR overrides the folder when it is set and not empty. Otherwise the
                // folder is LocalApplicationData/DalmerixStudio/ai.
                string? dir = Environment.GetEnvironmentVariable("LORLEFEN_AI_DIR");
                return string.IsNullOrEmpty(dir)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "DalmerixStudio", "ai")
                    : dir;
            }
        }

        /// <summary>
        /// Returns the chat session for the current document, falling back to the window itself as
        /// the key when `Cur` is null. Sessions are created on demand. `Loaded` is set before
        /// `ChatLoad` so the session path and history are loaded only once per session.
        /// </summary>
        private ChatSession Sess()
        {
            object key = Cur ?? (object)this;
            if (!chatSessions.TryGetValue(key, out var s)) chatSessions[key] = s = new ChatSession();
            if (!s.Loaded)
            {
                s.Loaded = true;
                s.Path = DocPath;
                ChatLoad(s);       // nối lại cuộc chat cũ nếu bản vẽ này đã có
            }
            return s;
        }

        /// <summary>
        /// Goes through `Sess`, so reading the log also creates or loads the session.
        /// </summary>
        private List<ChatMsg> ChatLog() => Sess().Log;

        /// <summary>
        /// Builds the chat panel and assigns the chat fields used elsewhere: title, status, list,
        /// scroll viewer, quick-prompt row, attachment row, input, send button and timer. Its five
        /// rows are the header, messages, quick prompts, attachments and input bar.
        /// </summary>
        private Control BuildAssistChat()
        {
            var border = new SolidColorBrush(Color.FromRgb(0x1E, 0x23, 0x29));
            chatPanel = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto"),
                Background = PanelBg,
            };
            var head = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Background = DlgUi.Head,
            };
            var titles = new StackPanel { Margin = new Thickness(8, 5, 4, 5) };
            chatTitle = new TextBlock
            {
                Text = Lang.T("Trợ lý AI"),
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            chatStatus = new TextBlock
            {
                Text = "…",
                FontSize = 11,
                Foreground = DlgUi.Dim,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            titles.Children.Add(chatTitle);
            titles.Children.Add(chatStatus);
            head.Children.Add(titles);
            var newChat = SmallBtn("Mới", "Cuộc chat mới (bản vẽ này)");
            newChat.Name = "chatnew";
            var cfg = SmallBtn("⚙", "Cài đặt: tài khoản Gallebex, model, mức suy nghĩ, câu hỏi nhanh");
            cfg.Name = "chatset";
            newChat.Margin = new Thickness(2, 8, 2, 8);
            cfg.Margin = new Thickness(2, 8, 6, 8);
            Grid.SetColumn(newChat, 1);
            Grid.SetColumn(cfg, 2);
            head.Children.Add(newChat);
            head.Children.Add(cfg);
            chatPanel.Children.Add(head);
            chatList = new StackPanel { Margin = new Thickness(8, 8, 6, 8), Spacing = 6 };
            chatScroll = new ScrollViewer
            {
                Content = chatList,
                Background = border,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            };
            Grid.SetRow(chatScroll, 1);
            chatPanel.Children.Add(chatScroll);
            chatQuick = new WrapPanel { Margin = new Thickness(6, 5, 6, 0) };
            Grid.SetRow(chatQuick, 2);
            chatPanel.Children.Add(chatQuick);
            // Must run after `chatQuick` is assigned, since it fills that panel.
            ChatQuickRender();
            // The attachment row starts hidden.
            chatAtt = new WrapPanel { Margin = new Thickness(6, 4, 6, 0), IsVisible = false };
            Grid.SetRow(chatAtt, 3);
            chatPanel.Children.Add(chatAtt);
            var bar = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(8, 4, 8, 8),
            };
            chatInput = new TextBox
            {
                AcceptsReturn = true,       // Enter gửi (Shift+Enter xuống dòng) — ở dưới
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 84,
                MaxHeight = 180,
                Watermark = Lang.T("Hỏi hoặc nhờ Lorlefen làm… (Enter gửi, Shift+Enter xuống dòng)"),
            };
            chatInput.Name = "chatinput";
            // PreviewKeyDown chạy trước phím của TextBox: nếu bắt muộn thì Enter
            // chèn thêm một dòng rồi mới gửi, kèm cả nội dung cũ trong ô.
            chatInput.AddHandler(InputElement.KeyDownEvent, (s, e) =>
            {
                if (e.Key == Avalonia.Input.Key.Enter
                    && (e.KeyModifiers & Avalonia.Input.KeyModifiers.Shift) == 0)
                {
                    e.Handled = true;
                    ChatSubmit(chatInput.Text);
                }
                else if (e.Key == Avalonia.Input.Key.V
                    && (e.KeyModifiers & (Avalonia.Input.KeyModifiers.Meta
                        | Avalonia.Input.KeyModifiers.Control)) != 0)
                    ChatPasteImage();    // dán ảnh trực tiếp vào ô chat
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            var btns = new StackPanel { Spacing = 4, Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom };
            var myrtf = SmallBtn("Tệp", "Đính kèm tệp để Gallebex đọc dữ liệu rồi vẽ lại: ảnh, PDF, Excel, CSV, Word, DWG / DXF… (hoặc kéo thả tệp vào khung chat)");
            myrtf.Name = "chatfile";
            var zone = SmallBtn("Vùng", "Khoanh một vùng trên bản vẽ để hỏi về chỗ đó: ảnh vùng + danh sách đối tượng tự đính kèm vào tin sắp gửi");
            zone.Name = "chatzone";
            chatSend = SmallBtn("Gửi", "Gửi (Enter) — Shift+Enter xuống dòng");
            chatSend.Name = "chatsend";
            foreach (var b in new Button[] { myrtf, zone, chatSend })
            {
                b.MinWidth = 60;
                b.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                btns.Children.Add(b);
            }
            // The send button also acts as a stop button while `chatBusy` is true.
            chatSend.Click += (s, e) =>
            {
                if (chatBusy) { ChatStop(); return; }
                ChatSubmit(chatInput.Text);
            };
            myrtf.Click += (s, e) => ChatPickFiles();
            zone.Click += (s, e) => ChatZone();
            Grid.SetColumn(btns, 1);
            bar.Children.Add(chatInput);
            bar.Children.Add(btns);
            Grid.SetRow(bar, 4);
            chatPanel.Children.Add(bar);
            newChat.Click += (s, e) => ChatReset();
            cfg.Click += (s, e) => ChatSettings();
            // Kéo tệp vào khung chat để đính kèm
            DragDrop.SetAllowDrop(chatPanel, true);
            // The drag is accepted as a copy only when `ChatDropFiles` finds at least one file.
            chatPanel.AddHandler(DragDrop.DragOverEvent, (s, e) =>
            {
                e.DragEffects = ChatDropFiles(e).Count > 0
                    ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // A drop with no files is left unhandled. Otherwise each file is attached in order.
            chatPanel.AddHandler(DragDrop.DropEvent, (s, e) =>
            {
                var files = ChatDropFiles(e);
                if (files.Count == 0) return;
                foreach (var f in files) ChatAttach(f);
                e.Handled = true;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // Batches redraws: code only sets `chatDirty`, and `ChatRender` then runs at most once
            // per 90 ms tick.
            chatTimer = new Avalonia.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(90),
            };
            chatTimer.Tick += (s, e) => { if (chatDirty) { chatDirty = false; ChatRender(); } };
            chatTimer.Start();
            // Trợ lý mở từ dòng lệnh: hiện chat panel
            ScriptCmds.AssistUiHook = gallebex =>
            {
                if (NoClosePrompt) return false;
                UiDo(() => OpenAssistChat());
                return true;
            };
            // On window close, disposes every session's agent and the AI server, ignoring errors
            // from each.
            Closed += (s, e) =>
            {
                foreach (var s2 in chatSessions.Values) { try { s2.Agent?.Dispose(); } catch { } }
                try { aiServer?.Dispose(); } catch { }
            };
            return chatPanel;
        }

        /// <summary>
        /// Both the label and the tooltip are passed through `Lang.T`.
        /// </summary>
        private static Button SmallBtn(string text, string tip)
        {
            var b = new Button { Content = Lang.T(text), FontSize = 12, Padding = new Thickness(8, 2) };
            b.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            ToolTip.SetTip(b, Lang.T(tip));
            return b;
        }
    }
}
