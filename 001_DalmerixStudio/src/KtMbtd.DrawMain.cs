/*
 * Draws a whole floor-plan set into the current CAD document as one editor step. It parses an
 * s-expression list of storeys, then for each storey draws walls, columns, the title block,
 * openings, steps, lifts, stairs, furniture, axes, dimensions, section marks and room labels, and
 * records each floor in a DrawInfo that the hooks read. After the floor loop it draws the roof,
 * the declared sections and elevations, the deferred door tags for each floor box, an optional
 * door schedule and the post-draw hooks. A Ctx instance carries counters, failure lists and
 * per-floor scratch data between helpers. Most failures in a stage are caught and turned into
 * lines of the returned summary instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;


using static Dalmerix.Studio.KtMbD;
namespace Dalmerix.Studio;

/// <summary>Vẽ mặt bằng tự động (MBTD): đọc dữ liệu các tầng và vẽ mặt bằng, mặt cắt, mặt đứng lên bản vẽ hiện tại.</summary>
public static partial class KtMbtd
{
    /// <summary>
    /// Takes the storey data as s-expression text and returns a message for the user. On unreadable
    /// data it returns a parse error and draws nothing; otherwise it returns a summary with counts,
    /// elapsed time and collected notes.
    /// </summary>
    public static string Draw(CadEditor ed, string data)
    {
        var sw = Stopwatch.StartNew();
        // The profiling stopwatch exists only when CadEditor.Prof is set. Each CadEditor.PT
        // checkpoint below receives it, and it may be null.
        var prof = CadEditor.Prof != null ? Stopwatch.StartNew() : null;
        // L yields null when the parsed top level is not a list, which is the only reason Draw
        // returns early.
        var all = L(KtSection.ReadSexp(data));
        if (all == null) return "Dữ liệu mặt bằng tự động không đọc được.";

        var g = new Ctx { Ed = ed, Doc = ed.Doc, S = KtDims.Scale(ed.Doc),
            LibDir = KtDoors.FindLibrary() };
        // Each plan option flag is read once here, so flags changed during the run have no effect
        // on this drawing.
        bool furn = TorvoLia.PlanState.Flag("furn");
        bool lab  = TorvoLia.PlanState.Flag("label");
        bool dim  = TorvoLia.PlanState.Flag("dim");
        bool axes = TorvoLia.PlanState.Flag("axes");
        var infoN = new List<string>();
        PrefetchLibs(furn);
        var draw = new DrawInfo
        {
            Ed = ed, Doc = ed.Doc, S = g.S,
            Plan = TorvoLia.MbtdCmds.dPlan,
            Ox = TorvoLia.MbtdCmds.dOx, Oy = TorvoLia.MbtdCmds.dOy,
            Ux = TorvoLia.MbtdCmds.dUx, Uy = TorvoLia.MbtdCmds.dUy,
            Step = TorvoLia.MbtdCmds.dStep,
            Data = all, Furn = furn, Label = lab, Dim = dim, Axes = axes,
            Cut = TorvoLia.PlanState.Flag("cut"), Elev = TorvoLia.PlanState.Flag("elev"),
            Steps = TorvoLia.PlanState.Flag("steps"), Sets = TorvoLia.PlanState.Flag("sets"), Info = infoN,
        };
        // The editor's per-step handler is cleared for the whole run, and the finally block puts
        // the saved one back even when drawing throws.
        var afterKeep = ed.AfterStep; ed.AfterStep = null; // tắt xử lý sau từng bước trong lúc vẽ
        using var progress = Progress.Begin(null, true);
        // The caller's door-tag deferral setting is saved here because it is restored twice: just
        // before door tags are written, and again in finally.
        bool tagSave = KtDoors.TagDefer;
        // Begin here and End in finally wrap everything drawn into one editor step, which is why
        // the summary says a single Ctrl+Z undoes it.
        ed.Begin("Mặt bằng tự động");
        try
        {
            KtDoors.TagDefer = true; // hoãn ghi ký hiệu cửa đến cuối
            KtDoors.KtTextStyle(g.Doc); // kiểu chữ cho bản vẽ
            // Đối tượng có sẵn trước khi vẽ.
            var pre = new HashSet<ulong>(g.Doc.Entities.Select(e => e.Handle));
            // The handles of entities that existed before drawing are kept so that later steps can
            // select only blocks inserted by this run.
            draw.Pre = pre;
            // Each of these layer names is passed to Lay before anything is drawn on it.
            foreach (var ln in new[] { "KT-TUONG", "KT-HATCH", "KT-COT", "KT-GHICHU",
                         "KT-LANCAN", "KT-CHITIET", "KT-BIEN-PHONG" })
                Lay(g, ln);

            // When no step data exists, steps stays null, nF stays 0 and shift stays null, so
            // titles are not moved and the ground floor gets no step allowance in its dimensions.
            List<object> steps = null; int nF = 0; double[] shift = null;
            string sT = TorvoLia.MbtdCmds.StepsStr(Ground());
            if (sT != null)
            {
                var st = L(KtSection.ReadSexp(sT));
                if (st != null && st.Count > 0)
                {
                    steps = st;
                    // Only the first step record is read here: field 0 becomes nF, and fields 1 to
                    // 4 must all be points for FSteps and the title shift to be set.
                    var e0 = L(st[0]); nF = (int)D(At(e0, 0));
                    var c4 = new[] { P(At(e0, 1)), P(At(e0, 2)), P(At(e0, 3)), P(At(e0, 4)) };
                    if (c4.All(x => x != null))
                    {
                        // FSteps is eight coordinates with one decimal, followed by nF. For
                        // example, corners (0,0) (1200,0) (1200,900) (0,900) with nF 3 give "0.0
                        // 0.0 1200.0 0.0 1200.0 900.0 0.0 900.0 3". Sections and elevations reuse
                        // this string.
                        g.FSteps = string.Join(" ", c4.Select(x => x[0].ToString("0.0", IC) + " " + x[1].ToString("0.0", IC))) + " " + nF.ToString(IC);
                        // Tiêu đề dời ra ngoài theo hướng tam cấp.
                        double ss = Math.Sqrt((c4[3][0] - c4[0][0]) * (c4[3][0] - c4[0][0]) + (c4[3][1] - c4[0][1]) * (c4[3][1] - c4[0][1]));
                        // The shift points from corner 0 to corner 3 and has length ss + 500. For
                        // example, corner 0 at (0,0) and corner 3 at (0,1200) give ss 1200 and
                        // shift (0,1700). Math.Max(1, ss) keeps the division defined when the
                        // corners coincide, and in that case the shift is zero.
                        shift = new[] { (c4[3][0] - c4[0][0]) / Math.Max(1, ss) * (ss + 500), (c4[3][1] - c4[0][1]) / Math.Max(1, ss) * (ss + 500) };
                    }
                }
            }
            draw.StepsData = steps; draw.FSteps = g.FSteps; draw.TitleShift = shift;

            // Đường cắt (đọc trước để đặt ký hiệu cắt trên mặt bằng).
            var storeys = TorvoLia.MbtdCmds.dStoreys;
            string cutsT = TorvoLia.MbtdCmds.CutsStr();
            // Only the first two points of each cut are kept here, so section marks can be placed
            // on the plans. The full cut list is parsed again after the floor loop to draw the
            // sections.
            var cutLines = new List<double[][]>();
            if (cutsT != null)
                foreach (var cu in L(KtSection.ReadSexp(cutsT)) ?? new List<object>())
                {
                    var pr = L(cu); // (nhãn p1 p2 p3 p4 stops)
                    var ca = P(At(pr, 1)); var cb = P(At(pr, 2));
                    if (ca != null && cb != null) cutLines.Add(new[] { ca, cb });
                }

            // Progress is split into three bands: floor plans from 0 to 0.65, sections up to 0.85,
            // and elevations up to 1.
            progress.Phase("Mặt bằng các tầng", 0, 0.65);
            int ord = 0;
            foreach (var fraw in all)
            {
                var f = L(fraw);
                // Records with fewer than 15 fields are skipped silently. They advance neither the
                // progress counter nor g.Floors.
                if (f == null || f.Count < 15) continue;
                string title = At(f, 0) as string ?? "";
                int idx = (int)D(At(f, 2));
                progress.Report(ord++, all.Count, title);
                int ix = title.IndexOf("MẶT BẰNG ", StringComparison.Ordinal);
                // Only the first occurrence of the prefix is removed. For example, "MẶT BẰNG TẦNG
                // 2" gives the level "TẦNG 2", and a title without the prefix is used unchanged.
                string level = ix >= 0 ? title.Remove(ix, "MẶT BẰNG ".Length) : title;
                var nameR = L(At(f, 12));
                var rooms = L(At(f, 6)) ?? new List<object>();
                // Field 12 holds the floor's elevation, height and code, in that order. A missing
                // or empty list gives elevation 0.
                g.Z = nameR != null && nameR.Count > 0 ? D(nameR[0]) : 0;
                // LvQ is refilled while the floor is drawn and consumed by LvTag near the end of
                // the same iteration, so it has to start empty.
                g.Fi = idx; g.Main = MainRoom(rooms); g.LvQ.Clear();
                var df = new DrawFloor { Index = idx, Title = title, Level = level, Rec = f,
                    Z = g.Z, H = nameR != null && nameR.Count > 1 ? D(nameR[1]) : 0,
                    Code = At(nameR, 2) as string };
                // Đối tượng có sẵn trước khi vẽ tầng.
                g.FloorPre = new HashSet<ulong>(g.Doc.Entities.Select(e => e.Handle));

                CadEditor.PT("", prof);
                Region roofR = null;
                List<Entity> nameEnts = null;
                // Walls, columns and the title share one try. A wall failure therefore also skips
                // the columns and the title, and nameEnts stays null for PlaceAnno.
                try
                {
                    roofR = Walls(g, L(At(f, 5)), nameR);
                    Cols(g, L(At(f, 9)), roofR);
                    // Tên tầng + tỉ lệ bằng MText.
                    var tp = P(At(f, 1));
                    if (tp != null)
                    {
                        if (shift != null) tp = new[] { tp[0] + shift[0], tp[1] + shift[1] };
                        df.TitlePt = tp;
                        // Text sizes follow the drawing scale. For example, S = 100 gives a
                        // 12000-high title, a 6000-high scale line placed 550 below it, and the
                        // area text 950 below the title point.
                        double th = 120 * g.S;
                        var ents = new List<Entity>
                        {
                            MTextAt(g, tp[0], tp[1], th, "\\L" + title + "\\l", 5 * g.S),
                            MTextAt(g, tp[0], tp[1] - 5.5 * g.S, 60 * g.S, "TỈ LỆ 1:" + g.S.ToString("0", IC), 3 * g.S),
                        };
                        // Diện tích dưới tỉ lệ.
                        var at = AreaText(g, tp[0], tp[1] - 9.5 * g.S, At(f, 16), level);
                        if (at != null) ents.Add(at);
                        g.Ed.AddEntities(ents, "Tên tầng");
                        nameEnts = ents;
                    }
                }
                catch (Exception wex) { infoN.Add(title + ": lỗi tường - " + wex.Message); }

                CadEditor.PT("", prof);
                foreach (var dv in L(At(f, 7)) ?? new List<object>())
                {
                    // Each opening is tried on its own, so one bad opening does not stop the rest.
                    // The failure note uses field 2 of the opening as its name.
                    try { if (Open(g, L(dv))) g.Doors++; }
                    catch (Exception dex) { g.Fail.Add((At(L(dv), 2) as string) + ": " + dex.Message); }
                }

                CadEditor.PT("", prof);
                // Steps are drawn only on the floor with index 0, and a step failure is added to
                // the notes instead of stopping the floor.
                if (idx == 0 && steps != null) foreach (var sv in steps) // tam cấp chỉ tầng 0
                    try { Steps(g, L(sv)); } catch (Exception sex) { infoN.Add("tam cấp: " + sex.Message); }
                foreach (var lv in L(At(f, 10)) ?? new List<object>())
                    try { Lift(g, L(lv)); } catch (Exception lex) { g.Fail.Add("thang máy: " + lex.Message); }
                var stairs = new List<object>();
                if (!Nil(At(f, 8))) stairs.Add(At(f, 8));
                stairs.AddRange(L(At(f, 11)) ?? new List<object>());
                // Field 8 holds one stair unless it is nil, and field 11 holds a list of stairs.
                // Unlike the other stages, Stair is not inside a try, so its exception leaves
                // Draw, although the finally block still restores the editor state.
                foreach (var st in stairs) Stair(g, L(st));

                CadEditor.PT("", prof);
                foreach (var rv in rooms)
                {
                    var rm = L(rv);
                    // Rooms with a nonzero field 7 get no furniture. USER rooms take their
                    // furniture from the text in field 8 even when the furniture flag is off, and
                    // other typed rooms get automatic furniture only when the flag is on.
                    if (rm == null || D(At(rm, 7)) != 0) continue; // ngoài biên không đồ đạc
                    string type = At(rm, 5) as string ?? "";
                    if (type == "USER") g.Furn += UserFurn(g, At(rm, 8) as string);
                    else if (furn && type != "") g.Furn += AutoFurn(g, rm, type);
                }

                CadEditor.PT("", prof);
                var lotR = L(At(f, 14));
                double[] box = null; double[][] lot = null;
                // The lot record needs four corner points plus an angle at index 4. The
                // axis-aligned box around the four corners drives dimensions, labels and the floor
                // frame.
                if (lotR != null && lotR.Count >= 5)
                {
                    var lq = new[] { P(lotR[0]), P(lotR[1]), P(lotR[2]), P(lotR[3]) };
                    if (lq.All(x => x != null))
                    {
                        lot = lq;
                        box = new[] { lot.Min(q => q[0]), lot.Min(q => q[1]), lot.Max(q => q[0]), lot.Max(q => q[1]) };
                    }
                }
                df.Lot = lot; df.Box = box;
                // The angle is stored as degrees times 1000, so 90000 becomes 90. Without a lot
                // the angle is 0.
                df.Ang = lot != null ? D(lotR[4]) / 1000.0 : 0; // góc ghi theo độ x1000
                // A region from the declared storeys is attached only when the floor index is in
                // range and that storey has a region.
                if (storeys != null && idx >= 0 && idx < storeys.Count && storeys[idx].HasRegion)
                    df.Region = storeys[idx];
                var cen = axes ? L(At(f, 13)) : null;
                if (cen != null && cen.Count == 0) cen = null;
                // Hướng lô: gốc và vectơ đơn vị của cạnh đầu.
                double[] bA = null;
                if (lot != null)
                {
                    // bA holds the lot origin and the unit vector along its first edge. If that
                    // edge is 1 unit or shorter, bA stays null, axes are drawn by Axes instead of
                    // AxisLines, and PlaceAnno is skipped.
                    double lx = lot[1][0] - lot[0][0], ly = lot[1][1] - lot[0][1], ll = Math.Sqrt(lx * lx + ly * ly);
                    if (ll > 1) bA = new[] { lot[0][0], lot[0][1], lx / ll, ly / ll };
                }
                List<Line> axL = null;
                if (cen != null)
                {
                    try { if (bA != null) axL = AxisLines(g, cen); else Axes(g, cen); }
                    catch (Exception axEx) { infoN.Add("trục: " + axEx.Message); }
                }

                CadEditor.PT("", prof);
                // NaN marks a side that has no exterior or inner dimension line. Dim fills in the
                // sides it draws, and later steps test for NaN.
                var dimEx = new[] { double.NaN, double.NaN, double.NaN, double.NaN };
                var dimIn = (double[])dimEx.Clone();
                if (dim && box != null)
                {
                    // Side 0 uses the larger of the Recess2 value and the step allowance plus
                    // Recess. For example, the ground floor with nF 3 gets 300×3+500 = 1400 plus
                    // Recess. The other three sides use Recess2 only.
                    var rc = new[] { Math.Max((idx == 0 && nF > 0 ? 300.0 * nF + 500 : 0) + Recess(f, lot), Recess2(f, lot, 0)),
                        Recess2(f, lot, 1), Recess2(f, lot, 2), Recess2(f, lot, 3) };
                    // The dimensioned box is the lot box grown by 400 on every side.
                    try { Dim(g, new[] { box[0] - 400, box[1] - 400, box[2] + 400, box[3] + 400 }, df.Ang, rc, bA, dimEx, dimIn); }
                    catch (Exception dex) { infoN.Add(title + ": lỗi DIM - " + dex.Message); }
                }

                CadEditor.PT("", prof);
                // Hộp ngoài: khung bao của tường và cột.
                g.OutObs = new List<double[]>(); g.OutBox = box;
                // Wall and column records can hold their point list directly or nested as the
                // first element. Each record with at least three points adds its bounding box to
                // OutObs.
                foreach (var ob in (L(At(f, 5)) ?? new List<object>()).Concat(L(At(f, 9)) ?? new List<object>()))
                {
                    var oq = L(ob); var op = oq != null && oq.Count > 0 && L(oq[0]) != null ? Flat(oq[0]) : Flat(ob);
                    if (op.Count >= 3) g.OutObs.Add(new[] { op.Min(qq => qq[0]), op.Min(qq => qq[1]), op.Max(qq => qq[0]), op.Max(qq => qq[1]) });
                }
                // Thu hộp ngoài vào trong các đường kích thước trong.
                if (bA != null && box != null && dimIn.Any(v => !double.IsNaN(v)))
                {
                    // The outer box is shrunk in lot-local coordinates to lie one S inside every
                    // inner dimension line and inside lot corners 0 and 2. A side with no inner
                    // line is bounded by ±1e9, so only the lot limits it. If the result is empty,
                    // OutBox stays the plain lot box; otherwise the four local corners are mapped
                    // back and boxed.
                    var cn = new[] { LocOf(bA, lot[0][0], lot[0][1]), LocOf(bA, lot[2][0], lot[2][1]) };
                    double x0 = double.IsNaN(dimIn[3]) ? -1e9 : dimIn[3] + g.S, x1 = double.IsNaN(dimIn[1]) ? 1e9 : dimIn[1] - g.S;
                    double y0 = double.IsNaN(dimIn[0]) ? -1e9 : dimIn[0] + g.S, y1 = double.IsNaN(dimIn[2]) ? 1e9 : dimIn[2] - g.S;
                    x0 = Math.Max(x0, Math.Min(cn[0][0], cn[1][0])); x1 = Math.Min(x1, Math.Max(cn[0][0], cn[1][0]));
                    y0 = Math.Max(y0, Math.Min(cn[0][1], cn[1][1])); y1 = Math.Min(y1, Math.Max(cn[0][1], cn[1][1]));
                    if (x1 > x0 && y1 > y0)
                    {
                        var qq = new[] { WorldOf(bA, x0, y0), WorldOf(bA, x1, y0), WorldOf(bA, x1, y1), WorldOf(bA, x0, y1) };
                        g.OutBox = new[] { qq.Min(q => q[0]), qq.Min(q => q[1]), qq.Max(q => q[0]), qq.Max(q => q[1]) };
                    }
                }
                // Ký hiệu mặt cắt và vòng trục.
                if (bA != null)
                    try { PlaceAnno(g, f, bA, idx, idx == 0 ? steps : null, cen, axL, dimEx, cutLines, nameEnts, df, storeys); }
                    catch (Exception axx) { infoN.Add(title + ": vòng trục / ký hiệu cắt - " + axx.Message); { TorvoLia.RibbonUi.Log("MBTD vong truc: " + axx); } }

                CadEditor.PT("", prof);
                // Room polygons come from field 3, and only those with at least three points are
                // kept.
                var allRooms = rooms.Select(r0 => Flat(At(L(r0), 3))).Where(q => q.Count >= 3).ToList();
                if (lab)
                {
                    // The boxes that labels must avoid are the furniture boxes inside the lot plus
                    // this floor's column boxes. A floor without a lot starts with no furniture
                    // boxes.
                    var ins = box != null ? FurnBoxes(g, box, false) : new List<double[]>();
                    // Khung bao của cột trên tầng; tầng không cột thì trống.
                    g.ColBoxes.Clear();
                    foreach (var fcv in L(At(f, 9)) ?? new List<object>())
                    {
                        var fcr = L(fcv);
                        var pts = fcr != null && fcr.Count > 0 && L(fcr[0]) != null ? Flat(fcr[0]) : Flat(fcv);
                        if (pts.Count >= 3)
                            g.ColBoxes.Add(new[] { pts.Min(q => q[0]), pts.Min(q => q[1]), pts.Max(q => q[0]), pts.Max(q => q[1]) });
                    }
                    ins.AddRange(g.ColBoxes);
                    g.RoomPolys = allRooms;
                    g.Placed.Clear();
                    // RoomCirc uses the same at-least-three-points filter as allRooms, so the two
                    // lists stay index-aligned.
                    g.RoomCirc = rooms.Where(r0 => Flat(At(L(r0), 3)).Count >= 3)
                        .Select(r0 => CircKinds.Contains((At(L(r0), 0) as string) ?? "")).ToList();
                    // Stair drawings are searched up to 3000 beyond the lot box and dimension
                    // texts up to 6000 beyond it. Without a lot, both lists are empty.
                    g.StairInk = box != null ? StairInkBoxes(g.Doc, new[] { box[0] - 3000, box[1] - 3000, box[2] + 3000, box[3] + 3000 }, g.S) : new List<double[]>();
                    g.DimText = box != null ? DimTBoxes(g, new[] { box[0] - 6000, box[1] - 6000, box[2] + 6000, box[3] + 6000 }) : new List<double[]>();
                    // Lượt đầu; phòng chưa đặt được thì thử lại ở lượt sau.
                    var laterR = new List<object>();
                    // The first pass calls Room with true. Rooms that return false are retried
                    // once with false, after the other rooms have been placed and recorded in
                    // g.Placed.
                    foreach (var r0 in rooms) { try { if (!Room(g, L(r0), level, ins, box, true)) laterR.Add(r0); } catch (Exception rex) { infoN.Add("phòng: " + rex.Message); } }
                    foreach (var r0 in laterR) { try { Room(g, L(r0), level, ins, box, false); } catch (Exception rex) { infoN.Add("phòng: " + rex.Message); } }
                }

                CadEditor.PT("", prof);
                if (box != null)
                {
                // Đồng bộ nhãn các cửa mới vẽ quanh tầng (hai lượt) trước khi dọn chữ cửa.
                if (lab && LabelPass)
                {
                    // Only door and opening blocks inserted by this run whose insert point is
                    // within 1500 of the lot box are synced. Each sync runs twice, and errors from
                    // it are ignored.
                    var r2 = new[] { box[0] - 1500, box[1] - 1500, box[2] + 1500, box[3] + 1500 };
                    var invs = g.Doc.Entities.OfType<Insert>().Where(iv =>
                        !pre.Contains(iv.Handle) && (Kx.Has(iv, "KT_OPENING") || Kx.Has(iv, "KT_DOOR"))
                        && iv.InsertPoint.X >= r2[0] && iv.InsertPoint.X <= r2[2]
                        && iv.InsertPoint.Y >= r2[1] && iv.InsertPoint.Y <= r2[3]).ToList();
                    for (int ppass = 0; ppass < 2; ppass++)
                        foreach (var dv in invs) try { KtDoors.LabelSync(g.Ed, dv, true); } catch { }
                }
                // TidyTags (dọn chữ cửa).
                try { TidyTags(g, box, allRooms); } catch (Exception tgex) { TorvoLia.RibbonUi.Log("MBTD don chu cua: " + tgex); }
                // TidyRooms (dọn nhãn phòng trên tầng).
                if (lab) try { TidyRooms(g, box, allRooms); } catch (Exception tgex) { TorvoLia.RibbonUi.Log("MBTD don nhan phong: " + tgex); }
                }

                CadEditor.PT("", prof);
                g.LvBoxes.Clear();
                // Every queued item is tagged separately, and a failing item is only logged.
                foreach (var rq in g.LvQ) try { LvTag(g, rq); } catch (Exception lex) { TorvoLia.RibbonUi.Log("MBTD o cot san: " + lex.Message); }
                // Floors without a lot keep a null frame. They then get no door tags and are left
                // out of the door schedule.
                if (box != null) df.Fbx = new[] { box[0] - 1500, box[1] - 1500, box[2] + 1500, box[3] + 1500 };
                draw.Floors.Add(df);
                // draw.Floor points at the current floor only while its hooks run, and it is reset
                // to null after the loop.
                draw.Floor = df;

                // Hook sau mỗi tầng.
                CadEditor.PT("", prof);
                // PostFloor hooks run after the floor is fully drawn, labeled and recorded in
                // draw.Floors.
                RunHooks(PostFloor, draw, title);
                CadEditor.PT("", prof);
                g.Floors++;
            }
            draw.Floor = null;
            // Tang and Roof run once after all floors. A non-empty result from either becomes a
            // summary note.
            var atk = Tang(g);
            if (atk != null) infoN.Add(atk);
            try { var rfn = Roof(g); if (!string.IsNullOrEmpty(rfn)) infoN.Add(rfn); } // vẽ mái
            catch (Exception rfx) { infoN.Add("Không vẽ được mái: " + rfx.Message); }

            // Mặt cắt theo danh sách đã khai báo.
            CadEditor.PT("", prof);
            progress.Phase("Mặt cắt", 0.65, 0.85);
            var cutTags = new List<double[]>();
            // The cut list is parsed again here for full section data. An unnamed cut is called
            // "A-A", and its stop points come from field 5.
            if (cutsT != null)
                foreach (var cv in L(KtSection.ReadSexp(cutsT)) ?? new List<object>())
                {
                    var cr = L(cv); string cname = At(cr, 0) as string ?? "A-A";
                    var stops = (L(At(cr, 5)) ?? new List<object>()).Select(P).Where(q => q != null).ToList();
                    string err;
                    try { err = Section(g, cname, P(At(cr, 1)), P(At(cr, 2)), P(At(cr, 3)), P(At(cr, 4)), stops, g.FSteps, cutTags); }
                    catch (Exception cex) { err = cex.Message; }
                    if (err != null) infoN.Add("Mặt cắt " + cname + ": lỗi - " + err); else g.Cuts++;
                    // Every cut record is added to draw.Cuts, including failed ones, so the
                    // schedule placement and hooks see all declared cuts.
                    draw.Cuts.Add(cv);
                }
            if (g.Cuts > 0) infoN.Add("Đã vẽ " + g.Cuts + " mặt cắt (MCAT, theo cao tầng đã khai báo).");
            CadEditor.PT("", prof);

            // Mặt đứng theo danh sách đã khai báo.
            progress.Phase("Mặt đứng", 0.85, 1);
            string eT = TorvoLia.MbtdCmds.ElevsStr();
            var etags = new List<double[]>();
            if (eT != null)
                foreach (var ev2 in L(KtSection.ReadSexp(eT)) ?? new List<object>())
                {
                    var ec = L(ev2); string ename = At(ec, 0) as string ?? "MẶT ĐỨNG";
                    var eV = KtSection.ElevV(ename, g.FSteps);
                    int dIx = eV.FindIndex(kv => kv.Key == "depth");
                    // The default depth from ElevV is replaced by field 5 rounded to a whole
                    // number, and the kind entry is put first.
                    eV[dIx] = new KeyValuePair<string, string>("depth", D(At(ec, 5)).ToString("0", IC));
                    eV.Insert(0, new KeyValuePair<string, string>("kind", "elev"));
                    var ev3 = new KtSection.In { V = eV, P1 = P(At(ec, 1)), P2 = P(At(ec, 2)), VV = P(At(ec, 3)), PZ = P(At(ec, 4)) };
                    string err;
                    // An elevation without its first point or its height point is reported as bad
                    // data without calling Put.
                    try { err = ev3.P1 == null || ev3.PZ == null ? "dữ liệu sai" : Put(g, ev3, "Mặt đứng", etags); }
                    catch (Exception vex) { err = vex.Message; }
                    if (err != null) infoN.Add(ename + ": lỗi - " + err); else g.Elevs++;
                    draw.Elevs.Add(ev2);
                }
            if (g.Elevs > 0) infoN.Add("Đã vẽ " + g.Elevs + " mặt đứng (theo mặt bằng từng tầng).");
            CadEditor.PT("", prof);

            // Bật lại ghi ký hiệu cửa rồi ghi cho từng tầng.
            KtDoors.TagDefer = tagSave;
            // Deferral was switched back just before this, so DoorTagsIn writes the tags. Each
            // floor frame is grown by a further 4500 per side for this search.
            var withF = draw.Floors.Where(f => f.Fbx != null).ToList();
            foreach (var f in withF)
                try { g.DoorTags += KtDoors.DoorTagsIn(g.Ed, new[] { f.Fbx[0] - 4500, f.Fbx[1] - 4500, f.Fbx[2] + 4500, f.Fbx[3] + 4500 }); }
                catch (Exception dex) { TorvoLia.RibbonUi.Log("MBTD ky hieu cua: " + dex); }
            CadEditor.PT("", prof);
            // Bảng thống kê cửa.
            if (withF.Count > 0 && DoorTableOn)
                try
                {
                    // The schedule position depends on the cut and elevation records and the
                    // framed floors. A null position skips the schedule.
                    draw.TablePt = TablePt(draw.Cuts.Concat(draw.Elevs).ToList(), withF);
                    if (draw.TablePt != null)
                    {
                        draw.DoorKinds = DoorTable(g, withF, draw.TablePt, out draw.TableBox);
                        if (draw.DoorKinds > 0) infoN.Add("Bảng thống kê cửa: " + draw.DoorKinds + " loại.");
                    }
                }
                catch (Exception dtx) { TorvoLia.RibbonUi.Log("MBTD bang cua: " + dtx); infoN.Add("Bảng thống kê cửa: lỗi - " + dtx.Message); }
            // Các phần vẽ thêm, chạy sau cùng.
            CadEditor.PT("", prof);
            RunHooks(PostDraw, draw, "Phần vẽ thêm");
            CadEditor.PT("", prof);
        }
        finally { KtDoors.TagDefer = tagSave; ed.End(); ed.AfterStep = afterKeep; }

        CadEditor.PT("", prof);
        // Elapsed time is shown in seconds with one decimal, so 12345 ms reads "12.3 s". The
        // furniture count appears only when it is above zero.
        string res = "Mặt bằng tự động: " + g.Floors + " tầng, " + g.Doors + " cửa / cửa sổ, " + g.Rooms + " phòng"
                   + (g.Furn > 0 ? ", " + g.Furn + " món nội thất" : "") + " (" + (sw.ElapsedMilliseconds / 1000.0).ToString("0.0", IC) + " s). Ctrl+Z để hoàn tác.";
        if (infoN.Count > 0) res += "\n  " + string.Join("\n  ", infoN);
        // Each missing library template is listed once. A hint is added when no library folder was
        // found.
        if (g.Miss.Count > 0) res += "\n  Thiếu mẫu thư viện: " + string.Join(", ", g.Miss.Distinct()) + (g.LibDir == null ? " (chưa có thư viện By Category)" : "");
        if (g.NoWall > 0) res += "\n  " + g.NoWall + " cửa không tìm thấy tường.";
        // Placement failures and notes are deduplicated, so an error repeated across floors is
        // reported once.
        foreach (var fc in g.Fail.Distinct()) res += "\n  Không đặt được " + fc;
        foreach (var n in g.Notes.Distinct()) res += "\n  " + n;
        return res;
    }

}
