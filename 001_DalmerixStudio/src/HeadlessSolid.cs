/*
 * Runs solid-modelling commands with no window and writes one pass/fail line per check into a
 * caller-supplied log. Run builds a new drawing and attaches an EditController to a CadEditor with
 * a fixed view. Body then feeds command input through Cmd, and after each command Check compares
 * the newest Solid3D with the last B-rep in ScriptCmds.SolidLog by topology, signed volume, the
 * mesh Acis3D reads back, and bounding box. The static fields L, bad, C, Ed, Doc and Expect are
 * shared by every method, so Run or Mh3d must set them before anything else is called, and only
 * one test can run at a time. Both entry points return 0 when no check failed and 1 otherwise.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;

namespace Dalmerix.Studio;

/// <summary>Chạy lệnh khối không cửa sổ: dựng từng khối → ACIS → đọc lại bằng Acis3D.</summary>
public static class HeadlessSolid
{
    /// <summary>
    /// L receives every result line; bad counts failed checks and is reset to zero only by Run and
    /// Mh3d.
    /// </summary>
    static System.Text.StringBuilder L = null!; static int bad;
    static EditController C = null!; static CadEditor Ed = null!; static CadDocument Doc = null!;

    static void Ok(bool c, string s)
    {
        // A failed line also shows the controller's Message and Prompt, which tells where the
        // command stood. This is skipped while C is still null.
        L.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s + (c || C == null ? "" : "   [" + C.Message + " | " + C.Prompt + "]"));
        if (!c) bad++;
    }
    static void Cmd(params string[] ins)
    {
        // Strings go to Submit one by one, in the order given, as if each were typed in turn.
        foreach (string t in ins) C.Submit(t);
    }
    /// <summary>
    /// Up to three decimals with invariant culture, so 1234.56789 prints as "1234.568" and 2.0 as
    /// "2".
    /// </summary>
    static string F(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);

    public static int Run(string dir, System.Text.StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        L = log;
        bad = 0;
        // Expect is static, so it is cleared here or it would still hold lines from an earlier
        // Run.
        Expect.Clear();
        Doc = DalmerixCad.NewDocument();
        Ed = new CadEditor(Doc, CadScene.From(Doc, "solid"));
        C = new EditController();
        var vx = new ViewXf { W = 1600, H = 1000 };
        vx.Fit(-1000, -1000, 9000, 6000);
        C.Attach(Ed, vx);
        // Snapping is off before any command runs, so typed points are not pulled toward existing
        // geometry.
        C.SnapOn = false;
        try
        {
            Body();
        }
        catch (Exception ex)
        {
            // An exception in Body counts as one failure. The save and read-back below still run
            // on the solids made so far.
            Ok(false, "ngoại lệ: " + ex);
        }
        string path = Path.Combine(dir, "solidtest.dwg");
        try
        {
            DalmerixCad.Save(Doc, path);
            CadDocument d2 = DalmerixCad.Open(path);
            List<Solid3D> back = d2.Entities.OfType<Solid3D>().ToList();
            // The reopened drawing must hold as many 3DSOLID entities as were written.
            Ok(back.Count == Doc.Entities.OfType<Solid3D>().Count(), "ghi → đọc lại: " + back.Count + " khối 3DSOLID");
            int hd = back.Count(s =>
            {
                Acis3D g = Acis3D.From(s.AcisData, s.IsBinaryAcisData);
                // A reread solid passes only if Acis3D reports no error, at least one face, and
                // Approx equal to zero.
                return g.Error == null && g.Faces.Count > 0 && g.Approx == 0;
            });
            Ok(hd == back.Count, "đọc lại: ACIS dựng lưới được " + hd + " / " + back.Count);
            Model3D m0 = Model3D.Build(d2, null, null);
            Ok(m0.Solids == back.Count, "xem 3D: Model3D " + m0.Solids + " khối");
            // Expect is written as UTF-8 without a byte-order mark.
            File.WriteAllText(
                Path.Combine(dir, "solid_expect.txt"), Expect.ToString(), new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            // Unlike the Body handler, only the exception message is logged here.
            Ok(false, "ghi / đọc: " + ex.Message);
        }
        L.AppendLine(bad == 0 ? "ĐẠT" : "LỖI " + bad);
        return bad == 0 ? 0 : 1;
    }

    /// <summary>
    /// Holds one line per solid that passed through the end of Check: hex handle, expected volume
    /// in round-trip "R" format, and label. Body later searches these lines to find solids by their
    /// label.
    /// </summary>
    static readonly System.Text.StringBuilder Expect = new System.Text.StringBuilder();

    /// <summary>
    /// before is the solid count taken just ahead of the command. vol is the expected volume. box
    /// is min x, y, z followed by max x, y, z, or null to skip the bounds test. Returns the newest
    /// solid, or null when the count did not grow by exactly one or SolidLog is empty.
    /// </summary>
    static Solid3D? Check(string what, int before, double vol, double[]? box)
    {
        List<Solid3D> ss = Doc.Entities.OfType<Solid3D>().ToList();
        Ok(ss.Count == before + 1, what + ": thêm 1 khối (" + ss.Count + ")");
        if (ss.Count != before + 1 || ScriptCmds.SolidLog.Count == 0) return null;
        // The newest solid is taken as the one with the highest handle.
        Solid3D s = ss.OrderBy(x => x.Handle).Last();
        // The last B-rep in ScriptCmds.SolidLog is taken as the one this command wrote.
        AcisWriter.Brep bep = ScriptCmds.SolidLog[ScriptCmds.SolidLog.Count - 1];
        string? why = AcisWriter.Check(bep, out int facesWritten);
        Ok(why == null, what + ": topo " + (why ?? "đúng, giống " + facesWritten));
        double v = AcisWriter.PolyVolume(bep);
        if (!double.IsNaN(v))
            Ok(Math.Abs(v - vol) < 1e-6 * Math.Max(1, vol), what + ": thể tích đa diện có dấu " + F(v) + " = " + F(vol));
        Acis3D g = Acis3D.From(s.AcisData, s.IsBinaryAcisData);
        // The reader must return exactly as many faces as the B-rep holds, and every face must
        // have triangles.
        Ok(g.Error == null && g.Faces.Count == bep.F.Count && g.Faces.All(fc => fc.Tri.Length > 0),
            what + ": Acis3D đọc " + g.Faces.Count + " / " + bep.F.Count + " mặt" + (g.Error != null ? " lỗi " + g.Error : ""));
        if (box != null && g.Faces.Count > 0)
        {
            // The ±1e30 sentinels are replaced by the first vertex read. Tri holds x, y, z
            // triples.
            var mn = new double[] { 1e30, 1e30, 1e30 };
            var mx = new double[] { -1e30, -1e30, -1e30 };
            foreach (Acis3D.Face fc in g.Faces)
                for (int i = 0; i + 2 < fc.Tri.Length; i += 3)
                    for (int k = 0; k < 3; k++)
                    {
                        mn[k] = Math.Min(mn[k], fc.Tri[i + k]);
                        mx[k] = Math.Max(mx[k], fc.Tri[i + k]);
                    }
            bool ok = true;
            // Each side of the box is allowed an absolute error of less than 1 unit.
            for (int k = 0; k < 3; k++) ok &= Math.Abs(mn[k] - box[k]) < 1 && Math.Abs(mx[k] - box[k + 3]) < 1;
            Ok(ok, what + ": khung bao (" + F(mn[0]) + ", " + F(mn[1]) + ", " + F(mn[2]) + ") – (" + F(mx[0]) + ", " + F(mx[1]) + ", " + F(mx[2]) + ")");
        }
        Expect.AppendLine(s.Handle.ToString("X") + "|" + vol.ToString("R", CultureInfo.InvariantCulture) + "|" + what);
        return s;
    }

    /// <summary>
    /// Counted again on every use, so n0 = N taken before a command gives Check its baseline.
    /// </summary>
    static int N => Doc.Entities.OfType<Solid3D>().Count();

    /// <summary>
    /// MH3D trên các bản vẽ có sẵn: dựng, chạy lại thay mô hình cũ, hoàn tác được.
    /// </summary>
    public static int Mh3d(string dir, IList<string> dwgs, System.Text.StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        L = log;
        bad = 0;
        foreach (string path in dwgs)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            try
            {
                Doc = DalmerixCad.Open(path);
                Ed = new CadEditor(Doc, CadScene.From(Doc, name));
                C = new EditController();
                var vwx = new ViewXf { W = 1600, H = 1000 };
                // The view is fitted to a fixed 100000-square window whatever the drawing's
                // extents.
                vwx.Fit(0, 0, 100000, 100000);
                C.Attach(Ed, vwx);
                C.SnapOn = false;
                int before = Doc.Entities.Count();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // MH3D followed by one empty input, with the elapsed time logged next to the
                // controller's message.
                Cmd("MH3D", "");
                // Solids made by MH3D are picked out by the DALMERIX_MH3D data that Kx.Has looks
                // for.
                List<Solid3D> v1 = Doc.Entities.OfType<Solid3D>().Where(e => Kx.Has(e, "DALMERIX_MH3D")).ToList();
                L.AppendLine(name + ": " + C.Message + " (" + sw.ElapsedMilliseconds + " ms)");
                Ok(v1.Count > 0, name + ": MH3D dựng " + v1.Count + " khối — " + string.Join(", ",
                    v1.GroupBy(e => e.Layer.Name).OrderBy(g => g.Key).Select(g => g.Key + " " + g.Count())));
                int good = v1.Count(e =>
                {
                    Acis3D g = Acis3D.From(e.AcisData, true);
                    return g.Error == null && g.Faces.Count > 0;
                });
                Ok(good == v1.Count, name + ": Acis3D dựng lưới " + good + " / " + v1.Count);
                Cmd("MH3D", "");
                int v2 = Doc.Entities.OfType<Solid3D>().Count(e => Kx.Has(e, "DALMERIX_MH3D"));
                // A second run must leave the same number of tagged solids, so the old model has
                // to be replaced rather than added to.
                Ok(v2 == v1.Count, name + ": chạy lại thay mô hình cũ (" + v2 + " khối)");
                // Two undos must reverse both runs and bring the entity count back to its starting
                // value.
                Ed.Undo();
                Ed.Undo();
                Ok(Doc.Entities.Count() == before,
                    name + ": hoàn tác hai lần → bản vẽ như cũ (" + Doc.Entities.Count() + " / " + before + ")");
                // One redo is applied before the model is summarized and the drawing saved.
                Ed.Redo();
                Model3D m = Model3D.Build(Doc, null, null);
                L.AppendLine("  Model3D: " + m.Solids + " khối, khung z " + F(m.Z0) + " … " + F(m.Z1));
                // The per-part dump runs only when the MH3D_DUMP environment variable is exactly
                // "1".
                if (Environment.GetEnvironmentVariable("MH3D_DUMP") == "1")
                {
                    _ = TorvoLia.Storeys.Get(KcCad.Load(Doc, null)).Where(t => t.HasRegion).ToList();
                    Kt3D.Opts optsd = new Kt3D.Opts();
                    // The position comes from the first XYZ stored under DALMERIX_MH3D on the
                    // first tagged entity. If there is none, First throws, and the catch below
                    // logs it as a failure.
                    CSMath.XYZ pd = Kx.Values(
                        Doc.Entities.First(new Func<ACadSharp.Entities.Entity, bool>(e => Kx.Has(e, "DALMERIX_MH3D"))), "DALMERIX_MH3D").OfType<CSMath.XYZ>().First();
                    optsd.Px = pd.X; optsd.Py = pd.Y;
                    foreach (Kt3D.Part pt in Kt3D.Build(Doc, optsd).Parts)
                    {
                        List<double[]> vs = pt.B.V;
                        // Parts with no vertices are skipped. For the rest, the x, y and z ranges
                        // of B.V are logged.
                        if (vs.Count > 0)
                            L.AppendLine("    " + pt.Storey + " | " + pt.What + " | x " + F(vs.Min(q => q[0])) + ".." + F(vs.Max(q => q[0])) + " y " + F(vs.Min(q => q[1])) + ".." + F(vs.Max(q => q[1])) + " z " + F(vs.Min(q => q[2])) + ".." + F(vs.Max(q => q[2])));
                    }
                }
                // Each input drawing is saved as name_mh3d.dwg in dir.
                DalmerixCad.Save(Doc, Path.Combine(dir, name + "_mh3d.dwg"));
            }
            catch (Exception ex)
            {
                // An exception counts as one failure for that drawing only, and the loop moves on
                // to the next path.
                Ok(false, name + ": ngoại lệ " + ex);
            }
        }
        L.AppendLine(bad == 0 ? "ĐẠT" : "LỖI " + bad);
        return bad == 0 ? 0 : 1;
    }

    /// <summary>Khung bao của một khối, lấy từ lưới ACIS nó dựng ra.</summary>
    static double[] Box3(Solid3D s)
    {
        // Uses the same min/max scan as Check. With no triangles the result stays at +1e30 for the
        // minima and −1e30 for the maxima.
        Acis3D g = Acis3D.From(s.AcisData, s.IsBinaryAcisData);
        var mn = new double[] { 1e30, 1e30, 1e30 };
        var mx = new double[] { -1e30, -1e30, -1e30 };
        foreach (Acis3D.Face fc in g.Faces)
            for (int i = 0; i + 2 < fc.Tri.Length; i += 3)
                for (int k = 0; k < 3; k++)
                {
                    mn[k] = Math.Min(mn[k], fc.Tri[i + k]);
                    mx[k] = Math.Max(mx[k], fc.Tri[i + k]);
                }
        return new[] { mn[0], mn[1], mn[2], mx[0], mx[1], mx[2] };
    }

    static void Body()
    {
        // Each step records n0 = N, runs one command, then calls Check with the expected volume
        // and box.
        const double pi = Math.PI;
        int n0;

        n0 = N;
        Cmd("BOX", "*0,0", "*1000,600", "400");
        // 1000 × 600 × 400 = 2.4e8.
        Check("BOX hai góc 1000 × 600 × 400", n0, 2.4e8, new[] { 0.0, 0, 0, 1000, 600, 400 });

        n0 = N;
        // The C option gives centre (2000,300) and corner (2500,600), so x spans 1500..2500 and y
        // 0..600. The 400 height is centred on z 0, giving −200..200.
        Cmd("BOX", "C", "*2000,300", "*2500,600", "400");
        Check("BOX C tâm (khối đối xứng quanh z 0)", n0, 2.4e8, new[] { 1500.0, 0, -200, 2500, 600, 200 });

        n0 = N;
        Cmd("BOX", "*3000,0", "K", "500");
        Check("BOX K lập phương 500", n0, 1.25e8, new[] { 3000.0, 0, 0, 3500, 500, 500 });

        n0 = N;
        // A negative height puts the box below the base plane, z −400..0.
        Cmd("BOX", "*4000,0", "D", "1000", "600", "-400");
        Check("BOX D dài 1000 rộng 600 cao −400", n0, 2.4e8, new[] { 4000.0, 0, -400, 5000, 600, 0 });

        n0 = N;
        // A wedge is half the box: 1000 × 800 × 600 / 2 = 2.4e8.
        Cmd("WEDGE", "*5500,0", "*6500,800", "600");
        Check("WEDGE 1000 × 800 × 600", n0, 2.4e8, new[] { 5500.0, 0, 0, 6500, 800, 600 });

        n0 = N;
        // Centre (7500,400) with corner (8000,800) gives x 7000..8000 and y 0..800. The height is
        // centred on z 0, giving −300..300.
        Cmd("WEDGE", "C", "*7500,400", "*8000,800", "600");
        Check("WEDGE C tâm", n0, 2.4e8, new[] { 7000.0, 0, -300, 8000, 800, 300 });

        n0 = N;
        Cmd("CYLINDER", "*0,2000", "300", "800");
        Check("CYLINDER R300 cao 800", n0, pi * 300.0 * 300 * 800, new[] { -300.0, 1700, 0, 300, 2300, 800 });

        n0 = N;
        // Diameter 600 gives radius 300. Height −800 gives z −800..0.
        Cmd("CYLINDER", "*1000,2000", "D", "600", "-800");
        Check("CYLINDER D600 cao −800", n0, pi * 300.0 * 300 * 800, new[] { 700.0, 1700, -800, 1300, 2300, 0 });

        n0 = N;
        Cmd("CONE", "*2000,2000", "300", "900");
        Check("CONE R300 cao 900", n0, pi * 300.0 * 300 * 900 / 3, new[] { 1700.0, 1700, 0, 2300, 2300, 900 });

        n0 = N;
        Cmd("CONE", "*3000,2000", "300", "T", "150", "900");
        // Frustum volume πh(R² + r² + Rr)/3 with R² = 90000, r² = 22500 and Rr = 45000.
        Check("CONE cụt R300 / R150 cao 900", n0, pi * 900.0 * (90000.0 + 22500 + 45000) / 3,
            new[] { 2700.0, 1700, 0, 3300, 2300, 900 });

        n0 = N;
        Cmd("CONE", "*3800,2000", "300", "-600");
        Check("CONE cao âm −600 (đỉnh dưới)", n0, pi * 300.0 * 300 * 600 / 3,
            new[] { 3500.0, 1700, -600, 4100, 2300, 0 });

        n0 = N;
        Cmd("SPHERE", "*4600,2000", "300");
        Check("SPHERE R300", n0, 4 * pi * 300.0 * 300 * 300 / 3, new[] { 4300.0, 1700, -300, 4900, 2300, 300 });

        n0 = N;
        Cmd("TORUS", "*5600,2000", "400", "100");
        // Torus volume is 2π²Rr². The box is the centre ±(400 + 100) in x and y, and ±100 in z.
        Check("TORUS R400 / ống R100", n0, 2 * pi * pi * 400.0 * 100 * 100, new[] { 5100.0, 1500, -100, 6100, 2500, 100 });

        n0 = N;
        Cmd("PYRAMID", "*6800,2000", "400", "800");
        // Four sides around a circle of radius 400 give a square of side 800, with area 4·400² and
        // x from 6400 to 7200.
        Check("PYRAMID 4 cạnh ngoại tiếp R400 cao 800", n0, 4 * 400.0 * 400 * 800 / 3.0,
            new[] { 6400.0, 1600, 0, 7200, 2400, 800 });

        // A hexagon with circumradius R has area 3√3/2·R². The 6-sided frustum volume is h(A1 + A2
        // + √(A1·A2))/3. With R = 400 the y extent is ±400·√3/2.
        double hx = 3.0 * Math.Sqrt(3) / 2.0 * 400 * 400, ht = 3.0 * Math.Sqrt(3) / 2.0 * 200 * 200;
        n0 = N;
        Cmd("PYRAMID", "S", "6", "*7800,2000", "I", "400", "T", "200", "800");
        Check("PYRAMID 6 cạnh nội tiếp R400 cụt R200 cao 800", n0,
            800.0 * (hx + ht + Math.Sqrt(hx * ht)) / 3,
            new[] { 7400.0, 2000 - 400 * Math.Sqrt(3) / 2, 0, 8200, 2000 + 400 * Math.Sqrt(3) / 2, 800 });

        // -------- EXTRUDE: đường cong và vùng khép kín --------
        var pl = new LwPolyline { IsClosed = true };
        pl.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(0, 4000)));
        // Bulge 1 on the chord from (1500,4000) to (1500,5000) is a half circle of radius 500
        // reaching x 2000. The area is 1500·1000 + π·500²/2.
        pl.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(1500, 4000)) { Bulge = 1 });   // nửa đường tròn lồi
        pl.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(1500, 5000)));
        pl.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(0, 5000)));
        Ed.AddEntities(new List<Entity> { pl }, "Thêm đối tượng");
        n0 = N;
        Cmd("EXTRUDE", "L", "", "500");
        double aArc = 1500.0 * 1000 + Math.PI * 500.0 * 500 / 2;
        Check("EXTRUDE đa tuyến + nửa vòng lồi cao 500", n0, aArc * 500, new[] { 0.0, 4000, 0, 2000, 5000, 500 });
        // The extruded outline must be gone from the drawing.
        Ok(!Doc.Entities.Contains(pl), "EXTRUDE xóa đường nguồn");

        // cung lõm bulge −0,5 trên dây 1000: góc ở tâm 4·atan(1/2)
        var pl2 = new LwPolyline { IsClosed = true };
        pl2.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(2500, 4000)));
        pl2.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(3500, 4000)));
        pl2.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(3500, 5000)) { Bulge = -0.5 });
        pl2.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(2500, 5000)));
        Ed.AddEntities(new List<Entity> { pl2 }, "Thêm đối tượng");
        // θ = 4·atan(0.5) ≈ 1.8546. sin(θ/2) = 0.8, so R = 1000/1.6 = 625. sin θ = 0.96, so the
        // segment area is 625²/2·(1.8546 − 0.96) ≈ 174,720. It is subtracted from the 1000 × 1000
        // square because the arc bends inward. No box is given for this case.
        double thd = 4 * Math.Atan(0.5);
        double Rd = 1000 / (2 * Math.Sin(thd / 2));
        double aSh = Rd * Rd / 2 * (thd - Math.Sin(thd));
        n0 = N;
        Cmd("EXTRUDE", "L", "", "-400");
        Check("EXTRUDE đa tuyến cung lõm cao −400", n0, (1e6 - aSh) * 400, null);

        // A 1000 square with a full circle of radius 200 swept through −2π as its inner loop. The
        // volume is (1e6 − π·200²)·300.
        Region r1 = RegionOps.Make(new List<List<List<Seg>>>
        {
            new List<List<Seg>> { ScriptCmdsTest.Rect(4000, 4000, 5000, 5000), new List<Seg> { Seg.Arc(4500, 4500, 200, 0, -2 * pi) } },
        });
        Ed.AddEntities(new List<Entity> { r1 }, "Thêm đối tượng");
        n0 = N;
        Cmd("EXTRUDE", "L", "", "300");
        Check("EXTRUDE REGION vuông 1000 có lỗ tròn R200 cao 300", n0,
            (1e6 - pi * 200.0 * 200) * 300, new[] { 4000.0, 4000, 0, 5000, 5000, 300 });
        Ok(!Doc.Entities.Contains(r1), "EXTRUDE xóa REGION nguồn");

        var cir = new Circle { Center = new CSMath.XYZ(6000, 4500, 0), Radius = 300 };
        Ed.AddEntities(new List<Entity> { cir }, "Thêm đối tượng");
        n0 = N;
        Cmd("EXTRUDE", "L", "", "600");
        Check("EXTRUDE đường tròn R300 cao 600", n0, pi * 300.0 * 300 * 600, new[] { 5700.0, 4200, 0, 6300, 4800, 600 });

        int nAfter = N;
        // Undo must drop the new solid and bring the circle back. Redo must reverse both again.
        Ed.Undo();
        Ok(N == nAfter - 1 && Doc.Entities.Contains(cir), "hoàn tác EXTRUDE: khối bỏ, đường tròn trở lại");
        Ed.Redo();
        Ok(N == nAfter && !Doc.Entities.Contains(cir), "làm lại EXTRUDE");

        // -------- dời và xoay khối --------
        Solid3D? box = Doc.Entities.OfType<Solid3D>().OrderBy(x => x.Handle).First();
        Ed.Move(new List<Entity> { box! }, 0, -2000);
        double yMin = Acis3D.From(box!.AcisData, true).Faces.SelectMany(fc => Enumerable.Range(0, fc.Tri.Length / 3).Select(i => fc.Tri[3 * i + 1])).Min();
        Ok(Math.Abs(yMin - (-2000)) < 1e-3, "dời khối hộp −2000 theo Y: y nhỏ nhất " + F(yMin));
        // Turning +90° about (0,−2000) sends y offsets 0..600 to x −600..0, hence the expected x
        // minimum of −600.
        Ed.Rotate(new List<Entity> { box! }, 0, -2000, Math.PI / 2);
        double xMin = Acis3D.From(box!.AcisData, true).Faces.SelectMany(fc => Enumerable.Range(0, fc.Tri.Length / 3).Select(i => fc.Tri[3 * i])).Min();
        Ok(Math.Abs(xMin - (-600)) < 1e-3, "xoay khối hộp 90° quanh góc: x nhỏ nhất " + F(xMin));
        // Two undos reverse the rotate and the move, so the minimum y must return to 0.
        Ed.Undo();
        Ed.Undo();
        Ok(Math.Abs(Acis3D.From(box!.AcisData, true).Faces.SelectMany(fc => Enumerable.Range(0, fc.Tri.Length / 3).Select(i => fc.Tri[3 * i + 1])).Min()) < 1e-6, "hoàn tác xoay + dời: khối về chỗ cũ");

        // -------- GƯƠNG: gương khối đã nằm sẵn qua một mặt phẳng --------
        var sols = Doc.Entities.OfType<Solid3D>().OrderBy(x => x.Handle).ToList();
        // sols[5] is the sixth solid by handle, the centred WEDGE. The other two are found through
        // their labels in Expect.
        Solid3D wedgeC = sols[5], pfd = sols.First(x => Expect.ToString().Contains(x.Handle.ToString("X") + "|")
            && Expect.ToString().Split('\n').Any(l => l.StartsWith(x.Handle.ToString("X") + "|") && l.Contains("lõm"))),
            pyr = sols.First(x => Expect.ToString().Split('\n').Any(l => l.StartsWith(x.Handle.ToString("X") + "|") && l.Contains("6 cạnh")));
        foreach (var t in new[] { Tuple.Create(wedgeC, "nêm C"), Tuple.Create(pfd, "đùn cung lõm"), Tuple.Create(pyr, "chóp 6 cạnh") })
        {
            var before = new HashSet<Entity>(Doc.Entities.OfType<Solid3D>());
            double[] b0 = Box3(t.Item1);
            // The mirror line runs through (9000,0) and (9000,100), so x = 9000. Exactly one new
            // solid must appear, found as the one missing from the before set.
            string mg = DraftOps.Mirror(Ed, new List<Entity> { t.Item1 }, 9000, 0, 9000, 100, false);
            var ma = Doc.Entities.OfType<Solid3D>().Where(x => !before.Contains(x)).ToList();
            Ok(ma.Count == 1, "GƯƠNG " + t.Item2 + " qua x = 9000 (chép): " + mg);
            if (ma.Count == 1)
            {
                double[] b1 = Box3(ma[0]);
                // Reflecting in x = 9000 maps x to 18000 − x, so the new min x equals 18000 minus
                // the old max x. y and z must not change.
                Ok(Math.Abs(b1[0] - (18000 - b0[3])) < 1e-3 && Math.Abs(b1[3] - (18000 - b0[0])) < 1e-3
                    && Math.Abs(b1[1] - b0[1]) < 1e-3 && Math.Abs(b1[4] - b0[4]) < 1e-3
                    && Math.Abs(b1[2] - b0[2]) < 1e-3 && Math.Abs(b1[5] - b0[5]) < 1e-3,
                    "GƯƠNG " + t.Item2 + ": khung bao đối xứng qua x = 9000");
                string? last = Expect.ToString().Split('\n').First(l => l.StartsWith(t.Item1.Handle.ToString("X") + "|"));
                // The copy's Expect line reuses the source's volume, since a mirror keeps the
                // volume.
                Expect.AppendLine(ma[0].Handle.ToString("X") + "|" + last.Split('|')[1] + "|GƯƠNG " + t.Item2);
            }
        }

        // xoay khối đã gương: vẫn đúng (transform có lật)
        Solid3D sx = Doc.Entities.OfType<Solid3D>().OrderBy(x => x.Handle).Last();
        double[] bx0 = Box3(sx);
        Ed.Rotate(new List<Entity> { sx }, 12000, 2000, Math.PI / 2);
        double[] bx1 = Box3(sx);
        Ok(Math.Abs((bx1[3] - bx1[0]) - (bx0[4] - bx0[1])) < 1e-3 && Math.Abs((bx1[4] - bx1[1]) - (bx0[3] - bx0[0])) < 1e-3,
            "xoay 90° khối đã gương (transform có lật): khung đổi rộng ↔ sâu");

        // -------- khối theo UCS --------
        Cmd("UCS", "*0,7000", "@100<30");
        n0 = N;
        // These points have no leading asterisk. onUcs expects them to be placed in the rotated
        // UCS.
        Cmd("BOX", "0,0", "1000,500", "300");
        AcisWriter.Brep lastBox = ScriptCmds.SolidLog[ScriptCmds.SolidLog.Count - 1];
        double c30 = Math.Cos(pi / 6), s30 = Math.Sin(pi / 6);
        // The corner (1000,500,300) in the UCS maps to world x = 1000·cos30 − 500·sin30 ≈ 616, y =
        // 7000 + 1000·sin30 + 500·cos30 ≈ 7933, and z = 300.
        bool onUcs = lastBox.V.Any(p => Math.Abs(p[0] - (1000 * c30 - 500 * s30)) < 1e-6
            && Math.Abs(p[1] - (7000 + 1000 * s30 + 500 * c30)) < 1e-6 && Math.Abs(p[2] - 300) < 1e-9);
        // 1000 × 500 × 300 = 1.5e8. The box test is skipped because the solid is rotated.
        Check("BOX theo UCS xoay 30°", n0, 1.5e8, null);
        Ok(onUcs, "");
        // The UCS goes back to world before Run saves the drawing.
        Cmd("UCS", "W");
    }
}
