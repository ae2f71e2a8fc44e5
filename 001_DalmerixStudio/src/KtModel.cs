/*
 * Reads and writes extended data (XDATA) on ACadSharp entities, and uses the handles stored there
 * to grow a selection into the set of entities linked to it in the same document. Kx wraps lookup,
 * first-handle extraction, value listing, replacement and removal of one application's XDATA.
 * KtModel scans the document's entities once at Build and indexes each handle found under the link
 * application names to the entities that point at it. Expand then follows links both ways,
 * breadth-first. Links from a source region to its children are kept only when the child lies near
 * the source's bounding box.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.XData;
using CSMath;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace Dalmerix.Studio
{
    /// <summary>XDATA helper theo dung ACadSharp API (Kx.Set/Get/Remove/Handle).</summary>
    public static class Kx
    {
        /// <summary>
        /// The private dictionary field is fetched by reflection once, because Remove must delete
        /// an entry keyed by AppId.
        /// </summary>
        static readonly FieldInfo XdField = typeof(ExtendedDataDictionary)
            .GetField("_data", BindingFlags.NonPublic | BindingFlags.Instance);
        public static ExtendedData Get(Entity e, string app)
            => e != null && e.ExtendedData.TryGet(app, out var xd) ? xd : null;
        public static bool Has(Entity e, string app) => Get(e, app) != null;
        /// <summary>
        /// Returns the value of the first handle record under app, or 0 when the app's data is
        /// missing or holds no handle; callers treat 0 as no link.
        /// </summary>
        public static ulong Handle(Entity e, string app)
        {
            var xd = Get(e, app); if (xd == null) return 0;
            foreach (var r in xd.Records)
                if (r is ExtendedDataHandle h) return h.Value;
            return 0;
        }
        public static System.Collections.Generic.List<object> Values(Entity e, string app)
        {
            var xd = Get(e, app);
            // Control-string records are left out, so the list holds only data values in record
            // order.
            if (xd != null) return xd.Records.Where(r => !(r is ExtendedDataControlString)).Select(r => r.RawValue).ToList();
            return new System.Collections.Generic.List<object>();
        }
        public static void Remove(CadObject e, string app)
        {
            var dict = (System.Collections.IDictionary)XdField.GetValue(e.ExtendedData);
            if (dict == null) return;
            object key = null;
            // Only the first key whose AppId name matches app, ignoring case, is removed.
            foreach (var k in dict.Keys)
                if (k is ACadSharp.Tables.AppId a && string.Equals(a.Name, app, StringComparison.OrdinalIgnoreCase))
                { key = k; break; }
            if (key != null) dict.Remove(key);
        }
        /// <summary>
        /// Replaces every record under app with values, in order, choosing one record type per CLR
        /// type. Any unsupported value, including null, throws while the records are still being
        /// built, so a failing call leaves the entity's XDATA unchanged.
        /// </summary>
        public static void Set(Entity e, string app, params object[] values)
        {
            var recs = new List<ExtendedDataRecord>();
            foreach (var v in values)
            {
                if (v is string s) recs.Add(new ExtendedDataString(s));
                else if (v is double d) recs.Add(new ExtendedDataReal(d));
                else if (v is short i) recs.Add(new ExtendedDataInteger16(i));
                else if (v is int ii) recs.Add(new ExtendedDataInteger16((short)ii));
                else if (v is ulong h) recs.Add(new ExtendedDataHandle(h));
                else if (v is XYZ p) recs.Add(new ExtendedDataCoordinate(p));
                else throw new ArgumentException("kieu XDATA khong ho tro: " + (v == null ? "null" : v.GetType().Name));
            }
            var ex = Get(e, app);
            // Existing data is cleared and refilled in place rather than added again, so the entry
            // stays under its current key.
            if (ex != null) { ex.Records.Clear(); ex.Records.AddRange(recs); }
            else e.ExtendedData.Add(app, new ExtendedData(recs));
        }
    }

    /// <summary>Do thi Kt truy vet tinh tren doc that: chi cac entity cung document.
    /// Lien ket kiem them bang vi tri hinh hoc de loai ban sao lac.</summary>
    public sealed class KtModel
    {
        public readonly CadDocument Doc;
        /// <summary>
        /// Maps a target handle to each (entity, app) pair whose XDATA under that app names it; it
        /// is filled only in the constructor, so later edits are not seen.
        /// </summary>
        readonly Dictionary<ulong, List<KeyValuePair<Entity, string>>> refs = new Dictionary<ulong, List<KeyValuePair<Entity, string>>>();
        KtModel(CadDocument doc)
        {
            Doc = doc;
            foreach (var e in doc.Entities)
                foreach (var app in LinkApps)
                {
                    // Each entity adds at most one entry per link app, taken from the first handle
                    // under that app, so one entity may appear under several targets.
                    ulong h = Kx.Handle(e, app);
                    if (h == 0) continue;
                    List<KeyValuePair<Entity, string>> list;
                    if (!refs.TryGetValue(h, out list)) refs[h] = list = new List<KeyValuePair<Entity, string>>();
                    list.Add(new KeyValuePair<Entity, string>(e, app));
                }
        }
        static readonly string[] LinkApps = {"KT_HOSTW","KT_OWNER","KT_FINISH_OWNER","KT_FINISH_BASE","KT_HOST","KT_DOOR_LABEL","VNM_DOORTAG"};
        public static KtModel Build(CadDocument doc) => new KtModel(doc);

        /// <summary>Entity tro den <paramref name="target"/> qua mot app cu the.</summary>
        public IEnumerable<Entity> RefsTo(Entity target, string app)
        {
            if (target == null) yield break;
            List<KeyValuePair<Entity, string>> list;
            if (!refs.TryGetValue(target.Handle, out list)) yield break;
            foreach (var kv in list)
                if (kv.Value == app && ReferenceEquals(kv.Key.Document, Doc)) yield return kv.Key;
        }

        /// <summary>Entity theo handle, null neu khong ton tai tren doc nay.</summary>
        public Entity ByHandle(ulong h)
        {
            if (h == 0) return null;
            CadObject obj;
            // Yields null both for an unknown handle and for a handle that names a non-entity
            // object.
            return Doc.TryGetCadObject(h, out obj) ? obj as Entity : null;
        }

        /// <summary>
        /// Layer names are upper-cased for comparison; a missing layer gives an empty name, which
        /// matches no layer test below.
        /// </summary>
        internal static string Ly(Entity e) => e.Layer == null ? "" : e.Layer.Name.ToUpperInvariant();
        /// <summary>
        /// A region that carries KT_HOSTW is excluded, so a region hosted by another region is
        /// never itself a source.
        /// </summary>
        public static bool IsSource(Entity e) => e is Region && Ly(e) == "KT-LINK-NOPLOT" && Kx.Has(e, "KT_SOURCE") && !Kx.Has(e, "KT_HOSTW");
        public static bool IsWall(Entity e)
        {
            if (!(e is Region) && !(e is LwPolyline lp && lp.IsClosed)) return false;
            string l = Ly(e);
            return l == "KT-TUONG" || (l == "KT-HATCH" && Kx.Has(e, "KT_WALL_CORE"));
        }
        public static bool IsColumn(Entity e) => Ly(e) == "KT-COT" && (e is LwPolyline || e is Circle);
        /// <summary>Khung bao hinh hoc cua ModelerGeometry/LWP/Hatch/Insert/Text/MTEXT/Circle (null neu phi hinh hoc).</summary>
        public static double[] Box(Entity e)
        {
            // Bounds start inverted, so if no point is added x0 > x1 and null is returned, for
            // example for a polyline with no vertices.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            Action<double, double> add = (x, y) => { x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y); };
            if (e is ModelerGeometry ar)
            {
                if (ar.AcisData == null) return null;
                // Each ACIS loop is a flat array read as x,y pairs; an odd trailing value is
                // skipped.
                foreach (var lp in AcisOutline.From(ar.AcisData, ar.IsBinaryAcisData).Loops)
                    for (int i = 0; i + 1 < lp.Length; i += 2) add(lp[i], lp[i + 1]);
            }
            else if (e is LwPolyline lw) foreach (var v in lw.Vertices) add(lw.Normal.Z < 0 ? -v.Location.X : v.Location.X, v.Location.Y);
            else if (e is Hatch h) foreach (var bp in h.Paths) foreach (var ed in bp.Edges)
            { var bb = ed.GetBoundingBox(); add(bb.Min.X, bb.Min.Y); add(bb.Max.X, bb.Max.Y); }
            else if (e is Insert ins) add(ins.InsertPoint.X, ins.InsertPoint.Y);
            else if (e is TextEntity te) add(te.InsertPoint.X, te.InsertPoint.Y);
            else if (e is MText mt) add(mt.InsertPoint.X, mt.InsertPoint.Y);
            else if (e is Circle c) { add(c.Center.X - c.Radius, c.Center.Y - c.Radius); add(c.Center.X + c.Radius, c.Center.Y + c.Radius); }
            else return null;
            return x0 <= x1 ? new[] { x0, y0, x1, y1 } : null;
        }
        static bool Near(double[] src, Entity e)
        {
            if (src == null) return true;                       // khong hinh hoc -> khong co tu tin de loc
            var b = Box(e); if (b == null) return true;         // tham chieu khong hinh hoc: giu (ton tai la du)
            // Insert: dung diem chen thay vi tam khung
            double cx = e is Insert ? b[0] : (b[0] + b[2]) / 2, cy = e is Insert ? b[1] : (b[1] + b[3]) / 2;
            const double Tol = 1000;
            // The source box is widened by 1000 on each side. Example: for source (0,0,5000,3000),
            // a child centred at (5800,1500) passes because 5800 ≤ 6000, while one at (6200,1500)
            // fails.
            return cx >= src[0] - Tol && cx <= src[2] + Tol && cy >= src[1] - Tol && cy <= src[3] + Tol;
        }

        /// <summary>Compound expansion: quan he KT_* la noi-bo-document; luc doan
        /// thuoc ve source phai thoa VI TRI.
        /// Tu con -> nguon luon xet; tu NGUON ra cac con CHI xet khi nguon la source.</summary>
        public List<Entity> Expand(IEnumerable<Entity> sel, bool forDelete)
        {
            var outL = new List<Entity>();
            var seen = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
            var q = new Queue<Entity>();
            // Accepts only non-null entities of this document, each once by reference, in
            // discovery order; seen also stops cycles from looping.
            Action<Entity> add = x => { if (x != null && ReferenceEquals(x.Document, Doc) && seen.Add(x)) { outL.Add(x); q.Enqueue(x); } };
            foreach (var x in sel) add(x);
            while (q.Count > 0)
            {
                var cur = q.Dequeue();
                // When forDelete is set, links from a hatch or finish to its owner are not
                // followed, so the owner is not pulled into the set.
                if (!forDelete && cur is Hatch && Kx.Has(cur, "KT_OWNER")) add(ByHandle(Kx.Handle(cur, "KT_OWNER")));
                if (!forDelete && Kx.Has(cur, "KT_FINISH_OWNER")) add(ByHandle(Kx.Handle(cur, "KT_FINISH_OWNER")));
                // A hosted door insert brings in the label texts that point at it, and a label
                // brings in the inserts whose VNM_DOORTAG names it.
                if (cur is Insert && Kx.Has(cur, "KT_HOST"))
                    foreach (var tag in RefsTo(cur, "KT_DOOR_LABEL")) add(tag);
                if (cur is TextEntity && Kx.Has(cur, "KT_DOOR_LABEL"))
                    foreach (var ins in RefsTo(cur, "VNM_DOORTAG")) add(ins);
                // VNM_DOORTAG la chuoi 1 chieu, khong co KT_DOOR_LABEL nguoc.
                if (!forDelete && !Kx.Has(cur, "KT_DOOR_LABEL") && Kx.Handle(cur, "VNM_DOORTAG") != 0)
                    add(ByHandle(Kx.Handle(cur, "VNM_DOORTAG")));
                // con -> nguon (luon active)
                if (IsWall(cur) || IsColumn(cur))
                {
                    foreach (var o in RefsTo(cur, "KT_OWNER")) add(o);
                    foreach (var o in RefsTo(cur, "KT_FINISH_OWNER")) add(o);
                    // ByHandle(0) yields null, so a wall with no KT_HOSTW adds nothing here.
                    var src = ByHandle(Kx.Handle(cur, "KT_HOSTW"));
                    if (src != null && IsSource(src)) add(src);
                }
                // nguon -> con: gated theo source-ness + tu tin vi tri
                if (IsSource(cur))
                {
                    // The box is computed once per source; a null box makes Near accept every
                    // child.
                    var box = Box(cur);
                    foreach (var r in RefsTo(cur, "KT_HOSTW")) if (Near(box, r)) add(r);
                    foreach (var r in RefsTo(cur, "KT_FINISH_BASE")) if (Near(box, r)) add(r);
                    // KT_HOST children are skipped for deletion, while KT_HOSTW and KT_FINISH_BASE
                    // children are always followed.
                    if (!forDelete) foreach (var r in RefsTo(cur, "KT_HOST")) if (Near(box, r)) add(r);
                }
            }
            // The result begins with the input selection in its original order, followed by the
            // linked entities in the order they were found.
            return outL;
        }

        /// <summary>Mo rong chi khi doc co AppId KT_*; nguoc lai tra danh sach nguyen.</summary>
        public static List<Entity> ExpandIfKt(CadDocument doc, IEnumerable<Entity> sel, bool forDelete = false)
        {
            var list = sel.ToList();
            // Without any AppId starting with KT_, ignoring case, the selection is returned as a
            // plain list and no model is built.
            if (!doc.AppIds.Any(a => a.Name.StartsWith("KT_", StringComparison.OrdinalIgnoreCase))) return list;
            return Build(doc).Expand(list, forDelete);
        }
    }
}
