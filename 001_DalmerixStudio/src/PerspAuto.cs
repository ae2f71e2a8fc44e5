using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

// HÌNH CHIẾU / BẢN VẼ THEO MÔ HÌNH 3D — cập nhật tự động ảnh phối cảnh
// KT-PHOICANH có thể gồm hai loại ảnh 3D chèn vào:
//   • ảnh MẶT BẰNG / TẦNG (PHOICANH / PHOICANH2 / PCMB / PCMC / PCMD): dựng lại
//     bằng KtPersp3D khi mô hình đổi (SPEC trong XData).
//   • ảnh PHỐI CẢNH MÔ HÌNH (PCCN): dựng lại bằng KtRender3D theo camera trong XData.
// Cờ "lỗi thời" không lưu vào bản vẽ, đi theo undo; chỉ xóa khi cập nhật xong.
public sealed class PinRec
{
    public string H = "", Desc = "", What = "";
    public double[] Sig = Array.Empty<double>();
}

public static class KtPerspAuto
{
    public const string App = "DALMERIX_PHOICANH";
    public const string CamApp = "DALMERIX_PCAM";   // camera ảnh PHỐI CẢNH MÔ HÌNH
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CadEditor, St> st = new();

    private sealed class St
    {
        public bool Stale;
    }

    public sealed class Item
    {
        public RasterImage Img;
        public string File;
        public KtPersp3D.Spec Spec;   // ảnh mặt bằng/tầng
        // Ảnh PHỐI CẢNH MÔ HÌNH (PCCN): Cam = null nghĩa "AUTO".
        // Q (nếu có) là tham số chất lượng dựng (tiền tố "R:" trong XData).
        public KtRender3D.RenderCam Cam;
        public bool IsCam;
        public string Q;
    }

    // tách chuỗi dài thành các đoạn 200 ký tự (đoạn đầu = first)
    public static object[] Chunks(string first, string s)
    {
        var a = new List<object> { first ?? "" };
        if (!string.IsNullOrEmpty(s))
            for (int i = 0; i < s.Length; i += 200) a.Add(s.Substring(i, Math.Min(200, s.Length - i)));
        return a.ToArray();
    }

    // camera ⇄ chuỗi lưu trong XData
    public static string CamSer(KtRender3D.RenderCam rc)
    {
        if (rc == null) return "AUTO";
        static string V(double[] a) => a == null ? "-" : string.Join(",", a.Select(x => x.ToString("R", IC)));
        // Semicolons in the name are replaced by commas, because ';' separates fields and CamParse
        // would otherwise split the name.
        return $"E={V(rc.Eye)};T={V(rc.Target)};D={V(rc.Dir)};F={rc.FovDeg.ToString("R", IC)};O={rc.OrthoH.ToString("R", IC)};A={rc.Aspect.ToString("R", IC)};N=" + ((rc.Name ?? "").Replace(";", ","));
    }
    public static KtRender3D.RenderCam CamParse(string s)
    {
        if (string.IsNullOrEmpty(s) || s == "AUTO") return null;
        var kv = new Dictionary<string, string>();
        foreach (string e in s.Split(';')) { int i = e.IndexOf('='); if (i > 0) kv[e[..i]] = e[(i + 1)..]; }
        double[] V(string k)
        {
            if (!kv.TryGetValue(k, out string s2) || s2 == "-") return null;
            // A malformed number in a vector throws here, while scalars fall back to their
            // defaults.
            return s2.Split(',').Select(x => double.Parse(x, System.Globalization.NumberStyles.Float, IC)).ToArray();
        }
        double D(string k, double dv) => kv.TryGetValue(k, out var s2) && double.TryParse(s2, System.Globalization.NumberStyles.Float, IC, out double v) ? v : dv;
        // A missing target defaults to the origin; Eye and Dir can remain null.
        return new KtRender3D.RenderCam { Eye = V("E"), Target = V("T") ?? new double[] { 0, 0, 0 }, Dir = V("D"), FovDeg = D("F", 50), OrthoH = D("O", 0), Aspect = D("A", 1.5), Name = kv.TryGetValue("N", out var n) ? n : "" };
    }

