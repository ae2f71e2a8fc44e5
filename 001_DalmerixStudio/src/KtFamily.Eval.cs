/*
 * Evaluates a family definition for one type into a Result. It first works out every parameter and
 * plane value, then applies the plane constraints and builds each plane's frame. After that it
 * builds each element's geometry and cuts the voids out at the end. All values come from one
 * memoizing resolver, look, that reads a name's override, formula, instance value or type value,
 * so formulas may refer to each other in any order, and a set of names in progress turns a cycle
 * into an error. Failures are recorded per parameter, plane, constraint and element instead of
 * being thrown, and elements are built only when the value stage leaves r.Ok. Localize and Swap
 * rewrite names inside every formula text of a definition in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio
{
    /// <summary>Building a family: parameter values and formulas, reference planes and their constraints, then the elements.</summary>
    public static partial class KtFamily
    {
        /// <summary>
        /// Filled on first read and then kept; Template is called once for each of the 28 indices.
        /// </summary>
        static string[] templateNames;
        /// <summary>Names of the built-in templates, index k being the name of Template(k).</summary>
        public static string[] TemplateNames => templateNames ??= Enumerable.Range(0, 28).Select(k => Template(k).Name).ToArray();

        /// <summary>
        /// A parameter's value is taken in this order: an entry in over, then its formula, then an
        /// entry in inst (instance parameters only), then the chosen type's value, then its stored
        /// Value. chain is only passed on to nested families.
        /// </summary>
        public static Result Eval(Def d, string type, IDictionary<string, double> inst, IDictionary<string, double> over, List<string> chain)
        {
            var r = new Result();
            FType ft = null;
            // An empty type means no type. A named type that is not found stops here with only
            // that error.
            if (!string.IsNullOrEmpty(type) && (ft = d.T(type)) == null) { r.Errors.Add("không có kiểu " + type); return r; }
            // Names with spaces ("Đáy hộp") may stand bare in a formula; they are bracketed before parsing.
            var spaced = d.Params.Select(p => p.Name).Concat(d.Planes.Select(p => p.Name))
                .Where(n => !string.IsNullOrEmpty(n) && n.Contains(' ')).OrderByDescending(n => n.Length).ToList();
            // Compiled expressions are keyed by the formula text after bracketing, so text shared
            // by several fields is parsed once per Eval.
            var parsed = new Dictionary<string, Expr>();
            // Holds the names whose value is being worked out right now; meeting one of them again
            // means a formula reaches back to itself.
            var busy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Declared before it is set so that coord and look can call each other.
            Func<string, double> look = null;
            Func<string, double> coord = s =>
            {
                string f = (s ?? "").Trim();
                // A formula that already holds '[' is taken as written, and no bare spaced name in
                // it is bracketed.
                if (!f.Contains('['))
                    foreach (var n in spaced) if (HasName(f, n)) f = Bracket(f, n);
                if (!parsed.TryGetValue(f, out var x)) parsed[f] = x = new Expr(f);
                return x.Run(look);
            };
            look = n =>
            {
                // Values already worked out are returned at once, parameters before planes; this
                // memo is what lets formulas refer to each other in any order.
                if (r.P.TryGetValue(n, out double v) || r.Planes.TryGetValue(n, out v)) return v;
                // Add fails when the name is already in progress. For example, with A = B + 1 and
                // B = A, look(A) calls look(B), which calls look(A) and throws.
                if (!busy.Add(n)) throw new InvalidOperationException("công thức vòng qua \"" + n + "\"");
                // The name leaves busy in finally, even when its formula throws, so a later lookup
                // of the same name tries again and reports its own error.
                try
                {
                    // A parameter is found before a plane, so it wins over a plane of the same
                    // name.
                    var p = d.P(n);
                    if (p != null)
                    {
                        // An instance value is read only for a parameter marked Instance; type
                        // values and the default apply to every parameter.
                        v = over != null && over.TryGetValue(p.Name, out double ov) ? ov
                            : !string.IsNullOrWhiteSpace(p.Formula) ? coord(p.Formula)
                            : p.Instance && inst != null && inst.TryGetValue(p.Name, out double iv) ? iv
                            : ft != null && ft.Values.TryGetValue(p.Name, out double tv) ? tv : p.Value;
                        // Limits are formulas too and are compared with 1e-9 slack; a value out of
                        // range throws and is not stored.
                        if (!string.IsNullOrWhiteSpace(p.Min) && v < coord(p.Min) - 1e-9) throw new InvalidOperationException(F(v) + " nhỏ hơn " + p.Min);
                        if (!string.IsNullOrWhiteSpace(p.Max) && v > coord(p.Max) + 1e-9) throw new InvalidOperationException(F(v) + " lớn hơn " + p.Max);
                        // Stored under the parameter's own spelling of the name, not the spelling
                        // that was asked for.
                        return r.P[p.Name] = v;
                    }
                    var pl = d.Planes.FirstOrDefault(q => string.Equals(q.Name, n, StringComparison.OrdinalIgnoreCase));
                    // A plane with no formula stands at 0.
                    if (pl != null) return r.Planes[pl.Name] = string.IsNullOrWhiteSpace(pl.Formula) ? 0 : coord(pl.Formula);
                    throw new InvalidOperationException("không có tham số / mặt \"" + n + "\"");
                }
                finally { busy.Remove(n); }
            };
            // Parameters are resolved in list order, and each failure is recorded under its name
            // while the loop goes on. A parameter that reads a failed one fails too, because the
            // failed value was never stored.
            foreach (var p in d.Params)
                try { look(p.Name); } catch (Exception ex) { r.Errors.Add(p.Name + ": " + ex.Message); }
            foreach (var pl in d.Planes)
                try { look(pl.Name); } catch (Exception ex) { r.Errors.Add("mặt " + pl.Name + ": " + ex.Message); }
            // Runs once all planes have values and may move free planes. The frames below are
            // built from the moved values.
            Constrain(d, r, coord);
            // Only planes that ended up with a value get a frame.
            foreach (var pl in d.Planes.Where(q => r.Planes.ContainsKey(q.Name)))
                try { r.Frames[pl.Name] = Frame(pl, r.Planes[pl.Name], coord); } catch (Exception ex) { r.Errors.Add("mặt " + pl.Name + ": " + ex.Message); }
            if (!r.Ok) return r;

            var voids = new List<List<double>>();
            foreach (var el in d.Elems)
            {
                // Counts taken before the element, so Repeat can tell which boxes, solids, lines
                // and voids this element just added.
                int nb = r.Boxes.Count, ns = r.Solids.Count, nl = r.Lines.Count, nvd = voids.Count;
                try
                {
                    // Visible is a formula: exactly 0 hides the element, and any other value shows
                    // it.
                    if (!string.IsNullOrWhiteSpace(el.Visible) && coord(el.Visible) == 0) continue;
                    Build(d, el, r, voids, look, coord, chain);
                    // The repeat count N is itself a formula.
                    if (!string.IsNullOrWhiteSpace(el.N)) Repeat(el, r, voids, nb, ns, nl, nvd, coord(el.N), coord);
                }
                catch (Exception ex) { r.Errors.Add(el.Name + ": " + ex.Message); }
            }
            // Voids are cut only after every element is built, so a void also cuts elements listed
            // after it.
            Cut(r, voids);
            return r;
        }

        /// <summary>
        /// Wraps every whole-word occurrence of n in f in square brackets.
        /// </summary>
        static string Bracket(string f, string n) => Swap(f, n, "[" + n + "]");

        /// <summary>Puts `to` for every whole-word `n` in `f` (the same word rule as HasName).</summary>
        static string Swap(string f, string n, string to)
        {
            if (string.IsNullOrEmpty(f)) return f;
            // Matching ignores case.
            int at = f.IndexOf(n, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                int e = at + n.Length;
                // A match counts as a whole word when no letter, digit or underscore stands right
                // before or after it. For example, n "W" in "W+W2" matches only the first W.
                bool whole = (at == 0 || !char.IsLetterOrDigit(f[at - 1]) && f[at - 1] != '_') && (e >= f.Length || !char.IsLetterOrDigit(f[e]) && f[e] != '_');
                // The search resumes after the inserted text, so a replacement that contains n, as
                // "[n]" does, is not matched again and the loop ends.
                if (whole) { f = f.Substring(0, at) + to + f.Substring(e); e = at + to.Length; }
                at = f.IndexOf(n, e, StringComparison.OrdinalIgnoreCase);
            }
            return f;
        }

        /// <summary>Gives the template's parameters and planes their English names (Lang.T) and rewrites every formula that reads them.</summary>
        static void Localize(Def d)
        {
            // Each distinct name is handled once, longest first.
            foreach (var n in d.Params.Select(p => p.Name).Concat(d.Planes.Select(p => p.Name)).Distinct().OrderByDescending(n => n.Length).ToList())
            {
                string to = Lang.T(n);
                // Names that Lang.T returns unchanged need no rewrite.
                if (to == n) continue;
                string S(string f) => Swap(f, n, to);
                // The name itself is matched exactly, while the formula rewrite ignores case.
                foreach (var p in d.Params) { if (p.Name == n) p.Name = to; p.Formula = S(p.Formula); p.Min = S(p.Min); p.Max = S(p.Max); }
                foreach (var pl in d.Planes) { if (pl.Name == n) pl.Name = to; pl.Formula = S(pl.Formula); pl.Pt = S(pl.Pt); pl.Ang = S(pl.Ang); pl.Tilt = S(pl.Tilt); }
                foreach (var c in d.Cons) { c.Planes = S(c.Planes); c.Value = S(c.Value); }
                // The type's value moves to the new key, and the old key is dropped.
                foreach (var t in d.Types.Where(t => t.Values.ContainsKey(n))) { t.Values[to] = t.Values[n]; t.Values.Remove(n); }
                foreach (var el in d.Elems)
                {
                    el.X0 = S(el.X0); el.X1 = S(el.X1); el.Y0 = S(el.Y0); el.Y1 = S(el.Y1); el.Z0 = S(el.Z0); el.Z1 = S(el.Z1);
                    el.A = S(el.A); el.N = S(el.N); el.Step = S(el.Step); el.Visible = S(el.Visible);
                    // WP is a bare plane name, not a formula, so it is compared whole and exactly.
                    if (el.WP == n) el.WP = to;
                    // Point and profile lists are rewritten in place, entry by entry.
                    foreach (var l in new[] { el.Pts, el.Prof, el.ArrPts, el.Map }) for (int k = 0; k < l.Count; k++) l[k] = S(l[k]);
                }
            }
        }

        /// <summary>
        /// DIM keeps the distance from the first plane to the second at its value, EQ spaces the listed
        /// planes evenly between the first and the last. Only a free plane is moved; a constraint that
        /// no free plane can meet is an error.
        /// </summary>
        static void Constrain(Def d, Result r, Func<string, double> coord)
        {
            bool Free(string n) => d.Planes.Any(q => q.Free && string.Equals(q.Name, n, StringComparison.OrdinalIgnoreCase));
            // Constraints run in list order. A later one may move a plane that an earlier one set
            // or checked, and the earlier one is not checked again.
            foreach (var c in d.Cons)
            {
                // Empty entries, such as those from "A,,B" or a trailing comma, are dropped before
                // the count checks below.
                var ns = SplitTop(c.Planes ?? "", ',').Where(n => n.Length > 0).ToList();
                try
                {
                    var missing = ns.FirstOrDefault(n => !r.Planes.ContainsKey(n));
                    if (missing != null) throw new InvalidOperationException("không có mặt \"" + missing + "\"");
                    if (c.Kind == "DIM" && ns.Count == 2)
                    {
                        double v = coord(c.Value);
                        // The second plane moves if it is free, otherwise the first. If neither is
                        // free, the present distance must match within 0.01. Example: A at 0, B
                        // free, value 600 gives B = 600.
                        if (Free(ns[1])) r.Planes[ns[1]] = r.Planes[ns[0]] + v;
                        else if (Free(ns[0])) r.Planes[ns[0]] = r.Planes[ns[1]] - v;
                        else if (Math.Abs(r.Planes[ns[1]] - r.Planes[ns[0]] - v) > 0.01)
                            throw new InvalidOperationException(ns[0] + " → " + ns[1] + " = " + F(r.Planes[ns[1]] - r.Planes[ns[0]]) + " khác " + F(v));
                    }
                    else if (c.Kind == "EQ" && ns.Count >= 3)
                    {
                        // The first and last planes are the endpoints; they are read here and
                        // never moved.
                        double a = r.Planes[ns[0]], b = r.Planes[ns[^1]];
                        for (int k = 1; k < ns.Count - 1; k++)
                        {
                            // Example: four planes with the first at 0 and the last at 900 put the
                            // inner two at 300 and 600.
                            double at = a + (b - a) * k / (ns.Count - 1);
                            if (Free(ns[k])) r.Planes[ns[k]] = at;
                            else if (Math.Abs(r.Planes[ns[k]] - at) > 0.01) throw new InvalidOperationException(ns[k] + " không cách đều");
                        }
                    }
                    else throw new InvalidOperationException("ràng buộc lạ");
                }
                catch (Exception ex) { r.Errors.Add("ràng buộc " + c.Kind + " (" + c.Planes + "): " + ex.Message); }
            }
        }

        /// <summary>
        /// [origin, X, Y, Z] of a plane. An X, Y or Z plane is the world axes moved to its place; a P
        /// plane stands at Pt, its X turned Ang° about the vertical and its Y tilted Tilt° up from the
        /// plan, moved by its value along its normal.
        /// </summary>
        static double[] Frame(Plane pl, double at, Func<string, double> coord)
        {
            // The frame is 12 numbers: origin, then the X, Y and Z axis directions. Axis ignores
            // case.
            switch ((pl.Axis ?? "").ToUpperInvariant())
            {
                // An X, Y or Z plane keeps the world axes, with its origin moved to its value on
                // that axis.
                case "X": return new double[] { at, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1 };
                case "Y": return new double[] { 0, at, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1 };
                case "Z": return new double[] { 0, 0, at, 1, 0, 0, 0, 1, 0, 0, 0, 1 };
            }
            // Missing or empty Pt components count as 0, and components after the third are
            // ignored.
            var pt = SplitTop(pl.Pt ?? "", ',').Select(s => s.Length == 0 ? 0 : coord(s)).ToList();
            while (pt.Count < 3) pt.Add(0);
            double a = (string.IsNullOrWhiteSpace(pl.Ang) ? 0 : coord(pl.Ang)) * Math.PI / 180;
            double t = (string.IsNullOrWhiteSpace(pl.Tilt) ? 0 : coord(pl.Tilt)) * Math.PI / 180;
            // x stays horizontal, turned Ang from world X. y is x's horizontal perpendicular,
            // raised by Tilt.
            double[] x = { Math.Cos(a), Math.Sin(a), 0 }, y = { -Math.Sin(a) * Math.Cos(t), Math.Cos(a) * Math.Cos(t), Math.Sin(t) };
            // z is the cross product x × y, the plane normal.
            double[] z = { x[1] * y[2] - x[2] * y[1], x[2] * y[0] - x[0] * y[2], x[0] * y[1] - x[1] * y[0] };
            // Example: Ang 0 and Tilt 0 give the world axes, with the origin lifted by the value
            // along Z. Tilt 90 gives y = (0,0,1) and z = (0,-1,0): a vertical plane moved by the
            // value along -Y.
            return new[] { pt[0] + at * z[0], pt[1] + at * z[1], pt[2] + at * z[2], x[0], x[1], x[2], y[0], y[1], y[2], z[0], z[1], z[2] };
        }

        static void Build(Def d, Elem el, Result r, List<List<double>> voids, Func<string, double> look, Func<string, double> coord, List<string> chain)
        {
            // An empty field counts as 0.
            double C(string s) => string.IsNullOrWhiteSpace(s) ? 0 : coord(s);
            List<double[]> Pts(List<string> l) => l.Select(q =>
            {
                var c = SplitTop(q ?? "", ',');
                if (c.Count < 2) throw new FormatException("điểm \"" + q + "\" cần x, y");
                // Two coordinates give a 2D point, and three or more give a 3D point; anything
                // after the third is ignored.
                return c.Count >= 3 ? new[] { coord(c[0]), coord(c[1]), coord(c[2]) } : new[] { coord(c[0]), coord(c[1]) };
            }).ToList();
            double[] frame = null;
            // An unknown work plane fails the element even for kinds that never use the frame.
            if (!string.IsNullOrWhiteSpace(el.WP) && !r.Frames.TryGetValue(el.WP, out frame))
                throw new InvalidOperationException("không có mặt làm việc \"" + el.WP + "\"");
            int rgb = ParseRgb(el.Color);
            void Add(List<double> t)
            {
                if (t.Count == 0) throw new InvalidOperationException("hình không dựng được");
                // Meshes are moved into the work plane's frame before they are stored as a solid
                // or a void.
                if (frame != null) t = KtFamGeo.ToFrame(t, frame);
                if (el.Void) voids.Add(t);
                else r.Solids.Add(new Solid { Name = el.Name, T = t, Rgb = rgb, Glass = el.Glass, Plan = el.Plan });
            }
            switch ((el.Kind ?? "").ToUpperInvariant())
            {
                case "BOX":
                {
                    double x0 = C(el.X0), x1 = C(el.X1), y0 = C(el.Y0), y1 = C(el.Y1), z0 = C(el.Z0), z1 = C(el.Z1);
                    // An unframed solid box stays a Box, with its corners sorted so each min ≤
                    // max. A framed box or a void becomes a mesh.
                    if (frame == null && !el.Void)
                        r.Boxes.Add(new Box { Name = el.Name, X0 = Math.Min(x0, x1), X1 = Math.Max(x0, x1), Y0 = Math.Min(y0, y1), Y1 = Math.Max(y0, y1),
                            Z0 = Math.Min(z0, z1), Z1 = Math.Max(z0, z1), Rgb = rgb, Glass = el.Glass, Plan = el.Plan });
                    else Add(KtFamGeo.BoxMesh(Math.Min(x0, x1), Math.Max(x0, x1), Math.Min(y0, y1), Math.Max(y0, y1), Math.Min(z0, z1), Math.Max(z0, z1)));
                    break;
                }
                case "EXTR":
                {
                    string ax = (el.Axis ?? "XY").ToUpperInvariant();
                    // The sketch plane picks the fields that hold the extrusion range: XZ uses
                    // Y0..Y1, YZ uses X0..X1, and XY or anything else uses Z0..Z1.
                    var (a0, a1) = ax == "XZ" ? (el.Y0, el.Y1) : ax == "YZ" ? (el.X0, el.X1) : (el.Z0, el.Z1);
                    Add(KtFamGeo.Extrude(Pts(el.Pts), ax, C(a0), C(a1)));
                    break;
                }
                // Revolves about X0, Y0 through A degrees, or a full 360 when A is empty.
                case "REV": Add(KtFamGeo.Revolve(C(el.X0), C(el.Y0), Pts(el.Pts), string.IsNullOrWhiteSpace(el.A) ? 360 : coord(el.A))); break;
                case "SWEEP":
                {
                    var path = Pts(el.Pts);
                    // A path whose points all have three coordinates goes to Sweep3; any 2D point
                    // sends the path to Sweep at height Z0.
                    Add(path.All(p => p.Length >= 3) ? KtFamGeo.Sweep3(path, Pts(el.Prof)) : KtFamGeo.Sweep(path, C(el.Z0), Pts(el.Prof)));
                    break;
                }
                case "BLEND": Add(KtFamGeo.Blend(Pts(el.Pts), Pts(el.Prof), C(el.Z0), C(el.Z1))); break;
                // A nested family is placed at X0, Y0, Z0, with chain passed along.
                case "FAM": Nest(d, el, r, look, coord, C(el.X0), C(el.Y0), C(el.Z0), chain); break;
                // The 2D kinds go straight to Lines; they take neither the work plane frame nor
                // the Void flag.
                case "LINE": r.Lines.Add(new Shape2 { Kind = "LINE", V = new[] { C(el.X0), C(el.Y0), C(el.X1), C(el.Y1) } }); break;
                case "RECT": r.Lines.Add(new Shape2 { Kind = "RECT", V = new[] { C(el.X0), C(el.Y0), C(el.X1), C(el.Y1) } }); break;
                // An arc: centre X0, Y0, radius X1, from Z0° to Z1°.
                case "ARC": r.Lines.Add(new Shape2 { Kind = "ARC", V = new[] { C(el.X0), C(el.Y0), C(el.X1), C(el.Z0), C(el.Z1) } }); break;
                // Kind ignores case; a null or unknown kind fails the element.
                default: throw new InvalidOperationException("loại phần tử lạ \"" + el.Kind + "\"");
            }
        }

        /// <summary>Cuts every void out of the boxes and solids it overlaps; a box that is cut becomes a solid.</summary>
        static void Cut(Result r, List<List<double>> voids)
        {
            foreach (var v in voids)
            {
                var vb = KtFamGeo.Bounds(v);
                // The bounds are [x0, y0, z0, x1, y1, z1]. The overlap test is strict, so a box or
                // solid that only touches the void on a face is not cut.
                bool Hits(double[] b) => b[0] < vb[3] && vb[0] < b[3] && b[1] < vb[4] && vb[1] < b[4] && b[2] < vb[5] && vb[2] < b[5];
                // The matches are copied first, because the loop removes them from Boxes.
                foreach (var b in r.Boxes.Where(b => Hits(new[] { b.X0, b.Y0, b.Z0, b.X1, b.Y1, b.Z1 })).ToList())
                {
                    r.Boxes.Remove(b);
                    // The box becomes a mesh solid with the same name, colour, glass and plan
                    // flags, so the subtraction below can cut it.
                    r.Solids.Add(new Solid { Name = b.Name, T = KtFamGeo.BoxMesh(b.X0, b.X1, b.Y0, b.Y1, b.Z0, b.Z1), Rgb = b.Rgb, Glass = b.Glass, Plan = b.Plan });
                }
                foreach (var s in r.Solids.Where(s => Hits(KtFamGeo.Bounds(s.T))))
                {
                    // A null result counts as a failure and leaves the solid uncut. Voids run in
                    // order, so each later void sees solids already cut by earlier ones.
                    var t = KtFamGeo.Subtract(s.T, v);
                    if (t == null) r.VoidFails++; else { s.T = t; r.VoidCuts++; }
                }
            }
        }
    }
}
