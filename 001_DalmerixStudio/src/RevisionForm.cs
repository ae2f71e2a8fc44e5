using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>Một dòng sửa đổi (KT_SUADOI).</summary>
public sealed class Rev
{
    public string No = "", Date = "", Desc = "", By = "", To = "";
    public bool Issued;
    /// <summary>0 = Mây + ký hiệu, 1 = Chỉ ký hiệu, 2 = Ẩn.</summary>
    public int Show;
    public Rev Clone() => (Rev)MemberwiseClone();
}

/// <summary>KT_SUADOI — lịch sử sửa đổi lưu trong bản vẽ. Đám mây, ký hiệu sửa đổi và bảng trên tờ
/// là dẫn xuất, dựng lại được từ danh sách này.</summary>
public static class KtRevisions
{
    public const string NumKey = "dcRevNum";
    public const string Key = "dcRevs";
    public const string App  = "LORLEFEN_REV";
    public const string TagApp = "LORLEFEN_REVTAG"; // ký hiệu sửa đổi, trường = handle của đám mây
    public const string TabApp = "LORLEFEN_REVTAB"; // từng chữ/đường của bảng trên tờ
    public const string SheetApp = "LORLEFEN_REVSHEET"; // số sửa đổi riêng của một tờ
    public const string Layer = "KT-SUADOI";
    public const double BandH = 25; // chừa dưới khung tên cho bảng sửa đổi
    public const double RowH  = 5;  // mỗi dòng bảng

    // mã hoá các ký tự phân tách ('%', ';', '~')
    static string Esc(string s)   => (s ?? "").Replace("%", "%25").Replace(";", "%3B").Replace("~", "%7E");
    /// <summary>
    /// Unescape in the reverse order of Esc, with "%25" last, so an escaped "%3B" written as
    /// "%253B" comes back as "%3B" and not ";".
    /// </summary>
    static string Unesc(string s) => (s ?? "").Replace("%7E", "~").Replace("%3B", ";").Replace("%25", "%");

    /// <summary>'No;Date;Desc;By;To;Issued[;Show]' mỗi dòng, các dòng phân tách bằng '~'.</summary>
    public static List<Rev> Parse(string s)
    {
        var o = new List<Rev>();
        foreach (var it in (s ?? "").Split('~'))
        {
            if (it.Trim().Length == 0) continue;
            var f = it.Split(';');
            // Missing trailing fields default to empty, so rows written before fields were added
            // still load.
            o.Add(new Rev { No = Unesc(f[0]), Date = f.Length>1?Unesc(f[1]):"", Desc=f.Length>2?Unesc(f[2]):"",
                            By  = f.Length>3?Unesc(f[3]):"", To  = f.Length>4?Unesc(f[4]):"",
                            Issued = f.Length>5 && f[5]=="1", Show = f.Length>6 && (f[6]=="1"||f[6]=="2") ? f[6][0]-'0' : 0 });
        }
        return o;
    }

    public static string Format(IEnumerable<Rev> l) =>
        string.Join("~", l.Select(r => string.Join(";", Esc(r.No), Esc(r.Date), Esc(r.Desc), Esc(r.By), Esc(r.To), r.Issued?"1":"0")
                                                + (r.Show>0 ? ";"+r.Show.ToString(CI) : "")));

    /// <summary>Bản vẽ có đánh số sửa đổi riêng theo từng tờ không.</summary>
    public static bool PerSheet(ACadSharp.CadDocument doc)
    { try { return KcCad.Load(doc).S.TryGetValue(NumKey, out var v) && v == "TO"; } catch { return false; } }
    public static void SetPerSheet(CadEditor ed, bool on)
    { var p = KcCad.Open(ed); if (on) p.S[NumKey] = "TO"; else p.S.Remove(NumKey); KcCad.Save(ed, p); }

    public static List<Rev> Load(ACadSharp.CadDocument doc)
    {
        // An unreadable store gives an empty list instead of an error.
        try { return KcCad.Load(doc).S.TryGetValue(Key, out var v) ? Parse(v) : new List<Rev>(); }
        catch { return new List<Rev>(); }
    }

    public static void Save(CadEditor ed, List<Rev> l)
    {
        var p = KcCad.Open(ed); p.S[Key] = Format(l); KcCad.Save(ed, p);
    }

    /// <summary>Chiều cao dải chừa bảng sửa đổi bên dưới khung tên (0 khi chưa có dòng nào).</summary>
    public static double Reserve(ACadSharp.CadDocument doc) => Load(doc).Count > 0 ? BandH : 0;

