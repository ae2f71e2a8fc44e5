/*
 * Implements script-only commands that turn a block into an XREF drawing, record and replay typed
 * command tokens as .scr files, put a block into a table cell, and tile a block over a closed
 * area. Each command is an iterator of Ask prompts. After each yield it reads the answer from c.R,
 * and a None answer usually ends the command. Document edits go through ed.RunFn as do/undo pairs
 * so each step can be reverted. BlockToXref does the work behind BLOCKTOXREF, and SuperHatchTiles
 * computes the tile corners that SUPERHATCH turns into a new block of inserts clipped to the
 * boundary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>
/// Script-only commands (no ribbon button): BLOCKTOXREF,
/// ACTRECORD/ACTSTOP/ACTPLAY, TINSERT, SUPERHATCH.
/// </summary>
public static partial class ScriptCmds
{
    /// <summary>Extract one block to an XREF drawing: write its entities to a
    /// new .dwg, add an XREF block pointing at it, repoint every Insert to the
    /// XREF and drop the old block if nothing still uses it. Returns an error
    /// text, or null.</summary>
    public static string? BlockToXref(CadEditor ed, BlockRecord? b, string path, out BlockRecord? xref)
    {
        // Cleared first so that every early error return leaves the out value null; it is set only
        // on the success path at the end.
        xref = null;
        var doc = ed.Doc;
        if (b == null || b.Name.StartsWith("*") || XrefCache.IsXref(b) || b.IsAnonymous)
            return "Block ẩn danh / XREF — không đổi được";
        // An XREF keeps no attributes: AutoCAD refuses to export a block that
        // carries attribute definitions, so do we.
        if (b.Entities.OfType<AttributeDefinition>().Any())
            return "Block có định nghĩa thuộc tính — XREF không mang thuộc tính (AutoCAD cũng từ chối)";
        if (b.BlockEntity != null && b.BlockEntity.Flags.HasFlag(BlockTypeFlags.AnonymousBlock))
            return "Block ẩn danh";
        // The file is written before any document change, so a failed write returns with the
        // drawing untouched.
        var bp = b.BlockEntity!.BasePoint;
        WriteBlockFile(doc, b.Entities.ToList(), bp.X, bp.Y, path, out var werr);
        if (werr != null) return "Không ghi được tệp: " + werr;
        var full = Path.GetFullPath(path);
        var name = Path.GetFileNameWithoutExtension(full);
        // rename the old block aside first so its name stays free
        string oldName = b.Name;
        // Finds a free aside name: "A$BLOCK", then "A$BLOCK2", "A$BLOCK3", and so on until the
        // collection has no such name.
        string tmp = oldName + "$BLOCK";
        for (int k = 2; doc.BlockRecords.Contains(tmp); k++) tmp = oldName + "$BLOCK" + k;
        // Renames only when the file name matches the block name ignoring case, for example block
        // "DOOR" written to door.dwg; otherwise the old name is left as is.
        if (string.Equals(name, oldName, StringComparison.OrdinalIgnoreCase))
            ed.RunFn("Đổi tên block tạm",
                () => { b.Name = tmp; },
                () => { b.Name = oldName; });
        string xname = name;
        // Because any same-named block was renamed aside just above, the XREF usually gets the
        // plain file name; otherwise it gets _2, _3, and so on.
        for (int k = 2; doc.BlockRecords.Contains(xname); k++) xname = name + "_" + k;
        var xb = new BlockRecord(xname, XrefCache.StorePath(doc, full), false);
        xb.BlockEntity!.BasePoint = new XYZ(0, 0, 0);
        ed.RunFn("Tạo XREF " + xname,
            () => { if (!doc.BlockRecords.Contains(xb.Name)) doc.BlockRecords.Add(xb); },
            () => { if (doc.BlockRecords.Contains(xb.Name)) PurgeOps.DropBlock(doc, xb); });
        // The insert list is captured once, so undo points exactly these inserts back to b.
        var ins = InsertsOf(doc, b);
        ed.RunFn("Bản chèn trỏ XREF",
            () => { foreach (var i in ins) DynBlock.InsBlock.SetValue(i, xb); },
            () => { foreach (var i in ins) DynBlock.InsBlock.SetValue(i, b); },
            ins.Cast<Entity>().ToList());
        // If the block is no longer used, drop the old body.
        if (InsertsOf(doc, b).Count == 0)
            ed.RunFn("Bỏ block cũ " + oldName,
                () => { if (doc.BlockRecords.Contains(b.Name)) PurgeOps.DropBlock(doc, b); },
                () => { if (!doc.BlockRecords.Contains(b.Name)) doc.BlockRecords.Add(b); });
        XrefCache.SetHost(doc, XrefCache.HostPath(doc));
        xref = xb;
        return null;
    }

    static IEnumerable<Ask> BlockToXrefCmd(ScriptCtx c)
    {
        var doc = c.Doc;
        yield return c.Pick("BLOCKTOXREF: chọn một bản chèn của block cần đổi (Enter = gõ tên)",
            (Entity e) => e is Insert tb0 && tb0 is not TableEntity ? null : "không phải bản chèn block", null, "");
        // Ends only on None with no entity; any other answer without a picked Insert falls through
        // to the typed-name prompt.
        if (c.R.None && c.R.Ent == null) yield break;
        BlockRecord? b = null;
        // The DynBlock definition is tried first, and bi.Block is used when that gives null.
        if (c.R.Ent is Insert bi) b = DynBlock.Definition(bi) ?? bi.Block;
        else
        {
            yield return c.Text("tên block", "", false);
            if (c.R.None) yield break;
            string nm = (c.R.Text ?? "").Trim();
            if (!doc.BlockRecords.TryGetValue(nm, out b)) { c.Note("Không có block \"" + nm + "\""); yield break; }
        }
        if (b == null) yield break;
        if (b.IsDynamic) { c.Note("Block động — XREF làm mất tham số động, không đổi"); yield break; }
        string? host = XrefCache.HostPath(doc);
        // The default folder is the open drawing's folder, else BlockToXrefDir, else My Documents.
        string dir = Path.GetFullPath(host != null ? Path.GetDirectoryName(host)! : BlockToXrefDir ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        string def = Path.Combine(dir, MakeFileName(b.Name) + ".dwg");
        yield return c.Text("tệp XREF ghi ra", def, true);
        if (c.R.None) yield break;
        // Strips quotes, uses the default when empty, roots relative paths under dir and forces
        // the .dwg extension; for example, parts\door becomes dir\parts\door.dwg.
        string path = (c.R.Text ?? "").Trim().Trim('"');
        if (path.Length == 0) path = def;
        if (!Path.IsPathRooted(path)) path = Path.Combine(dir, path);
        if (!path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) path += ".dwg";
        // The compare ignores case and uses full paths, so a relative spelling of the open drawing
        // is also refused.
        if (host != null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(host), StringComparison.OrdinalIgnoreCase))
        { c.Note("Không ghi đè chính bản vẽ đang mở"); yield break; }
        if (File.Exists(path))
        {
            // The default is N; anything but Y, including None, stops without writing.
            yield return c.Key("tệp đã có — ghi đè? [Y có / N không]", "Y N", "N");
            if (c.R.None || c.R.Key != "Y") yield break;
        }
        // Counted before the conversion, because afterwards these inserts point at the XREF and no
        // longer count for b.
        int clients = InsertsOf(doc, b).Count;
        // Saved here because BlockToXref may rename b aside.
        string oldName = b.Name;
        string? err = BlockToXref(c.Ed, b, path, out var xref);
        if (err != null) { c.Note("BLOCKTOXREF: " + err); yield break; }
        c.Ed.Regen();
        c.Note("BLOCKTOXREF: block \"" + oldName + "\" → XREF " + xref!.Name + " (" + path + "), " + clients + " bản chèn");
    }

    static string MakeFileName(string s)
    {
        // Replaces each character the file system forbids in names with '_'; an empty result
        // becomes "block".
        foreach (char ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '_');
        return s.Length == 0 ? "block" : s;
    }

    // ═══ ACTRECORD / ACTSTOP / ACTPLAY ═══

    static IEnumerable<Ask> ActRecordCmd(ScriptCtx c)
    {
        if (c.C.Recording != null) { c.Note("Đang ghi thao tác rồi — ACTSTOP để dừng"); yield break; }
        // The recording list is created in a deferred action rather than during this iterator.
        c.Later(() => c.C.Recording = new List<string>());
        c.Note("Bắt đầu ghi thao tác — gõ lệnh / bấm điểm như thường, ACTSTOP để dừng và đặt tên. (Chọn đối tượng bằng bấm không ghi được: dùng W / C / L / P.)");
        yield break;
    }

    static IEnumerable<Ask> ActStopCmd(ScriptCtx c)
    {
        var rec = c.C.Recording;
        // Recording is cleared before the null check, so ACTSTOP always ends recording even when
        // nothing is saved.
        c.C.Recording = null;
        if (rec == null) { c.Note("Không đang ghi thao tác"); yield break; }
        while (rec.Count > 0 && IsStopToken(rec[rec.Count - 1])) rec.RemoveAt(rec.Count - 1);
        if (rec.Count == 0) { c.Note("Chưa ghi được thao tác nào"); yield break; }
        int k = 1;
        while (File.Exists(Path.Combine(MacroDir, "THAOTAC" + k + ".scr"))) k++;
        yield return c.Text("tên thao tác", "THAOTAC" + k, false);
        if (c.R.None) yield break;
        string name = MakeFileName((c.R.Text ?? "").Trim());
        if (name.Length == 0) name = "THAOTAC" + k;
        string path = Path.Combine(MacroDir, name + ".scr");
        try
        {
            Directory.CreateDirectory(MacroDir);
            // Written as UTF-8 without a byte order mark, one token per line.
            File.WriteAllLines(path, ScriptLines(rec), new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) { c.Note("Không ghi được " + path + ": " + ex.Message); yield break; }
        c.Note("Đã ghi " + rec.Count + " bước vào thao tác \"" + name + "\" (" + path + ") — ACTPLAY để chạy lại");
    }

    static bool IsStopToken(string t)
    {
        // Null-safe and case-insensitive, so "actstop " also matches.
        string u = (t ?? "").Trim().ToUpperInvariant();
        return u == "ACTSTOP" || u == "ARS";
    }

    /// <summary>Tokens as AutoCAD-script lines (quoted when they'd otherwise
    /// split) — plain text, usable in AutoCAD's SCRIPT too.</summary>
    public static List<string> ScriptLines(IEnumerable<string> toks)
    {
        // A token without a space is kept as is, and null becomes "". A token with a space loses
        // its inner quotes and is wrapped in quotes, so a "b" c becomes "a b c".
        return toks.Select(t => (t ?? "").IndexOf(' ') < 0 ? t ?? "" : "\"" + t!.Replace("\"", "") + "\"").ToList();
    }

    static IEnumerable<Ask> ActPlayCmd(ScriptCtx c)
    {
        // Names are sorted ignoring case, and the prompt default is the last one in that order.
        var names = Directory.Exists(MacroDir)
            ? Directory.GetFiles(MacroDir, "*.scr").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
        if (names.Count == 0) { c.Note("Chưa có thao tác nào đã ghi (ACTRECORD)"); yield break; }
        yield return c.Text("tên thao tác (? = danh sách)", names[names.Count - 1], false);
        if (c.R.None) yield break;
        string nm = (c.R.Text ?? "").Trim();
        if (nm == "?") { c.Report("Thao tác đã ghi", string.Join("\n", names) + "\n\n(" + MacroDir + ")"); yield break; }
        // The typed name goes through the same MakeFileName cleanup that ACTSTOP used when saving,
        // so both map to the same file.
        string path = Path.Combine(MacroDir, MakeFileName(nm) + ".scr");
        if (!File.Exists(path)) { c.Note("Không có thao tác \"" + nm + "\""); yield break; }
        var lines = File.ReadAllLines(path).ToList();
        // The lines are read now, but the script runs in a deferred action, which then shows the
        // message RunScript returns.
        c.Later(() =>
        {
            FileOps6.RunScript(c.C, lines, out var n);
            c.C.Note(n);
        });
        c.Note("Chạy thao tác \"" + nm + "\"");
    }

    // ═══ TINSERT (insert a block inside a table cell) ═══

    static IEnumerable<Ask> TInsertCmd(ScriptCtx c)
    {
        yield return c.Point("TINSERT: bấm vào ô bảng");
        if (c.R.None) yield break;
        double cx = c.R.X, cy = c.R.Y;
        TableEntity? tb = null;
        int row = -1, col = -1;
        // The first table in the current space whose CellAt reports a hit is used, and the search
        // stops there.
        foreach (var e in c.Ed.Space.Entities.OfType<TableEntity>())
        {
            if (TableGen.CellAt(e, cx, cy, out int r, out int cc)) { tb = e; row = r; col = cc; break; }
        }
        if (tb == null) { c.Note("Không có ô bảng tại điểm bấm"); yield break; }
        yield return c.Text("tên block (Enter = chọn một bản chèn; X = bỏ block khỏi ô)", UiMem.Get("tinsert_b") ?? "", false);
        if (c.R.None) yield break;
        string nm = (c.R.Text ?? "").Trim();
        BlockRecord? b = null;
        if (nm.Equals("X", StringComparison.OrdinalIgnoreCase))
        {
            // X only clears a cell that has block content; it then passes a null block with fit on
            // and scale 1.
            if (TableGen.BlockContent(tb.Rows[row].Cells[col]) == null) { c.Note("Ô không có block"); yield break; }
            TableGen.SetCellBlock(c.Ed, tb, row, col, null, true, 1);
            c.Note("Đã bỏ block khỏi ô (" + (row + 1) + ", " + (col + 1) + ")");
            yield break;
        }
        if (nm.Length == 0)
        {
            yield return c.Pick("chọn bản chèn của block",
                (Entity e) => e is Insert tb0 && tb0 is not TableEntity ? null : "không phải bản chèn block");
            if (c.R.None || c.R.Ent == null) yield break;
            var bi = (Insert)c.R.Ent;
            b = DynBlock.Definition(bi) ?? bi.Block;
        }
        else if (!c.Doc.BlockRecords.TryGetValue(nm, out b))
        { c.Note("Không có block \"" + nm + "\""); yield break; }
        if (b == null || b.Name.StartsWith("*") || XrefCache.IsXref(b))
        { c.Note("Block ẩn danh / XREF — không chèn vào ô"); yield break; }
        if (TableGen.BlockBounds(b) == null) { c.Note("Block trống"); yield break; }
        UiMem.Set("tinsert_b", b.Name);
        yield return c.Key("cỡ block [A tự vừa ô / S tỉ lệ]", "A S", "A");
        if (c.R.None) yield break;
        // Any key other than S means fit to the cell.
        bool fit = c.R.Key != "S";
        double sc = 1;
        if (!fit)
        {
            yield return c.Number("tỉ lệ block", c.Mem("tinsert_k", 1), null, false, false);
            if (c.R.None) yield break;
            // A non-positive entry keeps scale 1 and is not remembered.
            if (c.R.Num > 0) { sc = c.R.Num; c.SetMem("tinsert_k", sc); }
        }
        TableGen.SetCellBlock(c.Ed, tb, row, col, b, fit, sc);
        c.Note("TINSERT: block " + b.Name + " vào ô (" + (row + 1) + ", " + (col + 1) + ")" + (fit ? ", tự vừa ô" : ", tỉ lệ " + F(sc)));
    }

    // ═══ SUPERHATCH (pattern fill from a block) ═══

    /// <summary>World points where block b (uniform scale k, rotation rot
    /// about o) tiles a grid; kept cells overlap the polygon. Null when the
    /// block is geometry-less or the polygon's grid would be absurd.</summary>
    public static List<XY>? SuperHatchTiles(BlockRecord b, double k, double rot, XY o, IList<XY> poly, int max = 20000)
    {
        // bb holds xmin, ymin, xmax, ymax of the block, so the tile cell is the scaled bounding
        // box.
        double[]? bb = TableGen.BlockBounds(b);
        if (bb == null) return null;
        double sz = (bb[2] - bb[0]) * k, sh = (bb[3] - bb[1]) * k;
        // Written as !(x > eps) so a NaN size is rejected too.
        if (!(sz > 1e-9) || !(sh > 1e-9)) return null;
        double cr = Math.Cos(rot), sr = Math.Sin(rot);
        // w maps grid-frame coordinates (u along the rotated x axis, v along the rotated y axis)
        // from origin o to world.
        Func<double, double, XY> w = (u, v) => new XY(o.X + u * cr - v * sr, o.Y + u * sr + v * cr);
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var p in poly)
        {
            double dx = p.X - o.X, dy = p.Y - o.Y;
            // Inverse rotation of each polygon vertex into the grid frame, giving the polygon's
            // extent in grid units.
            double u = dx * cr + dy * sr, v = -dx * sr + dy * cr;
            x0 = Math.Min(x0, u); x1 = Math.Max(x1, u);
            y0 = Math.Min(y0, v); y1 = Math.Max(y1, v);
        }
        // Cell index range covering that extent; for example, sz = 2 and u from 0.5 to 5 give i0 =
        // 0 and i1 = ceil(2.5) - 1 = 2, which covers 0 to 6.
        int i0 = (int)Math.Floor(x0 / sz), i1 = (int)Math.Ceiling(x1 / sz) - 1;
        int j0 = (int)Math.Floor(y0 / sh), j1 = (int)Math.Ceiling(y1 / sh) - 1;
        // Candidate cells are capped at four times max, and long math keeps the product from
        // overflowing int.
        if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) > (long)max * 4) return null;
        var ring = new[] { poly.SelectMany(p => new[] { p.X, p.Y }).ToArray() };
        var res = new List<XY>();
        for (int i = i0; i <= i1; i++)
            for (int j = j0; j <= j1; j++)
            {
                var c0 = w(i * sz, j * sh); var c1 = w((i + 1) * sz, j * sh);
                var c2 = w((i + 1) * sz, (j + 1) * sh); var c3 = w(i * sz, (j + 1) * sh);
                var overlap = new[] { new[] { c0.X, c0.Y, c1.X, c1.Y, c2.X, c2.Y, c3.X, c3.Y } };
                // Skips cells whose overlap with the polygon is under 1e-9 of the cell area, such
                // as cells that touch it only along an edge.
                if (Math.Abs(PolyOps.Area(PolyOps.Intersect(overlap, new[] { ring }))) < 1e-9 * sz * sh) continue;
                // Shifts the cell corner by the rotated, scaled bounds minimum so the block's
                // lower-left bound lands on the corner. With rot 0, k 2, minimum (1,1) and corner
                // (10,0), the insert point is (8,-2).
                res.Add(new XY(c0.X - k * (bb[0] * cr - bb[1] * sr), c0.Y - k * (bb[0] * sr + bb[1] * cr)));
                // More than max kept tiles makes the whole result null, just like an oversized
                // grid.
                if (res.Count > max) return null;
            }
        return res;
    }

    /// <summary>
    /// Signed shoelace area, positive for counterclockwise order; for the square
    /// (0,0),(1,0),(1,1),(0,1) it gives 1.
    /// </summary>
    static double Shoelace(IList<XY> p)
    {
        double a = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var q1 = p[i]; var q2 = p[(i + 1) % p.Count];
            a += q1.X * q2.Y - q2.X * q1.Y;
        }
        return a / 2;
    }

    static IEnumerable<Ask> SuperHatchCmd(ScriptCtx c)
    {
        var doc = c.Doc;
        yield return c.Text("SUPERHATCH: tên block lát (Enter = chọn một bản chèn)", UiMem.Get("superhatch_b") ?? "", false);
        if (c.R.None) yield break;
        string nm = (c.R.Text ?? "").Trim();
        BlockRecord? b = null;
        if (nm.Length == 0)
        {
            yield return c.Pick("chọn bản chèn của block lát",
                (Entity e) => e is Insert tb0 && tb0 is not TableEntity ? null : "không phải bản chèn block");
            if (c.R.None || c.R.Ent == null) yield break;
            var bi = (Insert)c.R.Ent;
            b = DynBlock.Definition(bi) ?? bi.Block;
        }
        else if (!doc.BlockRecords.TryGetValue(nm, out b))
        { c.Note("Không có block \"" + nm + "\""); yield break; }
        if (b == null || b.Name.StartsWith("*") || XrefCache.IsXref(b) || TableGen.BlockBounds(b) == null)
        { c.Note("Block ẩn danh / XREF / trống — không lát được"); yield break; }
        UiMem.Set("superhatch_b", b.Name);
        yield return c.Number("tỉ lệ", c.Mem("superhatch_k", 1), null, false, false);
        if (c.R.None) yield break;
        // A non-positive scale falls back to 1, and that value is remembered.
        double k = c.R.Num > 0 ? c.R.Num : 1;
        c.SetMem("superhatch_k", k);
        yield return c.Number("góc xoay (độ)", c.Mem("superhatch_a", 0), null, false, true);
        if (c.R.None) yield break;
        double ang = c.R.Num;
        c.SetMem("superhatch_a", ang);
        yield return c.Point("điểm bên trong vùng [S chọn đường kín]", null, "S");
        if (c.R.None) yield break;
        // The area: a picked closed curve, or — for a point pick — the
        // boundary engine's largest loop.
        List<XY>? poly = null;
        int holes = 0;
        if (c.R.Is("S"))
        {
            // Arc is excluded explicitly because it passes the Circle type test but is not closed.
            yield return c.Pick("chọn đường kín (đa tuyến kín, tròn, elip, spline kín)",
                (Entity e) => e is LwPolyline ? null
                    : e is Circle && e is not Arc ? null
                    : e is Ellipse or Spline ? null : "không phải đường kín");
            if (c.R.None || c.R.Ent == null) yield break;
            var bx = KtModel.Box(c.R.Ent);
            // The flattening tolerance is 1/500 of the larger box side, so a box 50 wide gives
            // 0.1; with no box it falls back to a span of 1000.
            double span = bx == null ? 1000 : Math.Max(bx[2] - bx[0], bx[3] - bx[1]);
            poly = ClipPolygon(c.R.Ent, span / 500);
        }
        else
        {
            var r = c.C.ScriptRegion(c.R.X, c.R.Y, out string err);
            if (r == null) { c.Note(err ?? "Không thấy vùng kín"); yield break; }
            // Holes are only counted for the final message; the clip below uses a single outer
            // loop.
            holes = r.Holes.Count;
            foreach (var path in r.Paths)
            {
                var loop = LoopPolyline(path);
                var bx = KtModel.Box(loop);
                double span = bx == null ? 1000 : Math.Max(bx[2] - bx[0], bx[3] - bx[1]);
                var pl = ClipPolygon(loop, span / 500);
                // Absolute areas are compared because loop orientation may be either way; the
                // largest loop wins.
                if (pl != null && (poly == null || Math.Abs(Shoelace(pl)) > Math.Abs(Shoelace(poly))))
                    poly = pl;
            }
        }
        if (poly == null) { c.Note("Không đọc được biên"); yield break; }
        // Anchoring the grid at the polygon's bounding-box minimum makes tiling start at its
        // lower-left corner.
        XY o = new XY(poly.Min(p => p.X), poly.Min(p => p.Y));
        var tiles = SuperHatchTiles(b, k, ang * Math.PI / 180, o, poly);
        if (tiles == null) { c.Note("Quá nhiều ô lát (> 20 000) — tăng tỉ lệ"); yield break; }
        if (tiles.Count == 0) { c.Note("Không có ô nào trong vùng"); yield break; }
        int gi = 1;
        while (doc.BlockRecords.Contains("SUPERHATCH" + gi)) gi++;
        var gb = new BlockRecord("SUPERHATCH" + gi);
        foreach (var t in tiles)
        {
            var ins = CadEditor.InsertOf(b);
            ins.InsertPoint = new XYZ(t.X, t.Y, 0);
            // Each tile gets the same uniform scale k and a rotation converted to radians,
            // matching the frame SuperHatchTiles used.
            ins.XScale = ins.YScale = ins.ZScale = k;
            ins.Rotation = ang * Math.PI / 180;
            gb.Entities.Add(ins);
        }
        // The tile block is added in an undoable step before the host insert that refers to it.
        c.Ed.RunFn("Block " + gb.Name, () => { if (!doc.BlockRecords.Contains(gb.Name)) doc.BlockRecords.Add(gb); },
            () => { if (doc.BlockRecords.Contains(gb.Name)) PurgeOps.DropBlock(doc, gb); });
        var host = CadEditor.InsertOf(doc.BlockRecords[gb.Name]);
        OnLayer(c, host);
        c.Ed.AddEntities(new List<Entity> { host }, "SUPERHATCH");
        // The host insert is clipped to the outer boundary polygon only, so islands remain filled.
        XClipStep(c, new List<Insert> { host }, i => XClip.SetPolygon(i, poly), "SUPERHATCH cắt theo biên");
        c.Note("SUPERHATCH: " + tiles.Count + " ô block " + b.Name + " (block " + gb.Name + ", cắt theo biên " + poly.Count + " đỉnh)"
            + (holes > 0 ? " — " + holes + " đảo KHÔNG cắt (XCLIP một biên)" : ""));
    }

    static string? DictVar(CadDocument doc, string name)
    {
        // Any failure while reading the variable is reported as null.
        try { return doc.DictionaryVariables.GetValue(name); }
        catch { return null; }
    }

    static void SetDictVar(CadDocument doc, string name, string? value)
    {
        // A null value removes an existing variable and does nothing when it is absent; a non-null
        // value updates it or adds it.
        if (doc.DictionaryVariables.TryGet(name, out DictionaryVariable v))
        {
            if (value == null) { doc.DictionaryVariables.Remove(name); return; }
            v.Value = value;
            return;
        }
        if (value != null) doc.DictionaryVariables.Add(new DictionaryVariable(name, value));
    }

    static void DictVarStep(CadEditor ed, string name, string? value, string label)
    {
        // The old value is read before the change, so undo restores it, and a null old value makes
        // undo remove the variable.
        string? old = DictVar(ed.Doc, name);
        ed.RunFn(label,
            () => SetDictVar(ed.Doc, name, value),
            () => SetDictVar(ed.Doc, name, old),
            new List<Entity>());
    }
}
