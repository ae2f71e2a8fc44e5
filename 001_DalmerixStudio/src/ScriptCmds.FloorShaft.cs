/*
 * Interactive drawing commands written as iterators. Each yield hands the host an Ask prompt
 * (pick, point, number, text or keyword), and the code after it reads the reply from c.R, ending
 * with yield break when c.R.None signals no answer. The stacked-wall, sketch-floor, floor-point
 * and shaft commands read any existing settings from KtArch2 as defaults and build new ones. They
 * then write these onto the chosen entity, adding a new entity through c.Ed.AddEntities or
 * changing an existing one inside c.Ed.EditProps, and close with a c.Note summary. The
 * registration methods bind command names to these iterators, and the assistant command offers the
 * text to optional hooks before falling back to the rule set.
 */
using Avalonia.Input;
using Avalonia.Media;
using CSMath;
using ACadSharp;
using System.Text.Json;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.Objects;
using ACadSharp.IO;
using CSUtilities.Converters;
using SKColor=SkiaSharp.SKColor;
using Color=Avalonia.Media.Color;

namespace Dalmerix.Studio;

/// <summary>Các lệnh thứ hai — thêm cấu kiện liên kết & bản vẽ.</summary>
public static partial class ScriptCmds
{
    /// <summary>Tường chồng: phần dưới theo kiểu tường hiện có, các đoạn trên có cấu tạo riêng.</summary>
    static IEnumerable<Ask> StackWallCmd(ScriptCtx c)
    {
        // Resolves a picked entity to its wall. A wall returns itself; otherwise the handles
        // stored under KT_OWNER and then KT_FINISH_OWNER are tried in that order, and the first
        // that resolves to a wall in the document wins. A zero handle is skipped, so an entity
        // with neither key gives null.
        Entity? WallOf(Entity e)
        {
            if (KtModel.IsWall(e)) return e;
            foreach (var key in new[] { "KT_OWNER", "KT_FINISH_OWNER" })
            {
                ulong h = Kx.Handle(e, key);
                if (h != 0 && c.Doc.TryGetCadObject<CadObject>(h, out var obj) && obj is Entity owner && KtModel.IsWall(owner))
                    return owner;
            }
            return null;
        }

        // The validator rejects anything WallOf cannot resolve, so the non-null assertion two
        // lines below holds once a pick comes back.
        yield return c.Pick("chọn tường", e => WallOf(e) == null ? "không phải tường KT" : null, null, null);
        if (c.R.None || c.R.Ent == null) yield break;
        // WallOf is called again on the accepted entity because the validator only returns an
        // error text and keeps no result.
        Entity wall = WallOf(c.R.Ent)!;
        // When a stack already exists, its values become the defaults for every later prompt, so
        // running the command again edits the stack instead of starting over.
        var cur = KtArch2.StackOf(c.Doc, wall);
        if (cur != null)
        {
            // The default is S, so pressing Enter goes on to the edit path; only X removes the
            // stack.
            yield return c.Key("Tường chồng: " + cur.Describe() + " [S sửa / X bỏ tường chồng] <S>", "S X", "S");
            if (c.R.Is("X"))
            {
                var source = KtDoors.SourceOf(c.Doc, wall);
                // The stack may be stored on a source wall rather than the picked one; it is
                // cleared where the LORLEFEN_STACK key actually lives, otherwise the picked wall.
                Entity target = source != null && Kx.Has(source, "LORLEFEN_STACK") ? source : wall;
                KtArch2.SetStack(c.Ed, target, null);
                c.Note("Đã bỏ tường chồng.");
                yield break;
            }
        }
        // A wall that yields no components from its wall type cannot carry a stack, so the command
        // stops before asking anything.
        if (KtWallTypes.CompsOf(c.Doc, KtModel.Build(c.Doc), wall, out _).Count == 0)
        {
            c.Note("Tường không có trục (vẽ bằng TU / KIEUTUONG hoặc tường chữ nhật) — chưa làm tường chồng được.");
            yield break;
        }
        yield return c.Number("cao phần DƯỚI (mm, theo kiểu tường hiện có)", cur != null ? cur.H0 : 1200, null, false, false, null);
        if (c.R.None) yield break;
        double h0 = c.R.Num;
        // Written as !(h0 > 10) so that NaN is rejected along with any value of 10 or less.
        if (!(h0 > 10))
        {
            c.Note("Cao phần dưới phải > 10 mm.");
            yield break;
        }
        var st = new KtArch2.Stack { H0 = h0 };
        // Collects the upper segments. Prompts count from 2 because the lower part counts as
        // segment 1.
        int i = 0;
        while (true)
        {
            // Segment i takes its default spec from the existing stack when that stack has that
            // many segments, otherwise GACH:110*.
            string def = cur != null && i < cur.Up.Count ? cur.Up[i].Spec : "GACH:110*";
            yield return c.Text("cấu tạo đoạn " + (i + 2) + " (tên kiểu tường hoặc lớp, vd. GACH:110*|VUA:15) <" + def + ">", def, true);
            // An empty reply uses the default. SpecOf returns null with an error text when the
            // spec cannot be read, which aborts without saving anything.
            var spec = SpecOf(c.Doc, c.R.None ? def : c.R.Text, out var err);
            if (spec == null)
            {
                c.Note("Cấu tạo không hiểu: " + err);
                yield break;
            }
            double hd = cur != null && i < cur.Up.Count ? cur.Up[i].H : 0;
            yield return c.Number("cao đoạn " + (i + 2) + " (mm, 0 = tới đỉnh tường)", hd, null, false, false, null);
            // A height of 0 means the segment runs to the wall top. Negative entries are clamped
            // to 0 by Math.Max, so they also end the stack.
            double h = c.R.None ? hd : Math.Max(0, c.R.Num);
            st.Up.Add(new KtArch2.StackSeg { Spec = spec, H = h });
            i++;
            // The loop ends after a to-the-top segment or after six upper segments. For example,
            // heights 800, 600 and 0 give three segments and no further prompt.
            if (h <= 0 || i >= 6) break;
            yield return c.Key("thêm đoạn nữa [C có / K không] <K>", "C K", "K");
            // Any reply other than C, including Enter, ends the loop.
            if (!c.R.Is("C")) break;
        }
        // The stack is written only after every segment is accepted, so an abort midway leaves the
        // old stack unchanged.
        KtArch2.SetStack(c.Ed, wall, st);
        c.Note("Tường chồng: " + st.Describe() + " — khung 3D / mặt cắt chiếu 3D / IFC dựng theo.");
    }

