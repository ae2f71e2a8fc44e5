/*
 * Turns a CAD document into a list of 3D Parts plus counters and warnings on a Result. It first
 * fixes the storeys, then sorts entities into walls, columns, railings, room boundaries, openings,
 * stairs, sketch floors, light shafts and pitched roofs. Next it builds each storey's solids, its
 * slab and, on the top storey, the flat roof, and finally adds the pitched roofs, dormers and
 * gable walls. Several dictionaries keyed by storey index are filled before the storey loop, with
 * index lv.Count standing for the roof. prevRoof and the stair holes of storey k−1 feed the slab
 * of storey k, so storeys must be processed in ascending order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using Clipper2Lib;
using TorvoLia;

namespace Dalmerix.Studio
{
    public static partial class Kt3D
    {
        /// <summary>
        /// Returns early, with only a warning, when there are no declared storeys and o.Win is
        /// null. It may also overwrite o.Px and o.Py, so callers see the options changed.
        /// </summary>
        public static Result Build(ACadSharp.CadDocument doc, Opts o)
        {
            var res = new Result();
            var lv = new List<Lvl>();
            // Storey elevations are multiplied by 1000 before use, so every Z below is on that
            // scaled axis.
            var legacyFloors = TorvoLia.Storeys.Get(KcCad.Load(doc, null));
            // z indexes legacyFloors rather than lv, so a skipped floor without a region still
            // serves as the upper bound of the storey below it.
            for (int z = 0; z < legacyFloors.Count; z++)
            {
                var sf = legacyFloors[z];
                if (!sf.HasRegion) continue;
                double z0 = sf.Elev * 1000.0;
                // The top of a storey is the next floor's elevation, and the last storey gets z0 +
                // DefH. For example, elevations 0 and 3.3 give Z0 = 0 and Z1 = 3300.
                double z1 = z + 1 < legacyFloors.Count
                    ? legacyFloors[z + 1].Elev * 1000.0 : z0 + o.DefH;
                // A gap under 500 falls back to DefH. For example, a next floor at 0.3 gives 300,
                // so Z1 becomes DefH instead.
                if (z1 - z0 < 500) z1 = z0 + o.DefH;
                lv.Add(new Lvl {
                    Name = sf.Name, Z0 = z0, Z1 = z1,
                    Ox = sf.Ox, Oy = sf.Oy,
                    Box = new[]{sf.X0,sf.Y0,sf.X1,sf.Y1}
                });
            }
            // ByTang is true only when at least one declared storey had a region; the Win fallback
            // leaves it false.
            res.ByTang = lv.Count > 0;
            if (lv.Count == 0) {
                if (o.Win == null) { res.Warn.Add("Bản vẽ chưa khai báo tầng (TANG) — chọn khung mặt bằng"); return res; }
                // The single fallback storey reads o.Win as x0,y0,x1,y1, the same layout as the
                // declared boxes, with its first corner as the plan origin.
                lv.Add(new Lvl{ Name="Tầng 1", Z0=0, Z1=o.DefH, Ox=o.Win[0], Oy=o.Win[1], Box=o.Win});
            }
            res.Storeys = lv.Count;
            // Each storey is later moved by (Px − Ox, Py − Oy). With AtFirst the first storey
            // keeps its place and the others are aligned to its origin. For example, Ox = 10000
            // and Px = 0 give a shift of −10000.
            if (o.AtFirst) { o.Px = lv[0].Ox; o.Py = lv[0].Oy; }
            res.Px = o.Px; res.Py = o.Py;
            res.Levels.AddRange(lv);
            // Cầu thang: dựng khối từ khai báo KT_STAIR
            var skipH = new HashSet<ulong>();
            var stairs = new List<St>();
            foreach (var rec in KtStair.All(doc))
            {
                if (rec.Kind != "THANG") continue;
                foreach (var h in rec.Handles) skipH.Add(h);
                if (!KtStair.ParseInput(rec.Input, out var spec, out double x0, out double y0,
                        out double ang, out _, out _)) continue;
                // Specs containing "Draw=1;" make no stair here, but their handles are still
                // skipped.
                if (spec.Contains("Draw=1;")) continue;
                var sh = KtStair.AnchorShift(doc, rec);
                x0 += sh.X; y0 += sh.Y;
                TorvoLia.StairP p;
                // A spec that fails to parse drops the stair without a warning.
                try { p = TorvoLia.StairShopCmds.ParseSpec(spec); } catch { continue; }
                Entity src = null;
                // Src is the first handle that resolves to an entity still attached to a document,
                // or null when none does.
                foreach (var hs in rec.Handles)
                {
                    if (doc.TryGetCadObject<ACadSharp.CadObject>(hs, out var so)
                        && so is Entity se && se.Document != null) { src = se; break; }
                }
                stairs.Add(new St { V = rec, P = p, Bx = x0, By = y0, Ang = ang, Src = src });
            }
            var items = new List<Item>();
            var cols = new List<Item>();
            var rails = new List<Item>();
            var holesFloor = new List<Item>();
            var ops = new List<Op>();
            Action<List<Item>, Entity> add = (dst, e) => Classify(e, dst);
            var ex = new Extra();
            // Sorts every model-space entity into the per-kind lists and collects openings into
            // ops.
            foreach (var ent in doc.Entities)
            {
                var ly = KtModel.Ly(ent);
                if (skipH.Contains(ent.Handle)) continue;
                // A curtain-wall host adds its openings to ops and does not stop the loop, so it
                // is still sorted below.
                if (ent is LwPolyline cwHost && Kx.Has(cwHost, "KT_CWHOST")) CurtainOps(doc, cwHost, ops);
                // When CollectExtra reports true, the entity has been taken into ex and is not
                // sorted further.
                if (CollectExtra(doc, ent, ly, ex)) continue;
                // The else-if chain puts an entity into at most one list, tested in this order:
                // wall, column, railing, room boundary. Arcs are excluded because in ACadSharp an
                // Arc is also a Circle.
                if (KtModel.IsWall(ent)) add(items, ent);
                else if ((ent is LwPolyline pc && pc.IsClosed && ly.Contains("COT"))
                 || (ent is Circle && !(ent is Arc) && ly.Contains("COT"))) add(cols, ent);
                else if (ent is LwPolyline pr && pr.IsClosed && ly == "KT-LANCAN") add(rails, ent);
                // sàn: region hoặc lwpolyline trên lớp biên phòng, bỏ qua đối tượng tag VNM_VIEW
                else if (ly == "KT-BIEN-PHONG" && (ent is LwPolyline || ent is Region) && !Kx.Has(ent, "VNM_VIEW")) add(holesFloor, ent);
                // Runs after the chain whatever it chose, so an opening insert adds an Op
                // independently of its sorting.
                if (ent is Insert ofam && Kx.Has(ofam, "KT_OPENING")) {
                    var fp = KtEdit.Footprint(ofam, 0, out var _lay);
                    if (fp != null) {
                        bool isWin = ly == "KT-CUA-SO";
                        var qt = Kx.Values(ofam, "KT_QTY").OfType<double>().ToList();
                        // KT_QTY is read as [height, sill]. A window sill of 0 or less falls back
                        // to WinSill, while a door takes qt[1] as given. For example, a window
                        // with [1500, 0] gets sill WinSill and height 1500, and a door with [2100]
                        // gets sill 0.
                        double sill = qt.Count >= 2 && (!isWin || qt[1] > 0) ? qt[1] : (isWin ? o.WinSill : 0);
                        // A missing or non-positive height falls back to WinH for windows and
                        // DoorH for doors.
                        double ohh = qt.Count >= 1 && qt[0] > 0 ? qt[0] : (isWin ? o.WinH : o.DoorH);
                        // Cx and Cy are the midpoint of corners 0 and 2 of the four-corner
                        // footprint, and that point picks the opening's storey.
                        ops.Add(new Op { F = fp, Sill = sill, H = ohh,
                            Win = isWin,
                            Lomo = Kx.Has(ofam, "KT_LOMO"),
                            NoCut = Kx.Has(ofam, "KT_NOCUT"),
                            Cx = (fp[0] + fp[4]) / 2, Cy = (fp[1] + fp[5]) / 2, E = ofam });
                    }
                }
            }
            // sketch-floors (KT_FLR) + ô lấy sáng (KT_SHA)
            var floors = new List<Tuple<LwPolyline, KtArch2.SketchFloor>>();
            var shafts = new List<Tuple<LwPolyline, KtArch2.Shaft>>();
            // A second pass over closed polylines; a single polyline can yield both a sketch floor
            // and a shaft.
            foreach (var ent in doc.Entities)
            {
                if (!(ent is LwPolyline pf) || !pf.IsClosed) continue;
                var sf = KtArch2.FloorOf(pf);
                if (sf != null) floors.Add(Tuple.Create(pf, sf));
                var sh = KtArch2.ShaftOf(pf);
                if (sh != null) shafts.Add(Tuple.Create(pf, sh));
            }
            // Ô lấy sáng: khoét sàn các tầng phía trên tầng chứa ô.
            var shaftCut = new Dictionary<int, Clipper2Lib.PathsD>();
            foreach (var sh in shafts)
            {
                // lo is the shaft's base storey and hi its top storey, found by name. An unknown
                // top stays -1 and is raised to lo.
                int lo = lv.FindIndex(l => string.Equals(l.Name, sh.Item2.Base, StringComparison.OrdinalIgnoreCase));
                int hi = lv.FindIndex(l => string.Equals(l.Name, sh.Item2.Top, StringComparison.OrdinalIgnoreCase));
                // A shaft whose base storey is not found cuts nothing.
                if (lo < 0) continue;
                if (hi < lo) hi = lo;
                var pts = KtArch2.Pts(sh.Item1);
                // Shaft points are moved by the base storey's offset into the shared model plan,
                // where all cut dictionaries live.
                var cut = new Clipper2Lib.PathD(pts.Select(p => new Clipper2Lib.PointD(p[0] + o.Px - lv[lo].Ox, p[1] + o.Py - lv[lo].Oy)));
                // mái: ô xuyên đến mái → khoét thêm mái
                for (int k = lo + 1; k <= hi + (sh.Item2.Roof && hi == lv.Count - 1 ? 1 : 0); k++)
                {
                    if (!shaftCut.TryGetValue(k, out var sp)) shaftCut[k] = sp = new Clipper2Lib.PathsD();
                    sp.Add(cut);
                }
                // Every shaft with a known base is counted, even when lo == hi and it cuts
                // nothing.
                res.Shafts++;
            }
            ex.ShaftCut = shaftCut;
            // Maps a sketch floor's handle to its hole polylines, which are read in the storey
            // loop.
            var holesOf = KtArch2.AllHoles(doc);
            // KtModel is built lazily, only when the first stacked wall needs wall components.
            KtModel model = null;

            // KT_ROOM MText: map the tagged owner entity to its category (VOID/OPEN).
            var roomCatFor = new Dictionary<Entity, string>(ReferenceEqualityComparer.Instance);
            foreach (var ent in doc.Entities)
            {
                if (!(ent is MText)) continue;
                if (!Kx.Has(ent, "KT_ROOM")) continue;
                var vals = Kx.Values(ent, "KT_ROOM").OfType<string>().ToList();
                string cat = vals.Count >= 2 ? (vals[1] ?? "") : "";
                // Padding with spaces makes each phrase match only as whole words. The VOID
                // phrases are tested first, so a text matching both kinds becomes VOID.
                string ct = " " + KtDoors.Norm(cat) + " ";
                string c = null;
                if (ct.Contains(" GIENG TROI ") || ct.Contains(" THONG TANG ") || ct.Contains(" LO THONG ")) c = "VOID";
                else if (ct.Contains(" SAN ") || ct.Contains(" BAN CONG ")) c = "OPEN";
                if (c == null) continue;
                // Tags with no owner handle, or whose owner is not an entity, are skipped. A later
                // tag for the same owner overwrites an earlier one.
                ulong owner = Kx.Handle(ent, "KT_ROOM");
                if (owner == 0) continue;
                if (!doc.TryGetCadObject<ACadSharp.CadObject>(owner, out var ownerObj)) continue;
                if (!(ownerObj is Entity ownerE)) continue;
                roomCatFor[ownerE] = c;
            }

            // Mái dốc: mỗi polyline tag SRC → hình học mái, gán vào tầng gần chân mái nhất.
            var pmRoof = new List<Tuple<TorvoLia.RoofOut, TorvoLia.RoofOpt, int, Entity>>();
            foreach (var pm in doc.Entities.OfType<LwPolyline>())
            {
                var kv = KtRoof.Tag(pm);
                if (kv == null || kv.Length == 0 || kv[0] != "SRC") continue;
                var op = TorvoLia.RoofOpt.Parse(kv.Length > 1 ? kv[1] : "");
                TorvoLia.RoofOut g;
                // A roof whose geometry throws, or has no faces, is dropped without a warning.
                try { g = TorvoLia.RoofGeo.Build(op.In(KtRoof.Pts(pm))); }
                catch { continue; }
                if (g.Faces.Count == 0) continue;
                // The roof goes to the storey whose box contains its eave centroid. If several do,
                // the one whose Z1 is closest to the wall height wins, and ties keep the earlier
                // storey. For example, tops of 3000 and 6000 with ZWall 5800 pick the second.
                double cx = g.Eave.Average(p => p.X), cy = g.Eave.Average(p => p.Y);
                int lvlIdx = -1;
                for (int i = 0; i < lv.Count; i++) {
                    if (Inside(lv[i].Box, cx, cy)) {
                        if (lvlIdx < 0 || Math.Abs(lv[i].Z1 - g.In.ZWall) < Math.Abs(lv[lvlIdx].Z1 - g.In.ZWall)) lvlIdx = i;
                    }
                }
                if (lvlIdx < 0) continue;
                pmRoof.Add(Tuple.Create(g, op, lvlIdx, (Entity)pm));
            }
            // Nhiều mái: cắt các mái với nhau.
            var roofCutSet = new HashSet<TorvoLia.RoofOut>();
            // TrimAll returns roofs in input order. A replaced object means it was trimmed, and
            // roofCutSet later sends all its faces through the loop-based builder.
            if (pmRoof.Count > 1) {
                var joined = KtRoofJoin.TrimAll(
                    pmRoof.Select(t => new KtRoofJoin.Nb { R = t.Item1, O = t.Item2, Src = t.Item4 as LwPolyline, H = t.Item4.Handle }).ToList());
                for (int k = 0; k < pmRoof.Count; k++) {
                    if (!ReferenceEquals(joined[k], pmRoof[k].Item1)) {
                        pmRoof[k] = Tuple.Create(joined[k], pmRoof[k].Item2, pmRoof[k].Item3, pmRoof[k].Item4);
                        roofCutSet.Add(joined[k]);
                        res.RoofJoins++;
                    }
                }
            }
            // ex.Doc must be set before KcBodies and the helpers that read ex.
            ex.Doc = doc;
            var bodies = KcBodies(doc, lv, o, stairs, ops, ex, res);
            // Dầm kết cấu (KcOwn) dựng từ thân dầm như KcSolids; không dựng được thì bỏ dầm.
            try { ex.Beams = KcMembers.ProjectOf(doc) != null ? BeamBodies(doc) : []; }
            catch { ex.Beams = []; }
            // Sàn của các khối: gom theo tầng để khoét sàn.
            var bodyFloors = new Dictionary<int, Clipper2Lib.PathsD>();
            foreach (var b in bodies.Where(kc => kc.SlabPoly != null))
            {
                // A slab matches the storey whose Z0 is strictly within 300.5 of SlabTop, closest
                // first. Failing that, a slab within 300 of the last Z1 goes to key lv.Count, the
                // roof. For example, with Z0 values 0 and 3000 and a last Z1 of 6000, SlabTop 3100
                // gives 1 and 5900 gives 2.
                int lvl = -1; double best = 300.5;
                for (int i = 0; i < lv.Count; i++)
                {
                    double d = Math.Abs(lv[i].Z0 - b.SlabTop);
                    if (d < best) { best = d; lvl = i; }
                }
                if (lvl < 0 && lv.Count > 0
                        && Math.Abs(lv[^1].Z1 - b.SlabTop) <= 300) lvl = lv.Count; // slab cuối lên mái
                if (lvl < 0) continue;
                // The plan shift uses the body's own storey b.Level, not the matched lvl, so the
                // outline lands in model coordinates.
                var L = lv[b.Level];
                double mx = o.Px - L.Ox, my = o.Py - L.Oy;
                if (!bodyFloors.TryGetValue(lvl, out var pp)) bodyFloors[lvl] = pp = new Clipper2Lib.PathsD();
                pp.Add(new Clipper2Lib.PathD(b.SlabPoly.Select(q => new Clipper2Lib.PointD(q[0] + mx, q[1] + my))));
            }
            // Storeys that own a body slab; they get no ordinary slab when they have no walls.
            var bodySlabSet = new HashSet<int>(bodies.Where(b => b.SlabPoly != null).Select(b => b.Level));
            var stairHoles = new Dictionary<int, PathsD>();
            PathsD prevRoof = null;
            Func<double, PathsD> shaftAtZ = z =>
            {
                // Returns the shaft cuts of the first storey whose top is above z. Above every
                // storey it uses the roof key lv.Count, and it returns null when that key has no
                // cuts.
                int i = lv.FindIndex(l => z < l.Z1);
                if (i < 0) i = lv.Count;
                return shaftCut.TryGetValue(i, out var sp) ? sp : null;
            };

            for (int k = 0; k < lv.Count; k++)
            {
                var L = lv[k];
                double dx = o.Px - L.Ox, dy = o.Py - L.Oy;
                // top is the underside of the slab above, and h is the clear height. Storeys lower
                // than DormerWall are skipped with a warning.
                double top = L.Z1 - o.Slab;
                double h = top - L.Z0;
                if (h < DormerWall) { res.Warn.Add(L.Name + ": cao tầng quá nhỏ"); continue; }
                // An item belongs to the storey when its centre lies inside the storey box.
                Func<Item, bool> mine = it => Inside(L.Box, it.Cx, it.Cy);
                var outline = new PathsD();
                var lowOutline = new PathsD();
                var walls = items.Where(mine).ToList();
                // Cutters are built once per storey and passed to every wall and fill extrusion in
                // it.
                var cutters = Cutters(ex, ops, walls, L, dx, dy);
                foreach (var it in walls)
                {
                    bool low = WallZ(it.E, it.H, L, h, out double zb, out double zt);
                    var stack = zt - zb >= 1 ? KtArch2.StackOf(doc, it.E) : null;
                    // A stacked wall is used only when its first band H0 is lower than the full
                    // wall height, less 1.
                    if (stack != null && stack.H0 < zt - zb - 1)
                    {
                        ExtrudeCut(res, ShiftFace(it.Face, dx, dy), L, k, zb, zb + stack.H0, cutters, "KT-3D-TUONG", "tường chồng (dưới)", it.E, null, null);
                        if (model == null) model = KtModel.Build(doc);
                        var comps = KtWallTypes.CompsOf(doc, model, it.E, out _);
                        double zs = zb + stack.H0;
                        foreach (var seg in stack.Up)
                        {
                            // Each segment runs from zs to zs + H, capped at zt, and H of 0 or
                            // less means up to zt. A segment under 1 tall, or a failed one, ends
                            // the loop, and later segments are not built.
                            double ze = seg.H > 0 ? Math.Min(zt, zs + seg.H) : zt;
                            if (ze - zs < 1) break;
                            string err = null;
                            // polys is null when the wall has no components (warned as having no
                            // axis) or when StackPolys fails with err.
                            var polys = comps.Count > 0 ? KtArch2.StackPolys(comps, seg.Spec, out err) : null;
                            if (polys == null)
                            {
                                res.Warn.Add("tường chồng " + it.E.Handle.ToString("X") + ": "
                                    + (comps.Count != 0 ? err ?? "cấu tạo lỗi" : "tường không có trục"));
                                break;
                            }
                            var band = new PathsD(polys.Where(q => q.Count >= 3)
                                .Select(q => new PathD(q.Select(pt => new PointD(pt[0] + dx, pt[1] + dy)))));
                            int n = 0;
                            // Overlapping strips are merged first, and each resulting face is
                            // extruded. Getting no face warns with the strip count and vertex
                            // counts.
                            foreach (var fc in Diff(Clipper.Union(band, FillRule.NonZero), new PathsD()))
                            {
                                ExtrudeCut(res, fc, L, k, zs, ze, cutters, "KT-3D-TUONG", "tường chồng", it.E, null, null);
                                n++;
                            }
                            if (n == 0)
                                res.Warn.Add("tường chồng " + it.E.Handle.ToString("X") + ": đoạn " + seg.Spec
                                    + " không dựng được (" + polys.Count + " dải, "
                                    + string.Join("/", polys.Select(q => q.Count)) + " đỉnh)");
                            zs = ze;
                            if (zs >= zt - 1) break;
                        }
                        // A stacked wall counts once in Walls and once in Stacked, whatever its
                        // segments produced.
                        res.Walls++;
                        res.Stacked++;
                    }
                    else if (zt - zb >= 1)
                    {
                        ExtrudeCut(res, ShiftFace(it.Face, dx, dy), L, k, zb, zt, cutters, "KT-3D-TUONG", low ? "tường thấp" : "tường", it.E, null, null);
                        res.Walls++;
                    }
                    // Only full-height, non-low walls are raised to the pitched roofs of this
                    // storey, and roofs with Struct == 1 are skipped.
                    if (!low && zt - zb >= 1)
                    {
                        foreach (var rf in pmRoof)
                            if (rf.Item3 == k && rf.Item2.Struct != 1)
                                WallToRoof(res, it, rf.Item1, zt, dx, dy, k, L.Name);
                    }
                    // Only the first loop of the face, its outer boundary, joins the slab outline,
                    // and low walls also join lowOutline.
                    foreach (var loop in ShiftFace(it.Face, dx, dy).Take(1))
                    {
                        var pth = PathOf(loop.ToList());
                        outline.Add(pth);
                        if (low) lowOutline.Add(pth);
                    }
                }
                // Keeps only positively oriented union loops, the outer boundaries, which later
                // decide whether an untagged room counts as OPEN.
                var wallOuter = outline.Count > 0
                    ? Clipper.Union(outline, FillRule.NonZero).Where(Clipper.IsPositive).ToList()
                    : new List<PathD>();
                // Columns are extruded over the full clear height from Z0 and also widen the slab
                // outline.
                foreach (var c in cols.Where(mine))
                {
                    var cf = ShiftFace(c.Face, dx, dy);
                    res.Parts.Add(new Part { B = AcisWriter.Extrusion(cf, L.Z0, h), Layer = "KT-3D-COT", Storey = L.Name, What = "cột", Src = c.E, Level = k });
                    res.Cols++;
                    outline.Add(PathOf(cf[0].ToList()));
                }
                foreach (var kc in StructCols(ex))
                {
                    // Structural columns already sorted into cols are skipped so they are not
                    // built twice. The rest span Z1 − Z0, including the slab zone.
                    if (!Inside(L.Box, kc.Cx, kc.Cy) || cols.Any(c => ReferenceEquals(c.E, kc.E))) continue;
                    AddG3(res, o, new G3 { Q = kc.Q, Zb = 0, Zt = L.Z1 - L.Z0, Layer = "KT-3D-COT", What = kc.What }, L, k, dx, dy, kc.E, "COT");
                    res.Cols++;
                    outline.Add(new PathD(kc.Q.Select(q => new PointD(q[0] + dx, q[1] + dy))));
                }
                // Each beam yields the boxes that fall within this storey, placed relative to Z0.
                foreach (var b in ex.Beams)
                    foreach (var (q, z0, z1, _) in BeamBoxes(b, L))
                        AddG3(res, o, new G3 { Q = q, Zb = z0 - L.Z0, Zt = z1 - L.Z0, Layer = "KT-3D-DAM", What = "dầm " + b.It?.Name }, L, k, dx, dy, BeamSrc(ex, b), "DAM");
                // The shaft lookup is passed only when shafts exist, so bodies skip cutting
                // otherwise.
                var shaftFn = shaftCut.Count != 0 ? shaftAtZ : null;
                // Bodies carrying a stair are built in the stair step below.
                foreach (var kb in bodies.Where(b => b.Level == k && b.Stair == null))
                {
                    AddKc(res, o, kb, L, k, dx, dy, shaftFn);
                    res.Kc++;
                }
                foreach (var r in rails.Where(mine))
                {
                    // Railings rise RailH from the storey floor.
                    res.Parts.Add(new Part { B = AcisWriter.Extrusion(ShiftFace(r.Face, dx, dy), L.Z0, o.RailH), Layer = "KT-3D-LANCAN", Storey = L.Name, What = "lan can", Src = r.E, Level = k });
                    res.Rails++;
                }
                BuildExtra(res, o, ex, L, k, dx, dy, h, cutters);

                // sàn phác trong tầng
                var flatFloors = new PathsD();
                // A sketch floor belongs to the storey holding the average of its vertices.
                foreach (var fw in floors)
                {
                    var fy = KtArch2.Pts(fw.Item1);
                    if (fy.Count < 3) continue;
                    double fcx = fy.Average(q => q[0]), fcy = fy.Average(q => q[1]);
                    if (!Inside(L.Box, fcx, fcy)) continue;
                    var sf = fw.Item2;
                    var cut = new PathsD();
                    if (holesOf.TryGetValue(fw.Item1.Handle, out var hl))
                        foreach (var hp in hl)
                            cut.Add(new PathD(KtArch2.Pts(hp).Select(q => new PointD(q[0], q[1]))));
                    // Shaft cuts are stored in model coordinates, so they are moved back by −dx,
                    // −dy into the floor's own plan.
                    if (shaftCut.TryGetValue(k, out var sc))
                        foreach (var sp in sc)
                            cut.Add(new PathD(sp.Select(q => new PointD(q.x - dx, q.y - dy))));
                    PathsD rest = cut.Count > 0
                        ? Clipper.Difference(new PathsD { new PathD(fy.Select(q => new PointD(q[0], q[1]))) }, cut, FillRule.NonZero)
                        : null;
                    // A difference of 1 or less between the cut area and the full area means the
                    // cuts removed nothing.
                    double area = Math.Abs(Clipper.Area(new PathD(fy.Select(q => new PointD(q[0], q[1])))));
                    // Three cases. A multi floor that is not really cut builds from its whole
                    // outline. A floor that is really cut builds from what remains and counts a
                    // hole. Anything else is one top surface whose vertex heights come from ZAt.
                    // For example, area 100 with a corner cut of 4 leaves 96, which is the second
                    // case.
                    if (sf.Multi && (rest == null || Math.Abs(Math.Abs(rest.Sum(q => Clipper.Area(q))) - area) <= 1))
                    {
                        var whole = new PathsD { new PathD(fy.Select(q => new PointD(q[0], q[1]))) };
                        foreach (var g3 in KtArch2.FloorWithHoles(sf, whole))
                            AddG3(res, o, g3, L, k, dx, dy, fw.Item1, "SAN");
                    }
                    else if (rest != null && Math.Abs(Math.Abs(rest.Sum(q => Clipper.Area(q))) - area) > 1)
                    {
                        foreach (var g3 in KtArch2.FloorWithHoles(sf, rest))
                            AddG3(res, o, g3, L, k, dx, dy, fw.Item1, "SAN");
                        res.FloorHoles++;
                    }
                    else
                    {
                        AddG3(res, o, new G3 { Top = fy.Select(q => new[] { q[0], q[1], sf.ZAt(q[0], q[1]) }).ToList(), T = sf.T, Layer = "KT-3D-SAN", What = sf.Slope != 0 ? "sàn dốc" : "sàn phác" }, L, k, dx, dy, fw.Item1, "SAN");
                    }
                    // Flat single floors with an offset under 300 are later cut out of the storey
                    // slab so the two do not overlap.
                    if (Math.Abs(sf.Off) < 300 && sf.Slope == 0 && !sf.Multi)
                        flatFloors.Add(new PathD(fy.Select(q => new PointD(q[0] + dx, q[1] + dy))));
                    res.SketchFloors++;
                }

                // biên phòng: VOID khoét sàn + mái, OPEN chỉ bỏ mái
                var voids = new PathsD();
                var noRoof = new PathsD();
                foreach (var rm in holesFloor.Where(mine))
                {
                    var gx = PathOf(ShiftFace(rm.Face, dx, dy)[0].ToList());
                    roomCatFor.TryGetValue(rm.E, out var cat);
                    if (cat == null && wallOuter.Count > 0 && gx.Count > 2)
                    {
                        var ctr = new PointD(gx.Average(q => q.x), gx.Average(q => q.y));
                        if (!wallOuter.Any(w => Clipper.PointInPolygon(ctr, w) == PointInPolygonResult.IsInside))
                            cat = "OPEN";
                    }
                    if (cat == "VOID") { voids.Add(gx); noRoof.Add(gx); }
                    else
                    {
                        outline.Add(gx);
                        if (cat == "OPEN") noRoof.Add(gx);
                    }
                }

                // F holds the four footprint corners as eight x,y values, and each opening is
                // built in the storey holding its centre.
                foreach (var op in ops.Where(q => Inside(L.Box, q.Cx, q.Cy)))
                {
                    var pts = new List<double[]>();
                    for (int m = 0; m < 4; m++)
                        pts.Add(new[] { op.F[2 * m] + dx, op.F[2 * m + 1] + dy });
                    var face = RegionOps.OrientFace(new List<List<Seg>> { Poly(pts) });
                    double head = L.Z0 + op.Sill + op.H;
                    // Unless NoCut is set, a piece is added above the head up to top and another
                    // from the floor up to the sill, each only when taller than 1.
                    if (!op.NoCut)
                    {
                        if (top - head > 1)
                            res.Parts.Add(new Part { B = AcisWriter.Extrusion(face, head, top - head), Layer = "KT-3D-TUONG", Storey = L.Name, What = op.Lomo ? "tường trên lỗ mở" : "lanh tô", Src = op.E, Level = k });
                        if (op.Sill > 1)
                            res.Parts.Add(new Part { B = AcisWriter.Extrusion(face, L.Z0, Math.Min(op.Sill, h)), Layer = "KT-3D-TUONG", Storey = L.Name, What = op.Lomo ? "tường dưới lỗ mở" : "tường dưới bậu", Src = op.E, Level = k });
                    }
                    // A KT_LOMO opening only gets these wall pieces, never a leaf.
                    if (op.Lomo) { res.Ops++; continue; }
                    // a and b are the midpoints of edges 0–3 and 1–2, so a→b runs along the
                    // opening at mid-depth. n is edge 0→3 across the wall, and its length is the
                    // thickness.
                    double ax = (pts[0][0] + pts[3][0]) / 2, ay = (pts[0][1] + pts[3][1]) / 2;
                    double bx = (pts[1][0] + pts[2][0]) / 2, by = (pts[1][1] + pts[2][1]) / 2;
                    double nx = pts[3][0] - pts[0][0], ny = pts[3][1] - pts[0][1];
                    double thick = Math.Sqrt(nx * nx + ny * ny);
                    // The leaf is limited to the space between the sill and top.
                    double leafH = Math.Min(op.H, top - L.Z0 - op.Sill);
                    List<KtDoor3D.Piece> pieces = null;
                    double pw = 0, pd = 0;
                    bool fam = false;
                    // Family doors are tried first, and detailed doors only when not a family and
                    // DoorDetail is set. An exception leaves pieces null, which leads to the
                    // simple leaf.
                    if (leafH > 1 && op.E is Insert fi && Kx.Has(fi, "LORLEFEN_FAM"))
                    {
                        fam = true;
                        try { pieces = KtFamily.DoorPieces(fi, out pw, out pd); } catch { pieces = null; }
                    }
                    if (!fam && o.DoorDetail && leafH > 1 && op.E is Insert di)
                    {
                        try { pieces = KtDoor3D.Build(di, op.F, op.Win, leafH, out pw, out pd, out _); } catch { pieces = null; }
                    }
                    if (pieces != null && pieces.Count > 0 && pw > 1 && pd > 1)
                    {
                        // u and v scale piece coordinates of width pw and depth pd onto edges 0→1
                        // and 0→3, and at(s, t) maps them into plan. For example, pw = 900 on a
                        // 900-long edge gives unit scaling.
                        double ux = (pts[1][0] - pts[0][0]) / pw, uy = (pts[1][1] - pts[0][1]) / pw;
                        double vx = (pts[3][0] - pts[0][0]) / pd, vy = (pts[3][1] - pts[0][1]) / pd;
                        Func<double, double, double[]> at = (s, t) => new[] { pts[0][0] + s * ux + t * vx, pts[0][1] + s * uy + t * vy };
                        foreach (var pc in pieces)
                        {
                            // Tris holding at least 36 values (four triangles of nine numbers) are
                            // treated as a mesh of x,y,z triangles. Vertices are not shared, and Z
                            // is raised by floor plus sill.
                            if (pc.Tris != null && pc.Tris.Count >= 36)
                            {
                                var hullPts = new List<double[]>();
                                var hullFaces = new List<int[]>();
                                for (int t = 0; t + 8 < pc.Tris.Count; t += 9)
                                {
                                    var tri = new int[3];
                                    for (int v = 0; v < 3; v++)
                                    {
                                        var xy = at(pc.Tris[t + 3 * v], pc.Tris[t + 3 * v + 1]);
                                        tri[v] = hullPts.Count;
                                        hullPts.Add(new[] { xy[0], xy[1], L.Z0 + op.Sill + pc.Tris[t + 3 * v + 2] });
                                    }
                                    hullFaces.Add(tri);
                                }
                                // A negative cross product means the mapping mirrors the piece, so
                                // each triangle's winding is reversed.
                                if (Math.Sign(ux * vy - uy * vx) < 0)
                                    foreach (var tri in hullFaces) { int sw = tri[1]; tri[1] = tri[2]; tri[2] = sw; }
                                var part = new Part { Layer = pc.Layer, Storey = L.Name, What = pc.What, Src = op.E, Level = k, Rgb = pc.Rgb, HullPts = hullPts, HullFaces = hullFaces };
                                // With QuadOnly only the mesh is kept. A failing polyhedron leaves
                                // B null, but the part is still added.
                                if (!o.QuadOnly)
                                {
                                    try { part.B = AcisWriter.Polyhedron(hullPts, hullFaces, false); } catch { }
                                }
                                res.Parts.Add(part);
                            }
                            else
                            {
                                // Pieces without a mesh are rectangles over S0..S1 × T0..T1,
                                // extruded from Z0 to Z1 above the sill, or only stored as quads
                                // under QuadOnly.
                                var quad = new List<double[]> { at(pc.S0, pc.T0), at(pc.S1, pc.T0), at(pc.S1, pc.T1), at(pc.S0, pc.T1) };
                                if (o.QuadOnly)
                                    res.Parts.Add(new Part { Layer = pc.Layer, Storey = L.Name, What = pc.What, Src = op.E, Level = k, Rgb = pc.Rgb, Quad = quad, Zb = L.Z0 + op.Sill + pc.Z0, Zt = L.Z0 + op.Sill + pc.Z1 });
                                else
                                {
                                    var qf = RegionOps.OrientFace(new List<List<Seg>> { Poly(quad) });
                                    if (qf.Count > 0)
                                        res.Parts.Add(new Part { B = AcisWriter.Extrusion(qf, L.Z0 + op.Sill + pc.Z0, pc.Z1 - pc.Z0), Layer = pc.Layer, Storey = L.Name, What = pc.What, Src = op.E, Level = k, Rgb = pc.Rgb, Quad = quad, Zb = L.Z0 + op.Sill + pc.Z0, Zt = L.Z0 + op.Sill + pc.Z1 });
                                }
                            }
                        }
                    }
                    else if (thick > 1 && leafH > 1)
                    {
                        // The simple leaf is 30 thick for windows and 40 for doors, centred on
                        // a→b. For example, a 200-thick wall scales n to ±20 for a door.
                        double half = (op.Win ? 30 : 40) / 2.0;
                        nx = nx / thick * half;
                        ny = ny / thick * half;
                        var leaf = new List<double[]>
                        {
                            new[] { ax - nx, ay - ny },
                            new[] { bx - nx, by - ny },
                            new[] { bx + nx, by + ny },
                            new[] { ax + nx, ay + ny }
                        };
                        var lf = RegionOps.OrientFace(new List<List<Seg>> { Poly(leaf) });
                        if (lf.Count > 0)
                            res.Parts.Add(new Part { B = AcisWriter.Extrusion(lf, L.Z0 + op.Sill, leafH), Layer = op.Win ? "KT-3D-KINH" : "KT-3D-CUA", Storey = L.Name, What = op.Win ? "kính cửa sổ" : "cánh cửa", Src = op.E, Level = k });
                    }
                    // Every opening in the storey is counted, with or without a leaf.
                    res.Ops++;
                }

                // Stair holes from this storey cut the slab of the storey above, and stairs also
                // add to this storey's outline.
                var stairHole = new PathsD();
                foreach (var st in stairs.Where(s => Inside(L.Box, s.Bx, s.By)))
                    StairSolid(res, o, st.P, st.Bx, st.By, st.Ang, st.Src, st.V.Id ?? "", L, k, dx, dy, h, stairHole, outline);
                foreach (var kb in bodies.Where(b => b.Level == k && b.Stair != null))
                {
                    StairSolid(res, o, kb.Stair, kb.K.X, kb.K.Y, kb.K.E.Rotation, kb.K.E, kb.K.It.Name, L, k, dx, dy, h, stairHole, outline);
                    res.Kc++;
                }
                stairHoles[k] = stairHole;

                var slab = new PathsD();
                var roof = new PathsD();
                if (outline.Count > 0)
                {
                    slab = Clipper.Union(outline, FillRule.NonZero);
                    // Growing by 30 and shrinking by 30 closes gaps narrower than 60 between
                    // touching pieces. Pieces with area of 1 or less are then dropped.
                    slab = Clipper.InflatePaths(Clipper.InflatePaths(slab, 30, JoinType.Miter, EndType.Polygon), -30, JoinType.Miter, EndType.Polygon);
                    slab = new PathsD(slab.Where(q => Math.Abs(Clipper.Area(q)) > 1));
                    // The flat roof starts as the slab minus VOID and OPEN rooms, then minus the
                    // eave outlines of this storey's pitched roofs.
                    roof = noRoof.Count > 0
                        ? Clipper.Difference(slab, Clipper.Union(noRoof, FillRule.NonZero), FillRule.NonZero)
                        : new PathsD(slab);
                    var eaves = new PathsD();
                    foreach (var rf in pmRoof.Where(t => t.Item3 == k))
                        eaves.Add(new PathD(rf.Item1.Eave.Select(q => new PointD(q.X + dx, q.Y + dy))));
                    if (eaves.Count > 0) roof = Clipper.Difference(roof, eaves, FillRule.NonZero);
                }
                var slabSrc = new PathsD(slab);
                // The slab of storey k also covers the roof outline of storey k−1.
                if (k > 0 && prevRoof != null) slabSrc.AddRange(prevRoof);
                // A storey that owns a body slab and has no walls gets no ordinary slab.
                if (bodySlabSet.Contains(k) && walls.Count == 0) slabSrc.Clear();
                if (slabSrc.Count > 0)
                {
                    // The slab is cut by voids, stair holes from below, matched body slabs, flat
                    // sketch floors and shafts, and is extruded from Z0 − Slab up to Z0.
                    var slabCut = new PathsD(voids);
                    if (k > 0 && stairHoles.TryGetValue(k - 1, out var below)) slabCut.AddRange(below);
                    if (bodyFloors.TryGetValue(k, out var bf)) slabCut.AddRange(bf);
                    slabCut.AddRange(flatFloors);
                    if (shaftCut.TryGetValue(k, out var skc)) slabCut.AddRange(skc);
                    foreach (var f in Diff(Clipper.Union(slabSrc, FillRule.NonZero), slabCut))
                    {
                        res.Parts.Add(new Part { B = AcisWriter.Extrusion(f, L.Z0 - o.Slab, o.Slab), Layer = "KT-3D-SAN", Storey = L.Name, What = "sàn", Level = k });
                        res.Slabs++;
                    }
                }
                // On the top storey low walls, grown by 2, are cut from the roof. Shrinking and
                // growing by 150 then removes strips narrower than 300.
                if (k == lv.Count - 1 && roof.Count > 0 && lowOutline.Count > 0)
                {
                    roof = Clipper.Difference(roof, Clipper.InflatePaths(Clipper.Union(lowOutline, FillRule.NonZero), 2, JoinType.Miter, EndType.Polygon), FillRule.NonZero);
                    roof = Clipper.InflatePaths(Clipper.InflatePaths(roof, -150, JoinType.Miter, EndType.Polygon), 150, JoinType.Miter, EndType.Polygon);
                }
                if (k == lv.Count - 1 && roof.Count > 0)
                {
                    // Body slabs and shafts under key lv.Count cut the top roof, which is extruded
                    // from top up by Slab.
                    var roofCut = new PathsD((bodyFloors.TryGetValue(lv.Count, out var la) ? la : new PathsD())
                        .Concat(shaftCut.TryGetValue(lv.Count, out var lb) ? lb : new PathsD()));
                    foreach (var f in Diff(roof, roofCut))
                    {
                        res.Parts.Add(new Part { B = AcisWriter.Extrusion(f, top, o.Slab), Layer = "KT-3D-SAN", Storey = L.Name, What = "mái", Level = k });
                        res.Slabs++;
                    }
                }
                // The roof outline is kept for every storey, not only the top, because the next
                // storey's slab uses it.
                prevRoof = roof;
            }

            // mái dốc, cửa mái, tường thu hồi
            foreach (var pr in pmRoof)
            {
                var g = pr.Item1;
                var L = lv[pr.Item3];
                double dx = o.Px - L.Ox, dy = o.Py - L.Oy;
                List<Tuple<Entity, KtDormer.G>> dormers;
                // A dormer lookup that throws leaves the roof without dormers.
                try { dormers = KtDormer.Of(doc, pr.Item4, g); }
                catch { dormers = new List<Tuple<Entity, KtDormer.G>>(); }
                var dcut = dormers.Count > 0 ? DormerCuts(dormers) : new PathsD();
                foreach (var dm in dormers)
                    DormerParts(res, dm.Item1, dm.Item2, dx, dy, L.Name, pr.Item3);
                // Warns when the eave height differs from the storey top by more than 50.
                if (Math.Abs(g.In.ZWall - L.Z1) > 50)
                    res.Warn.Add("mái dốc trên " + L.Name + ": chân mái " + Math.Round(g.In.ZWall) + " khác đỉnh tầng " + Math.Round(L.Z1)
                        + " (tầng " + Math.Round(L.Z0) + " … " + Math.Round(L.Z1) + ")");
                foreach (var fc in g.Faces)
                {
                    // Faces of a trimmed roof, or faces touching a dormer cut, are merged, have
                    // the dormer cuts removed and are built as 120-thick loops on the face plane.
                    // A failure there becomes a warning.
                    if (roofCutSet.Contains(g) || dcut.Count > 0 && fc.Parts.Any(pp => pp.Count >= 3
                            && Clipper.Intersect(new PathsD { new PathD(pp.Select(q => new PointD(q.X, q.Y))) }, dcut, FillRule.NonZero).Count > 0))
                    {
                        var ls = new PathsD(fc.Parts.Where(pp => pp.Count >= 3).Select(pp => new PathD(pp.Select(q => new PointD(q.X, q.Y)))));
                        if (ls.Count == 0) continue;
                        foreach (var lt in Diff(Clipper.Union(ls, FillRule.NonZero), dcut))
                        {
                            try
                            {
                                res.Parts.Add(new Part { B = SlantedLoops(lt, fc.Pl, dx, dy, 120), Layer = "KT-3D-MAI", Storey = L.Name, What = "mặt mái", Src = pr.Item4, Level = pr.Item3 });
                            }
                            catch (Exception err)
                            {
                                res.Warn.Add("mái giao " + pr.Item4.Handle.ToString("X") + ": mặt " + fc.Id + " không dựng được (" + err.Message + ")");
                            }
                        }
                        continue;
                    }
                    foreach (var pp in fc.Parts)
                    {
                        if (pp.Count < 3) continue;
                        // Other face parts with at least three points are lifted onto their
                        // plane's Z and built as 120-thick slabs.
                        var q3 = pp.Select(q => new[] { q.X + dx, q.Y + dy, fc.Pl.Z(q) }).ToList();
                        res.Parts.Add(new Part { B = Slanted(q3, 120), Layer = "KT-3D-MAI", Storey = L.Name, What = "mặt mái", Src = pr.Item4, Level = pr.Item3 });
                    }
                }
                foreach (var gw in g.Gables)
                {
                    if (gw.Pts.Count < 3) continue;
                    // A gable is a prism 220 thick, offset along the normal of A→B. It has front
                    // and back n-gons plus n side quads, so a triangle gives five faces. Gables
                    // shorter than 1 are skipped.
                    var dv = gw.B - gw.A;
                    double len = Math.Sqrt(dv.X * dv.X + dv.Y * dv.Y);
                    if (len < 1) continue;
                    double nx = -dv.Y / len * 220, ny = dv.X / len * 220;
                    var front = gw.Pts.Select(q => new[] { q[0] + dx, q[1] + dy, q[2] }).ToList();
                    var all = new List<double[]>(front);
                    all.AddRange(front.Select(q => new[] { q[0] + nx, q[1] + ny, q[2] }));
                    int n = front.Count;
                    var faces = new List<int[]> { Enumerable.Range(0, n).ToArray(), Enumerable.Range(n, n).ToArray() };
                    for (int m = 0; m < n; m++)
                    {
                        int m2 = (m + 1) % n;
                        faces.Add(new[] { m, m2, n + m2, n + m });
                    }
                    res.Parts.Add(new Part { B = AcisWriter.Polyhedron(all, faces, true), Layer = "KT-3D-TUONG", Storey = L.Name, What = "tường thu hồi", Src = pr.Item4, Level = pr.Item3 });
                }
                // Each pitched roof is counted once, whether or not any of its faces built.
                res.Roofs++;
            }
            return res;
        }
    }
}
