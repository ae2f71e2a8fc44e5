using System;
using System.IO;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>Kiểm tra (chạy 1 LẦN): đọc danh sách lệnh AutoCAD từ file, in số lệnh và các lệnh Studio chưa hiểu.</summary>
internal static class AcadCmdCheck
{
    public static int Run(string list)
    {
        // Blank lines and lines starting with "#" are skipped, and duplicates are counted once.
        var lines = File.ReadAllLines(list).Select(l => l.Trim())
                        .Where(l => l.Length > 0 && !l.StartsWith("#")).Distinct().ToList();
        // A command counts as missing only when neither lookup knows it. ScriptCmds is queried
        // upper-cased.
        var miss  = lines.Where(n => EditController.Alias(n) == null
                                  && ScriptCmds.Alias(n.ToUpperInvariant()) == null).ToList();
        Console.WriteLine(lines.Count + " lệnh, thiếu " + miss.Count + ": " + string.Join(" ", miss));
        return 0;
    }
}
