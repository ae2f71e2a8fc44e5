/*
 * Holds script commands and helpers for editing text and dimensions. Each command is an iterator:
 * it yields an Ask prompt, and after each yield it reads the answer from c.R, checking c.R.None
 * before it uses the answer. Changes go through c.Ed with a label. Txt2Mtxt and Justify rework
 * text geometry so the text keeps its place. The QDim helpers collect points, choose a direction
 * and build chained or baseline linear dimensions. GhostPrims and DimNormal produce preview
 * primitives and dimension normals.
 */
using System.IO.Compression;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CSMath;
using Clipper2Lib;
using SkiaSharp;

namespace Dalmerix.Studio;

// Lệnh AutoCAD làm bằng SCRIPT — mỗi hàm là một kịch bản: hỏi người dùng qua yield + c.Ed.*
public static partial class ScriptCmds {
    /// <summary>
    /// Works in the frame of the first text's rotation: xl and yl project each insert point onto
    /// the text's own X and Y axes. Lines are then sorted top to bottom, then left to right. The
    /// list must be non-empty because ts[0] is read. Example at rotation 0 with texts at (0,10) and
    /// (2,0), height 2: (0,10) comes first, x0 = 0, y_top = 12, and the MText is inserted at
    /// (0,12).
    /// </summary>
    public static MText Txt2Mtxt(List<TextEntity> ts) {
        double a = ts[0].Rotation, ca = Math.Cos(a), sa = Math.Sin(a);
        Func<TextEntity, double> xl = t => t.InsertPoint.X * ca + t.InsertPoint.Y * sa;
        Func<TextEntity, double> yl = t => -t.InsertPoint.X * sa + t.InsertPoint.Y * ca;
        var sorted = ts.OrderByDescending(yl).ThenBy(xl).ToList();
        double w = 0, x0 = sorted.Min(xl);
        foreach (var t in sorted) {
            var b = MTextBox.TextBox(t);
            // When no box is measured, the width is estimated as height × characters × 0.6. For
            // height 2.5 and "ABCD" that gives 6.
            double tw = b != null ? Math.Abs(b[2] - b[0]) : t.Height * ((t.Value ?? "").Length) * 0.6;
            // The width is measured from the leftmost line, so an indented line adds its indent to
            // its own width.
            w = Math.Max(w, tw + (xl(t) - x0));
        }
        var first = sorted[0];
        double y_top = yl(first) + first.Height;
        // Rotates the local top-left corner (x0, y_top) back to world coordinates, to match the
        // TopLeft attachment.
        var ins = new XYZ(x0*ca - y_top*sa, x0*sa + y_top*ca, first.InsertPoint.Z);
        // Lines are joined with the \P paragraph break. The direction vector (cos, sin) carries
        // the rotation, and the width is padded by 5% so measured lines do not wrap.
        return new MText { Value = string.Join("\\P", sorted.Select(t => t.Value ?? "")),
            InsertPoint = ins, Height = first.Height, Style = first.Style,
            AlignmentPoint = new XYZ(ca,sa, 0), AttachmentPoint = AttachmentPointType.TopLeft, RectangleWidth = w*1.05,
            LineSpacingStyle = LineSpacingStyleType.AtLeast, LineSpacing = 1,
            Layer = first.Layer, Color = first.Color, LineType = first.LineType, LineWeight = first.LineWeight };
    }

