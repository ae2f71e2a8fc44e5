namespace Dalmerix.Studio;

/// <summary>
/// Kéo giãn theo cửa sổ: đặt một hộp chữ nhật. Đối tượng nằm HẾT trong hộp thì dời nguyên khối.
/// Đối tượng cắt qua biên thì KÉO GIÃN các điểm nằm trong hộp theo vector kéo.
/// </summary>
public static class StretchOps
{
    /// <summary>
    /// The bounds are inclusive. b is read as [minX, minY, maxX, maxY], so a point exactly on the
    /// edge counts as inside.
    /// </summary>
    static bool In(double[] b, double x, double y) => x >= b[0] && x <= b[2] && y >= b[1] && y <= b[3];
    static bool In(double[] b, CSMath.XYZ p) => In(b, p.X, p.Y);
    static CSMath.XYZ Mv(CSMath.XYZ p, double dx, double dy) => new(p.X + dx, p.Y + dy, p.Z);

    /// <summary>Chạy kéo giãn trên <paramref name="ed"/>; trả về số vật đã xử lý.</summary>
    public static int Run(CadEditor ed, double[] b, double dx, double dy, Func<ACadSharp.Entities.Entity, bool> skip, Action<List<ACadSharp.Entities.Entity>> moveWhole)
    {
        List<ACadSharp.Entities.Entity> toMove = [];
        List<ACadSharp.Entities.Dimension> dimsToRebuild = [];
        int done = 0;
        // Loops over a copy, so edits made during the loop never change the collection being
        // enumerated.
        foreach (var e in ed.Space.Entities.ToList())
        {
            if (skip(e)) continue;
            var bx = ed.Cs.BoxOf(e);
            // Only an entity with a known box can count as fully contained.
            bool contained = bx != null && bx[0] >= b[0] && bx[2] <= b[2] && bx[1] >= b[1] && bx[3] <= b[3];
            if (contained) { toMove.Add(e); continue; }                                                                  // nằm hẳn trong → dời nguyên
            // An entity with no box is treated as overlapping, so its own points decide what
            // moves.
            bool overlap = bx == null || !(bx[2] < b[0] || bx[0] > b[2] || bx[3] < b[1] || bx[1] > b[3]);             // không có hộp bao → xét theo điểm
            if (!overlap) continue;
            switch (e)
            {
                case ACadSharp.Entities.Line l:
                {
                    bool s0 = In(b, l.StartPoint), s1 = In(b, l.EndPoint);
                    if (!s0 && !s1) break;
                    ed.EditEntity(l, () => { if (s0) l.StartPoint = Mv(l.StartPoint, dx, dy); if (s1) l.EndPoint = Mv(l.EndPoint, dx, dy); }, "Kéo"); done++; break;
                }
                case ACadSharp.Entities.LwPolyline lw:
                {
                    // With a −Z normal the local X axis is mirrored, so X is flipped before
                    // comparing with the box and the move in X is flipped too. Example: a local x
                    // of 5 is tested as −5.
                    int sx = lw.Normal.Z < 0 ? -1 : 1;                                                                  // pháp tuyến −Z: lật X để so với hộp
                    if (!lw.Vertices.Any(v => In(b, sx * v.Location.X, v.Location.Y))) break;
                    ed.EditEntity(lw, () => { foreach (var v in lw.Vertices) if (In(b, sx * v.Location.X, v.Location.Y)) v.Location = new(v.Location.X + sx * dx, v.Location.Y + dy); }, "Kéo"); done++; break;
                }
                case ACadSharp.Entities.Hatch h:
                {
                    // Hatches not lying in the XY plane (normal not near ±Z) are left alone.
                    if (h.Normal.Z <= 0.999 && h.Normal.Z >= -0.999) break;                                              // chỉ mặt phẳng XY (±Z)
                    if (Grips.HatchLinked(h)) break;                                                                     // hatch liên kết → bỏ qua
                    int sx = h.Normal.Z < 0 ? -1 : 1;
                    bool pIn(double x, double y) => In(b, sx * x, y);
                    // Arc and ellipse boundary edges are tested and moved by their centre only.
                    // Other edge types never trigger a stretch.
                    bool any = h.Paths.Any(pa => pa.Edges.Any(ed0 => ed0 is ACadSharp.Entities.Hatch.BoundaryPath.Line hl ? (pIn(hl.Start.X, hl.Start.Y) || pIn(hl.End.X, hl.End.Y)) : ed0 is ACadSharp.Entities.Hatch.BoundaryPath.Polyline hp ? hp.Vertices.Any(v => pIn(v.X, v.Y)) : ed0 is ACadSharp.Entities.Hatch.BoundaryPath.Arc ha ? pIn(ha.Center.X, ha.Center.Y) : ed0 is ACadSharp.Entities.Hatch.BoundaryPath.Ellipse he ? pIn(he.Center.X, he.Center.Y) : false));
                    if (!any) break;
                    double ox = sx * dx;                                                                                // dời X trong hệ toạ độ riêng (lật khi pháp tuyến −Z)
                    ed.EditEntity(h, () => { foreach (var pa in h.Paths) foreach (var e2 in pa.Edges) { if (e2 is ACadSharp.Entities.Hatch.BoundaryPath.Line hl) { if (pIn(hl.Start.X, hl.Start.Y)) hl.Start = new(hl.Start.X + ox, hl.Start.Y + dy); if (pIn(hl.End.X, hl.End.Y)) hl.End = new(hl.End.X + ox, hl.End.Y + dy); } else if (e2 is ACadSharp.Entities.Hatch.BoundaryPath.Polyline hp) { for (int i = 0; i < hp.Vertices.Count; i++) { var v = hp.Vertices[i]; if (pIn(v.X, v.Y)) hp.Vertices[i] = new(v.X + ox, v.Y + dy, v.Z); } } else if (e2 is ACadSharp.Entities.Hatch.BoundaryPath.Arc ha) { if (pIn(ha.Center.X, ha.Center.Y)) ha.Center = new(ha.Center.X + ox, ha.Center.Y + dy); } else if (e2 is ACadSharp.Entities.Hatch.BoundaryPath.Ellipse he) { if (pIn(he.Center.X, he.Center.Y)) he.Center = new(he.Center.X + ox, he.Center.Y + dy); } } }, "Kéo"); done++; break;
                }
                case ACadSharp.Entities.Polyline2D p2:
                    if (p2.Normal.Z <= 0) break;                                                                      // chỉ mặt XY (+Z)
                    if (!p2.Vertices.Any(v => In(b, v.Location))) break;
                    ed.EditEntity(p2, () => { foreach (var v in p2.Vertices) if (In(b, v.Location)) v.Location = Mv(v.Location, dx, dy); }, "Kéo"); done++; break;
                case ACadSharp.Entities.Polyline3D p3:
                    if (!p3.Vertices.Any(v => In(b, v.Location))) break;
                    ed.EditEntity(p3, () => { foreach (var v in p3.Vertices) if (In(b, v.Location)) v.Location = Mv(v.Location, dx, dy); }, "Kéo"); done++; break;
                case ACadSharp.Entities.Arc ar:
                    // An arc without a +Z normal is never reshaped. It moves whole only when its
                    // centre is inside the box.
                    if (ar.Normal.Z <= 0) { if (In(b, ar.Center)) toMove.Add(e); break; }                            // không mặt XY: tâm trong hộp → dời nguyên
                    {
                        var c0 = ar.Center; double r0 = ar.Radius;
                        // The end points are computed in the XY plane from the centre, radius and
                        // angles.
                        var sp = new CSMath.XYZ(c0.X + r0 * Math.Cos(ar.StartAngle), c0.Y + r0 * Math.Sin(ar.StartAngle), c0.Z);
                        var ep = new CSMath.XYZ(c0.X + r0 * Math.Cos(ar.EndAngle),   c0.Y + r0 * Math.Sin(ar.EndAngle),   c0.Z);
                        bool s0 = In(b, sp), s1 = In(b, ep);
                        // With both ends inside, the whole arc is moved, so no rebuild is needed.
                        if (s0 && s1) { toMove.Add(e); break; }                                                      // cả 2 trong hộp → dời nguyên
                        if (!s0 && !s1) break;                                                                       // cả 2 ngoài hộp → bỏ
                        var np = s0 ? Mv(sp, dx, dy) : sp;                                                           // đầu ngoài cố định còn đầu trong dời
                        var nq = s1 ? Mv(ep, dx, dy) : ep;
                        // If the new arc cannot be built, the arc is left unchanged and not
                        // counted.
                        if (!StretchArc(ar, np, nq, out var nc, out var nr, out var a0n, out var a1n)) break;        // dựng lại cung qua 2 đầu mới, giữ độ võng
                        ed.EditEntity(ar, () => { ar.Center = nc; ar.Radius = nr; ar.StartAngle = a0n; ar.EndAngle = a1n; }, "Kéo"); done++; break;
                    }
                case ACadSharp.Entities.Solid so:                                                                                // SOLID: kéo các đỉnh nằm trong hộp
                    {
                        int sx = so.Normal.Z < 0 ? -1 : 1;                                                                  // pháp tuyến −Z: lật X để so với hộp
                        bool sa = In(b, sx * so.FirstCorner.X, so.FirstCorner.Y), sb = In(b, sx * so.SecondCorner.X, so.SecondCorner.Y), sc = In(b, sx * so.ThirdCorner.X, so.ThirdCorner.Y), sd = In(b, sx * so.FourthCorner.X, so.FourthCorner.Y);
                        if (!sa && !sb && !sc && !sd) break;
                        double ox = sx * dx;
                        ed.EditEntity(so, () => { if (sa) so.FirstCorner = Mv(so.FirstCorner, ox, dy); if (sb) so.SecondCorner = Mv(so.SecondCorner, ox, dy); if (sc) so.ThirdCorner = Mv(so.ThirdCorner, ox, dy); if (sd) so.FourthCorner = Mv(so.FourthCorner, ox, dy); }, "Kéo");
                        done++; break;
                    }
                case ACadSharp.Entities.Leader lea:                                                                              // Đường dẫn: kéo các điểm nằm trong hộp
                    if (!lea.Vertices.Any(v => In(b, v))) break;
                    ed.EditEntity(lea, () => lea.Vertices = lea.Vertices.Select(v => In(b, v) ? Mv(v, dx, dy) : v).ToList(), "Kéo"); done++; break;
                case ACadSharp.Entities.Spline sp2:                                                                              // Spline: kéo điểm trong hộp
                    // With two or more fit points, the fit points are moved and the spline is
                    // refitted. Otherwise the control points are moved in place.
                    if (sp2.FitPoints.Count >= 2)                                                                              // dạng nội suy fit → kéo fit rồi refit
                    {
                        if (!sp2.FitPoints.Any(v => In(b, v))) break;
                        ed.EditEntity(sp2, () => { for (int i = 0; i < sp2.FitPoints.Count; i++) if (In(b, sp2.FitPoints[i])) sp2.FitPoints[i] = Mv(sp2.FitPoints[i], dx, dy); Grips.SplineRefit(sp2); }, "Kéo"); done++;
                    }
                    else
                    {
                        if (!sp2.ControlPoints.Any(v => In(b, v))) break;
                        ed.EditEntity(sp2, () => { for (int i = 0; i < sp2.ControlPoints.Count; i++) if (In(b, sp2.ControlPoints[i])) sp2.ControlPoints[i] = Mv(sp2.ControlPoints[i], dx, dy); }, "Kéo"); done++;                          // dạng CP → kéo CP tại chỗ
                    }
                    break;
                case ACadSharp.Entities.MLine ml:                                                                              // MLine: kéo các vertex nằm trong cửa sổ
                    if (ml.Normal.Z <= 0) break;                                                                                // chỉ mặt XY
                    if (!ml.Vertices.Any(v => In(b, v.Position))) break;
                    {
                        // New XY positions are keyed by vertex index and computed before the edit.
                        // Only those vertices are passed to MLineSet.
                        var mv = new Dictionary<int, CSMath.XY>();
                        for (int i = 0; i < ml.Vertices.Count; i++) if (In(b, ml.Vertices[i].Position)) mv[i] = new(ml.Vertices[i].Position.X + dx, ml.Vertices[i].Position.Y + dy);
                        ed.EditEntity(ml, () => Grips.MLineSet(ml, mv), "Kéo"); done++;
                        break;
                    }
                case ACadSharp.Entities.DimensionAligned dim:
                    if (dim.Normal.Z <= 0 || DimGen.Unsupported(dim) != null) break;                               // mặt XY + loại hỗ trợ mới kéo
                    bool fIn = In(b, dim.FirstPoint), gIn = In(b, dim.SecondPoint), hIn = In(b, dim.DefinitionPoint);
                    // The text point is moved only when its position is user-defined.
                    bool tx = dim.IsTextUserDefinedLocation && In(b, dim.TextMiddlePoint);
                    if (!fIn && !gIn && !hIn && !tx) break;
                    ed.EditEntity(dim, () => { if (fIn) dim.FirstPoint = Mv(dim.FirstPoint, dx, dy); if (gIn) dim.SecondPoint = Mv(dim.SecondPoint, dx, dy); if (hIn) dim.DefinitionPoint = Mv(dim.DefinitionPoint, dx, dy); if (tx) dim.TextMiddlePoint = Mv(dim.TextMiddlePoint, dx, dy); }, "Kéo");
                    // The dimension is queued for a geometry rebuild after the loop. It is counted
                    // once even if several of its points moved.
                    dimsToRebuild.Add(dim); done++; break;
                default:
                    // For these types only the anchor point is tested. Anchor inside means a whole
                    // move; otherwise the entity is skipped.
                    if ((e is ACadSharp.Entities.Insert ins && In(b, ins.InsertPoint)) || (e is ACadSharp.Entities.TextEntity te && In(b, te.InsertPoint)) || (e is ACadSharp.Entities.MText mt && In(b, mt.InsertPoint))
                        || (e is ACadSharp.Entities.Circle cc && In(b, cc.Center)) || (e is ACadSharp.Entities.Point pt && In(b, pt.Location)))
                        toMove.Add(e);
                    break;
            }
        }
        // Rebuilds run as one batched edit, after every definition point has been stretched.
        if (dimsToRebuild.Count > 0) ed.EditProps(dimsToRebuild.Cast<ACadSharp.Entities.Entity>(), d => DimGen.Rebuild((ACadSharp.Entities.Dimension)d), "Kéo");
        // Whole moves happen last in one call, and each moved entity adds one to the count.
        if (toMove.Count > 0) { moveWhole(toMove); done += toMove.Count; }
        return done;
    }

