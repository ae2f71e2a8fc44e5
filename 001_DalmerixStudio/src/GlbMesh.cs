/*
 * Loads a binary glTF (GLB) model into flat triangle lists, one per material. Read splits the
 * container into its JSON chunk and binary chunk and hands both to a private Reader. Reader walks
 * the node tree from the scene's roots, multiplying each node's local transform by its parent's.
 * For every triangle-mode primitive it decodes the position and index accessors from the binary
 * chunk, bakes the world transform into the positions, and appends them with re-based indices to
 * the Part for that primitive's material. Parts get their arrays only when Run finishes, and any
 * part without a whole triangle is dropped.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using SkiaSharp;

namespace Dalmerix.Studio;

public sealed class GlbMesh
{
    /// <summary>
    /// One material's merged geometry: Positions holds x,y,z triples already in world space, and
    /// Indices holds triples into those vertices.
    /// </summary>
    public sealed class Part
    {
        public float[] Positions;
        public int[] Indices;
        public SKColor Color;
        public string Name;
        /// <summary>
        /// Set when the material uses BLEND alpha mode or its base alpha is below 0.99.
        /// </summary>
        public bool Glass;
    }

    public readonly List<Part> Parts = new();
    public int Triangles
    {
        // Counts whole triangles over all parts; Indices is filled for every part Read returns.
        get { int n = 0; foreach (var p in Parts) n += p.Indices.Length / 3; return n; }
    }

    public static GlbMesh Read(string path)
    {
        return Read(System.IO.File.ReadAllBytes(path));
    }

    /// <summary>Reads a GLB v2 file: triangle primitives are transformed to world space and grouped by material.</summary>
    public static GlbMesh Read(byte[] b)
    {
        // At least 20 bytes are required, enough for the 12-byte header plus one 8-byte chunk
        // header, before the magic number is compared.
        if (b == null || b.Length < 20 || BitConverter.ToUInt32(b, 0) != 0x46546C67)
            throw new System.IO.InvalidDataException("không phải glb");

        // The header's total length is capped by the real buffer size, so a header claiming 1200
        // bytes on a 1000-byte file scans only 1000.
        int declaredTotal = (int)Math.Min((long)b.Length, BitConverter.ToUInt32(b, 8));
        int off = 12;

        string json = null;
        int binOff = -1, binLen = 0;

        while (off + 8 <= declaredTotal)
        {
            // A length above int.MaxValue turns negative in this cast, which the next check
            // catches.
            int len = (int)BitConverter.ToUInt32(b, off);
            uint type = BitConverter.ToUInt32(b, off + 4);
            // A chunk that runs past the declared end stops the scan; chunks read before it are
            // kept.
            if (len < 0 || (long)off + 8 + len > declaredTotal) break;
            // If several JSON or BIN chunks appear, the last one of each kind wins.
            if (type == 0x4E4F534A)
                json = System.Text.Encoding.UTF8.GetString(b, off + 8, len);
            else if (type == 0x004E4942)
            {
                binOff = off + 8;
                binLen = len;
            }
            // Chunk data follows its 8-byte length-and-type header.
            off += 8 + len;
        }

        // A missing BIN chunk is tolerated here: BinOff stays -1 and every accessor read then
        // returns null.
        if (json == null) throw new System.IO.InvalidDataException("glb không có JSON");
        using var doc = JsonDocument.Parse(json);
        var r = new Reader { Bytes = b, BinOff = binOff, BinLen = binLen, Json = doc.RootElement };
        return r.Run();
    }

    /// <summary>
    /// Holds the per-material vertex and index lists while the node tree is walked. Run must be
    /// called once, since results accumulate in shared dictionaries.
    /// </summary>
    private sealed class Reader
    {
        public byte[] Bytes;
        public int BinOff, BinLen;
        public JsonElement Json;
        /// <summary>
        /// Keyed by material index, with -1 for primitives that name no material; pos and idx use
        /// the same keys.
        /// </summary>
        private readonly Dictionary<int, Part> byMat = new();
        private readonly Dictionary<int, List<float>> pos = new();
        private readonly Dictionary<int, List<int>> idx = new();
        private readonly HashSet<int> visited = new();
        private GlbMesh m = new();

        public GlbMesh Run()
        {
            if (!Json.TryGetProperty("nodes", out var nodes)) return m;
            // The scene index defaults to 0; if scenes are missing or the index is too large,
            // every node is treated as a root.
            int scene = Json.TryGetProperty("scene", out var s) ? s.GetInt32() : 0;
            List<int> roots = new();
            if (Json.TryGetProperty("scenes", out var scenes) && scene < scenes.GetArrayLength() &&
                scenes[scene].TryGetProperty("nodes", out var rn))
                foreach (var x in rn.EnumerateArray()) roots.Add(x.GetInt32());
            else
                for (int i = 0; i < nodes.GetArrayLength(); i++) roots.Add(i);

            foreach (int i in roots) Node(nodes, i, Identity(), 0);

            foreach (var kv in byMat)
            {
                var p = kv.Value;
                p.Positions = pos[kv.Key].ToArray();
                p.Indices = idx[kv.Key].ToArray();
                // Parts whose triangles were all rejected are left out of the result.
                if (p.Indices.Length >= 3) m.Parts.Add(p);
            }
            return m;
        }

        /// <summary>
        /// Matrices are 16 doubles in column-major order, so the translation sits at indices 12 to
        /// 14.
        /// </summary>
        static double[] Identity() => new double[]{1,0,0,0, 0,1,0,0, 0,0,1,0, 0,0,0,1};

        static double[] Mul(double[] A, double[] B)
        {
            double[] C = new double[16];
            for (int c=0;c<4;c++) for (int r=0;r<4;r++)
            {
                double sum = 0;
                // Column-major product A·B: element (r,c) is at c*4+r. Applying the result to a
                // point applies B first, then A.
                for (int k=0;k<4;k++) sum += A[k*4+r] * B[c*4+k];
                C[c*4+r] = sum;
            }
            return C;
        }

        static double[] Local(JsonElement nd)
        {
            // An explicit 16-element matrix takes precedence over translation, rotation and scale.
            if (nd.TryGetProperty("matrix", out var mat) && mat.GetArrayLength() == 16)
            {
                double[] m = new double[16];
                for (int i=0;i<16;i++) m[i] = mat[i].GetDouble();
                return m;
            }
            double tx=0,ty=0,tz=0, qx=0,qy=0,qz=0,qw=1, sx=1,sy=1,sz=1;
            if (nd.TryGetProperty("translation", out var t)) { tx=t[0].GetDouble(); ty=t[1].GetDouble(); tz=t[2].GetDouble(); }
            if (nd.TryGetProperty("rotation", out var q))
            { qx=q[0].GetDouble(); qy=q[1].GetDouble(); qz=q[2].GetDouble(); qw=q[3].GetDouble(); }
            if (nd.TryGetProperty("scale", out var sc)) { sx=sc[0].GetDouble(); sy=sc[1].GetDouble(); sz=sc[2].GetDouble(); }
            // Standard unit-quaternion-to-rotation formula; the identity quaternion (0,0,0,1)
            // gives the identity rotation.
            double r00=1-2*(qy*qy+qz*qz), r01=2*(qx*qy-qz*qw), r02=2*(qx*qz+qy*qw);
            double r10=2*(qx*qy+qz*qw), r11=1-2*(qx*qx+qz*qz), r12=2*(qy*qz-qx*qw);
            double r20=2*(qx*qz-qy*qw), r21=2*(qy*qz+qx*qw), r22=1-2*(qx*qx+qy*qy);
            // Builds T·R·S in column-major form: each rotation column is multiplied by its axis
            // scale, and the translation fills the last column.
            return new double[]{
                r00*sx, r10*sx, r20*sx, 0,
                r01*sy, r11*sy, r21*sy, 0,
                r02*sz, r12*sz, r22*sz, 0,
                tx, ty, tz, 1};
        }

        private void Node(JsonElement nodes, int i, double[] parent, int depth)
        {
            // Each node is walked at most once, and the depth limit bounds nesting, so cycles
            // and repeated children cannot cause runaway recursion.
            if (i < 0 || i >= nodes.GetArrayLength() || depth > 32 || !visited.Add(i)) return;
            var nd = nodes[i];
            // The parent is applied after the local transform, giving the world matrix that is
            // passed on to children.
            double[] W = Mul(parent, Local(nd));
            if (nd.TryGetProperty("mesh", out var mi)) Mesh(mi.GetInt32(), W);
            if (nd.TryGetProperty("children", out var ch))
                foreach (var c in ch.EnumerateArray()) Node(nodes, c.GetInt32(), W, depth + 1);
        }

        private void Mesh(int mi, double[] w)
        {
            if (!Json.TryGetProperty("meshes", out var meshes) || mi < 0 || mi >= meshes.GetArrayLength()) return;
            if (!meshes[mi].TryGetProperty("primitives", out var prims)) return;
            foreach (var pr in prims.EnumerateArray())
            {
                // Only mode 4, triangle lists, is read; a primitive without a mode counts as mode
                // 4.
                int mode = pr.TryGetProperty("mode", out var md) ? md.GetInt32() : 4;
                if (mode != 4 || !pr.TryGetProperty("attributes", out var at) ||
                    !at.TryGetProperty("POSITION", out var pa)) continue;
                double[] P = Acc(pa.GetInt32());
                if (P == null) continue;
                int n = P.Length / 3;
                int[] I;
                if (pr.TryGetProperty("indices", out var ia))
                {
                    double[] v = Acc(ia.GetInt32()); if (v == null) continue;
                    I = new int[v.Length];
                    // Index values arrive as doubles from Acc and are rounded back to integers.
                    for (int k = 0; k < v.Length; k++) I[k] = (int)Math.Round(v[k]);
                }
                else { I = new int[n]; for (int k = 0; k < n; k++) I[k] = k; }

                int mi2 = pr.TryGetProperty("material", out var ma) ? ma.GetInt32() : -1;
                if (!byMat.TryGetValue(mi2, out Part p)) { byMat[mi2] = p = Material(mi2); pos[mi2] = new List<float>(); idx[mi2] = new List<int>(); }
                var V = pos[mi2]; var F = idx[mi2];
                // Indices are offset by the vertices already in this material's list: with 4
                // vertices stored, triangle (0,1,2) becomes (4,5,6).
                int baseV = V.Count / 3;
                for (int k = 0; k < n; k++)
                {
                    double x = P[3*k], y = P[3*k+1], z = P[3*k+2];
                    // Affine transform of the point by the world matrix; the bottom row of the
                    // matrix is not used.
                    V.Add((float)(w[0]*x + w[4]*y + w[8]*z + w[12]));
                    V.Add((float)(w[1]*x + w[5]*y + w[9]*z + w[13]));
                    V.Add((float)(w[2]*x + w[6]*y + w[10]*z + w[14]));
                }
                // One or two indices left over at the end are ignored.
                for (int k = 0; k + 2 < I.Length; k += 3)
                {
                    int a0 = I[k], b0 = I[k+1], c0 = I[k+2];
                    // Triangles with an out-of-range index or a repeated vertex are skipped, while
                    // their vertices stay in the list.
                    if (a0 < 0 || b0 < 0 || c0 < 0 || a0 >= n || b0 >= n || c0 >= n || a0 == b0 || b0 == c0 || a0 == c0) continue;
                    F.Add(baseV + a0); F.Add(baseV + b0); F.Add(baseV + c0);
                }
            }
        }

        private Part Material(int mi)
        {
            // Material-less parts stay grey at 200; a listed material without baseColorFactor uses
            // linear 0.8, which Srgb turns into 231.
            var p = new Part { Color = new SKColor(200, 200, 200) };
            if (mi < 0 || !Json.TryGetProperty("materials", out var mats) || mi >= mats.GetArrayLength()) return p;
            var md = mats[mi];
            if (md.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String) p.Name = nm.GetString();
            double r=0.8,g=0.8,b=0.8,a=1;
            if (md.TryGetProperty("pbrMetallicRoughness", out var pbr) &&
                pbr.TryGetProperty("baseColorFactor", out var bc) && bc.GetArrayLength() >= 3)
            { r=bc[0].GetDouble(); g=bc[1].GetDouble(); b=bc[2].GetDouble(); if (bc.GetArrayLength()>=4) a=bc[3].GetDouble(); }
            bool blend = md.TryGetProperty("alphaMode", out var am) && am.ValueKind == JsonValueKind.String && am.GetString() == "BLEND";
            // Alpha only decides the Glass flag; the stored color is opaque.
            p.Glass = blend || a < 0.99;
            p.Color = new SKColor(Srgb(r), Srgb(g), Srgb(b));
            return p;
        }

        static byte Srgb(double v)
        {
            v = Math.Max(0, Math.Min(1, v));
            // Linear-to-sRGB encoding: 0.8 gives 1.055·0.8^(1/2.4)−0.055 ≈ 0.906, and 255 times
            // that rounds to 231.
            double s = v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1.0/2.4) - 0.055;
            return (byte)Math.Round(255 * Math.Max(0, Math.Min(1, s)));
        }

        private double[] Acc(int ai)
        {
            // Every failure to resolve the accessor returns null, which makes Mesh skip the
            // primitive.
            if (!Json.TryGetProperty("accessors", out var accs) || ai < 0 || ai >= accs.GetArrayLength()) return null;
            var a = accs[ai];
            if (!a.TryGetProperty("bufferView", out var bv) || !Json.TryGetProperty("bufferViews", out var bvs)) return null;
            int bvi = bv.GetInt32();
            if (bvi < 0 || bvi >= bvs.GetArrayLength()) return null;
            var v = bvs[bvi];
            // Only buffer 0 is read, which here is the GLB's binary chunk.
            if (v.TryGetProperty("buffer", out var buf) && buf.GetInt32() != 0) return null;
            int ct = a.GetProperty("componentType").GetInt32();
            int count = a.GetProperty("count").GetInt32();
            string ty = a.GetProperty("type").GetString();
            int tc = ty=="SCALAR"?1:ty=="VEC2"?2:ty=="VEC3"?3:ty=="VEC4"?4:ty=="MAT4"?16:0;
            // Component size is 1 byte for 5120/5121, 2 for 5122/5123, otherwise 4; an unlisted
            // type is rejected in the decode switch.
            int csz = (ct==5120||ct==5121)?1:(ct==5122||ct==5123)?2:4;
            if (tc == 0 || count < 0) return null;
            bool normalized = a.TryGetProperty("normalized", out var nz) && nz.ValueKind == JsonValueKind.True;
            long baseLong = (long)BinOff + (v.TryGetProperty("byteOffset", out var o1)?o1.GetInt32():0)
                                         + (a.TryGetProperty("byteOffset", out var o2)?o2.GetInt32():0);
            // Without byteStride, elements are tightly packed: a float VEC3 gets stride 12.
            int stride   = v.TryGetProperty("byteStride", out var st)?st.GetInt32():tc*csz;
            if (stride <= 0 || (long)count * tc > int.MaxValue) return null;
            // The last element must end inside the chunk: 3 float VEC3s at stride 12 need 24+12 =
            // 36 bytes from the start.
            if (BinOff < 0 || baseLong < BinOff || baseLong > (long)BinOff + BinLen ||
                count > 0 && baseLong + (long)stride * (count - 1) + tc * csz > (long)BinOff + BinLen) return null;
            int baseByte = (int)baseLong;
            double[] outv = new double[count*tc];
            for (int i = 0; i < count; i++)
                for (int c = 0; c < tc; c++)
                {
                    int q = baseByte + i*stride + c*csz;
                    double val;
                    switch (ct)
                    {
                        // Normalized signed values are clamped so that -128 maps to -1 rather than
                        // slightly below it.
                        case 5120: { sbyte x = (sbyte)Bytes[q]; val = normalized ? Math.Max(x / 127.0, -1) : x; break; }
                        case 5121: { byte x = Bytes[q]; val = normalized ? x / 255.0 : x; break; }
                        case 5122: { short x = BitConverter.ToInt16(Bytes,q); val = normalized ? Math.Max(x / 32767.0, -1) : x; break; }
                        case 5123: { ushort x = BitConverter.ToUInt16(Bytes,q); val = normalized ? x / 65535.0 : x; break; }
                        // 32-bit unsigned and float components ignore the normalized flag.
                        case 5125:  val = BitConverter.ToUInt32(Bytes,q); break;
                        case 5126:  val = BitConverter.ToSingle(Bytes,q); break;
                        default: return null;
                    }
                    outv[i*tc + c] = val;
                }
            return outv;
        }
    }
}
