/*
 * Writes a text-style font report for each drawing file named after the first two arguments. For
 * every text style it shows the requested family, the resolved font file, what the text is
 * actually drawn with, and a missing-font flag. The same text goes to the output file and the
 * console.
 */
using System;
using System.IO;
using System.Text;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Tables;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>`Studio.exe --fontcheck out file...`: in kiểu chữ của mỗi tệp, tệp font tìm được và font thật dùng để vẽ
/// (TTF/SHX/thiếu).</summary>
internal static class FontCheck
{
    public static int Run(string[] args)
    {
        var sb = new StringBuilder();
        // Arguments start at index 2 because args[1] is the output path.
        for (int i = 2; i < args.Length; i++)
        {
            sb.AppendLine("== " + Path.GetFileName(args[i]));
            // Each file has its own try, so a file that fails to open adds an error line and the
            // loop moves on to the next file.
            try
            {
                var doc = DalmerixCad.Open(args[i]);
                foreach (var ts in doc.TextStyles)
                {
                    bool big, fit;
                    string asked = DimGen.FamilyOf(ts, out big, out fit);
                    string file = DimGen.FontFilePath(ts.Filename);
                    var face = DimGen.TextFace(ts, out float expand);
                    var shx = DimGen.ShxOf(ts);
                    // The drawn-with column shows the TextFace family when one is found, otherwise
                    // the SHX stroke font, otherwise "?".
                    sb.AppendLine($"  \"{ts.Name}\" tệp \"{ts.Filename}\" họ \"{asked}\" → {file ?? "-"} | vẽ bằng {(face != null ? face.FamilyName : shx != null ? "SHX nét" : "?")}{(DimGen.FontMissing(ts) ? "  [THIẾU]" : "")}");
                }
            }
            catch (Exception ex) { sb.AppendLine("  LỖI " + ex.Message); }
        }
        File.WriteAllText(args[1], sb.ToString());
        Console.Write(sb.ToString());
        return 0;
    }
}
