/*
 * Builds user-defined quantity schedules and keeps them in step with the drawing. Each category
 * has a row builder that turns the document's entities into dictionaries keyed by field code.
 * Cells passes those rows through visibility filtering, calculated fields, filters, grouping,
 * sorting, subtotals and totals, and returns formatted string cells with headers, widths and
 * alignment. Make draws the cells as a table insert, and Mark stores on it a version tag, the text
 * height, a content hash and the encoded definition; DefOf and HeightOf read these back. Replace
 * and Follow redraw tables in place, and Follow does so only when a touched entity matches the
 * category's Trigger and the recomputed hash differs from the stored one.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using TorvoLia;

namespace Dalmerix.Studio;

// Các bảng thống kê TUỲ BIẾN kiểu Revit: danh mục cấu kiện → cột (tham số có sẵn của cấu kiện) →
// lọc/sắp xếp/gộp → vẽ thành bảng; định nghĩa lưu trong XData KT_SCHEDULE của bảng. Khi mô hình đổi,
// bảng bị ảnh hưởng được tự vẽ lại tại chỗ (Follow).
public static class KtSchedDef
{
    // ---------------- Danh mục bảng ----------------
    public sealed class Cat
    {
        /// <summary>
        /// Matched case-insensitively by CatOf; this is the value stored in SchedDef.Cat, so
        /// renaming a code orphans existing definitions onto the first category.
        /// </summary>
        public string Code;
        public string Name;
        /// <summary>
        /// Used by Make and the property rows whenever the definition's own title is blank.
        /// </summary>
        public string DefTitle;
        /// <summary>
        /// Every column the user can pick for this category; the Cats getter appends five common
        /// columns after MakeCats builds the list.
        /// </summary>
        public SchedField[] Fields;
        /// <summary>
        /// Field keys for a new definition; Cells also falls back to these when none of a
        /// definition's field keys resolves.
        /// </summary>
        public string[] Default;
        public SchedSort[] DefSort;
        /// <summary>
        /// Only the room category in MakeCats turns this off, because each room is its own line
        /// there.
        /// </summary>
        public bool DefGroup = true;
        public bool DefSub;
        /// <summary>
        /// Returns one dictionary per counted element, keyed by field key. Keys starting with an
        /// underscore are not columns: _E carries the source entity that Common uses for visibility
        /// and phase fields, and _LAYERS carries the wall layer list that MatRows expands.
        /// </summary>
        public Func<Ctx, List<Dictionary<string, object>>> Rows;
        /// <summary>
        /// Follow calls this for each touched entity; true means tables of this category may be
        /// stale. Entities with no Document are judged by their type alone in the predicates below.
        /// </summary>
        public Func<Entity, bool> Trigger;
        /// <summary>
        /// Returns null for an unknown key; FieldOf then falls back to the definition's calculated
        /// fields.
        /// </summary>
        public SchedField Field(string key) => Fields.FirstOrDefault(f => f.Key == key);
    }

    /// <summary>
    /// Carries the document being scanned and its storeys; Cells builds one for the open drawing
    /// and one for each enabled linked drawing.
    /// </summary>
    public sealed class Ctx
    {
        public CadDocument Doc;
        public List<Storey> Sts;
        /// <summary>
        /// Returns the first storey in list order whose Contains accepts the point. With no match
        /// or no storeys it returns fallback, and a null fallback becomes "".
        /// </summary>
        public string StoreyAt(double x, double y, string fallback)
        {
            if (Sts != null) foreach (var t in Sts) if (t.Contains(x, y)) return t.Name;
            return fallback ?? "";
        }
    }

    /// <summary>
    /// One output line: values in the same order as the effective field list of Cells.
    /// </summary>
    sealed class Item
    {
        public object[] V;
    }

    /// <summary>
    /// Both the definition values and the detection of drawn schedule tables (IsSchedule,
    /// AllSchedules, Follow) rely on this tag.
    /// </summary>
    public const string Tag = "KT_SCHEDULE";
    /// <summary>
    /// The operator strings Pass recognises; a filter with any other Op string lets every row
    /// through.
    /// </summary>
    public static readonly string[] Ops = new[] { "=", "≠", ">", "≥", "<", "≤", "chứa", "không chứa" };

    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    // Trường chữ / trường số.
    static SchedField T(string k, string l) => new() { Key = k, Label = l };
    /// <summary>
    /// dec is the number of decimals Fmt prints; sum marks the column as added up when grouping and
    /// in subtotal and total rows.
    /// </summary>
    static SchedField N(string k, string l, int dec, bool sum = false) => new() { Key = k, Label = l, Num = true, Dec = dec, Sum = sum };

    /// <summary>
    /// Shared-parameter version the cached categories were built for; -1 guarantees the first
    /// access builds them.
    /// </summary>
    static int catsSp = -1;

    // Danh mục dựng lại khi tham số dùng chung đổi; mọi danh mục có thêm các cột giai đoạn / phương án /
    // nhóm làm việc / tệp liên kết.
    public static Cat[] Cats
    {
        get
        {
            KtSharedParams.All();
            // The cache is reused only while the shared-parameter version matches the one recorded
            // at build time. The FAMILY category gets one column per shared parameter, so a
            // version change must rebuild everything.
            if (cats != null && catsSp == KtSharedParams.Version) return cats;
            catsSp = KtSharedParams.Version;
            cats = MakeCats();
            // Appended to every category so they can be chosen anywhere; Common sets TEP and hands
            // each row with an entity to KtModelVis.Fields.
            foreach (var c in cats) c.Fields = c.Fields.Concat(new[]
            {
                T("GIAIDOAN", "Giai đoạn tạo"),
                T("PHADO", "Giai đoạn phá dỡ"),
                T("PHUONGAN", "Phương án"),
                T("NHOMLV", "Nhóm làm việc"),
                T("TEP", "Tệp (mô hình liên kết)"),
            }).ToArray();
            return cats;
        }
    }
    static Cat[] cats;
    /// <summary>
    /// A null or unknown code falls back to Cats[0], the door category, so callers always get a
    /// category.
    /// </summary>
    public static Cat CatOf(string code) => Cats.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)) ?? Cats[0];

    /// <summary>
    /// Order matters: CatOf falls back to the first entry and the property dropdown lists
    /// categories in this order.
    /// </summary>
    static Cat[] MakeCats() => new Cat[]
    {
        new Cat
        {
            // The trigger also fires for walls because the wall-type column of a door row is read
            // from its host wall's axes.
            Code = "CUA", Name = "Cửa đi / cửa sổ", DefTitle = "BẢNG THỐNG KÊ CỬA",
            Fields = new[]
            {
                T("MA", "Mã"), T("LOAI", "Loại"), N("RONG", "Rộng (mm)", 0), N("CAO", "Cao (mm)", 0),
                N("BAU", "Cao bậu (mm)", 0), T("VATLIEU", "Vật liệu"), T("TANG", "Tầng"), T("MAU", "Mẫu cửa"),
                T("KIEUTUONG", "Kiểu tường chứa"), N("DTICH", "Diện tích ô (m²)", 2, true), N("SL", "Số lượng", 0, true),
            },
            Default = new[] { "MA", "LOAI", "RONG", "CAO", "VATLIEU", "SL" },
            DefSort = new[] { new SchedSort { Field = "MA" } },
            Rows = DoorRows,
            Trigger = e => e is Insert || IsWallish(e),
        },
        new Cat
        {
            Code = "TUONG", Name = "Tường", DefTitle = "BẢNG THỐNG KÊ TƯỜNG",
            Fields = new[]
            {
                T("KIEU", "Kiểu tường"), T("CAUTAO", "Cấu tạo"), T("VATLIEU", "Vật liệu lõi"), N("DAY", "Dày lõi (mm)", 0),
                N("TONGDAY", "Tổng dày (mm)", 0), N("CAO", "Cao (mm)", 0), T("TANG", "Tầng"), N("DAI", "Dài (m)", 2, true),
                N("DTMAT", "Diện tích mặt (m²)", 2, true), N("DTNET", "Diện tích trừ cửa (m²)", 2, true),
                N("THETICH", "Thể tích lõi trừ cửa (m³)", 3, true), N("SL", "Số lượng", 0, true),
            },
            Default = new[] { "TANG", "KIEU", "DAY", "DAI", "DTNET", "THETICH" },
            DefSort = new[] { new SchedSort { Field = "TANG" }, new SchedSort { Field = "KIEU" } },
            Rows = WallRows,
            Trigger = e => IsWallish(e) || e is Insert,
        },
        new Cat
        {
            Code = "VATLIEU", Name = "Vật liệu tường theo lớp", DefTitle = "BẢNG KHỐI LƯỢNG VẬT LIỆU TƯỜNG THEO LỚP",
            Fields = new[]
            {
                T("VATLIEU", "Vật liệu"), T("LOAI", "Loại lớp"), N("DAY", "Dày lớp (mm)", 0), T("KIEU", "Kiểu tường"),
                T("VITRI", "Vị trí lớp"), T("TANG", "Tầng"), N("DTICH", "Diện tích (m²)", 2, true),
                N("THETICH", "Thể tích (m³)", 3, true), N("SL", "Số đoạn", 0, true),
            },
            Default = new[] { "VATLIEU", "DAY", "DTICH", "THETICH" },
            DefSort = new[] { new SchedSort { Field = "VATLIEU" }, new SchedSort { Field = "DAY" } },
            Rows = MatRows,
            Trigger = e => IsWallish(e) || e is Insert || Kx.Has(e, "KT_FINISH_OWNER"),
        },
        new Cat
        {
            Code = "PHONG", Name = "Phòng", DefTitle = "BẢNG THỐNG KÊ PHÒNG", DefGroup = false, DefSub = true,
            Fields = new[]
            {
                T("TANG", "Tầng"), T("MA", "Mã"), T("TEN", "Tên phòng"), N("DTICH", "Diện tích (m²)", 2, true),
                N("CHUVI", "Chu vi (m)", 2, true), T("SAN", "Vật liệu sàn"), N("SL", "Số lượng", 0, true),
            },
            Default = new[] { "TANG", "MA", "TEN", "DTICH", "SAN" },
            DefSort = new[] { new SchedSort { Field = "TANG" }, new SchedSort { Field = "MA" } },
            Rows = RoomRows,
            Trigger = Roomish,
        },
        new Cat
        {
            Code = "DODAC", Name = "Đồ đạc", DefTitle = "BẢNG THỐNG KÊ ĐỒ ĐẠC",
            Fields = new[]
            {
                T("TANG", "Tầng"), T("TEN", "Tên"), T("KIEU", "Kiểu"), T("KICHTHUOC", "Kích thước (mm)"),
                N("RONG", "Rộng (mm)", 0), N("SAU", "Sâu (mm)", 0), T("LOP", "Lớp"), N("SL", "Số lượng", 0, true),
            },
            Default = new[] { "TANG", "TEN", "KIEU", "KICHTHUOC", "SL" },
            DefSort = new[] { new SchedSort { Field = "TANG" }, new SchedSort { Field = "TEN" } },
            Rows = FurnRows,
            Trigger = e => e is Insert,
        },
        new Cat
        {
            Code = "COT", Name = "Cột kiến trúc", DefTitle = "BẢNG THỐNG KÊ CỘT",
            Fields = new[]
            {
                T("TANG", "Tầng"), T("TIETDIEN", "Tiết diện (mm)"), N("RONG", "Rộng (mm)", 0), N("DAI", "Dài (mm)", 0),
                N("DTICH", "Diện tích tiết diện (m²)", 3, true), N("SL", "Số lượng", 0, true),
            },
            Default = new[] { "TANG", "TIETDIEN", "SL" },
            DefSort = new[] { new SchedSort { Field = "TANG" }, new SchedSort { Field = "TIETDIEN" } },
            Rows = ColumnRows,
            // Cột nằm trên layer KT-COT.
            Trigger = e => e.Document == null || string.Equals(e.Layer?.Name, "KT-COT", StringComparison.OrdinalIgnoreCase),
        },
        new Cat
        {
            Code = "LOMO", Name = "Lỗ mở tường", DefTitle = "BẢNG THỐNG KÊ LỖ MỞ",
            Fields = new[]
            {
                T("MA", "Mã"), N("RONG", "Rộng (mm)", 0), N("CAO", "Cao (mm)", 0), N("BAU", "Cao bậu (mm)", 0),
                T("TANG", "Tầng"), N("DTICH", "Diện tích (m²)", 2, true), N("SL", "Số lượng", 0, true),
            },
            Default = new[] { "MA", "RONG", "CAO", "BAU", "SL" },
            DefSort = new[] { new SchedSort { Field = "MA" } },
            Rows = OpeningRows,
            Trigger = e => e is Insert || IsWallish(e),
        },
        // Bảng thống kê Family — một cột theo từng tham số dùng chung, ngoài các cột cố định
        // Family | Kiểu | Loại | Tầng. Tham số kiểu "B" hiện Có/Không, còn lại hiện số.
        new Cat
        {
            Code = "FAMILY", Name = "Family (cấu kiện có tham số)", DefTitle = "BẢNG THỐNG KÊ FAMILY",
            Fields = new[] { T("FAMILY", "Family"), T("KIEU", "Kiểu"), T("LOAI", "Loại"), T("TANG", "Tầng"), N("SL", "Số lượng", 0, true) }
                .Concat(KtSharedParams.All().Select(sp => sp.Kind == "B" ? T(KtSharedParams.FieldKey(sp), sp.Name)
                                                                         : N(KtSharedParams.FieldKey(sp), sp.Name, sp.Kind == "N" ? 0 : 0))).ToArray(),
            Default = new[] { "FAMILY", "KIEU", "SL" },
            DefSort = new[] { new SchedSort { Field = "FAMILY" }, new SchedSort { Field = "KIEU" } },
            Rows = FamilyRows,
            Trigger = e => e is Insert,
        },
    };

    // Một dòng cho mỗi Family đã chèn; tham số dùng chung của Family ghi vào cột tương ứng.
    static List<Dictionary<string, object>> FamilyRows(Ctx c)
    {
        var rows = new List<Dictionary<string, object>>();
        // Family definitions cached per name, case-insensitively, so KtFamily.Get runs once per
        // family however many instances exist; a null result is cached as well and later instances
        // skip the lookup.
        var defs = new Dictionary<string, KtFamily.Def>(StringComparer.OrdinalIgnoreCase);
        var uni = KtSharedParams.All();
        foreach (var ins in c.Doc.Entities.OfType<Insert>())
        {
            // Inserts that are not family instances produce no row.
            var f = KtFamily.InstanceOf(ins);
            if (f == null) continue;
            if (!defs.TryGetValue(f.Family, out var def)) defs[f.Family] = def = KtFamily.Get(c.Doc, f.Family);
            // The storey is looked up at the centre of the insert's box, so a large element is
            // assigned by its middle rather than its insertion point.
            var ctr = InsCenter(ins);
            // LOAI is the name at the index of the definition's category in KtFamily.Categories;
            // IndexOf returns -1 for an unlisted category, which Math.Max turns into 0, so it
            // shows the first category name.
            var row = new Dictionary<string, object>
            {
                ["FAMILY"] = f.Family, ["KIEU"] = f.Type ?? "", ["TANG"] = c.StoreyAt(ctr[0], ctr[1], ""), ["SL"] = 1d, ["_E"] = ins,
                ["LOAI"] = def != null ? KtFamily.CategoryNames[Math.Max(0, Array.IndexOf(KtFamily.Categories, def.Category))] : "",
            };
            // Parameters are evaluated only when at least one is shared, since only shared ones
            // become columns.
            if (def != null && def.Params.Any(p => p.Shared))
            {
                // An empty type is passed as null, not as "".
                var r = KtFamily.Eval(def, string.IsNullOrEmpty(f.Type) ? null : f.Type, f.Vals);
                foreach (var p in def.Params.Where(p => p.Shared))
                {
                    // Matches a shared definition by name, case-insensitively, and also by GUID
                    // when the family parameter carries one; a parameter without a GUID matches on
                    // name alone.
                    var d = uni.FirstOrDefault(s => string.Equals(s.Name, p.Name, StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrEmpty(p.Guid) || string.Equals(s.Guid, p.Guid, StringComparison.OrdinalIgnoreCase)));
                    // Yes/no parameters (kind "B") show "Có" for any non-zero value and "Không"
                    // for zero, and other kinds stay numeric. A parameter with no matching
                    // definition or no evaluated value leaves its cell empty.
                    if (d != null && r.P.TryGetValue(p.Name, out var v)) row[KtSharedParams.FieldKey(d)] = d.Kind == "B" ? (object)(v != 0 ? "Có" : "Không") : v;
                }
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Detached entities can only be judged by shape, so any Region or LwPolyline counts; attached
    /// ones are decided by KtModel.
    /// </summary>
    static bool IsWallish(Entity e)
    {
        if (e.Document == null) return e is Region or LwPolyline;
        return KtModel.IsWall(e) || KtModel.IsSource(e);
    }

    static bool Roomish(Entity e)
    {
        // Same split as IsWallish: detached text, polylines and hatches are all treated as
        // possible room parts.
        if (e.Document == null) return e is MText or LwPolyline or Hatch;
        if (e is MText && Kx.Has(e, "KT_ROOM")) return true;
        // && binds tighter than ||, so an entity on the room boundary layer and an entity tagged
        // KT_FLOOR each qualify independently.
        return e.Layer != null && string.Equals(e.Layer.Name, "KT-BIEN-PHONG", StringComparison.OrdinalIgnoreCase) || Kx.Has(e, "KT_FLOOR");
    }

    // ---------------- Định nghĩa mặc định ----------------
    public static SchedDef Default(string code)
    {
        var c = CatOf(code);
        // Fields and Sorts are fresh lists, and each sort is a new object, so editing the
        // definition never alters the category's defaults; totals and the STT column start
        // switched on.
        return new SchedDef { Cat = c.Code, Title = c.DefTitle, Fields = c.Default.ToList(), Sorts = c.DefSort.Select(s => new SchedSort { Field = s.Field, Desc = s.Desc }).ToList(), Group = c.DefGroup, Sub = c.DefSub, Total = true, Stt = true };
    }

    // ---------------- Trình định dạng giá trị ----------------
    static string S(object o) => Convert.ToString(o, CI) ?? "";
    static double D(object o) { try { return Convert.ToDouble(o, CI); } catch { return 0; } }

    /// <summary>
    /// InsBox is read as [x0, y0, x1, y1]; e.g. box (0, 0, 900, 200) gives centre (450, 100).
    /// Without a box the insertion point is used.
    /// </summary>
    static double[] InsCenter(Insert ins)
    {
        var b = KtDoors.InsBox(ins);
        return b != null ? new[] { (b[0] + b[2]) / 2, (b[1] + b[3]) / 2 } : new[] { ins.InsertPoint.X, ins.InsertPoint.Y };
    }

    // ---------------- Tính từng danh mục ----------------
    static List<Dictionary<string, object>> DoorRows(Ctx c)
    {
        // One row per insert with at least five KT_DOOR values; projection copies tagged VNM_VIEW
        // are skipped below so a door is not counted twice.
        var rows = new List<Dictionary<string, object>>();
        var doc = c.Doc;
        // Axes cached per host-wall handle so several doors in one wall read it once; a handle
        // that does not resolve to an entity caches an empty list.
        var axesByWall = new Dictionary<ulong, List<WallComp>>();
        foreach (var ins in doc.Entities.OfType<Insert>())
        {
            var dr = Kx.Values(ins, "KT_DOOR");
            if (dr.Count < 5) continue;
            if (Kx.Has(ins, "VNM_VIEW")) continue;       // bỏ các bản hình chiếu
            var qty = Kx.Values(ins, "KT_QTY");
            var ctr = InsCenter(ins);
            // KT_DOOR is read as [code, width, height, material, kind], matching the MA, RONG,
            // CAO, VATLIEU and LOAI columns below.
            double rong = D(dr[1]), cao = D(dr[2]);
            string kieu = "";
            var fIns = KtFamily.InstanceOf(ins);
            // Family instances show "Family : Type" (or just the family name when the type is
            // empty); other inserts show the dynamic block definition name, then the block name.
            string mau = fIns != null ? fIns.Family + (string.IsNullOrEmpty(fIns.Type) ? "" : " : " + fIns.Type)
                       : DynBlock.Definition(ins)?.Name ?? ins.Block?.Name ?? "";
            // A zero handle means the door has no host, so the wall-type column stays empty.
            ulong host = Kx.Handle(ins, "KT_HOST");
            if (host != 0)
            {
                if (!axesByWall.TryGetValue(host, out var axes))
                {
                    axes = doc.TryGetCadObject<CadObject>(host, out var ho) && ho is Entity he
                        ? KtWallTypes.ReadAxes(he) : new List<WallComp>();
                    axesByWall[host] = axes;
                }
                // Finds the axis part within 500 of the door centre; a named type wins, otherwise
                // the layer build-up description is shown.
                var cp = KtWallTypes.CompAt(axes, ctr[0], ctr[1], 500);
                if (cp != null) kieu = cp.Type.Length > 0 ? cp.Type : cp.Layers.Describe();
            }
            // DTICH turns mm × mm into m²: 900 × 2100 / 1e6 = 1.89. The storey falls back to the
            // name stored in KT_QTY[2] when no storey region contains the door.
            rows.Add(new Dictionary<string, object>
            {
                ["MA"] = S(dr[0]), ["LOAI"] = KtSchedules.DoorText(S(dr[4])), ["RONG"] = rong, ["CAO"] = cao,
                // KT_QTY[5] = cao bậu
                ["BAU"] = qty.Count >= 6 ? D(qty[5]) : 0d, ["VATLIEU"] = KtSchedules.DoorText(S(dr[3])),
                ["TANG"] = c.StoreyAt(ctr[0], ctr[1], qty.Count >= 3 ? S(qty[2]) : ""),
                ["MAU"] = mau, ["KIEUTUONG"] = kieu, ["DTICH"] = rong * cao / 1e6, ["SL"] = 1d, ["_E"] = ins,
            });
        }
        return rows;
    }

    /// <summary>
    /// Sums segment lengths along the axis points and adds the closing segment only for closed
    /// paths of three or more points; a closed 1000 mm square gives 4000.
    /// </summary>
    static double PathLen(WallComp cp)
    {
        double L = 0; int n = cp.Pts.Count;
        for (int i = 0; i + 1 < n; i++) L += Math.Sqrt(Math.Pow(cp.Pts[i + 1].X - cp.Pts[i].X, 2) + Math.Pow(cp.Pts[i + 1].Y - cp.Pts[i].Y, 2));
        if (cp.Closed && n > 2) L += Math.Sqrt(Math.Pow(cp.Pts[0].X - cp.Pts[n - 1].X, 2) + Math.Pow(cp.Pts[0].Y - cp.Pts[n - 1].Y, 2));
        return L;
    }

    // Mỗi đoạn trục của tường một dòng: dài theo trục, diện tích mặt = dài × cao, trừ diện tích các
    // cửa / lỗ mở đặt trên đoạn đó; thể tích = diện tích trừ cửa × dày lõi. Tường chưa có trục: suy
    // chiều dài từ diện tích đường bao và độ dày.
    static List<Dictionary<string, object>> WallRows(Ctx c)
    {
        var rows = new List<Dictionary<string, object>>();
        var doc = c.Doc;
        // Built once per call and used to find doors that reference a wall's source polyline.
        var m = KtModel.Build(doc);
        // Polyline-nguồn và các tường sinh ra từ nó chỉ ghi MỘT lần.
        var counted = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        // Iterates over a snapshot of the entity list.
        foreach (var e0 in doc.Entities.ToList())
        {
            // Only visible wall entities that are not projection copies are counted.
            if (!KtModel.IsWall(e0) || e0.IsInvisible || Kx.Has(e0, "VNM_VIEW")) continue;
            // A wall generated from a source polyline is counted through that source; the
            // reference set ensures several walls sharing one source yield a single pass.
            var tSrc = KtDoors.SourceOf(doc, e0);
            var target = tSrc ?? e0;
            if (!counted.Add(target)) continue;
            var ws = Kx.Values(target, "KT_QTY");
            // Quantities come from the source first, then from the wall itself when the source
            // carries fewer than five values.
            if (ws.Count < 5) ws = Kx.Values(e0, "KT_QTY");
            // KT_QTY is read with height at index 4, a storey name at 2, a thickness at 5 and a
            // "T…" thickness text at 1.
            double cao = ws.Count >= 5 ? D(ws[4]) : 0;
            var hTen = ws.Count >= 3 ? S(ws[2]) : "";     // tầng ghi sẵn
            // Only walls with a source polyline get door deductions; walls without one deduct
            // nothing.
            var doors = tSrc != null ? m.RefsTo(tSrc, "KT_HOST").OfType<Insert>().Where(d => d.Document != null).ToList()
                                     : new List<Insert>();
            var axes = KtWallTypes.ReadAxes(target);
            if (axes.Count > 0)
            {
                // Hole area in mm² collected per axis part, in the same order as axes.
                double[] cut = new double[axes.Count];
                foreach (var di in doors)
                {
                    // Diện tích lỗ tính từ tham số cửa, không có thì từ lỗ mở.
                    var dd = Kx.Values(di, "KT_DOOR");
                    var lm = Kx.Values(di, "KT_LOMO").OfType<double>().ToList();
                    // Width × height from KT_DOOR, otherwise the first two KT_LOMO numbers; e.g.
                    // 900 × 2100 = 1,890,000 mm². Doors with no positive area are ignored.
                    double aHole = dd.Count >= 3 ? D(dd[1]) * D(dd[2]) : (lm.Count >= 2 ? lm[0] * lm[1] : 0);
                    if (aHole <= 0) continue;
                    var ctr = InsCenter(di);
                    var cp = KtWallTypes.CompAt(axes, ctr[0], ctr[1], 1000);
                    // A door not near any axis part (CompAt returns null) is charged to the first
                    // part.
                    cut[Math.Max(0, cp != null ? axes.IndexOf(cp) : 0)] += aHole;
                }
                for (int ci = 0; ci < axes.Count; ci++)
                {
                    var cp = axes[ci];
                    var L = cp.Layers;
                    // Example: a 5000 mm path and a 3000 mm height give 5 m and a face of 5 × 3000
                    // / 1000 = 15 m²; minus a 1.89 m² door that leaves 13.11 m², and a 200 mm core
                    // gives 13.11 × 200 / 1000 = 2.622 m³.
                    double lm = PathLen(cp) / 1000;
                    double dCore = L.CoreT;
                    double dtMat = lm * cao / 1000;
                    // Clamped to zero when openings exceed the face area.
                    double dtNet = Math.Max(0, dtMat - cut[ci] / 1e6);
                    rows.Add(new Dictionary<string, object>
                    {
                        ["KIEU"] = cp.Type.Length > 0 ? cp.Type : "(tự do)", ["CAUTAO"] = L.Describe(),
                        ["VATLIEU"] = KtWallTypes.MatName(L.Core.Mat), ["DAY"] = dCore, ["TONGDAY"] = L.Total, ["CAO"] = cao, ["TANG"] = c.StoreyAt(cp.Pts[0].X, cp.Pts[0].Y, hTen), ["DAI"] = lm,
                        ["DTMAT"] = dtMat, ["DTNET"] = dtNet, ["THETICH"] = dtNet * dCore / 1000, ["SL"] = 1d,
                        ["_LAYERS"] = L.Layers.ToList(), ["_E"] = e0,
                    });
                }
            }
            else
            {
                // Without axes, thickness comes from KT_QTY[5], otherwise from a "T" text at index
                // 1; e.g. "T200" gives 200.
                double dPoly = ws.Count >= 6 ? D(ws[5]) : 0;
                if (dPoly <= 0 && ws.Count >= 2 && S(ws[1]).StartsWith("T")) double.TryParse(S(ws[1]).Substring(1), NumberStyles.Float, CI, out dPoly);
                var loops = KtEdit.Loops(target);
                // Length is derived as outline area / thickness; 1,000,000 mm² at 200 mm thick
                // gives 5000 mm, stored as 5 m.
                double area = loops.Count > 0 ? Math.Abs(PolyOps.Area(PolyOps.Union(new[] { loops }))) : 0;
                double lm = dPoly > 0 ? area / dPoly / 1000 : 0;
                double dtMat = lm * cao / 1000;
                // Every hosted door's width × height is deducted at once; KT_LOMO values are not
                // used in this branch.
                double dtDoor = doors.Sum(d => { var v = Kx.Values(d, "KT_DOOR"); return v.Count >= 3 ? D(v[1]) * D(v[2]) : 0; });
                double dtNet = Math.Max(0, dtMat - dtDoor / 1e6);
                // The storey is taken at the centre of the wall's box, falling back to the stored
                // name.
                var bx0 = KtModel.Box(target);
                int mat = KtTypes.WallMaterial(doc, e0);
                rows.Add(new Dictionary<string, object>
                {
                    ["KIEU"] = "(chưa có trục)", ["CAUTAO"] = "", ["VATLIEU"] = KtWallTypes.MatName(KtWallTypes.CoreOfHatch(mat)),
                    ["DAY"] = dPoly, ["TONGDAY"] = dPoly, ["CAO"] = cao,
                    ["TANG"] = bx0 != null ? c.StoreyAt((bx0[0] + bx0[2]) / 2, (bx0[1] + bx0[3]) / 2, hTen) : hTen,
                    ["DAI"] = lm, ["DTMAT"] = dtMat, ["DTNET"] = dtNet, ["THETICH"] = dtNet * dPoly / 1000, ["SL"] = 1d,
                    ["_LAYERS"] = OldLayers(doc, m, e0, target, KtWallTypes.CoreOfHatch(mat), dPoly), ["_E"] = e0,
                });
            }
        }
        return rows;
    }

    // Mỗi lớp của mỗi dòng tường thành một dòng; _E = đối tượng tường gốc.
    static List<Dictionary<string, object>> MatRows(Ctx c)
    {
        // Runs a full WallRows pass and turns each wall row into one row per layer.
        var rows = new List<Dictionary<string, object>>();
        foreach (var r in WallRows(c))
        {
            if (!r.TryGetValue("_LAYERS", out var lo)) continue;
            // Every layer takes its wall's net face area; volume is that area × layer thickness in
            // mm / 1000.
            double dtNet = D(r["DTNET"]);
            var layers = (List<WallLayer>)lo;
            int core = layers.FindIndex(l => l.Core);
            for (int i = 0; i < layers.Count; i++)
            {
                var la = layers[i];
                // Zero-thickness layers are dropped here, not counted as zero rows.
                if (la.T <= 0) continue;   // bỏ lớp dày 0
                // Position is counted from the core; layers [finish, finish, core, finish] become
                // "Trái 2", "Trái 1", "Lõi", "Phải 1".
                string vt = la.Core ? "Lõi" : core < 0 || i < core ? "Trái " + (core - i) : "Phải " + (i - core);
                rows.Add(new Dictionary<string, object>
                {
                    ["VATLIEU"] = KtWallTypes.MatName(la.Mat) + (string.IsNullOrEmpty(la.Material) ? "" : " — " + la.Material),
                    ["LOAI"] = la.Core ? "Lõi tường" : "Hoàn thiện", ["DAY"] = la.T, ["KIEU"] = r["KIEU"], ["VITRI"] = vt,
                    ["TANG"] = r["TANG"], ["DTICH"] = dtNet, ["THETICH"] = dtNet * la.T / 1000, ["SL"] = 1d, ["_E"] = r["_E"],
                });
            }
        }
        return rows;
    }

    /// <summary>
    /// Rebuilds a layer stack for walls without axis data: the core comes first with thickness th,
    /// then one finish layer per visible entity tagged KT_FINISH_OWNER toward the wall or its
    /// source. Because finishes are appended after the core, MatRows labels them all "Phải".
    /// </summary>
    static List<WallLayer> OldLayers(CadDocument doc, KtModel m, Entity e, Entity h, string coreMat, double th)
    {
        var l = new List<WallLayer> { new WallLayer { Mat = coreMat, T = th, Core = true } };
        var owners = m.RefsTo(e, "KT_FINISH_OWNER").OfType<Entity>()
                 .Concat(ReferenceEquals(e, h) ? Enumerable.Empty<Entity>() : m.RefsTo(h, "KT_FINISH_OWNER").OfType<Entity>());
        foreach (var f in owners)
        {
            if (f.IsInvisible) continue;
            var vs = Kx.Values(f, "KT_PLASTER").OfType<double>().ToList();
            // Takes the largest plaster thickness listed, 15 when none is given.
            double pl = vs.Count > 0 ? vs.Max() : 15;
            string ma = Kx.Values(f, "KT_FINISH_MAT").OfType<string>().FirstOrDefault() ?? "VUA";
            l.Add(new WallLayer { Mat = ma, T = pl, Core = false });
        }
        return l;
    }

    // "KT_ROOM" = [handle biên phòng (0 nếu không có), mã, tên, vật liệu sàn, tầng].
    static List<Dictionary<string, object>> RoomRows(Ctx c)
    {
        var rows = new List<Dictionary<string, object>>();
        var doc = c.Doc;
        var byH = new Dictionary<ulong, Entity>();
        // Handle lookup table; zero handles are skipped, and a repeated handle keeps the last
        // entity.
        foreach (var e in doc.Entities) if (e.Handle != 0) byH[e.Handle] = e;
        foreach (var tEnt in doc.Entities.OfType<MText>())
        {
            var q = Kx.Values(tEnt, "KT_ROOM");
            if (q.Count < 1) continue;
            // The boundary handle is used only when the first value is an unsigned long; anything
            // else counts as no boundary.
            ulong h = q[0] is ulong u ? u : 0;
            // The remaining string values in order: code, name, floor material, storey.
            var names = q.Skip(1).OfType<string>().ToList();
            Entity hosts = null;
            // No boundary, or one that cannot be found, leaves area null, so DTICH shows 0.
            double? area = h != 0 && byH.TryGetValue(h, out hosts) ? KtRooms.Area(hosts) : null;
            double per = 0;
            if (hosts != null)
            {
                var segs = new List<Seg>();
                // Polylines are measured through their boundary segments; other boundaries come
                // from KtFloor.Loops as flat [x0, y0, x1, y1, …] arrays.
                if (hosts is LwPolyline plp)
                {
                    HatchBoundary.Collect(plp, segs);
                    per = segs.Sum(s0 => s0.Length) / 1000;
                }
                else foreach (var loopP in KtFloor.Loops(hosts))
                    for (int k = loopP.Length / 2, ii = 0; ii < k; ii++)
                    {
                        // Wrapping j back to 0 closes each loop, so a 4000 mm square gives 16 m.
                        int j = (ii + 1) % k;
                        per += Math.Sqrt((loopP[2 * j] - loopP[2 * ii]) * (loopP[2 * j] - loopP[2 * ii]) + (loopP[2 * j + 1] - loopP[2 * ii + 1]) * (loopP[2 * j + 1] - loopP[2 * ii + 1])) / 1000;
                    }
            }
            rows.Add(new Dictionary<string, object>
            {
                ["TANG"] = names.Count > 3 && names[3] != "" ? names[3] : c.StoreyAt(tEnt.InsertPoint.X, tEnt.InsertPoint.Y, "-"),
                ["MA"] = names.Count > 0 ? names[0] : "", ["TEN"] = names.Count > 1 ? names[1] : "", ["DTICH"] = area ?? 0, ["CHUVI"] = per,
                ["SAN"] = names.Count > 2 ? KtTables.MatText(names[2]) : "", ["SL"] = 1d, ["_E"] = hosts ?? tEnt,
            });
        }
        return rows;
    }

    static List<Dictionary<string, object>> FurnRows(Ctx c)
    {
        var rows = new List<Dictionary<string, object>>();
        // Only model-space inserts that KtSchedules.IsFurniture accepts are counted.
        foreach (var e in c.Doc.ModelSpace.Entities)
        {
            if (e is not Insert ins || !KtSchedules.IsFurniture(ins)) continue;
            var fIns = KtFamily.InstanceOf(ins);
            var bx = KtFurn3D.PlanBox(ins);
            // Plan size × the absolute insert scale, rounded to 10 mm; a box 803 wide at scale 1
            // gives 803 / 10 = 80.3 → 80 → 800.
            double rg = bx != null ? Math.Round((bx[2] - bx[0]) * Math.Abs(ins.XScale) / 10) * 10 : 0;
            double sau = bx != null ? Math.Round((bx[3] - bx[1]) * Math.Abs(ins.YScale) / 10) * 10 : 0;
            rows.Add(new Dictionary<string, object>
            {
                ["TANG"] = c.StoreyAt(ins.InsertPoint.X, ins.InsertPoint.Y, ""),
                ["TEN"] = fIns != null ? fIns.Family : KtFurn3D.BlockName(ins) ?? "",
                ["KIEU"] = fIns != null ? (string.IsNullOrEmpty(fIns.Type) ? "—" : fIns.Type) : KtSchedules.KindOf(ins),
                ["KICHTHUOC"] = bx != null ? rg.ToString("0", CI) + " × " + sau.ToString("0", CI) : "",
                ["RONG"] = rg, ["SAU"] = sau, ["LOP"] = ins.Layer?.Name ?? "", ["SL"] = 1d, ["_E"] = ins,
            });
        }
        return rows;
    }

    static List<Dictionary<string, object>> ColumnRows(Ctx c)
    {
        var rows = new List<Dictionary<string, object>>();
        // Columns are closed polylines, circles and regions on layer KT-COT.
        foreach (var e in c.Doc.Entities)
        {
            if (!string.Equals(e.Layer?.Name, "KT-COT", StringComparison.OrdinalIgnoreCase)) continue;
            // In ACadSharp, Arc derives from Circle, so arcs would pass the Circle test without
            // this explicit exclusion.
            if (e is not LwPolyline && e is not Circle && e is not Region || e is Arc) continue;
            if (e is LwPolyline plc && !plc.IsClosed) continue;   // đường hở trên lớp cột không phải cột
            var loops = KtColumns.ColLoops(e, out string sizeTxt);
            // Shapes that ColLoops cannot turn into loops are skipped.
            if (loops == null || loops.Count == 0) continue;
            // Area of the union of the loops, so overlapping loops count once.
            double a = Math.Abs(PolyOps.Area(PolyOps.Union(new[] { loops })));
            string tiet;
            double rg, dai, cx, cy;
            // Circles report the diameter as both width and length, e.g. radius 300 → "Ø600", with
            // the exact π r² area.
            if (e is Circle circ) { rg = dai = 2 * circ.Radius; tiet = "Ø" + rg.ToString("0", CI); cx = circ.Center.X; cy = circ.Center.Y; a = Math.PI * circ.Radius * circ.Radius; }
            else
            {
                var pts = loops[0];
                // Flattens the first loop's [x, y, x, y, …] array into points.
                var v = new List<double[]>(); for (int i = 0; i + 1 < pts.Length; i += 2) v.Add(new[] { pts[i], pts[i + 1] });
                // Only four-vertex loops are tried as rectangles; otherwise the bounding box is
                // used.
                double[][] rct = v.Count == 4 ? KtJoin.RectAxisPts(v) : null;
                double x0 = v.Min(p => p[0]), x1 = v.Max(p => p[0]), y0 = v.Min(p => p[1]), y1 = v.Max(p => p[1]);
                cx = (x0 + x1) / 2; cy = (y0 + y1) / 2;
                if (rct != null)
                {
                    // Cạnh ngắn = rộng, cạnh dài = dài.
                    double s1 = Math.Sqrt((rct[1][0] - rct[0][0]) * (rct[1][0] - rct[0][0]) + (rct[1][1] - rct[0][1]) * (rct[1][1] - rct[0][1]));
                    rg = Math.Round(2 * rct[2][0]); dai = Math.Round(s1);
                    // Ensures the short side is the width; sides 400 and 220 become "220 × 400".
                    if (rg > dai) (rg, dai) = (dai, rg);
                }
                else
                {
                    // Non-rectangular outlines use their bounding box extents, smaller first.
                    rg = Math.Round(Math.Min(x1 - x0, y1 - y0)); dai = Math.Round(Math.Max(x1 - x0, y1 - y0));
                }
                // The "(đa giác)" suffix marks outlines that do not have four vertices.
                tiet = rg.ToString("0", CI) + " × " + dai.ToString("0", CI) + (rct == null && v.Count != 4 ? " (đa giác)" : "");
            }
            rows.Add(new Dictionary<string, object>
            {
                ["TANG"] = c.StoreyAt(cx, cy, ""),
                ["TIETDIEN"] = tiet, ["RONG"] = rg, ["DAI"] = dai, ["DTICH"] = a / 1e6, ["SL"] = 1d, ["_E"] = e,
            });
        }
        return rows;
    }

    static List<Dictionary<string, object>> OpeningRows(Ctx c)
    {
        var rows = new List<Dictionary<string, object>>();
        // One row per insert with at least three KT_LOMO numbers, read as width, height and sill;
        // e.g. 1200 × 1500 gives 1.8 m².
        foreach (var ins in c.Doc.Entities.OfType<Insert>())
        {
            var lo = Kx.Values(ins, "KT_LOMO").OfType<double>().ToList();
            if (lo.Count < 3) continue;
            var qty = Kx.Values(ins, "KT_QTY");
            var ctr = InsCenter(ins);
            rows.Add(new Dictionary<string, object>
            {
                ["MA"] = qty.Count >= 2 ? S(qty[1]) : "", ["RONG"] = lo[0], ["CAO"] = lo[1], ["BAU"] = lo[2],
                ["TANG"] = c.StoreyAt(ctr[0], ctr[1], qty.Count >= 3 ? S(qty[2]) : ""),
                ["DTICH"] = lo[0] * lo[1] / 1e6, ["SL"] = 1d, ["_E"] = ins,
            });
        }
        return rows;
    }

    // ---------------- Lọc, sắp xếp, vẽ ----------------
    static bool IsNum(object o, out double v)
    {
        // Doubles are taken directly; text is parsed invariantly after turning commas into dots,
        // so "2,5" reads as 2.5.
        if (o is double d) { v = d; return true; }
        return double.TryParse(S(o).Replace(',', '.'), NumberStyles.Float, CI, out v);
    }

    static bool Pass(Dictionary<string, object> r, IList<SchedFilter> fs)
    {
        // All filters must hold; a filter with no field, or on a key the row lacks, is ignored.
        foreach (var f in fs)
        {
            if (string.IsNullOrEmpty(f.Field) || !r.TryGetValue(f.Field, out var v)) continue;
            // & rather than && makes both calls run, so nw is always assigned. Numeric comparison
            // needs the row value itself to be a double; everything else compares normalised text.
            bool num = IsNum(v, out double nv) & IsNum(f.Value, out double nw) && v is double;
            string s = KtDoors.Norm(S(v)), w = KtDoors.Norm(f.Value ?? "");
            // Numeric tests use small tolerances: "=" within 1e-6, and ">" needs more than nw +
            // 1e-9, so 5 + 1e-10 > 5 is false. Text ordering uses NatCmp, and "chứa" is a
            // substring test on normalised text.
            bool ok = f.Op switch
            {
                "=" => num ? Math.Abs(nv - nw) < 1e-6 : s == w,
                "≠" => num ? Math.Abs(nv - nw) >= 1e-6 : s != w,
                ">" => num ? nv > nw + 1e-9 : NatCmp(s, w) > 0,
                "≥" => num ? nv >= nw - 1e-9 : NatCmp(s, w) >= 0,
                "<" => num ? nv < nw - 1e-9 : NatCmp(s, w) < 0,
                "≤" => num ? nv <= nw + 1e-9 : NatCmp(s, w) <= 0,
                "chứa" => s.Contains(w),
                "không chứa" => !s.Contains(w),
                _ => true,
            };
            if (!ok) return false;
        }
        return true;
    }

    // So sánh tự nhiên: cụm chữ số so theo giá trị (a10 > a9), ký tự khác so không phân biệt hoa thường.
    public static int NatCmp(string a, string b)
    {
        // Null strings compare as empty.
        a ??= ""; b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int i0 = i, j0 = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                // Leading zeros are dropped, so "007" and "7" are equal at this run and comparison
                // continues after it.
                var na = a.Substring(i0, i - i0).TrimStart('0'); var nb = b.Substring(j0, j - j0).TrimStart('0');
                // A longer digit run is a larger number: in "a10" vs "a9", "10" has two digits
                // against one, so "a10" sorts after.
                if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                int d = string.CompareOrdinal(na, nb); if (d != 0) return d;
            }
            else
            {
                // Non-digits compare one character at a time, ignoring case in the current
                // culture.
                int d = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                if (d != 0) return d;
                i++; j++;
            }
        }
        // When one string runs out, the one with characters left is greater, so "ab" < "abc".
        return (a.Length - i).CompareTo(b.Length - j);
    }

    static int Cmp(object x, object y)
    {
        // Two doubles compare numerically; any other pair, including a number against text,
        // compares as natural text.
        if (x is double a && y is double b) return a.CompareTo(b);
        return NatCmp(S(x), S(y));
    }

    static string Fmt(SchedField f, object v)
    {
        // Missing values print as empty cells.
        if (v == null) return "";
        if (f.Num && v is double d)
        {
            // K converts from the field's base unit to the unit chosen in Effective.
            double dv = d * f.K;    // đổi sang đơn vị hiển thị
            // Values that would round to zero print as plain zero, so −0.001 with 2 decimals shows
            // "0.00" rather than "-0.00".
            string s = Math.Abs(dv) < 0.5 * Math.Pow(10, -f.Dec) && f.Dec > 0 ? 0d.ToString("F" + f.Dec, CI) : dv.ToString("F" + f.Dec, CI);
            // The unit symbol is appended only when set and the value is not NaN.
            return !string.IsNullOrEmpty(f.Sym) && !double.IsNaN(dv) ? s + " " + f.Sym : s;
        }
        return S(v);
    }

    // Hệ đơn vị theo mẫu Revit (mm · cm · m / mm² · cm² · m² / cm³ · dm³ · m³); đơn vị gốc của
    // trường đọc từ nhãn "…(mm)", chỉ đổi được trong cùng nhóm.
    static readonly string[][] UnitCodes = { new[] { "mm", "cm", "m" }, new[] { "mm2", "cm2", "m2" }, new[] { "cm3", "dm3", "m3" } };
    /// <summary>
    /// Size of one unit in metres (or m², m³) for each code; Effective divides two of these to get
    /// the conversion factor.
    /// </summary>
    static readonly Dictionary<string, double> UnitSi = new() { { "mm", .001 }, { "cm", .01 }, { "m", 1 }, { "mm2", .000001 }, { "cm2", .0001 }, { "m2", 1 }, { "cm3", .000001 }, { "dm3", .001 }, { "m3", 1 } };
    // Mã đơn vị → ký hiệu hiển thị ("m2" → "m²").
    public static string UnitSym(string code) => (code ?? "").Replace("2", "²").Replace("3", "³");
    /// <summary>
    /// Reads the unit from a trailing "(…)" in the label, so "Diện tích (m²)" gives "m2". Labels
    /// without one return null, and such fields cannot be converted.
    /// </summary>
    public static string BaseUnit(SchedField f)
    {
        if (f == null || !f.Num || string.IsNullOrEmpty(f.Label)) return null;
        var mt = Regex.Match(f.Label, @"\((mm|cm|m|m²|cm²|mm²|m³|dm³|cm³)\)\s*$");
        return mt.Success ? mt.Groups[1].Value.Replace("²", "2").Replace("³", "3") : null;
    }

    // Các đơn vị cùng nhóm với đơn vị gốc của trường.
    public static string[] UnitsFor(SchedField f)
    {
        string b = BaseUnit(f);
        // E.g. base "mm" returns { "mm", "cm", "m" }; no base unit returns an empty array.
        return b == null ? Array.Empty<string>() : UnitCodes.FirstOrDefault(g => g.Contains(b)) ?? Array.Empty<string>();
    }

    // Trường HIỆU DỤNG cho định nghĩa bảng: gốc + đơn vị + ký hiệu + số lẻ + tổng + căn cột + tiêu đề + ẩn.
    public static SchedField Effective(SchedField f, SchedFmt m)
    {
        if (f == null) return null;
        // Works on a copy so the category's shared field is never modified.
        var e = f.Copy();
        if (m == null) return e;
        string bu = BaseUnit(f);
        // Converts only to a different unit in the same group; anything else keeps the base unit
        // and K unchanged.
        if (bu != null && !string.IsNullOrEmpty(m.Unit) && m.Unit != bu && UnitsFor(f).Contains(m.Unit))
        {
            // mm → m gives 0.001 / 1 = 0.001.
            e.K = UnitSi[bu] / UnitSi[m.Unit];   // hệ số đổi từ đơn vị gốc sang đơn vị chọn
            // The label text before its last "(" is kept: "Rộng (mm)" becomes "Rộng (m)".
            e.Label = f.Label[..f.Label.LastIndexOf('(')] + "(" + UnitSym(m.Unit) + ")";
            // Decimals shift by the factor's order of magnitude, clamped 0…6: mm → m adds 3 (0 →
            // 3), while m² → cm² (K = 10000) takes 2 − 4 and clamps to 0.
            e.Dec = Math.Max(0, Math.Min(6, f.Dec + (int)Math.Round(-Math.Log10(e.K))));
        }
        // The symbol follows the chosen unit when it belongs to the group, otherwise the base
        // unit.
        if (m.Sym && bu != null) e.Sym = UnitSym(!string.IsNullOrEmpty(m.Unit) && UnitsFor(f).Contains(m.Unit) ? m.Unit : bu);
        if (!string.IsNullOrWhiteSpace(m.Head)) e.Label = m.Head.Trim();   // tên hiện trên tiêu đề cột
        // A negative Dec or Sum means "keep the field's default"; Sum 1 switches summing on and
        // any other non-negative value switches it off.
        if (m.Dec >= 0 && f.Num) e.Dec = Math.Min(6, m.Dec);
        if (m.Sum >= 0 && f.Num) e.Sum = m.Sum == 1;
        // Căn cột: L / C / R, "" = mặc định.
        e.Align = m.Align == "L" || m.Align == "C" || m.Align == "R" ? m.Align : "";
        // Hidden columns still take part in grouping and sorting; Cells drops them only at the
        // end.
        e.Hide = m.Hide;
        return e;
    }

    // Trường của bảng: trường gốc của danh mục, hoặc trường tính (Calcs).
    public static SchedField FieldOf(Cat cat, SchedDef d, string key)
    {
        // Category fields are looked up first, so a calculated field using the same key never
        // replaces one.
        var f = cat.Field(key);
        if (f != null) return f;
        var ca = d.Calcs.FirstOrDefault(q => q.Key == key);
        // Calculated fields are always numeric; decimals clamped to 0…6, and the key is shown when
        // there is no label.
        return ca == null ? null : new SchedField { Key = ca.Key, Label = string.IsNullOrEmpty(ca.Label) ? ca.Key : ca.Label, Num = true, Dec = Math.Max(0, Math.Min(6, ca.Dec)), Sum = ca.Sum };
    }

    // Nội dung bảng: các dòng ô đã định dạng, kèm tiêu đề, độ rộng và căn lề từng cột hiện.
    public static List<string[]> Cells(CadDocument doc, SchedDef d, out string[] headers, out double?[] widths)
        => Cells(doc, d, out headers, out widths, out _);
    public static List<string[]> Cells(CadDocument doc, SchedDef d, out string[] headers, out double?[] widths, out string[] aligns)
    {
        var c = CatOf(d.Cat);
        // Keys that resolve to no field are dropped.
        var fields = d.Fields.Select(k => Effective(FieldOf(c, d, k), d.FmtOf(k))).Where(f => f != null).ToList();
        // These fallback fields take no per-column formatting.
        if (fields.Count == 0) fields = c.Default.Select(c.Field).Select(f => f.Copy()).ToList();
        // Đã ẩn hết cột thì hiện lại tất cả.
        if (fields.All(f => f.Hide)) foreach (var f in fields) f.Hide = false;
        List<Storey> sts = null;
        // Storeys without a region are left out; any failure leaves the list null, and StoreyAt
        // then uses each row's fallback.
        try { sts = Storeys.Get(KcCad.Load(doc)).Where(t => t.HasRegion).ToList(); }
        catch { }
        var ctx = new Ctx { Doc = doc, Sts = sts };
        // Rows of the open drawing pass the model's visibility filter and get an empty file name.
        var rows = Common(doc, c.Rows(ctx), "");
        // Thêm dòng từ các bản vẽ liên kết đang bật.
        if (d.Links)
            foreach (var l in KtDwgLink.Load(doc))
            {
                if (!l.On) continue;
                // Links whose drawing cannot be opened are skipped.
                var ld = KtMonitor.LinkDoc(KtDwgLink.FullPath(doc, l), out _);
                if (ld == null) continue;
                List<Storey> lsts = null;
                try { lsts = Storeys.Get(KcCad.Load(ld)).Where(t => t.HasRegion).ToList(); } catch { }
                // Backslashes become slashes so the file name is split out the same way on any
                // platform; a failure in one link drops only that link's rows.
                try { rows.AddRange(Common(ld, c.Rows(new Ctx { Doc = ld, Sts = lsts }), Path.GetFileNameWithoutExtension(l.Path.Replace('\\', '/')))); } catch { }
            }
        // Trường tính: công thức theo tên trường của cùng dòng.
        foreach (var r in rows)
            foreach (var ca in d.Calcs)
                r[ca.Key] = Calc.Eval(ca.Expr, r);
        // Filters see the full row, including columns not shown; each Item keeps only the chosen
        // fields, in column order.
        var items = rows.Where(r => Pass(r, d.Filters)).Select(r => new Item { V = fields.Select(f => r.TryGetValue(f.Key, out var v) ? v : null).ToArray() }).ToList();
        if (d.Group)
        {
            // Gộp các dòng có cùng giá trị đã định dạng ở mọi cột không cộng; cột cộng lấy tổng.
            var dict = new Dictionary<string, Item>();
            var outG = new List<Item>();
            foreach (var it in items)
            {
                // The key joins the formatted values of non-summed columns, with summed columns
                // contributing "", so two doors "D1", 900 × 2100 with SL 1 each merge into one
                // line with SL 2. Formatting first means values equal after rounding also merge.
                string key = string.Join("\u0001", fields.Select((f, i) => f.Sum ? "" : Fmt(f, it.V[i])));
                if (!dict.TryGetValue(key, out var g))
                {
                    // The first member of a group is cloned so its sums never write back into
                    // another item.
                    g = new Item { V = (object[])it.V.Clone() };
                    dict[key] = g;
                    outG.Add(g);
                    continue;
                }
                for (int i = 0; i < fields.Count; i++)
                    if (fields[i].Sum) g.V[i] = D(g.V[i]) + D(it.V[i]);
            }
            items = outG;
        }
        var keys = new List<Tuple<int, bool>>();
        // Explicit sorts first (unknown or repeated fields skipped), then every other column
        // ascending in column order as tie-breakers.
        foreach (var s in d.Sorts) { int i = fields.FindIndex(f => f.Key == s.Field); if (i >= 0 && !keys.Any(k => k.Item1 == i)) keys.Add(Tuple.Create(i, s.Desc)); }
        for (int i = 0; i < fields.Count; i++) if (!keys.Any(k => k.Item1 == i)) keys.Add(Tuple.Create(i, false));
        // Descending keys reverse the comparison.
        items.Sort((x, y) => { foreach (var k in keys) { int d2 = Cmp(x.V[k.Item1], y.V[k.Item1]); if (d2 != 0) return k.Item2 ? -d2 : d2; } return 0; });

        int off = d.Stt != false ? 1 : 0;   // cột STT
        int nc = fields.Count + off;
        // The label column for subtotal and total lines is the first visible non-summed column.
        int gf = fields.FindIndex(f => !f.Sum && !f.Hide);  // cột nhãn = cột CHỮ hiển thị đầu tiên (hoặc STT)
        if (gf < 0 && !d.Stt) gf = fields.FindIndex(f => !f.Hide);   // bảng toàn cột tính, STT tắt
        // With no such column, the label goes in STT (index 0) when shown, or nowhere (-1).
        int lc = gf >= 0 ? gf + off : (d.Stt ? 0 : -1);
        // Subtotals follow the first sort field, which is also the first sort key, so equal values
        // arrive together.
        int subIx = d.Sub && d.Sorts.Count > 0 ? fields.FindIndex(f => f.Key == d.Sorts[0].Field) : -1;
        var rs = new List<string[]>();
        int stt = 0;
        double[] sub = new double[fields.Count], tot = new double[fields.Count];
        string cur = null;
        bool has = false;
        // Writes a subtotal line with the label and the summed columns, then zeroes the running
        // subtotals for the next group.
        Action<string> closeG = label =>
        {
            var r = Enumerable.Repeat("", nc).ToArray();
            if (lc >= 0) r[lc] = label;
            for (int i = 0; i < fields.Count; i++) if (fields[i].Sum) r[i + off] = Fmt(fields[i], sub[i]);
            rs.Add(r);
            Array.Clear(sub, 0, sub.Length);
        };
        foreach (var it in items)
        {
            if (subIx >= 0)
            {
                // Breaks are detected on the formatted value: storeys "T1", "T1", "T2" give two
                // rows, "Cộng T1", one row, then "Cộng T2" after the loop.
                string ss = Fmt(fields[subIx], it.V[subIx]);
                if (cur != null && ss != cur) closeG("Cộng " + cur);
                cur = ss;
            }
            var r = new string[nc];
            if (d.Stt) r[0] = (++stt).ToString(CI);
            // Subtotals and totals add raw values through D, not the rounded text.
            for (int i = 0; i < fields.Count; i++) { r[i + off] = Fmt(fields[i], it.V[i]); if (fields[i].Sum) { sub[i] += D(it.V[i]); tot[i] += D(it.V[i]); } }
            rs.Add(r);
            has = true;
        }
        if (subIx >= 0 && cur != null) closeG("Cộng " + cur);
        // An empty result gets one placeholder row so the table is never blank.
        if (!has)
        {
            var r = Enumerable.Repeat("", nc).ToArray();
            r[Math.Max(0, lc)] = "(không có cấu kiện nào)";
            rs.Add(r);
        }
        else if (d.Total && fields.Any(f => f.Sum))
        {
            var r = Enumerable.Repeat("", nc).ToArray();
            if (lc >= 0) r[lc] = "TỔNG CỘNG";
            for (int i = 0; i < fields.Count; i++) if (fields[i].Sum) r[i + off] = Fmt(fields[i], tot[i]);
            rs.Add(r);
        }
        // Bỏ các cột ẩn; mỗi cột hiện có tiêu đề riêng.
        var vis = Enumerable.Range(0, nc).Where(i => i < off || !fields[i - off].Hide).ToArray();
        if (vis.Length < nc)
            for (int r = 0; r < rs.Count; r++) rs[r] = vis.Select(i => rs[r][i]).ToArray();
        headers = vis.Select(i => i < off ? "STT" : fields[i - off].Header).ToArray();
        aligns = vis.Select(i => i < off ? "" : (fields[i - off].Align ?? "")).ToArray();
        widths = new double?[vis.Length];
        for (int i = 0; i < vis.Length; i++)
        {
            int nw = headers[i].Length;
            foreach (var r in rs) nw = Math.Max(nw, (r[i] ?? "").Length);
            // Width ≈ 0.72 per character of the longest cell or header + 3, clamped 6…36; a
            // 20-character column gives 17.4 → 17.
            widths[i] = Math.Max(6, Math.Min(36, Math.Round(0.72 * nw + 3)));
        }
        return rs;
    }

    // ---------------- Trường tính (công thức) ----------------
    // Biểu thức số: + - * / ^, so sánh (>= <= <> != > < =), ngoặc, tên trường của dòng và các hàm
    // ROUND, FLOOR, CEIL, MIN, MAX, ABS, SQRT, IF. Đối số ngăn bằng ";" (hoặc ",").
    public static class Calc
    {
        public static object Eval(string expr, Dictionary<string, object> row)
        {
            try
            {
                // Parses and evaluates in one pass over the normalised text.
                var p = new P { S = Norm(expr), Row = row };
                double v = p.Cmp();
                p.Ws();
                // Characters left after a complete expression make the result NaN, as does any
                // exception.
                return p.I < p.S.Length ? double.NaN : v;
            }
            catch { return double.NaN; }
        }

        // Kiểm tra công thức với các tên trường cho trước; trả về thông báo lỗi hoặc null.
        public static string Check(string expr, IEnumerable<string> keys)
        {
            // Every known key is set to 1 so the formula can be evaluated without real data.
            var row = new Dictionary<string, object>();
            foreach (var k in keys) row[k] = 1d;
            // Strict makes unknown names throw, and the message is returned; positions reported
            // are 1-based.
            var p = new P { S = Norm(expr), Row = row, Strict = true };
            try
            {
                p.Cmp();
                p.Ws();
                return p.I < p.S.Length ? "thừa ký tự từ vị trí " + (p.I + 1) : null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        static string Norm(string e)
        {
            e = (e ?? "").Replace('×', '*').Replace('÷', '/');
            // A comma between digits is a decimal comma: "1,5*DAI" becomes "1.5*DAI". So
            // "MAX(1,5)" reads as the single number 1.5, while "MAX(1, 5)" keeps two arguments.
            e = Regex.Replace(e, @"(?<=\d),(?=\d)", ".");   // dấu phẩy thập phân
            // Remaining commas become ";" argument separators.
            return e.Replace(',', ';');
        }

        /// <summary>
        /// Recursive-descent parser that evaluates as it reads; precedence from lowest: one
        /// comparison, + −, * /, ^, unary signs, then atoms.
        /// </summary>
        sealed class P
        {
            public string S;
            public int I;
            public Dictionary<string, object> Row;
            public bool Strict;

            public void Ws() { while (I < S.Length && char.IsWhiteSpace(S[I])) I++; }

            /// <summary>
            /// Skips whitespace, then consumes t only if it appears literally at the current
            /// position.
            /// </summary>
            bool Eat(string t)
            {
                Ws();
                if (string.CompareOrdinal(S, I, t, 0, t.Length) == 0) { I += t.Length; return true; }
                return false;
            }

            public double Cmp()
            {
                double a = Add();
                // Two-character operators are tried before ">" and "<", otherwise ">=" would be
                // read as ">" followed by "=".
                foreach (var op in new[] { ">=", "<=", "<>", "!=", ">", "<", "=" })
                {
                    if (!Eat(op)) continue;
                    double b = Add();
                    // Only one comparison per level, returning 1 or 0; "=" allows a 1e-9 tolerance
                    // while "<>" and "!=" compare exactly.
                    return op switch
                    {
                        ">=" => a >= b ? 1 : 0,
                        "<=" => a <= b ? 1 : 0,
                        "<>" or "!=" => a != b ? 1 : 0,
                        ">" => a > b ? 1 : 0,
                        "<" => a < b ? 1 : 0,
                        _ => Math.Abs(a - b) < 1e-9 ? 1 : 0,
                    };
                }
                return a;
            }

            double Add()
            {
                double a = Mul();
                while (true)
                {
                    if (Eat("+")) a += Mul();
                    else if (Eat("-")) a -= Mul();
                    else break;
                }
                return a;
            }

            double Mul()
            {
                double a = Pow();
                while (true)
                {
                    if (Eat("*")) a *= Pow();
                    else if (Eat("/")) a /= Pow();
                    else break;
                }
                return a;
            }

            double Pow()
            {
                double a = Una();
                // Right-associative: 2^3^2 = 2^9 = 512. The base is read through Una, so -2^2
                // gives (-2)^2 = 4.
                return Eat("^") ? Math.Pow(a, Pow()) : a;
            }

            double Una()
            {
                if (Eat("-")) return -Una();
                if (Eat("+")) return Una();
                return Atom();
            }

            double Atom()
            {
                Ws();
                if (Eat("("))
                {
                    double inner = Cmp();
                    if (!Eat(")")) throw new Exception("thiếu dấu )");
                    return inner;
                }
                int st = I;
                // Numbers are runs of digits and dots with an optional exponent, parsed
                // invariantly.
                if (I < S.Length && (char.IsDigit(S[I]) || S[I] == '.'))
                {
                    while (I < S.Length && (char.IsDigit(S[I]) || S[I] == '.')) I++;
                    if (I < S.Length && (S[I] == 'e' || S[I] == 'E'))
                    {
                        I++;
                        if (I < S.Length && (S[I] == '+' || S[I] == '-')) I++;
                        while (I < S.Length && char.IsDigit(S[I])) I++;
                    }
                    return double.Parse(S.Substring(st, I - st), NumberStyles.Float, CI);
                }
                while (I < S.Length && (char.IsLetterOrDigit(S[I]) || S[I] == '_')) I++;
                if (I == st) throw new Exception("thiếu số / trường ở vị trí " + (I + 1));
                string name = S.Substring(st, I - st);
                if (Eat("("))
                {
                    var args = new List<double>();
                    if (!Eat(")"))
                    {
                        // Arguments are separated by ";" after normalisation; missing arguments
                        // read as 0 through Arg.
                        do args.Add(Cmp()); while (Eat(";"));
                        if (!Eat(")")) throw new Exception("thiếu dấu ) của " + name);
                    }
                    double Arg(int k) => k < args.Count ? args[k] : 0;
                    // Function names are case-insensitive.
                    switch (name.ToUpperInvariant())
                    {
                        // The digit count is clamped to 0…10 and halves round away from zero, so
                        // ROUND(2.5) = 3.
                        case "ROUND": return Math.Round(Arg(0), args.Count > 1 ? (int)Math.Max(0, Math.Min(10, Arg(1))) : 0, MidpointRounding.AwayFromZero);
                        case "FLOOR": return Math.Floor(Arg(0));
                        case "CEIL": return Math.Ceiling(Arg(0));
                        case "MIN": return args.Count > 0 ? args.Min() : 0;
                        case "MAX": return args.Count > 0 ? args.Max() : 0;
                        case "ABS": return Math.Abs(Arg(0));
                        case "SQRT": return Math.Sqrt(Arg(0));
                        // Any non-zero condition selects the second argument.
                        case "IF": return Arg(0) != 0 ? Arg(1) : Arg(2);
                        default: throw new Exception("hàm lạ " + name);
                    }
                }
                // Row keys are matched exactly as written.
                if (Row != null && Row.TryGetValue(name, out var v))
                {
                    if (v is double dv) return dv;
                    // Non-double values are parsed as invariant text; unparseable ones count as 0.
                    return double.TryParse(Convert.ToString(v, CI), NumberStyles.Float, CI, out var pv) ? pv : 0;
                }
                if (Strict) throw new Exception("không có trường " + name);
                // Unknown names evaluate to 0 except when checking.
                return 0;
            }
        }
    }

    // ---------------- Nhận diện bảng tuỳ biến đã vẽ ----------------
    public static bool IsSchedule(Entity e) => e is Insert && Kx.Has(e, Tag);

    // Lọc dòng theo bộ lọc hiển thị của mô hình, điền các trường giai đoạn / phương án / tệp.
    static List<Dictionary<string, object>> Common(CadDocument doc, List<Dictionary<string, object>> rows, string file)
    {
        // Phases are read once per document and shared by every row.
        var phases = KtModelVis.Phases(KcCad.Load(doc));
        // A null filter keeps every row.
        var pass = KtModelVis.ScheduleFilter(doc);
        var xc = new List<Dictionary<string, object>>(rows.Count);
        foreach (var r in rows)
            if (!r.TryGetValue("_E", out var ev) || ev is not Entity sch || pass == null || pass(sch))
            {
                // Rows without an entity are kept and get no phase fields.
                if (r.TryGetValue("_E", out ev) && ev is Entity src) KtModelVis.Fields(doc, src, phases, r);
                r["TEP"] = file; xc.Add(r);   // file liên kết gốc của dòng (rỗng = file đang mở)
            }
        return xc;
    }

    public static SchedDef DefOf(Entity t)
    {
        var vs = Kx.Values(t, Tag);                 // [v1, cao chữ, AUTO, băm, mảnh định nghĩa…]
        // Fewer than five values means no definition is stored, so the table is not a custom
        // schedule.
        if (vs.Count < 5) return null;
        var sb = new StringBuilder();
        // Chunks from the fifth value on are joined in order; non-string values are skipped.
        foreach (var p in vs.Skip(4)) if (p is string s) sb.Append(s);
        return SchedDef.Decode(sb.ToString());
    }

    /// <summary>
    /// Returns 0 when no height is stored; Replace then picks a default.
    /// </summary>
    static double HeightOf(Entity t) { var vs = Kx.Values(t, Tag); return vs.Count >= 2 && vs[1] is double v ? v : 0; }

    static void Mark(Entity t, SchedDef d, double h, List<string[]> cells)
    {
        // This order must match the indexes read by DefOf, HeightOf and Follow; the hash lets
        // Follow tell whether content changed.
        var vs = new List<object> { "v1", h, "AUTO", KtSchedules.Hash(cells) };
        string code = d.Encode();                   // mỗi mảnh ≤ 120 ký tự
        // A 250-character code is stored as chunks of 120, 120 and 10.
        for (int i = 0; i < code.Length; i += 120) vs.Add(code.Substring(i, Math.Min(120, code.Length - i)));
        Kx.Set(t, Tag, vs.ToArray());
    }

    // Vẽ bảng theo định nghĩa tại (x, y) với cao chữ h và ghi định nghĩa lên bảng.
    public static Insert Make(CadEditor ed, SchedDef d, double x, double y, double h)
    {
        // The same cells are drawn and hashed, so the stored hash matches what is shown.
        var cells = Cells(ed.Doc, d, out var headers, out var widths, out var aligns);
        var t = KtTables.Make(ed, string.IsNullOrWhiteSpace(d.Title) ? CatOf(d.Cat).DefTitle : d.Title, headers, cells, x, y, h, widths, Tag, aligns);
        Mark(t, d, h, cells);
        return t;
    }

    // Sửa bảng = vẽ lại tại chỗ; trả về insert MỚI, giữ layer, block chứa và trạng thái chọn.
    public static Insert Replace(CadEditor ed, Insert t, SchedDef d)
    {
        double h = HeightOf(t);
        // !(h > 0) also catches NaN, since every comparison with NaN is false.
        if (!(h > 0)) h = 2.5 * KtDims.Scale(ed.Doc);
        var o = t.InsertPoint;
        // The new table is built at the old insertion point, so it replaces the old one in place.
        var n = Make(ed, d, o.X, o.Y, h);
        if (t.Layer != null) n.Layer = t.Layer;
        // Selection and owner are read before the old table is deleted.
        bool sel = ed.Selection.Contains(t);
        var owner = t.Owner as BlockRecord;
        ed.Delete(new List<Entity> { t });
        // Bảng nằm trong một block thì vẽ lại vào chính block đó.
        if (owner != null && owner != ed.Doc.ModelSpace) ed.AddTo(owner, new List<Entity> { n }, "Bảng thống kê");
        else ed.AddEntities(new List<Entity> { n }, "Bảng thống kê");
        // The selection swaps to the new insert so the user still has the same table selected.
        if (sel) { ed.Selection.Remove(t); ed.Selection.Add(n); }
        return n;
    }

    static IEnumerable<Insert> AllSchedules(CadDocument doc)
    {
        // Scans model space, then the block records of other layouts.
        foreach (var e in doc.ModelSpace.Entities)
            if (e is Insert x && Kx.Has(x, Tag)) yield return x;
        // Bảng trên các layout khác.
        foreach (var rec in doc.BlockRecords)
            if (rec != doc.ModelSpace && rec.Layout != null)
                foreach (var e in rec.Entities)
                    if (e is Insert x && Kx.Has(x, Tag)) yield return x;
    }

    // Vẽ lại các bảng tuỳ biến bị ảnh hưởng khi mô hình đổi: danh mục của bảng nhận đối tượng đã sửa
    // và nội dung tính lại khác băm đã lưu trên bảng.
    public static int Follow(CadEditor ed, HashSet<Entity> touched)
    {
        if (ed == null || touched == null || touched.Count == 0) return 0;
        var doc = ed.Doc;
        var tabs = AllSchedules(doc).ToList();
        if (tabs.Count == 0) return 0;
        var tset = new HashSet<Entity>(tabs, ReferenceEqualityComparer.Instance);
        // Tables, the schedules themselves and projection copies are excluded, so redrawing a
        // schedule does not count as a model change; detached entities skip the projection check.
        var snap = touched.Where(e => !(e is TableEntity) && !tset.Contains(e) && (e.Document != null ? !Kx.Has(e, "VNM_VIEW") : true)).ToList();
        if (snap.Count == 0) return 0;
        int replaced = 0;
        // Cùng định nghĩa chỉ tính một lần.
        var memo = new Dictionary<string, List<string[]>>();
        foreach (var t in tabs)
        {
            var d = DefOf(t);
            if (d == null) continue;
            var cat = CatOf(d.Cat);
            // A Trigger that throws counts as a match, so the table is still checked.
            if (!snap.Any(e => { try { return cat.Trigger(e); } catch { return true; } })) continue;
            string code = d.Encode();
            if (!memo.TryGetValue(code, out var rows))
            {
                try { rows = Cells(doc, d, out _, out _); }
                catch { rows = null; }
                memo[code] = rows;
            }
            if (rows == null) continue;
            var v = Kx.Values(t, Tag);                          // [v1, cao chữ, AUTO, băm, …]
            string oldH = v.Count >= 4 ? S(v[3]) : "";
            if (KtSchedules.Hash(rows) == oldH) continue;       // nội dung không đổi ⇒ giữ bảng
            // Replace computes the cells again while drawing.
            Replace(ed, t, d);
            replaced++;
        }
        if (replaced > 0)
            ed.AutoNote = "Đã tự cập nhật " + replaced + " bảng thống kê tùy biến theo mô hình (Ctrl+Z hoàn tác cả bước).";
        return replaced;
    }

    // ---------------- Bảng Properties ----------------
    public static string Describe(SchedDef d, out string fields, out string filters, out string sorts)
    {
        var c = CatOf(d.Cat);
        // Fields that resolve to nothing show their raw key.
        fields = string.Join(", ", d.Fields.Select(k => FieldOf(c, d, k)?.Label ?? k));
        // Filters and sorts look up only category fields, so calculated fields show their key.
        filters = d.Filters.Count == 0 ? "(không)" : string.Join("; ", d.Filters.Select(f => (c.Field(f.Field)?.Label ?? f.Field) + " " + f.Op + " " + f.Value));
        sorts = d.Sorts.Count == 0 ? "(theo thứ tự cột)" : string.Join(", ", d.Sorts.Select(s => (c.Field(s.Field)?.Label ?? s.Field) + (s.Desc ? " ↓" : " ↑")));
        return c.Name;
    }

    public static string DescribeFmts(SchedDef d)
    {
        var c = CatOf(d.Cat);
        // Only formats that differ from default are described, each as "label: settings".
        return string.Join("; ", d.Fmts.Where(m => !m.IsDefault).Select(m =>
        {
            var f = Effective(FieldOf(c, d, m.Key), m);
            var bits = new List<string>();
            if (m.Hide) bits.Add("ẩn");
            // "L" shows as left, "R" as right, and any other non-empty value as centre.
            if (m.Align != "") bits.Add(m.Align == "L" ? "trái" : m.Align == "R" ? "phải" : "giữa");
            if (m.Dec >= 0) bits.Add(m.Dec + " số lẻ");
            if (m.Sym) bits.Add("ký hiệu");
            if (m.Sum >= 0) bits.Add(m.Sum == 1 ? "cộng tổng" : "không cộng");
            return (f != null ? f.Label : m.Key) + (bits.Count > 0 ? ": " + string.Join(", ", bits) : "");
        }));
    }

    // Hộp sửa định nghĩa bảng do shell gắn vào.
    public static bool UseDialog => DialogHook != null && (DialogOk == null || DialogOk());
    /// <summary>
    /// Set from outside; UseDialog is true when it is set and DialogOk is absent or returns true.
    /// </summary>
    public static Func<CadEditor, SchedDef, SchedDef> DialogHook;
    public static Func<bool> DialogOk;

    public static void Rows(CadEditor ed, Insert t, List<PropRow> o)
    {
        var d = DefOf(t);
        if (d == null) return;
        string fields = Describe(d, out string fieldsText, out string filters, out string sorts);
        // Each edit clones the definition, changes the clone and redraws the table between Begin
        // and End, so it is one undoable step; End runs even if the redraw throws.
        Func<Action<SchedDef>, string, string> apply = (ch, what) =>
        {
            var nd = d.Clone(); ch(nd);
            ed.Begin(what); try { Replace(ed, t, nd); } finally { ed.End(); }
            return null;
        };
        o.Add(new PropRow
        {
            Group = "Bảng thống kê", Name = "Loại cấu kiện", Value = fields, Edit = PropEdit.Choice,
            Choices = Cats.Select(c => c.Name).ToList(),
            Set = s =>
            {
                // Choosing the current category does nothing.
                var c = Cats.FirstOrDefault(x => x.Name == s);
                if (c == null || c.Code == d.Cat) return null;
                // Fields, sorts, grouping and subtotals reset to the new category's defaults and
                // filters are cleared; the title changes only if it was blank or still the old
                // default title, and other settings are kept.
                return apply(nd => { var def = Default(c.Code); if (string.IsNullOrWhiteSpace(nd.Title) || nd.Title == CatOf(nd.Cat).DefTitle) nd.Title = def.Title; nd.Cat = c.Code; nd.Fields = def.Fields; nd.Filters.Clear(); nd.Sorts = def.Sorts; nd.Group = def.Group; nd.Sub = def.Sub; }, "Đổi loại bảng thống kê");
            },
        });
        o.Add(new PropRow
        {
            Group = "Bảng thống kê", Name = "Tiêu đề", Value = string.IsNullOrWhiteSpace(d.Title) ? CatOf(d.Cat).DefTitle : d.Title, Edit = PropEdit.Text,
            Set = s => apply(nd => nd.Title = (s ?? "").Trim(), "Tiêu đề bảng thống kê"),
        });
        // Columns, filters and sorts are shown here read-only.
        o.Add(new PropRow { Group = "Bảng thống kê", Name = "Cột", Value = fieldsText });
        o.Add(new PropRow { Group = "Bảng thống kê", Name = "Lọc", Value = filters });
        o.Add(new PropRow { Group = "Bảng thống kê", Name = "Sắp xếp", Value = sorts });
        if (d.Fmts.Count > 0) o.Add(new PropRow { Group = "Bảng thống kê", Name = "Định dạng cột", Value = DescribeFmts(d) });
        var yn = new List<string> { "Có", "Không" };
        // Picking the value already set returns without redrawing.
        Action<string, bool, Action<SchedDef, bool>> toggle = (name, v, set) => o.Add(new PropRow
        {
            Group = "Bảng thống kê", Name = name, Value = v ? "Có" : "Không", Edit = PropEdit.Choice, Choices = yn,
            Set = s => { bool nv = s == "Có"; return nv == v ? null : apply(nd => set(nd, nv), name); },
        });
        toggle("Gộp dòng giống nhau", d.Group, (x, v) => x.Group = v);
        toggle("Dòng cộng theo nhóm đầu", d.Sub, (x, v) => x.Sub = v);
        toggle("Dòng tổng cộng", d.Total, (x, v) => x.Total = v);
        toggle("Cột STT", d.Stt, (x, v) => x.Stt = v);
        // Chọn dòng "Mở hộp sửa bảng" sẽ chạy lệnh SUABTK.
        string shorts = "Cột, lọc, sắp xếp: SUABTK";
        string open = "Mở hộp sửa bảng (SUABTK)…";
        // Picking the second choice only queues the SUABTK command; the row's value itself never
        // changes.
        o.Add(new PropRow
        {
            Group = "Bảng thống kê", Name = "Định nghĩa", Value = shorts, Edit = PropEdit.Choice, Choices = new List<string> { shorts, open },
            Set = s => { if (s == open) PropModel.PendingCmd = "SUABTK"; return null; },
        });
    }
}
