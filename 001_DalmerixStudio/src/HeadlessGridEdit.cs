using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>
/// gridedittest — Sửa trục lưới bằng kích thước tạm, TRỰC QUAN TRÊN BẢN VẼ:
/// <para>(1) 2 tầng (đài cao 3.6 để có tầng 2): cột KT trên trục 2 (tầng 1), cột ngoài
/// trục (6000, 5000) ở tầng 1, cột 2/A (tầng 2); móng M1 trục 2/A tầng 1; dầm D1 trục B;
/// móng băng trục C từ 2 tới 3. Chọn trục 2 → kích thước tạm "4000" tới trục 1 / "4000" tới
/// trục 3 → gõ 4500 → trục 2 dời tới 4500 ở TẤT CẢ tầng; cột KT trên trục 2 đi theo; cột ngoài
/// trục đứng yên; móng M1 dời theo, dầm D1 dài ra, móng băng (đầu ở trục 2) kéo theo.
/// Gõ 8200 (vượt trục 3) → từ chối, lưới giữ; gõ 3000 trên kích thước tới trục 3 → trục 2 = 5000.</para>
/// <para>(2) Hoàn tác một bước phục hồi: lưới, cột, móng, dầm về cũ.</para>
/// <para>(3) Sửa chữ DIM trục lưới: chữ số khác ghi đè khoảng, lưới dời theo; chữ không phải số
/// giữ lưới, DIM vẽ lại theo số đo; hoàn tác một bước.</para>
/// <para>(4) Kéo trục Y (B → B+300): dầm và cột cùng trục kéo theo; hoàn tác một bước.</para>
/// </summary>
internal static class HeadlessGridEdit
{
    private static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
    private static string F(double v) => v.ToString("0.###", CI);
    private static string P(double x, double y) => F(x) + "," + F(y);

    private static List<string> V(Entity e) =>
        Kx.Values(e, "DALMERIX_GRID").Select(o => Convert.ToString(o, CI) ?? "").ToList();

    private static Line Axis(CadDocument doc, string st, string dir, string name) => KtDatum.FindAxis(doc, st, dir, name);

    private static double AxisPos(CadDocument doc, string st, string dir, string name)
    {
        var a = Axis(doc, st, dir, name);
        return a == null ? double.NaN : (dir == "X" ? (a.StartPoint.X + a.EndPoint.X) / 2 : (a.StartPoint.Y + a.EndPoint.Y) / 2);
    }

    private static double[] Ctr(Entity e)
    {
        var b = KtModel.Box(e);
        return b == null ? [double.NaN, double.NaN] : [(b[0] + b[2]) / 2, (b[1] + b[3]) / 2];
    }

