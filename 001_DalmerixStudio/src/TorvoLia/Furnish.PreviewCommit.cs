/*
 * Lays out furniture inside a room polygon, previews it and writes it into the drawing as block
 * inserts. MakeRoom turns the outline into an axis-aligned room frame with sides 0–3 (V0, U1, V1,
 * U0). Each side measures positions anticlockwise from its start corner, and OpenSides, WallSpans,
 * WallRect and Free all share that convention. RefXf is the single source of insertion point and
 * rotation, so PreviewSegs and Commit (through NewRef) place a block in the same spot. Commit
 * builds every new insert first, then deletes the room's old inserts of the same kind and adds the
 * new ones inside one undo group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Dalmerix.Studio;

namespace TorvoLia
{
    /// <summary>Sinh nội thất theo phòng: bố trí, xem trước và ghi khối vào bản vẽ.</summary>
    public static partial class Furnish
    {
        // ===== Tách template: chỉ dòng IsTemplate của nhóm. Cache theo danh sách catalog
        //        ⇒ catalog đổi (reload) thì tách lại =====
        /// <summary>Template của 1 nhóm.</summary>
        static List<FurnCat.Row> TemplateRows(string kind)
        {
            var all = FurnCat.Cached();
            // The cache is keyed on the catalog list instance itself: when FurnCat.Cached returns
            // a different list, every cached group is dropped.
            if (!ReferenceEquals(all, tplOf)) { tplRows.Clear(); tplOf = all; }
            // A null kind is stored under the empty-string key. The filter still compares against
            // the original kind, so a null kind matches rows whose Type is null.
            if (!tplRows.TryGetValue(kind ?? "", out var l))
            {
                l = all.Where(r => r.Type == kind && r.IsTemplate).ToList();
                tplRows[kind ?? ""] = l;
            }
            return l;
        }

        // ===== Phát hiện khoảng tường trống quanh phòng =====
        /// <summary>Tính Opening.Open cho từng cạnh: đoạn cạnh dài hơn 400 không có tường
        /// lẫn cửa ⇒ khoảng trống. Tường = layer tường hoặc KtWall, bám cạnh phòng.
        /// Trả số khoảng trống đã thêm; -1 = không có dữ liệu tường.</summary>
        public static int OpenSides(Database db, Room r, List<Point2d> world)
        {
            // Only wall entities whose bounding box reaches within 600 of the room outline are
            // examined.
            double bx0 = world.Min(p => p.X) - 600, by0 = world.Min(p => p.Y) - 600;
            double bx1 = world.Max(p => p.X) + 600, by1 = world.Max(p => p.Y) + 600;
            const double RG = 50; // góc tường vẽ 100 → biên phòng = +50
            var nh = new List<double[]>[4];
            for (int k = 0; k < 4; k++) nh[k] = new List<double[]>();
            int nSeg = 0;
            foreach (var e in db.Doc.Entities)
            {
                if (!(e is Line || e is LwPolyline || e is Region)) continue;
                if (e.IsInvisible) continue;
                if (!(WallLayer(e.Layer?.Name) || KtWall(e))) continue;
                var bb = KtModel.Box(e);
                if (bb == null || bb[2] < bx0 || bb[0] > bx1 || bb[3] < by0 || bb[1] > by1)
                    continue;
                var segs = new List<double[]>();
                Segs(e, segs);
                foreach (var g in segs)
                {
                    var a = r.L(g[0], g[1]); var b = r.L(g[2], g[3]);
                    double dx = Math.Abs(b.X - a.X), dy = Math.Abs(b.Y - a.Y);
                    for (int side = 0; side < 4; side++)
                    {
                        bool horiz = side % 2 == 0;        // N/S = ngang
                        // Accepts a segment for a side only if it is nearly parallel to that side
                        // (cross extent at most 9% of the run) and at least RG long. For example,
                        // dx=1000, dy=80 passes for a horizontal side.
                        if (horiz ? dy > .09 * dx || dx < RG : dx > .09 * dy || dy < RG)
                            continue;                      // không phải tường thẳng bám cạnh
                        double my = (a.Y + b.Y) / 2, mx = (a.X + b.X) / 2;
                        // off is how far the segment midpoint lies beyond the room extent on this
                        // side, with positive meaning outside. Segments from 250 inside to 450
                        // outside count as this side's wall.
                        double off = side == 0 ? r.V0 - my : side == 1 ? mx - r.U1
                                   : side == 2 ? my - r.V1 : r.U0 - mx;
                        if (off < -250 || off > 450) continue;
                        double s0, s1;
                        // Converts the segment to a start/end position along the side, measured
                        // from that side's start corner. Sides 2 and 3 run backwards from U1 and
                        // V1.
                        if (side == 0) { s0 = Math.Min(a.X, b.X) - r.U0; s1 = Math.Max(a.X, b.X) - r.U0; }
                        else if (side == 1) { s0 = Math.Min(a.Y, b.Y) - r.V0; s1 = Math.Max(a.Y, b.Y) - r.V0; }
                        else if (side == 2) { s0 = r.U1 - Math.Max(a.X, b.X); s1 = r.U1 - Math.Min(a.X, b.X); }
                        else { s0 = r.V1 - Math.Max(a.Y, b.Y); s1 = r.V1 - Math.Min(a.Y, b.Y); }
                        // Clamps the span to the side's length. Pieces of 20 or less left after
                        // clamping are ignored.
                        s0 = Math.Max(s0, 0); s1 = Math.Min(s1, r.Len(side));
                        if (s1 - s0 <= 20) continue;
                        nh[side].Add(new[] { s0, s1 });
                        nSeg++;
                    }
                }
            }
            // Returns -1 when no wall segment matched any side, and adds no openings.
            if (nSeg == 0) return -1;
            // Existing openings count as covered. Because of this, gaps added by an earlier call
            // are not added again.
            foreach (var o in r.Ops) nh[o.Side].Add(new[] { o.T0, o.T1 });
            int op = 0;
            for (int side = 0; side < 4; side++)
            {
                double cur = 0;
                // Sweeps covered intervals in start order, tracking the furthest covered end in
                // cur. For example, on a 5000 side covered by [0,1200] and [1800,5000], the 600
                // gap from 1200 to 1800 becomes an Open opening.
                foreach (var c in nh[side].OrderBy(c => c[0]))
                {
                    if (c[0] - cur > 400)
                    { r.Ops.Add(new Opening { Open = true, Side = side, T0 = cur, T1 = c[0] }); op++; }
                    cur = Math.Max(cur, c[1]);
                }
                // Also reports any uncovered tail longer than 400 at the end of the side.
                if (r.Len(side) - cur > 400)
                { r.Ops.Add(new Opening { Open = true, Side = side, T0 = cur, T1 = r.Len(side) }); op++; }
            }
            return op;
        }

        /// <summary>Điểm chèn + góc xoay (world) để tâm khối trùng tâm hộp đặt.</summary>
        public static double[] RefXf(Room r, Pl p)
        {
            double fs = p.Side == 0 ? -Math.PI / 2 : p.Side == 1 ? 0 : p.Side == 2 ? Math.PI / 2 : Math.PI;
            double fb = p.S.Back == 0 ? -Math.PI / 2 : p.S.Back == 1 ? 0 : p.S.Back == 2 ? Math.PI / 2 : Math.PI;
            // The rotation turns the block's back direction onto the side's direction, plus π when
            // Faces is set. For example, side 1 with Back 2 gives 0 − π/2 = −π/2.
            double th = (p.Faces ? fs + Math.PI : fs) - fb;
            double mu = (p.S.X0 + p.S.X1) / 2, mv = (p.S.Y0 + p.S.Y1) / 2;
            double c = Math.Cos(th), s = Math.Sin(th);
            // Chooses the offset so that the rotated centre of the spec box (mu, mv) lands on the
            // placed box centre (Cu, Cv). That offset is then passed through r.W, and r.Th from
            // MakeRoom is added to the angle.
            double dx = p.Box.Cu - (mu * c - mv * s), dy = p.Box.Cv - (mu * s + mv * c);
            var o = r.W(dx, dy);
            return new[] { o.X, o.Y, th + r.Th };
        }

        /// <summary>Đoạn xem trước của bố cục (world): hình khối theo RefXf, không có hình ⇒ ô hộp.</summary>
        public static List<Seg> PreviewSegs(Database db, Room r, Layout l)
        {
            var outSegs = new List<Seg>();
            foreach (var it in l.Items)
            {
                Ensure(db, it.S);
                // T applies the same rotation and translation that NewRef gives the Insert, so the
                // preview matches the committed block.
                var xf = RefXf(r, it); double co = Math.Cos(xf[2]), si = Math.Sin(xf[2]);
                Func<double, double, CSMath.XY> T = (x, y)
                    => new CSMath.XY(xf[0] + x * co - y * si, xf[1] + x * si + y * co);
                var block = it.S.Geo as List<Seg>;
                // không có hình ⇒ vẽ ô hộp
                if (block != null && block.Count > 0)
                {
                    foreach (var k in block)
                    {
                        if (k.IsArc)
                        {
                            var sg = k;
                            var p0 = T(k.X0, k.Y0); var p1 = T(k.X1, k.Y1); var pc = T(k.Cx, k.Cy);
                            sg.X0 = p0.X; sg.Y0 = p0.Y; sg.X1 = p1.X; sg.Y1 = p1.Y;
                            sg.Cx = pc.X; sg.Cy = pc.Y; sg.A0 += xf[2];   // cung: xoay sweep + tâm; Ccw bất biến (det>0)
                            outSegs.Add(sg);
                        }
                        else { var a = T(k.X0, k.Y0); var b = T(k.X1, k.Y1); outSegs.Add(Seg.Line(a.X, a.Y, b.X, b.Y)); }
                    }
                    continue;
                }
                // Without block geometry, the placed box is drawn as a closed four-edge loop;
                // (i+1)%4 joins the last corner back to the first.
                var c = new[] { r.W(it.Box.U0, it.Box.V0), r.W(it.Box.U1, it.Box.V0), r.W(it.Box.U1, it.Box.V1), r.W(it.Box.U0, it.Box.V1) };
                for (int i = 0; i < 4; i++) outSegs.Add(Seg.Line(c[i].X, c[i].Y, c[(i + 1) % 4].X, c[(i + 1) % 4].Y));
            }
            return outSegs;
        }

        static void FixtureFill(CadDocument doc, BlockRecord b, HashSet<BlockRecord> done)
            => KtFixture.Apply(doc, b, done);

        static ACadSharp.Tables.Layer FurnLayerOf(CadDocument doc)
            => KtWalls.EnsureLayer(doc, Layer);

        /// <summary>Tạo Insert cho một vật đặt: khối cùng bản vẽ chèn thẳng, khác bản vẽ thì
        /// nhập (khối động nạp state/props), rồi đặt theo RefXf lên layer nội thất.</summary>
        static Insert NewRef(Database db, Room r, Pl p, HashSet<BlockRecord> fillDone, out string err)
        {
            // On failure, NewRef returns null and sets err, and Commit logs and skips that item.
            err = null;
            var doc = db.Doc;
            var b = p.S.Btr as BlockRecord;
            if (b == null) { err = "không có block"; return null; }
            Insert ins;
            // A block already owned by the target document is inserted directly. Otherwise its
            // definition is imported first.
            if (ReferenceEquals(b.Document, doc))
                ins = CadEditor.InsertOf(b);
            else
            {
                var def = DynImport.Def(doc, b, out err);
                if (def == null) return null;
                var dd = DynDef.Of(def);
                if (dd != null && dd.Unsupported == null)
                {
                    DynValues vals;
                    // If the stored state cannot be applied, values are rebuilt from the
                    // properties alone with no state.
                    if (!DynValuesOf(dd, p.S.State, p.S.Props, out vals))
                        DynValuesOf(dd, null, p.S.Props, out vals);
                    ins = DynBlock.NewInsert(doc, dd, vals);
                    // fillDone is shared across all items of one Commit and handed to
                    // KtFixture.Apply for both the definition and the insert's block.
                    FixtureFill(doc, def, fillDone);
                }
                else ins = CadEditor.InsertOf(def);
                FixtureFill(doc, ins.Block, fillDone);
            }
            var xf = RefXf(r, p);
            ins.InsertPoint = new CSMath.XYZ(xf[0], xf[1], 0);
            ins.Rotation = xf[2];
            ins.Layer = FurnLayerOf(doc);
            ins.Color = Color.ByLayer;
            return ins;
        }

        /// <summary>Ghi bố cục vào bản vẽ: xoá đồ cùng nhóm của phòng, chèn khối mới (một bước undo).
        /// Trả số khối đã chèn.</summary>
        public static int Commit(Database db, Room r, Layout l, List<Point2d> world, string kind)
        {
            var doc = db.Doc;
            // The room key is computed once from the world outline and stamped on every new
            // insert.
            string key = RoomKey(world);
            var old = new List<Entity>();
            foreach (var ins in doc.Entities.OfType<Insert>())
            {
                if (KindOf(ins) != kind) continue;
                var box = LocalBox(r, ins);
                // An existing insert of this kind is replaced when any one of three tests holds:
                // its room key matches, its insertion point lies in the room, or its local box
                // centre lies in the room.
                if (RoomKeyOf(ins) != key
                    && !In(r, r.L(ins.InsertPoint.X, ins.InsertPoint.Y))
                    && (box == null || !In(r, new Point2d(box.Cu, box.Cv))))
                    continue;
                old.Add(ins);
            }
            var added = new List<Entity>();
            var fillDone = new HashSet<BlockRecord>(ReferenceEqualityComparer.Instance);
            // Ensure runs for every item before any insert is built.
            foreach (var it in l.Items) Ensure(db, it.S);
            foreach (var it in l.Items)
            {
                Insert ins; string err;
                // A failure building one item, thrown or returned, is logged and skipped, so the
                // remaining items are still committed.
                try { ins = NewRef(db, r, it, fillDone, out err); }
                catch (Exception ex) { ins = null; err = ex.Message; }
                if (ins == null) { RibbonUi.Log("vnm-furnish: bo mon " + it.S.Name + ": " + err); continue; }
                // Each new insert is tagged with "kind:specKey" and the room key.
                Kx.Set(ins, App, new object[] { kind + ":" + it.S.Key, key });
                added.Add(ins);
            }
            // Deletion and addition happen only after all inserts are built, inside one undo
            // group. The finally block ends the group even if Delete or AddEntities throws.
            db.Ed.Begin("Bố trí nội thất");
            try
            {
                if (old.Count > 0) db.Ed.Delete(old);
                if (added.Count > 0) db.Ed.AddEntities(added, "Nội thất");
            }
            finally { db.Ed.End(); }
            return added.Count;
        }

        /// <summary>Cờ gỡ lỗi trong biến môi trường VNM_FURN_DEBUG.</summary>
        internal static bool Dbg(string flag)
        {
            string v = Environment.GetEnvironmentVariable("VNM_FURN_DEBUG");
            // Matching is a case-insensitive substring test, so a value such as "trace,geo"
            // enables both "trace" and "geo".
            return v != null && v.IndexOf(flag, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static void Tr(string s)
        {
            if (!Dbg("trace")) return;
            try
            {
                // Appends a timestamped line to a file in the temp folder. Any I/O exception is
                // swallowed so tracing never interrupts the caller.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "VNM_furn_trace.txt"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + Environment.NewLine);
            }
            catch { }
        }

        internal static void PreClone()
        {
            // Collect, wait for finalizers, collect again: the second pass reclaims objects
            // released by finalizers.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Tr("gc xong");
        }

        public static Spec Param(Database db, string kind, double w, double d)
            => Param(db, kind, w, d, null);

        /// <summary>Quy cách tham số NT_ kind w×d (lưng phía sau, gốc giữa cạnh lưng),
        /// template theo state nếu có.</summary>
        public static Spec Param(Database db, string kind, double w, double d, string state)
        {
            // Any exception while reading templates leaves tpl and first null, and the spec is
            // still built without a template.
            FurnCat.Row tpl = null, first = null;
            try
            {
                var rows = TemplateRows(kind);
                first = rows.FirstOrDefault();
                // Uses the row whose State equals the requested state, falling back to the group's
                // first template row.
                tpl = (state != null ? rows.FirstOrDefault(r => r.State == state) : null) ?? first;
            }
            catch { }
            // The state goes into the Id only when a non-first template was chosen. This lets
            // specs of the same size but different templates get different Ids.
            string st = tpl != null && !ReferenceEquals(tpl, first) && tpl.State != null ? "|" + tpl.State : "";
            // Math.Round uses banker's rounding, so w=1200.5 gives "1200". For example, kind "X"
            // at 1200.4×600 gets Name "NT_X_1200x600".
            string size = Math.Round(w).ToString() + "x" + Math.Round(d).ToString();
            // The box spans x from −w/2 to w/2 and y from −d to 0, with the back on side 2 (y=0)
            // and the origin at the middle of the back edge.
            return new Spec
            {
                Key = kind, Name = "NT_" + kind + "_" + size, Param = kind, Tpl = tpl,
                X0 = -w / 2, Y0 = -d, X1 = w / 2, Y1 = 0, Back = 2,
                Id = "P:" + kind + ":" + size + st
            };
        }

        /// <summary>Dựng quy cách từ khối thư viện của template; lệch cỡ quá 150 ⇒ false (vẽ NT_).</summary>
        static bool FromLib(Database db, Spec sp)
        {
            double w = sp.X1 - sp.X0, d = sp.Y1 - sp.Y0;
            // sp.Tpl must be set: its File, Block, Back, State and Props are read with no null
            // check.
            var t = sp.Tpl;
            var row = new FurnCat.Row
            {
                Type = sp.Key, File = t.File, Block = t.Block, Back = t.Back,
                State = FurnCat.Fill(t.State, w, d), Props = FurnCat.Fill(t.Props, w, d)
            };
            Spec lib;
            try { lib = LibSpec(db, sp.Key, row); }
            catch (Exception ex) { RibbonUi.Log("NoiThat: " + sp.Name + " -> thu vien: " + ex.Message); return false; }
            if (lib == null) return false;
            // Rejects the library block if its width differs by more than 150 or it is shallower
            // than d−150; deeper blocks are accepted. For example, a need of 1200×600 accepts
            // 1300×700 but rejects 1400×600.
            if (Math.Abs(lib.W - w) > 150 || lib.D < d - 150)
            {
                RibbonUi.Log("NoiThat: " + row.Block + " " + row.Props + " ra " + Math.Round(lib.W).ToString() + "x" + Math.Round(lib.D).ToString()
                    + ", can " + Math.Round(w).ToString() + "x" + Math.Round(d).ToString() + " -> ve NT_");
                return false;
            }
            sp.Btr = lib.Btr; sp.State = lib.State; sp.Props = lib.Props; sp.Geo = lib.Geo; sp.Name = lib.Name; sp.Back = lib.Back;
            // Width comes from the library block. Along the depth axis, the back edge stays at the
            // library's position and the front is set d away from it, so the requested depth is
            // kept.
            switch (lib.Back)
            {
                case 0: sp.X0 = lib.X0; sp.X1 = lib.X1; sp.Y0 = lib.Y0; sp.Y1 = lib.Y0 + d; break;
                case 1: sp.Y0 = lib.Y0; sp.Y1 = lib.Y1; sp.X1 = lib.X1; sp.X0 = lib.X1 - d; break;
                case 3: sp.Y0 = lib.Y0; sp.Y1 = lib.Y1; sp.X0 = lib.X0; sp.X1 = lib.X0 + d; break;
                default: sp.X0 = lib.X0; sp.X1 = lib.X1; sp.Y1 = lib.Y1; sp.Y0 = lib.Y1 - d; break;
            }
            return true;
        }

        // ================== Phòng ==================
        public static Room MakeRoom(System.Collections.Generic.List<Point2d> world, System.Collections.Generic.List<double[]> ops)
        {
            double best = -1; double th = 0;
            int nv = world.Count;
            // Finds the longest outline edge; its direction sets the room frame.
            for (int i = 0; i < nv; i++)
            {
                var a = world[i]; var b = world[(i + 1) % nv];
                double dd = a.GetDistanceTo(b);
                if (dd > best) { best = dd; th = Math.Atan2(b.Y - a.Y, b.X - a.X); }
            }
            // Folds that angle into (−π/4, π/4]. An edge at 100° gives 10°, and one at 170° gives
            // 80°, which becomes −10°.
            th %= Math.PI / 2; if (th < 0) th += Math.PI / 2;
            if (th > Math.PI / 4) th -= Math.PI / 2;

            var r = new Room { Th = th };
            r.Poly = world.Select(p => r.L(p.X, p.Y)).ToList();
            r.U0 = r.Poly.Min(p => p.X); r.U1 = r.Poly.Max(p => p.X);
            r.V0 = r.Poly.Min(p => p.Y); r.V1 = r.Poly.Max(p => p.Y);
            double area = 0;
            for (int i = 0; i < nv; i++) { var a = r.Poly[i]; var b = r.Poly[(i + 1) % nv]; area += a.X * b.Y - b.X * a.Y; }
            // Rectness is the shoelace area over the frame bounding-box area. It is 1 for a
            // rectangle and 0.75 for a rectangle with a quarter notched out.
            r.Rectness = Math.Abs(area / 2) / ((r.U1 - r.U0) * (r.V1 - r.V0));
            foreach (var raw in ops)
            {
                var m = r.L(raw[1], raw[2]);
                double aRel = raw[3] - th; double wid = raw[4];
                double dmaxR = Math.Max(raw[5], 100);
                // An opening whose angle relative to the frame has |sin| < 0.3 may only attach to
                // sides 0/2, and otherwise only to sides 1/3.
                bool hz = Math.Abs(Math.Sin(aRel)) < 0.3;
                double[] dist = { Math.Abs(m.Y - r.V0), Math.Abs(m.X - r.U1), Math.Abs(m.Y - r.V1), Math.Abs(m.X - r.U0) };
                int best2 = -1; double bd = double.MaxValue;
                for (int s = 0; s < 4; s++) if ((s % 2 == 0) == hz && dist[s] < bd) { bd = dist[s]; best2 = s; }
                // The opening is dropped when the nearest matching side is farther than
                // max(raw[5],100)/2 + 350.
                if (best2 < 0 || bd > dmaxR / 2 + 350) continue;
                // tt is the opening centre measured along the chosen side, using the same per-side
                // direction as OpenSides.
                double tt = best2 == 0 ? m.X - r.U0 : best2 == 1 ? m.Y - r.V0 : best2 == 2 ? r.U1 - m.X : r.V1 - m.Y;
                // Default clearance depth: half the width for openings wider than 1200, otherwise
                // the full width, in both cases at least 800.
                double depth = wid > 1200 ? Math.Max(wid / 2, 800) : Math.Max(wid, 800);
                if (raw.Length >= 9 && raw[0] > 0.5)                     // cửa: raw[6]=radius,[7..8]=jamb ngoài
                {
                    double jr = raw[6]; var jc = r.L(raw[7], raw[8]);
                    // inP and inN select the side's inward axis: side 0 → +Y, 1 → −X, 2 → −Y, 3 →
                    // +X. inward is jc projected onto that axis.
                    double inP = best2 == 1 ? -1 : best2 == 3 ? 1 : 0;
                    double inN = best2 == 2 ? -1 : best2 == 0 ? 1 : 0;
                    double inward = jc.X * inP + jc.Y * inN;
                    double odist = Math.Sqrt(jc.X * jc.X + jc.Y * jc.Y);
                    if (jr <= 1) depth = DoorClear;
                    else if (odist < 0.5 || inward > 0.3) depth = Math.Max(jr, 800);
                    else depth = DoorClear;
                }
                // T0/T1 straddle tt by half the width, so they may fall outside 0..Len(side).
                r.Ops.Add(new Opening { Door = raw[0] > 0.5, Side = best2, T0 = tt - wid / 2, T1 = tt + wid / 2, Depth = depth });
            }
            return r;
        }

        /// <summary>
        /// Builds a box w wide centred at t along side s, starting off from the side and reaching d
        /// inward. For example, side 0 with t=1000, w=800 spans U0+600 to U0+1400.
        /// </summary>
        public static R2 WallRect(Room r, int s, double t, double w, double off, double d)
        {
            switch (s)
            {
                case 0: return new R2(r.U0 + t - w / 2, r.V0 + off, r.U0 + t + w / 2, r.V0 + off + d);
                case 1: return new R2(r.U1 - off - d, r.V0 + t - w / 2, r.U1 - off, r.V0 + t + w / 2);
                case 2: return new R2(r.U1 - t - w / 2, r.V1 - off - d, r.U1 - t + w / 2, r.V1 - off);
                default: return new R2(r.U0 + off, r.V1 - t - w / 2, r.U0 + off + d, r.V1 - t + w / 2);
            }
        }

        // ================== Hình học phòng ==================

        internal static bool In(Room r, Point2d p)
        {
            bool v = false; int n = r.Poly.Count; int i = 0, j = n - 1;
            while (i < n) { var a = r.Poly[i]; var bq = r.Poly[j];
                // Even-odd ray-crossing test. Edges with both ends above, or both at or below, p.Y
                // are skipped before the division, so horizontal edges never divide by zero.
                // Points exactly on an edge can land either way.
                if ((a.Y > p.Y) != (bq.Y > p.Y) && p.X < (bq.X - a.X) * (p.Y - a.Y) / (bq.Y - a.Y) + a.X) v = !v;
                j = i++; }
            return v;
        }
        /// <summary>Hộp nằm HẲN trong phòng (4 góc lùi vào 3 + tâm).</summary>
        internal static bool Inside(Room r, R2 q)
        {
            // Corners are pulled in by 3 so a box touching a wall still counts as inside. The
            // centre is also tested.
            const double m = 3;
            return In(r, new Point2d(q.U0 + m, q.V0 + m)) && In(r, new Point2d(q.U1 - m, q.V0 + m))
                && In(r, new Point2d(q.U1 - m, q.V1 - m)) && In(r, new Point2d(q.U0 + m, q.V1 - m))
                && In(r, new Point2d(q.Cu, q.Cv));
        }

        /// <summary>Vùng trước cửa (đồ vật không được đặt).</summary>
        internal static List<R2> DoorOnly(Room r) =>
            r.Ops.Where(o => o.Door).Select(o =>
                WallRect(r, o.Side, (o.T0 + o.T1) / 2, o.T1 - o.T0 + 200, 0, o.Depth)).ToList();

        /// <summary>Giữa cạnh tại vị trí t — theo đoạn tường thật (cạnh có bậc lệch vai).</summary>
        internal static double WallMid(Room r, int s, double t)
        {
            foreach (var sp in WallSpans(r, s))
                if (t >= sp[0] - 1 && t <= sp[1] + 1) return (sp[0] + sp[1]) / 2;
            return r.Len(s) / 2;
        }

        internal static List<double[]> WallSpans(Room r, int s)
        {
            var spans = new List<double[]>();
            int n = r.Poly.Count;
            double Lp(Point2d p) => s == 0 ? p.X - r.U0 : s == 1 ? p.Y - r.V0 : s == 2 ? r.U1 - p.X : r.V1 - p.Y;
            for (int i = 0; i < n; i++)
            {
                var A = r.Poly[i]; var B = r.Poly[(i + 1) % n];
                // An outline edge belongs to side s when both ends lie within 2 of that side's
                // line.
                bool onS = s == 0 ? Math.Abs(A.Y - r.V0) < 2 && Math.Abs(B.Y - r.V0) < 2
                        : s == 1 ? Math.Abs(A.X - r.U1) < 2 && Math.Abs(B.X - r.U1) < 2
                        : s == 2 ? Math.Abs(A.Y - r.V1) < 2 && Math.Abs(B.Y - r.V1) < 2
                        : Math.Abs(A.X - r.U0) < 2 && Math.Abs(B.X - r.U0) < 2;
                // Edges running less than 1 along the side are skipped. Spans come back in outline
                // order, not sorted.
                if (!onS || Math.Abs(Lp(A) - Lp(B)) <= 1) continue;
                spans.Add(new[] { Math.Min(Lp(A), Lp(B)), Math.Max(Lp(A), Lp(B)) });
            }
            return spans;
        }

        /// <summary>Phòng chữ L (6 đỉnh, trục): dải sâu depth ở miệng nhánh ít cửa hơn.
        /// null nếu không phải chữ L gọn hoặc hai nhánh bằng số cửa.</summary>
        internal static R2 ArmMouth(Room r, System.Collections.Generic.List<R2> doorZones, double depth)
            => ArmMouth(r, doorZones, depth, out _);
        internal static R2 ArmMouth(Room r, System.Collections.Generic.List<R2> doorZones, double depth, out R2 arm)
        {
            arm = null;
            // Requires six vertices with exactly one strictly inside the bounding box; that vertex
            // (ix, iy) is the inner corner of the L.
            if (r.Poly == null || r.Poly.Count != 6) return null;
            var interior = r.Poly.Where(p => p.X > r.U0 + 1 && p.X < r.U1 - 1 && p.Y > r.V0 + 1 && p.Y < r.V1 - 1).ToList();
            if (interior.Count != 1) return null;
            double ix = interior[0].X, iy = interior[0].Y;
            const double g = RG;
            var corners = new[] { new Point2d(r.U0 + g, r.V0 + g), new Point2d(r.U1 - g, r.V0 + g), new Point2d(r.U1 - g, r.V1 - g), new Point2d(r.U0 + g, r.V1 - g) };
            // Exactly one of the four bounding corners, pulled in by RG, must fall outside the
            // room; that corner marks the notch quadrant. E and N say whether it lies on the U1
            // side and the V1 side.
            var outside = Enumerable.Range(0, 4).Where(i => !In(r, corners[i])).ToList();
            if (outside.Count != 1) return null;
            bool E = outside[0] == 1 || outside[0] == 2, N = outside[0] == 2 || outside[0] == 3;
            // For example, with a 6000×5000 box, inner vertex (3000,2000), the notch at corner 2
            // and depth 900: kip=(0,2000,3000,5000), mouth=(0,1100,3000,2000),
            // otherR=(3000,0,6000,2000), otherF=(2100,0,3000,2000).
            var kip = new R2(E ? r.U0 : ix, N ? iy : r.V0, E ? ix : r.U1, N ? r.V1 : iy);
            var mouth = new R2(E ? r.U0 : ix, N ? iy - depth : iy, E ? ix : r.U1, N ? iy : iy + depth);
            var otherR = new R2(E ? ix : r.U0, N ? r.V0 : iy, E ? r.U1 : ix, N ? iy : r.V1);
            var otherF = new R2(E ? ix - depth : ix, N ? r.V0 : iy, E ? ix : ix + depth, N ? iy : r.V1);
            // A zone counts toward a region when its centre lies within 300 of that region.
            int Doors(R2 a) => doorZones.Count(z => z.Cu > a.U0 - 300 && z.Cu < a.U1 + 300 && z.Cv > a.V0 - 300 && z.Cv < a.V1 + 300);
            int dKip = Doors(kip), dOth = Doors(otherR);
            // Equal door counts return null with arm null. Otherwise arm is the region with more
            // zones and the strip paired with it is returned.
            if (dKip == dOth) return null;
            arm = dKip > dOth ? kip : otherR;
            return dKip > dOth ? mouth : otherF;
        }

        /// <summary>Zone không được đặt: cửa + vật cản đã đo.</summary>
        internal static List<R2> DoorZones(Room r)
        {
            // DoorOnly builds a new list, so adding obstacles does not change r.Obst.
            var z = DoorOnly(r);
            z.AddRange(r.Obst);
            return z;
        }

        /// <summary>Đoạn tường trống trên cạnh s (sau khi trừ cửa/khoảng trống ± margin,
        /// noWin ⇒ trừ mọi lỗ mở), chỉ giữ đoạn dài hơn 200.</summary>
        static List<double[]> Free(Room r, int s, bool noWin, double margin = 100)
        {
            var free = new List<double[]> { new[] { 0.0, r.Len(s) } };
            // Openings on this side are subtracted if they are doors or open gaps; with noWin set,
            // every opening is subtracted. && binds looser than |, so the side test applies in
            // both cases.
            foreach (var o in r.Ops.Where(o => o.Side == s && (o.Door || o.Open) | noWin))
            {
                // Each opening is widened by margin on both ends before it is cut out. For
                // example, a door 1000–1900 on a 4000 side leaves [0,900] and [2000,4000].
                double a = o.T0 - margin, b = o.T1 + margin;
                var keep = new List<double[]>();
                foreach (var f in free)
                {
                    if (b <= f[0] || a >= f[1]) keep.Add(f);
                    else { if (a > f[0]) keep.Add(new[] { f[0], a }); if (b < f[1]) keep.Add(new[] { b, f[1] }); }
                }
                free = keep;
            }
            // Free pieces of 200 or less are dropped from the result.
            return free.Where(g => g[1] - g[0] > 200).ToList();
        }
    }
}
