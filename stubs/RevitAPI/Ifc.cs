// Stand-in for the Revit API (Revit is a host program that can't be had here): the IFC side of the
// document. Read parses the STEP text of an IFC file (units, storeys, building elements, their
// placements and the points of their shapes) into levels and DirectShapes with model boxes in feet;
// Write puts a document's levels and elements back out, each element as an extruded box.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    static class Ifc
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        const double MmPerFoot = 304.8;

        // Spatial structure and other products that a building model does not hold as elements.
        static readonly HashSet<string> NotElements = new HashSet<string> {
            "IFCSITE", "IFCBUILDING", "IFCBUILDINGSTOREY", "IFCSPACE", "IFCOPENINGELEMENT", "IFCGRID", "IFCANNOTATION" };

        static readonly Dictionary<string, BuiltInCategory> Categories = new Dictionary<string, BuiltInCategory> {
            { "IFCWALL", BuiltInCategory.OST_Walls }, { "IFCWALLSTANDARDCASE", BuiltInCategory.OST_Walls },
            { "IFCCURTAINWALL", BuiltInCategory.OST_Walls }, { "IFCSLAB", BuiltInCategory.OST_Floors },
            { "IFCROOF", BuiltInCategory.OST_Roofs }, { "IFCCOLUMN", BuiltInCategory.OST_StructuralColumns },
            { "IFCBEAM", BuiltInCategory.OST_StructuralFraming }, { "IFCFOOTING", BuiltInCategory.OST_StructuralFoundation },
            { "IFCDOOR", BuiltInCategory.OST_Doors }, { "IFCWINDOW", BuiltInCategory.OST_Windows },
            { "IFCSTAIR", BuiltInCategory.OST_Stairs }, { "IFCSTAIRFLIGHT", BuiltInCategory.OST_Stairs },
            { "IFCRAILING", BuiltInCategory.OST_StairsRailing }, { "IFCPLATE", BuiltInCategory.OST_CurtainWallPanels },
            { "IFCMEMBER", BuiltInCategory.OST_CurtainWallMullions }, { "IFCFURNISHINGELEMENT", BuiltInCategory.OST_Furniture },
            { "IFCFURNITURE", BuiltInCategory.OST_Furniture }, { "IFCCOVERING", BuiltInCategory.OST_Ceilings },
            { "IFCRAMP", BuiltInCategory.OST_Ramps }, { "IFCSANITARYTERMINAL", BuiltInCategory.OST_PlumbingFixtures } };

        sealed class Ent { public string Type; public List<object> A; }

        // ---- reading ----

        /// <summary>A document from an IFC file: a level for each IfcBuildingStorey, a DirectShape for
        /// each product with a placement and a shape, boxed from its shape's points.</summary>
        internal static Document Read(string path)
        {
            string text = File.ReadAllText(path);
            if (!text.TrimStart().StartsWith("ISO-10303-21", StringComparison.Ordinal))
                throw new InvalidDataException("the Revit stand-in reads IFC STEP text only, not " + Path.GetFileName(path));
            var ents = Parse(text);
            double ft = FeetPerUnit(ents);
            var doc = new Document();
            doc.Add(new ViewFamilyType { Name = "3D View", ViewFamily = ViewFamily.ThreeDimensional });
            foreach (var kv in ents.OrderBy(kv => kv.Key))
            {
                Ent e = kv.Value;
                if (e.Type == "IFCBUILDINGSTOREY" && e.A.Count > 5)
                {
                    double z = e.A.Count > 9 && e.A[9] is double ? (double)e.A[9] : Place(ents, e.A[5])[2];
                    doc.Add(new Level { Name = e.A[2] as string, Elevation = z * ft, Category = doc.Category(BuiltInCategory.OST_Levels, CategoryType.Annotation) });
                    continue;
                }
                if (NotElements.Contains(e.Type) || e.A.Count < 7 || !Is(ents, e.A[5], "IFCLOCALPLACEMENT") || !Is(ents, e.A[6], "IFCPRODUCTDEFINITIONSHAPE"))
                    continue;
                BuiltInCategory bic;
                if (!Categories.TryGetValue(e.Type, out bic)) bic = BuiltInCategory.OST_GenericModel;
                var pts = new List<double[]>();
                Points(ents, (int)e.A[6], Place(ents, e.A[5]), pts);
                var el = doc.Add(new DirectShape { Name = e.A[2] as string, IfcType = e.Type, Category = doc.Category(bic, CategoryType.Model) });
                if (pts.Count > 0)
                    el.Box = new BoundingBoxXYZ {
                        Min = new XYZ(pts.Min(p => p[0]) * ft, pts.Min(p => p[1]) * ft, pts.Min(p => p[2]) * ft),
                        Max = new XYZ(pts.Max(p => p[0]) * ft, pts.Max(p => p[1]) * ft, pts.Max(p => p[2]) * ft) };
            }
            return doc;
        }

        static bool Is(Dictionary<int, Ent> ents, object a, string type)
        {
            Ent e;
            return a is int && ents.TryGetValue((int)a, out e) && e.Type == type;
        }

        /// <summary>Feet in one length unit of the file (its IfcSIUnit for length; metres if none).</summary>
        static double FeetPerUnit(Dictionary<int, Ent> ents)
        {
            var u = ents.Values.FirstOrDefault(e => e.Type == "IFCSIUNIT" && e.A.Count > 3 && (e.A[1] as string) == ".LENGTHUNIT.");
            string prefix = u == null ? null : u.A[2] as string;
            double mm = prefix == ".MILLI." ? 1 : prefix == ".CENTI." ? 10 : prefix == ".DECI." ? 100 : prefix == ".KILO." ? 1e6 : 1000;
            return mm / MmPerFoot;
        }

        /// <summary>Entity instances of the DATA section: a reference is an int, a number a double, an
        /// enumeration a string in dots, a string its decoded text, an unset value null, a list a
        /// List&lt;object&gt;; a typed value such as IFCLABEL('x') is its inner value.</summary>
        static Dictionary<int, Ent> Parse(string s)
        {
            var ents = new Dictionary<int, Ent>();
            int p = s.IndexOf("DATA;", StringComparison.Ordinal);
            if (p < 0) return ents;
            p += 5;
            while (true)
            {
                Skip(s, ref p);
                if (p >= s.Length || s[p] != '#') break;
                int eq = s.IndexOf('=', p), par = s.IndexOf('(', eq);
                int id = int.Parse(s.Substring(p + 1, eq - p - 1).Trim(), IC);
                string type = s.Substring(eq + 1, par - eq - 1).Trim().ToUpperInvariant();
                p = par;
                ents[id] = new Ent { Type = type, A = (List<object>)Value(s, ref p) };
                p = s.IndexOf(';', p) + 1;
            }
            return ents;
        }

        /// <summary>Skips white space and /* comments */.</summary>
        static void Skip(string s, ref int p)
        {
            while (p < s.Length)
                if (char.IsWhiteSpace(s[p])) p++;
                else if (string.CompareOrdinal(s, p, "/*", 0, 2) == 0) p = s.IndexOf("*/", p + 2, StringComparison.Ordinal) + 2;
                else break;
        }

        static object Value(string s, ref int p)
        {
            Skip(s, ref p);
            char c = s[p];
            if (c == '(')
            {
                var list = new List<object>();
                p++;
                Skip(s, ref p);
                if (s[p] == ')') { p++; return list; }
                while (true)
                {
                    list.Add(Value(s, ref p));
                    Skip(s, ref p);
                    if (s[p++] == ')') return list;
                }
            }
            if (c == '\'')
            {
                var sb = new StringBuilder();
                for (p++; ; p++)
                {
                    if (s[p] == '\'') { if (p + 1 < s.Length && s[p + 1] == '\'') p++; else { p++; break; } }
                    sb.Append(s[p]);
                }
                return Decode(sb.ToString());
            }
            if (c == '#') { int q = p + 1; while (char.IsDigit(s[q])) q++; int r = int.Parse(s.Substring(p + 1, q - p - 1), IC); p = q; return r; }
            if (c == '$' || c == '*') { p++; return null; }
            if (c == '.') { int q = s.IndexOf('.', p + 1) + 1; string en = s.Substring(p, q - p); p = q; return en; }
            if (char.IsLetter(c))
            {
                while (s[p] != '(') p++;
                var inner = (List<object>)Value(s, ref p);
                return inner.Count > 0 ? inner[0] : null;
            }
            int b = p;
            while (p < s.Length && "0123456789.+-Ee".IndexOf(s[p]) >= 0) p++;
            return double.Parse(s.Substring(b, p - b), NumberStyles.Float, IC);
        }

        /// <summary>STEP string escapes: \X2\ runs of UTF-16 hex, \X4\ runs of code points, \\ a backslash.</summary>
        static string Decode(string s)
        {
            s = Regex.Replace(s, @"\\X2\\((?:[0-9A-Fa-f]{4})*)\\X0\\", m => string.Concat(
                Enumerable.Range(0, m.Groups[1].Length / 4).Select(k => (char)Convert.ToInt32(m.Groups[1].Value.Substring(4 * k, 4), 16))));
            s = Regex.Replace(s, @"\\X4\\((?:[0-9A-Fa-f]{8})*)\\X0\\", m => string.Concat(
                Enumerable.Range(0, m.Groups[1].Length / 8).Select(k => char.ConvertFromUtf32(Convert.ToInt32(m.Groups[1].Value.Substring(8 * k, 8), 16)))));
            return s.Replace(@"\\", @"\");
        }

        // A placement is twelve numbers: origin, then the x, y and z axes, all in world coordinates.
        static readonly double[] Identity = { 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        static double[] Coords(Dictionary<int, Ent> ents, object a, double[] fallback)
        {
            if (!(a is int)) return fallback;
            var c = ((List<object>)ents[(int)a].A[0]).Select(v => (double)v).ToList();
            while (c.Count < 3) c.Add(0);
            return c.ToArray();
        }

        static double[] Apply(double[] t, double[] v, bool point)
        {
            var r = new double[3];
            for (int i = 0; i < 3; i++) r[i] = (point ? t[i] : 0) + t[3 + i] * v[0] + t[6 + i] * v[1] + t[9 + i] * v[2];
            return r;
        }

        /// <summary>The placement <paramref name="local"/> given inside the placement <paramref name="t"/>.</summary>
        static double[] Compose(double[] t, double[] local)
        {
            return Apply(t, local, true).Concat(Apply(t, local.Skip(3).Take(3).ToArray(), false))
                .Concat(Apply(t, local.Skip(6).Take(3).ToArray(), false)).Concat(Apply(t, local.Skip(9).ToArray(), false)).ToArray();
        }

        /// <summary>An IfcAxis2Placement3D or 2D: location, z axis (Axis) and x axis (RefDirection).</summary>
        static double[] Axis(Dictionary<int, Ent> ents, object a)
        {
            if (!(a is int)) return Identity;
            Ent e = ents[(int)a];
            bool three = e.Type == "IFCAXIS2PLACEMENT3D";
            double[] o = Coords(ents, e.A[0], new double[3]);
            double[] z = three ? Unit(Coords(ents, e.A[1], new double[] { 0, 0, 1 })) : new double[] { 0, 0, 1 };
            double[] x = Coords(ents, e.A[three ? 2 : 1], new double[] { 1, 0, 0 });
            double d = x[0] * z[0] + x[1] * z[1] + x[2] * z[2];
            x = Unit(new[] { x[0] - d * z[0], x[1] - d * z[1], x[2] - d * z[2] });
            double[] y = { z[1] * x[2] - z[2] * x[1], z[2] * x[0] - z[0] * x[2], z[0] * x[1] - z[1] * x[0] };
            return o.Concat(x).Concat(y).Concat(z).ToArray();
        }

        static double[] Unit(double[] v)
        {
            double n = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            return v.Select(c => c / n).ToArray();
        }

        /// <summary>An IfcLocalPlacement in world coordinates, through the placements it is relative to.</summary>
        static double[] Place(Dictionary<int, Ent> ents, object a)
        {
            if (!(a is int)) return Identity;
            Ent e = ents[(int)a];
            return Compose(Place(ents, e.A[0]), Axis(ents, e.A[1]));
        }

        /// <summary>Adds the world points of a shape: extruded solids give their profile at both ends,
        /// a boolean result its first operand, any other item the Cartesian points it is made of.</summary>
        static void Points(Dictionary<int, Ent> ents, int id, double[] t, List<double[]> pts)
        {
            Ent e = ents[id];
            switch (e.Type)
            {
                case "IFCCARTESIANPOINT": pts.Add(Apply(t, Coords(ents, id, null), true)); return;
                case "IFCAXIS2PLACEMENT2D": case "IFCAXIS2PLACEMENT3D": case "IFCDIRECTION": return;
                case "IFCBOOLEANRESULT": case "IFCBOOLEANCLIPPINGRESULT": Points(ents, (int)e.A[1], t, pts); return;
                case "IFCRECTANGLEPROFILEDEF":
                    double hx = (double)e.A[3] / 2, hy = (double)e.A[4] / 2;
                    double[] at = Compose(t, Axis(ents, e.A[2]));
                    foreach (var c in new[] { new[] { -hx, -hy, 0 }, new[] { hx, -hy, 0 }, new[] { hx, hy, 0 }, new[] { -hx, hy, 0 } })
                        pts.Add(Apply(at, c, true));
                    return;
                case "IFCEXTRUDEDAREASOLID":
                    var profile = new List<double[]>();
                    Points(ents, (int)e.A[0], Identity, profile);
                    double[] st = Compose(t, Axis(ents, e.A[1])), d = Coords(ents, e.A[2], null);
                    double depth = (double)e.A[3];
                    foreach (var q in profile)
                    {
                        pts.Add(Apply(st, q, true));
                        pts.Add(Apply(st, new[] { q[0] + d[0] * depth, q[1] + d[1] * depth, q[2] + d[2] * depth }, true));
                    }
                    return;
            }
            foreach (int r in Refs(e.A)) Points(ents, r, t, pts);
        }

        static IEnumerable<int> Refs(List<object> attrs)
        {
            foreach (object a in attrs)
                if (a is int) yield return (int)a;
                else if (a is List<object>) foreach (int r in Refs((List<object>)a)) yield return r;
        }

        // ---- writing ----

        /// <summary>Writes the levels as storeys and each model element that has a box as its IFC
        /// class, placed at the box's low corner with an extruded rectangle of the box's size, in mm.</summary>
        internal static void Write(Document doc, string path, bool ifc4)
        {
            var data = new StringBuilder();
            int n = 0;
            Func<string, int> add = line => { data.Append('#').Append(++n).Append('=').Append(line).Append(";\n"); return n; };
            Func<double, string> mm = v => (v * MmPerFoot).ToString("0.0#####", IC);
            Func<int, string> gid = i => "'" + i.ToString("D22", IC) + "'";
            int unit = add("IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.)");
            int units = add("IFCUNITASSIGNMENT((#" + unit + "))");
            int origin = add("IFCCARTESIANPOINT((0.,0.,0.))");
            int wcs = add("IFCAXIS2PLACEMENT3D(#" + origin + ",$,$)");
            int ctx = add("IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#" + wcs + ",$)");
            add("IFCPROJECT(" + gid(0) + ",$," + Str(Path.GetFileNameWithoutExtension(path)) + ",$,$,$,$,(#" + ctx + "),#" + units + ")");
            int up = add("IFCDIRECTION((0.,0.,1.))");
            foreach (Level l in doc.Elements.OfType<Level>())
            {
                int pt = add("IFCCARTESIANPOINT((0.,0.," + mm(l.Elevation) + "))");
                int lp = add("IFCLOCALPLACEMENT($,#" + add("IFCAXIS2PLACEMENT3D(#" + pt + ",$,$)") + ")");
                add("IFCBUILDINGSTOREY(" + gid(n) + ",$," + Str(l.Name) + ",$,$,#" + lp + ",$,$,.ELEMENT.," + mm(l.Elevation) + ")");
            }
            foreach (Element e in doc.Elements.Where(e => e.IfcType != null && e.Box != null))
            {
                XYZ a = e.Box.Min, b = e.Box.Max;
                int corner = add("IFCCARTESIANPOINT((" + mm(a.X) + "," + mm(a.Y) + "," + mm(a.Z) + "))");
                int lp = add("IFCLOCALPLACEMENT($,#" + add("IFCAXIS2PLACEMENT3D(#" + corner + ",$,$)") + ")");
                int mid = add("IFCCARTESIANPOINT((" + mm((b.X - a.X) / 2) + "," + mm((b.Y - a.Y) / 2) + "))");
                int prof = add("IFCRECTANGLEPROFILEDEF(.AREA.,$,#" + add("IFCAXIS2PLACEMENT2D(#" + mid + ",$)") + "," + mm(b.X - a.X) + "," + mm(b.Y - a.Y) + ")");
                int solid = add("IFCEXTRUDEDAREASOLID(#" + prof + ",#" + wcs + ",#" + up + "," + mm(b.Z - a.Z) + ")");
                int shape = add("IFCSHAPEREPRESENTATION(#" + ctx + ",'Body','SweptSolid',(#" + solid + "))");
                int pds = add("IFCPRODUCTDEFINITIONSHAPE($,$,(#" + shape + "))");
                add(e.IfcType + "(" + gid(n) + ",$," + Str(e.Name) + ",$,$,#" + lp + ",#" + pds + ",$" + (ifc4 ? ",$" : "") + ")");
            }
            File.WriteAllText(path, "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('ViewDefinition [CoordinationView_V2.0]'),'2;1');\n"
                + "FILE_NAME(" + Str(Path.GetFileName(path)) + ",'" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", IC) + "',(''),(''),'Revit stand-in','Revit stand-in','');\n"
                + "FILE_SCHEMA(('" + (ifc4 ? "IFC4" : "IFC2X3") + "'));\nENDSEC;\nDATA;\n" + data + "ENDSEC;\nEND-ISO-10303-21;\n");
        }

        /// <summary>A STEP string: quotes doubled, backslashes escaped, characters outside ASCII as \X2\ hex.</summary>
        static string Str(string s)
        {
            if (s == null) return "$";
            return "'" + string.Concat(s.Select(c => c == '\'' ? "''" : c == '\\' ? @"\\" : c >= 32 && c < 127 ? c.ToString()
                : @"\X2\" + ((int)c).ToString("X4", IC) + @"\X0\")) + "'";
        }
    }
}
