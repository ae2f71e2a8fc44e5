using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Storey = TorvoLia.Storey;

namespace Dalmerix.Studio;

// ===================================================================================
// BẢNG THỐNG KÊ TỰ CẬP NHẬT BÁM MÔ HÌNH
// -----------------------------------------------------------------------------------
//   • Bảng đánh dấu AUTO (XData loại bảng: [ver, scale, "AUTO", hash]) được dựng lại từ
//     mô hình khi có đối tượng liên quan bị đổi; bảng mới chèn ĐÚNG CHỖ bảng cũ, giữ
//     layer, phạm vi (KTCounts) và trạng thái chọn.
//   • Bảng không có chữ "AUTO" thì không đụng tới.
//   • Nội dung không đổi (hash ô trùng) → giữ nguyên bảng.
// ===================================================================================
public static class KtSchedules
{
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    public const string FurnTag = "KT_FURNSCHED", DoorTag = "KT_DOORSCHEDULE", Auto = "AUTO";
    public const string FurnTitle = "BẢNG THỐNG KÊ NỘI THẤT", DoorTitle = "THỐNG KÊ CỬA";

    // ─── CÁC LOẠI BẢNG PHÒNG TỰ BÁM ───
    public const string RoomTag = "KT_ROOMTABLE", FloorTag = "KT_FLOORTABLE", FinishTag = "KT_FINISHTABLE";
    public const string RoomTitle = "BẢNG DIỆN TÍCH PHÒNG (thông thủy)";
    public const string FloorTitle = "BẢNG THỐNG KÊ LÁT SÀN";
    public const string FinishTitle = "BẢNG HOÀN THIỆN PHÒNG";

    private static bool Roomish(Entity e)
    {
        // A deleted entity has no document, so its XData and layer are not checked; any MText,
        // polyline or hatch is assumed to affect room tables.
        if (e.Document == null)   // đối tượng đã xoá khỏi bản vẽ: chỉ xét theo kiểu
            return e is MText || e is LwPolyline || e is Hatch;
        if (e is MText && Kx.Has(e, "KT_ROOM")) return true;
        if (e.Layer != null && string.Equals(e.Layer.Name, "KT-BIEN-PHONG",
            StringComparison.OrdinalIgnoreCase)) return true;
        return e is Hatch || Kx.Has(e, "KT_FLOOR") || Kx.Has(e, "KT_CEIL");   // Hatch trần/sàn tay
    }

    // Loại bảng → builder + ô + tiêu đề. Mỗi bảng nhận loại đầu tiên có XData AUTO khớp.
    private static AutoKind[] kinds;
    /// <summary>
    /// Built lazily on first use, not under a lock.
    /// </summary>
    private static AutoKind[] Kinds => kinds ?? (kinds = MakeKinds());
    private static AutoKind[] MakeKinds() => new[]
    {
        new AutoKind { Tag = FurnTag, Title = FurnTitle, Headers = FurnHeaders,
            Widths = FurnWidths, Cells = FurnCells, Trigger = e => e is Insert },
        new AutoKind { Tag = DoorTag, Title = DoorTitle, Headers = DoorHeaders,
            Widths = DoorWidths, Cells = DoorCells, Trigger = e => e is Insert },
        new AutoKind { Tag = "KT_DOORTABLE", Title = "BẢNG THỐNG KÊ CỬA", Headers = ScriptCmds.DoorTableHeaders,
            Widths = ScriptCmds.DoorTableWidths, Cells = d => ScriptCmds.DoorTableCells(d, null, out _),
            Trigger = e => e is Insert },
        new AutoKind { Tag = RoomTag, Title = RoomTitle, Headers = KtTables.RoomHeaders,
            Widths = KtTables.RoomWidths, Cells = d => KtTables.RoomCells(d,
                d.Entities.OfType<MText>().Where(t => Kx.Has(t, "KT_ROOM")).ToList()),
            Trigger = Roomish },
        new AutoKind { Tag = FloorTag, Title = FloorTitle, Headers = KtTables.FloorHeaders,
            Widths = KtTables.FloorWidths, Cells = KtTables.FloorCells, Trigger = Roomish },
        new AutoKind { Tag = FinishTag, Title = FinishTitle, Headers = KtTables.FinishHeaders,
            Widths = KtTables.FinishWidths, Cells = KtTables.FinishCells, Trigger = Roomish },
        // BẢNG THỐNG KÊ THIẾT BỊ — tự bám đếm block TRONG PHẠM VI.
        new AutoKind { Tag = CountTag, Title = CountTitle, Headers = KtTables.CountHeaders,
            Widths = KtTables.CountWidths, CellsOf = CountScoped,
            Trigger = e => e is Insert && !(e is TableEntity) },
    };

