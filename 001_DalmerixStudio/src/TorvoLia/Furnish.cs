/*
 * Turns furniture library rows into measured specs and reads furniture already placed in a
 * drawing. A row names a library drawing, a block, and optionally a visibility state and property
 * values. LibSpec loads the block, Measure evaluates it with values from DynValuesOf, and the
 * outline segments and base-point-relative box are memoized by row fields. Ensure gives a
 * parameter-kind spec a block, trying the library template first and otherwise building one from
 * Geometry's entities. KindOf and RoomKeyOf read the VNM_NT string records, which Obstacles uses
 * with LocalBox to turn other placed furniture into clearance rectangles.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using CSMath;
using Dalmerix.Studio;
using System.Linq;

namespace TorvoLia;

/// <summary>
/// Guided furnishing - Noi That: library specs, block measurement, stand-out geometry and room obstacles.
/// </summary>
public static partial class Furnish
{
    public const string Layer = "KT-NOITHAT";
    /// <summary>
    /// Application name of the extended-data record that NtData reads; KindOf and RoomKeyOf depend
    /// on it.
    /// </summary>
    public const string App = "VNM_NT";
    public static bool Importing;
    /// <summary>
    /// Width reserved at the right end of the VACHTAM drawing: the panel stops at w/2 - 600, and
    /// the leaf line and swing arc start there.
    /// </summary>
    const double DoorClear = 600d;
    static List<FurnCat.Row> tplOf;

    [ThreadStatic] static bool[] ubase;
    [ThreadStatic] static bool[] ubad;
    [ThreadStatic] static bool[] useen;
    [ThreadStatic] static int[] usum;
    [ThreadStatic] static int[] uq;
    [ThreadStatic] static bool[,] ubaseOf;

    public static string DbKey(Database db) => "S|";    // specCache is a record per LIBRARY geometry, NOT per drawing

    /// <summary>Forget every memoized library spec.</summary>
    public static void Forget(Database db)
    {
        // The db argument is not used; every cached Spec is dropped, so the next LibSpec call
        // reloads and re-measures its block.
        specCache.Clear();
    }

    /// <summary>Nothing is cached per drawing - returns 0.</summary>
    public static int Clean(Database db)
    {
        return 0;
    }

    /// <summary>
    /// Sets err only when the library folder or the .dwg file is missing. A missing block name
    /// returns null with err still null, so the caller logs the label with no reason. Exceptions
    /// from loading the drawing propagate to LibSpec's catch.
    /// </summary>
    static BlockRecord LibBlock(string file, string block, out string err)
    {
        err = null;
        string ld = KtDoors.FindLibrary();
        if (ld == null) { err = "chưa có thư viện By Category"; return null; }
        string p = System.IO.Path.Combine(ld, file + ".dwg");
        if (!System.IO.File.Exists(p)) { err = "không có tệp " + file + ".dwg"; return null; }
        return KtDoors.LibDoc(p).BlockRecords.TryGetValue(block, out BlockRecord br) ? br : null;
    }

    /// <summary>The whole library catalogue of one TYPE - every row of FurnCat.Cached() whose Type matches TYPE.</summary>
    public static System.Collections.Generic.List<Spec> LibSpecs(Database db, string type)
    => FurnCat.Cached().Where(r => r.Type == type).ToList()
        .Select(r => LibSpec(db, type, r))
        .Where(sp => sp != null).ToList();

    /// <summary>A SINGLE library row's own Spec.</summary>
    public static Spec RowSpec(Database db, FurnCat.Row r) => LibSpec(db, r.Type, r);

    /// <summary>
    /// Returns null, after logging, when loading throws, the block is missing or Measure fails.
    /// Failures are not cached, so the same row is retried on every call.
    /// </summary>
    static Spec LibSpec(Database db, string type, FurnCat.Row r)
    {
        // Memo, no expiry: (file,block,state,back,props) gives the same measured Spec every time.
        string ck = r.File + "|" + r.Block + "|" + r.State + "|" + r.Back + "|" + r.Props;
        // A hit returns the same Spec instance to every caller, so changes a caller makes to it
        // are seen by later callers.
        if (specCache.TryGetValue(ck, out Spec hit)) return hit;
        string label = r.File + " / " + r.Block + (r.State != null ? " [" + r.State + "]" : "") + (r.Props != null ? " " + r.Props : "");
        BlockRecord b;
        string e;
        try { b = LibBlock(r.File, r.Block, out e); }
        catch (System.Exception ex) { RibbonUi.Log("NoiThat: khong nap duoc " + label + ": " + ex.Message); return null; }
        if (b == null) { RibbonUi.Log("NoiThat: khong thay block " + label + (e != null ? " (" + e + ")" : "")); return null; }
        // The row's state and property values are applied only when the row has one of them and
        // Dbg("nostate") is off. Otherwise the block is measured from its stored entities.
        bool dyn = (r.State != null || r.Props != null) && !Dbg("nostate");
        if (!Measure(b, dyn ? r.State : null, dyn ? r.Props : null, dyn, out var geo, out var x0, out var y0, out var x1, out var y1))
        { RibbonUi.Log("NoiThat: " + (dyn ? "block khong co trang thai " : "block rong ") + label); return null; }
        var sp = new Spec { Key = type, Name = r.Block + (r.State != null ? " [" + r.State + "]" : "") + (r.Props != null ? " " + r.Props : ""), Btr = b,
            State = r.State, Props = r.Props, Geo = geo, X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, Back = r.Back };
        // Two rows that differ only in File get the same Id, although their cache keys differ.
        sp.Id = "L:" + type + ":" + sp.Name;        // the library FILE is not part of the id
        specCache[ck] = sp;
        return sp;
    }

    /// <summary>
    /// Null becomes empty. Only the letters and digits of Ids.Plain's output are kept, upper-cased,
    /// so differences in spacing, punctuation or case between a row's names and the block's labels
    /// still match.
    /// </summary>
    static string PropKey(string s)
        => new string(Ids.Plain((s ?? "").Trim()).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Starts from the definition's defaults. A state is looked up case-insensitively in each
    /// visibility parameter in turn, and only the first parameter that has it is set. An unknown
    /// state returns false, which makes Measure fail.
    /// </summary>
    internal static bool DynValuesOf(DynDef def, string state, string props, out DynValues v)
    {
        v = def.Defaults();
        if (!string.IsNullOrEmpty(state))
        {
            bool hit = false;
            foreach (var vp in def.Vis)
            {
                string st = vp.States.Keys.FirstOrDefault(s => string.Equals(s, state, System.StringComparison.OrdinalIgnoreCase));
                if (st != null) { v.Vis[vp.Id] = st; hit = true; break; }
            }
            if (!hit) return false;
        }
        if (!string.IsNullOrEmpty(props))
        {
            var kv = new System.Collections.Generic.Dictionary<string, double>();
            // Props text is "name=value" pairs separated by ';', and a comma is read as the
            // decimal point, so "Depth=600,5" gives 600.5. Items with no '=', with '=' first, or
            // with an unparsable value are skipped silently. A repeated name keeps its last value.
            foreach (var item in props.Split(';'))
            {
                int i = item.IndexOf('=');
                if (i > 0 && double.TryParse(item[(i + 1)..].Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, FIC, out double x))
                    kv[PropKey(item[..i])] = x;
            }
            foreach (var pl in def.Linear)
            {
                if (pl.ChainActions) continue;              // chain param derives from another value, not a free knob
                // The parameter's label is tried first, or its element name when the label is
                // blank. If that key is absent, the element name is tried. A parameter with
                // neither key keeps its default.
                if (!kv.TryGetValue(PropKey(string.IsNullOrWhiteSpace(pl.Label) ? pl.ElementName : pl.Label), out double want)
                    && !kv.TryGetValue(PropKey(pl.ElementName), out want)) continue;
                // The requested value is not used as is: it passes through Prop.Snap with these
                // bounds, or with the allowed list when the value set is a list.
                var p = new DynBlock.Prop { Min = pl.ValueSet?.Minimum ?? 0, Max = pl.ValueSet?.Maximum ?? 0, Inc = pl.ValueSet?.Increment ?? 0 };
                if (pl.ValueSet is { Type: ParameterValueSetType.List })
                { p.Allowed = pl.ValueSet.AllowedValues.ToList(); }
                else if (pl.ValueSet is null or { Type: ParameterValueSetType.None })
                    p.Min = p.Max = p.Inc = 0;              // ValueSet None = thay doi tu do
                v.Lin[pl.Id] = p.Snap(want);
            }
            foreach (var pf in def.Flips)
                if (kv.TryGetValue(PropKey(string.IsNullOrWhiteSpace(pf.Label) ? pf.ElementName : pf.Label), out double w)
                    || kv.TryGetValue(PropKey(pf.ElementName), out w))
                    v.Flip[pf.Id] = System.Math.Round(w) != 0;
        }
        // Returns true even when no property name matched any parameter; only an unknown state
        // fails.
        return true;
    }

    /// <summary>
    /// Fills geo with outline segments moved so the base point is the origin, and the box with the
    /// same offset. It returns false when a named state can't be applied or the box has no area.
    /// </summary>
    static bool Measure(BlockRecord b, string state, string props, bool dyn, out List<Seg> geo,
                        out double x0, out double y0, out double x1, out double y1)
    {
        geo = new List<Seg>();
        x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
        System.Collections.Generic.IEnumerable<Entity> raw = b.Entities;
        var def = DynDef.Of(b);
        if (dyn)
        {
            // If the definition is missing or unsupported and only props were given, the code
            // falls through and measures the stored entities with the props ignored.
            if (def == null || def.Unsupported != null)
            {
                if (!string.IsNullOrEmpty(state)) return false;    // a NAMED state can't be measured here
            }
            else if (!DynValuesOf(def, state, props, out DynValues sv)) return false;
            else raw = DynBlock.Evaluate(def, sv).Ents;
        }
        var origin = b.BlockEntity.BasePoint;
        double lx0 = double.MaxValue, ly0 = double.MaxValue, lx1 = double.MinValue, ly1 = double.MinValue;
        System.Action<double, double> em = (x, y) => { if (x < lx0) lx0 = x; if (x > lx1) lx1 = x; if (y < ly0) ly0 = y; if (y > ly1) ly1 = y; };
        // Per-entity logging runs only under Dbg("measure"), limited to blocks whose names start
        // with VNM_FURN_NAME when that variable is set.
        bool dbg = Dbg("measure") && (System.Environment.GetEnvironmentVariable("VNM_FURN_NAME") == null || b.Name.StartsWith(System.Environment.GetEnvironmentVariable("VNM_FURN_NAME"), System.StringComparison.Ordinal));
        foreach (var e in raw)
        {
            if (dbg && e is CadWipeoutBase dw && !e.IsInvisible) { RibbonUi.Log("  do-wipe " + b.Name + " " + string.Join(" ", DynBlock.WipePts(dw).Select(q => Math.Round(q.X) + "," + Math.Round(q.Y)))); }
            if (dbg && e is Hatch dh && !e.IsInvisible) { RibbonUi.Log("  do-hatch " + b.Name + " " + string.Join(" | ", dh.Paths.SelectMany(pp => pp.Edges).Take(6).Select(ed => ed.GetType().Name + (ed is Hatch.BoundaryPath.Polyline hp ? ":" + string.Join(" ", hp.Vertices.Select(q => Math.Round(q.X) + "," + Math.Round(q.Y))) : "")))); }
            if (dbg) { var qb = KtDoors.EntBox(e); RibbonUi.Log("  do " + b.Name + " [" + state + "] " + e.GetType().Name + (e.IsInvisible ? " (an)" : "") + " lop " + e.Layer?.Name + (qb != null ? " " + string.Join(",", qb.Select(x => Math.Round(x))) : "")); }
            // Invisible entities and attribute definitions add neither segments nor box extent.
            if (e.IsInvisible || e is AttributeDefinition) continue;
            var segs = Curves.Of(e, out _);
            if (segs != null) foreach (var s in segs) geo.Add(Shift(s, origin.X, origin.Y));
            // text and dimensions add geometry but never grow the box
            if (e is TextEntity || e is MText || e is Dimension) continue;
            // The EntBox array is read as two corners (x0, y0) and (x1, y1). Wipeouts, hatches and
            // then plain segment endpoints are used only when it gives no box.
            var box = KtDoors.EntBox(e);
            if (box != null) { em(box[0], box[1]); em(box[2], box[3]); }
            else if (e is CadWipeoutBase cw) { foreach (var q in DynBlock.WipePts(cw)) em(q.X, q.Y); }   // a wipeout masks an area by its outline - real geometry
            else if (e is Hatch ht) foreach (var p in ht.Paths) foreach (var ed in p.Edges)
            {
                if (ed is Hatch.BoundaryPath.Polyline pl) foreach (var v in pl.Vertices) em(v.X, v.Y);
                else if (ed is Hatch.BoundaryPath.Line hl) { em(hl.Start.X, hl.Start.Y); em(hl.End.X, hl.End.Y); }
                else if (ed is Hatch.BoundaryPath.Arc ha)
                {
                    double a0 = ha.StartAngle, a1 = ha.EndAngle;
                    if (!ha.CounterClockWise) { (a0, a1) = (-a1, -a0); }                 // CW: CCW twin covering the same points
                    while (a1 < a0) a1 += 2 * System.Math.PI;           // CCW always sweeps forward
                    System.Action<double> putA = t => em(ha.Center.X + ha.Radius * System.Math.Cos(t), ha.Center.Y + ha.Radius * System.Math.Sin(t));
                    putA(a0); putA(a1);
                    // Adds each multiple of π/2 inside the sweep, so the box reaches the arc's
                    // extreme points. For a0 = π/4 and a1 = 3π/4, k starts at ceil(0.5) = 1, adds
                    // the top point at π/2, and stops at k = 2.
                    for (int k = (int)System.Math.Ceiling(a0 / (System.Math.PI / 2)); k * System.Math.PI / 2 <= a1; k++)
                        putA(k * System.Math.PI / 2);
                }
            }
            else if (segs != null) { foreach (var s in segs) { em(s.X0, s.Y0); em(s.X1, s.Y1); } }
        }
        // Needs positive width and height. A block holding only text, or a single horizontal line,
        // fails here.
        if (!(lx1 > lx0 && ly1 > ly0)) return false;
        // Example: base point (100, 50) with extent x 100..700 gives x0 = 0 and x1 = 600.
        x0 = lx0 - origin.X; y0 = ly0 - origin.Y; x1 = lx1 - origin.X; y1 = ly1 - origin.Y;
        return true;
    }

    /// <summary>
    /// This is a pure translation, so it moves the end points and, for arcs, the centre; the radius
    /// and angles stay as they are.
    /// </summary>
    static Seg Shift(Seg s, double dx, double dy)
    {
        Seg r = s;
        r.X0 -= dx; r.Y0 -= dy; r.X1 -= dx; r.Y1 -= dy;
        if (s.IsArc) { r.Cx -= dx; r.Cy -= dy; }
        return r;
    }


    /// <summary>Build the stand-out block if needed.</summary>
    public static void Ensure(Database db, Spec sp)
    {
        // Runs only for parameter specs that have no block yet; once Btr is set, later calls do
        // nothing.
        if (sp.Param == null || sp.Btr != null) return;
        if (sp.Tpl != null && !Dbg("nolib")) { if (FromLib(db, sp)) return; sp.Tpl = null; }   // the REAL furniture: its own block. Miss → geometry model
        // Procedural stand-out geometry
        var geo = sp.Param;
        string name = sp.Name;
        // The spec's width and depth become Geometry's w and d.
        double u = sp.X1 - sp.X0, v = sp.Y1 - sp.Y0;
        // An existing block with this name is reused as is, with its content unchanged. A new
        // block gets its entities on layer "0" with ByBlock colour, so they take the insert's
        // layer and colour.
        if (!db.Doc.BlockRecords.TryGetValue(name, out var b)) { b = new BlockRecord(name); db.Doc.BlockRecords.Add(b); Layer l0 = db.Doc.Layers.TryGetValue("0", out var zl) ? zl : null; foreach (var e in Geometry(geo, u, v)) { if (l0 != null) e.Layer = l0; e.Color = Color.ByBlock; b.Entities.Add(e); } }
        sp.Btr = b;
        // Builds Geo from a fresh Geometry run, because each enumeration creates new entities,
        // rather than reading the block's entities.
        if (sp.Geo == null) { var gl = new List<Seg>(); foreach (var e in Geometry(geo, u, v)) { var sl = Curves.Of(e, out _); if (sl != null) gl.AddRange(sl); } sp.Geo = gl; }
    }

    /// <summary>
    /// Closed four-vertex polyline running (x0,y0), (x1,y0), (x1,y1), (x0,y1).
    /// </summary>
    static LwPolyline Rect(double x0, double y0, double x1, double y1)
    {
        var p = new LwPolyline { IsClosed = true };
        foreach (var v in new[] { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } })
            p.Vertices.Add(new LwPolyline.Vertex(new XY(v[0], v[1])));
        return p;
    }

    static Line Ln(double x0, double y0, double x1, double y1)
        => new() { StartPoint = new XYZ(x0, y0, 0), EndPoint = new XYZ(x1, y1, 0) };

    static Circle Ci(double x, double y, double r)
        => new() { Center = new XYZ(x, y, 0), Radius = r };

    /// <summary>
    /// Draws 150-long dashes every 230 along each edge, so the gaps are 80, and the last dash is
    /// cut at the corner. A 600 edge gives 0–150, 230–380 and 460–600. A zero-length edge draws
    /// nothing, so there is no division by zero.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Entity> Dashed(double x0, double y0, double x1, double y1)
    {
        var pts = new[] { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 }, new[] { x0, y0 } };
        for (int i = 0; i < 4; i++)
        {
            double ax = pts[i][0], ay = pts[i][1], bx = pts[i + 1][0], by = pts[i + 1][1];
            double len = System.Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            for (double s = 0; s < len; s += 230)
            {
                double e = System.Math.Min(s + 150, len);
                yield return Ln(ax + (bx - ax) * s / len, ay + (by - ay) * s / len, ax + (bx - ax) * e / len, ay + (by - ay) * e / len);
            }
        }
    }

    /// <summary>
    /// Except for the VACHTAM and VACHLUA kinds, the footprint spans x from -w/2 to w/2 and y from
    /// -d to 0, so the insertion point is the middle of the back edge. The method is lazy, and each
    /// enumeration yields new entities.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Entity> Geometry(string kind, double w, double d)
    {
        if (kind == "VACHTAM" || kind == "VACHLUA")
        {
            // With d = 400, the leaf line ends at y = -400 and the arc radius is min(575, 370) =
            // 370. The arc runs a quarter turn from straight down to the right.
            if (kind == "VACHTAM") { yield return Rect(-w / 2, -40, w / 2 - DoorClear, -20); yield return Ln(w / 2 - DoorClear, -30, w / 2 - DoorClear, -System.Math.Min(d, 605)); yield return new Arc { Center = new XYZ(w / 2 - DoorClear, -30, 0), Radius = System.Math.Min(575, d - 30), StartAngle = 3 * System.Math.PI / 2, EndAngle = 0 }; }
            else { yield return Rect(-w / 2, -40, 30, -20); yield return Rect(-30, -70, w / 2, -50); }
            yield break;
        }
        if (kind == "TUBEPTREN") { foreach (var e in Dashed(-w / 2, -d, w / 2, 0)) yield return e; yield break; }  // TU BEP TREN: dashed outline
        // Every kind below starts from the outline rectangle. An unknown kind gets only this
        // rectangle.
        yield return Rect(-w / 2, -d, w / 2, 0);
        switch (kind)
        {
            case "TUAO":    // face + door split + knobs
                yield return Ln(-w / 2, -d + 25, w / 2, -d + 25);
                yield return Ln(-w / 2 + RG, -d / 2, w / 2 - RG, -d / 2);             // door split
                // Strokes start 150 in from the left edge and repeat every 150 while x stays below
                // w/2 - 100. For w = 900 that gives x = -300, -150, 0, 150 and 300, five strokes.
                for (double x = -w / 2 + 150; x < w / 2 - 100; x += 150)
                { yield return Ln(x - RG, -d / 2 - 180, x + RG, -d / 2 + 180); }
                break;
            case "TAB":     // circle with a cross
                // Sizes follow the smaller side: radius 0.28 of it and cross arms 0.2 each way.
                // For 500 × 400 that is radius 112 and arms of 80.
                yield return Ci(0, -d / 2, System.Math.Min(w, d) * 0.28);
                yield return Ln(-System.Math.Min(w, d) * 0.2, -d / 2, System.Math.Min(w, d) * 0.2, -d / 2);
                yield return Ln(0, -d / 2 - System.Math.Min(w, d) * 0.2, 0, -d / 2 + System.Math.Min(w, d) * 0.2);
                break;
            case "BANHOC":
                yield return Rect(-w / 2 + 20, -d + 20, w / 2 - 20, -20);
                break;
            case "GIUONGDON":   // single bed + headboard (plan)
                // These depths are fixed values and do not scale with d.
                yield return Rect(-w / 2 + 60, -460, w / 2 - 60, -80);
                yield return Ln(-w / 2, -700, w / 2, -700);
                yield return Ln(-w / 2, -700, w / 2 * 0.6, -d + 60);
                break;
            case "TUBEP":   // tall cabinet: face + one face plank
                yield return Ln(-w / 2, -d + 20, w / 2, -d + 20);
                break;
            case "KETV":    // plan: ONE front band only
                yield return Ln(-w / 2, -d + 20, w / 2, -d + 20);
                break;
            case "BANAN":   // table: top + leg frame
                yield return Rect(-w / 2 + 30, -d + 30, w / 2 - 30, -30);
                break;
            case "GHEAN":   // bench: one long plank
                yield return Rect(-w / 2 + 30, -70, w / 2 - 30, -10);
                break;
            case "KHUTAM":
                yield return Ci(0, -d / 2, 55);
                yield return Ln(-w / 2, 0, 0, -d / 2);
                yield return Ln(w / 2, 0, 0, -d / 2);
                yield return Ln(-w / 2, -d, 0, -d / 2);
                yield return Ln(w / 2, -d, 0, -d / 2);
                // The second circle sits at depth min(380, d/2), so for d = 600 it is at -300.
                yield return Ci(0, -System.Math.Min(380, d / 2), 110);
                break;
            case "SEN":
                yield return Ln(-w / 2, -d + 10, w / 2, -d + 10);
                yield return Ci(0, -d / 2, 55);
                yield return Ln(-w / 2, 0, 0, -d / 2);
                yield return Ln(w / 2, 0, 0, -d / 2);
                yield return Ln(-w / 2, -d, 0, -d / 2);
                yield return Ln(w / 2, -d, 0, -d / 2);
                yield return Ci(0, -120, 90);
                break;
        }
    }

    /// <summary>
    /// Keeps only the string records, in order. It returns null when the entity has no VNM_NT data.
    /// </summary>
    static List<string> NtData(Entity e)
    {
        ExtendedData x = Kx.Get(e, App);
        if (x == null) return null;
        return x.Records.OfType<ExtendedDataString>().Select(s => s.Value).ToList();
    }

    /// <summary>The item kind written on an entity's VNM_NT record (text before the first ':').</summary>
    public static string KindOf(Entity e)
    {
        // Example: "TAB:x" gives "TAB". A string with no ':' or with ':' first is returned whole.
        var d = NtData(e);
        if (d == null || d.Count < 1) return null;
        string s = d[0] ?? "";
        int i = s.IndexOf(':');
        return i <= 0 ? s : s[..i];
    }

    static string RoomKeyOf(Entity e)
    {
        var d = NtData(e);
        // The room key is the second string record; it is null when there are fewer than two.
        if (d == null || d.Count <= 1) return null;
        return d[1];
    }

    /// <summary>
    /// Measures the insert's block from its stored entities, ignoring any dynamic state, then
    /// scales, rotates and translates the four box corners to drawing space. r.L converts them to
    /// room coordinates, and the result is the axis-aligned box around them. Example: corner (600,
    /// 0) at 90° rotation and insertion (1000, 2000) lands at (1000, 2600).
    /// </summary>
    static R2 LocalBox(Room r, Insert e)
    {
        if (e.Block == null) return null;
        if (!Measure(e.Block, null, null, false, out _, out double x0, out double y0, out double x1, out double y1)) return null;
        double c = System.Math.Cos(e.Rotation), s = System.Math.Sin(e.Rotation);
        var pts = new List<Point2d>();
        foreach (var q in new[] { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } })
        {
            double lx = q[0] * e.XScale, ly = q[1] * e.YScale;
            pts.Add(r.L(e.InsertPoint.X + lx * c - ly * s, e.InsertPoint.Y + lx * s + ly * c));
        }
        return new R2(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y));
    }

    /// <summary>Adds every furniture insert of another kind inside the room as an obstacle, grown by the walk clearance.</summary>
    public static int Obstacles(Database db, Room r, string kind, double walk = 600d)
    {
        int n = 0;
        foreach (var ins in db.Doc.Entities.OfType<Insert>())
        {
            string k = KindOf(ins);
            // Inserts with no VNM_NT kind are skipped, and so are inserts of the kind being
            // placed.
            if (k == null || k == kind) continue;
            var bx = LocalBox(r, ins);
            if (bx == null) continue;
            // An insert counts when either its box centre or its insertion point passes In for
            // this room.
            if (!In(r, new Point2d(bx.Cu, bx.Cv)) && !In(r, r.L(ins.InsertPoint.X, ins.InsertPoint.Y))) continue;
            // The box is grown by walk on all four sides: a 600 × 400 box with walk 600 becomes
            // 1800 × 1600.
            r.Obst.Add(new R2(bx.U0 - walk, bx.V0 - walk, bx.U1 + walk, bx.V1 + walk));
            n++;
        }
        return n;
    }

    /// <summary>
    /// True when the entity carries any one of these three extended-data records.
    /// </summary>
    static bool KtWall(Entity e)
        => Kx.Has(e, "KT_SOURCE") || Kx.Has(e, "KT_WALL_CORE") || Kx.Has(e, "KT_HOSTW");

    static bool WallLayer(string ly)
    {
        // Null becomes empty, and the name is upper-cased before the substring tests.
        ly = (ly ?? "").ToUpperInvariant();
        return ly.Contains("TUONG") || ly.Contains("TƯỜNG") || ly.Contains("WALL") || ly.Contains("COT") || ly.Contains("CỘT") || ly.Contains("COL") || ly == "KT-HATCH";
    }

    /// <summary>
    /// Appends [x0, y0, x1, y1] rows. A line gives one row. Each loop from KtEdit.Loops is a flat
    /// x,y array whose closing edge is added except for open polylines: four vertices give four
    /// rows when closed, three when open. Other entity types add nothing.
    /// </summary>
    static void Segs(Entity e, List<double[]> o)
    {
        if (e is Line l) { o.Add(new[] { l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y }); return; }
        if (e is LwPolyline || e is Region)
            foreach (var p in KtEdit.Loops(e))
            {
                // An empty loop gives n = 0, and nothing is added.
                int n = p.Length / 2;
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    if (e is LwPolyline pl && !pl.IsClosed && j == 0) break;
                    o.Add(new[] { p[2 * i], p[2 * i + 1], p[2 * j], p[2 * j + 1] });
                }
            }
    }
}
