/*
 * Converts OBJ, glTF/GLB, Collada, FBX and .skp files into one IfcImport of triangle faces in
 * millimetres, with Z pointing up. Read picks a reader by extension. Each reader parses its format
 * and folds node transforms into world matrices with the shared row-major 4×4 helpers. It then
 * hands every triangle to an Acc, which scales it, reorients it and buckets its vertices by object
 * and material name. Acc.Done turns each bucket into one face item on its product, and Read then
 * adds timing and reports an error when nothing was produced. A .skp file is first converted to a
 * temporary Collada file and read through Dae, while FbxTree and FNode are public so the raw FBX
 * node tree can be read on its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using SkiaSharp;

namespace Dalmerix.Studio
{
    /// <summary>
    /// Nhập mặt 3D nguyên bản cho xem trước: <c>obj</c>, <c>dae</c> (Collada), <c>gltf</c>, <c>glb</c>,
    /// <c>fbx</c> (nhị phân 7.x và ASCII cơ bản), <c>skp</c> (qua SketchUp → Collada). Đổ về cùng
    /// dạng <see cref="IfcImport"/> (mm) như DXF/DWG nên Open/Bounds/BIM dùng chung.
    /// Không bắt được: PBR/texture (OBJ lấy màu Kd của MTL; Collada/glTF lấy màu không kết cấu).
    /// Phép biến đổi scene/node ĐÃ áp vào (file nhiều cây xếp đúng vị trí, không chồng gốc).
    /// </summary>
    public static class KtMeshRead
    {
        /// <summary>
        /// Lower-case extensions with the leading dot, matched by Supported and dispatched by Read.
        /// </summary>
        public static readonly string[] Exts = { ".obj", ".gltf", ".glb", ".dae", ".fbx", ".skp" };

        /// <summary>
        /// The extension is lower-cased before matching, so "MODEL.OBJ" passes; a path with no
        /// extension yields "" and fails.
        /// </summary>
        public static bool Supported(string path) => Exts.Contains((Path.GetExtension(path) ?? "").ToLowerInvariant());

        /// <summary>
        /// unit is millimetres per file unit. A value of 0 or less lets each reader pick its own
        /// default: metres for OBJ and glTF, the asset unit for Collada, UnitScaleFactor for FBX.
        /// Exceptions from a reader are caught and returned as Error.
        /// </summary>
        public static IfcImport Read(string path, double unit = 0)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            IfcImport m;
            try
            {
                switch ((Path.GetExtension(path) ?? "").ToLowerInvariant())
                {
                    case ".obj": m = Obj(path, unit); break;
                    case ".gltf": case ".glb": m = Gltf(path, unit); break;
                    case ".dae": m = Dae(path, unit); break;
                    case ".fbx": m = Fbx(path, unit); break;
                    case ".skp":
                    {
                        // The temporary .dae name hashes the source path together with its
                        // last-write time, so an unchanged .skp reuses an earlier conversion while
                        // an edited one gets a new file.
                        string tmp = Path.Combine(Path.GetTempPath(), "lorlefen_skpin_"
                            + Math.Abs((path + File.GetLastWriteTimeUtc(path).Ticks).GetHashCode()).ToString("X") + ".dae");
                        // Conversion runs only when no cached .dae exists. A failed conversion
                        // returns early with the converter's message and skips the timing and
                        // product checks below.
                        if (!File.Exists(tmp))
                        {
                            string? e = KtSketchUp.SkpToDae(path, tmp, 300, out _);
                            if (e != null) return new IfcImport { Error = "SKP: " + e, Schema = "SKP" };
                        }
                        // Schema is overwritten after Dae has run, so products created inside Dae
                        // keep the Collada schema in their Type.
                        m = Dae(tmp, unit); m.Schema = "SKP (qua SketchUp → Collada)";
                        break;
                    }
                    // Unsupported extensions also return before the timing step, so Ms is not
                    // filled in for them.
                    default: return new IfcImport { Error = "định dạng chưa hỗ trợ" };
                }
            }
            catch (Exception ex) { m = new IfcImport { Error = ex.Message }; }
            // Reached both on success and after a caught exception, so failed reads still report
            // elapsed time.
            m.Ms = sw.Elapsed.TotalMilliseconds;
            m.Entities = m.Products.Count;
            // A file that parses but yields no triangles is still reported as an error.
            if (m.Error == null && m.Products.Count == 0) m.Error = "không có mặt 3D nào";
            return m;
        }

        /// <summary>
        /// Invariant culture, so decimal points parse the same whatever the machine locale.
        /// </summary>
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Fallback colour for faces with no material or no readable diffuse colour.
        /// </summary>
        private static readonly SKColor Gray = new SKColor(200, 200, 196);

        /// <summary>
        /// Collects the triangles of one import: one IfcProd per object name and one float buffer
        /// per object+material pair, while tracking the bounding box and triangle count. Set K, Up
        /// and M.Schema before the first Tri, and call Done once at the end.
        /// </summary>
        private sealed class Acc
        {
            /// <summary>
            /// The result being built; readers set Schema and ToMm on it directly.
            /// </summary>
            public readonly IfcImport M = new IfcImport();
            /// <summary>
            /// Object name → product, so all the materials of one object share a product.
            /// </summary>
            private readonly Dictionary<string, IfcProd> prods = new Dictionary<string, IfcProd>();
            /// <summary>
            /// Keyed by object and material; each list holds x,y,z floats, nine per triangle.
            /// </summary>
            private readonly Dictionary<string, List<float>> buf = new Dictionary<string, List<float>>();
            /// <summary>
            /// For each buffer key: owning product, colour, glass flag and material name, read back
            /// by Done.
            /// </summary>
            private readonly Dictionary<string, Tuple<IfcProd, SKColor, bool, string>> meta = new Dictionary<string, Tuple<IfcProd, SKColor, bool, string>>();
            /// <summary>
            /// Every coordinate is multiplied by this before any axis swap; 1000 turns metres into
            /// millimetres.
            /// </summary>
            public double K = 1; // mm/đơn vị
            public int Up = 2; // 1→Y-lên đổi sang Z-lên, 2→giữ Z-lên

            /// <param name="mat">tên vật liệu (glTF material.name / OBJ usemtl)</param>
            public void Tri(string obj, string mat, SKColor c, bool glass, double[] a, double[] b, double[] d)
            {
                // The \x01 separator keeps pairs like ("ab","c") and ("a","bc") in separate
                // buckets.
                string key = obj + "\x01" + mat;
                List<float> plist;
                // The first triangle for a key creates its buffer and metadata. The colour and
                // glass flag of later triangles with the same key are ignored.
                if (!buf.TryGetValue(key, out plist))
                {
                    IfcProd p;
                    // Product Ids count up from 1 in creation order, and Type copies whatever
                    // Schema is set at that moment.
                    if (!prods.TryGetValue(obj, out p))
                    { p = new IfcProd { Id = prods.Count + 1, Name = obj, Type = M.Schema, Cat = "KHAC", Gid = obj }; prods[obj] = p; M.Products.Add(p); }
                    buf[key] = plist = new List<float>();
                    meta[key] = Tuple.Create(p, c, glass, mat);
                }
                foreach (double[] v in new[] { a, b, d })
                {
                    // Scaling happens before the axis swap, so K applies equally to all three
                    // axes.
                    double xx = v[0] * K, yy = v[1] * K, zz = v[2] * K;
                    // With K = 1 and Up = 1, (1, 2, 3) becomes (1, −3, 2). The old Y becomes
                    // height and the old Z points along −Y, which is a rotation about X, so
                    // handedness is kept.
                    if (Up == 1) { double t = yy; yy = -zz; zz = t; } // Y-lên → Z-lên
                    plist.Add((float)xx); plist.Add((float)yy); plist.Add((float)zz);
                    // The bounding box grows in the final millimetre, Z-up frame, so it matches
                    // the stored floats.
                    if (xx < M.X0) M.X0 = xx; if (xx > M.X1) M.X1 = xx;
                    if (yy < M.Y0) M.Y0 = yy; if (yy > M.Y1) M.Y1 = yy;
                    if (zz < M.Z0) M.Z0 = zz; if (zz > M.Z1) M.Z1 = zz;
                }
                // Counts triangles, not vertices or buffers.
                M.Triangles++;
            }

            /// <summary>
            /// Each object+material buffer becomes one face item on its product; Sub carries the
            /// material name.
            /// </summary>
            public IfcImport Done()
            {
                foreach (var kv in buf)
                {
                    var mm = meta[kv.Key];
                    mm.Item1.Items.Add(new Model3D.Item { Face = true, P = kv.Value.ToArray(), C = mm.Item2, Glass = mm.Item3, Sub = mm.Item4, Outward = false });
                }
                // Drops any product that has no face item before returning.
                M.Products.RemoveAll(p => p.Items.Count == 0);
                return M;
            }
        }

        // ===================================================================== OBJ
        private static IfcImport Obj(string path, double unit)
        {
            // OBJ carries no unit or up axis, so metres and Y-up are assumed unless the caller
            // passes unit.
            var a = new Acc { K = unit > 0 ? unit : 1000, Up = 1 }; // OBJ mặc định tính bằng mét → mm
            a.M.Schema = "OBJ"; a.M.ToMm = a.K;
            // Filled by mtllib lines; each face looks up the current usemtl name here when it is
            // read.
            var mats = new Dictionary<string, Tuple<SKColor, bool>>(StringComparer.Ordinal);
            var verts = new List<double[]>();
            // Until an o or g line appears, faces go under the file name; the current material
            // starts empty.
            string obj = Path.GetFileNameWithoutExtension(path), mat = "";
            string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
            // Lines are streamed one at a time, and the current object, material and vertex list
            // carry across lines.
            foreach (string raw in File.ReadLines(path))
            {
                string ln = raw.Trim();
                if (ln.Length == 0 || ln[0] == '#') continue;
                var p = ln.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                // Keywords other than v, o, g, usemtl, mtllib and f are skipped.
                switch (p[0])
                {
                    case "v":
                        // Only the first three numbers are kept; a fourth is dropped and
                        // unparsable numbers become 0.
                        if (p.Length >= 4) verts.Add(new[] { D(p[1]), D(p[2]), D(p[3]) });
                        break;
                    case "o": case "g":
                        // Names with spaces are rejoined, and the name applies to every later face
                        // until the next o or g.
                        if (p.Length > 1) obj = string.Join(" ", p.Skip(1));
                        break;
                    case "usemtl":
                        mat = p.Length > 1 ? string.Join(" ", p.Skip(1)) : "";
                        break;
                    case "mtllib":
                        // The library path must resolve inside the model's directory. A missing or
                        // rejected file is ignored, and its materials fall back to gray.
                        try { Mtl(Within(dir, string.Join(" ", p.Skip(1))), mats); } catch { }
                        break;
                    case "f":
                    {
                        // Each face token looks like v, v/vt or v/vt/vn; only the part before the
                        // first slash is used.
                        var idx = new List<int>();
                        for (int i = 1; i < p.Length; i++)
                        {
                            string[] q = p[i].Split('/');
                            if (int.TryParse(q[0], NumberStyles.Integer, CI, out int vi))
                            {
                                // Indices are 1-based, and negative ones count back from the
                                // vertices read so far: with 10 vertices, 1 → 0 and −1 → 9.
                                // Indices outside the list are dropped from the face.
                                vi = vi < 0 ? verts.Count + vi : vi - 1;
                                if (vi >= 0 && vi < verts.Count) idx.Add(vi);
                            }
                        }
                        Tuple<SKColor, bool> mt;
                        // A material defined after the faces that use it, or never defined, yields
                        // the gray fallback.
                        if (!mats.TryGetValue(mat, out mt)) mt = Tuple.Create(Gray, false);
                        // n indices give n−2 triangles around the first vertex: the quad 0,1,2,3
                        // becomes (0,1,2) and (0,2,3). Faces with fewer than three valid indices
                        // produce nothing.
                        for (int i = 1; i + 1 < idx.Count; i++) // đa giác lồi Fan
                            a.Tri(obj, mat, mt.Item1, mt.Item2, verts[idx[0]], verts[idx[i]], verts[idx[i + 1]]);
                        break;
                    }
                }
            }
            return a.Done();
        }

        /// <summary>
        /// Records each newmtl name with its Kd colour and whether its opacity is below 0.9. d is
        /// opacity and Tr its complement, so Tr 0.3 gives 0.7, which counts as glass. Whichever of
        /// d or Tr comes last wins, and a repeated name overwrites the earlier entry.
        /// </summary>
        private static void Mtl(string path, Dictionary<string, Tuple<SKColor, bool>> mats)
        {
            if (!File.Exists(path)) return;
            string? cur = null; SKColor c = Gray; double op = 1;
            // The lambda captures cur, c and op by reference, so it stores whichever material is
            // currently open. It runs before each new material and once after the loop.
            var done = new Action(() => { if (cur != null) mats[cur] = Tuple.Create(c, op < 0.9); });
            foreach (string raw in File.ReadLines(path))
            {
                var p = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                // Each new material starts gray and fully opaque, so settings never leak from the
                // previous block.
                if (p[0] == "newmtl") { done(); cur = string.Join(" ", p.Skip(1)); c = Gray; op = 1; }
                else if (p[0] == "Kd" && p.Length >= 4) c = Col(D(p[1]), D(p[2]), D(p[3]));
                else if (p[0] == "d" && p.Length >= 2) op = D(p[1]);
                else if (p[0] == "Tr" && p.Length >= 2) op = 1 - D(p[1]);
            }
            // Without this final call, the last material in the file would be lost.
            done();
        }

        /// <summary>Ghép đường dẫn tương đối vào thư mục mô hình; từ chối nếu nó trỏ ra ngoài thư mục đó.</summary>
        private static string Within(string dir, string rel)
        {
            // Both paths are made absolute, so ".." segments in rel are resolved before the prefix
            // test.
            string baseDir = Path.GetFullPath(dir);
            string full = Path.GetFullPath(Path.Combine(baseDir, rel));
            // The trailing separator stops a sibling such as "/models2" from matching the base
            // "/models".
            string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            // Paths compare case-insensitively on Windows and exactly elsewhere.
            var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Throws instead of returning. OBJ swallows the exception, while glTF lets it reach
            // Read's catch, where it becomes Error.
            if (!full.StartsWith(prefix, cmp)) throw new InvalidDataException("đường dẫn nằm ngoài thư mục mô hình: " + rel);
            return full;
        }

        /// <summary>
        /// Empty or malformed text gives 0 instead of throwing.
        /// </summary>
        private static double D(string s) => double.TryParse(s, NumberStyles.Float, CI, out double d) ? d : 0;
        /// <summary>
        /// Maps 0–1 channels to clamped bytes: 0.5 → 127.5, rounded to even 128; 1.2 → 255; −0.1 →
        /// 0.
        /// </summary>
        private static SKColor Col(double r, double g, double b)
        {
            // Math.Round uses banker's rounding here, so exact halves go to the even byte.
            Func<double, byte> by = x => (byte)Math.Max(0, Math.Min(255, Math.Round(x * 255)));
            return new SKColor(by(r), by(g), by(b));
        }

        // ---- toán ma trận 4×4 hàng-chính ----
        private static double[] I4() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        /// <summary>
        /// Row-major product a·b. Combined with Ap, Mul(parent, local) applies local to a point
        /// first, then parent.
        /// </summary>
        private static double[] Mul(double[] a, double[] b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0; for (int k = 0; k < 4; k++) s += a[i * 4 + k] * b[k * 4 + j];
                    r[i * 4 + j] = s;
                }
            return r;
        }
        /// <summary>
        /// Transforms a point by the upper three rows: m[3], m[7] and m[11] are the translation,
        /// and the bottom row is not used.
        /// </summary>
        private static double[] Ap(double[] m, double x, double y, double z)
            => new[] { m[0] * x + m[1] * y + m[2] * z + m[3], m[4] * x + m[5] * y + m[6] * z + m[7], m[8] * x + m[9] * y + m[10] * z + m[11] };
        /// <summary>
        /// Translation matrix with the offset in the last column, where Ap reads it.
        /// </summary>
        private static double[] T4(double x, double y, double z) { var m = I4(); m[3] = x; m[7] = y; m[11] = z; return m; }
        /// <summary>
        /// Scale on the diagonal; the three factors may differ.
        /// </summary>
        private static double[] S4(double x, double y, double z) { var m = I4(); m[0] = x; m[5] = y; m[10] = z; return m; }
        /// <summary>
        /// Rx, Ry and Rz take degrees, matching the angles stored by Collada and FBX.
        /// </summary>
        private static double[] Rx(double d)
        {
            double c = Math.Cos(d * Math.PI / 180), s = Math.Sin(d * Math.PI / 180);
            return new[] { 1, 0, 0, 0, 0, c, -s, 0, 0, s, c, 0, 0, 0, 0, 1.0 };
        }
        private static double[] Ry(double d)
        {
            double c = Math.Cos(d * Math.PI / 180), s = Math.Sin(d * Math.PI / 180);
            return new[] { c, 0, s, 0, 0, 1, 0, 0, -s, 0, c, 0, 0, 0, 0, 1.0 };
        }
        private static double[] Rz(double d)
        {
            double c = Math.Cos(d * Math.PI / 180), s = Math.Sin(d * Math.PI / 180);
            return new[] { c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1.0 };
        }
        /// <summary>
        /// Rotation by deg around the axis (x, y, z) using Rodrigues' formula. The axis is
        /// normalized first, so (0, 0, 5) behaves like (0, 0, 1).
        /// </summary>
        private static double[] Raxis(double x, double y, double z, double deg)
        {
            double len = Math.Sqrt(x * x + y * y + z * z);
            // A zero-length axis gives the identity rather than dividing by zero.
            if (len < 1e-12) return I4();
            x /= len; y /= len; z /= len;
            double th = deg * Math.PI / 180, c = Math.Cos(th), s = Math.Sin(th), t = 1 - c;
            return new[] { t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                           t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                           t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0, 0, 0, 0, 1.0 };
        }
        /// <summary>
        /// Rotation matrix from the quaternion (x, y, z, w); it is a pure rotation only for a
        /// unit-length quaternion.
        /// </summary>
        private static double[] Quat(double x, double y, double z, double w)
            => new[] { 1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w), 0,
                       2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w), 0,
                       2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y), 0, 0, 0, 0, 1.0 };

        // ===================================================================== glTF
        private static IfcImport Gltf(string path, double unit)
        {
            // glTF is defined in metres with Y up, hence these defaults.
            var a = new Acc { K = unit > 0 ? unit : 1000, Up = 1 }; // glTF chuẩn Y-lên,m
            a.M.Schema = "glTF"; a.M.ToMm = a.K;
            // The whole file is loaded at once. Data starting with the "glTF" magic is treated as
            // GLB, anything else as a JSON document.
            byte[] raw = File.ReadAllBytes(path);
            string json; byte[]? bin = null;
            if (raw.Length >= 12 && raw[0] == 'g' && raw[1] == 'l' && raw[2] == 'T' && raw[3] == 'F')
            {
                // GLB: chunk JSON + chunk BIN
                int pos = 12; json = null!;
                // Chunks follow a 12-byte header, each one being length, type, then len bytes of
                // data. The loop stops when fewer than 8 bytes remain.
                while (pos + 8 <= raw.Length)
                {
                    int len = BitConverter.ToInt32(raw, pos), type = BitConverter.ToInt32(raw, pos + 4);
                    // One chunk type is decoded as UTF-8 JSON and the other copied as the binary
                    // buffer; any other chunk is stepped over by its length.
                    if (type == 0x4E4F534A) json = Encoding.UTF8.GetString(raw, pos + 8, len);
                    else if (type == 0x004E4942) { bin = new byte[len]; Array.Copy(raw, pos + 8, bin, 0, len); }
                    pos += 8 + len;
                }
                // A GLB whose chunks hold no JSON cannot be read at all.
                if (json == null) throw new InvalidDataException("GLB không có khối JSON");
            }
            else json = Encoding.UTF8.GetString(raw);

            // JsonDocument is disposed at the end of this block, so all element access stays
            // inside it.
            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
                // buffers (BIN từ GLB hoặc file ngoài base64/uri)
                var bufs = new List<byte[]>();
                // Buffer order matters, because bufferViews refer to buffers by index.
                if (root.TryGetProperty("buffers", out var bufsJ))
                    foreach (var b in bufsJ.EnumerateArray())
                    {
                        if (b.TryGetProperty("uri", out var u))
                        {
                            string uri = u.GetString()!;
                            // Data URIs carry base64 after the first comma. External URIs are
                            // percent-decoded and must resolve inside the model's directory.
                            if (uri.StartsWith("data:", StringComparison.Ordinal))
                                bufs.Add(Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1)));
                            else bufs.Add(File.ReadAllBytes(Within(dir, Uri.UnescapeDataString(uri))));
                        }
                        else bufs.Add(bin ?? new byte[0]);
                    }
                // Missing top-level arrays become empty lists, so a lookup fails only if an index
                // actually points into one.
                var views = root.TryGetProperty("bufferViews", out var vw) ? vw.EnumerateArray().ToList() : new List<JsonElement>();
                var accs = root.TryGetProperty("accessors", out var ac) ? ac.EnumerateArray().ToList() : new List<JsonElement>();
                var meshes = root.TryGetProperty("meshes", out var ms) ? ms.EnumerateArray().ToList() : new List<JsonElement>();
                var mats = root.TryGetProperty("materials", out var mt) ? mt.EnumerateArray().ToList() : new List<JsonElement>();
                var nodes = root.TryGetProperty("nodes", out var nd) ? nd.EnumerateArray().ToList() : new List<JsonElement>();

                // Reads an integer property, or returns the default d when it is absent.
                Func<JsonElement, string, int, int> Int = (e, k, d) => e.TryGetProperty(k, out var v) ? v.GetInt32() : d;

                // Returns accessor ai as a flat array of count × components doubles, reading each
                // component from its buffer according to the component type.
                Func<int, int, double[]> Accessor = (ai, want) =>
                {
                    var acc = accs[ai];
                    // componentType defaults to 5126, the type read below as a 32-bit float.
                    int bv = Int(acc, "bufferView", -1), count = Int(acc, "count", 0);
                    int ct = Int(acc, "componentType", 5126);
                    string type = acc.GetProperty("type").GetString()!;
                    // Components per element; unrecognized types fall back to 1.
                    int comps = type == "SCALAR" ? 1 : type == "VEC2" ? 2 : type == "VEC3" ? 3 : type == "VEC4" ? 4 : type == "MAT4" ? 16 : 1;
                    var res = new double[count * comps];
                    // Without a bufferView, the accessor yields zeros of the right length.
                    if (bv < 0) return res; // sparse/zero không hỗ trợ
                    var view = views[bv];
                    var buf = bufs[Int(view, "buffer", 0)];
                    int off = Int(view, "byteOffset", 0) + Int(acc, "byteOffset", 0);
                    // Byte size per component type; every type not listed falls through to 1.
                    int esize = ct == 5126 || ct == 5125 ? 4 : ct == 5123 || ct == 5122 ? 2 : 1;
                    // A zero stride means tightly packed. For VEC3 floats the stride is 4 × 3 =
                    // 12, so element 2, component 1 is read at off + 2·12 + 1·4 = off + 28.
                    int stride = Int(view, "byteStride", 0); if (stride == 0) stride = esize * comps;
                    for (int i = 0; i < count; i++)
                        for (int c = 0; c < comps; c++)
                        {
                            int p = off + i * stride + c * esize;
                            // Every stored type comes back as a plain double; the last branch
                            // reads signed bytes.
                            double v = ct == 5126 ? BitConverter.ToSingle(buf, p)
                                : ct == 5125 ? BitConverter.ToUInt32(buf, p)
                                : ct == 5123 ? BitConverter.ToUInt16(buf, p)
                                : ct == 5122 ? BitConverter.ToInt16(buf, p)
                                : ct == 5121 ? buf[p] : (sbyte)buf[p];
                            res[i * comps + c] = v;
                        }
                    return res;
                };

                // duyệt nút từ gốc, ghép ma trận
                Action<int, double[]> Walk = null!;
                // Shared across all roots, so a node reachable from two roots is drawn only under
                // the first.
                var walked = new HashSet<int>();
                // Visits node ni with its parent's world matrix, emits the node's mesh, then
                // recurses into its children with the node's own world matrix.
                Walk = (ni, parent) =>
                {
                    // Each node is walked once, so a node listed among its own or shared children
                    // cannot recurse without end.
                    if (!walked.Add(ni)) return;
                    var nd0 = nodes[ni];
                    double[] local = I4();
                    if (nd0.TryGetProperty("matrix", out var mtxJ))
                    {
                        // glTF stores matrices column by column; the double loop transposes them
                        // into the row-major layout that Mul and Ap use.
                        double[] col = mtxJ.EnumerateArray().Select(x => x.GetDouble()).ToArray(); // column-major
                        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) local[i * 4 + j] = col[j * 4 + i];
                    }
                    else
                    {
                        // Without a matrix, local = T·R·S, so a vertex is scaled first, then
                        // rotated, then moved.
                        if (nd0.TryGetProperty("translation", out var tr))
                        {
                            var v = tr.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                            local = Mul(local, T4(v[0], v[1], v[2]));
                        }
                        if (nd0.TryGetProperty("rotation", out var ro))
                        {
                            var q = ro.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                            local = Mul(local, Quat(q[0], q[1], q[2], q[3]));
                        }
                        if (nd0.TryGetProperty("scale", out var sc))
                        {
                            var v = sc.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                            local = Mul(local, S4(v[0], v[1], v[2]));
                        }
                    }
                    // World = parent · local, so the child's transform is applied before the
                    // parent's.
                    double[] m = Mul(parent, local);
                    if (nd0.TryGetProperty("mesh", out var meshIdJ))
                    {
                        var mesh = meshes[meshIdJ.GetInt32()];
                        // Name chain: node name, then mesh name, then a label with the node index.
                        // Nodes sharing a name share one product.
                        string objName = nd0.TryGetProperty("name", out var nm) ? nm.GetString()! :
                            (mesh.TryGetProperty("name", out var mnm) ? mnm.GetString()! : $"nút {ni}");
                        foreach (var prim in mesh.GetProperty("primitives").EnumerateArray())
                        {
                            // Any mode other than 4 is skipped, and mode defaults to 4 when
                            // absent.
                            if (Int(prim, "mode", 4) != 4) continue; // chỉ TRIANGLES
                            var pos = Accessor(prim.GetProperty("attributes").GetProperty("POSITION").GetInt32(), 3);
                            int vc = pos.Length / 3;
                            // Without indices, vertices are taken in order and every three form a
                            // triangle.
                            int[] ind = prim.TryGetProperty("indices", out var ind0) ? Accessor(ind0.GetInt32(), 1).Select(x => (int)x).ToArray() : Enumerable.Range(0, vc).ToArray();
                            SKColor cc = Gray; bool glass = false;
                            string matn = "";
                            int mi = Int(prim, "material", -1);
                            // A material index outside the list leaves the gray, opaque, unnamed
                            // defaults.
                            if (mi >= 0 && mi < mats.Count)
                            {
                                var mat0 = mats[mi];
                                matn = mat0.TryGetProperty("name", out var mnm74) ? mnm74.GetString()! : "vật liệu " + mi;
                                // Only the base colour factor is used. Alpha below 0.9, or BLEND
                                // mode, marks the primitive as glass.
                                if (mat0.TryGetProperty("pbrMetallicRoughness", out var pbr) && pbr.TryGetProperty("baseColorFactor", out var bcf))
                                {
                                    var f = bcf.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                                    cc = Col(f[0], f[1], f[2]);
                                    glass = f.Length > 3 && f[3] < 0.9;
                                }
                                if (mat0.TryGetProperty("alphaMode", out var am) && am.GetString() == "BLEND") glass = true;
                            }
                            // Vertices are transformed to world space once per primitive and
                            // reused by every triangle that indexes them.
                            var tv = new double[vc][];
                            for (int i = 0; i < vc; i++) tv[i] = Ap(m, pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
                            // Leftover indices that do not fill a triangle are ignored, as are
                            // triangles with an index past the vertex count.
                            for (int t = 0; t + 2 < ind.Length; t += 3)
                                if (ind[t] < vc && ind[t + 1] < vc && ind[t + 2] < vc)
                                    a.Tri(objName, matn, cc, glass, tv[ind[t]], tv[ind[t + 1]], tv[ind[t + 2]]);
                        }
                    }
                    // Children inherit m, this node's world matrix.
                    if (nd0.TryGetProperty("children", out var kids))
                        foreach (var k in kids.EnumerateArray()) Walk(k.GetInt32(), m);
                };

                // scene gốc: scenes[scene].nodes — hoặc nút không là con ai
                var roots = new List<int>();
                // With scenes, only the chosen scene's root nodes are drawn, and scene defaults to
                // index 0.
                if (root.TryGetProperty("scenes", out var scs) && scs.GetArrayLength() > 0)
                {
                    int si = root.TryGetProperty("scene", out var sceneI) ? sceneI.GetInt32() : 0;
                    var sc0 = scs[si];
                    if (sc0.TryGetProperty("nodes", out var rn)) roots.AddRange(rn.EnumerateArray().Select(x => x.GetInt32()));
                }
                else
                {
                    // Without scenes, every node that is nobody's child counts as a root, so
                    // disconnected trees are all drawn.
                    var child = new HashSet<int>();
                    foreach (var nd0 in nodes)
                        if (nd0.TryGetProperty("children", out var kids))
                            foreach (var k in kids.EnumerateArray()) child.Add(k.GetInt32());
                    roots.AddRange(Enumerable.Range(0, nodes.Count).Where(i => !child.Contains(i)));
                }
                // Each root starts from the identity; the Y-up to Z-up swap happens later, in Acc.
                foreach (int r in roots) Walk(r, I4());
            }
            return a.Done();
        }

        // ===================================================================== Collada
        private static IfcImport Dae(string path, double unit)
        {
            // Element names are built from the root's namespace, so lookups match whatever
            // namespace the document declares.
            var doc = XDocument.Load(path);
            var ns = doc.Root!.Name.Namespace;
            Func<string, XName> N = s => ns + s;
            // Defaults when the asset omits them: one unit per metre and Y up.
            double meter = 1; string upAxis;
            var asset = doc.Root.Element(N("asset"));
            var unitEl = asset?.Element(N("unit"));
            if (unitEl != null && unitEl.Attribute("meter") != null) meter = D(unitEl.Attribute("meter")!.Value);
            upAxis = asset?.Element(N("up_axis"))?.Value.Trim() ?? "Y_UP";
            // K = meter × 1000, so a file with meter 0.0254 gets 25.4 mm per unit. Only Z_UP keeps
            // the axes; any other up_axis value goes through Acc's Y-up swap.
            var a = new Acc { K = unit > 0 ? unit : meter * 1000, Up = upAxis == "Z_UP" ? 2 : 1 };
            a.M.Schema = "Collada"; a.M.ToMm = a.K;

            // Indexes every element by id, for url and source references; the first element with a
            // given id wins.
            var byId = new Dictionary<string, XElement>();
            foreach (var e in doc.Descendants())
            {
                var id = e.Attribute("id");
                if (id != null && !byId.ContainsKey(id.Value)) byId[id.Value] = e;
            }
            // Accepts "#id" or a bare id; empty or unknown references give null.
            Func<string?, XElement?> Ref = r => { XElement? e; return string.IsNullOrEmpty(r) ? null : (byId.TryGetValue(r.TrimStart('#'), out e) ? e : null); };
            // Resolves a material id through instance_effect to its effect, then reads the first
            // diffuse colour and transparency value. Anything missing gives gray and opaque.
            Func<string, Tuple<SKColor, bool>> MatCol = mid =>
            {
                var me = Ref(mid);
                var ie = me?.Element(N("instance_effect"));
                var ef = Ref((string?)ie?.Attribute("url"));
                if (ef == null) return Tuple.Create(Gray, false);
                var diff = ef.Descendants(N("diffuse")).FirstOrDefault();
                var color = diff?.Element(N("color"));
                SKColor c = Gray;
                if (color != null)
                {
                    double[] v = color.Value.Split(new[] { ' ', '\n', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select((System.Func<string, double>)D).ToArray();
                    if (v.Length >= 3) c = Col(v[0], v[1], v[2]);
                }
                var transp = ef.Descendants(N("transparency")).FirstOrDefault();
                bool glass = false;
                if (transp != null)
                {
                    var fel = transp.Element(N("float"));
                    if (fel != null)
                    {
                        double t = D(fel.Value);
                        // opaque="A_ONE": opacity = transparency
                        var tr = ef.Descendants(N("transparent")).FirstOrDefault();
                        // Transparency 0.3 without A_ONE gives opacity 0.7, which is glass; with
                        // A_ONE it gives 0.3, also glass. Transparency 0.05 without A_ONE gives
                        // 0.95, which is opaque.
                        double op = (tr != null && (string?)tr.Attribute("opaque") == "A_ONE") ? t : 1 - t;
                        // An opacity of exactly 0 is not treated as glass.
                        glass = op < 0.9 && op > 0;
                    }
                }
                return Tuple.Create(c, glass);
            };
            // Reads a source's float_array as points using the accessor stride, default 3. Only
            // the first three components are kept and missing ones become 0, so stride 2 gives (x,
            // y, 0).
            Func<XElement, double[][]> Source = src =>
            {
                var fa = src.Element(N("float_array"));
                var tech = src.Descendants(N("accessor")).FirstOrDefault();
                int stride = tech != null && tech.Attribute("stride") != null ? int.Parse(tech.Attribute("stride")!.Value, CI) : 3;
                var arr = fa != null ? fa.Value.Split(new[] { ' ', '\n', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select((System.Func<string, double>)D).ToArray() : new double[0];
                // Trailing floats that do not fill a whole stride are dropped.
                var res = new double[arr.Length / stride][];
                for (int i = 0; i < res.Length; i++)
                    res[i] = new[] { arr[i * stride], stride > 1 ? arr[i * stride + 1] : 0, stride > 2 ? arr[i * stride + 2] : 0 };
                return res;
            };

            // Emits the triangles of one geometry: w is the world matrix, name the product name,
            // and bind maps material symbols to material ids.
            Action<XElement, double[], string, Dictionary<string, string>> Geo = (geo, w, name, bind) =>
            {
                var mesh = geo.Element(N("mesh"));
                if (mesh == null) return;
                // Positions come from the POSITION input of vertices when present, otherwise from
                // the VERTEX input's own source.
                var verts = mesh.Element(N("vertices"));
                string? posSrc = null;
                if (verts != null)
                    foreach (var inp in verts.Elements(N("input")))
                        if ((string?)inp.Attribute("semantic") == "POSITION") posSrc = (string?)inp.Attribute("source");
                // Only triangles, polylist and polygons are read; other primitive elements are
                // skipped.
                foreach (var tri in mesh.Elements().Where(e => e.Name == N("triangles") || e.Name == N("polylist") || e.Name == N("polygons")))
                {
                    var inputs = tri.Elements(N("input")).ToList();
                    // Each vertex in p spans max offset + 1 integers. With VERTEX at 0 and NORMAL
                    // at 1 the stride is 2, and the position index is at slot voff of each group.
                    int stride = inputs.Count == 0 ? 1 : inputs.Max(i => int.Parse((string?)i.Attribute("offset") ?? "0", CI)) + 1;
                    var vin = inputs.FirstOrDefault(i => (string?)i.Attribute("semantic") == "VERTEX");
                    if (vin == null) continue;
                    int voff = int.Parse((string?)vin.Attribute("offset") ?? "0", CI);
                    // Positions are loaded per primitive and transformed to world space once, in
                    // w2.
                    var posArr = Ref(posSrc ?? (string?)vin.Attribute("source"));
                    if (posArr == null) continue;
                    var pos = Source(posArr);
                    // The symbol, not the resolved material, names the buffer, so primitives with
                    // the same symbol on one node share it.
                    string symb = (string?)tri.Attribute("material") ?? "";
                    // A symbol with no binding gives gray and opaque.
                    Tuple<SKColor, bool> mt = bind != null && bind.TryGetValue(symb, out var bo) ? MatCol(bo) : Tuple.Create(Gray, false);
                    var w2 = pos.Select(p => Ap(w, p[0], p[1], p[2])).ToArray();
                    // Fan-triangulates an index list; each triangle with an index past the
                    // positions is skipped.
                    Action<int[]> emit = ix => { for (int i = 1; i + 1 < ix.Length; i++) if (ix[0] < w2.Length && ix[i] < w2.Length && ix[i + 1] < w2.Length) a.Tri(name, symb, mt.Item1, mt.Item2, w2[ix[0]], w2[ix[i]], w2[ix[i + 1]]); };
                    // int.Parse throws on bad text, which ends the whole read through Read's
                    // catch.
                    Func<string, int[]> ints = s => s.Split(new[] { ' ', '\n', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x, CI)).ToArray();
                    // In polygons, each p element is one polygon, fanned from its first vertex.
                    if (tri.Name == N("polygons"))
                    {
                        foreach (var pe in tri.Elements(N("p")))
                        {
                            int[] v = ints(pe.Value);
                            emit(Enumerable.Range(0, v.Length / stride).Select(i => v[i * stride + voff]).ToArray());
                        }
                        continue;
                    }
                    var pEl = tri.Element(N("p"));
                    if (pEl == null) continue;
                    int[] p = ints(pEl.Value);
                    if (tri.Name == N("triangles"))
                    {
                        // Each triangle consumes 3 × stride integers; a partial triangle at the
                        // end is ignored.
                        for (int t = 0; t + 3 * stride - 1 < p.Length; t += 3 * stride) emit(new[] { p[t + voff], p[t + stride + voff], p[t + 2 * stride + voff] });
                    }
                    else // polylist: rẽ quạt
                    {
                        // vcount lists the vertex count of each polygon; without it, no polygon is
                        // emitted.
                        var vc = tri.Element(N("vcount"));
                        var counts = vc != null ? ints(vc.Value) : new int[0];
                        int at = 0;
                        foreach (int cnt in counts)
                        {
                            var poly = new int[cnt];
                            // Positions past the end of p read as vertex 0.
                            for (int i = 0; i < cnt; i++) poly[i] = at + i * stride + voff < p.Length ? p[at + i * stride + voff] : 0;
                            emit(poly);
                            // at advances by the polygon's full span: a quad with stride 2 moves 8
                            // integers.
                            at += cnt * stride;
                        }
                    }
                }
            };

            Action<XElement, double[], int> Node = null!;
            // Builds a node's world matrix from its transform children and emits its geometry
            // instances. It then follows instance_node references and nested nodes with that
            // matrix.
            Node = (nd, parent, depth) =>
            {
                // The depth limit ends instance_node cycles that would otherwise recurse without
                // end.
                if (depth > 64) return;
                double[] local = I4();
                // Transform elements compose in document order, each multiplied on the right, so
                // the last one listed reaches vertices first.
                foreach (var el in nd.Elements())
                {
                    string[] sp = el.Value.Split(new[] { ' ', '\n', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    double[] v = sp.Select((System.Func<string, double>)D).ToArray();
                    // Collada matrix text is row-major, so it is used as is.
                    if (el.Name == N("matrix") && v.Length >= 16) local = Mul(local, v.Take(16).ToArray()); // hàng-chính
                    else if (el.Name == N("translate") && v.Length >= 3) local = Mul(local, T4(v[0], v[1], v[2]));
                    else if (el.Name == N("rotate") && v.Length >= 4) local = Mul(local, Raxis(v[0], v[1], v[2], v[3]));
                    else if (el.Name == N("scale") && v.Length >= 3) local = Mul(local, S4(v[0], v[1], v[2]));
                }
                double[] m = Mul(parent, local);
                // Product name: the node's name, else its id, else a fixed label.
                string nname = (string?)nd.Attribute("name") ?? (string?)nd.Attribute("id") ?? "nút";
                foreach (var ig in nd.Elements(N("instance_geometry")))
                {
                    // Built per instance, so the same geometry can take different materials at
                    // different nodes.
                    var bind = new Dictionary<string, string>();
                    foreach (var im in ig.Descendants(N("instance_material")))
                        bind[(string?)im.Attribute("symbol") ?? ""] = (string?)im.Attribute("target")!; // mid
                    var geo = Ref((string?)ig.Attribute("url"));
                    if (geo != null) Geo(geo, m, nname, bind);
                }
                // A referenced library node is placed under this node's matrix and may be placed
                // many times.
                foreach (var ig in nd.Elements(N("instance_node")))
                {
                    var inner = Ref((string?)ig.Attribute("url"));
                    if (inner != null) Node(inner, m, depth + 1);
                }
                foreach (var ch in nd.Elements(N("node"))) Node(ch, m, depth + 1);
            };

            // Prefers the visual scene referenced from scene; without one, the first visual_scene
            // in the file is used.
            var scene = doc.Root!.Element(N("scene"));
            var inst = scene?.Element(N("instance_visual_scene"));
            var visual = inst != null ? Ref((string?)inst.Attribute("url")) : doc.Descendants(N("visual_scene")).FirstOrDefault();
            if (visual != null)
                foreach (var nd in visual.Elements(N("node"))) Node(nd, I4(), 0);
            return a.Done();
        }

        // ---- nút cây FBX (nhị phân/ASCII) ----
        public sealed class FNode
        {
            public string Name; // tên mẩu (Model, Geometry, C, ...)
            public readonly List<object> P = new List<object>(); // scalar double/long/string hoặc double[]
            public readonly List<FNode> C = new List<FNode>();
            /// <summary>
            /// First child with exactly this name, or null.
            /// </summary>
            public FNode Child(string n) => C.FirstOrDefault(c => c.Name == n);
        }

        /// <summary>Trả cây nút mức gốc. Nhị phân: đọc đệ quy (thuộc tính nén zlib); ASCII: dựng theo ngoặc.</summary>
        public static List<FNode> FbxTree(string path, out int version)
        {
            // The whole file is read into memory, and the positions below are byte offsets into
            // it.
            byte[] b = File.ReadAllBytes(path);
            version = 0;
            // Binary files start with the "Kaydara FBX Binary" text; everything else is parsed as
            // ASCII.
            if (b.Length > 27 && Encoding.ASCII.GetString(b, 0, 18) == "Kaydara FBX Binary")
            {
                // The version number sits at byte 23, and node records start at byte 27.
                version = (int)BitConverter.ToUInt32(b, 23);
                var roots = new List<FNode>();
                // From version 7500 the record header fields are 64-bit, so big selects the wider
                // layout.
                long pos = 27; bool big = version >= 7500;
                // Top-level records are read until the first empty record or the end of the data.
                while (pos < b.Length) { var nd = FbxNode(b, ref pos, big); if (nd == null) break; roots.Add(nd); }
                return roots;
            }
            // ASCII files report version −1.
            version = -1;
            return FbxAscii(Encoding.UTF8.GetString(b));
        }

        /// <summary>
        /// Reads one record at pos: header, name, properties, then nested records up to its end
        /// offset. It leaves pos at that end offset and returns null for an empty terminator
        /// record.
        /// </summary>
        private static FNode FbxNode(byte[] b, ref long pos, bool big)
        {
            // end is an absolute file offset, not a length.
            long end = big ? (long)BitConverter.ToUInt64(b, (int)pos) : (long)BitConverter.ToUInt32(b, (int)pos);
            // Property count. The third header field is not needed, because each property is
            // parsed by its type code.
            long np = big ? (long)BitConverter.ToUInt64(b, (int)pos + 8) : (long)BitConverter.ToUInt32(b, (int)pos + 4);
            // The header is three 8-byte fields in the wide layout and three 4-byte fields
            // otherwise.
            int hdr = big ? 24 : 12;
            int nlen = b[pos + hdr];
            // A zero end offset marks the end of a child list; pos moves past it so the caller
            // continues after it.
            if (end == 0) { pos = pos + hdr + 1; return null!; } // bản ghi rỗng kết nhóm
            var nd = new FNode { Name = Encoding.ASCII.GetString(b, (int)pos + hdr + 1, nlen) };
            // Properties start right after the one-byte name length and the name.
            long at = pos + hdr + 1 + nlen;
            for (long i = 0; i < np; i++)
            {
                char t = (char)b[at]; at++;
                switch (t)
                {
                    // Scalars are widened to double, except L, which stays long so that 64-bit ids
                    // keep every digit.
                    case 'Y': nd.P.Add((double)BitConverter.ToInt16(b, (int)at)); at += 2; break;
                    case 'C': nd.P.Add((double)b[at]); at += 1; break;
                    case 'I': nd.P.Add((double)BitConverter.ToInt32(b, (int)at)); at += 4; break;
                    case 'F': nd.P.Add((double)BitConverter.ToSingle(b, (int)at)); at += 4; break;
                    case 'D': nd.P.Add(BitConverter.ToDouble(b, (int)at)); at += 8; break;
                    case 'L': nd.P.Add(BitConverter.ToInt64(b, (int)at)); at += 8; break;
                    case 'S': case 'R':
                    {
                        int n = BitConverter.ToInt32(b, (int)at);
                        // String properties keep all their bytes, including the NUL separators
                        // handled later in names. Raw blobs become a placeholder string.
                        nd.P.Add(t == 'S' ? Encoding.UTF8.GetString(b, (int)at + 4, n) : "(raw)"); at += 4 + n; break;
                    }
                    case 'b': case 'd': case 'f': case 'i': case 'l':
                    {
                        // Arrays carry element count, encoding and stored byte length; encoding 1
                        // means zlib-compressed.
                        int cnt = BitConverter.ToInt32(b, (int)at), enc = BitConverter.ToInt32(b, (int)at + 4), clen = BitConverter.ToInt32(b, (int)at + 8);
                        at += 12;
                        byte[] raw;
                        if (enc == 1) // zlib
                        {
                            using (var ms = new MemoryStream(b, (int)at, clen))
                            using (var z = new ZLibStream(ms, CompressionMode.Decompress))
                            using (var outm = new MemoryStream()) { z.CopyTo(outm); raw = outm.ToArray(); }
                        }
                        else { raw = new byte[clen]; Array.Copy(b, at, raw, 0, clen); }
                        // The stored length advances past the data whether or not it was
                        // compressed.
                        at += clen;
                        // Element size: 4 for f and i, 1 for b, 8 for d and l. An i array of 6
                        // elements needs 24 bytes after decompression.
                        int sz = t == 'f' || t == 'i' ? 4 : t == 'b' ? 1 : 8;
                        // Mảng thuộc tính luôn trả double[].
                        var arr = new double[cnt];
                        // Elements missing from a short payload stay 0.
                        for (int k = 0; k < cnt && (k + 1) * sz <= raw.Length; k++)
                            arr[k] = t == 'f' ? BitConverter.ToSingle(raw, k * 4)
                                : t == 'i' ? BitConverter.ToInt32(raw, k * 4)
                                : t == 'l' ? BitConverter.ToInt64(raw, k * 8)
                                : t == 'd' ? BitConverter.ToDouble(raw, k * 8)
                                : raw[k];
                        nd.P.Add(arr);
                        break;
                    }
                    // An unknown type code stops the parse, because its size cannot be known.
                    default: throw new InvalidDataException("FBX: kiểu thuộc tính lạ '" + t + "'");
                }
            }
            // Children fill the rest of the record up to end, and an empty record also ends the
            // list.
            while (at < end)
            {
                var ch = FbxNode(b, ref at, big);
                if (ch == null) break; // tới bản ghi rỗng kết thúc nhóm cha
                nd.C.Add(ch);
            }
            // Setting pos to end keeps it aligned even when the child loop stopped early.
            pos = end;
            return nd;
        }

        /// <summary>
        /// Parses ASCII FBX into the same FNode tree. Text before ':' names a node, comma-separated
        /// values become its properties, '{' opens its children and '}' closes them.
        /// </summary>
        private static List<FNode> FbxAscii(string s)
        {
            // Unnamed root that gathers the top-level nodes; only its children are returned.
            var root = new FNode { Name = "" };
            var stack = new Stack<FNode>();
            stack.Push(root);
            int i = 0;
            // The node currently receiving children is always the top of the stack.
            FNode cur() => stack.Peek();
            while (i < s.Length)
            {
                char ch = s[i];
                if (char.IsWhiteSpace(ch) || ch == ',') { i++; continue; }
                // ';' starts a comment that runs to the end of the line.
                if (ch == ';') { while (i < s.Length && s[i] != '\n') i++; continue; }
                // On close, a node whose first value is a "*count" marker and which holds an a
                // child gets its values replaced by one double[] taken from a. The a child is
                // removed, so Arr sees ASCII arrays as it sees binary ones.
                if (ch == '}') { if (stack.Count > 1) { var closed = stack.Pop(); var ac = closed.Child("a"); if (ac != null && closed.P.Count > 0 && closed.P[0] is string ss && ss.StartsWith("*")) { closed.P.Clear(); closed.P.Add(ac.P.Select(x => x is double ? (double)x : 0.0).ToArray()); closed.C.Remove(ac); } } i++; continue; }
                // tên nút
                int q = i; while (q < s.Length && s[q] != ':' && s[q] != '\n') q++;
                // Text with no ':' before the end of its line is skipped.
                if (q >= s.Length || s[q] != ':') { i = q + 1; continue; }
                var f = new FNode { Name = s.Substring(i, q - i).Trim() };
                cur().C.Add(f);
                i = q + 1;
                // giá trị phân tách bằng dấu phẩy; nhiều dòng cho mảng "a: ..."
                while (i < s.Length)
                {
                    while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == ',' || s[i] == '\r')) i++;
                    if (i >= s.Length) break;
                    // A newline ends the value list. The exception is an a node, which keeps
                    // reading following lines that start with a digit, '-' or ','.
                    if (s[i] == '\n')
                    {
                        // mảng tiếp bằng các dòng; dừng ở dòng mới bắt đầu "Khoá:" hoặc "}" / rỗng
                        int qq = i + 1;
                        while (qq < s.Length && (s[qq] == ' ' || s[qq] == '\t' || s[qq] == '\r')) qq++;
                        if (f.Name == "a" && qq < s.Length && (s[qq] == ',' || s[qq] == '-' || char.IsDigit(s[qq]))) { i = qq; }
                        else { break; }
                    }
                    else if (s[i] == '{')
                    {
                        // A brace after the values makes this node the current parent and ends its
                        // value list.
                        stack.Push(f); i++; break;
                    }
                    else if (s[i] == '"')
                    {
                        // Quoted text is kept without the quotes; an unclosed quote runs to the
                        // end of the text.
                        int close = s.IndexOf('"', i + 1); if (close < 0) close = s.Length;
                        f.P.Add(s.Substring(i + 1, close - i - 1)); i = close + 1;
                    }
                    else
                    {
                        int e2 = i; while (e2 < s.Length && s[e2] != ',' && s[e2] != '\n' && s[e2] != '{' && s[e2] != '}') e2++;
                        string raw = s.Substring(i, e2 - i).Trim();
                        i = e2;
                        double dv;
                        // Numbers become doubles, and other non-empty tokens stay strings.
                        if (double.TryParse(raw, NumberStyles.Float, CI, out dv)) f.P.Add(dv);
                        else if (raw.Length > 0) f.P.Add(raw);
                    }
                }
            }
            // Nodes still open at the end of the text remain attached where they were added.
            return root.C;
        }

        private static double Num(object o) => o is double ? (double)o : o is long ? (long)o : 0;
        /// <summary>
        /// Ids arrive as long from binary files and as double from ASCII; anything else gives 0.
        /// </summary>
        private static long Id(object o) => o is long ? (long)o : (o is double ? (long)(double)o : 0);
        /// <summary>
        /// Prefers a double[] property, from a binary array or a folded ASCII a array, and
        /// otherwise gathers the scalar doubles. A null node gives an empty array.
        /// </summary>
        private static double[] Arr(FNode n) => n == null ? new double[0] : ((n.P.FirstOrDefault(p => p is double[]) as double[]) ?? n.P.Where(p => p is double).Select(p => (double)p).ToArray());
        /// <summary>
        /// Maps each property name in Properties70, or Properties60 when that is absent, to its
        /// numeric values.
        /// </summary>
        private static Dictionary<string, double[]> P70(FNode n)
        {
            var d = new Dictionary<string, double[]>(StringComparer.Ordinal);
            var pr = n == null ? null : (n.Child("Properties70") ?? n.Child("Properties60"));
            if (pr == null) return d;
            // Entries named P carry four leading fields before their values, and other entries
            // three. Non-numeric values are dropped, so a translation entry yields just its three
            // numbers.
            foreach (var p in pr.C)
                if (p.P.Count > 0 && p.P[0] is string key)
                    d[key] = p.P.Skip(p.Name == "P" ? 4 : 3).Select(x => x is double ? (double)x : x is long ? (long)x : double.NaN).Where(x => !double.IsNaN(x)).ToArray();
            return d;
        }

        /// <summary>
        /// Indexes Geometry, Model and Material objects by id and links them through OO
        /// connections. It then builds each model's world matrix and fans its polygons into
        /// triangles.
        /// </summary>
        private static IfcImport Fbx(string path, double unit)
        {
            int ver;
            var roots = FbxTree(path, out ver);
            var a = new Acc();
            // ver is positive only for binary files; ASCII reports −1.
            a.M.Schema = ver > 0 ? "FBX nhị phân " + ver : "FBX ASCII";
            // UnitScaleFactor (GlobalSettings) tính bằng cm; unit do người gọi nếu >0
            var gs = P70(roots.FirstOrDefault(n => n.Name == "GlobalSettings"));
            Func<string, double, double> G = (k, d) => gs.TryGetValue(k, out var v) && v.Length > 0 ? v[0] : d;
            int ua = (int)G("UpAxis", 1), uas = (int)G("UpAxisSign", 1), ca0 = (int)G("CoordAxis", 0), cas = (int)G("CoordAxisSign", 1);
            double ufs = G("UnitScaleFactor", 1);
            // UnitScaleFactor counts centimetres per unit, so 1 gives 10 mm and 100 gives 1000 mm.
            a.K = unit > 0 ? unit : ufs * 10; // UnitScaleFactor cm → mm
            a.M.ToMm = a.K; a.Up = 2; // ma trận đã đổi sẵn sang Z-lên (hàng)
            // Axis indices are used directly as array positions 0–2. The signed unit vectors say
            // which file axis is X and which is up.
            var ox = new double[3]; ox[ca0] = cas; // X = CoordAxis
            var oy = new double[3]; oy[ua] = uas;  // Y = lên
            // trục thứ ba = Y×X
            var oz = new[] { oy[1] * ox[2] - oy[2] * ox[1], oy[2] * ox[0] - oy[0] * ox[2], oy[0] * ox[1] - oy[1] * ox[0] };
            // Rows are ox, oz, oy, so a file vector maps to (X, depth, up). With the defaults ox =
            // (1,0,0), oy = (0,1,0) and oz = (0,0,−1), so (x, y, z) becomes (x, −z, y), the same
            // swap Acc uses for Y-up.
            var fix = new[] { ox[0], ox[1], ox[2], 0, oz[0], oz[1], oz[2], 0, oy[0], oy[1], oy[2], 0, 0, 0, 0, 1.0 };
            // Without Objects there is nothing to draw; the empty import then gets the no-faces
            // error in Read.
            var rootDef = roots.FirstOrDefault(n => n.Name == "Objects");
            if (rootDef == null) return a.Done();
            var geoms = new Dictionary<long, FNode>();
            var models = new Dictionary<long, FNode>();
            var mats = new Dictionary<long, FNode>();
            foreach (var o in rootDef.C)
            {
                if (o.P.Count == 0) continue;
                // The first property is the object id; a later object with the same id replaces
                // the earlier one.
                long id = Id(o.P[0]);
                if (o.Name == "Geometry") geoms[id] = o;
                else if (o.Name == "Model") models[id] = o;
                else if (o.Name == "Material") mats[id] = o;
            }
            var parent = new Dictionary<long, long>();
            var geoOf = new Dictionary<long, List<long>>(); // Model → Geometry con
            var matOf = new Dictionary<long, List<long>>(); // Model → Material con
            // Each connection lists the child id, then the parent id.
            var conns = roots.FirstOrDefault(n => n.Name == "Connections");
            if (conns != null)
                foreach (var c in conns.C)
                {
                    if (c.Name != "C" || c.P.Count < 3) continue;
                    if (!(c.P[0] is string kind) || kind != "OO") continue; // không xét OP/PO (tham chiếu thuộc tính)
                    long cc = Id(c.P[1]), pp = Id(c.P[2]);
                    // Only geometry→model, model→model (parent) and material→model links are kept.
                    // Materials are stored in connection order, which is the order
                    // LayerElementMaterial indices refer to.
                    if (geoms.ContainsKey(cc) && models.ContainsKey(pp))
                    {
                        List<long> lst; if (!geoOf.TryGetValue(pp, out lst)) geoOf[pp] = lst = new List<long>(); lst.Add(cc);
                    }
                    else if (models.ContainsKey(cc) && models.ContainsKey(pp)) parent[cc] = pp;
                    else if (mats.ContainsKey(cc) && models.ContainsKey(pp))
                    { List<long> ml; if (!matOf.TryGetValue(pp, out ml)) matOf[pp] = ml = new List<long>(); ml.Add(cc); }
                }
            // Memo of world matrices, so a shared parent is computed once.
            var world = new Dictionary<long, double[]>();
            Func<long, int, double[]> W = null!;
            // World matrix of a model: local = T · PreRotation · Rotation · S, then multiplied on
            // the left by the parent's world matrix.
            W = (id, depth) =>
            {
                double[] m;
                if (world.TryGetValue(id, out m)) return m;
                var lcl = P70(models[id]);
                Func<string, double[]> g = k => { double[] v; return lcl.TryGetValue(k, out v) && v.Length >= 3 ? v : null; };
                // Entries with fewer than three numbers are treated as absent.
                var t = g("Lcl Translation"); var r = g("Lcl Rotation"); var s = g("Lcl Scaling"); var pre = g("PreRotation");
                m = I4();
                if (t != null) m = Mul(m, T4(t[0], t[1], t[2]));
                // Each Euler triple is in degrees and applied X first, then Y, then Z (Rz·Ry·Rx).
                if (pre != null) m = Mul(m, Mul(Rz(pre[2]), Mul(Ry(pre[1]), Rx(pre[0]))));
                if (r != null) m = Mul(m, Mul(Rz(r[2]), Mul(Ry(r[1]), Rx(r[0]))));
                if (s != null) m = Mul(m, S4(s[0], s[1], s[2]));
                // The depth cap stops a cyclic parent chain by cutting it after 64 levels.
                long par; if (depth < 64 && parent.TryGetValue(id, out par)) m = Mul(W(par, depth + 1), m);
                world[id] = m;
                return m;
            };
            // Only models that own geometry are drawn; other models just supply transforms to
            // their children.
            foreach (var kv in geoOf)
            {
                var mnode = models[kv.Key];
                // tên Model kiểu "Cube\0\x01Model" → "Cube"
                string mname = mnode.P.Count > 1 ? Convert.ToString(mnode.P[1], CI)! : "Model";
                // Binary names hold the name before a NUL and ASCII names carry a "Model::"
                // prefix; both are reduced to the bare name.
                int nul = mname.IndexOf('\0'); if (nul >= 0) mname = mname.Substring(0, nul);
                if (mname.StartsWith("Model::")) mname = mname.Substring(7);
                var lcl = P70(mnode);
                Func<string, double[]> g = k => { double[] v; return lcl.TryGetValue(k, out v) && v.Length >= 3 ? v : null; };
                // Geometric transforms belong to this model's mesh only and are not inherited by
                // children, so they are applied here rather than inside W.
                double[] gt = I4();
                var gT = g("GeometricTranslation"); var gR = g("GeometricRotation"); var gS = g("GeometricScaling");
                if (gT != null) gt = Mul(gt, T4(gT[0], gT[1], gT[2]));
                if (gR != null) gt = Mul(gt, Mul(Rz(gR[2]), Mul(Ry(gR[1]), Rx(gR[0]))));
                if (gS != null) gt = Mul(gt, S4(gS[0], gS[1], gS[2]));
                // A vertex first gets the geometric offset, then the world matrix, then the axis
                // fix into Z-up.
                double[] pre0 = Mul(fix, Mul(W(kv.Key, 0), gt));
                // vật liệu của Model → màu, glass, tên
                var matCol = (matOf.TryGetValue(kv.Key, out var mlist) ? mlist : new List<long>())
                    .Select(mid =>
                    {
                        var mp = P70(mats[mid]);
                        double[] c;
                        SKColor col0 = Gray; bool glass = false;
                        // DiffuseColor is preferred, and Diffuse is used when it is missing or has
                        // fewer than three values.
                        if (mp.TryGetValue("DiffuseColor", out c) && c.Length >= 3 || mp.TryGetValue("Diffuse", out c) && c.Length >= 3) col0 = Col(c[0], c[1], c[2]);
                        double[] op;
                        // Opacity below 0.9 marks glass; failing that, a TransparencyFactor above
                        // 0.1 does.
                        if (mp.TryGetValue("Opacity", out op) && op.Length > 0 && op[0] < 0.9) glass = true;
                        else if (mp.TryGetValue("TransparencyFactor", out op) && op.Length > 0 && op[0] > 0.1) glass = true;
                        // Material names are cut at a NUL and stripped of the "Material::" prefix,
                        // as model names are.
                        string mn = mats[mid].P.Count > 1 ? Convert.ToString(mats[mid].P[1], CI)! : "";
                        int nul2 = mn.IndexOf('\0'); if (nul2 >= 0) mn = mn.Substring(0, nul2);
                        if (mn.StartsWith("Material::")) mn = mn.Substring(10);
                        return Tuple.Create(col0, glass, mn);
                    }).ToList();
                foreach (long gid in kv.Value)
                {
                    var geo = geoms[gid];
                    // Vertices is a flat x,y,z list; PolygonVertexIndex lists the vertex indices
                    // of each polygon.
                    double[] verts = Arr(geo.Child("Vertices"));
                    double[] pvi = Arr(geo.Child("PolygonVertexIndex"));
                    // At least three vertices and three indices are needed before any triangle can
                    // form.
                    if (verts.Length < 9 || pvi.Length < 3) continue;
                    var matEl = geo.Child("LayerElementMaterial");
                    double[] matIdx = matEl != null ? Arr(matEl.Child("Materials")) : new double[0];
                    // Mapping defaults to AllSame when absent, and only ByPolygon picks a material
                    // per polygon.
                    string mbtp = matEl != null && matEl.Child("MappingInformationType") != null && matEl.Child("MappingInformationType").P.Count > 0
                        ? Convert.ToString(matEl.Child("MappingInformationType").P[0], CI)! : "AllSame";
                    var pos = new double[verts.Length / 3][];
                    for (int i = 0; i < pos.Length; i++)
                        pos[i] = Ap(pre0, verts[3 * i], verts[3 * i + 1], verts[3 * i + 2]);
                    var poly = new List<int>();
                    int poor = 0;
                    for (int k = 0; k < pvi.Length; k++)
                    {
                        int vv = (int)pvi[k];
                        // A negative index closes a polygon and encodes v as −v−1. So 0, 1, −3 is
                        // triangle 0,1,2, while 0, 1, 2, −4 is a quad fanned into two triangles.
                        bool end = vv < 0; if (end) vv = -vv - 1;
                        poly.Add(vv);
                        if (!end) continue;
                        // With ByPolygon, the polygon counter picks the entry; otherwise the first
                        // entry applies to all polygons. Without a material layer, index 0 is
                        // used.
                        int mi = matIdx.Length == 0 ? 0 : (mbtp == "ByPolygon" && poor < matIdx.Length ? (int)matIdx[poor] : (int)matIdx[0]);
                        // An index with no connected material gives gray, opaque and unnamed.
                        var m2 = mi >= 0 && mi < matCol.Count ? matCol[mi] : Tuple.Create(Gray, false, "");
                        // Triangles with a vertex past the transformed list are skipped one by
                        // one.
                        for (int t2 = 1; t2 + 1 < poly.Count; t2++) // quạt lồi
                            if (poly[0] < pos.Length && poly[t2] < pos.Length && poly[t2 + 1] < pos.Length)
                                a.Tri(mname, m2.Item3, m2.Item1, m2.Item2, pos[poly[0]], pos[poly[t2]], pos[poly[t2 + 1]]);
                        // Resets for the next polygon. Indices after the last negative one never
                        // close a polygon and are not emitted.
                        poly.Clear(); poor++;
                    }
                }
            }
            return a.Done();
        }
    }
}
