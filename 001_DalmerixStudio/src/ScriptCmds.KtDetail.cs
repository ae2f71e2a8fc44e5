/*
 * Builds two plan tools: automatic axis dimensions (DIMT) and enlarged detail extracts (TCT).
 * KtDimAxes reads the selected straight axis lines and widens their extents by nearby axis marker
 * circles. It asks where each row goes and hands the positions to KtPlanDim.AxisRows. KtDetailMake
 * clones the entities inside a chosen rectangle into a new block and inserts it at factor k,
 * clipped to its frame. The insert's XData holds the name, k and the source box; DetailOf reads
 * that back, and DetailFollow uses it to re-clone a detail whenever an edited entity overlaps its
 * source box.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>DIM trục tự động (DIMT): chọn các LINE trục ngang/dọc, dựng hàng DIM từng nhịp và DIM tổng.</summary>
    static IEnumerable<Ask> KtDimAxes(ScriptCtx c)
    {
        // A null result means the form was cancelled; pick fields return the option index, so
        // index 0 is the first listed choice.
        var v = SimpleForm.Ask("DIM trục tự động (DIMT)", "dimt", new SimpleForm.Field[]
        {
            SimpleForm.Field.Num("offset", "Hàng DIM thứ nhất cách giao trục ngoài cùng (mm giấy)", 10, null),
            SimpleForm.Field.Num("spacing", "Cách hai hàng DIM (mm giấy)", 7, null),
            SimpleForm.Field.Pick("chain", "DIM từng nhịp", 0, new[] { "Có", "Không" }),
            SimpleForm.Field.Pick("total", "DIM tổng", 0, new[] { "Có", "Không" }),
            SimpleForm.Field.Pick("top", "DIM trục đứng đặt", 0, new[] { "Phía dưới", "Phía trên" }),
            SimpleForm.Field.Pick("right", "DIM trục ngang đặt", 0, new[] { "Phía trái", "Phía phải" }),
            SimpleForm.Field.Pick("onlykt", "Nhận đường", 0, new[] { "Chỉ LINE lớp KT-TRUC / KC-TRUC", "Mọi LINE" }),
        }, null, "Chọn trục");
        if (v is null) yield break;

        // After the caller resumes this iterator, the chosen entities are read from c.R.Sel.
        yield return c.Select("chọn các đường trục LINE ngang / dọc cần DIM, rồi Enter");

        // One tolerance in drawing units serves the flatness check, the minimum length, the
        // vertical/horizontal test, the marker alignment and DimUnique.
        double tol = 0.1;
        // S converts paper millimetres to model units: offsets typed in paper mm are multiplied by
        // S, and a clicked model distance is divided by S to get back to paper mm.
        double S = KtDims.Scale(c.Doc);
        bool chain = v.I("chain") == 0;
        bool total = v.I("total") == 0;
        var xs = new List<double>();
        var ys = new List<double>();
        var allX = new List<double>();
        var allY = new List<double>();
        int skip = 0;

        // vòng ký hiệu trục: mở rộng biên theo vòng ở đầu trục
        var marks = c.Doc.Entities.OfType<Circle>().Where(ci => ci is not Arc && ci.Layer is not null && ci.Layer.Name == "KT-KYHIEU").ToList();

        foreach (var ent in c.R.Sel ?? new List<Entity>())
        {
            // && binds tighter than ||, so anything that is not a LINE is always skipped, while
            // the layer test applies only when option 0 ("only KT-TRUC / KC-TRUC") is chosen.
            if (ent is not Line ln || v.I("onlykt") == 0 && (ln.Layer is null || !KtAxisLayer(ln.Layer.Name))) { skip++; continue; }

            var p1 = ln.StartPoint;
            var p2 = ln.EndPoint;
            // Lines lifted off Z = 0 by more than tol, or no longer than tol, are counted as
            // skipped.
            if (Math.Abs(p1.Z) > tol || Math.Abs(p2.Z) > tol || Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y)) <= tol) { skip++; continue; }

            // Vertical is tested first, so a very short line that passes both tests is treated as
            // vertical.
            bool vert = Math.Abs(p1.X - p2.X) <= tol;
            bool horiz = Math.Abs(p1.Y - p2.Y) <= tol;
            if (!vert && !horiz) { skip++; continue; }

            // Vertical axes supply X positions for the horizontal DIM row, and horizontal axes
            // supply Y positions for the vertical row; the endpoints of every accepted line also
            // go into allX/allY.
            if (vert) xs.Add((p1.X + p2.X) / 2);
            else ys.Add((p1.Y + p2.Y) / 2);
            allX.Add(p1.X); allX.Add(p2.X);
            allY.Add(p1.Y); allY.Add(p2.Y);

            foreach (var z in marks)
            {
                // A KT-KYHIEU circle counts if its centre lies within radius + 3·S of either end
                // of the line; e.g. radius 400 with S = 100 gives rr = 700.
                double rr = z.Radius + 3 * S;
                var q = z.Center;
                if (Math.Sqrt((q.X - p1.X) * (q.X - p1.X) + (q.Y - p1.Y) * (q.Y - p1.Y)) <= rr + tol
                    || Math.Sqrt((q.X - p2.X) * (q.X - p2.X) + (q.Y - p2.Y) * (q.Y - p2.Y)) <= rr + tol)
                {
                    // The circle must also sit on the axis (same X for a vertical line, same Y for
                    // a horizontal one, compared with p1). Only then do the extents grow to the
                    // circle's box enlarged by rr.
                    if (vert && Math.Abs(q.X - p1.X) <= tol || horiz && Math.Abs(q.Y - p1.Y) <= tol)
                    {
                        allX.Add(q.X - rr); allX.Add(q.X + rr);
                        allY.Add(q.Y - rr); allY.Add(q.Y + rr);
                    }
                }
            }
        }

        // The counts checked below are taken after DimUnique, so only its results decide whether
        // two distinct axes exist.
        xs = DimUnique(xs, tol);
        ys = DimUnique(ys, tol);
        // sx and sy are ±1 side signs taken from the form: +1 places the row right or above, −1
        // left or below.
        double sx = v.I("right") == 1 ? 1 : -1;
        double sy = v.I("top") == 1 ? 1 : -1;
        // The horizontal row is placed beyond the Y positions of the horizontal axes when there
        // are any; otherwise it is placed beyond all line endpoints, including marker extensions.
        // The same rule applies in X.
        var bounds = ys.Count > 0 ? ys : allY;
        var bxx = xs.Count > 0 ? xs : allX;
        // At least one direction must have two or more distinct axes; the skip count tells the
        // user how many lines were rejected.
        if (bounds.Count == 0 || bxx.Count == 0 || xs.Count < 2 && ys.Count < 2)
        {
            c.Note($"Cần ít nhất 2 trục song song khác vị trí (bỏ qua {skip} đường xiên / khác mặt phẳng / quá ngắn).");
            yield break;
        }

        double? px = null;
        double? py = null;
        bool skipX = xs.Count < 2;
        bool skipY = ys.Count < 2;
        if (!skipX)
        {
            // The default keyword T keeps the automatic offset and K drops this row; a clicked
            // point supplies only its Y, which sets the row's side and distance.
            yield return c.Point("bấm vị trí đặt hàng DIM NGANG (phía trên / dưới) [T = tự đặt / K = không]", null, "T K", "T");
            if (c.R.None) yield break;
            if (c.R.Is("K")) skipX = true;
            else if (!c.R.Is("T")) px = c.R.Y;
        }
        if (!skipY)
        {
            // Same as above for the vertical row, where only the clicked X is used.
            yield return c.Point("bấm vị trí đặt hàng DIM ĐỨNG (phía trái / phải) [T = tự đặt / K = không]", null, "T K", "T");
            if (c.R.None) yield break;
            if (c.R.Is("K")) skipY = true;
            else if (!c.R.Is("T")) py = c.R.X;
        }

        var opts = new KtPlanDim.Opts { Scale = S, Offset = v.N("offset", 10), Spacing = v.N("spacing", 7), Tol = tol, Chain = chain, Total = total };
        var dims = new List<Dimension>();
        if (!skipX)
        {
            // A clicked row position chooses its side from the midpoint of the bounds, and the
            // offset becomes the paper distance from the outer axis. For example, bounds 0..12000,
            // S = 100 and a click at Y = 13500 give sy = +1, baseY = 12000 and an offset of 15.
            if (px.HasValue) sy = px.Value > (bounds.Min() + bounds.Max()) / 2 ? 1 : -1;
            double baseY = sy > 0 ? bounds.Max() : bounds.Min();
            var ox = new KtPlanDim.Opts { Scale = opts.Scale, Offset = px.HasValue ? sy * (px.Value - baseY) / S : opts.Offset, Spacing = opts.Spacing, Tol = tol, Chain = chain, Total = total };
            // Direction 0 with xs builds the horizontal row and direction 1 with ys builds the
            // vertical row, each measured from baseY or baseX on the side given by the sign.
            dims.AddRange(KtPlanDim.AxisRows(c.Doc, xs, baseY, 0, sy, ox));
        }
        if (!skipY)
        {
            if (py.HasValue) sx = py.Value > (bxx.Min() + bxx.Max()) / 2 ? 1 : -1;
            double baseX = sx > 0 ? bxx.Max() : bxx.Min();
            var oy = new KtPlanDim.Opts { Scale = opts.Scale, Offset = py.HasValue ? sx * (py.Value - baseX) / S : opts.Offset, Spacing = opts.Spacing, Tol = tol, Chain = chain, Total = total };
            dims.AddRange(KtPlanDim.AxisRows(c.Doc, ys, baseX, 1, sx, oy));
        }

        // This happens when both the chain and total options are off, since AxisRows then has
        // nothing to build.
        if (dims.Count == 0)
        {
            c.Note("Không có DIM nào (bật DIM từng nhịp hoặc DIM tổng).");
            yield break;
        }

        // KtDims.Add returns null on success or an error text, which is reported and ends the
        // command.
        var err = KtDims.Add(c.Ed, dims, "DIM trục");
        if (err is not null)
        {
            c.Note("DIMT: " + err);
            yield break;
        }
        c.Note($"Đã tạo {dims.Count} DIM; bỏ qua {skip} đường xiên / khác mặt phẳng / quá ngắn.");
    }

    /// <summary>Đăng ký bộ lệnh trích chi tiết phóng to.</summary>
    static void RegKtDetail()
    {
        // Each registration gives the command key, the display title, the typed aliases and the
        // script handler.
        Reg("TCT", "TRÍCH CHI TIẾT PHÓNG TO", "TCT TRICHCT", KtDetailMake);
        Reg("CNCT", "CẬP NHẬT HÌNH TRÍCH", "CNCT", KtDetailUpdate);
        Reg("DIMCT", "DIM HÌNH CHI TIẾT", "DIMCT", KtDetailDims);
    }

    /// <summary>Đọc dữ liệu hình trích gắn trên INSERT (tên, hệ số, vùng nguồn, khung đặt).</summary>
    internal static DetailData? DetailOf(Entity e)
    {
        // Only an INSERT carrying DetailApp XData is a detail; any other entity gives null.
        if (e is not Insert ins || !Kx.Has(ins, DetailApp)) return null;

        var vals = Kx.Values(ins, DetailApp);
        var nums = vals.OfType<double>().ToList();
        // The first string is the name and the first double is k, defaulting to 1. Src and Frame
        // are set only when exactly five doubles exist (k, then xmin, ymin, xmax, ymax). With k =
        // 4 and a source 2000 × 1500, the frame is 8000 × 6000 from the insert point.
        var d = new DetailData { Name = vals.OfType<string>().FirstOrDefault() ?? "", K = nums.Count > 0 ? nums[0] : 1, Ins = ins };
        if (nums.Count == 5)
        {
            d.Src = new[] { nums[1], nums[2], nums[3], nums[4] };
            double x = ins.InsertPoint.X;
            double y = ins.InsertPoint.Y;
            d.Frame = new[] { x, y, x + d.K * (nums[3] - nums[1]), y + d.K * (nums[4] - nums[2]) };
        }
        return d;
    }

    /// <summary>Đối tượng trong vùng trích: bỏ DIM, bảng, viewport, lớp bị loại, lớp tắt hoặc đóng băng.</summary>
    static List<Entity> DetailItems(ScriptCtx c, double[] src)
    {
        // The filter drops dimensions, tables and viewports, entities without a layer, listed skip
        // layers, layers that are off and frozen layers; DetailArchOnly then strips the structural
        // items.
        return DetailArchOnly(c.Doc, c.InBox(src[0], src[1], src[2], src[3], true).Where(e =>
            e is not (Dimension or TableEntity or Viewport)
            && e.Layer is not null
            && !DetailSkipLayers.Contains(e.Layer.Name)
            && e.Layer.IsOn
            && (e.Layer.Flags & LayerFlags.Frozen) == 0).ToList());
    }

    /// <summary>Khi vùng có tường kiến trúc thì bỏ phần kết cấu (lớp cấu kiện, cấu kiện dự án, giao dầm, lớp KC-).</summary>
    internal static List<Entity> DetailArchOnly(CadDocument doc, List<Entity> items)
    {
        // The layer test and KtModel.IsWall are joined by ||, so either an architectural wall
        // layer or a wall entity switches the filter on.
        if (!items.Any(e => e.Layer is not null && e.Layer.Name.Equals("KT-TUONG", StringComparison.OrdinalIgnoreCase) || KtModel.IsWall(e)))
            return items;

        var member = KcSheet.MemberLayers(doc);
        var mem = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        // Any exception from the project lookup is swallowed, leaving mem empty so only the layer
        // and XData tests apply.
        try
        {
            var project = KcMembers.ProjectOf(doc);
            if (project is not null)
            {
                foreach (var m in KcMembers.All(doc, project)) mem.Add(m.E);
            }
        }
        catch { }

        // member is compared by layer object, mem by entity reference; items with the VNM_GIAODAM
        // / VNM_GIAO XData or a KC- layer are also removed.
        return items.Where(e =>
            !member.Contains(e.Layer)
            && !mem.Contains(e)
            && !Kx.Has(e, "VNM_GIAODAM")
            && !Kx.Has(e, "VNM_GIAO")
            && (e.Layer is null || !e.Layer.Name.StartsWith("KC-", StringComparison.OrdinalIgnoreCase))).ToList();
    }

    internal static bool DetailSkip(string layer) => DetailSkipLayers.Contains(layer);

    internal static List<Entity> DetailClonesOf(CadEditor ed, List<Entity> items, double k) => DetailClones(ed, items, k);

    /// <summary>Cập nhật các hình trích có vùng nguồn chạm vào đối tượng vừa sửa; trả số hình đã cập nhật.</summary>
    internal static int DetailFollow(CadEditor ed, HashSet<Entity> touched)
    {
        var doc = ed.Doc;
        var boxes = new List<double[]>();
        foreach (var h in touched)
        {
            // Edits to dimensions, entities inside other blocks, detail or view inserts, and
            // skip-layer entities never trigger a refresh.
            if (h is null || h is Dimension or TableEntity or Viewport) continue;
            if (h.Owner is BlockRecord owner && !ReferenceEquals(owner, doc.ModelSpace)) continue;
            if (h.Document is not null && (Kx.Has(h, DetailApp) || Kx.Has(h, "VNM_VIEW"))) continue;
            if (h.Layer is not null && DetailSkipLayers.Contains(h.Layer.Name)) continue;

            double[]? box;
            // An entity whose box cannot be computed is ignored instead of stopping the update.
            try { box = EntBoxOf(h); }
            catch { box = null; }
            if (box is not null) boxes.Add(box);
        }
        if (boxes.Count == 0) return 0;

        var details = doc.Entities.OfType<Insert>().Select(DetailOf)
            .Where(d => d is not null && d.Src is not null && d.Ins.Block is not null).ToList();

        int count = 0;
        foreach (var d in details)
        {
            var s = d!.Src!;
            // The boxes are compared as closed axis-aligned rectangles, so a box that only touches
            // the source edge still triggers the update.
            if (!boxes.Any(b => b[0] <= s[2] && s[0] <= b[2] && b[1] <= s[3] && s[1] <= b[3])) continue;

            // The scene index replaces InBox here. The detail's own insert is excluded so that it
            // is not cloned into its own block when the frame overlaps the source.
            var items = DetailArchOnly(doc, SceneIndex.Of(ed.ModelCs.Scene).Box(s[0], s[1], s[2], s[3], true).OfType<Entity>().Where(e =>
                e is not (Dimension or TableEntity or Viewport)
                && e.Layer is not null
                && !DetailSkipLayers.Contains(e.Layer.Name)
                && e.Layer.IsOn
                && (e.Layer.Flags & LayerFlags.Frozen) == 0
                && !ReferenceEquals(e, d.Ins)).ToList());
            // An empty region leaves the existing block as it is rather than redefining it to
            // nothing.
            if (items.Count == 0) continue;

            // The block is redefined with fresh clones at the stored k; the insert is passed along
            // with it.
            ed.Redefine(d.Ins.Block, DetailClones(ed, items, d.K), "Cập nhật hình trích " + d.Name, new List<Entity> { d.Ins });
            count++;
        }
        return count;
    }

    /// <summary>Nhân bản đối tượng cho block trích; bù hệ số phóng to cho mẫu hatch KT-HATCH và tỉ lệ nét.</summary>
    static List<Entity> DetailClones(CadEditor ed, List<Entity> items, double k)
    {
        var list = new List<Entity>();
        foreach (var item in items)
        {
            Entity clone;
            // A clone failure drops only that entity.
            try { clone = ed.CloneEntity(item); }
            catch { continue; }

            // Because the insert is scaled by k, KT-HATCH pattern geometry and pattern scale are
            // divided by k so the hatch keeps its plan size. The edits are made on a cloned
            // pattern that is then assigned back.
            if (clone is Hatch hatch && hatch.Layer is not null && hatch.Layer.Name.Equals("KT-HATCH", StringComparison.OrdinalIgnoreCase)
                && hatch.Pattern is not null && hatch.Pattern.Lines.Count > 0)
            {
                var pattern = hatch.Pattern.Clone();
                foreach (var pl in pattern.Lines)
                {
                    pl.BasePoint = new XY(pl.BasePoint.X / k, pl.BasePoint.Y / k);
                    pl.Offset = new XY(pl.Offset.X / k, pl.Offset.Y / k);
                    for (int j = 0; j < pl.DashLengths.Count; j++) pl.DashLengths[j] /= k;
                }
                hatch.Pattern = pattern;
                KtWalls.SetScaleAngle(hatch, hatch.PatternScale / k, hatch.PatternAngle);
            }
            else if (Math.Abs(clone.LineTypeScale - 1) > 1e-12)
            {
                clone.LineTypeScale /= k;
            }
            list.Add(clone);
        }
        return list;
    }

    /// <summary>TCT: trích một vùng mặt bằng thành block phóng to, cắt theo khung, kèm vòng ký hiệu, tên hình và tỉ lệ.</summary>
    static IEnumerable<Ask> KtDetailMake(ScriptCtx c)
    {
        double S = KtDims.Scale(c.Doc);
        var form = SimpleForm.Ask("Trích chi tiết phóng to (TCT)", "tct", new SimpleForm.Field[]
        {
            SimpleForm.Field.Text("name", "Tên / số hiệu chi tiết", "1", null),
            SimpleForm.Field.Text("title", "Mô tả trong tên hình (vd CẦU THANG TẦNG 1 — trống = chỉ số hiệu)", "", null),
            SimpleForm.Field.Num("scale", "Tỉ lệ chi tiết 1 : …", 25, null),
        }, "Hình trích được phóng to = tỉ lệ bản vẽ (1:" + S.ToString("0.##", KCI) + ") / tỉ lệ chi tiết, và cắt theo khung. DIM, chữ, ký hiệu trục không chép: DIM lại rồi DIMCT.", "Chọn vùng");
        if (form is null) yield break;

        string name = string.IsNullOrWhiteSpace(form.S("name")) ? "1" : form.S("name").Trim();
        string desc = (form.S("title") ?? "").Trim();
        // k = drawing scale / detail scale, e.g. S = 100 and 1:25 gives k = 4; detail scales below
        // 1 are raised to 1.
        double detailScale = Math.Max(1, form.N("scale", 25));
        double k = S / detailScale;
        // k < 1 would shrink the detail, so the detail scale must not exceed S.
        if (k < 1)
        {
            c.Note("Tỉ lệ chi tiết phải lớn hơn tỉ lệ bản vẽ hiện tại (1:" + S.ToString("0.##", KCI) + ").");
            yield break;
        }
        if (k > 50)
        {
            c.Note("Hệ số phóng to từ 1 đến 50.");
            yield break;
        }

        yield return c.Point("góc thứ nhất của vùng trích", null, null, null);
        if (c.R.None) yield break;
        double ax = c.R.X;
        double ay = c.R.Y;

        var corner = c.Point("góc đối diện", new XY(ax, ay), null, null);
        // The rubber band draws the rectangle from the first corner to the cursor.
        corner.Rubber = (x, y) => new List<Seg> { Seg.Line(ax, ay, x, ay), Seg.Line(x, ay, x, y), Seg.Line(x, y, ax, y), Seg.Line(ax, y, ax, ay) };
        yield return corner;
        if (c.R.None) yield break;

        double[] src = { Math.Min(ax, c.R.X), Math.Min(ay, c.R.Y), Math.Max(ax, c.R.X), Math.Max(ay, c.R.Y) };
        // Each side of the region must be at least 10 drawing units.
        if (src[2] - src[0] < 10 || src[3] - src[1] < 10)
        {
            c.Note("Vùng trích quá nhỏ.");
            yield break;
        }

        var items = DetailItems(c, src);
        if (items.Count == 0)
        {
            c.Note("Không có đối tượng nào trong vùng trích (DIM, chữ, ký hiệu trục được bỏ qua).");
            yield break;
        }

        yield return c.Point("vị trí vòng ký hiệu chi tiết trên mặt bằng", null, null, null);
        if (c.R.None) yield break;
        double bx = c.R.X;
        double by = c.R.Y;

        // The frame size is the source size times k, and is used for the rubber band, clip and
        // frame.
        double w = k * (src[2] - src[0]);
        double hgt = k * (src[3] - src[1]);
        var place = c.Point("điểm đặt hình chi tiết (góc dưới trái)", null, null, null);
        place.Rubber = (x, y) => new List<Seg> { Seg.Line(x, y, x + w, y), Seg.Line(x + w, y, x + w, y + hgt), Seg.Line(x + w, y + hgt, x, y + hgt), Seg.Line(x, y + hgt, x, y) };
        yield return place;
        if (c.R.None) yield break;
        double gx = c.R.X;
        double gy = c.R.Y;

        var doc = c.Doc;
        var layer = KtWalls.EnsureLayer(doc, "KT-CHITIET");
        int idx = 1;
        while (doc.BlockRecords.Contains("KT_CT_" + idx)) idx++;

        var blk = new BlockRecord("KT_CT_" + idx);
        // The base point at the source's lower-left corner maps that corner onto the picked
        // placement point.
        blk.BlockEntity.BasePoint = new XYZ(src[0], src[1], 0);
        foreach (var e in DetailClones(c.Ed, items, k)) blk.Entities.Add(e);

        // The block record is added through RunFn with an empty second action, and only if the
        // name is still free.
        c.Ed.RunFn("Block hình trích " + blk.Name, () =>
        {
            if (!doc.BlockRecords.Contains(blk.Name)) doc.BlockRecords.Add(blk);
        }, () => { }, null);

        var ins = CadEditor.InsertOf(blk);
        ins.InsertPoint = new XYZ(gx, gy, 0);
        ins.XScale = ins.YScale = ins.ZScale = k;
        ins.Layer = layer;
        // This XData layout (name, k, xmin, ymin, xmax, ymax) is what DetailOf expects: one string
        // and five doubles.
        Kx.Set(ins, DetailApp, new object[] { name, k, src[0], src[1], src[2], src[3] });
        // The clip rectangle equals the placed frame, so scaled geometry outside the source box is
        // hidden.
        XClip.SetRect(ins, gx, gy, gx + w, gy + hgt);

        double noteH = S * KtPaper("notehead");
        double markH = S * KtPaper("section");
        // The marker radius is at least 5·S and grows with name length; e.g. a 3-character name
        // with markH = 250 gives max(500, 412.5) = 500.
        double radius = Math.Max(5 * S, 0.55 * name.Length * markH);

        var frame = new LwPolyline { IsClosed = true, Layer = layer };
        foreach (var p in new[] { new[] { gx, gy }, new[] { gx + w, gy }, new[] { gx + w, gy + hgt }, new[] { gx, gy + hgt } })
            frame.Vertices.Add(new LwPolyline.Vertex(new XY(p[0], p[1])));

        double ratio = S / k;
        // S / k equals the chosen detail scale; a whole number prints without decimals, otherwise
        // with one.
        string scaleText = ratio.ToString(Math.Abs(ratio - Math.Round(ratio)) < 1e-6 ? "0" : "0.0", KCI);

        var ents = new List<Entity>
        {
            ins,
            frame,
            KtText(doc, gx, gy - 2 * noteH, "%%uCHI TIẾT " + name + (desc.Length > 0 ? " - " + desc.ToUpper(CultureInfo.CurrentCulture) : ""), noteH, false, "KT-CHITIET"),
            KtText(doc, gx, gy - 3.6 * noteH, "TỈ LỆ 1:" + scaleText, 0.7 * noteH, false, "KT-CHITIET"),
        };

        // A dashed outline marks the source region on the plan, with its line type scaled by S.
        var srcBox = new LwPolyline { IsClosed = true, Layer = layer, LineType = KtWalls.EnsureLinetype(doc, "KT-02-13"), LineTypeScale = S };
        foreach (var p in new[] { new[] { src[0], src[1] }, new[] { src[2], src[1] }, new[] { src[2], src[3] }, new[] { src[0], src[3] } })
            srcBox.Vertices.Add(new LwPolyline.Vertex(new XY(p[0], p[1])));
        ents.Add(srcBox);

        // đường dẫn từ khung vùng trích tới vòng ký hiệu
        double tx = Math.Max(src[0], Math.Min(src[2], bx));
        double ty = Math.Max(src[1], Math.Min(src[3], by));
        double dist = Math.Sqrt((tx - bx) * (tx - bx) + (ty - by) * (ty - by));
        if (dist > radius)
        {
            ents.Add(new Line
            {
                StartPoint = new XYZ(tx, ty, 0),
                EndPoint = new XYZ(bx + (tx - bx) / dist * radius, by + (ty - by) / dist * radius, 0),
                Layer = layer
            });
        }
        // The marker circle and the centred name text are added after the leader.
        ents.Add(new Circle { Center = new XYZ(bx, by, 0), Radius = radius, Layer = layer });
        ents.Add(KtText(doc, bx, by, name, markH, true, "KT-CHITIET"));

        // All new entities are added in one edit under a single title.
        c.Ed.AddEntities(ents, "Trích chi tiết " + name);
        // Relabel gets the texts, circle and leader but not the insert or polylines, and its
        // errors are ignored.
        try { KtCeiling.Relabel(c.Ed, ents.Where(e => e is not Insert && e is not LwPolyline).ToList()); }
        catch { }

        // The message gives the cloned count and the factor, and reminds the user to run DIMCT
        // after dimensioning so the measured values are correct.
        c.Note("Đã trích chi tiết " + name + " (" + items.Count + " đối tượng), phóng to " + k.ToString("0.##", KCI) + " lần. DIM xong chọn DIMCT để số đo đúng thật.");
    }
}
