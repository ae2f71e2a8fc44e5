/*
 * Makes small Avalonia bitmaps for rooms, stairs, openings and furniture by having MbtdThumbArt
 * paint them into PNG bytes, then caches each result under a string key. Repeat calls with the
 * same key get the same Bitmap object back.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using TorvoLia;

namespace Dalmerix.Studio;

static class MbtdThumbs
{
    /// <summary>
    /// The same factor goes both to Png and to each painter, so the two stay consistent.
    /// </summary>
    const float S = 2f;
    static readonly Dictionary<string, Bitmap> cache = new();

    static Bitmap Make(string key, int w, int h, Action<SKCanvas, float, float> draw)
    {
        // A cached null also returns here, so a key that failed once is never painted again.
        if (cache.TryGetValue(key, out var bm)) return bm;
        try
        {
            var bytes = MbtdThumbArt.Png(w, h, S, draw);
            bm = bytes != null ? new Bitmap(new MemoryStream(bytes)) : null;
        }
        catch { bm = null; }
        // Stored even when null, which makes that rule hold.
        cache[key] = bm;
        return bm;
    }

    internal static Image ImageOf(Bitmap b, double w, double h)
    {
        // A missing bitmap gives a null Image, so callers must allow for no control.
        if (b == null) return null;
        return new Image { Source = b, Width = w, Height = h, Stretch = Avalonia.Media.Stretch.Uniform };
    }

    internal static Bitmap Room(string code, double w, double d)
    {
        // The key holds only the code, so the first call's w and d fix the picture for that code.
        return Make("room:" + code, 40, 30, (g, pw, ph) =>
            MbtdThumbArt.Room(g, pw, ph, S, code, w, d));
    }

    internal static Bitmap Stair(string code)
    {
        return Make("stair:" + code, 40, 30, (g, pw, ph) =>
            MbtdThumbArt.Stair(g, pw, ph, S, code));
    }

    internal static Bitmap Opening(string code)
    {
        return Make("open:" + code, 40, 30, (g, pw, ph) =>
            MbtdThumbArt.Opening(g, pw, ph, S, code));
    }

    internal static Bitmap Furn(PgFurnItem it, string cell)
    {
        if (it == null) return null;
        // The cell argument does not enter the key built here.
        return Make(MbtdThumbArt.FurnKey(it), 34, 26, (g, pw, ph) =>
            MbtdThumbArt.Furn(g, pw, ph, S, it, cell));
    }

    internal static void DrawSym(SKCanvas g, List<PlanSymPath> sym, Func<double, float> X, Func<double, float> Y, float lw)
    {
        MbtdThumbArt.DrawSym(g, sym, X, Y, lw);
    }
}
