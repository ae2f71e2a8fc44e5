using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Bộ điều khiển: hatch theo vùng bấm, chuẩn bị kích thước, đổi không gian.</summary>
public partial class EditController
{
    /// <summary>Yêu cầu cửa sổ đổi không gian ("MODEL", "PSPACE", "LAYOUT:tên", "BEDIT", "REFRESH"…).</summary>
    public event Action<string> SpaceRequest;

    /// <summary>Mặt phẳng nhập 3D (gốc x, y và hướng ux, uy) trong lúc lệnh chờ góc thứ hai; null khi không có.</summary>
    public double[] Plane3D;

    public void RequestSpace(string what) => SpaceRequest?.Invoke(what);

    /// <summary>Vùng kín quanh điểm (x, y) dò từ các đường của không gian hiện hành; null và lý do khi không có.</summary>
    public HatchBoundary.Result ScriptRegion(double x, double y, out string msg)
    {
        msg = null;
        if (Ed == null) { msg = "Chưa có bản vẽ"; return null; }
        var segs = new List<Seg>();
        var sp = Ed.Space ?? Ed.Doc.ModelSpace;
        foreach (var e in sp.Entities)
            if (!e.IsInvisible && e is not Hatch) HatchBoundary.Collect(e, segs);
        double ext = 1;
        foreach (var s in segs) ext = Math.Max(ext, Math.Max(Math.Max(Math.Abs(s.X0), Math.Abs(s.Y0)), Math.Max(Math.Abs(s.X1), Math.Abs(s.Y1))));
        return HatchBoundary.Find(segs, x, y, Math.Max(1e-6, 1e-9 * ext), out msg);
    }

    /// <summary>Tên mẫu .pat có trong thư viện; null khi chữ gõ không phải tên mẫu.</summary>
    private string HatchPatName(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        if (s == "SOLID") return s;
        foreach (var kv in PatternLib.Names(null))
            if (string.Equals(kv.Key, s, StringComparison.OrdinalIgnoreCase)) return kv.Key.ToUpperInvariant();
        return null;
    }

    /// <summary>Đánh dấu vùng kín quanh điểm bấm cho lệnh HATCH.</summary>
    private void HatchAt(double x, double y)
    {
        var r = ScriptRegion(x, y, out string msg);
        if (r == null) { Note(msg ?? "Không thấy vùng kín"); return; }
        var l = r.Outer ?? r.Paths.FirstOrDefault();
        if (l == null) { Note("Không thấy vùng kín"); return; }
        List<XY> Pts(List<Seg> loop)
        {
            var pts = new List<XY>();
            foreach (var s in loop)
            {
                int n = s.IsArc ? Math.Max(2, (int)Math.Ceiling(Math.Abs(s.Sw) / (Math.PI / 32))) : 1;
                for (int k = 0; k < n; k++) pts.Add(s.At((double)k / n));
            }
            return pts;
        }
        // The islands inside the region are left out of it.
        hatchRegions.Add(r.Holes.Prepend(l).Select(Pts).ToList());
        hatchSeeds.Add(new XY(x, y));
        HatchPreview();
        Note("Đã đánh dấu vùng (" + hatchRegions.Count + ")");
        UpdatePrompt();
    }

    /// <summary>Hatch từ các vùng đã đánh dấu với mẫu, tỉ lệ và góc đang chọn.</summary>
    private Hatch HatchFromRegions()
    {
        var h = new Hatch { IsAssociative = false };
        Ed.ApplyCurrent(h);
        double k = HatchAnno ? DimGen.CannoScale(Ed.Doc) : 1;
        if (HatchStd != null) PatternLib.Apply(h, PatternLib.Unit(Ed.Doc, HatchStd, null, out _), HatchScale * k, HatchAngle, false);
        else KtPatterns.Apply(h, HatchMat, HatchGap * k, HatchAngle, new XY(0, 0));
        foreach (var region in hatchRegions)
        foreach (var loop in region)
        {
            var bp = new Hatch.BoundaryPath { Flags = (loop == region[0] ? BoundaryPathFlags.External : 0) | BoundaryPathFlags.Polyline };
            var pl = new Hatch.BoundaryPath.Polyline { IsClosed = true };
            foreach (var p in loop) pl.Vertices.Add(new XYZ(p.X, p.Y, 0));
            bp.Edges.Add(pl); h.Paths.Add(bp);
        }
        h.SeedPoints = new List<XY>(hatchSeeds);
        return h;
    }

