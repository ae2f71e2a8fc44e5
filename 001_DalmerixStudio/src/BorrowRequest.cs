namespace Dalmerix.Studio;

// Yêu cầu mượn: trạng thái "mo" (đang chờ), "cap" (đã cấp), "tuchoi" (từ chối).
public sealed class BorrowRequest
{
    public string Id = "";
    public string Time = "";
    public string From = "";
    public string To = "";
    public string State = "mo";
    public string Note = "";
    public List<string> Items = new List<string>();

    /// <summary>
    /// Any state other than "cap" or "tuchoi", including an unknown one, reads as waiting.
    /// </summary>
    public string StateText => State switch
    {
        "cap" => "đã cấp",
        "tuchoi" => "từ chối",
        _ => "đang chờ"
    };
}
