using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dalmerix.Studio.Lisp {
    /// <summary>
    /// Reader for AutoCAD .SLD slides and members of .SLB slide libraries. File bytes are
    /// cached by last write time. A slide is read into vectors (color, x1, y1, x2, y2) and
    /// filled polygons, which ToImageOps fits into a pixel viewport.
    /// </summary>
    public static class SlideFile {
        /// <summary>
        /// When set, short vectors move the current point to their end; otherwise to their start.
        /// Absolute and short vectors both follow it.
        /// </summary>
        internal static bool LastIsTo;

        static readonly Dictionary<string, Tuple<DateTime, byte[]>> cache
            = new Dictionary<string, Tuple<DateTime, byte[]>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The last write time is read before the lock, so a file rewritten between that read and
        /// ReadAllBytes is cached under the older time and is read again on the next call.
        /// </summary>
        static byte[] Bytes(string path) {
            DateTime mt = File.GetLastWriteTimeUtc(path);
            lock (cache) {
                Tuple<DateTime, byte[]> c;
                // A changed write time replaces the entry; entries are never removed, so every
                // distinct path stays cached.
                if (cache.TryGetValue(path, out c) && c.Item1 == mt) return c.Item2;
                byte[] r = File.ReadAllBytes(path);
                cache[path] = Tuple.Create(mt, r);
                return r;
            }
        }

        /// <summary>Resolve a getslide name: "NAME" (an .sld file) or "libname(NAME)" (a member of
        /// an .slb); find([.sld]).</summary>
        public static Slide Load(string spec, Func<string, string> find) {
            if (string.IsNullOrWhiteSpace(spec)) return null;
            spec = spec.Trim();
            string lib = null, name = spec;
            // The last ')' is used, so "lib(a)b)" takes "a)b" as the member name; a '(' at index 0
            // means no library part.
            int lp = spec.IndexOf('('), rp = spec.LastIndexOf(')');
            if (lp > 0 && rp > lp) { lib = spec.Substring(0, lp).Trim(); name = spec.Substring(lp + 1, rp - lp - 1).Trim(); }
            try {
                if (lib != null) {
                    // ".slb" is tried only when the library name has no extension of its own and
                    // the bare name is not found.
                    string lpath = find(lib) ?? (Path.HasExtension(lib) ? null : find(lib + ".slb"));
                    if (lpath == null) return null;
                    byte[] lb = Bytes(lpath);
                    int off = LibOffset(lb, name);
                    return off < 0 ? null : Read(lb, off);
                }
                string path = find(name) ?? (Path.HasExtension(name) ? null : find(name + ".sld"));
                return path == null ? null : Read(Bytes(path), 0);
            } catch (Exception) { return null; }
        }

        /// <summary>Offset of the named slide in an .slb library (36-byte entries after a 32-byte
        /// header: 32-char name, 0-filled past the name, + u32 LE offset), or −1.</summary>
        public static int LibOffset(byte[] b, string name) {
            // A header shorter than 21 bytes makes GetString throw, even though the guard only
            // checks for 32.
            if (b.Length < 32 || Encoding.ASCII.GetString(b, 0, 21) != "AutoCAD Slide Library") return -1;
            for (int o = 32; o + 36 <= b.Length; o += 36) {
                int nl = 0; while (nl < 32 && b[o + nl] != 0) nl++;
                // A name slot that starts with 0 ends the table even when more entries follow.
                if (nl == 0) break;                      // end of table
                if (string.Equals(Encoding.Latin1.GetString(b, o, nl), name, StringComparison.OrdinalIgnoreCase))
                    return BitConverter.ToInt32(b, o + 32);
            }
            return -1;
        }

        public static List<string> LibNames(byte[] b) {
            var r = new List<string>();
            if (b.Length < 32 || Encoding.ASCII.GetString(b, 0, 21) != "AutoCAD Slide Library") return r;
            for (int o = 32; o + 36 <= b.Length; o += 36) {
                int nl = 0; while (nl < 32 && b[o + nl] != 0) nl++;
                if (nl == 0) break;
                r.Add(Encoding.Latin1.GetString(b, o, nl));
            }
            return r;
        }

        public static Slide Read(byte[] b, int at) {
            // The type byte at at+18 must exist, so 19 bytes are needed even though the check only
            // ensures 18.
            if (at < 0 || at + 18 > b.Length || Encoding.ASCII.GetString(b, at, 13) != "AutoCAD Slide") return null;
            var s = new Slide();
            int i;
            bool le = true;
            if (b[at + 18] >= 2) {                          // newer header: byte order mark, integer aspect
                if (at + 31 > b.Length) return null;
                // The marker 0x12 0x34 as stored means big-endian; any other pair is read as
                // little-endian.
                le = !(b[at + 29] == 0x12 && b[at + 30] == 0x34);
                s.HighX = I16(b, at + 19, le); s.HighY = I16(b, at + 21, le);
                // The aspect is stored as ratio × 10^7, so 13333333 gives 1.3333333.
                s.Aspect = BitConverter.ToInt32(b, at + 23) / 1e7;
                i = at + 31;
            } else {                                        // older header: double aspect
                s.HighX = I16(b, at + 19, true); s.HighY = I16(b, at + 21, true);
                s.Aspect = BitConverter.ToDouble(b, at + 23);
                // The older header is three bytes longer than the newer one, so the data starts at
                // at+34.
                i = at + 31 + 3;
            }
            // A zero, negative, NaN or infinite aspect falls back to HighX/HighY, or to 1 when
            // HighY is 0.
            if (!(s.Aspect > 0) || double.IsInfinity(s.Aspect)) s.Aspect = s.HighY > 0 ? (double)s.HighX / s.HighY : 1.0;
            // Drawing starts in color 7 until the first color record.
            int cx = 0, cy = 0, col = 7; List<int> fill = null;
            while (i + 1 < b.Length) {
                // Every record begins with a 16-bit word whose high byte selects its kind; an
                // unknown kind or a truncated record stops parsing and keeps what was read so far.
                int w = le ? (b[i] | b[i + 1] << 8) : (b[i] << 8 | b[i + 1]);
                int hi = (w >> 8) & 0xFF, lo = w & 0xFF;
                if (hi < 0x80) {                            // 0..127: absolute vector
                    if (i + 8 > b.Length) break;
                    int x1 = I16(b, i, le), y1 = I16(b, i + 2, le), x2 = I16(b, i + 4, le), y2 = I16(b, i + 6, le);
                    i += 8;
                    s.Vectors.Add(new[] { col, x1, y1, x2, y2 });
                    if (LastIsTo) { cx = x2; cy = y2; } else { cx = x1; cy = y1; }
                } else if (hi == 0xFB) {                    // short vector (signed byte deltas)
                    if (i + 5 > b.Length) break;
                    // The record's low byte is the first x delta, and the following three bytes
                    // are y1, x2 and y2. All four are signed offsets from the current point.
                    int x1c = cx + (sbyte)lo, y1c = cy + (sbyte)b[i + 2], x2c = cx + (sbyte)b[i + 3], y2c = cy + (sbyte)b[i + 4];
                    i += 5;
                    s.Vectors.Add(new[] { col, x1c, y1c, x2c, y2c });
                    if (LastIsTo) { cx = x2c; cy = y2c; } else { cx = x1c; cy = y1c; }
                } else if (hi == 0xFC) break;               // end of file
                else if (hi == 0xFD) {                      // fill vertex; a negative y opens or closes the fill
                    if (i + 6 > b.Length) break;
                    int bx = I16(b, i + 2, le), by = I16(b, i + 4, le);
                    i += 6;
                    if (by < 0) {
                        // The first negative-y vertex opens a fill and the next one closes it.
                        // Fewer than three vertices (6 ints) are dropped, and the markers
                        // themselves are never stored.
                        if (fill == null) fill = new List<int>();
                        else { if (fill.Count >= 6) s.Fills.Add(new KeyValuePair<int, List<int>>(col, fill)); fill = null; }
                    } else if (fill != null) { fill.Add(bx); fill.Add(by); }
                } else if (hi == 0xFE) {                    // short repeat: dx,dy are 1-byte deltas
                    if (i + 3 > b.Length) break;
                    int x2 = cx + (sbyte)lo, y2 = cy + (sbyte)b[i + 2];
                    i += 3;
                    s.Vectors.Add(new[] { col, cx, cy, x2, y2 });
                    // A short repeat always moves the current point to its end, whatever LastIsTo
                    // says.
                    cx = x2; cy = y2;
                } else if (hi == 0xFF) {                    // new color
                    col = lo;
                    i += 2;
                } else break;
            }
            return s;
        }

        static int I16(byte[] b, int p, bool le) { return (short)(le ? b[p] | (b[p + 1] << 8) : (b[p] << 8) | b[p + 1]); }

        /// <summary>Slide → image ops fitted (uniform scale, centered) into a w×h pixel viewport;
        /// the slide's own aspect is restored by scaling each source y. Each op is
        /// {kind, x1, y1, x2, y2, color} with kind 0 = segment and 1 = dot {x, y, 1, 1}; fills are
        /// scan-converted into horizontal segments.</summary>
        public static List<int[]> ToImageOps(Slide s, int x, int y, int w, int h) {
            var ops = new List<int[]>();
            if (s == null || w <= 0 || h <= 0 || s.HighX <= 0 || s.HighY <= 0) return ops;
            double W = s.HighX, H = s.HighY;
            // ky stretches y so that the displayed height/width equals 1/Aspect. For example,
            // HighX 1000, HighY 500 and Aspect 1.5 give ky = 666.7/500 ≈ 1.333.
            double ky = s.Aspect > 0 ? (W / s.Aspect) / Math.Max(1, H) : 1.0;
            double vh = H * ky;
            // w-1 and h-1 keep the largest coordinate inside the viewport; Max(1, …) avoids
            // dividing by zero.
            double k = Math.Min((w - 1) / Math.Max(1.0, W), (h - 1) / Math.Max(1.0, vh));
            double ox = x + (w - 1 - W * k) / 2, oy = y + (h - 1 - vh * k) / 2;
            Func<double, int> px = v => (int)Math.Round(ox + v * k);
            // Slide y grows upward, so it is flipped against HighY.
            Func<double, int> py = v => (int)Math.Round(oy + (H - v) * ky * k);   // y up (AutoCAD)
            foreach (var f in s.Fills) {
                var p = f.Value; int n = p.Count / 2;
                if (n < 3) continue;
                double[] fx = new double[n], fy = new double[n];
                for (int i = 0; i < n; i++) { fx[i] = ox + p[2 * i] * k; fy[i] = oy + (H - p[2 * i + 1]) * ky * k; }
                double ymin = double.MaxValue, ymax = double.MinValue;
                for (int i = 0; i < n; i++) { ymin = Math.Min(ymin, fy[i]); ymax = Math.Max(ymax, fy[i]); }
                // Scanlines run over every integer row whose centre lies within half a pixel of
                // the fill's span.
                for (int yi = (int)Math.Ceiling(ymin - 0.5); yi <= (int)Math.Floor(ymax + 0.5); yi++) {
                    double yy = yi; var xs = new List<double>();
                    for (int i = 0, j = n - 1; i < n; j = i++) {
                        // The half-open test counts a vertex that lies exactly on the scanline
                        // once, so each span still has a pair of crossings.
                        if ((fy[i] > yy) != (fy[j] > yy))
                            xs.Add(fx[j] + (yy - fy[j]) / (fy[i] - fy[j]) * (fx[i] - fx[j]));
                    }
                    xs.Sort();
                    // Sorted crossings are paired as inside spans under the even-odd rule; an odd
                    // leftover is ignored.
                    for (int i = 0; i + 1 < xs.Count; i += 2)
                        ops.Add(new[] { 0, (int)Math.Round(xs[i]), yi, (int)Math.Round(xs[i + 1]), yi, f.Key });
                }
            }
            // Vectors are added after fills, so outlines draw on top of them.
            foreach (int[] v in s.Vectors) {
                int x1 = px(v[1]), y1 = py(v[2]), x2 = px(v[3]), y2 = py(v[4]);
                // A zero-length segment becomes a dot op, so it stays visible.
                ops.Add(x1 == x2 && y1 == y2 ? new[] { 1, x1, y1, 1, 1, v[0] }
                                             : new[] { 0, x1, y1, x2, y2, v[0] });
            }
            return ops;
        }
    }
}
