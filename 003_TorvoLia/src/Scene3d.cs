/*
 * Builds one JSON string that describes a floor plan for a web 3D viewer. The public Build
 * overloads all funnel into the dictionary overload. It writes header and look fields, then one
 * object per plan floor holding cells, wall pieces cut around openings, openings, columns, front
 * steps, stairs, furniture and elements, and then roofs, structure and library at top level.
 * ElemJson fills two id sets shared across all floors, which LibJson resolves at the end, so the
 * library must be written after every floor. The nested writer J places commas with a stack of
 * per-container flags and formats numbers in the invariant culture.
 */
using System.Globalization;
using System.Text;

namespace TorvoLia;

/// <summary>Xuất cảnh 3D (JSON) của mặt bằng cho trình xem web.</summary>
public static class Scene3d
{
    /// <summary>
    /// Defaults: front steps are on, the ground level is -450 and there is no facade id.
    /// </summary>
    public static string Build(PgFree e, PgPlan p, string name, string saved)
        => Build(e, p, name, saved, true, -450.0, "");

    /// <summary>
    /// Same as the full overload but with an empty facade, so the document's Look supplies the
    /// facade keys.
    /// </summary>
    public static string Build(PgFree e, PgPlan p, string name, string saved, bool steps, double ground)
        => Build(e, p, name, saved, steps, ground, "");

    /// <summary>steps = xuất bậc thềm trước tầng đầu; ground = cao độ mặt đất; facade = id mặt đứng (rỗng → mặc định).</summary>
    public static string Build(PgFree e, PgPlan p, string name, string saved, bool steps, double ground, string facade)
    {
        // Gom facade vào Dictionary rồi gọi overload tổng quát bên dưới.
        var extra = new Dictionary<string, string>();
        // A null or empty facade leaves the dictionary empty, which makes the dictionary overload
        // fall back to the document's Look.
        if (!string.IsNullOrEmpty(facade)) extra["facade"] = facade;
        return Build(e, p, name, saved, steps, ground, extra);
    }

