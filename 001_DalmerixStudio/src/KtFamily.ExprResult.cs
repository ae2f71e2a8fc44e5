/*
 * Compiles arithmetic text into closures by recursive descent, so an expression is parsed once and
 * can be evaluated against different parameter values. Each grammar level returns a function that
 * takes a name resolver and yields a double. Precedence runs from Add (+ −) through Mul (* /) and
 * Pow (^) down to Unary and Primary, and parentheses re-enter Or. Bracketed or bare names become
 * resolver lookups recorded in refs, while an identifier followed by '(' becomes a function call.
 * The remaining types are plain containers for a build result: parameters, planes, frames, boxes,
 * 2D shapes, solids and errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalmerix.Studio
{
    public static partial class KtFamily
    {

        /// <summary>Biểu thức số học: [tên], số, + − * / ^ ( ), hàm if min max abs round roundup rounddown sqrt sin cos tan (góc theo độ).</summary>
        public sealed partial class Expr
        {
            /// <summary>
            /// Operators are left-associative: each new term wraps the accumulated closure, so
            /// "10-3-2" evaluates as (10-3)-2 = 5. Copying a into l before reassigning keeps the
            /// lambda from capturing a itself, which would make the closure call itself forever.
            /// </summary>
            Func<Func<string, double>, double> Add()
            {
                Func<Func<string, double>, double> a = Mul();
                while (true)
                {
                    if (Eat("+")) { var l = a; var r = Mul(); a = k => l(k) + r(k); }
                    else if (Eat("-")) { var l = a; var r = Mul(); a = k => l(k) - r(k); }
                    else return a;
                }
            }
            Func<Func<string, double>, double> Mul()
            {
                Func<Func<string, double>, double> a = Pow();
                while (true)
                {
                    if (Eat("*")) { var l = a; var r = Pow(); a = k => l(k) * r(k); }
                    else if (Eat("/"))
                    {
                        var l = a; var r = Pow();
                        // The divisor is checked at evaluation time, not parse time, so this
                        // throws only when the resolved divisor's magnitude is below 1e-12.
                        a = k => { var v = r(k); if (Math.Abs(v) < 1e-12) throw new DivideByZeroException("chia cho 0"); return l(k) / v; };
                    }
                    else return a;
                }
            }
            Func<Func<string, double>, double> Pow()
            {
                Func<Func<string, double>, double> a = Unary();
                // Only one ^ is consumed, and its right side is Unary, so 2^-1 gives 0.5. Because
                // the left operand is parsed by Unary first, -2^2 evaluates as (-2)^2 = 4.
                if (Eat("^")) { var l = a; var r = Unary(); return k => Math.Pow(l(k), r(k)); }
                return a;
            }
            Func<Func<string, double>, double> Unary()
            {
                if (Eat("-")) { var x = Unary(); return k => -x(k); }
                if (Eat("+")) return Unary();
                return Primary();
            }
            Func<Func<string, double>, double> Primary()
            {
                Skip();
                // Input ending where an operand is expected, such as "3+", fails here.
                if (i >= src.Length) throw new FormatException("thiếu toán hạng");
                char c = src[i];
                if (c == '(')
                {
                    i++;
                    var x = Or();
                    if (!Eat(")")) throw new FormatException("thiếu ')'");
                    return x;
                }
                if (char.IsDigit(c) || c == '.')
                {
                    int st = i;
                    while (i < src.Length && (char.IsDigit(src[i]) || src[i] == '.')) i++;
                    // An exponent is taken only when e is followed by a digit or sign; i += 2
                    // steps over both, so "1e5" parses as 100000, while an e followed by anything
                    // else ends the number.
                    if (i < src.Length && (src[i] == 'e' || src[i] == 'E') && i + 1 < src.Length
                        && (char.IsDigit(src[i + 1]) || src[i + 1] == '-' || src[i + 1] == '+'))
                        { i += 2; while (i < src.Length && char.IsDigit(src[i])) i++; }
                    if (!double.TryParse(src.Substring(st, i - st), NumberStyles.Float, IC, out double v))
                        throw new FormatException("số sai '" + src.Substring(st, i - st) + "'");
                    // A constant ignores the resolver.
                    return _ => v;
                }
                string name;
                if (c == '[')
                {
                    int e = src.IndexOf(']', i + 1);
                    if (e < 0) throw new FormatException("thiếu ']'");
                    // A bracketed name may contain spaces and operator characters; the text is
                    // trimmed, so "[ Width ]" looks up "Width".
                    name = src.Substring(i + 1, e - i - 1).Trim();
                    i = e + 1;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int st = i;
                    while (i < src.Length && (char.IsLetterOrDigit(src[i]) || src[i] == '_')) i++;
                    name = src.Substring(st, i - st);
                    Skip();
                    // Whitespace between a name and '(' is skipped, so "max (a, b)" is still a
                    // call; call names are not added to refs.
                    if (i < src.Length && src[i] == '(') { i++; return Call(name); }
                }
                else throw new FormatException("ký tự lạ '" + c + "'");
                // The name is recorded in refs at parse time, and its value is asked of the
                // resolver each time the closure runs.
                refs.Add(name);
                var nm = name;
                return k => k(nm);
            }
            Func<Func<string, double>, double> Call(string fn)
            {
                var args = new List<Func<Func<string, double>, double>>();
                Skip();
                if (!Eat(")"))
                {
                    // Arguments may be separated by commas or semicolons; "f()" leaves args empty,
                    // which Need rejects for fixed-arity functions.
                    do args.Add(Or()); while (Eat(",") || Eat(";"));
                    if (!Eat(")")) throw new FormatException("thiếu ')' sau đối số của " + fn);
                }
                Func<int, Func<Func<string, double>, double>> A = n => args[n];
                switch (fn.ToLowerInvariant())
                {
                    // Any nonzero condition counts as true, and only the chosen branch is
                    // evaluated, so if(0, 1/0, 2) yields 2 without throwing.
                    case "if": Need(3); return k => A(0)(k) != 0 ? A(1)(k) : A(2)(k);
                    // min and max take any number of arguments, but at least one.
                    case "min": if (args.Count < 1) throw new FormatException("min cần đối số"); return k => args.Min(a => a(k));
                    case "max": if (args.Count < 1) throw new FormatException("max cần đối số"); return k => args.Max(a => a(k));
                    case "abs": Need(1); return k => Math.Abs(A(0)(k));
                    // Midpoints round away from zero: 2.5 gives 3 and -2.5 gives -3.
                    case "round": Need(1); return k => Math.Round(A(0)(k), MidpointRounding.AwayFromZero);
                    // The 1e-9 tolerance absorbs floating error: roundup of 3.0000000001 gives 3
                    // rather than 4, and rounddown of 2.9999999999 gives 3.
                    case "roundup": Need(1); return k => Math.Ceiling(A(0)(k) - 1e-9);
                    case "rounddown": Need(1); return k => Math.Floor(A(0)(k) + 1e-9);
                    case "sqrt": Need(1); return k => Math.Sqrt(A(0)(k));
                    // Angles are in degrees and converted to radians, so sin(30) gives 0.5.
                    case "sin": Need(1); return k => Math.Sin(A(0)(k) * (Math.PI / 180.0));
                    case "cos": Need(1); return k => Math.Cos(A(0)(k) * (Math.PI / 180.0));
                    case "tan": Need(1); return k => Math.Tan(A(0)(k) * (Math.PI / 180.0));
                    default: throw new FormatException("không có hàm " + fn);
                }
                // Need demands an exact argument count; extra arguments fail just like missing
                // ones.
                void Need(int n) { if (args.Count != n) throw new FormatException(fn + " cần " + n + " đối số"); }
            }
        }

        /// <summary>Hình 2D của bản vẽ: loại (Kind) và dãy tọa độ V.</summary>
        public sealed class Shape2 { public string Kind; public double[] V; }

        /// <summary>Khối 3D khai trong family.</summary>
        public sealed class Solid { public string Name; public List<double> T; public bool Glass, Plan; public int Rgb = 0xC8C8C8; }

        /// <summary>Một khối hình hộp theo khuôn X/Y/Z.</summary>
        public sealed class Box
        {
            public string Name;
            public double X0, X1, Y0, Y1, Z0, Z1;
            public int Rgb = 0xC8C8C8;
            public bool Glass, Plan;
        }

        /// <summary>Kết quả dựng: tham số, mặt phẳng, khung, hình bản vẽ, hộp và khối 3D, lỗi.</summary>
        public sealed class Result
        {
            /// <summary>
            /// Lookups in P, Planes and Frames ignore letter case.
            /// </summary>
            public readonly Dictionary<string, double> P = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, double> Planes = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, double[]> Frames = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            public readonly List<Box> Boxes = new List<Box>();
            public readonly List<Shape2> Lines = new List<Shape2>();
            public readonly List<Solid> Solids = new List<Solid>();
            public readonly List<string> Errors = new List<string>();
            public int VoidCuts;
            public int VoidFails;
            /// <summary>
            /// Ok is true exactly when no error has been recorded.
            /// </summary>
            public bool Ok => Errors.Count == 0;
            /// <summary>
            /// Get returns def when the parameter is absent.
            /// </summary>
            public double Get(string n, double def) => P.TryGetValue(n, out double v) ? v : def;
        }

        /// <summary>Một chi tiết cụ thể của họ: Family/Type/Values.</summary>
        public sealed class Inst { public string Family, Type; public readonly Dictionary<string, double> Vals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase); }

        /// <summary>Khối 3D trong hệ tọa độ bản vẽ: các đỉnh + khuôn ngoài.</summary>
        public sealed class WBox { public double[][] P; public double Z0, Z1, X0, X1, Y0, Y1; public bool Glass; public string Name; public int Rgb; }
    }
}