    /// <summary>
    /// Changes the anchor of a TEXT or MTEXT without moving the visible text. For TEXT, one-letter
    /// keys keep the baseline. Two-letter keys read key[0] as vertical (T, M, otherwise bottom) and
    /// key[1] as horizontal (L, C, otherwise right).
    /// </summary>
    public static void Justify(Entity e, string key) {
        if (e is TextEntity t) {
            var (hz, vt) = key switch {
                "C" => (TextHorizontalAlignment.Center, TextVerticalAlignmentType.Baseline),
                "R" => (TextHorizontalAlignment.Right, TextVerticalAlignmentType.Baseline),
                "M" => (TextHorizontalAlignment.Middle, TextVerticalAlignmentType.Baseline),
                "L" => (TextHorizontalAlignment.Left, TextVerticalAlignmentType.Baseline),
                _ => ((key[1]=='L'?TextHorizontalAlignment.Left : key[1]=='C'?TextHorizontalAlignment.Center : TextHorizontalAlignment.Right), key[0]=='T' ? TextVerticalAlignmentType.Top : key[0]=='M' ? TextVerticalAlignmentType.Middle : TextVerticalAlignmentType.Bottom),
            };
            // TextPlace.Fix runs only when the current alignment is not the default left/baseline,
            // where both values are zero.
            if (t.HorizontalAlignment != 0 || t.VerticalAlignment != 0)
                TextPlace.Fix(t);
            var ip = t.InsertPoint; t.HorizontalAlignment = hz; t.VerticalAlignment = vt;
            TextPlace.Offset(t, out double ox, out double oy);
            double ca = Math.Cos(t.Rotation), sa = Math.Sin(t.Rotation);
            // The insert point is put back, and the new AlignmentPoint is the anchor offset
            // rotated by the text angle and added to it.
            t.InsertPoint = ip;                           // chữ đứng yên, chỉ neo thay đổi
            t.AlignmentPoint = new XYZ(ip.X + ox * ca - oy * sa, ip.Y + ox * sa + oy * ca, ip.Z);
        } else if (e is MText m) {
            // Normalises MTEXT keys: "M" becomes "MC" and any other single letter gets a "T" in
            // front, so "C" becomes "TC". hz and vt then run from 0 to 2.
            var k = key.Length == 1 ? (key == "M" ? "MC" : "T" + key) : key;
            int hz = k[1] == 'L' ? 0 : k[1] == 'C' ? 1 : 2, vt = k[0] == 'T' ? 0 : k[0] == 'M' ? 1 : 2;
            double hh = MTextBox.ActualHeight(m), ww = m.RectangleWidth > 0 ? m.RectangleWidth : MTextBox.ActualWidth(m);
            // Attachment points are numbered 1 to 9 by rows (TL=1, BR=9). A value outside that
            // range is treated as top-left.
            int ap = (int)m.AttachmentPoint; if (ap < 1 || ap > 9) ap = 1;
            int hap = (ap - 1) % 3, vap = (ap - 1) / 3;   // TL=1… BR=9
            // Example from TL (hap 0, vap 0) to MC (hz 1, vt 1): dx = ww/2 and dy = -hh/2. The
            // insert point moves half a width right and half a height down in the rotated frame,
            // so the box stays put.
            double dx = (hz - hap) * ww / 2, dy = -(vt - vap) * hh / 2;  // 0=đỉnh
            double ca = Math.Cos(m.Rotation), sa = Math.Sin(m.Rotation);
            m.InsertPoint = new XYZ(m.InsertPoint.X + dx * ca - dy * sa, m.InsertPoint.Y + dx * sa + dy * ca, m.InsertPoint.Z);
            // Rebuilds the attachment index with the same row-major numbering, vt*3 + hz + 1.
            m.AttachmentPoint = (AttachmentPointType)(vt * 3 + hz + 1);
        }
    }

    /// <summary>
    /// Keeps TEXT that is not an attribute definition, plus MTEXT. L is the default key. EditProps
    /// returns the number of entities it changed.
    /// </summary>
    private static IEnumerable<Ask> JustifyTextCmd(ScriptCtx c) {
        yield return c.Select("chọn TEXT / MTEXT cần đổi căn lề");
        if (c.R.None || c.R.Sel is null) yield break;
        var es = c.R.Sel.Where(e => e is TextEntity && e is not AttributeDefinition || e is MText).ToList();
        if (es.Count == 0) { c.Note("Không có chữ trong tập chọn"); yield break; }
        yield return c.Key("căn lề mới [L / C / R / M / TL / TC / TR / ML / MC / MR / BL / BC / BR]",
            string.Join(" ", JustKeys), "L");
        if (c.R.None) yield break;
        var key = c.R.Key!;
        int n = c.Ed.EditProps(es, e => Justify(e, key), "Đổi căn lề chữ " + key);
        c.Note($"Đã đổi căn lề {n} chữ thành {key} (chữ đứng yên)");
    }

