/*
 * Runs a scripted scenario against associative arrays. It builds a document, an editor and a
 * controller, then feeds command tokens through the controller the way a user would type them.
 * After each step it checks the array's cells against expected point sets. The steps build on each
 * other: one array and its source block carry state through creation, edits, undo, moving, source
 * editing, saving and reopening, and exploding. Each check logs a pass or fail line and counts
 * failures, and the report goes to a file and the console.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio
{
    // <summary>arrayassoctest — kiểm mảng liên kết đọc được bằng máy</summary>
    // <remarks>
    // Trọng tâm: ARRAY AS=Có thật sự tạo MỘT bản chèn mảng, nguồn gỡ khỏi
    // Model; ARRAYEDIT đổi THÔNG SỐ xong ô khớp lưới mới; hoàn tác; bảng
    // Thuộc tính sửa "Số cột" đổi mảng; dời mảng; sửa NGUỒN kéo theo mọi ô;
    // hoàn tác sửa nguồn; mảng tròn (F, ROT); ghi / đọc lại; phá mảng;
    // AS=Không chép thường.
    // </remarks>
    internal static class ArrayAssocTest
    {
        /// <summary>
        /// Invariant culture keeps decimal points as '.' in logged coordinates, whatever the
        /// machine locale is.
        /// </summary>
        static readonly System.Globalization.CultureInfo CI =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Rounds to three decimals and drops trailing zeros, so 866.0254 logs as "866.025" and
        /// 500.0 logs as "500".
        /// </summary>
        static string F(double v) => Math.Round(v, 3).ToString("0.###", CI);

        // Tâm mọi ô trong mảng, ở HỆ VẼ (phép Insert của ô rồi của mảng).
        static System.Collections.Generic.List<XY> Centers(Insert arr)
        {
            // Gathers one drawing-space point per circle in each cell's block, so a cell holding
            // two circles adds two points.
            var r = new System.Collections.Generic.List<XY>();
            var tArr = arr.GetTransform();
            foreach (var cell in arr.Block.Entities.OfType<Insert>())
            {
                var tC = cell.GetTransform();
                foreach (var c in cell.Block.Entities.OfType<Circle>())
                {
                    // Applies the cell transform first and then the array transform, because cells
                    // are inserts nested inside the array's block.
                    var p = tArr.ApplyTransform(tC.ApplyTransform(c.Center, true), true);
                    r.Add(new XY(p.X, p.Y));
                }
            }
            // Sorting by Y and then X, both rounded to three decimals, gives a row-major order
            // that doesn't depend on block order. Tiny floating noise in Y can't reorder points
            // that sit on the same row.
            return r.OrderBy(p => Math.Round(p.Y, 3))
                .ThenBy(p => Math.Round(p.X, 3)).ToList();
        }

        // So hai tập tâm (sau chuẩn hóa thứ tự, dung sai 1μm).
        static bool Same(System.Collections.Generic.List<XY> a,
                         System.Collections.Generic.IEnumerable<double[]> b)
        {
            // Expected points come as [x, y] pairs and are sorted with the same key as Centers.
            // This lets Zip compare them pair by pair.
            var bb = b.Select(q => new XY(q[0], q[1]))
                .OrderBy(p => Math.Round(p.Y, 3))
                .ThenBy(p => Math.Round(p.X, 3)).ToList();
            // Both lists must have the same count, and each paired point must match within 1e-6 on
            // both axes.
            return a.Count == bb.Count && a.Zip(bb).All(z =>
                Math.Abs(z.First.X - z.Second.X) < 1e-6 &&
                Math.Abs(z.First.Y - z.Second.Y) < 1e-6);
        }

        /// <summary>
        /// Shows at most eight points and adds an ellipsis when more exist, which keeps log lines
        /// short.
        /// </summary>
        static string Pts(System.Collections.Generic.List<XY> a) => string.Join(" ",
            a.Take(8).Select(p => "(" + F(p.X) + "," + F(p.Y) + ")")) +
            (a.Count > 8 ? " …" : "");

        public static int Run(string dir)
        {
            Directory.CreateDirectory(dir);
            var log = new StringBuilder();
            // Counts failed checks and failed command runs together, and the return code depends
            // on it.
            int bad = 0;
            Action<bool, string> Ok = (ok, msg) =>
            {
                log.AppendLine((ok ? "  ĐẠT  " : "  SAI   ") + msg);
                if (!ok) bad++;
            };

            var doc = DalmerixCad.NewDocument();
            var ed = new CadEditor(doc, CadScene.From(doc, "arrayassoc"));
            var ctl = new EditController();
            ctl.Attach(ed, new ViewXf { W = 1600, H = 1000 });
            // The global VnLisp switch and the remembered associativity setting are saved here and
            // restored in finally, so the test leaves user settings as it found them.
            bool savedOn = VnLisp.On;
            VnLisp.On = false; // lệnh bằng tay, không qua lệnh VnLisp
            string savedMem = TorvoLia.UiMem.Get("mang_lienket");
            try
            {
                ctl.View.Fit(-2000, -2000, 8000, 6000);
                // Nguồn: tròn R100 + đoạn thẳng tại gốc tọa độ.
                var srcCir = new Circle { Center = new XYZ(0, 0, 0), Radius = 100 };
                var srcLn = new Line
                {
                    StartPoint = new XYZ(-100, 0, 0),
                    EndPoint = new XYZ(100, 0, 0)
                };
                ed.AddEntities(new System.Collections.Generic.List<Entity>
                { srcCir, srcLn }, "Thêm đối tượng");

                // Chạy một chuỗi lệnh; lệnh chưa xong thì thoát và tính lỗi.
                void Run(string title, string[] toks)
                {
                    // Feeds each token as separate input, so an empty string acts as pressing
                    // Enter at a prompt.
                    foreach (var tok in toks) ctl.Submit(tok);
                    string m = (ctl.Message ?? "").Replace("\n", " ");
                    bool clean = ctl.IsIdle;
                    // A command that is still waiting for input after its last token counts as an
                    // error. Escape is sent twice so later steps start from an idle controller.
                    if (!clean) { ctl.Escape(); ctl.Escape(); }
                    log.AppendLine((clean ? "  ok   " : "  LỖI  ") + title +
                        (m.Length > 0 ? " — " + (m.Length > 260
                            ? m.Substring(0, 260) + "…" : m) : ""));
                    if (!clean) bad++;
                }

                // Finds arrays by asking AssocArray for metadata on each top-level insert, so
                // plain block inserts are not counted.
                System.Func<System.Collections.Generic.List<Insert>>
                    arrays = () => doc.Entities.OfType<Insert>()
                        .Where(i => AssocArray.Of(i) != null).ToList();
                // Tâm lưới rr × cc, khoảng hàng dh, khoảng cột dc, gốc (x0, y0).
                System.Func<int, int, double, double, double, double,
                    System.Collections.Generic.IEnumerable<double[]>> grid =
                    (rr, cc, dh, dc, x0, y0) => Enumerable.Range(0, rr)
                        .SelectMany(i => Enumerable.Range(0, cc)
                            .Select(j => new[] { x0 + j * dc, y0 + i * dh }));

                // ---- ARRAY AS=Có: một bản chèn mảng thật --------------
                ctl.ArAssoc = false;
                // ArAssoc starts off, so the later check that it is on shows that the AS token
                // turned associativity on.
                ed.Selection.Clear();
                ed.Selection.Add(srcCir); ed.Selection.Add(srcLn);
                Run("ARRAY chữ nhật AS 2 × 3", new[]
                { "ARRAY", "C", "H2", "C3", "KH1000", "KC500", "AS", "" });

                // The source circle and line should leave the model once the array exists. Only
                // the circle shows up in the centers, because Centers reads circles only.
                var arr = arrays().FirstOrDefault();
                Ok(arr != null && arrays().Count == 1 &&
                   srcCir.Document == null && srcLn.Document == null &&
                   ctl.ArAssoc,
                   "một bản chèn mảng, nguồn gỡ khỏi Model" +
                   (arr != null ? " (" + arr.Block.Name + ", nguồn " +
                       AssocArray.SourceOf(arr)?.Name + ")" : ""));

                // For a 2 × 3 grid with row spacing 1000 and column spacing 500, the expected
                // centers are x in {0, 500, 1000} and y in {0, 1000}.
                var cs = arr != null ? Centers(arr) : new System.Collections.Generic.List<XY>();
                Ok(Same(cs, grid(2, 3, 1000, 500, 0, 0)),
                    "6 ô đúng chỗ: " + Pts(cs));

                // AS vào UiMem — lần sau tự nhớ.
                Ok(TorvoLia.UiMem.Get("mang_lienket") == "1",
                    "AS nhớ cho lần sau");

                // ---- ARRAYEDIT: đổi hàng/cột, ô gắn vào mảng đã sửa ---
                ctl.Submit("ARRAYEDIT");
                // Point (0, 100) lies on the R100 circle of the cell at the origin, which picks
                // the array.
                ctl.PickForTest(arr, 0, 100);
                // The empty answers after the row and column counts keep the old spacing. The
                // expected 3 × 4 grid still uses 1000 and 500.
                Run("ARRAYEDIT R 3 1000, COL 4 500, X",
                    new[] { "R", "3", "", "COL", "4", "", "X" });
                cs = Centers(arr);
                Ok(Same(cs, grid(3, 4, 1000, 500, 0, 0)) &&
                   AssocArray.Of(arr).Rows == 3 && AssocArray.Of(arr).Cols == 4,
                    "3 × 4 = " + cs.Count + " ô đúng chỗ");

                // Undo trở lại 2 × 3.
                ed.Undo();
                cs = Centers(arr);
                Ok(Same(cs, grid(2, 3, 1000, 500, 0, 0)) &&
                   AssocArray.Of(arr).Rows == 2,
                    "hoàn tác ARRAYEDIT → lại 2 × 3 (" + cs.Count + " ô)");
                // Redo followed by Undo leaves the array at 2 × 3 again. The property edit below
                // starts from that state.
                ed.Redo();
                ed.Undo();

                // ---- bảng Thuộc tính: sửa "Số cột" = đổi mảng ---------
                var props = PropModel.Build(ed, new System.Collections.Generic.List<Entity> { arr });
                var pCol = props.FirstOrDefault(r => r.Name == "Số cột");
                // A null result from Set means the edit was accepted. Any text returned is logged
                // as the failure reason.
                string perr = pCol != null ? pCol.Set("5") : null;
                cs = Centers(arr);
                Ok(pCol != null && perr == null && Same(cs, grid(2, 5, 1000, 500, 0, 0)),
                    "bảng Thuộc tính Số cột = 5 → " + cs.Count + " ô" +
                    (perr != null ? " — " + perr : ""));
                Ok(PropModel.TypeName(arr) == "Mảng liên kết",
                    "loại hiện trong bảng: " + PropModel.TypeName(arr));

                // ---- dời mảng: ô đi theo ------------------------------
                ed.Move(new System.Collections.Generic.List<Entity> { arr }, 10000, 0);
                cs = Centers(arr);
                // Moving the array insert shifts every cell by the same 10000 in x, while the rows
                // and columns stay as they were.
                Ok(Same(cs, grid(2, 5, 1000, 500, 10000, 0)),
                    "dời mảng 10000 → ô đi theo");

                // ---- ARRAYEDIT lại trên mảng ĐÃ DỜI -------------------
                ctl.Submit("ARRAYEDIT");
                // The pick point moves with the array, to the R100 circle of the cell now at x
                // 10000.
                ctl.PickForTest(arr, 10000, 100);
                // Sets two columns with a column spacing of 800 in one step, which leaves a 2 × 2
                // grid starting at x 10000.
                Run("  …", new[] { "COL", "2", "800", "X" });
                cs = Centers(arr);
                Ok(Same(cs, grid(2, 2, 1000, 800, 10000, 0)),
                    "sửa sau khi dời: 2 × 2 khoảng cột 800 tại x 10000: " + Pts(cs));

                // ---- sửa NGUỒN: thêm đối tượng vào khối nguồn ---------
                var br = AssocArray.SourceOf(arr);
                // Editing the shared source block should change every cell. After adding an R50
                // circle, 4 cells × 2 circles gives 8 centers.
                ed.BeginBlockEdit(br);
                ed.AddEntities(new System.Collections.Generic.List<Entity>
                { new Circle { Center = new XYZ(0, 0, 0), Radius = 50 } }, "Thêm đối tượng");
                ed.EndBlockEdit(true);
                cs = Centers(arr);
                Ok(cs.Count == 8 && br.Entities.OfType<Circle>().Count() == 2,
                    "sửa NGUỒN (thêm tròn R50) → mọi ô theo: " + cs.Count +
                    " tâm (8)");
                // Undoing the block edit should leave one circle per cell, so 4 centers.
                ed.Undo(); // hoàn tác sửa nguồn
                cs = Centers(arr);
                Ok(cs.Count == 4,
                    "hoàn tác sửa nguồn → " + cs.Count + " tâm (4)");

                // ---- mảng tròn AS + F + ROT ----------------------------
                var srcPol = new Circle { Center = new XYZ(0, 2000, 0), Radius = 100 };
                ed.AddEntities(new System.Collections.Generic.List<Entity>
                { srcPol }, "Thêm đối tượng");
                ed.Selection.Clear();
                ed.Selection.Add(srcPol);
                // The source circle at (0, 2000) around the center (0, 3000) gives a radius of
                // 1000. Six items around a full circle are π/3 apart.
                Run("ARRAY tròn AS quanh (0,3000), 6 ô", new[]
                { "ARRAY", "T", "0,3000", "N6", "" });
                var pol = arrays().FirstOrDefault(i => !AssocArray.Of(i).Rect);
                var want = Enumerable.Range(0, 6).Select(k =>
                {
                    // For example, k = 1 gives (866.025, 2500), and k = 3 gives the point opposite
                    // the source, (0, 4000).
                    double a = k * Math.PI / 3;
                    return new[] { 1000 * Math.Sin(a), 3000 - 1000 * Math.Cos(a) };
                });
                cs = pol != null ? Centers(pol) : new System.Collections.Generic.List<XY>();
                Ok(pol != null && Same(cs, want),
                    "6 ô trên vòng R1000: " + Pts(cs));

                ctl.Submit("ARRAYEDIT");
                // (0, 2100) lies on the R100 circle of the first cell at (0, 2000). That cell
                // stays fixed whatever the fill angle is.
                ctl.PickForTest(pol, 0, 2100);
                Run("  …", new[] { "F", "180", "X" });
                var wantF = Enumerable.Range(0, 6).Select(k =>
                {
                    // With a 180° fill, six items span five gaps of π/5, so k = 5 lands at (0,
                    // 4000).
                    double a = k * Math.PI / 5;
                    return new[] { 1000 * Math.Sin(a), 3000 - 1000 * Math.Cos(a) };
                });
                cs = Centers(pol);
                Ok(Same(cs, wantF), "góc điền 180 → 6 ô trên nửa vòng: " + Pts(cs));

                // ROT: phải CÓ ô đã xoay trước, sau đó mọi ô về góc 0.
                var rotBefore = pol.Block.Entities.OfType<Insert>()
                    .Select(i => i.Rotation).ToList();
                ctl.Submit("ARRAYEDIT");
                ctl.PickForTest(pol, 0, 2100);
                Run("  …", new[] { "ROT", "X" });
                var rotAfter = pol.Block.Entities.OfType<Insert>()
                    .Select(i => i.Rotation).ToList();
                // The check needs at least one rotated cell before ROT and every rotation at zero
                // after it. The centers must stay on the 180° positions.
                Ok(rotBefore.Any(r => Math.Abs(r) > 1e-6) &&
                   rotAfter.All(r => Math.Abs(r) < 1e-9) &&
                   Same(Centers(pol), wantF),
                    "ROT: trước có ô xoay, sau mọi ô góc 0, tâm giữ chỗ");

                // ---- ghi ra file và đọc lại ---------------------------
                string dwg = Path.Combine(dir, "arrayassoc.dwg");
                DalmerixCad.Save(doc, dwg);
                var doc2 = DalmerixCad.Open(dwg);
                // The reopened document should still have both arrays, with their parameters and
                // source blocks, read back from the saved file.
                var a2 = doc2.Entities.OfType<Insert>().Where(i => AssocArray.Of(i) != null).ToList();
                Ok(a2.Count == 2 &&
                   a2.Any(i => AssocArray.Of(i).Rect && AssocArray.Of(i).Cols == 2 &&
                               Math.Abs(AssocArray.Of(i).DC - 800) < 1e-9) &&
                   a2.All(i => AssocArray.SourceOf(i) != null),
                    "ghi / đọc lại: " + a2.Count + " mảng, thông số + nguồn giữ");
                // The rectangular array should come back as the 2 × 2 grid at x 10000 with column
                // spacing 800.
                var c2 = Centers(a2.First(i => AssocArray.Of(i).Rect));
                Ok(Same(c2, grid(2, 2, 1000, 800, 10000, 0)),
                    "đọc lại: ô đúng chỗ");

                // ---- phá (Explode): 6 ô thành thường ------------------
                ctl.Submit("ARRAYEDIT");
                ctl.PickForTest(pol, 0, 2100);
                // PH explodes the picked circular array. The six cell circles should become plain
                // model circles at the 180° fill positions.
                Run("  …", new[] { "PH" });
                var rep = doc.Entities.OfType<Circle>().ToList();
                Ok(pol.Document == null && rep.Count == 6 &&
                   Same(rep.Select(c => new XY(c.Center.X, c.Center.Y))
                       .OrderBy(p => Math.Round(p.Y, 3))
                       .ThenBy(p => Math.Round(p.X, 3)).ToList(), wantF),
                    "phá → " + rep.Count + " đường tròn thường đúng chỗ");
                // Undoing the explode must put the same array insert object back into the document
                // and restore the count of 2 arrays.
                ed.Undo();
                Ok(pol.Document == doc && arrays().Count == 2,
                    "hoàn tác phá → mảng lại");

                // ---- AS = Không: chép thường, không bản chèn ----------
                var c3 = new Circle { Center = new XYZ(-5000, 0, 0), Radius = 100 };
                ed.AddEntities(new System.Collections.Generic.List<Entity> { c3 }, "Thêm đối tượng");
                ed.Selection.Clear(); ed.Selection.Add(c3);
                // Sending AS again is expected to turn associativity off, since the remembered
                // setting is on by now. No new array should appear.
                Run("ARRAY AS lại = Không, 1 × 3", new[]
                { "ARRAY", "C", "H1", "C3", "KC500", "AS", "" });
                // Expected copies are c3 at x -5000 plus two more at -4500 and -4000 with spacing
                // 500. The bound -3999.999999999 allows rounding at -4000.
                Ok(arrays().Count == 2 &&
                   doc.Entities.OfType<Circle>().Count(c =>
                       Math.Abs(c.Center.Y) < 1e-9 && c.Center.X <= -3999.999999999) == 3,
                    "AS = Không → 3 đường tròn chép thường");

                string a1Path = Path.Combine(dir, "arrayassoc_end.dwg");
                DalmerixCad.Save(doc, a1Path);
            }
            catch (Exception ex)
            {
                // An exception counts as one failure and logs its full text, so the report is
                // still written.
                Ok(false, ex.ToString());
            }
            finally
            {
                VnLisp.On = savedOn;
                TorvoLia.UiMem.Set("mang_lienket", savedMem);
            }

            log.AppendLine("arrayassoctest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
            // Writes the report with a UTF-8 byte order mark, so the Vietnamese text reads
            // correctly in editors that check for it.
            File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(),
                new UTF8Encoding(true));
            Console.Write(log);
            // Returns 0 only when no check and no command run failed. Otherwise it returns 1,
            // whatever the number of failures.
            return bad == 0 ? 0 : 1;
        }
    }
}
