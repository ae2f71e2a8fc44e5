using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

public static class BeamCalc
{
    private static Project? ssPrj;
    /// <summary>
    /// long.MinValue marks "no slab list built yet", forcing the first call to build it.
    /// </summary>
    private static long ssSig = long.MinValue;
    private static List<double[]>? ssList;
    /// <summary>
    /// Static switch that removes the in-depth hook limit; callers set it temporarily and restore
    /// it in finally, so it is not safe for concurrent runs.
    /// </summary>
    internal static bool MocOff;

    /// <summary>
    /// Khóa chuỗi các nhịp dầm (làm tròn mm, ngăn cách bằng dấu cách).
    /// </summary>
    public static string SpansKey(double[] sp) => string.Join(" ", sp.Select(v => Math.Round(v).ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Lớp bảo vệ phía trên dầm: lớn nhất giữa c, cụm thép sàn, cụm thép đỉnh bệ và các
    /// dầm gia cường gối lên dầm này (đệ quy tối đa 4 cấp).
    /// </summary>
    public static double TopCover(Dictionary<string, double> p, double hs, double c) => TopCover(p, hs, c, 0);

    private static double TopCover(Dictionary<string, double> p, double hs, double c, int depth)
    {
        // An explicit positive "ctren" overrides all slab, cap and supporting-beam stacks; it is
        // still never below c.
        if (p.TryGetValue("ctren", out var ctT) && ctT > 0)
            return Math.Max(c, ctT);
        // The beam's own "hs" wins over the passed slab thickness; non-positive or absent falls
        // back to the argument.
        if (!p.TryGetValue("hs", out var hsP) || hsP <= 0) hsP = hs;
        var cover = hs > 0 ? Math.Max(c, Math.Max(SlabStack(hsP), CapStack(hsP))) : c;
        // Depth is capped at 4 levels so chains of beams resting on beams terminate even if links
        // form a cycle through different dictionaries.
        if (depth >= 4 || !p.TryGetValue("gcN", out var gcN)) return cover;
        for (var i = 0; i < (int)gcN; i++)
        {
            if (!p.TryGetValue("gc" + i + "h", out var hk) || hk == 0) continue;
            var b = BeamByHash(hk);
            // A supporting beam that shares this parameter dictionary would recurse into itself.
            if (b == null || ReferenceEquals(b.P, p)) continue; // chặn đệ quy
            var c2 = TopCover(b.P, b.P.TryGetValue("hs", out var _ha) ? _ha : 0d, c, depth + 1);
            // The supporting beam's top bars sit below its own cover, stirrup and top bar, so this
            // beam's cover must clear cover + dd + dTop (defaults 8 and 16 mm when unset).
            cover = Math.Max(cover, c2 + (b.P.TryGetValue("dd", out var _dd) ? _dd : 8d) + (b.P.TryGetValue("dTop", out var _dt) ? _dt : 16d));
        }
        return cover;
    }

    public static double NameHash(string? s)
    {
        uint h = 2166136261;
        foreach (var c in (s ?? "").Trim().ToUpperInvariant())
        {
            // 32-bit FNV-1a over the trimmed, upper-cased name, so names differing only in case or
            // outer spaces hash alike; the uint multiply wraps by design.
            h = (h ^ c) * 16777619;
        }
        // Zero is remapped to 1 because a stored link of 0 means "no beam" and is skipped by the
        // support lookup in TopCover.
        return h == 0 ? 1 : h;
    }

    private static Mong? BeamByHash(double hk)
    {
        var prj = Ctx.Prj;
        if (prj == null) return null;
        foreach (var b in prj.Items)
            if (Defs.IsBeam(b.Type) && Math.Abs(NameHash(b.Name) - hk) < 0.5) return b;
        return null;
    }

    /// <summary>
    /// Chiều cao cụm thép đỉnh bệ cọc có cao độ sàn khớp hs.
    /// </summary>
    public static double CapStack(double hs)
    {
        var prj = Ctx.Prj;
        double cover = 0;
        if (prj == null || hs <= 0) return 0;
        foreach (var it in prj.Items)
        {
            if (it.Type != "coc") continue;
            var cp = it.P;
            // Only caps whose slab level "hsan" lies within 1 mm of hs count.
            if (Math.Abs(PadShape.Pv(cp, "hsan") - hs) > 1) continue;
            if (PadShape.Pv(cp, "top") <= 0) continue; // chưa có bệ đặt lên
            // Cap stack height is its top layer plus two d3 bars (default 12 mm).
            cover = Math.Max(cover, PadShape.TopA(cp) + 2 * PadShape.Pv(cp, "d3", 12));
        }
        return cover;
    }

    /// <summary>
    /// Lớp thép sàn phía trên dầm, không chọn theo chiều dày sàn.
    /// </summary>
    public static double SlabStack() => SlabStack(0);

    /// <summary>
    /// Lớp BT phía trên dầm = lớp bảo vệ sàn + các lớp cốt thép sàn. Ưu tiên sàn có chiều dày
    /// khớp hs; không khớp thì lấy lớn nhất giữa các sàn đỉnh trên.
    /// </summary>
    public static double SlabStack(double hs)
    {
        var prj = Ctx.Prj!;
        // A positive project value "cDs" short-circuits everything, including the hs match below.
        if (prj.N.TryGetValue("cDs", out var cached) && cached > 0) return cached;
        // Signature of all slab parameters; when neither the project instance nor this value
        // changes, the slab list from the last call is reused. Arithmetic wraps inside unchecked.
        var sig = (long)prj.Items.Count;
        foreach (var b in prj.Items)
            if (b.Type == "san")
                foreach (var kv in b.P)
                    unchecked { sig = sig * 31 + kv.Key.GetHashCode() * 7 + kv.Value.GetHashCode(); }
        if (!ReferenceEquals(prj, ssPrj) || sig != ssSig)
        {
            var sl = new List<double[]>(); // {chiều dày, lớp phía dưới, đỉnh trên?}
            foreach (var b in prj.Items)
            {
                if (b.Type != "san") continue;
                var sp = b.P;
                // kieu == 2 marks an inverted slab; it gets flag 0 and so never feeds the "largest
                // top-flush slab" fallback.
                var nguoc = sp.TryGetValue("kieu", out var _k) && Math.Abs(_k - 2) < 0.1;
                if (SlabShop.On(sp))
                {
                    var sdt = SlabShop.Load(sp, out _);
                    if (sdt == null) continue;
                    // đường kính lớn nhất của các nhóm thép theo từng phương
                    Func<bool, double> rim = ax => sdt.G.Where(g => (g.K == 'T' || g.K == 'M' || g.K == 'G') && g.AlongX == ax)
                                                     .Select(g => g.D).DefaultIfEmpty(0d).Max();
                    var rx = rim(true);
                    var ry = rim(false);
                    var d = rx + ry;
                    // A shop-drawing slab with no top, middle or edge group in either direction
                    // contributes nothing.
                    if (d <= 0) continue;
                    // Stack = slab cover + largest X bar + largest Y bar, e.g. cover 20 with Ø10
                    // and Ø12 gives 42.
                    sl.Add(new[] { sdt.Day, sdt.Bv + d, (sdt.Nguoc || nguoc) ? 0d : 1d });
                    continue;
                }
                if (!sp.TryGetValue("a", out var sa)) continue;
                // Two-layer slabs add d3 + d4; single-layer ones add twice dm, all defaulting to 8
                // mm.
                var du = BodyCalc.TwoLayer(sp) ? (sp.TryGetValue("d3", out var _d3) ? _d3 : 8) + (sp.TryGetValue("d4", out var _d4) ? _d4 : 8) : 2 * (sp.TryGetValue("dm", out var dm) ? dm : 8);
                sl.Add(new[] { sp.TryGetValue("t", out var _t) ? _t : 0d, sa + du, nguoc ? 0d : 1d });
            }
            ssPrj = prj;
            ssSig = sig;
            ssList = sl;
        }
        var li = ssList!;
        var bv = 0d;
        if (hs > 0) // khớp CHẶT: nhiều sàn gần độ dày vỏ khác nhau → chọn nhầm là hỏng
            foreach (var s in li) if (Math.Abs(s[0] - hs) < 1) bv = Math.Max(bv, s[1]);
        if (bv <= 0) // không khớp → lớp lớn nhất giữa các sàn đỉnh trên
            foreach (var s in li) if (s[2] > 0) bv = Math.Max(bv, s[1]);
        // With no slab at all the cover is the code minimum cover plus 20 mm.
        return bv > 0 ? bv : Tcvn.MinCover() + 20;
    }

    /// <summary>
    /// Xếp đai từ a tới bEnd; công xôn thì đều bước s1, còn lại vùng gối mặc định l/4.
    /// </summary>
    public static List<double> Stirrups(double a, double bEnd, double s1, double s2, bool cant)
        => Stirrups(a, bEnd, s1, s2, cant, -1, -1);

    /// <summary>
    /// Bố trí đai theo vùng: đai đầu cách mặt gối 50 mm, vùng gối bước s1 (dài zl/zr,
    /// mặc định l/4), giữa nhịp bước s2.
    /// </summary>
    public static List<double> Stirrups(double a, double bEnd, double s1, double s2, bool cant, double zl, double zr)
    {
        var res = new List<double>();
        var len = bEnd - a;
        // Clear spans of 60 mm or less get no stirrups.
        if (len <= 60) return res;
        if (cant)
        {
            // Cantilever stirrups start 50 mm from the face and stop 30 mm short of the free end,
            // all at s1.
            for (var x = a + 50; x <= bEnd - 30; x += s1) res.Add(x);
            return res;
        }
        // Negative zl/zr means "unset" and selects l/4; a given zone is clipped to the clear
        // length.
        var L1 = zl >= 0 ? Math.Min(zl, len) : len / 4.0;      // vùng gối trái
        var L2 = zr >= 0 ? Math.Min(zr, len) : len / 4.0;      // vùng gối phải
        return Zoned(a, bEnd, s1, s1, s2, L1, L2);
    }

    /// <summary>Bố trí đai theo vùng với bước từng vùng (BeamSpec).</summary>
    public static List<double> Stirrups(BeamGeo g, Dictionary<string, double> p, int i)
    {
        // Cả hai vùng gối cùng bước s1 thì dùng cách xếp chung.
        if (Math.Abs(g.SL[i] - p["s1"]) < 0.5 && Math.Abs(g.SR[i] - p["s1"]) < 0.5)
            return Stirrups(g.FaceL(i), g.FaceR(i), p["s1"], p["s2"], false, g.ZoneL(i), g.ZoneR(i));
        var a = g.FaceL(i);
        var b = g.FaceR(i);
        if (b - a <= 60) return new List<double>();
        return Zoned(a, b, g.SL[i], g.SR[i], p["s2"], g.ZoneL(i), g.ZoneR(i));
    }

    /// <summary>Đai theo vùng: mỗi bên một bước riêng (sL, sR ở vùng gối, s2 giữa nhịp).</summary>
    private static List<double> Zoned(double a, double bEnd, double sL, double sR, double s2, double z1, double z2)
    {
        var res = new List<double>();
        var len = bEnd - a;
        // When both support zones leave under 100 mm, the span is filled evenly instead. Example:
        // len 1000, zones 450 each, s 150 gives span 900, k = ceil(6) = 6, seven stirrups 150
        // apart from a+50.
        if (z1 + z2 >= len - 100)
        {
            // Dầm ngắn: một vùng đều từ 50 mm cách hai mặt gối, bước không quá min(sL, sR).
            var span = len - 100d;
            var s = Math.Min(sL, sR);
            // The 1e-6 stops an exact multiple from rounding up to an extra bay; k is at least 1
            // so two stirrups always remain.
            var k = Math.Max(1, (int)Math.Ceiling(span / s - 1e-6));
            for (var i = 0; i <= k; i++) res.Add(Math.Round(a + 50d + i * span / k));
            return res;
        }
        // The +1 mm tolerance keeps a stirrup that lands exactly on the zone edge.
        for (var x = a + 50; x <= a + z1 + 1; x += sL) res.Add(x);
        // A zone shorter than 50 mm still gets the stirrup at 50 mm from the face.
        if (res.Count == 0) res.Add(a + 50);
        var r2 = new List<double>();
        for (var x = bEnd - 50; x >= bEnd - z2 - 1; x -= sR) r2.Add(x);
        if (r2.Count == 0) r2.Add(bEnd - 50);
        var p1 = res[res.Count - 1];
        var p2 = r2[r2.Count - 1];
        var gap = p2 - p1;
        // Mid-span stirrups split the gap into equal bays no longer than s2. Example: gap 1000, s2
        // 200 gives n2 = 4, placed every 200 mm.
        var n2 = (int)Math.Ceiling(gap / s2 - 1e-6) - 1;
        for (var i = 1; i <= n2; i++) res.Add(Math.Round(p1 + i * gap / (n2 + 1)));
        res.AddRange(r2);
        // Left, middle and right lists are merged and sorted so callers see ascending x.
        return res.OrderBy(x => x).ToList();
    }

    /// <summary>Khoảng thép đai tại vị trí x (BeamSpec).</summary>
    public static double SpacingAt(BeamGeo g, Dictionary<string, double> p, double x)
    {
        var i = g.SpanAt(x);
        // Points outside the beam axes report the support spacing s1.
        if (x < g.Ax[0] || x > g.Total) return p["s1"];
        // The same +1 mm tolerances as Zoned keep zone edges in the support zone.
        if (x <= g.FaceL(i) + g.ZoneL(i) + 1) return g.SL[i];
        if (x >= g.FaceR(i) - g.ZoneR(i) - 1) return g.SR[i];
        return p["s2"];
    }

    /// <summary>
    /// Số lớp thép dầm theo khóa k ("nTopL"/"nBotL"): >= 1.5 thì 2 lớp, vắng khóa = 1 lớp.
    /// </summary>
    public static int Layers(Dictionary<string, double> p, string k)
        => p.TryGetValue(k, out var v) && v >= 1.5 ? 2 : 1;

    /// <summary>
    /// Khoảng cách tim hai lớp thép: d + max(25, d).
    /// </summary>
    public static double LayerPitch(double d) => d + Math.Max(25, d);

    /// <summary>Số thanh lớp NGOÀI của dãy (2 lớp: lớp trên so le giữa các lớp dưới).</summary>
    public static int OuterCount(int n, int lay) => lay == 2 && n > 1 ? (n + 1) / 2 : n;

    public static double Neo(Dictionary<string, double> p)
    {
        return Neo(p, Math.Max(p["dTop"], p["dBot"]), p["bc"]);
    }

    /// <summary>
    /// Chiều dài neo với phần nằm trong gối tính từ lớp bảo vệ c.
    /// </summary>
    public static double Neo(Dictionary<string, double> p, double d, double colW)
    {
        double hw;
        using (Ctx.Mode(true))
            hw = Ctx.G("c");
        return Neo(p, d, colW, hw);
    }

    /// <summary>
    /// Chiều dài neo: max(Ld, neoMinD·d) trừ phần nằm trong gối (colW − inset), không nhỏ hơn
    /// 10d, làm tròn lên 10 mm. Khóa "neo" > 0 thì dùng trực tiếp.
    /// </summary>
    public static double Neo(Dictionary<string, double> p, double d, double colW, double inset)
    {
        // A positive "neo" bypasses the code calculation and the 10d floor.
        if (p["neo"] > 0) return p["neo"];
        double ld;
        using (Ctx.Mode(true))
            ld = Tcvn.AnchorBent(d);
        var floor = Ctx.G("neoMinD");
        ld = Math.Max(ld, floor * d);
        // Example: d 20, Ld 800, column 300, inset 30: 800 − 270 = 530, above 10d = 200, rounded
        // up to 530; 535 would give 540.
        return Math.Ceiling(Math.Max(10 * d, ld - (colW - inset)) / 10) * 10;
    }

    /// <summary>
    /// Thép dưới theo nhịp i: a..b là đoạn thẳng, lL/lR là đoạn bẻ hai đầu. Khi móc bị giới
    /// hạn trong chiều cao dầm (kcMocH) thì cắt đoạn bẻ và kéo dài đoạn thẳng sang nhịp kề.
    /// </summary>
    public static void SpanBot(Dictionary<string, double> p, BeamGeo g, int i, out double a, out double b, out double lL, out double lR)
    {
        SpanBot0(p, g, i, out a, out b, out lL, out lR);
        // Hook limiting applies only when kcMocH is on and not suppressed by MocOff.
        if (Ctx.G("kcMocH") <= 0 || MocOff) return;
        var d = g.BD[i];
        if (lL > 0 && (i != 0 || !g.CantL))
        {
            var cap = i == 0 ? g.MocCapEnd(true, d, 0) : g.MocCapIn(i, a, d);
            if (lL > cap + 0.5)
            {
                // The lost hook length is recovered by running the straight part further into the
                // next span, only when no lap is used and that span's bottom is not higher than
                // this one.
                if (i > 0 && g.BotNeo <= 0 && g.Bot(i - 1) <= g.Bot(i) + 0.5)
                {
                    var need = NeoNeed(d) - (g.FaceL(i) - a) - cap;
                    // Extra length is rounded up to 10 mm; the 1e-9 keeps exact multiples from
                    // gaining a step.
                    if (need > 0) a -= Math.Ceiling(need / 10 - 1e-9) * 10;
                }
                // The bent leg is cut to what fits in the depth in either case.
                lL = cap;
            }
        }
        if (lR > 0 && (i != g.N - 1 || !g.CantR))
        {
            var cap = i == g.N - 1 ? g.MocCapEnd(false, d, 0) : g.MocCapIn(i, b, d);
            if (lR > cap + 0.5)
            {
                if (i < g.N - 1 && g.BotNeo <= 0 && g.Bot(i + 1) <= g.Bot(i) + 0.5)
                {
                    var need = NeoNeed(d) - (b - g.FaceR(i)) - cap;
                    if (need > 0) b += Math.Ceiling(need / 10 - 1e-9) * 10;
                }
                lR = cap;
            }
        }
    }

    /// <summary>
    /// Thép dưới theo nhịp i không xét giới hạn móc. BotNeo > 0: nối chồng BotNeo·d qua mặt
    /// gối khi đủ chỗ, không đủ thì neo vào gối.
    /// </summary>
    private static void SpanBot0(Dictionary<string, double> p, BeamGeo g, int i, out double a, out double b, out double lL, out double lR)
    {
        var d = g.BD[i];
        var lap = g.BotNeo * d;
        // Room for a lap measured from the face to the end point used when the bar is anchored
        // instead (60 mm into the next support, or the beam end inset).
        var roomL = i == 0 ? g.FaceL(0) - (g.xs + g.EndIn(true, 1)) : g.FaceL(i) - (g.Ax[i] - g.CL[i] + 60);
        var roomR = i == g.N - 1 ? g.xe - g.EndIn(false, 1) - g.FaceR(i) : g.Ax[i + 1] + g.CR[i + 1] - 60 - g.FaceR(i);
        var cantL = i == 0 && g.CantL;
        var cantR = i == g.N - 1 && g.CantR;
        // Lapping over the face needs BotNeo·d of room and is never used at a cantilever end.
        if (g.BotNeo > 0 && !cantL && roomL >= lap)
        {
            a = g.FaceL(i) - lap;
            lL = 0;
        }
        else if (i == 0)
        {
            a = g.xs + g.EndIn(true, 1);
            // A cantilever end takes the hook InHL instead of a computed anchorage.
            lL = g.CantL ? g.InHL : Neo(p, d, g.ColW(0), g.EndIn(true, 1));
        }
        else
        {
            a = g.Ax[i] - g.CL[i] + 60;
            lL = Neo(p, d, g.ColW(i), 60);
        }
        if (g.BotNeo > 0 && !cantR && roomR >= lap)
        {
            b = g.FaceR(i) + lap;
            lR = 0;
        }
        else if (i == g.N - 1)
        {
            b = g.xe - g.EndIn(false, 1);
            lR = g.CantR ? g.InHR : Neo(p, d, g.ColW(g.N), g.EndIn(false, 1));
        }
        else
        {
            b = g.Ax[i + 1] + g.CR[i + 1] - 60;
            lR = Neo(p, d, g.ColW(i + 1), 60);
        }
    }

    internal static double NeoL(Dictionary<string, double> p, BeamGeo g, int slot = 0)
    {
        var capH = System.Math.Max(p["dTop"], p["dBot"]);
        // Anchorage leg is the smaller of the column-leg limit, the code length and the depth
        // available for a hook.
        return System.Math.Min(g.MocCapEnd(true, capH, MocRow(p, slot)), NeoL0(p, g, slot));
    }

    internal static double NeoR(Dictionary<string, double> p, BeamGeo g, int slot = 0)
    {
        var capH = System.Math.Max(p["dTop"], p["dBot"]);
        return System.Math.Min(g.MocCapEnd(false, capH, MocRow(p, slot)), NeoR0(p, g, slot));
    }

    /// <summary>Độ lệch cao độ tim lớp thép mũ gối (slot 2) so với lớp ngoài; các slot khác 0.</summary>
    private static double MocRow(Dictionary<string, double> p, int slot)
        => slot != 2 ? 0d : System.Math.Max(25d, p["dG1"]) + (p["dTop"] + p["dG1"]) / 2d;

    private static double NeoL0(Dictionary<string, double> p, BeamGeo g, int slot)
        => System.Math.Min(g.LegCap(true),
               Neo(p, System.Math.Max(p["dTop"], p["dBot"]), g.ColW(0), g.EndIn(true, slot)));

    private static double NeoR0(Dictionary<string, double> p, BeamGeo g, int slot)
        => System.Math.Min(g.LegCap(false),
               Neo(p, System.Math.Max(p["dTop"], p["dBot"]), g.ColW(g.N), g.EndIn(false, slot)));

    /// <summary>Ld yêu cầu: max(Ld neo bẻ, neoMinD·d).</summary>
    private static double NeoNeed(double d)
    {
        double ld, floor;
        using (Ctx.Mode(true)) { ld = Tcvn.AnchorBent(d); floor = Ctx.G("neoMinD"); }
        return System.Math.Max(ld, floor * d);
    }

    /// <summary>Đoạn neo đầu trái của thép trên.</summary>
    public static double EndL(Dictionary<string, double> p, BeamGeo g) => NeoL(p, g);

    /// <summary>Bước đai gia cường theo đường kính đai.</summary>
    public static double GcStep(double dd) => dd <= 6 ? 50 : dd <= 8 ? 60 : dd <= 10 ? 80 : 90;

    /// <summary>Nhóm đai gia cường: các vùng chồng lên nhau được gộp thành một vùng.</summary>
    public class GcZone
    {
        public double X, W;
        public int N;       // số thanh (mỗi bên) — lấy số thanh lớn nhất của nhóm gộp
        public int I;       // chỉ số nhánh đầu tiên của nhóm
        public List<int> M = new(); // chỉ số nhánh
    }

    public static List<GcZone> GcMerged(Dictionary<string, double> p)
    {
        var merged = new List<GcZone>();
        if (!p.TryGetValue("gcN", out var gcN3)) return merged;
        for (var i = 0; i < (int)gcN3; i++)
        {
            var x = p["gc" + i + "x"]; var w = p["gc" + i + "w"]; var n = (int)p["gc" + i + "n"];
            // Zones merge when their centres are closer than half the summed widths plus 1 mm, so
            // touching zones join too; a zone is compared only with merged zones already built.
            var z = merged.FirstOrDefault(q => Math.Abs(q.X - x) < (q.W + w) / 2 + 1);
            if (z == null) { z = new GcZone { X = x, W = w, N = n, I = i }; merged.Add(z); }
            else
            {
                var l = Math.Min(z.X - z.W / 2, x - w / 2); var r = Math.Max(z.X + z.W / 2, x + w / 2);
                // The merged zone spans the union of both extents and keeps the larger bar count.
                z.X = (l + r) / 2; z.W = r - l; z.N = Math.Max(z.N, n);
            }
            z.M.Add(i);
        }
        return merged;
    }

    /// <summary>Vị trí đai gia cường: trả {x, nhịp, chỉ số nhóm}. Đai gia cường tránh trùng đai
    /// thường và không nằm trong cột.</summary>
    public static List<double[]> GcPos(Dictionary<string, double> p, BeamGeo g)
    {
        var lstPos = new List<double[]>();
        var merged = GcMerged(p);
        if (merged.Count == 0) return lstPos;
        var step = GcStep(p["dd"]);
        double dd = g.c;
        double spanMin = 2 * p["dd"] + 10;

        // mọi vị trí đai thường (các nhịp và đầu công xôn)
        var allStir = new List<double>();
        for (var i = 0; i < g.N; i++) allStir.AddRange(Stirrups(g, p, i));
        if (g.CantL) allStir.AddRange(Stirrups(g.xs, -g.CL[0], p["s1"], p["s1"], true));
        if (g.CantR) allStir.AddRange(Stirrups(g.Total + g.CR[g.N], g.xe, p["s1"], p["s1"], true));

        foreach (var z in merged)
        {
            double xg = z.X, wG = z.W;
            int nG = z.N, giaG = z.I;
            foreach (var side in new[] { -1, 1 })                 // mỗi bên trục
            {
                double ref_x = xg + side * wG / 2;
                var prev = ref_x;
                for (var k = 0; k < nG; k++)
                {
                    // Multiplying by side turns Max into "farther outward" on both sides: each bar
                    // is at least the nominal step beyond the zone edge and at least spanMin
                    // beyond the previous one.
                    var xx = side * Math.Max(side * (xg + side * (wG / 2 + 50 + k * step)),
                                        side * (prev + side * spanMin)); // từ mép vùng ra ngoài
                    // At most four nudges; each moves the bar spanMin past the nearest existing
                    // stirrup in the outward direction.
                    for (var iter = 0; iter < 4 && allStir.Count > 0; iter++)
                    {
                        var near = allStir.OrderBy(v => Math.Abs(v - xx)).First();
                        if (Math.Abs(near - xx) >= spanMin) break;
                        xx = near + side * spanMin;                 // quá gần đai khác: dời ra sau
                    }
                    // Leaving the beam or landing on a column ends that side, so later bars of the
                    // same side are dropped too.
                    if (xx < g.xs + dd + 1 || xx > g.xe - dd - 1) break;
                    var onCol = false;
                    for (var c = 0; c <= g.N; c++)
                        if (xx > g.Ax[c] - g.CL[c] - 1 && xx < g.Ax[c] + g.CR[c] + 1) { onCol = true; break; }
                    if (onCol) break;
                    lstPos.Add(new[] { xx, g.SpanAt(xx), giaG });  // vị trí, nhịp, nhóm
                    prev = xx;
                }
            }
            // các nhóm sau tránh đai gia cường đã đặt cho nhóm này
            foreach (var q in lstPos)
                if ((int)q[2] == giaG) allStir.Add(q[0]);
        }
        return lstPos;
    }

    /// <summary>
    /// Đoạn neo đầu trái của thép dưới chạy suốt (giới hạn móc trong chiều cao dầm).
    /// </summary>
    public static double BotL(Dictionary<string, double> p, BeamGeo g)
    {
        return System.Math.Min(g.MocCapEnd(true, System.Math.Max(p["dTop"], p["dBot"]), 0d), BotEnd(p, g, 0, NeoL0(p, g, 1)));
    }

    public static double BotR(Dictionary<string, double> p, BeamGeo g)
        => System.Math.Min(g.MocCapEnd(false, System.Math.Max(p["dTop"], p["dBot"]), 0d), BotEnd(p, g, g.N, NeoR0(p, g, 1)));

    /// <summary>Neo thép dưới tại đầu k: bỏ đoạn bẻ khi vượt chiều cao khả dụng và có khóa gd{k} > 0.</summary>
    private static double BotEnd(Dictionary<string, double> p, BeamGeo g, int k, double neo)
    {
        // Usable height for the bottom hook: beam depth less bottom cover, top cover and half of
        // each bar diameter.
        var hiT = g.Hi(k == 0 ? 0 : g.N - 1) - g.c - g.CT - (p["dTop"] + p["dBot"]) / 2;
        // The leg is dropped only when it does not fit and the end has gd{k} set; otherwise the
        // full length is kept.
        if (neo > hiT && p.TryGetValue("gd" + k, out var gd) && gd > 0)
            return 0;
        return neo;
    }

    /// <summary>Đoạn neo đầu phải của thép trên.</summary>
    public static double EndR(Dictionary<string, double> p, BeamGeo g) => NeoR(p, g);

    /// <summary>Hai đầu thanh bổ sung: x1/x2 là đoạn thẳng (kéo tới mút dầm khi giáp gối biên),
    /// eL/eR là đoạn bẻ neo trong gối (0 = không có).</summary>
    public static void ExtraEnds(BeamExtra e, Dictionary<string, double> p, BeamGeo g,
        out double x1, out double x2, out double eL, out double eR)
    {
        var c = g.c;
        // Top extras use slot 3 for the second layer and 2 for the first; bottom extras use slot
        // 4.
        var laySlot = e.Top ? (e.Lay == 2 ? 3 : 2) : 4;
        var eln = g.EndIn(true, laySlot);
        var ern = g.EndIn(false, laySlot);
        // An extra bar is treated as reaching the end when it starts within c + 150 of a
        // cantilever tip, or starts left of the first column face.
        var cantLe = g.CantL ? e.A <= g.xs + c + 150 : e.A < g.FaceL(0) - 1;
        var cantRe = g.CantR ? e.B >= g.xe - c - 150 : e.B > g.FaceR(g.N - 1) + 1;
        x1 = cantLe ? g.xs + eln : Math.Max(e.A, g.xs + eln);
        x2 = cantRe ? g.xe - ern : Math.Min(e.B, g.xe - ern);
        var pitch = e.Lay == 2 ? LayerPitch(e.Top ? p["dTop"] : p["dBot"]) : 0d;
        eL = cantLe ? (g.CantL ? g.InHL : System.Math.Min(g.MocCapEnd(true, e.D, pitch), System.Math.Min(g.LegCap(true), Neo(p, e.D, g.ColW(0), eln)))) : 0;
        eR = cantRe ? (g.CantR ? g.InHR : System.Math.Min(g.MocCapEnd(false, e.D, pitch), System.Math.Min(g.LegCap(false), Neo(p, e.D, g.ColW(g.N), ern)))) : 0;
    }

    /// <summary>
    /// Cảnh báo neo trong gối không đủ (đoạn thẳng + đoạn bẻ < Ld) khi móc bị giới hạn trong
    /// chiều cao dầm (kcMocH).
    /// </summary>
    public static List<string> MocWarn(Dictionary<string, double> p, BeamGeo g, string[] axn)
    {
        var w = new List<string>();
        if (Ctx.G("kcMocH") <= 0) return w;
        var items = new List<string>();
        // Missing or short axis names fall back to a 1-based number.
        Func<int, string> gn = k => k < (axn ?? new string[0]).Length ? axn[k] : (k + 1).ToString();
        Action<string, double, int, double, double, double> chk = (what, d, k, straight, leg, free) => {
            // Required length is max(bent Ld, neoMinD·d), the same rule used to extend bottom
            // bars.
            var bd = NeoNeed(d);
            // chỉ cảnh báo khi móc thực sự bị cắt ngắn và tổng neo không đủ
            if (leg < free - 0.5 && straight + leg < bd - 0.5)
                items.Add(what + " Ø" + Calc.I(d) + " gối " + gn(k) + ": " + Calc.I(straight) + " + " + Calc.I(leg) + " = "
                    + Calc.I(straight + leg) + " < " + Calc.I(bd) + " mm (thiếu " + Calc.I(bd - straight - leg) + ")");
        };
        // tính lại không giới hạn móc để so sánh
        Func<Func<double>, double> noMoc = f => {
            // MocOff is swapped and restored in finally so an exception inside f cannot leave
            // hooks unlimited.
            var keep = MocOff;
            MocOff = true;
            try { return f(); }
            finally { MocOff = keep; }
        };
        var dMax = System.Math.Max(p["dTop"], p["dBot"]);
        // Ends continued by KeoL/KeoR or cantilevers have no support anchorage to check.
        if (!g.CantL && g.KeoL <= 0)
            chk("thép trên", dMax, 0, g.ColW(0) - g.EndIn(true, 0), NeoL(p, g, 0), noMoc(() => NeoL(p, g, 0)));
        if (!g.CantR && g.KeoR <= 0)
            chk("thép trên", dMax, g.N, g.ColW(g.N) - g.EndIn(false, 0), NeoR(p, g, 0), noMoc(() => NeoR(p, g, 0)));
        if (g.SameH && !g.PerSpanBot)
        {
            if (!g.CantL)
                chk("thép dưới", dMax, 0, g.ColW(0) - g.EndIn(true, 1), BotL(p, g), noMoc(() => BotL(p, g)));
            if (!g.CantR)
                chk("thép dưới", dMax, g.N, g.ColW(g.N) - g.EndIn(false, 1), BotR(p, g), noMoc(() => BotR(p, g)));
        }
        else
        {
            for (var i = 0; i < g.N; i++)
            {
                SpanBot(p, g, i, out var a1b, out var b1b, out var l1b, out var r1b);
                double l0, r0;
                var old = MocOff;
                MocOff = true;
                try { SpanBot(p, g, i, out _, out _, out l0, out r0); }
                finally { MocOff = old; }
                if (l1b > 0 && (i != 0 || !g.CantL))
                    chk("thép dưới nhịp " + (i + 1), g.BD[i], i, g.FaceL(i) - a1b, l1b, l0);
                if (r1b > 0 && (i != g.N - 1 || !g.CantR))
                    chk("thép dưới nhịp " + (i + 1), g.BD[i], i + 1, b1b - g.FaceR(i), r1b, r0);
            }
        }
        var extras = BeamExtra.Of(p);
        // Support top bars exist only when there are no separate extra bars, matching Run.
        if (p["nG1"] > 0 && extras.Count == 0)
        {
            if (!g.CantL) chk("thép mũ gối", dMax, 0, g.ColW(0) - g.EndIn(true, 2), NeoL(p, g, 2), noMoc(() => NeoL(p, g, 2)));
            if (!g.CantR) chk("thép mũ gối", dMax, g.N, g.ColW(g.N) - g.EndIn(false, 2), NeoR(p, g, 2), noMoc(() => NeoR(p, g, 2)));
        }
        foreach (var e in extras)
        {
            ExtraEnds(e, p, g, out var x1, out var x2, out var eL, out var eR);
            double eL0, eR0;
            var old = MocOff;
            MocOff = true;
            try { ExtraEnds(e, p, g, out _, out _, out eL0, out eR0); }
            finally { MocOff = old; }
            var lbl = "thép bổ sung " + (e.Top ? "trên" : "dưới");
            if (eL > 0 && !g.CantL) chk(lbl, e.D, 0, g.FaceL(0) - x1, eL, eL0);
            if (eR > 0 && !g.CantR) chk(lbl, e.D, g.N, x2 - g.FaceR(g.N - 1), eR, eR0);
        }
        if (items.Count > 0)
            w.Add("Móc neo dầm giới hạn trong chiều cao dầm (kcMocH) nên thiếu neo (đoạn ngang trong gối + đoạn bẻ < neo yêu cầu TCVN 5574:2018): "
                + string.Join("; ", items) + " — tăng bề rộng gối, dùng thanh Ø nhỏ hơn, tính lại theo As,tt/As,thực (10.3.5.5) hoặc neo đặc biệt (10.3.5.8)");
        return w;
    }

    /// <summary>Các dải nhịp liên tiếp {nhịp đầu, nhịp cuối} được đặt thép giá (chiều cao >= hMin).</summary>
    public static List<int[]> GiaSpans(BeamGeo g, double hMin)
    {
        var runs = new List<int[]>();
        for (var i = 0; i < g.N; i++)
        {
            if (hMin > 0 && g.Hi(i) < hMin - 0.5) continue; // dầm thấp hơn ngưỡng: không đặt thép giá
            if (runs.Count > 0 && runs[runs.Count - 1][1] == i - 1) runs[runs.Count - 1][1] = i;
            else runs.Add(new[] { i, i });
        }
        return runs;
    }

    private static void AddRun(Res r, Bar? bar, string key, int band, bool top, bool split, double d, double n, double x1, double x2, double lL, double lR)
    {
        if (bar == null) return;
        r.Runs.Add(new BeamRun
        {
            Key = key, Bar = bar, Band = band, Top = top, CanSplit = split, D = d, N = (int)Math.Round(n),
            X1 = x1, X2 = x2, LegL = Math.Max(0, lL), LegR = Math.Max(0, lR)
        });
    }

    private static Bar? Last(Res r) => r.Bars.Count > 0 ? r.Bars[r.Bars.Count - 1] : null;

    /// <summary>Gắn các điểm gãy (đoạn đỉnh dầm hạ) vào thanh và cộng chiều dài phát sinh.</summary>
    private static void Kink(Bar? bar, BeamGeo g, double x1, double x2, bool legL, bool legR)
    {
        if (bar == null || !g.HasHd) return;
        var ks = g.Kinks(x1, x2);
        if (ks.Count == 0) return;
        bar.Kinks = ks;
        bar.KinkR = legR && !legL;
        bar.Len += (int)Math.Round(g.KinkExtra(x1, x2));
    }

    private static string KSig(BeamGeo g, double x1, double x2)
        => string.Join(",", g.Kinks(x1, x2).Select(k => Calc.I(k[0]) + "/" + Calc.I(k[1]) + "/" + Calc.I(k[2])));

    /// <summary>Tính thép, ván khuôn và bê tông cho một dầm liên tục.</summary>
    public static Res Run(Dictionary<string, double> p, double[] spans)
    {
        var g = new BeamGeo(p, spans);
        var c = g.c;
        var res = new Res { H = g.Ht };
        Func<double, double> I = v => Math.Round(v);
        var lenTop = g.xe - g.xs - g.EndIn(true, 0) - g.EndIn(false, 0);
        var lenBot = g.xe - g.xs - g.EndIn(true, 1) - g.EndIn(false, 1);

        // thép chủ trên chạy suốt
        var legL = g.CantL ? g.InHL : g.KeoL > 0 ? 0 : NeoL(p, g, 0);
        var legR = g.CantR ? g.InHR : g.KeoR > 0 ? 0 : NeoR(p, g, 0);
        // Top through-bar length adds KeoL/KeoR plus the end inset when the bar continues past the
        // beam ends.
        res.Bars.Add(Calc.Bar("d1", "Thép chủ trên chạy suốt", p["dTop"], "Un",
            new[] { legL, lenTop + (g.KeoL > 0 ? g.KeoL + g.EndIn(true, 0) : 0) + (g.KeoR > 0 ? g.KeoR + g.EndIn(false, 0) : 0), legR },
            p["nTop"], Calc.LabN(p["nTop"], p["dTop"])));
        AddRun(res, Last(res), "d1", 0, true, true, p["dTop"], p["nTop"],
            g.KeoL > 0 ? g.xs - g.KeoL : g.xs + g.EndIn(true, 0), g.KeoR > 0 ? g.xe + g.KeoR : g.xe - g.EndIn(false, 0), legL, legR);
        Kink(Last(res), g, res.Runs[res.Runs.Count - 1].X1, res.Runs[res.Runs.Count - 1].X2, legL > 0, legR > 0);

        // thép chủ dưới
        if (g.SameH && !g.PerSpanBot)
        {
            var bl = g.CantL ? g.InHL : BotL(p, g);
            var br = g.CantR ? g.InHR : BotR(p, g);
            res.Bars.Add(Calc.Bar("d2", "Thép chủ dưới chạy suốt", p["dBot"], "U", new[] { bl, lenBot, br }, p["nBot"], Calc.LabN(p["nBot"], p["dBot"])));
            AddRun(res, Last(res), "d2", 5, false, true, p["dBot"], p["nBot"], g.xs + g.EndIn(true, 1), g.xe - g.EndIn(false, 1), bl, br);
            for (var i = 0; i < g.N; i++) res.At["bot" + i] = res.Bars[res.Bars.Count - 1];
        }
        else
        {
            // nhịp kề cùng thép dưới, gối hẹp hơn hai đoạn nối chồng: gộp thành một thanh
            var grpN = new List<int[]>();
            for (var i = 0; i < g.N; i++)
            {
                // Adjacent spans merge into one bottom bar when lapping is on, heights match,
                // count and diameter agree and the column is narrower than two laps plus 120 mm,
                // since both laps would overlap.
                var join = i > 0 && g.BotNeo > 0 && g.SameH
                    && Math.Abs(g.BN[i] - g.BN[i - 1]) < 0.5 && Math.Abs(g.BD[i] - g.BD[i - 1]) < 0.5
                    && g.ColW(i) < 2 * g.BotNeo * g.BD[i] + 120;
                if (join) grpN[grpN.Count - 1][1] = i;
                else grpN.Add(new[] { i, i });
            }
            var lens = new List<double[]>(); // {bẻ trái, dài thẳng, bẻ phải, x đầu, x cuối}
            foreach (var gr in grpN)
            {
                SpanBot(p, g, gr[0], out var x1, out _, out var l1, out _);
                SpanBot(p, g, gr[1], out _, out var x2, out _, out var l2);
                lens.Add(new[] { l1, x2 - x1, l2, x1, x2 });
            }
            var first = true;
            // Groups with equal rounded legs, length, count and diameter share one schedule bar;
            // its quantity is groups × bars per span.
            foreach (var grp in Enumerable.Range(0, grpN.Count).GroupBy(k => I(lens[k][0]) + "|" + I(lens[k][1]) + "|" + I(lens[k][2]) + "|" + I(g.BN[grpN[k][0]]) + "|" + I(g.BD[grpN[k][0]])))
            {
                var ln = lens[grp.First()];
                var s0 = grpN[grp.First()][0];
                // The first group keeps key "d2" so it receives mark 1; later ones encode length
                // and diameter to stay distinct.
                var key = first ? "d2" : "d2" + I(ln[1]) + "x" + I(g.BD[s0]);
                res.Bars.Add(Calc.Bar(key, "Thép chủ dưới theo nhịp", g.BD[s0], "U", new[] { ln[0], ln[1], ln[2] }, grp.Count() * g.BN[s0], Calc.LabN(g.BN[s0], g.BD[s0])));
                foreach (var k in grp)
                {
                    for (var i = grpN[k][0]; i <= grpN[k][1]; i++) res.At["bot" + i] = res.Bars[res.Bars.Count - 1];
                    AddRun(res, Last(res), "bot" + grpN[k][0], 5, false, true, g.BD[s0], g.BN[s0], lens[k][3], lens[k][4], lens[k][0], lens[k][2]);
                }
                first = false;
            }
        }

        var extras = BeamExtra.Of(p);
        var hasExtra = extras.Count > 0;

        // thép mũ gối (khi không có thép bổ sung riêng)
        if (p["nG1"] > 0 && !hasExtra)
        {
            var supLens = new List<double[]>(); // {bẻ, dài thẳng}
            var pos = new List<double[]>();     // {x1, x2, bẻ trái, bẻ phải}
            for (var k = 0; k <= g.N; k++)
            {
                var inL = g.EndIn(true, 2);
                var inR = g.EndIn(false, 2);
                // Interior support bars reach kG times each clear span beyond the column face.
                var left = k == 0 ? (g.CantL ? g.cL - inL : g.ColW(0) - inL) : p["kG"] * g.Ln(k - 1) + g.CL[k];
                var right = k == g.N ? (g.CantR ? g.cR - inR : g.ColW(g.N) - inR) : p["kG"] * g.Ln(k) + g.CR[k];
                if (k == 0 && !g.CantL)
                {
                    supLens.Add(new[] { NeoL(p, g, 2), right + g.CL[0] - inL });
                    pos.Add(new[] { g.Ax[0] - g.CL[0] + inL, g.Ax[0] + right, supLens[k][0], 0d });
                }
                else if (k == g.N && !g.CantR)
                {
                    supLens.Add(new[] { NeoR(p, g, 2), left + g.CR[g.N] - inR });
                    pos.Add(new[] { g.Ax[k] - left, g.Ax[k] + g.CR[k] - inR, 0d, supLens[k][0] });
                }
                else
                {
                    supLens.Add(new[] { 0d, left + right });
                    pos.Add(new[] { g.Ax[k] - left, g.Ax[k] + right, 0d, 0d });
                }
            }
            // The kink signature keeps bars with equal length but different dropped-top bends in
            // separate marks.
            foreach (var grp in Enumerable.Range(0, supLens.Count).GroupBy(k => I(supLens[k][0]) + "|" + I(supLens[k][1]) + "|" + KSig(g, pos[k][0], pos[k][1])))
            {
                var ln = supLens[grp.First()];
                var n = grp.Count() * (int)p["nG1"];
                if (ln[0] > 0)
                    res.Bars.Add(Calc.Bar("g" + res.Bars.Count, "Thép mũ gối biên", p["dG1"], "L", new[] { ln[1], ln[0] }, n, Calc.LabN(p["nG1"], p["dG1"])));
                else
                    res.Bars.Add(Calc.Bar("g" + res.Bars.Count, "Thép mũ gối giữa", p["dG1"], "I", new[] { ln[1] }, n, Calc.LabN(p["nG1"], p["dG1"])));
                var ps = pos[grp.First()];
                Kink(Last(res), g, ps[0], ps[1], ps[2] > 0, ps[3] > 0);
                foreach (var k in grp)
                {
                    res.At["sup" + k] = res.Bars[res.Bars.Count - 1];
                    AddRun(res, Last(res), "sup" + k, 1, true, true, p["dG1"], p["nG1"], pos[k][0], pos[k][1], pos[k][2], pos[k][3]);
                }
            }
        }

        // thép gia cường nhịp (khi không có thép bổ sung riêng)
        if (p["nN1"] > 0 && !hasExtra)
        {
            foreach (var grp in Enumerable.Range(0, g.N).GroupBy(i => I(p["kN"] * g.Ln(i))))
            {
                res.Bars.Add(Calc.Bar("n" + res.Bars.Count, "Thép gia cường nhịp", p["dN1"], "I", new[] { grp.Key }, grp.Count() * p["nN1"], Calc.LabN(p["nN1"], p["dN1"])));
                foreach (var i in grp)
                {
                    res.At["n" + i] = res.Bars[res.Bars.Count - 1];
                    var mid = (g.FaceL(i) + g.FaceR(i)) / 2;
                    var half = p["kN"] * g.Ln(i) / 2;
                    AddRun(res, Last(res), "n" + i, 4, false, true, p["dN1"], p["nN1"], mid - half, mid + half, 0, 0);
                }
            }
        }

        // thép bổ sung: gộp các thanh cùng hình dạng
        var extraBars = new Dictionary<string, Bar>();
        foreach (var e in extras)
        {
            ExtraEnds(e, p, g, out var x1, out var x2, out var eL, out var eR);
            var len = x2 - x1;
            // Extra bars shorter than 50 mm after clipping are not scheduled.
            if (len < 50) continue;
            string shape;
            double[] dims;
            if (eL > 0 && eR > 0) { shape = e.Top ? "Un" : "U"; dims = new[] { eL, len, eR }; }
            else if (eL > 0 || eR > 0) { shape = "L"; dims = new[] { len, eL + eR }; }
            else { shape = "I"; dims = new[] { len }; }
            // Only top bars follow dropped-top kinks, so only they carry the kink signature.
            var sig = (e.Top ? "T" : "B") + "|" + e.N + "|" + I(e.D) + "|" + shape + "|"
                + string.Join(",", dims.Select(v => I(v))) + (e.Top ? "|" + KSig(g, x1, x2) : "");
            if (extraBars.TryGetValue(sig, out var bar)) bar.N += e.N;
            else
            {
                bar = Calc.Bar("bs" + (e.Top ? "t" : "b") + res.Bars.Count, e.Top ? "Thép bổ sung lớp trên" : "Thép bổ sung lớp dưới", e.D, shape, dims, e.N, Calc.LabN(e.N, e.D));
                res.Bars.Add(bar);
                extraBars[sig] = bar;
                if (e.Top) Kink(bar, g, x1, x2, eL > 0, eR > 0);
            }
            res.At[e.Key] = bar;
            AddRun(res, bar, e.Key, e.Top ? (e.Lay == 2 ? 2 : 1) : 4, e.Top, true, e.D, e.N, x1, x2, eL, eR);
        }

        // thép vai bò
        var vbX = new Dictionary<Bar, double>();
        var vbBars = new Dictionary<string, Bar>();
        foreach (var vb in g.Vb)
        {
            var path = g.VbPath(vb);
            var slope = Math.Sqrt(Math.Pow(path[2][0] - path[1][0], 2) + Math.Pow(path[1][1] - path[2][1], 2));
            var dims = new[] { path[1][0] - path[0][0], slope, vb.W, slope, path[5][0] - path[4][0] };
            var sig = I(vb.D) + "|" + string.Join(",", dims.Select(v => I(v)));
            if (vbBars.TryGetValue(sig, out var bar)) bar.N += vb.N;
            else
            {
                bar = Calc.Bar("vb" + res.Bars.Count, "Thép vai bò", vb.D, "Vb", dims, vb.N, Calc.LabN(vb.N, vb.D));
                res.Bars.Add(bar);
                vbBars[sig] = bar;
                vbX[bar] = vb.X;
            }
            res.At["vb" + vb.I] = bar;
        }

        // thép giá và đai móc giữ thép giá
        var giaH = Ctx.G("kcGiaH");
        var giaSpans = GiaSpans(g, giaH);
        Func<int, bool> hasGia = i => giaH <= 0 || g.Hi(i) >= giaH - 0.5;
        if (p["nGia"] > 0 && p.TryGetValue("daiGia", out var sGia) && sGia > 0 && giaSpans.Count > 0)
        {
            // Hanger bars sit two per row, so count rounds up, e.g. 3 bars give 2 rows.
            var perRow = (int)Math.Ceiling(p["nGia"] / 2);
            var cnt = 0;
            for (var i = 0; i < g.N; i++)
                if (hasGia(i)) cnt += (int)Math.Floor(Math.Max(0, g.Ln(i) - 100) / sGia + 1e-6) + 1;
            if (g.CantL && hasGia(0)) cnt += (int)Math.Floor(Math.Max(0, g.cL - g.CL[0] - 80) / sGia + 1e-6) + 1;
            if (g.CantR && hasGia(g.N - 1)) cnt += (int)Math.Floor(Math.Max(0, g.cR - g.CR[g.N] - 80) / sGia + 1e-6) + 1;
            res.Bars.Add(Calc.Bar("tg", "Thép đai móc giữ thép giá", p["dd"], "S", new[] { g.b - 2 * c }, cnt * perRow, "Ø" + I(p["dd"]) + "a" + I(sGia)));
        }
        if (p["nGia"] > 0 && giaH > 0)
        {
            var byLen = new Dictionary<double, Bar>();
            foreach (var sp in giaSpans)
            {
                // Erection bars start 60 mm into an interior column or at the end inset.
                var x1 = sp[0] == 0 ? g.xs + g.EndIn(true, 0) : g.Ax[sp[0]] - g.CL[sp[0]] + 60;
                var x2 = sp[1] == g.N - 1 ? g.xe - g.EndIn(false, 0) : g.Ax[sp[1] + 1] + g.CR[sp[1] + 1] - 60;
                var key = I(x2 - x1);
                if (byLen.TryGetValue(key, out var bar)) bar.N += (int)Math.Round(p["nGia"]);
                else
                {
                    bar = Calc.Bar(byLen.Count == 0 ? "gi" : "gi" + byLen.Count, "Thép giá", p["dGia"], "I", new[] { x2 - x1 }, p["nGia"], Calc.LabN(p["nGia"], p["dGia"]));
                    res.Bars.Add(bar);
                    byLen[key] = bar;
                }
                AddRun(res, bar, "gi", 3, true, true, p["dGia"], p["nGia"], x1, x2, 0, 0);
            }
        }
        else if (p["nGia"] > 0)
        {
            res.Bars.Add(Calc.Bar("gi", "Thép giá", p["dGia"], "I", new[] { lenTop }, p["nGia"], Calc.LabN(p["nGia"], p["dGia"])));
            AddRun(res, Last(res), "gi", 3, true, true, p["dGia"], p["nGia"], g.xs + g.EndIn(true, 0), g.xe - g.EndIn(false, 0), 0, 0);
        }

        // thép đai theo chiều cao
        var stByH = new SortedDictionary<double, int>();
        var stX = new Dictionary<double, double>();
        Action<double, int> addSt = (hh, n) => { stByH.TryGetValue(hh, out var cur); stByH[hh] = cur + n; };
        Action<int, IEnumerable<double>> addSpan = (i, xs0) =>
        {
            var ks = xs0.ToList();
            // Adding zero keeps the span depth as a stirrup height even with no stirrups.
            if (ks.Count == 0) addSt(g.Hi(i), 0);
            foreach (var x in ks)
            {
                // Stirrup height follows the local depth, reduced where the top is dropped.
                var hh = g.Hi(i) - g.Dz(x);
                addSt(hh, 1);
                // The smallest x per height is kept for position-based marking.
                if (!stX.TryGetValue(hh, out var x0) || x < x0) stX[hh] = x;
            }
        };
        for (var i = 0; i < g.N; i++) addSpan(i, Stirrups(g, p, i));
        if (g.CantL) addSpan(0, Stirrups(g.xs, -g.CL[0], p["s1"], p["s1"], true));
        if (g.CantR) addSpan(g.N - 1, Stirrups(g.Total + g.CR[g.N], g.xe, p["s1"], p["s1"], true));
        var stLab = "Ø" + I(p["dd"]) + "a" + I(p["s1"]) + "/a" + I(p["s2"]);
        var single = stByH.Count == 1;
        var stirX = new Dictionary<Bar, double>();
        foreach (var kv in stByH)
        {
            // With a single height the key and label carry no height suffix.
            var hTxt = single ? "" : " (h=" + I(kv.Key) + ")";
            var key = single ? "st" : "st" + I(kv.Key);
            if ((int)p["nh"] == 1)
                res.Bars.Add(Calc.Bar(key, "Thép đai dầm (1 nhánh)" + hTxt, p["dd"], "S", new[] { kv.Key - c - g.CT }, kv.Value, stLab));
            else
                res.Bars.Add(Calc.Bar(key, "Thép đai dầm" + hTxt, p["dd"], "O", new[] { g.b - 2 * c, kv.Key - c - g.CT }, kv.Value, stLab));
            for (var i = 0; i < g.N; i++)
                if (Math.Abs(g.Hi(i) - kv.Key) < 0.5) res.At["st" + i] = res.Bars[res.Bars.Count - 1];
            res.At["sth" + I(kv.Key)] = res.Bars[res.Bars.Count - 1];
            if (stX.TryGetValue(kv.Key, out var x0)) stirX[res.Bars[res.Bars.Count - 1]] = x0;
            if ((int)p["nh"] == 4)
                res.Bars.Add(Calc.Bar(single ? "st2" : "st2" + I(kv.Key), "Thép đai trong" + hTxt, p["dd"], "O", new[] { (g.b - 2 * c) / 3 + p["dTop"], kv.Key - c - g.CT }, kv.Value, stLab));
        }

        // thép đai gia cường
        var gc = GcPos(p, g);
        if (gc.Count > 0)
        {
            var gcByH = new SortedDictionary<double, int>();
            var gcX = new Dictionary<double, double>();
            foreach (var q in gc)
            {
                var hh = g.Hi((int)q[1]) - g.Dz(q[0]);
                if (!gcX.TryGetValue(hh, out var x0) || q[0] < x0) gcX[hh] = q[0];
                gcByH.TryGetValue(hh, out var cur);
                gcByH[hh] = cur + 1;
            }
            var gcLab = "Ø" + I(p["dd"]) + "a" + I(GcStep(p["dd"]));
            foreach (var kv in gcByH)
            {
                var key = gcByH.Count != 1 ? "dg" + I(kv.Key) : "dg";
                var hTxt = gcByH.Count != 1 ? " (h=" + I(kv.Key) + ")" : "";
                if ((int)p["nh"] == 1)
                    res.Bars.Add(Calc.Bar(key, "Thép đai gia cường (1 nhánh)" + hTxt, p["dd"], "S", new[] { kv.Key - c - g.CT }, kv.Value, gcLab));
                else
                    res.Bars.Add(Calc.Bar(key, "Thép đai gia cường" + hTxt, p["dd"], "O", new[] { g.b - 2 * c, kv.Key - c - g.CT }, kv.Value, gcLab));
                for (var i = 0; i < g.N; i++)
                    if (Math.Abs(g.Hi(i) - kv.Key) < 0.5) res.At["dg" + i] = res.Bars[res.Bars.Count - 1];
                res.At["dgh" + I(kv.Key)] = res.Bars[res.Bars.Count - 1];
                stirX[res.Bars[res.Bars.Count - 1]] = gcX[kv.Key];
            }
        }

        // bê tông và ván khuôn theo chiều cao dầm
        var lnByH = new SortedDictionary<double, double>();
        Action<double, double> addLn = (hh, l) => { lnByH.TryGetValue(hh, out var cur); lnByH[hh] = cur + l; };
        for (var i = 0; i < g.N; i++) addLn(g.Hi(i), g.Ln(i));
        if (g.CantL) addLn(g.Hi(0), g.cL - g.CL[0]);
        if (g.CantR) addLn(g.Hi(g.N - 1), g.cR - g.CR[g.N]);
        var total = lnByH.Values.Sum();
        foreach (var kv in lnByH)
        {
            // Concrete and inner forms exclude the slab thickness; the outer face of an edge beam
            // uses the full depth.
            var hNet = kv.Key - g.hs;
            res.Parts.Add(new Part
            {
                Code = "BTD",
                Name = "Dầm " + I(g.b) + "x" + I(kv.Key) + (g.hs > 0 ? " (trừ sàn " + I(g.hs) + ")" : "") + ", dài thông thủy",
                Dims = new double?[] { kv.Value / 1000, g.b / 1000, hNet / 1000 }
            });
            if (g.Edge)
            {
                res.Parts.Add(new Part { Code = "VKD", Name = "Thành trong dầm biên h=" + I(kv.Key) + " (dưới sàn)", Dims = new double?[] { kv.Value / 1000, null, hNet / 1000 } });
                res.Parts.Add(new Part { Code = "VKD", Name = "Thành ngoài dầm biên h=" + I(kv.Key) + " (cao đủ h)", Dims = new double?[] { kv.Value / 1000, null, kv.Key / 1000 } });
            }
            else
            {
                res.Parts.Add(new Part { Code = "VKD", Name = "Thành dầm h=" + I(kv.Key) + " (2 bên)", Dims = new double?[] { 2 * kv.Value / 1000, null, hNet / 1000 } });
            }
        }
        res.Parts.Add(new Part { Code = "VKD", Name = "Đáy dầm", Dims = new double?[] { total / 1000, g.b / 1000, null } });
        if (g.CantL || g.CantR)
            res.Parts.Add(new Part { Code = "VKD", Name = "Đầu công xôn", V = ((g.CantL ? g.Hi(0) : 0) + (g.CantR ? g.Hi(g.N - 1) : 0)) * g.b / 1e6 });
        foreach (var hd in g.Hd)
        {
            var len = 0d;
            for (var i = 0; i < g.N; i++)
                len += Math.Max(0, Math.Min(hd[1], g.FaceR(i)) - Math.Max(hd[0], g.FaceL(i)));
            if (g.CantL) len += Math.Max(0, Math.Min(hd[1], g.Ax[0] - g.CL[0]) - Math.Max(hd[0], g.xs));
            if (g.CantR) len += Math.Max(0, Math.Min(hd[1], g.xe) - Math.Max(hd[0], g.Total + g.CR[g.N]));
            if (len < 1) continue;
            res.Parts.Add(new Part { Code = "BTD", Name = "Trừ đỉnh dầm hạ " + I(hd[2]) + " (dài " + I(len) + ")", Dims = new double?[] { -len / 1000, g.b / 1000, hd[2] / 1000 } });
            res.Parts.Add(new Part { Code = "VKD", Name = "Trừ thành dầm đoạn đỉnh hạ " + I(hd[2]) + " (2 bên)", Dims = new double?[] { -2 * len / 1000, null, hd[2] / 1000 } });
        }

        res.Wing = g.N;
        // Laps are fixed only when kcMoiNoi is on and no lap mode is set; Apply runs regardless.
        if (Ctx.G("kcMoiNoi") > 0 && BeamLap.Mode <= 0) BeamLap.FixLaps(g, res);
        BeamLap.Apply(g, res);
        var done = Calc.Done(res);
        // soHieuD switches to sequential numeric marks ordered by group and position.
        if (Ctx.G("soHieuD") > 0.5)
        {
            MarkSeq(done, g, extras, g.HasHd ? stirX : null, vbX);
            BeamLap.Expand(done);
            return done;
        }

        // số hiệu theo nhóm: 1x dưới, 2x trên, 3x thép giá, chữ cái cho đai
        char botNext = 'A', topNext = 'A', stNext = 'A';
        foreach (var bar in done.Bars)
        {
            var key = bar.Key ?? "";
            if (key == "d1") bar.Mark = "2";
            else if (key == "d2") bar.Mark = "1";
            else if (key.StartsWith("gi")) bar.Mark = key == "gi" ? "3" : "3" + (char)('A' + int.Parse(key.Substring(2)) - 1);
            else if (key.StartsWith("bst")) bar.Mark = "2" + topNext++;
            else if (key.StartsWith("bsb")) bar.Mark = "1" + botNext++;
            else if (key.StartsWith("d2") || key.StartsWith("n")) bar.Mark = "1" + botNext++;
            else if (key.StartsWith("g")) bar.Mark = "2" + topNext++;
            else if (key.StartsWith("st")) bar.Mark = (stNext++).ToString();
        }
        BeamLap.Expand(done);
        return done;
    }

    /// <summary>Đánh số hiệu liên tục theo nhóm thép, rồi theo vị trí x đầu tiên xuất hiện.</summary>
    private static void MarkSeq(Res res, BeamGeo g, List<BeamExtra> extras, Dictionary<Bar, double>? sx = null, Dictionary<Bar, double>? vx = null)
    {
        var xOf = new Dictionary<Bar, double>();
        if (sx != null) foreach (var kv in sx) xOf[kv.Key] = kv.Value;
        if (vx != null) foreach (var kv in vx) xOf[kv.Key] = kv.Value;
        foreach (var kv in res.At)
        {
            var key = kv.Key;
            double x;
            if (key.StartsWith("bs") && int.TryParse(key.Substring(2), out var i))
            {
                var e = extras.FirstOrDefault(q => q.I == i);
                x = e != null ? e.A : 0;
            }
            else if (key.StartsWith("sup") && int.TryParse(key.Substring(3), out i))
                x = g.Ax[Math.Min(i, g.N)];
            else if ((key.StartsWith("n") || key.StartsWith("bot") || key.StartsWith("st")) && int.TryParse(key.TrimStart('n', 'b', 'o', 't', 's'), out i))
                x = g.Ax[Math.Min(i, g.N)];
            else
                continue;
            // Each bar takes the smallest x of all places it is used.
            if (!xOf.TryGetValue(kv.Value, out var x0) || x < x0) xOf[kv.Value] = x;
        }
        Func<Bar, int> grp = b =>
        {
            var k = b.Key ?? "";
            if (k.StartsWith("d2")) return 0;
            if (k.StartsWith("bsb") || k.StartsWith("n")) return 1;
            if (k == "d1") return 2;
            if (k.StartsWith("bst") || (k.StartsWith("g") && !k.StartsWith("gi"))) return 3;
            if (k.StartsWith("gi")) return 4;
            if (k.StartsWith("vb")) return 4;
            if (k == "tg") return 7;
            // Reinforcing stirrups get their own group only when stirrup positions were passed,
            // i.e. with dropped tops.
            if (sx != null && k.StartsWith("dg")) return 6;
            return 5;
        };
        // Ties on x fall back to the previous No, so the order is stable across runs.
        var list = res.Bars.OrderBy(grp).ThenBy(b => xOf.TryGetValue(b, out var bx) ? bx : 0).ThenBy(b => b.No).ToList();
        var no = 1;
        foreach (var b in list)
        {
            b.Mark = no.ToString();
            b.No = no++;
        }
        res.Bars = list;
    }
}
