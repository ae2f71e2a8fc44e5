/*
 * Provides inquiry commands (distance, point coordinates, area, entity listing) and isometric
 * drafting commands. Each command is an iterator that yields a prompt and, on resuming, reads the
 * user's reply from c.R. Area work uses the shoelace sum on picked points, or AreaOf, which
 * dispatches on entity type; hatches go through HatchArea, which nets holes by nesting depth.
 * Describe builds the per-type text that LIST collects into one report. The isometric commands
 * change the active viewport's snap settings as one undoable step and then tell the drawing aids
 * to refresh; RegInquiry and RegIso register all of these commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Lệnh kịch bản — mỗi lệnh là một IEnumerable&lt;Ask&gt;, vòng giữa các lần GUI hỏi là yield.</summary>
public static partial class ScriptCmds
{
    /// <summary>
    /// Prints the area in drawing units, then divided by 1e6 as square metres, which treats units
    /// as millimetres: 2500000 prints as "2500000 (2.5 m²)".
    /// </summary>
    static string M2(double a) => a.ToString("0.###", CultureInfo.InvariantCulture) + " (" + (a / 1e6).ToString("0.####", CultureInfo.InvariantCulture) + " m²)";

    //  KCACH: hỏi hai điểm, đo trong mặt phẳng UCS hiện hành.
    static IEnumerable<Ask> Dist(ScriptCtx c)
    {
        // After each yield the caller stores the reply in c.R; R.None ends the command with no
        // output, so a cancel at either prompt reports nothing.
        yield return c.Point("điểm thứ nhất", null, null, null);
        if (c.R.None) yield break;
        XY p1 = c.R.P;
        yield return c.Point("điểm thứ hai", p1, null, null);
        if (c.R.None) yield break;
        XY p2 = c.R.P;
        var ucs = c.C.Ucs;
        // Both points are converted to the current UCS before differencing, so ΔX, ΔY and the
        // angle follow UCS axes; (0,0) to (3,4) gives distance 5 and angle 53.13°.
        XY u1 = ucs.ToU(p1.X, p1.Y), u2 = ucs.ToU(p2.X, p2.Y);
        double dx = u2.X - u1.X, dy = u2.Y - u1.Y;
        c.Note("Khoảng cách = " + F(Math.Sqrt(dx * dx + dy * dy)) + ", góc trong mặt XY = " + F(Deg(Math.Atan2(dy, dx))) + "°, ΔX = " + F(dx) + ", ΔY = " + F(dy));
    }

    //  TOADO (ID): tọa độ theo UCS hiện hành, thêm WCS khi UCS không phải WCS.
    static IEnumerable<Ask> IdPoint(ScriptCtx c)
    {
        yield return c.Point("chỉ điểm", null, null, null);
        if (c.R.None) yield break;
        var ucs = c.C.Ucs;
        // c.R.X/Y are world coordinates; they are shown in UCS terms, and the raw world values are
        // appended only when the UCS is not the world system. Z is always reported as 0.
        XY p = ucs.ToU(c.R.X, c.R.Y);
        c.Note("X = " + F(p.X) + "   Y = " + F(p.Y) + "   Z = 0" + (ucs.IsWorld ? "" : "   (UCS; WCS: " + F(c.R.X) + ", " + F(c.R.Y) + ")"));
    }

    //  TTDT (AREA): diện tích theo chuỗi điểm, hoặc O = chọn một đối tượng kín.
    static IEnumerable<Ask> Area(ScriptCtx c)
    {
        // The reply is either a point, which starts a polygon, or the keyword O, which switches to
        // measuring one closed entity.
        yield return c.Point("góc thứ nhất hoặc [O = đối tượng]", null, "O", "O");
        if (c.R.None) yield break;
        if (c.R.Is("O"))
        {
            // The filter returns a message for entities whose AreaOf is NaN, which rejects them;
            // returning null accepts the entity.
            yield return c.Pick("chọn đối tượng kín (tròn, đa tuyến, elip, REGION, hatch)",
                e => double.IsNaN(AreaOf(e, out _, out _)) ? "Không đo được diện tích " + e.ObjectName : null, null, null);
            if (c.R.None || c.R.Ent == null) yield break;
            double per;
            string what;
            double ar = AreaOf(c.R.Ent, out per, out what);
            c.Note(what + ": diện tích = " + M2(ar) + ", chu vi = " + F(per));
            yield break;
        }
        // Point mode keeps asking for vertices until an empty reply; the first answer is already
        // the first vertex.
        var pts = new List<XY> { c.R.P };
        while (true)
        {
            var ask = c.Point("điểm tiếp theo (Enter = xong, " + pts.Count + " điểm)", pts[^1], null, null);
            // Both closures read the same list that pts refers to, so the preview and tip include
            // every point added in earlier rounds.
            var cur = pts;
            // The preview draws the polygon closed through the cursor: all vertices plus the
            // cursor, with the last edge wrapping back to the first vertex.
            ask.Rubber = (x, y) =>
            {
                var segs = new List<Seg>();
                var poly = new List<XY>(cur) { new XY(x, y) };
                for (int q = 0; q < poly.Count; q++)
                {
                    XY s0 = poly[q], s1 = poly[(q + 1) % poly.Count];
                    segs.Add(Seg.Line(s0.X, s0.Y, s1.X, s1.Y));
                }
                return segs;
            };
            // Live shoelace area of that same closed polygon; dividing by 2e6 halves the cross sum
            // and converts mm² to m². Points (0,0), (1000,0) and cursor (1000,1000) give t = 1e6,
            // shown as 0.5 m².
            ask.Tip = (x, y) =>
            {
                var poly = new List<XY>(cur) { new XY(x, y) };
                double t = 0;
                for (int q = 0; q < poly.Count; q++)
                {
                    XY s0 = poly[q], s1 = poly[(q + 1) % poly.Count];
                    t += s0.X * s1.Y - s1.X * s0.Y;
                }
                return "S = " + (Math.Abs(t) / 2e6).ToString("0.###", CultureInfo.InvariantCulture) + " m²";
            };
            yield return ask;
            // An empty reply ends entry without adding a point.
            if (c.R.None) break;
            pts.Add(c.R.P);
        }
        // Fewer than three points enclose no area, so nothing is measured.
        if (pts.Count < 3) { c.Note("Cần ít nhất 3 điểm"); yield break; }
        double sum = 0, len = 0;
        // Shoelace sum over the closed ring, with the perimeter including the closing edge; Abs
        // makes either winding positive. Square (0,0),(10,0),(10,10),(0,10): sum 200, area 100,
        // perimeter 40.
        for (int k = 0; k < pts.Count; k++)
        {
            XY a = pts[k], b = pts[(k + 1) % pts.Count];
            sum += a.X * b.Y - b.X * a.Y;
            len += D(a.X, a.Y, b.X, b.Y);
        }
        c.Note("Diện tích = " + M2(Math.Abs(sum) / 2) + ", chu vi = " + F(len) + " (" + pts.Count + " điểm)");
    }

    //  LIST: liệt kê tối đa 300 đối tượng vào một báo cáo.
    static IEnumerable<Ask> List(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng rồi Enter");
        // An empty selection ends the command without a report.
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        var sb = new System.Text.StringBuilder();
        int n = 0;
        foreach (Entity e in c.R.Sel)
        {
            // The counter increments before the test, so the 301st entity writes the trailer with
            // the remaining count (Count − 300) and stops.
            if (++n > 300)
            {
                sb.AppendLine("… còn " + (c.R.Sel.Count - 300) + " đối tượng");
                break;
            }
            Describe(e, sb);
            sb.AppendLine();
        }
        // The header and the note both use the full selection size, not the number actually
        // described.
        c.Report("LIST — " + c.R.Sel.Count + " đối tượng", sb.ToString());
        c.Note("Đã liệt kê " + c.R.Sel.Count + " đối tượng");
    }

    /// <summary>Diện tích hatch gộp vùng lồng nhau (lỗ tính trừ) theo độ sâu lồng của từng vòng.
    /// perim ra = chu vi MỌI VÒNG biên: diện tích tính theo độ lồng, chu vi cộng cả vòng trong.</summary>
    internal static double HatchArea(Hatch h, out double perim)
    {
        // Each loop's area is counted with the sign given by the parity of how many strictly
        // larger loops contain it. Outer 100, hole 20 inside it, island 5 inside the hole: 100 −
        // 20 + 5 = 85.
        var loops = HatchLoops(h);
        perim = 0;
        double area = 0;
        int m = loops.Count;
        var ar = new double[m];
        var bx0 = new double[m]; var by0 = new double[m]; var bx1 = new double[m]; var by1 = new double[m];
        for (int i = 0; i < m; i++)
        {
            // Abs discards winding, so holes are identified only by geometric nesting, not by loop
            // direction.
            ar[i] = Math.Abs(SignedArea(loops[i]));
            perim += Length(loops[i]);
            LoopBox(loops[i], out bx0[i], out by0[i], out bx1[i], out by1[i]);
        }
        // Lưới phụ khi có hơn 64 vòng: xếp mỗi vòng vào mọi ô lưới hộp bao của nó (vòng phủ hơn 64 ô vào danh
        // sách riêng), rồi khi dò chỉ thử những vòng có cùng ô với điểm đang xét. Thứ tự trong mỗi ô giữ đúng
        // thứ tự vòng.
        List<int>[] grid = null;
        var big = new List<int>();
        double ox = 0, oy = 0, cw = 1, ch = 1;
        int N = 0;
        // With 64 loops or fewer every pair is tested directly; the grid only pays off beyond
        // that.
        if (m > 64)
        {
            ox = bx0.Min(); oy = by0.Min();
            double maxx = bx1.Max(), maxy = by1.Max();
            // The grid is about √m cells on a side, capped at 256; 100 loops gives a 10×10 grid.
            N = Math.Min(256, (int)Math.Ceiling(Math.Sqrt(m)));
            // Cell size is floored at 1e-9 so a zero extent, when all boxes share one X or Y, does
            // not divide by zero.
            cw = Math.Max((maxx - ox) / N, 1e-9);
            ch = Math.Max((maxy - oy) / N, 1e-9);
            grid = new List<int>[N * N];
            for (int i = 0; i < m; i++)
            {
                // Indices are clamped into 0..N−1; the maximum edge maps to N and lands in the
                // last cell.
                int c0 = Math.Max(0, Math.Min(N - 1, (int)((bx0[i] - ox) / cw)));
                int c1 = Math.Max(0, Math.Min(N - 1, (int)((bx1[i] - ox) / cw)));
                int r0 = Math.Max(0, Math.Min(N - 1, (int)((by0[i] - oy) / ch)));
                int r1 = Math.Max(0, Math.Min(N - 1, (int)((by1[i] - oy) / ch)));
                long cells = (long)(c1 - c0 + 1) * (r1 - r0 + 1);
                // Loops spanning more than 64 cells go to big and are tested against every point,
                // which keeps the cell lists short.
                if (cells > 64) { big.Add(i); continue; }
                for (int rr = r0; rr <= r1; rr++)
                for (int cc = c0; cc <= c1; cc++)
                    (grid[rr * N + cc] ??= new()).Add(i);
            }
        }

        for (int i = 0; i < m; i++)
        {
            double ai = ar[i];
            XY s = loops[i][0].At(0.5);   // điểm trên biên vòng i
            int lvl = 0;
            // Only loops with strictly larger area can enclose loop i, so two equal loops never
            // count each other. The box test cheaply rejects a loop before InsideLoop runs.
            bool Encloses(int j)
                => j != i && ar[j] > ai
                && s.X >= bx0[j] && s.X <= bx1[j] && s.Y >= by0[j] && s.Y <= by1[j]
                && InsideLoop(loops[j], s.X, s.Y);
            if (grid == null)
            {
                for (int j = 0; j < m; j++) if (Encloses(j)) lvl++;
            }
            else
            {
                // Only the cell holding s is searched; any loop whose box contains s was
                // registered in that cell, because that cell lies within the loop's clamped cell
                // range.
                int cc = Math.Max(0, Math.Min(N - 1, (int)((s.X - ox) / cw)));
                int rr = Math.Max(0, Math.Min(N - 1, (int)((s.Y - oy) / ch)));
                var cand = grid[rr * N + cc];
                if (cand != null) foreach (int j in cand) if (Encloses(j)) lvl++;
                foreach (int j in big) if (Encloses(j)) lvl++;
            }
            area += lvl % 2 == 0 ? ai : -ai;   // lồng chẵn cộng, lồng lẻ (lỗ) trừ
        }
        // Abs keeps the result positive even if the nested subtractions outweigh the additions.
        return Math.Abs(area);
    }

    /// <summary>
    /// Returns NaN when the entity cannot be measured; the Area pick filter and Describe's REGION
    /// line test for that.
    /// </summary>
    internal static double AreaOf(Entity e, out double perim, out string what)
    {
        perim = 0;
        what = e.ObjectName;
        switch (e)
        {
            // Elip kín: chu vi theo công thức Ramanujan; cung elip thì không đo.
            case Ellipse el:
                // a is the length of the major-axis vector from the centre, i.e. the semi-major
                // axis, and b = a·ratio. For a circle a = b = 1, h = 0 and the perimeter is 2π.
                double a = Len(el.MajorAxisEndPoint), b = a * el.RadiusRatio;
                // A partial ellipse returns NaN with perim left at 0.
                if (!el.IsFullEllipse) return double.NaN;
                double h = (a - b) * (a - b) / ((a + b) * (a + b));
                perim = Math.PI * (a + b) * (1 + 3 * h / (10 + Math.Sqrt(4 - 3 * h)));
                return Math.PI * a * b;
            // REGION: diện tích và chu vi đọc từ đường bao dữ liệu ACIS.
            case Region r:
                // Missing ACIS data or an outline error yields NaN; the perimeter keeps whatever
                // was summed so far.
                if (r.AcisData == null) return double.NaN;
                var o = AcisOutline.From(r.AcisData, r.IsBinaryAcisData);
                if (o.Error != null) return double.NaN;
                foreach (var lp in o.Loops)
                {
                    // Each loop is a flat array x0,y0,x1,y1,…, so k is its point count, and j
                    // wraps to close the loop. [0,0,3,4] gives k = 2 and perimeter 5 + 5 = 10.
                    int k = lp.Length / 2;
                    for (int i = 0; i < k; i++)
                    {
                        int j = (i + 1) % k;
                        perim += D(lp[2 * i], lp[2 * i + 1], lp[2 * j], lp[2 * j + 1]);
                    }
                }
                return Math.Abs(o.Area);
            // Hatch: gộp vùng lồng nhau (lỗ tính trừ), chu vi cộng mọi vòng.
            case Hatch h2: return HatchArea(h2, out perim);
        }
        // Các đối tượng khác đo theo đường cong của Curves.Of; đường hở thì chu vi cộng thêm đoạn khép.
        bool closed;
        var segs = Curves.Of(e, out closed);
        // Types that Curves.Of cannot turn into segments give NaN.
        if (segs == null) return double.NaN;
        perim = Length(segs);
        // For an open curve, the perimeter adds the chord from the end of the last segment back to
        // the start of the first.
        if (!closed)
        {
            var p = segs[0];
            var q = segs[^1];
            perim += D(q.X1, q.Y1, p.X0, p.Y0);
        }
        return Math.Abs(SignedArea(segs));
    }

    /// <summary>
    /// Z is shown only when it differs from zero by more than 1e-9.
    /// </summary>
    static string P(XYZ p) => "X=" + F(p.X) + "  Y=" + F(p.Y) + (Math.Abs(p.Z) > 1e-9 ? "  Z=" + F(p.Z) : "");
    static string P(XY p) => "X=" + F(p.X) + "  Y=" + F(p.Y);

    /// <summary>Tên màu hiển thị: ByLayer, ByBlock, "RGB r,g,b" hoặc "ACI n".</summary>
    internal static string ColorName(Color col)
        => col.IsByLayer ? "ByLayer" : col.IsByBlock ? "ByBlock"
         : col.IsTrueColor ? "RGB " + col.R + "," + col.G + "," + col.B : "ACI " + col.Index;

    /// <summary>
    /// Writes one line of common properties, then lines specific to the entity type, then the names
    /// of any XDATA applications.
    /// </summary>
    static void Describe(Entity e, System.Text.StringBuilder sb)
    {
        // A null layer prints as "0", a null linetype as "ByLayer"; the linetype scale appears
        // only when it differs from 1, and the handle is shown in hex.
        sb.AppendLine(e.ObjectName + "   Lớp: " + (e.Layer != null ? e.Layer.Name : "0")
            + "   Màu: " + ColorName(e.Color)
            + "   Kiểu đường: " + (e.LineType != null ? e.LineType.Name : "ByLayer")
            + (Math.Abs(e.LineTypeScale - 1) > 1e-12 ? "   Tỉ lệ KĐ: " + F(e.LineTypeScale) : "")
            + "   Nét: " + e.LineWeight + "   Handle: " + e.Handle.ToString("X"));
        switch (e)
        {
            case Line l:
                double dx = l.EndPoint.X - l.StartPoint.X, dy = l.EndPoint.Y - l.StartPoint.Y;
                sb.AppendLine("   Từ " + P(l.StartPoint) + "   tới " + P(l.EndPoint));
                sb.AppendLine("   Dài = " + F(Math.Sqrt(dx * dx + dy * dy)) + ", góc = " + F(Deg(Math.Atan2(dy, dx))) + "°, ΔX = " + F(dx) + ", ΔY = " + F(dy));
                break;
            case Arc arc:
                // The sweep is normalised into (0, 2π]: start 350° and end 10° give −340°, which
                // becomes 20°. Equal start and end angles give a full 360°.
                double sweep = arc.EndAngle - arc.StartAngle;
                while (sweep <= 0) sweep += 2 * Math.PI;
                sb.AppendLine("   Tâm " + P(arc.Center) + "   R = " + F(arc.Radius) + "   góc đầu = " + F(Deg(arc.StartAngle)) + "°, góc cuối = " + F(Deg(arc.EndAngle)) + "°");
                sb.AppendLine("   Dài cung = " + F(arc.Radius * sweep) + ", góc ở tâm = " + F(sweep * 180 / Math.PI) + "°");
                break;
            case Circle c:
                sb.AppendLine("   Tâm " + P(c.Center) + "   R = " + F(c.Radius) + "   chu vi = " + F(2 * Math.PI * c.Radius) + "   diện tích = " + M2(Math.PI * c.Radius * c.Radius));
                break;
            case LwPolyline pl:
                // cl is the closed flag from Curves.Of; area is shown only when it is set, and the
                // vertex list is cut off at 60.
                var segs = Curves.Of(pl, out var cl);
                sb.AppendLine("   " + (pl.IsClosed ? "Kín" : "Hở") + ", " + pl.Vertices.Count + " đỉnh" + (pl.ConstantWidth > 0 ? ", bề rộng " + F(pl.ConstantWidth) : "") + (Math.Abs(pl.Elevation) > 1e-9 ? ", cao độ " + F(pl.Elevation) : ""));
                if (segs != null)
                    sb.AppendLine("   Dài = " + F(Length(segs)) + (cl ? ", diện tích = " + M2(Math.Abs(SignedArea(segs))) : ""));
                for (int i = 0; i < Math.Min(pl.Vertices.Count, 60); i++)
                {
                    var v = pl.Vertices[i];
                    sb.AppendLine("     đỉnh " + (i + 1) + ": " + P(v.Location) + (Math.Abs(v.Bulge) > 1e-12 ? "   độ phình " + F(v.Bulge) : ""));
                }
                if (pl.Vertices.Count > 60) sb.AppendLine("     … " + (pl.Vertices.Count - 60) + " đỉnh nữa");
                break;
            case Ellipse el:
                double aAxis = Len(el.MajorAxisEndPoint);
                sb.AppendLine("   Tâm " + P(el.Center) + "   bán trục lớn = " + F(aAxis) + ", bán trục nhỏ = " + F(aAxis * el.RadiusRatio) + ", góc trục = " + F(Deg(Math.Atan2(el.MajorAxisEndPoint.Y, el.MajorAxisEndPoint.X))) + "°");
                // Area and perimeter are shown only for a full ellipse, since AreaOf returns NaN
                // for a partial one.
                if (el.IsFullEllipse)
                {
                    double per;
                    string _;
                    double A = AreaOf(el, out per, out _);
                    sb.AppendLine("   Diện tích = " + M2(A) + ", chu vi ≈ " + F(per));
                }
                break;
            case TextEntity t:
                // Rotation is stored in radians and printed in degrees.
                sb.AppendLine("   Chữ: \"" + t.Value + "\"   kiểu " + (t.Style != null ? t.Style.Name : "?") + ", cao " + F(t.Height) + ", góc " + F(t.Rotation * 180 / Math.PI) + "°, hệ số rộng " + F(t.WidthFactor));
                sb.AppendLine("   Điểm chèn " + P(t.InsertPoint));
                break;
            case MText mt:
                sb.AppendLine("   Chữ nhiều dòng: \"" + mt.Value + "\"");
                sb.AppendLine("   Kiểu " + (mt.Style != null ? mt.Style.Name : "?") + ", cao " + F(mt.Height) + ", rộng khung " + F(mt.RectangleWidth) + ", điểm chèn " + P(mt.InsertPoint));
                break;
            case Insert ins:
                string blkName = ins.Block != null ? ins.Block.Name : "?";
                // Block động: bản chèn trỏ tới block ẩn danh; in tên định nghĩa gốc kèm tên hình.
                string origOf = null;
                // Any exception from DynBlock.Definition is swallowed and the inserted block's own
                // name is used. origOf is set only when the definition's name differs.
                try { var def = DynBlock.Definition(ins); if (def != null && def.Name != blkName) origOf = def.Name; } catch { }
                sb.AppendLine("   Block: " + (origOf ?? blkName) + (origOf != null ? " (block động, hình " + blkName + ")" : ""));
                sb.AppendLine("   Điểm chèn " + P(ins.InsertPoint) + "   tỉ lệ X=" + F(ins.XScale) + " Y=" + F(ins.YScale) + " Z=" + F(ins.ZScale) + "   góc " + F(ins.Rotation * 180 / Math.PI) + "°");
                foreach (var a in ins.Attributes)
                    sb.AppendLine("     thuộc tính " + a.Tag + " = \"" + a.Value + "\"");
                break;
            case Dimension d:
                double meas = double.NaN;
                // Reading Measurement may throw; the value then stays NaN and is printed as F
                // formats it.
                try { meas = d.Measurement; } catch { }
                // The subtype comes from the class name minus "Dimension"; a class named
                // DimensionAligned prints "Aligned".
                sb.AppendLine("   Kích thước " + d.GetType().Name.Replace("Dimension", "") + ": số đo = " + F(meas)
                    + (string.IsNullOrEmpty(d.Text) ? "" : ", chữ ghi đè \"" + d.Text + "\"")
                    + ", kiểu " + (d.Style != null ? d.Style.Name : "?"));
                break;
            case Hatch h:
                double perim, area = HatchArea(h, out perim);
                // Solid hatches omit pattern scale and angle.
                sb.AppendLine("   Mẫu " + (h.Pattern != null ? h.Pattern.Name : "?") + (h.IsSolid ? " (đặc)" : ", tỉ lệ " + F(h.PatternScale) + ", góc " + F(h.PatternAngle * 180 / Math.PI) + "°")
                    + ", " + h.Paths.Count + " vòng biên");
                sb.AppendLine("   Diện tích = " + M2(area) + ", chu vi = " + F(perim));
                break;
            case Region reg:
                double rp;
                string _2;
                double ra = AreaOf(reg, out rp, out _2);
                // A REGION that cannot be measured prints "?" for area, and its perimeter may be
                // 0.
                sb.AppendLine("   REGION: diện tích = " + (double.IsNaN(ra) ? "?" : M2(ra)) + ", chu vi = " + F(rp));
                break;
            case Point pt:
                sb.AppendLine("   Điểm " + P(pt.Location));
                break;
            case Spline sp:
                sb.AppendLine("   Bậc " + sp.Degree + ", " + sp.ControlPoints.Count + " điểm điều khiển, " + (sp.FitPoints != null ? sp.FitPoints.Count : 0) + " điểm nội suy" + (sp.IsClosed ? ", kín" : ""));
                break;
        }
        // Lists the application name of every XDATA entry on the entity.
        var apps = e.ExtendedData.Select(kv => kv.Key.Name).ToList();
        if (apps.Count > 0) sb.AppendLine("   XDATA: " + string.Join(", ", apps));
    }

    //  Vẽ đẳng cự (ISODRAFT / ISOPLANE): đổi chế độ bắt điểm đẳng cự và mặt đẳng cự của khung nhìn hiện hành.
    static void RegIso()
    {
        Reg("ISODRAFT", "VẼ ĐẲNG CỰ", "ISODRAFT DANGCU", IsoDraftCmd);
        Reg("ISOPLANE", "MẶT ĐẲNG CỰ", "ISOPLANE", IsoPlaneCmd);
    }

    /// <summary>Bật/tắt vẽ đẳng cự và đặt mặt đẳng cự (plane &lt; 0 = giữ nguyên) thành một bước có hoàn tác.</summary>
    internal static bool IsoSet(ScriptCtx c, bool on, int plane)
    {
        // Works on the active viewport; when there is none, it notes this and returns false so
        // callers skip their follow-up.
        var vp = UcsOps.Active(c.Doc);
        if (vp == null) { c.Note("Bản vẽ không có khung nhìn *Active"); return false; }
        bool o0 = vp.IsometricSnap;
        // A negative plane keeps the current iso pair.
        short p0 = vp.SnapIsoPair, p1 = plane < 0 ? p0 : (short)plane;
        // When nothing would change it returns true without recording an undo step.
        if (o0 == on && p0 == p1) return true;
        // The undo closure restores both captured values, o0 and p0, so snap mode and plane revert
        // together.
        c.Ed.RunFn(on ? "Vẽ đẳng cự" : "Tắt vẽ đẳng cự", () => { vp.IsometricSnap = on; vp.SnapIsoPair = p1; },
            () => { vp.IsometricSnap = o0; vp.SnapIsoPair = p0; }, new());
        c.C.RaiseAidsChanged();  // báo các trợ giúp vẽ làm mới ngay
        return true;
    }

    /// <summary>
    /// Clamps the index into 0..2, so any out-of-range plane shows the nearest end's name.
    /// </summary>
    static string IsoName(int p) => IsoNames[Math.Max(0, Math.Min(2, p))];

    static IEnumerable<Ask> IsoDraftCmd(ScriptCtx c)
    {
        bool on0 = c.C.IsoMode;
        // The default answer depends on the current state: O to turn it off when on, T to turn it
        // on when off.
        yield return c.Key("vẽ đẳng cự [O tắt (trực giao) / L mặt trái / T mặt trên / R mặt phải]"
            + " <" + (on0 ? "O" : "T") + ">", "O L T R", on0 ? "O" : "T");   // mặc định: đang bật thì O, đang tắt thì T
        if (c.R.None) yield break;
        if (c.R.Is("O"))
        {
            // IsoPolar and the note run only when the viewport change succeeded.
            if (IsoSet(c, false, -1)) { c.C.IsoPolar(false); c.Note("Tắt vẽ đẳng cự — lưới / vuông góc trực giao"); }
            yield break;
        }
        // L maps to 0, R to 2, and anything else to 1.
        int p = c.R.Is("L") ? 0 : (c.R.Is("R") ? 2 : 1);   // còn lại = mặt trên
        if (IsoSet(c, true, p))
        { c.C.IsoPolar(true); c.Note("Vẽ đẳng cự: mặt " + IsoName(p) + " (F5 / Ctrl+E đổi mặt; ELLIPSE I = vòng tròn đẳng cự; dò cực / dò theo 30°)"); }
    }

    static IEnumerable<Ask> IsoPlaneCmd(ScriptCtx c)
    {
        int p0 = c.C.IsoPlane;
        yield return c.Key("mặt đẳng cự [L trái / T trên / R phải] <kế tiếp>", "L T R");
        // An empty reply or an unmatched keyword cycles to the next plane; with p0 = 2 that is 0.
        int p = c.R.None ? (p0 + 1) % 3 : c.R.Is("L") ? 0 : c.R.Is("T") ? 1 : c.R.Is("R") ? 2 : (p0 + 1) % 3;
        // The iso mode is passed through unchanged, so only the plane moves; with the mode off,
        // the plane is still stored and the note points to ISODRAFT.
        if (IsoSet(c, c.C.IsoMode, p)) c.Note("Mặt đẳng cự hiện hành: " + IsoName(p) + (c.C.IsoMode ? "" : " (chưa bật vẽ đẳng cự — ISODRAFT)"));
    }

    /// <summary>Đường tròn đẳng cự bán kính r trên mặt plane: ELLIPSE trục lớn r·√1.5 theo hướng baseAng cộng góc
    /// của mặt, tỉ số trục 1/√3.</summary>
    internal static Ellipse IsoCircle(double cx, double cy, double r, int plane, double baseAng)
    {
        // Plane 2 adds 240°, plane 0 adds 300°, and any other value adds 180° to baseAng.
        double offsetAng = plane == 2 ? Math.PI * 4 / 3 : plane == 0 ? Math.PI * 5 / 3 : Math.PI;
        double baseAng2 = baseAng + offsetAng;
        // r = 10 gives a semi-major axis of 12.247 and, with ratio 1/√3, a semi-minor axis of
        // 7.071, i.e. r/√2.
        double amajor = r * Math.Sqrt(1.5);
        // Parameters 0..2π make it a full ellipse, so AreaOf can measure it.
        return new Ellipse
        {
            Center = new XYZ(cx, cy, 0), MajorAxisEndPoint = new XYZ(amajor * Math.Cos(baseAng2), amajor * Math.Sin(baseAng2), 0),
            RadiusRatio = 1 / Math.Sqrt(3), StartParameter = 0, EndParameter = 2 * Math.PI, Normal = XYZ.AxisZ
        };
    }

    static void RegInquiry()
    {
        // LIST is registered with null in the alias position, unlike the other three commands.
        Reg("DIST", "KHOẢNG CÁCH", "KCACH", Dist);
        Reg("ID", "TỌA ĐỘ ĐIỂM", "TOADO", IdPoint);
        Reg("AREA", "DIỆN TÍCH", "TTDT", Area);
        Reg("LIST", "LIỆT KÊ ĐỐI TƯỢNG", null, List);
    }
}
