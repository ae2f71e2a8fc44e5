/*
 * Builds the entity that a drawing command is about to create at the cursor, draws translucent
 * previews of it, and runs the start and finish steps of several local commands. DimAt, RadAt and
 * AngAt read the points and options that earlier clicks stored in controller fields. They return a
 * new Dimension, or null when the input is degenerate. DrawDimPreview picks one of them by mode,
 * or edits a gripped dimension for a moment, then passes the entities from DimGen.Build to
 * DrawGhost. The pick helpers find the segment of a Line, Arc, Circle or LwPolyline nearest a
 * world point. Wall creation and door-host rebuilding are wrapped in Ed.Begin/Ed.End so each
 * undoes as one step.
 */
using ACadSharp.Entities;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

public sealed partial class EditController
{
    // ---------------- xây của lệnh ----------------

    Dimension DimAt(double x, double y)
    {
        Dimension d;
        // LIN uses the fixed rotation dimRot when it is set; otherwise KtDims.AutoRotation chooses
        // one from the two points, the cursor and the UCS angle. ALI passes the same points to
        // KtDims.Aligned.
        if (dimKind == "LIN")
            d = KtDims.Linear(dimA, dimB, x, y, dimRot ?? KtDims.AutoRotation(dimA, dimB, x, y, Ucs.Ang));
        else if (dimKind == "ALI")
            d = KtDims.Aligned(dimA, dimB, x, y);
        else
        {   // CONT/BASE: thanh đo mới bám thanh vừa ghi, giữ góc nghiêng, lệch đúng một hàng
            // Any other kind continues from the last dimension written. The cast relies on dimLast
            // being a DimensionAligned, which DimensionLinear derives from in ACadSharp.
            if (!DimUsable(dimLast)) return null;
            var last = (DimensionAligned)dimLast;
            var p2 = new CSMath.XYZ(x, y, 0);
            // A linear dimension keeps its own Rotation; an aligned one takes the direction
            // FirstPoint→SecondPoint. For example, (0,0) and (0,5) give π/2.
            double rot = dimLast is DimensionLinear lin ? lin.Rotation : Math.Atan2(last.SecondPoint.Y - last.FirstPoint.Y, last.SecondPoint.X - last.FirstPoint.X);
            // CONT chains from the previous second point, while BASE measures again from the
            // stored baseline start dimBaseP1.
            var p1 = dimKind == "CONT" ? last.SecondPoint : dimBaseP1;
            // A cursor on p1 would measure zero length, so no dimension is built.
            if (Math.Abs(p1.X - x) < 1e-9 && Math.Abs(p1.Y - y) < 1e-9) return null;
            // CONT keeps the previous dimension line position; only BASE moves it below.
            var pt = last.DefinitionPoint;
            if (dimKind == "BASE")
            {
                // BASE moves the line one row spacing further out, along the direction from
                // SecondPoint to DefinitionPoint. When those points coincide, the perpendicular
                // (−sin rot, cos rot) is used instead; with rot 0 and spacing 10 the line moves
                // +10 in Y.
                double sp = KtDims.RowSpacing(last);
                double vx = last.DefinitionPoint.X - last.SecondPoint.X, vy = last.DefinitionPoint.Y - last.SecondPoint.Y, vl = Math.Sqrt(vx * vx + vy * vy);
                if (vl < 1e-9) { vx = -Math.Sin(rot); vy = Math.Cos(rot); vl = 1; }
                pt = new CSMath.XYZ(pt.X + vx / vl * sp, pt.Y + vy / vl * sp, 0);
            }
            d = KtDims.Linear(p1, p2, pt.X, pt.Y, rot);
        }
        // The KtDims builders may return null, and that is passed on to the caller.
        if (d == null) return null;
        // Override text is applied only to LIN and ALI, so chained and baseline dimensions keep
        // their measured value.
        if (dimText != null && (dimKind == "LIN" || dimKind == "ALI")) d.Text = dimText;
        d.Style = dimStyle; d.Layer = dimLayer;
        return d;
    }

    Dimension RadAt(double x, double y)
    {
        // A radius of zero or less, such as before an arc is picked, gives no dimension.
        if (radR <= 0) return null;
        // The last argument makes a diameter dimension when the command kind is DIA.
        var d = KtDims.Radial(radC, radR, x, y, dimKind == "DIA");
        if (dimText != null) d.Text = dimText;
        d.Style = dimStyle; d.Layer = dimLayer;
        return d;
    }

