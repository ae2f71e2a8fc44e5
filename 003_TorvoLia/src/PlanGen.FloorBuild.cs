namespace TorvoLia;

using System;
using System.Collections.Generic;
using System.Linq;

public static partial class PlanGen
{
    public static List<string> Debug = [];
    public static string LastWhy = "";
    public static bool DebugOk = false;
    [ThreadStatic] private static int WallEntry;

    // ============ Kích thước tối thiểu (mm) ============
    const double  LiftShaft = 1500;                   // hộp thang máy mặc định
    const double  TreadI = 250, ArriveI = 750;         // bước + nghỉ trong phòng
    const double  GapUT = 400;                         // khoảng thoáng giữa WC và gầm dốc

    const double  MissPn = 400, MissWc = 150, MissKit = 400, MissTho = 500, MissTho2 = 150;
    const double  MissShc = 80, MissGiat = 80, MissKho = 30, MissBal = 30, MissEns = 15;
    const double  MissSep = 40, MissGara = 120, MissTerr = 20;

    public static string FreeAddWhy;

    // ============ Khung mẫu quy hoạch (mm) ============
    private const double VillaMaxW = 14500,                  // rộng tối đa kỳ vọng
                          VillaMaxD = 17000;                 // sâu tối đa kỳ vọng
    public const double VillaMinW = 7000,
                        VillaMinD = 9000;

    const double  VWcr = 1700,  VWcrD = 2000,  VCol = 400;

    public static string TypoWhy;
    public static List<string> TypoHard;
    public static string TypoHardText;

    public static bool IsAir(string k) => k == "SAN" || k == "SANSAU" || k == "BAL" || k == "GT" || k == "STHUONG" || k == "PHOI" || k == "THONG" || k == "HIEN";
    static bool IsCirc(string k) => k == "HALL" || k == "SHC" || k == "COR" || k == "KHACH" || k == "XE" || k == "ANBEP" || k == "AN";

    public static string VnName(string k) => k switch
    {
        "SAN" => "Sân trước", "SANSAU" => "Sân sau", "XE" => "Để xe", "KHACH" => "Phòng khách",
        "HALL" => "Sảnh", "SHC" => "Sinh hoạt chung", "THANG" => "Cầu thang", "COR" => "Hành lang",
        "WC" => "WC", "WCR" => "WC riêng", "GT" => "Giếng trời", "AN" => "Phòng ăn", "BEP" => "Bếp",
        "ANBEP" => "Bếp + ăn", "PN" => "Phòng ngủ", "BAL" => "Ban công", "THO" => "Phòng thờ",
        "STHUONG" => "Sân thượng", "PHOI" => "Sân phơi", "GIAT" => "Giặt", "KHO" => "Kho",
        "GARA" => "Gara ô tô", "TM" => "Thang máy", "THONG" => "Thông tầng", "HIEN" => "Hiên",
        "TRONG" => "Trống", _ => k };

    // Loại phòng có mở thông cho nhau không.
    static bool Open(string a, string b, PgOpt o)
    {
        if (string.CompareOrdinal(a, b) > 0) { var t = a; a = b; b = t; }
        return (a + "|" + b) switch
        {
            "KHACH|XE" or "COR|HALL" or "THANG|XE" or "AN|THANG" or "HALL|SHC" or "AN|KHACH" or "KHACH|THANG" or "KHACH|KHACH" or "ANBEP|THANG" or "ANBEP|ANBEP" or "ANBEP|KHACH" or "THANG|THANG" or "COR|KHACH" or "COR|THANG" or "SHC|THANG" or "HALL|HALL" or "ANBEP|COR" or "HALL|KHACH" or "HALL|THANG" or "ANBEP|HALL" or "AN|AN" or "SHC|SHC" or "COR|SHC" or "COR|COR" or "AN|HALL" or "AN|COR" => true,
            "AN|BEP" => false,
            _ => false,
        };
    }


