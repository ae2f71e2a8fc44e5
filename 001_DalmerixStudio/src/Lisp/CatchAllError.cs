namespace Dalmerix.Studio.Lisp;

/// <summary>Giá trị lỗi do vl-catch-all-apply trả về.</summary>
public sealed class CatchAllError
{
    public readonly string Message;
    public CatchAllError(string m) { Message = m; }
    /// <summary>
    /// The fixed printed form matches AutoCAD's catch-all error object, and Message holds the text.
    /// </summary>
    public override string ToString() => "#<%catch-all-apply-error%>";
}