    private sealed class AutoKind
    {
        public string Tag;
        public string Title;
        public string[] Headers;
        public double?[] Widths;
        public Func<CadDocument, List<string[]>> Cells;
        public Func<Entity, bool> Trigger;
        public Func<CadDocument, Insert, List<string[]>> CellsOf;
    }

    // ============================================================ BLOCK TRONG BẢN VẼ (chung)
    /// <summary>Tên block gốc của 1 Insert (khi gạch dynamic thì tên hiển thị `*Uxx` →
    /// ưu tiên Definition.Name để khớp danh sách phạm vi).</summary>
    public static string BlockNameOf(Insert ins)
    {
        // For a stretched dynamic block the insert points at an anonymous *U block, so the
        // definition name is preferred so that it matches scope name lists.
        var rec = DynBlock.Definition(ins);            // gạch giãn: tên ẩn danh `*Uxx`
        if (rec == null) return ins.Block?.Name ?? "";
        return rec.Name;
    }

    // ─── PHẠM VI (KTCounts): vùng kéo + danh sách tên block, giấu trong XData của bảng ───
    public const string CountTag = "KT_COUNTTABLE", CountScopeApp = "KT_COUNTSCOPE";
    public const string CountTitle = "BẢNG THỐNG KÊ THIẾT BỊ / BLOCK";

    public sealed class CountScope
    {
        public bool All;
        public double X0, Y0, X1, Y1;
        public List<string> Names = new();
    }

    public static void WriteScope(Entity t, CountScope sc)
    {
        // Layout is ["T", names…] for the whole drawing or ["V", X0, Y0, X1, Y1, names…] for a
        // window; ReadScope parses the same order.
        var vals = new List<object> { sc.All ? "T" : "V" };
        if (!sc.All) { vals.Add(sc.X0); vals.Add(sc.Y0); vals.Add(sc.X1); vals.Add(sc.Y1); }
        // Duplicate names are dropped before storing.
        vals.AddRange(sc.Names.Distinct().Cast<object>());
        Kx.Set(t, CountScopeApp, vals.ToArray());
    }

    public static CountScope? ReadScope(Entity t)
    {
        var vals = Kx.Values(t, CountScopeApp);
        if (vals.Count == 0) return null;
        var sc = new CountScope { All = Convert.ToString(vals[0], CI) == "T" };
        int k = 1;
        if (!sc.All)
        {
            // A bounded scope needs the flag plus four coordinates; fewer values mean the XData is
            // unreadable and the table is not rebuilt.
            if (vals.Count < 5) return null;
            sc.X0 = Convert.ToDouble(vals[1], CI); sc.Y0 = Convert.ToDouble(vals[2], CI);
            sc.X1 = Convert.ToDouble(vals[3], CI); sc.Y1 = Convert.ToDouble(vals[4], CI);
            k = 5;
        }
        while (k < vals.Count) { sc.Names.Add(Convert.ToString(vals[k], CI) ?? ""); k++; }
        return sc;
    }

