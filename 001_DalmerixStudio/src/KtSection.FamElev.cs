/*
 * Builds the parameter list for an elevation view and draws furniture blocks into elevations and
 * sections, and also maps plan blocks to their front and side states and to a furniture kind.
 * ElevMake finds the storey in front of a hand-drawn line through ElevStoreys and ElevS0, moves
 * and widens that line, works out the depth, and fills the defaults from ElevV. FamElev, FamFront
 * and FamCut each turn a block's boxes from KtFamily.WorldBoxes into view coordinates, draw them,
 * and bump a counter on Ctx. MapOf and PickState choose the block states used for front and side
 * views, and KindOf sorts a block name into a kind using the tokens from Words.
 */
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class KtSection
{
    /// <summary>Tham số mặc định cho mặt đứng; giá trị đã nhớ trong giao diện
    /// («mcat_*») ghi đè, trừ mode/dir/conc.</summary>
    internal static List<KeyValuePair<string, string>> ElevV(string name, string fsteps)
    {
        // Key and value pairs stored flat in alternating order; the output list keeps this order
        // after the leading entries.
        var vs = new[]{"mode","0","dir","0","floors","3300 3300","zero","0","ground","-450",
            "slab","120","beam","400","beamb","220","lintel","150","conc","0","parapet","900",
            "depth","6000","axes","1","furn","1","ceil","1","ceilh","2700","steps","1",
            "earth","1","pit","1200","finish","2","finh","50"};
        var list = new List<KeyValuePair<string, string>>();
        // The loop reads two items at a time and stops before a trailing unpaired item.
        for (int i = 0; i + 1 < vs.Length; i += 2)
        {
            string key = vs[i]; string val = vs[i + 1];
            // mode, dir and conc always keep these defaults; every other key takes the remembered
            // «mcat_<key>» value when it is non-empty, and a failed lookup leaves the default in
            // place.
            if (key != "mode" && key != "dir" && key != "conc")
            {
                string mem = null;
                try { mem = TorvoLia.UiMem.Get("mcat_" + key); } catch { }
                if (!string.IsNullOrEmpty(mem)) val = mem;
            }
            list.Add(new(key, val));
        }
        // steps ignores any remembered value and follows the plan flag; if reading the flag
        // throws, it stays on.
        bool stp = true;
        try { stp = TorvoLia.PlanState.Flag("steps"); } catch { }
        // steps is always in the defaults, so FindIndex cannot return -1 here.
        int iSt = list.FindIndex(kv => kv.Key == "steps");
        list[iSt] = new("steps", stp ? "1" : "0");
        // Each item is inserted at index 0, so the final order is name, src, frontsteps (when
        // given), then the defaults.
        if (fsteps != null) list.Insert(0, new("frontsteps", fsteps));
        list.Insert(0, new("src", "mbtd"));
        list.Insert(0, new("name", name));
        return list;
    }

    /// <summary>Style mặc định của mặt đứng: true khi trạng thái mặt bằng đặt Style = 1.</summary>
    public static bool ElevStyleDefault()
    {
        // A missing Opt or any exception during loading gives false.
        try { TorvoLia.PlanState.Load(); return TorvoLia.PlanState.Opt != null && TorvoLia.PlanState.Opt.Style == 1; } catch { return false; }
    }

    /// <summary>Mặt đứng chọn tay: nếu tìm được tầng trước đường cắt thì dời
    /// đường cắt ra ngoài tầng, trải hết bề ngang tầng và lấy chiều sâu tới mép
    /// đối diện; nếu không thì dùng <paramref name="depth"/> (mặc định 20000).</summary>
    public static In ElevMake(CadDocument doc, double[] p1, double[] p2, double[] vv,
        string name, bool tan, double[] pz, double? depth = null)
    {
        double x1 = p1[0], y1 = p1[1], x2 = p2[0], y2 = p2[1];
        double vx = vv[0], vy = vv[1];
        var storeys = ElevStoreys(doc);
        // Item1 is the storey found from the line's midpoint and the view vector, and Item2 is the
        // distance used below to move the line.
        var s0 = ElevS0((x1 + x2) / 2, (y1 + y2) / 2, vx, vy, storeys);
        var st = s0 != null ? s0.Item1 : null;
        double dep;
        if (st != null)
        {
            // The line moves along the view vector by Item2 plus a 50 margin when that is
            // positive; for example, Item2 = 1200 moves both ends by 1250.
            double m = s0.Item2 + (s0.Item2 > 0 ? 50 : 0);
            x1 += m * vx; y1 += m * vy;
            x2 += m * vx; y2 += m * vy;
            // When the view runs mostly along Y, the line becomes horizontal (y2 = y1) and spans
            // the storey's X range plus 300 on each side.
            if (Math.Abs(vy) > 0.5)
            {
                double a = Math.Min(Math.Min(x1, x2), st.X0 - 300);
                double b = Math.Max(Math.Max(x1, x2), st.X1 + 300);
                x1 = a; x2 = b; y2 = y1;
                // Depth reaches from the line to the far storey edge, plus 100. With vy > 0, y1 =
                // -500 and Y1 = 9000, the depth is 100 + 9500 = 9600.
                dep = 100 + (vy > 0 ? st.Y1 - y1 : y1 - st.Y0);
            }
            else
            {
                // The same steps along X: the line becomes vertical (x2 = x1) and the depth runs
                // to X1 or X0, depending on the sign of vx.
                double a = Math.Min(Math.Min(y1, y2), st.Y0 - 300);
                double b = Math.Max(Math.Max(y1, y2), st.Y1 + 300);
                y1 = a; y2 = b; x2 = x1;
                dep = 100 + (vx > 0 ? st.X1 - x1 : x1 - st.X0);
            }
        }
        else
            dep = depth.HasValue && depth.Value > 0 ? depth.Value : 20000;
        var v = ElevV(name, CutFSteps(doc, storeys, st));
        int iD = v.FindIndex(kv => kv.Key == "depth");
        // The depth is rounded to a whole number with halves rounded away from zero, so 9600.5
        // becomes "9601".
        v[iD] = new("depth", Math.Round(dep, MidpointRounding.AwayFromZero).ToString("0", IC));
        v.Insert(0, new("kind", "elev"));
        // Any earlier style entry is removed first, so the list holds exactly one, and it ends up
        // before kind.
        v.RemoveAll(kv => kv.Key == "style");
        v.Insert(0, new("style", tan ? "1" : "0"));
        // Only the first two values of pz are copied, so pz must hold at least two.
        return new In
        {
            V = v,
            P1 = new[] { x1, y1 },
            P2 = new[] { x2, y2 },
            VV = new[] { vx, vy },
            PZ = new[] { pz[0], pz[1] }
        };
    }

    /// <summary>Hai nét chéo ký hiệu kính ở góc trên phải của hộp.</summary>
    static void GlassTicks(Ctx c, double x0, double y0, double x1, double y1)
    {
        double w = Math.Abs(x1 - x0), h = Math.Abs(y1 - y0);
        // Boxes with no width or no height get no ticks.
        if (w < 1e-6 || h < 1e-6) return;
        // The ticks are two parallel 45° strokes set 0.6·d apart. For a 1000×2000 box, d = 180 and
        // the strokes end near a point 300 in from the right edge and 500 down from the top.
        double d = 0.18 * Math.Min(w, h);
        double ex = Math.Max(x0, x1) - 0.3 * w;
        double ey = Math.Max(y0, y1) - 0.25 * h;
        foreach (double o in new[] { 0, 0.6 * d })
            AddL(c, ex - d - o, ey - d + o, ex - o, ey + o, "KT-CHITIET");
    }

    /// <summary>Vẽ các hộp từ xa tới gần: hộp đặc che phần phía sau, hộp kính có nét chéo.</summary>
    static void DrawFBoxes(Ctx c, IEnumerable<FBox> boxes,
        Func<double, double> X, Func<double, double> Y)
    {
        // Boxes with larger D are drawn first, so the mask of each nearer solid box hides the
        // lines behind it; glass boxes draw no mask and let earlier lines show through.
        foreach (var b in boxes.OrderByDescending(q => q.D))
        {
            double x0 = Math.Min(X(b.U0), X(b.U1)), x1 = Math.Max(X(b.U0), X(b.U1));
            double y0 = Math.Min(Y(b.Z0), Y(b.Z1)), y1 = Math.Max(Y(b.Z0), Y(b.Z1));
            if (!b.Glass) Mask(c, x0, y0, x1, y1);
            Rect(c, x0, y0, x1, y1, "KT-CHITIET");
            if (b.Glass) GlassTicks(c, x0, y0, x1, y1);
        }
    }

    /// <summary>Chiếu khối nội thất lên mặt đứng: U theo phương ⊥ hướng nhìn,
    /// Z theo cao độ chèn; bỏ khối nằm phía sau gốc quá 50. Trả khung [U0,U1,Z0,Z1].</summary>
    static double[] FamElev(Ctx ctx, Insert e,
        double vx, double vy, double ox, double oy, double px, double py, double k)
    {
        var bx = KtFamily.WorldBoxes(e);
        if (bx == null || bx.Count == 0) return null;
        // (rx, ry) is the view vector turned 90°, and it gives the horizontal axis U of the view.
        double rx = vy, ry = -vx;               // ⊥ hướng nhìn
        double zc = e.InsertPoint.Z;
        // The whole block is dropped when the average depth of all its corners, measured from the
        // origin along the view vector, is below -50.
        if (bx.SelectMany(b => b.P).ToList()
              .Average(q => Dot2(q[0] - ox, q[1] - oy, vx, vy)) < -50)
            return null;
        var boxes = new List<FBox>();
        foreach (var b in bx)
        {
            var uu = b.P.Select(q => Dot2(q[0] - ox, q[1] - oy, rx, ry)).ToList();
            double a0 = uu.Min(), a1 = uu.Max();
            // Boxes thinner than 0.5 along U or Z are skipped.
            if (a1 - a0 < 0.5 || b.Z1 - b.Z0 < 0.5) continue;
            boxes.Add(new FBox
            {
                U0 = a0,
                U1 = a1,
                Z0 = zc + b.Z0,
                Z1 = zc + b.Z1,
                D = b.P.Average(q => Dot2(q[0] - ox, q[1] - oy, vx, vy)),
                Glass = b.Glass
            });
        }
        if (boxes.Count == 0) return null;
        // U and Z are scaled by k and shifted to (px, py) only when drawn; the returned extents
        // stay in unscaled model values.
        DrawFBoxes(ctx, boxes,
            u => px + k * u, z => py + k * z);
        ctx.NFurn++;
        return new[] { boxes.Min(q => q.U0), boxes.Max(q => q.U1),
                        boxes.Min(q => q.Z0), boxes.Max(q => q.Z1) };
    }

    /// <summary>Vẽ khối chính diện: phương ngang chiếu quanh tâm đoạn [u0,u1],
    /// cao độ tính từ <paramref name="zb"/>.</summary>
    static bool FamFront(Ctx ctx, Insert e, double u0, double u1, double zb,
        Func<double, double> fx, Func<double, double> fy,
        double rx, double ry)
    {
        var bx = KtFamily.WorldBoxes(e);
        if (bx == null || bx.Count == 0) return false;
        double cxw = e.InsertPoint.X, cyw = e.InsertPoint.Y;   // điểm chèn khối
        // Horizontal positions are measured from the block's insertion point and centred on the
        // middle of [u0, u1], so the block lands centred on that span wherever it sits in the
        // world.
        double uc = (u0 + u1) / 2;
        // (vx, vy) is the view axis turned back from (rx, ry); D, and so the drawing order, is
        // measured along it.
        double vx = -ry, vy = rx;                              // ⊥ mặt đứng
        var bxs = new List<FBox>();
        foreach (var b in bx)
        {
            var uu = b.P.Select(q => uc + Dot2(q[0] - cxw, q[1] - cyw, rx, ry)).ToList();
            double a0 = uu.Min(), a1 = uu.Max();
            if (a1 - a0 < 0.5 || b.Z1 - b.Z0 < 0.5) continue;
            bxs.Add(new FBox
            {
                U0 = a0,
                U1 = a1,
                Z0 = zb + b.Z0,
                Z1 = zb + b.Z1,
                D = b.P.Average(q => Dot2(q[0] - cxw, q[1] - cyw, vx, vy)),
                Glass = b.Glass
            });
        }
        if (bxs.Count == 0) return false;
        DrawFBoxes(ctx, bxs, fx, fy);
        ctx.NOpFront++;
        return true;
    }

    /// <summary>Mặt cắt đi qua khối cửa: vẽ tiết diện các hộp bị cắt theo hệ toạ độ của khối.</summary>
    static bool FamCut(Ctx ctx, Cut op, double zb,
        Func<double, double> fx, Func<double, double> fy,
        double ox, double oy, double rx, double ry)
    {
        var inw = op.E;
        if (inw == null) return false;
        var bx = KtFamily.WorldBoxes(inw);
        if (bx == null || bx.Count == 0) return false;
        // (ax, ay) is the block's own X axis. The lines below intersect it with the cut line
        // through (ox, oy) along (rx, ry).
        double ax = Math.Cos(inw.Rotation), ay = Math.Sin(inw.Rotation);
        double cxw = inw.InsertPoint.X, cyw = inw.InsertPoint.Y;
        double den = ax * ry - ay * rx;
        if (Math.Abs(den) < 1e-6) return false;   // đường cắt song song trục khối
        // t is the signed distance along the block's X axis from the insertion point to the cut
        // line. den is the cross product of the two directions, so it is zero when they are
        // parallel.
        double t = ((ox - cxw) * ry - (oy - cyw) * rx) / den;
        // A scale near zero is treated as 1, which keeps the division in mz finite.
        double sx = Math.Abs(inw.XScale) < 1e-9 ? 1 : inw.XScale;
        double sy = Math.Abs(inw.YScale) < 1e-9 ? 1 : inw.YScale;
        // mz is checked against each box's X0 to X1, so those values are handled as block-local
        // before scaling.
        double mz = t / sx;                                // vị trí cắt trong hệ khối
        // rel maps a block-local Y at the cut station, scaled by sy, to world space and then to
        // the signed position along the cut line from (ox, oy).
        Func<double, double> rel = y =>
        {
            double X = cxw + t * ax - y * sy * ay, Y = cyw + t * ay + y * sy * ax;
            return (X - ox) * rx + (Y - oy) * ry;
        };
        int n = 0;
        foreach (var q in bx)
        {
            if (mz < Math.Min(q.X0, q.X1) - 1e-6 || mz > Math.Max(q.X0, q.X1) + 1e-6) continue;
            double a0 = Math.Min(rel(q.Y0), rel(q.Y1));
            double a1 = Math.Max(rel(q.Y0), rel(q.Y1));
            // Heights are raised by both zb and the opening's sill.
            double z0 = zb + op.Sill + q.Z0, z1 = zb + op.Sill + q.Z1;
            if (a1 - a0 < 0.5 || z1 - z0 < 0.5) continue;
            double U0 = Math.Min(fx(a0), fx(a1)), U1 = Math.Max(fx(a0), fx(a1));
            double Z0 = Math.Min(fy(z0), fy(z1)), Z1 = Math.Max(fy(z0), fy(z1));
            // A cut glass box is shown by its two vertical edges only, while a solid box is drawn
            // through CutBox.
            if (q.Glass) { AddL(ctx, U0, Z0, U0, Z1, "KT-CHITIET"); AddL(ctx, U1, Z0, U1, Z1, "KT-CHITIET"); }
            else CutBox(ctx, U0, Z0, U1, Z1, 6);
            n++;
        }
        // NOpCut counts openings, not boxes: it grows by one when at least one box was cut.
        if (n > 0) ctx.NOpCut++;
        return n > 0;
    }

    // ===== THƯ VIỆN NỘI THẤT =====
    static FMap Lib(string blk, double bx, double by)
        => new() { FrontBlock = blk, FrontState = "Mặt đứng",
                   SideBlock = blk, SideState = "Mặt bên", Bx = bx, By = by };

    /// <summary>
    /// Names and states are compared in lower case, so the fixed names match regardless of case.
    /// </summary>
    static FMap MapOf(string name, string state, List<string> states)
    {
        string n = (name ?? "").ToLowerInvariant(), st = (state ?? "").ToLowerInvariant();
        if (n == "tmd bon cau") return Lib("Bồn cầu", -1, 0);
        if (n == "thiet bi vs")
        {
            if (st.Contains("lavabo"))
                return Lib("Lavabo", 0, 1);
            if (st.Contains("toilet"))
                return Lib("Bồn cầu", 0, 1);
            if (st.Contains("tiểu") || st.Contains("tieu"))
                return Lib("Tiểu nam", 0, 1);
            return null;
        }
        if (n.StartsWith("nt_sen"))                       // vách tắm: kích thước lấy từ tên
        {
            // The shower screen size comes from the name: "nt_sen900x1200" gives "Rộng=900;
            // Sâu=1200", and a name without that pattern gets no Props.
            var m = Regex.Match(n, @"(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)");
            var f = Lib("Vách tắm đứng", 0, 1);
            if (m.Success)
                f.Props = "Rộng=" + m.Groups[1].Value + "; Sâu=" + m.Groups[2].Value;
            return f;
        }
        // Any other block uses its own states, and a map is returned when either a front or a side
        // state was found.
        string fs = PickState(states, state, front: true);
        string ss = PickState(states, state, front: false);

        if (fs != null || ss != null)
            return new FMap   { FrontBlock = name, FrontState = fs,
                                SideBlock = name, SideState = ss };
        return null;
    }

    static string PickState(List<string> states, string plan, bool front)
    {
        string[] keys = front ? FrontKeys : SideKeys;
        // A candidate must contain one of the keys; for the front, states that also contain a side
        // key are excluded.
        var cand = states.Where(x =>
        {
            string l = x.ToLowerInvariant();
            return keys.Any(k => l.Contains(k)) &&
                   !(front && SideKeys.Any(k => l.Contains(k)));
        }).ToList();
        if (cand.Count == 0) return null;
        string p = plan ?? "";
        int i = p.IndexOf("plan", StringComparison.OrdinalIgnoreCase);
        // First the plan state's «plan» is swapped for each view word and an exact match is looked
        // for, so "Bed Plan" finds "Bed Front".
        if (i >= 0)                            // «…Plan…» → «…Front…» / «…Side…»
            foreach (var w in front ? new[] { "Font", "Front", "Elevation" } : new[] { "Side" })
            {
                var t = p.Substring(0, i) + w + p.Substring(i + 4);
                var hit = cand.FirstOrDefault(c => string.Equals(c, t,
                              StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit;
            }
        var pt = Tokens(p);                    // trạng thái có nhiều từ chung nhất
        // As a fallback, the candidate sharing the most tokens with the plan state wins; ties keep
        // the first one in list order because the sort is stable.
        return cand.OrderByDescending(c => Tokens(c).Count(pt.Contains)).First();
    }

    static HashSet<string> Tokens(string s)
    {
        var h = new HashSet<string>();
        // Letter runs and number runs are collected separately: "Sofa 2.5m" gives sofa, m and 2.5.
        foreach (Match m in Regex.Matches((s ?? "").ToLowerInvariant(), @"\p{L}+")) h.Add(m.Value);
        foreach (Match m in Regex.Matches((s ?? "").ToLowerInvariant(), @"\d+(\.\d+)?")) h.Add(m.Value);
        return h;
    }

    static List<string> Words(string s)
    {
        // A space is inserted at each lower-to-upper case change, then combining marks are dropped
        // after decomposition, so "BànĂn_01" becomes BAN, AN, 01.
        s = Regex.Replace(s ?? "", @"(\p{Ll})(\p{Lu})", "$1 $2")
              .Replace('đ', 'd').Replace('Đ', 'D');   // đ không tách ra khi bỏ dấu
        var sb = new StringBuilder();
        var nrm = s.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < nrm.Length; i++)
        {
            char c = nrm[i];
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
        }
        return Regex.Split(sb.ToString().ToUpperInvariant(), @"[^A-Z0-9]+")
                    .Where(x => x.Length > 0).ToList();
    }

    /// <summary>Từ TÊN KHỐI + lớp + kích thước → loại nội thất
    /// ("-" = bỏ qua, "" = không phải nội thất).</summary>
    static string KindOf(string name, string layer, double size)
    {
        // An «NT_» prefix decides at once: "NT_sofa_3" gives "SOFA", and "NT_" alone gives "".
        if (name.StartsWith("NT_", StringComparison.OrdinalIgnoreCase))
        {
            var p = name.Split('_');
            return p.Length > 1 ? p[1].ToUpperInvariant() : "";
        }
        if (CatType.TryGetValue(name, out var ct)) return ct;
        var w = Words(name);
        string joined = string.Concat(w);
        // A key matches when its words appear as consecutive whole words. A key of at least five
        // letters (spaces removed) also matches anywhere in the joined text, so "KITCHENCAB01"
        // hits KITCHEN, while TV or XE must be whole words.
        Func<string[], bool> has = keys => keys.Any(k =>
        {
            var seq = k.Split(' ');
            for (int i = 0; i + seq.Length <= w.Count; i++)
                if (seq.Select((x, j) => w[i + j] == x).All(b => b)) return true;
            string kj = k.Replace(" ", "");
            return kj.Length >= 5 && joined.Contains(kj);
        });
        // Checks run in order and the first hit wins, so these exclusions beat every kind below
        // them.
        if (has(new[] { "THAM", "CARPET", "RUG", "CAY", "PLANT", "TREE",
                        "HOA", "FLOWER", "NGUOI", "PEOPLE", "PERSON", "HUMAN",
                        "XE", "CAR", "MOTO", "DEN", "LAMP", "LIGHT",
                        "KHUNG TEN", "KHUNG BAN VE", "BAN VE", "TITLE BLOCK",
                        "LOGO", "KY HIEU", "SYMBOL", "TAG", "COT DO",
                        "MUI TEN", "ARROW", "TRUC", "AXIS", "GRID",
                        "HUONG BAC", "NORTH ARROW", "DIM", "MAT CAT" }))
            return "-";
        // size is used only for sinks and hobs: 1200 or more counts as a kitchen cabinet, and
        // anything smaller is skipped.
        bool big = size >= 1200;
        if (has(new[] { "TU BEP TREN", "TU TREN", "UPPER CABINET", "WALL CABINET" }))
            return "TUBEPTREN";    // TRƯỚC «TU BEP»
        if (has(new[] { "TU BEP", "KITCHEN CABINET", "BASE CABINET", "KITCHEN", "COUNTER" }))
            return "TUBEP";
        if ((has(new[] { "BEP", "COOKTOP", "HOB", "CHAU RUA BAT", "CHAU RUA",
               "BON RUA", "SINK" })
             && !has(new[] { "LAVABO", "CHAU RUA MAT" })))
            return big ? "TUBEP" : "-";            // bếp từ/chậu rửa
        if (has(new[] { "TU LANH", "FRIDGE", "REFRIGERATOR" }))
            return "TU_LANH";
        if (has(new[] { "TU AO", "TU QUAN AO", "WARDROBE", "CLOSET" }))
            return "TUAO";
        if (has(new[] { "KE TV", "KE TIVI", "TU TV", "TU TIVI", "TV STAND",
                        "TV CABINET", "TV UNIT" }))
            return "KETV";
        if (has(new[] { "TIVI", "TV", "TELEVISION" }))
            return "TV";
        if (has(new[] { "TAB", "TAP", "NIGHTSTAND", "NIGHT STAND", "BEDSIDE" }))
            return "TAB";
        if (has(new[] { "GIUONG", "BED", "BUNK" }))
            return "GIUONG_DOI";
        if (has(new[] { "SOFA", "SOPHA", "SALON", "COUCH" }))
            return "SOFA";
        if (has(new[] { "ARMCHAIR", "ARM CHAIR", "GHE DON",
                        "GHE BANH", "LOUNGE" }))
            return "GHE_DON";
        if (has(new[] { "BAN AN", "DINING", "DINNER" }))
            return "BANAN";
        if (has(new[] { "BAN TRA", "BAN SOFA", "BAN NUOC", "COFFEE", "TEA TABLE" }))
            return "BAN_TRA";          // TRƯỚC «BAN» chung
        if (has(new[] { "BAN HOC", "BAN LAM VIEC", "BAN VI TINH", "BAN MAY TINH",
                        "BAN TRANG DIEM", "DESK", "DRESSING", "WORKSTATION",
                        "BAN", "TABLE" }))
            return "BANHOC";
        if (has(new[] { "GHE", "CHAIR", "STOOL" }))
            return "GHE_AN";
        if (has(new[] { "BON TAM", "BATHTUB", "BATH", "TUB" }))
            return "BON_TAM";
        if (has(new[] { "BON CAU", "XI BET", "XI", "BET", "TOILET",
                        "WC", "CLOSET BOWL" }))
            return "BON_CAU";
        if (has(new[] { "LAVABO", "CHAU RUA MAT", "BASIN", "LAVATORY" }))
            return "LAVABO";
        if (has(new[] { "TIEU NAM", "BON TIEU", "URINAL" }))
            return "TIEU";
        if (has(new[] { "MAY GIAT", "MAY SAY", "WASHING", "WASHER", "DRYER" }))
            return "MAYGIAT";
        if (has(new[] { "TU GIAY", "KE GIAY", "SHOE" }))
            return "TUGIAY";
        if (has(new[] { "KE SACH", "TU SACH", "BOOKSHELF", "BOOKCASE", "SHELF", "KE" }))
            return "KE";
        if (has(new[] { "TU", "CABINET", "CUPBOARD", "SIDEBOARD" }))  // sau các tủ chuyên
            return "TU";
        if (has(new[] { "PIANO", "DAN" }))
            return "PIANO";
        if (has(new[] { "REM", "CURTAIN", "CUA", "DOOR", "WINDOW" }))
            return "-";                        // cửa/rèm: bỏ qua
        // When no name rule matches, a layer word such as NOITHAT or FURN, or the whole word NT or
        // TB, marks the block as unrecognised furniture; otherwise "" means it is not furniture.
        var lw = Words(layer);                 // lớp nội thất chung
        string lj = string.Concat(lw);
        if (lj.Contains("NOITHAT") || lj.Contains("THIETBI")
            || lj.Contains("FURN") || lj.Contains("EQUIP")
            || lw.Contains("NT") || lw.Contains("TB"))
            return "KHAC";                      // nội thất không nhận dạng
        return "";
    }
}
