/*
 * Runs a headless self-check of the revision commands. It opens a drawing and feeds command tokens
 * to an EditController. After each step it checks the revision list, the numbered clouds, their
 * tags and the revision tables drawn on sheets. Every step shares one document, editor and
 * controller, so order matters: later checks rely on the cloud placed by MAYSD and on the second
 * revision added by SUADOI. The method returns 0 only when all checks pass, and returns 1 early if
 * no sheet or viewport is found.
 */
namespace Dalmerix.Studio;

using System.Text;
using ACadSharp.Entities;
using ACadSharp.Objects;

/// <summary>Lệnh SUADOI/GANSD: bảng các lần sửa đổi trên từng khung nhìn, đám mây có đánh số,
/// hiện / ẩn theo lần (SUADOI H n).</summary>
public static class HeadlessRevision
{
    public static int Run(string dir, string dwg, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        int bad = 0;
        // Ck only logs and counts a failure and never stops the run, so every later check still
        // executes and is reported.
        Action<bool, string> Ck = (cond, msg) => { log.AppendLine((cond ? "  ĐẠT  " : "  SAI   ") + msg); if (!cond) bad++; };

        var doc = DalmerixCad.Open(dwg);
        var ed = new CadEditor(doc, CadScene.From(doc, "rev")) { AfterStep = KtLinkAuto.Run };
        var ctl = new EditController();
        ctl.Attach(ed, new ViewXf { W = 1600, H = 1000 });

        // Captures Message before escaping, then escapes up to twice so an unfinished command
        // cannot swallow the first tokens of the next sequence.
        Func<string[], string> Run = toks => { foreach (var t in toks) ctl.Submit(t); var m = ctl.Message ?? ""; if (!ctl.IsIdle) { ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); } return m; };

        // A layout counts as a sheet only if its block has a title box. Without one there is
        // nothing to place a table on, so the test stops.
        var sheets = doc.Layouts.Where(l => l.AssociatedBlock != null && KtRevisions.TitleBoxOf(l.AssociatedBlock) != null).ToList();
        Ck(sheets.Count > 0, "tờ có khung tên 180 × 50: " + sheets.Count);
        if (sheets.Count == 0) return 1;

        // 1) SUADOI: hai lần sửa
        var m0 = Run(new[] { "SUADOI", "T", "1", "01/11/2026", "Đổi cửa D1 sang cửa 2 cánh", "KTS A", "Chủ đầu tư", "T", "2", "05/11/2026", "Thêm lan can kính ban công", "", "", "" });
        // Reads revisions back from the document, so the check tests stored data rather than
        // controller output. The second group leaves author and approver empty.
        var revs = KtRevisions.Load(doc);
        Ck(revs.Count == 2 && revs[0].Desc == "Đổi cửa D1 sang cửa 2 cánh" && revs[0].By == "KTS A" && revs[1].No == "2",
            "SUADOI: 2 lần sửa — " + string.Join(" / ", revs.Select(r => r.No + " " + r.Date + " " + r.Desc)) + " — " + m0);

        // 2) tờ có khung nhìn; bảng vẽ trên đó
        Layout? L = null; Viewport? vp = null;
        // Takes the first sheet that has a viewport wider than 50 with a view height above 1000.
        // The later cloud window is sized to fit inside that view.
        foreach (var l in sheets) { vp = l.AssociatedBlock.Entities.OfType<Viewport>().FirstOrDefault(v => v.Width > 50 && v.ViewHeight > 1000); if (vp != null) { L = l; break; } }
        Ck(L != null, "tờ có khung nhìn: " + (L != null ? L.Name : "-"));
        if (L == null) return 1;
        // trung tâm khung nhìn trên bản vẽ
        double wx = vp!.ViewCenter.X + vp.ViewTarget.X, wz = vp.ViewCenter.Y + vp.ViewTarget.Y;
        // Returns the text values of table entities in entity order. Later checks compare exact
        // strings and use index positions in this list.
        Func<Layout, List<string>> tab = lay => lay.AssociatedBlock.Entities.Where(e => Kx.Has(e, "LORLEFEN_REVTAB")).OfType<TextEntity>().Select(t => t.Value).ToList();