    // ============ Dàn chiều ngang: phần còn lại chia đều cho các ô chưa có rộng, tường ngăn giữa hai phòng không mở thông ============
    static double[]? RowX(List<Cs> cs, double W, double side, PgOpt o)
    {
        int n = cs.Count;
        var pos = new double[n + 1];
        pos[0] = 0; pos[n] = W;
        double openW = 0, fixW = 0;
        int U = 0;
        for (int i = 0; i + 1 < n; i++)
            if (!Open(cs[i].K, cs[i + 1].K, o)) openW += o.Ti;
        foreach (var c in cs)
        {
            if (c.W > 0) fixW += c.W; else U++;
        }

        // Space left for cells without a fixed width: plot width minus both side walls, every
        // closed joint and all fixed widths. Example: W 5000, side 200, one closed joint of 100,
        // fixed 1800 gives r 2700; two free cells get 1350 each.
        double r = W - 2 * side - openW - fixW;
        // With every width fixed there is nothing to absorb the remainder, so the row must fit
        // within 1 mm or it is rejected.
        if (U == 0 && Math.Abs(r) > 1) return null;     // tổng phải vừa khít
        double per = U > 0 ? r / U : 0;

        double p = side;
        for (int i = 0; i < n; i++)
        {
            double w = cs[i].W > 0 ? cs[i].W : per;
            // A free cell narrower than its minimum rejects the whole row; the 1 mm slack absorbs
            // rounding.
            if (w < cs[i].Min - 1) return null;
            p += w;
            if (i + 1 < n)
            {
                bool open = !Open(cs[i].K, cs[i + 1].K, o);
                // A cell boundary between two closed rooms sits at the middle of the separating
                // wall, so each cell reaches half a wall into it; open neighbours share the bare
                // line. Positions snap to 5 mm, so widths can differ from the computed value by a
                // few millimetres.
                pos[i + 1] = Math.Round((open ? p + o.Ti / 2 : p) / 5) * 5;
                if (open) p += o.Ti;
            }
        }
        return pos;
    }

    // ============ Dàn chiều sâu một tầng: phần dư hoặc thiếu chia theo trọng số của từng dải ============
    static void Ded(Band a, Band b, PgOpt o, out double da, out double db)
    {
        da = 0; db = 0;
        // At the front or rear edge of the plot an outdoor band takes an inner wall and an indoor
        // band takes an outer wall.
        if (a == null) { db = b.Out ? o.Ti : o.To; return; }
        if (b == null) { da = a.Out ? o.Ti : o.To; return; }
        // Between an indoor and an outdoor band the indoor band carries the whole outer wall;
        // between two indoor bands each carries half an inner wall.
        if (a.Out && b.Out) return;                     // hiên liền hiên: sát nhau
        if (!a.Out && b.Out) { da = o.To; return; }
        if (a.Out && !b.Out) { db = o.To; return; }
        da = o.Ti / 2; db = o.Ti / 2;
    }

    static double[] Distribute(List<Band> bands, double L, double[] ded, out double miss)
    {
        int n = bands.Count;
        var d = new double[n];
        miss = 0;
        if (n == 0) { miss = L; return d; }
        var lo = new double[n];
        var hi = new double[n];
        double tSum = 0, lSum = 0, hSum = 0;
        double aug;
        for (int i = 0; i < n; i++)
        {
            // Every target, minimum and maximum is raised by the band's wall share, so the results
            // include the walls and sum to L.
            d[i] = bands[i].Tgt + ded[i];
            lo[i] = bands[i].Min + ded[i];
            hi[i] = bands[i].Max + ded[i];
            tSum += d[i]; lSum += lo[i]; hSum += hi[i];
        }
        // If even the minimums do not fit, null is returned and the caller reports how much depth
        // was needed.
        if (lSum > L + 1) return null;          // không đủ dù lấy hết diện tích tối thiểu

        aug = L - tSum;
        // Each pass shares the surplus or shortfall in proportion to weight times remaining
        // headroom, capped at that headroom; bands that hit a limit drop out of later passes. It
        // stops after 20 passes or once within 0.5 mm.
        for (int pass = 0; pass < 20 && Math.Abs(aug) > 0.5; pass++)
        {
            double W = 0;
            for (int i = 0; i < n; i++)
                W += bands[i].Wt * (aug > 0 ? hi[i] - d[i] : d[i] - lo[i]);
            // No band can move further in that direction, so the rest stays in miss.
            if (W < 1e-6) break;
            double used = 0;
            for (int i = 0; i < n; i++)
            {
                double room = aug > 0 ? hi[i] - d[i] : d[i] - lo[i];
                double delta = aug * bands[i].Wt * room / W;
                if (aug > 0) delta = Math.Min(delta, room);
                else delta = Math.Max(delta, -room);
                d[i] += delta; used += delta;
            }
            aug -= used;
        }
        // Positive miss is unused depth, negative miss is an overflow; the caller decides whether
        // either is acceptable.
        miss = aug;
        return d;
    }

