using ACadSharp.Entities;

namespace Dalmerix.Studio;

// Kích thước tạm trên một đoạn tường (hoặc theo cửa): đo từ From đến To dọc theo đoạn Seg.
public sealed class TempDim
{
    public Insert? Door;
    public Entity? Host;
    public double[] Seg = null!;
    public double SegLen;
    public double A;
    public double From;
    public double To;
    public bool Left;
    public double U0;
    public double W;
    public double Nx;
    public double Ny;
    public int Kind;
    public Entity? Elem;
    public double[]? StretchBox;
    public string? GStorey;
    public string? GDir;
    public string? GName;
    public string? NoEdit;
    public string RefWhat = "góc tường";
    public float OffPx = 18f;
    public double GLim = double.NaN;

    /// <summary>
    /// Signed length; it is negative whenever To lies before From along the segment.
    /// </summary>
    public double Value => To - From;

    /// <summary>
    /// Point on the segment line at distance u from its start (Seg[0], Seg[1]) in direction A
    /// radians; u = 0 gives the start itself.
    /// </summary>
    public double X(double u) => Seg[0] + Math.Cos(A) * u;

    public double Y(double u) => Seg[1] + Math.Sin(A) * u;
}