        Func<string[], string> R = Run;
        // Draws a cloud for revision 1 as a 1200 × 800 window centred on the viewport's drawing
        // centre. For example, a centre at 0,0 gives the corners -600,-400 and 600,400.
        var m1 = R(new[] { "MAYSD", "1", "" + (wx - 600) + "," + (wz - 400), "" + (wx + 600) + "," + (wz + 400) });
        var cloud = doc.Entities.FirstOrDefault(KtRevisions.IsCloud);
        // Tags point back to the cloud by handle; two tag entities are expected.
        var tagN = cloud != null ? doc.Entities.Count(e => Kx.Handle(e, "LORLEFEN_REVTAG") == cloud.Handle) : 0;
        Ck(cloud != null && KtRevisions.RevOf(cloud) == "1" && tagN == 2, "MAYSD: đám mây gắn lần 1 + ký hiệu (" + tagN + " đối tượng) — " + m1);
        var t1 = tab(L);
        int onTheOther = sheets.Where(l => l != L).Count(l => tab(l).Count > 0);
        // List Contains matches whole strings, so the date "05/11/2026" does not count as "2".
        // Revision 2 must be absent because no cloud carries it yet.
        Ck(t1.Contains("LẦN") && t1.Contains("1") && t1.Contains("01/11/2026") && t1.Contains("Đổi cửa D1 sang cửa 2 cánh") && !t1.Contains("2"),
            "bảng sửa đổi trên tờ " + L.Name + ": " + string.Join(" | ", t1));
        // Another sheet should have a table exactly when OnSheet finds the cloud through one of
        // that sheet's viewports.
        Ck(onTheOther == sheets.Count(l => l != L && KtRevisions.OnSheet(doc, l.AssociatedBlock, new List<Entity> { cloud! }).Count > 0), "tờ khác chỉ có bảng khi khung nhìn của nó chứa đám mây (" + onTheOther + " tờ)");

        // 3) bảng nằm trên khung tên, trong vùng chừa riêng
        var tb = KtRevisions.TitleBoxOf(L.AssociatedBlock)!;
        var onSheet = L.AssociatedBlock.Entities.Where(e => Kx.Has(e, "LORLEFEN_REVTAB")).OfType<Line>().ToList();
        // Each table line must lie between tb[3] and tb[3] + 25, with a 0.01 tolerance.
        Ck(onSheet.Count > 0 && onSheet.All(q => q.StartPoint.Y >= tb[3] - 0.01 && q.EndPoint.Y >= tb[3] - 0.01 && q.StartPoint.Y <= tb[3] + 25 + 0.01),
            "bảng nằm trong dải trên khung tên (" + tb[3] + " … " + (tb[3] + 25) + ")");

        // 4) GANSD: gán lần tiếp theo cho đám mây
        var box = KtModel.Box(cloud!);
        var gs = new StringBuilder();
        // Option C selects by a window 50 units larger than the cloud's box on each side. The
        // empty token ends the selection and "2" is the revision. Each prompt is logged to help
        // trace a failed step.
        foreach (var t in new[] { "GANSD", "C", "" + (box[0] - 50) + "," + (box[1] - 50), "" + (box[2] + 50) + "," + (box[3] + 50), "", "2" })
        { ctl.Submit(t); gs.Append(" [" + t + " → " + ctl.Prompt + "]"); }
        var m2 = ctl.Message + gs;
        if (!ctl.IsIdle) ctl.Escape();
        var t2 = tab(L);
        // This cloud is now the only one, so revision 1 drops out of the table.
        Ck(KtRevisions.RevOf(cloud!) == "2" && t2.Contains("Thêm lan can kính ban công") && !t2.Contains("Đổi cửa D1 sang cửa 2 cánh"),
            "GANSD lần 2 → bảng đổi: " + string.Join(" | ", t2) + " — " + m2);

        // 5) dời đám mây + ký hiệu ra ngoài mọi khung nhìn → bảng tự bỏ; hoàn tác → bảng trở lại
        var gr = doc.Entities.Where(e => Kx.Handle(e, "LORLEFEN_REVTAG") == cloud!.Handle).ToList();
        // Begin and End in finally make the move one undo step even if it throws. The large offset
        // puts the cloud outside every viewport, so one Undo restores the table.
        ed.Begin("Dời đám mây"); try { ed.Move(new List<Entity> { cloud! }.Concat(gr).ToList(), 5000000, 5000000); } finally { ed.End(); }
        Ck(tab(L).Count == 0, "dời đám mây ra ngoài mọi khung nhìn → bảng tự bỏ (" + tab(L).Count + ")");
        bool undone = ed.Undo();
        Ck(tab(L).Contains("Thêm lan can kính ban công"), "hoàn tác → bảng trở lại (" + undone + ", đám mây ở " + string.Join(",", KtModel.Box(cloud!).Select(v => Math.Round(v)))
            + ", bảng " + string.Join("|", tab(L)) + ")");

