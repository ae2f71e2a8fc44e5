/*
 * Implements several script commands and their helpers: INTERFERE intersects pairs of 3D solids,
 * DIMINSPECT sets or clears inspection styling on dimensions, and a generic handler edits
 * registered system variables within a range. It also holds table-command registration, a text
 * flattener for MText formatting codes, and table-style lookups. Each command is an iterator that
 * yields a prompt and then reads the answer from c.R. When the answer is None, the command stops
 * without changing anything. Remembered defaults for prompts are read from and written back to
 * UiMem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TorvoLia;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        /// <summary>INTERFERE: tìm chỗ giao thoa giữa các khối 3D, dựng khối giao ở lớp LORLEFEN-GIAOTHOA.</summary>
        private static IEnumerable<Ask> InterfereCmd(ScriptCtx c)
        {
            // After this yield, c.R holds the user's answer. A cancelled prompt or an empty
            // selection ends the command before anything is built.
            yield return c.Select("chọn bộ khối 3D thứ nhất");
            if (c.R.None || c.R.Sel == null) yield break;
            // Distinct drops repeated picks, so a solid cannot be paired with itself in the
            // self-check loop below.
            var s1 = c.R.Sel.OfType<Solid3D>().Distinct().ToList();
            if (s1.Count == 0) { c.Note("INTERFERE: không có khối 3D"); yield break; }

            yield return c.Select("chọn bộ thứ hai (Enter = kiểm trong bộ thứ nhất)");
            // Pressing Enter leaves s2 null. Solids already in the first set are filtered out, so
            // the two sets never share a member.
            var s2 = c.R.None || c.R.Sel == null ? null
                : c.R.Sel.OfType<Solid3D>().Where(x => !s1.Contains(x)).Distinct().ToList();

            var pairs = new List<(Solid3D A, Solid3D B)>();
            // With no usable second set, every unordered pair within the first set is tested: 4
            // solids give i<j pairs, 4·3/2 = 6. Otherwise every first-set solid is crossed with
            // every second-set solid, so 2 × 3 solids give 6 pairs.
            if (s2 == null || s2.Count == 0)
            {
                for (int i = 0; i < s1.Count; i++)
                    for (int j = i + 1; j < s1.Count; j++) pairs.Add((s1[i], s1[j]));
            }
            else
            {
                foreach (var a in s1)
                    foreach (var b in s2) pairs.Add((a, b));
            }

            var made = new List<Entity>();
            double vol = 0;
            var errs = new List<string>();
            // The layer is ensured and recoloured to colour index 1 on every run, even when no
            // interference is found.
            var layer = KtWalls.EnsureLayer(c.Doc, "LORLEFEN-GIAOTHOA");
            layer.Color = new Color((short)1);
            foreach (var (a, b) in pairs)
            {
                // SolidBox yields mins at indices 0–2 and maxes at 3–5. A pair is skipped when
                // either box is missing or when one box ends before the other starts on any axis.
                // Boxes that merely touch (max equal to min) still go on to the CSG step.
                var ba = SolidBox(a.AcisData);
                var bb = SolidBox(b.AcisData);
                if (ba == null || bb == null
                    || ba[3] < bb[0] || bb[3] < ba[0]
                    || ba[4] < bb[1] || bb[4] < ba[1]
                    || ba[5] < bb[2] || bb[5] < ba[2]) continue;   // hộp bao không chạm nhau
                // Each pair runs as an intersect with b as the only tool body. A null result skips
                // the pair, and its error text is kept only when one was given.
                var brep = CsgThread(SolidCsg.Op.Intersect, a.AcisData, new List<byte[]> { b.AcisData },
                                     out var err, out _);
                if (brep == null) { if (err != null) errs.Add(err); continue; }
                // The sign of the polygon volume is discarded. Results under 1e-6 are treated as
                // touching rather than overlapping and produce no solid.
                double v = Math.Abs(AcisWriter.PolyVolume(brep));
                if (v < 1e-6) continue;
                made.Add(new Solid3D { AcisData = AcisWriter.Solid(brep), Layer = layer });
                vol += v;
            }
            // All interference solids are added in one call labelled INTERFERE, and only when at
            // least one was made.
            if (made.Count > 0) c.Ed.AddEntities(made, "INTERFERE");
            // The total is divided by 1e9 to get cubic metres, which matches drawing units in
            // millimetres: 2.5e9 mm³ prints as 2.5 m³. Repeated error messages are shown once.
            c.Note($"INTERFERE: {pairs.Count} cặp kiểm, {made.Count} chỗ giao thoa"
                + (made.Count > 0 ? ", tổng thể tích " + F(vol / 1e9) + " m³ (khối giao thoa lớp LORLEFEN-GIAOTHOA)" : "")
                + (errs.Count > 0 ? "; lỗi: " + string.Join("; ", errs.Distinct()) : ""));
        }

        private static void RegSpell()
        {
            Reg("-SPELL", "KIỂM CHÍNH TẢ (DÒNG LỆNH)", "-SPELL CHINHTA", Spell);
            Reg("DIMINSPECT", "KÍCH THƯỚC KIỂM TRA", "DIMINSPECT", DimInspectCmd);
        }

        /// <summary>Bỏ mã định dang MText → chữ phẳng.</summary>
        public static string SpellPlain(string s)
        {
            // Null and empty input both return an empty string, so callers never receive null.
            if (string.IsNullOrEmpty(s)) return "";
            // Paragraph, line-break and non-breaking-space codes become spaces so the words on
            // either side do not merge.
            s = Regex.Replace(s, @"\\[PX~]", " ");             // xuống dòng, khoảng trắng
            // Codes that carry an argument up to ';' are removed whole, e.g. a height code such as
            // \H2.5; leaves nothing behind.
            s = Regex.Replace(s, @"\\[fFHWQACcTp][^;]*;", ""); // lệnh font, cỡ, màu, chiều cao...
            // A stacked fraction such as \S1/2; collapses to a single space, so its digits are not
            // checked as words.
            s = Regex.Replace(s, @"\\S[^;]*;", " ");           // dạng chồng \S1/2;
            // Underline, overline and strike toggles take no argument and are simply dropped.
            s = Regex.Replace(s, @"\\[LlOoKk]", "");           // gạch chân, gạch ngang
            // A \U+ escape with exactly four hex digits is replaced by the single UTF-16 character
            // with that code.
            s = Regex.Replace(s, @"\\U\+([0-9A-Fa-f]{4})", m
                => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
            // Grouping braces are removed last, after the codes inside them are gone. The %%c, %%d
            // and %%p symbol codes become spaces.
            return s.Replace("{", "").Replace("}", "")
                    .Replace("%%c", " ").Replace("%%d", " ").Replace("%%p", " ");
        }

        /// <summary>Biểu thức khớp nguyên từ w: trước nó là đầu chuỗi, ký tự không phải chữ/số/'_'
        /// hoặc \P; sau nó không có chữ/số/'_'.</summary>
        private static Regex WordRx(string w) => new(
            @"(?<=^|[^\p{L}\p{N}_]|\\P)" + Regex.Escape(w) + @"(?![\p{L}\p{N}_])",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The dictionary is the space-separated "spell_dict" value, or an empty set when it is
        /// missing. Lookups are ordinal, so case and accents must match exactly.
        /// </summary>
        private static HashSet<string> SpellDict() => new(
            (UiMem.Get("spell_dict") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries),
            StringComparer.Ordinal);

        /// <summary>DIMINSPECT: đặt hoặc bỏ dạng kích thước kiểm tra (khung, nhãn, tỉ lệ).</summary>
        private static IEnumerable<Ask> DimInspectCmd(ScriptCtx c)
        {
            yield return c.Select("DIMINSPECT: chọn kích thước rồi Enter");
            if (c.R.None || c.R.Sel == null) yield break;
            // Only dimensions that DimGen.CanRebuild accepts are kept, since each one is rebuilt
            // after its inspection data changes.
            var ds = c.R.Sel.OfType<Dimension>().Where(DimGen.CanRebuild).ToList();
            if (ds.Count == 0) { c.Note("Không có kích thước Lorlefen dựng lại được"); yield break; }

            // The default offered is the last shape remembered, or R the first time.
            yield return c.Key("khung kiểm tra [R tròn / A góc nhọn / N không khung / X bỏ kiểm tra]", "R A N X",
                UiMem.Get("dimins_shape") ?? "R");
            if (c.R.None) yield break;
            // An empty key (plain Enter) falls back to the remembered shape, then to "R".
            string k = !string.IsNullOrEmpty(c.R.Key) ? c.R.Key : UiMem.Get("dimins_shape") ?? "R";
            // X clears the inspection data by passing nulls and rebuilds each dimension. It
            // returns before the shape is stored, so X never becomes the remembered default.
            if (k == "X")
            {
                c.Ed.EditProps(ds.Cast<Entity>().ToList(), e =>
                {
                    DimGen.SetInspect((Dimension)e, null, null, null);
                    DimGen.Rebuild((Dimension)e);
                }, "Bỏ kích thước kiểm tra");
                c.Note($"Đã bỏ kiểm tra {ds.Count} kích thước");
                yield break;
            }
            UiMem.Set("dimins_shape", k);

            yield return c.Text("nhãn (Enter = không)", UiMem.Get("dimins_label") ?? "", true);
            if (c.R.None) yield break;
            // A null answer becomes "". An empty label is allowed and is remembered as empty.
            string label = (c.R.Text ?? "").Trim();
            UiMem.Set("dimins_label", label);

            // The first-time default rate is "100%". An empty rate omits the rate from the final
            // note.
            yield return c.Text("tỉ lệ kiểm tra (Enter = không)", UiMem.Get("dimins_rate") ?? "100%", true);
            if (c.R.None) yield break;
            string rate = (c.R.Text ?? "").Trim();
            UiMem.Set("dimins_rate", rate);

            // A maps to 2 and N to 0. R, and any other key, maps to 1.
            int shape = k == "A" ? 2 : k == "N" ? 0 : 1;
            // SetInspect runs before Rebuild so that the rebuilt geometry reflects the new frame,
            // label and rate.
            c.Ed.EditProps(ds.Cast<Entity>().ToList(), e =>
            {
                DimGen.SetInspect((Dimension)e, shape, label, rate);
                DimGen.Rebuild((Dimension)e);
            }, "Kích thước kiểm tra");
            c.Note($"DIMINSPECT: {ds.Count} kích thước — khung "
                + (shape == 1 ? "tròn" : shape == 2 ? "góc nhọn" : "không")
                + (label.Length > 0 ? ", nhãn " + label : "")
                + (rate.Length > 0 ? ", " + rate : ""));
        }

        // ----- Biến hệ thống ---------------------------------------------------------

        private static void RegSysVar()
        {
            // Each entry pairs a getter that reports the value as a double with a setter. Boolean
            // settings read as 0/1 and treat any non-zero value as on. Integer settings are cast
            // with (int), which truncates, so 3.9 stores 3.
            Var("OSMODE", e => e.OsMode, (e, v) => e.OsMode = (int)v, 0, 17407);
            Var("CURSORSIZE", e => e.CursorSize, (e, v) => e.CursorSize = (int)v, 1, 100);
            Var("SAVETIME", e => e.SaveTime, (e, v) => e.SaveTime = (int)v, 0, 600);
            Var("ORTHOMODE", e => e.OrthoOn ? 1 : 0, (e, v) => e.OrthoOn = v != 0, 0, 1);
            Var("GRIDMODE", e => e.ViewC.Grid ? 1 : 0, (e, v) => e.ViewC.Grid = v != 0, 0, 1);
            Var("SNAPMODE", e => e.ViewC.Snap ? 1 : 0, (e, v) => e.ViewC.Snap = v != 0, 0, 1);
            Var("SNAPUNIT", e => e.ViewC.SnapUnit, (e, v) => e.ViewC.SnapUnit = v, 1e-6, 1e9);
            Var("GRIDUNIT", e => e.ViewC.GridUnit, (e, v) => e.ViewC.GridUnit = v, 1e-6, 1e9);
            Var("GRIDMAJOR", e => e.ViewC.GridMajor, (e, v) => e.ViewC.GridMajor = (int)v, 1, 100);
            Var("POLARANG", e => e.PolarInc, (e, v) => e.PolarInc = v, 0.01, 360);
            Var("POLARMODE", e => e.PolarMode, (e, v) => e.PolarMode = (int)v, 0, 1);
            Var("AUTOSNAP", e => e.Snap, (e, v) => e.Snap = (int)v, 0, 63);
            Var("DYNMODE", e => e.DynMode, (e, v) => e.DynMode = (int)v, -3, 3);
            // Nhóm PDF nhập
            Var("PDFOSNAP", e => e.PdfOsnap ? 1 : 0, (e, v) => e.PdfOsnap = v != 0, 0, 1);
            Var("PDFIMPORTLAYERS", e => e.PdfLayers, (e, v) => e.PdfLayers = (int)v, 0, 2);
            Var("LINESMOOTHING", e => e.Smooth, (e, v) => e.Smooth = (int)v, 0, 1);
            // These entries read and write members accessed through the EditController type rather
            // than the instance e, so their values are not tied to the instance passed in.
            Var("PICKBOX", e => EditController.PickPx, (e, v) => EditController.PickPx = (int)v, 1, 50);
            Var("APERTURE", e => EditController.SnapPx, (e, v) => EditController.SnapPx = (int)v, 1, 50);
            Var("GRIPSIZE", e => EditController.GripPx, (e, v) => EditController.GripPx = (int)v, 1, 50);
            Var("SELECTIONPREVIEW", e => EditController.SelPreview, (e, v) => EditController.SelPreview = (int)v, 0, 3);
            Var("PREVIEWFILTER", e => EditController.PreviewFilter, (e, v) => EditController.PreviewFilter = (int)v, 0, 63);
            Var("COMMANDPREVIEW", e => e.CmdPreview ? 1 : 0, (e, v) => e.CmdPreview = (int)v != 0, 0, 1);
            // Nhóm màu vùng chọn
            Var("SELECTIONAREA", e => EditController.SelArea ? 1 : 0, (e, v) => EditController.SelArea = (int)v != 0, 0, 1);
            Var("SELECTIONAREAOPACITY", e => EditController.SelAreaOpacity, (e, v) => EditController.SelAreaOpacity = (int)v, 0, 100);
            Var("WINDOWAREACOLOR", e => EditController.WindowAreaColor, (e, v) => EditController.WindowAreaColor = (int)v, 1, 255);
            Var("CROSSINGAREACOLOR", e => EditController.CrossingAreaColor, (e, v) => EditController.CrossingAreaColor = (int)v, 1, 255);
            // Nhóm ngữ nghĩa chọn
            Var("PICKFIRST", e => EditController.PickFirst ? 1 : 0, (e, v) => EditController.PickFirst = (int)v != 0, 0, 1);
            Var("PICKADD", e => EditController.PickAdd, (e, v) => EditController.PickAdd = (int)v, 0, 2);
            Var("PICKAUTO", e => EditController.PickAuto, (e, v) => EditController.PickAuto = (int)v, 0, 7);
            Var("PICKDRAG", e => EditController.PickDrag, (e, v) => EditController.PickDrag = (int)v, 0, 2);
            Var("PICKSTYLE", e => e.PickStyle, (e, v) => e.PickStyle = (int)v, 0, 3);
            Var("PROPOBJLIMIT", e => e.PropObjLimit, (e, v) => e.PropObjLimit = (int)v, 0, 1048544);
            // Nhóm hiệu ứng chọn & grip
            Var("SELECTIONEFFECTCOLOR", e => EditController.SelEffectColor, (e, v) => EditController.SelEffectColor = (int)v, 0, 255);
            Var("GRIPS", e => EditController.GripsMode, (e, v) => EditController.GripsMode = (int)v, 0, 2);
            Var("GRIPBLOCK", e => EditController.GripBlock ? 1 : 0, (e, v) => EditController.GripBlock = (int)v != 0, 0, 1);
            Var("GRIPTIPS", e => e.GripTips ? 1 : 0, (e, v) => e.GripTips = (int)v != 0, 0, 1);
            Var("THUMBSAVE", e => e.ThumbSave ? 1 : 0, (e, v) => e.ThumbSave = (int)v != 0, 0, 1);
            Var("PDFSHX", e => e.PdfShx ? 1 : 0, (e, v) => e.PdfShx = (int)v != 0, 0, 1);
            Var("GRIPMULTIFUNCTIONAL", e => e.GripMulti, (e, v) => e.GripMulti = (int)v, 0, 3);
            Var("GROUPDISPLAYMODE", e => e.GroupDisplay, (e, v) => e.GroupDisplay = (int)v, 0, 2);
            Var("GRIPOBJLIMIT", e => EditController.GripObjLimit, (e, v) => EditController.GripObjLimit = (int)v, 1, 32767);
            Var("GRIPCOLOR", e => EditController.GripColor, (e, v) => EditController.GripColor = (int)v, 1, 255);
            Var("GRIPHOVER", e => EditController.GripHoverColor, (e, v) => EditController.GripHoverColor = (int)v, 1, 255);
            Var("GRIPHOT", e => EditController.GripHotColor, (e, v) => EditController.GripHotColor = (int)v, 1, 255);
            Var("GRIPCONTOUR", e => EditController.GripContour, (e, v) => EditController.GripContour = (int)v, 1, 255);
            // This is the only boolean setter that tests the double directly rather than its int
            // cast, so here 0.5 turns the setting on.
            Var("LWDISPLAY", e => e.LineWeight ? 1d : 0d, (e, v) => e.LineWeight = v != 0, 0, 1);
        }

        /// <summary>Đăng ký một biến hệ thống theo cặp (get, set) và khoảng giá trị cho phép.</summary>
        private static void Var(string name, Func<EditController, double> get, Action<EditController, double> set,
                                double min, double max) =>
            Reg("VAR_" + name, name, name, c => VarRun(c, name, get, set, min, max));

        /// <summary>
        /// The current value is offered as the default. A value outside [min, max] (bounds
        /// inclusive) is rejected with a note and nothing changes.
        /// </summary>
        private static IEnumerable<Ask> VarRun(ScriptCtx c, string name, Func<EditController, double> get,
                                               Action<EditController, double> set, double min, double max)
        {
            var e = c.C;
            double cur = get(e);
            yield return c.Number($"Nhập giá trị mới cho {name}", cur);
            if (c.R.None) yield break;
            double v = c.R.Num;
            if (v < min || v > max) { c.Note($"Giá trị phải trong khoảng {ScriptCtx.F(min)} … {ScriptCtx.F(max)}"); yield break; }
            set(e, v);
            // The change is signalled after the setter runs. The echo then reads the value back
            // through get, so it shows what was actually stored (e.g. 2.7 entered for CURSORSIZE
            // echoes 2).
            e.RaiseAidsChanged();
            c.Note($"{name} = {ScriptCtx.F(get(e))}");
        }

        // ----- Lệnh bảng & kiểu bảng -------------------------------------------------

        private static void RegTable()
        {
            Reg("TABLE", "BẢNG", "TB TABLE BANG", TableCmd);
            Reg("TABLEDIT", "SỬA BẢNG", "TABLEDIT TBE SUABANG", TableEditCmd);
            Reg("TABLESTYLE", "KIỂU BẢNG", "TABLESTYLE TS KIEUBANG", TableStyleCmd);
        }

        /// <summary>
        /// Returns null when the document, its style table or TableStyleCurrent is missing or
        /// empty, or when no style has that name.
        /// </summary>
        public static TableStyle CurrentTableStyle(CadDocument doc) =>
            doc != null && doc.TableStyles != null && !string.IsNullOrEmpty(TableStyleCurrent)
            && doc.TableStyles.TryGet(TableStyleCurrent, out var st) ? st : null;

        /// <summary>
        /// Counts tables in every block record whose Style is this exact object. A different style
        /// object with the same name is not counted. doc is not null-checked here.
        /// </summary>
        public static int TablesOf(CadDocument doc, TableStyle st) =>
            doc.BlockRecords.SelectMany(b => b.Entities).OfType<TableEntity>()
               .Count(t => ReferenceEquals(t.Style, st));
    }
}
