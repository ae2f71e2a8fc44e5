/*
 * Builds one background copy of each floor plan for each of the five systems, replacing any
 * earlier copies. It reads the floors, erases entities tagged NEN, and snapshots the untagged
 * entities. For each system and floor, it clones the entities whose bounding-box centre falls
 * inside that floor into a new block. The block is inserted in that system's column to the right,
 * tagged NEN with its source region and offset, and given a title.
 */
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

public static partial class DnCmds
{
    static readonly string[] BackgroundSys = { "L", "O", "A", "C", "T" };

    /// <summary>Mặt bằng nền (DNNEN): mỗi hệ (chiếu sáng, ổ cắm, điều hòa, cấp, thoát nước) một bản sao mặt bằng từng tầng,
    /// đặt thành cột bên phải bản vẽ, là khối trên lớp DN-NEN gắn NEN (hệ, tầng, vùng gốc, độ dời) kèm tên hình; bản sao cũ
    /// được thay.</summary>
    public static string DoBackground(DnCtx x)
    {
        var floors = DnCad.ReadFloors(x, out var msg);
        if (floors.Count == 0) return msg;
        DnCad.Prepare(x, false);
        DnCad.EraseWhere(x, d => d[0] == "NEN");
        double S = Scale(x);
        // Example: S = 100 and w = 12000 give gap = max(2000, 3000) = 3000.
        double right = floors.Max(f => f.X1), w = floors.Max(f => f.X1 - f.X0), h = floors.Max(f => f.Y1 - f.Y0), gap = Math.Max(20 * S, 0.25 * w);
        // The list is taken before the loop, so inserts and titles added below are never copied.
        var ents = x.Doc.Entities.Where(e => DnCad.Get(e) == null && e is not Viewport).ToList();
        int n = 0;
        for (int j = 0; j < BackgroundSys.Length; j++)
        {
            string sys = BackgroundSys[j];
            foreach (var f in floors)
            {
                // With j = 1, right = 12000, f.X0 = 0, w = 12000 and gap = 3000, dx is 30000;
                // floors stack downward from the first floor's Y0.
                double dx = right - f.X0 + gap + j * (w + gap), dy = floors[0].Y0 - f.Y0 - floors.IndexOf(f) * (h + gap);
                var copy = new List<Entity>();
                foreach (var e in ents)
                {
                    double[] b;
                    try { b = KtModel.Box(e); } catch { continue; }
                    // Only the centre is tested, so an entity that straddles a floor edge lands in
                    // at most one copy.
                    if (b == null || (b[0] + b[2]) / 2 < f.X0 || (b[0] + b[2]) / 2 > f.X1 || (b[1] + b[3]) / 2 < f.Y0 || (b[1] + b[3]) / 2 > f.Y1) continue;
                    try { copy.Add(x.Ed.CloneEntity(e)); } catch { }
                }
                // A floor with nothing inside gets no copy, so n can be below floors × systems.
                if (copy.Count == 0) continue;
                // If the name is taken, the loop tries suffixes _2, _3 and so on.
                string name = "DALMERIX_DN_NEN_" + sys + "_" + f.Code; int k = 1;
                while (x.Doc.BlockRecords.Contains(name)) name = "DALMERIX_DN_NEN_" + sys + "_" + f.Code + "_" + ++k;
                var ins = CadEditor.InsertOf(KcSheet.NewBlock(x.Ed, name, copy));
                ins.InsertPoint = new CSMath.XYZ(dx, dy, 0);
                ins.Layer = DnCad.L(x.Doc, "DN-NEN");
                DnCad.Put(x.Add(ins), "NEN", sys, f.Code, F(f.X0), F(f.Y0), F(f.X1), F(f.Y1), F(dx), F(dy));
                DnCad.Put(DnCad.Text(x, "MẶT BẰNG " + DnCad.SysTitle(sys).ToUpperInvariant() + " " + f.Name.ToUpperInvariant(),
                    new DnPt((f.X0 + f.X1) / 2 + dx, f.Y1 + dy + 8 * S), 5 * S, 0, "DN-CHU", 1), "NEN", sys, f.Code);
                n++;
            }
        }
        return "Mặt bằng nền: " + n + " bản sao (" + floors.Count + " tầng × " + BackgroundSys.Length + " hệ).";
    }

    /// <summary>
    /// The round-trip format lets Copies parse back exactly the same doubles.
    /// </summary>
    static string F(double v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
}