    /// <summary>Số của dòng mới: số hoặc chữ cái kế tiếp dòng cuối; còn lại theo số dòng.</summary>
    public static string NextNo(List<Rev> l)
    {
        if (l.Count == 0) return "1";
        var last = l[^1].No ?? "";
        if (int.TryParse(last, out int n)) return (n + 1).ToString(CI);
        // Single letters advance A→B; Z and z fall through to the row count, because the next
        // character is not a letter.
        if (last.Length == 1 && char.IsLetter(last[0]) && last[0] != 'Z' && last[0] != 'z') return ((char)(last[0] + 1)).ToString();
        // Other numbers such as "A1" fall back to the row count: with 3 rows the next is "4".
        return (l.Count + 1).ToString(CI);
    }

    public static bool IsCloud(ACadSharp.Entities.Entity e) => Kx.Has(e, App);
    public static string RevOf(ACadSharp.Entities.Entity e) => Kx.Values(e, App).OfType<string>().FirstOrDefault();

    // ── ký hiệu sửa đổi ──

    /// <summary>Model space, then the block of each sheet (the Model layout left out).</summary>
    static IEnumerable<ACadSharp.Tables.BlockRecord> Spaces(ACadSharp.CadDocument doc) =>
        new[] { doc.ModelSpace }.Concat(doc.Layouts.Where(l => l.AssociatedBlock != null && !string.Equals(l.Name, "Model", StringComparison.OrdinalIgnoreCase)).Select(l => l.AssociatedBlock)).Distinct();

