/*
 * Runs a scripted, screenless check of the shared axis grid and the storey elevations. It builds a
 * new drawing and feeds token sequences to an EditController, as typed commands would be. It then
 * inspects entities through the DALMERIX_GRID and DALMERIX_LEVEL extended data tags. Each check
 * writes a pass or fail line to the log and counts failures; later steps rely on the state left by
 * earlier ones, and most edits are undone right after they are checked. An optional second pass,
 * Adopt, checks that -QLTRUC converts loose axis lines in an existing drawing into the shared
 * grid.
 */
using System.Globalization;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

// Trục định vị (LUOI-CADSHARP-CAD-PLAN §7c): lưới chung mọi tầng dọc lệnh -LUOI / -TANG / CAODO;
// mỗi mặt cắt vẽ lại khi sửa lưới hoặc cao độ.
internal static class HeadlessDatum
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark in command tokens and log text, whatever the
    /// machine locale is.
    /// </summary>
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Formats with at most three decimals and drops trailing zeros: 3.9 gives "3.9", 4500 gives
    /// "4500", 1/3 gives "0.333".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CI);
    /// <summary>
    /// Builds an "x,y" point token for commands, e.g. P(-4000, -4000) gives "-4000,-4000".
    /// </summary>
    private static string P(double x, double y) => F(x) + "," + F(y);

    /// <summary>
    /// Reads the values stored under app as invariant strings; a value that converts to null
    /// becomes "".
    /// </summary>
    private static List<string> V(Entity e, string app) =>
        Kx.Values(e, app).Select(o => Convert.ToString(o, CI) ?? "").ToList();

    /// <summary>
    /// DALMERIX_GRID values are read by position: 0 storey, 1 role (AX, TXT, BUB, DIM), 2 direction
    /// (X, Y, E), 3 axis name, 4 end marker. A null filter matches anything. A missing position
    /// reads as null, so it never matches a given filter.
    /// </summary>
    private static List<Entity> GridOf(CadDocument doc, string storey, string? role = null, string? dir = null, string? name = null)
        => doc.Entities.Where(e => Kx.Has(e, "DALMERIX_GRID")).Where(e =>
        {
            List<string> v = V(e, "DALMERIX_GRID");
            return v.ElementAtOrDefault(0) == storey && (role == null || v.ElementAtOrDefault(1) == role)
                && (dir == null || v.ElementAtOrDefault(2) == dir) && (name == null || v.ElementAtOrDefault(3) == name);
        }).ToList();

    /// <summary>
    /// Finds the midpoint of the named axis line on a storey. For X-direction axes it returns the
    /// midpoint X, otherwise the midpoint Y; a line from (4000,-1000) to (4000,10000) gives 4000.
    /// It returns NaN when no line is found, so every tolerance check using the result fails.
    /// </summary>
    private static double AxisPos(CadDocument doc, string storey, string dir, string name)
    {
        Line? l = GridOf(doc, storey, "AX", dir, name).OfType<Line>().FirstOrDefault();
        return l == null ? double.NaN : (dir == "X" ? (l.StartPoint.X + l.EndPoint.X) / 2 : (l.StartPoint.Y + l.EndPoint.Y) / 2);
    }

    private static List<Entity> ViewEnts(CadDocument doc, int k)
    {
        // Sections are indexed in the order KtStair.All lists the MCAT records: 0 is the first
        // section drawn in Run (1-1) and 1 is the second (2-2).
        List<KtStair.ViewRec> recs = KtStair.All(doc).Where(v => v.Kind == "MCAT").ToList();
        // An index past the end yields an empty list rather than an exception, so label lookups on
        // it come back NaN or false.
        if (k >= recs.Count) return new List<Entity>();
        HashSet<ulong> hs = new HashSet<ulong>(recs[k].Handles);
        return doc.Entities.Where(e => hs.Contains(e.Handle)).ToList();
    }

    // Nhận lưới cũ (LUOI-CADSHARP-CAD-PLAN §7d): chép bản vẽ riêng, đếm đường trục cũ, chạy -QLTRUC
    // rồi kiểm trục cũ hết và có lưới chung. Bản vẽ đã dùng lưới chung thì bỏ qua.
    private static int Adopt(string dwg, string dir, System.Text.StringBuilder log)
    {
        // bad counts failed checks; ck logs ĐẠT or SAI for each condition.
        int bad = 0;
        Action<bool, string> ck = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
        try
        {
            // Works on a copy in the output folder and overwrites any earlier copy, so the source
            // drawing is left untouched.
            string path = Path.Combine(dir, "adopt_" + Path.GetFileName(dwg));
            File.Copy(dwg, path, true);
            CadDocument doc = DalmerixCad.Open(path);
            // KtLinkAuto.Run is hooked as the editor's AfterStep, the same wiring that Run uses.
            CadEditor ed = new CadEditor(doc, CadScene.From(doc, "adopt")) { AfterStep = KtLinkAuto.Run };
            EditController ctl = new EditController();
            ctl.Attach(ed, new ViewXf { W = 1600, H = 1000 });
            Project prj = KcCad.Load(doc, null);
            // The loaded project is published to Ctx.Prj before the commands run.
            Ctx.Prj = prj;
            List<Storey> sts = Storeys.Get(prj).Where(t => t.HasRegion).ToList();
            // Counts loose axis lines: layer name contains TRUC in any case, no DALMERIX_GRID or
            // VNM_VIEW tag, midpoint inside a storey region, length at least 3000. A line from
            // (0,0) to (0,2999) is too short to count.
            Func<int> cnt = () => doc.Entities.OfType<Line>().Count(l =>
                l.Layer != null && l.Layer.Name.ToUpperInvariant().Contains("TRUC") && !Kx.Has(l, "DALMERIX_GRID")
                && !Kx.Has(l, "VNM_VIEW") && sts.Any(t => t.Contains((l.StartPoint.X + l.EndPoint.X) / 2, (l.StartPoint.Y + l.EndPoint.Y) / 2))
                && Math.Sqrt(Math.Pow(l.EndPoint.X - l.StartPoint.X, 2) + Math.Pow(l.EndPoint.Y - l.StartPoint.Y, 2)) >= 3000);
            // Measured before the command so the check can require a drop from a positive count to
            // zero.
            int wild = cnt();
            // Returns 0 here, so skipping does not count as a failure. With no loose lines and no
            // grid, it goes on, and the check fails because it needs wild > 0.
            if (wild == 0 && KtDatum.GridStoreys(doc).Count > 0)
            {
                log.AppendLine("  BỎ QUA nhận lưới cũ " + Path.GetFileName(dwg) + ": bản vẽ đã dùng lưới chung, không có đường trục cũ — chạy với bản vẽ còn lưới cũ");
                return 0;
            }
            doc.Entities.OfType<TextEntity>().Where(t => t.Layer != null && t.Layer.Name.ToUpperInvariant().Contains("TEN")).Select(t => t.Value).Distinct().ToList();
            // Tokens are submitted one at a time; the controller Message that follows is kept for
            // the log line.
            foreach (string tok in new[] { "-QLTRUC", "", "", "", "", "", "M" }) ctl.Submit(tok);
            string msg = ctl.Message ?? "";
            // The project is reloaded because the command changed the document; only the axis
            // names are used, in the log.
            KtDatum.Grid g = KtDatum.LoadGrid(KcCad.Load(doc, null));
            int wild2 = cnt();
            HashSet<string> gs = KtDatum.GridStoreys(doc);
            // Passes only if the controller went idle, loose lines existed before, none remain,
            // and there is one grid storey per storey with a region.
            ck(ctl.IsIdle && wild > 0 && wild2 == 0 && gs.Count == sts.Count,
                "nhận lưới cũ " + Path.GetFileName(dwg) + ": đường trục cũ " + wild + " → " + wild2 + ", lưới chung " + gs.Count + " / " + sts.Count
                + " tầng, trục " + string.Join(",", g.NX) + " / " + string.Join(",", g.NY) + " — " + msg);
            DalmerixCad.Save(doc, Path.Combine(dir, "adopt.dwg"));
        }
        catch (Exception e) { bad++; log.AppendLine("  LỖI ngoại lệ (nhận lưới cũ): " + e); }
        // An exception counts as one failure, on top of any checks that had already failed.
        return bad;
    }

    public static int Run(string dir, System.Text.StringBuilder log, string? adoptDwg = null)
    {
        // Creates the output folder for datum.dwg and for the adopt files.
        Directory.CreateDirectory(dir);
        int bad = 0;
        Action<bool, string> ck = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
        CadDocument doc = DalmerixCad.NewDocument();
        CadEditor ed = new CadEditor(doc, CadScene.From(doc, "datum")) { AfterStep = KtLinkAuto.Run };
        EditController ctl = new EditController();
        ctl.Attach(ed, new ViewXf { W = 1600, H = 1000 });
        // The previous KtLinkAuto.On value is restored in finally, so the run leaves the global
        // flag as it found it, even after an exception.
        bool prevLink = KtLinkAuto.On;
        KtLinkAuto.On = true;
        try
        {
            // Runs one command. A controller that is still waiting for input counts as a failure
            // and gets two Escapes so the next command starts clean. The message is flattened to
            // one line and cut at 260 characters with an ellipsis.
            void Cmd(string title, params string[] toks)
            {
                foreach (string t in toks) ctl.Submit(t);
                string m = (ctl.Message ?? "").Replace("\n", " ");
                bool idle = ctl.IsIdle;
                if (!idle) { ctl.Escape(); ctl.Escape(); }
                log.AppendLine((idle ? "  ok   " : "  LỖI  ") + title + (m.Length > 0 ? " — " + (m.Length > 260 ? m.Substring(0, 260) + "…" : m) : ""));
                if (!idle) bad++;
            }
            // Reloads the project from the document on every call, so each reading reflects the
            // latest edit or undo.
            Project prj() => KcCad.Load(doc, null);
            // First throws when the storey name is missing; the outer catch then logs it and
            // counts one failure.
            Func<string, double> elev = n => Storeys.Get(prj()).First(t => t.Name == n).Elev;

            // Three storeys at elevations 0, 3.6 and 7.2, each with a 20000 by 17000 region,
            // spaced 30000 apart in X, with origins at 0, 30000 and 60000. Later checks use these
            // origins to turn shared coordinates into local ones.
            Cmd("-TANG 3 tầng", "-TANG", "THEM", "Tầng 1", "0", "THEM", "Tầng 2", "3.6", "THEM", "Mái", "7.2",
                "VUNG", "Tầng 1", P(-4000, -4000), P(16000, 13000), P(0, 0),
                "VUNG", "Tầng 2", P(26000, -4000), P(46000, 13000), P(30000, 0),
                "VUNG", "Mái", P(56000, -4000), P(76000, 13000), P(60000, 0), "");
            // Closed outer walls ("C") on the first two storeys only; the roof region has none.
            foreach (double ox in new[] { 0.0, 30000 })
                Cmd("TU tường bao " + F(ox), "TU", "D220", P(ox, 0), P(ox + 12000, 0), P(ox + 12000, 9000), P(ox, 9000), "C");
            // Spacings 4000 4000 4000 give X axes 1–4 at 0, 4000, 8000 and 12000; 5000 4000 gives
            // Y axes A–C. That is 7 axis lines per storey, and the 14 labels checked below are two
            // per axis.
            Cmd("-QLTRUC lưới 4 × 3 trục mọi tầng", "-QLTRUC", "4000 4000 4000", "", "5000 4000", "", "", "M");

            // vị trí theo tên trục (toạ độ chung trừ gốc tầng)
            foreach ((string n, double ox) in new[] { ("Tầng 1", 0.0), ("Tầng 2", 30000.0), ("Mái", 60000.0) })
            {
                List<Entity> ax = GridOf(doc, n, "AX");
                // Subtracting the storey origin must give the same local positions on every
                // storey, which shows that the grid is shared.
                List<double> xs = new[] { "1", "2", "3", "4" }.Select(name => AxisPos(doc, n, "X", name) - ox).ToList();
                ck(ax.Count == 7 && xs.SequenceEqual(new[] { 0, 4000.0, 8000, 12000 }) && GridOf(doc, n, "TXT").Count == 14,
                    "lưới chung " + n + ": " + ax.Count + " đường trục, trục số tại " + string.Join(" ", xs.Select(F)) + ", " + GridOf(doc, n, "TXT").Count + " chữ bóng");
            }

            // mặt cắt vẽ lại dọc lưới chung
            Cmd("MCAT 1-1 dọc trục chữ (thấy trục 1–4)", "MCAT", P(-2000, 2500), P(14000, 2500), "L", P(0, -40000));
            Cmd("MCAT 2-2 dọc trục số (thấy trục A–C)", "MCAT", P(6000, -2000), P(6000, 11000), "P", P(30000, -40000));
            // Both sections together must show level symbols for all three storeys, at least 18
            // tagged entities.
            List<Entity> lvl = doc.Entities.Where(e => Kx.Has(e, "DALMERIX_LEVEL")).ToList();
            ck(lvl.Count >= 18 && lvl.Select(e => V(e, "DALMERIX_LEVEL")[0]).Distinct().Count() == 3,
                "ký hiệu cao độ tầng gắn DALMERIX_LEVEL: " + lvl.Count + " đối tượng, tầng " + string.Join(", ", lvl.Select(e => V(e, "DALMERIX_LEVEL")[0]).Distinct()));

            // vị trí chữ bóng trục trên mặt cắt theo tên
            Func<int, string, double> lblX = (k, name) =>
            {
                TextEntity? q = ViewEnts(doc, k).OfType<TextEntity>().FirstOrDefault(t => t.Value == name);
                // Uses AlignmentPoint when it is non-zero and falls back to InsertPoint otherwise.
                return q == null ? double.NaN : (Math.Abs(q.AlignmentPoint.X) > 1e-9 ? q.AlignmentPoint.X : q.InsertPoint.X);
            };
            double old2 = lblX(0, "2");
            ck(!double.IsNaN(old2), "mặt cắt 1-1 có bóng trục 2 (x " + F(old2) + ")");

            // dời trục 2 tầng 2 +500 → nghĩa trục 2 đổi, lưới chung dời mọi tầng, vẽ lại theo lưới chung
            Entity t2x = GridOf(doc, "Tầng 2", "AX", "X", "2").First();
            // Moving axis 2 on one storey by +500 redefines the shared spacing. Axis 2 goes to
            // 4500 while axis 3 stays at 8000, so the spacings become "4500 3500 4000" on every
            // storey.
            ed.Move(new[] { t2x }, 500, 0);
            double idx = AxisPos(doc, "Tầng 1", "X", "2");
            double ix = AxisPos(doc, "Tầng 2", "X", "2") - 30000;
            double id = AxisPos(doc, "Mái", "X", "2") - 60000;
            KtDatum.Grid g = KtDatum.LoadGrid(prj());
            // g.X[1] is axis 2, since the list is zero-based.
            ck(Math.Abs(idx - 4500) < 0.01 && Math.Abs(ix - 4500) < 0.01 && Math.Abs(id - 4500) < 0.01 && Math.Abs(g.X[1] - 4500) < 0.01 && prj().GridX == "4500 3500 4000",
                "dời trục 2 ở tầng 2 +500 → tầng 1 / 2 / mái " + F(idx) + " / " + F(ix) + " / " + F(id) + ", khoảng trục " + prj().GridX + " — " + ed.AutoNote);
            double newX = lblX(0, "2");
            // The label of axis 2 in section 1-1 must move by the same 500, which shows the
            // section was redrawn.
            ck(Math.Abs(newX - old2 - 500) < 1, "mặt cắt 1-1 vẽ lại: bóng trục 2 dời " + F(newX - old2));
            ed.Undo();
            ck(Math.Abs(AxisPos(doc, "Tầng 1", "X", "2") - 4000) < 0.01 && prj().GridX == "4000 4000 4000" && Math.Abs(lblX(0, "2") - old2) < 1,
                "hoàn tác: trục 2 về 4000 mọi tầng, mặt cắt như cũ");

            // dời cả một tầng (mặt bằng tầng 2) → lưới chung giữ
            List<Entity> shift = doc.Entities.Where(e => { double[]? b = KtModel.Box(e); return b != null && b[0] >= 26000 && b[2] <= 46000 && b[1] >= -4000 && b[3] <= 13000; }).ToList();
            ed.Move(shift, 300, 0);
            ck(Math.Abs(AxisPos(doc, "Tầng 1", "X", "2") - 4000) < 0.01 && prj().GridX == "4000 4000 4000",
                "dời cả mặt bằng tầng 2 (" + shift.Count + " đối tượng): lưới tầng 1 giữ, định nghĩa giữ");
            ed.Undo();

            // sửa chữ bóng trục: B → B1 mọi tầng
            Entity tB = GridOf(doc, "Tầng 1", "TXT", "Y", "B").First();
            // Renaming one label renames the axis everywhere: 6 labels means two per axis on three
            // storeys, and section 2-2 must show B1 too.
            ed.SetText(tB, "B1");
            g = KtDatum.LoadGrid(prj());
            int lb = doc.Entities.OfType<TextEntity>().Count(t => t.Value == "B1" && Kx.Has(t, "DALMERIX_GRID"));
            ck(g.NY.SequenceEqual(new[] { "A", "B1", "C" }) && lb == 6 && GridOf(doc, "Mái", "AX", "Y", "B1").Count == 1
                && ViewEnts(doc, 1).OfType<TextEntity>().Any(t => t.Value == "B1"),
                "sửa chữ bóng B → B1: tên trục " + string.Join(",", g.NY) + ", " + lb + " chữ bóng trên 3 tầng, mặt cắt 2-2 có B1");

            // trục bóng ẩn/hiện mọi tầng: TRUCBONG bấm bóng dưới trục 1 (y theo lưới chung)
            Circle? cir = GridOf(doc, "Tầng 1", "BUB", "X", "1").OfType<Circle>().FirstOrDefault(c => V(c, "DALMERIX_GRID")[4] == "B");
            // Clicks the bottom of the lower bubble (end marker B), centre Y minus radius. Hiding
            // it must remove that bubble on all storeys and record "1:B" in the grid's Hide list.
            Cmd("TRUCBONG ẩn bóng dưới trục 1", "TRUCBONG", P(cir!.Center.X, cir.Center.Y - cir.Radius));
            List<Entity> bub = doc.Entities.Where(e => Kx.Has(e, "DALMERIX_GRID") && V(e, "DALMERIX_GRID")[3] == "1" && V(e, "DALMERIX_GRID")[4] == "B").ToList();
            // ghi ra các bóng còn sót
            foreach (Entity x in bub.Take(8))
            {
                // Falls back to ScriptCmds.EntBoxOf when KtModel.Box has no box, so the log can
                // still show where a leftover bubble sits.
                double[]? bx = KtModel.Box(x) ?? ScriptCmds.EntBoxOf(x);
                log.AppendLine("        còn: " + x.ObjectName + " " + string.Join("/", V(x, "DALMERIX_GRID")) + " khung " + (bx == null ? "-" : string.Join(",", bx.Select(F))));
            }
            ck(bub.Count == 0 && KtDatum.LoadGrid(prj()).Hide.Contains("1:B"), "bóng dưới trục 1 ẩn trên mọi tầng (còn " + bub.Count + " đối tượng)");
            // x 30000 is the storey 2 origin, which is where axis 1 of that storey lies, near its
            // lower end.
            Cmd("TRUCBONG hiện lại (bấm đường trục gần đầu dưới)", "TRUCBONG", P(30000, -700));
            ck(GridOf(doc, "Mái", "BUB", "X", "1").Count(c => V(c, "DALMERIX_GRID")[4] == "B") > 0, "bóng dưới trục 1 hiện lại");

            // kéo đầu trục = đổi độ dài trục ở tầng đó
            Line l3 = GridOf(doc, "Tầng 2", "AX", "X", "3").OfType<Line>().First();
            // Records the top of axis 3 on storey 2, the same axis on storey 1, and the top
            // bubble's centre, before the stretch.
            double t1 = Math.Max(l3.StartPoint.Y, l3.EndPoint.Y);
            double m1 = Math.Max(GridOf(doc, "Tầng 1", "AX", "X", "3").OfType<Line>().First().StartPoint.Y,
                GridOf(doc, "Tầng 1", "AX", "X", "3").OfType<Line>().First().EndPoint.Y);
            double tb1 = GridOf(doc, "Tầng 2", "BUB", "X", "3").OfType<Circle>().Where(c => V(c, "DALMERIX_GRID")[4] == "T").Max(c => c.Center.Y);
            // Raises whichever endpoint is higher by 2000, so the stretch works whichever way the
            // line was drawn.
            ed.EditEntity(l3, () => { if (l3.EndPoint.Y > l3.StartPoint.Y) l3.EndPoint = new CSMath.XYZ(l3.EndPoint.X, l3.EndPoint.Y + 2000, 0); else l3.StartPoint = new CSMath.XYZ(l3.StartPoint.X, l3.StartPoint.Y + 2000, 0); }, "kéo đầu trục");
            Line l3t2 = GridOf(doc, "Tầng 2", "AX", "X", "3").OfType<Line>().First();
            Line l3m = GridOf(doc, "Tầng 1", "AX", "X", "3").OfType<Line>().First();
            double tb2 = GridOf(doc, "Tầng 2", "BUB", "X", "3").OfType<Circle>().Where(c => V(c, "DALMERIX_GRID")[4] == "T").Max(c => c.Center.Y);
            // Only storey 2 may change: its axis and bubble rise by 2000, storey 1 keeps its
            // length, and one Ext entry is recorded.
            ck(Math.Abs(Math.Max(l3t2.StartPoint.Y, l3t2.EndPoint.Y) - t1 - 2000) < .5
                && Math.Abs(Math.Max(l3m.StartPoint.Y, l3m.EndPoint.Y) - m1) < .5
                && Math.Abs(tb2 - tb1 - 2000) < .5 && KtDatum.LoadGrid(prj()).Ext.Count == 1,
                "kéo đầu trục 3 tầng 2 +2000: tầng 2 dài thêm, bóng theo, tầng 1 giữ — " + ed.AutoNote);
            ed.Undo();

            // trục lẻ chung mọi tầng (LUOI-CADSHARP-CAD-PLAN §7b): TRUC trong vùng tầng 1 → lẻ chung
            Cmd("TRUC trục xiên tầng 1", "TRUC", P(-2000, -2500), P(13000, 10500), "");
            List<Line> ande = GridOf(doc, "Mái", "AX", "E").OfType<Line>().ToList();
            string helr = ande.Count > 0 ? V(ande[0], "DALMERIX_GRID")[3] : "?";
            ck(GridOf(doc, "Tầng 1", "AX", "E").Count == 1 && GridOf(doc, "Tầng 2", "AX", "E").Count == 1
                && ande.Count == 1 && KtDatum.LoadGrid(prj()).E.Count == 1,
                "TRUC trong vùng tầng 1 → trục lẻ " + helr + " của lưới chung trên 3 tầng");
            double eh1 = GridOf(doc, "Tầng 1", "AX", "E").OfType<Line>().First().StartPoint.Y;
            // Moving the roof copy up 500 must move the storey 1 copy too, which shows edits to an
            // extra axis also flow both ways.
            ed.Move(ande, 0, 500);
            ck(Math.Abs(GridOf(doc, "Tầng 1", "AX", "E").OfType<Line>().First().StartPoint.Y - eh1 - 500) < .5,
                "dời trục lẻ ở mái +500 → tầng 1 dời theo");
            Cmd("TRUCBONG thêm bóng cuối trục lẻ", "TRUCBONG", P(72250, 10350));
            ck(KtDatum.LoadGrid(prj()).E[0].Both && GridOf(doc, "Tầng 1", "BUB", "E").OfType<Circle>().Count(c => V(c, "DALMERIX_GRID")[4] == "B") > 0,
                "TRUCBONG đầu cuối trục lẻ: thêm bóng mọi tầng");

            // xóa trục ở tầng 2 → bỏ trục của mọi tầng (LUOI-CADSHARP-CAD-PLAN §7b)
            Entity t2c = GridOf(doc, "Tầng 2", "AX", "Y", "C").First();
            // Deleting axis C on one storey drops C from the definition, leaving 2 Y axes on the
            // roof; the undo must bring it back everywhere.
            ed.Delete(new[] { t2c });
            ck(!KtDatum.LoadGrid(prj()).NY.Contains("C") && GridOf(doc, "Tầng 1", "AX", "Y", "C").Count == 0 && GridOf(doc, "Mái", "AX", "Y").Count == 2,
                "xóa đường trục C ở tầng 2 → bỏ trục C mọi tầng — " + ed.AutoNote);
            ed.Undo();
            ck(KtDatum.LoadGrid(prj()).NY.Contains("C") && GridOf(doc, "Tầng 1", "AX", "Y", "C").Count == 1, "hoàn tác xóa: trục C trở lại");

            // cầu thang lấy cao độ tầng hiện tại (LUOI-CADSHARP-CAD-PLAN §7c)
            Cmd("THANG tầng 1 (3600 / 21 bậc)", "THANG", "T", "Kind=1;N=21;H=3600;W=1000;B=270;Draw=0;View=1;Rail=0;Dim=0;Lvl=0;", P(2000, 1500), "0");
            Cmd("THANG tam cấp tầng 1 (450 / 3 bậc)", "THANG", "T", "Kind=1;N=3;H=450;W=1500;B=300;Draw=0;View=1;Rail=0;Dim=0;Lvl=0;", P(9000, -1500), "90");
            Func<double, StairP?> findStair = x => KtStair.All(doc).Where(v => v.Kind == "THANG").Select(v =>
            { KtStair.ParseInput(v.Input, out string spec, out double xo, out _, out _, out _, out _);
              return Math.Abs(xo - x) < 1 ? StairShopCmds.ParseSpec(spec) : null; }).FirstOrDefault(q => q != null);

            // sửa chữ cao độ tầng 2 → +3.900: lệnh vẽ lại cả hai mặt cắt
            TextEntity lvl2 = ViewEnts(doc, 0).OfType<TextEntity>().First(t => Kx.Has(t, "DALMERIX_LEVEL") && V(t, "DALMERIX_LEVEL")[0] == "Tầng 2");
            // Editing the level text in a section sets the storey elevation to 3.9, redraws both
            // sections and sets the 3D level Z0 to 3900. The main stair must follow, from 3600
            // with 21 steps to 3900 with 23, while the 450 entrance steps keep 3 steps.
            ed.SetText(lvl2, "+3.900");
            KtLive3D.Level? lv3d = KtLive3D.Build(doc).Levels.FirstOrDefault(q => q.Name == "Tầng 2");
            ck(Math.Abs(elev("Tầng 2") - 3.9) < 1e-9 && ViewEnts(doc, 1).OfType<TextEntity>().Any(t => t.Value == "+3.900") && ViewEnts(doc, 0).OfType<TextEntity>().Any(t => t.Value == "+3.900") && lv3d != null && Math.Abs(lv3d.Z0 - 3900) < 1,
                "sửa chữ cao độ tầng 2 → +3.900: TANG " + F(elev("Tầng 2")) + ", hai mặt cắt vẽ lại, 3D Z0 " + (lv3d == null ? "?" : F(lv3d.Z0)) + " — " + ed.AutoNote);
            StairP? t1s = findStair(2000), ms = findStair(9000);
            ck(t1s != null && Math.Abs(t1s.H - 3900) < .5 && t1s.N == 23 && ms != null && Math.Abs(ms.H - 450) < .5 && ms.N == 3,
                "cầu thang tầng 1 theo cao độ: " + (t1s == null ? "?" : F(t1s.H) + " / " + t1s.N + " bậc") + ", tam cấp giữ " + (ms == null ? "?" : F(ms.H) + " / " + ms.N));

            // dời ký hiệu cao độ tầng Mái trên mặt cắt 2-2 lên 300
            List<Entity> lvlMai = ViewEnts(doc, 1).Where(e => Kx.Has(e, "DALMERIX_LEVEL") && V(e, "DALMERIX_LEVEL")[0] == "Mái").ToList();
            // Moving the roof level symbols up 300 drawing units raises the roof from 7.2 to 7.5,
            // and section 1-1 must show +7.500.
            ed.Move(lvlMai, 0, 300);
            ck(Math.Abs(elev("Mái") - 7.5) < 1e-9 && ViewEnts(doc, 0).OfType<TextEntity>().Any(t => t.Value == "+7.500"), "dời ký hiệu cao độ mái (" + lvlMai.Count + " đối tượng) lên 300 → mái " + F(elev("Mái")));

            // dời cả mặt cắt 1-1 → cao độ giữ
            List<Entity> all0 = ViewEnts(doc, 0);
            // Moving a whole section is a move of the view only and must leave every elevation
            // alone.
            ed.Move(all0, 0, -2000);
            ck(Math.Abs(elev("Tầng 2") - 3.9) < 1e-9 && Math.Abs(elev("Mái") - 7.5) < 1e-9,
                "dời cả mặt cắt 1-1 (" + all0.Count + " đối tượng): cao độ giữ");

            // sửa chữ cao độ tầng 2 lên trên mái → bị từ chối, vẽ lại +3.900
            TextEntity lvl2b = ViewEnts(doc, 1).OfType<TextEntity>().First(t => Kx.Has(t, "DALMERIX_LEVEL") && V(t, "DALMERIX_LEVEL")[0] == "Tầng 2");
            // Tầng 2 at +8.000 would sit above the roof at 7.5, so the edit must be refused, the
            // text redrawn as +3.900, and the refusal shown in AutoNote.
            ed.SetText(lvl2b, "+8.000");
            ck(Math.Abs(elev("Tầng 2") - 3.9) < 1e-9 && ViewEnts(doc, 1).OfType<TextEntity>().Any(t => t.Value == "+3.900")
                && (ed.AutoNote ?? "").Contains("Không đổi cao độ"),
                "cao độ tầng 2 = +8.000 (trên mái) bị từ chối, vẽ lại +3.900 — " + ed.AutoNote);

            // thêm tầng = lệnh riêng CAODO (LUOI-CADSHARP-CAD-PLAN §7b §7c): lưới chung có sẵn đi kèm
            Cmd("CAODO T G 6 Tầng 3", "CAODO", "T", "G", "6", "Tầng 3");
            Storey? t3 = Storeys.Get(prj()).FirstOrDefault(t => t.Name == "Tầng 3");
            ck(t3 != null && Math.Abs(t3.Elev - 6) < 1e-9 && t3.HasRegion && GridOf(doc, "Tầng 3", "AX").Count == 8
                && Math.Abs(AxisPos(doc, "Tầng 3", "X", "1") - t3.Ox) < .01 && ViewEnts(doc, 0).OfType<TextEntity>().Any(t => t.Value == "+6.000"),
                "CAODO thêm Tầng 3 +6.000: vùng " + (t3 == null ? "?" : F(t3.X0) + "…" + F(t3.X1) + " gốc " + F(t3.Ox)) + ", lưới chung " + GridOf(doc, "Tầng 3", "AX").Count + " đường trục, mặt cắt có +6.000");

            // bấm ký hiệu cao độ tầng trên mặt cắt → sửa
            Line t3lvl = ViewEnts(doc, 1).OfType<Line>().First(l => Kx.Has(l, "DALMERIX_LEVEL") && V(l, "DALMERIX_LEVEL")[0] == "Tầng 3");
            // Clicks the middle of the Tầng 3 level line in section 2-2 and types the new
            // elevation, 5.8.
            Cmd("CAODO bấm ký hiệu Tầng 3 → 5.8", "CAODO", P((t3lvl.StartPoint.X + t3lvl.EndPoint.X) / 2, t3lvl.StartPoint.Y), "5.8");
            ck(Math.Abs(elev("Tầng 3") - 5.8) < 1e-9 && ViewEnts(doc, 1).OfType<TextEntity>().Any(t => t.Value == "+5.800"), "CAODO sửa Tầng 3 → " + F(elev("Tầng 3")));

            // -LUOI mới thay lưới chung, trục trên lớp KT-TRUC
            Cmd("-LUOI 3 × 2 khoảng trong vùng tầng 1", "-LUOI", "6000 6000", "4500 4500", "KT", P(0, 0));
            List<double> di = GridOf(doc, "Tầng 1", "DIM").OfType<Dimension>().Select(d => Math.Round(d.Measurement)).OrderBy(v => v).ToList();
            ck(di.All(v => v == 6000 || v == 12000 || v == 4500 || v == 9000), "DIM trục tầng 1 chỉ theo lưới mới: " + string.Join(" ", di.Select(F)));
            ck(GridOf(doc, "Tầng 2", "AX", "X").Count == 3 && Math.Abs(AxisPos(doc, "Mái", "X", "3") - 72000) < .01
                && GridOf(doc, "Tầng 3", "AX", "Y", "B1").Count == 1
                && GridOf(doc, "Tầng 1", "AX").All(e => e.Layer.Name == "KT-TRUC"),
                "-LUOI → lưới chung 3 × 3 trên mọi tầng (trục 3 mái tại " + F(AxisPos(doc, "Mái", "X", "3")) + ", tầng 1 lớp " + GridOf(doc, "Tầng 1", "AX").First().Layer.Name + ")");

            // đổi gốc tầng 2 trong vùng sẵn có
            Cmd("-TANG vùng tầng 2 gốc 31000,0", "-TANG", "VUNG", "Tầng 2", P(26000, -4000), P(46000, 13000), P(31000, 0), "");
            ck(Math.Abs(AxisPos(doc, "Tầng 2", "X", "1") - 31000) < .01 && Math.Abs(AxisPos(doc, "Tầng 1", "X", "1")) < .01,
                "-TANG dời gốc tầng 2 → trục 1 tầng 2 tại " + F(AxisPos(doc, "Tầng 2", "X", "1")));

            // chép tầng 1 sang tầng 3: tầng 3 vẫn chỉ có một lưới
            Cmd("-TANG chép tầng 1 sang tầng 3", "-TANG", "CHEP", "Tầng 1", "Tầng 3", "KHONG", "");
            ck(GridOf(doc, "Tầng 3", "AX").Count == 7 && GridOf(doc, "Tầng 1", "AX").Count == 7,
                "chép tầng: tầng 3 có đúng một lưới (" + GridOf(doc, "Tầng 3", "AX").Count + " đường trục)");

            // lưu → đọc lại: lưới của mọi tầng, cao độ giữ
            string path = Path.Combine(dir, "datum.dwg");
            DalmerixCad.Save(doc, path);
            CadDocument doc2 = DalmerixCad.Open(path);
            Project prj2 = KcCad.Load(doc2, null);
            Ctx.Prj = prj2;
            KtDatum.Grid g2 = KtDatum.LoadGrid(prj2);
            ck(KtDatum.GridStoreys(doc2).Count == 4 && g2.NY.Contains("B1") && g2.Hide.Count == 0 && Math.Abs(Storeys.Get(prj2).First(t => t.Name == "Tầng 2").Elev - 3.9) < 1e-9
                && doc2.Entities.Count(e => Kx.Has(e, "DALMERIX_LEVEL")) == doc.Entities.Count(e => Kx.Has(e, "DALMERIX_LEVEL")),
                "lưu → đọc lại: lưới chung " + KtDatum.GridStoreys(doc2).Count + " tầng, tên " + string.Join(",", g2.NX) + " / " + string.Join(",", g2.NY) + ", cao độ giữ");
        }
        catch (Exception e) { bad++; log.AppendLine("  LỖI ngoại lệ: " + e); }
        finally { KtLinkAuto.On = prevLink; }
        // Adopt runs after the main block with its own document and try, and its failures are
        // added to the total.
        if (!string.IsNullOrEmpty(adoptDwg)) bad += Adopt(adoptDwg, dir, log);
        log.AppendLine(bad == 0 ? "DAT" : "LOI " + bad);
        // Returns an exit code: 0 when every check passed, 1 otherwise; the exact count is in the
        // final log line.
        return bad == 0 ? 0 : 1;
    }
}
