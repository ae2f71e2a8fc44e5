/*
 * Computes the geometry of a dynamic block for a given set of parameter values. Evaluate clones
 * every definition entity and keeps a map from each original to its clone. It then walks the
 * parameters in definition order, turning each value into a change from its default (offset,
 * length ratio, turn) and recording grip points in Result.Pts. Act applies the actions bound to
 * that parameter to the clones, which are edited in place, so later parameters see earlier edits.
 * Vertex edits go through Stretch and MovePts, and whole-entity transforms through Affine or
 * Mirror, all ending in Map; arrays append extra copies to Result.Ents.
 */
using ACadSharp.Entities;
using ACadSharp.Objects.Evaluations;
using CSMath;

namespace Dalmerix.Studio;

public static partial class DynBlock
{
    /// <summary>
    /// Tính hình block động theo giá trị <paramref name="v"/>: chép các entity của định nghĩa rồi
    /// áp hành động của từng tham số (kéo giãn, dời, tỉ lệ, xoay, lật, mảng, kéo giãn cực) theo
    /// độ lệch giữa giá trị và giá trị mặc định; tham số hiển thị chọn entity hiện.
    /// <paramref name="cur"/> là giá trị đang có của insert (xem trước khi kéo grip).
    /// </summary>
    public static Result Evaluate(DynDef def, DynValues v, DynValues? cur = null)
    {
        var r = new Result();
        // Keyed by reference identity, so each original entity listed in an action finds its own
        // clone even if Entity overrides equality.
        var map = new Dictionary<Entity, Entity>(ReferenceEqualityComparer.Instance);
        // Clones enter r.Ents in definition order; every later step edits these clones and never
        // the definition entities.
        foreach (var e in def.Ents) { var c = (Entity)e.Clone(); map[e] = c; r.Ents.Add(c); }
        // Defaults supply the reference value for XY and rotation parameters, whose change is
        // measured against them.
        var d0 = def.Defaults();
        var moved = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        // Order matters: a clone moved by an earlier parameter is moved again from its new
        // position by a later one.
        foreach (var x in def.Node.Values)
        {
            switch (x)
            {
                case BlockLinearParameter p:
                {
                    // a is the definition length; a missing value falls back to a, which gives
                    // zero change.
                    double a = DynDef.Dist(p.FirstPoint, p.SecondPoint), d = v.Lin.GetValueOrDefault(p.Id, a);
                    var u = Unit(p.FirstPoint, p.SecondPoint);
                    // A middle base keeps the midpoint: each end moves by half the change.
                    double k = p.BaseLocation == LinearParameterBaseLocation.Middle ? (d - a) / 2 : d - a;
                    // With a middle base the first point slides back by k. For example, a=10 and
                    // d=14 give k=2, so the first grip moves 2 back and the second moves 2
                    // forward; an end base gives k=4 and only the second grip moves.
                    var p0 = p.BaseLocation == LinearParameterBaseLocation.Middle ? new XYZ(p.FirstPoint.X - u.X * k, p.FirstPoint.Y - u.Y * k, 0) : p.FirstPoint;
                    r.Pts[p.Id] = [p0, new XYZ(p0.X + u.X * d, p0.Y + u.Y * d, 0)];
                    // Delta is the shift of the moving end, the scale is the length ratio (1 when
                    // the default length is zero) and the base point is always FirstPoint.
                    Act(def, p.Id, map, new XY(u.X * k, u.Y * k), a > 1e-12 ? d / a : 1, 0, p.FirstPoint, u, d, r);
                    break;
                }
                case BlockPolarParameter p:
                {
                    double a = DynDef.Dist(p.FirstPoint, p.SecondPoint), d = v.Lin.GetValueOrDefault(p.Id, a);
                    double t0 = DynDef.PolarAngle(p.FirstPoint, p.SecondPoint), t = v.Rot.GetValueOrDefault(p.Id, t0);
                    // New end point at distance d and angle t from the fixed first point.
                    var e = new XYZ(p.FirstPoint.X + d * Math.Cos(t), p.FirstPoint.Y + d * Math.Sin(t), 0);
                    r.Pts[p.Id] = [p.FirstPoint, e];
                    // The delta from the default second point to the new end mixes the length and
                    // angle change; axis points toward the new end for arrays.
                    Act(def, p.Id, map, new XY(e.X - p.SecondPoint.X, e.Y - p.SecondPoint.Y), 1, t - t0, p.FirstPoint, Unit(p.FirstPoint, e), d, r);
                    break;
                }
                case BlockXYParameter p:
                {
                    var dd = d0.XYd[p.Id]; var nd = v.XYd.GetValueOrDefault(p.Id, dd);
                    r.Pts[p.Id] = [p.FirstPoint, new XYZ(p.FirstPoint.X + nd.X, p.FirstPoint.Y + nd.Y, 0)];
                    // The axis holds only the signs of the offset, so array copies go toward the
                    // grip's quadrant; passing nd tells Act to lay arrays out in rows and columns.
                    Act(def, p.Id, map, new XY(nd.X - dd.X, nd.Y - dd.Y), 1, 0, p.FirstPoint, new XY(Math.Sign(nd.X), Math.Sign(nd.Y)), 0, r, nd);
                    break;
                }
                case BlockPointParameter p:
                {
                    // A missing point value defaults to the location, which gives a zero delta.
                    var np = v.Pt.GetValueOrDefault(p.Id, new XY(p.Location.X, p.Location.Y));
                    r.Pts[p.Id] = [new XYZ(np.X, np.Y, 0)];
                    Act(def, p.Id, map, new XY(np.X - p.Location.X, np.Y - p.Location.Y), 1, 0, p.Location, new XY(1, 0), 0, r);
                    break;
                }
                case BlockRotationParameter p:
                {
                    // t is the angle change from the default, not the absolute angle; the grip is
                    // the second point turned by t.
                    double t = v.Rot.GetValueOrDefault(p.Id, d0.Rot[p.Id]) - d0.Rot[p.Id];
                    r.Pts[p.Id] = [p.FirstPoint, Rot(p.SecondPoint, p.FirstPoint, t)];
                    Act(def, p.Id, map, new XY(0, 0), 1, t, p.FirstPoint, new XY(1, 0), 0, r);
                    break;
                }
                case BlockFlipParameter p:
                    r.Pts[p.Id] = [p.FirstPoint, p.SecondPoint];
                    // Flip actions are matched through their FlipConnection rather than ByParam,
                    // and each bound clone is mirrored across the first–second line.
                    if (v.Flip.GetValueOrDefault(p.Id))
                        foreach (var fa in def.FlipActs.Where(f => f.FlipConnection?.Id == p.Id))
                            foreach (var e in fa.Entities)
                                if (e != null && map.TryGetValue(e, out var c)) Mirror(c, p.FirstPoint, p.SecondPoint);
                    break;
                case BlockVisibilityParameter p:
                {
                    r.Pts[p.Id] = [p.Location];
                    var s = v.Vis.GetValueOrDefault(p.Id);
                    // A null or unknown state leaves every clone's visibility as cloned.
                    if (s == null || !p.States.TryGetValue(s, out var st)) break;
                    var on = new HashSet<Entity>(st.Entities, ReferenceEqualityComparer.Instance);
                    // Only entities the parameter manages are changed: those outside the chosen
                    // state become invisible, and entities it does not list keep their flag.
                    foreach (var e in p.Entities)
                        if (e != null && map.TryGetValue(e, out var c)) c.IsInvisible = !on.Contains(e);
                    break;
                }
                // Lookup parameters only report a grip; their values change no geometry here.
                case BlockLookupParameter p: r.Pts[p.Id] = [p.Location]; break;
            }
        }
        // Array copies follow the clones in Ents, in the order the actions ran.
        return r;
    }