    public static int Run(string dir, System.Text.StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        int bad = 0;
        Action<bool, string> Check = (ok, msg) => { log.AppendLine((ok ? "  ĐẠT  " : "  SAI   ") + msg); if (!ok) bad++; };

        var doc = DalmerixCad.NewDocument();
        var editor = new CadEditor(doc, CadScene.From(doc, "gridedit"))
        {
            AfterStep = KtLinkAuto.Run,
        };
        var ctl = new EditController();
        ctl.Attach(editor, new ViewXf { W = 1600, H = 1000 });
        // Linked members only follow an axis when automatic linking is on; both flags are saved
        // here and restored in the finally block, even when an exception is thrown.
        bool prevLink = KtLinkAuto.On;   // bật liên kết tự động trong lúc thử
        KtLinkAuto.On = true;
        bool prevLisp = VnLisp.On; VnLisp.On = false;

        Action<string, string[]> Run = (title, toks) =>
        {
            foreach (var tok in toks)
            {
                // Setting GRIDEDIT_TRACE=1 logs the prompt shown before each token is submitted,
                // so a stalled command sequence can be traced.
                if (Environment.GetEnvironmentVariable("GRIDEDIT_TRACE") == "1")
                    log.AppendLine($"    [{ctl.Prompt}] ← {tok}");
                ctl.Submit(tok);
            }
            var msg = (ctl.Message ?? "").Replace("\n", " ");
            bool ok = ctl.IsIdle;
            // Two Escapes back out of a command left waiting for input, so the next Run starts
            // from an idle prompt; the unfinished command still counts as a failure.
            if (!ok) { ctl.Escape(); ctl.Escape(); }
            log.AppendLine((ok ? "  ok   " : "  LỖI  ") + title + (msg.Length > 0 ? " — " + (msg.Length > 300 ? msg[..300] + "…" : msg) : ""));
            if (!ok) bad++;
        };

        Func<TorvoLia.Project> Load = () => KcCad.Load(doc);
        try
        {
            // 2 tầng: đài 3.6 để tầng 2 tồn tại
            Run("-TANG 2 tầng có vùng", ["-TANG", "THEM", "Tầng 1", "0", "THEM", "Tầng 2", "3.6",
                "VUNG", "Tầng 1", P(-4000, -4000), P(16000, 13000), P(0, 0),
                "VUNG", "Tầng 2", P(26000, -4000), P(46000, 13000), P(30000, 0), ""]);

            // Lưới: X 0 4000 8000 12000 | Y 0 5000 9000, mọi tầng
            Run("-QLTRUC lưới 4 × 3 trục mọi tầng", ["-QLTRUC", "4000 4000 4000", "", "5000 4000", "", "", "M"]);

            // Cột KT (300×300): trên trục 2 (tầng 1), ngoài trục (tầng 1), cột 2A ở tầng 2
            Func<double, double, LwPolyline> kt = (x, y) =>
            {
                var pl = new LwPolyline { IsClosed = true };
                foreach (var c in new[] { (-150.0, -150.0), (150.0, -150.0), (150.0, 150.0), (-150.0, 150.0) })
                    pl.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(x + c.Item1, y + c.Item2)));
                return pl;
            };
            LwPolyline cotTren = kt(4000, 5000), cotNgoai = kt(6000, 5000), cotT2 = kt(34000, 0);
            editor.Begin("cột KT");
            try
            {
                editor.AddEntities([cotTren, cotNgoai, cotT2], "cột");
                foreach (var k in new[] { cotTren, cotNgoai, cotT2 }) k.Layer = KtWalls.EnsureLayer(doc, "KT-COT");
            }
            finally { editor.End(); }
            Check(KtModel.IsColumn(cotTren) && KtModel.IsColumn(cotT2),
                $"cột KT-COT tại 2/B (tầng 1), (6000, 5000) ngoài trục, 2/A tầng 2");

            // Cấu kiện trên trục 2 tầng 1
            Run("DM móng M1 tại 2/A tầng 1", ["DM", "M1", P(4000, 0), ""]);
            Run("DD dầm D1 trục B từ 1 tới 2", ["DD", "D1", P(0, 5000), P(4000, 5000), "", ""]);
            Run("MBA móng băng trục C từ 2 tới 3", ["MBA", "1000", P(4000, 9000), P(8000, 9000), ""]);
            var p0 = KcMembers.ProjectOf(doc);
            var all0 = KcMembers.All(doc, p0);
            // The isolated footing is matched by its position at 2/A (4000, 0) within 1 unit; the
            // beam and strip footing are the only ones of their shape.
            var mong = all0.FirstOrDefault(k => k.S == KcMembers.Shape.Point && Math.Abs(k.X - 4000) < 1 && Math.Abs(k.Y) < 1);
            var dam = all0.FirstOrDefault(k => k.S == KcMembers.Shape.Beam);
            var mba = all0.FirstOrDefault(k => k.S == KcMembers.Shape.Strip);
            Func<KcMembers.Inst, string> Grips = k => k == null ? "-" : string.Join(" ", KcMembers.GripPts(KcMembers.Of(KcMembers.ProjectOf(doc), k.E)).Select(q => $"({F(Math.Round(q.X))},{F(Math.Round(q.Y))})"));
            Check(mong != null && dam != null && mba != null,
                $"cấu kiện Dalmerix: móng {mong != null}, dầm {Grips(dam)}, móng băng {Grips(mba)}");

