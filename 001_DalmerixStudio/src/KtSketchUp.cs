using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Dalmerix.Studio;

/// <summary>
/// Đổi định dạng mô hình 3D qua SketchUp — .skp ↔ .dae. Chạy SketchUp đã cài trên máy với
/// -RubyStartup và một tệp Ruby tự sinh: tệp này mở/nhập mô hình, xuất hoặc lưu, ghi nhật ký rồi thoát.
/// </summary>
public static class KtSketchUp
{
    /// <summary>Tệp thực thi SketchUp bản cao nhất trên máy; null nếu không cài.</summary>
    public static string FindExe()
    {
        try
        {
            // Distinct removes the fallback path when the special folder already resolves to it.
            foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "C:\\Program Files" }.Distinct())
            {
                var dir = Path.Combine(pf, "SketchUp");
                if (!Directory.Exists(dir)) continue;
                // Ordinal descending order puts the highest year first, so the newest install
                // wins; both the nested and the flat layout are checked.
                foreach (var d in Directory.GetDirectories(dir, "SketchUp 20*").OrderByDescending(x => x, StringComparer.Ordinal))
                {
                    var exe = Path.Combine(d, "SketchUp", "SketchUp.exe");
                    if (File.Exists(exe)) return exe;
                    var exe2 = Path.Combine(d, "SketchUp.exe");
                    if (File.Exists(exe2)) return exe2;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Tệp mẫu SketchUp trống blank2025.skp: cạnh chương trình, trong %LOCALAPPDATA%\DalmerixStudio,
    /// hoặc tìm ngược lên các thư mục cha; null nếu không có.
    /// </summary>
    public static string FindBlank()
    {
        var cand = new System.Collections.Generic.List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "SketchUp", "blank2025.skp"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmerixStudio", "blank2025.skp"),
        };
        try
        {   // đi ngược từ thư mục chạy (dev: dalmerix_studio\bin\Debug\netX)
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Searches at most 8 parent folders, stopping at the root.
            for (int up = 0; up < 8 && dir != null; up++, dir = dir.Parent)
            {
                cand.Add(Path.Combine(dir.FullName, "SketchUp", "tools", "blank2025.skp"));
                cand.Add(Path.Combine(dir.FullName, "Dalmerix", "SketchUp", "tools", "blank2025.skp"));
            }
        }
        catch { }
        return cand.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Makes a path safe inside a single-quoted Ruby string: backslashes become slashes and quotes
    /// are escaped.
    /// </summary>
    static string Rb(string p) => p.Replace('\\', '/').Replace("'", "\\'");

    /// <summary>
    /// Xuất .skp ra .dae qua SketchUp: -RubyStartup <b>đường dẫn tệp .rb</b>. Tắt tiến trình nếu quá
    /// giới hạn. Trả về null nếu thành công, ngược lại là nguyên nhân; log nhận nhật ký của tệp Ruby.
    /// </summary>
    public static string SkpToDae(string skp, string dae, int timeoutSec, out string log)
    {
        log = "";
        string exe = FindExe();
        if (exe == null) return "máy không có SketchUp";
        string tmp = Path.Combine(Path.GetTempPath(), "lorlefen_skpin_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmp);
        try
        {
            string src = Path.Combine(tmp, "nguon.skp");
            // SketchUp works on a copy in the temp folder so the source .skp is never opened or
            // changed.
            File.Copy(skp, src, true);
            // The version folder name is two levels above the exe in the nested layout and one
            // level in the flat layout.
            string ver = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(exe)) ?? "");
            if (!ver.StartsWith("SketchUp 20")) ver = Path.GetFileName(Path.GetDirectoryName(exe) ?? "");
            // xoá bản cùng tên còn sót trong thư mục working của SketchUp
            try
            {
                var stale = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SketchUp", ver, "SketchUp", "working", "nguon.skp");
                // A leftover working copy with the same name could block or confuse the reopen, so
                // it is removed first.
                if (File.Exists(stale)) File.Delete(stale);
            }
            catch { }
            string log2 = Path.Combine(tmp, "log.txt"), daeOut = Path.Combine(tmp, "ra.dae"), rb = Path.Combine(tmp, "job.rb");
            // tệp Ruby UTF-8 không BOM, dòng 1 là magic comment encoding
            var r = new StringBuilder();
            r.Append("# encoding: UTF-8\nlog = File.open('" + Rb(log2) + "', 'w:UTF-8'); log.sync = true\nbegin\n  m = Sketchup.active_model\n");
            r.Append("  opts = { :triangulated_faces => true, :doublesided_faces => false, :edges => false, :author_attribution => false, :texture_maps => false, :selectionset_only => false, :preserve_instancing => false, :show_summary => false }\n");
            r.Append("  ok = m.export('" + Rb(daeOut) + "', opts)\n  log.puts \"export #{ok} #{m.entities.size}\"\n");
            // The log is closed in ensure so C# can read it even after a Ruby error; quitting is
            // deferred 1 s by a timer so the startup script finishes first.
            r.Append("rescue Exception => ex\n  log.puts \"!! #{ex.class}: #{ex.message}\"\nensure\n  log.close\nend\nUI.start_timer(1, false) { Sketchup.active_model.close(true) rescue nil; Sketchup.quit }\n");
            // The file is written without a BOM because the Ruby encoding comment has to be on the
            // first line.
            File.WriteAllText(rb, r.ToString(), new UTF8Encoding(false));
            var psi = new ProcessStartInfo(exe, "-RubyStartup \"" + rb + "\" \"" + src + "\"")
            { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false };
            using (var p = Process.Start(psi))
                if (!p.WaitForExit(timeoutSec * 1000)) { try { p.Kill(); p.WaitForExit(10000); } catch { } return "SketchUp quá " + timeoutSec + " s — đã tắt tiến trình " + p.Id; }
            log = File.Exists(log2) ? File.ReadAllText(log2, Encoding.UTF8).Trim() : "";
            // A missing or empty .dae counts as failure even if SketchUp exited normally; the Ruby
            // log is included in the message.
            if (!File.Exists(daeOut) || new FileInfo(daeOut).Length == 0) return "SketchUp không xuất được Collada (" + log + ")";
            if (File.Exists(dae)) File.Delete(dae);
            // The target is deleted first because File.Move does not overwrite.
            File.Move(daeOut, dae);
            return null;
        }
        catch (Exception e) { return e.Message; }
        finally { try { Directory.Delete(tmp, true); } catch { } }
    }

    /// <summary>
    /// Nhập .dae vào tệp mẫu SketchUp trống rồi lưu thành .skp. Trả về null nếu thành công,
    /// ngược lại là nguyên nhân; log nhận nhật ký của tệp Ruby.
    /// </summary>
    public static string DaeToSkp(string dae, string skp, int timeoutSec, out string log)
    {
        log = "";
        string exe = FindExe();
        if (exe == null) return "máy không có SketchUp";
        string blank = FindBlank();
        if (blank == null) return "thiếu tệp mẫu blank2025.skp";
        string tmp = Path.Combine(Path.GetTempPath(), "lorlefen_skp_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmp);
        bool keep = false;   // giữ thư mục tạm để gỡ lỗi khi quá giờ (LORLEFEN_SKP_KEEP=1)
        try
        {
            string worksrc = Path.Combine(tmp, "blank.skp"); File.Copy(blank, worksrc, true);
            string ver = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(exe)) ?? "");  // SketchUp 2023, SketchUp 2025
            if (!ver.StartsWith("SketchUp 20")) ver = Path.GetFileName(Path.GetDirectoryName(exe) ?? "");
            // xoá bản cùng tên còn sót trong thư mục working của SketchUp
            try
            {
                var stale = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SketchUp", ver, "SketchUp", "working", "blank.skp");
                if (File.Exists(stale)) File.Delete(stale);
            }
            catch { }
            string log2 = Path.Combine(tmp, "log.txt");
            // Any old output is removed first so the size check below cannot pass on a stale file.
            if (File.Exists(skp)) File.Delete(skp);
            string rb = Path.Combine(tmp, "job.rb");
            var r = new StringBuilder();
            r.Append("# encoding: UTF-8\nlog = File.open('" + Rb(log2) + "', 'w:UTF-8'); log.sync = true\nbegin\n");
            r.Append("  m = Sketchup.active_model\n  before = m.definitions.map { |d| d.entityID }\n");
            r.Append("  ok = m.import('" + Rb(Path.GetFullPath(dae)) + "', false)\n  (m.select_tool(nil) rescue nil)\n");
            r.Append("  fresh = m.definitions.reject { |d| before.include?(d.entityID) || d.image? || d.group? }\n");
            // Top-level definitions are new ones with no instances that no other new definition
            // nests; each gets placed once at the origin.
            r.Append("  top = fresh.select { |d| d.instances.empty? && fresh.none? { |o| o != d && o.entities.grep(Sketchup::ComponentInstance).any? { |i| i.definition == d } } }\n");
            r.Append("  top.each { |d| m.entities.add_instance(d, Geom::Transformation.new) }\n");
            // Counts faces in every used definition plus the model root; a count of zero is
            // reported as a failed import.
            r.Append("  faces = 0; m.definitions.each { |d| faces += d.entities.grep(Sketchup::Face).size if d.instances.size > 0 }; faces += m.entities.grep(Sketchup::Face).size\n");
            r.Append("  log.puts \"import #{ok} #{m.entities.size} #{top.size} #{faces}\"\n");
            // Purging unused items after placement keeps the saved file small; environments are
            // only purged when the API has them.
            r.Append("  [m.definitions, m.materials, m.layers, m.styles].each { |c| c.purge_unused rescue nil }\n  (m.environments.purge_unused rescue nil) if m.respond_to?(:environments)\n");
            r.Append("  m.save('" + Rb(Path.GetFullPath(skp)) + "')\n  log.puts 'saved'\n");
            r.Append("rescue Exception => ex\n  log.puts \"!! #{ex.class}: #{ex.message}\"\nensure\n  log.close\nend\nUI.start_timer(1, false) { Sketchup.active_model.close(true) rescue nil; Sketchup.quit }\n");
            File.WriteAllText(rb, r.ToString(), new UTF8Encoding(false));
            var psi = new ProcessStartInfo(exe, "-RubyStartup \"" + rb + "\" \"" + worksrc + "\"")
            { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false };
            using (var p = Process.Start(psi))
                if (!p.WaitForExit(timeoutSec * 1000))
                {
                    try { p.Kill(); p.WaitForExit(10000); } catch { }
                    try { log = File.Exists(log2) ? File.ReadAllText(log2, Encoding.UTF8) : "(không có tệp nhật ký)"; } catch (Exception e) { log = "(không đọc được nhật ký: " + e.Message + ")"; }
                    // The temp folder is kept only on timeout and only when LORLEFEN_SKP_KEEP is
                    // exactly "1"; its path is then appended to the log.
                    keep = Environment.GetEnvironmentVariable("LORLEFEN_SKP_KEEP") == "1";
                    return "SketchUp quá " + timeoutSec + " s — đã tắt tiến trình " + p.Id
                        + (log.Length > 0 ? " (nhật ký: " + log.Trim().Replace('\n', ' ') + ")" : " (job chưa chạy — SketchUp bị chặn ở hộp thoại?)");
                }
            log = File.Exists(log2) ? File.ReadAllText(log2, Encoding.UTF8) : "";
            if (!File.Exists(skp) || new FileInfo(skp).Length == 0) return "SketchUp không lưu được .skp (" + log.Trim() + ")";
            var line = log.Split('\n').FirstOrDefault(l => l.StartsWith("import "));
            long faces = 0; var tok = line?.Trim().Split(' ') ?? new string[0];
            // The fifth token of the "import" line is the face count; a missing line or an
            // unparsable value also counts as zero faces.
            if (tok.Length < 5 || !long.TryParse(tok[4], out faces) || faces == 0) return "SketchUp nhập được 0 mặt (" + log.Trim().Replace('\n', ' ') + ")";
            log = log.Replace("\r", "").Trim();
            // Only an empty .skb backup next to the output is deleted; a non-empty one is kept.
            try { var sb = Path.ChangeExtension(skp, ".skb"); if (File.Exists(sb) && new FileInfo(sb).Length == 0) File.Delete(sb); } catch { }
            return null;
        }
        catch (Exception e) { return e.Message; }
        finally
        {
            if (!keep) { try { Directory.Delete(tmp, true); } catch { } }
            else log = log + " [giữ " + tmp + "]";
        }
    }
}
