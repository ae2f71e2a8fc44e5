/*
 * Runs an end-to-end self-check of ten Studio commands on a fresh CAD document, typing tokens into
 * an EditController as a user would and then inspecting the resulting entities, blocks and files.
 * Each check appends a pass or fail line to a shared log and counts failures, and most sections
 * undo their change and confirm the document is back to its prior state. The process-wide
 * ScriptCmds directories are pointed into the test folder and restored in finally, even after an
 * exception. The run ends by saving and reopening the drawing, writing report.txt, echoing the log
 * to the console and returning 0 or 1.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Acad9Test — kiểm thử lõi Studio.
/// </summary>
internal static class Acad9Test
{
    /// <summary>
    /// Returns 0 only when every check passed and 1 otherwise; dir is created if absent and
    /// receives report.txt, acad9test.dwg, B2.dwg and the macro folder.
    /// </summary>
    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new System.Text.StringBuilder();
        int bad = 0;
        // Local helper closing over log and bad; every false result increments bad, including the
        // one logged from the catch block, so any exception makes the run fail.
        void chk(bool ok, string s)
        {
            log.AppendLine((ok ? "  ĐẠT  " : "  SAI   ") + s);
            if (!ok) bad++;
        }

        // Captured before the try so finally can put back the two static paths that sections f and
        // g overwrite.
        string saveMacro = ScriptCmds.MacroDir, saveBx = ScriptCmds.BlockToXrefDir;
        try
        {
            CadDocument doc = DalmerixCad.NewDocument();
            var ed = new CadEditor(doc, CadScene.From(doc, "acad9"));
            var ctl = new EditController();
            ctl.Attach(ed, new ViewXf { W = 1600, H = 1000, K = 0.05, Cx = 5000, Cy = 3000 });
            // Submits tokens in order and reads the message before cleanup, then escapes at most
            // twice so a command still waiting for input cannot swallow the next section's tokens;
            // an empty token is used below to finish a prompt.
            string Enter(params string[] toks)
            {
                foreach (string t in toks) ctl.Submit(t);
                string msg = ctl.Message ?? "";
                if (!ctl.IsIdle) { ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); }
                return msg;
            }

            // --- a) ĐĂNG KÝ ---
            string[] cmds = { "ARCTEXT", "TRACE", "HELIX", "CLIPIT", "BLOCKTOXREF", "ACTRECORD", "ACTSTOP", "ACTPLAY", "TINSERT", "SUPERHATCH" };
            chk(cmds.All(n => ScriptCmds.Alias(n) != null), "tên lệnh: " + string.Join(" ", cmds));

            // --- b) ARCTEXT ---
            var arc = new Arc { Center = new XYZ(0, 0, 0), Radius = 1000, StartAngle = 0, EndAngle = Math.PI };
            // Upper semicircle of radius 1000 around the origin, so its apex is (0,1000), the
            // point picked next.
            ed.AddEntities(new List<Entity> { arc }, "cung");
            int nText0 = doc.Entities.OfType<TextEntity>().Count();
            // Tokens: command, a pick on the arc apex, the text, height 100, and an empty token to
            // accept the remaining defaults.
            string outA = Enter("ARCTEXT", "0,1000", "LORLEFEN", "100", ""); // START-END mặc định, căn giữa (C)
            // Characters are recognised by an alignment point exactly 1050 from the origin, 50
            // outside the arc radius, within 1e-6.
            var lab = doc.Entities.OfType<TextEntity>().Skip(0)
                .Where(t => Math.Abs(Math.Sqrt(t.AlignmentPoint.X * t.AlignmentPoint.X + t.AlignmentPoint.Y * t.AlignmentPoint.Y) - 1050) < 1e-6).ToList();
            // Sorting by descending X and then reversing yields ascending X, so the left-to-right
            // reading must spell the input text.
            string readOrder = string.Concat(lab.OrderBy(t => -t.AlignmentPoint.X).Select(t => t.Value).Reverse()); // trái → phải
            var mid = lab.OrderBy(t => Math.Abs(t.AlignmentPoint.X)).FirstOrDefault();
            // A group holding exactly eight entities is taken as the eight characters grouped
            // together.
            bool grouped = GroupOps.Of(doc).Any(g => g.Entities.Count() == "LORLEFEN".Length);
            chk(doc.Entities.OfType<TextEntity>().Count() == nText0 + "LORLEFEN".Length && lab.Count == "LORLEFEN".Length && readOrder == "LORLEFEN" && grouped,
                "ARCTEXT: 8 ký tự trên bán kính 1050, đọc \"" + readOrder + "\", một nhóm — " + outA);
            // Each glyph's rotation must equal its polar angle minus 90°, allowing a 2π wrap; a
            // glyph at 90° needs rotation 0. An average polar angle within 0.02 rad of π/2 means
            // the text is centred on the apex.
            chk(lab.All(t => Math.Abs(Math.Atan2(t.AlignmentPoint.Y, t.AlignmentPoint.X) - Math.PI / 2 - t.Rotation) < 1e-6
                          || Math.Abs(Math.Atan2(t.AlignmentPoint.Y, t.AlignmentPoint.X) - Math.PI / 2 - t.Rotation + 2 * Math.PI) < 1e-6)
                && mid != null && Math.Abs(lab.Average(t => Math.Atan2(t.AlignmentPoint.Y, t.AlignmentPoint.X)) - Math.PI / 2) < 0.02,
                "ARCTEXT: góc chữ = góc bán kính − 90°, chữ căn giữa đỉnh cung");
            // A single undo must remove all eight characters, bringing the count back to nText0.
            ed.Undo();
            chk(doc.Entities.OfType<TextEntity>().Count() == nText0, "hoàn tác ARCTEXT");

            // --- c) TRACE ---
            int nSol0 = doc.Entities.OfType<Solid>().Count();
            // Width 100 along (0,3000)→(1000,3000)→(1000,4000) gives two SOLIDs; half-width 50
            // puts the first segment's edges at Y 3050 and 2950, and the left turn mitres them at
            // (950,3050) inside and (1050,2950) outside.
            string outT = Enter("TRACE", "100", "0,3000", "1000,3000", "1000,4000", "");
            var sol0 = doc.Entities.OfType<Solid>().ToList();
            // The first segment is the SOLID whose first corner has X 0.
            var sol1 = sol0.FirstOrDefault(s => Math.Abs(s.FirstCorner.X) < 1e-6); // đoạn đầu: (0,3050)-(0,2950)-(950,3050)-(1050,2950)
            Func<XYZ, double, double, bool> nearEq = (p, x, y) => Math.Abs(p.X - x) < 1e-6 && Math.Abs(p.Y - y) < 1e-6;
            chk(sol0.Count == nSol0 + 2 && sol1 != null && nearEq(sol1.FirstCorner, 0, 3050) && nearEq(sol1.SecondCorner, 0, 2950)
                && nearEq(sol1.ThirdCorner, 950, 3050) && nearEq(sol1.FourthCorner, 1050, 2950),
                "TRACE rộng 100: 2 SOLID, góc nối vát (950,3050) / (1050,2950) — " + outT);

            // --- d) HELIX ---
            string outH = Enter("HELIX", "5000,0", "500", "", "T", "2", "H", "1000", "");
            // HELIX was given centre (5000,0), radius 500, a default, 2 turns and height 1000; at
            // 10° steps that is 2 × 36 + 1 = 73 vertices, starting at (5500,0,0), ending at X 5500
            // with Z 1000, and vertex 9 (90°) at (5000,500); only X and Y are compared there.
            var pl = doc.Entities.OfType<Polyline3D>().LastOrDefault();
            var vs = pl == null ? null : pl.Vertices.ToList();
            bool helixOk = vs != null && vs.Count == 73
                && nearEq(vs[0].Location, 5500, 0) && Math.Abs(vs[72].Location.X - 5500) < 1e-6 && Math.Abs(vs[72].Location.Z - 1000) < 1e-6
                && nearEq(vs[9].Location, 5000, 500); // 9×10° = 90° ngược chiều kim ở Oy=500
            chk(helixOk, "HELIX R500, 2 vòng, cao 1000: 73 điểm, đầu (5500,0,0), cuối Z 1000, 1/4 vòng ở (5000,500) — " + outH + (vs == null ? "" : " [" + vs.Count + ": " + vs[0].Location + " … " + vs[9].Location + " … " + vs[^1].Location + "]"));

            // --- e) CLIPIT ---
            // block nhỏ + đối tượng biên là tròn R150 ở (8000,0)
            var blk = new BlockRecord("B1");
            // Block B1 is two crossing diagonals spanning ±200.
            blk.Entities.Add(new Line(new XYZ(-200, -200, 0), new XYZ(200, 200, 0)));
            blk.Entities.Add(new Line(new XYZ(-200, 200, 0), new XYZ(200, -200, 0)));
            doc.BlockRecords.Add(blk);
            // The insert sits at (8000,0), concentric with the R150 boundary circle.
            Insert ins = CadEditor.InsertOf(doc.BlockRecords["B1"]);
            ins.InsertPoint = new XYZ(8000, 0, 0);
            var circ = new Circle { Center = new XYZ(8000, 0, 0), Radius = 150 };
            ed.AddEntities(new List<Entity> { ins, circ }, "block + biên");
            // The pick (8150,0) lies on the circle, choosing it as the clip boundary.
            string outC = Enter("CLIPIT", "8150,0", "", "W", "7000,-1000", "9000,1000", "");
            // WorldPolygon returns flattened x,y pairs, so Length 40 means at least 20 vertices,
            // each required within 1e-6 of radius 150.
            double[] swp = XClip.WorldPolygon(ins);
            // biên tròn → cắt thành đa giác có ít nhất 20 đỉnh R150
            bool clipOk = swp != null && swp.Length >= 40
                && Enumerable.Range(0, swp.Length / 2).All(k => Math.Abs(Math.Sqrt((swp[2 * k] - 8000) * (swp[2 * k] - 8000) + swp[2 * k + 1] * swp[2 * k + 1]) - 150) < 1e-6);
            chk(XClip.FilterOf(ins) != null && clipOk, "CLIPIT theo tròn R150: biên " + (swp == null ? 0 : swp.Length / 2) + " đỉnh, mọi đỉnh trên đường tròn — " + outC);
            ed.Undo();
            chk(XClip.FilterOf(ins) == null, "hoàn tác CLIPIT");

            // --- f) BLOCKTOXREF ---
            ScriptCmds.BlockToXrefDir = dir;
            // Deleted first so the existence check below reflects only this run's output.
            string p2 = Path.Combine(dir, "B2.dwg");
            if (File.Exists(p2)) File.Delete(p2);
            var blk2 = new BlockRecord("B2");
            blk2.Entities.Add(new Line(new XYZ(0, 0, 0), new XYZ(500, 0, 0)));
            blk2.Entities.Add(new Circle { Center = new XYZ(250, 0, 0), Radius = 100 });
            doc.BlockRecords.Add(blk2);
            Insert i1 = CadEditor.InsertOf(doc.BlockRecords["B2"]); i1.InsertPoint = new XYZ(12000, 0, 0);
            // The second insert is rotated 90°; although only i1 is picked, both inserts must end
            // up sharing one xref block.
            Insert i2 = CadEditor.InsertOf(doc.BlockRecords["B2"]); i2.InsertPoint = new XYZ(12000, 2000, 0); i2.Rotation = Math.PI / 2;
            ed.AddEntities(new List<Entity> { i1, i2 }, "B2");
            string outB = Enter("BLOCKTOXREF", "12000,0", "");
            bool bxOk = i1.Block != null && XrefCache.IsXref(i1.Block) && i1.Block == i2.Block && i1.Block.Name == "B2";
            // No non-xref block whose name starts with B2 may remain.
            bool noLocal = !doc.BlockRecords.Any(b => !XrefCache.IsXref(b) && b.Name.StartsWith("B2"));
            // An open failure is swallowed, leaving xdoc null and reported as "-"; the file must
            // hold the block's line and circle.
            CadDocument xdoc = null; try { xdoc = DalmerixCad.Open(p2); } catch { }
            chk(File.Exists(p2) && xdoc != null && xdoc.Entities.Count() == 2 && bxOk && noLocal,
                "BLOCKTOXREF: tệp B2.dwg (" + (xdoc == null ? "-" : xdoc.Entities.Count() + "") + " đối tượng), hai bản chèn trỏ XREF B2, block cũ bỏ — " + outB);
            ed.Undo();
            // Undo must return both inserts to an ordinary local block B2.
            chk(i1.Block != null && !XrefCache.IsXref(i1.Block) && i1.Block.Name == "B2" && doc.BlockRecords.Contains("B2") && !XrefCache.IsXref(doc.BlockRecords["B2"]),
                "hoàn tác BLOCKTOXREF → block B2 thường như cũ");

            // --- g) ACTRECORD / ACTSTOP / ACTPLAY ---
            ScriptCmds.MacroDir = Path.Combine(dir, "thaotac");
            // Cleared so macro files from earlier runs cannot satisfy the checks.
            if (Directory.Exists(ScriptCmds.MacroDir)) Directory.Delete(ScriptCmds.MacroDir, true);
            // Counts lines starting at Y 8000 and ending at X 1000, i.e. those drawn by the
            // recorded LINE.
            Func<int> nLinesA = () => doc.Entities.OfType<Line>().Count(l => Math.Abs(l.StartPoint.Y - 8000) < 1e-6 && Math.Abs(l.EndPoint.X - 1000) < 1e-6);
            Enter("ACTRECORD");
            bool rec1 = ctl.Recording != null;
            Enter("LINE", "0,8000", "1000,8000", "");
            string macOut = Enter("ACTSTOP", "T1");
            string scrT1 = Path.Combine(ScriptCmds.MacroDir, "T1.scr");
            string[] content1 = File.Exists(scrT1) ? File.ReadAllLines(scrT1) : Array.Empty<string>();
            // The script must hold exactly LINE, the start point, the end point and an empty line;
            // the ACTSTOP command and its name are not recorded.
            chk(rec1 && ctl.Recording == null && content1.Length == 4 && content1[0] == "LINE" && content1[1] == "0,8000" && content1[3] == "" && nLinesA() == 1,
                "ACTRECORD … ACTSTOP: T1.scr = " + string.Join(" | ", content1) + " — " + macOut);
            string outPl = Enter("ACTPLAY", "T1");
            chk(nLinesA() == 2, "ACTPLAY T1 → thêm một LINE như đã ghi (" + nLinesA() + ") — " + outPl);
            // ghi với điểm bấm thật (không dùng tọa độ chữ)
            Enter("ACTRECORD");
            // Simulated clicks are recorded with a leading # and coordinates, keeping them apart
            // from typed text.
            ctl.Submit("LINE"); ctl.PointForTest(0, 9000); ctl.PointForTest(500, 9000); ctl.Submit("");
            Enter("ACTSTOP", "T2");
            string[] content2 = File.Exists(Path.Combine(ScriptCmds.MacroDir, "T2.scr")) ? File.ReadAllLines(Path.Combine(ScriptCmds.MacroDir, "T2.scr")) : Array.Empty<string>();
            chk(content2.Length == 4 && content2[1] == "#0,9000" && content2[2] == "#500,9000",
                "điểm bấm ghi #x,y: " + string.Join(" | ", content2));

            // --- h) TINSERT ---
            var blkI = new BlockRecord("B3");
            // Block B3 is a 200 × 200 square.
            foreach (double[] s in new[] { new[] { 0.0, 0, 200, 0 }, new[] { 200.0, 0, 200, 200 }, new[] { 200.0, 200, 0, 200 }, new[] { 0.0, 200, 0, 0 } })
                blkI.Entities.Add(new Line(new XYZ(s[0], s[1], 0), new XYZ(s[2], s[3], 0)));
            doc.BlockRecords.Add(blkI);
            TextStyle tsI = ed.NewTextStyle(); TableStyle stI = TableGen.EnsureStyle(doc, tsI);
            // 3 × 3 table at (20000,0) with 1000-wide columns; the middle cell is left empty for
            // TINSERT.
            TableEntity tbl = TableGen.Create(doc, stI, new XYZ(20000, 0, 0),
                new[,] { { "a", "b", "c" }, { "d", "", "f" }, { "g", "h", "i" } }, new double[] { 1000, 1000, 1000 }, 100, 400, false, false, tsI, null);
            ed.AddEntities(new List<Entity> { tbl }, "bảng");
            // Rows run downward from 0, so row 1 spans rBot..rTop; X 21500 falls 1500 into the
            // table, inside the middle column.
            double rTop = -tbl.Rows[0].Height, rBot = rTop - tbl.Rows[1].Height;
            string outI = Enter("TINSERT", "21500," + ((rTop + rBot) / 2).ToString(), "B3", "A"); // mặc định: giữa theo cả hai trục
            var bc = TableGen.BlockContent(tbl.Rows[1].Cells[1]);
            Insert wrap = tbl.Block.Entities.OfType<Insert>().FirstOrDefault(x => x.Block != null && x.Block.Name == "B3");
            double wx = wrap?.InsertPoint.X ?? 0, wy = wrap?.InsertPoint.Y ?? 0, wsz = wrap == null ? 0 : 200 * wrap.XScale;
            // The wrapping insert lives in the table's own block: its horizontal centre must be
            // 1500, it must fit within row 1, and its scaled size, 200 × XScale, must exceed 50.
            chk(bc != null && bc.Block.Name == "B3" && wrap != null && Math.Abs(wx + wsz / 2 - 1500) < 1e-6
                && wy >= rBot - 1e-6 && wy + wsz <= rTop + 1e-6 && wsz > 50,
                "TINSERT: ô (2,2) chứa block B3, bản chèn trong block bảng giữa ô theo ngang, trong hàng (cỡ " + Math.Round(wsz, 2) + ") — " + outI);
            ed.Undo();
            chk(TableGen.BlockContent(tbl.Rows[1].Cells[1]) == null && !tbl.Block.Entities.OfType<Insert>().Any(),
                "hoàn tác TINSERT");

            // --- i) SUPERHATCH ---
            ed.Redo();
            var blkT = new BlockRecord("TILE");
            foreach (double[] s in new[]{ new[] { 0.0, 0, 100, 0 }, new[] { 100.0, 0, 100, 100 }, new[] { 100.0, 100, 0, 100 }, new[] { 0.0, 100, 0, 0 }, new[] { 0.0, 0, 100, 100 } })
                blkT.Entities.Add(new Line(new XYZ(s[0], s[1], 0), new XYZ(s[2], s[3], 0)));
            doc.BlockRecords.Add(blkT);
            var lw = new LwPolyline { IsClosed = true };
            foreach (XY v in new[] { new XY(30000, 0), new XY(30450, 0), new XY(30450, 450), new XY(30000, 450) })
                lw.Vertices.Add(new LwPolyline.Vertex(v));
            var circ2 = new Circle { Center = new XYZ(35000, 0, 0), Radius = 300 };
            ed.AddEntities(new List<Entity> { lw, circ2 }, "biên");
            // The pick (30000,200) lies on the left edge of a 450 square; with 100 tiles, 4.5
            // rounds up to 5 per side, giving 25 tiles clipped to a 4-vertex boundary.
            string outS = Enter("SUPERHATCH", "TILE", "1", "0", "S", "30000,200"); // đa tuyến
            var bkS = doc.BlockRecords.Contains("SUPERHATCH1") ? doc.BlockRecords["SUPERHATCH1"] : null;
            var ihS = doc.Entities.OfType<Insert>().FirstOrDefault(x => x.Block != null && x.Block.Name == "SUPERHATCH1");
            double[] shp = ihS == null ? null : XClip.WorldPolygon(ihS);
            chk(bkS != null && bkS.Entities.OfType<Insert>().Count() == 25 && ihS != null && shp != null && shp.Length / 2 == 4,
                "SUPERHATCH theo đa tuyến 450 × 450, ô 100: 25 ô, cắt theo biên 4 đỉnh — " + outS);
            // điểm trong đường tròn (không bắt điểm): tâm (35000,0) bán kính 300
            string outS2 = Enter("SUPERHATCH", "TILE", "1", "0", "35000,0");
            // A point at the centre of the R300 circle, 600 across, gives 6 × 6 = 36 tiles, and
            // every clip vertex must lie on radius 300.
            var bkS2 = doc.BlockRecords.Contains("SUPERHATCH2") ? doc.BlockRecords["SUPERHATCH2"] : null;
            var ihS2 = doc.Entities.OfType<Insert>().FirstOrDefault(x => x.Block != null && x.Block.Name == "SUPERHATCH2");
            double[] swp2 = ihS2 == null ? null : XClip.WorldPolygon(ihS2);
            // mọi điểm viền cắt ở đúng biên đường tròn (bán kính 300); 36 ô
            bool stS = swp2 != null && Enumerable.Range(0, swp2.Length / 2).All(q => Math.Abs(Math.Sqrt((swp2[2 * q] - 35000) * (swp2[2 * q] - 35000) + swp2[2 * q + 1] * swp2[2 * q + 1]) - 300) < 1e-6);
            chk(bkS2 != null && bkS2.Entities.OfType<Insert>().Count() == 36 && stS,
                "SUPERHATCH điểm trong đường tròn R300: " + (bkS2 == null ? 0 : bkS2.Entities.OfType<Insert>().Count()) + " ô, biên trên đường tròn — " + outS2);
            // Only SUPERHATCH2 is undone; SUPERHATCH1 stays for the save test.
            ed.Undo();
            chk(!doc.BlockRecords.Contains("SUPERHATCH2") && !doc.Entities.OfType<Insert>().Any(x => x.Block != null && x.Block.Name == "SUPERHATCH2"), "hoàn tác SUPERHATCH");

            // --- j) LƯU → MỞ LẠI: hết trống ---
            string sav = Path.Combine(dir, "acad9test.dwg");
            // The reopened drawing must still hold the B3 cell content, SUPERHATCH1 with its clip,
            // the SOLID count seen after TRACE, and a 3D polyline.
            DalmerixCad.Save(doc, sav);
            CadDocument doc2 = DalmerixCad.Open(sav);
            var tb2 = doc2.Entities.OfType<TableEntity>().FirstOrDefault();
            var c2 = tb2 != null && tb2.Rows.Count >= 2 ? TableGen.BlockContent(tb2.Rows[1].Cells[1]) : null;
            chk(c2 != null && c2.Block.Name == "B3", "lưu → mở lại: ô bảng vẫn chứa block B3 (ACadSharp vá 63)");
            chk(doc2.BlockRecords.Contains("SUPERHATCH1") && doc2.Entities.OfType<Insert>().Any(x => x.Block != null && x.Block.Name == "SUPERHATCH1" && XClip.FilterOf(x) != null),
                "lưu → mở lại: SUPERHATCH1 + vùng cắt");
            chk(doc2.Entities.OfType<Solid>().Count() == sol0.Count && doc2.Entities.OfType<Polyline3D>().Any(),
                "lưu → mở lại: SOLID + đa tuyến 3D đủ");
        }
        catch (Exception ex) { chk(false, "ngoại lệ: " + ex); }
        finally { ScriptCmds.MacroDir = saveMacro; ScriptCmds.BlockToXrefDir = saveBx; }
        log.AppendLine("acad9test: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        // Written as UTF-8 with a byte-order mark.
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new System.Text.UTF8Encoding(true));
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }
}
