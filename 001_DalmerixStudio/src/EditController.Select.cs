using Avalonia.Media;
using SkiaSharp;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Attributes;
using ACadSharp.IO;
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Timers;
using System.Xml.Linq;
using CSMath;
using ACadSharp.Objects;
using ACadSharp.Tables.Collections;
using Dalmerix.Studio;

namespace Dalmerix.Studio;

/// <summary>Trạng thái + đường đi của bộ điều khiển cửa sổ vẽ: phím, chế độ, lưới dán,
/// bắt điểm, khóa hướng, cửa sổ/fence chọn, kéo nắm, con trỏ và đo khoảng cách.</summary>
public sealed partial class EditController
{
    private void LassoMove(double x, double y)
    {
        if (!boxOn || !boxPress) return;
        if (!lassoOn)
        {
            // Chưa phải lazô tay: chỉ khi kéo vượt 5 pixel mới vào lazô tay.
            if (Math.Abs(x - bsx) <= 5 * Ui && Math.Abs(y - bsy) <= 5 * Ui) return;
            // The polygon is seeded with bx,by rather than the current cursor, so the lasso starts
            // where the drag began.
            lassoOn = true; lassoPts.Clear();
            lassoPts.Add(new CSMath.XY(bx, by));
        }
        var w = new CSMath.XY(View.Wx(x), View.Wy(y));
        var last = lassoPts[^1];
        // Points are thinned in screen space: a new point is kept only when the screen-space
        // |dx|+|dy| is at least 3·Ui pixels. Point density then does not depend on zoom. Example:
        // at Ui=1, a 2-pixel move is dropped.
        if (Math.Abs(View.Sx(w.X) - View.Sx(last.X)) + Math.Abs(View.Sy(w.Y) - View.Sy(last.Y)) >= 3 * Ui)
            lassoPts.Add(w);
    }

    private bool LassoFinish(bool shift)
    {
        if (!lassoOn) return false;
        // All box flags are cleared before selecting, so overlay callbacks raised during selection
        // see no active box.
        lassoOn = false; boxOn = false; boxPress = false;
        var poly = lassoPts.ToList(); lassoPts.Clear();
        // Fewer than 3 points enclose no area. The gesture is still reported as handled so the
        // press is consumed.
        if (poly.Count < 3) { OverlayChanged?.Invoke(); return true; }
        bool cross = LassoCrossing(poly);
        var ins = InPolygon(poly, cross, false);
        if (mode == Mode.MaDest)
        {
            if (ins.Count > 0) ApplyMatch(ins); else OverlayChanged?.Invoke();
        }
        else if (UserSelect(ins, shift) == 0) OverlayChanged?.Invoke();
        return true;
    }

    /// <summary>Lazô nửa cắt: do AutoCAD khi mũi tên quét bên trái điểm bắt đầu.</summary>
    private static bool LassoCrossing(List<CSMath.XY> pts)
    {
        // Crossing is decided by the first point whose X differs from the start by more than 1e-9.
        // A point to the left means crossing. If no such point exists, it is a window.
        foreach (var p in pts.Skip(1))
            if (Math.Abs(p.X - pts[0].X) > 1e-9) return p.X < pts[0].X;
        return false;
    }

