using System.Globalization;
using System.IO;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio
{
    /// <summary>Thư viện khối cửa đi / cửa sổ / đồ đạc (By Category): tìm thư mục, đọc mẫu,
    /// chuẩn hoá tên, khung bao khối, kiểu chữ và tỉ lệ của ký hiệu kiến trúc.</summary>
    public static partial class KtDoors
    {
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        const string LibKey = "door_lib";
        const string LibPath = "AutoCAD/KienTruc/Block Library/By Category";

        /// <summary>Thư mục thư viện có door.dwg: thư mục đã chọn, DALMERIX_LIB, rồi kho cạnh chương trình; null nếu không có.</summary>
        public static string FindLibrary()
        {
            var cands = new List<string> { TorvoLia.UiMem.Get(LibKey), Environment.GetEnvironmentVariable("DALMERIX_LIB") };
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null && cands.Count < 12; d = d.Parent)
                cands.Add(Path.Combine(d.FullName, "Dalmerix", LibPath));
            foreach (var c in cands)
                if (!string.IsNullOrEmpty(c) && File.Exists(Path.Combine(c, "door.dwg"))) return c;
            return null;
        }

        /// <summary>Nhớ thư mục thư viện người dùng chọn.</summary>
        public static void SaveLibrary(string dir) => TorvoLia.UiMem.Set(LibKey, dir ?? "");

        static readonly Dictionary<string, Tuple<DateTime, CadDocument>> docs = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Bản vẽ thư viện, đọc một lần và nhớ theo thời điểm sửa tệp.</summary>
        public static CadDocument LibDoc(string path)
        {
            var t = File.GetLastWriteTimeUtc(path);
            lock (docs)
                if (docs.TryGetValue(path, out var c) && c.Item1 == t) return c.Item2;
            var doc = ACadSharp.IO.DwgReader.Read(path);
            lock (docs) docs[path] = Tuple.Create(t, doc);
            return doc;
        }

        /// <summary>Đọc trước các tệp thư viện ("door", "window", "x.dwg" trong thư mục thư viện) vào bộ nhớ đệm; tệp thiếu / hỏng bỏ qua.</summary>
        public static void Prefetch(IEnumerable<string> files)
        {
            var lib = FindLibrary(); if (lib == null) return;
            foreach (var f in files.Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var p = Path.Combine(lib, Path.HasExtension(f) ? f : f + ".dwg");
                if (File.Exists(p)) try { LibDoc(p); } catch { }
            }
        }

        /// <summary>Mẫu = mỗi block chèn trong model của tệp thư viện; View = trạng thái hiển thị của block động.</summary>
        public static List<DoorSample> Samples(string file)
        {
            var doc = LibDoc(file);
            string f = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
            int fam = f == "door" ? 1 : f == "window" ? 2 : f == "glass" ? 3 : 0;
            var outp = new List<DoorSample>();
            foreach (var ins in doc.Entities.OfType<Insert>())
            {
                var def = DynBlock.Definition(ins) ?? ins.Block;
                if (def == null) continue;
                outp.Add(new DoorSample { File = file, Name = def.Name, View = ViewOf(ins), Doc = doc, Ins = ins, Def = ins.Block, Family = fam });
            }
            return outp;
        }

        static string ViewOf(Insert ins)
        {
            try
            {
                var def = DynDef.Of(DynBlock.Definition(ins));
                if (def == null || def.Vis.Count == 0) return null;
                return DynBlock.Values(ins).Vis.TryGetValue(def.Vis[0].Id, out var s) ? s : null;
            }
            catch { return null; }
        }

        /// <summary>Tên nhóm đồ đạc từ tên tệp: "phong-khach.dwg" → "Phong khach".</summary>
        public static string CategoryName(string file)
        {
            var n = Path.GetFileNameWithoutExtension(file ?? "").Replace('_', ' ').Replace('-', ' ').Trim();
            return n.Length == 0 ? n : char.ToUpper(n[0], CultureInfo.CurrentCulture) + n[1..];
        }

        /// <summary>Tên chuẩn để so: bỏ dấu, Đ → D, chữ hoa, khoảng trắng gộp một.</summary>
        public static string Norm(string s)
            => string.Join(" ", TorvoLia.Ids.Plain(s ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

        // ---- khung bao ----

        static void Grow(double[] b, double x, double y)
        { b[0] = Math.Min(b[0], x); b[1] = Math.Min(b[1], y); b[2] = Math.Max(b[2], x); b[3] = Math.Max(b[3], y); }

        /// <summary>Điểm hình học (trong hệ của thực thể) để lấy khung; cung lấy cả các điểm cực.</summary>
        static IEnumerable<XY> Pts(Entity e, int depth)
        {
            switch (e)
            {
                case Line l: yield return new XY(l.StartPoint.X, l.StartPoint.Y); yield return new XY(l.EndPoint.X, l.EndPoint.Y); break;
                case Arc a:
                    double a0 = a.StartAngle, sw = a.EndAngle - a.StartAngle; if (sw <= 0) sw += 2 * Math.PI;
                    for (int i = 0; i <= 16; i++) { double t = a0 + sw * i / 16; yield return new XY(a.Center.X + a.Radius * Math.Cos(t), a.Center.Y + a.Radius * Math.Sin(t)); }
                    break;
                case Circle c: yield return new XY(c.Center.X - c.Radius, c.Center.Y - c.Radius); yield return new XY(c.Center.X + c.Radius, c.Center.Y + c.Radius); break;
                case LwPolyline p: foreach (var v in p.Vertices) yield return new XY(p.Normal.Z < 0 ? -v.Location.X : v.Location.X, v.Location.Y); break;
                case Insert i when depth < 8:
                    var b = InsBox(i, depth + 1); if (b == null) break;
                    yield return new XY(b[0], b[1]); yield return new XY(b[2], b[3]); break;
                default:
                    var k = e is AttributeDefinition ? null : KtModel.Box(e);
                    if (k != null) { yield return new XY(k[0], k[1]); yield return new XY(k[2], k[3]); }
                    break;
            }
        }

        /// <summary>Khung [x0,y0,x1,y1] của một thực thể; null nếu không có hình học.</summary>
        public static double[] EntBox(Entity e)
        {
            var b = new[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
            foreach (var p in Pts(e, 0)) Grow(b, p.X, p.Y);
            return b[0] <= b[2] ? b : null;
        }

        /// <summary>Khung thế giới của một INSERT: hình trong block qua tỉ lệ, góc xoay và điểm chèn.</summary>
        public static double[] InsBox(Insert ins) => InsBox(ins, 0);

        static double[] InsBox(Insert ins, int depth)
        {
            var blk = ins.Block; if (blk == null) return null;
            var bp = blk.BlockEntity?.BasePoint ?? XYZ.Zero;
            double c = Math.Cos(ins.Rotation), s = Math.Sin(ins.Rotation);
            var b = new[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
            foreach (var e in blk.Entities)
            {
                if (e.IsInvisible) continue;
                foreach (var p in Pts(e, depth))
                {
                    double x = ins.XScale * (p.X - bp.X), y = ins.YScale * (p.Y - bp.Y);
                    Grow(b, ins.InsertPoint.X + x * c - y * s, ins.InsertPoint.Y + x * s + y * c);
                }
            }
            return b[0] <= b[2] ? b : null;
        }

        /// <summary>Nét xem trước của mẫu (hệ điểm chèn, đã nhân tỉ lệ mẫu), tối đa <paramref name="max"/> đoạn.</summary>
        public static List<Seg> PreviewSegs(DoorSample s, double max)
        {
            var outp = new List<Seg>();
            if (s?.Def == null) return outp;
            var bp = s.Def.BlockEntity?.BasePoint ?? XYZ.Zero;
            double q = s.Ins?.XScale ?? 1, r = s.Ins?.YScale ?? 1;
            foreach (var e in s.Def.Entities)
            {
                if (outp.Count >= max) break;
                if (e.IsInvisible) continue;
                if (e is Line l) outp.Add(Seg.Line(q * (l.StartPoint.X - bp.X), r * (l.StartPoint.Y - bp.Y), q * (l.EndPoint.X - bp.X), r * (l.EndPoint.Y - bp.Y)));
                else if (e is Arc a && Math.Abs(q) == Math.Abs(r))
                {
                    double sw = a.EndAngle - a.StartAngle; if (sw <= 0) sw += 2 * Math.PI;
                    var g = Seg.Arc(q * (a.Center.X - bp.X), r * (a.Center.Y - bp.Y), Math.Abs(q) * a.Radius, a.StartAngle, sw);
                    outp.Add(q * r < 0 ? Seg.Line(g.X0, g.Y0, g.X0, g.Y0) : g);
                }
                else if (e is Circle c) outp.Add(Seg.Arc(q * (c.Center.X - bp.X), r * (c.Center.Y - bp.Y), Math.Abs(q) * c.Radius, 0, 2 * Math.PI));
                else if (e is LwPolyline p)
                {
                    int n = p.Vertices.Count, m = p.IsClosed ? n : n - 1;
                    for (int i = 0; i < m && outp.Count < max; i++)
                    {
                        var v0 = p.Vertices[i]; var v1 = p.Vertices[(i + 1) % n];
                        outp.Add(Seg.Bulge(q * (v0.Location.X - bp.X), r * (v0.Location.Y - bp.Y), q * (v1.Location.X - bp.X), r * (v1.Location.Y - bp.Y), q * r < 0 ? -v0.Bulge : v0.Bulge));
                    }
                }
            }
            return outp;
        }

        /// <summary>Mức chiếm chỗ trong khung: tổng diện tích chồng lấn của chữ, khối và vòng tròn với khung.</summary>
        public static double ClutterAt(CadDocument doc, double x0, double y0, double x1, double y1)
            => ClutterAt(doc, x0, y0, x1, y1, _ => false);

        // ---- kiểu chữ, tỉ lệ ----

        /// <summary>Kiểu chữ KT-TEXT (arial), tạo nếu chưa có.</summary>
        public static TextStyle KtTextStyle(CadDocument doc)
        {
            if (doc.TextStyles.TryGetValue("KT-TEXT", out var ts)) return ts;
            ts = new TextStyle("KT-TEXT") { Filename = "arial.ttf", Width = 1 };
            doc.TextStyles.Add(ts);
            return ts;
        }

        /// <summary>Tỉ lệ bản vẽ của ký hiệu kiến trúc: DIMSCALE nếu lớn hơn 1, không thì 1:100.</summary>
        public static double KtScale(CadDocument doc)
        {
            double s = 0;
            try { s = doc.Header.DimensionScaleFactor; } catch { }
            return s > 1 ? s : 100;
        }

        /// <summary>Cao độ dạng "+0.900" (mét, ba số lẻ) từ mm; 0 là "±0.000".</summary>
        public static string LevelText(double mm)
            => Math.Abs(mm) < 0.5 ? "±0.000" : (mm >= 0 ? "+" : "") + (mm / 1000).ToString("0.000", CI);
    }
}
