/*
 * Converts a scanned image or a PDF page into drawing entities. TraceCmd is an iterator: each
 * yield return is a prompt, and when it resumes it reads the answer from c.R. After a file is
 * chosen, optional OCR finds word boxes, which are erased before RasterTrace.Trace runs and are
 * placed as text afterwards; the scale is then worked out or asked for, and pixel coordinates are
 * mapped to drawing coordinates with the y axis flipped. In wall mode (kt), wall rectangles are
 * merged into faces: sheet frames stay as polylines, and the rest become Regions with quantity
 * data, followed by hatches, axis heads, openings and rooms. TracePoly, SnapScale, TraceFrame and
 * TraceWallThick are the helpers this path uses.
 */
using System.Runtime.InteropServices;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Clipper2Lib;
using SkiaSharp;
using CSX = CSMath.XYZ;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// c.R.None after a prompt means the user cancelled, and each yield break ends the command
    /// without adding anything.
    /// </summary>
    static IEnumerable<Ask> TraceCmd(ScriptCtx c)
    {
        string path = null;
        if (Dlg.HasUi)
        {
            var f = new FilePick { Filter = Lang.T("Ảnh quét / PDF (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.pdf)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.pdf"), Title = Lang.T("Vector hóa ảnh quét (VECTOANH)") };
            if (!Dlg.PickOpen(f)) yield break;
            path = f.FileName;
        }
        // The hook is consulted only when no dialog supplied a path, and a null from it cancels; a
        // typed path is the last fallback.
        if (path == null && ImagePickHook != null) { path = ImagePickHook(); if (path == null) yield break; }
        if (path == null)
        {
            yield return c.Text("tệp ảnh quét / PDF quét (.png .jpg .bmp .pdf)");
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            path = c.R.Text.Trim().Trim('"');
        }
        if (!File.Exists(path)) { c.Note("Không thấy tệp " + path); yield break; }
        double uf = Assistant.UnitMm(c.Ed);
        SKBitmap bmp = null;
        // lts stays 0 for plain images; for a PDF it becomes the chosen paper scale and is reused
        // as the linetype scale of dashed lines.
        double lts = 0, paperMm = 0;
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        bool pdf = path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        if (pdf)
        {
            if (PdfPages.Renderer == null) { c.Note("Máy này không dựng được trang PDF."); yield break; }
            int page = 1;
            yield return c.Number("trang PDF", 1);
            if (c.R.None) yield break;
            // The page number is rounded and kept at least 1, and the renderer receives it
            // zero-based.
            page = Math.Max(1, (int)Math.Round(c.R.Num));
            Tuple<byte[], double, double, int> rp = null;
            // A renderer exception is swallowed and treated the same as a null result.
            try { rp = PdfPages.Renderer(path, page - 1, 6000); } catch { }
            if (rp == null || rp.Item1 == null) { c.Note($"Không dựng được trang {page} của {Path.GetFileName(path)}"); yield break; }
            // 25.4 turns inches into millimetres, and dividing by the bitmap width gives paper
            // millimetres per pixel; for example, 8.27 rendered 4961 pixels wide gives about
            // 0.0423.
            bmp = SKBitmap.Decode(rp.Item1); paperMm = rp.Item2 * 25.4 / bmp.Width;
        }
        else
        {
            try { bmp = SKBitmap.Decode(path); } catch { bmp = null; }
            if (bmp == null) { c.Note($"Không đọc được ảnh {Path.GetFileName(path)} (TIFF: đổi sang PNG / JPG)"); yield break; }
        }
        RasterTrace.OcrOut ocr = null;
        if (RasterTrace.Ocr != null)
        {
            // OCR takes a file path, so a rendered PDF page is first written to a temporary PNG,
            // which the finally block deletes even when OCR throws.
            string ocrPath = path;
            string tmp = null;
            try
            {
                if (pdf)
                {
                    tmp = Path.Combine(Path.GetTempPath(), "lorlefen_vec_" + Guid.NewGuid().ToString("N") + ".png");
                    ocrPath = tmp;
                    using var img = SKImage.FromBitmap(bmp); using var enc = img.Encode(SKEncodedImageFormat.Png, 90);
                    using var os = File.Create(tmp); enc.SaveTo(os);
                }
                // Any OCR failure leaves ocr null, and tracing then goes on without erasing text.
                ocr = RasterTrace.Ocr(ocrPath);
            }
            catch { }
            finally { try { if (tmp != null && File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }
        RasterTrace.Result res;
        // If tracing throws, the bitmap is disposed before the command ends.
        try { res = RasterTrace.Trace(bmp, new RasterTrace.Opts { Erase = RasterTrace.TextBoxes(ocr) }); }
        catch (Exception e) { c.Note("Lỗi vector hóa: " + e.Message); bmp.Dispose(); yield break; }
        List<RasterTrace.OcrWord> words = null; int wSkip = 0; string ocrLang = null;
        if (ocr != null) try
        {
            ocrLang = ocr.Lang;
            // wSkip counts the words KeepWords rejected, for the summary; if CircleLabels throws,
            // words keeps what KeepWords returned.
            words = RasterTrace.KeepWords(ocr, res, out wSkip);
            words.AddRange(RasterTrace.CircleLabels(bmp, res, words, Path.GetTempPath()));
        }
        catch { }
        int sup = 0, tot = 0; double mmpp = 0;
        // AutoScale returns millimetres per pixel inferred from dimension numbers, with sup of tot
        // values agreeing; 0 means no scale was found, including on failure.
        try { if (words != null) mmpp = RasterTrace.AutoScale(res, words, out sup, out tot); }
        catch { mmpp = 0; }
        string sug = mmpp > 0 ? $" — tự lấy theo {sup} / {tot} số kích thước" : "";
        double unitPerPx, nDef;
        if (pdf)
        {
            // mmpp / paperMm is drawing millimetres per paper millimetre, that is, the scale
            // denominator; for example, 2.0 / 0.04 = 50, and SnapScale keeps 50.
            nDef = mmpp > 0 ? SnapScale(mmpp / paperMm) : 100;
            yield return c.Number($"tỉ lệ bản vẽ trên giấy 1:<{nDef.ToString("0.##", ci)}>{sug}", nDef);
            // A cancelled or non-positive answer falls back to the default; with uf = 1, 0.04 × 50
            // gives 2 units per pixel.
            double s = c.R.None || c.R.Num <= 0 ? nDef : c.R.Num;
            unitPerPx = paperMm * s / uf; lts = s;
        }
        else
        {
            // With a found scale the default width is pixels × mm per pixel / uf; for example,
            // 3000 × 5 / 1 = 15000. Without one it is the pixel width, which makes one unit per
            // pixel.
            nDef = mmpp > 0 ? Math.Round(bmp.Width * mmpp / uf) : bmp.Width;
            yield return c.Number(mmpp > 0
                ? $"chiều rộng thật của ảnh (đơn vị bản vẽ; Enter = {nDef.ToString("0.##", ci)}{sug})"
                : "chiều rộng thật của ảnh (đơn vị bản vẽ; Enter = 1 điểm ảnh 1 đơn vị — sửa sau bằng SCALE R)", nDef);
            double wReal = c.R.None || c.R.Num <= 0 ? nDef : c.R.Num;
            unitPerPx = wReal / bmp.Width;
        }
        // góc đặt; B / T đổi cách dựng tường (nhớ cho lần sau)
        bool kt = c.Mem("kt", 0) > 0;
        // A keyword answer switches the wall mode, stores it with SetMem for the next run, and
        // asks again; only a point answer (no key) leaves the loop.
        while (true)
        {
            yield return c.Point("điểm đặt góc trái dưới của ảnh [" + (kt ? "B = tường thành đường bao (VEC-TUONG)" : "T = tường thành tường KT có khối lượng") + "]", null, "B T");
            if (c.R.None) { bmp.Dispose(); yield break; }
            if (string.IsNullOrEmpty(c.R.Key)) break;
            // Any key other than T, which here can only be B, turns wall mode off.
            kt = c.R.Is("T"); c.SetMem("kt", kt ? 1 : 0);
            c.Note(kt ? "Tường dựng thành tường KT (lớp KT-TUONG, khối lượng KT_QTY)." : "Tường dựng thành đường bao (lớp VEC-TUONG).");
        }
        double ox = c.R.X, oy = c.R.Y;
        // The height is read before the bitmap is disposed, because the y flip and the final zoom
        // both need it.
        int H = bmp.Height; bmp.Dispose();
        CadDocument doc = c.Doc;
        Layer L = TraceLayer(doc, "VEC-NET", 7);
        Func<double, double> X = x => ox + x * unitPerPx;
        // Image rows grow downward, so y is measured from the bottom edge; for example, with H =
        // 1000, pixel row 1000 lands on oy.
        Func<double, double> Y = y => oy + (H - y) * unitPerPx;
        double scale = unitPerPx * uf;   // mm / điểm ảnh
        TrPlan plan = null;
        // A plan is built only in wall mode; if it fails, a note is shown and the output falls
        // back to plain lines.
        if (kt) { try { plan = TracePlanKt(res, words, scale); } catch (Exception e) { c.Note("Dò cửa / trục: " + e.Message); plan = null; } }
        var ents = new List<Entity>();
        int linesN = 0, arcsN = 0;
        foreach (var ln in res.Lines)
        {
            // Lines the plan has already consumed are not drawn again.
            if (plan != null && plan.UsedLines.Contains(ln)) continue;
            linesN++;
            ents.Add(new Line { StartPoint = new CSX(X(ln[0]), Y(ln[1]), 0), EndPoint = new CSX(X(ln[2]), Y(ln[3]), 0), Layer = L });
        }
        foreach (var ar in res.Arcs)
        {
            if (plan != null && plan.UsedArcs.Contains(ar)) continue;
            arcsN++;
            var c0 = new CSX(X(ar[0]), Y(ar[1]), 0);
            double rad = ar[2] * unitPerPx;
            // An arc row is centre x, centre y, radius, start angle and end angle. A full 2π sweep
            // becomes a Circle. Otherwise both angles are negated and swapped, because the y flip
            // reverses the turning direction.
            if (ar[4] - ar[3] >= 2 * Math.PI - 1e-9) ents.Add(new Circle { Center = c0, Radius = rad, Layer = L });
            else ents.Add(new Arc { Center = c0, Radius = rad, StartAngle = Norm2Pi(-ar[4]), EndAngle = Norm2Pi(-ar[3]), Layer = L });
        }
        int dashN = 0, hiddenN = 0;
        if (res.Dashed.Count > 0)
        {
            // Dashed lines use the PDF paper scale when there is one, otherwise KtDims.Scale with
            // a floor of 1; a scale equal to 1 is never written.
            double ltsd = lts > 0 ? lts : Math.Max(1, KtDims.Scale(doc));
            foreach (var ln in res.Dashed)
            {
                // A fifth column above 0.5 marks a centre line, a lower value marks a hidden line,
                // and rows with fewer than five columns count as centre lines.
                bool isCL = ln.Length < 5 || ln[4] > 0.5;   // dòng không có cờ (ít hơn 5 cột) → chấm gạch
                if (isCL) dashN++; else hiddenN++;
                var e = new Line { StartPoint = new CSX(X(ln[0]), Y(ln[1]), 0), EndPoint = new CSX(X(ln[2]), Y(ln[3]), 0),
                    Layer = isCL ? (kt ? KtWalls.EnsureLayer(doc, "KT-TRUC") : DashLayer(c, "VEC-TRUC", 1, "CENTER"))
                                 : DashLayer(c, "VEC-KHUAT", 8, "DASHED") };
                if (Math.Abs(ltsd - 1) > 1e-9) e.LineTypeScale = ltsd;
                ents.Add(e);
            }
        }
        int textN = 0;
        if (words != null && words.Count > 0)
        {
            Layer TL = TraceLayer(doc, "VEC-CHU", 3);
            TextStyle ST = KtNoteStyle(doc);
            foreach (var wd in words)
            {
                if (plan != null && plan.UsedWords.Contains(wd)) continue;
                // A vertical word's height across its letters is its box width.
                double th = (wd.Vertical ? wd.W : wd.H) * unitPerPx;
                if (th <= 0) continue;
                // Words containing these glyphs get a box taller than their letters, so the height
                // is cut to 80 %.
                if (wd.Text.Any(ch => "gjpqy(),".IndexOf(ch) >= 0)) th *= 0.8;
                TextEntity te;
                // Circle labels are anchored at the box centre, vertical words at the box's
                // bottom-right corner in image terms and rotated 90°, and horizontal words at the
                // bottom-left corner.
                if (wd.InCircle) te = KtText(doc, X(wd.X + wd.W / 2.0), Y(wd.Y + wd.H / 2.0), wd.Text, th, true, "VEC-CHU");
                else if (wd.Vertical) { te = KtText(doc, X(wd.X + wd.W), Y(wd.Y + wd.H), wd.Text, th, false, "VEC-CHU"); te.Rotation = Math.PI / 2; }
                else te = KtText(doc, X(wd.X), Y(wd.Y + wd.H), wd.Text, th, false, "VEC-CHU");
                // The layer and style are set again after KtText; the style is set only when
                // KtNoteStyle returned one.
                te.Layer = TL; if (ST != null) te.Style = ST;
                ents.Add(te);
                textN++;
            }
        }
        int wallN = 0, frameN = 0, ktWallN = 0;
        var ktWalls = new List<KeyValuePair<Region, AcisWriter.Face>>();   // tường KT đã dựng: cửa đi / cửa sổ gắn vào đây
        double thk = 0; int ktn = 0;
        if (res.Walls.Count > 0)
        {
            // Each wall rectangle (x0, y0, x1, y1 in pixels), plus any plan fills, becomes a
            // four-corner ring in drawing coordinates, running bottom-left, bottom-right,
            // top-right, top-left.
            IEnumerable<IEnumerable<double[]>> polys = res.Walls.Concat(plan != null ? (IList<double[]>)plan.Fills : new double[0][]).Select(w => new[] { new[] { X(w[0]), Y(w[3]), X(w[2]), Y(w[3]), X(w[2]), Y(w[1]), X(w[0]), Y(w[1]) } });
            // The union merges touching rectangles into faces, whose loops are an outer ring plus
            // holes.
            List<AcisWriter.Face> faces = PolyOps.Union(polys);
            if (kt)
            {
                // khung giấy / khung tờ (một vòng lớn + một vòng gần bằng): giữ lớp VEC-TUONG
                var keep = faces.Where(f => !TraceFrame(f, faces)).ToList();
                frameN = faces.Count - keep.Count;
                thk = TraceWallThick(res, unitPerPx * uf);
                if (plan != null)   // tường nằm trong các bề mặt giữ lại
                {
                    // Only original wall rectangles whose centre lies in a kept face are taken, so
                    // walls that make up a frame are left out.
                    var wOrg = res.Walls.Where(w =>
                    {
                        double cx = X((w[0] + w[2]) / 2), cy = Y((w[1] + w[3]) / 2);
                        return keep.Any(f => TrInFace(f, cx, cy));
                    }).ToList();
                    // có cửa ra ngoài: dựng lại bề mặt từ các tường đó cùng phần lấp
                    if (TraceExteriorDoors(plan, wOrg, res.W, res.H, thk / scale) > 0)
                    {
                        // The frame faces are set aside so that rebuilding the kept faces does not
                        // lose them.
                        var tall = faces.Except(keep).ToList();
                        keep = PolyOps.Union(wOrg.Concat(plan.Fills).Select(w => new[] { new[] { X(w[0]), Y(w[3]), X(w[2]), Y(w[3]), X(w[2]), Y(w[1]), X(w[0]), Y(w[1]) } }));
                        faces = keep.Concat(tall).ToList();
                    }
                }
                // Every wall Region gets the same thickness, floor T1 and height 3000, as the
                // summary tells the user.
                var opt = new WallOpts { Width = thk, Material = 1, Floor = "T1", Height = 3000 };
                foreach (var f in keep)
                {
                    byte[] sat = null;
                    // A face that cannot be converted to Region data is skipped without a note.
                    try { sat = AcisWriter.Region(new List<AcisWriter.Face> { f }); } catch { sat = null; }
                    if (sat == null) continue;
                    var rg = new Region { AcisData = sat, Layer = KtWalls.EnsureLayer(doc, "KT-TUONG") };
                    Kx.Set(rg, "KT_QTY", "W", "T" + thk.ToString("0.##", ci), opt.Floor, opt.QtyMaterial, opt.Height, thk);
                    ents.Add(rg);
                    // Each pairing of a Region with its face feeds the hatching, opening placement
                    // and room detection below.
                    ktWalls.Add(new KeyValuePair<Region, AcisWriter.Face>(rg, f));
                    ktWallN++;
                }
                // Frame faces stay as one closed polyline per loop.
                foreach (var f in faces.Except(keep))
                    foreach (var fl in f.Loops) ents.Add(TracePoly(fl, TraceLayer(doc, "VEC-TUONG", 1)));
            }
            else
            {
                Layer L2 = TraceLayer(doc, "VEC-TUONG", 1);
                foreach (var f in faces)
                    foreach (var fl in f.Loops) { ents.Add(TracePoly(fl, L2)); wallN++; }
            }
        }
        // When nothing was traced, nothing is added and no zoom happens.
        if (ents.Count == 0) { c.Note("Không tìm thấy nét nào (ảnh quá mờ / trống)."); yield break; }
        c.Ed.AddEntities(ents, "Vector hóa ảnh");
        if (ktWalls.Count > 0 && KtAutoHatch)
        {
            var hs = new List<Entity>();   // hatch cho từng tường KT, gắn với tường qua KT_OWNER
            foreach (var kv in ktWalls)
            {
                // Hatches are built after the walls are added, and each stores its wall's Handle
                // under KT_OWNER.
                var h = KtWalls.MakeHatch(doc, kv.Value.Loops, 1, KtWalls.DefaultGap(doc), 0);
                if (h != null) { Kx.Set(h, "KT_OWNER", kv.Key.Handle); hs.Add(h); }
            }
            if (hs.Count > 0) c.Ed.AddEntities(hs, "Hatch tường");
        }
        int headN = 0, winN = 0, doorN = 0, missN = 0, roomN = 0, emptyN = 0, noBoundN = 0;
        double roomAreaSum = 0; string msg = null;
        if (plan != null)
        {
            var hs = new List<Entity>();
            foreach (var kv in plan.Heads)
            {
                double cx = X(kv.Key[0]), cy = Y(kv.Key[1]), rad = kv.Key[2] * unitPerPx;
                hs.AddRange(AxisHead(doc, cx, cy, kv.Value.Text, rad, kv.Value.H * unitPerPx, 0.12 * rad, 0));
                headN++;
            }
            if (hs.Count > 0) c.Ed.AddEntities(hs, "Đầu trục");
            // Openings of kind Exit are only counted, for the summary.
            emptyN = plan.Opens.Count(o => o.Kind == TrOpen.Exit);
            if (ktWalls.Count > 0)
            {
                // placed holds doors, windows and failures in that order; an exception message is
                // kept in msg for the summary.
                try { int[] placed = TracePlaceOpens(c, plan, ktWalls, X, Y, unitPerPx, out msg); doorN = placed[0]; winN = placed[1]; missN = placed[2]; }
                catch (Exception e) { msg = e.Message; }
                // phòng: từ các tường thuộc tường KT đã dựng cùng phần lấp
                try
                {
                    // Room detection uses the wall rectangles whose centre lies in a built wall
                    // face plus the fills; thk / scale is the wall thickness in pixels.
                    var wds = res.Walls.Where(w => ktWalls.Any(kv => TrInFace(kv.Value, X((w[0] + w[2]) / 2), Y((w[1] + w[3]) / 2))))
                        .Concat(plan.Fills).ToList();
                    roomN = TraceRooms(c, wds, res.W, res.H, scale, thk / scale, X, Y, out roomAreaSum, out noBoundN);
                }
                catch (Exception e) { c.Note("Dò phòng: " + e.Message); }
            }
        }
        // A single summary note, whose parts depend on the mode, on whether OCR ran and on the
        // counts above.
        c.Note($"Vector hóa {Path.GetFileName(path)}" + (mmpp > 0 ? $" (tỉ lệ theo số kích thước: 1 điểm ảnh = {mmpp.ToString("0.##", ci)} mm, {sup} / {tot} số khớp)" : "") + $": {linesN} đường ({res.Diagonal} xiên) + {arcsN} cung (lớp VEC-NET)" + (kt ? $", {ktWallN} tường KT dày ~{thk.ToString("0", ci)} (lớp KT-TUONG, KT_QTY tầng T1 cao 3000 — sửa bằng GCAO{(frameN > 0 ? $"; {frameN} khung tờ để lại lớp VEC-TUONG" : "")}), {doorN} cửa đi + {winN} cửa sổ thư viện" + (missN > 0 ? $" ({missN} ô không đặt được: {msg})" : "") + (emptyN > 0 ? $", {emptyN} ô trống" : "") + $", {roomN} phòng {roomAreaSum.ToString("0.##", ci)} m² (KT-BIEN-PHONG + nhãn, đổi tên bằng hộp Thuộc tính / PHONG)" + (noBoundN > 0 ? $", {noBoundN} vùng không dò được biên" : "") + (headN > 0 ? $", {headN} đầu trục (KT-TRUC)" : "") : $", {wallN} đường bao tường (lớp VEC-TUONG)") + (dashN > 0 ? $", {dashN} trục chấm gạch (lớp {(kt ? "KT-TRUC" : "VEC-TRUC")})" : "") + (hiddenN > 0 ? $", {hiddenN} nét đứt (lớp VEC-KHUAT)" : "") + $"; nét mảnh ~{(res.LineThick * unitPerPx).ToString("0.#", ci)}; bỏ {res.Dropped} cụm nhỏ (chữ, ký hiệu); phủ {(res.Covered * 100).ToString("0", ci)} % điểm ảnh tối" + (RasterTrace.Ocr == null ? " — chữ chưa chuyển (bản này chưa có nhận dạng chữ)" : words == null ? " — nhận dạng chữ không chạy được" : $"; {textN} chữ / số (lớp VEC-CHU)" + (wSkip > 0 ? $", bỏ {wSkip} chữ" + (ocrLang != null && !ocrLang.StartsWith("vi", StringComparison.OrdinalIgnoreCase) ? $" (máy chỉ có gói nhận dạng {ocrLang} — chữ tiếng Việt cần thêm ngôn ngữ Tiếng Việt trong Cài đặt Windows › Thời gian và ngôn ngữ › Ngôn ngữ)" : " không rõ") : "")) + ". IMAGEATTACH ảnh gốc làm nền để soát / vẽ tiếp.");
        // The zoom is deferred and covers the traced area from the insertion point to its
        // top-right corner.
        c.Later(() => c.ZoomWindow(ox, oy, X(res.W), oy + H * unitPerPx));
    }

    /// <summary>
    /// The loop is a flat x, y array; a trailing odd value is ignored because of the i + 1 bound.
    /// </summary>
    static LwPolyline TracePoly(double[] loop, Layer l)
    {
        var lw = new LwPolyline { IsClosed = true, Layer = l };
        for (int i = 0; i + 1 < loop.Length; i += 2) lw.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(loop[i], loop[i + 1])));
        return lw;
    }

    /// <summary>Đưa số tính được về con số dựng đẹp (1:50, 1:75, 1:100 …).</summary>
    static double SnapScale(double n)
    {
        // A value within 4 % of a listed scale snaps to it; for example, 48.5 gives 50, while 60
        // is more than 4 % from both 50 and 75 and rounds to 60.
        double[] vals = { 1, 2, 5, 10, 20, 25, 50, 75, 100, 125, 150, 200, 250, 300, 400, 500, 750, 1000, 1250, 1500, 2000, 2500, 5000 };
        foreach (var v in vals) if (Math.Abs(n / v - 1) <= 0.04) return v;
        return Math.Round(n);
    }

    /// <summary>Bề mặt là một khung tờ giấy: đúng hai vòng gần như hình chữ nhật, khung trong chiếm ≥ 60 % khung ngoài, và có bề mặt khác nằm trong khung trong.</summary>
    static bool TraceFrame(AcisWriter.Face f, List<AcisWriter.Face> all)
    {
        // bb gives the bounds (min x, min y, max x, max y), and se gives the shoelace area. Each
        // loop must fill at least 95 % of its bounds, the larger box is treated as the outer one,
        // and some other face's first vertex must lie strictly inside the inner box.
        if (f.Loops.Count != 2) return false;
        Func<double[], double[]> bb = l => { int n = l.Length / 2; return new [] { Enumerable.Range(0, n).Min(i => l[2 * i]), Enumerable.Range(0, n).Min(i => l[2 * i + 1]), Enumerable.Range(0, n).Max(i => l[2 * i]), Enumerable.Range(0, n).Max(i => l[2 * i + 1]) }; };
        Func<double[], double> se = l => { int n = l.Length / 2; double s = 0; for (int i = 0; i < n; i++) { int j = (i + 1) % n; s += l[2 * i] * l[2 * j + 1] - l[2 * j] * l[2 * i + 1]; } return Math.Abs(s) / 2; };
        foreach (var l in f.Loops) { var b = bb(l); if (se(l) < 0.95 * (b[2] - b[0]) * (b[3] - b[1])) return false; }
        var a = bb(f.Loops[0]); var bi = bb(f.Loops[1]);
        if ((a[2] - a[0]) * (a[3] - a[1]) < (bi[2] - bi[0]) * (bi[3] - bi[1])) { var t = a; a = bi; bi = t; }   // a = vòng ngoài
        if ((bi[2] - bi[0]) * (bi[3] - bi[1]) < 0.6 * (a[2] - a[0]) * (a[3] - a[1])) return false;         // vòng trong quá nhỏ so với vòng ngoài
        return all.Any(g => !ReferenceEquals(g, f) && g.Loops.Count > 0 && g.Loops[0].Length >= 2
            && g.Loops[0][0] > bi[0] && g.Loops[0][0] < bi[2] && g.Loops[0][1] > bi[1] && g.Loops[0][1] < bi[3]);
    }

    /// <summary>Dày tường: trung vị chiều ngắn của các mảng tường (tính theo chiều dài), đưa về chiều dày chuẩn gần nhất nếu lệch ≤ 12 %, không thì làm tròn bội 10; không có tường → 200.</summary>
    static double TraceWallThick(RasterTrace.Result r, double mmPerPx)
    {
        // t is the short side in millimetres and l the long side in pixels, which serves as a
        // weight. For example, walls (t 190, l 100) and (t 210, l 300) give half = 200, so the
        // median is 210. That is closest in ratio to 220 (about 4.5 % off), so 220 is returned. A
        // median of 500 is 25 % from 400 and is rounded to 500 instead, with 10 as the floor.
        var ds = r.Walls.Select(w => new { t = Math.Min(w[2] - w[0], w[3] - w[1]) * mmPerPx, l = Math.Max(w[2] - w[0], w[3] - w[1]) }).OrderBy(x => x.t).ToList();
        if (ds.Count == 0) return 200;
        // med starts at the first thickness so it has a value even if the cumulative length never
        // reaches half, as when every length is zero.
        double half = ds.Sum(x => x.l) / 2, cum = 0, med = ds[0].t;
        foreach (var x in ds) { cum += x.l; if (cum >= half) { med = x.t; break; } }
        double snap = new double[] { 100, 110, 150, 200, 220, 250, 300, 330, 400 }.OrderBy(s => Math.Abs(med / s - 1)).First();
        return Math.Abs(med / snap - 1) <= 0.12 ? snap : Math.Max(10, Math.Round(med / 10) * 10);
    }
}
