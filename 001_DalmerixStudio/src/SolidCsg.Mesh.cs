namespace Dalmerix.Studio;

public static partial class SolidCsg
{
    /// <summary>Phép Boole của hai khối cho bằng đa giác hướng ra ngoài (đỉnh [x,y,z]), cùng cây BSP như Run.</summary>
    internal static List<List<double[]>> Mesh(Op op, List<List<double[]>> a, List<List<double[]>> b)
    {
        var A = new Node(a.Select(v => new Poly(v)).ToList()); var B = new Node(b.Select(v => new Poly(v)).ToList());
        if (op == Op.Union) { A.ClipTo(B); B.ClipTo(A); B.Invert(); B.ClipTo(A); B.Invert(); A.Build(B.All()); }
        else if (op == Op.Subtract) { A.Invert(); A.ClipTo(B); B.ClipTo(A); B.Invert(); B.ClipTo(A); B.Invert(); A.Build(B.All()); A.Invert(); }
        else { A.Invert(); B.ClipTo(A); B.Invert(); A.ClipTo(B); B.ClipTo(A); A.Build(B.All()); A.Invert(); }
        return A.All().Select(p => p.V).ToList();
    }
}