    /// <summary>Sàn phác: cấu tạo, lệch cao độ, độ dốc theo mũi tên.</summary>
    static IEnumerable<Ask> SketchFloorCmd(ScriptCtx c)
    {
        // BoundaryInput fills got with the boundary polyline and nw with a matching flag; a true
        // flag sends the polyline down the AddEntities path below.
        var got = new List<LwPolyline>();
        var nw = new List<bool>();
        foreach (var ask in BoundaryInput(c, got, nw, false))
            yield return ask;
        if (got.Count == 0) yield break;
        var pl = got[0];
        bool isNew = nw[0];
        // Floor data already stored on the polyline supplies the defaults; otherwise a fresh
        // SketchFloor does.
        var old = KtArch2.FloorOf(pl) ?? new KtArch2.SketchFloor();
        yield return c.Text("cấu tạo sàn (tên kiểu hoặc lớp, vd. BT:120*|VUA:30|GACH:10) <" + old.Spec + ">", old.Spec, true);
        var spec = SpecOf(c.Doc, c.R.None ? old.Spec : c.R.Text, out var err);
        if (spec == null)
        {
            c.Note("Cấu tạo không hiểu: " + err);
            yield break;
        }
        yield return c.Number("lệch MẶT TRÊN so với sàn tầng (mm)", old.Off, null, false, false, null);
        double off = c.R.None ? old.Off : c.R.Num;
        yield return c.Number("độ dốc (%, 0 = sàn phẳng)", old.Slope, null, false, false, null);
        double slope = c.R.None ? old.Slope : c.R.Num;
        var f = new KtArch2.SketchFloor { Spec = spec, Off = off, Slope = slope };
        var pts = KtArch2.Pts(pl);
        // A sloped floor needs a direction arrow from the low tail to the rising head. The second
        // prompt uses the tail as its base point.
        if (slope != 0)
        {
            yield return c.Point("mũi tên dốc: điểm THẤP (đuôi)", null, null, null);
            if (c.R.None) yield break;
            XY a0 = c.R.P;
            yield return c.Point("mũi tên dốc: điểm đi LÊN (đầu)", a0, null, null);
            if (c.R.None) yield break;
            f.Ax = a0.X;
            f.Ay = a0.Y;
            f.Bx = c.R.P.X;
            f.By = c.R.P.Y;
        }
        else
        {
            // For a flat floor the arrow is still filled in, as a 1 mm step along +X from the
            // first vertex, so the stored arrow never has zero length.
            f.Ax = pts[0][0];
            f.Ay = pts[0][1];
            f.Bx = pts[0][0] + 1;
            f.By = pts[0][1];
        }
        // The layer is ensured before the branch so that both the add path and the edit path place
        // the polyline on it.
        var ly = KtWalls.EnsureLayer(c.Doc, "KT-SANPHAC");
        // A new polyline gets its layer and data before AddEntities. An existing one is changed
        // inside EditProps so the edit passes through the editor.
        if (isNew)
        {
            pl.Layer = ly;
            KtArch2.WriteFloor(pl, f);
            c.Ed.AddEntities(new List<Entity> { pl }, "Sàn phác");
        }
        else
        {
            c.Ed.EditProps(new List<Entity> { pl }, e =>
            {
                e.Layer = ly;
                KtArch2.WriteFloor(e, f);
            }, "Sàn phác");
        }
        // The top-surface height is evaluated with f.ZAt at each boundary vertex to report the
        // lowest and highest values for a sloped floor.
        double zMin = pts.Min(q => f.ZAt(q[0], q[1]));
        double zMax = pts.Max(q => f.ZAt(q[0], q[1]));
        // The floor is read back from the polyline after writing because the Multi flag and the
        // point count come from the stored data, not from f.
        var now = KtArch2.FloorOf(pl)!;
        // The note ends one of three ways: with stored elevation points listed, with a flat floor
        // less than 300 mm off the storey floor replacing the automatic floor in the region, or
        // with nothing extra.
        c.Note("Sàn " + (slope != 0 ? "DỐC " + F3(slope) + "% (mặt trên " + F3(zMin) + " … " + F3(zMax) + " mm so với sàn tầng)" : "phác lệch " + F3(off) + " mm")
            + ", dày " + F3(f.T) + " mm — khung 3D dựng theo"
            + (now.Multi ? " (giữ " + now.Points.Count + " điểm cao độ — DIEMCAOSAN)." : Math.Abs(off) < 300 && slope == 0 ? ", thay sàn tự dựng trong vùng." : "."));
    }