    internal static string MissingPath(CadDocument doc, string stored)
    {
        string p = XrefCache.NativePath((stored ?? "").Trim().Trim('"'));
        string host = XrefCache.HostPath(doc);
        return Path.IsPathRooted(p) || host == null ? Path.GetFullPath(p) : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(host), p));
    }

    public static List<Item> All(CadDocument doc)
    {
        var r = new List<Item>();
        foreach (RasterImage img in doc.Entities.OfType<RasterImage>())
        {
            if (img.Definition == null) continue;
            string file;
            // When resolving fails, the stored path is rebuilt relative to the host drawing so a
            // missing file still has a target to redraw into.
            try { file = XrefCache.ResolveFile(doc, img.Definition.FileName) ?? MissingPath(doc, img.Definition.FileName); }
            catch { continue; }   // đường dẫn hỏng: bỏ ảnh này, các ảnh khác vẫn chạy tiếp
            if (Kx.Has(img, CamApp))   // ảnh PHỐI CẢNH MÔ HÌNH
            {
                var cv = Kx.Values(img, CamApp);
                string head = Convert.ToString(cv.FirstOrDefault(), IC) ?? "";
                // The first XData value is a header; a quality option is read only when it starts
                // with "R:", and the camera string is the concatenation of all later values.
                r.Add(new Item { Img = img, File = file, IsCam = true, Cam = CamParse(Join(cv, 1)), Q = head.StartsWith("R:") ? head.Substring(2) : null });
            }
            else if (Kx.Has(img, App))   // ảnh mặt bằng/tầng
            {
                var vs = Kx.Values(img, App);
                // At least two values are needed because the first is a header and the spec text
                // starts at index 1; specs that fail to parse are skipped.
                if (vs.Count >= 2) { var sp = KtPersp3D.Spec.Parse(Join(vs, 1)); if (sp != null) r.Add(new Item { Img = img, File = file, Spec = sp }); }
            }
        }
        return r;
    }
    private static string Join(List<object> vs, int from) => string.Concat(vs.Skip(from).Select(v => Convert.ToString(v, IC)));
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    // ─── trạng thái lỗi-thời ──────────────────────────────────────────────
    public static bool IsStale(CadEditor ed) => ed != null && st.TryGetValue(ed, out var s) && s.Stale;
    private static void SetStale(CadEditor ed, bool v)
    {
        var s = st.GetValue(ed, _ => new St());
        if (s.Stale == v) return;
        bool old = s.Stale; s.Stale = v;
        // The marker records both values so undo and redo restore the flag in step with the
        // drawing; calling with an unchanged value adds no marker.
        ed.AddMarker(() => s.Stale = v, () => s.Stale = old);   // thao tác UNDO trả lại trạng thái
    }

    // ─── Follow: đánh dấu lỗi-thời khi model đổi ──────────────────────────
    private static bool Relevant(CadDocument doc, Entity e)
    {
        // Only model-space entities count; entities inside other block definitions are ignored.
        if (e == null || (e.Owner is BlockRecord b && b != doc.ModelSpace)) return false;
        if (e is TextEntity || e is MText || e is Dimension || e is Leader || e is MultiLeader || e is Viewport || e is RasterImage || e is ACadSharp.Entities.TableEntity) return false;
        // Annotations, the images themselves and helper geometry are excluded, so placing or
        // redrawing an image never marks the images stale.
        if (Kx.Has(e, "VNM_VIEW") || Kx.Has(e, App) || Kx.Has(e, "DALMERIX_MH3D") || SiteNotes.IsNote(e)) return false;  // khung nhìn/ảnh phối cảnh/lưới/ghi chú
        string ln = (e.Layer?.Name ?? "").ToUpperInvariant();
        if (ln.StartsWith("DN-") || ln == "DEFPOINTS" || ln == "KT-PHOICANH") return false;
        if (e is Insert ins && ins.Block != null && ins.Block.Name.StartsWith("DALMERIX_DN_NEN_", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }
    public static void Follow(CadEditor ed, HashSet<Entity> touched)
    {
        // Once stale, further edits are skipped, so the note is appended only once until an update
        // clears the flag.
        if (ed == null || touched == null || touched.Count == 0 || IsStale(ed)) return;
        if (!touched.Any(e => Relevant(ed.Doc, e))) return;
        // The note counts every image that can be redrawn, including camera renders, not only the
        // ones affected by the touched entities.
        int n = All(ed.Doc).Count;
        if (n == 0) return;
        SetStale(ed, true);
        ed.AutoNote = (string.IsNullOrEmpty(ed.AutoNote) ? "" : ed.AutoNote + " ") + n + " ảnh phối cảnh chưa theo mô hình mới — PCCN để vẽ lại (In / PDF tự hỏi).";
    }

    // ─── CẬP NHẬT: dựng lại TỪNG ảnh phối cảnh ────────────────────────────
    public static string Update(CadEditor ed)
    {
        var items = All(ed.Doc);
        if (items.Count == 0) return "Không có ảnh phối cảnh vẽ lại được (ảnh dựng trước 2026-11-09: chạy lại PHOICANH / PCMB / PCMC / PCMD một lần).";
        double S = KtDims.Scale(ed.Doc);
        int ok = 0;
        var errs = new List<string>();
        // Positions are captured for every image before any redraw, because each redraw may move
        // or replace the image entity. Height in drawing units is Size.Y pixels times the length
        // of VVector; for example, 300 px with VVector (0, 0.5) gives a top edge 150 units above
        // InsertPoint.
        var plan = items.Select(it => { double h = Math.Sqrt(it.Img.VVector.X * it.Img.VVector.X + it.Img.VVector.Y * it.Img.VVector.Y); return (it, x: it.Img.InsertPoint.X, yTop: it.Img.InsertPoint.Y + it.Img.Size.Y * h, yBot: it.Img.InsertPoint.Y); }).ToList();
        using (var pg = Progress.Begin("Cập nhật ảnh phối cảnh", true))   // hủy được
        {
            ed.Begin("Cập nhật phối cảnh");
            try
            {
                for (int k = 0; k < plan.Count; k++)
                {
                    var a = plan[k];
                    pg.Phase(Path.GetFileName(a.it.File) + " (" + (k + 1) + " / " + plan.Count + ")", (double)k / plan.Count, (double)(k + 1) / plan.Count);
                    string r;
                    // A missing file gives DateTime.MinValue, so any file created during this pass
                    // counts as newer.
                    DateTime t0 = File.Exists(a.it.File) ? File.GetLastWriteTimeUtc(a.it.File) : DateTime.MinValue;
                    try
                    {
                        // Camera renders are anchored at the old bottom edge minus 14·S, while
                        // plan/floor images are anchored at the old top edge.
                        r = a.it.IsCam
                            ? KtRender3D.Perspective(ed, a.it.File, a.x, a.yBot - 14 * S, S, a.it.Cam, a.it.Q != null ? KtRayRender.Opts.Of(a.it.Q) : null)
                            : KtPersp3D.Make(ed, a.it.Spec, a.it.File, a.x, a.yTop, S);
                    }
                    catch (OperationCanceledException) { throw; }   // hủy = dừng toàn bộ, không đếm là lỗi vẽ
                    catch (Exception ex) { r = "lỗi " + ex.Message; }
                    // Success is judged by the file's write time moving past t0, not by the
                    // returned text, so a render that returns normally but writes nothing is still
                    // listed as an error with its message.
                    if (File.Exists(a.it.File) && File.GetLastWriteTimeUtc(a.it.File) > t0) ok++; else errs.Add(Path.GetFileName(a.it.File) + ": " + r);
                }
                // The stale flag is cleared inside the same edit, so undoing the update makes the
                // images stale again.
                SetStale(ed, false);
            }
            catch (OperationCanceledException) when (pg.Cancelled) { ed.AbortOpen(); return "Đã hủy cập nhật phối cảnh — bản vẽ như trước."; }
            finally { if (ed.IsOpen) ed.End(); }
        }
        return "Đã vẽ lại " + ok + " / " + plan.Count + " ảnh phối cảnh theo mô hình hiện tại" + (errs.Count > 0 ? " — " + string.Join("; ", errs) : "") + ".";
    }
}
