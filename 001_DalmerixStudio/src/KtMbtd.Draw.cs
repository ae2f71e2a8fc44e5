using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;
using Line = ACadSharp.Entities.Line;
using Region = ACadSharp.Entities.Region;

using static Dalmerix.Studio.KtMbD;
namespace Dalmerix.Studio;

/// <summary>The pieces of one automatic plan run: walls, columns, openings, stairs, furniture,
/// dimensions, labels and marks of a floor, the sections and elevations, and the roof.</summary>
public static partial class KtMbtd
{
    // Extra drawing run after each floor and after the whole plan (KtMbtd.CutElev adds the WC notes and sets).
    static readonly List<Action<DrawInfo>> PostFloor = new List<Action<DrawInfo>>(), PostDraw = new List<Action<DrawInfo>>();
    static readonly ConditionalWeakTable<DrawInfo, M2State> m2States = new ConditionalWeakTable<DrawInfo, M2State>();

    /// <summary>When set, LabelOut keeps why spots were dropped in LastOutDbg.</summary>
    internal static bool TidyDebug;
    internal static string LastOutDbg;
    /// <summary>XData app on a room leader: the handle of the label it belongs to.</summary>
    const string RoomLdrApp = "KT_ROOMLDR";
    /// <summary>Space, in drawing scale units, from the top of the door table to the elevations' dimension.</summary>
    const double CutPastDim = 12;
    /// <summary>Door labels round a floor are synced before its text is tidied.</summary>
    static bool LabelPass = true;
    /// <summary>Circulation rooms: an outside label may sit on them.</summary>
    static readonly HashSet<string> CircKinds = new HashSet<string> { "HALL", "SHC", "COR", "KHACH", "XE", "ANBEP", "AN" };
    static readonly Dictionary<string, string> FurnKinds = new Dictionary<string, string>
    {
        ["PN"] = "PN", ["WC"] = "WC", ["WCR"] = "WC", ["BEP"] = "BEP", ["ANBEP"] = "BEP",
        ["KHACH"] = "KHACH", ["SHC"] = "KHACH", ["AN"] = "AN",
    };

    /// <summary>Finished ground level outside the front door (mm), as the sections use it.</summary>
    static double Ground() => KtMbtdSets.ReadMcv().Ground;

    static string R(double v) => Math.Round(v).ToString("0", IC);

    /// <summary>The largest indoor room of the floor.</summary>
    static List<object> MainRoom(List<object> rooms)
        => rooms.Select(L).Where(r => r != null && D(At(r, 4)) == 0).OrderByDescending(r => D(At(r, 2))).FirstOrDefault();

    static double[] Loop(List<double[]> pts) => pts.SelectMany(p => p).ToArray();
    static double[] BoxOf(List<double[]> pts) => new[] { pts.Min(q => q[0]), pts.Min(q => q[1]), pts.Max(q => q[0]), pts.Max(q => q[1]) };
    static LwPolyline PolyOf(Ctx c, List<double[]> pts, string layer, bool closed = true)
    {
        var p = new LwPolyline { IsClosed = closed, Layer = Lay(c, layer) };
        foreach (var q in pts) p.Vertices.Add(new LwPolyline.Vertex(new XY(q[0], q[1])));
        return p;
    }
    static Line LineOf(Ctx c, double[] a, double[] b, string layer)
        => new Line { StartPoint = new XYZ(a[0], a[1], 0), EndPoint = new XYZ(b[0], b[1], 0), Layer = Lay(c, layer) };

