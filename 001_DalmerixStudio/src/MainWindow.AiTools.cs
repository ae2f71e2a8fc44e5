/*
 * Builds the list of tools an AI client can call through AiMcpServer, and provides the helpers
 * those tools rely on. The list starts with AiModelTools and appends fixed drawing tools, each
 * with a name, a description and a schema made by Sch. The helpers read loosely typed JSON
 * arguments and fall back to null or a default instead of throwing. They also run work on the
 * Avalonia UI thread and poll until Ctl reports idle. Finally, they compute entity bounding boxes
 * and build the JSON snapshot of the open drawing from the shared Ed, Ctl and View state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>Tool MCP cho AI đọc / sửa bản vẽ.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Returns a fresh list on every call, with the model tools first and the fixed tools after
    /// them. Arguments to Sch come in groups of three: parameter name, JSON type, and a description
    /// for the client. A call with no arguments gives a schema with no parameters.
    /// </summary>
    internal List<AiMcpServer.Tool> AiToolList()
    {
        // Copying AiModelTools' result into a new list means the Add calls below leave that source
        // sequence unchanged.
        var tools = new List<AiMcpServer.Tool>(AiModelTools());
        tools.Add(new AiMcpServer.Tool { Name = "lorlefen_info", Desc =
            "Thông tin bản vẽ Lorlefen đang mở: tên tệp, đơn vị, không gian, số đối tượng theo loại, lớp hiện hành, tập chọn, phạm vi hình, khung nhìn. Gọi đầu tiên.",
            Schema = Sch() });
        tools.Add(new AiMcpServer.Tool { Name = "lorlefen_layers", Desc = "Danh sách lớp: tên, bật / tắt, đóng băng, khóa, màu ACI, số đối tượng.", Schema = Sch() });
        tools.Add(new AiMcpServer.Tool
        {
            Name = "lorlefen_entities",
            Desc = "Liệt kê đối tượng của không gian đang sửa (lọc theo loại DXF như LINE, LWPOLYLINE, CIRCLE, TEXT, MTEXT, INSERT, HATCH, DIMENSION…; lớp; khung [x0,y0,x1,y1]; chỉ tập chọn). Trả handle, loại, lớp, khung bao, thuộc tính chính (chữ, bán kính, tên block…).",
            Schema = Sch("type", "string", "loại (vd. LINE; nhiều loại cách dấu phẩy)",
                         "layer", "string", "tên lớp (* ? được)",
                         "window", "number[]", "khung x0,y0,x1,y1 (chạm khung)",
                         "selected_only", "boolean", "chỉ đối tượng đang chọn",
                         "limit", "integer", "tối đa (mặc định 200)")
        });
        tools.Add(new AiMcpServer.Tool
        {
            Name = "lorlefen_select",
            Desc = "Đặt tập chọn (để lệnh sau dùng, hoặc chỉ cho người dùng thấy): theo danh sách handle hoặc khung; clear = bỏ chọn.",
            Schema = Sch("handles", "string[]", "handle hex", "window", "number[]", "khung x0,y0,x1,y1 (nằm gọn trong khung)", "clear", "boolean", "bỏ chọn hết")
        });
        tools.Add(new AiMcpServer.Tool
        {
            Name = "lorlefen_command",
            Desc = "Gõ vào dòng lệnh Lorlefen như người dùng: mỗi phần tử một lần Enter (\"\" = Enter trống). Vd. [\"LINE\",\"0,0\",\"1000,0\",\"\"], [\"CIRCLE\",\"0,0\",\"500\"], [\"TU\",\"D220\",\"0,0\",\"6000,0\",\"\"]. Lệnh Lorlefen giống AutoCAD + lệnh Dalmerix (tra bằng lorlefen_help). Tọa độ x,y tuyệt đối, @dx,dy tương đối. Trả các dòng dòng lệnh in ra + thay đổi. Lệnh lưu / đóng / xóa hết cần confirm = true sau khi người dùng đồng ý.",
            Schema = Sch("inputs", "string[]", "các lần gõ",
                         "cancel_if_waiting", "boolean", "lệnh còn chờ nhập sau khi gõ hết thì Esc (mặc định true)",
                         "confirm", "boolean", "người dùng đã đồng ý lệnh nguy hiểm")
        });
        tools.Add(new AiMcpServer.Tool
        {
            Name = "lorlefen_run_lisp",
            Desc = "Chạy AutoLISP trong Lorlefen (bộ thông dịch tương thích AutoCAD: entmake, entget, entmod, ssget \"X\", command, vla-*, vlax-curve-*…). Trả giá trị + dòng in ra + thay đổi. Một lần chạy = một bước hoàn tác.",
            Schema = Sch("code", "string", "mã LISP, vd. (entmake '((0 . \"LINE\") (10 0 0 0) (11 1000 0 0)))")
        });
        tools.Add(new AiMcpServer.Tool
        {
            Name = "lorlefen_screenshot",
            Desc = "Ảnh PNG khung vẽ (mặc định vùng đang nhìn; window = vùng thế giới x0,y0,x1,y1; extents = toàn bộ) để Gallebex NHÌN kết quả.",
            Schema = Sch("window", "number[]", "x0,y0,x1,y1", "extents", "boolean", "toàn bộ hình", "width", "integer", "rộng ảnh điểm ảnh (mặc định 1200)")
        });
        tools.Add(new AiMcpServer.Tool
        {
            Name = "lorlefen_zoom",
            Desc = "Đổi khung nhìn của người dùng: window = x0,y0,x1,y1 hoặc extents = true.",
            Schema = Sch("window", "number[]", "x0,y0,x1,y1", "extents", "boolean", "phóng toàn bộ")
        });
        tools.Add(new AiMcpServer.Tool { Name = "lorlefen_undo", Desc = "Hoàn tác n bước (mặc định 1).", Schema = Sch("steps", "integer", "số bước") });
        tools.Add(new AiMcpServer.Tool { Name = "lorlefen_cancel", Desc = "Esc: thôi lệnh đang chờ nhập.", Schema = Sch() });
        tools.Add(new AiMcpServer.Tool { Name = "lorlefen_audit", Desc = "Soát lỗi bản vẽ (SOATBV): DIM ghi đè sai số đo, chữ chồng, khung tên trống, cửa chưa gắn tường, đối tượng trùng, thiếu XREF / phông…", Schema = Sch() });
        tools.Add(new AiMcpServer.Tool
        {
            Name = "lorlefen_memory_add", Desc =
            "Nhớ một QUY ƯỚC người dùng dặn (\"từ nay luôn…\", \"nhớ là…\") — kèm vào mọi lượt chat sau. scope: chung | du_an (chỉ bản vẽ / dự án này).",
            Schema = Sch("text", "string", "quy ước, một câu", "scope", "string", "chung | du_an")
        });
        tools.Add(new AiMcpServer.Tool { Name = "lorlefen_memory_list", Desc = "Liệt kê các quy ước đã nhớ (số thứ tự, phạm vi, nội dung).", Schema = Sch() });
        tools.Add(new AiMcpServer.Tool { Name = "lorlefen_memory_remove", Desc = "Bỏ quy ước theo số thứ tự (từ lorlefen_memory_list).", Schema = Sch("index", "integer", "số thứ tự từ 1") });
        tools.Add(new AiMcpServer.Tool
        {
            Name = "lorlefen_macro_save", Desc =
            "LƯU VIỆC THÀNH NÚT dưới khung chat (▶ tên): bấm là chạy ngay, không gọi Gallebex. kind = lisp (code) hoặc command (inputs như lorlefen_command). Viết dạng TỔNG QUÁT (dùng tập đang chọn / hỏi điểm, không handle cố định), chạy thử trước khi lưu.",
            Schema = Sch("name", "string", "tên ngắn trên nút", "desc", "string", "mô tả một dòng",
                         "kind", "string", "lisp | command", "code", "string", "mã LISP (kind = lisp)",
                         "inputs", "string[]", "các lần gõ (kind = command)")
        });
        tools.Add(new AiMcpServer.Tool { Name = "lorlefen_macro_list", Desc = "Liệt kê nút đã lưu.", Schema = Sch() });
        tools.Add(new AiMcpServer.Tool { Name = "lorlefen_macro_remove", Desc = "Xóa nút theo tên.", Schema = Sch("name", "string", "tên nút") });
        tools.Add(new AiMcpServer.Tool { Name = "lorlefen_to_sketchup", Desc = "DỰNG 3D SANG SKETCHUP: xuất mô hình 3D của bản vẽ (tường, sàn, cửa, mái, nội thất… kèm vật liệu) thành .skp rồi mở bằng SketchUp trên máy (không có SketchUp → .dae). Mất vài chục giây.",
            Schema = Sch("foundation", "boolean", "kèm móng / cọc", "open", "boolean", "mở SketchUp sau khi xuất (mặc định true)") });
        tools.Add(new AiMcpServer.Tool
        {
            Name = "lorlefen_help",
            Desc = "Tra lệnh Lorlefen theo từ khóa (tiếng Việt / Anh): mã lệnh, tên, lệnh gõ, mô tả. Vd. \"tường\", \"dàn trang\", \"mặt cắt\", \"cửa\".",
            Schema = Sch("query", "string", "từ khóa")
        });
        return tools;
    }

    /// <summary>
    /// Dispatcher.UIThread.InvokeAsync runs f on the UI thread, and GetTask turns the operation
    /// into a Task. Background code can then await UI-owned values, and an exception thrown by f
    /// surfaces at the await.
    /// </summary>
    private Task<T> OnUi<T>(Func<T> f) => Dispatcher.UIThread.InvokeAsync(f).GetTask();

    /// <summary>Chờ lệnh hiện tại xong (Ctl.IsIdle). Trả false nếu hết giờ.</summary>
    private async Task<bool> AiWaitIdle(double sec)
    {
        // Polls Ctl.IsIdle on the UI thread, waiting 80 ms between checks, until sec seconds have
        // passed. For example, sec = 2 allows at most about 25 checks, and sec <= 0 returns false
        // without checking at all.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < sec)
        {
            bool idle = await OnUi(() => Ctl.IsIdle);
            if (idle) return true;
            await Task.Delay(80);
        }
        return false;
    }

    /// <summary>
    /// Rounds to three decimals and formats with AiCI. The "0.###" pattern drops trailing zeros, so
    /// 12.50049 becomes "12.5" and 3.0 becomes "3". The result is a string, so JSON arrays built
    /// with it hold strings rather than numbers.
    /// </summary>
    private static string Fmt(double v) => Math.Round(v, 3).ToString("0.###", AiCI);

    /// <summary>
    /// Reads only the first four elements and reorders them so min values come before max values.
    /// For example, [10,5,2,8] becomes [2,5,10,8]. It returns null if the key is missing, the array
    /// has fewer than four items, or any element is null or not a number, because the exception
    /// thrown is caught.
    /// </summary>
    private static double[]? Win(JsonObject a, string k)
    {
        if (a[k] is not JsonArray ar || ar.Count < 4) return null;
        try
        {
            var v = ar.Take(4).Select(x => x!.GetValue<double>()).ToArray();
            return new[] { Math.Min(v[0], v[2]), Math.Min(v[1], v[3]), Math.Max(v[0], v[2]), Math.Max(v[1], v[3]) };
        }
        catch { return null; }
    }

    private static bool B(JsonObject a, string k, bool def)
    {
        // A missing or null key gives def. A value that is not a JSON bool, such as the string
        // "true", makes GetValue throw, which also gives def.
        try { return a[k]?.GetValue<bool>() ?? def; } catch { return def; }
    }

    private static string? Str(JsonObject a, string k)
    {
        // A JSON string is returned as-is. A number or other non-string node throws in GetValue,
        // so its ToString text is returned instead; for example, 5 gives "5". A missing key gives
        // null.
        try { return a[k]?.GetValue<string>(); } catch { return a[k]?.ToString(); }
    }

    /// <summary>
    /// Yields nothing when Ed is null. Otherwise it uses Ed.Space when that is set, and falls back
    /// to Ed.Doc.Entities when it is not.
    /// </summary>
    private IEnumerable<Entity> AiSpace()
        => Ed == null ? Enumerable.Empty<Entity>() : (Ed.Space != null ? Ed.Space.Entities : Ed.Doc.Entities);

    /// <summary>Khung bao của một đối tượng từ các prim; rỗng thì null.</summary>
    private double[]? AiBox(Entity e)
    {
        // The bounds start inverted, using MaxValue for the minimums and MinValue for the
        // maximums, so the first usable prim sets all four values.
        double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
        foreach (var p in Ctl.ScriptPrims(new[] { e }, 4000))
        {
            // A prim whose Bx1 is below Bx0 is skipped as having no extent. If every prim is
            // skipped, mxx stays below mnx and the method returns null.
            if (p.Bx1 < p.Bx0) continue;
            mnx = Math.Min(mnx, p.Bx0); mny = Math.Min(mny, p.By0);
            mxx = Math.Max(mxx, p.Bx1); mxy = Math.Max(mxy, p.By1);
        }
        return mxx >= mnx ? new[] { mnx, mny, mxx, mxy } : null;
    }

    /// <summary>
    /// Builds the snapshot returned by the info tool as indented or compact JSON according to
    /// AiJsonOpt. Unlike AiSpace, the fields below dereference Ed directly, so Ed must be non-null
    /// here.
    /// </summary>
    private string AiInfo()
    {
        var ents = AiSpace().ToList();
        var byType = new JsonObject();
        // Groups entities by ObjectName and keeps the 25 most frequent types, so a drawing with
        // more types reports only the top 25 under by_type.
        foreach (var g in ents.GroupBy(e => e.ObjectName).OrderByDescending(g => g.Count()).Take(25)) byType[g.Key] = g.Count();
        var j = new JsonObject
        {
            ["file"] = string.IsNullOrEmpty(DocPath) ? "(chưa lưu) " + Ed.Cs.Scene.Title : DocPath,
            ["units"] = Ed.Doc.Header.InsUnits.ToString(),
            ["space"] = Ed.Space == null || Ed.Space == Ed.Doc.ModelSpace ? "Model" : Ed.Space!.Name,
            ["entities"] = ents.Count,
            ["by_type"] = byType,
            ["current_layer"] = Ed.Doc.Header.CurrentLayerName,
            ["layers"] = Ed.Doc.Layers.Count(),
            ["selected"] = Ed.Selection.Count,
            ["undo_steps"] = Ed.UndoCount,
            ["command_running"] = !Ctl.IsIdle,
            ["prompt"] = Ctl.IsIdle ? "" : PromptText(),
            ["dialogs"] = new JsonArray(AiWindows().Select(w => (JsonNode?)(w.Title ?? "")).ToArray())
        };
        // Extents are added only when VisibleExtents returns true, so an empty scene produces no
        // "extents" key.
        var v = Ed.Cs.Scene.VisibleExtents(out double x0, out double y0, out double x1, out double y1);
        if (v) j["extents"] = new JsonArray(Fmt(x0), Fmt(y0), Fmt(x1), Fmt(y1));
        var vw = View.View;
        // Converts the view's pixel corners (0,H) and (W,0) to world coordinates with Wx and Wy.
        // The result is reported in the same x0,y0,x1,y1 order that the window arguments use.
        j["view"] = new JsonArray(Fmt(vw.Wx(0)), Fmt(vw.Wy(vw.H)), Fmt(vw.Wx(vw.W)), Fmt(vw.Wy(0)));
        return j.ToJsonString(AiJsonOpt);
    }
}
