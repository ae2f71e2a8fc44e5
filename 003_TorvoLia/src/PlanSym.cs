/*
 * Parses tab-separated sample text into families keyed by type, block, state and a flip flag. It
 * then picks the sample that best fits a fixture and maps that sample's outline paths and solid
 * rings onto the fixture's size, centre and rotation. Load builds a new store and swaps it in at
 * the end, so Pick, FixedSize, Paths and Solids always read the last parse; before any Load they
 * find nothing and return null or false. BulgePts and CirclePts turn bulge polylines and circles
 * into plain vertex lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;

namespace TorvoLia
{
    // Kho pose mặt phẳng: nội suy pose của mẫu gần nhất rồi đổ vào đường bao của thiết bị.
    public static class PlanSym
    {
        // --- kho: theo họ ---
        static Dictionary<string, List<PlanSymSample>> fam = new Dictionary<string, List<PlanSymSample>>();
        /// <summary>
        /// Holds the label passed to the last Load; Loaded and Count both count families, not
        /// samples.
        /// </summary>
        public static string Source;
        public static bool Loaded { get { return fam.Count > 0; } }
        public static int Count { get { return fam.Count; } }

        // Khóa họ: loại + khối + trạng thái (+L).
        public static string Family(string type, string block, string state, string props)
        {
            // Null props counts as empty; e.g. type "A", block "B", state "C" with props
            // containing "LatTraiPhai = 1" gives "A|B|C|L".
            return type + "|" + block + "|" + state + (Regex.IsMatch(props ?? "", @"LatTraiPhai\s*=\s*1") ? "|L" : "");
        }

        // Khóa so Props: bỏ khoảng trắng, chữ thường.
        static string PropsKey(string p) { return Regex.Replace(p ?? "", @"\s+", "").ToLowerInvariant(); }

        /// <summary>
        /// Reads F (family), S (sample), p/c (shape) and z (solid) lines; each S joins the latest
        /// family and each shape or solid joins the latest kept sample; returns the family count.
        /// </summary>
        public static int Load(string text, string source)
        {
            // Filled separately and assigned only after the whole text is read, so the old store
            // is not touched while parsing.
            var parsed = new Dictionary<string, List<PlanSymSample>>();
            List<PlanSymSample> curFam = null; PlanSymSample cur = null;
            string curKey = "";
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string ln = raw.TrimEnd('\r');
                if (ln.Length < 2 || ln[0] == '#') continue;
                string[] p = ln.Split('\t');
                try
                {
                    switch (p[0])
                    {
                        // A repeated F key reopens its existing list, so its samples append;
                        // clearing cur drops shape lines until the next S.
                        case "F": curKey = p[1];
                            if (!parsed.TryGetValue(p[1], out curFam)) { curFam = new List<PlanSymSample>(); parsed[p[1]] = curFam; }
                            cur = null; break;
                        case "S":
                            // An S before any F is ignored; columns are width, depth, origin x,
                            // origin y, fixed flag and optional props.
                            if (curFam == null) break;
                            cur = new PlanSymSample { W = P(p[1]), D = P(p[2]), OX = P(p[3]), OY = P(p[4]), Fixed = p[5] == "1",
                                                      Props = p.Length > 6 ? p[6] : "" };
                            cur.Fam = curKey; // khóa họ
                            cur.PropsKey = PropsKey(cur.Props);
                            // Samples with W or D at most 1 are discarded, and cur is cleared so
                            // their shape lines are skipped; this also keeps the divisions by W
                            // and D in Pick and Paths above 1.
                            if (cur.W > 1 && cur.D > 1) curFam.Add(cur); else cur = null;
                            break;
                        case "p": case "c": // "c" = vòng tròn, "p" = đa tuyến có bulge
                            if (cur == null) break;
                            // "p" keeps its numbers in column 3 with a closed flag in column 2,
                            // "c" keeps them in column 2; "p" needs two x,y,bulge triples, "c" at
                            // least three numbers.
                            double[] pts = (p[0] == "p" ? p[3] : p[2]).Split(' ').Where(x => x != "").Select(P).ToArray();
                            if (p[0] == "p" && pts.Length < 6 || p[0] == "c" && pts.Length < 3) break;
                            // The four lists grow together, so index k lines up style, closed
                            // flag, numbers and circle flag.
                            cur.Styles.Add(p[1]); cur.Closed.Add(p[0] == "c" || p[2] == "1"); cur.Raw.Add(pts); cur.Circle.Add(p[0] == "c");
                            break;
                        case "z": if (cur == null) break;
                            // Column 1 holds "z0 z1", column 2 a colour or "-" for none, column 3
                            // rings split by '|'; rings under six numbers are dropped.
                            double[] zr = p[1].Split(' ').Select(P).ToArray();
                            var zv = p[3].Split('|').Select(r => r.Split(' ').Where(x => x != "").Select(P).ToArray()).Where(r => r.Length >= 6).ToList();
                            if (zr.Length == 2 && zv.Count > 0) cur.Solid.Add(new PlanSymSolid { Z0 = zr[0], Z1 = zr[1], Color = p[2] == "-" ? null : p[2], Rings = zv });
                            break;
                    }
                }
                catch (FormatException) { } catch (IndexOutOfRangeException) { } // dòng hỏng bỏ qua
            }
            fam = parsed; Source = source;
            return parsed.Count;
        }
        /// <summary>
        /// Invariant culture makes "1.5" parse the same on any locale; a bad number throws
        /// FormatException, which Load swallows.
        /// </summary>
        private static double P(string x) { return double.Parse(x, NumberStyles.Float, CI); }

        public static PlanSymSample Pick(string type, string block, string state, string props, double w, double d)
        {
            List<PlanSymSample> fams; if (!fam.TryGetValue(Family(type, block, state, props), out fams) || fams.Count == 0) return null;
            string pk = PropsKey(props);
            // A fixed sample with the same normalized props wins outright, first in file order.
            foreach (var s in fams) if (s.Fixed && s.PropsKey == pk) return s;
            PlanSymSample best = null; double bd = double.MaxValue;
            foreach (var s in fams)
            {
                // Log ratios make scaling up and down equal: fixture 1200x600 against sample
                // 600x600 scores ln 2 ≈ 0.693, as does 2400x600; on ties strict < keeps the
                // earlier one. Sizes below 1 are clamped to 1.
                double sc = Math.Abs(Math.Log(Math.Max(w, 1) / s.W)) + Math.Abs(Math.Log(Math.Max(d, 1) / s.D));
                if (sc < bd) { bd = sc; best = s; }
            }
            return best;
        }

        public static PlanSymSample Pick(PgFurn f)
        {
            return f == null ? null : Pick(f.Type, f.Block, f.State, f.Props, f.W, f.D);
        }

        public static bool FixedSize(string type, string block, string state, string props, out double w, out double d)
        {
            // Only fixed samples with matching props count; Math.Round rounds halves to even.
            w = d = 0;
            List<PlanSymSample> fams; if (!fam.TryGetValue(Family(type, block, state, props), out fams)) return false;
            string pk = PropsKey(props);
            foreach (var s in fams)
            {
                if (s.Fixed && s.PropsKey == pk) { w = Math.Round(s.W); d = Math.Round(s.D); return true; }
            }
            return false;
        }

        // Đường bao thiết bị theo pose của mẫu gần nhất: scale theo kích thước thiết bị, rồi xoay quanh tâm.
        public static List<PlanSymPath> Paths(PgFurn f, double cx, double cy, int rot)
        {
            var s = Pick(f);
            if (s == null) return null;
            return Paths(s, f.W, f.D, cx, cy, rot);
        }

        public static List<PlanSymPath> Paths(PlanSymSample s, double fw, double fd, double cx, double cy, int rot)
        {
            // E.g. a 600-wide sample drawn on a 900-wide fixture gives sx = 1.5.
            double sx = fw / s.W, sy = fd / s.D;
            double a = rot * Math.PI / 180, c = Math.Cos(a), sn = Math.Sin(a);
            // Entry k of Flat pairs with Styles[k] and Closed[k], so those lists must be at least
            // as long as Flat.
            var paths = s.Flat;
            var list = new List<PlanSymPath>(paths.Count);
            for (int k = 0; k < paths.Count; k++)
            {
                var v = paths[k];
                var xy = new double[v.Length];
                // A trailing unpaired number leaves its slot at 0.
                for (int j = 0; j + 1 < v.Length; j += 2)
                {
                    // The sample origin lands at (-fw/2, +fd/2), then the point turns rot degrees
                    // counterclockwise about (cx, cy): origin with fw 900, fd 600, rot 90 gives
                    // (cx-300, cy-450).
                    double px = (v[j] - s.OX) * sx - fw / 2, py = (v[j + 1] - s.OY) * sy + fd / 2;
                    xy[j] = cx + (px * c - py * sn); xy[j + 1] = cy + (px * sn + py * c);
                }
                list.Add(new PlanSymPath { Style = s.Styles[k], Closed = s.Closed[k], XY = xy });
            }
            return list;
        }

        public static List<PlanSymSolid> Solids(PgFurn f, double cx, double cy, int rot)
        {
            var s = Pick(f);
            // Null when no sample matches or it has no solids.
            if (s == null || s.Solid.Count == 0) return null;
            double fw = f.W, fd = f.D, sx = fw / s.W, sy = fd / s.D;
            double a = rot * Math.PI / 180, c = Math.Cos(a), sn = Math.Sin(a);
            var list = new List<PlanSymSolid>(s.Solid.Count);
            foreach (var z in s.Solid)
            {
                var rings = new List<double[]>(z.Rings.Count);
                foreach (var r in z.Rings)
                {
                    var xy = new double[r.Length];
                    for (int j = 0; j + 1 < r.Length; j += 2)
                    {
                        // Same transform as Paths; Z0, Z1 and colour are copied without scaling.
                        double px = (r[j] - s.OX) * sx - fw / 2, py = (r[j + 1] - s.OY) * sy + fd / 2;
                        xy[j] = cx + (px * c - py * sn); xy[j + 1] = cy + (px * sn + py * c);
                    }
                    rings.Add(xy);
                }
                list.Add(new PlanSymSolid { Z0 = z.Z0, Z1 = z.Z1, Color = z.Color, Rings = rings });
            }
            return list;
        }

        // Arc bulge → đa tuyến (cung ≤10°)
        internal static double[] BulgePts(double[] v, bool closed)
        {
            // Input is x, y, bulge triples; each vertex is emitted, followed by the interior
            // points of its arc.
            int n = v.Length / 3;
            var outp = new List<double>(n * 4);
            for (int i = 0; i < n; i++)
            {
                double x0 = v[3 * i], y0 = v[3 * i + 1], b = v[3 * i + 2];
                outp.Add(x0); outp.Add(y0);
                // An open path's last vertex has no following segment, so its bulge is ignored.
                if (i == n - 1 && !closed) break; // đoạn cuối của đường hở: bỏ bulge
                int j = (i + 1) % n;
                double x1 = v[3 * j], y1 = v[3 * j + 1];
                if (Math.Abs(b) < 1e-9) continue;
                // Included angle is 4·atan(bulge); bulge 1 gives π, a half circle, and the sign
                // sets the direction.
                double theta = 4 * Math.Atan(b);
                double dx = x1 - x0, dy = y1 - y0, chord = Math.Sqrt(dx * dx + dy * dy);
                if (chord < 1e-9) continue;
                // Chord 2 with bulge 1 gives rad 1 and sag 0, putting the centre at the chord
                // midpoint.
                double rad = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
                double sag = rad * Math.Cos(Math.Abs(theta) / 2) * Math.Sign(b);
                double mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
                // The centre moves off the midpoint by sag along the chord's left normal (-dy,
                // dx)/chord.
                double ctx = mx - dy / chord * sag, cty = my + dx / chord * sag;
                double a0 = Math.Atan2(y0 - cty, x0 - ctx);
                // Splits the arc into steps of at most 10° (π/18), at least 2; θ = π gives 18
                // steps and 17 interior points, since the end point comes from the next vertex.
                int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(theta) / (Math.PI / 18)));
                for (int s = 1; s < steps; s++)
                {
                    double ang = a0 + theta * s / steps;
                    outp.Add(ctx + rad * Math.Cos(ang)); outp.Add(cty + rad * Math.Sin(ang));
                }
            }
            return outp.ToArray();
        }

        // Vòng tròn → đa giác: 16/28/40 đỉnh theo bán kính.
        internal static double[] CirclePts(double cx, double cy, double r)
        {
            // Radius 50 gives 16 vertices, 100 gives 28, 500 gives 40; the first point is not
            // repeated at the end.
            int n = r < 60 ? 16 : r < 300 ? 28 : 40;
            var o = new double[2 * n];
            for (int i = 0; i < n; i++)
            {
                double a = 2 * Math.PI * i / n;
                o[2 * i] = cx + r * Math.Cos(a);
                o[2 * i + 1] = cy + r * Math.Sin(a);
            }
            return o;
        }

        /// <summary>
        /// Shared by P so every number in the text is read the same way.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    }
}