    // ============ Dựng một tầng từ FloorSpec: chia chiều sâu, xếp ô, gộp ô, dựng tường ============
    static PgFloor Build(FloorSpec fs, PgOpt o, double yCore, double coreLen, bool mirror, int entry, out double pen, List<string> notes)
    {
        pen = 0;
        var floor = new PgFloor { Level = fs.Level, Title = fs.Title, Height = fs.Height };

        // --- 1) Gộp các dải trước, lõi và sau theo thứ tự ---
        var bands = new List<Band>();
        bands.AddRange(fs.Front);
        bands.AddRange(fs.Core);
        bands.AddRange(fs.Rear);
        int nb = bands.Count;

        var ded = new double[nb];
        // Runs nb + 1 times so the walls before the first band and after the last band are counted
        // as well as every joint between bands.
        for (int k = 0; k <= nb; k++)
        {
            Ded(k > 0 ? bands[k - 1] : null, k < nb ? bands[k] : null, o, out double da, out double db);
            if (k > 0) ded[k - 1] += da;
            if (k < nb) ded[k] += db;
        }

        // --- 2) Chia chiều sâu phần trước và phần sau lõi thang ---
        int nf = fs.Front.Count, nc = fs.Core.Count;
        double[] dFront = ded.Take(nf).ToArray();
        double[] dRear = ded.Skip(nf + nc).ToArray();
        double mF, mR;
        var sF = Distribute(fs.Front, yCore, dFront, out mF);
        var sR = Distribute(fs.Rear, o.D - yCore - coreLen, dRear, out mR);
        if (sF == null || sR == null)
        {
            double needF = 0, needR = 0;
            for (int k = 0; k < nf; k++) needF += fs.Front[k].Min + dFront[k];
            for (int k = 0; k < fs.Rear.Count; k++) needR += fs.Rear[k].Min + dRear[k];
            notes.Add((sF == null ? $"trước thang cần {Math.Round(needF)} có {Math.Round(yCore)}" : "") + (sR == null ? $" sau thang cần {Math.Round(needR)} có {Math.Round(o.D - yCore - coreLen)}" : "") + $" [{string.Join(",", bands.Select(x => x.Id))}]");
            return null;
        }
        // Up to 50 mm of mismatch is accepted silently; beyond that it adds a penalty of 1 per 100
        // mm, and a shortfall rejects the floor.
        if (Math.Abs(mF) > 50)
        {
            pen += Math.Abs(mF) / 100;
            notes.Add($"{fs.Title}: phần trước thang " + (mF > 0 ? "thừa " : "thiếu ") + Math.Round(Math.Abs(mF)) + " mm");
            if (mF < 0) return null;
        }
        // With no rear bands the core must end exactly at the rear wall, since no strip exists to
        // take up the gap.
        if (fs.Rear.Count == 0 && Math.Abs(mR) > 1) { notes.Add($"{fs.Title}: lõi không sát tường sau"); return null; }
        if (Math.Abs(mR) > 50)
        {
            pen += Math.Abs(mR) / 100;
            notes.Add($"{fs.Title}: phần sau thang " + (mR > 0 ? "thừa " : "thiếu ") + Math.Round(Math.Abs(mR)) + " mm");
            if (mR < 0) return null;
        }

        // --- 3) Toạ độ Y các ranh giới dải ---
        var Ys = new List<double> { 0 };
        double cur = 0;
        for (int k = 0; k < nf; k++)
        {
            cur += sF[k];
            // Inner boundaries snap to 50 mm, but the last front boundary is set exactly to yCore
            // so the core always starts where it was placed.
            Ys.Add(k == nf - 1 ? yCore : Math.Round(cur / 50) * 50);
        }
        // A floor without front bands begins the core at y = 0.
        if (nf == 0) Ys[0] = 0;
        cur = yCore;
        var sC = new double[nc];
        for (int k = 0; k < nc; k++)
        {
            // Dải lõi giữ chiều sâu mục tiêu cộng một tường trong; dải lõi cuối cộng thêm phần nối.
            sC[k] = fs.Core[k].Tgt + o.Ti + (k == nc - 1 ? CoreExt(fs, o) : 0);
            cur += sC[k];
            // When the core is the last strip its far edge is forced onto the plot depth to remove
            // rounding drift.
            Ys.Add(k == nc - 1 && fs.Rear.Count == 0 ? o.D : cur);
        }
        for (int k = 0; k < sR.Length; k++)
        {
            cur += sR[k];
            Ys.Add(k == sR.Length - 1 ? o.D : Math.Round(cur / 50) * 50);
        }

        // --- 4) Chia chiều ngang từng dải thành ô ---
        for (int b = 0; b < nb; b++)
        {
            var band = bands[b];
            // Outdoor bands sit behind an inner-wall margin at each side, indoor bands behind an
            // outer-wall margin.
            double side = band.Out ? o.Ti : o.To;
            var xs = RowX(band.Cells, o.W, side, o);
            if (xs == null)
            {
                notes.Add($"{fs.Title}: dải {band.Id} không đủ rộng");
                return null;
            }
            for (int i = 0; i < band.Cells.Count; i++)
            {
                double x0 = xs[i], x1 = xs[i + 1];
                // Mirroring happens after RowX, so widths and wall allowances match those of the
                // unmirrored row.
                if (mirror)
                {
                    // Lật đối xứng theo chiều ngang.
                    double t = o.W - x1; x1 = o.W - x0; x0 = t;
                }
                var c = new PgCell(band.Cells[i].K, x0, Ys[b], x1, Ys[b + 1]);
                c.Band = b; c.Slot = i;
                if (band.Out) c.Air = true;
                if (band.Cells[i].E) c.Ext = true;
                if (band.Cells[i].U)
                {
                    c.Under = true;
                    c.Name = c.Kind == "WC" ? "WC gầm thang" : c.Name + " gầm thang";
                }
                floor.Cells.Add(c);
            }
        }
        floor.BandY = Ys.ToArray();
        // Merging must come before wall building so no wall is built between halves of a merged
        // room.
        MergeCells(floor.Cells);
        Walls(floor, o, entry);
        Nets(floor, o);
        Name(floor);
        return floor;
    }


