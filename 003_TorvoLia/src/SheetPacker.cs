/*
 * Places drawing boxes onto sheets of paper and records a warning for each change it makes. Pack
 * first handles boxes that are too big. A box that is too long is split along its axis lines. One
 * that is too tall is split into table-row pieces that repeat the header. Otherwise its scale is
 * raised. Pack then groups neighbouring boxes that share a title key and runs the free-rectangle
 * packer Run over several orderings. It keeps the lowest-scoring layout and shifts each sheet's
 * block toward the middle. Y grows upward throughout. PackOriented picks landscape or portrait per
 * run of boxes and calls Pack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia; // Dalmerix.Core.SheetPacker — xếp bản vẽ chi tiết lên tờ giấy (phần lõi).

public static class SheetPacker {
    /// <summary>
    /// Used only by the final centring step in Pack: a shifted block may overhang the print bounds
    /// by up to this much.
    /// </summary>
    private const double TOL = 4;  // dung sai lề khi căn khối vào giữa vùng in (mm)

    /// <summary>
    /// W and H are derived from the corners, in paper millimetres.
    /// </summary>
    private sealed class Rc {  // hình chữ nhật trống trong vùng in
        public double X0, Y0, X1, Y1;
        public Rc(double a, double b, double c, double d) { X0 = a; Y0 = b; X1 = c; Y1 = d; }
        public double W { get { return X1 - X0; } }
        public double H { get { return Y1 - Y0; } }
    }
    /// <summary>
    /// Free is rebuilt by Cut after every placement. Plans records which kind of box opened the
    /// sheet; every placement checks it, so plan and non-plan boxes never share a sheet.
    /// </summary>
    private sealed class Sh {  // một tờ trong lượt xếp
        public Sheet S;
        public List<Rc> Free;
        public bool Plans;
    }
    /// <summary>
    /// F is the slot the piece goes into, C the cut line in drawing units ending the piece, and
    /// Last marks the piece running to the table bottom, for which C is not used.
    /// </summary>
    private sealed class FlowStep {  // một bước dựng gấp: khe đặt, vị trí cắt, có phải phần cuối
        public Rc F;
        public double C;
        public bool Last;
    }

    /// <summary>
    /// The main rectangle is the print area widened by 4 mm on every side, plus the gap g on the
    /// right and bottom only. Each box reserves PW+g by PH+g hanging from its slot's top-left
    /// corner, so that extra g absorbs the trailing gap. The title-box strip is added only when
    /// wider than 40 mm. The two rectangles overlap, and Cut trims both when a box lands in the
    /// overlap.
    /// </summary>
    private static List<Rc> Area(Paper p, double g) {  // vùng dán bản vẽ (kể cả dải bên trái khung tên)
        double ax0 = p.AX0 - 4, ax1 = p.AX1 + 4, ay0 = p.AY0 - 4, ay1 = p.AY1 + 4;
        List<Rc> a = new List<Rc> { new Rc(ax0, ay0 - g, ax1 + g, ay1) };
        double[] tb = p.TitleBox;
        if (tb != null && tb[0] - 5 - ax0 > 40) a.Add(new Rc(ax0, 11 - g, tb[0] - 5 + g, ay1));
        return a;
    }
    // Thứ tự đọc: sang phải cùng dòng với bảng trước, hoặc xuống dòng dưới.
    private static bool ReadOk(Rc f, SheetBox b, List<SheetBox> on, double g) {
        // With none of the key's boxes on this sheet yet, any slot is allowed. Otherwise the slot
        // is judged against the most recent box: it passes if it starts at or past that box's
        // right edge plus the gap with a top no higher than that box's top, or if its top is at or
        // below that box's bottom.
        if (on == null || on.Count == 0) return true;
        SheetBox last = on[on.Count - 1];
        if (f.X0 >= last.PX + last.PW + g - 1e-6 && f.Y1 <= last.PY + last.PH + 1e-6) return true;
        if (f.Y1 <= last.PY + 1e-6) return true;  // phía dưới bảng trước: nhảy một dòng
        // Otherwise the slot still passes when it lies below some earlier box whose horizontal
        // span overlaps the new box as placed at the slot's left edge.
        return on.Any(e => f.Y1 <= e.PY + 1e-6 && f.X0 < e.PX + e.PW - 1e-6 && f.X0 + b.PW > e.PX + 1e-6);
    }
    /// <summary>
    /// Picks the slot with the highest top edge, then the smallest left edge, among slots that hold
    /// W×H and pass reading order; null when none does.
    /// </summary>
    private static Rc Best(List<Rc> free, double W, double H, SheetBox b, List<SheetBox> on, double g) {
        Rc best = null;
        foreach (Rc f in free) {
            if (f.W < W - 1e-6 || f.H < H - 1e-6 || !ReadOk(f, b, on, g)) continue;
            if (best == null || f.Y1 > best.Y1 + 1e-6 || (Math.Abs(f.Y1 - best.Y1) <= 1e-6 && f.X0 < best.X0 - 1e-6)) best = f;
        }
        return best;
    }
    /// <summary>
    /// Keeps the free list as maximal rectangles. The placed block b is removed from each free
    /// rectangle it overlaps, leaving up to four overlapping remainders: left, right, below and
    /// above. Rectangles that do not touch b pass through unchanged.
    /// </summary>
    private static List<Rc> Cut(List<Rc> free, Rc fr, double W, double H) {
        Rc b = new Rc(fr.X0, fr.Y1 - H, fr.X0 + W, fr.Y1);  // đặt sát góc trên trái của khe
        List<Rc> next = new List<Rc>();
        foreach (Rc f in free) {
            if (b.X0 >= f.X1 || b.X1 <= f.X0 || b.Y0 >= f.Y1 || b.Y1 <= f.Y0) { next.Add(f); continue; }
            if (b.X0 > f.X0) next.Add(new Rc(f.X0, f.Y0, b.X0, f.Y1));
            if (b.X1 < f.X1) next.Add(new Rc(b.X1, f.Y0, f.X1, f.Y1));
            if (b.Y0 > f.Y0) next.Add(new Rc(f.X0, f.Y0, f.X1, b.Y0));
            if (b.Y1 < f.Y1) next.Add(new Rc(f.X0, b.Y1, f.X1, f.Y1));
        }
        // Remainders of 20 mm or less on either side are dropped, so later boxes are never aimed
        // at slivers.
        next = next.Where(f => f.W > 20 && f.H > 20).ToList();
        // Removes rectangles contained in another. When two are equal, each lies inside the other,
        // and the j < i clause lets only the earlier copy survive.
        List<Rc> o = new List<Rc>();
        for (int i = 0; i < next.Count; i++) {
            Rc a = next[i];
            bool inside = false;
            for (int j = 0; j < next.Count && !inside; j++) {
                if (i == j) continue;
                Rc c = next[j];
                inside = a.X0 >= c.X0 - 1e-6 && a.X1 <= c.X1 + 1e-6 && a.Y0 >= c.Y0 - 1e-6 && a.Y1 <= c.Y1 + 1e-6
                    && (j < i || !(c.X0 >= a.X0 - 1e-6 && c.X1 <= a.X1 + 1e-6 && c.Y0 >= a.Y0 - 1e-6 && c.Y1 <= a.Y1 + 1e-6));
            }
            if (!inside) o.Add(a);
        }
        return o;
    }
    // Thử vài thứ tự đặt cả nhóm vào các khe trống; trả về thứ tự lọt hết, null nếu không.
    private static List<SheetBox> Fits(List<Rc> free0, List<SheetBox> grp, List<SheetBox> on0, double g) {
        // A single box is tried in its given order only. Larger groups also try area-descending,
        // height-then-width and width-then-height orders, and the first order that TryAll fully
        // places wins.
        List<List<SheetBox>> orders = new List<List<SheetBox>> { grp };
        if (grp.Count > 1) {
            orders.Add(grp.OrderByDescending(b => b.PW * b.PH).ToList());
            orders.Add(grp.OrderByDescending(b => b.PH).ThenByDescending(b => b.PW).ToList());
            orders.Add(grp.OrderByDescending(b => b.PW).ThenByDescending(b => b.PH).ToList());
        }
        foreach (List<SheetBox> o in orders) if (TryAll(free0, o, on0, g)) return o;
        return null;
    }
    /// <summary>
    /// Places the boxes in turn with Best and Cut, adding each to the on list so the next one's
    /// reading order is checked against it. Returns false as soon as one box finds no slot.
    /// </summary>
    private static bool TryAll(List<Rc> free0, List<SheetBox> grp, List<SheetBox> on0, double g) {
        // Free rectangles and the on list are copies, so a failed trial leaves the sheet
        // untouched. PX and PY are written onto the boxes themselves, and the committing caller
        // places them again.
        List<Rc> free = free0.Select(r => new Rc(r.X0, r.Y0, r.X1, r.Y1)).ToList();
        List<SheetBox> on = on0 != null ? new List<SheetBox>(on0) : new List<SheetBox>();
        foreach (SheetBox b in grp) {
            double W = b.PW + g, H = b.PH + g;
            Rc f = Best(free, W, H, b, on, g);
            if (f == null) return false;
            b.PX = f.X0; b.PY = f.Y1 - b.PH;
            on.Add(b);
            free = Cut(free, f, W, H);
        }
        return true;
    }
    private static string KindOf(SheetBox bx) {  // loại cấu kiện: phần trước '|' của nhóm
        string grp = bx.Group ?? "";
        // A bar at index 0 is not a separator, so such a group is returned whole. For example
        // "A|B" gives "A". With no group the title key (or Chain) is used, and "" when that is
        // null as well.
        int bar = grp.IndexOf('|');
        if (bar > 0) return grp.Substring(0, bar);
        if (grp != "") return grp;
        return KeyOf(bx) ?? "";
    }
    private static string KeyOf(SheetBox bx) {  // khóa nhóm: phần tên trước " — ", không có thì Chain
        // A missing title, or a separator at index 0, falls back to Chain, which may be null. A
        // null key joins no group and ties the box to no earlier boxes.
        int i = (bx.Title ?? "").IndexOf(" — ", StringComparison.Ordinal);
        return i <= 0 ? bx.Chain : bx.Title.Substring(0, i);
    }
    // Một lượt xếp các nhóm lên tờ; bar[i] = nhóm i bắt đầu vùng tờ mới (không lùi về tờ trước).
    private static List<Sh> Run(List<List<SheetBox>> groups, List<bool> bar, Paper p, double g, int back, bool grouped) {
        List<Sh> shs = new List<Sh>();
        // Index of the first sheet the current group may use; it is raised to the sheet count at
        // each barrier group.
        int barrier = 0;
        Func<bool, Sh> open = plans => { Sh n = new Sh { S = new Sheet(), Free = Area(p, g), Plans = plans }; shs.Add(n); return n; };
        // lastIdx maps a key to the sheet that last received its box, and onSheet holds that key's
        // boxes on that sheet only. onOf returns the list only for that same sheet, so a key
        // moving to a new sheet starts a fresh list.
        Dictionary<string, int> lastIdx = new Dictionary<string, int>();
        Dictionary<string, List<SheetBox>> onSheet = new Dictionary<string, List<SheetBox>>();
        Func<string, int, List<SheetBox>> onOf = (key, si) => {
            int bi;
            return key != null && lastIdx.TryGetValue(key, out bi) && bi == si ? onSheet[key] : null;
        };
        // The slot is chosen in three steps. First, Best with reading order. Next, the highest and
        // leftmost slot that is big enough regardless of order. Finally, the first free rectangle
        // whatever its size. Free space and the key's bookkeeping are then updated.
        Action<Sh, SheetBox, string> put = (at, b, key) => {
            int si = shs.IndexOf(at);
            double W = b.PW + g, H = b.PH + g;
            Rc f = Best(at.Free, W, H, b, onOf(key, si), g)
                ?? at.Free.Where(q => q.W >= W - 1e-6 && q.H >= H - 1e-6).OrderByDescending(q => q.Y1).ThenBy(q => q.X0).FirstOrDefault()
                ?? at.Free[0];
            b.PX = f.X0; b.PY = f.Y1 - b.PH;
            at.S.Boxes.Add(b);
            at.Free = Cut(at.Free, f, W, H);
            if (key != null) {
                if (onOf(key, si) == null) onSheet[key] = new List<SheetBox>();
                onSheet[key].Add(b);
                lastIdx[key] = si;
            }
        };
        for (int gi = 0; gi < groups.Count; gi++) {
            List<SheetBox> grp = groups[gi];
            SheetBox h = grp[0];
            string key = KeyOf(h);
            // A barrier group may only use sheets opened from here on, so it never shares a sheet
            // with earlier groups.
            if (bar[gi]) barrier = shs.Count;
            int minIdx;
            // The window starts at the latest of barrier, the key's last sheet and the sheet back
            // places before the newest. With 6 sheets, back 3 and no key history, it starts at
            // sheet 2.
            if (key == null || !lastIdx.TryGetValue(key, out minIdx)) minIdx = -1;
            Sh at = null;
            List<SheetBox> order = null;
            // Whole-group attempt: takes the first sheet in the window with the same plan flag on
            // which some order of the group fits.
            for (int k = Math.Max(barrier, Math.Max(minIdx, shs.Count - 1 - back)); grouped && k < shs.Count && at == null; k++)
                if (shs[k].Plans == h.Plan && (order = Fits(shs[k].Free, grp, onOf(key, k), g)) != null) at = shs[k];
            if (grouped && at == null) {
                // A single box without Flow is accepted for a new sheet unchecked. Any other group
                // must fit an empty print area in some order before a sheet is opened for it.
                order = grp.Count == 1 && grp[0].Flow == null ? grp : Fits(Area(p, g), grp, null, g);
                if (order != null) at = open(h.Plan);
            }
            if (at != null) {
                foreach (SheetBox b in order) put(at, b, key);
                continue;
            }
            // One box at a time. minIdx is re-read for each box because the previous box may have
            // moved the key to a later sheet.
            foreach (SheetBox b in grp) {
                double W = b.PW + g, H = b.PH + g;
                if (key == null || !lastIdx.TryGetValue(key, out minIdx)) minIdx = -1;
                at = null;
                // Flow is set when the box must be split, FlowOpt when it fits whole but may be
                // split to fill space; null means no row split was found.
                TabFlow tf = (TabFlow)(b.Flow ?? b.FlowOpt);
                // Turns planned steps into real pieces on sheet cur. cuts collects the cut line of
                // each non-final piece, so the next piece knows where the previous one ended. made
                // collects the pieces for naming.
                Action<Sh, List<FlowStep>, List<double>, List<SheetBox>> lay = (cur, steps, cuts, made) => {
                    int si = shs.IndexOf(cur);
                    foreach (FlowStep st in steps) {
                        SheetBox pc = FlowPiece(b, tf, cuts, st.Last ? double.NaN : st.C);
                        if (!st.Last) cuts.Add(st.C);
                        pc.PX = st.F.X0; pc.PY = st.F.Y1 - pc.PH;
                        cur.S.Boxes.Add(pc);
                        cur.Free = Cut(cur.Free, st.F, pc.PW + g, pc.PH + g);
                        made.Add(pc);
                        if (key != null) {
                            if (onOf(key, si) == null) onSheet[key] = new List<SheetBox>();
                            onSheet[key].Add(pc);
                            lastIdx[key] = si;
                        }
                    }
                };
                Func<Sh> lastSh = () => {  // tờ cuối nếu còn được dùng cho bảng này
                    if (key == null || !lastIdx.TryGetValue(key, out minIdx)) minIdx = -1;
                    // The last sheet qualifies only if it is not before the barrier or the key's
                    // last sheet and has the same plan flag. minIdx is refreshed first because
                    // pieces may have been laid since.
                    return shs.Count > 0 && shs.Count - 1 >= Math.Max(barrier, minIdx) && shs[shs.Count - 1].Plans == b.Plan ? shs[shs.Count - 1] : null;
                };
                Action<List<SheetBox>> name = made => {
                    // The part n/N suffix is added only when there is more than one piece.
                    for (int n = 0; n < made.Count; n++) made[n].Title = b.Title + (made.Count > 1 ? " (phần " + (n + 1) + "/" + made.Count + ")" : "");
                };
                if (b.Flow != null) {  // cao hơn khổ: dựng gấp qua nhiều tờ
                    List<double> cs = new List<double>();
                    List<SheetBox> pieces = new List<SheetBox>();
                    // Each pass lays as many pieces as fit on the current last sheet; 200 passes
                    // bound the loop.
                    for (int tries = 0; tries < 200; tries++) {
                        Sh sh = lastSh() ?? open(b.Plan);
                        List<SheetBox> on = onOf(key, shs.IndexOf(sh));
                        bool used = sh.S.Boxes.Count > 0;
                        // prev is the previous piece only if it is on this sheet in the key's
                        // list. It lets the next piece sit to its right even where reading order
                        // alone would refuse.
                        SheetBox prev = pieces.Count > 0 && on != null && on.Contains(pieces[pieces.Count - 1]) ? pieces[pieces.Count - 1] : null;
                        // Looks for a sequence of pieces that finishes the whole table on this
                        // sheet.
                        List<FlowStep> plan = FlowPlan(b, tf, sh.Free, on, cs, g, prev, 0, used);
                        if (plan == null) {
                            // No finishing sequence fits, so a single non-final piece is laid: the
                            // candidate with the lowest cut, which is the tallest piece. If even
                            // that fails, an empty sheet ends the loop; otherwise a new sheet is
                            // opened and the pass repeats.
                            FlowStep one = FlowCands(b, tf, sh.Free, on, cs, g, prev, used).Where(q => !q.Last).OrderBy(q => q.C).FirstOrDefault();
                            if (one == null) {
                                if (!used) break;
                                open(b.Plan);
                                continue;
                            }
                            plan = new List<FlowStep> { one };
                        }
                        lay(sh, plan, cs, pieces);
                        // Stops once the final piece has been laid.
                        if (plan[plan.Count - 1].Last) break;
                    }
                    name(pieces);
                } else if (tf != null) {  // lọt nguyên khổ, nhưng gấp được để lấp chỗ trống tờ cuối
                    // First looks in the back window for a sheet where the box fits whole.
                    for (int k = Math.Max(barrier, Math.Max(minIdx, shs.Count - 1 - back)); k < shs.Count && at == null; k++)
                        if (shs[k].Plans == b.Plan && Best(shs[k].Free, W, H, b, onOf(key, k), g) != null) at = shs[k];
                    // Splitting is considered only when no such sheet exists, and only on a last
                    // sheet that already holds boxes. A plan of one piece is not used, so a split
                    // happens only when it yields at least two pieces.
                    Sh tail = at == null ? lastSh() : null;
                    if (tail != null && tail.S.Boxes.Count > 0) {
                        List<FlowStep> plan = FlowPlan(b, tf, tail.Free, onOf(key, shs.IndexOf(tail)), new List<double>(), g, null, 0, true);
                        if (plan != null && plan.Count > 1) {
                            List<SheetBox> pieces = new List<SheetBox>();
                            lay(tail, plan, new List<double>(), pieces);
                            name(pieces);
                            continue;
                        }
                    }
                    // Otherwise the box goes whole, onto the found sheet or a new one.
                    if (at == null) at = open(b.Plan);
                    put(at, b, key);
                } else {
                    // SplitX pieces (Whole set) get zero sheets of look-back, so each goes on the
                    // newest sheet or a new one and they stay in order.
                    for (int k = Math.Max(barrier, Math.Max(minIdx, shs.Count - 1 - (b.Whole != null ? 0 : back))); k < shs.Count && at == null; k++)
                        if (shs[k].Plans == b.Plan && Best(shs[k].Free, W, H, b, onOf(key, k), g) != null) at = shs[k];
                    if (at == null) at = open(b.Plan);
                    put(at, b, key);
                }
            }
        }
        return shs;
    }
    private static SheetBox Piece(SheetBox b, double x0, double y0, double x1, double y1, string title, bool first) {  // mảnh [x0,x1]×[y0,y1] của b
        // Bounds are in drawing units, and only the first piece keeps b's NewSheet flag. Parts
        // entries are {x0, y0, x1, y1, x offset, y offset, flag}, starting as one region equal to
        // the bounds with no offset and flag 0.
        return new SheetBox { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, Scale = b.Scale, Title = title, Group = b.Group, Order = b.Order, Plan = b.Plan,
            NewSheet = first && b.NewSheet, Tag = b.Tag, ScaleLabel = b.ScaleLabel, Whole = b,
            Parts = new List<double[]> { new double[] { x0, y0, x1, y1, 0, 0, 0 } } };
    }
    // ---------- mặt bằng dài hơn khổ → chia X theo trục dầm ----------
    private static List<double[]> Minus(List<double[]> parts, double[] h) {  // trừ vùng h khỏi các phần
        List<double[]> o = new List<double[]>();
        foreach (double[] c in parts) {
            // Regions with an offset, or that miss h, are kept as they are. An overlapped region
            // becomes up to four pieces, dropping empty ones and keeping the flag: full-width
            // bands below and above h, plus left and right parts within the shared height band.
            if (c[4] != 0 || c[5] != 0 || h[0] >= c[2] || h[2] <= c[0] || h[1] >= c[3] || h[3] <= c[1]) { o.Add(c); continue; }
            double my0 = Math.Max(c[1], h[1]), my1 = Math.Min(c[3], h[3]);
            double[][] pieces = new double[][] {
                new double[] { c[0], c[1], c[2], h[1] }, new double[] { c[0], h[3], c[2], c[3] },
                new double[] { c[0], my0, h[0], my1 }, new double[] { h[2], my0, c[2], my1 } };
            foreach (double[] p in pieces) if (p[2] - p[0] > 1e-6 && p[3] - p[1] > 1e-6) o.Add(new double[] { p[0], p[1], p[2], p[3], 0, 0, c[6] });
        }
        return o;
    }
    // Cắt theo đường trục; null nếu không cần hoặc không cắt được.
    private static List<SheetBox> SplitX(SheetBox b, List<Rc> a0, double g, bool dense, out string how) {
        how = null;
        // Only original boxes with axis lines are split; a piece is never split again.
        if (b.Cuts == null || b.Cuts.Count == 0 || b.Whole != null) return null;
        // m is 12 mm on paper in drawing units, the overlap each segment keeps past its cut line.
        double s = b.Scale, m = 12 * s;
        // The notes line counts only when it lies more than 3 mm on paper inside the box. The part
        // above it is what gets split, and the notes become their own piece.
        bool hasN = !double.IsNaN(b.NotesY) && b.NotesY > b.Y0 + 3 * s && b.NotesY < b.Y1 - 3 * s;
        double pCut = hasN ? b.NotesY : b.Y0;  // chừa ghi chú ra bảng riêng
        double pH = (b.Y1 - pCut) / s, pW = (b.X1 - b.X0) / s;
        // Only areas tall enough for the part above the notes can take a segment; with none,
        // splitting along X cannot help.
        List<Rc> cand = a0.Where(r => pH + g <= r.H + 1e-6).ToList();
        if (cand.Count == 0) return null;
        List<double[]> regs = new List<double[]>();
        int inset = 0;
        // If such an area is also wide enough, only the notes are moved out; without notes there
        // is nothing to do.
        if (cand.Any(r => pW + g <= r.W + 1e-6)) {   // đủ rộng: chỉ tách ghi chú, giữ tỉ lệ
            if (!hasN) return null;
            regs.Add(new double[] { b.X0, b.X1 });
        } else {
        // maxW is the widest usable area in drawing units. With less than six overlaps of room,
        // splitting is refused.
        double maxW = (cand.Max(r => r.W) - g) * s;
        if (maxW < 6 * m) return null;  // khe còn lại quá hẹp
        List<double> cuts = b.Cuts.Where(c => c > b.X0 + m && c < b.X1 - m).OrderBy(c => c).ToList();
        // cnt(s0) is the number of segments still needed from s0, each after the first adding maxW
        // - 2m. For example s = 100, m = 1200, maxW = 30000 and a 70000-long box give cnt(0) = 1 +
        // ceil(40000 / 27600) = 3.
        Func<double, int> cnt = s0 => 1 + (int)Math.Ceiling(Math.Max(0, b.X1 - s0 - maxW) / (maxW - 2 * m) - 1e-9);
        double sx = b.X0;
        // Segments are cut from the left until the rest fits, up to 50, and then the remainder is
        // taken whole.
        while (b.X1 - sx > maxW + 1e-6 && regs.Count < 50) {
            // Usable cuts lie at least 2m past the segment start, and the segment end (cut plus m)
            // must stay within maxW; the rightmost is used. Dense mode keeps only cuts that do not
            // raise the remaining segment count.
            List<double> okc = cuts.Where(c => c - sx > 2 * m && c + m - sx <= maxW + 1e-6).ToList();
            double px = dense ? okc.Where(c => 1 + cnt(c - m) <= cnt(sx)).DefaultIfEmpty(double.NaN).Max() : okc.DefaultIfEmpty(double.NaN).Max();
            // With no usable axis, or a segment under half of maxW, the segment is filled to maxW.
            // In the example with no axes, px = 28800, the segment is [0, 30000] and the next
            // starts at 27600, so neighbours overlap by 2m.
            if (double.IsNaN(px) || px + m - sx < 0.5 * maxW) { px = sx + maxW - m; inset++; }  // không có trục vừa khổ: cắt giữa nhịp
            regs.Add(new double[] { sx, Math.Min(b.X1, px + m) });
            sx = px - m;
        }
        regs.Add(new double[] { sx, b.X1 });
        // A single segment means nothing was split.
        if (regs.Count < 2) return null;
        }
        List<SheetBox> lst = new List<SheetBox>();
        int N = regs.Count;
        // Every segment spans from the notes line (or the bottom) to the top.
        for (int k = 0; k < N; k++) lst.Add(Piece(b, regs[k][0], pCut, regs[k][1], b.Y1, N > 1 ? b.Title + " (đoạn " + (k + 1) + "/" + N + ")" : b.Title, k == 0));
        if (N > 1 && b.Heads != null) {  // nhãn đầu nằm ngoài đoạn 1: kéo về đoạn 1
            foreach (double[] h in b.Heads) {
                SheetBox p2 = lst[0];
                // Labels wholly inside segment 1, or starting below the notes line, are left
                // alone. Others are cut out of each segment they overlap and redrawn in segment 1,
                // centred midway between the first axis (or the segment's left edge if larger) and
                // one overlap short of its right edge. They are clamped to stay s inside.
                if (h[1] < pCut || (h[0] >= p2.X0 && h[2] <= p2.X1)) continue;
                foreach (SheetBox u in lst) if (h[0] < u.X1 && h[2] > u.X0) u.Parts = Minus(u.Parts, h);
                double lw = h[2] - h[0];
                double lrx = Math.Max(p2.X0, b.Cuts.Min()), rrx = p2.X1 - m, mm = (lrx + rrx) / 2;
                mm = Math.Max(p2.X0 + lw / 2 + s, Math.Min(p2.X1 - lw / 2 - s, mm));
                p2.Parts.Add(new double[] { h[0], h[1], h[2], h[3], mm - (h[0] + h[2]) / 2, 0, 1 });
            }
        }
        if (hasN) {
            // The notes piece covers the notes' X range, is at least 20 mm wide on paper, and
            // stays inside the box.
            double gx0 = Math.Max(b.X0, Math.Min(b.NotesX0, b.NotesX1 - 20 * s));
            double gx1 = Math.Min(b.X1, Math.Max(gx0 + 20 * s, b.NotesX1));
            lst.Add(Piece(b, gx0, b.Y0, gx1, pCut, b.Title + " (ghi chú)", false));
        }
        // The message for the caller depends on whether the cuts fell on axes (inset 0), all
        // mid-span, or both.
        how = N > 1 ? "dài hơn khổ giấy ở 1:" + s + " — chia " + N + " đoạn " + (inset == 0 ? "tại trục" : inset == N - 1 ? "giữa nhịp" : "tại trục / giữa nhịp") + ", giữ tỉ lệ" + (hasN ? ", ghi chú đặt sau đoạn cuối" : "") + (N >= 5 ? " (khổ A2 / A1 ít đoạn hơn)" : "")
                     : "lớn hơn khổ giấy ở 1:" + s + " — tách ghi chú ra phần riêng, giữ tỉ lệ";
        return lst;
    }

    // ---------- dựng gấp: mặt bằng cao hơn khổ giấy → chia theo dòng bảng ----------
    private sealed class TabFlow {  // các mốc đường kẻ ngang của bảng
        /// <summary>
        /// Top and Hb are the y of the top line and the header bottom, Hh is the header height, and
        /// Lx0..Lx1 is the longest line's x range. E (0.6 mm on paper) is kept past a cut and Mg (2
        /// mm) is a margin below a piece, all in drawing units.
        /// </summary>
        public double Top, Hb, Hh, Lx0, Lx1, E, Mg;
        public List<double> Cand;    // các đường có thể cắt, từ trên xuống
        public Func<double, bool> Full;  // đường phủ đủ bề ngang bảng
    }
    // Hai đường kẻ dài nhất trên cùng là hàng tiêu đề; null nếu bảng không gấp được.
    private static TabFlow FlowOf(SheetBox b, List<Rc> a0, double g) {
        // HLines entries are read as {y, x0, x1}. At least four lines are needed, and a piece is
        // never split again.
        if (b.HLines == null || b.HLines.Count < 4 || b.Whole != null) return null;
        double S = b.Scale, pW = (b.X1 - b.X0) / S;
        // The box must already fit across some area, since a row split only reduces height.
        List<Rc> cand = a0.Where(r => pW + g <= r.W + 1e-6).ToList();
        if (cand.Count == 0) return null;  // quá rộng
        double L = b.HLines.Max(l => l[2] - l[1]);
        double[] main = b.HLines.First(l => l[2] - l[1] >= L - 1e-6);
        // Rows come from lines within the longest line's span (±1 mm on paper) and at least 85% of
        // its length, listed top first.
        List<double> ys = b.HLines.Where(l => l[1] >= main[1] - S && l[2] <= main[2] + S && l[2] - l[1] >= 0.85 * L)
            .Select(l => l[0]).OrderByDescending(v => v).ToList();
        List<double> tops = new List<double>();
        // Lines closer than half a millimetre on paper are merged.
        foreach (double y in ys) if (tops.Count == 0 || tops[tops.Count - 1] - y > 0.5 * S) tops.Add(y);
        if (tops.Count < 4) return null;
        // The header height is the gap between the two top lines. It must be 5 to 30 mm on paper,
        // or the table is not split.
        double E = tops[0] - tops[1];
        if (E < 5 * S || E > 30 * S) return null;
        TabFlow f = new TabFlow { Top = tops[0], Hb = tops[1], Hh = E, Lx0 = main[1], Lx1 = main[2],
            Full = c => b.HLines.Any(l => Math.Abs(l[0] - c) < 0.5 * S && l[2] - l[1] >= L - S),
            Cand = tops.Skip(2).Take(tops.Count - 3).Where(c => b.Texts == null || !b.Texts.Any(q => q[1] < c - 0.2 * S && q[3] > c + 0.2 * S)).ToList(),
            E = 0.6 * S, Mg = 2 * S };
        // With a totals row below the header, only candidates more than half a millimetre above
        // the lowest line above TotY remain, so no cut falls at or below it.
        if (!double.IsNaN(b.TotY) && b.TotY < f.Hb) {  // không cắt ngang vùng dòng tổng
            List<double> above = tops.Where(y => y > b.TotY).ToList();
            if (above.Count > 0) {
                double la = above.Min();
                f.Cand = f.Cand.Where(c => c > la + 0.5 * S).ToList();
            }
        }
        // A dry run at the tallest area's height must reach the table end within 60 cuts, or null
        // is returned. The cuts from this run are discarded.
        double maxH = (cand.Max(r => r.H) - g) * S;
        List<double> cuts = new List<double>();
        while (true) {  // phải chia hết được ở khổ cao nhất
            double c;
            if (FlowNext(b, f, cuts, maxH, out c)) break;
            if (double.IsNaN(c) || cuts.Count > 60) return null;
            cuts.Add(c);
        }
        return f;
    }
    /// <summary>
    /// Gives one candidate piece per slot, highest and leftmost first. A slot must be wide enough
    /// and pass reading order or lie right of prev. Its height decides the cut through FlowNext. On
    /// a sheet that already holds boxes, a non-final piece must be at least 60 mm tall on paper.
    /// </summary>
    private static List<FlowStep> FlowCands(SheetBox b, TabFlow t, List<Rc> free, List<SheetBox> on, List<double> cuts, double g, SheetBox prev, bool used) {
        List<FlowStep> o = new List<FlowStep>();
        double W = b.PW + g;
        foreach (Rc f in free.Where(q => q.W >= W - 1e-6 && (ReadOk(q, b, on, g) || (prev != null && q.X0 >= prev.PX + prev.PW + g - 1e-6))).OrderByDescending(q => q.Y1).ThenBy(q => q.X0)) {
            double c;
            bool last = FlowNext(b, t, cuts, (f.H - g) * b.Scale, out c);
            if (last || (!double.IsNaN(c) && (!used || FlowH(b, t, cuts, c) / b.Scale >= 60))) o.Add(new FlowStep { F = f, C = c, Last = last });
        }
        return o;
    }
    /// <summary>
    /// Depth-first search for a sequence ending with the final piece on this sheet. Each candidate
    /// is simulated on copied free, on and cuts lists, with the new piece as prev. Returns the
    /// first complete sequence, or null at the depth limit or when no candidate leads to the end.
    /// </summary>
    private static List<FlowStep> FlowPlan(SheetBox b, TabFlow t, List<Rc> free, List<SheetBox> on, List<double> cuts, double g, SheetBox prev, int depth, bool used) {
        if (depth > 4) return null;  // tối đa 5 mảnh trên một tờ
        foreach (FlowStep f in FlowCands(b, t, free, on, cuts, g, prev, used)) {
            if (f.Last) return new List<FlowStep> { f };
            SheetBox piece = FlowPiece(b, t, cuts, f.C);
            piece.PX = f.F.X0; piece.PY = f.F.Y1 - piece.PH;
            List<SheetBox> on2 = on != null ? new List<SheetBox>(on) : new List<SheetBox>(); on2.Add(piece);
            List<FlowStep> rest = FlowPlan(b, t, Cut(free, f.F, piece.PW + g, piece.PH + g), on2, new List<double>(cuts) { f.C }, g, piece, depth + 1, true);
            if (rest != null) { rest.Insert(0, f); return rest; }
        }
        return null;
    }
    // Chiều cao phần tiếp theo khi cắt ở c; c=NaN: phần còn lại tới đáy.
    private static double FlowH(SheetBox b, TabFlow t, List<double> cuts, double c) {
        // A cut at c ends the piece at c - E - Mg. With S = 100 (E = 60, Mg = 200), Hh = 800 and a
        // previous cut at 5000, cutting at 3000 gives 200 + 800 + 60 + (5000 - 2740) = 3320.
        double c0 = double.IsNaN(c) ? b.Y0 : c - t.E - t.Mg;
        return cuts.Count == 0 ? b.Y1 - c0 : t.Mg + t.Hh + t.E + (cuts[cuts.Count - 1] - c0);
    }
    // Chọn đường cắt thấp nhất vừa maxH; ưu tiên đường phủ đủ bề ngang nếu phần đó đạt ít ra 70% maxH.
    private static bool FlowNext(SheetBox b, TabFlow t, List<double> cuts, double maxH, out double c) {
        c = double.NaN;
        if (FlowH(b, t, cuts, double.NaN) <= maxH + 1e-6) return true;  // phần cuối vừa một khe
        // Candidates must lie more than one scale unit below the header bottom or previous cut and
        // give a piece no taller than maxH.
        double lim = cuts.Count == 0 ? t.Hb : cuts[cuts.Count - 1];
        List<double> okc = t.Cand.Where(q => q < lim - b.Scale && FlowH(b, t, cuts, q) <= maxH + 1e-6).ToList();
        if (okc.Count == 0) return false;
        List<double> full = okc.Where(t.Full).ToList();
        // The lowest full-width line wins when its piece reaches 70% of maxH; otherwise the lowest
        // fitting line, which is the tallest piece. Returns false with c NaN when nothing fits.
        c = full.Count > 0 && FlowH(b, t, cuts, full.Min()) >= 0.7 * maxH ? full.Min() : okc.Min();
        return false;
    }
    // Mảnh từ đường cắt c tới lần cắt trước; từ mảnh thứ hai lặp lại hàng tiêu đề ở trên.
    private static SheetBox FlowPiece(SheetBox b, TabFlow t, List<double> cuts, double c) {
        // c NaN marks the final piece, which ends exactly at the table bottom. Other pieces end E
        // below the cut and reserve Mg below that.
        bool first = double.IsNaN(c);
        double c0 = first ? b.Y0 : c - t.E;
        // The first piece keeps the table's own top, and its drawn region is clipped at c0, so the
        // Mg band below stays blank.
        if (cuts.Count == 0) { SheetBox a0 = Piece(b, b.X0, first ? c0 : c0 - t.Mg, b.X1, b.Y1, b.Title, true); a0.Parts[0][1] = c0; return a0; }
        double ct = cuts[cuts.Count - 1];
        // Later pieces draw the rows from c0 up to just above the previous cut. They also draw the
        // header region shifted by ct - Hb, so the header bottom lands on the previous cut.
        SheetBox pc = Piece(b, b.X0, first ? c0 : c0 - t.Mg, b.X1, ct + t.Hh + t.E + t.Mg, b.Title, false);
        pc.Parts = new List<double[]> { new double[] { b.X0, c0, b.X1, ct + 0.5 * t.E, 0, 0, 0 },
            new double[] { t.Lx0 - t.E, t.Hb + 0.5 * t.E, t.Lx1 + t.E, t.Top + t.E, 0, ct - t.Hb, 0 } };
        return pc;
    }

    private static double Need(SheetBox b, Paper p) {  // hệ số phóng tối thiểu để bản vẽ lọt vùng in
        const double g = 8;
        // Uses an 8 mm gap and takes, over the areas, the smallest of the larger width or height
        // ratio, so values up to 1 mean the box fits. Math.Max(1, ...) keeps a tiny area from
        // giving a zero or negative divisor.
        return Area(p, g).Min(r => Math.Max((b.PW + g) / Math.Max(1, r.W), (b.PH + g) / Math.Max(1, r.H)));
    }

    // Xếp theo hướng giấy: bảng lớn hơn khổ ngang mà khổ đứng cần phóng ít hơn thì sang giấy đứng.
    public static List<Sheet> PackOriented(List<SheetBox> boxes, Paper land, Paper port, List<string> warn, int back) {
        // Mặt bằng không lọt cả hai hướng: cả nhóm cùng tỉ lệ đổi sang tỉ lệ chung lớn hơn.
        List<Sheet> o = new List<Sheet>();
        // cur is true for portrait and null before the first box.
        List<SheetBox> run = new List<SheetBox>(); bool? cur = null;
        // Plans that are not pieces are grouped by scale. A group is rescaled only when some plan
        // fits neither orientation, using the largest of each plan's smaller factor.
        foreach (System.Linq.IGrouping<double, SheetBox> gq in boxes.Where(b => b.Plan && b.Whole == null).GroupBy(b => b.Scale).ToList()) {
            double s0 = gq.Key, need = gq.Max(b => Math.Min(Need(b, land), Need(b, port)));
            if (need <= 1.000001) continue;  // lọt ở tỉ lệ này: để bước chung xếp
            // The first standard scale at or above s0 × need is used, else the product rounded up.
            // For example s0 = 100 and need 1.3 give 150, and a label 1:50 becomes 1:75.
            double newS = Scales.FirstOrDefault(v => v >= s0 * need - 1e-9);
            if (newS == 0) newS = Math.Ceiling(s0 * need);
            foreach (SheetBox b in gq) {
                double k;
                if (b.ScaleLabel != null && b.ScaleLabel.StartsWith("1:") && double.TryParse(b.ScaleLabel.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out k) && k > 0) {
                    b.ScaleLabel0 = b.ScaleLabel;
                    b.ScaleLabel = "1:" + Math.Round(k * newS / s0).ToString(CultureInfo.InvariantCulture);
                }
                b.Scale = newS;
            }
            warn.Add(gq.Count() + " mặt bằng lớn hơn khổ giấy ở 1:" + s0 + ": đặt chung ở 1:" + newS + " (chữ nhỏ hơn thiết kế — nên chọn khổ lớn hơn)");
        }
        Action flush = () => {
            if (run.Count == 0) return;
            Paper cp = cur.GetValueOrDefault() ? port : land;
            // Plans may share sheets within a run. Pack gets a copy because it rewrites its input
            // list, and each sheet gets the run's paper.
            foreach (Sheet s in Pack(new List<SheetBox>(run), cp, warn, true, back, false)) { s.Paper = cp; Center(s, cp); o.Add(s); }
            run.Clear();
        };
        // Portrait is wanted only when the box misses landscape and portrait needs a smaller
        // factor.
        Func<SheetBox, bool> want = b => { double nl = Need(b, land), np = Need(b, port); return nl > 1.000001 && np < nl - 1e-6; };
        // Cả nhóm cùng OriKey đi chung một hướng giấy: một bảng cần giấy đứng thì cả nhóm sang đứng.
        Dictionary<string, bool> oriOf = boxes.Where(b => b.OriKey != null).GroupBy(b => b.OriKey).ToDictionary(gq => gq.Key, gq => gq.Any(want));
        foreach (SheetBox b in boxes) {
            bool p = b.OriKey != null ? oriOf[b.OriKey] : want(b);
            // An orientation change closes the run, so order is kept and each run starts on new
            // sheets.
            if (cur != null && cur.Value != p) flush();
            cur = p; run.Add(b);
        }
        flush();
        return o;
    }
    /// <summary>
    /// A negative back in Pack takes this value. back of 1000 or more also turns on dense splitting
    /// and the extra ordering variant.
    /// </summary>
    public static int Back = 3;  // số tờ tối đa được lùi lại để lấp chỗ trống

    public static List<Sheet> Pack(List<SheetBox> boxes, Paper p, List<string> warn, bool sharePlans = false, int back = -1, bool kindBreak = false, bool keepGroups = false) {  // sharePlans: mặt bằng liền nhau được chung tờ
        const double margin = 8;  // khe giữa các bản vẽ (mm)
        // areaF uses the 8 mm gap; the default look-back is applied below.
        List<Rc> areaF = Area(p, margin);
        if (back < 0) back = SheetPacker.Back;
        // Không lọt: tách theo trục nếu được; còn lại thì ghi nhận khả năng dựng gấp theo dòng bảng.
        List<SheetBox> flat = new List<SheetBox>();
        foreach (SheetBox b in boxes) {
            string how = null;
            // Flow and FlowOpt are reset so they are recomputed for this paper.
            b.Flow = b.FlowOpt = null;
            bool fit = areaF.Any(r => b.PW + margin <= r.W + 1e-6 && b.PH + margin <= r.H + 1e-6);
            // Only boxes that do not fit are split along axes, and a split box is replaced by its
            // pieces. Boxes kept whole get Flow (must split) or FlowOpt (may split).
            List<SheetBox> spl = fit ? null : SplitX(b, areaF, margin, back >= 1000, out how);
            if (spl == null) { if (fit) b.FlowOpt = FlowOf(b, areaF, margin); else b.Flow = FlowOf(b, areaF, margin); flat.Add(b); }
            else { flat.AddRange(spl); warn.Add(b.Title + ": " + how); }
        }
        // The caller's list is rewritten in place.
        boxes.Clear();
        boxes.AddRange(flat);
        // Vẫn không lọt và không gấp được → đổi tỉ lệ; có nhãn tỉ lệ "1:n" thì nhãn đổi theo.
        foreach (SheetBox b in boxes) {
            if (b.Flow != null) continue;
            if (areaF.Any(r => b.PW + margin <= r.W + 1e-6 && b.PH + margin <= r.H + 1e-6)) continue;
            double def = b.Scale;
            // need is the smallest scale denominator that fits the drawing in some area. With a
            // label 1:k, def = 100, k = 50 and need = 260 give want = 130, near = 150 and Scale =
            // 300.
            double need = areaF.Min(r => Math.Max((b.X1 - b.X0) / (r.W - margin), (b.Y1 - b.Y0) / (r.H - margin)));
            double k;
            if (b.ScaleLabel != null && b.ScaleLabel.StartsWith("1:") && double.TryParse(b.ScaleLabel.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out k) && k > 0) {
                double want = k * need / def;
                double near = Scales.FirstOrDefault(v => v >= want - 1e-9);
                if (near == 0) near = Math.Ceiling(want);
                b.Scale = def * near / k;
                b.ScaleLabel0 = b.ScaleLabel; b.ScaleLabel = "1:" + near.ToString(CultureInfo.InvariantCulture);
                warn.Add(b.Title + ": lớn hơn khổ giấy ở " + b.ScaleLabel0 + ", đặt ở " + b.ScaleLabel + " (chữ nhỏ hơn thiết kế — nên chọn khổ lớn hơn)");
            } else {
                // Without such a label, the scale becomes the first standard value at or above
                // need, or need rounded up past 1000.
                b.Scale = Scales.FirstOrDefault(v => v >= need - 1e-9);
                if (b.Scale == 0) b.Scale = Math.Ceiling(need);
                warn.Add(b.Title + ": lớn hơn khổ giấy ở 1:" + def + ", đặt ở 1:" + b.Scale + " (chữ nhỏ hơn thiết kế — nên chọn khổ lớn hơn)");
            }
        }
        // --- Nhóm các bản vẽ liền nhau cùng khóa; đánh dấu nhóm bắt đầu vùng tờ mới ---
        List<List<SheetBox>> gs = new List<List<SheetBox>>(); List<bool> gsBar = new List<bool>(); bool gsPrev = false; string gsPrevKind = null;
        // Consecutive boxes with the same non-null key and plan flag form one group, and a
        // NewSheet box always starts a group.
        for (int i = 0; i < boxes.Count; ) {
            SheetBox bx = boxes[i];
            string key = KeyOf(bx);
            int e = i + 1;
            while (key != null && e < boxes.Count && !boxes[e].NewSheet && boxes[e].Plan == bx.Plan && KeyOf(boxes[e]) == key) e++;
            string kin = bx.Plan ? null : KindOf(bx);
            gs.Add(boxes.GetRange(i, e - i));
            // A group continues the region only if it is not NewSheet, matches the previous plan
            // flag, and is non-plan or allowed by sharePlans. kindBreak also bars a kind change
            // between non-plan groups.
            bool cont = !bx.NewSheet && bx.Plan == gsPrev && (!bx.Plan || sharePlans);
            gsBar.Add(!cont || (kindBreak && !bx.Plan && gsPrevKind != null && kin != gsPrevKind));
            gsPrev = bx.Plan; if (!bx.Plan) gsPrevKind = kin;
            i = e;
        }
        bool flowGo = back >= 1000;
        // The variants are grouped and box-by-box placement over the same groups; keepGroups keeps
        // only the first.
        var variants = new List<Tuple<List<List<SheetBox>>, List<bool>, bool>> {
            Tuple.Create(gs, gsBar, true), Tuple.Create(gs, gsBar, false) };
        if (keepGroups) variants.RemoveAt(1);
        if (flowGo && gs.Count > 2) {  // thêm cách: trong mỗi vùng, xếp theo loại rồi theo diện tích giảm dần
            List<List<SheetBox>> o2 = new List<List<SheetBox>>(); List<bool> oB = new List<bool>();
            for (int gi = 0; gi < gs.Count; ) {
                // Each barrier region is reordered on its own: non-plan regions are sorted by kind
                // in order of first appearance, then by total area descending. The region start
                // keeps its barrier.
                int r = gi + 1; while (r < gs.Count && !gsBar[r]) r++;
                List<List<SheetBox>> b0 = gs.GetRange(gi, r - gi);
                if (!b0[0][0].Plan) {
                    List<string> kinds = b0.Select(q => KindOf(q[0])).Distinct().ToList();
                    b0 = b0.OrderBy(q => kinds.IndexOf(KindOf(q[0]))).ThenByDescending(q => q.Sum(b => b.PW * b.PH)).ToList();
                }
                o2.AddRange(b0); oB.Add(true);
                for (int i = 1; i < b0.Count; i++) oB.Add(false);
                gi = r;
            }
            variants.Add(Tuple.Create(o2, oB, true));
        }
        int bestMode = -1; double bestScore = double.MaxValue;
        for (int i = 0; i < variants.Count; i++) {
            List<Sh> shs = Run(variants[i].Item1, variants[i].Item2, p, margin, back, variants[i].Item3);
            // Điểm: số tờ, cộng phạt nhóm bị rải cách quãng và số tờ thêm của mỗi nhóm
            List<List<int>> lays = shs.SelectMany((t, si) => t.S.Boxes.Select(b => new { k = KeyOf(b), si }))
                .Where(q => q.k != null).GroupBy(q => q.k, q => q.si).Select(q => q.Distinct().ToList()).ToList();
            int lsum = lays.Sum(q => q.Count - 1);
            // lspn counts keys on non-contiguous sheets, and lsum counts extra sheets over all
            // keys.
            int lspn = lays.Count(q => q.Max() - q.Min() >= q.Count);
            // Five sheets with one key on sheets 1 and 3 score 5 + 0.5 + 0.25 = 5.75. In back ≥
            // 1000 mode the penalties only break ties, and the first lowest score wins.
            double c = shs.Count + (flowGo ? 0.01 : 0.5) * lspn + (flowGo ? 0.0001 : 0.25) * lsum;
            if (c < bestScore - 1e-9) { bestScore = c; bestMode = i; }
        }
        // The winner runs again because each run writes positions into the shared boxes and makes
        // fresh row-split pieces.
        List<Sh> shsB = Run(variants[bestMode].Item1, variants[bestMode].Item2, p, margin, back, variants[bestMode].Item3);
        // Cảnh báo mặt bằng thật sự đi gấp (sau khi biết cách đặt thắng)
        foreach (SheetBox b in boxes.Where(q => q.Flow != null)) warn.Add(b.Title + ": cao hơn khổ giấy ở 1:" + b.Scale + " — chia "
            + (shsB.Sum(t => t.S.Boxes.Count(q => q.Whole == b))) + " phần theo dòng bảng (lặp hàng tiêu đề, phần đầu lấp chỗ trống tờ trước), giữ tỉ lệ");
        // Căn khối bản vẽ vào giữa vùng in: thử cả hai trục, rồi từng trục; tránh khung tên.
        double[] tb = p.TitleBox;
        // With a title box, the lower limit for centring is 15 rather than AY0.
        double ax0 = p.AX0, ax1 = p.AX1, ty0 = tb != null ? 15 : p.AY0, ay1 = p.AY1;
        foreach (Sh t in shsB) {
            Sheet s = t.S;
            if (s.Boxes.Count == 0) continue;
            double abL = s.Boxes.Min(b => b.PX), abR = s.Boxes.Max(b => b.PX + b.PW);
            double byB = s.Boxes.Min(b => b.PY), byT = s.Boxes.Max(b => b.PY + b.PH);
            // dyE uses that limit only when the block reaches below AY0, into the strip beside the
            // title box.
            double dxE = (ax0 + ax1 - (abL + abR)) / 2, dyE = ((tb != null && byB < p.AY0 - 1 ? ty0 : p.AY0) + ay1 - (byB + byT)) / 2;
            // Shifts are tried in this order: both axes, X only, Y only. The first that stays
            // within bounds plus TOL and 5 mm clear of the title box is applied; otherwise the
            // sheet stays as packed.
            foreach (double[] dd in new double[][] { new double[] { dxE, dyE }, new double[] { dxE, 0 }, new double[] { 0, dyE } }) {
                double dx = dd[0], dy = dd[1];
                if (abL + dx < ax0 - TOL - 1e-6 || abR + dx > ax1 + TOL + 1e-6 || byB + dy < ty0 - TOL - 1e-6 || byT + dy > ay1 + TOL + 1e-6) continue;
                if (tb != null && s.Boxes.Any(b => b.PX + dx < tb[2] + 5 && b.PX + b.PW + dx > tb[0] - 5 && b.PY + dy < tb[3] + 5 && b.PY + b.PH + dy > tb[1] - 5)) continue;
                foreach (SheetBox box in s.Boxes) { box.PX += dx; box.PY += dy; }
                break;
            }
        }
        return shsB.Select(t => t.S).ToList();
    }

    public static void Center(Sheet s, Paper p) {  // đưa cả khối vào giữa vùng in (giấy không khung tên)
        // Shifts the bounding box to the exact middle of the print area, with no bounds check.
        if (s == null || s.Boxes.Count == 0 || p.TitleBox != null) return;
        double lo = s.Boxes.Min(b => b.PX), ro = s.Boxes.Max(b => b.PX + b.PW),
               bo = s.Boxes.Min(b => b.PY), to = s.Boxes.Max(b => b.PY + b.PH);
        double dx = (p.AX0 + p.AX1) / 2 - (lo + ro) / 2, dy = (p.AY0 + p.AY1) / 2 - (bo + to) / 2;
        foreach (SheetBox b in s.Boxes) { b.PX += dx; b.PY += dy; }
    }

    public static string TitleOf(Sheet s) {
        // Tên tờ: các mặt bằng ghép lại, bỏ tiền tố chung ở các tên sau.
        List<string> pt = s.Boxes.Where(b => b.Plan && b.Group == "").Select(b => b.Title).ToList();
        if (pt.Count > 0) {
            string[] w0 = pt[0].Split(' ');
            int n = 0;
            while (pt.Count > 1 && n < w0.Length - 1 && pt.All(t => { string[] w = t.Split(' '); return w.Length > n + 1 && w[n] == w0[n]; })) n++;
            string pre = n == 0 ? "" : string.Join(" ", w0.Take(n)) + " ";
            string all = pt[0] + string.Concat(pt.Skip(1).Select(t => "; " + t.Substring(pre.Length)));
            // Longer names are cut to 87 characters plus an ellipsis.
            return all.Length <= 90 ? all : all.Substring(0, 87) + "…";
        }
        // Without plan names, each kind (the group part before |) is listed with its distinct
        // second parts.
        List<string> groups = s.Boxes.Where(b => b.Group != "").GroupBy(b => b.Group.Split('|')[0])
            .Select(gp => gp.Key + " " + string.Join(", ", gp.Select(b => b.Group.Split('|')[1]).Distinct())).ToList();
        bool extra = s.Boxes.Any(b => b.Group == "");
        string head = groups.Count > 0 ? "CHI TIẾT " + string.Join("; ", groups) : "";
        // The GHI CHÚ CHUNG check comes last, so it wins when both titles appear.
        string exTitle = s.Boxes.Any(b => b.Group == "" && b.Title == "BẢNG TỔNG HỢP CỐT THÉP") ? "BẢNG TỔNG HỢP CỐT THÉP" : "THỐNG KÊ CỐT THÉP";
        if (s.Boxes.Any(b => b.Group == "" && b.Title == "GHI CHÚ CHUNG")) exTitle = "GHI CHÚ CHUNG";
        if (extra) head = (head != "" ? head + "; " : "") + exTitle;
        return head.Length <= 90 ? head : head.Substring(0, 87) + "…";
    }

    /// <summary>
    /// Ascending. FirstOrDefault returns 0 past 1000, and callers then round up instead.
    /// </summary>
    static readonly double[] Scales = { 10, 20, 25, 30, 40, 50, 75, 100, 125, 150, 200, 250, 300, 400, 500, 1000 };

    public static void MarkPlanScaleRuns(List<SheetBox> bs) {  // chuyển giữa chi tiết tỉ lệ lớn và nhỏ thì sang tờ mới
        // A group is large when any non-plan member has scale 100 or more, so all its members
        // count alike; plans are never large.
        HashSet<string> big = new HashSet<string>(bs.Where(b => !b.Plan && b.Scale >= 100 && !string.IsNullOrEmpty(b.Group)).Select(b => b.Group));
        Func<SheetBox, bool> isBig = b => !b.Plan && (b.Scale >= 100 || (!string.IsNullOrEmpty(b.Group) && big.Contains(b.Group)));
        // Each switch between a large detail and any other box sets NewSheet on the later box.
        for (int i = 1; i < bs.Count; i++) if (isBig(bs[i]) != isBig(bs[i - 1])) bs[i].NewSheet = true;
    }
}