    // Kiểu AutoCAD của khối cửa sổ/crossing và khối fence/lazô tay: toàn-bộ xanh dương,
    // cắt-giao xanh lục; lazô tay xanh dương nét đứt. Hai bám 2-bấm (WP/CP/W/C) vẽ hình chữ
    // nhật rỗng dọc theo thao tác sắp xảy ra.
    private void DrawSelOps(SKCanvas c, ViewXf v, SKPaint st, SKPaint fl, SKPathEffect dash)
    {
        List<CSMath.XY>? poly = null;
        bool cross = false, fence = false;
        if (lassoOn && lassoPts.Count > 1)
        {
            // The live cursor is appended as a provisional last vertex. It is never stored in
            // lassoPts.
            poly = lassoPts.Concat(new[] { new CSMath.XY(px, py) }).ToList();
            cross = LassoCrossing(poly);
        }
        else if (selOp is SelOp.Fence or SelOp.WP or SelOp.CP && selPts.Count > 0)
        {
            poly = selPts.Concat(new[] { new CSMath.XY(View.Wx(sx), View.Wy(sy)) }).ToList();
            // Only WP selects by window. CP and fence both select by crossing.
            cross = selOp != SelOp.WP;
            fence = selOp == SelOp.Fence;     // fence: đường mở, không tô
        }
        else if (selOp is SelOp.W2 or SelOp.C2)
        {
            if (selPts.Count == 1 && cursorIn)
            {
                var a = selPts[0];
                bool crossing = selOp == SelOp.C2;
                // Min/max normalise the rectangle, so dragging in any direction gives a positive
                // width and height.
                var r = new SKRect(Math.Min(v.Sx(a.X), (float)sx), Math.Min(v.Sy(a.Y), (float)sy),
                                   Math.Max(v.Sx(a.X), (float)sx), Math.Max(v.Sy(a.Y), (float)sy));
                // Mẫu có nền nhạt nhắc với mọi pick; mẫu không tô là cửa sổ mặc định của Studio.
                fl.Color = AreaFill(crossing);
                if (fl.Color.Alpha > 0) c.DrawRect(r, fl);
                st.Color = AreaEdge(crossing);
                st.StrokeWidth = 1f;
                st.PathEffect = crossing ? dash : null;    // khung cắt-giao là nét đứt
                c.DrawRect(r, st);
                // The paint is shared by callers, so its dash is reset after each use.
                st.PathEffect = null;
                return;
            }
        }
        if (poly == null) return;
        using var path = new SKPath();
        path.MoveTo(v.Sx(poly[0].X), v.Sy(poly[0].Y));
        for (int i = 1; i < poly.Count; i++) path.LineTo(v.Sx(poly[i].X), v.Sy(poly[i].Y));
        if (!fence) path.Close();
        if (!fence)
        {
            fl.Color = AreaFill(cross);
            if (fl.Color.Alpha > 0) c.DrawPath(path, fl);
        }
        // Fence uses a fixed stroke colour whatever the crossing state.
        st.Color = fence ? new SKColor(0xFFFFD250) : AreaEdge(cross);
        st.StrokeWidth = 1f;
        st.PathEffect = cross || fence ? dash : null;             // lazô nửa cắt + fence là nét đứt
        c.DrawPath(path, st);
        st.PathEffect = null;
    }


    public event Action<Grip?>? GripHoverChanged;
    public Grip? HoverGrip => mode == Mode.Idle ? hoverGrip : null;


    public void GripMenu(Grip? g, string act)
    {
        // Menu actions apply only to an LwPolyline of the current document, and only while idle.
        if (g?.E is not LwPolyline pl || pl.Document != Ed.Doc || mode != Mode.Idle) return;
        int n = pl.Vertices.Count, idx = g.I;
        switch (act)
        {
            case "REMOVE":
                // Removal is allowed only on a vertex grip and only while more than 2 vertices
                // remain.
                if (n <= 2 || g.K != GripKind.PolyVertex)
                    { Note(Lang.En ? "Cannot remove: polyline needs at least 2 vertices." : "Đa tuyến phải còn ít nhất 2 đỉnh"); break; }
                Ed.EditEntity(pl, () => pl.Vertices.RemoveAt(idx), "Bỏ đỉnh đa tuyến");
                gripsDirty = true; Refresh();
                break;
            case "LINE":
                // Zeroing the bulge on vertex idx straightens the segment that starts at idx.
                Ed.EditEntity(pl, () => pl.Vertices[idx].Bulge = 0, "Đổi cung thành đoạn thẳng");
                gripsDirty = true; Refresh();
                break;
            case "ADDV": case "ARC":
                GripBegin(g); gripSpecial = act;             // nắm tam giác: bấm điểm trên đa tuyến
                UpdatePrompt(); OverlayChanged?.Invoke();
                break;
            default:                                          // MOVE ROTATE SCALE MIRROR
                GripBegin(g); UpdatePrompt(); OverlayChanged?.Invoke();
                break;
        }
    }