    /// <summary><paramref name="look"/> mang các khóa mặt đứng (facade, fstyle, rail, srail, fcolor); rỗng → lấy từ Look của tài liệu.</summary>
    public static string Build(PgFree e, PgPlan p, string name, string saved, bool steps, double ground, IDictionary<string, string> look)
    {
        // The document Look is used only when the caller passed no keys at all; a non-empty caller
        // dictionary is used as given, even when it lacks some of the keys.
        if ((look == null || look.Count == 0) && e.Doc?.Look != null && !e.Doc.Look.IsEmpty)
        {
            var l = new Dictionary<string, string>();
            MbLook.ToExtra(e.Doc.Look, l);
            look = l;
        }
        // A missing "facade" key gives an empty string; a null stored value is turned into "" when
        // written below.
        string facade = look != null && look.TryGetValue("facade", out var fv) ? fv : "";
        PgOpt o = e.O;
        var j = new J();
        j.Open('{');
        j.Key("name").Str(name);
        j.Key("saved").Str(saved);
        j.Key("W").Num(o.W); j.Key("D").Num(o.D); j.Key("To").Num(o.To); j.Key("Ti").Num(o.Ti);
        j.Key("style").Num(o.Style);
        j.Key("facade").Str(facade ?? "");
        j.Key("look").Open('{');
        // Only these five keys are copied, in this fixed order, and empty values are skipped, so
        // "look" can be an empty object.
        if (look != null) foreach (var k in new[] { "facade", "fstyle", "rail", "srail", "fcolor" })
            if (look.TryGetValue(k, out string? lv) && !string.IsNullOrEmpty(lv)) j.Key(k).Str(lv);
        j.Close('}');
        var lk = e.Doc?.Look;
        // The "materials" object is written only when the document has at least one material.
        if (lk != null && lk.Materials != null && lk.Materials.Count > 0)
        {
            j.Key("materials").Open('{');
            foreach (var kv in lk.Materials) j.Key(kv.Key).Str(kv.Value ?? "");
            j.Close('}');
        }
        j.Key("floors").Open('[');
        // These sets are shared by all floors: ElemJson adds ids to them and LibJson resolves them
        // after the loop, and duplicate ids collapse.
        var matIds = new HashSet<string>();
        var compIds = new HashSet<string>();
        // The index li addresses p.Floors, o.Levels and e.Floors at once; o.Levels may be shorter,
        // but e.Floors is indexed without a check, so it needs an entry for every plan floor.
        for (int li = 0; li < p.Floors.Count; li++)
        {
            PgFloor fl = p.Floors[li];
            // When o.Levels has no entry for this index, the floor is written with tum false.
            bool tum = li < o.Levels.Count && o.Levels[li].Tum;
            j.Open('{');
            j.Key("lv").Num(fl.Level);
            j.Key("title").Str(fl.Title);
            j.Key("tum").Bool(tum);
            j.Key("z").Num(PlanGen.FreeFloorZ(e, li));
            j.Key("h").Num(fl.Height);
            j.Key("cells").Open('[');
            foreach (PgCell c in fl.Cells)
            {
                // Each cell is a positional array: kind, name, the X0..Y1 box, the NX0..NY1 box,
                // the air flag, and area plus extra rounded to 0.1 (12.34 + 0.5 gives 12.8).
                j.Open('[');
                j.Str(c.Kind).Str(c.Name ?? "");
                j.Num(c.X0).Num(c.Y0).Num(c.X1).Num(c.Y1);
                j.Num(c.NX0).Num(c.NY0).Num(c.NX1).Num(c.NY1).Bool(c.Air);
                j.Num(System.Math.Round(c.Area + c.Extra, 1));
                j.Close(']');
            }
            j.Close(']');
            j.Key("walls").Open('[');
            // Each wall piece is the eight-value array produced by WallPieces.
            foreach (double[] pw in WallPieces(fl))
            {
                j.Open('[');
                foreach (double v in pw) j.Num(v);
                j.Close(']');
            }
            j.Close(']');
            j.Key("opens").Open('[');
            foreach (PgOpen q in fl.Opens)
            {
                // The null fills the slot where element openings in ElemJson write their angle, so
                // both kinds of opening share one array layout.
                j.Open('[');
                j.Str(q.Kind).Num(q.X).Num(q.Y).Bool(q.AlongX);
                j.Num(q.Width).Num(q.Sill).Num(q.Height).Num(q.WallT).Num(q.Into).Num(q.Hinge);
                j.Null();
                j.Open('[');
                // Each leaf segment is written as three numbers.
                foreach (double[] s in PlanGen.OpenLeafSegs(q))
                {
                    j.Open('[');
                    j.Num(s[0]).Num(s[1]).Num(s[2]);
                    j.Close(']');
                }
                j.Close(']');
                // Floor openings end after the leaf count; element openings add an id after it.
                j.Str(PlanGen.OpenStyle(q)).Str(q.Model ?? "").Num(PlanGen.OpenLeaves(q));
                j.Close(']');
            }
            j.Close(']');
            j.Key("cols").Open('[');
            foreach (PgCol c in fl.Cols)
            {
                j.Open('[');
                j.Num(c.X0).Num(c.Y0).Num(c.X1).Num(c.Y1);
                j.Close(']');
            }
            j.Close(']');
            j.Key("steps").Open('[');
            // Steps appear only on the first floor, only when steps is true, and only when
            // FreeFrontSteps succeeds; the entry ends with the ground level.
            if (li == 0 && steps && PlanGen.FreeFrontSteps(p, ground, out int k0, out double sw, out double sd, out double qnx, out double qny))
            {
                j.Open('[');
                j.Num(k0).Num(sw).Num(sd).Num(qnx).Num(qny).Num(ground);
                j.Close(']');
            }
            j.Close(']');
            j.Key("stairs").Open('[');
            // Stair boxes narrower than 50 in either direction are ignored.
            var boxSt = e.Floors[li].Boxes.Where(b => b.IsStair && b.X1 - b.X0 >= 50 && b.Y1 - b.Y0 >= 50).ToList();
            // The single Stair comes first, then the Stairs list; the si-th kept box is paired
            // with the si-th plan stair, extra boxes get null and extra plan stairs are dropped.
            var planSt = (fl.Stair != null ? new[] { fl.Stair } : Array.Empty<PgStair>()).Concat(fl.Stairs).ToList();
            // up is false only on the last floor, which then gets the plan frame without treads or
            // walls.
            for (int si = 0; si < boxSt.Count; si++) StairJson(j, boxSt[si], o, fl.Height, si < planSt.Count ? planSt[si] : null, li < p.Floors.Count - 1);
            j.Close(']');
            j.Key("furn").Open('[');
            foreach (PgCell c in fl.Cells.Where(c => c.Furn != null))
                foreach (PgFurn f in c.Furn!)
                {
                    // Place turns the cell's NX0..NY1 box into the furniture centre, rotation and
                    // footprint.
                    PlanFurn.Place(f, c.NX0, c.NY0, c.NX1, c.NY1, out double cx, out double cy, out int rot, out double fx, out double fy);
                    FurnEntry(j, f, cx, cy, fx, fy, rot);
                }
            // For FURN elements the first point is the centre; at 90 or 270 degrees width and
            // depth swap, so W 2000 and D 600 at 90 give a footprint of 600 by 2000.
            if (e.Floors[li].Elems != null)
                foreach (var fe in e.Floors[li].Elems!.Where(q => q.Kind == "FURN" && q.Furn != null && q.Pts.Count > 0))
                {
                    int r = ElemGeo.FurnRot(fe);
                    bool swp = r == 90 || r == 270;
                    FurnEntry(j, fe.Furn!, fe.Pts[0][0], fe.Pts[0][1], swp ? fe.Furn!.D : fe.Furn!.W, swp ? fe.Furn!.W : fe.Furn!.D, r);
                }
            j.Close(']');
            // The elements go into the same floor object after "furn", and their material and
            // component ids are added to the shared sets.
            ElemJson(j, e, li, fl, matIds, compIds);
            j.Close('}');
        }
        j.Close(']');
        // Roofs, structure and library are top-level keys; LibJson has to run last because it
        // reads the sets filled by every floor.
        RoofJson(j, e, p);
        StructJson(j, e);
        LibJson(j, e, matIds, compIds);
        j.Close('}');
        return j.ToString();
    }