    /// <summary>Dựng lại bóng xem trước của các vùng đã đánh dấu.</summary>
    private void HatchPreview()
    {
        hatchPreview = null;
        if (hatchRegions.Count > 0)
        {
            var pts = new List<double>();
            var loops = hatchRegions.SelectMany(g => g).ToList();
            foreach (var l in loops) foreach (var p in l) { pts.Add(p.X); pts.Add(p.Y); }
            hatchPreview = new Prim { Kind = PrimKind.Fill, Pts = pts.ToArray(), Loops = loops.Select(l => l.Count).ToArray(), Color = new SkiaSharp.SKColor(120, 200, 255, 90) };
        }
        OverlayChanged?.Invoke();
    }

    /// <summary>Enter của HATCH: tô các vùng đã đánh dấu rồi kết thúc lệnh.</summary>
    private void MakeHatch()
    {
        if (hatchRegions.Count > 0)
        {
            var h = HatchFromRegions();
            Ed.AddEntities(new List<Entity> { h }, "Hatch");
            Note("Đã hatch " + hatchRegions.Count + " vùng");
        }
        Finish();
    }

    /// <summary>Kiểu và lớp cho kích thước sắp vẽ: kiểu KT hiện hành, lớp KT-DIM.</summary>
    private void DimPrepare()
    {
        dimStyle = KtDims.Current(Ed.Doc);
        dimLayer = KtWalls.EnsureLayer(Ed.Doc, KtDims.Layer);
    }

    /// <summary>Kích thước thẳng còn trong bản vẽ để nối tiếp (DIMCONT / DIMBASE).</summary>
    private bool DimUsable(Entity d) => d is DimensionAligned && d.Document == Ed?.Doc;

    private string DimStyleNote() => dimStyle == null ? "" : " [kiểu " + dimStyle.Name + "]";

