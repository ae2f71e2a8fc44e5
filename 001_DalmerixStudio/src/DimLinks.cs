using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Kích thước liên kết: mỗi điểm định nghĩa của DIM có thể bám một điểm bắt của hình (lưu ở mục
/// ACAD_DIMASSOC trong XDictionary của DIM); sau mỗi bước sửa, DIM có hình nguồn vừa đổi dời điểm theo hình.</summary>
public sealed class DimLinks
{
    public const string Key = "ACAD_DIMASSOC";
    const double Tol = 1e-6;

    /// <summary>Nguồn của một điểm: hình, loại điểm bắt và thứ tự trong các điểm loại đó của hình.</summary>
    public sealed record Src(Entity E, SnapKind K, int I);

    readonly HashSet<Dimension> links = new(ReferenceEqualityComparer.Instance);

    /// <summary>Nạp các DIM đã liên kết của bản vẽ và theo dõi mọi bước sửa của editor.</summary>
    public DimLinks(CadEditor ed)
    {
        foreach (var d in ed.Doc.Entities.OfType<Dimension>()) AddLink(d);
        ed.AfterStep += Follow;
    }

    /// <summary>Ghi nhớ DIM nếu nó có liên kết.</summary>
    public void AddLink(Dimension d) { if (Assoc(d) != null) links.Add(d); }

    public void Drop(Dimension d) => links.Remove(d);

    /// <summary>Nguồn của điểm mã DXF 1x của DIM ('3' = gốc gióng thứ nhất, '4' = thứ hai); null nếu không bám.</summary>
    public Src SrcOf(Dimension d, char code)
    {
        var r = Refs(Assoc(d)).ElementAtOrDefault(code - '3');
        return r?.Geometry?.Document == null ? null : new Src(r.Geometry, (SnapKind)r.ObjectOsnapType, r.GeometryParameter);
    }

    /// <summary>Nguồn tại điểm bắt: hình mang nét được bắt, nếu hình đó thuộc bản vẽ.</summary>
    public static Src FromSnap(SnapPt s, CadDocument doc)
        => s.P?.Owner is Entity e && e.Document == doc ? At(e, s.X, s.Y, s.K) : null;

    /// <summary>Nguồn trên hình e: điểm loại k của e trùng (x,y); null nếu không có.</summary>
    public static Src At(Entity e, double x, double y, SnapKind k)
    {
        if (e == null) return null;
        var pts = Points(e, k);
        int i = pts.FindIndex(p => Math.Abs(p.X - x) < Tol && Math.Abs(p.Y - y) < Tol);
        return i < 0 ? null : new Src(e, k, i);
    }

    /// <summary>Nguồn đầu tiên trong các hình của bản vẽ có điểm đầu mút, giữa, tâm hay điểm chèn trùng (x,y).</summary>
    public static Src FindAt(IEnumerable<Entity> ents, double x, double y, CadDocument doc)
    {
        foreach (var e in ents.Where(e => e.Document == doc))
            foreach (var k in new[] { SnapKind.End, SnapKind.Mid, SnapKind.Center, SnapKind.Node })
                if (At(e, x, y, k) is Src s) return s;
        return null;
    }

    /// <summary>Gắn các nguồn (theo thứ tự điểm định nghĩa của DIM, null = điểm tự do) vào ACAD_DIMASSOC của d.
    /// Trả số điểm đã bám; không điểm nào bám thì không ghi gì.</summary>
    public static int Attach(Dimension d, params Src[] refs)
    {
        int n = refs.Count(r => r != null);
        if (n == 0) return 0;
        var x = d.XDictionary ?? d.CreateExtendedDictionary();
        if (x.ContainsKey(Key)) x.Remove(Key);
        static DimensionAssociation.OsnapPointRef R(Src[] a, int i) => i < a.Length && a[i] != null
            ? new DimensionAssociation.OsnapPointRef { Geometry = a[i].E, ObjectOsnapType = (int)a[i].K, GeometryParameter = a[i].I } : null;
        x.Add(new DimensionAssociation { FirstPointRef = R(refs, 0), SecondPointRef = R(refs, 1), ThirdPointRef = R(refs, 2), FourthPointRef = R(refs, 3) });
        return n;
    }

    /// <summary>Điểm của cung kích thước góc 2 đường (b1-b2, a1-a2): trên phân giác của góc giữa hai đường
    /// chứa loc, cách đỉnh bằng khoảng tới loc. Hai đường song song thì giữ loc.</summary>
    public static XYZ AngArcPoint(XYZ b1, XYZ b2, XYZ a1, XYZ a2, XYZ loc)
    {
        double ux = b2.X - b1.X, uy = b2.Y - b1.Y, vx = a2.X - a1.X, vy = a2.Y - a1.Y, cr = ux * vy - uy * vx;
        if (Math.Abs(cr) < 1e-12) return loc;
        double t = ((a1.X - b1.X) * vy - (a1.Y - b1.Y) * vx) / cr, cx = b1.X + ux * t, cy = b1.Y + uy * t;
        double r = Math.Sqrt((loc.X - cx) * (loc.X - cx) + (loc.Y - cy) * (loc.Y - cy)), q = Math.Atan2(loc.Y - cy, loc.X - cx);
        // Bốn tia từ đỉnh; góc chứa loc nằm giữa hai tia liền kề bao quanh hướng của loc.
        var rays = new[] { Math.Atan2(uy, ux), Math.Atan2(-uy, -ux), Math.Atan2(vy, vx), Math.Atan2(-vy, -vx) }
            .Select(a => ((a - q) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI)).ToList();
        double lo = rays.Max() - 2 * Math.PI, hi = rays.Min(), m = q + (lo + hi) / 2;
        return new XYZ(cx + r * Math.Cos(m), cy + r * Math.Sin(m), loc.Z);
    }

    /// <summary>Sau một bước sửa: mỗi DIM liên kết có hình nguồn vừa chạm dời các điểm bám về điểm mới của hình.</summary>
    void Follow(CadEditor ed, HashSet<Entity> touched)
    {
        var upd = new Dictionary<Entity, XYZ?[]>(ReferenceEqualityComparer.Instance);
        foreach (var d in links.ToList())
        {
            var a = Assoc(d);
            if (a == null || d.Document == null) { links.Remove(d); continue; }
            if (touched.Contains(d)) continue;
            var refs = Refs(a);
            if (!refs.Any(r => r?.Geometry != null && touched.Contains(r.Geometry))) continue;
            var slots = Slots(d);
            var now = new XYZ?[slots.Length];
            bool moved = false;
            for (int i = 0; i < slots.Length && i < refs.Length; i++)
            {
                var r = refs[i];
                if (r?.Geometry?.Document == null) continue;
                var pts = Points(r.Geometry, (SnapKind)r.ObjectOsnapType);
                if (r.GeometryParameter >= pts.Count) continue;
                now[i] = pts[r.GeometryParameter];
                moved |= (now[i].Value - slots[i]).GetLength() > 1e-9;
            }
            if (moved) upd[d] = now;
        }
        if (upd.Count > 0)
            ed.EditProps(upd.Keys.ToList(), e => SetSlots((Dimension)e, upd[e]), "Kích thước theo hình");
    }

    static DimensionAssociation Assoc(Dimension d)
        => d?.XDictionary != null && d.XDictionary.TryGetEntry<DimensionAssociation>(Key, out var a) ? a : null;

    static DimensionAssociation.OsnapPointRef[] Refs(DimensionAssociation a)
        => a == null ? [] : [a.FirstPointRef, a.SecondPointRef, a.ThirdPointRef, a.FourthPointRef];

    /// <summary>Các điểm định nghĩa theo thứ tự nguồn: DIM thẳng (gốc 1, gốc 2), góc 2 đường (2 đầu đường thứ hai,
    /// 2 đầu đường thứ nhất), bán kính / đường kính (tâm hay đầu đối diện, điểm trên cung).</summary>
    static XYZ[] Slots(Dimension d) => d switch
    {
        DimensionAligned l => [l.FirstPoint, l.SecondPoint],
        DimensionAngular2Line g => [g.FirstPoint, g.SecondPoint, g.AngleVertex, g.DefinitionPoint],
        DimensionRadius r => [r.DefinitionPoint, r.AngleVertex],
        DimensionDiameter r => [r.DefinitionPoint, r.AngleVertex],
        _ => [],
    };

    static void SetSlots(Dimension d, XYZ?[] p)
    {
        XYZ V(int i, XYZ old) => i < p.Length && p[i] is XYZ n ? n : old;
        switch (d)
        {
            case DimensionAligned l: l.FirstPoint = V(0, l.FirstPoint); l.SecondPoint = V(1, l.SecondPoint); break;
            case DimensionAngular2Line g:
                g.FirstPoint = V(0, g.FirstPoint); g.SecondPoint = V(1, g.SecondPoint);
                g.AngleVertex = V(2, g.AngleVertex); g.DefinitionPoint = V(3, g.DefinitionPoint); break;
            case DimensionRadius r: r.DefinitionPoint = V(0, r.DefinitionPoint); r.AngleVertex = V(1, r.AngleVertex); break;
            case DimensionDiameter r: r.DefinitionPoint = V(0, r.DefinitionPoint); r.AngleVertex = V(1, r.AngleVertex); break;
        }
    }

    /// <summary>Các điểm bắt loại k của một hình, theo thứ tự cố định (để chỉ số nguồn còn đúng khi hình dời).</summary>
    static List<XYZ> Points(Entity e, SnapKind k)
    {
        var pts = new List<XYZ>();
        switch (e)
        {
            case Line l when k == SnapKind.End: pts.Add(l.StartPoint); pts.Add(l.EndPoint); break;
            case Line l when k == SnapKind.Mid: pts.Add((l.StartPoint + l.EndPoint) / 2); break;
            case LwPolyline p when k is SnapKind.End or SnapKind.Mid:
                double nz = p.Normal.Z < 0 ? -1 : 1;
                var v = p.Vertices.Select(q => new XYZ(nz * q.Location.X, q.Location.Y, p.Elevation)).ToList();
                if (k == SnapKind.End) pts.AddRange(v);
                else for (int i = 0; i + 1 < v.Count || (p.IsClosed && i < v.Count && v.Count > 1); i++)
                    pts.Add((v[i] + v[(i + 1) % v.Count]) / 2);
                break;
            case Arc a when k == SnapKind.End:
                pts.Add(a.Center + new XYZ(a.Radius * Math.Cos(a.StartAngle), a.Radius * Math.Sin(a.StartAngle), 0));
                pts.Add(a.Center + new XYZ(a.Radius * Math.Cos(a.EndAngle), a.Radius * Math.Sin(a.EndAngle), 0));
                break;
            case Circle c when k == SnapKind.Center: pts.Add(c.Center); break;
            case Circle c when k == SnapKind.Quad && c is not Arc:
                for (int i = 0; i < 4; i++) pts.Add(c.Center + new XYZ(c.Radius * Math.Cos(i * Math.PI / 2), c.Radius * Math.Sin(i * Math.PI / 2), 0));
                break;
            case ACadSharp.Entities.Point o when k == SnapKind.Node: pts.Add(o.Location); break;
            case Insert b when k == SnapKind.Node: pts.Add(b.InsertPoint); break;
        }
        return pts;
    }
}
