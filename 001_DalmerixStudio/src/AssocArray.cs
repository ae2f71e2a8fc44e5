using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using static Dalmerix.Studio.DynBlock;

namespace Dalmerix.Studio;

// MẢNG LIÊN KẾT — ArrayRectangular / ArrayPolar kiểu AutoCAD: chọn đối tượng → khai mảng
// bằng 1 INSERT, NHÌN thấy, GIỮ TRONG BẢN VẼ (không bung). Nó mang ExtendedData "LORLEFEN_MANG":
//   v1,"R",rows,cols,dh,dc            — mảng chữ nhật (dh = bước hàng, dc = bước cột)
//   v1,"P",n,fill,rot,cx,cy,rx,ry     — mảng tròn (góc điền, có xoay hay không, tâm, bán kính x/y)
// Sửa tham số → dựng lại block mảng trong (ARRAYEDIT) qua INSERT.EditProps. "Phá mảng" = nút Bung.

public static class AssocArray
{
    public const string App = "LORLEFEN_MANG";

    public sealed class Spec
    {
        public string Kind = "R";                 // "R" chữ nhật | "P" tròn
        public int Rows = 1, Cols = 1;            // R
        public double DH, DC;
        public int N = 2;                          // P
        public double Fill = 360;
        public bool Rot = true;
        public double Cx, Cy, Rx, Ry;
        public bool Rect => Kind == "R";
        public int Count => Rect ? Rows * Cols : N;
        public Spec Copy() => (Spec)MemberwiseClone();
        public List<Xf2> Xfs()
        {
            // The identity move comes first so the original position is always the first cell, and
            // Count matches the number of transforms.
            var l = new List<Xf2> { Xf2.Move(0, 0) };
            l.AddRange(Rect ? ModifyOps.RectXfs(Rows, Cols, DH, DC) : ModifyOps.PolarXfs(Cx, Cy, N, Fill, Rot, Rx, Ry));
            return l;
        }
        public string Describe() => Rect
            ? "chữ nhật " + Rows + " hàng × " + Cols + " cột, khoảng hàng " + F(DH) + " · cột " + F(DC)
            : "tròn " + N + " ô, góc điền " + F(Fill) + "°, " + (Rot ? "xoay theo vòng" : "giữ hướng");
    }

    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    static string F(double v) => System.Math.Round(v, 3).ToString("0.###", CI);

    public static Spec? Of(Entity e)
    {
        if (e is not Insert ins || ins.Block is null) return null;
        var d = Kx.Values(e, App);
        // Needs at least "v1", the kind and four numbers; anything shorter or with another version
        // tag is not treated as an array.
        if (d.Count < 6 || Convert.ToString(d[0], CI) != "v1") return null;
        var kind = Convert.ToString(d[1], CI);
        var v = d.Skip(2).Select(x => Convert.ToDouble(x, CI)).ToList();
        // Counts are clamped when read back, so stored data with zero rows or one polar item still
        // yields a usable Spec, though Check would reject it on edit.
        if (kind == "R" && v.Count >= 4) return new Spec { Kind = "R", Rows = System.Math.Max(1, (int)v[0]), Cols = System.Math.Max(1, (int)v[1]), DH = v[2], DC = v[3] };
        if (kind == "P" && v.Count >= 7) return new Spec { Kind = "P", N = System.Math.Max(2, (int)v[0]), Fill = v[1], Rot = v[2] != 0, Cx = v[3], Cy = v[4], Rx = v[5], Ry = v[6] };
        return null;
    }
    static void Write(Entity e, Spec s)
    {
        if (s.Rect) Kx.Set(e, App, "v1", "R", (double)s.Rows, (double)s.Cols, s.DH, s.DC);
        else Kx.Set(e, App, "v1", "P", (double)s.N, s.Fill, s.Rot ? 1.0 : 0.0, s.Cx, s.Cy, s.Rx, s.Ry);
    }

    /// <summary>Block nguồn của mảng (phần tử đầu tiên).</summary>
    public static BlockRecord? SourceOf(Insert arr)
    {
        var blk = arr.Block;
        // The source block is the block of the first nested Insert in the array block, so an array
        // whose cells were replaced by other objects returns null.
        if (blk is null) return null;
        foreach (var e in blk.Entities)
            if (e is Insert i && i.Block is not null) return i.Block;
        return null;
    }

