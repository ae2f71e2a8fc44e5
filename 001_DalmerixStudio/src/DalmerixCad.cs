using System.IO;
using System.Runtime.CompilerServices;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;

namespace Dalmerix.Studio;

/// <summary>
/// Mở / lưu bản vẽ của chương trình qua thư viện bản vẽ (DXF theo đuôi .dxf, còn lại DWG). Lưu an
/// toàn: ghi ra tệp tạm ".lorlefen_*" cạnh đích rồi mới thay đích, lỗi giữa chừng để nguyên tệp cũ
/// và phiên bản trong bộ nhớ; bản vẽ dạng cũ đi qua <see cref="SaveCompat"/>. Thông báo của bộ
/// đọc / ghi được đếm trong <see cref="Notes"/>.
/// </summary>
public static partial class DalmerixCad
{
    static readonly ConditionalWeakTable<CadDocument, string> paths = new();
    [ThreadStatic] static int depth;

    /// <summary>Thông báo của bộ đọc / ghi: nội dung → số lần (khóa khi dùng).</summary>
    public static readonly Dictionary<string, int> Notes = new(StringComparer.Ordinal);

    /// <summary>Ảnh xem trước PNG gắn vào DWG khi lưu (bản vẽ, ảnh nhỏ); null = không gắn.</summary>
    public static Func<CadDocument, bool, byte[]> PreviewOf;

    /// <summary>Gọi quanh mỗi lần lưu với đường dẫn đích: false trước khi ghi, true sau khi xong.</summary>
    public static Action<CadDocument, string, bool> SaveHook;

    /// <summary>Các dạng DWG lưu được, mới trước.</summary>
    public static readonly ACadVersion[] SaveAsVersions =
        { ACadVersion.AC1032, ACadVersion.AC1027, ACadVersion.AC1024, ACadVersion.AC1021, ACadVersion.AC1018, ACadVersion.AC1015 };

    public static string VersionLabel(ACadVersion v) => v switch
    {
        ACadVersion.AC1032 => "2018", ACadVersion.AC1027 => "2013", ACadVersion.AC1024 => "2010",
        ACadVersion.AC1021 => "2007", ACadVersion.AC1018 => "2004", ACadVersion.AC1015 => "2000",
        _ => v.ToString(),
    };

    /// <summary>Bản vẽ trống: kiểu chữ DALMERIX có sẵn và hiện hành; Layout1 có khung nhìn của chính tờ giấy (số 1).</summary>
    public static CadDocument NewDocument()
    {
        var doc = new CadDocument();
        doc.Header.CurrentTextStyleName = KcCad.TextStyleOf(doc).Name;
        foreach (var l in LayoutOps.Paper(doc)) l.UpdatePaperViewport();
        return doc;
    }

    /// <summary>Tệp của bản vẽ (mở từ hoặc lưu tới); null khi chưa có.</summary>
    public static string PathOf(CadDocument doc) => doc != null && paths.TryGetValue(doc, out var p) ? p : null;

    public static void SetPath(CadDocument doc, string path)
    {
        if (string.IsNullOrEmpty(path)) paths.Remove(doc);
        else paths.AddOrUpdate(doc, Path.GetFullPath(path));
    }