    /// <summary>Bốn góc của chữ nhật từ góc (x0, y0) tới góc đối (x1, y1); dài và rộng có dấu.</summary>
    private static List<XY> RectCorners(double x0, double y0, double x1, double y1, out double len, out double wid)
    {
        len = x1 - x0; wid = y1 - y0;
        return new List<XY> { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) };
    }

    /// <summary>Vẽ nổi bật đối tượng lớn dưới con trỏ: các nét mà cảnh đang hiện.</summary>
    private void DrawHoverCached(SkiaSharp.SKCanvas c, ViewXf v, Scene sc, List<Prim> prims, SkiaSharp.SKPaint stroke, SkiaSharp.SKPaint fill, SkiaSharp.SKFont font)
    {
        foreach (Prim pr in prims)
            if (sc.Visible(pr)) SceneRenderer.DrawPrim(c, pr, v, stroke, fill, null, font, HoverCol);
    }

    /// <summary>MẢNG sau khi đã có đối tượng: ARRAYRECT vào thẳng mảng chữ nhật, ARRAYPOLAR hỏi tâm, ARRAY hỏi kiểu.</summary>
    private void ArAfterSel()
    {
        if (cmdSel.Count == 0) { Note("Chưa chọn đối tượng"); Finish(); return; }
        if (arPreset == "ARRAYRECT") { StartArRect(); return; }
        mode = arPreset == "ARRAYPOLAR" ? Mode.ArCenter : Mode.ArType;
        UpdatePrompt(); Refresh();
    }

    /// <summary>Mảng chữ nhật: kéo từ điểm gốc của các đối tượng để đặt khoảng hàng, cột.</summary>
    private void StartArRect()
    {
        var b = SelBox();
        rbX = b.X; rbY = b.Y;
        mode = Mode.ArRect;
        UpdatePrompt(); OverlayChanged?.Invoke(); Refresh();
    }

    /// <summary>AS đảo tính liên kết của mảng; ASC / ASK (ASY / ASN) đặt có / không.</summary>
    private void SetArAssoc(string opt)
    {
        string t = opt.Substring(2);
        ArAssoc = t == "" ? !ArAssoc : t == "C" || t == "Y";
        TorvoLia.UiMem.Set("mang_lienket", ArAssoc ? "1" : "0");
        Note(ArAssoc ? "Mảng liên kết" : "Mảng rời (các bản chép thường)");
        UpdatePrompt();
    }

    /// <summary>Tâm khung bao của các đối tượng đang làm mảng.</summary>
    private XY SelBox()
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var e in cmdSel)
        {
            var bb = e.GetBoundingBox();
            x0 = Math.Min(x0, bb.Min.X); y0 = Math.Min(y0, bb.Min.Y); x1 = Math.Max(x1, bb.Max.X); y1 = Math.Max(y1, bb.Max.Y);
        }
        return x0 > x1 ? new XY(0, 0) : new XY((x0 + x1) / 2, (y0 + y1) / 2);
    }

    private AssocArray.Spec ArSpec()
    {
        var r = SelBox();
        return new AssocArray.Spec
        {
            Kind = mode == Mode.ArPolar ? "P" : "R", Rows = ArRows, Cols = ArCols, DH = ArDH, DC = ArDC,
            N = ArN, Fill = ArFill, Rot = ArRot, Cx = arCx, Cy = arCy, Rx = r.X, Ry = r.Y,
        };
    }

    /// <summary>Các phép đặt bản chép của mảng đang nhập, trừ bản gốc.</summary>
    private IEnumerable<Xf2> ArXfs() => ArSpec().Xfs().Skip(1);

    /// <summary>Enter của MẢNG: tạo mảng liên kết (một khối) hay các bản chép rời.</summary>
    private void MakeArray()
    {
        var s = ArSpec();
        string bad = AssocArray.Check(s);
        if (bad != null) { Note(bad); return; }
        if (ArAssoc)
        {
            string msg = AssocArray.Create(Ed, cmdSel, s, out Insert made);
            Note(msg);
            if (made == null) return;
        }
        else { Ed.CopyXform(cmdSel, ArXfs(), "Mảng " + s.Describe()); Note("Đã tạo mảng " + s.Describe()); }
        Finish();
    }

    /// <summary>Từ khóa khi chọn đối tượng: ALL, W/C (khung), WP/CP (đa giác), F (hàng rào), R (bớt), A (thêm), P (lần trước), L (cuối), U (bỏ lần chọn cuối), điểm gõ x,y.</summary>
    private bool SelectKeyword(string text)
    {
        string k = (text ?? "").Trim().ToUpperInvariant();
        switch (k)
        {
            case "ALL": UserSelect(ScriptBox(-1e300, -1e300, 1e300, 1e300, true), false); break;
            case "W": selOp = SelOp.W1; break;
            case "C": selOp = SelOp.C1; break;
            case "WP": selOp = SelOp.WP; selPts.Clear(); break;
            case "CP": selOp = SelOp.CP; selPts.Clear(); break;
            case "F": selOp = SelOp.Fence; selPts.Clear(); break;
            case "R": selRemove = true; break;
            case "A": selRemove = false; break;
            case "P": if (prevSel != null) UserSelect(prevSel.Where(e => e.Document == Ed.Doc), false); break;
            case "U":
                if (selUndo.Count == 0) { Note("Không còn lần chọn để hoàn tác"); break; }
                Ed.Selection.Clear(); Ed.Selection.UnionWith(selUndo[^1]); selUndo.RemoveAt(selUndo.Count - 1); SelChanged(); break;
            case "L": if ((Ed.Space ?? Ed.Doc.ModelSpace).Entities.LastOrDefault() is Entity last) UserSelect(new[] { last }, false); break;
            default:
                // a typed point is a click: a corner of the open box / polygon / fence, else the object under it
                if (!ParsePoint(text.Trim(), out double x, out double y, out _)) return false;
                if (selOp != SelOp.None) { SelOpPoint(x, y); return true; }
                if (ScriptEntityAt(x, y) is Entity hit) UserSelect(new[] { hit }, false);
                else Note("Không có đối tượng tại điểm đó");
                break;
        }
        UpdatePrompt(); OverlayChanged?.Invoke();
        return true;
    }

    /// <summary>Lời nhắc của cách chọn đang dùng; null khi chọn thường.</summary>
    private string SelOpPrompt() => selOp switch
    {
        SelOp.W1 or SelOp.C1 => "góc thứ nhất của khung",
        SelOp.W2 or SelOp.C2 => "góc đối của khung",
        SelOp.WP or SelOp.CP => "đỉnh đa giác " + (selPts.Count + 1) + " (Enter = xong)",
        SelOp.Fence => "điểm hàng rào " + (selPts.Count + 1) + " (Enter = xong)",
        _ => null,
    };

    /// <summary>Điểm bấm của cách chọn đang dùng.</summary>
    private void SelOpPoint(double x, double y)
    {
        selPts.Add(new XY(x, y));
        if (selOp is SelOp.W1 or SelOp.C1) selOp = selOp == SelOp.W1 ? SelOp.W2 : SelOp.C2;
        else if (selOp is SelOp.W2 or SelOp.C2)
        {
            var a = selPts[selPts.Count - 2];
            UserSelect(ScriptBox(a.X, a.Y, x, y, selOp == SelOp.C2), false);
            selOp = SelOp.None; selPts.Clear();
        }
        UpdatePrompt(); OverlayChanged?.Invoke();
    }

    /// <summary>Enter khi đang chọn theo đa giác / hàng rào: chọn theo các điểm đã có. False khi không có gì để kết thúc.</summary>
    private bool SelOpEnter()
    {
        if (selOp is not (SelOp.WP or SelOp.CP or SelOp.Fence)) return false;
        int need = selOp == SelOp.Fence ? 2 : 3;
        if (selPts.Count >= need) UserSelect(InPolygon(new List<XY>(selPts), selOp != SelOp.WP, selOp == SelOp.Fence), false);
        selOp = SelOp.None; selPts.Clear();
        UpdatePrompt(); OverlayChanged?.Invoke();
        return true;
    }

    /// <summary>Bấm chọn một đối tượng cho lệnh đang chờ đối tượng (OFFSET, TRIM, EXTEND…).</summary>
    private void PickAt(double x, double y)
    {
        var e = ScriptEntityAt(x, y);
        if (e == null) { Note("Không có đối tượng ở điểm bấm"); return; }
        NotePick(e, x, y);
        if (ScriptPickMode) { ScriptPick(e, x, y); return; }
        switch (mode)
        {
            case Mode.OffPick: offEnt = e; mode = Mode.OffSide; break;
            case Mode.TrimPick: if (DraftOps.Trim(Ed, e, x, y, Near(e, 0)) is string te) Note(te); gripsDirty = true; break;
            case Mode.ExtPick: if (DraftOps.Extend(Ed, e, x, y, Ed.Space.Entities) is string xe) Note(xe); gripsDirty = true; break;
            case Mode.FilFirst:
                if (e is not Line) { Note("BO GÓC: chọn đường thẳng (LINE)"); return; }
                filEnt = e; rbX = x; rbY = y; mode = Mode.FilSecond; break;
            case Mode.FilSecond:
            {
                if (e is not Line l2 || e == filEnt) { Note("BO GÓC: chọn đường thẳng khác (LINE)"); return; }
                string fe = DraftOps.Fillet(Ed, (Line)filEnt, rbX, rbY, l2, x, y, FilletR);
                if (fe != null) { Note(fe); return; }
                gripsDirty = true;
                Finish();
                Note("Đã bo góc R = " + F(FilletR));
                return;
            }
            case Mode.MaSrc: maSrc = e; mode = Mode.MaDest; break;
            case Mode.MaDest: ApplyMatch(new[] { e }); break;
            case Mode.DimPick:
                if (PickSeg(e, x, y) is not { } sg) { Note("Chọn đoạn thẳng / đoạn đa tuyến / cung"); return; }
                dimA = sg[0]; dimB = sg[1];
                dimSrcA = DimLinks.At(e, dimA.X, dimA.Y, SnapKind.End); dimSrcB = DimLinks.At(e, dimB.X, dimB.Y, SnapKind.End);
                mode = Mode.DimLoc; break;
            case Mode.DimSelBase:
                if (!DimUsable(e)) { Note("Chọn kích thước thẳng / nghiêng"); return; }
                dimLast = e; dimBaseP1 = ((DimensionAligned)e).FirstPoint; dimSrcBase = Ed.DimLinks?.SrcOf((Dimension)e, '3');
                mode = Mode.DimNext; break;
            case Mode.DimArcPick:
                if (!ArcOf(e, x, y, out radC, out radR)) { Note("Chọn đường tròn / cung"); return; }
                mode = Mode.DimRadLoc; break;
            case Mode.DimAngPick1:
                if (LineSegOf(e, x, y) is { } l1) { angL1 = l1; angE1 = e; mode = Mode.DimAngPick2; }
                else if (ArcEnds(e, x, y, out angV, out angP1, out angP2)) { ang3 = true; mode = Mode.DimAngLoc; }
                else { Note("Chọn đường thẳng hoặc cung"); return; }
                break;
            case Mode.DimAngPick2:
                if (LineSegOf(e, x, y) is not { } l3) { Note("Chọn đường thẳng"); return; }
                angL2 = l3; angE2 = e; mode = Mode.DimAngLoc; break;
        }
        UpdatePrompt(); Refresh();
    }

    /// <summary>Đối tượng trong đa giác poly (cửa sổ: cả khung bao nằm trong; cắt: khung bao chạm);
    /// hàng rào: khung bao bị một cạnh của đường gấp khúc cắt qua.</summary>
    private List<Entity> InPolygon(List<XY> poly, bool cross, bool fence)
    {
        double x0 = poly.Min(p => p.X), y0 = poly.Min(p => p.Y), x1 = poly.Max(p => p.X), y1 = poly.Max(p => p.Y);
        bool In(double x, double y)
        {
            bool r = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > y) != (poly[j].Y > y) && x < (poly[j].X - poly[i].X) * (y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) r = !r;
            return r;
        }
        bool SegHitsBox(XY a, XY b, BoundingBox bb)
        {
            var ln = Seg.Line(a.X, a.Y, b.X, b.Y);
            var box = new[] { Seg.Line(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Min.Y), Seg.Line(bb.Max.X, bb.Min.Y, bb.Max.X, bb.Max.Y), Seg.Line(bb.Max.X, bb.Max.Y, bb.Min.X, bb.Max.Y), Seg.Line(bb.Min.X, bb.Max.Y, bb.Min.X, bb.Min.Y) };
            bool inside(XY p) => p.X >= bb.Min.X && p.X <= bb.Max.X && p.Y >= bb.Min.Y && p.Y <= bb.Max.Y;
            return inside(a) || inside(b) || box.Any(s => Curves.Intersect(ln, s).Count > 0);
        }
        var o = new List<Entity>();
        foreach (var e in ScriptBox(x0, y0, x1, y1, true))
        {
            var bb = e.GetBoundingBox();
            var cs = new[] { new XY(bb.Min.X, bb.Min.Y), new XY(bb.Max.X, bb.Min.Y), new XY(bb.Max.X, bb.Max.Y), new XY(bb.Min.X, bb.Max.Y) };
            bool hit = fence ? Enumerable.Range(0, poly.Count - 1).Any(i => SegHitsBox(poly[i], poly[i + 1], bb))
                : cross ? cs.Any(c => In(c.X, c.Y)) || Enumerable.Range(0, poly.Count).Any(i => SegHitsBox(poly[i], poly[(i + 1) % poly.Count], bb))
                : cs.All(c => In(c.X, c.Y));
            if (hit) o.Add(e);
        }
        return o;
    }
}
