using ACadSharp;

namespace Dalmerix.Studio.Lisp;

/// <summary>Mã kiểu VARIANT dùng trong mã VLA.</summary>
public static class VarType
{
    public const int VT_R8 = 5, VT_ARRAY = 0x2000;
}

/// <summary>Giá trị VARIANT của vlax: một giá trị và mã kiểu (5 số thực, 8 chuỗi, 11 bool, 0x2000 | … mảng).</summary>
public sealed class Variant
{
    public readonly object? Value;
    public readonly int Type;
    public Variant(object? value, int type) { Value = value; Type = type; }
    public override string ToString() => "#<variant " + Type + " " + LispFmt.Str(Value, true) + ">";
}

/// <summary>Mảng SAFEARRAY của vlax, một hoặc hai chiều. Phần tử lưu phẳng theo hàng;
/// N2 là số cột (0 khi mảng một chiều), Lo / Lo2 là cận dưới của mỗi chiều.</summary>
public sealed class SafeArray
{
    public int Type;
    public readonly List<object?> Items = new();
    public int Lo, Lo2, N2;
    public int Dims => N2 > 0 ? 2 : 1;

    /// <summary>Vị trí phẳng của phần tử có chỉ số a[start] (và a[start + 1] khi hai chiều).</summary>
    public int Index(List<object?> a, int start)
    {
        int i = LispLib.I(a[start]) - Lo, k = i;
        if (N2 > 0)
        {
            if (a.Count <= start + 1) throw new LispError("too few arguments");
            int j = LispLib.I(a[start + 1]) - Lo2;
            if (j < 0 || j >= N2) throw new LispError("Automation Error. Invalid index");
            k = i * N2 + j;
        }
        if (i < 0 || k >= Items.Count) throw new LispError("Automation Error. Invalid index");
        return k;
    }

    public override string ToString() => "#<safearray...>";
}

/// <summary>Đối tượng VLA trên mô hình bản vẽ: một đối tượng CAD (Obj), hoặc một đối tượng ứng dụng
/// không có đối tượng CAD (Kind: "ACAD", "DOC", "LAYERS"… với dữ liệu kèm theo ở Tag).</summary>
public sealed class VlaObject
{
    public readonly CadObject? Obj;
    public readonly string? Kind;
    public readonly object? Tag;

    public VlaObject(CadObject? obj, string? kind = null, object? tag = null) { Obj = obj; Kind = kind; Tag = tag; }

    /// <summary>Hai đối tượng VLA bằng nhau khi trỏ cùng một đối tượng CAD, hoặc cùng loại và cùng dữ liệu kèm.</summary>
    public override bool Equals(object? o) => o is VlaObject b &&
        (Obj != null ? ReferenceEquals(Obj, b.Obj) : b.Obj == null && Kind == b.Kind && Equals(Tag, b.Tag));
    public override int GetHashCode() => Obj != null ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Obj) : (Kind ?? "").GetHashCode();
    /// <summary>Như AutoLISP in: tên giao diện và một định danh riêng của đối tượng (vlax-ldata dùng chuỗi này làm khoá).</summary>
    public override string ToString() => Obj != null
        ? "#<VLA-OBJECT IAcad" + Obj.GetType().Name + " " + Obj.Handle.ToString("x8") + ">"
        : "#<VLA-OBJECT " + Kind + " " + (Tag == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Tag)).ToString("x8") + ">";
}
