/*
 * Builds floor-plan options: Generate first tries Typo, then GenerateCore, and for multi-level
 * plans with a stair it retries GenerateCore after Relax has stripped program items. The helpers
 * emit wall bodies per cell edge, join collinear wall pieces, shrink cell bounds to the faces of
 * the walls on their edges, and size stair runs from floor height.
 */
namespace TorvoLia;

using System;
using System.Collections.Generic;
using System.Linq;

public static partial class PlanGen
{
    private static void AddEdge(PgFloor f, PgOpt o, PgCell a, bool vert, double pos, double s0, double s1, int e, bool side)
    {
        // Edges 0 and 2 grow the wall body forward from pos and the others grow it backward, so
        // the body always lies on the cell's side of pos.
        int dir = (e == 0 || e == 2) ? 1 : -1;
        double len;
        bool outer = false, noB = true;
        if (a.Kind == "THONG") return; // thông tầng: không tường ở mép thang — quãng hở
        if (a.Kind == "HIEN")
        {
            if (!side) return; // hiên: chỉ có tường ở cạnh bên
            len = o.To;
            if (dir > 0) Body(f, vert, pos, pos + len, s0, s1, len, true, false);
            else Body(f, vert, pos - len, pos, s0, s1, len, true, false);
            return;
        }
        // Air cells take thickness To for GT, and for BAL only on a side edge; any other air cell
        // takes Ti and is flagged as outer.
        if (a.Air) { if (a.Kind == "GT") len = o.To; else if (a.Kind == "BAL" && side) len = o.To; else { len = o.Ti; outer = true; } }
        else len = o.To;
        if (dir > 0) Body(f, vert, pos, pos + len, s0, s1, len, noB, outer);
        else Body(f, vert, pos - len, pos, s0, s1, len, noB, outer);
    }

    private static void MergeWalls(List<PgWall> ws)
    {
        bool changed = true;
        // After each merge the scan restarts, because RemoveAt shifts the indices. Example: two
        // walls with T=200 at X 1000–1200, one at Y 0–3000 and one at Y 3000–5000, merge into Y
        // 0–5000.
        while (changed)
        {
            changed = false;
            for (int i = 0; i < ws.Count && !changed; i++)
            for (int j = i + 1; j < ws.Count && !changed; j++)
            {
                var a = ws[i]; var b = ws[j];
                // Only walls with the same thickness, Low and Ext are joined.
                if (a.T != b.T || a.Low != b.Low || a.Ext != b.Ext) continue;
                // The two pieces must have the same cross-span within 1 unit, be thin along that
                // axis, and have ranges that touch or overlap within 1 unit. The kept wall a grows
                // to cover b.
                if (Math.Abs(a.X0 - b.X0) < 1 && Math.Abs(a.X1 - b.X1) < 1 && a.Y1 >= b.Y0 - 1 && b.Y1 >= a.Y0 - 1 && (a.X1 - a.X0) <= a.T + 1)
                { a.Y0 = Math.Min(a.Y0, b.Y0); a.Y1 = Math.Max(a.Y1, b.Y1); ws.RemoveAt(j); changed = true; }
                else if (Math.Abs(a.Y0 - b.Y0) < 1 && Math.Abs(a.Y1 - b.Y1) < 1 && a.X1 >= b.X0 - 1 && b.X1 >= a.X0 - 1 && (a.Y1 - a.Y0) <= a.T + 1)
                { a.X0 = Math.Min(a.X0, b.X0); a.X1 = Math.Max(a.X1, b.X1); ws.RemoveAt(j); changed = true; }
            }
        }
    }
    private static void Nets(PgFloor f, PgOpt o)
    {
        // Net bounds start at the gross bounds and only shrink.
        foreach (var c in f.Cells) { c.NX0 = c.X0; c.NX1 = c.X1; c.NY0 = c.Y0; c.NY1 = c.Y1; }
        foreach (var w in f.Walls)
        {
            // A wall no wider than its thickness plus 1 counts as vertical.
            bool vert = (w.X1 - w.X0) <= w.T + 1;
            bool horz = (w.Y1 - w.Y0) <= w.T + 1;
            foreach (var c in f.Cells)
            {
                // The overlap must exceed the thickness, so a wall that only meets a cell at a
                // corner is ignored.
                bool ovY = Math.Min(w.Y1, c.Y1) - Math.Max(w.Y0, c.Y0) > w.T;
                bool ovX = Math.Min(w.X1, c.X1) - Math.Max(w.X0, c.X0) > w.T;
                // The wall straddles the left edge and ends inside the cell, so the net edge moves
                // to the wall's inner face. Example: cell X 0–4000, wall X −100–100 gives NX0 =
                // 100. Max keeps the deepest face when several walls apply.
                if (vert && ovY && w.X0 <= c.X0 + 1 && w.X1 > c.X0 + 1 && w.X1 < c.X1) c.NX0 = Math.Max(c.NX0, w.X1);
                if (vert && ovY && w.X1 >= c.X1 - 1 && w.X0 < c.X1 - 1 && w.X0 > c.X0) c.NX1 = Math.Min(c.NX1, w.X0);
                if (horz && ovX && w.Y0 <= c.Y0 + 1 && w.Y1 > c.Y0 + 1 && w.Y1 < c.Y1) c.NY0 = Math.Max(c.NY0, w.Y1);
                if (horz && ovX && w.Y1 >= c.Y1 - 1 && w.Y0 < c.Y1 - 1 && w.Y0 > c.Y0) c.NY1 = Math.Min(c.NY1, w.Y0);
            }
        }
    }

