// UTF-8
// Dalmerix Studio -- BỘ ĐÁNH DẤU (markup) & nhập đánh dấu PDF.
//  * LORLEFEN_MARKUP: thẻ XDATA {"v1", id, num, type, text, author, date, state, source} gắn vào
//    từng thực thể thường (Cloud = LwPolyline vòng mây, không phải xóa phần giữa).
//  * STATE: 0 Mở (màu DXF 1) · 1 Trả lời/Đang xem (2) · 2 Giải quyết/Đã giải quyết (6) · 3 Chấp nhận/Hoàn thành (3).
//  * MARKUPIMPORT: PDF markup annotations -> cloud LwPolyline (LORLEFEN-DANHDAU) + nền PDF tham chiếu (gắn DXF);
//    mỗi lần nhập nhớ điểm đặt+tỉ lệ; lần sau nhập PDF cùng tệp → dùng lại (cùng tọa độ), có thể CĂN BẰNG
//    hai cặp điểm (nguồn→đích) ĐÚNG mọi đối tượng đã nhập → cập nhật vị trí & tạo lại nền.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using TorvoLia;
using XY = CSMath.XY;
using XYZ = CSMath.XYZ;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        public class MarkupInfo
        {
            public string Id, Type, Text, Author, Date, Source;
            public int Num, State;
            public List<Entity> Ents = new List<Entity>();
            public double[] Box;       // [minX,minY,maxX,maxY]
        }

        /// <summary>
        /// Builds one MarkupInfo per XDATA id by scanning every entity in doc.Entities. Entities
        /// whose MarkupApp values number fewer than nine, or whose first value is not "v1", are
        /// skipped. The first entity seen with an id supplies every field; later entities with the
        /// same id only join Ents and widen Box. The result is ordered by Num.
        /// </summary>
        public static List<MarkupInfo> Markups(CadDocument doc)
        {
            Dictionary<string, MarkupInfo> by = new Dictionary<string, MarkupInfo>();
            foreach (Entity e in doc.Entities)
            {
                List<object> vals = Kx.Values(e, MarkupApp);
                if (vals.Count < 9 || !Equals(vals[0], "v1")) continue;
                string id = Convert.ToString(vals[1]);
                MarkupInfo m;
                // Fields are read from the first tagged entity only, so differing tags on later
                // entities with the same id are ignored.
                if (!by.TryGetValue(id, out m))
                    by[id] = m = new MarkupInfo
                    {
                        Id = id, Num = Convert.ToInt32(vals[2], CultureInfo.InvariantCulture),
                        Type = Convert.ToString(vals[3]), Text = Convert.ToString(vals[4]),
                        Author = Convert.ToString(vals[5]), Date = Convert.ToString(vals[6]),
                        State = Convert.ToInt32(vals[7], CultureInfo.InvariantCulture),
                        Source = Convert.ToString(vals[8]),
                    };
                m.Ents.Add(e);
                // Box is the union of all member extents; for example [0,0,10,5] and [8,-2,12,4]
                // give [0,-2,12,5]. Entities for which KtModel.Box returns null leave Box
                // unchanged, so Box stays null if none of them has extents.
                double[] bb = KtModel.Box(e);
                if (bb != null)
                    m.Box = m.Box == null ? (double[])bb.Clone() : new[] {
                        Math.Min(m.Box[0], bb[0]), Math.Min(m.Box[1], bb[1]),
                        Math.Max(m.Box[2], bb[2]), Math.Max(m.Box[3], bb[3]) };
            }
            // Num comes from the tag, so the list follows markup numbering rather than entity
            // order in the drawing.
            return by.Values.OrderBy(m => m.Num).ToList();
        }

        // ---------- tạo đánh dấu (Cloud = LwPolyline vòng mây) ----------

        static Layer MarkupLayer(CadDocument doc)
        {
            // Returns the shared markup layer, creating it on first use with colour 1 and plotting
            // off, so all markup geometry and underlays land on one layer.
            Layer l;
            if (doc.Layers.TryGetValue("LORLEFEN-DANHDAU", out l)) return l;
            l = new Layer("LORLEFEN-DANHDAU"); l.Color = new ACadSharp.Color(1);
            l.PlotFlag = false;                        // mặc định loại khỏi in (markup là lớp bản vẽ)
            doc.Layers.Add(l);
            return l;
        }

        /// <summary>
        /// Only states 1, 2 and 3 have fixed colours; 0 and any other value fall through to orig.
        /// </summary>
        static ACadSharp.Color StateColor(int st, ACadSharp.Color orig)
        {
            switch (st)
            {
                case 1: return new ACadSharp.Color(2);   // Trả lời/Đang xem = vàng (CAD)
                case 2: return new ACadSharp.Color(6);   // Giải quyết = tím
                case 3: return new ACadSharp.Color(3);   // Hoàn thành = xanh lá
            }
            return orig;                                 // 0 Mở = giữ màu gốc
        }

        /// <summary>
        /// Writes the nine values in the same order Markups reads them back: version, id, number,
        /// type, text, author, date, state, source. Null strings are stored as empty strings, and
        /// the text is passed through Trunc.
        /// </summary>
        static void TagMarkup(Entity e, string id, int num, string type, string text,
                              string author, string date, int state, string src)
        {
            Kx.Set(e, MarkupApp, new object[] { "v1", id, (short)num, type ?? "",
                Trunc(text), author ?? "", date ?? "", (short)state, src ?? "" });
        }

        // XDATA giới hạn ~254 ký tự/chuỗi → cắt ngắn nội dung dài (bản vẽ PDF nặng markup)
        static string Trunc(string s) { s = s ?? ""; return s.Length > 240 ? s.Substring(0, 240) : s; }

        /// <summary>
        /// Case-insensitive mapping: the four listed statuses become state 3 and everything else,
        /// including null, becomes 0, so a PDF import never yields states 1 or 2.
        /// </summary>
        static int StateOfPdf(string s)
        {
            s = (s ?? "").ToLowerInvariant();
            if (s == "accepted" || s == "completed" || s == "rejected" || s == "cancelled") return 3;
            return 0;
        }

        // Dựng hình cho một markup: cloud (vòng mây) + đường thẳng/mũi tên, và tùy chọn ghi chú.
        // paths: đỉnh PDF đã đổi sang tọa độ bản vẽ (mảng x1,y1,x2,y2,...); box: hộp gốc [minX,minY,maxX,maxY].
        static List<Entity> MarkupEnts(CadDocument doc, List<double[]> paths, double[] box,
                                       bool cloudy, ACadSharp.Color col, string label, double h)
        {
            // Each path becomes one LwPolyline on the markup layer in colour col. A circle is
            // added only when there are no paths, and an MText only when a label is given; both
            // require box.
            List<Entity> outs = new List<Entity>();
            Layer lay = MarkupLayer(doc);
            foreach (double[] pth in paths)
            {
                int n = pth.Length / 2;
                // A path with fewer than two points cannot form a segment and produces no entity.
                if (n < 2) continue;
                // A path counts as closed when it has more than three points and its last point
                // equals its first within 1e-9. The repeated last vertex is then dropped through
                // lim; for example, a five-point rectangle becomes four closed vertices.
                bool closed = n > 3 && Math.Abs(pth[0] - pth[2 * n - 2]) < 1e-9
                                    && Math.Abs(pth[1] - pth[2 * n - 1]) < 1e-9;
                List<XY> v2 = new List<XY>();
                int lim = closed ? n - 1 : n;
                for (int i = 0; i < lim; i++) v2.Add(new XY(pth[2 * i], pth[2 * i + 1]));
                LwPolyline pl = null;
                if (closed && cloudy)
                {
                    // The cloud arc size is one twentieth of the closed perimeter; for example, a
                    // 10 by 5 rectangle has perimeter 30 and gets an arc size of 1.5.
                    double per = 0;
                    for (int i = 0; i < v2.Count; i++)
                    { XY a = v2[i], b = v2[(i + 1) % v2.Count]; per += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)); }
                    pl = Cloud(v2, per / 20, false);
                }
                // The plain polyline is the fallback for open paths, for non-cloudy annotations,
                // and for when Cloud returns null.
                if (pl == null)
                {
                    pl = new LwPolyline { IsClosed = closed };
                    foreach (XY q in v2) pl.Vertices.Add(new LwPolyline.Vertex(q));
                }
                pl.Layer = lay; pl.Color = col;
                outs.Add(pl);
            }
            // For a text-only markup, the circle is centred on the box's top-left corner (minX,
            // maxY) with a radius of 0.8 of the text height.
            if (paths.Count == 0 && box != null)       // chỉ có ghi chú → một vòng tròn nhỏ
            {
                Circle ci = new Circle { Center = new XYZ(box[0], box[3], 0), Radius = h * 0.8,
                                         Layer = lay, Color = col };
                outs.Add(ci);
            }
            if (!string.IsNullOrEmpty(label) && box != null)
            {
                // Both CRLF and LF become the MText paragraph code \P. The text sits 0.6h above
                // the box's top-left corner. Its width is the larger of 30h and the box width.
                MText t = new MText { Value = label.Replace("\r\n", @"\P").Replace("\n", @"\P"), Height = h,
                    InsertPoint = new XYZ(box[0], box[3] + h * 0.6, 0),
                    AttachmentPoint = AttachmentPointType.BottomLeft,
                    RectangleWidth = Math.Max(h * 30, box[2] - box[0]), Layer = lay, Color = col };
                t.LineSpacingStyle = LineSpacingStyleType.AtLeast; t.LineSpacing = 1.0;
                outs.Add(t);
            }
            return outs;
        }

        // đổi trạng thái một markup: sửa thẻ XDATA + màu của mọi thành phần
        public static void SetMarkupState(CadEditor ed, MarkupInfo m, int st)
        {
            // Runs as a single undoable edit. Each entity keeps its own type, text, author, date
            // and source, but is retagged with m.Id, m.Num and the new state. Entities holding
            // fewer than nine values are left untouched. Because orig is colour 1, state 0 resets
            // entities to colour 1 instead of restoring any earlier colour.
            ed.EditProps(m.Ents, e =>
            {
                List<object> vs = Kx.Values(e, MarkupApp).ToList();
                if (vs.Count < 9) return;
                TagMarkup(e, m.Id, m.Num, Convert.ToString(vs[3]), Convert.ToString(vs[4]),
                          Convert.ToString(vs[5]), Convert.ToString(vs[6]), st, Convert.ToString(vs[8]));
                e.Color = StateColor(st, new ACadSharp.Color(1));   // "tô màu" đúng nghĩa: lây màu CAD
            }, "Trạng thái đánh dấu #" + m.Num);
        }

        // cỡ chữ/mềm cloud theo đơn vị hiện tại (mm trên giấy)
        static double MarkupH(ScriptCtx c)
        {
            // In model space, the 2.5 base size is multiplied by the document scale from
            // KtDoors.KtScale; elsewhere it is used as is.
            return 2.5 * (c.Ed.Space == c.Doc.ModelSpace ? KtDoors.KtScale(c.Doc) : 1.0);
        }

        /// <summary>
        /// Each yielded Ask waits for user input, and c.R then holds the answer. A None answer ends
        /// the command without changing the drawing.
        /// </summary>
        static IEnumerable<Ask> MarkupAdd(ScriptCtx c)
        {
            yield return c.Point("THÊM ĐÁNH DẤU: góc thứ nhất");
            if (c.R.None) yield break;
            XY p1 = c.R.P;
            Ask get2 = c.Point("góc đối diện", p1);
            // The rubber band draws the rectangle from p1 to the cursor while the second corner is
            // being picked.
            get2.Rubber = (x, y) => RectSegs(p1.X, p1.Y, x, y);
            yield return get2;
            if (c.R.None) yield break;
            XY p2 = c.R.P;
            yield return c.Text("nội dung");
            if (c.R.None) yield break;
            string note = (c.R.Text ?? "").Trim();
            List<MarkupInfo> olds = Markups(c.Doc);
            // The new number is one above the highest existing number, not one above the count;
            // for example, existing numbers 1, 2 and 5 give 6.
            int num = olds.Count == 0 ? 1 : olds.Max(q => q.Num) + 1;
            // Normalising the corners gives the same box whichever direction the user dragged.
            double minx = Math.Min(p1.X, p2.X), miny = Math.Min(p1.Y, p2.Y),
                   maxx = Math.Max(p1.X, p2.X), maxy = Math.Max(p1.Y, p2.Y);
            // The five-point path repeats its first corner, so MarkupEnts treats it as closed and
            // draws it as a cloud.
            List<Entity> outs = MarkupEnts(c.Doc, new List<double[]> {
                new[] { minx, miny, maxx, miny, maxx, maxy, minx, maxy, minx, miny } },
                new[] { minx, miny, maxx, maxy }, true, new ACadSharp.Color(1),
                "#" + num + " " + note, MarkupH(c));
            // A 12-character id is taken from a GUID. All entities of this markup share it, which
            // is how Markups groups them back together.
            string id = Guid.NewGuid().ToString("N").Substring(0, 12);
            string author = Environment.UserName;
            string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // Manual markups start in state 0 with type Cloud and an empty source, which keeps
            // them apart from PDF imports whose ids begin with "pdf:".
            foreach (Entity e in outs) TagMarkup(e, id, num, "Cloud", note, author, date, 0, "");
            c.Ed.AddEntities(outs, "Đánh dấu #" + num);
            c.Note("Đã thêm đánh dấu #" + num);
        }

        // --- vị trí đặt nền PDF: nhớ theo "tệp|trang" ngay trên bản vẽ ---
        static string PlaceKey(string pkey) { return "P" + ((uint)pkey.GetHashCode()).ToString("X8"); }

        /// <summary>
        /// Looks in the root dictionary entry for the first XRecord with at least five entries
        /// whose first value equals pkey. It returns the next four entries as doubles, or null when
        /// no such entry or record exists.
        /// </summary>
        static double[] PlacementOf(CadDocument doc, string pkey)
        {
            CadDictionary pr;
            if (!doc.RootDictionary.TryGetEntry("LORLEFEN_DANHDAU_PDF", out pr)) return null;
            foreach (XRecord rec in pr.OfType<XRecord>())
            {
                List<XRecord.Entry> e = rec.Entries.ToList();
                if (e.Count < 5 || Convert.ToString(e[0].Value) != pkey) continue;
                return e.Skip(1).Take(4)
                        .Select(z => Convert.ToDouble(z.Value, CultureInfo.InvariantCulture))
                        .ToArray();                  // x, y, k, rot(rad)
            }
            return null;
        }

        /// <summary>
        /// Runs in three phases: pick the file and page, fix the placement and scale, then create
        /// geometry for new annotations with an optional PDF underlay. After entities are added,
        /// the user may align everything from this file and page with two point pairs. The
        /// placement is stored so that a later import of the same file and page can reuse it.
        /// </summary>
        static IEnumerable<Ask> MarkupImportFlow(ScriptCtx c, string file)
        {
            // --- 1) tệp + trang ---
            file = file ?? PendingMarkupPdf;
            // The pending path is cleared as soon as it is taken, so a later run of the command
            // does not pick it up again.
            PendingMarkupPdf = null;
            if (file == null)
            {
                // With a UI, a file dialog is shown and cancelling it ends the command. Without a
                // UI, the path is typed in, and surrounding quotes are stripped.
                if (Dlg.HasUi)
                {
                    FilePick fp = new FilePick
                    {
                        Filter = Lang.T("Tệp PDF (*.pdf)|*.pdf"),
                        Title = Lang.T("PDF có ghi chú review (MARKUPIMPORT)")
                    };
                    if (!Dlg.PickOpen(fp)) yield break;
                    file = fp.FileName;
                }
                if (file == null)
                {
                    yield return c.Text("tệp PDF có ghi chú review");
                    if (c.R.None) yield break;
                    file = (c.R.Text ?? "").Trim().Trim('"');
                }
            }
            if (!File.Exists(file)) { c.Note("Không có tệp " + file); yield break; }
            // Page 0 is read first to learn the page count. An error there only stops the command
            // when no pages were found.
            PdfVector.PdfAnnotPage head = PdfVector.ReadAnnots(file, 0);
            if (head.Error != null && head.Pages == 0) { c.Note("Không đọc được PDF: " + head.Error); yield break; }
            int page = 0;
            if (head.Pages > 1)
            {
                yield return c.Number("trang (1…" + head.Pages + ")", 1);
                if (c.R.None) yield break;
                // The 1-based page entry is clamped to a valid index; for example, 7 in a
                // five-page file gives index 4, and 0 gives index 0.
                page = Math.Max(0, Math.Min(head.Pages - 1, (int)c.R.Num - 1));
            }
            // Page 0 reuses the annotations already read instead of parsing the file again.
            PdfVector.PdfAnnotPage ap = page == 0 ? head : PdfVector.ReadAnnots(file, page);
            if (ap.Error != null) { c.Note("Không đọc được trang: " + ap.Error); yield break; }
            if (ap.Items.Count == 0) { c.Note("Trang " + (page + 1) + " không có ghi chú review"); yield break; }

            // --- 2) vị trí/tỉ lệ: dùng lại nếu có ---
            PdfVecPage vp = PdfVector.Read(file, page);   // viewBox + VpUnits
            // u converts PDF units to drawing units. VpUnits is used when positive; otherwise
            // PdfUnitScale is divided by the 72 points per inch of PDF.
            double u = vp != null && vp.VpUnits > 0 ? vp.VpUnits : PdfUnitScale(c.Doc) / 72.0;
            // The key holds only the file name and 1-based page, so identically named files in
            // different folders share one stored placement.
            string pkey = Path.GetFileName(file) + "|" + (page + 1);
            double[] placed = PlacementOf(c.Doc, pkey);
            double rot = 0;
            if (placed != null)
            {
                yield return c.Key("dùng lại vị trí đã đặt cho " + Path.GetFileName(file) + " trang " + (page + 1) + "? [Y có / N đặt lại]", "Y N", "Y");
                if (c.R.None) yield break;
            }
            XY at; double sc;
            // When no placement is stored, the condition stops before reading c.R.Key, so an
            // earlier answer cannot trigger reuse.
            if (placed != null && c.R.Key != "N")
            {
                at = new XY(placed[0], placed[1]); sc = placed[2]; rot = placed[3];
            }
            else
            {
                yield return c.Point("điểm đặt góc trái dưới trang PDF (" + ap.Items.Count + " ghi chú)");
                if (c.R.None) yield break;
                at = c.R.P;
                yield return c.Number("tỉ lệ (1 = cỡ thật trên giấy; PDF in 1:100 từ Mô hình → 100)", c.Mem("markup_k", 1.0));
                if (c.R.None) yield break;
                // A scale that is not positive becomes 1. The value is remembered as the next
                // default; for example, u = 0.5 and k = 100 give sc = 50.
                double k = c.R.Num > 0 ? c.R.Num : 1;
                c.SetMem("markup_k", k);
                sc = u * k;
            }

            // tùy chọn: gắn luôn trang PDF làm nền tham chiếu (mặc định theo lần trước, lần đầu KHÔNG).
            yield return c.Key("gắn trang PDF làm nền tham chiếu (lớp đánh dấu, không in)? [Y có / N không]", "Y N", TorvoLia.UiMem.Get("markup_bg") ?? "N");
            if (c.R.None) yield break;
            bool bg = c.R.Key == "Y";
            // The underlay answer is saved and offered as the default next time.
            TorvoLia.UiMem.Set("markup_bg", bg ? "Y" : "N");

            List<MarkupInfo> olds = Markups(c.Doc);
            // Existing ids are used to recognise annotations that were already imported. Markups
            // groups by id, so the dictionary keys are unique.
            Dictionary<string, MarkupInfo> by = olds.ToDictionary(m => m.Id, m => m);
            int num = olds.Count == 0 ? 1 : olds.Max(m => m.Num) + 1, added = 0, upd = 0;
            // The label height scales with sc, so text stays in proportion to the placed page.
            double h = 7.086614173228347 * sc;
            List<Entity> outs = new List<Entity>();
            string src = file;
            // W rotates PDF coordinates by rot, scales them by sc and shifts them to at; for
            // example, with rot = 0, sc = 2 and at = (100, 50), the point (10, 20) maps to (120,
            // 90).
            double cr = Math.Cos(rot), sr = Math.Sin(rot);
            Func<double, double, XY> W = (x, y) => new XY(at.X + (x * cr - y * sr) * sc,
                                                          at.Y + (x * sr + y * cr) * sc);
            foreach (PdfVector.PdfAnnot a in ap.Items)
            {
                // The id ties an annotation to its file name, page and annotation id, so
                // re-importing finds it. If longer than 200 characters, only the last 200 are
                // kept.
                string id = ("pdf:" + Path.GetFileName(file) + ":" + (page + 1) + ":" + a.Id);
                if (id.Length > 200) id = id.Substring(id.Length - 200);
                int st = StateOfPdf(a.State);
                MarkupInfo have;
                if (by.TryGetValue(id, out have))
                {
                    // An already imported annotation is never redrawn. Its state is only raised
                    // when the PDF now reports a completed status (3).
                    if (have.State != st && st == 3) { SetMarkupState(c.Ed, have, st); upd++; }
                    continue;
                }
                List<double[]> paths = a.Paths.Select(p =>
                {
                    double[] q = new double[p.Length];
                    // Coordinates are transformed in x,y pairs; a trailing unpaired value stays 0.
                    for (int i = 0; i + 1 < p.Length; i += 2)
                    { XY s = W(p[i], p[i + 1]); q[i] = s.X; q[i + 1] = s.Y; }
                    return q;
                }).ToList();
                double[] box = null;
                if (a.Rect != null)
                {
                    // All four rectangle corners are transformed before taking the minimum and
                    // maximum, so under rotation the box is the axis-aligned bounds of the turned
                    // rectangle.
                    XY[] cs = { W(a.Rect[0], a.Rect[1]), W(a.Rect[2], a.Rect[1]),
                                W(a.Rect[2], a.Rect[3]), W(a.Rect[0], a.Rect[3]) };
                    box = new[] { cs.Min(q => q.X), cs.Min(q => q.Y), cs.Max(q => q.X), cs.Max(q => q.Y) };
                }
                // Completed annotations are drawn in colour 3. Otherwise the PDF's 0 to 1 RGB
                // components are scaled to bytes (0.5 becomes 128), and colour 1 is used when the
                // annotation has no colour.
                ACadSharp.Color col = st == 3 ? new ACadSharp.Color(3)
                    : (a.HasColor ? new ACadSharp.Color((byte)Math.Round(a.R * 255), (byte)Math.Round(a.G * 255), (byte)Math.Round(a.B * 255))
                                  : new ACadSharp.Color(1));
                string lab = "#" + num + (a.Text.Length > 0 ? " " + a.Text : " (" + a.Type + ")") + (a.Author.Length > 0 ? " — " + a.Author : "");
                List<Entity> olds2 = MarkupEnts(c.Doc, paths, box, a.Cloudy, col, lab, h);
                // Every entity of the annotation is tagged with the same id and number, with the
                // full file path as source.
                foreach (Entity e in olds2) TagMarkup(e, id, num, a.Type, a.Text, a.Author, a.Date, st, src);
                outs.AddRange(olds2);
                // Numbers advance only for newly created annotations, continuing after the highest
                // existing number.
                num++; added++;
            }
            PdfUnderlay ul = null;       // thêm nền PDF nếu trang này chưa có
            // An underlay already tagged with this pkey blocks a second one, even when the user
            // answered Y.
            bool hadul = c.Doc.Entities.OfType<PdfUnderlay>().Any(x => Kx.Has(x, "LORLEFEN_MARKUP_NEN")
                && Convert.ToString(Kx.Values(x, "LORLEFEN_MARKUP_NEN").FirstOrDefault()) == pkey);
            if (bg && !hadul)
            {
                ul = new PdfUnderlay(PdfDefinitionFor(c.Ed, Path.GetFullPath(file), page + 1));
                ul.InsertPoint = new XYZ(at.X, at.Y, 0);
                ul.Rotation = rot;
                // sc is in drawing units per PDF point, so it is multiplied by 72 for the underlay
                // scale.
                ul.XScale = ul.YScale = ul.ZScale = sc * 72;
                ul.Flags = UnderlayDisplayFlags.ClippingOn | UnderlayDisplayFlags.ShowUnderlay | UnderlayDisplayFlags.AdjustForBackground;
                ul.Layer = MarkupLayer(c.Doc);
                Kx.Set(ul, "LORLEFEN_MARKUP_NEN", new object[] { pkey });
                outs.Insert(0, ul);    // dưới cùng, để hình ảnh/ghi chú không bị che khi mở sau
            }
            // PDF không có annotation hoặc tất cả đã nhập trước → không ghi gì.
            if (outs.Count > 0)
                c.Ed.AddEntities(outs, "Nhập đánh dấu PDF");
            // The placement is saved even when nothing new was added, so a placement answer given
            // this time is kept.
            SavePlacement(c.Ed, pkey, at.X, at.Y, sc, rot);
            // Annotations neither added nor updated are reported as already present; for example,
            // 10 items with 6 added and 1 updated report 3.
            c.Note("MARKUPIMPORT: " + added + " ghi chú mới" + (upd > 0 ? ", " + upd + " cập nhật trạng thái" : "")
                 + (ap.Items.Count - added - upd > 0 ? ", " + (ap.Items.Count - added - upd) + " đã có" : "")
                 + " từ " + Path.GetFileName(file) + " trang " + (page + 1) + (ul != null ? " + nền PDF" : "") + " (lớp LORLEFEN-DANHDAU, không in)");
            // chưa nhập gì mới → không hỏi căn bằng hai điểm.
            if (outs.Count == 0) yield break;
            // --- 3) CĂN BẰNG HAI CẶP ĐIỂM: đưa cả nhóm đã nhập (gồm nền PDF)
            //        vào đúng chỗ: s1→d1, s2→d2 (xoay+dời+đổi tỉ lệ). ---
            yield return c.Key("căn bằng hai cặp điểm (điểm trên nền / đánh dấu → điểm đúng trên bản vẽ)? [Y có / N không]",
                               "Y N", "N");
            // Alignment is only offered after new entities were added, and proceeds only on an
            // explicit Y.
            if (c.R.None || c.R.Key != "Y") yield break;
            yield return c.Point("điểm NGUỒN thứ nhất (trên nền PDF / đánh dấu)");
            if (c.R.None) yield break;
            XY s1 = c.R.P;
            yield return c.Point("điểm ĐÍCH thứ nhất (đúng chỗ trên bản vẽ)", s1);
            if (c.R.None) yield break;
            XY d1 = c.R.P;
            yield return c.Point("điểm NGUỒN thứ hai");
            if (c.R.None) yield break;
            XY s2 = c.R.P;
            yield return c.Point("điểm ĐÍCH thứ hai", s2);
            if (c.R.None) yield break;
            XY d2 = c.R.P;
            // ss and dd are the source and target distances; if either is almost zero, no rotation
            // or scale can be derived.
            double ss = Math.Sqrt((s2.X - s1.X) * (s2.X - s1.X) + (s2.Y - s1.Y) * (s2.Y - s1.Y));
            double dd = Math.Sqrt((d2.X - d1.X) * (d2.X - d1.X) + (d2.Y - d1.Y) * (d2.Y - d1.Y));
            if (ss < 1e-9 || dd < 1e-9) { c.Note("Hai điểm trùng nhau — không căn"); yield break; }
            // aA is the turn from the source segment's direction to the target segment's, and kk
            // is the ratio of their lengths; for example, s1 (0,0), s2 (10,0), d1 (5,5) and d2
            // (5,25) give aA = 90 degrees and kk = 2.
            double aA = Math.Atan2(d2.Y - d1.Y, d2.X - d1.X) - Math.Atan2(s2.Y - s1.Y, s2.X - s1.X);
            double kk = dd / ss;
            // The transform is based at s1 and shifted by d1 - s1, so s1 lands on d1.
            Xf2 f = new Xf2 { Cos = Math.Cos(aA), Sin = Math.Sin(aA), Ang = aA, K = kk,
                              Bx = s1.X, By = s1.Y, Dx = d1.X - s1.X, Dy = d1.Y - s1.Y };
            // Every markup from this file and page is collected, including those from earlier
            // imports, together with the underlay tagged with pkey, so the whole group moves as
            // one.
            List<Entity> all = Markups(c.Doc).Where(m => m.Id.StartsWith("pdf:" + Path.GetFileName(file)
                                        + ":" + (page + 1) + ":", StringComparison.Ordinal))
                                       .SelectMany(m => m.Ents).ToList();
            all.AddRange(c.Doc.Entities.OfType<PdfUnderlay>().Where(x =>
                Convert.ToString(Kx.Values(x, "LORLEFEN_MARKUP_NEN").FirstOrDefault()) == pkey));
            c.Xform(all, f, "Căn đánh dấu PDF");
            // The stored origin, scale and rotation are updated with the alignment, so a later
            // import that reuses this placement lands in the aligned position.
            XY at2 = f.P(at);
            SavePlacement(c.Ed, pkey, at2.X, at2.Y, sc * kk, rot + aA);
            c.Note("Đã căn " + all.Count + " đối tượng (xoay " + F(aA * 180 / Math.PI)
                 + "°, tỉ lệ " + F(kk) + ") — lần nhập sau dùng lại vị trí này");
        }
    }
}
