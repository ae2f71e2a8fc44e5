using System.Globalization;
using System.Text.RegularExpressions;

namespace TorvoLia;

/// <summary>Furniture-placement solver for rooms. Pieces sit against interior faces and keep clear
///  of openings (doors / windows).</summary>
public static partial class Furnish
{
    // Tolerance (mm) used when testing a piece's span against a door.
    private const double RG = 50;

    /// <summary>Free spans along a side's band (depth from the interior face).</summary>
    internal static List<double[]> FreeBand(Room r, int s, double depth, bool noWin = false, double margin = 50)
    {
        var f = Free(r, s, noWin, margin);
        // The band spans the whole side, centred at half its length, from the interior face out to
        // `depth`, so only doors reaching into that strip cut the free spans.
        R2 band = WallRect(r, s, r.Len(s) / 2, r.Len(s), 0, depth);
        foreach (var d in DoorZones(r))
            if (band.Hit(d, 1))
            {
                double a0, a1;
                // Convert the door zone into distances along side s measured from that side's
                // start, so sides 2 and 3 run backwards: a door at U 3000..3900 in a room whose U1
                // is 5000 gives 1100..2000 on side 2.
                switch (s)
                {
                    case 0:
                        a0 = d.U0 - r.U0;
                        a1 = d.U1 - r.U0;
                        break;

                    case 1:
                        a0 = d.V0 - r.V0;
                        a1 = d.V1 - r.V0;
                        break;

                    case 2:
                        a0 = r.U1 - d.U1;
                        a1 = r.U1 - d.U0;
                        break;

                    default:
                        a0 = r.V1 - d.V1;
                        a1 = r.V1 - d.V0;
                        break;
                }

                var nf = new List<double[]>();
                foreach (var q in f)
                {
                    // Skip the span when it stays at least 10 mm clear of the door on both ends;
                    // for the parts that overlap, only the pieces outside the door span widened by
                    // 10 mm survive.
                    if (a1 + 10 <= q[0] || a0 - 10 >= q[1])
                    {
                        nf.Add(q);
                        continue;
                    }

                    if (a0 - 10 > q[0])
                        nf.Add(new[] { q[0], a0 - 10 });
                    if (a1 + 10 < q[1])
                        nf.Add(new[] { a1 + 10, q[1] });
                }

                f = nf;
            }

        // Leftovers of 200 mm or less are dropped, so a door cut can remove a span outright and
        // the result may be empty.
        return f.Where(p => p[1] - p[0] > 200).ToList();
    }

    internal static bool WinOn(Room r, int s, double a, double b)
        => r.Ops.Any(o => o.Win && o.Side == s && o.T0 < b && o.T1 > a);

    /// <summary>A door opening on the room side facing `box`.</summary>
    internal static bool DoorFacing(Room r, R2 box, int s)
    {
        // A piece against side s faces the opposite wall, (s + 2) % 4; e.g. a bed on side 0 checks
        // doors on side 2.
        foreach (var d in r.Ops.Where(x => x.Door == true && x.Side == (s + 2) % 4))
        {
            R2 zone = WallRect(r, d.Side, (d.T0 + d.T1) / 2, d.T1 - d.T0, 0, 10);
            // Overlap along the wall must exceed RG on each edge, so a piece that only grazes a
            // door by up to 50 mm does not count as facing it.
            if (s % 2 == 0 ? (zone.U0 < box.U1 - RG && box.U0 < zone.U1 - RG) : (zone.V0 < box.V1 - RG && box.V0 < zone.V1 - RG))
                return true;
        }

        return false;
    }

    // ---------- "fixed model" honoring ----------

    /// <summary>Library keys whose model the user fixed through the options.</summary>
    public static List<string> LockedKeys(Opts o)
    {
        var k = new List<string>();
        if (o.Bed >= 0)
            k.Add("GIUONG");
        if (o.Sofa > 0)
            k.Add("SOFA");
        if (o.Table > 0)
            k.Add("BAN_TRA");
        if (o.Arm >= 2)
            k.Add("GHE_DON");
        if (o.Seats > 0)
        {
            k.Add("BAN_AN");
            k.Add("BANAN");
            k.Add("GHE_AN");
            k.Add("GHEAN");
        }

        if (o.BathMode > 0)
        {
            k.Add("BON_TAM");
            k.Add("SEN");
            k.Add("KHUTAM");
            k.Add("VACHTAM");
            k.Add("VACHLUA");
        }

        return k;
    }

    private static bool IsKey(Spec sp, IEnumerable<string> keys)
        => sp != null && sp.Key != null && keys.Any(k => sp.Key.StartsWith(k, StringComparison.Ordinal));

    /// <summary>Signature of the layout's non-parametric pieces (TV excluded) and of the pieces
    ///  matching a locked key. Null when no key is locked.</summary>
    public static string ModelSig(Layout l, Opts o)
    {
        var lk = LockedKeys(o);
        if (lk.Count == 0)
            return null;
        // Parametric pieces are keyed by size rounded to 50 mm steps (1600 → 32), library pieces
        // by name; sorting makes the signature independent of item order, so equal layouts compare
        // equal.
        return string.Join(";", l.Items.Where(p => p.S != null && ((p.S.Param == null && p.S.Key != "TV") || IsKey(p.S, lk))).Select(p => p.S.Param != null
            ? p.S.Key + "|" + Math.Round(p.S.W / 50) + "x" + Math.Round(p.S.D / 50)
            : p.S.Key + "|" + p.S.Name).OrderBy(x => x, StringComparer.Ordinal));
    }