    Dimension AngAt(double x, double y)
    {
        var v = new CSMath.XYZ(x, y, 0);
        Dimension d;
        if (ang3)
        {
            // In three-point mode a cursor exactly on the vertex gives no angle. Two-line mode
            // needs both picked lines to be present.
            if (angV.Equals(v)) return null;
            d = KtDims.Angular3(angV, angP1, angP2, v);
        }
        else if (angL1 != null && angL2 != null)
            d = KtDims.Angular2(angL1[0], angL1[1], angL2[0], angL2[1], v);
        else return null;
        if (dimText != null) d.Text = dimText;
        d.Style = dimStyle; d.Layer = dimLayer;
        return d;
    }

    /// <summary>Đoạn thẳng phẳng của thực thể (Line, hoặc phân đoạn LwPolyline gần dời); null nếu không đo được.</summary>
    static CSMath.XYZ[] LineSegOf(Entity e, double wx, double wy)
    {
        // A Line is returned as it is, flattened to z = 0. For an LwPolyline, the nearest segment
        // by Dist is chosen, and ties keep the lower index.
        if (e is Line l) return [new(l.StartPoint.X, l.StartPoint.Y, 0), new(l.EndPoint.X, l.EndPoint.Y, 0)];
        if (e is not LwPolyline pl) return null;
        var segs = Curves.Of(e, out _);
        if (segs == null) return null;
        int best = -1; double bd = double.MaxValue;
        for (int i = 0; i < segs.Count; i++) { double d = segs[i].Dist(wx, wy); if (d < bd) { bd = d; best = i; } }
        // best stays −1 when there are no segments. An arc segment is rejected because only
        // straight spans can be measured.
        if (best < 0 || segs[best].IsArc) return null;
        return [new(segs[best].X0, segs[best].Y0, 0), new(segs[best].X1, segs[best].Y1, 0)];
    }

    /// <summary>Đỉnh và hai đầu của cung gần dời (cho đo góc vùng Arc).</summary>
    static bool ArcEnds(Entity e, double wx, double wy, out CSMath.XYZ c, out CSMath.XYZ p1, out CSMath.XYZ p2)
    {
        // The outputs are zeroed first so that callers get defined values when the method returns
        // false.
        c = p1 = p2 = CSMath.XYZ.Zero;
        if (e is not Arc && e is not LwPolyline) return false;
        var segs = Curves.Of(e, out _);
        if (segs == null) return false;
        int best = -1; double bd = double.MaxValue;
        // Only arc segments compete; straight polyline spans are skipped even when they are
        // nearer.
        for (int i = 0; i < segs.Count; i++)
            if (segs[i].IsArc) { double d = segs[i].Dist(wx, wy); if (d < bd) { bd = d; best = i; } }
        if (best < 0) return false;
        var s = segs[best];
        c = new CSMath.XYZ(s.Cx, s.Cy, 0);
        var A = new CSMath.XYZ(s.X0, s.Y0, 0); var B = new CSMath.XYZ(s.X1, s.Y1, 0);
        // A negative Sw swaps the ends, so Angular3 gets them in the order that a non-negative
        // sweep would give.
        if (s.Sw >= 0) { p1 = A; p2 = B; } else { p1 = B; p2 = A; }
        return true;
    }

    /// <summary>Tâm và bán kính của cung/vòng gần dời (cho Radial).</summary>
    static bool ArcOf(Entity e, double wx, double wy, out CSMath.XYZ c, out double r)
    {
        c = CSMath.XYZ.Zero; r = 0;
        // Only a Circle or an LwPolyline is accepted. A near-zero radius still counts as failure,
        // even though c has already been set.
        if (e is not Circle && e is not LwPolyline) return false;
        var segs = Curves.Of(e, out _);
        if (segs == null || segs.Count == 0) return false;
        int best = -1; double bd = double.MaxValue;
        for (int i = 0; i < segs.Count; i++)
            if (segs[i].IsArc) { double d = segs[i].Dist(wx, wy); if (d < bd) { bd = d; best = i; } }
        if (best < 0) return false;
        c = new CSMath.XYZ(segs[best].Cx, segs[best].Cy, 0); r = segs[best].R;
        return r > 1e-9;
    }

