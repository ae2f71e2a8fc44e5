/*
 * Runs the editor's command-line commands without a window and checks the drawing after each one.
 * Open builds a document, scene, editor, controller and view into a T session, and each test sends
 * text through Cmd and clicks through Pt or Pick, then checks the result with Ok. Run works
 * through measuring, drawing, editing, selection, clipboard, block, layer and view commands in a
 * fixed order on one new document, saves it, reads it back, and can also paste an existing DWG
 * into a new drawing. Split copies each category of entity from a DWG into its own file using the
 * clipboard commands. Both methods append results to the caller's StringBuilder, and Run returns 0
 * only when no check failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>
/// Kiểm thử tự động các lệnh vẽ / đo / sửa chạy không cần cửa sổ: gửi lệnh và điểm
/// như khi bấm rồi kiểm kết quả trong bản vẽ.
/// </summary>
public static class HeadlessCmds
{
    /// <summary>
    /// Invariant culture, so F writes a decimal point whatever the machine locale is.
    /// </summary>
    static readonly System.Globalization.CultureInfo CI =
        System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// One test session: the document, the editor on top of it, the command controller that
    /// receives input, and the shared log and pass/fail counters. Open fills every field before
    /// use.
    /// </summary>
    private sealed class T
    {
        public CadDocument Doc = null!;
        public CadEditor Ed = null!;
        public EditController C = null!;
        public System.Text.StringBuilder Log = null!;
        public int Fail, Pass;
        /// <summary>
        /// Sends each string to the controller in order, as if typed and confirmed with Enter; an
        /// empty string acts as a bare Enter.
        /// </summary>
        public void Cmd(params string[] inputs)
        {
            foreach (var i in inputs)
                C.Submit(i);
        }

        /// <summary>
        /// Feeds a point straight to the controller as a click, so no screen-to-world mapping is
        /// involved.
        /// </summary>
        public void Pt(double x, double y) => C.PointForTest(x, y);

        /// <summary>
        /// Picks a given entity at a given world point. Commands such as BREAK, LENGTHEN and
        /// MEASURE use the pick point to decide which end to work from.
        /// </summary>
        public void Pick(Entity e, double x, double y) => C.PickForTest(e, x, y);

        /// <summary>
        /// Replaces the editor's selection with exactly the given entities, for commands that act
        /// on the current selection.
        /// </summary>
        public void Sel(params Entity[] es)
        {
            Ed.Selection.Clear();
            foreach (var e in es)
                Ed.Selection.Add(e);
        }

        /// <summary>
        /// Counts one check. A failed check also logs the controller's current Message and Prompt,
        /// so the log shows where the command stopped.
        /// </summary>
        public void Ok(bool cond, string what)
        {
            if (cond)
            {
                Pass++;
                Log!.AppendLine("  OK   " + what);
            }
            else
            {
                Fail++;
                Log!.AppendLine("  LỖI  " + what + "   [" + C.Message + " | " + C.Prompt + "]");
            }
        }

        /// <summary>
        /// Enumerates the whole entity list on each call; tests record a count before a command and
        /// compare it afterwards.
        /// </summary>
        public int Count<TE>() where TE : Entity => Doc.Entities.OfType<TE>().Count();

        /// <summary>
        /// Returns the last entity of that type in Doc.Entities order, or null if there is none.
        /// Tests treat it as the one the last command added.
        /// </summary>
        public TE? Last<TE>() where TE : Entity => Doc.Entities.OfType<TE>().LastOrDefault();

        /// <summary>
        /// The controller counts as idle only when its prompt is exactly the top-level command
        /// prompt.
        /// </summary>
        public bool Idle => C.Prompt == "Lệnh:";
    }

    /// <summary>
    /// Up to four decimals with no trailing zeros, e.g. 1570.79632679 → "1570.7963". The string can
    /// be sent as command input.
    /// </summary>
    static string F(double v) => v.ToString("0.####", CI);

    /// <summary>
    /// Relative tolerance with a floor: the allowed difference is tol × max(1, |a|). With a = 5000
    /// that gives 0.005, and for |a| ≤ 1 it is tol itself.
    /// </summary>
    static bool Eq(double a, double b, double tol = 1e-6) =>
        Math.Abs(a - b) <= tol * Math.Max(1, Math.Abs(a));

    /// <summary>
    /// The point overloads use an absolute tolerance on X and on Y separately, not a relative one.
    /// </summary>
    static bool Eq(CSMath.XYZ p, double x, double y, double tol = 1e-6) =>
        Math.Abs(p.X - x) <= tol && Math.Abs(p.Y - y) <= tol;

    static bool Eq(CSMath.XY p, double x, double y, double tol = 1e-6) =>
        Math.Abs(p.X - x) <= tol && Math.Abs(p.Y - y) <= tol;

    /// <summary>
    /// Each call builds its own scene, editor and controller for the document. Split and the
    /// cross-drawing paste test open two sessions at once, and the clipboard is expected to carry
    /// between their controllers.
    /// </summary>
    static T Open(CadDocument d, System.Text.StringBuilder log)
    {
        var s = CadScene.From(d, "cmdtest");
        var ed = new CadEditor(d, s);
        var c = new EditController();
        // A fixed 1600×1000 view fitted to a fixed world rectangle, so a session's starting view
        // does not depend on what the document holds. The ZOOM tests compare against this state.
        var v = new ViewXf { W = 1600, H = 1000 };
        v.Fit(-2000, -12000, 20000, 12000);
        c.Attach(ed, v);
        return new T { Doc = d, Ed = ed, C = c, Log = log };
    }

    /// <summary>Đường thẳng không vẽ qua lệnh (đường vẽ tự do) rồi đặt lớp.</summary>
    static Line L(T t, double x0, double y0, double x1, double y1, Layer? ly = null)
    {
        // Adds the line through the editor directly, without a command, so the command tests that
        // follow have ready-made targets.
        var ln = t.Ed.AddLine(x0, y0, x1, y1);
        if (ly != null)
            t.Ed.SetLayer(new[] { ln }, ly);
        return ln;
    }

    /// <summary>Block (kể cả block lồng, tối đa 8 cấp) có đối tượng thỏa điều kiện.</summary>
    static bool HasDeep(BlockRecord b, Func<Entity, bool> f, int depth = 0)
    {
        // The null check covers an insert with no block. The depth limit stops the search at nine
        // levels (depth 0 to 8), which also ends a block that contains itself.
        if (b == null || depth > 8)
            return false;
        foreach (var e in b.Entities)
        {
            if (f(e))
                return true;
            // Recurses into nested inserts only after testing the insert entity itself against f.
            if (e is Insert ins && HasDeep(ins.Block, f, depth + 1))
                return true;
        }
        return false;
    }

    /// <summary>--split: tách bản vẽ theo loại — tạo DWG riêng cho mỗi nhóm (region, insert
    /// động có/không ModelerGeometry…), copy bằng lệnh COPYCLIP rồi PASTEORIG sang file mới.</summary>
    public static int Split(string dwg, string dir, System.Text.StringBuilder log)
    {
        // The target folder is created first, because Save is called once for each group that is
        // not empty.
        System.IO.Directory.CreateDirectory(dir);
        var doc = DalmerixCad.Open(dwg);
        var t = Open(doc, log);
        // The groups overlap. insdyn and insstatic split all inserts by whether
        // DynBlock.Definition finds a definition. insacis, insnest and insflat split the static
        // ones again. insacis searches nested blocks for ModelerGeometry, while insnest and
        // insflat look only at the block's direct children for nested inserts. A static insert
        // whose own block holds ModelerGeometry directly therefore lands in insacis only.
        var groups = new List<Tuple<string, Func<Entity, bool>>>
        {
            Tuple.Create<string, Func<Entity, bool>>("region", e => e is Region),
            Tuple.Create<string, Func<Entity, bool>>("insdyn", e => e is Insert i && DynBlock.Definition(i) != null),
            Tuple.Create<string, Func<Entity, bool>>("insstatic", e => e is Insert i && DynBlock.Definition(i) == null),
            Tuple.Create<string, Func<Entity, bool>>(
                "insacis", e => e is Insert i && DynBlock.Definition(i) == null
                              && HasDeep(i.Block, x => x is ModelerGeometry)),
            Tuple.Create<string, Func<Entity, bool>>(
                "insnest", e => e is Insert i && DynBlock.Definition(i) == null
                              && !HasDeep(i.Block, x => x is ModelerGeometry)
                              && i.Block.Entities.Any(x => x is Insert)),
            Tuple.Create<string, Func<Entity, bool>>(
                "insflat", e => e is Insert i && DynBlock.Definition(i) == null
                              && !i.Block.Entities.Any(x => x is Insert || x is ModelerGeometry)),
            Tuple.Create<string, Func<Entity, bool>>("dim", e => e is Dimension),
            Tuple.Create<string, Func<Entity, bool>>("hatch", e => e is Hatch),
            Tuple.Create<string, Func<Entity, bool>>("wipeout", e => e is Wipeout),
            Tuple.Create<string, Func<Entity, bool>>("text", e => e is TextEntity or MText),
            Tuple.Create<string, Func<Entity, bool>>("curve", e =>
                e is Line or LwPolyline or Circle or Solid or Arc),
        };
        // Counts inserts found inside block definitions, not the top-level ones. nDirect counts
        // inserts whose block is itself dynamic, nU counts inserts that DynBlock.Definition links
        // to a dynamic definition, and nStatic counts the rest.
        int nDirect = 0, nU = 0, nStatic = 0;
        // Reference equality, so each block definition is walked once however many inserts use it.
        // The counts are per definition, and a block that contains itself cannot recurse forever.
        var seenB = new HashSet<BlockRecord>(ReferenceEqualityComparer.Instance);
        Action<BlockRecord>? walk = null;
        // The delegate is declared first and assigned afterwards so the lambda can call itself.
        walk = b =>
        {
            // HashSet.Add returns false for a block already visited, which ends that branch.
            if (b == null || !seenB.Add(b))
                return;
            foreach (var e in b.Entities)
            {
                if (e is Insert ins)
                {
                    // The checks run in this order, so an insert of a block that is itself dynamic
                    // counts only in nDirect, even if DynBlock.Definition would also return a
                    // value.
                    if (ins.Block != null && ins.Block.IsDynamic)
                        nDirect++;
                    else if (DynBlock.Definition(ins) != null)
                        nU++;
                    else
                        nStatic++;
                    // Every nested insert is recursed into, whatever its category.
                    walk(ins.Block);
                }
            }
        };
        // Only inserts at the top level start a walk. Blocks that no top-level insert reaches are
        // not counted.
        foreach (var top in doc.Entities.OfType<Insert>())
            walk(top.Block);
        log.AppendLine($"block lồng: chèn thẳng định nghĩa động {nDirect}, *U động {nU}, thường {nStatic}");
        // The source session is reused for every group. Each group copies its own selection, and a
        // new document and session take the paste.
        foreach (var g in groups)
        {
            // Only top-level document entities are tested. A group with no matches is logged as 0
            // and gets no file.
            var ents = doc.Entities.Where(g.Item2).ToArray();
            if (ents.Length == 0)
            {
                log.AppendLine($"{g.Item1}: 0");
                continue;
            }
            // COPYCLIP acts on the current selection, so Sel must come first.
            t.Sel(ents);
            t.Cmd("COPYCLIP");
            var nd = DalmerixCad.NewDocument();
            var t2 = Open(nd, log);
            // PASTEORIG in the second session reads what the first session's COPYCLIP stored.
            t2.Cmd("PASTEORIG");
            // The file name comes from the group key, e.g. "region" → split_region.dwg.
            var call = System.IO.Path.Combine(dir, "split_" + g.Item1 + ".dwg");
            try
            {
                // A save failure is logged and the loop goes on to the next group. The log line
                // compares the source count with the pasted count.
                DalmerixCad.Save(nd, call);
                log.AppendLine($"{g.Item1}: {ents.Length} → {nd.Entities.Count()} | {t2.C.Message}");
            }
            catch (Exception ex)
            {
                log.AppendLine($"{g.Item1}: lỗi ghi {ex.Message}");
            }
        }
        // Returns 0 even when some groups failed to save; failures show only in the log.
        return 0;
    }

    /// <summary>
    /// dir receives the output DWGs. dwg is optional: when it is empty or missing, the
    /// cross-drawing tests are skipped. The checks share one document and one session, so later
    /// steps rely on the state earlier ones leave behind.
    /// </summary>
    public static int Run(string dir, string dwg, System.Text.StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        var doc = DalmerixCad.NewDocument();
        // A new document, so coordinates and entity counts in the checks are known in advance.
        var t = Open(doc, log);

        // ---------- hỏi / đo ----------
        log.AppendLine("== hỏi / đo");
        // DIST from (0,0) to (3000,4000): √(3000²+4000²) = 5000, and atan2(4000, 3000) ≈ 53.1301°
        // from the X axis.
        t.Cmd("DI");
        t.Pt(0, 0);
        t.Pt(3000, 4000);
        t.Ok(t.C.Message.Contains("Khoảng cách = 5000") &&
             t.C.Message.Contains("53.1301"), "DIST 3000,4000 → 5000, 53.13°");

        // A single point typed as "x,y" text completes ID.
        t.Cmd("ID", "123.5,-7");
        t.Ok(t.C.Message.Contains("X = 123.5") && t.C.Message.Contains("Y = -7"), "ID");

        // Four corners and then Enter close the area. 1000×1000 = 1000000 square units, reported
        // as 1 m², and the perimeter is 4 × 1000 = 4000.
        t.Cmd("AA", "0,0", "1000,0", "1000,1000", "0,1000", "");
        t.Ok(t.C.Message.Contains("Diện tích = 1000000 (1 m²)") &&
             t.C.Message.Contains("chu vi = 4000"), "AREA theo điểm (hình vuông 1 m)");

        // A circle added as an entity for the object form of AREA: π × 1000² ≈ 3141592.654.
        var bucket = new Circle { Center = new CSMath.XYZ(8000, 0, 0), Radius = 1000 };
        t.Ed.AddEntities(new List<Entity> { bucket }, "Thêm đối tượng");
        t.Cmd("AA", "O");
        t.Pick(bucket, 9000, 0);
        // The object form is chosen with "O" and then the entity is picked.
        t.Ok(t.C.Message.Contains("diện tích = 3141592.654"), "AREA đối tượng (tròn R1000)");

        // A 2000×1000 rectangle whose right edge, from (2000,-3000) to (2000,-2000), becomes an
        // arc below.
        var poly = t.Ed.AddPolyline(new List<CSMath.XY>
        {
            new(0, -3000), new(2000, -3000), new(2000, -2000), new(0, -2000) }, true);
        // Bulge 1 on the vertex at (2000,-3000) makes the next segment a counter-clockwise
        // semicircle. Its chord is 1000, so the radius is 500, and it bulges outward through
        // (2500,-2500). Regen is called after the direct vertex change.
        poly.Vertices[1].Bulge = 1;
        t.Ed.Regen();
        t.Cmd("AA", "O");
        t.Pick(poly, 1000, -3000);
        // 2000000 + π × 500² / 2 ≈ 2000000 + 392699.082 = 2392699.082.
        var expPoly = 2000.0 * 1000 + Math.PI * 500 * 500 / 2;   // chữ nhật + nửa tròn R500
        t.Ok(t.C.Message.Contains("diện tích = " + F(Math.Round(expPoly, 3)).Replace(",", ".")) ||
             t.C.Message.Contains(Math.Round(expPoly, 3).ToString("0.###", CI)),
             "AREA đa tuyến có cung (" + F(expPoly) + ")");

        // LIST reports into LastReport, not Message, for the selected circle.
        t.Sel(bucket);
        t.Cmd("LI");
        t.Ok(t.C.LastReport.Contains("CIRCLE") && t.C.LastReport.Contains("R = 1000"), "LIST tròn");

        // ---------- vẽ ----------
        log.AppendLine("== vẽ");
        // Axis endpoints (0,0) and (4000,0) give centre (2000,0) and a major semi-axis of 2000.
        // The other half-axis, 1000, gives ratio 1000 / 2000 = 0.5.
        t.Cmd("EL", "0,0", "4000,0", "1000");
        var el = t.Last<Ellipse>();
        // MajorAxisEndPoint is checked as the offset 2000 from the centre, not as the absolute end
        // x = 4000.
        t.Ok(el != null && Eq(el!.Center, 2000, 0) &&
             Eq(el.MajorAxisEndPoint.X, 2000) && Eq(el.RadiusRatio, 0.5), "");
        // Centre form: the axis point (0,10500) gives a half-axis of 500 and the other half-axis
        // is 2000. The longer one, 2000, along X, becomes the major axis, so the ratio is 500 /
        // 2000 = 0.25 and only |X| is checked.
        t.Cmd("EL", "C", "0,10000", "0,10500", "2000");
        el = t.Last<Ellipse>();
        t.Ok(el != null && Eq(el!.Center, 0, 10000) &&
             Eq(Math.Abs(el.MajorAxisEndPoint.X), 2000) && Eq(el.RadiusRatio, 0.25), "");

        int pc0 = t.Count<LwPolyline>();
        // A hexagon inscribed in radius 1000: every vertex lies 1000 from the centre, and vertices
        // 0 and 1 share a Y value, so the first edge is horizontal.
        t.Cmd("POL", "6", "0,0", "I", "1000");
        var pol = t.Last<LwPolyline>();
        t.Ok(t.Count<LwPolyline>() == pc0 + 1 && pol!.IsClosed && pol.Vertices.Count == 6 &&
             Eq(pol.Vertices[0].Location.Y, pol.Vertices[1].Location.Y) &&
             Eq(Math.Sqrt(pol.Vertices[0].Location.X * pol.Vertices[0].Location.X +
                          pol.Vertices[0].Location.Y * pol.Vertices[0].Location.Y), 1000), "");
        // A square circumscribed about radius 500: the apothem is 500, so the vertices sit at
        // (±500, ±500).
        t.Cmd("POL", "4", "0,0", "C", "500");
        pol = t.Last<LwPolyline>();
        t.Ok(pol!.Vertices.Count == 4 &&
             Eq(Math.Abs(pol.Vertices[0].Location.X), 500) &&
             Eq(Math.Abs(pol.Vertices[0].Location.Y), 500), "");
        // Edge form: the first edge runs from (0,-6000) to (1000,-6000), so vertex 1 is
        // (1000,-6000). The other three vertices lie above y = -6000, on the left of that edge's
        // direction.
        t.Cmd("POL", "5", "E", "0,-6000", "1000,-6000");
        pol = t.Last<LwPolyline>();
        t.Ok(pol!.Vertices.Count == 5 && Eq(pol.Vertices[1].Location, 1000, -6000) &&
             pol.Vertices.Skip(2).All(v => v.Location.Y > -6000), "POLYGON 5 cạnh theo cạnh (nằm bên trái)");

        // Inner diameter 0 and outer 100 give width (100 − 0) / 2 = 50 and a centre-line radius of
        // (0 + 100) / 4 = 25. The last donut, centred at (1500,500), therefore starts at x = 1500
        // − 25 = 1475. Two vertices with bulge 1 form the full circle.
        t.Cmd("DO", "0", "100", "500,500", "1500,500", "");
        var donut = t.Last<LwPolyline>();
        t.Ok(donut!.IsClosed && donut.Vertices.Count == 2 && Eq(donut.ConstantWidth, 50) &&
             Eq(donut.Vertices[0].Bulge, 1) && Eq(donut.Vertices[0].Location, 1475, 500), "DONUT Ø0/Ø100 hai tâm");

        // Two points and then Enter should add exactly two Point entities.
        int pt0 = t.Count<Point>();
        t.Cmd("PO", "10,10", "20,20", "");
        t.Ok(t.Count<Point>() == pt0 + 2, "POINT hai điểm");

        // A line from x = 0 to 1000 at y = 20000, reused by DIVIDE and MEASURE.
        var shaft = L(t, 0, 20000, 1000, 20000);
        pt0 = t.Count<Point>();
        t.Cmd("DIV");
        t.Pick(shaft, 100, 20000);
        t.Cmd("4");
        // New points are taken by skipping the earlier count, then sorted. Four segments give
        // three points at 250, 500 and 750.
        var dp = t.Doc.Entities.OfType<Point>().Skip(pt0).Select(p => p.Location.X).OrderBy(x => x).ToList();
        t.Ok(dp.Count == 3 && Eq(dp[0], 250) && Eq(dp[1], 500) && Eq(dp[2], 750), "DIVIDE 4 đoạn");

        pt0 = t.Count<Point>();
        // The pick at x = 950 is nearer the end at x = 1000, so 300-unit steps are measured from
        // there: 700, 400 and 100.
        t.Cmd("ME");
        t.Pick(shaft, 950, 20000);
        t.Cmd("300");
        var mp = t.Doc.Entities.OfType<Point>().Skip(pt0).Select(p => p.Location.X).OrderBy(x => x).ToList();
        t.Ok(mp.Count == 3 && Eq(mp[0], 100) && Eq(mp[1], 400) && Eq(mp[2], 700), "MEASURE 300 từ đầu cuối");

        // Both values land in the document header, and the negative size is stored as typed.
        t.Cmd("PTYPE", "35", "-3");
        t.Ok(t.Doc.Header.PointDisplayMode == 35 && Eq(t.Doc.Header.PointDisplaySize, -3), "PTYPE 35 / -3");

        // The two corners set the insert point (0,5000) and a width of 3000. The two lines are
        // joined with the MTEXT paragraph code \P, and an empty line ends input.
        t.Cmd("T", "0,5000", "3000,4000", "Dòng 1 có dấu", "Dòng 2", "");
        var mt = t.Last<MText>();
        // The text style is expected to be the application's "DALMERIX" style.
        t.Ok(mt != null && mt!.Value == "Dòng 1 có dấu\\PDòng 2" && Eq(mt.RectangleWidth, 3000) &&
             Eq(mt.InsertPoint, 0, 5000) && mt.Style != null && mt.Style.Name == "DALMERIX", "MTEXT hai dòng (khung 3000, kiểu DALMERIX)");

        // ---------- sửa ----------
        log.AppendLine("== sửa");
        // A line from x = 0 to 1000 at y = -1000, broken between the pick at 200 and the point
        // 700.
        var brl = L(t, 0, -1000, 1000, -1000);
        int lc0 = t.Count<Line>();
        t.Cmd("BR");
        t.Pick(brl, 200, -1000);
        t.Cmd("700,-1000");
        // The pieces are found by their Y value and sorted by their left end, so whichever piece
        // kept the original object does not matter.
        var parts = t.Doc.Entities.OfType<Line>()
                        .Where(l => Math.Abs(l.StartPoint.Y + 1000) < 1e-9)
                        .OrderBy(l => Math.Min(l.StartPoint.X, l.EndPoint.X))
                        .ToList();
        // One more line in total: pieces [0,200] and [700,1000].
        t.Ok(t.Count<Line>() == lc0 + 1 && parts.Count == 2 &&
             Eq(Math.Max(parts[0].StartPoint.X, parts[0].EndPoint.X), 200) &&
             Eq(Math.Min(parts[1].StartPoint.X, parts[1].EndPoint.X), 700), "");
        // Undo must both remove the extra piece and give the original line back its end at x =
        // 1000.
        t.Ed.Undo();
        t.Ok(t.Count<Line>() == lc0 && Eq(brl.EndPoint, 1000, -1000), "BREAK hoàn tác");

        // The circle is centred at (5000,-5000) with radius 500. The pick at angle 0° and the
        // second point at 90° mark the part to remove.
        var brc = new Circle { Center = new CSMath.XYZ(5000, -5000, 0), Radius = 500 };
        t.Ed.AddEntities(new List<Entity> { brc }, "Thêm đối tượng");
        int ac0 = t.Count<Arc>();
        t.Cmd("BR");
        t.Pick(brc, 5500, -5000);
        t.Cmd("5000,-4500");
        var arc = t.Last<Arc>();
        // Two alternatives joined by ||. Because && binds tighter, the first requires the circle
        // to be gone and the end angle 0, and the second accepts an end angle of 2π. Both require
        // a start angle of π/2.
        t.Ok(t.Count<Arc>() == ac0 + 1 && brc.Document == null &&
             Eq(arc!.StartAngle, Math.PI / 2) && Eq(arc.EndAngle, 0, 1e-9) ||
             arc != null && Eq(arc.StartAngle, Math.PI / 2) && Math.Abs(arc.EndAngle - 2 * Math.PI) < 1e-9,
             "BREAK tròn: bỏ phần ngược kim 0°→90° (còn cung 90°→360°)");

        // A closed unit square broken at one point on its bottom edge.
        var brp = t.Ed.AddPolyline(new List<CSMath.XY>
        {
            new(0, -8000), new(1000, -8000), new(1000, -7000), new(0, -7000) }, true);
        t.Cmd("BRP");
        t.Pick(brp, 500, -8000);
        t.Cmd("500,-8000");
        // Breaking a closed polyline at (500,-8000) opens it there. The point becomes both the
        // first and last vertex, so 4 corners + 2 = 6 vertices.
        t.Ok(!brp.IsClosed && brp.Vertices.Count == 6 &&
             Eq(brp.Vertices[0].Location, 500, -8000) && Eq(brp.Vertices[5].Location, 500, -8000),
             "BREAKATPOINT đa tuyến kín → hở tại điểm");

        // Three lines meeting end to end in a U shape; the middle one is reversed relative to a
        // single path.
        var j1 = L(t, 0, 2000, 1000, 2000);
        var j2 = L(t, 1000, 2000, 1000, 3000);
        var j3 = L(t, 0, 3000, 1000, 3000);
        pc0 = t.Count<LwPolyline>();
        t.Sel(j1, j2, j3);
        t.Cmd("J");
        var jp = t.Last<LwPolyline>();
        // One polyline through 4 points, left open because the ends (0,2000) and (0,3000) do not
        // meet. The source lines leave the document.
        t.Ok(t.Count<LwPolyline>() == pc0 + 1 && jp!.Vertices.Count == 4 && !jp.IsClosed &&
             j1.Document == null && j3.Document == null, "JOIN 3 đường nối đầu → đa tuyến 3 đoạn");
        // Undo must put back all three lines and remove the polyline.
        t.Ed.Undo();
        t.Ok(j1.Document == t.Doc && j2.Document == t.Doc && j3.Document == t.Doc &&
             t.Count<LwPolyline>() == pc0, "JOIN hoàn tác");

        // Collinear lines with a 100-unit gap. The join keeps g1, stretches it to 0..300 and
        // removes g2.
        var g1 = L(t, 0, -2000, 100, -2000);
        var g2 = L(t, 200, -2000, 300, -2000);
        t.Sel(g1, g2);
        t.Cmd("J");
        t.Ok(g2.Document == null && Eq(g1.StartPoint, 0, -2000) && Eq(g1.EndPoint, 300, -2000),
             "JOIN hai đường thẳng hàng có khe → một đường");

        // Arcs on the same circle spanning 0–90° and 180–270°.
        var a1 = new Arc { Center = new CSMath.XYZ(0, -15000, 0), Radius = 500, StartAngle = 0, EndAngle = Math.PI / 2 };
        var a2 = new Arc { Center = new CSMath.XYZ(0, -15000, 0), Radius = 500, StartAngle = Math.PI, EndAngle = 3 * Math.PI / 2 };
        t.Ed.AddEntities(new List<Entity> { a1, a2 }, "Thêm đối tượng");
        t.Sel(a1, a2);
        t.Cmd("J");
        // The joined span is measured with wrap-around: 2π is added when the end angle is below
        // the start angle. Either join direction then gives 3π/2.
        t.Ok(a2.Document == null && a1.Document == t.Doc &&
             Eq(a1.EndAngle - a1.StartAngle + (a1.EndAngle < a1.StartAngle ? 2 * Math.PI : 0), 3 * Math.PI / 2),
             "JOIN hai cung cùng vòng → một cung 270°");

        // c1 ends at x = 1000 and c2 starts at y = 6500. Extended, they meet at (1500,6000).
        var c1 = L(t, 0, 6000, 1000, 6000);
        var c2 = L(t, 1500, 6500, 1500, 7500);
        lc0 = t.Count<Line>();
        t.Cmd("CHA", "D", "100", "200");
        t.Pick(c1, 500, 6000);
        t.Pick(c2, 1500, 7000);
        // From the corner (1500,6000), c1 is cut back 100 to x = 1400 and c2 200 to y = 6200. A
        // new line joins (1400,6000) to (1500,6200).
        t.Ok(Eq(c1.EndPoint, 1400, 6000) && Eq(c2.StartPoint, 1500, 6200) &&
             t.Count<Line>() == lc0 + 1 && Eq(t.Last<Line>()!.StartPoint, 1400, 6000),
             "CHAMFER D 100 / 200 (kéo dài tới góc rồi vát)");

        // A line from 0 to 1000. Each LENGTHEN form changes the end nearest the pick, and an empty
        // input ends the command.
        var lenl = L(t, 0, 8000, 1000, 8000);
        // DE 250 picked at x = 900 moves the end from 1000 to 1250.
        t.Cmd("LEN", "DE", "250");
        t.Pick(lenl, 900, 8000);
        t.Cmd("");
        t.Ok(Eq(lenl.EndPoint, 1250, 8000) && Eq(lenl.StartPoint, 0, 8000), "LENGTHEN DE 250 (đầu gần điểm bấm)");
        // T 2000 picked at x = 10: the length grows from 1250 to 2000 at the start, so 1250 − 2000
        // = −750.
        t.Cmd("LEN", "T", "2000");
        t.Pick(lenl, 10, 8000);
        t.Cmd("");
        t.Ok(Eq(lenl.StartPoint, -750, 8000) && Eq(lenl.EndPoint, 1250, 8000), "LENGTHEN T 2000 từ đầu đầu");
        // P 50 picked near the end: 50 % of 2000 is 1000 measured from the start at −750, so the
        // end goes to 250.
        t.Cmd("LEN", "P", "50");
        t.Pick(lenl, 1200, 8000);
        t.Cmd("");
        t.Ok(Eq(lenl.EndPoint, 250, 8000), "LENGTHEN P 50 %");

        // A 90° arc of radius 1000. Adding its own length, 1000 × π/2, sweeps a further 90°, and
        // the pick at 90° chooses the end angle.
        var lena = new Arc { Center = new CSMath.XYZ(0, 9000, 0), Radius = 1000, StartAngle = 0, EndAngle = Math.PI / 2 };
        t.Ed.AddEntities(new List<Entity> { lena }, "Thêm đối tượng");
        // F rounds the length to four decimals, which stays within Eq's relative tolerance for the
        // angle.
        t.Cmd("LEN", "DE", F(1000 * Math.PI / 2));
        t.Pick(lena, 0, 10000);
        t.Cmd("");
        t.Ok(Eq(lena.EndAngle, Math.PI) && Eq(lena.StartAngle, 0, 1e-9), "LENGTHEN cung thêm 90°");

        var alp = t.Ed.AddPolyline(new List<CSMath.XY>
        {
            new(0, 30000), new(1000, 30000), new(1000, 31000), new(0, 31000) }, true);
        t.Sel(alp);
        // Source pair (0,30000)→(1000,30000) goes to (100,100)→(100,1100). Both vectors are 1000
        // long and turned by 90°, and "K" keeps the scale, so vertex 1 lands on (100,1100).
        t.Cmd("AL", "0,30000", "100,100", "1000,30000", "100,1100", "K");
        t.Ok(Eq(alp.Vertices[0].Location, 100, 100) && Eq(alp.Vertices[1].Location, 100, 1100),
             "ALIGN 2 cặp điểm (xoay 90°, không tỉ lệ)");
        t.Sel(alp);
        // Source (100,100)→(100,1100), 1000 long, goes to (0,0)→(0,2000), 2000 long: no turn and
        // scale ×2. Vertex 2, at (-900,1100) after the first ALIGN, is (-1000,1000) from the base,
        // doubled to (-2000,2000).
        t.Cmd("AL", "100,100", "0,0", "100,1100", "0,2000", "C");
        t.Ok(Eq(alp.Vertices[1].Location, 0, 2000) && Eq(alp.Vertices[2].Location, -2000, 2000),
             "ALIGN có tỉ lệ ×2");

        // PEDIT on a plain line should replace it with a new two-vertex polyline.
        var pel = L(t, 0, 40000, 1000, 40000);
        pc0 = t.Count<LwPolyline>();
        t.Cmd("PE");
        t.Pick(pel, 500, 40000);
        // After the pick, the remaining inputs are given in one Cmd call and "X" ends the command.
        // The check expects width 20.
        t.Cmd("C", "W", "20", "X");
        var pe = t.Last<LwPolyline>()!;
        t.Ok(pel.Document == null && t.Count<LwPolyline>() == pc0 + 1 &&
             Eq(pe.ConstantWidth, 20) && pe.Vertices.Count == 2, "PEDIT đường → đa tuyến, W 20");
        // A line starting at the polyline's end (1000,40000), added with the J option.
        var pej = L(t, 1000, 40000, 1000, 41000);
        t.Cmd("PE");
        t.Pick(pe, 500, 40000);
        t.Sel(pej);
        t.Cmd("J", "");
        // The line should be absorbed, adding one vertex.
        t.Ok(pej.Document == null && pe.Vertices.Count == 3, "PEDIT J nối thêm đường");
        t.Cmd("PE");
        t.Pick(pe, 500, 40000);
        // After R, the former last vertex (1000,41000) comes first.
        t.Cmd("R", "X");
        t.Ok(Eq(pe.Vertices[0].Location, 1000, 41000), "PEDIT R đảo chiều");

        // ---------- chọn / bộ nhớ tạm / block ----------
        log.AppendLine("== chọn / bộ nhớ tạm / block");
        // Two test layers with different colours. sa and sb share TEST_A and sc is on TEST_B.
        var lyA = new Layer("TEST_A") { Color = new Color(1) };
        var lyB = new Layer("TEST_B") { Color = new Color(3) };
        t.Doc.Layers.Add(lyA);
        t.Doc.Layers.Add(lyB);
        var sa = L(t, 0, 50000, 100, 50000, lyA);
        var sb = L(t, 0, 50100, 100, 50100, lyA);
        var sc = L(t, 0, 50200, 100, 50200, lyB);

        t.Sel(sa);
        // Starting from sa, SELSIM should add sb (same type and layer) and leave out sc (other
        // layer).
        t.Cmd("SELSIM");
        t.Ok(t.Ed.Selection.Count == 2 && t.Ed.Selection.Contains(sb) &&
             !t.Ed.Selection.Contains(sc), "SELECTSIMILAR cùng loại + lớp (giữ tập chọn)");
        t.Sel(sa, sc);
        // COUNTSEL writes its table to LastReport and must leave the selection as it was.
        t.Cmd("COUNTSEL");
        t.Ok(t.C.LastReport != null && t.C.LastReport.Contains("Tổng: 2") &&
             t.C.LastReport.Contains("TEST_A: 1") && t.Ed.Selection.Count == 2,
             "COUNTSEL đếm theo loại, lớp, giữ tập chọn");

        // ADDSELECTED: vẽ đối tượng cùng loại trên lớp của mẫu, lớp hiện hành không đổi.
        int before = t.Doc.Entities.Count();
        // The current layer name is kept, or "" when there is none, to confirm ADDSELECTED does
        // not change it.
        string curBefore = t.Ed.CurrentLayer?.Name ?? "";
        t.Sel(sc);
        // Two points and Enter draw a new line of the sample's type on the sample's layer, TEST_B.
        t.Cmd("ADDSELECTED", "0,50300", "100,50300", "");
        var sd = t.Doc.Entities.OfType<Line>().FirstOrDefault(l => Math.Abs(l.StartPoint.Y - 50300) < 1e-6);
        t.Ok(t.Doc.Entities.Count() == before + 1 && sd != null &&
             sd!.Layer == lyB && (t.Ed.CurrentLayer?.Name ?? "") == curBefore,
             "ADDSELECTED vẽ đường mới trên lớp của mẫu, lớp hiện hành giữ nguyên");
        t.Cmd("LINE", "0,50400", "100,50400", "");
        var se = t.Doc.Entities.OfType<Line>().FirstOrDefault(l => Math.Abs(l.StartPoint.Y - 50400) < 1e-6);
        t.Ok(se != null && se!.Layer != lyB, "lệnh sau ADDSELECTED trở lại lớp hiện hành");

        // COPYCLIP / PASTECLIP / PASTEORIG / CUTCLIP
        int before2 = t.Doc.Entities.Count();
        t.Sel(sa, sc);
        t.Cmd("COPYCLIP");
        // With sa and sc copied, the base point is their lower-left corner (0,50000), sa's start.
        // Pasting at (1000,60000) therefore puts sa's copy there, still on TEST_A.
        t.Cmd("PASTECLIP", "1000,60000");
        var pasted = t.Doc.Entities.Skip(before2).OfType<Line>().ToList();
        // Pasted entities are found by skipping the count taken before the paste.
        t.Ok(t.Doc.Entities.Count() == before2 + 2 &&
             pasted.Any(l => Eq(l.StartPoint, 1000, 60000) && l.Layer == lyA),
             "COPYCLIP → PASTECLIP (gốc = góc trái dưới)");
        // The same clipboard pasted again at its original position adds two more, giving +4.
        t.Cmd("PASTEORIG");
        t.Ok(t.Doc.Entities.Count() == before2 + 4, "PASTEORIG tại chỗ cũ");
        t.Sel(sc);
        // Cutting sc removes the original, so the total drops to +3.
        t.Cmd("CUTCLIP");
        t.Ok(sc.Document == null && t.Doc.Entities.Count() == before2 + 3, "CUTCLIP xóa bản gốc");
        // Undo must bring the very same sc object back into the document.
        t.Ed.Undo();
        t.Ok(sc.Document == t.Doc, "CUTCLIP hoàn tác");

        // BLOCK rồi INSERT
        int ic0 = t.Count<Insert>();
        int ec0 = t.Count<Line>();
        // Two lines that become the block's contents, with base point (0,70000).
        var p1 = L(t, 0, 70000, 500, 70000);
        var p2 = L(t, 500, 70000, 500, 70500);
        t.Sel(p1, p2);
        // BLOCK defines BLK_THU from the selection and replaces the two lines with one insert at
        // the base point.
        t.Cmd("B", "BLK_THU", "0,70000");
        var ins = t.Last<Insert>();
        t.Ok(t.Doc.BlockRecords.Contains("BLK_THU") && t.Count<Insert>() == ic0 + 1 &&
             p1.Document == null && ins!.Block.Entities.Count() == 2 &&
             Eq(ins.InsertPoint, 0, 70000), "BLOCK tạo + thay bằng bản chèn");
        // Inputs are name, point, scale 2 and rotation 30 in degrees. The rotation is stored in
        // radians, so the check expects 30π/180.
        t.Cmd("I", "BLK_THU", "5000,70000", "2", "30");
        // The insert at (5000,70000) is found by position, with the last insert as a fallback, and
        // is logged before the check.
        var ins2 = t.Doc.Entities.OfType<Insert>()
                       .FirstOrDefault(x => Eq(x.InsertPoint, 5000, 70000)) ?? t.Last<Insert>()!;
        log.AppendLine("  (insert: n " + t.Count<Insert>() + "/" + (ic0 + 2) + ", tỉ lệ " +
                       F(ins2.XScale) + ", góc " + F(ins2.Rotation) +
                       ", điểm " + F(ins2.InsertPoint.X) + "," + F(ins2.InsertPoint.Y) +
                       ", cùng block " + (ins2.Block == ins!.Block) + " " + ins2.Block.Name + "/" + ins.Block.Name + ")");
        t.Ok(t.Count<Insert>() == ic0 + 2 && Eq(ins2.XScale, 2) && Eq(ins2.Rotation, 30 * Math.PI / 180) &&
             Eq(ins2.InsertPoint, 5000, 70000) && ins2.Block == ins!.Block,
             "INSERT tỉ lệ 2, góc 30° (cùng định nghĩa)");
        // Undo runs in reverse order. After both, the original lines return, the first insert is
        // gone and the block definition is left in place.
        t.Ed.Undo();   // INSERT
        t.Ed.Undo();   // BLOCK
        t.Ok(p1.Document == t.Doc && p2.Document == t.Doc && ins!.Document == null &&
             t.Count<Insert>() == ic0,
             "BLOCK hoàn tác (trả đối tượng, bỏ bản chèn; định nghĩa để lại không dùng)");
        // Redo in forward order re-creates both inserts.
        t.Ed.Redo();
        t.Ed.Redo();
        t.Ok(t.Doc.BlockRecords.Contains("BLK_THU") && t.Count<Insert>() == ic0 + 2,
             "BLOCK / INSERT làm lại");

        // LAYISO / LAYUNISO / bật-tắt-đóng-tham chiếu / LAYMCH
        log.AppendLine("== lớp / xem");
        // LAYISO on sa's layer turns TEST_B off and makes TEST_A current.
        t.Sel(sa);
        t.Cmd("LAYISO");
        t.Ok(lyA.IsOn && !lyB.IsOn && t.Ed.CurrentLayer == lyA, "LAYISO (tắt lớp khác, lớp hiện hành vào lớp cô lập)");
        t.Cmd("LAYUNISO");
        t.Ok(lyB.IsOn, "LAYUNISO trả lại");
        // LAYOFF takes picks until Enter, then turns off the picked entities' layers.
        t.Cmd("LAYOFF");
        t.Pick(sc, 50, 50200);
        t.Cmd("");              // Enter kết thúc chọn nhiều → tắt TEST_B
        t.Ok(!lyB.IsOn, "LAYOFF");
        t.Cmd("LAYON");
        t.Ok(lyB.IsOn, "LAYON");
        t.Cmd("LAYFRZ");
        t.Pick(sc, 50, 50200);
        t.Cmd("");
        t.Ok((lyB.Flags & LayerFlags.Frozen) != 0, "LAYFRZ");
        t.Cmd("LAYTHW");
        t.Ok((lyB.Flags & LayerFlags.Frozen) == 0, "LAYTHW");
        // LAYMCUR acts on a single pick, with no Enter.
        t.Cmd("LAYMCUR");
        t.Pick(sc, 50, 50200);
        t.Ok(t.Ed.CurrentLayer == lyB, "LAYMCUR");
        t.Sel(sb);
        // LAYMCH moves the selected sb to the layer of the picked sc.
        t.Cmd("LAYMCH");
        t.Pick(sc, 50, 50200);
        t.Ok(sb.Layer == lyB, "LAYMCH");

        // ZOOM khung / P / 2X
        var vz = t.C.View;
        // The view state is saved to check that ZOOM P restores it and 2X doubles K.
        double kz = vz.K, cxz = vz.Cx;
        // A window from (0,0) to (1000,1000) centres the view on (500,500).
        t.Cmd("Z", "0,0", "1000,1000");
        t.Ok(Eq(vz.Cx, 500) && Eq(vz.Cy, 500) && vz.K > kz, "ZOOM khung");
        // ZOOM P must restore the centre and K from before the window zoom.
        t.Cmd("Z", "P");
        t.Ok(Eq(vz.Cx, cxz) && Eq(vz.K, kz), "ZOOM P");
        // 2X is checked against the saved K, which ZOOM P has just restored.
        t.Cmd("Z", "2X");
        t.Ok(Eq(vz.K, kz * 2), "ZOOM 2X");
        t.Cmd("RE");
        t.Ok(t.C.Message.StartsWith("Đã dựng lại hình"), "REGEN");

        // Enter thoát, Esc giữa lệnh
        t.Cmd("BR");
        // Enter on BREAK's first prompt, with nothing picked, must end the command.
        t.Cmd("");
        t.Ok(t.Idle, "Enter thoát lệnh");
        // Esc after the first ellipse point must cancel and say so in the message.
        t.Cmd("EL", "0,0");
        // Escape is called on the controller directly, not sent as text.
        t.C.Escape();
        t.Ok(t.Idle && t.C.Message.Contains("Thôi"), "Esc giữa lệnh");

        // ---------- lưu ----------
        var path = Path.Combine(dir, "cmdtest.dwg");
        // The whole test drawing is saved and read back. The reloaded file must match the live
        // document in total count, ellipse count and the accented MTEXT.
        DalmerixCad.Save(doc, path);
        var back = DalmerixCad.Open(path);
        // The logged list of entity kinds, grouped by ObjectName and sorted, shows what the file
        // kept.
        string kindsS = string.Join(", ",
            back.Entities.GroupBy(e => e.ObjectName)
                .OrderBy(g => g.Key)
                .Select(g => g.Key + " " + g.Count()));
        log.AppendLine("cmdtest.dwg: " + kindsS);
        t.Ok(back.Entities.Count() == t.Doc.Entities.Count() &&
             back.Entities.OfType<Ellipse>().Count() == t.Count<Ellipse>() &&
             back.Entities.OfType<MText>().Any(m => m.Value.StartsWith("Dòng 1")), "ghi / đọc lại DWG");

        // Dán khác bản vẽ: COPYCLIP các đối tượng trên lớp đang bật rồi PASTEORIG sang bản vẽ mới.
        if (!string.IsNullOrEmpty(dwg) && File.Exists(dwg))
        {
            // Reads the given DWG and copies every entity on a layer that is on, or with no layer,
            // into a new document.
            log.AppendLine("== dán khác bản vẽ: " + Path.GetFileName(dwg));
            var src = DalmerixCad.Open(dwg);
            var t1 = Open(src, log);
            // Entities with a null layer are kept rather than filtered out.
            var es = src.Entities.Where(e => e.Layer == null || e.Layer.IsOn).ToList();
            t1.Sel(es.ToArray());
            t1.Cmd("COPYCLIP");
            var dst = DalmerixCad.NewDocument();
            var t2 = Open(dst, log);
            t2.Cmd("PASTEORIG");
            log.AppendLine("  " + t2.C.Message);
            var ldst = dst.Entities.GroupBy(e => e.ObjectName)
                          .OrderBy(g => g.Key)
                          .Select(g => g.Key + " " + g.Count());
            log.AppendLine("  đích: " + string.Join(", ", ldst));
            // At least 90 % must arrive, using integer division: 25 sources need 25 × 9 / 10 = 22.
            t2.Ok(dst.Entities.Count() > 0 && dst.Entities.Count() >= es.Count * 9 / 10,
                  "PASTEORIG " + dst.Entities.Count() + " / " + es.Count + " đối tượng");
            // khung hình bản dán phải trùng bản gốc.
            double slx0, sly0, slx1, sly1, dlx0, dly0, dlx1, dly1;
            // The visible extents of both scenes are compared. Each VisibleExtents call must
            // succeed for the check to pass.
            bool bsrc = t1.Ed.Cs.Scene.VisibleExtents(out slx0, out sly0, out slx1, out sly1);
            bool bdst = t2.Ed.Cs.Scene.VisibleExtents(out dlx0, out dly0, out dlx1, out dly1);
            // The tolerance is 0.2 % of the source's larger side, e.g. 10000 wide → 20 units on
            // every edge.
            double tol = 0.002 * Math.Max(slx1 - slx0, sly1 - sly0);
            t2.Ok(bsrc && bdst && Math.Abs(slx0 - dlx0) < tol && Math.Abs(sly1 - dly1) < tol &&
                  Math.Abs(slx1 - dlx1) < tol && Math.Abs(sly0 - dly0) < tol,
                  "khung hình bản dán trùng bản gốc (" + F(dlx1 - dlx0) + " × " + F(dly1 - dly0) +
                  ") — gốc " + F(slx0) + "," + F(sly0) + " … " + F(slx1) + "," + F(sly1) +
                  " / dán " + F(dlx0) + "," + F(dly0) + " … " + F(dlx1) + "," + F(dly1));
            var path2 = Path.Combine(dir, "cmdpaste.dwg");
            DalmerixCad.Save(dst, path2);
            var back2 = DalmerixCad.Open(path2);
            t2.Ok(back2.Entities.Count() == dst.Entities.Count(),
                  "cmdpaste.dwg ghi / đọc lại " + back2.Entities.Count());
            // xóa các bản chèn trỏ thẳng định nghĩa động trong bản gốc, ghi DWG;
            // rồi hoàn tác và ghi lại.
            var dynInsC = src.Entities.OfType<Insert>()
                             .Where(i => i.Block != null && i.Block.IsDynamic)
                             .Cast<Entity>()
                             .ToList();
            // Deletes the top-level inserts whose block is itself dynamic, saves, then undoes and
            // saves again. Each save's exception message is caught and logged in its check.
            if (dynInsC.Count > 0)
            {
                // Deletes through the editor, so the deletion is on the undo stack for the Undo
                // below.
                t1.Ed.Delete(dynInsC);
                var path3 = Path.Combine(dir, "cmd_xoa_dong.dwg");
                string? err3 = null;
                try
                {
                    DalmerixCad.Save(src, path3);
                }
                catch (Exception ex3)
                {
                    err3 = ex3.Message;
                }
                t1.Ok(err3 == null, "xóa " + dynInsC.Count + " bản chèn trỏ thẳng định nghĩa động rồi ghi DWG" + (err3 != null ? ": " + err3 : ""));
                // Undo restores the deleted inserts before the second save.
                t1.Ed.Undo();
                err3 = null;
                try
                {
                    DalmerixCad.Save(src, Path.Combine(dir, "cmd_xoa_dong_hoantac.dwg"));
                }
                catch (Exception ex4)
                {
                    err3 = ex4.Message;
                }
                t1.Ok(err3 == null, "hoàn tác xóa rồi ghi DWG" + (err3 != null ? ": " + err3 : ""));
            }
            // The two extra sessions keep their own counters, which are added into the main
            // session's totals here.
            t.Pass += t2.Pass + t1.Pass;
            t.Fail += t2.Fail + t1.Fail;
        }

        // When nothing failed the pass count appears on both sides of the slash; otherwise the
        // line shows failures over all checks.
        log.AppendLine(t.Fail == 0
            ? "ĐẠT " + t.Pass + " / " + t.Pass
            : "LỖI " + t.Fail + " / " + (t.Pass + t.Fail));
        // The exit code is 0 only when every check in every session passed.
        return t.Fail == 0 ? 0 : 1;
    }
}
