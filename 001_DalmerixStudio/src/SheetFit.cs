namespace Dalmerix.Studio;

/// <summary>Vừa bản vẽ vào khổ giấy: chọn khổ (riêng/mặc định, ngang, đứng) và hệ số phóng theo bậc
/// tỉ lệ chuẩn sao cho bản vẽ chiếm nhiều vùng vẽ nhất, rồi căn giữa vào vùng vẽ.</summary>
public static class SheetFit
{
    // các tỉ lệ chuẩn "1:N"
    static readonly double[] Std = { 10, 20, 25, 30, 40, 50, 75, 100, 125, 150, 200, 250, 300, 400, 500, 1000 };
    /// <summary>
    /// The match is relative (1e-6·s), so values that come from division, like 100/2 = 50.0000001,
    /// still count as standard.
    /// </summary>
    static bool IsStd(double v) => System.Linq.Enumerable.Any(Std, s => Math.Abs(s - v) < 1e-6 * s);
    static double? LabelOf(TorvoLia.SheetBox b)      // số N của nhãn tỉ lệ "1:N"
    {
        // Labels not in "1:N" form, or with N ≤ 0, give null and so never limit the enlargement.
        if (b.ScaleLabel == null || !b.ScaleLabel.StartsWith("1:")) return null;
        return double.TryParse(b.ScaleLabel.Substring(2), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;
    }

    public static int Fit(List<TorvoLia.Sheet> sheets, TorvoLia.Paper land, TorvoLia.Paper port, TorvoLia.Paper def)   // trả số bản vẽ đã phóng
    {
        int chinh = 0;
        // hệ số phóng khả dĩ của một bản vẽ: 1, cùng mỗi hệ số trong (1, 2] đưa tỉ lệ ô đầu về một tỉ lệ chuẩn
        // mà mọi ô vẫn giữ tỉ lệ chuẩn
        Func<TorvoLia.Sheet, List<double>> factors = (sh) =>
        {
            var r = new List<double> { 1 };
            // ô có Whole/Flow/Head/Parts: không phóng
            if (System.Linq.Enumerable.Any(sh.Boxes, b => b.Whole != null || b.Flow != null || b.Heads != null || b.Parts != null)) return r;
            var f0 = sh.Boxes[0];
            foreach (var s in Std)
            {
                // t is the factor that takes the first box's scale onto s. With 1:100 and s = 50,
                // t = 2, which is allowed. With s = 40, t = 2.5, which is rejected.
                var t = f0.Scale / s;
                if (t > 1 + 1e-9 && t <= 2 + 1e-9 && System.Linq.Enumerable.All(sh.Boxes, b =>
                {
                    var tt = b.Scale / t;
                    // mặt bằng không phóng quá tỉ lệ 1:50
                    if (!IsStd(tt) || (b.Plan && tt < 49.999999)) return false;
                    var l = LabelOf(b);
                    return l == null || IsStd(l.Value / t);   // nhãn nguyên phải tiếp tục chuẩn
                })) r.Add(t);
            }
            return r;
        };
        // khổ được phép cho một bản vẽ: khổ riêng (hoặc mặc định), khổ ngang, khổ đứng
        Func<TorvoLia.Sheet, IEnumerable<TorvoLia.Paper>> papers = (sh) =>
            new[] { sh.Paper ?? def, land, port }.Where(p => p != null).Distinct();
        Func<TorvoLia.Sheet, double, bool> fits = (sh, f) =>
        {
            // This is the combined bounding box of all boxes times f, checked against the usable
            // area with a 0.01 tolerance.
            double W = (sh.Boxes.Max(b => b.PX + b.PW) - sh.Boxes.Min(b => b.PX)) * f, H = (sh.Boxes.Max(b => b.PY + b.PH) - sh.Boxes.Min(b => b.PY)) * f;
            return papers(sh).Any(p => W <= p.AX1 - p.AX0 + 0.01 && H <= p.AY1 - p.AY0 + 0.01);
        };
        // Các bản vẽ có mặt bằng cùng tỉ lệ dùng chung một hệ số: hệ số lớn nhất mà mọi bản vẽ trong nhóm đều vừa khổ.
        var bigOf = new Dictionary<TorvoLia.Sheet, double>();
        // Grouping uses the scale of the first plan box, so sheets at one plan scale end up with
        // the same enlargement.
        foreach (var g in sheets.Where(s => s != null && s.Boxes.Any(b => b.Plan)).GroupBy(s => s.Boxes.First(b => b.Plan).Scale))
        {
            // giao các hệ số vừa khổ của cả nhóm — không lấy max từng bản vẽ
            var same = g.Select(s => factors(s).Where(f => fits(s, f)).ToList()).Aggregate((a, b) => a.Intersect(b).ToList()).ToList();
            // If the group shares no fitting factor, each member gets 1, which means no
            // enlargement.
            double big = same.Count > 0 ? same.Max() : 1;
            foreach (var s in g) bigOf[s] = big;
        }
        foreach (var sh in sheets)
        {
            if (sh == null || sh.Boxes.Count == 0) continue;
            double minX = sh.Boxes.Min(b => b.PX), minY = sh.Boxes.Min(b => b.PY), maxX = sh.Boxes.Max(b => b.PX + b.PW), maxY = sh.Boxes.Max(b => b.PY + b.PH);
            double bw = maxX - minX, bh = maxY - minY;
            // Degenerate sheets are left where they are.
            if (bw <= 0 || bh <= 0) continue;
            // Grouped sheets are held to the group factor. Others choose from their own
            // candidates.
            var facs = bigOf.ContainsKey(sh) ? new List<double> { bigOf[sh] } : factors(sh);
            TorvoLia.Paper bp = null; double bf = 1, best = -1;
            foreach (var p in papers(sh))
            {
                double vw = p.AX1 - p.AX0, vh = p.AY1 - p.AY0;
                foreach (var f in facs)
                {
                    if (bw * f > vw + 0.01 || bh * f > vh + 0.01) continue;
                    // The fill ratio decides; on a tie the earlier paper (own/default, then
                    // landscape) is kept.
                    double sc = bw * f * bh * f / (vw * vh);
                    if (sc > best + 1e-6) { best = sc; bp = p; bf = f; }
                }
            }
            // If nothing fits, even at factor 1, the sheet is left unchanged.
            if (bp == null) continue;
            // căn giữa vào vùng vẽ của khổ đã chọn
            double cx = bp.AX0 + (bp.AX1 - bp.AX0 - bw * bf) / 2, cy = bp.AY0 + (bp.AY1 - bp.AY0 - bh * bf) / 2;
            // khi phóng: tỉ lệ chia cho hệ số; nhãn "1:N" cũng chia theo; nhãn gốc ban đầu được giữ lại
            foreach (var b in sh.Boxes)
            {
                double nx = cx + (b.PX - minX) * bf, ny = cy + (b.PY - minY) * bf;
                if (bf > 1 + 1e-9)
                {
                    var l0 = LabelOf(b);
                    string raw = "1:" + (b.Scale).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                    // The label from before the first enlargement is kept, so a second run does
                    // not overwrite it.
                    if (b.ScaleLabel0 == null) b.ScaleLabel0 = b.ScaleLabel ?? raw;
                    b.Scale /= bf;
                    if (l0 != null) b.ScaleLabel = "1:" + (l0.Value / bf).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                    else if (b.ScaleLabel == null) b.ScaleLabel = "1:" + b.Scale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                }
                b.PX = nx; b.PY = ny;
            }
            if (bf > 1 + 1e-9) chinh++;
            // The paper stays null only if it was null and the default was chosen, so the sheet
            // keeps following the default.
            sh.Paper = ReferenceEquals(bp, def) && ReferenceEquals(sh.Paper, null) ? null : bp;   // null = khổ mặc định
        }
        return chinh;
    }
}
