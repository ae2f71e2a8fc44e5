/*
 * Runs an end-to-end check of sketched floors with elevation points by typing command tokens into
 * an edit controller, then inspecting the floor model, the 3D hull built from it, the marker
 * entities and a saved-and-reopened drawing. Every step works on one shared document in order, so
 * later checks rely on what earlier steps and undos left behind. Each check writes a pass or fail
 * line to a log and counts failures. The log goes to report.txt in the given directory and to the
 * console, and the method returns 1 if anything failed, else 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>Kiểm thử sàn phác có điểm cao độ: chia mặt tam giác, cao độ nội suy, khối 3D kín, ký hiệu điểm tự sinh,
///  dời / hoàn tác, kéo đỉnh, ghi / đọc lại và sàn chữ L.</summary>
static class FloorShapeTest
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Rounds to three decimals and drops trailing zeros under the invariant culture, so -25.0004
    /// prints as "-25" on any machine locale.
    /// </summary>
    static string F(double v) => Math.Round(v, 3).ToString("0.###", CI);

    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new System.Text.StringBuilder();
        // Every false condition adds one to bad, and bad alone decides the return code.
        int bad = 0; Action<bool, string> Ok = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
        var doc = DalmerixCad.NewDocument();
        var editor = new CadEditor(doc, CadScene.From(doc, "floorshape")) { AfterStep = KtLinkAuto.Run };
        var ctl = new EditController(); ctl.Attach(editor, new ViewXf { W = 1600, H = 1000 });
        // KtLinkAuto.On and VnLisp.On are global; the finally block restores the saved values so
        // later runs see the previous settings.
        bool savedLink = KtLinkAuto.On; KtLinkAuto.On = true;
        bool savedVn = VnLisp.On; VnLisp.On = false;
        // Submit một chuỗi và đòi trạng thái IDLE sau cùng.
        Action<string, string[]> f = (title, toks) => {
            foreach (var tk in toks) ctl.Submit(tk);
            var msg = (ctl.Message ?? "").Replace("\n", " ");
            var idle = ctl.IsIdle;
            // A sequence that leaves the controller busy counts as a failure and is escaped twice,
            // so the next sequence starts from an idle prompt.
            if (!idle) { ctl.Escape(); ctl.Escape(); }
            log.AppendLine((idle ? "  ok   " : "  LỖI  ") + title + (msg.Length > 0 ? " — " + (msg.Length > 240 ? msg.Substring(0, 240) + "…" : msg) : ""));
            if (!idle) bad++;
        };
        // Returns the first lightweight polyline that carries floor data, or null; the L-shaped
        // test deletes the first slab so this finds the new one.
        Func<LwPolyline> floor = () => doc.Entities.OfType<LwPolyline>()
            .FirstOrDefault(p => KtArch2.FloorOf(p) != null);
        // The ±1e15 window is wide enough to take in every entity drawn here.
        Func<Kt3D.Result> build3d = () => Kt3D.Build(doc, new Kt3D.Opts { AtFirst = true, QuadOnly = true, Win = new[] { -1e15, -1e15, 1e15, 1e15 } });
        // Sàn dốc nhiều mặt: đúng một khối KÍN, thể tích và cao độ khớp.
        Action<string, double, double, double> PrismOk = (title, area, zlo, zhi) => {
            // open starts at -1, so finding no part or several parts can never pass.
            var ps = build3d().Parts.Where(q => q.What == "sàn dốc nhiều mặt").ToList();
            double vol = 0; int open = -1; double zmin = double.MaxValue, zmax = double.MinValue;
            if (ps.Count == 1 && ps[0].HullPts != null && ps[0].HullFaces != null)
            {
                var P = ps[0].HullPts;
                var edges = new Dictionary<string, int>();
                // Coordinates are rounded to 2 decimals so that shared vertices of neighbouring
                // faces map to the same key.
                Func<double[], string> key = q => Math.Round(q[0], 2) + "|" + Math.Round(q[1], 2) + "|" + Math.Round(q[2], 2);
                foreach (var face in ps[0].HullFaces)
                {
                    var a = P[face[0]]; var b = P[face[1]]; var c = P[face[2]];
                    // Signed tetrahedron volume a·(b×c)/6 against the origin; summed over a
                    // closed, consistently oriented hull it gives the enclosed volume.
                    vol += (a[0] * (b[1] * c[2] - b[2] * c[1]) - a[1] * (b[0] * c[2] - b[2] * c[0]) + a[2] * (b[0] * c[1] - b[1] * c[0])) / 6;
                    for (int k = 0; k < 3; k++)
                    {
                        var e = key(P[face[k]]) + ">" + key(P[face[(k + 1) % 3]]);
                        edges.TryGetValue(e, out int n); edges[e] = n + 1;
                    }
                }
                foreach (var q in P) { zmin = Math.Min(zmin, q[2]); zmax = Math.Max(zmax, q[2]); }
                // Khối kín: mỗi cạnh có hướng "p>q" xuất hiện đúng một lần và cạnh ngược "q>p" cũng đúng một lần.
                open = edges.Count(kv => { edges.TryGetValue(kv.Key.Split('>')[1] + ">" + kv.Key.Split('>')[0], out int n2); return kv.Value != 1 || n2 != 1; });
            }
            // The expected volume is the area times a depth of 120, with the bottom 120 below zlo;
            // for 6000 × 4000 that is 24e6 × 120 = 2.88e9, printed as 2.88 m³.
            Ok(ps.Count == 1 && open == 0 && Math.Abs(vol - area * 120) < area * 120 * 1e-6
               && Math.Abs(zmax - zhi) < 0.5 && Math.Abs(zmin - (zlo - 120)) < 0.5,
               title + ": " + ps.Count + " khối, " + open + " cạnh hở, thể tích " + F(vol / 1e9) + " m³ (" + F(area * 120 / 1e9) + "), z " + F(zmin) + " … " + F(zmax));
        };
        try
        {
            ctl.View.Fit(-1000, -1000, 9000, 6000);
            // The fixed depth of 120 that PrismOk expects matches the 120 in this slab token.
            f("SANPHAC 6000 × 4000 phẳng", new[] { "SANPHAC", "0,0", "6000,0", "6000,4000", "0,4000", "C", "BT:120*", "0", "0" });
            var slab = floor();
            Ok(slab != null, "có sàn phác");
            // "3000,0" picks the slab by its edge; the point at the centre gets -50.
            f("DIEMCAOSAN giữa −50", new[] { "DIEMCAOSAN", "3000,0", "3000,2000", "-50", "" });
            var m = KtArch2.FloorOf(slab);
            // A single interior point joined to the four rectangle corners gives four triangles.
            Ok(m.Multi && m.Facets().Count == 4, "1 điểm → " + m.Facets().Count + " mặt tam giác");
            // (1500,1000) lies halfway between corner (0,0) at 0 and the centre at -50, so linear
            // interpolation gives -25.
            Ok(Math.Abs(m.ZAt(3000, 2000) + 50) < 1e-6 && Math.Abs(m.ZAt(1500, 1000) + 25) < 1e-6 && Math.Abs(m.ZAt(0, 0)) < 1e-6,
                "cao: giữa " + F(m.ZAt(3000, 2000)) + ", (1500,1000) " + F(m.ZAt(1500, 1000)) + ", góc " + F(m.ZAt(0, 0)));
            PrismOk("khung 3D một điểm", 6000 * 4000, -50, 0);
            // The second point sits on boundary vertex (6000,4000) at +100.
            f("DIEMCAOSAN đỉnh biên +100", new[] { "DIEMCAOSAN", "3000,0", "6000,4000", "100", "" });
            m = KtArch2.FloorOf(slab);
            Ok(m.Points.Count == 2 && Math.Abs(m.ZAt(6000, 4000) - 100) < 1e-6, "đỉnh (6000,4000) cao " + F(m.ZAt(6000, 4000)));
            PrismOk("khung 3D hai điểm", 6000 * 4000, -50, 100);
            var mkr = doc.Entities.Where(e => Kx.Has(e, "LORLEFEN_SANARROW")).ToList();
            // The two points together are expected to produce six marker entities, among them the
            // texts "-50" and "+100".
            Ok(mkr.Count == 6 && mkr.OfType<TextEntity>().Any(t => t.Value == "-50")
                && mkr.OfType<TextEntity>().Any(t => t.Value == "+100"), "ký hiệu điểm tự sinh (" + mkr.Count + " đối tượng)");
            // After a move of 1000 in x the centre point should be at (4000,2000) and the corner
            // point at (7000,4000); the undo that follows restores both.
            editor.Move(new List<Entity> { slab }, 1000, 0);
            m = KtArch2.FloorOf(slab);
            Ok(Math.Abs(m.ZAt(4000, 2000) + 50) < 1e-6 && m.Points.Any(p => Math.Abs(p[0] - 7000) < 1e-6 && Math.Abs(p[1] - 4000) < 1e-6), "dời sàn 1000 → điểm đi theo (giữa ở x 4000 cao " + F(m.ZAt(4000, 2000)) + ")");
            editor.Undo();
            // X removes the point nearest the pick (3010,2010), which is the centre point.
            f("DIEMCAOSAN X bỏ điểm giữa", new[] { "DIEMCAOSAN", "3000,0", "X", "3010,2010", "" });
            m = KtArch2.FloorOf(slab);
            // Only the corner +100 is left, so the centre lies halfway along the diagonal from
            // (0,0) at 0 to (6000,4000) at 100, which gives 50.
            Ok(m.Points.Count == 1 && Math.Abs(m.ZAt(3000, 2000) - 50) < 1e-6,
                "còn đỉnh +100: giữa thành " + F(m.ZAt(3000, 2000)) + " (nửa đường chéo)");
            editor.Undo();
            m = KtArch2.FloorOf(slab);
            Ok(m.Points.Count == 2, "hoàn tác một bước → lại 2 điểm");
            // Ghi rồi đọc lại.
            string path = Path.Combine(dir, "floorshape.dwg");
            // Undo has brought back both points, so the reopened floor should again show -50 at
            // the centre.
            DalmerixCad.Save(doc, path);
            var reread = KtArch2.FloorOf(DalmerixCad.Open(path).Entities.OfType<LwPolyline>().First(p => KtArch2.FloorOf(p) != null));
            Ok(reread.Points.Count == 2 && Math.Abs(reread.ZAt(3000, 2000) + 50) < 1e-6, "ghi / đọc lại giữ điểm cao độ");
            // Bỏ hết điểm cao độ: sàn về phẳng, ký hiệu tự sinh cũng mất.
            f("DIEMCAOSAN B bỏ hết", new[] { "DIEMCAOSAN", "3000,0", "B", "" });
            m = KtArch2.FloorOf(slab);
            Ok(!m.Multi && doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_SANARROW")) == 0, "bỏ hết → sàn phẳng, hết ký hiệu");
            // This undo restores both points, and the following SANPHAC check depends on that.
            editor.Undo();
            // Chạy lại SANPHAC trên sàn đã có: điểm cao độ phải giữ nguyên.
            f("SANPHAC sửa lại giữ điểm", new[] { "SANPHAC", "C", "3000,0", "BT:120*", "0", "0" });
            Ok(KtArch2.FloorOf(slab).Points.Count == 2, "chạy lại SANPHAC trên sàn: điểm cao độ giữ nguyên");
            // Kéo đỉnh: điểm +100 ở (6000,4000) phải theo đỉnh.
            int di = slab.Vertices.FindIndex(v => Math.Abs(v.Location.X - 6000) < 1e-6 && Math.Abs(v.Location.Y - 4000) < 1e-6);
            editor.EditProps(new List<Entity> { slab }, e => ((LwPolyline)e).Vertices[di].Location = new CSMath.XY(6500, 4500), "Kéo đỉnh sàn");
            m = KtArch2.FloorOf(slab);
            var mk = doc.Entities.OfType<TextEntity>().FirstOrDefault(t => Kx.Has(t, "LORLEFEN_SANARROW") && t.Value == "+100");
            // The marker text only has to land within 600 of the moved vertex.
            Ok(m.Points.Any(p => Math.Abs(p[0] - 6500) < 1e-6 && Math.Abs(p[1] - 4500) < 1e-6) && Math.Abs(m.ZAt(6500, 4500) - 100) < 1e-6
               && mk != null && Math.Abs(mk.InsertPoint.X - 6500) < 600 && Math.Abs(mk.InsertPoint.Y - 4500) < 600,
                "kéo đỉnh (6000,4000) → (6500,4500): điểm +100 theo đỉnh, cao " + F(m.ZAt(6500, 4500)) + (mk != null ? ", ký hiệu ở " + F(mk.InsertPoint.X) + "," + F(mk.InsertPoint.Y) : ", MẤT ký hiệu"));
            editor.Undo();
            m = KtArch2.FloorOf(slab);
            Ok(m.Points.Any(p => Math.Abs(p[0] - 6000) < 1e-6 && Math.Abs(p[1] - 4000) < 1e-6), "hoàn tác kéo đỉnh → điểm về (6000,4000)");
            editor.Delete(new List<Entity> { slab });
            // L area: 6000 × 2000 + 2000 × 4000 = 20e6.
            f("SANPHAC chữ L", new[] { "SANPHAC", "0,0", "6000,0", "6000,2000", "2000,2000", "2000,6000", "0,6000", "C", "BT:120*", "0", "0" });
            var slabL = floor();
            f("DIEMCAOSAN góc lõm −50 + điểm trong +30", new[] { "DIEMCAOSAN", "0,0", "6000,2000", "-50", "1000,5000", "30", "" });
            var mL = KtArch2.FloorOf(slabL);
            var fl = mL.Facets();
            // Each facet is stored as three x,y,z vertices; the area is half the absolute 2D cross
            // product of edges a→b and a→c.
            double areaL = fl.Sum(q => Math.Abs((q[3] - q[0]) * (q[7] - q[1]) - (q[4] - q[1]) * (q[6] - q[0])) / 2);
            // Testing each triangle's centroid against the boundary catches triangles that cross
            // the notch at the concave corner.
            bool inL = fl.All(q => KtArch2.InPoly(mL.Bound, (q[0] + q[3] + q[6]) / 3, (q[1] + q[4] + q[7]) / 3));
            Ok(mL.Points.Count == 2 && Math.Abs(areaL - 20e6) < 1 && inL, "chữ L: " + fl.Count + " mặt, tổng " + F(areaL / 1e6) + " m² (20), " + (inL ? "mọi mặt trong biên" : "CÓ MẶT NGOÀI BIÊN"));
            // The wing tips (6000,0) and (2000,6000) carry no point and should stay at 0.
            Ok(Math.Abs(mL.ZAt(1000, 5000) - 30) < 1e-6 && Math.Abs(mL.ZAt(6000, 2000) + 50) < 1e-6 && Math.Abs(mL.ZAt(6000, 0)) < 1e-6 && Math.Abs(mL.ZAt(2000, 6000)) < 1e-6,
                "chữ L cao: điểm trong " + F(mL.ZAt(1000, 5000)) + ", góc (6000,2000) " + F(mL.ZAt(6000, 2000)) + ", đầu cánh " + F(mL.ZAt(6000, 0)) + " / " + F(mL.ZAt(2000, 6000)));
            // The expected range is -50 to 30, so the hull bottom should sit at -170.
            PrismOk("khung 3D chữ L", 20e6, -50, 30);
        }
        catch (Exception ex) { Ok(false, ex.ToString()); }
        finally { KtLinkAuto.On = savedLink; VnLisp.On = savedVn; }
        log.AppendLine("floorshapetest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new System.Text.UTF8Encoding(true));
        Console.Write(log);
        return bad != 0 ? 1 : 0;
    }
}
