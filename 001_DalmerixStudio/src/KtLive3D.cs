using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;
using static Dalmerix.Studio.App;

namespace Dalmerix.Studio;

/// <summary>Dàn mặt modeling 3D từ mô hình KT (engine Kt3D, 6 mặt kín) và
/// các khối thô. Cùng một nguồn cho tab 3D Studio và IFC — tắt tab, mô hình
/// IFC thế chỗ không đổi.</summary>
public sealed class KtLive3D
{
    public sealed class Level
    {
        public string Name;
        public double Z0, Z1;
        public double Dx, Dy;
        public double[] Box;
        public double CeilZ = double.NaN;
    }
    public readonly Model3D Model = new();
    public readonly List<Level> Levels = new();
    public readonly List<string> Warn = new();
    public int Parts;
    public bool HasKt;
    public bool ByTang;
    public double Slab = 120;
    public double Ms, KtMs, MeshMs, RealMs;
    public double FurnMs, DnMs;
    public int Reused, Boxes;
    public int IfcLinked, IfcMeshes, DwgLinked;
    /// <summary>Tầm nhìn thép dài khi orbit (Studio bật, DalmerixLive tắt).</summary>
    public static bool Rebar;
    public KtRebar3D.Stats Rebars = new();
    public KtFurn3D.Stats Furn = new();
    public KtDn3D.Stats Dn = new();

    /// <summary>Thứ tự lớp như trong tab KT.</summary>
    public static readonly string[] Cats =
    {
        "TUONG", "CUA", "COT", "SAN", "TRAN",
        "MAI", "THANG", "LANCAN", "DAM", "VACHKINH",
        "DOC", "MONG", "NOITHAT",
        "DEN", "DIEN", "CAPNUOC", "THOATNUOC", "ONGGIO",
        "LIENKET", "IFC"
    };
    public static readonly string[] CatNames =
    {
        "Tường", "Cửa đi / cửa sổ", "Cột", "Sàn", "Trần",
        "Mái", "Cầu thang", "Lan can", "Dầm", "Vách kính mặt dựng",
        "Đường dốc", "Móng, giằng, bể", "Đồ nội thất",
        "Đèn", "Điện, điều hòa", "Cấp nước", "Thoát nước", "Ống gió",
        "Mô hình liên kết (Lorlefen)", "Liên kết IFC / mô hình 3D"
    };
    public static readonly HashSet<string> Hidden = new();

    // Mỗi walk entity 3D cũ đều đi qua WorldOf, Curve, Bodies... Studio phải giữ
    // mesh đã dựng giữa lần render để orbit không rebuild toàn model.
    private static Dictionary<ulong, List<Model3D.Item>> cache = new();

    /// <summary>Ô 3D thêm thép (dải ngắm): mọi vật KT của tầng + 1 tầng liền.
    /// Tường vẫn dựng lại — chỗ tường cắt dầm/thép giữ chéo mới tin.</summary>
    public double[] LevelBox(int i)
    {
        // Returns null for an out-of-range index or an empty model; callers must handle this.
        if (i < 0 || i >= Levels.Count) return null;
        var mo = Model;
        if (mo.Empty) return null;
        // Tràn đều: ô XY rộng hơn móng/cột/tường biên ở công trình tầng thấp
        const double pad = 500;
        var L = Levels[i];
        // Both ends are shifted down by Slab plus 1, so the box holds the slab under the storey
        // and stops just below the next slab. With Z0 = 0, Z1 = 3000 and Slab = 120, the range is
        // -121 to 2879.
        double z0 = L.Z0 - Slab - 1, z1 = L.Z1 - Slab - 1;
        // Vẫn sàn/tường (tràn đến Z1‑Slab−1): tim dầm mái VẪN thêm trần so với
        // cả ô — nghiêm ngặt hàng xóm hơn thì thép rỗng (nối Z=2700 tầng G).
        if (!double.IsNaN(L.CeilZ) && !Hidden.Contains("TRAN"))
            z1 = Math.Min(z1, L.CeilZ - 1);
        // Returns {x0, y0, z0, x1, y1, z1}. The XY extent is the whole model, padded by 500 on
        // each side, not just this storey.
        return new[] { mo.X0 - pad, mo.Y0 - pad, z0, mo.X1 + pad, mo.Y1 + pad, z1 };
    }

    private static bool HasWalls(CadDocument doc)
    {
        foreach (var e in doc.Entities) if (KtModel.IsWall(e)) return true;
        return false;
    }

