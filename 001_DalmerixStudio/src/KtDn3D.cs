/*
 * Turns per-entity data in a CAD document into 3D meshes and adds them to a Model3D, then tests
 * the resulting centrelines against structural solids. AddTo is the entry point: it calls AddDucts
 * first, which meshes polylines that carry DuctApp data and then the duct network from KtDuctNet.
 * AddTo then sorts VNM_DN entities into anchor inserts ("NEN") and drawable objects, maps each
 * object to a level by floor name, and shifts it from its anchor into level coordinates. Every
 * object becomes boxes or tube meshes tagged with a Cat and Sub, and is counted in Stats. Pipes,
 * stacks and ducts also record Runs, which Clashes later walks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ACadSharp.Entities;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Dựng hệ điện nước + ống gió vào không gian 3D của Kết cấu 3D, toàn bộ từ XData trên thực thể: thiết bị điện,
/// ống luồn dây đi trần, ống đồng điều hòa nổi, đường ống cấp/thoát nước, ống đứng xuyên sàn, phễu/hố ga/van/điểm chờ,
/// ống gió kích thước (LORLEFEN_DUCT) và mạng ống gió. Kèm kiểm tra va chạm giữa tuyến ống với dầm/cột.</summary>
public static class KtDn3D
{
    /// <summary>
    /// Every number formatted with "0" and every value parsed by Num goes through this culture, so
    /// the decimal separator does not depend on the machine's settings.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>XData ống gió LORLEFEN_DUCT {hình, rộng, cao, cao độ tâm (mm), loại}; cao độ dọc ống LORLEFEN_PIPEZ; lớp ống gió.</summary>
    public const string DuctApp = "LORLEFEN_DUCT", PipeZApp = "LORLEFEN_PIPEZ", DuctLayer = "DH-ONGGIO";

    /// <summary>
    /// This is the same set of four codes that IsDn accepts, and the same Cat values stamped on the
    /// items AddTo, AddDucts and AddDuctNet create.
    /// </summary>
    public static readonly string[] Cats = { "DIEN", "CAPNUOC", "THOATNUOC", "ONGGIO" };

    /// <summary>Thông số ống gió: hình (R chữ nhật, T tròn), loại gió, rộng, cao, cao độ tâm (mm).</summary>
    public sealed class Duct
    {
        /// <summary>
        /// These defaults only matter for a Duct built with new. DuctOf overwrites every field and
        /// falls back to "CAP" only for Kind. For shape "T", W is the diameter and H is ignored by
        /// the mesh and the name.
        /// </summary>
        public string Shape = "R"; public string Kind = "CAP"; public double W = 400, H = 300, Z = 2800;
        /// <summary>
        /// For round ducts the width doubles as the diameter, matching how DuctName and AddDucts
        /// use W.
        /// </summary>
        public double D => W;
    }
    public static bool IsDn(string cat) => cat == "DIEN" || cat == "CAPNUOC" || cat == "THOATNUOC" || cat == "ONGGIO";
    /// <summary>Đọc xData ống gió (LORLEFEN_DUCT {hình, rộng, cao, cao độ tâm, loại}); null nếu không phải ống gió.</summary>
    public static Duct DuctOf(Entity e)
    {
        // At least four values are required (shape, width, height, centre elevation). A fifth
        // value, if present, is the kind, which otherwise defaults to "CAP".
        var v = Kx.Values(e, DuctApp);
        if (v.Count < 4) return null;
        // Any value that is not a boxed double, including a boxed int or a string, reads as 0
        // here, so that dimension comes out as zero.
        Func<object, double> d = o => o is double dd ? dd : 0;
        return new Duct { Shape = Convert.ToString(v[0], IC), W = d(v[1]), H = d(v[2]), Z = d(v[3]), Kind = v.Count > 4 ? Convert.ToString(v[4], IC) : "CAP" };
    }
    public static void WriteDuct(Entity e, Duct d)
    {
        // The values are written in the same order DuctOf reads them, so a write followed by a
        // read returns all five fields unchanged.
        Kx.Set(e, DuctApp, [d.Shape, d.W, d.H, d.Z, d.Kind]);
    }
    /// <summary>
    /// Filled in one pass by AddTo, AddDucts and AddDuctNet. The counters are object counts. WireM,
    /// PipeM and DuctM are metres: plan length in mm divided by 1000.
    /// </summary>
    public sealed class Stats {
        /// <summary>
        /// Skipped counts objects with no matching anchor or level, plus one for each failed
        /// duct-network build.
        /// </summary>
        public int Devs, Wires, Pipes, Stacks, Marks, Skipped, Ducts; public double WireM, PipeM, DuctM;
        public KtDuctNet.Net DuctNet; public int Fittings, Terms;
        /// <summary>Tuyến tâm từng ống (để kiểm tra va chạm với kết cấu).</summary>
        public readonly List<Run> Runs = new();
        /// <summary>Điểm nối giữa các phần tử mạng ống gió.</summary>
        public readonly List<Port> Ports = new();
    }
    /// <summary>Đầu nối giữa 2 phần tử ống gió tại tọa độ X, Y, Z của tầng Level.</summary>
    public sealed class Port { public object A, B; public double X, Y, Z; public int Level; public bool Flow; }
    /// <summary>Tuyến tâm một ống: các điểm 3D, bán kính (hoặc nửa cạnh lớn) và tầng.</summary>
    public sealed class Run { public object Owner; public string Cat, Sub; public System.Collections.Generic.List<double[]> Pts; public double R; public int Level; }
    /// <summary>
    /// Anchor read from a "NEN" insert: system and floor identify it, and Dx/Dy (fields 7 and 8)
    /// are subtracted from object coordinates before the level's own Dx/Dy is added.
    /// </summary>
    sealed class Cp { public string Sys, Floor; public double Dx, Dy; }
    /// <summary>
    /// Device centre in level coordinates plus its mid-height Zc. Wire ends use it to drop or rise
    /// to the device.
    /// </summary>
    sealed class Dev { public double X, Y, Zc; }
    /// <summary>
    /// The table gives each object a stable integer the first time it is seen. Because entries are
    /// weak, it does not keep owners alive.
    /// </summary>
    static readonly ConditionalWeakTable<object, object> ids = new();
    static int nid;
    /// <summary>
    /// A null object always maps to "-". Interlocked makes the counter increment atomic if Clashes
    /// runs on several threads.
    /// </summary>
    static string RuntimeHelpersKey(object o) => o == null ? "-" : ids.GetValue(o, _ => Interlocked.Increment(ref nid)).ToString();
    /// <summary>Kiểu thực thể IFC cho đối tượng điện nước/ống gió: phụ kiện ống gió → FLOWFITTING, miệng gió → FLOWTERMINAL,
    /// ống → FLOWSEGMENT; thiết bị điện theo nhóm ký hiệu; van → FLOWCONTROLLER, hố ga → DISTRIBUTIONCHAMBERELEMENT, phễu → FLOWTERMINAL.</summary>
    public static string IfcType(object owner)
    {
        // The checks run in order, so a KtDuctNet.Fitting wins, then an entity with air-terminal
        // data, then an entity with duct data, and only after that the DnCad record.
        if (owner is KtDuctNet.Fitting) return "IFCFLOWFITTING";
        if (owner is Entity en0 && Kx.Has(en0, "LORLEFEN_AIRTERM")) return "IFCFLOWTERMINAL";
        if (owner is Entity en1 && Kx.Has(en1, DuctApp)) return "IFCFLOWSEGMENT";
        var f = owner is Entity en ? DnCad.Get(en) : null;
        switch (At(f, 0))
        {
            // Symbol groups K and P map to a controller and group E to an energy-conversion
            // device. An unknown symbol code or any other group maps to a terminal.
            case "DEV": { var s = TorvoLia.DnSym.Of(At(f, 3)); return s == null ? "IFCFLOWTERMINAL" : s.Grp == 'K' || s.Grp == 'P' ? "IFCFLOWCONTROLLER" : s.Grp == 'E' ? "IFCENERGYCONVERSIONDEVICE" : "IFCFLOWTERMINAL"; }
            // Mark codes other than VAN, HG and PHEU, including an empty code, map to a fitting.
            case "MARK": return At(f, 3) switch { "VAN" => "IFCFLOWCONTROLLER", "HG" => "IFCDISTRIBUTIONCHAMBERELEMENT", "PHEU" => "IFCFLOWTERMINAL", _ => "IFCFLOWFITTING" };
            // This branch also covers a null record, because At returns "" for a null array.
            default: return "IFCFLOWSEGMENT";  // ống điện/nước/ongdh/mạng
        }
    }
    /// <summary>Thuộc tính mô tả cho thực thể điện nước/ống gió (nhấn chọn → bảng phải); trả về tên hiển thị.</summary>
    public static string Describe(Entity e, List<string[]> props)
    {
        // The air-terminal test comes before the duct test, so an entity carrying both kinds of
        // data is described as a terminal. Each branch appends [label, value] rows and returns the
        // title.
        var t = KtDuctNet.TermOf(e);
        if (t != null) { props.Add(["Loại gió", t.Kind == "HOI" ? "hồi" : t.Kind == "THAI" ? "thải" : "cấp"]); props.Add(["Lưu lượng (m³/h)", t.Q.ToString("0", IC)]); props.Add(["Kích thước (mm)", t.Shape == "T" ? "Ø" + t.W.ToString("0", IC) : t.W.ToString("0", IC) + "×" + t.H.ToString("0", IC)]); props.Add(["Cao độ mặt (mm)", t.Z.ToString("0", IC)]); return KtDuctNet.TermName(t); }
        var d = DuctOf(e);
        if (d != null) { props.Add(["Loại gió", d.Kind == "HOI" ? "hồi" : d.Kind == "THAI" ? "thải" : "cấp"]); props.Add(["Kích thước (mm)", d.Shape == "T" ? "Ø" + d.W.ToString("0", IC) : d.W.ToString("0", IC) + "×" + d.H.ToString("0", IC)]); props.Add(["Cao độ tâm (mm)", d.Z.ToString("0", IC)]); return DuctName(d); }
        var f = DnCad.Get(e);
        var system = At(f, 0);
        var floor = At(f, 2);
        // The floor row (field 2) is added before the switch, so every DnCad kind that has a floor
        // shows it first.
        if (!string.IsNullOrEmpty(floor)) props.Add(["Tầng", floor]);
        switch (system)
        {
            case "DEV":
            {
                var s = TorvoLia.DnSym.Of(At(f, 3));
                var what = s != null ? s.Name : At(f, 3);
                props.Add(["Mã", At(f, 3)]);
                props.Add(["Hệ", DnCad.SysTitle(At(f, 1))]);
                if (At(f, 7) != "") props.Add(["Lộ", At(f, 7)]);
                if (At(f, 9) != "") props.Add(["Phòng", At(f, 9)]);
                // Mounting height uses field 12 when it is positive, otherwise the symbol's H. For
                // example, field "0" with symbol H 1200 shows "1200". The row is omitted if
                // neither value is positive.
                var mh = Num(At(f, 12)); if (mh <= 0 && s != null) mh = s.H; if (mh > 0) props.Add(["Cao lắp đặt (mm)", mh.ToString("0", IC)]);
                // Power follows the same rule: field 11 first, then the symbol's P, and no row
                // unless the result is above zero.
                var pw = Num(At(f, 11)); if (pw <= 0 && s != null) pw = s.P; if (pw > 0) props.Add(["Công suất (W)", pw.ToString("0", IC)]);
                if (s is { Spec.Length: > 0 }) props.Add(["Quy cách", s.Spec]);
                // The title is the symbol name, or the raw code when the symbol is unknown,
                // followed by the room from field 9 after a dash when that field is set.
                return what + (At(f, 9) != "" ? " — " + At(f, 9) : "");
            }
            case "DAY":
                props.Add(["Hệ", DnCad.SysTitle(At(f, 1))]);
                if (At(f, 3) != "") props.Add(["Lộ", At(f, 3)]);
                return "Ống luồn dây điện" + (At(f, 3) != "" ? " lộ " + At(f, 3) : "");
            case "ONGDH":
                return "Ống đồng điều hòa";
            case "ONG":
                // For ONG, field 3 is the pipe-system code and field 4 the diameter, shown exactly
                // as stored without parsing.
                props.Add(["Hệ ống", PipeName(At(f, 3))]); props.Add(["Đường kính (mm)", At(f, 4)]);
                return Cap(PipeName(At(f, 3))) + " Ø" + At(f, 4);
            case "TRUC":
                // For TRUC, the fields shift by one: 3 is the stack code, 4 the pipe-system code,
                // 5 the diameter.
                props.Add(["Mã trục", At(f, 3)]); props.Add(["Hệ ống", PipeName(At(f, 4))]); props.Add(["Đường kính (mm)", At(f, 5)]);
                return "Trục " + At(f, 3) + " Ø" + At(f, 5);
            case "MARK":
                return At(f, 3) switch
                {
                    "PHEU" => "Phễu thu sàn", "HG" => "Hố ga", "VAN" => "Van khóa",
                    "DCL" => "Điểm chờ nước lạnh", "DCN" => "Điểm chờ nước nóng", _ => "Ký hiệu " + At(f, 3)
                };
            default: return "Điện nước";
        }
    }
    /// <summary>
    /// Upper-cases only the first character, so PipeName text, which starts in lowercase, can begin
    /// a title. Null and "" are returned unchanged.
    /// </summary>
    static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>Tên hiển thị của ống gió: loại gió và kích thước (Ø khi tròn, W×H khi chữ nhật).</summary>
    public static string DuctName(Duct d) => (d.Kind == "HOI" ? "Ống gió hồi" : d.Kind == "THAI" ? "Ống gió thải" : "Ống gió cấp")
        + " " + (d.Shape == "T" ? "Ø" + d.W.ToString("0", IC) : d.W.ToString("0", IC) + "×" + d.H.ToString("0", IC));
    /// <summary>Cao độ dọc ống trên từng đỉnh của polyline mặt bằng (mm, tính từ sàn tầng) theo LORLEFEN_PIPEZ: "S", z đầu, dốc %
    /// → hạ dần theo chiều dài; kiểu khác → z từng đỉnh (thiếu thì lấy giá trị cuối). Không có → null.</summary>
    public static double[] ZProfile(Entity e, List<double[]> plan)
    {
        // Needs a mode plus at least one value and at least two plan points. The returned heights
        // index plan's points, and those include the arc samples PlanPts adds.
        var d = Kx.Values(e, PipeZApp);
        if (d.Count < 2 || plan.Count < 2) return null;
        var mode = Convert.ToString(d[0], IC);
        // OfType keeps only boxed doubles, so a non-double entry is dropped and the values after
        // it move up one index.
        var nums = d.Skip(1).OfType<double>().ToList();
        if (nums.Count == 0) return null;
        var z = new double[plan.Count];
        if (mode == "S")
        {
            // Slope mode: z falls by slope percent of the cumulative plan length. For example,
            // "S", 300, 2 over points (0,0), (1000,0), (1000,500) gives 300, 280, 270.
            double start = nums[0], slope = nums.Count > 1 ? nums[1] : 0, acc = 0; z[0] = start;
            for (int i = 1; i < plan.Count; i++)
            {
                acc += Math.Sqrt(Math.Pow(plan[i][0] - plan[i - 1][0], 2) + Math.Pow(plan[i][1] - plan[i - 1][1], 2));
                z[i] = start - slope / 100.0 * acc;
            }
        }
        else
            for (int i = 0; i < plan.Count; i++) z[i] = nums[Math.Min(i, nums.Count - 1)];
        return z;
    }

    /// <summary>Ống hộp chữ nhật W×H (mm) dọc tâm pts: mỗi đoạn 6 mặt phẳng; tam giác 9 tọa độ như Tube.</summary>
    static float[] RectTube(List<double[]> pts, double W, double H)
    {
        // Each segment is meshed separately, with no mitre at bends. Each one emits six faces of
        // two triangles, which is 108 floats.
        var o = new List<float>();
        for (int k = 0; k + 1 < pts.Count; k++)
        {
            var A = pts[k]; var B = pts[k + 1];
            double dx = B[0] - A[0], dy = B[1] - A[1], dz = B[2] - A[2];
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Segments shorter than 1e-6 are skipped, so repeated points add nothing.
            if (len < 1e-6) continue;
            var axis = new[] { dx / len, dy / len, dz / len };
            // For a horizontal axis (1,0,0), u becomes (0,-1,0) and v becomes (0,0,1). That puts W
            // across the run and H vertical. Axes within about 8° of vertical use X for u instead,
            // because their cross product with Z would be near zero.
            var u = Math.Abs(axis[2]) < 0.99 ? Unit(Cross(axis, new[] { 0d, 0, 1 })) : new[] { 1d, 0, 0 };
            var v = Unit(Cross(u, axis));
            Func<double[], double, double, double[]> P = (c, su, sv) => new[]
            {
                c[0] + u[0] * su * W / 2 + v[0] * sv * H / 2,
                c[1] + u[1] * su * W / 2 + v[1] * sv * H / 2,
                c[2] + u[2] * su * W / 2 + v[2] * sv * H / 2,
            };
            var a0 = P(A, -1, -1); var a1 = P(A, 1, -1); var a2 = P(A, 1, 1); var a3 = P(A, -1, 1);
            var b0 = P(B, -1, -1); var b1 = P(B, 1, -1); var b2 = P(B, 1, 1); var b3 = P(B, -1, 1);
            // The first two quads are the end caps and the remaining four are the sides. Each quad
            // is split into the triangles (q0,q1,q2) and (q0,q2,q3).
            foreach (var (q0, q1, q2, q3) in new[] { (a0, a3, a2, a1), (b0, b1, b2, b3), (a0, a1, b1, b0), (a1, a2, b2, b1), (a2, a3, b3, b2), (a3, a0, b0, b3) })
                foreach (var p in new[] { q0, q1, q2, q0, q2, q3 })
                { o.Add((float)p[0]); o.Add((float)p[1]); o.Add((float)p[2]); }
        }
        return o.ToArray();
    }

    /// <summary>
    /// A null array or an index past the end yields "", so missing fields compare as empty instead
    /// of throwing.
    /// </summary>
    static string At(string[] a, int i) => a != null && i < a.Length ? a[i] : "";
    /// <summary>
    /// Unparsable or empty text gives 0, and callers treat anything ≤ 0 as "use the default".
    /// </summary>
    static double Num(string s) => double.TryParse(s, System.Globalization.NumberStyles.Float, IC, out var v) ? v : 0;

    /// <summary>Ống tròn bán kính r (mm) dọc polyline: mỗi đoạn n mặt cùng nắp hai đầu (nhóm 9 tọa độ = 1 tam giác).</summary>
    static float[] Tube(List<double[]> pts, double r, int n = 8)
    {
        // For each of the n steps around a segment, the tube emits a side quad as two triangles
        // plus one cap triangle fanned to A and one to B. That is 36 floats per step, 288 per
        // segment when n is 8. Joints between segments are not mitred.
        var o = new List<float>();
        for (int k = 0; k + 1 < pts.Count; k++)
        {
            var A = pts[k]; var B = pts[k + 1];
            double dx = B[0] - A[0], dy = B[1] - A[1], dz = B[2] - A[2];
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len < 1e-6) continue;
            var axis = new[] { dx / len, dy / len, dz / len };
            // Within about 25° of vertical, the reference switches from Z to X, so the cross
            // product stays well away from zero.
            var u = Math.Abs(axis[2]) < 0.9 ? Unit(Cross(axis, new[] { 0d, 0, 1 })) : Unit(Cross(axis, new[] { 1d, 0, 0 }));
            // No normalising is needed here because axis and u are already unit length and
            // perpendicular.
            var v = Cross(axis, u);
            Func<double[], double, double[]> P = (c, t) => [c[0] + r * (Math.Cos(t) * u[0] + Math.Sin(t) * v[0]), c[1] + r * (Math.Cos(t) * u[1] + Math.Sin(t) * v[1]), c[2] + r * (Math.Cos(t) * u[2] + Math.Sin(t) * v[2])];
            for (int i = 0; i < n; i++)
            {
                double t0 = 2 * Math.PI * i / n, t1 = 2 * Math.PI * (i + 1) / n;
                var a0 = P(A, t0); var a1 = P(A, t1); var b1 = P(B, t1); var b0 = P(B, t0);
                foreach (var p in new[] { a0, a1, b1, a0, b1, b0, A, a1, a0, B, b0, b1 })
                { o.Add((float)p[0]); o.Add((float)p[1]); o.Add((float)p[2]); }
            }
        }
        return o.ToArray();
    }
    static double[] Cross(double[] a, double[] b) => [a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]];
    /// <summary>
    /// A near-zero vector returns (1,0,0) instead of dividing by zero, so frames never contain NaN.
    /// </summary>
    static double[] Unit(double[] a) { double l = Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]); return l < 1e-12 ? [1, 0, 0] : [a[0] / l, a[1] / l, a[2] / l]; }

    /// <summary>Hộp quay quanh tâm (x,y) góc rot (rad, 0 = trục X model), rộng w (ngang), sâu y0..y1 (dọc),
    /// cao z0..z1. Dùng chung cho thiết bị điện, phễu, hố ga, van, điểm chờ.</summary>
    static List<Model3D.Item> Box(double x, double y, double rot, double w, double y0, double y1, double z0, double z1)
    {
        // Local (lx, ly) is rotated by rot and then translated to (x, y). Width is symmetric about
        // local y = 0, and depth runs from y0 to y1, so y0 = 0 places the whole box on one side of
        // the insert line.
        var cs = Math.Cos(rot); var sn = Math.Sin(rot);
        Func<double, double, double[]> P = (lx, ly) => [x + lx * cs - ly * sn, y + lx * sn + ly * cs];
        // The four rotated corners, in order, and the z range go to KtLive3D.BoxItems.
        return KtLive3D.BoxItems([P(-w / 2, y0), P(w / 2, y0), P(w / 2, y1), P(-w / 2, y1)], z0, z1);
    }

    static List<double[]> PlanPts(LwPolyline pl)
    {
        var pts = new List<double[]>();
        // A closed polyline gets an extra segment from the last vertex back to the first, so its
        // first point repeats at the end. A single vertex yields one point.
        var v = pl.Vertices; int n = v.Count; bool closed = pl.IsClosed; int segs = closed ? n : n - 1;
        if (n == 0) return pts;
        pts.Add([v[0].Location.X, v[0].Location.Y]);
        for (int i = 0; i < segs; i++)
        {
            var a = v[i].Location; var b = v[(i + 1) % n].Location; double bulge = v[i].Bulge;
            if (Math.Abs(bulge) > 1e-9)
            {
                // Bulge is tan(θ/4), so θ is the signed included angle.
                double theta = 4 * Math.Atan(bulge);
                double d = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (d >= 1e-9)
                {
                    // R is signed and takes the sign of θ. The centre lies h along the left normal
                    // (-uy, ux) from the chord midpoint. For bulge 1 (a semicircle), θ = π, R =
                    // d/2, h = 0, so the centre is the midpoint.
                    double R = d / (2 * Math.Sin(theta / 2));
                    double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
                    double ux = (b.X - a.X) / d, uy = (b.Y - a.Y) / d;
                    double h = R * Math.Cos(theta / 2); double cx = mx - uy * h; double cy = my + ux * h; double rr = Math.Abs(R);
                    double a0 = Math.Atan2(a.Y - cy, a.X - cx);
                    // One piece per 15° of arc, with a minimum of two. A semicircle gets 12
                    // pieces, so 11 interior points are added, then b.
                    int mseg = Math.Max(2, (int)Math.Ceiling(Math.Abs(theta) / (Math.PI / 12)));
                    for (int k = 1; k < mseg; k++)
                    { double t = a0 + theta * k / mseg; pts.Add([cx + rr * Math.Cos(t), cy + rr * Math.Sin(t)]); }
                    pts.Add([b.X, b.Y]);
                }
            }
            else pts.Add([b.X, b.Y]);
        }
        return pts;
    }

    /// <summary>
    /// Sums only XY distances, so vertical legs and slopes do not add length.
    /// </summary>
    static double PlanLen(List<double[]> p) { double s = 0; for (int i = 0; i + 1 < p.Count; i++) s += Math.Sqrt(Math.Pow(p[i + 1][0] - p[i][0], 2) + Math.Pow(p[i + 1][1] - p[i][1], 2)); return s; }

    /// <summary>
    /// Unknown codes fall through to a generic text that carries the code.
    /// </summary>
    public static string PipeName(string s) => s switch { "C" => "ống cấp nước lạnh", "N" => "ống cấp nước nóng", "X" => "ống thoát xí", "R" => "ống thoát rửa", "M" => "ống thoát mưa", "H" => "ống thông hơi", _ => "ống " + s };
    /// <summary>
    /// "R" has no case of its own, so it shares the Waste colour with unknown codes.
    /// </summary>
    static SKColor PipeCol(string s) => s switch { "C" => Cold, "N" => Hot, "X" => Soil, "M" => Rain, "H" => Vent, _ => Waste };
    /// <summary>
    /// Only C and N count as CAPNUOC. Every other code, including unknown ones, is treated as
    /// THOATNUOC.
    /// </summary>
    static string PipeCat(string s) => s is "C" or "N" ? "CAPNUOC" : "THOATNUOC";

    static readonly SKColor DuctSup = new(150, 200, 230), DuctRet = new(170, 220, 170), DuctExh = new(200, 190, 150),
        Conduit = new(236, 146, 44), Copper = new(184, 115, 51), Cold = new(40, 116, 214), Hot = new(214, 64, 52),
        Soil = new(128, 88, 58), Waste = new(150, 150, 150), Rain = new(58, 158, 92), Vent = new(166, 160, 84),
        Light = new(252, 240, 196), Plate = new(244, 244, 240), Panel = new(118, 124, 134), Unit3 = new(232, 234, 236),
        Dark = new(84, 84, 84);

    /// <summary>Dựng toàn bộ điện nước + ống gió vào mô hình 3D; mỗi đối tượng vào tầng ghi trong XData, tọa độ dời từ mặt bằng
    /// nền về tầng. Bản vẽ không có dữ liệu điện nước thì chỉ dựng ống gió (nếu có).</summary>
    public static Stats AddTo(Model3D model, ACadSharp.CadDocument doc, List<KtLive3D.Level> levels, double slab,
        System.Collections.Generic.ICollection<string> hidden, List<string> warn)
    {
        var st = new Stats();
        // Without a document or any level, an empty Stats is returned and nothing is added.
        if (doc == null || levels == null || levels.Count == 0) return st;
        // Ducts are built before the other categories are checked, and regardless of whether any
        // VNM_DN data exists.
        AddDucts(model, doc, levels, hidden, st);
        bool wantDN = hidden == null || !hidden.Contains("DIEN");
        bool wantCN = hidden == null || !hidden.Contains("CAPNUOC");
        bool wantTN = hidden == null || !hidden.Contains("THOATNUOC");
        if (!wantDN && !wantCN && !wantTN) return st;
        var dn = new List<Tuple<Entity, string[]>>();
        var cps = new List<Cp>();
        foreach (var e in doc.Entities)
        {
            if (!Kx.Has(e, "VNM_DN")) continue;
            var d = DnCad.Get(e);
            if (d == null || d.Length < 3) continue;
            // "NEN" records become anchors only when the entity is an Insert. They are never
            // drawn.
            if (d[0] == "NEN") { if (e is Insert ins) cps.Add(new Cp { Sys = d[1], Floor = d[2], Dx = Num(At(d, 7)), Dy = Num(At(d, 8)) }); continue; }
            if (d[0] is "DEV" or "DAY" or "ONGDH" or "ONG" or "TRUC" or "MARK") dn.Add(Tuple.Create(e, d));
        }
        // At least one anchor and one drawable object are both required. Otherwise only the ducts
        // from AddDucts remain.
        if (cps.Count == 0 || dn.Count == 0) return st;
        // Returns the first level whose name matches field 2, ignoring case. A result of -1 makes
        // the caller count the object as skipped.
        int lvOf(string name) => levels.FindIndex(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        // The system must match exactly and the floor ignoring case, so each system on each floor
        // needs its own anchor.
        Cp cpOf(string sys, string fl) => cps.FirstOrDefault(c => c.Sys == sys && string.Equals(c.Floor, fl, StringComparison.OrdinalIgnoreCase));
        double Ceil(int i)
        {
            // When CeilZ is NaN, the ceiling is the level top minus the slab. For example, Z1 3300
            // with slab 120 gives 3180.
            var l = levels[i]; return double.IsNaN(l.CeilZ) ? l.Z1 - slab : l.CeilZ;
        }
        // 3) hộp thiết bị điện (ổ cắm/công tắc/đèn/quạt/tủ/máy) + ống luồn dây, ống đồng nối tới thiết bị
        Action<List<Model3D.Item>, Entity, int, SKColor, string, string> Add = (its, owner, lv, col, cat, sub) =>
        {
            int start = model.Items.Count;
            model.AddItems(its, owner, lv, col);
            for (int i = start; i < model.Items.Count; i++) { model.Items[i].Cat = cat; model.Items[i].Sub = sub; model.Items[i].Outward = false; }
        };
        Func<float[], Model3D.Item> mesh = p => new Model3D.Item { Face = true, P = p, Edges = new() };
        // Device centres per level. The loop below fills this even when DIEN is hidden, so wire
        // ends still know the device heights.
        var devZ = new Dictionary<int, List<Dev>>();
        var devs = dn.Where(q => q.Item2[0] == "DEV").Select(q => new { E = q.Item1 as Insert, D = q.Item2 }).Where(q => q.E != null).ToList();
        foreach (var q in devs)
        {
            var d = q.D; var e = q.E; var cp = cpOf(d[1], d[2]); int lv = lvOf(d[2]);
            if (cp == null || lv < 0) { st.Skipped++; continue; }
            // Maps an anchor-relative position to level coordinates. For example, insert (105000,
            // 2000), anchor (100000, 0), level offset (0, -20000) gives (5000, -18000).
            var L = levels[lv]; double x = e.InsertPoint.X - cp.Dx + L.Dx, y = e.InsertPoint.Y - cp.Dy + L.Dy;
            double rot = e.Rotation;
            var what = At(d, 3); var sym = TorvoLia.DnSym.Of(what);
            // Mounting height comes from field 12 when positive, otherwise from the symbol. Wall
            // devices apply their own fallback further down.
            double sh = Num(At(d, 12)); if (sh <= 0 && sym != null) sh = sym.H;
            double ceil = Ceil(lv);
            double floorZ = L.Z0;
            // loại + kích thước hộp (mm): đèn/quạt treo trần, máy nước nóng, thiết bị trên tường
            double bx /*ngang*/, y0, y1 /*sâu*/, zl, zh /*cao tuyệt đối*/;
            SKColor col = Plate;
            // Group L symbols that are not wall-mounted hang from the ceiling: the box top sits at
            // Ceil and extends bh downward.
            if (sym is { Grp: 'L', Wall: false })
            {
                double bd = 300, bh = 60, bmax = 300;
                switch (what)
                {
                    case "DEN_AM": case "DEN_AM90": bmax = 120; bd = 120; bh = 40; break;
                    case "DEN_CHUM": bmax = 700; bd = 700; bh = 500; break;
                    case "DEN_THA": bmax = 320; bd = 320; bh = 300; break;
                    case "QUAT_TRAN": bmax = 1200; bd = 1200; bh = 250; break;
                    case "QUAT_HUT": bmax = 250; bd = 250; bh = 100; break;
                    // The "DEN_TUYP" case is long and narrow: 1200 wide across the rotation and
                    // only 80 deep.
                    case "DEN_TUYP": bmax = 1200; bd = 80; bh = 60; break;
                }
                bx = bmax; y0 = -bd / 2; y1 = bd / 2;
                zh = ceil; zl = ceil - bh; col = Light;
            }
            else if (what == "DNG")
            {
                // "DNG" sits entirely on one side of the insert line (depth 0..300), with its base
                // sh above the floor, or on the floor when sh ≤ 0.
                bx = 800; y0 = 0; y1 = 300;
                double bz = floorZ + Math.Max(0, sh);
                zl = bz; zh = bz + 550; col = Unit3;
            }
            else
            {
                double bw = 86, bh2 = 40, bh3 = 86; // ổ cắm/công tắc trên tường (mm)
                if (sym is { Grp: 'L' }) { bw = 300; bh2 = 100; bh3 = 100; col = Light; }
                else if (what == "DH") { bw = 800; bh2 = 250; bh3 = 300; col = Unit3; }
                else if (what == "BNL") { bw = 450; bh2 = 450; bh3 = 750; col = Unit3; }
                else if (what is "TD" or "TDT") { bw = 400; bh2 = 120; bh3 = 550; col = Panel; }
                else if (what == "CTO") { bw = 220; bh2 = 120; bh3 = 320; col = Panel; }
                // Without a height, group S symbols default to 400 and everything else to 1200.
                // The box is centred vertically on that height, so an 86-tall socket at 1200 spans
                // 1157 to 1243.
                if (sh <= 0) sh = sym is { Grp: 'S' } ? 400 : 1200;
                // Wall symbols extend from the insert line back to their depth, while other
                // symbols are centred on it.
                bx = bw; y0 = sym is { Wall: true } ? 0 : -bh2 / 2; y1 = sym is { Wall: true } ? bh2 : bh2 / 2;
                zl = floorZ + sh - bh3 / 2; zh = zl + bh3;
            }
            if (wantDN) { Add(Box(x, y, rot, bx, y0, y1, zl, zh), e, lv, col, "DIEN", sym != null ? sym.Name : "thiết bị điện " + what); st.Devs++; }
            if (!devZ.TryGetValue(lv, out var dl)) devZ[lv] = dl = new List<Dev>();
            // tâm thiết bị theo tầng để đầu ống luồn dây nối tới đúng cao độ thiết bị
            double centerY = (y0 + y1) / 2;
            // The depth centre (0, centerY) is rotated into plan. For example, rot 0 with depth
            // 0..300 places the centre 150 ahead in Y.
            dl.Add(new Dev { X = x - Math.Sin(rot) * centerY, Y = y + Math.Cos(rot) * centerY, Zc = (zl + zh) / 2 });
        }
        if (wantDN)
        {
        // 4) ống luồn dây sát trần (ngoài trời: ngầm sát sàn 300), ống đồng điều hòa nổi z=2550
        foreach (var q in dn.Where(q => q.Item2[0] is "DAY" or "ONGDH"))
        {
            // Skips any polyline with constant width, with fewer than two vertices, or (next line)
            // with any vertex width.
            var d = q.Item2; var e = q.Item1 as LwPolyline; if (e == null || e.Vertices.Count < 2 || e.ConstantWidth > 0) continue;
            if (e.Vertices.Any(v => v.StartWidth > 0 || v.EndWidth > 0)) continue; // ⚠ mũi tên
            var cp = cpOf(d[1], d[2]); int lv = lvOf(d[2]);
            if (cp == null || lv < 0) { st.Skipped++; continue; }
            bool cu = d[0] == "ONGDH";
            // ONGDH runs at floor + 2550. DAY with system "O" runs at floor + 300. All other DAY
            // runs sit 25 below the ceiling.
            var L = levels[lv]; double z = cu ? L.Z0 + 2550 : d[1] == "O" ? L.Z0 + 300 : Ceil(lv) - 25;
            var p = PlanPts(e).Select(q => new[] { q[0] - cp.Dx + L.Dx, q[1] - cp.Dy + L.Dy, z }).ToList();
            if (p.Count < 2) continue;
            var dev = null as List<Dev>; devZ.TryGetValue(lv, out dev);
            // Finds the nearest device on this level within 600 in plan. If its mid-height differs
            // from the run height by more than 50, a vertical leg is added at that end. For
            // example, a conduit at 3155 ending 300 from a socket centred at 1200 gets an extra
            // point at 1200.
            Func<double[], double[]> lift = q => dev == null ? null
                : dev.Select(dz => new { dz.Zc, dd = Math.Sqrt((dz.X - q[0]) * (dz.X - q[0]) + (dz.Y - q[1]) * (dz.Y - q[1])) })
                    .OrderBy(t => t.dd).FirstOrDefault(t => t.dd < 600) is { } nb && Math.Abs(nb.Zc - z) > 50 ? new[] { q[0], q[1], nb.Zc } : null;
            var la = lift(p[0]); var lb = lift(p[p.Count - 1]);
            // Both ends are checked independently, so a run can gain a leg at either end, at both,
            // or at neither.
            if (la != null) p.Insert(0, la); if (lb != null) p.Add(lb);
            Add(new List<Model3D.Item> { mesh(Tube(p, cu ? 15 : 10, 6)) }, e, lv, cu ? Copper : Conduit, "DIEN", cu ? "ống đồng điều hòa" : "ống luồn dây điện");
            // Legs share XY with their end point, so they add no length. Conduits are not added to
            // Runs, so Clashes never tests them.
            st.Wires++; st.WireM += PlanLen(p.Select(q => new[] { q[0], q[1] }).ToList()) / 1000;
        }
        }
        // 5) đường ống nước
        foreach (var q in dn.Where(q => q.Item2[0] == "ONG"))
        {
            var d = q.Item2; var e = q.Item1 as LwPolyline; if (e == null || e.Vertices.Count < 2) continue;
            // Whether the pipe is shown depends on the category derived from the system code, not
            // on a category stored in the data.
            string s = At(d, 3); string cat = PipeCat(s); if ((cat == "CAPNUOC") ? !wantCN : !wantTN) continue;
            var cp = cpOf(d[1], d[2]); int lv = lvOf(d[2]);
            if (cp == null || lv < 0) { st.Skipped++; continue; }
            // A missing or non-positive diameter defaults to 25 for CAPNUOC and 60 for everything
            // else.
            var L = levels[lv]; double dia = Num(At(d, 4)); if (dia <= 0) dia = cat == "CAPNUOC" ? 25 : 60;
            double r = dia / 2;
            var p = PlanPts(e).Select(q => new[] { q[0] - cp.Dx + L.Dx, q[1] - cp.Dy + L.Dy }).ToList();
            if (p.Count < 2) continue;
            // cao độ: theo LORLEFEN_PIPEZ nếu có; cấp nước đi nổi cao 500 (nước nóng 600) trên sàn;
            // thoát nước đi dưới sàn, dốc 2% theo chiều đi, đầu ống nhô lên sát mặt sàn.
            var zOut = new List<double[]>();
            // ZProfile heights are measured from the level floor L.Z0.
            var zProf = ZProfile(e, p);
            if (zProf != null)
                for (int i = 0; i < p.Count; i++) zOut.Add([p[i][0], p[i][1], L.Z0 + zProf[i]]);
            else if (cat == "CAPNUOC")
            {
                double z = L.Z0 + (s == "N" ? 600 : 500);
                foreach (var a in p) zOut.Add([a[0], a[1], z]);
            }
            else
            {
                // For example, Z0 3300, slab 120 and Ø60 (r = 30) put the centre at 3110. After
                // 5000 of plan length at 2%, it reaches 3010.
                double tn = L.Z0 - slab - 40 - r; // tâm ống: đỉnh ống thấp hơn đáy sàn 40
                // An extra first point at floor − 10, with the same XY as the start, makes a
                // vertical riser up to the floor surface.
                double cum = 0; zOut.Add([p[0][0], p[0][1], L.Z0 - 10]); // đầu ống nhô lên sát mặt sàn
                for (int i = 0; i < p.Count; i++)
                {
                    if (i > 0) cum += Math.Sqrt(Math.Pow(p[i][0] - p[i - 1][0], 2) + Math.Pow(p[i][1] - p[i - 1][1], 2));
                    zOut.Add([p[i][0], p[i][1], tn - 0.02 * cum]);
                }
            }

            Add(new List<Model3D.Item> { mesh(Tube(zOut, r, 8)) }, e, lv, PipeCol(s), cat, PipeName(s) + " Ø" + dia.ToString("0", IC));
            st.Pipes++; st.PipeM += PlanLen(p) / 1000;
            // The run keeps the full 3D path, including any riser, so Clashes tests exactly the
            // meshed centreline.
            st.Runs.Add(new Run { Owner = e, Cat = cat, Sub = PipeName(s) + " Ø" + dia.ToString("0", IC), Pts = zOut, R = r, Level = lv });
        }
        // 6) ống đứng: nhóm theo mã trục; mỗi tầng một đoạn từ đáy sàn tầng đó tới đáy sàn tầng trên,
        // tầng thấp nhất thoát nước xuống thêm 800, tầng cao nhất thông hơi vượt mái 800, cấp lạnh 500
        foreach (var g in dn.Where(q => q.Item2[0] == "TRUC")
            .Select(q => new { E = q.Item1 as Insert, d = q.Item2, Lv = lvOf(q.Item2[2]) }).Where(q => q.E != null && q.Lv >= 0)
            .GroupBy(q => At(q.d, 3)))
        {
            // bot and top span every level where this stack code appears, including entries later
            // skipped for a hidden category or a missing anchor. Entries with no code all group
            // together.
            int bot = g.Min(q => q.Lv), top = g.Max(q => q.Lv);
            foreach (var q in g)
            {
                var d = q.d; string s = At(d, 4); string cat = PipeCat(s); if ((cat == "CAPNUOC") ? !wantCN : !wantTN) continue;
                var cp = cpOf(d[1], d[2]);
                if (cp == null) { st.Skipped++; continue; }
                var L = levels[q.Lv]; double x = q.E.InsertPoint.X - cp.Dx + L.Dx, y = q.E.InsertPoint.Y - cp.Dy + L.Dy;
                double dia = Num(At(d, 5)); if (dia <= 0) dia = cat == "CAPNUOC" ? 40 : 110;
                // Each level's segment runs from below its own slab (Z0 − slab) to below the next
                // level's slab. The last level stops at its own Z1 − slab. For example, levels at
                // 0 and 3300 with slab 120 give −120 to 3180 for the first.
                double zlow = levels[q.Lv].Z0 - slab;
                // On the lowest level, drainage stacks other than "H" extend a further 800
                // downward.
                if (q.Lv == bot && cat == "THOATNUOC" && s != "H") zlow -= 800;
                double zhigh = (q.Lv + 1 < levels.Count ? levels[q.Lv + 1].Z0 - slab : levels[q.Lv].Z1 - slab);
                // On the highest level, "H" rises to Z1 + 800 and "C" to Z1 + 500.
                if (q.Lv == top && s == "H") zhigh = levels[q.Lv].Z1 + 800;
                if (q.Lv == top && s == "C") zhigh = levels[q.Lv].Z1 + 500;
                string name = "trục " + At(d, 3) + " — " + PipeName(s) + " Ø" + dia.ToString("0", IC);
                Add(new List<Model3D.Item> { mesh(Tube([[x, y, zlow], [x, y, zhigh]], dia / 2, 10)) }, q.E, q.Lv, PipeCol(s), cat, name);
                // The recorded run is 1 mm shorter at each end than the drawn tube.
                st.Stacks++; st.Runs.Add(new Run { Owner = q.E, Cat = cat, Sub = name, Pts = [[x, y, zlow + 1], [x, y, zhigh - 1]], R = dia / 2, Level = q.Lv });
            }
        }
        // 7) dấu hiệu trên sàn
        foreach (var q in dn.Where(q => q.Item2[0] == "MARK"))
        {
            var d = q.Item2; var e = q.Item1 as Insert; if (e == null) continue;
            // VAN, DCL and DCN are CAPNUOC. All other marks are THOATNUOC, and of those only PHEU
            // and HG are drawn. Other codes are dropped without being counted as skipped.
            string t = At(d, 3); bool water = t is "VAN" or "DCL" or "DCN";
            string cat = water ? "CAPNUOC" : "THOATNUOC";
            if (water ? !wantCN : !wantTN) continue;
            if (t != "PHEU" && t != "HG" && !water) continue;
            var cp = cpOf(d[1], d[2]); int lv = lvOf(d[2]);
            if (cp == null || lv < 0) { st.Skipped++; continue; }
            var L = levels[lv]; double x = e.InsertPoint.X - cp.Dx + L.Dx, y = e.InsertPoint.Y - cp.Dy + L.Dy;
            List<Model3D.Item> its;
            SKColor col = Dark;
            string what;
            if (t == "PHEU")
            {
                // The floor drain ignores rotation: a 150 square from 30 below the floor to 5
                // above.
                its = Box(x, y, 0, 150, -75, 75, L.Z0 - 30, L.Z0 + 5); what = "phễu thu sàn";
            }
            else if (t == "HG")
            {
                // The pit is rotated with the insert and runs 800 deep below the floor, 600 × 600
                // in plan.
                its = Box(x, y, e.Rotation, 600, -300, 300, L.Z0 - 800, L.Z0); col = new SKColor(120, 120, 116); what = "hố ga";
            }
            else
            {
                // DCN centres at 600 above the floor and the others at 500. Each box is 80 tall
                // and 80 deep. VAN is 90 wide and the others 50.
                double z = L.Z0 + (t == "DCN" ? 600 : 500);
                its = Box(x, y, e.Rotation, t == "VAN" ? 90 : 50, -40, 40, z - 40, z + 40);
                col = t == "DCN" ? Hot : Cold; what = t == "VAN" ? "van khóa" : t == "DCN" ? "điểm chờ nóng" : "điểm chờ lạnh";
            }
            Add(its, e, lv, col, cat, what); st.Marks++;
        }
        // One summary warning covers every skipped object, including those counted by AddDucts and
        // AddDuctNet.
        if (st.Skipped > 0) warn?.Add("điện nước 3D: " + st.Skipped + " đối tượng không tìm được mặt bằng nền / tầng");
        return st;
    }

    static void AddDucts(Model3D model, ACadSharp.CadDocument doc, List<KtLive3D.Level> levels,
        System.Collections.Generic.ICollection<string> hidden, Stats st)
    {
        // Hiding ONGGIO also skips the duct network, because AddDuctNet is only called from below.
        if (hidden != null && hidden.Contains("ONGGIO")) return;
        foreach (var e in doc.Entities)
        {
            // Every polyline with duct data is used whatever its layer. DuctLayer is not checked
            // here.
            if (e is not LwPolyline pl || pl.Vertices.Count < 2) continue;
            var d = DuctOf(pl); if (d == null) continue;
            var p0 = PlanPts(pl);
            if (p0.Count < 2) continue;
            // The level is chosen by the plain average of the plan points (not weighted by length)
            // falling inside a level's Box, with 1 of tolerance. Otherwise the first level without
            // a Box is used.
            double cx = p0.Average(q => q[0]), cy = p0.Average(q => q[1]);
            int lv = levels.FindIndex(l => l.Box != null && cx >= l.Box[0] - 1 && cx <= l.Box[2] + 1 && cy >= l.Box[1] - 1 && cy <= l.Box[3] + 1);
            if (lv < 0) lv = levels.FindIndex(l => l.Box == null);
            if (lv < 0) { st.Skipped++; continue; }
            var L = levels[lv];
            // Ducts are not shifted by an anchor: only the level's Dx/Dy is added to the drawing
            // coordinates.
            var p = p0.Select(q => new[] { q[0] + L.Dx, q[1] + L.Dy }).ToList();
            var zq = ZProfile(pl, p);
            var ctr = new List<double[]>();
            // Height is level floor + profile, or floor + centre elevation. For example, Z0 3300
            // with Z 2800 gives 6100.
            for (int i = 0; i < p.Count; i++) ctr.Add([p[i][0], p[i][1], L.Z0 + (zq != null ? zq[i] : d.Z)]);
            var col = d.Kind == "HOI" ? DuctRet : d.Kind == "THAI" ? DuctExh : DuctSup;
            // Round ducts use 16 sides with radius W/2. Rectangular ducts take W across the run
            // and H vertically on horizontal runs.
            var mesh = d.Shape == "T" ? Tube(ctr, d.W / 2, 16) : RectTube(ctr, d.W, d.H);
            int start = model.Items.Count;
            model.AddItems([new Model3D.Item { Face = true, P = mesh, Edges = new() }], pl, lv, col);
            for (int i = start; i < model.Items.Count; i++) { model.Items[i].Cat = "ONGGIO"; model.Items[i].Sub = DuctName(d); model.Items[i].Outward = false; }
            st.Ducts++; st.DuctM += PlanLen(p) / 1000;
            // R for a rectangle is half its larger side.
            st.Runs.Add(new Run { Owner = pl, Cat = "ONGGIO", Sub = DuctName(d), Pts = ctr, R = d.Shape == "T" ? d.W / 2 : Math.Max(d.W, d.H) / 2, Level = lv });
        }
        // mạng ống gió: phụ kiện nối, điểm nối và miệng gió
        try { AddDuctNet(model, doc, levels, st); } catch { st.Skipped++; }
    }

    /// <summary>Mạng ống gió: khối phụ kiện tại các nút nối, điểm nối giữa các đoạn, miệng gió kèm ống nhánh tới nút mạng.</summary>
    static void AddDuctNet(Model3D model, ACadSharp.CadDocument doc, List<KtLive3D.Level> levels, Stats st)
    {
        // The network is built only when at least one duct was meshed or at least one air terminal
        // exists.
        bool hasTerms = doc.Entities.Any(e => Kx.Has(e, "LORLEFEN_AIRTERM"));
        if (st.Ducts == 0 && !hasTerms) return;
        var net = KtDuctNet.Build(doc, null);
        st.DuctNet = net;
        // Uses the same level rule as AddDucts: the first level whose Box holds the point,
        // otherwise the first level without a Box.
        Func<double, double, int> lvAt = (x, y) =>
        {
            int i = levels.FindIndex(l => l.Box != null && x >= l.Box[0] - 1 && x <= l.Box[2] + 1 && y >= l.Box[1] - 1 && y <= l.Box[3] + 1);
            return i < 0 ? levels.FindIndex(l => l.Box == null) : i;
        };
        // Converts plan coordinates and a height above the level floor into model coordinates.
        Func<double, double, double, int, double[]> at = (x, y, z, lv) => [x + levels[lv].Dx, y + levels[lv].Dy, levels[lv].Z0 + z];
        Action<List<float[]>, object, int, SKColor, string> add = (ps, owner, lv, col, sub) =>
        {
            int start = model.Items.Count;
            // Arrays shorter than 9 floats hold no complete triangle and are dropped, for example
            // a RectTube from a zero-length segment.
            model.AddItems(ps.Where(p => p.Length >= 9).Select(p => new Model3D.Item { Face = true, P = p, Edges = new() }).ToList(), owner, lv, col);
            for (int i = start; i < model.Items.Count; i++) { model.Items[i].Cat = "ONGGIO"; model.Items[i].Sub = sub; model.Items[i].Outward = false; }
        };
        foreach (var f in net.Fittings)
        {
            int lv = lvAt(f.X, f.Y);
            if (lv < 0) continue;
            // When the fitting has no height, the centre elevation of its first duct is used.
            var c = at(f.X, f.Y, double.IsNaN(f.Z) ? f.Ds[0].Z : f.Z, lv);
            var parts = new List<float[]>();
            for (int r = 0; r < f.Dirs.Count; r++)
            {
                // One stub per direction. If there are fewer ducts than directions, the last
                // duct's size is reused.
                var d = f.Ds[Math.Min(r, f.Ds.Count - 1)];
                // Stub length is the larger of 150 and 0.6 × the larger duct dimension, so a 400 ×
                // 300 duct gets 240 and a Ø200 duct gets 150. The stub is 50 larger overall than
                // the duct.
                double len = Math.Max(150, 0.6 * Math.Max(d.W, d.Shape == "T" ? d.W : d.H));
                // The stub end stays at the centre's height, so every stub is horizontal.
                var end = new[] { c[0] + f.Dirs[r][0] * len, c[1] + f.Dirs[r][1] * len, c[2] };
                parts.Add(d.Shape == "T" ? Tube([c, end], d.W / 2 + 25, 16) : RectTube([c, end], d.W + 50, d.H + 50));
            }
            if (f.Kind == "JUNCTION")
            {
                // A JUNCTION also gets a box along X whose width and height are the largest duct
                // size plus 60.
                double bw = f.Ds.Max(d => d.W) + 60, bh = f.Ds.Max(d => d.Shape == "T" ? d.W : d.H) + 60;
                parts.Add(RectTube([[c[0] - bw / 2, c[1], c[2]], [c[0] + bw / 2, c[1], c[2]]], bw, bh));
            }
            var col = f.DuctKind == "HOI" ? DuctRet : f.DuctKind == "THAI" ? DuctExh : DuctSup;
            // The colour is scaled to 80%, so supply (150, 200, 230) becomes (120, 160, 184).
            add(parts, f, lv, new SKColor((byte)(col.Red * 0.8), (byte)(col.Green * 0.8), (byte)(col.Blue * 0.8)), f.Name);
            st.Fittings++;
            foreach (int si in net.Nodes[f.Node].Segs)
            {
                var seg = net.Segs[si];
                bool up = seg.Up == f.Node;
                bool supply = f.DuctKind != "HOI" && f.DuctKind != "THAI";
                // For a supply fitting at a segment's Up node, the fitting is A and the segment B.
                // When the segment's Up is not this node, or the kind is HOI/THAI, the order
                // flips; if both hold, it flips back. Flow is true when the segment has an Up node
                // (≥ 0).
                st.Ports.Add(new Port { A = up != supply ? (object)seg.Pl : f, B = up != supply ? f : (object)seg.Pl, X = c[0], Y = c[1], Z = c[2], Level = lv, Flow = seg.Up >= 0 });
            }
        }
        var fitNodes = new HashSet<int>(net.Fittings.Select(f => f.Node));
        foreach (var n in net.Nodes)
        {
            // Only plain nodes get a port here: nodes without a fitting where exactly two segments
            // from different polylines meet.
            if (fitNodes.Contains(n.Id) || n.Segs.Count != 2) continue;
            var s0 = net.Segs[n.Segs[0]]; var s1 = net.Segs[n.Segs[1]];
            if (ReferenceEquals(s0.Pl, s1.Pl)) continue;
            int lv = lvAt(n.X, n.Y);
            if (lv < 0) continue;
            var c = at(n.X, n.Y, double.IsNaN(n.Z) ? s0.D.Z : n.Z, lv);
            bool up = s1.Up == n.Id;
            bool supply = s0.D.Kind != "HOI" && s0.D.Kind != "THAI";
            // With a supply kind and s1's Up at this node, s0 becomes A and s1 B. The order flips
            // in the same way as for fittings.
            st.Ports.Add(new Port { A = up == supply ? s0.Pl : s1.Pl, B = up == supply ? s1.Pl : s0.Pl, X = c[0], Y = c[1], Z = c[2], Level = lv, Flow = s0.Up >= 0 || s1.Up >= 0 });
        }
        foreach (var e in doc.Entities)
        {
            var t = KtDuctNet.TermOf(e);
            if (t == null) continue;
            int lv = lvAt(t.X, t.Y);
            if (lv < 0) continue;
            // For a rectangular terminal, the face is a plate from X − W/2 to X + W/2 along X, h
            // deep in Y, spanning z to z + 40. A round face is a 40-tall disc.
            double h = t.Shape == "T" ? t.W : t.H, z = t.Z;
            var parts = new List<float[]>
            {
                t.Shape == "T" ? Tube([at(t.X, t.Y, z, lv), at(t.X, t.Y, z + 40, lv)], t.W / 2, 16)
                    : RectTube([at(t.X - t.W / 2, t.Y, z + 20, lv), at(t.X + t.W / 2, t.Y, z + 20, lv)], h, 40)
            };
            // The neck top defaults to 300 above the face and is replaced by the network node's
            // height when a node exists.
            double nz = z + 300;
            if (net.TermNode.TryGetValue(e, out int ni))
            {
                var node = net.Nodes[ni];
                nz = double.IsNaN(node.Z) ? nz : node.Z;
                var top = at(t.X, t.Y, nz, lv);
                // A vertical neck at half the face size is added only when the node is more than
                // 60 above the face.
                if (nz > z + 60) parts.Add(RectTube([at(t.X, t.Y, z + 40, lv), top], t.W * 0.5, h * 0.5));
                // A horizontal link is added only when the node is more than 10 away in plan,
                // measured as |dx| + |dy|.
                if (Math.Abs(node.X - t.X) + Math.Abs(node.Y - t.Y) > 10) parts.Add(RectTube([top, at(node.X, node.Y, nz, lv)], t.W * 0.5, h * 0.5));
                var seg = net.Segs[node.Segs[0]];
                bool supply = t.Kind != "HOI" && t.Kind != "THAI";
                var pn = at(node.X, node.Y, nz, lv);
                // The port uses the node's first segment. Supply puts the duct first and the
                // terminal second, while HOI/THAI reverse that.
                st.Ports.Add(new Port { A = supply ? (object)seg.Pl : e, B = supply ? e : (object)seg.Pl, X = pn[0], Y = pn[1], Z = pn[2], Level = lv, Flow = true });
            }
            add(parts, e, lv, new SKColor(236, 238, 240), KtDuctNet.TermName(t));
            // Terminals are drawn and counted even when they have no network node, in which case
            // they get no neck or port.
            st.Terms++;
        }
    }

    /// <summary>
    /// Segment–triangle test in barycentric form for the triangle starting at float k. It needs u,
    /// v ≥ 0 with u + v ≤ 1 and a segment parameter between 0 and 1. Near-parallel segments (|det|
    /// &lt; 1e-12) count as no hit.
    /// </summary>
    static bool SegTri(double[] a, double[] b, float[] t, int k)
    {
        double e1x = t[k + 3] - t[k], e1y = t[k + 4] - t[k + 1], e1z = t[k + 5] - t[k + 2];
        double e2x = t[k + 6] - t[k], e2y = t[k + 7] - t[k + 1], e2z = t[k + 8] - t[k + 2];
        double dx = b[0] - a[0], dy = b[1] - a[1], dz = b[2] - a[2];
        double hx = dy * e2z - dz * e2y, hy = dz * e2x - dx * e2z, hz = dx * e2y - dy * e2x;
        double det = e1x * hx + e1y * hy + e1z * hz;
        if (Math.Abs(det) < 1e-12) return false;
        double inv = 1 / det;
        double sx = a[0] - t[k], sy = a[1] - t[k + 1], sz = a[2] - t[k + 2];
        double u = (sx * hx + sy * hy + sz * hz) * inv; if (u < 0 || u > 1) return false;
        double qx = sy * e1z - sz * e1y, qy = sz * e1x - sx * e1z, qz = sx * e1y - sy * e1x;
        double v = (dx * qx + dy * qy + dz * qz) * inv; if (v < 0 || u + v > 1) return false;
        double tt = (e2x * qx + e2y * qy + e2z * qz) * inv;
        return tt >= 0 && tt <= 1;
    }
    /// <summary>Nằm TRONG khối (số giao ray ngang +x lẻ, né cạnh/đỉnh bằng nhiễu nhỏ cố định). Khối là lưới tam giác kín.</summary>
    static bool Inside(Solid s, double[] p)
    {
        // Points outside the bounding box return false without testing any triangles.
        if (p[0] < s.B[0] || p[0] > s.B[3] || p[1] < s.B[1] || p[1] > s.B[4] || p[2] < s.B[2] || p[2] > s.B[5])
            return false;
        // The probe runs from p to 1000 beyond the box's max X, offset by small fixed Y and Z
        // amounts so it rarely passes exactly through an edge or vertex, where a hit could be
        // counted twice.
        var d = new[] { s.B[3] + 1000, p[1] + 0.0137, p[2] + 0.0071 };
        int n = 0;
        foreach (var t in s.Tris)
            for (int k = 0; k + 8 < t.Length; k += 9)
                if (SegTri(p, d, t, k)) n++;
        // An odd number of crossings means inside. This holds only when the triangles form a
        // closed surface.
        return (n & 1) == 1;
    }

    /// <summary>Khối kết cấu gom theo đối tượng gốc: hộp bao B (xmin, ymin, zmin, xmax, ymax, zmax) và lưới tam giác.</summary>
    sealed class Solid { public object Owner; public string Cat, What; public double[] B; public List<float[]> Tris = new(); }
    public sealed class Clash { public object Pipe, Struct; public string PipeWhat, StructWhat, StructCat; public double X, Y, Z; public int Level; }
    /// <summary>Va chạm giữa tuyến ống/ống gió với khối kết cấu (<paramref name="cats"/>, mặc định dầm, cột): mỗi cặp ống–khối
    /// báo một lần, tại điểm đầu tiên trên đoạn nằm trong khối, hoặc giữa đoạn nếu đoạn chỉ cắt qua mặt khối.</summary>
    public static List<Clash> Clashes(KtLive3D L, System.Collections.Generic.ICollection<string> cats = null)
    {
        // With no categories given, only items whose Cat is DAM or COT form solids.
        cats ??= new[] { "DAM", "COT" };
        // Solids are keyed by owner reference, so all faces of one owner merge. Each item with a
        // null owner becomes its own solid under a unique "#n" key.
        var solids = new Dictionary<object, Solid>(ReferenceEqualityComparer.Instance);
        int anon = 0;
        foreach (var it in L.Model.Items)
        {
            if (!it.Face || it.P == null || it.P.Length < 9) continue;
            if (it.Cat == null || !cats.Contains(it.Cat)) continue;
            object key = it.Owner ?? "#" + anon++;
            if (!solids.TryGetValue(key, out var so)) solids[key] = so = new Solid
            { Owner = it.Owner, Cat = it.Cat, What = it.Sub ?? it.Cat, B = [double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue] };
            so.Tris.Add(it.P);
            // The box grows over every vertex, in the order xmin, ymin, zmin, xmax, ymax, zmax.
            for (int i = 0; i + 2 < it.P.Length; i += 3)
                for (int d = 0; d < 3; d++) { so.B[d] = Math.Min(so.B[d], it.P[i + d]); so.B[d + 3] = Math.Max(so.B[d + 3], it.P[i + d]); }
        }
        var res = new List<Clash>();
        var seen = new HashSet<string>();
        // Walks each pair of consecutive centreline points in every Run that AddTo and AddDucts
        // recorded.
        foreach (var run in L.Dn.Runs)
            for (int i = 0; i + 1 < run.Pts.Count; i++)
            {
                var A = run.Pts[i]; var B = run.Pts[i + 1];
                double L2 = Math.Sqrt(Math.Pow(B[0] - A[0], 2) + Math.Pow(B[1] - A[1], 2) + Math.Pow(B[2] - A[2], 2));
                // Segments shorter than 1 are ignored.
                if (L2 < 1) continue;
                var pb = new[] { Math.Min(A[0], B[0]), Math.Min(A[1], B[1]), Math.Min(A[2], B[2]), Math.Max(A[0], B[0]), Math.Max(A[1], B[1]), Math.Max(A[2], B[2]) };
                foreach (var so in solids.Values)
                {
                    // Only the centreline's box is compared, without pipe radius, so contact near
                    // the pipe surface alone is not reported.
                    if (pb[0] > so.B[3] || so.B[0] > pb[3] || pb[1] > so.B[4] || so.B[1] > pb[4] || pb[2] > so.B[5] || so.B[2] > pb[5]) continue;
                    // One key per run owner and solid owner: once a pair is reported, the run's
                    // later segments skip that solid.
                    string k = RuntimeHelpersKey(run.Owner) + "|" + RuntimeHelpersKey(so.Owner);
                    if (seen.Contains(k)) continue;
                    bool cross = false;
                    foreach (var t in so.Tris)
                    {
                        // cross becomes true as soon as any triangle of the solid is cut by the
                        // segment.
                        for (int kk = 0; kk + 8 < t.Length && !cross; kk += 9) cross = SegTri(A, B, t, kk);
                        if (cross) break;
                    }
                    // Samples are at most 50 apart with at least two intervals. A 1000-long
                    // segment gets n = 20, so 21 points including both ends. The first sample
                    // inside the solid becomes the hit.
                    int n = Math.Max(2, (int)Math.Ceiling(L2 / 50));
                    double[] hit = null;
                    for (int j = 0; j <= n && hit == null; j++)
                    {
                        double u = (double)j / n;
                        var pp = new[] { A[0] + (B[0] - A[0]) * u, A[1] + (B[1] - A[1]) * u, A[2] + (B[2] - A[2]) * u };
                        if (Inside(so, pp)) hit = pp;
                    }
                    if (hit == null && !cross) continue;
                    // When the segment only crosses a face and no sample falls inside, its
                    // midpoint is reported.
                    hit ??= new[] { (A[0] + B[0]) / 2, (A[1] + B[1]) / 2, (A[2] + B[2]) / 2 };
                    seen.Add(k);
                    // The clash takes its level from the run, not from the solid.
                    res.Add(new Clash { Pipe = run.Owner, Struct = so.Owner, PipeWhat = run.Sub, StructWhat = so.What, StructCat = so.Cat, X = hit[0], Y = hit[1], Z = hit[2], Level = run.Level });
                }
            }
        return res;
    }
}
