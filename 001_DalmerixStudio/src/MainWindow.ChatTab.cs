/*
 * Runs the assistant chat side tab of the main window. ChatMode picks agent, single-turn or rule
 * mode from what is installed, and ChatAccount shows the account state, checking it off the UI
 * thread. The quick-question and macro buttons are built from text saved in UiMem, and the
 * settings dialog edits that text. Each drawing keeps its own conversation in a JSON file named
 * from a hash of its path: ChatLoad reads the messages back and resumes the agent session with a
 * recap, and ChatSave writes them again. ChatRender rebuilds the whole message list from the log
 * on every call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using IOPath = System.IO.Path;

namespace Dalmerix.Studio;

public sealed partial class MainWindow
{
    // ============================================================
    //  TAB TRỢ LÝ AI – chat nhờ Gallebex làm trên bản vẽ
    // ============================================================

    static List<string> ChatDropFiles(DragEventArgs e)
    {
        var files = new List<string>();
        // If reading the dropped items throws, the error is swallowed and the caller gets only the
        // paths gathered before it, which may be none.
        try
        {
            var items = e.DataTransfer?.TryGetFiles();
            if (items != null) foreach (var item in items)
            {
                string p = item.TryGetLocalPath();
                // Items with no local path, or whose file no longer exists, are skipped.
                if (!string.IsNullOrEmpty(p) && File.Exists(p)) files.Add(p);
            }
        }
        catch { }
        return files;
    }

    internal void OpenAssistChat()
    {
        // A negative assistTab means the tab was never built, so there is nothing to show.
        if (assistTab < 0) return;
        ShowSide(assistTab);
        ChatAccount();
        ChatRender();
        // Focus is posted at Background priority so it runs after the tab is laid out; any failure
        // is ignored.
        Dispatcher.UIThread.Post(() => { try { chatInput?.Focus(); } catch { } },
            Avalonia.Threading.DispatcherPriority.Background);
    }

    void AssistDocChanged()
    {
        // The list is re-rendered only while the assistant tab is the visible side tab.
        if (chatPanel != null && SideTab == assistTab) ChatRender();
    }

    /// <summary>
    /// The order sets the priority: the Gallebex Code CLI gives multi-step agent mode, a key alone
    /// gives single-turn mode, and with neither the rule set is used.
    /// </summary>
    string ChatMode()
    {
        // A test override beats every real check.
        if (ChatModeForTest != null) return ChatModeForTest;
        if (AssistantGallebex.CliExe() != null) return "agent";
        if (AssistantGallebex.Key() != null) return "single";
        return "rule";
    }

    // Xác minh tài khoản có phí (gallebex auth status) chạy ngoài luồng UI. hai lời báo KHÁC
    // nhau: khóa API mà thiếu Gallebex Code = KHÔNG nhiều bước được (phải nêu ra, chứ ghi
    // "dùng khóa API" là trạng thái VẪN OK gây hiểu lầm).
    void ChatAccount(bool force = false)
    {
        if (chatStatus == null) return;
        // The cached account text is reused unless force is set; the settings dialog clears it and
        // forces a new check after the account dialog closes.
        if (chatAccount != null && !force) { chatStatus.Text = chatAccount; return; }
        var mode = ChatMode();
        // With NoClosePrompt set, or in rule mode, no background check runs and the text depends
        // on the mode alone.
        if (NoClosePrompt || mode == "rule")
        {
            chatStatus.Text = mode == "agent" ? "Gallebex Code"
                : mode == "single" ? Lang.T("Gallebex · khóa API (một lượt)")
                : Lang.T("Chưa có Gallebex — dùng bộ luật tiếng Việt (⚙ để cài / đăng nhập)");
            return;
        }
        chatStatus.Text = Lang.T("Đang kiểm tra tài khoản Gallebex…");
        // Status runs on the thread pool, and the continuation posts back to the UI thread because
        // chatStatus may only be touched there.
        System.Threading.Tasks.Task.Run(() => AssistantGallebex.Status()).ContinueWith(t =>
            Dispatcher.UIThread.Post(() =>
            {
                var a = t.Result;
                bool hasKey = AssistantGallebex.Key() != null;
                // For example, with the CLI not installed but a key present, the text says
                // single-turn and suggests installing the CLI; installed, logged in, with a plan
                // and a key, it joins the email, the plan and the key note with " · ".
                chatAccount = !a.Installed
                    ? (hasKey ? Lang.T("Gallebex · khóa API (một lượt — cài Gallebex Code để Gallebex tự làm nhiều bước)")
                              : Lang.T("Chưa có Gallebex — dùng bộ luật tiếng Việt (⚙ để cài / đăng nhập)"))
                    : a.LoggedIn
                        ? "Gallebex Code · " + a.Email + (a.Plan.Length > 0 ? " · " + a.Plan : "")
                            + (hasKey ? Lang.T(" · khóa API") : "")
                        : (hasKey ? "Gallebex Code" + Lang.T(" · khóa API") : Lang.T("Gallebex Code chưa đăng nhập (⚙ ▸ Tài khoản Gallebex)"));
                chatStatus.Text = chatAccount;
            }));
    }

    void ChatQuickRender()
    {
        if (chatQuick == null) return;
        chatQuick.Children.Clear();
        // Each line reads "Label | question", e.g. "Soát | !audit" gives label "Soát" and text
        // "!audit". A line with no bar, or with a bar in first place (bar 0), uses the whole line
        // as both label and text.
        string spec = TorvoLia.UiMem.Get("ai_quick");
        if (string.IsNullOrWhiteSpace(spec)) spec = DefaultQuick;
        foreach (var line in spec.Replace("\r", "").Split('\n'))
        {
            int bar = line.IndexOf('|');
            string label = (bar > 0 ? line.Substring(0, bar) : line).Trim();
            string text = (bar > 0 ? line.Substring(bar + 1) : line).Trim();
            // Blank lines and lines with an empty side are skipped.
            if (label.Length == 0 || text.Length == 0) continue;
            var b = new Button { Content = label, FontSize = 11, Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(0, 0, 4, 4) };
            // Only the two built-in commands get a fixed tooltip; any other button shows its own
            // question.
            var tip = text == "!audit" ? Lang.T("Soát bản vẽ ngay (không gọi Gallebex): DIM sửa tay, cửa chưa gắn tường, chữ đè, đối tượng trùng…")
                : text == "!sketchup" ? Lang.T("Xuất mô hình 3D của bản vẽ (.skp, kèm vật liệu) rồi mở bằng SketchUp trên máy — làm ngay, không gọi Gallebex")
                : text;
            ToolTip.SetTip(b, tip);
            // The text is copied to a local so that each click handler keeps its own value.
            string tx = text;
            b.Click += (s, e) => ChatSubmit(tx);
            chatQuick.Children.Add(b);
        }
        // Nút macro do người dùng TỰ tạo (trợ lý "ghi nhớ") — chạy NGAY, không gọi Gallebex.
        foreach (var mac in AiMacros())
        {
            // Macro buttons run the saved macro directly and do not go through ChatSubmit.
            var b = new Button { Content = "▶ " + (string)mac["name"], FontSize = 11,
                Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(0, 0, 4, 4),
                Foreground = ChatOk };
            ToolTip.SetTip(b, (string)mac["desc"] + "\n" + Lang.T("Bấm: chạy ngay (không gọi Gallebex) · chuột phải: xóa nút"));
            var m0 = mac;
            b.Click += (s, e) => AiRunMacro(m0);
            b.PointerReleased += (s, e) =>
            {
                // Releasing the right button asks first, and only a confirmed answer removes the
                // macro and rebuilds the buttons.
                if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Right
                    && Dlg.Ask(Lang.T("Xóa nút") + " ▶ " + (string)m0["name"] + "?", Lang.T("Trợ lý AI"), this, DlgIcon.Question, true))
                {
                    var all = AiMacros();
                    // Removal is by name, so every macro that shares the name goes with it.
                    all.RemoveAll(x => (string)x["name"] == (string)m0["name"]);
                    AiMacrosSave(all);
                    ChatQuickRender();
                }
            };
            chatQuick.Children.Add(b);
        }
    }

    void ChatSettings()
    {
        var w = new AvaDialog { Title = Lang.T("Trợ lý AI: cài đặt"), SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false };
        var p = new StackPanel { Margin = new Thickness(14), Width = 520, Spacing = 6 };
        var acc = DlgUi.Btn("Tài khoản Gallebex…"); acc.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left; acc.Margin = new Thickness(0);
        p.Children.Add(new TextBlock { Text = Lang.T("Gallebex Code (gói Gallebex đăng nhập) cho Gallebex tự làm nhiều bước trên bản vẽ; chỉ có khóa API thì hỏi một lượt."),
            TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim });
        p.Children.Add(acc);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"), Margin = new Thickness(0, 6, 0, 0) };
        // An empty model box means the account default; effort falls back to "medium" when nothing
        // is stored.
        var model = DlgUi.Box(TorvoLia.UiMem.Get("ai_model") ?? "");
        model.Name = "model";
        model.Watermark = Lang.T("mặc định của tài khoản");
        var effort = new ComboBox { ItemsSource = new[] { "low", "medium", "high", "xhigh", "max" },
            SelectedItem = TorvoLia.UiMem.Get("ai_effort") ?? "medium", MinWidth = 140 };
        effort.Name = "effort";
        // Row puts the label in column 0 and the control in column 1 of grid row r.
        void Row(string l, Control c, int r)
        {
            var lb = DlgUi.Label(l); Grid.SetRow(lb, r); Grid.SetRow(c, r); Grid.SetColumn(c, 1);
            c.Margin = new Thickness(0, 2, 0, 2); grid.Children.Add(lb); grid.Children.Add(c);
        }
        Row("Model", model, 0);
        Row("Mức suy nghĩ", effort, 1);
        p.Children.Add(grid);
        p.Children.Add(new TextBlock { Text = Lang.T("Câu hỏi nhanh (nút dưới khung chat) — mỗi dòng \"Tên | câu\"; câu \"!audit\" = Soát bản vẽ ngay, \"!sketchup\" = dựng 3D sang SketchUp ngay."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        var quick = new TextBox { AcceptsReturn = true, Height = 140, TextWrapping = TextWrapping.NoWrap,
            Text = TorvoLia.UiMem.Get("ai_quick") ?? DefaultQuick };
        quick.Name = "quick";
        p.Children.Add(quick);
        var ok = DlgUi.Btn("Lưu", true); ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        p.Children.Add(DlgUi.Bar(ok, cancel));
        w.Content = p;
        // After the account dialog the cached status is dropped and checked again at once.
        acc.Click += (s, e) => { ShowGallebexKey(); chatAccount = null; ChatAccount(true); };
        ok.Click += (s, e) =>
        {
            TorvoLia.UiMem.Set("ai_model", (model.Text ?? "").Trim());
            TorvoLia.UiMem.Set("ai_effort", effort.SelectedItem as string ?? "medium");
            // An emptied box is stored as "", and ChatQuickRender then falls back to DefaultQuick
            // because it tests for whitespace.
            TorvoLia.UiMem.Set("ai_quick", (quick.Text ?? "").Trim());
            ChatQuickRender();
            // gallebex còn sống mà rảnh thì dựng lại NGAY, nối tiếp hội thoại cũ; đang bận thì để yên.
            foreach (var sess in chatSessions.Values)          // mọi hội thoại, kể cả bản vẽ đang mở file;
            if (sess.Agent != null && !sess.Agent.Busy)
            {
                // Each idle agent is disposed and built again with its saved session id and a
                // recap, so the conversation goes on; busy agents are left as they are.
                var sid = sess.Agent.SessionId;
                sess.Agent.Dispose(); sess.Agent = null;          // dựng LẠI vẫn nối đúng hội thoại bằng sid
                if (sid != null) ChatAgent(sess).Restore(sid, ChatRecap(sess));
            }
            w.Close();
        };
        cancel.Click += (s, e) => w.Close();
        Dlg.ShowModal(w, this);
    }

    void ChatReset()
    {
        // Any running turn is stopped before the agent is disposed.
        ChatStop();
        var s = Sess();
        try { s.Agent?.Dispose(); } catch { }
        // The log, the note and the attachments are cleared, and saving then writes an empty
        // conversation with no session id because Agent is null.
        s.Agent = null; s.Log.Clear(); s.Note = null;
        chatFiles.Clear(); ChatAttRender();
        ChatSave(s);
        ChatRender();
    }

    // Hội thoại theo BẢN VẼ (một file JSON trong ~/.dalmerix/ai/chats, khóa = hash đường dẫn) —
    // đóng app không mất, bản vẽ khác có hội thoại riêng.
    static string ChatFile(string? docPath)
    {
        // A drawing with no path has no chat file, so its chat is neither loaded nor saved.
        if (string.IsNullOrEmpty(docPath)) return null;
        // The path is lower-cased before hashing, so paths that differ only in case share one
        // file; the name is the first 20 hex digits of the SHA-1.
        var key = System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(docPath.ToLowerInvariant()));
        return IOPath.Combine(AiDir, "chats", Convert.ToHexString(key)[..20] + ".json");
    }
    void ChatLoad(ChatSession s)
    {
        // With NoClosePrompt set, nothing is loaded.
        if (NoClosePrompt) return;
        string file = ChatFile(s.Path);
        if (file == null || !File.Exists(file)) return;
        try
        {
            var j = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file, Encoding.UTF8)) as System.Text.Json.Nodes.JsonObject;
            var arr = j?["msgs"] as System.Text.Json.Nodes.JsonArray ?? new System.Text.Json.Nodes.JsonArray();
            // Every loaded message is marked Done, so it shows as a finished message.
            foreach (System.Text.Json.Nodes.JsonObject o in arr)
                s.Log.Add(new ChatMsg { Role = (string)o["role"]!, Text = (string)o["text"]!, Name = (string)o["name"]!,
                    State = (string)o["state"]!, Output = (string)o["out"]!, Input = (string)o["in"]!, Done = true });
            // A stored session id restarts the agent on that session, with a recap of the log just
            // loaded.
            var prevSid = (string)j?["session"];
            if (!string.IsNullOrEmpty(prevSid)) ChatAgent(s).Restore(prevSid, ChatRecap(s));
        }
        catch { }
    }
    void ChatSave(ChatSession s)
    {
        if (NoClosePrompt) return;
        // An unsaved session falls back to the current document path.
        string file = ChatFile(s.Path ?? DocPath);
        if (file == null) return;
        try
        {
            Directory.CreateDirectory(IOPath.GetDirectoryName(file)!);
            var arr = new System.Text.Json.Nodes.JsonArray();
            // Only the last 300 non-draft messages are kept; for example, 350 of them leave the
            // newest 300.
            foreach (var m in s.Log.Where(m => m.Role != "draft").TakeLast(300)) // "draft" chỉ hiện thông báo, không là hội thoại
                arr.Add(new System.Text.Json.Nodes.JsonObject { ["role"] = m.Role, ["text"] = m.Text,
                    ["name"] = m.Name, ["state"] = m.State, ["out"] = m.Output, ["in"] = m.Input });
            var root = new System.Text.Json.Nodes.JsonObject { ["path"] = s.Path ?? DocPath,
                ["session"] = s.Agent?.SessionId, ["msgs"] = arr };
            // UTF-8 is written without a BOM.
            File.WriteAllText(file, root.ToJsonString(), new UTF8Encoding(false));
        }
        catch { }
    }

    // Bản tóm tắt cuộc chat cũ, chép vào lượt đầu để cuộc chat MỚI (Gallebex dựng lại sau
    // khi đổi model) vẫn nối tiếp được.
    static string? ChatRecap(ChatSession s)
    {
        // The recap takes the last RecentMax user and assistant messages and cuts each to 400
        // characters; an empty result gives null, so no recap is sent.
        var hist = s.Log.Where(m => m.Role == "user" || m.Role == "ai").TakeLast(RecentMax)
            .Select(m => (m.Role == "user" ? "Người dùng: " : "Trợ lý: ") + Short(m.Text, 400)).ToList();
        return hist.Count == 0 ? null : "[Tóm tắt cuộc chat trước — nối tiếp theo đó]\n" + string.Join("\n", hist);
    }
    /// <summary>
    /// For example, a 500-character text becomes its first 400 characters plus "…"; null counts as
    /// "".
    /// </summary>
    static string Short(string? s, int n) { s = s ?? ""; return s.Length <= n ? s : s.Substring(0, n) + "…"; }

    /// <summary>
    /// Every added message re-renders the whole list.
    /// </summary>
    void ChatAdd(ChatMsg m) { ChatLog().Add(m); ChatRender(); }

    void ChatRender()
    {
        if (chatList == null) return;
        // The title follows the scene of the current space, and is empty when there is no editor
        // or scene.
        string title = Ed != null && Ed.Cs != null && Ed.Cs.Scene != null ? Ed.Cs.Scene.Title : "";
        chatTitle.Text = Lang.T("Trợ lý AI") + (string.IsNullOrEmpty(title) ? "" : " · " + title);
        chatList.Children.Clear();
        var log = ChatLog();
        // An empty log shows a hint with example requests instead.
        if (log.Count == 0)
            chatList.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim, FontSize = 12,
                Text = Lang.T("Gõ câu tiếng Việt để hỏi hoặc nhờ Gallebex làm trên bản vẽ, ví dụ:\n• vẽ khung tên A3 ở góc phải bản vẽ\n• đổi các chữ đang chọn sang lớp KT-GHICHU, cao 250\n• đếm cửa theo loại và lập bảng thống kê\n• vẽ lại mặt bằng theo ảnh này (bấm Tệp)\n• soát lỗi bản vẽ này\nGallebex tự xem bản vẽ, gõ lệnh, chạy LISP, chụp ảnh kiểm tra; xong mỗi lượt có nút Giữ / Bỏ.") });
        foreach (var m in log) chatList.Children.Add(ChatView(m));
        // Scrolling is posted so that it runs after the new children are laid out.
        Dispatcher.UIThread.Post(() => { try { chatScroll.ScrollToEnd(); } catch { } }, Avalonia.Threading.DispatcherPriority.Background);
    }

}