    static XY Unit(XYZ a, XYZ b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, d = Math.Sqrt(dx * dx + dy * dy);
        // Coincident points give (1,0), so degenerate parameters never divide by zero; Z is
        // ignored.
        return d < 1e-12 ? new XY(1, 0) : new XY(dx / d, dy / d);
    }
    static XYZ Rot(XYZ p, XYZ c, double t)
    {
        // Counterclockwise rotation about c in XY that keeps Z; for example, p=(1,0), c=origin and
        // t=π/2 give (0,1).
        double cs = Math.Cos(t), sn = Math.Sin(t), x = p.X - c.X, y = p.Y - c.Y;
        return new XYZ(c.X + x * cs - y * sn, c.Y + x * sn + y * cs, p.Z);
    }
    /// <summary>Độ lệch theo hai kết nối X / Y của hành động: trục không nối (Id 0) không đổi.</summary>
    static XY Wired(EvalConnection? cx, EvalConnection? cy, XY d, double mult, double ang)
    {
        // An axis counts only when its connection exists with a nonzero Id. The kept components
        // are rotated by ang, then scaled; d=(3,4) with only X wired, ang=0 and mult=2 gives
        // (6,0).
        double x = cx is { Id: not 0 } ? d.X : 0, y = cy is { Id: not 0 } ? d.Y : 0;
        double cs = Math.Cos(ang), sn = Math.Sin(ang);
        return new XY((x * cs - y * sn) * mult, (x * sn + y * cs) * mult);
    }

