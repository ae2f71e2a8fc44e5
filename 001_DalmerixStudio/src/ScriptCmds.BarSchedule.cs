/*
 * Interactive rebar commands are written as iterators: each yield hands a prompt to the caller,
 * the reply is then read from c.R, and a None reply ends the command. BarNoteSlabCmd stores bar
 * data on a picked line or polyline and adds a label beside it. BarTableCmd inserts an empty
 * numbered schedule. BarScheduleCmd groups bar data by mark through Schedule, builds the table
 * with MakeSchedule and adds shape sketches into the description column. BarZeroCmd blanks zero
 * cells and keeps their text on the table so a second run restores them, and TableBars reads
 * diameter, total length and weight back from schedule rows.
 */
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        /// <summary>
        /// Existing bar data on the entity is reused. Otherwise a bar of kind "G" with count 1 is
        /// started, and the replies to the prompts below fill it in.
        /// </summary>
        static IEnumerable<Ask> BarNoteSlabCmd(ScriptCtx c)
        {
            yield return c.Pick("chọn thanh thép sàn cần ghi chú",
                e => (e is Line || e is LwPolyline || e is Polyline2D) ? null : "Chọn LINE / PLINE thanh thép");
            if (c.R.None || c.R.Ent == null) yield break;
            var e0 = c.R.Ent;
            var bar = BarOf(e0) ?? new Bar { Kind = "G", Count = 1 };
            var segs = Curves.Of(e0, out _);
            if (segs == null || segs.Count == 0) yield break;
            // The label is anchored on the longest straight segment. Arcs score 0 here, so an
            // entity made only of arcs still falls back to its first arc.
            var seg = segs.OrderByDescending(s => s.IsArc ? 0.0 : s.Length).First();
            var A = new XY(seg.X0, seg.Y0); var B = new XY(seg.X1, seg.Y1);
            var dir = Dir(A, B, out _);
            // n is dir turned 90° counter-clockwise: for example, a bar running along +X gives n =
            // (0,1).
            var n = new XY(-dir.Y, dir.X);                     // hướng đặt nhãn mặc định: bên trái

            // A blank reply keeps the existing mark, or takes NextMark when the bar had none.
            yield return c.Text("số hiệu thanh", bar.Mark.Length > 0 ? bar.Mark : NextMark(c.Doc), true);
            if (c.R.None) yield break;
            if (!string.IsNullOrWhiteSpace(c.R.Text)) bar.Mark = c.R.Text.Trim();
            else if (bar.Mark.Length == 0) bar.Mark = NextMark(c.Doc);

            yield return c.Number("đường kính (mm)", bar.Dia > 0 ? bar.Dia : c.Mem("d", 8.0));
            // Writing !(Num > 0) also rejects NaN. The diameter must be positive, and it is
            // remembered under "d" as the next default.
            if (c.R.None || !(c.R.Num > 0)) yield break;
            bar.Dia = c.R.Num; c.SetMem("d", bar.Dia);

            yield return c.Number("khoảng cách a (mm)", bar.A > 0 ? bar.A : c.Mem("a", 200.0));
            // A spacing of 0 is accepted: it skips the spread step below and leaves the "a" part
            // out of the final note.
            if (c.R.None || c.R.Num < 0) yield break;
            bar.A = c.R.Num; c.SetMem("a", bar.A);

            // Length is filled only when missing: the summed segment lengths are divided by
            // Mm(c.Doc) and rounded to whole millimetres.
            if (bar.Len <= 0) bar.Len = Math.Round(segs.Sum(s => s.Length) / Mm(c.Doc));
            if ((bar.Shape ?? "").Length == 0 && bar.Kind != "S" && bar.Kind != "M")
                bar.Shape = ShapeOfEntity(e0, c.Doc, bar.Len);

            yield return c.Point("phía đặt nhãn (Enter = phía trái)", null, null, "");
            // A point whose offset from A has a negative dot product with n lies on the right of
            // the bar, so the label side is flipped. Enter or a keyword keeps the left side.
            if (!c.R.None && c.R.Key == null && (c.R.X - A.X) * n.X + (c.R.Y - A.Y) * n.Y < 0)
                n = new XY(-n.X, -n.Y);

            yield return c.Point("điểm đầu vùng rải thép (Enter = giữ số thanh " + F(bar.Count) + ")", null, null, "");
            if (!c.R.None && c.R.Key == null && bar.A > 0)
            {
                var p1 = c.R.P;
                yield return c.Point("điểm cuối vùng rải", p1);
                if (c.R.None) yield break;
                // The spread is measured along n, across the bar, so only the perpendicular
                // distance between the two points counts.
                double span = Math.Abs((c.R.X - p1.X) * n.X + (c.R.Y - p1.Y) * n.Y);
                // Count is floor(span in mm / a) + 1, with 1e-9 absorbing rounding error. For
                // example, a 1000 mm span at a = 200 gives 5 + 1 = 6 bars.
                bar.Count = Math.Floor(span / Mm(c.Doc) / bar.A + 1e-9) + 1;
            }
            // Any kind other than "S" or "M" is stored as "G".
            if (bar.Kind != "S" && bar.Kind != "M") bar.Kind = "G";
            var bar0 = bar;
            // Both edits sit between Begin and End under one name. The finally block makes End run
            // even when an edit throws.
            c.Ed.Begin("Ghi chú thép sàn");
            try
            {
                c.Ed.EditProps(new Entity[] { e0 }, e => SetBar(e, bar0), "Ghi chú thép sàn");
                c.Ed.AddEntities(BarLabel(c, A, B, n, bar, 0.5), "Ghi chú thép sàn");
            }
            finally { c.Ed.End(); }
            c.Note("Thanh " + bar.Mark + ": Ø" + F(bar.Dia) + (bar.A > 0 ? "a" + F(bar.A) : "") + ", dài " + F(bar.Len) + " mm × " + F(bar.Count));
        }

        // Dựng bảng thống kê (chưa thêm vào bản vẽ).
        static TableEntity MakeSchedule(ScriptCtx c, XY at, string title, string[] head, List<string[]> rows,
            double[] colWk, int align = 2, double[] minH = null)
            {
                // Text height comes from the remembered "th" value, defaulting to 2.5 × Sc(c).
                // Column widths are colWk multiples of it, and row height is th·4/3 + 2·th/3 =
                // 2·th (5 when th = 2.5).
                double s = Sc(c);
                double th = c.Mem("th", 2.5 * s);
                int k = head.Length;
                // The grid has the title in cell [0,0] and headers in row 1, and data starts at
                // row 2. Short or null data cells become "".
                var grid = new string[rows.Count + 2, k];
                grid[0, 0] = title; for (int j = 1; j < k; j++) grid[0, j] = "";
                for (int j = 0; j < k; j++) grid[1, j] = head[j];
                for (int r = 0; r < rows.Count; r++)
                    for (int j = 0; j < k; j++) grid[r + 2, j] = j < rows[r].Length ? rows[r][j] ?? "" : "";
                var st = c.Ed.NewTextStyle();
                var tabStyle = TableGen.EnsureStyle(c.Doc, st, th, align);
                var tbl = TableGen.Create(c.Doc, tabStyle, new XYZ(at.X, at.Y, 0),
                    grid, colWk.Select(w => w * th).ToArray(), th,
                    th * 4.0 / 3 + 2 * th / 3, title: true, header: true, ts: st);
                // Data rows are raised to at least minH[r]. The table is rebuilt only when at
                // least one row actually grew.
                if (minH != null)            // hàng dữ liệu cao tối thiểu theo minH
                {
                    bool grew = false;
                    for (int r = 0; r < rows.Count && r < minH.Length; r++)
                        if (tbl.Rows[r + 2].Height < minH[r] - 1e-9) { tbl.Rows[r + 2].Height = minH[r]; grew = true; }
                    if (grew) TableGen.Rebuild(tbl, th, st);
                }
                var ly = c.Ed.CurrentLayer; if (ly != null) tbl.Layer = ly;
                return tbl;
            }

        // Nhãn dạng thanh thép từ chuỗi shape.
        static string ShapeText(string shape)
        {
            // The shape string is split on ':'. "E" takes a main length and two end fields: "R" is
            // a 180° hook and "V" followed by a value is an extra leg. "D" takes a stirrup height.
            // "P" takes "x,y;x,y" points that are printed as rounded segment lengths joined by " +
            // ". Any other shape gives "".
            var q = (shape ?? "").Split(':');
            if (q.Length >= 4 && q[0] == "E")
            {
                int rh = (q[2] == "R" ? 1 : 0) + (q[3] == "R" ? 1 : 0);
                return (q[2].StartsWith("V") ? F(Pd(q[2].Substring(1))) + " + " : "") + F(Pd(q[1])) +
                       (q[3].StartsWith("V") ? " + " + F(Pd(q[3].Substring(1))) : "") +
                       (rh == 2 ? " + 2 móc 180°" : rh == 1 ? " + móc 180°" : "");
            }
            if (q.Length >= 2 && q[0] == "D") return Pd(q[1]) > 0 ? "đai cao " + F(Pd(q[1])) : "đai";
            if (q.Length >= 2 && q[0] == "P")
            {
                var pts = q[1].Split(';').Select(p => p.Split(','))
                    .Where(p => p.Length == 2).Select(p => new XY(Pd(p[0]), Pd(p[1]))).ToList();
                var segs = new List<string>();
                for (int i = 0; i + 1 < pts.Count; i++)
                    segs.Add(F(Math.Round(Math.Sqrt((pts[i + 1].X - pts[i].X) * (pts[i + 1].X - pts[i].X) +
                        (pts[i + 1].Y - pts[i].Y) * (pts[i + 1].Y - pts[i].Y)))));
                return string.Join(" + ", segs);
            }
            return "";
        }

        static IEnumerable<Ask> BarTableCmd(ScriptCtx c)
        {
            yield return c.Number("số hàng thanh thép", c.Mem("n", 10.0));
            // At least one row is required, and fractional answers are rounded, so 2.6 gives 3.
            if (c.R.None || c.R.Num < 1) yield break;
            int n = (int)Math.Round(c.R.Num);
            c.SetMem("n", n);
            yield return c.Point("góc trên trái bảng thống kê");
            if (c.R.None) yield break;
            var at = c.R.P;
            var rows = new List<string[]>();
            // Each row has 8 cells, one for each schedule column. Only the row number is filled,
            // and a "Tổng" row closes the table.
            for (int i = 0; i < n; i++) rows.Add(new[] { (i + 1).ToString(TIC), "", "", "", "", "", "", "" });
            rows.Add(new[] { "Tổng", "", "", "", "", "", "", "" });
            var tbl = MakeSchedule(c, at, "BẢNG THỐNG KÊ CỐT THÉP", SchedHead, rows, SchedW);
            Kx.Set(tbl, TktApp, "BTK");
            c.Ed.AddEntities(new List<Entity> { tbl }, "Bảng thống kê thép");
            c.Note("Đã chèn bảng thống kê thép " + n + " hàng — sửa ô bằng SGT (TABLEDIT) hoặc nháy đúp, tự điền bằng TKT");
        }

        // Thống kê thép theo số hiệu: trả danh sách Bar (Count = tổng theo số cấu kiện) cùng các hàng bảng.
        internal static List<Bar> Schedule(IEnumerable<Entity> es, double members, out List<string[]> rows, out double totalKg)
        {
            // Only entities that carry bar data with a positive diameter are counted.
            var bars = es.Select(BarOf).Where(b => b != null && b.Dia > 0).ToList();
            // Groups are ordered by mark: numeric marks ascend first, then the others in ordinal
            // order, so "2", "10", "A" stay in that order.
            var res = bars.GroupBy(b => b.Mark)
                .OrderBy(g => int.TryParse(g.Key, NumberStyles.Integer, TIC, out var k) ? k : int.MaxValue)
                .ThenBy(g => g.Key, StringComparer.Ordinal).ToList();
            rows = new List<string[]>();
            totalKg = 0;
            var list = new List<Bar>();
            foreach (var g in res)
            {
                var g0 = g.First();
                // When a group contains a kind "B" bar, the largest count is used instead of the
                // sum. Length is the longest bar in the group.
                double sum = g.Any(b => b.Kind == "B") ? g.Max(b => b.Count) : g.Sum(b => b.Count), len = g.Max(b => b.Len);
                double total = sum * members;
                // The total length is in metres: for example, 6 bars per member × 2 members × 1500
                // mm gives 12 bars and 18.00 m.
                double sumlen = total * len / 1000.0;
                double kg = sumlen * g0.KgPerM;
                // The total adds each weight rounded to two decimals, the same precision the row
                // prints.
                totalKg += Math.Round(kg, 2);
                string shape = ShapeOf(g.OrderByDescending(b => b.Len).First());
                string what = g0.Kind == "S" ? "Thép dưới" : g0.Kind == "M" ? "Thép mũ" :
                              g0.Kind == "D" ? "Thép đai" : g0.Kind == "B" ? "Thép dầm" : "Thép sàn";
                var st = ShapeText(shape);
                // The columns are mark, description, diameter, length, count per member, total
                // count, total metres and kg, matching the 8 cells of BarTableCmd rows.
                rows.Add(new[] { g.Key, what + (g0.A > 0 ? " a" + F(g0.A) : "") + (st.Length > 0 ? ": " + st : ""), F(g0.Dia), F(Math.Round(len)), F(sum),
                    F(total), sumlen.ToString("0.00", TIC), kg.ToString("0.00", TIC) });
                // The returned Count is the total over all members, not the count per member.
                list.Add(new Bar { Mark = g.Key, Dia = g0.Dia, Len = len, Count = total, Kind = g0.Kind, A = g0.A, Shape = shape });
            }
            return list;
        }

        static IEnumerable<Ask> BarScheduleCmd(ScriptCtx c)
        {
            yield return c.Select("chọn các thanh thép cần thống kê (Enter = cả bản vẽ)");
            // An empty selection or Enter falls back to every entity in the current space.
            var ss = (c.R.None || c.R.Sel == null || c.R.Sel.Count <= 0) ? c.Ed.Space.Entities.ToList() : c.R.Sel;
            if (!ss.Any(e => BarOf(e) != null))
            {
                c.Note("Không có thanh thép Lorlefen (LORLEFEN_THEP) — vẽ bằng CTS / CTM / TS / RCD / GCD hoặc gán bằng GCS");
                yield break;
            }
            yield return c.Text("tên cấu kiện", "", true);
            if (c.R.None) yield break;
            string mem = (c.R.Text ?? "").Trim();
            yield return c.Number("số lượng cấu kiện", c.Mem("ck", 1.0));
            if (c.R.None || !(c.R.Num > 0)) yield break;
            // The member count is rounded to a whole number and remembered under "ck".
            double members = Math.Round(c.R.Num);
            c.SetMem("ck", members);
            // Tính số liệu trước rồi mới hỏi điểm đặt bảng.
            var bars = Schedule(ss, members, out var rows, out double kg);
            // A member name adds a heading row before the data, and off shifts every data-row
            // index by one.
            int off = mem.Length > 0 ? 1 : 0;
            if (off > 0) rows.Insert(0, new[] { "", mem + (members > 1 ? " (" + F(members) + " cấu kiện)" : ""), "", "", "", "", "", "" });
            rows.Add(new[] { "Tổng", "", "", "", "", "", "", kg.ToString("0.00", TIC) });

            yield return c.Point("góc trên trái bảng (Enter = chỉ báo kết quả)", null, null, "");
            // Enter or a keyword only reports the rows as tab-separated text, and no table is
            // drawn.
            if (c.R.None || c.R.Key != null)
            {
                c.Report("Thống kê cốt thép", string.Join("\n", rows.Select(r => string.Join("\t", r))));
                yield break;
            }
            double th = c.Mem("th", 2.5 * Sc(c));
            var trows = rows.Select(r => (string[])r.Clone()).ToList();
            var minRowH = new double[trows.Count];
            // Schedule returns one bar per row, so index off + i lines up with it. Its description
            // cell is emptied and its row made at least 4·th tall to hold the sketch.
            for (int i = 0; i < bars.Count; i++) { trows[off + i][1] = ""; minRowH[off + i] = 4 * th; }
            var tbl = MakeSchedule(c, c.R.P, "BẢNG THỐNG KÊ CỐT THÉP", SchedHead, trows, SchedW, align: 5, minH: minRowH);
            Kx.Set(tbl, TktApp, "TKT");
            var ents = new List<Entity> { tbl };
            // Sketches go between the left and right edges of column 1.
            double x1 = tbl.InsertPoint.X + tbl.Columns[0].Width, x2 = x1 + tbl.Columns[1].Width;
            double y = tbl.InsertPoint.Y;
            for (int r = 0; r < tbl.Rows.Count; r++)
            {
                // Rows are walked downward from the insert point: y2 is the row's top edge and y
                // its bottom edge.
                double y2 = y; y -= tbl.Rows[r].Height;
                // For example, with a member row (off = 1), table row 3 maps to bars[0].
                int k = r - 2 - off;                       // hàng dữ liệu (bỏ 2 hàng đầu + hàng tên cấu kiện)
                if (k < 0 || k >= bars.Count) continue;
                ents.AddRange(ShapeSketch(c, bars[k].Shape, x1, x2, y, y2, th));
            }
            c.Ed.Begin("Thống kê thép");
            try
            {
                c.Ed.AddEntities(ents, "Thống kê thép");
                // Gom bảng và các hình dạng thanh thành một nhóm.
                if (ents.Count > 1)
                    for (int i = 1; i < 1000; i++)
                    {
                        // Names TKT1, TKT2 and so on are tried up to TKT999 while the result
                        // starts with "Đã có". Any other message or null stops the loop.
                        var res = GroupOps.Make(c.Ed, "TKT" + i, ents, "Bảng thống kê thép + hình dạng thanh");
                        if (res == null) break;
                        if (!res.StartsWith("Đã có")) break;
                    }
            }
            finally { c.Ed.End(); }
            c.Note("Đã thống kê " + bars.Count + " số hiệu thép — tổng " + kg.ToString("0.00", TIC) + " kg");
        }

        // ---------------- BTT — ẩn / hiện ô giá trị 0 trong bảng ----------------

        static bool IsZeroCell(string s)
        {
            s = (s ?? "").Trim();
            // A comma is read as a decimal point, so "0,00" counts as zero, while empty text never
            // does.
            return s.Length > 0 && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, TIC, out var v) && v == 0;
        }

        static IEnumerable<Ask> BarZeroCmd(ScriptCtx c)
        {
            yield return c.Pick("chọn bảng thống kê", e => e is TableEntity ? null : "Chọn một bảng");
            if (c.R.None || c.R.Ent == null) yield break;
            var t = (TableEntity)c.R.Ent;
            var g = TableGen.Grid(t);
            int nr = g.GetLength(0), nc = g.GetLength(1);
            // Recorded entries mean zeros are hidden now, so this run restores them; otherwise it
            // hides them.
            var rec = Kx.Values(t, Tkt0App).OfType<string>().ToList();
            var ng = (string[,])g.Clone();
            int changed = 0;
            if (rec.Count > 0)               // đang ẩn → khôi phục
            {
                foreach (string r in rec)
                {
                    // Splitting into at most 3 parts keeps text such as "0,00" whole in the third
                    // field.
                    var p = r.Split(new[] { ',' }, 3);
                    if (p.Length < 3 || !int.TryParse(p[0], out var i) || !int.TryParse(p[1], out var j)
                        || i >= nr || j >= nc || !string.IsNullOrEmpty(ng[i, j])) continue;   // người dùng đã nhập lại → giữ
                    ng[i, j] = p[2]; changed++;
                }
                c.Ed.Begin("Hiện giá trị 0 của bảng");
                try
                {
                    TableGen.Edit(c.Ed, t, ng, "Hiện giá trị 0 của bảng");
                    // The record is removed after restoring, so the next run hides the zeros
                    // again.
                    c.Ed.EditProps(new[] { t }, e => Kx.Remove(e, Tkt0App), "Hiện giá trị 0 của bảng");
                }
                finally { c.Ed.End(); }
                c.Note("Đã hiện lại " + changed + " ô giá trị 0");
            }
            else
            {
                var zeros = new List<object>();
                for (int i = 0; i < nr; i++) for (int j = 0; j < nc; j++)
                    if (IsZeroCell(g[i, j])) { zeros.Add(i + "," + j + "," + g[i, j]); ng[i, j] = ""; }
                if (zeros.Count == 0) { c.Note("Bảng không có ô giá trị 0"); yield break; }
                c.Ed.Begin("Ẩn giá trị 0 của bảng");
                try
                {
                    TableGen.Edit(c.Ed, t, ng, "Ẩn giá trị 0 của bảng");
                    c.Ed.EditProps(new[] { t }, e => Kx.Set(e, Tkt0App, zeros.ToArray()), "Ẩn giá trị 0 của bảng");
                }
                finally { c.Ed.End(); }
                c.Note("Đã ẩn " + zeros.Count + " ô giá trị 0 — chạy lại BTT để hiện");
            }
        }

        static IEnumerable<Tuple<double, double, double>> TableBars(TableEntity t)
        {
            var g = TableGen.Grid(t);
            int nr = g.GetLength(0);
            // Fewer than 8 columns cannot be a schedule, so nothing is yielded.
            if (g.GetLength(1) < 8) yield break;
            for (int r = 2; r < nr; r++)
            {
                // Rows 0 and 1 (title and header) are skipped. Rows whose diameter cell is empty
                // or not positive, such as the "Tổng" row, are skipped too.
                if (!double.TryParse((g[r, 2] ?? "").Replace(',', '.'), NumberStyles.Float, TIC, out var d) || d <= 0) continue;
                // An unreadable length leaves tw at 0.
                double.TryParse((g[r, 6] ?? "").Replace(',', '.'), NumberStyles.Float, TIC, out var tw);
                if (!double.TryParse((g[r, 7] ?? "").Replace(',', '.'), NumberStyles.Float, TIC, out var wkg)) // kg
                    wkg = tw * Math.PI * d * d / 4.0 * 0.00785;
                yield return Tuple.Create(d, tw, wkg);
            }
        }
    }
}
