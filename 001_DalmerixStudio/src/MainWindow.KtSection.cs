/*
 * Draws parts of a Kt section: finish layers with tick marks along a floor line, stair step
 * outlines, and lift pits with their walls, base slab and earth fill. Every routine works in model
 * coordinates (u along the cut, z for level) and maps each point through the fx and fy delegates
 * before it is added to the drawing context. Pits produces rows of [start, end, left wall, right
 * wall, depth], and PitDraw consumes one row at a time. PitDraw also sets c.HasPit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Vẽ mặt cắt Kt – lớp hoàn thiện, cầu thang, hố Pit.</summary>
public static partial class KtSection
{
    private static void FinDraw(Ctx c, double u0, double u1, double z0, List<Gap>? fk,
        string? kind, Func<double,double> fx, Func<double,double> fy)
    {
        // Gap edges lying strictly inside (u0, u1) split the floor, so each piece can take its own
        // finish kind.
        var us = new List<double> { u0, u1 };
        if (fk != null)
            foreach (var g in fk) foreach (var v in new[] { g.G0, g.G1 })
                    if (u0 < v && v < u1) us.Add(v);
        us.Sort();
        var prev = us[0];
        foreach (var u in us.Skip(1))
        {
            // Pieces of 1 unit or less are skipped.
            if (u - prev > 1)
            {
                var k = kind ?? FinAt((prev + u) / 2, fk ?? new());
                double th = k == "W" ? 12 : 10;
                // Kind "W" gets thickness 12 with ticks every 1200. Kinds "R", "V" and "B" get 10
                // and 300. Any other kind gets 10 and 600.
                double st = k == "W" ? 1200 : k is "R" or "V" or "B" ? 300 : 600;
                Mask(c, fx(prev), fy(z0 - c.Fin), fx(u), fy(z0));
                AddL(c, fx(prev), fy(z0), fx(u), fy(z0), "KT-TUONG");
                AddL(c, fx(prev), fy(z0 - th), fx(u), fy(z0 - th), "KT-CHITIET");
                // Ticks start half a spacing in and stop 50 before the end. For a 0–1000 piece at
                // spacing 600, ticks fall at 300 and 900.
                var x = prev + st / 2;
                while (x < u - 50)
                {
                    AddL(c, fx(x), fy(z0 - th), fx(x), fy(z0), "KT-CHITIET"); x += st;
                }
            }
            prev = u;
        }
    }

    private static double Steps(Ctx c, double face, double s, double zt, double zg, bool cut,
        Func<double,double> fx, Func<double,double> fy)
    {
        // The riser count is the rise divided by 150, rounded, with a minimum of 1. A rise of 1000
        // gives 7 risers of about 142.9.
        var n = Math.Max(1, (int)Math.Floor(0.5 + (zt - zg) / 150));
        var seg = (zt - zg) / n;
        var dep = 300.0;
        var o = new List<double[]> { new[] { face, zg }, new[] { face, zt } };
        for (var i = 0; i < n; i++)
        {
            // Each tread steps 300 further out in direction s and drops one riser.
            o.Add(new[] { face + s * dep * (i + 1), zt - seg * i });
            o.Add(new[] { face + s * dep * (i + 1), zt - seg * (i + 1) });
        }
        var pts = o.Select(q => new[] { fx(q[0]), fy(q[1]) }).ToList();
        if (cut) { Wipe(c, pts); AddP(c, pts, "KT-TUONG"); HatchPts(c, pts, c.Conc); }
        else AddP(c, pts, "KT-CHITIET");
        // Returns the total run. For 7 risers that is 2100.
        return n * dep;
    }

    private static List<double[]> Pits(Ctx c, Data dt)
    {
        var pits = new List<double[]>();
        foreach (var s in dt.Stairs)
        {
            // A stair's own pit depth is used when it is zero or more; otherwise the default c.Pit
            // applies.
            var p = s.Pit is { } sp && sp >= 0 ? sp : c.Pit;
            foreach (var pl in s.O.Lifts)
                if (p > 0) pits.Add(new[] { pl[0] + pl[2], pl[1] - pl[2], pl[2], pl[2], p });
        }
        if (c.Pit > 0)
            foreach (var pl in dt.Lifts)
                if (!pits.Any(q => q[0] < pl[1] && q[1] > pl[0]))
                    pits.Add(new[] { pl[0], pl[1], pl[2], pl[3], c.Pit });
        return pits;
    }

    private static double PitDraw(Ctx c, double[] pt, double z0, double? ze,
        Func<double,double> fx, Func<double,double> fy)
    {
        var (u0, u1, du0, du1, d) = (pt[0], pt[1], pt[2], pt[3], pt[4]);
        var top = z0 - d;
        var bot = top - 300;
        double big = 2.5 * c.S;
        // Earth is drawn from 300 below the slab up to ze, widened 400 beyond each wall.
        if (ze is { } z && bot - 300 < z) EarthRect(c, u0 - du0 - 400, u1 + du1 + 400, bot - 300, z, fx, fy);
        Mask(c, fx(u0), fy(top), fx(u1), fy(z0));
        CutBox(c, fx(u0 - du0), fy(top), fx(u0), fy(z0), 3);
        CutBox(c, fx(u1), fy(top), fx(u1 + du1), fy(z0), 3);
        CutBox(c, fx(u0 - du0), fy(bot), fx(u1 + du1), fy(top), 3);
        // The label height is capped at one sixth of the pit width.
        big = Math.Min(big, (u1 - u0) / 6);
        Text(c, fx((u0 + u1) / 2), fy(top + 0.62 * d), "HỐ PIT", big, "KT-CHITIET", true);
        Text(c, fx((u0 + u1) / 2), fy(top + 0.30 * d), Lv(top), 0.8 * big, "KT-CHITIET", true);
        c.HasPit = true;
        // For z0 = 0 and depth 1500, the slab spans −1500 to −1800, and with ze given the method
        // returns −2100.
        return bot - (ze.HasValue ? 300 : 0);
    }

    private static void EarthRect(Ctx c, double u0, double u1, double z0, double z1,
        Func<double,double> fx, Func<double,double> fy)
        => Earth(c, new[] { new[] { fx(u0), fy(z0) }, new[] { fx(u1), fy(z0) },
            new[] { fx(u1), fy(z1) }, new[] { fx(u0), fy(z1) } });

    private static List<double[]> Voids(Data dt)
        => dt.Open.Where(g => g.Kind is "VOID" or "YARD")
            .Select(g => new[] { g.G0, g.G1 }).ToList();

    private static double[]? Ext(Data dt)
    {
        // Starts from UA and UB, then widens the range by every rail.
        double? a = dt.UA; double? b = dt.UB;
        foreach (var p in dt.Rails)
        {
            a = a is { } au ? Math.Min(au, p[0]) : p[0];
            b = b is { } bu ? Math.Max(bu, p[1]) : p[1];
        }
        return a is null ? null : new[] { a.Value, b!.Value };
    }

    private static List<double[]> Span(List<double[]> pns)
    {
        var o = new List<double[]>();
        // Copies the pairs and sorts them by start, so the input is left unchanged.
        foreach (var p in pns.Select(p => new double[] { p[0], p[1] }).OrderBy(p => p[0]))
        {
            // Joins intervals that overlap or lie within 1 unit, so [0,100] and [100.5,200] become
            // [0,200].
            if (o.Count > 0 && p[0] <= o[^1][1] + 1)
                o[^1][1] = Math.Max(o[^1][1], p[1]);
            else o.Add(p);
        }
        return o;
    }
}
