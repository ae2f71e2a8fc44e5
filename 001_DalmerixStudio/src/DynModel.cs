using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>
/// Mô hình soạn block động của block đang sửa (BEDIT): các tham số/hành động mới thêm, các nút cũ
/// đã xóa và các tham số hiển thị. <see cref="DynAuthor.Build"/> dựng graph từ mô hình này.
/// </summary>
public sealed class DynModel
{
    /// <summary>Block đang soạn.</summary>
    public BlockRecord B;
    /// <summary>Tham số / hành động mới, theo thứ tự thêm.</summary>
    public List<Op> Ops = new();
    /// <summary>Id các nút cũ của graph đã xóa trong lần soạn này.</summary>
    public HashSet<int> Removed = new();
    /// <summary>Tham số hiển thị theo key ("E" + Id nút cũ hoặc key op mới).</summary>
    public Dictionary<string, VisM> Vis = new();
    /// <summary>Bộ đếm key op mới ("N" + Seq).</summary>
    public int Seq;
    /// <summary>Đã có thay đổi cần dựng lại graph.</summary>
    public bool Dirty;

    /// <summary>Một tham số hoặc hành động mới thêm.</summary>
    public sealed class Op
    {
        public string Kind, Key, Label, Label2, Param;
        public CSMath.XY P1, P2;
        public double Inc, Inc2, Min, Max;
        public List<Entity> Sel = new(), Sel2 = new();
        public List<string> Cols;
        public List<string[]> Rows;
        public bool Reverse;
    }

    /// <summary>Một tham số hiển thị: mọi entity nó quản, các trạng thái theo thứ tự và trạng thái hiện hành.</summary>
    public sealed class VisM
    {
        public HashSet<Entity> All = new(ReferenceEqualityComparer.Instance);
        public List<string> Order = new();
        public Dictionary<string, HashSet<Entity>> Sets = new(StringComparer.OrdinalIgnoreCase);
        public string Cur;

        public VisM Copy()
        {
            var c = new VisM { All = new HashSet<Entity>(All, ReferenceEqualityComparer.Instance), Order = Order.ToList(), Cur = Cur };
            foreach (var kv in Sets) c.Sets[kv.Key] = new HashSet<Entity>(kv.Value, ReferenceEqualityComparer.Instance);
            return c;
        }
    }

    /// <summary>Ảnh chụp độc lập của mô hình (cho hoàn tác / làm lại).</summary>
    public DynModel Copy() => new()
    {
        B = B, Ops = Ops.ToList(), Removed = new HashSet<int>(Removed), Seq = Seq, Dirty = Dirty,
        Vis = Vis.ToDictionary(kv => kv.Key, kv => kv.Value.Copy())
    };

    /// <summary>Đưa mô hình về ảnh chụp <paramref name="s"/> (ảnh chụp vẫn dùng lại được).</summary>
    public void Restore(DynModel s)
    {
        var c = s.Copy();
        Ops = c.Ops; Removed = c.Removed; Vis = c.Vis; Seq = c.Seq; Dirty = c.Dirty;
    }
}
