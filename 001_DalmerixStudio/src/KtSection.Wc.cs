using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class KtSection
{
    /// <summary>Một mặt cắt WC: tên, điểm cắt và hướng nhìn (vx, vy), trục ngang r; khoảng lòng phòng [U0, U1] trên r, dày tường
    /// hai đầu; ô cửa trong tường hai đầu; thiết bị nhìn thấy (khoảng trên r).</summary>
    sealed class WcCutRes
    {
        public string Name;
        public double Ox, Oy, Vx, Vy, Rx, Ry, U0, U1, T0, T1;
        public List<(double U, double W, double Sill, double H, bool Win)> Ops = new();
        public List<(Insert E, double A, double B)> Seen = new();
    }

    /// <summary>Mặt cắt qua (cx, cy) nhìn theo (vx, vy): null và lời nhắn khi đường cắt không đi qua lòng phòng.</summary>
    static WcCutRes WcCut(string name, double cx, double cy, double vx, double vy, List<double[]> loops, List<double[]> wall,
        List<Op> ops, List<Tuple<Insert, double[]>> fixt, out string warn)
    {
        warn = null;
        double vl = Math.Sqrt(vx * vx + vy * vy);
        if (vl < 1e-9) { warn = name + ": hướng nhìn không hợp lệ"; return null; }
        vx /= vl; vy /= vl;
        var s = new WcCutRes { Name = name, Ox = cx, Oy = cy, Vx = vx, Vy = vy, Rx = vy, Ry = -vx };
        var ts = Cross(Segs(loops), cx, cy, s.Rx, s.Ry);
        double lo = ts.Where(t => t <= 0).DefaultIfEmpty(double.NaN).Max(), hi = ts.Where(t => t > 0).DefaultIfEmpty(double.NaN).Min();
        if (double.IsNaN(lo) || double.IsNaN(hi) || hi - lo < 100) { warn = name + ": đường cắt không đi qua lòng phòng"; return null; }
        s.U0 = lo; s.U1 = hi;
        var ws = Cross(wall, cx, cy, s.Rx, s.Ry);
        s.T0 = Math.Min(700, lo - ws.Where(t => t < lo - 1).DefaultIfEmpty(lo - 200).Max());
        s.T1 = Math.Min(700, ws.Where(t => t > hi + 1).DefaultIfEmpty(hi + 200).Min() - hi);
        foreach (var o in ops)
        {
            // An opening counts when its centre lies on the cut line within its own wall, at either end of the room.
            double u = Dot2(o.Cx - cx, o.Cy - cy, s.Rx, s.Ry), d = Dot2(o.Cx - cx, o.Cy - cy, vx, vy);
            if (Math.Abs(d) > o.W / 2 || !(u < lo + 1 && u > lo - s.T0 - 1 || u > hi - 1 && u < hi + s.T1 + 1)) continue;
            s.Ops.Add((u, o.W, o.Sill, o.H, o.Win));
        }
        foreach (var (e, at) in fixt)
        {
            if (Dot2(at[0] - cx, at[1] - cy, vx, vy) < -50) continue;
            var x = VisExtents(e.Block); if (x == null) continue;
            var us = new[] { InsPt(e, x[0], x[1]), InsPt(e, x[2], x[1]), InsPt(e, x[2], x[3]), InsPt(e, x[0], x[3]) }
                .Select(q => Dot2(q[0] - cx, q[1] - cy, s.Rx, s.Ry)).ToList();
            s.Seen.Add((e, Math.Max(lo, us.Min()), Math.Min(hi, us.Max())));
        }
        return s;
    }

    /// <summary>Vẽ mặt cắt phóng to k lần, góc dưới trái tại pt: sàn và sàn trên (cắt), tường hai đầu (cắt, ô cửa để trống), trần,
    /// mép ốp, thiết bị nhìn thấy (khối đơn giản hoá), cao độ và tên. Trả [x0, y0, x1, y1, số thiết bị].</summary>
    static double[] WcSection(Ctx c, WcCutRes s, WD w, double[] pt, double k)
    {
        double S = c.S, ua = s.U0 - s.T0, zb = w.L - w.T;
        double X(double u) => pt[0] + k * (u - ua);
        double Y(double z) => pt[1] + k * (z - zb);
        double top = w.H - w.T;
        CutBox(c, X(ua), Y(zb), X(s.U1 + s.T1), Y(w.L), 6);
        CutBox(c, X(ua), Y(top), X(s.U1 + s.T1), Y(w.H), 6);
        foreach (var (a, b) in new[] { (ua, s.U0), (s.U1, s.U1 + s.T1) })
        {
            double z = w.L;
            foreach (var o in s.Ops.Where(o => o.U > a - 1 && o.U < b + 1).OrderBy(o => o.Sill))
            {
                if (o.Sill > z) CutBox(c, X(a), Y(z), X(b), Y(w.L + o.Sill), 3);
                Rect(c, X(a), Y(w.L + o.Sill), X(b), Y(w.L + o.Sill + o.H), "KT-CHITIET");
                z = Math.Max(z, w.L + o.Sill + o.H);
            }
            if (top > z) CutBox(c, X(a), Y(z), X(b), Y(top), 3);
        }
        AddL(c, X(s.U0), Y(w.Zc), X(s.U1), Y(w.Zc), "KT-CHITIET");
        foreach (var u in new[] { s.U0, s.U1 })
            AddL(c, X(u), Y(w.L), X(u), Y(w.Zt), "KT-CHITIET");
        AddL(c, X(s.U0), Y(w.Zt), X(s.U0) + 2 * S, Y(w.Zt), "KT-CHITIET");
        AddL(c, X(s.U1) - 2 * S, Y(w.Zt), X(s.U1), Y(w.Zt), "KT-CHITIET");
        int n = 0;
        foreach (var (e, a, b) in s.Seen)
        {
            if (b - a < 1) continue;
            var box = KtDoors.InsBox(e);
            string kind = KindOf(e.Block.Name, e.Layer?.Name ?? "", box != null ? Math.Max(box[2] - box[0], box[3] - box[1]) : 0);
            if (kind == "-") continue;
            DrawGeneric(c, kind == "" ? "?" : kind, e.Block.Name, true, a, b, false, pt[0] - k * ua, Y(w.L), k);
            n++;
        }
        Text(c, X(s.U1 + s.T1) + 2 * S, Y(w.L), "CĐ " + Lv(w.L), 2.5 * S, "KT-CHITIET");
        Text(c, X(s.U1 + s.T1) + 2 * S, Y(w.Zc), "TRẦN " + Lv(w.Zc), 2.5 * S, "KT-CHITIET");
        Text(c, (X(ua) + X(s.U1 + s.T1)) / 2, Y(zb) - 5 * S, "%%uMẶT CẮT " + s.Name, 3.5 * S, "KT-CHITIET", true);
        return new[] { X(ua), Y(zb), X(s.U1 + s.T1), Y(w.H), n };
    }

    /// <summary>Ký hiệu đường cắt trên chi tiết: hai nét đậm ngoài chuỗi kích thước ở hai đầu, mũi tên theo hướng nhìn và số hiệu.</summary>
    static void WcMark(Ctx c, WcCutRes s, Func<double[], double[]> local, string label, Dictionary<int, double> dimCnt)
    {
        double S = c.S, ext = dimCnt.Count > 0 ? dimCnt.Values.Max() : 600;
        foreach (var u in new[] { s.U0 - s.T0 - ext, s.U1 + s.T1 + ext })
        {
            var a = local(new[] { s.Ox + s.Rx * u, s.Oy + s.Ry * u });
            double sgn = u < s.U0 ? -1 : 1;
            var b = local(new[] { s.Ox + s.Rx * (u + sgn * 300), s.Oy + s.Ry * (u + sgn * 300) });
            AddL(c, a[0], a[1], b[0], b[1], "KT-CHITIET");
            Arrow(c, b[0], b[1], b[0] + s.Vx * 6 * S, b[1] + s.Vy * 6 * S, 2 * S, "KT-CHITIET");
            Text(c, b[0] + s.Vx * 9 * S, b[1] + s.Vy * 9 * S, label, 3.5 * S, "KT-CHITIET", true);
        }
    }

    /// <summary>Ghi chú hoàn thiện dưới khung chi tiết: ốp, trần, sàn (cao độ, độ dốc về phễu), số thiết bị theo bảng.</summary>
    static void WcNotes(Ctx c, WcIn inp, WD w, double level, int count, bool slope, Entity countTable, double tx, double ty, double dw, double dh)
    {
        double S = c.S, h = 2.5 * S;
        var lines = new List<string> { "GHI CHÚ:", "- ỐP TƯỜNG " + w.Tile + " CAO TỚI " + Lv(w.Zt),
            "- TRẦN " + (w.Ceil != "" ? w.Ceil + " " : "") + "CAO " + Lv(w.Zc),
            "- SÀN " + (w.Floor != "" ? w.Floor + ", " : "") + "CAO ĐỘ " + Lv(level) + (slope ? ", DỐC " + (inp.S("slope") ?? "i=2%") + " VỀ PHỄU THU" : "") };
        if (count > 0) lines.Add("- " + count + " THIẾT BỊ" + (countTable != null ? " (XEM BẢNG)" : ""));
        // The notes stand right of the frame, their last line on the frame's bottom edge.
        for (int i = 0; i < lines.Count; i++) Text(c, tx + dw + 10 * S, ty + (lines.Count - 1 - i) * 1.8 * h, lines[i], h, "KT-CHITIET");
    }
}
