namespace Dalmerix.Studio;

/// <summary>Kéo dài tường: kéo một ĐẦU tường ra tới tường đích (giao tường đích với phương của tường
/// này), hoặc cắt đầu tường đang kéo vào tường gần hơn.</summary>
public static class KtWallExtend
{
    /// <param name="wall">tường được kéo</param>
    /// <param name="px">toạ độ điểm bắt trên tường được kéo (chọn đoạn và đầu gần nhất), WCS</param>
    public static string Extend(CadEditor ed, ACadSharp.Entities.Entity wall,
        double px, double py, ACadSharp.Entities.Entity target, out string note)
    {
        note = null;
        var doc = ed.Doc;
        var src = KtDoors.SourceOf(doc, wall);
        var hostSrc = KtDoors.SourceOf(doc, target);
        // Compares source entities when they exist, so two pieces of the same source wall count as
        // one wall.
        if ((src ?? wall) == (hostSrc ?? target))
            return "Tường đích phải là tường khác.";
        var mdl = KtModel.Build(doc);
        var comps = KtWallTypes.CompsOf(doc, mdl, wall, out _);
        if (comps.Count == 0)
            return "Tường chưa có trục (không phải chữ nhật, vẽ bằng bản cũ): vẽ lại bằng TU hoặc dùng KEOTUONG.";
        var comp = KtWallTypes.CompAt(comps, px, py);
        int ci = comps.IndexOf(comp);
        if (comp == null || comp.Closed)
            return "Đoạn tường khép kín không có đầu để kéo.";
        // đầu gần điểm bắt (đường thẳng vô hạn qua hai điểm đầu)
        int n = comp.Pts.Count;
        // The end nearer to the picked point is the one that moves; a tie chooses the last point.
        bool atStart = Dist(comp.Pts[0], px, py) < Dist(comp.Pts[n - 1], px, py);
        var end = atStart ? comp.Pts[0] : comp.Pts[n - 1];
        var near = atStart ? comp.Pts[1] : comp.Pts[n - 2];
        double dirX = 0, dirY = 0, L = Dist(near, end.X, end.Y);
        if (L < 1e-6) return "Đoạn tường dài 0.";
        dirX = (end.X - near.X) / L; dirY = (end.Y - near.Y) / L;
        double perpX = -dirY, perpY = dirX;
        // trục = mép ngoài + lệch tâm + nửa dày của lớp ngoài cùng tại đầu đó
        var o0 = KtWallTypes.Off(comp);
        double lo = o0.Lo, hi = o0.Hi;
        // At the start end the direction is reversed, so the side offsets swap and flip sign to
        // stay on the same physical faces.
        if (atStart) (lo, hi) = (-hi, -lo);
        var loops = KtEdit.Loops(hostSrc ?? target);
        if (loops.Count == 0)
            return "Tường đích không có đường bao.";
        // chọn lần vào đường bao tường đích gần đầu tường hiện có nhất trên phương kéo — giếng thang
        // có thêm một mặt ở đầu xa trên cùng một phương, đoạn tường phải dừng ở mặt gần.
        double? t = EnterNear(loops, near.X, near.Y, dirX, dirY, L, null);
        if (t == null)
            return "Tường đích không nằm trên phương kéo dài của đầu tường này.";
        double len = t.Value;
        // mọi vai ở mặt ngoài cũng phải tới được (vách dày hơn tường)
        foreach (double e in new[] { lo, hi })
        {
            // Each face is measured near the axis hit t, so every face ends at the same surface of
            // the target; the longest wins so no face stops short.
            double? te = EnterNear(loops, near.X + perpX * e, near.Y + perpY * e, dirX, dirY, L, t);
            if (te.HasValue) len = Math.Max(len, te.Value);
        }
        if (len < 1.0)   // vừa 1 mm = đụng đầu kia: bỏ đoạn tường thay vì để dải dày ĐỘ DÀI 0
            return "Tường đích quá sát đầu kia — đoạn tường sẽ mất.";
        // Within 0.01 the wall already meets the target, so nothing is regenerated.
        if (Math.Abs(len - L) < 0.01)
        {
            note = "Đầu tường đã chạm mặt tường đích.";
            return null;
        }
        var newEnd = new CSMath.XY(near.X + dirX * len, near.Y + dirY * len);
        int k = 0;
        // The counter matches only the component at index ci, which is the picked one, as the
        // components are visited in order.
        string err = KtWallTypes.Regen(ed, wall, c => k++ == ci, c =>
        {
            c.Pts[atStart ? 0 : c.Pts.Count - 1] = newEnd;
            return c;
        }, (len > L ? "Kéo dài tường " : "Cắt ngắn tường ") + KtWallTypes.Fm(Math.Abs(len - L)));
        if (err != null) return err;
        note = (len > L ? "Kéo dài " : "Cắt ngắn ") + KtWallTypes.Fm(Math.Abs(len - L)) + " mm";
        // Tự nối lại tường sau khi kéo/cắt. Tường gốc có thể đã được thay mới — tìm phiên bản còn
        // sống theo liên kết KT_HOSTW.
        if (KtWallTypes.AutoJoinOn)
        {
            var host = KtWallTypes.LastWall;
            if (src is not null)
                host = KtModel.Build(doc).RefsTo(src, "KT_HOSTW").FirstOrDefault(x => x.Document is not null) ?? host;
            // Joins only a wall that still belongs to this document.
            if (host is not null && ReferenceEquals(host.Document, doc))
            {
                ed.Begin("Tự nối tường");
                try
                {
                    var joined = KtWallTypes.AutoJoin(ed, host);
                    if (joined is not null)
                        note = note + ", " + joined;
                }
                finally { ed.End(); }
            }
        }
        return null;
    }

