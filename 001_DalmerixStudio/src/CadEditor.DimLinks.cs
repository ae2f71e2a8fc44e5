namespace Dalmerix.Studio;

public sealed partial class CadEditor
{
    /// <summary>Danh bạ kích thước liên kết của bản vẽ: dựng lần đầu dùng, từ đó theo dõi mọi bước sửa.</summary>
    public DimLinks DimLinks => dimLinks ??= new DimLinks(this);
    DimLinks dimLinks;
}