    /// <summary>
    /// Turns the clipboard into a new block definition and one insert at the picked point.
    /// </summary>
    private static IEnumerable<Ask> PasteBlockCmd(ScriptCtx c) {
        var clp = clip;
        if (clp is null || clp.Ents.Count == 0) { c.Note("Bộ nhớ tạm trống — chọn đối tượng rồi Ctrl+C trước"); yield break; }
        var ask = c.Point("điểm chèn block");
        // The preview moves the clipboard primitives so their base point (Bx, By) follows the
        // cursor.
        ask.Ghost = clp.Prims; ask.GhostXf = (x, y) => Xf2.Move(x - clp.Bx, y - clp.By);
        yield return ask;
        if (c.R.None) yield break;
        var at = c.R.P;
        var doc = c.Doc;
        string name; var rnd = new Random();
        // Draws from 0x10000000 up to int.MaxValue, so "X8" always gives eight hex digits. The
        // loop retries until the name is not already used.
        do name = "A$C" + rnd.Next(0x10000000, int.MaxValue).ToString("X8", IC);
        while (doc.BlockRecords.Contains(name));
        // Pasting with the offset (-Bx, -By) puts the clipboard base at the origin, matching the
        // block's zero base point.
        var ents = PasteData(c, clp, -clp.Bx, -clp.By, out _);
        if (ents.Count == 0) { c.Note("Không dán được"); yield break; }
        var br = new BlockRecord(name){ BlockEntity = { BasePoint = XYZ.Zero } };
        foreach (var x in ents) br.Entities.Add(CadEditor.Detach(x));
        // Passes a do action and an undo action. Both check Contains first, so running either one
        // twice does not add or drop the block a second time.
        c.Ed.RunFn("Tạo block " + name,
            () => { if (!doc.BlockRecords.Contains(name)) doc.BlockRecords.Add(br); },
            () => { if (doc.BlockRecords.Contains(name)) PurgeOps.DropBlock(doc, br); });
        c.Ed.Delete(ents);
        // The insert is placed at the picked X and Y with Z forced to 0, and it takes the current
        // settings through ApplyCurrent.
        var ins = CadEditor.InsertOf(br); ins.InsertPoint = new XYZ(at.X, at.Y, 0); c.Ed.ApplyCurrent(ins);
        c.Ed.AddEntities(new List<Entity>{ ins }, "Dán thành block");
        c.Note($"Đã dán {ents.Count} đối tượng thành block {name}");
    }

    /// <summary>
    /// Returns null to accept a pick, or a message when the entity is not a dimension.
    /// </summary>
    private static string? DimPickFilter(Entity e) => e is Dimension ? null : "Chọn kích thước";