    /// <summary>Đoạn thẳng của thực thể để dời: Line + cung tròn phẳng: đủ dựng đường song song.</summary>
    static CSMath.XYZ[] PickSeg(Entity e, double wx, double wy)
    {
        if (e is Line l) return [new(l.StartPoint.X, l.StartPoint.Y, 0), new(l.EndPoint.X, l.EndPoint.Y, 0)];
        // Arcs are accepted only with a normal of exactly +Z. The chord is returned, built from
        // the start and end angles; centre (0,0), r 2 and angles 0 and π/2 give (2,0) and (0,2).
        if (e is Arc a && a.Normal.Z > 0 && Math.Abs(a.Normal.X) < 1e-12 && Math.Abs(a.Normal.Y) < 1e-12)
        {
            var c = a.Center; double r = a.Radius;
            return [new(c.X + r * Math.Cos(a.StartAngle), c.Y + r * Math.Sin(a.StartAngle), 0), new(c.X + r * Math.Cos(a.EndAngle), c.Y + r * Math.Sin(a.EndAngle), 0)];
        }
        if (e is LwPolyline pl && pl.Normal.Z > 0 && Math.Abs(pl.Normal.X) < 1e-12 && Math.Abs(pl.Normal.Y) < 1e-12)
        {   /* vz 3.26: Offset trên đoạn gần dời của polyline */
            var segs = Curves.Of(pl, out _);
            if (segs == null || segs.Count == 0) return null;
            // best can start at 0 here because the list was checked to be non-empty. At(0) and
            // At(1) give the segment's end points, so an arc span also becomes its chord.
            int best = 0; double bd = double.MaxValue;
            for (int i = 0; i < segs.Count; i++) { double d = segs[i].Dist(wx, wy); if (d < bd) { bd = d; best = i; } }
            var q0 = segs[best].At(0); var q1 = segs[best].At(1);
            return [new(q0.X, q0.Y, 0), new(q1.X, q1.Y, 0)];
        }
        return null;
    }

    /// <summary>Ghost lệnh: Line, Arc, Solid, nét khối của Insert (LwPolyline + Line) và MText, vẽ cùng một màu.</summary>
    internal static void DrawGhost(SKCanvas c, ViewXf v, SKPaint st, SKPaint fl, SKFont font, IEnumerable<Entity> ents, SKColor col)
    {
        // The caller's paints are changed in place: solid stroke, width 1.2, and one colour for
        // both stroke and fill.
        st.Color = col; st.StrokeWidth = 1.2f; st.PathEffect = null;
        fl.Color = col;
        foreach (var e in ents)
        {
            if (e is Line l) c.DrawLine(v.Sx(l.StartPoint.X), v.Sy(l.StartPoint.Y), v.Sx(l.EndPoint.X), v.Sy(l.EndPoint.Y), st);
            else if (e is Arc a)
            {
                var segs = Curves.Of(a, out _);
                DrawSegs(c, v, st, segs);
            }
            else if (e is Solid s) using (var p = new SKPath()) { p.MoveTo(v.Sx(s.FirstCorner.X), v.Sy(s.FirstCorner.Y)); p.LineTo(v.Sx(s.SecondCorner.X), v.Sy(s.SecondCorner.Y)); p.LineTo(v.Sx(s.ThirdCorner.X), v.Sy(s.ThirdCorner.Y)); p.Close(); c.DrawPath(p, fl); }
            else if (e is Insert ins && ins.Block != null)
            {
                // T maps block coordinates to the screen by subtracting the block base point,
                // scaling, rotating by the insert rotation and adding the insert point. With base
                // (0,0), scale 1, rotation π/2 and insert (10,0), the point (1,0) maps to world
                // (10,1).
                double ca = Math.Cos(ins.Rotation), sa = Math.Sin(ins.Rotation);
                SKPoint T(double x, double y)
                {
                    double lx = (x - ins.Block.BlockEntity.BasePoint.X) * ins.XScale, ly = (y - ins.Block.BlockEntity.BasePoint.Y) * ins.YScale;
                    return new SKPoint(v.Sx(ins.InsertPoint.X + ca * lx - sa * ly), v.Sy(ins.InsertPoint.Y + sa * lx + ca * ly));
                }
                foreach (var q in ins.Block.Entities)
                    switch (q)
                    {
                        // Only LwPolyline and Line members of the block are drawn, as straight
                        // lines between consecutive vertices.
                        case LwPolyline p: for (int i = 0; i + 1 < p.Vertices.Count; i++) c.DrawLine(T(p.Vertices[i].Location.X, p.Vertices[i].Location.Y), T(p.Vertices[i + 1].Location.X, p.Vertices[i + 1].Location.Y), st); break;
                        case Line ln: c.DrawLine(T(ln.StartPoint.X, ln.StartPoint.Y), T(ln.EndPoint.X, ln.EndPoint.Y), st); break;
                    }
            }
            else if (e is MText m)
            {
                // MText is drawn as a text primitive centred on its insert point, with the
                // rotation converted from radians to degrees.
                var txt = new Prim { Kind = PrimKind.Text, Text = m.PlainText, X = m.InsertPoint.X, Y = m.InsertPoint.Y, Height = m.Height, RotDeg = m.Rotation * 180 / Math.PI, Ha = 'c', Va = 'm', Color = col };
                SceneRenderer.DrawPrim(c, txt, v, st, fl, null, font, null, 0, 0);
            }
        }
    }

