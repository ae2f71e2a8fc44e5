/*
 * Runs scripted drawing-editor sessions without any window and checks the results, writing one
 * pass or fail line per check into a log and returning 1 if any check failed. The public Run
 * drives three sequences in order: PartA builds a new document, PartCount builds another, and
 * PartB opens an existing multi-level drawing only if its path is given and exists. Each sequence
 * gets its own CadEditor from Ed and an EditController from Ctl. Commands are fed as token strings
 * through Run and Sel, and the outcome is read back from the document's entities, their extended
 * data, the live 3D model and the undo stack. All checks share one Ok callback, which also counts
 * failures.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;

namespace Dalmerix.Studio;

internal static class HeadlessArch5
{
    /// <summary>
    /// Invariant culture keeps the decimal point a dot in every number written into command tokens,
    /// so "x,y" pairs split cleanly on the comma.
    /// </summary>
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Formats with at most two decimals and drops trailing zeros, e.g. 2500 becomes "2500" and
    /// 1234.567 becomes "1234.57".
    /// </summary>
    static string F(double v) => v.ToString("0.##", CI);

    /// <summary>
    /// Builds an editor over a scene made from the document. AfterStep is set to KtLinkAuto.Run, so
    /// linked objects (count tables, spot levels, tags, shaft symbols, cut plans) are refreshed
    /// after each edit step. The later checks depend on that refresh.
    /// </summary>
    static CadEditor Ed(CadDocument d, string t) => new(d, CadScene.From(d, t))
    { AfterStep = KtLinkAuto.Run };

    /// <summary>
    /// Attaches a controller to a 1600 × 1000 view fitted to the given world window. The defaults
    /// cover the area PartA draws in, and callers pass a larger window when they work further out.
    /// </summary>
    static EditController Ctl(CadEditor ed, double x0 = -2000, double y0 = -2000, double x1 = 12000, double y1 = 8000)
    {
        var c = new EditController();
        var v = new ViewXf { W = 1600, H = 1000 }; v.Fit(x0, y0, x1, y1);
        c.Attach(ed, v);
        return c;
    }
    /// <summary>
    /// Submits each token as if typed and returns the controller's message as it stood right after
    /// the last token. The message is read before escaping, so a cancel message can't replace it.
    /// </summary>
    static string Run(EditController c, params string[] toks)
    {
        foreach (var t in toks) c.Submit(t);
        var m = c.Message ?? "";
        // If the command is still waiting for input, it is escaped once, and a second time if one
        // level of prompt remains. That way the next Run starts from idle and its first token is
        // not taken as an answer to an old prompt.
        if (!c.IsIdle) { c.Escape(); if (!c.IsIdle) c.Escape(); }
        return m;
    }
    /// <summary>
    /// Replaces the editor selection with the given entities and then runs the tokens, for commands
    /// that act on a preselection.
    /// </summary>
    static string Sel(EditController c, CadEditor ed, IEnumerable<Entity> es, params string[] toks)
    {
        ed.Selection.Clear();
        foreach (var e in es) ed.Selection.Add(e);
        return Run(c, toks);
    }
    /// <summary>
    /// Wraps the move in Begin/End so it forms one undo step. End sits in finally so the step is
    /// closed even if Move throws.
    /// </summary>
    static void Mv(CadEditor ed, IEnumerable<Entity> es, double dx, double dy)
    {
        ed.Begin("Dời");
        try { ed.Move(es.ToList(), dx, dy); } finally { ed.End(); }
    }
    /// <summary>
    /// Reads the per-entity display mode from the scene's view overrides. If the map is null or the
    /// entity is absent it returns 0. The checks below read 1 as hidden and 0 as shown.
    /// </summary>
    static byte Mode(CadEditor ed, Entity e) =>
        ed.ModelCs.Scene.ObjMode != null && ed.ModelCs.Scene.ObjMode.TryGetValue(e, out var v) ? v : (byte)0;
    /// <summary>
    /// Same lookup for the override colour index; 0 means no override colour.
    /// </summary>
    static byte Col(CadEditor ed, Entity e) =>
        ed.ModelCs.Scene.ObjColor != null && ed.ModelCs.Scene.ObjColor.TryGetValue(e, out var v) ? v : (byte)0;

    /// <summary>
    /// Entry point. The return value is 0 only if every check passed. The callback writes one
    /// marked line per check and counts each false condition into bad.
    /// </summary>
    public static int Run(string dir, string dwg, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        int bad = 0;
        Action<bool, string> Ok = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
        try
        {
            // PartA and PartCount always run. PartB needs an external drawing and is skipped with
            // a log note when the path is empty or missing.
            PartA(dir, log, Ok);
            PartCount(log, Ok);
            if (!string.IsNullOrEmpty(dwg) && File.Exists(dwg)) PartB(dir, dwg, log, Ok);
            else log.AppendLine("  (bỏ phần B: không có bản vẽ)");
        }
        catch (Exception e) { Ok(false, "ngoại lệ: " + e); }
        log.AppendLine("arch5test: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        return bad == 0 ? 0 : 1;
    }

    // ---- lỗ (giếng thông tầng) trong sàn phác ----------------------------

    static void FloorHoles(CadDocument doc, CadEditor ed, EditController c,
                           LwPolyline fl, Action<bool, string> Ok)
    {
        // Adds a hole to the sloped floor: it picks the floor edge at (2000,1000), then draws a
        // closed 1000 × 600 rectangle (x 1500..2500, y 3000..3600), and the trailing empty token
        // ends the command. The floor is 4000 × 3000 = 12 m², so the net area should be 12 − 0.6 =
        // 11.4 m².
        var s = Run(c, "LOSAN", "2000,1000", "T", "1500,3000", "2500,3000",
                       "2500,3600", "1500,3600", "C", "");
        var holes = KtArch2.HolesOf(doc, fl);
        double area = KtArch2.NetArea(doc, fl);
        // Besides the count and area, the hole must sit on layer KT-SANPHAC, the command message
        // must report 11.4 m², and the controller must already be idle, which shows that Enter
        // ended the command itself.
        Ok(holes.Count == 1 && Math.Abs(area - 11.4) < 1e-6
            && holes[0].Layer?.Name == "KT-SANPHAC" && s.Contains("11.4 m²") && c.IsIdle,
           "LOSAN: lỗ 1000 × 600 trong sàn dốc → diện tích còn " + F(area)
           + " m², Enter kết thúc lệnh — " + s);

        // khung 3D: lưới kín, mặt hướng ra ngoài
        var r = Kt3D.Build(doc, new Kt3D.Opts { AtFirst = true, QuadOnly = true,
                                                Win = new[] { -1e15, -1e15, 1e15, 1e15 } });
        // Exactly one sloped-floor part is expected. Otherwise vol stays 0 and open stays −1, and
        // the check below fails.
        var ps = r.Parts.Where(q => q.What == "sàn dốc").ToList();
        double vol = 0; int open = -1;
        if (ps.Count == 1 && ps[0].HullPts != null && ps[0].HullFaces != null)
        {
            // edges counts each directed edge of the triangulated hull, keyed by the coordinates
            // of its endpoints rather than their indices. That way duplicated vertices at the same
            // spot still match.
            var hp = ps[0].HullPts; var edges = new Dictionary<string, int>();
            // Rounding to 3 decimals makes points that differ only by floating noise produce the
            // same key.
            string K(double[] q) => Math.Round(q[0], 3) + "|" + Math.Round(q[1], 3) + "|" + Math.Round(q[2], 3);
            foreach (var f in ps[0].HullFaces)
            {
                var p0 = hp[f[0]]; var p1 = hp[f[1]]; var p2 = hp[f[2]];
                // Adds the signed volume of the tetrahedron formed by the origin and this triangle
                // (the 3 × 3 determinant divided by 6). Over a closed mesh these terms sum to the
                // enclosed volume, positive when the faces wind outward. Here 11.4 m² × 150 mm
                // gives 1.71e9 mm³.
                vol += (p0[0] * (p1[1] * p2[2] - p1[2] * p2[1])
                      - p0[1] * (p1[0] * p2[2] - p1[2] * p2[0])
                      + p0[2] * (p1[0] * p2[1] - p1[1] * p2[0])) / 6.0;
                for (int i = 0; i < 3; i++)
                {
                    string k = K(hp[f[i]]) + ">" + K(hp[f[(i + 1) % 3]]);
                    edges.TryGetValue(k, out int n); edges[k] = n + 1;
                }
            }
            // An edge counts as open if it occurs more than once, or if its reverse is missing or
            // occurs more than once. A result of 0 means every edge is shared by exactly two faces
            // in opposite directions, so the mesh is closed and consistently oriented.
            open = edges.Count(kv => kv.Value != 1
                || !edges.TryGetValue(kv.Key.Split('>')[1] + ">" + kv.Key.Split('>')[0], out int b) || b != 1);
        }
        // The volume tolerance of 1000 mm³ is tiny against 1.71e9, so a flipped face or a mis-cut
        // hole would fail it.
        Ok(r.FloorHoles >= 1 && ps.Count == 1 && open == 0 && Math.Abs(vol - 1.71e9) < 1000,
           "khung 3D sàn dốc có lỗ: lưới kín (" + open + " cạnh hở), thể tích "
           + F(vol / 1e9) + " m³ (11,4 × 0,15 = 1,71 — dương = mặt hướng ra ngoài)");

        // sàn phẳng có lỗ: đo diện tích mặt trên của khung 3D
        s = Run(c, "SANPHAC", "6000,1000", "9000,1000", "9000,3000", "6000,3000",
                   "C", "BT:120*", "0", "0");
        // A flat 3000 × 2000 floor is drawn next with spec BT:120. The lookup takes the first
        // floor polyline that is not the sloped one.
        var plain = doc.Entities.OfType<LwPolyline>()
                       .FirstOrDefault(p => KtArch2.FloorOf(p) != null && p != fl);
        // Cuts a 1000 × 1000 hole (x 7000..8000, y 1500..2500) into the flat floor, which it picks
        // at its bottom edge (7500,1000). The expected net top area is 6e6 − 1e6 = 5e6 mm².
        var s2 = Run(c, "LOSAN", "7500,1000", "T", "7000,1500", "8000,1500", "8000,2500", "7000,2500", "C", "");
        var live = KtLive3D.Build(doc);
        double area2 = 0;
        // Each face item stores triangles as 9 doubles (three xyz points), so the loop steps by 9
        // and stops before a partial triangle.
        foreach (var it in live.Model.Items.Where(q => q.Sub == "sàn phác" && q.Face && q.P != null))
            for (int i = 0; i + 8 < it.P.Length; i += 9)
            {
                // Only triangles whose three z values lie within 1 of zero are added. Their xy
                // area is half the absolute cross product of two edge vectors.
                bool up = Math.Abs(it.P[i + 2]) < 1 && Math.Abs(it.P[i + 5]) < 1 && Math.Abs(it.P[i + 8]) < 1;
                if (up) area2 += Math.Abs((it.P[i + 3] - it.P[i]) * (it.P[i + 7] - it.P[i + 1])
                                        - (it.P[i + 4] - it.P[i + 1]) * (it.P[i + 6] - it.P[i])) / 2;
            }
        Ok(plain != null && KtArch2.HolesOf(doc, plain).Count == 1 && Math.Abs(area2 - 5e6) < 1000,
           "sàn phẳng 3000 × 2000 + lỗ 1000 × 1000: mặt trên khung 3D "
           + F(area2 / 1e6) + " m² (5) — " + s + " / " + s2);

        // bỏ lỗ: đa tuyến giữ lại thành đường thường
        var s3 = Run(c, "LOSAN", "7500,1000", "B", "7500,1500", "");
        var keep = doc.Entities.OfType<LwPolyline>()
                      .FirstOrDefault(p => p.Vertices.Count == 4 && Math.Abs(p.Vertices[0].Location.X - 7000) < 1e-6
                                                                 && Math.Abs(p.Vertices[0].Location.Y - 1500) < 1e-6);
        Ok(plain != null && KtArch2.HolesOf(doc, plain).Count == 0 && keep != null && !KtArch2.IsHole(keep),
           "LOSAN B: bỏ lỗ — đa tuyến giữ lại thành đường thường — " + s3);

        // xóa sàn phác thì lỗ trở lại thành đa tuyến bình thường
        var h0 = holes.FirstOrDefault();
        // Deleting the sloped floor must free its hole: the hole stays in the document but no
        // longer counts as a hole. That state is recorded before Undo, which must bring back both
        // the floor and the hole link.
        ed.Begin("Xóa sàn"); try { ed.Delete(new List<Entity> { fl }); } finally { ed.End(); }
        bool h0Free = h0 != null && h0.Document != null && !KtArch2.IsHole(h0);
        ed.Undo();
        Ok(h0Free && fl.Document != null && h0 != null && KtArch2.IsHole(h0)
                  && KtArch2.HolesOf(doc, fl).Count == 1,
           "xóa sàn phác → lỗ thành đa tuyến thường (" + h0Free + "); hoàn tác → sàn + lỗ trở lại");
    }

    // ---- bảng đếm block tự cập nhật theo vùng chọn -----------------------

    static void PartCount(StringBuilder log, Action<bool, string> Ok)
    {
        // Builds a fresh document with two block definitions, a circle block DEN_THU and a line
        // block O_CAM. Five inserts are placed: three DEN_THU inserts and one O_CAM insert inside
        // the area the table will cover, and one DEN_THU far away at x 20000.
        log.AppendLine("== DEMTB: bảng đếm block tự cập nhật theo vùng / cả bản vẽ");
        var doc = DalmerixCad.NewDocument();
        var ed = Ed(doc, "dem");
        var c = Ctl(ed, -2000, -2000, 30000, 12000);
        var dc = new BlockRecord("DEN_THU");
        dc.Entities.Add(new Circle { Center = new CSMath.XYZ(0, 0, 0), Radius = 100 });
        doc.BlockRecords.Add(dc);
        var oc = new BlockRecord("O_CAM");
        oc.Entities.Add(new Line { StartPoint = new CSMath.XYZ(0, 0, 0), EndPoint = new CSMath.XYZ(100, 0, 0) });
        doc.BlockRecords.Add(oc);
        Func<double, double, BlockRecord, Insert> ins = (x, yy, b) => new Insert(b) { InsertPoint = new CSMath.XYZ(x, yy, 0) };
        var i1 = ins(0, 0, dc);     // trong vùng
        var i2 = ins(3000, 0, dc);  // trong vùng
        var i3 = ins(3000, 3000, dc); // trong vùng
        var i4 = ins(1500, 1500, oc); // ổ cắm
        var i5 = ins(20000, 0, dc); // ngoài vùng
        ed.AddEntities(new List<Entity> { i1, i2, i3, i4, i5 }, "block thử");
        // A table insert matches when the fourth value (index 3) of its KT_COUNTTABLE data equals
        // the hash of the count cells for the expected inserts. Fewer than 4 values, or a null
        // table, never match.
        bool IsCountTable(Insert t, Insert[] exp) =>
            t != null && Kx.Values(t, "KT_COUNTTABLE").Count >= 4
            && Convert.ToString(Kx.Values(t, "KT_COUNTTABLE")[3], CultureInfo.InvariantCulture)
               == KtSchedules.Hash(KtTables.CountCells(exp));
        // Finds the scoped table whose scope is not the whole drawing, i.e. the area-bound one, as
        // opposed to the one created with T.
        Insert CountTable() => doc.Entities.OfType<Insert>()
            .Where(i => Kx.Has(i, "KT_COUNTSCOPE"))
            .FirstOrDefault(i => !KtSchedules.ReadScope(i).All);

        // DEMTB với 3 đèn chọn sẵn: bảng đếm đúng đèn trong vùng, tự cập nhật
        ed.Selection.Clear(); ed.Selection.Add(i1); ed.Selection.Add(i2); ed.Selection.Add(i3);
        // With the three DEN_THU inserts preselected, DEMTB places the table at (8000,8000). The
        // expected set has only those three: the O_CAM insert at (1500,1500) and the far DEN_THU
        // at x 20000 must not change the hash.
        var s = Run(c, "DEMTB", "8000,8000", "");
        var t1 = doc.Entities.OfType<Insert>().FirstOrDefault(i => Kx.Has(i, "KT_COUNTSCOPE"));
        Ok(t1 != null && KtSchedules.IsAuto(t1, "KT_COUNTTABLE")
           && IsCountTable(t1, new[] { i1, i2, i3 }),
           "DEMTB (3 đèn chọn sẵn): bảng tự cập nhật, đếm 3 đèn trong vùng "
           + "(không O_CAM, không đèn ngoài vùng) — " + s);

        // thêm một đèn trong vùng: bảng tự đếm lại
        var i6 = ins(1500, 2000, dc);
        // i6 is a DEN_THU inside the area and i7 is an O_CAM inside it. The refreshed table must
        // count i6 but not i7.
        var i7 = ins(1000, 1000, oc);
        ed.AddEntities(new List<Entity> { i6, i7 }, "thêm đèn trong vùng");
        var t2 = CountTable();
        // The auto refresh replaces the table with a new insert (t2 != t1) but keeps its placement
        // point at x 8000.
        Ok(t2 != null && t2 != t1 && IsCountTable(t2, new[] { i1, i2, i3, i6 })
           && t2.InsertPoint.X == 8000,
           "thêm 1 đèn (+1 ổ cắm) trong vùng → bảng tự đếm lại 4 đèn (cùng chỗ đặt)");
        // dời một đèn ra ngoài vùng → bảng 3
        ed.Begin("dời đèn ra ngoài");
        // Moving i3 by 10000 takes it to (13000,3000), outside the area, so the table should drop
        // back to i1, i2 and i6.
        try { ed.Move(new List<Entity> { i3 }, 10000, 0); } finally { ed.End(); }
        Ok(IsCountTable(CountTable(), new[] { i1, i2, i6 }), "dời một đèn ra ngoài vùng → bảng còn 3");
        // The two undos reverse the move and the addition of i6/i7. The count of scoped tables
        // must also be back to one, so that refreshes replaced the table instead of stacking
        // copies.
        ed.Undo(); ed.Undo();
        Ok(IsCountTable(CountTable(), new[] { i1, i2, i3 })
           && doc.Entities.OfType<Insert>().Count(i => Kx.Has(i, "KT_COUNTSCOPE")) == 1,
           "hoàn tác hai bước → bảng về 3 đèn (một bảng)");

        // DEMTB T: vùng cả bản vẽ — đếm cả đèn xa, không theo mục chọn
        ed.Selection.Clear(); ed.Selection.Add(i1); ed.Selection.Add(i4);
        // The T option makes the table cover the whole drawing, whatever is selected. Its expected
        // set is all five original inserts, including the O_CAM insert and the far DEN_THU.
        var s2 = Run(c, "DEMTB", "T", "8000,-3000", "");
        var t3 = doc.Entities.OfType<Insert>().Where(i => Kx.Has(i, "KT_COUNTSCOPE"))
                    .FirstOrDefault(i => KtSchedules.ReadScope(i).All);
        Ok(t3 != null && IsCountTable(t3, new[] { i1, i2, i3, i4, i5 }),
           "DEMTB T (cả bản vẽ): 4 đèn (gồm đèn xa) + 1 ổ cắm — " + s2);
        // xóa đèn xa → bảng cập nhật
        ed.Begin("xóa đèn xa"); try { ed.Delete(new List<Entity> { i5 }); } finally { ed.End(); }
        // t3 is looked up again because the refresh after the deletion replaces the whole-drawing
        // table with a new insert.
        t3 = doc.Entities.OfType<Insert>().Where(i => Kx.Has(i, "KT_COUNTSCOPE"))
                .FirstOrDefault(i => KtSchedules.ReadScope(i).All);
        // Deleting i5 updates the whole-drawing table to i1..i4. The area-bound table must still
        // hash to i1, i2 and i3, because i5 was never in its area.
        Ok(IsCountTable(t3, new[] { i1, i2, i3, i4 })
           && IsCountTable(CountTable(), new[] { i1, i2, i3 }),
           "xóa đèn xa → bảng cả bản vẽ 3 đèn + 1 ổ cắm, bảng theo vùng giữ 3");

        // DEMTB K: bảng tĩnh — thêm đèn không thay bảng
        ed.Selection.Clear(); ed.Selection.Add(i1);
        // The K option creates a table without KT_COUNTSCOPE. Adding a DEN_THU at (500,500) must
        // leave the same insert in place and not flagged as auto.
        var s3 = Run(c, "DEMTB", "K", "8000,-8000", "");
        var t4 = doc.Entities.OfType<Insert>().FirstOrDefault(i => Kx.Has(i, "KT_COUNTTABLE")
                                                                   && !Kx.Has(i, "KT_COUNTSCOPE"));
        ed.AddEntities(new List<Entity> { ins(500, 500, dc) }, "thêm đèn");
        var t5 = doc.Entities.OfType<Insert>().FirstOrDefault(i => Kx.Has(i, "KT_COUNTTABLE")
                                                                   && !Kx.Has(i, "KT_COUNTSCOPE"));
        Ok(t4 != null && t5 == t4 && !KtSchedules.IsAuto(t5, "KT_COUNTTABLE"),
           "DEMTB K: bảng tĩnh, thêm đèn không thay bảng ("
           + (t4 == null ? "không có bảng" : t5 == t4 ? "cùng bảng" : "bảng bị thay")
           + ") — " + s3);
    }

    // ---- phần A: tường chồng, sàn dốc, ký hiệu cao độ điểm ---------------

    static void PartA(string dir, StringBuilder log, Action<bool, string> Ok)
    {
        // Works on a fresh document: stacked walls, a sloped floor with holes, spot levels, tags,
        // keynotes, a reference plane, then a save and reopen.
        log.AppendLine("== A. tường chồng, sàn dốc, cao độ điểm, nhãn, keynote, mặt tham chiếu");
        var doc = DalmerixCad.NewDocument();
        var ed = Ed(doc, "a5");
        var c = Ctl(ed, -2000, -2000, 12000, 8000);

        // tường chồng: phần dưới cao 1200, phần trên gạch 110
        var s = Run(c, "TU", "0,0", "5000,0", "");
        // The wall is drawn from (0,0) to (5000,0). Index 3 of its box is the largest y, so
        // (2500,h) picks a point on the wall's upper face.
        var wall = doc.Entities.FirstOrDefault(KtModel.IsWall);
        Ok(wall != null, "TU vẽ tường — " + s);
        if (wall == null) return;
        double h = KtModel.Box(wall)[3];
        // Splits the picked wall: the lower part is 1200 high, and one upper part uses spec
        // GACH:110*. The final "0" answers the last prompt.
        s = Run(c, "TUONGCHONG", F(2500) + "," + F(h), "1200", "GACH:110*", "0");
        var st = KtArch2.StackOf(doc, wall);
        Ok(st != null && Math.Abs(st.H0 - 1200) < 1e-9 && st.Up.Count == 1
           && st.Up[0].Spec.StartsWith("GACH:110"), "TUONGCHONG: " + (st != null ? st.Describe() : "-")
           + " — " + s);
        var lv = KtLive3D.Build(doc);
        var lower = lv.Model.Items.Where(it => it.Sub == "tường chồng (dưới)").ToList();
        var upper = lv.Model.Items.Where(it => it.Sub == "tường chồng").ToList();
        // cao nhất theo z / mép lớn nhất theo y; danh sách rỗng → NaN
        Func<List<Model3D.Item>, double> top = l => l.Count == 0 ? double.NaN
            : l.Max(it => { double mz = double.MinValue; for (int i = 2; i < it.P.Length; i += 3) mz = Math.Max(mz, it.P[i]); return mz; });
        Func<List<Model3D.Item>, double> mx = l => l.Count == 0 ? double.NaN
            : l.Max(it => { double mx2 = double.MinValue; for (int i = 1; i < it.P.Length; i += 3) mx2 = Math.Max(mx2, it.P[i]); return mx2; });
        // The lower part must top out at 1200 ± 1 and the upper part must reach above 2000. The
        // upper part's far face must sit more than 40 below the lower part's, i.e. the 110 brick
        // part is thinner.
        Ok(lower.Count > 0 && upper.Count > 0
            && Math.Abs(top(lower) - 1200) < 1 && top(upper) > 2000
            && mx(upper) < mx(lower) - 40,
           "khung 3D: phần dưới cao " + F(top(lower)) + ", phần trên tới " + F(top(upper))
           + "; phần trên mỏng hơn (mép " + F(mx(upper)) + " < " + F(mx(lower)) + ")"
           + (lv.Warn.Count > 0 ? " — " + string.Join("; ", lv.Warn) : ""));
        // sàn dốc 5 %: mũi tên dốc tự sinh 3 đối tượng
        s = Run(c, "SANPHAC", "0,1000", "4000,1000", "4000,4000", "0,4000", "C",
                   "BT:150*", "300", "5", "0,2000", "4000,2000");
        var fl = doc.Entities.OfType<LwPolyline>().FirstOrDefault(p => KtArch2.FloorOf(p) != null);
        var txts = doc.Entities.Where(e => Kx.Has(e, "LORLEFEN_SANARROW")).ToList();
        Ok(fl != null && txts.Count == 3 && txts.OfType<TextEntity>().Any(t => t.Value == "i = 5%"),
           "SANPHAC sàn dốc 5 %: đa tuyến + mũi tên dốc tự sinh (" + txts.Count + " đối tượng) — " + s);
        lv = KtLive3D.Build(doc);
        var ft = lv.Model.Items.Where(it => it.Sub == "sàn dốc").ToList();
        // Top z expected: 300 + 5 % × 4000 = 500 at x 4000. Bottom expected: 300 − 150 = 150 at x
        // 0.
        double z1 = top(ft);
        double z0 = ft.Count == 0 ? double.NaN : ft.Min(it => { double mz = double.MaxValue; for (int i = 2; i < it.P.Length; i += 3) mz = Math.Min(mz, it.P[i]); return mz; });
        Ok(ft.Count > 0 && Math.Abs(z1 - 500) < 1 && Math.Abs(z0 - 150) < 1,
           "khung 3D: sàn dốc mặt trên 300 → " + F(z1) + " (x 0 → 4000), đáy thấp nhất "
           + F(z0) + " (dày 150)");
        // lỗ trong sàn phác: tính lỗ, khung 3D khoét, xóa / hoàn tác
        if (fl != null) FloorHoles(doc, ed, c, fl, Ok);
        // cao độ điểm
        s = Run(c, "CAODIEM", "3000,2500", "");
        var spot = doc.Entities.OfType<TextEntity>().FirstOrDefault(t => Kx.Has(t, "LORLEFEN_SPOT"));
        var link = doc.Entities.OfType<LwPolyline>().FirstOrDefault(t => Kx.Has(t, "LORLEFEN_SPOT"));
        Ok(spot != null && spot.Value == "+0.450",
           "CAODIEM trên sàn dốc tại x 3000: " + (spot?.Value ?? "-")
           + " (300 + 5 % × 3000 = 450) — " + s);
        if (link != null)
        {
            // All spot entities, text and leader, are moved together by −2000 to x 1000. The
            // linked refresh must recompute 300 + 0.05 × 1000 = 350, i.e. "+0.350".
            var spot2 = doc.Entities.Where(e => Kx.Has(e, "LORLEFEN_SPOT")).ToList();
            Mv(ed, spot2, -2000, 0);
            Ok(spot.Value == "+0.350", "dời ký hiệu cao độ điểm tới x 1000 → tự tính lại: " + spot.Value);
        }
        // nhãn: mang tên lớp của đối tượng, liên kết theo handle — dời và đổi lớp đều theo
        var circ = new Circle { Center = new CSMath.XYZ(7000, 2000, 0), Radius = 400 };
        ed.Begin("tròn"); try { ed.AddEntities(new List<Entity> { circ }, "tròn"); } finally { ed.End(); }
        // Tags the circle at its edge point (7400,2000) with option 9 and places the text at
        // (7000,3000). The expected value "0" is the name of the circle's layer.
        s = Run(c, "THE", "7400,2000", "9", "7000,3000");
        var tag = doc.Entities.OfType<TextEntity>().FirstOrDefault(t => Kx.Has(t, "LORLEFEN_TAG"));
        Ok(tag != null && tag.Value == "0", "THE trường Lớp trên đường tròn: \"" + (tag?.Value ?? "-") + "\" — " + s);
        if (tag != null)
        {
            var layer = KtWalls.EnsureLayer(doc, "KT-NOITHAT");
            // The circle is moved by (1000,500), so the tag must follow from (7000,3000) to
            // (8000,3500). The layer change to KT-NOITHAT must then rewrite the tag text.
            Mv(ed, new[] { (Entity)circ }, 1000, 500);
            ed.Begin("lớp"); try { ed.EditProps(new List<Entity> { circ }, e => e.Layer = layer, "lớp"); }
            finally { ed.End(); }
            Ok(Math.Abs(tag.InsertPoint.X - 8000) < 1e-6 && Math.Abs(tag.InsertPoint.Y - 3500) < 1e-6
               && tag.Value == "KT-NOITHAT",
               "dời đối tượng → nhãn đi theo (" + F(tag.InsertPoint.X) + "," + F(tag.InsertPoint.Y)
               + "); đổi lớp → chữ \"" + tag.Value + "\"");
            // Deleting the circle must delete its tag too (tag.Document becomes null). Undo must
            // bring back both.
            ed.Begin("Xóa"); try { ed.Delete(new List<Entity> { circ }); } finally { ed.End(); }
            Ok(tag.Document == null, "xóa đối tượng → nhãn xóa theo");
            ed.Undo();
            Ok(tag.Document != null && circ.Document != null, "hoàn tác xóa → đối tượng + nhãn trở lại");
        }
        // chú giải keynote
        s = Run(c, "GHICHUKN", "8400,2500", "A.03.10", "9000,1000");
        var kt = doc.Entities.OfType<TextEntity>().FirstOrDefault(t => Kx.Has(t, "LORLEFEN_KNTAG"));
        Ok(kt != null && kt.Value == "A.03.10"
           && Convert.ToString(Kx.Values(circ, "LORLEFEN_KEYNOTE").FirstOrDefault(), CI) == "A.03.10",
           "GHICHUKN: nhãn mã A.03.10 + mã gắn vào cấu kiện — " + s);
        // bảng ghi chú của riêng bản vẽ
        s = Run(c, "BANGKN", "10000,0");
        // The message also lists each table entity and each DALMERIX_BANG insert with its
        // extended-data application names, so a failed check shows what was created.
        Ok(doc.Entities.Any(i => Kx.Has(i, "LORLEFEN_KNTABLE")),
           "BANGKN: bảng ghi chú mã — " + s + " | " + string.Join(",", doc.Entities
               .Where(e => e is TableEntity || (e is Insert bi && bi.Block != null && bi.Block.Name.StartsWith("DALMERIX_BANG")))
               .Select(e => e.GetType().Name + ":" + string.Join("/", e.ExtendedData.Select(kv => kv.Key.Name)))));
        // mặt tham chiếu: Reference plane của Revit
        s = Run(c, "MPTC", "-1000,-3000", "-1000,6000", "MP truc");
        var plane = doc.Entities.OfType<Line>().FirstOrDefault(KtArch2.IsRef);
        var faces = plane != null ? KtAlign.Faces(doc, null, plane) : new List<AlignFace>();
        Ok(plane != null && plane.Layer.Name == "KT-MPTC" && !plane.Layer.PlotFlag && faces.Count == 1
           && faces[0].What.Contains("mặt tham chiếu MP truc"),
           "MPTC: đường lớp KT-MPTC không in, căn / khóa nhận \"" + (faces.Count > 0 ? faces[0].What : "-") + "\" — " + s);
        // bỏ tường chồng
        s = Run(c, "TUONGCHONG", F(2500) + "," + F(h), "X");
        Ok(KtArch2.StackOf(doc, wall) == null, "TUONGCHONG X bỏ tường chồng — " + s);
        ed.Undo();
        Ok(KtArch2.StackOf(doc, wall) != null, "hoàn tác → tường chồng trở lại");

        // lưu, mở lại
        var p = Path.Combine(dir, "arch5_a.dwg");
        // Save and reopen must keep the stacked wall, the sloped floor (both found in the rebuilt
        // 3D model) and the tag data.
        DalmerixCad.Save(doc, p);
        var back = DalmerixCad.Open(p);
        var lv2 = KtLive3D.Build(back);
        Ok(lv2.Model.Items.Any(it => it.Sub == "tường chồng") && lv2.Model.Items.Any(it => it.Sub == "sàn dốc")
           && back.Entities.Any(e => Kx.Has(e, "LORLEFEN_TAG")), "lưu → mở lại: tường chồng, sàn dốc, nhãn giữ");
    }

    // ---- phần B: bản vẽ đa tầng vàng --------------------------------------

    static void PartB(string dir, string dwg, StringBuilder log, Action<bool, string> Ok)
    {
        log.AppendLine("== B. " + Path.GetFileName(dwg)
            + ": lỗ thông tầng, V/G, mẫu khung nhìn, mặt bằng cắt 3D, chú giải, keynote");
        // Opens the given drawing and registers it as host for external references before levels
        // are read. lv lists the level regions, and the controller's view is fitted to the first
        // level plus a 2000 margin.
        var doc = DalmerixCad.Open(dwg);
        XrefCache.SetHost(doc, dwg);
        var lv = KtArch2.Levels(doc);
        var st0 = lv.First();
        var ed = Ed(doc, "nha");
        var c = Ctl(ed, st0.X0 - 2000, st0.Y0 - 2000, st0.X1 + 2000, st0.Y1 + 2000);
        if (lv.Count < 5) { Ok(false, "bản vẽ cần ≥ 5 tầng có vùng"); return; }
        var bst = lv[1];    // tầng 2
        var topS = lv[3];   // tầng 4
        // cx, cy is the centre of level index 1. Positions on other levels are found by adding the
        // difference of level origins (Ox, Oy).
        double cx = (bst.X0 + bst.X1) / 2, cy = (bst.Y0 + bst.Y1) / 2;

        // lỗ thông tầng từ tầng 2 tới tầng 4: ở tầng 3 sàn bị khoét trong lỗ
        var live0 = KtLive3D.BuildNoMep(doc);
        var l2 = live0.Levels.First(q => q.Name == lv[2].Name);
        double qx = cx + lv[2].Ox - bst.Ox, qy = cy + lv[2].Oy - bst.Oy;
        // Reads the 3D surface height at that centre mapped onto level index 2, before the shaft
        // exists. It should be close to that level's floor Z0.
        double zBefore = KtAnno5.SpotZ(live0, qx, qy);
        // Draws a closed 1000 × 1000 square around the centre and ends it on level index 3. The
        // shaft then spans three levels (indices 1 to 3).
        var s = Run(c, "LOTHONG", F(cx - 500) + "," + F(cy - 500), F(cx + 500) + "," + F(cy - 500),
                       F(cx + 500) + "," + F(cy + 500), F(cx - 500) + "," + F(cy + 500), "C", topS.Name);
        var ring = doc.Entities.OfType<LwPolyline>().FirstOrDefault(p => KtArch2.ShaftOf(p) != null);
        // Expected symbols: three levels × two diagonals = 6 lines, plus outlines on the 3 − 1 = 2
        // levels that do not hold the original ring, i.e. 8 entities.
        int expect = 3 * 2 + (3 - 1); // 3 tầng, 2 dấu chéo, 2 đường bao
        Ok(ring != null && doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_SHAFTCOPY")) == expect,
           "LOTHONG " + bst.Name + " → " + topS.Name + ": ký hiệu tự sinh "
           + doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_SHAFTCOPY")) + " đối tượng (3 tầng × 2 chéo + "
           + (3 - 1) + " đường bao) — " + s);
        double zAfter = KtAnno5.SpotZ(KtLive3D.BuildNoMep(doc), qx, qy);
        // After the cut, the height at the same point must drop by more than 1000, since the floor
        // of the middle level is cut away there.
        Ok(Math.Abs(zBefore - l2.Z0) < 200 && zAfter < zBefore - 1000,
           "3D: cao độ điểm giữa lỗ tại " + lv[2].Name + ": trước " + F(zBefore)
           + " (sàn tầng), sau " + F(zAfter) + " (rơi xuống sàn tầng đáy — sàn đã khoét)");
        // dời lỗ → ký hiệu dời theo; hoàn tác hai bước
        Mv(ed, new[] { ring }, 300, 0);
        var rects = doc.Entities.Where(e => Kx.Has(e, "LORLEFEN_SHAFTCOPY")).OfType<Line>().ToList();
        Ok(rects.Count == 2 * 3 && rects.All(l => l.Document != null)
           && rects.Any(l => Math.Abs(Math.Min(l.StartPoint.X, l.EndPoint.X) - (cx - 200)) < 1e-6),
           "dời lỗ → ký hiệu các tầng vẽ lại theo");
        // The two undos reverse the move and the shaft creation, leaving neither ring nor symbols.
        ed.Undo(); ed.Undo();
        Ok(!doc.Entities.Any(e => Kx.Has(e, "LORLEFEN_SHAFTCOPY"))
           && !doc.Entities.OfType<LwPolyline>().Any(p => KtArch2.ShaftOf(p) != null),
           "hoàn tác hai bước → không còn lỗ / ký hiệu");

        // V/G: ẩn cửa, tô màu tường
        var host = doc.Entities.OfType<Insert>().FirstOrDefault(i => Kx.Has(i, "KT_HOST") && !Kx.Has(i, "VNM_VIEW"));
        var w0 = doc.Entities.FirstOrDefault(e => KtModel.IsWall(e) && !Kx.Has(e, "VNM_VIEW"));
        // Sets the CUA category to mode A, which the check reads as mode 1 (hidden). It then gives
        // category TUONG colour 1, which must leave the walls' mode at 0.
        s = Run(c, "VG", "M", "CUA", "A");
        var s2 = Run(c, "VG", "M", "TUONG", "M", "1");
        Ok(host != null && w0 != null && Mode(ed, host) == 1 && Col(ed, w0) == 1 && Mode(ed, w0) == 0,
           "VG: cửa ẨN, tường màu 1 (" + KtModelVis.CatOf(doc, host) + " / " + KtModelVis.CatOf(doc, w0)
           + ") — " + s + " | " + s2);
        // lưu, gọi lại, áp, bỏ
        var svd = Run(c, "MAUKN", "L", "Mau A");
        Run(c, "VG", "M", "CUA", "H");
        Run(c, "VG", "M", "TUONG", "H");
        var off = Mode(ed, host) == 0 && Col(ed, w0) == 0;
        var ap = Run(c, "MAUKN", "A", "Mau A");
        Ok(off && Mode(ed, host) == 1 && Col(ed, w0) == 1,
           "MAUKN: lưu mẫu, bỏ V/G (cửa hiện lại), áp mẫu → V/G trở lại — " + svd + " | " + ap);
        Run(c, "VG", "M", "CUA", "H");
        Run(c, "VG", "M", "TUONG", "H");
        // Reads the per-entity lineweight override, 0 when absent. The value is in hundredths of a
        // millimetre, so 0.7 mm is 70.
        Func<Entity, short> W2 = e => ed.ModelCs.Scene.ObjLw != null && ed.ModelCs.Scene.ObjLw.TryGetValue(e, out short v) ? v : (short)0;
        Run(c, "VG", "M", "TUONG", "M", "3");
        // Setting width after colour must keep the colour. The view's stored TUONG entry must
        // combine both as "M3,W70".
        var s3 = Run(c, "VG", "M", "TUONG", "W", "0.7");
        KtModelVis.View(doc).Vg.TryGetValue("TUONG", out string wVg);
        Ok(w0 != null && W2(w0) == 70 && Col(ed, w0) == 3 && wVg == "M3,W70",
           "VG W: tường bề dày 0,70 mm giữ màu 3 (\"" + wVg + "\", ObjLw "
           + (w0 == null ? -1 : W2(w0)) + ") — " + s3);
        // chi tiết: thô / trung bình theo Revit — hatch tường ra, nét tả hình ở lại
        var hw = doc.Entities.OfType<Hatch>().FirstOrDefault(h => Kx.Has(h, "KT_OWNER")
                                                               && KtModelVis.CatOf(doc, h) == "TUONG");
        var vua = doc.Entities.FirstOrDefault(e => e.Layer != null && e.Layer.Name == "KT-VUA");
        var s4 = Run(c, "VG", "M", "CHITIET", "T");
        // Coarse detail (T) must hide wall hatches and the KT-VUA layer while keeping the wall
        // outline, with Detail 0. Medium (B) must show the hatch again and keep KT-VUA hidden.
        bool thin = hw != null && Mode(ed, hw) == 1 && (vua == null || Mode(ed, vua) == 1)
            && Mode(ed, w0) == 0 && KtModelVis.View(doc).Detail == 0;
        var s5 = Run(c, "VG", "M", "CHITIET", "B");
        bool med = hw != null && Mode(ed, hw) == 0 && (vua == null || Mode(ed, vua) == 1);
        Ok(thin && med, "VG CHITIET: thô → hatch tường + vữa ẨN, tường còn viền; "
                      + "trung bình → hatch hiện, vữa ẩn (" + (vua != null ? "có" : "không có")
                      + " lớp vữa) — " + s4 + " | " + s5);
        // mẫu nhớ cả bề dày + chi tiết
        var sv2 = Run(c, "MAUKN", "L", "Mau B");
        Run(c, "VG", "M", "CHITIET", "X");
        Run(c, "VG", "M", "TUONG", "H");
        bool winc = W2(w0) == 0 && Mode(ed, hw) == 0 && KtModelVis.View(doc).Detail < 0;
        Run(c, "MAUKN", "A", "Mau B");
        Ok(winc && W2(w0) == 70 && KtModelVis.View(doc).Detail == 1 && (vua == null || Mode(ed, vua) == 1),
           "MAUKN giữ bề dày + mức chi tiết: bỏ → áp mẫu \"Mau B\" → W70 + trung bình trở lại — " + sv2);
        // in = bề dày thật: mực đậm hẳn hơn khi V/G tường bề dày 2,0 mm
        Run(c, "VG", "M", "CHITIET", "X");
        Run(c, "VG", "M", "TUONG", "H");
        // Renders only the wall's neighbourhood to a 400 × 400 raster and counts dark pixels (red
        // below 128). Returns −1 if the wall has no box.
        Func<int> dip = () =>
        {
            var bb = KtModel.Box(w0);
            if (bb == null) return -1;
            var pv = new ViewXf { W = 400, H = 400 };
            pv.Cx = (bb[0] + bb[2]) / 2; pv.Cy = (bb[1] + bb[3]) / 2;
            // The scale fits the wall's larger extent into 380 pixels, leaving about 10 pixels of
            // margin. Max(1, …) avoids dividing by zero for a zero-size box.
            pv.K = 380 / Math.Max(1, Math.Max(bb[2] - bb[0], bb[3] - bb[1]));
            // Print mode with exact lineweights, white background and every colour mapped to
            // black. The pixel count then grows only with line thickness.
            var style = new RenderStyle { Background = SKColors.White, Print = true, ExactLw = true,
                LwScale = 4f, LwMin = 0.5f, Map = col => SKColors.Black, Widths = new float[] { 1f, 1.6f, 2.4f } };
            using var raster = SKSurface.Create(new SKImageInfo(400, 400));
            SceneRenderer.Render(raster.Canvas, ed.ModelCs.Scene, pv, null, style, true, 1);
            using var im = raster.Snapshot(); using var bm = SKBitmap.FromImage(im);
            return bm.Pixels.Count(px => px.Red < 128);
        };
        int thinPx = dip();
        Run(c, "VG", "M", "TUONG", "W", "2");
        int printPx = dip();
        Run(c, "VG", "M", "TUONG", "H");
        // With the wall lineweight set to 2.0 mm, dark pixels must exceed 1.3 times the count
        // without the override.
        Ok(thinPx > 0 && printPx > thinPx * 1.3,
           "in (bề dày thật): mực quanh tường " + thinPx + " → " + printPx
           + " điểm ảnh khi V/G tường W 2,0 mm");

        // mặt bằng cắt 3D của tầng 2, cao độ cắt 1200, đặt phía dưới tầng
        var st = lv[1];
        double ox = st.X0;
        // Places the cut plan directly below the level region: one level height plus 20000 under
        // its bottom edge, aligned on its left edge ox.
        double oy3 = st.Y0 - (st.Y1 - st.Y0) - 20000;
        // MBCAT N cuts the level at 1200. The value 1300 is passed to the next prompt, and the
        // last token is the insertion point.
        s = Run(c, "MBCAT", "N", st.Name, "1200", "1300", F(ox) + "," + F(oy3));
        var parts = doc.Entities.Where(e => Kx.Has(e, "LORLEFEN_PLAN3D")).ToList();
        int pl = parts.OfType<LwPolyline>().Count(), li = parts.OfType<Line>().Count();
        int ha = parts.OfType<Hatch>().Count();
        // mép tường cắt lệch mép tường thật không quá 30 mm
        var boxW = doc.Entities.Where(e => KtModel.IsWall(e) && !Kx.Has(e, "VNM_VIEW")
                                        && !Kx.Has(e, "LORLEFEN_PLAN3D"))
                       .Select(KtModel.Box).Where(b => b != null
                        && b[0] >= st.X0 && b[2] <= st.X1 && b[1] >= st.Y0 && b[3] <= st.Y1).ToList();
        var boxP = parts.OfType<LwPolyline>().Where(p => p.Layer.Name == "KT-TUONG")
                       .Select(KtModel.Box).Where(b => b != null).ToList();
        // Empty lists fall back to 0 for the minima. boxW.Count > 0 is still required, so the
        // fallback cannot pass the check on its own.
        double minX = boxW.Count > 0 ? boxW.Min(b => b[0]) : 0, minY = boxW.Count > 0 ? boxW.Min(b => b[1]) : 0;
        double pMinX = boxP.Count > 0 ? boxP.Min(b => b[0]) : 0, pMinY = boxP.Count > 0 ? boxP.Min(b => b[1]) : 0;
        Ok(pl > 10 && li > 10 && ha > 0 && boxW.Count > 0
           && Math.Abs((pMinX - ox) - (minX - st.X0)) < 30 && Math.Abs((pMinY - oy3) - (minY - st.Y0)) < 30,
           "MBCAT " + st.Name + " cắt 1200: " + pl + " vùng cắt, " + ha + " hatch, " + li
           + " nét nhìn thấy; mép tường trái / dưới lệch " + F((pMinX - ox) - (minX - st.X0))
           + " / " + F((pMinY - oy3) - (minY - st.Y0)) + " mm so với mặt bằng — " + s);

        // cập nhật lại
        s = Run(c, "MBCAT", "R");
        int n2 = doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_PLAN3D"));
        Ok(n2 == parts.Count && parts.All(d => d.Document == null),
           "MBCAT R vẽ lại: " + n2 + " đối tượng (thay hình cũ) — " + s);

        // tự cập nhật: dời cột đầu tiên của tầng 250 → vết cắt ở mép mới phải tăng
        var prev3d = doc.Entities.Where(e => Kx.Has(e, "LORLEFEN_PLAN3D")).ToList();
        // Picks the leftmost column or KT-COT entity whose box lies wholly inside the level.
        // Hatches, invisible entities, view copies and cut-plan entities are skipped.
        var col = doc.Entities.Where(e => KtModel.IsColumn(e)
            || string.Equals(e.Layer?.Name, "KT-COT", StringComparison.OrdinalIgnoreCase))
            .Where(e => !e.IsInvisible && !(e is Hatch) && !Kx.Has(e, "VNM_VIEW")
                     && !Kx.Has(e, "LORLEFEN_PLAN3D")).Select(e => new { e, b = KtModel.Box(e) })
            .Where(q => q.b != null && q.b[0] >= st.X0 && q.b[2] <= st.X1
                     && q.b[1] >= st.Y0 && q.b[3] <= st.Y1).OrderBy(q => q.b[0]).Select(q => q.e).FirstOrDefault();
        // Counts cut-plan polylines that have a vertex within 1.5 mm of a given plan x. After the
        // move, more vertices at the new edge show that the plan was rebuilt from the moved
        // column.
        Func<double, int> nearDip = x => doc.Entities.OfType<LwPolyline>()
            .Count(p => Kx.Has(p, "LORLEFEN_PLAN3D") && p.Vertices.Any(v => Math.Abs(v.Location.X - x) < 1.5));
        double[] cb = col != null ? KtModel.Box(col) : null;
        // Maps the column's left edge from the level into plan coordinates: shift by −st.X0 + ox.
        double xL = cb != null ? cb[0] - st.X0 + ox : 0;
        int c0 = nearDip(xL);
        int cNew0 = nearDip(xL + 250);
        // Diagnostic log line with the chosen element, its box, the level origin, xL, the initial
        // vertex count and the KtLinkAuto.On state.
        log.AppendLine("     vách thử: " + (col == null ? "không có" : col.GetType().Name + " "
                 + string.Join(",", cb.Select(v => Math.Round(v))))
            + " tầng " + st.Name + " " + Math.Round(st.X0) + "," + Math.Round(st.Y0)
            + " ox " + Math.Round(ox) + " xL " + Math.Round(xL)
            + " c0 " + c0 + " lk_auto " + KtLinkAuto.On);
        ed.Begin("Dời cột");
        try
        {
            // Expand takes in what the model groups with the column, so all of it moves 250 in x
            // as one undo step.
            if (col != null) ed.Move(KtModel.Build(doc).Expand(new[] { col }, false), 250, 0);
        }
        finally { ed.End(); }
        var t2 = doc.Entities.Where(e => Kx.Has(e, "LORLEFEN_PLAN3D")).ToList();
        int c1 = nearDip(xL + 250);
        // The move must remove every earlier cut-plan entity and create new ones. The vertex count
        // at xL + 250 must rise above its count before the move.
        Ok(col != null && prev3d.All(d => d.Document == null) && t2.Count > 0 && c0 > 0 && c1 > cNew0,
           "MBCAT tự cập nhật: dời cột 250 → hình dựng lại (" + prev3d.Count + " → " + t2.Count
           + " đối tượng), vết cắt ở mép mới " + cNew0 + " → " + c1 + " đỉnh — " + ed.AutoNote);
        // thay đổi ngoài mọi tầng thì hình không vẽ lại
        var farL = new Line(new CSMath.XYZ(st.X0 - 5000000, st.Y0 - 5000000, 0), new CSMath.XYZ(st.X0 - 5000000 + 1000, st.Y0 - 5000000, 0));
        ed.AddEntities(new List<Entity> { farL }, "Đường xa");
        Ok(t2.All(d => d.Document != null), "sửa ngoài mọi tầng → mặt bằng cắt giữ nguyên");
        // The two undos reverse the far line and the column move, which must restore the original
        // plan entities and drop the rebuilt ones.
        ed.Undo(); ed.Undo();
        Ok(prev3d.All(d => d.Document != null) && t2.All(d => d.Document == null),
           "hoàn tác dời cột → hình MBCAT cũ trở lại");

        // chú giải cấu kiện: tường, cửa
        s = Run(c, "CHUGIAI", "T", F(ox) + "," + F(oy3 - 20000));
        s2 = Run(c, "CHUGIAI", "C", F(ox + 40000) + "," + F(oy3 - 20000));
        Ok(s.Contains("mục") && s2.Contains("mục"), "CHUGIAI tường / cửa: " + s + " | " + s2);
        // keynote mặc định theo loại
        string keyWall = KtAnno5.KeyOf(doc, w0), keyDoor = KtAnno5.KeyOf(doc, host);
        Ok(keyWall != null && keyWall.StartsWith("A.01") && keyDoor != null && keyDoor.StartsWith("A.05"),
           "mã keynote mặc định: tường " + keyWall + ", cửa " + keyDoor);
        // thành phần chú giải: cửa, đồ đạc (góc 90°), tường; không mang XDATA cấu kiện,
        // mỗi lần đặt là một bước hoàn tác
        var door = doc.Entities.OfType<Insert>().FirstOrDefault(i => Kx.Values(i, "KT_DOOR").Count >= 5
                                                                  && !Kx.Has(i, "VNM_VIEW"));
        // Prefers furniture at or right of the plan's left edge, otherwise any furniture insert.
        var fu = doc.Entities.OfType<Insert>().FirstOrDefault(i => KtSchedules.IsFurniture(i) && ox - 1 < i.InsertPoint.X)
              ?? doc.Entities.OfType<Insert>().FirstOrDefault(KtSchedules.IsFurniture);
        var wCG = doc.Entities.FirstOrDefault(e => KtModel.IsWall(e) && !Kx.Has(e, "VNM_VIEW")
                                                && KtAnno5.LegendDesc(doc, e) != null);
        // Schedule hashes and the 3D item count are taken before legend components are added, to
        // show later that legend copies stay out of schedules and the model.
        string hDoor = KtSchedules.Hash(KtSchedules.DoorCells(doc)), hFurn = KtSchedules.Hash(KtSchedules.FurnCells(doc));
        int nGeom = KtLive3D.BuildNoMep(doc).Model.Items.Count;
        double lx = ox - 60000, lyy = oy3 - 30000;
        var legN0 = doc.Entities.Count(KtAnno5.IsLegendComp);
        // Runs THANHPHANCG through the controller: pick the element's box centre, add any extra
        // option tokens, give two placement points 8000 apart vertically, and end with an empty
        // token. The two copies are placed in one command.
        Func<Entity, double, string[], string> legend = (ent, dx, extra) =>
        {
            var b = KtModel.Box(ent);
            double mx = (b[0] + b[2]) / 2, my = (b[1] + b[3]) / 2;
            var toks = new List<string> { "THANHPHANCG", F(mx) + "," + F(my) };
            toks.AddRange(extra);
            toks.Add(F(lx + dx) + "," + F(lyy)); toks.Add(F(lx + dx) + "," + F(lyy - 8000)); toks.Add("");
            return Run(c, toks.ToArray());
        };
        string legDoor = "không có cửa";
        if (door != null)
        {
            // Door legend copies are created directly, two of them 8000 apart, and added in one
            // undo step. The final bool differs from the wall call below, where no label is
            // wanted.
            var d1 = KtAnno5.LegendComponent(doc, door, lx, lyy, 0, 0, 250, true, out string dDesc);
            var d2 = KtAnno5.LegendComponent(doc, door, lx, lyy - 8000, 0, 0, 250, true, out dDesc);
            ed.Begin("Thành phần chú giải");
            try { ed.AddEntities(d1.Concat(d2).ToList(), "Thành phần chú giải"); } finally { ed.End(); }
            legDoor = dDesc;
        }
        string legFurn = fu == null ? "không có đồ đạc"
            : legend(fu, 8000, new[] { "A", "90" });
        string legWall = "không có tường";
        if (wCG != null)
        {
            // Wall copies use length 2000 with no label and are added in a third undo step.
            var w1 = KtAnno5.LegendComponent(doc, wCG, lx + 16000, lyy, 0, 2000, 250, false, out string wDesc);
            var w2 = KtAnno5.LegendComponent(doc, wCG, lx + 16000, lyy - 8000, 0, 2000, 250, false, out wDesc);
            ed.Begin("Thành phần chú giải");
            try { ed.AddEntities(w1.Concat(w2).ToList(), "Thành phần chú giải"); } finally { ed.End(); }
            legWall = wDesc + " (" + w1.Count + " đối tượng mỗi mẫu)";
        }
        var legEnts = doc.Entities.Where(KtAnno5.IsLegendComp).ToList();
        int legI = legEnts.OfType<Insert>().Count(), legT = legEnts.OfType<TextEntity>().Count();
        // Legend inserts may carry LORLEFEN_LEGENDCOMP but no other KT_ or LORLEFEN_ data. Without
        // that, schedules would pick them up as real elements.
        bool legC = legEnts.OfType<Insert>().All(i => !i.ExtendedData.Any(kv => kv.Key.Name != "LORLEFEN_LEGENDCOMP"
            && (kv.Key.Name.StartsWith("KT_") || kv.Key.Name.StartsWith("LORLEFEN_"))));
        var legFu = legEnts.OfType<Insert>().FirstOrDefault(i => fu != null && i.Block == fu.Block);
        // Expected: 2 door and 2 furniture inserts, 4 labels (the wall copies have none), at least
        // one wall-strip polyline, and the furniture copy at 90°.
        Ok(door != null && fu != null && wCG != null
           && legI == 4 && legT == 4 && legC
           && legFu != null && Math.Abs(legFu.Rotation - 1.5707963267948966) < 1e-9
           && legEnts.OfType<LwPolyline>().Any(),
           "THANHPHANCG: cửa ×2, đồ đạc ×2 (góc 90°), tường ×2 (dài 2000, không nhãn) → "
           + legI + " block + " + legT + " nhãn + dải tường, bỏ hết XDATA cấu kiện — "
           + legDoor + " | " + legFurn + " | " + legWall);
        Ok(KtSchedules.Hash(KtSchedules.DoorCells(doc)) == hDoor && KtSchedules.Hash(KtSchedules.FurnCells(doc)) == hFurn
           && KtLive3D.BuildNoMep(doc).Model.Items.Count == nGeom,
           "thành phần chú giải không vào bảng cửa / nội thất, không thêm vật thể 3D (" + nGeom + ")");
        // Three undos reverse the wall add, the furniture command and the door add, returning the
        // legend-component count to its starting value.
        ed.Undo(); ed.Undo(); ed.Undo();
        Ok(doc.Entities.Count(KtAnno5.IsLegendComp) == legN0,
           "hoàn tác ba lệnh → không còn thành phần chú giải");

        // mặt tham chiếu liên tầng, đổi tên đồng bộ, xóa theo bộ
        Func<List<Line>> mp = () => doc.Entities.OfType<Line>().Where(KtArch2.IsRef).ToList();
        int nMp = mp().Count;
        // Draws reference plane "MPT" vertically at cx + 1234 across level index 1. A copy must
        // appear on every level, shifted by that level's origin difference.
        s = Run(c, "MPTC", F(cx + 1234) + "," + F(bst.Y0 + 100), F(cx + 1234) + "," + F(bst.Y1 - 100), "MPT");
        var rs = mp().Where(l => KtArch2.RefName(l) == "MPT").ToList();
        var src = rs.FirstOrDefault(l => !KtArch2.IsRefCopy(l));
        // Finds the copy whose midpoint lies inside the given level region.
        Func<TorvoLia.Storey, Line> at = sy => rs.FirstOrDefault(l => sy.Contains((l.StartPoint.X + l.EndPoint.X) / 2,
                                                                                     (l.StartPoint.Y + l.EndPoint.Y) / 2));
        bool okAll = src != null && rs.Count == lv.Count && lv.All(sy => at(sy) != null
            && Math.Abs(at(sy).StartPoint.X - (src.StartPoint.X + sy.Ox - bst.Ox)) < 1e-6);
        Ok(okAll, "MPTC ở " + bst.Name + " → " + rs.Count + " / " + lv.Count
           + " tầng, mỗi bản đúng chỗ theo gốc tầng — " + s);
        // dời bản ở tầng khác: mọi tầng dời theo, một bước
        var farL2 = at(topS);
        // The undo count is recorded so the check can show that moving a copy, with all linked
        // copies following, adds exactly one undo step.
        int u0 = ed.UndoCount;
        if (farL2 != null)
        {
            ed.Begin("Dời bản MPTC");
            try { ed.Move(new List<Entity> { farL2 }, 300, 0); } finally { ed.End(); }
        }
        rs = mp().Where(l => KtArch2.RefName(l) == "MPT").ToList();
        // After moving the copy on level index 3 by 300, every copy must sit at cx + 1234 + 300
        // plus its level's offset. The moved line must still be the same object in the document.
        Ok(farL2 != null && ed.UndoCount == u0 + 1 && rs.Count == lv.Count
           && lv.All(sy => at(sy) != null && Math.Abs(at(sy).StartPoint.X - (cx + 1234 + 300 + sy.Ox - bst.Ox)) < 1e-6)
           && farL2.Document == doc,
           "dời bản ở " + topS.Name + " 300 → gốc + mọi tầng dời theo (một bước, bản giữ handle)");
        // đổi tên bản gốc → mọi bản đổi tên theo
        if (src != null) ed.EditProps(new List<Entity> { src }, e => Kx.Set(e, "LORLEFEN_REFPLANE", new object[] { "MPT2" }), "Đổi tên");
        Ok(mp().Count(l => KtArch2.RefName(l) == "MPT2") == lv.Count,
           "đổi tên gốc → mọi bản đổi tên (" + mp().Count(l => KtArch2.RefName(l) == "MPT2") + ")");
        // xóa bản → xóa cả bộ, một bước
        if (farL2 != null)
        {
            // Deleting any one copy must delete the whole set, bringing the count back to what it
            // was before MPTC.
            ed.Begin("Xóa bản");
            try { ed.Delete(new List<Entity> { farL2 }); } finally { ed.End(); }
        }
        Ok(mp().Count == nMp, "xóa một bản → xóa cả bộ (" + mp().Count + " = " + nMp + ")");
        // hoàn tác ba bước trả lại bộ bản như lúc vẽ
        ed.Undo(); ed.Undo(); ed.Undo();
        rs = mp().Where(l => KtArch2.RefName(l) == "MPT").ToList();
        Ok(rs.Count == lv.Count && lv.All(sy => at(sy) != null
            && Math.Abs(at(sy).StartPoint.X - (cx + 1234 + sy.Ox - bst.Ox)) < 1e-6),
           "hoàn tác ba bước → bộ MPTC như lúc vẽ (" + rs.Count + ")");

        // lưu, mở lại: không còn XDATA treo handle
        var p = Path.Combine(dir, "arch5_b.dwg");
        // Saves, reopens and audits the drawing. No audit finding may mention XDATA together with
        // handle, meaning no extended data points at a handle that is gone.
        DalmerixCad.Save(doc, p);
        var sc = PurgeOps.Audit(DalmerixCad.Open(p), out _);
        Ok(!sc.Any(f => f.What.Contains("XDATA") && f.What.Contains("handle")), "lưu → mở lại: không XDATA treo");
    }
}
