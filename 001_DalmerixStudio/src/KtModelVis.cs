using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>Hiển thị mô hình theo khung nhìn: giai đoạn (thẻ LORLEFEN_PHASE = giai đoạn tạo, giai đoạn phá dỡ) và bộ lọc giai đoạn,
/// phương án thiết kế (thẻ LORLEFEN_OPT = bộ, phương án), nhóm làm việc (thẻ LORLEFEN_WS), hiển thị theo loại (V/G) và mức chi tiết.
/// Danh sách giai đoạn / phương án / nhóm nằm trong cấu hình dự án; trạng thái khung nhìn Mô hình cũng vậy, khung nhìn Layout riêng
/// nằm trong XData của khung nhìn. Chế độ mỗi đối tượng: 0 thường, 1 ẩn, 2 nửa tông, 3 nét đứt nửa tông (phá dỡ).</summary>
public static class KtModelVis
{
    public const string PhaseApp = "LORLEFEN_PHASE", OptApp = "LORLEFEN_OPT", WsApp = "LORLEFEN_WS", VpApp = "LORLEFEN_VIEW";
    const string PhaseKey = "dcPH", OptKey = "dcOPT:", WsKey = "dcWS:", ViewKey = "dcVIEW";
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>Tạm dừng áp hiển thị (khi ghép hàng loạt thay đổi).</summary>
    public static bool Suspend;

    /// <summary>Loại hiển thị V/G: mã, tên; bề dày nét chuẩn (phần trăm mm).</summary>
    public static readonly string[] VgCodes = { "TUONG", "CUA", "COT", "SAN", "TRAN", "MAI", "THANG", "LANCAN", "DAM", "DEN", "PHONG", "KICHTHUOC", "CHU", "KHAC" };
    public static readonly string[] VgNames = { "Tường", "Cửa đi / cửa sổ", "Cột", "Sàn", "Trần", "Mái", "Cầu thang", "Lan can", "Dầm", "Đèn", "Phòng", "Kích thước", "Chữ", "Khác" };
    public static readonly int[] VgLws = { 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211 };

    public sealed class OptSet { public string Name, Primary; public List<string> Opts = new(); }
    public sealed class Workset { public string Name; public bool Visible = true; }

    /// <summary>Trạng thái hiển thị của một khung nhìn.</summary>
    public sealed class ViewState
    {
        /// <summary>Giai đoạn khung nhìn ("" = mới nhất) và bộ lọc: TAT_CA, TRUOC_MOI, MOI, TRUOC, PHADO, SAU.</summary>
        public string Phase = "", Filter = "TRUOC_MOI";
        /// <summary>Phương án đang xem theo bộ; phương án đang sửa "bộ|phương án" ("" = mô hình chính).</summary>
        public Dictionary<string, string> Opt = new();
        public string EditOpt = "", ActiveWs = "", Bomon = "";
        public HashSet<string> WsHide = new(), WsShow = new();
        public Dictionary<string, string> Vg = new();
        /// <summary>Mức chi tiết 0 thô / 1 trung bình / 2 chi tiết; -1 không đặt.</summary>
        public int Detail = -1;

        public ViewState Clone() => Parse(Lines());

        public List<string> Lines()
        {
            var o = new List<string> { "phase=" + Phase, "filter=" + Filter, "edit=" + EditOpt, "ws=" + ActiveWs, "bomon=" + Bomon, "detail=" + Detail.ToString(IC),
                "wshide=" + string.Join(";", WsHide.OrderBy(x => x, StringComparer.Ordinal)), "wsshow=" + string.Join(";", WsShow.OrderBy(x => x, StringComparer.Ordinal)) };
            o.AddRange(Opt.OrderBy(k => k.Key, StringComparer.Ordinal).Select(kv => "opt:" + kv.Key + "=" + kv.Value));
            o.AddRange(Vg.OrderBy(k => k.Key, StringComparer.Ordinal).Select(kv => "vg:" + kv.Key + "=" + kv.Value));
            return o;
        }

        public static ViewState Parse(IEnumerable<string> lines)
        {
            var v = new ViewState();
            foreach (var l in lines ?? Enumerable.Empty<string>())
            {
                int i = l.IndexOf('='); if (i <= 0) continue;
                string k = l[..i], val = l[(i + 1)..];
                static HashSet<string> Set(string s) => new(s.Split(';', StringSplitOptions.RemoveEmptyEntries));
                switch (k)
                {
                    case "phase": v.Phase = val; break;
                    case "filter": v.Filter = val; break;
                    case "edit": v.EditOpt = val; break;
                    case "ws": v.ActiveWs = val; break;
                    case "bomon": v.Bomon = val; break;
                    case "detail": v.Detail = int.TryParse(val, NumberStyles.Integer, IC, out var d) && d >= -1 && d <= 2 ? d : -1; break;
                    case "wshide": v.WsHide = Set(val); break;
                    case "wsshow": v.WsShow = Set(val); break;
                    default:
                        if (k.StartsWith("opt:")) v.Opt[k[4..]] = val;
                        else if (k.StartsWith("vg:")) v.Vg[k[3..]] = val;
                        break;
                }
            }
            return v;
        }
    }