    /// <summary>Kiểm tra tham số rồi trả lỗi (null nếu hợp lệ).</summary>
    public static string? Check(Spec s)
    {
        if (s.Rect)
        {
            if (s.Rows < 1 || s.Cols < 1 || s.Rows > 1000 || s.Cols > 1000) return "Số hàng / cột 1 … 1000";
            // Product is taken in long so 1000 × 1000 compares without int overflow; limits are
            // 1000 per side and 100 000 cells in all.
            if ((long)s.Rows * s.Cols > 100000) return "Mảng quá lớn (> 100 000 ô)";
            // A 1 × 1 array is refused because it would only copy the source once.
            if ((long)s.Rows * s.Cols < 2) return "Mảng cần ít nhất 2 ô";
        }
        else
        {
            if (s.N < 2 || s.N > 10000) return "Số ô 2 … 10 000";
            // Fill may be negative, which presumably sets direction, but its size must lie in (0,
            // 360].
            if (System.Math.Abs(s.Fill) < 1e-9 || System.Math.Abs(s.Fill) > 360) return "Góc điền khác 0, không quá 360°";
        }
        return null;
    }

    /// <summary>Số thứ tự block ẩn danh mới (chưa trùng).</summary>
    static int nextU(CadDocument doc, HashSet<string> taken)
    {
        int max = 0;
        foreach (var br in doc.BlockRecords)
            if (br.Name.StartsWith("*U", StringComparison.OrdinalIgnoreCase) && int.TryParse(br.Name.Substring(2), out int v)) max = System.Math.Max(max, v);
        foreach (var t in taken)
            if (int.TryParse(t.Substring(2), out int v2)) max = System.Math.Max(max, v2);
        string nm = "*U" + (max + 1);
        // Recording the name here is what lets the next call in the same operation skip past it,
        // e.g. source *U7 then array *U8.
        taken.Add(nm);
        return max + 1;
    }

    /// <summary>Dựng block mảng: 1 INSERT per vị trí tới block gốc.</summary>
    static BlockRecord ArrayBlock(CadDocument doc, BlockRecord src, Spec s, HashSet<string> taken)
    {
        var arr = new BlockRecord("*U" + nextU(doc, taken)) { IsAnonymous = true };
        arr.BlockEntity.BasePoint = XYZ.Zero;
        foreach (var t in s.Xfs())
        {
            // The Insert is built on a throwaway record and then repointed to the real block
            // through InsBlock.SetValue, so the placeholder never reaches the document.
            var ins = new Insert(new BlockRecord("LORLEFEN_TAM"));
            InsBlock.SetValue(ins, src);
            // Each cell's insert point is where the transform sends the origin, and its rotation
            // is the transform's angle; the first transform is Move(0, 0), so cell one sits on the
            // source itself.
            t.P(0, 0, out double x, out double y);
            ins.InsertPoint = new XYZ(x, y, 0);
            ins.Rotation = t.Ang;
            arr.Entities.Add(ins);
        }
        return arr;
    }