    /// <summary>Vẽ bóng mờ XEM TRƯỚC dim đang nhập theo con trỏ.</summary>
    void DrawDimPreview(SKCanvas c, ViewXf v, SKPaint st, SKPaint fl, SKFont font)
    {
        // Nothing is drawn while the cursor is outside the view.
        if (!cursorIn) return;
        Dimension d;
        if (mode == Mode.DimAngLoc) d = AngAt(px, py);
        else if (mode == Mode.DimRadLoc) d = RadAt(px, py);
        else if (mode == Mode.Grip && hotGrip?.E is DimensionRadius or DimensionDiameter && hotGrip.E.Document == Ed.Doc)
        {   /* nấn grip bất kỳ đang di bài xem trước theo hot cursor */
            // The live radial or diameter dimension is moved by the grip only long enough to build
            // it. The finally block puts back the angle vertex, definition point and text point
            // even if the build throws.
            var rd = (Dimension)hotGrip.E;
            var rvv = rd is DimensionRadius rr ? rr.AngleVertex : ((DimensionDiameter)rd).AngleVertex;
            var apt = rd.DefinitionPoint; var asp = rd.TextMiddlePoint; DimGen.Result ra = null; string arsn;
            try { Grips.RadialGrip(rd, px, py); ra = DimGen.Build(rd, out arsn); }
            finally { if (rd is DimensionRadius r1) r1.AngleVertex = rvv; else ((DimensionDiameter)rd).AngleVertex = rvv; rd.DefinitionPoint = apt; rd.TextMiddlePoint = asp; }
            if (ra != null) DrawGhost(c, v, st, fl, font, ra.Ents, GhostCol);
            return;
        }
        else if (mode == Mode.DimLoc || mode == Mode.DimNext) d = DimAt(px, py);
        else if (mode == Mode.Grip && hotGrip != null)
        {   /* nấn grip di dim: bản sao AutoCAD lên bóng mờ, trả lại đúng nháp */
            // Only aligned-type dimensions of the current document are previewed. Every field that
            // DimGrip may change is saved first, then restored in finally.
            if (!(hotGrip.E is DimensionAligned da) || da.Document != Ed.Doc) return;
            var p1 = da.FirstPoint; var p2 = da.SecondPoint;
            var d2 = da.DefinitionPoint; var tm = da.TextMiddlePoint; bool user = da.IsTextUserDefinedLocation;
            DimGen.Result r = null; string rsn;
            try { Grips.DimGrip(da, hotGrip.K, px, py); r = DimGen.Build(da, out rsn); }   //vz 7.20: grip lệch choán TextMiddlePoint
            finally { da.FirstPoint = p1; da.SecondPoint = p2; da.DefinitionPoint = d2; da.TextMiddlePoint = tm; da.IsTextUserDefinedLocation = user; }
            if (r != null) DrawGhost(c, v, st, fl, font, r.Ents, GhostCol);
            return;
        }
        else return;
        // New dimensions are built against Ed.Doc, while gripped ones use the build overload
        // without a document.
        var rs = d == null ? null : DimGen.Build(d, Ed.Doc, out _);
        if (rs != null) DrawGhost(c, v, st, fl, font, rs.Ents, GhostCol);
    }

