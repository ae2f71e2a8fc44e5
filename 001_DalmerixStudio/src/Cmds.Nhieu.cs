/*
 * These are script commands and geometry helpers. SavePlacement stores a page position in a named
 * root dictionary as one undoable step. KtStyleCmd runs a prompt loop that applies, captures or
 * deletes material styles for the model's wall and opening groups. RegMisc and RegMledit register
 * commands by name. The MLINE helpers treat each element of a multiline segment as a straight line
 * whose visible pieces are distance ranges along it; these ranges are cut, welded and measured
 * against the outer elements of another segment. Each command is an iterator: it yields a prompt,
 * then reads the reply from c.R when it resumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using Block = ACadSharp.Blocks.Block;
using Layer = ACadSharp.Tables.Layer;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    static void SavePlacement(CadEditor ed, string pkey, double x, double y, double sc, double rot)
    {
        var doc = ed.Doc;
        // The container dictionary is created on first use, outside the undoable action, so the
        // undo step only touches its entry.
        if (!doc.RootDictionary.TryGetEntry("LORLEFEN_DANHDAU_PDF", out CadDictionary d))
        {
            d = new CadDictionary("LORLEFEN_DANHDAU_PDF");
            doc.RootDictionary.Add(d);
        }
        // The record is stored under the name from PlaceKey, while the raw pkey goes into code 1,
        // position into 40/41, scale into 42 and rotation into 50.
        string nm = PlaceKey(pkey);
        // The existing record is captured before anything changes, so undo can put it back; when
        // none existed, old stays null and undo only removes the new one.
        d.TryGetEntry(nm, out XRecord old);
        var rec = new XRecord(nm);
        rec.CreateEntry(1, pkey);
        rec.CreateEntry(40, x); rec.CreateEntry(41, y); rec.CreateEntry(42, sc); rec.CreateEntry(50, rot);
        // Both actions first drop whatever entry holds the name, so each can run against the
        // dictionary's current contents without a duplicate name.
        ed.RunFn("Vị trí trang PDF đánh dấu",
            () => { if (d.TryGetEntry(nm, out XRecord _)) d.Remove(nm); d.Add(rec); },
            () => { if (d.TryGetEntry(nm, out XRecord _)) d.Remove(nm); if (old != null) d.Add(old); });
    }

    // PHONGCACH <tên | M | L> — gán vật liệu của một phong cách lên nhóm cấu kiện của mô hình
    // hiện có (tường ngoài / tường trong / cửa đi / cửa sổ), giống MATSET nhưng cho cả combo;
    // L lưu vật liệu đang dùng nhiều nhất của từng nhóm thành phong cách dùng được trên mọi bản vẽ.
    static IEnumerable<Ask> KtStyleCmd(ScriptCtx c)
    {
        // front starts as '\0', becomes 'A' for automatic or a side from FrontFromPoint, and
        // persists across passes so every later Detect uses the chosen facade.
        char front = '\0';
        while (true)
        {
            // Styles and groups are re-read on each pass, so a style saved with L or removed with
            // X shows up in the next prompt.
            var all = KtMatStyle.All();
            var g = KtMatStyle.Detect(c.Doc, front);
            // The command stops only when the exterior, Tum and interior groups are all empty.
            if (g.Ext.Count + g.Tum.Count + g.Int.Count == 0)
            {
                c.Note("PHONGCACH: bản vẽ chưa có tường Dalmerix (TU) — phong cách gán theo nhóm cấu kiện của mô hình.");
                yield break;
            }
            string list = string.Join(" / ", all.Select((s, i) =>
                (i + 1) + " " + s.Name + (s.User ? " (của tôi)" : "")));
            yield return c.Text("phong cách vật liệu: " + list
                + " — gõ số thứ tự, hoặc [M mặt tiền = " + g.FrontName
                + " / L lưu vật liệu đang dùng thành phong cách / X xóa phong cách của tôi / ? xem nhóm] (Enter = thôi)", null, true);
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) { yield break; }
            string raw = c.R.Text.Trim();
            // Option letters are compared in upper case, while raw keeps the typed form for
            // numbers and style names.
            string t = raw.ToUpperInvariant();
            if (t == "?")
            {
                c.Report("Phong cách vật liệu", "Nhóm cấu kiện: " + g.Describe() + "\n\n"
                    + string.Join("\n", all.Select((s, i) => (i + 1) + ". " + s.Name + (s.User ? " (của tôi)" : "") + ": " + s.Describe())));
                continue;
            }
            if (t == "M")
            {
                yield return c.Point("bấm một điểm NGOÀI nhà về phía mặt tiền hoặc [A tự động — phía nhiều kính nhất]", default, "A");
                if (!c.R.None)
                {
                    var proj = KcCad.Open(c.Ed);
                    // A removes the stored pcMatTien setting so the facade is detected again; a
                    // picked point stores the side it yields, and both cases are saved through
                    // KcCad.Save.
                    if (c.R.Is("A"))
                    {
                        front = 'A';
                        proj.S.Remove("pcMatTien");
                    }
                    else
                    {
                        front = KtMatStyle.FrontFromPoint(c.Doc, c.R.X, c.R.Y);
                        proj.S["pcMatTien"] = front.ToString();
                    }
                    KcCad.Save(c.Ed, proj);
                    c.Note("Mặt tiền: " + KtMatStyle.Detect(c.Doc, front).FrontName + (front == 'A' ? " (tự nhận)" : "") + ".");
                }
                continue;
            }
            if (t == "L")
            {
                yield return c.Text("tên phong cách mới (lưu vật liệu đang dùng nhiều nhất của từng nhóm — dùng được mọi bản vẽ trên máy)", null, true);
                if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text))
                {
                    var cap = KtMatStyle.Capture(c.Doc, g, c.R.Text.Trim());
                    string cs = KtMatStyle.SaveUser(cap);
                    // SaveUser returns text only when saving did not succeed, and that text
                    // replaces the success note.
                    c.Note(cs ?? "Đã lưu phong cách \"" + cap.Name + "\": " + cap.Describe());
                }
                continue;
            }
            if (t == "X")
            {
                var us = KtMatStyle.UserStyles();
                if (us.Count == 0) { c.Note("Chưa có phong cách của tôi (L để lưu)."); continue; }
                yield return c.Text("tên phong cách của tôi cần xóa (" + string.Join(", ", us.Select(s => s.Name)) + ")", null, true);
                if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text))
                    c.Note(KtMatStyle.RemoveUser(c.R.Text) ?? "Đã xóa phong cách \"" + c.R.Text.Trim() + "\".");
                continue;
            }
            KtMatStyle.Style pick = null;
            // A number is a 1-based index: "2" picks all[1], while 0 or a value above all.Count
            // leaves pick null and falls through to the not-found note.
            if (int.TryParse(raw, out int idx))
                pick = (idx >= 1 && idx <= all.Count) ? all[idx - 1] : null;
            else
            {
                string n = KtDoors.Norm(raw);
                // ưu tiên khớp tên bắt đầu bằng chuỗi gõ vào; không thì chứa chuỗi đó
                pick = all.FirstOrDefault(s => KtDoors.Norm(s.Name).StartsWith(n))
                    ?? all.FirstOrDefault(s => KtDoors.Norm(s.Name).Contains(n));
            }
            // A successful apply ends the command; an unmatched reply loops back to the prompt.
            if (pick != null) { c.Note(KtMatStyle.Apply(c.Ed, pick, g) + ". U = hoàn tác; RENDER / PHOICANH để xem ảnh."); yield break; }
            c.Note("Không có phong cách \"" + raw + "\".");
        }
    }

    // ===== lệnh chuyên dụng còn thiếu (để bản đồ lệnh = đủ tính năng CAD chuyên dụng) =====
    static void RegMisc()
    {
        Reg("TDCUA", "TỰ CẬP NHẬT TƯỜNG KHI SỬA CỬA", "TDCUA", MiscDoorAuto);
        Reg("DMNT", "DANH MỤC NỘI THẤT", "DMNT", MiscFurnCat);
        Reg("RIB", "HIỆN LẠI RIBBON / MENU", "RIB MENUDT", c => MiscNote(c,
            "Lorlefen luôn có ribbon và thanh menu (thu gọn / mở ribbon: bấm đúp tên thẻ)."));
        Reg("BQ", "BẢN QUYỀN", "BQ BANQUYEN", c => MiscLicense(c, true));
        Reg("-BQ", "BẢN QUYỀN (dòng lệnh)", "-BQ", c => MiscLicense(c, false));
    }
    static IEnumerable<Ask> MiscLicense(ScriptCtx c, bool ui)
    {
        // With the UI flag and a hook present, the hook is deferred through c.Later and the text
        // flow is skipped.
        if (ui && LicenseUiHook != null) { c.Later(() => LicenseUiHook(null)); yield break; }
        var s0 = LorlefenLic.Status(true);
        c.Note("Bản quyền Lorlefen: " + s0.Text + " Mã máy: " + LorlefenLic.MachineCode()
            + ". Mua bản quyền: gửi mã máy ở trên qua Zalo / điện thoại 0900 000 000"
            + " để nhận mã kích hoạt (một mã dùng cho cả Dalmerix trên AutoCAD và Lorlefen của máy này).");
        yield return c.Text("mã mua LORLEFEN-XXXX-XXXX-XXXX (kích hoạt qua mạng) hoặc mã kích hoạt 112 ký tự (Enter = thôi)",
            "");
        // A cancelled or blank reply ends the command before any activation attempt.
        string raw = c.R.None ? "" : (c.R.Text ?? "").Trim();
        if (raw.Length == 0) yield break;
        bool ok; string msg;
        // Text accepted by the online key normalizer goes to online activation; anything else is
        // tried as an offline activation code.
        if (LorlefenOnline.NormKey(raw) != null) ok = LorlefenOnline.Activate(raw, out msg);
        else ok = LorlefenLic.Activate(raw, out msg);
        c.Note((ok ? "Kích hoạt xong — " : "Chưa kích hoạt được: ") + msg);
    }
    static IEnumerable<Ask> MiscNote(ScriptCtx c, string msg) { c.Note(msg); yield break; }
    static IEnumerable<Ask> MiscDoorAuto(ScriptCtx c)
    {
        bool on = KtEdit.AutoRebuild;
        yield return c.Key("tự động cập nhật tường [B = bật / T = tắt]", "B T", on ? "B" : "T");
        // The command quits only when there is neither a reply nor a key; any answer other than T
        // turns rebuilding on.
        if (c.R.None && c.R.Key == null) yield break;
        bool b = !c.R.Is("T");
        KtEdit.AutoRebuild = b;
        if (!b) { c.Note("Đã TẮT tự cập nhật tường khi sửa cửa — gọi CNCUA để dựng lại tường có cửa."); yield break; }
        // Only source walls whose handle some Insert references through KT_HOST are collected, and
        // RebuildHosts runs only when there is at least one.
        var hosts = c.Doc.Entities.Where(e => KtModel.IsSource(e)
            && c.Doc.Entities.OfType<Insert>().Any(d => Kx.Handle(d, "KT_HOST") == e.Handle)).Select(e => e.Handle).ToList();
        int n = hosts.Count > 0 ? KtEdit.RebuildHosts(c.Ed, hosts) : 0;
        c.Note("Đã BẬT tự cập nhật tường khi sửa cửa" + (n > 0 ? " — dựng lại " + n + " tường có cửa." : "."));
    }
    static IEnumerable<Ask> MiscFurnCat(ScriptCtx c)
    {
        TorvoLia.FurnCat.Load();
        c.Note("Danh mục nội thất: " + TorvoLia.FurnCat.PathOf + " (sửa xong: các lệnh BT* / MBTD / MCAT đọc lại khi tệp đổi).");
        // Errors from the text editor are ignored, and Forget runs afterwards either way, so the
        // catalog is reloaded on next use.
        if (Dlg.HasUi) { try { Dlg.EditText(TorvoLia.FurnCat.PathOf); } catch { } TorvoLia.FurnCat.Forget(); }
        yield break;
    }

    // MLEDIT: sửa giao MLINE — xoá / cắt ngang / nối nét trong MLINE
    static void RegMledit()
    {
        Reg("MLEDIT", "SỬA GIAO MLINE", "MLEDIT", MleditCmd);
        Reg("MLSTYLE", "KIỂU MLINE", "MLSTYLE -MLSTYLE", MlStyleCmd);
    }

    // một đoạn (segment) của MLINE như đường thẳng
    internal class MlEl { public double Ox, Oy, Dx, Dy, L, D; public int K, S; }
    /// <summary>
    /// The start is vertex position plus miter times the first parameter, and the end uses the next
    /// vertex's offset, falling back to pa. Example: v0 (0,0), v1 (10,0), miter (0,1), both offsets
    /// 0.5 give origin (0,0.5) and L = 10. Null is returned for a missing element or a zero
    /// direction.
    /// </summary>
    internal static MlEl MlElem(MLine ml, int s, int k)
    {
        var vs = ml.Vertices; int n = vs.Count;
        // The modulo wraps the closing segment of a closed MLINE back to vertex 0.
        var v0 = vs[s]; var v1 = vs[(s + 1) % n];
        if (k >= v0.Segments.Count || v0.Segments[k].Parameters.Count == 0) return null;
        double pa = v0.Segments[k].Parameters[0];
        double pb = k < v1.Segments.Count && v1.Segments[k].Parameters.Count > 0 ? v1.Segments[k].Parameters[0] : pa;
        double ax = v0.Position.X + v0.Miter.X * pa, ay = v0.Position.Y + v0.Miter.Y * pa;
        double bx = v1.Position.X + v1.Miter.X * pb, by = v1.Position.Y + v1.Miter.Y * pb;
        double ux = v0.Direction.X, uy = v0.Direction.Y; double ul = Math.Sqrt(ux * ux + uy * uy);
        if (ul < 1e-12) return null;
        ux /= ul; uy /= ul;
        return new MlEl { K = k, S = s, D = pa, Ox = ax, Oy = ay, Dx = ux, Dy = uy,
            L = (bx - ax) * ux + (by - ay) * uy };
    }
    /// <summary>
    /// An open MLINE with n vertices has n-1 segments; a closed one has n.
    /// </summary>
    internal static int MlSegCount(MLine ml) => (ml.Flags & MLineFlags.Closed) == 0 ? ml.Vertices.Count - 1 : ml.Vertices.Count;
    /// <summary>
    /// The element count is the largest segment list on any vertex, or 0 with no vertices.
    /// </summary>
    internal static int MlElemCount(MLine ml) => ml.Vertices.Count == 0 ? 0 : ml.Vertices.Max(v => v.Segments.Count);
    internal static List<double[]> MlPieces(MLine ml, MlEl e)
    {
        // Parameters hold the offset first, then start/end pairs. Example: [0.5, 2, 4, 6, 9]
        // yields [2,4] and [6,9].
        var prm = ml.Vertices[e.S].Segments[e.K].Parameters;
        var r = new List<double[]>();
        if (prm.Count <= 2)
        {
            // With two entries or fewer, one piece runs from prm[1] (or 0) to the full length L.
            r.Add(new[] { prm.Count == 2 ? prm[1] : 0.0, e.L });
            return r;
        }
        for (int i = 1; i + 1 < prm.Count; i += 2)
            if (prm[i + 1] - prm[i] > 1e-9) r.Add(new[] { prm[i], prm[i + 1] });
        return r;
    }
    /// <summary>
    /// Pieces are written back in the layout MlPieces reads: offset first, a lone piece ending at L
    /// as one start value, no pieces as two zeros, otherwise sorted pairs.
    /// </summary>
    static void MlSetPieces(MLine ml, MlEl e, List<double[]> pcs)
    {
        var prm = ml.Vertices[e.S].Segments[e.K].Parameters;
        double first = prm.Count > 0 ? prm[0] : e.D;
        // Zero-length pieces are dropped and the rest are sorted by start before writing.
        pcs = pcs.Where(x => x[1] - x[0] > 1e-9).OrderBy(x => x[0]).ToList();
        prm.Clear(); prm.Add(first);
        if (pcs.Count == 1 && Math.Abs(pcs[0][1] - e.L) < 1e-9) { prm.Add(pcs[0][0]); }
        else if (pcs.Count == 0) { prm.Add(0); prm.Add(0); }
        else foreach (var x in pcs) { prm.Add(x[0]); prm.Add(x[1]); }
    }
    /// <summary>
    /// Removes the span lo..hi from the element's pieces, trimming any overlap. Example: [0,10] cut
    /// at 3..5 leaves [0,3] and [5,10].
    /// </summary>
    static void MlCut(MLine ml, MlEl e, double lo, double hi)
    {
        if (hi < lo) (lo, hi) = (hi, lo);
        var res = new List<double[]>();
        foreach (var p in MlPieces(ml, e))
        {
            if (p[1] <= lo || p[0] >= hi) { res.Add(p); continue; }
            if (p[0] < lo) res.Add(new[] { p[0], lo });
            if (p[1] > hi) res.Add(new[] { hi, p[1] });
        }
        MlSetPieces(ml, e, res);
    }
    /// <summary>
    /// Adds lo..hi and merges pieces that overlap or touch within 1e-9. Example: [0,3] and [5,10]
    /// welded at 2..6 become [0,10].
    /// </summary>
    static void MlWeld(MLine ml, MlEl e, double lo, double hi)
    {
        if (hi < lo) (lo, hi) = (hi, lo);
        var pc = MlPieces(ml, e); pc.Add(new[] { lo, hi });
        pc = pc.OrderBy(x => x[0]).ToList();
        var m = new List<double[]>();
        foreach (var p in pc)
        {
            if (m.Count > 0 && p[0] <= m[m.Count - 1][1] + 1e-9) m[m.Count - 1][1] = Math.Max(m[m.Count - 1][1], p[1]);
            else m.Add(new[] { p[0], p[1] });
        }
        MlSetPieces(ml, e, m);
    }
    static double MlHit(MlEl e, MlEl f)
    {
        // den is the 2D cross product of the two directions; near zero means the lines are
        // parallel, so NaN is returned.
        double den = e.Dx * f.Dy - e.Dy * f.Dx;
        if (Math.Abs(den) < 1e-12) return double.NaN;
        // The result is the distance along e to f's line. Example: e from (0,0) along (1,0) and f
        // from (4,-1) along (0,1) give 4.
        return ((f.Ox - e.Ox) * f.Dy - (f.Oy - e.Oy) * f.Dx) / den;
    }
    static int MlNearSeg(MLine ml, double x, double y)
    {
        int best = 0; double bd = double.MaxValue; int n = ml.Vertices.Count;
        for (int s = 0; s < MlSegCount(ml); s++)
        {
            var a = ml.Vertices[s].Position; var b = ml.Vertices[(s + 1) % n].Position;
            double dx = b.X - a.X, dy = b.Y - a.Y, den = dx * dx + dy * dy;
            // The projection is clamped to 0..1 so distances are measured to the segment, not its
            // infinite line; a degenerate segment uses its start point.
            double pr = den < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x - a.X) * dx + (y - a.Y) * dy) / den));
            double qx = a.X + dx * pr - x, qy = a.Y + dy * pr - y; double d = qx * qx + qy * qy;
            if (d < bd) { bd = d; best = s; }
        }
        return best;
    }
    static List<MlEl> MlEls(MLine ml, int s)
    {
        var r = new List<MlEl>();
        for (int k = 0; k < MlElemCount(ml); k++) { var e = MlElem(ml, s, k); if (e != null) r.Add(e); }
        return r;
    }
    // phần tử ngoài cùng mỗi phía (theo offset)
    static MlEl[] MlOuter(List<MlEl> els)
    {
        // Elements are sorted by offset, so the first and last are the two outermost; at least one
        // element is needed.
        var cnt = els.OrderBy(e => e.D).ToList();
        return new[] { cnt[0], cnt[cnt.Count - 1] };
    }
    /// <summary>
    /// Finds the span along e between its crossings with the other segment's two outer elements. It
    /// is returned as [min, max], matching the lo/hi pair that MlCut and MlWeld take, or null if
    /// either crossing is parallel.
    /// </summary>
    static double[] MlBand(MlEl e, List<MlEl> other)
    {
        var o = MlOuter(other);
        double a = MlHit(e, o[0]), b = MlHit(e, o[1]);
        if (double.IsNaN(a) || double.IsNaN(b)) return null;
        return new[] { Math.Min(a, b), Math.Max(a, b) };
    }
}
