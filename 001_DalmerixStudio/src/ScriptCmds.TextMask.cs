/*
 * Implements interactive drawing commands as step-by-step prompt sequences: numbering text,
 * masking text with wipeouts, copying a nested object out of a block, arraying copies along a
 * path, managing named views, and editing drawing summary properties. Each command method yields
 * one Ask per prompt and reads the answer from c.R on resume; a None answer ends the command.
 * Edits go through c.Ed, which groups them into named, undoable steps. TEXTMASK and TEXTUNMASK
 * share a convention: each wipeout carries MaskApp data holding the handle of the text it covers,
 * and that link is how later runs find it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using CSMath;
using TorvoLia;
using View = ACadSharp.Tables.View;

namespace Dalmerix.Studio;

/// <summary>Đánh số chữ (TCOUNT), che nền chữ (TEXTMASK/TEXTUNMASK), chép đối tượng lồng trong block
/// (NCOPY), mảng theo đường (ARRAYPATH), khung nhìn đặt tên (VIEW), thuộc tính bản vẽ (DWGPROPS).</summary>
public static partial class ScriptCmds {

    // ===================================================================== TCOUNT — đánh số
    private static IEnumerable<Ask> TCountCmd(ScriptCtx c) {
        yield return c.Select("chọn TEXT / MTEXT cần đánh số");
        if (c.R.None || c.R.Sel == null) yield break;
        // Only TEXT and MTEXT survive the filter, so every entity that later reaches the numbering
        // lambda has a readable text value.
        var ts = c.R.Sel.Where(IsPlainText).ToList();
        if (ts.Count == 0) { c.Note("Không có TEXT / MTEXT trong tập chọn"); yield break; }
        yield return c.Key("sắp theo [X trái → phải / Y trên → dưới / S thứ tự chọn]", "X Y S", "Y");
        if (c.R.None) yield break;
        string sort = c.R.Key;
        yield return c.Text("số bắt đầu, bước (vd. 1,1)", "1,1", false);
        if (c.R.None) yield break;
        string[] a = c.R.Text.Split(',');
        double step = 1, st;
        // A single value such as "5" keeps the default step of 1, while input that fails to parse
        // ends the command with a format hint.
        if (!double.TryParse(a[0], NumberStyles.Float, U7, out st)
            || (a.Length > 1 && !double.TryParse(a[1], NumberStyles.Float, U7, out step)))
            { c.Note("Nhập dạng số,bước"); yield break; }
        yield return c.Key("đặt số [O thay chữ / P trước chữ / S sau chữ / F tìm & thay]", "O P S F", "P");
        if (c.R.None) yield break;
        string place = c.R.Key;
        string find = null;
        if (place == "F") {
            yield return c.Text("chuỗi tìm (thay bằng số)", null, true);
            if (c.R.None || string.IsNullOrEmpty(c.R.Text)) yield break;
            find = c.R.Text;
        }
        // Both sort modes read each entity's insertion point through this lambda, since MText and
        // TextEntity expose InsertPoint separately.
        Func<Entity, XYZ> at = e => e is MText mt ? mt.InsertPoint : ((TextEntity)e).InsertPoint;
        // X sorts left to right, breaking ties from top to bottom; Y sorts top to bottom, then
        // left to right; S keeps the selection order unchanged.
        List<Entity> order = sort == "X" ? ts.OrderBy(e => at(e).X).ThenByDescending(e => at(e).Y).ToList()
            : sort == "Y" ? ts.OrderByDescending(e => at(e).Y).ThenBy(e => at(e).X).ToList()
            : ts;
        // Reference equality gives each entity instance its own entry, whatever equality the
        // entity type defines.
        var num = new Dictionary<Entity, string>(ReferenceEqualityComparer.Instance);
        // Numbers come from the sort position: start 1 and step 0.5 give "1", "1.5", "2". The
        // format drops trailing zeros and keeps up to 8 decimals.
        for (int i = 0; i < order.Count; i++) num[order[i]] = (st + i * step).ToString("0.########", U7);
        int n = c.Ed.EditProps(order, e => {
            string old = TextOf(e) ?? "", s = num[e];
            // O replaces the text, P prefixes it and S appends it, each with a single space. F
            // replaces every occurrence of the search string.
            SetTextOf(e, place == "O" ? s : place == "P" ? s + " " + old
                : place == "S" ? old + " " + s : old.Replace(find, s));
        }, "TCOUNT");
        // order is never empty here, because an empty filtered selection already ended the
        // command.
        c.Note("TCOUNT: đánh số " + n + " chữ từ " + num[order[0]] + " tới " + num[order[order.Count - 1]]);
    }

    // ===================================================================== TEXTMASK / TEXTUNMASK — che nền chữ
    private static IEnumerable<Ask> TextMaskCmd(ScriptCtx c) {
        yield return c.Number("hệ số lề (× cao chữ)", c.Mem("off", 0.35));
        if (c.R.None) yield break;
        // The margin factor is clamped at zero and remembered as the default for the next run.
        double off = Math.Max(0, c.R.Num);
        c.SetMem("off", off);
        yield return c.Select("chọn TEXT / MTEXT cần che nền");
        if (c.R.None || c.R.Sel == null) yield break;
        // Only entities owned directly by model space are masked. Text inside blocks or on layouts
        // is dropped.
        var ts = c.R.Sel.Where(IsPlainText).Where(e => ReferenceEquals(e.Owner, c.Doc.ModelSpace)).ToList();
        if (ts.Count == 0) { c.Note("Không có TEXT / MTEXT (model) trong tập chọn"); yield break; }
        // WIPEOUT cũ do chính lệnh này sinh ra, trỏ về chữ nào thì thay/gỡ luôn (giữ WIPEOUT tay của bạn).
        var old = c.Doc.Entities.OfType<Wipeout>()
            .Where(w => Kx.Has(w, MaskApp) && ts.Any(t => t.Handle == Kx.Handle(w, MaskApp)))
            .Cast<Entity>().ToList();
        var pairs = new List<KeyValuePair<Entity, Entity>>();
        foreach (Entity t in ts) {
            double h = t is MText im ? im.Height : ((TextEntity)t).Height;
            // The margin scales with text height: a factor of 0.35 on text 2.5 high gives a margin
            // of 0.875 drawing units.
            List<XY> p = MaskCorners(t, off * h);
            if (p == null) continue;
            Wipeout w = MakeWipeout(p);
            if (w == null) continue;
            w.Layer = t.Layer;
            // Storing the text's handle on the wipeout lets a later TEXTMASK replace it and
            // TEXTUNMASK find it.
            Kx.Set(w, MaskApp, t.Handle);
            pairs.Add(new KeyValuePair<Entity, Entity>(w, t));
        }
        // Deleting the old masks, adding the new ones and reordering them all run as one TEXTMASK
        // step. The finally block closes that step even if one of them throws.
        c.Ed.Begin("TEXTMASK");
        try {
            if (old.Count > 0) c.Ed.Delete(old);
            c.Ed.AddEntities(pairs.Select(p => p.Key).ToList(), "Che nền chữ");
            // Each pair is (wipeout, text), so every wipeout is placed in draw order directly
            // below its own text.
            DrawOrderOps.BelowEach(c.Ed, pairs);   // che ngay DƯỚI chữ
        }
        finally { c.Ed.End(); }
        c.Note("TEXTMASK: che nền " + pairs.Count + " chữ (WIPEOUT ngay dưới chữ)" + (old.Count > 0 ? ", thay " + old.Count + " vùng che cũ" : ""));
    }
    /// <summary>4 đỉnh WIPEOUT quanh khung thật của chữ (MTEXT: từ khung + điểm gắn nhóm attach + xoay;
    /// TEXT: TextBox hình học). Rỗng → null.</summary>
    private static List<XY> MaskCorners(Entity t, double d) {
        double rot; XYZ ip; double x0, y0, x1, y1;
        if (t is MText m) {
            rot = m.Rotation; ip = m.InsertPoint;
            // A fixed MTEXT rectangle width is used when one is set; otherwise the measured width
            // of the content is used.
            double bh = MTextBox.ActualHeight(m), bw = m.RectangleWidth > 0 ? m.RectangleWidth : MTextBox.ActualWidth(m);
            // Điểm gắn = GÓC của khung, nhóm 1..3 trên (TextTop..) nhóm 4..6 giữa (Middle..) nhóm 7..9 dưới
            // (Bottom..) — y lên.
            int ap = (int)m.AttachmentPoint; if (ap < 1 || ap > 9) ap = 1;
            // Attachment values 1 to 9 form a 3×3 grid: value 5 gives col 1 and row 1 (middle
            // centre), and value 9 gives col 2 and row 2 (bottom right).
            int col = (ap - 1) % 3, row = (ap - 1) / 3;
            double left = col == 0 ? 0 : (col == 1 ? -bw / 2 : -bw);
            double top = row == 0 ? 0 : (row == 1 ? bh / 2 : bh);
            // With bw 10, bh 4, attachment 5 and margin 1, left is -5 and top is 2, which gives x
            // from -6 to 6 and y from -3 to 3 around the insertion point.
            x0 = left - d; x1 = left + bw + d; y1 = top + d; y0 = top - bh - d;
        }
        else {
            var tx = (TextEntity)t;
            rot = tx.Rotation; ip = tx.InsertPoint;
            // The box is measured on a copy placed at the origin with no rotation. It therefore
            // comes out in the text's local axes, and P rotates and moves it afterwards.
            var b = MTextBox.TextBox(new TextEntity { Value = tx.Value, Height = tx.Height, Style = tx.Style, WidthFactor = tx.WidthFactor, InsertPoint = XYZ.Zero, Rotation = 0 });
            // A null box makes TextMaskCmd skip this text instead of creating a mask.
            if (b == null) return null;
            x0 = b[0] - d; y0 = b[1] - d; x1 = b[2] + d; y1 = b[3] + d;
        }
        double cos = Math.Cos(rot), sin = Math.Sin(rot);
        // Each local corner (u, v) is rotated by the entity's rotation and then shifted to its
        // insertion point.
        XY P(double u, double v) => new XY(ip.X + u * cos - v * sin, ip.Y + u * sin + v * cos);
        return new List<XY> { P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1) };
    }
    private static IEnumerable<Ask> TextUnmaskCmd(ScriptCtx c) {
        yield return c.Select("chọn chữ đã che nền");
        if (c.R.None || c.R.Sel == null) yield break;
        // A wipeout is matched either through the handle of a selected text or by being selected
        // itself.
        var ids = new HashSet<ulong>(c.R.Sel.Select(e => e.Handle));
        var old = c.Doc.Entities.OfType<Wipeout>()
            .Where(w => Kx.Has(w, MaskApp) && (ids.Contains(Kx.Handle(w, MaskApp)) || c.R.Sel.Contains(w)))
            .Cast<Entity>().ToList();
        if (old.Count == 0) { c.Note("Không có vùng che TEXTMASK của các chữ chọn"); yield break; }
        c.Ed.Delete(old);
        c.Note("TEXTUNMASK: bỏ " + old.Count + " vùng che");
    }

    private static double DistTo(Entity e, double x, double y) {
        bool _; List<Seg> path = Curves.Of(e, out _);
        // For curve-like entities the distance is the minimum over all of their path segments.
        if (path != null) return path.Min(q => q.Dist(x, y));
        double[] bb = e is MText m ? MTextBox.Box(m) : (e is TextEntity tx ? MTextBox.TextBox(tx) : null)
            ?? (e is Solid so ? new[] { Math.Min(so.FirstCorner.X, so.ThirdCorner.X), Math.Min(so.FirstCorner.Y, so.ThirdCorner.Y),
                Math.Max(so.SecondCorner.X, so.FourthCorner.X), Math.Max(so.SecondCorner.Y, so.FourthCorner.Y) } : null);
        // double.MaxValue ranks entities with no usable geometry as the farthest candidates.
        if (bb == null) return double.MaxValue;
        // This gives the distance to an axis-aligned box, which is zero inside it: box
        // (0,0)-(10,5) and point (13,9) give dx 3 and dy 4, so the distance is 5.
        double dx = Math.Max(0, Math.Max(bb[0] - x, x - bb[2])), dy = Math.Max(0, Math.Max(bb[1] - y, y - bb[3]));
        return Math.Sqrt(dx * dx + dy * dy);
    }
    // ===================================================================== NCOPY — chép cái lồng, không chép cả block

    private static IEnumerable<Ask> NCopyCmd(ScriptCtx c) {
        int n = 0;
        while (true) {
            yield return c.Point("bấm đối tượng lồng trong block cần chép (Enter = xong)");
            // An Enter or any keyword answer ends the picking loop.
            if (c.R.None || c.R.Key != null) break;
            double x = c.R.X, y = c.R.Y;
            if (!(c.EntityAt(x, y) is Insert top)) { c.Note("Không có block dưới điểm bấm"); continue; }
            Entity got = null; string why = null; List<Dimension> dims = null;
            Insert hop = top;
            // The descent stops after 8 nesting levels, even if deeper inserts remain.
            for (int depth = 0; depth < 8 && hop != null; depth++) {
                // World copies of the insert's contents are requested at each level, and the
                // dimensions among them are reported in dims.
                List<Entity> chain = ModifyOps.WorldCopies(c.Ed, hop, out why, out dims);
                if (chain == null || chain.Count == 0) { got = null; break; }
                // Inserts are ranked behind every measurable entity, but ahead of ones with no
                // geometry, which rank at MaxValue.
                got = chain.OrderBy(p => p is Insert ? double.MaxValue / 2 : DistTo(p, x, y)).First();
                List<Insert> kids = chain.OfType<Insert>().Where(q => q.Block != null).ToList();
                // điểm bấm xa mọi nét ở tầng này → chui vào block con
                if (!(DistTo(got, x, y) > 3.0 / Math.Max(c.ViewK, 1e-9)) || kids.Count <= 0) break;
                // This enters the child insert whose contents lie nearest the point.
                hop = kids.OrderBy(q => {
                    List<Entity> sub = ModifyOps.WorldCopies(c.Ed, q, out _, out _);
                    return sub == null || sub.Count == 0 ? double.MaxValue : sub.Min(p => DistTo(p, x, y));
                }).First(); got = null;
            }
            if (got == null) { c.Note("Không lấy được đối tượng lồng" + (why != null ? ": " + why : "")); continue; }
            c.Ed.AddEntities(new List<Entity> { got }, "NCOPY");
            n++;
            // A copied dimension that WorldCopies listed in dims is rebuilt in a second undoable
            // edit after it has been added.
            if (got is Dimension d0 && dims != null && dims.Contains(d0))
                c.Ed.EditProps(new[] { got }, d => DimGen.Rebuild((Dimension)d), "NCOPY — dựng lại DIM");
            c.Note("NCOPY: đã chép " + PropModel.TypeName(got) + " — bấm tiếp hoặc Enter");
        }
        if (n > 0) c.Note("NCOPY: " + n + " đối tượng");
    }

    // ===================================================================== ARRAYPATH — mảng theo đường
    /// <summary>Điểm/góc tiếp tuyến ở quãng dài <paramref name="d"/> dọc đa tuyến đường dẫn.</summary>
    private static XY PathAt(List<Seg> segs, double d, out double ang) {
        // The walk subtracts each segment's length from d until d falls within a segment. With
        // lengths 4 and 6 and d = 7, it lands on segment 2 at t = 0.5.
        for (int i = 0; i < segs.Count; i++) {
            var s = segs[i]; double len = s.Length;
            // Distances past the end fall to the last segment, where t is clamped to 1.
            if (d <= len + 1e-9 || i == segs.Count - 1) {
                double t = len > 0 ? Math.Max(0, Math.Min(1, d / len)) : 0;
                XY dir = s.Dir(t);
                ang = Math.Atan2(dir.Y, dir.X);
                return s.At(t);
            }
            d -= len;
        }
        ang = 0;
        return new XY(segs[0].X0, segs[0].Y0);
    }

    /// <summary>Xếp bản sao dọc một đường (LINE/ARC/tròn/đa tuyến) — số phần tử, hoặc khoảng cách
    /// trôi theo đường, có thể xoay theo tiếp tuyến. Chép qua CopyXform.</summary>
    private static IEnumerable<Ask> ArrayPathCmd(ScriptCtx c) {
        yield return c.Select("chọn đối tượng làm mảng");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        // c.Group expands the selection before copying, and the whole expanded set is copied at
        // each position.
        List<Entity> items = c.Group(c.R.Sel);
        // Chỉ nhận đường dẫn hợp lệ.
        yield return c.Pick("chọn đường dẫn (LINE, ARC, tròn, đa tuyến)", e => Curves.Of(e, out _) != null ? null : "không phải đường");
        if (c.R.None || c.R.Ent == null) yield break;
        // The pick validator has already checked that Curves.Of returns segments for this entity,
        // so segs is not null here.
        var segs = Curves.Of(c.R.Ent, out bool closed);
        double total = segs.Sum(s => s.Length);
        if (total <= 0) { c.Note("Đường dẫn dài 0"); yield break; }
        var basePt = new XY(segs[0].X0, segs[0].Y0);   // điểm đặt phần tử 1 = đầu đường dẫn
        yield return c.Key("cách chia [M khoảng cách / D chia đều cả đường]", "M D", "M");
        if (c.R.None) yield break;
        int count; double step;
        if (c.R.Is("D")) {
            yield return c.Number("số phần tử", c.Mem("n", 6));
            if (c.R.None) yield break;
            count = Math.Max(2, (int)Math.Round(c.R.Num)); c.SetMem("n", count);
            // A closed path of length 100 with 5 items gives step 20, since no item repeats the
            // start. An open path gives step 25, which puts the last item on the end point.
            step = closed ? total / count : total / (count - 1);
        }
        else {
            yield return c.Number("khoảng cách giữa các phần tử", c.Mem("d", Math.Round(total / 5)));
            if (c.R.None || c.R.Num <= 0) yield break;
            step = c.R.Num; c.SetMem("d", step);
            // The 1e-9 term counts exact multiples: length 100 with step 25 gives 5 items, and
            // step 30 gives 4.
            int maxN = (int)Math.Floor(total / step + 1e-9) + 1;
            yield return c.Number("số phần tử (tối đa " + maxN + ")", maxN);
            if (c.R.None) yield break;
            // The requested count is clamped between 1 and maxN, so no copy runs past the path
            // end.
            count = Math.Max(1, Math.Min(maxN, (int)Math.Round(c.R.Num)));
        }
        yield return c.Key("xoay phần tử theo đường? [Y có / N không]", "Y N", "Y");
        if (c.R.None) yield break;
        bool tang = c.R.Is("Y");
        // a0 is the start tangent. Copies are turned by the change in direction relative to the
        // original item, not by the absolute angle.
        PathAt(segs, 0, out double a0);
        var xfs = new List<Xf2>();
        // Item 0 is the original at the path start, so only count - 1 transforms are built.
        for (int i = 1; i < count; i++) {   // phần tử 0 là chính đối tượng
            double ang;
            XY pt = PathAt(segs, i * step, out ang);
            // Each transform turns the items about the path start, when rotation is on, and then
            // moves them by the offset from the start to the point at that distance.
            var x = tang ? Xf2.Rotate(basePt.X, basePt.Y, ang - a0) : new Xf2 { Cos = 1, K = 1, Bx = basePt.X, By = basePt.Y };
            x.Dx = pt.X - basePt.X; x.Dy = pt.Y - basePt.Y;
            xfs.Add(x);
        }
        if (xfs.Count == 0) { c.Note("Chỉ một phần tử — không chép"); yield break; }
        List<Entity> added = c.Ed.CopyXform(items, xfs, "ARRAYPATH", null);
        c.Note("ARRAYPATH: " + count + " phần tử (" + added.Count + " đối tượng chép), bước " + F(step)
            + ", đường dài " + F(total));
    }

    // ===================================================================== VIEW — khung nhìn đặt tên
    private static IEnumerable<Ask> ViewCmd(ScriptCtx c) {
        ViewsTable vt = c.Doc.Views;
        yield return c.Key("khung nhìn đặt tên [? liệt kê / S lưu / R gọi / D xóa]", "? S R D", "?");
        if (c.R.None) yield break;
        string k = c.R.Key;
        if (k == "?") {
            // The listing shows each named view's name, centre, height and width.
            c.Report("Khung nhìn đặt tên", vt.Count()==0 ? "Chưa có" : string.Join("\n",
                vt.Select(v => v.Name + " | tâm " + F(v.Center.X) + "," + F(v.Center.Y) + " | cao " + F(v.Height) + " | rộng " + F(v.Width))));
            yield break;
        }
        yield return c.Text("tên khung nhìn");
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        string nm = c.R.Text.Trim();
        // Names match without regard to case, so saving "Plan" replaces an existing "PLAN".
        View ex = vt.FirstOrDefault(v => string.Equals(v.Name, nm, StringComparison.OrdinalIgnoreCase));
        if (k == "R") {
            if (ex == null) { c.Note("Không có khung nhìn " + nm); yield break; }
            // Khung nhìn mang góc 3D → gọi lại góc 3D đó.
            var v3 = KtViews3D.Of(ex);
            // A view carrying 3D data restores that camera through the hook when one is set.
            // Otherwise the 3D view is only described, and no zoom happens.
            if (v3 != null) { LastView3D = v3; c.Note(View3DSetHook != null ? View3DSetHook(v3) : "Góc nhìn 3D " + v3.Name + ": " + v3.Describe()); yield break; }
            // A view with centre (50,20), width 40 and height 10 zooms to the window
            // (30,15)-(70,25).
            c.ZoomWindow(ex.Center.X - ex.Width / 2, ex.Center.Y - ex.Height / 2, ex.Center.X + ex.Width / 2, ex.Center.Y + ex.Height / 2);
            c.Note("Khung nhìn " + ex.Name);
            yield break;
        }
        if (k == "D") {
            if (ex == null) { c.Note("Không có khung nhìn " + nm); yield break; }
            // The undo action adds the same removed View object back.
            c.Ed.RunFn("Xóa khung nhìn " + nm, () => vt.Remove(ex.Name), () => vt.Add(ex));
            c.Note("Đã xóa khung nhìn " + nm);
            yield break;
        }
        var vx = c.View;   // S — lưu khung hiển thị hiện tại dưới tên nhập
        if (vx == null) { c.Note("Không có khung nhìn hiện hành"); yield break; }
        // Height and width are the display sizes divided by K: H = 800 with K = 4 stores a height
        // of 200.
        View nv = new View(nm) { Center = new CSMath.XY(vx.Cx, vx.Cy), Height = vx.H / vx.K, Width = vx.W / vx.K,
            Direction = XYZ.AxisZ, Target = XYZ.Zero, LensLength = 50 };
        // Saving over an existing name removes the old view first. Undo removes the new view and
        // restores the old one.
        c.Ed.RunFn("Lưu khung nhìn " + nm, () => { if (ex != null) vt.Remove(ex.Name); vt.Add(nv); }, () => { vt.Remove(nv.Name); if (ex != null) vt.Add(ex); });
        c.Note((ex != null ? "Đã lưu đè" : "Đã lưu") + " khung nhìn " + nm);
    }

    // ===================================================================== DWGPROPS — thuộc tính bản vẽ
    private static IEnumerable<Ask> DwgPropsCmd(ScriptCtx c) {
        // A drawing without summary info gets a new, empty one before any values are read.
        CadSummaryInfo si = c.Doc.SummaryInfo ?? (c.Doc.SummaryInfo = new CadSummaryInfo());
        // keys, cur, lbl and the put lambda all use the same index order.
        string[] keys = { "title", "subject", "author", "keywords", "comments", "revision" };
        string[] cur = { si.Title, si.Subject, si.Author, si.Keywords, si.Comments, si.RevisionNumber };
        string[] nw;
        if (Dlg.HasUi) {   // hộp form — một khung, không 6 vòng ask
            // The current values are seeded into UiMem under the dwgprops_ keys before the form
            // opens.
            for (int i = 0; i < keys.Length; i++) TorvoLia.UiMem.Set("dwgprops_" + keys[i], cur[i] ?? "");
            SimpleForm.Values v = SimpleForm.Ask("Thuộc tính bản vẽ (DWGPROPS)", "dwgprops",
                new[] { SimpleForm.Field.Text("title", "Tiêu đề", cur[0] ?? ""), SimpleForm.Field.Text("subject", "Chủ đề", cur[1] ?? ""),
                SimpleForm.Field.Text("author", "Tác giả", cur[2] ?? ""), SimpleForm.Field.Text("keywords", "Từ khóa", cur[3] ?? ""),
                SimpleForm.Field.Text("comments", "Ghi chú", cur[4] ?? ""), SimpleForm.Field.Text("revision", "Lần sửa", cur[5] ?? "") },
                "Tạo: " + si.CreatedDate.ToString("dd/MM/yyyy HH:mm", U7) + " · Sửa: " + si.ModifiedDate.ToString("dd/MM/yyyy HH:mm", U7), "Lưu");
            // A null result means the form was cancelled, and nothing is changed.
            if (v == null) yield break;
            nw = keys.Select(k => v.S(k)).ToArray();
        } else {
            nw = (string[])cur.Clone();
            string[] lbl = { "tiêu đề", "chủ đề", "tác giả", "từ khóa", "ghi chú", "lần sửa" };
            for (int i = 0; i < keys.Length; i++) {
                // Each prompt defaults to the current value, so pressing Enter returns the old
                // text.
                yield return c.Text(lbl[i] + " <" + cur[i] + ">", cur[i] ?? "", true);
                if (c.R.None) yield break;
                nw[i] = c.R.Text;   // Enter để trống giữ giá trị cũ; chấp nhận xóa trống
            }
        }
        // o is a copy of the values taken before put runs, so undo can restore them.
        string[] o = (string[])cur.Clone(), n = nw;
        Action<string[]> put = a => { si.Title = a[0]; si.Subject = a[1]; si.Author = a[2]; si.Keywords = a[3]; si.Comments = a[4]; si.RevisionNumber = a[5]; };
        c.Ed.RunFn("DWGPROPS", () => put(n), () => put(o));
        c.Note("Đã lưu thuộc tính bản vẽ (ghi vào DWG khi lưu)");
    }
}