            // ── Kích thước tạm: TRỰC QUAN TRÊN BẢN VẼ ───────────────────
            var ax2 = Axis(doc, "Tầng 1", "X", "2");
            // The checks below expect exactly two offset dimensions, both of Kind 2, ordered axis
            // 1 then axis 3, each reading 4000.
            List<TempDim> offsets = ax2 == null ? null : KtTempDims.OfAny(doc, ax2);
            Check(offsets != null && offsets.Count == 2 &&
                  offsets.All(t => t.Kind == 2) &&
                  Math.Abs(offsets[0].Value - 4000) < .01 && Math.Abs(offsets[1].Value - 4000) < .01 &&
                  offsets[0].RefWhat == "trục 1" && offsets[1].RefWhat == "trục 3",
                $"chọn trục 2 → kích thước tạm: {(offsets == null ? "không có" : string.Join(", ", offsets.Select(t => t.RefWhat + " " + F(t.Value))))}");
            // The returned centres are discarded; the checks below re-read each column's centre
            // after every edit rather than comparing with a saved value.
            Ctr(cotTren); Ctr(cotNgoai); Ctr(cotT2);

            // Gõ 4500 trên chữ "4000" TỚI TRỤC 1 → trục 2 = 4500 ở mọi tầng, cột trên trục theo
            ScriptCmds.PendingTempDim = offsets[0];
            Run("TEMPDIMEDIT 4500 (từ trục 1)", ["TEMPDIMEDIT", "4500"]);
            var g1 = KtDatum.LoadGrid(Load());
            // Storey 2's region has its origin at (30000, 0), so axis 2 at 4500 sits at 30000 +
            // 4500 = 34500 there; the grid is shared by all storeys.
            Check(Math.Abs(g1.X[1] - 4500) < .01 && Math.Abs(AxisPos(doc, "Tầng 1", "X", "2") - 4500) < .01 &&
                  Math.Abs(AxisPos(doc, "Tầng 2", "X", "2") - 34500) < .01,
                $"trục 2 dời mọi tầng: lưới {string.Join(" ", g1.X.Select(F))}, tầng 2 x {F(AxisPos(doc, "Tầng 2", "X", "2"))}");
            var a1 = Ctr(cotTren); var a2 = Ctr(cotNgoai); var a3 = Ctr(cotT2);
            // The column at (6000, 5000) is not on any X axis, so its x must stay at 6000 while
            // the columns on axis 2 move by 500.
            Check(Math.Abs(a1[0] - 4500) < .01 && Math.Abs(a1[1] - 5000) < .01 &&
                  Math.Abs(a3[0] - 34500) < .01 && Math.Abs(a2[0] - 6000) < .01,
                $"cột KT trên trục 2 đi theo (tầng 1 {F(a1[0])}, tầng 2 {F(a3[0])}), cột ngoài trục giữ {F(a2[0])}");
            var pD = KcMembers.ProjectOf(doc);
            var mong2 = KcMembers.Of(pD, mong.E); var dam2 = KcMembers.Of(pD, dam.E);
            // Beam D1 runs from axis 1 (x 0) to axis 2, so moving axis 2 to 4500 lengthens it to
            // 4500 while its start stays at x 0.
            Check(mong2 != null && Math.Abs(mong2.X - 4500) < .01 &&
                  dam2 != null && Math.Abs(dam2.L - 4500) < 1 && Math.Abs(dam2.X) < 1,
                $"móng M1 dời theo (x {(mong2 == null ? "-" : F(mong2.X))}), dầm D1 dài ra {(dam2 == null ? "-" : F(dam2.L))} — {editor.AutoNote}");
            var mba2 = KcMembers.Of(pD, mba.E);
            Check(mba2 != null && KcMembers.GripPts(mba2).Any(q => Math.Abs(q.X - 4500) < 1),
                $"móng băng (đầu ở trục 2) kéo theo: {Grips(mba2)}");
            // One Undo must restore the grid, the columns, the footing and the beam together, so
            // the whole edit has to be recorded as a single step.
            editor.Undo();
            var pD2 = KcMembers.ProjectOf(doc);
            Check(Math.Abs(KtDatum.LoadGrid(Load()).X[1] - 4000) < .01 && Math.Abs(AxisPos(doc, "Tầng 2", "X", "2") - 34000) < .01 &&
                  Math.Abs(Ctr(cotTren)[0] - 4000) < .01 && Math.Abs(Ctr(cotT2)[0] - 34000) < .01 &&
                  Math.Abs(KcMembers.Of(pD2, mong.E).X - 4000) < .01 && Math.Abs(KcMembers.Of(pD2, dam.E).L - 4000) < 1,
                "hoàn tác MỘT bước: trục, cột, móng, dầm về cũ");

