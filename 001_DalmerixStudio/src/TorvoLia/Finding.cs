/*
 * Holds one check result: a Level indexing Names, the message Text, and a flag Has with a point X,
 * Y and a Size defaulting to 3000.
 */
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
    public class Finding
    {
        public int Level;        // 0 lỗi, 1 cảnh báo, 2 lưu ý
        public string Text;
        public bool Has;
        public double X, Y;
        public double Size = 3000;
        public static readonly string[] Names = { "Lỗi", "Cảnh báo", "Lưu ý" };
    }
}
