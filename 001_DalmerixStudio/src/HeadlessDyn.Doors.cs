using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using static Dalmerix.Studio.Kx;

namespace Dalmerix.Studio;

/// <summary>
/// Kiểm tra đặt cửa theo thư viện By Category: lấy các mẫu "MAT BANG" của door.dwg và
/// window.dwg, đặt xen kẽ vào các tường đủ dài (đã liên kết và chưa liên kết), kiểm diện
/// tích tường bị khe chiếm, bề dày, nhãn và bản ghi KT_DOOR, thử hoàn tác/làm lại, ghi +
/// đọc lại DWG, rồi xuất &lt;tên&gt;_cua.expect/.list/.dynexpect vào thư mục kết quả.
/// </summary>
public static partial class HeadlessDyn
{
    public static int DoorRun(string input, string dir, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        string stem = Path.GetFileNameWithoutExtension(input);
        string? lib = KtDoors.FindLibrary();
        if (lib == null) { log.AppendLine("LOI  không thấy thư viện By Category"); return 1; }
        var doc = DalmerixCad.Open(input);
        var scene = CadScene.From(doc, stem);
        var ed = new CadEditor(doc, scene);
        int bad = 0;
        void Fail(string what, bool ok)
        { log.AppendLine((ok ? "ok   " : "LOI  ") + what); if (!ok) bad++; }

        // Mỗi khối cần mẫu riêng: cửa đi lấy từ door.dwg, cửa sổ lấy từ window.dwg.
        var doors = KtDoors.Samples(Path.Combine(lib, "door.dwg"))
            .Where(s => KtDoors.Norm(s.View ?? "").StartsWith("MAT BANG"))
            .GroupBy(s => s.Name).Select(g => g.First()).ToList();
        var wins = KtDoors.Samples(Path.Combine(lib, "window.dwg"))
            .Where(s => KtDoors.Norm(s.View ?? "").StartsWith("MAT BANG"))
            .GroupBy(s => s.Name).Select(g => g.First()).ToList();
        log.AppendLine($"Mẫu mặt bằng: cửa đi {doors.Count} ({string.Join(", ", doors.Take(6).Select(s => s.Name))}…), " +
                       $"cửa sổ {wins.Count}");

        int totalEnts = doc.Entities.Count();
        var hosts = new List<Tuple<Entity, double, double, bool>>();

        var model = KtModel.Build(doc);
        // Mỗi tường: trên các cạnh dài từ 1800 trở lên (dài hơn cạnh đã chọn), dò bước 100 tìm
        // điểm cách hai đầu cạnh 900 mà không vướng cửa đã gắn (KT_HOST) trong dải ±900 dọc
        // cạnh và 500 ngang cạnh.
        foreach (var wall in doc.Entities.ToList().Where(KtModel.IsWall))
        {
            Entity? src = KtDoors.SourceOf(doc, wall);
            List<double[]> loops = KtEdit.Loops(src ?? wall);
            if (loops.Count == 0) continue;
            // Only a wall that already has a source can have doors hosted on it; for an unlinked
            // wall, the list of footprints to avoid stays empty.
            List<double[]> keep = src == null ? new() : model.RefsTo(src, "KT_HOST").OfType<Insert>()
                .Select(d => KtEdit.Footprint(d, 0, out _)).Where(f => f != null).Cast<double[]>().ToList();
            double bestW = 0, px = 0, py = 0;
            foreach (var lp in loops)
            {
                // Each loop is a flat array of x,y pairs, so it holds m = Length/2 vertices.
                int m = lp.Length / 2;
                for (int i = 0; i < m; i++)
                {
                    // The loop is treated as closed, so the last vertex is joined back to the
                    // first one.
                    int j = (i + 1) % m;
                    double x0 = lp[2 * i], y0 = lp[2 * i + 1], x1 = lp[2 * j], y1 = lp[2 * j + 1];
                    double el = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                    // Edges shorter than 1800 cannot hold a point 900 from both ends, and an edge
                    // no longer than the best one found so far cannot improve the choice.
                    if (el < 1800 || el <= bestW) continue;
                    double ux = (x1 - x0) / el, uy = (y1 - y0) / el;
                    // The scan moves in steps of 100 from 900 to el-900, so on an edge of length
                    // 1850 only t = 900 is tried, and the first free t on each edge wins.
                    for (double t = 900; t <= el - 900; t += 100)
                    {
                        bool free = keep.All(f =>
                        {
                            double mn = double.MaxValue, mx = double.MinValue, mv = double.MaxValue;
                            for (int k = 0; k < 4; k++)
                            {
                                double u = (f[2 * k] - x0) * ux + (f[2 * k + 1] - y0) * uy, vv = Math.Abs(-(f[2 * k] - x0) * uy + (f[2 * k + 1] - y0) * ux);
                                mn = Math.Min(mn, u); mx = Math.Max(mx, u); mv = Math.Min(mv, vv);
                            }
                            // A sample footprint blocks position t only if one of its corners lies
                            // within 500 across the edge and its span along the edge overlaps
                            // [t-900, t+900]; for example, with t = 1500, a footprint spanning
                            // 2500..3200 along the edge leaves the point free.
                            return mv > 500 || mx < t - 900 || mn > t + 900;
                        });
                        if (!free) continue;
                        bestW = el; px = x0 + ux * t; py = y0 + uy * t; break;
                    }
                }
            }
            // If bestW is still 0, no edge of this wall had a usable point, and the wall is
            // skipped.
            if (bestW == 0) continue;
            // Chỉ nhận tường dày từ 80 đến 400 tại điểm đã chọn.
            var hit = KtDoors.WallPick(doc, wall, px, py, out _);
            if (hit == null || hit.Depth < 80 || hit.Depth > 400) continue;
            hosts.Add(Tuple.Create(wall, px, py, src != null));
        }
        // At most four linked walls come first and then at most four unlinked ones, so use holds
        // no more than eight hosts and idx is even for the first of each pair.
        var use = hosts.Where(c => c.Item4).Take(4).Concat(hosts.Where(c => !c.Item4).Take(4)).ToList();
        log.AppendLine($"Tường thử: {use.Count(p => p.Item4)} đã liên kết, {use.Count(p => !p.Item4)} chưa " +
                       $"(trong {hosts.Count} tường đủ dài)");
        var placedIns = new List<Insert>();
        var sb = new StringBuilder();
        var idb = new StringBuilder();
        int idx = 0;
        foreach (var c in use)
        {
            // Cửa đi và cửa sổ xen nhau trên các tường: mỗi khối đi với đúng mẫu của nó.
            DoorSample s = (idx % 2 == 0) ? doors[idx / 2 % doors.Count] : wins[idx / 2 % wins.Count];
            var opts = DoorOpts.For(s.Family);
            opts.Mode = 0;
            // Family 2 is given a width of 1200 and every other family 800.
            opts.Width = s.Family == 2 ? 1200 : 800;
            string hid = c.Item1.Handle.ToString("X");
            KtDoors.WallHit wpt = KtDoors.WallPick(doc, c.Item1, c.Item2, c.Item3, out string rot);
            Entity? src = KtDoors.SourceOf(doc, c.Item1);
            // The visible area is measured before placing, because placing may create or replace
            // the source entity; afterwards the area is read from the KT_HOST entity instead.
            double visOld = VisibleArea(doc, src, c.Item1);
            string? err = KtDoors.Place(ed, s, opts, c.Item1, c.Item2, c.Item3, out Insert? di);
            if (err != null || di == null)
            { Fail($"đặt {s.Name} vào tường {c.Item1.Handle:X}: {err}", false); idx++; continue; }
            Entity? host = doc.GetCadObject(Handle(di, "KT_HOST")) as Entity;
            double visOut = VisibleArea(doc, host, null);
            var pd = DynBlock.Props(di);
            double rongK = pd.First(x => KtDoors.Norm(x.Name) == "CHIEU RONG").Value;   // bề rộng khe
            double dayK = pd.First(x => KtDoors.Norm(x.Name) == "DAY TUONG").Value;     // bề dày khe
            double diffT = visOld - visOut;                                    // diện tích tường bị khe chiếm
            double areaK = rongK * wpt.Depth;                                  // = bề rộng khe × bề dày tường
            var lab = KtModel.Build(doc).RefsTo(di, "KT_DOOR_LABEL").OfType<TextEntity>().FirstOrDefault();
            var modeV = Values(di, "KT_DOOR");
            // "Cửa đặt đúng" được tính từ hình học tường: giảm diện tích = rộng khe × bề dày tường
            // đo được, dày khe = dày tường làm tròn tới bội số 10, có nhãn KT_DOOR_LABEL, có đủ
            // 5 bản ghi KT_DOOR và hình khối hợp lệ. Mọi vế không đúng → báo LOI.
            bool ok = host != null && KtModel.IsSource(host) &&
                      Math.Abs(diffT - areaK) < 1 &&
                      Math.Abs(dayK - 10 * Math.Floor(wpt.Depth / 10 + 0.5)) < 1e-9 &&
                      lab != null && modeV.Count == 5 && GeomCheck(di) == null;
            Fail(string.Format(CI, "{0} {1} → tường {2} ({3}): rộng {4} dày {5} (tường {6:0.#}), " +
                 "diện tích tường giảm {7:0.##} (= rộng × dày tường {8:0.##}), nhãn \"{9}\", mã {10}",
                 di.Handle.ToString("X"), s.Name, hid, c.Item4 ? "đã liên kết" : "tạo nguồn mới",
                 rongK, dayK, wpt.Depth, diffT, areaK, lab?.Value, modeV.Count > 0 ? modeV[0] : "?"),
              ok);
            placedIns.Add(di);
            idb.AppendLine($"{di.Handle:X}");
            sb.AppendLine($"{di.Handle:X} | {Expect(di)}");
            idx++;
        }
        // Hoàn tác/làm lại nguyên bộ tạo cửa: số đối tượng trở về số ban đầu, cửa ngưng thuộc bản vẽ.
        int undone = 0; while (ed.CanUndo) { ed.Undo(); undone++; }
        Fail($"hoàn tác {undone} bước: số đối tượng {doc.Entities.Count()} (gốc {totalEnts}), cửa mới còn trong bản vẽ " +
             $"{placedIns.Count(x => x.Document != null)}", doc.Entities.Count() == totalEnts &&
             placedIns.All(x => x.Document == null));
        while (ed.CanRedo) ed.Redo();
        Fail($"làm lại: cửa mới trong bản vẽ {placedIns.Count(x => x.Document == doc)}/{placedIns.Count}",
             placedIns.All(x => x.Document == doc));

        string path = Path.Combine(dir, stem + "_cua.dwg");
        // Notes is cleared under its lock before Save, so the log lists only the notes written by
        // this save.
        lock (DalmerixCad.Notes) { DalmerixCad.Notes.Clear(); }
        DalmerixCad.Save(doc, path);
        lock (DalmerixCad.Notes) { foreach (var n in DalmerixCad.Notes) log.AppendLine($"      ghi: {n.Key} ×{n.Value}"); }
        var back = ACadSharp.IO.DwgReader.Read(path, new DwgReaderConfiguration());
        int badBack = 0;
        foreach (var d in placedIns)
        {
            var r = back.GetCadObject(d.Handle) as Insert;
            // The handle of each placed door has to survive the round trip, and the reloaded
            // insert needs valid geometry and a KT_HOST reference.
            string? why = r == null ? "mất insert" : GeomCheck(r) ?? (Handle(r, "KT_HOST") == 0 ? "mất KT_HOST" : null);
            if (why != null) { badBack++; log.AppendLine($"      {d.Handle:X}: {why}"); }
        }
        Fail($"ghi DWG + đọc lại: cửa mới đủ, hình *U đúng, KT_HOST còn {placedIns.Count - badBack}/" +
             $"{placedIns.Count} → {Path.GetFileName(path)}", badBack == 0);
        // Kỳ vọng diện tích (m²) cho từng tường KT_HOSTW của tường chủ mỗi cửa mới.
        var expZ = new StringBuilder();
        // The model is rebuilt after redo and save, so the KT_HOSTW links reflect the final
        // drawing.
        var mm = KtModel.Build(doc);
        foreach (var d in placedIns)
        {
            var hostEnt = doc.GetCadObject(Handle(d, "KT_HOST")) as Entity;
            if (hostEnt == null) continue;
            foreach (var w in mm.RefsTo(hostEnt, "KT_HOSTW").OfType<ModelerGeometry>())
                expZ.AppendLine($"{w.Handle:X} {(WallArea(w) / 1e6).ToString("R", CI)}");
        }
        File.WriteAllText(Path.Combine(dir, stem + "_cua.expect"), expZ.ToString());
        File.WriteAllText(Path.Combine(dir, stem + "_cua.list"), idb.ToString());
        // The file is written as UTF-8 without a BOM.
        File.WriteAllText(Path.Combine(dir, stem + "_cua.dynexpect"), sb.ToString(), new UTF8Encoding(false));
        log.AppendLine(bad == 0 ? "ĐẠT" : "LỖI " + bad);
        return bad == 0 ? 0 : 1;
    }

    private static double RegArea(Entity e)
    {
        // Only a Region with ACIS data is measured from its outline; anything else falls back to
        // WallArea.
        if (e is not Region r || r.AcisData == null) return WallArea(e);
        return Math.Abs(AcisOutline.From(r.AcisData, r.IsBinaryAcisData).Area);
    }
}