    /// <summary>Áp các hành động gắn với tham số <paramref name="id"/>.</summary>
    static void Act(DynDef def, int id, Dictionary<Entity, Entity> map, XY delta, double scale, double turn,
                    XYZ basePt, XY axis, double dist, Result r, XY? xy = null)
    {
        // Arrays are found by the parameter at their end connection, or the base connection when
        // there is no end.
        var acts = def.ByParam.GetValueOrDefault(id, []).Concat(def.Arrays.Where(ar => (ar.EndConnection ?? ar.BaseConnection)?.Id == id));
        // Maps action entities to their clones, dropping nulls and entities that are not in the
        // definition.
        IEnumerable<Entity> Sel(BlockAction a) => a.Entities.Where(e => e != null && map.ContainsKey(e)).Select(e => map[e]);
        foreach (var a in acts)
            switch (a)
            {
                case BlockStretchAction s:
                {
                    var dv = Wired(s.EndXDeltaConnection, s.EndYDeltaConnection, delta, s.DistanceMultiplier, s.AngleOffset);
                    // Original entities are passed so Stretch can read their bindings and
                    // definition points before editing the clone.
                    Stretch(s.Entities, s.StretchBindings, s.Boundary, map, dv);
                    break;
                }
                case BlockPolarStretchAction s:
                {
                    // Entities under RotateBindings are left out of the stretch, and the full
                    // delta times the multiplier is used, with no axis filtering.
                    Stretch(s.Entities.Where(e => !s.RotateBindings.Contains(e)), s.StretchBindings, s.Boundary, map, new XY(delta.X * s.DistanceMultiplier, delta.Y * s.DistanceMultiplier));
                    // Rotation-bound entities turn about the parameter's first point by the angle
                    // change.
                    foreach (var e in s.RotateBindings) if (e != null && map.TryGetValue(e, out var c)) Affine(c, basePt, turn, 1, 0, 0);
                    break;
                }
                case BlockMoveAction m:
                {
                    var dv = Wired(m.XDeltaConnection, m.YDeltaConnection, delta, m.DistanceMultiplier, m.AngleOffset);
                    // A move is a plain translation by the wired delta.
                    foreach (var c in Sel(m)) Affine(c, basePt, 0, 1, dv.X, dv.Y);
                    break;
                }
                case BlockScaleAction s:
                {
                    // Value280 picks the parameter's base point; otherwise the action's own base
                    // point is used.
                    var c0 = s.Value280 ? basePt : s.BasePoint;
                    foreach (var c in Sel(s)) Affine(c, c0, 0, scale, 0, 0);
                    break;
                }
                case BlockRotationAction ra:
                {
                    var c0 = ra.Value280 ? basePt : ra.BasePoint;
                    foreach (var c in Sel(ra)) Affine(c, c0, turn, 1, 0, 0);
                    break;
                }
                case BlockArrayAction ar:
                {
                    // Linear/polar: columns along the parameter axis; XY: columns along X and rows along Y.
                    double co = Math.Abs(ar.ColumnOffset), ro = Math.Abs(ar.RowOffset);
                    // Columns are floor(length/offset), at least 1; the 1e-9 nudge keeps exact
                    // multiples from dropping a column. For example, length 10 and offset 2.5 give
                    // 4 columns, and a zero offset gives 1.
                    int nc = co > 1e-12 ? Math.Max(1, (int)Math.Floor((xy?.X is double xv ? Math.Abs(xv) : dist) / co + 1e-9)) : 1;
                    // Rows exist only for XY parameters, counted from the Y offset the same way.
                    int nr = xy is XY q && ro > 1e-12 ? Math.Max(1, (int)Math.Floor(Math.Abs(q.Y) / ro + 1e-9)) : 1;
                    // Snapshot of the clones as already edited by earlier actions; the list is
                    // read once, before any copy is added.
                    var src = Sel(ar).ToList();
                    for (int i = 0; i < nc; i++)
                        for (int j = 0; j < nr; j++)
                        {
                            // Cell (0,0) is the clone itself, so it is not copied.
                            if (i == 0 && j == 0) continue;
                            // For XY, columns step along X and rows along Y; for linear or polar,
                            // both components follow the axis times the column index.
                            double ox = axis.X * i * co, oy = xy != null ? axis.Y * j * ro : axis.Y * i * co;
                            // Copies are not in map, so no later action touches them.
                            foreach (var e in src) { var k = (Entity)e.Clone(); Affine(k, basePt, 0, 1, ox, oy); r.Ents.Add(k); }
                        }
                    break;
                }
            }
    }

