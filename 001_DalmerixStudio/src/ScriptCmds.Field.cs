/*
 * Part of the ScriptCmds partial class. It holds the FIELD commands (insert, update, convert to
 * plain text), the -GANTT batch attribute assignment and the registration of the 3D display
 * commands. Each command is an iterator that yields an Ask prompt and then reads the answer from
 * c.R. A None answer ends the command. Edits are made through c.Ed.RunFn (paired do/undo
 * delegates), EditProps or AddEntities, so each command is one undoable step. A field's source
 * lives in the text's XDictionary entry "ACAD_FIELD", which FieldEval reads and FieldOps attaches,
 * updates and detaches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Lệnh chèn / cập nhật / đổi trường (FIELD); nguồn trường nằm ở XDictionary["ACAD_FIELD"].</summary>
public static partial class ScriptCmds
{
                    /// <summary>
                    /// Builds a FieldSpec from the dialog hook or from prompts, then picks a source
                    /// object if the field reads a property. It then either attaches the field to
                    /// an existing text or creates a new MText at a picked point.
                    /// </summary>
                    static IEnumerable<Ask> FieldCmd(ScriptCtx c)
                        {
                                // 1) Choose field — popup dialog or AskLine fallback; cancelling the dialog ends the command.
                                FieldSpec? spec = null;
                                        // A null from the hook means the dialog was cancelled.
                                        // Returning the FieldAskLine sentinel (compared by
                                        // reference, not by content) asks for the command-line
                                        // prompts instead.
                                        if (FieldDialogHook != null)
                                        {
                                        spec = FieldDialogHook(c.Doc);
                                        if (spec == null) yield break;
                                        if (ReferenceEquals(spec, FieldAskLine)) spec = null;
                            }
                            if (spec == null)
                            {
                            // Each FieldKinds row is used as [key, label, Var, Prop, Fmt]. The
                            // prompt lists "key label" pairs and offers the keys as keywords, with
                            // "N" as the default.
                            yield return c.Key("trường [" + string.Join(" / ", FieldKinds.Select(k => k[0] + " " + k[1])) + "]",
                                          string.Join(" ", FieldKinds.Select(k => k[0])), "N");
                                          if (c.R.None) yield break;
                                          var kind = FieldKinds.First(k => k[0] == c.R.Key);
                                          // Empty strings in the Var and Prop columns become null,
                                          // so later checks such as spec.Prop != null treat them
                                          // as absent.
                                          spec = new FieldSpec { Var = kind[2] == "" ? null : kind[2], Prop = kind[3] == "" ? null : kind[3], Fmt = kind[4] };
                                          if (spec.Prop != null)
                                      {
                            bool area = spec.Prop == "Area";
                            yield return c.Number("số chữ số lẻ", area ? 2 : 0);
                                      // Decimal places are rounded and clamped to 0..8. For
                                      // example, 3.6 becomes 4, -2 becomes 0 and 12 becomes 8.
                                      // Enter keeps 2 for Area and 0 for other properties.
                                      int pr = c.R.None ? (area ? 2 : 0) : Math.Max(0,Math.Min(8,(int)Math.Round(c.R.Num)));
                                      if (area)
                                  {
                            yield return c.Key("đơn vị diện tích [M m² (bản vẽ mm) / MM giữ đơn vị bản vẽ]", "M MM", "M");
                                      bool wm = c.R.None || c.R.Key == "M";
                                      // With pr = 2 and the M option, the format is
                                      // "%lu2%pr2%ct8[1e-006]" and the suffix is " m²". The 1e-006
                                      // factor scales drawing mm² to m². MM drops the factor and
                                      // the suffix.
                                      spec.Fmt = "%lu2%pr" + pr + (wm ? "%ct8[1e-006]" : "");
                                      if (wm) spec.Suf = " m²";
                          }
                                      else spec.Fmt = "%lu2%pr" + pr;
                          }
                      // Only the prompt path asks for a prefix. An empty answer leaves Pre null,
                      // which then adds nothing to the template.
                      yield return c.Text("chữ trước trường (Enter = không có)", "", true);
                      if (!c.R.None && !string.IsNullOrEmpty(c.R.Text)) spec.Pre = c.R.Text;
                }

                // 2) Choose object (property field)
                Entity? pickHost = null;
                        // Only property fields need a host object. Variable fields keep pickHost
                        // null.
                        if (spec.Prop != null)
                        {
                        string prop = spec.Prop;
                        // The pick validator rejects any entity for which FieldEval.PropValue
                        // returns null. This keeps the host guaranteed to have a value for the
                        // property.
                        yield return c.Pick("chọn đối tượng lấy " + PropLabel(prop),
                                   e => FieldEval.PropValue(e, prop) == null ? "Đối tượng không có " + PropLabel(prop) : null);
                                              if (c.R.None || c.R.Ent == null) yield break;
                                              pickHost = c.R.Ent;
                    }
                var part = new FieldOps.Part { Var = spec.Var, Prop = spec.Prop, Fmt = spec.Fmt, Obj = pickHost };
                // The doubled braces produce a literal "{0}" where the field value goes. For
                // example, Pre "S = " and Suf " m²" give "S = {0} m²".
                string tpl = $"{spec.Pre}{{0}}{spec.Suf}";

                // 3a) "O" → attach the field to an existing text
                    yield return c.Point("điểm đặt chữ trường hoặc [O thay nội dung chữ có sẵn]", null, "O");
                    if (c.R.None) yield break;
                    if (c.R.Is("O"))
                {
                    yield return c.Pick("chọn chữ (TEXT / MTEXT / thuộc tính)", e => e is MText or TextEntity ? null : "Không phải chữ");
                                if (c.R.None || c.R.Ent == null) yield break;
                                var host = c.R.Ent;
                                var doc = c.Doc;
                                // Backslashes are doubled for MText because in MText contents a
                                // backslash starts a formatting code. Plain TEXT keeps the
                                // template unchanged.
                                if (host is MText) tpl = tpl.Replace("\\","\\\\");
                                // The old raw text and any existing field dictionary are captured
                                // before Attach runs, because the undo delegate needs them to
                                // rebuild the previous state.
                                string oldRaw = FieldEval.RawText(host);
                                var oldFd = host.XDictionary?.FirstOrDefault(x => x.Name == "ACAD_FIELD") as CadDictionary;
                                string space = SpaceOfEntity(host);
                                // On undo, the new field is detached, the old text is written back
                                // and the previous field dictionary is re-added. A failing Add is
                                // ignored so the rest of the undo still completes.
                                c.Ed.RunFn("Chèn trường", () => FieldOps.Attach(doc, host, tpl, new[] { part }, space),
                                          () => { FieldOps.Detach(host); if (host is MText mt) mt.Value = oldRaw; else if (host is TextEntity te) te.Value = oldRaw;
                                                  if (oldFd != null) try { host.XDictionary.Add(oldFd); } catch { } }, new List<Entity> { host });
                                // RawText is read after RunFn, so the note shows the text with the
                                // field already attached.
                                c.Note("Đã chèn trường vào chữ: \"" + FieldEval.RawText(host) + "\"");
                                yield break;
                }

                // 3b) Place new text (MTEXT at the point)
                    var p = c.R.P;
                // c.Mem remembers the height under "h" between runs. It falls back to the
                // document's default text height.
                var h = c.Mem("h", DefaultTextHeight(c.Doc));
                // RectangleWidth 0 means no wrapping box. Z is forced to 0 whatever the picked
                // point carries.
                var mt2 = OnLayer(c, new MText { InsertPoint = new XYZ(p.X, p.Y, 0), Height = h, RectangleWidth = 0,
                                              AttachmentPoint = AttachmentPointType.TopLeft, LineSpacingStyle = LineSpacingStyleType.AtLeast,
                                              LineSpacing = 1.0, Value = "" });
                var u = c.C.Ucs; // rotated UCS → rotate text by UCS angle
                // For MText, AlignmentPoint is used as a direction vector. Setting it to (cos,
                // sin) of the UCS angle rotates the text to match a rotated UCS.
                if (u.Rotated) mt2.AlignmentPoint = new XYZ(Math.Cos(u.Ang), Math.Sin(u.Ang), 0);
                var ts = c.Ed.NewTextStyle();
                if (ts != null) mt2.Style = ts;
                // The field is attached before the entity is added, so it is added with its value
                // already evaluated. The space name is the paper layout's name, or "Model" when in
                // model space or when the layout is missing.
                FieldOps.Attach(c.Doc, mt2, tpl.Replace("\\","\\\\"), new[] { part }, c.Ed.InPaper ? (c.Ed.Space.Layout?.Name ?? "Model") : "Model");
                c.Ed.AddEntities(new List<Entity> { mt2 }, "Chèn trường");
                c.Note("Đã đặt chữ trường: \"" + mt2.Value + "\"");
    }

                /// <summary>
                /// Converts a property name into the Vietnamese label used in prompts and errors.
                /// Unknown names are shown as they are.
                /// </summary>
                static string PropLabel(string prop) => prop switch
                {
                        "Area" => "diện tích", "Length" => "chiều dài", "Radius" => "bán kính",
                        "Diameter" => "đường kính", "Circumference" => "chu vi", _ => prop
                };

                /// <summary>
                /// Re-evaluates fields on the selected texts and on the attributes of selected
                /// inserts. The raw text and checksum of each are snapshotted so undo can put them
                /// back exactly.
                /// </summary>
                static IEnumerable<Ask> UpdateFieldCmd(ScriptCtx c)
                    {
                            yield return c.Select("chọn chữ có trường để cập nhật (ALL = cả bản vẽ) rồi Enter");
                                    var sel = c.R.Sel ?? new List<Entity>();
                                                // Mỗi chữ trường có thể nằm trên Entity (MText) hoặc trên AttributeEntity — cập nhật như nhau, chỉ phần "chữ gốc nằm ở đâu" khác. Với attribute ta còn lưu entity cha (Insert) của nó để ghép ghi entity vào đúng layout.
                                                var targets = new List<CadObject>();
                        foreach (var e in sel)
                        {
                            // An Insert that has its own field is added, and so is each of its
                            // field-bearing attributes. One insert can therefore add several
                            // targets.
                            if (FieldEval.TopOf(e) != null) targets.Add(e);
                                                    if (e is Insert ins) foreach (var a in ins.Attributes) if (FieldEval.TopOf(a) != null) targets.Add(a);
                    }
                        if (targets.Count == 0) { c.Note("Không có chữ nào mang trường"); yield break; }
                                        // Snapshot để hoàn tác: nguồn thô + checksum mỗi chữ.
                                        var old = targets.Select(e => { var fd = FieldEval.TopOf(e); fd.Values.TryGetValue("ACFD_FIELDTEXT_CHECKSUM", out var cs); return new { E = e, Raw = FieldEval.RawText(e), Sum = cs?.Value }; }).ToList();
                        int changed = 0, stale = 0;
                        var snap = sel.ToList();
                        c.Ed.RunFn("Cập nhật trường",
                              () => { changed = 0; stale = 0; foreach (var e in targets)
                                  {
                                        // An attribute is resolved to its owning Insert for
                                        // SpaceOfEntity, so its layout is found through the
                                        // insert. If the owner is not an Insert, the attribute
                                        // itself is used.
                                        var host = e is AttributeEntity ae ? (ae.Owner as Insert) ?? (Entity)e : (Entity?)e;
                                        // Update returns the number of values changed, or a
                                        // negative number when the text was edited outside the
                                        // field. Such texts are counted as stale and left as they
                                        // are.
                                        int r = FieldOps.Update(e, SpaceOfEntity(host!));
                                        if (r < 0) stale++; else changed += r;
                            } },
                                  () => { foreach (var o in old)
                                      {
                                            if (o.E is MText fm) fm.Value = o.Raw; else if (o.E is TextEntity ft) ft.Value = o.Raw;
                                            var fd = FieldEval.TopOf(o.E);
                                            // The checksum is restored only when the snapshot had
                                            // one and the entry still exists, so a stale-check
                                            // after undo matches the restored text.
                                            if (fd != null && o.Sum is double csVal && fd.Values.TryGetValue("ACFD_FIELDTEXT_CHECKSUM", out var csv)) csv.SetValue(csVal);
                                }
                                      }, snap);
                        c.Note("Cập nhật " + targets.Count + " chữ có trường: " + changed + " giá trị đổi" + (stale > 0 ? ", " + stale + " chữ đã sửa ngoài trường (giữ nguyên)" : ""));
    }

                    /// <summary>FIELD CONVERT — flatten fields to regular text (record dies but value stays).</summary>
                        static IEnumerable<Ask> FieldToTextCmd(ScriptCtx c)
                        {
                                // Replaces each field with its current value as plain text. The
                                // field dictionary is removed, but the displayed value stays.
                                yield return c.Select("chọn chữ có trường cần đổi thành chữ thường rồi Enter");
                                          var targets = (c.R.Sel ?? new List<Entity>()).Where(e => FieldEval.TopOf(e) != null).ToList();
                                          if (targets.Count == 0) { c.Note("Không có chữ nào mang trường"); yield break; }
                                        // The raw text and the field dictionary are captured
                                        // before any change, because detaching removes the
                                        // dictionary that undo must re-add.
                                        var keep = targets.Select(e => new { E = e, Raw = FieldEval.RawText(e), Fd = e.XDictionary?.FirstOrDefault(x => x.Name == "ACAD_FIELD") }).ToList();
                                                c.Ed.RunFn("Trường thành chữ",
                                                                  () => { foreach (var k in keep) { string val = FieldEval.Text(k.E, SpaceOfEntity(k.E)) ?? k.Raw;
                                    FieldOps.Detach(k.E);
                                    if (k.E is MText mm) mm.Value = val; else if (k.E is TextEntity te) te.Value = val; } },
                                                                      () => { foreach (var k in keep) { if (k.E is MText mm) mm.Value = k.Raw; else if (k.E is TextEntity te) te.Value = k.Raw;
                                    // The saved dictionary is re-added only if no "ACAD_FIELD"
                                    // entry already exists, which avoids a duplicate name after
                                    // repeated undo and redo.
                                    if (k.Fd != null && !k.E.XDictionary.Any(x => x.Name == "ACAD_FIELD")) try { k.E.XDictionary.Add(k.Fd); } catch { } } }, targets);
                                            c.Note("Đã đổi " + targets.Count + " chữ có trường thành chữ thường");
    }

                        // ── GANTT (Gán thuộc tính hàng loạt, dòng lệnh): ghi giá trị thẻ vào mọi bản chèn có thuộc tính khớp tên block trong Layout khớp tên. Tên thẻ không phân biệt hoa thường. Bảng (TableEntity) bỏ qua.
                            static void RegGanTT() => Reg("-GANTT", "GÁN THUỘC TÍNH HÀNG LOẠT (DÒNG LỆNH)", "-GANTT -GATTE", GanTTCmd);

                                /// <summary>
                                /// Turns a comma-separated wildcard list into one anchored,
                                /// case-insensitive regex. For example, "A*, B?" becomes
                                /// "^A.*$|^B.$". A blank pattern counts as "*" and matches
                                /// everything. Escape turns * into \* first, which is why the
                                /// replacement looks for the escaped form.
                                /// </summary>
                                static System.Text.RegularExpressions.Regex GtWild(string pat) => new(
                                    string.Join("|", (string.IsNullOrWhiteSpace(pat) ? "*" : pat).Split(',').Select(a =>
                                    "^" + System.Text.RegularExpressions.Regex.Escape(a.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$")),
                                            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

                                                // Chuỗi "THẺ=giá trị;THẺ2=giá trị" (dấu nháy kép bao ngoài bỏ qua); chuỗi bắt đầu bằng @ = đọc từ biến môi trường có tiền tố đó (tên thẻ = phần còn lại của tên biến).
                                static List<KeyValuePair<string, string>> GtPairs(string s)
                        {
                            var list = new List<KeyValuePair<string, string>>();
                            // One pair of outer quotes is stripped after trimming, so a quoted
                            // argument from a script line reads the same as an unquoted one.
                            s = (s ?? "").Trim().Trim('"');
                            if (s.StartsWith("@"))
                            {
                                // In @ mode with "@PRJ_", the variable PRJ_TITLE=X gives the pair
                                // TITLE=X. A bare "@" gives nothing because the prefix must be
                                // non-empty. A variable named exactly the prefix, or one with an
                                // empty value, is skipped.
                                string pre = s[1..];
                                foreach (System.Collections.DictionaryEntry ev in Environment.GetEnvironmentVariables())
                                    if (ev.Key is string nm && ev.Value is string val && pre.Length > 0 && nm.StartsWith(pre, StringComparison.OrdinalIgnoreCase) && nm.Length != pre.Length && !string.IsNullOrEmpty(val))
                                        list.Add(new KeyValuePair<string, string>(nm[pre.Length..], val));
                                // Environment enumeration order is not fixed, so the pairs are
                                // sorted by key to give a repeatable order.
                                return list.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToList();
                            }
                            // Only the first '=' splits a part, so values may contain '=' but not
                            // ';'. For "A= 1 ;B=;=x", only A with value " 1 " is kept: B has a
                            // blank value and "=x" has no key. Values are not trimmed.
                            foreach (var part in s.Split(';'))
                            {
                                int eq = part.IndexOf('=');
                                if (eq <= 0) continue;
                                string k = part[..eq].Trim(), v = part[(eq + 1)..];
                                if (k.Length > 0 && v.Trim().Length > 0) list.Add(new KeyValuePair<string, string>(k, v));
                            }
                            return list;
                        }

                        // Tìm bản chèn có thuộc tính theo mẫu tên block và mẫu tên Layout, rồi gán giá trị thẻ.
                                static IEnumerable<Ask> GanTTCmd(ScriptCtx c)
                        {
                                    yield return c.Text("tên block (mẫu * ? a,b)", "*", true);
                                                if (c.R.None) yield break;
                                                var bre = GtWild(c.R.Text);
                                                yield return c.Text("Layout (mẫu; * = mọi nơi, Model = Mô hình)", "*", true);
                                                if (c.R.None) yield break;
                                                var lre = GtWild(c.R.Text);
                                                yield return c.Text("THẺ=giá trị;THẺ2=giá trị… hoặc @TIỀN_TỐ (biến môi trường)", null, true);
                                                if (c.R.None) yield break;
                                                var pairs = GtPairs(c.R.Text);
                                                if (pairs.Count == 0) { c.Note("Không có thẻ nào để gán (giá trị trống bỏ qua)."); yield break; }
                                                var hits = new List<Insert>();
                                    // Only block records that own a Layout (model and paper space)
                                    // are scanned, so inserts nested inside other block
                                    // definitions are not reached.
                                    foreach (var b in c.Doc.BlockRecords)
                        {
                                        var ly = b.Layout;
                                        if (ly == null || !lre.IsMatch(ly.Name)) continue;
                                        foreach (var ins in b.Entities.OfType<Insert>())
                                      {
                                            // TableEntity derives from Insert and is excluded
                                            // explicitly. Inserts without a block or without
                                            // attributes cannot take values.
                                            if (ins is TableEntity || ins.Block == null || !ins.Attributes.Any() || !bre.IsMatch(BlockNameOf(ins))) continue;
                                            hits.Add(ins);
                                }
                                  }
                            if (hits.Count == 0) { c.Note("LỖI -GANTT: không có bản chèn có thuộc tính khớp block / Layout đã cho."); yield break; }
                            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                        // An insert counts as changed only if at least one
                                        // matching tag has a different value. Inserts that already
                                        // agree are left out of the undoable edit.
                                        var changed = hits.Where(i => i.Attributes.Any(a => pairs.Any(p => string.Equals(p.Key, a.Tag, StringComparison.OrdinalIgnoreCase) && a.Value != p.Value))).ToList();
                                        // A tag counts as used if any hit carries it, even when
                                        // its value is already equal. The report can then tell
                                        // "already set" apart from "no such tag".
                                        foreach (var i in hits)
                            foreach (var a in i.Attributes)
                                foreach (var p in pairs)
                                    if (string.Equals(p.Key, a.Tag, StringComparison.OrdinalIgnoreCase)) used.Add(p.Key);
                                        if (changed.Count > 0)
                        {
                            // Every matching tag is written, in pair order. With duplicate keys in
                            // the input, the last pair wins.
                            c.Ed.EditProps(changed, e => { foreach (var a in ((Insert)e).Attributes) foreach (var p in pairs)
                                                  if (string.Equals(p.Key, a.Tag, StringComparison.OrdinalIgnoreCase)) a.Value = p.Value; }, "Gán thuộc tính hàng loạt");
                }
        var miss = pairs.Where(p => !used.Contains(p.Key)).Select(p => p.Key).ToList();
                    c.Note("Đã gán " + string.Join(", ", pairs.Where(p => used.Contains(p.Key)).Select(p => p.Key + "=\"" + p.Value + "\"")) + " — đổi " + changed.Count + " / " + hits.Count + " bản chèn" + (miss.Count > 0 ? "; không bản chèn nào có thẻ " + string.Join(", ", miss) : ""));
    }

                                        // ── Hiển thị 3D: kiểu hiển thị, mức chi tiết, bóng đổ, bóng môi trường, nét viền.
        static void RegGfx3D()
        {
            Reg("VISUALSTYLE3D", "KIỂU HIỂN THỊ 3D", "VISUALSTYLE3D VS3D KIEUHIENTHI", VisualStyle3DCmd);
            Reg("DETAILLEVEL", "MỨC CHI TIẾT 3D", "DETAILLEVEL MUCCHITIET", DetailLevelCmd);
            Reg("SHADOWS3D", "BÓNG ĐỔ 3D", "SHADOWS3D BONGDO", Shadows3DCmd);
            Reg("GRAPHICDISPLAY", "TÙY CHỌN HIỂN THỊ ĐỒ HỌA", "GRAPHICDISPLAY GDO TUYCHONDOHOA", GraphicDisplayCmd);
            Reg("VS3DWIREFRAME", "KIỂU 3D KHUNG DÂY", "VS3DWIREFRAME", c => Vs3Apply(c, 0));
            Reg("VS3DHIDDEN", "KIỂU 3D KHUẤT", "VS3DHIDDEN", c => Vs3Apply(c, 1));
            Reg("VS3DSHADED", "KIỂU 3D TÔ BÓNG", "VS3DSHADED", c => Vs3Apply(c, 2));
            Reg("VS3DSHADEDEDGES", "KIỂU 3D TÔ BÓNG CÓ CẠNH", "VS3DSHADEDEDGES", c => Vs3Apply(c, 3));
            Reg("VS3DCONSISTENT", "KIỂU 3D MÀU ĐỒNG NHẤT", "VS3DCONSISTENT", c => Vs3Apply(c, 4));
            Reg("VS3DREALISTIC", "KIỂU 3D THỰC TẾ", "VS3DREALISTIC", c => Vs3Apply(c, 5));
            Reg("VS3DRAYTRACE", "KIỂU 3D DÒ TIA", "VS3DRAYTRACE", c => Vs3Apply(c, 6));
            Reg("DETAIL3DCOARSE", "MỨC CHI TIẾT 3D THÔ", "DETAIL3DCOARSE", c => Detail3Apply(c, 0));
            Reg("DETAIL3DMEDIUM", "MỨC CHI TIẾT 3D TRUNG BÌNH", "DETAIL3DMEDIUM", c => Detail3Apply(c, 1));
            Reg("DETAIL3DFINE", "MỨC CHI TIẾT 3D CHI TIẾT", "DETAIL3DFINE", c => Detail3Apply(c, 2));
            Reg("AMBIENT3D", "BÓNG MÔI TRƯỜNG 3D", "AMBIENT3D BONGMOITRUONG", Ambient3DCmd);
            Reg("SILHOUETTE3D", "NÉT VIỀN ĐẬM 3D", "SILHOUETTE3D NETVIENDAM", Silhouette3DCmd);
        }

        static void Gfx3DNotify(string what)
        {
            // The hook is optional, and its exceptions are swallowed so a failing listener cannot
            // break the command that sent the notice.
            try { Gfx3DHook?.Invoke(what); } catch { }
        }
}