    // ============ Kiểm tra quy hoạch: từ lối vào loang ra, phòng nào không tới được thì không hợp lệ ============
    // Điểm có nằm trong thân một bức tường không.
    static bool InWallAt(PgFloor f, double x, double y)
    {
        foreach (var w in f.Walls)
        {
            // The 5 mm inset means a point lying on a wall's face does not count as inside it.
            if (x > w.X0 + 5 && x < w.X1 - 5 && y > w.Y0 + 5 && y < w.Y1 - 5) return true;
        }
        return false;
    }

    // Hai ô kề nhau có khoảng hở không vướng tường đủ rộng để đi qua không.
    static bool OpenEdge(PgFloor f, PgCell a, PgCell b)
    {
        bool hA = Math.Abs(a.X1 - b.X0) < 1 || Math.Abs(b.X1 - a.X0) < 1;
        bool vA = Math.Abs(a.Y1 - b.Y0) < 1 || Math.Abs(b.Y1 - a.Y0) < 1;
        double pos, g0, g1;
        if (hA) { pos = Math.Abs(a.X1 - b.X0) < 1 ? a.X1 : a.X0; g0 = Math.Max(a.Y0, b.Y0); g1 = Math.Min(a.Y1, b.Y1); }
        else if (vA) { pos = Math.Abs(a.Y1 - b.Y0) < 1 ? a.Y1 : a.Y0; g0 = Math.Max(a.X0, b.X0); g1 = Math.Min(a.X1, b.X1); }
        else return false;

        double need = 600; // bề rộng lối đi tối thiểu
        // The shared edge must be at least 600 mm long before any wall gaps are looked at.
        if (g1 - g0 < need) return false;
        var ivs = new List<double[]>();
        foreach (var w in f.Walls)
        {
            // Only walls that cross the shared line within 1 mm can block the passage.
            if (hA ? pos < w.X0 - 1 || pos > w.X1 + 1 : pos < w.Y0 - 1 || pos > w.Y1 + 1) continue;
            double s = Math.Max(g0, hA ? w.Y0 : w.X0), e = Math.Min(g1, hA ? w.Y1 : w.X1);
            if (e > s) ivs.Add([s, e]);
        }
        double cur = g0, maxGap = 0;
        // Sweeping the blocked intervals in start order finds the widest free stretch, including
        // the ends before the first wall and after the last.
        foreach (var iv in ivs.OrderBy(c => c[0]))
        {
            if (iv[0] > cur) maxGap = Math.Max(maxGap, iv[0] - cur);
            cur = Math.Max(cur, iv[1]);
        }
        maxGap = Math.Max(maxGap, g1 - cur);
        return maxGap >= need;
    }

