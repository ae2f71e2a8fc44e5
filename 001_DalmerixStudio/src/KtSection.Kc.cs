namespace Dalmerix.Studio;

public static partial class KtSection
{
    /// <summary>Nét khuất kiểu 1 "Kết cấu bị che": các loại vật thể 3D của móng, dầm, cột.</summary>
    static readonly string[] HidKc = { "MONG", "DAM", "COT" };
}