    /// <summary>Walls of a floor: one region per thickness (tagged for the quantities) with its brick
    /// hatch; low walls as outlines. Returns the largest region.</summary>
    static Region Walls(Ctx c, List<object> walls, List<object> nameR)
    {
        if (walls == null || walls.Count == 0) return null;
        double h = D(At(nameR, 1)); string code = At(nameR, 2) as string ?? "T1";
        var ents = new List<Entity>();
        Region main = null; double mainA = 0;
        foreach (var grp in walls.Select(L).Where(w => w != null && Flat(At(w, 0)).Count >= 3).GroupBy(w => D(At(w, 2)) == 2 ? -1 : D(At(w, 1))))
        {
            if (grp.Key < 0) { foreach (var w in grp) ents.Add(PolyOf(c, Flat(At(w, 0)), "KT-LANCAN")); continue; }
            var faces = PolyOps.Union(grp.Select(w => (IEnumerable<double[]>)new[] { Loop(Flat(At(w, 0))) }));
            var data = faces.Count > 0 ? AcisWriter.Region(faces) : null;
            if (data == null) continue;
            var reg = new Region { AcisData = data, Layer = Lay(c, "KT-TUONG") };
            Kx.Set(reg, "KT_QTY", "W", "T" + grp.Key.ToString("0.##", IC), code, "GACH", h, grp.Key);
            c.Ed.AddEntities(new List<Entity> { reg }, "Tường");
            var hatch = KtWalls.MakeHatch(c.Doc, faces.SelectMany(f => f.Loops).ToList(), 1, KtWalls.DefaultGap(c.Doc), Math.PI / 4);
            if (hatch != null) { Kx.Set(hatch, "KT_OWNER", reg.Handle); ents.Add(hatch); }
            double a = faces.Sum(f => Math.Abs(KtWalls.Area(f.Loops[0])));
            if (a > mainA) { mainA = a; main = reg; }
        }
        if (ents.Count > 0) c.Ed.AddEntities(ents, "Tường");
        return main;
    }

    /// <summary>Columns: outline (a circle for round ones) with a solid fill.</summary>
    static void Cols(Ctx c, List<object> cols, Region walls)
    {
        var ents = new List<Entity>();
        foreach (var cv in cols ?? new List<object>())
        {
            var cr = L(cv); var pts = Flat(At(cr, 0));
            if (pts.Count < 3) continue;
            var b = BoxOf(pts);
            if (D(At(cr, 1)) == 1)
                ents.Add(new Circle { Center = new XYZ((b[0] + b[2]) / 2, (b[1] + b[3]) / 2, 0), Radius = Math.Min(b[2] - b[0], b[3] - b[1]) / 2, Layer = Lay(c, "KT-COT") });
            else ents.Add(PolyOf(c, pts, "KT-COT"));
            var fill = KtWalls.MakeHatch(c.Doc, new List<double[]> { Loop(pts) }, 6, 0, 0);
            if (fill != null) ents.Add(fill);
        }
        if (ents.Count > 0) c.Ed.AddEntities(ents, "Cột");
    }

    /// <summary>The floor area under the title, null without an area.</summary>
    static Entity AreaText(Ctx c, double x, double y, object area, string level)
    {
        double a = D(area);
        return a > 0 ? TextAt(c, x, y - 2.5 * c.S, "DIỆN TÍCH SÀN " + level + ": " + a.ToString("0.0", IC) + " m²", 2.5 * c.S, "KT-GHICHU", true) : null;
    }

    /// <summary>A door or window from the library "By Category", set into the wall it stands on:
    /// (x y name kind width angle leaves into hinge sill height wall-thickness model).</summary>
    static bool Open(Ctx c, List<object> d)
    {
        if (d == null) return false;
        string name = At(d, 2) as string ?? "", kind = At(d, 3) as string ?? "";
        bool win = kind.StartsWith("SO", StringComparison.Ordinal);
        string file = c.LibDir == null ? null : Path.Combine(c.LibDir, win ? "window.dwg" : "door.dwg");
        var all = file != null && File.Exists(file) ? KtDoors.Samples(file) : new List<DoorSample>();
        int leaves = (int)D(At(d, 6));
        var s = all.FirstOrDefault(q => KtDoors.Norm(q.Name).Contains(leaves + " CANH")) ?? all.FirstOrDefault();
        if (s == null) { c.Miss.Add(name); return false; }
        double x = D(At(d, 0)), y = D(At(d, 1));
        var cand = c.Doc.Entities.Where(e => c.FloorPre == null || !c.FloorPre.Contains(e.Handle)).ToList();
        var wall = KtDoors.WallAt(c.Doc, cand, x, y, Math.Max(D(At(d, 11)), 100));
        if (wall == null) { c.NoWall++; return false; }
        var o = DoorOpts.For(win ? 2 : 1);
        o.Width = D(At(d, 4)); o.Floor = "P" + (c.Fi + 1);   // the floor code the walls carry
        if (D(At(d, 10)) > 0) o.Height = D(At(d, 10));
        if (win) o.Sill = D(At(d, 9));
        string err = KtDoors.Place(c.Ed, s, o, wall, x, y, out _);
        if (err != null) { c.Fail.Add(name + ": " + err); return false; }
        return true;
    }