    private static void Name(PgFloor f) { }

    /// <summary>Số cổ bậc theo chiều cao, mỗi cổ bậc tối đa 175.</summary>
    private static int Risers(double h) => (int)Math.Ceiling(h / 175.0 - 1e-9);

    /// <summary>Chiều dài vùng thang thẳng: số cổ bậc làm lẻ, bớt 5 bậc khi có bậc xoay (1 khi không),
    /// chia hai vế, mỗi bậc dài 260, cộng chiếu nghỉ (tối thiểu 900 khi không có bậc xoay).</summary>
    private static double StairLen(double h, double flight, bool wind)
    {
        // The riser count is made odd. Example: h=3300 gives 19 risers, steps 17, runs 9 and 8,
        // and a length of 2340 plus the landing.
        int n = h > 0 ? (Risers(h) % 2 == 0 ? Risers(h) + 1 : Risers(h)) : 1;
        int steps = n - 1 - (wind ? 5 : 1);
        int a = (steps + 1) / 2, b = steps - a;
        return Math.Max(a, b) * 260 + (wind ? flight : Math.Max(flight, 900));
    }
    /// <summary>Chiều dài tới chỗ lên thang: tối thiểu 900.</summary>
    private static double ArriveU(PgOpt o) => Math.Max(900, o.Flight);

    // ─── Thang chữ L: có chiếu nghỉ, hai vế. ───
    /// <summary>Chiều dài vùng thang chữ L: vế dài hơn cộng chiếu nghỉ.</summary>
    private static double StairLenL(double h, double flight)
    {
        int steps = OddRisers(h) - 2;
        int a = (steps + 1) / 2, b = steps - a;
        return Math.Max(a, b) * 260 + flight;
    }
    private static int OddRisers(double h) { int r = Risers(h); return r % 2 == 0 ? r + 1 : r; }
    /// <summary>
    /// Above 21 risers a landing of at least 900 is added and two treads are dropped. Otherwise one
    /// straight run of n−1 treads is used.
    /// </summary>
    private static double RunI(double h, double flight)
    {
        int n = OddRisers(h);
        return n > 21 ? (n - 2) * TreadI + Math.Max(flight, 900) : (n - 1) * TreadI;
    }