    /// <summary>Bắt đầu phiên kéo nắm; mặc định = về.</summary>
    private void GripBegin(Grip g)
    {
        hotGrip = g; mode = Mode.Grip;
        gripMode = 0; gripCopy = false; gripBasePick = false; gripCopies = 0;
        gbx = rbX = g.X; gby = rbY = g.Y; gripSel = null;
        Message = "";
    }

    /// <summary>Nhóm kéo: chọn hiện tại (lọc nhóm gạch) hoặc chính đối tượng nắm.</summary>
    private List<Entity> GripSel()
    {
        // Built once per grip session. GripBegin and GripEnd reset it to null. With an empty
        // selection, only the grabbed entity is used.
        gripSel ??= Group(Ed.Selection.Count > 0 ? Ed.Selection : new Entity[] { hotGrip!.E }, false);
        return gripSel;
    }

    private string GripPrompt()
    {
        if (gripSpecial == "ADDV") return Lang.En ? "** ADD VERTEX **\nSpecify new vertex point:" : "** THÊM ĐỈNH ** bấm chỗ đỉnh mới:";
        if (gripSpecial == "ARC") return Lang.En ? "** CONVERT TO ARC **\nSpecify the midpoint of the arc:" : "** ĐỔI THÀNH CUNG ** bấm điểm giữa cung:";
        if (gripSpecial == "REMOVE") return Lang.En ? "** REMOVE VERTEX **\nClick to remove the vertex (Ctrl to cycle):" : "** BỎ ĐỈNH ** bấm để bỏ đỉnh (Ctrl = thao tác kế):";
        if (gripSpecial == "LINE") return Lang.En ? "** CONVERT TO LINE **\nClick to convert the arc (Ctrl to cycle):" : "** ĐỔI THÀNH ĐOẠN THẲNG ** bấm để đổi (Ctrl = thao tác kế):";
        string what = gripBasePick ? "điểm gốc" : gripMode == 0 ? "điểm kéo tới" : gripMode == 1 ? "điểm đến"
            : gripMode == 2 ? "góc xoay (độ hoặc bấm)" : gripMode == 3 ? "hệ số tỉ lệ (số hoặc bấm)" : "điểm thứ hai của đường gương";
        return "** " + GripModeName[gripMode] + (gripCopy ? " (nhiều bản chép)" : "") + " ** " + what
            + " hoặc [B điểm gốc / C chép / U hoàn tác / X thoát] (Space = chế độ kế):";
    }




    private void GripCycle()                              // Space: về → dời → xoay → tỉ lệ → gương
    {
        // Wraps modulo the name count, so the last mode returns to mode 0.
        gripMode = (gripMode + 1) % GripModeName.Length;
        gripBasePick = false;
        UpdatePrompt(); OverlayChanged?.Invoke();
    }

    private bool GripSubmit(string t)
    {
        switch (t.ToUpperInvariant())
        {
            case "BASE" or "B": gripBasePick = true; UpdatePrompt(); return true;
            case "COPY" or "C": gripCopy = true; UpdatePrompt(); return true;
            case "UNDO" or "U":
                // gripCopies decreases only when there was a copy to undo and Undo succeeded.
                if (gripCopies > 0 && Ed.Undo()) { gripCopies--; Note("Đã bỏ bản chép vừa rồi"); }
                gripsDirty = true; return true;
            case "EXIT" or "X": GripEnd(); return true;
        }
        // Typed numbers are accepted only for rotate (degrees) and scale, and not while a base
        // point is being picked. A scale factor must exceed 1e-12.
        if (!gripBasePick && (gripMode == 2 || gripMode == 3) && Num(t, out var n))
        {
            if (gripMode == 2) GripApplyXf(Xf2.Rotate(gbx, gby, n * Math.PI / 180.0), "Xoay");
            else if (n > 1e-12) GripApplyXf(Xf2.Scale(gbx, gby, n), "Tỉ lệ");
            else Note("Hệ số phải > 0");
            return true;
        }
        if (ParsePoint(t, out var x, out var y, out var err)) GripPoint(x, y);
        else Note(err);
        return true;
    }