    static string Invalid(PgFloor f, PgOpt o)
    {
        var cs = f.Cells;
        // Loang từ ô có cửa chính; không có thì từ cầu thang, rồi từ phòng khách.
        var seeds = cs.Where(c => f.Opens.Any(q => (q.Kind == "CUACHINH" || q.Kind == "CUON") && q.CB == c)).ToList();
        // Flood fill falls back to the stairs and then the living room, for floors without a main
        // or roller door.
        if (seeds.Count == 0) seeds = cs.Where(c => c.Kind == "THANG").ToList();
        if (seeds.Count == 0) seeds = cs.Where(c => c.Kind == "KHACH").ToList();
        var seen = new HashSet<PgCell>(seeds);
        var q = new Queue<PgCell>(seeds);
        while (q.Count > 0)
        {
            var a = q.Dequeue();
            foreach (var b in cs)
            {
                // Light wells and double-height voids are never entered, so a room reached only
                // through one of them counts as unreachable.
                if (seen.Contains(b) || b.Kind == "GT" || b.Kind == "THONG") continue;
                // Doors of kind SO and SOWC do not count as passage; any other opening, or an edge
                // with a wide enough gap, does.
                bool open = f.Opens.Any(w => w.Kind != "SO" && w.Kind != "SOWC" && ((w.CA == a && w.CB == b) || (w.CA == b && w.CB == a))) || OpenEdge(f, a, b);
                if (open) { seen.Add(b); q.Enqueue(b); }
            }
        }
        // Lift, light wells, voids, front and rear yards and empty cells may stay unreached
        // without making the plan invalid.
        var lost = cs.FirstOrDefault(c => !seen.Contains(c) && c.Kind != "GT" && c.Kind != "THONG" && c.Kind != "TM" && c.Kind != "SAN" && c.Kind != "SANSAU" && c.Kind != "TRONG");
        if (lost != null) return $"không tới được {VnName(lost.Kind)}";
        // An extension cell must touch a non-extension cell of the same kind.
        var ext = cs.FirstOrDefault(c => c.Ext && !cs.Any(m => m != c && !m.Ext && m.Kind == c.Kind && Touch(c, m)));
        if (ext != null) return $"phần nối {VnName(ext.Kind)} không liền phòng chính";
        // Thang máy phải có cửa.
        if (cs.Any(c => c.Kind == "TM" && !f.Opens.Any(q => q.Kind == "CUATM" && (q.CB == c || q.CA == c)))) return "thang máy không có cửa";
        // Chân và đầu thang bộ phải có chỗ để bước lên, bước xuống.
        var st = f.Stair;
        if (st != null)
        {
            var pts = new List<double[]>();
            StairLines(st, pts);
            if (pts.Count >= 2)
            {
                bool adjOk(double[] pt, double[] dir)
                {
                    double len = Math.Sqrt(dir[0] * dir[0] + dir[1] * dir[1]);
                    // A direction shorter than 1 mm gives no usable heading, so that end passes.
                    if (len < 1) return true;
                    double ux = dir[0] / len, uy = dir[1] / len;
                    var hits = new List<double[]>();
                    hits.Add([pt[0] - ux * 450, pt[1] - uy * 450]);                 // lùi 450 ngược chiều vế thang
                    if (st.Kind == StairKind.IRun || st.Kind == StairKind.IRunTurn)
                    {
                        double side = st.Flight / 2 + 450;                          // hai bên: nửa vế thang cộng 450
                        hits.Add([pt[0] - uy * side, pt[1] + ux * side]);
                        hits.Add([pt[0] + uy * side, pt[1] - ux * side]);
                    }
                    foreach (var q in hits)
                    {
                        // Đường tới điểm thử không được cắt qua tường; sau đó tìm ô chứa điểm đó.
                        bool cleared = true;
                        // Twelve sample points along the line to each probe; if any falls inside a
                        // wall body that probe is skipped.
                        for (int k = 1; k <= 12 && cleared; k++)
                        {
                            double t = k / 12.0;
                            if (InWallAt(f, pt[0] + (q[0] - pt[0]) * t, pt[1] + (q[1] - pt[1]) * t)) cleared = false;
                        }
                        if (!cleared) continue;
                        var a = cs.FirstOrDefault(x => q[0] >= x.NX0 - 1 && q[0] <= x.NX1 + 1 && q[1] >= x.NY0 - 1 && q[1] <= x.NY1 + 1);
                        // A landing inside the stair cell is enough only when the arrival depth is
                        // at least 400 mm.
                        if (a != null && (WalkKinds.Contains(a.Kind) || (a.Kind == "THANG" && st.Arrive >= 400)))
                            return true;
                    }
                    return false;
                }
                var foot = pts[0];                                                  // chân
                var up = pts[1];
                var head = pts[^1];                                                // đầu
                var before = pts[^2];
                // Each end is checked only when its Top or Bottom flag is not set.
                if (!st.Top && !adjOk(foot, [up[0] - foot[0], up[1] - foot[1]])) return "chân thang không có sàn bước lên";
                if (!st.Bottom && !adjOk(head, [before[0] - head[0], before[1] - head[1]])) return "đầu thang không có sàn bước xuống";
            }
        }
        return null;
    }