    /// <summary>Block trong phạm vi (tên rỗng = tất cả) — TRỪ bảng, khung & block phụ trợ.</summary>
    public static List<Insert> CountIn(CadDocument doc, CountScope sc)
    {
        var set = new HashSet<string>(sc.Names, System.StringComparer.OrdinalIgnoreCase);
        var outL = new List<Insert>();
        foreach (var ins in doc.ModelSpace.Entities.OfType<Insert>())
        {
            if (ins is TableEntity || ins.Block == null) continue;
            if (Kx.Has(ins, "VNM_VIEW") || Kx.Has(ins, "LORLEFEN_LEGENDCOMP")) continue;
            // Any Insert carrying a schedule tag is a table or frame and is never counted, so a
            // count table does not count itself.
            if (Kinds.Any(k => Kx.Has(ins, k.Tag))) continue;          // bảng/khung = không đếm
            if (!sc.All)
            {
                // Bounds are inclusive and assume X0 ≤ X1 and Y0 ≤ Y1; with the order reversed
                // nothing passes.
                if (ins.InsertPoint.X < sc.X0 || ins.InsertPoint.X > sc.X1) continue;
                if (ins.InsertPoint.Y < sc.Y0 || ins.InsertPoint.Y > sc.Y1) continue;
            }
            // An empty name set means every block in range is counted.
            if (set.Count > 0 && !set.Contains(BlockNameOf(ins))) continue;
            outL.Add(ins);
        }
        return outL;
    }

    private static List<string[]>? CountScoped(CadDocument doc, Insert table)
    {
        var sc = ReadScope(table);
        return sc == null ? null : KtTables.CountCells(CountIn(doc, sc).Cast<Entity>());
    }

    // ============================================================ NỘI THẤT
    public static readonly string[] FurnHeaders = { "STT", "TẦNG", "TÊN", "KIỂU", "KÍCH THƯỚC mm", "SỐ LƯỢNG" };
    public static readonly double?[] FurnWidths = { 6, 10, 30, 24, 18, 12 };

    /// <summary>Khung Nội thất (KT-Furniture).</summary>
    public static bool IsFurniture(Insert? ins)
    {
        if (ins == null || ins.Block == null || Kx.Has(ins, "KT_OPENING")
            || Kx.Has(ins, "VNM_VIEW") || ins is TableEntity
            || Kx.Has(ins, "LORLEFEN_LEGENDCOMP")) return false;
        if (ins.Layer != null && string.Equals(ins.Layer.Name, "KT-NOITHAT", StringComparison.OrdinalIgnoreCase))
            return true;
        try { return KtFurn3D.MatchOf(ins) != null; } catch { return false; }
    }

    /// <summary>Loại = chọn Visibility / State Lookup (vd Mặt bằng 2 tầng).</summary>
    internal static string KindOf(Insert ins) => Kind(ins);

    private static string Kind(Insert ins)
    {
        List<DynBlock.Prop> props;
        try { props = DynBlock.Props(ins); } catch { return "—"; }
        var parts = new List<string>();
        foreach (var p in props)
            if (p.Kind == DynBlock.PropKind.Visibility || p.Kind == DynBlock.PropKind.Lookup)
                if (!string.IsNullOrWhiteSpace(p.State))
                {
                    var s = p.State.Trim();
                    // The prefix is cut by the length of "Mặt bằng" on the raw state; the Min
                    // guard stops Substring throwing on a shorter string.
                    if (KtFurn3D.Key(s).StartsWith("matbang"))     // bỏ tiền tố "Mặt bằng"
                        s = s.Substring(Math.Min(s.Length, "Mặt bằng".Length)).Trim(' ', '-', '+', '–');
                    if (s.Length > 0) parts.Add(s);
                }
        return parts.Count > 0 ? string.Join(", ", parts) : "—";
    }

    private static string Size(Insert ins)
    {
        var plan = KtFurn3D.PlanBox(ins);
        if (plan == null) return "";
        // Plan size is scaled by the absolute scale, so mirrored blocks still give positive sizes,
        // and it is rounded to the nearest 10 mm, e.g. 1234.6 → 1230.
        var w = Math.Round((plan[2] - plan[0]) * Math.Abs(ins.XScale) / 10) * 10;
        var d = Math.Round((plan[3] - plan[1]) * Math.Abs(ins.YScale) / 10) * 10;
        return w.ToString("0", CI) + " × " + d.ToString("0", CI);
    }