    private void GripPoint(double x, double y)
    {
        if (gripSpecial != null && hotGrip is { E: LwPolyline { } spl } && spl.Document == Ed.Doc)
        {
            // For a polyline with a negative normal, the picked X is negated so the new point
            // lands in the polyline's own mirrored frame, like its stored vertices.
            int s = spl.Normal.Z < 0 ? -1 : 1;                // đa tuyến mặt âm: mirror nguồn
            int idx = hotGrip.I, npv = spl.Vertices.Count;
            var p = new CSMath.XY(s * x, y);
            // The new vertex goes after idx and copies idx's end width on both ends. idx's bulge
            // is zeroed, so the segment to the new vertex is straight.
            if (gripSpecial == "ADDV")                        // đỉnh mới kế từ đỉnh bấm (bulge phần đầu về 0)
                Ed.EditEntity(spl, () => { spl.Vertices.Insert(idx + 1, new LwPolyline.Vertex(p) { StartWidth = spl.Vertices[idx].EndWidth, EndWidth = spl.Vertices[idx].EndWidth }); spl.Vertices[idx].Bulge = 0; }, "Thêm đỉnh đa tuyến");
            else if (gripSpecial == "REMOVE")
            {
                if (npv <= 2 || hotGrip.K != GripKind.PolyVertex)
                    Note(Lang.En ? "Cannot remove: polyline needs at least 2 vertices." : "Đa tuyến phải còn ít nhất 2 đỉnh");
                else Ed.EditEntity(spl, () => spl.Vertices.RemoveAt(idx), "Bỏ đỉnh đa tuyến");
            }
            else if (gripSpecial == "LINE")
                Ed.EditEntity(spl, () => spl.Vertices[idx].Bulge = 0, "Đổi cung thành đoạn thẳng");
            else if (gripSpecial == "ARC")                    // đổi đoạn thành cung qua điểm giữa (đỉnh/đoạn)
            {
                // (idx+1)%npv wraps the last vertex to vertex 0, so the closing segment can also
                // become an arc. NaN means the picked point lies on the chord.
                double bu = Grips.BulgeThrough(spl.Vertices[idx].Location, spl.Vertices[(idx + 1) % npv].Location, p);
                // Returns without GripEnd, so the session stays open for another pick.
                if (double.IsNaN(bu)) { Note(Lang.En ? "Point is on the segment." : "Điểm nằm trên đoạn thẳng"); return; }
                else Ed.EditEntity(spl, () => spl.Vertices[idx].Bulge = bu, "Đổi đoạn thành cung");
            }
            GripEnd();
            return;
        }
        // A new base resets both the base and the rubber-band origin.
        if (gripBasePick) { gbx = rbX = x; gby = rbY = y; gripBasePick = false; UpdatePrompt(); return; }
        switch (gripMode)
        {
            case 0:                                            // về: kéo nắm đã bấm
                if (hotGrip is { K: GripKind.GroupMove }) { GripApplyXf(Xf2.Move(x - gbx, y - gby), gripCopy ? "Chép" : "Dời"); break; }
                if (hotGrip is { } hg && hg.E.Document == Ed.Doc)
                {
                    // A copy from a Move grip measures displacement from the grip itself, not from
                    // the base.
                    if (gripCopy && hg.K == GripKind.Move) { GripApplyXf(Xf2.Move(x - hg.X, y - hg.Y), "Chép"); break; }
                    double sxn = hg.X, syn = hg.Y;
                    // The grip is moved to the base point for the Apply call, and the target is
                    // shifted by the same offset. The grip then moves by the base→pick
                    // displacement. Example: grip (10,0), base (0,0), pick (5,0) gives target
                    // (15,0).
                    hg.X = gbx; hg.Y = gby;                    // điểm bắt = gốc (AutoCAD: kéo về từ nắm)
                    Grips.Apply(Ed, hg, x - gbx + sxn, y - gby + syn);
                    // Restore the grip's own coordinates only after Apply, so the Grip object
                    // keeps its position for later hit tests.
                    hg.X = sxn; hg.Y = syn;
                    // Prints the undo label with its first letter lowercased. The empty check
                    // avoids indexing an empty string.
                    Note(string.IsNullOrEmpty(Ed.UndoName) ? "" : "Đã " + char.ToLowerInvariant(Ed.UndoName[0]) + Ed.UndoName[1..]);
                }
                GripEnd();
                break;
            case 1:                                            // dời từ gốc đến đây
                GripApplyXf(Xf2.Move(x - gbx, y - gby), "Dời");
                break;
            case 2:                                            // xoay quanh gốc đến tia đến đây
                // A zero-length ray has no angle, so the pick is ignored. The angle is absolute
                // from the base, not relative to the grip.
                if (Math.Abs(x - gbx) + Math.Abs(y - gby) > 1e-12)
                    GripApplyXf(Xf2.Rotate(gbx, gby, Math.Atan2(y - gby, x - gbx)), "Xoay");
                break;
            case 3:                                            // tỉ lệ: gốc→đến
                {
                    // The factor is the base→pick distance. Example: base (0,0) and pick (3,4)
                    // give k=5.
                    double k = Math.Sqrt((x - gbx) * (x - gbx) + (y - gby) * (y - gby));
                    if (k > 1e-12) GripApplyXf(Xf2.Scale(gbx, gby, k), "Tỉ lệ");
                    break;
                }
            case 4:                                            // gương: trục gốc→đến
                {
                    if (Math.Abs(x - gbx) + Math.Abs(y - gby) < 1e-12) break;
                    var ms = GripSel();
                    Note(DraftOps.Mirror(Ed, ms, gbx, gby, x, y, !gripCopy));
                    // In copy mode the session stays open for more mirrored copies. Otherwise it
                    // ends.
                    if (gripCopy) { gripCopies++; gripsDirty = true; Refresh(); }
                    else GripEnd();
                    break;
                }
        }
    }

