namespace Dalmerix.Studio;

using ACadSharp.Entities;
using ACadSharp.Tables;
using SkiaSharp;

/// <summary>
/// PDF ghép nhiều trang. <b>Không giữ bản vẽ nào trong RAM</b> (kể cả PDF đang viết dở): trang ghi thẳng xuống
/// tệp tạm (SKDocument.CreatePdf ghi ra luồng), bản vẽ được thêm từng cái một (Plot.AddPages).
/// Chỉ khi bấm LƯU mới chép tệp tạm ra vị trí cuối cùng — ổ đĩa rẻ hơn RAM.
/// </summary>
public sealed class PdfSet : IDisposable {
    public readonly string FilePath;     // tệp tạm
    /// <summary>
    /// The stream stays open under the PDF writer until SaveAs or Dispose closes it.
    /// </summary>
    readonly FileStream fs;
    SKDocument pdf;                      // mở trong suốt quá trình thêm trang
    public int Pages { get; private set; }
    public readonly List<string> Docs = new();
    /// <summary>
    /// Each PdfFaces must live until the document is closed, since pages written earlier may still
    /// use its faces.
    /// </summary>
    readonly List<PdfFaces> faces = new();   // giữ sống tới khi LƯU hoặc Dispose

    public PdfSet(string path) {
        FilePath = path;
        fs = File.Create(path);
        pdf = SKDocument.CreatePdf(fs, Plot.PdfMeta("Tập bản vẽ", 101, "Lorlefen (SkiaSharp)"));
    }

    /// <summary>Thêm các trang đã chọn của một bản vẽ.</summary>
    public void Add(CadScene cs, IList<PlotPage> pages, PlotOpts o, string docName) {
        // Mọi trang của một bản vẽ dùng CHUNG MỘT PdfFaces.
        var face = new PdfFaces(cs, pages);
        faces.Add(face);
        Plot.AddPages(pdf, cs, pages, o, face);
        Pages += pages.Count;
        // A drawing added again adds its pages but not its name a second time.
        if (!Docs.Contains(docName)) Docs.Add(docName);
    }

    public bool Finished => pdf == null;

    /// <summary>Đóng tệp, chép tệp tạm ra đích, xoá tệp tạm. null = được; khác null = thông báo.</summary>
    public string SaveAs(string dest) {
        try {
            // The document is closed before the stream, and the stream before the copy, so the
            // copied file holds the whole PDF. A second SaveAs after this only copies again.
            if (pdf != null) { pdf.Close(); pdf.Dispose(); pdf = null; fs.Dispose(); DropFaces(); }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest)));
            File.Copy(FilePath, dest, true);
            // A temp file that can't be deleted doesn't fail a save that already copied.
            try { File.Delete(FilePath); } catch { }
            return null;
        } catch (Exception ex) {
            return "Không ghi được " + dest + " (tệp đang mở trong trình xem PDF?): " + ex.Message;
        }
    }

    public void Dispose() {
        // Each step is guarded on its own so one failure doesn't leave the temp file or faces
        // behind.
        try { pdf?.Dispose(); } catch { }
        try { fs.Dispose(); } catch { }
        DropFaces();
        try { File.Delete(FilePath); } catch { }
    }
    /// <summary>Giải phóng mọi PdfFaces đã giữ và xoá danh sách.</summary>
    void DropFaces() {
        foreach (var f in faces) f.Dispose();
        faces.Clear();
    }
    public override string ToString() => Pages + " trang từ " + Docs.Count + " bản vẽ (" + string.Join(", ", Docs) + ")";
}
