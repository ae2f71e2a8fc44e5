/*
 * Furnishes a room outline in a CAD drawing with generated furniture layouts. Openings collects
 * the door and window inserts whose centres lie near the outline's edges, and RoomAt finds the
 * outline around a picked point. Begin builds a Session from the points and openings, adds notes
 * about walls, obstacles and shape, and generates candidate layouts through Furnish. The Session
 * holds those layouts and the option set: Apply steps through the layouts or changes an option and
 * regenerates, and Commit writes the current layout. Auto runs Begin and commits the first layout
 * in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio
{
    public static class KtFurnish
    {
        /// <summary>
        /// Invariant culture, so numbers in messages and in the input dump use a dot decimal
        /// separator whatever the machine settings.
        /// </summary>
        private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Keyed by the room kind codes that Session.Kind uses.
        /// </summary>
        public static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            {"PN", "BỐ TRÍ PHÒNG NGỦ"}, {"WC", "BỐ TRÍ VỆ SINH"}, {"BEP", "BỐ TRÍ BẾP"},
            {"KHACH", "BỐ TRÍ PHÒNG KHÁCH"}, {"AN", "BỐ TRÍ PHÒNG ĂN"}
        };

        // leaf count of a door-ish block from its name; null if unknown
        private static int? Leaves(string name)
        {
            // The name is normalised by KtDoors.Norm and then split on spaces and common
            // punctuation, with empty tokens dropped.
            var t = KtDoors.Norm(name ?? "").Split(new[] {' ', '-', '_', '(', ')', ',', '.'}, StringSplitOptions.RemoveEmptyEntries).ToList();
            for (int i = 0; i + 1 < t.Count; i++)
            {
                bool d1 = int.TryParse(t[i], out int a) && a > 0;
                // A number followed by LUA, another positive number and BEN is skipped, so that
                // pattern yields no leaf count at this position; tokens 2, LUA, 3, BEN give
                // nothing at the 2.
                if (t[i + 1] == "LUA" && i + 3 < t.Count && int.TryParse(t[i + 2], out int b) && b > 0 && t[i + 3] == "BEN") continue;
                // A positive number directly before CANH or LUA is the leaf count: tokens CUA, 2,
                // CANH return 2 at i = 1.
                if ((t[i + 1] == "CANH" || t[i + 1] == "LUA") && d1) return a;
                // DOOR followed by a positive number also counts, so DOOR, 3 returns 3; a zero or
                // negative number is passed over.
                if (t[i] == "DOOR" && int.TryParse(t[i + 1], out int c) && c > 0) return c;
            }
            // Null lets Openings fall back to a guess from the width.
            return null;
        }

        /// <summary>
        /// Projects P onto line AB, clamps the projection to the segment and measures to that foot.
        /// For A(0,0), B(10,0), P(15,3) the projection 15 clamps to 10, the foot is (10,0) and the
        /// distance is √34 ≈ 5.83.
        /// </summary>
        private static double SegDist(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay, L = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length segment has no direction, so the distance is taken to A.
            if (L < 1e-9) return Math.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));
            double t = Math.Max(0, Math.Min(L, ((px - ax) * dx + (py - ay) * dy) / L)), fx = ax + dx / L * t, fy = ay + dy / L * t;
            return Math.Sqrt((px - fx) * (px - fx) + (py - fy) * (py - fy));
        }

        // Every door/window that belongs to this room: its centre lies within half its
        // depth + 35 cm of an edge of the outline.
        // [kind (1 = door, 0 = window), cx, cy, ang, width, reach] (+ leaf travel, swing x, swing y for doors)
        public static List<double[]> Openings(CadDocument doc, List<double[]> pts)
        {
            var outp = new List<double[]>();
            int n = pts.Count;
            foreach (var ins in doc.Entities.OfType<Insert>())
            {
                // Only inserts tagged KT_OPENING are considered, and those without a footprint are
                // skipped too.
                if (!Kx.Has(ins, "KT_OPENING")) continue;
                var fp = KtEdit.Footprint(ins, 0, out _);
                if (fp == null) continue;
                // The footprint's first three corners are read as points 0, 1 and 2. The centre is
                // the midpoint of the 0–2 diagonal, and the angle is the direction of the 0–1
                // edge, which also gives the width.
                double cx = (fp[0] + fp[4]) / 2, cy = (fp[1] + fp[5]) / 2, ang = Math.Atan2(fp[3] - fp[1], fp[2] - fp[0]);
                double width = Math.Sqrt((fp[2] - fp[0]) * (fp[2] - fp[0]) + (fp[3] - fp[1]) * (fp[3] - fp[1]));
                bool isDoor = !string.Equals(ins.Layer?.Name, "KT-CUA-SO", StringComparison.OrdinalIgnoreCase);
                // Reach is the 1–2 edge, the opening's depth.
                double reach = Math.Sqrt((fp[4] - fp[2]) * (fp[4] - fp[2]) + (fp[5] - fp[3]) * (fp[5] - fp[3]));
                ulong hnd = Kx.Handle(ins, "KT_HOST");
                // When the host entity carries a six-value KT_QTY starting with "W" and positive
                // values at positions 4 and 5, the sixth value replaces the footprint depth as the
                // reach.
                if (hnd != 0 && doc.TryGetCadObject(hnd, out CadObject hc) && hc is Entity he)
                {
                    var hq = Kx.Values(he, "KT_QTY");
                    if (hq.Count == 6 && Equals(hq[0], "W") && hq[4] is double w && w > 0 && hq[5] is double h && h > 0) reach = h;
                }
                // A reach of 200 gives a range of 450, so an opening whose centre lies within 450
                // of any outline edge counts as this room's.
                double range = reach / 2 + 350;
                bool host = false;
                // The outline is closed: the last point joins back to the first. An empty point
                // list hosts nothing, so the result is empty.
                for (int i = 0; i < n && !host; i++)
                {
                    var A = pts[i];
                    var B = pts[(i + 1) % n];
                    if (SegDist(cx, cy, A[0], A[1], B[0], B[1]) <= range) host = true;
                }
                if (!host) continue;
                var row = new List<double> {isDoor ? 1 : 0, cx, cy, ang, width, reach};
                if (isDoor)
                {
                    string blk;
                    // The dynamic block definition's name is preferred, and if that lookup throws,
                    // the insert's own block name is used.
                    try { blk = DynBlock.Definition(ins)?.Name ?? ins.Block?.Name ?? ""; } catch { blk = ins.Block?.Name ?? ""; }
                    int? leaves = Leaves(blk);
                    // Leaf travel is the width per leaf, and names containing LUA get 0. With no
                    // leaf count in the name, widths over 1200 count as two leaves: width 1600
                    // gives 800 and width 900 gives 900.
                    double t1 = KtDoors.Norm(blk).Contains("LUA") ? 0 : width / Math.Max(1, leaves ?? (width > 1200 ? 2 : 1));
                    double swx = 0, swy = 0;
                    var m = KtDoors.Measure(ins, out _);
                    // The swing vector is the insert's local Y axis turned by its rotation and
                    // scaled by m[4], negated for a negative Y scale. It stays (0,0) when Measure
                    // returns null.
                    if (m != null) { double dir = (ins.YScale < 0 ? -1 : 1) * m[4]; swx = dir * -Math.Sin(ins.Rotation); swy = dir * Math.Cos(ins.Rotation); }
                    row.Add(t1); row.Add(swx); row.Add(swy);
                }
                outp.Add(row.ToArray());
            }
            return outp;
        }

        // One full pass for a room + one mode; fills s.Lays / s.Notes.
        public sealed class Session
        {
            /// <summary>
            /// Begin sets Db, Room, Pts and Kind. O holds the user's options, and Lays holds the
            /// layouts from the last generation that returned any.
            /// </summary>
            public Database Db;
            public Furnish.Room Room;
            public Furnish.Opts O = new Furnish.Opts();
            public List<Furnish.Layout> Lays = new List<Furnish.Layout>();
            public List<Point2d> Pts;
            public string Kind;
            public List<string> Notes = new List<string>();
            /// <summary>
            /// Gen reads Beds for bedrooms, so Begin fills it before the first Gen.
            /// </summary>
            public List<Furnish.Spec> Beds;    // cached
            public int Idx;                    // current layout
            /// <summary>
            /// Idx is clamped when read, so an out-of-range index still yields the first or last
            /// layout. The result is null only when there are no layouts.
            /// </summary>
            public Furnish.Layout Cur { get { return Lays.Count > 0 ? Lays[Math.Max(0, Math.Min(Idx, Lays.Count - 1))] : null; } }

            public List<Furnish.Layout> Gen()
            {
                // Any kind other than these four codes, PN included, is furnished as a bedroom.
                if (Kind == "WC") return Furnish.Bathroom(Db, Room, O);
                if (Kind == "BEP") return Furnish.Kitchen(Db, Room, O);
                if (Kind == "KHACH") return Furnish.Living(Db, Room, O);
                if (Kind == "AN") return Furnish.Dining(Db, Room, O);
                return Furnish.Bedroom(Db, Room, O, Beds);
            }
            public string OptKeys
            {
                get
                {
                    // Returns the space-separated option keywords that Apply accepts for this
                    // kind, besides Tiep and Truoc.
                    if (Kind == "WC") return "Khutam";
                    if (Kind == "BEP") return "Kieu Tutren";
                    if (Kind == "KHACH") return "Sofa Bantra Ghedon Tv";
                    if (Kind == "AN") return "Ghe";
                    return "Giuong Tuao Banhoc";
                }
            }
            // returns a status line ("" = applied, else why nothing changed)
            public string Apply(string kw)
            {
                // With no layouts nothing is stepped or regenerated, and the empty return looks
                // the same as a change that was applied.
                if (Lays.Count == 0) return "";
                if (kw == "Tiep" || kw == "Truoc")
                {
                    // This note is given only when a locked model leaves a single layout, because
                    // stepping then wraps back to that same layout.
                    string why = Lays.Count == 1 && Furnish.LockedKeys(O).Count > 0
                        ? "Mẫu đã chọn chỉ có một cách đặt trong phòng này (đổi mẫu bằng tùy chọn, hoặc chọn lại \"tự chọn\" để xem mẫu khác)." : "";
                    // Adding Count − 1 steps back without going negative: with 3 layouts and Idx
                    // 0, Truoc gives (0 + 2) % 3 = 2.
                    Idx = (Idx + (kw == "Tiep" ? 1 : Lays.Count - 1)) % Lays.Count;
                    return why;
                }
                string msg = "";
                // Each keyword cycles one option and builds its status line. Bed runs from -1
                // (sized by room area) through each bed index and back to -1. BathMode cycles 0–3
                // and Shape 0–2. Sofa and Table start at 0 (automatic), then go through each
                // library model. Arm is 0 for automatic, 1 for none, then model Arm − 2. Seats run
                // 0, 4, 6, 8 and back to 0. An unknown keyword returns "" without regenerating.
                if (kw == "Giuong") { O.Bed = O.Bed + 1 >= Beds.Count ? -1 : O.Bed + 1; msg = "Giường: " + (O.Bed < 0 ? "tự chọn cỡ theo phòng (" + Furnish.AreaM2(Room).ToString("0.#", IC) + " m²)" : "nệm " + Math.Round(Furnish.BedSize(Beds[O.Bed])) + " (" + Beds[O.Bed].Name + ")") + "."; }
                else if (kw == "Tuao") { O.Wardrobe = !O.Wardrobe; msg = "Tủ áo: " + (O.Wardrobe ? "có" : "không") + "."; }
                else if (kw == "Banhoc") { O.Desk = !O.Desk; msg = "Bàn học: " + (O.Desk ? "có" : "không") + "."; }
                else if (kw == "Khutam" || kw == "Bontam") { O.BathMode = (O.BathMode + 1) % 4; msg = "Khu tắm: " + (O.BathMode == 0 ? "tự chọn theo phòng" : O.BathMode == 1 ? "sen tắm mở" : O.BathMode == 2 ? "sen tắm + vách kính / cabin tắm" : "bồn tắm") + "."; }
                else if (kw == "Kieu") { O.Shape = (O.Shape + 1) % 3; msg = "Kiểu bếp: " + (O.Shape == 0 ? "tự động (I / L)" : O.Shape == 1 ? "chữ I" : "chữ L") + "."; }
                else if (kw == "Tutren") { O.Upper = !O.Upper; msg = "Tủ bếp trên: " + (O.Upper ? "có" : "không") + "."; }
                else if (kw == "Sofa") { var sv = Furnish.SofaList(Db); O.Sofa = (O.Sofa + 1) % (sv.Count + 1); msg = "Sofa: " + (O.Sofa == 0 ? "tự chọn theo tường" : "mẫu " + O.Sofa + "/" + sv.Count + " " + sv[O.Sofa - 1].Name + " dài " + Math.Round(sv[O.Sofa - 1].W)) + "."; }
                else if (kw == "Bantra") { var bt = Furnish.LibSpecs(Db, "BAN_TRA"); O.Table = (O.Table + 1) % (bt.Count + 1); msg = "Bàn trà: " + (O.Table == 0 ? "tự chọn theo cỡ sofa" : "mẫu " + O.Table + "/" + bt.Count + " " + bt[O.Table - 1].Name) + "."; }
                else if (kw == "Ghedon") { var gd = Furnish.LibSpecs(Db, "GHE_DON"); O.Arm = (O.Arm + 1) % (gd.Count + 2); msg = "Ghế đơn: " + (O.Arm == 0 ? "tự động (cùng bộ sofa, nếu đủ chỗ)" : O.Arm == 1 ? "không" : "mẫu " + (O.Arm - 1) + "/" + gd.Count + " " + gd[O.Arm - 2].Name) + "."; }
                else if (kw == "Tv") { O.Tv = !O.Tv; msg = "Kệ TV: " + (O.Tv ? "có" : "không") + "."; }
                else if (kw == "Ghe") { O.Seats = O.Seats == 0 ? 4 : O.Seats >= 8 ? 0 : O.Seats + 2; msg = "Bàn ăn: " + (O.Seats == 0 ? "tự chọn số chỗ theo phòng" : O.Seats + " chỗ") + "."; }
                else return "";
                // Set before Gen, which receives O: 24 when any option is locked to a model,
                // otherwise 0.
                O.Max = Furnish.LockedKeys(O).Count > 0 ? 24 : 0;
                var r = Gen();
                // a forced pick must survive regeneration — if not, say which model the
                // "same" picks give instead of silently keeping the old one
                if (O.Max > 0 && r.Count > 0)
                {
                    var locked = r.Where(x => Furnish.HasLocked(x, O)).ToList();
                    if (locked.Count == 0) msg += " Không đặt được đúng mẫu đã chọn trong phòng này — hiện các phương án gần nhất.";
                    else
                    {
                        // Only layouts with the same model signature as the first one that keeps
                        // the locks are kept, so stepping moves through placements of one set of
                        // models.
                        string sig0 = Furnish.ModelSig(locked[0], O);
                        r = locked.Where(x => Furnish.ModelSig(x, O) == sig0).ToList();
                    }
                }
                // On an empty result the previous layouts and Idx stay as they were.
                if (r.Count == 0) return msg + " Không có phương án với tùy chọn này - giữ phương án cũ.";
                // A successful regeneration restarts at the first layout.
                Lays = r; Idx = 0; return msg;
            }
            public int Commit()
            {
                var lay = Cur;
                if (lay == null) return 0;
                // A stopwatch exists only when profiling is on; otherwise PT receives null.
                var sw = CadEditor.Prof != null ? System.Diagnostics.Stopwatch.StartNew() : null;
                // Returns Furnish.Commit's count; with no layout the result is 0.
                int n = Furnish.Commit(Db, Room, lay, Pts, Kind);
                CadEditor.PT("BT: Commit", sw);
                return n;
            }
        }
        public static Session Begin(CadEditor ed, string kind, List<double[]> pts, List<double[]> ops, bool open)
        {
            // Each PT call below logs the time elapsed so far, under the step's label.
            var _sw = CadEditor.Prof != null ? System.Diagnostics.Stopwatch.StartNew() : null;
            string _bt = Environment.GetEnvironmentVariable("LORLEFEN_BTDUMP");
            // An optional input dump, used when the LORLEFEN_BTDUMP variable is set. Each line holds
            // kind|open|points|openings, with "R" round-trip formatting. Write failures are
            // swallowed so they cannot stop furnishing.
            if (!string.IsNullOrEmpty(_bt)) { try { System.IO.File.AppendAllText(_bt, kind + "|" + (open ? 1 : 0) + "|"
                + string.Join(";", pts.Select(q => string.Join(",", q.Select(v => v.ToString("R", IC))))) + "|"
                + string.Join(";", ops.Select(q => string.Join(",", q.Select(v => v.ToString("R", IC))))) + Environment.NewLine); } catch { } }
            // Each input point array needs at least two values, x then y.
            var s = new Session { Db = new Database(ed), Kind = kind, Pts = pts.Select(p => new Point2d(p[0], p[1])).ToList() };
            CadEditor.PT("BT: Database", _sw);
            s.Room = Furnish.MakeRoom(s.Pts, ops);
            CadEditor.PT("BT: MakeRoom", _sw);
            if (open)
            {
                // A negative count means no wall was found around the frame, so all four sides
                // count as walls. A positive count is the number of open edge segments.
                int k = Furnish.OpenSides(s.Db, s.Room, s.Pts);
                if (k < 0) s.Notes.Add("Không thấy tường (layer có chữ TUONG / WALL / COT) quanh khung — coi cả 4 cạnh là tường.");
                else if (k > 0) s.Notes.Add("Khung chọn có " + k + " đoạn cạnh hở (không có tường) — không đặt đồ tựa vào các đoạn này.");
            }
            // Items of other room kinds already in the room are counted, kept, and avoided by the
            // layouts.
            int occ = Furnish.Obstacles(s.Db, s.Room, kind);
            CadEditor.PT("BT: Obstacles", _sw);
            if (occ > 0) s.Notes.Add("Trong phòng đã có " + occ + " món của loại phòng khác — giữ nguyên, bố trí tránh ra.");
            // A fill ratio below 0.8 means the detected outline is not a rectangle.
            if (s.Room.Rectness < 0.8) s.Notes.Add("Lưu ý: biên dò được không phải hình chữ nhật (lấp đầy " + (s.Room.Rectness * 100).ToString("0", IC) + "%) — phòng thông ra hành lang / phòng khác thì chọn lại bằng [Khung 2 diem] (phím K).");
            // Must run before Gen, since bedroom generation reads Beds.
            s.Beds = Furnish.BedList(s.Db);
            CadEditor.PT("BT: BedList", _sw);
            var t0 = DateTime.Now;
            s.Lays = s.Gen();
            CadEditor.PT("BT: Gen " + kind + " (" + s.Lays.Count + " phương án)", _sw);
            TorvoLia.RibbonUi.Log("vnm-furnish " + kind + ": " + pts.Count + " pelroro, " + ops.Count + " cua, " + s.Room.Ops.Count(x => x.Open) + " ho, " + s.Room.Obst.Count + " vat can, phong " + Math.Round(s.Room.U1 - s.Room.U0) + "x" + Math.Round(s.Room.V1 - s.Room.V0) + ", " + s.Lays.Count + " phuong an, " + (DateTime.Now - t0).TotalSeconds.ToString("0.0", IC) + " s");
            for (int i = 0; i < s.Lays.Count; i++)
            {
                TorvoLia.RibbonUi.Log("   " + (i + 1) + ". " + s.Lays[i].Desc + " (" + s.Lays[i].Score.ToString("0.0", IC) + ")");
                // Each audit is wrapped on its own, so a failing check is logged and the remaining
                // layouts are still audited.
                try { var iss = TorvoLia.FurnAudit.Check(s.Room, s.Lays[i], kind); TorvoLia.RibbonUi.Log("   audit " + (i + 1) + ": " + (iss.Count == 0 ? "OK" : string.Join(" | ", iss))); }
                catch (Exception ex) { TorvoLia.RibbonUi.Log("   audit " + (i + 1) + ": loi kiem tra " + ex.Message); }
            }
            CadEditor.PT("BT: audit + log", _sw);
            if (s.Lays.Count == 0) s.Notes.Add("Phòng quá nhỏ hoặc không có tường trống đủ để bố trí (" + Math.Round(s.Room.U1 - s.Room.U0) + "×" + Math.Round(s.Room.V1 - s.Room.V0) + " mm).");
            return s;
        }

        /// <summary>
        /// Commits the first layout, since Idx starts at 0, and returns 0 when none was generated.
        /// The notes are joined into note either way.
        /// </summary>
        public static int Auto(CadEditor ed, string kind, List<double[]> pts, List<double[]> ops, bool open, out string note)
        {
            var s = Begin(ed, kind, pts, ops, open);
            note = string.Join(" ", s.Notes);
            return s.Lays.Count > 0 ? s.Commit() : 0;
        }

        // Room loop (original layers, holes skipped, nested room outlines picked)
        // around the given point; null + err when nothing is enclosed.
        public static List<double[]> RoomAt(CadDocument doc, double x, double y, out string err)
        {
            // err stays null when an outline polyline is found.
            err = null;
            // Room outline polylines on KT-BIEN-PHONG win; the smallest one enclosing the point.
            List<double[]> cand = null; double best = double.MaxValue;
            foreach (var en in doc.Entities)
            {
                if (!(en is LwPolyline || en is Region)) continue;
                // The layer match is exact and case-sensitive, and entities tagged VNM_VIEW are
                // ignored.
                if ((en.Layer?.Name ?? "") != "KT-BIEN-PHONG" || Kx.Has(en, "VNM_VIEW")) continue;
                var ls = KtEdit.Loops(en);
                if (ls.Count == 0) continue;
                // The loop with the largest absolute area is taken as the outer boundary, so hole
                // loops are skipped.
                var outp = ls.OrderByDescending(q => Math.Abs(KtWalls.Area(q))).First();
                if (!KtWalls.Inside(outp, x, y)) continue;
                double ar = Math.Abs(KtWalls.Area(outp));
                // The smallest enclosing outline wins, so a room nested inside a larger outline is
                // the one picked.
                if (ar < best) { best = ar; cand = Pts(outp); }
            }
            if (cand != null) return cand;
            // Used only when no outline polyline encloses the point; on failure its err is passed
            // out with a null result.
            var b = KtRooms.Boundary(doc, x, y, out err);
            if (b == null) return null;
            var r = new List<double[]>();
            foreach (var sg in b.Outer)
            {
                // A straight segment adds only its start point, because the next segment's start
                // supplies its end.
                if (!sg.IsArc) r.Add(new[] { sg.X0, sg.Y0 });
                else
                {
                    // Arcs are split into steps of at most π/16, with at least two steps. A
                    // quarter arc (π/2) gives 8 points at fractions 0, 1/8 … 7/8, and the next
                    // segment supplies the end.
                    int k = Math.Max(2, (int)Math.Ceiling(Math.Abs(sg.Sw) / (Math.PI / 16)));
                    for (int i = 0; i < k; i++) { var p = sg.At((double)i / k); r.Add(new[] { p.X, p.Y }); }
                }
            }
            return r;
        }
        public static List<double[]> Pts(double[] loop)
        {
            var o = new List<double[]>();
            // Turns a flat x, y, x, y array into points; a trailing odd value is dropped.
            for (int i = 0; i + 1 < loop.Length; i += 2) o.Add(new[] { loop[i], loop[i + 1] });
            return o;
        }
    }
}
