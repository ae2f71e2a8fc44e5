/*
 * Builds wall scenes in a fresh document and checks temporary dimensions on slanted walls: the
 * clear distance to a parallel wall, applying a typed value, the refusal on multi-segment walls,
 * and joined walls following a moved slanted wall. WallAt finds walls by a point inside them, and
 * W wraps each wall creation in its own editor step. Check writes every result to the log and
 * counts failures. The global auto-join flag is off for the whole run and restored afterwards.
 * Each edit scenario is undone in one step, so later checks see the original geometry.
 */
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Test kích thước tạm trên tường xiên + dời tường xiên có nối góc.</summary>
public static class HeadlessTempDims2
{
    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;

    static string F(double v) => Math.Round(v, 2).ToString("0.##", CI);

    /// <summary>
    /// Returns the first visible wall whose outline contains (x, y), or null. When a source entity
    /// exists for the wall, its loops are used instead of the wall's own.
    /// </summary>
    static Entity? WallAt(CadDocument doc, double x, double y)
    {
        foreach (var w in doc.Entities.Where(e => KtModel.IsWall(e) && !e.IsInvisible).ToList())
        {
            var loops = KtEdit.Loops(KtDoors.SourceOf(doc, w) ?? w);
            bool inside = false;
            // Even-odd parity over all loops: a point inside both an outer loop and a hole toggles
            // twice and counts as outside.
            foreach (var l in loops) if (KtWalls.Inside(l, x, y)) inside = !inside;
            if (inside) return w;
        }
        return null;
    }