    /// <summary>1 phụ kiện (trong ô hoặc ELEM FURN): solid hình phụ kiện + model 3D chọn được
    /// kèm tỉ lệ rộng/sâu so với mẫu (không có mẫu → "" và 1,1).</summary>
    private static void FurnEntry(J j, PgFurn f, double cx, double cy, double fx, double fy, int rot)
    {
        // Array layout: type, label (the type when there is none), centre, footprint, rotation,
        // block, state, solids, then model id and two scales.
        j.Open('[');
        j.Str(f.Type).Str(f.Label ?? f.Type);
        j.Num(cx).Num(cy).Num(fx).Num(fy).Num(rot);
        j.Str(f.Block ?? "").Str(f.State ?? "");
        j.Open('[');
        var solids = PlanSym.Solids(f, cx, cy, rot);
        if (solids != null) foreach (var s in solids)
        {
            // Each solid is z0, z1, colour and its rings, with ring coordinates rounded to whole
            // units.
            j.Open('[').Num(s.Z0).Num(s.Z1).Str(s.Color ?? "").Open('[');
            foreach (var ring in s.Rings)
            {
                j.Open('[');
                foreach (double v in ring) j.Num(System.Math.Round(v));
                j.Close(']');
            }
            j.Close(']').Close(']');
        }
        j.Close(']');
        var pick = PlanSym.Pick(f);
        // Each scale is the furniture size over the model size to four places, so W 1800 over a
        // model W of 1600 gives 1.125.
        if (pick != null) j.Str(pick.ModelId).Num(System.Math.Round(f.W / pick.W, 4)).Num(System.Math.Round(f.D / pick.D, 4));
        else j.Str("").Num(1).Num(1);
        j.Close(']');
    }

    private static void RoofJson(J j, PgFree e, PgPlan p)
    {
        PgOpt? o = e.O;
        // Without options the roof kind is 0 and gable is false.
        j.Key("roofKind").Num(o?.Roof ?? 0);
        j.Key("roofGable").Bool(o != null && o.RoofGable);
        j.Key("roof");
        RoofList(j, e, p, o?.Roof ?? 0, o != null && o.RoofGable);
        // Các phương án mái khác: khóa "kind-gable" (kind 1..3, gable 0/1; kind 3 chỉ gable 0).
        j.Key("roofAlt").Open('{');
        // This writes five alternative lists, keyed 1-0, 1-1, 2-0, 2-1 and 3-0; each one repeats
        // the drawn ELEM ROOF roofs, because RoofList always emits them first.
        for (int rk = 1; rk <= 3; rk++)
            for (int g = 0; g <= (rk < 3 ? 1 : 0); g++)
            {
                j.Key($"{rk}-{g}");
                RoofList(j, e, p, rk, g == 1);
            }
        j.Close('}');
    }

