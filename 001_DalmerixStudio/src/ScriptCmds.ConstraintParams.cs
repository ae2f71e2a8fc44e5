/*
 * Interactive commands for parametric drawing constraints: adding dimensional constraints, editing
 * their values, removing them, inferring basic ones automatically, and toggling their display.
 * Each command is an iterator that yields an Ask prompt and, once resumed, reads the user's answer
 * from c.R, so every yield is followed by a cancel check. Constraints are loaded fresh from the
 * document with Constraints.Load, checked by ParseParam or the solver, and only then written with
 * Constraints.Put and applied to geometry with Constraints.Apply. SetParam reruns the solver on
 * the affected constraints whenever a named parameter changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        // Hộp thoại chọn file do cửa sổ chính cài (null khi chưa cài).
        public static Func<string, string, bool, string> FilePickHook;

        // KC — kích thước có tham số
        static IEnumerable<Ask> DimConsCmd(ScriptCtx c, string type)
        {
            // With no type given, the user is asked for one; the choice is remembered in UiMem
            // under "rb_dim_t" and offered as the default next time, starting from "L".
            if (type == null)
            {
                yield return c.Key("RÀNG BUỘC KÍCH THƯỚC [L tuyến tính / A khoảng cách / H ngang / V đứng / AN góc / R bán kính / D đường kính]", "L A H V AN R D", TorvoLia.UiMem.Get("rb_dim_t") ?? "L");
                // Escape or an empty key ends the command before anything is picked or added.
                if (c.R.None || String.IsNullOrEmpty(c.R.Key)) yield break;
                type = c.R.Key; TorvoLia.UiMem.Set("rb_dim_t", type);
            }
            List<Constraints.Ref> refs = new List<Constraints.Ref>();
            string ct;
            if (type == "R" || type == "D")
            {
                foreach (Ask a in PickPart(c, (type == "R" ? "BÁN KÍNH" : "ĐƯỜNG KÍNH") + ": chọn tròn / cung", "circ", refs, null, null)) yield return a;
                if (refs.Count < 1) yield break;
                ct = type == "R" ? "DR" : "DD";
            }
            else if (type == "AN")
            {
                // The angle needs two segments; the second pick runs only when the first produced
                // a reference, and fewer than two references ends the command.
                foreach (Ask a in PickPart(c, "GÓC: chọn đoạn thứ nhất (giữ nguyên)", "seg", refs, null, null)) yield return a;
                if (refs.Count == 1) foreach (Ask a in PickPart(c, "chọn đoạn thứ hai (xoay theo)", "seg", refs, null, null)) yield return a;
                if (refs.Count < 2) yield break;
                ct = "DAN";
            }
            else
            {
                foreach (Ask a in PickPart(c, "bấm gần điểm thứ nhất trên đối tượng (Enter = chọn một đoạn)", "pt", refs, "", "")) yield return a;
                if (refs.Count == 0)
                {
                    // Only a click that hit no entity falls through to picking a whole segment; a
                    // click on an entity that yielded no point ends the command.
                    if (!c.R.None && c.R.Ent != null) yield break;
                    List<Constraints.Ref> seg = new List<Constraints.Ref>();
                    foreach (Ask a in PickPart(c, "chọn đoạn thẳng", "seg", seg, null, null)) yield return a;
                    if (seg.Count == 0) yield break;
                    CadObject eo; c.Doc.TryGetCadObject(seg[0].H, out eo); Entity ent = (Entity)eo;
                    // Segment sub-indices are offset by 1000, so sw is the segment number; for a
                    // polyline its end vertex wraps, e.g. segment 3 of a 4-vertex polyline spans
                    // vertices 3 and 0, while a Line always uses points 0 and 1.
                    int sw = seg[0].Sub - 1000;
                    int cnt = ent is LwPolyline lp ? lp.Vertices.Count : 2;
                    refs.Add(new Constraints.Ref(seg[0].H, ent is Line ? 0 : sw));
                    refs.Add(new Constraints.Ref(seg[0].H, ent is Line ? 1 : (sw + 1) % cnt));
                }
                else foreach (Ask a in PickPart(c, "bấm gần điểm thứ hai", "pt", refs, null, null)) yield return a;
                if (refs.Count < 2) yield break;
                // Picking the same point of the same entity twice would give a zero-length
                // dimension, so it is rejected.
                if (refs[0].H == refs[1].H && refs[0].Sub == refs[1].Sub) { c.Note("Hai điểm trùng nhau"); yield break; }
                // Linear resolves to horizontal or vertical by the larger offset, e.g. (0,0) to
                // (10,3) gives |dx| 10 ≥ |dy| 3, so "H"; equal offsets also give "H".
                if (type == "L")
                {
                    XY p1 = Constraints.PointOf(c.Doc, refs[0]).Value, p2 = Constraints.PointOf(c.Doc, refs[1]).Value;
                    type = Math.Abs(p2.X - p1.X) >= Math.Abs(p2.Y - p1.Y) ? "H" : "V";
                }
                ct = type == "A" ? "DA" : type == "H" ? "DH" : "DV";
            }
            Constraints.Cons k = new Constraints.Cons { Type = ct, Refs = refs };
            // Measure returns the current geometric value, which is offered as the default answer,
            // and its out value is kept in V2.
            double tgt; double val = Constraints.Measure(c.Doc, k, out tgt); k.V2 = tgt;
            List<Constraints.Cons> all = Constraints.Load(c.Doc);
            k.Name = NextParName(all, ct == "DR" ? "rad" : ct == "DD" ? "dia" : ct == "DAN" ? "ang" : "d");
            yield return c.Text("giá trị " + k.Name + " (số, biểu thức hoặc tên=…)", F(val), false);
            if (c.R.None) yield break;
            // ParseParam may rename k and sets V and Expr; an error stops here, before the
            // constraint reaches AddCons.
            string err = ParseParam(c.R.Text, k, all);
            if (err != null) { c.Note("Chưa thêm: " + err); yield break; }
            // The references are reordered by HeavyFirst before AddCons; its error text, if any,
            // is shown instead of the success note.
            err = AddCons(c, k, HeavyFirst(refs));
            c.Note(err != null ? "Chưa thêm ràng buộc " + Constraints.Names[ct].ToLowerInvariant() + ": " + err
                : "Đã thêm " + k.Name + " = " + F(k.V) + (k.Expr.Length > 0 ? " (" + k.Expr + ")" : ""));
        }

        // "ten=giá trị" / số / biểu thức vào ràng buộc kích thước k; đặt tên theo tham số.
        static string ParseParam(string text, Constraints.Cons k, List<Constraints.Cons> all)
        {
            // Null input is treated as empty and rejected as "trống".
            string t = (text ?? "").Trim();
            if (t.Length == 0) return "trống";
            int eq = t.IndexOf('=');
            // Only text with a name before '=' renames the constraint; a leading '=' is not a name
            // and the whole text goes on to be parsed as a value.
            if (eq > 0)
            {
                string nm = t.Substring(0, eq).Trim();
                t = t.Substring(eq + 1).Trim();
                if (!Regex.IsMatch(nm, @"^[A-Za-z_][A-Za-z0-9_]*$")) return "tên tham số chỉ gồm chữ không dấu, số, _";
                // Names must be unique regardless of case, ignoring k itself by Key, so renaming a
                // parameter to its own name is allowed.
                if (all.Any(o => o.Key != k.Key && string.Equals(o.Name, nm, StringComparison.OrdinalIgnoreCase))) return "đã có tham số " + nm;
                k.Name = nm;
            }
            double v;
            // A comma is read as the decimal point under invariant culture, so "12,5" gives 12.5;
            // a plain number clears any previous expression.
            if (double.TryParse(t.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v))
            { k.V = v; k.Expr = ""; }
            else
            {
                // The evaluation environment holds every other named dimensional constraint;
                // duplicate names, compared case-insensitively, resolve to the first one's value,
                // and k is excluded.
                var env = all.Where(o => o.IsDim && o.Key != k.Key && o.Name.Length > 0)
                             .GroupBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().V, StringComparer.OrdinalIgnoreCase);
                string e = Constraints.Eval(t, env, out v);
                if (e != null) return "biểu thức \"" + t + "\": " + e;
                // Self-reference is a whole-word, case-insensitive match on k's name: with name
                // d1, "d1*2" is rejected but "d10+1" passes.
                if (Regex.IsMatch(t, @"(?<![A-Za-z0-9_])" + Regex.Escape(k.Name) + @"(?![A-Za-z0-9_])", RegexOptions.IgnoreCase)) return "biểu thức tự tham chiếu";
                k.V = v; k.Expr = t;
            }
            // Distances, radii and diameters must be positive, and the negated test also rejects
            // NaN; angles (DAN) are exempt and may be zero or negative.
            if ((k.Type == "DR" || k.Type == "DD" || k.Type == "DA" || k.Type == "DH" || k.Type == "DV") && !(k.V > 0)) return "giá trị phải dương";
            return null;
        }

        // Danh sách tham số kích thước và số ràng buộc hình học.
        public static string ParamList(CadDocument doc)
        {
            List<Constraints.Cons> all = Constraints.Load(doc);
            List<Constraints.Cons> dims = all.Where(k => k.IsDim).ToList();
            if (dims.Count == 0) return "Chưa có tham số (DIMCONSTRAINT).";
            // Each parameter appears as name = expression → value (type), followed by a count of
            // the non-dimensional constraints.
            return string.Join("\n", dims.Select(k => k.Name + " = " + (k.Expr.Length > 0 ? k.Expr + "  →  " : "") + F(k.V) + "   (" + Constraints.Names[k.Type] + ")"))
                + "\n\n" + all.Count(k => !k.IsDim) + " ràng buộc hình học.";
        }

        // "tên = giá trị / biểu thức" — đổi tham số, hình theo
        static IEnumerable<Ask> ParametersCmd(ScriptCtx c)
        {
            // Loops until Enter or cancel, so several parameters can be changed in one command.
            while (true)
            {
                yield return c.Text("THAM SỐ: tên = giá trị / biểu thức (? = danh sách, Enter = xong)", "", false);
                if (c.R.None) yield break;
                string t = (c.R.Text ?? "").Trim();
                if (t.Length == 0) yield break;
                if (t == "?") { c.Report("Tham số ràng buộc", ParamList(c.Doc)); continue; }
                int eq = t.IndexOf('=');
                if (eq <= 0) { c.Note("Gõ dạng tên = giá trị"); continue; }
                string nm = t.Substring(0, eq).Trim();
                // Constraints are reloaded on every pass so each edit sees the results of the
                // previous one.
                List<Constraints.Cons> all = Constraints.Load(c.Doc);
                Constraints.Cons k = all.FirstOrDefault(o => o.IsDim && string.Equals(o.Name, nm, StringComparison.OrdinalIgnoreCase));
                if (k == null) { c.Note("Không có tham số " + nm); continue; }
                // Only the text after '=' is passed; SetParam puts the name back in front before
                // parsing.
                string err = SetParam(c, all, k, t.Substring(eq + 1));
                c.Note(err != null ? "Chưa đổi " + nm + ": " + err
                    : nm + " = " + F(k.V) + (k.Expr.Length > 0 ? " (" + k.Expr + ")" : ""));
            }
        }

        // Đổi giá trị ràng buộc kích thước; so giá trị trước/sau để biết ràng buộc nào đổi. Trả lỗi hoặc null.
        public static string SetParam(ScriptCtx c, List<Constraints.Cons> all, Constraints.Cons k, string text)
        {
            // Values are snapshotted by Key so that, after dependent expressions are re-evaluated,
            // every constraint whose value moved can be found.
            var before = all.ToDictionary(o => o.Key, o => o.V);
            var bak = k.Clone();
            string err = ParseParam(k.Name + "=" + text, k, all);
            // A parse failure restores only V and Expr, leaving k as it was before the call.
            if (err != null) { k.V = bak.V; k.Expr = bak.Expr; return err; }
            err = Constraints.EvalExprs(all);
            if (err != null) return "biểu thức: " + err;
            // Changed means a dimensional value that moved by more than 1e-12, plus k itself even
            // when its value stayed the same.
            List<Constraints.Cons> changed = all.Where(o => o.IsDim && (Math.Abs(o.V - before[o.Key]) > 1e-12 || ReferenceEquals(o, k))).ToList();
            var part = Constraints.Component(all, changed);
            // Only the subset from Component is solved; the predicate marks variables of the
            // entity referenced first by each changed constraint that has two or more references.
            Constraints.Result r = Constraints.Solve(c.Doc, part,
                (e, i) => changed.Any(o => o.Refs.Count > 1 && o.Refs[0].H == e.Handle && VarOfPart(e, i, o.Refs[0].Sub)));
            // On solver failure nothing is written to the editor.
            if (!r.Ok) return r.Why;
            // The changed constraints are stored first, then the solved geometry is applied, as
            // two labelled editor steps.
            Constraints.Put(c.Ed, changed, changed, "Đổi tham số " + k.Name);
            Constraints.Apply(c.Ed, r, "Hình theo tham số"); return null;
        }

        // RC — xóa ràng buộc gắn với đối tượng chọn
        static IEnumerable<Ask> DelConsCmd(ScriptCtx c)
        {
            yield return c.Select("chọn đối tượng cần bỏ ràng buộc rồi Enter");
            if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
            var hs = new HashSet<ulong>(c.R.Sel.Select(e => e.Handle));
            // A constraint is removed if any of its references points at a selected entity, even
            // when its other references are not selected.
            var rem = Constraints.Load(c.Doc).Where(k => k.Refs.Any(r => hs.Contains(r.H))).ToList();
            if (rem.Count == 0) { c.Note("Các đối tượng chọn không có ràng buộc"); yield break; }
            Constraints.Put(c.Ed, null, rem, "Bỏ ràng buộc");
            c.Note("Đã bỏ " + rem.Count + " ràng buộc");
        }

        // RA — tự ràng buộc cơ bản: trùng điểm, ngang, đứng.
        static IEnumerable<Ask> AutoConsCmd(ScriptCtx c)
        {
            // Coincidence tolerance comes from Mem "rb_tol", defaulting to 0.5.
            double tol = c.Mem("rb_tol", 0.5);
            yield return c.Select("TỰ RÀNG BUỘC: chọn đối tượng rồi Enter (dung sai trùng điểm " + F(tol) + ")");
            if (c.R.None || c.R.Sel == null) yield break;
            var es = c.R.Sel.Where(Constraints.Supported).ToList();
            if (es.Count == 0) { c.Note("Không có đường / đa tuyến / tròn / cung"); yield break; }
            List<Constraints.Cons> all = Constraints.Load(c.Doc);
            var add = new List<Constraints.Cons>();
            // keep drops a candidate already present in the document or among those added earlier
            // in this run, as judged by SameCons.
            Action<Constraints.Cons> keep = k =>
            { if (!all.Concat(add).Any(o => SameCons(o, k))) add.Add(k); };
            foreach (var e in es.Where(x => !(x is Circle)))
            {
                // Segment count: 1 for a Line, n for a closed polyline, n−1 for an open one, e.g.
                // an open 4-vertex polyline gives subs 1000 to 1002.
                int n = e is Line ? 1 : ((LwPolyline)e).IsClosed ? ((LwPolyline)e).Vertices.Count : ((LwPolyline)e).Vertices.Count - 1;
                for (int i = 1000; i < 1000 + n; i++)
                {
                    LwPolyline lp = e as LwPolyline;
                    // Arc segments, those with a nonzero bulge, are never made horizontal or
                    // vertical.
                    if (lp != null && Math.Abs(lp.Vertices[i - 1000].Bulge) > 1e-9) continue;
                    XY a, b; Constraints.SegEnds(c.Doc, new Constraints.Ref(e.Handle, i), out a, out b);
                    if (Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)) < 1e-9) continue;
                    // The angle is folded into [0,180): −90° becomes (−90 + 180) % 180 = 90.
                    double ang = ((Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI) % 180 + 180) % 180;
                    // Within 1° of horizontal on either side counts, e.g. 179.5° gives min(179.5,
                    // 0.5) = 0.5, so "H".
                    if (Math.Min(ang, 180 - ang) <= 1)
                        keep(new Constraints.Cons { Type = "H", Refs = new List<Constraints.Ref> { new Constraints.Ref(e.Handle, i) } });
                    else if (Math.Abs(ang - 90) <= 1)
                        keep(new Constraints.Cons { Type = "V", Refs = new List<Constraints.Ref> { new Constraints.Ref(e.Handle, i) } });
                }
            }
            // Point key 2000 is left out for circles, so it never joins a coincidence.
            var pts = es.SelectMany(e => Constraints.PointsOf(e).Where(kv => !(e is Circle) || kv.Key != 2000)
                                            .Select(kv => Tuple.Create(e, kv.Key, kv.Value))).ToList();
            var made = new HashSet<string>();
            for (int i = 0; i < pts.Count; i++) for (int j = i + 1; j < pts.Count; j++)
            {
                var p1 = pts[i]; var p2 = pts[j];
                if (ReferenceEquals(p1.Item1, p2.Item1)) continue;
                // The tolerance is tested per axis, not as a distance: (0,0) and (0.4,0.4) match
                // at 0.5 even though they are about 0.57 apart.
                if (Math.Abs(p1.Item3.X - p2.Item3.X) > tol || Math.Abs(p1.Item3.Y - p2.Item3.Y) > tol) continue;
                // Each point of the later entity in a pair gets at most one coincidence, taken
                // from the first partner in list order, which avoids duplicate chains.
                string key = p2.Item1.Handle + ":" + p2.Item2;
                if (made.Contains(key)) continue;
                made.Add(key);
                keep(new Constraints.Cons { Type = "C", Refs = new List<Constraints.Ref> { new Constraints.Ref(p1.Item1.Handle, p1.Item2), new Constraints.Ref(p2.Item1.Handle, p2.Item2) } });
            }
            if (add.Count == 0) { c.Note("Không thấy ràng buộc nào để thêm"); yield break; }
            var full = all.Concat(add).ToList();
            // Only the component reachable from the new constraints is solved; a failure leaves
            // the document unchanged.
            var r = Constraints.Solve(c.Doc, Constraints.Component(full, add), null);
            if (!r.Ok) { c.Note("Chưa thêm: " + r.Why); yield break; }
            Constraints.Put(c.Ed, add, null, "Tự ràng buộc");
            Constraints.Apply(c.Ed, r, "Hình theo ràng buộc");
            c.Note("TỰ RÀNG BUỘC: " + add.Count(k => k.Type == "C") + " trùng điểm, " + add.Count(k => k.Type == "H") + " ngang, " + add.Count(k => k.Type == "V") + " đứng");
        }

        // RG / RD — hiện / ẩn biểu tượng, lưu trong UiMem
        static IEnumerable<Ask> ConsShowCmd(ScriptCtx c, string key, string what)
        {
            // Any stored value other than "0", including an unset key, counts as shown.
            bool show = TorvoLia.UiMem.Get(key) != "0";
            // The default answer offered is the opposite of the current state, so pressing Enter
            // toggles it.
            yield return c.Key(what + " đang " + (show ? "hiện" : "ẩn") + " [S hiện / H ẩn]", "S H", show ? "H" : "S");
            if (c.R.None || String.IsNullOrEmpty(c.R.Key)) yield break;
            // The flag is stored as "1" or "0", and the canvas is refreshed so the symbols appear
            // or disappear at once.
            TorvoLia.UiMem.Set(key, c.R.Key == "S" ? "1" : "0"); c.C.Refresh();
            c.Note((c.R.Key == "S" ? "Hiện " : "Ẩn ") + what);
        }

        #region CSI ETABS / SAP2000 — kết quả và mẫu nhập

        // Đăng ký các lệnh CSI.
        static void RegCsi()
        {
            // Each command is registered with its display title and a space-separated list of
            // aliases.
            Reg("XUATETABS", "XUẤT ETABS / SAP2000", "XETABS ETABSOUT SAPOUT XUATSAP", CsiOutCmd);
            Reg("NHAPETABS", "NHẬP ETABS / SAP2000", "NETABS ETABSIN SAPIN NHAPSAP", CsiInCmd);
            Reg("KTTHEP", "KIỂM THÉP THEO KẾT QUẢ ETABS / SAP", "KIEMTHEP REBARCHECK", RebarCheckCmd);
        }

        // Hỏi đường dẫn file qua hộp thoại; null khi chưa có hộp thoại.
        static string AskPath(ScriptCtx c, string def, string filter, bool save)
        { return FilePickHook == null ? null : FilePickHook(def, filter, save); }

        #endregion // CSI ETABS / SAP2000
    }
}