    static void Stretch(IEnumerable<Entity> ents, List<StretchEntityBind> binds, List<XY> frame, Dictionary<Entity, Entity> map, XY d)
    {
        // A zero delta leaves every vertex in place.
        if (Math.Abs(d.X) < 1e-15 && Math.Abs(d.Y) < 1e-15) return;
        foreach (var e in ents)
        {
            if (e == null || !map.TryGetValue(e, out var c)) continue;
            var b = binds.FirstOrDefault(q => ReferenceEquals(q.Entity, e));
            var pts = Pts(e);
            // A binding gives explicit vertex indexes; otherwise the indexes are taken from the
            // original's points that lie inside the frame, not from the clone's.
            var idx = b != null ? b.PointIndexes : Enumerable.Range(0, pts.Count).Where(i => Inside(frame, pts[i])).ToList();
            MovePts(c, idx, d);
        }
    }
    static bool Inside(List<XY> f, XY p)
    {
        // Fewer than two frame points select nothing.
        if (f.Count < 2) return false;
        // Two points mean an axis-aligned rectangle, with a 1e-9 tolerance on its edges.
        if (f.Count == 2)
            return p.X >= Math.Min(f[0].X, f[1].X) - 1e-9 && p.X <= Math.Max(f[0].X, f[1].X) + 1e-9
                && p.Y >= Math.Min(f[0].Y, f[1].Y) - 1e-9 && p.Y <= Math.Max(f[0].Y, f[1].Y) + 1e-9;
        bool inside = false;
        for (int i = 0, j = f.Count - 1; i < f.Count; j = i++)
            if ((f[i].Y > p.Y) != (f[j].Y > p.Y) && p.X < (f[j].X - f[i].X) * (p.Y - f[i].Y) / (f[j].Y - f[i].Y) + f[i].X) inside = !inside;
        return inside;
    }

    /// <summary>Các điểm kéo được của entity, theo chỉ số đỉnh (như bản ghi kéo giãn của block).</summary>
    static List<XY> Pts(Entity e) => e switch
    {
        Line g => [new(g.StartPoint.X, g.StartPoint.Y), new(g.EndPoint.X, g.EndPoint.Y)],
        LwPolyline p => p.Vertices.Select(q => new XY((p.Normal.Z < 0 ? -1 : 1) * q.Location.X, q.Location.Y)).ToList(),
        CadWipeoutBase w => WipePts(w),
        Solid s => [new(s.FirstCorner.X, s.FirstCorner.Y), new(s.SecondCorner.X, s.SecondCorner.Y), new(s.ThirdCorner.X, s.ThirdCorner.Y), new(s.FourthCorner.X, s.FourthCorner.Y)],
        Circle c => [new(c.Center.X, c.Center.Y)],
        Ellipse el => [new(el.Center.X, el.Center.Y)],
        Insert i => [new(i.InsertPoint.X, i.InsertPoint.Y)],
        TextEntity t => [new(t.InsertPoint.X, t.InsertPoint.Y)],
        MText m => [new(m.InsertPoint.X, m.InsertPoint.Y)],
        Point pt => [new(pt.Location.X, pt.Location.Y)],
        Hatch h => h.Paths.SelectMany(HatchPts).ToList(),
        _ => []
    };
    /// <summary>
    /// Yields two points per line, one per polyline vertex and one center per arc or ellipse;
    /// MovePts counts indexes in this same order.
    /// </summary>
    static IEnumerable<XY> HatchPts(Hatch.BoundaryPath bp)
    {
        foreach (var ed in bp.Edges)
            switch (ed)
            {
                case Hatch.BoundaryPath.Line l: yield return l.Start; yield return l.End; break;
                case Hatch.BoundaryPath.Polyline pl: foreach (var q in pl.Vertices) yield return new XY(q.X, q.Y); break;
                case Hatch.BoundaryPath.Arc a: yield return a.Center; break;
                case Hatch.BoundaryPath.Ellipse el: yield return el.Center; break;
            }
    }
    static XYZ Add(XYZ p, XY d) => new(p.X + d.X, p.Y + d.Y, p.Z);

