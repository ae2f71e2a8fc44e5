/*
 * Generates single-storey wide-house layouts by trying two or three columns, five side-column
 * widths, three WC positions, mirroring and an optional porch. For each combination, WideCols
 * turns the level's requirements into an ordered list of depth bands per column. BuildWide then
 * lays those bands out as cells from front to rear. Each layout that succeeds is given openings,
 * scored, numbered and given a column grid by Columns. CheckStack reports stair, lift, light-well
 * and column misalignments between floors, and Why explains a failure while temporarily swapping
 * the shared static Debug list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TorvoLia
{
    /// <summary>
    /// Sinh mặt bằng tầng — các thuật toán chỉ phụ thuộc kích thước lô và nhu cầu.
    /// </summary>
    public static partial class PlanGen
    {
        // ============ 1. Biến thể nhà rộng (ngang) ============

        /// <summary>Bản nhà rộng một tầng: thử số dãy × bề ngang dãy phòng × vị trí WC × có/không hiên;
        /// mỗi bố cục dựng được thì mở cửa, chấm điểm, đánh số và đặt lưới cột.</summary>
        private static List<PgPlan> GenerateWide(PgOpt o)
        {
            var plans = new List<PgPlan>();
            // Only single-level programmes are handled here; any other level count yields an empty
            // list.
            if (o.Levels.Count != 1) return plans;
            var L = o.Levels[0];
            // Interior width after the two outer walls of thickness o.To, e.g. o.W 10000 and To
            // 200 give 9600.
            double W = o.W - 2 * o.To;
            foreach (int ncol in new[] { 2, 3 })
            {
                double[] pws = { 3000, 3300, 3600, 3900, 4200 };
                // Mirroring is only tried with two columns; with three, the public column is
                // inserted between the two side columns.
                foreach (double pw0 in pws)
                foreach (bool mirror in ncol == 2 ? new[] { false, true } : new[] { false })
                foreach (int order in new[] { 0, 1, 2 })
                foreach (bool porch in new[] { true, false })
                {
                    double pw = pw0;
                    // The public column width is what remains after each side column and its
                    // interior wall, e.g. W 9600, ncol 2, pw 3600, Ti 100 gives 5900. Combinations
                    // below 3300 or above VillaMinW are skipped.
                    double pub = W - (ncol - 1) * (pw + o.Ti);
                    if (pub < 3300 || pub > VillaMinW) continue;
                    // Depth available for rooms: lot depth minus the front yard, the rear yard,
                    // the porch (1800 plus one interior wall, when chosen) and both outer walls.
                    double body = o.D - o.Front - o.Rear - (porch ? 1800 + o.Ti : 0) - 2 * o.To;
                    var cols = WideCols(o, L, ncol, pw, order, body);
                    if (cols == null) continue;
                    var notes = new List<string>();
                    var f = BuildWide(o, L, cols, mirror, porch, notes);
                    // Failure notes go to the shared Debug list only when a caller has set it, as
                    // Why does.
                    if (f == null) { if (Debug != null) Debug.Add($"rong {ncol}/{pw0}/{order}: {string.Join("; ", notes)}"); continue; }
                    f.Notes.AddRange(notes);
                    var fs = new FloorSpec { Level = 1, Bottom = true, Top = true, Height = o.H1, Prog = L, Title = f.Title };
                    // Key encodes the combination, e.g. two columns, mirrored, 3600, order 1,
                    // porch gives "R2P3600o1h".
                    string key = "R" + ncol + (mirror ? "P" : "T") + pw0 + "o" + order + (porch ? "h" : "");
                    var v = new Variant { Mirror = mirror, Entry = 1, WcAt = "SIDE", LiftAt = "", Key = key };
                    Openings(f, o, fs, v);
                    // Layouts without a porch get 2 added on top of ScoreFloor's result.
                    f.Score = ScoreFloor(f, o, fs, v) + (porch ? 0 : 2);
                    var plan = new PgPlan { W = o.W, D = o.D, Key = key };
                    plan.Floors.Add(f); plan.Score = f.Score;
                    // No core rows are passed and wide is true, so the front and rear column rows
                    // are always subdivided across the width.
                    Number(plan, o); Columns(plan, o, new double[0], wide: true);
                    plan.Summary = (ncol == 3 ? "Nhà rộng: phòng hai bên dãy giữa" : "Nhà rộng: dãy phòng " + (mirror ? "bên trái" : "bên phải")) + (porch ? ", có hiên" : "");
                    plans.Add(plan);
                }
            }
            return plans;
        }

        /// <summary>Chia các dải cho bản ngang: các dãy phòng (GARA, THO, PN kèm WCR, WC, KHO, GIAT) và
        /// dãy chung (khách, ăn/bếp). Dãy phòng quá sâu thì gộp thờ vào khách và dời phòng cuối sang
        /// đuôi dãy chung.</summary>
        private static List<ColB> WideCols(PgOpt o, PgLevel L, int ncol, double pw, int order, double body)
        {
            var lists = new List<List<string>>();
            for (int i = 0; i < ncol - 1; i++) lists.Add(new List<string>());
            var prepub = new List<string>();
            // The garage goes at the head of the room sequence, only for Park == 2 with a front
            // yard shallower than 5200.
            if (L.Park == 2 && o.Front < 5200) prepub.Add("GARA");       // để xe trong nhà khi sân trước không đủ sâu
            if (L.Worship) prepub.Add("THO");
            // ens is how many bedrooms get a WCR directly after them.
            int ens = EnsOf(L);
            int pubWc = L.Wcs - ens;
            // Each PN is followed by a WCR for the first ens bedrooms only, so PN and WCR stay
            // adjacent.
            for (int b = 0; b < L.Beds; b++) { prepub.Add("PN"); if (b < ens) prepub.Add("WCR"); }
            for (int w = 0; w < pubWc; w++)
            {
                // vs lẻ: order 2 → gần đầu dãy, 1 → cuối, 0 → giữa
                int pos = order == 2 ? Math.Min(prepub.Count, 1) : order == 1 ? prepub.Count : (prepub.Count + 1) / 2;
                while (pos < prepub.Count && prepub[pos] == "WCR") pos++;
                // The position then skips forward past any WCR so a WC never splits a PN from its
                // WCR. Example: [PN, WCR, PN, WCR, PN] with order 0 gives pos 3, which is a WCR,
                // so the WC is inserted at 4.
                prepub.Insert(pos, "WC");
            }
            // KHO and GIAT are appended after all rooms and WCs, so they sit at the rear of the
            // sequence.
            if (L.Store) prepub.Add("KHO");
            if (L.Laundry) prepub.Add("GIAT");
            if (ncol == 2)
                lists[0].AddRange(prepub);
            else
            {
                // Three columns split the sequence at ceil(count / 2), e.g. 5 items give 3 in the
                // first column and 2 in the second, before the WCR adjustment below.
                int i = (int)Math.Ceiling(prepub.Count / 2.0);
                // không tách WCR khỏi phòng ngủ đứng trước: dời điểm cắt qua các WCR tiếp theo
                while (i < prepub.Count && prepub[i] == "WCR") i++;
                lists[0].AddRange(prepub.Take(i)); lists[1].AddRange(prepub.Skip(i));
            }
            // Dãy phòng quá sâu: gộp thờ vào khách, rồi dời phòng cuối (cặp PN+WCR đi cùng nhau) sang đuôi dãy chung
            var tailSwapped = new List<string>();
            bool tail = false;
            // Required depth of a column: each band's minimum plus one interior wall per band.
            double Need(List<string> lst) => lst.Sum(k => SideBand(k, pw, L).Min + o.Ti);
            for (int i = 0; i < ncol - 1; i++)
            {
                // Dropping THO only happens when a living room exists to absorb it; tail then
                // renames the living band to "khachtho".
                if (Need(lists[i]) > body && lists[i].Contains("THO") && L.Living) { lists[i].Remove("THO"); tail = true; }
                // Rooms are popped from the column's end until it fits, but at least one item
                // always stays.
                while (Need(lists[i]) > body && lists[i].Count > 1)
                {
                    var k = lists[i][lists[i].Count - 1]; lists[i].RemoveAt(lists[i].Count - 1);
                    // A popped WCR takes its preceding PN with it. Inserting at index 0 keeps the
                    // popped run in its original order, and a later column's run ends up ahead of
                    // an earlier one.
                    if (k == "WCR" && lists[i].Count > 0 && lists[i].Last() == "PN")
                    { lists[i].RemoveAt(lists[i].Count - 1); tailSwapped.Insert(0, "WCR"); tailSwapped.Insert(0, "PN"); }
                    else tailSwapped.Insert(0, k);
                }
            }
            var cols = new List<ColB>();
            for (int i = 0; i < ncol - 1; i++)
            {
                var c = new ColB { Role = "SIDE", W = pw };
                // An emptied or empty side column receives a KHO so it still has at least one
                // band.
                if (lists[i].Count == 0) lists[i].Add("KHO");            // dải phụ không được trống hẳn
                foreach (var k in lists[i]) c.Bands.Add(SideBand(k, pw, L));
                c.Bands.Last().Wt = 2;                      // dải cuối được nới trước
                cols.Add(c);
            }
            // W of -1 distinguishes the public column from side columns, which carry their fixed
            // width pw.
            var pub = new ColB { Role = "PUB", W = -1 };
            // The "khachtho" id is what BuildWide checks to give the merged cell its combined
            // name.
            if (L.Living) pub.Bands.Add(new Band(tail ? "khachtho" : "khach", 3600, 4500, 8000).C("KHACH", -1, 3000));
            if (L.Kitchen)
            {
                if (L.KitchenSep)           // BẾP và ĂN hai dải riêng
                {
                    pub.Bands.Add(new Band("an", 2700, 3300, 4500).C("AN", -1, 2400));
                    pub.Bands.Add(new Band("bep", 2400, 3000, 4500).C("BEP", -1, 1800));
                }
                else pub.Bands.Add(new Band("anbep", 3000, 4200, VillaMinW).C("ANBEP", -1, 2400));
            }
            // Rooms moved out of overfull side columns are stacked behind the living and kitchen
            // bands.
            foreach (var k in tailSwapped) pub.Bands.Add(SideBand(k, pw, L));   // phòng dời từ dãy phòng quá sâu
            // A public column with no living room, kitchen or moved rooms still gets a single HALL
            // band.
            if (pub.Bands.Count == 0) pub.Bands.Add(new Band("sanh", VWcrD, 3000, 20000).C("HALL", -1, 0));
            pub.Bands.Last().Wt = 2;
            // With two columns the public column is leftmost before mirroring; with three it is in
            // the middle.
            if (ncol == 2) cols.Insert(0, pub); else cols.Insert(1, pub);
            return cols;
        }

        /// <summary>
        /// Counts bedrooms with a WCR: none when NoEns is set, min(Beds, Wcs) when Ensuite is set,
        /// and otherwise one WC is kept public, e.g. Beds 3 and Wcs 2 give 1.
        /// </summary>
        private static int EnsOf(PgLevel L)
        {
            if (L.NoEns) return 0;
            if (L.Ensuite) return Math.Min(L.Beds, L.Wcs);
            return Math.Min(L.Beds, Math.Max(0, L.Wcs - 1));
        }

        /// <summary>Băng của một phòng trong dãy: sâu tối thiểu / ưa thích / tối đa và ô phòng tương ứng.</summary>
        private static Band SideBand(string k, double pw, PgLevel L)
        {
            switch (k)
            {
                case "GARA": return new Band("gara", 5200, 5500, 6500).C("GARA", -1, 2600);      // xe dài 4.5–5 m
                case "THO": return new Band("tho", 2400, 3000, 4000).C("THO", -1, 2400);
                // The preferred PN depth targets an area of 12,000,000 mm² but never less than
                // 3300, e.g. pw 3000 gives 4000 while pw 4200 gives 3300.
                case "PN": return new Band("pn", 3000, Math.Max(3300, 12000000 / pw), 5000).C("PN", -1, 2400);
                case "WCR": return new Band("wcr", 1500, 1800, 2400).C("WCR", -1, 1150);
                case "WC": return new Band("wc", 1500, 1800, 2400).C("WC", -1, 1150);
                case "KHO": return new Band("kho", 1200, 1800, 30000).C("KHO", -1, 900);
                case "GIAT": return new Band("giat", 1500, 1800, 3000).C("GIAT", -1, 1200);
                // Unknown keys get a generic band with the key as both id and cell kind and a zero
                // minimum cell size.
                default: return new Band(k, 1000, 2000, 30000).C(k, -1, 0);
            }
        }

        private static PgFloor BuildWide(PgOpt o, PgLevel L, List<ColB> cols, bool mirror, bool porch, List<string> notes)
        {
            var f = new PgFloor { Level = 1, Title = "MẶT BẰNG TẦNG 1", Height = o.H1 };
            double y0 = 0;
            // The front yard spans the full lot width, and y0 moves to its rear edge.
            if (o.Front > 0) { f.Cells.Add(new PgCell("SAN", 0, 0, o.W, o.Front) { Air = true }); y0 = o.Front; }
            if (porch) { f.Cells.Add(new PgCell("HIEN", 0, y0, o.W, y0 + 1800 + o.Ti) { Air = true }); y0 += 1800 + o.Ti; }
            // y00 is where the rooms start, behind the yard and porch, and y1 is where the rear
            // yard begins.
            double y00 = y0, y1 = o.D - o.Rear;
            if (o.Rear > 0) f.Cells.Add(new PgCell("SANSAU", 0, y1, o.W, o.D) { Air = true });
            // Each column gets a minimum width of 3300 for the public column and 2600 for side
            // columns; a null result means the columns cannot share the lot width.
            var xs = RowX(cols.Select(c => new Cs("DAY", c.W, c.Role == "PUB" ? 3300 : 2600)).ToList(), o.W, o.To, o);
            if (xs == null) { notes.Add("không đủ rộng cho các dãy"); return null; }
            for (int i = 0; i < cols.Count; i++)
            {
                var c = cols[i];
                int n = c.Bands.Count;
                var ded = new double[n];
                // OUT is a sentinel band that marks an edge facing the yard, passed to Ded instead
                // of a real neighbour.
                var OUT = new Band("x", 0, 0, 0) { Out = true };
                for (int b = 0; b <= n; b++)
                {
                    // For each boundary, p is the band in front and q the band behind. The
                    // outermost edges use OUT when a yard lies there, or null otherwise.
                    var p = b > 0 ? c.Bands[b - 1] : y00 > 0 ? OUT : null;
                    var q = b < n ? c.Bands[b] : o.Rear > 0 ? OUT : null;
                    // Ded splits each boundary's deduction between the two sides; dp is charged to
                    // the band in front and dq to the band behind.
                    Ded(p, q, o, out double dp, out double dq);
                    if (b > 0) ded[b - 1] += dp;
                    if (b < n) ded[b] += dq;
                }
                // Distribute returns one depth per band within y1 - y00 after deductions, or null
                // when the minimums do not fit; rem is the depth left over or missing.
                var ch = Distribute(c.Bands, y1 - y00, ded, out double rem);
                if (ch == null)
                {
                    double need = 0; for (int k = 0; k < n; k++) need += c.Bands[k].Min + ded[k];
                    notes.Add("dãy " + (c.Role == "PUB" ? "chung" : "phòng") + " cần sâu " + Math.Round(need) + " có " + Math.Round(y1 - y00));
                    return null;
                }
                // The layout is still accepted; a difference of more than 50 mm is only recorded
                // as a note.
                if (Math.Abs(rem) > 50) notes.Add("dãy " + (c.Role == "PUB" ? "chung" : "phòng") + (rem > 0 ? " thừa " : " thiếu ") + Math.Round(Math.Abs(rem)) + " mm");
                double yy = y00;
                for (int b = 0; b < n; b++)
                {
                    // Intermediate boundaries are rounded to 50 mm, so any rounding error lands in
                    // the last band.
                    double nyy = b == n - 1 ? y1 : Math.Round((yy + ch[b]) / 50) * 50;     // tận tường sau, canh lưới
                    double xa = xs[i], xb = xs[i + 1];
                    // Mirroring reflects the column's x range about the lot width, swapping the
                    // ends so xa stays below xb.
                    if (mirror) { double tmp = o.W - xb; xb = o.W - xa; xa = tmp; }
                    f.Cells.Add(new PgCell(c.Bands[b].Cells[0].K, xa, yy, xb, nyy));
                    if (c.Bands[b].Id == "khachtho") f.Cells.Last().Name = "Phòng khách + thờ"; // gộp khách+thờ: một ô, tên đủ
                    yy = nyy;
                }
            }
            // Walls and Nets run only once every cell has been placed.
            Walls(f, o); Nets(f, o);
            return f;
        }

        /// <summary>Xếp chồng: cầu thang, thang máy, giếng trời và cột tầng trên phải trùng tầng dưới;
        /// trả về danh sách chỗ lệch.</summary>
        public static List<string> CheckStack(PgPlan p)
        {
            var errs = new List<string>();
            // With fewer than two floors there is nothing to compare, so the list is empty.
            if (p.Floors.Count < 2) return errs;
            // Coordinates count as equal within 1 mm.
            Func<double, double, bool> eq = (a, b) => Math.Abs(a - b) <= 1;
            foreach (var k in new[] { "THANG", "TM", "GT" })
            {
                // For THANG, one stair cell per floor comes from StairCell; for TM and GT, every
                // cell of that kind on every floor is collected.
                var hits = k == "THANG"
                    ? p.Floors.Where(f => f.Find("THANG") != null).Select(f => new KeyValuePair<PgFloor, PgCell>(f, StairCell(f, null))).ToList()
                    : p.Floors.SelectMany(f => f.Cells.Where(c => c.Kind == k).Select(c => new KeyValuePair<PgFloor, PgCell>(f, c))).ToList();
                if (hits.Count == 0) continue;
                string name = k == "THANG" ? "Cầu thang" : k == "TM" ? "Thang máy" : "Giếng trời";
                // GT is exempt from having to appear on every floor; stair and lift must cover all
                // floors.
                if (k != "GT" && hits.Select(x => x.Key).Distinct().Count() != p.Floors.Count)
                    errs.Add(name + ": không có ở mọi tầng");
                var first = hits[0].Value;
                foreach (var q in hits.Skip(1))
                {
                    var r = q.Value;
                    // Each later hit is compared with the first hit. GT compares X/Y bounds and
                    // the others compare NX/NY bounds, while the message always reports NX/NY
                    // offsets.
                    bool off = k == "GT"
                        ? !eq(r.X0, first.X0) || !eq(r.X1, first.X1) || !eq(r.Y0, first.Y0) || !eq(r.Y1, first.Y1)
                        : !eq(r.NX0, first.NX0) || !eq(r.NX1, first.NX1) || !eq(r.NY0, first.NY0) || !eq(r.NY1, first.NY1);
                    if (off)
                        errs.Add(name + " " + q.Key.Title.Replace("MẶT BẰNG ", "") + " lệch so với " + hits[0].Key.Title.Replace("MẶT BẰNG ", "")
                            + " (" + Math.Round(r.NX0 - first.NX0) + ", " + Math.Round(r.NY0 - first.NY0) + " / "
                            + Math.Round(r.NX1 - first.NX1) + ", " + Math.Round(r.NY1 - first.NY1) + " mm)");
                }
            }
            // Stair geometry, including direction, flight, tread, U-turn kind and turn flags, must
            // match the first floor that has a stair.
            var withStair = p.Floors.Where(f => f.Stair != null).ToList();
            for (int t = 1; t < withStair.Count; t++)
            {
                var u = withStair[0].Stair;
                var v = withStair[t].Stair;
                if (!eq(u.X0, v.X0) || !eq(u.X1, v.X1) || !eq(u.Y0, v.Y0) || !eq(u.Y1, v.Y1) || u.Dir != v.Dir || u.FirstSide != v.FirstSide
                    || !eq(u.Flight, v.Flight) || !eq(u.Tread, v.Tread) || (u.Kind == StairKind.Uturn) != (v.Kind == StairKind.Uturn) || u.Turn != v.Turn || u.Across != v.Across)
                    errs.Add("Hình thang " + withStair[t].Title.Replace("MẶT BẰNG ", "") + " khác tầng 1 (gốc / chiều lên / vế)");
            }
            // Each column on a floor needs a column with the same bounds on the floor directly
            // below.
            for (int w = 1; w < p.Floors.Count; w++)
            {
                foreach (var c in p.Floors[w].Cols)
                    if (!p.Floors[w - 1].Cols.Any(d => eq(c.X0, d.X0) && eq(c.X1, d.X1) && eq(c.Y0, d.Y0) && eq(c.Y1, d.Y1)))
                        errs.Add("Cột " + p.Floors[w].Title.Replace("MẶT BẰNG ", "") + " tại (" + Math.Round(c.X0) + ", " + Math.Round(c.Y0) + ") không có cột đỡ ở tầng dưới");
            }
            return errs;
        }

        /// <summary>Lưới cột: hàng cột ở tường trước/sau (và các hàng lõi), chia nhịp ≤ 4.5 m; cột vướng lỗ
        /// cửa được dịch tối đa 1.5 m hoặc bỏ; cột tầng trên được nổi xuống tầng dưới.</summary>
        private static void Columns(PgPlan p, PgOpt o, double[] coreRows, bool wide)
        {
            // Column size is the outer wall thickness, but never under 200.
            double t = Math.Max(o.To, 200);
            double sy0 = o.Front, sy1 = o.D - o.Rear;
            // Rows sit on the front and rear wall centrelines; core rows are added only when they
            // lie strictly inside those walls.
            var ys = new List<double> { sy0 + t / 2, sy1 - t / 2 };
            foreach (double r in coreRows) if (r > sy0 + t && r < sy1 - t) ys.Add(r);
            ys = ys.Distinct().OrderBy(r => r).ToList();
            var ys2 = new List<double>();
            for (int i = 0; i < ys.Count; i++)
            {
                ys2.Add(ys[i]);
                if (i + 1 < ys.Count)
                {
                    double gap = ys[i + 1] - ys[i];
                    // A gap is split into k equal spans of at most 4500, and the 1e-6 stops an
                    // exact multiple adding a span, e.g. 9000 gives 2 spans and 9001 gives 3.
                    int k = (int)Math.Ceiling(gap / 4500 - 1e-6);
                    for (int j = 1; j < k; j++) ys2.Add(Math.Round((ys[i] + gap * j / k) / 50) * 50);
                }
            }
            var xs = new List<double> { t / 2, o.W - t / 2 };
            var xsB = new List<double>(xs);
            // Only the front and rear rows get intermediate x positions; interior rows keep just
            // the two side-wall columns.
            if (wide || o.W - t > 8000)     // hàng cột trước/sau chia thêm nhịp ≤ 4.5 m theo bề ngang
            {
                double cw = o.W - t;
                int k = (int)Math.Ceiling(cw / 4500 - 1e-6);
                for (int j = 1; j < k; j++) xsB.Add(Math.Round((t / 2 + cw * j / k) / 50) * 50);
            }
            var raw = new List<PgCol>();
            foreach (double y in ys2)
                foreach (double x in Math.Abs(y - ys[0]) < 1 || Math.Abs(y - ys[ys.Count - 1]) < 1 ? xsB : xs)
                    raw.Add(new PgCol(x - t / 2, y - t / 2, x + t / 2, y + t / 2));
            var ops = p.Floors.SelectMany(f => f.Opens).ToList();
            // An opening blocks a column if their rectangles overlap, with the opening widened by
            // 50 mm each side along its wall and reaching half the wall thickness plus 1 across
            // it.
            Func<double, double, double, double, bool> hit = (x0, y0, x1, y1) => ops.Any(q =>
            {
                double hc = q.Width / 2 + 50, ht = q.WallT / 2 + 1;
                double a0 = q.AlongX ? q.X - hc : q.X - ht, a1 = q.AlongX ? q.X + hc : q.X + ht;
                double b0 = q.AlongX ? q.Y - ht : q.Y - hc, b1 = q.AlongX ? q.Y + ht : q.Y + hc;
                return x0 < a1 && x1 > a0 && y0 < b1 && y1 > b0;
            });
            // Dịch cột vướng lỗ cửa dọc theo tường của nó (bước 50 mm, tối đa 1.5 m); không chỗ thì bỏ
            double yMin = ys.Min(), yMax = ys.Max();
            // Iterating backwards lets RemoveAt drop a column without shifting unvisited entries.
            for (int i = raw.Count - 1; i >= 0; i--)
            {
                var c = raw[i];
                if (!hit(c.X0, c.Y0, c.X1, c.Y1)) continue;
                double cx = (c.X0 + c.X1) / 2, cy = (c.Y0 + c.Y1) / 2;
                // wallXok marks a column on a side wall, and inRow marks one on the front or rear
                // row.
                bool wallXok = Math.Abs(cx - t / 2) < 1 || Math.Abs(cx - (o.W - t / 2)) < 1;
                bool inRow = Math.Abs(cy - yMin) < 1 || Math.Abs(cy - yMax) < 1;
                if (wallXok && inRow) continue;        // cột góc: không dịch
                // Front and rear row columns slide along x and side-wall columns slide along y, so
                // each stays on its own wall.
                bool alongX = inRow && !wallXok;
                bool moved = false;
                // Offsets are tried as +50, -50, +100, -100 and so on up to 1500, taking the
                // nearest clear position. Only the x bounds are checked against the lot.
                for (int k = 1; k <= 30 && !moved; k++)
                    foreach (int sgn in new[] { 1, -1 })
                    {
                        double d = sgn * k * 50;
                        double dx = alongX ? d : 0, dy = alongX ? 0 : d;
                        if (!hit(c.X0 + dx, c.Y0 + dy, c.X1 + dx, c.Y1 + dy) && c.X0 + dx >= 0 && c.X1 + dx <= o.W)
                        { raw[i] = new PgCol(c.X0 + dx, c.Y0 + dy, c.X1 + dx, c.Y1 + dy); moved = true; break; }
                    }
                if (!moved) raw.RemoveAt(i);
            }
            // Each floor keeps the grid columns within the y span of its cells, ignoring THONG,
            // SAN, SANSAU, STHUONG and PHOI on floors whose title contains TUM.
            foreach (var f in p.Floors)
            {
                bool tum = f.Title.Contains("TUM");
                var crit = f.Cells.Where(c => c.Kind != "THONG" && c.Kind != "SAN" && c.Kind != "SANSAU"
                        && c.Kind != "STHUONG" && !(tum && c.Kind == "PHOI")).ToList();
                if (crit.Count == 0) continue;
                double sy0f = crit.Min(c => c.Y0), sy1f = crit.Max(c => c.Y1);
                foreach (var c in raw)
                    if (c.Y0 >= sy0f - 1 && c.Y1 <= sy1f + 1)
                        f.Cols.Add(new PgCol(c.X0, c.Y0, c.X1, c.Y1));
            }

            // Nổi cột TẦNG TRÊN xuống tầng dưới (liên tục)
            for (int i = p.Floors.Count - 2; i >= 0; i--)
            {
                // Working from the top down lets an upper column propagate through every
                // intermediate floor to the ground; matching here uses only X0 and Y0.
                foreach (var c in p.Floors[i + 1].Cols)
                    if (!p.Floors[i].Cols.Any(d => Math.Abs(d.X0 - c.X0) < 1 && Math.Abs(d.Y0 - c.Y0) < 1))
                        p.Floors[i].Cols.Add(new PgCol(c.X0, c.Y0, c.X1, c.Y1));
            }
        }

        /// <summary>Nguyên nhân cụ thể nhất khi KHÔNG có bố cục: lô quá hẹp, hay tầng nào cần sâu hơn lô.</summary>
        private static string Why(PgOpt o)
        {
            // Debug is replaced with a fresh list so the generators' failure notes do not reach
            // the caller's list, and it is restored in finally even on early returns.
            var saved = Debug; Debug = new List<string>();
            try
            {
                double W = o.W - 2 * o.To;
                var notes = new System.Text.StringBuilder();
                if (o.W < 3000) return "Lô quá hẹp (< 3 m).";
                bool stairs = o.Stair && o.Levels.Count > 1;
                double flight = o.Flight > 0 ? o.Flight : ArriveI;
                // A straight stair with a corridor needs an interior width of at least the flight
                // plus 900; ArriveI is used when no flight is set.
                if (stairs && W < flight + 900) return "Lô quá hẹp cho thang thẳng + hành lang (cần lọt lòng ≥ " + (flight + 900) + " mm; thử tường bao mỏng hơn).";

                for (int i = 0; i < o.Levels.Count; i++)
                {
                    var lv = o.Levels[i];
                    // This is a rough depth estimate per level, summing fixed minimum depths for
                    // each requested room plus stairs and 600 extra.
                    double need = 0;
                    if (i == 0 && o.Front > 0) need += o.Front;  // tầng 1 có sân trước
                    if (lv.Living) need += 3300 + (lv.Park == 2 && o.Front < 5200 ? 5200 : 0);
                    if (lv.Kitchen) need += 2400;
                    if (!lv.Living && lv.Balcony && !lv.Tum) need += 1200;
                    if (lv.Worship && !lv.Living) need += 2400;
                    need += lv.Beds * 3000;
                    if (stairs) need += 2900 + (lv.Living ? 0 : 900);
                    need += 600;

                    // A level is reported only when its estimate exceeds the lot depth by more
                    // than 1 mm.
                    if (need > o.D + 1) notes.Append("Tầng " + (i + 1) + ": cần sâu khoảng " + (need / 1000.0).ToString("0.0") + " m, lô " + (o.D / 1000.0).ToString("0.0") + " m. ");
                }
                // When no level is flagged, a generic message is returned; otherwise extra advice
                // is added, with more suggestions for lots shallower than 10000.
                if (notes.Length == 0) notes.Append("Không xếp được với các mục đã chọn — bớt phòng / bỏ ban công / bỏ giếng trời, hoặc tăng chiều sâu lô.");
                else notes.Append("Bớt phòng ngủ / phòng thờ / ban công ở tầng đó" + (o.D < 10000 ? ", đưa bếp lên tầng 2, bỏ để xe trong nhà, giảm cao tầng 1 (3,3 m)" : "") + ", hoặc dùng lô sâu hơn.");
                return notes.ToString();
            }
            finally { Debug = saved; }
        }
    }
}
