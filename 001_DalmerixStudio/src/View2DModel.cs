/*
 * Builds the room fills and under-storey overlays that View2D draws, and hands both builders to
 * View2D through Install. Rooms reads every MText tagged KT_ROOM and follows its stored handle to
 * a boundary entity. It computes the area and box of that boundary, then colours the room by kind,
 * area bin or name according to View2D.RoomScheme. Legend groups those rooms by label. Unders
 * pairs storeys in elevation order. Both results are cached behind weak document references, so a
 * repeat call with unchanged keys returns the same list instance.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using SkiaSharp;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Tô màu phòng và hiện tầng bên dưới theo tầng — cắm vào <see cref="View2D"/> qua <see cref="Install"/>.</summary>
public static class View2DModel {
    /// <summary>
    /// Index order matters: KindOf returns these indices, KindCol uses the same order, and Rooms
    /// stores the index as the sort Order.
    /// </summary>
    public static readonly string[] Kinds = {
        "Phòng ngủ", "Khách, sinh hoạt", "Bếp, ăn", "Vệ sinh", "Phòng thờ", "Làm việc",
        "Giao thông", "Phụ trợ", "Ngoài trời", "Khác" };
    static readonly SKColor[] KindCol = {
        new(120,170,235), new(245,176,96), new(140,205,120), new(100,210,215), new(200,140,220),
        new(110,190,170), new(235,215,110), new(185,155,120), new(160,200,150), new(190,190,190) };
    /// <summary>
    /// Ascending thresholds in m². Five bounds give six bins, one for each AreaCol entry.
    /// </summary>
    public static readonly double[] AreaBins = { 6, 12, 20, 30, 50 };
    static readonly SKColor[] AreaCol = { new(150,205,240), new(120,200,170), new(185,220,110),
        new(245,210,100), new(245,160,90), new(230,105,95) };

    /// <summary>
    /// Overwrites whatever View2D.Rooms and View2D.Unders held before.
    /// </summary>
    public static void Install() {
        View2D.Rooms = Rooms;
        View2D.Unders = Unders;
    }

    /// <summary>Phân loại phòng theo tên (Tiếng Việt): chỉ số <see cref="Kinds"/>.</summary>
    public static int KindOf(string name) {
        // Padding with spaces lets a keyword match at the very start or end of the name as a whole
        // word.
        var n = " " + KtDoors.Norm(name ?? "") + " ";
        // Matches a keyword as a whole word or as the start of a word, so " WCX " matches "WC"
        // through " WC".
        bool H(params string[] ws) => ws.Any(w => n.Contains(" " + w + " ") || n.Contains(" " + w));
        // First hit wins, so a name whose normalized form holds both MASTER and WC returns 0, not
        // 3.
        if (H("NGU", "MASTER")) return 0;
        if (H("VE SINH", "WC", "TAM", "TOILET")) return 3;
        if (H("KHACH", "SINH HOAT", "SHC", "LIVING", "TIEP")) return 1;
        if (H("BEP", "AN ", "PHONG AN", "PANTRY") || n.Contains(" AN ")) return 2;
        if (H("THO")) return 4;
        if (H("LAM VIEC", "DOC SACH", "SACH", "VAN PHONG", "HOC")) return 5;
        if (H("THANG", "HANH LANG", "SANH", "LOBBY", "LOI DI")) return 6;
        if (H("KHO", "GIAT", "PHOI", "KY THUAT", "MAY")) return 7;
        if (H("BAN CONG", "LOGIA", "SAN", "GARA", "DE XE", "XE", "VUON", "THUONG", "TIEU CANH", "GIENG TROI", "LAY SANG", "HIEN")) return 8;
        return 9;
    }

    /// <summary>
    /// Clamps out-of-range kinds to the nearest end, e.g. -1 gives 0 and 42 gives 9.
    /// </summary>
    public static SKColor ColorOf(int kind) => KindCol[Math.Max(0, Math.Min(KindCol.Length - 1, kind))];
    /// <summary>Nhãn của nhóm diện tích <paramref name="i"/>: 0 "&lt;B₀", k "B_{k-1}–Bₖ", cuối "≥B_last" (B₀ = <see cref="AreaBins"/>[0]).</summary>
    public static string AreaLabel(int i) {
        // Invariant culture fixes the decimal separator; "0.#" keeps at most one decimal.
        string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
        if (i == 0) return "< " + F(AreaBins[0]) + " m²";
        if (i < AreaBins.Length) return F(AreaBins[i - 1]) + " – " + F(AreaBins[i]) + " m²";
        return "≥ " + F(AreaBins[^1]) + " m²";
    }
    /// <summary>
    /// Counts the thresholds at or below m2. 15 passes 6 and 12, giving bin 2 ("12 – 20 m²");
    /// exactly 6 gives 1; 50 or more gives 5.
    /// </summary>
    public static int AreaBin(double m2) { int i = 0; while (i < AreaBins.Length && m2 >= AreaBins[i]) i++; return i; }

    /// <summary>Màu ổn định cho giá trị tên tự do (NAME): xoay vòng bánh xe màu.</summary>
    public static SKColor NameColor(int i) => SKColor.FromHsl((float)(i * 137.508 % 360), 58, 68);

    /// <summary>
    /// -1 means nothing is cached yet. These hold the scene version and scheme that rList was built
    /// for.
    /// </summary>
    static int rVer = -1, rSch = -1;
    static WeakReference<CadDocument> rDoc, uDoc; // ghi nhớ tham chiếu, không giữ tài liệu
    static List<View2D.RoomFillItem> rList; static List<View2D.UnderItem> uList; static Project uPrj;

    static bool Same(WeakReference<CadDocument> w, CadDocument d) => w != null && w.TryGetTarget(out var t) && ReferenceEquals(t, d);

    public static List<View2D.RoomFillItem> Rooms(Scene s) {
        var doc = s?.ModelDoc;
        if (doc == null) return null;
        // Reuses rList only for the same document instance, scene version and colour scheme.
        if (Same(rDoc, doc) && rVer == s!.Version && rSch == View2D.RoomScheme && rList != null) return rList;
        var res = new List<View2D.RoomFillItem>();
        foreach (var e in doc.Entities) {
            if (e is not MText mt || !Kx.Has(mt, "KT_ROOM")) continue;
            var lw = Kx.Handle(mt, "KT_ROOM");
            // Skips a zero handle, an unresolved handle, a non-entity, or an entity detached from
            // a document.
            if (lw == 0 || !doc.TryGetCadObject(lw, out CadObject ach) || ach is not Entity poly || poly.Document == null) continue;
            List<double[]> loops;
            // A failing boundary drops only that room, not the whole list.
            try { loops = KtFloor.Loops(poly); } catch { continue; }
            // The first loop is the outline and needs at least three x,y pairs.
            if (loops == null || loops.Count == 0 || loops[0].Length < 6) continue;
            var vals = Kx.Values(mt, "KT_ROOM").OfType<string>().ToList();
            // The room name is the second string value of the KT_ROOM data, or empty when there
            // are fewer values.
            string name = vals.Count >= 2 ? vals[1] : "";
            int kind = KindOf(name);
            double area = 0, x0 = 1e300, y0 = 1e300, x1 = -1e300, y1 = -1e300;
            for (int t = 0; t < loops.Count; t++) {
                var p = loops[t]; double a = 0;
                for (int i = 0; i + 1 < p.Length; i += 2) {
                    // Wraps j to 0 so the shoelace sum closes the polygon. p holds flat x,y pairs.
                    int j = (i + 2) % p.Length;
                    a += p[i] * p[j + 1] - p[j] * p[i + 1];
                    if (t == 0) { x0 = Math.Min(x0, p[i]); x1 = Math.Max(x1, p[i]); y0 = Math.Min(y0, p[i + 1]); y1 = Math.Max(y1, p[i + 1]); }
                }
                // The outline adds and the other loops subtract as holes, with Abs making winding
                // irrelevant. A 10000×5000 outline with a 2000×1000 hole gives 48,000,000, which
                // becomes 48 after the /1e6 below.
                area += (t == 0 ? 1 : -1) * Math.Abs(a) / 2;
            }
            res.Add(new View2D.RoomFillItem { Loops = loops, Color = ColorOf(kind), Kind = Kinds[kind], Order = kind,
                Area = Math.Max(0, area) / 1e6, Box = new[] { x0, y0, x1, y1 } });
            // Scheme 2 groups by the name with runs of spaces and tabs collapsed.
            if (View2D.RoomScheme == 2) res[^1].Kind = string.Join(" ", (name ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }
        if (View2D.RoomScheme == 1)
            foreach (var r in res) { int i = AreaBin(r.Area); r.Kind = AreaLabel(i); r.Order = i; r.Color = AreaCol[i]; }
        else if (View2D.RoomScheme == 2) {
            // Distinct keeps the first-seen spelling among case variants, and the sorted index
            // becomes both Order and colour.
            var names = res.Select(r => r.Kind.Length == 0 ? "(không tên)" : r.Kind).Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
            foreach (var r in res) {
                if (r.Kind.Length == 0) r.Kind = "(không tên)";
                int i = names.FindIndex(n => string.Equals(n, r.Kind, StringComparison.CurrentCultureIgnoreCase));
                // Rewriting Kind to names[i] merges case variants into one legend group.
                r.Kind = names[i]; r.Order = i; r.Color = NameColor(i);
            }
        }
        rDoc = new WeakReference<CadDocument>(doc); rVer = s.Version; rSch = View2D.RoomScheme; rList = res;
        return res;
    }

    /// <summary>Chú giải: (tên nhóm, màu, số phòng, tổng m²), sắp theo thứ tự nhóm.</summary>
    public static List<Tuple<string, SKColor, int, double>> Legend(Scene s) {
        var rs = Rooms(s); var res = new List<Tuple<string, SKColor, int, double>>();
        if (rs == null) return res;
        // Group colour comes from the group's first room.
        foreach (var g in rs.GroupBy(r => r.Kind).OrderBy(g => g.First().Order))
            res.Add(Tuple.Create(g.Key, g.First().Color, g.Count(), g.Sum(r => r.Area)));
        return res;
    }

    public static List<View2D.UnderItem> Unders(Scene s) {
        var doc = s?.ModelDoc;
        if (doc == null) return null;
        var p = KcMembers.ProjectOf(doc);
        if (Same(uDoc, doc) && p == uPrj && uList != null) return uList;
        var res = new List<View2D.UnderItem>();
        if (p != null) {
            // Storeys with a region, sorted by ascending elevation. n storeys give n-1 items, and
            // the list is empty below two storeys or with no project.
            var all = Storeys.Get(p).Where(t => t.HasRegion).OrderBy(t => t.Elev).ToList();
            for (int k = 1; k < all.Count; k++) {
                var hi = all[k - 1]; var lo = all[k];
                // Box is storey k, Src is storey k-1 (next lower elevation), and Dx/Dy is the
                // shift between their origins.
                res.Add(new View2D.UnderItem { Box = new[] { lo.X0, lo.Y0, lo.X1, lo.Y1 }, Src = new[] { hi.X0, hi.Y0, hi.X1, hi.Y1 },
                    Dx = lo.Ox - hi.Ox, Dy = lo.Oy - hi.Oy });
            }
        }
        // An empty result is cached too, keyed by document and project instance.
        uDoc = new WeakReference<CadDocument>(doc); uPrj = p; uList = res;
        return res;
    }
}
