using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace Dalmerix.Studio
{
    /// <summary>
    /// GÓC NHÌN 3D ĐẶT TÊN: trạng thái 3D đầy đủ của camera (đích, khoảng cách,
    /// hướng nhìn, FOV, kiểu phép chiếu song song/phối cảnh, kiểu hiển thị và
    /// hộp cắt), lưu thành <see cref="View"/> trong bảng Views của bản vẽ.
    /// </summary>
    public sealed class View3DState
    {
        public string Name = "";
        public double Tx, Ty, Tz;
        /// <summary>Hướng (Az) và độ nâng (El) của trục nhìn, radian.</summary>
        public double Az = -Math.PI / 2, El = Math.PI / 2;
        /// <summary>Khoảng cách camera → đích.</summary>
        public double Dist = 20000;
        /// <summary>Góc nhìn (độ), dùng khi phối cảnh.</summary>
        public double Fov = 50;
        /// <summary>Chiều cao khung nhìn (mm).</summary>
        public double ViewH = 20000;
        /// <summary>Tỉ lệ W/H của khung nhìn.</summary>
        public double Aspect = 1.5;
        /// <summary>Tâm khung nhìn khi chiếu song song.</summary>
        public double Cx, Cy;
        public bool Persp;
        public int Style = -1;
        /// <summary>HỘP CẮT (6 giá trị) — null = không có.</summary>
        public double[] Box;
        public bool BoxOn;
        /// <summary>TRUE nếu đọc từ view của AutoCAD (không có XData riêng).</summary>
        public bool FromAcad;

        /// <summary>Vị trí mắt = đích + hướng·Dist.</summary>
        public double[] Eye { get { double[] d = Dir; return new[] { Tx + d[0] * Dist, Ty + d[1] * Dist, Tz + d[2] * Dist }; } }
        public double[] Dir { get { double ce = Math.Cos(El); return new[] { ce * Math.Cos(Az), ce * Math.Sin(Az), Math.Sin(El) }; } }

        public View3DState Clone() { var c = (View3DState)MemberwiseClone(); if (Box != null) c.Box = (double[])Box.Clone(); return c; }

        /// <summary>Một dòng mô tả (cho bảng danh sách).</summary>
        public string Describe()
        {
            var ic = CultureInfo.InvariantCulture;
            var proj = Persp ? "phối cảnh " + Fov.ToString("0", ic) + "°, mắt " + string.Join(",", Eye.Select(v => Math.Round(v).ToString(ic)))
                             : "song song, cao khung " + Math.Round(ViewH).ToString(ic) + " mm";
            return proj + ", hướng " + Math.Round(Az * 180 / Math.PI).ToString(ic) + "° / nâng "
                   + Math.Round(El * 180 / Math.PI).ToString(ic) + "°" + (BoxOn ? ", hộp cắt" : "") + (FromAcad ? " (AutoCAD)" : "");
        }
    }

    /// <summary>Lưu/đọc/xóa/đổi tên góc nhìn 3D đặt tên trong bảng Views.</summary>
    public static class KtViews3D
    {
        public const string App = "LORLEFEN_VIEW3D";

        public static View3DState FromCamera(Camera3D c)
        {
            c.Update();
            var s = new View3DState
            {
                Tx = c.Tx, Ty = c.Ty, Tz = c.Tz,
                Az = c.Az, El = c.El, Dist = c.Dist, Fov = c.Fov * 180 / Math.PI, Persp = c.Persp,
                Aspect = c.W > 0 && c.H > 0 ? c.W / c.H : 1.5
            };
            if (c.Persp)
            {
                // Frame height seen at the target: 2·Dist·tan(Fov/2); Dist 20000 with a 50° FOV
                // gives about 18650.
                s.ViewH = 2 * c.Dist * Math.Tan(c.Fov / 2.0);
            }
            else
            {
                // Song song: chiều cao khung và tâm suy từ tỉ lệ K và độ dời Px/Py.
                double k = Math.Max(1e-12, c.K);
                double h = c.H > 0 ? c.H : 1000;
                s.ViewH = h / k;
                s.Cx = -c.Px / k;
                s.Cy = c.Py / k;
            }
            return s;
        }

        /// <summary>Áp trạng thái 3D lên camera.</summary>
        public static void Apply(View3DState s, Camera3D c)
        {
            c.Tx = s.Tx; c.Ty = s.Ty; c.Tz = s.Tz;
            c.Az = s.Az; c.El = s.El;
            // Dist is kept at no less than twice the near plane, so the target stays in front of
            // the clip plane.
            c.Dist = Math.Max(c.Near * 2, s.Dist);
            // The field of view is clamped to 15–110°, then converted to radians, because Camera3D
            // works in radians while the state stores degrees.
            c.Fov = Math.Max(15, Math.Min(110, s.Fov)) * Math.PI / 180.0;
            c.Persp = s.Persp;
            if (s.Persp)
            {
                // Pan is cleared because a perspective camera aims at the target only.
                c.Px = c.Py = 0;
                c.Update();
                return;
            }
            
            // Song song: K = H/ViewH, PanX = -cx*K, PanY = cy*K.
            double h = c.H > 0 ? c.H : 1000;
            c.K = h / Math.Max(1e-6, s.ViewH);
            c.Px = -s.Cx * c.K;
            c.Py = s.Cy * c.K;
            c.Update();
        }

        // Đọc số thực ở vị trí i; thiếu hoặc không hợp lệ thì dùng giá trị mặc định.
        private static double D(List<object> v, int i, double def)
            => i < v.Count && v[i] is double d && !double.IsNaN(d) && !double.IsInfinity(d) ? d : def;

        /// <summary>View là 3D nếu có XData riêng, bật phối cảnh, hoặc hướng nhìn không phải nhìn thẳng từ trên xuống.</summary>
        public static bool Is3D(View v)
        {
            if (v == null) return false;
            if (v.ExtendedData.TryGet(App, out _)) return true;
            if ((v.ViewMode & ViewModeType.PerspectiveView) != 0) return true;
            var dd = v.Direction; double dl = Math.Sqrt(dd.X * dd.X + dd.Y * dd.Y + dd.Z * dd.Z);
            // A direction straight down +Z is the plain 2D plan view; any X or Y tilt, or looking
            // from below (Z < 0), counts as 3D.
            return dl > 1e-12 && (Math.Abs(dd.X) > 1e-9 * dl || Math.Abs(dd.Y) > 1e-9 * dl || dd.Z < 0);
        }

        /// <summary>Đọc trạng thái 3D ra từ view (null nếu là view 2D thường).</summary>
        public static View3DState Of(View v)
        {
            if (!Is3D(v)) return null;
            if (v.ExtendedData.TryGet(App, out var xd))
            {
                // Control-string records are dropped so that positions line up with the order the
                // values were written in.
                var raw = xd.Records.Where(q => !(q is ExtendedDataControlString)).Select(q => q.RawValue).ToList();
                // The record layout is fixed by ToView: tag "v1", then 14 reals at positions 1–14,
                // and the six clip-box values at 15–20 only when a box exists.
                if (raw.Count >= 15 && raw[0] is string sv && sv == "v1")
                {
                    var s0 = new View3DState
                    {
                        Name = v.Name,
                        Tx = D(raw, 1, 0), Ty = D(raw, 2, 0), Tz = D(raw, 3, 0),
                        Az = D(raw, 4, -Math.PI / 2), El = D(raw, 5, Math.PI / 2),
                        Dist = D(raw, 6, 20000), Fov = D(raw, 7, 50), ViewH = D(raw, 8, 20000),
                        Cx = D(raw, 9, 0), Cy = D(raw, 10, 0), Aspect = D(raw, 11, 1.5),
                        Persp = D(raw, 12, 0) > 0.5, Style = (int)Math.Round(D(raw, 13, -1)), BoxOn = D(raw, 14, 0) > 0.5
                    };
                    if (raw.Count >= 21) s0.Box = Enumerable.Range(15, 6).Select(i => D(raw, i, 0)).ToArray();
                    // BoxOn is forced off when the box values are missing, so the flag never
                    // refers to an absent box.
                    if (s0.Box == null) s0.BoxOn = false;
                    return s0;
                }
            }
            var dir = v.Direction;
            double dl = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y + dir.Z * dir.Z);
            if (dl < 1e-12) { dir = XYZ.AxisZ; dl = 1; }
            bool persp = (v.ViewMode & ViewModeType.PerspectiveView) != 0;
            var s1 = new View3DState
            {
                Name = v.Name, Tx = v.Target.X, Ty = v.Target.Y, Tz = v.Target.Z,
                El = Math.Asin(Math.Max(-1, Math.Min(1, dir.Z / dl))),
                Az = (Math.Abs(dir.X) < 1e-12 * dl && Math.Abs(dir.Y) < 1e-12 * dl) ? -Math.PI / 2 : Math.Atan2(dir.Y, dir.X),
                Persp = persp, FromAcad = true,
                ViewH = v.Height > 0 ? v.Height : 20000,
                Aspect = (v.Height > 0 && v.Width > 0) ? v.Width / v.Height : 1.5, Cx = v.Center.X, Cy = v.Center.Y
            };
            if (persp)
            {
                // A perspective view stores the eye offset in Direction, so its length is the
                // target-to-eye distance, not a unit vector.
                s1.Dist = dl; // target→eye = |Direction| trong view phối cảnh
                // Uses a 24 mm frame height as the lens reference: LensLength 50 gives
                // 2·atan(12/50) ≈ 27°, and ToView inverts this as 12/tan(Fov/2).
                s1.Fov = v.LensLength > 1e-6 ? 2 * Math.Atan(12.0 / v.LensLength) * 180 / Math.PI : 50;
                s1.Cx = s1.Cy = 0;
            }
            else s1.Dist = Math.Max(1000, s1.ViewH * 1.5);
            return s1;
        }

        /// <summary>Mọi góc nhìn 3D trong bảng Views.</summary>
        public static List<View3DState> All(CadDocument doc)
        {
            var L = new List<View3DState>();
            if (doc == null || doc.Views == null) return L;
            foreach (var vw in doc.Views)
            {
                var s = Of(vw);
                if (s != null) L.Add(s);
            }
            return L;
        }

        public static View3DState Find(CadDocument doc, string name)
            => doc == null || string.IsNullOrWhiteSpace(name) ? null : Of(doc.Views.FirstOrDefault(q => string.Equals(q.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)));

        /// <summary>Trạng thái 3D → <see cref="View"/> kèm XData LORLEFEN_VIEW3D.</summary>
        public static View ToView(View3DState s)
        {
            var d = s.Dir;
            double r = Math.Max(1, s.Dist);
            // The half-angle in radians is Fov·π/360; the FOV is floored at 1° so the tangent and
            // the lens length stay finite.
            double vh = s.Persp ? 2 * r * Math.Tan(Math.Max(1, s.Fov) * Math.PI / 360.0) : Math.Max(1e-6, s.ViewH);
            var v = new View(s.Name.Trim())
            {
                Target = new XYZ(s.Tx, s.Ty, s.Tz),
                Direction = new XYZ(d[0] * r, d[1] * r, d[2] * r),
                Height = vh, Width = vh * Math.Max(0.1, s.Aspect),
                Center = s.Persp ? XY.Zero : new XY(s.Cx, s.Cy),
                LensLength = s.Persp ? 12.0 / Math.Tan(Math.Max(1, s.Fov) * Math.PI / 360.0) : 50,
                ViewMode = s.Persp ? ViewModeType.PerspectiveView : ViewModeType.Off
            };
            var recs = new List<ExtendedDataRecord>
            {
                new ExtendedDataString("v1"), new ExtendedDataReal(s.Tx), new ExtendedDataReal(s.Ty), new ExtendedDataReal(s.Tz),
                new ExtendedDataReal(s.Az), new ExtendedDataReal(s.El), new ExtendedDataReal(s.Dist), new ExtendedDataReal(s.Fov),
                new ExtendedDataReal(s.ViewH), new ExtendedDataReal(s.Cx), new ExtendedDataReal(s.Cy), new ExtendedDataReal(s.Aspect),
                new ExtendedDataReal(s.Persp ? 1 : 0), new ExtendedDataReal(s.Style), new ExtendedDataReal(s.BoxOn && s.Box != null ? 1 : 0)
            };
            // The box is written only with exactly six values; a box of any other length leaves
            // the record at 15 values, which Of reads back as having no box.
            if (s.Box != null && s.Box.Length == 6) foreach (var b in s.Box) recs.Add(new ExtendedDataReal(b));
            v.ExtendedData.Add(App, new ExtendedData(recs));
            return v;
        }
    
        /// <summary>Lưu góc nhìn (thêm hoặc thay) vào bảng Views, có hoàn tác; true nếu tên đó đã có.</summary>
        public static bool Save(CadEditor ed, View3DState s)
        {
            var vt = ed.Doc.Views;
            var nm = s.Name.Trim();
            // The existing view is found before the undo step, so undo can put back the same
            // object that was replaced.
            var ex = vt.FirstOrDefault(q => string.Equals(q.Name, nm, StringComparison.OrdinalIgnoreCase));
            var nv = ToView(s);
            ed.RunFn("Lưu góc nhìn 3D " + nm, () =>
            {
                // Names are matched ignoring case, so saving "3d 1" replaces "3D 1" rather than
                // adding a second entry.
                if (ex != null && vt.Contains(ex.Name)) vt.Remove(ex.Name);
                vt.Add(nv);
            }, () =>
            {
                if (vt.Contains(nv.Name)) vt.Remove(nv.Name);
                if (ex != null && !vt.Contains(ex.Name)) vt.Add(ex);
            });
            return ex != null;
        }

        /// <summary>Xóa góc nhìn có tên (chỉ khi là 3D).</summary>
        public static bool Delete(CadEditor ed, string name)
        {
            var vt = ed.Doc.Views;
            var ex = vt.FirstOrDefault(q => string.Equals(q.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (ex == null || !Is3D(ex)) return false;
            ed.RunFn("Xóa góc nhìn 3D " + ex.Name, () => { if (vt.Contains(ex.Name)) vt.Remove(ex.Name); },
                                                  () => { if (!vt.Contains(ex.Name)) vt.Add(ex); });
            return true;
        }

        /// <summary>Đổi tên góc nhìn 3D.</summary>
        public static bool Rename(CadEditor ed, string name, string to)
        {
            var s = Find(ed.Doc, name);
            // A target name that is already in use, even as a 2D view, is refused instead of
            // overwritten.
            if (s == null || string.IsNullOrWhiteSpace(to) || ed.Doc.Views.Any(q => string.Equals(q.Name, to.Trim(), StringComparison.OrdinalIgnoreCase))) return false;
            ed.Begin("Đổi tên góc nhìn 3D");
            // Delete and Save run inside one Begin/End group, so a single undo reverses the whole
            // rename. FromAcad is cleared because the saved copy now carries its own XData.
            try { Delete(ed, name); var s2 = s.Clone(); s2.Name = to.Trim(); s2.FromAcad = false; Save(ed, s2); } finally { ed.End(); }
            return true;
        }

        /// <summary>Tên mới chưa dùng: "3D 1", "3D 2"…</summary>
        public static string NextName(CadDocument doc)
        {
            // The loop ends at the first free number; the table is finite, so some number is
            // always free.
            for (int i = 1; ; i++)
            {
                var n = "3D " + i;
                if (!doc.Views.Any(q => string.Equals(q.Name, n, StringComparison.OrdinalIgnoreCase))) return n;
            }
        }

        /// <summary>Trạng thái 3D → camera kết xuất ảnh.</summary>
        public static KtRender3D.RenderCam RenderCamOf(View3DState s)
        {
            var d = s.Dir;
            if (s.Persp)
            {
                return new KtRender3D.RenderCam { Eye = s.Eye, Target = new[] { s.Tx, s.Ty, s.Tz }, FovDeg = s.Fov, Aspect = s.Aspect, Name = s.Name };
            }
            // Song song: dời đích theo tâm khung = T + Cx·a + Cy·p
            double ca = Math.Cos(s.Az), sa = Math.Sin(s.Az);
            double[] a = { -sa, ca, 0 };
            double[] p = { d[1] * a[2] - d[2] * a[1], d[2] * a[0] - d[0] * a[2], d[0] * a[1] - d[1] * a[0] };
            double tx = s.Tx + a[0] * s.Cx + p[0] * s.Cy, ty = s.Ty + a[1] * s.Cx + p[1] * s.Cy, tz = s.Tz + a[2] * s.Cx + p[2] * s.Cy;
            return new KtRender3D.RenderCam { Target = new[] { tx, ty, tz }, Dir = d, OrthoH = Math.Max(1, s.ViewH), Aspect = s.Aspect, Name = s.Name };
        }
    }
}
