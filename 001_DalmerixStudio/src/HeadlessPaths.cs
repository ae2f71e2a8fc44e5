using ACadSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Kiểm tra đường dẫn kiểu Windows (<c>C:\…</c>) trên mọi hệ điều hành: <see cref="XrefCache"/>,
/// font nét <see cref="ShxFont"/>, <see cref="DimGen.CoreWinFont"/>, <see cref="VnLegacy"/>,
/// <see cref="PlotStyleTable"/>, tập bản vẽ <see cref="SheetSet"/> và LiteLisp.
/// Test gồm hai tầng: điều kiện (tách tên qua cả hai dấu) và tổng hợp (ghi tệp thật rồi đọc lại).
/// </summary>
public static class HeadlessPaths
{
    public static int Run(string dir, string? shx, System.Text.StringBuilder log)
    {
        int bad = 0;
        // Each check logs one pass/fail line and counts failures, so all checks run even after one
        // fails, and the total is the return value.
        Action<bool, string> chk = (cond, s) => { log.AppendLine((cond ? "  ĐẠT  " : "  SAI   ") + s); if (!cond) bad++; };
        string root = System.IO.Path.GetFullPath(dir);
        string home = System.IO.Path.Combine(root, "duongdan");
        // The folder is wiped first so files left by an earlier run cannot make a lookup pass;
        // this deletes everything under root\duongdan.
        if (System.IO.Directory.Exists(home)) System.IO.Directory.Delete(home, true);
        string sub = System.IO.Path.Combine(home, "sub"), oth = System.IO.Path.Combine(home, "B");
        System.IO.Directory.CreateDirectory(sub); System.IO.Directory.CreateDirectory(oth);
        log.AppendLine("== đường dẫn kiểu Windows trên " + Environment.OSVersion.Platform + " (dấu thư mục '"
                        + System.IO.Path.DirectorySeparatorChar + "')");
        // ---- 0) điều kiện: phải tách được tên qua dấu '\', dù dấu thư mục của hệ điều hành là '/' ----
        chk(XrefCache.FileNameOf(@"C:\Fonts\romans.shx") == "romans.shx"
            && XrefCache.FileNameOf(@".\sub/a.dwg") == "a.dwg"
            && XrefCache.FileNameOf("a.dwg") == "a.dwg"
            && XrefCache.FileNameOf(null) == "",
            "FileNameOf tách theo cả '\\' và '/'");
        chk(System.IO.Path.GetFileName(XrefCache.NativePath(@"..\B\x.dwg")) == "x.dwg",
            "NativePath → Path.GetFileName đúng: " + XrefCache.NativePath(@"..\B\x.dwg"));
        // ---- A) XrefCache: lưu '.\sub\a.dwg' như AutoCAD, đọc lại ra đúng tệp ----
        var doc = DalmerixCad.NewDocument();
        // The host drawing file is never written; only its folder anchors relative paths.
        string host = System.IO.Path.Combine(home, "chu.dwg");
        XrefCache.SetHost(doc, host);
        string dwgY = System.IO.Path.Combine(sub, "a.dwg");
        System.IO.File.WriteAllText(dwgY, "x");
        string stored = XrefCache.StorePath(doc, dwgY);
        chk(stored == @".\sub\a.dwg", "StorePath tương đối = \".\\sub\\a.dwg\" như AutoCAD ghi: \"" + stored + "\"");
        chk(XrefCache.ResolveFile(doc, stored) == System.IO.Path.GetFullPath(dwgY),
            "ResolveFile đọc lại đúng tệp");
        // The image is never written, so this checks where a missing relative file is placed:
        // persp.png beside chu.dwg in home.
        string pm = KtPerspAuto.MissingPath(doc, @".\persp.png");
        chk(pm == System.IO.Path.Combine(home, "persp.png"), "ảnh phối cảnh thiếu tệp → cạnh bản vẽ: " + pm);
        // ---- B) ShxFont.Find, DimGen.CoreWinFont, VnLegacy.EncOf ----
        chk(DimGen.CoreWinFont(@"C:\Windows\Fonts\arial.ttf", null), "CoreWinFont nhận \"C:\\Windows\\Fonts\\arial.ttf\"");
        chk(VnLegacy.EncOf(@"C:\Windows\Fonts\VNTIME.TTF") != VnEnc.None
            && VnLegacy.EncOf(@"D:\fonts\vni-times.ttf") == VnEnc.Vni,
            "VnLegacy nhận phông mã cũ qua đường dẫn đầy đủ");
        // ShxFont.Find: copy tạm một tệp SHX cạnh bản vẽ. Không có phông thì bỏ qua bước này.
        if (!string.IsNullOrEmpty(shx) && System.IO.File.Exists(shx))
        {
            // A random six-character prefix makes the copy unlikely to clash with an existing
            // font, and File.Copy without overwrite would throw if it did.
            string sn = "dcadthu_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".shx";
            System.IO.File.Copy(shx, System.IO.Path.Combine(home, sn));
            // The Windows directory part cannot exist here, so a hit proves Find falls back to the
            // bare file name in the drawing folder.
            var f = ShxFont.Find(@"C:\Program Files\Autodesk\Fonts\" + sn, home);
            chk(f != null, "ShxFont.Find(\"C:\\…\\" + sn + "\", thư mục bản vẽ) tìm thấy phông cạnh bản vẽ");
        }
        else log.AppendLine("  (bỏ thử ShxFont.Find: không có tệp .shx)");
        // ---- C) PlotStyleTable.Find / .Get nhận đường dẫn Windows ----
        System.IO.File.WriteAllText(System.IO.Path.Combine(home, "dcadthu.ctb"), "");
        string? ctb = PlotStyleTable.Find(@"C:\Users\x\Plot Styles\dcadthu.ctb", home);
        chk(ctb == System.IO.Path.Combine(home, "dcadthu.ctb"), "PlotStyleTable.Find đường dẫn Windows → tệp cạnh bản vẽ: " + (ctb ?? "null"));
        var pst = PlotStyleTable.Get(@"C:\Users\x\Plot Styles\monochrome.ctb",
                                     System.IO.Path.Combine(home, "khongco"), out var pstNote);
        chk(pst != null, "PlotStyleTable.Get \"C:\\…\\monochrome.ctb\" → bảng (tệp hoặc dựng sẵn)" + (pstNote != null ? " — " + pstNote : ""));
        // ---- D) SheetSet: tên tệp chứa '\' (tệp AutoCAD ghi trên Windows) ----
        var ss = new SheetSet { Path = System.IO.Path.Combine(sub, "tap.dcadss") };
        // The sheet set lives in sub, so "..\B\x.dwg" must climb to home and reach home\B\x.dwg.
        string full = ss.FullPath(new SheetSet.Sheet { File = @"..\B\x.dwg" });
        chk(full == System.IO.Path.Combine(oth, "x.dwg"), "tập bản vẽ: \"..\\B\\x.dwg\" → " + full);
        // ---- E) LiteLisp: vl-filename-base / -extension / findfile với đường dẫn Windows ----
        var vm = Lisp.LispRun.Vm;
        // Any evaluation error becomes text starting with "LỖI", so the check fails and logs the
        // message instead of aborting the run.
        Func<string, string> ev = code => { try { return Lisp.LispFmt.Str(vm.EvalString(code), true); } catch (Exception e) { return "LỖI " + e.Message; } };
        // The C# string holds doubled backslashes, so the Lisp reader sees "C:\\a\\b.dwg", a
        // single backslash per separator after its own escaping.
        string baseS = ev("(vl-filename-base \"C:\\\\a\\\\b.dwg\")"), extS = ev("(vl-filename-extension \"C:\\\\a\\\\b.dwg\")");
        chk(baseS == "\"b\"" && extS == "\".dwg\"", "vl-filename-base / -extension \"C:\\\\a\\\\b.dwg\" → " + baseS + " / " + extS);
        System.IO.File.WriteAllText(System.IO.Path.Combine(sub, "x.txt"), "x");
        // SearchDirs is shared static state, so home goes first for this lookup and the finally
        // removes it even if FindFile throws; otherwise later lookups would keep searching this
        // test folder.
        Lisp.LispLib.SearchDirs.Insert(0, home);
        try
        {
            string ff = Lisp.LispLib.FindFile(@"sub\x.txt");
            chk(ff == System.IO.Path.Combine(sub, "x.txt"), "findfile \"sub\\\\x.txt\" (thư mục dò) → " + (ff ?? "nil"));
        }
        finally { Lisp.LispLib.SearchDirs.Remove(home); }
        log.AppendLine("pathtest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        return bad;
    }
}
