/*
 * Renders drawing-audit results as collapsible groups with zoom and fix actions, and routes chat
 * input to built-in commands, a one-shot Gallebex call, a text-only rule path, or an agent turn
 * with drawing access. Results of background work are posted back through
 * Dispatcher.UIThread.Post. An agent turn pins the session log and the open editor when it starts,
 * so late events land in the right history and edits are summarised only if that drawing is still
 * open. Each summary becomes a draft that ChatDrop can undo while its undo mark is still the
 * latest.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SkiaSharp;

namespace Dalmerix.Studio;

// Chat panel: user/Gallebex/tool rows, mode + effort + model + AI account.
public sealed partial class MainWindow
{
    /// <summary>
    /// Builds an audit card with bold summary text, then one header per group with zoom and fix
    /// buttons, and item rows for groups listed in m.OpenGroups. Open state lives on the message,
    /// so clicking a header changes OpenGroups and re-renders the whole chat, and the state
    /// survives re-renders.
    /// </summary>
    Control ChatAuditView(ChatMsg m)
    {
        var sp = new StackPanel { Spacing = 3 };
        sp.Children.Add(new TextBlock { Text = m.Text, FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12.5 });
        // one header per problem group, worst severity first; each group has its own click target.
        var ordered = m.Audit.GroupBy(i => i.Group).OrderBy(g => g.Min(i => i.Level))
            .ThenByDescending(g => g.Count());
        // Groups sort by their lowest Level, with larger groups first on ties. For example, (min
        // level, count) pairs (1,9), (0,3) and (0,7) come out as (0,7), (0,3), (1,9).
        foreach (var g in ordered)
        {
            // lvl indexes DrawCheck.Item.Names and also picks the header colour: 0 uses the error
            // brush, 1 an amber RGB, and anything else the soft chat brush.
            int lvl = g.Min(i => i.Level);
            bool open = m.OpenGroups.Contains(g.Key);
            var hdr = new DockPanel();
            var acts = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
            DockPanel.SetDock(acts, Avalonia.Controls.Dock.Right);
            var go = SmallBtn("Xem", "Phóng tới mục đầu của nhóm");
            go.FontSize = 11; go.Padding = new Avalonia.Thickness(6, 0, 6, 0);
            // The zoom button targets the first item that has a position (Has). If none has one,
            // the button is disabled.
            var first = g.FirstOrDefault(i => i.Has);
            go.IsEnabled = first != null;
            go.Click += (_, _) => ChatZoomTo(first);
            acts.Children.Add(go);
            // Only this group has a local fix; every other group is sent to Gallebex as a prompt,
            // which needs agent mode.
            bool auto = g.Key == "Đối tượng thừa";
            var fix = SmallBtn(auto ? "Sửa" : "Nhờ Gallebex sửa",
                auto ? "Xóa đối tượng trùng / dài 0 (OVERKILL)"
                     : "Gửi nhóm lỗi này cho Gallebex sửa");
            fix.FontSize = 11; fix.Padding = new Avalonia.Thickness(6, 0, 6, 0);
            // Prompt-based fixes are enabled only in "agent" mode, because ChatSubmit routes text
            // to the drawing agent only then. The mode is read at render time, so a mode change
            // shows up only after a re-render.
            fix.IsEnabled = auto || ChatMode() == "agent";
            // grp and a materialized list of items are captured, so the click handlers keep this
            // group's data after the loop moves on.
            string grp = g.Key;
            var items = g.ToList();
            fix.Click += (_, _) =>
            {
                if (auto)   // AutoCAD Express OVERKILL — on-device, undoable
                {
                    // Runs the cleanup over every entity in AiSpace with a 1e-6 tolerance,
                    // refreshes the view and properties, and posts a tool row with the number of
                    // deleted entities.
                    var r = OverkillOps.Run(Ed, AiSpace().ToList(), new OverkillOps.Opts { Tol = 1e-6 });
                    View.InvalidateScene(); RefreshProps();
                    ChatAdd(new ChatMsg
                    {
                        Role = "tool", Name = "OVERKILL",
                        Text = Lang.T("xóa") + " " + r.Delete.Count + " " + Lang.T("đối tượng thừa"), State = "Xong",
                    });
                    return;
                }
                // The prompt lists at most 30 items, each with coordinates when it has a position.
                // It goes through ChatSubmit, so it is ignored while a reply is busy.
                ChatSubmit("Sửa nhóm lỗi \"" + grp + "\" trong bản vẽ (soát bản vẽ vừa báo):\n" +
                    string.Join("\n", items.Take(30).Select(i =>
                        "- " + i.Text + (i.Has ? " (gần " + Fmt(i.X) + "," + Fmt(i.Y) + ")" : ""))));
            };
            acts.Children.Add(fix);
            hdr.Children.Add(acts);
            var head = new TextBlock
            {
                Text = (open ? "▾ " : "▸ ") + "[" + Lang.T(DrawCheck.Item.Names[lvl]) + "] " + Lang.T(g.Key) + " — " + g.Count(),
                FontSize = 12,
                Foreground = lvl == 0 ? DlgUi.Err : lvl == 1 ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(227, 164, 67))
                    : ChatSoft,
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            head.PointerPressed += (_, e) =>
            {
                // Remove returns false when the group was closed, in which case the group is
                // added, so one line toggles the state. Handled keeps the press from reaching
                // parent controls.
                if (!m.OpenGroups.Remove(grp)) m.OpenGroups.Add(grp);
                ChatRender(); e.Handled = true;
            };
            hdr.Children.Add(head);
            sp.Children.Add(hdr);
            if (open)
                // at most 40 rows per open group
                foreach (var it in items.Take(40))
                {
                    var line = new TextBlock { Text = "  • " + Lang.T(it.Text), FontSize = 11.5,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap };
                    line.Foreground = it.Has ? ChatSoft : DlgUi.Dim;
                    line.Cursor = it.Has ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
                    // it0 pins this iteration's item for the handler.
                    if (it.Has) { var it0 = it; line.PointerPressed += (_, e) => { ChatZoomTo(it0); e.Handled = true; };
                        ToolTip.SetTip(line, Lang.T("Bấm để phóng tới")); }
                    sp.Children.Add(line);
                }
            // With more than 40 items, a trailing row shows how many are hidden. For example, 55
            // items render 40 rows plus a row counting 15.
            if (open && items.Count > 40)
                sp.Children.Add(new TextBlock { Text = "  … " + Lang.T("còn") + " " + (items.Count - 40) + " " + Lang.T("mục"),
                    FontSize = 11, Foreground = DlgUi.Dim });
        }
        return new Border { Child = sp, Background = ChatTool, CornerRadius = new Avalonia.CornerRadius(4),
            Padding = new Avalonia.Thickness(8, 6) };
    }

    /// <summary>
    /// Fits the view to a square of side Size centred on the item. For example, an item at (10,20)
    /// with Size 4 fits (8,18)-(12,22). Null or unpositioned items are ignored.
    /// </summary>
    void ChatZoomTo(DrawCheck.Item it)
    {
        if (it == null || !it.Has) return;
        double h = it.Size / 2;
        View.View.Fit(it.X - h, it.Y - h, it.X + h, it.Y + h);
        View.InvalidateScene();
    }

    /// <summary>
    /// Reads a bitmap from the clipboard, saves it as a time-named PNG in a subfolder of AiDir, and
    /// attaches that file. Returns false when there is no clipboard or no image. Any exception is
    /// stored in ChatPasteErr and also yields false.
    /// </summary>
    internal async Task<bool> ChatPasteImage()
    {
        try
        {
            var cb = Clipboard; if (cb == null) return false;
            var bmp = await Avalonia.Input.Platform.ClipboardExtensions.TryGetBitmapAsync(cb);
            if (bmp == null) return false;
            string dir = Path.Combine(AiDir, "dan"); Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "anh_dan_" + DateTime.Now.ToString("HHmmss") + ".png");
            bmp.Save(path);
            ChatAttach(path);
            return true;
        }
        catch (Exception e) { ChatPasteErr = e.GetType().Name + ": " + e.Message; return false; }
    }

    /// <summary>
    /// Cancels the pending one-shot request and asks the running agent to stop on a worker thread,
    /// so the UI thread does not wait on Stop. Cancel exceptions are swallowed.
    /// </summary>
    void ChatStop()
    {
        try { chatCts?.Cancel(); } catch { }
        var ag = chatRunning;
        if (ag != null) Task.Run(() => ag.Stop());
    }

    /// <summary>
    /// chatBusy makes ChatSubmit reject new input. The send button's label switches between its
    /// stop and send texts.
    /// </summary>
    void ChatBusy(bool on)
    {
        chatBusy = on;
        if (chatSend != null) chatSend.Content = Lang.T(on ? "Dừng" : "Gửi");
    }

    internal void ChatSubmit(string text)
    {
        text = (text ?? "").Trim();
        // && binds tighter than ||, so this returns when there is neither text nor an attached
        // file, or when a reply is already in progress.
        if (text.Length == 0 && chatFiles.Count == 0 || chatBusy) return;
        if (chatInput != null) chatInput.Text = "";
        // Built-in commands must match exactly after trimming. They are handled before attachments
        // are consumed, so any pending files stay attached.
        if (text == "!audit")
        {
            ChatAdd(new ChatMsg { Role = "user", Text = Lang.T("Soát bản vẽ") });
            ChatAuditCard();
            return;
        }
        if (text == "!sketchup")
        {
            ChatAdd(new ChatMsg { Role = "user", Text = Lang.T("Dựng 3D sang SketchUp") });
            var row = new ChatMsg { Role = "tool", Text = Lang.T("Xuất 3D (.skp) rồi mở SketchUp"), State = "run" };
            ChatAdd(row);
            ChatBusy(true);
            // The continuation runs on the UI thread. A fault becomes a message prefixed "Lỗi: ",
            // and any result starting with "Lỗi" marks the row failed and logs an error row. The
            // result is also appended to the session note for the next agent turn.
            AiToSketchup(false, true).ContinueWith(t => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                ChatBusy(false);
                string res = t.IsFaulted ? "Lỗi: " + t.Exception.GetBaseException().Message : t.Result;
                row.State = res.StartsWith("Lỗi") ? "Lỗi" : "Xong";
                ChatLog().Add(new ChatMsg { Role = res.StartsWith("Lỗi") ? "err" : "ai", Text = res });
                Sess().Note += "[Ghi chú] Người dùng vừa dựng 3D sang SketchUp: " + res + "\n";
                ChatRender();
            }));
            return;
        }
        // Attachments are taken and cleared before dispatch, so each file goes with exactly one
        // message.
        var files = chatFiles.ToList();
        chatFiles.Clear(); ChatAttRender();
        if (text.Length == 0) text = Lang.T("(xem tệp đính kèm)");
        string mode = ChatMode();
        // Agent mode without an open editor falls through to the text paths below.
        if (mode == "agent" && Ed != null) { ChatAgentTurn(text, files); return; }
        // Last 6 user/assistant messages only
        var prior = ChatLog().Where(m => m.Role == "user" || m.Role == "ai").Reverse().Take(6)
            .Reverse().Select(m => (m.Role == "user" ? "User: " : "Assistant: ") + m.Text).ToList();
        // prior was built before this message is added, so it holds up to six earlier user and
        // assistant messages in chronological order, not the current one.
        ChatAdd(new ChatMsg { Role = "user", Text = text, Files = files });
        // plan/single stay text-only on purpose: files are just paths in
        // their context, not attached content.
        if (mode != "single" || Ed == null)   // plan/assistant: no drawing access
        { ChatRule(text); return; }
        // The context combines the drawing summary from AssistantGallebex.Context, the earlier
        // messages, and any attachment paths.
        string ctx = AssistantGallebex.Context(Ed) +
            (prior.Count > 0 ? "\nEarlier in this chat:\n" + string.Join("\n", prior) : "") +
            (files.Count > 0 ? "\nAttached files (paths only in this mode): " + string.Join("; ", files) : "");
        var wait = new ChatMsg { Role = "tool", Text = Lang.T("Hỏi Gallebex (khóa API)"), State = Lang.T("đang trả lời…") };
        ChatAdd(wait);
        ChatBusy(true);
        // The source is stored in chatCts so ChatStop can cancel it, and kept locally for the
        // worker.
        var cts = chatCts = new CancellationTokenSource();
        var log = ChatLog();
        Task.Run(() => AssistantGallebex.Ask(text, ctx, cts.Token)).ContinueWith(t =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                ChatBusy(false);
                chatCts = null;
                // A faulted task becomes a Reply carrying only the base exception message, so
                // later handling sees one shape.
                var ans = t.IsFaulted ? new AssistantGallebex.Reply { Error = t.Exception.GetBaseException().Message } : t.Result;
                wait.State = ans.Error != null ? Lang.T("Lỗi") : Lang.T("Xong");
                // log is the history captured at send time. If the session now shows another log,
                // the reply is only appended to the old one, without ChatOnReply.
                if (!ReferenceEquals(log, ChatLog())) { log.Add(ChatReplyMsg(ans)); return; }   // fork moved on
                ChatOnReply(ans);
            }));
    }

    /// <summary>
    /// Creates the session's agent on first use and caches it on the session. Model and effort come
    /// from saved UI memory, defaulting to empty and "medium". The two file builders are passed as
    /// delegates, so AiAgent decides when they run.
    /// </summary>
    AiAgent ChatAgent(ChatSession s)
        => s.Agent ?? (s.Agent = new AiAgent(AiMcpConfig, AiSystemFile)
        {
            Model = TorvoLia.UiMem.Get("ai_model") ?? "",
            Effort = TorvoLia.UiMem.Get("ai_effort") ?? "medium",
        });

    string AiMcpConfig()
    {
        if (aiServer == null)
        {
            aiServer = new AiMcpServer(AiToolList, AiTool);
            aiServer.Log = m => { try { File.AppendAllText(Path.Combine(AiDir, "lorlefen-ai.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss  ") + m + "\n"); } catch { } };
        }
        Directory.CreateDirectory(AiDir);
        aiMcpFile = Path.Combine(AiDir, "mcp_lorlefen_" + Environment.ProcessId + ".json");
        var cfg = new System.Text.Json.Nodes.JsonObject
        {
            ["mcpServers"] = new System.Text.Json.Nodes.JsonObject
            {
                ["lorlefen"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "http",
                    ["url"] = "http://127.0.0.1:" + aiServer.Port + "/mcp",
                    ["headers"] = new System.Text.Json.Nodes.JsonObject
                    { ["Authorization"] = "Bearer " + aiServer.Token },
                },
            },
        };
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(aiMcpFile, cfg.ToJsonString(), new System.Text.UTF8Encoding(false));
        return aiMcpFile;
    }

    /// <summary>
    /// Rebuilds the system prompt but rewrites the file only when its content differs from the new
    /// text.
    /// </summary>
    string AiSystemFile()
    {
        Directory.CreateDirectory(AiDir);
        aiSysFile = Path.Combine(AiDir, "system_lorlefen.md");
        string text = AiPrompt.Build();
        if (!File.Exists(aiSysFile) || File.ReadAllText(aiSysFile, System.Text.Encoding.UTF8) != text)
            File.WriteAllText(aiSysFile, text, new System.Text.UTF8Encoding(false));
        return aiSysFile;
    }

    // Chat WITH drawing access: send → live-stream every tool call into the log.
    void ChatAgentTurn(string text, List<string> files)
    {
        // s and log are fixed at the start, so every event of this turn lands in the session that
        // began it.
        var s = Sess();
        var ag = ChatAgent(s);
        var log = s.Log;   // pinned: history may fork mid-turn
        ChatAdd(new ChatMsg { Role = "user", Text = text, Files = files });
        var content = new System.Text.Json.Nodes.JsonArray();
        // A pending note, from a dropped draft or an export, is consumed once and prepended to
        // this message's text.
        string steer = s.Note; s.Note = null;
        int fi = 0;
        // fi numbers attachments from 1 in order, and each file may expand into several content
        // blocks.
        foreach (string f in files)
            foreach (var block in AiAttach.Blocks(f, ++fi)) content.Add(block);
        content.Add(new System.Text.Json.Nodes.JsonObject
        { ["type"] = "text", ["text"] = AiMemBlock() + steer + text });
        // The undo mark and the set of handles taken before the turn are the baseline for counting
        // steps and added or removed entities afterwards.
        object mark = Ed.UndoMark();
        var h0 = new HashSet<ulong>(AiSpace().Select(e => e.Handle));
        var ed0 = Ed;   // the turn runs against THIS drawing
        ChatMsg cur = null;
        var tools = new Dictionary<string, ChatMsg>();
        ChatBusy(true);
        chatRunning = ag;
        // Events are posted to the UI thread and change log rows in place. Setting chatDirty takes
        // the place of re-rendering on every event.
        Task.Run(() => ag.Send(content, ev =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                switch (ev.T)
                {
                    case "info":
                        log.Add(new ChatMsg { Role = "info", Text = ev.Text });
                        break;
                    case "delta":
                        // Deltas append to the current assistant row. A new row starts when none
                        // exists or another row was added after it, so text following a tool call
                        // appears below that call.
                        if (cur == null || log.LastOrDefault() != cur)
                        { cur = new ChatMsg { Role = "ai", Text = "" }; log.Add(cur); }
                        cur.Text += ev.Text;
                        break;
                    case "tool":
                        // Tool rows are keyed by event Id, with null treated as empty. The first
                        // event for an Id creates the row and clears cur; later events only update
                        // the input and its brief.
                        if (!tools.TryGetValue(ev.Id ?? "", out var row))
                        {
                            row = new ChatMsg { Role = "tool", Name = ev.Name, State = "run", Id = ev.Id };
                            tools[ev.Id ?? ""] = row; log.Add(row); cur = null;
                        }
                        if (ev.Input != null)
                        { row.Input = ev.Input.ToJsonString(); row.Text = ToolBrief(ev.Name, ev.Input); }
                        break;
                    case "tooldone":
                        if (tools.TryGetValue(ev.Id ?? "", out var r0))
                        {
                            r0.State = ev.Err ? "Lỗi" : "Xong";
                            r0.Output = (ev.Img ? "[ảnh] " : "") + ev.Text;
                        }
                        break;
                    case "error":
                        // An auth error also clears chatAccount, and the row carries the "auth"
                        // state.
                        log.Add(new ChatMsg { Role = "err", Text = ev.Text, State = ev.Code == "auth" ? "auth" : null });
                        if (ev.Code == "auth") chatAccount = null;
                        break;
                    case "done":
                        // Tools that never reported completion take the turn's overall outcome.
                        foreach (var t in tools.Values.Where(t => t.State == "run"))
                            t.State = ev.Err ? "Lỗi" : "Xong";
                        break;
                }
                chatDirty = true;
            }))).ContinueWith(_ =>
            // Act only if THIS drawing is still the one open.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                ChatBusy(false);
                chatRunning = null;
                // If another drawing is open now, the mark and handles belong to the old one, so
                // no draft is recorded.
                if (ReferenceEquals(Ed, ed0))
                {
                    int steps = Ed.StepsSince(mark);
                    if (steps > 0)
                    {
                        var added = AiSpace().Where(e => !h0.Contains(e.Handle)).ToList();
                        // gone counts baseline handles no longer present. For example, 10 before
                        // and 8 remaining gives 2.
                        int gone = h0.Count - AiSpace().Count(e => h0.Contains(e.Handle));
                        log.Add(new ChatMsg
                        {
                            Role = "draft", Steps = steps,
                            Text = Lang.T("Gallebex vừa sửa bản vẽ") + ": " + steps + " " + Lang.T("bước")
                                + (added.Count > 0 ? ", +" + added.Count + " " + Lang.T("đối tượng") : "")
                                + (gone > 0 ? ", −" + gone : "") + (added.Count > 0 ? " (" + Lang.T("đang chọn sẵn để xem") + ")" : ""),
                        });
                        // Stores the drawing and the undo mark right after the turn, which
                        // ChatDrop checks before undoing.
                        chatDrafts[log.Last()] = (Ed, Ed.UndoMark());
                        // Only batches of 1 to 5000 new entities are selected.
                        if (added.Count > 0 && added.Count <= 5000)   // select the new entities for review
                        {
                            Ctl.ClearSelection();
                            foreach (var e in added) Ed.Selection.Add(e);
                            View.InvalidateScene();
                            RefreshProps();
                        }
                    }
                }
                // Runs even when Send faulted or the drawing changed.
                ChatSave(s); ChatAccount(false); ChatRender();
            }));
        ChatRender();
    }

    // Drawing and undo position right after each agent turn, so a draft is only dropped while
    // its steps are still the latest ones in that drawing.
    readonly Dictionary<ChatMsg, (object Ed, object Mark)> chatDrafts = new();

    /// <summary>
    /// Undoes a draft only if its drawing is open and its undo mark is still current; otherwise it
    /// returns silently. Removing the entry makes a second drop do nothing. i counts the steps
    /// actually undone, so Steps 5 with a failure on the fourth reports 3.
    /// </summary>
    void ChatDrop(ChatMsg m)
    {
        if (!chatDrafts.TryGetValue(m, out var d) || !ReferenceEquals(Ed, d.Ed) || !Equals(Ed.UndoMark(), d.Mark)) return;
        chatDrafts.Remove(m);
        m.Done = true;
        int i = 0;
        for (; i < m.Steps; i++) if (!Ed.Undo()) break;
        Ctl.ClearSelection(); View.InvalidateScene(); RefreshProps();
        m.Text += " — " + Lang.T("đã bỏ") + " (" + i + " " + Lang.T("bước") + ")";
        // The note is prepended to the next agent message so Gallebex knows its previous edits were
        // reverted.
        Sess().Note += "[Ghi chú] Người dùng đã BỎ (hoàn tác) " + i + " bước Gallebex vừa vẽ ở lượt trước.\n";
        ChatRender();
    }

    /// <summary>
    /// Builds a short summary for a tool row by known tool name. It gives command inputs joined
    /// with "↵" for empty ones, Lisp code flattened and shortened to 120, the help query, or entity
    /// filters. Unknown names or malformed input yield an empty string.
    /// </summary>
    static string ToolBrief(string name, System.Text.Json.Nodes.JsonNode input)
    {
        try
        {
            if (name == "lorlefen_command")
            {
                var ins = input["inputs"] as System.Text.Json.Nodes.JsonArray
                    ?? new System.Text.Json.Nodes.JsonArray();
                return string.Join(" ", ins.Select(x => "" + x).Select(x =>
                    x == "" ? "↵" : x)).Trim();
            }
            if (name == "lorlefen_run_lisp")
                return Short(((string)input["code"] ?? "").Replace("\n", " "), 120);
            if (name == "lorlefen_help")
                return (string)input["query"] ?? "";
            if (name == "lorlefen_entities")
                return string.Join(" ", new[] { (string)input["type"], (string)input["layer"],
                    input["selected_only"]?.ToString() == "true" ? "đang chọn" : null }
                    .Where(x => !string.IsNullOrEmpty(x)));
        }
        catch { }
        return "";
    }

}
