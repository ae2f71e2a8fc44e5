/*
 * Exposes the window's dialogs and the apartment-plan generator to tool calls that take a
 * JsonObject of arguments and return an AiMcpServer.Result. UI work runs inside lambdas passed to
 * OnUi, and a lambda's text that starts with "!" is turned into an error result with the "!"
 * removed. AiUiList and AiFind number the non-button controls from AiControls in the same order,
 * so a "#n" from a list call names the same control in a later set. AiMbtd and AiMbtdLayoutTool
 * read and change the shared TorvoLia.PlanState (Current, Plans, Index, Opt), and the draw action
 * holds aiGate while it waits for the prompt and sends coordinates through AiWrite.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Interactivity;
using ACadSharp.Entities;
using ACadSharp.IO;

namespace Dalmerix.Studio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the titles of all AiWindows plus, for window w, a JSON entry per control with
        /// kind, optional name, label, value, combo items and a disabled flag. Only non-button
        /// controls get "#n" numbers, which AiFind accepts as targets; buttons must be addressed by
        /// name or label.
        /// </summary>
        private string AiUiList(Window w)
        {
            var info = new System.Text.Json.Nodes.JsonObject
            {
                ["windows"] = new System.Text.Json.Nodes.JsonArray(AiWindows().Select(x => (System.Text.Json.Nodes.JsonNode)(x.Title ?? "")).ToArray()),
            };
            // With no window the reply still carries the window list, plus a note instead of
            // controls.
            if (w == null) { info["note"] = "Không có hộp thoại / cửa sổ phụ nào đang mở."; return info.ToJsonString(AiJsonOpt); }
            info["title"] = w.Title ?? "";
            var arr = new System.Text.Json.Nodes.JsonArray();
            int n = 0;
            // The list stops at 160 controls, but AiFind does not cap its search, so later
            // controls are still reachable by name or label.
            foreach (var c in AiControls(w).Take(160))
            {
                var o = new System.Text.Json.Nodes.JsonObject { ["kind"] = c.Kind };
                // The counter skips buttons to match AiFind's non-button list: for TextBox,
                // Button, ComboBox the entries are #1, unnumbered, #2.
                if (c.Kind != "button") o["n"] = "#" + (++n);
                if (!string.IsNullOrEmpty(c.C.Name)) o["name"] = c.C.Name;
                // Labels over 80 characters are cut; AiFind's substring match still finds the full
                // label from the shown prefix.
                if (!string.IsNullOrEmpty(c.Label)) o["label"] = c.Label.Length > 80 ? c.Label[..80] : c.Label;
                if (c.C is TextBox t) o["value"] = t.Text ?? "";
                // Only the first 40 combo items are listed, though set can still select a later
                // one by index or text.
                if (c.C is ComboBox cb) { o["value"] = cb.SelectedItem?.ToString() ?? ""; o["items"] = new System.Text.Json.Nodes.JsonArray(cb.Items.Cast<object>().Take(40).Select(x => (System.Text.Json.Nodes.JsonNode)(x?.ToString() ?? "")).ToArray()); }
                if (c.C is ToggleButton tg && c.C is not Button) o["checked"] = tg.IsChecked == true;
                // The key is written only when the control is disabled, so a missing "enabled"
                // means enabled.
                if (!c.C.IsEffectivelyEnabled) o["enabled"] = false;
                arr.Add(o);
            }
            info["controls"] = arr;
            return info.ToJsonString(AiJsonOpt);
        }

        /// <summary>
        /// Picks from either the buttons or the non-buttons. A null or empty target gives null.
        /// Lookup order: "#n" (non-buttons only, 1-based), exact Name, case-insensitive whole
        /// label, then the first label containing the target.
        /// </summary>
        private AiCtl AiFind(Window w, string target, bool button)
        {
            var all = AiControls(w).Where(c => button ? c.Kind == "button" : c.Kind != "button").ToList();
            if (string.IsNullOrEmpty(target)) return null;
            // An out-of-range number such as "#0" or "#99" falls through to the name and label
            // checks.
            if (!button && target.StartsWith("#") && int.TryParse(target[1..], out int i) && i >= 1 && i <= all.Count) return all[i - 1];
            return all.FirstOrDefault(c => c.C.Name == target)
                ?? all.FirstOrDefault(c => string.Equals(c.Label, target, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(c => (c.Label ?? "").IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Dispatches on "action" (default "list"). "window" is passed to AiWin, and AiWin(null) is
        /// also used for whatever secondary window is open.
        /// </summary>
        private async Task<AiMcpServer.Result> AiUi(System.Text.Json.Nodes.JsonObject a)
        {
            var R = new AiMcpServer.Result();
            string act = Str(a, "action") ?? "list";
            string win = Str(a, "window");
            if (act == "list") return R.Text(await OnUi(() => AiUiList(AiWin(win))));
            if (act == "close")
            {
                return R.Text(await OnUi(() => {
                    var w = AiWin(win);
                    if (w == null) return "Không có cửa sổ để đóng.";
                    // The title is read before closing, and Close is posted to the UI queue, so
                    // the reply is built before the window actually closes.
                    string t = w.Title; Dispatcher.UIThread.Post(() => w.Close()); return "Đã đóng \"" + t + "\".";
                }));
            }
            if (act == "set")
            {
                string target = Str(a, "target"), val = Str(a, "value") ?? "";
                string r = await OnUi(() => {
                    var w = AiWin(win);
                    if (w == null) return "!Không có hộp thoại đang mở.";
                    var c = AiFind(w, target, false);
                    if (c == null) return "!Không thấy ô \"" + target + "\" — xem lorlefen_ui list.";
                    if (c.C is TextBox tb) { tb.Text = val; return "Đã điền " + (c.Label ?? c.C.Name) + " = " + val; }
                    if (c.C is ComboBox cb)
                    {
                        var items = cb.Items.Cast<object>().Select(x => x?.ToString() ?? "").ToList();
                        // An in-range integer is used as an index; anything else picks the first
                        // item whose text contains the value. With items ["2","A","B"], value "2"
                        // selects "B" (index 2), not the item "2".
                        if (!int.TryParse(val, out int idx) || idx < 0 || idx >= items.Count) idx = items.FindIndex(x => x.IndexOf(val, StringComparison.OrdinalIgnoreCase) >= 0);
                        if (idx < 0) return "!Ô chọn không có \"" + val + "\" (có: " + string.Join(" | ", items) + ")";
                        cb.SelectedIndex = idx; return "Đã chọn " + (c.Label ?? c.C.Name) + " = " + items[idx];
                    }
                    // Only "1", "true" or "có" (case-insensitive) check the control; any other
                    // value, including empty, unchecks it.
                    if (c.C is ToggleButton tg) { tg.IsChecked = val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase) || val.Equals("có", StringComparison.OrdinalIgnoreCase); return "Đã đặt " + (c.Label ?? c.C.Name) + " = " + tg.IsChecked; }
                    return "!Điều khiển này chưa đặt được.";
                });
                var rr = r;
                await Task.Delay(150);
                if (rr.StartsWith("!")) { R.Error = true; rr = rr[1..]; }
                return R.Text(rr);
            }
            if (act == "click")
            {
                string target = Str(a, "target");
                string r = await OnUi(() => {
                    var w = AiWin(win);
                    if (w == null) return "!Không có hộp thoại đang mở.";
                    var c = AiFind(w, target, true);
                    if (c == null) return "!Không thấy nút \"" + target + "\" — xem lorlefen_ui list.";
                    // A disabled button is refused rather than clicked.
                    if (!c.C.IsEffectivelyEnabled) return "!Nút \"" + c.Label + "\" đang mờ (chưa bấm được).";
                    var btn = (Button)c.C;
                    // Posting the Click event lets this lambda return before the handler runs, so
                    // a handler that opens a dialog does not hold up the reply.
                    Dispatcher.UIThread.Post(() => btn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
                    return "Đã bấm \"" + c.Label + "\".";
                });
                if (r.StartsWith("!")) { R.Error = true; return R.Text(r[1..]); }
                // Đợi phản hồi: cửa sổ phụ mở, nút hiện "…", lời nhắc lệnh xuất hiện, hoặc lỗi.
                await Task.Delay(400);
                await AiWaitIdle(30);
                // The follow-up text reports any open secondary window and the current prompt, so
                // the caller sees what the click led to.
                string tail = await OnUi(() => {
                    var sub = AiWin(null);
                    return (sub != null ? "hộp \"" + sub.Title + "\" đang mở; " : "") + "lời nhắc: " + PromptText();
                });
                return R.Text(r + " Cửa sổ / lời nhắc sau đó: " + tail);
            }
            R.Error = true;
            return R.Text("action phải là list | set | click | close");
        }

        /// <summary>
        /// A left click needs numeric x and y, sent as a single "x,y" input. A right click sends an
        /// empty input (see below) and needs no coordinates.
        /// </summary>
        private async Task<AiMcpServer.Result> AiClick(System.Text.Json.Nodes.JsonObject a)
        {
            bool right = (Str(a, "button") ?? "").ToLowerInvariant() == "right";
            double x = 0, y = 0;
            // A missing x or y makes the indexer return null and the call throw, so both missing
            // and non-numeric values end up here.
            if (!right) { try { x = a["x"].GetValue<double>(); y = a["y"].GetValue<double>(); } catch { return new AiMcpServer.Result { Error = true }.Text("Thiếu x, y."); } }
            // When Ctl reports idle, no command is waiting for a point, so the click is refused.
            if (await OnUi(() => Ctl.IsIdle)) return new AiMcpServer.Result { Error = true }.Text("Không có lệnh nào đang chờ bấm — chạy lệnh trước (lorlefen_command), rồi bấm theo lời nhắc.");
            var ins = new System.Text.Json.Nodes.JsonArray(right ? "" : (Fmt(x) + "," + Fmt(y)));  // ""=nhấn Enter (chọn xong)
            return await AiWrite("lorlefen_command", new System.Text.Json.Nodes.JsonObject { ["inputs"] = ins, ["cancel_if_waiting"] = false, ["confirm"] = true, ["__click"] = true });
        }

        /// <summary>
        /// "propose" and "current" return the current plan as layout JSON. Other actions ("check"
        /// by default) parse the "layout" argument and hand it to MbtdLoadScope.Apply.
        /// </summary>
        private async Task<AiMcpServer.Result> AiMbtdLayoutTool(System.Text.Json.Nodes.JsonObject a)
        {
            var R = new AiMcpServer.Result();
            string act = Str(a, "action") ?? "check";
            if (act == "propose" || act == "current")
            {
                int idx = -1;
                // A missing index gives 0 - 1 = -1, which skips the index check; a non-integer
                // index also stays -1.
                try { idx = (a["index"]?.GetValue<int>() ?? 0) - 1; } catch { }
                string txt = await OnUi(() =>
                {
                    var L = TorvoLia.PlanState.Current;
                    // With no current plan the Why text is returned without "!", so it is not
                    // marked as an error.
                    if (L == null) return TorvoLia.PlanState.Why;
                    if (idx >= 0)
                    {
                        if (idx >= TorvoLia.PlanState.Plans.Count) return "!Không có phương án #" + (idx + 1);
                        // The index only confirms which plan is current, by identity: index=2
                        // while Current is Plans[0] is an error, not a switch.
                        if (!ReferenceEquals(L, TorvoLia.PlanState.Plans[idx])) return "!Phương án #" + (idx + 1) + " đã bị phương án khác thay thế — xem lại lorlefen_mbtd_layout_tool action=current.";
                    }
                    return System.Text.Json.JsonSerializer.Serialize(TorvoLia.AiJson.FromObj(TorvoLia.AiMbtdLayout.LayoutPublic(TorvoLia.PlanGen.FreeFrom(L, TorvoLia.PlanState.Opt), TorvoLia.PlanState.Opt)), new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
                });
                if (txt.StartsWith("!")) { R.Error = true; return R.Text(txt[1..]); }
                return R.Text(txt);
            }
            var layout = a["layout"] as System.Text.Json.Nodes.JsonObject;
            if (layout == null) { R.Error = true; return R.Text("Thiếu layout (đối tượng JSON dạng đầu vào — xem propose)."); }
            // The layout is serialized and reparsed with TorvoLia.AiJson so MbtdLoadScope gets
            // that parser's object form.
            var sp = TorvoLia.AiJson.Obj(TorvoLia.AiJson.Parse(layout.ToJsonString()));
            // The "accept_rules" flag is copied onto the parsed layout so the rules report can see it.
            if (B(a, "accept_rules", false)) sp["accept_rules"] = true;
            // check reports the layout against the rules; load also puts an accepted layout into the drag-and-drop editor.
            string r = await OnUi(() => new MbtdLoadScope { act = act, spec = sp, owner = this }.Apply());
            if (r.StartsWith("!")) { R.Error = true; return R.Text(r[1..]); }
            return R.Text(r);
        }

        /// <summary>Mô tả gọn 1 phương án để AI (ngôn ngữ căn hộ — KHÔNG vẽ thô) đọc.</summary>
        private static string AiPlanText(TorvoLia.PgPlan p, int idx)
        {
            // Lists the summary, then each floor's named rooms with areas, prefixed by the 1-based
            // number idx.
            var sb = new System.Text.StringBuilder();
            sb.Append($"{idx}. {p.Summary}");
            foreach (var f in p.Floors)
            {
                // Exterior cells are dropped, and "air" cells are kept only for the kinds BAL,
                // SAN, GT, STHUONG and PHOI. Area is width × depth / 1e6 plus Extra / 1e6: a 3500
                // × 3000 cell with Extra 0 prints "10.5m²", and 3000 × 4000 prints "12m²".
                var names = f.Cells.Where(c => !c.Ext && (!c.Air || c.Kind == "BAL" || c.Kind == "SAN" || c.Kind == "GT" || c.Kind == "STHUONG" || c.Kind == "PHOI"))
                    .Select(c => (c.Name ?? c.Kind) + " " + ((c.NX1 - c.NX0) * (c.NY1 - c.NY0) / 1e6 + c.Extra / 1e6).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "m²");
                sb.Append($"\n   {f.Title ?? "Tầng"}: {string.Join(", ", names)}");
            }
            return sb.ToString();
        }

        private string AiMbtdInfo()
        {
            var o = TorvoLia.PlanState.Opt;
            // Opt.Save() supplies the settings text; before any settings exist, a placeholder is
            // shown.
            var sb = new System.Text.StringBuilder("Thông số: " + (o != null ? o.Save() : "(chưa có)") + "\n");
            if (TorvoLia.PlanState.Plans.Count == 0) sb.Append("Không có phương án: " + TorvoLia.PlanState.Why);
            else
            {
                // Index is zero-based, so the selected plan is shown as Index + 1 to match the
                // 1-based list.
                sb.Append($"{TorvoLia.PlanState.Plans.Count} phương án (đang chọn {TorvoLia.PlanState.Index + 1}):\n");
                for (int i = 0; i < TorvoLia.PlanState.Plans.Count; i++) sb.Append(AiPlanText(TorvoLia.PlanState.Plans[i], i + 1)).Append('\n');
            }
            sb.Append("Vẽ: lorlefen_mbtd action=draw, x, y = góc trái mặt tiền tầng 1 (các tầng vẽ thành hàng sang phải, mặt cắt / mặt đứng bên dưới).");
            return sb.ToString();
        }

        private async Task<AiMcpServer.Result> AiMbtd(System.Text.Json.Nodes.JsonObject a)
        {
            var R = new AiMcpServer.Result();
            string act = Str(a, "action") ?? "get";
            // Actions: get reports settings and plans, and set passes the whole argument object to
            // PlanState.Apply and reports the result.
            if (act == "get") return R.Text(await OnUi(() => AiMbtdInfo()));
            if (act == "set")
            {
                string m = await OnUi(() => { TorvoLia.PlanState.Apply(a); return AiMbtdInfo(); });
                return R.Text(m);
            }
            if (act == "pick" || act == "preview")
            {
                int idx = 0;
                // A missing index gives -1, which keeps the current selection; "index": 3 selects
                // Plans[2].
                try { idx = (a["index"]?.GetValue<int>() ?? 0) - 1; } catch { }
                // The file name includes the process id, so separate running instances write
                // separate preview images.
                string png = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lorlefen_ai_mbtd_" + System.Environment.ProcessId + ".png");
                string m = await OnUi(() =>
                {
                    var L = TorvoLia.PlanState.Current;
                    if (L == null) return "!" + TorvoLia.PlanState.Why;
                    if (idx >= 0)
                    {
                        if (idx >= TorvoLia.PlanState.Plans.Count) return "!Không có phương án #" + (idx + 1);
                        TorvoLia.PlanState.Index = idx;
                    }
                    if (act == "preview")
                    {
                        var o = TorvoLia.PlanState.Opt;
                        // Flat view is used only when settings exist and Xep is set.
                        TorvoLia.PlanView.Flat = o != null && o.Xep;
                        TorvoLia.PlanView.Show(TorvoLia.PlanState.Current);
                        // If the snapshot fails, a window capture is tried, and its failure is
                        // ignored too; the reply then carries text only.
                        try { var rt = TorvoLia.PlanView.Snapshot(o.Size); rt.Save(png); }
                        catch { try { TorvoLia.PlanView.Cam.CaptureWindows(png); } catch { } }
                    }
                    return (act == "pick" ? "Đã chọn phương án " : "Phương án ") + L.Summary;
                });
                if (m.StartsWith("!")) { R.Error = true; return R.Text(m[1..]); }
                // The image is attached only when a file exists at the preview path.
                if (act == "preview" && File.Exists(png)) R.Image(File.ReadAllBytes(png));
                return R.Text((act == "pick" ? "Đã chọn phương án " : "Phương án ") + m);
            }
            if (act == "draw")
            {
                double dx, dy;
                // Drawing needs the front-left corner of floor 1; a missing or non-numeric x or y
                // stops before the gate is taken.
                try { dx = a["x"].GetValue<double>(); dy = a["y"].GetValue<double>(); }
                catch { R.Error = true; return R.Text("draw cần x, y (góc trái mặt tiền tầng 1)."); }
                if (!await OnUi(() => TorvoLia.PlanState.Current != null)) { R.Error = true; return R.Text("Chưa có phương án — lorlefen_mbtd action=set trước."); }
                // aiGate serializes this sequence with other holders of the gate and is released
                // in finally, including on early returns.
                await aiGate.WaitAsync();
                try
                {
                    // If the editor does not become idle within the wait, the running command is
                    // cancelled so MBTDVE can start.
                    if (!await AiWaitIdle(10)) await OnUi(() => { if (!Ctl.IsIdle) Ctl.Cancel(); return 0; });
                    await OnUi(() => { AiSessionId = Environment.ProcessId; return 0; });
                    // MBTDVE hỏi góc lô — đợi dòng lời nhắc lên rồi mới nhập toạ độ,
                    // nếu không toạ độ nhập trước lời nhắc sẽ bị mất.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    string k = "";
                    while (sw.Elapsed.TotalSeconds < 30)
                    {
                        await Task.Delay(120);
                        k = await OnUi(() => PromptText());
                        if ((k == "\u0001" && sw.Elapsed.TotalSeconds > 2) || k.IndexOf("GÓC TRÁI MẶT TIỀN", StringComparison.OrdinalIgnoreCase) >= 0 || (k.Length > 1 && k != "\u0001" && k.IndexOf("GÓC TRÁI", StringComparison.OrdinalIgnoreCase) < 0 && sw.Elapsed.TotalSeconds > 3)) break;
                    }
                    if (k.IndexOf("GÓC TRÁI MẶT TIỀN", StringComparison.OrdinalIgnoreCase) < 0) return R.Text("MBTDVE chưa hỏi góc lô — lời nhắc hiện tại: \"" + (k == "\u0001" ? "" : k) + "\" (trả lời bằng lorlefen_command / lorlefen_click; vd. bản vẽ đã có mặt bằng nhà này → hỏi Cập nhật / Thêm).");
                    // __wait 180 lets the draw command run longer than an ordinary command input.
                    return await AiWrite("lorlefen_command", new System.Text.Json.Nodes.JsonObject { ["inputs"] = new System.Text.Json.Nodes.JsonArray(Fmt(dx) + "," + Fmt(dy)), ["cancel_if_waiting"] = false, ["confirm"] = true, ["__click"] = true, ["__wait"] = 180 });
                }
                finally { aiGate.Release(); }
            }
            R.Error = true; return R.Text("action phải là get | set | preview | pick | draw");
        }

        /// <summary>
        /// Reads props as (name, type, description) triples into a JSON-schema object. A trailing
        /// group of 1 or 2 values is ignored, and a non-string value throws InvalidCastException.
        /// </summary>
        private static System.Text.Json.Nodes.JsonObject Sch(params object[] props)
        {
            var p = new System.Text.Json.Nodes.JsonObject();
            for (int i = 0; i + 2 < props.Length + 1; i += 3)
            {
                if (i + 2 >= props.Length) break;
                var name = (string)props[i]; var typ = (string)props[i + 1]; var desc = (string)props[i + 2];
                var o = new System.Text.Json.Nodes.JsonObject { ["description"] = desc };
                // Types ending in "[]" become arrays: ("ids", "string[]", "...") gives {type:
                // array, items: {type: string}}. TrimEnd strips every trailing bracket, so
                // "string[][]" also yields items of type string.
                if (typ.EndsWith("[]")) { o["type"] = "array"; o["items"] = new System.Text.Json.Nodes.JsonObject { ["type"] = typ.TrimEnd('[', ']') }; }
                else o["type"] = typ;
                p[name] = o;
            }
            return new System.Text.Json.Nodes.JsonObject { ["type"] = "object", ["properties"] = p };
        }
    }
}
