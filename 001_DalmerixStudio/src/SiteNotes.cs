using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables.Collections;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Ghi chú công trường. Mỗi ghi chú là một bộ thực thể cùng <see cref="App"/> và cùng ID:
/// vòng tròn + nhãn số + đường chỉ + text. Ảnh chụp tại hiện trường LƯU NGOÀI bản vẽ, trên bản vẽ
/// chỉ lưu TÊN ảnh. Xuất/nhập gói zip và báo cáo hiện trường PDF.</summary>
public static class SiteNotes
{
    public const string App = "LORLEFEN_GHICHUCT";
    public const string Layer = "LORLEFEN-GHICHU-CT";
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    public sealed class Note
    {
        public string Id = Guid.NewGuid().ToString("N");
        public int No;
        public string Text = "";
        public string When = "";
        public string Who = "";
        public string Photo = "";   // TÊN ảnh (file cùng tên nằm trong thư mục ảnh); "" = chưa có ảnh
        public bool Done;
        public double X, Y;                                    // điểm chỉ tới — WCS
        public List<Entity> Ents = new();                      // bộ thực thể đang có trong bản vẽ
    }

    /// <summary>Thư mục chứa ảnh của bản vẽ. Bản vẽ đã lưu và <see cref="RootFirst"/> = false → cạnh bản vẽ
    /// (&lt;tên bản vẽ&gt;_GhiChu); còn lại → <see cref="RootDir"/>, biến môi trường LORLEFEN_GHICHU_DIR hoặc
    /// Documents\Lorlefen\GhiChu, cộng tên bản vẽ (tên file hoặc tiêu đề).</summary>
    public static string PhotoDir(ACadSharp.CadDocument doc, string title)
    {
        string path = null;
        // PathOf is allowed to throw, for example for a drawing that has not been saved. A failure
        // counts as "not saved", and the title is used instead.
        try { path = DalmerixCad.PathOf(doc); } catch { }
        var name = SafeName(!string.IsNullOrEmpty(path)
            ? Path.GetFileNameWithoutExtension(path) : title);
        // The folder beside the drawing is used only when the file really exists on disk.
        // Otherwise the photos fall through to the root tree.
        if (!RootFirst && !string.IsNullOrEmpty(path) && File.Exists(path))
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), name + "_GhiChu");
        // A RootDir that is set but blank falls through to the default folder, not to the
        // environment variable.
        var root = RootDir
                   ?? Environment.GetEnvironmentVariable("LORLEFEN_GHICHU_DIR");
        if (string.IsNullOrWhiteSpace(root))
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Lorlefen", "GhiChu");
        return Path.Combine(root, name);
    }

    /// <summary>Cây thư mục ghi chú (chưa gồm tên bản vẽ); null = dùng biến môi trường hoặc mặc định.</summary>
    public static string RootDir;
    /// <summary>true = luôn dùng cây thư mục ghi chú, kể cả khi bản vẽ đã lưu.
    /// false = cạnh bản vẽ nếu bản vẽ đã lưu.</summary>
    public static bool RootFirst;

    /// <summary>Đường dẫn đầy đủ của file <paramref name="name"/> trong <paramref name="dir"/>;
    /// null nếu đường dẫn ra ngoài thư mục đó.</summary>
    static string InDir(string dir, string name)
    {
        var baseFull = Path.GetFullPath(dir);
        var full = Path.GetFullPath(Path.Combine(baseFull, name));
        // A separator is added before the prefix check so that a sibling folder such as
        // "X_GhiChu2" does not pass as being inside "X_GhiChu". The comparison is ordinal, so it
        // is case-sensitive even on case-insensitive file systems.
        var prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        // A name containing ".." or an absolute path that leads out of dir gives null. Callers
        // treat null as "no photo".
        return full.StartsWith(prefix, StringComparison.Ordinal) ? full : null;
    }

    static string SafeName(string s)
    {
        // An empty or blank name becomes "BanVe", so unsaved drawings with no title all share one
        // photo folder.
        s = string.IsNullOrWhiteSpace(s) ? "BanVe" : s.Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    public static bool IsNote(Entity e) => e != null && Kx.Has(e, App);

    static Note Read(Entity e)
    {
        var v = Kx.Values(e, App).ToList();
        // Tags with a version other than "v1", or with fewer than 9 values, are skipped, so IsNote
        // can be true while All and Of pass over the entity.
        if (v.Count < 9 || Convert.ToString(v[0], IC) != "v1") return null;
        string S(int i) => Convert.ToString(v[i], IC) ?? "";
        // A number that does not parse becomes 0 instead of throwing. No is cut toward zero, so
        // "2.9" reads as 2.
        double Df(int i) => double.TryParse(S(i), NumberStyles.Float, IC, out var x) ? x : 0;
        return new Note
        {
            Id = S(1), No = (int)Df(2), When = S(3), Who = S(4), Photo = S(5),
            Done = S(6) == "1", X = Df(7), Y = Df(8), Text = string.Concat(Enumerable.Range(9, Math.Max(0, v.Count - 9)).Select(S)),
        };
    }

    static void Tag(Entity e, Note n)
    {
        // Every entity of a note carries the same tag list: "v1", Id, No, When, Who, Photo, Done,
        // X, Y, and then the text in 80-character pieces from index 9 on. Read relies on this
        // order, and Export/Import use their own order in notes.txt.
        var vals = new List<object> { "v1", n.Id, n.No.ToString(IC), Cut(n.When), Cut(n.Who), Cut(n.Photo), n.Done ? "1" : "0",
            n.X.ToString("R", IC), n.Y.ToString("R", IC) };
        var nguyen = n.Text ?? "";
        // The text is split into 80-character pieces instead of being cut, so Read can rebuild it
        // whole by joining items 9 and up. For example, a 170-character text is stored as pieces
        // of 80, 80 and 10.
        for (int i = 0; i < nguyen.Length; i += 80) vals.Add(nguyen.Substring(i, Math.Min(80, nguyen.Length - i)));
        Kx.Set(e, App, vals.ToArray());
    }

    static string Cut(string s)
    {
        s = s ?? "";
        // When, Who and Photo are cut to 80 characters each. A longer photo name is saved
        // shortened, so PhotoPath will then not find its file.
        return s.Length <= 80 ? s : s.Substring(0, 80);
    }

    public static List<Note> All(CadDocument doc)
    {
        var byId = new Dictionary<string, Note>();
        foreach (var e in doc.Entities)
        {
            if (!IsNote(e)) continue;
            var n = Read(e); if (n == null) continue;
            // All entities that share an Id are grouped into the Note read from the first of them.
            // Tag values on the later entities are not compared against it.
            if (!byId.TryGetValue(n.Id, out var first)) byId[n.Id] = first = n;
            first.Ents.Add(e);
        }
        // OrderBy is stable, so notes with equal No keep the order in which they appear in
        // doc.Entities.
        return byId.Values.OrderBy(n => n.No).ToList();
    }

    /// <summary>Ghi chú chứa thực thể đang chọn (null = không phải ghi chú công trường).</summary>
    public static Note Of(CadDocument doc, Entity e)
    {
        var n = IsNote(e) ? Read(e) : null;
        return n == null ? null : All(doc).FirstOrDefault(q => q.Id == n.Id);
    }

    public static int NextNo(CadDocument doc)
    {
        var all = All(doc);
        // The next number is one past the highest, not the first free gap. With notes 1 and 5 the
        // result is 6.
        return all.Count == 0 ? 1 : all.Max(n => n.No) + 1;
    }

    /// <summary>Bộ thực thể của một ghi chú: vòng tròn + nhãn số + đường chỉ + text —
    /// mọi thực thể cùng <see cref="App"/>. S = hệ số tỉ lệ.</summary>
    public static List<Entity> Make(CadDocument doc, Note n, double S)
    {
        var layer = KtWalls.EnsureLayer(doc, Layer);
        var red = new Color((short)(n.Done ? 3 : 1));   // 1 đỏ = chưa xử lý; 3 xanh lá = đã xử lý
        var r = 3.5 * S;        // bán kính vòng chỉ số
        var H = 3.0 * S;        // chữ cao của nhãn số
        // The leader runs from the circle edge at 45° (0.7071 ≈ cos 45°) to a point 2r right and
        // 2r up. With S = 1, r = 3.5, so the text starts at (X+7.5, Y+7).
        var ox = n.X + 2 * r; var oy = n.Y + 2 * r;   // đường chỉ 45° lên-phải
        doc.TextStyles.TryGetValue("KT-TEXT", out ACadSharp.Tables.TextStyle style);
        if (style == null) doc.TextStyles.TryGetValue("Standard", out style);
        var list = new List<Entity>
        {
            new Circle { Center = new XYZ(n.X, n.Y, 0), Radius = r, Layer = layer, Color = red, LineWeight = LineWeightType.W35 },
        };
        var label = new MText { InsertPoint = new XYZ(n.X, n.Y, 0), Height = H, Value = n.No.ToString(IC), Layer = layer, Color = red,
            AttachmentPoint = AttachmentPointType.MiddleCenter };
        if (style != null) label.Style = style;
        list.Add(label);
        list.Add(new Line { StartPoint = new XYZ(n.X + r * 0.7071, n.Y + r * 0.7071, 0), EndPoint = new XYZ(ox, oy, 0), Layer = layer, Color = red });
        // Text GÓC DƯỚI-TRÁI đặt tại đầu đường chỉ: nội dung mở sang phải / lên trên.
        var body = new MText { InsertPoint = new XYZ(ox + 0.5 * S, oy, 0), Height = 2.5 * S,
            Value = $"{(n.Text ?? "").Replace("\r", "").Replace("\n", "\\P")}{(n.Done ? "\\P[ĐÃ XỬ LÝ]" : "")}{(string.IsNullOrEmpty(n.Photo) ? "" : "\\P(ảnh: " + n.Photo + ")")}", Layer = layer, Color = red,
            RectangleWidth = 60 * S, AttachmentPoint = AttachmentPointType.BottomLeft,
            LineSpacingStyle = LineSpacingStyleType.AtLeast, LineSpacing = 1.0 };
        if (style != null) body.Style = style;
        list.Add(body);
        // Every entity is tagged, not just one, so selecting any part of the note lets Of find the
        // whole set.
        foreach (var en in list) Tag(en, n);
        return list;
    }

    /// <summary>Chép ảnh vào thư mục ảnh bản vẽ với tên GC&lt;số&gt;_&lt;thời điểm&gt;; trả về TÊN ảnh
    /// ("" = không có ảnh nguồn). File trùng tên bị ghi đè.</summary>
    public static string StorePhoto(CadDocument doc, string title, int no, string src)
    {
        if (string.IsNullOrWhiteSpace(src) || !File.Exists(src)) return "";
        var dir = PhotoDir(doc, title);
        Directory.CreateDirectory(dir);
        var ext = Path.GetExtension(src); if (string.IsNullOrEmpty(ext)) ext = ".jpg";
        // The name has second resolution, so two photos stored for the same number within one
        // second get the same name, and the second copy overwrites the first.
        var name = "GC" + no.ToString("000", IC) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", IC) + ext.ToLowerInvariant();
        File.Copy(src, Path.Combine(dir, name), true);
        return name;
    }

    /// <summary>Đường dẫn đầy đủ tới ảnh của một ghi chú (null = không có / không tìm thấy file).</summary>
    public static string PhotoPath(ACadSharp.CadDocument doc, string title, Note n)
    {
        if (n == null || string.IsNullOrEmpty(n.Photo)) return null;
        var p = InDir(PhotoDir(doc, title), n.Photo);
        return p != null && File.Exists(p) ? p : null;
    }

    public static Note Add(CadEditor ed, double x, double y, string text, string photoSrc, string who, double S)
    {
        var n = new Note { No = NextNo(ed.Doc), X = x, Y = y, Text = text ?? "", When = DateTime.Now.ToString("dd/MM/yyyy HH:mm", IC), Who = who ?? "" };
        n.Photo = StorePhoto(ed.Doc, ed.Cs.Scene.Title, n.No, photoSrc);
        var ents = Make(ed.Doc, n, S);
        using (LorlefenLic.Free()) ed.AddEntities(ents, $"Ghi chú công trường {n.No}");
        n.Ents = ents;
        return n;
    }

    /// <summary>Thay bộ thực thể của một ghi chú bằng bộ mới (đổi text/đánh dấu/cỡ chữ).</summary>
    public static void Replace(CadEditor ed, Note n, double S)
    {
        // The old entities are copied before the edit so that removing them does not change the
        // list being used.
        var old = n.Ents.ToList();
        var made = Make(ed.Doc, n, S);
        using (LorlefenLic.Free())
        {
            ed.Begin($"Sửa ghi chú công trường {n.No}");
            try
            {
                if (old.Count > 0) ed.Delete(old);
                ed.AddEntities(made, "Ghi chú");
            }
            finally { ed.End(); }
        }
        n.Ents = made;
    }

    // ---------- gói ghi chú (zip) ----------
    static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "");
    static string Unesc(string s)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < (s ?? "").Length; i++)
        {
            char c = s[i];
            // A backslash at the very end of the string is kept as it is. An unknown code such as
            // \x gives just "x".
            if (c == '\\' && i + 1 < s.Length) { char d = s[++i]; sb.Append(d == 't' ? '\t' : d == 'n' ? '\n' : d); }
            else sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>Xuất gói: notes.txt (dòng đầu + mỗi ghi chú 1 dòng) + anh/&lt;tên&gt; lấy từ thư mục ảnh bản vẽ.</summary>
    public static int Export(CadDocument doc, string title, string zip)
    {
        var notes = All(doc);
        // ZipArchiveMode.Create needs a new file, so any earlier package is deleted first.
        if (File.Exists(zip)) File.Delete(zip);
        using (var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        {
            var sb = new System.Text.StringBuilder("DCADCT\tv1\t" + Esc(title) + "\n");
            foreach (var n in notes)
                sb.Append(string.Join("\t", Esc(n.Id), n.No.ToString(IC), Esc(n.Text), Esc(n.When), Esc(n.Who), Esc(n.Photo),
                    n.Done ? "1" : "0", n.X.ToString("R", IC), n.Y.ToString("R", IC)) + "\n");
            using (var w = new StreamWriter(z.CreateEntry("notes.txt").Open(), new System.Text.UTF8Encoding(false))) w.Write(sb.ToString());
            foreach (var n in notes)
                if (PhotoPath(doc, title, n) is string p) z.CreateEntryFromFile(p, "anh/" + n.Photo);
        }

        return notes.Count;
    }

    /// <summary>Nhập gói: ghi chú mới => thêm; trùng Id khác nội dung => thay (undo được); trùng hoàn toàn
    /// => bỏ. Số thứ tự trùng/rỗng => đánh số tiếp. Trả về [thêm, thay, bỏ].</summary>
    public static int[] Import(CadEditor ed, string zip, double S, out string srcTitle)
    {
        srcTitle = "";
        var stat = new[] { 0, 0, 0 };
        using var z = System.IO.Compression.ZipFile.OpenRead(zip);
        var mf0 = z.GetEntry("notes.txt") ?? throw new InvalidDataException("không phải gói ghi chú Lorlefen (thiếu notes.txt)");
        string[] lines;
        // Line endings are normalised before the split. A trailing newline gives an empty last
        // line, which the f.Length < 9 check skips.
        using (var r = new StreamReader(mf0.Open(), System.Text.Encoding.UTF8)) lines = r.ReadToEnd().Replace("\r", "").Split('\n');
        var head = lines[0].Split('\t');
        if (head.Length < 2 || head[0] != "DCADCT") throw new InvalidDataException("không phải gói ghi chú Lorlefen");
        if (head.Length > 2) srcTitle = Unesc(head[2]);
        // ToDictionary throws if the drawing already has two notes with the same Id. All groups by
        // Id, so it yields one per Id.
        var have = All(ed.Doc).ToDictionary(n => n.Id);
        var used = new HashSet<int>(have.Values.Select(n => n.No));
        var destPhoto = PhotoDir(ed.Doc, ed.Cs.Scene.Title);
        using (LorlefenLic.Free())
        {
            ed.Begin("Nhập gói ghi chú công trường");
            try
            {
                foreach (var line in lines.Skip(1))
                {
                    var f = line.Split('\t'); if (f.Length < 9) continue;
                    double.TryParse(f[7], NumberStyles.Float, IC, out var gx); double.TryParse(f[8], NumberStyles.Float, IC, out var gy);
                    var n = new Note { Id = Unesc(f[0]), Text = Unesc(f[2]), When = Unesc(f[3]), Who = Unesc(f[4]), Photo = Unesc(f[5]),
                        Done = f[6] == "1", X = gx, Y = gy };
                    int.TryParse(f[1], NumberStyles.Integer, IC, out var no); n.No = no;
                    if (!string.IsNullOrEmpty(n.Photo))
                    {
                        var ae = z.GetEntry("anh/" + n.Photo);
                        // The photo entry's name comes from the package, so it is checked to stay
                        // inside the photo folder. A file that already exists is kept and not
                        // overwritten.
                        var dest = ae != null ? InDir(destPhoto, n.Photo) : null;
                        if (dest != null) { Directory.CreateDirectory(destPhoto); if (!File.Exists(dest)) ae.ExtractToFile(dest); }
                    }
                    if (have.TryGetValue(n.Id, out var ex))
                    {
                        // When and Who are left out of the comparison, so a change in only those
                        // counts as identical and is skipped.
                        if (ex.Text == n.Text && ex.Done == n.Done && Math.Abs(ex.X - n.X) < 1e-6 && Math.Abs(ex.Y - n.Y) < 1e-6 && ex.Photo == n.Photo) stat[2]++;
                        else { n.No = ex.No; n.Ents = ex.Ents; Replace(ed, n, S); stat[1]++; }
                    }
                    else
                    {
                        // A taken or non-positive number is moved to one past the highest used
                        // number, counting numbers already given out in this import.
                        if (n.No <= 0 || used.Contains(n.No)) n.No = Math.Max(1, used.Count == 0 ? 1 : used.Max() + 1);
                        used.Add(n.No);
                        ed.AddEntities(Make(ed.Doc, n, S), $"Ghi chú {n.No}"); stat[0]++;
                    }
                }
            }
            finally { ed.End(); }
        }

        return stat;
    }

    /// <summary>Báo cáo hiện trường PDF: 2 ghi chú/trang — số, người, ngày, nội dung, ảnh, hình cắt bản vẽ và tọa độ điểm chỉ.</summary>
    public static int Pdf(CadEditor ed, string pdf, string title)
    {
        var notes = All(ed.Doc);
        var scene = ed.Cs.Scene;
        float pw = 595.27563f, ph = 841.8898f, m = 42.519688f;
        using var fs = File.Create(pdf);
        using var doc = SKDocument.CreatePdf(fs, Plot.PdfMeta("Báo cáo hiện trường — " + title, 85, "Lorlefen"));
        var face = DimGen.FendafenFace("Arial");
        using var fT = new SKFont(face, 14, 1, 0);
        using var f = new SKFont(face, 10, 1, 0);
        using var fS = new SKFont(face, 9, 1, 0);
        using var pK = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var pG = new SKPaint { Color = new SKColor(90, 90, 90), IsAntialias = true };
        using var pR = new SKPaint { Color = new SKColor(200, 30, 30), IsAntialias = true };
        using var pOk = new SKPaint { Color = new SKColor(20, 140, 60), IsAntialias = true };
        using var pB = new SKPaint { Color = new SKColor(160, 160, 160), Style = SKPaintStyle.Stroke, StrokeWidth = 0.6f, IsAntialias = true };
        int per = 2;
        // Two notes per page, rounded up. At least one page is made, so an empty report still has
        // the heading.
        int pages = Math.Max(1, (notes.Count + per - 1) / per);
        for (int pg = 0; pg < pages; pg++)
        {
            var cv = doc.BeginPage(pw, ph);
            float y = m + 14;
            if (pg == 0)
            {
                cv.DrawText("BÁO CÁO HIỆN TRƯỜNG", m, y, fT, pK); y += 18;
                cv.DrawText($"Bản vẽ: {title} — lập {DateTime.Now.ToString("dd/MM/yyyy HH:mm", IC)}", m, y, f, pG); y += 14;
                cv.DrawText($"{notes.Count} ghi chú: {notes.Count(n => !n.Done)} chưa xử lý, {notes.Count(n => n.Done)} đã xử lý", m, y, f, pG); y += 10;
            }
            else { cv.DrawText($"BÁO CÁO HIỆN TRƯỜNG — {title} (tiếp)", m, y, f, pG); y += 10; }
            cv.DrawLine(m, y, pw - m, y, pB); y += 8;
            foreach (var n in notes.Skip(pg * per).Take(per))
            {
                cv.DrawText($"GHI CHÚ {n.No}" + (n.Done ? " — ĐÃ XỬ LÝ" : " — CHƯA XỬ LÝ"), m, y + 12, fT, n.Done ? pOk : pR);
                cv.DrawText(n.When + (string.IsNullOrEmpty(n.Who) ? "" : " — " + n.Who), m, y + 26, f, pG);
                float ty = y + 42;
                foreach (var line in Wrap(n.Text, f, pw - 2 * m)) { cv.DrawText(line, m, ty, f, pK); ty += 13; }
                // The photo block starts at least 50 points below the heading, even for short
                // text. The size is a 85 × 64 mm box in PDF points.
                float iy = Math.Max(ty + 4, y + 50); float iw = 240.94489f, ih = 181.41733f;   // 85 × 64mm @ 72dpi
                var p = PhotoPath(ed.Doc, title, n);
                if (p != null)
                {
                    try
                    {
                        using var bmp = SKBitmap.Decode(p);
                        if (bmp != null)
                        {
                            // The photo is scaled to fit inside the box while keeping its
                            // proportions, aligned to the top-left.
                            float s0 = Math.Min(iw / bmp.Width, ih / bmp.Height);
                            float dw = bmp.Width * s0, dh = bmp.Height * s0;
                            using var im = SKImage.FromBitmap(bmp);
                            cv.DrawImage(im, new SKRect(m, iy, m + dw, iy + dh));
                        }
                    }
                    catch { /* ảnh hỏng => bỏ qua */ }
                }
                else { cv.DrawRect(m, iy, iw, ih, pB); cv.DrawText("(không có ảnh)", m + 6, iy + 14, fS, pG); }
                // hình cắt quanh ghi chú trên bản vẽ
                float mx = pw - m - iw;
                // The clip keeps the drawing render inside the right-hand box. Save/Restore undoes
                // the clip and the Translate before the next note.
                cv.Save(); cv.ClipRect(new SKRect(mx, iy, mx + iw, iy + ih)); cv.DrawRect(mx, iy, iw, ih, new SKPaint { Color = SKColors.White });
                // A 12000 × 9000 drawing-unit window is fitted to the box. Its centre is offset
                // (+2500, +1500) from the point so the leader and text, which open up and to the
                // right, come into view.
                double VW = 12000, VH = 9000; double k = Math.Min(iw / VW, ih / VH);
                var vxf = new ViewXf { W = iw, H = ih, K = k, Cx = n.X + 2500, Cy = n.Y + 1500 };
                cv.Translate(mx, iy);
                // A render failure leaves the box blank instead of stopping the report.
                try { SceneRenderer.Render(cv, scene, vxf, null, Plot.Style(new PlotOpts()), false, 1d); } catch { }
                cv.Restore(); cv.DrawRect(mx, iy, iw, ih, pB);
                cv.DrawText($"Vị trí trên bản vẽ (x = {n.X.ToString("0", IC)}, y = {n.Y.ToString("0", IC)})", mx, iy + ih + 11, fS, pG);
                y = iy + ih + 24;
                cv.DrawLine(m, y - 8, pw - m, y - 8, pB);
            }

            doc.EndPage();
        }

        doc.Close();
        return notes.Count;
    }

    static IEnumerable<string> Wrap(string s, SKFont f, float w)
    {
        foreach (var para in (s ?? "").Replace("\r", "").Split('\n'))
        {
            var cur = "";
            foreach (var word in para.Split(' '))
            {
                var t = cur.Length == 0 ? word : cur + " " + word;
                // A single word wider than the line is still placed alone on its line, not broken.
                // Runs of spaces give empty words, which are kept.
                if (f.MeasureText(t) > w && cur.Length > 0) { yield return cur; cur = word; } else cur = t;
            }

            yield return cur;
        }
    }
}
