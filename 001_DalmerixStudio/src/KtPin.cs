/* Ghim cấu kiện (như Pin của Revit): cấu kiện đã ghim không dời / sửa / xóa được.
 *
 * Mã giữ cho mỗi bản ghi:
 *   - cấu kiện thường → handle + chữ ký vị trí/hình (danh sách số thực, sai số 0,01)
 *   - trục            → "G,lớp,giá,đầu" + chữ ký (KtAlign.Faces trả mã G,... cho trục)
 *   - tường           → chữ ký = toàn bộ các thành phần tường (hoặc đường bao của tường)
 * Danh sách ghim lưu trong dữ liệu dự án (khoá dcPin). */
using System.Globalization;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>
/// Pinned items are refused edits by comparing a stored position/shape signature against the
/// current one; a record whose Desc starts with "G," is a grid found by its code, every other
/// record is found by handle.
/// </summary>
public static class KtPin
{
    public const string Key = "dcPin";
    const double SigTol = 0.01;
    public static bool Suspend;     // bật ⇒ bỏ qua kiểm tra ghim
    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Escapes the separators used by the stored list ('~' between records, ';' between fields, ','
    /// inside signatures); '%' is escaped first so Unesc, which undoes it last, gives back the
    /// exact input, e.g. "a,b" → "a%2Cb" → "a,b".
    /// </summary>
    static string Esc(string s) => (s ?? "").Replace("%", "%25").Replace(",", "%2C").Replace(";", "%3B").Replace("~", "%7E");
    static string Unesc(string s) => (s ?? "").Replace("%7E", "~").Replace("%3B", ";").Replace("%2C", ",").Replace("%25", "%");

    public static List<PinRec> Load(CadDocument doc)
    {
        var l = new List<PinRec>();
        try
        {
            var kc = KcCad.Load(doc);
            if (!kc.S.TryGetValue(Key, out var v) || string.IsNullOrEmpty(v)) return l;
            // Stored form is "H;Desc;sig1,sig2,...;What" joined by '~'; a record with fewer than
            // three fields is dropped, and What may be missing in shorter records.
            foreach (var p in v.Split('~'))
            {
                var f = p.Split(';');
                if (f.Length < 3) continue;
                l.Add(new PinRec
                {
                    H = Unesc(f[0]), Desc = Unesc(f[1]), What = f.Length > 3 ? Unesc(f[3]) : "",
                    Sig = f[2].Length == 0 ? new double[0]
                        : f[2].Split(',').Select(x => { double d; double.TryParse(x, NumberStyles.Float, CI, out d); return d; }).ToArray()
                });
            }
        }
        catch { /* hỏng ⇒ coi như không ghim */ }
        return l;
    }

    public static void Save(CadEditor ed, List<PinRec> l)
    {
        var prj = KcCad.Open(ed);
        // An empty list removes the key entirely instead of storing an empty string.
        if (l.Count == 0) prj.S.Remove(Key);
        else prj.S[Key] = string.Join("~", l.Select(r => Esc(r.H) + ";" + Esc(r.Desc) + ";"
            + string.Join(",", r.Sig.Select(v => v.ToString("R", CI))) + ";" + Esc(r.What)));
        KcCad.Save(ed, prj);
    }

    static Entity ByHandle(CadDocument doc, string hex)
    {
        if (string.IsNullOrEmpty(hex) || !ulong.TryParse(hex, System.Globalization.NumberStyles.HexNumber, CI, out var h)) return null;
        // Only entities still attached to a document count; a deleted entity reachable by handle
        // returns null.
        return doc.TryGetCadObject<CadObject>(h, out var o) && o is Entity e && e.Document != null ? e : null;
    }

    /// Thực thể của bản ghi (trục: tra theo mã "G,...").
    public static Entity EntityOf(CadDocument doc, PinRec r, Dictionary<string, Entity> grids = null)
    {
        // Grids are matched by code, not handle, because the code survives the grid line being
        // redrawn.
        if (!r.Desc.StartsWith("G,", StringComparison.Ordinal)) return ByHandle(doc, r.H);
        return grids != null ? (grids.TryGetValue(r.Desc, out var g) ? g : null) : KtAlign.FindGrid(doc, r.Desc);
    }

    /// Tập các thực thể đang ghim còn trong bản vẽ.
    public static HashSet<Entity> PinnedSet(CadDocument doc)
    {
        var set = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        var l = Load(doc);
        if (l.Count == 0) return set;
        // chỉ dựng bảng trục khi có ghim trục
        Dictionary<string, Entity> grids = l.Any(r => r.Desc.StartsWith("G,", StringComparison.Ordinal))
            ? GridIndex(doc) : null;
        foreach (var r in l)
        {
            var e = EntityOf(doc, r, grids);
            if (e != null) set.Add(e);
        }
        return set;
    }

    /// Kiểm tra các thực thể vừa đụng tới: trả thông báo nếu có cấu kiện đã ghim bị xóa hoặc đổi
    /// chữ ký, ngược lại trả null.
    public static string Violation(CadDocument doc, HashSet<Entity> touched)
    {
        // Returns null when checks are suspended or nothing was touched, so a no-op edit never
        // loads the pin list.
        if (Suspend || touched == null || touched.Count == 0) return null;
        var pin = Load(doc);
        if (pin.Count == 0) return null;
        HashSet<string> tk = null;     // handle đã đụng (chỉ tính khi cần)
        int gridN = -1;                // có trục nào bị đụng trong lượt này?
        Dictionary<string, Entity> grids = null;     // bảng trục, dựng khi cần
        foreach (var r in pin)
        {
            if (r.Desc.StartsWith("G,", StringComparison.Ordinal))   // trục
            {
                // Computed once per call: -1 unknown, 0 no grid line touched (grid pins skipped),
                // 1 grid pins checked against the rebuilt index.
                if (gridN < 0) gridN = touched.Any(t => Kx.Has(t, "DALMERIX_GRID")) ? 1 : 0;
                if (gridN == 0) continue;
                if (grids == null) grids = GridIndex(doc);
                grids.TryGetValue(r.Desc, out var g);
                // A grid code no longer found in the drawing is reported as a deletion.
                if (g == null) return Msg(r, true);
                if (!Same(Sig(doc, g), r.Sig)) return Msg(r, false);
                continue;
            }
            // Handles are compared as uppercase hex without padding, the same form Pin writes with
            // ToString("X"); entities with handle 0 are left out.
            if (tk == null) { tk = new HashSet<string>(); foreach (var t in touched) { var h = CadEditor.HandleOf(t); if (h != 0) tk.Add(h.ToString("X")); } }
            if (!tk.Contains(r.H)) continue;                 // chưa đụng nó ⇒ bỏ qua
            var e = ByHandle(doc, r.H);
            if (e == null)
            {
                // chỉ báo khi chính lượt này đã xóa nó
                if (!touched.Any(t => t.Document == null && CadEditor.HandleOf(t).ToString("X") == r.H)) continue;
                return Msg(r, true);
            }
            if (!Same(Sig(doc, e), r.Sig)) return Msg(r, false);
        }
        return null;
    }

    /// Bảng trục: mã "G,lớp,giá,đầu" → Line có DALMERIX_GRID (trùng mã ⇒ giữ cái đầu).
    static Dictionary<string, Entity> GridIndex(CadDocument doc)
    {
        var l = new Dictionary<string, Entity>();
        foreach (var e in doc.Entities)
        {
            if (e is Line && Kx.Has(e, "DALMERIX_GRID"))
            {
                var v = Kx.Values(e, "DALMERIX_GRID");
                // Only lines whose second value is "AX" and that have at least four values become
                // grid entries; the code keeps values 0, 2 and 3, escaped like stored fields so it
                // compares equal to Desc.
                if (v.Count >= 4 && Convert.ToString(v[1], CI) == "AX")
                {
                    var d = "G," + Esc(Convert.ToString(v[0], CI)) + "," + Esc(Convert.ToString(v[2], CI)) + "," + Esc(Convert.ToString(v[3], CI));
                    if (!l.ContainsKey(d)) l[d] = e;
                }
            }
        }
        return l;
    }

    static string GridDescOf(Entity e)
    {
        var f = e is Line ? KtAlign.Faces(e.Document, null, e) : null;
        // Accepted only when Faces gives exactly one entry and it is a grid code; otherwise the
        // line is treated as a plain entity.
        return f != null && f.Count == 1 && f[0].Desc.StartsWith("G,", StringComparison.Ordinal) ? f[0].Desc : null;
    }

    /// Tên hiển thị của cấu kiện.
    public static string WhatOf(CadDocument doc, Entity e)
    {
        if (e == null) return "?";
        var g = GridDescOf(e);
        if (g != null)
        {
            var p = g.Split(','); return "trục " + Unesc(p.Length > 3 ? p[3] : "");
        }
        if (KtModel.IsWall(e)) return "tường";
        if (KtModel.IsColumn(e)) return "cột";
        if (e is Insert ip && Kx.Has(ip, "KT_HOST"))
            return string.Equals(ip.Layer?.Name, "KT-CUA-SO", StringComparison.OrdinalIgnoreCase) ? "cửa sổ" : "cửa";
        if (e is Insert ib) return KtSchedules.IsFurniture(ib) || Kx.Has(ib, "LORLEFEN_FAM") ? "đồ đạc " + ib.Block?.Name : "block " + ib.Block?.Name;
        return PropModel.TypeName(e);
    }

    /// Lý do không ghim được (null ⇒ ghim được).
    public static string NotPinnable(CadDocument doc, Entity e)
    {
        if (e == null || e.Document == null) return "không còn trong bản vẽ";
        if (Kx.Has(e, "VNM_VIEW")) return "hình do mặt cắt / mặt đứng tự vẽ";
        if (e is Dimension || e is TextEntity || e is MText || e is Leader || e is MultiLeader || e is Viewport)
            return "chú thích / kích thước không cần ghim";
        // Rejects anything inside a block definition or a paper layout.
        if ((e.Owner as BlockRecord) != doc.ModelSpace) return "chỉ ghim đối tượng trên Model";
        return null;
    }

    static void Add(List<double> o, CSMath.XYZ p) { o.Add(p.X); o.Add(p.Y); o.Add(p.Z); }

    /// Chữ ký VỊ TRÍ/HÌNH của cấu kiện (tường: dùng các thành phần tường).
    public static double[] Sig(CadDocument doc, Entity e)
    {
        var l = new List<double>();
        try
        {
            // Lines are checked before the wall test, so a wall drawn as a Line signs by its
            // endpoints.
            if (e is Line ln) { Add(l, ln.StartPoint); Add(l, ln.EndPoint); return l.ToArray(); }
            if (KtModel.IsWall(e))
            {
                bool owned;
                var comps = KtWallTypes.CompsOf(doc, KtModel.Build(doc), e, out owned);
                if (comps.Count > 0)
                {
                    foreach (var c in comps) foreach (var p in c.Pts) { l.Add(p.X); l.Add(p.Y); }
                    return l.ToArray();
                }
                // không có thành phần ⇒ dùng đường bao của tường nguồn
                foreach (var lp in KtEdit.Loops(KtDoors.SourceOf(doc, e) ?? e)) l.AddRange(lp);
                return l.ToArray();
            }
            if (e is Insert n) { Add(l, n.InsertPoint); l.Add(n.Rotation); l.Add(n.XScale); l.Add(n.YScale); l.Add(n.ZScale); return l.ToArray(); }
            if (e is LwPolyline pl)
            {
                foreach (var v in pl.Vertices) { l.Add(v.Location.X); l.Add(v.Location.Y); l.Add(v.Bulge); }
                l.Add(pl.Elevation); return l.ToArray();
            }
            if (e is Arc ar) { Add(l, ar.Center); l.Add(ar.Radius); l.Add(ar.StartAngle); l.Add(ar.EndAngle); return l.ToArray(); }
            if (e is Circle ci) { Add(l, ci.Center); l.Add(ci.Radius); return l.ToArray(); }
            // A Region with no loops falls through to the bounding box.
            if (e is Region) { foreach (var lp in KtEdit.Loops(e)) l.AddRange(lp); if (l.Count > 0) return l.ToArray(); }
            // còn lại: khung bao
            var bbx = KtModel.Box(e) ?? ScriptCmds.EntBoxOf(e);
            if (bbx != null) l.AddRange(bbx);
        }
        catch { }
        return l.ToArray();
    }

    static bool Same(double[] a, double[] b)
    {
        if (a == null || b == null || a.Length != b.Length) return false;
        // Written as !(diff <= tol) so a NaN on either side counts as a change; each value may
        // drift by 0.01, e.g. 10.004 vs 10.013 still matches.
        for (int i = 0; i < a.Length; i++) if (!(Math.Abs(a[i] - b[i]) <= SigTol)) return false;
        return true;
    }

    public static PinRec RecOf(CadDocument doc, List<PinRec> l, Entity e)
    {
        // Parts are resolved to their owner, so pinning or unpinning a part acts on the owning
        // element.
        e = KtAlign.Owner(doc, e);
        if (e == null) return null;
        var g = GridDescOf(e);
        foreach (var r in l)
        {
            // For a grid only the code is compared; a non-grid entity matches only records without
            // a code.
            if (g != null) { if (r.Desc == g) return r; continue; }
            if (r.Desc.Length == 0 && r.H == e.Handle.ToString("X")) return r;
        }
        return null;
    }

    /// Ghim các cấu kiện; skip nhận lý do của những cái không ghim được. Trả số ghim mới.
    public static int Pin(CadEditor ed, IEnumerable<Entity> es, List<string> skip)
    {
        var doc = ed.Doc;
        var l = Load(doc);
        int n = 0;
        // Compares by reference so several selected parts of one owner produce a single record.
        var seen = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        foreach (var x in es)
        {
            var e = KtAlign.Owner(doc, x);
            if (e == null || !seen.Add(e)) continue;
            var why = NotPinnable(doc, e);
            if (why != null) { skip?.Add(PropModel.TypeName(e) + ": " + why); continue; }
            if (RecOf(doc, l, e) != null) continue;
            var sig = Sig(doc, e);
            // An entity with no signature could never be checked, so it is skipped with a reason.
            if (sig.Length == 0) { skip?.Add(PropModel.TypeName(e) + ": không xác định được vị trí"); continue; }
            var g = GridDescOf(e);
            // Grid records store an empty handle and the grid code; others store the hex handle
            // and an empty code.
            l.Add(new PinRec { H = g != null ? "" : e.Handle.ToString("X"), Desc = g ?? "", Sig = sig, What = WhatOf(doc, e) });
            n++;
        }
        // Saved inside one undoable step, and only when something new was pinned.
        if (n > 0)
        {
            ed.Begin("Ghim");
            try { Save(ed, l); }
            finally { ed.End(); }
        }
        return n;
    }

    /// Bỏ ghim các cấu kiện (es == null ⇒ bỏ hết). Trả số ghim đã bỏ.
    public static int Unpin(CadEditor ed, IEnumerable<Entity> es)
    {
        var doc = ed.Doc;
        var l = Load(doc);
        if (l.Count == 0) return 0;
        List<PinRec> keep;
        // A null list unpins everything; Save then removes the key.
        if (es == null) keep = new List<PinRec>();
        else
        {
            var drop = new HashSet<PinRec>();
            foreach (var e in es)
            {
                var r = RecOf(doc, l, e);
                if (r != null) drop.Add(r);
            }
            keep = l.Where(r => !drop.Contains(r)).ToList();
        }
        int n = l.Count - keep.Count;
        if (n == 0) return 0;
        ed.Begin("Bỏ ghim");
        try { Save(ed, keep); }
        finally { ed.End(); }
        return n;
    }

    static string Msg(PinRec r, bool deleted)
    {
        var what = string.IsNullOrEmpty(r.What) ? "cấu kiện" : r.What;
        return "Không " + (deleted ? "xóa" : "dời / sửa vị trí") + " được: " + what
            + " đang GHIM (như Pin của Revit) — đã trả lại như trước bước này. BOGHIM (hoặc bấm dấu ghim) để bỏ ghim.";
    }

    /// Mô tả bản ghi ghim cho danh sách.
    public static string Describe(CadDocument doc, PinRec r)
    {
        var e = EntityOf(doc, r);
        return (string.IsNullOrEmpty(r.What) ? "cấu kiện" : r.What)
            + (r.Desc.Length == 0 ? " (" + r.H + ")" : "")
            + (e == null ? " — KHÔNG CÒN" : "");
    }
}
