/*
 * Rebuilds wall outlines around door openings and drives wall stretching in a CAD document.
 * Compute reads a source outline (an LwPolyline or ACIS body) and gathers the doors, old hosted
 * walls and finish bases linked to it. It subtracts door footprints, fitted to the wall band, and
 * produces a Plan without touching the document. Apply writes that Plan through CadEditor as a
 * Region wall, a hatch and finish Regions. Stretch and FollowJoins move outline vertices, re-path
 * owned hatches and finishes, and then run Compute followed by Apply for each moved source.
 * Stretch groups its edits between Begin and End and undoes the group after a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.XData;
using CSMath;

namespace Dalmerix.Studio
{
    // Performer cho KT_HOST
    public static class KtEdit
    {
        /// <summary>
        /// Result of Compute, consumed by Apply; a non-null Error means the lists may be partial,
        /// and RebuildHosts, FollowJoins and Stretch never pass such a plan to Apply.
        /// </summary>
        public sealed class Plan
        {
            public Entity Src;
            /// <summary>
            /// Inserts linked to Src through KT_HOST whose insert point lies within 1000 units of
            /// the source box, including KT_NOCUT ones.
            /// </summary>
            public List<Entity> Doors = new();
            /// <summary>
            /// Entities linked through KT_HOSTW near the source box; Apply reuses the first Region
            /// among them and deletes the rest.
            /// </summary>
            public List<Entity> OldWalls = new();
            /// <summary>
            /// Entities linked through KT_FINISH_BASE near the source box; each one yields one
            /// Plaster entry.
            /// </summary>
            public List<Entity> Bases = new();
            /// <summary>
            /// Source loops minus door and curtain cuts; stays null when Compute stops with an
            /// Error.
            /// </summary>
            public List<AcisWriter.Face> Visible;
            /// <summary>
            /// Per finish base: the base entity, its pad value, and its own outline minus cuts
            /// widened by that pad.
            /// </summary>
            public List<Tuple<Entity, double, List<AcisWriter.Face>>> Plaster = new();
            public string Error;
        }

        // ===== Hinh Z=0 cua nguon =====
        public static List<double[]> Loops(Entity e)
        {
            // Returns zero, one or several closed loops as flat x,y arrays; any other entity type,
            // or an ACIS outline that reports an error, gives an empty list, which Compute reports
            // as no outline.
            var outLoops = new List<double[]>();
            if (e is LwPolyline pl)
            {
                // When a polyline's normal points down, its OCS X axis is opposite to world X, so
                // X is negated to get plan coordinates; SetLoops applies the same sign when
                // writing back.
                int s = pl.Normal.Z < 0 ? -1 : 1;
                var xy = new double[pl.Vertices.Count * 2];
                for (int i = 0; i < pl.Vertices.Count; i++)
                {
                    xy[2 * i] = s * pl.Vertices[i].Location.X;
                    xy[2 * i + 1] = pl.Vertices[i].Location.Y;
                }
                // Unlike the ACIS loops below, the polyline loop is kept without a length check.
                outLoops.Add(AcisWriter.Clean(xy, 1e-6));
            }
            else if (e is ModelerGeometry mg && mg.AcisData != null)
            {
                var o = AcisOutline.From(mg.AcisData, mg.IsBinaryAcisData);
                if (o.Error == null)
                    foreach (var l in o.Loops)
                    {
                        var c = AcisWriter.Clean(l, 1e-6);
                        // Six values are three points, the fewest that can enclose area; shorter
                        // cleaned loops are dropped.
                        if (c.Length >= 6) outLoops.Add(c);
                    }
            }
            return outLoops;
        }
        static double[] Bbox(IEnumerable<double[]> loops)
        {
            // Min starts above max, so input with no points leaves x0 > x1 and the method returns
            // null.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var l in loops)
                for (int i = 0; i + 1 < l.Length; i += 2)
                {
                    x0 = Math.Min(x0, l[i]); x1 = Math.Max(x1, l[i]);
                    y0 = Math.Min(y0, l[i + 1]); y1 = Math.Max(y1, l[i + 1]);
                }
            // Box layout is {minX, minY, maxX, maxY}, the layout NearBox and the box checks
            // elsewhere index.
            return x0 > x1 ? null : new[] { x0, y0, x1, y1 };
        }

        // Vet cua trong mat phang nguon (NOCUT bo qua o noi goi).
        // Tra null neu cua khong hop le.
        public static double[] Footprint(Insert d, double plasterMargin, out string err)
        {
            // Builds the cut rectangle in opening-local space, where x runs from w to w+h and y
            // spans the thickness, then rotates it by KT_FOOT's angle about KT_FOOT's offset,
            // scales it by the insert scales, rotates it by the insert rotation and moves it to
            // the insert point.
            err = null;
            // Only double entries count; any count other than three rejects the door.
            var ko = Kx.Values(d, "KT_OPENING").OfType<double>().ToList();
            if (ko.Count != 3) { err = "cua " + d.Handle.ToString("X") + " thieu KT_OPENING"; return null; }
            var kf = Kx.Values(d, "KT_FOOT").OfType<double>().ToList();
            // Missing KT_FOOT entries default to zero; the third one is in degrees and is
            // converted to radians.
            double fx = kf.Count > 0 ? kf[0] : 0, fy = kf.Count > 1 ? kf[1] : 0,
                fa = kf.Count > 2 ? kf[2] * Math.PI / 180 : 0;
            double w = ko[0], h = ko[1], t = ko[2];
            double q = d.XScale, s = d.YScale, ang = d.Rotation;
            // A positive dynamic width replaces h, plus the first double under KT_DYNADD, or 0
            // when there is none.
            double mass = DynWidth(d);
            if (mass > 0) h = mass + (Kx.Values(d, "KT_DYNADD").OfType<double>().FirstOrDefault()); // KT_OPENING cu stale
            // Zero scales are rejected here because the margin below divides by them.
            if (h <= 0 || t <= 0 || Math.Abs(q) <= 1e-9 || Math.Abs(s) <= 1e-9)
            { err = "cua " + d.Handle.ToString("X") + ": rong / day / ti le khong hop le"; return null; }
            // Only an upward Z normal is accepted, because the math below applies the rotation
            // directly in world XY.
            if (Math.Abs(d.Normal.X) > 1e-6 || Math.Abs(d.Normal.Y) > 1e-6 || d.Normal.Z < 0)
            { err = "cua " + d.Handle.ToString("X") + " khong o WCS XY"; return null; }
            // Dividing by the smaller absolute scale keeps the margin at least plasterMargin after
            // scaling; e.g. margin 10 with scales 2 and 0.5 gives n = 20 local units, which
            // becomes 10 after scaling y by 0.5.
            double n = plasterMargin / Math.Max(1e-9, Math.Min(Math.Abs(q), Math.Abs(s)));
            // Half depth is half the thickness plus 0.01 plus the margin, so the cut overshoots
            // the wall faces slightly.
            double yLo = t / 2 + 0.01 + n;
            // Corner order is (w,-y), (w+h,-y), (w+h,y), (w,y); FitWall relies on corners 0 and 3
            // forming the thickness edge and on corners 0 and 2 being opposite.
            var pts = new[] { new[] { w, -yLo }, new[] { w + h, -yLo }, new[] { w + h, yLo }, new[] { w, yLo } };
            var o = new double[8];
            for (int i = 0; i < 4; i++)
            {
                // Example: w=0, h=900, t=200, no KT_FOOT, scales 1, rotation 0, insert at (1000,0)
                // and margin 0 give corners (1000,-100.01), (1900,-100.01), (1900,100.01),
                // (1000,100.01).
                double px = fx + pts[i][0] * Math.Cos(fa) - pts[i][1] * Math.Sin(fa);
                double py = fy + pts[i][0] * Math.Sin(fa) + pts[i][1] * Math.Cos(fa);
                double gx = q * px, gy = s * py;
                o[2 * i] = d.InsertPoint.X + gx * Math.Cos(ang) - gy * Math.Sin(ang);
                o[2 * i + 1] = d.InsertPoint.Y + gx * Math.Sin(ang) + gy * Math.Cos(ang);
            }
            return o;
        }
        // Chieu rong lo mo lay tu thuoc tinh dong (KT_DYNWIDTH), 0 neu khong co.
        public static double DynWidth(Insert d)
        {
            // KT_DYNWIDTH names the linear dynamic parameter to read; no name or a zero X scale
            // yields 0.
            string name = Kx.Values(d, "KT_DYNWIDTH").OfType<string>().FirstOrDefault();
            if (string.IsNullOrEmpty(name) || Math.Abs(d.XScale) <= 1e-9) return 0;
            try
            {
                var p = DynBlock.Props(d).FirstOrDefault(x => x.Kind == DynBlock.PropKind.Linear && x.Name == name);
                // The value is divided by |XScale| because Footprint multiplies h by XScale again;
                // an exception while reading the properties also yields 0.
                return p != null && p.Value > 0 ? p.Value / Math.Abs(d.XScale) : 0;
            }
            catch { return 0; }
        }

        // ===== Hinh hoc =====
        static bool SegHit(double ax, double ay, double bx, double by,
            double cx, double cy, double dx, double dy, out double hx, out double hy)
        {
            // Parametric intersection: t is the position on AB and k the position on CD, and both
            // must lie in [0,1]; parallel or collinear segments (den near zero) count as no hit.
            hx = hy = 0;
            double r = bx - ax, s = by - ay, u = dx - cx, v = dy - cy;
            double den = r * v - s * u;
            if (Math.Abs(den) < 1e-15) return false;
            double t = ((cx - ax) * v - (cy - ay) * u) / den;
            double k = ((cx - ax) * s - (cy - ay) * r) / den;
            if (t < 0 || t > 1 || k < 0 || k > 1) return false;
            hx = ax + t * r; hy = ay + t * s;
            return true;
        }
        // Khoang tuong quanh cua. Tra nguyen vet neu khong tim thay khoang tuong gan.
        public static double[] FitWall(double[] f, List<double[]> loops, double span, double finish)
        {
            // Corners 0 and 2 are opposite, so their midpoint is the footprint centre; the edge
            // from corner 0 to corner 3 gives the direction across the wall and its length th.
            double cx = (f[0] + f[4]) / 2, cy = (f[1] + f[5]) / 2;
            double ang = Math.Atan2(f[7] - f[1], f[6] - f[0]);
            double th = Math.Sqrt((f[6] - f[0]) * (f[6] - f[0]) + (f[7] - f[1]) * (f[7] - f[1]));
            double cos = Math.Cos(ang), sin = Math.Sin(ang);
            // The probe runs 2*span each way from the centre, span being the source box diagonal,
            // so a centre near the source gives a probe that reaches past the source on both
            // sides.
            double half = 2 * span;
            double ax = cx - cos * half, ay = cy - sin * half, bx = cx + cos * half, by = cy + sin * half;
            var hit = new List<double>();
            foreach (var l in loops)
            {
                int n = l.Length / 2;
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    // Each hit is stored as its signed distance from the centre along the probe.
                    if (SegHit(ax, ay, bx, by, l[2 * i], l[2 * i + 1], l[2 * j], l[2 * j + 1], out double hx, out double hy))
                        hit.Add((hx - cx) * cos + (hy - cy) * sin);
                }
            }
            hit.Sort();
            var ch = new List<double>();
            // Hits closer than 1e-6 are merged, so a probe through a vertex shared by two edges
            // counts once.
            foreach (var v in hit)
                if (ch.Count == 0 || Math.Abs(v - ch[ch.Count - 1]) > 1e-6) ch.Add(v);
            double[] best = null;
            // Sorted hits are paired in order as enter/leave intervals of the wall band; d is 0
            // when the centre lies inside an interval, otherwise it is the gap to the nearer end.
            for (int i = 0; i + 1 < ch.Count; i += 2)
            {
                double a = ch[i], b = ch[i + 1];
                double d = a > 0 ? a : (b < 0 ? -b : 0);
                if (best == null || d < best[0]) best = new[] { d, a, b };
            }
            // When the nearest band is farther than max(200, th), the door counts as not on this
            // wall and the raw footprint is returned.
            if (best == null || best[0] > Math.Max(200, th)) return f; // cua khong tren tuong
            // The band is widened by 0.1 plus the finish on both sides so the cut passes through
            // both faces.
            double lo = best[1] - 0.1 - finish, hi = best[2] + 0.1 + finish;
            double sh = th / 2;
            // Corners 0 and 1 sit at -th/2 and corners 2 and 3 at +th/2, so the shifts put them at
            // exactly lo and hi; e.g. a band from -110 to 90 with finish 0 gives a cut from -110.1
            // to 90.1 across the wall.
            return new[] { f[0] + cos * (sh + lo), f[1] + sin * (sh + lo), f[2] + cos * (sh + lo), f[3] + sin * (sh + lo),
                f[4] + cos * (hi - sh), f[5] + sin * (hi - sh), f[6] + cos * (hi - sh), f[7] + sin * (hi - sh) };
        }

        /// <summary>
        /// True when the point lies within 1000 units of the box on each axis; a null box yields
        /// false.
        /// </summary>
        static bool NearBox(double[] box, double x, double y) => box != null
            && x >= box[0] - 1000 && x <= box[2] + 1000 && y >= box[1] - 1000 && y <= box[3] + 1000;

        // Tinh toan thuan, KHONG DUNG vao tai lieu (ktPlan)
        public static Plan Compute(KtModel m, Entity src, List<double[]> srcLoops = null)
        {
            // Callers may pass the loops in to avoid recomputing them; the same loops feed the
            // cuts, FitWall and the difference.
            var pln = new Plan { Src = src };
            var loops = srcLoops ?? Loops(src);
            var box = Bbox(loops);
            if (box == null) { pln.Error = "nguon khong co duong bao"; return pln; }
            // The box diagonal serves as FitWall's probe length.
            double span = Math.Sqrt((box[2] - box[0]) * (box[2] - box[0]) + (box[3] - box[1]) * (box[3] - box[1]));

            // Only linked entities near the current outline are used; links far from it are
            // ignored for this plan.
            foreach (var d in m.RefsTo(src, "KT_HOST").OfType<Insert>())
                if (NearBox(box, d.InsertPoint.X, d.InsertPoint.Y)) pln.Doors.Add(d);
            foreach (var w in m.RefsTo(src, "KT_HOSTW"))
            {
                var b = KtModel.Box(w);
                if (b != null && NearBox(box, (b[0] + b[2]) / 2, (b[1] + b[3]) / 2)) pln.OldWalls.Add(w);
            }
            foreach (var fb in m.RefsTo(src, "KT_FINISH_BASE"))
            {
                var b = KtModel.Box(fb);
                if (b != null && NearBox(box, (b[0] + b[2]) / 2, (b[1] + b[3]) / 2)) pln.Bases.Add(fb);
            }
            // More than 100 doors stops the plan before any footprint work.
            if (pln.Doors.Count > 100) { pln.Error = "qua 100 lo mo tren mot nguon"; return pln; }

            var cuts = new List<IEnumerable<double[]>>();
            foreach (Insert d in pln.Doors)
            {
                // KT_NOCUT doors stay in Doors but cut nothing.
                if (Kx.Has(d, "KT_NOCUT")) continue;
                string fe;
                var f = Footprint(d, 0, out fe);
                // One invalid door fails the whole plan with that door's message and leaves
                // Visible null.
                if (f == null) { pln.Error = fe; return pln; }
                cuts.Add(new[] { FitWall(f, loops, span, 0) });
            }

            // Curtain cuts from KtCurtainEmbed are added as further single-loop cut groups.
            foreach (var ck in KtCurtainEmbed.CutsFor(src, loops, 1.0))
                cuts.Add(new[] { ck });
            pln.Visible = PolyOps.Difference(loops, cuts);

            foreach (var fb in pln.Bases)
            {
                // The pad is the first double under KT_FINISH_BASE, 0 if there is none; it widens
                // both the footprint and the wall fit.
                double pad = Kx.Values(fb, "KT_FINISH_BASE").OfType<double>().FirstOrDefault();
                var c2 = new List<IEnumerable<double[]>>();
                foreach (Insert d in pln.Doors)
                {
                    if (Kx.Has(d, "KT_NOCUT")) continue;
                    string fe;
                    // An invalid door is skipped here instead of failing, because the main pass
                    // above already returned on any invalid cutting door.
                    var f = Footprint(d, pad, out fe);
                    if (f != null) c2.Add(new[] { FitWall(f, loops, span, pad) });
                }
                // The curtain margin is pad + 1.0, in line with the 1.0 used for the wall cut.
                foreach (var ck in KtCurtainEmbed.CutsFor(src, loops, pad + 1.0))
                    c2.Add(new[] { ck });
                // Each base is cut from its own outline, not from the source outline.
                pln.Plaster.Add(Tuple.Create(fb, pad, PolyOps.Difference(Loops(fb), c2)));
            }
            return pln;
        }

        public static void Apply(CadEditor ed, KtModel m, Plan p)
        {
            // The order is wall, hatch, deletions, then finishes, since the hatch and finish tags
            // use the wall's handle.
            var doc = ed.Doc;

            // When no region data comes back for Visible, every old wall and everything it owns
            // through KT_OWNER or KT_FINISH_OWNER is deleted and nothing is created.
            byte[] data = AcisWriter.Region(p.Visible);
            // Reusing the first old Region keeps its handle, so links to it survive the rebuild.
            var wall = p.OldWalls.FirstOrDefault(w => w is Region);
            if (data == null)
            {
                if (p.OldWalls.Count > 0)
                    ed.Delete(p.OldWalls.Concat(p.OldWalls.SelectMany(w => m.RefsTo(w, "KT_OWNER")
                        .Concat(m.RefsTo(w, "KT_FINISH_OWNER")))).ToList());
                return;
            }
            bool core = Kx.Has(p.Src, "KT_WALL_CORE");
            if (wall != null)
            ed.EditEntity(wall, delegate { ((Region)wall).AcisData = data; }, "Dựng lại tường có cửa");
            else
            {
                // A source tagged KT_WALL_CORE puts the wall on KT-HATCH but takes the lineweight
                // of the KT-TUONG layer.
                wall = new Region { AcisData = data, Layer = KtWalls.EnsureLayer(doc, core ? "KT-HATCH" : "KT-TUONG") };
                if (core) wall.LineWeight = KtWalls.EnsureLayer(doc, "KT-TUONG").LineWeight;
                // The source's XData is copied to the new wall, except KT_STATE and KT_WALLAX.
                foreach (var x in p.Src.ExtendedData)
                {
                    if (x.Key.Name == "KT_STATE" || x.Key.Name == "KT_WALLAX") continue;
                    wall.ExtendedData.Add(x.Key.Name, new ExtendedData(x.Value.Records));
                }
                // KT_HOSTW with the source handle is the link Compute follows to collect OldWalls
                // on the next rebuild.
                Kx.Set(wall, "KT_HOSTW", p.Src.Handle);
                ed.AddEntities(new List<Entity> { wall }, "Thêm đối tượng");
            }
            // Every old wall other than the one kept is deleted below.
            var dead = p.OldWalls.Where(w => w != wall).ToList();

            // KT_SOURCE holds the hatch settings in order: an integer, a gap (default
            // KtWalls.DefaultGap) and an angle (default pi/4), all passed to MakeHatch.
            var ext = Kx.Values(p.Src, "KT_SOURCE");
            int mi = ext.Count > 0 ? Convert.ToInt32(ext[0]) : 0;
            double gp = ext.Count > 1 ? Convert.ToDouble(ext[1]) : KtWalls.DefaultGap(doc);
            double sa = ext.Count > 2 ? Convert.ToDouble(ext[2]) : Math.PI / 4;
            // Hatches owned by any old wall; the first one is kept and rewritten so its handle
            // survives.
            var osHatch = p.OldWalls.SelectMany(w => m.RefsTo(w, "KT_OWNER")).OfType<Hatch>().ToList();
            var nh = KtWalls.MakeHatch(doc, PolyOps.AllLoops(p.Visible).ToList(), mi, gp, sa);
            var keepH = osHatch.FirstOrDefault();
            if (nh != null && keepH != null)
                ed.EditEntity(keepH, delegate
                {
                    keepH.Paths = nh.Paths; keepH.Pattern = nh.Pattern;
                    keepH.PatternType = nh.PatternType; keepH.IsSolid = nh.IsSolid;
                    // The kept hatch is re-owned to the surviving wall, because it may belong to a
                    // wall that is about to be deleted.
                    Kx.Set(keepH, "KT_OWNER", wall.Handle);
                }, "Dựng lại hatch tường");
            else if (nh != null)
            {
                Kx.Set(nh, "KT_OWNER", wall.Handle);
                ed.AddEntities(new List<Entity> { nh }, "Thêm đối tượng");
            }
            // When no new hatch was made, all old hatches are deleted; otherwise all but the kept
            // one.
            var deadH = osHatch.Where(h => nh == null || h != keepH).Cast<Entity>().ToList();

            // All finish regions of the old walls, the kept wall included, are deleted and
            // recreated from Plaster below.
            var dead2 = p.OldWalls.SelectMany(w => m.RefsTo(w, "KT_FINISH_OWNER")).ToList();
            var dead3 = deadH.Concat(dead2).Concat(dead).ToList();
            if (dead3.Count > 0) ed.Delete(dead3);

            var lay = KtWalls.EnsureLayer(doc, "KT-VUA");
            foreach (var item in p.Plaster)
            {
                byte[] rb = AcisWriter.Region(item.Item3);
                // A Plaster entry that yields no region data is skipped.
                if (rb == null) continue;
                var r = new Region { AcisData = rb, Layer = lay };
                Kx.Set(r, "KT_FINISH_OWNER", wall.Handle);
                // KT_PLASTER stores the pad, and KT_FINISH_OWNER ties the region to the wall so
                // later rebuilds and stretches find it.
                Kx.Set(r, "KT_PLASTER", item.Item2);
                var mat = Kx.Values(item.Item1, "KT_FINISH_MAT").OfType<string>().FirstOrDefault();
                if (mat != null) Kx.Set(r, "KT_FINISH_MAT", mat);
                // The base's material from KtMaterials.Of is also copied when present.
                var dm = KtMaterials.Of(item.Item1);
                if (dm != null) Kx.Set(r, "LORLEFEN_MAT", dm);
                ed.AddEntities(new List<Entity> { r }, "Thêm đối tượng");
            }
        }

        // Nguon cua cac cua duoc chon ma ban than nguon chua nam trong tap chon.
        public static List<ulong> DoorHosts(IEnumerable<Entity> ents)
        {
            // Zero handles, hosts that are already selected and duplicates are dropped.
            var set = new HashSet<ulong>(ents.Select(e => e.Handle));
            return ents.Where(e => e is Insert && Kx.Has(e, "KT_HOST"))
                .Select(e => Kx.Handle(e, "KT_HOST")).Where(h => h != 0 && !set.Contains(h))
                .Distinct().ToList();
        }

        public static bool AutoRebuild
        {
            // The setting is stored as a string; anything other than "0" reads as enabled.
            get => TorvoLia.UiMem.Get("ktlink_auto") != "0";
            set => TorvoLia.UiMem.Set("ktlink_auto", value ? "1" : "0");
        }

        public static int RebuildHosts(CadEditor ed, IEnumerable<ulong> hosts)
        {
            // Returns how many hosts were rebuilt; missing handles, non-source entities and plans
            // with an Error are skipped without notice.
            int n = 0;
            foreach (var h in hosts)
            {
                if (!ed.Doc.TryGetCadObject<CadObject>(h, out var o)) continue;
                var src = o as Entity;
                if (src == null || !KtModel.IsSource(src)) continue;
                // The model is rebuilt for each host because every Apply adds and deletes
                // entities.
                var mm = KtModel.Build(ed.Doc);
                var pp = KtEdit.Compute(mm, src);
                if (pp.Error != null) continue;
                KtEdit.Apply(ed, mm, pp);
                n++;
            }
            return n;
        }

        static bool InBox(double[] b, double x, double y)
            => x >= b[0] && x <= b[2] && y >= b[1] && y <= b[3];
        // Dich cac pelroro nam trong khung di (dx, dy).
        static List<double[]> Stretch(List<double[]> loops, double[] box,
            double dx, double dy, out bool moved)
        {
            // Loops are cloned, so the input stays unchanged; moved becomes true when at least one
            // vertex lies inside the inclusive box.
            moved = false;
            var outs = new List<double[]>();
            foreach (var o in loops)
            {
                var l = (double[])o.Clone();
                for (int i = 0; i + 1 < l.Length; i += 2)
                    if (InBox(box, l[i], l[i + 1]))
                    { l[i] += dx; l[i + 1] += dy; moved = true; }
                outs.Add(l);
            }
            return outs;
        }
        // loops -> mat REGION, null neu vong tu cat / chong nhau
        static List<AcisWriter.Face> RegionOf(List<double[]> loops, out string err)
        {
            // Rejects any self-crossing loop, then builds faces and compares their area with a
            // signed sum: a loop adds its area when an even number of other loops contain it and
            // subtracts it when that number is odd.
            err = null;
            foreach (var l in loops)
            {
                var pts = new List<double[]>();
                for (int i = 0; i + 1 < l.Length; i += 2) pts.Add(new[] { l[i], l[i + 1] });
                if (KtWalls.Crosses(pts)) { err = "vong tuong tu cat sau khi keo"; return null; }
            }
            var fs = PolyOps.Faces(PolyOps.Normalize(loops));
            double sum = 0;
            foreach (var l in loops)
            {
                // Example: an outer loop of 1000 x 200 with one 100 x 100 hole inside gives 200000
                // - 10000 = 190000; a face area off by more than max(1, 1e-6*sum) counts as
                // overlapping loops.
                int depth = loops.Count(o => o != l && KtWalls.Inside(o, InPoint(l)[0], InPoint(l)[1]));
                sum += (depth % 2 == 0 ? 1 : -1) * Math.Abs(KtWalls.Area(l));
            }
            if (Math.Abs(PolyOps.Area(fs) - sum) > Math.Max(1, 1e-6 * Math.Abs(sum)))
            {
                err = "cac vong tuong chong nhau sau khi keo"; return null;
            }
            return fs;
        }
        static double[] InPoint(double[] l)
        {
            // Picks the longest edge by Manhattan length and returns a point 0.5 units off its
            // midpoint along the perpendicular, on the side chosen by the sign of KtWalls.Area;
            // this point is the containment probe for that loop.
            int n = l.Length / 2; int k = 0; double best = -1;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double d = Math.Abs(l[2 * j] - l[2 * i]) + Math.Abs(l[2 * j + 1] - l[2 * i + 1]);
                if (d > best) { best = d; k = i; }
            }
            int m = (k + 1) % n;
            double ux = l[2 * k], uy = l[2 * k + 1], vx = l[2 * m], vy = l[2 * m + 1];
            double len = Math.Sqrt((vx - ux) * (vx - ux) + (vy - uy) * (vy - uy));
            double s = KtWalls.Area(l) > 0 ? 1 : -1;
            return new[] { (ux + vx) / 2 - s * 0.5 * (vy - uy) / len,
                (uy + vy) / 2 + s * 0.5 * (vx - ux) / len };
        }
        static void SetLoops(CadEditor ed, Entity e, List<double[]> loops, string name)
        {
            if (e is LwPolyline pl)
            {
                // Only the first loop is written to a polyline; vertices are trimmed from the end
                // or padded with zeros to match its count, then overwritten, with the same X sign
                // as Loops.
                var l = loops[0]; int s = pl.Normal.Z < 0 ? -1 : 1;
                ed.EditEntity(pl, delegate
                {
                    while (pl.Vertices.Count > l.Length / 2) pl.Vertices.RemoveAt(pl.Vertices.Count - 1);
                    while (pl.Vertices.Count < l.Length / 2)
                        pl.Vertices.Add(new LwPolyline.Vertex(new XY(0, 0)));
                    for (int i = 0; i < l.Length / 2; i++)
                        pl.Vertices[i].Location = new XY(s * l[2 * i], l[2 * i + 1]);
                }, name);
            }
            else if (e is Region rg)
            {
                // A Region is rewritten only when the loops pass RegionOf and region data comes
                // back; otherwise it stays as it is, and other entity types are ignored.
                string err; var fs = RegionOf(loops, out err);
                var data = fs != null ? AcisWriter.Region(fs) : null;
                if (data != null)
                    ed.EditEntity(rg, delegate { rg.AcisData = data; }, name);
            }
        }
        // Dung lai Paths cua hatch theo cac vong moi.
        static void SetHatchLoops(CadEditor ed, Hatch h, List<double[]> loops)
        {
            var paths = new List<Hatch.BoundaryPath>();
            foreach (var l in loops)
            {
                // A loop whose first vertex lies inside another loop becomes a non-external path,
                // a hole; every other loop is marked external.
                bool inner = loops.Any(o => o != l && KtWalls.Inside(o, l[0], l[1]));
                var bp = new Hatch.BoundaryPath
                {
                    Flags = inner ? BoundaryPathFlags.Polyline
                                  : BoundaryPathFlags.External | BoundaryPathFlags.Polyline
                };
                var pl = new Hatch.BoundaryPath.Polyline { IsClosed = true };
                for (int i = 0; i + 1 < l.Length; i += 2)
                    pl.Vertices.Add(new XYZ(l[i], l[i + 1], 0));
                bp.Edges.Add(pl);
                paths.Add(bp);
            }
            ed.EditEntity(h, delegate { h.Paths = paths; }, "Kéo hatch tường");
        }
        // Cac tuong noi voi vung vua keo: pelroro cham vung cu truot theo canh ke
        // de giu goc noi, roi dung lai cua / hatch / vua.
        public static int FollowJoins(CadEditor ed, List<double[]> old, double dx, double dy,
            HashSet<Entity> exclude)
        {
            // Walls and sources that touch the old region slide their touching vertices along
            // adjacent edges by the drag; returns the count of changed entities, or 0 for a zero
            // drag or no old loops. Every check runs before the first edit, so a throw there
            // leaves the document unchanged.
            double dn = Math.Sqrt(dx * dx + dy * dy);
            if (dn < 1e-9 || old == null || old.Count == 0) return 0;
            double nx = dx / dn, ny = dy / dn;   // huong keo chuan hoa
            // The bounding box of the old loops is a cheap prefilter for onOld and for entity
            // boxes.
            double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
            foreach (var l in old)
                for (int k = 0; k + 1 < l.Length; k += 2)
                {
                    bx0 = Math.Min(bx0, l[k]); by0 = Math.Min(by0, l[k + 1]);
                    bx1 = Math.Max(bx1, l[k]); by1 = Math.Max(by1, l[k + 1]);
                }
            // diem trong hoac GAN duong bao vung cu, +-1 sai so
            Func<double, double, bool> onOld = delegate (double x, double y)
            {
                // Points outside the box grown by 1 are rejected before the per-loop tests.
                if (x < bx0 - 1 || x > bx1 + 1 || y < by0 - 1 || y > by1 + 1) return false;
                foreach (var l in old)
                    if (KtWalls.Inside(l, x, y) || DistLoop(l, x, y) <= 1.0) return true;
                return false;
            };
            // pelroro truot theo canh ke gan huong keo nhat; |cos| < 0,2 -> dich thang
            Func<double[], int, double[]> slide = delegate (double[] l, int i)
            {
                // Only neighbours off the old region guide the slide, since those neighbours stay
                // in place.
                int n = l.Length / 2; double[] best = null; double bcos = 0;
                foreach (int j in new[] { (i + 1) % n, (i - 1 + n) % n })
                {
                    double vx = l[2 * j] - l[2 * i], vy = l[2 * j + 1] - l[2 * i + 1];
                    double vn = Math.Sqrt(vx * vx + vy * vy);
                    if (vn < 1e-6 || onOld(l[2 * j], l[2 * j + 1])) continue;
                    // c is the cosine between the edge and the drag direction; the edge with the
                    // largest |c| wins.
                    double c = (vx * nx + vy * ny) / vn;
                    if (Math.Abs(c) > Math.Abs(bcos)) { bcos = c; best = new[] { vx / vn, vy / vn }; }
                }
                if (best == null || Math.Abs(bcos) < 0.2)
                    return new[] { l[2 * i] + dx, l[2 * i + 1] + dy };
                // Moving dn/bcos along the edge gives a projection of exactly dn on the drag; e.g.
                // drag (100,0) and edge direction (0.6,0.8) give t = 166.67 and a shift of (100,
                // 133.33), so the vertex stays on that edge's line.
                double t = dn / bcos;
                return new[] { l[2 * i] + best[0] * t, l[2 * i + 1] + best[1] * t };
            };
            Func<List<double[]>, Tuple<List<double[]>, bool>> move = delegate (List<double[]> loops)
            {
                // Every vertex on the old region moves, each one slid against the original loop,
                // so neighbours are judged at their old positions; the bool reports whether any
                // vertex moved.
                bool any = false;
                var outL = new List<double[]>();
                foreach (var l in loops)
                {
                    var ol = (double[])l.Clone();
                    for (int k = 0; k + 1 < l.Length; k += 2)
                        if (onOld(l[k], l[k + 1]))
                        {
                            var p = slide(l, k / 2);
                            ol[k] = p[0]; ol[k + 1] = p[1]; any = true;
                        }
                    outL.Add(ol);
                }
                return Tuple.Create(outL, any);
            };
            var tuong = new List<Tuple<Entity, List<double[]>>>();   // tuong
            var nguon = new List<Tuple<Entity, List<double[]>>>();   // nguon
            foreach (var e in ed.Doc.Entities.ToList())
            {
                // Walls with KT_HOSTW are skipped because Apply regenerates them from their
                // source.
                if (exclude.Contains(e)) continue;
                bool isSrc = KtModel.IsSource(e), isWall = KtModel.IsWall(e);
                if (!isSrc && !isWall) continue;
                if (isWall && Kx.Has(e, "KT_HOSTW")) continue;
                // chi lay tuong CHAM vung keo
                var box = ed.Cs.BoxOf(e);
                // A null box keeps the entity; otherwise its box must touch the old region grown
                // by 1.
                if (box != null && (box[2] < bx0 - 1 || box[0] > bx1 + 1
                    || box[3] < by0 - 1 || box[1] > by1 + 1)) continue;
                var res = move(Loops(e));
                if (!res.Item2) continue;
                // A Region whose moved loops fail RegionOf, or a polyline that would self-cross,
                // aborts the whole call with InvalidOperationException.
                if (e is Region rg0 && RegionOf(res.Item1, out var er2) == null)
                    throw new InvalidOperationException("tường nối " + e.Handle.ToString("X") + ": " + er2);
                if (e is LwPolyline pl0)
                {
                    var lp = new List<double[]>();
                    for (int k = 0; k + 1 < res.Item1[0].Length; k += 2)
                        lp.Add(new[] { res.Item1[0][k], res.Item1[0][k + 1] });
                    if (KtWalls.Crosses(lp))
                        throw new InvalidOperationException("tường nối " + e.Handle.ToString("X") + " sẽ tự cắt");
                }
                (isSrc ? nguon : tuong).Add(Tuple.Create(e, res.Item1));
            }
            if (tuong.Count + nguon.Count == 0) return 0;

            // One model serves the reference lookups for all plain walls and sources below.
            var md = KtModel.Build(ed.Doc);
            // truc tuong keo theo canh dai nhat cua vong dau
            Action<Entity> dragAx = delegate (Entity e)
            {
                // Axis data moves only for entities that XWorld.Has accepts; the direction is the
                // longest edge of the first loop, read after SetLoops has run.
                if (!XWorld.Has(e)) return;
                var lps = Loops(e); double any = 0, aby = 0, bm = 0;
                if (lps.Count > 0)
                {
                    var l = lps[0]; int n = l.Length / 2;
                    for (int i = 0; i < n; i++)
                    {
                        int j = (i + 1) % n;
                        double vx = l[2 * j] - l[2 * i], vy = l[2 * j + 1] - l[2 * i + 1];
                        double vn = Math.Sqrt(vx * vx + vy * vy);
                        if (vn > bm) { bm = vn; any = vx / vn; aby = vy / vn; }
                    }
                }
                // Points on the old region move like slide: straight when |c| < 0.2, otherwise by
                // dn/c along the axis direction; with no loops the direction is zero, so c is 0
                // and points shift straight.
                double c = any * nx + aby * ny;
                ed.EditProps(new[] { e }, delegate (Entity x)
                {
                    XWorld.StretchMap(x, delegate (XYZ w)
                    {
                        if (!onOld(w.X, w.Y)) return null;
                        return Math.Abs(c) < 0.2 ? new XYZ(w.X + dx, w.Y + dy, w.Z)
                            : new XYZ(w.X + any * dn / c, w.Y + aby * dn / c, w.Z);
                    });
                }, "Kéo trục tường nối");
            };
            foreach (var pr in tuong)
            {
                SetLoops(ed, pr.Item1, pr.Item2, "Kéo tường nối");
                dragAx(pr.Item1);
                // Hatches are re-pathed from the wall's new loops, and finishes are slid with the
                // same rule as the wall.
                foreach (var h in md.RefsTo(pr.Item1, "KT_OWNER").OfType<Hatch>())
                    SetHatchLoops(ed, h, Loops(pr.Item1));
                foreach (var fo in md.RefsTo(pr.Item1, "KT_FINISH_OWNER"))
                {
                    var r2 = move(Loops(fo));
                    if (r2.Item2) SetLoops(ed, fo, r2.Item1, "Kéo vữa tường nối");
                }
            }
            foreach (var pr in nguon)
            {
                var src = pr.Item1;
                SetLoops(ed, src, pr.Item2, "Kéo nguồn tường nối");
                dragAx(src);
                foreach (var fb in md.RefsTo(src, "KT_FINISH_BASE"))
                {
                    var r2 = move(Loops(fb));
                    if (r2.Item2) SetLoops(ed, fb, r2.Item1, "Kéo vữa nền tường nối");
                }
                {
                    // A fresh model is built after the edits above so Compute sees the moved
                    // source; a plan error throws.
                    var m2 = KtModel.Build(ed.Doc);
                    var pln = Compute(m2, src);
                    if (pln.Error != null) throw new InvalidOperationException(pln.Error);
                    Apply(ed, m2, pln);
                }
            }
            return tuong.Count + nguon.Count;
        }

        static double DistLoop(double[] l, double x, double y)
        {
            // Shortest distance from the point to any edge of the closed loop; each edge parameter
            // is clamped to [0,1], and a zero-length edge uses its start point.
            int n = l.Length / 2; double best = double.MaxValue;
            for (int k = 0; k < n; k++)
            {
                int m = (k + 1) % n;
                double ax = l[2 * k], ay = l[2 * k + 1], bx = l[2 * m], by = l[2 * m + 1];
                double ex = bx - ax, ey = by - ay, ll = ex * ex + ey * ey;
                double t = ll < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * ex + (y - ay) * ey) / ll));
                double fx = ax + ex * t - x, fy = ay + ey * t - y;
                best = Math.Min(best, Math.Sqrt(fx * fx + fy * fy));
            }
            return best;
        }

        public static string Stretch(CadEditor ed, double[] box, double dx, double dy)
        {
            // Moves every wall or source vertex inside the box by (dx,dy), rebuilds hosted walls
            // through their sources, then hands everything else to StretchOps; reports the outcome
            // as a message string instead of throwing.
            var srcs = new List<Tuple<Entity, List<double[]>>>();
            var walls = new List<Tuple<Entity, List<double[]>>>();
            var linkedWalls = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
            // The box is normalised, so any two opposite corners work.
            box = new[] { Math.Min(box[0], box[2]), Math.Min(box[1], box[3]),
                Math.Max(box[0], box[2]), Math.Max(box[1], box[3]) };
            foreach (var e in ed.Doc.Entities.ToList())
            {
                bool isSrc = KtModel.IsSource(e);
                bool isWall = KtModel.IsWall(e);
                if (!isSrc && !isWall) continue;
                if (isWall && Kx.Has(e, "KT_HOSTW"))
                {   // tuong co cua: dung lai tu nguon
                    // Hosted walls are only recorded, so the generic stretch leaves them alone
                    // while Apply rebuilds them.
                    linkedWalls.Add(e);
                    continue;
                }
                // chi lay CHAM vung keo
                var box1 = ed.Cs.BoxOf(e);
                if (box1 != null && (box1[2] < box[0] || box1[0] > box[2]
                    || box1[3] < box[1] || box1[1] > box[3])) continue;
                bool ok;
                var ls = Stretch(Loops(e), box, dx, dy, out ok);
                // Entities with no vertex inside the box are skipped.
                if (!ok) continue;
                // Validation failures return before Begin, so nothing has been edited yet.
                if (e is Region rg0 && RegionOf(ls, out var er0) == null)
                    return "Không kéo được: " + er0 + " (" + e.Handle.ToString("X") + ")";
                if (e is LwPolyline plv)
                {
                    var pts = new List<double[]>();
                    for (int i = 0; i + 1 < ls[0].Length; i += 2) pts.Add(new[] { ls[0][i], ls[0][i + 1] });
                    if (KtWalls.Crosses(pts))
                        return "Không kéo được: biên tường tự cắt (" + e.Handle.ToString("X") + ")";
                }
                (isSrc ? srcs : walls).Add(Tuple.Create(e, ls));
            }
            // The model is built only when there is a wall or source to stretch.
            var md = srcs.Count + walls.Count > 0 ? KtModel.Build(ed.Doc) : null;
            var touched = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
            int whole = 0;
            // All edits below form one group; its label depends on whether any walls are involved.
            ed.Begin(srcs.Count + walls.Count > 0 ? "Kéo tường" : "Kéo");
            try
            {
                foreach (var pr in walls)
                {
                    SetLoops(ed, pr.Item1, pr.Item2, "Kéo tường");
                    // touched collects every entity handled here so StretchOps does not move it a
                    // second time.
                    touched.Add(pr.Item1);
                    // Axis data is stretched with the same box and offset as the outline.
                    if (XWorld.Has(pr.Item1))
                        ed.EditProps(new[] { pr.Item1 }, delegate (Entity x)
                        { XWorld.Stretch(x, box, dx, dy); }, "Kéo trục tường");
                    foreach (var h in md.RefsTo(pr.Item1, "KT_OWNER").OfType<Hatch>())
                    {
                        SetHatchLoops(ed, h, Loops(pr.Item1));
                        touched.Add(h);
                    }
                    foreach (var fo in md.RefsTo(pr.Item1, "KT_FINISH_OWNER"))
                    {
                        bool ok3;
                        var lf = Stretch(Loops(fo), box, dx, dy, out ok3);
                        if (ok3) SetLoops(ed, fo, lf, "Kéo vữa");
                        touched.Add(fo);
                    }
                }
                foreach (var pr in srcs)
                {
                    var src = pr.Item1;
                    SetLoops(ed, src, pr.Item2, "Kéo nguồn tường");
                    touched.Add(src);
                    if (XWorld.Has(src))
                        ed.EditProps(new[] { src }, delegate (Entity x)
                        { XWorld.Stretch(x, box, dx, dy); }, "Kéo trục tường");
                    foreach (var fb in md.RefsTo(src, "KT_FINISH_BASE"))
                    {
                        bool ok3;
                        var lf = Stretch(Loops(fb), box, dx, dy, out ok3);
                        if (ok3) SetLoops(ed, fb, lf, "Kéo vữa nền");
                        touched.Add(fb);
                    }
                    // Doors whose insert point lies inside the box move with the source, together
                    // with what Expand returns for them, before Compute runs.
                    var inBox = md.RefsTo(src, "KT_HOST").OfType<Insert>()
                        .Where(d => InBox(box, d.InsertPoint.X, d.InsertPoint.Y)).Cast<Entity>().ToList();
                    if (inBox.Count > 0)
                    {
                        ed.Move(KtModel.Build(ed.Doc).Expand(inBox, true), dx, dy);
                        foreach (var o in inBox) touched.Add(o);
                    }
                    // A fresh model lets Compute see the moved source and doors; old walls are
                    // marked touched because Apply reuses or deletes them.
                    var m2 = KtModel.Build(ed.Doc);
                    var pln = Compute(m2, src);
                    if (pln.Error != null) throw new InvalidOperationException(pln.Error);
                    foreach (var o in pln.OldWalls) touched.Add(o);
                    Apply(ed, m2, pln);
                }
                // StretchOps.Run gets a predicate that is true for entities handled here or tied
                // to the wall system, plus a mover that shifts a list after Expand; its result is
                // the count reported as other objects.
                whole = StretchOps.Run(ed, box, dx, dy, delegate (Entity e)
                    {
                        return touched.Contains(e) || KtModel.IsSource(e) || KtModel.IsWall(e)
                            || linkedWalls.Contains(e)
                            || Kx.Has(e, "KT_OWNER") || Kx.Has(e, "KT_FINISH_OWNER")
                            || Kx.Has(e, "KT_FINISH_BASE") || Kx.Has(e, "KT_HOST");
                    },
                    delegate (List<Entity> whole) { ed.Move(KtModel.Build(ed.Doc).Expand(whole, false), dx, dy); });
            }
            catch (Exception ex)
            {
                // On any failure the group is closed and, if it recorded actions, undone, so wall
                // edits already made in this call are rolled back.
                int openActs = ed.OpenActs;
                ed.End();
                if (openActs > 0) ed.Undo();   // ROLL BACK moi bien doi truoc loi
                return "Không kéo được: " + ex.Message;
            }
            ed.End();
            // With no walls involved, the message reports only StretchOps' count; otherwise it
            // reports the counts of srcs and walls, plus other objects when there are any.
            if (srcs.Count + walls.Count == 0)
                return whole > 0 ? "Đã kéo " + whole + " đối tượng" : "Không có đối tượng nào trong khung";
            return "Đã kéo " + srcs.Count + " tường thường, " + walls.Count
                + " tường có cửa (dựng lại ô cửa)" + (whole > 0 ? ", " + whole + " đối tượng khác" : "");
        }
    }
}
