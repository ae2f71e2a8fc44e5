/*
 * Turns the structural solids of a drawing into an analysis model: storey elevations become
 * levels, plan points become joints, columns become vertical frames, walls become four-joint
 * shells, beams become frames, and slabs become area elements. Build runs the steps in a fixed
 * order: materials and project flags, then levels, then columns and walls, then beams, slabs and
 * wall line loads on beams, and last the trimming of empty bottom levels and the grid lines.
 * Columns and walls come before beams because they fill the snap targets that beam ends attach to.
 * Geometry is worked in millimetres relative to each storey's origin and stored in metres. The
 * point-in-polygon, projection, chord and edge-distance helpers are shared by beam snapping, slab
 * holes and wall loads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using Clipper2Lib;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Chuyển phần kết cấu (cột/dầm/vách/sàn) bản vẽ Dalmerix thành mô hình phân tích:
/// cột/dầm thành thanh theo trục, vách và sàn thành tấm; kèm mức tầng, nút, tiết diện,
/// lỗ thông tầng, hoạt tải theo phòng, tải tường trên dầm và lưới trục.</summary>
public static class KcAnalytic
{
    /// <summary>
    /// Project setting keys read by Build. A value of exactly "1" turns the wall or slab shell flag
    /// on, and the wall mesh value is kept only when it parses to a number between 0.2 and 3.
    /// </summary>
    public const string WallShellKey = "ptkcVachVo";
    public const string WallMeshKey = "ptkcLuoiVach";
    public const string SlabShellKey = "ptkcSanVo";

    /// <summary>
    /// Invariant culture, so numbers parse and format with a '.' decimal point whatever the machine
    /// locale is.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    // Mô đun đàn hồi (MPa) theo cấp bê tông B.
    static readonly Dictionary<double, double> EbOf = new()
    {
        { 10, 19_000 }, { 12.5, 21_500 }, { 15, 24_000 }, { 20, 27_500 }, { 25, 30_000 },
        { 30, 32_500 }, { 35, 34_500 }, { 40, 36_000 }, { 45, 37_000 }, { 50, 38_000 },
    };

    // ---- Mô hình ----
    public sealed class Level { public string Name, Ascii; public double Z; }
    /// <summary>
    /// Id is 1-based in creation order. Lv indexes Levels. Pt is the 1-based index into Model.Pts,
    /// shared by every joint at the same rounded plan position. X, Y and Z are in metres, and Fixed
    /// marks joints on level 0.
    /// </summary>
    public sealed class Joint { public int Id, Lv, Pt; public double X, Y, Z; public bool Fixed; }
    public sealed class Frame
    {
        public string Label, Sec, What; public bool Col; public int I, J, Lv; public int Span;
        /// <summary>
        /// Px and Py are the segment or column position in drawing millimetres with the storey
        /// origin added back.
        /// </summary>
        public double Ang; public ulong Src; public double Px, Py;
        /// <summary>
        /// Wall line loads as [start fraction, end fraction, kN/m], with fractions measured along
        /// I→J.
        /// </summary>
        public List<double[]> Wall = new();
    }
    public sealed class Area
    {
        /// <summary>
        /// Js holds joint Ids in perimeter order. Holes are shaft outlines in metres relative to
        /// the storey origin, and Ox/Oy is that origin in millimetres.
        /// </summary>
        public string Label, Sec, Room; public bool Wall; public int Lv;
        public ulong Src; public double Sdl, Live, Ang;
        public double Ox, Oy;
        public List<int> Js = new();
        public List<double[][]> Holes = new();
    }
    /// <summary>
    /// B, H, T1 and T2 are in metres. Shape, T1 and T2 are set only for special-shape columns;
    /// rectangular columns and beams leave them at zero.
    /// </summary>
    public sealed class FSec { public string Name; public bool Col; public double B, H; public int Shape; public double T1, T2; }
    /// <summary>
    /// T is the thickness in metres, taken from the wall width or the slab depth.
    /// </summary>
    public sealed class ASec { public string Name; public bool Wall; public double T; }
    /// <summary>
    /// C is the position in metres from the first grid line. AlongX lines come from the GridX
    /// spacings and are numbered; the others come from GridY and are lettered.
    /// </summary>
    public sealed class Grid { public string Label; public bool AlongX; public double C; }

    public sealed class Model
    {
        public List<Level> Levels = new();
        public List<Joint> Joints = new();
        public List<Frame> Frames = new();
        public List<Area> Areas = new();
        public Dictionary<string, FSec> FSecs = new();
        public Dictionary<string, ASec> ASecs = new();
        public List<Grid> Grids = new();
        public List<double[]> Pts = new();	// toạ độ điểm (m) theo pointId
        public bool WallShell;		// cờ dự án WallShellKey
        public double WallMesh;		// mắt lưới vách (m), cờ dự án WallMeshKey
        public bool SlabShell;		// cờ dự án SlabShellKey
        /// <summary>
        /// These defaults stay in place only when the project is missing; Materials overwrites them
        /// otherwise, falling back to B20 / 27 500 MPa / 400 when nothing parses.
        /// </summary>
        public string Mat = "B20", Rebar = "CB400V";
        public double E = 27_500, Fc = 16, Fy = 400;
        public List<string> Notes = new();
        public string Title = "";
    }

    /// <summary>
    /// Load defaults for slabs and the wall-load switch. WallTop is in millimetres and every other
    /// value is in the load units used by the exporter.
    /// </summary>
    public sealed class Opts
    {
        public double Sdl = 1.5;          // hoàn thiện/thiết bị
        public double Live = 1.5;         // tải sử dụng phòng ở
        public double LiveRoof = 0.75;    // mái
        public double WallTop = 350;      // trừ khỏi chiều cao tầng khi tính chiều cao tường (mm)
        public bool WallLoads = true;
    }

    /// <summary>
    /// Beam axis in millimetres relative to its storey origin. Ox and Oy keep that origin so the
    /// Frame position can be restored in drawing coordinates. Key is scratch space used only to
    /// order spans.
    /// </summary>
    sealed class RawBeam
    {
        public double Ax, Ay, Bx, By, W, H, Ox, Oy;
        public int Lv; public ulong Src; public string What;
        public double Key; public int Span;
    }
    /// <summary>
    /// One record per level from the column bottom to its top inclusive, so a beam at either end
    /// level can snap to the column centre.
    /// </summary>
    sealed class ColFoot { public double Cx, Cy; public double[] Poly; public int Lv; }
    /// <summary>
    /// Wall axis with its thickness W, used as a snap target for beam ends.
    /// </summary>
    sealed class Seg { public double Ax, Ay, Bx, By, W; public int Lv; }
    sealed class KtSolidRef { public double Ox, Oy; }
    /// <summary>
    /// Wall outline loops, relative to the storey origin, with the unit weight (kN/m³) of the wall
    /// material.
    /// </summary>
    sealed class WallPoly { public List<double[]> Loops; public double Gamma; }

    // =================================================================== BUILD

    /// <summary>Vật liệu từ thông số dự án: cấp bê tông (thân, rồi dầm) và mác thép.</summary>
    static void Materials(Model m, Project prj)
    {
        // The body concrete grade is read first; the beam grade is used only when the body grade
        // is empty.
        string bt = null;
        if (prj != null)
        {
            prj.S.TryGetValue("btThan", out bt);
            if (string.IsNullOrWhiteSpace(bt)) prj.S.TryGetValue("btDam", out bt);
        }
        // Pulls the number after "B" and accepts a comma decimal. For example, "B25" gives 25,
        // which gives E 30 000. A grade not in EbOf, such as 22.5, keeps the name B22.5 but gets E
        // 27 500.
        var mb = Regex.Match(bt ?? "", @"B\s*(\d+(?:[.,]\d+)?)");
        double b = 20;
        if (mb.Success) double.TryParse(mb.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, IC, out b);
        if (!EbOf.TryGetValue(b, out double eb)) eb = 27_500;
        m.Mat = "B" + b.ToString("0.#", IC);
        m.E = eb;
        // Stores 0.8 times the grade number, rounded to one decimal: B20 gives 16 and B25 gives
        // 20.
        m.Fc = Math.Round(0.8 * b, 1);
        string st = null;
        if (prj != null) prj.S.TryGetValue("thep2D", out st);
        // Takes the first run of three digits, so "CB400-V" gives 400 and the rebar name CB400V;
        // with no match the value is 400.
        var mf = Regex.Match(st ?? "", @"(\d{3})");
        m.Fy = mf.Success ? double.Parse(mf.Groups[1].Value, IC) : 400;
        m.Rebar = "CB" + m.Fy.ToString("0", IC) + "V";
    }

    /// <summary>
    /// Used for level names. It normalises through KtDoors.Norm, then replaces every non-ASCII
    /// character and every quote with '_'. An empty result becomes "_", so the name is never empty.
    /// </summary>
    public static string Ascii(string s)
    {
        string t = KtDoors.Norm(s ?? "");
        var sb = new System.Text.StringBuilder();
        foreach (char c in t) sb.Append(c < 128 && c != '"' && c != '\'' ? c : '_');
        return sb.Length > 0 ? sb.ToString() : "_";
    }

    static double Dist(double ax, double ay, double bx, double by) => Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));

    /// <summary>Điểm nằm trong đa giác (mảng phẳng x0,y0,x1,y1…), quy tắc chẵn-lẻ.</summary>
    static bool InPoly(double[] l, double x, double y)
    {
        // Even–odd ray cast toward +x. An edge counts only when it straddles y. The tiny added
        // term keeps the division defined.
        bool g = false; int n = l.Length / 2;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double xi = l[2 * i], yi = l[2 * i + 1], xj = l[2 * j], yj = l[2 * j + 1];
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi + 1e-300) + xi) g = !g;
        }
        return g;
    }
    /// <summary>Điểm nằm trong vùng gồm nhiều vòng: số vòng chứa điểm là lẻ.</summary>
    static bool InLoops(List<double[]> loops, double x, double y)
    {
        // An odd count means the point is inside an outer loop but not inside a hole: a point in
        // the outer loop and in one hole counts 2, which is outside.
        int k = 0;
        foreach (double[] l in loops) if (InPoly(l, x, y)) k++;
        return (k & 1) == 1;
    }
    /// <summary>Chiều dài dây cung qua (x,y) theo phương (dx,dy): khoảng giữa giao điểm gần nhất ở hai phía
    /// với các cạnh của loops; 0 nếu một phía không cắt cạnh nào.</summary>
    static double Chord(List<double[]> loops, double x, double y, double dx, double dy)
    {
        var ts = new List<double>();
        foreach (double[] g in loops)
            for (int n = g.Length / 2, i = 0; i < n; i++)
            {
                // The modulo wraps the last vertex back to the first, so each loop is treated as
                // closed.
                double ax = g[2 * i], ay = g[2 * i + 1], bx = g[(2 * i + 2) % g.Length], by = g[(2 * i + 3) % g.Length];
                double ex = bx - ax, ey = by - ay;
                // A zero cross product means the ray is parallel to the edge, and that edge is
                // skipped.
                double den = dx * ey - dy * ex;
                if (System.Math.Abs(den) < 1e-12) continue;
                // t is the distance along the ray in units of (dx,dy). found is the position along
                // the edge, accepted within [0,1] with a small tolerance so vertices are not
                // missed.
                double t = ((ax - x) * ey - (ay - y) * ex) / den;
                double found = ((ax - x) * dy - (ay - y) * dx) / den;
                if (found >= -1e-9 && found <= 1 + 1e-9) ts.Add(t);
            }
        double tmin = double.NegativeInfinity, tmax = double.PositiveInfinity;
        // Keeps the nearest crossing behind the point and the nearest one ahead. With a unit
        // normal, a point at mid-thickness of a 200 mm wall gives −100 and +100, for a chord of
        // 200.
        foreach (double t in ts) { if (t <= 0 && t > tmin) tmin = t; if (t >= 0 && t < tmax) tmax = t; }
        return double.IsInfinity(tmin) || double.IsInfinity(tmax) ? 0 : tmax - tmin;
    }

    /// <summary>
    /// Reduces a four-corner box to its centre line and width. It is used for walls and beams.
    /// </summary>
    static void Axis(List<double[]> q, out double ax, out double ay, out double bx, out double by, out double w)
    {
        // q: 4 đỉnh theo chu vi. Trục nối trung điểm cặp cạnh NGẮN hơn; w = chiều rộng.
        double e01 = Dist(q[0][0], q[0][1], q[1][0], q[1][1]);
        // When e01 ≥ e12, edges 0-1 and 2-3 are the long sides, so the axis runs from the midpoint
        // of 3-0 to the midpoint of 1-2. Ties take this branch.
        double e12 = Dist(q[1][0], q[1][1], q[2][0], q[2][1]);
        if (e01 >= e12) { ax = (q[3][0] + q[0][0]) / 2; ay = (q[3][1] + q[0][1]) / 2; bx = (q[1][0] + q[2][0]) / 2; by = (q[1][1] + q[2][1]) / 2; w = e12; }
        else { ax = (q[0][0] + q[1][0]) / 2; ay = (q[0][1] + q[1][1]) / 2; bx = (q[2][0] + q[3][0]) / 2; by = (q[2][1] + q[3][1]) / 2; w = e01; }
    }

    /// <summary>Tiết diện cột hình đặc biệt: góc xoay đưa về (-45°, 45°], mỗi lần xoay 90° đổi B↔H (và T1↔T2).
    /// Tên "CD" + B cho dạng 1, còn lại "CL" + BxHxT1xT2 (mm). Trả về góc còn lại.</summary>
    public static double ShapeSec(Model m, Dictionary<string, double> p, double rot, out string name)
    {
        // Reads the shape code and its dimensions in millimetres from the declared profile.
        TorvoLia.ColShape.Dims(p, out int shape, out double B, out double H, out double t1, out double t2);
        double a = rot;
        bool swap = false;
        // For example, a rotation of 100° becomes 10° with B and H swapped, and −45° becomes 45°,
        // also swapped.
        while (a > 45) { a -= 90; swap = !swap; }
        while (a <= -45) { a += 90; swap = !swap; }
        a = System.Math.Round(a, 4);
        // Snaps round-off residue to exactly 0.
        if (System.Math.Abs(a) < 1e-6) a = 0;
        if (swap) { (B, H) = (H, B); (t1, t2) = (t2, t1); }

        string R(double v) => System.Math.Round(v).ToString("0", IC);
        name = shape == 1 ? "CD" + R(B) : "CL" + R(B) + "X" + R(H) + "X" + R(t1) + "X" + R(t2);
        // Names are built from dimensions rounded to the millimetre, so equal shapes share one
        // section, and the first one registered is kept.
        if (!m.FSecs.ContainsKey(name))
            m.FSecs[name] = new FSec { Name = name, Col = true, B = System.Math.Round(B) / 1000, H = System.Math.Round(H) / 1000, Shape = shape, T1 = System.Math.Round(t1) / 1000, T2 = System.Math.Round(t2) / 1000 };
        return a;
    }

    public static Model Build(CadDocument doc, Opts o = null)
    {
        // Without options the Opts defaults are used.
        o = o ?? new Opts();
        var m = new Model();

        var prj = KcMembers.ProjectOf(doc);
        // Without a project the model stays empty, carrying only this note.
        if (prj == null)
        {
            m.Notes.Add("Bản vẽ chưa có dự án kết cấu (cấu kiện Dalmerix: cột DCOT, dầm DD, sàn DSAN…).");
            return m;
        }
        Materials(m, prj);
        if (prj.S.TryGetValue("name", out string nm)) m.Title = nm;
        m.WallShell = prj.S.TryGetValue(WallShellKey, out string ws) && ws == "1";
        m.SlabShell = prj.S.TryGetValue(SlabShellKey, out string ss) && ss == "1";
        // A mesh value outside 0.2–3 m, or one that does not parse, leaves WallMesh at 0.
        if (prj.S.TryGetValue(WallMeshKey, out string wms) && double.TryParse(wms, System.Globalization.NumberStyles.Float, IC, out double wmv) && wmv >= 0.2 && wmv <= 3)
            m.WallMesh = wmv;

        // Only storeys with a region are kept, sorted by elevation. Shaft base/top indexes later
        // point into this same list.
        var sts = Storeys.Get(prj).Where(t => t.HasRegion).OrderBy(t => t.Elev).ToList();
        var solids = Kt3D.KcSolids(doc, false);
        if (solids.Count == 0) { m.Notes.Add("Không có cấu kiện kết cấu nào dựng được 3D."); return m; }

        // ---- Mức: cao độ các tầng; thêm đỉnh cột cao nhất nếu vượt tầng trên cùng quá 500 mm.
        Func<string, Storey> byName = n => sts.FirstOrDefault(t => t.Name == n);
        // Storey elevations are converted from metres to millimetres to match the solid Zb/Zt
        // values.
        var zs = sts.Select(t => t.Elev * 1000).ToList();
        // Khi không có cột nào thì lấy cao độ tầng cao nhất (3300 mm nếu chưa có tầng); khi có tầng
        // giá trị này không bao giờ vượt ngưỡng 500 mm.
        double maxZ = solids.Where(s => s.Cat == "COT").Select(s => s.Zt).DefaultIfEmpty(zs.Count > 0 ? zs.Max() : 3300).Max();
        // With no storeys, the lowest solid bottom becomes the single level.
        if (zs.Count == 0) zs.Add(solids.Min(s => s.Zb));
        // For example, a top storey at 9 900 with a column top at 11 000 adds an 11 000 level; a
        // column top at 10 200 does not.
        if (maxZ > zs.Max() + 500) zs.Add(maxZ);
        // Distinct is exact, so storeys at identical elevations collapse into one level.
        zs = zs.Distinct().OrderBy(z => z).ToList();
        for (int i = 0; i < zs.Count; i++)
        {
            // A storey gives its name only when it lies within 1 mm of the level. Level 0 is
            // always BASE, an unnamed top level is MÁI, and other unnamed levels are MỨC i.
            var st = sts.FirstOrDefault(s => Math.Abs(s.Elev * 1000 - zs[i]) < 1.0);
            string ln = i == 0 ? "BASE" : st?.Name ?? (i == zs.Count - 1 ? "MÁI" : "MỨC " + i);
            string ascii = i == 0 ? "BASE" : Ascii(ln);
            while (m.Levels.Any(l => l.Ascii == ascii)) ascii += "_";
            m.Levels.Add(new Level { Name = ln, Ascii = ascii, Z = zs[i] / 1000.0 });
        }

        // ---- Nút: (mức, x, y) làm tròn mm → một nút; (x, y) → một pointId chung cho mọi mức.
        int LvOf(double z) { int b = 0; double bd = double.MaxValue; for (int i = 0; i < m.Levels.Count; i++) { double d = System.Math.Abs(m.Levels[i].Z * 1000 - z); if (d < bd) { bd = d; b = i; } } return b; }
        // Shifts a drawing point into the storey's local frame by subtracting the storey origin.
        Func<KtSolidRef, double[], double[]> P = (r, p) => new[] { p[0] - r.Ox, p[1] - r.Oy };
        var joints = new Dictionary<string, Joint>();
        var pts = new Dictionary<string, int>();
        // Finds or creates a joint. The key combines level, x and y rounded to the millimetre, so
        // x 1234.6 and y 500.2 on level 2 give "2|1235|500". The same rounded x,y on another level
        // gets a new joint but reuses its Pt.
        Func<double, double, int, Joint> jt = (x, y, lv) =>
        {
            double rx = System.Math.Round(x), ry = System.Math.Round(y);
            string key = lv + "|" + rx.ToString("R", IC) + "|" + ry.ToString("R", IC);
            if (joints.TryGetValue(key, out Joint j)) return j;

            string tl = rx.ToString("R", IC) + "|" + ry.ToString("R", IC);
            if (!pts.TryGetValue(tl, out int pt))
            {
                // Point ids are 1-based and follow the order of Model.Pts.
                pt = m.Pts.Count + 1;
                pts[tl] = pt;
                m.Pts.Add(new[] { rx / 1000.0, ry / 1000.0 });
            }

            // Fixed is provisional here; it is recomputed after empty bottom levels are removed.
            j = new Joint { Id = m.Joints.Count + 1, Lv = lv, Pt = pt, X = rx / 1000, Y = ry / 1000, Z = m.Levels[lv].Z, Fixed = lv == 0 };
            m.Joints.Add(j);
            joints[key] = j;
            return j;
        };

        var cols = new List<ColFoot>();
        var wallSegs = new List<Seg>();
        var raw = new List<RawBeam>();
        // Running counters behind the C, W, B and F labels.
        int idC = 0, idW = 0, idB = 0, idF = 0;

        // ---- Cột và vách
        foreach (var u in solids.Where(x => x.Cat == "COT" && x.Q != null && (x.Q.Count == 4 || x.Type == "cot")))
        {
            // An unknown storey name gives origin 0,0.
            var r = Ref(byName(u.Level));
            var q = u.Q.Select(p => P(r, p)).ToList();
            int i0 = LvOf(u.Zb), i1 = LvOf(u.Zt);
            // Skips solids whose bottom and top snap to the same level, because they span no
            // storey.
            if (i1 <= i0) continue;

            // Only a "cot" solid linked to a source insert can use a declared non-rectangular
            // profile; other columns fall through to the wall or rectangle branches.
            if (u.Type == "cot" && u.Src != null)
            {
                // Cột tiết diện đặc biệt: đặt tại điểm chèn, tiết diện theo hình dạng khai báo.
                var im = KcMembers.Of(prj, u.Src);
                var profile = im?.It?.P;
                if (profile != null && !TorvoLia.ColShape.IsRect(profile))
                {
                    // Special columns sit at the insertion point, not at the box centroid.
                    var arc = P(r, new[] { u.Src.InsertPoint.X, u.Src.InsertPoint.Y });
                    // Converts the insert rotation from radians to degrees for ShapeSec.
                    double rot = u.Src.Rotation * 180 / System.Math.PI;
                    double ang3 = ShapeSec(m, profile, rot, out string sec);
                    // Flattens the footprint into x0,y0,x1,y1… for InPoly and PolyDist during beam
                    // snapping.
                    double[] pq = new double[q.Count * 2];
                    for (int i = 0; i < q.Count; i++) { pq[2 * i] = q[i][0]; pq[2 * i + 1] = q[i][1]; }
                    // One frame per storey gap, from level lv to lv+1.
                    for (int lv = i0; lv < i1; lv++)
                    {
                        m.Frames.Add(new Frame
                        {
                            Label = "C" + (++idC),
                            Col = true,
                            Sec = sec,
                            Ang = ang3,
                            I = jt(arc[0], arc[1], lv).Id,
                            J = jt(arc[0], arc[1], lv + 1).Id,
                            Lv = lv + 1,
                            Src = u.Src.Handle,
                            What = u.What,
                            Px = arc[0] + r.Ox,
                            Py = arc[1] + r.Oy,
                        });
                    }
                    // The `continue` stops a special column from also being handled as a
                    // rectangular column.
                    for (int lv = i0; lv <= i1; lv++) cols.Add(new ColFoot { Cx = arc[0], Cy = arc[1], Poly = pq, Lv = lv });
                    continue;
                }
            }

            if (u.Type == "vach")
            {
                Axis(q, out double ax, out double ay, out double bx, out double by, out double lb);
                // The wall thickness is the shorter box side, rounded to the millimetre in the
                // section name.
                string sec = "W" + System.Math.Round(lb).ToString("0", IC);
                if (!m.ASecs.ContainsKey(sec)) m.ASecs[sec] = new ASec { Name = sec, Wall = true, T = System.Math.Round(lb) / 1000 };
                // One shell per storey gap. The joints go bottom A, bottom B, top B, top A, which
                // keeps perimeter order.
                for (int lv = i0; lv < i1; lv++)
                {
                    m.Areas.Add(new Area
                    {
                        Label = "W" + (++idW),
                        Sec = sec,
                        Wall = true,
                        Lv = lv + 1,
                        Src = u.Src != null ? u.Src.Handle : 0,
                        Ox = r.Ox,
                        Oy = r.Oy,
                        Js = { jt(ax, ay, lv).Id, jt(bx, by, lv).Id, jt(bx, by, lv + 1).Id, jt(ax, ay, lv + 1).Id },
                    });
                }
                // Wall axes are registered on every level they touch, so beam ends on those levels
                // can snap onto them.
                for (int lv = i0; lv <= i1; lv++) wallSegs.Add(new Seg { Ax = ax, Ay = ay, Bx = bx, By = by, W = lb, Lv = lv });
            }
            else
            {
                // Cột chữ nhật: đặt tại trọng tâm; góc đưa về (-45°, 45°], mỗi lần xoay 90° đổi B↔H.
                double cx = q.Average(p => p[0]), cy = q.Average(p => p[1]);
                // Side vectors 0→1 and 1→2. lb and lc are their lengths, and the angle is measured
                // along side 0→1.
                double ex = q[1][0] - q[0][0], ey = q[1][1] - q[0][1];
                double fx = q[2][0] - q[1][0], fy = q[2][1] - q[1][1];
                double lb = System.Math.Sqrt(ex * ex + ey * ey), lc = System.Math.Sqrt(fx * fx + fy * fy);
                double ang2 = System.Math.Atan2(ey, ex) * 180 / System.Math.PI;
                // For example, 90° with lb 300 and lc 600 becomes 0° with lb 600 and lc 300, so
                // the section is named C600X300.
                while (ang2 > 45) { ang2 -= 90; (lb, lc) = (lc, lb); }
                while (ang2 <= -45) { ang2 += 90; (lb, lc) = (lc, lb); }
                ang2 = System.Math.Round(ang2, 4);
                if (System.Math.Abs(ang2) < 1e-6) ang2 = 0;
                string sec = "C" + System.Math.Round(lb).ToString("0", IC) + "X" + System.Math.Round(lc).ToString("0", IC);
                if (!m.FSecs.ContainsKey(sec)) m.FSecs[sec] = new FSec { Name = sec, Col = true, B = System.Math.Round(lb) / 1000, H = System.Math.Round(lc) / 1000 };
                var poly = new double[8];
                for (int i = 0; i < 4; i++) { poly[2 * i] = q[i][0]; poly[2 * i + 1] = q[i][1]; }
                for (int lv = i0; lv < i1; lv++)
                {
                    m.Frames.Add(new Frame
                    {
                        Label = "C" + (++idC),
                        Col = true,
                        Sec = sec,
                        Ang = ang2,
                        I = jt(cx, cy, lv).Id,
                        J = jt(cx, cy, lv + 1).Id,
                        Lv = lv + 1,
                        Src = u.Src != null ? u.Src.Handle : 0,
                        What = u.What,
                        Px = cx + r.Ox,
                        Py = cy + r.Oy,
                    });
                }
                for (int lv = i0; lv <= i1; lv++) cols.Add(new ColFoot { Cx = cx, Cy = cy, Poly = poly, Lv = lv });
            }
        }

        // ---- Dầm: trục từ khối hộp, mức theo đỉnh dầm
        foreach (var u in solids.Where(x => x.Cat == "DAM" && x.Type == "dam" && x.Q != null && x.Q.Count == 4))
        {
            // Beams are handled per storey, with the same origin shift as columns.
            var r = Ref(byName(u.Level));
            Axis(u.Q.Select(p => P(r, p)).ToList(), out double ax, out double ay, out double bx, out double by, out double lb);
            // H is the solid depth. Lv is the level closest to the beam top. Span is kept from the
            // solid and is renumbered below only when it is missing.
            raw.Add(new RawBeam { Ax = ax, Ay = ay, Bx = bx, By = by, W = lb, H = u.Zt - u.Zb, Lv = LvOf(u.Zt), Src = u.Src != null ? u.Src.Handle : 0, What = u.What, Ox = r.Ox, Oy = r.Oy, Span = u.Span });
        }
        // Đánh số nhịp theo thứ tự dọc trục cho các dầm cùng nguồn, cùng mức chưa có số nhịp.
        foreach (var g in raw.Where(b => b.Src != 0).GroupBy(b => b.Src + "|" + b.Lv))
        {
            // A group whose spans are already all positive is left as given.
            if (g.All(b => b.Span > 0)) continue;
            var bs = g.ToList();
            // The first piece's axis sets the ordering direction for the whole group.
            var b0 = bs[0];
            double ux = b0.Bx - b0.Ax, uy = b0.By - b0.Ay, len = System.Math.Sqrt(ux * ux + uy * uy);
            if (len < 1e-9) continue;
            ux /= len; uy /= len;
            // Key is each midpoint projected on that direction. For example, pieces centred at 0,
            // 6 000 and 3 000 along it get spans 1, 3 and 2.
            foreach (var b in bs) b.Key = (b.Ax + b.Bx) / 2 * ux + (b.Ay + b.By) / 2 * uy;
            int k = 0; foreach (var b in bs.OrderBy(b => b.Key)) b.Span = ++k;
        }

        // Đầu dầm bám vào: tâm cột (trong hoặc cách biên cột ≤ 100 mm), trục vách, rồi trục dầm khác.
        double[] Snap(RawBeam b, double x, double y)
        {
            // Priority order: column centre first, then the nearest point on a wall axis, then a
            // point inside another beam's axis, and otherwise the point unchanged.
            foreach (var c in cols)
            {
                if (c.Lv != b.Lv) continue;
                // Inside the footprint, or within 100 mm of its edge, the end moves to the column
                // centre.
                if (InPoly(c.Poly, x, y) || PolyDist(c.Poly, x, y) <= 100)
                    return new[] { c.Cx, c.Cy };
            }
            foreach (var sg in wallSegs.Where(sg => sg.Lv == b.Lv))
            {
                var pj = Proj(sg.Ax, sg.Ay, sg.Bx, sg.By, x, y);
                // A wall catches an end within half its thickness plus 150 mm of its axis,
                // measured along the perpendicular.
                if (pj != null && Dist(pj[0], pj[1], x, y) <= sg.W / 2 + 150)
                    return pj;
            }
            foreach (var o2 in raw)
            {
                if (o2 == b || o2.Lv != b.Lv) continue;
                var pj = Proj(o2.Ax, o2.Ay, o2.Bx, o2.By, x, y);
                // Only the interior 2–98 % of another beam counts, so ends near that beam's own
                // ends are not pulled onto it. The third element t is dropped from the returned
                // point.
                if (pj != null && pj[2] > 0.02 && pj[2] < 0.98 && Dist(pj[0], pj[1], x, y) <= o2.W / 2 + 100)
                    return new[] { pj[0], pj[1] };
            }
            return new[] { x, y };
        }

        // Tạo nút đầu mọi dầm trước, rồi chia mỗi dầm tại các nút nằm trên trục của nó.
        var ends = new List<Tuple<RawBeam, double[], double[]>>();
        // Every beam's end joints are created before any splitting, so each beam can see the ends
        // of all others as split points.
        foreach (var b in raw)
        {
            var pa = Snap(b, b.Ax, b.Ay);
            var pb = Snap(b, b.Bx, b.By);
            // Beams shorter than 50 mm after snapping are dropped.
            if (Dist(pa[0], pa[1], pb[0], pb[1]) < 50) continue;
            jt(pa[0], pa[1], b.Lv);
            jt(pb[0], pb[1], b.Lv);
            ends.Add(Tuple.Create(b, pa, pb));
        }
        foreach (var e in ends)
        {
            var b = e.Item1;
            double ax = e.Item2[0], ay = e.Item2[1], bx = e.Item3[0], by = e.Item3[1];
            var sec = "D" + System.Math.Round(b.W).ToString("0", IC) + "X" + System.Math.Round(b.H).ToString("0", IC);
            if (!m.FSecs.ContainsKey(sec)) m.FSecs[sec] = new FSec { Name = sec, Col = false, B = System.Math.Round(b.W) / 1000, H = System.Math.Round(b.H) / 1000 };
            // Split points are existing joints on the same level (column, wall or beam ends) lying
            // strictly inside the segment and within 10 mm of its axis, ordered by position along
            // it.
            var cand = m.Joints.Where(j => j.Lv == b.Lv).Select(j => new { j, pr = Proj(ax, ay, bx, by, j.X * 1000, j.Y * 1000) })
                .Where(x => x.pr != null && x.pr[2] > 0.001 && x.pr[2] < 0.999 && Dist(x.pr[0], x.pr[1], x.j.X * 1000, x.j.Y * 1000) < 10)
                .OrderBy(x => x.pr[2]).Select(x => x.j).ToList();
            // jt returns the end joints created in the first pass.
            var seq = new List<Joint> { jt(ax, ay, b.Lv) };
            seq.AddRange(cand);
            seq.Add(jt(bx, by, b.Lv));
            for (int k = 0; k + 1 < seq.Count; k++)
            {
                // Consecutive equal joints would give zero-length frames, so they are skipped.
                if (seq[k].Id == seq[k + 1].Id) continue;
                // Joint coordinates are in metres, so (Xk + Xk+1) × 500 is the midpoint in
                // millimetres; adding the origin puts it back in drawing coordinates.
                m.Frames.Add(new Frame { Label = "B" + (++idB), Col = false, Sec = sec, I = seq[k].Id, J = seq[k + 1].Id, Lv = b.Lv, Src = b.Src, Span = b.Span, What = b.What, Px = (seq[k].X + seq[k + 1].X) * 500 + b.Ox, Py = (seq[k].Y + seq[k + 1].Y) * 500 + b.Oy });
            }
        }

        // ---- Sàn ----
        var rooms = Rooms(doc);
        // ---- Lỗ thông tầng: vùng khai báo từ tầng đáy tới tầng đỉnh (có thể tới mái) khoét ô sàn các tầng phía trên đáy.
        var htxbl = new List<(double[][] Pts, int Lo, int Hi, bool Roof)>();
        // Collects shaft outlines. Each one records its base and top storey indexes and whether it
        // reaches the roof.
        foreach (var poly in doc.Entities.OfType<LwPolyline>())
        {
            // Only closed polylines with at least three vertices are considered.
            if (!poly.IsClosed || poly.Vertices.Count < 3) continue;
            var sh = KtArch2.ShaftOf(poly);
            if (sh == null) continue;
            int l0 = sts.FindIndex(st => string.Equals(st.Name, sh.Base, System.StringComparison.OrdinalIgnoreCase));
            int l1 = sts.FindIndex(st => string.Equals(st.Name, sh.Top, System.StringComparison.OrdinalIgnoreCase));
            // A shaft whose base storey is unknown is ignored. A missing top, or a top below the
            // base, collapses to the base.
            if (l0 < 0) continue;
            if (l1 < l0) l1 = l0;
            // Shaft points are made relative to the base storey origin.
            var rb = Ref(sts[l0]);
            htxbl.Add((KtArch2.Pts(poly).Select(q => new[] { q[0] - rb.Ox, q[1] - rb.Oy }).ToArray(), l0, l1, sh.Roof));
        }
        int ohCount = 0;
        // Index of the highest level as built, before any bottom trimming.
        int iRoofMax = m.Levels.Count - 1;
        foreach (var s in solids.Where(s => s.Cat == "SAN" && s.Type == "san" && s.Q != null && s.Q.Count >= 3))
        {
            var r = Ref(byName(s.Level));
            // The slab level is the level nearest its top. Slabs at level 0 are skipped.
            int lv = LvOf(s.Zt);
            if (lv == 0) continue;
            // The section name is the depth rounded to the millimetre.
            double h = System.Math.Round(s.Zt - s.Zb);
            string sec = "S" + h.ToString("0", IC);
            if (!m.ASecs.ContainsKey(sec)) m.ASecs[sec] = new ASec { Name = sec, Wall = false, T = h / 1000 };
            var ar = new Area
            {
                Label = "F" + (++idF),
                Sec = sec,
                Lv = lv,
                Src = s.Src != null ? s.Src.Handle : 0,
                Sdl = o.Sdl,
                Ox = r.Ox,
                Oy = r.Oy,
            };
            foreach (var q0 in s.Q)
            {
                var p = P(r, q0);
                // Each vertex reuses the nearest existing joint on that level within 600 mm,
                // unless this slab already uses that joint; otherwise a joint is created at the
                // vertex itself.
                var j = m.Joints.Where(x => x.Lv == lv).OrderBy(x => Dist(x.X * 1000, x.Y * 1000, p[0], p[1])).FirstOrDefault();
                var pj = j != null && Dist(j.X * 1000, j.Y * 1000, p[0], p[1]) <= 600 && !ar.Js.Contains(j.Id) ? j : jt(p[0], p[1], lv);
                if (!ar.Js.Contains(pj.Id)) ar.Js.Add(pj.Id);
            }
            // Fewer than three distinct joints cannot form an area, so the slab is dropped and its
            // label number is given back.
            if (ar.Js.Count < 3) { idF--; continue; }
            // The centroid uses untranslated vertices, and the room loops are used as read, so
            // both are in the same drawing coordinates.
            double cx = s.Q.Average(q => q[0]), cy = s.Q.Average(q => q[1]);
            var room = rooms.FirstOrDefault(x => InLoops(x.Item2, cx, cy));
            ar.Room = room?.Item1;
            // The roof flag is true only for the top level, which switches LiveOf to the roof
            // load.
            ar.Live = LiveOf(ar.Room, lv == iRoofMax, o);
            if (s.Src != null) ar.Ang = System.Math.Round(s.Src.Rotation * 180 / System.Math.PI, 6);
            if (htxbl.Count > 0)
            {
                // Matches the slab to a storey whose elevation lies within 300 mm of the slab top.
                int t0 = sts.FindIndex(v => System.Math.Abs(v.Elev * 1000 - s.Zt) <= 300);
                // A slab more than 300 mm above the top storey counts as a roof slab.
                bool roofOpen = t0 < 0 && sts.Count > 0 && s.Zt > sts[sts.Count - 1].Elev * 1000 + 300;
                var slab = new PathD(s.Q.Select(q0 => { var p = P(r, q0); return new PointD(p[0], p[1]); }));
                foreach (var ht in htxbl)
                {
                    // A hole applies to storeys above the shaft base up to its top. For example,
                    // Lo 1 and Hi 3 cut storeys 2 and 3 but not 1. A roof slab is cut only by a
                    // roof shaft reaching the top storey.
                    if (!(t0 >= 0 ? t0 > ht.Lo && t0 <= ht.Hi : roofOpen && ht.Roof && ht.Hi == sts.Count - 1)) continue;
                    var lw = new PathD(ht.Pts.Select(q => new PointD(q[0], q[1])));
                    // The intersection only tests for overlap. The whole shaft outline is stored
                    // as the hole, not the clipped part.
                    var inter = Clipper.Intersect(new PathsD { slab }, new PathsD { lw }, FillRule.NonZero, 2);
                    if (inter.Count == 0) continue;
                    ar.Holes.Add(ht.Pts.Select(q => new[] { q[0] / 1000.0, q[1] / 1000.0 }).ToArray());
                    ohCount++;
                }
            }
            m.Areas.Add(ar);
        }
        if (ohCount > 0) m.Notes.Add("lỗ thông tầng khoét ô sàn: " + ohCount);

        if (o.WallLoads)
        {
            // A failure while computing wall loads only adds a note; the model is still returned.
            try { WallLoads(doc, m, sts, o); }
            catch (Exception ex) { m.Notes.Add("Không tính được tải tường: " + ex.Message); }
        }

        if (m.Joints.Count > 0)
        {
            // Levels below the lowest joint carry nothing, so they are removed and every level
            // index is shifted down.
            int min0 = m.Joints.Min(j => j.Lv);
            if (min0 > 0)
            {
                // Bỏ các mức dưới cùng không có nút nào; mức thấp nhất còn lại là BASE.
                m.Levels.RemoveRange(0, min0);
                foreach (var j in m.Joints) j.Lv -= min0;
                foreach (var f in m.Frames) f.Lv -= min0;
                foreach (var a2 in m.Areas) a2.Lv -= min0;
            }
            m.Levels[0].Ascii = "BASE";
            // After trimming, exactly the joints on the new level 0 are fixed supports.
            foreach (var j in m.Joints) j.Fixed = (j.Lv == 0);
        }
        // Grid lines come from the project's spacing strings.
        Grids(prj, m);
        int nF = m.Joints.Count(j => j.Fixed);
        // The summary is inserted first, ahead of the notes gathered during the build.
        m.Notes.Insert(0, m.Levels.Count + " mức, " + m.Joints.Count + " nút (" + nF + " ngàm), " + m.Frames.Count(f => f.Col) + " cột, " + m.Frames.Count(f => !f.Col) + " đoạn dầm, " + m.Areas.Count(a => !a.Wall) + " ô sàn, " + m.Areas.Count(a => a.Wall) + " tấm vách; tải tường trên " + m.Frames.Count(f => f.Wall.Count > 0) + " đoạn dầm");
        return m;
    }

    /// <summary>Gốc toạ độ của tầng (0,0 nếu không có tầng).</summary>
    static KtSolidRef Ref(Storey t) => new KtSolidRef { Ox = t?.Ox ?? 0, Oy = t?.Oy ?? 0 };

    /// <summary>Chiếu (px,py) lên đoạn AB; trả {x, y, t} với t trong [0,1], null nếu ngoài đoạn hoặc đoạn suy biến.</summary>
    static double[] Proj(double ax, double ay, double bx, double by, double px, double py)
    {
        // Returns the foot of the perpendicular together with its parameter t, which callers use
        // to reject points near segment ends.
        double vx = bx - ax, vy = by - ay, len2 = vx * vx + vy * vy;
        // Degenerate segments (length² < 1e-9 mm²) yield null.
        if (len2 < 1e-9) return null;
        double t = ((px - ax) * vx + (py - ay) * vy) / len2;
        // A perpendicular foot outside the segment gives null rather than a clamped point.
        if (t < 0 || t > 1) return null;
        return new[] { ax + t * vx, ay + t * vy, t };
    }

    /// <summary>Khoảng cách từ điểm tới biên đa giác.</summary>
    static double PolyDist(double[] p, double x, double y)
    {
        // Smallest distance from the point to any edge of the closed flat polygon.
        double mn = double.MaxValue;
        int n = p.Length / 2;
        for (int i = 0; i < n; i++)
        {
            double ax = p[2 * i], ay = p[2 * i + 1], bx = p[(2 * i + 2) % p.Length], by = p[(2 * i + 3) % p.Length];
            double vx = bx - ax, vy = by - ay, l2 = vx * vx + vy * vy;
            // Clamps t to [0,1] so the nearest point stays on the edge. Zero-length edges measure
            // from their start vertex.
            double t = l2 < 1e-12 ? 0 : System.Math.Max(0, System.Math.Min(1, ((x - ax) * vx + (y - ay) * vy) / l2));
            mn = System.Math.Min(mn, Dist(ax + t * vx, ay + t * vy, x, y));
        }
        return mn;
    }

    /// <summary>Vùng phòng: MText gắn KT_ROOM trỏ tới đường bao phòng; tên phòng là giá trị thứ hai.</summary>
    static List<Tuple<string, List<double[]>>> Rooms(CadDocument doc)
    {
        // Builds the name/outline pairs that Build matches against slab centroids.
        var rs = new List<Tuple<string, List<double[]>>>();
        foreach (var t in doc.Entities.OfType<MText>())
        {
            if (!Kx.Has(t, "KT_ROOM")) continue;
            var vs = Kx.Values(t, "KT_ROOM").OfType<string>().ToList();
            ulong g = Kx.Handle(t, "KT_ROOM");
            // Labels with no linked handle, a missing object, or a non-entity target are skipped.
            if (g == 0 || !doc.TryGetCadObject<CadObject>(g, out var co) || co is not Entity e) continue;
            List<double[]> l;
            // A room whose outline cannot be turned into loops is skipped.
            try { l = KtEdit.Loops(e); } catch { continue; }
            // The room name is the second stored value, or empty if there are fewer values.
            if (l.Count > 0) rs.Add(Tuple.Create(vs.Count >= 2 ? vs[1] : "", l));
        }
        return rs;
    }

    /// <summary>Hoạt tải sàn theo tên phòng (sân thượng/phơi/mái, mái, ban công/lô gia, hành lang/cầu thang/sảnh/kho).</summary>
    public static double LiveOf(string room, bool roof, Opts o)
    {
        // The normalised name is padded with spaces so " THANG " matches only a standalone word.
        // The order matters: terraces keep 1.5 even on the roof, the roof default comes next, and
        // plain rooms fall back to Opts.Live.
        string r = " " + KtDoors.Norm(room ?? "") + " ";
        if (r.Contains("SAN THUONG") || r.Contains("SAN PHOI") || r.Contains("SAN MAI")) return 1.5;
        if (roof) return o.LiveRoof;
        if (r.Contains("BAN CONG") || r.Contains("LO GIA") || r.Contains("LOGIA")) return 2.0;
        if (r.Contains("HANH LANG") || r.Contains("CAU THANG") || r.Contains(" THANG ") || r.Contains("SANH") || r.Contains("KHO")) return 3.0;
        return o.Live;
    }

    /// <summary>Tải tường xây lên dầm: dò dọc mỗi dầm cách ~100 mm, chiều dày tường đo theo pháp tuyến của dầm,
    /// giảm theo chiều cao cửa; các điểm gần bằng nhau gộp thành đoạn tải phân bố đều [đầu, cuối, kN/m].</summary>
    static void WallLoads(CadDocument doc, Model m, List<Storey> sts, Opts o)
    {
        // Collects candidate wall and linked-region entities together with the storey that
        // contains their box centre.
        var wins = new List<Tuple<Entity, Storey>>();
        foreach (var e in doc.Entities)
        {
            string ly = e.Layer?.Name.ToUpperInvariant() ?? "";
            // Regions on the link layer that carry a source tag but no host tag.
            bool hn = e is Region && ly == "KT-LINK-NOPLOT" && Kx.Has(e, "KT_SOURCE") && !Kx.Has(e, "KT_HOSTW");
            // Wall outlines on the wall or hatch layers, as judged by KtModel.IsWall.
            bool wall = (e is LwPolyline || e is Region) && (ly == "KT-TUONG" || ly == "KT-HATCH") && KtModel.IsWall(e);
            if (wall)
            {
                // Tường có đối tượng chủ mang KT_SOURCE đã được tính qua đối tượng chủ.
                ulong hv = Kx.Handle(e, "KT_HOSTW");
                // A wall whose host carries a source tag is dropped, so its load is not counted
                // twice.
                if (hv != 0 && doc.TryGetCadObject<CadObject>(hv, out var ho) && ho is Entity we && Kx.Has(we, "KT_SOURCE")) wall = false;
            }
            if (!hn && !wall) continue;
            var bb = ScriptCmds.EntBoxOf(e);
            if (bb == null) continue;
            // The storey is chosen by the centre of the entity's bounding box.
            var st = sts.FirstOrDefault(s => s.Contains((bb[0] + bb[2]) / 2, (bb[1] + bb[3]) / 2));
            if (st != null) wins.Add(Tuple.Create(e, st));
        }

        var walls = new Dictionary<int, List<WallPoly>>();
        foreach (var w in wins)
        {
            int mat = 1;
            try
            {
                var vs = Kx.Values(w.Item1, "KT_SOURCE");
                // The material code comes from the first source value, or else from
                // KtTypes.WallMaterial. A conversion failure keeps code 1.
                mat = vs.Count >= 1 ? Convert.ToInt32(vs[0], IC) : KtTypes.WallMaterial(doc, w.Item1);
            }
            catch { }
            if (mat == 3) continue; // loại 3 không tính tải
            // Unit weight by code: 2 gives 25, 4 gives 22, and any other code gives 18 kN/m³.
            double gamma = mat == 2 ? 25 : mat == 4 ? 22 : 18;
            // Walls on storeys that no longer match a level within 1 mm are ignored.
            int lv = m.Levels.FindIndex(l => System.Math.Abs(l.Z * 1000 - w.Item2.Elev * 1000) < 1.0);
            if (lv < 0) continue;
            List<double[]> loops;
            try { loops = KtEdit.Loops(w.Item1); } catch { continue; }
            var t = w.Item2;
            // Loops are cloned before the origin shift, so the arrays KtEdit returned are left
            // unchanged.
            loops = loops.Select(l => { var r = (double[])l.Clone(); for (int i = 0; i + 1 < r.Length; i += 2) { r[i] -= t.Ox; r[i + 1] -= t.Oy; } return r; }).ToList();
            if (!walls.TryGetValue(lv, out var ws)) walls[lv] = ws = new List<WallPoly>();
            ws.Add(new WallPoly { Loops = loops, Gamma = gamma });
        }

        // Cửa: vùng chiếm chỗ và chiều cao (KT_QTY, mặc định cửa sổ 1400, cửa đi 2200 mm).
        var openings = new Dictionary<int, List<Tuple<double[], double>>>();
        foreach (var e in doc.Entities.OfType<Insert>())
        {
            if (!Kx.Has(e, "KT_OPENING")) continue;
            var fp = KtEdit.Footprint(e, 0, out string kind);
            if (fp == null) continue;
            // The centre is the midpoint of corners 0 and 2 of the four-corner footprint.
            double cx = (fp[0] + fp[4]) / 2, cy = (fp[1] + fp[5]) / 2;
            var st = sts.FirstOrDefault(s => s.Contains(cx, cy));
            if (st == null) continue;
            int lv = m.Levels.FindIndex(l => System.Math.Abs(l.Z * 1000 - st.Elev * 1000) < 1.0);
            if (lv < 0) continue;
            bool win = (e.Layer?.Name ?? "").ToUpperInvariant() == "KT-CUA-SO";
            var qty = Kx.Values(e, "KT_QTY").OfType<double>().ToList();
            // A positive first quantity is the opening height; otherwise a window on layer
            // KT-CUA-SO gets 1 400 and any other opening 2 200 mm.
            double h = qty.Count >= 1 && qty[0] > 0 ? qty[0] : (win ? 1400 : 2200);
            var p4 = new double[8];
            // The footprint is shifted into the storey frame to match wall loops and beam joints.
            for (int i = 0; i < 4; i++) { p4[2 * i] = fp[2 * i] - st.Ox; p4[2 * i + 1] = fp[2 * i + 1] - st.Oy; }
            if (!openings.TryGetValue(lv, out var load)) openings[lv] = load = new List<Tuple<double[], double>>();
            load.Add(Tuple.Create(p4, h));
        }

        // Looks up joints by Id to get beam end coordinates.
        var jo = m.Joints.ToDictionary(j => j.Id, j => j);
        int reduced = 0;
        m.Notes.Add("tường theo tầng: " + string.Join(", ", walls.Select(kv => m.Levels[kv.Key].Ascii + " " + kv.Value.Count)) + "; cửa: " + string.Join(", ", openings.Select(kv => m.Levels[kv.Key].Ascii + " " + kv.Value.Count)));
        foreach (var beam in m.Frames.Where(x => !x.Col))
        {
            if (!walls.TryGetValue(beam.Lv, out var ws)) continue;
            if (beam.Lv + 1 >= m.Levels.Count) continue;
            // Wall height is the storey height minus WallTop; for example, 3 300 − 350 = 2 950 mm.
            // Beams on the top level have no storey above, so they are skipped.
            double hw = (m.Levels[beam.Lv + 1].Z - m.Levels[beam.Lv].Z) * 1000 - o.WallTop;
            if (hw < 500) continue;
            var ja = jo[beam.I];
            var jb = jo[beam.J];
            double ax = ja.X * 1000, ay = ja.Y * 1000, bx = jb.X * 1000, by = jb.Y * 1000;
            double len = Dist(ax, ay, bx, by);
            if (len < 200) continue;
            double ux = (bx - ax) / len, uy = (by - ay) / len;
            double nx = -uy, ny = ux; // pháp tuyến của dầm
            openings.TryGetValue(beam.Lv, out var op);
            // Samples at most 100 mm apart and at least two per beam: a 4 250 mm beam gets 43
            // samples, each taken at the middle of its slice.
            int n = System.Math.Max(2, (int)System.Math.Ceiling(len / 100));
            var w = new double[n];
            for (int i = 0; i < n; i++)
            {
                double t = (i + 0.5) / n * len;
                double px = ax + ux * t, py = ay + uy * t;
                double q = 0;
                foreach (var wp in ws)
                {
                    if (!InLoops(wp.Loops, px, py)) continue;
                    double chord = Chord(wp.Loops, px, py, nx, ny);
                    // Chords under 50 mm or over 600 mm are not treated as wall thickness at this
                    // sample.
                    if (chord < 50 || chord > 600) continue;
                    double fo = 1;
                    if (op != null)
                        foreach (var f in op)
                            if (InPoly(f.Item1, px, py)) { fo = System.Math.Max(0, 1 - f.Item2 / hw); reduced++; break; }
                    // The load is γ × thickness (m) × height (m) × factor. For example, 18 × 0.2 ×
                    // 2.95 ≈ 10.6 kN/m. Overlapping walls keep the largest value.
                    q = System.Math.Max(q, wp.Gamma * chord / 1000 * hw / 1000 * fo);
                }
                w[i] = q;
            }
            int start = 0;
            for (int i = 1; i <= n; i++)
            {
                // A new run starts where the load moves more than 5 % from the run's first value
                // (using at least 0.1 as the base), and again at the beam end.
                if (i >= n || System.Math.Abs(w[i] - w[start]) > 0.05 * System.Math.Max(w[start], 0.1))
                {
                    // Runs at or below 0.05 kN/m are dropped. A kept run stores its start and end
                    // fractions and its average rounded to 0.001.
                    if (w[start] > 0.05) beam.Wall.Add(new[] { (double)start / n, (double)i / n, System.Math.Round(w[start..i].Average(), 3) });
                    start = i;
                }
            }
        }
        m.Notes.Add("điểm dò tường trên dầm có cửa (giảm tải): " + reduced);
    }

    /// <summary>Lưới trục từ khoảng cách GridX/GridY của dự án: trục số bắt đầu từ gN0, trục chữ từ gL0 (bỏ I, O).</summary>
    static void Grids(Project prj, Model m)
    {
        // Spacings are split on spaces and tabs. Non-numeric and non-positive entries are
        // discarded.
        Func<string, List<double>> sp = s =>
            (s ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => double.TryParse(x, System.Globalization.NumberStyles.Float, IC, out double v) ? v : 0).Where(v => v > 0).ToList();
        string sn = prj.S.TryGetValue("gN0", out string v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : "1";
        string sl, v2;
        sl = prj.S.TryGetValue("gL0", out v2) && !string.IsNullOrWhiteSpace(v2) ? v2.Trim() : "A";
        double at = 0; int k = 0;
        // A non-numeric or non-positive start number falls back to 1.
        int.TryParse(sn, out int nl0); if (nl0 <= 0) nl0 = 1;
        m.Grids.Add(new Grid { Label = (nl0 + (k++)).ToString(IC), AlongX = true, C = 0 });
        foreach (double p in sp(prj.GridX))
        {
            at += p;
            m.Grids.Add(new Grid { Label = (nl0 + (k++)).ToString(IC), AlongX = true, C = at / 1000 });
        }
        at = 0;
        // Only the first character of the start letter is used, upper-cased.
        char c = sl.Length > 0 ? char.ToUpperInvariant(sl[0]) : 'A';
        m.Grids.Add(new Grid { Label = c.ToString(), AlongX = false, C = 0 });
        foreach (double p in sp(prj.GridY))
        {
            at += p;
            c++; if (c == 'I' || c == 'O') c++; // bỏ I, O
            m.Grids.Add(new Grid { Label = c.ToString(), AlongX = false, C = at / 1000 });
        }
    }
}
