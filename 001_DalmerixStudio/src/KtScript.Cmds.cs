/*
 * Implements interactive script commands as iterators: each `yield return` hands one prompt (an
 * `Ask`) to the caller, and the code reads the reply from `c.R` right after the yield. The reply
 * is tested for `None`, for a key via `Is`, or read as `Text`, `Num`, `P` or `X`/`Y`. The sun
 * command loads sun settings, lets the user pick either 3D-frame mode or a time, date and place,
 * then saves the settings and reports the computed sun position. The solid commands (box, wedge,
 * cylinder, cone, sphere, torus) collect sizes through the shared `AskBase`, `AskHeight` and
 * `AskRadius` prompt sequences, remembering defaults with `c.Mem`/`c.SetMem`. They all finish
 * through `AddSolid`, which logs each Brep in the static `SolidLog`, converts it to ACIS data and
 * adds it to the drawing. Small helpers build polygon points, compute shoelace areas and read
 * entity elevations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        /// Hỏi cách đặt nắng: theo khung 3D, hoặc theo giờ – ngày – nơi (tính vị trí mặt trời).
        static IEnumerable<Ask> SunAsk(ScriptCtx c)
        {
            // The stored settings set the default answer: `G` when the sun is already set by time,
            // otherwise `K`.
            KtSun.Settings st = KtSun.Load(c.Doc);
            string hint = st.ByTime ? "G" : "K";
            yield return c.Key("nắng [K theo khung 3D (phương vị / độ cao) / G theo giờ – ngày – nơi] <" + hint + ">", "K G", hint);
            // A cancelled reply leaves the settings untouched; only `K` switches to frame mode,
            // and any other accepted reply goes on to the time, date and place prompts.
            if (c.R.None) yield break;
            if (c.R.Is("K"))
            {
                st.ByTime = false; KtSun.Save(c.Ed, st);
                c.Note("Nắng theo khung 3D: " + st.Describe() + " (GRAPHICDISPLAY để chỉnh).");
                yield break;
            }
            // For each of the time, date and place prompts, a blank reply keeps the stored value.
            // An invalid reply exits before `Save` runs, so anything already changed in the local
            // `st` is discarded.
            yield return c.Text("giờ (giờ:phút, 0–24 — vd 15:30, 18:45 chạng vạng, 20:00 đêm) <" + st.HourText + ">", st.HourText, true);
            if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text))
            {
                double h;
                if (KtSun.ParseTime(c.R.Text, out h)) st.Hour = h;
                else { c.Note("Giờ không hợp lệ: " + c.R.Text); yield break; }
            }
            yield return c.Text("ngày (ngày/tháng[/năm]) <" + st.DateText + ">", st.DateText, true);
            if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text))
            {
                int dd, mm, yy;
                if (KtSun.ParseDate(c.R.Text, out dd, out mm, out yy)) { st.Day = dd; st.Month = mm; st.Year = yy; }
                else { c.Note("Ngày không hợp lệ: " + c.R.Text); yield break; }
            }
            // Only the first tuple item, the place name, is shown in the prompt list.
            string cities = string.Join(", ", Enumerable.Select(KtSun.Cities, (Func<Tuple<string, double, double>, string>)(t => t.Item1)));
            yield return c.Text("nơi (" + cities + " — hoặc vĩ độ,kinh độ) <" + st.Place + ">", st.Place, true);
            if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text))
            {
                string p = c.R.Text.Trim();
                // A known city name wins over coordinates and fixes the time zone at 7.0.
                // Otherwise the text must split on `,` or `;` into exactly two invariant-culture
                // numbers within ±90 and ±180.
                Tuple<string, double, double> city = KtSun.City(p);
                string[] ll = p.Split(',', ';');
                if (city != null) { st.Place = city.Item1; st.Lat = city.Item2; st.Lon = city.Item3; st.Tz = 7.0; }
                else if (ll.Length == 2 && double.TryParse(ll[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                    && double.TryParse(ll[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lon)
                    && Math.Abs(lat) <= 90.0 && Math.Abs(lon) <= 180.0)
                { st.Lat = lat; st.Lon = lon; st.Place = ""; st.Tz = Math.Round(lon / 15.0); }
                else { c.Note("Không rõ nơi \"" + p + "\" — chọn: " + cities + " hoặc gõ vĩ độ,kinh độ."); yield break; }
            }
            // Settings are saved and applied to the view before the position is computed for the
            // report.
            st.ByTime = true; KtSun.Save(c.Ed, st); KtSun.ApplyToView(c.Doc);
            double alt, bear, illum, refl;
            KtSun.Position(st.Lat, st.Lon, st.Tz, st.Year, st.Month, st.Day, st.Hour, out alt, out bear, out illum, out refl);
            // An altitude below -0.5° is reported as below the horizon. Otherwise the rounded
            // altitude, the 8-way direction and the bearing are shown, with a twilight tag under
            // 6°; for example altitude 3.2 prints 3° plus the tag.
            c.Note("Nắng " + st.Describe() + ": mặt trời " + (alt < -0.5
                ? "dưới chân trời (" + alt.ToString("0", CultureInfo.InvariantCulture) + "°) — ảnh dò tia ban đêm, sáng nhờ đèn trong nhà"
                : "cao " + alt.ToString("0", CultureInfo.InvariantCulture) + "°, hướng " + KtEnergy.Dir8Name(bear)
                  + " (" + bear.ToString("0", CultureInfo.InvariantCulture) + "°)" + (alt < 6.0 ? " — chạng vạng" : "")) + ".");
        }

        /// Các khối (Brep) đã dựng, theo thứ tự dựng.
        internal static readonly List<AcisWriter.Brep> SolidLog = new List<AcisWriter.Brep>();

        /// Dựng thực thể Solid3D từ Brep ACIS — null nếu không tạo được dữ liệu ACIS.
        static Solid3D NewSolid(ScriptCtx c, AcisWriter.Brep b)
        {
            // The Brep is logged before conversion, so `SolidLog` also keeps shapes whose ACIS
            // data could not be produced.
            SolidLog.Add(b);
            byte[] acis = AcisWriter.Solid(b);
            // No ACIS bytes means no entity, and the caller must handle the null.
            return acis == null ? null : OnLayer(c, new Solid3D { AcisData = acis });
        }

        /// Ghi khối hình (đã dựng Brep) vào bản vẽ — dùng chung cho các lệnh vẽ khối.
        static void AddSolid(ScriptCtx c, AcisWriter.Brep b, string what, string info)
        {
            Solid3D s = NewSolid(c, b);
            // On failure only a note is written and nothing is added to the drawing.
            if (s == null) { c.Note("Không dựng được " + what); return; }
            c.Ed.AddEntities(new List<Entity> { s }, what);
            c.Note("Đã tạo " + what + " " + info + " (xem 3D: SWISO / 3DORBIT)");
        }

        /// <summary>
        /// Box and wedge share one prompt flow; the flag selects only the final vertex and face
        /// lists.
        /// </summary>
        static IEnumerable<Ask> BoxCmd(ScriptCtx c) { return BoxLike(c, false); }

        static IEnumerable<Ask> WedgeCmd(ScriptCtx c) { return BoxLike(c, true); }

        /// <summary>
        /// Carries `AskBase` results back to its caller, since an iterator method cannot have out
        /// parameters. `H` is null when the height is still to be asked, NaN when the base step was
        /// aborted, and a value when a cube edge already fixed it.
        /// </summary>
        class BaseRect
        {
            /// <summary>
            /// These are UCS plane coordinates, not world coordinates.
            /// </summary>
            public double X1, Y1, X2, Y2;
            public bool Center;
            public double? H;
        }

        /// Hình tròn tâm (x, y), bán kính r — hiện khi rê bán kính.
        static List<Seg> CircleSegs(double x, double y, double r)
        {
            var ss = new List<Seg>();
            // One arc from 0 to 2π draws the full circle.
            ss.Add(Seg.Arc(x, y, r, 0, 2 * Math.PI));
            return ss;
        }

        /// Chữ nhật trong mặt phẳng UCS — hiện song song khi rê khung đáy khối bằng chuột.
        static List<Seg> UcsRing(UcsFrame u, params double[] uv)
        {
            var p = new List<XY>();
            // Values are read as (u, v) pairs mapped to world points; an odd trailing value is
            // ignored, and the ring is closed.
            for (int i = 0; i + 1 < uv.Length; i += 2) p.Add(u.ToW(uv[i], uv[i + 1]));
            return Ring(p, true);
        }

        /// Lấy khung đáy (hình chữ nhật) trong mặt phẳng UCS: một góc + [C = tâm] rồi góc kia,
        /// hoặc phím K cạnh lập phương / D dài-rộng theo UCS. Dùng chung cho khối hộp và khối nêm.
        static IEnumerable<Ask> AskBase(ScriptCtx c, BaseRect o, string what)
        {
            UcsFrame U = c.C.Ucs;
            yield return c.Point("góc thứ nhất của " + what + " hoặc [C = tâm]", null, "C");
            if (c.R.None) yield break;
            if (c.R.Is("C"))
            {
                o.Center = true;
                yield return c.Point("tâm của " + what, null);
                if (c.R.None) yield break;
            }
            // `p1` is the world pick and `q1` is the same point in UCS coordinates; every later
            // size is measured from `q1`.
            var p1 = c.R.P;
            var q1 = U.ToU(p1.X, p1.Y);
            var a = c.Point(o.Center ? "một góc hoặc [K = lập phương / D = dài]" : "góc kia hoặc [K = lập phương / D = dài]", p1, "K D");
            // In centre mode the opposite corner is the cursor mirrored through the centre: centre
            // (0,0) and cursor (300,200) give corner (-300,-200). A zero-width or zero-height box
            // returns null, so no preview is drawn.
            a.Rubber = (x, y) =>
            {
                var q2 = U.ToU(x, y);
                double ax = o.Center ? 2 * q1.X - q2.X : q1.X, ay = o.Center ? 2 * q1.Y - q2.Y : q1.Y;
                return Math.Abs(q2.X - ax) < 1e-9 || Math.Abs(q2.Y - ay) < 1e-9 ? null
                    : UcsRing(U, ax, ay, q2.X, ay, q2.X, q2.Y, ax, q2.Y);
            };
            yield return a;
            // NaN marks an abort so `BoxLike` can tell it apart from a height not yet asked.
            if (c.R.None) { o.H = double.NaN; yield break; }
            double x1 = q1.X, y1 = q1.Y, x2, y2;
            if (c.R.Is("K"))
            {
                // Cube: the edge is taken as absolute and the height is set to the same value. In
                // centre mode the base is shifted by half the edge: centre (0,0) with l=1000 gives
                // -500..500.
                yield return c.Number("chiều dài cạnh", c.Mem("box_l", 1000), p1);
                if (c.R.None) { o.H = double.NaN; yield break; }
                double l = Math.Abs(c.R.Num);
                c.SetMem("box_l", l);
                if (o.Center) { x1 -= l / 2; y1 -= l / 2; }
                x2 = x1 + l; y2 = y1 + l;
                o.H = l;   // có sẵn khi vẽ khối, bỏ bước hỏi chiều cao
            }
            else if (c.R.Is("D"))
            {
                yield return c.Number("chiều dài (theo trục X)", c.Mem("box_l", 1000), p1);
                if (c.R.None) { o.H = double.NaN; yield break; }
                // Length and width keep their sign, so negative values extend toward -X or -Y;
                // only the remembered defaults are stored as absolute values.
                double l = c.R.Num;
                c.SetMem("box_l", Math.Abs(l));
                yield return c.Number("chiều rộng (theo trục Y)", c.Mem("box_w", 600), p1);
                if (c.R.None) { o.H = double.NaN; yield break; }
                double w = c.R.Num;
                c.SetMem("box_w", Math.Abs(w));
                if (o.Center) { x1 -= l / 2; y1 -= w / 2; }
                x2 = x1 + l; y2 = y1 + w;
            }
            else
            {
                // Without a key the reply is the second corner, converted to UCS and mirrored
                // through the centre in centre mode.
                var q2 = U.ToU(c.R.X, c.R.Y);
                x2 = q2.X; y2 = q2.Y;
                if (o.Center) { x1 = 2 * q1.X - q2.X; y1 = 2 * q1.Y - q2.Y; }
            }
            // A base edge shorter than 1e-9 is rejected and flagged as an abort.
            if (Math.Abs(x2 - x1) < 1e-9 || Math.Abs(y2 - y1) < 1e-9) { c.Note("Khung đáy có cạnh bằng 0"); o.H = double.NaN; yield break; }
            o.X1 = x1; o.Y1 = y1; o.X2 = x2; o.Y2 = y2;
        }

        /// Hỏi chiều cao (âm = xuống dưới), mặc định lấy giá trị đã lưu theo key.
        static IEnumerable<Ask> AskHeight(ScriptCtx c, string key, CSMath.XY from)
        {
            // Yields a single prompt; the caller reads the signed height from `c.R.Num`.
            yield return c.Number("chiều cao (âm = xuống dưới)", c.Mem(key, 1000), from);
        }

        /// Khối hộp / khối nêm: khung đáy trong mặt phẳng UCS (AskBase) rồi chiều cao;
        /// dựng đa diện 8 đỉnh 6 mặt (hộp) hoặc 6 đỉnh 5 mặt (nêm).
        static IEnumerable<Ask> BoxLike(ScriptCtx c, bool wedge)
        {
            string what = wedge ? "khối nêm" : "khối hộp";
            var o = new BaseRect();
            foreach (var a in AskBase(c, o, what)) yield return a;
            // An early cancel in `AskBase` leaves `H` null with `c.R.None` set, and a later abort
            // leaves NaN; both stop here.
            if (c.R.None && !o.H.HasValue) yield break;
            if (o.H.HasValue && double.IsNaN(o.H.Value)) yield break;
            double h;
            if (o.H.HasValue) h = o.H.Value;
            else
            {
                var uk = c.C.Ucs;
                // The height prompt is anchored at the second base corner converted to world
                // coordinates.
                var w2 = uk.ToW(o.X2, o.Y2);
                foreach (var a in AskHeight(c, "box_h", w2)) yield return a;
                if (c.R.None) yield break;
                h = c.R.Num;
                if (Math.Abs(h) < 1e-9) { c.Note("Chiều cao bằng 0"); yield break; }
                // Only the absolute value is remembered, but the signed `h` still sets the
                // extrusion direction.
                c.SetMem("box_h", Math.Abs(h));      // mặc định vòng sau
            }
            var U = c.C.Ucs;
            // Normally the solid spans 0..h, downward when h is negative. In centre mode it is
            // centred on 0 using |h|, so h=-800 gives -400..400.
            double z0 = o.Center ? -Math.Abs(h) / 2 : 0, z1 = o.Center ? Math.Abs(h) / 2 : h;
            // U and V go through the UCS, but z is used directly as the world Z coordinate.
            Func<double, double, double, double[]> P = (u, v, z) =>
            {
                var q = U.ToW(u, v);
                return new[] { q.X, q.Y, z };
            };
            AcisWriter.Brep b;
            if (!wedge)
            {
                // Vertices 0–3 are the base and 4–7 the top in the same order; faces are base,
                // top, then four sides, each built on one base edge i→i+1.
                var V = new List<double[]> { P(o.X1, o.Y1, z0), P(o.X2, o.Y1, z0), P(o.X2, o.Y2, z0), P(o.X1, o.Y2, z0),
                                             P(o.X1, o.Y1, z1), P(o.X2, o.Y1, z1), P(o.X2, o.Y2, z1), P(o.X1, o.Y2, z1) };
                var F = new List<int[]> { new[] { 0, 1, 2, 3 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
                                          new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
                b = AcisWriter.Polyhedron(V, F, true);
            }
            else
            {
                // Khối nêm: cạnh trên nằm ở X1 (đỉnh 4, 5), mặt nghiêng hạ xuống cạnh đáy 1→2
                var V = new List<double[]> { P(o.X1, o.Y1, z0), P(o.X2, o.Y1, z0), P(o.X2, o.Y2, z0), P(o.X1, o.Y2, z0),
                                             P(o.X1, o.Y1, z1), P(o.X1, o.Y2, z1) };
                // Faces are the base, the vertical back face at X1, the sloped face from edge 1→2
                // up to edge 4–5, and two triangular ends.
                var F = new List<int[]> { new[] { 0, 1, 2, 3 }, new[] { 0, 3, 5, 4 }, new[] { 1, 2, 5, 4 },
                                          new[] { 0, 1, 4 }, new[] { 3, 2, 5 } };
                b = AcisWriter.Polyhedron(V, F, true);
            }
            // Sizes are measured in the UCS. Dividing by 1e9 reports m³ for millimetre units:
            // 1000×600×1000 gives 0.6, and half that for a wedge.
            double lx = Math.Abs(o.X2 - o.X1), ly = Math.Abs(o.Y2 - o.Y1), lz = Math.Abs(z1 - z0);   // đo trên UCS
            AddSolid(c, b, what, F(lx) + " × " + F(ly) + " × " + F(lz) + ", thể tích " + F((wedge ? 0.5 : 1.0) * lx * ly * lz / 1e9) + " m³");
        }

        /// Hỏi bán kính quanh tâm ce, hoặc phím D rồi đường kính; kết quả (trị tuyệt đối) để trong c.R.Num.
        static IEnumerable<Ask> AskRadius(ScriptCtx c, string prompt, string mem, CSMath.XY ce, double def)
        {
            // Accepts a radius, or the key `D` for a diameter. The absolute radius is left in
            // `c.R.Num`, so callers read it after the loop and then check `c.R.None`.
            var a = c.Number(prompt + " hoặc [D = đường kính]", c.Mem(mem, def), ce, true, false, "D");
            a.Rubber = (x, y) => { var d = D(ce.X, ce.Y, x, y); return d <= 1e-9 ? null : CircleSegs(ce.X, ce.Y, d); };
            yield return a;
            if (c.R.None) yield break;
            if (c.R.Is("D"))
            {
                // The diameter default is twice the remembered radius; the answer is halved, so
                // 800 gives 400.
                var a2 = c.Number("đường kính", c.Mem(mem, def) * 2, ce, true, false, null);
                a2.Rubber = (x, y) => { var d = D(ce.X, ce.Y, x, y) / 2; return d <= 1e-9 ? null : CircleSegs(ce.X, ce.Y, d); };
                yield return a2;
                if (c.R.None) yield break;
                c.R.Num = Math.Abs(c.R.Num) / 2;
            }
            else c.R.Num = Math.Abs(c.R.Num);
            // A zero radius is not remembered, so it cannot overwrite a usable default.
            if (c.R.Num > 1e-9) c.SetMem(mem, c.R.Num);
        }

        static IEnumerable<Ask> CylinderCmd(ScriptCtx c)
        {
            yield return c.Point("tâm đáy khối trụ", null);
            if (c.R.None) yield break;
            var ce = c.R.P;
            foreach (var a in AskRadius(c, "bán kính đáy", "cyl_r", ce, 500)) yield return a;
            if (c.R.None) yield break;
            double rr = c.R.Num;
            if (rr < 1e-9) { c.Note("Bán kính bằng 0"); yield break; }
            foreach (var a in AskHeight(c, "cyl_h", ce)) yield return a;
            if (c.R.None) yield break;
            double h = c.R.Num;
            if (Math.Abs(h) < 1e-9) { c.Note("Chiều cao bằng 0"); yield break; }
            c.SetMem("cyl_h", Math.Abs(h));
            // A cylinder is built as a cone with equal radii at Z 0; a negative h extrudes
            // downward, and the volume uses |h|.
            AddSolid(c, AcisWriter.Cone(ce.X, ce.Y, 0, rr, rr, h), "khối trụ", "R" + F(rr) + " cao " + F(h) + ", thể tích " + F(Math.PI * rr * rr * Math.Abs(h) / 1e9) + " m³");
        }

        static IEnumerable<Ask> ConeCmd(ScriptCtx c)
        {
            yield return c.Point("tâm đáy khối nón", null);
            if (c.R.None) yield break;
            var ce = c.R.P;
            foreach (var a in AskRadius(c, "bán kính đáy", "cone_r", ce, 500)) yield return a;
            if (c.R.None) yield break;
            double r0 = c.R.Num, r1 = 0;
            if (r0 < 1e-9) { c.Note("Bán kính bằng 0"); yield break; }
            var ay = c.Number("chiều cao (âm = xuống) hoặc [T = bán kính đỉnh]", c.Mem("cone_h", 1000), ce, true, false, "T");
            yield return ay;
            if (c.R.None) yield break;
            if (c.R.Is("T"))
            {
                var n = c.Number("bán kính đỉnh", c.Mem("cone_t", 0), ce, true, false, null);
                n.Rubber = (x, y) => { var d = D(ce.X, ce.Y, x, y); return d <= 1e-9 ? null : CircleSegs(ce.X, ce.Y, d); };
                yield return n;
                if (c.R.None) yield break;
                r1 = Math.Abs(c.R.Num); c.SetMem("cone_t", r1);
                yield return c.Number("chiều cao (âm = xuống)", c.Mem("cone_h", 1000), ce, true, false, null);
                if (c.R.None) yield break;
            }
            double h = c.R.Num;
            if (Math.Abs(h) < 1e-9) { c.Note("Chiều cao bằng 0"); yield break; }
            c.SetMem("cone_h", Math.Abs(h));
            // Frustum volume πh(r0²+r0·r1+r1²)/3, which gives a plain cone when r1=0. For example
            // r0=500, r1=0, h=1000 gives about 0.26 m³.
            double vol = Math.PI * Math.Abs(h) * (r0 * r0 + r0 * r1 + r1 * r1) / 3;
            AddSolid(c, AcisWriter.Cone(ce.X, ce.Y, 0, r0, r1, h), r1 > 0 ? "khối nón cụt" : "khối nón", "R" + F(r0) + (r1 > 0 ? " / R" + F(r1) : "") + " cao " + F(h) + ", thể tích " + F(vol / 1e9) + " m³");
        }

        static IEnumerable<Ask> SphereCmd(ScriptCtx c)
        {
            yield return c.Point("tâm khối cầu", null);
            if (c.R.None) yield break;
            var ce = c.R.P;
            foreach (var a in AskRadius(c, "bán kính", "sph_r", ce, 500)) yield return a;
            if (c.R.None) yield break;
            double rr = c.R.Num;
            if (rr < 1e-9) { c.Note("Bán kính bằng 0"); yield break; }
            // Sphere volume is 4πr³/3, converted from mm³ to m³.
            AddSolid(c, AcisWriter.Sphere(ce.X, ce.Y, 0, rr), "khối cầu", "R" + F(rr) + ", thể tích " + F(4 * Math.PI * rr * rr * rr / 3 / 1e9) + " m³");
        }

        static IEnumerable<Ask> TorusCmd(ScriptCtx c)
        {
            yield return c.Point("tâm khối xuyến", null);
            if (c.R.None) yield break;
            var ce = c.R.P;
            foreach (var a in AskRadius(c, "bán kính xuyến (tới tâm ống)", "tor_r", ce, 1000)) yield return a;
            if (c.R.None) yield break;
            // The default tube radius is R/4 capped at 200: R=1000 gives 200 and R=400 gives 100.
            double R = c.R.Num, def = Math.Min(R / 4, 200);
            if (R < 1e-9) { c.Note("Bán kính bằng 0"); yield break; }
            // This prompt has no anchor point, so no rubber-band preview is shown.
            var ay = c.Number("bán kính ống hoặc [D = đường kính]", c.Mem("tor_t", def), null, false, false, "D");
            yield return ay;
            if (c.R.None) yield break;
            double t;
            if (c.R.Is("D"))
            {
                yield return c.Number("đường kính ống", c.Mem("tor_t", def) * 2, null, false, false, null);
                if (c.R.None) yield break;
                t = Math.Abs(c.R.Num) / 2;
            }
            else t = Math.Abs(c.R.Num);
            if (t < 1e-9) { c.Note("Bán kính ống bằng 0"); yield break; }
            // The tube must be thinner than the ring radius; equal or larger values are refused.
            if (t >= R) { c.Note("Bán kính ống phải nhỏ hơn bán kính xuyến (Lorlefen chưa dựng xuyến tự cắt)"); yield break; }
            c.SetMem("tor_t", t);
            // Torus volume is 2π²Rt²: R=1000 and t=200 give about 0.79 m³.
            AddSolid(c, AcisWriter.Torus(ce.X, ce.Y, 0, R, t), "khối xuyến",
                "R" + F(R) + " / ống R" + F(t) + ", thể tích " + F(2 * Math.PI * Math.PI * R * t * t / 1e9) + " m³");
        }

        /// n điểm đều trên (ngoại/nội-tiếp) đường tròn r, góc pha a0, phẳng XY.
        static double[] PolyXY(CSMath.XY ce, double r, int n, bool inscribed, double a0)
        {
            // Inscribed places vertices on r. Circumscribed scales to r/cos(π/n) and rotates by
            // π/n, so edge midpoints touch r. For n=4 and r=100 that gives vertices at 141.4 and a
            // square of side 200.
            double R = inscribed ? r : r / Math.Cos(Math.PI / n);
            double off = inscribed ? 0 : Math.PI / n;
            // The result is a flat array x0,y0,x1,y1,… with 2n entries.
            var p = new double[2 * n];
            for (int i = 0; i < n; i++)
            {
                double a = a0 + off + 2 * Math.PI * i / n;
                p[2 * i] = ce.X + R * Math.Cos(a);
                p[2 * i + 1] = ce.Y + R * Math.Sin(a);
            }
            return p;
        }

        /// Mảng x,y → danh sách điểm.
        static List<XY> Pts(double[] xy)
        {
            var p = new List<XY>();
            // Reads consecutive (x, y) pairs; an odd trailing value is ignored.
            for (int i = 0; i + 1 < xy.Length; i += 2) p.Add(new XY(xy[i], xy[i + 1]));
            return p;
        }

        /// Diện tích đa giác (shoelace) từ mảng x,y.
        static double AreaXY(double[] xy)
        {
            double a = 0;
            int n = xy.Length / 2;
            for (int i = 0; i < n; i++)
            {
                // The modulo wraps the last vertex back to the first to close the polygon.
                int j = (i + 1) % n;
                a += xy[2 * i] * xy[2 * j + 1] - xy[2 * j] * xy[2 * i + 1];
            }
            // The absolute value makes the area independent of winding. For the square
            // (0,0),(2,0),(2,2),(0,2) the sum is 8, so the area is 4; an empty array gives 0.
            return Math.Abs(a) / 2;
        }

        /// Cao độ (Z) của một thực thể — pline lấy Elevation, còn lại lấy Z tâm/đầu.
        static double ElevOf(Entity e)
        {
            // Only the listed entity types carry a height here; any other entity gives 0.
            switch (e)
            {
                case LwPolyline lw: return lw.Elevation;
                case Circle ci: return ci.Center.Z;
                case Ellipse el: return el.Center.Z;
                case Polyline2D p2: return p2.Elevation;
                case Line ln: return ln.StartPoint.Z;
                default: return 0;
            }
        }
    }
}