    /// <summary>Front steps: (count corner1 corner2 corner3 corner4), corners 1–2 on the wall face.</summary>
    static void Steps(Ctx c, List<object> sv)
    {
        int n = (int)D(At(sv, 0));
        var q = Enumerable.Range(1, 4).Select(k => P(At(sv, k))).ToList();
        if (n <= 0 || q.Any(p => p == null)) return;
        var ents = new List<Entity> { PolyOf(c, q, "KT-CHITIET") };
        for (int i = 1; i < n; i++)
        {
            double t = (double)i / n;
            ents.Add(LineOf(c, new[] { q[0][0] + (q[3][0] - q[0][0]) * t, q[0][1] + (q[3][1] - q[0][1]) * t },
                new[] { q[1][0] + (q[2][0] - q[1][0]) * t, q[1][1] + (q[2][1] - q[1][1]) * t }, "KT-CHITIET"));
        }
        c.Ed.AddEntities(ents, "Tam cấp");
    }

    /// <summary>A lift shaft: its outline crossed corner to corner.</summary>
    static void Lift(Ctx c, List<object> lv)
    {
        var pts = Flat(At(lv, 0));
        if (pts.Count < 4) return;
        c.Ed.AddEntities(new List<Entity> { PolyOf(c, pts, "KT-CHITIET"), LineOf(c, pts[0], pts[2], "KT-CHITIET"), LineOf(c, pts[1], pts[3], "KT-CHITIET") }, "Thang máy");
    }

    /// <summary>A stair: (outline direction risers tread riser description walk-line). The outline,
    /// one tread line a riser along the walk line across the flight, and the walk line with its arrow.</summary>
    static void Stair(Ctx c, List<object> st)
    {
        var pts = Flat(At(st, 0)); var walk = Flat(At(st, 6));
        if (pts.Count < 3) return;
        var ents = new List<Entity> { PolyOf(c, pts, "KT-THANG") };
        var b = BoxOf(pts);
        int risers = (int)D(At(st, 2));
        if (walk.Count >= 2 && risers > 0)
        {
            // a flight is the whole stair width when the walk line is straight, half of it otherwise
            double hw = Math.Min(b[2] - b[0], b[3] - b[1]) / (walk.Count > 2 ? 4 : 2);
            double len = 0; for (int i = 0; i + 1 < walk.Count; i++) len += Math.Sqrt(Math.Pow(walk[i + 1][0] - walk[i][0], 2) + Math.Pow(walk[i + 1][1] - walk[i][1], 2));
            double step = len / risers, at = step, run = 0;
            for (int i = 0; i + 1 < walk.Count; i++)
            {
                double dx = walk[i + 1][0] - walk[i][0], dy = walk[i + 1][1] - walk[i][1], sl = Math.Sqrt(dx * dx + dy * dy);
                if (sl < 1) continue;
                double ux = dx / sl, uy = dy / sl;
                for (; at < run + sl - 1; at += step)
                {
                    double px = walk[i][0] + ux * (at - run), py = walk[i][1] + uy * (at - run);
                    ents.Add(LineOf(c, new[] { px - uy * hw, py + ux * hw }, new[] { px + uy * hw, py - ux * hw }, "KT-THANG"));
                }
                run += sl;
            }
            ents.Add(PolyOf(c, walk, "KT-THANG", false));
            var e = walk[walk.Count - 1]; var f = walk[walk.Count - 2];
            double a = Math.Atan2(e[1] - f[1], e[0] - f[0]), ah = 1.5 * c.S;
            foreach (int sg in new[] { -1, 1 })
                ents.Add(LineOf(c, e, new[] { e[0] - ah * Math.Cos(a + sg * 0.4), e[1] - ah * Math.Sin(a + sg * 0.4) }, "KT-THANG"));
        }
        if (At(st, 5) is string spec && spec.Length > 0)
            ents.Add(TextAt(c, (b[0] + b[2]) / 2, b[1] - 3 * c.S, spec, 2 * c.S, "KT-GHICHU", true));
        c.Ed.AddEntities(ents, "Thang");
    }