    static void MovePts(Entity c, List<int> idx, XY d)
    {
        // No selected index means the clone is untouched.
        if (idx.Count == 0) return;
        bool Has(int i) => idx.Contains(i);
        switch (c)
        {
            case Line g: if (Has(0)) g.StartPoint = Add(g.StartPoint, d); if (Has(1)) g.EndPoint = Add(g.EndPoint, d); break;
            case LwPolyline p:
            {
                // When the normal points down, X is mirrored in the object's own frame, so the
                // delta's X is flipped to match the points Pts returned.
                double sx = p.Normal.Z < 0 ? -1 : 1;
                for (int i = 0; i < p.Vertices.Count; i++)
                    if (Has(i)) p.Vertices[i].Location = new XY(p.Vertices[i].Location.X + sx * d.X, p.Vertices[i].Location.Y + d.Y);
                break;
            }
            case Solid s:
                if (Has(0)) s.FirstCorner = Add(s.FirstCorner, d); if (Has(1)) s.SecondCorner = Add(s.SecondCorner, d);
                if (Has(2)) s.ThirdCorner = Add(s.ThirdCorner, d); if (Has(3)) s.FourthCorner = Add(s.FourthCorner, d);
                break;
            case CadWipeoutBase w:
            {
                var pts = WipePts(w);
                // When every outline point is selected, the whole wipeout is translated and keeps
                // its vectors.
                if (idx.Count >= pts.Count) { w.InsertPoint = Add(w.InsertPoint, d); break; }
                for (int i = 0; i < pts.Count; i++) if (Has(i)) pts[i] = new XY(pts[i].X + d.X, pts[i].Y + d.Y);
                // A partial move rebuilds the frame from the moved outline, which resets the U and
                // V vectors to the axes.
                SetWipe(w, pts);
                break;
            }
            case Hatch h:
            {
                // k runs over all edges in HatchPts order, so each index refers to the same point
                // Pts listed.
                int k = 0;
                foreach (var bp in h.Paths)
                    foreach (var ed in bp.Edges)
                        switch (ed)
                        {
                            case Hatch.BoundaryPath.Line l: if (Has(k++)) l.Start = new XY(l.Start.X + d.X, l.Start.Y + d.Y); if (Has(k++)) l.End = new XY(l.End.X + d.X, l.End.Y + d.Y); break;
                            case Hatch.BoundaryPath.Polyline pl:
                                for (int i = 0; i < pl.Vertices.Count; i++) if (Has(k++)) pl.Vertices[i] = new XYZ(pl.Vertices[i].X + d.X, pl.Vertices[i].Y + d.Y, pl.Vertices[i].Z);
                                break;
                            case Hatch.BoundaryPath.Arc a: if (Has(k++)) a.Center = new XY(a.Center.X + d.X, a.Center.Y + d.Y); break;
                            case Hatch.BoundaryPath.Ellipse el: if (Has(k++)) el.Center = new XY(el.Center.X + d.X, el.Center.Y + d.Y); break;
                        }
                break;
            }
            // Any other type with a selected point is translated whole.
            default: Affine(c, XYZ.Zero, 0, 1, d.X, d.Y); break;
        }
    }
    /// <summary>Đặt lại đường viền wipeout theo các đỉnh mới (hình bao mới làm khung ảnh).</summary>
    static void SetWipe(CadWipeoutBase w, List<XY> pts)
    {
        double x0 = pts.Min(p => p.X), y0 = pts.Min(p => p.Y), x1 = pts.Max(p => p.X), y1 = pts.Max(p => p.Y);
        // Size is floored at 1e-9 so a flat outline does not divide by zero below.
        double sx = Math.Max(x1 - x0, 1e-9), sy = Math.Max(y1 - y0, 1e-9);
        w.InsertPoint = new XYZ(x0, y0, w.InsertPoint.Z); w.UVector = new XYZ(1, 0, 0); w.VVector = new XYZ(0, 1, 0);
        w.Size = new XY(sx, sy);
        // Outline points are normalised to ±0.5 with Y flipped, the inverse of WipeToWorld when
        // the vectors are the unit axes; the corner (x0,y0) becomes (-0.5,0.5).
        w.ClipBoundaryVertices = pts.Select(p => new XY((p.X - x0) / sx - 0.5, 0.5 - (p.Y - y0) / sy)).ToList();
    }

