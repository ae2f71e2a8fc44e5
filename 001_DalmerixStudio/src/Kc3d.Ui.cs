/*
 * Links the CAD editor and the viewer page in both directions. OnSel, attached to the tracked
 * controller's SelectionChanged, maps the current selection to an element key and queues a sel
 * event. It looks first at block inserts by handle, then at detail entities by the id in their
 * VNM_CT XData. Act takes page commands from POST /act. It stores page state and snapshot files
 * directly on the request thread, and hands reload, zoom and detail to the UI thread, where Do
 * checks that the open drawing is the built one. ZoomBlock and ZoomDetail then compute a bounding
 * box, and ZoomTo frames it with a margin.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ACadSharp.Entities;
using TorvoLia;
using Acad = TorvoLia.Acad;

namespace Dalmerix.Studio;

// Toàn bộ lớp nằm trong partial class KcView3dWeb (khai báo ở Kc3d.cs).
static partial class KcView3dWeb
{
    /// <summary>
    /// Only the first XData entry named VNM_CT is examined. It yields its first record when that
    /// record is a string, otherwise null; entities without the entry also give null.
    /// </summary>
    static string DetailId(Entity e)
    {
        foreach (var kv in e.ExtendedData)
        {
            if (kv.Key.Name != "VNM_CT") continue;
            var recs = kv.Value.Records;
            return recs.Count > 0 && recs[0] is ACadSharp.XData.ExtendedDataString s ? s.Value : null;
        }
        return null;
    }

    // ------------------------------------------------------ mở / dựng chỉ số

    static bool IsBuilt(ACadSharp.CadDocument doc) => built != null && built.TryGetTarget(out var b) && ReferenceEquals(b, doc);

    // ------------------------------------------------------ hai chiều

    static void OnSel()
    {
        try
        {
            var c = ctl;
            var ed = c?.Ed;
            // data is null until a first Rebuild, and without a model there are no lookup tables
            // to map a selection through.
            if (ed == null || data == null) return;
            // Trang không hỏi sự kiện trong 5 giây thì không có ai xem — bỏ qua.
            if (Environment.TickCount64 - Interlocked.Read(ref lastPoll) > 5000) return;
            if (!IsBuilt(ed.Doc)) return;
            var sels = ed.Selection;
            // Empty selections and selections of more than 200 entities push nothing.
            if (sels.Count == 0 || sels.Count > 200) return;
            string id = null;
            // Only Insert entities are looked up, by upper-case hex handle as stored by Rebuild. A
            // miss resets id to null, so the loop goes on to the next entity and the first hit
            // wins.
            foreach (var e in sels)
                if (e is Insert && byHandle.TryGetValue(e.Handle.ToString("X", IC), out id))
                    break;
            if (id == null)
                // Bấm vào nét vẽ chi tiết cũng được — tìm mã trong XData của chúng.
                foreach (var ent in sels.Take(50))
                {
                    // At most the first 50 selected entities are checked for a detail id.
                    var cid = DetailId(ent);
                    if (cid != null && byItem.TryGetValue(cid, out id))
                        break;
                }
            // lastSel suppresses repeats of the same key. ZoomBlock also sets it to the page's
            // key, so reselecting that block does not produce a sel event carrying the same key.
            if (id != null && id != lastSel)
            {
                lastSel = id;
                Push("{\"sel\":" + Q(id) + "}");
            }
        }
        catch { }
    }

    // ----------------------------- nhận lệnh từ trang

    static string Str(System.Text.Json.JsonElement r, string k) =>
        r.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>Lệnh từ trang (POST /act): lưu trạng thái, lưu ảnh chụp, hoặc
    /// chạy reload/zoom/detail trên luồng UI.</summary>
    public static void Act(string json)
    {
        string op, key, tag;
        string png = null;
        try
        {
            // Malformed JSON or a null body ends here silently, and so does any root value that is
            // not an object.
            using var doc = System.Text.Json.JsonDocument.Parse(json ?? "");
            var r = doc.RootElement;
            if (r.ValueKind != System.Text.Json.JsonValueKind.Object) return;
            op = Str(r, "op");
            key = Str(r, "key");
            tag = Str(r, "tag");
            if (op == "snap") png = Str(r, "png");
        }
        catch { return; }
        // The whole raw request body is kept, not one field, and is exposed through PageState.
        if (op == "state") { pageState = json; return; }
        if (op == "snap")
        {
            var png2 = SnapPath;
            // png is expected as a data URL, and only the base64 text after its first comma is
            // decoded. Nothing is written until RequestSnap has set SnapPath, and decode or write
            // errors are ignored.
            int comma = png.IndexOf(',');
            if (png2 != null && comma > 0)
                try { File.WriteAllBytes(png2, Convert.FromBase64String(png.Substring(comma + 1))); }
                catch { }
            return;
        }
        // Unknown ops are dropped without a reply message.
        if (op != "reload" && op != "zoom" && op != "detail") return;
        Action job = () => Do(op, key, tag);
        // Dispatch order: EditController.UiPost if set, else the SynchronizationContext captured
        // in OpenCore, else run inline on this request thread.
        var post = EditController.UiPost;
        var s = ui;
        if (post != null) post(job);
        else if (s != null) s.Post(_ => job(), null);
        else job();
    }

    static void Do(string op, string key, string tag)
    {
        try
        {
            var c = ctl;
            var ed = c?.Ed;
            // The last editor opened through OpenCore is used only when no controller is tracked
            // at all.
            if (ed == null && c == null && lastEd != null)
                lastEd.TryGetTarget(out ed);
            if (ed == null) throw new InvalidOperationException("không có bản vẽ đang mở");
            if (op == "reload")
            {
                // Ctx.Prj is put back after Rebuild whether it returns or throws, so whatever
                // Rebuild leaves there does not persist.
                var prj = Ctx.Prj;
                try { Rebuild(ed); } finally { Ctx.Prj = prj; }
                return;
            }
            // Handles and ids in the lookup tables belong to the built document, so zooming in
            // another drawing is refused and the page is told the model is stale.
            if (!IsBuilt(ed.Doc))
            {
                staleSent = true;
                Push("{\"stale\":1}");
                Msg("Bản vẽ đang mở khác bản vẽ đã dựng — bấm Cập nhật");
                return;
            }
            if (c == null || c.View == null)
            {
                Msg("Không phóng được: bản vẽ không gắn khung vẽ");
                return;
            }
            if (ed.InPaper)
            {
                Msg("Đang ở Layout — chuyển về thẻ Mô hình rồi bấm lại");
                return;
            }
            if (op == "zoom")
                ZoomBlock(c, ed, key, tag);
            else
                ZoomDetail(c, ed, tag);
        }
        catch (Exception ex)
        {
            // Errors reach the page as a msg event. A failed reload still bumps ver and pushes a
            // reload event, so the page reloads the model JSON it already had.
            Msg("Lỗi: " + ex.Message);
            if (op == "reload")
                lock (gate) { ver++; Push("{\"reload\":" + ver + "}"); }
        }
    }

    /// <summary>Phóng tới khối trong bản vẽ (hai chiều) và chọn khối đó;
    /// không còn khối trong Model thì phóng tới chi tiết.</summary>
    static void ZoomBlock(EditController c, CadEditor ed, string key, string tag)
    {
        // Only the text before the first colon of the key is used as the handle. For example,
        // "2F1:x" gives handle 0x2F1, while "0" or unparsable text gives no insert.
        string h = (key ?? "").Split(':')[0];
        Insert ins = null;
        if (ulong.TryParse(h, NumberStyles.HexNumber, IC, out ulong handle) && handle != 0)
            ed.Doc.TryGetCadObject(handle, out ins);
        // A missing handle, a non-Insert object, or an insert not owned directly by model space
        // falls back to zooming on the item's detail.
        if (ins == null || !ReferenceEquals(ins.Owner, ed.Doc.ModelSpace))
        {
            ZoomDetail(c, ed, tag);
            return;
        }
        // When BoxOf returns null, a zero-size box at the insertion point is used, and ZoomTo
        // widens it to the 500 minimum.
        double[] box = ed.ModelCs.BoxOf(ins)
            ?? new[] { ins.InsertPoint.X, ins.InsertPoint.Y, ins.InsertPoint.X, ins.InsertPoint.Y };
        // Margin 3 triples the box, so a block 1000 wide is shown in a view 3000 wide.
        ZoomTo(c, box, 3);
        lastSel = key;
        // The selection is changed only while the controller reports idle; the zoom happens either
        // way.
        if (c.IsIdle)
            c.ScriptSetSelection(new Entity[] { ins });
        Msg("Đã phóng tới " + tag + " trên bản vẽ");
    }

    /// <summary>Phóng tới chi tiết của cấu kiện trong bản vẽ (hai chiều).</summary>
    static void ZoomDetail(EditController c, CadEditor ed, string tag)
    {
        // The tag is mapped to an item id through idByTag, then every entity carrying that id in
        // VNM_CT XData contributes its box.
        if (string.IsNullOrEmpty(tag) || !idByTag.TryGetValue(tag, out var id))
        {
            Msg("Không tìm thấy cấu kiện " + tag);
            return;
        }
        // The bounds start inverted so that, if no entity contributes a box, x0 > x1 remains true
        // for the check below.
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var e in ed.Doc.Entities)
        {
            if (DetailId(e) != id) continue;
            var b = ed.ModelCs.BoxOf(e);
            if (b == null) continue;
            x0 = Math.Min(x0, b[0]);
            y0 = Math.Min(y0, b[1]);
            x1 = Math.Max(x1, b[2]);
            y1 = Math.Max(y1, b[3]);
        }
        if (x0 > x1) { Msg("Cấu kiện " + tag + " chưa vẽ chi tiết trên bản vẽ"); return; }
        ZoomTo(c, new[] { x0, y0, x1, y1 }, 1.08);
        Msg("Đã phóng tới chi tiết " + tag);
    }

    /// <summary>Phóng tới vùng bounds = [xmin,ymin,xmax,ymax], có lề mỗi bên.</summary>
    static void ZoomTo(EditController c, double[] b, double margin)
    {
        // Each side is at least 500. For example, box [0,0,200,1000] with margin 1.08 gives w=500
        // and h=1080, centred at (100,500), so the zoom is (-150,-40,350,1040).
        double w = Math.Max(500, (b[2] - b[0]) * margin), h = Math.Max(500, (b[3] - b[1]) * margin);
        double cx = (b[0] + b[2]) / 2, cy = (b[1] + b[3]) / 2;
        c.ScriptZoom(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2);
    }
}
