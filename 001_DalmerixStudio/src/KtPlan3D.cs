using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Clipper2Lib;
namespace Dalmerix.Studio;
/// <summary>Mặt bằng cắt TỰ ĐỘNG từ mô hình 3D của một tầng: chiếu mô hình
/// (đã tráo trục Y↔Z) qua mặt phẳng ngang tại cao độ tầng + Cut, sâu Depth:
///   - vùng cắt qua mặt phẳng → MẶT CẮT (hatch + đường bao kín)
///   - cạnh nhìn thấy → NÉT THẤY (đường thẳng)
/// Kèm tiêu đề mang tham số để sinh lại.</summary>
public static class KtPlan3D
{
    public const string App = "LORLEFEN_PLAN3D", TitleApp = "LORLEFEN_PLAN3DT";
    /// <summary>Tham số mặt bằng cắt — vừa đủ để SINH LẠI (regen) y hệt.</summary>
    public sealed class Spec
    {
        public string Id = "", Storey = "";
        public double Cut = 1200, Depth = 1300, Dx, Dy;
    }
    public sealed class Result
    {
        public string Error, Info;
        public List<Entity> Ents = new();
        public int CutAreas, Seen;
    }
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    public static Result Build(CadDocument doc, Spec sp)
    {
        var res = new Result();
        KtLive3D mod;
        try { mod = KtLive3D.BuildNoMep(doc); }   // mặt cắt 3D = chỉ kết cấu (như phối cảnh)
        catch (Exception ex) { res.Error = "Lỗi dựng mô hình 3D: " + ex.Message; return res; }
        if (mod == null || mod.Model.Items.Count == 0)
        { res.Error = "Chưa có mô hình 3D để cắt."; return res; }
        var lv = mod.Levels.FirstOrDefault(q => string.Equals(q.Name, sp.Storey, StringComparison.OrdinalIgnoreCase));
        if (lv == null || lv.Box == null) { res.Error = "Không có tầng \"" + sp.Storey + "\" có vùng mặt bằng."; return res; }
        // ẩn các đối tượng bị tắt theo Visibility của mô hình
        try { var vis = KtModelVis.Compute(doc, null); if (vis != null) mod.Model.Items.RemoveAll(it => it.Owner != null && vis.TryGetValue(it.Owner, out var vv) && vv == 1); } catch { }

        // tráo trục Y↔Z cho mọi đỉnh/cạnh để mặt bằng thế giới thành mặt chiếu;
        // với đa giác còn đảo hai đỉnh sau của mỗi tam giác để giữ chiều mặt.
        var model = new Model3D();
        // Swaps the second and third coordinate of each xyz triple; a trailing partial triple
        // stays zero in the copy, and null input gives null.
        Func<float[], float[]>? sw = a => { if (a == null) return null; var b = new float[a.Length];
            for (int i = 0; i + 2 < a.Length; i += 3) { b[i] = a[i]; b[i + 1] = a[i + 2]; b[i + 2] = a[i + 1]; } return b; };
        Func<float[], float[]>? swv = a => {   // đa giác: tráo trục + đảo chiều tam giác
            // The swap keeps vertex order, so it mirrors the geometry; swapping the second and
            // third vertex of each 9-float triangle restores its winding. Arrays whose length is
            // not a multiple of 9 are returned only axis-swapped.
            var b = sw(a); if (b == null || b.Length % 9 != 0) return b;
            for (int i = 0; i + 8 < b.Length; i += 9) for (int k = 0; k < 3; k++)
            { float t = b[i + 3 + k]; b[i + 3 + k] = b[i + 6 + k]; b[i + 6 + k] = t; }
            return b; };
        foreach (var it in mod.Model.Items) if (it.P != null)
            model.Add(new Model3D.Item { Face = it.Face, P = it.Face ? swv(it.P) : sw(it.P),
                Edges = it.Edges?.Select(sw).ToList(), C = it.C, Owner = it.Owner, SolidEdge = it.SolidEdge,
                Iso = it.Iso, Level = it.Level, Outward = it.Outward, Glass = it.Glass, Cat = it.Cat, Sub = it.Sub, Surf = it.Surf });
        // lát cắt: mặt phẳng ngang tại cao độ tầng + Cut, rộng theo bbox tầng ± 2000
        double x0 = lv.Box[0] + lv.Dx - 2000, x1 = lv.Box[2] + lv.Dx + 2000;
        double planeW = lv.Z0 + sp.Cut;
        KtProject3D.Result pr;
        // The plane passes through (x0, Z0 + Cut) with width x1 - x0 and looks Depth downward;
        // with the defaults it cuts at +1200 and sees down to 100 below the level.
        try { pr = KtProject3D.Run(model, x0, planeW, 1, 0, 0, -1, x1 - x0, sp.Depth, true); }
        catch (Exception ex) { res.Error = "Lỗi chiếu: " + ex.Message; return res; }

        // Projection output is relative to x0 and the level offset; this maps it back to drawing
        // coordinates and then applies the plan's own shift Dx, Dy.
        double ox = x0 - lv.Dx + sp.Dx, oy = -lv.Dy + sp.Dy; // toạ độ thế giới (WCS)
        double S = KtDims.Scale(doc);
        var lyWall = KtWalls.EnsureLayer(doc, "KT-TUONG");
        var lySee = KtWalls.EnsureLayer(doc, "KT-NHIN");
        var lyH = KtWalls.EnsureLayer(doc, "KT-HATCH");
        var lyDet = KtWalls.EnsureLayer(doc, "KT-CHITIET"); // vữa trát
        // vẽ một vùng cắt: hatch theo vật liệu (nếu > 0) + đường bao kín
        void AddArea(PathsD area, int mat, Layer ly)
        {
            // Rings with fewer than three points cannot form a closed outline and are dropped; a
            // hatch is made only when some ring remains.
            var paths = area.Where(q => q.Count >= 3).Select(q => q.SelectMany(p => new[] { ox + p.x, oy + p.y }).ToArray()).ToList();
            if (paths.Count == 0) return;
            if (mat > 0)
            { try { var h = KtWalls.MakeHatch(doc, paths, mat, S, Math.PI / 4); if (h != null) { h.Layer = lyH; res.Ents.Add(h); } } catch { } }
            foreach (var p in paths)
            {
                var lw = new LwPolyline { IsClosed = true, Layer = ly };
                for (int i = 0; i + 1 < p.Length; i += 2) lw.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(p[i], p[i + 1])));
                res.Ents.Add(lw); res.CutAreas++;
            }
        }
        // MẶT CẮT các loại khác tường: lớp riêng + hatch theo loại
        var lyMatCat = KtWalls.EnsureLayer(doc, "KT-MATCAT");
        // Walls are skipped here because they are drawn below, grouped by owner with their plaster
        // separated.
        foreach (var kv in pr.Cut) if (kv.Key != "TUONG") AddArea(kv.Value, CutMat(kv.Key), lyMatCat);
        // TƯỜNG: gom theo đối tượng — vữa trát vẽ riêng,
        // phần còn lại hợp lại theo vật liệu tường
        foreach (var grp in pr.Parts.Where(q => q.Cat == "TUONG").GroupBy(q => q.Owner))
        {
            int wm = 1;
            // vật liệu khối xây: ưu tiên KT_SOURCE của vách, rồi KtTypes; ngoài 1..6 → 1
            var ew = grp.Key as Entity ?? (grp.Key as DwgLinkRef)?.E;
            // Any failure reading or converting the material falls back to 1, as does a value
            // outside 1..6.
            if (ew != null) { try { var ksv = Kx.Values(ew, "KT_SOURCE"); wm = ksv.Count >= 1 ? Convert.ToInt32(ksv[0], CI) : KtTypes.WallMaterial(doc, ew); if (wm < 1 || wm > 6) wm = 1; } catch { wm = 1; } }
            var xay = grp.Where(q => q.Sub != "vữa trát").ToList();
            var trat = grp.Where(q => q.Sub == "vữa trát").ToList();
            if (xay.Count > 0)
            {
                var u = new PathsD();
                foreach (var p in xay) u.AddRange(p.Area);
                // Masonry pieces of one wall are unioned so that internal seams between them do
                // not show as outlines or split the hatch.
                AddArea(Clipper2Lib.Clipper.Union(u, FillRule.NonZero), wm, lyWall);
            }
            // Plaster is drawn as outlines only so the masonry hatch is not covered by a second
            // pattern.
            foreach (var p in trat) AddArea(p.Area, 0, lyDet); // vữa trát — KHÔNG hatch
        }
        // NÉT NHÌN THẤY: lớp KT-NHIN
        foreach (var sq in pr.Seen)
        {
            res.Ents.Add(new Line { StartPoint = new CSMath.XYZ(ox + sq[0], oy + sq[1], 0), EndPoint = new CSMath.XYZ(ox + sq[2], oy + sq[3], 0), Layer = lySee });
            res.Seen++;
        }
        // tiêu đề mặt bằng (TextEntity) dưới góc bbox tầng
        var bbx = lv.Box; double th = 4.0 * S;
        var tLab = new TextEntity
        {
            Value = "MẶT BẰNG " + sp.Storey.ToUpper(CultureInfo.CurrentCulture) + " — CẮT TẠI +" + (sp.Cut / 1000.0).ToString("0.00", CI) + " (TỪ MÔ HÌNH 3D)",
            Height = th, InsertPoint = new CSMath.XYZ(bbx[0] + sp.Dx, bbx[1] + sp.Dy - 3 * th, 0), Layer = KtWalls.EnsureLayer(doc, "KT-GHICHU"),
        };
        try { var sty = KtDoors.KtTextStyle(doc); if (sty != null) tLab.Style = sty; } catch { }
        // The title carries all six parameters in the order SpecOf reads them back; changing this
        // order breaks regeneration.
        Kx.Set(tLab, TitleApp, sp.Id, sp.Storey, sp.Cut, sp.Depth, sp.Dx, sp.Dy);
        res.Ents.Add(tLab); // tiêu đề mang tham số để sinh lại
        // Every other entity is tagged only with the Id so Place can find and delete the whole
        // plan later.
        foreach (var e in res.Ents) if (e != tLab) Kx.Set(e, App, sp.Id);
        res.Info = "mặt bằng cắt " + sp.Storey + " tại +" + sp.Cut + " mm, sâu " + sp.Depth + " mm: " + pr.Tris + " tam giác, " + res.CutAreas + " vùng cắt, " + res.Seen + " nét nhìn thấy (" + Math.Round(pr.Ms) + " ms)";
        return res;
    }

    /// <summary>Loại cắt → số vật liệu vẽ mặt cắt (0 = không hatch).</summary>
    static int CutMat(string cat) => cat switch
    {
        "SAN" or "DAM" or "COT" or "MAI" or "DOC" or "MONG" or "THANG" => 2, // bê-tông
        _ => 0,
    };

    public static Spec? SpecOf(Entity title)
    {
        var v = Kx.Values(title, TitleApp);
        // Fewer than six values means the title cannot be regenerated and yields null.
        if (v.Count < 6) return null;
        // Values that are not stored as double read as 0, so a damaged title regenerates at Cut 0
        // rather than failing.
        static double D(object o) => o is double d ? d : 0;
        return new Spec { Id = Convert.ToString(v[0], CI)!, Storey = Convert.ToString(v[1], CI)!,
            Cut = D(v[2]), Depth = D(v[3]), Dx = D(v[4]), Dy = D(v[5]) };
    }
    public static List<Entity> Titles(CadDocument doc)
        => doc.Entities.Where(e => Kx.Has(e, TitleApp)).ToList();
    /// <summary>Dựng (hoặc thay) mặt bằng cắt THEO THAM SỐ — xoá bản cũ cùng
    /// định danh, thêm bản mới và trả dòng HUD.</summary>
    public static string Place(CadEditor ed, Spec sp)
    {
        var r = Build(ed.Doc, sp);
        // On a build error nothing is deleted, so the existing plan stays in place.
        if (r.Error != null) return r.Error;
        static string H(Entity en) => Convert.ToString(Kx.Values(en, App).FirstOrDefault(), CI)!;
        // Both the drawing entities and the title with the same Id are removed, so an earlier plan
        // is replaced rather than duplicated.
        var stale = ed.Doc.Entities.Where(e =>
            (Kx.Has(e, App) && H(e) == sp.Id) || (Kx.Has(e, TitleApp) && Convert.ToString(Kx.Values(e, TitleApp).FirstOrDefault(), CI) == sp.Id)).ToList();
        if (stale.Count > 0) ed.Delete(stale);
        ed.AddEntities(r.Ents, "Mặt bằng cắt từ 3D");
        return r.Info!;
    }
}
