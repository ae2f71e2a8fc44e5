/*
 * Paints a picture described as integer operations, clipped to the control: the Back colour fills
 * everything, then each Ops entry is drawn in list order, then an optional highlight goes on top.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Dalmerix.Studio;

internal sealed class DclImage : Control
{
    /// <summary>
    /// Each entry needs six values: kind, four coordinates, colour; kind 1 is x, y, width, height
    /// (negative sizes drawn as zero), any other kind is a line from (x1, y1) to (x2, y2).
    /// </summary>
    public List<int[]> Ops = new();
    public int Back;
    public bool Hi;

    public override void Render(DrawingContext dc)
    {
        var full = new Rect(0, 0, Bounds.Width, Bounds.Height);
        using (dc.PushClip(full))
        {
            dc.FillRectangle(LispDclWindow.BrushOf(Back), full);
            foreach (var o in Ops)
            {
                var b = LispDclWindow.BrushOf(o[5]);
                if (o[0] == 1)
                    dc.FillRectangle(b, new Rect(o[1], o[2], Math.Max(0, o[3]), Math.Max(0, o[4])));
                else
                    dc.DrawLine(new Pen(b), new Point(o[1] + 0.5, o[2] + 0.5),
                                            new Point(o[3] + 0.5, o[4] + 0.5));
            }

            // Hi lays a translucent white fill and a white border over the whole area.
            if (Hi)
                dc.DrawRectangle(
                    new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)),
                    new Pen(Brushes.White), full);
        }
    }
}
