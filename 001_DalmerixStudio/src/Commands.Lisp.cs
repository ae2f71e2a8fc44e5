/*
 * Interactive rebar-drawing commands, each written as an iterator that yields an Ask prompt and
 * then reads the answer from c.R. A command stops with yield break when an answer is None or out
 * of range. Accepted answers are stored with SetMem so the next run offers them as defaults.
 * Lengths the user types are in mm and are multiplied by Mm(c.Doc) to get drawing units; drawing
 * lengths are divided by it to report mm. Each bar entity gets its Bar record through SetBar. All
 * new entities are added between c.Ed.Begin and c.Ed.End, with End in a finally block so the edit
 * group is closed even when adding throws.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Lệnh vẽ thép theo phong cách lisp: mỗi nét đều mang dữ liệu thanh thép
/// (xem Bar/BarOf) để tổng kê khối lượng.</summary>
public static partial class ScriptCmds
{
	/// <summary>
	/// Draws one slab panel with six bars: two bottom bars (one along X, one along Y) and four top
	/// caps, one at each edge. Marks run from m0 to m0+3, and each pair of opposite caps shares one
	/// mark.
	/// </summary>
	static IEnumerable<Ask> BarSlabCmd(ScriptCtx c)
    {
        yield return c.Point("góc thứ nhất ô sàn (mép dầm / tường)");
        if (c.R.None) yield break;
        XY o = c.R.P;
        yield return c.Point("góc đối diện ô sàn", o);
        if (c.R.None) yield break;
        XY b = c.R.P;
        // Normalising the corners lets the user pick them in any order.
        double x0 = Math.Min(o.X, b.X), x1 = Math.Max(o.X, b.X), y0 = Math.Min(o.Y, b.Y), y1 = Math.Max(o.Y, b.Y);
        double Lx = x1 - x0, Ly = y1 - y0;
        // A panel with zero width or height ends the command without drawing anything.
        if (Lx < 1e-9 || Ly < 1e-9) yield break;
        yield return c.Number("thép dưới: đường kính (mm)", c.Mem("d", 8));
        if (c.R.None || c.R.Num <= 0) yield break;
        double d = c.R.Num;
        c.SetMem("d", d);
        yield return c.Number("thép dưới: khoảng cách a (mm)", c.Mem("a", 200));
        if (c.R.None || c.R.Num <= 0) yield break;
        double a = c.R.Num;
        c.SetMem("a", a);
        yield return c.Number("thép mũ: đường kính (mm)", c.Mem("dm", 8));
        if (c.R.None || c.R.Num <= 0) yield break;
        double dm = c.R.Num;
        c.SetMem("dm", dm);
        yield return c.Number("thép mũ: khoảng cách a (mm)", c.Mem("am", 200));
        if (c.R.None || c.R.Num <= 0) yield break;
        double am = c.R.Num;
        c.SetMem("am", am);
        yield return c.Number("thép mũ vươn vào ô sàn = nhịp ×", c.Mem("k", .25));
        // k must lie strictly between 0 and 0.5, so the two caps reaching in from opposite edges,
        // each k×L long, cannot meet or overlap.
        if (c.R.None || c.R.Num <= 0 || c.R.Num >= .5) yield break;
        double k = c.R.Num;
        c.SetMem("k", k);
        yield return c.Number("chiều dài một chân mũ (mm)", c.Mem("leg", 100));
        if (c.R.None || c.R.Num < 0) yield break;
        double leg = c.R.Num;
        c.SetMem("leg", leg);

        // The next free mark must parse as an integer because the four marks are consecutive
        // numbers counted from it.
        int m0 = int.Parse(NextMark(c.Doc), TIC);
        double mm = Mm(c.Doc);
        // Bar count over a drawing width w at spacing s in mm is floor(w/mm/s)+1. For a 3000 mm
        // width at a = 200 this gives 15+1 = 16. The epsilon keeps an exact multiple from losing a
        // bar to rounding.
        Func<double, double, double> cnt = (w, s) => Math.Floor(w / mm / s + 1e-9) + 1;
        // Each tuple holds start, end, the label side direction, the bar data and the kind
        // character 'S' (bottom) or 'M' (cap).
        var bars = new List<Tuple<XY, XY, XY, Bar, char>>();
        // thép dưới (+): chạy theo Lx và theo Ly
        double yH = y0 + .45 * Ly, xV = x0 + .35 * Lx;
        // The bottom bar along X is drawn at 45% of the height. Its count is spread across Ly.
        bars.Add(Tuple.Create(new XY(x0, yH), new XY(x1, yH), new XY(0, 1), new Bar
        {
            Mark = m0.ToString(TIC), Kind = "S", Dia = d, A = a, Count = cnt(Ly, a), Len = SlabBarLen(c.Doc, Lx, 'S', d, 0),
            Shape = SlabShape(c.Doc, Lx, 'S', 0)
        }, 'S'));
        // The bottom bar along Y is drawn at 35% of the width, away from the X bar. Its count is
        // spread across Lx.
        bars.Add(Tuple.Create(new XY(xV, y0), new XY(xV, y1), new XY(1, 0), new Bar
        {
            Mark = (m0 + 1).ToString(TIC), Kind = "S", Dia = d, A = a, Count = cnt(Lx, a), Len = SlabBarLen(c.Doc, Ly, 'S', d, 0),
            Shape = SlabShape(c.Doc, Ly, 'S', 0)
        }, 'S'));
        // thép mũ (−): bốn phía, chân leg uốn vào trong ô sàn
        string Mk1 = (m0 + 2).ToString(TIC);
        string Mk2 = (m0 + 3).ToString(TIC);
        // Caps are drawn at 70% of Ly and 65% of Lx, so they clear the bottom bars drawn above.
        double yT = y0 + .7 * Ly, xR = x0 + .65 * Lx;
        // The left cap runs from the edge k·Lx into the panel. Its length comes from SlabBarLen
        // with the leg added.
        bars.Add(Tuple.Create(new XY(x0, yT), new XY(x0 + k * Lx, yT), new XY(0, -1), new Bar { Mark = Mk1, Kind = "M", Dia = dm, A = am, Count = cnt(Ly, am), Len = SlabBarLen(c.Doc, k * Lx, 'M', dm, leg), Shape = SlabShape(c.Doc, k * Lx, 'M', leg) }, 'M'));
        // The right cap mirrors the left one and is identical, so it reuses mark Mk1.
        bars.Add(Tuple.Create(new XY(x1 - k * Lx, yT), new XY(x1, yT), new XY(0, -1), new Bar { Mark = Mk1, Kind = "M", Dia = dm, A = am, Count = cnt(Ly, am), Len = SlabBarLen(c.Doc, k * Lx, 'M', dm, leg), Shape = SlabShape(c.Doc, k * Lx, 'M', leg) }, 'M'));
        // The bottom and top caps along Y share mark Mk2 in the same way.
        bars.Add(Tuple.Create(new XY(xR, y0), new XY(xR, y0 + k * Ly), new XY(1, 0), new Bar { Mark = Mk2, Kind = "M", Dia = dm, A = am, Count = cnt(Lx, am), Len = SlabBarLen(c.Doc, k * Ly, 'M', dm, leg), Shape = SlabShape(c.Doc, k * Ly, 'M', leg) }, 'M'));
        bars.Add(Tuple.Create(new XY(xR, y1 - k * Ly), new XY(xR, y1), new XY(1, 0), new Bar { Mark = Mk2, Kind = "M", Dia = dm, A = am, Count = cnt(Lx, am), Len = SlabBarLen(c.Doc, k * Ly, 'M', dm, leg), Shape = SlabShape(c.Doc, k * Ly, 'M', leg) }, 'M'));

        c.Ed.Begin("Thép ô sàn");
        try
        {
            var layer = ThepLayer(c);
            var ents = new List<Entity>();
            foreach (var bt in bars)
            {
                // SlabBarShape is passed the kind character so it can draw caps differently from
                // bottom bars.
                var pl = SlabBarShape(c, bt.Item1, bt.Item2, bt.Item3, bt.Item5);
                pl.Layer = layer;
                SetBar(pl, bt.Item4);
                ents.Add(pl);
                // Cap labels go on the side opposite the given direction and pass 0.5 instead of
                // 0.7 to BarLabel.
                bool neg = bt.Item5 == 'M';
                ents.AddRange(BarLabel(c, bt.Item1, bt.Item2, neg ? new XY(-bt.Item3.X, -bt.Item3.Y) : bt.Item3, bt.Item4, neg ? .5 : .7));
            }
            c.Ed.AddEntities(ents, "Thép ô sàn");
        }
        finally { c.Ed.End(); }
        // Panel sizes are converted back from drawing units to mm for the message.
        c.Note("Đã vẽ thép ô sàn " + F(Lx / mm) + " × " + F(Ly / mm) + " mm: số hiệu " + m0 + "–" + (m0 + 3)
            + " (dưới Ø" + F(d) + "a" + F(a) + ", mũ Ø" + F(dm) + "a" + F(am) + ")");
    }

    /// <summary>Theo lisp <c>PLBOI</c> (Uốn thép): chọn một đầu thanh thép, vẽ móc.
    /// Móc vuông: đoạn thẳng dài 2,5 đơn vị tỷ lệ vuông góc thanh tại đầu chọn, hướng về phía điểm pick.
    /// Móc tròn (180°): nửa vòng đường kính 2r + đoạn đuôi song song thanh, cách trục 2r.
    /// Móc được nối liền vào thanh thép (một polyline), mang theo dữ liệu thanh để bóc “Uốn móc thép”.</summary>
    static IEnumerable<Ask> BarHookCmd(ScriptCtx c)
    {
        // Hook sizes are multiples of the scale unit S.
        double S = Sc(c);
        // The filter returns null to accept an entity and a message to reject it. Only lines and
        // open polylines with at least two vertices qualify.
        yield return c.Pick("chọn thanh thép gần đầu cần bẻ móc", e =>
            e is Line || (e is LwPolyline lp && lp.IsClosed == false && lp.Vertices.Count >= 2) ? null : "Chọn LINE hoặc PLINE hở");
        if (c.R.None || c.R.Ent == null) yield break;
        Entity ent = c.R.Ent;
        XY pk = c.R.P;
        yield return c.Key("kiểu móc [M móc tròn 180° / V vuông 90°]", "M V", c.Mem("k", 0) == 1 ? "V" : "M");
        if (c.R.None) yield break;
        bool sq = c.R.Is("V");
        c.SetMem("k", sq ? 1 : 0);
        // Tách đỉnh thanh thép: đầu chọn (gần điểm pick) trước.
        List<XY> pts;
        List<double> bul;
        // A Line is turned into two points with zero bulges, so both entity types continue as
        // matching vertex and bulge lists.
        if (ent is Line ln) { pts = [new XY(ln.StartPoint.X, ln.StartPoint.Y), new XY(ln.EndPoint.X, ln.EndPoint.Y)]; bul = [0, 0]; }
        else
        {
            var pl = (LwPolyline)ent;
            pts = pl.Vertices.Select(x => x.Location).ToList();
            bul = pl.Vertices.Select(x => x.Bulge).ToList();
        }
        int n = pts.Count;
        Func<XY, XY, double> d2 = (p, q) => (p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y);
        // The hook goes on the end nearer the pick point. A tie goes to the start.
        bool atStart = d2(pk, pts[0]) <= d2(pk, pts[n - 1]);
        XY end = atStart ? pts[0] : pts[n - 1];
        XY adj = atStart ? pts[1] : pts[n - 2];
        double dm;
        // u is the unit direction from the neighbouring vertex to the chosen end, so it points
        // outward along the bar.
        XY u = Dir(adj, end, out dm);
        // nrm is u turned 90° counter-clockwise, which is the left side and the Enter default.
        XY nrm = new XY(-u.Y, u.X);
        yield return c.Point("phía bẻ móc (Enter = phía trái)", end, null, "");
        // Only a picked point, not Enter or a key, can flip the side. A point with a negative
        // projection on nrm lies on the right.
        if (!c.R.None && c.R.Key == null && ((c.R.X - end.X) * nrm.X + (c.R.Y - end.Y) * nrm.Y) < 0) nrm = new XY(-nrm.X, -nrm.Y);
        double r = 1 * S; // bán kính góc uốn mặc định cho móc tròn
        var fol = new List<Tuple<XY, double>>(); // đoạn thêm, theo chiều từ đầu thanh ra ngoài
        if (sq)
        {
            // A square hook is one straight segment 2.5·S long, perpendicular to the bar at its
            // end.
            fol.Add(Tuple.Create(Add(end, nrm.X * 2.5 * S, nrm.Y * 2.5 * S), 0d));
        }
        else
        {
            XY c1 = Add(end, nrm.X * 2 * r, nrm.Y * 2 * r);       // đầu kia của nửa vòng
            // Example: u=(1,0) and nrm=(0,1) give a cross value of -1, so sign is 1. The
            // semicircle from end to c1 then bulges outward along u past the bar end. Flipping nrm
            // flips the sign, so the arc still bulges outward.
            double sign = nrm.X * u.Y - nrm.Y * u.X > 0 ? -1 : 1;  // cung sang bên u phía hướng nrm
            fol.Add(Tuple.Create(c1, sign));                        // cuối cung, bulge ±1 = nửa vòng
            // The tail runs back along -u for 1.5r, parallel to the bar and 2r from its axis.
            fol.Add(Tuple.Create(Add(c1, -u.X * 1.5 * r, -u.Y * 1.5 * r), 0d)); // đuôi song song thanh
        }
        // Ghép vào thanh: đầu chọn đi ngược ra ngoài trước rồi mới tới đỉnh cũ.
        var npts = new List<XY>(); var nb = new List<double>();
        if (atStart)
        {
            // At the start, hook vertices are prepended tail first. Each vertex's bulge then
            // governs the segment toward the old start, so it is negated because the arc is
            // traversed backwards.
            for (int i = fol.Count - 1; i >= 0; i--)
            {
                npts.Add(fol[i].Item1);
                nb.Add(-fol[i].Item2); // đi ngược chiều → đảo chiều cung
            }
            npts.AddRange(pts);
            nb.AddRange(bul);
        }
        else
        {
            npts.AddRange(pts);
            nb.AddRange(bul);
            for (int i = 0; i < fol.Count; i++)
            {
                // Each new segment's bulge belongs to the vertex it leaves. The first pass
                // therefore sets the old last vertex's bulge to the arc sign, and the second pass
                // sets the bulge of c1 to 0 for the tail.
                nb[nb.Count - 1] = fol[i].Item2;
                npts.Add(fol[i].Item1);
                nb.Add(0);
            }
        }
        // The replacement polyline copies the source's layer, colour, linetype, weight and scale,
        // so only its geometry changes.
        var np = new LwPolyline { IsClosed = false };
        for (int i = 0; i < npts.Count; i++) np.Vertices.Add(new LwPolyline.Vertex(npts[i]) { Bulge = nb[i] });
        np.Layer = ent.Layer;
        np.Color = ent.Color;
        np.LineType = ent.LineType;
        np.LineWeight = ent.LineWeight;
        np.LineTypeScale = ent.LineTypeScale;
        if (ent is LwPolyline src) np.ConstantWidth = src.ConstantWidth;
        // Dữ liệu thanh: mã hình dạng ghép thêm một chân móc, chiều dài cộng thêm theo lisp
        // (móc vuông 90°: +leg; móc tròn 180°: +6,25d).
        var bar = BarOf(ent);
        if (bar != null)
        {
            // Only an "E:" shape code with at least four parts gets the hook code written into the
            // slot for the chosen end: part 2 for the start, part 3 for the end. Any other shape
            // is cleared.
            var sp = ShapeOf(bar).Split(':');
            string fK = sq ? "V" + F(c.Mem("leg", 100)) : "R";
            bar.Shape = sp.Length >= 4 && sp[0] == "E" ? "E:" + sp[1] + ":" + (atStart ? fK : sp[2]) + ":" + (atStart ? sp[3] : fK) : "";
            // Length grows by the remembered leg for a square hook, or by 6.25×Dia for a round
            // one; Ø12 adds 75 mm. The result is rounded to whole mm.
            bar.Len = Math.Round(bar.Len + (sq ? c.Mem("leg", 100) : 6.25 * bar.Dia));
            SetBar(np, bar);
        }
        c.Ed.Begin("Bẻ móc thép");
        try
        {
            // The source is deleted and the replacement added inside one edit group.
            c.Ed.Delete([ent]);
            c.Ed.AddEntities([np], "Bẻ móc thép");
        }
        finally { c.Ed.End(); }
        c.Note("Đã bẻ móc " + (sq ? "vuông 90°" : "tròn 180°") + (bar != null ? " — thanh " + bar.Mark + " dài " + F(bar.Len) + " mm" : ""));
    }

    /// <summary>Theo lisp <c>hvtron</c>: chấm thép — vòng đặc đường kính Ø pha trong lớp thép,
    /// ghi nhớ Ø lần sau; gõ D để tự chia đều dọc theo hai điểm.</summary>
    static IEnumerable<Ask> BarDotCmd(ScriptCtx c)
    {
        double d = c.Mem("d", 18);
        double mm = Mm(c.Doc);
        int made = 0;
        // The edit group spans the whole loop, so every dot placed in this run is added inside it.
        // Because the iterator yields inside the try, End runs when the loop exits or when the
        // enumerator is disposed.
        c.Ed.Begin("Chấm thép");
        try
        {
            var lay = ThepLayer(c);
            while (true)
            {
                yield return c.Point("tâm thanh thép [K đường kính Ø" + F(d) + " / D chia đều giữa hai điểm] (Enter = xong)", null, "K D", "");
                // Enter or any key other than K or D ends the loop.
                if (c.R.None || (c.R.Key != null && !c.R.Is("K") && !c.R.Is("D"))) break;
                if (c.R.Is("K"))
                {
                    yield return c.Number("đường kính thép (mm)", d);
                    // A cancelled or non-positive answer keeps the old diameter.
                    if (!c.R.None && c.R.Num > 0) { d = c.R.Num; c.SetMem("d", d); }
                    continue;
                }
                var pts = new List<XY>();
                if (c.R.Is("D"))
                {
                    yield return c.Point("tâm thanh đầu");
                    // Cancelling one of the D prompts returns to the main prompt instead of ending
                    // the command.
                    if (c.R.None) continue;
                    XY a1 = c.R.P;
                    yield return c.Point("tâm thanh cuối", a1);
                    if (c.R.None) continue;
                    XY a2 = c.R.P;
                    yield return c.Number("số thanh", c.Mem("n", 3));
                    // At least two bars are required, so the n-1 divisor below is never zero.
                    if (c.R.None || c.R.Num < 2) continue;
                    int n = (int)Math.Round(c.R.Num);
                    c.SetMem("n", n);
                    // Points are evenly spaced with both ends included. For (0,0) to (100,0) with
                    // n=3 they fall at x = 0, 50 and 100.
                    for (int i = 0; i < n; i++) pts.Add(new XY(a1.X + (a2.X - a1.X) * i / (n - 1), a1.Y + (a2.Y - a1.Y) * i / (n - 1)));
                }
                else pts.Add(c.R.P);
                var ents = new List<Entity>();
                foreach (var p in pts)
                {
                    // The diameter is converted to drawing units for the dot.
                    var pl = Dot(c, p, d * mm);
                    pl.Layer = lay;
                    ents.Add(pl);
                }
                c.Ed.AddEntities(ents, "Chấm thép");
                made += pts.Count;
            }
        }
        finally { c.Ed.End(); }
        // The message shows the current diameter, even if earlier dots in this run used another
        // one.
        if (made > 0) c.Note("Đã vẽ " + made + " chấm thép Ø" + F(d));
    }

    /// <summary>Theo lisp <c>PLDAI</c> (Rải đai): rải các đai dọc theo đoạn chọn, bước a,
    /// số đai tính từ chiều dài đoạn trừ hai lần khoảng cách mép o, dãy đai đặt giữa đoạn.</summary>
    static IEnumerable<Ask> BarStirrupCmd(ScriptCtx c)
    {
        double mm = Mm(c.Doc);
        double S = Sc(c);
        yield return c.Point("điểm đầu đoạn rải đai (mép dưới dầm)");
        if (c.R.None) yield break;
        XY a = c.R.P;
        yield return c.Point("điểm cuối đoạn rải", a);
        if (c.R.None) yield break;
        XY b = c.R.P;
        double len;
        // u is the unit vector from a to b, and len is their distance in drawing units.
        XY u = Dir(a, b, out len);
        if (len < 1e-9) yield break;
        XY v = new XY(-u.Y, u.X);
        yield return c.Point("chiều cao đai (bấm mép trên dầm hoặc gõ số)", a);
        if (c.R.None) yield break;
        // h is the signed height, the projection of the picked point onto the left normal v. A
        // negative h draws the stirrups on the right side of a→b.
        double h = (c.R.X - a.X) * v.X + (c.R.Y - a.Y) * v.Y;
        if (Math.Abs(h) < 1e-9) yield break;
        var bar = new Bar { Kind = "D" };
        yield return c.Number("đường kính đai (mm)", c.Mem("d", 6));
        if (c.R.None || c.R.Num <= 0) yield break;
        bar.Dia = c.R.Num;
        c.SetMem("d", bar.Dia);
        yield return c.Number("khoảng cách đai a (mm)", c.Mem("a", 150));
        if (c.R.None || c.R.Num <= 0) yield break;
        bar.A = c.R.Num;
        c.SetMem("a", bar.A);
        yield return c.Number("đai đầu cách mép (mm)", c.Mem("o", 50));
        if (c.R.None || c.R.Num < 0) yield break;
        double o = c.R.Num;
        c.SetMem("o", o);
        yield return c.Text("số hiệu đai", NextMark(c.Doc));
        if (c.R.None) yield break;
        bar.Mark = string.IsNullOrWhiteSpace(c.R.Text) ? NextMark(c.Doc) : c.R.Text.Trim();
        // The suggested length is twice the height in mm plus 400. A 500 mm height gives 1400.
        yield return c.Number("chiều dài một đai (mm)", c.Mem("l", Math.Round(2 * Math.Abs(h) / mm + 400)));
        if (c.R.None || c.R.Num <= 0) yield break;
        bar.Len = c.R.Num;
        c.SetMem("l", bar.Len);
        double rd = len / mm;
        // Example: rd=3000, o=50, a=150 gives floor(2900/150)+1 = 20 stirrups. ndai falls below 1
        // only when rd−2o < −a.
        int ndai = (int)Math.Floor((rd - 2 * o) / bar.A + 1e-9) + 1;
        if (ndai < 1) { c.Note("Đoạn rải ngắn hơn khoảng cách đai"); yield break; }
        double span = (ndai - 1) * bar.A;
        // The row is centred rather than starting at o. With the example, span=2850 and off=75, so
        // the leftover is shared equally by both ends.
        double off = (rd - span) / 2;
        // Each drawn line carries one stirrup, so summing the lines gives the total.
        bar.Count = 1;
        // The shape code records the stirrup height in whole mm.
        bar.Shape = "D:" + F(Math.Round(Math.Abs(h) / mm));
        c.Ed.Begin("Rải thép đai");
        try
        {
            var lay = ThepLayer(c);
            var ents = new List<Entity>();
            for (int i = 0; i < ndai; i++)
            {
                double s = (off + i * bar.A) * mm;
                XY f = Add(a, u.X * s, u.Y * s);
                var ln = Ln(c, f, Add(f, v.X * h, v.Y * h));
                ln.Layer = lay;
                SetBar(ln, bar);
                ents.Add(ln);
            }
            // The label sits at mid-segment, 5·S beyond the stirrup tops on the same side as h.
            XY mid = Add(a, u.X * len / 2 + v.X * (h + Math.Sign(h) * 5 * S), u.Y * len / 2 + v.Y * (h + Math.Sign(h) * 5 * S));
            ents.AddRange(Bubble(c, Add(mid, -u.X * 3.5 * S, -u.Y * 3.5 * S), bar.Mark));
            // The text is rotated to the segment direction, and Readable adjusts the angle so the
            // text is not upside down.
            ents.Add(Txt(c, BarText(bar), mid, c.Mem("h", 2.5 * S), Readable(Math.Atan2(u.Y, u.X)), 0, 2));
            c.Ed.AddEntities(ents, "Rải thép đai");
        }
        finally { c.Ed.End(); }
        c.Note("Đã rải " + ndai + " đai Ø" + F(bar.Dia) + "a" + F(bar.A) + " trên " + F(rd) + " mm (số hiệu " + bar.Mark + ")");
    }

    /// <summary>Theo lisp <c>gpt</c>: ghi chú thép dầm — chỉ thanh vào thép, đường gãy và dòng
    /// ghi “n%%c d” trên phương nằm ngang; số hiệu gõ lại sẽ lấy sẵn số liệu của thanh cùng số hiệu.</summary>
    static IEnumerable<Ask> BarNoteBeamCmd(ScriptCtx c)
    {
        double S = Sc(c);
        double h = c.Mem("h", 2.5 * S);
        yield return c.Point("điểm chỉ vào thanh thép");
        if (c.R.None) yield break;
        XY tip = c.R.P;
        yield return c.Point("điểm gãy", tip);
        if (c.R.None) yield break;
        XY el = c.R.P;
        var bar = new Bar { Kind = "B" };
        yield return c.Text("số hiệu thanh", NextMark(c.Doc));
        if (c.R.None) yield break;
        bar.Mark = string.IsNullOrWhiteSpace(c.R.Text) ? NextMark(c.Doc) : c.R.Text.Trim();
        // The first entity with the same mark, if any, supplies the defaults for count, diameter
        // and length.
        var same = c.Doc.Entities.Select(BarOf).FirstOrDefault(x => x != null && x.Mark == bar.Mark);
        yield return c.Number("số thanh", same != null ? same.Count : c.Mem("n", 2));
        if (c.R.None || c.R.Num <= 0) yield break;
        bar.Count = Math.Round(c.R.Num);
        c.SetMem("n", bar.Count);
        yield return c.Number("đường kính (mm)", same != null ? same.Dia : c.Mem("d", 18));
        if (c.R.None || c.R.Num <= 0) yield break;
        bar.Dia = c.R.Num;
        c.SetMem("d", bar.Dia);
        yield return c.Number("chiều dài một thanh (mm)", same != null ? same.Len : c.Mem("l", 6000));
        if (c.R.None || c.R.Num <= 0) yield break;
        bar.Len = c.R.Num;
        c.SetMem("l", bar.Len);
        // An existing shape is reused only when the length is unchanged. Otherwise the bar becomes
        // a straight "E" shape with both end codes set to "0".
        bar.Shape = same != null && !string.IsNullOrEmpty(same.Shape) && same.Len == bar.Len ? same.Shape : ShapeE(bar.Len, "0", "0");
        // "%%c" is the AutoCAD text code for the diameter symbol, so 2 bars of 18 read "2Ø18".
        string text = F(bar.Count) + "%%c" + F(bar.Dia);
        // The leader's horizontal part extends right when the break point is at or right of the
        // tip, and left otherwise.
        double side = el.X >= tip.X ? 1 : -1;
        // The horizontal part is long enough for the text plus 8·S.
        double sp = TextW(c, text, h) + 8 * S;
        XY q3 = Add(el, side * sp, 0);
        c.Ed.Begin("Ghi chú thép dầm");
        try
        {
            ThepLayer(c);
            // The leader polyline tip→break→end carries the bar data, so this note counts in the
            // bar totals.
            var ld = Pl(c, false, [tip, el, q3]);
            SetBar(ld, bar);
            var ents = new List<Entity> { ld, Dot(c, tip, .8 * S) };
            // The bubble sits 3·S along the leader side and 3.3·S above the break point.
            XY ct = Add(el, side * 3 * S, 3.3 * S);
            ents.AddRange(Bubble(c, ct, bar.Mark));
            // Text alignment switches with the side, so the text grows away from the bubble.
            ents.Add(Txt(c, text, Add(ct, side * 3.5 * S, -0 * S), h, 0, side > 0 ? 0 : 2, 2));
            c.Ed.AddEntities(ents, "Ghi chú thép dầm");
        }
        finally { c.Ed.End(); }
        c.Note("Thanh " + bar.Mark + ": " + F(bar.Count) + "Ø" + F(bar.Dia) + ", dài " + F(bar.Len) + " mm");
    }
}
