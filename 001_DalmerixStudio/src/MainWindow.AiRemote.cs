/*
 * Serves remote-control requests from an MCP server against the open drawing. It can list entities
 * as JSON with filters, rank commands from the app's catalog, type command inputs or run Lisp, and
 * undo. Before acting, AiWrite takes a snapshot on the UI thread of the entity signature, undo
 * count, message and history length. It then sends the inputs, waits for the editor to go idle and
 * diffs the new state to report added, erased and modified counts. Memory and macro lists are
 * stored as JSON arrays in files under AiDir, and AiMemBlock filters the memory list for the
 * current document.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using System.IO;
using Path = System.IO.Path;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Dalmerix.Studio.Lisp;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    // ===================== AI — điều khiển từ xa (MCP) ==========================
    // Liệt kê đối tượng trong bản vẽ — lọc theo loại, lớp, khung nhìn, đang chọn
    string AiEntities(JsonObject a)
    {
        // The type filter is split on commas or spaces and uppercased, so "line, circle" becomes
        // ["LINE","CIRCLE"]. An empty list means no type filtering.
        var types = (Str(a, "type") ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.ToUpperInvariant()).ToList();
        string? layer = Str(a, "layer");
        double[]? win = Win(a, "window");
        bool selOnly = B(a, "selected_only", false);
        // The limit is clamped to 1..2000. If "limit" is not an integer, GetValue throws inside
        // the try and the limit stays at 200.
        int limit = 200; try { limit = Math.Max(1, Math.Min(2000, a["limit"]?.GetValue<int>() ?? 200)); } catch { }
        var sel = new HashSet<Entity>(Ed.Selection);
        var arr = new JsonArray();
        int total = 0;
        foreach (Entity e in AiSpace())
        {
            if (selOnly && !sel.Contains(e)) continue;
            if (types.Count > 0 && !types.Contains(e.ObjectName.ToUpperInvariant())) continue;
            // An entity with no layer is matched as layer "0".
            if (layer != null && !AiWild(e.Layer != null ? e.Layer.Name : "0", layer)) continue;
            double[]? box = null;
            if (win != null)
            {
                box = AiBox(e);
                // The box is read as [minX, minY, maxX, maxY], and any overlap with the window
                // keeps the entity. Entities without a box are dropped whenever a window is given.
                // For example, window [0,0,10,10] with box [12,0,15,5] is skipped because 12 > 10.
                if (box == null || box[2] < win[0] || box[0] > win[2] || box[3] < win[1] || box[1] > win[3]) continue;
            }
            // total counts every match, even past the limit, so the caller can compare "total"
            // with "shown" to see truncation.
            total++;
            if (arr.Count >= limit) continue;
            // The box is computed here only when the window filter did not already compute it.
            box ??= AiBox(e);
            var o = new JsonObject { ["handle"] = e.Handle.ToString("X"), ["type"] = e.ObjectName, ["layer"] = e.Layer != null ? e.Layer.Name : "0" };
            if (box != null) o["box"] = new JsonArray(Fmt(box[0]), Fmt(box[1]), Fmt(box[2]), Fmt(box[3]));
            switch (e)
            {
                case TextEntity t: o["text"] = t.Value; o["height"] = Fmt(t.Height); break;
                case MText mt: o["text"] = mt.Value; o["height"] = Fmt(mt.Height); break;
                case ACadSharp.Entities.Arc arc: o["center"] = new JsonArray(Fmt(arc.Center.X), Fmt(arc.Center.Y)); o["radius"] = Fmt(arc.Radius); break;
                case Circle ci: o["center"] = new JsonArray(Fmt(ci.Center.X), Fmt(ci.Center.Y)); o["radius"] = Fmt(ci.Radius); break;
                case ACadSharp.Entities.Line ln:
                    o["p1"] = new JsonArray(Fmt(ln.StartPoint.X), Fmt(ln.StartPoint.Y));
                    o["p2"] = new JsonArray(Fmt(ln.EndPoint.X), Fmt(ln.EndPoint.Y));
                    break;
                case LwPolyline pl: o["vertices"] = pl.Vertices.Count; o["closed"] = pl.IsClosed; break;
                case Insert ins:
                    o["block"] = ins.Block != null ? ins.Block.Name : "";
                    o["at"] = new JsonArray(Fmt(ins.InsertPoint.X), Fmt(ins.InsertPoint.Y));
                    // Rotation is stored in radians and reported in degrees, so π/2 becomes 90.
                    o["rotation_deg"] = Fmt(ins.Rotation * 180 / Math.PI);
                    break;
                case Dimension dim:
                    o["measurement"] = Fmt(dim.Measurement);
                    if (!string.IsNullOrEmpty(dim.Text)) o["text"] = dim.Text;
                    break;
            }
            arr.Add(o);
        }
        return new JsonObject { ["total"] = total, ["shown"] = arr.Count, ["entities"] = arr }.ToJsonString(AiJsonOpt);
    }

    // Đọc menu thật của app — cùng nguồn với thanh đỉnh → AI biết đúng lệnh, đúng ỹ pháp gõ.
    private string AiHelp(string q)
    {
        LoadCatalog();
        // The query is folded and lowercased the same way AiScore folds catalog text, so both
        // sides compare in one form.
        string k = Assistant.Fold(q ?? "").ToLowerInvariant();
        var hits = Catalog.Select(c => (c, s: AiScore(c, k)))
                          .Where(x => x.s > 0).OrderByDescending(x => x.s).Take(30).Select(x => x.Item1).ToList();
        if (hits.Count == 0) return "Không thấy lệnh khớp \"" + q + "\".";
        return string.Join("\n", hits.Select(c => c.Code + " — " + c.Name + (string.IsNullOrEmpty(c.Typed) ? "" : " (gõ: " + c.Typed + ")") + (string.IsNullOrEmpty(c.Desc) ? "" : ": " + c.Desc)));
    }
    static int AiScore(CatCmd c, string k)
    {
        // An empty query scores every command 1, so the first 30 catalog entries come back in
        // catalog order.
        if (k.Length == 0) return 1;
        string all = Assistant.Fold(c.Code + " " + c.Name + " " + c.Typed + " " + c.Desc + " " + c.Group + " " + c.Menu).ToLowerInvariant();
        int s = 0;
        foreach (string w in k.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (all.Contains(w)) s += Assistant.Fold(c.Name).ToLowerInvariant().Contains(w) ? 3 : 1;
        return s;
    }

    // Ghi: gõ lệnh như bàn phím — inputs là chuỗi gõ, "" là Enter.
    async Task<AiMcpServer.Result> AiWrite(string name, JsonObject a)
    {
        var R = new AiMcpServer.Result();
        // "__click" marks a call made from a dialog button. Such calls skip the initial busy check
        // and the final "still waiting" check.
        bool click = B(a, "__click", false);
        double waitSec = 60; try { waitSec = a["__wait"]?.GetValue<double>() ?? 60; } catch { }
        // If the editor is not idle within 20 s, the running command is cancelled so the new input
        // is not typed into it.
        if (!click && !await AiWaitIdle(20)) await OnUi(() => { Ctl.Cancel(); return 0; }); // không đè lên cái đang chạy
        // The set of open windows is kept so that a dialog opened by the inputs can be detected
        // later.
        var wins0 = await OnUi(() => new HashSet<Window>(AiWindows()));
        string? dialog = null;
        var before = await OnUi(() => (Sig: AiSig(), Steps: Ed.UndoCount, Msg: Ctl.Message, Hist: history.Count));

        string? waiting = null;
        if (name == "lorlefen_undo")
        {
            // steps is clamped to 1..50. The loop counts only undos that actually ran once CanUndo
            // is false.
            int n = 1; try { n = Math.Max(1, Math.Min(50, a["steps"]?.GetValue<int>() ?? 1)); } catch { }
            int did = await OnUi(() => { int n0 = 0; for (int i = 0; i < n; i++) { if (Ed.CanUndo) { Ed.Undo(); n0++; } } return n0; });
            R.Text("Đã hoàn tác " + did + " bước.");
        }
        else if (name == "lorlefen_run_lisp")
        {
            string code = Str(a, "code") ?? "";
            if (code.Trim().Length == 0) { R.Error = true; return R.Text("Thiếu code."); }
            await OnUi(() => AiLisp(code));
            // If the Lisp is still running after 120 s, the report holds the current prompt or
            // active command.
            if (!await AiWaitIdle(120)) waiting = await OnUi(() => !Ctl.IsIdle ? "Lụa bản vẽ chờ: " + (PromptText() is { Length: > 0 } pt ? pt : Ctl.ActiveCommand ?? "") : "");
        }
        else
        {
            var inputs = (a["inputs"] as JsonArray)?.Select(x => x?.ToString() ?? "").ToList() ?? new List<string>();
            if (inputs.Count == 0) { R.Error = true; return R.Text("Thiếu inputs."); }
            // The first input is normalised by trimming, stripping leading '_' and '.' and
            // uppercasing, so "_.erase" becomes "ERASE".
            string head = inputs[0].Trim().TrimStart('_', '.').ToUpperInvariant();
            // Commands in AiDanger, and ERASE with an ALL input, are refused unless confirm is
            // true.
            if (AiDanger.Contains(head) || (head == "ERASE" && inputs.Skip(1).Any(x => x.Trim().ToUpperInvariant() == "ALL")))
                if (!B(a, "confirm", false)) { R.Error = true; return R.Text("Lệnh " + head + " cần người dùng đồng ý: hỏi người dùng trong chat, rồi gọi lại với confirm = true."); }
            foreach (var raw in inputs)
            {
                string t = raw;
                // Each input is posted to the UI thread, followed by a short pause and idle wait.
                // Sending stops at the first input that opens a new window.
                Dispatcher.UIThread.Post(() => Send(t));
                await Task.Delay(60);
                await AiWaitIdle(0.3);
                dialog = await OnUi(() => AiNewWindowUi(wins0));
                if (dialog != null) break;
            }
            // With no dialog open, the call waits up to waitSec (60 s by default). If the command
            // still waits, its prompt is recorded and, unless cancel_if_waiting is false, it is
            // cancelled.
            if (dialog == null && !await AiWaitIdle(waitSec))
            {
                waiting = await OnUi(() => "Lệnh " + (Ctl.ActiveCommand ?? "") + " vẫn đang chờ: " + PromptText());
                if (B(a, "cancel_if_waiting", true)) await OnUi(() => { Ctl.Cancel(); return 0; });
            }
        }

        // Added counts signature entries not present before, and Erased counts entries that
        // vanished. Steps is the undo-count delta, and Lines holds the history lines written since
        // the snapshot.
        var after = await OnUi(() => { var sig = AiSig(); return (Added: sig.Count(h => !before.Sig.Contains(h)), Erased: before.Sig.Count(h => !sig.Contains(h)), Steps: Ed.UndoCount - before.Steps, Lines: history.Skip(before.Hist).ToList(), Msg: Ctl.Message); });
        // Only the last 40 non-blank output lines are kept.
        var outLines = after.Lines.Where(l => !string.IsNullOrWhiteSpace(l)).TakeLast(40).ToList();
        // When nothing was printed, a changed status message is used as the output instead.
        if (outLines.Count == 0 && after.Msg != before.Msg && !string.IsNullOrEmpty(after.Msg)) outLines.Add(after.Msg);
        var res = new JsonObject { ["output"] = string.Join("\n", outLines),
            ["changes"] = new JsonObject { ["added"] = after.Added, ["erased"] = after.Erased, ["modified"] = Math.Max(0, (after.Steps > 0 && after.Added == 0 && after.Erased == 0) ? 1 : 0), ["steps"] = after.Steps } };
        // The dialog string is parsed so it is embedded as a JSON object and not as escaped text.
        if (dialog != null) res["dialog"] = JsonNode.Parse(dialog);
        else
        {
            // This catches a non-click call that did not report waiting yet but whose command is
            // still not idle.
            if (!click && waiting == null && !await OnUi(() => Ctl.IsIdle))
                waiting = await OnUi<string?>(() => "Lệnh " + (Ctl.ActiveCommand ?? "") + " vẫn đang chờ: " + PromptText() + " (lorlefen_pick nếu cần chiều kiện/điểm)");
        }
        if (click && waiting == null)
        { // nút trên hộp thoại: lệnh tương tác chạy ở luồng nền chờ click; lệnh đã xong thì KHÔNG chờ — đúng giống điều khiển, không bao giờ treo
            // After a click, a prompt is reported only while a command still waits, so a finished
            // or failed command is never waited on.
            string pr = await OnUi(AiPromptIfBusy);
            if (pr.Length > 0) res["prompt"] = pr;
        }
        // The "(đã Esc)" prefix is added only for lorlefen_command, matching the cancel done when the
        // wait ran out.
        if (waiting != null) res["waiting"] = (B(a, "cancel_if_waiting", true) && name == "lorlefen_command" ? "(đã Esc) " : "") + waiting;
        // The error flag comes only from markers in the output text, not from the change counts.
        bool havoc = outLines.Any(l => l.Contains("; lỗi:") || l.StartsWith("Lỗi") || l.Contains("không hiểu") || l.Contains("Không rõ lệnh"));
        R.Error = havoc;
        return R.Text(res.ToJsonString(AiJsonOpt));
    }

    // ----- Bộ nhớ điều khiển + script MCP --------------------------------
    static List<JsonObject> AiLoadList(string name) { try { string f = Path.Combine(AiDir, name); if (File.Exists(f)) return (JsonNode.Parse(File.ReadAllText(f)) as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(x => (JsonObject)x.DeepClone()).ToList(); } catch { } return new(); }
    /// <summary>
    /// Items are cloned because a JsonNode that already has a parent cannot be added to another
    /// array. The file is written as UTF-8 without a BOM, and failures are swallowed.
    /// </summary>
    static void AiSaveList(string name, List<JsonObject> l) { try { Directory.CreateDirectory(AiDir); var arr = new JsonArray(); foreach (var x in l) arr.Add(x.DeepClone()); File.WriteAllText(Path.Combine(AiDir, name), arr.ToJsonString(AiJsonOpt), new UTF8Encoding(false)); } catch { } }
    internal static List<JsonObject> AiMem() => AiLoadList("memory.json");
    static void AiMemSave(List<JsonObject> l) => AiSaveList("memory.json", l);
    internal static List<JsonObject> AiMacros() => AiLoadList("macros.json");
    static void AiMacrosSave(List<JsonObject> l) => AiSaveList("macros.json", l);
    // Quy ước đã ghi (kinh nghiyệm người dùng dặn AI) — nhồi vào prompt mỗi lần hỏi
    string AiMemBlock()
    {
        var mem = AiMem();
        // Entries with scope "du_an" are kept only when their path matches DocPath, ignoring case.
        // Entries with any other scope are kept for every document. An empty result returns "" so
        // nothing is added to the prompt.
        var lines = mem.Where(x => (string)x["scope"] != "du_an" || string.Equals((string)x["path"], DocPath ?? "", StringComparison.OrdinalIgnoreCase)).Select(x => "- " + (string)x["text"]).ToList();
        return lines.Count == 0 ? "" : "[Quy ước người dùng đã dặn nhớ — luôn làm theo]\n" + string.Join("\n", lines) + "\n\n";
    }
    void AiRunMacro(JsonObject m)
    {
        string nm = (string)m["name"];
        // A macro of kind "command" replays its inputs through Send. Any other kind runs its
        // "code" as a Lisp expression through a LISPEXPR script.
        if ((string)m["kind"] == "command")
        {
            var ins = (m["inputs"] as JsonArray)?.Select(x => x?.ToString() ?? "").ToList() ?? new List<string>();
            ChatTrack("▶ " + nm, () => { foreach (var t in ins) Send(t); });
        }
        else { string code = (string)m["code"] ?? ""; ChatTrack("▶ " + nm, () => Ctl.RunScript(new ScriptCmds.Def { Id = "LISPEXPR", Label = "LISP " + nm, Run = ctx => LispRun.RunExpr(ctx, code) })); }
    }
    // Đưa bản vẽ lên SketchUp. Trả chuỗi = lý do không được.
    internal async Task<string> AiToSketchup(bool mong = false, bool open = true)
    {
        // Exceptions become a "Lỗi: " string, so callers receive a string in every case.
        try { return await AiToSketchup0(mong, open); }
        catch (Exception ex) { return "Lỗi: " + ex.Message; }
    }
}
