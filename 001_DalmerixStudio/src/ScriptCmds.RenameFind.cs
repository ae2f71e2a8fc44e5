/*
 * Implements four script commands: renaming named table entries, writing entities out to a new
 * .dwg, quick selection by a property value, and text find & replace. Each command is an iterator
 * that yields prompts one at a time, or opens a dialog instead when Dlg.HasUi is set. RenameNames
 * supplies the renameable names, and RenameItem checks against that list before it runs an
 * undoable rename through the editor. WriteBlockFile copies entities into a fresh document through
 * the clip/paste path, shifted so the chosen base point becomes the origin. QMatch reads one
 * property as text through QValue and filters on it. TextHits gathers getter/setter pairs for
 * every place that holds text, which FindCmd and ReplaceAll then filter with the regex built by
 * FindRx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Objects;
using CSMath;
using CSColor = CSMath.Color;
using AEntity = ACadSharp.Entities.Entity;
using AText = ACadSharp.Entities.TextEntity;

namespace Dalmerix.Studio
{
    /// <summary>Lệnh văn bản: rename, wblock, quickselect, find &amp; replace.</summary>
    public static partial class ScriptCmds
    {
        // ====== RENAME (phối hợp mọi thứ có TÊN) ======

        /// <summary>Danh sách tên theo loại (Block/Layers/Linetype/Style/Dim/TableStyle/Layout).</summary>
        public static List<string> RenameNames(CadDocument doc, string kind)
        {
            // The kind must be one of the exact display strings below; any other value gives an
            // empty list, which in turn makes RenameItem reject the rename.
            switch (kind)
            {
                case "Block":
                    // Names starting with "*" or "_" are hidden. Only blocks and layers are sorted
                    // (current culture, ignoring case); the other kinds keep collection order.
                    return doc.BlockRecords
                        .Where(b => !b.Name.StartsWith("*") && !b.Name.StartsWith("_"))
                        .Select(b => b.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
                case "Lớp":
                    // Layer "0" and "Defpoints" (in any case) are left out, so they can never be
                    // renamed.
                    return doc.Layers.Where(l => l.Name != "0" && !l.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase))
                        .Select(l => l.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
                case "Kiểu đường":
                    return doc.LineTypes.Where(l => !new[] { "ByLayer", "ByBlock", "Continuous" }.Contains(l.Name, StringComparer.OrdinalIgnoreCase))
                        .Select(l => l.Name).ToList();
                case "Kiểu chữ":
                    return doc.TextStyles.Where(s => !s.IsShapeFile).Select(s => s.Name).ToList();
                case "Kiểu kích thước":
                    // Dimension styles whose names contain "$" are excluded.
                    return doc.DimensionStyles.Where(d => !d.Name.Contains("$")).Select(d => d.Name).ToList();
                case "Kiểu bảng":
                    // A null TableStyles collection yields an empty list rather than throwing.
                    return doc.TableStyles == null ? new List<string>() : doc.TableStyles.Select(t => t.Name).ToList();
                case "Layout":
                    return LayoutOps.Paper(doc).Select(l => l.Name).ToList();
                default: return new List<string>();
            }
        }

        /// <summary>Đổi tên một mục. Trả null nếu được, hoặc thông báo lỗi.</summary>
        public static string RenameItem(CadEditor ed, string kind, string old, string nw)
        {
            var doc = ed.Doc;
            // Both names are trimmed before any check, so " A " and "A" are treated as the same
            // name.
            nw = (nw ?? "").Trim(); old = (old ?? "").Trim();
            if (nw.Length == 0) return "Tên mới trống";
            // Any listed character rejects the name; for example, "A:B" fails here.
            if (nw.IndexOfAny(new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' }) >= 0)
                return "Tên có ký tự không dùng được";
            // The existence check goes through RenameNames, ignoring case, so any name hidden by
            // that list (such as layer "0") is reported as missing.
            if (!RenameNames(doc, kind).Contains(old, StringComparer.OrdinalIgnoreCase))
                return "Không có " + kind.ToLowerInvariant() + " \"" + old + "\" (hoặc không đổi tên được)";

            // truy cập + kiểm trùng + hàm đổi tên theo từng loại
            Func<string> get = null; Action<string> set = null; bool conflict = false;
            switch (kind)
            {
                case "Block":
                    { var r = doc.BlockRecords[old]; get = () => r.Name; set = v => r.Name = v; conflict = doc.BlockRecords.Contains(nw); break; }
                case "Lớp":
                    { var r = doc.Layers[old]; get = () => r.Name; set = v => r.Name = v; conflict = doc.Layers.Contains(nw); break; }
                case "Kiểu đường":
                    { var r = doc.LineTypes[old]; get = () => r.Name; set = v => r.Name = v; conflict = doc.LineTypes.Contains(nw); break; }
                case "Kiểu chữ":
                    { var r = doc.TextStyles[old]; get = () => r.Name; set = v => r.Name = v; conflict = doc.TextStyles.Contains(nw); break; }
                case "Kiểu kích thước":
                    { var r = doc.DimensionStyles[old]; get = () => r.Name; set = v => r.Name = v; conflict = doc.DimensionStyles.Contains(nw); break; }
                case "Kiểu bảng":
                    {
                        // If TableStyles were null, RenameNames would have returned an empty list
                        // and the check above would already have returned, so no null dereference
                        // happens here.
                        TableStyle r = null;
                        // When the style is not found, get stays null and the check after the
                        // switch reports it as missing.
                        if (doc.TableStyles.TryGet(old, out r)) { get = () => r.Name; set = v => r.Name = v; }
                        conflict = doc.TableStyles.ContainsKey(nw);
                        break;
                    }
                case "Layout":
                    { var l = LayoutOps.ByName(doc, old); return LayoutOps.Rename(ed, l, nw); }
                default: return "Không có " + old;
            }
            if (get == null) return "Không có " + old;
            // A conflict is ignored when the new name matches the old one apart from case, so a
            // case-only rename such as "wall" → "WALL" goes through.
            if (conflict && !nw.Equals(old, StringComparison.OrdinalIgnoreCase)) return "Đã có " + kind.ToLowerInvariant() + " \"" + nw + "\"";
            var o = get();
            // If the stored name already equals the new name exactly, nothing is recorded and the
            // call counts as a success.
            if (o == nw) return null;
            // RunFn receives both a do action and an undo action. Undo restores o, which was read
            // before the change.
            ed.RunFn("Đổi tên " + kind.ToLowerInvariant() + " " + o + " → " + nw, () => set(nw), () => set(o));
            ed.Regen();
            return null;
        }

        static IEnumerable<Ask> RenameCmd(ScriptCtx c)
        {
            // With a UI, the dialog does all of the work and only the count of renamed items is
            // reported.
            if (Dlg.HasUi) { var dlg = new RenameDialog(c.Ed); Dlg.ShowModal(dlg); if (dlg.Done > 0) c.Note("Đã đổi tên " + dlg.Done + " mục"); yield break; }
            yield return c.Key("đổi tên [B block / LA lớp / LT kiểu đường / S kiểu chữ / D kiểu kích thước / T kiểu bảng / LO Layout]",
                "B LA LT S D T LO", "LA");
            if (c.R.None) yield break;
            // Any reply that matches none of the earlier keys falls through to "Layout".
            string kind = c.R.Is("B") ? "Block" : c.R.Is("LA") ? "Lớp" : c.R.Is("LT") ? "Kiểu đường"
                : c.R.Is("S") ? "Kiểu chữ" : c.R.Is("D") ? "Kiểu kích thước" : c.R.Is("T") ? "Kiểu bảng" : "Layout";
            yield return c.Text("tên cũ", "", true); if (c.R.None) yield break;
            string old = c.R.Text;
            yield return c.Text("tên mới", "", true); if (c.R.None) yield break;
            var err = RenameItem(c.Ed, kind, old, c.R.Text);
            // The refresh is requested for every Layout rename, even one that returned an error.
            if (kind == "Layout") c.C.RequestSpace("REFRESH");
            // A null err means success, so the success text is shown; otherwise the error text is
            // shown as is.
            c.Note(err ?? "Đã đổi tên " + kind.ToLowerInvariant() + " \"" + old + "\" thành \"" + c.R.Text.Trim() + "\"");
        }

        // ====== WBLOCK (ghi đối tượng/block ra tệp .dwg mới) ======

        /// <summary>Ghi danh sách đối tượng ra tệp .dwg mới, gốc tọa độ tại (bx,by). →số đối tượng ghi.</summary>
        public static int WriteBlockFile(CadDocument src, IEnumerable<AEntity> ents, double bx, double by, string path, out string err)
        {
            err = null;
            var wd = DalmerixCad.NewDocument();
            var ws = new CadEditor(wd, CadScene.From(wd, System.IO.Path.GetFileNameWithoutExtension(path)));
            int total;
            // ClipOf gathers copyable data from src; an empty clip ends the call with an error and
            // a count of 0.
            var clip = ClipOf(src, ents, out total);
            if (clip.Ents.Count == 0) { err = "Không có đối tượng chép được"; return 0; }
            // Each entity is rebuilt in the new document shifted by (-bx, -by). For example, with
            // base (100, 50), a point at (120, 50) lands at (20, 0).
            Func<int, AEntity> make = i => DynPaste(wd, clip, i, -bx, -by);
            var pasted = ws.Paste(clip.Ents, clip.Handles, -bx, -by, make, true);
            // A failed save puts its message into err and returns 0, even though the entities were
            // already pasted.
            try { DalmerixCad.Save(wd, path); } catch (Exception ex) { err = ex.Message; return 0; }
            return pasted.Count;
        }

        static IEnumerable<Ask> WBlockCmd(ScriptCtx c)
        {
            string path;
            if (Dlg.HasUi)
            {
                var sv = new FilePick { Filter = "DWG (*.dwg)|*.dwg", Title = Lang.T("Ghi block ra tệp (WBLOCK)"), FileName = "block_moi" };
                if (!Dlg.PickSave(sv)) yield break;
                path = sv.FileName;
            }
            else
            {
                yield return c.Text("tên tệp .dwg", "", true);
                if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
                // Surrounding quotes and spaces are removed from a typed path, and ".dwg" is
                // appended if missing; for example, "plan" becomes "plan.dwg".
                path = c.R.Text.Trim().Trim('"');
                if (!path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) path += ".dwg";
            }
            yield return c.Text("tên block cần ghi [* = cả bản vẽ / Enter = chọn đối tượng]", "", true);
            if (c.R.None) yield break;
            var nm = (c.R.Text ?? "").Trim();
            if (nm == "*")
            {
                KtLinkAuto.Flush(c.Ed, false, int.MaxValue, true);   // đẩy thuộc tính KT.LINK vào dữ liệu trước khi ghi
                // The whole drawing is saved directly rather than through WriteBlockFile, so no
                // origin shift applies.
                try { DalmerixCad.Save(c.Doc, path); c.Note("Đã ghi cả bản vẽ ra " + path); } catch (Exception ex) { c.Note("Lỗi ghi: " + ex.Message); }
                yield break;
            }
            double bx = 0, by = 0;
            List<AEntity> ents;
            if (nm.Length > 0)
            {
                // Block names starting with "*" are refused even when such a block exists.
                if (!c.Doc.BlockRecords.TryGetValue(nm, out var br) || nm.StartsWith("*")) { c.Note("Không có block \"" + nm + "\""); yield break; }
                // For a named block, its own base point becomes the origin of the new file.
                ents = br.Entities.ToList(); bx = br.BlockEntity.BasePoint.X; by = br.BlockEntity.BasePoint.Y;
            }
            else
            {
                yield return c.Point("điểm gốc"); if (c.R.None) yield break;
                bx = c.R.X; by = c.R.Y;
                // Writing is abandoned silently when the selection is empty.
                yield return c.Select("chọn đối tượng ghi ra tệp"); if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
                ents = c.R.Sel.ToList();
            }
            var cnt = WriteBlockFile(c.Doc, ents, bx, by, path, out var werr);
            c.Note(werr != null ? "Lỗi: " + werr : "Đã ghi " + cnt + " đối tượng ra " + path + " (gốc tọa độ = điểm gốc)");
        }

        // ====== QUICKSELECT ======

        /// <summary>Giá trị 1 thuộc tính để so khớp.</summary>
        public static string QValue(AEntity e, string prop)
        {
            switch (prop)
            {
                // A missing layer reads as "0" and a missing line type as "ByLayer", so such
                // entities still match those names.
                case "Lớp": return e.Layer == null ? "0" : e.Layer.Name;
                case "Màu": return PropModel.ColorText(e.Color);
                case "Kiểu đường": return e.LineType == null ? "ByLayer" : e.LineType.Name;
                case "Tên block":
                    // For inserts, the DynBlock.Definition name takes priority over the insert's
                    // own block name, so dynamic-block inserts match by their definition name. The
                    // result is null when neither name is available.
                    if (e is Insert qi) { var d = DynBlock.Definition(qi); return d != null ? d.Name : (qi.Block != null ? qi.Block.Name : null); }
                    // A null return means the property does not apply, and QMatch skips that
                    // entity.
                    return null;
                case "Nội dung chữ":
                    if (e is AText qt) return qt.Value;
                    if (e is MText qm) return qm.Value;
                    return null;
                case "Chiều cao chữ":
                    // Heights are compared as the text produced by PropModel.F, not as numbers.
                    if (e is AText qh) return PropModel.F(qh.Height);
                    if (e is MText qmh) return PropModel.F(qmh.Height);
                    return null;
                default: return null;
            }
        }

        /// <summary>Lọc đối tượng theo loại + thuộc tính + op (=, ≠, chứa) + giá trị.</summary>
        public static List<AEntity> QMatch(CadEditor ed, IEnumerable<AEntity> pool, string type, string prop, string op, string value)
        {
            var r = new List<AEntity>();
            // A null pool searches the editor's current space.
            foreach (var e in pool ?? ed.Space.Entities)
            {
                // Viewports with Id <= 1 are always skipped.
                if (e is Viewport vp && vp.Id <= 1) continue;
                // A null type accepts every entity type.
                if (type != null && PropModel.TypeName(e) != type) continue;
                var v = QValue(e, prop);
                if (v == null) continue;
                // "chứa" is a case-insensitive substring test and "≠" is a case-insensitive
                // inequality test; every other op, including "=", goes to WildEq. With "≠", a null
                // value matches every entity that has the property.
                bool okk = op == "chứa" ? v.IndexOf(value ?? "", StringComparison.CurrentCultureIgnoreCase) >= 0
                         : op == "≠" ? !string.Equals(v, value, StringComparison.CurrentCultureIgnoreCase)
                         : WildEq(v, value);
                if (okk) r.Add(e);
            }
            return r;
        }

        static bool WildEq(string v, string pat)
        {
            pat = pat ?? "";
            // Without * or ?, the pattern is a plain case-insensitive equality test.
            if (pat.IndexOfAny(new[] { '*', '?' }) < 0) return string.Equals(v, pat, StringComparison.CurrentCultureIgnoreCase);
            // The pattern is escaped, then the escaped * and ? are turned back into .* and . and
            // the result is anchored. For example, "A*1" becomes ^A.*1$, which matches "ABC1" but
            // not "ABC12".
            var rx = "^" + System.Text.RegularExpressions.Regex.Escape(pat).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(v, rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        static IEnumerable<Ask> QSelectCmd(ScriptCtx c)
        {
            // The dialog's result replaces the selection only when the dialog returns true.
            if (Dlg.HasUi) { var dlg = new QSelectDialog(c.Ed); if (!(Dlg.ShowModal(dlg) ?? false)) yield break; c.SetSelection(dlg.Result); c.Note("Chọn nhanh: " + dlg.Result.Count + " đối tượng"); yield break; }
            yield return c.Key("thuộc tính [LA lớp / C màu / LT kiểu đường / B tên block / T nội dung chữ]",
                "LA C LT B T", "LA");
            if (c.R.None) yield break;
            // "LA" and any unmatched reply both select "Lớp"; the text-height property is not
            // offered at the prompt.
            string prop = c.R.Is("C") ? "Màu" : c.R.Is("LT") ? "Kiểu đường" : c.R.Is("B") ? "Tên block" : c.R.Is("T") ? "Nội dung chữ" : "Lớp";
            yield return c.Text("giá trị (* ? = ký tự đại diện)", "", true);
            if (c.R.None) yield break;
            // Matching uses wildcard equality over the whole current space for any entity type.
            var sel = QMatch(c.Ed, null, null, prop, "=", c.R.Text);
            c.SetSelection(sel);
            c.Note("Chọn nhanh " + prop.ToLowerInvariant() + " = " + c.R.Text + ": " + sel.Count + " đối tượng");
        }

        // ====== FIND & REPLACE (chữ, bên trong block/layout) ======

        /// <summary>Một chỗ chứa chữ (trong block, thuộc tính, kích thước).</summary>
        public class TextHit
        {
            /// <summary>
            /// E is the owning entity, which ReplaceAll groups by and FindCmd selects. Get and Set
            /// read and write the live text.
            /// </summary>
            public AEntity E;
            public string Where;                 // mô tả: TEXT / MTEXT / Thuộc tính / Bảng...
            public Func<string> Get;
            public Action<string> Set;
            /// <summary>
            /// Row and Col stay at -1 for hits outside tables, and ReplaceAll edits only table
            /// cells whose indices lie within the grid.
            /// </summary>
            public int Row = -1, Col = -1;       // ô trong bảng (tuỳ chọn)
        }

        /// <summary>Quét toàn bộ chữ: TEXT, MTEXT, thuộc tính (insert + định nghĩa), ô bảng, chữ kích thước.</summary>
        public static List<TextHit> TextHits(CadEditor ed, IEnumerable<AEntity> pool)
        {
            var r = new List<TextHit>();
            foreach (var e in pool ?? ed.Space.Entities)
            {
                // In ACadSharp an attribute definition is also a text entity, so it is tested
                // first to receive its own label instead of "TEXT".
                if (e is AttributeDefinition ad)                 // thuộc tính MẪU trong định nghĩa block
                    r.Add(new TextHit { E = e, Where = "Định nghĩa thuộc tính " + ad.Tag, Get = () => ad.Value, Set = v => ad.Value = v });
                else if (e is AText t)
                    r.Add(new TextHit { E = e, Where = "TEXT", Get = () => t.Value, Set = v => t.Value = v });
                else if (e is MText m)
                    r.Add(new TextHit { E = e, Where = "MTEXT", Get = () => m.Value, Set = v => m.Value = v });
                else if (e is TableEntity tb)
                {
                    for (int rr = 0; rr < tb.Rows.Count; rr++)
                        for (int cc = 0; cc < tb.Rows[rr].Cells.Count; cc++)
                        {
                            // The loop counters are copied because C# for-loop variables are
                            // shared across iterations, and Row/Col need the values at this step.
                            var cell = tb.Rows[rr].Cells[cc]; var ri = rr; var ci = cc;
                            // Empty cells produce no hit.
                            if (TableGen.Text(cell).Length == 0) continue;
                            // Labels show 1-based cell positions, while Row and Col stay 0-based.
                            r.Add(new TextHit { E = e, Where = "Bảng ô " + (ri + 1) + "," + (ci + 1), Get = () => TableGen.Text(cell), Set = s => TableGen.SetText(cell, s), Row = ri, Col = ci });
                        }
                }
                else if (e is Insert ins)
                    foreach (var a in ins.Attributes)
                    { var aa = a; r.Add(new TextHit { E = e, Where = "Thuộc tính " + aa.Tag + " (block " + (ins.Block != null ? ins.Block.Name : "") + ")", Get = () => aa.Value, Set = v => aa.Value = v }); }
                else if (e is Dimension dim && !string.IsNullOrEmpty(dim.Text))
                    r.Add(new TextHit { E = e, Where = "Chữ ghi đè kích thước", Get = () => dim.Text, Set = v => dim.Text = v });
            }
            return r;
        }

        public static Regex FindRx(string what, bool matchCase, bool whole)
        {
            // The search text is escaped, so it always matches literally.
            string pat = Regex.Escape(what ?? "");
            // For whole-word search, the lookarounds forbid a letter, digit or underscore on
            // either side. For example, "AB" matches in "AB-1" but not in "CAB".
            if (whole) pat = @"(?<![\p{L}\p{N}_])" + pat + @"(?![\p{L}\p{N}_])";
            return new Regex(pat, matchCase ? RegexOptions.None : RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>Thay hàng loạt trong các mục chứa match, gộp theo đối tượng, có undo.</summary>
        public static int ReplaceAll(CadEditor ed, IList<TextHit> hits, Regex rx, string repl)
        {
            int n = 0;
            // Hits are filtered again here, so callers may pass an unfiltered list. If nothing
            // matches, the call returns 0 without opening an undo group.
            var matched = hits.Where(h => rx.IsMatch(h.Get() ?? "")).ToList();
            if (matched.Count == 0) return 0;
            // Begin and End wrap every per-entity edit in a single undo step; the finally block
            // closes it even if an edit throws.
            ed.Begin("Thay chữ");
            try
            {
                // Grouping by entity means a table or an insert with several attributes is
                // rewritten only once.
                foreach (var grp in matched.GroupBy(h => h.E))
                {
                    var hs = grp.ToList(); var e = grp.Key;
                    if (e is TableEntity tb)                       // bảng: đổi ở lưới ảo rồi sinh lại
                    {
                        // Table cells are edited in a grid copy, and TableGen.Edit then rebuilds
                        // the table. n grows by one for each changed cell.
                        var g = TableGen.Grid(tb);
                        foreach (var h in hs)
                            if (h.Row >= 0 && h.Row < g.GetLength(0) && h.Col >= 0 && h.Col < g.GetLength(1))
                            { var s0 = g[h.Row, h.Col] ?? ""; if (rx.IsMatch(s0)) { g[h.Row, h.Col] = rx.Replace(s0, repl); n++; } }
                        TableGen.Edit(ed, tb, g, "Thay chữ trong bảng");
                    }
                    else                                           // chữ đơn / thuộc tính / chữ ghi đè kích thước
                    {
                        // Old texts are captured before replacing so that the undo action can
                        // restore them.
                        var olds = hs.Select(h => h.Get()).ToList();
                        var news = olds.Select(s => rx.Replace(s ?? "", repl)).ToList();
                        // Each hit counts once, however many matches it holds; for example, "ab
                        // ab" with pattern "ab" replaced by "x" becomes "x x" and adds 1.
                        n += hs.Count;
                        ed.RunFn("Thay chữ", () => { for (int i = 0; i < hs.Count; i++) hs[i].Set(news[i]); }, () => { for (int i = 0; i < hs.Count; i++) hs[i].Set(olds[i]); }, new List<AEntity> { e });
                    }
                }
            }
            finally { ed.End(); }
            return n;
        }

        static IEnumerable<Ask> FindCmd(ScriptCtx c)
        {
            // With a UI, the dialog handles both finding and replacing, and only the replaced
            // count is reported.
            if (Dlg.HasUi) { var dlg = new FindDialog(c); Dlg.ShowModal(dlg); if (dlg.Replaced > 0) c.Note("Đã thay " + dlg.Replaced + " chỗ"); yield break; }
            yield return c.Text("tìm chữ", "", true); if (c.R.None || string.IsNullOrEmpty(c.R.Text)) yield break;
            string what = c.R.Text;
            yield return c.Text("thay bằng (Enter = chỉ tìm)", "", true); if (c.R.None) yield break;
            string repl = c.R.Text ?? "";
            var all = TextHits(c.Ed, null);
            // The command-line search is always case-insensitive and never restricted to whole
            // words.
            var rx = FindRx(what, false, false);
            var hitMatch = all.Where(h => rx.IsMatch(h.Get() ?? "")).ToList();
            // An empty replacement means find only. The reported count is of text locations, while
            // the selection holds distinct entities, so three matching attributes on one insert
            // give a count of 3 but select a single entity.
            if (repl.Length == 0) { c.SetSelection(hitMatch.Select(h => h.E).Distinct().ToList()); c.Note("Tìm \"" + what + "\": " + hitMatch.Count + " chỗ (đã chọn)"); yield break; }
            // All hits are passed along, and ReplaceAll applies the same regex filter itself.
            var n = ReplaceAll(c.Ed, all, rx, repl);
            c.Note("Đã thay " + n + " chỗ \"" + what + "\" → \"" + repl + "\"");
        }
    }
}
