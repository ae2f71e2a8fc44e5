/*
 * Writes the structural model produced by Build into an IFC2X3 STEP file and returns a text
 * report. The header comes first: owner history, millimetre units and a 3D context. Next comes the
 * spatial tree of project, site, building and storeys, linked by IfcRelAggregates. Each element is
 * then placed relative to its storey, with solids from Solid, and may be followed by one
 * IfcReinforcingBar per bar set. Element refs are gathered per storey and per concrete grade.
 * Containment and material relations are written only after all elements exist, because each
 * relation needs the finished list.
 */
using System.Text;

namespace TorvoLia;

public static partial class KcIfc
{
    /// <summary>Xuất IFC2X3 kết cấu: dự án → khu đất → công trình → các tầng; mỗi cấu kiện một khối (đùn theo
    /// chu tuyến hoặc mặt đa giác), mỗi nhóm thép một IfcReinforcingBar (ống tròn theo đường tim thanh);
    /// vật liệu bê tông gán theo cấu kiện. Trả báo cáo: dòng đầu là tóm tắt, các dòng sau là ghi chú.</summary>
    public static string Export(Project prj, List<KcInst> insts, string path)
    {
        var md = Build(prj, insts);
        // The "name" setting is used when it is not blank; otherwise the file name without its
        // extension is used, so a path ending in nha.ifc gives "nha".
        string name = prj.S.TryGetValue("name", out var nm) && !string.IsNullOrWhiteSpace(nm) ? nm : Path.GetFileNameWithoutExtension(path);
        // Report totals: nBars counts bar polylines, and kg sums steel mass.
        int nBars = 0; double kg = 0;
        // The writer is created without a byte-order mark. Both writers are disposed at the end of
        // the block, the inner one first.
        using (var w = new StreamWriter(path, false, new UTF8Encoding(false)))
        using (var f = new IfcStep(w, Path.GetFileName(path), DateTime.Now, "Dalmerix", "Dalmerix Studio"))
        {
            var org = f.Add("IfcOrganization", null, "Dalmerix", null, null, null);
            // A single owner history is shared by every rooted entity. Its timestamp is UTC Unix
            // seconds.
            var oh = f.Add("IfcOwnerHistory", f.Add("IfcPersonAndOrganization", f.Add("IfcPerson", null, null, "", null, null, null, null, null), org, null),
                f.Add("IfcApplication", org, "1.0", "Dalmerix Studio", "Dalmerix"), null, new IfcStep.En("ADDED"), null, null, null,
                (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            IfcStep.Ref Pt(params double[] v) => f.Add("IfcCartesianPoint", v.ToList());
            IfcStep.Ref Dir(params double[] v) => f.Add("IfcDirection", v.ToList());
            var zAx = Dir(0, 0, 1);
            // rot is in radians and turns the local X axis about Z: rot = π/2 gives a reference
            // direction of (0, 1, 0). The Z axis entity is shared.
            IfcStep.Ref Axis(double x, double y, double z, double rot = 0) => f.Add("IfcAxis2Placement3D", Pt(x, y, z), zAx, Dir(Math.Cos(rot), Math.Sin(rot), 0));
            // A null rel gives an absolute placement, as the site uses.
            IfcStep.Ref Place(IfcStep.Ref rel, double x, double y, double z, double rot = 0) => f.Add("IfcLocalPlacement", rel, Axis(x, y, z, rot));
            // Lengths are in millimetres to match element coordinates. Areas and volumes are in
            // square and cubic metres, and angles are in radians, to match Axis.
            var units = f.Add("IfcUnitAssignment", new List<object> {
                f.Add("IfcSIUnit", IfcStep.Derived, new IfcStep.En("LENGTHUNIT"), new IfcStep.En("MILLI"), new IfcStep.En("METRE")),
                f.Add("IfcSIUnit", IfcStep.Derived, new IfcStep.En("AREAUNIT"), null, new IfcStep.En("SQUARE_METRE")),
                f.Add("IfcSIUnit", IfcStep.Derived, new IfcStep.En("VOLUMEUNIT"), null, new IfcStep.En("CUBIC_METRE")),
                f.Add("IfcSIUnit", IfcStep.Derived, new IfcStep.En("PLANEANGLEUNIT"), null, new IfcStep.En("RADIAN")) });
            var ctx = f.Add("IfcGeometricRepresentationContext", null, "Model", 3, 1e-5, Axis(0, 0, 0), null);
            var proj = f.Add("IfcProject", IfcStep.Gid("project"), oh, name, null, null, null, null, new List<object> { ctx }, units);
            var sitePl = Place(null, 0, 0, 0);
            var site = f.Add("IfcSite", IfcStep.Gid("site"), oh, "Khu đất", null, null, sitePl, null, null, new IfcStep.En("ELEMENT"), null, null, null, null, null);
            var bldPl = Place(sitePl, 0, 0, 0);
            var bld = f.Add("IfcBuilding", IfcStep.Gid("building"), oh, name, null, null, bldPl, null, null, new IfcStep.En("ELEMENT"), null, null, null);
            f.Add("IfcRelAggregates", IfcStep.Gid("rel:project"), oh, null, null, proj, new List<object> { site });
            f.Add("IfcRelAggregates", IfcStep.Gid("rel:site"), oh, null, null, site, new List<object> { bld });
            // These three lists run parallel and are indexed by storey position in md.Sts:
            // placement, storey entity, and the contents later related to that storey.
            var stPl = new List<IfcStep.Ref>(); var stRef = new List<IfcStep.Ref>(); var inSt = new List<List<object>>();
            for (int i = 0; i < md.Sts.Count; i++)
            {
                // A storey sits at Z = Elev in millimetres above the building. Element Z values
                // are therefore relative to their storey.
                stPl.Add(Place(bldPl, 0, 0, md.Sts[i].Elev));
                stRef.Add(f.Add("IfcBuildingStorey", IfcStep.Gid("storey:" + md.Sts[i].Name), oh, md.Sts[i].Name, null, null, stPl[i], null, null,
                    new IfcStep.En("ELEMENT"), md.Sts[i].Elev));
                inSt.Add(new List<object>());
            }
            f.Add("IfcRelAggregates", IfcStep.Gid("rel:building"), oh, null, null, bld, stRef.Cast<object>().ToList());
            // Element refs are grouped by concrete grade, so each grade gets one material
            // relation.
            var byMat = new Dictionary<string, List<object>>();
            foreach (var e in md.Els)
            {
                // An element with neither body nor bars produces no IFC entity.
                if (e.Body.Count == 0 && e.Bars.Count == 0) continue;
                var items = e.Body.Select(b => Solid(f, b, Pt, Axis)).ToList();
                // The representation type is SweptSolid when all solids are extrusions, Brep when
                // all are faceted, and SolidModel when they are mixed. An element with bars only
                // gets no shape.
                string kind = e.Body.All(b => b.Faces == null) ? "SweptSolid" : e.Body.All(b => b.Faces != null) ? "Brep" : "SolidModel";
                var shape = items.Count == 0 ? null : f.Add("IfcProductDefinitionShape", null, null, new List<object> { f.Add("IfcShapeRepresentation", ctx, "Body", kind, items) });
                var pl = Place(stPl[e.St], e.X, e.Y, e.Z, e.Rot);
                // These are the shared IfcElement attributes in schema order: id, owner history,
                // name, description, object type, placement, shape and tag.
                var head = new List<object> { IfcStep.Gid("el:" + e.Key), oh, e.Name, e.Desc, e.Type, pl, shape, e.Tag };
                // Some types append their trailing attributes. Footing and slab add a predefined
                // type, a pile adds one plus a null, a stair adds a shape type, and a proxy adds a
                // null composition type.
                var el = e.Ifc switch
                {
                    "IfcFooting" or "IfcSlab" => f.Add(e.Ifc, head.Append(new IfcStep.En(e.Predef)).ToArray()),
                    "IfcPile" => f.Add(e.Ifc, head.Append(new IfcStep.En(e.Predef)).Append(null).ToArray()),
                    "IfcStair" => f.Add(e.Ifc, head.Append(new IfcStep.En("NOTDEFINED")).ToArray()),
                    "IfcBuildingElementProxy" => f.Add(e.Ifc, head.Append(null).ToArray()),
                    _ => f.Add(e.Ifc, head.ToArray())
                };
                inSt[e.St].Add(el);
                // An element with an empty grade gets no material.
                if (!string.IsNullOrEmpty(e.Concrete)) { if (!byMat.TryGetValue(e.Concrete, out var l)) byMat[e.Concrete] = l = new(); l.Add(el); }
                // j numbers the bar sets within an element, giving ids such as "bar:key:0" and
                // "bar:key:1".
                int j = 0;
                foreach (var s in e.Bars.Where(s => s.Lines.Count > 0))
                {
                    // For Ø16, r = 8. len is the 3D length summed over all polylines of the set.
                    double r = s.Bar.D / 2.0, len = s.Lines.Sum(Len);
                    // Each polyline with at least 2 points is swept along its whole length. The
                    // end parameter is the segment count, so 3 points gives 2.0.
                    var disks = s.Lines.Where(l => l.Length >= 2).Select(l => (object)f.Add("IfcSweptDiskSolid",
                        f.Add("IfcPolyline", l.Select(q => (object)Pt(q[0], q[1], q[2])).ToList()), r, null, 0.0, (double)(l.Length - 1))).ToList();
                    var rep = f.Add("IfcProductDefinitionShape", null, null, new List<object> { f.Add("IfcShapeRepresentation", ctx, "Body", "SolidModel", disks) });
                    // Any role other than MAIN, SHEAR or LIGATURE is written as USERDEFINED.
                    string role = s.Role is "MAIN" or "SHEAR" or "LIGATURE" ? s.Role : "USERDEFINED";
                    // A bar uses its host's placement values. Ø10 and thinner take Steel1 and Ø12
                    // takes Steel2. The length attribute is the mean per polyline: 2 lines
                    // totalling 6000 give 3000.
                    inSt[e.St].Add(f.Add("IfcReinforcingBar", IfcStep.Gid("bar:" + e.Key + ":" + j++), oh, "Ø" + s.Bar.D + " " + s.Bar.Mk + " " + s.Where,
                        e.Name, "thép " + e.Tag, Place(stPl[e.St], e.X, e.Y, e.Z, e.Rot), rep, s.Bar.Mk, s.Bar.D <= 10 ? e.Steel1 : e.Steel2,
                        (double)s.Bar.D, Math.PI * r * r, len / Math.Max(1, s.Lines.Count), new IfcStep.En(role), null));
                    // Mass is length in metres times Calc.Kgm(D). Lines with fewer than 2 points
                    // still count here.
                    nBars += s.Lines.Count; kg += len / 1000 * Calc.Kgm(s.Bar.D);
                }
            }
            // Only storeys that hold elements or bars get a containment relation.
            for (int i = 0; i < md.Sts.Count; i++)
                if (inSt[i].Count > 0) f.Add("IfcRelContainedInSpatialStructure", IfcStep.Gid("rel:storey:" + md.Sts[i].Name), oh, null, null, inSt[i], stRef[i]);
            // One IfcMaterial is created per grade, named by the grade string.
            foreach (var kv in byMat)
                f.Add("IfcRelAssociatesMaterial", IfcStep.Gid("mat:" + kv.Key), oh, null, null, kv.Value, f.Add("IfcMaterial", kv.Key));
        }
        // The first report line gives the tonnage with two decimals.
        var o = new List<string> { "Đã xuất IFC kết cấu: " + md.Els.Count + " cấu kiện, " + nBars + " thanh thép (" + (kg / 1000).ToString("0.00", Calc.IC) + " tấn) → " + path };
        if (md.Outside > 0) o.Add(md.Outside + " bản chèn nằm ngoài vùng các tầng: bỏ qua");
        if (md.Unplaced.Count > 0) o.Add("Chưa đặt trên bản vẽ: " + string.Join(", ", md.Unplaced));
        o.AddRange(md.Notes);
        return string.Join("\n", o);
    }

    /// <summary>Một khối: đùn chu tuyến (kèm lỗ) từ Z0 lên Depth, hoặc khối mặt đa giác.</summary>
    static IfcStep.Ref Solid(IfcStep f, KcSolid b, Func<double[], IfcStep.Ref> pt, Func<double, double, double, double, IfcStep.Ref> axis)
    {
        // Each face becomes one outer polyloop of 3D points, with no inner bounds.
        if (b.Faces != null)
            return f.Add("IfcFacetedBrep", f.Add("IfcClosedShell", b.Faces.Select(fc => (object)f.Add("IfcFace", new List<object> {
                f.Add("IfcFaceOuterBound", f.Add("IfcPolyLoop", fc.Select(q => (object)pt(new[] { q[0], q[1], q[2] })).ToList()), true) })).ToList()));
        // The profile is closed by repeating the first point, so a 4-corner outline becomes 5
        // points. Only X and Y are used.
        IfcStep.Ref Loop(List<double[]> l) => f.Add("IfcPolyline", l.Append(l[0]).Select(q => (object)pt(new[] { q[0], q[1] })).ToList());
        var prof = b.Holes.Count == 0 ? f.Add("IfcArbitraryClosedProfileDef", new IfcStep.En("AREA"), null, Loop(b.Poly))
            : f.Add("IfcArbitraryProfileDefWithVoids", new IfcStep.En("AREA"), null, Loop(b.Poly), b.Holes.Select(h => (object)Loop(h)).ToList());
        // The profile is extruded along +Z by Depth from Z0. A new direction entity is added for
        // each solid.
        return f.Add("IfcExtrudedAreaSolid", prof, axis(0, 0, b.Z0, 0), f.Add("IfcDirection", new List<double> { 0, 0, 1 }), b.Depth);
    }
}