    /// <summary>Áp biến hình tức thì lên nhóm kéo.</summary>
    private void GripApplyXf(Xf2 t, string what)
    {
        var es = GripSel();
        // Copying leaves the session open and counts the copy, so U can undo it.
        if (gripCopy || what == "Chép")
        {
            var made = Ed.CopyXform(es, new[] { t }, "Chép " + es.Count + " đối tượng (nắm)", null);
            gripCopies++;
            Note("Đã chép " + made.Count + " đối tượng");
            gripsDirty = true; Refresh();
            return;
        }
        string full = what + " " + es.Count + " đối tượng";
        string w = WithDoors(es, full, () =>
        {
            if (what == "Dời") Ed.Move(es, t.Dx, t.Dy);
            else if (what == "Xoay") Ed.Rotate(es, t.Bx, t.By, t.Ang);
            else Ed.Scale(es, t.Bx, t.By, t.K);
        });
        Note(Ed.LastNote + w);
        GripEnd();
    }

    private void GripEnd()
    {
        gripSpecial = null;
        mode = Mode.Idle; hotGrip = null; gripSel = null;
        gripCopy = false; gripBasePick = false; gripsDirty = true;
        UpdatePrompt(); OverlayChanged?.Invoke();
    }

    /// <summary>Đối tượng ảo của kéo nắm để vẽ chồng (AutoCAD kéo nhóm nét đứt ghost).</summary>
    private bool GripGhost(ViewXf v, out IEnumerable<Entity>? ghost, out SKMatrix? mat, out double gdx, out double gdy)
    {
        ghost = null; mat = null; gdx = gdy = 0;
        // No ghost is drawn in drag mode 0 or while picking a base.
        if (mode != Mode.Grip || gripMode == 0 || gripBasePick || hotGrip is null) return false;
        ghost = GripSel();
        float cx = v.Sx(gbx), cy = v.Sy(gby);
        switch (gripMode)
        {
            case 1: gdx = px - gbx; gdy = py - gby; break;
            case 2:
                if (Math.Abs(px - gbx) + Math.Abs(py - gby) < 1e-12) return false;
                mat = SKMatrix.CreateRotationDegrees((float)(-Math.Atan2(py - gby, px - gbx) * 180 / Math.PI), cx, cy);
                break;
            case 3:
                double k = Math.Sqrt((px - gbx) * (px - gbx) + (py - gby) * (py - gby));
                // Outside 1e-6…1e4 no ghost is drawn, which keeps the float matrix in a usable
                // range.
                if (k <= 1e-6 || k >= 1e4) return false;
                mat = SKMatrix.CreateScale((float)k, (float)k, cx, cy);
                break;
            case 4:
                float mx = v.Sx(px), my = v.Sy(py);
                // An axis shorter than one screen pixel has no stable angle.
                if (Math.Abs(mx - cx) + Math.Abs(my - cy) < 1) return false;
                double a = Math.Atan2(my - cy, mx - cx);      // điểm trong lật qua trục a
                double cv = Math.Cos(2 * a), sv = Math.Sin(2 * a);
                // Reflection about the line through (cx,cy) at angle a is [cos2a sin2a; sin2a
                // −cos2a]. The translation keeps (cx,cy) fixed. Example: a=0 gives ScaleY=−1 and
                // TransY=2·cy, a flip about the horizontal line y=cy.
                mat = new SKMatrix { ScaleX = (float)cv, SkewX = (float)sv, SkewY = (float)sv, ScaleY = (float)(-cv),
                                     TransX = (float)(cx - cv * cx - sv * cy), TransY = (float)(cy - sv * cx + cv * cy), Persp2 = 1 };
                break;
        }
        return true;
    }
    private bool OsnapOverride(string t)
    {
        var f = Osnap.Parse(t);
        // Text that does not parse, is longer than 8 characters, or contains a digit is left for
        // other handlers.
        if (f is not { } flags || t.Length > 8 || t.Any(char.IsDigit)) return false;   // lệnh mũi nhọn khác
        osOverride = flags;
        Note(flags == 0 ? "Không bắt điểm cho điểm kế tiếp (NON)" : "Bắt điểm một lần: " + OsName(flags));
        if (cursorIn) OnMove(sx, sy);
        return true;
    }

