namespace Dalmerix.Studio;

/// <summary>Dựng ảnh bằng dò tia trên tam giác của mô hình: nắng (bóng đổ), trời, một lần nảy khuếch tán,
/// đèn (độ rọi theo quang thông, lấy mẫu lại ứng viên), mặt phát sáng; phơi sáng tự động có trần, ghi PNG.
/// Đơn vị mm; độ rọi lux, độ chói cd/m².</summary>
public static class KtRayRender
{
    /// <summary>Máy ảnh: mắt E, trục F (tới), R (phải), U (lên); Fp tiêu cự điểm ảnh; Cx/Cy tâm ảnh; OrthoK &gt; 0 = song song (điểm ảnh / mm).</summary>
    public sealed class Cam { public double[] E, F, R, U; public double Fp, Cx, Cy, OrthoK; public int W, H; }
    /// <summary>Vật liệu: màu khuếch tán; Emit = độ chói tự phát RGB (cd/m²).</summary>
    public sealed class Mat { public int Rgb; public double[] Emit; }
    public sealed class Opts
    {
        public int Spp = 4, Seed = 1; public bool Lamps = true;
        /// <summary>Chữ chất lượng đã chọn (ghi vào ảnh để dựng lại cùng chất lượng).</summary>
        public string Q = "D";
        /// <summary>Chất lượng theo chữ: N nhanh, D đẹp (mặc định), C cao.</summary>
        public static Opts Of(string q) => (q ?? "").Trim().ToUpperInvariant() switch
        {
            "N" => new Opts { Spp = 2, Q = "N" }, "T" => new Opts { Spp = 16, Q = "T" }, "C" => new Opts { Spp = 32, Q = "C" }, _ => new Opts { Spp = 8 },
        };
    }
    public sealed class Stats { public double Exposure, SunAlt, Seconds; public int Tris, Lamps; }

    /// <summary>Ảnh vừa dựng, 0xRRGGBB, hàng trên cùng trước.</summary>
    public static int[] LastPixels = Array.Empty<int>();

    // ---------- đèn ----------
    /// <summary>Độ rọi (lux) tại điểm p (mm), pháp tuyến n, do một đèn, không xét che khuất. Đèn ống chia 32 đoạn.</summary>
    public static double LampLux(KtLights.Lamp l, double x, double y, double z, double nx, double ny, double nz)
    {
        if (l.Len <= 0) return PointLux(l, l.X, l.Y, l.Z, l.Lm, x, y, z, nx, ny, nz);
        const int n = 32; double s = 0, ul = Math.Sqrt(l.Ux * l.Ux + l.Uy * l.Uy + l.Uz * l.Uz);
        for (int i = 0; i < n; i++)
        {
            double t = ((i + 0.5) / n - 0.5) * l.Len / Math.Max(1e-9, ul);
            s += PointLux(l, l.X + l.Ux * t, l.Y + l.Uy * t, l.Z + l.Uz * t, l.Lm / n, x, y, z, nx, ny, nz);
        }
        return s;
    }

    static double PointLux(KtLights.Lamp l, double lx, double ly, double lz, double lm, double x, double y, double z, double nx, double ny, double nz)
    {
        double dx = (lx - x) / 1000, dy = (ly - y) / 1000, dz = (lz - z) / 1000, d2 = dx * dx + dy * dy + dz * dz;
        if (d2 < 1e-12) return 0;
        double d = Math.Sqrt(d2), cs = (dx * nx + dy * ny + dz * nz) / d;
        if (cs <= 0) return 0;
        double I;
        if (l.Mode == 0) I = lm / (4 * Math.PI);
        else
        {
            double dl = Math.Sqrt(l.Dx * l.Dx + l.Dy * l.Dy + l.Dz * l.Dz); if (dl < 1e-12) return 0;
            double cl = -(dx * l.Dx + dy * l.Dy + dz * l.Dz) / d / dl;   // góc lệch khỏi trục đèn
            if (cl <= 0) return 0;
            if (l.Mode == 1) I = lm / Math.PI * cl;
            else
            {
                double ang = Math.Acos(Math.Min(1, cl)) * 180 / Math.PI, hi = Math.Min(l.HalfIn, l.HalfOut), ho = l.HalfOut;
                if (ang >= ho) return 0;
                double f = ang <= hi ? 1 : (ho - ang) / Math.Max(1e-9, ho - hi);
                I = lm / (2 * Math.PI * (1 - Math.Cos((hi + ho) / 2 * Math.PI / 180))) * f;
            }
        }
        return I * cs / d2;
    }