    /// <summary>Furniture the user chose for a room: "file|block|x|y|angle" entries split by ';',
    /// inserted from the library. Returns how many were placed.</summary>
    static int UserFurn(Ctx c, string spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return 0;
        int n = 0;
        foreach (var it in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = it.Split('|');
            if (p.Length < 5 || c.LibDir == null) continue;
            string file = Path.Combine(c.LibDir, Path.HasExtension(p[0]) ? p[0] : p[0] + ".dwg");
            var s = File.Exists(file) ? KtDoors.Samples(file).FirstOrDefault(q => q.Name == p[1]) : null;
            if (s == null) { c.Miss.Add(p[1]); continue; }
            double N(string v) => double.TryParse(v, System.Globalization.NumberStyles.Float, IC, out var r) ? r : 0;
            if (KtDoors.PlaceBlock(c.Ed, s, N(p[2]), N(p[3]), N(p[4]) * Math.PI / 180, out _) == null) n++;
        }
        return n;
    }

    /// <summary>Furniture laid out by the room's kind (bedroom, WC, kitchen, living, dining); 0 for other kinds.</summary>
    static int AutoFurn(Ctx c, List<object> rm, string type)
    {
        if (!FurnKinds.TryGetValue(type, out var kind)) return 0;
        var pts = Flat(At(rm, 3));
        if (pts.Count < 3) return 0;
        return KtFurnish.Auto(c.Ed, kind, pts, KtFurnish.Openings(c.Doc, pts), false, out _);
    }

    // the lot frame from its first edge: origin and unit vector
    static double[] LotFrame(double[][] lot)
    {
        if (lot == null) return null;
        double lx = lot[1][0] - lot[0][0], ly = lot[1][1] - lot[0][1], ll = Math.Sqrt(lx * lx + ly * ly);
        return ll > 1 ? new[] { lot[0][0], lot[0][1], lx / ll, ly / ll } : null;
    }

    /// <summary>How far the front wall stands back from the lot's front edge, as a negative depth
    /// (0 when a wall stands on the edge or there are no walls).</summary>
    static double Recess(List<object> f, double[][] lot)
    {
        var fr = LotFrame(lot);
        var pts = (L(At(f, 5)) ?? new List<object>()).SelectMany(w => Flat(At(L(w), 0))).ToList();
        if (fr == null || pts.Count == 0) return 0;
        return -Math.Max(0, pts.Min(p => LocOf(fr, p[0], p[1])[1]));
    }

    /// <summary>How far the floor's walls, rooms and columns reach past the lot on one side
    /// (0 front, 1 right, 2 rear, 3 left); 0 when they stay inside.</summary>
    static double Recess2(List<object> f, double[][] lot, int side)
    {
        var fr = LotFrame(lot);
        if (fr == null) return 0;
        var loc = lot.Select(q => LocOf(fr, q[0], q[1])).ToList();
        double W = loc.Max(q => q[0]), Dp = loc.Max(q => q[1]);
        var pts = new[] { 5, 6, 9 }.SelectMany(i => (L(At(f, i)) ?? new List<object>()).SelectMany(o => Flat(At(L(o), i == 6 ? 3 : 0))))
            .Select(p => LocOf(fr, p[0], p[1])).ToList();
        if (pts.Count == 0) return 0;
        double r = side == 0 ? -pts.Min(p => p[1]) : side == 1 ? pts.Max(p => p[0]) - W : side == 2 ? pts.Max(p => p[1]) - Dp : -pts.Min(p => p[0]);
        return Math.Max(0, r);
    }

