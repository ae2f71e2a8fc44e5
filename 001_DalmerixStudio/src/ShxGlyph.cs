/*
 * Holds a glyph's advance offsets and its strokes, each stored as a double array.
 */
using System.Collections.Generic;

namespace Dalmerix.Studio
{
    public sealed class ShxGlyph
    {
        public double AdvX, AdvY;
        public List<double[]> Strokes = new();
    }
}
