using Avalonia.Controls;

namespace Dalmerix.Studio;

/// <summary>Sets where a child sits in its DockPanel inside an object initializer: <c>bar.Dock(Dock.Bottom)</c>.</summary>
public static class ControlDock
{
    public static T Dock<T>(this T c, Avalonia.Controls.Dock side) where T : Control
    {
        DockPanel.SetDock(c, side);
        return c;
    }
}
