/*
 * Builds the inputs for a vertical cut through the drawing. The input record is saved and read
 * back as a small S-expression holding key/value settings and four 2D points. Index does one pass
 * over the document and sorts entities into the lists and maps of a Ctx by layer name and extended
 * data. The later helpers read that Ctx to find rooms at a point, resolve wall and finish cut
 * materials, measure openings, and split a ray into the runs that lie inside shapes. Ctx also
 * caches material data that is built on first use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

public static partial class KtSection
{
    public const string LevelLineLayer = "KT-CAODO";
    public const string CutMarkApp = "VNM_CUTMARK";
    public const double PileShow = 1500.0;
    internal static int BubbleChecked, BubbleBad;

    /// <summary>
    /// ThreadStatic gives each thread its own copy, and it starts as null on each thread.
    /// </summary>
    [ThreadStatic] static Dictionary<object, double[]> batchBox;


    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Uses the round-trip format and adds ".0" to integral values so every number reads back as a
    /// float: 3 gives "3.0", -450 gives "-450.0", and 1.5 stays "1.5".
    /// </summary>
    static string R(double v) => v.ToString("R", IC) is var s && !s.Contains('.') && !s.Contains('E') ? s + ".0" : s;
    /// <summary>
    /// Backslashes are escaped before quotes so the backslashes added for quotes are not doubled.
    /// For example a"b becomes "a\"b". A null string becomes "".
    /// </summary>
    static string Q(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    /// <summary>
    /// Only p[0] and p[1] are read, and z is always written as 0.0.
    /// </summary>
    static string P3(double[] p) => "(" + R(p[0]) + " " + R(p[1]) + " 0.0)";

    // ---- S-expression ----
    public static string Format(In i)
    {
        // The layout is ((("k" . "v") ...) P1 P2 VV PZ). Parse reads the dotted pairs as
        // three-item lists and takes each point from its first two numbers, so this text
        // round-trips.
        var sb = new StringBuilder("((");
        sb.Append(string.Join(" ", i.V.Select(kv => "(" + Q(kv.Key) + " . " + Q(kv.Value) + ")")));
        sb.Append(") ").Append(P3(i.P1)).Append(" ").Append(P3(i.P2)).Append(" ").Append(P3(i.VV))
          .Append(" ").Append(P3(i.PZ)).Append(")");
        return sb.ToString();
    }

    /// <summary>
    /// Returns null on any failure instead of throwing.
    /// </summary>
    public static In Parse(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        int p = 0;
        object o;
        // Sexp throws FormatException on unterminated lists. Any exception here maps to null.
        try { o = Sexp(s, ref p); } catch { return null; }
        var top = o as List<object>;
        // Needs the pair list plus four points, and any further top-level items are ignored.
        if (top == null || top.Count < 5) return null;
        var r = new In();
        if (!(top[0] is List<object> pairs)) return null;
        foreach (var pr in pairs)
        {
            // Malformed pairs are skipped silently rather than failing the whole record.
            if (!(pr is List<object> l) || l.Count < 2 || !(l[0] is string)) continue;
            // Accepts both the dotted form (k . v) and the plain form (k v).
            object v = l.Count >= 3 && l[1] is Dot ? l[2] : l[1];
            r.V.Add(new KeyValuePair<string, string>((string)l[0],
                v is string vs ? vs : v is double du ? R(du) : Convert.ToString(v, IC)));
        }
        // The z coordinate written by P3 is ignored, and a point with fewer than two leading
        // numbers yields null.
        Func<object, double[]> P = x =>
        {
            if (!(x is List<object> t) || t.Count < 2 || !(t[0] is double) || !(t[1] is double))
                return null;
            return new double[] { (double)t[0], (double)t[1] };
        };
        r.P1 = P(top[1]); r.P2 = P(top[2]); r.VV = P(top[3]); r.PZ = P(top[4]);
        // One missing or malformed point invalidates the whole record.
        return r.P1 != null && r.P2 != null && r.VV != null && r.PZ != null ? r : null;
    }

    /// <summary>
    /// Reads only the first expression, and any trailing text is ignored.
    /// </summary>
    internal static object ReadSexp(string s) { int p = 0; return Sexp(s, ref p); }

    /// <summary>
    /// Recursive descent that advances p past the consumed text, so the caller continues where the
    /// nested call stopped.
    /// </summary>
    static object Sexp(string s, ref int p)
    {
        while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
        // Empty or whitespace-only input raises FormatException.
        if (p >= s.Length) throw new FormatException();
        char c = s[p];
        if (c == '(')
        {
            p++;
            var L = new List<object>();
            while (true)
            {
                while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
                if (p >= s.Length) throw new FormatException();
                if (s[p] == ')') { p++; return L; }
                L.Add(Sexp(s, ref p));
            }
        }
        if (c == '"')
        {
            p++;
            var b = new StringBuilder();
            while (p < s.Length && s[p] != '"')
            {
                // \n, \t and \r are mapped, and any other escaped character is kept as is, which
                // undoes Q's \" and \\.
                if (s[p] == '\\' && p + 1 < s.Length)
                {
                    p++;
                    char e = s[p];
                    b.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e);
                }
                else b.Append(s[p]);
                p++;
            }
            p++;
            return b.ToString();
        }
        // An atom runs until whitespace or a parenthesis, so "(1 2)" gives two atoms without extra
        // spaces.
        int b0 = p;
        while (p < s.Length && !char.IsWhiteSpace(s[p]) && s[p] != '(' && s[p] != ')') p++;
        string tok = s.Substring(b0, p - b0);
        // A lone dot is the dotted-pair marker that Parse looks for.
        if (tok == ".") return new Dot();
        // Uses an invariant-culture float parse, so "1e3" becomes 1000.0, and anything unparsable
        // stays a symbol string.
        return double.TryParse(tok, NumberStyles.Float, IC, out double dv) ? (object)dv : tok;
    }

    /// <summary>
    /// Returns a fresh ordered list on each call, so callers may edit it. "floors" holds
    /// space-separated heights.
    /// </summary>
    public static List<KeyValuePair<string, string>> Defaults()
    {
        string[] d = {
            "mode", "0", "name", "A-A", "dir", "0",
            "floors", "3300 3300", "zero", "0", "ground", "-450", "slab", "120", "beam", "400", "beamb", "220",
            "lintel", "150", "conc", "0", "parapet", "900", "depth", "6000",
            "axes", "1", "furn", "1", "ceil", "1", "ceilh", "2700",
            "steps", "1", "earth", "1", "pit", "1200", "finish", "2", "finh", "50", "style", "0"
        };
        var L = new List<KeyValuePair<string, string>>();
        for (int i = 0; i + 1 < d.Length; i += 2) L.Add(new KeyValuePair<string, string>(d[i], d[i + 1]));
        return L;
    }

    static double Dot2(double ax, double ay, double bx, double by)
        => ax * bx + ay * by;

    // ---- edge crossings ----
    static List<double> Cross(List<double[]> segs, double ox, double oy, double rx, double ry)
    {
        var ts = new List<double>();
        foreach (var sg in segs)
        {
            double ex = sg[2] - sg[0], ey = sg[3] - sg[1];
            double den = rx * ey - ry * ex;
            // Parallel segments, including collinear overlaps, yield no crossing.
            if (Math.Abs(den) <= 1e-9) continue;
            double dx = sg[0] - ox, dy = sg[1] - oy;
            double t = (dx * ey - dy * ex) / den;
            double u = (dx * ry - dy * rx) / den;
            if (u >= -1e-9 && u <= 1 + 1e-9) ts.Add(t);
        }
        ts.Sort();
        return ts;
    }

    /// <summary>
    /// t is measured in multiples of v, so this returns the first crossing strictly beyond p+v, or
    /// null when there is none.
    /// </summary>
    static double? First(List<double[]> segs, double px, double py, double vx, double vy)
    {
        foreach (var t in Cross(segs, px, py, vx, vy)) if (t > 1) return t;
        return null;
    }

    /// <summary>
    /// Each loop is a flat x,y array, and the last vertex wraps to the first to close it. Integer
    /// division drops an odd trailing coordinate.
    /// </summary>
    static List<double[]> Segs(List<double[]> loops)
    {
        var outp = new List<double[]>();
        foreach (var l in loops)
        {
            int n = l.Length / 2;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                outp.Add(new double[] { l[2 * i], l[2 * i + 1], l[2 * j], l[2 * j + 1] });
            }
        }
        return outp;
    }

    /// <summary>
    /// Even-odd rule across loops: a point inside an outer loop and a hole loop counts as outside.
    /// </summary>
    static bool InsideItem(List<double[]> it, double x, double y)
    {
        int k = 0;
        foreach (var lp in it) if (KtWalls.Inside(lp, x, y)) k++;
        return k % 2 == 1;
    }

    /// <summary>
    /// Boxes are [x0,y0,x1,y1]. The test is overlap with a grown by pad on every side, it uses
    /// strict inequalities, and it is false when either box is null.
    /// </summary>
    static bool Near(double[] a, double[] b, double pad)
        => a != null && b != null && a[0] - pad < b[2] && b[0] < a[2] + pad && a[1] - pad < b[3] && b[1] < a[3] + pad;

    /// <summary>
    /// Subtracts each [lo,hi] range from [a,b] and drops pieces of length 1.0 or less. For example,
    /// [0,10] minus [3,4] gives [0,3],[4,10], and then minus [9.5,12] gives [0,3],[4,9.5]. Null
    /// ranges are skipped.
    /// </summary>
    static List<double[]> Minus(double a, double b, IEnumerable<double[]> rs)
    {
        var segs = new List<double[]> { new double[] { a, b } };
        foreach (var r in rs)
        {
            if (r == null) continue;
            var outp = new List<double[]>();
            foreach (var s in segs)
            {
                List<double[]> pieces;
                if (r[0] >= s[1] || r[1] <= s[0]) pieces = new List<double[]> { s };
                else
                {
                    pieces = new List<double[]>();
                    if (r[0] > s[0]) pieces.Add(new double[] { s[0], r[0] });
                    if (r[1] < s[1]) pieces.Add(new double[] { r[1], s[1] });
                }
                outp.AddRange(pieces.Where(x => x[1] - x[0] > 1.0));
            }
            segs = outp;
        }
        return segs;
    }

    /// <summary>
    /// Upper-casing makes every layer test in this file case-insensitive. An entity with no layer
    /// gets "", which matches none of them.
    /// </summary>
    static string Ly(Entity e)
        => e.Layer == null ? "" : e.Layer.Name.ToUpperInvariant();

    /// <summary>
    /// Reads only vertex locations, so arc segments become straight chords.
    /// </summary>
    static List<double[]> PolyLoop(LwPolyline pl)
    {
        var b = new double[pl.Vertices.Count * 2];
        for (int i = 0; i < pl.Vertices.Count; i++) { b[2 * i] = pl.Vertices[i].Location.X; b[2 * i + 1] = pl.Vertices[i].Location.Y; }
        return new List<double[]> { b };
    }

    static double[] LoopsBox(List<double[]> loops)
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var l in loops)
            for (int i = 0; i + 1 < l.Length; i += 2)
            {
                x0 = Math.Min(x0, l[i]); x1 = Math.Max(x1, l[i]);
                y0 = Math.Min(y0, l[i + 1]); y1 = Math.Max(y1, l[i + 1]);
            }
        // With no points x0 stays above x1 and the result is null. The negated test also rejects
        // NaN.
        return !(x0 <= x1) ? null : new double[] { x0, y0, x1, y1 };
    }

    /// <summary>
    /// One pass over all entities. An entity can fall into several lists, such as an Insert that is
    /// also an opening.
    /// </summary>
    static void Index(Ctx c)
    {
        var doc = c.Doc;
        foreach (var v in KtStair.All(doc)) if (v.Kind == "THANG") c.StairRecs.Add(v);
        var bcheck = new List<ulong>();
        foreach (var e in doc.Entities)
        {
            string ly = Ly(e);
            if (e is Region && ly == "KT-LINK-NOPLOT" && Kx.Has(e, "KT_SOURCE"))
            {
                var L1 = KtEdit.Loops(e);
                if (L1.Count > 0) c.WallSrc.Add(Tuple.Create(e, L1, LoopsBox(L1)));
            }
            else if ((e is LwPolyline || e is Region) && (ly == "KT-TUONG" || ly == "KT-HATCH") && KtModel.IsWall(e))
            {
                // A visible wall is skipped when its KT_HOSTW handle resolves to an entity
                // carrying KT_SOURCE. A wall with no link or a dangling handle is still indexed.
                ulong need = Kx.Handle(e, "KT_HOSTW");
                if (need != 0 && doc.TryGetCadObject(need, out CadObject ho) && ho is Entity hv && Kx.Has(hv, "KT_SOURCE")) continue;
                var L = KtEdit.Loops(e);
                if (L.Count > 0) c.WallVis.Add(Tuple.Create(e, L, LoopsBox(L)));
            }
            if ((e is Region || e is LwPolyline) && ly == "KT-VUA" && !e.IsInvisible && Kx.Has(e, "KT_FINISH_OWNER"))
            {
                var L = KtEdit.Loops(e);
                // The finish material falls back to "VUA" when KT_FINISH_MAT holds no string.
                if (L.Count > 0) c.Fins.Add(Tuple.Create(e, L, LoopsBox(L),
                    Kx.Values(e, "KT_FINISH_MAT").OfType<string>().FirstOrDefault() ?? "VUA"));
            }
            // Matches any layer name containing COT, and closedness is not checked here, unlike
            // rails.
            if (e is LwPolyline pl && ly.Contains("COT") && pl.Vertices.Count >= 3)
            {
                var L = PolyLoop(pl);
                c.Cols.Add(Tuple.Create(e, L, LoopsBox(L)));
            }
            if (e is LwPolyline lanLP && ly == "KT-LANCAN" && lanLP.IsClosed)
            {
                var L = PolyLoop(lanLP);
                c.Rails.Add(Tuple.Create(e, L, LoopsBox(L)));
            }
            if (e is Insert ins)
            {
                c.Inserts.Add(ins);
                if (Kx.Has(ins, "KT_OPENING")) c.Opens.Add(ins);
            }
            if (e is Line axLine && ly.EndsWith("TRUC")) c.AxisLines.Add(axLine);
            if ((e is TextEntity || e is MText) && (ly.EndsWith("TENTRUC") || ly == "KC-TEXT"))
                c.AxisTexts.Add(e);
            // In ACadSharp Arc derives from Circle, so arcs must be excluded explicitly.
            if (e is Circle && !(e is Arc)) c.Circles.Add(e);
            if (ly == "KT-BIEN-PHONG")
            {
                if (e is LwPolyline || e is Region)
                {
                    if (!Kx.Has(e, "VNM_VIEW"))   // view artifacts are not rooms
                        c.Rooms.Add(e);
                }
            }
            if (e is MText && Kx.Has(e, "KT_ROOM"))
            {
                var vals = Kx.Values(e, "KT_ROOM");
                ulong rh = Kx.Handle(e, "KT_ROOM");
                var strs = vals.OfType<string>().ToList();
                // The first label seen for a room handle wins. The name is the label's second
                // string value, or null.
                if (rh != 0 && !c.RoomName.ContainsKey(rh))
                {
                    c.RoomName[rh] = strs.Count >= 2 ? strs[1] : null;
                    bcheck.Add(rh);
                }
            }
            if (Kx.Has(e, "KT_CEIL"))
            {
                ulong rh = Kx.Handle(e, "KT_CEIL");
                var vals = Kx.Values(e, "KT_CEIL").OfType<double>().ToList();
                // For ceilings and floors, a later entity with the same room handle overwrites an
                // earlier one.
                if (rh != 0 && vals.Count > 0) c.RoomCeil[rh] = vals[0];
            }
            if (e is Hatch && Kx.Has(e, "KT_FLOOR"))
            {
                ulong rh = Kx.Handle(e, "KT_FLOOR");
                var vals = Kx.Values(e, "KT_FLOOR").OfType<string>().ToList();
                if (rh != 0 && vals.Count > 0) c.RoomFloor[rh] = vals[0];
            }
        }
        // Reference equality makes the dedupe by identity, regardless of entity Equals.
        var roomSet = new HashSet<Entity>(c.Rooms, System.Collections.Generic.ReferenceEqualityComparer.Instance);
        var extra = new List<Entity>();
        // Rooms named by a label but not on the boundary layer are appended in reverse discovery
        // order. This includes boundaries that the VNM_VIEW filter above kept out.
        foreach (var h in bcheck)
            if (doc.TryGetCadObject(h, out CadObject o) && o is Entity ent && (ent is LwPolyline || ent is Region))
                if (roomSet.Add(ent)) extra.Add(ent);
        extra.Reverse();
        c.Rooms.AddRange(extra);
    }

    /// <summary>
    /// True only when the input parses, spec is non-null and spec lacks "Draw=1;". The base point
    /// is shifted by AnchorShift before the caller tests it.
    /// </summary>
    static bool StairIn(ACadSharp.CadDocument doc, KtStair.ViewRec v, out string spec, out double bx, out double by, out double ang)
    {
        if (!KtStair.ParseInput(v.Input, out spec, out bx, out by, out ang, out double dep, out double rs))
        { return false; }
        var pad = KtStair.AnchorShift(doc, v);
        bx += pad.X; by += pad.Y;
        return spec != null && !spec.Contains("Draw=1;");
    }

    /// <summary>
    /// Collects the handles of stairs whose shifted base point lies inside box, with inclusive
    /// edges.
    /// </summary>
    static HashSet<ulong> StairHs(Ctx c, double[] box)
    {
        var hs = new HashSet<ulong>();
        foreach (var v in c.StairRecs)
        {
            if (!StairIn(c.Doc, v, out string spec, out double bx, out double by, out _)) continue;
            if (bx < box[0] || bx > box[2] || by < box[1] || by > box[3]) continue;
            foreach (ulong h in v.Handles) hs.Add(h);
        }
        return hs;
    }

    /// <summary>
    /// Cuts [0,len] at every crossing with the items' edges and keeps pieces whose midpoint lies
    /// inside any item. For example, a square spanning x 2..5 with O=(0,0), R=(1,0) and len 10
    /// gives cuts {0,2,5,10}. The midpoints 1, 3.5 and 7.5 test out, in and out, so the result is
    /// [[2,5]]. Results are in units of R.
    /// </summary>
    static List<double[]> Intervals(List<List<double[]>> items, double ox, double oy, double rx, double ry, double len)
    {
        var ts = new List<double> { 0, len };
        foreach (var it in items)
        {
            var segs = Segs(it);
            foreach (double t in Cross(segs, ox, oy, rx, ry)) if (t > 0.0 && t < len) ts.Add(t);
        }
        ts.Sort();
        var outp = new List<double[]>();
        double a = ts[0];
        foreach (double b in ts.Skip(1))
        {
            if (b - a > 0.5)
            {
                double mx = ox + (b + a) / 2 * rx, my = oy + (b + a) / 2 * ry;
                if (items.Any(it => InsideItem(it, mx, my)))
                {
                    // An inside piece that starts less than 0.5 after the previous kept piece ends
                    // is merged into it.
                    if (outp.Count > 0 && a - outp[outp.Count - 1][1] < 0.5) outp[outp.Count - 1][1] = b;
                    else outp.Add(new double[] { a, b });
                }
            }
            a = b;
        }
        return outp;
    }

    /// <summary>
    /// Cached per entity. A library cut index of zero or more wins and is cached without a range
    /// check. Otherwise the first KT_SOURCE value or KtTypes.WallMaterial is used, with exceptions
    /// giving 0. Any value outside 1..6 becomes 1, so "7" gives 1.
    /// </summary>
    static int WMatOf(Ctx c, Entity e)
    {
        if (c.WMat.TryGetValue(e, out int v2)) return v2;
        var dm = WallDMat(c, e);
        if (dm != null && dm.Cut >= 0) { c.WMat[e] = dm.Cut; return dm.Cut; }

        int v = 0;
        try
        {
            var src = Kx.Values(e, "KT_SOURCE");
            if (src.Count >= 1) v = Convert.ToInt32(src[0], IC);
            else v = KtTypes.WallMaterial(c.Doc, e);
        }
        catch { v = 0; }
        if (v < 1 || v > 6) v = 1;
        c.WMat[e] = v;
        return v;
    }

    /// <summary>
    /// Key lookup order: the entity's own material, then its source's material (walls only), then a
    /// reverse map from source to wall material, then the core material of the first wall axis
    /// type. Returns null when no key is found or on any exception.
    /// </summary>
    static DMat WallDMat(Ctx c, Entity e)
    {
        try
        {
            string key = KtMaterials.Of(e);
            Entity src = null;
            if (key == null && KtModel.IsWall(e))
            {
                src = KtDoors.SourceOf(c.Doc, e);
                if (src != null) key = KtMaterials.Of(src);
            }
            if (key == null)
            {
                // The reverse map is built once per Ctx over all wall entities, and the first wall
                // found for a source sets its key.
                if (c.SrcMat == null)
                {
                    c.SrcMat = new Dictionary<Entity, string>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
                    foreach (var cand in c.Doc.Entities)
                    {
                        if (!KtModel.IsWall(cand)) continue;
                        string kk = KtMaterials.Of(cand);
                        if (kk == null) continue;
                        var sc = KtDoors.SourceOf(c.Doc, cand);
                        if (sc != null && !c.SrcMat.ContainsKey(sc)) c.SrcMat[sc] = kk;
                    }
                }
                c.SrcMat.TryGetValue(e, out key);
            }
            if (key == null)
            {
                var axT = KtWallTypes.ReadAxes(src ?? e);
                if (axT.Count > 0 && !string.IsNullOrEmpty(axT[0].Layers.Core.Material)) key = axT[0].Layers.Core.Material;
            }
            return key == null ? null : KtMaterials.Resolve(Lib(c), key);
        }
        catch { return null; }
    }

    /// <summary>
    /// The snapshot is taken once per Ctx and reused by every later lookup.
    /// </summary>
    static Dictionary<string, DMat> Lib(Ctx c) => c.MatLib ?? (c.MatLib = KtMaterials.Snapshot(c.Doc));

    /// <summary>
    /// A negative cut means unset, so def is returned, as it is on a missing key or an exception.
    /// </summary>
    static int OwnCut(Ctx c, Entity e, int def)
    {
        try
        {
            string k = KtMaterials.Of(e);
            DMat m = k == null ? null : KtMaterials.Resolve(Lib(c), k);
            return m != null && m.Cut >= 0 ? m.Cut : def;
        }
        catch { return def; }
    }

    static int FinCut(Ctx c, Entity f, string code)
    {
        try
        {
            // A material on the finish entity itself takes priority over the one derived from the
            // finish code.
            DMat m = KtMaterials.Resolve(Lib(c), KtMaterials.Of(f) ?? KtMaterials.ForFinish(code));
            if (m != null) return m.FinishCut;
        }
        catch { }
        // When nothing resolves, OPGACH and OPDA fall back to 4 and other codes to 0.
        return code == "OPGACH" || code == "OPDA" ? 4 : 0;
    }

    static List<Op> Openings(Ctx c, double[] box, double dh, double sill, double wh)
    {
        var ops = new List<Op>();
        foreach (var i in c.Opens)
        {
            string name;
            var fp = KtEdit.Footprint(i, 0, out name);
            if (fp == null) continue;
            // The center is the midpoint of footprint corners 0 and 2. The angle and width come
            // from the edge from corner 0 to corner 1.
            double cx = (fp[0] + fp[4]) / 2, cy = (fp[1] + fp[5]) / 2;
            // The point box is compared with an 800 pad, so openings just outside box are kept.
            if (!Near(new double[] { cx, cy, cx, cy }, box, 800)) continue;
            bool win = Ly(i) == "KT-CUA-SO";
            var qv = Kx.Values(i, "KT_QTY").OfType<double>().ToList();
            // KT_QTY is read as (height, sill). A door accepts a sill of 0, while a window needs a
            // sill above 0. For example, a window with (1500 0) takes the default sill and H=1500,
            // and a door with (2100 0) gets sill 0 and H=2100.
            double s = qv.Count >= 2 && (!win || qv[1] > 0) ? qv[1] : (win ? sill : 0.0);
            double h = qv.Count >= 1 && qv[0] > 0 ? qv[0] : (win ? wh : dh);
            ops.Add(new Op
            {
                Cx = cx, Cy = cy,
                A = Math.Atan2(fp[3] - fp[1], fp[2] - fp[0]),
                W = Math.Sqrt((fp[2] - fp[0]) * (fp[2] - fp[0]) + (fp[3] - fp[1]) * (fp[3] - fp[1])),
                Win = win, Sill = s, H = h, E = i
            });
            // Every kept opening is also recorded in c.Srcs.
            c.Srcs.Add(i);
        }
        return ops;
    }

    /// <summary>
    /// Returns the first room in list order that contains the point, so boundary-layer rooms are
    /// tested before label-only rooms. Loops are cached per room.
    /// </summary>
    static Entity RoomAt(Ctx c, double x, double y)
    {
        foreach (var rm in c.Rooms)
        {
            if (!c.RoomLoops.TryGetValue(rm, out var L)) c.RoomLoops[rm] = L = KtEdit.Loops(rm);
            if (L.Count > 0 && InsideItem(L, x, y)) return rm;
        }
        return null;
    }

    static string OpenKind(string nm)
    {
        if (string.IsNullOrEmpty(nm)) return null;
        // Padding with spaces makes the checks match whole words after normalization.
        string s = " " + KtDoors.Norm(nm) + " ";
        if (s.Contains(" GIENG TROI ") || s.Contains(" THONG TANG ")) return "VOID";
        if (s.Contains(" SAN THUONG ") || s.Contains(" SAN PHOI ") || s.Contains(" SAN MAI ")) return "TERRACE";
        // This is checked after the terrace terms, so only names with SAN but none of those
        // phrases give YARD.
        if (s.Contains(" SAN ")) return "YARD";
        return null;
    }

    /// <summary>
    /// Returns a one-letter finish class, and the first matching rule wins. Terrace or yard
    /// openings give R, wet rooms V, balconies B, and drying or roof areas R. Then a wood floor
    /// gives W and tile or stone gives T. With FinM "2", bedroom names give W, and everything else
    /// gives T.
    /// </summary>
    static string FinKind(Ctx c, Entity rm, string nm, string ok)
    {
        string fl = null;
        if (rm != null && c.RoomFloor.TryGetValue(rm.Handle, out string f)) fl = " " + KtDoors.Norm(f) + " ";
        // A missing name becomes "", so every name test fails and only the floor rules apply.
        string n = string.IsNullOrEmpty(nm) ? "" : " " + KtDoors.Norm(nm) + " ";
        if (ok == "TERRACE" || ok == "YARD") return "R";
        if (n.Contains(" WC ") || n.Contains("VE SINH") || n.Contains(" TAM ")) return "V";
        if (n.Contains("BAN CONG") || n.Contains("LO GIA") || n.Contains("LOGIA")) return "B";
        if (n.Contains("SAN PHOI") || n.Contains("SAN THUONG") || n.Contains(" PHOI ")) return "R";
        if (fl != null && (fl.Contains(" GO ") || fl.Contains("SAN GO") || fl.Contains("PARQUET") || fl.Contains("LAMINATE"))) return "W";
        if (fl != null && (fl.Contains("GACH") || fl.Contains(" DA ") || fl.Contains("CERAMIC") || fl.Contains("GRANITE"))) return "T";
        // The regex catches labels such as PN1 or PN12 after a space.
        if (c.FinM == "2" && (n.Contains(" NGU ") || n.Contains(".NGU") || n.Contains(" PN ") || System.Text.RegularExpressions.Regex.IsMatch(n, @" PN\d"))) return "W";
        return "T";
    }
}
