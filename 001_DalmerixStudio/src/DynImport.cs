/*
 * Copies a block definition from one CAD document into another `CadDocument`, including its
 * dynamic-block evaluation graph. `Def` clones each entity and pulls in the layers, line types and
 * text styles those entities reference. It records every source-to-copy pair in one
 * reference-keyed map, then uses that map to re-point hatch boundaries, evaluation expressions,
 * the purge preventer and the draw-order table at the copies.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using CSMath;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalmerix.Studio;

public static class DynImport
{
    public static BlockRecord Def(CadDocument T, BlockRecord D, out string err)
    {
        err = null;
        WipeVars.LibraryOff(T, D);
        // If `T` already has a block with this name, that block is returned unchanged with `err`
        // still null, and nothing is copied.
        if (T.BlockRecords.TryGetValue(D.Name, out var ex)) return ex;
        // Any `Insert` among the entities makes the copy fail: `err` gets a message and null is
        // returned.
        if (D.Entities.Any(e => e is Insert))
        {
            err = "Block " + D.Name + " có block lồng — chưa hỗ trợ chép"; return null;
        }

        // Keys are compared by reference, so two distinct source objects that compare equal still
        // map to their own copies. Later steps look up every copied entity, expression and the
        // block itself here.
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var c = new BlockRecord(D.Name)
        {
            Units = D.Units,
            IsExplodable = D.IsExplodable,
            CanScale = D.CanScale
        };
        c.BlockEntity.BasePoint = D.BlockEntity.BasePoint;
        map[D] = c;
        var es = new List<Entity>();
        foreach (var src in D.Entities)
        {
            var k = (Entity)src.Clone();
            DynBlock.CopyXData(src, k);
            Tables(T, src, k); // ← c của ta: đưa chép vào DOC (TABLES)
            map[src] = k; es.Add(k);
        }
        // hatch: chép lại boundary reactor
        for (int i = 0; i < es.Count; i++)
        {
            // `es` was filled in the same order as `D.Entities`, so index `i` pairs each source
            // hatch with its clone.
            if (!(D.Entities.ElementAt(i) is Hatch s)) continue;
            if (!(es[i] is Hatch h)) continue;
            for (int p = 0; p < s.Paths.Count && p < h.Paths.Count; p++)
            {
                // Boundary entities that were not copied are dropped. Each kept boundary gets the
                // new hatch as a reactor.
                h.Paths[p].Entities =
                    s.Paths[p].Entities
                    .Where(map.ContainsKey)
                    .Select(x => (Entity)map[x])
                    .ToList();
                foreach (var be in h.Paths[p].Entities) be.AddReactor(h);
            }
        }
        var eg = D.EvaluationGraph;
        var G = new EvaluationGraph
        {
            Value96 = eg.Value96,
            Value97 = eg.Value97
        };
        G.Name = "ACAD_ENHANCEDBLOCK";
        // All expressions are cloned and mapped before any of them is remapped. A field of one
        // expression that points to another is then resolved to its clone, whatever order the
        // nodes come in.
        var nc = new List<KeyValuePair<EvaluationExpression, EvaluationExpression>>();
        foreach (var src in eg.Nodes)
            if (src.Expression != null && !map.ContainsKey(src.Expression))
            {
                var nx = (EvaluationExpression)src.Expression.Clone();
                map[src.Expression] = nx;
                nc.Add(new KeyValuePair<EvaluationExpression, EvaluationExpression>(src.Expression, nx));
            }
        foreach (var p in nc) Remap(p.Key, p.Value, map);
        foreach (var s in eg.Nodes)
        {
            var n = G.CreateNode();
            n.Id = s.Id; n.Index = s.Index; n.Flags = s.Flags;
            // Data1 through Data4 are copied by reflection, by property name.
            foreach (var pn in new[] { "Data1", "Data2", "Data3", "Data4" })
            {
                var p = typeof(EvaluationGraph.Node).GetProperty(pn);
                p.SetValue(n, p.GetValue(s));
            }
            // Every non-null expression was mapped in the loop above, so this lookup finds its
            // clone.
            if (s.Expression != null) n.Expression = (EvaluationExpression)map[s.Expression];
        }
        foreach (var e in eg.Edges) G.Edges.Add(e.Clone());
        DynBlock.CopyXData(D, c);
        // The record joins `T` before its entities are attached. The entities then land in a
        // record the document already holds.
        T.BlockRecords.Add(c);
        foreach (var k in es) { c.Entities.Add(k); DynBlock.FixETag(k); }
        var xd = c.CreateExtendedDictionary();
        xd.Add("ACAD_ENHANCEDBLOCK", G);
        if (D.XDictionary != null)
            foreach (string n in D.XDictionary.EntryNames)
                if (D.XDictionary[n] is DynamicBlockPurgePreventer p)
                {
                    var q = new DynamicBlockPurgePreventer { Version = p.Version };
                    q.Name = n;
                    var np = q;
                    // `Block` is not public, so reflection points the new preventer at the copied
                    // record `c`.
                    typeof(DynamicBlockPurgePreventer)
                        .GetProperty("Block", BindingFlags.NonPublic | BindingFlags.Instance)
                        .SetValue(np, c);
                    xd.Add(n, np);
                }
        if (D.SortEntitiesTable != null)
        {
            // Source draw order is kept, restricted to entities that were copied.
            var kept =
                D.GetSortedEntities()
                .Where(map.ContainsKey)
                .Select(e => (Entity)map[e])
                .ToList();
            // The copies' own handles are sorted ascending and dealt out in draw order. For
            // example, handles 0x30, 0x2A and 0x2F in draw order receive 0x2A, 0x2F and 0x30 as
            // ordinals.
            var newOrdinals =
                kept.Select(e => e.Handle)
                .OrderBy(h => h)
                .ToList();
            var st = c.CreateSortEntitiesTable();
            for (int i = 0; i < kept.Count; i++)
                st.Add(kept[i], newOrdinals[i]);
        }
        return c;
    }

    // --- table import: follow references from imported entities -------------
    private static LineType ImportLt(CadDocument T, LineType lt)
    {
        if (lt == null) return null;
        // Matching is by name only: an existing record of that name wins and is not compared.
        if (T.LineTypes.TryGetValue(lt.Name, out var e)) return e;
        var c = (LineType)lt.Clone();
        T.LineTypes.Add(c);
        return c;
    }

    public static Layer ImportLayer(CadDocument T, Layer l)
    {
        if (l == null) return null;
        if (T.Layers.TryGetValue(l.Name, out var e)) return e;
        var c = (Layer)l.Clone();
        // The layer's line type is imported too, so the cloned layer refers to a record in `T`.
        c.LineType = ImportLt(T, l.LineType);
        T.Layers.Add(c);
        return c;
    }

    private static TextStyle ImportStyle(CadDocument T, TextStyle s)
    {
        if (s == null) return null;
        if (T.TextStyles.TryGetValue(s.Name, out var e)) return e;
        var c = (TextStyle)s.Clone();
        T.TextStyles.Add(c);
        return c;
    }

    // --- one entity: walk its edges and pull the referenced table records in ---
    private static void Tables(CadDocument T, Entity src, Entity c)
    {
        // Layer and line type are replaced by records in `T`, found or cloned by name.
        c.Layer = ImportLayer(T, src.Layer);
        c.LineType = ImportLt(T, src.LineType);
        if (src is TextEntity t && c is TextEntity dt)
            dt.Style = ImportStyle(T, t.Style);
        if (src is MText m && c is MText dm)
            dm.Style = ImportStyle(T, m.Style);
    }

    // --- expression retarget: copy every field, remapping references ---
    private static void Remap(object o, object c, Dictionary<object, object> map)
    {
        // The walk runs from the runtime type upward and stops at `CadObject`,
        // `NonGraphicalObject` or `object`. Fields declared by those types stay as `Clone` left
        // them on the copy.
        for (var t = o.GetType(); t != null && t != typeof(CadObject)
                                   && t != typeof(NonGraphicalObject)
                                   && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public
                     | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object v = f.GetValue(o);
                f.SetValue(c, v is null ? null : Map(v, map));
            }
    }

    private static object Map(object v, Dictionary<object, object> map)
    {
        // An entity that was not copied becomes null. An unmapped expression or block record is
        // kept as the original reference.
        if (v is Entity e) return map.TryGetValue(e, out var x) ? x : null;
        if (v is EvaluationExpression ee) return map.TryGetValue(ee, out var x) ? x : ee;
        if (v is BlockRecord br) return map.TryGetValue(br, out var x) ? x : br;
        // Lists are rebuilt so the copy never shares a list instance with the source. Entity lists
        // lose members that were not copied.
        if (v is List<Entity> le) return le.Where(map.ContainsKey).Select(x => (Entity)map[x]).ToList();
        if (v is List<EvaluationExpression> ee2) return ee2.Select(x => map.TryGetValue(x, out var y) ? (EvaluationExpression)y : x).ToList();
        if (v is List<StretchEntityBind> sb)
            return sb.Where(b => b.Entity != null && map.ContainsKey(b.Entity))
                     .Select(b => new StretchEntityBind((Entity)map[b.Entity], b.PointIndexes.ToList())).ToList();
        if (v is List<StretchNode> sn) return sn.Select(s => new StretchNode(s.NodeId, s.PointIndexes.ToList())).ToList();
        if (v is Dictionary<string, BlockVisibilityParameter.State> bv)
        {
            // The rebuilt map of visibility states uses a case-insensitive comparer. Each state
            // keeps only copied entities, and its expressions point at clones where one exists.
            var d = new Dictionary<string, BlockVisibilityParameter.State>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var p in bv)
            {
                var st = new BlockVisibilityParameter.State { Name = p.Value.Name };
                st.Entities.AddRange(p.Value.Entities.Where(map.ContainsKey).Select(e => (Entity)map[e]));
                st.Expressions.AddRange(p.Value.Expressions.Select(x => map.TryGetValue(x, out var y) ? (EvaluationExpression)y : x));
                d[p.Key] = st;
            }
            return d;
        }
        if (v is List<int> li) return li.ToList();
        if (v is List<long> ll) return ll.ToList();
        if (v is List<double> ld) return ld.ToList();
        if (v is List<XY> lx) return lx.ToList();
        if (v is List<XYZ> lz) return lz.ToList();
        return v; // strings, bools, enums, XY/XYZ, colors: plain values
    }
}