    /// <summary>Dimension lines on the four sides of the lot (0 front, 1 right, 2 rear, 3 left): the wall
    /// faces in a chain, then the overall size further out. Each side starts past what juts out
    /// there (rc). dimIn / dimEx get the lot-frame position of the inner and outer line.</summary>
    static void Dim(Ctx c, double[] box, double ang, double[] rc, double[] fr, double[] dimEx, double[] dimIn)
    {
        if (fr == null) return;
        // the lot is the plan's own width by depth; the wall faces come from the floor's new wall hatches
        if (MbtdCmds.dPlan == null) return;
        double W = MbtdCmds.dPlan.W, Dp = MbtdCmds.dPlan.D;
        var faces = c.Doc.Entities.OfType<Hatch>().Where(e => (c.FloorPre == null || !c.FloorPre.Contains(e.Handle)) && Kx.Has(e, "KT_OWNER"))
            .SelectMany(h => h.Paths).SelectMany(p => p.Edges.OfType<Hatch.BoundaryPath.Polyline>()).SelectMany(e => e.Vertices)
            .Select(v => LocOf(fr, v.X, v.Y)).ToList();
        double step = 8 * c.S;
        var dims = new List<Dimension>();
        for (int side = 0; side < 4; side++)
        {
            bool across = side % 2 == 0;        // front and rear lines run along the lot width
            double len = across ? W : Dp;
            double line0 = side == 0 ? -rc[0] - step : side == 1 ? W + rc[1] + step : side == 2 ? Dp + rc[2] + step : -rc[3] - step;
            double sgn = side == 0 || side == 3 ? -1 : 1;
            // the faces of the walls that stand along this side
            var near = faces.Where(p => side == 0 ? p[1] < 1500 : side == 1 ? p[0] > W - 1500 : side == 2 ? p[1] > Dp - 1500 : p[0] < 1500);
            var ticks = near.Select(p => Math.Round(across ? p[0] : p[1])).Where(v => v > 1 && v < len - 1).Append(0).Append(len).Distinct().OrderBy(v => v).ToList();
            ticks = ticks.Where((v, i) => i == 0 || i == ticks.Count - 1 || v - ticks[i - 1] >= 50).ToList();
            double outer = ticks.Count > 2 ? line0 + sgn * step : line0;
            double edge = side == 0 || side == 3 ? 0 : across ? Dp : W;   // the points sit on the lot edge of this side
            if (ticks.Count > 2)
                for (int i = 0; i + 1 < ticks.Count; i++) dims.Add(DimAt(fr, across, edge, ticks[i], ticks[i + 1], line0, ang));
            dims.Add(DimAt(fr, across, edge, 0, len, outer, ang));
            dimIn[side] = line0; dimEx[side] = outer;
        }
        string err = KtDims.Add(c.Ed, dims, "Kích thước");
        if (err != null) c.Notes.Add("kích thước: " + err);
    }
    static Dimension DimAt(double[] fr, bool across, double edge, double a, double b, double line, double ang)
    {
        var p = across ? WorldOf(fr, a, edge) : WorldOf(fr, edge, a);
        var q = across ? WorldOf(fr, b, edge) : WorldOf(fr, edge, b);
        var l = across ? WorldOf(fr, a, line) : WorldOf(fr, line, a);
        double rot = ang * Math.PI / 180 + (across ? 0 : Math.PI / 2);
        return KtDims.Linear(new XYZ(p[0], p[1], 0), new XYZ(q[0], q[1], 0), l[0], l[1], rot);
    }

