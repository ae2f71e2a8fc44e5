using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ACadSharp;

namespace Dalmerix.Studio
{
    /// <summary>The family definition model: parameters, reference planes, constraints, elements and types.</summary>
    public static partial class KtFamily
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        // The model is plain fields, so the serializer reads and writes fields.
        static readonly JsonSerializerOptions Jo = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public sealed class Def
        {
            public string Name = "", Category = "NOITHAT", Note = "";
            public List<Param> Params = new List<Param>();
            public List<Plane> Planes = new List<Plane>();
            public List<Con> Cons = new List<Con>();
            public List<Elem> Elems = new List<Elem>();
            public List<FType> Types = new List<FType>();
            /// <summary>The drawing nested families are looked up in; not stored.</summary>
            [JsonIgnore] public CadDocument Doc;
            /// <summary>Doors and windows are placed on a wall.</summary>
            [JsonIgnore] public bool IsDoor => Category == "CUA" || Category == "CUASO";
            public Param P(string name) => Params.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            public FType T(string name) => Types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public sealed class Param
        {
            public string Name = "", Kind = "L", Formula = "", Min = "", Max = "", Note = "";
            /// <summary>The shared parameter it stands for, if any.</summary>
            public string Guid = "";
            /// <summary>A shared parameter: its value goes to the matching column of the schedules.</summary>
            public bool Shared;
            public double Value;
            public bool Instance;
        }

        /// <summary>A reference plane: Axis X, Y or Z at Formula, or P through Pt turned by Ang and Tilt.</summary>
        public sealed class Plane
        {
            public string Name = "", Axis = "X", Formula = "", Pt = "", Ang = "", Tilt = "";
            public bool Free;
        }

        /// <summary>A constraint between the named planes (Kind DIM, EQ …).</summary>
        public sealed class Con { public string Kind = "DIM", Planes = "", Value = ""; }

        /// <summary>A catalogue type: its own values of the parameters.</summary>
        public sealed class FType
        {
            public string Name = "";
            public Dictionary<string, double> Values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>One element; every coordinate is an expression over the parameters and planes.</summary>
        public sealed class Elem
        {
            public string Name = "", Kind = "BOX", Axis = "XY", Color = "", Visible = "", WP = "";
            public string X0 = "", X1 = "", Y0 = "", Y1 = "", Z0 = "", Z1 = "", A = "";
            public string Ref = "", RefType = "", Arr = "", N = "", Step = "";
            public bool Plan = true, Void, Glass;
            public List<string> Pts = new List<string>(), Prof = new List<string>(), ArrPts = new List<string>(), Map = new List<string>();
        }
    }
}
