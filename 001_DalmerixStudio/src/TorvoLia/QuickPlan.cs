/*
 * Holds options for drawing quick foundation and beam plans and decides which named axes an axis
 * filter keeps. QuickPlan.Pick accepts single names and ranges, while BeamPlan.Pick accepts only
 * single names. Both split the filter on commas, semicolons and spaces, ignore case, and keep
 * every axis when the filter is blank.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Layout;
using SkiaSharp;

namespace TorvoLia
{
    public class QuickPlanOpt
    {
        public string Xs, Ys;
        public bool StripV, StripH;
        public bool BeamH, BeamV;
        public Mong Strip, Point, Beam;
        public string Axes = "";         // lọc trục: để trống = mọi trục; "E,5-8"
        public bool Grid = true;
        public bool Continuous = true;
        public bool SkipOnStrip = true;
    }
    public static class QuickPlan
    {
        internal static bool Pick(string filter, string name, int idx, bool numeric)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            foreach (var t in filter.ToUpperInvariant().Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var ab = t.Split('-');
                if (ab.Length == 1) { if (ab[0] == name.ToUpperInvariant()) return true; continue; }
                int a, b, v;
                // Numeric axes match a range like 5-8 in either order, so 8-5 also keeps axis 6; a
                // token with more hyphens uses only its first two parts.
                if (numeric && int.TryParse(ab[0], out a) && int.TryParse(ab[1], out b) && int.TryParse(name, out v))
                { if (v >= Math.Min(a, b) && v <= Math.Max(a, b)) return true; continue; }
                // The digit check stops a numeric range such as 5-8 from being read as a letter
                // range when filtering lettered axes.
                if (!numeric && ab[0].Length > 0 && ab[1].Length > 0 && !char.IsDigit(ab[0][0]))
                {
                    int ca = ColIdx(ab[0]), cb = ColIdx(ab[1]), cv = ColIdx(name.ToUpperInvariant());
                    if (cv >= Math.Min(ca, cb) && cv <= Math.Max(ca, cb)) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reads letters as base-26 column labels counted from zero: A is 0, Z is 25 and AA is 26,
        /// so the range A-C keeps B.
        /// </summary>
        private static int ColIdx(string s) { int v = 0; foreach (var ch in s) v = v * 26 + (ch - 'A' + 1); return v - 1; }
    }

    public class BeamPlanOpt
    {
        public string Xs, Ys;
        public bool Grid;
        public Mong BeamH, BeamV;
        public string Axes = "";         // "E,5-8"
        public bool Cols = true;
    }
    public static class BeamPlan
    {
        // Lọc theo tên từng trục (A, B, 1, 2...) - để trống = tất cả trục
        internal static bool Pick(string filter, string name)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            return filter.ToUpperInvariant().Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(t => t == name.ToUpperInvariant());
        }
    }
}
