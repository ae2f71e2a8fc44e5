/*
 * Collects general notes for each structural section and lays them out as multi-column drawing
 * pages, then declares plan-geometry and data types for roof input, faces, lines and results.
 * Notes live in the shared static Items dictionary: Add and Patch fill it, Clear empties it, and
 * Pages reads it through Content, so notes must be added before Pages is called. Pages calls Build
 * to measure the content, then again to lay it out, and a third time when the result spills onto
 * extra pages. The roof types hold points in plan with heights given by planes of the form z = A*x
 * + B*y + C.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;
public static class GhiChuChung
{
    /// <summary>
    /// When positive, ColW and ColH replace the cw and hl arguments of Pages; zero or negative
    /// leaves the arguments in force.
    /// </summary>
    public static double ColW;
    public static double ColH;

    public static bool On => Ctx.G("kcGhiChuChung") > 0;
    /// <summary>
    /// Sections are printed in this order; sections present in Items but not listed here follow
    /// afterwards.
    /// </summary>
    static readonly string[] Order = { "MÓNG", "ĐÀI CỌC", "CỌC BTCT", "GIẰNG MÓNG", "CỘT", "VÁCH",
        "DẦM", "SÀN", "LANH TÔ, Ô VĂNG", "THANG", "CẤU KIỆN KHÁC", "THỐNG KÊ CỐT THÉP" };
    /// <summary>
    /// Notes per section name; the contents persist across calls until Clear.
    /// </summary>
    static readonly Dictionary<string, List<string>> Items = new();

    public static void Clear() => Items.Clear();
    /// <summary>
    /// An empty list that Add registered for a section does not count as a note.
    /// </summary>
    public static bool Any => Items.Values.Any(l => l.Count > 0);

    /// <summary>
    /// Explicit kinds are checked first, then title keywords in a fixed order, so a title with both
    /// "CỘT" and "SÀN" maps to CỘT; kind "mong" with a title "Móng cọc M1" upper-cases to contain
    /// "MÓNG CỌC" and maps to ĐÀI CỌC.
    /// </summary>
    public static string SecOf(string kind, string title)
    {
        string u = (title ?? "").ToUpperInvariant();
        if (kind == "dam") return "DẦM";
        if (kind == "dai") return "ĐÀI CỌC";
        if (kind == "coc") return "CỌC BTCT";
        if (kind == "giang") return "GIẰNG MÓNG";
        if (kind == "mong") return u.Contains("GIẰNG") ? "GIẰNG MÓNG"
            : u.Contains("MÓNG CỌC") || u.Contains("ĐÀI") ? "ĐÀI CỌC" : "MÓNG";
        if (u.Contains("CỘT")) return "CỘT";
        if (u.Contains("SÀN")) return "SÀN";
        if (u.Contains("VÁCH")) return "VÁCH";
        if (u.Contains("THANG")) return "THANG";
        if (u.Contains("LANH TÔ") || u.Contains("Ô VĂNG")) return "LANH TÔ, Ô VĂNG";
        return "CẤU KIỆN KHÁC";
    }

    /// <summary>
    /// Null becomes empty; whitespace runs collapse to one space, so notes that differ only in
    /// spacing compare equal.
    /// </summary>
    static string Norm(string s) => System.Text.RegularExpressions.Regex.Replace((s ?? "").Trim(), @"\s+", " ");

    // Thay các ghi chú có cùng tiền tố bằng nội dung mới rồi bỏ dòng trùng.
    public static void Patch(string sec, string prefix, string text)
    {
        // An unknown section is left absent rather than created.
        if (!Items.TryGetValue(sec, out var l))
            return;
        for (int i = 0; i < l.Count; i++)
            if (l[i].StartsWith(prefix, StringComparison.Ordinal))
                l[i] = Norm(text);
        // Distinct keeps the first occurrence, so the order is preserved when several prefixed
        // notes now hold the same text.
        var uniq = l.Distinct().ToList();
        l.Clear();
        l.AddRange(uniq);
    }

    // Thêm các dòng ghi chú cho một mục; dòng "GHI CHÚ" chỉ ngắt ghi chú đang gom, dòng trùng bị bỏ.
    public static void Add(string sec, IEnumerable<string> lines)
    {
        if (!Items.TryGetValue(sec, out var l))
            l = Items[sec] = new List<string>();
        var cur = new List<string>();
        // Joins the gathered pieces into one normalized note and appends it unless it is empty or
        // an exact duplicate.
        Action flush = () =>
        {
            if (!cur.Any()) return;
            string s = Norm(string.Join(" ", cur));
            cur.Clear();
            if (s == "" || l.Contains(s)) return;
            // Dòng dài trùng 80 ký tự đầu với một dòng đã có: giữ bản dài hơn.
            int k = s.Length >= 80 ? l.FindIndex(x => x.Length >= 80
                && string.CompareOrdinal(x, 0, s, 0, 80) == 0) : -1;
            // Example: a 120-character note sharing its first 80 characters with a stored
            // 100-character note replaces it; a 90-character one is dropped.
            if (k >= 0) { if (s.Length > l[k].Length) l[k] = s; return; }
            l.Add(s);
        };
        foreach (string raw in lines)
        {
            if (raw == null) continue;
            // Dòng đánh số "1." mở ghi chú mới; dòng thụt lề nối tiếp ghi chú đang gom.
            if (raw.TrimStart().StartsWith("GHI CHÚ", StringComparison.OrdinalIgnoreCase))
            {
                flush();
                continue;
            }
            // Group 1 is the text after the number, so "1. " is not stored.
            var m = System.Text.RegularExpressions.Regex.Match(raw, @"^\s*\d+\.\s+(.*)$");
            if (m.Success)
            {
                flush();
                cur.Add(m.Groups[1].Value);
            }
            else if (raw.Length > 0 && char.IsWhiteSpace(raw[0]) && cur.Count > 0)
                cur.Add(raw.Trim());
            else
            {
                // An unnumbered line at column zero, or an indented line with nothing gathered,
                // starts a note of its own.
                flush();
                cur.Add(raw);
            }
        }

        // Without this final flush the last gathered note would be lost.
        flush();
    }

    /// <summary>
    /// Greedy wrap to n characters: "aaa bbb ccc" with n = 10 gives "aaa bbb" then "ccc" because
    /// 7+1+3 &gt; 10. A word longer than n stays whole on its own line, and an empty string yields
    /// no lines.
    /// </summary>
    static List<string> Wrap(string s, int n)
    {
        var o = new List<string>();
        string c = "";
        foreach (string w in s.Split(' '))
        {
            if (c.Length > 0 && c.Length + 1 + w.Length > n)
            {
                o.Add(c);
                c = w;
            }
            else
                c = c.Length > 0 ? c + " " + w : w;
        }

        if (c.Length > 0) o.Add(c);
        return o;
    }

    /// <summary>
    /// Numerals cover 1 to 16; other values fall back to decimal digits.
    /// </summary>
    static string Roman(int n)
    {
        string[] s = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX",
                "X", "XI", "XII", "XIII", "XIV", "XV", "XVI" };
        return n >= 1 && n <= s.Length ? s[n - 1] : n.ToString();
    }

    /// <summary>
    /// S holds the text for kinds 1 to 3; Rows is set only for kind 4.
    /// </summary>
    class Blk
    {
        public int K;
        public string S;
        public List<string[]> Rows;
    } // 1 tiêu đề vùng, 2 ## phụ, 3 gạch đầu dòng, 4 dòng bảng, 5 dòng trống

    /// <summary>
    /// Turns the file lines into blocks, then appends a heading and numbered notes for each section
    /// with notes not already in the file.
    /// </summary>
    static List<Blk> Content(IList<string> file)
    {
        var o = new List<Blk>();
        // Counts "# " headings so generated section headings continue their numbering.
        int done = 0;
        var emitted = new HashSet<string>();
        foreach (string raw in file ?? new List<string>())
        {
            string s = raw.TrimEnd();
            if (s.TrimStart().StartsWith("|"))
            {
                // "| a | b |" becomes the cells "a" and "b" once the outer pipes are trimmed.
                var cells = s.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                // Consecutive table rows join one block; any other line ends it.
                if (o.Count == 0 || o[^1].K != 4)
                    o.Add(new Blk { K = 4, Rows = new List<string[]>() });
                o[^1].Rows.Add(cells);
            }
            else if (s.Trim() == "")
                o.Add(new Blk { K = 5 });
            else if (s.StartsWith("## "))
                o.Add(new Blk { K = 2, S = s[3..].Trim() });
            else if (s.StartsWith("# "))
            {
                o.Add(new Blk { K = 1, S = s[2..].Trim() });
                done++;
            }
            else
            {
                o.Add(new Blk { K = 3, S = s.Trim() });
                // ghi nhớ nội dung (bỏ số thứ tự) để các mục sau không lặp lại
                emitted.Add(Norm(System.Text.RegularExpressions.Regex.Replace(s, @"^\s*\d+\.\s+", "")));
            }
        }

        // Rồi các mục theo thứ tự Order: ghi chú của từng mục, bỏ câu đã có.
        foreach (string sec in Order.Concat(Items.Keys.Where(k => !Order.Contains(k))))
        {
            if (!Items.TryGetValue(sec, out var lines))
                continue;
            var kept = new List<string>();
            foreach (string x in lines)
            {
                // Trailing periods are dropped, and the note is skipped when any emitted text
                // starts with it, so "X." is not repeated if the file already has "1. X, Y".
                string pre = x.TrimEnd('.');
                if (emitted.Any(y => y.StartsWith(pre, StringComparison.Ordinal)))
                    continue;
                // Recording kept notes stops the same note from appearing again under a later
                // section.
                emitted.Add(x);
                kept.Add(x);
            }

            if (kept.Count == 0)
                continue;
            // Example: a file with two "# " headings makes the first generated heading "III.
            // MÓNG".
            o.Add(new Blk { K = 1, S = Roman(++done) + ". " + sec });
            for (int k = 0; k < kept.Count; k++)
                o.Add(new Blk { K = 3, S = (k + 1) + ". " + kept[k] });
        }

        return o;
    }

    // Chiều rộng cột (cw, mm) và chiều cao tối đa mỗi cột (hl, mm). Đo tổng chiều cao trên
    // một cột rồi chia đều cho ncol cột; nếu vẫn tràn sang trang sau thì dựng lại với hl.
    public static List<Dwg> Pages(IList<string> file, double cw = 165, int ncol = 3, double hl = 300)
    {
        if (ColW > 0) cw = ColW;
        if (ColH > 0) hl = ColH;
        // The first pass uses one column of unlimited height only to measure the total height
        // needed.
        Build(file, cw, 1, 1e9, out double used);
        // Example: 450 used over 3 columns gives 150+12 = 162, under hl = 300, so columns are 162
        // tall; a result below 60 is raised to 60.
        double colH = Math.Min(hl, Math.Max(60, used / ncol + 12));
        var pages = Build(file, cw, ncol, colH, out used);
        // If the balanced height still spills onto another page, the layout is rebuilt with the
        // full height limit.
        if (pages.Count > 1 && colH < hl)
            pages = Build(file, cw, ncol, hl, out used);
        return pages;
    }

    // Trang 1 = ghi chú + tiêu đề; tràn hết cột thì sang trang mới lặp tiêu đề (GHI CHÚ CHUNG (TIẾP)).
    static List<Dwg> Build(IList<string> file, double cw, int ncol, double hl, out double used)
    {
        // Layout values are in mm before scaling by S: U is the gap between columns, tG the body
        // text height, rl the body line pitch and asc the estimated character width used for
        // wrapping.
        double S = Ctx.G("sDet"), U = 12, tG = 3, rl = 5, asc = 0.57 * tG;
        double dmax = 0;
        var bl = Content(file);
        var pages = new List<Dwg>();
        Dwg d = null;
        int col = 0;
        // y grows negative downward from the column top, so -y is the depth already used.
        double y = 0;
        Action newPage = () =>
        {
            d = new Dwg(S);
            pages.Add(d);
            col = 0;
            y = 0;
            double width = ncol * cw + (ncol - 1) * U;
            // The title is centred over the total width of all columns, 14 above their top.
            d.Title(width / 2 * S, 14 * S, pages.Count == 1 ? "GHI CHÚ CHUNG" : "GHI CHÚ CHUNG (TIẾP)");
        };
        Func<double, bool> fits = need => -y + need <= hl;
        Action nextCol = () =>
        {
            // dmax keeps the deepest finished column so used reports the tallest column.
            dmax = Math.Max(dmax, -y);
            col++;
            y = 0;
            if (col >= ncol) newPage();
        };
        newPage();
        foreach (var b in bl)
        {
            double x0 = col * (cw + U);
            switch (b.K)
            {
                case 5:
                    // A blank line adds a gap only below existing content, never at a column top.
                    if (y < 0) y -= 1.5;
                    break;
                case 1:
                case 2:
                    {
                        double th = b.K == 1 ? 3.5 : 3;
                        // Besides the gap and heading, room for two body lines is reserved so a
                        // heading is not left alone at the bottom of a column.
                        double need = (y < 0 ? 2.5 : 0) + th + 2 + 2 * rl;
                        if (!fits(need)) { nextCol(); x0 = col * (cw + U); }
                        if (y < 0) y -= 2.5;
                        // Example: cw 165 and th 3.5 give 165/2.17, about 76 characters per line.
                        foreach (string ln in Wrap(b.S, (int)(cw / (th * 0.62))))
                        {
                            y -= th + 1.6;
                            d.T(x0 * S, y * S, ln, th, 'l', 'b', 0, "TEXT", true);
                        }
                        y -= 1.2;
                        break;
                    }
                case 3:
                    {
                        // Splits a leading "n." number or bullet mark from the body text.
                        var m = System.Text.RegularExpressions.Regex.Match(b.S, @"^(\d+\.|[-+*•])\s+(.*)$");
                        string mk = m.Success ? m.Groups[1].Value : "";
                        string body = m.Success ? m.Groups[2].Value : b.S;
                        double ind = mk.Length > 0 ? 5.5 : 0;
                        // Example: cw 165 with a marker gives (165-5.5)/1.71, about 93 characters
                        // per line.
                        var ln = Wrap(body, (int)((cw - ind) / asc));
                        // Gạch đầu dòng không vừa phần còn lại của cột thì chuyển cả sang cột kế.
                        if (!fits(ln.Count * rl) && y < 0) { nextCol(); x0 = col * (cw + U); }
                        for (int k = 0; k < ln.Count; k++)
                        {
                            y -= rl;
                            // The marker is drawn only on the first line; continuation lines align
                            // at the indent.
                            if (k == 0 && mk.Length > 0) d.T(x0 * S, y * S, mk, tG);
                            d.T((x0 + ind) * S, y * S, ln[k], tG);
                        }

                        break;
                    }
                case 4:
                    {
                        // Bảng kẻ ô: cột rộng theo nội dung dài nhất, chia theo tỷ lệ bề rộng cột.
                        if (b.Rows.Count <= 0) break;
                        // Rows may have different cell counts; the widest row sets the column
                        // count.
                        int nc = b.Rows.Max(r => r.Length);
                        double h = 6.5, th2 = 2.5;
                        var wOf = new int[nc];
                        for (int c = 0; c < nc; c++)
                            wOf[c] = Math.Max(4, b.Rows.Max(r => c < r.Length ? r[c].Length : 0));
                        double sumw = wOf.Sum();
                        var xs = new List<double> { 0 };
                        foreach (int w in wOf)
                            xs.Add(xs[^1] + w / sumw * cw);
                        double need0 = b.Rows.Count * h + 1.5;
                        if (!fits(need0) && y < 0) { nextCol(); x0 = col * (cw + U); }
                        y -= 1.5;
                        double sy = y;
                        d.L(x0 * S, y * S, (x0 + cw) * S, y * S, "BANG");
                        for (int row = 0; row < b.Rows.Count; row++)
                        {
                            string[] rs = b.Rows[row];
                            for (int c = 0; c < rs.Length; c++)
                            {
                                bool first = c == 0;
                                // The first column is left-aligned 1.2 inside its edge, others are
                                // centred; row 0 gets the same last flag as headings.
                                d.T((x0 + (first ? xs[c] + 1.2 : (xs[c] + xs[c + 1]) / 2)) * S,
                                    (y - h / 2) * S, rs[c], th2,
                                    first ? 'l' : 'c', 'm', 0, "TEXT", row == 0);
                            }

                            y -= h;
                            d.L(x0 * S, y * S, (x0 + cw) * S, y * S, "BANG");
                        }

                        // Vertical lines run at every boundary, outer edges included, over the
                        // full table height.
                        foreach (double xv in xs)
                            d.L((x0 + xv) * S, sy * S, (x0 + xv) * S, y * S, "BANG");
                        break;
                    }
            }
        }

        // Covers the last column, which nextCol never recorded.
        used = Math.Max(dmax, -y);
        return pages;
    }
}
// ══════════════════════════════════ MÁI ═════════════════════════════════════════
public struct RP
{
    /// <summary>
    /// Plan coordinates or vectors, in mm where the roof types use them.
    /// </summary>
    public double X, Y;

    public RP(double x, double y)
    {
        X = x;
        Y = y;
    }

    public static RP operator +(RP a, RP b) => new(a.X + b.X, a.Y + b.Y);
    public static RP operator -(RP a, RP b) => new(a.X - b.X, a.Y - b.Y);
    public static RP operator *(RP a, double k) => new(a.X * k, a.Y * k);
    public double Dot(RP b) => X * b.X + Y * b.Y;
    /// <summary>
    /// Positive when b lies counterclockwise from this vector.
    /// </summary>
    public double Cross(RP b) => X * b.Y - Y * b.X;
    public double Len => Math.Sqrt(X * X + Y * Y);
    /// <summary>
    /// A near-zero vector gives (0,0) instead of dividing by zero.
    /// </summary>
    public RP Unit => Len < 1e-12 ? new RP(0, 0) : new RP(X / Len, Y / Len);
    public RP Left => new(-Y, X); // xoay trái 90°
    public double Dist(RP b) => (this - b).Len;
    public override string ToString() => X.ToString("0.#") + "," + Y.ToString("0.#");
}

public class RoofPlane
{
    public double A, B, C; // z = A*x + B*y + C
    public double Z(RP p) => A * p.X + B * p.Y + C;
    /// <summary>
    /// Rise per unit of plan run; A = 0.7, B = 0 gives 0.7, about 35°.
    /// </summary>
    public double Grade => Math.Sqrt(A * A + B * B);

    /// <summary>
    /// Slopes must match within 1e-6, while the offset C may differ by up to 0.5.
    /// </summary>
    public bool Same(RoofPlane o) =>
        Math.Abs(A - o.A) < 1e-6 && Math.Abs(B - o.B) < 1e-6 && Math.Abs(C - o.C) < 0.5;
}

public class RoofIn
{
    public List<RP> Wall = new(); // biên mặt bằng tường ngoài
    public int Kind = 2;          // loại mái 1–4, mặc định 2
    public double Pitch = 35;     // độ dốc
    public double Pitch2 = 70;    // 3: độ dốc thứ hai
    public double H2 = 1500;      // 3: chênh cao (mm)
    public double Over = 600;     // mm nhô mép ngoài
    public bool Gable;
    public List<int> GableEdges;
    public double ZWall;
    public RP BayFront;
    public RP ShedFall;           // 4: mặc định (0,-1)
    public bool NoWalls;
    /// <summary>
    /// Kinds 1, 3 and 4 get their own pitch and overhang; any other value gets pitch 35 and
    /// overhang 600 but keeps the given Kind.
    /// </summary>
    public static RoofIn Default(int kind) => kind == 1
        ? new RoofIn { Kind = kind, Pitch = 22, Over = 900 }
        : kind == 3
            ? new RoofIn { Kind = kind, Pitch = 25, Pitch2 = 70, H2 = 1500, Over = 300 }
            : kind == 4
            ? new RoofIn { Kind = kind, Pitch = 15, Over = 500, ShedFall = new RP(0, -1) }
            : new RoofIn { Kind = kind, Pitch = 35, Over = 600 };
}

public class RoofFace
{
    public int Id;
    public RoofPlane Pl;
    public List<List<RP>> Parts = new();

    /// <summary>
    /// Absolute values make the sum independent of each part's winding direction.
    /// </summary>
    public double Area => Parts.Sum(p => Math.Abs(RoofGeo.Area(p)));
    /// <summary>
    /// Converts plan area to sloped area: A = 0.7, B = 0 multiplies by √1.49, about 1.22.
    /// </summary>
    public double Area3 => Area * Math.Sqrt(1 + Pl.A * Pl.A + Pl.B * Pl.B);
    public List<RP[]> Edges = new();
    /// <summary>
    /// Downhill direction in plan, the negated gradient; a flat plane gives (0,0).
    /// </summary>
    public RP Fall => new RP(-Pl.A, -Pl.B).Unit;
    /// <summary>
    /// Uses the largest part; First throws if Parts is empty.
    /// </summary>
    public RP Mid => RoofGeo.Centroid(Parts.OrderByDescending(x => Math.Abs(RoofGeo.Area(x))).First());
}

public class RoofLine
{
    public RP A, B;
    public double ZA, ZB;
    /// <summary>
    /// Plan length only; RoofOut.Length adds the height difference.
    /// </summary>
    public double Len => A.Dist(B);
    public string Kind = "";
    /// <summary>
    /// -1 means no face is assigned.
    /// </summary>
    public int F1 = -1, F2 = -1;
}

public class RoofWall // tường dọc theo một cạnh mái
{
    public RP A, B;                                // đầu và cuối trên mặt bằng (mm)
    public List<double[]> Pts = new();
}

public class RoofOut
{
    public RoofIn In;
    public List<RP> Wall = new();
    public double ZWall, ZEave, ZTop;
    public List<RP> Eave = new();
    public List<bool> GableE = new();  // true = đầu hồi
    public List<List<RP>> Blocks = new();
    public List<RoofFace> Faces = new();
    public List<RoofLine> Lines = new();
    public List<RoofWall> Gables = new(); // vách đầu hồi
    public string Note = "";
    public List<List<RoofPlane>> BlockPlanes = new(); // mặt phẳng theo từng khối
    /// <summary>
    /// Within each block containing p, the lowest of its planes is the surface; across blocks the
    /// highest wins. Example: planes at 3000 and 2500 give 2500, and another block at 2800 makes
    /// the result 2800. NaN when no block contains p; BlockPlanes must be indexed like Blocks.
    /// </summary>
    public double Z(RP p)
    {
        double z = double.NaN;
        for (int bi = 0; bi < Blocks.Count; bi++)
            if (RoofGeo.Inside(Blocks[bi], p, 0.5))
            {
                double m = double.MaxValue;
                foreach (RoofPlane pl in BlockPlanes[bi])
                    m = Math.Min(m, pl.Z(p));
                if (double.IsNaN(z) || m > z)
                    z = m;
            }

        return z;
    }

    /// <summary>
    /// Sums true 3D lengths: a plan length of 4000 with a rise of 3000 counts as 5000.
    /// </summary>
    public double Length(string kind) => Lines.Where(l => l.Kind == kind)
        .Sum(l => Math.Sqrt(l.Len * l.Len + (l.ZB - l.ZA) * (l.ZB - l.ZA)));
}
