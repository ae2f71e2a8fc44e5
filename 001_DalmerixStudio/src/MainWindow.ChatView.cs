/*
 * Turns chat messages into Avalonia controls and feeds the chat's attachment list. ChatView picks
 * a layout from each message's Role and wires buttons that change the message's Open or Done flags
 * before the chat is re-rendered. Files reach the shared chatFiles list in three ways: the file
 * picker, a zone the user draws (a PNG and a text file built by ChatZoneFiles), or direct
 * ChatAttach calls. ChatAttRender rebuilds the chip row from that list. ChatAuditCard runs
 * DrawCheck, posts the result as an audit message and appends a grouped summary to the session
 * Note.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Header;
using CSMath;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    // ===== Chat Trợ lý AI =====

    // Một tin (bóng hội thoại hoặc dòng công cụ Gallebex đã gọi).
    private Control ChatView(ChatMsg m)
    {
        var txt = new SelectableTextBlock { Text = m.Text ?? "", TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        // A user bubble is right-aligned with a wide left margin. It lists attached file names
        // only, without their folders.
        if (m.Role == "user")
        {
            var us = new StackPanel { Spacing = 3 };
            us.Children.Add(txt);
            if (m.Files != null && m.Files.Count > 0)
                us.Children.Add(new TextBlock
                {
                    Text = "📎 " + string.Join(", ", System.Linq.Enumerable.Select(m.Files, System.IO.Path.GetFileName)),
                    FontSize = 11, Foreground = ChatSoft, TextWrapping = TextWrapping.Wrap
                });
            return new Border
            {
                Child = us, Background = ChatUser, CornerRadius = new CornerRadius(8), Padding = new Thickness(9, 6, 9, 6),
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(30, 0, 0, 0)
            };
        }
        else if (m.Role == "tool")
        {
            var head = new DockPanel();
            // The literal "run" state is shown as a fixed running label. Any other state, or an
            // empty string when there is none, is passed through Lang.T as it is.
            string head0 = m.State == "run" ? "đang chạy…" : m.State ?? "";
            var state = new TextBlock { Text = Lang.T(head0), FontSize = 11.5, Margin = new Thickness(6, 0, 0, 0) };
            // The two literal state values compared here pick the error and success brushes. Every
            // other state, null included, uses the dim brush.
            state.Foreground = m.State == "Lỗi" ? DlgUi.Err : m.State == "Xong" ? ChatOk : DlgUi.Dim;
            DockPanel.SetDock(state, Dock.Right);
            head.Children.Add(state);
            head.Children.Add(new TextBlock
            {
                Text = (m.Open ? "▾ " : "▸ ") + (m.Name != null ? m.Name + (string.IsNullOrEmpty(m.Text) ? "" : "  ") : "") + m.Text,
                FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = ChatSoft
            });
            var stk = new StackPanel { Spacing = 3 };
            stk.Children.Add(head);
            // The body appears only while the message is marked Open. Parameters go through Short
            // with 2000 and results with 3000.
            if (m.Open)
            {
                if (!string.IsNullOrEmpty(m.Input))
                    stk.Children.Add(new SelectableTextBlock
                    {
                        Text = Lang.T("Tham số") + ": " + Short(m.Input!, 2000),
                        FontFamily = new FontFamily("Consolas, Menlo, monospace"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim
                    });
                if (!string.IsNullOrEmpty(m.Output))
                    stk.Children.Add(new SelectableTextBlock
                    {
                        Text = Lang.T("Kết quả") + ": " + Short(m.Output!, 3000),
                        FontFamily = new FontFamily("Consolas, Menlo, monospace"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim
                    });
            }
            var box = new Border
            {
                Child = stk, Background = ChatTool, CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 4, 7, 4),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // The toggle is attached only when there is something to expand. Clicking flips m.Open
            // and rebuilds the whole chat through ChatRender. Handled stops the press from
            // reaching parent controls.
            if (!string.IsNullOrEmpty(m.Input) || !string.IsNullOrEmpty(m.Output))
                box.PointerPressed += (_, e) => { m.Open = !m.Open; ChatRender(); e.Handled = true; };
            return box;
        }
        else if (m.Role == "info")
        {
            txt.Foreground = DlgUi.Dim; txt.FontSize = 11.5;
            return txt;
        }
        else if (m.Role == "audit")
        {
            // Kết quả Soát bản vẽ.
            return ChatAuditView(m);
        }
        else if (m.Role == "draft")
        {
            // Gallebex vừa vẽ thành nháp → hiện Giữ / Bỏ.
            var db = new StackPanel { Spacing = 4 };
            db.Children.Add(new TextBlock { Text = m.Text, TextWrapping = TextWrapping.Wrap, FontSize = 12 });
            // The Keep and Drop row stays until the message is Done. Keep sets Done, appends a
            // suffix to the text, clears the selection and redraws both the scene and the chat, so
            // the row is gone. Drop hands the whole message to ChatDrop.
            if (!m.Done)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                var keep = SmallBtn("Giữ", "Giữ các thay đổi Gallebex vừa làm");
                keep.Name = "chatkeep";
                var drop = SmallBtn("Bỏ", "Hoàn tác các bước Gallebex vừa làm trong lượt này");
                drop.Name = "chatdrop";
                keep.Click += (_, _) => { m.Done = true; m.Text += " — " + Lang.T("đã giữ"); Ctl.ClearSelection(); View.InvalidateScene(); ChatRender();  };
                drop.Click += (_, _) => ChatDrop(m);
                row.Children.Add(keep); row.Children.Add(drop);
                db.Children.Add(row);
            }
            return new Border
            {
                Child = db, Background = ChatDraft, CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 6)
            };
        }
        else if (m.Role == "err") txt.Foreground = DlgUi.Err;
        // The user, tool, info, audit and draft roles have already returned. Every other role ends
        // up here, and "err" only differs in its red text.
        var boxChat = new StackPanel { Spacing = 4 };
        boxChat.Children.Add(txt);
        // Run and Cancel are offered only for a reply in "keys" mode that is not yet Done. Both
        // handlers set Done first, so later renders of this message leave the row out.
        if (m.Reply != null && m.Reply.Mode == "keys" && !m.Done)
        {
            var arow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var run = SmallBtn("Chạy các bước", "Chạy các bước Gallebex đề xuất");
            run.Name = "chatrun";
            var cancel = SmallBtn("Thôi", "Không chạy");
            run.Click += (_, _) => { m.Done = true; ChatRunReply(m.Reply, true); };
            cancel.Click += (_, _) => { m.Done = true; ChatAdd(new ChatMsg { Role = "tool", Text = Lang.T("Không chạy các bước"), State = Lang.T("Thôi") }); };
            arow.Children.Add(run); arow.Children.Add(cancel);
            boxChat.Children.Add(arow);
        }
        // The sign-in button appears when the reply asks for login or the state is "auth". Its
        // handler opens the key dialog, then clears chatAccount so ChatAccount(true) loads the
        // account again.
        if ((m.Reply != null && m.Reply.NeedLogin) || m.State == "auth")
        {
            // Hết phiên đăng nhập → nút mở hộp nhập/đăng nhập tại chỗ.
            var relog = SmallBtn("Đăng nhập tài khoản Gallebex…", "Mở hộp Tài khoản Gallebex");
            relog.HorizontalAlignment = HorizontalAlignment.Left;
            relog.Click += (_, _) =>
            {
                ShowGallebexKey();
                chatAccount = null;
                ChatAccount(true);
            };
            boxChat.Children.Add(relog);
        }
        return new Border { Child = boxChat, Padding = new Thickness(2) };
    }

    // Đính kèm chọn sẵn (↑): tệp hoặc ảnh dán. Dòng hiện phía trên nhập tin.
    internal void ChatAttach(string f)
    {
        // Duplicate paths are ignored. This matters for zones, because ChatZoneFiles returns the
        // same two paths every time.
        if (!chatFiles.Contains(f)) chatFiles.Add(f);
        ChatAttRender();
    }
    private void ChatAttRender()
    {
        // Does nothing until the chatAtt panel exists. The row is hidden whenever the list is
        // empty.
        if (chatAtt == null) return;
        chatAtt.Children.Clear();
        chatAtt.IsVisible = chatFiles.Count > 0;
        // Loops over a snapshot copy of the list. Each chip's handler captures its own path,
        // removes it from chatFiles and rebuilds the row.
        foreach (var f in System.Linq.Enumerable.ToList(chatFiles))
        {
            var b = new Button { Content = "📎 " + System.IO.Path.GetFileName(f) + "  ×", FontSize = 11, Padding = new Thickness(6, 1), Margin = new Thickness(0, 0, 4, 4) };
            ToolTip.SetTip(b, f + "\n" + Lang.T("bấm để bỏ"));
            string ff = f;
            b.Click += (_, _) => { chatFiles.Remove(ff); ChatAttRender(); };
            chatAtt.Children.Add(b);
        }
    }
    private void ChatPickFiles()
    {
        if (NoClosePrompt) return;
        var fd = new FilePick
        {
            Title = Lang.T("Tệp đính kèm cho Trợ lý AI"), Multiselect = true,
            Filter = Lang.T("Tệp dữ liệu") + "|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.pdf;*.xlsx;*.xlsm;*.docx;*.csv;*.txt;*.json;*.dwg;*.dxf;*.lsp;*.mbtd|" + Lang.T("Mọi tệp") + "|*.*"
        };
        if (!Dlg.PickOpen(fd, this)) return;
        // Falls back to the single FileName when FileNames is null or empty. Empty entries are
        // skipped.
        foreach (var f in (fd.FileNames != null && fd.FileNames.Length > 0) ? fd.FileNames : new[] { fd.FileName })
            if (!string.IsNullOrEmpty(f)) ChatAttach(f!);
    }
    // ===== Khoanh vùng cho AI — người dùng kéo một hình chữ nhật; khung ấy thành tin gửi
    // cho Trợ lý AI, gồm ảnh chụp vùng + danh sách đối tượng trong vùng. =====
    private void ChatZone()
    {
        if (Ed == null) return;
        // Wraps ChatZoneRun as a script command and runs it through RunCmd, then moves focus to
        // View.
        var def = new ScriptCmds.Def { Id = "AIVUNG", Label = "KHOANH VÙNG CHO TRỢ LÝ AI", Run = ChatZoneRun };
        RunCmd(() => Ctl.RunScript(def));
        View.Focus();
    }
    // Hai cú nhấp góc; hủy thì thôi.
    private System.Collections.Generic.IEnumerable<Ask> ChatZoneRun(ScriptCtx c)
    {
        yield return c.Point("góc thứ nhất của vùng cần hỏi", null);
        // R.None after either point prompt ends the command without writing or attaching anything.
        if (c.R.None) yield break;
        double x0 = c.R.X, y0 = c.R.Y;
        yield return c.Point("góc đối diện", new XY(x0, y0));
        if (c.R.None) yield break;
        double xb = c.R.X, yb = c.R.Y;
        // Normalizes the two corners to [minX, minY, maxX, maxY], whatever order they were clicked
        // in. For example, clicks at (10,5) and then (2,8) give [2,5,10,8].
        double[] w = { Math.Min(x0, xb), Math.Min(y0, yb), Math.Max(x0, xb), Math.Max(y0, yb) };
        var files = ChatZoneFiles(w);
        c.Note("Đã khoanh vùng — đính kèm vào tin sắp gửi cho Trợ lý AI");
        // The attach-and-open work is passed to c.Later inside UiDo instead of running in this
        // step. The prompt text is only filled in when the input box is blank, and the caret goes
        // to its end.
        c.Later(() => UiDo(() =>
        {
            foreach (var f in files) ChatAttach(f);
            OpenAssistChat();   // mở lên thì thấy ngay phần đã đính kèm, đang ở ô nhập
            if (string.IsNullOrWhiteSpace(chatInput.Text)) chatInput.Text = Lang.T("Ở vùng anh vừa khoanh: ");
            chatInput.CaretIndex = chatInput.Text.Length;
        }));
    }
    // Ảnh PNG vùng + TXT liệt kê đối tượng; trả về 2 đường dẫn.
    internal System.Collections.Generic.List<string> ChatZoneFiles(double[] w)
    {
        // Both files have fixed names under AiDir/vung, so each new zone overwrites the previous
        // zone's files.
        var dirz = Path.Combine(AiDir, "vung");
        Directory.CreateDirectory(dirz);
        var img = Path.Combine(dirz, "vung_khoanh.png");
        var txt = Path.Combine(dirz, "vung_khoanh.txt");
        // Width and height are floored at 1 so a degenerate zone cannot divide by zero. The image
        // is always 1200 wide, and its height follows the zone's aspect ratio, clamped to
        // 200–1600. For example, dx=100 and dy=50 give 600, while dy=10 gives 120, which is raised
        // to 200.
        double dx = Math.Max(1, w[2] - w[0]), dy = Math.Max(1, w[3] - w[1]);
        int W = 1200, H = (int)Math.Max(200, Math.Min(1600, W * dy / dx));
        // If rendering fails, the exception is swallowed. The text file is still written and both
        // paths are still returned.
        try { SceneRenderer.SavePngWorld(Ed.Cs.Scene, img, W, H, w[0], w[1], w[2], w[3]); } catch { }
        // AiEntities is asked for the entities inside the window, with a limit of 300, and its
        // result is written into the text verbatim.
        var inside = AiEntities(new System.Text.Json.Nodes.JsonObject { ["window"] = new System.Text.Json.Nodes.JsonArray(w[0], w[1], w[2], w[3]), ["limit"] = 300 });
        // UTF8Encoding(false) writes the text without a byte-order mark.
        File.WriteAllText(txt, "Vùng người dùng khoanh: " + Fmt(w[0]) + "," + Fmt(w[1]) + " – " + Fmt(w[2]) + "," + Fmt(w[3])
            + "\nĐối tượng trong vùng: " + inside, new System.Text.UTF8Encoding(false));
        return new() { img, txt };
    }
    // Soát bản vẽ → một thẻ chat; tóm tắt theo nhóm được ghi vào Note.
    internal void ChatAuditCard()
    {
        if (Ed == null) return;
        System.Collections.Generic.List<DrawCheck.Item> items;
        // If DrawCheck fails, an err message is posted and the method returns, so no card or Note
        // entry is added.
        try { items = DrawCheck.Run(Ed); }
        catch (Exception e) { ChatAdd(new ChatMsg { Role = "err", Text = "Soát bản vẽ lỗi: " + e.Message }); return; }
        // Levels 0, 1 and 2 are counted as errors, warnings and notes. A level outside 0–2 is left
        // out of all three counts.
        var m = new ChatMsg
        {
            Role = "audit", Audit = items, OpenGroups = new HashSet<string>(),
            Text = items.Count == 0 ? Lang.T("Soát bản vẽ: không thấy lỗi.")
                : Lang.T("Soát bản vẽ") + ": " + System.Linq.Enumerable.Count(items, i => i.Level == 0) + " " + Lang.T("lỗi") + ", " + System.Linq.Enumerable.Count(items, i => i.Level == 1) + " " + Lang.T("cảnh báo") + ", " + System.Linq.Enumerable.Count(items, i => i.Level == 2) + " " + Lang.T("lưu ý")
        };
        ChatAdd(m);
        // The summary appends one "Group count" pair per group, joined by semicolons; for example,
        // two groups with 3 and 2 items give "A 3; B 2". When there are no items, the sentence
        // still ends in an empty list.
        Sess().Note += "[Ghi chú] Người dùng vừa Soát bản vẽ: " +
            string.Join("; ", System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(items, i => i.Group), g => g.Key + " " + g.Count())) + ".\n";
    }
}