    // ============ Ghép ô: chỉ gộp liền kề cùng loại ============
    static void MergeCells(List<PgCell> cells)
    {
        // Gộp hai ô cùng loại (hành lang, thang, khách, bếp + ăn, thang máy, sinh hoạt chung, sân thượng, sảnh,
        // phòng ăn, phòng thờ), cùng chiều rộng, kề nhau theo chiều sâu. Lặp cho tới khi ổn định
        // vì một lần gộp có thể mở thêm gộp khác.
        bool merged = true;
        while (merged)
        {
            merged = false;
            // After each merge both loops restart, since RemoveAt shifts indices and the merged
            // cell may now meet another.
            for (int i = 0; i < cells.Count && !merged; i++)
            {
                for (int j = 0; j < cells.Count && !merged; j++)
                {
                    if (i == j) continue;
                    var a = cells[i]; var b = cells[j];
                    if (a.Kind != b.Kind) continue;
                    if (!(a.Kind == "COR" || a.Kind == "THANG" || a.Kind == "KHACH" || a.Kind == "ANBEP" || a.Kind == "TM" || a.Kind == "SHC" || a.Kind == "STHUONG" || a.Kind == "HALL" || a.Kind == "AN" || a.Kind == "THO"))
                        continue;
                    // Cells under a stair keep their own name and walls, so they are never merged.
                    if (a.Under || b.Under) continue;
                    // Hai ô cùng loại, kề nhau theo chiều sâu, cùng chiều rộng thì gộp thành một ô dài hơn
                    if (Math.Abs(a.X0 - b.X0) < 1 && Math.Abs(a.X1 - b.X1) < 1 && Math.Abs(a.Y1 - b.Y0) < 1)
                    {
                        a.Y1 = b.Y1;
                        a.NY1 = b.Y1;
                        cells.RemoveAt(j);
                        merged = true;
                    }
                }
            }
        }
    }

    // ============ Dựng tường và cửa từ các ô ============
    static void Walls(PgFloor f, PgOpt o)
    {
        Walls(f, o, 0);
    }