            ax2 = Axis(doc, "Tầng 1", "X", "2");
            offsets = KtTempDims.OfAny(doc, ax2);
            // 8200 measured from axis 1 would place axis 2 beyond axis 3 at 8000, so Apply must
            // return an error and leave the grid at 4000.
            var err = KtTempDims.Apply(editor, offsets[0], 8200);
            Check(err != null && Math.Abs(KtDatum.LoadGrid(Load()).X[1] - 4000) < .01, $"gõ 8200 (vượt trục 3) → từ chối: {err}");
            // offsets[1] is the dimension from axis 2 to axis 3 (at 8000), so a new gap of 3000
            // puts axis 2 at 8000 - 3000 = 5000.
            err = KtTempDims.Apply(editor, offsets[1], 3000); // chữ "4000" tới trục 3: khoảng mới → trục 2 = 8000 - 3000
            Check(err == null && Math.Abs(KtDatum.LoadGrid(Load()).X[1] - 5000) < .01 && Math.Abs(Ctr(cotTren)[0] - 5000) < .01,
                $"khoảng tới trục 3 = 3000 → trục 2 tại {F(KtDatum.LoadGrid(Load()).X[1])}");
            editor.Undo();

            // Sửa chữ DIM trục lưới: chữ số khác số đo ⇒ ghi đè khoảng, lưới dời theo;
            // chữ không phải số ⇒ giữ lưới, DIM vẽ lại. Mỗi lần hoàn tác một bước.
            Func<IEnumerable<DimensionAligned>> gridDims = () =>
                doc.Entities.OfType<DimensionAligned>().Where(d => Kx.Has(d, "DALMERIX_GRID") && V(d)[0] == "Tầng 1" && V(d)[1] == "DIM" &&
                    Math.Abs(Math.Min(d.FirstPoint.X, d.SecondPoint.X) - 4000) < 1 && Math.Abs(Math.Max(d.FirstPoint.X, d.SecondPoint.X) - 8000) < 1);
            var dimLine = gridDims().FirstOrDefault();
            Check(dimLine != null, $"DIM lưới 2–3 của tầng 1: {(dimLine != null ? F(dimLine.Measurement) : "không thấy (DIM lưới: " + doc.Entities.OfType<Dimension>().Count(d => Kx.Has(d, "DALMERIX_GRID")) + ")")}");
            if (dimLine != null)
            {
                editor.Begin("Sửa chữ DIM");
                try { editor.EditEntity(dimLine, () => dimLine.Text = "5000", "Chữ DIM"); }
                finally { editor.End(); }
                g1 = KtDatum.LoadGrid(Load()); var pE = KcMembers.ProjectOf(doc); var mba3 = KcMembers.Of(pE, mba.E);
                // Writing 5000 over the 4000 gap pushes axes 3 and 4 by +1000: the grid becomes 0
                // 4000 9000 13000, and axis 4 on storey 2 moves to 30000 + 13000 = 43000.
                Check(g1.X.Select(F).SequenceEqual(new[] { "0", "4000", "9000", "13000" }) && Math.Abs(AxisPos(doc, "Tầng 2", "X", "4") - 43000) < .01,
                    $"DIM 2–3 ghi 5000 → lưới {string.Join(" ", g1.X.Select(F))} (trục 3, 4 dời +1000 mọi tầng) — {editor.AutoNote}");
                Check(mba3 != null && KcMembers.GripPts(mba3).Any(q => Math.Abs(q.X - 9000) < 1) && KcMembers.GripPts(mba3).Any(q => Math.Abs(q.X - 4000) < 1),
                    $"móng băng 2–3 dài theo: {Grips(mba3)}");
                // DIM đã vẽ lại theo số đo 5000
                var dimLine3 = gridDims().FirstOrDefault() ?? doc.Entities.OfType<DimensionAligned>().FirstOrDefault(d =>
                    Kx.Has(d, "DALMERIX_GRID") && V(d)[0] == "Tầng 1" && Math.Abs(Math.Max(d.FirstPoint.X, d.SecondPoint.X) - 9000) < 1 && Math.Abs(Math.Min(d.FirstPoint.X, d.SecondPoint.X) - 4000) < 1);
                // The override text must be cleared once it has been applied, so the dimension
                // shows its measured value again.
                Check(dimLine3 != null && string.IsNullOrEmpty(dimLine3.Text) && Math.Abs(dimLine3.Measurement - 5000) < .01, "DIM vẽ lại theo số đo 5000, không còn chữ ghi đè");
                editor.Undo();
                Check(KtDatum.LoadGrid(Load()).X.Select(F).SequenceEqual(new[] { "0", "4000", "8000", "12000" }), "hoàn tác sửa DIM: lưới về 0 4000 8000 12000");
                // Chữ không phải số: lưới giữ nguyên, DIM vẽ lại theo số đo
                dimLine = gridDims().FirstOrDefault();
                editor.Begin("Sửa chữ DIM");
                try { editor.EditEntity(dimLine, () => dimLine.Text = "abc", "Chữ DIM"); }
                finally { editor.End(); }
                var dimBack = gridDims().FirstOrDefault();
                Check(KtDatum.LoadGrid(Load()).X.Select(F).SequenceEqual(new[] { "0", "4000", "8000", "12000" }) &&
                      dimBack != null && string.IsNullOrEmpty(dimBack.Text), "chữ DIM không phải số → lưới giữ, DIM vẽ lại theo số đo");
                editor.Undo();
            }

