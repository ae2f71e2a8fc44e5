using System.Collections.Concurrent;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Ảnh dựng trong bộ nhớ (OLE, trang PDF) theo khoá "mem:…".</summary>
public static class ImageCache
{
    static readonly ConcurrentDictionary<string, SKImage> mem = new(StringComparer.Ordinal);

    /// <summary>Cất ảnh dưới khoá; khoá đã có thì thay ảnh.</summary>
    public static void Put(string key, SKImage img) => mem[key] = img;
}