    public static List<string[]> FurnCells(CadDocument doc)
    {
        // ── TẦNG: các tầng có vùng, xét điểm chèn bằng Contains.
        List<Storey>? storeys = null;
        // If storey loading fails, the storey list stays null and every piece goes under an empty
        // storey name.
        try { storeys = TorvoLia.Storeys.Get(KcCad.Load(doc, null)).Where(t => t.HasRegion).ToList(); } catch { }

        // Gộp theo trường SẮP XẾP bao trùm: Tầng → Tên → Kiểu → KT (số lượng).
        var sums = new Dictionary<string, int>();
        var keyOf = new Dictionary<string, string[]>();
        var order = new Dictionary<string, int>();
        foreach (var e in doc.ModelSpace.Entities)
        {
            if (!(e is Insert ins) || !IsFurniture(ins)) continue;
            int ti = -1; string tName = "";
            if (storeys != null)
                for (int i = 0; i < storeys.Count; i++)
                    if (storeys[i].Contains(ins.InsertPoint.X, ins.InsertPoint.Y)) { ti = i; tName = storeys[i].Name; break; }
            var fam = KtFamily.InstanceOf(ins);
            string[] sortKey = fam != null
                ? new[] { tName, fam.Family, string.IsNullOrEmpty(fam.Type) ? "—" : fam.Type, Size(ins) }
                : new[] { tName, KtFurn3D.BlockName(ins) ?? "", Kind(ins), Size(ins) };
            // Key parts are joined with \x001 so that different storey/name/type/size splits
            // cannot collide.
            var key = string.Join("\x001", sortKey);
            sums[key] = sums.TryGetValue(key, out var c) ? c + 1 : 1;
            keyOf[key] = sortKey;
            order[key] = ti;
        }

        var cells = new List<string[]>();
        int stt = 0, total = 0;
        foreach (var key in sums.Keys
            .OrderBy(x => order[x] < 0 ? int.MaxValue : order[x])               // Tầng
            .ThenBy(x => keyOf[x][1], StringComparer.CurrentCulture)            // Tên
            .ThenBy(x => keyOf[x][2], StringComparer.CurrentCulture)            // Kiểu
            .ThenBy(x => keyOf[x][3], StringComparer.Ordinal))                  // Kích thước
        {
            var sk = keyOf[key];
            stt++; total += sums[key];
            cells.Add(new[] { stt.ToString(CI), sk[0], sk[1], sk[2], sk[3], sums[key].ToString(CI) });
        }
        // The total row is added only when at least one row exists, so an empty model gives an
        // empty list.
        if (stt > 0) cells.Add(new[] { "", "", "TỔNG CỘNG", "", "", total.ToString(CI) });
        return cells;
    }

    // ============================================================ CỬA
    public static readonly string[] DoorHeaders = { "MÃ", "LOẠI", "RỘNG mm", "CAO mm", "VẬT LIỆU", "SỐ LƯỢNG" };
    public static readonly double?[] DoorWidths = { 8, 10, 10, 10, 16, 10 };