    /// <summary>True when this layout already contains every library model requested by `o`.</summary>
    public static bool HasLocked(Layout l, Opts o)
    {
        Func<string, bool> has = k => l.Items.Any(p => IsKey(p.S, new[] { k }));
        if (o.Bed >= 0 && !has("GIUONG"))
            return false;
        if (o.Sofa > 0 && !has("SOFA"))
            return false;
        if (o.Table > 0 && !has("BAN_TRA"))
            return false;
        if (o.Arm >= 2 && !has("GHE_DON"))
            return false;
        // Dining chairs must match the requested count exactly, not just be present.
        if (o.Seats > 0 && l.Items.Count(p => IsKey(p.S, new[] { "GHE_AN", "GHEAN" })) != o.Seats)
            return false;
        // Mode 1 wants a shower area with no screen; mode 2 accepts any screen or a shower head;
        // mode 3 needs a tub.
        if (o.BathMode == 1 && (!has("KHUTAM") || has("VACHTAM") || has("VACHLUA")))
            return false;
        if (o.BathMode == 2 && !(has("VACHTAM") || has("VACHLUA") || has("SEN")))
            return false;
        if (o.BathMode == 3 && !has("BON_TAM"))
            return false;
        return true;
    }

    /// <summary>Usable area (m²): U×V gross × rectness, the room's true shape.</summary>
    public static double AreaM2(Room r)
        => (r.U1 - r.U0) * (r.V1 - r.V0) * Math.Max(0.5, Math.Min(1.0, r.Rectness)) / 1e6;
    /// <summary>Smallest footprint edge — a room's real breadth is its narrow passage.</summary>
    public static double MinDim(Room r) => Math.Min(r.U1 - r.U0, r.V1 - r.V0);

    /// <summary>Single / double / … beds from the user catalogue, by mattress width (user data wins).</summary>
    public static List<Spec> BedList(Database db)
    {
        var l = LibSpecs(db, "GIUONG_DON").OrderBy(b => b.W).ToList();
        // Without user single beds, two parametric singles (1200 and 1400 wide, 2000 long) stand
        // in; double beds are added only from the catalogue.
        if (l.Count == 0)
            l = new List<Spec>
            {
                Param(db, "GIUONGDON", 1200, 2000),
                Param(db, "GIUONGDON", 1400, 2000)
            };
        l.AddRange(LibSpecs(db, "GIUONG_DOI").OrderBy(b => b.W));
        return l;
    }

    /// <summary>Real mattress width of a bed, from its `rong_nem` property (falls back to block width).</summary>
    public static double BedSize(Spec b)
    {
        Match m = b.Props == null ? null : Regex.Match(Ids.Plain(b.Props).ToUpperInvariant(), @"RONG NEM\s*=\s*(\d+(?:\.\d+)?)");
        // Falls back to the block width when there are no properties, no match, or the number does
        // not parse.
        return m is { Success: true } && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : b.W;
    }

    private static Pl Place(Room r, Spec s, int side, double t, double off = 0)
        => new() { S = s, Side = side, T = t, Off = off, Box = WallRect(r, side, t, s.W, off, s.D) };

    /// <summary>Inside the room, not across an opening when near the wall, clear of every placed
    ///  piece and of the keep-clear zones.</summary>
    private static bool Ok(Room r, Pl p, IEnumerable<Pl> others, List<R2> keep)
    {
        if (!Inside(r, p.Box))
            return false;
        // Pieces set 100 mm or more off the wall may stand in front of an opening; closer ones may
        // not overlap it by more than 1 mm.
        if (p.Off < 100 && OnOpen(r, p))
            return false;
        if (others.Any(o => o.Box.Hit(p.Box, 1)))
            return false;
        if (keep.Any(z => z.Hit(p.Box, 1)))
            return false;
        return true;
    }

    private static bool OnOpen(Room r, Pl p)
    {
        double a = p.T - p.S.W / 2, b = p.T + p.S.W / 2;
        return r.Ops.Any(o => o.Open && o.Side == p.Side && o.T0 < b - 1 && o.T1 > a + 1);
    }

    internal static string SideName(int s) => s == 2 ? "trên" : s == 1 ? "phải" : s == 0 ? "dưới" : "trái";
    internal static string Mm(double v) => Math.Round(v).ToString(CultureInfo.InvariantCulture);

    /// <summary>Bedroom layouts: the chosen bed, or one bed per mattress width with a preferred width
    ///  from the room's area. The best layout of each tag comes first.</summary>
    public static List<Layout> Bedroom(Database db, Room r, Opts o, List<Spec> beds)
    {
        double area = AreaM2(r);
        // E.g. 10 m² gives 1600; a room narrower than 2700 mm is capped at 1400 whatever its area.
        double want = area < 9 ? 1400 : area < 12 ? 1600 : 1800;
        if (MinDim(r) < 2700)
            want = Math.Min(want, 1400);
        // An out-of-range bed index is treated like no choice, so the automatic set is used.
        bool auto = o.Bed < 0 || o.Bed >= beds.Count;
        var pick = auto
            ? beds.GroupBy(b => Math.Round(BedSize(b) / 100)).Select(g => g.First()).ToList()
            : new List<Spec> { beds[o.Bed] };
        var all = new List<Layout>();
        foreach (var b in pick)
            all.AddRange(BedroomWith(db, r, o, b, area, auto ? want : 0));
        var top = Top(all, 100000);
        var firsts = top.GroupBy(l => l.Tag).Select(g => g.First()).ToList();
        // The best layout of each tag is listed first, then the rest in rank order, capped at
        // o.Max or 6.
        return firsts.Concat(top.Where(l => !firsts.Contains(l))).Take(o.Max > 0 ? o.Max : 6).ToList();
    }
}
