/*
 * Holds a slide: its high coordinates, aspect ratio, integer vectors and keyed fills.
 */
using System.Collections.Generic;

namespace Dalmerix.Studio.Lisp
{
    public sealed class Slide
    {
        public int HighX, HighY;
        public double Aspect = 1.0;
        public readonly List<int[]> Vectors = new();
        public readonly List<KeyValuePair<int, List<int>>> Fills = new();
    }
}
