/*
 * Builds five stacked copies of each storey's plan below that storey's region and annotates each
 * copy for its own purpose. Each copy holds the storey's entities on the listed layers, wrapped in
 * a new block insert. Floors are matched to storeys through RegionOf over the same
 * elevation-sorted list of storeys with regions. Room boundaries are found through handles stored
 * on the room label texts. Room finishes and section settings are read once, and every new entity
 * is collected and added in a single call at the end.
 */
using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

public static partial class KtMbtdSets
{
    /// <summary>
    /// Each title's index is the set number s in Draw, so the order must match its branches: 0 room
    /// dimensions, 1 door codes, 2 floor grid and material, 3 ceiling height, 4 light marks.
    /// </summary>
    static readonly string[] Sets = { "MẶT BẰNG TƯỜNG XÂY", "MẶT BẰNG ĐỊNH VỊ CỬA", "MẶT BẰNG LÁT SÀN", "MẶT BẰNG TRẦN", "MẶT BẰNG BỐ TRÍ ĐÈN" };
    static readonly HashSet<string> SetLayers = new(StringComparer.OrdinalIgnoreCase) { "KT-TUONG", "KT-HATCH", "KT-COT", "KT-CUA-DI", "KT-CUA-SO", "KT-BIEN-PHONG" };