    /// <summary>
    /// Angular dimensions are refused. Answering A edits the text angle, with the current angle
    /// converted to degrees as the default. H and C both reset the text.
    /// </summary>
    private static IEnumerable<Ask> DimTEditCmd(ScriptCtx c) {
        yield return c.Pick("chọn kích thước", DimPickFilter);
        if (c.R.None || c.R.Ent is not Dimension d) yield break;
        if (d is DimensionAngular2Line or DimensionAngular3Pt) { c.Note("DIM góc: Lorlefen chưa đặt tay chữ"); yield break; }
        yield return c.Point("vị trí chữ mới hoặc [H về chỗ mặc định / C giữa / A góc chữ]", keys: "H C A");
        if (c.R.None) yield break;
        if (c.R.Is("A")) {                                  // đổi góc chữ (TextRotation, rad)
            yield return c.Number("góc chữ (độ; 0 = theo đường DIM)", d.TextRotation * 180 / Math.PI, null, false);
            if (c.R.None) yield break;
            double ang = c.R.Num * Math.PI / 180;
            c.Ed.EditProps([d], e => { var x = (Dimension)e; x.TextRotation = ang; if (DimGen.Unsupported(x) == null) DimGen.Rebuild(x); }, "Góc chữ DIM");
            // Adds a note when DimGen cannot rebuild this dimension type, since the angle is then
            // stored but the graphics are not rebuilt.
            c.Note($"Góc chữ kích thước: {F(c.R.Num)}°" + (DimGen.Unsupported(d) != null ? " (loại này Lorlefen chưa dựng lại hình — AutoCAD dựng khi sửa)" : ""));
            yield break;
        }
        if (c.R.Is("H") || c.R.Is("C")) {
            c.Ed.EditProps([d], e => { var x = (Dimension)e; x.IsTextUserDefinedLocation = false; DimGen.Rebuild(x); }, "Chữ DIM về chỗ mặc định");
            c.Note("Chữ kích thước về chỗ mặc định");
        } else {
            double px = c.R.X, py = c.R.Y;
            // Radius and diameter dimensions move their text through the radial grip. Other
            // dimensions get TextMiddlePoint set and are marked as user-placed.
            c.Ed.EditProps([d], e => { var x = (Dimension)e; if (x is DimensionRadius or DimensionDiameter) Grips.RadialGrip(x, px, py); else { x.TextMiddlePoint = new XYZ(px, py, 0); x.IsTextUserDefinedLocation = true; } DimGen.Rebuild(x); }, "Dời chữ DIM");
            c.Note("Đã dời chữ kích thước");
        }
    }

    /// <summary>
    /// The prompts come in a fixed order: option, then new text or angle, then selection, then the
    /// oblique angle last.
    /// </summary>
    private static IEnumerable<Ask> DimEditCmd(ScriptCtx c) {
        yield return c.Key("sửa kích thước [H chữ về mặc định / N chữ mới / R xoay chữ / O gióng xiên]", "H N R O", "H");
        if (c.R.None) yield break;
        bool home = c.R.Is("H"), rot = c.R.Is("R"), obl = c.R.Is("O"); string? txt = null; double ang = 0;
        if (c.R.Is("N")) {
            yield return c.Text("chữ mới (<> = số đo)", "<>", true);
            if (c.R.None) yield break;
            // Entering "<>" is stored as an empty string.
            txt = c.R.Text == "<>" ? "" : c.R.Text;
        }
        if (rot) {
            yield return c.Number("góc chữ (độ; 0 = theo đường DIM)", 0);
            if (c.R.None) yield break;
            ang = c.R.Num * Math.PI / 180;
        }
        yield return c.Select("chọn kích thước");
        if (c.R.None || c.R.Sel is null) yield break;
        var picked = c.R.Sel.ToList();
        bool noObl = false;
        if (obl) {
            // Here Enter does not cancel. c.R.None sets noObl, which removes the obliquing.
            yield return c.Number("góc gióng xiên (độ; Enter = không xiên)", null, null, false);
            noObl = c.R.None;
            if (!noObl) ang = c.R.Num * Math.PI / 180;
        }
        // Oblique mode keeps only aligned dimensions, which includes linear ones. Home mode drops
        // types DimGen cannot rebuild, and the other modes keep them.
        var dims = picked.OfType<Dimension>().Where(d => obl ? d is DimensionAligned
            : DimGen.Unsupported(d) == null || !home).Cast<Entity>().ToList();
        if (dims.Count == 0) { c.Note(obl ? "Không có kích thước thẳng / nghiêng trong tập chọn"
            : "Không có kích thước trong tập chọn"); yield break; }
        int skip = 0;
        int n = c.Ed.EditProps(dims, e => {
            var d = (Dimension)e;
            if (home) { d.IsTextUserDefinedLocation = false; d.TextRotation = 0; }  // chữ trở lại vị trí + góc mặc định
            else if (rot) d.TextRotation = ang;
            else if (obl) {
                var al = (DimensionAligned)d;
                // The dimension line direction is Rotation for a linear dimension, or the angle
                // from FirstPoint to SecondPoint otherwise.
                double rot_= d is DimensionLinear L ? L.Rotation : Math.Atan2(al.SecondPoint.Y-al.FirstPoint.Y, al.SecondPoint.X-al.FirstPoint.X);
                if (noObl) { al.ExtLineRotation = 0; if (DimGen.Unsupported(d) == null) DimGen.Rebuild(d); return; }
                // When sin(ang - rot_) is near 0, the extension lines would lie along the
                // dimension line, so the dimension is skipped and counted.
                if (Math.Abs(Math.Sin(ang- rot_)) < 1e-6) { skip++; return; }   // góc gióng song song đường DIM — bỏ qua
                // A perpendicular angle is stored as 0, the non-oblique default. Example: rot_ = 0
                // and ang = 90° gives 0.
                al.ExtLineRotation = Math.Abs(Math.Sin(ang- rot_ - Math.PI/2)) < 1e-12 ? 0 : ang;
            }
            else d.Text = txt;
            if (DimGen.Unsupported(d) == null) DimGen.Rebuild(d);
        }, home ? "Chữ DIM về mặc định" : rot ? "Xoay chữ DIM" : obl ? "Gióng DIM xiên" : "Chữ DIM mới");
        c.Note((home ? "Đưa chữ về chỗ / góc mặc định: " : rot ? $"Xoay chữ {F(ang*180/Math.PI)}°: " : obl ? $"{(noObl ? "Bỏ gióng xiên: " : "Gióng xiên " + F(ang*180/Math.PI) + "°: ")}" : "Đổi chữ: ") + $"{n} kích thước" + (skip > 0 ? $" ({skip} DIM có góc gióng song song đường DIM — bỏ qua)" : ""));
    }

