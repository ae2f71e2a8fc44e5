/*
 * Implements the LAYER and LENGTHEN commands as iterator coroutines: each yields an Ask prompt,
 * and after resuming it reads the user's answer from c.R. LAYER either shows one shared layer
 * dialog when a UI exists, or loops over option keys. In that loop it collects an option's value
 * first, then a layer-name pattern, and applies the change through LayerTools. LENGTHEN measures
 * picked curves until a mode keyword is given, and remembers the mode and entered values across
 * runs via c.Mem/SetMem. It then changes each picked curve at the end nearest the pick, recording
 * an OpenActs mark per change so Undo can roll back one change at a time.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using CSMath;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Header;
using ACadSharp.Attributes;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.Blocks;

namespace Dalmerix.Studio;

// ============ Phiên 8: LAYER / LENGTHEN ============
public static partial class ScriptCmds
{
    /// <summary>LAYER — with a UI, opens (or brings forward) the layer dialog; otherwise a text loop:
    /// Current layer "&lt;n&gt;" [?/Make/Set/New/ON/OFF/Color/LType/LWeight/TRansparency/Plot/Freeze/Thaw/LOck/Unlock/stAte].
    /// Options act on named layers (wildcards).</summary>
    public static IEnumerable<Ask> CmdLayer(ScriptCtx c)
    {
        var doc = c.Doc;
        if (Dlg.HasUi)                          // Trad. LAYER: an interactive command (Command: stays visible)
        {
            // An existing dialog is reused only when it is visible and bound to this same editor;
            // otherwise any older dialog is closed, with its exceptions swallowed, and a fresh one
            // replaces it in layerWin.
            if (layerWin != null && layerWin.IsVisible && layerWin.Editor == c.Ed) { layerWin.Activate(); yield break; }
            try { layerWin?.Close(); } catch { /* ignore */ }
            var dlg = new LayerDialog(c.Ed); layerWin = dlg;
            // When the dialog closes and the editor reports IsOpen false, the command, prompt and
            // view are reset, since no text loop is left running to do it.
            dlg.Closed += (_, _) => { if (!c.Ed.IsOpen) { c.Ed.CurrentCmd = null; c.Ed.Prompt = "Command *"; c.Ed.Redraw(); } };
            Dlg.Show(dlg);
            yield break;                        // dialog stays up: layer edits arrive as Reinit, no text loop needed
        }
        while (true)
        {
            var ask = c.Key($"lớp hiện hành \"{c.Ed.CurrentLayer?.Name ?? "0"}\" — [? / M tạo + hiện hành / S hiện hành / N mới / ON / OFF / C màu / LT kiểu đường / LW nét / TR trong suốt / P in / F đóng băng / T tan / LO khóa / U mở khóa / A trạng thái] (Enter = xong)",
                "? M S N ON OFF C LT LW TR P F T LO U A");
            yield return ask;
            // Enter or cancel (None, or an empty key) ends the whole LAYER loop; every other key
            // comes back around to this prompt after its work.
            if (c.R.None || string.IsNullOrEmpty(c.R.Key)) yield break;
            string sub = c.R.Key;
            // "?" reports all layers sorted by name, each with on/off, frozen and locked state,
            // color, linetype (or "-") and weight.
            if (sub == "?") { c.Report("Lớp", string.Join("\n", doc.Layers.OrderBy(l => l.Name).Select(l =>
                $"{l.Name,-20} {(l.IsOn ? "bật" : "tắt")}{(l.IsFrozen ? ", đóng băng" : "")}{(l.IsLocked ? ", khóa" : "")}, màu {ColorName(l.Color)}, kiểu {l.LineType?.Name ?? "-"}, nét {PropModel.WeightText(l.LineWeight)}"))); continue; }
            // "A" hands control to LayerStateCmd and forwards each of its prompts unchanged before
            // returning to this loop.
            if (sub == "A") { foreach (var a in LayerStateCmd(c)) yield return a; continue; }

            if (sub is "M" or "S" or "N")           // layer NAME
            {
                var na = c.Text(sub == "N" ? "tên lớp mới (cách nhau dấu phẩy)" : "tên lớp", null, true);
                yield return na;
                if (!c.R.None)
                {
                    if (sub == "N")
                    {   // comma-separated list
                        // N splits on commas, trims and drops empty entries, and skips names that
                        // already exist; for example "A, ,B" creates A and B only.
                        foreach (var nm in c.R.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                            if (!doc.Layers.Contains(nm)) LayerTools.New(c.Ed, nm, null, out _);
                    }
                    else
                    {
                        string nm = c.R.Text.Trim();
                        // A missing name is created only for M; S just reports it. In both cases a
                        // frozen layer is never made current.
                        if (!doc.Layers.TryGetValue(nm, out var lay))
                        {
                            if (sub == "S") c.Note($"Không có lớp {nm}");
                            else { lay = LayerTools.New(c.Ed, nm, null, out var msg); if (lay == null) c.Note(msg); }
                        }
                        if (lay != null)
                        {
                            if (LayerTools.IsFrozen(lay)) c.Note($"Lớp {nm} đang đóng băng");
                            else c.Ed.CurrentLayer = lay;
                        }
                    }
                }
                continue;
            }

            // Value options prompt here first and box their value in val; the switch unboxes it
            // under the same key. ON, OFF, F, T, LO and U skip straight to the layer-name prompt.
            object? val = null;                     // chosen value (color | ltype | lw | int | bool)
            // ByLayer and ByBlock are rejected because a layer needs a concrete color.
            if (sub == "C") { var na = c.Text("màu (1–255 / RGB r,g,b)", "7"); yield return na; if (c.R.None) continue; if (!PropModel.ParseColor(c.R.Text, out var col) || col.IsByLayer || col.IsByBlock) { c.Note("Màu không hợp lệ"); continue; } val = col; }
            // An unknown linetype is first loaded from the linetype library, and only then looked
            // up again.
            if (sub == "LT") { var na = c.Text("kiểu đường", "Continuous"); yield return na; if (c.R.None) continue; var n = c.R.Text.Trim(); if (!doc.LineTypes.Contains(n)) LinetypeLib.Load(c.Ed, new[] { n }); if (!doc.LineTypes.TryGetValue(n, out var lt)) { c.Note("Không có kiểu đường " + n); continue; } val = lt; }
            if (sub == "LW") { var na = c.Text("nét (mm / Default)", "Default"); yield return na; if (c.R.None) continue; if (!ParseLw(c.R.Text, out var w) || w == LineWeightType.ByLayer || w == LineWeightType.ByBlock) { c.Note("Nét không hợp lệ"); continue; } val = w; }
            // Transparency must be within 0–90 and is rounded to an int; for example 45.6 becomes
            // 46.
            if (sub == "TR") { var na = c.Number("trong suốt (0–90)", 0); yield return na; if (c.R.None) continue; if (c.R.Num < 0 || c.R.Num > 90) { c.Note("Trong suốt 0–90"); continue; } val = (int)Math.Round(c.R.Num); }
            if (sub == "P") { var na = c.Key("in lớp? [P in / N không in]", "P N", "P"); yield return na; if (c.R.None) continue; val = c.R.Is("P"); }
            // The pattern defaults to the current layer's name, or "0" when there is none.
            var ta = c.Text("tên lớp áp dụng (danh sách, * ? đại diện)", c.Ed.CurrentLayer?.Name ?? "0"); yield return ta;
            if (c.R.None) continue;

            var layers = LayersMatching(doc, c.R.Text);
            if (layers.Count == 0) { c.Note($"Không có lớp khớp {c.R.Text}"); continue; }
            var cur = c.Ed.CurrentLayer;            // the current layer can't be frozen

            switch (sub)
            {
                case "ON": LayerTools.Edit(c.Ed, layers, l => l.IsOn = true, "Bật lớp"); break;
                case "OFF": LayerTools.Edit(c.Ed, layers, l => l.IsOn = false, "Tắt lớp"); break;
                // The current layer is removed from the matches before freezing, so the note after
                // the switch lists only the layers actually frozen.
                case "F": layers = layers.Where(l => l != cur).ToList(); LayerTools.SetFlag(c.Ed, layers, LayerFlags.Frozen, true, "Đóng băng lớp"); break;
                case "T": LayerTools.SetFlag(c.Ed, layers, LayerFlags.Frozen, false, "Tan lớp"); break;
                case "LO": LayerTools.SetFlag(c.Ed, layers, LayerFlags.Locked, true, "Khóa lớp"); break;
                case "U": LayerTools.SetFlag(c.Ed, layers, LayerFlags.Locked, false, "Mở khóa lớp"); break;
                // Property changes redraw at once (regen); the on/off and plot edits do not.
                case "C": { var col = (ACadSharp.Color)val!; LayerTools.Edit(c.Ed, layers, l => l.Color = col, "Màu lớp", regen: true); break; }
                case "LT": { var lt = (LineType)val!; LayerTools.Edit(c.Ed, layers, l => l.LineType = lt, "Kiểu đường lớp", regen: true); break; }
                case "LW": { var w = (LineWeightType)val!; LayerTools.Edit(c.Ed, layers, l => l.LineWeight = w, "Nét lớp", regen: true); break; }
                case "TR": { int p = (int)val!; LayerTools.Edit(c.Ed, layers, l => LayerTools.SetTransparency(l, p), "Trong suốt lớp", regen: true); break; }
                case "P": { bool p = (bool)val!; LayerTools.Edit(c.Ed, layers, l => l.IsPlottable = p, "In lớp"); break; }
            }
            // The note lists the matched layers after the change; for F this excludes the current
            // layer.
            c.Note($"{sub}: {string.Join(", ", layers.Select(l => l.Name))}");
        }
    }

    /// <summary>LENGTHEN — picking a curve shows its length; a mode (delta / percent / total / dynamic drag)
    /// then changes picked curves at the end nearest the pick point; Undo steps back one change.</summary>
    public static IEnumerable<Ask> CmdLengthen(ScriptCtx c)
    {
        // keys and words are parallel arrays, and the index into them is what gets stored in
        // memory as "mode".
        var keys = new[] { "DE", "P", "T", "DY" };
        var words = new[] { "DElta", "Percent", "Total", "DYnamic" };
        bool en = Lang.En;
        // With no stored mode the default index is 2 (Total) in English and 0 (Delta) otherwise.
        string mode = keys[(int)c.Mem("mode", en ? 2 : 0)];
        while (true)                                // measure until a mode is chosen
        {
            if (en) yield return c.Pick("Select an object to measure or [DElta/Percent/Total/DYnamic]", null, "DELTA PERCENT TOTAL DYNAMIC", words[Array.IndexOf(keys, mode)]);
            else yield return c.Pick("chọn đối tượng để xem chiều dài hoặc [DE = thêm bớt / P = phần trăm / T = tổng / DY = kéo] <" + mode + ">", null, "DE P T DY", mode);
            if (c.R.None) yield break;
            // A keyword answer leaves Ent null and ends the measuring loop; a picked entity is
            // measured and the loop repeats.
            if (c.R.Ent == null) break;
            var ms = Curves.Of(c.R.Ent, out _);
            if (ms == null) { c.Note("Không đo được " + c.R.Ent.ObjectName); continue; }
            // For an arc, the first segment's Sw is treated as its sweep in radians; its absolute
            // value is shown in degrees.
            if (en) c.Note("Current length: " + F(Length(ms)) + (c.R.Ent is Arc ? ", included angle: " + F(Math.Abs(ms[0].Sw) * 180 / Math.PI) : ""));
            else c.Note(c.R.Ent.ObjectName + ": chiều dài = " + F(Length(ms)) + (c.R.Ent is Arc ? ", góc ở tâm = " + F(Math.Abs(ms[0].Sw) * 180 / Math.PI) + "°" : ""));
        }

        string k = c.R.Key;
        // English full words map back to the short keys case-insensitively; for example "percent"
        // gives index 1, so mode becomes "P". Any other key is used as given.
        int b = Array.FindIndex(words, w => string.Equals(w, k, StringComparison.OrdinalIgnoreCase));
        mode = b >= 0 ? keys[b] : k;
        c.SetMem("mode", Array.IndexOf(keys, mode));
        double val = 0;
        bool angle = false;                         // value is an arc angle in degrees
        if (mode == "DE")
        {
            // The Angle option for Delta is offered only in English.
            yield return c.Number(Tx("độ thêm bớt chiều dài (âm = rút ngắn)", "Enter delta length or [Angle]"), c.Mem("de", en ? 0 : 100), null, false, false, en ? "ANGLE" : null);
            if (c.R.None) yield break;
            if (c.R.Is("ANGLE"))
            {
                yield return c.Number("Enter delta angle", c.Mem("dea", 0d), null, false, true, null);
                if (c.R.None) yield break;
                val = c.R.Num; c.SetMem("dea", val); angle = true;
            }
            else { val = c.R.Num; c.SetMem("de", val); }
        }
        if (mode == "P")
        {
            yield return c.Number(Tx("phần trăm chiều dài mới", "Enter percentage length"), c.Mem("p", 100d), null, false, false, null);
            if (c.R.None) yield break;
            val = c.R.Num;
            // Zero or a negative percentage ends the command without storing the value.
            if (val <= 0) { c.Note(Tx("Phần trăm phải > 0", "Value must be positive and nonzero.")); yield break; }
            c.SetMem("p", val);
        }
        if (mode == "T")
        {
            yield return c.Number(Tx("tổng chiều dài mới", "Specify total length or [Angle]"), c.Mem("t", en ? 1 : 1000), null, false, false, en ? "ANGLE" : null);
            if (c.R.None) yield break;
            if (c.R.Is("ANGLE"))
            {
                // The default total angle 57.2958 is one radian expressed in degrees.
                yield return c.Number("Specify total angle", c.Mem("ta", 57.2958), null, false, true, null);
                if (c.R.None) yield break;
                val = c.R.Num; c.SetMem("ta", val); angle = true;
            }
            else { val = c.R.Num; c.SetMem("t", val); }
            // This check covers both a total length and a total angle.
            if (val <= 0) { c.Note(Tx("Chiều dài phải > 0", "Value must be positive and nonzero.")); yield break; }
        }

        int count = 0;
        // Each mark is the editor's OpenActs count taken just before an edit, so rolling back to
        // it undoes exactly that edit.
        var marks = new List<int>();                // undo marks, one per change
        while (true)
        {
            if (en) yield return c.Pick("Select an object to change or [Undo]", OpenCurve, "UNDO", null);
            else yield return c.Pick("chọn đối tượng cần đổi (bấm gần đầu cần đổi; Enter = xong)", OpenCurve, null, null);
            if (c.R.Is("UNDO"))
            {
                // Undo returns to the newest mark and pops it, so repeated Undo steps back through
                // changes in reverse order and keeps count in step.
                if (marks.Count > 0) { c.Ed.UndoOpenTo(marks[marks.Count - 1]); marks.RemoveAt(marks.Count - 1); count--; }
                else c.Note("Nothing to undo.");
                continue;
            }
            if (c.R.None || c.R.Ent == null) break;
            var ent = c.R.Ent;
            var pt = c.R.P;
            var segs = Curves.Of(ent, out _);
            double len = Length(segs);
            // The pick selects the end: if its distance along the curve exceeds half the length,
            // the last segment changes. For example, with length 10, a pick at 7 gives atEnd true.
            bool atEnd = LengthAt(segs, Curves.NearestParam(segs, pt.X, pt.Y, out _)) > len / 2;
            double target;
            if (mode == "DY")
            {
                var es = atEnd ? segs[segs.Count - 1] : segs[0];
                var start = atEnd ? new XY(segs[segs.Count - 1].X1, segs[segs.Count - 1].Y1) : new XY(segs[0].X0, segs[0].Y0);
                var pa = c.Point(Tx("điểm cuối mới", "Specify new end point"), start, null, null);
                // While dragging, Rubber previews the curve lengthened by the drag's delta from
                // the chosen end segment.
                pa.Rubber = (x, y) => LengthenSegs(segs, atEnd, DeltaTo(es, atEnd, x, y));
                yield return pa;
                if (c.R.None) break;
                // The final dynamic target is the current length plus the same delta DeltaTo gave
                // the preview.
                target = len + DeltaTo(es, atEnd, c.R.X, c.R.Y);
            }
            else if (angle)
            {
                var s = atEnd ? segs[segs.Count - 1] : segs[0];
                if (!s.IsArc) { c.Note("Select an arc."); continue; }
                double rad = val * Math.PI / 180;
                // Delta adds rad·R of the end arc, while Total replaces that arc's sweep. For
                // example, with R=2 and a 90° sweep the length is π; a total of 180° gives π − π +
                // 2π = 2π.
                target = mode == "DE" ? len + rad * s.R : len - Math.Abs(s.Sw) * s.R + rad * s.R;
            }
            else target = mode == "DE" ? len + val : mode == "P" ? len * val / 100 : val;

            // Only the difference is passed on; LengthenSegs returns null when shortening exceeds
            // the end segment or an arc would pass 360°.
            var ns = LengthenSegs(segs, atEnd, target - len);
            if (ns == null) { c.Note(Tx("Rút ngắn quá chiều dài đoạn đầu / cuối (hoặc cung vượt 360°)", "Invalid length (too short, or the arc would exceed 360 degrees).")); continue; }
            bool ok = true;
            // The mark is read before EditProps so it refers to the state without this change.
            int mark = c.Ed.OpenActs;
            // ok is set from SetGeom inside the edit lambda; on failure no mark is kept and count
            // is unchanged.
            c.Ed.EditProps(new[] { ent }, e => ok = DraftOps.SetGeom(e, ns), "Đổi chiều dài (LENGTHEN)");
            if (ok)
            {
                count++;
                marks.Add(mark);
                if (!en) c.Note("Chiều dài " + F(len) + " → " + F(target));
            }
            else c.Note("Không dựng lại được hình");
        }
        // The summary appears only when more than one object changed, and only outside English.
        if (count > 1 && !en) c.Note("Đã đổi chiều dài " + count + " đối tượng");
    }
}
