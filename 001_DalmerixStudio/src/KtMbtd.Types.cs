/*
 * Declares data holders nested in KtMbtd: a mutable bag of drawing settings and collections, a
 * counter with a callout list, a per-door record, and a 2D affine transform. The holders only
 * carry fields, while the transform maps points with P and chains transforms with Then.
 */
using System.Collections.Generic;
using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio
{
    public static partial class KtMbtd
    {
        public sealed class DrawInfo
        {
            public CadEditor Ed;
            public CadDocument Doc;
            public double S;
            public PgPlan Plan;
            public double Ox, Oy;
            public double Ux, Uy;
            public double Step;
            /// <summary>
            /// Floors, Cuts and Elevs start as empty lists, but Data, StepsData, Info, Pre and the
            /// double arrays stay null until assigned.
            /// </summary>
            public List<DrawFloor> Floors = new List<DrawFloor>();
            public List<object> Data;
            public List<object> Cuts = new List<object>();
            public List<object> Elevs = new List<object>();
            public DrawFloor Floor;
            public bool Furn, Label, Dim, Axes;
            public bool Cut, Elev, Steps, Sets;
            public List<object> StepsData;
            public string FSteps;
            public double[] TitleShift;
            public double[] TablePt;
            public double[] TableBox;
            public int DoorKinds;
            public HashSet<ulong> Pre;
            public List<string> Info;
            public DrawInfo() { }
        }

        private sealed class M2State
        {
            public int Wcn;
            /// <summary>
            /// The reference is readonly, but the list itself can still be filled and cleared.
            /// </summary>
            public readonly List<KtCallout.Wc> Wcs = new List<KtCallout.Wc>();
        }

        private sealed class DoorCell
        {
            public string Code;
            public Insert E;
            public double[] Foot;
            public double Ul;
            public double H;
            public double Cw;
            public bool Win;
            public List<string> Lines;
        }

        // Affine 2D: x' = A·x + C·y + E, y' = B·x + D·y + F
        private struct Af
        {
            public double A, B, C, D, E, F;

            public double[] P(double x, double y)
            {
                return new double[] { A * x + C * y + E, B * x + D * y + F };
            }

            // Apply this first, then o.
            public Af Then(Af o)
            {
                // Example: translate with E=5, then scale with A=D=2, gives A=2 and E=2·5=10, so
                // x=1 maps to 12, just as 1→6→12 step by step.
                return new Af
                {
                    A = o.A * A + o.C * B,
                    B = o.B * A + o.D * B,
                    C = o.A * C + o.C * D,
                    D = o.B * C + o.D * D,
                    E = o.A * E + o.C * F + o.E,
                    F = o.B * E + o.D * F + o.F
                };
            }

            /// <summary>
            /// The identity needs A and D set, because default(Af) is all zeros and would collapse
            /// every point to the origin.
            /// </summary>
            public static readonly Af I = new Af { A = 1, D = 1 };
        }
    }
}