    /// <summary>Axis heads past the outer dimensions (the axis lines are stretched to reach them),
    /// and the floor title moved below the front dimensions when they would run through it.</summary>
    static void PlaceAnno(Ctx c, List<object> f, double[] fr, int idx, List<object> steps, List<object> cen, List<Line> axL,
        double[] dimEx, List<double[][]> cutLines, List<Entity> nameEnts, DrawFloor df, List<Storey> storeys)
    {
        double S = c.S, ticks = 5 * S, bub = 3.5 * S, bc = 0.6 * S, gap = 3 * S;
        var faces = Faces(f, fr, steps);
        var heads = new List<Entity>();
        for (int i = 0; axL != null && i < axL.Count && i < cen.Count; i++)
        {
            var ln = axL[i]; if (ln == null || At(L(cen[i]), 0) is not string an) continue;
            var a = LocOf(fr, ln.StartPoint.X, ln.StartPoint.Y); var b = LocOf(fr, ln.EndPoint.X, ln.EndPoint.Y);
            bool vert = Math.Abs(b[0] - a[0]) < Math.Abs(b[1] - a[1]);
            int lo = vert ? 0 : 3, hi = vert ? 2 : 1;
            double s0 = !double.IsNaN(dimEx[lo]) ? dimEx[lo] - 2 * S : (double.IsNaN(faces[lo]) ? Math.Min(a[vert ? 1 : 0], b[vert ? 1 : 0]) : faces[lo] - 2000);
            double s1 = !double.IsNaN(dimEx[hi]) ? dimEx[hi] + 2 * S : (double.IsNaN(faces[hi]) ? Math.Max(a[vert ? 1 : 0], b[vert ? 1 : 0]) : faces[hi] + 2000);
            double u = vert ? a[0] : a[1];
            var h0 = vert ? WorldOf(fr, u, s0 - ticks - gap) : WorldOf(fr, s0 - ticks - gap, u);
            var h1 = vert ? WorldOf(fr, u, s1 + ticks + gap) : WorldOf(fr, s1 + ticks + gap, u);
            var p0 = vert ? WorldOf(fr, u, s0) : WorldOf(fr, s0, u);
            var p1 = vert ? WorldOf(fr, u, s1) : WorldOf(fr, s1, u);
            c.Ed.EditProps(new[] { ln }, e => { var l = (Line)e; l.StartPoint = new XYZ(p0[0], p0[1], 0); l.EndPoint = new XYZ(p1[0], p1[1], 0); }, "Lưới trục");
            heads.AddRange(ScriptCmds.AxisHead(c.Doc, h0[0], h0[1], an, ticks, bub, bc, gap));
            heads.AddRange(ScriptCmds.AxisHead(c.Doc, h1[0], h1[1], an, ticks, bub, bc, gap));
        }
        if (heads.Count > 0) c.Ed.AddEntities(heads, "Đầu trục");
        // the title goes below the front dimensions and axis heads
        if (df.TitlePt == null || nameEnts == null || double.IsNaN(dimEx[0])) return;
        double below = dimEx[0] - (axL != null && axL.Any(l => l != null) ? 2 * (ticks + gap) + 2 * S : 4 * S);
        double dv = LocOf(fr, df.TitlePt[0], df.TitlePt[1])[1] - below;
        if (dv <= 0) return;
        double mx = dv * fr[3], my = -dv * fr[2];
        c.Ed.Move(nameEnts, mx, my);
        df.TitlePt = new[] { df.TitlePt[0] + mx, df.TitlePt[1] + my };
    }

    /// <summary>Boxes of the furniture (and with doors, the doors and windows) inside box.</summary>
    static List<double[]> FurnBoxes(Ctx c, double[] box, bool doors)
    {
        var o = InsBoxes(c, box, "KT-NOITHAT");
        if (doors) { o.AddRange(InsBoxes(c, box, "KT-CUA-DI")); o.AddRange(InsBoxes(c, box, "KT-CUA-SO")); }
        return o;
    }

    /// <summary>Small boxes covering the ink of the stairs inside box, for leaders to keep off.</summary>
    static List<double[]> StairInkBoxes(CadDocument doc, double[] box, double S)
    {
        var o = new List<double[]>();
        foreach (var e in doc.Entities.Where(e => e.Layer != null && e.Layer.Name == "KT-THANG")) InkOf(e, Af.I, 0, null, box, 0.5 * S, 3 * S, o);
        return o;
    }

    /// <summary>Covers the inside of a closed outline with cells of size g.</summary>
    static void FillBoxes(List<double[]> wp, double g, double t, double[] box, List<double[]> o)
    {
        if (!(g > 0)) return;
        var b = BoxOf(wp);
        for (double y = b[1]; y < b[3]; y += g)
            for (double x = b[0]; x < b[2]; x += g)
                if (InPoly(x + g / 2, y + g / 2, wp)) AddBox(new[] { x, y, Math.Min(x + g, b[2]), Math.Min(y + g, b[3]) }, t, box, o);
    }

