/*
 * Supplies the hatch material catalogue for an ACadSharp drawing tool. Material numbers 0–6 are
 * basic materials, named by MatNames and MatLabels and drawn through KtWalls.SetPattern. Numbers
 * from 7 upward index the Floor table of tile, plank and herringbone patterns. Name and Label turn
 * a material number into a pattern name or a Vietnamese display label, with tile sizes read from
 * the digits in the pattern name. DefaultAngle resets the hatch angle when the user moves between
 * the two groups, and Apply writes the chosen pattern onto a Hatch, rotated about a given origin.
 */
using System;
using System.Linq;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

public static class KtPatterns
{
    /// <summary>
    /// Named hatch pattern definition; Apply turns each of its rows into one HatchPattern.Line.
    /// </summary>
    public sealed class Pat
    {
        public readonly string Name;
        /// <summary>
        /// Each row is {line angle in degrees, base X, base Y, offset along the line, offset across
        /// the line, dash lengths...}. Everything from index 5 on becomes the dash list. Apply
        /// rotates indices 1–2 by the hatch angle only, but rotates indices 3–4 by the row's full
        /// line angle.
        /// </summary>
        public readonly double[][] Rows;
        /// <summary>
        /// Keeps the given arrays by reference, so changing an element of Rows later changes every
        /// hatch built from it afterwards.
        /// </summary>
        public Pat(string n, double[][] r) { Name = n; Rows = r; }
    }

    // Danh sách dùng chung
    public static readonly string[] MatNames = { "NONE", "KT-GACH", "KT-BT", "KT-BTCT", "KT-DA", "KT-CHUNG", "SOLID" };

    /// <summary>
    /// Parallel to MatNames by index; both hold 7 entries, and the literal 7 in Count,
    /// DefaultAngle, Name, Label and Apply depends on that length.
    /// </summary>
    public static readonly string[] MatLabels =
    {
        "Không hatch", "Gạch các loại", "Bê tông", "Bê tông cốt thép", "Đá",
        "Ký hiệu chung (không chỉ vật liệu)", "SOLID - tô đặc",
    };