    // Kéo-giãn cung: dựng lại cung qua 2 đầu mới, giữ độ võng (khoảng cách giữa cung tới dây cung) của cung gốc.
    static bool StretchArc(ACadSharp.Entities.Arc ar, CSMath.XYZ s, CSMath.XYZ t, out CSMath.XYZ c, out double r, out double a0, out double a1)
    {
        c = ar.Center; r = ar.Radius; a0 = ar.StartAngle; a1 = ar.EndAngle;
        // Normalises the sweep to (0, 2π]; equal start and end angles count as a full turn.
        // Example: start 350°, end 10° gives a 20° sweep, not −340°.
        double sweep = a1 - a0; while (sweep <= 0) sweep += 2 * Math.PI;
        // This is the sagitta of the original arc. Example: r = 10 with a 90° sweep gives 10·(1 −
        // cos 45°) ≈ 2.93.
        double hHalf = r * (1 - Math.Cos(sweep / 2));                                                                         // độ võng gốc: khoảng cách từ giữa cung tới dây cung
        double cdx = t.X - s.X, cdy = t.Y - s.Y, cd = Math.Sqrt(cdx * cdx + cdy * cdy);
        // A zero-length new chord or a flat arc has no defined radius. The out values were already
        // set to the old arc, so a false return leaves them meaningful.
        if (cd < 1e-9 || hHalf < 1e-12) return false;
        double pux = cdy / cd, puy = -cdx / cd;                                                                              // pháp đơn vị của chord mới
        // Radius from the new chord c and the kept sagitta h: R = (c²/4 + h²)/(2h). Example: chord
        // 20 and sagitta 10 give (100 + 100)/20 = 10, a half circle.
        double h = (cd * cd / 4 + hHalf * hHalf) / (2 * hHalf);                                                              // bán kính mới: chord mới + độ võng gốc
        double mx = (s.X + t.X) / 2, my = (s.Y + t.Y) / 2;
        // When the sagitta exceeds the radius (arc over half a turn), off is negative and the
        // centre lands on the other side of the chord.
        double off = h - hHalf;                                                                                              // khoảng cách từ trung điểm dây tới tâm mới (âm khi cung lớn hơn nửa vòng)
        // (pux, puy) is the right-hand normal of s→t. Subtracting it puts the centre to the left
        // of s→t when off > 0, so the arc still runs counterclockwise from s to t. Z is kept from
        // the old centre.
        c = new CSMath.XYZ(mx - pux * off, my - puy * off, ar.Center.Z);
        r = h;
        a0 = Math.Atan2(s.Y - c.Y, s.X - c.X);                                                                    // góc đầu/cuối tính lại từ tâm mới
        a1 = Math.Atan2(t.Y - c.Y, t.X - c.X);
        // Atan2 returns values in (−π, π]; this brings both angles into [0, 2π).
        if (a0 < 0) a0 += 2 * Math.PI;
        if (a1 < 0) a1 += 2 * Math.PI;
        // Guards against a NaN or non-positive radius slipping through. On false the caller leaves
        // the arc untouched.
        return !double.IsNaN(h) && h > 0;
    }
}
