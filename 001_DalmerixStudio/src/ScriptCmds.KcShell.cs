/*
 * Turns a structural solver result into slab contour drawings and wall-cut force labels. It also
 * hosts the commands that lay out shop sheets, paste another drawing's model space, and pick the
 * IFC export's default path. ShellDiagrams calls ShellValue for each kept shell, maps each value
 * to a ShellRamp colour through ShellBin, and titles each legend with ShellQtyName. KcShopSheets
 * and KcInsertModel are iterator commands: each yield return hands a prompt to the caller, and the
 * next lines read the answer from c.R, so the caller must fill c.R before resuming. KcArchSpec
 * stands apart, reading an entity's xdata and a named dictionary record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        /// <summary>The stair spec referenced by an entity's VNM_VIEW xdata: the named record in the
        /// VNM_VIEWS dictionary, read only when its kind is THANG.</summary>
        internal static string KcArchSpec(CadDocument doc, Entity e)
        {
            // Only the first string record of the first VNM_VIEW application entry is used. The
            // outer break stops after that entry even when it holds no string.
            string view = null;
            foreach (var apEntry in e.ExtendedData)
            {
                if (apEntry.Key.Name != "VNM_VIEW") continue;
                foreach (var rec in apEntry.Value.Records)
                    if (rec is ExtendedDataString s) { view = s.Value; break; }
                break;
            }
            // A missing view name or a missing root dictionary both give null before any
            // dictionary lookup.
            if (string.IsNullOrEmpty(view) || doc.RootDictionary == null) return null;
            if (!doc.RootDictionary.TryGetEntry<ACadSharp.Objects.CadDictionary>("VNM_VIEWS", out var views)) return null;
            if (!views.TryGetEntry<ACadSharp.Objects.XRecord>(view, out var v)) return null;
            string kind = null;
            var spec = new System.Text.StringBuilder();
            // Group code 1 sets the kind, and the last one wins. Every code 300 string is appended
            // in order, so a spec split over several records is rejoined before it is parsed.
            foreach (var en in v.Entries)
                if (en.Code == 1) kind = Convert.ToString(en.Value, SIC);
                else if (en.Code == 300) spec.Append(Convert.ToString(en.Value, SIC));
            // Any kind other than THANG, including a record with no code 1, gives null even when
            // spec text exists.
            return kind != "THANG" ? null : TorvoLia.StairShopCmds.FirstString(spec.ToString());
        }

        /// <summary>SHELL result kind — kN·m/m (MX/MY/MXY), mm (UZ).</summary>
        internal static string ShellQtyName(string q)
            => q == "MY" ? "MY (kN·m/m) — mô men theo phương Y thép ô, + căng dưới"
             : q == "MXY" ? "MXY (kN·m/m) — mô men xoắn theo hệ trục thép ô"
             : q == "UZ" ? "UZ (mm) — võng tuyệt đối, + xuống"
             : "MX (kN·m/m) — mô men theo phương X thép ô, + căng dưới";

        /// <summary>A shell's value for one result: for UZ the mean deflection of its nodes in mm
        /// (down positive); for the moments the combo moments turned into the steel basis at the
        /// shell's angle, signed so that tension at the bottom is positive.</summary>
        internal static double ShellValue(KcSolver.Result r, KcSolver.Shell s, string q, double[] F)
        {
            // For UZ the mean is taken over distinct nodes, so a node listed twice in s.N counts
            // once. Example: node displacements [2] of -0.002 and -0.004 give a sum of -0.006 and
            // a mean of -0.003, and negating and multiplying by 1000 gives 3.
            if (q == "UZ")
            {
                var nodes = s.N.Distinct().ToList();
                double sum = 0;
                foreach (var n in nodes) sum += KcSolver.Disp(r, n, F)[2];
                return -sum / nodes.Count * 1000;
            }
            var m = KcSolver.ShellCombo(s, F);
            // ang0 is the direction of the shell's local E1 axis in plan. Subtracting it from
            // s.Ang, converted from degrees, gives the steel angle relative to the local axes in
            // which the combo moments m[3..5] are expressed.
            double ang0 = Math.Atan2(s.E1[1], s.E1[0]);
            double ang = s.Ang * Math.PI / 180 - ang0;
            double c = Math.Cos(ang), sn = Math.Sin(ang);
            // This is the usual rotation of a moment tensor. Example: at ang = 90°, c = 0 and sn =
            // 1, so mx = m[4], my = m[3] and mxy = -m[5].
            double mx = m[3] * c * c + m[4] * sn * sn + 2 * m[5] * sn * c;
            double my = m[3] * sn * sn + m[4] * c * c - 2 * m[5] * sn * c;
            double mxy = (m[4] - m[3]) * sn * c + m[5] * (c * c - sn * sn);
            // When the local normal points down, all three moments are flipped so the sign is the
            // same for every shell whatever way it was meshed.
            if (s.E3[2] < 0) { mx = -mx; my = -my; mxy = -mxy; }
            // MX and MY are negated to make bottom tension positive. MXY is returned unchanged,
            // and any other q falls through to MX.
            return q == "MY" ? -my : q == "MXY" ? mxy : -mx;
        }

        /// <summary>Linear ramp bin (ShellRamp.Length steps) between lo..hi.</summary>
        internal static int ShellBin(double v, double lo, double hi)
        {
            // When the range is degenerate, every value gets the middle bin, which avoids a
            // division by zero.
            if (hi - lo < 1e-12) return ShellRamp.Length / 2;
            // Values at or beyond hi land on ShellRamp.Length and values below lo go negative, and
            // the clamp pulls both back. Example with a 10-colour ramp on 0..10: v = 10 gives 10,
            // clamped to bin 9, and v = 3.5 gives bin 3.
            int b = (int)Math.Floor((v - lo) / (hi - lo) * ShellRamp.Length);
            return Math.Max(0, Math.Min(ShellRamp.Length - 1, b));
        }

        /// <summary>The slab contour diagram: one Solid per kept shell, a full-ramp colour legend per
        /// slab, value ticks on the largest and smallest shell of each slab, and the wall-cut force labels.</summary>
        internal static List<Entity> ShellDiagrams(CadDocument doc, KcSolver.Result r, string q)
        {
            var res = new List<Entity>();
            var m = r.M;
            var IC = CultureInfo.InvariantCulture;
            // Only the first combo is drawn, both for the contours and for the wall cuts.
            var F = KcSolver.Combos[0].F;
            double scl = KtDims.Scale(doc);
            // Text height and every legend spacing below scale with the drawing scale.
            double th = 1.8 * scl;
            var areaOf = new Dictionary<string, KcAnalytic.Area>(StringComparer.Ordinal);
            // When labels repeat, the first area with a label is the one used for the wall-cut
            // lookup.
            foreach (var a in m.Areas) if (!areaOf.ContainsKey(a.Label)) areaOf[a.Label] = a;
            // Only Kind 3 shells with a non-empty Slab not ending in "|" are contoured and
            // legended.
            var sh = r.Shells.Where(s => s.Kind == 3 && s.Slab != "" && !s.Slab.EndsWith("|"))
                .ToList();
            // An empty q or "0" skips the contours and legends, but the wall-cut labels below are
            // still drawn.
            if (!string.IsNullOrEmpty(q) && q != "0" && sh.Count > 0)
            {
                var layer = KtWalls.EnsureLayer(doc, ShellDiagLayer);
                var val = sh.Select(s => ShellValue(r, s, q, F)).ToArray();
                double vmin = val.Min(), vmax = val.Max();
                // For moments that change sign, the range is made symmetric so zero falls
                // mid-ramp. Example: -4..10 becomes -10..10. UZ keeps its own range.
                if (q != "UZ" && vmin < 0 && vmax > 0)
                { double cs = Math.Max(-vmin, vmax); vmin = -cs; vmax = cs; }
                // Plan position of a shell corner: the joint coordinates are multiplied by 1000
                // and shifted by the owning area's Ox/Oy, with Z flattened to 0.
                Func<KcSolver.Shell, int, XYZ> xyz = (s, k) =>
                    new XYZ(m.Joints[s.J[k]].X * 1000 + m.Areas[s.A].Ox, m.Joints[s.J[k]].Y * 1000 + m.Areas[s.A].Oy, 0);
                var tr = new Transparency((short)45);
                for (int i = 0; i < sh.Count; i++)
                {
                    int b = ShellBin(val[i], vmin, vmax);
                    var col = ShellRamp[b];
                    // The corners are given in order 0, 1, 3, 2 because a Solid fills its third
                    // and fourth corners crosswise. Shell nodes given in ring order would
                    // otherwise draw a bow-tie.
                    var so = new Solid
                    {
                        Layer = layer, Color = new Color((byte)col[0], (byte)col[1], (byte)col[2]), Transparency = tr,
                        FirstCorner = xyz(sh[i], 0), SecondCorner = xyz(sh[i], 1),
                        ThirdCorner = xyz(sh[i], 3), FourthCorner = xyz(sh[i], 2)
                    };
                    Kx.Set(so, ForceApp, new object[] { "VO:" + sh[i].Label });
                    res.Add(so);
                }
                // Ticks on the shell of the largest and of the smallest value in every slab,
                // skipping values below 5 % of the span.
                var spanAll = Math.Max(Math.Abs(vmin), Math.Abs(vmax));
                Func<double, string> fmt = v => v.ToString("0.00", IC);
                foreach (var grp in Enumerable.Range(0, sh.Count).GroupBy(i => sh[i].Slab))
                {
                    // Both picks compare absolute values, so "largest" and "smallest" mean
                    // furthest from and nearest to zero.
                    int bai = grp.OrderByDescending(i => Math.Abs(val[i])).First();
                    int bii = grp.OrderBy(i => Math.Abs(val[i])).First();
                    // A slab with one shell, or whose extremes fall on the same shell, gets a
                    // single tick.
                    foreach (int bi in bai == bii ? new[] { bai } : new[] { bai, bii })
                    {
                        // Example: with spanAll = 10, values with magnitude under 0.5 get no tick.
                        // Smallest-magnitude ticks are therefore often dropped.
                        if (Math.Abs(val[bi]) < 0.05 * spanAll) continue;
                        double tx = 0, ty = 0;
                        // Each tick sits at the mean of the shell's four corners.
                        for (int k = 0; k < 4; k++) { var p = xyz(sh[bi], k); tx += p.X / 4; ty += p.Y / 4; }
                        var mt = new MText
                        {
                            InsertPoint = new XYZ(tx, ty, 0), Height = th * 0.8, Value = fmt(val[bi]), Layer = layer,
                            Color = new Color((short)7), AttachmentPoint = AttachmentPointType.MiddleCenter
                        };
                        Kx.Set(mt, ForceApp, new object[] { "VO:" + sh[bi].Slab });
                        res.Add(mt);
                    }
                }
                // One legend per slab, right of it: the title, the ramp with the value at the foot
                // of each bin, and the maximum on top.
                foreach (var grp in Enumerable.Range(0, sh.Count).GroupBy(i => sh[i].Slab))
                {
                    // This is the slab's plan extent, used only to place its legend.
                    double xmax = double.MinValue, ymin = double.MaxValue, ymax = double.MinValue;
                    foreach (int i in grp) for (int k = 0; k < 4; k++)
                    {
                        var p = xyz(sh[i], k);
                        xmax = Math.Max(xmax, p.X); ymin = Math.Min(ymin, p.Y); ymax = Math.Max(ymax, p.Y);
                    }
                    // The legend sits 24 text heights right of the slab's rightmost point, and
                    // each bin is 1.6 text heights tall.
                    double sw = 3 * th, sh2 = 1.6 * th, lx = xmax + 24 * th;
                    // The legend's top is aligned near the slab's top, but its foot never goes
                    // below the slab's bottom.
                    double ly = Math.Max(ymin, ymax - (ShellRamp.Length + 3) * sh2);
                    // The title lists the labels of the areas the slab's shells belong to, ordered
                    // by area index, each listed once.
                    var reps = grp.Select(i => sh[i].A).Distinct().OrderBy(x => x)
                        .Select(x => m.Areas[x].Label);
                    var mt = new MText
                    {
                        InsertPoint = new XYZ(lx, ly + (ShellRamp.Length + 2.6) * sh2, 0), Height = th,
                        Value = "SÀN — " + ShellQtyName(q) + "\\Ptổ hợp TT_HT · " + string.Join(", ", reps), Layer = layer,
                        Color = new Color((short)7), AttachmentPoint = AttachmentPointType.TopLeft
                    };
                    Kx.Set(mt, ForceApp, new object[] { "VO:chugiai" });
                    res.Add(mt);
                    for (int bin = 0; bin < ShellRamp.Length; bin++)
                    {
                        double y = ly + bin * sh2;
                        var col = ShellRamp[bin];
                        var box = new Solid
                        {
                            Layer = layer, Color = new Color((byte)col[0], (byte)col[1], (byte)col[2]),
                            FirstCorner = new XYZ(lx, y, 0), SecondCorner = new XYZ(lx + sw, y, 0),
                            ThirdCorner = new XYZ(lx, y + sh2, 0), FourthCorner = new XYZ(lx + sw, y + sh2, 0)
                        };
                        Kx.Set(box, ForceApp, new object[] { "VO:chugiai" });
                        res.Add(box);
                        // Each bin is labelled with its lower bound. Example: -10..10 with 10 bins
                        // gives bin 3 the value -4.
                        double lv = vmin + (vmax - vmin) * bin / ShellRamp.Length;
                        var lt = new MText
                        {
                            InsertPoint = new XYZ(lx + sw + 0.6 * th, y, 0), Height = th * 0.8, Value = fmt(lv), Layer = layer,
                            Color = new Color((short)7), AttachmentPoint = AttachmentPointType.MiddleLeft
                        };
                        Kx.Set(lt, ForceApp, new object[] { "VO:chugiai" });
                        res.Add(lt);
                    }
                    // The top label at the upper edge of the last bin shows vmax, which no bin
                    // foot shows.
                    var top = new MText
                    {
                        InsertPoint = new XYZ(lx + sw + 0.6 * th, ly + ShellRamp.Length * sh2, 0), Height = th * 0.8, Value = fmt(vmax),
                        Layer = layer, Color = new Color((short)7), AttachmentPoint = AttachmentPointType.MiddleLeft
                    };
                    Kx.Set(top, ForceApp, new object[] { "VO:chugiai" });
                    res.Add(top);
                }
            }

            // Wall cut forces — one label per cut at the middle of its line, stacked off the line
            // when several cuts share the same middle: N, |V| and |M| of the first combo.
            var cuts = KcDesign.WallCuts(r);
            if (cuts.Count > 0)
            {
                var layer = KtWalls.EnsureLayer(doc, "KC-NOILUC");
                // Joints are keyed by Id here, while the shell corners above index m.Joints by
                // position.
                var joints = m.Joints.ToDictionary(j => j.Id);
                var headless = new Dictionary<string, int>(); // per cut middle: labels already drawn
                foreach (var cut in cuts.OrderBy(c => c.Id))
                {
                    // A cut whose label has no area, or whose area has fewer than two joints, is
                    // skipped. The first two joints define the cut line.
                    if (!areaOf.TryGetValue(cut.Label, out var ar) || ar.Js.Count < 2) continue;
                    var j1 = joints[ar.Js[0]]; var j2 = joints[ar.Js[1]];
                    double ax = j1.X * 1000 + ar.Ox, ay = j1.Y * 1000 + ar.Oy;
                    double bx = j2.X * 1000 + ar.Ox, by = j2.Y * 1000 + ar.Oy;
                    double len = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                    // Lines under one unit long are skipped, which keeps the division by len away
                    // from zero.
                    if (len < 1) continue;
                    double ux = (bx - ax) / len, uy = (by - ay) / len;
                    // The direction is turned to point toward +X, or toward +Y on a vertical line,
                    // so the text never reads upside down. (nx, ny) is its left-hand normal.
                    if (ux < -1e-9 || (Math.Abs(ux) <= 1e-9 && uy < 0)) { ux = -ux; uy = -uy; }
                    double nx = -uy, ny = ux;
                    double lx = (ax + bx) / 2, ly = (ay + by) / 2;
                    // Middles are rounded to whole units, so cuts whose middles differ by less
                    // than that stack on one key.
                    var key = Math.Round(lx) + "|" + Math.Round(ly);
                    // rank counts the labels already placed at this middle, and the offset grows
                    // with it. Example: rank 0 puts the label one text height off the line, and
                    // rank 1 puts it 2.3 text heights off.
                    headless.TryGetValue(key, out int rank); headless[key] = rank + 1;
                    var f = cut.F(F);
                    double off = th * (1 + 1.3 * rank);
                    // A level index out of range shows "?" instead of throwing.
                    string wt = cut.Lv >= 0 && cut.Lv < m.Levels.Count ? m.Levels[cut.Lv].Name : "?";
                    // AlignmentPoint is set to the unit direction, so the label runs along the cut
                    // line. N keeps its sign, while V and M are shown as magnitudes.
                    var mt = new MText { InsertPoint = new XYZ(lx + nx * off, ly + ny * off, 0), Height = th * 0.85,
                        AlignmentPoint = new XYZ(ux, uy, 0), Value = cut.Label + " " + wt + ": N " + f[0].ToString("0", IC)
                        + " · V " + Math.Abs(f[1]).ToString("0.0", IC) + " · M " + Math.Abs(f[2]).ToString("0.0", IC),
                        Layer = layer, Color = new Color((short)6), AttachmentPoint = AttachmentPointType.BottomCenter };
                    Kx.Set(mt, ForceApp, new object[] { cut.Label }); res.Add(mt);
                }
            }
            return res;
        }

        static void RegKcShop()
        {
            // DTRK and DTRKM run the same command with the model flag false or true.
            Reg("DTRK", "DÀN TRANG SHOP (LAYOUT)", "DTRK", c => KcShopSheets(c, false));
            Reg("DTRKM", "DÀN TRANG SHOP TRONG MODEL", "DTRKM", c => KcShopSheets(c, true));
            Reg("-CHENMODEL", "CHÈN MODEL BẢN VẼ KHÁC", "-CHENMODEL CHENMODEL", KcInsertModel);
        }

        /// <summary>DÀN TRANG SHOP / DTRKM — lays out each drawn page frame (closed polyline on VNM_TRANG
        /// + "thứ tự|tỉ lệ|cờ|nhóm|tên" text) onto sheets of the chosen paper, plus one index sheet:
        /// as layouts (DTRK) or in model space (DTRKM).</summary>
        static IEnumerable<Ask> KcShopSheets(ScriptCtx c, bool model)
        {
            var prj = KcCad.Open(c.Ed);
            // The paper, prefix and set name last saved in the project are offered as defaults.
            string paperN = SheetShop.Get(prj, "sdPaper", "A1");
            string prefix = SheetShop.Get(prj, "sdPrefix", "SD-KC-");
            string setName = SheetShop.Get(prj, "sdBo", "BẢN VẼ SHOP KẾT CẤU");
            // A saved paper other than A1 or A2 is reset to A1 before being offered.
            if (paperN != "A1" && paperN != "A2") paperN = "A1";
            yield return c.Key("khổ giấy [A1/A2]", "A1 A2", paperN);
            // A null key keeps the current choice, so an empty answer accepts the default.
            if (c.R.Key != null) paperN = c.R.Key;
            yield return c.Text("tiền tố số hiệu", prefix);
            if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) prefix = c.R.Text.Trim();
            yield return c.Number("số tờ bắt đầu (1–999)", 1);
            // No answer means sheet 1, and a typed number is rounded.
            int start = c.R.None ? 1 : (int)Math.Round(c.R.Num);
            // An out-of-range start ends the command before any frame is collected or anything is
            // drawn.
            if (start < 1 || start > 999) { c.Note("Số tờ bắt đầu từ 1 đến 999."); yield break; }
            yield return c.Text("tên bộ bản vẽ", setName, true);
            if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) setName = c.R.Text.Trim();
            var paper = SheetShop.PaperOf(paperN);
            var frames = KcShop.Collect(c.Doc);
            if (frames.Count == 0) { c.Note("Không có khung trang (đa tuyến kín trên lớp VNM_TRANG kèm dòng chữ thứ tự|tỉ lệ|cờ|nhóm|tên)."); yield break; }
            string packMode = SheetShop.Get(prj, "sdXepKin", "").Trim();
            // Only "1" or "2" enable the packing mode. Any other setting passes -1 instead of
            // 1000, and only "2" sets the last flag.
            bool wantMode = packMode == "1" || packMode == "2"; // 1 một hàng · 2 hai hàng
            var packWarn = new List<string>();
            var sheets = SheetPacker.Pack(frames, paper, packWarn, false, wantMode ? 1000 : -1, false, packMode == "2");
            var infos = SheetShop.Infos(sheets, paper, prj, prefix, start);
            // The index sheet takes the number just before the first sheet. Example: prefix
            // "SD-KC-" and start 1 give "SD-KC-00", and start 12 gives "SD-KC-11".
            string idNo = prefix + (start - 1).ToString("00");
            var index = SheetShop.IndexInfo(paper, prj, idNo, setName);
            if (model)
            {
                // Begin and End bracket the whole layout, and End sits in finally so it runs even
                // when RunModel throws.
                c.Ed.Begin("Dàn trang shop trong Model");
                List<string> tabs;
                int nUncov, drags;
                try { tabs = KcShop.RunModel(c.Ed, prj, paper, sheets, infos, index, setName, out nUncov, out drags); }
                catch (Exception ex) { c.Note("Lỗi dàn trang: " + ex.Message); yield break; }
                finally { c.Ed.End(); } prj.S["dtrm"] = string.Join("~", tabs);
                // Saving these values makes them the defaults for the next run.
                prj.S["sdPaper"] = paper.Name; prj.S["sdPrefix"] = prefix; prj.S["sdBo"] = setName; KcCad.Save(c.Ed, prj);
                c.Note("Đã ghép trong Model " + sheets.Count + " tờ khổ " + paper.Name + " (kèm danh mục " + idNo
                    + "; " + drags + " đối tượng dời vào tờ)." + (nUncov > 0 ? " Lưu ý: " + nUncov + " đối tượng Model không thuộc khung trang nào đã bỏ khỏi bản vẽ bộ." : "") + (packWarn.Count > 0 ? " Lưu ý: " + string.Join("; ", packWarn) + "." : "") + " In: INBO / PLOT → Các tờ trên Model.");
                yield break;
            }
            var tabsLayout = new List<string>();
            c.Ed.Begin("Dàn trang shop");
            // RunLayout fills tabsLayout, and the note below reports its first entry as the index
            // sheet.
            try { KcShop.RunLayout(c.Ed, prj, paper, sheets, infos, index, setName, tabsLayout); }
            catch (Exception ex) { c.Note("Lỗi dàn trang: " + ex.Message); yield break; }
            finally { c.Ed.End(); } prj.S["dtr"] = string.Join("~", tabsLayout);
            prj.S["sdPaper"] = paper.Name; prj.S["sdPrefix"] = prefix; prj.S["sdBo"] = setName; KcCad.Save(c.Ed, prj);
            c.Note("Đã dàn " + sheets.Count + " tờ khổ " + paper.Name + " (kèm danh mục " + tabsLayout[0] + "): "
                + string.Join(", ", tabsLayout) + "." + (packWarn.Count > 0 ? " Lưu ý: " + string.Join("; ", packWarn) + "." : "")
                + " In cả bộ: INBO / PLOT → Các Layout.");
        }

        /// <summary>CHÈN MODEL BẢN VẼ KHÁC — picks a drawing file (a dialog, or a typed path without a UI),
        /// reads its model space and pastes it into the current drawing moved by Y, then copies the
        /// XCLIP boundaries of the source inserts onto their pasted twins.</summary>
        static IEnumerable<Ask> KcInsertModel(ScriptCtx c)
        {
            CadDocument src;
            string path;
            // With a UI a file dialog is used. Otherwise the path is read from a prompt, and
            // cancelling either one ends the command.
            if (Dlg.HasUi)
            {
                var pick = new FilePick { Title = Lang.T("Chèn Model của bản vẽ"), Filter = Lang.T("Bản vẽ (*.dwg;*.dxf)|*.dwg;*.dxf") };
                if (!Dlg.PickOpen(pick)) yield break;
                path = pick.FileName;
            }
            else
            {
                yield return c.Text("tệp bản vẽ", null, true);
                if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
                // Surrounding quotes are stripped so a pasted quoted path still resolves.
                path = c.R.Text.Trim().Trim('"');
            }
            if (!File.Exists(path)) { c.Note("Không thấy tệp " + path + "."); yield break; }
            yield return c.Number("dời theo Y", 0);
            // The Y shift is asked before the file is opened, and no answer means 0.
            double dy = c.R.None ? 0 : c.R.Num;
            try { src = DalmerixCad.Open(path); }
            catch (Exception ex) { c.Note("Không mở được " + Path.GetFileName(path) + ": " + ex.Message); yield break; }
            var ent0 = src.Entities.ToList();
            if (ent0.Count == 0) { c.Note("Model của " + Path.GetFileName(path) + " trống."); yield break; }
            // skip0 counts source entities that could not be copied, and it is reported in the
            // final note.
            var dd0 = ClipOf(src, ent0, out int skip0);
            var pulled = PasteData(c, dd0, 0, dy, out int lost);
            int boundary = 0; // XCLIP boundaries copied onto the pasted inserts
            var spins = pulled.OfType<Insert>().ToList();
            // Each clipped source insert is paired with a pasted insert of the same block at the
            // same X and at Y shifted by dy, within 1e-6.
            foreach (var si in ent0.OfType<Insert>().Where(i => XClip.FilterOf(i) != null))
            {
                var sp = spins.FirstOrDefault(q => q.Block != null && si.Block != null && q.Block.Name == si.Block.Name
                    && Math.Abs(q.InsertPoint.X - si.InsertPoint.X) < 1e-6 && Math.Abs(q.InsertPoint.Y - si.InsertPoint.Y - dy) < 1e-6);
                // A matched insert is removed from the candidates, so identical inserts at one
                // spot pair one-to-one.
                if (sp != null && XClip.CopyFilter(si, sp)) { boundary++; spins.Remove(sp); }
            }
            // The pasted inserts are refreshed only when at least one boundary was copied.
            if (boundary > 0) c.Ed.Cs.Update(pulled.OfType<Insert>().Cast<Entity>().ToList());
            // The paste's own last note is reused with its leading phrase removed.
            c.Note("Đã chèn Model của " + Path.GetFileName(path) + ": " + c.Ed.LastNote.Replace("Đã dán ", "")
                + (boundary > 0 ? "; " + boundary + " vùng cắt XCLIP" : "") + (skip0 > 0 ? "; " + skip0 + " đối tượng không chép được" : "") + ".");
        }

        // Slab plan steel (MBTS) and the IFC exports: IFCKC through the dialog, -IFCKC from the command line.
        static void RegKcSlabRun()
        {
            Reg("MBTS", "THÉP SÀN THEO MẶT BẰNG", "MBTS", SlabPlanRebar);
            Reg("IFCKC", "XUẤT IFC KẾT CẤU + CỐT THÉP", "IFCKC", c => KcIfcCmd(c, false));
            Reg("-IFCKC", "XUẤT IFC KẾT CẤU (DÒNG LỆNH)", "-IFCKC", c => KcIfcCmd(c, true));
        }

        /// <summary>The export's default file name — beside the drawing and named after it with
        /// " - KC.ifc", or in Documents when the drawing has no file (or is a template).</summary>
        static string KcIfcDefault(ScriptCtx c)
        {
            string src = null;
            // A failure to read the drawing's path is treated the same as having no file.
            try { src = DalmerixCad.PathOf(c.Doc); } catch { }
            // A template (.dwt) or a path that does not exist on disk counts as having no file, so
            // the export goes to Documents under the name "Dalmerix - KC.ifc".
            bool file = !string.IsNullOrEmpty(src) && File.Exists(src) && !src.EndsWith(".dwt", StringComparison.OrdinalIgnoreCase);
            // Example: a drawing saved as Tower.dwg gives "Tower - KC.ifc" in the same folder.
            return Path.Combine(file ? Path.GetDirectoryName(src) : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                (file ? Path.GetFileNameWithoutExtension(src) : "Dalmerix") + " - KC.ifc");
        }
    }
}
