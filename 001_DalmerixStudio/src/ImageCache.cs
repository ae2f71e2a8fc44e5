using System.Collections.Concurrent;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Ảnh dựng trong bộ nhớ (OLE, trang PDF) theo khoá "mem:…".</summary>
public static class ImageCache
{
    static readonly ConcurrentDictionary<string, SKImage> mem = new(StringComparer.Ordinal);

    /// <summary>Cất ảnh dưới khoá; khoá đã có thì thay ảnh.</summary>
    public static void Put(string key, SKImage img) => mem[key] = img;

    /// <summary>Ảnh theo khoá "mem:…" hoặc đường dẫn tệp ảnh (giải mã một lần); null khi không có.</summary>
    public static SKImage? Get(string? key) => key == null ? null : mem.TryGetValue(key, out var img) || key.StartsWith("mem:") ? img : mem.GetOrAdd(key, SKImage.FromEncodedData);
}
