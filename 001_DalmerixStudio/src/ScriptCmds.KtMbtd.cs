/*
 * Implements interactive drafting commands as iterators: each yields an Ask prompt, then reads the
 * reply from c.R, whose None flag marks a skipped input. KtMbtdCut builds a section line snapped
 * to one axis, and KtCalloutCmd boxes a detail area and places a callout. KtMbtdNap picks a linked
 * plan record and passes it to KtMbtdNapDo, which confirms, backs up, erases the previous drawing
 * and redraws inside a session that is cancelled in finally. KtMbtdDrawLinked either draws and
 * links a new plan or routes an existing one through KtMbtdNapDo with force set. The Reg methods
 * map command names to these handlers, and UniqueFile and DefaultOutDir choose output paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace Dalmerix.Studio
{
public static partial class ScriptCmds
{
static IEnumerable<Ask> KtMbtdCut(ScriptCtx c)
    {
        yield return c.Point("MẶT CẮT THỦ CÔNG: điểm đầu đường cắt trên mặt bằng một tầng (bấm ra ngoài nhà)");
        if (c.R.None) yield break;
        double x1 = c.R.X, y1 = c.R.Y;
        yield return c.Point("điểm cuối đường cắt (cắt qua nhà, ra ngoài phía bên kia)", new CSMath.XY(x1, y1));
        if (c.R.None) yield break;
        double x2 = c.R.X, y2 = c.R.Y;
        // The longer axis wins, and a tie goes to horizontal; e.g. (0,0)→(5000,3000) is
        // horizontal, so y2 becomes 0 and the line runs from (0,0) to (5000,0).
        bool horiz = Math.Abs(x2 - x1) >= Math.Abs(y2 - y1);
        if (horiz) y2 = y1; else x2 = x1;                               // cắt ra một trục chính
        // The length is checked after snapping, so a diagonal pick can fail here even if its raw
        // length is long; 1000 drawing units is treated as 1 m, per the message.
        if (Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) < 1000) { c.Note("Đường cắt quá ngắn (< 1 m)."); yield break; }
        yield return c.Point("bấm một điểm về PHÍA NHÌN (" + (horiz ? "trên / dưới" : "trái / phải") + " đường cắt)",
            new CSMath.XY((x1 + x2) / 2, (y1 + y2) / 2));
        // Skipping the side pick leaves pos false, so the view defaults to (0,1) for a horizontal
        // cut and (-1,0) for a vertical one.
        bool pos = !c.R.None;
        double cx = c.R.X, cy = c.R.Y;
        // The view vector points toward the picked side: a horizontal cut at y1=0 with a click at
        // y=-500 gives (0,-1), and a vertical cut clicked right of x1 gives (1,0).
        double[] vv = horiz
            ? (pos && cy < y1 ? new[] { 0.0, -1.0 } : new[] { 0.0, 1.0 })
            : (pos && cx > x1 ? new[] { 1.0, 0.0 } : new[] { -1.0, 0.0 });
        string name = KtMbtd.NextName(c.Doc);
        yield return c.Text("tên mặt cắt <" + name + ">", name);                 // gõ "B" → vẽ thẳng B-B
        string name2raw = c.R.None ? "" : (c.R.Text ?? "");
        // Spaces and dashes are trimmed, only the part before the first dash is kept, and the
        // result is upper-cased: " b-b " becomes "B". An empty answer keeps the NextName default.
        string name2 = name2raw.Trim(' ', '-');
        if (name2 != "") name = name2.Split('-')[0].Trim().ToUpperInvariant();
        yield return c.Point("điểm đặt mặt cắt " + name + "-" + name + ": gốc TRÁI tại cốt ±0.000");
        if (c.R.None) yield break;
        // Passes the cut ends, the view vector, the name and the placement point to CutMake and
        // shows the message it returns.
        c.Note(KtMbtd.CutMake(c.Ed, new[] { x1, y1 }, new[] { x2, y2 }, vv, name, new[] { c.R.X, c.R.Y }));
    }


    /// <summary>
    /// Each Reg call ties a command name and its label to the handler below.
    /// </summary>
    static void RegKtMbtd2()                   // chi tiết thủ công + nạp theo tệp .mbtd
    {
        Reg("CHIDAN", "CHỈ DẪN CHI TIẾT", "CHIDAN", KtCalloutCmd);
        Reg("MBTDNAP", "CẬP NHẬT MẶT BẰNG THEO TỆP .MBTD", "MBTDNAP", KtMbtdNap);
        Reg("MBTDVE", "VẼ MẶT BẰNG TỰ ĐỘNG", "MBTDVE", KtMbtdDrawLinked);
    }

    static IEnumerable<Ask> KtCalloutCmd(ScriptCtx c)
    {
        yield return c.Point("góc thứ nhất vùng chi tiết");
        if (c.R.None) yield break;
        double ax = c.R.X, ay = c.R.Y;
        var asked = c.Point("góc đối diện", new CSMath.XY(ax, ay));
        // The rubber-band preview draws the full rectangle from the first corner to the live
        // cursor position.
        asked.Rubber = (x, y) => new List<Seg> { Seg.Line(ax, ay, x, ay), Seg.Line(x, ay, x, y), Seg.Line(x, y, ax, y), Seg.Line(ax, y, ax, ay) };
        yield return asked;
        if (c.R.None) yield break;
        // Min/max normalise the two corners, so they may be picked in any order.
        double x0 = Math.Min(ax, c.R.X), x1 = Math.Max(ax, c.R.X), y0 = Math.Min(ay, c.R.Y), y1 = Math.Max(ay, c.R.Y);
        // A box less than 1 unit wide or tall on either side is rejected before anything is drawn.
        if (x1 - x0 < 1 || y1 - y0 < 1) { c.Note("Vùng chi tiết quá nhỏ."); yield break; }
        yield return c.Point("điểm đặt chữ chỉ dẫn (bên phải hoặc trái vùng)");
        if (c.R.None) yield break;
        double px = c.R.X;
        yield return c.Text("tên chi tiết <CHI TIẾT 01>", null, true);
        // Skipped answers become empty strings, and KtCallout.Normalize then adjusts both by
        // reference.
        string nm = c.R.None ? "" : (c.R.Text ?? "");
        yield return c.Text("xem bản vẽ (số tờ, vd KT-31) <XEM BẢN VẼ CHI TIẾT>", null, true);
        string pg = c.R.None ? "" : (c.R.Text ?? "");
        KtCallout.Normalize(ref nm, ref pg);
        // The side argument is -1 when the text point is left of the box centre, else 1; for a box
        // x 0..2000 and px=500 it is -1.
        KtCallout.Place(c.Ed, KtDims.Scale(c.Doc), 0, 0, 1, 0, x0, y0, x1, y1,
            px < (x0 + x1) / 2 ? -1 : 1, px, nm, pg, double.NaN, double.NaN, double.NaN);
        c.Note("Đã ghi chỉ dẫn " + nm + ".");
    }


    // ═══ NẠP TỆP .MBTD ═══════════════════════════════════════════════════
    // Mỗi lần vẽ lại: sao lưu bản vẽ trước rồi xóa các nét do Dalmerix vẽ ở lần trước;
    // ghi chú, DIM và chi tiết vẽ thêm được giữ lại.
    static bool MbYes(ScriptCtx c, string def)
    {
        // A picked keyword wins, then typed text; a skipped reply uses def. Only "Co", in any
        // case, counts as yes, so a skipped prompt with def "Khong" returns false.
        var k = c.R.Key ?? (c.R.None ? def : c.R.Text) ?? def;
        return string.Equals(k, "Co", StringComparison.OrdinalIgnoreCase);
    }

    static IEnumerable<Ask> KtMbtdNap(ScriptCtx c)
    {
        var ic = System.Globalization.CultureInfo.InvariantCulture;
        var ls = KtMbtdLink.List(c.Ed);
        if (ls.Count == 0)
        {
            c.Note("Bản vẽ chưa liên kết file bố trí .mbtd: vẽ từ khung kéo thả (MBTDVE / \"Vẽ vào bản vẽ\") để liên kết, "
                + "sửa ở Dalmerix 3D / app / khung kéo thả rồi gõ MBTDNAP.");
            yield break;
        }
        // mặc định: mới nhất (thường chính là mặt bằng đang làm)
        var it = ls[ls.Count - 1];
        if (ls.Count > 1)
        {
            var sb = new StringBuilder(); int n = 0;
            foreach (var x in ls)
                sb.Append("\n  " + (++n).ToString(ic) + ". " + Path.GetFileNameWithoutExtension(x.R.Path)
                    + " — bản vẽ theo lần sửa " + x.R.Rev.ToString(ic) + ", file lần " + x.FileRev.ToString(ic)
                    + " (vẽ " + x.R.Drawn + ")" + KtMbtdLink.StateText(x.State));
            c.Note("Các mặt bằng đã liên kết:" + sb);
            var s = c.Number("chọn mặt bằng cần cập nhật [1-" + ls.Count.ToString(ic) + "]", ls.Count);
            s.Int = true;
            yield return s;
            // The answer is rounded and clamped to 1..Count: with 3 records, 0 picks 1, 9 picks 3,
            // and a skip picks the last. Math.Round uses banker's rounding, so 2.5 gives 2.
            int w = c.R.None ? ls.Count : (int)Math.Round(c.R.Num);
            it = ls[Math.Max(1, Math.Min(w, ls.Count)) - 1];
        }
        // For a missing file the user may type a new path; it is stored on the record only when
        // SetPath succeeds, otherwise the old path goes on to KtMbtdNapDo.
        if (it.State == "mat")                  // không thấy file → cho trỏ sang file khác (file chuyển / bản copy)
        {
            yield return c.Text("không thấy \"" + it.R.Path + "\" — gõ đường dẫn file bố trí .mbtd của mặt bằng này <bỏ qua>", null, true);
            var np = c.R.None ? "" : (c.R.Text ?? "").Trim().Trim('"');
            if (np != "" && KtMbtdLink.SetPath(c.Ed, it.R.Key, np)) it.R.Path = np;
        }
        // Forwards every prompt of the redraw to the caller, with force false so the up-to-date
        // check still applies.
        foreach (var x in KtMbtdNapDo(c, it.R.Key, it.R.Path, false)) yield return x;
    }

    static IEnumerable<Ask> KtMbtdNapDo(ScriptCtx c, string key, string path, bool force)
    {
        var ic = System.Globalization.CultureInfo.InvariantCulture;
        var ck = KtMbtdLink.Check(c.Ed, key);
        // With no readable file the command stops before any backup or erase, so the drawing is
        // untouched.
        if (ck == null || !ck.HasFile) { c.Note("Không đọc được file " + path + " — bản vẽ giữ nguyên."); yield break; }
        if (!ck.SameId)   // file là bố trí nhà khác (Lưu thành nhà khác, hoặc chọn nhầm)
        {
            yield return c.Key("File là bố trí của NHÀ KHÁC (Id khác — \"Lưu thành nhà khác\" hoặc chọn nhầm file). Vẫn vẽ lại theo file này? [Co/Khong]", "Co Khong", "Khong");
            if (!MbYes(c, "Khong")) { c.Note("Đã thôi — bản vẽ giữ nguyên."); yield break; }
        }
        else if (!force && ck.FileRev <= ck.DrawnRev && ck.Edited == 0 && ck.Erased == 0)
        {
            // Reached only when the Id matches and force is false: the file revision is not newer
            // than the drawn one and nothing drawn was edited or erased. The default answer keeps
            // the drawing.
            yield return c.Key("Bản vẽ đã theo đúng file (lần sửa " + ck.DrawnRev.ToString(ic) + "). Vẫn vẽ lại? [Co/Khong]", "Co Khong", "Khong");
            if (!MbYes(c, "Khong")) { c.Note("Bản vẽ đã cập nhật."); yield break; }
        }
        // Edited or erased Dalmerix entities always get a confirm, even with force, because the
        // redraw replaces those edits; the default here is Co, unlike the Khong default above.
        if (ck.Edited + ck.Erased > 0)
        {
            c.Note("Nét do Dalmerix vẽ đã bị sửa trong bản vẽ: " + ck.Edited.ToString(ic) + " đối tượng" + (ck.Desc != "" ? " (" + ck.Desc + ")" : "")
                + (ck.Erased > 0 ? ", " + ck.Erased.ToString(ic) + " đối tượng đã xóa" : "")
                + ".\n  Vẽ lại theo file sẽ thay các sửa đó (bản vẽ được sao lưu trước; ghi chú, DIM, chi tiết vẽ thêm vẫn giữ).");
            yield return c.Key("Vẫn vẽ lại theo file? [Co/Khong]", "Co Khong", "Co");
            if (!MbYes(c, "Co")) { c.Note("Đã thôi — bản vẽ giữ nguyên."); yield break; }
        }
        string bk;
        // The backup is taken before anything is erased; if it throws, the command ends with
        // nothing changed.
        try { bk = KtMbtdLink.Backup(c.Doc); }
        catch (Exception e) { c.Note("Không sao lưu được bản vẽ (" + e.Message + ") — bản vẽ giữ nguyên."); yield break; }
        var ses = KtMbtdLink.Begin(c.Ed, key);
        // A session error still reports the backup path, since the backup already exists.
        if (ses.Err != null) { c.Note("Đã sao lưu bản vẽ: " + bk + "\n" + ses.Err + " — bản vẽ giữ nguyên."); yield break; }
        var rep = new List<string> { "Đã sao lưu bản vẽ: " + bk };
        // The finally block cancels the session even if Erase or End throws. Errors from building
        // data and drawing are caught and added to the report, so End still runs after them.
        try
        {
            int removed = KtMbtdLink.Erase(c.Ed, ses.R);
            rep.Add("Đã xóa " + removed.ToString(ic) + " đối tượng của lần vẽ trước. Vẽ lại theo file " + Path.GetFileNameWithoutExtension(path)
                + " (lần sửa " + ck.FileRev.ToString(ic) + (ck.By != "" ? ", " + ck.By : "") + ")…");
            string d = null;
            // DataStr is called with an empty point list here; a null or "NOLOT" result skips
            // Draw, so the old entities are erased and nothing is drawn in their place.
            try { d = TorvoLia.MbtdCmds.DataStr(new List<double>()); }
            catch (Exception e) { rep.Add("Lỗi khi dựng dữ liệu: " + e.Message); }
            if (d != null && d != "NOLOT")
                try { rep.Add(KtMbtd.Draw(c.Ed, d)); }
                catch (Exception e) { rep.Add("Lỗi khi vẽ: " + e.Message); }
            rep.Add(KtMbtdLink.End(c.Ed, ses));
        }
        finally { KtMbtdLink.Cancel(ses); }
        // All messages, starting with the backup path, are shown together as one note.
        c.Note(string.Join("\n", rep));
    }

    static IEnumerable<Ask> KtMbtdDrawLinked(ScriptCtx c)
    {
        TorvoLia.PlanState.Load();
        string data = TorvoLia.MbtdCmds.DataStr(new List<double>());
        if (data == null) { c.Note(TorvoLia.MbtdCmds.InfoStr()); yield break; }
        bool link = KtMbtdLink.LinkOnDraw;
        KtMbtdLink.Rec same = null;
        // Any failure in Same is swallowed and treated as no existing plan, so drawing goes on as
        // new.
        if (link) try { same = KtMbtdLink.Same(c.Doc); } catch { }
        if (same != null)               // nhà đã có mặt bằng trong bản vẽ → cập nhật bản đó thay vì vẽ thêm
        {
            yield return c.Key("Bản vẽ đã có mặt bằng của nhà này (vẽ " + same.Drawn + "). Cập nhật bản đó theo bố trí mới hay vẽ thêm bản mới? [Capnhat/Vemoi]", "Capnhat Vemoi", "Capnhat");
            // Any answer other than "Vemoi", including a skip, updates the existing plan.
            var kk = c.R.Key ?? ((c.R.None ? "Capnhat" : c.R.Text) ?? "Capnhat");
            if (!string.Equals(kk, "Vemoi", StringComparison.OrdinalIgnoreCase))
            {
                // Updating needs SaveFile to return exactly "OK"; any other string is shown as the
                // reason to stop. The redraw then runs with force true, so the up-to-date prompt
                // is skipped.
                var sr = KtMbtdLink.SaveFile(c.Doc, same.Key);                 // bản vẽ lưu file chưa?
                if (sr != "OK") { c.Note(sr); yield break; }
                foreach (var x in KtMbtdNapDo(c, same.Key, same.Path, true)) yield return x;
                yield break;
            }
        }
        if (data == "NOLOT")
        {
            // "NOLOT" means no lot frame was set, so a base point is asked for and DataStr is
            // retried with its coordinates; a second null or "NOLOT" ends the command.
            yield return c.Point("chưa chọn khung lô (MBTDLO): bấm điểm đặt GÓC TRÁI MẶT TIỀN của tầng 1 (mặt tiền nằm ngang, nhà phát triển lên trên)");
            if (c.R.None) yield break;
            data = TorvoLia.MbtdCmds.DataStr(new List<double> { c.R.X, c.R.Y });
            if (data == null || data == "NOLOT") { c.Note(TorvoLia.MbtdCmds.InfoStr()); yield break; }
        }
        // The id is seeded before drawing, but it is attached by New only after Draw has finished.
        ulong nid = KtMbtdLink.Seed(c.Doc);                         // id riêng cho lần vẽ này
        string info = TorvoLia.MbtdCmds.InfoStr();
        string msg = KtMbtd.Draw(c.Ed, data);                       // vẽ trước, ghi xong mới gắn id vào bản vẽ
        string lmsg = "";
        // Link errors are turned into a message line, so a drawn plan is still reported even if
        // linking fails.
        if (link)
            try { lmsg = KtMbtdLink.New(c.Ed, nid, null); }
            catch (Exception e) { lmsg = "Liên kết .mbtd: lỗi " + e.Message; }
        c.Note(info + "\n" + msg + (string.IsNullOrEmpty(lmsg) ? "" : "\n" + lmsg));
        // Zoom-to-extents is queued through Later, not run at once.
        c.Later(() => c.ZoomExtents());
    }

static void RegKtPaper()
    {
        Reg("KTRA", "KIỂM TRA BẢN VẼ KT", "KTRA KIEMTRA", KtAudit);
        Reg("XPDF", "XUẤT PDF CÁC LAYOUT", "XPDF", KtPdfLayouts);
        Reg("KTEN", "LAYOUT KHUNG TÊN KT", "KTEN", KtLayout);
    }

    static string UniqueFile(string dir, string stem, string ext)
    {
        string p = Path.Combine(dir, stem + ext);
        // Suffixes count up until a free name is found: if plan.pdf and plan_1.pdf exist, the
        // result is plan_2.pdf.
        for (int k = 1; File.Exists(p); k++) p = Path.Combine(dir, stem + "_" + k + ext);
        return p;
    }

    /// <summary>
    /// Prefers DALMERIX_OUTDIR when it names an existing folder, then Documents, then the temp folder.
    /// </summary>
    static string DefaultOutDir()
    {
        string e = Environment.GetEnvironmentVariable("DALMERIX_OUTDIR");
        if (!string.IsNullOrEmpty(e) && Directory.Exists(e)) return e;
        string d = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrEmpty(d)) return d;
        return Path.GetTempPath();
    }
}
}
