/*
 * Runs a headless, scripted test of face alignment and locking and returns 0 when every check
 * passes, otherwise 1. It builds a small drawing in memory, drives an EditController with typed
 * command tokens and test clicks, and reads the results back through KtAlign queries, logging each
 * check as ĐẠT or SAI. The steps depend on the state left by earlier ones: a wall face is aligned
 * and locked before the reference line moves, locks are removed and then restored by undo, the
 * document is saved and reopened, and the reference line is deleted last. A second section adds a
 * line, a column and a dimension to test dimension locks. When a real drawing is supplied, it
 * picks a grid/wall-face pair, aligns and locks them, moves the grid 600 and times each stage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio
{
    /// <summary>Kiểm thử KtAlign không giao diện: CANKHOA căn mặt tường / cột theo đường tham chiếu
    /// và khóa (K) → dời tham chiếu / dời vật bị khóa / hoàn tác → ổ khóa trên lớp phủ
    /// → MOKHOA (liệt kê / chọn / bấm ổ / hoàn tác) → ghi / đọc DWG → xóa tham chiếu → bỏ khóa
    /// → KHOAKT khóa kích thước.
    /// Với bản vẽ thật: tìm mặt lõi tường song song trục lưới, lệch 20–600 mm, căn lên trục,
    /// khóa, dời trục 600 → tường đi theo; đo thời gian.</summary>
    internal static class HeadlessAlign
    {
        /// <summary>
        /// Uses at most two decimals and the invariant culture, so log text does not depend on the
        /// machine locale; for example 1374.996 gives "1375" and 0.5 gives "0.5".
        /// </summary>
        private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// dir receives the PNG and DWG outputs. dwg is the optional real drawing for part B, and
        /// log collects every line. The method returns 1 early, before the summary line, when the
        /// test wall is not created.
        /// </summary>
        public static int Run(string dir, string dwg, StringBuilder log)
        {
            Directory.CreateDirectory(dir);
            // bad is captured by the expect lambda, so every failed check counts towards the
            // return value, including the one raised from the catch block.
            int bad = 0;
            Action<bool, string> expect = (c, s) =>
            {
                log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s);
                if (!c) bad++;
            };

            // Both UI memory values are written back in the finally block, so the run leaves these
            // settings as it found them; a missing value is written back as an empty string.
            string saveAuto = UiMem.Get("wall_autojoin");
            string saveType = UiMem.Get("wall_type");
            try
            {
                // ---- dựng thử 1: tường đứng TU + đường ngang + đường xiên ----
                var doc = DalmerixCad.NewDocument();
                // After each edit step, the touched entities are passed to KtLinkAuto.Run. The
                // checks below look at follow-up changes that appear once a step has ended.
                var ed = new CadEditor(doc, CadScene.From(doc, "align"))
                {
                    AfterStep = (e, touched) => KtLinkAuto.Run(e, touched),
                };
                var ctl = new EditController();
                // The 1600×1000 size matches the bitmap in boxes, so lock-box rectangles and the
                // OnLeftDown click share one pixel space. Fit covers every entity built for the
                // first section.
                var view = new ViewXf { W = 1600, H = 1000 };
                view.Fit(-3000, -2000, 9000, 9000);
                ctl.Attach(ed, view);

                // Every token is submitted, then the message is read before cancelling. Escape is
                // sent up to twice so the next command starts from idle.
                Func<string[], string> send = toks =>
                {
                    foreach (string t in toks) ctl.Submit(t);
                    string msg = ctl.Message ?? "";
                    if (!ctl.IsIdle) { ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); }
                    return msg;
                };

                // Wall auto-join stays off for the whole run; the saved UI value is restored in
                // finally.
                KtWallTypes.AutoJoinOn = false;
                // The references are a vertical line at x = 0, a horizontal line at y = 5000 used
                // by the column case, and a 45° line from (6000,-1000) to (8000,1000) used for the
                // non-parallel case.
                var refLine = new Line { StartPoint = new XYZ(0, -1000, 0), EndPoint = new XYZ(0, 9000, 0) };
                var refLine2 = new Line { StartPoint = new XYZ(-1000, 5000, 0), EndPoint = new XYZ(8000, 5000, 0) };
                var refSlant = new Line { StartPoint = new XYZ(6000, -1000, 0), EndPoint = new XYZ(8000, 1000, 0) };
                // End sits in finally, so a throwing add still closes the step.
                ed.Begin("dựng thử");
                try { ed.AddEntities(new List<Entity> { refLine, refLine2, refSlant }, "đường"); }
                finally { ed.End(); }

                // Vẽ tường đứng bằng lệnh TU, kiểu K4.
                ctl.Submit("TU"); ctl.Submit("K4");
                // Draws a K4 wall from (1500,0) to (1500,4000); the empty token ends the command.
                // The later click at x = 1375 implies that the left finish face lies at 1375.
                ctl.PointForTest(1500, 0); ctl.PointForTest(1500, 4000); ctl.Submit("");
                var wall = doc.Entities.FirstOrDefault(KtModel.IsWall);
                KtModel model = KtModel.Build(doc);
                // Faces marked Dup are excluded. Four remaining faces, all with Ux near zero
                // (running along y), are expected.
                var pairs0 = wall != null ? KtAlign.Faces(doc, model, wall).Where(f => !f.Dup).ToList()
                                          : new List<AlignFace>();
                expect(wall != null && pairs0.Count == 4 && pairs0.All(f => Math.Abs(f.Ux) < 1e-9),
                    "tường TU đứng: 4 mặt (2 hoàn thiện + 2 lõi) — x = " + string.Join(", ", pairs0.Select(f => F(f.X0)).OrderBy(s => s)));
                // Every later step needs the wall; the finally block still restores the settings.
                if (wall == null) return 1;

                // CANKHOA: chọn đường x = 0 rồi mặt hoàn thiện TRÁI của tường → mặt nằm trên đường.
                string d1 = send(new[] { "CANKHOA", "0,2000", "1375,2000" });
                // The left finish face is the non-duplicate face whose What contains "hoàn thiện"
                // and whose X0 is smallest.
                AlignFace left = KtAlign.Faces(doc, KtModel.Build(doc), wall)
                    .Where(f => !f.Dup && f.What.Contains("hoàn thiện")).OrderBy(f => f.X0).First();
                expect(Math.Abs(left.X0) < 0.05 && Math.Abs(left.X1) < 0.05,
                    "CANKHOA: mặt hoàn thiện trái tường → nằm trên đường x = 0 (giờ " + F(left.X0) + ") — " + d1);
                // This description identifies the same face after later moves (through FaceOf) and
                // is compared with the lock's TgtDesc.
                string fdesc = left.Desc;

                // CANKHOA lần nữa, trả lời K → khóa mặt tường với đường tham chiếu.
                string d2 = send(new[] { "CANKHOA", "0,3000", "0,3500", "K", "" });
                var locks = KtAlign.Load(doc);
                expect(locks.Count == 1 && locks[0].TgtDesc == fdesc
                    && locks[0].RefH == refLine.Handle.ToString("X"),
                    "K khóa: 1 khóa (" + (locks.Count > 0 ? KtAlign.Describe(doc, locks[0]) : "-") + ") — " + d2);

                // Ổ khóa trên lớp phủ: chọn tường có khóa → đúng 1 ổ.
                Func<string, List<Tuple<AlignLock, SkiaSharp.SKRect>>> boxes = png =>
                {
                    // Draws the controller overlay into an off-screen bitmap and optionally saves
                    // it as a PNG at quality 90. The lock boxes are read right after Draw, so they
                    // reflect the current selection.
                    using (var bmp = new SkiaSharp.SKBitmap(1600, 1000))
                    using (var c = new SkiaSharp.SKCanvas(bmp))
                    {
                        c.Clear(new SkiaSharp.SKColor(33, 40, 48));
                        ctl.Draw(c, view);
                        if (png != null)
                            using (SkiaSharp.SKImage img = SkiaSharp.SKImage.FromBitmap(bmp))
                            using (SkiaSharp.SKData data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90))
                            using (FileStream fsi = File.Create(Path.Combine(dir, png))) data.SaveTo(fsi);
                    }
                    return ctl.AlignLockBoxesForTest();
                };
                // With the locked wall selected, one lock box is expected; with the selection
                // cleared, none.
                ed.Selection.Clear(); ed.Selection.Add(wall);
                var selBoxes = boxes("align_khoa.png");
                ed.Selection.Clear();
                var clrBoxes = boxes(null);
                expect(selBoxes.Count == 1 && clrBoxes.Count == 0, "chọn tường có khóa → 1 ổ khóa trên lớp phủ (bỏ chọn → không); ảnh align_khoa.png");

                // Rebuilds the model and finds the face again by fdesc on each call, so it returns
                // the face's current X0.
                Func<double> wallX = () => KtAlign.FaceOf(doc, KtModel.Build(doc), wall, fdesc).X0;
                // Dời đường tham chiếu +700 → tường đi theo (khoảng bình thường giữ 0) + hoàn
                // tác MỘT bước mỗi phép dời.
                ed.Begin("Dời đường");
                // Moving the reference +700 should carry the face to x = 700. A single undo must
                // then restore both the line and the wall, so the move and its follow-up form one
                // undo step.
                try { ed.Move(new List<Entity> { refLine }, 700, 0); } finally { ed.End(); }
                double afterRef = wallX();
                expect(Math.Abs(afterRef - 700) < 0.05 && Math.Abs(refLine.StartPoint.X - 700) < 1e-9,
                    "dời đường tham chiếu +700 → tường đi theo (mặt x = " + F(afterRef) + ") — " + ed.AutoNote);
                ed.Undo();
                double revRef = wallX();
                expect(Math.Abs(revRef) < 0.05 && Math.Abs(refLine.StartPoint.X) < 1e-9,
                    "hoàn tác MỘT bước → đường + tường cùng về (mặt x = " + F(revRef) + ")");

                // Dời riêng tường → khóa đưa về đường tham chiếu (cả cụm).
                ed.Begin("Dời tường");
                // Expand returns the entity set that moves with the wall. After a +300 move, the
                // lock is expected to pull the face back to x = 0.
                try { ed.Move(KtModel.Build(doc).Expand(new Entity[] { wall }, false), 300, 0); }
                finally { ed.End(); }
                double pulled = wallX();
                expect(Math.Abs(pulled) < 0.05, "dời riêng tường 300 → khóa đưa về đường tham chiếu (mặt x = " + F(pulled) + ") — " + ed.AutoNote);

                // Dời dọc song song với đường (pháp tuyến vẫn x) → không đụng gì.
                ed.Begin("Dời dọc");
                // The reference is vertical, so the lock acts only along x. A 500 move along y
                // must keep x = 0 and raise the face's lower end from 0 to 500 (tolerance 1).
                try { ed.Move(KtModel.Build(doc).Expand(new Entity[] { wall }, false), 0, 500); }
                finally { ed.End(); }
                AlignFace along = KtAlign.FaceOf(doc, KtModel.Build(doc), wall, fdesc);
                expect(Math.Abs(along.X0) < 0.05 && Math.Abs(Math.Min(along.Y0, along.Y1) - 500) < 1,
                    "dời tường dọc đường 500 → giữ được (khóa chỉ giữ theo pháp tuyến): y từ " + F(Math.Min(along.Y0, along.Y1)));

                // ---- cột (LwPolyline khép kín) với đường y = 5000 song song cạnh dưới y = 6000 ----
                var col = new LwPolyline { IsClosed = true, Layer = KtWalls.EnsureLayer(doc, "KT-COT") };
                foreach (XY p in new[] { new XY(3000, 6000), new XY(3400, 6000), new XY(3400, 6400), new XY(3000, 6400) })
                    col.Vertices.Add(new LwPolyline.Vertex(p));
                ed.Begin("cột");
                try { ed.AddEntities(new List<Entity> { col }, "cột"); } finally { ed.End(); }
                // The first click is on the y = 5000 line and the second just above the bottom
                // edge. The expected bottom is 5000 and the top 5400, so the whole column moves by
                // -1000 and keeps its size.
                string d3 = send(new[] { "CANKHOA", "4000,5000", "3200,6010", "" });
                double bottom = col.Vertices.Min(v => v.Location.Y);
                expect(Math.Abs(bottom - 5000) < 1e-6 && Math.Abs(col.Vertices.Max(v => v.Location.Y) - 5400) < 1e-6,
                    "cột căn cạnh dưới theo đường y = 5000 (đáy " + F(bottom) + ") — " + d3);

                // Đường xiên không có mặt song song → báo không dời.
                string d4 = send(new[] { "CANKHOA", "0,2500", "7000,0", "" });
                expect(d4.Contains("song song") && Math.Abs(refSlant.StartPoint.X - 6000) < 1e-9,
                    "đường xiên không có mặt song song → báo, không dời: " + d4);

                // MOKHOA ? / chọn tường / bấm ổ khóa; ghi DWG rồi đọc lại giữ khóa.
                send(new[] { "MOKHOA", "?" });
                string queryMsg = ctl.LastReport ?? "";
                string adwg = Path.Combine(dir, "aligntest.dwg");
                DalmerixCad.Save(doc, adwg);
                CadDocument reopen = DalmerixCad.Open(adwg);
                List<AlignLock> lk2 = KtAlign.Load(reopen);
                expect(queryMsg.Contains("↔") && lk2.Count == 1
                        && KtAlign.TgtEntity(reopen, lk2[0]) != null
                        && KtAlign.RefEntity(reopen, lk2[0]) is Line,
                    "MOKHOA ? liệt kê (" + queryMsg.Replace("\n", " | ") + "); ghi / đọc DWG giữ khóa");

                // The point (20,2500) lies 20 inside the wall's left face, which sits at x = 0.
                // The lock must be gone, and one undo must bring it back.
                string d5 = send(new[] { "MOKHOA", "C", "20,2500", "" });   // chọn tường (có khóa)
                bool cleared = KtAlign.Load(doc).Count == 0;
                ed.Undo(); // hoàn tác theo lệnh xóa-khóa
                bool undone = KtAlign.Load(doc).Count == 1;
                expect(cleared && undone, "MOKHOA C chọn tường → bỏ khóa; hoàn tác → khóa trở lại — " + d5);

                ed.Selection.Clear(); ed.Selection.Add(wall);
                var boxReal = boxes(null);
                // The click goes to the centre of the lock box only when exactly one box exists;
                // otherwise nothing is clicked and the check fails.
                if (boxReal.Count == 1)
                {
                    var b = boxReal[0].Item2;
                    ctl.OnLeftDown((b.Left + b.Right) / 2, (b.Top + b.Bottom) / 2, false);
                }
                bool lockGone = KtAlign.Load(doc).Count == 0;
                ed.Undo(); // hoàn tác theo lệnh xóa-khóa
                bool restored = KtAlign.Load(doc).Count == 1;
                ed.Selection.Clear();
                expect(boxReal.Count == 1 && lockGone && restored,
                    "bấm ổ khóa → bỏ khóa; hoàn tác → khóa trở lại (" + ctl.Message + ")");

                // Xóa đường tham chiếu → khóa xóa theo (lệnh không can thiệp).
                ed.Begin("Xóa đường");
                try { ed.Delete(new List<Entity> { refLine }); } finally { ed.End(); }
                expect(KtAlign.Load(doc).Count == 0 && (ed.AutoNote ?? "").Contains("Bỏ 1 khóa"),
                    "xóa đường tham chiếu → khóa tự bỏ (" + ed.AutoNote + ")");

                // ---- kích thước ↔ đối tượng (KHOAKT) ----
                // Đường cách mép trái cột mới: DIM = 1000.
                var dm1 = new Line { StartPoint = new XYZ(12000, 0, 0), EndPoint = new XYZ(12000, 4000, 0) };
                var dcol = new LwPolyline { IsClosed = true, Layer = KtWalls.EnsureLayer(doc, "KT-COT") };
                foreach (XY p in new[] { new XY(13000, 2000), new XY(13400, 2000), new XY(13400, 2400), new XY(13000, 2400) })
                    dcol.Vertices.Add(new LwPolyline.Vertex(p));
                ed.Begin("dựng KHOAKT");
                try { ed.AddEntities(new List<Entity> { dm1, dcol }, "thử"); } finally { ed.End(); }
                // The view is refitted so that the clicks below map onto the new region. DLI takes
                // a point on the line, a point on the column edge and the dimension position.
                view.Fit(10000, -1000, 16000, 5000);
                send(new[] { "DLI", "12000,2200", "13000,2200", "12500,3200" });
                DimensionAligned dim = doc.Entities.OfType<DimensionAligned>().LastOrDefault();
                // For a linear dimension the span is the point difference projected on Rotation,
                // otherwise the straight distance. For example, points (12000,2200) and
                // (13000,2200) with rotation 0 give |1000·1 + 0·0| = 1000.
                Func<double> dimLen = () =>
                {
                    var dl = dim as DimensionLinear;
                    return dl == null
                        ? Math.Sqrt(Math.Pow(dim.SecondPoint.X - dim.FirstPoint.X, 2) + Math.Pow(dim.SecondPoint.Y - dim.FirstPoint.Y, 2))
                        : Math.Abs((dim.SecondPoint.X - dim.FirstPoint.X) * Math.Cos(dl.Rotation)
                                 + (dim.SecondPoint.Y - dim.FirstPoint.Y) * Math.Sin(dl.Rotation));
                };
                expect(dim != null && Math.Abs(dimLen() - 1000) < 1e-6, "DLI giữa đường và cột: " + (dim != null ? F(dimLen()) : "-"));

                if (dim != null)
                {
                    // KHOAKT chọn kích thước → nhập 1500 → cột dời ra 500.
                    string d6 = send(new[] { "KHOAKT", "12500,3200", "1500" });
                    double colX = dcol.Vertices.Min(v => v.Location.X);
                    var locks2 = KtAlign.Load(doc).Where(q => q.DimH == dim.Handle.ToString("X")).ToList();
                    expect(Math.Abs(colX - 13500) < 1e-6 && Math.Abs(dimLen() - 1500) < 1e-6
                        && locks2.Count == 1 && Math.Abs(Math.Abs(locks2[0].Off) - 1500) < 1e-6,
                        "KHOAKT gõ 1500 → cột dời (mép trái x = " + F(colX) + "), DIM đo " + F(dimLen()) + ", khóa giữ khoảng " + (locks2.Count > 0 ? F(Math.Abs(locks2[0].Off)) : "-") + " — " + d6);

                    // Dời đường tham chiếu −300 → cột kéo theo, DIM bám hai mặt vẫn đo 1500.
                    ed.Begin("Dời đường");
                    // Moving the line -300 puts the first dimension point at 11700, so the column
                    // is expected at 11700 + 1500 = 13200.
                    try { ed.Move(new List<Entity> { dm1 }, -300, 0); } finally { ed.End(); }
                    double colX2 = dcol.Vertices.Min(v => v.Location.X);
                    expect(Math.Abs(colX2 - 13200) < 1e-6 && Math.Abs(dimLen() - 1500) < 1e-6
                        && Math.Abs(dim.FirstPoint.X - 11700) < 1e-6,
                        "dời đường −300 → cột theo (x = " + F(colX2) + "), DIM bám hai mặt vẫn đo " + F(dimLen()) + " — " + ed.AutoNote);

                    // Dời riêng cột → khóa kích thước kéo về (DIM vẫn 1500).
                    ed.Begin("Dời cột");
                    // Moving the column +800 on its own should be undone by the dimension lock,
                    // bringing the left edge back to 13200.
                    try { ed.Move(new List<Entity> { dcol }, 800, 0); } finally { ed.End(); }
                    expect(Math.Abs(dcol.Vertices.Min(v => v.Location.X) - 13200) < 1e-6,
                        "dời riêng cột → khóa kích thước kéo về (giữ 1500)");

                    // MOKHOA chọn DIM → bỏ khóa kích thước.
                    string d7 = send(new[] { "MOKHOA", "C", "12500,3200", "" });
                    expect(KtAlign.Load(doc).All(q => q.DimH != dim.Handle.ToString("X")),
                        "MOKHOA chọn DIM → bỏ khóa kích thước — " + d7);
                }

                // ---- phần B (bản vẽ thật): khóa theo TRỤC + dời trục ----
                if (string.IsNullOrEmpty(dwg) || !File.Exists(dwg)) log.AppendLine("  (bỏ phần B: không có bản vẽ lưới trục)");
                else
                {
                    var doc2 = DalmerixCad.Open(dwg);
                    var bs = new CadEditor(doc2, CadScene.From(doc2, "align2"))
                    { AfterStep = (e, touched) => KtLinkAuto.Run(e, touched) };
                    // Đường trục lưới: có mặt mô tả bắt đầu bằng "G,".
                    var grids = doc2.Entities.OfType<Line>()
                        .Where(l => KtAlign.Faces(doc2, null, l).Any(f => f.Desc.StartsWith("G,", StringComparison.Ordinal)))
                        .ToList();

                    KtModel bm = KtModel.Build(doc2);
                    AlignFace aw = null, ax = null; // (mặt trục, mặt tường)
                    double bestOff = double.MaxValue;
                    var sw2 = System.Diagnostics.Stopwatch.StartNew();
                    var wallFaces = new List<AlignFace>();
                    // For faces described "W,", only core faces (What contains "lõi") are kept;
                    // other faces are kept when OldWallBox returns an array. The elapsed time is
                    // logged.
                    foreach (Entity w in doc2.Entities.Where(KtModel.IsWall).ToList())
                        wallFaces.AddRange(KtAlign.Faces(doc2, bm, w).Where(f => !f.Dup
                            && (f.Desc.StartsWith("W,", StringComparison.Ordinal)
                                ? f.What.Contains("lõi")
                                : KtAlign.OldWallBox(doc2, w, f) != null)));
                    log.AppendLine("  (mặt lõi tường (trục / suy trục): " + wallFaces.Count + ", " + sw2.ElapsedMilliseconds + " ms)");
                    // Chọn cặp trục ↔ mặt tường song song, trong khung trục ±2000, lệch 20–600 mm nhỏ nhất.
                    foreach (Line grid in grids)
                    {
                        AlignFace tf = KtAlign.Faces(doc2, bm, grid)[0];
                        double gx0 = Math.Min(tf.X0, tf.X1) - 1, gx1 = Math.Max(tf.X0, tf.X1) + 1;
                        double gy0 = Math.Min(tf.Y0, tf.Y1) - 1, gy1 = Math.Max(tf.Y0, tf.Y1) + 1;
                        foreach (AlignFace wf in wallFaces)
                        {
                            if (!KtAlign.Parallel(tf, wf)) continue;
                            double wcx = (wf.X0 + wf.X1) / 2, wcy = (wf.Y0 + wf.Y1) / 2;
                            if (wcx < gx0 - 2000 || wcx > gx1 + 2000 || wcy < gy0 - 2000 || wcy > gy1 + 2000) continue;
                            if (Math.Abs(wf.Ux) > 1e-6 && Math.Abs(wf.Uy) > 1e-6) continue; // mép chéo — bỏ
                            double off = Math.Abs(KtAlign.Offset(tf, wf));
                            if (off < 20 || off > 600) continue;
                            if (off < bestOff) { bestOff = off; aw = tf; ax = wf; }
                        }
                    }
                    // The diagnostic pass over up to 60 grids counts every parallel pair, those
                    // inside the 2000 frame and the smallest offset with no range limit; its
                    // results are only logged.
                    int pairs = 0, near = 0; double nearOff = double.MaxValue;
                    foreach (Line grid in grids.Take(60))
                    {
                        AlignFace tf = KtAlign.Faces(doc2, bm, grid)[0];
                        foreach (AlignFace wf in wallFaces)
                        {
                            if (!KtAlign.Parallel(tf, wf)) continue;
                            pairs++;
                            double off = Math.Abs(KtAlign.Offset(tf, wf));
                            nearOff = Math.Min(nearOff, off);
                            double wcx = (wf.X0 + wf.X1) / 2, wcy = (wf.Y0 + wf.Y1) / 2;
                            if (wcx >= Math.Min(tf.X0, tf.X1) - 2000 && wcx <= Math.Max(tf.X0, tf.X1) + 2000
                                && wcy >= Math.Min(tf.Y0, tf.Y1) - 2000 && wcy <= Math.Max(tf.Y0, tf.Y1) + 2000) near++;
                        }
                    }
                    AlignFace t0 = grids.Count > 0 ? KtAlign.Faces(doc2, bm, grids[0])[0] : null;
                    AlignFace w0 = wallFaces.FirstOrDefault();
                    log.AppendLine("  (chẩn đoán: cặp song song " + pairs + ", trong khung " + near + ", lệch nhỏ nhất " + F(nearOff)
                        + "; trục 0: " + (t0 != null ? t0.Desc + " " + F(t0.X0) + "," + F(t0.Y0) + "→" + F(t0.X1) + "," + F(t0.Y1) : "-")
                        + "; mặt 0: " + (w0 != null ? F(w0.X0) + "," + F(w0.Y0) + "→" + F(w0.X1) + "," + F(w0.Y1) : "-") + ")");
                    expect(grids.Count > 0 && aw != null,
                        "bản vẽ thật: " + grids.Count + " đường trục lưới chung; chọn "
                        + (ax == null ? "-" : ax.What + " (" + ax.E.Handle.ToString("X") + ") lệch " + F(bestOff) + " mm khỏi " + aw.What));

                    // Căn mặt tường lên trục chọn được, bề dày đoạn tường phải giữ nguyên; rồi khóa (khoảng 0).
                    if (aw != null)
                    {
                        // The width is read from OldWallBox across the face direction: for a face
                        // with |Ux| > 0.5, element 3 minus element 1, otherwise element 2 minus
                        // element 0, less 2. The same formula applies before and after, and -1 is
                        // returned for faces not described "E,".
                        Func<AlignFace, double> tshick = q =>
                        {
                            double[] oldS = q.Desc.StartsWith("E,", StringComparison.Ordinal) ? KtAlign.OldWallBox(doc2, q.E, q) : null;
                            return oldS != null ? (Math.Abs(q.Ux) > 0.5 ? oldS[3] - oldS[1] : oldS[2] - oldS[0]) - 2 : -1;
                        };
                        double thick0 = tshick(ax);
                        sw2.Restart();
                        // Align returns null on success. The face is found again by description
                        // because the alignment may rebuild the wall; -2 marks a face that could
                        // not be found.
                        string alignMsg = KtAlign.Align(bs, aw, ax);
                        log.AppendLine("  (căn: " + sw2.ElapsedMilliseconds + " ms)");
                        AlignFace af = KtAlign.FaceOf(doc2, KtModel.Build(doc2), ax.E, ax.Desc);
                        double thick1 = af != null ? tshick(af) : -2;
                        expect(alignMsg == null && af != null && Math.Abs(KtAlign.Offset(aw, af)) < 0.05
                               && Math.Abs(thick1 - thick0) < 0.01,
                            "căn mặt tường lên " + aw.What + " (" + (alignMsg ?? "được") + "), bề dày đoạn tường giữ "
                            + F(thick0) + " → " + F(thick1) + " mm");
                        // Locks with offset 0 and no dimension handle.
                        KtAlign.Lock(bs, aw, af, 0, null);

                        // Dời trục 600 mm theo pháp tuyến → tìm lại trục theo mô tả → tường đi theo.
                        Entity oldGrid = aw.E;
                        // (-Uy, Ux) is the grid direction turned 90°; for a direction (1,0) the
                        // move is (0,600).
                        double nx = -aw.Uy, ny = aw.Ux;
                        string awDesc = aw.Desc;
                        sw2.Restart();
                        bs.Begin("Dời trục");
                        try { bs.Move(new List<Entity> { oldGrid }, nx * 600, ny * 600); }
                        finally { bs.End(); }
                        log.AppendLine("  (dời trục + tự cập nhật: " + sw2.ElapsedMilliseconds + " ms)");
                        // The grid entity may be replaced by the move, so it is found again by its
                        // description. Defaults of 0 and 1e9 make the check fail when it cannot be
                        // found.
                        Entity newGrid = KtAlign.FindGrid(doc2, awDesc);
                        AlignFace nt = newGrid != null ? KtAlign.Faces(doc2, null, newGrid)[0] : null;
                        AlignFace awf = KtAlign.FaceOf(doc2, KtModel.Build(doc2), ax.E, ax.Desc);
                        double dist = nt != null ? Math.Abs(KtAlign.Offset(aw, nt)) : 0;
                        double gap = nt != null && awf != null ? Math.Abs(KtAlign.Offset(nt, awf)) : 1e9;
                        expect(nt != null && Math.Abs(dist - 600) < 0.5 && gap < 0.05,
                            "dời " + aw.What + " 600 mm (lưới vẽ lại: trục mới "
                            + (newGrid != null && newGrid != oldGrid ? "đối tượng mới" : "cùng đối tượng") + ", dời " + F(dist) + ") → tường đi theo (lệch " + F(gap) + ") — " + bs.AutoNote);
                        // Saves the result for inspection.
                        DalmerixCad.Save(doc2, Path.Combine(dir, "aligntest_luoi.dwg"));
                    }
                }
            }
            catch (Exception e) { expect(false, "ngoại lệ: " + e); }
            finally { UiMem.Set("wall_autojoin", saveAuto ?? ""); UiMem.Set("wall_type", saveType ?? ""); }

            // The summary line reports the number of failed checks, or ĐẠT when there are none.
            log.AppendLine("aligntest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
            return bad != 0 ? 1 : 0;
        }
    }
}