    public void StartFurn(DoorSample s)
    {
        if (Ed == null || s == null) return;
        // A running command is finished before furniture placement starts.
        if (mode != Mode.Idle) Finish();
        FurnSample = s;
        // The preview segments are computed once per start and reused while the cursor moves.
        furnSegs = KtDoors.PreviewSegs(s, 4000);
        cmd = lastCmd = "FURN"; mode = Mode.FurnPoint; Message = ""; UpdatePrompt();
    }

    void PlaceFurn(double rot)
    {
        var err = KtDoors.PlaceBlock(Ed, FurnSample, furnX, furnY, rot, out _);
        Note(err ?? "Đã chèn " + FurnSample.Name + (rot != 0 ? ", góc " + F(rot * 180 / Math.PI) + "°" : "") + " — đặt tiếp, Enter = xong");
        // The mode goes back to FurnPoint, so the same sample can be placed again until Enter.
        mode = Mode.FurnPoint; gripsDirty = true; UpdatePrompt();
    }

    // ---------------- cửa ----------------

    public void StartDoor(DoorSample s, DoorOpts o)
    {
        if (Ed == null || s == null) return;
        if (mode != Mode.Idle) Finish();
        DoorSample = s; DoorOpts = o; lastDoor = null;
        cmd = lastCmd = "DOOR"; mode = Mode.DoorPick; Message = ""; UpdatePrompt();
    }

    /// <summary>Bấm trên tường: đặt cửa vào tường tìm được quanh điểm bấm.</summary>
    void PlaceDoor(double x, double y)
    {
        // The search radius is the pick tolerance in pixels turned into world units by dividing by
        // View.K, and never less than 300.
        double r = Math.Max(300, 2 * PickPx * Tol / View.K);
        // Reference equality collects each owning entity once, even when several indexed
        // primitives share one owner.
        var cand = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        Index.Query(x - r, y - r, x + r, y + r, p => { if (p.Owner is Entity oe) cand.Add(oe); });
        var host = KtDoors.WallAt(Ed.Doc, cand, x, y, r);
        if (host == null) { Note("Không thấy tường KT (KT-TUONG / KT-HATCH lõi) tại điểm bấm"); return; }
        var err = KtDoors.Place(Ed, DoorSample, DoorOpts, host, x, y, out var door);
        if (err != null) { Note("Chưa đặt được cửa: " + err); return; }
        lastDoor = door; gripsDirty = true;
        var kv = Kx.Values(door, "KT_DOOR");
        // The code and width are shown only when the door has KT_DOOR values; index 0 is the code
        // and index 1 the width.
        Note("Đã đặt " + DoorSample.Name + (kv.Count > 0 ? " — mã " + kv[0] + ", rộng " + F(Convert.ToDouble(kv[1])) : "") + " (H lật hướng mở, B lật bản lề)");
        UpdatePrompt();
    }

    // ---------------- lệnh cục bộ ----------------

    void RunSelCmd(string c, List<Entity> sel)
    {
        // NTUONG runs the wall join with the current join settings; any other command cuts walls
        // by columns.
        string msg = c == "NTUONG" ? KtJoin.Run(Ed, sel, JoinMat, JoinGap, JoinAngle) : KtColumns.CutWalls(Ed, sel);
        Ed.Selection.RemoveWhere(e => e.Document != Ed.Doc);
        Ed.Selection.Clear(); SelectionChanged?.Invoke();
        cmd = null; mode = Mode.Idle; gripsDirty = true; lastCmd = c;
        Note(msg); UpdatePrompt(); FireEnded(c);
    }

    // ---------------- tường online + tùy chọn (vz 3.16) ----------------

