using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>Ký hiệu cửa cho vách kính trên mặt bằng: ô cửa mở = vạch cánh + cung 90° (bán kính bằng bề rộng ô);
/// ô trượt ở hàng cắt = vạch ray + hai vạch chặn.</summary>
public static class KtCurtainPlan
{
    public const string SymApp = "KT_CWSYM";
    public const double CutZ = 1200;   // cao độ mặt phẳng cắt mặt bằng

    /// <summary>Sinh ký hiệu cho một vách kính; mỗi ký hiệu cùng lớp với vách và mang handle vách qua KT_CWSYM.</summary>
    public static List<Entity> Symbols(LwPolyline cw)
    {
        var rows = new List<Entity>();
        var ck = KtElems.CurtainOf(cw);
        var poly = KtCurtainEmbed.PathOf(cw);
        if (ck == null || poly == null) return rows;
        int ns = ck.Rows, k0 = 0;
        double f = CutZ - ck.Z0;
        // The cut height picks one panel row from equal row heights; Min keeps the top edge, where
        // f equals H, in the last row. Outside the wall height the row is -1 and no sliding
        // symbols are drawn.
        int row = f >= 0 && f <= ck.H ? Math.Min(ns - 1, (int)Math.Floor(f / (ck.H / ns))) : -1;
        Action<Entity> add = e => { e.Layer = cw.Layer; Kx.Set(e, SymApp, cw.Handle); rows.Add(e); };
        for (int sidx = 0; sidx + 1 < poly.Count; sidx++)
        {
            double ax = poly[sidx][0], ay = poly[sidx][1];
            double dx = poly[sidx + 1][0] - ax, dy = poly[sidx + 1][1] - ay;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) continue;
            double ux = dx / len, uy = dy / len, nx = -uy, ny = ux;
            // Each segment is split into about len/Du equal cells, at least one; cell indices run
            // on across segments through k0.
            int n = Math.Max(1, (int)Math.Round(len / ck.Du));
            for (int i = 0; i < n; i++)
            {
                // gm is half the mullion width as a fraction of the segment, so the symbol spans
                // only the clear opening between mullions.
                double t0 = (double)i / n, t1 = (double)(i + 1) / n, gm = ck.Mw / 2 / len;
                double px = ax + dx * (t0 + gm), py = ay + dy * (t0 + gm);
                double qx = ax + dx * (t1 - gm), qy = ay + dy * (t1 - gm);
                double chord = Math.Sqrt((qx - px) * (qx - px) + (qy - py) * (qy - py));
                // Openings narrower than 100 units get no symbol.
                if (chord < 100) continue;
                if (ck.Doors.Contains(k0 + i))
                {
                    add(new Line { StartPoint = new CSMath.XYZ(px, py, 0), EndPoint = new CSMath.XYZ(px + nx * chord, py + ny * chord, 0) });
                    // The arc runs from the segment direction to its left normal, a quarter turn,
                    // because the normal is the direction rotated 90° counterclockwise.
                    add(new Arc { Center = new CSMath.XYZ(px, py, 0), Radius = chord, StartAngle = Math.Atan2(uy, ux), EndAngle = Math.Atan2(ny, nx) });
                }
                else if (row >= 0)
                {
                    // A missing panel type becomes an empty string so the prefix test simply
                    // fails.
                    string p = ck.PanelAt(k0 + i, row) ?? "";
                    if (p.StartsWith("S", StringComparison.Ordinal))
                    {
                        // The rail sits 40 beyond half the mullion depth, clear of the frame; stop
                        // marks reach 40 to each side of it.
                        double off = ck.Md / 2 + 40, dep = 40;
                        add(new Line {
                            StartPoint = new CSMath.XYZ(px + nx * off, py + ny * off, 0),
                            EndPoint = new CSMath.XYZ(qx + nx * off, qy + ny * off, 0) });
                        add(new Line {
                            StartPoint = new CSMath.XYZ(px + nx * (off - dep), py + ny * (off - dep), 0),
                            EndPoint = new CSMath.XYZ(px + nx * (off + dep), py + ny * (off + dep), 0) });
                        add(new Line {
                            StartPoint = new CSMath.XYZ(qx + nx * (off - dep), qy + ny * (off - dep), 0),
                            EndPoint = new CSMath.XYZ(qx + nx * (off + dep), qy + ny * (off + dep), 0) });
                    }
                }
            }
            k0 += n;
        }
        return rows;
    }

    /// <summary>Ký hiệu hiện có của một vách kính (KT_CWSYM = handle vách).</summary>
    public static List<Entity> Existing(CadDocument doc, LwPolyline cw)
    {
        ulong h = cw.Handle;
        // A handle of zero matches nothing, so entities without KT_CWSYM are never taken as
        // symbols of this wall.
        return doc.Entities.Where(e => Kx.Handle(e, SymApp) == h && h != 0).ToList();
    }

    /// <summary>Bỏ ký hiệu cũ + thêm mới, chỉ cho vách cw.
    /// Trả số ký hiệu mới (0 = không có).</summary>
    public static int Sync(CadEditor ed, LwPolyline cw)
    {
        var ex = Existing(ed.Doc, cw);
        var want = Symbols(cw);
        if (ex.Count == 0 && want.Count == 0) return 0;
        // Old symbols are always deleted before new ones are added, so a curtain wall that now has
        // no doors loses its stale marks.
        if (ex.Count > 0) ed.Delete(ex);
        if (want.Count > 0) ed.AddEntities(want, "Ký hiệu cửa trong vách kính");
        return want.Count;
    }

    /// <summary>Xoá ký hiệu mồ côi: KT_CWSYM trỏ handle không còn là vách kính (KT_CURTAIN) trong bản vẽ.</summary>
    public static int Purge(CadEditor ed)
    {
        var doc = ed.Doc;
        var kd = new List<Entity>();
        foreach (var e in doc.Entities)
        {
            var h = Kx.Handle(e, SymApp);
            if (h == 0) continue;
            // A symbol stays only if its handle resolves to a polyline in this same drawing that
            // still carries KT_CURTAIN.
            CadObject? o; bool live = doc.TryGetCadObject<CadObject>(h, out o) && o is LwPolyline pl && pl.Document == doc && Kx.Has(pl, "KT_CURTAIN");
            if (!live) kd.Add(e);
        }
        if (kd.Count > 0) ed.Delete(kd);
        return kd.Count;
    }
}
