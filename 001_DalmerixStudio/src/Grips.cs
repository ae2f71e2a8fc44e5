using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Grips — điểm nắm sửa entity trực tiếp. Toạ độ là toạ độ thế giới, đã dựng theo pháp
/// tuyến OCS. Mỗi grip mang chỉ số thành phần; <see cref="Apply"/> dựng lại entity theo
/// vị trí kéo tới.
/// </summary>
public static class Grips
{
    // Chỉ xử lý entity 2D nằm ngang: pháp tuyến OCS = ±Z. Với −Z, toạ độ thế giới của điểm
    // OCS (x,y) là (−x, y). 1 = +Z, −1 = −Z, 0 = không nằm ngang.
    private static int Side(XYZ n) =>
        System.Math.Abs(n.X) <= 1e-12 && System.Math.Abs(n.Y) <= 1e-12 ? (n.Z < 0 ? -1 : 1) : 0;

    /// <summary>
    /// Hatch đã liên kết: cờ Associative và mọi đường bó đều trỏ tới entity còn nằm trong bản vẽ.
    /// Hatch như vậy không hiện grip đỉnh/cạnh — sửa đường bó thay vì sửa biên hatch.
    /// </summary>
    public static bool HatchLinked(Hatch h) =>
        h.IsAssociative && h.Paths.Any(p => p.Entities.Count > 0 &&
            p.Entities.All(x => x != null && x.Document != null));

