namespace Dalmerix.Studio;

/// <summary>Bản sao team của một bản vẽ: tệp trung tâm (đường dẫn trên máy này và dạng lưu trong
/// tệp), người dùng, phiên bản gốc và handle kế tiếp lúc tạo bản sao; Stale khi đã đồng bộ và phải mở lại.</summary>
public sealed class TeamInfo
{
    public string Central, Stored, User, Reopen;
    public int BaseVer;
    public ulong BaseSeed;
    public bool Stale;
}

/// <summary>Một dòng lịch sử đồng bộ của tệp trung tâm: phiên bản, giờ, người, handle sửa (M),
/// handle tạo (D), số đối tượng thêm (A) và ghi chú.</summary>
public sealed class TeamLogEntry
{
    public int Ver, A;
    public string Time, User, Note;
    public List<ulong> M = new(), D = new();
}
