/*
 * Converts family definitions to and from JSON using the serializer options in Jo, filling every
 * missing list, dictionary and string on load so later code never meets nulls there. Clone reuses
 * that round trip. ParseRgb packs colour text into one integer, and the three-argument Eval
 * forwards to a fuller overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CSMath;

namespace Dalmerix.Studio
{
    /// <summary>
    /// KT Family Editor: họ lớp / tham-số (Family).
    /// </summary>
    public static partial class KtFamily
    {
        public const string App = "LORLEFEN_FAM", Dict = "LORLEFEN_FAMILIES";
        public const string InPlaceLayer = "KT-NHIN";

        public static Func<string, Def> ExtraResolve;

        public static string ToJson(Def d)
        {
            return JsonSerializer.Serialize(d, Jo);
        }

        public static Def FromJson(string s)
        {
            var d = JsonSerializer.Deserialize<Def>(s, Jo);
            // Deserialize returns null when the JSON text is the literal null, and that case is
            // turned into a FormatException.
            if (d == null)
            {
                throw new FormatException("tệp family rỗng");
            }
            // The lists default to empty so that the loops below, and callers, can iterate without
            // null checks.
            d.Params = d.Params ?? new List<Param>();
            d.Planes = d.Planes ?? new List<Plane>();
            d.Elems = d.Elems ?? new List<Elem>();
            d.Types = d.Types ?? new List<FType>();
            d.Cons = d.Cons ?? new List<Con>();
            foreach (var c in d.Cons)
            {
                // A constraint's Kind defaults to "DIM", while its other strings default to empty.
                c.Kind = c.Kind ?? "DIM";
                c.Planes = c.Planes ?? "";
                c.Value = c.Value ?? "";
            }
            foreach (var t in d.Types)
            {
                if (t.Values == null)
                {
                    t.Values = new Dictionary<string, double>();
                }
            }
            foreach (var e in d.Elems)
            {
                e.Pts = e.Pts ?? new List<string>();
                e.Prof = e.Prof ?? new List<string>();
                e.Map = e.Map ?? new List<string>();
                // Axis defaults to "XY" rather than to an empty string.
                e.Axis = e.Axis ?? "XY";
                e.A = e.A ?? "";
                e.Ref = e.Ref ?? "";
                e.RefType = e.RefType ?? "";
                e.N = e.N ?? "";
                e.Step = e.Step ?? "";
                e.Arr = e.Arr ?? "";
                e.ArrPts = e.ArrPts ?? new List<string>();
            }
            foreach (var p in d.Params)
            {
                p.Guid = p.Guid ?? "";
            }
            return d;
        }

        public static Def Clone(Def d)
        {
            // The JSON round trip makes a copy that shares no lists with the input and also gets
            // FromJson's defaults.
            return FromJson(ToJson(d));
        }

        // rgb "r,g,b" (0..255) → 0xRRGGBB; fallback xám 0xC8C8C8
        static int ParseRgb(string s)
        {
            // Commas, semicolons and spaces all separate fields, and empty entries are dropped, so
            // "10, 20, 30" parses and any fourth field is ignored.
            var f = (s ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int r, g, b;
            if (f.Length >= 3 && int.TryParse(f[0], out r) && int.TryParse(f[1], out g) && int.TryParse(f[2], out b))
            {
                // Each channel is clamped to 0..255, so "300,-5,16" gives 0xFF0010.
                return (Math.Max(0, Math.Min(255, r)) << 16)
                    | (Math.Max(0, Math.Min(255, g)) << 8)
                    | Math.Max(0, Math.Min(255, b));
            }
            // This value is returned when there are fewer than three fields or one of them is not
            // an integer, as in "12,x,3".
            return 0xC8C8C8;
        }

        public static Result Eval(Def d, string type, IDictionary<string, double> inst)
        {
            return Eval(d, type, inst, null, null);
        }
    }
}
