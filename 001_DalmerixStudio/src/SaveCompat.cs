/*
 * Writes a CadDocument to a DWG file in an older AutoCAD version by changing a reopened copy of
 * the drawing at save time, not the document passed in. Writable limits the requested version to a
 * range this code writes. Conversions and NeedsConversion report what a save to that version will
 * change. SaveConverted does the save: it writes a temporary file, reopens it with
 * DalmerixCad.Open, rewrites tables and multileaders in the reopened document, saves that to the
 * target path and deletes the temporary file. Tables that are replaced keep their handle on the
 * INSERT that takes their place, which is set through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ACadSharp;
using Entities = ACadSharp.Entities;
using XData = ACadSharp.XData;

namespace Dalmerix.Studio;

/// <summary>Chuyển đổi khi lưu xuống dạng AutoCAD cũ — bản vẽ luôn ở dạng mới nhất, biến đổi lúc ghi file.
/// Bảng đọc từ bản vẽ trước 2010 được nâng cấp hoặc thành khối; đích trước 2010: bảng → khối (giữ nguyên hình),
/// đích trước 2007: mleader → đường + chữ.</summary>
public static class SaveCompat
{
    /// <summary>
    /// Unknown, or anything newer than AC1032, becomes AC1032 with no note. Anything older than
    /// AC1015 becomes AC1015, and note is set so the caller can tell the user. Versions in between
    /// are returned unchanged; for example, AC1014 gives AC1015 with a note.
    /// </summary>
    public static ACadVersion Writable(ACadVersion v, out string note)
    {
        note = null;
        if (v == ACadVersion.Unknown || (short)v > (short)ACadVersion.AC1032) return ACadVersion.AC1032;
        if ((short)v < (short)ACadVersion.AC1015) { note = "dạng " + v + " quá cũ — đã lưu dạng AutoCAD 2000"; return ACadVersion.AC1015; }
        return v;
    }

    /// <summary>
    /// Takes entities from every block record, not only model space, so all counts below include
    /// entities inside block definitions.
    /// </summary>
    static IEnumerable<Entities.Entity> All(CadDocument d) => d.BlockRecords.SelectMany(b => b.Entities);
    /// <summary>
    /// Only targets older than AC1021 need multileaders turned into plain geometry; AC1021 and
    /// later keep them.
    /// </summary>
    static bool ConvertsMLeader(ACadVersion v) => (short)v < (short)ACadVersion.AC1021;

    /// <summary>
    /// Builds readable notes that follow the same split by version as NeedsConversion and
    /// SaveConverted. An empty list means nothing is reported, but old tables that can be upgraded
    /// may still be rewritten.
    /// </summary>
    public static List<string> Conversions(CadDocument d, ACadVersion v)
    {
        var notes = new List<string>();
        if ((short)v >= (short)ACadVersion.AC1024)
        {
            // Counts only the old-format tables that CanUpgrade rejects, since only those become
            // blocks. The cast holds because OldFormatTable already checked the type.
            int nOld = All(d).Count(e => OldFormatTable(e) && !CanUpgrade((Entities.TableEntity)e));
            if (nOld > 0) notes.Add(nOld + " bảng của bản vẽ dạng cũ (trước 2010) → khối (giữ hình; AutoCAD mở được)");
            return notes;
        }
        // Tables for which DalmerixCad.RawKept(e, v) is true are left out, using the same filter
        // as the INSERT path in SaveConverted.
        int nt = All(d).Count(e => e is Entities.TableEntity && !DalmerixCad.RawKept(e, v));
        // Multileaders are counted only when the target is older than AC1021.
        int nm = ConvertsMLeader(v) ? All(d).Count(e => e is Entities.MultiLeader) : 0;
        if (nt > 0) notes.Add(nt + " bảng → khối (AutoCAD đời cũ không sửa được như bảng)");
        if (nm > 0) notes.Add(nm + " ghi chú MLEADER → đường + chữ");
        return notes;
    }

    public static bool NeedsConversion(CadDocument d, ACadVersion v)
    {
        // For AC1024 and later, any old-format table counts, even one that can be upgraded,
        // because SaveConverted rewrites those tables too.
        if ((short)v >= (short)ACadVersion.AC1024) return All(d).Any(OldFormatTable);
        return All(d).Any(e => (e is Entities.TableEntity && !DalmerixCad.RawKept(e, v)) || (e is Entities.MultiLeader && ConvertsMLeader(v)));
    }

    /// <summary>Bảng đọc từ bản vẽ trước 2010 — dữ liệu dạng cũ.</summary>
    public static bool OldFormatTable(Entities.Entity e) => e is Entities.TableEntity s && (short)s.DalmerixRawVersion > 0 && (short)s.DalmerixRawVersion < (short)ACadVersion.AC1024;

    public static void SaveConverted(CadDocument d, string path, ACadVersion v)
    {
        // A new GUID gives each save its own temporary file. The finally block deletes it and
        // ignores any error from the delete, so an exception from saving still reaches the caller.
        string tmp = Path.Combine(Path.GetTempPath(), "lorlefen_ha_" + Guid.NewGuid().ToString("N") + ".dwg");
        try
        {
            // Old tables are collected from d by handle before the save, because the reopened
            // document has new objects. The loop matches reopened tables to their originals by
            // handle and passes the original as the data source for UpgradeTable.
            if ((short)v >= (short)ACadVersion.AC1024)
            {
                // Bảng dạng cũ (trước 2010): lưu trung gian, mở lại rồi nâng cấp từng bảng từ dữ liệu gốc;
                // bảng không nâng được thì thành khối.
                var olds = new Dictionary<ulong, Entities.TableEntity>();
                foreach (var e in All(d).Where(OldFormatTable)) olds[e.Handle] = (Entities.TableEntity)e;
                DalmerixCad.SaveAsIs(d, tmp, v);
                var r = DalmerixCad.Open(tmp);
                // The block records and their entities are copied with ToList because
                // TableToInsert removes and adds entities while the loop runs.
                foreach (var b in r.BlockRecords.ToList())
                    foreach (var t in b.Entities.OfType<Entities.TableEntity>().Where(x => olds.ContainsKey(x.Handle)).ToList())
                    {
                        // If the upgrade is refused, the reopened table is replaced by an INSERT
                        // of its block.
                        if (!UpgradeTable(t, olds[t.Handle]))
                            TableToInsert(r, b, t);
                    }
                DalmerixCad.SaveAsIs(r, path, v);
                return;
            }
            // This path runs for targets below AC1024 when no multileader has to be converted:
            // either the target is AC1021 or later, or the drawing has none.
            if (!(ConvertsMLeader(v) && All(d).Any(e => e is Entities.MultiLeader)))
            {
                // Không có MLEADER cần đổi: lưu trung gian, rồi thay mỗi bảng bằng INSERT trỏ tới khối hình của nó.
                HashSet<string> had;
                // Notes is shared and static, so it is read under a lock. These keys are the notes
                // that existed before this save.
                lock (DalmerixCad.Notes) had = new HashSet<string>(DalmerixCad.Notes.Keys);
                // Each table is paired with its owner's handle and taken from d, so placement,
                // layer and block come from the original entity.
                var tabs = d.BlockRecords.SelectMany(b => b.Entities.OfType<Entities.TableEntity>().Where(t => !DalmerixCad.RawKept(t, v))
                                                          .Select(t => new KeyValuePair<ulong, Entities.TableEntity>(b.Handle, t))).ToList();
                DalmerixCad.SaveAsIs(d, tmp, v);
                // Removes only the notes that this intermediate save added and whose key contains
                // "TableEntity". Older notes and other new notes stay.
                lock (DalmerixCad.Notes) foreach (var k in DalmerixCad.Notes.Keys.Where(k => !had.Contains(k) && k.Contains("TableEntity")).ToList()) DalmerixCad.Notes.Remove(k);
                var r = DalmerixCad.Open(tmp);
                foreach (var p in tabs)
                {
                    // If the owner or the table's block cannot be found by handle in the reopened
                    // document, that table gets no INSERT.
                    if (!r.TryGetCadObject<ACadSharp.Tables.BlockRecord>(p.Key, out var owner)) continue;
                    if (p.Value.Block == null || !r.TryGetCadObject<ACadSharp.Tables.BlockRecord>(p.Value.Block.Handle, out var blk)) continue;
                    // InsertForTable only adds an INSERT; it does not touch the reopened
                    // document's own table entities.
                    InsertForTable(r, owner, blk, p.Value);
                }
                DalmerixCad.SaveAsIs(r, path, v);
                return;
            }
            // lưu trung gian dạng 2018, đổi bảng → khối và MLEADER → hình học, rồi lưu dạng đích.
            DalmerixCad.Save(d, tmp, ACadVersion.AC1032);
            var c = DalmerixCad.Open(tmp);
            Convert(c);
            DalmerixCad.Save(c, path, v);
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    // ---- BẢNG DẠNG CŨ → ĐẦY ĐỦ: giữ CHỮ trong ô + cỡ ô hàng/cột ----
    const int OldCellAlign = 1, OldCellTextHeight = 32, OldCellUnknown = 0x40000, OldMarginH = 0x8, OldMarginV = 0x10,
        OldAligns = 0x1C000, OldHeights = 0x700000;

    /// <summary>Chỉ nâng được bảng dạng cũ đơn giản: mỗi ô một giá trị chữ, không cờ lạ. Còn lại lùi về khối.</summary>
    public static bool CanUpgrade(Entities.TableEntity s)
    {
        // An upgrade is refused unless ValueFlag has the OldMarginV bit. Every override key must
        // start with "T:", and the "T:flags" value may only use the margin, alignment and height
        // bits.
        if ((s.ValueFlag & OldMarginV) == 0) return false;
        foreach (var ov in s.DalmerixOldOverrides)
        {
            if (ov.Key == "T:flags") { if (((int)ov.Value & ~(OldMarginH | OldMarginV | OldAligns | OldHeights)) != 0) return false; continue; }
            if (!ov.Key.StartsWith("T:", StringComparison.Ordinal)) return false;
        }
        int cols = s.Columns.Count;
        // The table must be a full rectangle with at least one row and one column. Every row must
        // have exactly Columns.Count cells.
        if (cols == 0 || s.Rows.Count == 0) return false;
        foreach (var rw in s.Rows)
        {
            if (rw.Cells.Count != cols) return false;
            foreach (var cell in rw.Cells)
            {
                // Each cell must be a plain value cell with no linked data and at most one content
                // item.
                if (cell.Type != Entities.TableEntity.CellType.Value || cell.HasLinkedData || cell.Contents.Count > 1) return false;
                if ((cell.DalmerixOldFlags & ~(OldCellAlign | OldCellTextHeight | OldCellUnknown)) != 0) return false;   // bit lạ → lùi
                foreach (var ct in cell.Contents)
                {
                    // The content may only be of type Unknown or Value, holding a String or
                    // Unknown value. Anything else sends the table to the block fallback.
                    if ((ct.ContentType != Entities.TableEntity.TableCellContentType.Unknown && ct.ContentType != Entities.TableEntity.TableCellContentType.Value)
                        || (ct.CadValue.ValueType != CadValueType.String && ct.CadValue.ValueType != CadValueType.Unknown)) return false;
                }
            }
        }
        return true;
    }

    /// <summary>STYLEOVERRIDE mặc định cho một loại ô: có dữ liệu, không cờ ghi đè.</summary>
    static ACadSharp.Objects.TableStyle.CellStyle Overrides(ACadSharp.Objects.TableStyle.CellStyleType type)
    {
        // Returns a fresh style with data but no override flags, Scale 1, Alignment 1, Flow layout
        // and text height 0.18. UpgradeTable uses it for the table, each row and each cell, then
        // adds flags only for the properties it fills.
        var so = new ACadSharp.Objects.TableStyle.CellStyle(); so.HasData = true; so.Type = type;
        so.DalmerixStyleOverrideFlags = 0;
        so.PropertyOverrideFlags = 0;
        so.BackgroundColor = new Color(0, 0, 0);
        so.ContentLayoutFlags = ACadSharp.Objects.TableStyle.CellContentLayoutFlags.Flow; so.Alignment = 1;
        so.Scale = 1.0; so.TextHeight = 0.18; so.ValueDataType = 0x200;
        return so;
    }

    /// <summary>
    /// Gives the stored override only when it is a double; a value of any other type falls back to
    /// def.
    /// </summary>
    static double OldNum(Entities.TableEntity s, string key, double def) => s.DalmerixOldOverrides.TryGetValue(key, out var o) && o is double d ? d : def;

    /// <summary>
    /// Converts any stored value with Convert.ToInt32; a missing key gives def.
    /// </summary>
    static int OldInt(Entities.TableEntity s, string key, int def) => s.DalmerixOldOverrides.TryGetValue(key, out var o) ? System.Convert.ToInt32(o) : def;

    /// <summary>Ghi dữ liệu bảng trước 2010 (s) vào bảng đọc lại (t) theo dạng ô & STYLEOVERRIDE mới.
    /// Trả false nếu không nâng được.</summary>
    public static bool UpgradeTable(Entities.TableEntity t, Entities.TableEntity s)
    {
        // s is the table read from the original document and t the reopened one. If CanUpgrade
        // fails or the row or column counts differ, it returns false before changing t.
        if (!CanUpgrade(s) || t.Rows.Count != s.Rows.Count || t.Columns.Count != s.Columns.Count) return false;

        int ft = OldInt(s, "T:flags", 0);
        int rows = s.Rows.Count, cols = s.Columns.Count;

        var style = t.Style;
        // With no style, both title and header count as shown. This decides each row's role below:
        // if both are shown, row 0 is Title, row 1 is Header and the rest are Data; if the title
        // is suppressed, row 0 is Header.
        bool title = style == null || !style.SuppressTitle, header = style == null || !style.SuppressHeaderRow;
        ACadSharp.Objects.TableStyle.CellStylePropertyFlags markPropertyFlags =
            (ACadSharp.Objects.TableStyle.CellStylePropertyFlags)(0x400 | 0x800 | 0x1000 | 0x2000);
        // If T:flags has either margin bit, the table override gets its margins from the old
        // overrides. Otherwise it falls back to the style's margins or 0.06. Bottom and right copy
        // the vertical and horizontal values.
        bool marginMarked = (ft & (OldMarginH | OldMarginV)) != 0;

        // STYLEOVERRIDE toàn bảng
        var tableOv = Overrides(ACadSharp.Objects.TableStyle.CellStyleType.FormattedTableData);
        if (marginMarked)
        {
            double hMargin = OldNum(s, "T:HorizontalCellMargin", style?.HorizontalCellMargin ?? 0.06);
            double vMargin = OldNum(s, "T:VerticalCellMargin", style?.VerticalCellMargin ?? 0.06);
            tableOv.DalmerixStyleOverrideFlags = markPropertyFlags;
            tableOv.MarginOverrideFlags = ACadSharp.Objects.TableStyle.MarginFlags.Override;
            tableOv.VerticalMargin = vMargin; tableOv.HorizontalMargin = hMargin; tableOv.BottomMargin = vMargin; tableOv.RightMargin = hMargin;
            tableOv.MarginHorizontalSpacing = 0.18; tableOv.MarginVerticalSpacing = 0.18;
        }
        TableGen.CopyStyleInto(t.CellStyleOverride, tableOv);

        // cột
        for (int c = 0; c < cols; c++)
        {
            // Columns keep their old widths, lose their style and get an empty Column-type
            // override.
            t.Columns[c].Width = s.Columns[c].Width;
            t.Columns[c].CellStyle = null;
            t.Columns[c].CellStyleOverride = new ACadSharp.Objects.TableStyle.CellStyle { Type = ACadSharp.Objects.TableStyle.CellStyleType.Column };
        }

        // dòng + ô
        for (int r = 0; r < rows; r++)
        {
            var row = t.Rows[r]; var orow = s.Rows[r];
            // For example, with title and header shown, r = 1 gives "Header", and this name also
            // picks the row override keys below.
            string baseCell = (title && r == 0) ? "Title" : (header && r == (title ? 1 : 0)) ? "Header" : "Data";
            row.Height = orow.Height;
            row.CellStyle = baseCell == "Title" ? ACadSharp.Objects.TableStyle.CellStyle.DefaultTitleCellStyle
                          : baseCell == "Header" ? ACadSharp.Objects.TableStyle.CellStyle.DefaultHeaderCellStyle
                          : ACadSharp.Objects.TableStyle.CellStyle.DefaultDataCellStyle;
            var rso = Overrides(ACadSharp.Objects.TableStyle.CellStyleType.Row);
            var rowFlags = marginMarked ? markPropertyFlags : (ACadSharp.Objects.TableStyle.CellStylePropertyFlags)0;
            // Looks up "T:TitleRowAlign", "T:HeaderRowAlign" or "T:DataRowAlign" for the row's
            // role. If one is found, it adds flag bit OldMarginV and sets the alignment; for
            // example, T:DataRowAlign = 2 gives rso.Alignment 2 on every data row.
            if (s.DalmerixOldOverrides.TryGetValue("T:" + baseCell + "RowAlign", out var ra))
            {
                rowFlags |= (ACadSharp.Objects.TableStyle.CellStylePropertyFlags)OldMarginV;
                rso.Alignment = System.Convert.ToInt32(ra);
            }
            // A row text height is used only when stored as a double, and it adds flag 0x80.
            if (s.DalmerixOldOverrides.TryGetValue("T:" + baseCell + "RowHeight", out var rh) && rh is double rhd)
            {
                rowFlags |= (ACadSharp.Objects.TableStyle.CellStylePropertyFlags)0x80;
                rso.TextHeight = rhd;
            }
            rso.DalmerixStyleOverrideFlags = rowFlags;
            row.CellStyleOverride = rso;

            for (int c = 0; c < cols; c++)
            {
                var oc = orow.Cells[c];
                // Every cell is rebuilt from scratch. The old cell supplies only its alignment,
                // text and text height.
                var newCell = new Entities.TableEntity.Cell();
                // STYLEOVERRIDE của ô: căn phục hồi từ giá trị gốc
                var so = Overrides(ACadSharp.Objects.TableStyle.CellStyleType.Cell);
                // Alignment is restored only when the old cell has the OldCellAlign bit and a
                // positive alignment value.
                if ((oc.DalmerixOldFlags & OldCellAlign) != 0 && (int)oc.StyleOverride.CellAlignment > 0)
                {
                    so.DalmerixStyleOverrideFlags = (ACadSharp.Objects.TableStyle.CellStylePropertyFlags)OldMarginV;
                    so.Alignment = (int)oc.StyleOverride.CellAlignment;
                }
                TableGen.CopyStyleInto(newCell.StyleOverride, so);

                // CHỈ dữ liệu từ bộ đọc; không suy ngược cỡ chữ hiệu dụng.
                string txt = TableGen.Text(oc);
                // A text height override needs both the OldCellTextHeight bit and a positive
                // height.
                bool hasTextHeight = (oc.DalmerixOldFlags & OldCellTextHeight) != 0 && oc.StyleOverride.TextHeight > 0;
                // Empty text counts as none. A cell with neither text nor height gets no content
                // and stays empty.
                if (txt.Length == 0) txt = null;
                if (txt != null || hasTextHeight)
                {
                    var cont = new Entities.TableEntity.CellContent { ContentType = Entities.TableEntity.TableCellContentType.Value };
                    var fmt = cont.Format; fmt.HasData = true; fmt.Alignment = 1; fmt.Scale = 1.0;
                    fmt.TextHeight = hasTextHeight ? oc.StyleOverride.TextHeight : 0.18;

                    // Cells with text store a String value with the text also as its formatted
                    // value. Cells with only a height get a different value flag and data type.
                    if (txt != null)
                    {
                        cont.CadValue.SetValue(txt, CadValueType.String);
                        cont.CadValue.Flags = 6; cont.CadValue.FormattedValue = txt;
                        fmt.ValueDataType = 0x4; fmt.PropertyOverrideFlags = (ACadSharp.Objects.TableStyle.CellStylePropertyFlags)(0x1 | 0x2);
                    }
                    else  // không text nhưng có cỡ chữ
                    {
                        cont.CadValue.Flags = 3; fmt.ValueDataType = 0x200;
                    }
                    // The height flag is OR-ed onto whichever flags the branch above set.
                    if (hasTextHeight) fmt.PropertyOverrideFlags |= (ACadSharp.Objects.TableStyle.CellStylePropertyFlags)0x80;
                    newCell.Contents.Add(cont);
                }
                row.Cells[c] = newCell;
            }
        }

        // MERGE
        t.MergedCellRanges.Clear();
        // Merges are copied into new CellRange objects, so t does not share range objects with s.
        foreach (var mr in s.MergedCellRanges)
            t.MergedCellRanges.Add(new Entities.TableEntity.CellRange { TopRowIndex = mr.TopRowIndex, LeftColumnIndex = mr.LeftColumnIndex, BottomRowIndex = mr.BottomRowIndex, RightColumnIndex = mr.RightColumnIndex });

        // The break range covers rows 0 to rows - 1. CanUpgrade has already ensured there is at
        // least one row.
        t.DalmerixSetBreakRowRange(0, rows - 1, CSMath.XYZ.Zero);
        t.ValueFlag = 0;

        // The round-trip extension record is removed from the extension dictionary when it is
        // present.
        if (t.XDictionary != null && t.XDictionary.ContainsKey("ACAD_XREC_ROUNDTRIP")) t.XDictionary.Remove("ACAD_XREC_ROUNDTRIP");
        return true;
    }

    /// <summary>
    /// Used by the INSERT path. c is the reopened document and t the original table, so layer and
    /// linetype are looked up by name in c so the INSERT points at c's own records. Names not found
    /// leave the INSERT's defaults.
    /// </summary>
    static void InsertForTable(CadDocument c, ACadSharp.Tables.BlockRecord owner, ACadSharp.Tables.BlockRecord blk, Entities.TableEntity t)
    {
        // An anonymous *T block is renamed to the first free *U name; for example, if *U1 and *U2
        // exist, it becomes *U3.
        if (blk.Name.StartsWith("*T", StringComparison.OrdinalIgnoreCase))
        {
            int k = 1;
            while (c.BlockRecords.Contains("*U" + k)) k++;
            blk.Name = "*U" + k;
        }
        var ins = CadEditor.InsertOf(blk);
        ins.InsertPoint = t.InsertPoint; ins.XScale = t.XScale; ins.YScale = t.YScale; ins.ZScale = t.ZScale;
        ins.Rotation = t.Rotation; ins.Normal = t.Normal;
        if (t.Layer != null && c.Layers.TryGetValue(t.Layer.Name, out var lay)) ins.Layer = lay;
        if (t.LineType != null && c.LineTypes.TryGetValue(t.LineType.Name, out var lt)) ins.LineType = lt;
        ins.Color = t.Color; ins.LineTypeScale = t.LineTypeScale; ins.LineWeight = t.LineWeight;
        ins.Transparency = t.Transparency; ins.IsInvisible = t.IsInvisible;
        // The table's handle is reused only when it is nonzero and no object in c already has it.
        if (t.Handle != 0 && !c.TryGetCadObject<CadObject>(t.Handle, out _)) HandleProp.SetValue(ins, t.Handle);
        owner.Entities.Add(ins);
        // Extended data is copied per application by name into new record lists, after the INSERT
        // is added to its owner.
        foreach (var kv in t.ExtendedData.ToList())
            ins.ExtendedData.Add(kv.Key.Name, new XData.ExtendedData(kv.Value.Records.ToList()));
    }

    /// <summary>
    /// Goes through snapshots of every block record and its entities because entities are removed
    /// and added during the loop. Returns how many entities were replaced; for example, two tables
    /// and one MLEADER give 3. With mleaders false, only tables are replaced.
    /// </summary>
    public static int Convert(CadDocument c, bool mleaders = true)
    {
        int n = 0;
        foreach (var owner in c.BlockRecords.ToList())
        {
            int nowner = 0;
            foreach (var e in owner.Entities.ToList())
            {
                if (e is Entities.TableEntity tbl) { TableToInsert(c, owner, tbl); nowner++; }
                else if (mleaders && e is Entities.MultiLeader ml) { ExplodeMLeader(owner, ml); nowner++; }
            }
            // The sort table is rebuilt with only the entries whose entity is still in the owner,
            // compared by reference. New INSERTs and exploded pieces get no entry.
            if (nowner > 0 && owner.SortEntitiesTable != null)
            {
                // giữ thứ tự vẽ của những đối tượng còn trong khối.
                var live = new HashSet<Entities.Entity>(owner.Entities, ReferenceEqualityComparer.Instance);
                var keep = owner.SortEntitiesTable.Where(so => so.Entity != null && live.Contains(so.Entity)).Select(so => new { so.Entity, so.SortHandle }).ToList();
                owner.SortEntitiesTable.Clear();
                foreach (var k in keep) owner.SortEntitiesTable.Add(k.Entity, k.SortHandle);
            }
            n += nowner;
        }
        return n;
    }

    static void CopyCommon(Entities.Entity from, Entities.Entity to)
    {
        // Layer and LineType are copied as references, so source and target must belong to the
        // same document.
        to.Layer = from.Layer; to.Color = from.Color; to.LineType = from.LineType;
        to.LineTypeScale = from.LineTypeScale; to.LineWeight = from.LineWeight;
        to.Transparency = from.Transparency; to.IsInvisible = from.IsInvisible;
    }

    /// <summary>Xoá bảng, thay bằng INSERT trỏ tới khối hình của bảng; cỡ/vị trí/góc giữ nguyên.
    /// Handle cũ của bảng được giữ cho INSERT.</summary>
    static void TableToInsert(CadDocument c, ACadSharp.Tables.BlockRecord owner, Entities.TableEntity t)
    {
        // The table is removed first and its handle saved. If its block is null or not registered
        // under its name in c, the table is dropped with nothing in its place.
        var blk = t.Block; ulong h = t.Handle;
        owner.Entities.Remove(t);
        if (blk == null || !c.BlockRecords.Contains(blk.Name)) return;
        if (blk.Name.StartsWith("*T", StringComparison.OrdinalIgnoreCase))
        {
            int k = 1;
            while (c.BlockRecords.Contains("*U" + k)) k++;
            blk.Name = "*U" + k;
        }
        var ins = CadEditor.InsertOf(blk);
        ins.InsertPoint = t.InsertPoint; ins.XScale = t.XScale; ins.YScale = t.YScale; ins.ZScale = t.ZScale;
        ins.Rotation = t.Rotation; ins.Normal = t.Normal;
        CopyCommon(t, ins);
        // Extended data của bảng chép sang INSERT.
        foreach (var kv in t.ExtendedData.ToList())
            ins.ExtendedData.Add(kv.Key, kv.Value.Records.ToList());
        // The saved handle goes to the INSERT with no collision check; the table that held it has
        // just been removed.
        if (h != 0) HandleProp.SetValue(ins, h);
        owner.Entities.Add(ins);
    }

    /// <summary>MLEADER → đường dẫn thường + mũi tên + mtext nội dung (giữ màu/layer/lineweight)</summary>
    static void ExplodeMLeader(ACadSharp.Tables.BlockRecord owner, Entities.MultiLeader ml)
    {
        // The multileader is removed first, so without context data it disappears with nothing in
        // its place. A scale that is not positive is treated as 1.
        owner.Entities.Remove(ml);
        if (ml.ContextData is not { } cd) return;
        double scale = cd.ScaleFactor > 0 ? cd.ScaleFactor : 1.0;
        var made = new List<Entities.Entity>();
        foreach (var root in cd.LeaderRoots)
        {
            var cp = root.ConnectionPoint;
            foreach (var ll in root.Lines)
            {
                var pts = ll.Points.Select(q => new CSMath.XY(q.X, q.Y)).ToList();
                // The connection point is added after the leader vertices, so the polyline runs
                // from the arrow tip, pts[0], to the landing point.
                pts.Add(new CSMath.XY(cp.X, cp.Y));
                // An invisible path type produces neither a polyline nor an arrowhead.
                if (ml.PathType != MultiLeaderPathType.Invisible && pts.Count >= 2)
                {
                    var ln = new Entities.LwPolyline();
                    foreach (var p in pts) ln.Vertices.Add(new Entities.LwPolyline.Vertex(p));
                    made.Add(ln);
                    // The size is taken from the leader line, then the context, then the
                    // multileader times scale; for example, 0, 0 and 0.18 with scale 2 give 0.36.
                    double asz = ll.ArrowheadSize > 0 ? ll.ArrowheadSize : cd.ArrowheadSize > 0 ? cd.ArrowheadSize : ml.ArrowheadSize * scale;
                    // The angle points from the second vertex to the tip, so the arrowhead faces
                    // outward.
                    double ang = Math.Atan2(pts[0].Y - pts[1].Y, pts[0].X - pts[1].X);   // tail → tip (đầu = mũi)
                    var ah = ll.Arrowhead ?? ml.Style?.Arrowhead;
                    if (asz > 0 && !double.IsNaN(ang))
                    {
                        if (ah == null)   // mặc định ClosedFilled = tam giác đặc
                        {
                            // P maps arrow-unit coordinates (u along the line, v across it) into
                            // drawing space, rotated by ang and scaled by asz around the tip. With
                            // ang 0, asz 3 and the tip at (10,0), the corners are (10,0), (7,0.5)
                            // and (7,-0.5).
                            CSMath.XYZ P(double u, double v)
                                => new(pts[0].X + asz * (u * Math.Cos(ang) - v * Math.Sin(ang)), pts[0].Y + asz * (u * Math.Sin(ang) + v * Math.Cos(ang)), 0);
                            // The fourth corner repeats the third, so the Solid is a triangle asz
                            // long and asz/3 wide.
                            var sld = new Entities.Solid { FirstCorner = P(0, 0), SecondCorner = P(-1.0, 1.0 / 6), ThirdCorner = P(-1.0, -1.0 / 6), FourthCorner = P(-1.0, -1.0 / 6) };
                            made.Add(sld);
                        }
                        else
                        {
                            // A named arrowhead block is placed at the tip, scaled evenly by asz
                            // and rotated by ang.
                            var arrIns = CadEditor.InsertOf(ah);
                            arrIns.InsertPoint = new(pts[0].X, pts[0].Y, 0);
                            arrIns.XScale = arrIns.YScale = arrIns.ZScale = asz;
                            arrIns.Rotation = ang;
                            made.Add(arrIns);
                        }
                    }
                }
            }
            // The landing line starts at the connection point and runs along the normalised
            // direction for LandingDistance; for example, direction (3,4) with distance 5 adds
            // (3,4). A zero direction is skipped.
            if (ml.EnableDogleg && root.LandingDistance > 0)
            {
                var d2 = root.Direction;
                if (d2.X * d2.X + d2.Y * d2.Y > 1e-12)
                {
                    double dl = Math.Sqrt(d2.X * d2.X + d2.Y * d2.Y);
                    made.Add(new Entities.Line(new CSMath.XYZ(cp.X, cp.Y, 0), new CSMath.XYZ(cp.X + d2.X / dl * root.LandingDistance, cp.Y + d2.Y / dl * root.LandingDistance, 0)));
                }
            }
        }
        // Text is produced only when the context has text contents and a non-empty label. Height
        // falls back to 2.5 times scale, the attachment point is clamped to 1–9, and
        // AlignmentPoint takes the unit vector of TextRotation.
        if (cd.HasTextContents && !string.IsNullOrEmpty(cd.TextLabel))
        {
            var mt = new Entities.MText { Value = cd.TextLabel, InsertPoint = cd.TextLocation,
                Height = cd.TextHeight > 0 ? cd.TextHeight : 2.5 * scale, RectangleWidth = cd.BoundaryWidth,
                AttachmentPoint = (Entities.AttachmentPointType)(short)Math.Max(1, Math.Min(9, (int)cd.TextAttachmentPoint)),
                AlignmentPoint = new CSMath.XYZ(Math.Cos(cd.TextRotation), Math.Sin(cd.TextRotation), 0),
                LineSpacingStyle = Entities.LineSpacingStyleType.AtLeast, LineSpacing = 1.0 };
            if (cd.TextStyle != null) mt.Style = cd.TextStyle;
            made.Add(mt);
        }
        // Every generated piece takes the multileader's layer, colour, linetype, weight,
        // transparency and visibility, and is added to the owner only after all pieces are built.
        foreach (var e in made) { CopyCommon(ml, e); owner.Entities.Add(e); }
    }

    /// <summary>
    /// Reflection is used to assign Handle, both in InsertForTable and TableToInsert.
    /// </summary>
    static readonly System.Reflection.PropertyInfo HandleProp = typeof(CadObject).GetProperty("Handle")!;
}
