/*
 * Turns the document's 3D model into a scene file. Export picks a writer from the file extension.
 * Gather builds the model with a temporary set of hidden categories, drops hidden and zero-area
 * faces, shifts the model to its XY bounding-box centre and merges triangles into MeshGroups,
 * keyed by textured material or by colour and opacity. Textured groups get a tiling PNG from
 * TileOf and Bake, baked in parallel, and then one of WriteObj, WriteDae, WriteFbx or WriteGlb
 * serialises every group. OBJ, DAE and FBX reference the PNGs in a side folder, while GLB embeds
 * them. A .skp target is first exported as a .dae, then converted by KtSketchUp.DaeToSkp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ACadSharp;

namespace Dalmerix.Studio;

/// <summary>Xuất mô hình 3D sang tệp để dựng cảnh — Collada (.dae), OBJ (.obj), glTF binary (.glb),
/// FBX (.fbx) hoặc SketchUp (.skp): lưới lấy từ <see cref="KtLive3D"/>, gom nhóm theo vật liệu,
/// ảnh vân raster từ mẫu DMat. Mặc định BỎ MÓNG.</summary>
public static class Kt3DExport
{
    /// <summary>
    /// Result of one export, filled by Export and updated by FinishSkp. File is the file the user
    /// ends up with, and TexDir is the side folder of PNGs, null when textures are embedded or none
    /// were written. Warn collects messages from the model build, visibility filtering and
    /// conversion.
    /// </summary>
    public sealed class Report
    {
        public string File, Format, TexDir, Log;
        /// <summary>
        /// Items counts the face items kept by Gather. Triangles and Vertices are counted after
        /// zero-area triangles are dropped and identical vertices are merged in MeshGroup.Add.
        /// </summary>
        public int Triangles, Vertices, Materials, Textures, Items;
        /// <summary>
        /// Holds the size of the main file plus every file in TexDir.
        /// </summary>
        public long Bytes;
        public double ElapsedMilliseconds;
        public readonly List<string> Warn = new();
        /// <summary>
        /// Triangles uses a dot as thousands separator, so 1234567 prints as "1.234.567". Bytes is
        /// divided by 1048576 for MB, so 3145728 bytes shows "3.0 MB".
        /// </summary>
        public string Summary() =>
            Path.GetFileName(File) + " (" + Format + "): " + Triangles.ToString("#,0", IC).Replace(',', '.') + " tam giác, " + Materials + " vật liệu" +
            (Textures > 0 ? ", " + Textures + " ảnh vân" : "") +
            ", " + (Bytes / 1048576.0).ToString("0.0", IC) + " MB, " + (ElapsedMilliseconds / 1000.0).ToString("0.0", IC) + " s";
    }

    /// <summary>Kích thước một ô lặp (mm) + bước lấy mẫu (mm/pixel) của ảnh vân cho một DMat.</summary>
    public static void TileOf(DMat d, out double tu, out double tv, out double res)
    {
        // L and Tt are the repeat period in mm along U and V for each pattern code. A value of 0
        // means no period on that axis, which one() turns into a plain 1200 mm span.
        double L, Tt;
        switch (d.Pat)
        {
            case 1: case 4: case 5: L = d.W; Tt = 2 * d.H; break;
            case 2: case 11: L = d.W; Tt = d.H; break;
            case 15: L = Tt = d.W; break;
            case 3: L = 0; Tt = d.H; break;
            case 8: L = Tt = 2 * d.W; break;
            case 9: L = d.W; Tt = Math.Sqrt(3) * d.W; break;
            case 12: L = Tt = d.W; break;
            case 7: L = d.W; Tt = d.H; break;
            case 10: case 13: case 14: L = Tt = Math.Max(0.5, d.W); break;
            default: L = Tt = 0; break;
        }
        // Resolution in mm per pixel is MinPeriod/40 clamped to 0.5–2. For example, MinPeriod 60
        // gives 1.5 and MinPeriod 200 hits the cap of 2.
        res = Math.Max(0.5, Math.Min(2, d.MinPeriod / 40.0));
        // Codes 3 and 8 are held to at most 1 mm per pixel. Code 7 instead scales with its larger
        // side, so W = 2048 gives 2 mm per pixel and a 1024-pixel image.
        if (d.Pat == 3 || d.Pat == 8) res = Math.Min(res, 1);
        if (d.Pat == 7) res = Math.Max(0.5, Math.Max(d.W, d.H) / 1024.0);
        // Copies the final resolution so the lambda caps spans with the value actually used for
        // baking.
        double res0 = res;
        // p = 250 at res 1 gives round(4.8) = 5 periods = 1250 mm, under the 2048 mm cap. p = 300
        // at res 0.5 gives 1200 mm, but the cap is 1024 mm, so floor(3.41) = 3 periods = 900 mm.
        Func<double, double> one = p => { double v = p > 0 ? p * Math.Max(1, Math.Round(1200 / p)) : 1200; double cap = 2048 * res0; if (v > cap) v = p > 0 ? p * Math.Max(1, Math.Floor(cap / p)) : cap; return v; }; // bội của chu kỳ p gần 1200mm (1200 nếu p=0), không quá 2048 pixel
        tu = one(L); tv = one(Tt);
        // Codes 10, 13 and 14 always get a square tile by copying the U span into V.
        if (d.Pat == 10 || d.Pat == 13 || d.Pat == 14) tv = tu;
        // Code 7 overrides both spans with exactly W by H, one period per tile.
        if (d.Pat == 7) { tu = d.W; tv = d.H; }
    }

    /// <summary>Raster mẫu DMat ra ảnh PNG: mỗi pixel lấy mẫu trên bản sao DMat (bỏ dịch gốc và góc), wrap bật.
    /// Mẫu không thuộc nhóm lặp khít được trộn với các ô kề ở dải mép (Band + Lerp4) để nối liền khi lặp.</summary>
    public static byte[] Bake(DMat d, double tu, double tv, double res, out int nu, out int nv)
    {
        // Pixel counts are span divided by resolution, clamped to 8–2048, so 1250 mm at 1 mm/px
        // gives 1250 pixels. du and dv below then hold the exact mm per pixel left after rounding.
        nu = Math.Max(8, Math.Min(2048, (int)Math.Round(tu / res)));
        nv = Math.Max(8, Math.Min(2048, (int)Math.Round(tv / res)));
        // The clone is zeroed so the DMat shared by the group, and used again for its UVs, keeps
        // its own offset and angle.
        DMat di = d.Clone(null); di.Ox = di.Oy = di.Ang = 0; // bỏ dịch gốc và góc xoay
        // Codes outside these ranges, such as 0, 6, negatives or codes above 15, take the
        // edge-blending path inside the loop.
        bool inline = (di.Pat >= 1 && di.Pat <= 5) || di.Pat == 7 || (di.Pat >= 8 && di.Pat <= 15)
            || di.Pat == 15; // mẫu lặp khít theo ô — không cần trộn mép
        int[] px = new int[nu * nv];
        double du = tu / nu, dv = tv / nv;
        // Wrapping at tu by tv is switched on through the static DMat.SetWrap only while sampling,
        // and the finally switches it off even if a sample throws.
        DMat.SetWrap(tu, tv);
        try
        {
            for (int j = 0; j < nv; j++)
                for (int i = 0; i < nu; i++)
                {
                    // Samples at pixel centres, so i = 0 with du = 1 reads x = 0.5.
                    double x = (i + 0.5) * du, y = tv - (j + 0.5) * dv; // hàng ảnh đầu tiên = y lớn nhất
                    int c = di.SampleUV(x, y);
                    if (!inline)
                    {
                        // Band is non-zero only in the last 15% of the tile toward larger x and
                        // larger y. There the colour is mixed with the samples one tile to the
                        // left, one tile below and diagonally, reaching an even mix at the
                        // boundary so the repeat seam softens.
                        double wu = Band(x / tu), wv = Band(y / tv);
                        if (wu > 0 || wv > 0)
                            c = Lerp4(c, di.SampleUV(x - tu, y), di.SampleUV(x, y - tv), di.SampleUV(x - tu, y - tv), wu, wv);
                    }
                    // Forces full alpha over the 0xRRGGBB colour. On a little-endian host this int
                    // layout gives the B, G, R, A byte order that Bgra8888 expects.
                    px[j * nu + i] = unchecked((int)0xFF000000) | c;
                }
        }
        finally { DMat.SetWrap(0, 0); }
        using var bmp = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(nu, nv, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));
        // The int array is copied straight into the bitmap's pixel memory. The using declarations
        // release the bitmap, image and encoded data on return, after ToArray has copied the PNG
        // bytes.
        System.Runtime.InteropServices.Marshal.Copy(px, 0, bmp.GetPixels(), px.Length);
        using var img = SkiaSharp.SKImage.FromBitmap(bmp);
        using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 92);
        return data.ToArray();
    }

    /// <summary>
    /// For example, t = 0.925 gives s = 0.5 and a weight of 0.25, while t = 1 gives 0.5, so an edge
    /// pixel is never more than half neighbour.
    /// </summary>
    static double Band(double t) // hàm bậc 3: 0 trong lõi (0–0.85), mượt 0→0.5 ở mép
    {
        if (t < 0.85) return 0;
        double s = (t - 0.85) / 0.15; return s * s * (3 - 2 * s) * 0.5;
    }

    /// <summary>Trung bình trọng số 4 ô lặp cho điểm nằm sát mép tile, trọng số theo (wu, wv).</summary>
    static int Lerp4(int c0, int c1, int c2, int c3, double wu, double wv)
    {
        // Bilinear weights that always sum to 1. For example, wu = 0.5 and wv = 0 give w0 = w1 =
        // 0.5, an even mix of c0 and c1.
        double w0 = (1 - wu) * (1 - wv), w1 = wu * (1 - wv), w2 = (1 - wu) * wv, w3 = wu * wv;
        int r = 0;
        // Handles only the bytes at shifts 0, 8 and 16. The top byte of the result stays 0, and
        // Bake ORs in the alpha afterwards.
        for (int sh = 0; sh <= 16; sh += 8)
        {
            double v = ((c0 >> sh) & 0xFF) * w0 + ((c1 >> sh) & 0xFF) * w1 + ((c2 >> sh) & 0xFF) * w2 + ((c3 >> sh) & 0xFF) * w3;
            r |= Math.Max(0, Math.Min(255, (int)Math.Round(v))) << sh;
        }
        return r;
    }

    /// <summary>Tên ASCII: chỉ [A-Z0-9_], tối đa 40 ký tự.</summary>
    static string Ascii(string s)
    {
        var b = new StringBuilder();
        // Norm runs first, and every character that is not A–Z or 0–9 after it becomes an
        // underscore.
        foreach (char ch in Dalmerix.Studio.KtDoors.Norm(s ?? ""))
            b.Append(ch >= 'A' && ch <= 'Z' || ch >= '0' && ch <= '9' ? ch : '_');
        string t = b.ToString();
        while (t.Contains("__")) t = t.Replace("__", "_");
        t = t.Trim('_');
        return t.Length <= 40 ? (t.Length == 0 ? "VL" : t) : t[..40];
    }

    /// <summary>Lưới đã chia nét + gom nhóm (chung cho mọi định dạng). cx/cy: tâm XY của mô hình (mm), đã trừ khỏi toạ độ đỉnh.</summary>
    static List<MeshGroup> Gather(CadDocument doc, bool withMong, Report rep, out double cx, out double cy)
    {
        // KtLive3D.Hidden and Gfx3D.Detail are shared static settings. They are swapped for the
        // export build and restored in the finally, so the caller's own choices come back even
        // when Build throws.
        var saved = new List<string>(KtLive3D.Hidden);
        KtLive3D.Hidden.Clear();
        // Hides MONG unless withMong is set, and always hides every KtDn3D category and LIENKET.
        if (!withMong) KtLive3D.Hidden.Add("MONG");
        foreach (var c in KtDn3D.Cats) KtLive3D.Hidden.Add(c);
        KtLive3D.Hidden.Add("LIENKET");
        int det = Gfx3D.Detail; Gfx3D.Detail = 2; // xuất dùng mô hình đầy đủ
        KtLive3D M;
        try { M = KtLive3D.Build(doc); }
        finally { KtLive3D.Hidden.Clear(); foreach (var c in saved) KtLive3D.Hidden.Add(c); Gfx3D.Detail = det; }
        rep.Warn.AddRange(M.Warn);
        // FilterModel returns how many faces it removed, and a warning is added only when that
        // count is positive.
        int hidden = KtModelVis.FilterModel(doc, M.Model); // đối tượng bị ẩn theo giai đoạn / phương án / nhóm làm việc
        if (hidden > 0) rep.Warn.Add($"Bỏ {hidden} mặt của đối tượng đang ẩn theo giai đoạn / phương án / nhóm làm việc của khung nhìn (GIAIDOAN, PHUONGAN, NHOMLV).");
        // Keeps face items with at least nine coordinates, which is one triangle. The MONG test
        // repeats the hide rule for any such items Build still returned.
        var items = M.Model.Items.Where(it => it.Face && it.P != null && it.P.Length >= 9 && (withMong || it.Cat != "MONG")).ToList();
        rep.Items = items.Count;
        // tâm bbox XY của các mặt được xuất (mm)
        double mx = double.MaxValue, my = double.MaxValue, Mx = double.MinValue, My = double.MinValue;
        foreach (var it in items)
            for (int i = 0; i + 2 < it.P.Length; i += 3)
            { mx = Math.Min(mx, it.P[i]); Mx = Math.Max(Mx, it.P[i]); my = Math.Min(my, it.P[i + 1]); My = Math.Max(My, it.P[i + 1]); }
        // Rounds the centre to whole mm, so X from 1000 to 9000 gives 5000. With no items the
        // centre is 0, which avoids arithmetic on the MaxValue and MinValue sentinels.
        cx = items.Count > 0 ? Math.Round((mx + Mx) / 2) : 0; // mm, chỉ tâm XY (Z giữ nguyên)
        cy = items.Count > 0 ? Math.Round((my + My) / 2) : 0;

        // Gom theo khoá: vật liệu có vân (tên + mã DMat) | màu + độ trong suốt.
        var byKey = new Dictionary<string, MeshGroup>();
        // groups keeps first-seen order, which fixes both the VL numbering and the order of groups
        // in every output file. byKey finds an existing group by key.
        var groups = new List<MeshGroup>();
        foreach (var it in items)
        {
            // A surface is textured only when it is a non-plain DMat and not glass. Glass opacity
            // is the DMat's Alpha when that is below 1, otherwise 0.4.
            bool tex = it.Surf is DMat d && !d.Plain && !it.Glass;
            double alpha = it.Glass ? (it.Surf is DMat dg && dg.Alpha < 1 ? dg.Alpha : 0.4) : 1.0;
            int rgb = tex ? ((DMat)it.Surf).Rgb : (it.C.Red << 16 | it.C.Green << 8 | it.C.Blue);
            // Textured keys use the DMat name plus its full encoding, so one name with different
            // settings yields separate groups. Other keys use colour and opacity to two decimals,
            // such as "C|FF0000|1.00".
            string key = tex ? "T|" + ((DMat)it.Surf).Name + "|" + ((DMat)it.Surf).Encode()
                : "C|" + rgb.ToString("X6") + "|" + alpha.ToString("0.00", IC);
            if (!byKey.TryGetValue(key, out var g))
            {
                g = new MeshGroup { Rgb = rgb, Alpha = alpha, Label = tex ? ((DMat)it.Surf).Name : null };
                if (tex)
                {
                    g.Texture = (DMat)it.Surf;
                    // Only the tile size is needed here, to scale UVs. Export calls TileOf again
                    // on the same DMat for baking, so a UV span of 1 covers exactly one baked
                    // image.
                    Kt3DExport.TileOf(g.Texture, out g.TileWidth, out g.TileHeight, out _);
                }
                byKey[key] = g; groups.Add(g);
            }
            var p = it.P;
            // Each run of nine doubles is one triangle, and any trailing coordinates short of nine
            // are ignored.
            for (int t = 0; t + 8 < p.Length; t += 9) // 3 đỉnh × (x,y,z)
            {
                double ax = p[t], ay = p[t + 1], az = p[t + 2], bx = p[t + 3], by = p[t + 4], bz = p[t + 5], cx0 = p[t + 6], cy0 = p[t + 7], cz = p[t + 8];
                double ux = bx - ax, uy = by - ay, uz = bz - az, vx = cx0 - ax, vy = cy0 - ay, vz = cz - az;
                // The face normal comes from the cross product of edges AB and AC, so the vertex
                // winding decides its sign. Triangles with a normal length under 1e-9 have no area
                // and are skipped.
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                double nl = Math.Sqrt(nx * nx + ny * ny + nz * nz); if (nl < 1e-9) continue;
                nx /= nl; ny /= nl; nz /= nl;
                // UV chiếu theo trục pháp tuyến trội, chia cho kích thước ô lặp
                int dom = Math.Abs(nx) >= Math.Abs(ny) && Math.Abs(nx) >= Math.Abs(nz) ? 0 : Math.Abs(ny) >= Math.Abs(nz) ? 1 : 2;
                var vi = new int[3];
                for (int c = 0; c < 3; c++)
                {
                    double x = p[t + 3 * c], y = p[t + 3 * c + 1], z = p[t + 3 * c + 2];
                    float u = 0, v = 0;
                    // UV is the DMat's planar coordinate in mm divided by the tile size, so su =
                    // 1800 with a 1200 mm tile gives u = 1.5. Untextured groups store 0,0.
                    if (g.Texture != null) { ((DMat)it.Surf).UV(x, y, z, dom, out double su, out double sv); u = (float)(su / g.TileWidth); v = (float)(sv / g.TileHeight); }
                    // Only X and Y are shifted by the centre. Add returns the index of an
                    // identical vertex already in the group when there is one.
                    vi[c] = g.Add(x - cx, y - cy, z, (float)nx, (float)ny, (float)nz, u, v);
                }
                g.Indices.Add(vi[0]); g.Indices.Add(vi[1]); g.Indices.Add(vi[2]);
            }
        }
        // Drops groups whose triangles were all zero-area.
        groups.RemoveAll(g => g.Indices.Count == 0);

        // Đặt tên ASCII duy nhất cho mỗi nhóm
        var used = new HashSet<string>();
        int nTex = 0;
        foreach (var g in groups)
        {
            // Textured groups get running VL01, VL02 and so on, plus the Ascii label. Glass gets
            // KINH_ plus hex plus percent, so 0x88CCFF at 0.4 gives "KINH_88CCFF_40". All other
            // groups get MAU_ plus hex.
            string nm = g.Texture != null ? $"VL{++nTex:00}_{Ascii(g.Label)}" : g.Alpha < 1 ? "KINH_" + g.Rgb.ToString("X6") + "_" + Math.Round(g.Alpha * 100).ToString(IC) : "MAU_" + g.Rgb.ToString("X6");
            // A repeated name gets _2, _3 and so on until it is unused.
            string orig = nm; int k = 2; while (!used.Add(nm)) nm = orig + "_" + (k++);
            // Colour groups have no label, so their label falls back to the generated name.
            g.Name = nm; if (g.Label == null) g.Label = nm;
        }
        return groups;
    }

    /// <summary>
    /// Dispatches on the lower-cased extension. .skp is handed to ExportSkp, and any other unknown
    /// extension throws before the model is built.
    /// </summary>
    public static Report Export(CadDocument doc, string path, bool withMong = false)
    {
        var sw = Stopwatch.StartNew();
        var rep = new Report { File = path };
        string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
        if (ext == ".skp") return ExportSkp(doc, path, withMong);
        if (ext != ".dae" && ext != ".obj" && ext != ".glb" && ext != ".fbx") throw new ArgumentException("Đuôi tệp phải là .dae, .obj, .glb, .fbx hoặc .skp");
        rep.Format = ext == ".dae" ? "Collada" : ext == ".obj" ? "OBJ" : ext == ".fbx" ? "FBX" : "glTF";
        // The centre is discarded because the group positions are already shifted by it.
        var gs = Gather(doc, withMong, rep, out _, out _);
        if (gs.Count == 0) throw new InvalidOperationException("Mô hình 3D trống (chưa có tường / sàn / khối 3D)");

        var texed = gs.Where(g => g.Texture != null).ToList();
        // Each textured group is baked on its own thread and writes only its own Png fields.
        // TileOf is recomputed here because Gather kept only the tile size, not the resolution.
        Parallel.ForEach(texed, g =>
        {
            double btu, btv, bres;
            TileOf(g.Texture, out btu, out btv, out bres);
            g.Png = Bake(g.Texture, btu, btv, bres, out _, out _);
            g.PngName = g.Name + ".png";
        });
        rep.Textures = texed.Count;
        rep.Materials = gs.Count;
        rep.Triangles = gs.Sum(g => g.Indices.Count / 3);
        rep.Vertices = gs.Sum(g => g.Positions.Count / 3);
        // Makes sure the output directory exists before any file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        // The folder name stays relative, and the OBJ, DAE and FBX writers reference each PNG as
        // texDir/PngName next to the output file.
        string texDir = Path.GetFileNameWithoutExtension(path) + "_vatlieu";
        // GLB embeds its PNGs, so no folder is created for it. rep.TexDir stays null also when no
        // group is textured.
        if (ext != ".glb" && texed.Count > 0)
        {
            string full = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), texDir);
            Directory.CreateDirectory(full);
            rep.TexDir = full;
            foreach (var g in texed) File.WriteAllBytes(Path.Combine(full, g.PngName), g.Png);
        }
        if (ext == ".obj") WriteObj(gs, path, texDir);
        else if (ext == ".dae") WriteDae(gs, path, texDir);
        else if (ext == ".fbx") WriteFbx(gs, path, texDir);
        else WriteGlb(gs, path);
        // Counts every file found in TexDir, including any that were already there.
        rep.Bytes = new FileInfo(path).Length + (rep.TexDir != null ? Directory.GetFiles(rep.TexDir).Sum(f => new FileInfo(f).Length) : 0);
        rep.ElapsedMilliseconds = sw.Elapsed.TotalMilliseconds;
        return rep;
    }

    /// <summary>
    /// Formats with up to five decimals in the invariant culture, so 0.5019608 prints as "0.50196"
    /// and 2.0 prints as "2".
    /// </summary>
    static string F(double v) => v.ToString("0.#####", IC);

    // .skp: PrepSkp xuất .dae + ảnh vân; FinishSkp chuyển .dae sang .skp qua KtSketchUp rồi xoá .dae và thư mục ảnh vân.
    static Report ExportSkp(CadDocument doc, string path, bool withMong) => FinishSkp(PrepSkp(doc, path, withMong), path);

    public static Report PrepSkp(CadDocument doc, string path, bool withMong)
    {
        // The intermediate .dae sits beside the target as "<name>_sketchup.dae", so its textures
        // land in "<name>_sketchup_vatlieu".
        string dae = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFileNameWithoutExtension(path) + "_sketchup.dae");
        // The returned report points at the intermediate .dae and its texture folder. FinishSkp
        // must then be called with the same target path.
        var r = Export(doc, dae, withMong);
        r.Format = "SketchUp";
        return r;
    }

    public static Report FinishSkp(Report rep, string path)
    {
        var sw = Stopwatch.StartNew();
        // rep.File must still be the .dae written by PrepSkp.
        string dae = rep.File;
        string log;
        // Thời hạn tăng theo số tam giác.
        string err = KtSketchUp.DaeToSkp(dae, path, 120 + rep.Triangles / 800, out log);
        rep.Log = log;
        if (err != null)
        {
            // Không tạo được .skp: giữ tệp .dae để nhập thủ công vào SketchUp
            rep.Warn.Add("Không tạo được .skp: " + err + " — dùng tệp " + Path.GetFileName(dae) + " (SketchUp: File ▸ Import)");
            // On failure the report keeps TexDir, because the kept .dae still needs its PNGs.
            rep.File = dae; rep.Format = "Collada (cho SketchUp)";
        }
        else
        {
            // On success the intermediate .dae and its folder are removed. Any error while
            // deleting is ignored, so the report still describes the finished .skp.
            try { File.Delete(dae); if (rep.TexDir != null && Directory.Exists(rep.TexDir)) Directory.Delete(rep.TexDir, true); } catch { }
            rep.File = path; rep.TexDir = null;
            // The size now counts only the .skp, since the texture folder is no longer part of the
            // result.
            rep.Bytes = new FileInfo(path).Length;
        }
        // Adds the conversion time to the time already spent in Export.
        rep.ElapsedMilliseconds += sw.Elapsed.TotalMilliseconds;
        return rep;
    }

    /// <summary>FBX 7.4 dạng ASCII: mỗi nhóm vật liệu là một Geometry + Model + Material (kèm Texture/Video nếu có
    /// ảnh vân); pháp tuyến và UV theo đỉnh (ByVertice), toạ độ mm, Z lên.</summary>
    static void WriteFbx(List<MeshGroup> gs, string path, string texDir)
    {
        var sb = new StringBuilder(1 << 20);
        // The id counter gives each group three ids, for geometry, model and material. Textured
        // groups take two more, for texture and video.
        long id = 100000; int nTex = gs.Count(g => g.Texture != null);
        Action<string> L = s => sb.Append(s).Append('\n');
        L("; FBX 7.4.0 project file");
        L("; Lorlefen — mô hình 3D (mm, Z lên)");
        L("");
        L("FBXHeaderExtension:  {");
        L("\tFBXHeaderVersion: 1003");
        L("\tFBXVersion: 7400");
        L("\tCreator: \"Lorlefen\"");
        L("}");
        L("GlobalSettings:  {");
        L("\tVersion: 1000");
        L("\tProperties70:  {");
        // Z is up, front is −Y and X is the coordinate axis. UnitScaleFactor counts centimetres
        // per unit.
        foreach (var pr in new[] { "\"UpAxis\", \"int\", \"Integer\", \"\",2", "\"UpAxisSign\", \"int\", \"Integer\", \"\",1", "\"FrontAxis\", \"int\", \"Integer\", \"\",1", "\"FrontAxisSign\", \"int\", \"Integer\", \"\",-1", "\"CoordAxis\", \"int\", \"Integer\", \"\",0", "\"CoordAxisSign\", \"int\", \"Integer\", \"\",1", "\"UnitScaleFactor\", \"double\", \"Number\", \"\",0.1", "\"OriginalUnitScaleFactor\", \"double\", \"Number\", \"\",0.1" })
            L("\t\tP: " + pr); // 1 đơn vị = 1 mm
        L("\t}");
        L("}");
        L("Definitions:  {");
        L("\tVersion: 100");
        // The count must equal the objects written: 3 per group plus 2 per textured group. For
        // example, 5 groups with 2 textured give 19.
        L("\tCount: " + (gs.Count * 3 + nTex * 2));
        Action<string, int> def = (t, n) => { L("\tObjectType: \"" + t + "\" {"); L("\t\tCount: " + n); L("\t}"); };
        def("Model", gs.Count); def("Geometry", gs.Count); def("Material", gs.Count); if (nTex > 0) { def("Texture", nTex); def("Video", nTex); }
        L("}");
        L("Objects:  {");
        var cns = new List<string>();
        // Replaces double quotes so a name cannot end the quoted FBX string.
        Func<string, string> nm = s => (s ?? "").Replace("\"", "'");
        foreach (var g in gs)
        {
            long gid = ++id, mdl = ++id, mat = ++id;
            L("\tGeometry: " + gid + ", \"Geometry::" + nm(g.Name) + "\", \"Mesh\" {");
            L("\t\tVertices: *" + g.Positions.Count + " {"); L("\t\t\ta: " + string.Join(",", g.Positions.Select(F))); L("\t\t}");
            var pv = new StringBuilder();
            // FBX marks the last index of each polygon with its bitwise complement, −(i+1). For
            // example, triangle 4,5,6 is written as 4,5,-7.
            for (int t = 0; t + 2 < g.Indices.Count; t += 3) { if (t > 0) pv.Append(','); pv.Append(g.Indices[t]).Append(',').Append(g.Indices[t + 1]).Append(',').Append(-(g.Indices[t + 2] + 1)); }
            L("\t\tPolygonVertexIndex: *" + g.Indices.Count + " {"); L("\t\t\ta: " + pv); L("\t\t}");
            L("\t\tGeometryVersion: 124");
            // Normals and UVs are per vertex and line up with Positions by index, since
            // MeshGroup.Add stores all three together.
            L("\t\tLayerElementNormal: 0 {"); L("\t\t\tVersion: 101"); L("\t\t\tName: \"\""); L("\t\t\tMappingInformationType: \"ByVertice\""); L("\t\t\tReferenceInformationType: \"Direct\"");
            L("\t\t\tNormals: *" + g.Normals.Count + " {"); L("\t\t\t\ta: " + string.Join(",", g.Normals.Select(v => F(v)))); L("\t\t\t}"); L("\t\t}");
            if (g.Texture != null)
            {
                L("\t\tLayerElementUV: 0 {"); L("\t\t\tVersion: 101"); L("\t\t\tName: \"UVMap\""); L("\t\t\tMappingInformationType: \"ByVertice\""); L("\t\t\tReferenceInformationType: \"Direct\"");
                L("\t\t\tUV: *" + g.TexCoords.Count + " {"); L("\t\t\t\ta: " + string.Join(",", g.TexCoords.Select(v => F(v)))); L("\t\t\t}"); L("\t\t}");
            }
            // AllSame with the single index 0 makes the whole mesh use the one material connected
            // to its model.
            L("\t\tLayerElementMaterial: 0 {"); L("\t\t\tVersion: 101"); L("\t\t\tName: \"\""); L("\t\t\tMappingInformationType: \"AllSame\""); L("\t\t\tReferenceInformationType: \"IndexToDirect\""); L("\t\t\tMaterials: *1 {"); L("\t\t\t\ta: 0"); L("\t\t\t}"); L("\t\t}");
            L("\t\tLayer: 0 {"); L("\t\t\tVersion: 100");
            foreach (var el in g.Texture != null ? new[] { "LayerElementNormal", "LayerElementMaterial", "LayerElementUV" } : new[] { "LayerElementNormal", "LayerElementMaterial" })
            { L("\t\t\tLayerElement:  {"); L("\t\t\t\tType: \"" + el + "\""); L("\t\t\t\tTypedIndex: 0"); L("\t\t\t}"); }
            L("\t\t}");
            L("\t}");
            L("\tModel: " + mdl + ", \"Model::" + nm(g.Name) + "\", \"Mesh\" {");
            L("\t\tVersion: 232"); L("\t\tProperties70:  {");
            L("\t\t\tP: \"Lcl Translation\", \"Lcl Translation\", \"\", \"A\",0,0,0");
            L("\t\t\tP: \"Lcl Rotation\", \"Lcl Rotation\", \"\", \"A\",0,0,0");
            L("\t\t\tP: \"Lcl Scaling\", \"Lcl Scaling\", \"\", \"A\",1,1,1");
            L("\t\t}");
            L("\t\tShading: T"); L("\t\tCulling: \"CullingOff\"");
            L("\t}");
            // Textured materials get a white diffuse so the texture is not tinted. Other materials
            // take each channel divided by 255.
            double dr = g.Texture != null ? 1 : ((g.Rgb >> 16) & 255) / 255.0, dg2 = g.Texture != null ? 1 : ((g.Rgb >> 8) & 255) / 255.0, db = g.Texture != null ? 1 : (g.Rgb & 255) / 255.0;
            L("\tMaterial: " + mat + ", \"Material::" + nm(g.Name) + "\", \"\" {");
            L("\t\tVersion: 102"); L("\t\tShadingModel: \"phong\""); L("\t\tMultiLayer: 0");
            L("\t\tProperties70:  {");
            L("\t\t\tP: \"DiffuseColor\", \"Color\", \"\", \"A\"," + F(dr) + "," + F(dg2) + "," + F(db));
            L("\t\t\tP: \"Opacity\", \"double\", \"Number\", \"\"," + F(g.Alpha));
            // TransparencyFactor is 1 − alpha, so glass at 0.4 writes 0.6.
            if (g.Alpha < 1) L("\t\t\tP: \"TransparencyFactor\", \"Number\", \"\", \"A\"," + F(1.0 - g.Alpha));
            L("\t\t}");
            L("\t}");
            // Connects the model to the scene root (0), and the geometry and material to the
            // model. Connections are collected here and written after the Objects block.
            cns.Add("C: \"OO\"," + mdl + ",0");
            cns.Add("C: \"OO\"," + gid + "," + mdl);
            cns.Add("C: \"OO\"," + mat + "," + mdl);
            if (g.Texture != null)
            {
                long tx = ++id, vid = ++id;
                // Both the absolute path, with forward slashes, and the relative path point to the
                // PNG that Export wrote into the side folder.
                string rel = texDir + "/" + g.PngName, abs = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), texDir, g.PngName).Replace('\\', '/');
                L("\tTexture: " + tx + ", \"Texture::" + nm(g.Name) + "\", \"\" {");
                L("\t\tType: \"TextureVideoClip\""); L("\t\tVersion: 202"); L("\t\tTextureName: \"Texture::" + nm(g.Name) + "\""); L("\t\tMedia: \"Video::" + nm(g.Name) + "\"");
                L("\t\tFileName: \"" + abs + "\""); L("\t\tRelativeFilename: \"" + rel + "\"");
                L("\t}");
                L("\tVideo: " + vid + ", \"Video::" + nm(g.Name) + "\", \"Clip\" {");
                L("\t\tType: \"Clip\""); L("\t\tFileName: \"" + abs + "\""); L("\t\tRelativeFilename: \"" + rel + "\"");
                L("\t}");
                // OP binds the texture to the material's DiffuseColor property, and the video is
                // connected to the texture.
                cns.Add("C: \"OP\"," + tx + "," + mat + ", \"DiffuseColor\"");
                cns.Add("C: \"OO\"," + vid + "," + tx);
            }
        }
        L("}");
        L("Connections:  {");
        foreach (var c in cns) L("\t" + c);
        L("}");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Prints the shortest round-trip text of the float value. The GLB min/max then match exactly
    /// the floats written to the buffer.
    /// </summary>
    static string FR(double v) => ((float)v).ToString("R", IC);
    /// <summary>
    /// Turns 0xRRGGBB into three 0–1 values, so 0xFF8000 gives "1 0.50196 0".
    /// </summary>
    static string C3(int rgb) => F(((rgb >> 16) & 255) / 255.0) + " " + F(((rgb >> 8) & 255) / 255.0) + " " + F((rgb & 255) / 255.0);

    // ───── OBJ + MTL ─────
    static void WriteObj(List<MeshGroup> gs, string path, string texDir)
    {
        // The MTL file takes the OBJ's base name and directory, and mtllib names it without a
        // path.
        string mtl = Path.ChangeExtension(path, ".mtl");
        using (var s = new StreamWriter(mtl, false, new UTF8Encoding(false)))
        {
            s.WriteLine("# Lorlefen — vật liệu (Kd màu, map_Kd ảnh vân, d độ đục)");
            foreach (var g in gs)
            {
                s.WriteLine(); s.WriteLine("newmtl " + g.Name);
                s.WriteLine("Ka 0 0 0");
                // Textured materials use a white Kd and rely on map_Kd for colour.
                s.WriteLine("Kd " + (g.Texture != null ? "1 1 1" : C3(g.Rgb)));
                s.WriteLine("Ks 0.04 0.04 0.04");
                s.WriteLine("Ns 12");
                s.WriteLine("illum 2");
                // Writes both d and its inverse Tr, so alpha 0.4 gives d 0.4 and Tr 0.6.
                if (g.Alpha < 1) { s.WriteLine("d " + F(g.Alpha)); s.WriteLine("Tr " + F(1 - g.Alpha)); }
                if (g.Texture != null) s.WriteLine("map_Kd " + texDir + "/" + g.PngName);
            }
        }
        using var wr = new StreamWriter(path, false, new UTF8Encoding(false), 1 << 20);
        wr.WriteLine("# Lorlefen — mô hình 3D (mét, Y lên); vật liệu: " + Path.GetFileName(mtl));
        wr.WriteLine("mtllib " + Path.GetFileName(mtl));
        // quy đổi Z-up → Y-up; đỉnh/pháp tuyến/UV gộp chung cho cả tệp
        var vmap = new Dictionary<(long, long, long), int>();
        // Merges across all groups: positions are keyed to 0.0001 m (0.1 mm), normals to 0.001 and
        // UVs to 0.00001. The printed values are the rounded keys, and new indices are Count + 1
        // because OBJ counts from 1.
        var nmap = new Dictionary<(int, int, int), int>();
        var tmap = new Dictionary<(int, int), int>();
        var sb = new StringBuilder();
        foreach (var g in gs)
        {
            int n = g.Positions.Count / 3;
            var vi = new int[n]; var ti = new int[n]; var ni = new int[n];
            for (int i = 0; i < n; i++)
            {
                // Converts millimetres with Z up into metres with Y up as (x, z, −y), so (1000,
                // 2000, 3000) mm becomes (1, 3, −2).
                double ox = g.Positions[3 * i] / 1000.0, oy = g.Positions[3 * i + 2] / 1000.0, oz = -g.Positions[3 * i + 1] / 1000.0;
                var qk = ((long)Math.Round(ox * 10000), (long)Math.Round(oy * 10000), (long)Math.Round(oz * 10000)); // 0.1mm
                if (!vmap.TryGetValue(qk, out int vidx)) { vidx = vmap.Count + 1; vmap[qk] = vidx; wr.WriteLine("v " + F(qk.Item1 / 10000.0) + " " + F(qk.Item2 / 10000.0) + " " + F(qk.Item3 / 10000.0)); }
                vi[i] = vidx;
                // Normals get the same axis swap as positions.
                var nk = ((int)Math.Round(g.Normals[3 * i] * 1000f), (int)Math.Round(g.Normals[3 * i + 2] * 1000f), (int)Math.Round(-g.Normals[3 * i + 1] * 1000f));
                if (!nmap.TryGetValue(nk, out int ni0)) { ni0 = nmap.Count + 1; nmap[nk] = ni0; wr.WriteLine("vn " + F(nk.Item1 / 1000.0) + " " + F(nk.Item2 / 1000.0) + " " + F(nk.Item3 / 1000.0)); }
                ni[i] = ni0;
                if (g.Texture != null)
                {
                    var tk = ((int)Math.Round(g.TexCoords[2 * i] * 100000.0), (int)Math.Round(g.TexCoords[2 * i + 1] * 100000.0));
                    if (!tmap.TryGetValue(tk, out int ti0)) { ti0 = tmap.Count + 1; tmap[tk] = ti0; wr.WriteLine("vt " + F(tk.Item1 / 100000.0) + " " + F(tk.Item2 / 100000.0)); }
                    ti[i] = ti0;
                }
            }
            // Face lines are buffered and written after all v, vn and vt lines of every group. vi,
            // ti and ni map this group's local indices to the file-wide ones.
            sb.Append("g ").Append(g.Name).Append('\n').Append("usemtl ").Append(g.Name).Append('\n');
            for (int t = 0; t + 2 < g.Indices.Count; t += 3)
            {
                sb.Append('f');
                for (int c = 0; c < 3; c++)
                {
                    int k = g.Indices[t + c];
                    // An untextured corner is written as "v//vn", and a textured one as "v/vt/vn".
                    sb.Append(' ').Append(vi[k]).Append('/');
                    if (g.Texture != null) sb.Append(ti[k]);
                    sb.Append('/').Append(ni[k]);
                }
                sb.Append('\n');
            }
        }
        wr.Write(sb.ToString());
    }

    // ───── COLLADA 1.4.1 ─────
    static void WriteDae(List<MeshGroup> gs, string path, string texDir)
    {
        var sb = new StringBuilder(1 << 20);
        // One UTC timestamp serves as both created and modified.
        string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", IC);
        // Group names from Gather contain only letters, digits and underscores and go in
        // unescaped. Only the texture path passes through SecurityElement.Escape.
        Func<string, string> esc = s => System.Security.SecurityElement.Escape(s ?? "");
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<COLLADA xmlns=\"http://www.collada.org/2005/11/COLLADASchema\" version=\"1.4.1\">\n");
        // Declares metres with Z up, and the positions below are divided by 1000 without changing
        // axes.
        sb.Append("  <asset><contributor><authoring_tool>Lorlefen</authoring_tool></contributor><created>").Append(now).Append("</created><modified>").Append(now).Append("</modified><unit name=\"meter\" meter=\"1\"/><up_axis>Z_UP</up_axis></asset>\n");
        sb.Append("  <library_images>\n");
        // Every id uses the group index k: img, fx, mat, geo and node. Image ids therefore skip
        // untextured groups.
        for (int k = 0; k < gs.Count; k++) if (gs[k].Texture != null)
                sb.Append("    <image id=\"img").Append(k).Append("\" name=\"").Append(gs[k].Name).Append("\"><init_from>").Append(esc(texDir + "/" + gs[k].PngName)).Append("</init_from></image>\n");
        sb.Append("  </library_images>\n  <library_effects>\n");
        for (int k = 0; k < gs.Count; k++)
        {
            var g = gs[k];
            sb.Append("    <effect id=\"fx").Append(k).Append("\"><profile_COMMON>");
            // The effect chains image, surface and sampler2D, and the diffuse texture refers to
            // the sampler.
            if (g.Texture != null) sb.Append("<newparam sid=\"surf").Append(k).Append("\"><surface type=\"2D\"><init_from>img").Append(k).Append("</init_from></surface></newparam>")
                    .Append("<newparam sid=\"samp").Append(k).Append("\"><sampler2D><source>surf").Append(k).Append("</source></sampler2D></newparam>");
            sb.Append("<technique sid=\"common\"><lambert><diffuse>");
            if (g.Texture != null) sb.Append("<texture texture=\"samp").Append(k).Append("\" texcoord=\"UVSET0\"/>");
            else sb.Append("<color>").Append(C3(g.Rgb)).Append(" 1</color>");
            sb.Append("</diffuse>");
            // A_ONE with white and the group alpha as transparency, so glass at 0.4 writes 0.4.
            if (g.Alpha < 1) sb.Append("<transparent opaque=\"A_ONE\"><color>1 1 1 1</color></transparent><transparency><float>").Append(F(g.Alpha)).Append("</float></transparency>");
            sb.Append("</lambert></technique></profile_COMMON><extra><technique profile=\"GOOGLEEARTH\"><double_sided>1</double_sided></technique></extra></effect>\n");
        }
        sb.Append("  </library_effects>\n  <library_materials>\n");
        for (int k = 0; k < gs.Count; k++) sb.Append("    <material id=\"mat").Append(k).Append("\" name=\"").Append(gs[k].Name).Append("\"><instance_effect url=\"#fx").Append(k).Append("\"/></material>\n");
        sb.Append("  </library_materials>\n  <library_geometries>\n");
        for (int k = 0; k < gs.Count; k++)
        {
            var g = gs[k];
            int nv = g.Positions.Count / 3, nt = g.Indices.Count / 3; string gid = "geo" + k;
            sb.Append("    <geometry id=\"").Append(gid).Append("\" name=\"").Append(g.Name).Append("\"><mesh>\n");
            sb.Append("      <source id=\"").Append(gid).Append("-pos\"><float_array id=\"").Append(gid).Append("-pos-a\" count=\"").Append(nv * 3).Append("\">");
            // Converts mm to metres rounded to four decimals (0.1 mm), so 1234.56 becomes 1.2346.
            for (int i = 0; i < nv * 3; i++) { if (i > 0) sb.Append(' '); sb.Append(F(Math.Round(g.Positions[i] / 1000.0, 4))); }
            sb.Append("</float_array><technique_common><accessor source=\"#").Append(gid).Append("-pos-a\" count=\"").Append(nv).Append("\" stride=\"3\"><param name=\"X\" type=\"float\"/><param name=\"Y\" type=\"float\"/><param name=\"Z\" type=\"float\"/></accessor></technique_common></source>\n");
            sb.Append("      <source id=\"").Append(gid).Append("-nrm\"><float_array id=\"").Append(gid).Append("-nrm-a\" count=\"").Append(nv * 3).Append("\">");
            for (int i = 0; i < nv * 3; i++) { if (i > 0) sb.Append(' '); sb.Append(F(Math.Round(g.Normals[i], 3))); }
            sb.Append("</float_array><technique_common><accessor source=\"#").Append(gid).Append("-nrm-a\" count=\"").Append(nv).Append("\" stride=\"3\"><param name=\"X\" type=\"float\"/><param name=\"Y\" type=\"float\"/><param name=\"Z\" type=\"float\"/></accessor></technique_common></source>\n");
            if (g.Texture != null)
            {
                sb.Append("      <source id=\"").Append(gid).Append("-uv\"><float_array id=\"").Append(gid).Append("-uv-a\" count=\"").Append(nv * 2).Append("\">");
                for (int i = 0; i < nv * 2; i++) { if (i > 0) sb.Append(' '); sb.Append(F(Math.Round(g.TexCoords[i], 5))); }
                sb.Append("</float_array><technique_common><accessor source=\"#").Append(gid).Append("-uv-a\" count=\"").Append(nv).Append("\" stride=\"2\"><param name=\"S\" type=\"float\"/><param name=\"T\" type=\"float\"/></accessor></technique_common></source>\n");
            }
            sb.Append("      <vertices id=\"").Append(gid).Append("-vtx\"><input semantic=\"POSITION\" source=\"#").Append(gid).Append("-pos\"/></vertices>\n");
            // All inputs share offset 0, because MeshGroup.Add already merged position, normal and
            // UV into one index. The symbol m{k} is bound to mat{k} in the scene node below.
            sb.Append("      <triangles material=\"m").Append(k).Append("\" count=\"").Append(nt).Append("\">")
                .Append("<input semantic=\"VERTEX\" source=\"#").Append(gid).Append("-vtx\" offset=\"0\"/>")
                .Append("<input semantic=\"NORMAL\" source=\"#").Append(gid).Append("-nrm\" offset=\"0\"/>");
            if (g.Texture != null) sb.Append("<input semantic=\"TEXCOORD\" source=\"#").Append(gid).Append("-uv\" offset=\"0\" set=\"0\"/>");
            sb.Append("<p>");
            for (int i = 0; i < g.Indices.Count; i++) { if (i > 0) sb.Append(' '); sb.Append(g.Indices[i]); }
            sb.Append("</p></triangles>\n    </mesh></geometry>\n");
        }
        sb.Append("  </library_geometries>\n  <library_visual_scenes><visual_scene id=\"scene\" name=\"Lorlefen\">\n");
        for (int k = 0; k < gs.Count; k++)
        {
            var g = gs[k];
            sb.Append("    <node id=\"node").Append(k).Append("\" name=\"").Append(g.Name).Append("\"><instance_geometry url=\"#geo").Append(k).Append("\"><bind_material><technique_common>")
              .Append("<instance_material symbol=\"m").Append(k).Append("\" target=\"#mat").Append(k).Append("\">");
            // The sampler's texcoord name UVSET0 is bound to TEXCOORD set 0 for textured groups
            // only.
            if (g.Texture != null) sb.Append("<bind_vertex_input semantic=\"UVSET0\" input_semantic=\"TEXCOORD\" input_set=\"0\"/>");
            sb.Append("</instance_material></technique_common></bind_material></instance_geometry></node>\n");
        }
        sb.Append("  </visual_scene></library_visual_scenes>\n  <scene><instance_visual_scene url=\"#scene\"/></scene>\n</COLLADA>\n");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    // ───── glTF 2.0 binary (.glb) — metres, Y-up, ảnh vân embedded ─────
    static double Lin(int c) { double x = c / 255.0; return x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
    /// <summary>
    /// Writes every array into one MemoryStream. JSON bufferViews and accessors are built alongside
    /// it, with running counters whose values are the indices the primitives refer to.
    /// </summary>
    static void WriteGlb(List<MeshGroup> gs, string path)
    {
        var bin = new MemoryStream();
        var bw = new BinaryWriter(bin);
        var views = new StringBuilder(); var accs = new StringBuilder();
        int nViews = 0, nAcc = 0;
        // Appends a bufferView for a range of the buffer and returns its index.
        Func<int, int, int> view = (off, len) => { if (nViews > 0) views.Append(','); views.Append("{\"buffer\":0,\"byteOffset\":").Append(off).Append(",\"byteLength\":").Append(len).Append('}'); return nViews++; };
        // Pads the buffer to a multiple of 4 bytes, so every view starts 4-aligned as the float
        // and uint accessors need.
        Action align = () => { while (bin.Length % 4 != 0) bw.Write((byte)0); };

        var prim = new StringBuilder(); var mats = new StringBuilder(); int nImg = 0;
        var imgs = new StringBuilder(); var samps = new StringBuilder();
        for (int k = 0; k < gs.Count; k++)
        {
            var g = gs[k];
            int n = g.Positions.Count / 3;
            align(); int off = (int)bin.Length;
            var lo = new double[] { 1e30, 1e30, 1e30 };
            var hi = new double[] { -1e30, -1e30, -1e30 };
            for (int i = 0; i < n; i++)
            {
                // Converts to metres with Y up as (x, z, −y), the same swap as OBJ, and tracks min
                // and max as floats.
                float x = (float)(g.Positions[3 * i] / 1000.0), y = (float)(g.Positions[3 * i + 2] / 1000.0), z = (float)(-g.Positions[3 * i + 1] / 1000.0);
                bw.Write(x); bw.Write(y); bw.Write(z);
                lo[0] = Math.Min(lo[0], x); lo[1] = Math.Min(lo[1], y); lo[2] = Math.Min(lo[2], z);
                hi[0] = Math.Max(hi[0], x); hi[1] = Math.Max(hi[1], y); hi[2] = Math.Max(hi[2], z);
            }
            int vp = nAcc; if (nAcc > 0) accs.Append(',');
            // The POSITION accessor carries min and max, which glTF requires for positions.
            accs.Append("{\"bufferView\":").Append(view(off, n * 12)).Append(",\"componentType\":5126,\"count\":").Append(n).Append(",\"type\":\"VEC3\",\"min\":[").Append(FR(lo[0])).Append(',').Append(FR(lo[1])).Append(',').Append(FR(lo[2])).Append("],\"max\":[").Append(FR(hi[0])).Append(',').Append(FR(hi[1])).Append(',').Append(FR(hi[2])).Append("]}"); nAcc++;
            align(); off = (int)bin.Length;
            // Normals get the same axis swap as positions.
            for (int i = 0; i < n; i++) { bw.Write(g.Normals[3 * i]); bw.Write(g.Normals[3 * i + 2]); bw.Write(-g.Normals[3 * i + 1]); }
            int nP = nAcc;
            accs.Append(",{\"bufferView\":").Append(view(off, n * 12)).Append(",\"componentType\":5126,\"count\":").Append(n).Append(",\"type\":\"VEC3\"}"); nAcc++;
            int tP = -1;
            if (g.Texture != null)
            {
                align(); off = (int)bin.Length;
                // For example, v = 0.25 is stored as 0.75.
                for (int i = 0; i < n; i++) { bw.Write(g.TexCoords[2 * i]); bw.Write(1f - g.TexCoords[2 * i + 1]); } // v glTF lộn ngược chiều Lorlefen
                tP = nAcc;
                accs.Append(",{\"bufferView\":").Append(view(off, n * 8)).Append(",\"componentType\":5126,\"count\":").Append(n).Append(",\"type\":\"VEC2\"}"); nAcc++;
            }
            align(); off = (int)bin.Length;
            // Indices are written as 32-bit unsigned values, so no group is limited to 65,536
            // vertices.
            foreach (int i in g.Indices) bw.Write((uint)i);
            int ip = nAcc;
            accs.Append(",{\"bufferView\":").Append(view(off, g.Indices.Count * 4)).Append(",\"componentType\":5125,\"count\":").Append(g.Indices.Count).Append(",\"type\":\"SCALAR\"}"); nAcc++;
            // A single mesh holds one triangle primitive per group, and its material index is the
            // group index k.
            if (k > 0) prim.Append(',');
            prim.Append("{\"attributes\":{\"POSITION\":").Append(vp).Append(",\"NORMAL\":").Append(nP);
            if (tP >= 0) prim.Append(",\"TEXCOORD_0\":").Append(tP);
            prim.Append("},\"indices\":").Append(ip).Append(",\"material\":").Append(k).Append(",\"mode\":4}");
            if (k > 0) mats.Append(',');
            mats.Append("{\"name\":\"").Append(g.Name).Append("\",\"pbrMetallicRoughness\":{");
            if (g.Texture != null)
            {
                align(); off = (int)bin.Length;
                // The PNG bytes go into the same buffer behind their own view.
                bw.Write(g.Png);
                int bv = view(off, g.Png.Length);
                if (nImg > 0) { imgs.Append(','); samps.Append(','); }
                imgs.Append("{\"bufferView\":").Append(bv).Append(",\"mimeType\":\"image/png\",\"name\":\"").Append(g.Name).Append("\"}");
                // The texture index equals the image index nImg, and every texture uses sampler 0.
                samps.Append("{\"sampler\":0,\"source\":").Append(nImg).Append('}');
                mats.Append("\"baseColorTexture\":{\"index\":").Append(nImg).Append("},\"baseColorFactor\":[1,1,1,1]");
                nImg++;
            }
            else mats.Append("\"baseColorFactor\":[").Append(F(Lin((g.Rgb >> 16) & 255))).Append(',').Append(F(Lin((g.Rgb >> 8) & 255))).Append(',').Append(F(Lin(g.Rgb & 255))).Append(',').Append(F(g.Alpha)).Append(']');
            mats.Append(",\"metallicFactor\":0,\"roughnessFactor\":0.85}");
            // BLEND is set only for groups below full opacity.
            if (g.Alpha < 1) mats.Append(",\"alphaMode\":\"BLEND\"");
            mats.Append(",\"doubleSided\":true}");
        }
        // The final pad keeps the BIN chunk length a multiple of 4.
        align();
        // A single node references mesh 0. The shared sampler repeats in both directions.
        string json = "{\"asset\":{\"version\":\"2.0\",\"generator\":\"Lorlefen\"},\"scene\":0,\"scenes\":[{\"name\":\"Lorlefen\",\"nodes\":[0]}],\"nodes\":[{\"name\":\"Lorlefen\",\"mesh\":0}],"
            + "\"meshes\":[{\"name\":\"Lorlefen\",\"primitives\":[" + prim + "]}],"
            + "\"materials\":[" + mats + "],"
            + (nImg > 0 ? "\"images\":[" + imgs + "],\"textures\":[" + samps + "],\"samplers\":[{\"magFilter\":9729,\"minFilter\":9987,\"wrapS\":10497,\"wrapT\":10497}]," : "")
            + "\"accessors\":[" + accs + "],\"bufferViews\":[" + views + "],\"buffers\":[{\"byteLength\":" + bin.Length + "}]}";
        var jb = Encoding.UTF8.GetBytes(json);
        // Rounds the JSON length up to a multiple of 4, so 1001 bytes become 1004.
        int jp = (jb.Length + 3) / 4 * 4;
        var binArr = bin.ToArray();
        using (var fh = new BinaryWriter(File.Create(path)))
        {
            // The GLB header holds the format id, version 2 and total length. The length is the
            // 12-byte header plus two 8-byte chunk headers plus both chunk bodies.
            fh.Write(0x46546C67u); fh.Write(2u); fh.Write(12 + 8 + jp + 8 + binArr.Length);
            // The JSON chunk header holds the padded length and the chunk type, followed by the
            // JSON bytes.
            fh.Write((uint)jp); fh.Write(0x4E4F534Au); fh.Write(jb);
            for (int i = jb.Length; i < jp; i++) fh.Write((byte)0x20); // JSON chunk đệm khoảng trắng
            // The BIN chunk header and body follow the JSON chunk.
            fh.Write((uint)binArr.Length); fh.Write(0x004E4942u); fh.Write(binArr);
        }
    }

    /// <summary>
    /// Used by every number format here, so output uses '.' decimals whatever the system locale.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// One material's triangles. Positions and Normals hold 3 values per vertex and TexCoords holds
    /// 2, all parallel by index. Positions are in mm and centred in XY, and Indices holds 3 per
    /// triangle.
    /// </summary>
    sealed class MeshGroup
    {
        /// <summary>
        /// Gather sets TileWidth and TileHeight in mm, and Export fills Png and PngName for
        /// textured groups only.
        /// </summary>
        public string Name, Label; public int Rgb; public DMat Texture; public double Alpha = 1, TileWidth, TileHeight; public byte[] Png; public string PngName;
        public readonly List<double> Positions = new(); public readonly List<float> Normals = new(), TexCoords = new(); public readonly List<int> Indices = new();
        /// <summary>
        /// Maps a rounded position, normal and UV key to the vertex index already stored.
        /// </summary>
        public readonly Dictionary<(long, long, long, int, int, int, int, int), int> Map = new();
        public int Add(double x, double y, double z, float nx, float ny, float nz, float u, float v)
        {
            // gộp đỉnh theo 0.1mm + pháp tuyến + UV
            var k = ((long)Math.Round(x * 10), (long)Math.Round(y * 10), (long)Math.Round(z * 10), (int)Math.Round(nx * 1000f), (int)Math.Round(ny * 1000f), (int)Math.Round(nz * 1000f), (int)Math.Round(u * 100000f), (int)Math.Round(v * 100000f));
            // Two coplanar triangles sharing an edge produce equal keys and share vertices. At a
            // wall corner the normals differ, so the same point becomes two vertices, and 100.04
            // and 100.01 mm both round to 1000.
            if (Map.TryGetValue(k, out int i)) return i;
            // The new index is the vertex count before appending, and all three lists grow
            // together.
            i = Positions.Count / 3; Positions.Add(x); Positions.Add(y); Positions.Add(z); Normals.Add(nx); Normals.Add(ny); Normals.Add(nz); TexCoords.Add(u); TexCoords.Add(v); Map[k] = i; return i;
        }
    }
}