    // điểm mốc Q-DIM: LINE hai đầu, ARC / CIRCLE tâm, LWPOLYLINE các đỉnh
    private static List<XYZ> QDimPoints(IEnumerable<Entity> es) {
        // Duplicate points are kept here, and QDimBuild merges them by coordinate.
        var pts = new List<XYZ>();
        foreach (var e in es) {
            if (e is Line l) { pts.Add(l.StartPoint); pts.Add(l.EndPoint); }
            else if (e is Arc ar) pts.Add(ar.Center);
            else if (e is Circle ci) pts.Add(ci.Center);
            else if (e is LwPolyline pl)
                foreach (var v in pl.Vertices) pts.Add(new XYZ(v.Location.X, v.Location.Y, 0));
        }
        return pts;
    }

    // hướng DIM theo vị trí chuột so với khung các điểm mốc
    private static bool QDimHoriz(double x, double y, double x0, double y0, double x1, double y1) {
        // Cursor inside only the x-span gives horizontal, inside only the y-span gives vertical,
        // and inside the box gives horizontal. Outside both, the distances are compared, each
        // scaled by the box size. Example: box 0..10 × 0..2 with the cursor at (15,5) gives fy =
        // 1.5 and fx = 0.5, so horizontal.
        bool inX = x >= x0 && x <= x1, inY = y >= y0 && y <= y1;
        if (inX && !inY) return true;
        if (inY && !inX) return false;
        if (inX && inY) return true;
        // The 1e-9 floor keeps a flat box from dividing by zero.
        double fy = Math.Max(y - y1, y0 - y) / Math.Max(1e-9, y1 - y0);
        double fx = Math.Max(x - x1, x0 - x) / Math.Max(1e-9, x1 - x0);
        return fy >= fx;
    }

