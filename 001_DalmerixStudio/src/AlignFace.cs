/*
 * Holds plain data for alignment: a face as a 2D segment with its length, unit direction and
 * point-to-segment distance; a lock pairing reference and target by string keys with an offset;
 * and an equality group of parallel string lists.
 */
using ACadSharp.Entities;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Dalmerix.Studio
{

     public sealed class AlignFace
        {
             public Entity? E;
            public string Desc;
             public string What;
             public double X0, Y0, X1, Y1;
             public bool Dup;
            public bool Center;
            public double Len => Math.Sqrt((X1 - X0) * (X1 - X0) + (Y1 - Y0) * (Y1 - Y0));
            /// <summary>
            /// When the segment is shorter than 1e-12, the direction falls back to (1, 0), so
            /// callers never divide by zero.
            /// </summary>
            public double Ux { get { double L = Len; return L > 1e-12 ? (X1 - X0) / L : 1; } }
            public double Uy { get { double L = Len; return L > 1e-12 ? (Y1 - Y0) / L : 0; } }
           
            public double DistTo(double x, double y)
            {
                double L = Len; if (L < 1e-12) return Math.Sqrt((x - X0) * (x - X0) + (y - Y0) * (y - Y0));
                // Projects the point onto the segment's line and clamps t to [0, L]. For example,
                // segment (0,0)-(10,0) and point (13,4) give t=10 and distance 5.
                double t = Math.Max(0, Math.Min(L, (x - X0) * Ux + (y - Y0) * Uy));
                double px = X0 + Ux * t, py = Y0 + Uy * t;
                return Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
            }
        }

          public sealed class AlignLock
        {
            public string RefH = "", RefDesc = "", TgtH = "", TgtDesc = "", DimH = "";
            public double Off;
            /// <summary>
            /// The fields are strings and a double, so the copy shares no mutable state with the
            /// source.
            /// </summary>
            public AlignLock Clone() => (AlignLock)MemberwiseClone();
        }

         public sealed class AlignEq
        {
            /// <summary>
            /// Count reflects H alone, and Desc and Dims are not checked against it.
            /// </summary>
            public int Count => H.Count;
            public readonly System.Collections.Generic.List<string> H = new(), Desc = new(), Dims = new();
        }
}