    /// <summary>Điểm cao độ trên sàn phác (sàn dốc nhiều mặt).</summary>
    static IEnumerable<Ask> FloorPointsCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn sàn phác (SANPHAC)", e => KtArch2.FloorOf(e) == null ? "không phải sàn phác" : null, null, null);
        if (c.R.None) yield break;
        var pl = (LwPolyline)c.R.Ent;
        int nAdd = 0, nDel = 0;
        // The floor is re-read at the top of every pass because each edit below rewrites the
        // stored points, and f must reflect the latest list.
        while (true)
        {
            var f = KtArch2.FloorOf(pl)!;
            // Keywords X and B are offered alongside the point prompt; Enter ends the loop.
            yield return c.Point("ĐIỂM CAO ĐỘ (" + f.Points.Count + " điểm): bấm đỉnh biên / điểm trong sàn [X bỏ một điểm / B bỏ hết] (Enter = xong)", null, "X B", null);
            if (c.R.None) break;
            if (c.R.Is("B"))
            {
                // B clears every point by writing null, and nDel adds the number removed.
                if (f.Points.Count > 0)
                {
                    nDel += f.Points.Count;
                    c.Ed.EditProps(new List<Entity> { pl }, e => KtArch2.WritePoints(e, null), "Bỏ điểm cao độ sàn");
                }
            }
            else if (c.R.Is("X"))
            {
                yield return c.Point("bấm gần điểm cao độ cần bỏ", null, null, null);
                // No reply or a keyword reply to the removal prompt returns to the main prompt
                // without any change.
                if (c.R.None || c.R.Key != null) continue;
                double qx = c.R.X, qy = c.R.Y;
                // The candidate is ranked by the sum of the X and Y distances, then accepted only
                // if its straight-line distance is within 1000 mm. A click 600 mm off in X and 700
                // mm in Y gives about 922 mm and is accepted.
                var near = f.Points.OrderBy(p => Math.Abs(p[0] - qx) + Math.Abs(p[1] - qy)).FirstOrDefault();
                if (near == null || Math.Sqrt((near[0] - qx) * (near[0] - qx) + (near[1] - qy) * (near[1] - qy)) > 1000)
                {
                    c.Note("Không có điểm cao độ gần đó.");
                    continue;
                }
                // Removal compares arrays by reference, so only the chosen entry is dropped even
                // if another has the same coordinates.
                var rest = f.Points.Where(p => p != near).ToList();
                c.Ed.EditProps(new List<Entity> { pl }, e => KtArch2.WritePoints(e, rest), "Bỏ điểm cao độ sàn");
                nDel++;
            }
            else if (c.R.Key == null)
            {
                // A plain point within 1 mm in both X and Y of a boundary vertex snaps exactly
                // onto that vertex; any other point must lie inside the boundary.
                double x = c.R.X, y = c.R.Y;
                var bound = f.Bound;
                var vtx = bound.FirstOrDefault(v => Math.Abs(v[0] - x) <= 1 && Math.Abs(v[1] - y) <= 1);
                if (vtx != null)
                {
                    x = vtx[0];
                    y = vtx[1];
                }
                else if (!KtArch2.InPoly(bound, x, y))
                {
                    c.Note("Điểm nằm ngoài sàn — bấm đỉnh biên (bắt điểm cuối) hoặc điểm trong sàn.");
                    continue;
                }
                // The default is the current surface height at that spot, rounded to 0.1 mm.
                yield return c.Number("cao MẶT TRÊN tại điểm (mm so với sàn tầng)", Math.Round(f.ZAt(x, y), 1), null, false, false, null);
                if (c.R.None) continue;
                double h = c.R.Num;
                // An existing point within 1 mm in both axes is replaced rather than duplicated,
                // and the new (x, y, h) is appended.
                var pts = f.Points.Where(p => Math.Abs(p[0] - x) > 1 || Math.Abs(p[1] - y) > 1).ToList();
                pts.Add(new[] { x, y, h });
                c.Ed.EditProps(new List<Entity> { pl }, e => KtArch2.WritePoints(e, pts), "Điểm cao độ sàn");
                nAdd++;
                c.Note("Điểm (" + F3(Math.Round(x, 1)) + ", " + F3(Math.Round(y, 1)) + ") cao " + F3(h) + " mm" + (vtx != null ? " (đỉnh biên)" : "") + " — bấm tiếp, Enter = xong.");
            }
        }
        var fl = KtArch2.FloorOf(pl)!;
        // The summary appears only if something changed. A Multi floor reports its triangle count
        // from Facets; otherwise the floor has gone back to a single slope or to flat.
        if (nAdd + nDel > 0)
        {
            string how = fl.Multi
                ? "dốc NHIỀU MẶT: " + fl.Points.Count + " điểm cao độ, " + fl.Facets().Count + " mặt tam giác"
                : "về " + (fl.Slope != 0 ? "một mặt dốc" : "phẳng");
            c.Note("Sàn " + how + " — khung 3D dựng theo.");
        }
    }

    /// <summary>Lỗ thông tầng: khoét sàn từ tầng đáy lên tầng đỉnh (có thể xuyên mái).</summary>
    static IEnumerable<Ask> ShaftCmd(ScriptCtx c)
    {
        var lv = KtArch2.Levels(c.Doc);
        // A shaft runs from a base storey up to a higher one, so at least two levels are required.
        if (lv.Count < 2)
        {
            c.Note("Cần ít nhất hai tầng có vùng mặt bằng (TANG).");
            yield break;
        }
        var got = new List<LwPolyline>();
        var nw = new List<bool>();
        foreach (var ask in BoundaryInput(c, got, nw, false))
            yield return ask;
        if (got.Count == 0) yield break;
        var pl = got[0];
        bool isNew = nw[0];
        var pts = KtArch2.Pts(pl);
        // The base storey is found at the average of the boundary vertex coordinates, not by
        // testing every vertex.
        var bst = TorvoLia.Storeys.At(lv, pts.Average(q => q[0]), pts.Average(q => q[1]));
        if (bst is null)
        {
            c.Note("Biên lỗ phải nằm trong vùng mặt bằng một tầng (tầng đáy).");
            yield break;
        }
        var old = KtArch2.ShaftOf(pl);
        // The top defaults to the previous shaft's top, or to the last entry in the level list.
        string top = old != null ? old.Top : lv.Last().Name;
        yield return c.Text("lỗ từ " + bst.Name + " lên tới tầng <" + top + ">", top, true);
        string topName = c.R.None ? top : (c.R.Text ?? "").Trim();
        // The top name is matched case-insensitively under the current culture. An unknown name,
        // or a storey not above the base, stops the command.
        var tst = lv.FirstOrDefault(t => string.Equals(t.Name, topName, StringComparison.CurrentCultureIgnoreCase));
        if (tst is null || tst.Elev <= bst.Elev)
        {
            c.Note("Tầng đỉnh phải ở trên " + bst.Name + ".");
            yield break;
        }
        bool roof = false;
        // The roof option is offered only when the top is the very last level object; otherwise
        // roof stays false.
        if (ReferenceEquals(tst, lv.Last()))
        {
            yield return c.Key("xuyên qua mái [C có / K không] <K>", "C K", old != null && old.Roof ? "C" : "K");
            roof = c.R.Is("C");
        }
        var s = new KtArch2.Shaft { Base = bst.Name, Top = tst.Name, Roof = roof };
        var ly = KtWalls.EnsureLayer(c.Doc, "KT-LOTHONG");
        if (isNew)
        {
            pl.Layer = ly;
            KtArch2.WriteShaft(pl, s);
            c.Ed.AddEntities(new List<Entity> { pl }, "Lỗ thông tầng");
        }
        else
        {
            c.Ed.EditProps(new List<Entity> { pl }, e =>
            {
                e.Layer = ly;
                KtArch2.WriteShaft(e, s);
            }, "Lỗ thông tầng");
        }
        // The storeys counted are those above the base up to and including the top. With levels at
        // 0, 3000, 6000 and 9000, base 0 and top 6000 give 2.
        int floors = lv.Count(t => t.Elev > bst.Elev && t.Elev <= tst.Elev);
        c.Note("Lỗ thông tầng " + bst.Name + " → " + tst.Name + (roof ? " + mái" : "") + ": khoét sàn " + floors + " tầng, ký hiệu tự sinh trên mặt bằng các tầng.");
    }

    /// <summary>Mặt phẳng tham chiếu (lớp không in) để căn / khóa cấu kiện.</summary>
    static IEnumerable<Ask> RefPlaneCmd(ScriptCtx c)
    {
        yield return c.Point("điểm đầu mặt phẳng tham chiếu", null, null, null);
        if (c.R.None) yield break;
        XY a = c.R.P;
        yield return c.Point("điểm cuối", a, null, null);
        if (c.R.None) yield break;
        XY b = c.R.P;
        // Two points whose X and Y distances sum to less than 1e-6 define no plane, so the command
        // ends without a message.
        if (Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) < 1e-6) yield break;
        // The default name counts only original planes, not their copies. With two planes already
        // present the default is MP3.
        int n = c.Doc.Entities.Count(e => KtArch2.IsRef(e) && !KtArch2.IsRefCopy(e)) + 1;
        string def = "MP" + n;
        yield return c.Text("tên <" + def + ">", def, true);
        string name = string.IsNullOrWhiteSpace(c.R.Text) ? def : c.R.Text.Trim();
        var rl = KtArch2.MakeRef(c.Doc, a, b, name);
        c.Ed.AddEntities(new List<Entity> { rl }, "Mặt phẳng tham chiếu");
        // Copies created on other storeys point back to the new plane through the LORLEFEN_REFCOPY
        // handle.
        int copies = c.Doc.Entities.Count(e => KtArch2.IsRefCopy(e) && Kx.Handle(e, "LORLEFEN_REFCOPY") == rl.Handle);
        c.Note("Mặt phẳng tham chiếu \"" + name + "\" (lớp KT-MPTC, không in)"
            + (copies > 0 ? " + bản ở " + copies + " tầng khác (sửa / dời / xóa một bản → cả bộ theo)" : "")
            + " — CANKHOA / KHOAKT căn + khóa cấu kiện vào được.");
    }

    /// <summary>
    /// Registers the array-edit command and the close command that ends editing of an array source.
    /// </summary>
    static void RegArrayEdit()
    {
        Reg("ARRAYEDIT", "SỬA MẢNG LIÊN KẾT", "ARRAYEDIT SUAMANG", ArrayEditCmd);
        Reg("ARRAYCLOSE", "ĐÓNG SỬA NGUỒN MẢNG", "ARRAYCLOSE", BCloseCmd);
    }

    /// <summary>Sửa mảng liên kết: nguồn, hàng / cột, số ô, góc điền, xoay, phá.</summary>
    static IEnumerable<Ask> ArrayEditCmd(ScriptCtx c)
    {
        // Refuses to start while a block or array source edit is open, since this command can
        // itself open one.
        if (c.Ed.BlockEdit != null)
        {
            c.Note("Đang sửa block / nguồn mảng — ARRAYCLOSE (BCLOSE) trước");
            yield break;
        }
        yield return c.Pick("chọn mảng liên kết", e => AssocArray.Of(e) == null ? "không phải mảng liên kết (tạo bằng ARRAY với AS = Có)" : null, null, null);
        // Only an Insert qualifies; the pattern match also binds it to arr.
        if (c.R.None || c.R.Ent is not Insert arr) yield break;
        int nEdit = 0;
        while (true)
        {
            // The array state is re-read on each pass because AssocArray.Edit changes it. The loop
            // ends if the array is gone or no longer belongs to this document.
            var s = AssocArray.Of(arr);
            if (s == null || arr.Document != c.Doc) yield break;
            // Rectangular and non-rectangular arrays offer different option sets.
            if (s.Rect)
                yield return c.Key("MẢNG " + s.Describe() + " [S nguồn / R hàng / COL cột / PH phá ra đối tượng / X thoát] <X>", "S R COL PH X", "X");
            else
                yield return c.Key("MẢNG " + s.Describe() + " [S nguồn / I số ô / F góc điền / ROT xoay theo / PH phá ra đối tượng / X thoát] <X>", "S I F ROT PH X", "X");
            if (c.R.None || c.R.Is("X")) break;
            // Changes go into the copy n so that s keeps the current values as prompt defaults.
            // The whole of n is passed to AssocArray.Edit in one call.
            var n = s.Copy();
            if (c.R.Is("S"))
            {
                var src = AssocArray.SourceOf(arr);
                if (src == null)
                {
                    c.Note("Mảng hỏng: không thấy block nguồn");
                    yield break;
                }
                var ctl = c.C;
                var ed = c.Ed;
                // Entering block edit and switching to the BEDIT space are deferred through
                // c.Later, using the editor and control captured just above.
                c.Later(() =>
                {
                    ed.BeginBlockEdit(src);
                    ctl.RequestSpace("BEDIT");
                });
                c.Note("Sửa NGUỒN mảng (" + src.Entities.Count() + " đối tượng) — mọi ô đổi theo; ARRAYCLOSE để lưu hoặc bỏ");
                yield break;
            }
            if (c.R.Is("PH"))
            {
                c.Note(AssocArray.ExplodeAll(c.Ed, arr));
                yield break;
            }
            if (c.R.Is("R"))
            {
                yield return c.Number("số hàng", s.Rows, null, false, false, null);
                // Counts are rounded to whole numbers, so 3.6 becomes 4.
                if (!c.R.None) n.Rows = (int)Math.Round(c.R.Num);
                yield return c.Number("khoảng hàng", s.DH, null, false, false, null);
                if (!c.R.None) n.DH = c.R.Num;
            }
            else if (c.R.Is("COL"))
            {
                yield return c.Number("số cột", s.Cols, null, false, false, null);
                if (!c.R.None) n.Cols = (int)Math.Round(c.R.Num);
                yield return c.Number("khoảng cột", s.DC, null, false, false, null);
                if (!c.R.None) n.DC = c.R.Num;
            }
            else if (c.R.Is("I"))
            {
                yield return c.Number("số ô", s.N, null, false, false, null);
                if (!c.R.None) n.N = (int)Math.Round(c.R.Num);
            }
            else if (c.R.Is("F"))
            {
                yield return c.Number("góc điền (độ; 360 = cả vòng, âm = thuận kim)", s.Fill, null, false, false, null);
                if (!c.R.None) n.Fill = c.R.Num;
            }
            else if (c.R.Is("ROT"))
            {
                // ROT flips the current setting without a prompt.
                n.Rot = !s.Rot;
            }
            // Edit returns an error text or null, and nEdit counts only successful edits. The S
            // and PH options leave the command before this point.
            var err = AssocArray.Edit(c.Ed, arr, n);
            if (err != null) c.Note(err);
            else nEdit++;
        }
        if (nEdit > 0)
            c.Note("Đã sửa mảng " + nEdit + " lần — " + AssocArray.Of(arr)?.Describe());
    }

    /// <summary>
    /// Registers the assistant, account, drawing-check and raster-trace commands. The two
    /// drawing-check entries differ only in the flag passed to DrawCheckCmd.
    /// </summary>
    static void RegAssist()
    {
        Reg("TROLY", "TRỢ LÝ LỆNH BẰNG LỜI", "TROLY", AssistCmd);
        Reg("TROLYAI", "TRỢ LÝ GALLEBEX", "TROLYAI AI GALLEBEX", c => AssistCmd(c, true));
        Reg("TROLYKEY", "TÀI KHOẢN GALLEBEX", "TROLYKEY CLAUDEKEY TROLYLOGIN CLAUDELOGIN DANGNHAPAI", GallebexKeyCmd);
        Reg("SOATBV", "SOÁT LỖI BẢN VẼ", "SOATBV SOATLOI KTBV", c => DrawCheckCmd(c, false));
        Reg("-SOATBV", "SOÁT LỖI BẢN VẼ (DÒNG LỆNH)", "-SOATBV", c => DrawCheckCmd(c, true));
        Reg("VECTOANH", "VECTOR HÓA ẢNH QUÉT / PDF QUÉT", "VECTOANH ANHDWG RASTER2DWG", TraceCmd);
    }

    static IEnumerable<Ask> AssistCmd(ScriptCtx c) => AssistCmd(c, false);

    /// <summary>Trợ lý lệnh bằng lời: bảng lệnh nếu UI có, không thì hỏi trên dòng lệnh.</summary>
    static IEnumerable<Ask> AssistCmd(ScriptCtx c, bool gallebex)
    {
        // When a UI hook is set and reports that it handled the request, no command-line prompt is
        // shown.
        if (AssistUiHook != null && AssistUiHook(gallebex)) yield break;
        yield return c.Text(gallebex ? "hỏi Gallebex — bạn muốn làm gì?" : "bạn muốn làm gì? (vd. vẽ tròn bán kính 500 tại 0,0 — gõ \"giúp\" xem ví dụ)", "", true);
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        string text = c.R.Text.Trim();
        // Gallebex is tried only when asked for; if it cannot be used, the rule set handles the text
        // instead.
        if (gallebex && AskGallebex(c, text)) yield break;
        // The note appears only when Gallebex was requested but is not Ready. If Ready is true but
        // GallebexHook is null, the text goes to the rule set without a note.
        if (gallebex && !AssistantGallebex.Ready)
            c.Note("Chưa đăng nhập tài khoản Gallebex / chưa có khóa API (Trợ lý ▸ Tài khoản Gallebex…) — dùng bộ luật.");
        // The rule set's own prompts are relayed through this iterator.
        foreach (var ask in AssistRun(c, text, true))
            yield return ask;
    }

    /// <summary>Câu hỏi Gallebex (bản KT) — nếu có khóa API thì hỏi thẳng; trả false để rơi về bộ luật.</summary>
    static bool AskGallebex(ScriptCtx c, string text)
    {
        // Returns false with no side effects when the hook or readiness is missing. Otherwise it
        // posts a note, passes the text and the editor context to the hook, and returns true right
        // after that call.
        if (GallebexHook == null || !AssistantGallebex.Ready) return false;
        // The note mentions the command-line route only when Via is "cli".
        c.Note("Đang hỏi Gallebex" + (AssistantGallebex.Via == "cli" ? " (qua Gallebex Code)" : "") + ": \"" + text + "\"…");
        GallebexHook(text, AssistantGallebex.Context(c.Ed));
        return true;
    }
}
