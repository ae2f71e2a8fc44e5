/*
 * Sets ActiveX-style properties on Lisp-visible drawing objects, and adds new entities to a
 * drawing space. PutProp upper-cases the property name, unwraps the value, and then branches on
 * the target: a document wrapper with no attached object, a layer, an entity, or any other object.
 * Layer and entity edits run inside one h.Ui callback. Layer colors and renames go through
 * Ed.RunFn, and other layer properties become DXF group pairs that are passed to LispCad's
 * ModLayer. Entity properties are first captured into an Action<Entity> and then applied. Names
 * that are not handled here fall back to PutSpecial2, PutEnt2 or PutObj2 before the "unknown name"
 * error is raised.
 */
namespace Dalmerix.Studio.Lisp;

using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Objects;
using ACadSharp.Attributes;
using CSMath;

/// <summary>
/// ActiveX-style API (vlax-* / vla-*) cho lisp.
/// </summary>
public static partial class LispVla
{
    // ---------- put property: phân nhánh theo loại đối tượng ----------

    static void PutProp(ILispHost h, object target, string prop, object? val)
    {
        // Upper-casing makes the property match case-insensitive. The original prop is still used
        // for error messages and the edit label.
        string p = prop.ToUpperInvariant();
        // Keeps the value as passed in, because the ColorBox check below looks at that value
        // rather than the unwrapped one.
        object? origVal = val;
        val = Unwrap(val);

        // VlaObject chưa gắn đối tượng (ví dụ document): ActiveLayer, còn lại qua PutSpecial2
        if (target is VlaObject { Obj: null } doc)
        {
            // Only ActiveLayer on a DOC-kind wrapper is handled directly here. It sets the CLAYER
            // variable to the layer's name.
            if (doc.Kind == "DOC" && p == "ACTIVELAYER")
            {
                var ln = ObjOf(val) as ACadSharp.Tables.Layer;
                h.Ui(() => { LispCad.SetVar(h.Ctx, "CLAYER", ln.Name); return null; });
                return;
            }
            if (PutSpecial2(h, doc, p, val)) return;
            throw new LispError("ActiveX Server returned the error: unknown name: " + prop);
        }

        // Resolves the wrapper to the underlying CAD object that the branches below test by type.
        var o = ObjOf(target);

        // Màu bọc trong ColorBox: true color giữ nguyên, ngược lại lấy chỉ số ACI.
        if ((p == "TRUECOLOR" || p == "COLOR") && origVal is VlaObject cv && cv.Tag is ColorBox cb)
            val = cb.Color.IsTrueColor ? cb.Color : LispDxf.Aci(cb.Color);

        // Layer and entity edits happen inside this callback, so the switch cases only run once
        // h.Ui invokes it.
        h.Ui(() =>
        {
            var ly = o as ACadSharp.Tables.Layer;
            if (ly != null)
            {
                var cx = h.Ctx;
                // Color: gán trực tiếp (có undo); còn lại sửa qua mã DXF
                if (val is ACadSharp.Color c)
                {
                    if (p == "TRUECOLOR" || p == "COLOR")
                    {
                        var oldc = ly.Color;
                        cx.Ed.RunFn("Màu lớp", () => ly.Color = c, () => ly.Color = oldc);
                        return null;
                    }
                }
                // Collects (code . value) pairs in DXF form, which ModLayer receives as a Lisp
                // list.
                var mods = new List<object>();
                switch (p)
                {
                    case "COLOR":
                    // In group 62 a negative color marks the layer as off, so the sign follows the
                    // current IsOn. For example, color 3 on an off layer is sent as -3.
                    case "TRUECOLOR":   mods.Add(new Cons(62, LispLib.I(val!) * (ly.IsOn ? 1 : -1))); break;
                    // Keeps the current ACI and flips only the sign. For example, ACI 5 with a
                    // false value gives -5.
                    case "LAYERON":     mods.Add(new Cons(62, LispDxf.Aci(ly.Color) * (Truthy(val) ? 1 : -1))); break;
                    // Group 70 bit 1 is frozen and bit 4 is locked, and the other bits are kept.
                    // For example, Flags 4 with FREEZE true gives 5.
                    case "FREEZE":      mods.Add(new Cons(70, Truthy(val) ? (int)ly.Flags | 1 : (int)ly.Flags & ~1)); break;
                    case "LOCK":        mods.Add(new Cons(70, Truthy(val) ? (int)ly.Flags | 4 : (int)ly.Flags & ~4)); break;
                    case "LINETYPE":    mods.Add(new Cons(6, LispLib.S(val!))); break;
                    case "LINEWEIGHT":  mods.Add(new Cons(370, LispLib.I(val!))); break;
                    case "PLOTTABLE":   mods.Add(new Cons(290, Truthy(val) ? 1 : 0)); break;
                    case "NAME":  // đổi tên lớp
                        var nm2 = LispLib.S(val!);
                        // The rename runs through RunFn with no undo callback and returns without
                        // calling ModLayer.
                        cx.Ed.RunFn("Đổi tên lớp",
                            () => ly.Name = nm2,
                            null); return null;
                    default: throw new LispError("ActiveX Server returned the error: unknown name: " + prop);
                }
                var cad = new LispCad(null, h);
                // ModLayer is non-public, so it is looked up by reflection on a LispCad built with
                // a null first argument and this host.
                var m = typeof(LispCad).GetMethod("ModLayer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
                m.Invoke(cad, new object[] { ly!, LispLib.List(mods) });
            }
            else if (o is Entity e)
            {
                var cx = h.Ctx;
                Action<Entity>? fn = null;
                var d = cx.Doc;
                switch (p)
                {
                    // If no layer has that name, the entity keeps its current layer and no error
                    // is raised.
                    case "LAYER":         { var n = LispLib.S(val!); fn = x => { if (d.TryGetLayer(n, out var lyr)) { x.Layer = lyr; } }; break; }
                    case "COLOR":
                    // Index 256 maps to ByLayer and 0 to 255 map to an indexed color. Anything
                    // else also falls back to ByLayer: 7 gives Color(7), and 300 gives ByLayer.
                    case "TRUECOLOR":     { if (val is ACadSharp.Color tc) { fn = x => { x.Color = tc; }; } else { var ci = LispLib.I(val!); fn = x => { x.Color = ci == 256 ? ACadSharp.Color.ByLayer : ci is >= 0 and <= 255 ? new ACadSharp.Color((short)ci) : ACadSharp.Color.ByLayer; }; } break; }
                    case "LINETYPE":      { var n = LispLib.S(val!); fn = x => { if (d!.TryGetLinetype(n, out var lt)) { x.LineType = lt; } }; break; }
                    case "LINEWEIGHT":    { var lw = LispLib.I(val!); fn = x => { x.LineWeight = (LineWeightType)lw; }; break; }
                    case "LINETYPESCALE": { var k = LispLib.D(val!); fn = x => { x.LineTypeScale = k; }; break; }
                    case "VISIBLE":       { var vis = Truthy(val!); fn = x => { x.IsInvisible = !vis; }; break; }
                    // Properties are set only on the matching entity types. Other types get an
                    // action that does nothing.
                    case "TEXTSTRING":    { var s = LispLib.S(val!); fn = x => { if (x is MText t) { t.Value = s; } else if (x is TextEntity txt) { txt.Value = s; } }; break; }
                    case "TEXTOVERRIDE":  { var s = LispLib.S(val!); fn = x => { if (x is Dimension dm) { dm.Text = s; } }; break; }
                    case "HEIGHT":        { var v = LispLib.D(val!); fn = x => { if (x is TextEntity t) { t.Height = v; } else if (x is MText mt) { mt.Height = v; } }; break; }
                    case "ROTATION":      { var v = LispLib.D(val!); fn = x => { if (x is TextEntity t) { t.Rotation = v; } else if (x is MText mt) { mt.Rotation = v; } else if (x is Insert ins) { ins.Rotation = v; } }; break; }
                    case "INSERTIONPOINT":{ var pt = ToXYZ(val!); fn = x => { if (x is MText mt) { mt.InsertPoint = pt; } else if (x is TextEntity t) { t.InsertPoint = pt; } };break; }
                    // For a LwPolyline, vertex 0 is replaced by a new vertex built from only the
                    // point's X and Y.
                    case "STARTPOINT":    { var pt = ToXYZ(val!); fn = x => { if (x is Line ln) { ln.StartPoint = pt; } else if (x is LwPolyline pl) { pl.Vertices[0] = new LwPolyline.Vertex(new XY(pt.X, pt.Y)); } }; break; }
                    // The last vertex is replaced only when the polyline has at least two
                    // vertices.
                    case "ENDPOINT":      { var pt = ToXYZ(val!); fn = x => { if (x is Line ln) { ln.EndPoint = pt; } else if (x is LwPolyline pl && pl.Vertices.Count > 1) { pl.Vertices[pl.Vertices.Count - 1] = new LwPolyline.Vertex(new XY(pt.X, pt.Y)); } }; break; }
                    case "CENTER":        { var pt = ToXYZ(val!); fn = x => { if (x is Circle c) { c.Center = pt; } }; break; }
                    case "RADIUS":        { var v = LispLib.D(val!); fn = x => { if (x is Circle c) { c.Radius = v; } }; break; }
                    // The diameter is stored as a radius, so 10 gives a radius of 5.
                    case "DIAMETER":      { var v = LispLib.D(val!); fn = x => { if (x is Circle c) { c.Radius = v / 2; } }; break; }
                    case "CLOSED":        { var cl = Truthy(val!); fn = x => { if (x is LwPolyline lw) { lw.IsClosed = cl; } }; break; }
                    case "CONSTANTWIDTH": { var v = LispLib.D(val!); fn = x => { if (x is LwPolyline lw) { lw.ConstantWidth = v; } }; break; }
                    case "ELEVATION":     { var v = LispLib.D(val!); fn = x => { if (x is LwPolyline lw) { lw.Elevation = v; } }; break; }
                    // Reads a flat list x1 y1 x2 y2 and so on as pairs. (0 0 10 0 10 5) gives
                    // three vertices, and an odd trailing number is ignored.
                    case "COORDINATES":   { var xs = LispLib.Iter(val!).Select(LispLib.D).ToList(); fn = x => { if (x is LwPolyline lw) { lw.Vertices.Clear(); for (int i = 0; i + 1 < xs.Count; i += 2) { lw.Vertices.Add(new LwPolyline.Vertex(new XY(xs[i], xs[i+1]))); } } }; break; }
                    case "XSCALEFACTOR":   { var v = LispLib.D(val!); fn = x => { if (x is Insert i) { i.XScale = v; } }; break; }
                    case "YSCALEFACTOR":   { var v = LispLib.D(val!); fn = x => { if (x is Insert i) { i.YScale = v; } }; break; }
                    case "ZSCALEFACTOR":   { var v = LispLib.D(val!); fn = x => { if (x is Insert i) { i.ZScale = v; } }; break; }
                    case "STYLENAME":      { var n = LispLib.S(val!); fn = x => { if (d!.TryGetTextStyleRecord(n, out var st)) { if (x is TextEntity t) { t.Style = st; } else if (x is MText mt) { mt.Style = st; } } }; break; }
                    case "SCALEFACTOR":     { var v = LispLib.D(val!); fn = x => { if (x is TextEntity t) { t.WidthFactor = v; } }; break; }
                    case "PATTERNSCALE":    { var v = LispLib.D(val!); fn = x => { if (x is Hatch ht) { ht.PatternScale = v; } }; break; }
                    case "PATTERNANGLE":    { var v = LispLib.D(val!); fn = x => { if (x is Hatch ht) { ht.PatternAngle = v; } }; break; }
                    // PutEnt2 returns an action for other property names, or null when it does not
                    // know the name.
                    default: fn = PutEnt2(h, e, p, val); if (fn == null) throw new LispError("ActiveX Server returned the error: unknown name: " + prop); break;
                }
                // An entity from another document gets fn applied directly instead of going
                // through the current editor's EditProps.
                if (e.Document != cx.Doc) { fn(e); return null; }
                cx.Ed.EditProps(new[] { e }, fn, "vla-put-" + prop);
            }
            else
            {
                // PutObj2 reports whether it handled the property on a non-layer, non-entity
                // object.
                if (PutObj2(h, o, p, val)) return null;
                throw new LispError("ActiveX Server returned the error: unknown name: " + prop);
            }
            return null;
        });
    }

    /// <summary>Tạo entity mới trong không gian đích (hoặc không gian hiện hành), trả về VlaObject.</summary>
    static object NewEntity(ILispHost h, object space, ACadSharp.Entities.Entity e)
    {
        // ApplyCurrent runs before the entity is added. A block record other than the editor's
        // current space receives it through AddTo, and otherwise AddEntities puts it in the
        // current space.
        return h.Ui(() =>
        {
            var cx = h.Ctx;
            cx.Ed.ApplyCurrent(e);
            var br = ObjOfOrNull(space) as ACadSharp.Tables.BlockRecord;
            if (br != null && br != cx.Ed.Space) cx.Ed.AddTo(br, new() { e }, "vla-Add");
            else cx.Ed.AddEntities(new() { e }, "vla-Add");
            return (object)new VlaObject(e);
        });
    }

    /// <summary>
    /// Accepts a VlaObject or an Ename and returns its object. Any other input gives null, which
    /// NewEntity treats as the current space.
    /// </summary>
    static ACadSharp.CadObject? ObjOfOrNull(object o) => o is VlaObject v ? v.Obj : o is Ename n ? n.Obj : null;

    // ---------- helpers ----------

    static Sym Prop(LispVm vm, object o)
    {
        // Symbols pass through unchanged. Strings are upper-cased and interned, and any other type
        // raises a symbolp argument error.
        if (o is Sym s) return s;
        return o is string s2 ? vm.Intern(s2.ToUpperInvariant()) : throw new LispError("bad argument type: symbolp " + LispLib.P(o));
    }
}