    static bool IsDxf(string path) => path.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase);

    static void OnNote(object sender, NotificationEventArgs e)
    {
        if (string.IsNullOrEmpty(e?.Message)) return;
        lock (Notes) Notes[e.Message] = Notes.TryGetValue(e.Message, out int n) ? n + 1 : 1;
    }

    public static CadDocument Open(string path)
    {
        string full = Path.GetFullPath(path);
        var doc = IsDxf(full) ? DxfReader.Read(full, OnNote)
            : DwgReader.Read(full, new DwgReaderConfiguration { KeepUnknownEntities = true, KeepUnknownNonGraphicalObjects = true }, OnNote);
        Signed(doc);
        SetPath(doc, full);
        return doc;
    }

    /// <summary>After the raw read: each table is marked with the format it was read in, so a save in that
    /// format keeps it as read (<see cref="RawKept"/>) and one from an older format is converted (<see cref="SaveCompat"/>).</summary>
    public static void Signed(CadDocument doc)
    {
        foreach (var t in doc.Entities.OfType<TableEntity>().Concat(doc.BlockRecords.SelectMany(b => b.Entities).OfType<TableEntity>()).Distinct())
            t.DalmerixRawVersion = doc.Header.Version;
    }

    /// <summary>
    /// Lưu bản vẽ; version null = giữ dạng của bản vẽ. Dạng quá cũ được nâng (<see cref="SaveCompat.Writable"/>),
    /// bảng / MLEADER mà dạng đích không giữ được thì đổi khi ghi. Xong thì bản vẽ thuộc tệp mới.
    /// </summary>
    public static void Save(CadDocument doc, string path, ACadVersion? version = null)
    {
        bool outer = depth++ == 0;
        try
        {
            if (outer) SaveHook?.Invoke(doc, path, false);
            var old = doc.Header.Version;
            var v = SaveCompat.Writable(version ?? old, out string note);
            if (note != null) lock (Notes) Notes[note] = Notes.TryGetValue(note, out int n) ? n + 1 : 1;
            try
            {
                if (!IsDxf(path) && SaveCompat.NeedsConversion(doc, v)) SaveCompat.SaveConverted(doc, path, v);
                else SaveAsIs(doc, path, v);
                doc.Header.Version = v;
            }
            catch { doc.Header.Version = old; throw; }
            if (outer) { SetPath(doc, path); SaveHook?.Invoke(doc, path, true); }
        }
        finally { depth--; }
    }

    /// <summary>Ghi đúng dạng v, không đổi gì trong bản vẽ; lỗi thì trả lại phiên bản cũ và để nguyên tệp đích.</summary>
    public static void SaveAsIs(CadDocument doc, string path, ACadVersion v)
    {
        var old = doc.Header.Version;
        doc.Header.Version = v;
        string full = Path.GetFullPath(path);
        string tmp = Path.Combine(Path.GetDirectoryName(full)!, ".lorlefen_" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            if (IsDxf(full)) DxfWriter.Write(tmp, doc, OnNote);
            else
            {
                using var w = new DwgWriter(tmp, doc);
                byte[] png = PreviewOf?.Invoke(doc, true);
                if (png != null) w.Preview = new DwgPreview(DwgPreview.PreviewType.Png, png);
                w.OnNotification += OnNote;
                w.Write();
            }
            File.Move(tmp, full, true);
        }
        catch { doc.Header.Version = old; throw; }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }

    /// <summary>Bảng đọc từ tệp cùng dạng đích: bộ ghi giữ nguyên dữ liệu gốc, không phải đổi.</summary>
    public static bool RawKept(Entity e, ACadVersion v) => e is TableEntity t && t.DalmerixRawVersion == v;

    /// <summary>Mô tả đối tượng mà lưu DXF sẽ bỏ (bộ ghi không ghi được), hoặc null; với DWG xem <see cref="LossOnSave"/>.</summary>
    public static string UnwritableText(CadDocument doc, bool dxf, ACadVersion v)
        => dxf && DryRun(doc, true, v) is { Count: > 0 } lost ? string.Join(", ", lost) : null;

    /// <summary>Đối tượng mà lưu DWG dạng v sẽ bỏ, mỗi loại một dòng "số loại".</summary>
    public static List<string> LossOnSave(CadDocument doc, ACadVersion v) => DryRun(doc, false, v);

    /// <summary>Ghi thử vào bộ nhớ, gom các loại đối tượng bộ ghi báo không ghi được.</summary>
    static List<string> DryRun(CadDocument doc, bool dxf, ACadVersion v)
    {
        var kinds = new List<string>();
        var old = doc.Header.Version;
        try
        {
            doc.Header.Version = v;
            using var ms = new MemoryStream();
            using var w = dxf ? new DxfWriter(ms, doc) : new DwgWriter(ms, doc);
            w.OnNotification += (_, e) =>
            {
                if (e.NotificationType == NotificationType.NotImplemented && !string.IsNullOrEmpty(e.Message))
                    kinds.Add(e.Message.Split(' ')[0]);
            };
            w.Write();
        }
        catch { }   // lỗi ghi thật sẽ báo ở lần lưu
        finally { doc.Header.Version = old; }
        return kinds.GroupBy(k => k).Select(g => g.Count() + " " + g.Key).ToList();
    }
}