    /// <summary>Danh sách mái của 1 hạng: mái bản vẽ ELEM ROOF trước, rồi mái tự sinh trên tầng mái
    /// nếu tầng đó chưa có mái bản vẽ.</summary>
    private static void RoofList(J j, PgFree e, PgPlan p, int kind, bool gable)
    {
        PgOpt? o = e.O;
        j.Open('[');
        var elemMask = new HashSet<int>();
        // First pass: every floor that has ROOF elements gets its drawn roofs written, and a floor
        // joins elemMask once at least one of its roofs produced faces.
        if (o != null) for (int li = 0; li < e.Floors.Count && li < p.Floors.Count; li++)
        {
            if (e.Floors[li].Elems == null || !e.Floors[li].Elems!.Any(q => q.Kind == "ROOF")) continue;
            ElemOut eo = ElemGeo.Build(e, li, p.Floors[li]);
            double zw = PlanGen.FreeFloorZ(e, li);
            foreach (var er in eo.Roofs)
            {
                // Start from the kind's defaults and then override them: kind 3 never gables, the
                // wall height is the floor z plus the element z, pitch is used only when positive,
                // and overhang only when non-negative.
                var ri = RoofIn.Default(er.Kind);
                ri.Wall = er.Poly.Select(q => new RP(q[0], q[1])).ToList();
                ri.Gable = er.Gable && er.Kind != 3;
                ri.ZWall = zw + er.Z;
                // Kind 4 takes its fall direction from the element, and NoWalls is set when it is
                // not gabled.
                if (er.Kind == 4) { ri.ShedFall = new RP(er.FallX, er.FallY); ri.NoWalls = !er.Gable; }
                if (er.Pitch > 0) ri.Pitch = er.Pitch;
                if (er.Over >= 0) ri.Over = er.Over;
                if (RoofEntry(j, o, ri, er.Kind, li)) elemMask.Add(li);
            }
        }
        // The generated roof needs kind > 0; with kind 0 only drawn roofs are listed.
        if (o != null && kind > 0 && p.Floors.Count > 0)
        {
            int ri2 = PlanGen.RoofFloor(e, p);
            // Nothing is generated when there is no roof floor or that floor already has a drawn
            // roof; the array is closed before returning to keep the brackets balanced.
            if (ri2 < 0 || elemMask.Contains(ri2)) { j.Close(']'); return; }
            PgFloor fl = p.Floors[ri2];
            // The generated roof starts at the top of the roof floor: its z plus its height.
            double zw = PlanGen.FreeFloorZ(e, ri2) + fl.Height;
            // Non-air cells as rectangles, plus the ROOF element rectangles, are merged by
            // Footprint into rings, and each ring becomes its own roof entry.
            var rcells = fl.Cells.Where(c => !c.Air)
                .Select(c => new[] { c.X0, c.Y0, c.X1, c.Y1 }).ToList();
            rcells.AddRange(ElemGeo.RoofRects(e, ri2)); // sân mái (ELEM ROOF) mở rộng trần
            foreach (var ring in RoofGeo.Footprint(rcells, 600.0))
            {
                var ri = RoofIn.Default(kind);
                ri.Wall = ring;
                ri.Gable = gable && kind != 3;
                ri.ZWall = zw;
                // When House is 1, the roof gets a BayFront direction of (0, -1).
                if (o.House == 1) ri.BayFront = new RP(0, -1);
                if (o.RoofPitch > 0) ri.Pitch = o.RoofPitch;
                if (o.RoofOver >= 0) ri.Over = o.RoofOver;
                // li -1 means no "li" key is written; the result is not needed because generated
                // roofs do not mask anything.
                RoofEntry(j, o, ri, kind, -1);
            }
        }
        j.Close(']');
    }

    /// <summary>1 mái: các mặt mái và vách hồi với z tuyệt đối; false khi không sinh được mặt nào.
    /// li ≥ 0 → mái bản vẽ ELEM ROOF của tầng li; li < 0 → mái tự sinh.</summary>
    private static bool RoofEntry(J j, PgOpt o, RoofIn ri, int kind, int li)
    {
        RoofOut ro = RoofGeo.Build(ri);
        // A roof with no faces writes nothing and returns false, so its floor stays out of
        // elemMask.
        if (ro.Faces.Count == 0) return false;
        j.Open('{');
        j.Key("kind").Num(kind);
        j.Key("name").Str(RoofGeo.KindName(kind));
        j.Key("st").Num(o.RoofStruct);
        // The thickness is 60 when RoofStruct is 1 and 120 otherwise.
        j.Key("t").Num(o.RoofStruct == 1 ? 60 : 120);
        if (li >= 0) j.Key("li").Num(li);
        j.Key("zw").Num(System.Math.Round(ro.ZWall, 1));
        j.Key("ze").Num(System.Math.Round(ro.ZEave, 1));
        j.Key("zt").Num(System.Math.Round(ro.ZTop, 1));
        j.Key("faces").Open('[');
        foreach (RoofFace f in ro.Faces)
            foreach (List<RP> part in f.Parts)
            {
                // Parts with fewer than 3 points or an absolute area under 100 are skipped; each
                // vertex is written as x, y and its z on the face plane.
                if (part.Count < 3 || System.Math.Abs(RoofGeo.Area(part)) < 100) continue;
                j.Open('[');
                foreach (RP v in part)
                    j.Num(System.Math.Round(v.X, 1)).Num(System.Math.Round(v.Y, 1)).Num(System.Math.Round(f.Pl.Z(v), 1));
                j.Close(']');
            }
        j.Close(']');
        j.Key("gables").Open('[');
        double zs = RoofGeo.Area(ro.Wall) >= 0 ? 1 : -1; // pháp tuyến hướng ra ngoài bất kể CW/CCW
        foreach (RoofWall wl in ro.Gables)
        {
            if (wl.Pts.Count < 3) continue;
            RP g = (wl.B - wl.A).Unit;
            // This is the edge direction turned 90 degrees and flipped by zs: an edge running
            // along +X with zs = 1 gives n = (0, 1), and with zs = -1 it gives (0, -1).
            var n = new RP(-g.Y * zs, g.X * zs);
            j.Open('{');
            j.Key("n").Open('[').Num(System.Math.Round(n.X, 4)).Num(System.Math.Round(n.Y, 4)).Close(']');
            j.Key("p").Open('[');
            foreach (var v in wl.Pts) j.Num(System.Math.Round(v[0], 1)).Num(System.Math.Round(v[1], 1)).Num(System.Math.Round(v[2], 1));
            j.Close(']');
            j.Close('}');
        }
        j.Close(']');
        j.Close('}');
        return true;
    }