    public static List<PgPlan> Generate(PgOpt o0)
    {
        // Thử mẫu điển chế trước; đạt thì dùng luôn, không đạt thì xuống máy bình thường.
        List<PgPlan> typo = null;
        // Any exception from Typo is recorded in TypoWhy and treated as no result.
        try { typo = Typo(o0); } catch (Exception ex) { TypoWhy = "lỗi: " + ex.Message; typo = null; }
        if (typo != null && typo.Count > 0) { LastWhy = null; return typo; }

        var res = GenerateCore(o0);
        // Relaxing applies only to multi-level plans with a stair. Otherwise the first result is
        // returned even when it is empty.
        if (res.Count > 0 || !o0.Stair || o0.Levels.Count <= 1) return res;
        string whyFirst = LastWhy;
        var o = o0.Clone();
        var dropped = new List<KeyValuePair<int, string>>();
        // Each pass drops one more kind of item, and the loop stops early when Relax finds nothing
        // left to drop.
        for (int pass = 0; pass < 14; pass++)
        {
            if (!Relax(o, dropped)) break;
            res = GenerateCore(o);
            if (res.Count > 0)
            {
                // Notes go onto the floor whose index matches the recorded level index, and
                // indices outside the floor list are skipped.
                foreach (var p in res)
                    foreach (var dr in dropped)
                        if (dr.Key >= 0 && dr.Key < p.Floors.Count)
                            p.Floors[dr.Key].Notes.Insert(0, "Chương trình vượt sức chứa của lô — đã bớt " + dr.Value);
                LastWhy = null;
                return res;
            }
        }
        LastWhy = whyFirst; // giữ lý do của lần đầu (thang), không phải của lần vô ích
        return new List<PgPlan>();
    }

    private static bool Relax(PgOpt o, List<KeyValuePair<int, string>> done)
    {
        var Ls = o.Levels;
        int n = Ls.Count;
        // pick applies act to every level that matches, records each one in done, and reports
        // whether any matched.
        Func<Func<PgLevel, int, bool>, Action<PgLevel>, string, bool> pick = (has, act, what) =>
        {
            bool any = false;
            for (int i = 0; i < n; i++) if (has(Ls[i], i)) { act(Ls[i]); done.Add(new KeyValuePair<int, string>(i, what)); any = true; }
            return any;
        };
        // The first rule in this order that matches returns true, so each call removes a single
        // kind of item.
        if (pick((L, i) => L.Family && !L.Living, L => L.Family = false, "phòng sinh hoạt chung")) return true;
        if (pick((L, i) => L.Store && !L.Tum, L => L.Store = false, "kho")) return true;
        if (pick((L, i) => L.Balcony, L => L.Balcony = false, "ban công")) return true;
        if (pick((L, i) => L.Wcs > Math.Max(1, L.Beds), L => L.Wcs = Math.Max(1, L.Beds), "WC thừa")) return true;
        if (pick((L, i) => L.Ensuite, L => L.Ensuite = false, "WC riêng (khép kín → WC chung)")) return true;
        // Worship is dropped only where a higher level still has it.
        if (pick((L, i) => L.Worship && !L.Tum && Ls.Skip(i + 1).Any(x => x.Worship), L => L.Worship = false, "phòng thờ (đã có ở tầng trên)")) return true;
        if (pick((L, i) => L.Store, L => L.Store = false, "kho")) return true;
        if (pick((L, i) => L.Terrace && !L.Tum, L => L.Terrace = false, "sân thượng")) return true;
        if (pick((L, i) => L.KitchenSep, L => L.KitchenSep = false, "bếp riêng (thành bếp + ăn liền)")) return true;
        if (pick((L, i) => L.Living && L.Park == 2, L => L.Park = 1, "gara ô tô (thành để xe máy)")) return true;
        // This rule applies to every living level at once. WCs are clamped to between 1 and
        // Beds+1. Example: Beds 2 and Wcs 3 become 1 and 2.
        if (pick((L, i) => L.Living && L.Beds > 0, L => { L.Beds--; L.Wcs = Math.Max(1, Math.Min(L.Wcs, L.Beds + 1)); }, "1 phòng ngủ")) return true;
        // Bớt 1 phòng ngủ ở tầng có nhiều phòng ngủ nhất (còn hơn 1 phòng).
        int worst = -1;
        // The strict > comparison sends ties to the lowest index.
        for (int i = 0; i < n; i++)
            if (Ls[i].Beds > 1 && (worst < 0 || Ls[i].Beds > Ls[worst].Beds)) worst = i;
        if (worst >= 0)
        {
            // Example: Beds 3 and Wcs 3 become 2 and 2.
            Ls[worst].Beds--; Ls[worst].Wcs = Math.Max(1, Math.Min(Ls[worst].Wcs, Ls[worst].Beds));
            done.Add(new KeyValuePair<int, string>(worst, "1 phòng ngủ"));
            return true;
        }
        if (pick((L, i) => L.Laundry && !L.Tum && i < n - 1, L => L.Laundry = false, "giặt (đưa lên tầng trên cùng / tum)"))
            return true;
        // Returning false tells Generate that nothing more can be removed.
        return false;
    }
}
