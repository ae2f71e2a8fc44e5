/*
 * Converts between a JSON-style plan of a townhouse lot and the PgFree model, with coordinates in
 * mm and the origin at the lot's lower-left corner. Build checks the lot, options, shafts, stairs
 * and per-floor rooms, then places doors by snapping their points onto walls of a plan built by
 * PlanGen.FreeBuild. Report builds the plan again, runs PlanRules, and returns per-floor summaries
 * with an ok flag and a fix hint. Layout writes a PgFree back in the shape Build reads, so a plan
 * can be edited and rebuilt. One warn list collects messages from Build and then Report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    //  ═══════════════════════════════════════════════════════════════════
    //  AiMbtdLayout — bản lề sơ đồ JSON tầng ↔ số liệu PgFree, để trợ lý AI
    //  bố trí mặt bằng nhà phố MT×Sâu rồi Dalmerix dựng + kiểm theo quy tắc
    //  nhà thật (PlanRules).  Toạ độ mm, O ở mép trái-dưới lô (MT dọc +X,
    //  sâu +Y).
    //  ═══════════════════════════════════════════════════════════════════
    internal static class AiMbtdLayout
    {
        /// <summary>
        /// Invariant culture makes number parsing and formatting use '.' whatever the machine
        /// locale, so JSON numbers read the same everywhere.
        /// </summary>
        static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
        // Loại khối PgFree cho phép trong "rooms": mọi mã PlanGen.FreeModules
        // trừ mã thang "T" + chữ số (thang dựng riêng trong "stairs"),
        // cộng các khối hoàn thiện (WCR/COR/LOGIA/THONG).
        static readonly string[] RoomKinds = PlanGen.FreeModules.Select(m => m[0]).Where(k => k.Length != 2 || k[0] != 'T' || !char.IsDigit(k[1])).Concat(new[] { "WCR", "COR", "LOGIA", "THONG" }).ToArray();

        /// <summary>
        /// Rounds to 3 decimals and drops trailing zeros: 1234.5 prints "1234.5" and 5000 prints
        /// "5000". Used for numbers inside warning text.
        /// </summary>
        static string F(double v) => Math.Round(v, 3).ToString("0.###", CI);
        static double R(double v) => Math.Round(v, 1);
        /// <summary>
        /// Accepts a point as an array [x, y] (extra items ignored) or as an object with x and y
        /// keys; [5000, 18000] gives {5000, 18000}. Any other shape gives null, which callers treat
        /// as "not given".
        /// </summary>
        static double[] Pt(object o)
        {
            var a = AiJson.Arr(o);
            if (a != null && a.Count >= 2) return new[] { Convert.ToDouble(a[0], CI), Convert.ToDouble(a[1], CI) };
            var d = AiJson.Obj(o);
            if (d != null && d.ContainsKey("x") && d.ContainsKey("y")) return new[] { AiJson.Num(d, "x"), AiJson.Num(d, "y") };
            return null;
        }
        /// <summary>
        /// Null becomes "" before Ids.Plain, and the result is upper-cased so "tm" and "TM" compare
        /// equal.
        /// </summary>
        static string Plain(string s) => Ids.Plain(s ?? "").ToUpperInvariant();

        /// <summary>Xây mô hình từ sơ đồ JSON: thang máy/giếng trời, cầu thang
        /// T0..T6 nối mọi tầng, phòng từng tầng, lưới cột tự động (tuỳ chọn),
        /// cửa máy tự đặt (tuỳ chọn) rồi cửa theo tọa độ, bám vào tường gần
        /// nhất (≤ 400 mm).</summary>
        internal static PgFree BuildPublic(Dictionary<string, object> a, List<string> warn) => Build(a, warn);
        /// <summary>
        /// These wrappers pass straight through to the private routines.
        /// </summary>
        internal static Dictionary<string, object> ReportPublic(PgFree e, List<string> warn, Dictionary<string, object> a) => Report(e, warn, a);
        internal static Dictionary<string, object> LayoutPublic(PgFree e, PgOpt o) => Layout(e, o);
        /// <summary>
        /// Reads a box from "rect" (four numbers) or from x0/y0/x1/y1 keys and orders each axis, so
        /// [4000, 6000, 1000, 2000] becomes [1000, 2000, 4000, 6000]. The key form is chosen when
        /// x0 and x1 are present. Null means neither form was found.
        /// </summary>
        static double[] Rect(Dictionary<string, object> d)
        {
            var r = AiJson.Arr(AiJson.Get(d, "rect"));
            if (r != null && r.Count >= 4)
            {
                var v = r.Take(4).Select(x => Convert.ToDouble(x, CI)).ToArray();
                return new[] { Math.Min(v[0], v[2]), Math.Min(v[1], v[3]), Math.Max(v[0], v[2]), Math.Max(v[1], v[3]) };
            }
            if (d.ContainsKey("x0") && d.ContainsKey("x1"))
            {
                double x0 = AiJson.Num(d, "x0"), y0 = AiJson.Num(d, "y0"), x1 = AiJson.Num(d, "x1"), y1 = AiJson.Num(d, "y1");
                return new[] { Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1) };
            }
            return null;
        }
        /// <summary>
        /// Zero counts as positive, so a reference point lying exactly on the wall line gives +1.
        /// </summary>
        static int Sign(double v) => v >= 0 ? 1 : -1;

        /// <summary>
        /// Steps run in a fixed order: options, then shafts and stairs copied to every floor, then
        /// rooms, then the optional column grid and auto doors. FreeBuild comes next, and manual
        /// doors come last, because they need the built walls to snap onto.
        /// </summary>
        static PgFree Build(Dictionary<string, object> a, List<string> warn)
        {
            var lot = Pt(AiJson.Get(a, "lot"));
            // The lot must be at least 2000 mm wide and 3000 mm deep, or the call fails with an
            // ArgumentException.
            if (lot == null || lot[0] < 2000 || lot[1] < 3000) throw new ArgumentException("thiếu lot [rộng mặt tiền, sâu] (mm, vd. [5000, 18000])");
            var floors = AiJson.Arr(AiJson.Get(a, "floors"));
            if (floors == null || floors.Count == 0) throw new ArgumentException("thiếu floors (danh sách tầng từ tầng 1 lên, mỗi tầng {rooms:[…], doors:[…]})");
            if (floors.Count > 12) throw new ArgumentException("tối đa 12 tầng");
            // The tum flag is read from the last floor only. When it is set, that floor is not
            // counted as a normal level: 4 floors with the last marked tum give Typical(3, true).
            bool tum = AiJson.Bool(AiJson.Obj(floors[floors.Count - 1]), "tum", false);
            var o = PgOpt.Typical(tum ? floors.Count - 1 : floors.Count, tum);
            o.W = lot[0]; o.D = lot[1]; o.Front = 0; o.Rear = 0;
            // Ground-floor and upper-floor heights default to 3600 and 3300 mm when h1 and hn are
            // absent.
            o.H1 = AiJson.Num(a, "h1", 3600); o.Hn = AiJson.Num(a, "hn", 3300);
            // The walls pair is read as [To, Ti]. When it is missing, the values from Typical
            // stay.
            var w = Pt(AiJson.Get(a, "walls")); if (w != null) { o.To = w[0]; o.Ti = w[1]; }
            o.Style = AiJson.Bool(a, "neoclassical") ? 1 : 0;
            // Roof is truncated and clamped to 0..3, so 5 gives 3, -1 gives 0 and 2.7 gives 2.
            o.Roof = (int)Math.Max(0, Math.Min(3, AiJson.Num(a, "roof", 0)));
            o.RoofGable = AiJson.Bool(a, "gable");
            // có thang → o.Stair; có thang máy (khối TM hoặc thang T5) → o.Lift
            var stairsA = AiJson.Arr(AiJson.Get(a, "stairs")) ?? new List<object>();
            // Missing arrays become empty, so the flag checks and loops below need no null tests.
            var shaftsA = AiJson.Arr(AiJson.Get(a, "shafts")) ?? new List<object>();
            o.Stair = stairsA.Count > 0;
            // Lift is set when any shaft has kind TM, or when a stair's raw type text equals "T5".
            // This test runs before the stair type is normalised below.
            o.Lift = shaftsA.Any(s => Plain(AiJson.Str(AiJson.Obj(s), "kind", "")) == "TM") ||
                     stairsA.Any(s => Convert.ToString(AiJson.Get(AiJson.Obj(s), "type"), CI) == "T5");

            var f = PlanGen.FreeNew(o);
            for (int i = 0; i < floors.Count; i++)
            {
                // A floor keeps its default height unless it gives a positive "h".
                double h = AiJson.Num(AiJson.Obj(floors[i]), "h");
                if (h > 0) f.Floors[i].H = h;
            }
            var o2 = o;
            // Clamps a box to the lot in place and returns it. A warning is added only when the
            // box overshoots by more than 1 mm. With W = 5000, [4500, 0, 5600, 3000] becomes
            // [4500, 0, 5000, 3000], which is kept because 500 ≥ 300. A side shorter than 300 mm
            // after clipping throws.
            Func<double[], string, double[]> clipBox = (r, what) =>
            {
                if (r[0] < -1 || r[1] < -1 || r[2] > o2.W + 1 || r[3] > o2.D + 1) warn.Add(what + " ra ngoài lô — đã cắt theo lô");
                r[0] = Math.Max(0, r[0]); r[1] = Math.Max(0, r[1]); r[2] = Math.Min(o2.W, r[2]); r[3] = Math.Min(o2.D, r[3]);
                if (r[2] - r[0] < 300 || r[3] - r[1] < 300) throw new ArgumentException(what + ": khung quá nhỏ / nằm ngoài lô");
                return r;
            };

            // ── thang máy / giếng trời (mọi tầng) ────────────────────────
            foreach (var shO in shaftsA)
            {
                var d = AiJson.Obj(shO);
                if (d == null) continue;
                // Kind defaults to TM, and only TM (lift) or GT (light well) is accepted.
                string kind = Plain(AiJson.Str(d, "kind", "TM"));
                if (kind != "TM" && kind != "GT") throw new ArgumentException("shafts: kind phải là TM (thang máy) hoặc GT (giếng trời)");
                var r = Rect(d);
                if (r == null) throw new ArgumentException("shafts: cần rect [x0, y0, x1, y1]");
                r = clipBox(r, kind);
                var proto = new PgBox { Kind = kind, X0 = r[0], Y0 = r[1], X1 = r[2], Y1 = r[3] };
                // The first box's Id is also stored as Link before copies are made. Layout groups
                // boxes by Link so that each vertical stack is written once.
                proto.Id = f.Next++; proto.Link = proto.Id;
                for (int i = 0; i < f.Floors.Count; i++)
                {
                    // Floor 0 holds the prototype itself. Each higher floor gets a clone with a
                    // fresh Id from f.Next.
                    var c = i == 0 ? proto : proto.Clone();
                    if (i > 0) c.Id = f.Next++;
                    f.Floors[i].Boxes.Add(c);
                }
            }
            // ── cầu thang (mọi tầng) ────────────────────────────────────
            foreach (var dO in stairsA)
            {
                var d = AiJson.Obj(dO);
                if (d == null) continue;
                // Type defaults to T3, and a bare digit such as 3 becomes "T3". Only T0 to T6 pass
                // the check below.
                string type = Convert.ToString(AiJson.Get(d, "type") ?? "T3", CI).ToUpperInvariant();
                if (!type.StartsWith("T")) type = "T" + type;
                if (type.Length != 2 || type[1] < '0' || type[1] > '6') throw new ArgumentException("stairs: type T0 (1 vế) T1 (2 vế thẳng) T2 (chữ L) T3 (chữ U) T4 (3 vế) T5 (quanh thang máy) T6 (tròn)");
                var rct = Rect(d);
                PgBox s;
                if (rct != null)
                {
                    rct = clipBox(rct, "thang");
                    // On the rect path the flight width defaults to 800 mm when the inner width W
                    // − 2·To is under 3200, else 900. For W = 5000 and To = 200, 4600 gives 900.
                    // Tread defaults to 260, the gap to 100 for T3 and 150 otherwise, and the
                    // landing to max(flight, 900).
                    s = new PgBox { Kind = "THANG", SKind = type[1] - '0', STurn = (int)AiJson.Num(d, "turn", 0), X0 = rct[0], Y0 = rct[1], X1 = rct[2], Y1 = rct[3] };
                    s.Id = f.Next++;
                    s.SW = AiJson.Num(d, "flight", o.W - 2 * o.To < 3200 ? 800 : 900);
                    s.SB = AiJson.Num(d, "tread", 260);
                    s.SGap = AiJson.Num(d, "gap", s.SKind == 3 ? 100 : 150);
                    s.SLand = AiJson.Num(d, "landing", Math.Max(s.SW, 900));
                    // A turn of 1 passes the winder count (default 0) to FreeSetK180.
                    if (s.STurn == 1) PlanGen.FreeSetK180(s, (int)AiJson.Num(d, "winders", 0));
                }
                else
                {
                    // On the at path only "flight" is read from the JSON. Tread, gap and landing
                    // take the fixed defaults, and "at" is parsed here for validation and again
                    // when sizing.
                    var at = Pt(AiJson.Get(d, "at"));
                    if (at == null) throw new ArgumentException("stairs: cần rect [x0, y0, x1, y1] (khung thang theo tim tường) hoặc at [x, y]");
                    s = new PgBox { Kind = "THANG", SKind = type[1] - '0', Id = f.Next++ };
                    s.SW = AiJson.Num(d, "flight", o.W - 2 * o.To < 3200 ? 800 : 900);
                    s.SB = 260; s.SGap = s.SKind == 3 ? 100 : 150; s.SLand = Math.Max(s.SW, 900);
                }
                var shaftD = Pt(AiJson.Get(d, "shaft"));
                // Shaft dimensions are used only for the T5 type.
                if (shaftD != null && s.SKind == 5) { s.SLiftW = shaftD[0]; s.SLiftD = shaftD[1]; }
                // up — hướng leo của tay 1
                string up = Plain(Convert.ToString(AiJson.Get(d, "up") ?? "+y", CI));
                // Maps "up" to SRot: -Y or DOWN gives 3, -X or LEFT gives 2, +X or RIGHT gives 0,
                // and anything else (default +y) gives 1. Layout writes the reverse mapping.
                s.SRot = up.Contains("-Y") || up.StartsWith("DOWN") ? 3 : up.Contains("-X") || up.StartsWith("LEFT") ? 2 : up.Contains("+X") || up.StartsWith("RIGHT") ? 0 : 1;
                s.SMir = AiJson.Bool(d, "mirror");
                int lsteps = (int)AiJson.Num(d, "steps", 0); // số bậc chỉ định
                // An even step count is raised to the next odd one (18 becomes 19). Zero or a
                // negative count leaves SN unset.
                if (lsteps > 0) s.SN = (lsteps % 2 == 0) ? lsteps + 1 : lsteps; // chẵn → lẻ
                // kích thước / vị trí khung
                double hext = PlanGen.FreeMaxH(f);
                if (rct == null)
                {
                    double FW = 0, FD = 0;
                    // The box is centred on the given point. With at [2500, 9000], FW 2000 and FD
                    // 4000 it becomes [1500, 7000, 3500, 11000]. This box does not go through
                    // clipBox.
                    PlanGen.FreeStairSize(s, o, hext, out FW, out FD);
                    var at = Pt(AiJson.Get(d, "at"));
                    s.X0 = at[0] - FW / 2; s.X1 = at[0] + FW / 2; s.Y0 = at[1] - FD / 2; s.Y1 = at[1] + FD / 2;
                    PlanGen.FreeStairBox(s, o, hext, false);
                }
                else if (AiJson.Bool(d, "fit", true))
                {
                    // khung quá nhỏ so với bậc → nới khung
                    double ox0 = s.X0, oy0 = s.Y0, ox1 = s.X1, oy1 = s.Y1;
                    // The frame is fitted and then boxed. A change above 5 mm on any edge adds a
                    // warning with the old size and the new rect. With fit false the given rect is
                    // kept, which is how Layout's output keeps its frames.
                    PlanGen.FreeStairFit(s, o, hext);
                    PlanGen.FreeStairBox(s, o, hext, false);
                    if (Math.Abs(s.X0 - ox0) > 5 || Math.Abs(s.X1 - ox1) > 5 || Math.Abs(s.Y0 - oy0) > 5 || Math.Abs(s.Y1 - oy1) > 5)
                        warn.Add("thang " + type + ": khung " + F(ox1 - ox0) + " × " + F(oy1 - oy0) + " không đủ chỗ cho bậc → nới thành [" + F(s.X0) + ", " + F(s.Y0) + ", " + F(s.X1) + ", " + F(s.Y1) + "]");
                }
                // Link is set after sizing, so every floor's clone starts from the final frame.
                s.Link = s.Id;
                for (int i = 0; i < f.Floors.Count; i++)
                {
                    var c = i == 0 ? s : s.Clone();
                    if (i > 0) c.Id = f.Next++;
                    f.Floors[i].Boxes.Add(c);
                }
                // dưới thang: loại của phần bên dưới
                string under = Convert.ToString(AiJson.Get(d, "under") ?? "", CI);
                // Applied to s, the floor-0 instance, after the clones exist. Layout reads "under"
                // back from the floor-0 stair.
                if (under.Length > 0) PlanGen.FreeSetUnder(s, under);
            }

            // ── phòng/khối từng tầng ────────────────────────────────────
            for (int fi = 0; fi < floors.Count; fi++)
            {
                var fo = AiJson.Obj(floors[fi]);
                if (fo == null) continue;
                foreach (var rO in AiJson.Arr(AiJson.Get(fo, "rooms")) ?? new List<object>())
                {
                    var d = AiJson.Obj(rO);
                    if (d == null) continue;
                    // Room kinds are only upper-cased, not passed through Plain as shaft kinds
                    // are. They must match a RoomKinds entry exactly.
                    string kind = AiJson.Str(d, "kind", "").ToUpperInvariant();
                    if (!RoomKinds.Contains(kind)) throw new ArgumentException("tầng " + (fi + 1) + ": kind \"" + kind + "\" không có — dùng: " + string.Join(" ", RoomKinds));
                    var r = Rect(d); if (r == null) throw new ArgumentException("tầng " + (fi + 1) + ": phòng " + kind + " cần rect [x0, y0, x1, y1]");
                    r = clipBox(r, "tầng " + (fi + 1) + " " + kind);
                    var b = new PgBox { Kind = kind, X0 = r[0], Y0 = r[1], X1 = r[2], Y1 = r[3], Id = f.Next++ };
                    b.Ext = AiJson.Bool(d, "ext");
                    // A name is stored only when non-empty, so the box otherwise keeps whatever
                    // default name it has.
                    var nm = AiJson.Str(d, "name", ""); if (nm != "") b.Name = nm;
                    f.Floors[fi].Boxes.Add(b);
                }
            }

            // ── lưới cột tự động ────────────────────────────────────────
            if (AiJson.Bool(a, "columns", false))
            {
                try
                {
                    // Any exception from FreeGridAuto becomes a warning, and Grid.On is set only
                    // when it succeeds.
                    PlanGen.FreeGridAuto(f);
                    f.Grid.On = true;
                }
                catch (Exception ex)
                {
                    warn.Add("lưới cột: " + ex.Message);
                }
            }

            bool autoDoors = AiJson.Bool(a, "auto_doors", false);
            if (autoDoors)
            {
                // DoorVer is reset before FreeOwnDoors, and the number of doors it places is
                // reported through the warn list.
                f.DoorVer = 0;
                int nd = PlanGen.FreeOwnDoors(f);
                warn.Add("máy tự đặt " + nd + " cửa theo phòng");
            }
            // The plan is built after the auto doors but before the manual ones. Manual doors snap
            // to this plan's walls but are stored in f.
            var plan = PlanGen.FreeBuild(f);
            for (int fi = 0; fi < floors.Count && fi < plan.Floors.Count; fi++)
            {
                var fo = AiJson.Obj(floors[fi]);
                if (fo == null) continue;
                foreach (var dO in AiJson.Arr(AiJson.Get(fo, "doors")) ?? new List<object>())
                {
                    var d = AiJson.Obj(dO); if (d == null) continue;
                    string code = AiJson.Str(d, "type", "OD1").ToUpperInvariant();
                    // Rows of FreeOpenModules are used as: [0] code, [1] label in the error text,
                    // [2] opening Kind, [3] default width, [4] leaf count and [5] model (read by
                    // Layout).
                    var mdef = PlanGen.FreeOpenModules.FirstOrDefault(q => q[0] == code);
                    if (mdef == null) throw new ArgumentException("tầng " + (fi + 1) + ": cửa type \"" + code + "\" không có — dùng: " + string.Join(" ", PlanGen.FreeOpenModules.Select(q => q[0] + " (" + q[1] + ")").ToArray()));
                    var at = Pt(AiJson.Get(d, "at")); if (at == null) throw new ArgumentException("tầng " + (fi + 1) + ": cửa " + code + " cần at [x, y] trên đường ranh hai phòng / mép lô");
                    double atX = 0, atY = 0;
                    // Finds a wall within 400 mm of the point and returns the snapped position in
                    // atX/atY. With no wall in reach, the door is skipped with a warning instead
                    // of failing.
                    var wall = PlanGen.FreeWallAt(plan.Floors[fi], at[0], at[1], 400, out atX, out atY);
                    if (wall == null) { warn.Add("tầng " + (fi + 1) + ": cửa " + code + " tại [" + F(at[0]) + ", " + F(at[1]) + "] không nằm trên tường nào (≤ 400 mm) — bỏ"); continue; }
                    var op = new PgFreeOpen { Kind = mdef[2], X = atX, Y = atY, AlongX = wall.AlongX, Width = AiJson.Num(d, "width", double.Parse(mdef[3], CI)), Leaves = (int)AiJson.Num(d, "leaves", PlanGen.OpenModuleLeaves(code)) };
                    string model = AiJson.Str(d, "model", PlanGen.OpenModuleModel(code));
                    if (!string.IsNullOrEmpty(model)) op.Model = model;
                    // into — hướng mở: điểm [x, y] phía mở vào hoặc số (dấu); hinge — phía bản lề, tương tự
                    var inD = AiJson.Get(d, "into");
                    var intoPt = Pt(inD);
                    // A point sets the side by its offset across the wall (Y for an along-X wall),
                    // a number sets it by its sign, and the default is +1. For a wall along X at y
                    // = 6000, into [2000, 6500] gives +1. Hinge uses the offset along the wall and
                    // defaults to -1.
                    op.Into = intoPt != null ? (wall.AlongX ? Sign(intoPt[1] - atY) : Sign(intoPt[0] - atX)) : inD != null ? Sign(Convert.ToDouble(inD, CI)) : 1;
                    var hinD = AiJson.Get(d, "hinge");
                    var hinPt = Pt(hinD);
                    op.Hinge = hinPt != null ? (wall.AlongX ? Sign(hinPt[0] - atX) : Sign(hinPt[1] - atY)) : hinD != null ? Sign(Convert.ToDouble(hinD, CI)) : -1;
                    // Height is applied only when positive. Sill is applied when ≥ 0, so an
                    // explicit 0 is kept.
                    double oh = AiJson.Num(d, "height", 0); if (oh > 0) op.Height = oh;
                    double osill = AiJson.Num(d, "sill", -1); if (osill >= 0) op.Sill = osill;
                    PlanGen.FreeOpenFit(plan.Floors[fi], op);
                    // cùng ô (đồ thừa của máy tự đặt) thì thay, khác ô thì cộng dồn
                    if (autoDoors) f.Floors[fi].Opens.RemoveAll(q => q.AlongX == op.AlongX && (op.AlongX ? Math.Abs(q.Y - op.Y) < 50 && Math.Abs(q.X - op.X) < (q.Width + op.Width) / 2 + 300 : Math.Abs(q.X - op.X) < 50 && Math.Abs(q.Y - op.Y) < (q.Width + op.Width) / 2 + 300));
                    f.Floors[fi].Opens.Add(op);
                }
            }
            return f;
        }

        /// <summary>
        /// Rebuilds the plan, checks rules against a copy of the options, and summarises each
        /// floor. A failure in PlanRules.Check becomes a warning and leaves the rule list empty.
        /// </summary>
        static Dictionary<string, object> Report(PgFree e, List<string> warn, Dictionary<string, object> a)
        {
            var r = new Dictionary<string, object>();
            var plan = PlanGen.FreeBuild(e);
            var fl = new List<object>();
            bool overlap = false;
            // Kiểm quy tắc mặt bằng nhà thật (PlanRules), có chương trình
            // tầng ("program") thì kiểm theo chương trình đó.
            var o = e.O.Clone(); bool hasProg = false;
            var jfs = AiJson.Arr(AiJson.Get(a, "floors")) ?? new List<object>();
            for (int i = 0; i < jfs.Count && i < o.Levels.Count; i++)
            {
                string pg = AiJson.Str(AiJson.Obj(jfs[i]), "program", "");
                // The parsed level keeps the original Tum flag, and any program switches the rule
                // check to program mode.
                if (pg != "") { var lv = PgLevel.Parse(pg); lv.Tum = o.Levels[i].Tum; o.Levels[i] = lv; hasProg = true; }
            }
            var rules = new List<RuleHit>();
            try { rules = PlanRules.Check(plan, o, hasProg); } catch (Exception ex) { warn.Add("kiểm tra quy tắc: " + ex.Message); }
            for (int i = 0; i < e.Floors.Count; i++)
            {
                var ff = e.Floors[i];
                var fr = new Dictionary<string, object>();
                fr["floor"] = (i + 1) + (i < e.O.Levels.Count && e.O.Levels[i].Tum ? " (tum)" : "");
                fr["height"] = PlanGen.FreeFloorH(e, i);
                // Area is mm² / 1e6 to one decimal, so a 3000 × 4000 box reads "12 m²".
                fr["rooms"] = ff.Boxes.Select(b => b.Kind + (b.Name != null ? " \"" + b.Name + "\"" : "") + (b.Ext ? " (nối)" : "") + " [" + F(b.X0) + ", " + F(b.Y0) + ", " + F(b.X1) + ", " + F(b.Y1) + "] " + Math.Round((b.X1 - b.X0) * (b.Y1 - b.Y0) / 1e6, 1).ToString(CI) + " m²").ToList<object>();
                double tar = 0;
                // The sum covers every box, stairs and shafts included, and overlapping boxes
                // count twice.
                foreach (var bb in ff.Boxes) tar += (bb.X1 - bb.X0) * (bb.Y1 - bb.Y0);
                var ov = PlanGen.FreeOverlaps(e, i);
                if (ov.Count > 0) { overlap = true; fr["OVERLAPS"] = ov.Select(p => p[0].Kind + " × " + p[1].Kind).ToList<object>(); }
                double lot = e.O.W * e.O.D;
                // Uncovered area is reported when boxes cover under 97 % of the lot. For 5000 ×
                // 18000 (90 m²) that means below 87.3 m².
                if (tar < lot * 0.97) fr["uncovered_m2"] = Math.Round((lot - tar) / 1e6, 1);
                fr["doors"] = ff.Opens.Count;
                if (i < plan.Floors.Count && plan.Floors[i].Notes.Count > 0) fr["notes"] = plan.Floors[i].Notes.ToList();
                // Rule hits carry a 0-based floor index that matches i.
                var frh = rules.Where(h => h.Floor == i).ToList();
                if (frh.Count > 0) fr["rules"] = frh.Select(h => (h.Hard ? "[!] " : "[ ] ") + h.Code + ": " + h.Msg).ToList<object>();
                fl.Add(fr);
            }
            r["lot"] = new double[] { e.O.W, e.O.D };
            r["floors"] = fl;
            if (warn.Count > 0) r["warnings"] = warn.ToList();
            int hard = rules.Count(h => h.Hard);
            r["rules_hard"] = hard;
            r["rules_soft"] = rules.Count - hard;
            // ok depends only on overlaps here. Hard rule hits clear it below unless accept_rules
            // is true.
            r["ok"] = !overlap;
            if (overlap)
                r["fix"] = "Có khối chồng nhau — sửa rect các phòng (chồng > 20 mm) rồi gọi lại.";
            else if (hard > 0 && !AiJson.Bool(a, "accept_rules"))
            {
                r["ok"] = false;
                r["fix"] = "Bố trí còn " + hard + " lỗi [!] theo quy tắc mặt bằng nhà thật của Dalmerix (mục rules từng tầng) — sửa rect / cửa / thang rồi gọi lại với check_only. Chỉ khi người dùng nói rõ muốn giữ đúng như vậy mới gọi lại với accept_rules: true.";
            }
            return r;
        }

        /// <summary>
        /// Writes the model back in Build's keys: lot, heights and walls come from e.O, while
        /// per-floor programs come from o.Levels. Stairs and shafts linked across floors appear
        /// once, from the lowest floor where their Link is met.
        /// </summary>
        static Dictionary<string, object> Layout(PgFree e, PgOpt o)
        {
            var r = new Dictionary<string, object>();
            r["lot"] = new object[] { e.O.W, e.O.D };
            r["h1"] = e.O.H1; r["hn"] = e.O.Hn;
            r["walls"] = new object[] { e.O.To, e.O.Ti };
            // Coordinates are rounded to whole millimetres.
            Func<double, double, double, double, object[]> R4 = (x0, y0, x1, y1) => new object[] { Math.Round(x0), Math.Round(y0), Math.Round(x1), Math.Round(y1) };
            var floors = new List<object>();
            var shafts = new List<object>();
            var doneL = new HashSet<int>();
            var stairsO = new List<object>();
            for (int i = 0; i < e.Floors.Count; i++)
            {
                var ff = e.Floors[i];
                var fr = new Dictionary<string, object>();
                if (i < o.Levels.Count) { fr["program"] = o.Levels[i].Save(); if (o.Levels[i].Tum) fr["tum"] = true; }
                if (ff.H > 0) fr["h"] = ff.H;
                var rooms = new List<object>();
                foreach (var b in ff.Boxes)
                {
                    if (b.IsStair || b.Kind == "TM" || b.Kind == "GT")
                    {
                        // Boxes without a Link fall back to their own Id, so unlinked stairs or
                        // shafts are still written once each.
                        int lk = b.Link != 0 ? b.Link : b.Id;
                        if (doneL.Contains(lk)) continue; // khối nối nhiều tầng — gom ở tầng thấp
                        doneL.Add(lk);
                        if (b.IsStair)
                        {
                            var so = new Dictionary<string, object>();
                            so["type"] = "T" + b.SKind;
                            so["rect"] = R4(b.X0, b.Y0, b.X1, b.Y1);
                            so["up"] = b.SRot == 0 ? "+x" : b.SRot == 2 ? "-x" : b.SRot == 3 ? "-y" : "+y";
                            if (b.SMir) so["mirror"] = true;
                            so["flight"] = b.SW;
                            if (b.SN > 0) so["steps"] = b.SN;
                            if (b.STurn != 0) so["turn"] = b.STurn;
                            // fit is written as false so that Build keeps this rect as given
                            // rather than refitting it.
                            so["tread"] = b.SB; so["landing"] = b.SLand; so["gap"] = b.SGap; so["fit"] = false;
                            if (PlanGen.FreeK180(b) > 0) so["winders"] = PlanGen.FreeK180(b);
                            if (b.SKind == 5) so["shaft"] = new[] { b.SLiftW, b.SLiftD };
                            // "under" is stored on the floor-0 stair, so that box is found by
                            // reference or by the shared Link.
                            var bot = e.Floors[0].Boxes.FirstOrDefault(q => q.IsStair && (ReferenceEquals(q, b) || (b.Link != 0 && q.Link == b.Link)));
                            if (PlanGen.FreeUnder(bot) != null) so["under"] = PlanGen.FreeUnder(bot);
                            stairsO.Add(so);
                        }
                        else
                        {
                            var so = new Dictionary<string, object>();
                            so["kind"] = b.Kind;
                            so["rect"] = R4(b.X0, b.Y0, b.X1, b.Y1);
                            shafts.Add(so);
                        }
                        continue;
                    }
                    var ro = new Dictionary<string, object>();
                    ro["kind"] = b.Kind; ro["rect"] = R4(b.X0, b.Y0, b.X1, b.Y1);
                    if (!string.IsNullOrEmpty(b.Name)) ro["name"] = b.Name;
                    if (b.Ext) ro["ext"] = true;
                    rooms.Add(ro);
                }
                fr["rooms"] = rooms;
                var doors = new List<object>();
                foreach (var op in ff.Opens)
                {
                    // First looks for a module with the same kind, the same model (or no model
                    // when the row has none), and a matching leaf count, where "0" or zero leaves
                    // matches any. It then falls back to the first module of that kind. An opening
                    // with no such module is left out.
                    var mdef = PlanGen.FreeOpenModules.FirstOrDefault(q => q[2] == op.Kind && (q.Length > 5 ? q[5] == op.Model : string.IsNullOrEmpty(op.Model)) && (q[4] == "0" || op.Leaves == 0 || q[4] == op.Leaves.ToString(CI))) ?? PlanGen.FreeOpenModules.FirstOrDefault(q => q[2] == op.Kind);
                    if (mdef == null) continue;
                    var dd = new Dictionary<string, object>();
                    dd["type"] = mdef[0];
                    dd["at"] = new object[] { Math.Round(op.X), Math.Round(op.Y) };
                    if (!op.Kind.StartsWith("SO"))
                    {
                        // Writes reference points that Build's Sign turns back into the same
                        // flags. The into point is 300 mm across the wall on the Into side, and
                        // the hinge point is half a width along it. A door along X at (2000,
                        // 6000), 900 wide with Into −1 and Hinge 1, gives into [2000, 5700] and
                        // hinge [2450, 6000].
                        dd["into"] = op.AlongX ? new object[] { Math.Round(op.X), Math.Round(op.Y + 300 * op.Into) } : new object[] { Math.Round(op.X + 300 * op.Into), Math.Round(op.Y) };
                        dd["hinge"] = op.AlongX ? new object[] { Math.Round(op.X + op.Hinge * op.Width / 2), Math.Round(op.Y) } : new object[] { Math.Round(op.X), Math.Round(op.Y + op.Hinge * op.Width / 2) };
                    }
                    dd["width"] = op.Width;
                    if (op.Leaves > 0) dd["leaves"] = op.Leaves;
                    doors.Add(dd);
                }
                fr["doors"] = doors;
                floors.Add(fr);
            }
            r["floors"] = floors;
            if (stairsO.Count > 0) r["stairs"] = stairsO;
            if (shafts.Count > 0) r["shafts"] = shafts;
            return r;
        }
    }
}
