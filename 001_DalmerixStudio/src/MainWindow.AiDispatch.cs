/*
 * Routes an AI tool call, picked by its name, to a handler and builds an AiMcpServer.Result
 * holding text, an optional image and an error flag. Most handlers are run through OnUi, and the
 * string or count they return is wrapped into the reply. The tools lorlefen_click,
 * lorlefen_command, lorlefen_undo and lorlefen_run_lisp first wait on aiGate and release it in a
 * finally block, so the gate is freed even when a handler throws. Arguments are read leniently:
 * bad or missing numbers fall back to defaults, and any unknown scope or kind falls back to one
 * fixed value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IoPath = System.IO.Path;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns one Result per call; the missing-drawing check runs before the switch, so no handler
    /// below needs to test Ed itself.
    /// </summary>
    private async Task<AiMcpServer.Result> AiTool(string name, JsonObject args)
    {
        var res = new AiMcpServer.Result();
        // Only lorlefen_help works with no drawing open; every other tool needs Ed, so they all stop
        // here first.
        if (Ed == null && name != "lorlefen_help")
            return res.Text("Chưa mở bản vẽ nào.");

        switch (name)
        {
            case "lorlefen_info":
                return res.Text(await OnUi<string>(AiInfo));

            case "lorlefen_layers":
                return res.Text(await OnUi<string>(AiLayers));

            case "lorlefen_entities":
                return res.Text(await OnUi<string>(() => AiEntities(args)));

            case "lorlefen_select":
                return res.Text(await OnUi<string>(() => AiSelect(args)));

            case "lorlefen_screenshot":
            {
                // Width is clamped to 300–2000, with 1200 as the default: 5000 becomes 2000, 100
                // becomes 300, and a value that GetValue<int> rejects throws, is caught and leaves
                // 1200.
                int w = 1200;
                try
                {
                    w = Math.Max(300, Math.Min(2000, args["width"]?.GetValue<int>() ?? 1200));
                }
                catch
                {
                }
                var win = Win(args, "window");
                var ext = B(args, "extents", false);
                // The file name depends only on the process id, so every screenshot taken by this
                // process writes to the same path and overwrites the previous image.
                string f = IoPath.Combine(IoPath.GetTempPath(), "lorlefen_ai_" + Environment.ProcessId.ToString() + ".png");
                string info = await OnUi<string>(() => AiSnapshot(win, ext, w, f));
                // The file is read back only after OnUi has completed AiSnapshot, so the image
                // bytes belong to this call.
                return res.Image(File.ReadAllBytes(f)).Text(info);
            }

            case "lorlefen_zoom":
                return res.Text(await OnUi<string>(() => AiZoom(args)));

            case "lorlefen_cancel":
                // AiEscape's int result is ignored; the reply is the same fixed text every time.
                await OnUi<int>(AiEscape);
                return res.Text("Đã Esc.");

            case "lorlefen_audit":
                return res.Text(await OnUi<string>(AiAudit));

            case "lorlefen_to_sketchup":
                // foundation defaults to false and open defaults to true; this call is awaited
                // directly rather than wrapped in OnUi here.
                return res.Text(await AiToSketchup(B(args, "foundation", false), B(args, "open", true)));

            case "lorlefen_help":
                return res.Text(await OnUi<string>(() => AiHelp(Str(args, "query"))));

            case "lorlefen_memory_add":
            {
                string t = (Str(args, "text") ?? "").Trim();
                if (t.Length == 0)
                {
                    res.Error = true;
                    return res.Text("Thiếu text.");
                }
                // Any scope other than "du_an", including a missing one, is stored as "chung".
                string sc = Str(args, "scope") == "du_an" ? "du_an" : "chung";
                await OnUi<int>(() => AiMemAdd(t, sc));
                return res.Text("Đã nhớ (" + sc + "): " + t);
            }

            case "lorlefen_memory_list":
                return res.Text(await OnUi<string>(() =>
                {
                    List<JsonObject> mem = AiMem();
                    if (mem.Count == 0)
                        return "Chưa nhớ quy ước nào.";
                    // The list is numbered from 1, and these are the numbers lorlefen_memory_remove
                    // expects as its index.
                    return string.Join("\n", mem.Select((x, i) =>
                        (i + 1).ToString() + ". [" + (string)x["scope"] + "] " + (string)x["text"] +
                        ((string)x["scope"] == "du_an" ? " — " + IoPath.GetFileName((string)x["path"] ?? "") : "")));
                }));

            case "lorlefen_memory_remove":
            {
                int i = 0;
                try
                {
                    // A missing or non-integer index leaves i at 0; the reply depends on whether
                    // AiMemRemove returns null, which is reported as an error naming that number.
                    i = args["index"]?.GetValue<int>() ?? 0;
                }
                catch
                {
                }
                string removed = await OnUi<string>(() => AiMemRemove(i));
                if (removed == null)
                {
                    res.Error = true;
                    return res.Text("Không có quy ước số " + i.ToString());
                }
                return res.Text("Đã bỏ: " + removed);
            }

            case "lorlefen_macro_save":
            {
                string nm = (Str(args, "name") ?? "").Trim();
                // Any kind other than "command" is treated as "lisp", so a missing kind still
                // requires code.
                string kind = Str(args, "kind") == "command" ? "command" : "lisp";
                if (nm.Length == 0)
                {
                    res.Error = true;
                    return res.Text("Thiếu name.");
                }
                var o = new JsonObject
                {
                    ["name"] = nm,
                    ["desc"] = Str(args, "desc") ?? "",
                    ["kind"] = kind,
                };
                if (kind == "lisp")
                {
                    string code = Str(args, "code") ?? "";
                    if (code.Trim().Length == 0)
                    {
                        res.Error = true;
                        return res.Text("Thiếu code.");
                    }
                    o["code"] = code;
                }
                else
                {
                    // A value that is not a JSON array counts as missing, the same as an empty
                    // array.
                    var inputs = args["inputs"] as JsonArray;
                    if (inputs == null || inputs.Count == 0)
                    {
                        res.Error = true;
                        return res.Text("Thiếu inputs.");
                    }
                    // DeepClone gives an unattached copy, because a JsonNode that already belongs
                    // to args cannot be added as a child of o.
                    o["inputs"] = inputs.DeepClone();
                }
                await OnUi<int>(() => AiMacroSave(nm, o));
                return res.Text("Đã lưu nút ▶ " + nm + " dưới khung chat.");
            }

            case "lorlefen_macro_list":
                return res.Text(await OnUi<string>(() =>
                {
                    List<JsonObject> macros = AiMacros();
                    if (macros.Count != 0)
                        return string.Join("\n", macros.Select(x =>
                            "▶ " + (string)x["name"] + " (" + (string)x["kind"] + "): " + (string)x["desc"]));
                    return "Chưa có nút nào.";
                }));

            case "lorlefen_macro_remove":
            {
                string nm = (Str(args, "name") ?? "").Trim();
                // An empty name is still passed on; the reply depends only on whether
                // AiMacroDelete reports a removal count above zero.
                int n = await OnUi<int>(() => AiMacroDelete(nm));
                return res.Text(n > 0 ? "Đã xóa nút " + nm : "Không có nút " + nm);
            }

            // These three handlers build and return their own Result, including any error flag.
            case "lorlefen_ui":
                return await AiUi(args);

            case "lorlefen_mbtd":
                return await AiMbtd(args);

            case "lorlefen_mbtd_layout":
                return await AiMbtdLayoutTool(args);

            case "lorlefen_click":
                // AiClick runs only after the wait on aiGate completes.
                await aiGate.WaitAsync();
                try
                {
                    return await AiClick(args);
                }
                finally
                {
                    aiGate.Release();
                }

            // The three tool names share one handler, AiWrite, which receives the name so it can
            // tell them apart.
            case "lorlefen_command":
            case "lorlefen_undo":
            case "lorlefen_run_lisp":
                await aiGate.WaitAsync();
                try
                {
                    return await AiWrite(name, args);
                }
                finally
                {
                    aiGate.Release();
                }

            // An unknown tool name is flagged as an error, and the reply repeats the name as it
            // was received.
            default:
                res.Error = true;
                return res.Text("Không có công cụ " + name);
        }
    }
}
