/*
 * Runs a headless self-test of team working, phases, design options and model groups, and writes
 * one pass or fail line per check to the log. The public Run clears a scratch folder and calls
 * parts A, B, C, D and E in that order. Part D is skipped when no drawing path names an existing
 * file. Each part builds or opens documents and wraps them in editors whose AfterStep callback is
 * KtLinkAuto.Run. It drives commands by submitting text tokens to an EditController, then checks
 * the document, the central file or the scene display state. The remembered team user,
 * KtTeam.NoBorrow and three ScriptCmds hooks are global, so they are restored or cleared in a
 * finally block.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;
using SkiaSharp;

// Kiểm thử nhóm làm việc / giai đoạn / phương án + nhóm mô hình:
//   A. nhóm + yêu cầu mượn + DONGBO (hatch giữ liên kết biên trên trung tâm, Layout mới,
//      bản lưu/khôi phục);
//   E. DONGBO đổi tên / xóa Layout, xung đột;
//   B. giai đoạn / phương án + ẩn nhóm (2D + Layout + bảng + IFC/xuất 3D, lưu trong tệp,
//      hoàn tác);
//   C. nhóm mô hình / chi tiết;
//   D. giám sát tệp liên kết, bảng thống kê + mặt cắt có mô hình liên kết.
namespace Dalmerix.Studio
{
    static class HeadlessTeam2
    {
        /// <summary>
        /// Invariant culture keeps coordinate tokens and logged numbers using a dot as the decimal
        /// separator on any machine locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Formats with at most two decimals and no trailing zeros. For example, 1234.567 becomes
        /// "1234.57" and 500.0 becomes "500"; part C builds point tokens such as "x,y" this way.
        /// </summary>
        static string F(double v) => v.ToString("0.##", CI);

        /// <summary>
        /// Returns the entity with handle h only if it exists, is an Entity still attached to a
        /// document and is of type T; otherwise returns null. The team checks depend on this to
        /// find the same line, polyline or hatch in a central file or copy reopened from disk, by
        /// the handles recorded in the first document.
        /// </summary>
        static T ByH<T>(CadDocument d, ulong h) where T : class
            => d.TryGetCadObject<CadObject>(h, out var o) && o is Entity en && en.Document != null ? o as T : null;
        /// <summary>
        /// Each editor gets a scene built from the document and a tag string. KtLinkAuto.Run is set
        /// as its AfterStep callback, so the checks see whatever that callback does after each edit
        /// step.
        /// </summary>
        static CadEditor Ed(CadDocument d, string t)
            => new CadEditor(d, CadScene.From(d, t)) { AfterStep = KtLinkAuto.Run };

        static void Mv(CadEditor ed, IEnumerable<Entity> es, double dx, double dy)
        {
            // Begin/End brackets the move so it is one named step; the finally makes End run even
            // if Move throws, so later steps do not nest inside an open one. The Rejected counter
            // checks count a blocked move as a single rejection.
            ed.Begin("Dời");
            try { ed.Move(es.ToList(), dx, dy); } finally { ed.End(); }
        }
        static EditController Ctl(CadEditor ed)
        {
            // A fixed 1600 × 1000 view fitted to a fixed region is used, so command results do not
            // depend on any window size.
            var ctl = new EditController();
            var vx = new ViewXf { W = 1600, H = 1000 };
            vx.Fit(-2000, -2000, 12000, 8000);
            ctl.Attach(ed, vx);
            return ctl;
        }
        static string Run(EditController c, params string[] toks)
        {
            // Tokens are submitted in order as if typed, and an empty token acts like pressing
            // Enter at a prompt.
            foreach (var t in toks) c.Submit(t);
            // The message is read before any Escape, so the returned text is the command's own.
            // Null becomes "" so callers can call Contains on it.
            var m = c.Message ?? "";
            // If the command is still waiting for input, Escape is sent, and a second time if
            // needed. A half-finished command then cannot consume the tokens of the next check.
            if (!c.IsIdle) { c.Escape(); if (!c.IsIdle) c.Escape(); }
            return m;
        }
        static string Sel(EditController c, CadEditor ed, IEnumerable<Entity> es, params string[] toks)
        {
            // The selection is replaced, not extended, so commands that act on the selection see
            // exactly the given entities.
            ed.Selection.Clear();
            foreach (var e in es) ed.Selection.Add(e);
            return Run(c, toks);
        }
        static byte Mode(CadEditor ed, Entity e)
            => ed.ModelCs.Scene.ObjMode != null && ed.ModelCs.Scene.ObjMode.TryGetValue(e, out var m) ? m : (byte)0;
        /// <summary>
        /// Keeps only the string values of the entity's extended data under the given application
        /// name, in their stored order.
        /// </summary>
        static List<string> Tag(Entity e, string app) => Kx.Values(e, app).OfType<string>().ToList();

        static int Dangling(CadDocument d)
            => PurgeOps.Audit(d, out _).Count(f => f.What.Contains("XDATA") && f.What.Contains("handle"));

        static void Add(CadEditor ed, params Entity[] es)
        {
            // All given entities are added in one step labelled "thêm", in the same Begin/End
            // pattern as Mv.
            ed.Begin("Thêm");
            try { ed.AddEntities(es.ToList(), "thêm"); } finally { ed.End(); }
        }

        // ==================================================================
        public static int Run(string dir, string dwg, StringBuilder log)
        {
            Directory.CreateDirectory(dir);
            int bad = 0;
            // Logs each check with a pass or fail prefix and counts failures in bad, which decides
            // the exit code.
            Action<bool, string> Ok = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
            var td = Path.Combine(dir, "nhom2");
            // Any leftover scratch folder from an earlier run is deleted first. A failed delete is
            // ignored, so a locked file does not stop the run; the folder is then recreated empty.
            try { if (Directory.Exists(td)) Directory.Delete(td, true); } catch { }
            Directory.CreateDirectory(td);

            // The team user setting and NoBorrow flag are saved so the finally block can restore
            // them whatever the parts change.
            var sv = TorvoLia.UiMem.Get("team_user");
            var nb = KtTeam.NoBorrow;
            try
            {
                PartA(td, log, Ok);
                PartB(log, Ok);
                PartC(dwg, log, Ok);
                // Part D needs a real drawing to copy as a linked file; without one, only a note
                // is logged.
                if (!string.IsNullOrEmpty(dwg) && File.Exists(dwg)) PartD(td, dwg, log, Ok);
                else log.AppendLine("  (bỏ phần D: không có bản vẽ)");
                // Part E runs last in its own scratch files, separate from the central file of
                // part A.
                PartE(td, log, Ok);
            }
            catch (Exception ex) { Ok(false, "ngoại lệ: " + ex); }
            finally
            {
                // Global state is put back so later code in the same process is not affected. The
                // three script hooks are cleared outright.
                KtTeam.NoBorrow = nb;
                TorvoLia.UiMem.Set("team_user", sv ?? "");
                ScriptCmds.DocPathHook = null;
                ScriptCmds.TeamReloadHook = null;
                ScriptCmds.TeamOpenHook = null;
            }
            log.AppendLine("team2test: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
            // Returns 1 when any check failed, else 0, for use as a process exit code.
            return bad != 0 ? 1 : 0;
        }

        // ---------------------------------------------------------- A. nhóm làm việc + mượn
        static void PartA(string td, StringBuilder log, Action<bool, string> Ok)
        {
            log.AppendLine("== A. nhóm làm việc, yêu cầu mượn, DONGBO giữ hatch + Layout mới, bản lưu / khôi phục");
            var doc = DalmerixCad.NewDocument();
            var ed = Ed(doc, "nhom2");

            // 10 đường cách nhau 1 m + đa tuyến + hatch gắn đa tuyến
            var ms = new List<Line>();
            for (int i = 0; i < 10; i++)
                ms.Add(new Line { StartPoint = new XYZ(i * 1000, 0, 0), EndPoint = new XYZ(i * 1000, 3000, 0) });
            // A closed 2000 × 1000 rectangle from (0,5000) to (2000,6000). It serves as the hatch
            // boundary whose association must survive synchronising.
            var plA = new LwPolyline { IsClosed = true };
            foreach (var v in new[] { new XY(0, 5000), new XY(2000, 5000), new XY(2000, 6000), new XY(0, 6000) })
                plA.Vertices.Add(new LwPolyline.Vertex(v));
            Add(ed, ms.Cast<Entity>().Concat(new Entity[] { plA }).ToArray());
            var haA = new Hatch { IsSolid = true, Pattern = HatchPattern.Solid };
            var bp = new Hatch.BoundaryPath();
            var hp = new Hatch.BoundaryPath.Polyline { IsClosed = true };
            // The hatch boundary copies the polyline's vertices with z set to 0.
            foreach (var v in plA.Vertices) hp.Vertices.Add(new XYZ(v.Location.X, v.Location.Y, 0));
            bp.Edges.Add(hp); haA.Paths.Add(bp);
            Add(ed, haA);
            // After the hatch is added, it is linked in both directions: the boundary path lists
            // the polyline and the polyline lists the hatch as a reactor. The check after the
            // second sync tests both sides on the central file.
            bp.Entities = new List<Entity> { plA };
            haA.IsAssociative = true;
            plA.AddReactor(haA);
            // Handles are kept because every later document is opened from a file, and objects are
            // found again with ByH.
            var lineHs = ms.Select(l => l.Handle).ToArray();
            ulong plH = plA.Handle, haH = haA.Handle;
            var c = Ctl(ed);
            var none = Run(c, "NHOMLV", "N", "Ket cau");
            var some = Sel(c, ed, ms.Skip(5), "NHOMLV", "D", "Ket cau");
            Ok(KtModelVis.Worksets(KcCad.Load(doc, null)).Any(w => w.Name == "Ket cau") && ms.Skip(5).All(l => KtModelVis.WsOf(doc, l) == "Ket cau") && KtModelVis.WsOf(doc, ms[0]) == "Chung",
                "NHOMLV N + D: nhóm \"Ket cau\" có 5 đường, còn lại nhóm Chung — " + none + " | " + some);

            // tạo trung tâm rồi bản sao (An)
            var tt = Path.Combine(td, "DA_TrungTam.dwg");
            var san = Path.Combine(td, "DA_An.dwg");
            var sbi = Path.Combine(td, "DA_Binh.dwg");
            // TTTAO makes the central file owned by the first user. The same document is then
            // saved as that user's local copy, and TTBANSAO writes a second user's copy from the
            // central file.
            Run(c, "TTTAO", tt, "An");
            DalmerixCad.Save(doc, san);
            Run(c, "TTBANSAO", tt, "Binh", sbi);
            var docA = DalmerixCad.Open(san);
            var docB = DalmerixCad.Open(sbi);
            var edA = Ed(docA, "An");
            var edB = Ed(docB, "Binh");
            var cA = Ctl(edA);
            var cB = Ctl(edB);

            // An GIỮ nhóm "Ket cau"
            var giu = Run(cA, "NHOMLV", "G", "Ket cau");
            Ok(KtTeam.ReadWsOwners(tt).TryGetValue("Ket cau", out var owner) && owner == "An", "An GIỮ nhóm \"Ket cau\" — " + giu);

            // Bình dời đường thuộc nhóm An → bị trả lại y nguyên
            int rj0 = edB.Rejected;
            var byA = ByH<Line>(docB, lineHs[6]);
            Mv(edB, new[] { byA }, 0, 50);
            Ok(edB.Rejected == rj0 + 1 && System.Math.Abs(byA.StartPoint.Y) < 1e-9 && (edB.AutoNote ?? "").Contains("Ket cau")
               && KtTeam.LastRejected.Any(q => q.Key == "WS:Ket cau" && q.Value == "An"),
               "Bình dời đường thuộc nhóm An đang giữ → trả lại — " + edB.AutoNote);
            // đường nhóm Chung (không ai giữ) → được dời
            int rj1 = edB.Rejected;
            Mv(edB, new[] { ByH<Line>(docB, lineHs[1]) }, 0, 40);
            Ok(edB.Rejected == rj1, "Bình dời đường nhóm Chung (không ai giữ) được");

            // yêu cầu mượn: Bình xin nhóm "Ket cau" của An (xung đột WS), kèm ghi chú vào lý do
            var ins = Run(cB, "TTXINMUON", "", "xin sua ket cau");
            var reqs = KtTeam.ReadRequests(tt);
            Ok(reqs.Count == 1 && reqs[0].From == "Binh" && reqs[0].To == "An" && reqs[0].Items.Contains("WS:Ket cau") && reqs[0].State == "mo"
               && KtTeam.Notices(tt, "An", false).Any(n => n.Contains("chờ anh cấp")),
               "TTXINMUON (Enter = mục vừa bị trả lại): yêu cầu Bình → An, An có thông báo — " + ins);

            // An cấp khi còn sửa CHƯA đồng bộ trong nhóm → không cho
            Mv(edA, new[] { ByH<Line>(docA, lineHs[7]) }, 0, 70);
            var cap1 = Run(cA, "TTYEUCAU", "C");
            Ok(KtTeam.ReadRequests(tt)[0].State == "mo" && cap1.Contains("DONGBO"), "An cấp khi còn sửa chưa đồng bộ trong nhóm → chưa cấp (phải DONGBO trước) — " + cap1);

            // An DONGBO: tệp sao bản vẽ của trung tâm cũ, trả quyền giữ nhóm
            var syA = ScriptCmds.TeamSync(edA, san, false);
            var vers = KtTeam.Backups(tt);
            Ok(syA.Error == null && vers.Count == 1 && vers[0].Key == 0 && !KtTeam.ReadWsOwners(tt).ContainsKey("Ket cau"),
               "An DONGBO: bản lưu v0 của trung tâm cũ, trả quyền giữ nhóm" + (syA.Error != null ? " — " + syA.Error : ""));

            // An CẤP → Bình giữ nhóm, Bình được báo
            var cap2 = Run(Ctl(Ed(DalmerixCad.Open(san), "An1")), "TTYEUCAU", "C");
            var noticeB = KtTeam.Notices(tt, "Binh", true);
            Ok(KtTeam.ReadRequests(tt)[0].State == "cap" && KtTeam.ReadWsOwners(tt).TryGetValue("Ket cau", out var own2) && own2 == "Binh" && noticeB.Any(n => n.Contains("đã cấp")),
               "An CẤP sau đồng bộ → Bình giữ nhóm, Bình được báo: " + string.Join(" | ", noticeB) + " — " + cap2);
            // Bình dời đường thuộc nhóm Ket cau → không bị trả
            int rj2 = edB.Rejected;
            Mv(edB, new[] { ByH<Line>(docB, lineHs[6]) }, 0, 50);
            Ok(edB.Rejected == rj2, "Bình sửa được đường thuộc nhóm vừa được cấp");

            // Layout mới của Bình + hatch/đa tuyến liên kết → DONGBO
            var plB = ByH<LwPolyline>(docB, plH);
            var haB = ByH<Hatch>(docB, haH);
            // The polyline and its hatch move together 500 in x, so the central file should show
            // the boundary vertex at x 500.
            Mv(edB, new Entity[] { plB, haB }, 500, 0);
            // A new layout with one paper-space line from (10,10) to (100,10). The space is
            // switched back to model space before syncing.
            var layB = LayoutOps.New(edB, "KT-NHOM", null);
            edB.SetSpace(layB.AssociatedBlock);
            var linLay = new Line { StartPoint = new XYZ(10, 10, 0), EndPoint = new XYZ(100, 10, 0) };
            Add(edB, linLay);
            edB.SetSpace(docB.ModelSpace);
            var syB = ScriptCmds.TeamSync(edB, sbi, false);

            var docM = DalmerixCad.Open(tt);
            var haM = ByH<Hatch>(docM, haH);
            var plM = ByH<LwPolyline>(docM, plH);
            var layM = LayoutOps.ByName(docM, "KT-NHOM");
            // The association holds only if every part matches: the hatch is associative, has one
            // path, and its single boundary entity is the polyline with the same handle. The
            // polyline's reactors must also list the hatch.
            bool linked = haM != null && plM != null && haM.IsAssociative && haM.Paths.Count == 1 && haM.Paths[0].Entities.Count == 1 && haM.Paths[0].Entities[0] == plM && plM.Reactors.Contains(haM);
            Ok(syB.Error == null && linked && System.Math.Abs(plM.Vertices[0].Location.X - 500) < 1e-9 && syB.HatchLinks >= 1,
               "Bình DONGBO: hatch giữ LIÊN KẾT biên trên trung tâm (biên = đa tuyến " + plH.ToString("X") + ", reactor) — " + syB.HatchLinks + " hatch" + (syB.Error != null ? " — LỖI " + syB.Error : ""));
            // A layout's viewport count includes the paper viewport, so at least 2 means at least
            // one model view came across along with the sheet.
            int vpN = layM != null ? layM.AssociatedBlock.Entities.OfType<Viewport>().Count() : 0;
            Ok(layM != null && syB.NewLayouts == 1 && vpN >= 2 && layM.AssociatedBlock.Entities.OfType<Line>().Any(l => System.Math.Abs(l.EndPoint.X - 100) < 1e-9) && System.Math.Abs(layM.PaperWidth - layB.PaperWidth) < 1e-6,
               "Layout mới của Bình có trên trung tâm: " + (layM != null ? layM.Name + " " + F(layM.PaperWidth) + " × " + F(layM.PaperHeight) + ", " + vpN + " khung nhìn (gồm khung giấy), đường giấy" : "KHÔNG") + " — " + string.Join("; ", syB.Notes));
            // No audit finding may mention hatches or boundaries, and no dangling extended-data
            // handle may remain.
            var auTt = PurgeOps.Audit(docM, out _);
            Ok(!auTt.Any(f => f.What.Contains("Hatch") || f.What.Contains("biên")) && Dangling(docM) == 0,
               "trung tâm: AUDIT không lỗi hatch / XDATA treo (" + auTt.Count + " mục)");

            // bản lưu trung tâm: phiên bản 0 và 1
            var backs = KtTeam.Backups(tt);
            Ok(backs.Select(b => b.Key).SequenceEqual(new[] { 0, 1 }), "bản lưu trung tâm: " + string.Join(", ", backs.Select(b => "v" + b.Key)));

            // Bình sửa tiếp, An KHÔI PHỤC bản 1 → DONGBO của Bình bị chặn
            var docB2 = DalmerixCad.Open(sbi);
            var edB2 = Ed(docB2, "Binh2");
            Mv(edB2, new[] { ByH<Line>(docB2, lineHs[2]) }, 0, 30);
            var cAr = Ctl(Ed(DalmerixCad.Open(san), "An2"));
            // Restoring backup 1 brings back the central drawing from before the second sync, so
            // the new layout disappears. With backups 0 and 1 and current version 2, the check
            // wants version 2 archived as backup 2 and the current version raised to 3. The last
            // log note must also start with the restore marker.
            var kp = Run(cAr, "TTKHOIPHUC", "1", "K", "C");
            var docR = DalmerixCad.Open(tt);
            int verR = KtTeam.CentralVersion(tt);
            Ok(LayoutOps.ByName(docR, "KT-NHOM") == null && verR == 3 && KtTeam.Backups(tt).Any(b => b.Key == 2)
               && KtTeam.ReadLog(tt).Last().Note.StartsWith("#KHOIPHUC "),
               "TTKHOIPHUC về bản 1: trung tâm không còn Layout của Bình (bản 2 vào bản lưu), phiên bản " + verR + " — " + kp);
            // A copy edited before the restore must not sync. The error must mention the restore,
            // and the central version must stay 3.
            var syR = ScriptCmds.TeamSync(edB2, sbi, false);
            Ok(syR.Error != null && syR.Error.Contains("KHÔI PHỤC") && KtTeam.CentralVersion(tt) == 3,
               "bản sao Bình làm trước khi khôi phục → DONGBO bị chặn: " + syR.Error);
            // TTXEM sau khôi phục
            Run(cAr, "TTXEM");
            // TTXEM leaves its text in LastReport instead of Message, so the report is read from
            // there.
            var xemR = cAr.LastReport ?? "";
            Ok(xemR.Contains("Tệp trung tâm"), "TTXEM chạy sau khôi phục");
        }

        // ---------------------------------------------------------- E. Layout DỜI/ĐỔI TÊN khi DONGBO
        static void PartE(string td, StringBuilder log, Action<bool, string> Ok)
        {
            log.AppendLine("== E. DONGBO đổi tên / xóa Layout (bản sao → trung tâm, xung đột)");
            var doc = DalmerixCad.NewDocument();
            var ed = Ed(doc, "lo");
            var c = Ctl(ed);
            // One model line and three layouts TO-01 to TO-03 form the base state shared by both
            // copies.
            Add(ed, new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(5000, 0, 0) });
            foreach (var nm in new[] { "TO-01", "TO-02", "TO-03" }) LayoutOps.New(ed, nm, null);
            var tt = Path.Combine(td, "LO_TrungTam.dwg");
            var sa = Path.Combine(td, "LO_An.dwg");
            var sb = Path.Combine(td, "LO_Binh.dwg");
            Run(c, "TTTAO", tt, "An");
            // Both copies are taken at the same moment, so each holds the same base list of
            // layouts.
            DalmerixCad.Save(doc, sa);                       // An chép ở lúc còn TO-01/02/03
            Run(c, "TTBANSAO", tt, "Binh", sb);           // Bình chép ở cùng lúc
            // (các handle Layout lấy từ bản trung tâm, cho DONGBO đối chiếu)
            var docM = DalmerixCad.Open(tt);
            var h01 = LayoutOps.ByName(docM, "TO-01")!.Handle;
            var h03 = LayoutOps.ByName(docM, "TO-03")!.Handle;

            // An: đổi TO-01 → KT-01, xóa TO-02, vẽ đường vào TO-03; DONGBO
            var docA = DalmerixCad.Open(sa);
            var edA = Ed(docA, "LoAn");
            // A copy must record the full base list of paper layouts. The sync compares against it
            // to tell renamed and deleted layouts from new ones.
            Ok(KtTeam.BaseLayouts(docA).Count == LayoutOps.Paper(docA).Count(), "bản sao ghi danh sách Layout gốc (" + KtTeam.BaseLayouts(docA).Count + " Layout)");
            // Rename and Delete return null on success, and the check requires null for both.
            var e1 = LayoutOps.Rename(edA, LayoutOps.ByName(docA, "TO-01")!, "KT-01");
            var e2 = LayoutOps.Delete(edA, LayoutOps.ByName(docA, "TO-02")!);
            var lyA3 = LayoutOps.ByName(docA, "TO-03")!;
            edA.SetSpace(lyA3.AssociatedBlock);
            Add(edA, new Line { StartPoint = new XYZ(20, 20, 0), EndPoint = new XYZ(200, 20, 0) });
            edA.SetSpace(docA.ModelSpace);
            var syA = ScriptCmds.TeamSync(edA, sa, false);
            var docAa = DalmerixCad.Open(tt);
            var lyT = LayoutOps.ByName(docAa, "KT-01");
            // The central layout now named KT-01 must keep TO-01's handle, TO-01 and TO-02 must be
            // gone, and the sync must count one rename and one delete. TO-03 must gain the paper
            // line ending at x 200.
            Ok(e1 == null && e2 == null && syA.Error == null
               && lyT != null && lyT.Handle == h01 && LayoutOps.ByName(docAa, "TO-01") == null && LayoutOps.ByName(docAa, "TO-02") == null
               && syA.LayoutsRenamed == 1 && syA.LayoutsDeleted == 1
               && LayoutOps.ByName(docAa, "TO-03")!.AssociatedBlock.Entities.OfType<Line>().Any(l => System.Math.Abs(l.EndPoint.X - 200) < 1e-9),
               "An DONGBO: trung tâm đổi tên TO-01 → KT-01 (cùng Layout), xóa TO-02, đường mới trên TO-03 — " + string.Join("; ", syA.Notes) + (syA.Error != null ? " LỖI " + syA.Error : ""));

            // Bình: đổi TO-01 → KC-01 (không hay biết An đổi thành KT-01), vẽ đường vào KC-01, xóa TO-03
            var docB = DalmerixCad.Open(sb);
            var edB = Ed(docB, "LoBinh");
            // The second copy still has the base layouts. It renames the same layout to a
            // different name, draws in it, then deletes TO-03, which the central file has since
            // changed.
            LayoutOps.Rename(edB, LayoutOps.ByName(docB, "TO-01")!, "KC-01");
            var lyBk = LayoutOps.ByName(docB, "KC-01")!;
            edB.SetSpace(lyBk.AssociatedBlock);
            Add(edB, new Line { StartPoint = new XYZ(30, 30, 0), EndPoint = new XYZ(300, 30, 0) });
            edB.SetSpace(docB.ModelSpace);
            LayoutOps.Delete(edB, LayoutOps.ByName(docB, "TO-03")!);       // Bình xóa TO-03 (trung tâm đang giữ đường của An)
            var syB = ScriptCmds.TeamSync(edB, sb, false);
            // xung đột: trung tâm giữ tên KT-01 và TO-03 của An
            var docBb = DalmerixCad.Open(tt);
            var lyK = LayoutOps.ByName(docBb, "KT-01");
            var lyK3 = LayoutOps.ByName(docBb, "TO-03");
            // Both changes must become conflicts resolved in the central file's favour: exactly
            // two conflicts starting with "Layout", no delete counted, and the name KT-01 kept.
            // TO-03 stays with its handle, the first user's line and at least two viewports. The
            // second user's line ending at x 300 still lands in KT-01, matched by handle rather
            // than name.
            Ok(syB.Error == null && lyK != null && LayoutOps.ByName(docBb, "KC-01") == null
               && lyK3 != null && lyK3.Handle == h03 && syB.LayoutsDeleted == 0 && syB.Conflicts.Count(q => q.StartsWith("Layout")) == 2
               && lyK3.AssociatedBlock.Entities.OfType<Line>().Any(l => System.Math.Abs(l.EndPoint.X - 200) < 1e-9) && lyK3.AssociatedBlock.Entities.OfType<Viewport>().Count() >= 2
               && lyK.AssociatedBlock.Entities.OfType<Line>().Any(l => System.Math.Abs(l.EndPoint.X - 300) < 1e-9),
               "Bình DONGBO (giữ bản trung tâm): 2 xung đột Layout — tên KT-01 của An giữ, TO-03 có đường của An giữ, đường Bình vẽ trên KC-01 vào KT-01 — " + string.Join(" | ", syB.Conflicts) + (syB.Error != null ? " LỖI " + syB.Error : ""));
            // An xóa Layout *Paper_Space trên bản sao → DONGBO xóa trên trung tâm
            var docAn2 = DalmerixCad.Open(sa); var edAn2 = Ed(docAn2, "LoAn2");
            // The layout whose block is named *Paper_Space is found case-insensitively. If there
            // is none, the name is logged as "-" and the non-null delete result makes the check
            // fail.
            var loAn2 = LayoutOps.Paper(docAn2).FirstOrDefault(l => string.Equals(l.AssociatedBlock.Name, "*Paper_Space", StringComparison.OrdinalIgnoreCase));
            var laynAn2 = loAn2 != null ? loAn2.Name : "-";
            var e3 = loAn2 != null ? LayoutOps.Delete(edAn2, loAn2) : "không có";
            // Names are sorted ordinally on both sides, so the comparison ignores layout order and
            // only checks that the central file ends with the copy's exact set.
            var namesAn = LayoutOps.Paper(docAn2).Select(l => l.Name).OrderBy(s => s, StringComparer.Ordinal).ToList();
            var syAn = ScriptCmds.TeamSync(edAn2, sa, false);
            var docAn3 = DalmerixCad.Open(tt);
            var namesTt = LayoutOps.Paper(docAn3).Select(l => l.Name).OrderBy(s => s, StringComparer.Ordinal).ToList();
            Ok(e3 == null && syAn.Error == null && namesTt.SequenceEqual(namesAn) && LayoutOps.ByName(docAn3, laynAn2) == null,
               "An xóa Layout \"" + laynAn2 + "\" (giữ *Paper_Space) → trung tâm: " + string.Join(", ", namesTt) + " = bản sao " + string.Join(", ", namesAn) + " — " + string.Join("; ", syAn.Notes) + (syAn.Error != null ? " LỖI " + syAn.Error : ""));

            var auLo = PurgeOps.Audit(docAn3, out _);
            // Renaming and deleting layouts must not leave any extended-data handle pointing to
            // nothing.
            Ok(Dangling(docAn3) == 0, "trung tâm sau xóa / đổi tên Layout: không XDATA treo (" + auLo.Count + " mục AUDIT)");
        }

        // ---------------------------------------------------------- B. giai đoạn + phương án + Layout
        static void PartB(StringBuilder log, Action<bool, string> Ok)
        {
            log.AppendLine("== B. giai đoạn, phương án, ẩn nhóm làm việc");
            var doc = DalmerixCad.NewDocument();
            var ed = Ed(doc, "gd");
            var c = Ctl(ed);

            // đường có sẵn + hình tròn có sẵn
            var L = new List<Line>();
            // Four existing lines and a circle are created before any phase exists. The circle
            // later goes into a design option.
            for (int i = 0; i < 4; i++) L.Add(new Line { StartPoint = new XYZ(i * 1000, 0, 0), EndPoint = new XYZ(i * 1000, 2000, 0) });
            var ow = new Circle { Center = new XYZ(500, 4000, 0), Radius = 300 };
            Add(ed, L.Cast<Entity>().Concat(new Entity[] { ow }).ToArray());

            // tạo giai đoạn → tự chọn mới nhất; hiện trạng là đã có
            var g1 = Run(c, "GIAIDOAN", "C");
            var pha1 = KtModelVis.Phases(KcCad.Load(doc, null));
            Ok(pha1.SequenceEqual(new[] { "Hiện trạng", "Xây mới" }) && L.All(l => Mode(ed, l) == 2), "GIAIDOAN tạo Hiện trạng → Xây mới; đối tượng có sẵn = hiện trạng, nửa tông (lọc Trước + mới) — " + g1);

            // vẽ mới nhận giai đoạn mới chọn
            var nu = new Line { StartPoint = new XYZ(0, 2500, 0), EndPoint = new XYZ(3000, 2500, 0) };
            Add(ed, nu);
            // An entity drawn now must be tagged with the current new phase as the only tag value,
            // and must display normally.
            Ok(Tag(nu, "LORLEFEN_PHASE").FirstOrDefault() == "Xây mới" && Mode(ed, nu) == 0, "vẽ mới nhận giai đoạn Xây mới, hiện bình thường");

            // PHADO đường 1 ở Xây mới → lọc Trước + mới ẩn
            var dd = Sel(c, ed, new[] { L[0] }, "PHADO");
            var tagD = Tag(L[0], "LORLEFEN_PHASE");
            Ok(tagD.Count == 2 && tagD[0] == "Hiện trạng" && tagD[1] == "Xây mới" && Mode(ed, L[0]) == 1, "PHADO: phá dỡ ở Xây mới → lọc Trước + mới ẩn — " + dd);
            // Undo must remove the tag entirely, not only the second value, and redo must bring
            // both values back.
            ed.Undo(); var undone = Tag(L[0], "LORLEFEN_PHASE").Count == 0; ed.Redo();
            Ok(undone && Tag(L[0], "LORLEFEN_PHASE").Count == 2, "hoàn tác / làm lại PHADO");

            // lọc hiển thị: Hiện tất cả → Phá dỡ nét đứt nửa tông
            Run(c, "GIAIDOAN", "L", "1");
            Ok(Mode(ed, L[0]) == 3 && Mode(ed, L[1]) == 2 && Mode(ed, nu) == 0, "lọc Hiện tất cả: phá dỡ = nét đứt nửa tông, hiện trạng nửa tông, mới bình thường");
            // khung nhìn Hiện trạng: đối tượng Xây mới ẩn (tương lai), phá dỡ vẫn hiện
            Run(c, "GIAIDOAN", "X", "Hiện trạng");
            Ok(Mode(ed, nu) == 1 && Mode(ed, L[0]) == 0 && Mode(ed, L[1]) == 0, "khung nhìn Hiện trạng: đối tượng Xây mới ẩn (tương lai), phá dỡ sau này vẫn hiện");
            var filt = KtModelVis.ScheduleFilter(doc);
            Ok(filt != null && !filt(nu) && filt(L[0]), "bảng thống kê theo giai đoạn khung nhìn: bỏ đối tượng tương lai");
            // khung nhìn Xây mới, lọc 4
            Run(c, "GIAIDOAN", "X", "Xây mới");
            Run(c, "GIAIDOAN", "L", "4");

            // Layout "GD-HIENTRANG": khung nhìn riêng giai đoạn Hiện trạng
            var ly = LayoutOps.New(ed, "GD-HIENTRANG", null);
            // The first entry of Viewports is taken as the paper viewport. The other viewport is
            // the model view, which gets its own phase setting.
            var pvp = ly.AssociatedBlock.Viewports.FirstOrDefault();
            var svp = ly.AssociatedBlock.Entities.OfType<Viewport>().FirstOrDefault(x => x != pvp);
            // The command acts in the layout space on the selected viewport, so the space is
            // switched there and back afterwards.
            ed.SetSpace(ly.AssociatedBlock);
            var rsv = svp != null ? Sel(c, ed, new Entity[] { svp }, "GIAIDOAN", "K", "Hiện trạng", "4") : "không có khung nhìn";
            ed.SetSpace(doc.ModelSpace);
            Dictionary<object, byte> byVp = null;
            // ForViewport gives the display modes for that viewport alone. The new line must be
            // hidden there while model space still shows it normally.
            bool pm = svp != null && KtModelVis.ForViewport(svp, ed.ModelCs.Scene, out byVp);
            byte mpVp0 = 0;
            if (byVp != null) byVp.TryGetValue(nu, out mpVp0);
            Ok(pm && mpVp0 == 1 && Mode(ed, nu) == 0 && KtModelVis.ViewOf(svp)!.Phase == "Hiện trạng",
               "GIAIDOAN K: khung nhìn Layout riêng giai đoạn Hiện trạng (đường Xây mới ẩn trong khung nhìn), Mô hình vẫn Xây mới — " + rsv);
            // vẽ Layout có khung nhìn phase
            try
            {
                var pp = Plot.LayoutPages(doc).FirstOrDefault(q => q.Name == "GD-HIENTRANG");
                int dark = 0;
                if (pp != null)
                    using (var bmp = Plot.Raster(ed.ModelCs, pp, new PlotOpts(), 100))
                        for (int yy = 0; yy < bmp.Height; yy++) for (int xx = 0; xx < bmp.Width; xx++)
                            { var p = bmp.GetPixel(xx, yy); if (p.Red < 245 || p.Green < 245 || p.Blue < 245) dark++; }
                Ok(pp != null && dark > 0, "Layout có khung nhìn riêng in được (trang " + (pp != null ? pp.Name : "-") + ", " + dark + " điểm mực)");
            }
            catch (Exception ex) { Ok(false, "vẽ Layout: " + ex.Message); }

            // phương án "Mat tien": PA A, PA B — vẽ mới vào PA A, hình tròn vào PA B
            var s1 = Run(c, "PHUONGAN", "N", "Mat tien", "PA A;PA B");
            var s2 = Sel(c, ed, new[] { ow }, "PHUONGAN", "G", "Mat tien", "PA B");
            var set0 = KtModelVis.OptSets(KcCad.Load(doc, null));
            Ok(set0.Any(s => s.Name == "Mat tien" && s.Primary == "PA A" && s.Opts.Count == 2) && Mode(ed, ow) == 1,
               "PHUONGAN N + G: tròn vào PA B (không phải chính) → ẩn — " + s1 + " | " + s2);
            // chuyển khung nhìn sang PA B
            Run(c, "PHUONGAN", "X", "Mat tien", "PA B");
            Ok(Mode(ed, ow) != 1, "PHUONGAN X xem PA B → tròn hiện");
            // sửa trong PA A: Sửa → PA A → vẽ → khung nhìn hiện PA A
            Run(c, "PHUONGAN", "S", "Mat tien", "PA A");
            var nuA = new Line { StartPoint = new XYZ(0, 5000, 0), EndPoint = new XYZ(1000, 5000, 0) };
            Add(ed, nuA);
            var tgOpt = Tag(nuA, "LORLEFEN_OPT");
            Ok(tgOpt.Count == 2 && tgOpt[0] == "Mat tien" && tgOpt[1] == "PA A" && Mode(ed, ow) == 1 && Mode(ed, nuA) == 0,
               "sửa trong PA A: vẽ mới vào PA A, khung nhìn hiện PA A (tròn PA B ẩn)");
            // An empty option name leaves edit mode, so later drawing is not tagged.
            Run(c, "PHUONGAN", "S", "Mat tien", "");     // thoát
            // PHUONGAN K: chấp nhận PA A → tròn (PA B) bị xóa, PA A thành mô hình chính
            var kk = Run(c, "PHUONGAN", "K", "Mat tien", "C");
            Ok(ow.Document == null && nuA.Document != null && Tag(nuA, "LORLEFEN_OPT").Count == 0 && KtModelVis.OptSets(KcCad.Load(doc, null)).Count == 0,
               "PHUONGAN K chấp nhận PA A: xóa tròn PA B, PA A vào mô hình chính, bộ bỏ — " + kk);

            // nhóm làm việc "Noi that": vẽ → nhóm Noi that; ẩn nhóm → đường ẩn
            Run(c, "NHOMLV", "N", "Noi that");
            Run(c, "NHOMLV", "H", "Noi that");
            var wl1 = new Line { StartPoint = new XYZ(0, 7000, 0), EndPoint = new XYZ(1000, 7000, 0) };
            Add(ed, wl1);
            Run(c, "NHOMLV", "A", "Noi that");
            Ok(KtModelVis.WsOf(doc, wl1) == "Noi that" && Mode(ed, wl1) == 1 && Mode(ed, L[2]) != 1, "NHOMLV H + vẽ → nhóm Noi that; NHOMLV A ẩn nhóm → đường ẩn, nhóm Chung hiện");

            // lọc 3D: IFC/XUAT3D bỏ đối tượng nhóm ẩn
            var m3 = new Model3D();
            // Three dummy 3D items, each with nine zero floats, stand for faces owned by the
            // hidden-group line, a default-group line and the deleted circle. The filter must
            // return 1, remove the hidden line's item and keep the default line's item.
            foreach (var owner in new object[] { wl1, L[2], ow }) m3.Items.Add(new Model3D.Item { P = new float[9], Face = true, Owner = owner });
            int kept = KtModelVis.FilterModel(doc, m3);
            Ok(kept == 1 && !m3.Items.Any(it => it.Owner == wl1) && m3.Items.Any(it => it.Owner == L[2]),
               "IFC / XUAT3D lọc theo khung nhìn: bỏ " + kept + " mục của đường nhóm ẩn, giữ nhóm Chung (cùng quy tắc mặt bằng)");
            // A toggles the group back to visible before the viewport test.
            Run(c, "NHOMLV", "A", "Noi that");    // bật lại

            // khung nhìn Layout riêng: ẩn nhóm Noi that (Mô hình không ẩn)
            var ly2 = LayoutOps.New(ed, "NHOM-KT", null);
            var pvp2 = ly2.AssociatedBlock.Viewports.FirstOrDefault();
            var sv2 = ly2.AssociatedBlock.Entities.OfType<Viewport>().FirstOrDefault(x => x != pvp2);
            ed.SetSpace(ly2.AssociatedBlock);
            // K sets the group hidden only in the selected layout viewport. The viewport map must
            // hide the group line and not the default-group line, while model space still shows
            // the group line.
            var rws = sv2 != null ? Sel(c, ed, new Entity[] { sv2 }, "NHOMLV", "K", "Noi that") : "không có khung nhìn";
            ed.SetSpace(doc.ModelSpace);
            Dictionary<object, byte> byVp2 = null;
            bool pm2 = sv2 != null && KtModelVis.ForViewport(sv2, ed.ModelCs.Scene, out byVp2);
            byte w1vp = 0, b2vp = 0;
            if (byVp2 != null)
            {
                byVp2.TryGetValue(wl1, out w1vp);
                byVp2.TryGetValue(L[2], out b2vp);
            }
            Ok(pm2 && w1vp == 1 && b2vp != 1 && Mode(ed, wl1) == 0, "NHOMLV K: khung nhìn Layout riêng ẩn nhóm Noi that (Mô hình vẫn hiện, nhóm Chung hiện trong khung nhìn) — " + rws);
            // trả về Mô hình
            ed.SetSpace(ly2.AssociatedBlock);
            // "-" drops the viewport's own state, so ViewOf returns null and the viewport follows
            // model space again.
            var rws2 = sv2 != null ? Sel(c, ed, new Entity[] { sv2 }, "NHOMLV", "K", "-") : "";
            ed.SetSpace(doc.ModelSpace);
            Ok(sv2 != null && KtModelVis.ViewOf(sv2) == null, "NHOMLV K \"-\": khung nhìn bỏ trạng thái riêng, theo Mô hình — " + rws2);
            // The group is hidden again in model space, so the saved file has a hidden group for
            // the persistence check.
            Run(c, "NHOMLV", "A", "Noi that");

            // bền vững: lưu → mở lại → thẻ + trạng thái khung nhìn giữ
            var save = Path.Combine(Path.GetTempPath(), "lorlefen_gd_" + Guid.NewGuid().ToString("N") + ".dwg");
            try
            {
                DalmerixCad.Save(doc, save);
                var doc2 = DalmerixCad.Open(save);
                var ed2 = Ed(doc2, "gd2");
                var wl2 = doc2.Entities.OfType<Line>().FirstOrDefault(l => Math.Abs(l.StartPoint.X) < 1e-9 && Math.Abs(l.StartPoint.Y) < 1e-9);
                var a1 = doc2.Entities.OfType<Line>().FirstOrDefault(l => Math.Abs(l.StartPoint.Y - 7000) < 1e-9);
                Ok(wl2 != null && a1 != null && Mode(ed2, wl2) == 1 && Mode(ed2, a1) == 1 && KtModelVis.View(doc2).Filter == "TRUOC_MOI",
                   "lưu → mở lại: thẻ + trạng thái khung nhìn giữ (phá dỡ ẩn, nhóm ẩn)");
            }
            finally { try { File.Delete(save); } catch { } }
        }

        // ---------------------------------------------------------- C. nhóm mô hình
        static void PartC(string dwg, StringBuilder log, Action<bool, string> Ok)
        {
            log.AppendLine("== C. nhóm mô hình");
            var doc = DalmerixCad.NewDocument();
            var ed = Ed(doc, "mg");
            var c = Ctl(ed);
            var l1 = new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(2000, 0, 0) };
            var l2 = new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(0, 1500, 0) };
            var cir = new Circle { Center = new XYZ(500, 500, 0), Radius = 200 };
            Add(ed, l1, l2, cir);
            // T with base point "0,0" makes a group type from the selection. The check wants one
            // instance of three members and a document group named MG_ followed by the instance
            // id.
            var g1 = Sel(c, ed, new Entity[] { l1, l2, cir }, "NHOMMH", "T", "0,0", "Can ho A");
            var m1 = KtModelGroup.All(doc);
            Ok(m1.Count == 1 && m1[0].Members.Count == 3 && m1[0].Type == "Can ho A" && GroupOps.Of(doc) != null && GroupOps.Of(doc)!.ContainsKey("MG_" + m1[0].Id),
               "NHOMMH T: kiểu \"Can ho A\" 3 đối tượng + nhóm AutoCAD — " + g1);
            ed.Selection.Clear();
            // đặt bản 2: dời 10000, xoay 90°
            var g2 = Run(c, "NHOMMH", "D", "Can ho A", "10000,0", "90");
            var m2 = KtModelGroup.All(doc);
            var inst2 = m2.FirstOrDefault(i => Math.Abs(i.X - 10000) < 1e-6);
            var c9 = inst2?.Members.OfType<Circle>().FirstOrDefault();
            Ok(m2.Count == 2 && inst2 != null && inst2.Members.Count == 3 && c9 != null
               && Math.Abs(c9.Center.X - 9500) < 1e-6 && Math.Abs(c9.Center.Y - 500) < 1e-6,
               "NHOMMH D (10000,0) xoay 90°: bản 2 có 3 đối tượng, tròn ở " + (c9 != null ? c9.Center.X.ToString("0.##", CI) + "," + c9.Center.Y.ToString("0.##", CI) : "-") + " (= xoay 90° của 500,500) — " + g2);
            // sửa bản nguồn: dời tròn +300 x, thêm đường
            Mv(ed, new[] { cir }, 300, 0);
            var l3 = new Line { StartPoint = new XYZ(2000, 0, 0), EndPoint = new XYZ(2000, 1500, 0) };
            Add(ed, l3);
            ed.Selection.Clear();
            // A with the point tokens and a closing empty token must leave the source instance,
            // the one holding l1, with four members including the new line.
            var g3 = Run(c, "NHOMMH", "A", "1000,0", "2000,750", "");
            m2 = KtModelGroup.All(doc);
            var inst1 = m2.First(i => i.Members.Contains(l1));
            ed.Selection.Clear();
            // C at a point on the source instance updates the other instance. The moved centre
            // (800,500) turned 90° gives (−500,800), and adding (10000,0) gives (9500,800). The
            // copy must now have four members and keep its MG_ group.
            var g4 = Run(c, "NHOMMH", "C", "1000,0");
            m2 = KtModelGroup.All(doc);
            inst2 = m2.FirstOrDefault(i => Math.Abs(i.X - 10000) < 1e-6);
            c9 = inst2?.Members.OfType<Circle>().FirstOrDefault();
            Ok(inst1.Members.Count == 4 && inst2 != null && inst2.Members.Count == 4 && c9 != null
               && Math.Abs(c9.Center.X - 9500) < 1e-6 && Math.Abs(c9.Center.Y - 800) < 1e-6
               && GroupOps.Of(doc)!.ContainsKey("MG_" + inst2.Id),
               "sửa bản nguồn (dời tròn +300 x, thêm đường) → NHOMMH C: bản 2 có 4 đối tượng, tròn ở " + (c9 != null ? c9.Center.X.ToString("0.##", CI) + "," + c9.Center.Y.ToString("0.##", CI) : "-") + " (theo phép đặt xoay 90°) — " + g3 + " | " + g4);
            // hoàn tác NHOMMH C
            ed.Undo();
            m2 = KtModelGroup.All(doc);
            inst2 = m2.FirstOrDefault(i => Math.Abs(i.X - 10000) < 1e-6);
            c9 = inst2?.Members.OfType<Circle>().FirstOrDefault();
            Ok(inst2 != null && inst2.Members.Count == 3 && c9 != null && Math.Abs(c9.Center.Y - 500) < 1e-6, "hoàn tác NHOMMH C: bản 2 về như trước (" + (inst2?.Members.Count ?? 0) + " đối tượng)");
            // NHOMCT T: nhóm chi tiết, từ chối cấu kiện mô hình (KT_*)
            var lk = new Line { StartPoint = new XYZ(0, -5000, 0), EndPoint = new XYZ(1000, -5000, 0) };
            var th = new TextEntity { Value = "GHI CHU", Height = 250, InsertPoint = new XYZ(0, -4700, 0) };
            var lc = new Line { StartPoint = new XYZ(0, -6000, 0), EndPoint = new XYZ(1000, -6000, 0) };
            Add(ed, lk, th, lc);
            // KT_SOURCE extended data makes this line count as a model component. NHOMCT must
            // refuse a selection containing it, with a message mentioning 2D, and create no detail
            // instance.
            ed.EditProps(new Entity[] { lc }, e => Kx.Set(e, "KT_SOURCE", new object[] { "thu" }), "giả cấu kiện");      // giả cấu kiện có nguồn
            var g5 = Sel(c, ed, new Entity[] { lk, lc }, "NHOMCT", "T", "0,-5000", "Chi tiet 1");
            Ok(!KtModelGroup.All(doc).Any(i => i.Detail) && g5.Contains("2D"), "NHOMCT từ chối cấu kiện mô hình (KT_*) — " + g5);
            // A detail group of a line and text gets a DG_ group. The model type list keeps only
            // the earlier type, and the detail type list holds only the new one.
            var g6 = Sel(c, ed, new Entity[] { lk, th }, "NHOMCT", "T", "0,-5000", "Chi tiet 1");
            var dg = KtModelGroup.All(doc).Where(i => i.Detail).ToList();
            Ok(dg.Count == 1 && dg[0].Members.Count == 2 && GroupOps.Of(doc)!.ContainsKey("DG_" + dg[0].Id) && KtModelGroup.Types(doc, false).Count == 1 && KtModelGroup.Types(doc, true).SequenceEqual(new[] { "Chi tiet 1" }),
               "NHOMCT T: kiểu \"Chi tiet 1\" 2 đối tượng, nhóm AutoCAD DG_…, kiểu nhóm mô hình / chi tiết tách riêng — " + g6);
            // NHOMCT D đặt bản sang Layout
            var paper = doc.Layouts.FirstOrDefault(l => l.AssociatedBlock != null && l.AssociatedBlock != doc.ModelSpace);
            if (paper == null) { paper = new Layout("ThuCT"); doc.Layouts.Add(paper); }
            ed.SetSpace(paper!.AssociatedBlock);
            ed.Selection.Clear();
            // The text sits at (0,−4700), 300 above the base (0,−5000). Placing at (100,50) with
            // rotation 0 must put the copy's text at (100,350) in paper space.
            var g7 = Run(c, "NHOMCT", "D", "Chi tiet 1", "100,50", "0");
            ed.SetSpace(doc.ModelSpace);
            var dgP = KtModelGroup.All(doc).FirstOrDefault(i => i.Detail && i.Space == paper.AssociatedBlock);
            var thP = dgP?.Members.OfType<TextEntity>().FirstOrDefault();
            Ok(dgP != null && dgP.Members.Count == 2 && thP != null && Math.Abs(thP.InsertPoint.X - 100) < 1e-6 && Math.Abs(thP.InsertPoint.Y - 350) < 1e-6,
               "NHOMCT D trên Layout " + paper!.Name + ": bản 2 đối tượng trong không gian giấy, chữ ở " + (thP != null ? thP.InsertPoint.X.ToString("0.##", CI) + "," + thP.InsertPoint.Y.ToString("0.##", CI) : "-") + " — " + g7);
            // sửa trong bản đầu tiên ở Mô hình → nhận vào bản Layout
            Mv(ed, new[] { th }, 0, 100);
            ed.Selection.Clear();
            var g8 = Run(c, "NHOMCT", "C", "500,-5000");
            dgP = KtModelGroup.All(doc).FirstOrDefault(i => i.Detail && i.Space == paper.AssociatedBlock);
            thP = dgP?.Members.OfType<TextEntity>().FirstOrDefault();
            Ok(dgP != null && thP != null && thP.Owner == paper.AssociatedBlock && Math.Abs(thP.InsertPoint.Y - 450) < 1e-6 && GroupOps.Of(doc)!.ContainsKey("DG_" + dgP.Id),
               "sửa bản ở Mô hình (chữ +100) → NHOMCT C: bản trên Layout theo, vẫn ở không gian giấy (chữ y = " + (thP != null ? thP.InsertPoint.Y.ToString("0.##", CI) : "-") + ") — " + g8);
            // NHOMMH không được nhận bản nhóm chi tiết
            var g9 = Run(c, "NHOMMH", "C", "500,-5000");
            Ok(!g9.Contains("Đã cập nhật"), "NHOMMH không nhận bản nhóm chi tiết — " + g9);
            ed.Undo();
            dgP = KtModelGroup.All(doc).FirstOrDefault(i => i.Detail && i.Space == paper.AssociatedBlock);
            thP = dgP?.Members.OfType<TextEntity>().FirstOrDefault();
            Ok(thP != null && Math.Abs(thP.InsertPoint.Y - 350) < 1e-6, "hoàn tác NHOMCT C: bản trên Layout về như trước");

            // The rest of part C needs a real drawing with walls and doors.
            if (string.IsNullOrEmpty(dwg) || !File.Exists(dwg)) return;
            var doc3 = DalmerixCad.Open(dwg);
            var ed3 = Ed(doc3, "mgthat");
            var c3 = Ctl(ed3);
            // The baseline of dangling references lets the check allow only no increase, since the
            // real drawing may already have some.
            int dang0 = Dangling(doc3);
            var mod0 = KtModel.Build(doc3);
            // A wall without VNM_VIEW data is chosen when its source is referenced through
            // KT_HOST, meaning a door hosted on it.
            var wall = doc3.Entities.Where(e => KtModel.IsWall(e) && !Kx.Has(e, "VNM_VIEW")).FirstOrDefault(e =>
            {
                var src = KtDoors.SourceOf(doc3, e);
                return src != null && mod0.RefsTo(src, "KT_HOST").Any();
            });
            if (wall == null) { Ok(false, "bản vẽ thật: không có tường có cửa"); return; }
            var bx = KtModel.Box(wall);
            // hộp tường + mọi đối tượng tham chiếu (KT_*) cùng nhóm…
            var gr = Sel(c3, ed3, new[] { wall }, "NHOMMH", "T", F(bx[0]) + "," + F(bx[1]), "Tuong cua");
            var inA = KtModelGroup.All(doc3).FirstOrDefault(i => i.Type == "Tuong cua");
            int origN = inA?.Members.Count ?? 0;
            // …đặt bản 2 xa bản 1 (−200 m theo y)
            ed3.Selection.Clear();
            // The copy is placed 200000 lower in y, 200 m in millimetre units, so it cannot
            // overlap the original.
            var g10 = Run(c3, "NHOMMH", "D", "Tuong cua", F(bx[0]) + "," + F(bx[1] - 200000), "0");
            var inB = KtModelGroup.All(doc3).Where(i => i.Type == "Tuong cua").FirstOrDefault(i => i.Id != (inA?.Id ?? ""));
            var hostB = inB?.Members.OfType<Insert>().FirstOrDefault(i => Kx.Has(i, "KT_HOST"));
            ulong hostH = hostB != null ? Kx.Handle(hostB, "KT_HOST") : 0;
            // The copied door's KT_HOST handle must point to a member of the copy, not the
            // original. Member counts must match, and dangling references must not increase.
            bool hostCopied = inB != null && inB.Members.Any(e => e.Handle == hostH);
            Ok(inA != null && origN >= 3 && inB != null && inB.Members.Count == origN && hostB != null && hostCopied && Dangling(doc3) <= dang0,
               "bản vẽ thật: nhóm tường có cửa (" + origN + " đối tượng: tường, nguồn, hatch, cửa…) → đặt bản 2: cửa bản chép trỏ nguồn của bản chép, XDATA treo " + Dangling(doc3) + " (gốc " + dang0 + ") — " + gr + " | " + g10);
        }

        // ---------------------------------------------------------- D. chép + giám sát + bảng + mặt cắt
        static void PartD(string td, string dwg, StringBuilder log, Action<bool, string> Ok)
        {
            log.AppendLine("== D. chép / giám sát, bảng thống kê + mặt cắt có mô hình liên kết");
            var lke = Path.Combine(td, "lk"); Directory.CreateDirectory(lke);
            var lk = Path.Combine(lke, "Nha_lienket.dwg");
            var ch = Path.Combine(lke, "Nha_chu.dwg");
            // The same drawing is copied as both the linked file and the host file.
            File.Copy(dwg, lk, true); File.Copy(dwg, ch, true);
            // Setting the linked file's write time five minutes back makes the monitor see a
            // change.
            File.SetLastWriteTimeUtc(lk, DateTime.UtcNow.AddMinutes(-5));   // để giám sát thấy khác
            var host = DalmerixCad.Open(ch);
            // The host path is registered with the cross-reference cache so the link just made can
            // be resolved.
            XrefCache.SetHost(host, ch);
            var ed = Ed(host, "chu");
            var c = Ctl(ed);
            var s1 = Run(c, "LKDCAD", "T", lk, "G");
            var docLk = DalmerixCad.Open(lk);
            var sL = TorvoLia.Storeys.Get(KcCad.Load(docLk, null));
            // A monitors the link. There must be one monitor covering grid and levels, and no
            // difference reported yet.
            var s2 = Run(c, "GIAMSAT", "A");
            var mons = KtMonitor.Load(KcCad.Load(host, null));
            Ok(mons.Count == 1 && mons[0].Grid && mons[0].Levels && KtMonitor.Review(host, null).Count == 0,
               "GIAMSAT A: mốc giám sát lưới + cao độ, chưa khác biệt — " + s1 + " | " + s2);
            // sửa tệp liên kết: đổi cao độ một tầng, lưu, rồi KTGIAMSAT
            var stLL = sL.Where(t => t.HasRegion).OrderBy(t => t.Elev).Last();
            var edLk = Ed(docLk, "lk");
            var prL = KcCad.Open(edLk);
            var mLevel = KtDatum.SetLevel(prL, stLL.Name, stLL.Elev * 1000.0 + 200);     // 200 mm = 0.2 m
            KcCad.Save(edLk, prL);
            DalmerixCad.Save(docLk, lk);
            // After the linked file is saved, the review must report exactly one monitor whose
            // lines name that storey.
            var rev = KtMonitor.Review(host, null);
            Ok(mLevel == null && rev.Count == 1 && rev[0].Lines.Any(l => l.Contains(stLL.Name)),
               "tệp liên kết đổi cao độ " + stLL.Name + " → KTGIAMSAT thấy: " + (rev.Count > 0 ? string.Join("; ", rev[0].Lines) : "-") + (mLevel != null ? " — " + mLevel : ""));
            // C accepts the change, so the host storey must equal the linked elevation plus 0.2 m
            // and the review must become empty.
            var s3 = Run(c, "KTGIAMSAT", "C");
            var stH = TorvoLia.Storeys.Get(KcCad.Load(host, null)).FirstOrDefault(t => t.Name == stLL.Name);
            Ok(stH != null && Math.Abs(stH.Elev - (stLL.Elev + 0.2)) < 1e-6 && KtMonitor.Review(host, null).Count == 0,
               "KTGIAMSAT C chấp nhận: cao độ " + stLL.Name + " của bản này = " + (stH != null ? F(stH.Elev) : "-") + " m, hết khác biệt — " + s3);

            // bảng thống kê cửa có mô hình liên kết: thêm dòng (đếm đủ) + cột Tệp
            var defL = KtSchedDef.Default("CUA");
            // Door schedule with mark, file and count fields, grouped. Rows are built first
            // without and then with linked models.
            defL.Fields = new List<string> { "MA", "TEP", "SL" }; defL.Group = true;
            var rowsFile = KtSchedDef.Cells(host, defL, out _, out _);
            defL.Links = true;
            var rowsLink = KtSchedDef.Cells(host, defL, out _, out _);
            // Linked doors are counted as inserts with at least five KT_DOOR values and no
            // VNM_VIEW data. The schedule with links must have more rows and a file column holding
            // the linked file's name.
            int linkedDoors = docLk.Entities.OfType<Insert>().Count(i => Kx.Values(i, "KT_DOOR").Count >= 5 && !Kx.Has(i, "VNM_VIEW"));
            bool hasCol = rowsLink.Any(r => r.Any(x => x == "Nha_lienket"));
            // Encoding and then decoding the definition must keep the Links flag.
            Ok(rowsLink.Count > rowsFile.Count && hasCol && linkedDoors > 0 && SchedDef.Decode(defL.Encode()).Links,
               "bảng thống kê cửa \"gồm mô hình liên kết\": " + rowsFile.Count + " → " + rowsLink.Count + " dòng, cột Tệp có \"Nha_lienket\" (" + linkedDoors + " cửa trong tệp liên kết); định nghĩa ghi / đọc giữ lk=1");

            // mặt cắt trong bản chủ, bản hiện trạng + mô hình liên kết
            var stS = TorvoLia.Storeys.Get(KcCad.Load(host, null)).Where(t => t.HasRegion).Skip(1).FirstOrDefault()
                      ?? TorvoLia.Storeys.Get(KcCad.Load(host, null)).FirstOrDefault(t => t.HasRegion);
            if (stS == null) { Ok(false, "bản vẽ chưa có tầng có vùng"); return; }
            // The section line runs across the storey's x range at its middle y.
            double yMid = (stS.Y0 + stS.Y1) / 2;
            Func<KtSection.Result> BuildTs = () =>
            {
                var pin = new KtSection.In { V = KtSection.Defaults() };
                pin.Set("name", "L-L"); pin.Set("depth", "6000");
                pin.Set("axes", "1"); pin.Set("src3d", "1");
                pin.P1 = new[] { stS.X0, yMid }; pin.P2 = new[] { stS.X1, yMid };
                // Looks along +y with depth 6000. The same builder is used for both runs, so only
                // the link setting differs between them.
                pin.VV = new[] { 0.0, 1 }; pin.PZ = new double[] { 0, -900000 };
                return KtSection.Build(host, pin);
            };
            var ra = BuildTs();                          // mặc định: có mô hình liên kết
            var prH = KcCad.Open(ed);                    // tắt mô hình liên kết trong mặt cắt
            // Setting dcSecLinks to "0" in the host's saved settings turns off linked models in
            // the section. Only the first run's message may mention them, and it must produce more
            // entities.
            prH.S["dcSecLinks"] = "0";
            KcCad.Save(ed, prH);
            var rb = BuildTs();
            log.AppendLine("    có liên kết: " + (ra.Err ?? ra.Msg));
            log.AppendLine("    tắt liên kết: " + (rb.Err ?? rb.Msg));
            Ok(ra.Err == null && rb.Err == null && ra.Msg.Contains("mô hình liên kết") && !rb.Msg.Contains("mô hình liên kết") && ra.Ents.Count > rb.Ents.Count,
               "mặt cắt chiếu 3D: có mô hình liên kết " + ra.Ents.Count + " đối tượng / tắt (dcSecLinks = 0) " + rb.Ents.Count + " — " + Short(ra.Err ?? ra.Msg));
        }
        /// <summary>
        /// Null becomes "". Text longer than 220 characters is cut to 220 and an ellipsis is added,
        /// to keep log lines short.
        /// </summary>
        static string Short(string s) { s ??= ""; return s.Length > 220 ? s.Substring(0, 220) + "…" : s; }
    }
}
