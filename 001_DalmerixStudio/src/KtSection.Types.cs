/*
 * Declares the small data holders that KtSection's section code passes between its steps: spans
 * along a run with heights and inserts, per-storey element lists, cut records and room data. WcIn
 * is a public key/value input bag with typed reads. BatchEnd is a disposable that puts a saved
 * dictionary back into the static batchBox.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using SkiaSharp;
using TorvoLia;

namespace Dalmerix.Studio
{
    public static partial class KtSection
    {
        partial class VPlan { public double XlDet = double.NaN, XrDet = double.NaN, XrTot = double.NaN; }

        class FinRec { public double U0, U1, Z; public List<Gap> Fk; public string Kind; public bool Up; public double? UA, UB; }
        class FinPc { public double Z, A, B; public string Code; }

        class EOp { public double U0, U1, Sill, H; public bool Win; public ACadSharp.Entities.Insert E; }
        class EData {
            public double Ox, Oy;
            public List<double[]> Pns = new List<double[]>(), Rails = new List<double[]>();
            public List<EOp> Ops = new List<EOp>();
            public List<ACadSharp.Entities.Entity> RailE = new List<ACadSharp.Entities.Entity>();
            public List<double[]> Cws = new List<double[]>();
            public List<KtElems.Curtain> CwP = new List<KtElems.Curtain>();
            public List<double[]> Cols = new List<double[]>();
        }
        class EStorey { public string Name; public double Z0, Z1; public EData D; }

        class FBox { public double U0, U1, Z0, Z1, D; public bool Glass; }
        class FMap { public string FrontBlock, FrontState, SideBlock, SideState, Props; public double Bx, Lift, By = 1; }

        class KcCutRec {
            public List<double[]> P;
            public int Mat;
            public string Type, Cat, What;
            public double Top, Zb, U0, U1;
        }

        class RSt { public string Name; public RP O; public double Z0, Z1; }

        class RRange { public string Name; public double U0, U1, ZTop; }

        public sealed class WcIn
        {
            public List<KeyValuePair<string, string>> V = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// V2 is V1 turned 90 degrees counterclockwise: (0,1) becomes (-1,0), so the defaults
            /// form a perpendicular pair.
            /// </summary>
            public double[] P, Drain, Target, V1 = { 0, 1 }, V2 = { -1, 0 };
            public string H;
            public bool HasCuts;
            public double[] C1, C2, Pt1, Pt2;
            /// <summary>
            /// Linear scan that returns the value of the first pair with this key, or null when
            /// none matches.
            /// </summary>
            public string S(string k) { foreach (var b in V) if (b.Key == k) return b.Value; return null; }
            /// <summary>
            /// Trims and turns a decimal comma into a point before parsing, so " 2,5 " reads as
            /// 2.5; a missing or unparsable value yields def.
            /// </summary>
            public double N(string k, double def) { var s = S(k);
                return s != null && double.TryParse(s.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float, IC, out var v) ? v : def; }
            /// <summary>
            /// Replaces the first pair with this key in place, keeping list order, and appends only
            /// when none exists, so keys written through Set stay unique.
            /// </summary>
            public void Set(string k, string val) {
                for (int i = 0; i < V.Count; i++) if (V[i].Key == k) { V[i] = new KeyValuePair<string, string>(k, val); return; }
                V.Add(new KeyValuePair<string, string>(k, val));
            }
        }

        class WFar { public double U0, U1, Sill, H, F0, F1; public bool Win; public ACadSharp.Entities.Insert E; }
        class WCutOp { public bool Win; public double Sill, H; }
        class WSec {
            public string Name;
            public double Ox, Oy, Rx, Ry, Vx, Vy, A0, A1;
            public double? T0, T1;
            public WCutOp Cut0, Cut1;
            public List<Tuple<ACadSharp.Entities.Insert, double[]>> Fixtures;
            public List<WFar> Far = new List<WFar>();
        }
        class WD {
            public double L, H, T, Zc, Zt, Tw, Th;
            public string Tile, Ceil, Floor;
        }

        /// <summary>
        /// Holds a dictionary captured at construction; disposing writes it back to batchBox, so a
        /// using block can swap batchBox and have it restored on exit.
        /// </summary>
        sealed class BatchEnd : IDisposable { readonly Dictionary<object, double[]> keep;
            public BatchEnd(Dictionary<object, double[]> k) { keep = k; }
            public void Dispose() { batchBox = keep; } }
    }
}