    /// <summary>Tên gọn: bỏ khoảng trắng thừa và các ký tự tách dữ liệu (| ; = ~ :).</summary>
    public static string Clean(string s)
        => string.Join(" ", new string((s ?? "").Where(ch => "|;=~:".IndexOf(ch) < 0 && !char.IsControl(ch)).ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));

    // ---------- danh sách của dự án ----------
    public static List<string> Phases(TorvoLia.Project p)
        => p != null && p.S.TryGetValue(PhaseKey, out var s) ? s.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList() : new();
    public static void SetPhases(TorvoLia.Project p, IEnumerable<string> names) => p.S[PhaseKey] = string.Join(";", names.Select(Clean).Where(n => n.Length > 0));

    public static List<OptSet> OptSets(TorvoLia.Project p)
        => p == null ? new() : p.S.Where(kv => kv.Key.StartsWith(OptKey)).OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv =>
        {
            var f = kv.Value.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
            return new OptSet { Name = kv.Key[OptKey.Length..], Primary = f.FirstOrDefault() ?? "", Opts = f.Skip(1).ToList() };
        }).ToList();

    /// <summary>Nhóm làm việc của dự án (giá trị "0" = ẩn mặc định trong khung nhìn).</summary>
    public static List<Workset> Worksets(TorvoLia.Project p)
        => p == null ? new() : p.S.Where(kv => kv.Key.StartsWith(WsKey)).OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new Workset { Name = kv.Key[WsKey.Length..], Visible = kv.Value != "0" }).ToList();

    public static bool WsHidden(TorvoLia.Project p, ViewState v, string ws)
        => v != null && (v.WsHide.Contains(ws) || !v.WsShow.Contains(ws) && p != null && p.S.TryGetValue(WsKey + ws, out var d) && d == "0");

    // ---------- thẻ của đối tượng ----------
    static List<string> Tag(Entity e, string app) => Kx.Values(e, app).Select(x => Convert.ToString(x, IC) ?? "").ToList();

    public static string WsOf(CadDocument doc, Entity e) { var t = Tag(e, WsApp); return t.Count > 0 && t[0].Length > 0 ? t[0] : "Chung"; }

    /// <summary>Chỉ số giai đoạn tạo (ph, không thẻ = 0) và phá dỡ (dem, -1 = không) trong danh sách phases.</summary>
    public static void PhaseOf(CadDocument doc, Entity e, List<string> phases, out int ph, out int dem)
    {
        var t = Tag(e, PhaseApp);
        ph = t.Count > 0 ? Math.Max(0, phases.IndexOf(t[0])) : 0;
        dem = t.Count > 1 && t[1].Length > 0 ? phases.IndexOf(t[1]) : -1;
    }

    /// <summary>Chỉ số giai đoạn của khung nhìn: theo tên, không có thì giai đoạn mới nhất.</summary>
    public static int ViewPhase(List<string> phases, ViewState v)
    {
        int i = v == null ? -1 : phases.IndexOf(v.Phase);
        return i >= 0 ? i : Math.Max(0, phases.Count - 1);
    }

    /// <summary>Đối tượng mang được thẻ: nằm trong Mô hình, không phải khung nhìn.</summary>
    public static bool Taggable(CadDocument doc, Entity e) => e != null && e.Owner == doc.ModelSpace && e is not Viewport;

    /// <summary>Đối tượng kèm các phần phụ (hatch, nhãn, lớp hoàn thiện, cửa trên tường) trỏ về nó.</summary>
    public static List<Entity> WithMembers(CadDocument doc, IEnumerable<Entity> sel)
    {
        var o = new List<Entity>(); var seen = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        var m = KtModel.Build(doc);
        foreach (var e in sel)
        {
            if (e == null || !seen.Add(e)) continue;
            o.Add(e);
            foreach (var app in new[] { "KT_OWNER", "KT_HOST", "KT_FINISH_OWNER", "KT_DOOR_LABEL" })
                foreach (var r in m.RefsTo(e, app)) if (seen.Add(r)) o.Add(r);
        }
        return o;
    }

    /// <summary>Gán (values null = bỏ) thẻ app cho các đối tượng, một bước hoàn tác; trả số đối tượng đã gán.</summary>
    public static int SetTag(CadEditor ed, List<Entity> ents, string app, string[] values, string name)
    {
        var list = ents.Where(e => Taggable(ed.Doc, e)).ToList();
        if (list.Count == 0) return 0;
        int n = ed.EditProps(list, x => { if (values == null) Kx.Remove(x, app); else Kx.Set(x, app, values.Cast<object>().ToArray()); }, name);
        Apply(ed);
        return n;
    }

    // ---------- trạng thái khung nhìn ----------
    public static ViewState View(CadDocument doc) => View(KcCad.Load(doc));

    static ViewState View(TorvoLia.Project p)
        => p != null && p.S.TryGetValue(ViewKey, out var s) ? ViewState.Parse(s.Split('~')) : new ViewState();

    public static ViewState ViewOf(Viewport vp)
    {
        var t = vp == null ? null : Tag(vp, VpApp);
        return t == null || t.Count == 0 ? null : ViewState.Parse(string.Concat(t).Split('~'));
    }

    public static void SetView(CadEditor ed, ViewState v, string name)
    {
        var p = KcCad.Open(ed);
        p.S[ViewKey] = string.Join("~", v.Lines());
        KcCad.Save(ed, p);
        Apply(ed);
    }

    /// <summary>Trạng thái riêng cho các khung nhìn Layout (null = theo Mô hình), một bước hoàn tác.</summary>
    public static void SetViewportView(CadEditor ed, List<Viewport> vps, ViewState v, string name)
    {
        var s = v == null ? null : string.Join("~", v.Lines());
        ed.EditProps(vps.Cast<Entity>(), x =>
        {
            if (s == null) { Kx.Remove(x, VpApp); return; }
            var parts = new List<object>(); for (int i = 0; i < s.Length; i += 200) parts.Add(s.Substring(i, Math.Min(200, s.Length - i)));
            Kx.Set(x, VpApp, parts.ToArray());
        }, name);
        Apply(ed);
    }

    // ---------- V/G ----------
    /// <summary>Chuỗi V/G: A ẩn, N nửa tông, M&lt;aci&gt; màu, W&lt;phần trăm mm&gt; bề dày, nối bằng dấu phẩy; "" = bình thường.</summary>
    public static string VgSpec(bool hide, bool half, int aci, int lw)
        => string.Join(",", new[] { hide ? "A" : null, half ? "N" : null, aci > 0 ? "M" + aci.ToString(IC) : null, lw > 0 ? "W" + lw.ToString(IC) : null }.Where(x => x != null));

    public static void VgParse(string spec, out bool show, out bool half, out int aci, out int lw)
    {
        show = true; half = false; aci = 0; lw = 0;
        foreach (var t in (spec ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (t == "A") show = false;
            else if (t == "N") half = true;
            else if (t[0] == 'M' && int.TryParse(t[1..], NumberStyles.Integer, IC, out var a)) aci = a;
            else if (t[0] == 'W' && int.TryParse(t[1..], NumberStyles.Integer, IC, out var w)) lw = w;
        }
    }

    /// <summary>Loại V/G của đối tượng.</summary>
    public static string CatOf(CadDocument doc, Entity e)
    {
        if (e == null) return "KHAC";
        if (KtModel.IsWall(e)) return "TUONG";
        if (e is Insert && Kx.Has(e, "KT_HOST")) return "CUA";
        if (e is Hatch && Kx.Has(e, "KT_OWNER"))
        {
            ulong h = Kx.Handle(e, "KT_OWNER");
            if (h != 0 && doc.TryGetCadObject(h, out CadObject o) && o is Entity oe) return CatOf(doc, oe);
        }
        if (e is Dimension) return "KICHTHUOC";
        if (e is TextEntity || e is MText) return "CHU";
        if (KtLights.KindOf(e) != null) return "DEN";
        string ly = (e.Layer?.Name ?? "").ToUpperInvariant();
        foreach (var c in VgCodes) if (ly == "KT-" + c || ly.StartsWith("KT-" + c + "-") || ly == "KT-3D-" + c) return c;
        return "KHAC";
    }

    // ---------- tính chế độ hiển thị ----------
    /// <summary>Chế độ khác 0 của từng đối tượng Mô hình theo trạng thái v (null = khung nhìn Mô hình).</summary>
    public static Dictionary<object, byte> Compute(CadDocument doc, ViewState v)
        => Modes(doc, v ?? View(doc), null, null);

    static Dictionary<object, byte> Modes(CadDocument doc, ViewState v, Dictionary<object, byte> col, Dictionary<object, short> lw)
    {
        var p = KcCad.Load(doc);
        var phases = Phases(p); int vp = ViewPhase(phases, v);
        var sets = OptSets(p).ToDictionary(s => s.Name);
        string[] edit = (v.EditOpt ?? "").Split(';');
        var o = new Dictionary<object, byte>(ReferenceEqualityComparer.Instance);
        foreach (var e in doc.ModelSpace.Entities)
        {
            byte m = 0;
            if (phases.Count > 0)
            {
                PhaseOf(doc, e, phases, out int ph, out int dem);
                string f = v.Filter ?? "";
                if (ph > vp) m = 1;                                             // chưa tồn tại ở giai đoạn khung nhìn
                else if (dem >= 0 && dem <= vp) m = f == "TAT_CA" || f == "PHADO" ? (byte)3 : (byte)1;
                else if (ph < vp) m = f == "TAT_CA" || f == "TRUOC_MOI" ? (byte)2 : f == "MOI" || f == "PHADO" ? (byte)1 : (byte)0;
                else m = f == "TRUOC" || f == "PHADO" ? (byte)1 : (byte)0;
            }
            var ot = Tag(e, OptApp);
            if (m != 1 && ot.Count >= 2 && sets.TryGetValue(ot[0], out var set))
            {
                string shown = edit.Length == 2 && edit[0] == ot[0] ? edit[1] : v.Opt.TryGetValue(ot[0], out var sv) && sv.Length > 0 ? sv : set.Primary;
                if (shown != ot[1]) m = 1;
            }
            if (m != 1 && WsHidden(p, v, WsOf(doc, e))) m = 1;
            if (m != 1 && v.Detail >= 0 && v.Detail < 2)
            {
                bool mortar = string.Equals(e.Layer?.Name, "KT-VUA", StringComparison.OrdinalIgnoreCase);
                bool wallHatch = e is Hatch && Kx.Has(e, "KT_OWNER") && CatOf(doc, e) == "TUONG";
                if (mortar || v.Detail == 0 && wallHatch) m = 1;
            }
            if (m != 1 && v.Vg.Count > 0 && v.Vg.TryGetValue(CatOf(doc, e), out var spec))
            {
                VgParse(spec, out bool show, out bool half, out int aci, out int w);
                if (!show) m = 1;
                else
                {
                    if (half && m == 0) m = 2;
                    if (aci > 0 && col != null) col[e] = (byte)aci;
                    if (w > 0 && lw != null) lw[e] = (short)w;
                }
            }
            if (m != 0) o[e] = m;
        }
        return o;
    }

    // Handle lớn nhất đã gặp của mỗi bản vẽ: đối tượng có handle lớn hơn là đối tượng vừa vẽ.
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CadDocument, System.Runtime.CompilerServices.StrongBox<ulong>> seen = new();

    /// <summary>Sau mỗi bước sửa: đối tượng vừa vẽ nhận giai đoạn của khung nhìn, phương án đang sửa và nhóm làm việc hiện hành;
    /// hiển thị Mô hình áp lại khi dự án có giai đoạn, phương án, nhóm làm việc hay V/G.</summary>
    public static void Follow(CadEditor ed, HashSet<Entity> touched)
    {
        if (Suspend || ed == null) return;
        var doc = ed.Doc;
        var box = seen.GetValue(doc, d => new(d.Entities.Where(e => !touched.Contains(e)).Select(e => e.Handle).DefaultIfEmpty(0UL).Max()));
        var p = KcCad.Load(doc); var v = View(p); var phases = Phases(p);
        string[] edit = (v.EditOpt ?? "").Split(';');
        foreach (var e in touched.Where(e => e.Handle > box.Value && Taggable(doc, e)))
        {
            if (phases.Count > 0 && !Kx.Has(e, PhaseApp)) Kx.Set(e, PhaseApp, phases[ViewPhase(phases, v)], "");
            if (edit.Length == 2 && !Kx.Has(e, OptApp)) Kx.Set(e, OptApp, edit[0], edit[1]);
            if (!string.IsNullOrEmpty(v.ActiveWs) && !Kx.Has(e, WsApp)) Kx.Set(e, WsApp, v.ActiveWs);
        }
        box.Value = Math.Max(box.Value, doc.Entities.Select(e => e.Handle).DefaultIfEmpty(0UL).Max());
        if (HasState(p, v)) Apply(ed);
    }

    /// <summary>Dự án có giai đoạn, phương án, nhóm làm việc, V/G hay mức chi tiết cần áp lên cảnh vẽ.</summary>
    public static bool HasState(CadDocument doc)
    {
        var p = KcCad.Load(doc);
        return HasState(p, View(p));
    }

    static bool HasState(TorvoLia.Project p, ViewState v)
        => Phases(p).Count > 0 || OptSets(p).Count > 0 || Worksets(p).Count > 0 || v.Vg.Count > 0 || v.Detail >= 0;

    /// <summary>Áp trạng thái Mô hình lên cảnh vẽ của bản vẽ: chế độ, màu và bề dày ghi đè.</summary>
    public static void Apply(CadEditor ed)
    {
        if (Suspend || ed == null) return;
        var sc = ed.ModelCs.Scene;
        var col = new Dictionary<object, byte>(ReferenceEqualityComparer.Instance); var lw = new Dictionary<object, short>(ReferenceEqualityComparer.Instance);
        var m = Modes(ed.Doc, View(ed.Doc), col, lw);
        sc.ObjMode = m.Count > 0 ? m : null; sc.ObjColor = col.Count > 0 ? col : null; sc.ObjLw = lw.Count > 0 ? lw : null;
        sc.ObjModeVer++;
        ed.Redraw();
    }

    /// <summary>Chế độ của khung nhìn Layout có trạng thái riêng; false khi khung nhìn theo Mô hình.</summary>
    public static bool ForViewport(Viewport vp, Scene scene, out Dictionary<object, byte> byVp)
    {
        byVp = null;
        var v = ViewOf(vp);
        if (v == null || vp.Document == null) return false;
        byVp = Compute(vp.Document, v);
        return true;
    }

    /// <summary>Bỏ đối tượng ẩn (chế độ 1) khỏi mô hình 3D; trả số mục đã bỏ.</summary>
    public static int FilterModel(CadDocument doc, Model3D model)
    {
        var vis = Compute(doc, null);
        return vis.Count == 0 ? 0 : model.Items.RemoveAll(it => it.Owner != null && vis.TryGetValue(it.Owner, out var m) && m == 1);
    }

    /// <summary>Lọc dòng bảng thống kê: bỏ đối tượng chưa có hoặc đã phá dỡ ở giai đoạn khung nhìn, và phương án không xem; null = không lọc.</summary>
    public static Func<Entity, bool> ScheduleFilter(CadDocument doc)
    {
        var p = KcCad.Load(doc);
        if (Phases(p).Count == 0 && OptSets(p).Count == 0) return null;
        var v = View(doc).Clone(); v.Filter = "SAU"; v.WsHide.Clear(); v.Vg.Clear(); v.Detail = -1;
        var m = Compute(doc, v);
        return e => !(m.TryGetValue(e, out var k) && k == 1);
    }

    /// <summary>Điền các trường giai đoạn tạo / phá dỡ, phương án, nhóm làm việc của dòng bảng thống kê.</summary>
    public static void Fields(CadDocument doc, Entity src, List<string> phases, Dictionary<string, object> row)
    {
        if (phases.Count > 0) { PhaseOf(doc, src, phases, out int ph, out int dem); row["GIAIDOAN"] = phases[ph]; row["PHADO"] = dem >= 0 ? phases[dem] : ""; }
        else { row["GIAIDOAN"] = ""; row["PHADO"] = ""; }
        var ot = Tag(src, OptApp);
        row["PHUONGAN"] = ot.Count >= 2 ? ot[0] + ": " + ot[1] : "";
        row["NHOMLV"] = WsOf(doc, src);
    }

    /// <summary>Một dòng mô tả trạng thái hiển thị của Mô hình; "" khi không có gì khác mặc định.</summary>
    public static string Describe(CadDocument doc)
    {
        var p = KcCad.Load(doc); var v = View(doc); var parts = new List<string>();
        var ph = Phases(p);
        if (ph.Count > 0) parts.Add("giai đoạn " + ph[ViewPhase(ph, v)] + " (lọc " + v.Filter + ")");
        foreach (var s in OptSets(p)) parts.Add("phương án " + s.Name + ": " + (v.Opt.TryGetValue(s.Name, out var o) && o.Length > 0 ? o : s.Primary));
        var hid = Worksets(p).Select(w => w.Name).Where(w => WsHidden(p, v, w)).ToList();
        if (hid.Count > 0) parts.Add("nhóm ẩn " + string.Join(", ", hid));
        if (v.Vg.Count > 0) parts.Add(v.Vg.Count + " loại V/G");
        if (v.Detail >= 0) parts.Add("chi tiết " + View2D.DetailNames[v.Detail]);
        return parts.Count == 0 ? "" : "Hiển thị: " + string.Join("; ", parts);
    }
}
