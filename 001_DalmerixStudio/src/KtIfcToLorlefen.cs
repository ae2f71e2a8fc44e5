using ACadSharp;
using ACadSharp.Entities;
using Clipper2Lib;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>IFC nhập (IfcImport) thành cấu kiện Lorlefen: mỗi tầng IFC một vùng tầng đặt cạnh nhau từ góc chọn;
/// tường thành tường KT (vết mặt bằng), cột thành cột KT-COT, cấu kiện khác thành lưới MESH (KT_IFCMESH) mà khung 3D dựng theo tầng.</summary>
public static class KtIfcToLorlefen
{
    public sealed class Result
    {
        public string Error;
        public int Storeys, Walls, Columns, Meshes;
        public string Summary() => Storeys + " tầng, " + Walls + " tường, " + Columns + " cột, " + Meshes + " khối lưới";
    }

    const string App = "KT_IFCMESH";

    /// <summary>Lưới IFC đã chuyển (MESH mang KT_IFCMESH): khung 3D thêm riêng qua AddMeshes.</summary>
    public static bool IsMesh(Entity e) => e is Mesh && Kx.Has(e, App);

    /// <summary>Vết mặt bằng của các tam giác (hợp các hình chiếu), mm.</summary>
    static PathsD Foot(IfcProd p)
    {
        var tris = new PathsD();
        foreach (var it in p.Items)
            for (int k = 0; k + 8 < it.P.Length; k += 9)
            {
                var t = new PathD { new PointD(it.P[k], it.P[k + 1]), new PointD(it.P[k + 3], it.P[k + 4]), new PointD(it.P[k + 6], it.P[k + 7]) };
                if (Clipper.Area(t) < 0) t.Reverse();    // mặt trên và mặt dưới ngược chiều: cùng chiều dương để không triệt nhau
                if (Clipper.Area(t) > 1) tris.Add(t);
            }
        return Clipper.Union(tris, FillRule.NonZero);
    }

    static double[] Flat(PathD p, double dx, double dy)
    {
        var v = new double[p.Count * 2];
        for (int i = 0; i < p.Count; i++) { v[2 * i] = p[i].x + dx; v[2 * i + 1] = p[i].y + dy; }
        return v;
    }

    static (double Z0, double Z1) Zs(IfcProd p)
    {
        double z0 = double.MaxValue, z1 = double.MinValue;
        foreach (var it in p.Items) for (int k = 2; k < it.P.Length; k += 3) { z0 = Math.Min(z0, it.P[k]); z1 = Math.Max(z1, it.P[k]); }
        return (z0, z1);
    }