    static void Walls(PgFloor f, PgOpt o, int entry)
    {
        // Stored in a thread-static field so AddPair can read the entry side without an extra
        // parameter.
        WallEntry = entry;
        var cs = f.Cells;
        double extMin = 0, extMaxX = o.W;
        for (int ci = 0; ci < cs.Count; ci++)
        {
            var c = cs[ci];
            for (int side = 0; side < 4; side++)
            {
                bool vert = side < 2;
                double line = side switch { 0 => c.X0, 1 => c.X1, 2 => c.Y0, _ => c.Y1 };
                double s0 = vert ? c.Y0 : c.X0, s1 = vert ? c.Y1 : c.X1;

                // Phần cạnh giáp ô khác; phần còn lại là cạnh lộ ra ngoài.
                var cov = new List<double[]>();
                for (int j = 0; j < cs.Count; j++)
                {
                    if (j == ci) continue;
                    var n = cs[j];
                    double nLine = side switch { 0 => n.X1, 1 => n.X0, 2 => n.Y1, _ => n.Y0 };
                    if (Math.Abs(nLine - line) > 1) continue;
                    double o0 = Math.Max(s0, vert ? n.Y0 : n.X0), o1 = Math.Min(s1, vert ? n.Y1 : n.X1);
                    if (o1 - o0 < 1) continue;
                    cov.Add([o0, o1]);
                    // Each shared edge is seen from both cells; only the pass with j >= ci builds
                    // it, so it is built once.
                    if (j >= ci) AddPair(f, o, c, n, vert, line, o0, o1, side);
                }
                foreach (var g in Gaps(s0, s1, cov))
                {
                    // Only vertical edges at x = 0 or x = W are marked as outer; this flag is
                    // passed to AddEdge for the uncovered stretches.
                    bool outer = vert && (Math.Abs(line - extMin) < 1 || Math.Abs(line - extMaxX) < 1);
                    AddEdge(f, o, c, vert, line, g[0], g[1], side, outer);
                }
            }
        }
        MergeWalls(f.Walls);
    }

    // Các đoạn của [s0, s1] không bị phủ.
    static System.Collections.Generic.IEnumerable<double[]> Gaps(double s0, double s1, List<double[]> cov)
    {
        // Sorting cov in place is needed because the sweep assumes increasing start points.
        cov.Sort((p, q) => p[0].CompareTo(q[0]));
        double cur = s0;
        foreach (var c in cov)
        {
            if (c[0] > cur + 1) yield return [cur, c[0]];
            cur = Math.Max(cur, c[1]);
        }
        if (s1 > cur + 1) yield return [cur, s1];
    }

    // Thêm một đoạn tường theo chiều dọc hoặc ngang.
    static void Body(PgFloor f, bool vert, double a0, double a1, double s0, double s1, double t, bool ext, bool low)
    {
        var w = new PgWall { T = t, Ext = ext, Low = low };
        if (vert) { w.X0 = a0; w.X1 = a1; w.Y0 = s0; w.Y1 = s1; }
        else { w.Y0 = a0; w.Y1 = a1; w.X0 = s0; w.X1 = s1; }
        f.Walls.Add(w);
    }