    /// <summary>
    /// Bit flags from 1 to 512. A value of 0 yields an empty string.
    /// </summary>
    public static string OsName(int m)
        => string.Join(", ", new List<string>()
            .Concat((m & 1) != 0 ? ["điểm cuối"] : Enumerable.Empty<string>()).Concat((m & 2) != 0 ? ["trung điểm"] : Enumerable.Empty<string>())
            .Concat((m & 4) != 0 ? ["tâm"] : Enumerable.Empty<string>()).Concat((m & 8) != 0 ? ["nút"] : Enumerable.Empty<string>())
            .Concat((m & 16) != 0 ? ["góc phần tư"] : Enumerable.Empty<string>()).Concat((m & 32) != 0 ? ["giao điểm"] : Enumerable.Empty<string>())
            .Concat((m & 64) != 0 ? ["điểm chèn"] : Enumerable.Empty<string>()).Concat((m & 128) != 0 ? ["vuông góc"] : Enumerable.Empty<string>())
            .Concat((m & 256) != 0 ? ["tiếp tuyến"] : Enumerable.Empty<string>()).Concat((m & 512) != 0 ? ["gần nhất"] : Enumerable.Empty<string>()));

    /// <summary>Bắt điểm một chạm (giữ Ctrl hoặc phím giữa): hiệu lực cho điểm tiếp theo. 0 = không bắt.</summary>
    public void SetOsnapOverride(int m)
    {
        // The override only matters while a point is being asked for.
        if (!PointMode) return;
        osOverride = m;
        Note(m == 0 ? "Không bắt điểm cho điểm kế tiếp (NON)" : "Bắt điểm một lần: " + OsName(m));
        if (cursorIn) OnMove(sx, sy);
    }