    /// <summary>Mảnh tường sau khi cắt lỗ cửa: [x0,y0,x1,y1,z0,z1,ngoài,thấp].</summary>
    private static List<double[]> WallPieces(PgFloor fl)
    {
        var res = new List<double[]>();
        foreach (PgWall w in fl.Walls)
        {
            // This works along the wall's own axis: a0..a1 is the span along it and mid is its
            // centre line across it; low walls are 1100 tall.
            bool ax = w.AlongX;
            double a0 = ax ? w.X0 : w.Y0, a1 = ax ? w.X1 : w.Y1;
            double mid = ax ? (w.Y0 + w.Y1) / 2 : (w.X0 + w.X1) / 2;
            double tall = w.Low ? 1100 : fl.Height;
            // An opening belongs to this wall when it is on the same axis and its cross coordinate
            // is within T/2 + 30 of the centre line (T 200 gives a 130 band). Its span is clipped
            // to the wall, overlaps of 10 or less are dropped, and the rest are sorted by start.
            var os = fl.Opens.Where(q => q.AlongX == ax && System.Math.Abs((ax ? q.Y : q.X) - mid) <= w.T / 2 + 30)
                .Select(q => new
                {
                    q,
                    s0 = System.Math.Max(a0, (ax ? q.X : q.Y) - q.Width / 2),
                    s1 = System.Math.Min(a1, (ax ? q.X : q.Y) + q.Width / 2)
                })
                .Where(t => t.s1 - t.s0 > 10).OrderBy(t => t.s0).ToList();
            void put(double s0, double s1, double z0, double z1)
            {
                // Pieces under 1 in length or height are dropped, which also removes the empty or
                // reversed spans left by openings that touch or overlap.
                if (s1 - s0 < 1 || z1 - z0 < 1) return;
                // Along X the span maps to X and the wall keeps Y0/Y1; otherwise the span maps to
                // Y and the wall keeps X0/X1.
                res.Add(ax ? new[] { s0, w.Y0, s1, w.Y1, z0, z1, w.Ext ? 1.0 : 0, w.Low ? 1.0 : 0 }
                           : new[] { w.X0, s0, w.X1, s1, z0, z1, w.Ext ? 1.0 : 0, w.Low ? 1.0 : 0 });
            }
            // Cap = các đoạn [từ, đến, z trần] hạ đỉnh tường trong khoảng đó.
            void piece(double s0, double s1, double z0, double z1)
            {
                // Caps that overlap the span are walked in order; for each one the full-height
                // part before it is emitted, then the part under it lowered to the cap z. For
                // example, span 0..3000, a cap of [1000, 2000, 2400] and height 3000 give 0..1000
                // full, 1000..2000 up to 2400, and 2000..3000 full.
                if (w.Cap == null) { put(s0, s1, z0, z1); return; }
                double t = s0;
                foreach (double[] c in w.Cap.Where(c => c[1] > s0 && c[0] < s1).OrderBy(c => c[0]))
                {
                    double cA = System.Math.Max(s0, c[0]), cB = System.Math.Min(s1, c[1]);
                    put(t, cA, z0, z1);
                    put(cA, cB, z0, System.Math.Min(z1, c[2]));
                    t = System.Math.Max(t, cB);
                }
                put(t, s1, z0, z1);
            }
            // For each opening, emit the wall before it, the part below the sill and the part
            // above the head. For example, wall 0..4000 of height 3000 with a window at 2000,
            // width 1000, sill 900 and height 1200 gives 0..1500 full, 1500..2500 from 0 to 900
            // and from 2100 to 3000, and 2500..4000 full.
            double prev = a0;
            foreach (var t in os)
            {
                piece(prev, t.s0, 0, tall);
                double os0 = System.Math.Max(prev, t.s0);
                // A negative sill counts as 0; when the head reaches the wall top, the upper piece
                // is dropped by put.
                double sill = System.Math.Max(0, t.q.Sill);
                double head = sill + t.q.Height;
                piece(os0, t.s1, 0, System.Math.Min(tall, sill));
                piece(os0, t.s1, System.Math.Max(0, head), tall);
                // Taking the max keeps prev from moving back when openings overlap.
                prev = System.Math.Max(prev, t.s1);
            }
            piece(prev, a1, 0, tall);
        }
        return res;
    }