    /// <summary>Ước lượng ngẫu nhiên (không chệch) độ rọi tổng của các đèn: mỗi mẫu lấy lại 16 ứng viên theo độ rọi, đèn ống lấy điểm theo chiều dài.</summary>
    public static double TestLampLux(List<KtLights.Lamp> lamps, double x, double y, double z, double nx, double ny, double nz, int samples, int seed)
    {
        var rnd = new Random(seed); double s = 0;
        for (int i = 0; i < samples; i++) s += SampleLamp(lamps, rnd, x, y, z, nx, ny, nz, out _, out _, out _);
        return s / samples;
    }

    /// <summary>Một mẫu độ rọi theo lấy mẫu lại có trọng số; trả vị trí đèn được chọn để thử che khuất.</summary>
    static double SampleLamp(List<KtLights.Lamp> lamps, Random rnd, double x, double y, double z, double nx, double ny, double nz, out double sx, out double sy, out double sz)
    {
        sx = sy = sz = 0; int n = lamps.Count; if (n == 0) return 0;
        const int M = 16; double wSum = 0, chosenF = 0;
        for (int k = 0; k < M; k++)
        {
            var l = lamps[rnd.Next(n)];
            double px = l.X, py = l.Y, pz = l.Z;
            if (l.Len > 0)
            {
                double ul = Math.Max(1e-9, Math.Sqrt(l.Ux * l.Ux + l.Uy * l.Uy + l.Uz * l.Uz)), t = (rnd.NextDouble() - 0.5) * l.Len / ul;
                px += l.Ux * t; py += l.Uy * t; pz += l.Uz * t;
            }
            double f = PointLux(l, px, py, pz, l.Lm, x, y, z, nx, ny, nz), w = f * n;   // p̂ = f, nguồn chọn đều 1/n
            wSum += w;
            if (w > 0 && rnd.NextDouble() * wSum < w) { chosenF = f; sx = px; sy = py; sz = pz; }
        }
        return chosenF > 0 ? wSum / M : 0;
    }

    /// <summary>Độ chói tự phát RGB của mặt đèn: lum (cd/m²) nhân màu theo nhiệt độ màu.</summary>
    public static double[] EmitOf(double lum, double k) => EmitRgb(lum, KtLights.Kelvin(k <= 0 ? 3000 : k));

    /// <summary>Độ chói tự phát RGB theo màu 0xRRGGBB, độ chói (Y) bằng lum.</summary>
    internal static double[] EmitRgb(double lum, int c)
    {
        double r = (c >> 16 & 255) / 255.0, g = (c >> 8 & 255) / 255.0, b = (c & 255) / 255.0, y = Math.Max(1e-6, 0.2126 * r + 0.7152 * g + 0.0722 * b);
        return new[] { lum * r / y, lum * g / y, lum * b / y };
    }

    // ---------- dò tia ----------
    sealed class Bvh
    {
        public float[] Lo = new float[3], Hi = new float[3]; public Bvh A, B; public int[] Tris;
    }
    sealed class Scene
    {
        public double[][] T; public int[] M; public double[][] N; public Bvh Root;
    }

    static Bvh Build(Scene s, List<int> ids)
    {
        var b = new Bvh(); for (int k = 0; k < 3; k++) { b.Lo[k] = float.MaxValue; b.Hi[k] = float.MinValue; }
        foreach (int i in ids) for (int v = 0; v < 3; v++) for (int k = 0; k < 3; k++)
        { float c = (float)s.T[i][3 * v + k]; if (c < b.Lo[k]) b.Lo[k] = c; if (c > b.Hi[k]) b.Hi[k] = c; }
        if (ids.Count <= 4) { b.Tris = ids.ToArray(); return b; }
        int ax = 0; for (int k = 1; k < 3; k++) if (b.Hi[k] - b.Lo[k] > b.Hi[ax] - b.Lo[ax]) ax = k;
        ids.Sort((p, q) => (s.T[p][ax] + s.T[p][3 + ax] + s.T[p][6 + ax]).CompareTo(s.T[q][ax] + s.T[q][3 + ax] + s.T[q][6 + ax]));
        int h = ids.Count / 2;
        b.A = Build(s, ids.GetRange(0, h)); b.B = Build(s, ids.GetRange(h, ids.Count - h));
        return b;
    }

