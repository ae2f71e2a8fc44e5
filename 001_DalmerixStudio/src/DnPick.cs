namespace Dalmerix.Studio;

/// <summary>Chọn tầng cho lệnh điện nước: F lọc tầng (null = tất cả), Cancel khi không chọn tầng nào.</summary>
internal sealed class DnPick
{
    public Func<TorvoLia.DnFloor, bool> F;
    public bool Cancel;
}
