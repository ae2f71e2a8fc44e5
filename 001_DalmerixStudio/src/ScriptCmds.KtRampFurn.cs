/*
 * Interactive drawing commands written as iterators: each step yields an Ask prompt, and when the
 * iterator resumes it reads the user's reply from c.R. The commands build a ramp from a clicked or
 * picked boundary, draw an elevation from a sight line on the plan, lay out furniture room by
 * room, move solid fill hatches inside blocks to a non-printing layer, and ask the shared scope
 * and door-height questions for quantity takeoff. Numbers and choices are remembered between runs
 * through c.Mem/c.SetMem. Drawing changes go through c.Ed, either bracketed by Begin/End or passed
 * to RunFn as a do/undo pair.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// Collects the ramp boundary by clicking. U drops the last point and Enter closes the boundary
    /// once there are at least 3 points. Enter with no points cancels the command, while Enter with
    /// 1–2 points only shows a note and keeps asking. O replaces the points with the vertices of a
    /// picked closed polyline and keeps that polyline in src so it can be removed once the ramp
    /// exists.
    /// </summary>
    private static IEnumerable<Ask> KtRampCmd(ScriptCtx c)
    {
        var pts = new List<XY>();
        LwPolyline? src = null;
        while (true)
        {
            // The prompt and the offered key change with the point count: O is offered only before
            // the first point and U only after it. The last point serves as the base for the
            // rubber band.
            var r = c.Point(pts.Count == 0
                    ? "ĐƯỜNG DỐC: điểm đầu của biên hoặc [O chọn đa tuyến kín]"
                    : pts.Count < 3 ? "điểm tiếp của biên" : "điểm tiếp hoặc [U bỏ điểm] (Enter = khép biên)",
                pts.Count > 0 ? pts[^1] : null, pts.Count == 0 ? "O" : "U");
            // The preview is built from the points collected so far and is attached before the
            // prompt is yielded.
            r.Rubber = PathRubber(pts, true);
            yield return r;
            if (c.R.None)
            {
                if (pts.Count >= 3) break;
                if (pts.Count == 0) yield break;
                c.Note("Biên dốc cần ít nhất 3 điểm.");
                continue;
            }
            if (c.R.Is("O"))
            {
                yield return c.Pick("chọn đa tuyến kín làm biên dốc",
                    e => e is LwPolyline { IsClosed: true, Vertices.Count: >= 3 } ? null : "cần đa tuyến KÍN ≥ 3 đỉnh");
                // A cancelled pick or a non-polyline result goes back to the point prompt with the
                // clicked points kept.
                if (c.R.Ent is not LwPolyline lw) continue;
                src = lw;
                pts = KtElems.Pts(lw);
                break;
            }
            if (c.R.Is("U")) { if (pts.Count > 0) pts.RemoveAt(pts.Count - 1); continue; }
            // Only a plain click with no keyword adds a point.
            if (c.R.Key is null) pts.Add(c.R.P);
        }

        // The low end of the ramp is the boundary edge nearest to this click.
        yield return c.Point("bấm gần cạnh ĐẦU THẤP của dốc");
        if (c.R.None) yield break;
        var edge = 0;
        var best = double.MaxValue;
        // Walks every edge, including the closing edge from the last point back to the first
        // through the modulo. The click is projected onto each edge with t clamped to 0..1.
        // Example: edge (0,0)-(1000,0) and click (1500,200) give t=1.5, clamped to 1, so the
        // nearest point is (1000,0) and d=290000. Squared distances are enough for the comparison.
        for (var i = 0; i < pts.Count; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % pts.Count];
            var ex = b.X - a.X; var ey = b.Y - a.Y;
            var len2 = ex * ex + ey * ey;
            // Zero-length edges (repeated points) are skipped so len2 is never used as a divisor.
            if (len2 < 1e-9) continue;
            var t = Math.Max(0, Math.Min(1, ((c.R.X - a.X) * ex + (c.R.Y - a.Y) * ey) / len2));
            var dx = a.X + (ex * t) - c.R.X;
            var dy = a.Y + (ey * t) - c.R.Y;
            var d = (dx * dx) + (dy * dy);
            if (d < best) { best = d; edge = i; }
        }

        // Each value defaults to the remembered one, so Enter keeps it, and whatever is used is
        // stored for the next run. A typed thickness is raised to at least 50 mm.
        yield return c.Number("cao độ ĐẦU THẤP so với sàn tầng (mm)", c.Mem("z0", -450));
        var z0 = c.R.None ? c.Mem("z0", -450) : c.R.Num;
        c.SetMem("z0", z0);
        yield return c.Number("cao độ ĐẦU CAO so với sàn tầng (mm)", c.Mem("z1", 0));
        var z1 = c.R.None ? c.Mem("z1", 0) : c.R.Num;
        c.SetMem("z1", z1);
        yield return c.Number("bề dày bản dốc (mm)", c.Mem("t", 150));
        var t2 = c.R.None ? c.Mem("t", 150) : Math.Max(50, c.R.Num);
        c.SetMem("t", t2);
        // Ends with less than 1 mm of height difference are rejected before anything is drawn.
        if (Math.Abs(z1 - z0) < 1) { c.Note("Hai đầu cùng cao độ — không phải đường dốc."); yield break; }

        // The ramp and the removal of the source polyline share one Begin/End pair, and finally
        // ensures End runs even if MakeRamp throws.
        c.Ed.Begin("Đường dốc");
        try
        {
            KtElems.MakeRamp(c.Ed, pts, edge, z0, z1, t2);
            if (src is not null) c.Ed.Delete(new List<Entity> { src });
        }
        finally { c.Ed.End(); }
        // Only the axis length dd is kept. The slope is rise/dd×100 rounded to one decimal, e.g. a
        // 450 mm rise over 6000 mm gives i = 7.5%.
        KtElems.RampAxis(pts, edge, out _, out _, out _, out _, out var dd);
        c.Note($"Đường dốc dài {Fm(Math.Round(dd))} mm, chênh {Fm(Math.Abs(z1 - z0))} mm → "
            + $"i = {Fm(Math.Round(Math.Abs(z1 - z0) / dd * 100, 1))}% (lớp KT-DOC).");
    }

    // ─── Mặt đứng theo mặt bằng ──────────────

    private static void RegKtElevMb() => Reg("MDMB", "MẶT ĐỨNG / MẶT TIỀN THEO MẶT BẰNG", "MDMB",
        KtElevMbCmd);

    /// <summary>Mặt đứng/mặt tiền theo đường nhìn song song mặt nhà, nhìn về một phía; ghi
    /// MCAT để mặt đứng tự vẽ lại khi sửa mặt bằng.</summary>
    private static IEnumerable<Ask> KtElevMbCmd(ScriptCtx c)
    {
        yield return c.Point("MẶT ĐỨNG: điểm đầu đường nhìn — bấm NGOÀI nhà, trước mặt nhà cần "
            + "vẽ (vd trước mặt tiền)");
        if (c.R.None) yield break;
        var x1 = c.R.X; var y1 = c.R.Y;
        yield return c.Point("điểm cuối đường nhìn (song song mặt nhà)", new XY(x1, y1));
        if (c.R.None) yield break;
        var x2 = c.R.X; var y2 = c.R.Y;
        // Snaps the sight line to its dominant axis: from (0,0) to (5000,800) it becomes
        // (0,0)-(5000,0). The snapped line must be at least 1000 mm long.
        var horiz = Math.Abs(x2 - x1) >= Math.Abs(y2 - y1);
        if (horiz) y2 = y1;
        else x2 = x1;
        if (Math.Sqrt(((x2 - x1) * (x2 - x1)) + ((y2 - y1) * (y2 - y1))) < 1000)
        {
            c.Note("Đường nhìn quá ngắn (< 1 m).");
            yield break;
        }

        var mx = (x1 + x2) / 2;
        var my = (y1 + y2) / 2;
        // Horizontal lines accept L/X (up/down) and vertical lines accept T/P (left/right). A
        // plain click sets the viewing direction by which side of the line it falls on.
        yield return c.Point($"bấm một điểm về PHÍA NHÀ (hướng nhìn) "
                + $"[{(horiz ? "L lên / X xuống" : "T trái / P phải")}]", new XY(mx, my),
            horiz ? "L X" : "T P");
        if (c.R.None) yield break;
        double vx, vy;
        if (c.R.Is("L")) { vx = 0; vy = 1; }
        else if (c.R.Is("X")) { vx = 0; vy = -1; }
        else if (c.R.Is("T")) { vx = -1; vy = 0; }
        else if (c.R.Is("P")) { vx = 1; vy = 0; }
        else if (horiz) { vx = 0; vy = c.R.Y < y1 ? -1 : 1; }
        else { vx = c.R.X > x1 ? 1 : -1; vy = 0; }

        double? depth = null;
        // When no storey zone lies ahead of the line's midpoint, a maximum viewing depth is asked.
        // Only a positive reply sets depth; otherwise it stays null.
        if (KtSection.ElevS0(mx, my, vx, vy, KtSection.ElevStoreys(c.Doc)) is null)
        {
            c.Note("Không có vùng tầng (TANG) phía trước đường nhìn: một mặt bằng cho mọi tầng "
                + "theo \"Cao các tầng\" của hộp MCAT.");
            yield return c.Number("nhìn sâu tối đa sau đường nhìn (mm)", 20000, new XY(mx, my), true);
            if (!c.R.None && c.R.Num > 0) depth = c.R.Num;
        }

        // A blank or whitespace-only name falls back to ElevMbName.
        yield return c.Text("tên mặt đứng", ElevMbName, true);
        var name = c.R.None ? ElevMbName : (c.R.Text ?? "").Trim();
        if (name.Length == 0) name = ElevMbName;

        // A remembered value of -1 means no style was chosen yet, so the default comes from
        // ElevStyleDefault. The choice is stored as 1 or 0.
        var st = c.Mem("style", -1);
        var tan = st < 0 ? KtSection.ElevStyleDefault() : st > 0.5;
        yield return c.Key("phong cách [Hiendai/Tancodien]", "HIENDAI TANCODIEN", tan ? "TANCODIEN" : "HIENDAI");
        if (!c.R.None && c.R.Key is not null) tan = c.R.Is("TANCODIEN");
        c.SetMem("style", tan ? 1 : 0);

        yield return c.Point("điểm đặt mặt đứng: gốc TRÁI tại cốt ±0.000");
        if (c.R.None) yield break;

        var inp = KtSection.ElevMake(c.Doc, new[] { x1, y1 }, new[] { x2, y2 }, new[] { vx, vy },
            name, tan, new[] { c.R.X, c.R.Y }, depth);
        var res = KtSection.Build(c.Doc, inp);
        // A build error is reported and nothing is added to the drawing.
        if (res.Err is not null) { c.Note(res.Err); yield break; }

        // The new entities are tagged with a fresh id, added under the elevation name, then
        // recorded with the formatted input, scale, placement, boxes and sources under that id.
        var id = KtStair.NewId(c.Doc);
        KtStair.Tag(res.Ents, id);
        c.Ed.AddEntities(res.Ents, inp.S("name"));
        KtStair.Put(c.Ed, id, "MCAT", KtSection.Format(inp), KtDims.Scale(c.Doc), res.Ents,
            inp.PZ[0], inp.PZ[1], res.Boxes, res.Srcs);
        c.Note(res.Msg + " Sửa mặt bằng thì mặt đứng tự vẽ lại (TDMC); CNMC vẽ lại theo mặt bằng"
            + " hiện tại.");
    }

    // ─── Bố trí nội thất ───

    private static void RegKtFurn()
    {
        // Each room command runs the same loop with its own kind code. INTB is a separate command.
        Reg("BTPN", "BỐ TRÍ PHÒNG NGỦ", "BTPN", c => KtFurnLoop(c, "PN"));
        Reg("BTWC", "BỐ TRÍ VỆ SINH", "BTWC", c => KtFurnLoop(c, "WC"));
        Reg("BTBEP", "BỐ TRÍ BẾP", "BTBEP", c => KtFurnLoop(c, "BEP"));
        Reg("BTKHACH", "BỐ TRÍ PHÒNG KHÁCH", "BTKHACH", c => KtFurnLoop(c, "KHACH"));
        Reg("BTAN", "BỐ TRÍ PHÒNG ĂN", "BTAN", c => KtFurnLoop(c, "AN"));
        Reg("INTB", "NỀN THIẾT BỊ KHÔNG IN", "INTB", KtFixtureCmd);
    }

    /// <summary>
    /// Maps option words to their short keys. Any other word becomes its upper-case form.
    /// </summary>
    private static string FurnShort(string w) => w switch
    {
        "Tiep" => "TI", "Truoc" => "TR", "Chon" => "C", "Huy" => "H",
        "Giuong" => "G", "Tuao" => "TU", "Banhoc" => "B", "Khutam" => "K", "Kieu" => "KI", "Tutren" => "TT",
        "Sofa" => "S", "Bantra" => "BT", "Ghedon" => "GD", "Tv" => "TV", "Ghe" => "GH",
        _ => w.ToUpperInvariant(),
    };

    /// <summary>Nhãn phím hiển thị: viết tắt viết HOA, phần tên còn lại thường để user nhớ,
    /// ví dụ TIep, Ghedon(GD).</summary>
    private static string FurnKeyLabel(string w)
    {
        var s = FurnShort(w);
        // Example: "Tiep" gives "TI"+"ep" = "TIep". "GHEDON" does not start with "GD", so the
        // label is "Ghedon(GD)".
        return w.ToUpperInvariant().StartsWith(s) ? s + w[s.Length..].ToLowerInvariant() : $"{w}({s})";
    }

    /// <summary>Gói bố trí nội thất: chọn phòng (bấm giữa phòng, khung 2 điểm hoặc biên có
    /// sẵn) → duyệt phương án (Tiep/Truoc đổi, Chon đặt, Huy bỏ phòng, Enter = Chon).</summary>
    private static IEnumerable<Ask> KtFurnLoop(ScriptCtx c, string kind)
    {
        var frame = false; // gõ Khung 2 điểm → lần click kế nhập khung
        var rooms = 0; var items = 0;
        // Each pass handles one room until Enter. rooms and items count only committed layouts.
        while (true)
        {
            yield return c.Point(frame
                ? "góc thứ nhất khung phòng hoặc [Giua phong/Bien co san]"
                : "bấm vào GIỮA phòng hoặc [Khung 2 diem/Bien co san]", null, frame ? "G B" : "K B");
            if (c.R.None) break;
            if (c.R.Is("G")) { frame = false; continue; }
            if (c.R.Is("K")) { frame = true; continue; }
            List<double[]>? pts = null;
            var open = false;
            // The boundary comes from one of three sources. B picks an entity and uses its loop
            // with the largest absolute area. Frame mode takes two corners, which must differ by
            // more than 500 on both axes, and marks the room as open. Otherwise the room is found
            // around the click with RoomAt.
            if (c.R.Is("B"))
            {
                yield return c.Pick("chọn polyline kín / REGION biên phòng",
                    e => e is LwPolyline { IsClosed: true } or Region
                        ? null : "Chỉ chọn polyline kín / REGION.");
                if (c.R.None || c.R.Ent is null) continue;
                var loops = KtEdit.Loops(c.R.Ent);
                if (loops.Count == 0) { c.Note("Không đọc được biên phòng."); continue; }
                pts = KtFurnish.Pts(loops.OrderByDescending(q => Math.Abs(KtWalls.Area(q))).First());
            }
            else if (frame)
            {
                var ax = c.R.X; var ay = c.R.Y;
                var r2 = c.Point("góc đối diện khung phòng", new XY(ax, ay));
                r2.Rubber = (x, y) => [Seg.Line(ax, ay, x, ay), Seg.Line(x, ay, x, y),
                    Seg.Line(x, y, ax, y), Seg.Line(ax, y, ax, ay)];
                yield return r2;
                if (c.R.None || Math.Abs(c.R.X - ax) <= 500 || Math.Abs(c.R.Y - ay) <= 500)
                {
                    c.Note("Khung phòng quá nhỏ hoặc đã hủy."); continue;
                }
                pts = new List<double[]> { new[] { ax, ay }, new[] { c.R.X, ay },
                    new[] { c.R.X, c.R.Y }, new[] { ax, c.R.Y } };
                open = true;
            }
            else
            {
                pts = KtFurnish.RoomAt(c.Doc, c.R.X, c.R.Y, out var mr);
                if (pts is null)
                {
                    c.Note((mr ?? "Không dò được biên phòng.")
                        + " Phòng hở: dùng [Khung 2 diem].");
                    continue;
                }
            }
            // Fewer than 3 boundary points is treated as an unreadable boundary.
            if (pts.Count < 3) { c.Note("Không đọc được biên phòng."); continue; }

            var s = KtFurnish.Begin(c.Ed, kind, pts, KtFurnish.Openings(c.Doc, pts), open);
            foreach (var m in s.Notes) c.Note(m);
            // Without any layouts the room is skipped after its notes are shown.
            if (s.Lays.Count == 0) continue;
            var note = "";
            while (true)
            {
                // When any option is locked, the counter is labelled as positions rather than
                // options.
                var on = TorvoLia.Furnish.LockedKeys(s.O).Count > 0;
                var lab = on
                    ? $"Vị trí {s.Idx + 1}/{s.Lays.Count} (giữ mẫu đã chọn)"
                    : $"Phương án {s.Idx + 1}/{s.Lays.Count}";
                // The accepted keys are every word in upper case plus each word's short form, with
                // CHON as the default.
                var words = "Tiep Truoc Chon " + s.OptKeys + " Huy";
                var r = c.Key($"{(note != "" ? note + " " : "")}{lab}: {s.Cur.Desc} "
                    + $"[{string.Join("/", words.Split(' ').Select(FurnKeyLabel))}] <Chon>",
                    words + " " + string.Join(" ", words.Split(' ').Select(FurnShort)), "CHON");
                // Preview segments are computed once per prompt, and the rubber band returns them
                // regardless of the cursor.
                var segs = TorvoLia.Furnish.PreviewSegs(s.Db, s.Room, s.Cur);
                r.Rubber = (_, _) => segs;
                yield return r;
                // Enter, or a reply matching no word, counts as Chon. Huy leaves the room without
                // placing anything. Chon commits and counts the items. Any other word is applied,
                // and its returned note prefixes the next prompt.
                var act = c.R.None ? "Chon"
                    : words.Split(' ').FirstOrDefault(w => w.ToUpperInvariant() == c.R.Key
                        || FurnShort(w) == c.R.Key) ?? "Chon";
                if (act.Equals("Huy", StringComparison.OrdinalIgnoreCase))
                {
                    c.Note("Đã bỏ qua phòng này.");
                    break;
                }
                if (act.Equals("Chon", StringComparison.OrdinalIgnoreCase))
                {
                    var n = s.Commit();
                    rooms++; items += n; c.Note($"Đã đặt {n} món ({s.Cur.Desc}).");
                    break;
                }
                note = s.Apply(act);
            }
        }
        // The summary appears only if at least one room was furnished.
        if (rooms > 0) c.Note($"{KtFurnish.Names[kind]}: {rooms} phòng, {items} món.");
    }

    /// <summary>Nền thiết bị không in: đưa các hatch nền đặc trong block sang layer
    /// KT-NEN-THIETBI, trên màn hình vẫn thấy bình thường còn bản in chỉ còn nét.</summary>
    private static IEnumerable<Ask> KtFixtureCmd(ScriptCtx c)
    {
        yield return c.Select("chọn các block thiết bị / nội thất (hoặc cả vùng bản vẽ) để "
            + "nền đặc KHÔNG IN, rồi Enter");
        if (c.R.None || c.R.Sel is null) yield break;
        var blocks = c.R.Sel.OfType<Insert>().ToList();
        if (blocks.Count == 0) { c.Note("Không có block nào trong các đối tượng đã chọn."); yield break; }
        var doc = c.Doc;
        // Reference equality lets each block record be scanned once even when many inserts share
        // it. The dynamic definition and every block record whose Source is that definition are
        // also scanned.
        var seen = new HashSet<BlockRecord>(ReferenceEqualityComparer.Instance);
        var hs = new List<Hatch>();
        foreach (var ins in blocks)
        {
            KtFixture.Targets(ins.Block, seen, hs);
            var def = DynBlock.Definition(ins);
            if (def is null) continue;
            KtFixture.Targets(def, seen, hs);
            foreach (var b in doc.BlockRecords.Where(b => b.Source == def).ToList())
                KtFixture.Targets(b, seen, hs);
        }
        if (hs.Count > 0)
        {
            var nl = KtFixture.EnsureLayer(doc);
            // Old layers and colours are captured before the edit so the undo lambda can restore
            // them index by index.
            var oldL = hs.Select(h => h.Layer).ToList();
            var oldC = hs.Select(h => h.Color).ToList();
            // Every insert in the drawing whose block was scanned is passed to RunFn along with
            // the change.
            var fix = doc.Entities.OfType<Insert>().Where(i => i.Block is not null && seen.Contains(i.Block))
                .Cast<Entity>().ToList();
            c.Ed.RunFn("Nền thiết bị không in", () =>
            {
                for (var i = 0; i < hs.Count; i++)
                {
                    // A ByLayer hatch first takes its old layer's colour, so it looks the same on
                    // screen after moving to the new layer.
                    if (hs[i].Color.IsByLayer && oldL[i] is not null) hs[i].Color = oldL[i]!.Color;
                    hs[i].Layer = nl;
                }
            }, () =>
            {
                for (var i = 0; i < hs.Count; i++) { hs[i].Layer = oldL[i]!; hs[i].Color = oldC[i]; }
            }, fix);
        }
        c.Note($"Đã xét {blocks.Count} block: {hs.Count} hatch nền đặc chuyển sang layer KT-NEN-THIETBI "
            + $"(không in) — trên màn hình vẫn che, bản in chỉ còn nét.");
    }

    private static void RegKtKl()
    {
        Reg("TSON", "TRÁT / SƠN TRONG NHÀ", "TSON", KlRoomFin);
        Reg("TNGOAI", "TRÁT / SƠN MẶT NGOÀI", "TNGOAI", KlExt);
        Reg("THKL", "BẢNG TỔNG HỢP KHỐI LƯỢNG", "THKL", KlSummary);
        Reg("SKL", "SOÁT KHỐI LƯỢNG", "SKL", KlAudit);
    }

    /// <summary>Hai hỏi chung của tính khối lượng: tính toàn bộ hay chỉ một mặt bằng (quét
    /// khung bao mặt bằng cần tính) + tên mặt bằng ghi vào tiêu đề bảng;
    /// got(box,name,next)</summary>
    private static IEnumerable<Ask> KlScopeAsk(ScriptCtx c,
        Action<double[]?, string, bool> got)
    {
        // got(box, name, next): T gives a null box, an empty name and next=true. Cancelling at
        // either corner gives next=false. Any other reply goes on to the box. The box is stored as
        // min x, min y, max x, max y.
        yield return c.Key("phạm vi tính khối lượng [T = tất cả bản vẽ / C = chọn một mặt bằng]",
            "T C", "C");
        if (c.R.Is("T")) { got(null, "", true); yield break; }
        yield return c.Point("quét khung bao MẶT BẰNG cần tính — góc thứ nhất");
        if (c.R.None) { got(null, null!, false); yield break; }
        var x0 = c.R.X; var y0 = c.R.Y;
        var r = c.Point("góc đối diện", new XY(x0, y0));
        r.Rubber = (x, y) => [Seg.Line(x0, y0, x, y0), Seg.Line(x, y0, x, y), Seg.Line(x, y, x0, y),
            Seg.Line(x0, y, x0, y0)];
        yield return r;
        if (c.R.None) { got(null, null!, false); yield break; }
        var box = new[] { Math.Min(x0, c.R.X), Math.Min(y0, c.R.Y), Math.Max(x0, c.R.X),
            Math.Max(y0, c.R.Y) };
        yield return c.Text("tên mặt bằng ghi vào tiêu đề bảng (Enter = bỏ trống)", "", true);
        var nm = c.R.None ? "" : (c.R.Text ?? "").Trim();
        // The title name is trimmed and cut to 60 characters.
        if (nm.Length > 60) nm = nm[..60];
        got(box, nm, true);
    }

    /// <summary>
    /// The name is appended after " - " only when it is non-empty.
    /// </summary>
    private static string KlTitle(string title, string name)
        => string.IsNullOrEmpty(name) ? title : $"{title} - {name}";

    /// <summary>Tường chứa cửa thiếu chiều cao không tính được khối xây: cho gán nhanh chiều
    /// cao một lần cho các cửa này (cửa đã có chiều cao giữ nguyên)</summary>
    private static IEnumerable<Ask> KlDoorsAsk(ScriptCtx c, KtKl.Ctx kc)
    {
        // Does nothing when every door has a height. Answering K leaves the doors unchanged.
        var missing = KtKl.DoorsMissing(kc);
        if (missing.Count == 0) yield break;
        c.Note($"{missing.Count} cửa chưa có chiều cao: tường chứa các cửa này sẽ KHÔNG tính "
            + "được khối xây.");
        yield return c.Key("gán nhanh chiều cao cho các cửa này? [C = có / K = không]", "C K", "C");
        if (c.R.Is("K")) yield break;
        yield return c.Number("cao cửa đi mm", 2200);
        // Blank or non-positive heights fall back to 2200 and 1400. The sill may be 0 and falls
        // back to 900 only when blank or negative. Note the argument order dh, bz, wh in
        // DoorsDefault.
        var dh = c.R.None || c.R.Num <= 0 ? 2200 : c.R.Num;
        yield return c.Number("cao cửa sổ mm", 1400);
        var wh = c.R.None || c.R.Num <= 0 ? 1400 : c.R.Num;
        yield return c.Number("cao bệ cửa sổ mm", 900);
        var bz = c.R.None || c.R.Num < 0 ? 900 : c.R.Num;
        c.Note($"Đã gán cho {KtKl.DoorsDefault(c.Ed, kc, missing, dh, bz, wh)} cửa (sửa từng cửa bằng GCAO → Cửa).");
    }
}