    /// <summary>1 khối cầu thang: bậc (đa giác ngoài + vòng trong) và tường thang theo toạ độ tầng.
    /// Tầng cuối (không có tầng trên) chỉ xuất khung mặt bằng, không bậc/tường.</summary>
    private static void StairJson(J j, PgBox b, PgOpt o, double h, PgStair? ps, bool up)
    {
        // The last floor gets empty treads and walls and only the plan frame.
        if (!up)
        {
            j.Open('{'); j.Key("kind").Num(b.SKind);
            j.Key("treads").Open('[').Close(']');
            j.Key("walls").Open('[').Close(']');
            StairPlan(j, ps);
            j.Close('}');
            return;
        }
        // The placement gives the stair output, the function that maps stair-local points to floor
        // coordinates, and the parameters.
        PgStairPlace place = PlanGen.FreeStairPlace(b, o, h, 0);
        StairOut so = place.Out;
        System.Func<double, double, double[]> to = place.W;
        // Checked is given a fresh list whose messages are not read.
        StairP p = place.P.Checked(new List<string>());
        // The riser count is made odd: N 18 becomes 19, so H 3300 gives hr 3300 / 19, written as
        // 173.7.
        int nT = p.N % 2 == 0 ? p.N + 1 : p.N;
        double hr = p.H / nT;
        var treads = StairGen.Treads(place.P);
        j.Open('{');
        j.Key("kind").Num(b.SKind);
        j.Key("n").Num(nT);
        j.Key("hr").Num(System.Math.Round(hr, 1));
        j.Key("w").Num(b.SW);
        j.Key("treads").Open('[');
        // Each tread is index, type, outer ring and inner ring (empty when there is none), all
        // mapped to floor coordinates; polygons with fewer than 3 points are skipped.
        foreach (StairTread tr in treads)
        {
            List<double[]>? pts = tr.Poly;
            if (pts == null || pts.Count < 3) continue;
            j.Open('[');
            j.Num(tr.Idx).Num(tr.Type).Open('[');
            foreach (var t in pts) { double[] ww = to(t[0], t[1]); j.Num(System.Math.Round(ww[0], 1)).Num(System.Math.Round(ww[1], 1)); }
            j.Close(']');
            j.Open('[');
            if (tr.Inner != null) foreach (var t in tr.Inner) { var ww = to(t[0], t[1]); j.Num(System.Math.Round(ww[0], 1)).Num(System.Math.Round(ww[1], 1)); }
            j.Close(']');
            j.Close(']');
        }
        j.Close(']');
        j.Key("walls").Open('[');
        // Only closed 'P' entries on the WALL layer with at least 3 points become stair walls.
        foreach (E e in so.Es.Where(x => x.Ly == "WALL" && x.T == 'P' && x.Cl && x.Pts != null && x.Pts.Count >= 3))
        {
            j.Open('[');
            foreach (var t in e.Pts) { double[] w = to(t[0], t[1]); j.Num(System.Math.Round(w[0], 1)).Num(System.Math.Round(w[1], 1)); }
            j.Close(']');
        }
        j.Close(']');
        StairPlan(j, ps);
        j.Close('}');
    }

    /// <summary>Khung và các đường mặt bằng của thang (PgStair); không có → không xuất.</summary>
    private static void StairPlan(J j, PgStair? ps)
    {
        // Without a plan stair, the object has no "box" or "lines" keys.
        if (ps == null) return;
        j.Key("box").Open('[').Num(System.Math.Round(ps.X0, 1)).Num(System.Math.Round(ps.Y0, 1))
            .Num(System.Math.Round(ps.X1, 1)).Num(System.Math.Round(ps.Y1, 1)).Close(']');
        j.Key("lines").Open('[');
        if (ps.Lines != null) foreach (double[] l in ps.Lines)
        {
            j.Open('[');
            foreach (double v in l) j.Num(System.Math.Round(v, 1));
            j.Close(']');
        }
        j.Close(']');
    }

