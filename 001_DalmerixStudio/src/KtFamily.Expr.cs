/*
 * Compiles a formula text once into a tree of closures that can later be run against any name
 * lookup, so the same text gives new results as the values change. Parsing is recursive descent
 * over src with i as the cursor. Or calls And, And calls Cmp, and Cmp reads its operands through
 * Add, so || binds loosest and comparisons bind tighter than &&.
 */
using System;
using System.Collections.Generic;

namespace Dalmerix.Studio
{
    public static partial class KtFamily
    {
        public sealed partial class Expr
        {
            readonly string src;
            /// <summary>
            /// The parse cursor into src; it only moves forward.
            /// </summary>
            int i;
            readonly HashSet<string> refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            readonly Func<Func<string, double>, double> fn;

            /// <summary>Parses the whole text; anything left over is an error.</summary>
            public Expr(string s)
            {
                src = s ?? "";
                // After Or returns, anything beyond whitespace is an error. For example, "a<b<c"
                // reads a<b and then fails on the leftover "<c".
                fn = Or();
                Skip();
                if (i < src.Length) throw new FormatException("thừa '" + src.Substring(i) + "'");
            }

            /// <summary>The names the expression reads.</summary>
            public IReadOnlyCollection<string> Refs => refs;

            public double Run(Func<string, double> look) => fn(look);

            void Skip() { while (i < src.Length && char.IsWhiteSpace(src[i])) i++; }

            bool Eat(string t)
            {
                Skip();
                // The match is ordinal and case-sensitive at the cursor, and the cursor does not
                // move when there is no match.
                if (string.CompareOrdinal(src, i, t, 0, t.Length) != 0) return false;
                i += t.Length;
                return true;
            }

            // Logic and comparison give 1 or 0; any non-zero value counts as true.
            Func<Func<string, double>, double> Or()
            {
                var a = And();
                // Groups left to right, so a || b || c becomes (a || b) || c. The right side runs
                // only when the left side is 0.
                while (Eat("||")) { var l = a; var r = And(); a = k => l(k) != 0 || r(k) != 0 ? 1 : 0; }
                return a;
            }
            Func<Func<string, double>, double> And()
            {
                var a = Cmp();
                // The right side runs only when the left side is non-zero.
                while (Eat("&&")) { var l = a; var r = Cmp(); a = k => l(k) != 0 && r(k) != 0 ? 1 : 0; }
                return a;
            }
            Func<Func<string, double>, double> Cmp()
            {
                var a = Add();
                // Two-character operators are tried first so "<=" is not read as "<".
                foreach (var op in new[] { "<=", ">=", "<>", "!=", "==", "<", ">", "=" })
                {
                    // Only the first operator that matches is used, and only one comparison is
                    // read per level.
                    if (!Eat(op)) continue;
                    var l = a; var r = Add();
                    // Every test has 1e-9 slack: "<" needs x below y by more than 1e-9, so values
                    // that close count as equal, and "<=" and ">=" accept them. "=" and "==" mean
                    // the same.
                    Func<double, double, bool> t = op switch
                    {
                        "<=" => (x, y) => x <= y + 1e-9,
                        ">=" => (x, y) => x >= y - 1e-9,
                        "<" => (x, y) => x < y - 1e-9,
                        ">" => (x, y) => x > y + 1e-9,
                        "<>" or "!=" => (x, y) => Math.Abs(x - y) > 1e-9,
                        _ => (x, y) => Math.Abs(x - y) <= 1e-9,
                    };
                    return k => t(l(k), r(k)) ? 1 : 0;
                }
                return a;
            }
        }
    }
}
