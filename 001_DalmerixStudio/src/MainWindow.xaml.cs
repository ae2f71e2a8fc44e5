/*
 * Holds a TextBox subclass rendered with the stock TextBox theme that republishes focusing as its
 * own public methods, and a MainWindow-private struct pairing a length with a native pointer.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Dalmerix;
using ACadSharp;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;

namespace Dalmerix.Studio;

public sealed class CmdLineBox : TextBox
{
    // use the stock TextBox theme
    protected override Type StyleKeyOverride => typeof(Avalonia.Controls.TextBox);
    /// <summary>
    /// Hides the base Focus with identical defaults and forwards the arguments unchanged.
    /// </summary>
    public bool Focus(NavigationMethod method = NavigationMethod.Unspecified, KeyModifiers keyModifiers = KeyModifiers.None) => base.Focus(method, keyModifiers);
    /// <summary>
    /// Focuses with no navigation method and no modifiers.
    /// </summary>
    public bool FocusForHardwareKey() => base.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
}

public sealed partial class MainWindow : Window
{
    struct Blob { public int Len; public nint Data; }
}
