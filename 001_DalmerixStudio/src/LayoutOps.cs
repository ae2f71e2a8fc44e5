using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using Layout = ACadSharp.Objects.Layout;
using Viewport = ACadSharp.Entities.Viewport;

namespace Dalmerix.Studio;

/// <summary>
/// Layout (paper space) và Viewport theo chuẩn DXF:
///   • mỗi Layout có BLOCK_RECORD riêng (AssociatedBlock)
///   • vẽ trên tờ = entity owner là BlockRecord đó
///   • Viewport = entity của chính BlockRecord ấy. PlotSettings (khổ/view/scale)
///     là field của Layout.
///   • Tỉ lệ là ViewHeight/Height (1,2,5,10,20,50,100…).
/// </summary>
public static class LayoutOps
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    public static readonly double[] StdScales =
        {1,2,5,10,20,25,50,75,100,125,150,200,250,500,1000};

    public static readonly string[] PaperNames =
        {"A4 đứng","A4 ngang","A3 ngang","A3 đứng","A2 ngang","A1 ngang","A0 ngang"};
    static TorvoLia.Paper Mk(string n, double w, double h) => new()
    {
        Name = n, W = w, H = h,
        Media = "ISO_full_bleed_" + n + "_(" + w.ToString("0.00", CI) + "_x_" + h.ToString("0.00", CI) + "_MM)"
    };

    public static TorvoLia.Paper PaperOf(string label) => label switch
    {
        "A4 đứng" => Mk("A4", 210, 297),  "A4 ngang" => Mk("A4", 297, 210),
        "A3 đứng" => Mk("A3", 297, 420),  "A2 ngang" => Mk("A2", 594, 420),
        "A1 ngang" => Mk("A1", 841, 594), "A0 ngang" => Mk("A0", 1189, 841),
        _ => Mk("A3", 420, 297)
    };

    /// <summary>Nhãn khổ của layout (dùng chọn lại combo sau khi mở đồ án).</summary>
    public static string PaperLabel(Layout l)
    {
        var pg = Plot.LayoutPage(l);
        return pg == null ? "" : Plot.PaperName(pg.PW, pg.PH);
    }

    // ==================================================================
    //  Đọc layout
    // ==================================================================
    /// <summary>Các layout tờ vẽ (paper space, có block riêng), sắp theo TabOrder.</summary>
    public static IEnumerable<Layout> Paper(CadDocument doc) =>
        doc.Layouts.Where(l => l.IsPaperSpace && l.AssociatedBlock != null)
            .OrderBy(l => l.TabOrder);

    public static Layout? ByName(CadDocument doc, string name) =>
        Paper(doc).FirstOrDefault(
            l => string.Equals(l.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Layout đang làm việc (null nếu đang ở Model).</summary>
    public static Layout? Of(CadEditor ed) =>
        !ed.InPaper ? null : Paper(ed.Doc).FirstOrDefault(l => l.AssociatedBlock == ed.Space);

    /// <summary>Tên Layout kế tiếp (Layout1, Layout2…) chưa dùng.</summary>
    public static string NextName(CadDocument doc)
    {
        int n = 1;
        while (true)
        {
            string nm = "Layout" + n;
            // A name is taken only if it is free both among paper layouts and in the raw layout
            // dictionary. This covers layouts that have no block as well.
            if (ByName(doc, nm) == null && !doc.Layouts.ContainsKey(nm)) return nm;
            n++;
        }
    }

    // ==================================================================
    //  Viewport
    // ==================================================================
    /// <summary>Viewport trên tờ: ViewCenter = tâm khung bao model, ViewHeight
    ///  vừa khung (dư 4%); không có model thì tỉ lệ 1:1. Gán Layer nếu có.</summary>
    public static Viewport FitViewport(CadScene? model, double cx, double cy,
        double w, double h, Layer? layer)
    {
        double vcx = 0, vcy = 0, vh = h;
        var s = model?.Scene;
        if (s != null && !s.Empty)
        {
            double aw = s.X1 - s.X0;
            // The view height is the larger of the model height and the model width projected onto
            // the viewport's aspect ratio, so the whole extent fits. The 4% is margin. Example: a
            // model of 1000×300 in a 400×277 viewport gives max(300, 1000·277/400 = 692.5)·1.04 ≈
            // 720.2.
            vh = Math.Max(s.Y1 - s.Y0, aw * h / Math.Max(1e-9, w)) * 1.04;
            // The negated comparison also catches NaN, as well as zero and negative heights.
            if (!(vh > 0)) vh = h;   // khung bao suy biến → giữ 1:1
            vcx = (s.X0 + s.X1) / 2; vcy = (s.Y0 + s.Y1) / 2;
        }
        var vp = new Viewport
        {
            Center = new XYZ(cx, cy, 0),
            Width  = w,  Height = h,
            ViewCenter = new XY(vcx, vcy),
            ViewHeight = vh,                 // …vừa khung
            ViewTarget = XYZ.Zero,  ViewDirection = XYZ.AxisZ,
            Status     = ViewportStatusFlags.CurrentlyAlwaysEnabled,
        };
        if (layer != null) vp.Layer = layer;
        return vp;
    }

    // ==================================================================
    //  Layout: tạo / copy / đổi tên / xoá / thiết lập trang
    // ==================================================================

    /// <summary>Phần in của tờ (mm, trong bản vẽ): vùng trừ lề không in được
    ///  (<c>UnprintableMargin</c>); không có lề thì mặc định 10 mm.</summary>
    public static double[] PrintArea(Layout l)
    {
        var pg = Plot.LayoutPage(l);
        // With no page, a fallback print area is used: an A3 landscape sheet (420×297) inset 10 mm
        // on every side.
        if (pg == null) return new[] { 10.0, 10, 410, 287 };
        var m = l.UnprintableMargin;
        // If the sum of all four margins is near zero, the margins count as unset and the default
        // 10 mm applies. Margins are multiplied by k, the page's drawing units per mm.
        double mm = m.Left + m.Right + m.Top + m.Bottom;
        double k = pg.K > 0 ? pg.K : 1;
        return mm > 0.01
            ? new[] { pg.X0 + m.Left * k, pg.Y0 + m.Bottom * k, pg.X1 - m.Right * k, pg.Y1 - m.Top * k }
            : new[] { pg.X0 + 10 * k, pg.Y0 + 10 * k, pg.X1 - 10 * k, pg.Y1 - 10 * k };
    }

    /// <summary>Tạo layout tờ vẽ mới với một viewport nhìn model.</summary>
    public static Layout New(CadEditor ed, string name, TorvoLia.Paper? p = null)
    {
        p ??= PaperOf("A3 ngang");
        var vp = FitViewport(ed.ModelCs, p.W / 2, p.H / 2, p.W - 20, p.H - 20, ed.CurrentLayer);
        return LayoutWriter.Create(ed, name, p, new(), new() { vp });
    }

    /// <summary>Copy layout: nhân bản mọi entity TRỪ viewport tờ của nguồn; boundary
    ///  của viewport trỏ sang bản sao, không có bản sao thì bỏ boundary và cờ clip.</summary>
    public static Layout Copy(CadEditor ed, Layout src, string name)
    {
        // Only the first viewport is the sheet's own paper viewport. It is never copied, because
        // the new layout gets its own.
        var svp = src.AssociatedBlock.Viewports.FirstOrDefault();
        var ents = new List<Entity>(); var vps = new List<Viewport>();
        // Entities are keyed by reference, so a clip boundary can be remapped to its clone even
        // when entity equality is overridden.
        var cloneOf = new Dictionary<Entity, Entity>(ReferenceEqualityComparer.Instance);
        foreach (var e in src.AssociatedBlock.Entities)
        {
            if (ReferenceEquals(e, svp)) continue;
            var c = CadEditor.Detach(e);   // gỡ hẳn + reset (handle=0)
            cloneOf[e] = c;
            if (c is Viewport v) vps.Add(v); else ents.Add(c);
        }
        foreach (var v in vps)
            if (v.Boundary != null)
            {
                if (cloneOf.TryGetValue(v.Boundary, out var b)) v.Boundary = b;
                else { v.Boundary = null; v.Status &= ~ViewportStatusFlags.NonRectangularClipping; }
            }
        return LayoutWriter.CreateLike(ed, name, src, ents, vps, true);
    }

    /// <summary>Đổi tên layout (trùng/không hợp lệ thì trả thông báo).</summary>
    public static string? Rename(CadEditor ed, Layout l, string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return "Tên trống";
        if (name.Equals("Model", StringComparison.OrdinalIgnoreCase))
            return "Tên \"Model\" dành cho không gian mô hình";
        if (name.IndexOfAny(new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' }) >= 0)
            return "Tên có ký tự không dùng được";
        var dup = ByName(ed.Doc, name);
        // Renaming to the layout's own name, even with a different case, is allowed because the
        // only match is l itself.
        if (dup != null && dup != l) return "Đã có Layout " + name;
        string old = l.Name;
        // Renaming to the same name, compared case-sensitively, records no undo step. A change of
        // case alone is still recorded.
        if (old == name) return null;
        ed.RunFn("Đổi tên Layout " + old + " → " + name, () => l.Name = name, () => l.Name = old);
        return null;
    }

    /// <summary>Xoá layout (phải còn ít nhất 1). Layout dùng block '*Paper_Space'
    ///  không xoá được: nó nhận geometry, thiết lập và tên của layout kế, còn layout
    ///  kế bị bỏ. Hoàn tác phục hồi cả hai như cũ.</summary>
    public static string? Delete(CadEditor ed, Layout l)
    {
        var ls = Paper(ed.Doc).ToList();
        // Refuses to delete the last paper layout. With one layout left, nothing could absorb a
        // *Paper_Space layout.
        if (ls.Count <= 1) return "Bản vẽ phải còn ít nhất một Layout (như AutoCAD)";
        // The *Paper_Space block cannot be deleted. This layout keeps the block and absorbs the
        // contents of another layout, and that other layout is the one dropped.
        if (l.AssociatedBlock != null
            && string.Equals(l.AssociatedBlock.Name, "*Paper_Space", StringComparison.OrdinalIgnoreCase))
        {
            var keep = ls.First(x => x != l);
            AbsorbAndDrop(ed, l, keep);
            return null;
        }
        LayoutWriter.Delete(ed, l);   // Layout có nội dung riêng: xoá thẳng
        return null;
    }

    /// <summary>Layout GIỮ bỏ geometry cũ, nhận geometry, Page Setup, TabOrder và tên
    ///  của layout BỎ; layout bỏ bị xoá hẳn. Một undo cho cả thao tác.</summary>
    static void AbsorbAndDrop(CadEditor ed, Layout keep, Layout gone)
    {
        var doc = ed.Doc;
        var kb = keep.AssociatedBlock; var gb = gone.AssociatedBlock;
        var kPv = kb.Viewports.FirstOrDefault();
        var gPv = gb.Viewports.FirstOrDefault();
        var kOld = kb.Entities.Where(e => e != kPv).ToList();
        var gEnts = gb.Entities.Where(e => e != gPv).ToList();
        // A detached Layout is used as a snapshot of keep's page settings. Undo copies it back
        // because CopySettings(gone, keep) overwrites them in place.
        var kSnap = new Layout("__k"); LayoutWriter.CopySettings(keep, kSnap);
        string kName = keep.Name, gName = gone.Name;
        int kTab = keep.TabOrder, gTab = gone.TabOrder;
        var extra = kOld.Concat(gEnts).ToList();
        ed.RunFn("Xóa Layout " + kName, () =>
        {
            // Undo restores both layouts to their prior state, so the redo branch detaches first:
            // keep loses its own entities and gone loses its entities, then those entities move
            // into keep. Each Owner check skips entities that already left the block, so repeating
            // the action does not remove them twice.
            foreach (var e in kOld) if (e.Owner == kb) kb.Entities.Remove(e);
            foreach (var e in gEnts) if (e.Owner == gb) gb.Entities.Remove(e);
            foreach (var e in gEnts) kb.Entities.Add(e);
            LayoutWriter.CopySettings(gone, keep);   // vùng in/scale/style của tờ còn lại
            keep.TabOrder = gTab;
            keep.UpdatePaperViewport();
            // The dropped layout has to be deleted before keep takes its name. ByName-style
            // lookups and Layouts.ContainsKey would otherwise see two layouts sharing the name for
            // a moment.
            LayoutWriter.Delete(doc, gone);          // bỏ hẳn layout gộp + block của nó
            keep.Name = gName;
        }, () =>
        {
            // Undo runs in the reverse order of redo. The name is freed first, then the deleted
            // layout and its block are restored under gName, and only after that do the moved
            // entities go back to gb.
            keep.Name = kName;
            LayoutWriter.Restore(doc, gone, gb, gName);
            foreach (var e in gEnts) if (e.Owner == kb) kb.Entities.Remove(e);
            // A moved entity is added back only when it has no owner, so an entity already
            // reattached by Restore is not added a second time.
            foreach (var e in gEnts) if (e.Owner == null) gb.Entities.Add(e);
            LayoutWriter.CopySettings(kSnap, keep);        // thiết lập trang/tab của layout giữ
            keep.TabOrder = kTab;
            keep.UpdatePaperViewport();
            foreach (var e in kOld) if (e.Owner == null) kb.Entities.Add(e);
        }, extra);
    }

    public static void PageSetup(CadEditor ed, Layout l, TorvoLia.Paper p, string ctb)
    {
        // The settings are taken before the action so that undo puts them back exactly.
        // UpdatePaperViewport follows each change so the paper viewport matches the new sheet
        // size.
        var snap = new Layout("__p"); LayoutWriter.CopySettings(l, snap);
        ed.RunFn("Thiết lập trang " + l.Name, () =>
        {
            LayoutWriter.Setup(l, p);
            // An empty ctb leaves the current plot style sheet unchanged.
            if (!string.IsNullOrEmpty(ctb)) l.StyleSheet = ctb;
            l.UpdatePaperViewport();
        }, () =>
        {
            LayoutWriter.CopySettings(snap, l);
            l.UpdatePaperViewport();
        });
    }

    // ==================================================================
    //  Viewport + Tỉ lệ (quy ước giống AutoCAD)
    // ==================================================================
    public static bool Locked(Viewport vp) => (vp.Status & ViewportStatusFlags.ViewportZoomLocking) != 0;

    /// <summary>Tâm khung nhìn trong không gian MO HÌNH: Target + xoay·ViewCenter.</summary>
    public static void VpCenterModel(Viewport vp, out double x, out double y)
    {
        double a = vp.TwistAngle;
        double ca = Math.Cos(a), sa = Math.Sin(a);
        double dx = vp.ViewCenter.X, dy = vp.ViewCenter.Y;
        // This is the inverse of DcsOf: it rotates the view centre by the twist and adds the
        // target.
        x = vp.ViewTarget.X + dx * ca + dy * sa;
        y = vp.ViewTarget.Y - dx * sa + dy * ca;
    }

    /// <summary>Vào hệ tọa độ khung nhìn (DCS): trừ Target rồi xoay theo twist.</summary>
    public static XY DcsOf(Viewport vp, double mx, double my)
    {
        double a = vp.TwistAngle;
        double ca = Math.Cos(a), sa = Math.Sin(a);
        double dx = mx - vp.ViewTarget.X, dy = my - vp.ViewTarget.Y;
        return new XY(dx * ca - dy * sa, dx * sa + dy * ca);
    }

    public static bool Off(Viewport vp) => (vp.Status & ViewportStatusFlags.ViewportOff) != 0;

    /// <summary>Tỉ lệ: cao khung thấy theo model / cao viewport trên giấy.</summary>
    public static double ScaleN(Viewport vp) =>
        vp.Height > 0 ? vp.ViewHeight / vp.Height : 1;

    public static string ScaleText(Viewport vp)
    {
        double n = ScaleN(vp);
        // Scales of 1 and up are written 1:n, and enlargements are written d:1 with d = 1/n. For
        // example, n = 0.5 gives "2:1". Values within 1e-6 of a whole number print without
        // decimals.
        if (n >= 1) return "1:" + (Math.Abs(n - Math.Round(n)) < 1e-6 ? Math.Round(n).ToString(CI) : n.ToString("0.###", CI));
        double d = 1 / n;
        return (Math.Abs(d - Math.Round(d)) < 1e-6 ? Math.Round(d).ToString(CI) : d.ToString("0.###", CI)) + ":1";
    }

    /// <summary>Đọc n từ "1:50" / "50" / "0.02".</summary>
    public static bool ParseScale(string? s, out double n)
    {
        n = 0; s = (s ?? "").Trim().Replace(" ", "");
        // The separator must come after at least one character. A leading ':' or '/' falls through
        // to the plain-number parse and then fails on the separator.
        int k = s.IndexOfAny(new[] { ':', '/' });
        if (k > 0)
        {
            if (PropModel.Num(s[..k], out double a) && PropModel.Num(s[(k + 1)..], out double b) && a > 0 && b > 0)
            { n = b / a; return true; }
            return false;
        }
        return PropModel.Num(s, out n) && n > 0;
    }

    /// <summary>Đặt tỉ lệ viewport(s) = 1:n (chỉnh ViewHeight). Một lần undo cho cả lô.</summary>
    public static void SetScale(CadEditor ed, IList<Viewport> vps, double n)
    {
        if (n <= 0 || vps.Count == 0) return;
        // Scale is set through ViewHeight, the model height shown, so the viewport's size on the
        // sheet does not change. Every viewport goes into one EditProps call, which gives a single
        // undo.
        ed.EditProps(vps.Cast<Entity>().ToList(), e => { var v = (Viewport)e; v.ViewHeight = v.Height * n; },
                     "Tỉ lệ khung nhìn 1:" + n.ToString("0.###", CI));
    }

    /// <summary>Đặt cờ Status của viewport(s).</summary>
    public static void SetFlag(CadEditor ed, IList<Viewport> vps, ViewportStatusFlags f, bool on, string name)
    {
        if (vps.Count == 0) return;
        ed.EditProps(vps.Cast<Entity>().ToList(), e =>
        {
            var v = (Viewport)e;
            v.Status = on ? (v.Status | f) : (v.Status & ~f);
        }, name);
    }
}
