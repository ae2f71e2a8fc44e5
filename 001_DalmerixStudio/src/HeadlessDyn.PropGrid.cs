/*
 * Runs a headless self-check of property-grid editing on one drawing. It opens the input, wraps it
 * in a CadEditor, and edits a line, a circle, a text and, if one is present, a dynamic door block
 * through the rows PropModel.Build returns. Each check is logged through the expect helper, which
 * also counts failures. Undo is judged by comparing a key string taken from the entity's grid rows
 * and extended data before and after. After the door case every step is undone and then redone,
 * and the drawing plus three expectation files are written to dir. The method returns 0 if no
 * check failed and 1 otherwise.
 */
using System.Linq;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class HeadlessDyn
    {
        public static int PropRun(string input, string dir, System.Text.StringBuilder log)
        {
            // The output folder must exist before the saves at the end; CreateDirectory does
            // nothing if it is already there.
            System.IO.Directory.CreateDirectory(dir);
            // Every edit goes through the property grid's own rows (PropModel.Build), and each is
            // checked to come back exactly on undo.
            var stem = System.IO.Path.GetFileNameWithoutExtension(input);     
            var doc = DalmerixCad.Open(input);
            // Edits go through ed rather than straight into doc, so that each one lands on the
            // editor's undo stack.
            var ed = new CadEditor(doc, CadScene.From(doc, stem));
            int bad = 0;
            // Writes one log line per check with an "ok" or "LOI" prefix; every failed check
            // increments bad, which decides the return code.
            System.Action<string, bool> expect = (what, ok) => { log.AppendLine((ok ? "ok   " : "LOI  ") + what); if (!ok) bad++; };
            // Returns the first row whose name matches exactly, or null when there is none.
            System.Func<System.Collections.Generic.List<PropRow>, string, PropRow> row = (rs, n) => rs.FirstOrDefault(r => r.Name == n);
            // Snapshot of everything the grid shows for one entity plus its extended data, such as
            // "Lớp=0|Màu=...|xd=KT_HOST:...". Two equal keys mean the entity looks unchanged to
            // the grid and its xdata records match.
            System.Func<Entity, string> key = (e) => string.Join("|",
                PropModel.Build(ed, new System.Collections.Generic.List<Entity> { e }).Select(r => r.Name + "=" + r.Value))
                + "|xd=" + string.Join(",", e.ExtendedData.Select(kv => kv.Key.Name + ":" + string.Join(";", kv.Value.Records.Select(x => x.RawValue))));
            // Target layer for the line edit: the first layer that is neither "0" nor a "KT-LINK"
            // layer, falling back to "0".
            string layer = doc.Layers.Select(l => l.Name).FirstOrDefault(n => n != "0" && !n.StartsWith("KT-LINK")) ?? "0";
            int steps = 0;
            // LINE: layer + colour + start point X, each a separate labelled round trip.
            var l = doc.Entities.OfType<Line>().FirstOrDefault();
            if (l != null)
            {
                var before = key(l);
                var rs = PropModel.Build(ed, new System.Collections.Generic.List<Entity> { l });
                // The new layer always differs from the current one: if the line is already on the
                // chosen layer, it moves to "0" instead. The code treats a null result from Set as
                // success and logs any other result as the error.
                var r1 = row(rs, "Lớp").Set(layer == l.Layer.Name ? "0" : layer); steps++;
                // Rows are rebuilt after each Set, so the next edit works from rows that reflect
                // the new state.
                var rs2 = PropModel.Build(ed, new System.Collections.Generic.List<Entity> { l });
                var r2 = rs2.First(r => r.Name == "Màu").Set("1 Đỏ"); steps++;
                var x0 = l.StartPoint.X;
                var rs3 = PropModel.Build(ed, new System.Collections.Generic.List<Entity> { l });
                var r3 = rs3.First(r => r.Name == "Đầu X").Set(PropModel.F(x0 + 100)); steps++;
                var okRow = r1 == null && r2 == null && r3 == null
                            && l.Color.Index == 1
                            && System.Math.Abs(l.StartPoint.X - x0 - 100) < 0.001;
                // One undo per Set, on the basis that each grid edit makes exactly one undo entry.
                ed.Undo(); ed.Undo(); ed.Undo(); steps -= 3;
                expect($"Line {l.Handle:X}: đổi lớp, màu 1, Đầu X +100 → "
                       + (okRow ? "đúng" : "lỗi [" + r1 + "|" + r2 + "|" + r3 + "]")
                       + "; hoàn tác 3 bước → trạng thái như cũ " + (key(l) == before),
                       okRow && key(l) == before);
            }
            // CIRCLE: radius goes off and comes back.
            var c = doc.Entities.OfType<Circle>().FirstOrDefault(c => c is not Arc);
            // The search above excludes Arc because ACadSharp's Arc derives from Circle, and an
            // arc would not be a plain circle.
            if (c != null)
            {
                var before = key(c);
                var rad = c.Radius;
                var rs = PropModel.Build(ed, new System.Collections.Generic.List<Entity> { c });
                var r = rs.First(r => r.Name == "Bán kính").Set(PropModel.F(rad + 50));
                // For example, radius 25 becomes 75 and must read back as 75 within 1e-9.
                var ok = r == null && System.Math.Abs(c.Radius - rad - 50) < 1e-9;
                ed.Undo();
                expect("Circle: bán kính +50 → đúng; hoàn tác → như cũ "
                       + (key(c) == before), ok && key(c) == before);
            }
            // TEXT: content + height, two fields, two undo entries.
            var t = doc.Entities.OfType<TextEntity>().FirstOrDefault(t => !Kx.Has(t, "KT_DOOR_LABEL"));
            // Door labels are skipped so that their text is left for the door check further down.
            if (t != null)
            {
                var before = key(t);
                var h = t.Height;
                var rs = PropModel.Build(ed, new System.Collections.Generic.List<Entity> { t });
                var r1 = rs.First(r => r.Name == "Nội dung").Set("Studio thử");
                var rs2 = PropModel.Build(ed, new System.Collections.Generic.List<Entity> { t });
                var r2 = rs2.First(r => r.Name == "Chiều cao").Set(PropModel.F(h * 2));
                var ok = r1 == null && r2 == null && t.Value == "Studio thử"
                         && System.Math.Abs(t.Height - 2 * h) < 1e-9;
                ed.Undo(); ed.Undo();
                expect("Text: nội dung + chiều cao → đúng; hoàn tác → như cũ "
                       + (key(t) == before), ok && key(t) == before);
            }
            // DYNAMIC BLOCK round trip: change a door's width through the grid, the wall opening
            // must follow and an undo must put everything back; a flip parameter must keep the
            // drawn piece matching the computed one.
            var ins = doc.Entities.OfType<Insert>().FirstOrDefault(x => Kx.Has(x, "KT_AUTOFOOT")
                                                                        && Kx.Has(x, "KT_HOST")
                                                                        && DynDef.Of(DynBlock.Definition(x))?.Unsupported == null
                                                                        && DynBlock.Props(x).Any(p => KtDoors.Norm(p.Name) == "CHIEU RONG"
                                                                                                      && p.Value + 100 <= (p.Max > 0 ? p.Max : 1e9)));
            var dyn = new System.Text.StringBuilder();
            var expw = new System.Text.StringBuilder();
            var al = new System.Text.StringBuilder();
            // The chosen door is tagged KT_AUTOFOOT and KT_HOST, has a definition that DynDef
            // supports, and has a width ("CHIEU RONG") with room for +100 below Max. A Max of 0 or
            // less is treated as no limit.
            if (ins != null)
            {
                var kt = KtModel.Build(doc);
                // The host is the entity whose handle is stored under the door's KT_HOST tag.
                var src = doc.GetCadObject(Kx.Handle(ins, "KT_HOST")) as Entity;
                // KtModel is rebuilt on each call, so the area reflects the current drawing: the
                // sum of WallArea over entities that reference the host through KT_HOSTW.
                System.Func<double> hostArea = () => KtModel.Build(doc).RefsTo(src, "KT_HOSTW").Sum((System.Func<Entity, double>)WallArea);
                var aInsertsBefore = hostArea();
                var blkBefore = ins.Block;
                var lblBefore = kt.RefsTo(ins, "KT_DOOR_LABEL").OfType<TextEntity>().FirstOrDefault();
                var lbl = lblBefore?.Value;
                var wProp = DynBlock.Props(ins).First(p => KtDoors.Norm(p.Name) == "CHIEU RONG");
                var dProp = DynBlock.Props(ins).First(p => KtDoors.Norm(p.Name) == "DAY TUONG");
                var w0 = wProp.Value;
                // Snap may move the target to an allowed value; for example, a width of 900 aims
                // at Snap(1000).
                var wTarget = wProp.Snap(w0 + 100);
                var rsd = PropModel.Build(ed, new System.Collections.Generic.List<Entity> { ins });
                var r = rsd.First(r => r.Group == "Tham số động" && r.Name == wProp.Name).Set(PropModel.F(wTarget));
                var aInserts = hostArea();
                var op = Kx.Values(ins, "KT_OPENING").OfType<double>().ToList();
                // Reads the same label object again after the edit, to see whether its text
                // followed the width.
                var lblAfter = lblBefore?.Value;
                // KT_OPENING holds three lengths; the middle one is the opening's width.
                var okDyn = r == null
                           && System.Math.Abs(DynBlock.Props(ins).First(p => p.Id == wProp.Id).Value - wTarget) < 1e-9
                           && op.Count == 3 && System.Math.Abs(op[1] - wTarget) < 1e-9
                           && GeomCheck(ins) == null;
                // Besides okDyn, the wall area must fall by the added width times the wall
                // thickness, within 1. For example, +100 on a 200-thick wall must remove about
                // 20000. The label text must also have changed.
                expect(string.Format(CI, "Cửa {0} ({1}): Chiều rộng {2} → {3}: KT_OPENING rộng {4}, tường hiện {5:0.###} → {6:0.###} (giảm {7:0.###}, rộng thêm × dày {8:0.###}), nhãn \"{9}\" → \"{10}\"",
                           ins.Handle.ToString("X"), DynBlock.Definition(ins).Name, w0, wTarget, op.Count > 1 ? op[1] : -1d,
                           aInsertsBefore, aInserts, aInsertsBefore - aInserts, (wTarget - w0) * dProp.Value, lbl, lblAfter),
                       okDyn && System.Math.Abs((aInsertsBefore - aInserts) - (wTarget - w0) * dProp.Value) < 1 && lblAfter != lbl);
                // A flip parameter, if the block has one, is toggled through the grid; the drawn
                // piece must still match the computed one.
                var flip = DynBlock.Props(ins).FirstOrDefault(p => p.Kind == DynBlock.PropKind.Flip);
                if (flip != null)
                {
                    // The flip is set to the opposite state: States[0] if it is currently flipped,
                    // otherwise States[1]. Re-reading the properties must then give a Flipped
                    // value different from flip.Flipped.
                    var rsf = PropModel.Build(ed, new System.Collections.Generic.List<Entity> { ins });
                    var rflip = rsf.First(r => r.Group == "Tham số động" && r.Name == flip.Name)
                                   .Set(flip.States[flip.Flipped ? 0 : 1]);
                    expect("Cửa: " + flip.Name + " → " + flip.States[flip.Flipped ? 0 : 1] + ": " + (rflip ?? "đúng")
                           + ", hình *U = hình tính " + (GeomCheck(ins) == null),
                           rflip == null
                           && DynBlock.Props(ins).First(p => p.Id == flip.Id).Flipped != flip.Flipped
                           && GeomCheck(ins) == null);
                }
                // The handles, expected geometry and wall areas are recorded before undoing, so
                // the files describe the edited state. Areas are divided by 1e6 and written with
                // the round-trip "R" format.
                al.AppendLine(ins.Handle.ToString("X"));
                dyn.AppendLine(ins.Handle.ToString("X") + " | " + Expect(ins));
                foreach (var w in KtModel.Build(doc).RefsTo(src, "KT_HOSTW").OfType<ModelerGeometry>())
                    expw.AppendLine(w.Handle.ToString("X") + " " + (WallArea(w) / 1e6).ToString("R", CI));
                int undone = 0;
                // Undoes every step on the stack, including any earlier edits still on it, and
                // counts them for the log.
                while (ed.CanUndo) { ed.Undo(); undone++; }
                // Restoration is checked through the block reference identity, the host wall area
                // within Tol, and the label text.
                var okUndo = ReferenceEquals(ins.Block, blkBefore)
                             && System.Math.Abs(hostArea() - aInsertsBefore) < Tol
                             && lblBefore?.Value == lbl;
                // After this check everything is redone, so the drawing saved below holds the
                // edited state.
                expect($"hoàn tác {undone} bước: block, tường, nhãn của cửa như cũ {okUndo}", okUndo);
                while (ed.CanRedo) ed.Redo();
            }
            else
                log.AppendLine("      (không có cửa thư viện KT_AUTOFOOT để thử tham số động)");
            // Write the drawing after every edit, its undo and its redo.
            var outp = System.IO.Path.Combine(dir, stem + "_tt.dwg");
            DalmerixCad.Save(doc, outp);
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, stem + "_tt.expect"), expw.ToString());
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, stem + "_tt.list"), al.ToString());
            // The dynamic-block expectations are written as UTF-8 without a byte order mark.
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, stem + "_tt.dynexpect"), dyn.ToString(), new System.Text.UTF8Encoding(false));
            log.AppendLine(bad == 0 ? "ĐẠT" : "LỖI " + bad);
            // A failure count of 0 maps to exit code 0; any failure maps to 1.
            return bad == 0 ? 0 : 1;
        }
    }