    /// <summary>Chữ nổi kiểu DYN của con trỏ: khoảng cách/góc; gõ = nhảy ô trước khi gõ, trống = mặc định.</summary>
    public string DynText { get => dynText; set { dynText = value ?? ""; if (DynOn) OverlayChanged?.Invoke(); } }

    /// <summary>AutoCAD ISODRAFT: bật toggle ISO ⇒ POLAR chuyển sang 30° (giữ nguyên POLAR cũ
    /// để trả lại khi tắt); người dùng chỉnh INCREMENT khi ISO đang bật vẫn được giữ.</summary>
    public void IsoPolar(bool on)
    {
        if (on)
        {
            // isoSavedInc < 0 means nothing is saved. Saving only once keeps a second "on" from
            // overwriting the saved values with 30. After restore, −1 marks the slot empty again.
            if (isoSavedInc < 0) { isoSavedInc = PolarInc; isoSavedOtp = OTrackPolar; }
            PolarInc = 30; OTrackPolar = true;
        }
        else if (isoSavedInc >= 0)
        {
            PolarInc = isoSavedInc; OTrackPolar = isoSavedOtp; isoSavedInc = -1;
        }
        RaiseAidsChanged();
    }

    /// <summary>POLAR lock <góc> đến (kiểu AutoCAD): giữ đường dẫn (quỹ đạo chuột đang vẽ) tại góc
    /// vừa gõ; rồi gõ/bấm khoảng cách sẽ đi theo góc ấy. Góc tương đối hướng đầu đoạn đang vẽ.</summary>
    private bool AngleOverride(string t)
    {
        // Needs a leading '<' and a reference point to draw the lock from.
        if (!t.StartsWith("<") || !HasRef) return false;
        if (!Num(t.Substring(1), out var d)) return false;
        // The typed angle is relative to the UCS and stored in world radians. Example: "<45" with
        // a UCS angle of 0 gives π/4.
        angleLock = d * Math.PI / 180.0 + Ucs.Ang;
        Note("Khóa góc " + F(d) + "° — bấm điểm hoặc gõ khoảng cách");
        if (cursorIn) OnMove(sx, sy);
        return true;
    }

    /// <summary>Chiếu điểm wx,wy vuông góc lên tia từ (ox,oy) theo góc a.</summary>
    private void ProjectRay(double ox, double oy, double a, double wx, double wy)
    {
        double ca = Math.Cos(a), sa = Math.Sin(a);
        // s is signed, so the point can land behind the origin. The projection is onto the whole
        // line, not only the ray.
        double s = (wx - ox) * ca + (wy - oy) * sa;
        px = ox + s * ca; py = oy + s * sa;
    }

    /// <summary>UCS cua file (luong ban in va Studio).</summary>
    public UcsFrame Ucs => Ed is { } e && e.BlockEdit == null ? UcsOps.Read(e.Doc, e.InPaper) : UcsFrame.World;


    /// <summary>Khung tra diem ban do: UCS active cua Model + SNAPBASE/SNAPANG.</summary>
    public UcsFrame DraftFrame
    {
        get
        {
            var world = Ucs;
            if (Ed is not { } e || e.BlockEdit != null || e.InPaper) return world;
            var vp = UcsOps.Active(e.Doc);
            if (vp == null) return world;
            double rot = vp.SnapRotation;
            var b = vp.SnapBasePoint;
            // With no snap rotation and the base at the origin, the plain UCS frame is returned
            // unchanged.
            if (Math.Abs(rot) < 1e-12 && Math.Abs(b.X) < 1e-12 && Math.Abs(b.Y) < 1e-12) return world;
            // SNAPBASE is stored in UCS coordinates, so it is converted to world before building
            // the frame.
            var bg = world.ToW(b.X, b.Y);                 // UCS -> WCS
            return new UcsFrame { X = bg.X, Y = bg.Y, Ang = world.Ang + rot };
        }
    }

