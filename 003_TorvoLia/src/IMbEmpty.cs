namespace TorvoLia
{
    /// <summary>
    /// Implemented by types that can report holding no data.
    /// </summary>
    public interface IMbEmpty { bool IsEmpty { get; } }
    /// <summary>Kiểu mà bộ ghi MBTD bỏ mọi trường null.</summary>
    public interface IMbOmitNull { }
}