    /// <summary><b>Một bản</b> dựng 3D live. hasWd=false: model không tường ⇒
    /// HTAG tường ở phần thừa BỎ QUA (proto dStorey:931) — nếu không Kt3D gọi
    /// WorldOf (bóc tường, giao, tham chiếu) cho bể phốt/móng cả nghìn phần tử
    /// rồi bỏ ngay; chặn Z‑1e15 cũng chẳng cứu được.</summary>
    public static KtLive3D Build(CadDocument doc)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var r = new KtLive3D();
        if (doc == null) return r;
        // QUY TẮC: MỖI phần mesh phải móc LẠI đúng
        // DKtMat của nó — không đoán tại thời điểm dựng (là nguyên nhân Studio còn
        // ăn bột mi dù 3D + bóc khối thô đã đồng bộ).
        var mats = KtMaterials.Snapshot(doc);
        var opt = new Kt3D.Opts
        {
            AtFirst = true, QuadOnly = true,
            Detail = Gfx3D.Detail,        // 0 đơn giản · 2 chi tiết, NGAY nhịp nhả
            DoorDetail = Gfx3D.Detail >= 1,
            Lib = mats
        };
        r.Slab = opt.Slab;
        KtFurn3D.BoxOnly = Gfx3D.Detail == 0;   // hộp đúng bbox: nhanh, vẫn đúng chỗ
        Kt3D.Result ktr = null;
        try
        {
            // Nếu không có tầng nào resolve được chineo, KT gốc dùng nguyên Z‑1e15..1e15.
            // Tài liệu meshonly/smoke không có layout mộng nên giữ trường hợp này; DWG lớn
            // thì phải lọc chineo giống proto dStorey:931 để không tưởng/dầm trôi về 𝓕.
            bool rangeOk = System.Linq.Enumerable.Any(TorvoLia.Storeys.Get(KcCad.Load(doc)),
                t => t.HasRegion);
            // With no storey region, the window is opened to ±1e15 so that no part is clipped
            // away.
            if (!rangeOk) opt.Win = new[] { -1e15, -1e15, 1e15, 1e15 };
            // Kt3D runs only if there are storey regions, walls, or structural members; otherwise
            // ktr stays null and all KT stages below are skipped.
            bool hasWd = rangeOk || HasWalls(doc) || KcMembers.All(doc,
                KcMembers.ProjectOf(doc)).Count > 0;
            if (hasWd) ktr = Kt3D.Build(doc, opt);
        }
        catch (Exception k) { r.Warn.Add("Kt3D: " + k.Message); }
        // Tách KTMS/mesh/furniture: bản tối ưu cần biết chi phí engine KT nằm ở đâu.
        r.KtMs = sw.Elapsed.TotalMilliseconds;
        if (ktr != null)
        {
            r.ByTang = ktr.ByTang;
            r.Warn.AddRange(ktr.Warn);
            foreach (var L in ktr.Levels)
                r.Levels.Add(new Level
                {
                    Name = L.Name, Z0 = L.Z0, Z1 = L.Z1,
                    Dx = ktr.Px - L.Ox, Dy = ktr.Py - L.Oy,
                    // Neo HTAG tầng: vách đựng MỌI thứ trong tầng. Hoặc/hoạ/phổ
                    // cách sát MẶT TƯỜNG lẫn vách — gánh sẽ khớp vách, không là HTAG
                    Box = ktr.ByTang ? L.Box : null
                });
            var cur = new Dictionary<ulong, List<Model3D.Item>>();
            foreach (var p in ktr.Parts)
            {
                var cat = CatOf(p);
                if (cat == "TRAN" && p.Level >= 0 && p.Level < r.Levels.Count)
                {
                    var L = r.Levels[p.Level];
                    // The lowest ceiling bottom more than 300 above the storey floor becomes
                    // CeilZ. This runs before the Hidden check, so CeilZ is still known when the
                    // TRAN layer is hidden.
                    if (p.Zb > L.Z0 + 300 && (double.IsNaN(L.CeilZ) || p.Zb < L.CeilZ))
                        L.CeilZ = p.Zb;
                }
                if (Hidden.Contains(cat)) continue;
                var m = MaterialOf(doc, p, mats);
                // Rgb is packed as 0xRRGGBB, and the byte casts keep only the low 8 bits of each
                // shift.
                var c = new SkiaSharp.SKColor((byte)(m.Rgb >> 16), (byte)(m.Rgb >> 8), (byte)m.Rgb);
                int js = r.Model.Items.Count;
                bool glass = p.Layer == "KT-3D-KINH" || m.Alpha < 1;
                ISurface surf = m.Plain ? null : m;   // mỏng: vải + gân màu, vách ngọc bích
                try
                {
                    // A real footprint with positive height is extruded directly and never goes
                    // into the hash cache. Four points make a box; any other count makes a prism.
                    if (p.Quad != null && p.Quad.Count >= 3 && p.Zt > p.Zb)
                    {
                        // TỨ GIÁC THẬT KT gốc dùng tất cả proto WorldOf p.q; ta phải khớp
                        // ƯU TIÊN trước phần trùng-tên, nếu không ván xéo mặt dựng sẽ bị gộp AABB.
                        var bb = p.Quad.Count == 4
                            ? BoxItems(p.Quad, p.Zb, p.Zt)
                            : PrismItems(p.Quad, p.Zb, p.Zt);
                        if (bb.Count > 0)
                        {
                            r.Model.AddItems(bb, p.Src, p.Level, c);
                            r.Parts++; r.Boxes++;
                        }
                        continue;
                    }
                    // ỐNG / ỐNG GIÓ: hull tiết diện — không vẽ AABB
                    if (p.HullPts != null && p.HullFaces != null)
                    {
                        // quad mặt rải tam giác (nắp ống hộp 284 mặt) — ≤12 mặt giữ
                        // quad gốc (LOD/pick/NGẮM đọc), tam giác rải PHẲNG 1 mức
                        List<Model3D.Item> hs;
                        // Hulls with more than 12 faces, all triangles, are merged into one flat
                        // triangle item. Smaller or mixed hulls keep one item per face.
                        if (p.HullFaces.Count > 12 &&
                            System.Linq.Enumerable.All(p.HullFaces, f => f.Length == 3))
                        {
                            var pts = new List<double>();
                            foreach (var f in p.HullFaces)
                                foreach (int i in f) pts.AddRange(p.HullPts[i]);
                            hs = new() { KtFamGeo.Item(pts) };
                        }
                        else
                            hs = HullItems(p.HullPts, p.HullFaces);
                        if (hs.Count > 0)
                        {
                            r.Model.AddItems(hs, p.Src, p.Level, c);
                            r.Parts++; r.Boxes++;
                        }
                        continue;
                    }
                    ulong k = Hash(p.B);
                    // The cache from the previous build is checked first, then this build's own
                    // entries; a hit is re-added to cur so it survives the swap at the end of the
                    // part loop.
                    if (cache.TryGetValue(k, out var cached) || cur.TryGetValue(k, out cached))
                    {
                        r.Model.AddItems(cached, p.Src, p.Level, c);
                        cur[k] = cached;
                        r.Parts++; r.Reused++;
                        continue;
                    }
                    byte[] acis;
                    // A B-rep that cannot be written as ACIS is skipped silently; the finally
                    // block still runs but has no new items to tag.
                    try { acis = AcisWriter.Solid(p.B); } catch { continue; }
                    int s0 = r.Model.Items.Count;
                    if (r.Model.AddAcis(acis, true, c, p.Src, p.Level) > 0)
                    {
                        r.Parts++;
                        // The items just appended by AddAcis are stored as one cache entry, so a
                        // later part with the same B-rep hash reuses them and skips ACIS writing
                        // and meshing.
                        cur[k] = r.Model.Items.GetRange(s0, r.Model.Items.Count - s0);
                    }
                }
                finally
                {
                    // PartOf tách theo loại THẬT (tip/tủ/hộp → ndt; dầm kính → dam)
                    for (int i = js; i < r.Model.Items.Count; i++)
                    {
                        r.Model.Items[i].Cat = cat;
                        if (glass) r.Model.Items[i].Glass = true;
                        r.Model.Items[i].Surf = surf;
                        r.Model.Items[i].Sub = p.What;   // part pick: này/chậu/khay
                        r.Model.Items[i].Mat = m;        // NGẮM 3D: tên VẬT LIỆU
                        r.Model.Items[i].Lamp = p.Lamp;  // đèn chùm: 1 entity Insert nhiều đuốc
                    }
                }
            }
            // The cache is replaced, not merged: only meshes used by this build are kept, so
            // meshes of deleted or changed parts are dropped and the dictionary cannot grow across
            // rebuilds.
            cache = cur;
            r.HasKt = r.Parts > 0;
            // THÉP DÀI anchor tim ảo ngoài mái: tán thép = mái công trình, KHÔNG
            // bóp (Studio + xuất 3D); live tắt Rebar → khung trong mái như cũ
            if (Rebar)
                try { r.Rebars = KtRebar3D.AddTo(r.Model, doc, ktr,
                          !Hidden.Contains("THEP"), !Hidden.Contains("THEPDAI"), r.Levels); }
                catch (Exception k) { r.Warn.Add("thép 3D: " + k.Message); }
        }
        r.MeshMs = sw.Elapsed.TotalMilliseconds - r.KtMs;