    static bool HitBox(Bvh b, double[] o, double[] id, double tMax)
    {
        double t0 = 0, t1 = tMax;
        for (int k = 0; k < 3; k++)
        {
            double a = (b.Lo[k] - 1e-3 - o[k]) * id[k], c = (b.Hi[k] + 1e-3 - o[k]) * id[k];
            if (a > c) (a, c) = (c, a);
            t0 = Math.Max(t0, a); t1 = Math.Min(t1, c);
            if (t0 > t1) return false;
        }
        return true;
    }

    /// <summary>Tia gần nhất (Möller–Trumbore); -1 = không trúng.</summary>
    static int Trace(Scene s, double[] o, double[] d, ref double tBest)
    {
        var id = new[] { 1 / d[0], 1 / d[1], 1 / d[2] }; int hit = -1;
        var st = new Stack<Bvh>(); st.Push(s.Root);
        while (st.Count > 0)
        {
            var b = st.Pop();
            if (!HitBox(b, o, id, tBest)) continue;
            if (b.Tris == null) { st.Push(b.A); st.Push(b.B); continue; }
            foreach (int i in b.Tris)
            {
                var t = s.T[i];
                double e1x = t[3] - t[0], e1y = t[4] - t[1], e1z = t[5] - t[2], e2x = t[6] - t[0], e2y = t[7] - t[1], e2z = t[8] - t[2];
                double px = d[1] * e2z - d[2] * e2y, py = d[2] * e2x - d[0] * e2z, pz = d[0] * e2y - d[1] * e2x;
                double det = e1x * px + e1y * py + e1z * pz; if (Math.Abs(det) < 1e-12) continue;
                double inv = 1 / det, tx = o[0] - t[0], ty = o[1] - t[1], tz = o[2] - t[2];
                double u = (tx * px + ty * py + tz * pz) * inv; if (u < 0 || u > 1) continue;
                double qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
                double v = (d[0] * qx + d[1] * qy + d[2] * qz) * inv; if (v < 0 || u + v > 1) continue;
                double tt = (e2x * qx + e2y * qy + e2z * qz) * inv;
                if (tt > 1e-3 && tt < tBest) { tBest = tt; hit = i; }
            }
        }
        return hit;
    }

    static bool Blocked(Scene s, double[] o, double[] to)
    {
        double dx = to[0] - o[0], dy = to[1] - o[1], dz = to[2] - o[2], L = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (L < 1e-6) return false;
        double t = L - 1; return Trace(s, o, new[] { dx / L, dy / L, dz / L }, ref t) >= 0;
    }

