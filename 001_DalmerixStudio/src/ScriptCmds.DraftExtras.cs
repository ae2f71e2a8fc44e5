/*
 * Drafting commands written as iterators: each yields an Ask prompt, and after it resumes it reads
 * the answer from c.R, where None means the user cancelled. They cover joining open curves into
 * polylines, setting object snap, recolouring a block's contents, equalising and aligning
 * dimension extension lines, offsetting to both sides, repeated purging and one-axis scaling.
 * Edits go through c.Ed: either a Begin/End pair, EditProps or RunFn with an undo lambda. Defaults
 * the user typed last time are kept with c.Mem/SetMem under short keys.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Lệnh tuỳ biến (nhánh Draft) — phần lớn là lệnh AutoCAD người dùng hay dùng không có sẵn.</summary>
public static partial class ScriptCmds {
    /// <summary>Nối các đường hở thành pline. Đường nối nhau giữ NGUYÊN độ cong (bulge từ
    /// LINE→Pline…); tập gồm cả cung rời (không nối vào lưới) thì thành các pline riêng từng cụm.</summary>
    static IEnumerable<Ask> JoinPlineCmd(ScriptCtx c) {
        yield return c.Select("chọn các LINE / ARC / PLINE cần nối thành Pline");
        if (c.R.None || c.R.Sel == null) yield break;
        // Only lines, arcs and open lightweight polylines are kept; closed polylines and every
        // other type are silently dropped from the selection.
        var open = c.R.Sel.Where(e => e is Line || e is Arc || e is LwPolyline { IsClosed: false }).ToList();
        if (open.Count == 0) { c.Note("Không có đường hở trong tập chọn"); yield break; }
        // Each entity's Seg list is computed once and reused for every endpoint test.
        var segsOf = open.ToDictionary(e => e, e => Curves.Of(e, out _)!);
        var rest = new List<Entity>(open); var outs = new List<Entity>(); var consumed = new List<Entity>();
        // Greedy clustering: the first remaining entity seeds a chain, and the inner loop repeats
        // full passes over the rest until a pass attaches nothing.
        while (rest.Count > 0) {
            // The seed's list is copied so that growing the chain never changes the list stored in
            // segsOf.
            var chain = new List<Seg>(segsOf[rest[0]]);
            var seed = rest[0]; consumed.Add(rest[0]); rest.RemoveAt(0);
            var grp = new List<Entity> { seed };
            var grow = true;
            while (grow) {
                grow = false;
                // Iterates over a snapshot because matched entities are removed from rest inside
                // the loop.
                foreach (var e in rest.ToList()) {
                    var s = segsOf[e]; Seg a0 = s[0], b1 = s[^1], c0 = chain[0], c1 = chain[^1];
                    // Endpoints match when both X and Y differ by at most JoinTol, a square window
                    // rather than a circular distance.
                    bool eq(double x1, double y1, double x2, double y2) => Math.Abs(x1 - x2) <= JoinTol && Math.Abs(y1 - y2) <= JoinTol;
                    // Four cases are tried in order, and the first one that matches wins. If the
                    // chain end meets the piece start, the piece is appended. If the chain end
                    // meets the piece end, it is appended reversed. If the chain start meets the
                    // piece end, it is prepended. If the chain start meets the piece start, it is
                    // prepended reversed.
                    if (eq(c1.X1, c1.Y1, a0.X0, a0.Y0)) chain.AddRange(s);
                    else if (eq(c1.X1, c1.Y1, b1.X1, b1.Y1)) chain.AddRange(Rev(s));
                    else if (eq(c0.X0, c0.Y0, b1.X1, b1.Y1)) chain.InsertRange(0, s);
                    else if (eq(c0.X0, c0.Y0, a0.X0, a0.Y0)) chain.InsertRange(0, Rev(s));
                    else continue;
                    rest.Remove(e); grp.Add(e); consumed.Add(e); grow = true;
                }
            }
            // Một pline đứng riêng, không nối với gì → giữ nguyên; cụm có nối thì thành pline mới.
            if (grp.Count < 2 && seed is LwPolyline) { consumed.Remove(seed); continue; }
            var pl = new LwPolyline();
            // Each segment contributes one vertex at its start, carrying that segment's bulge.
            foreach (var s in chain) pl.Vertices.Add(new LwPolyline.Vertex(new XY(s.X0, s.Y0)) { Bulge = s.BulgeValue });
            var lastS = chain[^1];
            // For example, four lines forming a square give four vertices and a closed flag. An
            // open chain needs the extra end vertex instead.
            var closed = Math.Abs(lastS.X1 - chain[0].X0) <= JoinTol && Math.Abs(lastS.Y1 - chain[0].Y0) <= JoinTol;
            if (!closed) pl.Vertices.Add(new LwPolyline.Vertex(new XY(lastS.X1, lastS.Y1)));
            pl.IsClosed = closed;
            // Layer, colour, linetype, lineweight and linetype scale come from the seed only, not
            // from the other members of the group.
            pl.Layer = seed.Layer; pl.Color = seed.Color; pl.LineType = seed.LineType;
            pl.LineWeight = seed.LineWeight; pl.LineTypeScale = seed.LineTypeScale;
            outs.Add(pl);
        }
        // This is reached only when every cluster was a lone polyline.
        if (outs.Count == 0) { c.Note("Không có gì để nối"); yield break; }
        c.Ed.Begin("Nối thành Pline");
        // Deletion and addition sit inside one Begin/End bracket, and finally makes sure End runs
        // even if one of them throws.
        try { c.Ed.Delete(consumed); c.Ed.AddEntities(outs, "Nối thành Pline"); }
        finally { c.Ed.End(); }
        c.Note("Đã nối " + consumed.Count + " đối tượng thành " + outs.Count + " Pline");
    }
    /// <summary>
    /// Reverses both the order of the segments and the direction of each one. An arc with A0=0 and
    /// Sw=π/2 becomes A0=π/2 and Sw=−π/2, which is the same arc traced backwards.
    /// </summary>
    static List<Seg> Rev(List<Seg> s) {
        var r = new List<Seg>();
        for (var i = s.Count - 1; i >= 0; i--) {
            var d = s[i];
            r.Add(d.IsArc ? Seg.Arc(d.Cx, d.Cy, d.R, d.A0 + d.Sw, -d.Sw) : Seg.Line(d.X1, d.Y1, d.X0, d.Y0));
        }
        return r;
    }

    /// <summary>
    /// Sets the snap mode, switches snapping on and raises the change notification. It asks
    /// nothing, so the iterator ends at once.
    /// </summary>
    static IEnumerable<Ask> OsnapSet(ScriptCtx c, int mode, string label) {
        c.C.OsMode = mode; c.C.SnapOn = true; c.C.RaiseAidsChanged();
        c.Note("Truy bắt điểm: " + label);
        yield break;
    }

    /// <summary>Đổi màu mọi đối tượng trong block của block INSERT đã chọn. Record của block (và của
    /// mọi bản chèn) cùng đỏi sang — ByBlock ăn theo màu chèn nên rất hữu ích để tinh chỉnh nét in.</summary>
    static IEnumerable<Ask> BlockColorCmd(ScriptCtx c) {
        // The validator returns null to accept a pick, or a message to reject it.
        yield return c.Pick("chọn block cần đổi màu", e => e is Insert ? null : "Chọn một block");
        if (c.R.None || c.R.Ent is not Insert ins || ins.Block is not BlockRecord br) yield break;
        yield return c.Text("màu mới (1–255, ByBlock, ByLayer)", "ByBlock"); if (c.R.None) yield break;
        // A blank answer falls back to ByBlock.
        if (!PropModel.ParseColor(string.IsNullOrWhiteSpace(c.R.Text) ? "ByBlock" : c.R.Text, out Color col)) {
            c.Note("Màu không hợp lệ"); yield break;
        }
        // The entities and their old colours are snapshotted in matching order, so the undo lambda
        // restores each colour by index.
        var es = br.Entities.ToList();
        var old = es.Select(e => e.Color).ToList();
        // Only inserts among the document's top-level entities that use the same record are
        // gathered. They are passed to RunFn and counted in the message.
        var refs = c.Doc.Entities.OfType<Insert>().Where(i => i.Block == br).Cast<Entity>().ToList();
        c.Ed.RunFn("Đổi màu block " + br.Name, () => { foreach (var e in es) e.Color = col; },
            () => { for (var i = 0; i < es.Count; i++) es[i].Color = old[i]; }, refs);
        c.Ed.Regen();
        c.Note("Đã đổi màu " + es.Count + " đối tượng trong block " + br.Name + " → " + PropModel.ColorText(col)
            + " (" + refs.Count + " bản chèn)");
    }

    /// <summary>Cắt chân đường gióng: chọn DIM → chiều dài gióng bằng nhau (đo trên GIẤY, ×tỉ lệ DIM).</summary>
    static IEnumerable<Ask> DimExtCutCmd(ScriptCtx c) {
        yield return c.Select("chọn các DIM cần cắt chân đường gióng bằng nhau");
        if (c.R.None || c.R.Sel == null) yield break;
        var dims = c.R.Sel.OfType<Dimension>().ToList();
        if (dims.Count == 0) { c.Note("Không có DIM trong tập chọn"); yield break; }
        // Chiều dài gióng tại điểm: khoảng cách tới đường kích thước gần nhất, quy về giấy (÷ tỉ lệ DIM).
        double lenAt(double x, double y) {
            // lenAt uses the aligned and linear dimensions only. Linear ones take their Rotation
            // as direction, the others take the angle from FirstPoint to SecondPoint. The normal
            // is (−sin, cos), and the distance is |(P−DefinitionPoint)·n|. The nearest dimension
            // wins and its distance is divided by its scale. For example, rotation 0, definition
            // point y=10, cursor y=4 and scale 2 give d=6 and a length of 3. With no aligned
            // dimensions the result stays NaN.
            double nd = double.MaxValue, len = double.NaN;
            foreach (var l in dims.OfType<DimensionAligned>()) {
                var ang = l is DimensionLinear lin ? lin.Rotation
                    : Math.Atan2(l.SecondPoint.Y - l.FirstPoint.Y, l.SecondPoint.X - l.FirstPoint.X);
                var nx = -Math.Sin(ang); var ny = Math.Cos(ang);
                var d = Math.Abs(
                    (x - l.DefinitionPoint.X) * nx + (y - l.DefinitionPoint.Y) * ny);
                double sc = 1;
                // A failed scale lookup is swallowed. A zero, negative or NaN scale also falls
                // back to 1.
                try { sc = DimGen.VarsOf(l).Scale; } catch { }
                if (!(sc > 0)) sc = 1;
                if (d < nd) { nd = d; len = d / sc; }
            }
            return len;
        }
        // The default comes from memory key "fxl" (4). The Tip shows the length measured at the
        // cursor, or nothing when lenAt gives NaN.
        var v = c.Number("chiều dài đường gióng (giấy, mm) hoặc bấm điểm chân gióng", c.Mem("fxl", 4), null, true);
        v.Tip = (px, py) => { var g = lenAt(px, py); return double.IsNaN(g) ? null : "gióng " + F(g) + " mm giấy"; };
        yield return v;
        if (c.R.None) yield break;
        // A picked point is turned into a length through lenAt, while a typed answer is used as
        // given.
        double L = c.R.Picked ? lenAt(c.R.X, c.R.Y) : c.R.Num;
        // The !(L > 0) test also rejects the NaN that a pick returns when no aligned dimensions
        // were selected.
        if (!(L > 0)) { c.Note("Chiều dài đường gióng phải > 0" + (c.R.Picked ? " — bấm điểm cách đường kích thước" : "")); yield break; }
        L = Math.Round(L, 2); c.SetMem("fxl", L);
        int ok = 0;
        c.Ed.EditProps(dims, e => {
            var d = (Dimension)e;
            // Writes overrides 290 = 1 and 49 = L, the rounded length, on every selected
            // dimension.
            DimSetOverrides(d, new Dictionary<int, object> { [290] = (short)1, [49] = L });
            // Only a Rebuild that returns null counts as success. Dimensions that fail are still
            // edited but not counted.
            if (DimGen.Rebuild(d) is null) ok++;
        }, "Cắt chân gióng DIM");
        c.Note("Đã cắt chân đường gióng " + ok + " / " + dims.Count + " DIM = " + F(L) + " (× tỉ lệ DIM)");
    }


    /// <summary>Gióng DIM thẳng hàng: chiếu các đường kích thước cùng phương lên một đường chung đi qua điểm bấm.</summary>
    static IEnumerable<Ask> DimLineUpCmd(ScriptCtx c) {
        yield return c.Select("chọn các DIM thẳng cần gióng đường kích thước thẳng hàng");
        if (c.R.None || c.R.Sel == null) yield break;
        var dims = c.R.Sel.OfType<DimensionAligned>().ToList();
        if (dims.Count == 0) { c.Note("Không có DIM thẳng trong tập chọn"); yield break; }
        yield return c.Point("điểm đường kích thước chung", null);
        if (c.R.None) yield break;
        var p = c.R.P;
        int ok = 0;
        c.Ed.EditProps(dims, e => {
            var d = (DimensionAligned)e;
            var ang = d is DimensionLinear lin ? lin.Rotation : Math.Atan2(d.SecondPoint.Y - d.FirstPoint.Y, d.SecondPoint.X - d.FirstPoint.X);
            var nx = -Math.Sin(ang); var ny = Math.Cos(ang);
            var dp = d.DefinitionPoint;
            // This is the signed offset of the pick from the definition point along the normal.
            // Moving by it places the dimension line through p without shifting it along its
            // direction. For example, angle 0, definition y=10 and pick y=25 give along=15 and a
            // new definition point at y=25.
            double along = (p.X - dp.X) * nx + (p.Y - dp.Y) * ny;
            d.DefinitionPoint = new XYZ(dp.X + along * nx, dp.Y + along * ny, dp.Z);
            // User-placed text is shifted by the same offset so it stays in the same place
            // relative to the line.
            if (d.IsTextUserDefinedLocation) {
                var tm = d.TextMiddlePoint;
                d.TextMiddlePoint = new XYZ(tm.X + along * nx, tm.Y + along * ny, tm.Z);
            }
            if (DimGen.Rebuild(d) is null) ok++;
        }, "Gióng DIM thẳng hàng");
        c.Note("Đã gióng " + ok + " / " + dims.Count + " DIM thẳng hàng");
    }
    /// <summary>Offset hai bên: chọn 1 đường → offset sang CẢ HAI phía một khoảng cho trước.</summary>
    static IEnumerable<Ask> Offset2Cmd(ScriptCtx c) {
        // Zero or negative distances end the command before anything is remembered.
        yield return c.Number("khoảng offset", c.Mem("d", 100)); if (c.R.None || c.R.Num <= 0) yield break;
        double d = c.R.Num; c.SetMem("d", d);
        int done = 0;
        // The loop repeats until Enter or cancel, offsetting one picked curve per pass.
        while (true) {
            yield return c.Pick("chọn đường cần offset hai bên (Enter = xong)",
                e => Curves.Of(e, out _) != null ? null : "Chọn đường, cung, tròn hoặc đa tuyến", null, "");
            if (c.R.None || c.R.Ent is not Entity e0) break;
            // Only the first segment is used to choose the sides. The side points are m ± d·(−u.Y,
            // u.X) at parameter 0.5. For example, a segment from (0,0) to (10,0) with u=(1,0) and
            // d=2 gives (5,2) and (5,−2).
            var s = Curves.Of(e0, out _)![0];
            var m = s.At(0.5); var u = s.Dir(0.5);
            var made = new List<Entity>();
            foreach (var sgn in new[] { 1, -1 }) {
                var r = DraftOps.Offset(e0, d, m.X - u.Y * sgn * d, m.Y + u.X * sgn * d, out _);
                if (r != null) made.AddRange(r);
            }
            // A failed curve only produces a message; the loop goes on to the next pick.
            if (made.Count == 0) { c.Note("Không offset được"); continue; }
            c.Ed.AddEntities(made, "Offset hai bên"); done++;
        }
        if (done > 0) c.Note("Đã offset hai bên " + done + " đường, khoảng " + F(d));
    }

    /// <summary>
    /// Runs up to 6 passes inside one Begin/End bracket. It stops early when nothing is found or a
    /// pass removes nothing, and n sums the removals of all passes.
    /// </summary>
    static IEnumerable<Ask> PurgeAllCmd(ScriptCtx c) {
        int n = 0;
        c.Ed.Begin("Quét rác bản vẽ");
        try {
            for (int pass = 0; pass < 6; pass++) { // lặp — bỏ một khối mồ côi có thể làm khối khác cũng thành mồ côi
                var items = PurgeOps.Find(c.Doc);
                var dead = PurgeOps.Degenerate(c.Doc);
                if (items.Count == 0 && dead.Count == 0) break;
                int r = PurgeOps.Purge(c.Ed, items, dead);
                n += r;
                if (r == 0) break;
            }
        } finally { c.Ed.End(); }
        c.Note(n > 0 ? "Đã quét rác: bỏ " + n + " mục không dùng" : "Bản vẽ không có gì để quét");
        yield break;
    }

    /// <summary>Tỉ lệ một phương — tỉ lệ riêng theo X hoặc Y quanh gốc, trục còn lại giữ nguyên.
    /// Hỗ trợ: đỉnh tọa độ (đường, điểm, solid, pline không cung), spline, chữ, bản chèn (chỉ khi quay 0
    /// và không có thuộc tính), hatch biên thẳng, DIM (dựng lại). Cung/tròn bị bỏ qua.</summary>
    static IEnumerable<Ask> Scale1DCmd(ScriptCtx c) {
        yield return c.Select("chọn đối tượng cần tỉ lệ một phương");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        var es = c.R.Sel.ToList();
        yield return c.Point("điểm gốc", null); if (c.R.None) yield break;
        var o = c.R.P;
        yield return c.Key("phương [X ngang / Y đứng]", "X Y", c.Mem("dir", 0) == 1 ? "Y" : "X");
        if (c.R.None) yield break;
        bool alongY = c.R.Is("Y"); c.SetMem("dir", alongY ? 1 : 0);
        // Only zero is refused. A negative factor is accepted and mirrors across the origin on
        // that axis.
        yield return c.Number("hệ số tỉ lệ", c.Mem("k", 2)); if (c.R.None || c.R.Num == 0) yield break;
        double k = c.R.Num; c.SetMem("k", k);
        // One factor is k and the other is 1. P and P2 map points relative to the origin o, and P
        // keeps Z.
        double kx = alongY ? 1 : k, ky = alongY ? k : 1;
        XYZ P(XYZ p) => new(o.X + (p.X - o.X) * kx, o.Y + (p.Y - o.Y) * ky, p.Z);
        XY P2(XY p) => new(o.X + (p.X - o.X) * kx, o.Y + (p.Y - o.Y) * ky);
        var good = new List<Entity>();
        var skipped = new List<string>();
        foreach (var ent in es) {
            // Whitelist: point-based types, bulge-free polylines, and inserts whose rotation has a
            // sine near 0 (0 or 180°) and which have no attributes. Hatches qualify only when
            // every edge is a line, or a polyline whose vertex Z values are all zero.
            if (ent is Line or Point or Solid or Spline or Polyline3D or TextEntity or MText or Dimension
                || (ent is LwPolyline plw && plw.Vertices.All(v => Math.Abs(v.Bulge) < 1e-12))
                || (ent is Polyline2D p2d && p2d.Vertices.All(v => Math.Abs(v.Bulge) < 1e-12))
                || (ent is Insert ii && Math.Abs(Math.Sin(ii.Rotation)) < 1e-9 && !ii.HasAttributes)
                || (ent is Hatch hh && hh.Paths.All(pa => pa.Edges.All(d => d is Hatch.BoundaryPath.Polyline hpp
                       ? hpp.Vertices.All(v => Math.Abs(v.Z) < 1e-12) : d is Hatch.BoundaryPath.Line)))) good.Add(ent);
            else skipped.Add(ent.ObjectName); // cung/tròn, block xoay… — tỉ lệ một phương sẽ làm méo hình
        }
        if (good.Count == 0) { c.Note("Không có đối tượng tỉ lệ một phương được (cung / tròn / chữ xoay…)"); yield break; }
        c.Ed.EditProps(good, e => {
            switch (e) {
                case Line l: l.StartPoint = P(l.StartPoint); l.EndPoint = P(l.EndPoint); break;
                case Point pt: pt.Location = P(pt.Location); break;
                case Solid so:
                    so.FirstCorner = P(so.FirstCorner); so.SecondCorner = P(so.SecondCorner);
                    so.ThirdCorner = P(so.ThirdCorner); so.FourthCorner = P(so.FourthCorner);
                    break;
                case LwPolyline ap: foreach (var v in ap.Vertices) v.Location = P2(v.Location); break;
                case Polyline2D bp: foreach (var v in bp.Vertices) v.Location = P(v.Location); break;
                case Polyline3D cp: foreach (var v in cp.Vertices) v.Location = P(v.Location); break;
                case Spline sp:
                    for (var i = 0; i < sp.ControlPoints.Count; i++) sp.ControlPoints[i] = P(sp.ControlPoints[i]);
                    for (var i = 0; i < sp.FitPoints.Count; i++) sp.FitPoints[i] = P(sp.FitPoints[i]);
                    break;
                // Text and MText only have their anchor points moved; their height and width are
                // left unchanged.
                case TextEntity ta: ta.InsertPoint = P(ta.InsertPoint); ta.AlignmentPoint = P(ta.AlignmentPoint); break;
                case MText mta: mta.InsertPoint = P(mta.InsertPoint); break;
                // The block scale factors are multiplied, which keeps the insert's local axes
                // matching the world axes.
                case Insert ins: ins.InsertPoint = P(ins.InsertPoint); ins.XScale *= kx; ins.YScale *= ky; break;
                case Hatch hat:
                    foreach (var pa in hat.Paths) foreach (var d in pa.Edges) {
                        if (d is Hatch.BoundaryPath.Line hl) { hl.Start = P2(hl.Start); hl.End = P2(hl.End); }
                        else if (d is Hatch.BoundaryPath.Polyline hpl)
                            for (var i = 0; i < hpl.Vertices.Count; i++) {
                                var v = hpl.Vertices[i]; var n = P2(new XY(v.X, v.Y));
                                // Each vertex's Z value is carried over unchanged while X and Y
                                // are mapped.
                                hpl.Vertices[i] = new XYZ(n.X, n.Y, v.Z);
                            }
                    }
                    // Seed points are mapped as well, so they stay inside the scaled boundary.
                    for (var i = 0; i < hat.SeedPoints.Count; i++) hat.SeedPoints[i] = P2(hat.SeedPoints[i]);
                    break;
                case Dimension dim:
                    // The geometry points are moved first, and the dimension is then rebuilt. The
                    // result of Rebuild is not checked here.
                    dim.DefinitionPoint = P(dim.DefinitionPoint); dim.TextMiddlePoint = P(dim.TextMiddlePoint);
                    if (dim is DimensionAligned dal) { dal.FirstPoint = P(dal.FirstPoint); dal.SecondPoint = P(dal.SecondPoint); }
                    DimGen.Rebuild(dim);
                    break;
            }
        }, "Tỉ lệ một phương");
        // The message lists at most four distinct type names of skipped entities.
        c.Note("Đã tỉ lệ " + good.Count + " đối tượng theo phương " + (alongY ? "Y" : "X") + " × " + F(k)
            + (skipped.Count > 0 ? " — bỏ qua " + skipped.Count + " (" + string.Join(", ", skipped.Distinct().Take(4)) + ")" : ""));
    }
}