        Model3D dg = null;
        try
        {
            // KxDwgToKt đã nở MỌI block của proto — block khung thì KT đã meshify.
            // Chỉ giữ lại khối kỹ thuật KXIFC (DALMERIX_MH3D là vật REF trỏ chung 1
            // definition: giữ cả 2 = đúp đè 2 lớp khác phiên bản, def lớp dán ăn nhầm)
            // viền/nét Studio facet-per-part: lên Studio = full edge, chua ISO 858 break.
            bool hk = r.HasKt;
            // Only entities that pass this filter are meshed by Model3D.Build. DALMERIX_MH3D entities
            // are taken only when the KT engine produced parts.
            dg = Model3D.Build(doc, null,
                e => (hk && Kx.Has(e, "DALMERIX_MH3D"))
                  || KtIfcToLorlefen.IsMesh(e));
        }
        catch (Exception k) { r.Warn.Add("3D: " + k.Message); }
        // FurnMs first holds the start time; further down it becomes the elapsed time of the furniture
        // stage.
        r.FurnMs = sw.Elapsed.TotalMilliseconds;
        int furn0 = r.Model.Items.Count;

        // Đồ nội thất — CỔNG (DalmerixStudio.cs).
        // Bản SKP box‑only cũ
        // đứng 5,11 ms
        // thành mesher bằng view core (ấn chìm 191 mm liên tiếp) + Z bìa 2800. Cổng:
        // lần mở đầu CHỈ Studio (FurnOn=true) · DalmerixLive tươi nguyên cost cũ. DIEN/
        // CAPNUOC/THOATNUOC vẫn chỉ toggle vẽ — proto ĐÚNG: KTDEP/KTDRW gửi SKP.
        {
            // Furniture is built when NOITHAT is shown, or when any model-space Insert is
            // in-place. When FurnOn is false, AddTo gets true as its last argument and the stats
            // are thrown away.
            if (FurnOn || System.Linq.Enumerable.Any(
                    doc.ModelSpace.Entities.OfType<Insert>(), KtFamily.IsInPlace))  // block cổ (KTOBJ)/in-place = bảng vẽ → SuDung
            try
            {
            var lvls = new List<KtFurn3D.Level>();
            if (ktr != null)
                foreach (var L in ktr.Levels)
                    lvls.Add(new KtFurn3D.Level
                    {
                        Z0 = L.Z0, Box = ktr.ByTang ? L.Box : null,
                        Dx = ktr.Px - L.Ox, Dy = ktr.Py - L.Oy
                    });
            var st = KtFurn3D.AddTo(r.Model, doc, lvls, dg?.Owners, !FurnOn);
            // Δ render CHỈ khi FurnOn (dryrun/live KT5D = 0 — ratchet),
            // tách furn khối thô / family / scan SAU để KT_ROW + ACTION.
            if (FurnOn) r.Furn = st;
        } catch (Exception k) { r.Warn.Add("nội thất 3D: " + k.Message); }
        }
        r.FurnMs = sw.Elapsed.TotalMilliseconds - r.FurnMs;
        // Ổ cắm/công tắc/ống đèn … "NOITHAT" khi AddInsert không TAG 3D gán ở đó,
        // ai sau ghi đè ghi đè (nội thất vẫn chỉ Studio Cat đúng)
        for (int k = furn0; k < r.Model.Items.Count; k++)
            if (r.Model.Items[k].Cat == null) r.Model.Items[k].Cat = "NOITHAT";
        // The merged Model3D.Build items are tagged KHAC when they have no category. That is why
        // the furniture index range ends before Merge.
        int meph = r.Model.Items.Count;
        if (dg != null) r.Model.Merge(dg);
        for (int k = meph; k < r.Model.Items.Count; k++)
            if (r.Model.Items[k].Cat == null)   // IFC lưới/cột/viền: nút KHAC
                r.Model.Items[k].Cat = "KHAC";

