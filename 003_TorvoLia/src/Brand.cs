/*
 * Supplies the brand name, a version read once from a package manifest beside the assembly, and
 * dialog titles rewritten to start with that name.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace TorvoLia
{
    /// <summary>Thương hiệu: tên, phiên bản và tiêu đề hộp thoại.</summary>
    public static class Brand
    {
        public const string Name = "Dalmerix";

        static string ver;
        public static string Version
        {
            get
            {
                // ver is set to "?" before the lookup, so a missing manifest or any exception
                // leaves "?" cached and the files are not read again in this process.
                if (ver != null) return ver;
                ver = "?";
                try
                {
                    string dir = Path.GetDirectoryName(typeof(Brand).Assembly.Location);
                    // Checks the parent folder first, then a bundle folder under it; the first
                    // file with a matching AppVersion attribute wins.
                    foreach (var pc in new[] { Path.Combine(dir, @"..\PackageContents.xml"), Path.Combine(dir, @"..\Dalmerix.bundle\PackageContents.xml") })
                        if (File.Exists(pc))
                        {
                            var m = Regex.Match(File.ReadAllText(pc), "AppVersion=\"([^\"]+)\"");
                            if (m.Success) { ver = m.Groups[1].Value; break; }
                        }
                }
                catch { }
                return ver;
            }
        }

        // Tiêu đề hộp thoại: bỏ tiền tố cũ, gắn tên thương hiệu.
        public static string Title(string t)
        {
            t = (t ?? "").Trim();
            if (t.StartsWith(Name)) return t;
            // Three passes strip an old title prefix, then a leading short uppercase code with a
            // dash, then a trailing version suffix; e.g. "MS - Grid" becomes "Grid" and the result
            // is Name + " - Grid", while an empty remainder returns Name alone.
            t = Regex.Replace(t, @"^(Vẽ Nhanh( Móng| Dầm| Kết Cấu Thân| Kết Cấu| Kiến Trúc)?|Vẽ Kiến Trúc|Vẽ Kết Cấu)\s*([—–-]\s*)?", "");
            t = Regex.Replace(t, @"^[A-Z][A-Z0-9-]{0,11}\s+[-—–]\s+", "");   // bỏ MS/DP/MM/N/KH dẫn đầu
            t = Regex.Replace(t, @"\s*[-—–]?\s*(KT\s*)?v2\.8\s*$", "");
            t = t.Trim();
            return t == "" ? Name : Name + " - " + t;
        }
    }
}