    /// <summary>Tạo mảng liên kết (undo được): bỏ TƯỜNG/CỬa/KT khỏi vùng chọn, dựng mảng quanh phần còn lại.</summary>
    public static string Create(CadEditor ed, IList<Entity> sel, Spec s, out Insert? made)
    {
        made = null;
        var bad = Check(s);
        if (bad is not null) return bad;
        var doc = ed.Doc;
        // Anything carrying extended data whose app name starts with "KT_" is left out, as are
        // null entries and objects from another document; the count of those feeds the "skipped"
        // note in the result.
        var objs = sel.Where(e => e is not null && e.Document == doc && !e.ExtendedData.Keys.Any(kv => kv.Name.StartsWith("KT_"))).ToList();
        int skipped = sel.Count - objs.Count;
        if (objs.Count == 0) return "Tường / cửa / cấu kiện KT không đưa vào mảng liên kết được (liên kết mô hình sẽ treo) — tắt AS để chép thường";
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var src = new BlockRecord("*U" + nextU(doc, taken)) { IsAnonymous = true };
        src.BlockEntity.BasePoint = XYZ.Zero;
        // Objects are detached into the source block before the array exists; the originals are
        // removed only later by ed.Delete inside the undo group.
        foreach (var e in objs) src.Entities.Add(CadEditor.Detach(e));
        var arr = ArrayBlock(doc, src, s, taken);
        var made2 = new Insert(new BlockRecord("LORLEFEN_TAM"));
        InsBlock.SetValue(made2, arr);
        var lay = ed.CurrentLayer;
        if (lay is not null) made2.Layer = lay;
        Write(made2, s);
        // The app id must be registered before extended data with this name is saved with the
        // drawing.
        if (!doc.AppIds.Contains(App)) doc.AppIds.Add(new AppId(App));
        ed.Begin("Mảng liên kết");
        try
        {
            ed.RunFn("Tạo block mảng", () =>
            {
                // Blocks are added inside RunFn so the add happens within the undo group; the
                // Document check keeps a redo from adding the same record twice.
                if (src.Document is null) doc.BlockRecords.Add(src);
                if (arr.Document is null) doc.BlockRecords.Add(arr);
            }, () => { }, null);
            ed.Delete(objs);
            ed.AddEntities(new List<Entity> { made2 }, "Mảng liên kết");
        }
        finally { ed.End(); }
        made = made2;
        return "Mảng liên kết " + s.Describe() + " — " + objs.Count + " đối tượng nguồn" + (skipped > 0 ? " (bỏ " + skipped + " đối tượng KT)" : "") + "; sửa bằng ARRAYEDIT hoặc bảng Thuộc tính";
    }

    /// <summary>Sửa tham số mảng (dựng lại block mảng, undo được).</summary>
    public static string? Edit(CadEditor ed, Insert arr, Spec s)
    {
        var bad = Check(s);
        if (bad is not null) return bad;
        var src = SourceOf(arr);
        if (src is null) return "Mảng hỏng: không thấy block nguồn";
        var doc = ed.Doc;
        // A fresh name set is enough here since only one new block is built; nextU still checks
        // every block already in the document.
        var nb = ArrayBlock(doc, src, s, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        var old = arr.Block!;
        ed.Begin("Sửa mảng");
        try
        {
            ed.RunFn("Dựng lại mảng", () =>
            {
                if (nb.Document is null) doc.BlockRecords.Add(nb);
                // Undo points the insert back at the old array block, which stays in the document,
                // so undo needs no rebuild.
                InsBlock.SetValue(arr, nb);
            }, () => InsBlock.SetValue(arr, old), new List<Entity> { arr });
            // Parameters are rewritten as a separate undoable property edit after the block swap,
            // keeping the stored data in step with the rebuilt block.
            ed.EditProps(new List<Entity> { arr }, e => Write(e, s), "Sửa mảng");
        }
        finally { ed.End(); }
        return null;
    }

    /// <summary>Phá mảng → bung PHẦN TỬ GỐC (đúng đối tượng đã chọn trước khi tạo mảng): toàn bộ cụm
    /// mảng (gồm mọi ô) trong vùng chọn bung đệ quy → còn đối tượng nguồn, bỏ mảng & ô (undo được).</summary>
    public static string ExplodeAll(CadEditor ed, Insert arr)
    {
        var s = Of(arr);
        var src = SourceOf(arr);
        if (s is null || src is null) return "Không phải mảng liên kết";
        ed.Begin("Phá mảng");
        try
        {
            var children = new Dictionary<Entity, List<Entity>>(ReferenceEqualityComparer.Instance);
            ModifyOps.Explode(ed, new List<Entity> { arr }, children);   // blockExplode → đối tượng trong block
            children.TryGetValue(arr, out var inArr);
            // Only cells pointing at the source block and now in this document are exploded again,
            // giving back the original objects rather than the per-cell inserts.
            var cells = (inArr ?? new List<Entity>()).OfType<Insert>().Where(i => i.Block == src && i.Document == ed.Doc)
                                                                   .Cast<Entity>().ToList();
            string m = cells.Count > 0 ? ModifyOps.Explode(ed, cells) : "";   // cụm mảng → đối tượng gốc
            return "Phá mảng " + s.Count + " ô → đối tượng thường" + (string.IsNullOrEmpty(m) ? "" : " (" + m + ")");
        }
        finally { ed.End(); }
    }
}
