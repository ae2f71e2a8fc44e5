/*
 * Holds a fixed table of standard linetype definitions and turns them into ACadSharp LineType
 * objects. Patterns are in millimetres: positive values are dashes, negative values are gaps and
 * zero is a dot. Load looks up the requested names with Find, skips unknown names and names the
 * document already has, and adds the rest in one undoable CadEditor.RunFn step. Delete refuses
 * fixed names, missing names and any name returned by Used, then removes the linetype in one
 * undoable step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>Thư viện kiểu đường chuẩn + nạp/xóa. Pattern mm,
/// +dash/-gap, 0=dot. Nạp/xóa dùng CadEditor.RunFn — mỗi thao tác hoàn tác một lần.</summary>
public static class LinetypeLib
{
    /// <summary>
    /// One library entry. Pat is used in order as alternating dash or dot and gap lengths, and the
    /// sequence repeats along the line.
    /// </summary>
    public sealed class Def
    {
        public string Name;
        public string Desc;
        public double[] Pat;     // pattern mm (+dash / -gap / 0 dot)
    }
    /// <summary>
    /// The params array becomes Pat directly, so each entry in All keeps the array written in its
    /// row.
    /// </summary>
    private static Def D(string n, string d, params double[] p) => new() { Name = n, Desc = d, Pat = p };

    /// <summary>
    /// Worked example: CENTER is a 31.75 dash, a 6.35 gap, a 6.35 dash and a 6.35 gap, so its
    /// pattern repeats every 50.8 mm. Find returns the first match, so a repeated name would hide
    /// every later entry with that name.
    /// </summary>
    public static readonly Def[] All =
    {
        D("BORDER","Border __ __ . __ __ . __ __ . __ __ . __ __ .", 12.7,-6.35, 12.7,-6.35, 0,-6.35),
        D("BORDER2","Border (.5x) __.__.__.__.__.__.__.__.__.__.__.", 6.35,-3.175, 6.35,-3.175, 0,-3.175),
        D("BORDERX2","Border (2x) ____  ____  .  ____  ____  .  ___", 25.4,-12.7, 25.4,-12.7, 0,-12.7),
        D("CENTER","Center ____ _ ____ _ ____ _ ____ _ ____ _ ____", 31.75,-6.35, 6.35,-6.35),
        D("CENTER2","Center (.5x) ___ _ ___ _ ___ _ ___ _ ___ _ ___", 19.05,-3.175, 3.175,-3.175),
        D("CENTERX2","Center (2x) ________  __  ________  __  _____", 63.5,-12.7, 12.7,-12.7),
        D("DASHDOT","Dash dot __ . __ . __ . __ . __ . __ . __ . __", 12.7,-6.35, 0,-6.35),
        D("DASHDOT2","Dash dot (.5x) _._._._._._._._._._._._._._._.", 6.35,-3.175, 0,-3.175),
        D("DASHDOTX2","Dash dot (2x) ____  .  ____  .  ____  .  ___", 25.4,-12.7, 0,-12.7),
        D("DASHED","Dashed __ __ __ __ __ __ __ __ __ __ __ __ __ _", 12.7,-6.35),
        D("DASHED2","Dashed (.5x) _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _", 6.35,-3.175),
        D("DASHEDX2","Dashed (2x) ____  ____  ____  ____  ____  ___", 25.4,-12.7),
        D("DIVIDE","Divide ____ . . ____ . . ____ . . ____ . . ____", 12.7,-6.35, 0,-6.35, 0,-6.35),
        D("DIVIDE2","Divide (.5x) __..__..__..__..__..__..__..__.._", 6.35,-3.175, 0,-3.175, 0,-3.175),
        D("DIVIDEX2","Divide (2x) ________  .  .  ________  .  .  _", 25.4,-12.7, 0,-12.7, 0,-12.7),
        D("DOT","Dot . . . . . . . . . . . . . . . . . . . . . .", 0,-6.35),
        D("DOT2","Dot (.5x) .....................................", 0,-3.175),
        D("DOTX2","Dot (2x) .  .  .  .  .  .  .  .  .  .  .  .  . ", 0,-12.7),
        D("HIDDEN","Hidden __ __ __ __ __ __ __ __ __ __ __ __ __ _", 6.35,-3.175),
        D("HIDDEN2","Hidden (.5x) _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _", 3.175,-1.5875),
        D("HIDDENX2","Hidden (2x) ____ ____ ____ ____ ____ ____ ____", 12.7,-6.35),
        D("PHANTOM","Phantom ______  __  __  ______  __  __  ______", 31.75,-6.35, 6.35,-6.35, 6.35,-6.35),
        D("PHANTOM2","Phantom (.5x) ___ _ _ ___ _ _ ___ _ _ ___ _ _", 15.875,-3.175, 3.175,-3.175, 3.175,-3.175),
        D("PHANTOMX2","Phantom (2x) ____________    ____    ____   _", 63.5,-12.7, 12.7,-12.7, 12.7,-12.7),
        D("ACAD_ISO02W100","ISO dash __ __ __ __ __ __ __ __ __ __ __ __ __", 12,-3),
        D("ACAD_ISO03W100","ISO dash space __    __    __    __    __    __", 12,-18),
        D("ACAD_ISO04W100","ISO long-dash dot ____ . ____ . ____ . ____ . _", 24,-3, 0,-3),
        D("ACAD_ISO05W100","ISO long-dash double-dot ____ .. ____ .. ____ .", 24,-3, 0,-3, 0,-3),
        D("ACAD_ISO06W100","ISO long-dash triple-dot ____ ... ____ ... ____", 24,-3, 0,-3, 0,-3, 0,-3),
        D("ACAD_ISO07W100","ISO dot . . . . . . . . . . . . . . . . . . . .", 0,-3),
        D("ACAD_ISO08W100","ISO long-dash short-dash ____ __ ____ __ ____ _", 24,-3, 6,-3),
        D("ACAD_ISO09W100","ISO long-dash double-short-dash ____ __ __ ____", 24,-3, 6,-3, 6,-3),
        D("ACAD_ISO10W100","ISO dash dot __ . __ . __ . __ . __ . __ . __ .", 12,-3, 0,-3),
        D("ACAD_ISO11W100","ISO double-dash dot __ __ . __ __ . __ __ . __ ", 12,-3, 12,-3, 0,-3),
        D("ACAD_ISO12W100","ISO dash double-dot __ . . __ . . __ . . __ . .", 12,-3, 0,-3, 0,-3),
        D("ACAD_ISO13W100","ISO double-dash double-dot __ __ . . __ __ . . ", 12,-3, 12,-3, 0,-3, 0,-3),
        D("ACAD_ISO14W100","ISO dash triple-dot __ . . . __ . . . __ . . . ", 12,-3, 0,-3, 0,-3, 0,-3),
        D("ACAD_ISO15W100","ISO double-dash triple-dot __ __ . . . __ __ . ", 12,-3, 12,-3, 0,-3, 0,-3, 0,-3),
    };

    /// <summary>
    /// A null name becomes an empty string and the name is trimmed, so " center " matches CENTER.
    /// The result is null when no entry matches.
    /// </summary>
    public static Def Find(string name) =>
        All.FirstOrDefault(d => d.Name.Equals((name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Mẫu LT-mm → ACadSharp.LineType (Segment.Length mm; sign = cấp pen/dash).</summary>
    public static LineType Make(Def d)
    {
        var lt = new LineType(d.Name) { Description = d.Desc };
        // Each pattern value becomes one segment in the same order, with its signed length copied
        // unchanged.
        foreach (var p in d.Pat) lt.AddSegment(new LineType.Segment { Length = p });
        return lt;
    }

    /// <summary>
    /// The comparison ignores case, so "continuous" is also refused by Delete.
    /// </summary>
    private static readonly string[] Fixed = { "ByLayer", "ByBlock", "Continuous" };
    public static bool IsFixed(string name) =>
        Fixed.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Nạp các LineType chưa có. Hoàn tác 1 lần. Trả số mới nạp.</summary>
    public static int Load(CadEditor ed, IEnumerable<string> names)
    {
        var doc = ed.Doc;
        // Find returns the same Def instance from All for the same name, so Distinct merges
        // requests like "dot" and "DOT". Make runs after Distinct, so each new LineType is built
        // only once.
        var add = names.Select(Find).Where(d => d != null && !doc.LineTypes.Contains(d.Name))
                       .Distinct().Select(Make).ToList();
        // When nothing needs adding, no undo step is recorded.
        if (add.Count == 0) return 0;
        // The first lambda adds and the second removes these same LineType objects, so a redo
        // after an undo adds the same instances again. The Contains guards stop a repeated run
        // from adding a name twice or removing one that is already gone.
        ed.RunFn("Nạp " + add.Count + " kiểu đường", () =>
        {
            foreach (var lt in add) if (!doc.LineTypes.Contains(lt.Name)) doc.LineTypes.Add(lt);
        }, () =>
        {
            foreach (var lt in add) if (doc.LineTypes.Contains(lt.Name)) doc.LineTypes.Remove(lt.Name);
        });
        return add.Count;
    }

    /// <summary>Tên LineType đang dùng: mọi block record + Layer + header LineTypeName.</summary>
    public static HashSet<string> Used(CadDocument doc)
    {
        // The set ignores case, so Delete's usage check also matches names that differ only in
        // case.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var br in doc.BlockRecords)
            foreach (var e in br.Entities) if (e.LineType != null) used.Add(e.LineType.Name);
        foreach (var la in doc.Layers) if (la.LineType != null) used.Add(la.LineType.Name);
        // Any exception while reading the header is swallowed. In that case the current linetype
        // is not counted as used.
        try { used.Add(doc.Header.CurrentLineTypeName); } catch { }
        return used;
    }

    /// <summary>Xóa 1 LineType. Trả null hoặc lý do. Hoàn tác 1 lần.</summary>
    public static string Delete(CadEditor ed, string name)
    {
        var doc = ed.Doc;
        // The checks run in order: fixed name, then existence, then usage. The first one that
        // fails returns its message and nothing is changed.
        if (IsFixed(name)) return "Không xóa được " + name;
        // lt is captured by both lambdas, so undo puts back the very object that was removed.
        if (!doc.LineTypes.TryGetValue(name, out var lt)) return "Không có kiểu đường " + name;
        if (Used(doc).Contains(name)) return "Kiểu đường " + name + " đang được dùng";
        ed.RunFn("Xóa kiểu đường " + name, () =>
        {
            if (doc.LineTypes.Contains(lt.Name)) doc.LineTypes.Remove(lt.Name);
        }, () =>
        {
            if (!doc.LineTypes.Contains(lt.Name)) doc.LineTypes.Add(lt);
        });
        // A null return means the deletion ran; any other value is a message giving the reason it
        // was refused.
        return null;
    }
}
