/*
 * Holds script commands written as iterators: each `yield return` hands one prompt (`Ask`) to the
 * caller, and after it resumes, `c.R` holds the reply. A reply with `None` set ends the command at
 * that point. The commands cover the snap grid, selection, exporting a table to CSV, inserting a
 * block as an array, translating layers, isolating layers in a viewport and maximising a viewport;
 * `RegUtil2` registers further utility commands and `Oops` restores erased objects. The layer
 * translation runs as `LayTransCmd` → `ParseLayerMap` → `LayTransApply`, which makes its layer
 * creation and restyling undoable through `ed.RunFn` do/undo pairs. The static fields `lastBlock`
 * and `lastLayMap` carry the previous answers from one run to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // ---- Lưới bước (SNAP) ----------------------------------------------------
    private static IEnumerable<Ask> SnapCmd(ScriptCtx c)
    {
        EditController C = c.C;
        // The prompt offers the current snap unit as its default and also accepts the listed
        // keywords, so the branches below first test for a keyword and then for a number.
        yield return c.Number("bước lưới bước hoặc [ON bật / OFF tắt / A tỉ lệ / R xoay / S kiểu] <" + F(C.SnapUnit) + ">",
            C.SnapUnit, null, false, false, "ON OFF A R S");
        if (c.R.None)
            yield break;
        // ON and OFF only switch the grid on or off; the step size is left unchanged.
        if (c.R.Is("ON") || c.R.Is("OFF"))
        {
            C.SnapGridOn = c.R.Is("ON");
            c.Note("Lưới bước " + (C.SnapGridOn ? "bật" : "tắt"));
        }
        else if (c.R.Is("A"))
        {
            yield return c.Number("bước theo X", C.SnapUnit, null, false, false, null);
            if (c.R.None) yield break;
            double x = c.R.Num;
            // The Y answer defaults to X and is only compared with it, because a single square
            // step is stored. For example, X=10 and Y=5 sets the step to 10, and the note adds
            // that the X step was used.
            yield return c.Number("bước theo Y", x, null, false, false, null);
            if (c.R.None) yield break;
            // A zero or negative X leaves the step and the on/off state as they were, but the note
            // is still printed.
            if (x > 0)
            {
                C.SnapUnit = x;
                C.SnapGridOn = true;
            }
            c.Note("Lưới bước " + F(x) + (Math.Abs(c.R.Num - x) > 1e-9 ? " (Lorlefen dùng bước vuông — lấy bước X)" : ""));
        }
        else if (c.R.Is("R"))
        {
            // R runs the base-point prompts and then the angle prompts, passing each of their
            // questions on so the user sees one continuous command.
            foreach (Ask step in SnapBaseCmd(c))
                yield return step;
            foreach (Ask step in SnapAngCmd(c))
                yield return step;
        }
        else if (c.R.Is("S"))
        {
            yield return c.Key("kiểu lưới bước [S chuẩn / I đẳng cự]", "S I", C.IsoMode ? "I" : "S");
            if (c.R.None) yield break;
            bool iso = c.R.Is("I");
            // The confirmation note appears only when `IsoSet` returns true.
            if (IsoSet(c, iso, -1))
                c.Note(iso ? "Lưới bước đẳng cự — mặt " + IsoName(C.IsoPlane) + " (F5 đổi mặt)" : "Lưới bước chuẩn (trực giao)");
        }
        else if (c.R.Num > 0)
        {
            C.SnapUnit = c.R.Num;
            C.SnapGridOn = true;
            c.Note("Lưới bước " + F(c.R.Num) + ", bật");
        }
    }

    // ---- Chọn đối tượng ------------------------------------------------------
    private static IEnumerable<Ask> SelectCmd(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0)
            yield break;
        List<Entity> sel = c.R.Sel.ToList();
        // `sel` is a new list built from the reply, and applying it is handed to `c.Later` instead
        // of being done here.
        c.Later(() => c.SetSelection(sel));
        c.Note("Đã chọn " + sel.Count + " đối tượng");
    }

    // ---- Xuất bảng ra CSV ----------------------------------------------------
    internal static string TableCsv(TableEntity t)
    {
        // Each cell is parsed as MText and reduced to plain text before it goes to `Csv`, and null
        // cells become empty strings. Cells are joined by commas and rows end with CRLF.
        string[,] grid = TableGen.Grid(t);
        var sb = new StringBuilder();
        for (int r = 0; r < grid.GetLength(0); r++)
        {
            var row = new List<string>();
            for (int col = 0; col < grid.GetLength(1); col++)
                row.Add(Csv(MTextCodec.Plain(MTextCodec.Parse(grid[r, col] ?? "", 1))));
            sb.Append(string.Join(",", row)).Append("\r\n");
        }
        return sb.ToString();
    }

    private static IEnumerable<Ask> TableExportCmd(ScriptCtx c)
    {
        // The validator returns null to accept a `TableEntity` and returns a message for any other
        // entity.
        yield return c.Pick("chọn bảng", e => e is TableEntity ? null : "Chọn bảng (ACAD_TABLE)", null, null);
        if (c.R.None || c.R.Ent is not TableEntity table)
            yield break;
        string path;
        // With a UI, the path comes from a save dialog, and cancelling it writes nothing. Without
        // a UI, a unique BANG*.csv name in the default output folder is used.
        if (Dlg.HasUi)
        {
            var dlg = new FilePick { Filter = "CSV (*.csv)|*.csv", FileName = "Bang.csv" };
            if (!Dlg.PickSave(dlg, null))
                yield break;
            path = dlg.FileName;
        }
        else
        {
            path = UniqueFile(DefaultOutDir(), "BANG", ".csv");
        }
        // `UTF8Encoding(true)` writes a UTF-8 byte order mark before the text.
        File.WriteAllText(path, TableCsv(table), new UTF8Encoding(true));
        c.Note("Đã xuất bảng " + table.Rows.Count + " × " + table.Columns.Count + " → " + path);
    }

    // ---- Chèn block dạng mảng (MINSERT) ---------------------------------------
    private static IEnumerable<Ask> MInsertCmd(ScriptCtx c)
    {
        // The name offered as default is the block used last time, and only while that block still
        // exists in this document.
        string def = lastBlock != null && c.Doc.BlockRecords.Contains(lastBlock) ? lastBlock : null;
        BlockRecord br = null;
        // The prompt repeats until a usable block is chosen. "?" lists the user blocks, while
        // unknown names and names starting with "*" ask again. Dynamic and XREF blocks end the
        // command.
        while (br == null)
        {
            yield return c.Text("tên block (? = danh sách)", def, true);
            if (c.R.None) yield break;
            string name = c.R.Text.Trim();
            if (name == "?")
            {
                c.Report("Block", string.Join("\n", UserBlocks(c.Doc).Select(b => b.Name)));
            }
            else if (!c.Doc.BlockRecords.TryGetValue(name, out br) || name.StartsWith("*"))
            {
                c.Note("Không có block \"" + name + "\"");
                br = null;
            }
            else if (br.IsDynamic || br.Flags.HasFlag(BlockTypeFlags.XRef))
            {
                c.Note("MINSERT không dùng cho block động / XREF (như AutoCAD)");
                yield break;
            }
        }
        lastBlock = br.Name;
        UcsFrame u = c.C.Ucs;
        yield return c.Point("điểm chèn", null, null, null);
        if (c.R.None) yield break;
        XY p = c.R.P;
        yield return c.Number("tỉ lệ", 1, null, false, false, null);
        if (c.R.None) yield break;
        // A zero or negative scale falls back to 1.
        double k = c.R.Num > 0 ? c.R.Num : 1;
        yield return c.Number("góc xoay (độ)", 0, p, false, true, null);
        if (c.R.None) yield break;
        // The angle is entered in degrees relative to the UCS. For example, 90 with a UCS angle of
        // 0 gives π/2 radians.
        double rot = c.R.Num * Math.PI / 180 + u.Ang;
        yield return c.Number("số hàng (---)", 1, null, false, false, null);
        if (c.R.None) yield break;
        // Row and column counts are rounded and clamped to 1..32767 so the later ushort casts
        // cannot overflow: 2.6 becomes 3, 0 becomes 1 and 40000 becomes 32767.
        int nr = Math.Max(1, Math.Min(32767, (int)Math.Round(c.R.Num)));
        yield return c.Number("số cột (|||)", 1, null, false, false, null);
        if (c.R.None) yield break;
        int nc = Math.Max(1, Math.Min(32767, (int)Math.Round(c.R.Num)));
        double dr = 0, dc = 0;
        // Spacing is asked for only when there is more than one row or column; otherwise it stays
        // 0.
        if (nr > 1)
        {
            yield return c.Number("khoảng cách giữa các hàng", 0, p, true, false, null);
            if (c.R.None) yield break;
            dr = c.R.Num;
        }
        if (nc > 1)
        {
            yield return c.Number("khoảng cách giữa các cột", 0, p, true, false, null);
            if (c.R.None) yield break;
            dc = c.R.Num;
        }
        Insert ins = CadEditor.InsertOf(br);
        ins.InsertPoint = new XYZ(p.X, p.Y, 0);
        ins.XScale = k;
        ins.YScale = k;
        ins.ZScale = k;
        ins.Rotation = rot;
        ins.RowCount = (ushort)nr;
        ins.ColumnCount = (ushort)nc;
        ins.RowSpacing = dr;
        ins.ColumnSpacing = dc;
        CadEditor.PlaceAttributes(ins);
        c.Ed.AddEntities(new List<Entity> { OnLayer(c, ins) }, "MINSERT " + br.Name);
        c.Note("Đã chèn " + br.Name + " dạng mảng " + nr + " hàng × " + nc + " cột");
    }

    // ---- Chuyển lớp theo chuẩn (LAYTRANS) --------------------------------------
    public static List<string> LayTransStdNames(CadDocument std)
    {
        // With no standard drawing, the list is the built-in KT layer names plus the fixed extras,
        // duplicates removed, in that order. With a drawing, it is every layer except "0" and
        // names containing '|' (xref-dependent layers), sorted case-insensitively.
        if (std == null)
            return KtWalls.KtLayerNames
                .Concat(new[] { "KT-SAN", "KT-LANCAN", "KT-NOITHAT", "KT-TEXT", "KT-BIEN-PHONG", "KT-CHITIET" })
                .Distinct().ToList();
        return std.Layers.Select(l => l.Name)
            .Where(n => n != "0" && !n.Contains('|'))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Copies the colour, lineweight and plot flag. The linetype is matched by name in `doc`, so
    /// `dst` gets the target document's object rather than the source's. If the linetype is
    /// missing, `EnsureLinetype` is tried, and if that returns null, `dst` keeps its own linetype.
    /// </summary>
    private static void CopyLayerProps(CadDocument doc, Layer src, Layer dst)
    {
        dst.Color = src.Color;
        dst.LineWeight = src.LineWeight;
        dst.PlotFlag = src.PlotFlag;
        if (src.LineType != null)
        {
            if (doc.LineTypes.TryGetValue(src.LineType.Name, out LineType lt))
            {
                dst.LineType = lt;
                return;
            }
            LineType made = KtWalls.EnsureLinetype(doc, src.LineType.Name);
            if (made != null)
                dst.LineType = made;
        }
    }

    public static string LayTransApply(CadEditor ed, LayTransPlan p)
    {
        CadDocument doc = ed.Doc;
        int moved = 0, created = 0, restyled = 0;
        var done = new List<string>();
        // Layers are grouped by target name, ignoring case. A layer that matches several patterns
        // with the same target is listed once, so "A-*=KT-TUONG; A-WALL=KT-TUONG" puts A-WALL in
        // the group only once. Patterns with different targets can place one layer in several
        // groups.
        var groups = new Dictionary<string, List<Layer>>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in p.Map)
        {
            foreach (Layer layer in doc.Layers.Where(l => WildEq(l.Name, kv.Key)).ToList())
            {
                if (!groups.TryGetValue(kv.Value, out var list))
                    groups[kv.Value] = list = new List<Layer>();
                if (!list.Contains(layer))
                    list.Add(layer);
            }
        }

        foreach (var pair in groups)
        {
            string tn = pair.Key;
            Layer std = null;
            // `std` stays null unless the standard drawing has a layer with the target's name.
            if (p.Std != null)
                p.Std.Layers.TryGetValue(tn, out std);
            bool made = false;
            // A missing target is created. With no standard file and a built-in KT name,
            // `EnsureLayer` builds it, and undo removes it only if `mk` was set. Otherwise a new
            // layer is added with the standard layer's properties when they exist.
            if (!doc.Layers.TryGetValue(tn, out Layer target))
            {
                if (p.Std == null && KtWalls.KtLayerNames.Contains(tn))
                {
                    Layer mk = null;
                    ed.RunFn("Tạo lớp " + tn,
                        () => { mk = KtWalls.EnsureLayer(doc, tn); },
                        () =>
                        {
                            if (mk != null && doc.Layers.Contains(tn))
                                doc.Layers.Remove(tn);
                        }, null);
                    // If `EnsureLayer` did not add the layer, `target` stays null. `created` still
                    // counts it, and the group is then skipped.
                    doc.Layers.TryGetValue(tn, out target);
                }
                else
                {
                    var nl = new Layer(tn);
                    if (std != null)
                        CopyLayerProps(doc, std, nl);
                    ed.RunFn("Tạo lớp " + tn,
                        () =>
                        {
                            // Both actions check `Contains` first, so running either one when the
                            // layer is already in that state does nothing.
                            if (!doc.Layers.Contains(tn))
                                doc.Layers.Add(nl);
                        },
                        () =>
                        {
                            if (doc.Layers.Contains(tn))
                                doc.Layers.Remove(tn);
                        }, null);
                    target = nl;
                }
                made = true;
                created++;
            }

            if (target == null)
                continue;

            // An existing target with a matching standard layer is restyled as an undoable step.
            // The old values go into `o`, and the new values come from copying the standard layer
            // into the throwaway `tmp`. When no linetype resolves, the target's own linetype is
            // kept.
            if (!made && std != null)
            {
                object[] o = { target.Color, target.LineWeight, target.PlotFlag, target.LineType };
                var tmp = new Layer(tn + "_tmp");
                CopyLayerProps(doc, std, tmp);
                object[] nw = { tmp.Color, tmp.LineWeight, tmp.PlotFlag, tmp.LineType ?? target.LineType };
                Layer tg = target;
                ed.RunFn("Thuộc tính lớp " + tn,
                    () =>
                    {
                        tg.Color = (Color)nw[0];
                        tg.LineWeight = (LineWeightType)nw[1];
                        tg.PlotFlag = (bool)nw[2];
                        if (nw[3] != null)
                            tg.LineType = (LineType)nw[3];
                    },
                    () =>
                    {
                        tg.Color = (Color)o[0];
                        tg.LineWeight = (LineWeightType)o[1];
                        tg.PlotFlag = (bool)o[2];
                        if (o[3] != null)
                            tg.LineType = (LineType)o[3];
                    }, null);
                restyled++;
            }

            // The target is left out of its own group, so a layer mapped to its own name is not
            // merged into itself.
            List<Layer> others = pair.Value.Where(l => l != target).ToList();
            var otherNames = new HashSet<string>(others.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
            // Entities are gathered from the source layers before `LayerMerge` runs, so the
            // ByLayer step below applies only to objects that came from those layers.
            List<Entity> ents = others.Count > 0 ? EntitiesOnLayers(doc, otherNames) : new List<Entity>();
            if (others.Count > 0)
                moved += LayerMerge(ed, others, target);
            if ((p.ForceColor || p.ForceLinetype) && ents.Count > 0)
            {
                // Linetype forcing is skipped when the document has no "ByLayer" linetype.
                doc.LineTypes.TryGetValue("ByLayer", out LineType byl);
                ed.EditProps(ents.Where(e => e.Document == doc), e =>
                {
                    if (p.ForceColor)
                        e.Color = Color.ByLayer;
                    if (p.ForceLinetype && byl != null)
                        e.LineType = byl;
                }, "Màu / kiểu đường ByLayer");
            }
            // When nothing was merged, the entry reads "tn → tn", so a group that was only created
            // or restyled still shows up in the summary.
            done.Add((others.Count > 0 ? string.Join(", ", others.Select(l => l.Name)) : tn) + " → " + tn);
        }

        ed.Regen();
        // `done` is empty only when no document layer matched any pattern.
        if (done.Count == 0)
            return "Không có lớp nào khớp ánh xạ";
        return "Đã đổi lớp: " + string.Join("; ", done) + " (" + moved + " đối tượng"
            + (created > 0 ? ", tạo " + created + " lớp" : "")
            + (restyled > 0 ? ", áp thuộc tính chuẩn " + restyled + " lớp" : "") + ")";
    }

    /// <summary>
    /// Entries are separated by ';' or a newline, and each is split at its first '='. Entries
    /// without '=' or with an empty side are dropped, and duplicates are kept in order. For
    /// example, "A=KT-TUONG; B = KT-CUA;=X" gives two pairs.
    /// </summary>
    public static List<KeyValuePair<string, string>> ParseLayerMap(string s)
    {
        var map = new List<KeyValuePair<string, string>>();
        foreach (string part in (s ?? "").Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            if (eq <= 0) continue;
            string key = part.Substring(0, eq).Trim();
            string val = part.Substring(eq + 1).Trim();
            if (key.Length > 0 && val.Length > 0)
                map.Add(new KeyValuePair<string, string>(key, val));
        }
        return map;
    }

    private static IEnumerable<Ask> LayTransCmd(ScriptCtx c)
    {
        LayTransPlan plan = null;
        // A hook returning null cancels the command. Returning the `LayTransAskLine` marker falls
        // through to the prompts, and any other plan is applied without asking anything.
        if (LayTransHook != null)
        {
            plan = LayTransHook(c.Doc);
            if (plan == null)
                yield break;
            if (plan == LayTransAskLine)
                plan = null;
        }
        if (plan == null)
        {
            plan = new LayTransPlan();
            yield return c.Key("lớp chuẩn [K lớp KT của Dalmerix / F tệp DWG chuẩn]", "K F", "K");
            if (c.R.None) yield break;
            if (c.R.Is("F"))
            {
                yield return c.Text("đường dẫn tệp chuẩn (.dwg / .dws / .dxf)", null, true);
                if (c.R.None) yield break;
                // Surrounding quotes are removed from pasted paths.
                string path = c.R.Text.Trim().Trim('"');
                string err = null;
                try
                {
                    plan.Std = DalmerixCad.Open(path);
                }
                catch (Exception e)
                {
                    err = e.Message;
                }
                if (err != null)
                {
                    c.Note("Không đọc được tệp chuẩn: " + err);
                    yield break;
                }
            }
            List<string> std = LayTransStdNames(plan.Std);
            // Only the first 40 names are shown, followed by "…" when there are more.
            c.Note("Lớp chuẩn: " + string.Join(", ", std.Take(40)) + (std.Count > 40 ? "…" : ""));
            yield return c.Text("ánh xạ \"lớp cũ=lớp chuẩn; …\" (* ? đại diện; S = các lớp cùng tên với lớp chuẩn)", lastLayMap, true);
            if (c.R.None) yield break;
            string text = c.R.Text.Trim();
            // S maps each standard name already in the document to itself. With a standard file
            // this restyles those layers; with the built-in list it usually changes nothing beyond
            // the summary.
            if (text.Equals("S", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string name in std)
                    if (c.Doc.Layers.Contains(name))
                        plan.Map.Add(new KeyValuePair<string, string>(name, name));
            }
            else
            {
                plan.Map.AddRange(ParseLayerMap(text));
                // Only a typed map is remembered as the next default; S is not.
                lastLayMap = text;
            }
            if (plan.Map.Count == 0)
            {
                c.Note("Chưa có ánh xạ nào");
                yield break;
            }
            yield return c.Key("đưa màu / kiểu đường đối tượng về ByLayer? [Y có / N không]", "Y N", "N");
            if (c.R.None) yield break;
            // A single answer sets both the colour and the linetype flags.
            plan.ForceColor = plan.ForceLinetype = c.R.Is("Y");
        }
        c.Note(LayTransApply(c.Ed, plan));
    }

    // ---- Cô lập lớp trong khung nhìn (LAYVPI) ---------------------------------
    private static IEnumerable<Ask> LayVpiCmd(ScriptCtx c)
    {
        // The command needs both a current layout and an active viewport; either delegate may be
        // absent, in which case the value is null.
        Layout lay = c.C.LayoutNow?.Invoke();
        Viewport vnow = c.C.ViewportNow?.Invoke();
        if (lay == null || vnow == null)
        {
            c.Note("LAYVPI: vào Layout, nháy đúp vào khung nhìn (MSPACE) rồi chạy lại");
            yield break;
        }
        yield return c.Select("chọn đối tượng có lớp cần cô lập trong khung nhìn này");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0)
            yield break;
        // The distinct layers of the selected objects are collected, and objects without a layer
        // are skipped.
        List<Layer> ls = c.R.Sel.Select(e => e.Layer).Where(l => l != null).Distinct().ToList();
        yield return c.Key("đóng băng trong khung nhìn khác của [C Layout này / A mọi Layout]", "C A", "C");
        if (c.R.None) yield break;
        // C uses the viewports of the current layout, and A uses the viewports of every paper
        // layout.
        IEnumerable<Viewport> vps = c.R.Is("A")
            ? LayoutOps.Paper(c.Doc).SelectMany(l => LayoutViewports(c.Doc, l))
            : LayoutViewports(c.Doc, lay);
        List<Viewport> others = vps.Where(v => v != vnow).ToList();
        // The layers are frozen in every other viewport (true) and thawed in the current one
        // (false), and the change counts of both calls are added together.
        int changes = others.Count > 0 ? VpLayer(c.Ed, others, ls, true) : 0;
        changes += VpLayer(c.Ed, new List<Viewport> { vnow }, ls, false);
        c.C.RequestSpace("REFRESH");
        c.Note("Lớp " + string.Join(", ", ls.Select(l => l.Name)) + " chỉ hiện trong khung nhìn này ("
            + others.Count + " khung nhìn khác, " + changes + " thay đổi)");
    }

    private static IEnumerable<Ask> VpMaxCmd(ScriptCtx c, bool max)
    {
        // Without the space UI, the command only reports that it is unavailable. Otherwise the max
        // or min request is deferred through `c.Later`.
        if (!c.C.HasSpaceUi)
        {
            c.Note((max ? "VPMAX" : "VPMIN") + " chỉ có ở giao diện Lorlefen (Windows)");
            yield break;
        }
        c.Later(() => c.C.RequestSpace(max ? "VPMAX" : "VPMIN"));
    }

    /// <summary>
    /// Each registration gives the command name, a title, its space-separated aliases and the
    /// handler.
    /// </summary>
    private static void RegUtil2()
    {
        Reg("OOPS", "LẤY LẠI ĐỐI TƯỢNG XÓA", "OOPS", Oops);
        Reg("RENAME", "ĐỔI TÊN", "REN RENAME -RENAME DOITEN", RenameCmd);
        Reg("WBLOCK", "GHI BLOCK RA TỆP", "WBLOCK -WBLOCK", WBlockCmd);
        Reg("QSELECT", "CHỌN NHANH", "QSELECT CHONNHANH FILTER FI", QSelectCmd);
        Reg("FIND", "TÌM / THAY CHỮ", "FIND TIMCHU", FindCmd);
        Reg("GROUP", "NHÓM", "G GROUP -GROUP NHOM", GroupCmd);
        Reg("UNGROUP", "BỎ NHÓM", "UNGROUP BONHOM", UngroupCmd);
        Reg("TEXTEDIT", "SỬA CHỮ", "ED TEXTEDIT DDEDIT MTEDIT SUACHU", TextEditCmd);
        Reg("SCALETEXT", "ĐỔI CAO CHỮ", "SCALETEXT", ScaleTextCmd);
        Reg("HATCHEDIT", "SỬA HATCH", "HE HATCHEDIT", HatchEditCmd);
        Reg("BEDIT", "SỬA BLOCK", "BE BEDIT SUABLOCK REFEDIT", BEditCmd);
        Reg("BCLOSE", "ĐÓNG SỬA BLOCK", "BC BCLOSE REFCLOSE", BCloseCmd);
    }

    private static IEnumerable<Ask> Oops(ScriptCtx c)
    {
        // `Oops` returns how many objects it restored, and zero selects the "nothing to restore"
        // message.
        int n = c.Ed.Oops();
        c.Note(n > 0
            ? "Đã lấy lại " + n + " đối tượng của lần xóa gần nhất"
            : "Không có đối tượng nào để lấy lại (OOPS chỉ trả lần ERASE gần nhất)");
        // `yield break` keeps this an iterator even though it asks nothing.
        yield break;
    }
}
