/*
 * Reads the current user's newest AutoCAD profile from the registry, along with the files that
 * profile points to, and turns what it finds into a list of AcadImportItem entries the user can
 * tick; AutoCAD itself is never written to. Scan calls FindProfile, resolves the support paths,
 * and builds one item per importable setting, each with an Apply closure holding the values read
 * at scan time, so applying later does not read the registry again. Apply runs only the ticked
 * closures and then saves AliasStore once. Registry and file errors are swallowed throughout, so a
 * failure gives an empty or partial list rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dalmerix.Studio.Lisp;
using Microsoft.Win32;

namespace Dalmerix.Studio;

/// <summary>Nhập cấu hình AutoCAD đang dùng. Chỉ đọc, không động vào AutoCAD.</summary>
public static class AcadImport
{
    /// <summary>
    /// Shortcut keys in this set are never offered from the CUIX file, whatever command they map
    /// to; the match ignores case.
    /// </summary>
    static readonly HashSet<string> BuiltInKeys = new(new[]
    {
        "Ctrl+C","Ctrl+V","Ctrl+X","Ctrl+Z","Ctrl+Y","Ctrl+S","Ctrl+O","Ctrl+N","Ctrl+P","Ctrl+A",
        "Ctrl+0","Ctrl+1","Ctrl+2","Ctrl+3","Ctrl+4","Ctrl+8","Ctrl+9","Ctrl+Shift+C","Ctrl+Shift+V","Ctrl+Shift+S",
        "Ctrl+Shift+P","Ctrl+Shift+H","Ctrl+Shift+A","Ctrl+F","Ctrl+G","Ctrl+L","Ctrl+B","Ctrl+U","Ctrl+E","Ctrl+H",
        "Ctrl+J","Ctrl+M","Ctrl+Q","Ctrl+Tab","Ctrl+F4"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>Profile AutoCAD đang dùng, theo phiên bản mới nhất. null nếu không có AutoCAD.
    /// Trả về key registry của sản phẩm (vd: Software\Autodesk\AutoCAD\R24.3\ACAD-1:409) và tên profile.</summary>
    public static Tuple<string, string> FindProfile()
    {
        // Any registry error, such as a denied subkey, ends the search with null rather than
        // trying later releases.
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Autodesk\AutoCAD");
            if (k == null) return null;
            // Release keys starting with "R" are tried newest first by ordinal string order, so
            // "R24.3" is tried before "R24.1"; the first product key that yields a profile name
            // wins.
            foreach (var v in k.GetSubKeyNames().Where(n => n.StartsWith("R")).OrderByDescending(n => n, StringComparer.Ordinal))
            {
                using var kv = k.OpenSubKey(v);
                foreach (var prod in kv.GetSubKeyNames().Where(n => n.StartsWith("ACAD-")))
                {
                    string profKey = $@"Software\Autodesk\AutoCAD\{v}\{prod}";
                    using var kp = Registry.CurrentUser.OpenSubKey($@"{profKey}\Profiles");
                    if (kp == null) continue;
                    // The unnamed default value of the Profiles key names the active profile. If
                    // that value is empty or names no existing subkey, the first profile subkey is
                    // used instead.
                    string active = kp.GetValue("") as string;
                    var names = kp.GetSubKeyNames();
                    if (string.IsNullOrEmpty(active) || !names.Contains(active)) active = names.FirstOrDefault();
                    // A product key whose Profiles subkey has no children gives null here, and the
                    // search moves on to the next product or release.
                    if (active != null) return Tuple.Create(profKey, active);
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>Áp một biến chọn / mốc của AutoCAD vào EditController, kẹp trong miền giá trị hợp lệ.</summary>
    static void ApplySelVar(string nm, int v)
    {
        // Unknown names do nothing. Numeric values are clamped, so PICKAUTO 9 becomes 7 and
        // GRIPCOLOR 0 becomes 1, and the flag variables treat any nonzero value as true.
        // SELECTIONEFFECTCOLOR is passed through unclamped.
        switch (nm)
        {
            case "PICKFIRST": EditController.PickFirst = v != 0; break;
            case "PICKADD": EditController.PickAdd = Math.Max(0, Math.Min(2, v)); break;
            case "PICKAUTO": EditController.PickAuto = Math.Max(0, Math.Min(7, v)); break;
            case "PICKDRAG": EditController.PickDrag = Math.Max(0, Math.Min(2, v)); break;
            case "GRIPS": EditController.GripsMode = Math.Max(0, Math.Min(2, v)); break;
            case "GRIPBLOCK": EditController.GripBlock = v != 0; break;
            case "GRIPOBJLIMIT": EditController.GripObjLimit = Math.Max(1, Math.Min(32767, v)); break;
            case "GRIPCOLOR": EditController.GripColor = Math.Max(1, Math.Min(255, v)); break;
            case "GRIPHOVER": EditController.GripHoverColor = Math.Max(1, Math.Min(255, v)); break;
            case "GRIPHOT": EditController.GripHotColor = Math.Max(1, Math.Min(255, v)); break;
            case "GRIPCONTOUR": EditController.GripContour = Math.Max(1, Math.Min(255, v)); break;
            case "PREVIEWFILTER": EditController.PreviewFilter = Math.Max(0, Math.Min(63, v)); break;
            case "COMMANDPREVIEW": EditController.CommandPreview = v != 0; break;
            case "SELECTIONEFFECTCOLOR": EditController.SelEffectColor = v; break;
        }
    }

    /// <summary>
    /// Returns the raw registry value, or null if the key or value is missing or the read throws.
    /// DWORD values come back boxed as int, which is why callers test them with "as int?" or "is
    /// int".
    /// </summary>
    static object Val(string key, string name)
    {
        try { using var k = Registry.CurrentUser.OpenSubKey(key); return k?.GetValue(name); }
        catch { return null; }
    }
    /// <summary>
    /// Prefers the first existing path under the roaming AppData folder; otherwise falls back to
    /// the first path that exists at all. Returns null when none exist.
    /// </summary>
    static string UserSupport(string[] paths)
    {
        string ad = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return paths.FirstOrDefault(p => p.StartsWith(ad, StringComparison.OrdinalIgnoreCase) && Directory.Exists(p))
               ?? paths.FirstOrDefault(Directory.Exists);
    }

    /// <summary>Quét cấu hình AutoCAD, trả danh mục để người dùng tích chọn:
    /// tên tắt / phím tắt, phông, patterns, thư mục CTB, OSMODE, PICKSTYLE, biến chọn, tệp gần đây, lisp khởi động.
    /// Một số mục đã có sẵn thì bị bỏ qua.</summary>
    public static List<AcadImportItem> Scan(Action<string, bool> addRecent, EditController ctl, out string where)
    {
        var found = new List<AcadImportItem>();
        where = null;
        var prof = FindProfile();
        if (prof == null) return found;
        // prof2 is the profile's own key under the product key; its General subkey holds most of
        // the values read below.
        string acad = prof.Item1, prof2 = prof.Item1 + @"\Profiles\" + prof.Item2;
        string gen = prof2 + @"\General";
        where = acad.Substring(acad.LastIndexOf("AutoCAD\\", StringComparison.Ordinal) + 8) + " — " + prof.Item2;

        // The ACAD value is a semicolon-separated list of support folders. Environment variables
        // are expanded and blank entries dropped, so a missing value gives an empty array.
        var sups = (Val(gen, "ACAD") as string ?? "").Split(';').Select(s => Environment.ExpandEnvironmentVariables(s.Trim())).Where(s => s.Length > 0).ToArray();
        string sup = UserSupport(sups);
        string pgp = sup != null ? Path.Combine(sup, "acad.pgp") : null;

        if (pgp != null && File.Exists(pgp))
        {
            string baseS = null;
            // The first acad.pgp found in any other support folder is read as the baseline text
            // for the comparison; baseS stays null if there is none.
            foreach (var s in sups) { var p = Path.Combine(s, "acad.pgp"); if (!p.Equals(pgp, StringComparison.OrdinalIgnoreCase) && File.Exists(p)) { baseS = File.ReadAllText(p); break; } }
            foreach (var i in AliasStore.Compare(File.ReadAllText(pgp), baseS).Where(i => i.CanImport && i.Suggest).ToList())
                found.Add(new AcadImportItem
                { Group = "Tên tắt (acad.pgp)", Text = i.Alias + " → " + i.Command, Detail = i.Note,
                  Apply = () => EditController.UserAliases[i.Alias] = i.Command });
        }

        // sup always names an existing folder here, because UserSupport only returns folders that
        // exist.
        string cuix = sup != null ? Directory.GetFiles(sup, "acad.cuix", SearchOption.TopDirectoryOnly).FirstOrDefault() : null;
        if (cuix != null)
            foreach (var sc in CuixShortcuts(cuix))
            {
                // Shortcuts whose command has no alias are skipped.
                string a = EditController.Alias(sc.Value);
                if (a == null) continue;
                // A key already bound to a command with the same alias is not offered again.
                if (AliasStore.Keys.TryGetValue(sc.Key, out var cur) && String.Equals(EditController.Alias(cur), a, StringComparison.OrdinalIgnoreCase)) continue;
                if (BuiltInKeys.Contains(sc.Key)) continue;
                // The lambda captures kk, so Apply writes this exact key and command.
                var kk = sc;
                found.Add(new AcadImportItem { Group = "Phím tắt (CUIX)", Text = kk.Key + " → " + kk.Value, Apply = () => AliasStore.Keys[kk.Key] = kk.Value });
            }

        string pfiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // Only support folders outside the Program Files folders count as custom sources for
        // fonts, patterns, linetypes and startup LISP.
        var custom = sups.Where(d => Directory.Exists(d) && !d.StartsWith(pfiles, StringComparison.OrdinalIgnoreCase) && !d.StartsWith(pfx86, StringComparison.OrdinalIgnoreCase)).ToList();
        // SafeFiles returns an empty list for unreadable folders, so one bad folder does not stop
        // the scan.
        var shx = custom.SelectMany(d => SafeFiles(d, "*.shx")).ToList();
        var ttf = custom.SelectMany(d => SafeFiles(d, "*.ttf")).ToList();
        var pat = custom.SelectMany(d => SafeFiles(d, "*.pat")).ToList();
        var lin = custom.SelectMany(d => SafeFiles(d, "*.lin")).ToList();
        string dt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmerixStudio");
        string storedFonts = Path.Combine(dt, "Fonts");
        string storedHatch = Path.Combine(dt, "Hatch");
        // Detail lists at most six file names and adds an ellipsis when there are more; fonts go
        // to the local Fonts folder.
        if (shx.Count + ttf.Count > 0)
            found.Add(new AcadImportItem { Group = "Phông chữ", Text = shx.Count + ttf.Count + " phông SHX / TTF trong thư mục Support riêng",
                Detail = string.Join(", ", shx.Concat(ttf).Take(6).Select(Path.GetFileName)) + (shx.Count + ttf.Count > 6 ? "…" : ""),
                Apply = () => CopyAll(shx.Concat(ttf), storedFonts) });
        if (pat.Count + lin.Count > 0)
            found.Add(new AcadImportItem { Group = "Mẫu hatch / kiểu đường", Text = pat.Count + " tệp .pat, " + lin.Count + " tệp .lin",
                Detail = string.Join(", ", pat.Concat(lin).Take(6).Select(Path.GetFileName)),
                Apply = () => CopyAll(pat.Concat(lin), storedHatch) });

        string psd = Environment.ExpandEnvironmentVariables(Val(gen, "PrinterStyleSheetDir") as string ?? "");
        // Skipped when the folder equals the plot style folder already in use, compared without
        // case.
        if (psd.Length > 0 && Directory.Exists(psd) && !string.Equals(psd, PlotStyleTable.ExtraDir ?? "", StringComparison.OrdinalIgnoreCase))
            found.Add(new AcadImportItem { Group = "In ấn", Text = "Thư mục bảng kiểu in CTB / STB", Detail = psd,
                Apply = () => { PlotStyleTable.ExtraDir = psd; try { TorvoLia.UiMem.Set("ctb_dir", psd); } catch { } } });

        var om = Val(gen, "Osmode") as int?;
        if (om != null && ctl != null)
            found.Add(new AcadImportItem { Group = "Trợ giúp vẽ", Text = "Bắt điểm (OSMODE " + om + ")",
                Apply = () => { ctl.OsMode = om.Value & 1023; ctl.SnapOn = (om.Value & 16384) == 0 && (om.Value & 1023) != 0; } });
        var ps = Val(gen, "Pickstyle") as int?;
        if (ps != null && ctl != null)
            found.Add(new AcadImportItem { Group = "Chọn", Text = "Chọn theo nhóm (PICKSTYLE " + ps + ")",
                Apply = () => ctl.GroupPick = (ps.Value & 1) != 0 });
        // Biến ảnh hưởng cách CHỌN và HIỂN THỊ MỐC, đọc từ profile.
        // PICKFIRST/PICKADD/PICKDRAG/GRIPS mới là thứ điều khiển xem có cần ấn Enter mới sửa được không.
        foreach (var k in new[] { Tuple.Create("Pickfirst","PICKFIRST"), Tuple.Create("Pickadd","PICKADD"),
                 Tuple.Create("Pickauto","PICKAUTO"), Tuple.Create("Pickdrag","PICKDRAG"), Tuple.Create("Grips","GRIPS"),
                 Tuple.Create("Gripblock","GRIPBLOCK"), Tuple.Create("Gripobjlimit","GRIPOBJLIMIT"), Tuple.Create("Gripcolor","GRIPCOLOR"),
                 Tuple.Create("Griphover","GRIPHOVER"), Tuple.Create("Griphot","GRIPHOT"), Tuple.Create("Gripcontour","GRIPCONTOUR"),
                 Tuple.Create("Previewfilter","PREVIEWFILTER"), Tuple.Create("Commandpreview","COMMANDPREVIEW"),
                 Tuple.Create("Selectioneffectcolor","SELECTIONEFFECTCOLOR") })
        {
            // Each variable appears only if the profile stores it as a DWORD; nm and iv are
            // captured per item for ApplySelVar.
            if (Val(gen, k.Item1) is int iv)
            {
                string nm = k.Item2;
                found.Add(new AcadImportItem { Group = "Chọn", Text = nm + " " + iv, Apply = () => ApplySelVar(nm, iv) });
            }
        }
        var spv = Val(gen, "SelectionPreview") as int?;
        if (spv != null)
            found.Add(new AcadImportItem { Group = "Chọn", Text = "Tô sáng khi rê chuột (SELECTIONPREVIEW " + spv + ")",
                Apply = () => EditController.SelPreview = spv.Value & 3 });
        var csz = Val(prof2 + @"\Drawing Window", "CursorSize") as int?;
        if (csz != null && ctl != null)
            found.Add(new AcadImportItem { Group = "Hiển thị", Text = "Cỡ chữ thập (CURSORSIZE " + csz + ")", Apply = () => ctl.CursorSize = Math.Max(1, Math.Min(100, csz.Value)) });

        // The recent file list is read from the product key, not from the profile.
        var rec = RecentFiles(acad + @"\Recent File List");
        if (rec.Count > 0 && addRecent != null)
            found.Add(new AcadImportItem { Group = "Bản vẽ gần đây", Text = rec.Count + " bản vẽ mở gần đây trong AutoCAD",
                Detail = string.Join(", ", rec.Take(4).Select(Path.GetFileName)),
                Apply = () => { foreach (var f in rec.AsEnumerable().Reverse()) addRecent?.Invoke(f, true); } });

        // Candidates are Startup Suite entries plus acaddoc.lsp and acad.lsp in the custom
        // folders. Paths containing "Dalmerix.bundle" are dropped, and duplicates are removed
        // regardless of case.
        var lspCand = StartupSuite(prof2 + @"\Dialogs\Appload\Startup")
            .Concat(custom.SelectMany(d => new[] { Path.Combine(d, "acaddoc.lsp"), Path.Combine(d, "acad.lsp") }).Where(File.Exists))
            .Where(f => !f.Contains("Dalmerix.bundle")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Đã là tệp khởi động thì không xếp vào mục sẽ nạp nữa.
        var lspNew = lspCand.Where(f => !LispRun.Startup.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList();
        // Check is false, so this item starts unticked and runs only if the user ticks it.
        if (lspNew.Count > 0)
            found.Add(new AcadImportItem { Group = "LISP", Text = lspNew.Count + " tệp LISP nạp khi khởi động (Startup Suite / acaddoc.lsp)",
                Detail = string.Join(", ", lspNew.Select(Path.GetFileName)), Check = false,
                Apply = () => { var lst = LispRun.Startup; lst.AddRange(lspNew); LispRun.Startup = lst; } });
        return found;
    }

    static IEnumerable<string> SafeFiles(string dir, string pat) { try { return Directory.GetFiles(dir, pat, SearchOption.TopDirectoryOnly); } catch { return Array.Empty<string>(); } }
    static void CopyAll(IEnumerable<string> files, string dir)
    {
        Directory.CreateDirectory(dir);
        // Target names are lowercased and existing files are never overwritten; a failed copy
        // skips only that file.
        foreach (var f in files) try { string dst = Path.Combine(dir, Path.GetFileName(f).ToLowerInvariant()); if (!File.Exists(dst)) File.Copy(f, dst); } catch { }
    }

    static List<string> RecentFiles(string key)
    {
        var l = new List<string>();
        try { using var k = Registry.CurrentUser.OpenSubKey(key); if (k == null) return l;
            // Only File1 to File50 are checked, and entries whose file no longer exists are
            // dropped, keeping the registry order.
            for (int i = 1; i <= 50; i++) if (k.GetValue("File" + i) is string s && File.Exists(s)) l.Add(s); } catch { }
        return l;
    }
    static List<string> StartupSuite(string key)
    {
        var l = new List<string>();
        try { using var k = Registry.CurrentUser.OpenSubKey(key); if (k == null) return l;
            // Every value under the key is checked; only string values ending in .lsp that point
            // to an existing file are kept.
            foreach (var n in k.GetValueNames()) { var cur = k.GetValue(n); if (cur is string s && s.EndsWith(".lsp", StringComparison.OrdinalIgnoreCase) && File.Exists(s)) l.Add(s); } } catch { }
        return l;
    }

    // ---- acad.cuix: 2 tệp XML bên trong gói zip ------------------------------------------
    /// <summary>AcceleratorRoot.cui cho tổ hợp phím, MenuGroup.cui cho macro → tra lên thành Tổ hợp phím → lệnh.</summary>
    public static List<KeyValuePair<string, string>> CuixShortcuts(string cuix)
    {
        // A .cuix is a zip package. Both entries must exist, or the result is empty, and any read
        // or parse error also returns what was collected so far.
        var res = new List<KeyValuePair<string, string>>();
        try
        {
            using var za = ZipFile.OpenRead(cuix);
            var acc = za.GetEntry("AcceleratorRoot.cui"); var grp = za.GetEntry("MenuGroup.cui");
            if (acc == null || grp == null) return res;
            System.Xml.Linq.XDocument da, dg;
            using (var stA = acc.Open()) da = System.Xml.Linq.XDocument.Load(stA);
            using (var stG = grp.Open()) dg = System.Xml.Linq.XDocument.Load(stG);
            var macros = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var m in dg.Descendants("MenuMacro"))
            { string u = (string)m.Attribute("UID"), c = m.Descendants("Command").FirstOrDefault()?.Value; if (u != null && c != null) macros[u] = c; }
            foreach (var a in da.Descendants("Accelerator"))
            {
                var kc = a.Element("KeyCombo"); var mr = a.Descendants("MacroRef").FirstOrDefault();
                if (kc == null || mr == null) continue;
                string acc2 = (string)kc.Attribute("accKeys") ?? "";
                string key = (string)kc.Attribute("AccelChar") ?? (string)kc.Attribute("VirtualChar");
                // An accelerator needs a key character, taken from AccelChar or else VirtualChar,
                // and a MenuMacroID that resolves to a known macro.
                if (string.IsNullOrEmpty(key) || !macros.TryGetValue((string)mr.Attribute("MenuMacroID") ?? "", out var mac)) continue;
                var cmd = MacroCommand(mac); if (cmd == null) continue;
                var tok = acc2.Split('+').Select(p => p.Trim().ToUpperInvariant()).ToList();
                // Modifiers are always written in Ctrl, Shift, Alt order, and a single-character
                // key is uppercased: accKeys "Shift+Ctrl" with AccelChar "d" becomes
                // "Ctrl+Shift+D".
                string disp = (tok.Contains("CTRL") ? "Ctrl+" : "") + (tok.Contains("SHIFT") ? "Shift+" : "") + (tok.Contains("ALT") ? "Alt+" : "")
                            + (key.Length == 1 ? key.ToUpperInvariant() : key);
                res.Add(new KeyValuePair<string, string>(disp, cmd));
            }
        }
        catch { }
        return res;
    }

    internal static string MacroCommand(string mac)
    {
        // Strips every ^C. Macros that then start with "(" or "$" give null, and so does an empty
        // result.
        string s = (mac ?? "").Replace("^C", "").Replace("^c", "").Trim();
        if (s.Length == 0 || s.StartsWith("(") || s.StartsWith("$")) return null;
        // Leading underscores, dots, apostrophes and hyphens are removed, so "^C^C_.-INSERT"
        // becomes "INSERT".
        s = s.TrimStart('_', '.', '\'', '_', '-').TrimStart('_', '.');
        // The name ends at the first character that is not a letter, digit, hyphen or underscore:
        // "LINE;" gives "LINE".
        int i = 0; while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '-' || s[i] == '_')) i++;
        s = s[..i].ToUpperInvariant();
        return s.Length > 0 ? s : null;
    }

    /// <summary>Áp dụng các mục đã tích. Trả số mục áp dụng được.</summary>
    public static int Apply(IEnumerable<AcadImportItem> items)
    {
        int n = 0;
        // Only ticked items run. An item whose Apply throws is skipped and not counted, and the
        // rest still run.
        foreach (var it in items.Where(i => i.Check)) { try { it.Apply(); n++; } catch { } }
        // Aliases are saved once after all items, even when nothing was applied.
        try { AliasStore.Save(); } catch { }
        return n;
    }
}
