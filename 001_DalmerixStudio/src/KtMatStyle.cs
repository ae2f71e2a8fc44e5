using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio
{
    /// <summary>Phong cách vật liệu (PHONGCACH): một bộ vật liệu cho các nhóm cấu kiện của mô hình
    /// (tường ngoài, tường tum, cột mặt tiền, kính, mái, lan can), có sẵn hoặc của tôi (lưu trong tệp trên máy).</summary>
    public static class KtMatStyle
    {
        public sealed class Style
        {
            public string Name, Ext, Tum, Col, Glass, Roof, Rail;
            public bool User;
            public string Describe() => string.Join(", ", new[] { ("tường ngoài", Ext), ("tum", Tum), ("cột mặt tiền", Col),
                ("kính", Glass), ("mái", Roof), ("lan can", Rail) }.Where(p => !string.IsNullOrWhiteSpace(p.Item2)).Select(p => p.Item1 + " " + p.Item2));
        }

        /// <summary>Nhóm cấu kiện của bản vẽ, nhận theo lớp, theo tầng và theo vị trí trên biên nhà.</summary>
        public sealed class Groups
        {
            public List<Entity> Ext = new(), Tum = new(), Int = new(), Front = new(), Glass = new(), Roof = new(), Rail = new(), Para = new();
            public char FrontDir = 'D';
            public bool FrontAuto = true;
            public string FrontName => SideName(FrontDir);
            public string Describe() => $"tường ngoài {Ext.Count}, tum {Tum.Count}, tường trong {Int.Count}, cột mặt tiền {Front.Count} ({FrontName}"
                + (FrontAuto ? ", tự nhận" : "") + $"), kính {Glass.Count}, mái {Roof.Count}, lan can {Rail.Count}, tường chắn mái {Para.Count}";
        }

        static Style S(string n, string ext, string tum, string col, string glass, string roof, string rail)
            => new Style { Name = n, Ext = ext, Tum = tum, Col = col, Glass = glass, Roof = roof, Rail = rail };

        public static readonly Style[] BuiltIn =
        {
            S("Trắng hiện đại", "Sơn ngoài trời trắng", "Sơn xám đậm", "Sơn ngoài trời trắng", "Kính xanh", "Mái bê tông chống thấm", "Kính trong"),
            S("Tân cổ điển", "Sơn ngoài trời vàng kem", "Sơn ngoài trời trắng", "Sơn trắng", "Kính trà", "Ngói đỏ", "Sơn trắng"),
            S("Gạch thẻ", "Gạch thẻ nâu", "Sơn ngoài trời ghi", "Bê tông trần", "Kính xám khói", "Ngói xám đen", "Thép sơn đen"),
            S("Bê tông trần", "Bê tông trần", "Sơn xám đậm", "Gỗ teak", "Kính siêu trong", "Tôn sóng xám", "Inox xước"),
        };

        /// <summary>Tệp phong cách của tôi (mỗi dòng một phong cách, các ô cách nhau bằng tab); đổi sang tệp khác khi thử.</summary>
        public static string UserPath = Path.Combine(KtMaterials.ImageDir, "phongcach.txt");

        public static List<Style> UserStyles()
        {
            var o = new List<Style>();
            if (!File.Exists(UserPath)) return o;
            foreach (var ln in File.ReadAllLines(UserPath))
            {
                var f = ln.Split('\t');
                if (f.Length < 7 || string.IsNullOrWhiteSpace(f[0])) continue;
                var s = S(f[0], f[1], f[2], f[3], f[4], f[5], f[6]); s.User = true; o.Add(s);
            }
            return o;
        }

        public static List<Style> All() => BuiltIn.Concat(UserStyles()).ToList();

        static string Write(List<Style> us)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(UserPath)));
                File.WriteAllLines(UserPath, us.Select(s => string.Join("\t", s.Name, s.Ext, s.Tum, s.Col, s.Glass, s.Roof, s.Rail)));
                return null;
            }
            catch (Exception ex) { return "Không ghi được tệp phong cách: " + ex.Message; }
        }

        /// <summary>Lưu (thay phong cách cùng tên); null = được.</summary>
        public static string SaveUser(Style s)
        {
            if (s == null || string.IsNullOrWhiteSpace(s.Name)) return "Phong cách cần có tên";
            if (s.Name.Contains('\t')) return "Tên phong cách có ký tự tab";
            var us = UserStyles();
            us.RemoveAll(u => u.Name.Equals(s.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            s.Name = s.Name.Trim(); s.User = true; us.Add(s);
            return Write(us);
        }

        /// <summary>Xóa phong cách của tôi theo tên; null = được.</summary>
        public static string RemoveUser(string name)
        {
            var us = UserStyles();
            if (name == null || us.RemoveAll(u => u.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)) == 0)
                return "Không có phong cách \"" + name?.Trim() + "\" của tôi";
            return Write(us);
        }

        static string SideName(char d) => d switch { 'U' => "phía trên", 'L' => "phía trái", 'R' => "phía phải", _ => "phía dưới" };

        static string Ly(Entity e) => e.Layer == null ? "" : e.Layer.Name.ToUpperInvariant();

        static bool IsGlass(Entity e) => e is Insert && Ly(e) is "KT-CUA-SO" or "KT-CUA-DI" or "KT-VACHKINH";

        static double[] Center(Entity e) { var b = KtModel.Box(e); return b == null ? null : new[] { (b[0] + b[2]) / 2, (b[1] + b[3]) / 2 }; }

        /// <summary>Khung bao các tường của tầng chứa điểm (x, y) — các tầng nằm cạnh nhau trên bản vẽ;
        /// điểm ngoài mọi tầng thì khung bao của mọi tường.</summary>
        static Func<double, double, double[]> Envelope(CadDocument doc)
        {
            var storeys = TorvoLia.Storeys.Get(KcCad.Load(doc)).Where(t => t.HasRegion).ToList();
            var all = doc.Entities.Where(KtModel.IsWall).Select(KtModel.Box).Where(b => b != null).ToList();
            static double[] Box(List<double[]> bs) => bs.Count == 0 ? null : new[] { bs.Min(b => b[0]), bs.Min(b => b[1]), bs.Max(b => b[2]), bs.Max(b => b[3]) };
            var whole = Box(all);
            var own = storeys.Select(t => Box(all.Where(b => t.Contains((b[0] + b[2]) / 2, (b[1] + b[3]) / 2)).ToList())).ToList();
            return (x, y) => storeys.FindIndex(t => t.Contains(x, y)) is var i && i >= 0 ? own[i] : whole;
        }

        /// <summary>Phía của biên nhà mà điểm ngoài nhà nằm về (xa biên nhất).</summary>
        public static char FrontFromPoint(CadDocument doc, double x, double y)
        {
            var env = Envelope(doc)(x, y);
            if (env == null) return 'D';
            var d = new[] { ('L', env[0] - x), ('D', env[1] - y), ('R', x - env[2]), ('U', y - env[3]) };
            return d.OrderByDescending(p => p.Item2).First().Item1;
        }

        /// <summary>Phía gần nhất của khung <paramref name="env"/> đối với điểm (x, y).</summary>
        static char NearSide(double[] env, double x, double y)
        {
            var d = new[] { ('D', y - env[1]), ('U', env[3] - y), ('L', x - env[0]), ('R', env[2] - x) };
            return d.OrderBy(p => p.Item2).First().Item1;
        }

        /// <summary>Nhóm cấu kiện. <paramref name="front"/>: '\0' = theo mặt tiền lưu trong bản vẽ, 'A' = tự nhận
        /// (phía nhiều kính nhất), hoặc L / R / U / D.</summary>
        public static Groups Detect(CadDocument doc, char front = '\0')
        {
            var g = new Groups();
            if (front == '\0' && KcCad.Load(doc).S.TryGetValue("pcMatTien", out var sv) && sv?.Length == 1) front = sv[0];
            var storeys = TorvoLia.Storeys.Get(KcCad.Load(doc)).Where(t => t.HasRegion).ToList();
            TorvoLia.Storey StoreyAt(double[] c) => c == null ? null : storeys.FirstOrDefault(t => t.Contains(c[0], c[1]));
            var walls = doc.Entities.Where(KtModel.IsWall).Select(e => (e, b: KtModel.Box(e))).Where(p => p.b != null).ToList();
            foreach (var (e, b) in walls)
            {
                var st = StoreyAt(new[] { (b[0] + b[2]) / 2, (b[1] + b[3]) / 2 });
                // Tường ngoài: về một phía vuông góc với tường không còn tường nào của cùng tầng.
                bool alongX = b[2] - b[0] >= b[3] - b[1];
                double cx = (b[0] + b[2]) / 2, cy = (b[1] + b[3]) / 2;
                var same = walls.Where(o => o.e != e && StoreyAt(new[] { (o.b[0] + o.b[2]) / 2, (o.b[1] + o.b[3]) / 2 }) == st).ToList();
                bool outside = alongX
                    ? !same.Any(o => o.b[0] <= cx && o.b[2] >= cx && o.b[1] > b[3]) || !same.Any(o => o.b[0] <= cx && o.b[2] >= cx && o.b[3] < b[1])
                    : !same.Any(o => o.b[1] <= cy && o.b[3] >= cy && o.b[0] > b[2]) || !same.Any(o => o.b[1] <= cy && o.b[3] >= cy && o.b[2] < b[0]);
                string sn = KtDoors.Norm(st?.Name ?? "");
                if (!outside) g.Int.Add(e);
                else if (sn.Contains("TUM")) g.Tum.Add(e);
                else if (sn.Contains("MAI")) g.Para.Add(e);
                else g.Ext.Add(e);
            }
            foreach (var e in doc.Entities)
            {
                if (IsGlass(e)) g.Glass.Add(e);
                else if (Ly(e) == "KT-MAI") g.Roof.Add(e);
                else if (Ly(e) == "KT-LANCAN") g.Rail.Add(e);
            }
            var envAt = Envelope(doc);
            if (front is 'L' or 'R' or 'U' or 'D') { g.FrontDir = front; g.FrontAuto = false; }
            else
            {
                // Tự nhận: phía có nhiều kính nhất (so với biên nhà của tầng mình); hòa thì giữ phía dưới.
                var cnt = g.Glass.Select(Center).Where(c => c != null).Select(c => (c, env: envAt(c[0], c[1]))).Where(p => p.env != null)
                    .GroupBy(p => NearSide(p.env, p.c[0], p.c[1])).ToDictionary(k => k.Key, k => k.Count());
                foreach (var s in new[] { 'U', 'L', 'R' })
                    if (cnt.GetValueOrDefault(s) > cnt.GetValueOrDefault(g.FrontDir)) g.FrontDir = s;
            }
            {
                // Cột mặt tiền: cột có khung chạm dải 1 m sát biên nhà (của tầng mình) phía mặt tiền.
                const double Band = 1000;
                foreach (var e in doc.Entities.Where(KtModel.IsColumn))
                {
                    var b = KtModel.Box(e); var env = b == null ? null : envAt((b[0] + b[2]) / 2, (b[1] + b[3]) / 2);
                    if (env == null) continue;
                    bool at = g.FrontDir switch
                    {
                        'U' => b[3] >= env[3] - Band, 'L' => b[0] <= env[0] + Band, 'R' => b[2] >= env[2] - Band, _ => b[1] <= env[1] + Band
                    };
                    if (at) g.Front.Add(e);
                }
            }
            return g;
        }

        static string Mat(CadDocument doc, Entity e) => KtMaterials.Of(e) ?? (KtDoors.SourceOf(doc, e) is { } so ? KtMaterials.Of(so) : null);

        static string Most(CadDocument doc, List<Entity> es) =>
            es.Select(e => Mat(doc, e)).Where(m => m != null).GroupBy(m => m).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault();

        /// <summary>Vật liệu đang dùng nhiều nhất của từng nhóm thành phong cách mới.</summary>
        public static Style Capture(CadDocument doc, Groups g, string name)
            => S(name, Most(doc, g.Ext), Most(doc, g.Tum), Most(doc, g.Front), Most(doc, g.Glass), Most(doc, g.Roof), Most(doc, g.Rail));

        /// <summary>Gán phong cách lên các nhóm trong một bước hoàn tác; nhóm mà phong cách không có vật liệu thì giữ nguyên.</summary>
        public static string Apply(CadEditor ed, Style s, Groups g)
        {
            int n = 0;
            ed.Begin("Phong cách " + s.Name);
            try
            {
                foreach (var (es, m) in new[] { (g.Ext, s.Ext), (g.Para, s.Ext), (g.Tum, s.Tum), (g.Front, s.Col), (g.Glass, s.Glass), (g.Roof, s.Roof), (g.Rail, s.Rail) })
                {
                    if (string.IsNullOrWhiteSpace(m) || es.Count == 0) continue;
                    KtMaterials.Assign(ed, es, m); n += es.Count;
                }
            }
            finally { ed.End(); }
            return "Đã gán phong cách \"" + s.Name + "\" cho " + n + " cấu kiện";
        }
    }
}