    static void AddPair(PgFloor f, PgOpt o, PgCell a, PgCell b, bool vert, double pos, double t0, double t1, int e)
    {
        // Two outdoor cells get no wall, except a low wall where a balcony, roof terrace or drying
        // yard meets a void.
        if (a.Air && b.Air)
        {
            PgCell th = a.Kind == "THONG" ? a : b.Kind == "THONG" ? b : null;
            var side = th == a ? b : a;
            if (th != null && side.Kind != "THONG")
            {
                if (side.Kind == "BAL" || side.Kind == "STHUONG" || side.Kind == "PHOI")
                {
                    // Ban công, sân thượng, sân phơi giáp thông tầng có tường thấp về phía mình.
                    int sideIn = e == 0 || e == 2 ? side == a ? 1 : -1 : side == a ? -1 : 1;
                    if (sideIn > 0) Body(f, vert, pos, pos + o.Ti, t0, t1, o.Ti, false, true);
                    else Body(f, vert, pos - o.Ti, pos, t0, t1, o.Ti, false, true);
                }
            }
            return;
        }
        if (!a.Air && !b.Air)
        {
            // Cạnh giữa thang và phòng kề về phía lối vào vẫn giữ tường theo WallEntry.
            bool forced = false;
            // Only a horizontal edge between a stair and a non-stair room is forced; WallEntry 2
            // forces every such edge, and otherwise the wall stays on the edge not facing the
            // entry side.
            if (vert == false && WallEntry != 0 && (a.Kind == "THANG") != (b.Kind == "THANG"))
            {
                int thangSide = a.Kind == "THANG" ? e : (e == 2 ? 3 : 2);
                forced = WallEntry == 2 || thangSide != (WallEntry > 0 ? 2 : 3);
            }
            if (Open(a.Kind, b.Kind, o) && !forced) return;

            // Parts of the same room joined by an extension get no wall between them.
            if (a.Kind == b.Kind && (a.Ext || b.Ext)) return;
            Body(f, vert, pos - o.Ti / 2, pos + o.Ti / 2, t0, t1, o.Ti, false, false);
            return;
        }
        PgCell ai = a.Air ? b : a;          // ô trong nhà
        PgCell aa = a.Air ? a : b;          // ô ngoài trời

        // Giếng trời: tường trong, thấp khi giáp hành lang, sảnh hoặc sinh hoạt chung.
        if (aa.Kind == "GT")
        {
            Body(f, vert, pos - o.Ti / 2, pos + o.Ti / 2, t0, t1, o.Ti, false, ai.Kind == "COR" || ai.Kind == "HALL" || ai.Kind == "SHC");
            return;
        }

        // Sides 0 and 2 are the cell's left and bottom edges, so the inside lies in the positive
        // direction there.
        int inSide = e == 0 || e == 2 ? 1 : -1;
        int singleIn = ai == a ? inSide : -inSide;
        if (ai.Kind == "THANG" || ai.Kind == "TM" || ai.Under)
        {
            // A facade beside a stair, lift or under-stair cell keeps its outer face on the
            // half-wall line.
            if (singleIn > 0) Body(f, vert, pos + o.Ti / 2 - o.To, pos + o.Ti / 2, t0, t1, o.To, true, false);
            else Body(f, vert, pos - o.Ti / 2, pos - o.Ti / 2 + o.To, t0, t1, o.To, true, false);
            return;
        }
        if (StairFacade(f, vert, pos, singleIn))
        {
            if (singleIn > 0) Body(f, vert, pos + o.Ti / 2 - o.To, pos + o.Ti / 2, t0, t1, o.To, true, false);
            else Body(f, vert, pos - o.Ti / 2, pos - o.Ti / 2 + o.To, t0, t1, o.To, true, false);
            return;
        }
        // Other outdoor walls start at the boundary line and grow into the indoor cell.
        if (singleIn > 0) Body(f, vert, pos, pos + o.To, t0, t1, o.To, true, false);
        else Body(f, vert, pos - o.To, pos, t0, t1, o.To, true, false);
    }

    // Cạnh ở vị trí này có nằm giữa thang (thang máy, ô gầm thang) và một ô ngoài trời không phải giếng trời không.
    static bool StairFacade(PgFloor f, bool vert, double pos, int inSide)
    {
        foreach (var a in f.Cells)
        {
            if (a.Kind != "THANG" && a.Kind != "TM" && !a.Under) continue;
            double line = vert ? (inSide > 0 ? a.X0 : a.X1) : (inSide > 0 ? a.Y0 : a.Y1);
            if (Math.Abs(line - pos) > 1) continue;
            double o0 = vert ? a.Y0 : a.X0, e1 = vert ? a.Y1 : a.X1;
            foreach (var b in f.Cells)
            {
                if (!b.Air || b.Kind == "GT") continue;
                double oline = vert ? (inSide > 0 ? b.X1 : b.X0) : (inSide > 0 ? b.Y1 : b.Y0);
                if (Math.Abs(oline - pos) > 1) continue;
                double o2 = vert ? b.Y0 : b.X0, e2 = vert ? b.Y1 : b.X1;
                // Overlap must exceed 1 mm; a corner touch does not count.
                if (Math.Min(e1, e2) - Math.Max(o0, o2) > 1) return true;
            }
        }
        return false;
    }
}