    /// <summary>Bulge của cung a→b đi qua điểm p. NaN khi p trùng đầu mút hoặc thẳng hàng với ab.</summary>
    public static double BulgeThrough(XY a, XY b, XY p)
    {
        // BulgeThrough returns NaN when p sits on an endpoint or on the chord line. Otherwise the
        // bulge is tan(π−th)/2, where th is the angle a–p–b. Example: p on the semicircle over ab
        // gives th = π/2, so the bulge is tan(π/4) = 1. The sign comes from which side of ab p
        // lies on.
        double dpa = p.X - a.X, dpb = p.Y - a.Y, dqa = p.X - b.X, dqb = p.Y - b.Y;
        double ra = System.Math.Sqrt(dpa * dpa + dpb * dpb), rb = System.Math.Sqrt(dqa * dqa + dqb * dqb);
        if (ra < 1e-12 || rb < 1e-12) return double.NaN;
        double cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
        // The collinearity tolerance grows with ra·rb, so long chords are not judged collinear by
        // a fixed absolute threshold.
        if (System.Math.Abs(cross) < 1e-12 * System.Math.Max(1, ra * rb)) return double.NaN;
        // The cosine is clamped to [−1, 1] so rounding cannot push Acos to NaN.
        double th = System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, (dpa * dqa + dpb * dqb) / (ra * rb))));
        return System.Math.Tan((System.Math.PI - th) / 2) * (cross < 0 ? 1 : -1);
    }

    /// <summary>
    /// This emits grips for one entity into o. Each case either returns with its own grips or
    /// breaks to the fallback single Move grip at center, used only when center is non-null.
    /// Entities tilted off ±Z break out before adding any part grips.
    /// </summary>
    public static void For(Entity e, double[]? center, List<Grip> o)
    {
        switch (e)
        {
            case Line l:
                o.Add(new Grip(e, GripKind.LineStart, l.StartPoint.X, l.StartPoint.Y));
                o.Add(new Grip(e, GripKind.LineEnd, l.EndPoint.X, l.EndPoint.Y));
                o.Add(new Grip(e, GripKind.Move, (l.StartPoint.X + l.EndPoint.X) / 2,
                    (l.StartPoint.Y + l.EndPoint.Y) / 2));
                return;

            case Hatch hh:
            {
                // Hatch grips multiply X by hs, so an entity with a −Z normal shows its mirrored
                // world position. Apply multiplies by hs again to map back.
                int hs = Side(hh.Normal);
                if (hs == 0) break;
                if (center != null) o.Add(new Grip(e, GripKind.Move, center[0], center[1]));
                // Hatch đã liên kết: chỉ dời, biên đi theo đường bó.
                if (HatchLinked(hh)) return;
                // n caps the grip count near 400. The cap is checked per path, so one large path
                // can still exceed it.
                int n = 0;
                for (int pi = 0; pi < hh.Paths.Count && n < 400; pi++)
                {
                    var p = hh.Paths[pi];
                    if (p.Edges.Count == 1 && p.Edges[0] is Hatch.BoundaryPath.Polyline hp)
                    {
                        var vs = hp.Vertices; int m = vs.Count;
                        if (m < 2) continue;
                        // The grip index packs path and element as pi·65536 + k. Apply decodes it
                        // with / and %, which assumes fewer than 65536 vertices per path.
                        for (int k = 0; k < m; k++) { o.Add(new Grip(e, GripKind.HatchVertex, hs * vs[k].X, vs[k].Y, pi * 65536 + k)); n++; }
                        for (int k = 0; k < m; k++)
                        {
                            // Vertices with a nonzero Z get no edge grip, so only segments with
                            // zero Z can be dragged as edges.
                            if (System.Math.Abs(vs[k].Z) > 1e-9) continue;
                            // The modulo wraps the last vertex to the first, so the closing edge
                            // also gets a grip.
                            XYZ a0 = vs[k], b0 = vs[(k + 1) % m];
                            o.Add(new Grip(e, GripKind.HatchEdge, hs * (a0.X + b0.X) / 2, (a0.Y + b0.Y) / 2, pi * 65536 + k));
                        }
                    }
                    else if (p.Edges.Count >= 2 && p.Edges.All(x => x is Hatch.BoundaryPath.Line))
                    {
                        for (int k = 0; k < p.Edges.Count; k++)
                        {
                            // For a line-edge path, each edge's start point is its vertex grip.
                            // The same k indexes the edge in Apply.
                            var le = (Hatch.BoundaryPath.Line)p.Edges[k]; n++;
                            o.Add(new Grip(e, GripKind.HatchVertex, hs * le.Start.X, le.Start.Y, pi * 65536 + k));
                            o.Add(new Grip(e, GripKind.HatchEdge, hs * (le.Start.X + le.End.X) / 2, (le.Start.Y + le.End.Y) / 2, pi * 65536 + k));
                        }
                    }
                }
                return;
            }

            case LwPolyline lw:
            {
                int ls = Side(lw.Normal);
                if (ls == 0) break;
                var vs = lw.Vertices; int n = vs.Count;
                for (int i = 0; i < n; i++) o.Add(new Grip(e, GripKind.PolyVertex, ls * vs[i].Location.X, vs[i].Location.Y, i));
                // An open polyline has n−1 segments; a closed one adds the segment from the last
                // vertex back to the first.
                int segs = lw.IsClosed ? n : n - 1;
                for (int i = 0; i < segs; i++)
                {
                    XY p0 = vs[i].Location, p1 = vs[(i + 1) % n].Location;
                    if (System.Math.Abs(vs[i].Bulge) > 1e-9)
                    {
                        // A zero-length chord has no direction for the arc midpoint, so that
                        // segment gets no grip.
                        double dx = p1.X - p0.X, dy = p1.Y - p0.Y, chord = System.Math.Sqrt(dx * dx + dy * dy);
                        if (chord < 1e-12) continue;
                        // grip cung đặt tại điểm giữa cung: độ võng = bulge·chord/2
                        double sag = vs[i].Bulge * chord / 2;
                        // The midpoint is offset perpendicular to the chord by the signed sag.
                        // Example: chord 2 and bulge 1 give sag 1, which is the apex of a
                        // semicircle of radius 1. A negative bulge puts the grip on the other
                        // side.
                        o.Add(new Grip(e, GripKind.PolyArc, ls * ((p0.X + p1.X) / 2 + dy / chord * sag),
                            (p0.Y + p1.Y) / 2 - dx / chord * sag, i));
                    }
                    else o.Add(new Grip(e, GripKind.PolySegment, ls * (p0.X + p1.X) / 2, (p0.Y + p1.Y) / 2, i));
                }
                return;
            }

            case Arc ar:
            {
                int ars = Side(ar.Normal);
                if (ars == 0) break;
                var a0 = ar.Center;
                // The end angle is unwrapped above the start so amid lies on the drawn arc.
                // Example: start 350° and end 10° become 350° and 370°, giving amid 0° rather than
                // 180°.
                double r = ar.Radius, a2 = ar.EndAngle;
                while (a2 <= ar.StartAngle) a2 += System.Math.PI * 2;
                double amid = (ar.StartAngle + a2) / 2;
                o.Add(new Grip(e, GripKind.ArcStart, ars * (a0.X + r * System.Math.Cos(ar.StartAngle)), a0.Y + r * System.Math.Sin(ar.StartAngle)));
                o.Add(new Grip(e, GripKind.ArcEnd, ars * (a0.X + r * System.Math.Cos(ar.EndAngle)), a0.Y + r * System.Math.Sin(ar.EndAngle)));
                o.Add(new Grip(e, GripKind.ArcRadius, ars * (a0.X + r * System.Math.Cos(amid)), a0.Y + r * System.Math.Sin(amid)));
                // Grip tâm: dời cung, không đổi góc/bán kính.
                o.Add(new Grip(e, GripKind.Move, ars * a0.X, a0.Y));
                return;
            }

            case Circle ci:
            {
                int cs = Side(ci.Normal);
                if (cs == 0) break;
                o.Add(new Grip(e, GripKind.Move, cs * ci.Center.X, ci.Center.Y));
                // The four quadrant grips are all CircleRadius. Apply uses only the drag distance
                // from the centre, so any of them sets the radius.
                for (int k = 0; k < 4; k++)     // 4 grip góc phần tư trên chu vi: kéo bán kính
                    o.Add(new Grip(e, GripKind.CircleRadius, cs * (ci.Center.X + ci.Radius * System.Math.Cos(k * System.Math.PI / 2)),
                        ci.Center.Y + ci.Radius * System.Math.Sin(k * System.Math.PI / 2)));
                return;
            }

            case Ellipse el:
            {
                o.Add(new Grip(e, GripKind.Move, el.Center.X, el.Center.Y));
                // Only a +Z ellipse gets axis grips; any other normal keeps just the centre Move
                // grip. The axis grips add no ±X mirroring.
                if (Side(el.Normal) != 1) return;
                var ma = el.MajorAxisEndPoint;
                double rr = el.RadiusRatio;
                // chẵn = đầu trục lớn, lẻ = đầu trục nhỏ
                var ends = new[] { new XY(ma.X, ma.Y), new XY(-ma.Y * rr, ma.X * rr),
                    new XY(-ma.X, -ma.Y), new XY(ma.Y * rr, -ma.X * rr) };
                for (int k = 0; k < 4; k++)
                    o.Add(new Grip(e, GripKind.EllipseAxis, el.Center.X + ends[k].X, el.Center.Y + ends[k].Y, k));
                return;
            }

            case Spline sp:
            {
                // Có điểm fit: grip trên điểm fit; không có: grip trên điểm điều khiển (chỉ số −1−i).
                if (sp.FitPoints.Count >= 2)
                {
                    for (int k = 0; k < sp.FitPoints.Count; k++)
                        o.Add(new Grip(e, GripKind.SplinePt, sp.FitPoints[k].X, sp.FitPoints[k].Y, k));
                    return;
                }
                for (int k = 0; k < sp.ControlPoints.Count; k++)
                    o.Add(new Grip(e, GripKind.SplinePt, sp.ControlPoints[k].X, sp.ControlPoints[k].Y, -1 - k));
                return;
            }

            case Polyline2D pl2:
            {
                int s2 = Side(pl2.Normal);
                // bỏ đa tuyến đã làm trơn (đỉnh phụ do fit/spline sinh ra)
                if (s2 == 0 || pl2.Vertices.Count <= 0 || pl2.Vertices.Any(v =>
                        (v.Flags & (VertexFlags.CurveFittingExtraVertex | VertexFlags.SplineVertexFromSplineFitting)) != 0))
                    break;
                int idx = 0;
                foreach (var v in pl2.Vertices)
                    o.Add(new Grip(e, GripKind.OldPolyVertex, s2 * v.Location.X, v.Location.Y, idx++));
                return;
            }

            case Polyline3D pl3:
            {
                if (pl3.Vertices.Count <= 0 || pl3.Vertices.Any(v =>
                        (v.Flags & VertexFlags.SplineVertexFromSplineFitting) != 0))
                    break;
                int idx = 0;
                foreach (var v in pl3.Vertices)
                    o.Add(new Grip(e, GripKind.OldPolyVertex, v.Location.X, v.Location.Y, idx++));
                return;
            }

            case MLine mln:
            {
                if (Side(mln.Normal) != 1 || mln.Vertices.Count <= 0) break;
                for (int k = 0; k < mln.Vertices.Count; k++)
                    o.Add(new Grip(e, GripKind.MlinePt, mln.Vertices[k].Position.X, mln.Vertices[k].Position.Y, k));
                return;
            }

            case TextEntity te:
            {
                // Text uses the insert point for left/baseline text and the alignment point
                // otherwise.
                int ts = Side(te.Normal);
                if (ts == 0) break;
                // chữ căn trái/đường chân: điểm chèn; căn khác: điểm căn
                var tp = te.HorizontalAlignment == TextHorizontalAlignment.Left
                    && te.VerticalAlignment == TextVerticalAlignmentType.Baseline
                    ? te.InsertPoint : te.AlignmentPoint;
                o.Add(new Grip(e, GripKind.Move, ts * tp.X, tp.Y));
                return;
            }

            case MText mt:
            {
                o.Add(new Grip(e, GripKind.Move, mt.InsertPoint.X, mt.InsertPoint.Y));
                // The Move grip is added first, so multi-column or non-+Z MTEXT still moves; only
                // the width grip is withheld.
                if (Side(mt.Normal) != 1 || mt.ColumnData != null && mt.ColumnData.ColumnType != ColumnType.NoColumns)
                    return;
                var wg = MTextWidthGrip(mt);
                if (wg.HasValue) o.Add(new Grip(e, GripKind.MTextWidth, wg.Value.X, wg.Value.Y));
                return;
            }

            case Insert iv:
            {
                int s = Side(iv.Normal);
                if (s == 0) break;
                // A structural block returns before the generic Move grip because KcGrips adds its
                // own Move grip. Failure to resolve it falls through to the normal insert grips.
                if (s > 0 && KcGrips(iv, o)) return;  // khối kết cấu: grip điểm riêng, không grip chèn chung
                o.Add(new Grip(e, GripKind.Move, s * iv.InsertPoint.X, iv.InsertPoint.Y));
                // Failures while building parametric grips are swallowed, so a bad block
                // definition still leaves the plain Move grip.
                if (s > 0) try { DynGrips(iv, o); } catch { }  // khối tham số: grip theo từng tham số
                return;
            }

            case Point pt:
                o.Add(new Grip(e, GripKind.Move, pt.Location.X, pt.Location.Y));
                return;

            case Viewport vp:
            {
                // Viewports with Id ≤ 1 break to the fallback and get no corner grips.
                if (vp.Id <= 1) break;   // viewport hệ thống (overall): không grip góc
                double hw = vp.Width / 2, hhv = vp.Height / 2;
                var vc = vp.Center;
                // Kéo góc: góc đối diện giữ nguyên làm mốc.
                o.Add(new Grip(e, GripKind.PolyVertex, vc.X - hw, vc.Y - hhv) { I = 0 });
                o.Add(new Grip(e, GripKind.PolyVertex, vc.X + hw, vc.Y - hhv) { I = 1 });
                o.Add(new Grip(e, GripKind.PolyVertex, vc.X + hw, vc.Y + hhv) { I = 2 });
                o.Add(new Grip(e, GripKind.PolyVertex, vc.X - hw, vc.Y + hhv) { I = 3 });
                o.Add(new Grip(e, GripKind.Move, vc.X, vc.Y));
                return;
            }

            case Dimension dimsCent:
                // Kích thước bán kính/đường kính: một grip tại tâm chữ.
                if ((dimsCent is DimensionRadius || dimsCent is DimensionDiameter) && DimGen.Unsupported(dimsCent) == null)
                {
                    var tm = dimsCent.TextMiddlePoint;
                    o.Add(new Grip(e, GripKind.DimText, tm.X, tm.Y));
                    return;
                }
                // Kích thước thẳng/xoay: hai gốc gióng, đường kích thước, chữ.
                if (dimsCent is DimensionAligned da && DimGen.Unsupported(da) == null)
                {
                    o.Add(new Grip(e, GripKind.DimP1, da.FirstPoint.X, da.FirstPoint.Y));
                    o.Add(new Grip(e, GripKind.DimP2, da.SecondPoint.X, da.SecondPoint.Y));
                    o.Add(new Grip(e, GripKind.DimLine, da.DefinitionPoint.X, da.DefinitionPoint.Y));
                    o.Add(new Grip(e, GripKind.DimText, da.TextMiddlePoint.X, da.TextMiddlePoint.Y));
                    return;
                }
                // Dimensions that DimGen reports unsupported, and other dimension types, fall
                // through to the fallback Move grip.
                break;

            case MultiLeader ml:
            {
                // Đỉnh từng đường dẫn (chỉ số gộp gốc/đường/điểm), điểm nối từng gốc và nội dung.
                if (ml.ContextData == null) break;
                var cd = ml.ContextData;
                for (int r = 0; r < cd.LeaderRoots.Count; r++)
                {
                    var rt = cd.LeaderRoots[r];
                    for (int li = 0; li < rt.Lines.Count; li++)
                        for (int p = 0; p < rt.Lines[li].Points.Count; p++)
                        {
                            var lp = rt.Lines[li].Points[p];
                            // The vertex index packs root·10000 + line·100 + point, and Apply
                            // decodes it the same way. This stays unambiguous only while lines per
                            // root and points per line are below 100.
                            o.Add(new Grip(e, GripKind.MlVertex, lp.X, lp.Y,
                                r * 10000 + li * 100 + p));
                        }
                    // Connection grips use −1−r so they never collide with the non-negative vertex
                    // indices.
                    o.Add(new Grip(e, GripKind.MlConnection, rt.ConnectionPoint.X,
                        rt.ConnectionPoint.Y, -1 - r));
                }
                // The content grip uses the text location, else the block location, else the base
                // point, according to which content the context data reports.
                var bp = cd.HasTextContents ? cd.TextLocation
                    : cd.HasContentsBlock ? cd.BlockContentLocation : cd.ContentBasePoint;
                o.Add(new Grip(e, GripKind.MlContent, bp.X, bp.Y));
                return;
            }
        }

        if (center != null) o.Add(new Grip(e, GripKind.Move, center[0], center[1]));
    }

    /// <summary>Vị trí grip bề rộng của MTEXT: cạnh khung đối diện điểm bám (AttachmentPoint),
    /// tính theo bề rộng/chiều cao khung và góc xoay.</summary>
    private static XY? MTextWidthGrip(MText mt)
    {
        // With no stored rectangle width, the measured text width is used so the grip still lands
        // on the frame.
        double W = mt.RectangleWidth > 0 ? mt.RectangleWidth : MTextBox.ActualWidth(mt);
        double H = MTextBox.ActualHeight(mt);
        if (W <= 0) return null;
        // An AttachmentPoint outside 1..9 is treated as 1, the top-left. Then col is 0/1/2 for
        // left/centre/right and row is 0/1/2 for top/middle/bottom.
        int ap = (int)mt.AttachmentPoint; if (ap < 1 || ap > 9) ap = 1;
        int col = (ap - 1) % 3, row = (ap - 1) / 3;
        // The grip sits on the frame edge away from the anchor. Left anchor: +W. Centre: +W/2.
        // Right: −W, the left edge.
        double lx = col == 1 ? W / 2 : col == 0 ? W : -W;
        // The grip is placed at the vertical middle of the frame. Example: a top anchor with H =
        // 10 gives ry = −5 below the insert point.
        double ry = row == 1 ? 0.0 : row == 0 ? -H / 2 : H / 2;
        // The local (lx, ry) offset is rotated by Rotation into world coordinates.
        double ang = mt.Rotation, ca = System.Math.Cos(ang), sa = System.Math.Sin(ang);
        return new XY(mt.InsertPoint.X + lx * ca - ry * sa, mt.InsertPoint.Y + lx * sa + ry * ca);
    }
    private static double MTextWidthAt(MText mt, double wx, double wy)
    {
        // This inverts MTextWidthGrip along the text direction. A centre anchor doubles the
        // half-width. A right anchor flips the sign, so a drag past the anchor gives w ≤ 0 and
        // returns 0, which Apply ignores.
        int ap = (int)mt.AttachmentPoint; if (ap < 1 || ap > 9) ap = 1;
        int col = (ap - 1) % 3;
        double ang = mt.Rotation;
        // khoảng cách điểm kéo theo hướng chữ, tính từ điểm chèn
        double along = (wx - mt.InsertPoint.X) * System.Math.Cos(ang) + (wy - mt.InsertPoint.Y) * System.Math.Sin(ang);
        // Example: a centre-anchored drag 7 units along the text gives width 14. A result smaller
        // than the text height is raised to the text height.
        double desired = col == 1 ? 2 * System.Math.Abs(along) : col == 0 ? along : -along;
        double w = desired;
        // Tối thiểu = chiều cao chữ.
        return w > 0 ? System.Math.Max(w, mt.Height) : 0;
    }

    /// <summary>Grip ELLIPSE: q chẵn kéo trục lớn, q lẻ kéo trục nhỏ. Với elip đủ vòng, kéo trục
    /// vượt qua trục kia thì hai trục đổi vai.</summary>
    private static void EllipseAxis(Ellipse el, int q, double x, double y)
    {
        var c = el.Center;
        var m = el.MajorAxisEndPoint;
        double M = System.Math.Sqrt(m.X * m.X + m.Y * m.Y);
        if (M < 1e-12) return;
        double mn = M * el.RadiusRatio;                      // bán kính trục nhỏ hiện tại
        double ex = m.X / M, ey = m.Y / M;
        double d = System.Math.Sqrt((x - c.X) * (x - c.X) + (y - c.Y) * (y - c.Y));
        if (d < 1e-9) return;
        // partial is true when the parameter span is a full turn, or when both parameters are
        // zero. Only then may the two axes swap roles.
        bool partial = System.Math.Abs(el.EndParameter - el.StartParameter)
            >= 2 * System.Math.PI - 1e-9
            || (System.Math.Abs(el.StartParameter) < 1e-12
                && System.Math.Abs(el.EndParameter) < 1e-12);
        if (q % 2 == 0)
        {   // trục lớn: ngắn hơn trục nhỏ (elip đủ vòng) → trục nhỏ thành trục lớn
            // Example: major 4, minor 2, dragging the major end to d = 1 makes the old minor, 2,
            // the new major along +90°, with ratio 0.5.
            if (d < mn && partial)
            {
                el.MajorAxisEndPoint = new XYZ(-ey * mn, ex * mn, m.Z);
                el.RadiusRatio = d / mn;
                return;
            }
            // Otherwise the major radius is kept at least as long as the minor, so RadiusRatio
            // stays ≤ 1.
            d = System.Math.Max(d, mn);
            el.MajorAxisEndPoint = new XYZ(ex * d, ey * d, m.Z);
            el.RadiusRatio = mn / d;
        }
        else
        {   // trục nhỏ: dài hơn trục lớn (elip đủ vòng) → thành trục lớn
            // The minor axis turns into the major axis, rotated +90°, with ratio M/d.
            if (d > M && partial)
            {
                el.MajorAxisEndPoint = new XYZ(-ey * d, ex * d, m.Z);
                el.RadiusRatio = M / d;
                return;
            }
            // The minor axis is capped at the major length, so the ratio never exceeds 1.
            el.RadiusRatio = System.Math.Min(d, M) / M;
        }
    }

    /// <summary>Đặt điểm SPLINE theo vị trí kéo. i &lt; 0 = điểm điều khiển −1−i; i ≥ 0 = điểm
    /// fit, sau đó nội suy lại điểm điều khiển và knot.</summary>
    private static void SplineMove(Spline sp, int i, double x, double y)
    {
        if (i < 0)
        {
            int ci = -1 - i;
            // An out-of-range control index is ignored. Control-point edits skip refitting, so fit
            // points, if present, no longer drive the curve.
            if (ci < sp.ControlPoints.Count)
                sp.ControlPoints[ci] = new XYZ(x, y, sp.ControlPoints[ci].Z);
            return;
        }
        if (i >= sp.FitPoints.Count) return;
        // Vòng kín (fit đầu trùng fit cuối): kéo một đầu thì đầu kia đi theo.
        bool closed = sp.FitPoints.Count >= 4
            && Near(sp.FitPoints[0], sp.FitPoints[sp.FitPoints.Count - 1]);
        sp.FitPoints[i] = new XYZ(x, y, sp.FitPoints[i].Z);
        if (closed && (i == 0 || i == sp.FitPoints.Count - 1))
        {
            int mate = i == 0 ? sp.FitPoints.Count - 1 : 0;
            sp.FitPoints[mate] = new XYZ(x, y, sp.FitPoints[mate].Z);
        }
        SplineRefit(sp);
    }

    /// <summary>Nội suy lại control + knot từ điểm fit hiện tại và tiếp tuyến.</summary>
    internal static void SplineRefit(Spline sp)
    {
        // Refit is skipped when the spline has no control points or fewer than 2 fit points, or
        // when SplineEval.Fit fails. In all these cases the old control data stays.
        if (sp.ControlPoints.Count == 0 || sp.FitPoints.Count < 2) return;
        var fit = sp.FitPoints.Select(p => new XY(p.X, p.Y)).ToList();
        if (!SplineEval.Fit(fit, new XY(sp.StartTangent.X, sp.StartTangent.Y),
                new XY(sp.EndTangent.X, sp.EndTangent.Y),
                out int deg, out var ctl, out var kn)) return;
        sp.Degree = deg;
        sp.ControlPoints.Clear();
        foreach (var p in ctl) sp.ControlPoints.Add(new XYZ(p.X, p.Y, 0));
        sp.Knots.Clear();
        sp.Knots.AddRange(kn);
        // New control points are written with Z = 0.
        sp.Weights.Clear();   // fit vốn non-rational; weights cũ không còn khớp
    }

    private static bool Near(XYZ a, XYZ b) =>
        System.Math.Abs(a.X - b.X) <= 1e-9 && System.Math.Abs(a.Y - b.Y) <= 1e-9;

    private static void MLineMove(MLine m, int i, double x, double y)
        => MLineSet(m, new Dictionary<int, XY> { { i, new XY(x, y) } });

    /// <summary>
    /// Đặt vị trí mới cho các đỉnh MLINE rồi tính lại hướng + miter từng đỉnh; tham số đoạn
    /// được co giãn để bề rộng các đường thành phần giữ nguyên so với trước khi dời.
    /// </summary>
    internal static void MLineSet(MLine m, IDictionary<int, XY> pos)
    {
        var vs = m.Vertices; int n = vs.Count;
        // hệ số miter·pháp tuyến của từng đỉnh TRƯỚC khi dời
        var dist = vs.Select(v => { var nn = new XY(-v.Direction.Y, v.Direction.X);
            return v.Miter.X * nn.X + v.Miter.Y * nn.Y; }).ToList();
        foreach (var kv in pos)
            if (kv.Key >= 0 && kv.Key < n) vs[kv.Key].Position = new XYZ(kv.Value.X, kv.Value.Y, vs[kv.Key].Position.Z);
        // StartPoint mirrors vertex 0 and is updated only when vertex 0 moved.
        if (pos.ContainsKey(0)) m.StartPoint = vs[0].Position;
        bool cl = (m.Flags & MLineFlags.Closed) != 0;
        for (int i = 0; i < n; i++)
        {
            bool havePrev = i > 0 || cl, haveNext = i < n - 1 || cl;
            // Direction points to the next vertex. The last vertex of an open MLINE reuses the
            // incoming direction.
            var sg = haveNext ? Dir(vs[i].Position, vs[(i + 1) % n].Position) : Dir(vs[i - 1].Position, vs[i].Position);
            var pg = havePrev ? Dir(vs[(i - 1 + n) % n].Position, vs[i].Position) : sg;
            var np = new XY(-pg.Y, pg.X); var ns = new XY(-sg.Y, sg.X);
            var md = new XY(np.X + ns.X, np.Y + ns.Y); double ln = System.Math.Sqrt(md.X * md.X + md.Y * md.Y);
            // The miter is the normalized sum of both segment normals. A 180° turn makes that sum
            // vanish, so the outgoing normal is used instead.
            md = ln > 1e-9 ? new XY(md.X / ln, md.Y / ln) : ns;
            vs[i].Direction = new XYZ(sg.X, sg.Y, 0); vs[i].Miter = new XYZ(md.X, md.Y, 0);
            // co giãn tham số đoạn theo tỉ lệ miter cũ/mới
            double d = md.X * ns.X + md.Y * ns.Y;
            if (System.Math.Abs(d) <= 1e-6 || System.Math.Abs(dist[i]) <= 1e-6 || System.Math.Abs(d - dist[i]) <= 1e-12) continue;
            foreach (var sgm in vs[i].Segments)
                if (sgm.Parameters.Count > 0) sgm.Parameters[0] = sgm.Parameters[0] * dist[i] / d;
        }
    }
    private static XY Dir(XYZ a, XYZ b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, l = System.Math.Sqrt(dx * dx + dy * dy);
        // A zero-length segment gets direction +X instead of NaN.
        return l <= 1e-12 ? new XY(1, 0) : new XY(dx / l, dy / l);
    }

    // ════════════════════════════════════════════════════════════
    //   Grip của BLOCK THAM SỐ
    //   Toạ độ thế giới ↔ không gian khối bằng nghịch đảo biến đổi
    //   INSERT: T(p) = P + R(θ)·S·(p − base).
    // ════════════════════════════════════════════════════════════

    public static XY InsToWorld(Insert ins, XYZ p)
    {
        // Without a block entity, the base point is the origin.
        var bp = ins.Block?.BlockEntity != null ? ins.Block.BlockEntity.BasePoint : XYZ.Zero;
        double lx = (p.X - bp.X) * ins.XScale, ly = (p.Y - bp.Y) * ins.YScale;
        double c = System.Math.Cos(ins.Rotation), s = System.Math.Sin(ins.Rotation);
        return new XY(ins.InsertPoint.X + lx * c - ly * s, ins.InsertPoint.Y + lx * s + ly * c);
    }
    public static XYZ WorldToIns(Insert ins, double wx, double wy)
    {
        var bp = ins.Block?.BlockEntity != null ? ins.Block.BlockEntity.BasePoint : XYZ.Zero;
        double dx = wx - ins.InsertPoint.X, dy = wy - ins.InsertPoint.Y;
        double c = System.Math.Cos(ins.Rotation), s = System.Math.Sin(ins.Rotation);
        double lx = dx * c + dy * s, ly = -dx * s + dy * c;
        // A zero scale divides by 1 instead, so WorldToIns stays finite but no longer exactly
        // inverts InsToWorld for that axis.
        return new XYZ(lx / (ins.XScale == 0 ? 1 : ins.XScale) + bp.X,
                       ly / (ins.YScale == 0 ? 1 : ins.YScale) + bp.Y, 0);
    }

    /// <summary>Định nghĩa + điểm tham số (không gian khối) của INSERT. Mọi grip và giá trị đo
    /// dùng một evaluator (<see cref="DynBlock.Evaluate"/>).</summary>
    private static Dictionary<int, XYZ[]>? ParamPts(Insert ins, out DynDef? def)
    {
        def = DynDef.Of(DynBlock.Definition(ins));
        if (def == null || def.Unsupported != null) return null;
        return DynBlock.Evaluate(def, DynBlock.Values(ins)).Pts;
    }

    /// <summary>Grip của từng tham số trong khối. Tham số XY/polar được kéo như một điểm:
    /// thành phần Y và góc của chúng không có grip riêng.</summary>
    private static void DynGrips(Insert ins, List<Grip> o)
    {
        if (DynBlock.Definition(ins) == null) return;
        var props = DynBlock.Props(ins);
        if (props.Count == 0) return;
        var pts = ParamPts(ins, out DynDef? def);
        if (pts == null) return;
        foreach (var p in props)
        {
            if (!pts.TryGetValue(p.Id, out var pt) || pt.Length == 0) continue;
            // XY and polar parameters are dragged as a single point grip. Their Y component and
            // their angle property are skipped below, so there is one grip per parameter.
            bool lead2 = def!.Node.TryGetValue(p.Id, out var nd)
                && nd is BlockXYParameter or BlockPolarParameter;
            if (lead2 && ((p.Kind == DynBlock.PropKind.XY && p.Sub == 1) || p.Kind == DynBlock.PropKind.Angle))
                continue;
            // Linear, angle and XY grips sit on the parameter's second point. A flip grip sits at
            // the midpoint of its two points; all others sit on the first point.
            var wp = (p.Kind == DynBlock.PropKind.Linear || p.Kind == DynBlock.PropKind.Angle
                        || p.Kind == DynBlock.PropKind.XY) && pt.Length > 1 ? pt[1]
                   : p.Kind == DynBlock.PropKind.Flip && pt.Length > 1
                       ? new XYZ((pt[0].X + pt[1].X) / 2, (pt[0].Y + pt[1].Y) / 2, 0)
                   : pt[0];
            var w = InsToWorld(ins, wp);
            o.Add(new Grip(ins, lead2 ? GripKind.DynPoint
                : p.Kind == DynBlock.PropKind.Linear ? GripKind.DynLinear
                : p.Kind == DynBlock.PropKind.Flip ? GripKind.DynFlip
                : p.Kind == DynBlock.PropKind.Point ? GripKind.DynPoint
                : p.Kind == DynBlock.PropKind.Angle ? GripKind.DynRotate
                : GripKind.DynVis, w.X, w.Y, p.Id));
        }
    }

    /// <summary>Giá trị tham số tuyến tính theo vị trí chuột: chiếu lên trục tham số trong không
    /// gian khối. Phía âm hoặc 0 → NaN.</summary>
    public static double DynValueAt(Insert ins, int id, double x, double y, out DynBlock.Prop? prop)
    {
        prop = DynBlock.Props(ins).FirstOrDefault(p => p.Id == id);
        var pts = ParamPts(ins, out DynDef? def);
        if (prop == null || pts == null || !pts.TryGetValue(id, out var pt) || pt.Length < 2) return double.NaN;
        var loc = WorldToIns(ins, x, y);
        double dx = pt[1].X - pt[0].X, dy = pt[1].Y - pt[0].Y, d = System.Math.Sqrt(dx * dx + dy * dy);
        if (d < 1e-12) return double.NaN;
        // proj is the distance of the mouse along the parameter axis from point 0, measured in
        // block units, so the block's own scale is removed.
        double proj = ((loc.X - pt[0].X) * dx + (loc.Y - pt[0].Y) * dy) / d;
        // proj ≤ 1e-9, or NaN, gives NaN and the caller ignores the drag.
        return !(proj > 1e-9) ? double.NaN : prop.Snap(proj);
    }

    /// <summary>Giá trị góc (radian) cho grip xoay: góc từ gốc tham số tới chuột so với hướng
    /// tham số hiện tại, đảo dấu theo lật và scale âm, cộng vào giá trị cũ.</summary>
    public static double DynAngleAt(Insert ins, int id, double x, double y, out DynBlock.Prop? prop)
    {
        prop = DynBlock.Props(ins).FirstOrDefault(p => p.Id == id);
        var def = DynDef.Of(DynBlock.Definition(ins));
        var pts = ParamPts(ins, out DynDef? qd);
        if (prop == null || def == null || pts == null || !pts.TryGetValue(id, out var pt) || pt.Length < 2)
            return double.NaN;
        var loc = WorldToIns(ins, x, y);
        double a = System.Math.Atan2(loc.Y - pt[0].Y, loc.X - pt[0].X);
        double baseA = System.Math.Atan2(pt[1].Y - pt[0].Y, pt[1].X - pt[0].X);
        // IEEERemainder wraps the delta into (−π, π], so crossing the ±π seam does not jump by a
        // full turn.
        double rel = System.Math.IEEERemainder(a - baseA, 2 * System.Math.PI);   // ∈ (−π,π]
        if (DynBlock.FlipParity(def, DynBlock.Values(ins), id)) rel = -rel;
        // A negative XScale·YScale product mirrors the block, which reverses the sense of
        // rotation.
        if (ins.XScale * ins.YScale < 0) rel = -rel;          // scale âm lật chiều quay
        // The result is normalized to [0, 2π) before snapping.
        double v = (prop.Value + rel) % (2 * System.Math.PI);
        if (v < 0) v += 2 * System.Math.PI;
        return prop.Snap(v);
    }

    /// <summary>Ghost xem trước khi kéo grip xoay; null nếu không tính được.</summary>
    public static Insert? DynRotGhost(Insert ins, int id, double x, double y)
    {
        double v = DynAngleAt(ins, id, x, y, out _);
        return double.IsNaN(v) ? null : DynGhost(ins, dv => dv.Rot[id] = v);
    }

    /// <summary>Click grip lật: đảo trạng thái lật. Trả thông báo kết quả.</summary>
    public static string? DynFlipClick(CadEditor ed, Grip g)
    {
        var ins = (Insert)g.E;
        var p = DynBlock.Props(ins).FirstOrDefault(q => q.Id == g.I);
        if (p == null) return "Không thấy tham số lật";
        bool nv = !p.Flipped;
        var r = PropModel.ApplyDyn(ed, ins, v => v.Flip[p.Id] = nv, "Lật " + p.Name);
        return r ?? ("Đã đổi " + p.Name + ": " + (nv ? p.States[1] : p.States[0]));
    }
    /// <summary>Chọn trạng thái hiển thị/tra cứu; state null = sang trạng thái kế tiếp.</summary>
    public static string? DynVisPick(CadEditor ed, Grip g, string? state)
    {
        var ins = (Insert)g.E;
        var p = DynBlock.Props(ins).FirstOrDefault(q => q.Id == g.I);
        if (p == null || p.States.Count == 0) return "Không thấy tham số hiển thị";
        // With state null, the next state is chosen cyclically. If the current state is not in the
        // list, IndexOf returns −1, so the first state is chosen.
        string ns = state ?? p.States[(p.States.IndexOf(p.State) + 1) % p.States.Count];
        // Picking the current state does nothing and returns no message.
        if (ns == p.State) return null;
        if (p.Kind == DynBlock.PropKind.Lookup)
        {
            var def = DynDef.Of(DynBlock.Definition(ins));
            if (def == null || !def.Node.TryGetValue(p.Id, out var lex) || lex is not BlockLookupParameter lk)
                return "Không thấy tham số tra cứu";
            return PropModel.ApplyDyn(ed, ins, v => def.SetLookup(v, lk, ns, 0), p.Name + " = " + ns) ?? p.Name + ": " + ns;
        }
        return PropModel.ApplyDyn(ed, ins, v => v.Vis[p.Id] = ns, "Hiển thị " + ns) ?? ("Hiển thị: " + ns);
    }
    /// <summary>Các trạng thái chọn được của grip tham số (rỗng nếu không có tham số).</summary>
    public static List<string> DynStates(Grip g, out string? current)
    {
        current = null;
        var p = DynBlock.Props((Insert)g.E).FirstOrDefault(q => q.Id == g.I);
        if (p == null) return new List<string>();
        current = p.State;
        return p.States.ToList();
    }

    public static Insert? DynGhost(Insert ins, int id, double value) =>
        DynGhost(ins, dv => dv.Lin[id] = value);

    /// <summary>Ghost cho grip điểm tham số tại vị trí chuột.</summary>
    public static Insert? DynPointGhost(Insert ins, int id, double x, double y)
    {
        var loc = WorldToIns(ins, x, y);
        return DynGhost(ins, dv => SetFree(ins, dv, id, new XY(loc.X, loc.Y)));
    }
    private static void SetFree(Insert ins, DynValues v, int id, XY l)
    {
        var def = DynDef.Of(DynBlock.Definition(ins));
        if (def == null || !def.Node.TryGetValue(id, out var ex)) return;
        var pts = ParamPts(ins, out _);
        // The offset base is the parameter's first point, falling back to the origin.
        var b = pts != null && pts.TryGetValue(id, out var pp) ? pp[0] : XYZ.Zero;
        var props = DynBlock.Props(ins).Where(p => p.Id == id).ToList();
        Func<DynBlock.PropKind, int, double, double> snap = (k, sub, val) =>
        {
            var q = props.FirstOrDefault(p => p.Kind == k && p.Sub == sub);
            // Snapping works on the magnitude and keeps the sign, so negative XY offsets snap
            // symmetrically.
            return q != null ? System.Math.Sign(val) * q.Snap(System.Math.Abs(val)) : val;
        };
        if (ex is BlockXYParameter)
            v.XYd[id] = new XY(snap(DynBlock.PropKind.XY, 0, l.X - b.X), snap(DynBlock.PropKind.XY, 1, l.Y - b.Y));
        else if (ex is BlockPolarParameter)
        {
            double dx = l.X - b.X, dy = l.Y - b.Y;
            double a = System.Math.Atan2(dy, dx);
            // The polar angle is normalized to [0, 2π). The distance is snapped as the linear
            // component; the angle is not snapped.
            if (a < 0) a += System.Math.PI * 2;
            v.Lin[id] = snap(DynBlock.PropKind.Linear, 0, System.Math.Sqrt(dx * dx + dy * dy));
            v.Rot[id] = a;
        }
        else v.Pt[id] = l;
    }

    /// <summary>INSERT tạm dựng bằng evaluator với bản sao giá trị đã đổi. Không đánh giá được
    /// → null.</summary>
    private static Insert? DynGhost(Insert ins, Action<DynValues> change)
    {
        var def = DynDef.Of(DynBlock.Definition(ins));
        if (def == null || def.Unsupported != null) return null;
        var cur = DynBlock.Values(ins);
        // The change is applied to a clone, so the insert's own values are untouched; cur is
        // passed along as the previous state.
        var v = cur.Clone();
        change(v);
        var ents = DynBlock.Evaluate(def, v, cur).Ents;
        // The ghost block record is not added to the document. The ghost copies the insert's
        // placement so it overlays the real insert.
        var br = new BlockRecord("*GHOST");
        foreach (var e in ents) br.Entities.Add(e);
        return new Insert(br) { InsertPoint = ins.InsertPoint, Rotation = ins.Rotation,
            XScale = ins.XScale, YScale = ins.YScale, ZScale = ins.ZScale, Normal = ins.Normal };
    }

    /// <summary>
    /// Grip chữ của kích thước bán kính/đường kính: chữ theo chuột, điểm trên vòng tròn xoay
    /// về hướng chuột, bán kính giữ nguyên. Đường kính: điểm đối diện đi theo.
    /// </summary>
    public static void RadialGrip(Dimension d, double x, double y)
    {
        var vz = d is DimensionRadius r0 ? r0.AngleVertex : ((DimensionDiameter)d).AngleVertex;
        var c = d is DimensionRadius ? d.DefinitionPoint
            : new XYZ((vz.X + d.DefinitionPoint.X) / 2, (vz.Y + d.DefinitionPoint.Y) / 2, 0);  // đường kính: tâm = trung điểm
        double R = System.Math.Sqrt((vz.X - c.X) * (vz.X - c.X) + (vz.Y - c.Y) * (vz.Y - c.Y));
        double dx = x - c.X, dy = y - c.Y, dl = System.Math.Sqrt(dx * dx + dy * dy);
        // The text always follows the mouse. A mouse on the centre leaves the circle points
        // unchanged.
        d.TextMiddlePoint = new XYZ(x, y, 0);
        d.IsTextUserDefinedLocation = true;
        if (dl < 1e-9) return;
        var v = new XYZ(c.X + dx / dl * R, c.Y + dy / dl * R, 0);
        if (d is DimensionRadius rd) { rd.AngleVertex = v; return; }
        ((DimensionDiameter)d).AngleVertex = v;
        // The diameter's opposite point goes to the mirror of the new vertex through the centre,
        // so the diameter length stays 2R.
        d.DefinitionPoint = new XYZ(c.X - dx / dl * R, c.Y - dy / dl * R, 0);
    }

    /// <summary>
    /// Grip kích thước thẳng/xoay: grip chữ dời chữ; grip gốc gióng đặt điểm tới chuột; grip
    /// đường kích thước dời đường. Điểm định nghĩa được tính lại để nằm trên đường kích thước.
    /// </summary>
    public static void DimGrip(DimensionAligned d, GripKind k, double x, double y)
    {
        var nt = new XYZ(x, y, 0);
        if (k == GripKind.DimText)
        {
            d.TextMiddlePoint = nt;
            d.IsTextUserDefinedLocation = true;
            return;
        }

        if (d is DimensionLinear dl)
        // Xoay: đường kích thước theo góc Rotation, đi qua điểm gốc (chuột hoặc điểm định nghĩa cũ).
        {
            double ca = System.Math.Cos(dl.Rotation), sa = System.Math.Sin(dl.Rotation);
            // For a rotated dimension, the line passes through the mouse on a DimLine drag;
            // otherwise it passes through the old definition point.
            var org = k == GripKind.DimLine ? nt : d.DefinitionPoint;
            if (k == GripKind.DimP1) d.FirstPoint = nt;
            else if (k == GripKind.DimP2) d.SecondPoint = nt;
            var p2 = d.SecondPoint;
            double proj = (p2.X - org.X) * ca + (p2.Y - org.Y) * sa;
            // The definition point is the second origin projected onto the rotated line through
            // org.
            d.DefinitionPoint = new XYZ(org.X + ca * proj, org.Y + sa * proj, 0);
            return;
        }
        var p1 = d.FirstPoint; var p2o = d.SecondPoint;
        double ux = p2o.X - p1.X, uy = p2o.Y - p1.Y, rmag = System.Math.Sqrt(ux * ux + uy * uy);
        if (rmag < 1e-12) return;       // hai gốc gióng trùng nhau
        // khoảng lệch có dấu của đường kích thước so với đường nối hai gốc gióng
        double k0 = k == GripKind.DimLine
            ? ((x - p1.X) * -uy + (y - p1.Y) * ux) / rmag
            : ((d.DefinitionPoint.X - p2o.X) * -uy + (d.DefinitionPoint.Y - p2o.Y) * ux) / rmag;
        if (k == GripKind.DimP1) p1 = nt;
        else if (k == GripKind.DimP2) p2o = nt;
        ux = p2o.X - p1.X; uy = p2o.Y - p1.Y; rmag = System.Math.Sqrt(ux * ux + uy * uy);
        if (rmag < 1e-12) return;
        d.FirstPoint = p1; d.SecondPoint = p2o;
        // The definition point is put k0 along the left normal of the new p1→p2o direction, from
        // the second origin.
        d.DefinitionPoint = new XYZ(p2o.X - uy / rmag * k0, p2o.Y + ux / rmag * k0, 0);
    }

    /// <summary>Đổi khung viewport về tâm/cỡ mới, giữ tỉ lệ hiển thị: nội dung không phóng,
    /// tâm nhìn dời theo tâm khung.</summary>
    public static void ResizeViewport(Viewport vp, double cx, double cy, double w, double h)
    {
        // scale is paper units per model unit. Example: Height 100 and ViewHeight 50 give 2, so
        // moving the frame 10 units shifts ViewCenter by 5 and the content stays put on paper.
        double scale = vp.ViewHeight > 0 ? vp.Height / vp.ViewHeight : 1;
        double dx = (cx - vp.Center.X) / scale, dy = (cy - vp.Center.Y) / scale;
        vp.ViewCenter = new XY(vp.ViewCenter.X + dx, vp.ViewCenter.Y + dy);
        vp.Center = new XYZ(cx, cy, vp.Center.Z);
        vp.Width = w;
        vp.Height = h;
        // ViewHeight is rescaled with the new height, so the zoom does not change.
        vp.ViewHeight = h / scale;
    }

    /// <summary>Grip của khối kết cấu: một grip dời + các điểm đặc trưng của cấu kiện.</summary>
    private static bool KcGrips(Insert ins, List<Grip> o)
    {
        // Only named blocks attached to a document can be structural. Lookup failures are
        // swallowed and the insert falls back to normal grips.
        if (ins.Block == null || ins.Document == null || !ins.Block.Name.StartsWith("DALMERIX",
            StringComparison.OrdinalIgnoreCase)) return false;
        KcMembers.Inst? ki = null;
        try { ki = KcMembers.Of(KcMembers.ProjectOf(ins.Document), ins); } catch { }
        if (ki == null || ki.S == KcMembers.Shape.Point || ki.S == KcMembers.Shape.Ref)
            return false;
        var pts = KcMembers.GripPts(ki);
        if (pts.Count == 0) return false;
        // Dầm: grip dời đặt giữa nhịp đầu; cấu kiện khác: tại điểm chèn.
        var c0 = ki.S == KcMembers.Shape.Beam ? ki.W(ki.Spans[0] / 2, 0) : new XY(ins.InsertPoint.X, ins.InsertPoint.Y);
        o.Add(new Grip(ins, GripKind.Move, c0.X, c0.Y));
        for (int i = 0; i < pts.Count; i++) o.Add(new Grip(ins, GripKind.KcPt, pts[i].X, pts[i].Y, i));
        return true;
    }

    /// <summary>
    /// This tolerance is relative, scaled by the coordinate magnitude, so endpoints far from the
    /// origin still match after rounding.
    /// </summary>
    private static bool Near(XY a, XY b) => System.Math.Abs(a.X - b.X) + System.Math.Abs(a.Y - b.Y) < 1e-6 * System.Math.Max(1, System.Math.Abs(a.X) + System.Math.Abs(a.Y));

    // ════════ Áp kéo vào model ════════

    /// <summary>Áp kéo grip: <paramref name="g"/> = grip đang kéo, <paramref name="x"/>,<paramref name="y"/> = vị trí chuột thế giới.
    /// Dựng lại thành phần theo chỉ số grip trong một thao tác sửa.</summary>
    public static void Apply(CadEditor ed, Grip g, double x, double y)
    {
        // The delta is taken from the grip's recorded position, not the entity. Edge and segment
        // drags therefore move by the total drag from the grip origin.
        double dx = x - g.X, dy = y - g.Y;
        if (g.K == GripKind.Move)             // dời; nếu có cửa thì dựng lại tường chứa cửa
        {
            // When a moved entity hosts a door, the move and the wall rebuild form one Begin/End
            // edit, so a single undo reverts both. The finally ensures End runs even if the
            // rebuild throws.
            var em = KtModel.ExpandIfKt(ed.Doc, new[] { g.E });
            var hosts = KtEdit.DoorHosts(em);
            if (hosts.Count == 0) { ed.Move(em, dx, dy); return; }
            ed.Begin("Dời cửa");
            try { ed.Move(em, dx, dy); KtEdit.RebuildHosts(ed, hosts); } finally { ed.End(); }
            return;
        }
        switch (g.E)
        {
            // ---- Đường thẳng ----
            case Line l:
                ed.EditEntity(l, () =>
                {
                    if (g.K == GripKind.LineStart) l.StartPoint = new XYZ(x, y, l.StartPoint.Z);
                    else l.EndPoint = new XYZ(x, y, l.EndPoint.Z);
                }, "Kéo đầu đường thẳng");
                return;

            case Hatch hh:
            {
                if (g.K != GripKind.HatchVertex && g.K != GripKind.HatchEdge) return;
                int hs = Side(hh.Normal); if (hs == 0) return;
                // This decodes the pi·65536 + k index written by For.
                int pi = g.I / 65536, k = g.I % 65536;
                if (pi >= hh.Paths.Count) return;
                var path = hh.Paths[pi];
                bool vert = g.K == GripKind.HatchVertex;
                ed.EditEntity(hh, () =>
                {
                    if (path.Edges.Count == 1 && path.Edges[0] is Hatch.BoundaryPath.Polyline hp)
                    {
                        int m = hp.Vertices.Count; if (k >= m) return;
                        if (vert)
                        {
                            // The mouse X is multiplied by hs to convert back to OCS for a −Z
                            // hatch. Z is kept as it was.
                            var p1 = hp.Vertices[k]; hp.Vertices[k] = new XYZ(hs * x, y, p1.Z);
                        }
                        else
                        {
                            int k1 = (k + 1) % m;     // cạnh: dời cả hai đỉnh
                            var a = hp.Vertices[k]; var b = hp.Vertices[k1];
                            hp.Vertices[k] = new XYZ(a.X + hs * dx, a.Y + dy, a.Z);
                            hp.Vertices[k1] = new XYZ(b.X + hs * dx, b.Y + dy, b.Z);
                        }
                    }
                    else
                    {
                        var ls = path.Edges.OfType<Hatch.BoundaryPath.Line>().ToList();
                        int m = ls.Count; if (m != path.Edges.Count || k >= m) return;
                        // For line-edge paths, a neighbour's endpoint follows only if it still
                        // coincides, so gaps in open boundaries are not closed.
                        var L0 = ls[(k - 1 + m) % m]; var L1 = ls[k]; var L2 = ls[(k + 1) % m];
                        if (vert)
                        {
                            var np = new XY(hs * x, y);
                            if (Near(L0.End, L1.Start)) L0.End = np;
                            L1.Start = np;
                        }
                        else
                        {   // dời cạnh; đầu cạnh kề còn nối liền thì đi theo
                            var np = new XY(L1.Start.X + hs * dx, L1.Start.Y + dy);
                            var necc = new XY(L1.End.X + hs * dx, L1.End.Y + dy);
                            if (Near(L0.End, L1.Start)) L0.End = np;
                            if (Near(L2.Start, L1.End)) L2.Start = necc;
                            L1.Start = np;
                            L1.End = necc;
                        }
                    }
                }, vert ? "Kéo đỉnh hatch" : "Kéo cạnh hatch");
                return;
            }

            // ---- Khung nhìn: góc đối diện grip giữ nguyên làm mốc ----
            case Viewport vp:
            {
                double hw = vp.Width / 2, hhv = vp.Height / 2;
                double ocx = vp.Center.X, ocy = vp.Center.Y;
                double fx = g.I == 0 || g.I == 3 ? ocx + hw : ocx - hw;
                double fy = g.I == 0 || g.I == 1 ? ocy + hhv : ocy - hhv;
                double nw = System.Math.Abs(x - fx), nh = System.Math.Abs(y - fy);
                // A drag that collapses either side below 1e-6 is ignored.
                if (nw < 1e-6 || nh < 1e-6) return;
                ed.EditEntity(vp, () => ResizeViewport(vp, (x + fx) / 2, (y + fy) / 2, nw, nh), "Kéo cỡ khung nhìn");
                return;
            }

            // ---- Đa tuyến: đỉnh, cung (bulge qua điểm kéo), đoạn (dời hai đỉnh) ----
            case LwPolyline lw:
            {
                int ls = Side(lw.Normal);
                var vs = lw.Vertices; int n = vs.Count;
                if (g.K == GripKind.PolyVertex)
                {
                    // ls mirrors X back to OCS; the grip index is the vertex index.
                    ed.EditEntity(lw, () => vs[g.I].Location = new XY(ls * x, y), "Kéo đỉnh đa tuyến");
                    return;
                }
                if (g.K == GripKind.PolyArc)
                {
                    // The new bulge makes the arc pass through the mouse. Collinear or coincident
                    // positions give NaN and no edit.
                    double bu = BulgeThrough(vs[g.I].Location, vs[(g.I + 1) % n].Location, new XY(ls * x, y));
                    if (!double.IsNaN(bu))
                        ed.EditEntity(lw, () => vs[g.I].Bulge = bu, "Kéo cung đa tuyến");
                    return;
                }
                ed.EditEntity(lw, () =>
                {
                    var a = vs[g.I]; var b = vs[(g.I + 1) % n];
                    a.Location = new XY(a.Location.X + ls * dx, a.Location.Y + dy);
                    b.Location = new XY(b.Location.X + ls * dx, b.Location.Y + dy);
                }, "Kéo đoạn đa tuyến");
                return;
            }

            // ---- Cung tròn / đường tròn ----
            case Arc ar:
            {
                int ars = Side(ar.Normal);
                // The mouse is converted to OCS by mirroring X with the side sign before measuring
                // from the centre.
                double lx = ars * x - ar.Center.X, ly = y - ar.Center.Y;
                if (g.K == GripKind.ArcRadius)
                {
                    double r = System.Math.Sqrt(lx * lx + ly * ly);
                    if (r > 1e-9) ed.EditEntity(ar, () => ar.Radius = r, "Đổi bán kính cung");
                }
                else
                {
                    double a = System.Math.Atan2(ly, lx);
                    // Setting a start or end angle through Atan2 can make the arc span wrap
                    // through zero; For unwraps it again when it places the midpoint.
                    ed.EditEntity(ar, () => { if (g.K == GripKind.ArcStart) ar.StartAngle = a; else ar.EndAngle = a; }, "Kéo đầu cung");
                }
                return;
            }
            case Circle ci:
            {
                double cs = Side(ci.Normal);
                double lx2 = cs * x - ci.Center.X, ly2 = y - ci.Center.Y;
                double r = System.Math.Sqrt(lx2 * lx2 + ly2 * ly2);
                if (r > 1e-9) ed.EditEntity(ci, () => ci.Radius = r, "Đổi bán kính đường tròn");
                return;
            }

            // ---- INSERT: grip kết cấu hoặc grip tham số ----
            case Insert iv:
            {
                if (g.K == GripKind.KcPt)
                {
                    var note = KcMembers.ApplyGrip(ed, iv, g.I, x, y);
                    if (note != null) ed.AutoNote = note;   // thông báo không chặn
                    return;
                }
                var h = iv;
                if (g.K == GripKind.DynLinear)
                {
                    double v = DynValueAt(h, g.I, x, y, out var pp);
                    // Drags that give no value, or no change within 1e-9, create no undo step.
                    if (double.IsNaN(v) || pp == null || System.Math.Abs(v - pp.Value) < 1e-9) return;
                    PropModel.ApplyDyn(ed, h, dv => dv.Lin[g.I] = v,
                        "Kéo " + pp.Name + " = " + PropModel.F(v * pp.K));
                    return;
                }
                if (g.K == GripKind.DynRotate)
                {
                    double v = DynAngleAt(h, g.I, x, y, out var pp);
                    if (double.IsNaN(v) || pp == null || System.Math.Abs(v - pp.Value) < 1e-12) return;
                    PropModel.ApplyDyn(ed, h, dv => dv.Rot[g.I] = v,
                        "Xoay " + pp.Name + " = " + PropModel.F(v * 180 / System.Math.PI) + "°");
                    return;
                }
                if (g.K == GripKind.DynPoint)
                {
                    var pp = DynBlock.Props(h).FirstOrDefault(q => q.Id == g.I);
                    if (pp == null) return;
                    var loc = WorldToIns(h, x, y);
                    var np = new XY(loc.X, loc.Y);
                    // An unchanged point creates no undo step.
                    if (pp.Kind == DynBlock.PropKind.Point && np.Equals(pp.Pt)) return;
                    PropModel.ApplyDyn(ed, h, dv => SetFree(h, dv, g.I, np), "Kéo " + pp.Name);
                }
                return;
            }

            // ---- Kích thước: bán kính/đường kính dời chữ; thẳng/xoay theo DimGrip ----
            case Dimension dim:
                if (dim is DimensionRadius || dim is DimensionDiameter)
                {
                    // Each dimension edit rebuilds the dimension geometry inside the same edit, so
                    // the change and the regenerated block undo together.
                    ed.EditEntity(dim, () => { Grips.RadialGrip(dim, x, y); DimGen.Rebuild(dim); }, "Dời chữ kích thước");
                    return;
                }
                if (dim is DimensionAligned da)
                    ed.EditEntity(da, () => { DimGrip(da, g.K, x, y); DimGen.Rebuild(da); }, g.K == GripKind.DimText ? "Dời chữ kích thước"
                        : g.K == GripKind.DimLine ? "Dời đường kích thước" : "Kéo gốc gióng kích thước");
                return;

            // ---- MTEXT: grip bề rộng khung chữ ----
            case MText mt:
            {
                if (g.K != GripKind.MTextWidth) return;
                double w = MTextWidthAt(mt, x, y);
                // !(w > 0) also rejects NaN.
                if (!(w > 0)) return;
                ed.EditEntity(mt, () => mt.RectangleWidth = w, "Đổi bề rộng chữ nhiều dòng");
                return;
            }

            // ---- Ellipse: đầu trục lớn/nhỏ ----
            case Ellipse el:
                if (g.K != GripKind.EllipseAxis) return;
                ed.EditEntity(el, () => EllipseAxis(el, g.I, x, y), "Kéo trục elip");
                return;

            // ---- Spline: điểm fit / điểm điều khiển ----
            case Spline sp:
                if (g.K != GripKind.SplinePt) return;
                ed.EditEntity(sp, () => SplineMove(sp, g.I, x, y),
                    g.I >= 0 ? "Kéo điểm đi qua spline" : "Kéo điểm điều khiển spline");
                return;

            // ---- Polyline 2D ----
            case Polyline2D pl2:
            {
                if (g.K != GripKind.OldPolyVertex || g.I >= pl2.Vertices.Count) return;
                var pv2 = pl2.Vertices.ElementAt(g.I);
                int s2 = Side(pl2.Normal);
                ed.EditEntity(pl2, () => pv2.Location = new XYZ(s2 * x, y, pv2.Location.Z), "Kéo đỉnh đa tuyến");
                return;
            }

            // ---- Polyline 3D ----
            case Polyline3D pl3:
            {
                if (g.K != GripKind.OldPolyVertex || g.I >= pl3.Vertices.Count) return;
                var pv3 = pl3.Vertices.ElementAt(g.I);
                ed.EditEntity(pl3, () => pv3.Location = new XYZ(x, y, pv3.Location.Z), "Kéo đỉnh đa tuyến 3D");
                return;
            }

            // ---- MLINE: đỉnh ----
            case MLine ml:
                if (g.K != GripKind.MlinePt || g.I >= ml.Vertices.Count) return;
                ed.EditEntity(ml, () => MLineMove(ml, g.I, x, y), "Kéo đỉnh MLINE");
                return;

            // ---- MULTILEADER: đỉnh đường dẫn, nội dung ----
            case MultiLeader mld:
            {
                if (g.K == GripKind.MlVertex && mld.ContextData != null)
                {
                    // This decodes root·10000 + line·100 + point, the same packing For uses.
                    int ri = g.I / 10000, li = (g.I / 100) % 100, pi = g.I % 100;
                    var roots = mld.ContextData.LeaderRoots;
                    if (ri >= roots.Count || li >= roots[ri].Lines.Count
                        || pi >= roots[ri].Lines[li].Points.Count) return;
                    var ln = roots[ri].Lines[li];
                    ed.EditEntity(mld, () => ln.Points[pi] = new XYZ(x, y, ln.Points[pi].Z),
                        pi == 0 ? "Kéo đầu mũi tên MLEADER" : "Kéo đỉnh đường dẫn MLEADER");
                    return;
                }
                else if (g.K == GripKind.MlContent && mld.ContextData != null)
                {
                    var mlt = mld;
                    // Content moves by the total drag delta from the grip's recorded position.
                    ed.EditEntity(mlt, () => MLeaderOps.MoveContent(mlt.ContextData, dx, dy),
                        "Dời nội dung MLEADER");
                }
                return;
            }
        }
    }
}