    bool WallOption(string t)
    {
        // The first character selects the option and the rest, trimmed, is its argument.
        var u = t.ToUpperInvariant();
        string arg = t.Substring(1).Trim();
        // A width, plaster or material value typed while a named wall type is attached detaches
        // that type and clears its name, so the wall becomes a custom one.
        if ((u[0] == 'D' || u[0] == 'V' || u[0] == 'M') && Wall.Type != null && arg.Length > 0) { Wall.Detach(); KtWallTypes.Current = ""; }   //kiểu + tham số = kiểu tuỳ biến
        switch (u[0])
        {
            case 'K':                               //kiểu tường — tên hoặc số trong danh mục
                {
                    WallType ty = null;
                    if (arg.Length == 0)
                    {
                        if (KtWallTypes.UseDialog)  //vz 3.33: ưu tiên hộp thoại chọn kiểu qua KtWallTypes.DialogHook
                        {
                            string nm = KtWallTypes.DialogHook.Invoke(Ed, true);
                            if (nm == null) { UpdatePrompt(); return true; }   //huỷ hộp thoại = giữ nguyên kiểu, không in danh mục
                            ty = KtWallTypes.Get(Ed.Doc, nm);
                        }
                        else
                        {
                            var all = KtWallTypes.All(Ed.Doc);
                            // The list is numbered from 1, which matches the K<number> form shown
                            // in the hint.
                            Note("Kiểu tường: " + string.Join(" · ", all.Select((x, i) => (i + 1) + ". " + x.Name + " (" + F(x.Total) + ")")) + " — gõ K<số> hoặc K<tên>");
                            return true;
                        }
                    }
                    else ty = KtWallTypes.Find(Ed.Doc, arg);
                    if (ty == null) { Note("Không có kiểu tường \"" + arg + "\" — gõ K để xem danh sách"); return true; }
                    Wall.Type = ty; KtWallTypes.Current = ty.Name;
                    Note("Kiểu tường: " + ty.Name + " — " + ty.Describe()); UpdatePrompt(); return true;
                }
            case 'N':                               //bật/tắt tự nối tường
                // N with an argument is not an option, so the method returns false.
                if (arg.Length != 0) break;
                KtWallTypes.AutoJoinOn = !KtWallTypes.AutoJoinOn;
                Note(KtWallTypes.AutoJoinOn ? "Tự nối tường: bật (tường mới hợp với tường chạm nó)" : "Tự nối tường: tắt");
                UpdatePrompt(); return true;
            case 'D': if (Num(arg, out double d) && d > 0) { Wall.Width = d; Note("Dày tường " + F(d)); return true; } break;
            // Justification cycles through 0, 1 and 2.
            case 'J': if (arg.Length == 0) { Wall.Just = (Wall.Just + 1) % 3; Note("Căn " + WallOpts.JustNames[Wall.Just]); return true; } break;
            case 'V':
                {
                    int sd = 0; var vs = arg.ToUpperInvariant();
                    // For example, "V15T" gives plaster 15 on the left only, and "V0" turns
                    // plaster off.
                    if (vs.EndsWith("T")) { sd = 1; vs = vs[..^1]; } else if (vs.EndsWith("P")) { sd = 2; vs = vs[..^1]; }   //T=trái, P=phải, thiếu = cả hai
                    if (Num(vs.Trim(), out double vv) && vv >= 0) { Wall.Plaster = vv; Wall.PlasterSides = sd; Note(vv > 0 ? "Vữa " + F(vv) + (sd == 1 ? " bên trái" : sd == 2 ? " bên phải" : " hai phía") : "Không vữa"); return true; }
                    break;
                }
            case 'M':
                // Without an argument the material cycles through 0–6. A typed value must be a
                // whole number from 0 to 6.
                if (arg.Length == 0) { Wall.Material = (Wall.Material + 1) % 7; Note("Hatch " + WallOpts.MatNames[Wall.Material]); return true; }
                if (Num(arg, out double m) && m >= 0 && m <= 6 && m == Math.Floor(m)) { Wall.Material = (int)m; Note("Hatch " + WallOpts.MatNames[Wall.Material]); return true; }
                break;
            case 'F': if (arg.Length > 0) { Wall.Floor = arg; Note("Tầng " + arg); return true; } break;
            case 'H': if (Num(arg, out double hh) && hh > 0) { Wall.Height = hh; Note("Cao " + F(hh)); return true; } break;
        }
        // false tells the caller that the text was not a wall option.
        return false;
    }

