/*
 * Builds the quantity take-off commands for plaster and paint finishes. Each command is an
 * iterator that yields prompts (Ask) and reads the reply from c.R after each resume. Rooms receive
 * a KT_ROOMFIN record (and optionally KT_ROOMSTOREY), and storey exterior outlines are LwPolylines
 * tagged KT_EXTFIN. KlSummary gathers these records and other quantity data into an Insert table
 * tagged KT_SUMTABLE, which it can later rebuild in place. KlAudit lists the items that still lack
 * data. Geometry and area calculations are delegated to KtKl, and edits are grouped through c.Ed
 * Begin/End so that one command step can be reverted as a unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// Assigns room finishes from the form values in three modes: T tags every labelled room
    /// (optionally filtered by storey), C tags rooms picked one at a time, and X removes the finish
    /// and storey records from one picked room. A null form result means the dialog was cancelled.
    /// </summary>
    private static IEnumerable<Ask> KlRoomFin(ScriptCtx c)
    {
        SimpleForm.Values d = SimpleForm.Ask("Trát / sơn bả trong nhà theo phòng (TSON)", "ktkl_roomfin", new SimpleForm.Field[]
        {
            SimpleForm.Field.Num("height", "Chiều cao trát tường từ sàn (mm)", 3300d, null),
            SimpleForm.Field.Text("plaster", "Vữa trát (ghi vào bảng)", "VUA XM M75 DAY 15", null),
            SimpleForm.Field.Num("thick", "Chiều dày vữa trát (mm)", 15d, null),
            SimpleForm.Field.Text("paint", "Sơn bả (ghi vào bảng)", "BA 2 LOP + SON NUOC 3 LOP", null),
            SimpleForm.Field.Pick("pwall", "Trát tường", 0, new[] { "Có", "Không" }),
            SimpleForm.Field.Pick("swall", "Sơn bả tường (trừ phần ốp gạch của OPLEN)", 0, new[] { "Có", "Không" }),
            SimpleForm.Field.Pick("pceil", "Trát trần (bỏ chọn khi phòng có trần giả)", 0, new[] { "Có", "Không" }),
            SimpleForm.Field.Pick("sceil", "Sơn bả trần", 0, new[] { "Có", "Không" }),
            SimpleForm.Field.Text("storey", "Tên tầng: lọc khi gán Tất cả / ghi cho phòng chưa có nhãn", "", null),
            SimpleForm.Field.Num("dh", "Cao cửa đi khi cửa chưa có thông số (mm)", 2200d, null),
            SimpleForm.Field.Num("sill", "Cao bệ cửa sổ khi chưa có thông số (mm)", 900d, null),
            SimpleForm.Field.Num("wh", "Cao cửa sổ khi chưa có thông số (mm)", 1400d, null)
        }, "Trừ ô cửa trên biên phòng, cộng má cửa = 1/2 dày tường. THKL để lập bảng.", "Gán");
        if (d == null)
            yield break;

        // Packs the four yes/no picks into bits, where index 0 ("Có") sets the bit: 1 is wall
        // plaster, 2 is wall paint, 4 is ceiling plaster and 8 is ceiling paint. For example,
        // Có/Không/Có/Có gives 1|4|8 = 13.
        short flags = (short)((d.I("pwall") == 0 ? 1 : 0) | (d.I("swall") == 0 ? 2 : 0) | (d.I("pceil") == 0 ? 4 : 0) | (d.I("sceil") == 0 ? 8 : 0));
        // The storey name is upper-cased here and compared upper-cased later, so the match ignores
        // case. An empty string disables the filter in mode T and skips writing KT_ROOMSTOREY in
        // mode C.
        string storey = (d.S("storey") ?? "").Trim().ToUpperInvariant();
        string plaster = d.S("plaster");
        string paint = d.S("paint");
        double height = d.N("height", 3300d);
        double thick = d.N("thick", 15d);
        double dh = d.N("dh", 2200d);
        double sill = d.N("sill", 900d);
        double wh = d.N("wh", 1400d);

        // After this yield resumes, c.R holds the key reply. T is the default answer.
        yield return c.Key("gán trát / sơn cho [T = tất cả phòng có nhãn / C = chọn từng phòng / X = xóa của một phòng]", "T C X", "T");
        KtKl.Ctx f = new KtKl.Ctx(c.Doc);

        // Mode C loops until the pick iterator ends without calling back. A callback that delivers
        // a null entity only restarts the loop.
        if (c.R.Is("C"))
        {
            while (true)
            {
                Entity picked = null;
                bool any = false;
                foreach (Ask k in KtPickRoom(c, "TRÁT / SƠN", (ent, px, py) => { picked = ent; any = true; }))
                    yield return k;
                if (!any)
                    break;
                if (picked == null)
                    continue;

                // err is captured by the lambda so that the first failure from RoomFinPut can be
                // inspected after the edit group closes. The storey tag is written only when the
                // finish was accepted.
                string err = null;
                c.Ed.Begin("Trát / sơn phòng");
                try
                {
                    c.Ed.EditProps(new[] { picked }, e =>
                    {
                        err = KtKl.RoomFinPut(e, plaster, paint, height, thick, flags, dh, sill, wh);
                        if (err == null && storey != "")
                            Kx.Set(e, "KT_ROOMSTOREY", new object[] { storey });
                    }, "Trát / sơn phòng");
                }
                finally
                {
                    // End sits in finally so the group is closed even if EditProps throws. An
                    // error is handled only after the group is closed, so that Undo acts on the
                    // whole group.
                    c.Ed.End();
                }

                if (err != null)
                {
                    c.Ed.Undo();
                    c.Note("TSON: " + err);
                }
                else
                {
                    // The context is rebuilt after the edit so RoomFinValues reads the record just
                    // written, not the state captured before it. From the message, v[0] is wall
                    // plaster, v[1] wall paint, v[2]/v[3] ceiling plaster/paint, v[4] door reveals
                    // and v[5] the number of openings. The ceiling figure shows the larger of v[2]
                    // and v[3].
                    f = new KtKl.Ctx(c.Doc);
                    double[] v = KtKl.RoomFinValues(f, picked, KtKl.DoorList(f));
                    c.Note("Trát tường " + KtKl.Num(v[0], 2) + " m2 (gồm má cửa " + KtKl.Num(v[4], 2) + "), sơn tường " + KtKl.Num(v[1], 2) + " m2, trần " + KtKl.Num(Math.Max(v[2], v[3]), 2) + " m2; trừ " + ((int)v[5]).ToString() + " ô cửa.");
                }
            }
        }
        else if (c.R.Is("X"))
        {
            // Mode X handles a single room with no loop. Cancelling, or a callback without an
            // entity, ends the command with nothing changed.
            Entity picked = null;
            bool any = false;
            foreach (Ask m in KtPickRoom(c, "XÓA TRÁT / SƠN", (ent, px, py) => { picked = ent; any = true; }))
                yield return m;
            if (!any || picked == null)
                yield break;
            c.Ed.EditProps(new[] { picked }, e =>
            {
                Kx.Remove(e, "KT_ROOMFIN");
                Kx.Remove(e, "KT_ROOMSTOREY");
            }, "Bỏ trát / sơn phòng");
            c.Note("Đã bỏ trát / sơn của phòng.");
        }
        else
        {
            // Both sides are upper-cased, so a room labelled "Tang 1" matches an entered "TANG 1".
            // An empty storey keeps every room.
            List<KtKl.Room> rooms = KtKl.Rooms(f).Where(r => storey == "" || r.Storey.ToUpperInvariant() == storey).ToList();
            if (rooms.Count == 0)
            {
                c.Note("Chưa có NHÃN PHÒNG (PHONG) nào đúng tên tầng đã nhập. Chưa đặt nhãn phòng thì chọn mục C rồi bấm vào từng phòng.");
                yield break;
            }

            // All rooms are edited in one EditProps call. Only the first error message is kept,
            // and any error reverts the whole batch, so it is never partly applied.
            string bad = null;
            c.Ed.EditProps(rooms.Select(r => r.Bound).ToList(), e =>
            {
                string t = KtKl.RoomFinPut(e, plaster, paint, height, thick, flags, dh, sill, wh);
                if (t != null && bad == null)
                    bad = t;
            }, "Trát / sơn phòng");

            if (bad != null)
            {
                c.Ed.Undo();
                c.Note("TSON: " + bad);
            }
            else
            {
                // Totals cover only the first four values (wall plaster, wall paint, ceiling
                // plaster, ceiling paint). The door list is built once and shared by every room.
                f = new KtKl.Ctx(c.Doc);
                List<KtKl.Door> doors = KtKl.DoorList(f);
                double[] sum = new double[4];
                foreach (KtKl.Room o in rooms)
                {
                    double[] v = KtKl.RoomFinValues(f, o.Bound, doors);
                    for (int q = 0; q < 4; q++)
                        sum[q] += v[q];
                }
                c.Note("Đã gán " + rooms.Count.ToString() + " phòng: trát tường " + KtKl.Num(sum[0], 2) + " m2, sơn tường " + KtKl.Num(sum[1], 2) + " m2, trát trần " + KtKl.Num(sum[2], 2) + " m2, sơn trần " + KtKl.Num(sum[3], 2) + " m2. THKL để lập bảng.");
            }
        }
    }

    /// <summary>
    /// Lets the user toggle individual edges of the given exterior outlines between finished and
    /// skipped, then reports the totals. The loop ends on Enter or when a click hits no edge.
    /// </summary>
    private static IEnumerable<Ask> KlExtEdit(ScriptCtx c, List<Entity> outlines)
    {
        c.Note("XANH = có trát / sơn, ĐỎ = bỏ qua (giáp nhà bên, khe lún...).");
        while (true)
        {
            // Marks are recomputed on every pass, so the preview reflects the toggle made on the
            // previous pass.
            List<Tuple<double[], bool>> marks = KtKl.ExtMarks(outlines);
            Ask ask = c.Point("bấm gần cạnh cần đổi trạng thái (cạnh đang hiện = cạnh BỎ QUA; Enter để xong)", null, null, null);
            // The rubber-band preview draws only the marks whose flag is true, which the prompt
            // text describes as the skipped edges.
            ask.Rubber = (x, y) => marks
                .Where(m => m.Item2)
                .Select(m => Seg.Line(m.Item1[0], m.Item1[1], m.Item1[2], m.Item1[3]))
                .ToList();
            yield return ask;
            if (c.R.None)
                break;
            Tuple<Entity, List<double[]>> hit = KtKl.ExtToggle(outlines, c.R.X, c.R.Y);
            if (hit == null)
                break;
            List<double[]> mids = hit.Item2;
            // ExtToggle returns the outline that was hit and its new list of edge midpoints.
            // ExtSetMids writes that list back inside a named edit.
            c.Ed.EditProps(new[] { hit.Item1 }, e => KtKl.ExtSetMids(e, mids), "Cạnh không trát");
        }

        List<KtKl.Door> doors = KtKl.DoorList(new KtKl.Ctx(c.Doc));
        double[] sum = new double[3];
        // Outlines that no longer belong to a document are left out of the totals. Index 2 is the
        // reveal area, which is already counted within the plaster and paint figures according to
        // the message.
        foreach (Entity p in outlines.Where(e => e.Document != null))
        {
            double[] v = KtKl.ExtValues(p, doors);
            sum[0] += v[0];
            sum[1] += v[1];
            sum[2] += v[2];
        }
        c.Note("Mặt ngoài: trát " + KtKl.Num(sum[0], 2) + " m2, sơn " + KtKl.Num(sum[1], 2) + " m2 (gồm má cửa " + KtKl.Num(sum[2], 2) + " m2). THKL để lập bảng.");
    }

    /// <summary>
    /// Creates exterior finish outlines for one storey from walls, columns and room bounds, found
    /// either inside a swept window or from a selection, then hands off to edge editing. Choosing S
    /// goes straight to editing the existing KT_EXTFIN outlines.
    /// </summary>
    private static IEnumerable<Ask> KlExt(ScriptCtx c)
    {
        yield return c.Key("mặt ngoài [T = tạo biên tầng mới / S = sửa cạnh không trát]", "T S", "T");

        if (c.R.Is("S"))
        {
            List<Entity> existing = c.Doc.Entities.OfType<LwPolyline>().Where(e => Kx.Has(e, "KT_EXTFIN")).Cast<Entity>().ToList();
            if (existing.Count == 0)
            {
                c.Note("Chưa có biên ngoài nào (TNGOAI → Tạo).");
                yield break;
            }
            foreach (Ask j in KlExtEdit(c, existing))
                yield return j;
            yield break;
        }

        SimpleForm.Values v = SimpleForm.Ask("Trát / sơn mặt ngoài của một tầng (TNGOAI)", "ktkl_extfin", new SimpleForm.Field[]
        {
            SimpleForm.Field.Text("storey", "Tên tầng (giống tên tầng của phòng / tường)", "TANG 1", null),
            SimpleForm.Field.Num("height", "Chiều cao mặt ngoài của tầng (mm)", 3600d, null),
            SimpleForm.Field.Num("base", "Bắt đầu từ cao độ so với chân tường (mm)", 0d, null),
            SimpleForm.Field.Text("plaster", "Vữa trát ngoài", "VUA XM M75 DAY 20", null),
            SimpleForm.Field.Num("thick", "Chiều dày vữa (mm)", 20d, null),
            SimpleForm.Field.Text("paint", "Sơn ngoài", "BA + SON NGOAI THAT 3 LOP", null),
            SimpleForm.Field.Pick("ptog", "Trát", 0, new[] { "Có", "Không" }),
            SimpleForm.Field.Pick("stog", "Sơn", 0, new[] { "Có", "Không" })
        }, "Bấm hai góc quanh MẶT BẰNG của tầng: tường, cột, cửa, biên phòng trong vùng được tự lấy. Cao cửa chưa có thông số: theo mục Trát - sơn phòng (TSON).", "Tạo");
        if (v == null)
            yield break;

        // Reuses the door and window defaults remembered by the TSON form (keys "ktkl_roomfin_dh"
        // and so on). Commas are turned into dots before parsing with KlCI. A missing or
        // unparsable value falls back to the same defaults as TSON, so 2200, 900 and 1400 mm.
        Func<string, double, double> roomFinMem = (key, fallback) =>
        {
            if (!double.TryParse((TorvoLia.UiMem.Get("ktkl_roomfin_" + key) ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float, KlCI, out double z))
                return fallback;
            return z;
        };
        double dh = roomFinMem("dh", 2200d);
        double sill = roomFinMem("sill", 900d);
        double wh = roomFinMem("wh", 1400d);
        // Only two bits are used here: 1 is plaster and 2 is paint. Both set gives 3.
        short flags = (short)((v.I("ptog") == 0 ? 1 : 0) | (v.I("stog") == 0 ? 2 : 0));

        yield return c.Point("góc thứ nhất vùng MẶT BẰNG của tầng (tự lấy tường, cột, cửa, biên phòng trong vùng) [C = chọn đối tượng]", null, "C", null);
        if (c.R.None)
            yield break;

        KtKl.Ctx kc = new KtKl.Ctx(c.Doc);
        Tuple<List<Entity>, List<Entity>, List<Entity>> found;
        // Answering C switches from a window sweep to an explicit selection. ExtCollect then
        // receives a null box and the selection, instead of a box and a null selection.
        if (c.R.Is("C"))
        {
            yield return c.Select("chọn tường và cột của tầng rồi Enter");
            if (c.R.Sel == null || c.R.Sel.Count == 0)
                yield break;
            found = KtKl.ExtCollect(kc, null, c.R.Sel);
        }
        else
        {
            double x0 = c.R.X;
            double y0 = c.R.Y;
            Ask corner = c.Point("góc đối diện", new XY(x0, y0), null, null);
            // Draws the rectangle from the first corner to the cursor while the opposite corner is
            // being picked.
            corner.Rubber = (x, y) => new List<Seg>
            {
                Seg.Line(x0, y0, x, y0),
                Seg.Line(x, y0, x, y),
                Seg.Line(x, y, x0, y),
                Seg.Line(x0, y, x0, y0)
            };
            yield return corner;
            if (c.R.None)
                yield break;
            // The box is normalised to min/max order, so corners picked right-to-left behave the
            // same. For example, (10,50) then (0,20) gives [0,20,10,50].
            found = KtKl.ExtCollect(kc, new[] { Math.Min(x0, c.R.X), Math.Min(y0, c.R.Y), Math.Max(x0, c.R.X), Math.Max(y0, c.R.Y) }, null);
        }

        // Item1 holds the walls, Item2 the columns and Item3 the room bounds. Without walls there
        // is nothing to build, so the command ends.
        if (found.Item1.Count == 0)
        {
            c.Note("Không có tường KT nào trong vùng chọn. Tường phải là vùng / polyline trên layer KT-TUONG (vẽ bằng lệnh TUONG), và nằm trong khung đã quét.");
            yield break;
        }
        c.Note("Nhận: " + found.Item1.Count.ToString() + " tường, " + found.Item2.Count.ToString() + " cột, " + found.Item3.Count.ToString() + " biên phòng.");

        List<Entity> replaced = new List<Entity>();
        List<LwPolyline> made;
        try
        {
            // The box is the union of the wall extents. Walls whose EntBox is null do not enlarge
            // it.
            double[] box = null;
            foreach (Entity w in found.Item1)
            {
                double[] p = KtKl.EntBox(w);
                if (p != null)
                    box = box == null ? p : new[] { Math.Min(box[0], p[0]), Math.Min(box[1], p[1]), Math.Max(box[2], p[2]), Math.Max(box[3], p[3]) };
            }
            // Existing outlines are marked for replacement only if they overlap the wall extent
            // and ExtBad accepts them. They are passed to ExtMake and later deleted in the same
            // edit group as the new outlines.
            foreach (LwPolyline r in c.Doc.Entities.OfType<LwPolyline>().Where(e => Kx.Has(e, "KT_EXTFIN")))
            {
                if (box != null && KtKl.BoxHit(box, KtKl.EntBox(r)) && KtKl.ExtBad(kc, r))
                    replaced.Add(r);
            }
            // All computation happens before Begin, so a KtQty.Fail leaves the drawing untouched
            // and only posts its message.
            made = KtKl.ExtMake(kc, found.Item1, found.Item2, found.Item3, (v.S("storey") ?? "").Trim().ToUpperInvariant(), v.S("plaster"), v.S("paint"), v.N("height", 3600d), v.N("base", 0d), v.N("thick", 20d), flags, dh, sill, wh, replaced);
        }
        catch (KtQty.Fail ex)
        {
            c.Note("TNGOAI: " + ex.Message);
            yield break;
        }

        // Deletion of the replaced outlines and addition of the new ones share one edit group, so
        // a single undo restores the old outlines.
        c.Ed.Begin("Biên ngoài TNGOAI");
        try
        {
            if (replaced.Count > 0)
                c.Ed.Delete(replaced);
            c.Ed.AddEntities(made.Cast<Entity>().ToList(), "Biên ngoài");
        }
        finally
        {
            c.Ed.End();
        }
        c.Note("Đã tạo " + made.Count.ToString() + " biên ngoài trên layer KT-BIEN-NGOAI (không in).");
        foreach (Ask t in KlExtEdit(c, made.Cast<Entity>().ToList()))
            yield return t;
    }

    /// <summary>
    /// Places a new quantity summary table, or rebuilds an existing one in place. The KT_SUMTABLE
    /// record stores "v1", the text height, the scope name and optionally two XYZ corners of the
    /// scope box.
    /// </summary>
    private static IEnumerable<Ask> KlSummary(ScriptCtx c)
    {
        List<Insert> tables = c.Doc.Entities.OfType<Insert>().Where(i => Kx.Has(i, "KT_SUMTABLE")).ToList();
        Insert old = null;
        double[] box = null;
        string name = "";
        bool ok = false;

        if (tables.Count > 0)
        {
            yield return c.Key("đã có bảng tổng hợp [C = cập nhật một bảng có sẵn / M = mới]", "C M", "C");
            // Any answer other than M means update. With exactly one table, that table is used
            // without asking.
            if (!c.R.Is("M"))
            {
                if (tables.Count > 1)
                {
                    yield return c.Pick("chọn bảng tổng hợp cần cập nhật", e =>
                    {
                        if (!(e is Insert) || !Kx.Has(e, "KT_SUMTABLE"))
                            return "Chọn bảng tổng hợp khối lượng.";
                        return null;
                    }, null, null);
                    old = c.R.Ent as Insert;
                }
                else
                {
                    old = tables[0];
                }

                if (old == null || !Kx.Has(old, "KT_SUMTABLE"))
                {
                    c.Note("Chưa chọn bảng tổng hợp khối lượng.");
                    yield break;
                }
                if (KtQty.Locked(old))
                {
                    c.Note("Layer bảng bị khóa.");
                    yield break;
                }

                // The scope box is restored only when exactly two XYZ corners are stored.
                // Otherwise it stays null and the summary covers the whole drawing.
                List<XYZ> corners = Kx.Get(old, "KT_SUMTABLE").Records.Select(r => r.RawValue).OfType<XYZ>().ToList();
                if (corners.Count == 2)
                    box = new[] { corners[0].X, corners[0].Y, corners[1].X, corners[1].Y };
                List<string> texts = Kx.Values(old, "KT_SUMTABLE").OfType<string>().ToList();
                // texts[0] is the "v1" marker, so the scope name is the second string.
                name = texts.Count > 1 ? texts[1] : "";
                ok = true;
            }
        }

        // Reached when there is no table yet or M was chosen. KlScopeAsk reports the box, the name
        // and whether a scope was accepted.
        if (!ok)
        {
            foreach (Ask m in KlScopeAsk(c, (b, n, k) => { box = b; name = n; ok = k; }))
                yield return m;
        }
        if (!ok)
        {
            c.Note("Chưa chọn phạm vi.");
            yield break;
        }

        double px, py, h;
        if (old == null)
        {
            yield return c.Point("điểm đặt bảng tổng hợp khối lượng", null, null, null);
            if (c.R.None)
                yield break;
            px = c.R.X;
            py = c.R.Y;
            // The default text height is 2.5 times the drawing scale; for example, a scale of 100
            // gives 250. A cancelled or non-positive answer keeps that default.
            double h0 = KtDims.Scale(c.Doc) * 2.5;
            yield return c.Number("chiều cao chữ bảng trong model mm", h0, null, false, false, null);
            h = !c.R.None && c.R.Num > 0d ? c.R.Num : h0;
        }
        else
        {
            px = old.InsertPoint.X;
            py = old.InsertPoint.Y;
            List<double> nums = Kx.Values(old, "KT_SUMTABLE").OfType<double>().ToList();
            // An update reuses the stored height, falling back to the scale default if it is
            // missing or not positive.
            h = nums.Count > 0 && nums[0] > 0d ? nums[0] : KtDims.Scale(c.Doc) * 2.5;
        }

        List<string[]> cells;
        KtKl.Ctx kc;
        c.Ed.Begin("Bảng tổng hợp khối lượng");
        try
        {
            // Duplicate plans are checked only when the scope is the whole drawing, that is, when
            // box is null.
            AdoptCopiesRun(c.Ed);
            kc = new KtKl.Ctx(c.Doc) { Box = box };
            if (box == null)
            {
                kc.Dups = KtKl.DuplicatePlans(kc);
                string s = KtKl.DupsNote(kc.Dups);
                if (s != null)
                    c.Note(s);
            }
            foreach (Ask t in KlDoorsAsk(c, kc))
                yield return t;
            // The context is rebuilt after KlDoorsAsk so the summary reads the document as it
            // stands after those prompts. The duplicate list found earlier is carried over.
            kc = new KtKl.Ctx(c.Doc) { Box = box, Dups = kc.Dups };

            Tuple<List<KtKl.Acc>, int> data;
            try
            {
                // An early yield break here still runs the finally block below, so the edit group
                // is always closed.
                data = KtKl.SummaryData(kc);
            }
            catch (KtQty.Fail ex)
            {
                c.Note(ex.Message);
                yield break;
            }

            cells = KtKl.SummaryCells(data.Item1);
            if (cells.Count == 0)
            {
                c.Note("Phạm vi đã chọn chưa có dữ liệu: GCAO (tường, cửa), TSON, TNGOAI, LSAN, TRAN, OPLEN.");
                yield break;
            }
            // Item2 counts the entries that could not be computed. A non-zero count changes the
            // table title to mark it as incomplete.
            if (data.Item2 > 0)
                c.Note("CẢNH BÁO: " + data.Item2.ToString() + " mục không tính được - chạy SKL / KLT để xem lỗi.");

            Insert table = KtTables.Make(c.Ed, KlTitle(data.Item2 > 0 ? "BẢNG TỔNG HỢP KHỐI LƯỢNG (CHƯA ĐỦ - CÒN MỤC LỖI)" : "BẢNG TỔNG HỢP KHỐI LƯỢNG", name), KtKl.SummaryHeaders, cells, px, py, h, KtKl.SummaryWidths, "KT_SUMTABLE", null);
            List<object> tag = new List<object> { "v1", h, name };
            if (box != null)
            {
                tag.Add(new XYZ(box[0], box[1], 0d));
                tag.Add(new XYZ(box[2], box[3], 0d));
            }
            Kx.Set(table, "KT_SUMTABLE", tag.ToArray());
            // The new table inherits the old table's layer, and the old table is deleted within
            // the same edit group.
            if (old != null)
                table.Layer = old.Layer;
            c.Ed.AddEntities(new List<Entity> { table }, "Bảng tổng hợp");
            if (old != null)
                c.Ed.Delete(new[] { old });
        }
        finally
        {
            c.Ed.End();
        }

        c.Note("Đã " + (old != null ? "cập nhật" : "đặt") + " bảng tổng hợp khối lượng (" + cells.Count.ToString() + " dòng).");
        // The audit reuses the summary context, so it covers the same scope.
        foreach (KtKl.Issue y in KtKl.Audit(kc))
            c.Note("CÒN THIẾU: " + KtKl.IssueLine(y));

        // The CSV export is offered only when a UI is available. A write failure is reported as a
        // note instead of ending the command with an exception.
        if (!Dlg.HasUi)
            yield break;
        yield return c.Key("xuất thêm CSV? [C = có / K = không]", "C K", "K");
        if (!c.R.Is("C"))
            yield break;

        FilePick pick = new FilePick
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = "Tong_hop_khoi_luong.csv",
            Title = TorvoLia.Brand.Title("Lưu CSV tổng hợp khối lượng")
        };
        if (Dlg.PickSave(pick, null))
        {
            try
            {
                KtTables.Csv(pick.FileName, KtKl.SummaryHeaders, cells);
                c.Note("Đã xuất " + pick.FileName);
            }
            catch (Exception ex)
            {
                c.Note("Không mở được CSV để ghi. " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Lists the missing quantity data for a chosen scope, or for the whole drawing if no scope was
    /// accepted, and can then preselect the entities of one group for editing.
    /// </summary>
    private static IEnumerable<Ask> KlAudit(ScriptCtx c)
    {
        double[] box = null;
        bool ok = false;
        foreach (Ask a in KlScopeAsk(c, (b, n, k) => { box = b; ok = k; }))
            yield return a;

        KtKl.Ctx kc = new KtKl.Ctx(c.Doc) { Box = ok ? box : null };
        List<KtKl.Issue> issues = KtKl.Audit(kc);
        if (issues.Count == 0)
        {
            c.Note("Dữ liệu khối lượng đã đầy đủ: tường, cửa, phòng đều có thông tin.");
            yield break;
        }

        string text = string.Join("\n", issues.Select(i => "- " + KtKl.IssueLine(i)));
        c.Report("SOÁT KHỐI LƯỢNG", "Còn thiếu dữ liệu khối lượng:\n" + text);
        c.Note("SOÁT KHỐI LƯỢNG: " + issues.Count.ToString() + " mục còn thiếu (xem báo cáo).");
        // The group prompt is skipped when no issue carries entities, since there would be nothing
        // to select.
        if (!issues.Any(i => i.Ents != null && i.Ents.Count > 0))
            yield break;

        yield return c.Key("chọn sẵn nhóm đối tượng còn thiếu để sửa [T = tường / C = cửa / P = phòng] <bỏ qua>", "T C P", null);
        if (c.R.None || c.R.Key == null)
            yield break;

        // T maps to "Tuong", C to "Cua", and any other key to "Phong". Distinct removes entities
        // shared by several issues.
        string group = c.R.Is("T") ? "Tuong" : c.R.Is("C") ? "Cua" : "Phong";
        List<Entity> ents = issues.Where(i => i.Group == group).SelectMany(i => i.Ents).Distinct().ToList();
        if (ents.Count == 0)
        {
            c.Note("Nhóm này không thiếu gì.");
        }
        else
        {
            c.SetSelection(ents);
            c.Note("Đã chọn " + ents.Count.ToString() + " đối tượng.");
        }
    }

    /// <summary>
    /// Registers the CHUTHICH command, which KtLegendCmd handles.
    /// </summary>
    private static void RegKtLegend()
    {
        ScriptCmds.Reg("CHUTHICH", "TỜ CHÚ THÍCH KÝ HIỆU", "CHUTHICH", KtLegendCmd);
    }
}