    /// <summary>Khung kết cấu: cao độ, cột, dầm, sàn, móng, cọc; stale = khung đã cũ so với bản vẽ.
    /// Không có phần tử nào → không xuất.</summary>
    private static void StructJson(J j, PgFree e)
    {
        MbStruct? s = e.Doc?.Struct;
        // Levels or pile settings alone do not produce a "struct" key; at least one column, beam,
        // slab or footing is needed.
        if (s == null || (s.Columns.Count == 0 && s.Beams.Count == 0 && s.Slabs.Count == 0 && s.Footings.Count == 0)) return;
        j.Key("struct").Open('{');
        j.Key("rev").Num(s.Rev);
        // Doc is not null here because s was read from it.
        j.Key("stale").Bool(e.Doc!.StructStale);
        j.Key("source").Str(s.Source ?? "");
        j.Key("levels").Open('[');
        foreach (MbsLevel lv in s.Levels) { j.Open('['); j.Str(lv.Code ?? "").Str(lv.Name ?? "").Num(lv.Z); j.Close(']'); }
        j.Close(']');
        j.Key("columns").Open('[');
        foreach (MbsColumn c in s.Columns)
        { j.Open('['); j.Str(c.Id ?? "").Num(c.X).Num(c.Y).Num(c.Z0).Num(c.Z1).Num(c.B).Num(c.H).Num(c.Angle).Str(c.Code ?? ""); j.Close(']'); }
        j.Close(']');
        j.Key("beams").Open('[');
        foreach (MbsBeam b in s.Beams)
        { if (b.From == null || b.To == null || b.From.Length < 2 || b.To.Length < 2) continue;
          j.Open('['); j.Str(b.Id ?? "").Num(b.From[0]).Num(b.From[1]).Num(b.To[0]).Num(b.To[1]).Num(b.Z).Num(b.B).Num(b.H).Str(b.Code ?? ""); j.Close(']'); }
        j.Close(']');
        j.Key("slabs").Open('[');
        foreach (MbsSlab t in s.Slabs)
        { if (t.Poly == null || t.Poly.Count < 3) continue;
          j.Open('['); j.Str(t.Id ?? "").Num(t.Z).Num(t.T).Str(t.Code ?? "").Open('[');
          foreach (double[] pt in t.Poly) { if (pt == null || pt.Length < 2) continue; j.Open('[').Num(pt[0]).Num(pt[1]); j.Close(']'); }
          j.Close(']').Close(']'); }
        j.Close(']');
        j.Key("footings").Open('[');
        foreach (MbsFooting f in s.Footings)
        { j.Open('[').Str(f.Id ?? "").Str(f.Kind ?? "").Num(f.X).Num(f.Y).Num(f.Bottom).Num(f.L).Num(f.B).Num(f.H).Num(f.Angle).Str(f.Code ?? "").Open('[');
          if (f.Centre != null && f.Centre.Length >= 2) j.Num(f.Centre[0]).Num(f.Centre[1]);
          j.Close(']').Open('[');
          if (f.Piles != null) foreach (double[] p in f.Piles)
          { if (p == null || p.Length < 2) continue; j.Open('[').Num(p[0]).Num(p[1]); j.Close(']'); }
          j.Close(']').Close(']'); }
        j.Close(']');
        // The pile settings are written as the three values D, L and Segments.
        if (s.Piles != null) { j.Key("piles").Open('[').Num(s.Piles.D).Num(s.Piles.L).Num(s.Piles.Segments); j.Close(']'); }
        j.Close('}');
    }

    /// <summary>Phần tử ELEM của tầng: khối đặc (có lỗ), cửa, lan can, cấu kiện; gom id vật liệu và cấu kiện cho LibJson.</summary>
    private static void ElemJson(J j, PgFree e, int li, PgFloor fl, HashSet<string> mats, HashSet<string> comps)
    {
        // A floor without elements gets no "elems" key.
        if (e == null || li >= e.Floors.Count || e.Floors[li].Elems == null || e.Floors[li].Elems!.Count == 0) return;
        ElemOut eo = ElemGeo.Build(e, li, fl);
        void ring(List<double[]> r)
        {
            j.Open('[');
            foreach (double[] t in r) j.Num(System.Math.Round(t[0], 1)).Num(System.Math.Round(t[1], 1));
            j.Close(']');
        }
        j.Key("elems").Open('{');
        j.Key("solids").Open('[');
        foreach (ElemSolid s in eo.Solids)
        {
            // Solids with fewer than 3 ring points are skipped before their material id is
            // recorded; a null material is recorded as "".
            if (s.Ring.Count < 3) continue;
            mats.Add(s.Mat ?? "");
            j.Open('[').Num(s.Id).Str(s.Kind).Str(s.Mat ?? "").Num(System.Math.Round(s.Z0, 1)).Num(System.Math.Round(s.Z1, 1));
            ring(s.Ring);
            j.Open('[');
            foreach (List<double[]> hole in s.Holes) ring(hole);
            j.Close(']');
            j.Close(']');
        }
        j.Close(']');
        j.Key("opens").Open('[');
        // Same layout as floor openings, but the axis flag is always false, the angle fills the
        // null slot, and the element id is added at the end.
        foreach (ElemOpenOut eq in eo.Opens)
        {
            PgOpen q = eq.Q;
            j.Open('[');
            j.Str(q.Kind).Num(System.Math.Round(q.X, 1)).Num(System.Math.Round(q.Y, 1)).Bool(false);
            j.Num(q.Width).Num(q.Sill).Num(q.Height).Num(q.WallT).Num(q.Into).Num(q.Hinge).Num(System.Math.Round(eq.Ang, 6));
            j.Open('[');
            foreach (double[] sg in PlanGen.OpenLeafSegs(q))
            {
                j.Open('[');
                j.Num(sg[0]).Num(sg[1]).Num(sg[2]);
                j.Close(']');
            }
            j.Close(']');
            j.Str(PlanGen.OpenStyle(q)).Str(q.Model ?? "").Num(PlanGen.OpenLeaves(q)).Num(eq.Id);
            j.Close(']');
        }
        j.Close(']');
        j.Key("rails").Open('[');
        foreach (ElemRailOut rl in eo.Rails)
        {
            // Rail materials are recorded so that LibJson can include them.
            mats.Add(rl.Mat ?? "");
            j.Open('[').Num(rl.Id).Str(rl.Style ?? "").Str(rl.Mat ?? "").Num(rl.Z0).Num(rl.Z1).Num(rl.T);
            ring(rl.Pts);
            j.Close(']');
        }
        j.Close(']');
        j.Key("comps").Open('[');
        foreach (ElemCompOut cp in eo.Comps)
        {
            // The component's library id is recorded, and the placed element id is written first.
            comps.Add(cp.C.Id);
            j.Open('[').Num(cp.Id).Str(cp.C.Id).Num(System.Math.Round(cp.X, 1)).Num(System.Math.Round(cp.Y, 1)).Num(cp.Z).Num(cp.Ang).Num(cp.SX).Num(cp.SY).Num(cp.SZ);
            j.Close(']');
        }
        j.Close(']');
        j.Close('}');
    }