    /// <summary>Dựng ảnh cam.W × cam.H: tam giác T (9 số mỗi cái) với vật liệu mats[M[i]], hướng nắng sun (tới mặt trời),
    /// mặt đất ở groundZ (màu đất trong bounds x0,y0,x1,y1, cỏ ngoài), đèn lamps. Ghi PNG vào path (nếu có); ảnh để ở LastPixels.</summary>
    public static string Render(List<double[]> T, List<Mat> mats, List<int> M, Cam cam, double[] sun, double groundZ, double[] bounds, Opts o,
                                string path, out Stats st, IEnumerable<KtLights.Lamp> lamps = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew(); o ??= new Opts();
        var s = new Scene { T = T.ToArray(), M = M.ToArray() };
        s.N = s.T.Select(t =>
        {
            double ux = t[3] - t[0], uy = t[4] - t[1], uz = t[5] - t[2], vx = t[6] - t[0], vy = t[7] - t[1], vz = t[8] - t[2];
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx, l = Math.Max(1e-12, Math.Sqrt(nx * nx + ny * ny + nz * nz));
            return new[] { nx / l, ny / l, nz / l };
        }).ToArray();
        if (s.T.Length > 0) s.Root = Build(s, Enumerable.Range(0, s.T.Length).ToList());
        var lampList = o.Lamps && lamps != null ? lamps.ToList() : new List<KtLights.Lamp>();
        double sl = Math.Sqrt(sun[0] * sun[0] + sun[1] * sun[1] + sun[2] * sun[2]);
        double[] sd = { sun[0] / sl, sun[1] / sl, sun[2] / sl };
        double alt = Math.Asin(Math.Clamp(sd[2], -1, 1)) * 180 / Math.PI;
        // nắng và trời theo độ cao mặt trời: trời tắt dần dưới chân trời (−6°), ráng vàng khi thấp
        double day = Math.Clamp((alt + 6) / 16, 0, 1), warm = Math.Clamp(1 - alt / 20, 0, 1);
        double sunLux = alt > 0 ? 100000 * Math.Sin(alt * Math.PI / 180) * Math.Clamp(alt / 5, 0, 1) : 0;
        double[] sunC = { 1, 1 - 0.25 * warm, 1 - 0.55 * warm };
        double skyLum = 4000 * day * day;
        double[] skyC = { 0.55 + 0.45 * warm, 0.7, 1 - 0.6 * warm };
        int W = cam.W, H = cam.H; double cx = cam.Cx != 0 ? cam.Cx : W / 2.0, cy = cam.Cy != 0 ? cam.Cy : H / 2.0;
        var hdr = new double[W * H * 3];
        int tris = s.T.Length;

        double[] Albedo(int m) { int c = m >= 0 && m < mats.Count ? mats[m].Rgb : 0xB0B0B0; return new[] { Lin(c >> 16 & 255), Lin(c >> 8 & 255), Lin(c & 255) }; }
        double[] Sky(double[] d)
        {
            double h = Math.Max(0, d[2]), k = skyLum * (0.6 + 0.4 * (1 - h));
            return new[] { skyC[0] * k, skyC[1] * k, skyC[2] * k };
        }
        // Độ rọi trực tiếp (nắng + đèn) tại p, pháp tuyến n.
        double[] Direct(double[] p, double[] n, Random r)
        {
            var e = new double[3];
            double ns = n[0] * sd[0] + n[1] * sd[1] + n[2] * sd[2];
            if (sunLux > 0 && ns > 0 && (s.Root == null || !Blocked(s, Off(p, n), new[] { p[0] + sd[0] * 1e6, p[1] + sd[1] * 1e6, p[2] + sd[2] * 1e6 })))
                for (int k = 0; k < 3; k++) e[k] += sunLux * ns * sunC[k];
            if (lampList.Count > 0)
            {
                double lx = SampleLamp(lampList, r, p[0], p[1], p[2], n[0], n[1], n[2], out var qx, out var qy, out var qz);
                if (lx > 0 && (s.Root == null || !Blocked(s, Off(p, n), new[] { qx, qy, qz }))) for (int k = 0; k < 3; k++) e[k] += lx;
            }
            return e;
        }

        System.Threading.Tasks.Parallel.For(0, H, py =>
        {
            var r = new Random(o.Seed * 7919 + py);
            for (int px = 0; px < W; px++)
            {
                double ar = 0, ag = 0, ab = 0;
                for (int sp = 0; sp < o.Spp; sp++)
                {
                    double fx = px + r.NextDouble() - cx, fy = cy - (py + r.NextDouble());
                    double[] org, dir;
                    if (cam.OrthoK > 0)
                    {
                        org = new double[3]; for (int k = 0; k < 3; k++) org[k] = cam.E[k] + (cam.R[k] * fx + cam.U[k] * fy) / cam.OrthoK;
                        dir = (double[])cam.F.Clone();
                    }
                    else
                    {
                        org = cam.E; dir = new double[3]; for (int k = 0; k < 3; k++) dir[k] = cam.F[k] * cam.Fp + cam.R[k] * fx + cam.U[k] * fy;
                    }
                    Norm(dir);
                    var c = Shade(org, dir, 0, r);
                    ar += c[0]; ag += c[1]; ab += c[2];
                }
                int i = (py * W + px) * 3; hdr[i] = ar / o.Spp; hdr[i + 1] = ag / o.Spp; hdr[i + 2] = ab / o.Spp;
            }
        });

        double[] Shade(double[] org, double[] dir, int depth, Random r)
        {
            double t = 1e12; int hit = s.Root == null ? -1 : Trace(s, org, dir, ref t);
            double tg = dir[2] < -1e-9 ? (groundZ - org[2]) / dir[2] : double.MaxValue;
            double[] p, n, alb;
            if (hit >= 0 && t < tg)
            {
                p = new[] { org[0] + dir[0] * t, org[1] + dir[1] * t, org[2] + dir[2] * t };
                n = (double[])s.N[hit].Clone();
                if (n[0] * dir[0] + n[1] * dir[1] + n[2] * dir[2] > 0) { n[0] = -n[0]; n[1] = -n[1]; n[2] = -n[2]; }
                int m = s.M[hit];
                var em = m >= 0 && m < mats.Count ? mats[m].Emit : null;
                if (em != null) return (double[])em.Clone();
                alb = Albedo(m);
            }
            else if (tg < double.MaxValue && tg > 1e-3)
            {
                p = new[] { org[0] + dir[0] * tg, org[1] + dir[1] * tg, groundZ }; n = new[] { 0.0, 0, 1 };
                bool inside = bounds != null && bounds.Length >= 4 && p[0] >= bounds[0] && p[0] <= bounds[2] && p[1] >= bounds[1] && p[1] <= bounds[3];
                alb = inside ? new[] { 0.35, 0.33, 0.3 } : new[] { 0.12, 0.2, 0.08 };
            }
            else return Sky(dir);
            var e = Direct(p, n, r);
            // một lần nảy: tia khuếch tán theo cos, mang độ chói của trời hoặc mặt bị trúng
            var bd = CosDir(n, r);
            double[] li;
            if (depth < 1) li = Shade(Off(p, n), bd, depth + 1, r);
            else { double tt = 1e12; li = s.Root != null && Trace(s, Off(p, n), bd, ref tt) >= 0 ? new double[3] : Sky(bd); }
            for (int k = 0; k < 3; k++) e[k] += Math.PI * li[k];
            return new[] { alb[0] * e[0] / Math.PI, alb[1] * e[1] / Math.PI, alb[2] * e[2] / Math.PI };
        }

        // phơi sáng thích nghi một phần (như mắt): cảnh sáng vẫn sáng hơn cảnh tối; dưới 1 cd/m² không kéo sáng thêm
        // trung bình theo log (mặt đèn nhỏ rất chói không kéo tối cả ảnh)
        double sumY = 0; for (int i = 0; i < W * H; i++) sumY += Math.Log(1e-3 + 0.2126 * hdr[3 * i] + 0.7152 * hdr[3 * i + 1] + 0.0722 * hdr[3 * i + 2]);
        double meanY = Math.Exp(sumY / Math.Max(1, W * H)), exposure = 0.18 / (Math.Pow(Math.Max(meanY, 1.0), 0.75) * Math.Pow(100, 0.25));
        var pix = new int[W * H];
        for (int i = 0; i < W * H; i++)
        {
            int C(double v) { v *= exposure; v = v / (1 + v * 0.25); return (int)Math.Clamp(Math.Round(255 * (v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055)), 0, 255); }
            pix[i] = C(hdr[3 * i]) << 16 | C(hdr[3 * i + 1]) << 8 | C(hdr[3 * i + 2]);
        }
        LastPixels = pix;
        st = new Stats { Exposure = exposure, SunAlt = alt, Seconds = sw.Elapsed.TotalSeconds, Tris = tris, Lamps = lampList.Count };
        if (!string.IsNullOrEmpty(path))
        {
            using var bmp = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(W, H, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));
            var px = pix.Select(v => unchecked((int)0xFF000000) | v).ToArray();
            System.Runtime.InteropServices.Marshal.Copy(px, 0, bmp.GetPixels(), px.Length);
            using var img = SkiaSharp.SKImage.FromBitmap(bmp);
            using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 92);
            File.WriteAllBytes(path, data.ToArray());
        }
        return $"{W}×{H}, {tris} tam giác, {o.Spp} mẫu/điểm ảnh, " + (alt < -6 ? "ban đêm" : alt < 6 ? "chạng vạng" : "ban ngày")
             + (lampList.Count > 0 ? ", " + lampList.Count + " đèn" : "") + ", " + st.Seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";
    }

    static double Lin(int c) { double v = c / 255.0; return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }
    static void Norm(double[] d) { double l = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]); d[0] /= l; d[1] /= l; d[2] /= l; }
    static double[] Off(double[] p, double[] n) => new[] { p[0] + n[0] * 0.5, p[1] + n[1] * 0.5, p[2] + n[2] * 0.5 };
    static double[] CosDir(double[] n, Random r)
    {
        double u1 = r.NextDouble(), u2 = r.NextDouble(), rr = Math.Sqrt(u1), ph = 2 * Math.PI * u2;
        double a = rr * Math.Cos(ph), b = rr * Math.Sin(ph), c = Math.Sqrt(Math.Max(0, 1 - u1));
        double[] t = Math.Abs(n[0]) < 0.9 ? new[] { 0.0, -n[2], n[1] } : new[] { -n[2], 0.0, n[0] }; Norm(t);
        double[] bt = { n[1] * t[2] - n[2] * t[1], n[2] * t[0] - n[0] * t[2], n[0] * t[1] - n[1] * t[0] };
        return new[] { a * t[0] + b * bt[0] + c * n[0], a * t[1] + b * bt[1] + c * n[1], a * t[2] + b * bt[2] + c * n[2] };
    }
}