        // 6) SUADOI H: hiện / ẩn đám mây và ký hiệu theo lần
        Func<List<Entity>> tag = () => doc.Entities.Where(e => Kx.Handle(e, "LORLEFEN_REVTAG") == cloud!.Handle).ToList();
        var o1 = R(new[] { "SUADOI", "H", "2", "K", "" });   // lần 2 xuống K → đám mây ẩn, ký hiệu vẫn hiện
        bool h1 = cloud!.IsInvisible && tag().All(e => !e.IsInvisible) && KtRevisions.Load(doc).First(r => r.No == "2").Show == 1;
        var o2 = R(new[] { "SUADOI", "H", "2", "A", "" });   // cả hai
        // Hiding the cloud and its tags must not remove revision 2 from the table.
        bool h2 = cloud.IsInvisible && tag().Count == 2 && tag().All(e => e.IsInvisible)
           && tab(L).Contains("Thêm lan can kính ban công");
        var show0 = CadScene.From(doc, "revshow").Scene.Items.Count(q => q.Owner == cloud);   // hiện thực tế (cả hai ẩn → 0)
        var o3 = R(new[] { "SUADOI", "H", "2", "M", "" });   // trở lại
        bool h3 = !cloud.IsInvisible && tag().All(e => !e.IsInvisible);
        Ck(h1 && h2 && h3 && show0 == 0,
            "SUADOI H: lần 2 chỉ ký hiệu → đám mây ẩn, ký hiệu hiện; ẩn → cả hai ẩn (cảnh không vẽ: " + show0 + " nét), bảng vẫn có lần 2; mây + ký hiệu → hiện lại — " + o1 + " | " + o2 + " | " + o3);
        // SUADOI N: đánh số theo tờ / theo dự án
        var n1 = R(new[] { "SUADOI", "N", "T", "" });
        var tN = tab(L);
        int iN = tN.IndexOf("Thêm lan can kính ban công");
        bool perSheetOk = KtRevisions.PerSheet(doc) && iN >= 2 && tN[iN - 2] == "1" && !tN.Contains("2");
        // Project numbering brings the same cell back to "2".
        var n2 = R(new[] { "SUADOI", "N", "D", "" });
        var tD = tab(L);
        int iD = tD.IndexOf("Thêm lan can kính ban công");
        Ck(perSheetOk && !KtRevisions.PerSheet(doc) && iD >= 2 && tD[iD - 2] == "2",
            "SUADOI N: đánh số theo tờ → bảng tờ " + L.Name + " ghi lần \"1\" (dự án lần 2): " + string.Join(" | ", tN) + "; theo dự án → \"2\" — " + n1 + " | " + n2);

        // 7) mã hóa lần sửa giữ Show; ghi / đọc lại DWG giữ lần sửa, đám mây và bảng
        var enc0 = KtRevisions.Parse(KtRevisions.Format(new[] { new Rev { No = "A", Show = 2 }, new Rev { No = "B" } }));
        Ck(enc0.Count == 2 && enc0[0].Show == 2 && enc0[1].Show == 0 && !KtRevisions.Format(new[] { new Rev { No = "B" } }).EndsWith(";0;0"), "mã hóa lần sửa giữ Show, lần mặc định không thêm trường");
        var path = Path.Combine(dir, "revtest.dwg");
        // Saving and reopening checks that revisions, the cloud's revision and the sheet tables
        // survive DWG storage.
        DalmerixCad.Save(doc, path);
        var re = DalmerixCad.Open(path);
        Ck(KtRevisions.Load(re).Count == 2 && re.Entities.Any(e => KtRevisions.RevOf(e) == "2") && re.Layouts.Any(l => l.AssociatedBlock != null && l.AssociatedBlock.Entities.Any(e => Kx.Has(e, "LORLEFEN_REVTAB"))),
            "ghi / đọc DWG giữ lần sửa (" + KtRevisions.Load(re).Count + "), đám mây (" + re.Entities.Count(e => KtRevisions.IsCloud(e)) + " — lần " + string.Join(",", re.Entities.Where(KtRevisions.IsCloud).Select(KtRevisions.RevOf)) + "), bảng");
        // dàn trang: khi có lần sửa, vùng hình bắt đầu dưới dải bảng
        TorvoLia.Paper.RevH = KtRevisions.Reserve(doc);
        var rp = TorvoLia.Paper.Of("A2"); var sheetTop = rp.AY0; var tbTop = rp.TitleBox[3];
        TorvoLia.Paper.RevH = 0;
        bool bandOK = Math.Abs(sheetTop - 90.0) < 1e-9 && Math.Abs(tbTop - 85.0) < 1e-9 && Math.Abs(TorvoLia.Paper.Of("A2").AY0 - 65.0) < 1e-9;
        Ck(bandOK, "dàn trang: có lần sửa → vùng hình bắt đầu " + sheetTop + " (chừa " + 25 + "), không → như cũ");

        log.AppendLine("revtest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        return bad == 0 ? 0 : 1;
    }
}