    /// <summary>Giao điểm đi VÀO đường bao (đi ra thì bỏ) gần vị trí near nhất; near=null lấy giao
    /// gần L nhất.</summary>
    private static double? EnterNear(System.Collections.Generic.List<double[]> loops,
        double ox, double oy, double dx, double dy, double L, double? near)
    {
        var hits = new System.Collections.Generic.List<double>();
        foreach (var pts in loops)
        {
            int n = pts.Length / 2;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double ax = pts[2 * i], ay = pts[2 * i + 1];
                double ex = pts[2 * j] - ax, ey = pts[2 * j + 1] - ay;
                double den = dx * ey - dy * ex;
                // Edges parallel to the pull direction give no single crossing.
                if (Math.Abs(den) < 1e-12) continue;
                double wx = ax - ox, wy = ay - oy;
                // t is the distance along the unit direction, and s is the position on the edge
                // from 0 to 1, with a small tolerance so hits at vertices count.
                double t = (wx * ey - wy * ex) / den;
                double s = (wx * dy - wy * dx) / den;
                if (s >= -1e-9 && s <= 1 + 1e-9) hits.Add(t);
            }
        }
        double? best = null;
        double anchor = near ?? L, bestD = double.MaxValue;
        foreach (double tt in hits.Distinct())
        {
            // Hits less than 0.5 from the origin are ignored.
            if (tt < 0.5) continue;   // không cho tường kéo ngược vào bên trong nó
            // Entry test: 0.05 before the hit is outside and 0.05 after is inside, so exits and
            // grazing touches drop out.
            bool enterIn = !Inside(loops, ox + dx * (tt - 0.05), oy + dy * (tt - 0.05))
                         && Inside(loops, ox + dx * (tt + 0.05), oy + dy * (tt + 0.05));
            if (!enterIn) continue;   // giao đi RA khỏi tường hiện có thì bỏ
            double d = Math.Abs(tt - anchor);
            if (d < bestD) { bestD = d; best = tt; }
        }
        return best;
    }

    private static bool Inside(System.Collections.Generic.List<double[]> loops, double x, double y)
    {
        bool inside = false;
        foreach (var pts in loops)
        {
            int n = pts.Length / 2;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double yi = pts[2 * i + 1], yj = pts[2 * j + 1];
                // Even-odd crossing over all loops together, so a hole inside an outer loop counts
                // as outside.
                if ((yi > y) != (yj > y) && x < (pts[2 * j] - pts[2 * i]) * (y - yi) / (yj - yi) + pts[2 * i])
                    inside = !inside;
            }
        }
        return inside;
    }

    private static double Dist(CSMath.XY a, double x, double y) => Math.Sqrt((a.X - x) * (a.X - x) + (a.Y - y) * (a.Y - y));
}