    public static int Run(string dir, System.Text.StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        int bad = 0;
        void Check(bool ok, string msg) { log.AppendLine((ok ? "  ĐẠT  " : "  SAI   ") + msg); if (!ok) bad++; }
        // Saved so the finally block restores the flag, including on the early returns and after
        // an exception.
        var oldAuto = KtWallTypes.AutoJoinOn;
        try
        {
            KtWallTypes.AutoJoinOn = false;
            var doc = DalmerixCad.NewDocument();
            var ed = new CadEditor(doc, CadScene.From(doc, "td2")) { AfterStep = KtLinkAuto.Run };

            // ---- (1) Kích thước tạm tường XIÊN: tường 36°87' song song, cách 3000 → 3000 − dày
            string? W(XY[] pts, bool closed)
            {
                ed.Begin("Vẽ tường thử");
                // The checks treat a null result as success and append any returned text to the
                // check message.
                try { return KtWalls.Make(ed, pts.ToList(), closed, new WallOpts { Width = 200 }, out _); }
                finally { ed.End(); }
            }
            // (nx, ny) is the unit normal of direction (0.8, 0.6), since −0.48 + 0.48 = 0. So e2
            // is e1 shifted 3000 along the normal, and with width 200 the clear gap is 3000 − 100
            // − 100 = 2800.
            double nx = -0.6, ny = 0.8;
            var e1 = W(new[] { new XY(0, 0), new XY(4000, 3000) }, false);
            var e2 = W(new[] { new XY(3000 * nx, 3000 * ny), new XY(4000 + 3000 * nx, 3000 + 3000 * ny) }, false);
            var wa = WallAt(doc, 2000, 1500);
            var wb = WallAt(doc, 2000 + 3000 * nx, 1500 + 3000 * ny);
            Check(e1 == null && e2 == null && wa != null && wb != null && !ReferenceEquals(wa, wb), $"hai tường xiên 36,87° song song cách 3000 (dày 200){e1}{e2}");
            if (wa == null || wb == null) return 1;
            var td = KtTempDims.OfAny(doc, wa, 2000, 1500) ?? new List<TempDim>();
            // cos·nx + sin·ny is the dot product of the dimension direction with the normal.
            // Values above 0.99 accept only directions within about 8° of it.
            var norm = td.FirstOrDefault(t => Math.Cos(t.A) * nx + Math.Sin(t.A) * ny > 0.99);
            Check(norm != null && Math.Abs(norm.Value - 2800) < 1.0 && norm.NoEdit == null && norm.RefWhat == "tường",
                $"tường xiên: {td.Count} kích thước tạm, thông thủy tới tường song song {(norm != null ? F(norm.Value) : "-")} (3000 − 200), hướng pháp tuyến");
            if (norm == null) return 1;
            // (2) gõ 2000: tường dời 800 theo PHÁP TUYẾN tại điểm bấm (800·(nx,ny))
            var noEdit = KtTempDims.Apply(ed, norm, 2000);
            // 2800 − 2000 = 800, so the wall must now contain the test point moved 800 along the
            // normal, (1520, 2140), and no longer contain (2000, 1500).
            var wa2 = WallAt(doc, 2000 + 800 * nx, 1500 + 800 * ny);
            var td2 = wa2 != null ? KtTempDims.OfAny(doc, wa2, 2000 + 800 * nx, 1500 + 800 * ny) : null;
            var norm2 = td2?.FirstOrDefault(t => Math.Cos(t.A) * nx + Math.Sin(t.A) * ny > 0.99);
            Check(noEdit == null && wa2 != null && WallAt(doc, 2000, 1500) == null && norm2 != null && Math.Abs(norm2.Value - 2000) < 1.0,
                $"gõ 2000 → tường dời 800 theo pháp tuyến (đường giữa mới qua {F(2000 + 800 * nx)},{F(1500 + 800 * ny)}), đo lại {(norm2 != null ? F(norm2.Value) : "-")}{(noEdit != null ? " — " + noEdit : "")}");
            ed.Undo();
            Check(WallAt(doc, 2000, 1500) != null && WallAt(doc, 2000 + 800 * nx, 1500 + 800 * ny) == null, "hoàn tác: tường xiên về chỗ cũ");
            // (3) tường NHIỀU đoạn (polyline xiên): kích thước tạm chỉ xem — sửa báo từ chối
            var pl = W(new[] { new XY(10000, 0), new XY(13000, 0), new XY(15000, 2000) }, false);
            // (L, Ls) is the normal of the 45° second segment. The parallel wall is 2000 away,
            // giving 2000 − 200 = 1800.
            double L = -Math.Sqrt(0.5), Ls = Math.Sqrt(0.5);
            var pl2 = W(new[] { new XY(13000 + 2000 * L, 2000 * Ls), new XY(15000 + 2000 * L, 2000 + 2000 * Ls) }, false);
            var we = WallAt(doc, 14000, 1000);
            var tdm = we != null ? KtTempDims.OfAny(doc, we, 14000, 1000) : null;
            var normM = tdm?.FirstOrDefault(t => Math.Cos(t.A) * L + Math.Sin(t.A) * Ls > 0.99);
            // Counted before Apply, so the check can show that the refused edit added or removed
            // no entity.
            int nAfter = doc.Entities.Count();
            var noEditM = normM != null ? KtTempDims.Apply(ed, normM, 1000) : "-";
            Check(pl == null && pl2 == null && normM != null && Math.Abs(normM.Value - 1800) < 1.0 && normM.NoEdit != null && noEditM == normM.NoEdit
                && doc.Entities.Count() == nAfter && WallAt(doc, 14000, 1000) != null,
                $"tường nhiều đoạn, đoạn xiên: kích thước {(normM != null ? F(normM.Value) : "-")} chỉ xem — sửa báo \"{noEditM}\", bản vẽ giữ nguyên");

            // ---- (4) DỜI TƯỜNG XIÊN kéo NỐI GÓC ĐÚNG: một vuông góc (J1) + một nghiêng (J2)
            double yA = 20000, a2 = 0.8, b2 = 0.6;
            // With yA = 20000 this scene stays clear of the earlier walls. The first two walls
            // repeat the parallel pair from scenario 1.
            W(new[] { new XY(0, yA), new XY(4000, yA + 3000) }, false);
            W(new[] { new XY(3000 * nx, yA + 3000 * ny), new XY(4000 + 3000 * nx, yA + 3000 + 3000 * ny) }, false);
            double pxs = 2000, pys = yA + 1500;
            // J1 starts 100 off w1's axis, which is w1's face at half of width 200, and runs 2000
            // further along −n.
            W(new[] { new XY(pxs - 100 * nx, pys - 100 * ny), new XY(pxs - 2100 * nx, pys - 2100 * ny) }, false);
            double T = Math.PI / 6; double cT = Math.Cos(T), sT = Math.Sin(T);
            // (wx, wy) = cos30°·(−n) − sin30°·(0.8, 0.6). Both parts are unit and orthogonal, so
            // J2 runs along a unit direction tilted 30° from perpendicular.
            double wx = -nx * cT - a2 * sT, wy = -ny * cT - b2 * sT;   // dọc phương tường nghiêng
            double qx = 1000 * a2, qy = yA + 1000 * b2 - 100 / cT * 0;
            // J2 starts 1000 along w1's axis, moved 100 back onto w1's face.
            double xc = qx - 100 * nx, ycp = qy - 100 * ny;
            W(new[] { new XY(xc, ycp), new XY(xc + 2000 * wx, ycp + 2000 * wy) }, false);
            var w1 = WallAt(doc, 2000, yA + 1500);
            var w2n = WallAt(doc, pxs - 1000 * nx, pys - 1000 * ny);
            var w3n = WallAt(doc, xc + 1000 * wx, ycp + 1000 * wy);
            Check(w1 != null && w2n != null && w3n != null && !ReferenceEquals(w2n, w3n), "tường xiên + tường nối vuông góc J1 + tường nối nghiêng J2");
            if (w1 != null && w2n != null && w3n != null)
            {
                // khoảng chiếu theo pháp tuyến n; độ lệch phương của cạnh dài nhất so với phương tường nghiêng
                double[] ExtOf(Entity w) { var l = KtEdit.Loops(w)[0]; double lo = double.MaxValue, hi = double.MinValue; for (int q = 0; q + 1 < l.Length; q += 2) { double t = (l[q] - pxs) * nx + (l[q + 1] - pys) * ny; lo = Math.Min(lo, t); hi = Math.Max(hi, t); } return new[] { lo, hi }; }
                // ThickOf takes the longest edge of the first loop. It returns the absolute cross
                // product of that edge's unit direction with (wx, wy), which is the sine of its
                // deviation from J2's direction; 0 means the edge is still parallel.
                double ThickOf(Entity w) { var l = KtEdit.Loops(w)[0]; int m = l.Length / 2; double best = 0, th = 1.0; for (int i = 0; i < m; i++) { int j = (i + 1) % m; double dx = l[2 * j] - l[2 * i], dy = l[2 * j + 1] - l[2 * i + 1]; double len = Math.Sqrt(dx * dx + dy * dy); if (len > best) { best = len; th = Math.Abs(dx / len * wy - dy / len * wx); } } return th; }
                // ExtOf projects each (x, y) vertex pair of the first loop onto n, measured from
                // (pxs, pys), and returns [min, max]. These values are taken before and after
                // Apply.
                var extV1 = ExtOf(w2n); var extV2 = ExtOf(w3n); double thV2 = ThickOf(w3n);
                var td3 = KtTempDims.OfAny(doc, w1, 2000, yA + 1500)?.FirstOrDefault(t => Math.Cos(t.A) * nx + Math.Sin(t.A) * ny > 0.99);
                // Applying 2000 moves w1 by 800 along n. Each joined wall's near end (max) must
                // therefore grow by 800 while its far end (min) stays put.
                var noEdit3 = td3 != null ? KtTempDims.Apply(ed, td3, 2000) : "không có kích thước tạm";
                var extV1b = ExtOf(w2n); var extV2b = ExtOf(w3n); double thV2b = ThickOf(w3n);
                Check(noEdit3 == null && KtTempDims.LastJoins == 2
                    && Math.Abs(extV1b[1] - (extV1[1] + 800)) < 0.5 && Math.Abs(extV1b[0] - extV1[0]) < 0.5,
                    $"dời tường xiên 800 → J1 (vuông góc) kéo theo: mép gần {F(extV1[1])} → {F(extV1b[1])}, đầu xa giữ {F(extV1b[0])}; {KtTempDims.LastJoins} tường nối{(noEdit3 != null ? " — " + noEdit3 : "")}");
                Check(Math.Abs(extV2b[1] - (extV2[1] + 800)) < 0.5 && thV2b < 1e-6 && Math.Abs(extV2b[0] - extV2[0]) < 0.5,
                    $"J2 (nghiêng 30°) kéo DỌC phương của nó tới mặt mới: mép gần {F(extV2[1])} → {F(extV2b[1])}, lệch phương {thV2.ToString("0.0e0", CI)} → {thV2b.ToString("0.0e0", CI)}");
                // A single undo must restore w1 and both joined walls together.
                ed.Undo();
                var e1u = ExtOf(w2n); var e2u = ExtOf(w3n);
                Check(Math.Abs(e1u[1] - extV1[1]) < 1e-6 && Math.Abs(e2u[1] - extV2[1]) < 1e-6 && WallAt(doc, 2000, yA + 1500) != null,
                    "hoàn tác MỘT bước: tường xiên + hai tường nối về như cũ");
            }
        }
        catch (Exception ex) { Check(false, "ngoại lệ: " + ex); }
        finally { KtWallTypes.AutoJoinOn = oldAuto; }
        log.AppendLine($"tempdims2: {(bad == 0 ? "ĐẠT" : $"{bad} lỗi")}");
        return bad == 0 ? 0 : 1;
    }
}
