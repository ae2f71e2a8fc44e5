using System.Collections.Generic;
using ACadSharp;

namespace Dalmerix.Studio
{
    public static partial class KtMbtd
    {
        /// <summary>The state of one automatic plan run: where it draws, what is placed, what it counts.</summary>
        public sealed class Ctx
        {
            public CadEditor Ed;
            public CadDocument Doc;
            public double S = 100;
            public string LibDir;
            /// <summary>Front steps as "x y" for the four corners and the number of steps, for the sections.</summary>
            public string FSteps;

            // The floor being drawn.
            public int Fi;
            public double Z;
            public List<object> Main;
            public HashSet<ulong> FloorPre;
            public double[] OutBox;
            public List<double[]> OutObs = new List<double[]>();
            public List<List<double[]>> RoomPolys = new List<List<double[]>>();
            public List<bool> RoomCirc = new List<bool>();

            // Boxes kept clear by labels, dimensions, stairs, columns and level marks.
            public List<double[]> Placed = new List<double[]>(), ColBoxes = new List<double[]>(), LvBoxes = new List<double[]>(),
                StairInk = new List<double[]>(), DimText = new List<double[]>();
            /// <summary>Level marks waiting to be placed once the floor is drawn.</summary>
            public List<double[]> LvQ = new List<double[]>();

            // Counts and notes for the message.
            public int Floors, Doors, Rooms, Furn, Cuts, Elevs, DoorTags, NoWall;
            public List<string> Fail = new List<string>(), Miss = new List<string>(), Notes = new List<string>();
        }

        /// <summary>One floor of the plan data and where it landed in the drawing.</summary>
        public sealed class DrawFloor
        {
            public int Index;
            public string Title, Level, Code;
            public List<object> Rec;
            public double Z, H, Ang;
            public double[] TitlePt, Box, Fbx;
            public double[][] Lot;
            public TorvoLia.Storey Region;
        }
    }
}