    /// <summary>Room outline, and its name and area in the room, clear of furniture, columns and other labels. The first
    /// pass takes only a free spot (false: try again later); the second places the label outside with
    /// a leader, or where it overlaps least. The main room also gets its floor level.</summary>
    static bool Room(Ctx c, List<object> rm, string level, List<double[]> ins, double[] box, bool first)
    {
        var pts = Flat(At(rm, 3));
        if (pts.Count < 3) return true;
        string name = (At(rm, 1) as string ?? "").ToUpperInvariant(), area = D(At(rm, 2)).ToString("0.0", IC) + " m²";
        double h = 2.5 * c.S, w = Math.Max(TW(c, name, h), TW(c, area, 0.8 * h)) + c.S, ht = 2.2 * h + c.S;
        var obs = ins.Concat(c.Placed).Concat(c.LvBoxes).ToList();
        var lp = LabelLoose(pts, new[] { pts.Average(p => p[0]), pts.Average(p => p[1]) }, w, ht, obs, c.OutBox, c.DimText);
        if (lp[2] > 0 && first) return false;
        double x = lp[0], y = lp[1]; bool outside = false;
        if (lp[2] > 0)
        {
            var lo = LabelOut(pts, w, ht, obs.Concat(c.OutObs).ToList(), c.DimText, c.OutBox, c.RoomPolys, c.RoomCirc, 12 * c.S, c.S);
            if (lo != null) { x = lo[0]; y = lo[1]; outside = true; }
        }
        var t = MTextAt(c, x, y + ht / 2, w, name + "\\P" + area, h);
        // The room's outline on KT-BIEN-PHONG, its label linked to it as a room (KT_ROOM: code, name, finish, level).
        var bound = PolyOf(c, pts, "KT-BIEN-PHONG");
        c.Ed.AddEntities(new List<Entity> { bound }, "Biên phòng");
        Kx.Set(t, KtRooms.RoomApp, bound.Handle, "", At(rm, 1) as string ?? "", "", level, (short)1);
        c.Ed.AddEntities(new List<Entity> { t }, "Tên phòng");
        var lb = new[] { x - w / 2, y - ht / 2, x + w / 2, y + ht / 2 };
        c.Placed.Add(lb); c.Rooms++;
        if (outside) RoomLeader(c, t, pts, lb, c.Placed);
        if (ReferenceEquals(rm, c.Main))
            c.LvQ.Add(new[] { lb[0], lb[1], lb[2], lb[3], c.Z });
        return true;
    }

    /// <summary>Door labels of the floor that overlap one another are moved off, a label height at a time.</summary>
    static void TidyTags(Ctx c, double[] box, List<List<double[]>> rooms)
        => Spread(c, c.Doc.Entities.OfType<TextEntity>().Where(t => Kx.Has(t, "KT_DOOR_LABEL") && New(c, t, box)).Cast<Entity>().ToList(),
            KtDoors.EntBox, e => ((TextEntity)e).Height, e => ((TextEntity)e).Rotation);

    /// <summary>Room labels of the floor that overlap one another are moved off, a line at a time.</summary>
    static void TidyRooms(Ctx c, double[] box, List<List<double[]>> rooms)
        => Spread(c, c.Doc.Entities.OfType<MText>().Where(t => t.Layer?.Name == "KT-GHICHU" && New(c, t, box) && t.Value.Contains("m²")).Cast<Entity>().ToList(),
            e => { var t = (MText)e; double ht = 2.2 * t.Height + c.S; return new[] { t.InsertPoint.X - t.RectangleWidth / 2, t.InsertPoint.Y - ht, t.InsertPoint.X + t.RectangleWidth / 2, t.InsertPoint.Y }; },
            e => ((MText)e).Height, e => 0);

    static bool New(Ctx c, Entity e, double[] box)
    {
        if (c.FloorPre != null && c.FloorPre.Contains(e.Handle)) return false;
        var b = KtDoors.EntBox(e);
        return b != null && b[0] < box[2] && b[2] > box[0] && b[1] < box[3] && b[3] > box[1];
    }

    static void Spread(Ctx c, List<Entity> ents, Func<Entity, double[]> boxOf, Func<Entity, double> hOf, Func<Entity, double> rotOf)
    {
        var kept = new List<double[]>();
        foreach (var e in ents)
        {
            var b = boxOf(e); double d = 1.5 * hOf(e), nx = -Math.Sin(rotOf(e)), ny = Math.Cos(rotOf(e));
            double mv = 0;
            for (int k = 1; k <= 4 && Ovl(Shift(b, nx * mv, ny * mv), kept) > 0; k++) mv = (k % 2 == 1 ? 1 : -1) * ((k + 1) / 2) * d;
            if (mv != 0) c.Ed.Move(new[] { e }, nx * mv, ny * mv);
            kept.Add(Shift(b, nx * mv, ny * mv));
        }
    }
    static double[] Shift(double[] b, double dx, double dy) => new[] { b[0] + dx, b[1] + dy, b[2] + dx, b[3] + dy };

