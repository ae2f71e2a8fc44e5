using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio
{
    /// <summary>Mốc kiến trúc: lưới trục chung cho mọi tầng (vẽ tại gốc từng tầng TANG, nhãn DALMERIX_GRID:
    /// 0 tầng, 1 vai AX / BUB / TXT, 2 hướng X / Y / E, 3 tên trục, 4 đầu) và cao độ tầng.</summary>
    public static class KtDatum
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        public const string App = "DALMERIX_GRID";

        /// <summary>Không gian làm việc kiến trúc (cửa sổ chính đặt theo thẻ đang mở).</summary>
        public static Func<bool> ArchWorkspace = () => true;
        /// <summary>Tạo cao độ thì tạo luôn mặt bằng tầng.</summary>
        public static bool AutoPlans = true;

        /// <summary>Trục lẻ (xiên) của lưới chung, tọa độ theo gốc tầng; Both = có bóng cả đầu cuối.</summary>
        public sealed class Extra { public string Name = ""; public double X1, Y1, X2, Y2; public bool Both; }

        /// <summary>Lưới chung: vị trí trục (từ trục đầu), tên trục, bóng ẩn ("tên:đầu"), độ dài riêng từng tầng
        /// ("tầng|hướng|tên" → nới đầu thấp, đầu cao), trục lẻ.</summary>
        public sealed class Grid
        {
            public List<double> X = new(), Y = new();
            public List<string> NX = new(), NY = new();
            public HashSet<string> Hide = new();
            public Dictionary<string, double[]> Ext = new();
            public List<Extra> E = new();
        }

        /// <summary>Đường trục đã chọn trên một tầng.</summary>
        public sealed class AxisRef { public Line L; public Grid G; public Storey St; public string Dir, Name; public int I; }

        /// <summary>Trục lẻ đã chọn: hướng U dọc trục, pháp tuyến N, các trục lẻ song song (khoảng theo N, tên) xếp tăng dần.</summary>
        public sealed class SkewRef { public Line L; public Storey St; public string Name; public double Ux, Uy, Nx, Ny; public List<(double, string)> Par = new(); }

        static List<double> Pos(string sp)
        {
            var o = new List<double> { 0 };
            foreach (var d in Views.ParseSp(sp)) o.Add(o[^1] + d);
            return o;
        }

        static string Sp(List<double> p) => string.Join(" ", p.Skip(1).Select((v, i) => (v - p[i]).ToString("0.###", IC)));

        internal static List<string> Names(string s, int n, bool letters)
        {
            var o = (s ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            for (int i = o.Count; i < n; i++) o.Add(letters ? (i < 26 ? ((char)('A' + i)).ToString() : "A" + (i - 25)) : (i + 1).ToString(IC));
            return o.Take(n).ToList();
        }

        public static Grid LoadGrid(Project prj)
        {
            var g = new Grid { X = Pos(prj.GridX), Y = Pos(prj.GridY) };
            string S(string k) => prj.S.TryGetValue(k, out var v) ? v : "";
            g.NX = Names(S("gridNX"), g.X.Count, false);
            g.NY = Names(S("gridNY"), g.Y.Count, true);
            foreach (var h in S("gridHide").Split(' ', StringSplitOptions.RemoveEmptyEntries)) g.Hide.Add(h);
            foreach (var r in S("gridExt").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = r.Split('=');
                var v = f.Length == 2 ? f[1].Split(' ') : null;
                if (v?.Length == 2 && double.TryParse(v[0], NumberStyles.Float, IC, out var a) && double.TryParse(v[1], NumberStyles.Float, IC, out var b))
                    g.Ext[Uri.UnescapeDataString(f[0])] = new[] { a, b };
            }
            foreach (var r in S("gridE").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = r.Split(' ');
                var d = f.Skip(1).Take(4).Select(t => double.TryParse(t, NumberStyles.Float, IC, out var x) ? x : double.NaN).ToArray();
                if (f.Length >= 6 && d.All(x => !double.IsNaN(x)))
                    g.E.Add(new Extra { Name = Uri.UnescapeDataString(f[0]), X1 = d[0], Y1 = d[1], X2 = d[2], Y2 = d[3], Both = f[5] == "1" });
            }
            return g;
        }

        /// <summary>Ghi lưới vào dự án; trả lỗi (không ghi gì) khi tên trục trùng hoặc trống, hay trục không tăng dần.</summary>
        public static string StoreGrid(Project prj, Grid g)
        {
            if (g.X.Count != g.NX.Count || g.Y.Count != g.NY.Count) return "số tên trục khác số trục";
            var all = g.NX.Concat(g.NY).Concat(g.E.Select(e => e.Name)).ToList();
            if (all.Any(n => string.IsNullOrWhiteSpace(n) || n.Contains(',') || n.Contains(':'))) return "tên trục trống hoặc có dấu , :";
            var dup = all.GroupBy(n => n, StringComparer.OrdinalIgnoreCase).FirstOrDefault(x => x.Count() > 1);
            if (dup != null) return "tên trục " + dup.Key + " trùng";
            foreach (var p in new[] { g.X, g.Y })
                for (int i = 1; i < p.Count; i++) if (!(p[i] > p[i - 1])) return "trục phải xếp tăng dần, cách nhau > 0";
            if (g.X.Count < 1 || g.Y.Count < 1 || g.X[0] != 0 || g.Y[0] != 0) return "lưới cần trục đầu tại gốc";
            prj.GridX = Sp(g.X); prj.GridY = Sp(g.Y);
            prj.S["gridNX"] = string.Join(", ", g.NX); prj.S["gridNY"] = string.Join(", ", g.NY);
            prj.S["gridHide"] = string.Join(" ", g.Hide.OrderBy(h => h, StringComparer.Ordinal));
            prj.S["gridExt"] = string.Join(";", g.Ext.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + kv.Value[0].ToString("R", IC) + " " + kv.Value[1].ToString("R", IC)));
            prj.S["gridE"] = string.Join(";", g.E.Select(e => Uri.EscapeDataString(e.Name) + " " + string.Join(" ", new[] { e.X1, e.Y1, e.X2, e.Y2 }.Select(v => v.ToString("R", IC))) + " " + (e.Both ? "1" : "0")));
            return null;
        }

        static List<string> Tag(Entity e) => Kx.Values(e, App).Select(o => Convert.ToString(o, IC) ?? "").ToList();

        /// <summary>Các tầng đang có lưới chung vẽ trên bản vẽ.</summary>
        public static HashSet<string> GridStoreys(CadDocument doc)
            => new(doc.Entities.Where(e => Kx.Has(e, App)).Select(e => Tag(e).ElementAtOrDefault(0)).Where(s => !string.IsNullOrEmpty(s)));

        /// <summary>Đường trục của lưới chung trên một tầng theo hướng và tên.</summary>
        public static Line FindAxis(CadDocument doc, string storey, string dir, string name)
            => doc.Entities.OfType<Line>().FirstOrDefault(l =>
            {
                if (!Kx.Has(l, App)) return false;
                var v = Tag(l);
                return v.ElementAtOrDefault(0) == storey && v.ElementAtOrDefault(1) == "AX" && v.ElementAtOrDefault(2) == dir && v.ElementAtOrDefault(3) == name;
            });

        static Storey StoreyOf(CadDocument doc, string name)
            => Storeys.Get(KcCad.Load(doc, null)).FirstOrDefault(t => t.HasRegion && t.Name == name);

        /// <summary>Trục X / Y của lưới chung mà thực thể là đường trục; null với thứ khác.</summary>
        public static AxisRef AxisOf(CadDocument doc, Entity e)
        {
            if (e is not Line l || !Kx.Has(l, App)) return null;
            var v = Tag(l);
            if (v.ElementAtOrDefault(1) != "AX" || v.ElementAtOrDefault(2) is not ("X" or "Y")) return null;
            var st = StoreyOf(doc, v[0]); if (st == null) return null;
            var g = LoadGrid(KcCad.Load(doc, null));
            int i = (v[2] == "X" ? g.NX : g.NY).IndexOf(v.ElementAtOrDefault(3));
            return i < 0 ? null : new AxisRef { L = l, G = g, St = st, Dir = v[2], Name = v[3], I = i };
        }

        /// <summary>Trục lẻ mà thực thể là đường trục, kèm các trục lẻ song song với nó.</summary>
        public static SkewRef SkewOf(CadDocument doc, Entity e)
        {
            if (e is not Line l || !Kx.Has(l, App)) return null;
            var v = Tag(l);
            if (v.ElementAtOrDefault(1) != "AX" || v.ElementAtOrDefault(2) != "E") return null;
            var st = StoreyOf(doc, v[0]); if (st == null) return null;
            var g = LoadGrid(KcCad.Load(doc, null));
            var me = g.E.FirstOrDefault(q => q.Name == v.ElementAtOrDefault(3)); if (me == null) return null;
            double dx = me.X2 - me.X1, dy = me.Y2 - me.Y1, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return null;
            var r = new SkewRef { L = l, St = st, Name = me.Name, Ux = dx / len, Uy = dy / len, Nx = -dy / len, Ny = dx / len };
            foreach (var q in g.E)
            {
                double qx = q.X2 - q.X1, qy = q.Y2 - q.Y1, ql = Math.Sqrt(qx * qx + qy * qy);
                // song song: tích chéo của hai hướng đơn vị gần 0
                if (ql < 1e-9 || Math.Abs(r.Ux * qy / ql - r.Uy * qx / ql) > 1e-6) continue;
                r.Par.Add(((q.X1 - me.X1) * r.Nx + (q.Y1 - me.Y1) * r.Ny, q.Name));
            }
            r.Par.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            return r;
        }

        static Entity Tagged(Entity e, string st, string role, string dir, string name, string end)
        { Kx.Set(e, App, st, role, dir, name, end); return e; }

        /// <summary>Đường trục, bóng và chữ của một trục: từ (x1, y1) tới (x2, y2); bóng ở đầu nào không ẩn
        /// (<paramref name="e1"/> ở đầu 1, <paramref name="e2"/> ở đầu 2, null = không có bóng).</summary>
        static void Axis(List<Entity> o, CadDocument doc, string st, string dir, string name, double x1, double y1, double x2, double y2, string e1, string e2, double r)
        {
            var ax = KtWalls.EnsureLayer(doc, "KT-TRUC"); var lb = KtWalls.EnsureLayer(doc, "KT-TENTRUC");
            o.Add(Tagged(new Line { StartPoint = new XYZ(x1, y1, 0), EndPoint = new XYZ(x2, y2, 0), Layer = ax }, st, "AX", dir, name, ""));
            double len = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)), ux = (x2 - x1) / len, uy = (y2 - y1) / len;
            foreach (var (end, px, py, s) in new[] { (e1, x1, y1, -1.0), (e2, x2, y2, 1.0) })
            {
                if (end == null) continue;
                var c = new XYZ(px + s * ux * r, py + s * uy * r, 0);
                o.Add(Tagged(new Circle { Center = c, Radius = r, Layer = lb }, st, "BUB", dir, name, end));
                o.Add(Tagged(new TextEntity { Value = name, Height = r, InsertPoint = c, AlignmentPoint = c, Layer = lb,
                    HorizontalAlignment = TextHorizontalAlignment.Center, VerticalAlignment = TextVerticalAlignmentType.Middle }, st, "TXT", dir, name, end));
            }
        }

        /// <summary>Vẽ lại lưới chung trên các tầng <paramref name="storeys"/> (tại gốc từng tầng) trong một bước hoàn tác,
        /// xóa lưới chung cũ của các tầng đó cùng <paramref name="replace"/>; trả số tầng đã vẽ.</summary>
        public static int RegenGrid(CadEditor ed, Project prj, Grid g, HashSet<string> storeys,
            IEnumerable<Entity> replace = null, string title = null, double? bubble = null)
        {
            var doc = ed.Doc;
            var sts = Storeys.Get(prj).Where(t => t.HasRegion && storeys.Contains(t.Name)).ToList();
            // bán kính bóng 4 mm giấy, trục vượt ra ngoài trục biên 8 mm giấy
            double S = KtDims.Scale(doc), r = bubble ?? 4 * S, over = 8 * S;
            var old = doc.Entities.Where(e => Kx.Has(e, App) && storeys.Contains(Tag(e).ElementAtOrDefault(0))).Concat(replace ?? Enumerable.Empty<Entity>()).Distinct().ToList();
            var o = new List<Entity>();
            var dims = new List<Dimension>();
            foreach (var st in sts)
            {
                double[] X(string dir, string n) => g.Ext.TryGetValue(st.Name + "|" + dir + "|" + n, out var v) ? v : new double[2];
                string End(string n, string e) => g.Hide.Contains(n + ":" + e) ? null : e;
                for (int i = 0; i < g.X.Count; i++)
                {
                    var x = X("X", g.NX[i]); double px = st.Ox + g.X[i];
                    Axis(o, doc, st.Name, "X", g.NX[i], px, st.Oy + g.Y[0] - over - x[0], px, st.Oy + g.Y[^1] + over + x[1], End(g.NX[i], "B"), End(g.NX[i], "T"), r);
                }
                for (int i = 0; i < g.Y.Count; i++)
                {
                    var x = X("Y", g.NY[i]); double py = st.Oy + g.Y[i];
                    Axis(o, doc, st.Name, "Y", g.NY[i], st.Ox + g.X[0] - over - x[0], py, st.Ox + g.X[^1] + over + x[1], py, End(g.NY[i], "L"), End(g.NY[i], "R"), r);
                }
                foreach (var e in g.E)
                    Axis(o, doc, st.Name, "E", e.Name, st.Ox + e.X1, st.Oy + e.Y1, st.Ox + e.X2, st.Oy + e.Y2, End(e.Name, "A"), e.Both ? End(e.Name, "B") : null, r);
                // kích thước trục dưới / trái lưới: chuỗi nhịp sát lưới, kích thước tổng xa hơn (bỏ khi chỉ một nhịp)
                foreach (var (dir, p, n) in new[] { ("X", g.X, g.NX), ("Y", g.Y, g.NY) })
                    foreach (var (i, j, row) in Enumerable.Range(0, p.Count - 1).Select(i => (i, i + 1, 3.0)).Concat(p.Count > 2 ? new[] { (0, p.Count - 1, 6.0) } : []))
                    {
                        bool x = dir == "X";
                        XYZ At(int k, double off) => x ? new XYZ(st.Ox + p[k], st.Oy + g.Y[0] - off, 0) : new XYZ(st.Ox + g.X[0] - off, st.Oy + p[k], 0);
                        if (KtDims.Aligned(At(i, 0), At(j, 0), At(j, row * S).X, At(j, row * S).Y) is { } d) dims.Add((Dimension)Tagged(d, st.Name, "DIM", dir, n[i], n[j]));
                    }
            }
            ed.Begin(title ?? "Lưới trục chung");
            try { if (old.Count > 0) ed.Delete(old); if (o.Count > 0) ed.AddEntities(o, title ?? "Lưới trục chung"); if (dims.Count > 0) KtDims.Add(ed, dims, title ?? "Lưới trục chung"); }
            finally { ed.End(); }
            return sts.Count;
        }

        /// <summary>Lưới trục vẽ trong vùng tầng thành lưới chung của mọi tầng có vùng; false khi dự án chưa có tầng có vùng
        /// (lưới vẽ như nét thường).</summary>
        public static bool PlaceGrid(CadEditor ed, Project prj, double[] xs, double[] ys, double x, double y)
        {
            var sts = Storeys.Get(prj).Where(t => t.HasRegion).ToList();
            if (!sts.Any(t => t.Contains(x, y))) return false;
            var g = LoadGrid(prj);
            g.X = new List<double> { 0 }; foreach (var d in xs) g.X.Add(g.X[^1] + d);
            g.Y = new List<double> { 0 }; foreach (var d in ys) g.Y.Add(g.Y[^1] + d);
            g.NX = Names(string.Join(",", g.NX), g.X.Count, false); g.NY = Names(string.Join(",", g.NY), g.Y.Count, true);
            if (StoreGrid(prj, g) != null) return false;
            KcCad.Save(ed, prj);
            RegenGrid(ed, prj, g, new HashSet<string>(sts.Select(t => t.Name)));
            return true;
        }

        /// <summary>Trục lẻ từ (x1, y1) tới (x2, y2) trong vùng một tầng thành trục lẻ của lưới chung, vẽ trên mọi tầng đang có lưới chung;
        /// tên đã dùng thì lấy tên kế tiếp còn trống; false khi điểm đầu không nằm trong vùng tầng nào hoặc chưa có lưới chung.</summary>
        public static bool AddExtra(CadEditor ed, Project prj, double x1, double y1, double x2, double y2, string name, bool both = false)
        {
            var st = Storeys.Get(prj).FirstOrDefault(t => t.HasRegion && t.Contains(x1, y1));
            var gs = GridStoreys(ed.Doc);
            if (st == null || gs.Count == 0) return false;
            var g = LoadGrid(prj);
            var used = g.NX.Concat(g.NY).Concat(g.E.Select(e => e.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            while (used.Contains(name)) name = ScriptCmds.KcAxisNext(name);
            g.E.Add(new Extra { Name = name, X1 = x1 - st.Ox, Y1 = y1 - st.Oy, X2 = x2 - st.Ox, Y2 = y2 - st.Oy, Both = both });
            if (StoreGrid(prj, g) != null) return false;
            KcCad.Save(ed, prj);
            RegenGrid(ed, prj, g, gs, null, "Trục " + name);
            return true;
        }

        /// <summary>Bước sửa đổi lưới chung trên một tầng thì lưới chung theo và vẽ lại ở mọi tầng: sửa chữ bóng đổi tên trục, kéo đầu
        /// trục X / Y đổi độ dài riêng của tầng đó, xóa đường trục bỏ trục. Dời đường trục thì cột KT và cấu kiện Dalmerix nằm trên
        /// trục cũ ở mọi tầng đi theo — ở giao với trục khác thì trượt dọc trục đó tới giao mới; dầm, móng băng chỉ dời các đầu nằm
        /// trên trục.</summary>
        public static void Follow(CadEditor ed, HashSet<Entity> touched)
        {
            foreach (var t in touched)
            {
                if (Kx.Has(t, "DALMERIX_LEVEL") && t.Document != null) FollowLevel(ed, t);
                if (!Kx.Has(t, App)) continue;
                var v = Tag(t);
                var st = StoreyOf(ed.Doc, v.ElementAtOrDefault(0) ?? "");
                if (st == null) continue;
                var prj = KcCad.Open(ed);
                var g = LoadGrid(prj);
                if (Edited(ed.Doc, t, v, st, g))
                {
                    string err = StoreGrid(prj, g);
                    if (err != null) { ed.AutoNote = "Lưới trục chung giữ nguyên: " + err; g = LoadGrid(prj); }
                    ed.Begin("Lưới trục chung");
                    try { KcCad.Save(ed, prj); RegenGrid(ed, prj, g, GridStoreys(ed.Doc), null, "Lưới trục chung"); if (KtLinkAuto.On) RebuildViews(ed, new List<string>()); }
                    finally { ed.End(); }
                    continue;
                }
                if (t is Dimension dm && t.Document != null && v.ElementAtOrDefault(1) == "DIM") { FollowDim(ed, prj, g, dm, v); continue; }
                if (t is not Line l || t.Document == null || v.ElementAtOrDefault(1) != "AX") continue;
                Shift(ed, prj, g, v[2], v[3], l.StartPoint.X - st.Ox, l.StartPoint.Y - st.Oy);
            }
        }

        /// <summary>Chữ kích thước trục đã sửa: số khác số đo thì trục thứ hai cùng các trục sau dời theo khoảng mới, chữ khác thì
        /// lưới giữ; kích thước vẽ lại theo số đo.</summary>
        static void FollowDim(CadEditor ed, Project prj, Grid g, Dimension d, List<string> v)
        {
            var (p, n) = v[2] == "X" ? (g.X, g.NX) : (g.Y, g.NY);
            int i = n.IndexOf(v[3]), j = n.IndexOf(v.ElementAtOrDefault(4));
            if (i < 0 || j <= i || string.IsNullOrWhiteSpace(d.Text)) return;
            double dd = double.TryParse(d.Text.Trim(), NumberStyles.Float, IC, out var nv) ? nv - (p[j] - p[i]) : 0;
            ed.Begin("Kích thước trục");
            try
            {
                if (p[j] + dd <= p[j - 1]) { ed.AutoNote = "Lưới trục chung giữ nguyên: trục " + n[j] + " sẽ vượt trục " + n[j - 1]; dd = 0; }
                if (Math.Abs(dd) < 1e-9) RegenGrid(ed, prj, g, GridStoreys(ed.Doc), null, "Kích thước trục");
                else foreach (int k in dd > 0 ? Enumerable.Range(j, p.Count - j).Reverse() : Enumerable.Range(j, p.Count - j))
                    Shift(ed, prj, g, v[2], n[k], p[k] + dd, p[k] + dd);
            }
            finally { ed.End(); }
        }

        /// <summary>Dời trục <paramref name="dir"/>:<paramref name="name"/> của lưới chung qua điểm (px, py) theo gốc tầng (trục X / Y
        /// chỉ theo hướng vuông góc); cột KT và cấu kiện trên trục cũ ở mọi tầng đi theo, lưới vẽ lại mọi tầng.</summary>
        static void Shift(CadEditor ed, Project prj, Grid g, string dir, string name, double px, double py)
        {
            // Mọi trục theo tọa độ gốc tầng: (tên, điểm, hướng đơn vị).
            var axes = g.X.Select((x, i) => ("X:" + g.NX[i], x, 0.0, 0.0, 1.0))
                .Concat(g.Y.Select((y, i) => ("Y:" + g.NY[i], 0.0, y, 1.0, 0.0)))
                .Concat(g.E.Select(e => { double n = Math.Max(1e-9, Math.Sqrt(Math.Pow(e.X2 - e.X1, 2) + Math.Pow(e.Y2 - e.Y1, 2)));
                    return ("E:" + e.Name, e.X1, e.Y1, (e.X2 - e.X1) / n, (e.Y2 - e.Y1) / n); })).ToList();
            var me = axes.FirstOrDefault(a => a.Item1 == dir + ":" + name);
            if (me.Item1 == null) return;
            double dx = px - me.Item2, dy = py - me.Item3;
            if (dir == "X") dy = 0; else if (dir == "Y") dx = 0;
            if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return;
            if (dir == "X") g.X[g.NX.IndexOf(name)] += dx;
            else if (dir == "Y") g.Y[g.NY.IndexOf(name)] += dy;
            else { var e = g.E.First(q => q.Name == name); e.X1 += dx; e.Y1 += dy; e.X2 += dx; e.Y2 += dy; }
            if (StoreGrid(prj, g) is { } err)
            {
                ed.AutoNote = "Lưới trục chung giữ nguyên: " + err;
                ed.Begin("Lưới trục chung");
                try { RegenGrid(ed, prj, LoadGrid(prj), GridStoreys(ed.Doc), null, "Lưới trục chung"); }
                finally { ed.End(); }
                return;
            }
            double Off((string, double, double, double, double) a, double x, double y) => (x - a.Item2) * a.Item5 - (y - a.Item3) * a.Item4;
            var sts = Storeys.Get(prj).Where(t => t.HasRegion).ToList();
            // Chỗ mới của một điểm tuyệt đối; null khi điểm không nằm trên trục cũ.
            XY? Moved(XY p)
            {
                var t = sts.FirstOrDefault(q => q.Contains(p.X, p.Y));
                if (t == null) return null;
                double x = p.X - t.Ox, y = p.Y - t.Oy;
                if (Math.Abs(Off(me, x, y)) > 1) return null;
                var o = axes.FirstOrDefault(a => a.Item1 != me.Item1 && Math.Abs(a.Item4 * me.Item5 - a.Item5 * me.Item4) > 1e-6 && Math.Abs(Off(a, x, y)) <= 1);
                if (o.Item1 == null) return new XY(p.X + dx, p.Y + dy);
                // giao của trục đã dời với trục o
                double s = Off(me, o.Item2 - dx, o.Item3 - dy) / (o.Item4 * me.Item5 - o.Item5 * me.Item4);
                return new XY(t.Ox + o.Item2 - s * o.Item4, t.Oy + o.Item3 - s * o.Item5);
            }
            ed.Begin("Trục " + name + " và cấu kiện trên trục");
            try
            {
                KcCad.Save(ed, prj);
                foreach (var c in ed.Doc.Entities.Where(KtModel.IsColumn).ToList())
                    if (KtModel.Box(c) is { } b && Moved(new XY((b[0] + b[2]) / 2, (b[1] + b[3]) / 2)) is { } q)
                        ed.Move(new List<Entity> { c }, q.X - (b[0] + b[2]) / 2, q.Y - (b[1] + b[3]) / 2);
                foreach (var k in KcMembers.All(ed.Doc, KcMembers.ProjectOf(ed.Doc)))
                {
                    var gp = k.S == KcMembers.Shape.Point ? new List<XY> { new XY(k.X, k.Y) } : KcMembers.GripPts(k);
                    var to = gp.Select(Moved).ToList();
                    if (to.All(q => q != null)) ed.Move(new List<Entity> { k.E }, to[0].Value.X - gp[0].X, to[0].Value.Y - gp[0].Y);
                    else for (int i = 0; i < gp.Count; i++) if (to[i] is { } q) KcMembers.ApplyGrip(ed, k.E, i, q.X, q.Y);
                }
                RegenGrid(ed, prj, g, GridStoreys(ed.Doc), null, "Trục " + name);
            }
            finally { ed.End(); }
        }

        /// <summary>Ký hiệu cao độ tầng có chữ đã sửa, hay đã dời so với hình của nó, đổi cao độ tầng đó; cầu thang và mặt cắt theo.
        /// Cao độ ra ngoài khoảng giữa hai tầng kề thì bị từ chối, ký hiệu vẽ lại như cũ.</summary>
        static void FollowLevel(CadEditor ed, Entity t)
        {
            var q = Kx.Values(t, "DALMERIX_LEVEL");
            if (q.Count < 3) return;
            string name = Convert.ToString(q[0], IC);
            double z = Convert.ToDouble(q[1], IC), typed = t is TextEntity tx ? ParseElev(tx.Value) * 1000 : double.NaN;
            var view = KtStair.Get(ed.Doc, t);
            double mm = Math.Abs(typed - z) > 0.5 ? typed : z + RefY(t) - Convert.ToDouble(q[2], IC) - (view == null ? 0 : KtStair.AnchorShift(ed.Doc, view).Y);
            if (!(Math.Abs(mm - z) > 0.5)) return;
            var prj = KcCad.Open(ed);
            var before = Storeys.Get(prj);
            var o = before.OrderBy(s => s.Elev).ToList();
            int i = o.FindIndex(s => s.Name == name);
            if (i < 0) return;
            double e = Math.Round(mm) / 1000;
            string err = (i > 0 && e <= o[i - 1].Elev) || (i + 1 < o.Count && e >= o[i + 1].Elev)
                ? "cao độ " + Dwg.FmtElev(e) + " ngoài khoảng giữa hai tầng kề" : SetLevel(prj, name, mm);
            ed.Begin("Cao độ " + name);
            try
            {
                if (err != null) ed.AutoNote = "Không đổi cao độ " + name + ": " + err;
                else { KcCad.Save(ed, prj); StairsFollow(ed, prj, before); }
                RebuildViews(ed, new List<string>());
            }
            finally { ed.End(); }
        }

        /// <summary>Đổi tên (chữ bóng đã sửa), độ dài riêng của tầng (đầu trục X / Y đã kéo) hoặc bỏ trục (đường trục đã xóa ở một
        /// tầng, còn ở tầng khác) vào <paramref name="g"/>; false khi thực thể không đổi lưới.</summary>
        static bool Edited(CadDocument doc, Entity t, List<string> v, Storey st, Grid g)
        {
            string dir = v.ElementAtOrDefault(2), n = v.ElementAtOrDefault(3);
            int i = (dir == "X" ? g.NX : dir == "Y" ? g.NY : g.E.Select(e => e.Name).ToList()).IndexOf(n);
            if (i < 0) return false;
            if (t is TextEntity tx && t.Document != null && v[1] == "TXT" && tx.Value.Trim() != n)
            {
                string nn = tx.Value.Trim();
                if (dir == "X") g.NX[i] = nn; else if (dir == "Y") g.NY[i] = nn; else g.E[i].Name = nn;
                foreach (var h in g.Hide.Where(h => h.StartsWith(n + ":")).ToList()) { g.Hide.Remove(h); g.Hide.Add(nn + h[n.Length..]); }
                foreach (var k in g.Ext.Keys.Where(k => k.EndsWith("|" + dir + "|" + n)).ToList()) { g.Ext[k[..^n.Length] + nn] = g.Ext[k]; g.Ext.Remove(k); }
                return true;
            }
            if (t is not Line l || v[1] != "AX") return false;
            if (t.Document == null)
            {
                // Vẽ lại lưới thay đường trục của mọi tầng; chỉ đường trục xóa ở một tầng (tầng đó hết trục) mới bỏ trục.
                if (FindAxis(doc, st.Name, dir, n) != null || !GridStoreys(doc).Any(s => s != st.Name && FindAxis(doc, s, dir, n) != null)) return false;
                if (dir == "X") { g.X.RemoveAt(i); g.NX.RemoveAt(i); } else if (dir == "Y") { g.Y.RemoveAt(i); g.NY.RemoveAt(i); } else g.E.RemoveAt(i);
                return true;
            }
            if (dir is not ("X" or "Y") || Math.Abs(dir == "X" ? l.StartPoint.X - st.Ox - g.X[i] : l.StartPoint.Y - st.Oy - g.Y[i]) > 1e-9) return false;
            double over = 8 * KtDims.Scale(doc), o = dir == "X" ? st.Oy : st.Ox;
            double a = dir == "X" ? l.StartPoint.Y : l.StartPoint.X, b = dir == "X" ? l.EndPoint.Y : l.EndPoint.X;
            var p = dir == "X" ? g.Y : g.X;
            var ext = new[] { p[0] - over - (Math.Min(a, b) - o), Math.Max(a, b) - o - p[^1] - over };
            string key = st.Name + "|" + dir + "|" + n;
            var was = g.Ext.TryGetValue(key, out var e0) ? e0 : new double[2];
            if (Math.Abs(ext[0] - was[0]) < 1e-6 && Math.Abs(ext[1] - was[1]) < 1e-6) return false;
            g.Ext[key] = ext;
            return true;
        }

        /// <summary>Khung bao nội dung hình học của bản vẽ (null khi trống).</summary>
        public static double[] Content(CadEditor ed)
        {
            var bs = ed.Doc.Entities.Select(KtModel.Box).Where(b => b != null).ToList();
            return bs.Count == 0 ? null : new[] { bs.Min(b => b[0]), bs.Min(b => b[1]), bs.Max(b => b[2]), bs.Max(b => b[3]) };
        }

        /// <summary>Vùng mặt bằng cho các tầng <paramref name="names"/>: cùng cỡ và cùng vị trí gốc như vùng tầng đã có
        /// (không có thì 20 x 17 m, gốc cách góc dưới trái 4 m), xếp hàng ngang bên phải vùng tầng và nội dung đã có, cách 10 m.</summary>
        public static void AssignPlans(List<Storey> list, List<string> names, double[] content, bool arch)
        {
            const double Gap = 10000;
            var had = list.FirstOrDefault(t => t.HasRegion);
            double w = had != null ? had.X1 - had.X0 : 20000, h = had != null ? had.Y1 - had.Y0 : 17000;
            double ox = had != null ? had.Ox - had.X0 : 4000, oy = had != null ? had.Oy - had.Y0 : 4000;
            double y0 = had?.Y0 ?? content?[1] ?? 0;
            double x = list.Where(t => t.HasRegion).Select(t => t.X1).Concat(content == null ? new double[0] : new[] { content[2] }).DefaultIfEmpty(-Gap).Max() + Gap;
            foreach (var t in list.Where(t => !t.HasRegion && names.Contains(t.Name)))
            {
                t.X0 = x; t.X1 = x + w; t.Y0 = y0; t.Y1 = y0 + h; t.Ox = x + ox; t.Oy = y0 + oy;
                t.HasRegion = true; t.Arch = arch;
                x += w + Gap;
            }
        }

        /// <summary>Tạo mặt bằng cho các cao độ <paramref name="names"/> (null = mọi cao độ chưa có).</summary>
        public static string CreatePlans(CadEditor ed, Project prj, List<string> names, bool arch, out int n)
        {
            var before = Storeys.Get(prj);
            var list = Storeys.Get(prj);
            names ??= list.Where(t => !t.HasRegion).Select(t => t.Name).ToList();
            AssignPlans(list, names, Content(ed), arch);
            var made = list.Where(t => t.HasRegion && before.Any(b => b.Name == t.Name && !b.HasRegion)).Select(t => t.Name).ToList();
            n = made.Count;
            if (n == 0) return "Không có cao độ nào cần tạo mặt bằng.";
            Storeys.Set(prj, list);
            KcCad.Save(ed, prj);
            KcCad.StoreyRefresh(ed, prj);
            var more = AfterStoreys(ed, prj, before);
            return "Đã tạo mặt bằng tầng cho " + n + " cao độ: " + string.Join(", ", made) + "." + (more.Length > 0 ? " " + more : "");
        }

        /// <summary>Sau khi đổi danh sách tầng: lưới chung vẽ lại trên mọi tầng có vùng (tầng mới có vùng nhận lưới,
        /// tầng bị xóa mất lưới); đổi cao độ thì vẽ lại mặt cắt / mặt đứng khi liên kết tự động bật.</summary>
        public static string AfterStoreys(CadEditor ed, Project prj, List<Storey> before)
        {
            var now = Storeys.Get(prj);
            var msg = new List<string>();
            var gs = GridStoreys(ed.Doc);
            if (gs.Count > 0)
            {
                var want = new HashSet<string>(now.Where(t => t.HasRegion).Select(t => t.Name));
                var gone = ed.Doc.Entities.Where(e => Kx.Has(e, App) && !want.Contains(Tag(e).ElementAtOrDefault(0))).ToList();
                bool moved = now.Where(t => t.HasRegion).Any(t => !before.Any(b => b.Name == t.Name && b.HasRegion && b.Ox == t.Ox && b.Oy == t.Oy));
                if (moved || gone.Count > 0)
                    msg.Add("lưới trục chung vẽ trên " + RegenGrid(ed, prj, LoadGrid(prj), want, gone) + " tầng");
            }
            bool elev = now.Count != before.Count || now.Any(t => !before.Any(b => b.Name == t.Name && Math.Abs(b.Elev - t.Elev) < 1e-9));
            if (elev && KtLinkAuto.On)
            {
                var warn = new List<string>();
                int n = RebuildViews(ed, warn);
                if (n > 0 || warn.Count > 0) msg.Add("vẽ lại " + n + " mặt cắt / mặt đứng" + (warn.Count > 0 ? " (" + string.Join("; ", warn) + ")" : ""));
            }
            return msg.Count == 0 ? "" : string.Join("; ", msg) + ".";
        }

        /// <summary>Vẽ lại mọi mặt cắt / mặt đứng theo cao độ hiện tại; lỗi ghi vào <paramref name="warn"/>; trả số hình đã vẽ lại.</summary>
        public static int RebuildViews(CadEditor ed, List<string> warn)
        {
            int n = 0;
            foreach (var v in KtStair.All(ed.Doc).Where(v => v.Kind == "MCAT").ToList())
            {
                var r = ScriptCmds.KtSectionRebuild(ed, v);
                if (r.EndsWith(" — giữ hình cũ") || r.EndsWith(": không đọc được đầu vào")) warn.Add(r); else n++;
            }
            return n;
        }

        /// <summary>Thêm cao độ <paramref name="name"/> tại <paramref name="mm"/> (mm); tạo mặt bằng khi tự tạo bật.</summary>
        public static string AddLevel(CadEditor ed, Project prj, string name, double mm, out Storey storey)
        {
            storey = null;
            name = (name ?? "").Trim();
            var before = Storeys.Get(prj);
            var list = Storeys.Get(prj);
            if (name.Length == 0) return "tên tầng trống";
            if (list.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))) return "đã có tầng " + name;
            double z = Math.Round(mm) / 1000;
            if (double.IsNaN(z) || list.Any(t => Math.Abs(t.Elev - z) < 0.0005)) return "cao độ " + Dwg.FmtElev(z) + " đã có tầng khác";
            storey = new Storey { Name = name, Elev = z };
            list.Add(storey);
            if (AutoPlans) AssignPlans(list, new List<string> { name }, Content(ed), ArchWorkspace());
            Storeys.Set(prj, list.OrderBy(t => t.Elev));
            KcCad.Save(ed, prj);
            if (storey.HasRegion) KcCad.StoreyRefresh(ed, prj);
            AfterStoreys(ed, prj, before);
            return null;
        }

        /// <summary>Cao độ (mm) của điểm bấm trên một mặt cắt / mặt đứng, theo ký hiệu cao độ tầng gần nhất của hình đó;
        /// NaN khi điểm không nằm trên hình nào.</summary>
        public static double ElevAt(CadDocument doc, double x, double y, out string view)
        {
            view = null;
            foreach (var v in KtStair.All(doc))
            {
                var hs = new HashSet<ulong>(v.Handles);
                var es = doc.Entities.Where(e => hs.Contains(e.Handle)).ToList();
                var bs = es.Select(e => KtModel.Box(e) ?? ScriptCmds.EntBoxOf(e)).Where(b => b != null).ToList();
                if (bs.Count == 0 || x < bs.Min(b => b[0]) || x > bs.Max(b => b[2]) || y < bs.Min(b => b[1]) || y > bs.Max(b => b[3])) continue;
                var mark = es.Where(e => Kx.Has(e, "DALMERIX_LEVEL")).Select(e => Kx.Values(e, "DALMERIX_LEVEL"))
                    .Where(q => q.Count >= 3).Select(q => (z: Convert.ToDouble(q[1], IC), ry: Convert.ToDouble(q[2], IC)))
                    .OrderBy(q => Math.Abs(q.ry - y)).FirstOrDefault();
                if (mark == default) continue;
                view = v.Id;
                return mark.z + (y - mark.ry);
            }
            return double.NaN;
        }

        /// <summary>Cầu thang cao đúng một tầng (theo cao độ cũ <paramref name="before"/>) theo chiều cao tầng mới, giữ chiều cao bậc
        /// gần như cũ; cầu thang cao khác (tam cấp…) giữ nguyên. Trả thông báo (rỗng khi không có thang nào đổi).</summary>
        public static string StairsFollow(CadEditor ed, Project prj, List<Storey> before)
        {
            var now = Storeys.Get(prj);
            double? Height(List<Storey> sts, string name)
            {
                var o = sts.OrderBy(t => t.Elev).ToList();
                int i = o.FindIndex(t => t.Name == name);
                return i < 0 || i + 1 >= o.Count ? null : (o[i + 1].Elev - o[i].Elev) * 1000;
            }
            int n = 0; var err = new List<string>();
            foreach (var v in KtStair.All(ed.Doc).Where(v => v.Kind == "THANG").ToList())
            {
                if (!KtStair.ParseInput(v.Input, out var spec, out var bx, out var by, out var ang, out var sx, out var sy)) continue;
                var st = before.FirstOrDefault(t => t.HasRegion && t.Contains(bx, by)); if (st == null) continue;
                double? h0 = Height(before, st.Name), h1 = Height(now, st.Name);
                StairP p;
                try { p = StairShopCmds.ParseSpec(spec); } catch { continue; }
                if (h0 == null || h1 == null || Math.Abs(p.H - h0.Value) > 0.5 || Math.Abs(h1.Value - h0.Value) < 0.5) continue;
                double riser = p.H / Math.Max(1, p.N);
                p.H = h1.Value; p.N = Math.Max(1, (int)Math.Round(p.H / riser));
                double? spx = sx, spy = sy;
                List<Entity> ents;
                try { ents = KtStair.Build(ed.Doc, p, v.Scale, bx, by, ang, ref spx, ref spy, out _); }
                catch (Exception ex) { err.Add(v.Id + ": " + ex.Message); continue; }
                var hs = new HashSet<ulong>(v.Handles);
                var old = ed.Doc.Entities.Where(e => hs.Contains(e.Handle)).ToList();
                if (old.Count > 0) ed.Delete(old);
                KtStair.Tag(ents, v.Id);
                ed.AddEntities(ents, "Cầu thang theo cao độ");
                KtStair.Put(ed, v.Id, "THANG", KtStair.Input(p, bx, by, ang, spx ?? bx, spy ?? by), v.Scale, ents, bx, by);
                n++;
            }
            return (n > 0 ? n + " cầu thang theo chiều cao tầng mới." : "") + (err.Count > 0 ? " Cầu thang: " + string.Join("; ", err) : "");
        }

        /// <summary>Lưới trục cũ vẽ trước khi có lưới chung: đường trên lớp tên có "TRUC", dài từ 3 m, giữa nằm trong vùng tầng,
        /// chưa là lưới chung hay hình chiếu. Trả lưới theo tầng có nhiều đường trục cũ nhất (null khi không có cả trục đứng lẫn ngang);
        /// <paramref name="old"/> = đường trục, bóng và chữ cũ cần thay, <paramref name="named"/> ("hướng:tên" → tên lấy từ chữ đã vẽ).</summary>
        public static Grid DetectOldGrid(CadDocument doc, Project prj, out List<Entity> old, out Dictionary<string, bool> named, out string note)
        {
            old = new List<Entity>(); named = new Dictionary<string, bool>(); note = null;
            var sts = Storeys.Get(prj).Where(t => t.HasRegion).ToList();
            bool Lay(Entity e, string k) => e.Layer != null && e.Layer.Name.ToUpperInvariant().Contains(k);
            var lines = doc.Entities.OfType<Line>().Where(l => Lay(l, "TRUC") && !Kx.Has(l, App) && !Kx.Has(l, "VNM_VIEW")
                && Math.Sqrt(Math.Pow(l.EndPoint.X - l.StartPoint.X, 2) + Math.Pow(l.EndPoint.Y - l.StartPoint.Y, 2)) >= 3000)
                .Select(l => (l, st: sts.FirstOrDefault(t => t.Contains((l.StartPoint.X + l.EndPoint.X) / 2, (l.StartPoint.Y + l.EndPoint.Y) / 2))))
                .Where(q => q.st != null).ToList();
            var best = lines.GroupBy(q => q.st).OrderByDescending(x => x.Count()).ThenBy(x => x.Key.Elev).FirstOrDefault();
            if (best == null) return null;
            var st = best.Key;
            var texts = doc.Entities.OfType<TextEntity>().Where(t => (Lay(t, "TEN") || Lay(t, "TRUC")) && !Kx.Has(t, App) && !string.IsNullOrWhiteSpace(t.Value)).ToList();
            var g = new Grid();
            var loc = named;
            foreach (var dir in new[] { "X", "Y" })
            {
                bool vx = dir == "X";
                var ax = best.Select(q => q.l).Where(l => vx ? Math.Abs(l.EndPoint.X - l.StartPoint.X) < 1 : Math.Abs(l.EndPoint.Y - l.StartPoint.Y) < 1)
                    .GroupBy(l => Math.Round(vx ? l.StartPoint.X : l.StartPoint.Y)).OrderBy(x => x.Key).ToList();
                if (ax.Count == 0) return null;
                var pos = vx ? g.X : g.Y; var nm = vx ? g.NX : g.NY;
                foreach (var a in ax)
                {
                    var l = a.First();
                    // tên: chữ gần một đầu trục nhất, trong 1,5 m
                    var t = texts.Select(q => (q, d: new[] { l.StartPoint, l.EndPoint }.Min(p => Math.Sqrt(Math.Pow(q.InsertPoint.X - p.X, 2) + Math.Pow(q.InsertPoint.Y - p.Y, 2)))))
                        .Where(q => q.d < 1500).OrderBy(q => q.d).Select(q => q.q).FirstOrDefault();
                    pos.Add(a.Key - (vx ? st.Ox : st.Oy));
                    nm.Add(t?.Value.Trim());
                    if (t != null) old.Add(t);
                }
                var gen = Names("", pos.Count, !vx);
                for (int i = 0; i < nm.Count; i++) { loc[dir + ":" + (nm[i] ?? gen[i])] = nm[i] != null; nm[i] ??= gen[i]; }
                double p0 = pos[0];
                for (int i = 0; i < pos.Count; i++) pos[i] -= p0;
                if (p0 != 0) note = "Lưới cũ: trục đầu cách gốc tầng " + Math.Round(p0) + " — lưới chung lấy trục đầu làm gốc.";
            }
            foreach (var (l, _) in lines)
            {
                old.Add(l);
                foreach (var c in doc.Entities.OfType<Circle>().Where(c => (Lay(c, "TEN") || Lay(c, "TRUC")) && !Kx.Has(c, App)))
                    if (new[] { l.StartPoint, l.EndPoint }.Any(p => Math.Sqrt(Math.Pow(c.Center.X - p.X, 2) + Math.Pow(c.Center.Y - p.Y, 2)) < 2 * c.Radius + 1)) old.Add(c);
            }
            old = old.Distinct().ToList();
            note = "Nhận lưới trục cũ của " + st.Name + ": " + g.X.Count + " × " + g.Y.Count + " trục." + (note != null ? " " + note : "");
            return g;
        }

        /// <summary>Cao độ gõ vào (m): "+3.600", "3,6", "±0.000"; NaN khi không đọc được.</summary>
        public static double ParseElev(string s)
        {
            var t = (s ?? "").Trim().Replace("±", "").Replace(" ", "").Replace(',', '.');
            return double.TryParse(t, NumberStyles.Float, IC, out var z) ? z : double.NaN;
        }

        /// <summary>Đổi cao độ tầng <paramref name="name"/> thành <paramref name="mm"/> (mm); trả lỗi khi không có tầng
        /// hoặc trùng cao độ tầng khác.</summary>
        public static string SetLevel(Project prj, string name, double mm)
        {
            if (double.IsNaN(mm) || double.IsInfinity(mm)) return "cao độ không hợp lệ";
            var sts = Storeys.Get(prj);
            var t = sts.FirstOrDefault(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase));
            if (t == null) return "không có tầng " + name;
            double z = Math.Round(mm) / 1000;
            if (sts.Any(q => q != t && Math.Abs(q.Elev - z) < 0.0005)) return "cao độ " + Dwg.FmtElev(z) + " trùng tầng khác";
            t.Elev = z;
            Storeys.Set(prj, sts.OrderBy(q => q.Elev));
            return null;
        }

        /// <summary>Tung độ của đường mốc cao độ mà thực thể của ký hiệu cao độ nằm trên (đường, đỉnh tam giác, chữ theo chiều cao chữ).</summary>
        public static double RefY(Entity e) => e switch
        {
            Line l => l.StartPoint.Y,
            LwPolyline p when p.Vertices.Count > 0 => p.Vertices[0].Location.Y,
            TextEntity t => t.InsertPoint.Y - 1.2 * t.Height,
            _ => KtModel.Box(e) is { } b ? b[1] : 0,
        };
    }
}
