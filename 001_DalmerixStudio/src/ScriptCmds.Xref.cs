/*
 * Attaches and manages external drawings, raster images and PDF underlays. Commands get a file
 * through AskFile, as a dialog or a typed path, then ask for placement values and add the entity
 * through c.Ed. XREF blocks are tied to files through XrefCache, and the public Reload, Detach,
 * Bind and Repath helpers work on an editor and a block record directly. Changes to document
 * tables go through RunFn with paired do and undo actions. PendingImage and PendingPdf, when set,
 * replace the file prompt and are cleared on first use.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

// Tham chiếu ngoài (XATTACH / XREF), ảnh (IMAGEATTACH), nền PDF (PDFATTACH / PDFCLIP / PDFADJUST / PDFIMPORT).
public static partial class ScriptCmds
{
    /// <summary>Hỏi một tệp: hộp chọn tệp khi có giao diện, không thì gõ đường dẫn; null khi bỏ.</summary>
    static IEnumerable<Ask> AskFile(ScriptCtx c, string title, string filter, string[] into)
    {
        // The iterator cannot have an out parameter, so a one-element array carries the result. It
        // is cleared first so a cancelled prompt leaves null.
        into[0] = null;
        // With a UI the file dialog runs at once and nothing is yielded, so the caller's
        // forwarding loop runs zero times.
        if (Dlg.HasUi)
        {
            var pk = new FilePick { Title = Lang.T(title), Filter = Lang.T(filter) };
            if (Dlg.PickOpen(pk)) into[0] = pk.FileName;
            yield break;
        }
        yield return c.Text(title, "", true);
        // An empty or whitespace answer counts as cancel. A quoted path is trimmed and unquoted,
        // so "\"plan.dwg\"" becomes plan.dwg.
        if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) into[0] = c.R.Text.Trim().Trim('"');
    }

    // ---------------------------------------------------------------- XREF

    static IEnumerable<Ask> XAttachCmd(ScriptCtx c)
    {
        var f = new string[1];
        // Forwards AskFile's prompts to the caller, then reads the chosen path from f.
        foreach (var a in AskFile(c, "tệp bản vẽ gắn làm tham chiếu ngoài", "Bản vẽ (*.dwg;*.dxf)|*.dwg;*.dxf", f)) yield return a;
        if (f[0] == null) yield break;
        if (!File.Exists(f[0])) { c.Note("Không có tệp " + f[0]); yield break; }
        foreach (var a in XAttachFile(c, f[0])) yield return a;
    }

    /// <summary>Gắn tệp làm XREF: block tham chiếu tên theo tệp (trùng thì dùng lại), chèn tại điểm, tỉ lệ, góc hỏi.</summary>
    static IEnumerable<Ask> XAttachFile(ScriptCtx c, string file)
    {
        var doc = c.Doc;
        // The full path is used both to load the file and to find an existing xref
        // (case-insensitive), so attaching the same file again reuses its block.
        string full = Path.GetFullPath(file);
        // Loading first makes an unreadable file stop the command before any placement prompt;
        // Load returns null and fills err.
        if (XrefCache.Load(full, out string err) == null) { c.Note("Không đọc được " + Path.GetFileName(full) + ": " + err); yield break; }
        var xb = Xrefs(doc).FirstOrDefault(b => string.Equals(XrefCache.Resolve(doc, b), full, StringComparison.OrdinalIgnoreCase));
        yield return c.Point(L("điểm chèn", "Specify insertion point"));
        if (c.R.None) yield break;
        var at = new XYZ(c.R.X, c.R.Y, 0);
        yield return c.Number(L("tỉ lệ", "Enter scale factor"), 1.0);
        if (c.R.None) yield break;
        // Zero or negative scale falls back to 1.
        double k = c.R.Num > 0 ? c.R.Num : 1;
        yield return c.Number(L("góc xoay (độ)", "Specify rotation angle"), 0.0, new XY(at.X, at.Y), false, true);
        if (c.R.None) yield break;
        // Degrees to radians: 90 becomes π/2.
        double rot = c.R.Num * Math.PI / 180;
        c.Ed.Begin("XATTACH");
        try
        {
            if (xb == null)
            {
                string name = Path.GetFileNameWithoutExtension(full);
                // Picks a free block name from the file name: plan, then plan_2, plan_3 and so on.
                for (int i = 2; doc.BlockRecords.Contains(name); i++) name = Path.GetFileNameWithoutExtension(full) + "_" + i;
                // The block stores the path from StorePath. The guards in both actions skip the
                // add when the name already exists and skip the drop when it is already gone.
                var nb = xb = new BlockRecord(name, XrefCache.StorePath(doc, full), false);
                c.Ed.RunFn("Tạo XREF " + name, () => { if (!doc.BlockRecords.Contains(nb.Name)) doc.BlockRecords.Add(nb); },
                    () => { if (doc.BlockRecords.Contains(nb.Name)) PurgeOps.DropBlock(doc, nb); });
            }
            var ins = OnLayer(c, CadEditor.InsertOf(xb));
            ins.InsertPoint = at; ins.XScale = ins.YScale = ins.ZScale = k; ins.Rotation = rot;
            c.Ed.AddEntities(new List<Entity> { ins }, "XATTACH " + xb.Name);
        }
        finally { c.Ed.End(); }
        // Regen runs after End, so the new xref is drawn once the undo group is closed.
        c.Ed.Regen();
        c.Note("Đã gắn tham chiếu ngoài " + xb.Name + " (" + Path.GetFileName(full) + ")");
    }

    /// <summary>XREF: hộp danh sách tham chiếu; không có giao diện thì dòng lệnh ? / R nạp lại / D gỡ / B gắn vào bản vẽ / P đổi đường dẫn / A gắn tệp.</summary>
    static IEnumerable<Ask> XrefCmd(ScriptCtx c)
    {
        if (Dlg.HasUi)
        {
            var dlg = new XrefDialog(c);
            Dlg.ShowModal(dlg);
            // Attach requested from the dialog continues as XAttachFile after the dialog closes.
            if (dlg.AttachPath != null) foreach (var a in XAttachFile(c, dlg.AttachPath)) yield return a;
            yield break;
        }
        yield return c.Key(L("[? liệt kê / R nạp lại / D gỡ / B gắn vào bản vẽ / P đổi đường dẫn / A gắn tệp]", "Enter an option [?/Reload/Detach/Bind/Path/Attach]"), "? R D B P A", "?");
        if (c.R.None) yield break;
        string k = c.R.Key;
        var doc = c.Doc;
        // A delegates to the full attach command, file prompt included.
        if (k == "A") { foreach (var a in XAttachCmd(c)) yield return a; yield break; }
        if (k == "?")
        {
            // One tab-separated line per xref: name, stored path, XrefCache status, and the number
            // of inserts.
            c.Report("XREF", string.Join("\n", Xrefs(doc).Select(b => b.Name + "\t" + b.BlockEntity?.XRefPath + "\t" + XrefCache.Status(doc, b) + "\t" + InsertsOf(doc, b).Count + " bản chèn")));
            yield break;
        }
        yield return c.Text(L("tên tham chiếu", "Enter xref name"), null, true);
        if (c.R.None) yield break;
        // The name match is trimmed and case-insensitive.
        var xb = Xrefs(doc).FirstOrDefault(b => string.Equals(b.Name, (c.R.Text ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        if (xb == null) { c.Note("Không có tham chiếu " + c.R.Text); yield break; }
        if (k == "R") c.Note(ReloadXref(c.Ed, xb) ?? "Đã nạp lại " + xb.Name);
        else if (k == "D") c.Note("Đã gỡ " + xb.Name + " (" + DetachXref(c.Ed, xb) + " bản chèn)");
        else if (k == "B") { string m = BindXref(c, xb, out string p); c.Ed.Regen(); c.Note(m ?? "Đã gắn " + xb.Name + " thành block thường (" + p + ")"); }
        else
        {
            var f = new string[1];
            foreach (var a in AskFile(c, "tệp mới cho " + xb.Name, "Bản vẽ (*.dwg;*.dxf)|*.dwg;*.dxf", f)) yield return a;
            if (f[0] == null) yield break;
            // The new path is applied as its own undo step even if the file cannot be read; a
            // reload error then replaces the success note.
            RepathXref(c.Ed, xb, f[0]);
            c.Note(ReloadXref(c.Ed, xb) ?? "Đã đổi đường dẫn " + xb.Name);
        }
    }

    /// <summary>Đọc lại tệp của XREF và vẽ lại; trả lý do khi không đọc được.</summary>
    public static string ReloadXref(CadEditor ed, BlockRecord xb)
    {
        // Resolve returns null when no file is found for the block's stored path.
        string f = XrefCache.Resolve(ed.Doc, xb);
        if (f == null) return "Không tìm thấy tệp " + xb.BlockEntity?.XRefPath;
        string err = null;
        if (XrefCache.Load(f, out err) == null) return "Không đọc được " + f + ": " + err;
        ed.Regen();
        return null;
    }

    /// <summary>Gỡ XREF: xóa mọi bản chèn và định nghĩa của nó thành một bước; trả số bản chèn đã xóa.</summary>
    public static int DetachXref(CadEditor ed, BlockRecord xb)
    {
        var doc = ed.Doc;
        // Inserts are collected before Begin, so the returned count is exactly the number deleted.
        var ins = InsertsOf(doc, xb);
        ed.Begin("Gỡ XREF " + xb.Name);
        try
        {
            ed.Delete(ins.Cast<Entity>().ToList());
            // The definition is dropped after its inserts in the same group, and undo adds it
            // back.
            ed.RunFn("Gỡ XREF " + xb.Name, () => { if (doc.BlockRecords.Contains(xb.Name)) PurgeOps.DropBlock(doc, xb); },
                () => { if (!doc.BlockRecords.Contains(xb.Name)) doc.BlockRecords.Add(xb); });
        }
        finally { ed.End(); }
        ed.Regen();
        return ins.Count;
    }

    /// <summary>Gắn XREF vào bản vẽ: nội dung Model của tệp chép vào định nghĩa, bỏ cờ tham chiếu (block thường).
    /// path = tệp đã đọc; trả lý do khi không gắn được.</summary>
    public static string BindXref(ScriptCtx c, BlockRecord xb, out string path)
    {
        var doc = c.Doc;
        path = XrefCache.Resolve(doc, xb);
        if (path == null) return "Không tìm thấy tệp " + xb.BlockEntity?.XRefPath;
        var src = XrefCache.Load(path, out string err);
        if (src == null) return "Không đọc được tệp: " + err;
        // Packages every model entity of the source file for pasting.
        var cd = ClipOf(src, src.Entities.ToList(), out _);
        var bp = src.Header.ModelSpaceInsertionBase;
        c.Ed.Begin("Gắn XREF " + xb.Name);
        try
        {
            // Pasting offset by the negative insertion base puts that base at the block origin:
            // with base (100, 50), an entity at (100, 50) lands at (0, 0).
            var made = PasteData(c, cd, -bp.X, -bp.Y, out _);
            // Pasted entities are detached into parts and removed from the drawing, and Redefine
            // then makes those parts the block's contents.
            var parts = made.Select(CadEditor.Detach).ToList();
            c.Ed.Delete(made);
            // Captures the original flags and path so the undo action can restore the xref state.
            var flags = xb.Flags; string xp = xb.BlockEntity.XRefPath;
            c.Ed.RunFn("Gắn XREF " + xb.Name,
                () => { xb.Flags &= ~(ACadSharp.Blocks.BlockTypeFlags.XRef | ACadSharp.Blocks.BlockTypeFlags.XRefOverlay); xb.BlockEntity.XRefPath = ""; },
                () => { xb.Flags = flags; xb.BlockEntity.XRefPath = xp; });
            // Redefine runs after the flags are cleared, inside the same undo group.
            c.Ed.Redefine(xb, parts, "Gắn XREF " + xb.Name);
        }
        finally { c.Ed.End(); }
        return null;
    }

    /// <summary>Đổi tệp của XREF (đường dẫn lưu tương đối theo tệp chủ khi được) thành một bước.</summary>
    public static void RepathXref(CadEditor ed, BlockRecord xb, string file)
    {
        // Old and new stored paths are captured before the step, so undo and redo only swap
        // strings.
        string old = xb.BlockEntity.XRefPath, nw = XrefCache.StorePath(ed.Doc, file);
        ed.RunFn("Đổi đường dẫn XREF " + xb.Name, () => xb.BlockEntity.XRefPath = nw, () => xb.BlockEntity.XRefPath = old);
    }

    // ---------------------------------------------------------------- ảnh

    /// <summary>IMAGEATTACH: gắn tệp ảnh (ảnh chờ từ ATTACH / dán, không thì hỏi), góc trái dưới tại điểm, bề rộng hỏi.</summary>
    static IEnumerable<Ask> ImageAttachCmd(ScriptCtx c)
    {
        string file = PendingImage;
        // A pending image is consumed once and is cleared before any prompt.
        PendingImage = null;
        if (file == null)
        {
            var f = new string[1];
            foreach (var a in AskFile(c, "tệp ảnh", "Ảnh (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp", f)) yield return a;
            file = f[0];
        }
        if (file == null) yield break;
        if (!File.Exists(file) || !OleInsert.ImageSize(file, out int pw, out int ph)) { c.Note("Không đọc được ảnh " + file); yield break; }
        yield return c.Point(L("điểm chèn (góc trái dưới)", "Specify insertion point"));
        if (c.R.None) yield break;
        var at = c.R.P;
        // A non-positive or NaN drawing scale becomes 1; !(asp > 0) also catches NaN.
        double asp = KtDims.Scale(c.Doc);
        if (!(asp > 0)) asp = 1;
        // Default width treats pixels as 1/96 inch in millimetres, times the drawing scale: 960 px
        // at scale 1 gives 254.
        double def = pw * 25.4 / 96 * asp;
        yield return c.Number(L("bề rộng", "Specify width"), def, at, true);
        if (c.R.None) yield break;
        // px is drawing units per pixel. A non-positive width falls back to the default.
        double w = c.R.Num > 0 ? c.R.Num : def, px = w / pw;
        var doc = c.Doc;
        // Appending the current UTC ticks in hex gives each attach a distinct definition name.
        var idef = new ImageDefinition(Path.GetFileNameWithoutExtension(file) + "_" + DateTime.UtcNow.Ticks.ToString("X"))
        {
            FileName = XrefCache.StorePath(doc, file), Size = new XY(pw, ph), DefaultSize = new XY(1, 1), IsLoaded = true,
        };
        var img = OnLayer(c, new RasterImage(idef) { Flags = ImageDisplayFlags.ShowImage | ImageDisplayFlags.ShowNotAlignedImage });
        img.InsertPoint = new XYZ(at.X, at.Y, 0);
        // Equal U and V lengths keep pixels square, so the image spans w × ph·px.
        img.UVector = new XYZ(px, 0, 0); img.VVector = new XYZ(0, px, 0); img.Size = new XY(pw, ph);
        c.Ed.AddEntities(new List<Entity> { img }, "IMAGEATTACH " + Path.GetFileName(file));
        c.Note("Đã gắn ảnh " + Path.GetFileName(file) + " — " + pw + " × " + ph + " điểm ảnh, rộng " + F(w));
    }

    // ---------------------------------------------------------------- nền PDF

    static bool IsPdf(Entity e) => e is PdfUnderlay;

    /// <summary>PDFATTACH: gắn một trang PDF làm nền: góc trái dưới tại điểm, tỉ lệ 1 = cỡ thật trên giấy.</summary>
    static IEnumerable<Ask> PdfAttachCmd(ScriptCtx c)
    {
        string file = PendingPdf;
        PendingPdf = null;
        if (file == null)
        {
            var f = new string[1];
            foreach (var a in AskFile(c, "tệp PDF", "PDF (*.pdf)|*.pdf", f)) yield return a;
            file = f[0];
        }
        if (file == null) yield break;
        if (!File.Exists(file)) { c.Note("Không có tệp " + file); yield break; }
        // Reading annotations of the first page is used here only to get the page count; 0 pages
        // means unreadable, with the reason in Error.
        var head = PdfVector.ReadAnnots(file, 0);
        if (head.Pages == 0) { c.Note("Không đọc được PDF: " + head.Error); yield break; }
        int page = 1;
        if (head.Pages > 1)
        {
            yield return c.Number("trang (1…" + head.Pages + ")", 1);
            if (c.R.None) yield break;
            // The page is truncated and clamped: 7 on a 3-page file becomes 3.
            page = Math.Max(1, Math.Min(head.Pages, (int)c.R.Num));
        }
        yield return c.Point(L("điểm chèn (góc trái dưới)", "Specify insertion point"));
        if (c.R.None) yield break;
        var at = c.R.P;
        yield return c.Number(L("tỉ lệ (1 = cỡ thật trên giấy)", "Specify scale factor"), 1.0);
        if (c.R.None) yield break;
        double k = c.R.Num > 0 ? c.R.Num : 1;
        c.Ed.Begin("PDFATTACH");
        try
        {
            var ul = OnLayer(c, new PdfUnderlay(PdfDefinitionFor(c.Ed, Path.GetFullPath(file), page)));
            ul.InsertPoint = new XYZ(at.X, at.Y, 0);
            // The scale the user enters is multiplied by PdfUnitScale for the document's units.
            ul.XScale = ul.YScale = ul.ZScale = k * PdfUnitScale(c.Doc);
            ul.Flags = UnderlayDisplayFlags.ShowUnderlay | UnderlayDisplayFlags.ClippingOn;
            c.Ed.AddEntities(new List<Entity> { ul }, "PDFATTACH");
        }
        finally { c.Ed.End(); }
        c.Note("Đã gắn nền PDF " + Path.GetFileName(file) + " trang " + page);
    }

    /// <summary>PDFCLIP: cắt nền PDF theo biên mới, bật / tắt hay xóa biên.</summary>
    static IEnumerable<Ask> PdfClipCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn nền PDF", e => IsPdf(e) ? null : "không phải nền PDF");
        if (c.R.None || c.R.Ent is not PdfUnderlay ul) yield break;
        yield return c.Key("cắt nền PDF [ON / OFF / D xóa biên / N biên mới]", "ON OFF D N", "N");
        if (c.R.None) yield break;
        string k = c.R.Key;
        if (k != "N")
        {
            // D empties the boundary. ON sets clipping only when the boundary has at least two
            // vertices; every other case, including ON without a boundary, clears the flag.
            c.Ed.EditProps(new[] { ul }, _ =>
            {
                if (k == "D") ul.ClipBoundaryVertices = new List<XY>();
                if (k == "ON" && ul.ClipBoundaryVertices.Count >= 2) ul.Flags |= UnderlayDisplayFlags.ClippingOn;
                else ul.Flags &= ~UnderlayDisplayFlags.ClippingOn;
            }, "PDFCLIP");
            c.Note("PDFCLIP " + k);
            yield break;
        }
        var pts = new List<XY>();
        foreach (var a in AskBoundary(c, pts, "nền PDF")) yield return a;
        // Fewer than two points means the boundary prompt was abandoned.
        if (pts.Count < 2) yield break;
        // Biên lưu theo toạ độ riêng của nền (trước tỉ lệ và góc xoay).
        double cs = Math.Cos(ul.Rotation), sn = Math.Sin(ul.Rotation);
        // World to underlay-local conversion: subtract the insertion point, rotate by −Rotation,
        // then divide by scale. With insert (10, 0), rotation 0 and scale 2, the point (30, 4)
        // becomes (10, 2).
        var local = pts.Select(p =>
        {
            double dx = p.X - ul.InsertPoint.X, dy = p.Y - ul.InsertPoint.Y;
            return new XY((dx * cs + dy * sn) / ul.XScale, (-dx * sn + dy * cs) / ul.YScale);
        }).ToList();
        c.Ed.EditProps(new[] { ul }, _ => { ul.ClipBoundaryVertices = local; ul.Flags |= UnderlayDisplayFlags.ClippingOn; }, "PDFCLIP");
        // Two points are treated as a rectangle.
        c.Note("Đã cắt nền PDF theo biên " + (pts.Count == 2 ? "chữ nhật" : pts.Count + " đỉnh"));
    }

    /// <summary>PDFADJUST: độ mờ, tương phản, đơn sắc của nền PDF.</summary>
    static IEnumerable<Ask> PdfAdjustCmd(ScriptCtx c)
    {
        yield return c.Select("chọn nền PDF rồi Enter");
        if (c.R.None || c.R.Sel == null) yield break;
        var uls = c.R.Sel.OfType<PdfUnderlay>().ToList();
        if (uls.Count == 0) { c.Note("Không có nền PDF nào"); yield break; }
        yield return c.Key("[F mờ / C tương phản / M đơn sắc]", "F C M", "F");
        if (c.R.None) yield break;
        string k = c.R.Key;
        if (k == "M")
        {
            // The default reflects the first selected underlay only.
            yield return c.Key("đơn sắc? [Y có / N không]", "Y N", (uls[0].Flags & UnderlayDisplayFlags.Monochrome) != 0 ? "Y" : "N");
            if (c.R.None) yield break;
            bool on = c.R.Is("Y");
            c.Ed.EditProps(uls, e => { var u = (PdfUnderlay)e; u.Flags = on ? u.Flags | UnderlayDisplayFlags.Monochrome : u.Flags & ~UnderlayDisplayFlags.Monochrome; }, "PDFADJUST");
        }
        else
        {
            yield return c.Number(k == "F" ? "độ mờ (0–80)" : "độ tương phản (0–100)", k == "F" ? uls[0].Fade : uls[0].Contrast);
            if (c.R.None) yield break;
            // The value is rounded and clamped to the range: fade 95 becomes 80, and contrast −5
            // becomes 0.
            byte v = (byte)Math.Max(0, Math.Min(k == "F" ? 80 : 100, Math.Round(c.R.Num)));
            c.Ed.EditProps(uls, e => { if (k == "F") ((PdfUnderlay)e).Fade = v; else ((PdfUnderlay)e).Contrast = v; }, "PDFADJUST");
        }
        c.Note("PDFADJUST: " + uls.Count + " nền PDF");
    }

    /// <summary>PDFIMPORT: nét, chữ và ảnh của một trang PDF thành đối tượng bản vẽ: chọn nền PDF đã gắn (nhập theo vị trí của nó)
    /// hoặc gõ F để chọn tệp rồi đặt góc trái dưới và tỉ lệ.</summary>
    static IEnumerable<Ask> PdfImportCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn nền PDF hoặc [F tệp]", e => IsPdf(e) ? null : "không phải nền PDF", "F", "F");
        if (c.R.None) yield break;
        string file; int page; XY at; double sc, rot = 0;
        if (c.R.Ent is PdfUnderlay ul)
        {
            file = XrefCache.ResolveFile(c.Doc, ul.Definition?.File);
            if (file == null) { c.Note("Không tìm thấy tệp của nền PDF"); yield break; }
            // A page string that does not parse defaults to page 1.
            page = int.TryParse(ul.Definition.Page, out int pg) ? pg : 1;
            // Dividing by 72, PDF's units per inch, turns the underlay scale into drawing units
            // per PDF unit.
            at = new XY(ul.InsertPoint.X, ul.InsertPoint.Y); sc = ul.XScale / 72; rot = ul.Rotation;
        }
        else
        {
            var f = new string[1];
            foreach (var a in AskFile(c, "tệp PDF", "PDF (*.pdf)|*.pdf", f)) yield return a;
            file = f[0];
            if (file == null) yield break;
            if (!File.Exists(file)) { c.Note("Không có tệp " + file); yield break; }
            page = 1;
            yield return c.Point(L("điểm chèn (góc trái dưới)", "Specify insertion point"));
            if (c.R.None) yield break;
            at = c.R.P;
            yield return c.Number(L("tỉ lệ (1 = cỡ thật trên giấy)", "Specify scale factor"), 1.0);
            if (c.R.None) yield break;
            // Uses the same product as PDFATTACH, divided by 72, so an import lines up with an
            // underlay attached at the same scale.
            sc = (c.R.Num > 0 ? c.R.Num : 1) * PdfUnitScale(c.Doc) / 72;
        }
        // The page number is 1-based here; Read takes a 0-based index.
        var vp = PdfVector.Read(file, page - 1);
        if (vp.Error != null) { c.Note("Không đọc được PDF: " + vp.Error); yield break; }
        double cr = Math.Cos(rot), sr = Math.Sin(rot);
        // T rotates, scales, then translates. With rot 0 and sc 0.5, the PDF point (144, 72) maps
        // to at + (72, 36).
        Func<double, double, XY> T = (x, y) => new XY(at.X + (x * cr - y * sr) * sc, at.Y + (x * sr + y * cr) * sc);
        var r = PdfImport.Build(c.Doc, vp, T, rot, null, c.Ed.CurrentLayer);
        if (r.Ents.Count == 0) { c.Note("Trang PDF không có gì để nhập"); yield break; }
        c.Ed.AddEntities(r.Ents, "PDFIMPORT");
        c.Note("PDFIMPORT " + Path.GetFileName(file) + " trang " + page + ": " + r);
    }
}
