/*
 * Runs interactive drawing commands as coroutines. Each command yields an Ask prompt and reads the
 * user's answer from c.R once it resumes. The quantity and wall commands keep their answers in
 * static fields (qsLayers, wrWall, wrDoor, wrFloor, wrH, wrDoorH) and offer them as defaults on
 * the next run, while PARKING keeps its settings through c.Mem/SetMem. The geometry commands build
 * entity lists on named layers and add each list through c.Ed.AddEntities with a label. The table
 * command either rewrites the existing tagged index table or creates a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Phần mở rộng của ScriptCmds: đường ngăn phòng, đường nối tờ, dãy ô đỗ xe,
/// vẽ thêm đối tượng theo mẫu, đếm đối tượng chọn, bảng danh mục tập bản vẽ,
/// bóc khối lượng theo lớp và nhận tường từ hatch.
/// </summary>
public static partial class ScriptCmds
{
    /// <summary>
    /// Each Reg call pairs a command name, a display title, a space-separated list of names and the
    /// coroutine that runs it.
    /// </summary>
    static void RegQs()
    {
        Reg("KLLOP", "KHỐI LƯỢNG THEO LỚP", "KLLOP BOCLOP KLTHEOLOP", QsLayerQty);
        Reg("NHANTUONG", "NHẬN TƯỜNG TỪ HATCH", "NHANTUONG NTNGOAI WALLFROMHATCH", QsWallRecog);
    }

    static System.Collections.Generic.IEnumerable<Ask> QsLayerQty(ScriptCtx c)
    {
        yield return c.Key("phạm vi đo [T = toàn bộ Model / C = chọn đối tượng]", "T C", "T");
        List<Entity> roots = null;
        if (c.R.Is("C"))
        {
            yield return c.Select("chọn các đối tượng cần đo (block được phá ảo để đo bên trong) rồi Enter");
            // A null selection is treated as empty, so both a cancelled pick and an empty pick end
            // with the same note.
            roots = c.R.Sel ?? new List<Entity>();
            if (roots.Count == 0) { c.Note("Không có đối tượng nào được chọn."); yield break; }
        }
        yield return c.Text("lớp cần bóc (Enter = " + (qsLayers == "" ? "mọi lớp" : qsLayers) + "; * ? được, nhiều lớp cách nhau dấu phẩy; - = mọi lớp)");
        // Enter or null text keeps the previous filter. "-" stores an empty string, which later
        // means no layer filter; any other answer is trimmed, so " A,B " becomes "A,B" and splits
        // into two patterns.
        if (!c.R.None && c.R.Text != null) qsLayers = c.R.Text.Trim() == "-" ? "" : c.R.Text.Trim();
        yield return c.Key("phá block để đo bên trong [C = có / K = không]", "C K", "C");
        // Blocks stays true unless the answer is K, so the default C and any other answer both
        // open blocks; Layers is null when no filter is set.
        var opt = new KtLayerQty.Opt { Blocks = !c.R.Is("K"), Layers = qsLayers == "" ? null : qsLayers.Split(',').ToList() };
        // roots is still null for scope T, so the whole Model entity list is measured instead.
        var res = KtLayerQty.Run(c.Doc, roots ?? c.Doc.Entities.ToList(), opt);
        if (res.Layers.Count == 0) { c.Note("Không có đối tượng nào trên lớp " + (qsLayers == "" ? "nào" : qsLayers) + "."); yield break; }
        string title = c.Ed.Cs.Scene.Title ?? "BanVe";
        // Builds the default file name from the scene title without its extension, or "BanVe" when
        // there is no title, plus a fixed suffix in DefaultOutDir().
        string path = System.IO.Path.Combine(DefaultOutDir(), TorvoLia.Cmds.SafeFile(System.IO.Path.GetFileNameWithoutExtension(title)) + "_KhoiLuongTheoLop.xlsx");
        string excel = path;
        // Without a UI the file goes straight to the default path; with a UI, cancelling the
        // dialog sets excel to null, so nothing is written but the text report still appears.
        if (Dlg.HasUi)
        {
            var dlg = new FilePick { Filter = "Excel (*.xlsx)|*.xlsx", FileName = System.IO.Path.GetFileName(path), Title = TorvoLia.Brand.Title("Lưu khối lượng theo lớp") };
            excel = Dlg.PickSave(dlg) ? dlg.FileName : null;
        }
        if (excel != null)
        {
            // The folder is created first so a missing output folder does not fail the save; any
            // exception becomes a note and clears excel, so the report and note leave out the
            // path.
            try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(excel)); TorvoLia.Xlsx.Save(excel, KtLayerQty.Sheets(res, title)); }
            catch (System.Exception ex) { c.Note("Không ghi được file: " + ex.Message + ". File có đang mở trong Excel không?"); excel = null; }
        }
        c.Report("Khối lượng theo lớp", KtLayerQty.Text(res) + (excel != null ? "\nExcel: " + excel : ""));
        // Label match counts appear only when the result carries quantity labels.
        c.Note(res.Layers.Count + " lớp, " + res.Entities + " đối tượng" + (res.Labels.Count > 0 ? "; nhãn khối lượng: " + res.LabelOk + " khớp / " + res.LabelBad + " lệch hoặc chưa kiểm được" : "") + (excel != null ? " → " + excel : ""));
        if (excel != null && Dlg.HasUi)
        {
            // Opening the saved file is best-effort; any failure is swallowed because the file
            // already exists.
            try { Dlg.Open(excel); } catch { }
        }
    }

    static System.Collections.Generic.IEnumerable<Ask> QsWallRecog(ScriptCtx c)
    {
        // Scope K (the default) asks for a window, T uses all of Model, and C uses a selection;
        // only K sets win.
        yield return c.Key("phạm vi [K = khung hai góc / T = toàn bộ Model / C = chọn đối tượng]", "K T C", "K");
        List<Entity> roots = null;
        double[] win = null;
        if (c.R.Is("C"))
        {
            yield return c.Select("chọn các đối tượng (block mặt bằng được phá ảo) rồi Enter");
            roots = c.R.Sel ?? new List<Entity>();
            if (roots.Count == 0) { c.Note("Không có đối tượng nào được chọn."); yield break; }
        }
        else if (!c.R.Is("T"))
        {
            yield return c.Point("góc thứ nhất của khung mặt bằng");
            if (c.R.None) yield break;
            double x0 = c.R.X, y0 = c.R.Y; XY p0 = c.R.P;
            yield return c.Point("góc đối diện", p0);
            if (c.R.None) yield break;
            // Normalises the two corners to {minX, minY, maxX, maxY} whatever the drag direction,
            // e.g. (100,500) then (0,0) gives {0,0,100,500}.
            win = new[] { System.Math.Min(x0, c.R.X), System.Math.Min(y0, c.R.Y), System.Math.Max(x0, c.R.X), System.Math.Max(y0, c.R.Y) };
        }
        yield return c.Text("lớp tường — hatch / đa tuyến kín (Enter = " + wrWall + "; * ?, dấu phẩy)");
        // A blank answer keeps wrWall; unlike the door layer, the wall layer cannot be cleared.
        if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) wrWall = c.R.Text.Trim();
        yield return c.Text("lớp cửa / cửa sổ để nối tường qua ô cửa (Enter = " + (wrDoor == "" ? "không nối" : wrDoor) + "; - = không nối)");
        // "-" turns door bridging off by storing "", which becomes a null DoorLayers below.
        if (!c.R.None && c.R.Text != null) wrDoor = c.R.Text.Trim() == "-" ? "" : c.R.Text.Trim();
        yield return c.Text("tầng (Enter = " + wrFloor + ")");
        if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) wrFloor = c.R.Text.Trim();
        yield return c.Number("chiều cao xây (mm — tới đáy dầm / sàn)", wrH);
        // Zero or negative numbers are ignored, so the previous height stays; the door height
        // below follows the same rule.
        if (!c.R.None && c.R.Num > 0) wrH = c.R.Num;
        yield return c.Number("cao ô cửa khi không có thẻ rộngXcao (mm)", wrDoorH);
        if (!c.R.None && c.R.Num > 0) wrDoorH = c.R.Num;
        var opt = new KtWallRecog.Opt
        {
            WallLayers = wrWall.Split(',').ToList(),
            DoorLayers = wrDoor == "" ? null : wrDoor.Split(',').ToList(),
            Window = win,
            Floor = wrFloor,
            Height = wrH,
            DoorH = wrDoorH,
        };
        var res = KtWallRecog.Analyze(c.Doc, roots ?? c.Doc.Entities.ToList(), opt);
        // Stops before any report when the result says the drawing is not in millimetres; UnitText
        // carries the explanation.
        if (res.NotMm) { c.Note("NHANTUONG: " + res.UnitText + "."); yield break; }
        if (res.Walls.Count == 0) { c.Note("Không thấy mảnh tường nào trên lớp " + wrWall + (win != null ? " trong khung" : "") + "."); yield break; }
        string rep = KtWallRecog.Text(res, opt);
        c.Report("Nhận tường", rep);
        // The report is shown first, and only then is the user asked to build; X stops and any
        // other answer builds.
        yield return c.Key(res.Walls.Count + " tường, " + res.Bridges.Count + " ô cửa — [D = dựng tường KT / X = thôi]", "D X", "D");
        if (c.R.Is("X")) yield break;
        var b = KtWallRecog.Build(c.Ed, res, opt);
        // The summary adds the unit text only when res.FixUnits is set, and the failed-opening
        // count only when it is non-zero.
        c.Note("Đã dựng " + b.Walls.Count + " tường KT (lớp KT-TUONG, KT_QTY tầng " + wrFloor + " cao " + wrH.ToString("0", KCI) + "), "
            + b.Openings + " lỗ mở theo thẻ cửa" + (b.OpenFail > 0 ? ", " + b.OpenFail + " ô không đặt được" : "")
            + (res.FixUnits ? "; " + res.UnitText : "") + ". Tính khối lượng: KLT / DGKL.");
        // Error lines are capped at 200 to keep the report bounded.
        if (b.Errors.Count > 0) c.Report("Nhận tường — chỗ cần xem", string.Join(System.Environment.NewLine, b.Errors.Take(200)));
    }

    // ==================== Revit-style batches 2 ====================

    static void RegRevit2()
    {
        Reg("ROOMSEPARATION", "ĐƯỜNG NGĂN PHÒNG", "ROOMSEPARATION NGANPHONG RSL", RoomSepCmd);
        Reg("MATCHLINE", "ĐƯỜNG NỐI TỜ", "MATCHLINE DUONGNOITO", MatchlineCmd);
        Reg("PARKING", "DÃY Ô ĐỖ XE", "PARKING BAIDOXE ODOXE", ParkingCmd);
    }

    static System.Collections.Generic.IEnumerable<Ask> RoomSepCmd(ScriptCtx c)
    {
        var pts = new List<XY>();
        bool closed = false;
        while (true)
        {
            // The keywords depend on the point count: UNDO needs at least one point and CLOSE at
            // least two. After the first point, only UNDO is offered.
            string keyw = pts.Count >= 2 ? "CLOSE UNDO" : pts.Count == 1 ? "UNDO" : null;
            var a = c.Point(pts.Count == 0 ? "ĐƯỜNG NGĂN PHÒNG: điểm đầu" : "điểm tiếp" + (pts.Count >= 2 ? " hoặc [Close khép / Undo bỏ điểm]" : " hoặc [Undo bỏ điểm]") + " <xong>",
                pts.Count > 0 ? pts[pts.Count - 1] : (XY?)null, keyw);
            yield return a;
            if (c.R.None) break;
            // UNDO on an empty list does nothing. Enter ends an open polyline, while CLOSE ends it
            // and marks it closed.
            if (c.R.Is("UNDO")) { if (pts.Count > 0) pts.RemoveAt(pts.Count - 1); }
            else if (c.R.Is("CLOSE")) { closed = true; break; }
            else pts.Add(c.R.P);
        }
        // Fewer than two points, for example Enter right after the first point, adds nothing.
        if (pts.Count < 2) { c.Note("Cần ít nhất hai điểm."); yield break; }
        var pl = new LwPolyline { IsClosed = closed };
        foreach (var p in pts) pl.Vertices.Add(new LwPolyline.Vertex(p));
        pl.Layer = KtWalls.EnsureLayer(c.Doc, "KT-NGAN-PHONG");
        c.Ed.AddEntities(new List<Entity> { pl }, "Đường ngăn phòng");
        c.Note("Đường ngăn phòng (lớp KT-NGAN-PHONG, không in) — PHONG / CNPH coi như tường khi dò biên phòng.");
    }

    static System.Collections.Generic.IEnumerable<Ask> MatchlineCmd(ScriptCtx c)
    {
        yield return c.Point("ĐƯỜNG NỐI TỜ: điểm đầu");
        if (c.R.None) yield break;
        XY p0 = c.R.P;
        yield return c.Point("điểm cuối", p0);
        if (c.R.None) yield break;
        XY p1 = c.R.P;
        // The line length is also used for the unit direction below, so a zero length is rejected
        // before any division.
        double L = System.Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
        if (L < 1e-6) { c.Note("Hai điểm trùng nhau."); yield break; }
        yield return c.Text("tờ phía TRÁI (theo chiều vẽ) — vd. KT-02", "", false);
        if (c.R.None) yield break;
        string left = (c.R.Text ?? "").Trim();
        yield return c.Text("tờ phía PHẢI", "", false);
        if (c.R.None) yield break;
        string right = (c.R.Text ?? "").Trim();
        var doc = c.Doc;
        var ly = KtWalls.EnsureLayer(doc, "KT-MATCHLINE");
        double sc = KtDoors.KtScale(doc);
        // Text height is 2.5 times the drawing scale, so a scale of 100 gives 250.
        double th = 2.5 * sc;
        double ux = (p1.X - p0.X) / L, uy = (p1.Y - p0.Y) / L;
        // The left normal of direction (ux,uy) is (−uy,ux). A line drawn left to right has normal
        // (0,1), so side +1 puts text above it.
        double nx = -uy, ny = ux; // pháp tuyến trái
        double ang0 = System.Math.Atan2(uy, ux);
        // Flips when the line points left, or points straight down. Drawing from (10,0) to (0,0)
        // gives ang0 = π and rot = 2π, so the labels stay readable instead of upside down.
        bool flip = System.Math.Cos(ang0) < -1e-9 || (System.Math.Abs(System.Math.Cos(ang0)) < 1e-9 && System.Math.Sin(ang0) < 0);
        double rot = flip ? ang0 + System.Math.PI : ang0;
        var es = new List<Entity>();
        es.Add(new ACadSharp.Entities.Line(new XYZ(p0.X, p0.Y, 0), new XYZ(p1.X, p1.Y, 0)) { Layer = ly, LineTypeScale = 1 });
        Func<string, double, TextEntity> mk = (txt, side) =>
        {
            // Places each label at the midpoint, shifted 1.2 text heights along the normal: side
            // +1 goes to the left of the drawing direction and −1 to the right.
            double mx = (p0.X + p1.X) / 2 + nx * side * th * 1.2, my = (p0.Y + p1.Y) / 2 + ny * side * th * 1.2;
            var t = new TextEntity { Value = txt, Height = th, Rotation = rot, Layer = ly, Style = KtDoors.KtTextStyle(doc), HorizontalAlignment = TextHorizontalAlignment.Center, VerticalAlignment = TextVerticalAlignmentType.Middle, InsertPoint = new XYZ(mx, my, 0) };
            // With centre/middle alignment the alignment point is the anchor, so it is set to the
            // same point as the insert point.
            t.AlignmentPoint = t.InsertPoint;
            return t;
        };
        // The left label is always added and names a sheet only if one was given; the right label
        // is added only when a sheet name was given.
        es.Add(mk("ĐƯỜNG NỐI" + (left.Length > 0 ? " — XEM TỜ " + left : ""), 1));
        if (right.Length > 0) es.Add(mk("ĐƯỜNG NỐI — XEM TỜ " + right, -1));
        c.Ed.AddEntities(es, "Đường nối tờ");
        c.Note("Đường nối tờ dài " + F(L) + " (lớp KT-MATCHLINE)");
    }

    static System.Collections.Generic.IEnumerable<Ask> ParkingCmd(ScriptCtx c)
    {
        // Stored defaults are 2500 × 5000 mm at 90°, with numbering kept as 1/0.
        double w = c.Mem("w", 2500), d = c.Mem("d", 5000), ang = c.Mem("ang", 90);
        bool num = c.Mem("num", 1) == 1;
        // Each keyword changes one setting and prompts again; a picked point leaves the loop, and
        // c.R.P becomes the row start.
        while (true)
        {
            yield return c.Point("DÃY Ô ĐỖ XE " + F(w) + " × " + F(d) + ", góc " + F(ang) + "°: điểm đầu dãy (mép lối xe) hoặc [Rong rộng / Sau sâu / Goc góc đỗ / So đánh số " + (num ? "bật" : "tắt") + "]", null, "RONG SAU GOC SO");
            if (c.R.None) yield break;
            if (c.R.Is("RONG")) { yield return c.Number("rộng ô (mm)", w); if (!c.R.None && c.R.Num > 0) { w = c.R.Num; c.SetMem("w", w); } }
            else if (c.R.Is("SAU")) { yield return c.Number("sâu ô (mm)", d); if (!c.R.None && c.R.Num > 0) { d = c.R.Num; c.SetMem("d", d); } }
            else if (c.R.Is("GOC")) { yield return c.Number("góc đỗ so với lối xe (độ, 30…90)", ang); if (!c.R.None && c.R.Num >= 30 && c.R.Num <= 90) { ang = c.R.Num; c.SetMem("ang", ang); } }
            else if (c.R.Is("SO")) { num = !num; c.SetMem("num", num ? 1 : 0); }
            else break;
        }
        XY p0 = c.R.P;
        yield return c.Point("điểm cuối dãy (theo mép lối xe)", p0);
        if (c.R.None) yield break;
        XY p1 = c.R.P;
        double L = System.Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
        if (L < 1e-6) { c.Note("Hai điểm trùng nhau."); yield break; }
        double ux = (p1.X - p0.X) / L, uy = (p1.Y - p0.Y) / L;
        yield return c.Point("bấm phía đặt ô đỗ (so với đường)");
        if (c.R.None) yield break;
        // The sign of the cross product with the row direction gives the side of the clicked
        // point; a point on the line counts as the left side (+1).
        double sideS = (c.R.X - p0.X) * -uy + (c.R.Y - p0.Y) * ux >= 0 ? 1 : -1;
        double nx = -uy * sideS, ny = ux * sideS; // hướng ra khỏi đường
        double a = ang * System.Math.PI / 180;
        double sn = System.Math.Sin(a), cs = System.Math.Cos(a);
        // The along-aisle width of one slanted stall: w = 2500 at 60° gives about 2886.8, and at
        // 90° it stays 2500.
        double pitch = w / sn;
        // Chiều "sâu" của ô
        double vx = ux * cs + nx * sn, vy = uy * cs + ny * sn;
        // For d = 5000 at 60° this is 2500; at 90° it is 0.
        double off = d * cs; // chiều sâu chiếu lên đường
        // Counts stalls so that the far corner of the last slanted stall stays within L; 1e-6
        // absorbs rounding. At L = 10000 and 90° this gives n = 4, and at 60° it gives
        // floor(7500/2886.8) = 2.
        int n = (int)System.Math.Floor((L - off + 1e-6) / pitch);
        // The message shows the shortest row that holds one stall, pitch + off.
        if (n < 1) { c.Note("Đường ngắn hơn một ô đỗ (" + F(pitch + off) + " mm)."); yield break; }
        var doc = c.Doc;
        var ly = KtWalls.EnsureLayer(doc, "KT-DOXE");
        double sc = KtDoors.KtScale(doc);
        var es = new List<Entity>();
        Func<double, double, double, double, ACadSharp.Entities.Line> ln = (x0, y0, x1, y1) => new ACadSharp.Entities.Line(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)) { Layer = ly };
        // Draws n+1 dividers, one at each pitch step, each d long along the depth vector, so n
        // stalls are bounded on both sides.
        for (int i = 0; i <= n; i++)
        {
            double x = p0.X + ux * pitch * i, y = p0.Y + uy * pitch * i;
            es.Add(ln(x, y, x + vx * d, y + vy * d));
        }
        // nắp cuối
        double ox = nx * d * sn + ux * off, oy = ny * d * sn + uy * off;
        es.Add(ln(p0.X + ox, p0.Y + oy, p0.X + ux * pitch * n + ox, p0.Y + uy * pitch * n + oy));
        if (num)
        {
            double th = 2.5 * sc;
            double rot = System.Math.Atan2(vy, vx);
            // Stall labels run along the depth direction and are turned by π when that points
            // left, so they stay readable.
            if (System.Math.Cos(rot) < -1e-9) rot += System.Math.PI;
            for (int i = 0; i < n; i++)
            {
                // Each label sits midway between dividers i and i+1 and halfway along the stall
                // depth.
                double cx = p0.X + ux * pitch * (i + 0.5) + vx * d * 0.5, cy = p0.Y + uy * pitch * (i + 0.5) + vy * d * 0.5;
                var t = new TextEntity { Value = "P" + (i + 1), Height = th, Rotation = rot, Layer = ly, Style = KtDoors.KtTextStyle(doc), HorizontalAlignment = TextHorizontalAlignment.Center, VerticalAlignment = TextVerticalAlignmentType.Middle };
                t.InsertPoint = new XYZ(cx, cy, 0); t.AlignmentPoint = t.InsertPoint;
                es.Add(t);
            }
        }
        c.Ed.AddEntities(es, "Dãy ô đỗ xe");
        c.Note("Dãy ô đỗ xe: " + n + " ô " + F(w) + " × " + F(d) + ", góc " + F(ang) + "° (lớp KT-DOXE)");
    }

    // ==================== Vẽ thêm đối tượng (chọn mẫu) ====================

    static System.Collections.Generic.IEnumerable<Ask> AddSelectedCmd(ScriptCtx c)
    {
        // Only the first selected object is used as the sample. A null draw code means its type
        // has no matching draw command.
        yield return c.Select("chọn đối tượng mẫu");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        var src = c.R.Sel[0];
        string code = SelMenu.DrawCodeOf(src);
        if (code == null) { c.Note("Chưa hỗ trợ vẽ thêm loại " + PropModel.TypeName(src)); yield break; }
        var ctl = c.C;
        // ctl is captured before the call, and StartLike is passed to c.Later as a callback
        // instead of being called inside the coroutine.
        c.Later(() => ctl.StartLike(src, code));
    }

    /// <summary>SELECTSIMILAR: chọn mọi đối tượng trong không gian đang sửa cùng loại và cùng lớp với một đối tượng mẫu
    /// (block: cùng tên block).</summary>
    static System.Collections.Generic.IEnumerable<Ask> SelectSimilar(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng mẫu");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        // The match key is type name, layer name ("0" when there is none) and block name for
        // inserts, compared case-insensitively. A Line on "wall" therefore matches a Line on
        // "WALL", and several samples give several keys, any of which selects.
        static string Key(Entity e) => PropModel.TypeName(e) + "|" + (e.Layer != null ? e.Layer.Name : "0") + "|" + (e is Insert i && i.Block != null ? i.Block.Name : "");
        var keys = c.R.Sel.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only the space being edited is searched, not every layout.
        var es = c.Ed.Space.Entities.Where(e => keys.Contains(Key(e))).ToList();
        c.SetSelection(es);
        c.Note("Đã chọn " + es.Count + " đối tượng tương tự");
    }

    static System.Collections.Generic.IEnumerable<Ask> CountSelCmd(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng cần đếm");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        var es = c.R.Sel;
        var lines = new List<string> { "Tổng: " + es.Count + " đối tượng", "", "Theo loại:" };
        // Groups are sorted by count from high to low, with ties broken by name; objects without a
        // layer are counted under "0".
        lines.AddRange(es.GroupBy(PropModel.TypeName).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => "  " + g.Key + ": " + g.Count()));
        lines.Add(""); lines.Add("Theo lớp:");
        lines.AddRange(es.GroupBy(e => e.Layer != null ? e.Layer.Name : "0").OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => "  " + g.Key + ": " + g.Count()));
        c.Report("Đếm đối tượng chọn", string.Join("\n", lines));
        // The counted objects are set as the selection again, so they stay selected after the
        // report.
        c.SetSelection(es);
        c.Note("Đã đếm " + es.Count + " đối tượng");
    }

    // ==================== Bảng danh mục tập bản vẽ ====================

    internal static bool IsSheetIndex(Entity e) => e is TableEntity && Kx.Has(e, SheetIndexApp);

    static System.Collections.Generic.IEnumerable<Ask> SheetIndexCmd(ScriptCtx c)
    {
        // Works from the sheet set that is currently open and stops with a note when there is none
        // or it has no sheets.
        var set = SheetSet.Current;
        if (set == null) { c.Note("Chưa mở tập bản vẽ — SHEETSET (thẻ Tập bản vẽ) hoặc -SHEETSET → M"); yield break; }
        if (set.Sheets.Count == 0) { c.Note("Tập \"" + set.Name + "\" chưa có tờ nào"); yield break; }
        string[,] grid = set.IndexCells();
        // When a tagged table already exists in this space, the first one found is rewritten in
        // place and no prompts are shown.
        var old = c.Ed.Space.Entities.OfType<TableEntity>().FirstOrDefault(IsSheetIndex);
        if (old != null)
        {
            TableGen.Edit(c.Ed, old, grid, "Cập nhật danh mục tập bản vẽ");
            c.Note("Đã cập nhật bảng danh mục: " + set.Sheets.Count + " tờ");
            yield break;
        }
        // The default text height is 2.5 in paper space; in model space it is multiplied by the
        // dimension scale, with a floor of 1. A factor of 100 gives 250, and a factor of 0 gives
        // 2.5.
        double defH = c.Ed.InPaper ? 1.0 : System.Math.Max(1, c.Doc.Header.DimensionScaleFactor);
        yield return c.Number("Cao chữ bảng danh mục", 2.5 * defH);
        // Enter, zero, a negative number or NaN all fall back to the default height.
        double th = c.R.None || !(c.R.Num > 0) ? 2.5 * defH : c.R.Num;
        yield return c.Point("Góc trên trái bảng danh mục");
        if (c.R.None) yield break;
        XY p = c.R.P;
        var st = c.Ed.NewTextStyle();
        TableStyle ts = TableGen.EnsureStyle(c.Doc, st, th);
        // Column widths follow the grid: four columns get 6, 14, 40 and 16 text heights, and any
        // other grid gets three columns of 6, 14 and 44. Both layouts total 76, so th = 2.5 gives
        // 15, 35, 100 and 40.
        double[] widths = grid.GetLength(1) == 4
            ? new[] { 6 * th, 14 * th, 40 * th, 16 * th }
            : new[] { 6 * th, 14 * th, 44 * th };
        // The row height works out to two text heights, e.g. 5 for th = 2.5.
        var te = TableGen.Create(c.Doc, ts, new XYZ(p.X, p.Y, 0), grid, widths, th, th * 4.0 / 3 + th * 2.0 / 3, true, true, st);
        var cur = c.Ed.CurrentLayer;
        if (cur != null) te.Layer = cur;
        // Tagging the table with the set name lets IsSheetIndex find it, so the next run updates
        // it instead of creating another table.
        Kx.Set(te, SheetIndexApp, set.Name);
        c.Ed.AddEntities(new List<Entity> { te }, "Bảng danh mục tập bản vẽ");
        c.Note("Bảng danh mục \"" + set.Name + "\": " + set.Sheets.Count + " tờ — chạy lại SHEETINDEX để cập nhật");
    }
}