    void MakeWall(bool closed)
    {
        // A closed wall needs three points and an open one needs two. Too few points for an open
        // wall just ends the command without a message.
        if (wallPts.Count < (closed ? 3 : 2))
        {
            if (closed) { Note("Cần ít nhất 3 điểm để khép kín"); return; }
            wallPts.Clear(); Finish(); return;
        }
        string err, join = null;
        List<Entity> made;
        Ed.Begin("Vẽ tường");
        try
        {
            err = KtWalls.Make(Ed, wallPts, closed, Wall, out made);
            if (err == null && KtWallTypes.AutoJoinOn)   //nối liền mạch: chỉnh tường CŨ theo tường vừa tạo, cùng một thao tác Undo được
            {
                string prev = Ed.LastNote;               //giữ dòng ghi của lệnh vẽ tường
                try { join = KtWallTypes.AutoJoin(Ed, made.FirstOrDefault(KtModel.IsWall)); }
                catch (Exception je) { join = "chưa tự nối được (" + je.Message + ")"; }
                Ed.LastNote = prev;
            }
        }
        finally { Ed.End(); }
        // The error is reported only after Ed.End, so the undo group is closed first.
        if (err != null) { Note("Chưa tạo tường: " + err); return; }
        Note(Ed.LastNote + " — " + made.Count + " đối tượng" + (join != null ? "; " + join : ""));
        wallPts.Clear(); Finish();
    }

    // ---------------- DT vẽ chữ ----------------

    void StartContent(double rot)
    {
        // The last text height is saved and the typed line is reset before the overlay is asked to
        // redraw.
        txtRot = rot; lastTxtH = txtH; liveText = ""; mode = Mode.TxtContent; UpdatePrompt(); OverlayChanged?.Invoke();
    }

    void PutText(string s)
    {
        // An empty line ends the command.
        if (s.Length == 0) { SingleLineText = false; Finish(); return; }
        Ed.AddText(s, txtX, txtY, txtH, txtRot, TxtJustify);
        Ed.Rename("Viết chữ");
        if (SingleLineText) { SingleLineText = false; Finish(); return; }   //Enter = Xuống dòng kết thúc TEXT
        double step = 1.5 * txtH; //dòng sau, y giảm, chỉ dọc theo góc xoay
        // The next line moves 1.5 × height at right angles to the text direction. At rot 0 it
        // moves by (0, −1.5h); at π/2 it moves by (1.5h, 0).
        double dx = step * Math.Sin(txtRot), dy = -step * Math.Cos(txtRot);
        txtX += dx; txtY += dy;
        // The second justification point moves by the same amount, so aligned or fitted text keeps
        // its span.
        if (txtHasP2) { txtX2 += dx; txtY2 += dy; }
        liveText = "";
        Note("Đã viết \"" + s + "\" — gõ dòng tiếp theo hoặc Enter để xong");
        OverlayChanged?.Invoke();
    }

    // ---------------- di — góc — co ----------------

    /// <summary>Gặp cửa Insert thì bọc thao tác cùng việc dựng lại tường chủ thành MỘT lần Undo. Trả dòng ghi nối; lỗi vẫn đóng lịch sử rồi ném tiếp.</summary>
    string WithDoors(IEnumerable<Entity> ents, string name, Action op)
    {
        // When auto-rebuild is off or no door hosts are found, op runs without its own undo group.
        var hosts = KtEdit.AutoRebuild ? KtEdit.DoorHosts(ents) : new List<ulong>();
        if (hosts.Count == 0) { op(); return ""; }
        Ed.Begin(name);
        int n;                                   //dựng lại trước khi chốt
        // Hosts are rebuilt inside the same group as op. If op throws, Ed.End still runs and the
        // exception is passed on.
        try { op(); n = KtEdit.RebuildHosts(Ed, hosts); }
        finally { Ed.End(); }
        return n > 0 ? " — dựng lại " + n + " tường có cửa" : "";
    }

    void DoMove(double dx, double dy)
    {
        var note = WithDoors(cmdSel, "Dời " + cmdSel.Count + " đối tượng", () => Ed.Move(cmdSel, dx, dy));
        // The invariant culture keeps a dot as the decimal separator, with at most three decimals,
        // so 12.5 is shown as "12.5".
        Note(Ed.LastNote + string.Format(System.Globalization.CultureInfo.InvariantCulture, " (dx {0:0.###}, dy {1:0.###})", dx, dy) + note);
        Finish();
    }
}
