namespace Dalmerix.Studio;

/// <summary>Một dòng kiểm thép: thép yêu cầu (bảng thiết kế) so với thép đã bố trí trên cấu kiện vẽ.</summary>
public sealed class CheckRow
{
    public string Kind = "", Label = "", Level = "", Result;
    public double ReqTop, ReqBot, ProvTop, ProvBot, Px, Py;
    public bool Ok;
}
