/*
 * Resolves door and window openings against an optional library of opening models, and falls back
 * to fixed per-kind rules for leaf counts, width ranges, heights, sills, titles and block names
 * when no model matches. It also locates the host wall of an opening on a built floor and fits the
 * opening into that wall's clear span. It adds missing room doors to free layouts, and suggests,
 * saves and parses section cut lines that keep clear of walls and pass through stair flights. Each
 * model-aware overload calls OpenModel first and hands the same inputs to the kind-only overload
 * when that returns null. FreeFrom turns a generated plan into a free layout of boxes and free
 * openings, merging touching stair cells and linking boxes of the linked kinds across floors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace TorvoLia;

public static partial class PlanGen
{
    /// <summary>
    /// True for a null plan, and for any floor that is flagged Broken, has a note starting with
    /// "LỖI", or holds a cell of kind "TRONG".
    /// </summary>
    public static bool EditHasErrors(PgPlan p) => p == null || p.Floors.Any(f => f.Broken
        || f.Notes.Any(nt => nt.StartsWith("LỖI"))
        || f.Cells.Any(c => c.Kind == "TRONG"));

    // Khai báo nhanh 1 loại trong bibliothèque.
    static PgOpenModel OM(string code, string title, bool win, string block, int[] lv,
        string[] st, double[] def, double[] mn, double[] mx, double h, double sill, string style)
        => new() { Code = code, Title = title, Window = win, Block = block, Leaves = lv, States = st,
            Def = def, Min = mn, Max = mx, H = h, Sill = sill, Style = style };

    /// <summary>
    /// Because &amp;&amp; binds tighter than ?:, each width test applies only to its own kind test:
    /// "SO" from 600 to VWcrD gives "TCD", "CUACHINH" or "CUABC" from 1200 to 2400 gives "TCDD",
    /// and anything else gives null.
    /// </summary>
    public static string VillaModel(PgOpen q)
        => q.Kind == "SO" && q.Width is >= 600 and <= VWcrD ? "TCD" :
           q.Kind is "CUACHINH" or "CUABC" && q.Width is >= 1200 and <= 2400 ? "TCDD" : null;

    /// <summary>
    /// Returns null for an empty code, an unknown code, or a model whose Window flag disagrees with
    /// the kind, so a door model code left on a window falls back to the kind rules.
    /// </summary>
    public static PgOpenModel OpenModel(string kind, string code)
    {
        if (string.IsNullOrEmpty(code)) return null;
        var m = OpenModels.FirstOrDefault(x => x.Code == code);
        return m != null && m.Window == IsWindow(kind) ? m : null;
    }

    /// <summary>
    /// Keeps the library order and filters only on the window/door class that IsWindow gives for
    /// the kind.
    /// </summary>
    public static List<PgOpenModel> OpenModelsFor(string kind)
    {
        bool w = IsWindow(kind);
        return OpenModels.Where(m => m.Window == w).ToList();
    }

    /// <summary>
    /// Rows of FreeOpenModules are string arrays keyed by element 0, and element 5 holds the model
    /// code; a missing row or one shorter than six elements gives an empty string.
    /// </summary>
    public static string OpenModuleModel(string code)
    {
        var m = FreeOpenModules.FirstOrDefault(q => q[0] == code);
        return m == null || m.Length <= 5 ? "" : m[5];
    }

    /// <summary>
    /// Clamps the index into the array, so a short per-leaf table repeats its last entry, and a
    /// null or empty table gives 0. Example: {900, 1400} with i = 5 gives 1400.
    /// </summary>
    static double OmPick(double[] a, int i)
        => a == null || a.Length == 0 ? 0 : a[Math.Max(0, Math.Min(i, a.Length - 1))];

    /// <summary>
    /// A leaf count that the model does not list maps to index 0, so the per-leaf tables then use
    /// their first entry.
    /// </summary>
    static int OmIdx(PgOpenModel m, int n)
    {
        int i = Array.IndexOf(m.Leaves, n);
        return i < 0 ? 0 : i;
    }

    public static int OpenLeaves(PgOpen q) => OpenLeaves(q.Kind, q.Width, q.Leaves, q.Model);

    // Khi có bibliothèque, giá trị hợp lệ bị khống chế theo từng mẫu; ngược lại giữ
    // chính xác hành vi cũ dựa trên OpenLeaves(kind,width).
    public static int OpenLeaves(string kind, double w, int leaves, string model)
    {
        // With a model, only the leaf counts it lists are accepted; without one, the kind-only
        // rules decide.
        var m = OpenModel(kind, model);
        if (m == null) return OpenLeaves(kind, w, leaves);
        if (m.Leaves.Length == 0) return 0;
        if (m.Leaves.Contains(leaves)) return leaves;
        // For a count the model does not list, picks the leaf count whose default width is nearest
        // w, and a tie keeps the earlier one. Example: Leaves {1,2}, Def {900,1600}, w 1400: the
        // gaps are 500 and 200, so the result is 2.
        int best = 0;
        for (int i = 1; i < m.Leaves.Length; i++)
            if (Math.Abs(OmPick(m.Def, i) - w) < Math.Abs(OmPick(m.Def, best) - w)) best = i;
        return m.Leaves[best];
    }

    public static int[] OpenLeafChoices(string kind, string model)
    {
        var m = OpenModel(kind, model);
        return m != null ? m.Leaves : OpenLeafChoices(kind);
    }

    public static void OpenWidthRange(string kind, int n, string model, out double min, out double max, out double def)
    {
        // Per-leaf tables are read at the position of n in the model's Leaves list, and an
        // unlisted n reads the first entry.
        var m = OpenModel(kind, model);
        if (m == null) { OpenWidthRange(kind, n, out min, out max, out def); return; }
        int i = OmIdx(m, n);
        min = OmPick(m.Min, i); max = OmPick(m.Max, i); def = OmPick(m.Def, i);
    }

    public static string OpenBlock(PgOpen q, out string key, out string state)
    {
        var m = OpenModel(q.Kind, q.Model);
        // The fallback path always reports this default state; the model path overwrites it below.
        state = "Mặt bằng";
        if (m == null) return OpenBlock(q.Kind, q.Width, q.Leaves, out key);
        key = m.Window ? "window" : "door";
        int n = OpenLeaves(q);
        // The state is chosen at the same index as the leaf count and is clamped to the last
        // state, so a model may list fewer states than leaf counts.
        state = m.States[Math.Min(OmIdx(m, n), m.States.Length - 1)];
        // Replaces the "{n}" placeholder with the resolved leaf count, formatted with the
        // invariant culture.
        return m.Block.Replace("{n}", n.ToString(CultureInfo.InvariantCulture));
    }

    public static string OpenStyle(PgOpen q)
    {
        var m = OpenModel(q.Kind, q.Model);
        // Without a model, only "CUON" draws as "roll" and every other kind draws as "swing".
        return m == null ? (q.Kind == "CUON" ? "roll" : "swing") : m.Style;
    }

    public static bool OpenPanels(PgOpen q)
    {
        string sty = OpenStyle(q);
        // These three styles are the ones reported as panel styles; swing and roll styles return
        // false.
        return sty == "slide" || sty == "fold" || sty == "grille";
    }

    public static double FreeOpenDefH(string kind, string model)
    {
        var m = OpenModel(kind, model);
        return m != null ? m.H : FreeOpenDefH(kind);
    }

    public static double FreeOpenDefSill(string kind, string model)
    {
        var m = OpenModel(kind, model);
        // Door models always get sill 0, even if the model stores a sill value.
        return m == null ? FreeOpenDefSill(kind) : m.Window ? m.Sill : 0;
    }

    // Mặc định theo loại khi không chọn mẫu: như mẫu thư viện cùng loại (gỗ 2200, nhôm kính 2400,
    // cuốn 3000; cửa sổ 1400 bậu 900, cửa sổ WC lá sách 600 bậu 1500).
    public static double FreeOpenDefH(string kind) => kind switch
    {
        "CUON" => 3000, "SO" => 1400, "SOWC" => 600, "CUACHINH" or "CUABC" or "CUASAU" => 2400, _ => 2200
    };

    /// <summary>
    /// Only the two window kinds sit above the floor; every door kind gets sill 0.
    /// </summary>
    public static double FreeOpenDefSill(string kind) => kind == "SO" ? 900 : kind == "SOWC" ? 1500 : 0;

    /// <summary>
    /// An unknown kind is returned unchanged as its own name.
    /// </summary>
    public static string FreeOpenName(string kind) => kind switch
    {
        "CUA" => "Cửa đi 1 cánh", "CUA2" => "Cửa đi 2 cánh", "CUAWC" => "Cửa WC",
        "CUACHINH" => "Cửa chính nhôm kính", "CUABC" => "Cửa ban công",
        "CUASAU" => "Cửa nhôm kính 1 cánh", "CUON" => "Cửa cuốn",
        "SO" => "Cửa sổ", "SOWC" => "Cửa sổ WC", "CUATM" => "Cửa thang máy", _ => kind
    };

    public static string FreeOpenTitle(PgOpen q)
    {
        var m = OpenModel(q.Kind, q.Model);
        // Leaf count and block name go through the model path, so the title matches what OpenBlock
        // draws.
        if (m == null) return FreeOpenTitle(q.Kind, q.Width, q.Leaves);
        int n = OpenLeaves(q);
        var block = OpenBlock(q, out _, out var state);
        // The count is appended only when the block name has no "{n}" placeholder and the model
        // offers several counts. Example: block "X", n 2 and a state containing "lệch" give "X 2
        // cánh lệch".
        if (!m.Block.Contains("{n}") && m.Leaves.Length > 1)
            return block + " " + n + " cánh" + (state.Contains("lệch") ? " lệch" : "");
        return block;
    }

    public static string FreeOpenTitle(string kind, double width, int leaves)
    {
        int n = OpenLeaves(kind, width, leaves);
        switch (kind)
        {
            // The three-leaf suffix matches OpenBlock, where a wood door kind with three leaves is
            // drawn as aluminium glass.
            case "CUA": case "CUA2": return "Cửa đi " + n + " cánh" + (n == 3 ? " (nhôm kính)" : "");
            case "CUACHINH": return "Cửa chính nhôm kính " + n + " cánh";
            case "CUABC": return "Cửa ban công " + n + " cánh";
            case "CUAWC": return n == 1 ? "Cửa WC" : "Cửa WC " + n + " cánh";
            case "CUASAU": return "Cửa nhôm kính " + n + " cánh";
            case "SO": return "Cửa sổ " + n + " cánh";
            case "SOWC": return n == 1 ? "Cửa sổ WC" : "Cửa sổ WC " + n + " cánh";
            default: return FreeOpenName(kind);
        }
    }

    /// <summary>
    /// Only "SO" and "SOWC" count as windows; every other kind, including unknown ones, is treated
    /// as a door.
    /// </summary>
    public static bool IsWindow(string kind) => kind == "SO" || kind == "SOWC";
    static bool WoodDoor(string kind) => kind == "CUA" || kind == "CUA2";

    public static int OpenLeaves(string kind, double w, int leaves)
    {
        // Roller and lift doors have no leaves, so their count is always 0.
        if (kind == "CUON" || kind == "CUATM") return 0;
        // A requested count is kept only if it lies in 1..4 and the kind allows it; otherwise the
        // count comes from kind and width.
        if (leaves >= 1 && leaves <= 4 && OpenLeafChoices(kind).Contains(leaves)) return leaves;
        switch (kind)
        {
            case "CUA": case "CUAWC": case "CUASAU": case "SOWC": return 1;
            case "CUA2": return 2;
            // Example: a "CUABC" 2000 wide gives 2 leaves, 2800 gives 4 and 900 gives 1.
            case "CUABC": case "CUACHINH": return w >= 2800 ? 4 : w >= 1000 ? 2 : 1;
            // Example: "SO" 1800 wide gives 4 leaves, 700 gives 1, and anything from 800 up to
            // 1799 gives 2.
            case "SO": return w >= 1800 ? 4 : w < 800 ? 1 : 2;
            default: return 1;
        }
    }

    public static int[] OpenLeafChoices(string kind)
    {
        // A new array is built on every call.
        if (kind == "CUON" || kind == "CUATM") return Array.Empty<int>();
        if (kind == "SOWC") return new[] { 1, 2 };
        return new[] { 1, 2, 3, 4 };
    }

    public static string OpenBlock(string kind, double w, int leaves, out string key)
    {
        key = IsWindow(kind) ? "window" : "door";
        int n = OpenLeaves(kind, w, leaves);
        if (kind == "CUON") return "Cửa cuốn";
        // A lift door, or any kind that resolves to no leaves, has no block name and returns null.
        if (kind == "CUATM" || n <= 0) return null;
        if (IsWindow(kind)) return "Cửa sổ nhôm kính " + n + " cánh";
        // A wood door kind with three leaves falls through to the aluminium glass name.
        if (WoodDoor(kind) && n != 3) return "Cửa đi gỗ " + n + " cánh";
        return "Cửa đi nhôm kính " + n + " cánh";
    }

    public static void OpenWidthRange(string kind, int n, out double min, out double max, out double def)
    {
        // These defaults are used as they stand for a kind that reaches none of the branches
        // below.
        min = 400; max = 6000; def = 900;
        if (kind == "CUON") { min = 1200; max = 6000; def = 3000; return; }
        // Leaf counts outside 1..4 are treated as one leaf before the tables are indexed.
        if (n < 1 || n > 4) n = 1;
        if (IsWindow(kind))
        {
            // The tables are indexed by leaf count minus one. Example: a two-leaf window gets
            // 800..2000, default 1200.
            min = new double[] { 400, 800, 1200, 1600 }[n - 1];
            max = new double[] { 1200, 2000, 3000, 4000 }[n - 1];
            def = new double[] { 700, 1200, 1800, 2400 }[n - 1];
        }
        else if (WoodDoor(kind) && n != 3)
        {
            // The third entries are 0 but never read, because three-leaf wood doors go to the else
            // branch.
            min = new double[] { 700, 1200, 0, 1800 }[n - 1];
            max = new double[] { 1200, 2000, 0, 3600 }[n - 1];
            def = new double[] { 900, 1400, 0, 2400 }[n - 1];
        }
        else
        {
            min = new double[] { 600, 1000, 1500, 2000 }[n - 1];
            max = new double[] { 3000, 3600, 4500, 5400 }[n - 1];
            def = new double[] { 900, 1400, 2100, 2800 }[n - 1];
        }
    }

    public static int OpenModuleLeaves(string code)
    {
        var m = FreeOpenModules.FirstOrDefault(q => q[0] == code);
        // Element 4 of the module row holds the leaf count; a missing row, a short row or a
        // non-integer value gives 0.
        return m == null || m.Length <= 4 || !int.TryParse(m[4], out int n) ? 0 : n;
    }

    /// <summary>
    /// Builds one triple per swinging leaf: the start offset from the opening centre along the
    /// wall, the leaf length, and the sign (+1 or −1) of the direction the leaf runs from that
    /// start.
    /// </summary>
    public static List<double[]> OpenLeafSegs(PgOpen q)
    {
        var segs = new List<double[]>();
        if (IsWindow(q.Kind)) return segs;
        string sty = OpenStyle(q);
        // Windows and sliding, folding, grille or roll styles have no swing leaves, so they return
        // an empty list.
        if (sty != "swing" && sty != "swing2l" && sty != "glass") return segs;
        int n = OpenLeaves(q);
        double W = q.Width, hw = W / 2;
        // A positive Hinge puts the hinge side at the positive end; zero or negative puts it at
        // the negative end.
        int sgn = q.Hinge > 0 ? 1 : -1;
        OpenBlock(q, out _, out var within);
        // An unequal pair is used when the style asks for it or the model state contains "lệch".
        if (n == 2 && (sty == "swing2l" || within.Contains("lệch")))
        {
            // Cánh chính rộng 2/3, cánh phụ 1/3.
            segs.Add(new[] { sgn * hw, W * 2 / 3, -sgn });
            // Example: W 900 gives a 600 leaf starting at the hinge edge and a 300 leaf starting
            // at the opposite edge.
            segs.Add(new[] { -sgn * hw, W / 3, sgn });
            return segs;
        }
        // Equal pairs and four-leaf sets below start at both edges and ignore Hinge.
        if (n == 1) segs.Add(new[] { sgn * hw, W, -sgn });
        else if (n == 2) { segs.Add(new[] { -hw, W / 2, 1 }); segs.Add(new[] { hw, W / 2, -1 }); }
        else if (n == 3)
        {
            // Example: W 1200 with sgn 1 gives leaves from 600 and from 200, both running
            // negative, plus one from −600 running positive, three 400 leaves in all.
            segs.Add(new[] { sgn * hw, W / 3, -sgn });
            segs.Add(new[] { sgn * hw - sgn * W / 3, W / 3, -sgn });
            segs.Add(new[] { -sgn * hw, W / 3, sgn });
        }
        else if (n == 4)
        {
            segs.Add(new[] { -hw, W / 4, 1 }); segs.Add(new[] { -hw + W / 4, W / 4, 1 });
            segs.Add(new[] { hw, W / 4, -1 }); segs.Add(new[] { hw - W / 4, W / 4, -1 });
        }
        return segs;
    }

    public static bool FreeOpenSpan(PgFloor fl, PgOpen q, out double a0, out double a1)
    {
        a0 = a1 = 0;
        if (fl == null || q == null) return false;
        // Host candidates are walls that are not Low and share the opening's axis, nearest centre
        // line first; the opening must lie within the wall's length ±1 and within 150 of its
        // centre line.
        var host = fl.Walls
            .Where(z => !z.Low && z.AlongX == q.AlongX)
            .OrderBy(z => Math.Abs(q.AlongX ? (z.Y0 + z.Y1) / 2 - q.Y : (z.X0 + z.X1) / 2 - q.X))
            .FirstOrDefault(z => q.AlongX
                ? q.X >= z.X0 - 1 && q.X <= z.X1 + 1 && Math.Abs((z.Y0 + z.Y1) / 2 - q.Y) < 150
                : q.Y >= z.Y0 - 1 && q.Y <= z.Y1 + 1 && Math.Abs((z.X0 + z.X1) / 2 - q.X) < 150);
        if (host == null)
        {
            // If no wall qualifies, the wider 300 search of FreeWallAt is used, but the wall found
            // must still share the opening's axis.
            host = FreeWallAt(fl, q.X, q.Y, 300, out _, out _);
            if (host == null || host.AlongX != q.AlongX) return false;
        }
        bool ax = q.AlongX;
        double rc = ax ? q.X : q.Y;
        double rH0 = ax ? host.Y0 : host.X0, rH1 = ax ? host.Y1 : host.X1;
        a0 = ax ? host.X0 : host.Y0;
        a1 = ax ? host.X1 : host.Y1;
        // Each crossing wall that overlaps the host's thickness narrows the span: walls ending at
        // or before the opening centre raise a0, and walls starting at or after it lower a1.
        // Example: host 0..5000 with crossings at 1000..1100 and 3000..3100 and a door at 2000
        // gives 1100..3000.
        foreach (var c in fl.Walls)
        {
            if (c == host || c.AlongX == ax) continue;
            double cs = ax ? c.Y0 : c.X0;
            double ce = ax ? c.Y1 : c.X1;
            if (ce < rH0 - 1 || cs > rH1 + 1) continue;
            double os = ax ? c.X0 : c.Y0;
            double oe = ax ? c.X1 : c.Y1;
            if (oe <= rc + 1) a0 = Math.Max(a0, oe);
            else if (os >= rc - 1) a1 = Math.Min(a1, os);
        }
        return a1 > a0;
    }

    /// <summary>Kẹp cửa (tâm X, Y) vào khoảng thông thuỷ của tường chủ trên tầng đã dựng: hẹp lại
    /// nếu rộng hơn khoảng đó, dời tâm để cả cánh nằm trong; không thấy tường chủ thì để nguyên.</summary>
    public static void FreeOpenFit(PgFloor fl, PgFreeOpen q)
    {
        // Only position, axis and width feed the span search; kind and leaves play no part.
        if (!FreeOpenSpan(fl, new PgOpen { X = q.X, Y = q.Y, AlongX = q.AlongX, Width = q.Width }, out double a0, out double a1)) return;
        // Width is capped to the span and the centre is clamped so both halves fit. Example: span
        // 1100..3000 and width 800 at 2900 give centre 2600.
        double w = Math.Min(q.Width, a1 - a0), c = Math.Max(a0 + w / 2, Math.Min(a1 - w / 2, q.AlongX ? q.X : q.Y));
        q.Width = w;
        if (q.AlongX) q.X = c; else q.Y = c;
    }

    /// <summary>Cửa riêng cho từng phòng kín (mọi hộp không phải thang, thang máy, ô thông / lộ thiên
    /// hay ô gộp sinh hoạt) chưa có cửa trên cạnh: đặt giữa đoạn cạnh chung dài nhất với ô sinh hoạt
    /// kề bên (WC riêng thì với phòng ngủ), mở vào phòng. Chỉ chạy khi DoorVer còn 0 và bỏ qua tầng
    /// tự thiết kế; trả số cửa đã đặt.</summary>
    public static int FreeOwnDoors(PgFree f)
    {
        // Runs at most once per layout: DoorVer is set to 1 at the end, even when no door was
        // placed.
        if (f.DoorVer >= 1) return 0;
        int n = 0;
        foreach (var ff in f.Floors.Where(x => !x.NoAuto))
            foreach (var rm in ff.Boxes.Where(b => !b.IsStair && b.Kind != "TM" && b.Kind != "TRONG" && !FreeMergeKinds.Contains(b.Kind) && !OpenSky(b.Kind)).ToList())
            {
                // A room is skipped when any non-window opening lies within 150 of one of its
                // edges and strictly inside that edge's span. Doors added earlier in this loop
                // count too, so a door placed for one room can satisfy its neighbour.
                if (ff.Opens.Any(q => !q.Kind.StartsWith("SO") && (q.AlongX
                    ? (Math.Abs(q.Y - rm.Y0) < 150 || Math.Abs(q.Y - rm.Y1) < 150) && q.X > rm.X0 && q.X < rm.X1
                    : (Math.Abs(q.X - rm.X0) < 150 || Math.Abs(q.X - rm.X1) < 150) && q.Y > rm.Y0 && q.Y < rm.Y1))) continue;
                bool wc = rm.Kind == "WC" || rm.Kind == "WCR";
                // WC rooms get a 700 door and other rooms an 800 door.
                double w = wc ? 700 : 800;
                PgFreeOpen best = null; double bl = 0;
                // A room of kind "WCR" looks only for a neighbouring "PN" box; other rooms look
                // for the listed living and circulation kinds.
                foreach (var h in ff.Boxes.Where(b => b != rm && !b.IsStair && (rm.Kind == "WCR" ? b.Kind == "PN" : b.Kind is "HALL" or "COR" or "SHC" or "KHACH" or "ANBEP" or "AN" or "BEP")))
                {
                    // Cạnh chung dọc (hai hộp kề theo X) hoặc ngang (kề theo Y), đủ chỗ cho cánh và 2 × 100 khuôn.
                    bool side = Math.Abs(h.X1 - rm.X0) < 1 || Math.Abs(h.X0 - rm.X1) < 1, top = Math.Abs(h.Y1 - rm.Y0) < 1 || Math.Abs(h.Y0 - rm.Y1) < 1;
                    // The shared run is the overlap of the two boxes along the common edge; a side
                    // contact is tested before a top contact.
                    double a0 = side ? Math.Max(h.Y0, rm.Y0) : Math.Max(h.X0, rm.X0), a1 = side ? Math.Min(h.Y1, rm.Y1) : Math.Min(h.X1, rm.X1);
                    // The run must fit the door plus 2 × 100 of frame and be strictly longer than
                    // the best run so far. Example: an 800 door needs at least 1000.
                    if (!(side || top) || a1 - a0 < w + 200 || a1 - a0 <= bl) continue;
                    bl = a1 - a0;
                    // The door sits at the middle of the shared run on the room's edge, and Into
                    // points from the neighbour into the room.
                    best = side
                        ? new PgFreeOpen { Kind = wc ? "CUAWC" : "CUA", AlongX = false, X = Math.Abs(h.X1 - rm.X0) < 1 ? rm.X0 : rm.X1, Y = (a0 + a1) / 2, Width = w, Into = Math.Abs(h.X1 - rm.X0) < 1 ? 1 : -1, Hinge = 1 }
                        : new PgFreeOpen { Kind = wc ? "CUAWC" : "CUA", AlongX = true, X = (a0 + a1) / 2, Y = Math.Abs(h.Y1 - rm.Y0) < 1 ? rm.Y0 : rm.Y1, Width = w, Into = Math.Abs(h.Y1 - rm.Y0) < 1 ? 1 : -1, Hinge = 1 };
                }
                if (best != null) { ff.Opens.Add(best); n++; }
            }
        f.DoorVer = 1;
        return n;
    }

    /// <summary>
    /// Finds the nearest wall that is not Low, whose centre line lies within tol of the point and
    /// whose length covers the point ±100; on a tie the first wall found is kept.
    /// </summary>
    public static PgWall FreeWallAt(PgFloor fl, double x, double y, double tol,
        out double cx, out double cy)
    {
        // If no wall is found, cx and cy keep the input point.
        cx = x; cy = y;
        PgWall best = null;
        double bd = double.MaxValue;
        if (fl == null) return null;
        foreach (PgWall q in fl.Walls)
        {
            if (q.Low) continue;
            bool ax = q.AlongX;
            double c = ax ? (q.Y0 + q.Y1) / 2 : (q.X0 + q.X1) / 2;
            double d = Math.Abs((ax ? y : x) - c);
            double s0 = ax ? q.X0 : q.Y0, s1 = ax ? q.X1 : q.Y1;
            double sp = ax ? x : y;
            if (sp < s0 - 100 || sp > s1 + 100) continue;
            if (d >= bd || d > tol) continue;
            bd = d; best = q;
            // The output point is the input projected onto the wall's centre line and clamped to
            // the wall's length.
            cx = ax ? Math.Max(s0, Math.Min(s1, x)) : c;
            cy = ax ? c : Math.Max(s0, Math.Min(s1, y));
        }
        return best;
    }

    // khoảng trống nhỏ nhất từ 1 đường cắt tới tường
    public static double CutClear(PgPlan p, bool alongY, double pos)
    {
        // Returns 1e9 when the plan has no walls to measure against. Every floor is scanned, so a
        // wall on any floor limits the cut.
        double m = 1e9;
        if (p == null) return m;
        foreach (PgFloor fl in p.Floors)
            foreach (PgWall q in fl.Walls)
            {
                // Only walls whose AlongX differs from alongY are measured, using their extent on
                // the cut's coordinate axis; the gap is 0 when pos falls inside that extent.
                if (q.AlongX == alongY) continue;
                double s0 = alongY ? q.X0 : q.Y0, s1 = alongY ? q.X1 : q.Y1;
                double g = pos < s0 ? s0 - pos : pos > s1 ? pos - s1 : 0;
                if (g < m) m = g;
            }
        return m;
    }

    // Dời đường cắt ra khỏi mỏ tường (<0,1 m): tìm chỗ trống gần nhất
    public static double CutNudge(PgPlan p, bool alongY, double pos)
    {
        // A clearance of 100 or more needs no move. Otherwise positions are tried in steps of 10
        // out to 1500, the lower side first at each distance.
        if (p == null || CutClear(p, alongY, pos) >= 100) return pos;
        double off = alongY ? p.W : p.D, step = 10;
        for (double d = step, dMax = 1500; d <= dMax; d += step)
            foreach (double c in new[] { pos - d, pos + d })
            {
                // A candidate must lie strictly inside the plan and have at least 150 of
                // clearance; if none is found, the original pos is returned.
                if (c <= 0 || c >= off || CutClear(p, alongY, c) < 150) continue;
                return Math.Round(c / step) * step;
            }
        return pos;
    }

    // Đếm số nét thang mà đường cắt đi qua
    static int CutStairHits(PgStair s, bool alongY, double pos)
    {
        int n = 0;
        // Any exception from the stair drawing stops the count and keeps the tally so far.
        try
        {
            foreach (double[] L in StairLines(s, new List<double[]>()))
            {
                double a = alongY ? L[0] : L[1], b = alongY ? L[2] : L[3];
                // A line counts only when it reaches more than 1 past pos on both sides along the
                // cut's axis.
                if (Math.Min(a, b) < pos - 1 && Math.Max(a, b) > pos + 1) n++;
            }
        }
        catch { }
        return n;
    }

    // Chọn điểm ngắm đường cắt theo hàng bậc thang; thang kind 5/6 lấy giữa khoảng.
    static double CutStairAim(PgStair st, bool ay, double s0, double s1,
        out double lo, out double hi)
    {
        lo = s0; hi = s1;
        double mid = (s0 + s1) / 2;
        // With no stair, or stair kinds 5 and 6, the aim is the middle of the range, and lo and hi
        // stay at the range ends.
        if (st == null || st.Kind == 5 || st.Kind == 6) return mid;
        List<double[]> L;
        try { L = StairLines(st, new List<double[]>()); } catch { return mid; }
        // Expected line length is the flight width when it exceeds 300, otherwise 1000.
        double len = st.Flight > 300 ? st.Flight : 1000;
        var runs = new Dictionary<string, List<double[]>>(); // segment bậc theo hàng i
        var treads = new Dictionary<string, List<double>>();
        foreach (double[] q in L)
        {
            double dx = Math.Abs(q[2] - q[0]), dy = Math.Abs(q[3] - q[1]);
            double mx = Math.Max(dx, dy);
            // Only axis-aligned lines within 75 %–125 % of that length are kept. Example: for
            // 1000, lengths 750..1250 qualify.
            if (Math.Min(dx, dy) > 1 || mx < 0.75 * len || mx > 1.25 * len) continue;
            bool run = ay ? dy < 1 : dx < 1;
            double a0 = ay ? Math.Min(q[0], q[2]) : Math.Min(q[1], q[3]);
            double a1 = ay ? Math.Max(q[0], q[2]) : Math.Max(q[1], q[3]);
            // Lines lying across the cut are grouped by their rounded extent; the others are
            // grouped by rounded position and length, in steps of 50.
            string key = (run ? Math.Round(a0 / 50) + ":" + Math.Round(a1 / 50)
                              : Math.Round((ay ? Math.Min(q[1], q[3]) : Math.Min(q[0], q[2])) / 50) + ":" + Math.Round(mx / 50));
            if (run)
            {
                if (!runs.TryGetValue(key, out var g)) runs[key] = g = new List<double[]>();
                g.Add(new[] { a0, a1 });
            }
            else
            {
                if (!treads.TryGetValue(key, out var g)) treads[key] = g = new List<double>();
                g.Add(a0);
            }
        }
        // A group needs at least three lines to form a lane, and its extent is the average of its
        // members.
        List<double[]> lanes = runs.Values.Where(g => g.Count >= 3)
            .Select(g => new[] { g.Average(q => q[0]), g.Average(q => q[1]) }).ToList();
        if (lanes.Count > 0)
        {
            // Takes the lane whose centre is nearest mid (compared in steps of 50), and on a tie
            // the one with the lower start. Example: lane 1000..2000 gives lo 1150, hi 1850 and
            // aim 1500.
            var best = lanes.OrderBy(q => Math.Round(Math.Abs((q[0] + q[1]) / 2 - mid) / 50))
                .ThenBy(q => q[0]).First();
            lo = best[0] + Math.Min(150, (best[1] - best[0]) / 4);
            hi = best[1] - Math.Min(150, (best[1] - best[0]) / 4);
            return (best[0] + best[1]) / 2;
        }
        // Without lanes, the largest group of at least three other lines gives the range and its
        // middle.
        var rows = treads.Values.Where(g => g.Count >= 3).ToList();
        if (rows.Count > 0)
        {
            var row = rows.OrderByDescending(q => q.Count).First();
            lo = row.Min(); hi = row.Max();
            return (lo + hi) / 2;
        }
        return mid;
    }

    // Gợi ý vị trí đường cắt đủ khoảng trống, đi qua thang và tách nhau; từ 3 đường
    // trở lên thêm các đường cắt phụ ngoài vùng thang.
    public static List<PgCut> AutoCuts(PgPlan p, int n)
    {
        var o = new List<PgCut>();
        if (p == null || p.Floors.Count == 0) return o;
        // Between one and four cuts are produced.
        n = Math.Max(1, Math.Min(4, n));
        // The stair is taken from floor 1 when there are more than two floors, otherwise from
        // floor 0, and then from the first floor that has one.
        int li = p.Floors.Count > 2 ? 1 : 0;
        PgStair st = p.Floors[li].Stair ?? p.Floors.Select(f => f.Stair).FirstOrDefault(s => s != null);
        // Scans lo..hi in steps of MissTerr, then the whole plan inside a 60 margin if nothing
        // qualified. Lower cost wins: 0.3 × distance from the target, plus 2 × any clearance
        // shortfall below 400, plus 3000 − distance for each same-axis cut within 1200, minus 60
        // per stair line crossed (at most 12). Example: 200 from target with 300 clearance costs
        // 260.
        Func<bool, double, double, double, bool, double> pick = (ay, lo, hi, t, viaStair) =>
        {
            double off = ay ? p.W : p.D;
            double bc = double.MaxValue, tg = t;
            for (int pass = 0; pass < 2 && bc == double.MaxValue; pass++)
            {
                double a = pass == 0 ? Math.Max(60, lo) : 60;
                double b = pass == 0 ? Math.Min(off - 60, hi) : off - 60;
                for (double c = a; c <= b; c += MissTerr)
                {
                    double cl = CutClear(p, ay, c);
                    if (cl < 150) continue; // chỗ nghẹn dưới 0,15 m
                    double d = Math.Abs(c - t) * 0.3 + (cl < 400 ? (400 - cl) * 2 : 0);
                    foreach (var q in o)
                        if (q.AlongY == ay && Math.Abs(q.Pos - c) < 1200) d += 3000 - Math.Abs(q.Pos - c);
                    if (viaStair && st != null) d -= Math.Min(12, CutStairHits(st, ay, c)) * 60;
                    if (d < bc) { bc = d; tg = c; }
                }
            }
            // If no position qualifies in either pass, the target itself is returned, rounded to
            // 10.
            return Math.Round(tg / 10) * 10;
        };
        // Without a stair, the bands default to 30–70 % of W and 40–60 % of D.
        double tlx = st != null ? st.X0 : p.W * 0.3, brx = st != null ? st.X1 : p.W * 0.7;
        double tay = st != null ? st.Y0 : p.D * 0.4, bry = st != null ? st.Y1 : p.D * 0.6;
        double lo1, hi1, mid1 = CutStairAim(st, true, tlx, brx, out lo1, out hi1);
        double pa = pick(true, lo1, hi1, mid1, true);
        // Look is 1 when the cut lies in the lower half of the plan and −1 otherwise.
        o.Add(new PgCut { Name = "A", AlongY = true, Pos = pa, Look = pa < p.W / 2 ? 1 : -1 });
        if (n >= 2)
        {
            double lo2, hi2, mid2 = CutStairAim(st, false, tay, bry, out lo2, out hi2);
            double pb = pick(false, lo2, hi2, mid2, true);
            o.Add(new PgCut { Name = "B", AlongY = false, Pos = pb, Look = pb < p.D / 2 ? 1 : -1 });
        }
        if (n >= 3) // cắt ngang phụ ngoài vùng thang, ở phía dài hơn
        {
            // Cut C goes on the larger side outside the stair band, with a 300 margin at each end.
            bool lower = tay >= p.D - bry;
            double ta = lower ? 0 : bry, tb = lower ? tay : p.D;
            double pc = pick(false, ta + 300, tb - 300, (ta + tb) / 2, false);
            o.Add(new PgCut { Name = "C", AlongY = false, Pos = pc, Look = pc < (tay + bry) / 2 ? 1 : -1 });
        }
        if (n >= 4) // cắt dọc phụ ngoài vùng thang
        {
            bool right = (tlx + brx) / 2 < p.W / 2;
            double ta = right ? brx : 0, tb = right ? p.W : tlx;
            // When the side away from the stair is narrower than 900, the half of the plan away
            // from cut A is used.
            if (tb - ta < 900) { ta = pa < p.W / 2 ? p.W / 2 : 0; tb = pa < p.W / 2 ? p.W : p.W / 2; }
            double pd = pick(true, ta + 200, tb - 200, (ta + tb) / 2, false);
            o.Add(new PgCut { Name = "D", AlongY = true, Pos = pd, Look = pd > pa ? -1 : 1 });
        }
        return o;
    }

    /// <summary>
    /// Each cut becomes "name,D|N,pos,look" with pos rounded, and cuts are joined with ";".
    /// Example: A along Y at 2345.6 with look −1 gives "A,D,2346,-1".
    /// </summary>
    public static string CutsSave(List<PgCut> cs)
        => string.Join(";", cs.Select(c => c.Name + "," + (c.AlongY ? "D" : "N") + ","
            + Math.Round(c.Pos).ToString(CultureInfo.InvariantCulture) + "," + c.Look));

    public static List<PgCut> CutsParse(string s)
    {
        var o = new List<PgCut>();
        foreach (string part in (s ?? "").Split(';'))
        {
            string[] b = part.Split(',');
            // Parts with fewer than four fields or a blank name are skipped, and extra fields are
            // ignored.
            if (b.Length < 4 || b[0].Trim() == "") continue;
            if (!double.TryParse(b[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double pos)) continue;
            // An unreadable look becomes 1, and any value is reduced to a sign of ±1.
            if (!int.TryParse(b[3], out int look)) look = 1;
            o.Add(new PgCut { Name = b[0].Trim(), AlongY = b[1].Trim() == "D", Pos = pos, Look = look < 0 ? -1 : 1 });
            // At most four cuts are read; later parts are dropped.
            if (o.Count >= 4) break;
        }
        return o;
    }

    public static string FreeName(string code)
    {
        // The lookup order decides which name wins when a code appears in several tables; codes in
        // none of them fall back to VnName.
        foreach (var q in FreeCutModules) if (q[0] == code) return q[1];
        foreach (var q in FreeOpenModules) if (q[0] == code) return q[1];
        foreach (var q in FreeModules) if (q[0] == code) return q[1];
        return VnName(code);
    }

    public static bool FreeLinked(string kind) => kind == "THANG" || kind == "TM" || kind == "GT";

    public static PgFree FreeNew(PgOpt o0)
    {
        // DoorVer starts at 1, so FreeOwnDoors does nothing for layouts created here; at least one
        // floor is always added.
        var o = new PgFree { O = o0.Clone(), DoorVer = 1 };
        for (int i = 0; i < Math.Max(1, o0.Levels.Count); i++) o.Floors.Add(new PgFreeFloor());
        return o;
    }

    /// <summary>Bố trí tự do từ một phương án máy: phương án vốn dựng từ hộp thì chép lại; không thì mỗi ô
    /// một hộp, các ô của một thang thành một hộp thang nối mọi tầng, cửa giữ nguyên chỗ.</summary>
    public static PgFree FreeFrom(PgPlan p, PgOpt o)
    {
        // A plan built from a free layout returns a copy of that layout.
        if (p?.Src is PgFree src) return src.Clone();
        var f = FreeNew(o);
        var link = new Dictionary<string, int>();
        // Only floors present in both the plan and the new layout are converted.
        for (int k = 0; k < Math.Min(p.Floors.Count, f.Floors.Count); k++)
        {
            var fl = p.Floors[k]; var ff = f.Floors[k];
            // The cells of one stair (flights and landing split in two) become one box around them.
            var cells = fl.Cells.Where(c => c.Kind != "THANG").ToList();
            var rest = fl.Cells.Where(c => c.Kind == "THANG").ToList();
            while (rest.Count > 0)
            {
                var g = new List<PgCell> { rest[0] }; rest.RemoveAt(0);
                // The group grows while it is being walked, so cells joined only through other
                // cells end up in the same group.
                for (int i = 0; i < g.Count; i++) foreach (var d in rest.Where(d => Touch(g[i], d)).ToList()) { g.Add(d); rest.Remove(d); }
                cells.Add(new PgCell("THANG", g.Min(c => c.X0), g.Min(c => c.Y0), g.Max(c => c.X1), g.Max(c => c.Y1)));
            }
            foreach (var c in cells)
            {
                var b = new PgBox { Id = f.Next++, Kind = c.Kind, X0 = c.X0, Y0 = c.Y0, X1 = c.X1, Y1 = c.Y1, Ext = c.Ext };
                // A custom name is kept only when it differs from the default name for the kind.
                if (c.Name != VnName(c.Kind)) b.Name = c.Name;
                if (c.Furn != null) b.Furn = c.Furn.Select(x => x.Clone()).ToList();
                // The floor's main stair is tried first, then the others; the first stair whose
                // rectangle overlaps the cell's rectangle is used.
                var st = b.IsStair ? fl.Stairs.Prepend(fl.Stair).FirstOrDefault(s => s != null && s.X0 < c.X1 && s.X1 > c.X0 && s.Y0 < c.Y1 && s.Y1 > c.Y0) : null;
                if (st != null)
                {
                    // PgStair.Dir 0 +x, 1 −x, 2 +y, 3 −y; SRot 0 west, 1 north, 2 east, 3 south.
                    b.SKind = st.Kind; b.STurn = st.Winders > 0 ? 1 : 0; b.SRot = st.Dir switch { 0 => 2, 1 => 0, 2 => 1, _ => 3 };
                    if (st.Flight > 0) b.SW = st.Flight;
                    if (st.Tread > 0) b.SB = st.Tread;
                    // Without a stored landing depth, the landing is the flight width but at least
                    // 900.
                    b.SGap = st.Gap; b.SLand = st.Land > 0 ? st.Land : Math.Max(b.SW, 900);
                }
                // The dictionary spans all floors, so every box of a linked kind points at the Id
                // of the first such box. Example: a first "THANG" box with Id 3 gives Link 3 to
                // all of them.
                if (FreeLinked(b.Kind)) { if (!link.ContainsKey(b.Kind)) link[b.Kind] = b.Id; b.Link = link[b.Kind]; }
                ff.Boxes.Add(b);
            }
            // Plan openings already carry the free kinds; a room door (no kind) opens into CB.
            foreach (var q in fl.Opens)
                ff.Opens.Add(new PgFreeOpen { Kind = q.Kind ?? (q.CB?.Kind is "WC" or "WCR" ? "CUAWC" : "CUA"), X = q.X, Y = q.Y, AlongX = q.AlongX, Width = q.Width,
                    Leaves = q.Leaves, Model = q.Model, Into = q.Into, Hinge = q.Hinge, Height = q.Height, Sill = q.Kind is "SO" or "SOWC" ? q.Sill : -1 });
        }
        return f;
    }
}