        // Công trình live (Lorlefen & cả IFC mỗi tầng): KT có tường — proto GD3D
        // dStorey:931 bỏ qua tầng không tường (HTAG của dtStorey chỉ từ tường
        // trong tầng); không có KT → cử timbang ép tầng.
        double dn0 = sw.Elapsed.TotalMilliseconds;
        try { r.Dn = KtDn3D.AddTo(r.Model, doc, r.Levels, r.Slab, Hidden, r.Warn); }
        catch (Exception k) { r.Warn.Add("điện nước 3D: " + k.Message); }
        r.DnMs = sw.Elapsed.TotalMilliseconds - dn0;
        try { r.IfcMeshes = KtIfcToLorlefen.AddMeshes(r.Model, doc, r.Levels, Hidden); }
        catch (Exception k) { r.Warn.Add("khối IFC: " + k.Message); }
        try
        {
            if (!Hidden.Contains("LIENKET"))
                r.DwgLinked = KtDwgLink.AddTo(r.Model, doc, Hidden, r.Dn.Runs, r.Warn);
        }
        catch (Exception k) { r.Warn.Add("liên kết mô hình Lorlefen: " + k.Message); }
        try
        {
            // Studio: tắt cat IFC = không timer/đọc tệp/detect (proto LoadModel:227)
            if (!Hidden.Contains("IFC"))
                r.IfcLinked = KtIfcLink.AddTo(r.Model, doc, r.Warn);
        }
        catch (Exception k) { r.Warn.Add("liên kết IFC: " + k.Message); }
        r.Ms = sw.Elapsed.TotalMilliseconds;
        // RealMs is what is left after the KT, mesh and furniture times: the merge,
        // electrical/plumbing and linked-model stages.
        r.RealMs = r.Ms - r.KtMs - r.MeshMs - r.FurnMs;
        return r;
    }

    /// <summary>Mô hình 3D show bản vẽ SẠCH: KHÔNG nét điện nước/thoát nước
    /// và không mô hình liên kết. Mesh đầy đủ dùng Build().</summary>
    public static KtLive3D BuildNoMep(CadDocument doc)
    {
        // Ẩn tạm các lớp điện nước + mô hình liên kết chưa ẩn, dựng xong trả lại.
        var added = KtDn3D.Cats.Concat(new[] { "LIENKET" })
            .Where(c => !Hidden.Contains(c)).ToList();
        foreach (var c in added) Hidden.Add(c);
        try { return Build(doc); }
        finally { foreach (var c in added) Hidden.Remove(c); }
    }

    public static bool FurnOn
    {
        get => !Hidden.Contains("NOITHAT");
        // Visibility of NOITHAT is stored only in Hidden; setting it changes every later Build.
        set { if (value) Hidden.Remove("NOITHAT"); else Hidden.Add("NOITHAT"); }
    }

    public static string CatOf(Kt3D.Part p)
    {
        // An explicit part category wins; the layer map is only used as a fallback, and unknown
        // layers give KHAC.
        if (!string.IsNullOrEmpty(p.Cat)) return p.Cat;
        switch ((p.Layer ?? "").ToUpperInvariant())
        {
            case "KT-3D-TUONG": return "TUONG";
            case "KT-3D-CUA": case "KT-3D-KINH": return "CUA";
            case "KT-3D-COT": return "COT";
            case "KT-3D-SAN": return "SAN";
            case "KT-3D-TRAN": return "TRAN";
            case "KT-3D-MAI": return "MAI";
            case "KT-3D-THANG": return "THANG";
            case "KT-3D-LANCAN": return "LANCAN";
            case "KT-3D-DAM": return "DAM";
            case "KT-3D-MONG": return "MONG";
            default: return "KHAC";
        }
    }

    public static DMat MaterialOf(CadDocument doc, Kt3D.Part p, Dictionary<string, DMat> lib)
    {
        if (p.M != null) return p.M;   // view core đã resolve border→actual-size
        bool dOpen = p.Src is Insert && (p.Layer == "KT-3D-CUA" || p.Layer == "KT-3D-KINH");
        string mis = KtMaterials.Of(p.Src);
        // Lỗ mở TRÊN TƯỜNG: layer part là KT-3D-TUONG nhưng vật liệu nó mang là
        // của LỖ (part.q cứ gọt cả mặt ngoài → vật liệu dí thẳng vào mặt tường).
        // Chỗ GHIM mỗi phần một vật liệu thì cục tường không lỗ kia giữ nguyên.
        if (mis == null && p.Layer == "KT-3D-TUONG" && p.Src != null && KtModel.IsWall(p.Src))
        {
            var dd = KtDoors.SourceOf(doc, p.Src);
            if (dd != null) mis = KtMaterials.Of(dd);
        }
        // Opening materials attach at the door/window host wall; entity-specific
        // envelope items still win.
        bool kind = dOpen || p.Cat == "LANCAN" || p.Cat == "VACHKINH";
        // A material on a wall-layer part counts only when the source really is a wall; otherwise
        // the Insert falls through to the host-wall lookup.
        if (mis != null && (p.Layer != "KT-3D-TUONG" || KtModel.IsWall(p.Src)))
        {
            var m = KtMaterials.Resolve(lib, mis);
            // Thang/lan can/vách kính CŨNG ăn màu vị trí — nhưng loại phải KHỚP
            if (m != null)
            {
                // Doors on CUA/KINH, railings and glass walls keep the resolved material only if
                // its transparency matches the part: glass material (alpha < 0.99) only for KINH
                // or that one colour code.
                if (!kind) return m;
                bool glass = m.Alpha < 0.99;
                bool loc = p.Layer == "KT-3D-KINH" || p.Rgb == 9879254;
                if (glass == loc && (!dOpen || p.Rgb != 12895948))
                    return m;
            }
        }
        // Insert trên layer tường nhưng không phải tường: lấy vật liệu tường chủ.
        if (p.Layer == "KT-3D-TUONG" && p.Src is Insert wi && !KtModel.IsWall(p.Src))
        {
            var wm = HostWallMat(doc, wi, lib);
            if (wm != null) return wm;   // gạch/BTCT thật của vách mà wi bám
        }
        // Any part with a colour (Rgb >= 0) gets a plain or wood material from it, before the
        // wall-type rules below are tried.
        if (p.Rgb >= 0)
        {
            // Màu gỗ: lấy vật liệu gỗ tự nhiên (bóng thật), giữ màu gốc.
            if (p.Rgb == 8673338 || p.Rgb == 7227436)
            {
                var gm = KtMaterials.Resolve(lib, "Gỗ tự nhiên (cửa)")
                    ?? KtMaterials.Plain(p.Rgb);
                // Cloned so that setting Rgb does not change the shared library material.
                var gc = gm.Clone(null); gc.Rgb = p.Rgb;   // bóng thật, màu super
                return gc;
            }
            return KtMaterials.Plain(p.Rgb);
        }
        // Tường chưa gán vật liệu: lõi của kiểu tường, rồi loại vật liệu theo KT_QTY.
        if (p.Layer == "KT-3D-TUONG" && p.Src != null && KtModel.IsWall(p.Src))
        {
            var axLay = KtWallTypes.ReadAxes(KtDoors.SourceOf(doc, p.Src) ?? p.Src);
            if (axLay.Count > 0)
            {
                var core = axLay[0].Layers.Core;
                string mn = !string.IsNullOrEmpty(core.Material) ? core.Material
                    : KtMaterials.ForCore(core.Mat);
                var m = KtMaterials.Resolve(lib, mn);
                if (m != null) return m;
            }
            var vs = Kx.Values(p.Src, "KT_QTY");
            // The fourth KT_QTY value picks the core: BTCT or BT gives concrete, DA gives DA, and
            // anything else, including missing values, gives brick.
            string ck = vs.Count >= 4 ? Convert.ToString(vs[3], System.Globalization.CultureInfo.InvariantCulture) : "";
            var m2 = KtMaterials.Resolve(lib,
                KtMaterials.ForCore(ck == "BTCT" || ck == "BT" ? "BTCT" : (ck == "DA" ? "DA" : "GACH")));
            if (m2 != null) return m2;
        }
        // The last fallback is the layer material, then a plain colour, so the method never
        // returns null unless the plain material is null.
        return KtMaterials.Resolve(lib, KtMaterials.ForLayer(p.Layer)) ?? KtMaterials.Plain(0xDCD8D0);
    }

    /// <summary>Vật liệu của tường chủ mà insert bám (qua KT_HOST).</summary>
    private static DMat HostWallMat(CadDocument doc, Entity ins, Dictionary<string, DMat> lib)
    {
        // tường chủ theo KT_HOST
        var hv = Kx.Handle(ins, "KT_HOST");
        // A zero handle or one that cannot be resolved gives null, and the caller falls through.
        var o = hv != 0 && doc.TryGetCadObject<CadObject>(hv, out var ho) ? ho as Entity : null;
        if (o == null) return null;
        var wm = KtMaterials.Of(o);
        if (wm == null)   // tìm tường dựng từ nguồn này
            foreach (var e in doc.Entities)
                if (KtModel.IsWall(e) && KtDoors.SourceOf(doc, e) == o
                    && (wm = KtMaterials.Of(e)) != null) break;
        if (wm != null)
        {
            var hm = KtMaterials.Resolve(lib, wm);
            if (hm != null) return hm;
        }
        var axs = KtWallTypes.ReadAxes(o);
        if (axs.Count > 0)
        {
            var core = axs[0].Layers.Core;
            return KtMaterials.Resolve(lib,
                !string.IsNullOrEmpty(core.Material) ? core.Material
                : KtMaterials.ForCore(core.Mat));
        }
        return null;
    }

    private static SkiaSharp.SKColor ColorOf(Kt3D.Part p)
    {
        if (p.Rgb >= 0)
            return new SkiaSharp.SKColor((byte)(p.Rgb >> 16), (byte)(p.Rgb >> 8), (byte)p.Rgb);
        if (p.Layer == "KT-3D-TUONG" && p.Src != null && KtModel.IsWall(p.Src))
        {
            var vs = Kx.Values(p.Src, "KT_QTY");
            string k = vs.Count >= 4 ? Convert.ToString(vs[3], System.Globalization.CultureInfo.InvariantCulture) : "";
            if (k == "BTCT" || k == "BT") return new SkiaSharp.SKColor(186, 190, 196);
            if (k == "DA") return new SkiaSharp.SKColor(206, 192, 164);
        }
        return KtRender3D.MatOf(p.Layer);
    }

    /// <summary>Hull tiết diện (ống/ống gió): mỗi mặt → quạt tam giác + viền kín.</summary>
    public static List<Model3D.Item> HullItems(List<double[]> pts, List<int[]> faces)
    {
        var items = new List<Model3D.Item>();
        foreach (var f in faces)
        {
            if (f.Length < 3) continue;
            var tri = new List<float>();
            // Fan triangulation from f[0]; this is correct only for convex faces. A face with n
            // vertices gives n−2 triangles.
            for (int k = 1; k + 1 < f.Length; k++)
                foreach (int i in new[] { f[0], f[k], f[k + 1] })
                {
                    var p = pts[i]; tri.Add((float)p[0]); tri.Add((float)p[1]); tri.Add((float)p[2]);
                }
            // The edge ring repeats the first vertex to close the loop: n+1 points.
            var ed = new float[(f.Length + 1) * 3];
            for (int k = 0; k <= f.Length; k++)
            {
                var p = pts[f[k % f.Length]];
                ed[3 * k] = (float)p[0]; ed[3 * k + 1] = (float)p[1]; ed[3 * k + 2] = (float)p[2];
            }
            items.Add(new Model3D.Item
            {
                Face = true, P = tri.ToArray(), Edges = new List<float[]> { ed },
                Outward = true
            });
        }
        return items;
    }

    /// <summary>Lăng trụ đứng từ đa giác đáy: N mặt bên + 2 nắp tam giác hoá.</summary>
    public static List<Model3D.Item> PrismItems(List<double[]> q, double z0, double z1)
    {
        var o = new List<Model3D.Item>();
        int n = q.Count;
        if (n < 3) return o;
        // Twice the signed area (shoelace formula). A positive value means counter-clockwise; the
        // polygon is reversed if needed so EarClip gets CCW input.
        double a = 0;
        for (int i = 0; i < n; i++)
        {
            var A = q[i]; var B = q[(i + 1) % n];
            a += (A[0] * B[1]) - (B[0] * A[1]);
        }
        // A degenerate footprint with zero area gives no items.
        if (Math.Abs(a) < 1e-9) return o;
        var poly = a > 0 ? q : q.AsEnumerable().Reverse().ToList();
        var tris = EarClip(poly);
        if (tris.Count == 0) return o;
        Func<int, float, float[]> V = (i, z) => new[] { (float)poly[i][0], (float)poly[i][1], z };
        float bot = (float)z0, top = (float)z1;
        Func<float, float[]> ring = z =>
        {
            var r = new float[3 * (n + 1)];
            for (int i = 0; i <= n; i++)
            {
                var A = V(i % n, z);
                r[3 * i] = A[0]; r[3 * i + 1] = A[1]; r[3 * i + 2] = z;
            }
            return r;
        };
        foreach (bool up in new[] { false, true })
        {
            var p = new float[9 * tris.Count];
            int j = 0;
            float zc = up ? top : bot;
            foreach (var t in tris)
            {
                // The bottom cap reverses each triangle's winding so its normal points down.
                foreach (int k in up ? t : new[] { t[0], t[2], t[1] })
                {
                    var A = V(k, zc); p[j++] = A[0]; p[j++] = A[1]; p[j++] = A[2];
                }
            }
            o.Add(new Model3D.Item { Face = true, P = p, Edges = new List<float[]> { ring(zc) }, Outward = true });
        }
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            var A = V(i, bot); var B = V(j, bot); var C = V(j, top); var D = V(i, top);
            var p = new float[18];
            int k = 0;
            foreach (int ix in new[] { 0, 1, 2, 0, 2, 3 })
            {
                var E = new[] { A, B, C, D }[ix];
                p[k++] = E[0]; p[k++] = E[1]; p[k++] = E[2];
            }
            // cạnh đứng chỉ kẻ ở góc gãy > 20° — đa giác cong nhiều đỉnh không kẻ sọc
            var edges = new List<float[]>();
            var pr = poly[(i + n - 1) % n];
            double e1x = poly[i][0] - pr[0], e1y = poly[i][1] - pr[1];
            double e2x = poly[j][0] - poly[i][0], e2y = poly[j][1] - poly[i][1];
            double cs = (e1x * e2x + e1y * e2y)
                / Math.Max(1e-12, Math.Sqrt((e1x * e1x + e1y * e1y) * (e2x * e2x + e2y * e2y)));
            // A vertical edge is drawn at vertex i only when the turn there is more than 20°,
            // where the cosine is below about 0.94.
            if (cs < Math.Cos(20 * Math.PI / 180.0))
                edges.Add(new float[] { A[0], A[1], (float)z0, A[0], A[1], (float)z1 });
            o.Add(new Model3D.Item { Face = true, P = p, Edges = edges, Outward = true });
        }
        return o;
    }

    /// <summary>Đa giác đơn ngược kim đồng hồ → tam giác (cắt tai).</summary>
    private static List<int[]> EarClip(List<double[]> c)
    {
        var v = System.Linq.Enumerable.Range(0, c.Count).ToList();
        var res = new List<int[]>();
        int guard = 0;
        Func<int, int, int, double> Cross = (i, j, k) =>
            (c[j][0] - c[i][0]) * (c[k][1] - c[i][1]) - (c[j][1] - c[i][1]) * (c[k][0] - c[i][0]);
        // The guard caps the loop at 10000 passes. If no ear is found, the loop stops, so a
        // degenerate polygon can give only part of its triangles.
        while (v.Count > 3 && guard++ < 10000)
        {
            bool cut = false;
            for (int t = 0; t < v.Count; t++)
            {
                int p = v[(t + v.Count - 1) % v.Count], q = v[t], r = v[(t + 1) % v.Count];
                // Only strictly convex vertices can be ears under the CCW rule.
                if (Cross(p, q, r) <= 1e-12) continue;               // đỉnh lõm/thẳng: bỏ qua
                bool inside = false;
                foreach (int u in v)
                {
                    if (u == p || u == q || u == r) continue;
                    // Points on the candidate triangle's edge count as inside, so collinear
                    // vertices block that ear.
                    if (Cross(p, q, u) >= 0 && Cross(q, r, u) >= 0 && Cross(r, p, u) >= 0)
                    { inside = true; break; }
                }
                if (inside) continue;
                res.Add(new[] { p, q, r }); v.RemoveAt(t); cut = true; break;
            }
            if (!cut) break;   // đa giác suy biến: dừng
        }
        if (v.Count == 3) res.Add(new[] { v[0], v[1], v[2] });
        return res;
    }

    /// <summary>Hộp từ tứ giác đáy: 6 mặt tứ giác, mỗi mặt có viền kín.</summary>
    public static List<Model3D.Item> BoxItems(List<double[]> q, double z0, double z1)
    {
        var o = new List<Model3D.Item>();
        double a = 0;
        for (int i = 0; i < 4; i++)
        {
            var A = q[i]; var B = q[(i + 1) % 4];
            a += A[0] * B[1] - B[0] * A[1];
        }
        if (Math.Abs(a) < 1e-9) return o;
        // Reversing the order 1 and 3 makes the quad CCW while keeping vertex 0 as the start.
        var c = a > 0 ? q : new List<double[]> { q[0], q[3], q[2], q[1] };   // ngược kim đồng hồ

        double[] V(int i, bool top) => new[] { c[i][0], c[i][1], top ? z1 : z0 };
        Action<double[][]> quad = f =>
        {
            var p = new float[18];
            int k = 0;
            foreach (int ix in new[] { 0, 1, 2, 0, 2, 3 })
            {
                p[k++] = (float)f[ix][0]; p[k++] = (float)f[ix][1]; p[k++] = (float)f[ix][2];
            }
            // viền kín: 4 đỉnh + đỉnh đầu
            var edge = new float[15];
            for (int k15 = 0; k15 < 5; k15++)
            {
                edge[3 * k15] = (float)f[k15 % 4][0];
                edge[3 * k15 + 1] = (float)f[k15 % 4][1];
                edge[3 * k15 + 2] = (float)f[k15 % 4][2];
            }
            o.Add(new Model3D.Item
            {
                Face = true,
                P = p,
                Edges = new List<float[]> { edge },
                Outward = true
            });
        };
        // đáy, nắp, rồi 4 mặt bên
        quad(new[] { V(0, false), V(3, false), V(2, false), V(1, false) });
        quad(new[] { V(0, true), V(1, true), V(2, true), V(3, true) });
        for (int i = 0; i < 4; i++)
        {
            int k = (i + 1) % 4;
            quad(new[] { V(i, false), V(k, false), V(k, true), V(i, true) });
        }
        return o;
    }

    /// <summary>Chữ ký hình học B‑rep để dùng lại mesh đã dựng.</summary>
    private static ulong Hash(AcisWriter.Brep b)
    {
        // FNV-1a over the counts, kinds, indices and raw double bits of vertices, edges and faces.
        // Counts and a -1 marker for null arrays are mixed in so that different layouts do not
        // hash the same. Equal geometry with any changed bit gives a different key.
        ulong hash = 14695981039346656037UL;   // FNV-1a 64
        var mix = new Action<long>(v =>
        {
            for (int i = 0; i < 8; i++) { hash ^= (byte)(v >> (8 * i)); hash *= 1099511628211UL; }
        });
        var md = new Action<double>(d => mix(BitConverter.DoubleToInt64Bits(d)));
        Action<double[]> md_ = a =>
        {
            if (a == null) { mix(-1); return; }
            mix(a.Length);
            foreach (var d in a) md(d);
        };
        mix(b.V.Count);
        foreach (var v in b.V) md_(v);
        mix(b.E.Count);
        foreach (var e in b.E) { mix(e.Kind); mix(e.V0); mix(e.V1); md(e.T0); md(e.T1); md_(e.P); md_(e.D); md_(e.N); md_(e.M); }
        mix(b.F.Count);
        foreach (var f in b.F)
        {
            mix(f.Kind); mix(f.Rev ? 1 : 0); md_(f.P); md_(f.N); md_(f.U); md_(f.K);
            mix(f.Loops.Count);
            foreach (var l in f.Loops) { mix(l.Count); foreach (var ix in l) mix(ix); }
        }
        return hash;
    }
}