            var ax1 = Axis(doc, "Tầng 1", "Y", "B");
            editor.Begin("Dời trục");
            try { editor.Move([ax1], 0, 300); }
            finally { editor.End(); }
            var p1 = KcMembers.ProjectOf(doc);
            var dam3 = KcMembers.Of(p1, dam.E);
            // Moving axis B by 300 translates the beam along it without changing its length
            // (4000). The off-axis column at (6000, 5000) lies on axis B, so it moves too.
            Check(Math.Abs(KtDatum.LoadGrid(Load()).Y[1] - 5300) < .01 &&
                  dam3 != null && Math.Abs(dam3.Y - 5300) < 1 && Math.Abs(dam3.L - 4000) < 1 &&
                  Math.Abs(Ctr(cotTren)[1] - 5300) < .01 && Math.Abs(Ctr(cotNgoai)[1] - 5300) < .01,
                $"kéo trục B +300 → dầm dọc trục B dời cả (y {(dam3 == null ? "-" : F(dam3.Y))}, L {(dam3 == null ? "-" : F(dam3.L))}), cột trên B dời — {editor.AutoNote}");
            editor.Undo();
            DalmerixCad.Save(doc, Path.Combine(dir, "gridedit.dwg"));
        }
        catch (Exception ex) { Check(false, "ngoại lệ: " + ex); }
        finally { KtLinkAuto.On = prevLink; VnLisp.On = prevLisp; }

        // The return value is the number of failed checks plus failed command runs; zero means the
        // test passed.
        log.AppendLine(bad == 0 ? "gridedittest: ĐẠT" : $"gridedittest: {bad} SAI");
        return bad;
    }
}