    /// <summary>Xoay <paramref name="turn"/> và co giãn <paramref name="k"/> quanh <paramref name="c"/>, rồi dời (dx, dy).</summary>
    static void Affine(Entity e, XYZ c, double turn, double k, double dx, double dy)
    {
        // Folding k into cos and sin gives one matrix that rotates and scales about c before the
        // shift.
        double cs = Math.Cos(turn) * k, sn = Math.Sin(turn) * k;
        // Passing turn and k lets Map fix angles, radii, heights and widths that the point
        // function cannot reach.
        Map(e, p => new XYZ(c.X + (p.X - c.X) * cs - (p.Y - c.Y) * sn + dx, c.Y + (p.X - c.X) * sn + (p.Y - c.Y) * cs + dy, p.Z), turn, k, false);
    }
    /// <summary>Lật entity qua đường thẳng a–b.</summary>
    static void Mirror(Entity e, XYZ a, XYZ b)
    {
        var u = Unit(a, b);
        // The mirror line's angle lets Map reflect stored angles as 2θ−a.
        double th = Math.Atan2(u.Y, u.X);
        Map(e, p =>
        {
            double x = p.X - a.X, y = p.Y - a.Y, t = x * u.X + y * u.Y;
            // Reflection via the projection t onto the line: with a at the origin, the line along
            // X and p=(1,2), t=1 gives (1,-2).
            return new XYZ(a.X + 2 * t * u.X - x, a.Y + 2 * t * u.Y - y, p.Z);
        }, th, 1, true);
    }
    /// <summary>
    /// For example, mirroring π/4 across θ=0 gives −π/4, which Norm later makes 7π/4.
    /// </summary>
    static double Ang(double a, double th, bool mir) => mir ? 2 * th - a : a + th;

