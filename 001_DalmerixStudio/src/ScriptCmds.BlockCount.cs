/*
 * Interactive script commands, each written as an iterator that yields Ask prompts and reads the
 * answer when it resumes: multi-step redo, a scale list editor, snap angle and snap base, block
 * counting and block replacement, plus registration of a set of utility commands. Changes that
 * must be undoable go through c.Ed.RunFn with a do delegate, an undo delegate and an empty entity
 * list, so the undo step restores only what the do step changed. Block counting and replacement
 * rely on BlockNameOf, so instances of a dynamic block are grouped under their definition's name.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{

    /// <summary>MREDO — làm lại nhiều bước (số bước, A = tất cả, L = bước cuối).</summary>
    static IEnumerable<Ask> MRedoCmd(ScriptCtx c)
    {
        // With nothing to redo, the command ends before it asks for a step count.
        if (c.Ed.RedoCount == 0) { c.Note("Không có gì để làm lại"); yield break; }
        yield return c.Number("số bước làm lại hoặc [A tất cả / L cuối]", 1, null, false, false, "A L");
        if (c.R.None) yield break;
        // A becomes int.MaxValue, so the loop runs until Redo stops succeeding. L means one step.
        // A number is rounded and then raised to at least 1, so 2.6 gives 3 and 0 or -4 gives 1.
        int n = c.R.Is("A") ? int.MaxValue : c.R.Is("L") ? 1 : Math.Max(1, (int)Math.Round(c.R.Num));
        int done = 0;
        // done is counted inside the callback, so the note reports the steps actually redone,
        // which is fewer than n when the redo stack runs out.
        c.Later(() =>
        {
            while (done < n && c.Ed.CanRedo && c.Ed.Redo()) done++;
            c.Note("Đã làm lại " + done + " bước");
        });
    }

    /// <summary>Danh sách tỉ lệ: liệt kê / thêm / xóa / thêm các tỉ lệ chuẩn.</summary>
    static IEnumerable<Ask> ScaleListCmd(ScriptCtx c)
    {
        var doc = c.Doc;
        // The menu repeats after every action and ends only on X or an empty answer.
        while (true)
        {
            yield return c.Key("danh sách tỉ lệ [? liệt kê / A thêm / D xóa / R chuẩn / X thoát]", "? A D R X", "X");
            if (c.R.None || c.R.Key == "X") yield break;
            var k = c.R.Key;
            if (k == "?")
            {
                c.Report("Danh sách tỉ lệ", string.Join(Environment.NewLine,
                    doc.Scales.Select(s => s.Name + "  (" + F(s.PaperUnits) + " giấy = " + F(s.DrawingUnits) + " bản vẽ)")));
            }
            else if (k == "R")
            {
                // Existing names are captured first so that undo removes only the defaults this
                // call added and leaves older scales in place.
                var before = doc.Scales.Select(s => s.Name).ToList();
                c.Ed.RunFn("Tỉ lệ chuẩn", () => doc.Scales.CreateDefaults(), () =>
                {
                    // The names are copied to a list before any removal, so the scale collection
                    // is not changed while it is being enumerated. Failed removals are ignored.
                    foreach (var nm in doc.Scales.Select(x => x.Name).ToList())
                        if (!before.Contains(nm))
                            try { doc.Scales.Remove(nm); } catch { }
                }, new List<Entity>());
                c.Note("Đã thêm các tỉ lệ chuẩn còn thiếu (" + doc.Scales.Count() + " tỉ lệ)");
            }
            else if (k == "A")
            {
                yield return c.Text("tỉ lệ (vd. 1:75 hoặc 75)", null, false);
                if (c.R.None) continue;
                var t = (c.R.Text ?? "").Trim();
                // p starts at 1, so a bare "75" is stored as 1:75.
                double p = 1, d;
                // Group 1 is the paper units and group 2 the drawing units, and spaces around the
                // colon are allowed.
                var m = Regex.Match(t, @"^\s*([\d.]+)\s*:\s*([\d.]+)\s*$");
                if (m.Success)
                {
                    if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, U11, out p)
                        || !double.TryParse(m.Groups[2].Value, NumberStyles.Float, U11, out d))
                    { c.Note("Không hiểu \"" + t + "\""); continue; }
                }
                else if (!double.TryParse(t, NumberStyles.Float, U11, out d))
                { c.Note("Không hiểu \"" + t + "\""); continue; }
                // Writing the test as !(x > 0) also rejects NaN.
                if (!(p > 0) || !(d > 0)) { c.Note("Tỉ lệ phải > 0"); continue; }
                // The name is built from the parsed numbers, so "75" and "1:75" give the same name
                // and the duplicate check catches both, ignoring case.
                var name = F(p) + ":" + F(d);
                if (doc.Scales.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                { c.Note("Đã có tỉ lệ " + name); continue; }
                var sc = new Scale { Name = name, PaperUnits = p, DrawingUnits = d, IsUnitScale = false };
                // Undo removes the scale by the same name.
                c.Ed.RunFn("Thêm tỉ lệ " + name, () => doc.Scales.Add(sc),
                    () => { try { doc.Scales.Remove(name); } catch { } }, new List<Entity>());
                c.Note("Đã thêm tỉ lệ " + name);
            }
            else
            {
                yield return c.Text("tên tỉ lệ cần xóa", null, false);
                if (c.R.None) continue;
                var dn = (c.R.Text ?? "").Trim();
                var b = doc.Scales.FirstOrDefault(s => string.Equals(s.Name, dn, StringComparison.OrdinalIgnoreCase));
                if (b == null) { c.Note("Không có tỉ lệ \"" + dn + "\""); continue; }
                // The scale that the CANNOSCALE dictionary variable names is protected from
                // deletion.
                if (string.Equals(DictVar(doc, "CANNOSCALE"), b.Name, StringComparison.OrdinalIgnoreCase))
                { c.Note("Không xóa tỉ lệ chú thích hiện hành"); continue; }
                // The units and name are kept so undo can rebuild the scale. Undo re-adds it only
                // if no scale with that exact name exists, so no duplicate is created.
                double hp = b.PaperUnits, hd = b.DrawingUnits;
                var hn = b.Name;
                c.Ed.RunFn("Xóa tỉ lệ " + hn, () => { try { doc.Scales.Remove(hn); } catch { } }, () =>
                {
                    if (!doc.Scales.Any(s => s.Name == hn))
                        doc.Scales.Add(new Scale { Name = hn, PaperUnits = hp, DrawingUnits = hd });
                }, new List<Entity>());
                c.Note("Đã xóa tỉ lệ " + hn);
            }
        }
    }

    /// <summary>Sets snap rotation and/or snap base of the active viewport (undoable).</summary>
    internal static void SnapSet(ScriptCtx c, double? ang, CSMath.XY? bas)
    {
        // Without an *Active viewport, nothing changes and no undo step is recorded.
        var vp = UcsOps.Active(c.Doc);
        if (vp == null) { c.Note("Bản vẽ không có khung nhìn *Active"); return; }
        double oa = vp.SnapRotation;
        var ob = vp.SnapBasePoint;
        // A null argument keeps the current value, so changing only the angle writes the old base
        // back unchanged. The undo label is SNAPANG whenever an angle is given.
        double na = ang ?? oa;
        var nb = bas ?? ob;
        c.Ed.RunFn(ang.HasValue ? "SNAPANG" : "SNAPBASE",
            () => { vp.SnapRotation = na; vp.SnapBasePoint = nb; },
            () => { vp.SnapRotation = oa; vp.SnapBasePoint = ob; }, new List<Entity>());
    }

    static IEnumerable<Ask> SnapAngCmd(ScriptCtx c)
    {
        var vp = UcsOps.Active(c.Doc);
        // The viewport stores radians, and the default is shown in degrees. It is 0 when there is
        // no viewport.
        double cur = vp != null ? vp.SnapRotation * 180 / Math.PI : 0;
        yield return c.Number("góc lưới bước / lưới / vuông góc (độ, theo UCS) <" + F(Math.Round(cur, 4)) + ">",
            cur, null, false, false, null);
        if (c.R.None) yield break;
        // Folds the angle into 0 to under 360: -30 gives -30 % 360 = -30, then 330, and 725 gives
        // 5.
        double d = c.R.Num % 360;
        if (d < 0) d += 360;
        SnapSet(c, d * Math.PI / 180, null);
        c.Note("SNAPANG = " + F(d) + "° — lưới bước, lưới, vuông góc, chữ thập xoay theo");
    }

    static IEnumerable<Ask> SnapBaseCmd(ScriptCtx c)
    {
        yield return c.Point("gốc lưới bước (theo UCS) <0,0>");
        // Without a picked point the base resets to 0,0.
        var b = new CSMath.XY(0, 0);
        if (!c.R.None)
        {
            // The picked point is converted through Ucs.ToU before being stored.
            var u = c.C.Ucs.ToU(c.R.X, c.R.Y);
            b = new CSMath.XY(u.X, u.Y);
        }
        SnapSet(c, null, b);
        c.Note("SNAPBASE = " + F(b.X) + "," + F(b.Y));
    }

    static void RegUtil11()
    {
        Reg("BCOUNT", "ĐẾM BLOCK", "BCOUNT COUNT DEMBLOCK", BCountCmd);
        Reg("BLOCKREPLACE", "THAY BLOCK", "BLOCKREPLACE BREPLACE THAYBLOCK", BlockReplaceCmd);
        Reg("TEXTFIT", "GIÃN CHỮ VỪA KHOẢNG", "TEXTFIT", TextFitCmd);
        Reg("ATTOUT", "XUẤT THUỘC TÍNH RA TỆP", "ATTOUT", AttOutCmd);
        Reg("ATTIN", "NHẬP THUỘC TÍNH TỪ TỆP", "ATTIN", AttInCmd);
        Reg("GATTE", "SỬA THUỘC TÍNH HÀNG LOẠT", "GATTE", GatteCmd);
        Reg("ATTREDEF", "ĐỊNH NGHĨA LẠI BLOCK CÓ THUỘC TÍNH", "ATTREDEF", AttRedefCmd);
        Reg("BASE", "ĐIỂM GỐC BẢN VẼ", "BASE", BaseCmd);
        Reg("SNAP", "LƯỚI BƯỚC", "SNAP SN", SnapCmd);
        Reg("SELECT", "CHỌN", "SELECT", SelectCmd);
        Reg("TABLEEXPORT", "XUẤT BẢNG RA CSV", "TABLEEXPORT", TableExportCmd);
        Reg("MINSERT", "CHÈN BLOCK DẠNG MẢNG", "MINSERT", MInsertCmd);
        Reg("LAYTRANS", "ĐỔI LỚP THEO CHUẨN", "LAYTRANS -LAYTRANS", LayTransCmd);
        Reg("LAYVPI", "CÔ LẬP LỚP TRONG KHUNG NHÌN", "LAYVPI", LayVpiCmd);
        // VPMAX and VPMIN share one handler and differ only by the boolean passed in.
        Reg("VPMAX", "PHÓNG TO KHUNG NHÌN", "VPMAX", c => VpMaxCmd(c, true));
        Reg("VPMIN", "TRẢ KHUNG NHÌN", "VPMIN", c => VpMaxCmd(c, false));
    }

    /// <summary>Display name of a block insert: the dynamic definition's name when <c>BlockName</c>
    /// points at a generated <c>*U#</c> instance.</summary>
    internal static string BlockNameOf(Insert i)
    {
        var d = DynBlock.Definition(i);
        // Falls back to the insert's own block name, or "?" when it has no block.
        return d != null ? d.Name : i.Block?.Name ?? "?";
    }

    /// <summary>
    /// Scans the entities of every block record, so inserts inside other blocks and layouts are
    /// matched too. Matching is by display name, ignoring case.
    /// </summary>
    static List<Insert> InsertsNamed(CadDocument doc, string name)
        => doc.BlockRecords.SelectMany(b => b.Entities).OfType<Insert>()
            .Where(i => i is not TableEntity && i.Block != null
                        && string.Equals(BlockNameOf(i), name, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Block count tally (BCOUNT): inserts count × rows × columns; nested blocks roll up into
    /// their parent instance multiplied by the parent instance count. XREF blocks are not expanded.</summary>
    internal static void CountBlocks(Dictionary<string, int> cnt, IEnumerable<Entity> es, int mul, int depth)
    {
        // The depth limit of 12 stops the recursion on deeply or circularly nested blocks.
        if (depth > 12) return;
        foreach (var i in es.OfType<Insert>())
        {
            if (i is TableEntity || i.Block == null) continue;
            // Multiplies the parent multiplier by the array size, with 0 rows or columns read as
            // 1. For example, a top-level insert with 3 rows and 2 columns gives k = 6, and each
            // block nested inside it then counts 6 per insert.
            int k = mul * Math.Max(1, (int)i.RowCount) * Math.Max(1, (int)i.ColumnCount);
            string nm = BlockNameOf(i);
            cnt[nm] = (cnt.TryGetValue(nm, out var v) ? v : 0) + k;
            // XREF and overlay blocks are counted but not opened. Invisible entities inside a
            // definition are skipped.
            if (!i.Block.Flags.HasFlag(BlockTypeFlags.XRef) && !i.Block.Flags.HasFlag(BlockTypeFlags.XRefOverlay))
                CountBlocks(cnt, i.Block.Entities.Where(e => !e.IsInvisible), k, depth + 1);
        }
    }

    /// <summary>BCOUNT — bảng đếm block trong vùng chọn (Enter = cả không gian đang vẽ, kể cả block lồng nhau).</summary>
    static IEnumerable<Ask> BCountCmd(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng (Enter = cả không gian đang vẽ)");
        // An empty or cancelled selection counts every entity in the current space, or in model
        // space when that is null.
        var ents = c.R.None || c.R.Sel == null || c.R.Sel.Count == 0
            ? (c.Ed.Space ?? c.Doc.ModelSpace).Entities.ToList() : c.R.Sel.ToList();
        var cnt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        CountBlocks(cnt, ents, 1, 0);
        if (cnt.Count == 0) { c.Note("Không có block nào"); yield break; }
        var rows = cnt.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
        // The name column is at least 10 characters wide.
        int w = Math.Max(10, rows.Max(r => r.Key.Length));
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Block".PadRight(w) + "  Số lượng");
        sb.AppendLine(new string('-', w + 10));
        foreach (var r in rows) sb.AppendLine(r.Key.PadRight(w) + "  " + r.Value.ToString(U11).PadLeft(8));
        sb.AppendLine(new string('-', w + 10));
        sb.AppendLine("Tổng".PadRight(w) + "  " + rows.Sum(r => r.Value).ToString(U11).PadLeft(8));
        c.Report("Đếm block (BCOUNT)", sb.ToString());
        c.Note("Đếm được " + rows.Sum(r => r.Value) + " bản chèn, " + rows.Count + " block");
        // Placing the table is optional. An empty answer ends after the text report.
        yield return c.Point("góc trên trái bảng đếm (Enter = không chèn bảng)");
        if (c.R.None) yield break;
        var ed = c.Ed; var doc = c.Doc;
        // Text height is 2.5 in paper space, otherwise DefTextHeight of the drawing.
        double ht = ed.InPaper ? 2.5 : DefTextHeight(doc);
        // The rows are a title, a header, one row per block and a total, so 4 blocks give 7 rows.
        var tab = new string[rows.Count + 3, 2];
        tab[0, 0] = "BẢNG ĐẾM BLOCK"; tab[1, 0] = "BLOCK"; tab[1, 1] = "SỐ LƯỢNG";
        for (int i = 0; i < rows.Count; i++)
        { tab[i + 2, 0] = rows[i].Key; tab[i + 2, 1] = rows[i].Value.ToString(U11); }
        tab[rows.Count + 2, 0] = "TỔNG"; tab[rows.Count + 2, 1] = rows.Sum(r => r.Value).ToString(U11);
        var st = ed.NewTextStyle();
        var tst = TableGen.EnsureStyle(doc, st, ht);
        // With ht = 2.5 and a longest name of 20 characters: 20·2.5·0.75 + 5 = 42.5, which beats
        // 16·2.5 = 40, so the first column is 42.5 wide.
        double wcol = Math.Max(ht * 16, rows.Max(r => r.Key.Length) * ht * 0.75 + 2 * ht);
        // The value passed after ht simplifies to 2·ht, which is 5 for ht = 2.5.
        var tb = TableGen.Create(doc, tst, new CSMath.XYZ(c.R.X, c.R.Y, 0), tab,
            new[] { wcol, ht * 9 }, ht, ht * 4.0 / 3 + 2 * ht / 3.0, true, true, st);
        var layr = ed.CurrentLayer;
        if (layr != null) tb.Layer = layr;
        ed.AddEntities(new List<Entity> { tb }, "Bảng đếm block");
        c.Note("Đã chèn bảng đếm " + rows.Count + " block");
    }

    /// <summary>Block reference pick/name prompt (out block = the definition to use); null = cancel.</summary>
    static IEnumerable<Ask> AskBlock(ScriptCtx c, string what, BlockRecord[] outB)
    {
        // Iterators cannot take out parameters, so the chosen block is returned through this
        // one-element array and is null unless a block is found.
        outB[0] = null;
        // The filter returns an error text for anything that is not a block insert, and null to
        // accept the pick.
        yield return c.Pick("chọn bản chèn của block " + what + " (hoặc [N gõ tên])", e =>
            e is not Insert i || e is TableEntity || i.Block == null ? "Chọn bản chèn block" : null, "N");
        if (c.R.None) yield break;
        if (c.R.Is("N"))
        {
            yield return c.Text("tên block " + what, null, true);
            if (c.R.None) yield break;
            var nm = c.R.Text.Trim();
            if (!c.Doc.BlockRecords.TryGetValue(nm, out var b)) { c.Note("Không có block \"" + nm + "\""); yield break; }
            outB[0] = b;
            yield break;
        }
        var i2 = (Insert)c.R.Ent;
        // The dynamic definition is preferred over the generated instance block.
        outB[0] = DynBlock.Definition(i2) ?? i2.Block;
    }

    /// <summary>BLOCKREPLACE — thay mọi bản chèn block A bằng block B.</summary>
    static IEnumerable<Ask> BlockReplaceCmd(ScriptCtx c)
    {
        // One array serves both prompts, so each result is copied out before the next call
        // overwrites it.
        var hb = new BlockRecord[1];
        foreach (var x in AskBlock(c, "cần thay", hb)) yield return x;
        var from = hb[0]; if (from == null) yield break;
        foreach (var x in AskBlock(c, "thay vào", hb)) yield return x;
        var to = hb[0]; if (to == null) yield break;
        // A block is never replaced by itself, whether it is the same object or the same name
        // ignoring case.
        if (ReferenceEquals(from, to) || string.Equals(from.Name, to.Name, StringComparison.OrdinalIgnoreCase))
        { c.Note("Hai block giống nhau"); yield break; }
        // The target must not be anonymous (a name starting with *) or an XREF.
        if (to.Name.StartsWith("*") || to.Flags.HasFlag(BlockTypeFlags.XRef))
        { c.Note("Block thay vào phải là block thường (không ẩn danh / XREF)"); yield break; }
        // Inserts are collected by display name, so dynamic instances of the source block are
        // replaced too.
        var ins = InsertsNamed(c.Doc, from.Name);
        if (ins.Count == 0) { c.Note("Không có bản chèn nào của " + from.Name); yield break; }
        int n = ReplaceBlock(c.Ed, ins, to);
        c.Note("Đã thay " + n + " bản chèn " + from.Name + " → " + to.Name + " (PURGE để bỏ định nghĩa cũ)");
    }
}
