using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Ngữ cảnh công cụ Điện nước: gom phần tử vừa vẽ, xóa và sửa phần tử qua Hoàn tác. Không phụ thuộc GUI.</summary>
public sealed class DnCtx {
    public readonly CadEditor Ed;
    public CadDocument Doc => Ed.Doc;
    readonly List<Entity> pending = new();
    readonly HashSet<Entity> pendSet = new(ReferenceEqualityComparer.Instance);
    readonly Dictionary<BlockRecord, double[]> localBox = new(ReferenceEqualityComparer.Instance);

    public DnCtx(CadEditor ed) { Ed = ed; }

    /// <summary>Thêm phần tử vào hàng chờ; <see cref="Flush"/> đẩy cả hàng chờ thành một bước Hoàn tác.</summary>
    public T Add<T>(T e) where T : Entity { if (pendSet.Add(e)) pending.Add(e); return e; }
    /// <summary>Phần tử vừa thêm, chưa đẩy xuống bản vẽ.</summary>
    public bool IsPending(Entity e) => pendSet.Contains(e);

    /// <summary>Đẩy hết thứ đang chờ thành MỘT bước Hoàn tác.</summary>
    public void Flush() {
        if (pending.Count == 0) return;
        // The queue is copied and cleared before the call, so anything Add-ed during AddEntities
        // starts a new step.
        var list = new List<Entity>(pending); pending.Clear(); pendSet.Clear();
        Ed.AddEntities(list, "Điện nước");
    }

    /// <summary>
    /// Combines entities already in the drawing with pending ones, so tools see what they have just
    /// drawn.
    /// </summary>
    public List<Entity> Model() { var l = Doc.Entities.ToList(); l.AddRange(pending); return l; }

    /// <summary>Xóa phần tử. Phần tử vừa vẽ xóa ngay; còn lại vào một bước Hoàn tác.</summary>
    public int Erase(IEnumerable<Entity> es) {
        var all = es.Distinct().ToList(); int n = 0; List<Entity> inDoc = new();
        foreach (var e in all) {
            // Pending entities are never in the document, so removing them needs no undo step and
            // they count right away.
            if (pendSet.Remove(e)) { pending.Remove(e); n++; }
            else if (e.Document == Doc) inDoc.Add(e);
        }
        if (inDoc.Count > 0) n += Ed.Delete(inDoc);
        return n;
    }

    /// <summary>Sửa TẠI CHỖ một phần tử bằng <paramref name="a"/>: phần tử đang chờ hoặc không thuộc bản vẽ sửa ngay; còn lại qua một bước Hoàn tác "Điện nước".</summary>
    public void Edit(Entity e, Action<Entity> a) {
        // Only entities that are in this document go through undo; anything else is changed
        // directly.
        if (pendSet.Contains(e) || e.Document != Doc) { a(e); return; }
        Ed.EditProps(new[] { e }, a, "Điện nước");
    }

    /// <summary>Hộp bao của phần tử: chữ/ghi chú đo qua <see cref="MTextBox"/>; phần tử đang chờ được đẩy xuống trước khi tính.</summary>
    public double[] Box(Entity e) {
        if (e is MText mt) return MTextBox.Box(mt);
        if (e is TextEntity te && e is not AttributeBase) return MTextBox.TextBox(te);
        // Measurement runs on the document, so a pending entity must be committed first, and that
        // commits the whole queue.
        if (pendSet.Contains(e)) Flush();
        return Ed.Cs.BoxOf(e);
    }

    /// <summary>Hộp bao cục bộ của CHÍNH block <paramref name="b"/> (toạ độ của block, không nhân phép chèn): hộp phủ các primitive hình học (không gồm chữ/ghi chú/kích thước), nhớ đệm. <c>null</c> nếu rỗng — kết quả này cũng được nhớ.</summary>
    public double[] LocalBox(BlockRecord b) {
        if (b == null) return null;
        if (localBox.TryGetValue(b, out var c)) return c;
        var sub = CadScene.FromBlock(Doc, b);
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var p in sub.Scene.Items) {
            // Inverted boxes (Bx0 > Bx1) mark items with no extent and are skipped.
            if (p.Bx0 > p.Bx1 || p.Owner is TextEntity || p.Owner is MText || p.Owner is Dimension) continue;
            x0 = Math.Min(x0, p.Bx0); y0 = Math.Min(y0, p.By0); x1 = Math.Max(x1, p.Bx1); y1 = Math.Max(y1, p.By1);
        }
        // Zero width or height counts as empty; a null result is still cached so the block is not
        // scanned again.
        double[] res = x1 > x0 && y1 > y0 ? new[] { x0, y0, x1, y1 } : null;
        localBox[b] = res; return res;
    }
}