    /// <summary>Biến đổi mọi điểm của entity bằng <paramref name="f"/> (góc quay <paramref name="th"/>, tỉ lệ <paramref name="k"/>, lật).</summary>
    static void Map(Entity e, Func<XYZ, XYZ> f, double th, double k, bool mir)
    {
        // Applies the point function to 2D data at Z 0 and drops the resulting Z.
        XY F2(XY p) { var q = f(new XYZ(p.X, p.Y, 0)); return new XY(q.X, q.Y); }
        switch (e)
        {
            case Line g: g.StartPoint = f(g.StartPoint); g.EndPoint = f(g.EndPoint); break;
            case LwPolyline p:
            {
                double sx = p.Normal.Z < 0 ? -1 : 1;
                foreach (var q in p.Vertices)
                {
                    // Maps through the same X sign flip used by Pts and MovePts, then flips back.
                    var w = F2(new XY(sx * q.Location.X, q.Location.Y));
                    q.Location = new XY(sx * w.X, w.Y);
                    // A reflection reverses the sweep direction, so each bulge changes sign.
                    if (mir) q.Bulge = -q.Bulge;
                    q.StartWidth *= k; q.EndWidth *= k;
                }
                p.ConstantWidth *= k;
                break;
            }
            case Arc a:
            {
                a.Center = f(a.Center); a.Radius *= k;
                double s0 = Ang(a.StartAngle, th, mir), e0 = Ang(a.EndAngle, th, mir);
                // Mirroring reverses the sweep, so start and end swap to keep the arc
                // counterclockwise.
                if (mir) (s0, e0) = (e0, s0);
                a.StartAngle = Norm(s0); a.EndAngle = Norm(e0);
                break;
            }
            case Circle ci: ci.Center = f(ci.Center); ci.Radius *= k; break;
            case Ellipse el:
            {
                // The major-axis tip is mapped as an absolute point before the center moves, then
                // made relative to the new center.
                var end = f(new XYZ(el.Center.X + el.MajorAxisEndPoint.X, el.Center.Y + el.MajorAxisEndPoint.Y, el.Center.Z));
                el.Center = f(el.Center);
                el.MajorAxisEndPoint = new XYZ(end.X - el.Center.X, end.Y - el.Center.Y, el.MajorAxisEndPoint.Z);
                if (mir) el.Normal = new XYZ(-el.Normal.X, -el.Normal.Y, -el.Normal.Z);
                break;
            }
            case Solid s: s.FirstCorner = f(s.FirstCorner); s.SecondCorner = f(s.SecondCorner); s.ThirdCorner = f(s.ThirdCorner); s.FourthCorner = f(s.FourthCorner); break;
            case TextEntity t:
                t.InsertPoint = f(t.InsertPoint); t.AlignmentPoint = f(t.AlignmentPoint); t.Height *= k;
                // Under a mirror only the positions change; the text rotation is kept.
                if (!mir) t.Rotation = Norm(t.Rotation + th);
                break;
            case MText m:
                m.InsertPoint = f(m.InsertPoint); m.Height *= k; m.RectangleWidth *= k;
                if (!mir) m.Rotation = Norm(m.Rotation + th);
                break;
            case Insert i:
                i.InsertPoint = f(i.InsertPoint); i.XScale *= k; i.YScale *= k; i.ZScale *= k;
                // A mirror negates XScale and reflects the rotation across the line; otherwise the
                // turn is added.
                if (mir) { i.XScale = -i.XScale; i.Rotation = Norm(2 * th - i.Rotation); } else i.Rotation = Norm(i.Rotation + th);
                break;
            case Point pt: pt.Location = f(pt.Location); break;
            case CadWipeoutBase w:
                // Any rotation, scale or mirror rebuilds the outline through SetWipe; a pure shift
                // only moves the insert point.
                if (mir || Math.Abs(th) > 1e-12 || Math.Abs(k - 1) > 1e-12) SetWipe(w, WipePts(w).Select(F2).ToList());
                else { var o = f(w.InsertPoint); w.InsertPoint = o; }
                break;
            case Hatch h:
                foreach (var bp in h.Paths)
                    foreach (var ed in bp.Edges)
                        switch (ed)
                        {
                            case Hatch.BoundaryPath.Line l: l.Start = F2(l.Start); l.End = F2(l.End); break;
                            case Hatch.BoundaryPath.Polyline pl:
                                for (int i = 0; i < pl.Vertices.Count; i++) { var w = F2(new XY(pl.Vertices[i].X, pl.Vertices[i].Y)); pl.Vertices[i] = new XYZ(w.X, w.Y, mir ? -pl.Vertices[i].Z : pl.Vertices[i].Z); }
                                break;
                            case Hatch.BoundaryPath.Arc a:
                            {
                                a.Center = F2(a.Center); a.Radius *= k;
                                a.StartAngle = Norm(Ang(a.StartAngle, th, mir)); a.EndAngle = Norm(Ang(a.EndAngle, th, mir));
                                // A mirror reverses the edge direction, so the counterclockwise
                                // flag flips.
                                if (mir) a.CounterClockWise = !a.CounterClockWise;
                                break;
                            }
                            case Hatch.BoundaryPath.Ellipse el:
                            {
                                var end = F2(new XY(el.Center.X + el.MajorAxisEndPoint.X, el.Center.Y + el.MajorAxisEndPoint.Y));
                                el.Center = F2(el.Center); el.MajorAxisEndPoint = new XY(end.X - el.Center.X, end.Y - el.Center.Y);
                                if (mir) el.CounterClockWise = !el.CounterClockWise;
                                break;
                            }
                        }
                break;
        }
    }
    /// <summary>
    /// Wraps into [0, 2π); for example, −π/2 becomes 3π/2.
    /// </summary>
    static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
}
