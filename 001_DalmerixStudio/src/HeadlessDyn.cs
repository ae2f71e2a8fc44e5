/*
 * Drives dynamic block inserts without a UI for two batch checks that share a pass/fail log and a
 * failure counter. GripXRun opens each drawing and looks at every insert whose dynamic definition
 * is supported. It drags each XY and polar grip to a computed point and switches each lookup grip
 * to a different choice. It then compares the parameter values before and after, checks the
 * geometry, and saves a _grip.dwg copy. SetRun applies "handle|name|value" lines one at a time to
 * cloned value sets, then writes the saved drawing plus expectation and handle lists for the
 * inserts it changed. Both return 0 on success and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Objects.Evaluations;
using CSMath;
using static Dalmerix.Studio.DynBlock;

namespace Dalmerix.Studio;

/// <summary>
/// Chạy không giao diện cho block động.
///   dyngripx : kéo thật mọi nắm XY/cực + chọn thử nắm tra cứu → kiểm hình → ghi _grip.dwg.
///   dynset   : mỗi dòng "handle|tên|giá_trị" → áp giá trị, ghi _set.dwg + _set_expect.txt + _set_list.txt.
/// </summary>
public static partial class HeadlessDyn
{
    /// <summary>
    /// Returns 0 only when no check failed and at least one grip action ran, so input with no
    /// supported grips returns 1.
    /// </summary>
    public static int GripXRun(string dir, string[] files, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        int bad = 0, runs = 0;
        // Ok writes one result line and counts each failure in bad, which decides the exit code.
        void Ok(bool c, string s) { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; }
        foreach (var f in files)
        {
            var doc = DalmerixCad.Open(f);
            var ed = new CadEditor(doc, CadScene.From(doc, Path.GetFileNameWithoutExtension(f)));
            // Takes a snapshot of the inserts before any grip action edits the document.
            foreach (var ins in doc.Entities.OfType<Insert>().ToList())
            {
                var def = DynBlock.Definition(ins);
                var dd = DynDef.Of(def);
                // The property pattern rejects both a null definition and one marked unsupported.
                if (dd is not { Unsupported: null }) continue;
                var grips = new List<Grip>();
                // Grips are collected once per insert, so the lookup grips below use positions
                // taken before any drag.
                Dalmerix.Studio.Grips.For(ins, null, grips);
                foreach (var p in dd.XYs.Cast<BlockParameter>().Concat(dd.Polars))
                {
                    // Each XY or polar parameter must map to exactly one DynPoint grip; if the
                    // count is not one, the failure is logged and no drag is attempted.
                    var gs = grips.Where(g => g.I == p.Id).ToList();
                    Ok(gs.Count == 1 && gs[0].K == GripKind.DynPoint,
                        def.Name + ": " + gs.Count + " nắm cho " + p.GetType().Name +
                        " (" + string.Join(",", gs.Select(g => g.K)) + ")");
                    if (gs.Count != 1) continue;
                    var g = gs[0];
                    var v0 = DynBlock.Values(ins);
                    // Doubles the grip's offset from the insertion point; a grip at (ix+3, iy+1)
                    // moves to (ix+6, iy+2), so both XY components are expected to change.
                    double nx = ins.InsertPoint.X + (g.X - ins.InsertPoint.X) * 2;
                    double ny = ins.InsertPoint.Y + (g.Y - ins.InsertPoint.Y) * 2;
                    if (p is BlockPolarParameter)
                    {   // nắm cực: quay 90° và kéo dài 1,5 lần
                        // Rotating the offset (dx, dy) by 90° gives (-dy, dx), scaled here by 1.5;
                        // an offset of (2, 0) becomes (0, 3), so the length goes from 2 to 3 and
                        // the angle rises by π/2.
                        nx = ins.InsertPoint.X - (g.Y - ins.InsertPoint.Y) * 1.5;
                        ny = ins.InsertPoint.Y + (g.X - ins.InsertPoint.X) * 1.5;
                    }
                    Dalmerix.Studio.Grips.Apply(ed, g, nx, ny);
                    runs++;
                    var v1 = DynBlock.Values(ins);
                    var he = GeomCheck(ins);
                    // The XY check passes only when both components differ from their values
                    // before the drag and GeomCheck returned null.
                    if (p is BlockXYParameter)
                        Ok(v1.XYd[p.Id].X != v0.XYd[p.Id].X && v1.XYd[p.Id].Y != v0.XYd[p.Id].Y && he == null,
                            "  kéo nắm XY: " + P(v0.XYd[p.Id]) + " → " + P(v1.XYd[p.Id]) + (he != null ? " | hình: " + he : ""));
                    else
                        Ok(Math.Abs(v1.Lin[p.Id] - v0.Lin[p.Id] * 1.5) < Tol &&
                           Math.Abs(Math.IEEERemainder(v1.Rot[p.Id] - v0.Rot[p.Id] - Math.PI / 2, 2 * Math.PI)) < Tol &&
                           he == null,
                            "  kéo nắm cực: dài " + F(v0.Lin[p.Id]) + " → " + F(v1.Lin[p.Id]) +
                            ", góc " + F(v0.Rot[p.Id]) + " → " + F(v1.Rot[p.Id]) + (he != null ? " | hình: " + he : ""));
                }
                // Each lookup grip needs at least two choices so that one differing from the
                // current value can be picked.
                foreach (var lk in dd.Lookups)
                {
                    var g = grips.FirstOrDefault(q => q.I == lk.Id);
                    var ch = dd.LookupChoices(lk);
                    if (g == null || ch.Count < 2) { Ok(false, def.Name + ": nắm tra cứu " + (g == null ? "không có" : "chỉ " + ch.Count + " giá trị")); continue; }
                    var cur = DynBlock.Values(ins).Look[lk.Id];
                    // Picks the first choice that is not equal to the current value.
                    var target = ch.First(s => s != cur);
                    Dalmerix.Studio.Grips.DynVisPick(ed, g, target);
                    runs++;
                    var after = DynBlock.Values(ins).Look[lk.Id];
                    var heL = GeomCheck(ins);
                    // chọn không khớp: in từng cột vào nút cùng giá trị hiện có và hàng của lựa chọn
                    if (after != target)
                    {
                        var v1o = DynBlock.Values(ins);
                        foreach (var c in dd.LookupTable(lk).Columns.Where(q => !q.IsLookupProperty))
                        {
                            // For each non-lookup column, this logs the node's current value
                            // (linear first, then visibility) beside the row entry at the target's
                            // index in the choices; chained linear nodes are tagged.
                            log.AppendLine("      cột vào nút " + c.NodeId + " (" + (dd.Node.TryGetValue(c.NodeId, out var pp) ? pp.GetType().Name + (pp is BlockLinearParameter { ChainActions: true } ? " chuỗi" : "") : "?") + "): " +
                                (v1o.Lin.TryGetValue(c.NodeId, out var d1) ? F(d1) : v1o.Vis.TryGetValue(c.NodeId, out var s1) ? s1 : "-") +
                                " | hàng của " + target + ": " + c.Rows[dd.LookupChoices(lk).IndexOf(target)]);
                        }
                    }
                    Ok(after == target && heL == null,
                        def.Name + ": nắm tra cứu " + cur + " → " + after + (after != target ? " (chọn " + target + ")" : "") + (heL != null ? " | hình: " + heL : ""));
                }
            }
            // The drawing is saved whatever the check results, so the output can be inspected.
            DalmerixCad.Save(doc, Path.Combine(dir, Path.GetFileNameWithoutExtension(f) + "_grip.dwg"));
        }
        log.AppendLine("dyngripx: " + runs + " thao tác nắm, " + (bad == 0 ? "ĐẠT" : "LỖI " + bad));
        return bad == 0 && runs > 0 ? 0 : 1;
    }

    /// <summary>
    /// Matches attributes to definitions by tag, ignoring case, and returns a message for the first
    /// mismatch in invisibility; returns null when all match or when no attribute matches a
    /// definition.
    /// </summary>
    static string AttCheck(Insert ins)
    {   // 'Ẩn' của AttributeDefinition phải khớp với từng AttributeEntity
        foreach (var ad in ins.Block.Entities.OfType<AttributeDefinition>())
        {
            var ae = ins.Attributes.FirstOrDefault(q => string.Equals(q.Tag, ad.Tag, StringComparison.OrdinalIgnoreCase));
            if (ae != null && ae.IsInvisible != ad.IsInvisible)
                return "'" + ae.Tag + "' ẩn " + ae.IsInvisible + " ≠ " + ad.IsInvisible;
        }
        return null;
    }

    /// <summary>
    /// Comparison runs one way: every key in a must exist in b with an equal value, and extra keys
    /// in b are ignored. Linear and point values use a 1e-7 tolerance, and rotations are compared
    /// modulo 2π within 1e-9. Chained linear nodes are skipped only when d is passed.
    /// </summary>
    static bool SameVals(DynValues a, DynValues b, DynDef d = null)
    {
        return a.Lin.All(kv => {   // chuỗi tuyến tính: không so bằng số
                if (d != null && d.Node.TryGetValue(kv.Key, out var nn) && nn is BlockLinearParameter { ChainActions: true }) return true;
                return b.Lin.TryGetValue(kv.Key, out var v)
                    && Math.Abs(v - kv.Value) < 1e-7; })
            && a.Flip.All(kv => b.Flip.TryGetValue(kv.Key, out var v) && v == kv.Value)
            && a.Vis.All(kv => b.Vis.TryGetValue(kv.Key, out var v) && v == kv.Value)
            && a.Pt.All(kv => b.Pt.TryGetValue(kv.Key, out var v)
                && Math.Abs(v.X - kv.Value.X) < 1e-7 && Math.Abs(v.Y - kv.Value.Y) < 1e-7)
            && a.Rot.All(kv => b.Rot.TryGetValue(kv.Key, out var v)
                && Math.Abs(Math.IEEERemainder(v - kv.Value, 2 * Math.PI)) < 1e-9);
    }

    // Chuỗi thuộc tính kỳ vọng của một block động.
    static string Expect(Insert ins)
    {
        // Point properties produce two entries, X and Y, scaled by Kx and Ky. Linear and XY values
        // are scaled by K, angles are written raw, flips as 1 or 0, and any other kind as its
        // State. The "R" format with CI gives round-trip text.
        return string.Join(" | ", Props(ins).Select(p => p.Kind == PropKind.Point
            ? p.Name + " X=" + (p.Pt.X * p.Kx).ToString("R", CI) + " | " + p.Name + " Y=" + (p.Pt.Y * p.Ky).ToString("R", CI)
            : p.Name + "=" + (p.Kind == PropKind.Linear || p.Kind == PropKind.XY ? (p.Value * p.K).ToString("R", CI)
                : p.Kind == PropKind.Angle ? p.Value.ToString("R", CI)
                : p.Kind == PropKind.Flip ? (p.Flipped ? "1" : "0")
                : p.State)));
    }

    public static int SetRun(string input, string dir, string setFile, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        var stem = Path.GetFileNameWithoutExtension(input);
        var doc = DalmerixCad.Open(input);
        var ed = new CadEditor(doc, CadScene.From(doc, stem));
        int bad = 0;
        var changed = new List<Insert>();
        foreach (var line in File.ReadAllLines(setFile))
        {
            // Lines with fewer than three fields are skipped without logging; fields after the
            // third are ignored.
            var f = line.Split('|');
            if (f.Length < 3) continue;
            // The first field is parsed as a hexadecimal handle.
            if (doc.GetCadObject(Convert.ToUInt64(f[0], 16)) is not Insert ins || DynBlock.Definition(ins) == null)
            { log.AppendLine("LOI  " + f[0] + " không phải block động"); bad++; continue; }
            var dd = DynDef.Of(DynBlock.Definition(ins));
            var ps = DynBlock.Props(ins);
            // Edits go into a clone, so the insert changes only through Apply.
            var vals = DynBlock.Values(ins).Clone();
            string err = null;
            // An exact name match is tried first; otherwise a point property can be addressed as
            // "Name X" or "Name Y".
            var p = ps.FirstOrDefault(q => q.Name == f[1]) ?? ps.FirstOrDefault(q => q.Kind == PropKind.Point && (q.Name + " X" == f[1] || q.Name + " Y" == f[1]));
            if (p == null) err = "không có thuộc tính " + f[1];
            else switch (p.Kind)
            {
                // Divides by K, the inverse of Expect's scaling: with K = 2, the input "10" stores
                // 5.
                case PropKind.Linear: vals.Lin[p.Id] = double.Parse(f[2], CI) / p.K; break;
                case PropKind.Angle: vals.Rot[p.Id] = double.Parse(f[2], CI); break;
                case PropKind.XY: { double v = double.Parse(f[2], CI) / p.K;
                        // Sub 0 replaces X and any other value replaces Y; the other component is
                        // kept.
                        vals.XYd[p.Id] = p.Sub == 0 ? new XY(v, vals.XYd[p.Id].Y) : new XY(vals.XYd[p.Id].X, v); break; }
                // Only the exact text "1" sets the flip.
                case PropKind.Flip: vals.Flip[p.Id] = f[2] == "1"; break;
                case PropKind.Visibility: vals.Vis[p.Id] = f[2]; break;
                case PropKind.Lookup:
                    // When SetLookup rejects the value, the error lists at most 12 of the
                    // property's states.
                    if (!dd.SetLookup(vals, dd.Node[p.Id] as BlockLookupParameter, f[2], 0)) err = "bảng tra cứu không có " + f[2] + " (có: " + string.Join(", ", p.States.Take(12)) + ")";
                    break;
                case PropKind.Point:
                {   // điểm rời — giá trị đi theo trục
                    double v = double.Parse(f[2], CI);
                    // The axis that is not named keeps its current value from p.Pt.
                    vals.Pt[p.Id] = f[1].EndsWith(" X") ? new XY(v / p.Kx, p.Pt.Y) : new XY(p.Pt.X, v / p.Ky);
                    break;
                }
            }
            // Apply runs only when no earlier error was set; its result, null on success, becomes
            // err.
            err ??= DynBlock.Apply(ed, ins, vals, "dynset");
            log.AppendLine((err == null ? "ok   " : "LOI  ") + f[0] + " " + f[1] + " = " + f[2] + (err != null ? " — " + err : ""));
            // Each successfully edited insert is recorded once, in the order it first succeeded.
            if (err != null) bad++; else if (!changed.Contains(ins)) changed.Add(ins);
        }
        var outDoc = Path.Combine(dir, stem + "_set.dwg");
        DalmerixCad.Save(doc, outDoc);
        File.WriteAllText(Path.Combine(dir, stem + "_set_expect.txt"),
            string.Join("\n", changed.Select(i => i.Handle.ToString("X") + " " + Expect(i))) + "\n", new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(dir, stem + "_set_list.txt"), string.Join("\n", changed.Select(i => i.Handle.ToString("X"))) + "\n", new UTF8Encoding(false));
        foreach (var ins in changed) log.AppendLine("     " + ins.Handle.ToString("X") + " " + Expect(ins));
        log.AppendLine(bad == 0 ? "ĐẠT" : "LỖI " + bad);
        return bad == 0 ? 0 : 1;
    }
}
