using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Các câu lệnh bổ sung trong ScriptCmds: chèn block, chèn OLE / gắn nền PDF.</summary>
public static partial class ScriptCmds
{
    // ---------------------------------------------------------------- CHÈN
    /// <summary>Các block người dùng chèn được: bỏ không gian vẽ, block ẩn danh và XREF; theo tên.</summary>
    static List<BlockRecord> UserBlocks(CadDocument doc) =>
        doc.BlockRecords.Where(b => !b.Name.StartsWith("*") && !b.IsAnonymous && !XrefCache.IsXref(b)).OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase).ToList();

    static IEnumerable<Ask> InsertCore(ScriptCtx c, bool dialog)
    {
        BlockRecord br = null;
        string fileMsg = null;
        bool onScreen = true; double dScale = 1, dRot = 0;   // hộp thoại INSERT (Lorlefen)
        // Offer the last inserted block as the default only while it still exists in this drawing,
        // because a deleted or renamed block would be rejected as the answer.
        string def = lastBlock != null && c.Doc.BlockRecords.Contains(lastBlock) ? lastBlock : null;
        if (Dlg.HasUi && dialog)        // hộp thoại INSERT của Lorlefen: tên block hoặc tệp + Trên màn hình
        {
            var dlg = new InsertDialog(c.Doc, UserBlocks(c.Doc), def);
            if (Dlg.ShowModal(dlg) != true) yield break;
            onScreen = dlg.OnScreen; dScale = dlg.Scale; dRot = dlg.RotationDeg;
            if (dlg.FilePath != null)
            {
                br = BlockFromFile(c, dlg.FilePath, out fileMsg);
                if (br == null) { c.Note("Không chèn được tệp: " + fileMsg); yield break; }
            }
            else if (dlg.BlockName != null) c.Doc.BlockRecords.TryGetValue(dlg.BlockName, out br);
        }
        while (br == null)
        {
            yield return c.Text(Lang.En && AcadPgp.On ? "Enter block name or [?]" : "tên block (? = danh sách; đường dẫn .dwg = chèn tệp làm block)", def, true);
            if (c.R.None) yield break;
            string s = c.R.Text.Trim().Trim('"');
            if ((s.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
                 || s.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)) && File.Exists(s))
            {
                br = BlockFromFile(c, s, out fileMsg);
                if (br == null) { c.Note("Không chèn được tệp: " + fileMsg); yield break; }
                break;
            }
            if (s == "?")
            {
                var bs = UserBlocks(c.Doc);
                var lst = new System.Text.StringBuilder();
                foreach (var x in bs) lst.AppendLine(x.Name + "   (" + x.Entities.Count() + " đối tượng)");
                c.Report("Block trong bản vẽ — " + bs.Count, lst.ToString());
            }
            else if (!c.Doc.BlockRecords.TryGetValue(s, out br) || s.StartsWith("*"))
            { c.Note("Không có block \"" + s + "\" — gõ ? để xem danh sách"); br = null; }
        }
        foreach (var a in InsertFlow(c, br, onScreen, dScale, dRot, null, fileMsg)) yield return a;
    }

    // Đoạn chèn (điểm, tỉ lệ, xoay, thuộc tính, thêm vào bản vẽ) của block [br].
    internal static IEnumerable<Ask> InsertFlow(ScriptCtx c, BlockRecord br, bool onScreen,
                                                 double dScale, double dRot, XY? at, string fileMsg)
    {
        // Bản vẽ xem trước khi chèn: đối tượng của block chiếu qua V · tỉ lệ · xoay tới điểm đưa vào
        var ghost = CadScene.FromBlock(c.Doc, br, br.Name).Scene.Items.Take(40000).ToList();
        var bp = br.BlockEntity.BasePoint;
        bool ac = Lang.En && AcadPgp.On;
        double? preScale = null, preRot = null;
        XY ip;
        if (at != null) ip = at.Value;
        else
        {
            while (true)
            {
                var ap = c.Point(ac ? "Specify insertion point or [Basepoint/Scale/X/Y/Z/Rotate]:" : "điểm chèn",
                                 keys: ac ? "BASEPOINT SCALE X Y Z ROTATE" : null);
                ap.Ghost = ghost;
                // The preview only translates, so the block's base point follows the cursor; scale
                // and rotation are not applied yet.
                ap.GhostXf = (cx, cy) => Xf2.Move(cx - bp.X, cy - bp.Y);
                yield return ap;
                if (c.R.None) yield break;
                if (c.R.Is("SCALE"))      // Scale — AutoCAD hỏi một tỉ lệ dùng chung XYZ
                {
                    var sAsk = c.Number("Specify scale factor for XYZ axes", null, null, true);
                    sAsk.Default = "1";
                    yield return sAsk;
                    // A missing or near-zero scale is ignored and the later prompt or dialog value
                    // stays in force; a negative scale is made positive, so mirroring is never
                    // possible here.
                    if (!c.R.None && Math.Abs(c.R.Num) > 1e-12) preScale = Math.Abs(c.R.Num);
                }
                else if (c.R.Is("ROTATE"))  // Rotate — thay cho câu hỏi góc xoay ở dưới
                {
                    yield return c.Number("Specify rotation angle", 0);
                    if (!c.R.None) preRot = c.R.Num;
                }
                else if (c.R.Key != null) c.Note("This option is not available yet in Lorlefen.");
                else break;
            }
            // c.R still holds the last answer, which is the point that ended the loop.
            ip = c.R.P;
        }
        double sc = preScale ?? dScale, rotDeg = preRot ?? dRot;
        if (onScreen)
        {
            if (preScale == null)
            {
                var sAsk = c.Number(ac ? "Enter X scale factor, specify opposite corner, or [Corner/XYZ]"
                                       : "tỉ lệ", keys: ac ? "CORNER XYZ" : null);
                sAsk.Default = "1";
                yield return sAsk;
                if (c.R.None) yield break;
                if (c.R.Key != null) { c.Note("This option is not available yet in Lorlefen."); sc = 1; }
                else
                {
                    sc = Math.Abs(c.R.Num);
                    if (sc < 1e-12) { c.Note("Tỉ lệ phải > 0"); yield break; }
                }
                // The Y answer is asked only to keep the AutoCAD prompt sequence and is discarded;
                // X, Y and Z always get the same scale sc.
                if (ac)        // AutoCAD hỏi tỉ lệ Y — Enter (<use X scale factor>) nhận mặc định
                    yield return c.Number("Enter Y scale factor <use X scale factor>:");
            }
            if (preRot == null)
            {
                var r = c.Number(ac ? "Specify rotation angle" : "góc xoay (độ)", 0, ip, angle: true);
                r.Ghost = ghost;
                r.GhostXf = (x, y) =>
                {
                    double ang = Math.Atan2(y - ip.Y, x - ip.X);
                    return new Xf2 { Cos = Math.Cos(ang), Sin = Math.Sin(ang), Ang = ang, K = sc,
                        Bx = bp.X, By = bp.Y, Dx = ip.X - bp.X, Dy = ip.Y - bp.Y };
                };
                yield return r;
                if (c.R.None) yield break;
                rotDeg = c.R.Num;
            }
        }
        // thuộc tính gắn kèm (ATTDEF của block)
        var avals = new Dictionary<string, string>();
        foreach (var a in AskAttributes(c, br, avals)) yield return a;
        // AskAttributes marks a cancel with the key "\0"; no real attribute tag can clash with it.
        if (avals.ContainsKey("\0")) yield break;   // huỷ

        // The angle is entered relative to the current UCS, so the UCS angle is added to get the
        // world angle. For example, 30° in a UCS turned by 90° is stored as 120°.
        double rad = rotDeg * Math.PI / 180 + c.C.Ucs.Ang;     // góc trong mặt phẳng XY của bản vẽ
        var ent = CadEditor.InsertOf(br);
        ent.InsertPoint = new XYZ(ip.X, ip.Y, 0);
        ent.XScale = ent.YScale = ent.ZScale = sc;
        ent.Rotation = rad;
        // Attributes must be placed from the block's ATTDEFs before they can be matched by tag and
        // filled.
        CadEditor.PlaceAttributes(ent);
        foreach (var att in ent.Attributes)              // điền giá trị đã hỏi / nhập trong hộp thoại
            if (avals.TryGetValue(att.Tag, out var v)) att.Value = v;
        var lay = c.Ed.CurrentLayer;
        if (lay != null) ent.Layer = lay;
        c.Ed.AddEntities([ent], "Chèn block " + br.Name);
        // lastBlock is remembered only after a successful insert, so a cancelled insert keeps the
        // earlier default.
        lastBlock = br.Name;
        c.Note("Đã chèn block \"" + br.Name + "\" tỉ lệ " + F(sc) + ", góc " + F(rotDeg) + "°"
               + (fileMsg != null ? " (từ tệp: " + fileMsg + ")" : ""));
    }

    /// <summary>Chèn một tệp bản vẽ (.dwg / .dxf) làm một block của bản vẽ đang mở: đọc model của tệp,
    /// dán các đối tượng của nó rồi gom thành BlockRecord tên [blockName] (mặc định = tên tệp), điểm cơ sở
    /// là BASE của tệp. Đã có block cùng tên thì dùng định nghĩa có sẵn. Trả null nếu lỗi; [msg] = diễn giải.</summary>
    internal static BlockRecord BlockFromFile(ScriptCtx c, string path, out string msg, string blockName = null)
    {
        msg = null;
        // Characters in BadName become '_' and the result is trimmed. A name that ends up empty,
        // or that would read as an anonymous * block, falls back to a fixed name.
        string name = new string((blockName ?? Path.GetFileNameWithoutExtension(path))
                                 .Select(ch => Array.IndexOf(BadName, ch) < 0 ? ch : '_').ToArray()).Trim();
        if (name.Length == 0 || name.StartsWith("*")) name = "BLOCK_" + "TEP";
        // An existing block with the same name wins and the file is not read at all, so a changed
        // file on disk is not reloaded under an old name.
        if (c.Doc.BlockRecords.TryGetValue(name, out var existing))
        {
            msg = "đã có block \"" + name + "\" — dùng định nghĩa có sẵn";
            return existing;
        }
        CadDocument src;
        try { src = DalmerixCad.Open(path); }
        catch (Exception ex) { msg = ex.Message; return null; }
        var all = src.Entities.ToList();
        if (all.Count == 0) { msg = "Model của tệp trống"; return null; }
        var bp = src.Header.ModelSpaceInsertionBase;
        var clip = ClipOf(src, all, out int skipped);
        // The copies are shifted by minus the file's BASE point, so that point lands on the origin
        // and the block's base point can be zero. For example, with BASE (100, 50), an entity at
        // (110, 60) is stored at (10, 10).
        var moved = PasteData(c, clip, -bp.X, -bp.Y, out _);     // dán bản sao, dời về điểm cơ sở
        if (moved.Count == 0) { msg = "không chép được đối tượng nào"; return null; }
        var br = new BlockRecord(name) { BlockEntity = { BasePoint = XYZ.Zero } };
        // The pasted entities are detached from model space before joining the block, because an
        // entity belongs to one owner only.
        foreach (var e in moved) br.Entities.Add(CadEditor.Detach(e));
        var doc = c.Doc;
        // Undo of this step does nothing, so the block definition stays after an undo; the
        // Contains check keeps a redo from adding it twice.
        c.Ed.RunFn("Tạo block " + name,
            () => { if (!doc.BlockRecords.Contains(name)) doc.BlockRecords.Add(br); },
            () => { });
        // The pasted copies were only a staging step and are removed from model space; the block
        // keeps the detached entities.
        c.Ed.Delete(moved);                       // xoá bản dán khỏi model
        msg = Path.GetFileName(path) + ", " + moved.Count + " đối tượng" + (skipped > 0 ? ", bỏ " + skipped + " không chép được" : "");
        return br;
    }

    // ------------------------------------------------------- CHÈN ĐỐI TƯỢNG OLE (INSERTOBJ)
    //  Ảnh (PNG/JPG/…) thành đối tượng OLE, nội dung ảnh lưu trong bản vẽ. Nguồn ảnh: ảnh dán từ
    //  bộ nhớ tạm (PendingOleImage); nếu không thì chọn / hỏi đường dẫn tệp.
    static void RegOle() =>
        Reg("INSERTOBJ", "CHÈN ĐỐI TƯỢNG OLE", "INSERTOBJ IO",
            c => InsertObjCmd(c));

    static IEnumerable<Ask> InsertObjCmd(ScriptCtx c)
    {
        bool fromClip = false;
        string path;
        if (PendingOleImage != null)
        {
            path = PendingOleImage;
            // The pending clipboard image is consumed at once, so a cancelled or failed insert
            // does not reuse it next time.
            PendingOleImage = null;
            fromClip = true;
        }
        else if (Dlg.HasUi)
        {
            var fp = new FilePick
            {
                Filter = Lang.T("Ảnh (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp"),
                Title = Lang.T("Chèn đối tượng OLE (INSERTOBJ) — chọn ảnh")
            };
            if (Dlg.PickOpen(fp) != true) yield break;
            path = fp.FileName;
        }
        else
        {
            yield return c.Text("tệp ảnh (PNG / JPG / BMP)", "", true);
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            path = c.R.Text.Trim().Trim('"');
        }
        if (!File.Exists(path) || !OleInsert.ImageSize(path, out int pw, out int ph))
        { c.Note("Không đọc được ảnh " + path + " (Lorlefen chèn OLE từ PNG / JPG / BMP / GIF / WEBP)"); yield break; }
        yield return c.Point("góc trên trái của đối tượng OLE");
        if (c.R.None) yield break;
        var at = c.R.P;
        double asp = KtDims.Scale(c.Doc);                       // tỉ lệ bản vẽ
        if (!(asp > 0)) asp = 1;
        // The default width treats the pixels as 96 dpi and converts them to millimetres times the
        // drawing scale. For example, 960 px gives 254 at scale 1.
        double def = pw * 25.4 / 96 * asp;
        yield return c.Number("bề rộng (hoặc bấm điểm)", def, at, true);
        if (c.R.None) yield break;
        double w = c.R.Num;
        // A zero or negative width falls back to the default rather than failing.
        if (!(w > 0)) w = def;
        var ole = OleInsert.FromImage(path, new XYZ(at.X, at.Y, 0), w, out string msg);
        // The clipboard temp file is deleted whether or not the OLE object was built, because
        // FromImage has already read it.
        if (fromClip) { try { File.Delete(path); } catch { } }
        if (ole == null) { c.Note("Không tạo được đối tượng OLE: " + msg); yield break; }
        var lay = c.Ed.CurrentLayer;
        if (lay != null) ole.Layer = lay;
        c.Ed.AddEntities([ole], (fromClip ? "Dán ảnh" : "Chèn đối tượng OLE " + Path.GetFileName(path)));
        c.Note((fromClip ? "Đã dán ảnh từ bộ nhớ tạm thành đối tượng OLE nằm trong bản vẽ"
                         : "Đã chèn đối tượng OLE (ảnh tĩnh) " + Path.GetFileName(path))
               + " — " + pw + " × " + ph + " điểm ảnh, rộng " + F(w) + ", " + (ole.BinaryData.Length / 1024) + " KB trong bản vẽ");
    }

    // ---------------------------------------------- NỀN PDF (PDFATTACH / PDFCLIP / PDFADJUST / PDFIMPORT / ULAYERS)
    //  Gắn / cắt / chỉnh nền PDF (PdfUnderlay), nhập PDF thành đối tượng, bật / tắt lớp của nền PDF.
    static void RegPdf()
    {
        Reg("PDFATTACH", "GẮN NỀN PDF", "PDFATTACH PDFA ATTACHPDF NENPDF",
            c => PdfAttachCmd(c));
        Reg("PDFCLIP", "CẮT NỀN PDF", "PDFCLIP",
            c => PdfClipCmd(c));
        Reg("PDFADJUST", "CHỈNH NỀN PDF", "PDFADJUST", c => PdfAdjustCmd(c));
        Reg("PDFIMPORT", "NHẬP PDF THÀNH ĐỐI TƯỢNG", "PDFIMPORT -PDFIMPORT PDFI", c => PdfImportCmd(c));
        Reg("ULAYERS", "LỚP NỀN PDF", "ULAYERS -ULAYERS PDFLAYERS LOPPDF",
            c => ULayersCmd(c));
    }

    // ULAYERS — BẬT / TẮT từng lớp (OCG) của nền PDF. Hộp thoại (ULayersHook) hoặc dòng lệnh;
    // lưu qua PdfLayers.SetOff.
    static IEnumerable<Ask> ULayersCmd(ScriptCtx c)
    {
        // A PDF underlay that is already selected is used without asking.
        var pick = c.Ed.Selection.OfType<PdfUnderlay>().FirstOrDefault();
        if (pick == null)
        {
            yield return c.Pick("chọn nền PDF", e => e is PdfUnderlay ? null : "Không phải nền PDF");
            if (c.R.None || c.R.Ent is not PdfUnderlay pu) yield break;
            pick = pu;
        }
        var def = pick.Definition;
        string full = def != null ? XrefCache.ResolveFile(c.Doc, def.File) : null;
        if (full == null) { c.Note("Không tìm thấy tệp PDF của nền" + (def != null ? " (" + def.File + ")" : "")); yield break; }
        int pgIdx = 0;
        // The stored page is 1-based, while PdfVector.Read takes a 0-based index. A missing,
        // non-numeric or non-positive page means the first page.
        if (int.TryParse((def.Page ?? "").Trim(), out int pn) && pn > 0) pgIdx = pn - 1;
        PdfVecPage page = null;
        try { page = PdfVector.Read(full, pgIdx); } catch { }
        if (page == null || page.Error != null) { c.Note("Không đọc được trang PDF" + (page != null ? ": " + page.Error : "")); yield break; }
        var layers = page.Layers.ToList();
        if (layers.Count == 0) { c.Note("Trang PDF không có lớp (OCG) — không có gì để bật / tắt"); yield break; }
        var off = PdfLayers.Off(pick);
        // ULayersAskLine is a sentinel compared by reference: it means there is no dialog and the
        // command line is used. A null from the hook means the user cancelled.
        HashSet<string> nw = ULayersHook != null ? ULayersHook(Path.GetFileName(full), layers, off) : ULayersAskLine;
        if (nw == null) yield break;                              // huỷ hộp thoại
        if (ReferenceEquals(nw, ULayersAskLine))
        {
            // Edits go to a copy, so off still holds the saved state for the no-change check and
            // nothing is written until the loop ends.
            nw = new HashSet<string>(off, StringComparer.Ordinal);
            while (true)
            {
                int vis = layers.Count(l => !nw.Contains(l));
                yield return c.Key("lớp nền PDF (" + vis + " / " + layers.Count + " bật) [T tắt / B bật / TA tắt hết / BA bật hết / D danh sách / X xong]",
                    "T B TA BA D X", "X");
                if (c.R.None || c.R.Is("X")) break;
                if (c.R.Is("D"))
                { c.Report("Lớp nền PDF " + Path.GetFileName(full), string.Join("\n",
                    layers.Select((l, i) => (i + 1) + ". " + (nw.Contains(l) ? "[tắt] " : "[bật] ") + l))); continue; }
                if (c.R.Is("TA")) { foreach (var l in layers) nw.Add(l); continue; }
                if (c.R.Is("BA")) { nw.Clear(); continue; }
                bool on = c.R.Is("B");
                yield return c.Text("tên lớp hoặc số thứ tự, cách nhau dấu ; (* ? được)", null, true);
                if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) continue;
                int hit = 0;
                foreach (var tk in c.R.Text.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0))
                {
                    List<string> matched;
                    // A token that is a valid 1-based position is taken as a list number before it
                    // is tried as a name, so a layer named "2" is reached by name only when 2 is
                    // out of range.
                    if (int.TryParse(tk, out int ix) && ix >= 1 && ix <= layers.Count) matched = [layers[ix - 1]];
                    else
                    {
                        // The wildcards * and ? become .* and ., and the pattern is anchored to
                        // the whole name. For example, "Wall*" matches "WALL-A" (case is ignored)
                        // but not "OldWall".
                        string rx = "^" + Regex.Escape(tk).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                        matched = layers.Where(l => Regex.IsMatch(l, rx, RegexOptions.IgnoreCase)).ToList();
                    }
                    foreach (var l in matched)
                    {
                        if (on) nw.Remove(l); else nw.Add(l);
                        hit++;
                    }
                }
                if (hit == 0) c.Note("Không có lớp nào khớp");
            }
        }
        // Set equality ignores order, so reordering the same hidden layers writes nothing to undo.
        if (nw.SetEquals(off)) { c.Note("Lớp nền PDF không đổi"); yield break; }
        // The change goes through EditProps, so it can be undone as one step.
        c.Ed.EditProps([pick], e => PdfLayers.SetOff(c.Doc, e, nw), "Lớp nền PDF");
        // nw holds the hidden layers, so this counts layers that are off.
        int shown = layers.Count(l => nw.Contains(l));
        c.Note("Nền PDF " + Path.GetFileName(full) + ": " + (layers.Count - shown) + " / " + layers.Count + " lớp bật"
             + (shown > 0 ? " (tắt: " + string.Join(", ", layers.Where(nw.Contains).Take(6)) + (shown > 6 ? "…" : "") + ")" : ""));
    }

    // Số đơn vị bản vẽ trong 1 inch (PDF: 1 điểm = 1/72 in).
    internal static double PdfUnitScale(CadDocument doc) => doc.Header.InsUnits switch
    {
        UnitsType.Inches => 1,
        UnitsType.Feet => 1 / 12.0,
        UnitsType.Centimeters => 2.54,
        UnitsType.Meters => 0.0254,
        _ => 25.4,                              // mặc định / mm
    };

    // Định nghĩa nền PDF cho tệp [full] + số trang: dùng lại định nghĩa có sẵn cùng tệp, cùng trang;
    // không có thì tạo định nghĩa mới với tên không trùng.
    internal static PdfUnderlayDefinition PdfDefinitionFor(CadEditor ed, string full, int page)
    {
        var doc = ed.Doc;
        // The PDF definitions collection can be null until the collections are built, so it is
        // forced into existence before the lookup.
        if (doc.PdfDefinitions == null) doc.UpdateCollections(true);
        string rel = XrefCache.StorePath(doc, full);
        foreach (var d in doc.PdfDefinitions)
        {
            var f = XrefCache.ResolveFile(doc, d.File);
            // Definitions match on the resolved full path, ignoring case, and on the page text; a
            // definition with no page counts as page 1.
            if (f != null && string.Equals(Path.GetFullPath(f), full, StringComparison.OrdinalIgnoreCase)
                && (d.Page ?? "1").Trim() == page.ToString())
                return d;
        }
        string baseName = System.IO.Path.GetFileNameWithoutExtension(full) + " - " + page;
        string nm = baseName;
        int suf = 2;
        while (doc.PdfDefinitions.ContainsKey(nm)) nm = baseName + " (" + suf++ + ")";
        var def = new PdfUnderlayDefinition { File = rel, Page = page.ToString(), Name = nm };
        var col = doc.PdfDefinitions;
        // Undo removes the new definition and redo adds it back; the ContainsKey checks keep
        // repeated runs from throwing.
        ed.RunFn("Định nghĩa PDF " + nm,
            () => { if (!col.ContainsKey(nm)) col.Add(def); },
            () => { if (col.ContainsKey(nm)) col.Remove(nm); });
        return def;
    }

}