    /// <summary>
    /// Entry i is material number 7 + i, so inserting or reordering entries shifts the material
    /// number of every later pattern.
    /// </summary>
    public static readonly Pat[] Floor =
    {
        new Pat("gachtheque", new[]
        {
            new double[] { 0, 0, 0, 0, 17, 205, -2 },
            new double[] { 0, 0, 15, 0, 17, 205, -2 },
            new double[] { 90, 0, 0, 0, 207, 15, -2 },
            new double[] { 90, 205, 0, 0, 207, 15, -2 },
        }),
        new Pat("30", new[]
        {
            new double[] { 0, 0, 0, 0, 300, 300, 0 },
            new double[] { 90, 0, 0, 0, 300, 300, 0 },
        }),
        new Pat("30x60", new[]
        {
            new double[] { 0, 0, 0, 0, 300, 600, 0 },
            new double[] { 90, 0, 0, 0, 600, 300, 0 },
        }),
        new Pat("30x60alt", new[]
        {
            new double[] { 0, 0, 0, 300, 300, 600, 0 },
            new double[] { 90, 0, 0, 300, 300, 300, -300 },
        }),
        new Pat("40", new[]
        {
            new double[] { 0, 0, 0, 0, 400, 400, 0 },
            new double[] { 90, 0, 0, 0, 400, 400, 0 },
        }),
        new Pat("60", new[]
        {
            new double[] { 0, 0, 0, 0, 600, 600, 0 },
            new double[] { 90, 0, 0, 0, 600, 600, 0 },
        }),
        new Pat("60x60alt", new[]
        {
            new double[] { 0, 0, 0, 0, 1200, 600, 0 },
            new double[] { 0, 0, 600, 0, 1200, 600, 0 },
            new double[] { 90, 0, 0, 600, 300, 600, -600 },
            new double[] { 90, 600, 0, 600, 300, 600, -600 },
        }),
        new Pat("60x120", new[]
        {
            new double[] { 0, 0, 0, 0, 600, 1200, 0 },
            new double[] { 90, 0, 0, 0, 1200, 600, 0 },
        }),
        new Pat("80", new[]
        {
            new double[] { 0, 0, 0, 0, 800, 800, 0 },
            new double[] { 90, 0, 0, 0, 800, 800, 0 },
        }),
        new Pat("100", new[]
        {
            new double[] { 0, 0, 0, 0, 1000, 1000, 0 },
            new double[] { 90, 0, 0, 0, 1000, 1000, 0 },
        }),
        new Pat("bricks", new[]
        {
            new double[] { 0, 0, 0, 0, 160, 205, -15 },
            new double[] { 0, 0, 95, 0, 160, 205, -15 },
            new double[] { 0, 110, 80, 0, 160, 205, -15 },
            new double[] { 0, 110, 175, 0, 160, 205, -15 },
            new double[] { 90, 0, 0, 0, 220, -95, 65 },
            new double[] { 90, -15, 0, 0, 220, -95, 65 },
            new double[] { 90, 110, 80, 0, 220, -95, 65 },
            new double[] { 90, 95, 80, 0, 220, -95, 65 },
        }),
        new Pat("cubic", new[]
        {
            new double[] { 0, 0, 0, 0, 208, 100, -4 },
            new double[] { 0, 0, 108, 0, 208, 100, -4 },
            new double[] { 0, 52, 104, 0, 208, 100, -4 },
            new double[] { 0, 52, 212, 0, 208, 100, -4 },
            new double[] { 90, 0, 0, 0, 104, -108, 100 },
            new double[] { 90, -4, 0, 0, 104, -108, 100 },
            new double[] { 90, 52, 104, 0, 104, -108, 100 },
            new double[] { 90, 48, 104, 0, 104, -108, 100 },
        }),
        new Pat("Herb7x35", new[]
        {
            new double[] { 0, 0, 0, 630, -70, 420, -280 },
            new double[] { 90, 70, 0, 630, 70, 420, -280 },
        }),
        new Pat("Herb9x45", new[]
        {
            new double[] { 0, 0, 0, 810, -90, 540, -360 },
            new double[] { 90, 90, 0, 810, 90, 540, -360 },
        }),
        new Pat("Herb10x50", new[]
        {
            new double[] { 0, 0, 0, 900, -100, 600, -400 },
            new double[] { 90, 100, 0, 900, 100, 600, -400 },
        }),
        new Pat("Herb12x60", new[]
        {
            new double[] { 0, 0, 0, 1080, -120, 720, -480 },
            new double[] { 90, 120, 0, 1080, 120, 720, -480 },
        }),
        new Pat("HL30x30", new[]
        {
            new double[] { 0, 0, 0, 0, 315, 300, -15 },
            new double[] { 0, 0, 300, 0, 315, 300, -15 },
            new double[] { 90, 0, 0, 0, 315, 300, -15 },
            new double[] { 90, 300, 0, 0, 315, 300, -15 },
        }),
        new Pat("HL30x30alt", new[]
        {
            new double[] { 0, 0, 0, 0, 630, 300, -15 },
            new double[] { 0, 0, 300, 0, 630, 300, -15 },
            new double[] { 0, 157.5, 315, 0, 630, 300, -15 },
            new double[] { 0, 157.5, 615, 0, 630, 300, -15 },
            new double[] { 90, 0, 0, 0, 315, 300, -330 },
            new double[] { 90, 300, 0, 0, 315, 300, -330 },
            new double[] { 90, 157.5, 315, 0, 315, 300, -330 },
            new double[] { 90, 457.5, 315, 0, 315, 300, -330 },
        }),
        new Pat("HL30x60alt", new[]
        {
            new double[] { 0, 0, 0, 0, 630, 600, -15 },
            new double[] { 0, 0, 300, 0, 630, 600, -15 },
            new double[] { 0, 307.5, 315, 0, 630, 600, -15 },
            new double[] { 0, 307.5, 615, 0, 630, 600, -15 },
            new double[] { 90, 0, 0, 0, 615, 300, -330 },
            new double[] { 90, 600, 0, 0, 615, 300, -330 },
            new double[] { 90, 307.5, 315, 0, 615, 300, -330 },
            new double[] { 90, 907.5, 315, 0, 615, 300, -330 },
        }),
        new Pat("HL40x40", new[]
        {
            new double[] { 0, 0, 0, 0, 415, 400, -15 },
            new double[] { 0, 0, 400, 0, 415, 400, -15 },
            new double[] { 90, 0, 0, 0, 415, 400, -15 },
            new double[] { 90, 400, 0, 0, 415, 400, -15 },
        }),
        new Pat("HL40x40alt", new[]
        {
            new double[] { 0, 0, 0, 0, 830, 400, -15 },
            new double[] { 0, 0, 400, 0, 830, 400, -15 },
            new double[] { 0, 207.5, 415, 0, 830, 400, -15 },
            new double[] { 0, 207.5, 815, 0, 830, 400, -15 },
            new double[] { 90, 0, 0, 0, 415, 400, -430 },
            new double[] { 90, 400, 0, 0, 415, 400, -430 },
            new double[] { 90, 207.5, 415, 0, 415, 400, -430 },
            new double[] { 90, 607.5, 415, 0, 415, 400, -430 },
        }),
        new Pat("HL60x60alt", new[]
        {
            new double[] { 0, 0, 0, 0, 1240, 600, -20 },
            new double[] { 0, 0, 600, 0, 1240, 600, -20 },
            new double[] { 0, 310, 620, 0, 1240, 600, -20 },
            new double[] { 0, 310, 1220, 0, 1240, 600, -20 },
            new double[] { 90, 0, 0, 0, 620, 600, -640 },
            new double[] { 90, 600, 0, 0, 620, 600, -640 },
            new double[] { 90, 310, 620, 0, 620, 600, -640 },
            new double[] { 90, 910, 620, 0, 620, 600, -640 },
        }),
        new Pat("inax20x235", new[]
        {
            new double[] { 0, 0, 0, 0, 46, 235, -3 },
            new double[] { 0, 0, 26, 0, 46, 235, -3 },
            new double[] { 0, 35.7, 23, 0, 46, 235, -3 },
            new double[] { 0, 35.7, 49, 0, 46, 235, -3 },
            new double[] { 90, 0, 0, 0, 238, -26, 20 },
            new double[] { 90, -3, 0, 0, 238, -26, 20 },
            new double[] { 90, 35.7, 23, 0, 238, -26, 20 },
            new double[] { 90, 32.7, 23, 0, 238, -26, 20 },
        }),
        new Pat("inax40x235", new[]
        {
            new double[] { 0, 0, 0, 0, 43, 235, -3 },
            new double[] { 0, 0, 40, 0, 43, 235, -3 },
            new double[] { 90, 0, 0, 0, 238, 40, -3 },
            new double[] { 90, 235, 0, 0, 238, 40, -3 },
        }),
        new Pat("inax45x95", new[]
        {
            new double[] { 0, 0, 0, 0, 48, 95, -3 },
            new double[] { 0, 0, 45, 0, 48, 95, -3 },
            new double[] { 90, 0, 0, 0, 98, 45, -3 },
            new double[] { 90, 95, 0, 0, 98, 45, -3 },
        }),
        new Pat("inax45x145", new[]
        {
            new double[] { 0, 0, 0, 0, 48, 145, -3 },
            new double[] { 0, 0, 45, 0, 48, 145, -3 },
            new double[] { 90, 0, 0, 0, 148, 45, -3 },
            new double[] { 90, 145, 0, 0, 148, 45, -3 },
        }),
        new Pat("lamgo1", new[]
        {
            new double[] { 0, 0, 0, 0, 40, 20000, 0 },
            new double[] { 0, 0, 30, 0, 40, 20000, 0 },
        }),
        new Pat("lamgo2", new[]
        {
            new double[] { 0, 0, 0, 0, 110, 20000, 0 },
            new double[] { 0, 0, 100, 0, 110, 20000, 0 },
        }),
        new Pat("lamgo3", new[]
        {
            new double[] { 0, 0, 0, 0, 60, 20000, 0 },
            new double[] { 0, 0, 40, 0, 60, 20000, 0 },
        }),
        new Pat("Plankgeneral", new[]
        {
            new double[] { 0, 0, 0, 0, 480, 1200, 0 },
            new double[] { 0, 300, 120, 0, 480, 1200, 0 },
            new double[] { 0, 600, 240, 0, 480, 1200, 0 },
            new double[] { 0, 900, 360, 0, 480, 1200, 0 },
            new double[] { 90, 0, 0, 0, 1200, 120, -360 },
            new double[] { 90, 300, 120, 0, 1200, 120, -360 },
            new double[] { 90, 600, 240, 0, 1200, 120, -360 },
            new double[] { 90, 900, 360, 0, 1200, 120, -360 },
        }),
        new Pat("Plankmini", new[]
        {
            new double[] { 0, 0, 0, 0, 360, 900, 0 },
            new double[] { 0, 220, 90, 0, 360, 900, 0 },
            new double[] { 0, 440, 180, 0, 360, 900, 0 },
            new double[] { 0, 660, 270, 0, 360, 900, 0 },
            new double[] { 90, 0, 0, 0, 900, 90, -270 },
            new double[] { 90, 220, 90, 0, 900, 90, -270 },
            new double[] { 90, 440, 180, 0, 900, 90, -270 },
            new double[] { 90, 660, 270, 0, 900, 90, -270 },
        }),
        new Pat("Plankpro", new[]
        {
            new double[] { 0, 0, 0, 0, 720, 1520, 0 },
            new double[] { 0, 380, 180, 0, 720, 1520, 0 },
            new double[] { 0, 760, 360, 0, 720, 1520, 0 },
            new double[] { 0, 1140, 540, 0, 720, 1520, 0 },
            new double[] { 90, 0, 0, 0, 1520, 180, -540 },
            new double[] { 90, 380, 180, 0, 1520, 180, -540 },
            new double[] { 90, 760, 360, 0, 1520, 180, -540 },
            new double[] { 90, 1140, 540, 0, 1520, 180, -540 },
        }),
        new Pat("Plankpromax", new[]
        {
            new double[] { 0, 0, 0, 0, 800, 1800, 0 },
            new double[] { 0, 450, 200, 0, 800, 1800, 0 },
            new double[] { 0, 900, 400, 0, 800, 1800, 0 },
            new double[] { 0, 1350, 600, 0, 800, 1800, 0 },
            new double[] { 90, 0, 0, 0, 1800, 200, -600 },
            new double[] { 90, 450, 200, 0, 1800, 200, -600 },
            new double[] { 90, 900, 400, 0, 1800, 200, -600 },
            new double[] { 90, 1350, 600, 0, 1800, 200, -600 },
        }),
    };

