/*
 * Checks layout export from the command line: each paper layout of the drawing in args[1] is
 * exported to its own DWG under args[2] and reopened, and the source's entity count is compared
 * before and after. Results go to report.txt and the console, and any failed check returns 1.
 */
using System.Text;

namespace Dalmerix.Studio;

/// <summary>
/// --exportlayouttest &lt;bản vẽ&gt; &lt;thư mục ra&gt;: xuất từng Layout giấy thành bản vẽ riêng (EXPORTLAYOUT),
/// mở lại tệp xuất và kiểm bản vẽ nguồn không đổi. Mã thoát 0 khi mọi bước ĐẠT.
/// </summary>
static class ExportLayoutTest
{
    public static int Run(string[] args)
    {
        Directory.CreateDirectory(args[2]);
        var log = new StringBuilder();
        int bad = 0;
        void Ok(bool c, string s) { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; }
        var doc = DalmerixCad.Open(args[1]);
        int before = doc.Entities.Count();
        // Every layout except Model, in tab order.
        var names = doc.Layouts.Where(l => l.Name != "Model").OrderBy(l => l.TabOrder).Select(l => l.Name).ToList();
        Ok(names.Count > 0, "bản vẽ có " + names.Count + " Layout giấy");
        foreach (var n in names)
        {
            // Invalid file-name characters become underscores, so layout "A/B" of plan.dwg is
            // written as plan_A_B.dwg.
            string outPath = Path.Combine(args[2], Path.GetFileNameWithoutExtension(args[1]) + "_"
                + new string(n.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()) + ".dwg");
            string err = ExportLayoutOps.Export(doc, n, outPath, out var rep);
            Ok(err == null, "xuất \"" + n + "\": " + (err ?? rep.Paper + " đối tượng giấy, " + rep.Viewports + " khung nhìn, giữ " + rep.Kept + ", cắt " + rep.Clipped));
            if (err != null) continue;
            int got;
            // A reopen that throws is logged and counted as -1, which fails the check without
            // ending the run.
            try { got = DalmerixCad.Open(outPath).ModelSpace.Entities.Count(); } catch (Exception ex) { got = -1; log.AppendLine("        " + ex.Message); }
            Ok(got > 0, "mở lại " + Path.GetFileName(outPath) + ": " + got + " đối tượng mô hình");
        }
        Ok(doc.Entities.Count() == before, "bản vẽ nguồn giữ nguyên " + before + " đối tượng");
        File.WriteAllText(Path.Combine(args[2], "report.txt"), log.ToString());
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }
}
