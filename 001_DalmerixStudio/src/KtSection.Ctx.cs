using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using TorvoLia;

namespace Dalmerix.Studio
{
    /// <summary>The state of one section or elevation run, and the records it cuts from the plan.</summary>
    public static partial class KtSection
    {
        sealed class Ctx
        {
            public CadDocument Doc;
            public double S = 100;
            /// <summary>Entities drawn so far; AnnoAt is where the annotation starts (-1 = not yet).</summary>
            public List<Entity> Out = new List<Entity>();
            public int AnnoAt = -1;
            /// <summary>Plan entities the drawing was made from.</summary>
            public HashSet<Entity> Srcs = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
            public List<string> Dbg = new List<string>();
            public string Warn, FinM = "2", ElevPref;

            // Settings from the input.
            public double Hb, Bb, Hl, CeilH, Pit, Fin;
            public int Conc = 6;
            public bool Steps, Earth, Ceil, Furn, Style, NoLeg, Villa;
            public List<double[]> FSteps;
            public int FStepsN;

            // What was drawn, for the message.
            public bool HasCeil, HasPit, HasSteps;
            public int NEdge, NFurn, NKc, NOpCut, NOpFront, NRoof, NStair;

            // The plan, indexed once by Index.
            public List<Tuple<Entity, List<double[]>, double[]>> WallSrc = new(), WallVis = new(), Cols = new(), Rails = new();
            public List<Tuple<Entity, List<double[]>, double[], string>> Fins = new();
            public List<Insert> Inserts = new List<Insert>(), Opens = new List<Insert>();
            public List<Line> AxisLines = new List<Line>();
            public List<Entity> AxisTexts = new List<Entity>(), Circles = new List<Entity>(), Rooms = new List<Entity>();
            public List<double[]> AxisTextPts;
            public List<Tuple<int, Entity, double[]>> BubbleCands;
            public List<double> Bax;
            public List<KtStair.ViewRec> StairRecs = new List<KtStair.ViewRec>();
            public Dictionary<ulong, string> RoomName = new Dictionary<ulong, string>(), RoomFloor = new Dictionary<ulong, string>();
            public Dictionary<ulong, double> RoomCeil = new Dictionary<ulong, double>();
            public Dictionary<Entity, List<double[]>> RoomLoops = new Dictionary<Entity, List<double[]>>(ReferenceEqualityComparer.Instance);
            public Dictionary<long, string> LvNames;
            public Dictionary<Entity, int> WMat = new Dictionary<Entity, int>(ReferenceEqualityComparer.Instance);
            public Dictionary<Entity, string> SrcMat;
            public Dictionary<string, DMat> MatLib;
            public List<Tuple<RoofOut, RoofOpt>> Roofs;
            public HashSet<string> TcMiss = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Structure solids cut by the section.
            public List<Kt3D.KcSolidPub> Kc;
            public bool KcTang;
            public List<KcCutRec> KcCuts = new List<KcCutRec>();
            public Dictionary<Storey, List<List<double[]>>> KcFar = new Dictionary<Storey, List<List<double[]>>>();
            public List<double[]> KcBreaks = new List<double[]>();
            public double[] KcU;
            public double KcLow = double.MaxValue, KcFoot = double.MaxValue;

            /// <summary>The layer of that name, made when the drawing lacks it.</summary>
            public Layer L(string name) => KtWalls.EnsureLayer(Doc, name);
        }

        /// <summary>The input of a section: ordered settings and the points P1–P2 (cut line), VV (view direction), PZ (where to draw).</summary>
        public sealed class In
        {
            public List<KeyValuePair<string, string>> V = new List<KeyValuePair<string, string>>();
            public double[] P1, P2, VV, PZ;
            public string S(string k) => V.Where(b => b.Key == k).Select(b => b.Value).FirstOrDefault();
            public double N(string k, double def) => double.TryParse(S(k)?.Trim().Replace(',', '.'), NumberStyles.Float, IC, out var v) ? v : def;
            public void Set(string k, string val)
            {
                int i = V.FindIndex(b => b.Key == k);
                if (i >= 0) V[i] = new KeyValuePair<string, string>(k, val); else V.Add(new KeyValuePair<string, string>(k, val));
            }
        }

        public sealed class Result
        {
            public List<Entity> Ents = new List<Entity>(), Srcs = new List<Entity>();
            public List<double[]> Boxes = new List<double[]>();
            public string Err, Msg, Info;
            public int Storeys;
        }

        /// <summary>A grid axis crossing the cut line at U, with its bubble found on the plan.</summary>
        public sealed class Axis { public double U; public string Name = ""; public Bubble B; }
        public sealed class Bubble { public double Cx, Cy, Dist, Ang; public List<Entity> Ents = new List<Entity>(); }

        /// <summary>A span G0–G1 along the cut: a room (Kind, ceiling Zc) or a floor opening.</summary>
        public sealed class Gap { public double G0, G1; public double? Zc; public bool Assigned, Cove; public string Kind, Mat; }

        /// <summary>An opening that the cut line crosses, at U along it.</summary>
        public sealed class Cut { public double U, Sill, H; public bool Win; public Insert E; }

        /// <summary>An opening of the plan: centre, angle, width, sill and height.</summary>
        public sealed class Op { public double Cx, Cy, A, W, Sill, H; public bool Win; public Insert E; }

        sealed class Storey { public string Name; public double Z0, Z1, Ox, Oy; public Data D; }
        /// <summary>The storey of the structure model whose plan the cut line falls in.</summary>
        sealed class Storey0 { public TorvoLia.Storey T; }

        /// <summary>A main door at U along the cut, W wide; IsCut when the cut line passes through it.</summary>
        sealed class Main { public double U, W; public bool IsCut; }

        /// <summary>A stair cut or seen by the section.</summary>
        sealed class StairCut { public StairOut O; public double? Z, Pit; public double[] Ext; }

        /// <summary>What one storey's plan gives along the cut line, in U (along) from Ox, Oy.</summary>
        sealed class Data
        {
            public double Ox, Oy, Vx, Vy;
            public double? UA, UB;
            public List<double[]> Walls = new List<double[]>(), Rails = new List<double[]>(), Cols = new List<double[]>(),
                Panels = new List<double[]>(), Edges = new List<double[]>(), Lifts = new List<double[]>();
            public List<int> WallM = new List<int>(), ColM = new List<int>();
            public List<Gap> Open = new List<Gap>(), Ceil = new List<Gap>(), Fin = new List<Gap>();
            public List<Cut> Cuts = new List<Cut>();
            public List<WFar> Fars = new List<WFar>();
            public List<Main> Mains = new List<Main>();
            /// <summary>Finish layers cut along the line: from, to, hatch pattern.</summary>
            public List<Tuple<double, double, int>> FinCuts = new List<Tuple<double, double, int>>();
            public List<StairCut> Stairs = new List<StairCut>();
            public List<Insert> Furn = new List<Insert>();
        }

        /// <summary>The pair separator "." read by Sexp.</summary>
        sealed class Dot { }

        partial class VPlan
        {
            public List<double> Lv, Dl, Dr;
            public double El, Er, XL, XR, XlLv, XrLv;
            /// <summary>The innermost chain on each side: the detail chain when there is one.</summary>
            public double XlFirst => double.IsNaN(XlDet) ? XlLv : XlDet;
            public double XrFirst => double.IsNaN(XrDet) ? XrLv : XrDet;
        }
    }

}