    /// <summary>
    /// Valid material numbers run from 0 to Count - 1: the basic materials first, then one number
    /// per Floor pattern.
    /// </summary>
    public static int Count => 7 + Floor.Length;

    /// <summary>
    /// Keeps the user's angle when moving between two materials of the same group. When the group
    /// changes and the angle is still the old group's default, it switches to the new group's
    /// default: 0 for Floor patterns and π/4 for basic materials.
    /// </summary>
    public static double DefaultAngle(int from, int to, double ang)
    {
        // A number of 7 or more marks a Floor pattern; fv is the source group and tv the target
        // group.
        bool fv = from >= 7, tv = to >= 7;
        if (fv == tv) return ang;
        double dA = fv ? 0 : Math.PI / 4;
        // The 1e-9 tolerance absorbs floating-point rounding in a stored angle. Example: from 2 to
        // 9 with ang = π/4 gives 0, while ang = 0.3 stays 0.3.
        return Math.Abs(ang - dA) < 1e-9 ? (tv ? 0 : Math.PI / 4) : ang;
    }

    /// <summary>
    /// Numbers 0–6 map to MatNames and numbers from 7 map to Floor names. A number at or past Count
    /// yields "?".
    /// </summary>
    public static string Name(int mat) => mat switch
    {
        >= 0 and < 7 => MatNames[mat],
        _ => mat - 7 < Floor.Length ? Floor[mat - 7].Name : "?",
    };