    private static readonly Dictionary<string, string> DoorVi = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CUA DI"] = "Cửa đi", ["CUA SO"] = "Cửa sổ", ["NHOM KINH"] = "Nhôm kính", ["GO"] = "Gỗ",
        ["GO KINH"] = "Gỗ kính", ["NHUA LOI THEP"] = "Nhựa lõi thép", ["THEP"] = "Thép", ["KINH"] = "Kính",
        ["NHOM"] = "Nhôm", ["NHUA"] = "Nhựa", ["INOX"] = "Inox", ["SAT"] = "Sắt", ["LO MO"] = "Lỗ mở",
    };
    /// <summary>
    /// Null becomes an empty string; codes not in the table are shown unchanged.
    /// </summary>
    public static string DoorText(string? v) => string.IsNullOrEmpty(v) ? (v ?? "")
        : (DoorVi.TryGetValue(v.Trim(), out var x) ? x : v);   // mã không dấu → chữ hiển thị

    public static List<string[]> DoorCells(CadDocument doc)
    {
        var groups = new Dictionary<string, Tuple<List<object>, int>>();
        foreach (var ins in doc.Entities.OfType<Insert>())
        {
            var v = Kx.Values(ins, "KT_DOOR");        // [mã, rộng, cao, vật liệu, loại]
            // Only inserts with all five KT_DOOR values are counted; two doors are grouped when
            // all their values match as text.
            if (v.Count < 5) continue;
            var k = string.Join("|", v.Select(x => Convert.ToString(x, CI)));
            groups[k] = groups.TryGetValue(k, out var g)
                ? Tuple.Create(g.Item1, g.Item2 + 1) : Tuple.Create(v, 1);
        }
        // Ordinal ordering of the joined key keeps the row order stable, so the hash only changes
        // when the content does.
        return groups.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => new[]
        {
            Convert.ToString(kv.Value.Item1[0], CI) ?? "",
            DoorText(Convert.ToString(kv.Value.Item1[4], CI)),
            Convert.ToDouble(kv.Value.Item1[1], CI).ToString("0", CI),
            Convert.ToDouble(kv.Value.Item1[2], CI).ToString("0", CI),
            DoorText(Convert.ToString(kv.Value.Item1[3], CI)),
            kv.Value.Item2.ToString(CI),
        }).ToList();
    }

    // ============================================================ TIỆN ÍCH NÂNG DỰNG
    /// <summary>FNV-1a trên toàn bộ ô (có dấu phân cách ô và hàng).</summary>
    public static string Hash(List<string[]> cells)
    {
        // The two constants are the standard 64-bit FNV-1a offset basis and prime; arithmetic
        // wraps modulo 2^64 in the default unchecked context.
        ulong h = 14695981039346656037;
        foreach (var row in cells)
        {
            foreach (var s in row)
            {
                foreach (var bte in System.Text.Encoding.UTF8.GetBytes(s ?? ""))
                { h ^= bte; h *= 1099511628211; }
                // Mixing 31 after each cell and 30 after each row keeps cell and row boundaries in
                // the hash, so ["ab",""] and ["a","b"] hash differently.
                h ^= 31; h *= 1099511628211;
            }
            h ^= 30; h *= 1099511628211;
        }
        return h.ToString("x16");
    }

    public static void MarkAuto(Entity t, string tag, List<string[]> cells)
    {
        var v = Kx.Values(t, tag);                    // [ver, scale, ...]
        // The scale at index 1 is kept only when it is stored as a double; otherwise 0 is written,
        // and Follow then falls back to the drawing scale.
        double scale = v.Count >= 2 && v[1] is double d ? d : 0;
        Kx.Set(t, tag, "v1", scale, Auto, Hash(cells));
    }

    public static bool IsAuto(Entity t, string tag)
    {
        var v = Kx.Values(t, tag);
        // A table counts as AUTO only when it has at least the four values ver, scale, "AUTO",
        // hash.
        return v.Count >= 4 && Convert.ToString(v[2], CI) == Auto;
    }

    // ============================================================ BÁM MÔ HÌNH
    /// <summary>Với mỗi bảng AUTO trong ModelSpace: nếu có đối tượng bị đổi kích hoạt loại
    /// bảng đó và nội dung dựng từ mô hình khác hash đã lưu → dựng lại bảng tại đúng điểm
    /// chèn, giữ layer, phạm vi và trạng thái chọn (Delete + Add). Trả về số bảng đã cập nhật.</summary>
    public static int Follow(CadEditor ed, HashSet<Entity>? touched)
    {
        if (ed == null || touched == null || touched.Count == 0) return 0;
        var doc = ed.Doc;
        var AKT = new List<Tuple<Insert, AutoKind>>();
        foreach (var ins in doc.ModelSpace.Entities.OfType<Insert>())
        {
            foreach (var kd in Kinds)
                if (IsAuto(ins, kd.Tag)) { AKT.Add(Tuple.Create(ins, kd)); break; }
        }
        if (AKT.Count == 0) return 0;
        // Tables are compared by reference, so a rebuild that touches a table does not trigger
        // another rebuild of that same table.
        var tset = new HashSet<Entity>(AKT.Select(t => t.Item1), ReferenceEqualityComparer.Instance);  // đừng đệ quy do chính bảng
        // Deleted entities have no document, so the VNM_VIEW XData check runs only on entities
        // still in a drawing.
        var rest = touched.Where(e => !(e is TableEntity) && !tset.Contains(e)
                                      && !(e.Document != null && Kx.Has(e, "VNM_VIEW"))).ToList();
        if (rest.Count == 0) return 0;
        int done = 0;
        var pcache = new Dictionary<AutoKind, List<string[]>?>();   // bảng THÔ: builder 1 lần/bước
        foreach (var pr in AKT)
        {
            var ins = pr.Item1; var kind = pr.Item2;
            // A trigger that throws counts as a hit, so the table is rebuilt rather than left
            // stale.
            if (!rest.Any(e => { try { return kind.Trigger(e); } catch { return true; } })) continue;
            List<string[]>? cells;
            if (kind.CellsOf != null)                  // bảng tự bám PHẠM VI: builder theo khung
            {
                try { cells = kind.CellsOf(doc, ins); } catch { cells = null; }
                if (cells == null) continue;
            }
            else
            {
                if (!pcache.TryGetValue(kind, out cells))
                { try { cells = kind.Cells(doc); } catch { cells = null; } pcache[kind] = cells; }
                // Rebuilt cells are cached per kind, so the builder runs once per call even when
                // several tables share a kind; a failed build is cached as null and skipped for
                // every table of that kind.
                if (cells == null || (cells.Count == 0 && kind.CellsOf == null)) continue;
            }
            // A scoped count table with nothing in scope still gets one placeholder row whose last
            // cell is "0", so the table stays in place and its hash changes from the last
            // non-empty content.
            if (cells.Count == 0) cells = new List<string[]> { new[] { "", "(không còn block nào trong phạm vi)", "", "0" } };
            var m = Kx.Values(ins, kind.Tag);
            var oldHash = m.Count >= 4 ? Convert.ToString(m[3], CI) : "";
            // Equal hash means the rebuilt content matches what was stored by MarkAuto, so the
            // table entity is left untouched and the undo history gets no step.
            if (Hash(cells) == oldHash) continue;      // mô hình không đổi → đừng đụng
            // The stored scale is reused only when it is a positive double; otherwise it falls
            // back to 2.5 times the drawing scale, e.g. 2.5 × 100 = 250.
            double scale = (m.Count >= 2 && m[1] is double sc0 && sc0 > 0) ? sc0 : 2.5 * KtDims.Scale(doc);
            var newT = KtTables.Make(ed, kind.Title, kind.Headers, cells,
                ins.InsertPoint.X, ins.InsertPoint.Y, scale, kind.Widths, kind.Tag);
            if (ins.Layer != null) newT.Layer = ins.Layer;
            MarkAuto(newT, kind.Tag, cells);
            // Scope XData is copied from the old table before it is deleted, or the next Follow
            // would find no scope and CountScoped would return null.
            if (Kx.Has(ins, CountScopeApp)) Kx.Set(newT, CountScopeApp, Kx.Values(ins, CountScopeApp).ToArray()); // giữ phạm vi
            // Giữ chọn (nếu đang chọn).
            bool isSel = ed.Selection.Contains(ins);
            ed.Delete(new List<Entity> { ins });
            ed.AddEntities(new List<Entity> { newT }, "Cập nhật bảng thống kê");
            if (isSel) { ed.Selection.Remove(ins); ed.Selection.Add(newT); }
            done++;
        }
        if (done > 0) ed.AutoNote = "Đã tự cập nhật " + done + " bảng thống kê theo mô hình " +
            "(Ctrl+Z hoàn tác cả bước).";
        return done;
    }
}
