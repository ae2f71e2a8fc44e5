namespace Dalmerix.Studio;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ACadSharp;
using ACadSharp.Entities;
using Types = ACadSharp.Types;

// Bản không giao diện: không có cửa sổ chủ cho hộp thoại.
public static class KcUi
{
    /// <summary>
    /// Stays at 0 because there is no owner window for dialogs.
    /// </summary>
    public static nint Owner;
    /// <summary>
    /// Always false here, so callers must take their non-interactive path.
    /// </summary>
    public static bool HasUi => false;
}