    /// <summary>
    /// Builds a "WxH" size string from the leading digits of a name, multiplying each by 10.
    /// Example: "30x60alt" gives a = 30 and b = Lead("60alt") = 60, so the result is "300x600".
    /// </summary>
    static string Size(string s)
    {
        int x = s.IndexOf('x');
        int a = Lead(s);
        // Without an 'x', the tile is treated as square: "40" gives "400x400".
        int b = x >= 0 ? Lead(s.Substring(x + 1)) : a;
        return 10 * a + "x" + 10 * b;
    }
    /// <summary>
    /// Parses the run of digits at the start of s; if s does not start with a digit, it returns 0,
    /// so Size("alt") would give "0x0".
    /// </summary>
    static int Lead(string s) { int i = 0; while (i < s.Length && char.IsDigit(s[i])) i++; return i > 0 ? int.Parse(s.Substring(0, i)) : 0; }

    /// <summary>
    /// Basic materials use MatLabels. Floor patterns get a label built from their name, and a
    /// number at or past Count gives "?".
    /// </summary>
    public static string Label(int mat)
    {
        if (mat >= 0 && mat < 7) return MatLabels[mat];
        if (mat - 7 >= Floor.Length) return "?";
        string n = Floor[mat - 7].Name, u = n.ToUpperInvariant();
        // Pattern names ending in "alt", in any case, are staggered layouts, so " lát so le" is
        // appended to tile labels.
        string alt = u.EndsWith("ALT") ? " lát so le" : "";
        // Exact plank, brick and cubic names are tested first, then the prefix cases. The Herb
        // case checks the length before reading u[4], so a bare "HERB" falls through. Example:
        // "HL30x60alt" gives Size("30x60alt") = "300x600", so the label is "Gạch 300x600 ron rộng
        // lát so le", and "Herb9x45" gives "Sàn gỗ xương cá 90x450".
        return u switch
        {
            "PLANKMINI"   => "Sàn gỗ ván 90x900 lát so le",
            "PLANKGENERAL"=> "Sàn gỗ ván 120x1200 lát so le",
            "PLANKPRO"    => "Sàn gỗ ván 180x1520 lát so le",
            "PLANKPROMAX" => "Sàn gỗ ván 200x1800 lát so le",
            "GACHTHEQUE"  => "Gạch thẻ",
            "BRICKS"      => "Gạch trang trí (bricks)",
            "CUBIC"       => "Gạch trang trí (cubic)",
            _ when u.StartsWith("HERB") && char.IsDigit(u.Length > 4 ? u[4] : 'x') => "Sàn gỗ xương cá " + Size(n.Substring(4)),
            _ when u.StartsWith("HL") && u.Length > 2 && char.IsDigit(u[2])      => "Gạch " + Size(n.Substring(2)) + " ron rộng" + alt,
            _ when char.IsDigit(u[0])                                            => "Gạch " + Size(n) + alt,
            _ when u.StartsWith("LAMGO")                                         => "Lam gỗ mẫu " + n.Substring(5),
            _ when u.StartsWith("INAX")                                          => "Gạch INAX " + n.Substring(4),
            _ => n,
        };
    }