    /// <summary>
    /// Points are keyed by X for horizontal or Y for vertical, then grouped by key/1e-6. Each group
    /// keeps the point nearest the dimension line, and the groups are sorted. Fewer than two keys
    /// return an empty list.
    /// </summary>
    public static List<Dimension> QDimBuild(List<XYZ> pts, bool horiz, double lx, double ly, bool baseLine, double rowGap) {
        var dims = new List<Dimension>();
        double tol = 1e-6;
        Func<XYZ,double> key = hp => horiz ? hp.X : hp.Y;
        Func<XYZ,double> dist = hp => horiz ? Math.Abs(hp.Y-ly) : Math.Abs(hp.X-lx);
        var uniq = pts.GroupBy(p => Math.Round(key(p)/tol)).Select(g => g.OrderBy(dist).First()).OrderBy(key).ToList();
        if (uniq.Count < 2) return dims;
        double rot = horiz ? 0 : Math.PI/2, avgPerp = horiz ? uniq.Average(p => p.Y) : uniq.Average(p => p.X);
        for (int i = 1; i < uniq.Count; i++) {
            var a = baseLine ? uniq[0] : uniq[i-1];
            var b = uniq[i];
            // In baseline mode each dimension measures from the first point and sits (i-1) rowGap
            // further out. Example: going up with rowGap 5, the dimension for i = 3 lies at ly +
            // 10.
            double f = baseLine ? (i-1)*rowGap : 0;
            // The row offset goes toward the cursor side of the points' average position.
            double ox = horiz ? 0 : (lx >= avgPerp ? f : -f), oy = horiz ? (ly >= avgPerp ? f : -f) : 0;
            dims.Add(KtDims.Linear(a, b, lx+ox, ly+oy, rot));
        }
        return dims;
    }

    /// <summary>
    /// Builds a white wireframe preview from the supported entity types and ignores the others.
    /// </summary>
    private static List<Prim> GhostPrims(IEnumerable<Entity> ents) {
        var s = new Scene(); var w = SKColors.White;
        foreach (var e in ents) {
            // Solid corners are walked 1, 2, 4, 3 to trace the outline. MText is drawn centred on
            // its insert point, with its rotation in degrees.
            if (e is Line l) { s.Line(l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y, w);
            } else if (e is Solid so) { s.Fill([[so.FirstCorner.X, so.FirstCorner.Y, so.SecondCorner.X, so.SecondCorner.Y, so.FourthCorner.X, so.FourthCorner.Y, so.ThirdCorner.X, so.ThirdCorner.Y]], w);
            } else if (e is LwPolyline pl) s.Poly(pl.Vertices.SelectMany(v => new[]{ v.Location.X, v.Location.Y }).ToList(), pl.IsClosed, w);
            else if (e is MText mt) s.Text(CadScene.MTextPlain(mt), mt.InsertPoint.X, mt.InsertPoint.Y, mt.Height, mt.Rotation*180/Math.PI, 'c', 'm', w, 1);
            else if (e is Insert ins && ins.Block != null)
                foreach (var br in ins.Block.Entities.OfType<LwPolyline>()) {
                    var ptl = new List<double>();
                    double cs = Math.Cos(ins.Rotation), sn = Math.Sin(ins.Rotation);
                    // Only the block's LwPolylines are drawn, scaled by XScale and YScale,
                    // rotated, moved to the insert point and left open.
                    foreach (var v in br.Vertices) { double bx = v.Location.X*ins.XScale, by = v.Location.Y*ins.YScale; ptl.Add(ins.InsertPoint.X+bx*cs-by*sn); ptl.Add(ins.InsertPoint.Y+bx*sn+by*cs); }
                    s.Poly(ptl, false, w);
                }
        }
        return s.Items;
    }

    /// <summary>
    /// Gives the unit left normal of the dimension line. Aligned dimensions whose points coincide,
    /// with length up to 1e-12, and all other types return null. Example: (0,0)→(3,0) gives (0,1).
    /// </summary>
    private static System.Nullable<XY> DimNormal(Dimension d) => d is DimensionLinear L ? new(-Math.Sin(L.Rotation), Math.Cos(L.Rotation))
        : d is DimensionAligned A ? (Math.Sqrt((A.SecondPoint.X-A.FirstPoint.X)*(A.SecondPoint.X-A.FirstPoint.X)+(A.SecondPoint.Y-A.FirstPoint.Y)*(A.SecondPoint.Y-A.FirstPoint.Y)) is > 1e-12 and var len ? new XY(-(A.SecondPoint.Y-A.FirstPoint.Y)/len, (A.SecondPoint.X-A.FirstPoint.X)/len) : null)
        : null;
}