    /// <summary>Gắn số sửa đổi cho đám mây (và đưa vào lớp sửa đổi), xoá ký hiệu cũ rồi vẽ ký hiệu
    /// tam giác kèm số ở góc trên phải khung bao của đám mây.</summary>
    public static void Tag(CadEditor ed, ACadSharp.Entities.Entity cloud, string no)
    {
        var doc = ed.Doc;
        double s = KtDims.Scale(doc), d = 7 * s;
        // Old tags are found by the cloud handle stored on them, so re-tagging replaces rather
        // than stacks triangles.
        var ex = Spaces(doc).SelectMany(b => b.Entities).Where(e => Kx.Handle(e, TagApp) == cloud.Handle).ToList();
        if (ex.Count > 0) ed.Delete(ex);
        ed.EditProps(new[] { cloud }, e => { Kx.Set(e, App, no ?? "");  e.Layer = KtWalls.EnsureLayer(doc, Layer); }, "Gắn lần sửa");
        var box = KtModel.Box(cloud);
        if (box == null) return;                 // không có khung bao: chỉ gắn số, không vẽ ký hiệu
        // The triangle sits on the top edge at the box's right x; with scale 1, side 7 gives
        // height about 6.06 and the number sits at one third of that, about 2.02 above the edge.
        double cx = box[2], yT=box[3], h = d * Math.Sqrt(3) / 2;
        var lay = KtWalls.EnsureLayer(doc, Layer);
        var tri = new ACadSharp.Entities.LwPolyline { IsClosed = true, Layer = lay };
        foreach (var v in new[] { new CSMath.XY(cx - d/2, yT), new CSMath.XY(cx + d/2, yT), new CSMath.XY(cx, yT + h) })
            tri.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(v));
        var txt = new ACadSharp.Entities.TextEntity { Value = no ?? "", Height = 2.5 * s,
            InsertPoint = new CSMath.XYZ(cx, yT + h / 3, 0), AlignmentPoint = new CSMath.XYZ(cx, yT + h / 3, 0),
            HorizontalAlignment = ACadSharp.Entities.TextHorizontalAlignment.Center, VerticalAlignment = ACadSharp.Entities.TextVerticalAlignmentType.Middle,
            Layer = lay };
        // Falls back to "Standard" when the project style is absent; if neither exists the default
        // style stays.
        if (doc.TextStyles.TryGetValue("DALMERIX", out var st) || doc.TextStyles.TryGetValue("Standard", out st)) txt.Style = st;
        Kx.Set(tri, TagApp, cloud.Handle); Kx.Set(txt, TagApp, cloud.Handle);
        ed.AddEntities(new List<ACadSharp.Entities.Entity> { tri, txt }, "Ký hiệu sửa đổi");
    }

    // ── bảng trên tờ ──

    /// <summary>Khung tên của tờ = đa tuyến kín 4 đỉnh cỡ 180x50 trong khối. Trả (x1,y1,x2,y2) hoặc null.</summary>
    public static double[] TitleBoxOf(ACadSharp.Tables.BlockRecord blk)
    {
        foreach (var e in blk.Entities)
            if (e is ACadSharp.Entities.LwPolyline p && p.IsClosed && p.Vertices.Count == 4)
            {
                double x1 = p.Vertices.Min(v => v.Location.X), x2 = p.Vertices.Max(v => v.Location.X);
                double y1 = p.Vertices.Min(v => v.Location.Y), y2 = p.Vertices.Max(v => v.Location.Y);
                // A tolerance of 0.6 accepts title blocks drawn with small rounding errors.
                if (Math.Abs(x2 - x1 - 180) < 0.6 && Math.Abs(y2 - y1 - 50) < 0.6) return new[] { x1, y1, x2, y2 };
            }
        return null;
    }

    /// <summary>Các số sửa đổi trên một tờ = đám mây vẽ thẳng trên tờ + số riêng của tờ + đám mây trong Model
    /// nằm trong khung nhìn của tờ đó.</summary>
    public static List<string> OnSheet(ACadSharp.CadDocument doc, ACadSharp.Tables.BlockRecord blk, List<ACadSharp.Entities.Entity> modelClouds)
    {
        var set = new HashSet<string>();
        foreach (var e in blk.Entities)
        {
            string r = IsCloud(e) ? RevOf(e) : null;
            if (!string.IsNullOrEmpty(r)) set.Add(r);
            foreach (var v in Kx.Values(e, SheetApp).OfType<string>()) set.Add(v);   // số sửa đổi riêng của tờ
        }
        foreach (var vp in blk.Entities.OfType<ACadSharp.Entities.Viewport>())
        {
            // Degenerate viewports would give zero or infinite extents, so they are skipped.
            if (vp.Width <= 1 || vp.Height <= 1 || vp.ViewHeight <= 0) continue;
            // Half width is derived from the view height and the paper aspect: ViewHeight 100 on a
            // 200x100 viewport gives 100 by 50.
            double hw = vp.ViewHeight * vp.Width / vp.Height / 2, hh = vp.ViewHeight / 2;
            double cxw = vp.ViewCenter.X + vp.ViewTarget.X, cyw = vp.ViewCenter.Y + vp.ViewTarget.Y;   // tâm khung nhìn theo toạ độ thế giới
            foreach (var c in modelClouds)
            {
                var b = KtModel.Box(c); if (b == null) continue;
                // Overlap test on the boxes: a cloud only partly inside the view still counts for
                // the sheet.
                if (b[2] < cxw-hw || b[0] > cxw+hw || b[3] < cyw-hh || b[1] > cyw+hh) continue;
                string r = RevOf(c); if (!string.IsNullOrEmpty(r)) set.Add(r);
            }
        }
        return set.ToList();
    }

    /// <summary>Tên hiển thị của các chế độ Show.</summary>
    public static readonly string[] ShowNames = { "Mây + ký hiệu", "Chỉ ký hiệu", "Ẩn" };

    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;

    static bool Same(List<ACadSharp.Entities.Entity> a, List<ACadSharp.Entities.Entity> b)
    {
        if (a.Count != b.Count) return false;
        Func<IEnumerable<ACadSharp.Entities.Entity>, string> f = l => string.Join("|",
            l.OfType<ACadSharp.Entities.TextEntity>().Select(t => t.Value + "@" + Math.Round(t.InsertPoint.X, 1) + "," + Math.Round(t.InsertPoint.Y, 1)).OrderBy(q => q, StringComparer.Ordinal));
        return f(a) == f(b);
    }

    /// <summary>Bảng sửa đổi đặt ngay trên khung tên: dòng tiêu đề + tối đa 4 lần sửa đổi gần nhất.</summary>
    static List<ACadSharp.Entities.Entity> Table(ACadSharp.CadDocument doc, double[] tb, List<Rev> rows)
    {
        var o = new List<ACadSharp.Entities.Entity>();
        var ly = KtWalls.EnsureLayer(doc, Layer);
        double x1 = tb[0], x2 = tb[2], y1 = tb[3];
        // cột: rộng 14 / 24 / còn lại
        double c = x1 + 14, c2 = c + 24;
        var shown = rows.Skip(Math.Max(0, rows.Count - 4)).ToList();   // 4 lần sửa đổi gần nhất
        // Header row plus one row per revision, 5 each: with 4 revisions the top is 25 above the
        // title box, which equals BandH.
        double yH = y1 + RowH * (shown.Count + 1);
        Action<double, double, double, double> ln = (ax, ay, bx, by) =>
        { var l = new ACadSharp.Entities.Line { StartPoint = new CSMath.XYZ(ax, ay, 0), EndPoint = new CSMath.XYZ(bx, by, 0), Layer = ly }; Kx.Set(l, TabApp, "v1"); o.Add(l); };
        doc.TextStyles.TryGetValue("DALMERIX", out var st);
        Action<double, double, string, double, bool> tx = (x, y, s, h, _pb) =>
        { var t = new ACadSharp.Entities.TextEntity { Value = s ?? "", Height = h, InsertPoint = new CSMath.XYZ(x, y, 0), Layer = ly };
          if (st != null) t.Style = st;
          Kx.Set(t, TabApp, "v1"); o.Add(t); };
        ln(x1, yH, x2, yH); ln(x1, y1, x1, yH); ln(x2, y1, x2, yH); ln(c, y1, c, yH); ln(c2, y1, c2, yH);   // 3 cột: số | ngày | nội dung
        double hd = yH - RowH; ln(x1, hd, x2, hd);
        tx(x1 + 1.5, hd + 1.5, "LẦN", 2, true); tx(c + 1.5, hd + 1.5, "NGÀY", 2, true); tx(c2 + 1.5, hd + 1.5, "NỘI DUNG SỬA ĐỔI", 2, true);
        for (int i = 0; i < shown.Count; i++)
        {
            var r = shown[i];
            double ry = hd - (i + 1) * RowH;
            if (i > 0) ln(x1, ry + RowH, x2, ry + RowH);
            string d = r.Desc ?? "";
            // With a 180 wide title box the description column is 142 wide, giving (142-3)/1.24 =
            // 112 characters.
            int maxc = (int)((x2 - c2 - 3) / 1.24);   // khoảng 1,24 mm/ký tự — cắt bớt nếu dài hơn
            // Keeps at least one character before the ellipsis even on a very narrow column.
            if (d.Length > maxc) d = d.Substring(0, Math.Max(1, maxc - 1)) + "…";
            tx(x1 + 1.5, ry + 1.5, r.No, 2, false);
            tx(c + 1.5, ry + 1.5, r.Date, 2, false);
            tx(c2 + 1.5, ry + 1.5, d, 2, false);
        }
        return o;
    }

    /// <summary>Sau lệnh sửa bản vẽ: chỉ cập nhật các tờ khi có đám mây, ký hiệu, khung nhìn hoặc số riêng của tờ bị đổi.</summary>
    public static int Follow(CadEditor ed, HashSet<ACadSharp.Entities.Entity> touched)
    {
        // Cheap filter so ordinary edits do not rebuild every sheet.
        if (touched == null || !touched.Any(e => Kx.Has(e, App) || Kx.Has(e, TagApp) || e is ACadSharp.Entities.Viewport || Kx.Has(e, SheetApp))) return 0;
        // chưa có lần sửa nào và không tờ nào còn bảng sửa đổi: không có gì để vẽ lại
        if (Load(ed.Doc).Count == 0 && !ed.Doc.Layouts.Any(l => l.AssociatedBlock != null
            && l.AssociatedBlock.Entities.Any(e => Kx.Has(e, TabApp)))) return 0;
        return UpdateSheets(ed);
    }

    public static int UpdateSheets(CadEditor ed)
    {
        var doc = ed.Doc;
        var l = Load(doc);
        bool perSheet = PerSheet(doc);   // đánh số theo tờ: mỗi tờ đếm từ 1
        var cloudsMdl = doc.Entities.Where(IsCloud).ToList();
        int n = 0; bool tagged = false;
        try
        {
        // hiện/ẩn mây & ký hiệu theo Show: 0 mây+ký hiệu, 1 chỉ ký hiệu, 2 ẩn
        {
            // Duplicate revision numbers take the Show of the first row with that number.
            var stMap = l.GroupBy(r => r.No).ToDictionary(g => g.Key, g => g.First().Show);
            var fix = new List<ACadSharp.Entities.Entity>();
            foreach (var blk in Spaces(doc))
            {
                var cmap = new Dictionary<ulong, ACadSharp.Entities.Entity>();
                foreach (var e in blk.Entities) if (IsCloud(e)) cmap[e.Handle] = e;
                foreach (var e in blk.Entities)
                {
                    int st2;
                    // A cloud is hidden for Show 1 or 2; a revision number missing from the list
                    // counts as Show 0, so unknown clouds stay visible. Only entities whose
                    // visibility differs are collected, so nothing is edited when all already
                    // match.
                    if (IsCloud(e)) { var r = RevOf(e); if (r == null || !stMap.TryGetValue(r, out st2)) st2 = 0; if (e.IsInvisible != (st2 >= 1)) fix.Add(e); }
                    else if (Kx.Has(e, TagApp)) { ACadSharp.Entities.Entity c; ulong cref = Kx.Handle(e, TagApp); var r = cref != 0 && cmap.TryGetValue(cref, out c) ? RevOf(c) : null; if (r == null || !stMap.TryGetValue(r, out st2)) st2 = 0; if (e.IsInvisible != (st2 == 2)) fix.Add(e); }
                }
            }
            // Begin is opened once per update and closed in finally only when something was
            // edited, so all visibility, tag and table edits form one undo step.
            if (fix.Count > 0) { ed.Begin("Hiện đám mây sửa đổi"); tagged = true; ed.EditProps(fix, e => e.IsInvisible = !e.IsInvisible, "Hiện đám mây sửa đổi"); }
        }
        foreach (var lay in doc.Layouts.ToList())
        {
            var blk = lay.AssociatedBlock; if (blk == null || string.Equals(lay.Name, "Model", StringComparison.OrdinalIgnoreCase)) continue;
            double[] tb = TitleBoxOf(blk);
            if (tb == null) continue;
            var tables = blk.Entities.Where(e => Kx.Has(e, TabApp)).ToList();
            var here = OnSheet(doc, blk, cloudsMdl);
            var show = l.Where(r => here.Contains(r.No)).ToList();
            if (perSheet)
            {
                var loc = new Dictionary<string, string>();   // số chung → số trên tờ
                // Per-sheet numbers follow the order of the revision list, not the order clouds
                // appear: if the sheet shows revisions 3 and 7, they become 1 and 2 here.
                for (int p = 0; p < show.Count; p++) loc[show[p].No] = (p + 1).ToString(CI);
                // Clones are renumbered so the shared list loaded from the drawing keeps its
                // project numbers.
                show = show.Select((r, i) => { var c = r.Clone(); c.No = (i + 1).ToString(CI); return c; }).ToList();
                var cmap = new Dictionary<ulong, string>();
                foreach (var e in blk.Entities) if (IsCloud(e)) { var s = RevOf(e); if (s != null && loc.TryGetValue(s, out var ls)) cmap[e.Handle] = ls; }
                // Only tags whose cloud sits in this same block are renumbered; tags of Model
                // clouds are not in this block's entity list and keep their text.
                var fix = blk.Entities.OfType<ACadSharp.Entities.TextEntity>().Where(t => Kx.Has(t, TagApp) && cmap.ContainsKey(Kx.Handle(t, TagApp)) && t.Value != cmap[Kx.Handle(t, TagApp)]).ToList();
                if (fix.Count > 0) { if (!tagged) { ed.Begin("Cập nhật bảng sửa đổi"); tagged = true; } ed.EditProps(fix.Cast<ACadSharp.Entities.Entity>().ToList(), e => { var t = (ACadSharp.Entities.TextEntity)e; t.Value = cmap[Kx.Handle(t, TagApp)]; }, "Số sửa đổi theo tờ"); }
            }
            else
            {
                var cmap = new Dictionary<ulong, string>();
                foreach (var e in blk.Entities) if (IsCloud(e)) { var s = RevOf(e); if (s != null) cmap[e.Handle] = s; }
                var fix = blk.Entities.OfType<ACadSharp.Entities.TextEntity>().Where(t => Kx.Has(t, TagApp) && cmap.ContainsKey(Kx.Handle(t, TagApp)) && t.Value != cmap[Kx.Handle(t, TagApp)]).ToList();
                if (fix.Count > 0) { if (!tagged) { ed.Begin("Cập nhật bảng sửa đổi"); tagged = true; } ed.EditProps(fix.Cast<ACadSharp.Entities.Entity>().ToList(), e => { var t = (ACadSharp.Entities.TextEntity)e; t.Value = cmap[Kx.Handle(t, TagApp)]; }, "Số sửa đổi theo dự án"); }
            }
            var newTable = show.Count > 0 ? Table(doc, tb, show) : new List<ACadSharp.Entities.Entity>();
            if (tables.Count == 0 && newTable.Count == 0) continue;
            // The table is compared by its text values and rounded positions, so an unchanged
            // sheet produces no delete and add, and no undo step. It still counts toward the
            // number of sheets with a table.
            if (Same(tables, newTable)) { if (newTable.Count > 0) n++; continue; }
            if (!tagged) { ed.Begin("Cập nhật bảng sửa đổi"); tagged = true; }
            if (tables.Count > 0) ed.Delete(tables);
            if (newTable.Count > 0) { ed.AddTo(blk, newTable, "Bảng sửa đổi"); n++; }
        }
        }
        finally { if (tagged) ed.End(); }
        return n;
    }
}