    /// <summary>Bộ bản vẽ triển khai sau mặt bằng tự động: dưới vùng mỗi tầng, lần lượt năm bản sao nền (tường, cột, cửa, biên phòng;
    /// gắn VNM_VIEW nên không tính khối lượng) — tường xây (kích thước lọt lòng phòng), định vị cửa (mã cửa), lát sàn (ô gạch 600
    /// và vật liệu), trần (cao trần) và bố trí đèn (đèn giữa phòng) — mỗi hình có tên (dời theo titleShift [dx, dy]).</summary>
    public static string Draw(CadEditor ed, List<object> floors, double S, out int nSets, double[] titleShift)
    {
        nSets = 0;
        if (ed == null || floors == null) return null;
        var doc = ed.Doc;
        // A zero, negative or NaN scale falls back to the document's own scale.
        if (!(S > 0)) S = KtDims.Scale(doc);
        var fin = RoomFin.Read(doc); var mcv = ReadMcv();
        // Sorted exactly as RegionOf sorts, so the index read from a floor selects both its region
        // here and the storey above it for floorH.
        var sts = Storeys.Get(TorvoLia.Ctx.Prj).Where(t => t.HasRegion).OrderBy(t => t.Elev).ToList();
        var labels = doc.Entities.OfType<MText>().Where(t => Kx.Has(t, KtRooms.RoomApp)).ToList();
        var add = new List<Entity>();
        // The shift is applied only when the array has at least two values; otherwise both offsets
        // are zero.
        double tx = titleShift != null && titleShift.Length > 1 ? titleShift[0] : 0, ty = titleShift != null && titleShift.Length > 1 ? titleShift[1] : 0;
        foreach (var f0 in floors)
        {
            var f = KtMbD.L(f0);
            int idx = (int)KtMbD.D(KtMbD.At(f, 2));
            var reg = f == null ? null : RegionOf(idx, sts);
            if (reg == null) continue;
            // Example: a region 10000 high with S = 100 gives gap = max(3000, 2000) = 3000. The
            // top storey has no storey above, so it uses 3300 mm.
            double h = reg[3] - reg[1], gap = Math.Max(30 * S, 0.2 * h), floorH = idx + 1 < sts.Count ? (sts[idx + 1].Elev - sts[idx].Elev) * 1000 : 3300;
            bool In(Entity e) { var b = KtModel.Box(e); return b != null && (b[0] + b[2]) / 2 >= reg[0] && (b[0] + b[2]) / 2 <= reg[2] && (b[1] + b[3]) / 2 >= reg[1] && (b[1] + b[3]) / 2 <= reg[3]; }
            // Entities already tagged VNM_VIEW are left out, so copies made by earlier runs are
            // never copied again.
            var src = doc.Entities.Where(e => e.Layer != null && SetLayers.Contains(e.Layer.Name) && !Kx.Has(e, "VNM_VIEW") && In(e)).ToList();
            var rooms = labels.Select(l => (L: l, B: doc.TryGetCadObject<CadObject>(Kx.Handle(l, KtRooms.RoomApp), out var o) ? o as Entity : null))
                .Where(r => r.B != null && In(r.B)).ToList();
            if (src.Count == 0) continue;
            for (int s = 0; s < Sets.Length; s++)
            {
                // With the numbers above, set 0 sits at dy = -13000 and set 4 at dy = -65000, each
                // set one region height plus gap lower.
                double dy = -(s + 1) * (h + gap);
                string bn = "KT_BO_" + idx + "_" + s; int k = 1;
                while (doc.BlockRecords.Contains(bn)) bn = "KT_BO_" + idx + "_" + s + "_" + ++k;
                // The cloned entities keep their original coordinates, so inserting the block at
                // (0, dy) places the copy straight below the region.
                var ins = CadEditor.InsertOf(KcSheet.NewBlock(ed, bn, src.Select(ed.CloneEntity).ToList()));
                ins.InsertPoint = new CSMath.XYZ(0, dy, 0);
                Kx.Set(ins, "VNM_VIEW", bn);
                add.Add(ins);
                foreach (var (lbl, b) in rooms)
                {
                    var loops = KtFloor.Loops(b);
                    if (loops.Count == 0) continue;
                    // Only the first loop of the boundary is used, and its points are moved by dy
                    // so the annotations land on this copy.
                    var pts = Enumerable.Range(0, loops[0].Length / 2).Select(i => new[] { loops[0][2 * i], loops[0][2 * i + 1] + dy }).ToList();
                    double x0 = pts.Min(q => q[0]), x1 = pts.Max(q => q[0]), y0 = pts.Min(q => q[1]), y1 = pts.Max(q => q[1]), cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
                    var sv = Kx.Values(lbl, KtRooms.RoomApp).OfType<string>().ToList();
                    if (s == 0)
                    {
                        var st = KtDims.Current(doc);
                        var dx1 = Dim(doc, new[] { x0, y0 }, new[] { x1, y0 }, new[] { cx, y0 + 4 * S }, 0, st);
                        var dy1 = Dim(doc, new[] { x0, y0 }, new[] { x0, y1 }, new[] { x0 + 4 * S, cy }, Math.PI / 2, st);
                        if (dx1 != null) add.Add(dx1); if (dy1 != null) add.Add(dy1);
                    }
                    else if (s == 2)
                    {
                        add.Add(UserHatch(doc, pts, 600, true, 0));
                        // The material comes from the floor hatch tied to this boundary, then from
                        // the label's third value when it is non-empty, then from the default
                        // text.
                        string mat = fin.Floor.TryGetValue(b.Handle, out var fm) ? fm : sv.Count > 2 && sv[2] != "" ? sv[2] : "GẠCH 600x600";
                        add.Add(Text(doc, cx, cy, mat, 2.5 * S, "KT-GHICHU", true));
                    }
                    else if (s == 3 && CeilZ(b, fin, floorH, mcv) is double z)
                        add.Add(Text(doc, cx, cy, "TRẦN " + Dwg.FmtElev(z / 1000), 2.5 * S, "KT-GHICHU", true));
                    else if (s == 4)
                        add.Add(new Circle { Center = new CSMath.XYZ(cx, cy, 0), Radius = 1.5 * S, Layer = KtWalls.EnsureLayer(doc, "KT-DEN") });
                }
                // Each door code is placed 3S above the door insert's point in the copy and taken
                // from the first KT_DOOR value.
                if (s == 1)
                    foreach (var d in src.OfType<Insert>().Where(d => Kx.Has(d, "KT_DOOR")))
                        add.Add(Text(doc, d.InsertPoint.X, d.InsertPoint.Y + dy + 3 * S, Convert.ToString(Kx.Values(d, "KT_DOOR").FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture) ?? "", 2.5 * S, "KT-GHICHU", true));
                // The title is centred under the copy, 8S below the shifted region bottom, and
                // then moved by titleShift.
                add.Add(TitleText(doc, (reg[0] + reg[2]) / 2 + tx, reg[1] + dy - 8 * S + ty, Sets[s] + " " + KtMbD.Level(f), 5 * S, 0));
                nSets++;
            }
        }
        if (add.Count > 0) ed.AddEntities(add, "Bộ bản vẽ triển khai");
        return nSets == 0 ? null : "Bộ bản vẽ triển khai: " + nSets + " mặt bằng (tường xây, định vị cửa, lát sàn, trần, bố trí đèn).";
    }
}