    /// <summary>Thư viện vật liệu và cấu kiện được ElemJson dùng; không dùng gì → không xuất.</summary>
    private static void LibJson(J j, PgFree e, HashSet<string> mats, HashSet<string> comps)
    {
        // With no used ids, no "lib" key is written.
        if (mats.Count == 0 && comps.Count == 0) return;
        j.Key("lib").Open('{');
        j.Key("mats").Open('{');
        foreach (string id in mats)
        {
            // Ids that ElemLib cannot resolve, including the empty material id, are skipped, so
            // "mats" may lack ids used by solids and rails.
            PgMat? m = ElemLib.Mat(e, id);
            if (m == null) continue;
            j.Key(id).Open('[').Str(m.Color ?? "#cccccc").Num(m.Alpha).Num(m.Shine).Str(m.Name ?? "").Str(m.Tex ?? "").Num(m.TexW).Num(m.TexH);
            j.Close(']');
        }
        j.Close('}');
        j.Key("comps").Open('{');
        foreach (string id in comps)
        {
            // Components are written as name, W, D, H, GlbScale and the Glb value.
            PgComp? c = ElemLib.Comp(e, id);
            if (c == null) continue;
            j.Key(id).Open('[').Str(c.Name ?? "").Num(c.W).Num(c.D).Num(c.H).Num(c.GlbScale).Str(c.Glb ?? "");
            j.Close(']');
        }
        j.Close('}');
        j.Close('}');
    }

    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>Bộ ghi JSON gọn: tự chèn dấu phẩy giữa các phần tử; Bool ghi 1/0.</summary>
    private class J
    {
        private readonly StringBuilder sb = new StringBuilder();
        /// <summary>
        /// There is one flag for each open container; it is true until that container's first item
        /// is written.
        /// </summary>
        private readonly Stack<bool> first = new Stack<bool>();
        /// <summary>
        /// This is set by Key so that the next value, which follows the colon, gets no comma.
        /// </summary>
        private bool afterKey;

        private void Sep()
        {
            // A value after a key skips the comma and leaves the flag alone, because Key already
            // counted the pair as an item.
            if (afterKey) { afterKey = false; return; }
            // At top level the stack is empty, so no comma is ever written there.
            if (first.Count > 0)
            {
                if (!first.Peek()) sb.Append(',');
                first.Pop();
                first.Push(false);
            }
        }

        public J Open(char c)
        {
            // An opening bracket counts as one item of its parent before it pushes its own flag.
            Sep();
            sb.Append(c);
            first.Push(true);
            return this;
        }

        public J Close(char c)
        {
            sb.Append(c);
            // Close pops the current flag without writing a comma and does not check that the
            // character matches the opener.
            first.Pop();
            return this;
        }

        public J Key(string k)
        {
            Sep();
            // The key counts as the container's item; its value then skips Sep because afterKey is
            // set.
            sb.Append('"').Append(k).Append("\":");
            afterKey = true;
            return this;
        }

        public J Num(double v)
        {
            Sep();
            // Values within 1e-6 of a whole number are written as integers, and others with up to
            // three decimals: 1200.0000001 gives "1200" and 2.5 gives "2.5".
            sb.Append(System.Math.Abs(v - System.Math.Round(v)) < 1e-6
                ? System.Math.Round(v).ToString("0", CI)
                : v.ToString("0.###", CI));
            return this;
        }

        public J Bool(bool v)
        {
            Sep();
            // Booleans are written as 1 and 0, not true and false.
            sb.Append(v ? "1" : "0");
            return this;
        }

        public J Null()
        {
            Sep();
            sb.Append("null");
            return this;
        }

        public J Str(string? s)
        {
            Sep();
            sb.Append('"');
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
            return this;
        }

        public override string ToString() => sb.ToString();
    }
}
