namespace Dalmerix.Studio;

/// <summary>Mẫu cửa chọn trong danh sách (S null khi chưa chọn / huỷ).</summary>
internal sealed class SamplePick
{
    public KtDoors.DoorSample S;
}