    /// <summary>Chuyển mô hình IFC vào bản vẽ: tầng theo cao độ thấp nhất của cấu kiện, vùng tầng thứ k dời
    /// k × (bề rộng mô hình + <paramref name="gap"/>) theo X từ (ox, oy).</summary>
    public static Result Convert(CadEditor ed, IfcImport imp, double ox, double oy, double gap)
    {
        var res = new Result();
        if (imp == null || imp.Products.Count == 0) { res.Error = "mô hình IFC rỗng"; return res; }
        var doc = ed.Doc;
        double W = imp.X1 - imp.X0, H = imp.Y1 - imp.Y0;
        var groups = imp.Products.GroupBy(p => p.Storey ?? "IFC")
            .Select(g => (Name: g.Key, Items: g.ToList(), Z: g.Min(p => Zs(p).Z0))).OrderBy(g => g.Z).ToList();
        var prj = KcCad.Open(ed);
        var storeys = new List<TorvoLia.Storey>();
        var wallLy = KtWalls.EnsureLayer(doc, "KT-TUONG");
        ed.Begin("IFC → Lorlefen");
        try
        {
            for (int k = 0; k < groups.Count; k++)
            {
                var g = groups[k];
                double x0 = ox + k * (W + gap), dx = x0 - imp.X0, dy = oy - imp.Y0;
                storeys.Add(new TorvoLia.Storey { Name = g.Name, Elev = Math.Round(g.Z) / 1000, HasRegion = true, Arch = true,
                    X0 = x0, Y0 = oy, X1 = x0 + W, Y1 = oy + H, Ox = dx, Oy = dy });
                var made = new List<Entity>();
                foreach (var p in g.Items)
                {
                    var (z0, z1) = Zs(p);
                    var foot = p.Cat == "TUONG" || p.Cat == "COT" ? Foot(p) : new PathsD();
                    var outer = foot.Where(l => Clipper.Area(l) > 0).OrderByDescending(l => Clipper.Area(l)).ToList();
                    if (p.Cat == "TUONG" && outer.Count > 0)
                    {
                        foreach (var l in outer)
                        {
                            // dày = cạnh ngắn của vết: bề rộng nhỏ nhất đo vuông góc với một cạnh của vết
                            double t = Math.Round(Enumerable.Range(0, l.Count).Min(i => { var a = l[i]; var b = l[(i + 1) % l.Count]; double len = Math.Sqrt((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y));
                                return len < 1 ? double.MaxValue : l.Max(q => Math.Abs((b.x - a.x) * (q.y - a.y) - (b.y - a.y) * (q.x - a.x)) / len); }));
                            var f = new AcisWriter.Face(); f.Loops.Add(Flat(l, dx, dy));
                            var data = AcisWriter.Region(new[] { f });
                            if (data == null) continue;
                            var r = new Region { AcisData = data, Layer = wallLy };
                            Kx.Set(r, "KT_QTY", "W", "T" + t.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), g.Name, "GACH", Math.Round(z1 - z0), t);
                            made.Add(r); res.Walls++;
                        }
                        continue;
                    }
                    if (p.Cat == "COT" && outer.Count > 0)
                    {
                        var c = new LwPolyline { IsClosed = true, Layer = KtWalls.EnsureLayer(doc, "KT-COT") };
                        foreach (var q in outer[0]) c.Vertices.Add(new LwPolyline.Vertex(new XY(q.x + dx, q.y + dy)));
                        made.Add(c); res.Columns++;
                        continue;
                    }
                    foreach (var it in p.Items)
                    {
                        var m = new Mesh { Layer = KtWalls.EnsureLayer(doc, "KT-IFC"), Color = new Color(it.C.Red, it.C.Green, it.C.Blue) };
                        for (int i = 0; i + 2 < it.P.Length; i += 3) m.Vertices.Add(new XYZ(it.P[i] + dx, it.P[i + 1] + dy, it.P[i + 2]));
                        for (int i = 0; i + 2 < m.Vertices.Count; i += 3) m.Faces.Add(new[] { i, i + 1, i + 2 });
                        Kx.Set(m, App, p.Gid ?? "", p.Type ?? "", p.Cat ?? "KHAC", (double)(it.C.Red << 16 | it.C.Green << 8 | it.C.Blue), it.Glass ? (short)1 : (short)0);
                        made.Add(m); res.Meshes++;
                    }
                }
                if (made.Count > 0) ed.AddEntities(made, "Cấu kiện IFC " + g.Name);
            }
            TorvoLia.Storeys.Set(prj, storeys);
            KcCad.Save(ed, prj);
            res.Storeys = storeys.Count;
        }
        finally { ed.End(); }
        return res;
    }

    /// <summary>Thêm các lưới IFC của bản vẽ vào khung 3D: tầng là tầng có vùng chứa lưới, dời về gốc chung theo (Dx, Dy) của tầng;
    /// bỏ qua lớp ẩn (IFC hoặc loại cấu kiện). Trả số lưới đã thêm.</summary>
    public static int AddMeshes(Model3D model, CadDocument doc, List<KtLive3D.Level> levels, HashSet<string> hidden)
    {
        if (hidden.Contains("IFC")) return 0;
        int n = 0;
        foreach (var m in doc.Entities.OfType<Mesh>())
        {
            if (!IsMesh(m) || m.IsInvisible || m.Vertices.Count < 3) continue;
            var v = Kx.Values(m, App);
            string cat = v.Count > 2 ? v[2] as string ?? "KHAC" : "KHAC";
            if (hidden.Contains(cat)) continue;
            int rgb = v.Count > 3 && v[3] is double d ? (int)d : 0xC8C8C4;
            var p0 = m.Vertices[0];
            int lv = levels.FindIndex(L => L.Box != null && p0.X >= L.Box[0] && p0.X <= L.Box[2] && p0.Y >= L.Box[1] && p0.Y <= L.Box[3]);
            double dx = lv >= 0 ? levels[lv].Dx : 0, dy = lv >= 0 ? levels[lv].Dy : 0;
            var pts = new List<float>();
            foreach (var f in m.Faces)
                for (int i = 1; i + 1 < f.Length; i++)
                    foreach (int k in new[] { f[0], f[i], f[i + 1] })
                    { var q = m.Vertices[k]; pts.Add((float)(q.X + dx)); pts.Add((float)(q.Y + dy)); pts.Add((float)q.Z); }
            if (pts.Count < 9) continue;
            model.Add(new Model3D.Item { Face = true, P = pts.ToArray(), C = new SkiaSharp.SKColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb),
                Glass = v.Count > 4 && System.Convert.ToInt32(v[4]) == 1, Owner = m, Cat = cat, Sub = v.Count > 1 ? v[1] as string : null, Level = lv });
            n++;
        }
        return n;
    }
}