    /// <summary>Bản vẽ đang ở chế độ vẽ đẳng cự (active snap style).</summary>
    public bool IsoMode
    {
        get
        {
            if (Ed is not { } e || e.BlockEdit != null || e.InPaper) return false;
            var vp = UcsOps.Active(e.Doc);
            return vp != null && vp.IsometricSnap;
        }
    }

    /// <summary>Mặt đẳng cự hiện hành 0 trái / 1 trên / 2 phải (SNAPISOPAIR).</summary>
    public int IsoPlane
    {
        get
        {
            if (Ed is not { } e) return 0;
            var vp = UcsOps.Active(e.Doc);
            // Clamped to 0..2, so out-of-range values map to left or right.
            return vp == null ? 0 : Math.Max(0, Math.Min(2, (int)vp.SnapIsoPair));
        }
    }

    /// <summary>Hai truc ISO trong WCS voi khung ban hien tai:
    /// mat trai la 90/150, mat tren la 30/150, mat phai la 30/90.</summary>
    public double[] IsoAxes
    {
        get
        {
            double r = DraftFrame.Ang, a30 = Math.PI / 6, h = Math.PI / 2, r150 = Math.PI * 150 / 180;
            return IsoPlane == 2 ? new[] { r + a30, r + h }
                 : IsoPlane == 0 ? new[] { r + h, r + r150 }
                 : new[] { r + a30, r + r150 };
        }
    }

    /// <summary>Ctrl+E / F5: Trai -> Tren -> Phai -> Trai.</summary>
    public void CycleIsoPlane()
    {
        if (Ed is not { } e) return;
        var vp = UcsOps.Active(e.Doc);
        if (vp == null) return;
        // A negative stored value counts as 0, so the cycle continues at 1.
        vp.SnapIsoPair = (short)((Math.Max(0, (int)vp.SnapIsoPair) + 1) % 3);
        e.SetModified();
        Note("<Mặt đẳng cự " + (vp.SnapIsoPair == 0 ? "Trái" : vp.SnapIsoPair == 1 ? "Trên" : "Phải") + ">"
             + (vp.IsometricSnap ? "" : " (vẽ đẳng cự đang tắt — ISODRAFT)"));
        RaiseAidsChanged();
    }

    /// <summary>Ortho vuong goc voi khung BAN (xoay theo SNAPANG); tai UCS World la ortho thuong.</summary>
    private void OrthoAt(double wx, double wy)
    {
        if (IsoMode)
        {
            // chiếu lên trục ISO có hình chiếu dài nhất
            double ddx = wx - rbX, ddy = wy - rbY, best = 0, bestAng = 0;
            bool first = true;
            foreach (double ang in IsoAxes)
            {
                double proj = ddx * Math.Cos(ang) + ddy * Math.Sin(ang);
                // first forces an axis to be chosen even when every projection is 0. The sign is
                // kept so the result can point either way along the axis.
                if (first || Math.Abs(proj) > Math.Abs(best)) { best = proj; bestAng = ang; first = false; }
            }
            px = rbX + best * Math.Cos(bestAng); py = rbY + best * Math.Sin(bestAng);
            return;
        }
        var f = DraftFrame;
        if (!f.Rotated)
        {
            // On a tie, the result snaps horizontal.
            if (Math.Abs(wx - rbX) >= Math.Abs(wy - rbY)) py = rbY; else px = rbX;
            return;
        }
        double ca = Math.Cos(f.Ang), sa = Math.Sin(f.Ang);
        double dx = wx - rbX, dy = wy - rbY;
        // Rotate into the snap frame, keep the dominant component, then rotate back to world.
        double ux = dx * ca + dy * sa, uy = -dx * sa + dy * ca;     // toa do ban
        if (Math.Abs(ux) >= Math.Abs(uy)) { px = rbX + ux * ca; py = rbY + ux * sa; }
        else { px = rbX - uy * sa; py = rbY + uy * ca; }
    }
}