    // Áp pattern vào nét: <= 6 KtWalls.SetPattern, > 6 tra trong Floor
    public static void Apply(Hatch h, int mat, double gap, double ang, XY origin)
    {
        // Basic materials 0–6 are handed to KtWalls.SetPattern with the gap and angle; only Floor
        // patterns are built here.
        if (mat <= 6) { KtWalls.SetPattern(h, mat, gap, ang); return; }

        // A Floor material's index in the table is its material number minus 7.
        Pat pp = Floor[mat - 7];
        var hp = new HatchPattern(pp.Name);
        // The cosine and sine of the hatch angle rotate each row's base point about origin.
        double ca = Math.Cos(ang), sa = Math.Sin(ang);

        foreach (double[] r in pp.Rows)
        {
            // Each line's angle is the hatch angle plus the row's own angle. Example: with ang =
            // π/2 and the gachtheque row {0, 0, 15, 0, 17, 205, -2}, the base point becomes origin
            // + (-15, 0), the offset becomes (-17, 0) and the dashes are [205, -2].
            double a = ang + Math.PI * r[0] / 180, ca1 = Math.Cos(a), sa1 = Math.Sin(a);
            hp.Lines.Add(new HatchPattern.Line
            {
                Angle = a,
                BasePoint = new XY(origin.X + r[1] * ca - r[2] * sa, origin.Y + r[1] * sa + r[2] * ca),
                Offset = new XY(r[3] * ca1 - r[4] * sa1, r[3] * sa1 + r[4] * ca1),
                DashLengths = r.Skip(5).ToList(),
            });
        }

        // Marks the hatch as patterned and installs the built pattern as a custom one.
        h.IsSolid = false;
        h.Pattern = hp;
        h.PatternType = HatchPatternType.Custom;
        // Passes scale 1 because the row lengths are used exactly as given, and passes the same
        // angle that was used to rotate the rows.
        KtWalls.SetScaleAngle(h, 1, ang);
    }
}