    /// <summary>A queued floor level {x0 y0 x1 y1 z}: the framed level under that label box.</summary>
    static void LvTag(Ctx c, double[] rq)
    {
        var ents = KtMbtdSets.LvTag(c.Doc, c.S, rq, rq[4], 2 * c.S);
        c.Ed.AddEntities(ents, "Cao độ sàn");
        var bs = ents.Select(KtDoors.EntBox).Where(b => b != null).ToList();
        if (bs.Count > 0) c.LvBoxes.Add(new[] { bs.Min(b => b[0]), bs.Min(b => b[1]), bs.Max(b => b[2]), bs.Max(b => b[3]) });
    }

    /// <summary>Per axis, how far its head is pushed out so heads of close parallel axes do not overlap.</summary>
    static double[] AxStagger(Ctx c, List<object> axes)
    {
        var st = new double[axes.Count];
        var items = axes.Select((o, i) => (i, w: L(o))).Where(q => q.w != null && P(At(q.w, 1)) != null && P(At(q.w, 2)) != null).ToList();
        foreach (var grp in items.GroupBy(q => { var a = P(At(q.w, 1)); var b = P(At(q.w, 2)); return Math.Abs(b[0] - a[0]) < Math.Abs(b[1] - a[1]); }))
        {
            var list = grp.ToList();
            var pos = list.Select(q => { var a = P(At(q.w, 1)); var b = P(At(q.w, 2)); double th = Math.Atan2(b[1] - a[1], b[0] - a[0]); return -a[0] * Math.Sin(th) + a[1] * Math.Cos(th); }).ToList();
            double p0 = pos.Min();
            var r = KtSection.AxStagger(pos.Select(v => v - p0).ToList(), list.Select(q => At(q.w, 0) as string).ToList(), c.S);
            for (int k = 0; k < list.Count; k++) st[list[k].i] = r[k];
        }
        return st;
    }

    /// <summary>Where along the cut line (from a, direction (b, d)) the house lies: {start, end}; the caller adds
    /// floor i's offset o from the first floor; null when the line misses the house.</summary>
    static double[] MarkRange(Ctx c, int i, double[] p1, double[] p2, double[] a, double b, double d, double[] o)
    {
        var pl = MbtdCmds.dPlan;
        if (pl == null) return null;
        double ux = MbtdCmds.dUx, uy = MbtdCmds.dUy;
        var cs = new[] { new[] { 0.0, 0 }, new[] { pl.W, 0 }, new[] { pl.W, pl.D }, new[] { 0, pl.D } }
            .Select(q => new[] { MbtdCmds.dOx + ux * q[0] - uy * q[1], MbtdCmds.dOy + uy * q[0] + ux * q[1] }).ToList();
        var along = cs.Select(q => (q[0] - a[0]) * b + (q[1] - a[1]) * d).ToList();
        var side = cs.Select(q => (q[0] - a[0]) * -d + (q[1] - a[1]) * b).ToList();
        if (side.Min() > 0 || side.Max() < 0) return null;
        return new[] { along.Min(), along.Max() };
    }

    /// <summary>Builds a section or elevation, puts it in the drawing linked to the plan (redrawn when
    /// the plan changes) and records its boxes in row; returns the error, null when drawn.</summary>
    static string Put(Ctx c, KtSection.In u, string title, List<double[]> row)
    {
        var r = KtSection.Build(c.Doc, u);
        if (r.Err != null) return r.Err;
        var id = KtStair.NewId(c.Doc);
        KtStair.Tag(r.Ents, id);
        c.Ed.AddEntities(r.Ents, title + " " + u.S("name"));
        KtStair.Put(c.Ed, id, "MCAT", KtSection.Format(u), c.S, r.Ents, u.PZ[0], u.PZ[1], r.Boxes, r.Srcs);
        row?.AddRange(r.Boxes);
        return null;
    }

    /// <summary>One roof job: the outline from the plan's own axes onto the floor's place in the drawing.</summary>
    static string DrawRoof(Ctx c, Tuple<List<RP>, RoofOpt> job, Storey at)
    {
        double ux = MbtdCmds.dUx, uy = MbtdCmds.dUy;
        var wall = job.Item1.Select(p => new RP(at.Ox + ux * p.X - uy * p.Y, at.Oy + uy * p.X + ux * p.Y)).ToList();
        job.Item2.Mbtd = true;
        return KtRoof.Make(c.Ed, null, wall, job.Item2);
    }
}
