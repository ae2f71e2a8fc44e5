/*
 * Implements interactive commands as coroutines: each one yields an Ask prompt, and after the host
 * replies it reads the answer from c.R before going on. BarSummaryCmd merges steel bars from
 * schedule tables and from drawn bars into per-diameter totals, then either reports them or
 * inserts a summary table. WalkCmd and WalkPlayCmd share a flow through the WalkRoute and
 * WalkEyeSpeed sub-coroutines. They forward each yielded prompt, and both helpers fill the same
 * plan list and Opts object, with the route saved in the project for reuse. XBindCmd copies
 * entries that match patterns from xref files through per-xref binders and registers a single
 * undoable step. RegWalk and RegXref pass command names and handlers to Reg.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using Avalonia;
using CSMath;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// Each source adds (diameter, metres, kg) triples to one list, so table rows and drawn bars of
    /// the same diameter are added together.
    /// </summary>
    private static IEnumerable<Ask> BarSummaryCmd(ScriptCtx c)
    {
        yield return c.Select("chọn thanh thép / bảng thống kê cần tổng hợp (Enter = cả bản vẽ)");
        // An empty reply or an empty selection falls back to every entity in the editor's space.
        List<Entity> all = c.R.None || c.R.Sel == null || c.R.Sel.Count <= 0
            ? c.Ed.Space.Entities.ToList() : c.R.Sel.ToList();
        var bo = new List<Tuple<double, double, double>>(); // (dia, dai m, kg)
        foreach (TableEntity tb in all.OfType<TableEntity>()
                     .Where(t => Kx.Has(t, TktApp)
                                 && (Kx.Values(t, TktApp).FirstOrDefault() as string) != "THT"))
            bo.AddRange(TableBars(tb));                 // bảng Dcadi thống kê
        var lines = all.Where(e => !(e is TableEntity)).ToList();
        // Schedule is called only when at least one non-table entity yields a bar from BarOf.
        if (lines.Any(e => BarOf(e) != null)) // thanh thép vẽ trong tập chọn
        {
            List<string[]> gi; double klg;
            foreach (Bar b in Schedule(lines, 1, out gi, out klg))
            {
                // For example, 12 bars of length 2500 give 30.00 m, and at a KgPerM of 0.888 that
                // is 26.64 kg.
                double mt = b.Count * b.Len / 1000.0;    // m thẳng tổng
                bo.Add(Tuple.Create(b.Dia, mt, mt * b.KgPerM));
            }
        }
        if (bo.Count == 0)
        {
            c.Note("Không có thanh thép / bảng thống kê Lorlefen trong tập chọn");
            yield break;
        }
        // Grouping uses exact double equality on the diameter, and the groups are listed in
        // ascending diameter order.
        List<IGrouping<double, Tuple<double, double, double>>> gr =
            bo.GroupBy(x => x.Item1).OrderBy(gr => gr.Key).ToList();
        var rows = new List<string[]>();
        double k1 = 0, k2 = 0;
        foreach (IGrouping<double, Tuple<double, double, double>> g in gr)
        {
            double mt = g.Sum(x => x.Item2), kg = g.Sum(x => x.Item3);
            (g.Key <= 10 ? ref k1 : ref k2) += kg;
            rows.Add(new[] { "Ø" + F(g.Key), mt.ToString("0.00", TIC), kg.ToString("0.00", TIC) });
        }
        rows.Add(new[] { "Thép ≤ Ø10", "", k1.ToString("0.00", TIC) });
        rows.Add(new[] { "Thép > Ø10", "", k2.ToString("0.00", TIC) });
        // For example, k1 = 150.5 and k2 = 1849.5 give "2000.00 kg (2.000 T)".
        rows.Add(new[] { "Tổng cộng", "",
            (k1 + k2).ToString("0.00", TIC) + " kg (" + ((k1 + k2) / 1000.0).ToString("0.000", TIC) + " T)" });

        yield return c.Point("góc trên trái bảng tổng hợp"
                             + " (Enter = chỉ báo kết quả)", null, null, "");
        // Pressing Enter or answering with any keyword only reports tab-separated rows; a point
        // places the table with its corner there.
        if (c.R.None || c.R.Key != null)
        {
            c.Report("Tổng hợp cốt thép",
                string.Join("\n", rows.Select(r => string.Join("\t", r))));
            yield break;
        }
        TableEntity t2 = MakeSchedule(c, c.R.P, "TỔNG HỢP CỐT THÉP",
            new[] { "Đường kính", "Tổng dài (m)", "Khối lượng (kg)" }, rows,
            new[] { 9.0, 11.5, 17.0 }, 2, null);
        // The stamp lets later runs of this command exclude this table from the totals.
        Kx.Set(t2, TktApp, "THT");
        c.Ed.AddEntities(new System.Collections.Generic.List<Entity> { t2 }, "Tổng hợp cốt thép");
        c.Note("Tổng hợp thép: ≤ Ø10 " + k1.ToString("0.00", TIC)
               + " kg, > Ø10 " + k2.ToString("0.00", TIC)
               + " kg, cộng " + (k1 + k2).ToString("0.00", TIC) + " kg");
    }

    /// <summary>
    /// Each call pairs a command name and a title with a space-separated name list and the
    /// coroutine to run.
    /// </summary>
    private static void RegWalk()
    {
        Reg("DIQUANH", "ĐI QUANH (VIDEO)", "DIQUANH WALKTHROUGH LOTRINH VIDEO3D", WalkCmd);
        Reg("PHATDIQUANH", "PHÁT ĐI QUANH TRONG KHUNG 3D",
            "PHATDIQUANH WALKPLAY PLAYWALK DIQUANH3D", WalkPlayCmd);
    }

    // chọn lộ trình (vẽ mới / lộ trình đã lưu); dùng chung
    // DIQUANH (ghi video) và PHATDIQUANH (phát sống trong khung 3D)
    private static IEnumerable<Ask> WalkRoute(ScriptCtx c, List<double[]> plan,
                                              KtWalk.Opts o, bool play)
    {
        // A route saved by an earlier WalkEyeSpeed run is read back together with its eye height
        // and speed.
        TorvoLia.Project pj0 = KcCad.Load(c.Doc);
        List<double[]> saved = null; double se = 0, sv = 0;
        if (pj0.S.TryGetValue("dqLoTrinh", out string sv0))
            KtWalk.LoadRoute(sv0, out saved, out se, out sv);
        yield return c.Pick("chọn ĐƯỜNG ĐI (đa tuyến trên mặt bằng một tầng)"
                            + " hoặc [V vẽ đường đi / L lộ trình đã lưu]"
                            + (play && saved != null ? " <L>" : ""),
            e => e is LwPolyline || e is Line ? null : "không phải đa tuyến / đường",
            "V L");
        if (c.R.Is("L") || (play && c.R.None && saved != null))
        {
            if (saved == null)
            {
                c.Note("Bản vẽ chưa có lộ trình đi quanh đã lưu (DIQUANH / PHATDIQUANH"
                       + " lưu lộ trình sau mỗi lần chạy).");
                yield break;
            }
            // The saved eye height and speed replace the remembered values, so WalkEyeSpeed then
            // offers them as defaults.
            plan.AddRange(saved);
            o.Eye = se; o.Speed = sv;
            yield break;
        }
        if (c.R.Is("V"))
        {
            yield return c.Point("điểm đầu đường đi");
            if (c.R.None) yield break;
            plan.Add(new[] { c.R.X, c.R.Y });
            // Each prompt draws a rubber line from the last point. U removes the last point but
            // never the first, and Enter ends the loop.
            while (true)
            {
                double[] last = plan[plan.Count - 1];
                Ask pa = c.Point("điểm tiếp theo (Enter = xong) hoặc [U bỏ điểm]",
                    new XY(last[0], last[1]), "U");
                pa.Rubber = (x, y) => new List<Seg> { Seg.Line(last[0], last[1], x, y) };
                yield return pa;
                if (c.R.None) break;
                if (c.R.Is("U"))
                { if (plan.Count > 1) plan.RemoveAt(plan.Count - 1); }
                else plan.Add(new[] { c.R.X, c.R.Y });
            }
        }
        else
        {
            // An empty reply outside the saved-route case leaves plan empty, and the caller then
            // stops without a note.
            if (c.R.None || c.R.Ent == null) yield break;
            if (c.R.Ent is LwPolyline pl)
            {
                foreach (LwPolyline.Vertex vx in pl.Vertices)
                    plan.Add(new[] { vx.Location.X, vx.Location.Y });
                // For a closed polyline, the first vertex is appended again so the route returns
                // to its start.
                if (pl.IsClosed && plan.Count > 1) plan.Add(plan[0]);
            }
            else if (c.R.Ent is Line ln)
            {
                plan.Add(new[] { ln.StartPoint.X, ln.StartPoint.Y });
                plan.Add(new[] { ln.EndPoint.X, ln.EndPoint.Y });
            }
        }
    }

    // cao mắt + tốc độ → nạp Opts (lưu lộ trình vào bản vẽ để nhấn Enter lần sau
    // dùng ngay); dùng chung DIQUANH / PHATDIQUANH
    private static IEnumerable<Ask> WalkEyeSpeed(ScriptCtx c, List<double[]> plan, KtWalk.Opts o)
    {
        yield return c.Number("cao mắt trên sàn tầng (mm)", o.Eye);
        // Inputs are clamped: an eye height of 100 becomes 300, and a speed of 0 becomes 0.1. The
        // results are remembered for the next run.
        if (!c.R.None) o.Eye = Math.Max(300, c.R.Num);
        c.SetMem("eye", o.Eye);
        yield return c.Number("tốc độ đi (m/s)", o.Speed);
        if (!c.R.None) o.Speed = Math.Max(0.1, c.R.Num);
        c.SetMem("v", o.Speed);
        TorvoLia.Project pj = KcCad.Open(c.Ed);
        // Writing the route under "dqLoTrinh" is what lets WalkRoute offer L or Enter to reuse it
        // next time.
        pj.S["dqLoTrinh"] = KtWalk.SaveRoute(plan, o.Eye, o.Speed);
        KcCad.Save(c.Ed, pj);
    }

    /// <summary>
    /// Playback is delegated to WalkPlayHook, whose returned string is shown; without a hook the
    /// route is still saved by WalkEyeSpeed.
    /// </summary>
    private static IEnumerable<Ask> WalkPlayCmd(ScriptCtx c)
    {
        var plan = new List<double[]>();
        var o = new KtWalk.Opts { Eye = c.Mem("eye", 1600), Speed = c.Mem("v", 1.2) };
        foreach (Ask r in WalkRoute(c, plan, o, true)) yield return r;
        // Zero points means the user cancelled, so nothing is noted; a single point gets a
        // message.
        if (plan.Count < 2)
        {
            if (plan.Count == 1) c.Note("PHATDIQUANH: cần ít nhất 2 điểm.");
            yield break;
        }
        foreach (Ask r in WalkEyeSpeed(c, plan, o)) yield return r;
        if (WalkPlayHook == null)
            c.Note("PHATDIQUANH: phát trong khung 3D sống chỉ có ở cửa sổ Lorlefen (bản"
                   + " Windows) — lộ trình đã lưu; DIQUANH xuất video.");
        else
            c.Note(WalkPlayHook(plan, o));
    }

    private static IEnumerable<Ask> WalkCmd(ScriptCtx c)
    {
        var plan = new List<double[]>();
        var o = new KtWalk.Opts { Eye = c.Mem("eye", 1600), Speed = c.Mem("v", 1.2) };
        foreach (Ask r in WalkRoute(c, plan, o, false)) yield return r;
        if (plan.Count < 2)
        {
            if (plan.Count == 1) c.Note("DIQUANH: cần ít nhất 2 điểm.");
            yield break;
        }
        foreach (Ask r in WalkEyeSpeed(c, plan, o)) yield return r;
        // The remembered index selects the default letter from "SHF". Any reply other than S or F
        // maps to index 1, and F gives index 2, which is 1920×1080.
        int sz = (int)c.Mem("size", 1);
        yield return c.Key("cỡ video [S 854×480 / H 1280×720 / F 1920×1080] <" + "SHF"[sz] + ">",
            "S H F", "SHF"[sz].ToString());
        sz = c.R.Is("S") ? 0 : c.R.Is("F") ? 2 : 1;
        c.SetMem("size", sz);
        o.W = new[] { 854, 1280, 1920 }[sz]; o.H = new[] { 480, 720, 1080 }[sz];
        string stem = null;
        // Any failure reading the document path, or an empty path, leaves stem null, so the file
        // is named "BanVe_diquanh.avi".
        try { string dp = DalmerixCad.PathOf(c.Doc); if (!string.IsNullOrEmpty(dp)) stem = Path.GetFileNameWithoutExtension(dp); } catch { }
        string file = WalkPathHook ?? Path.Combine(OutDir(c),
            TorvoLia.Cmds.SafeFile(string.IsNullOrWhiteSpace(stem) ? "BanVe" : stem) + "_diquanh.avi");
        // ẩn tạm móng và các bộ môn kỹ thuật khi dựng mô hình, xong trả lại như cũ
        var hidden = new[] { "MONG", "DIEN", "CAPNUOC", "THOATNUOC", "ONGGIO" }
            .Where(k => !KtLive3D.Hidden.Contains(k)).ToList();
        KtLive3D L;
        using (Progress.Begin("Dựng mô hình 3D", false))
        {
            foreach (string k in hidden) KtLive3D.Hidden.Add(k);
            try { L = KtLive3D.Build(c.Doc); }
            finally { foreach (string k in hidden) KtLive3D.Hidden.Remove(k); }
        }
        if (L.Model.Empty) { c.Note("DIQUANH: chưa có mô hình 3D (khai báo tầng TANG + vẽ tường)."); yield break; }
        // PathOf returns the route points at eye height and the level index lv; the message names
        // the level only when lv is a valid index.
        List<double[]> pts = KtWalk.PathOf(L, plan, o.Eye, out int lv);
        // The context is captured on the calling thread so the background task can post notes back
        // to it.
        SynchronizationContext ui = SynchronizationContext.Current;
        Func<KtWalk.Result, string> msg = r => r.Error == null
            ? "Đã xuất video đi quanh: " + Path.GetFileName(r.File) + " — " + r.Frames + " khung ("
              + r.Seconds.ToString("0.0", IC) + " s, " + o.Fps + " khung/s), đường "
              + r.Length.ToString("0.0", IC) + " m"
              + (lv >= 0 && lv < L.Levels.Count ? " tầng " + L.Levels[lv].Name : "")
              + ", " + (r.Bytes / 1048576.0).ToString("0.0", IC) + " MB, dựng "
              + (r.Ms / 1000.0).ToString("0.0", IC) + " s."
            : "DIQUANH: " + r.Error;
        // With no UI context, or with a hook path, rendering runs inline; any exception becomes a
        // note and LastWalk is not assigned.
        if (ui == null || WalkPathHook != null)
        {
            KtWalk.Result res;
            try { res = KtWalk.Render(L, pts, o, file, null); }
            catch (Exception ex) { c.Note("DIQUANH: " + ex.Message); yield break; }
            LastWalk = res;
            c.Note(msg(res));
            yield break;
        }
        c.Note("DIQUANH: đang dựng video ở nền (" + o.W + "×" + o.H + ") — làm việc tiếp"
               + " được; xong sẽ báo.");
        // The coroutine ends right after starting the task. The progress callback posts a note on
        // frames 0, 25, 50 and so on, and always returns true; the result or error, and LastWalk,
        // are set on the UI context.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            KtWalk.Result r; string err = null;
            try
            {
                r = KtWalk.Render(L, pts, o, file, (k, n) =>
                {
                    if (k % 25 == 0) ui.Post(_ => c.Note("DIQUANH: khung " + k + " / " + n), null);
                    return true;
                });
            }
            catch (Exception ex) { r = null; err = ex.Message; }
            ui.Post(_ => { LastWalk = r; c.Note(r != null ? msg(r) : "DIQUANH: " + err); }, null);
        });
    }

    private static IEnumerable<Ask> XBindCmd(ScriptCtx c)
    {
        CadDocument doc = c.Doc;
        List<ACadSharp.Tables.BlockRecord> xs = Xrefs(doc);
        if (xs.Count == 0) { c.Note("Bản vẽ không có tham chiếu ngoài (XREF)"); yield break; }
        yield return c.Key("loại cần gắn [Block/Dimstyle/LAyer/LType/Style]",
            "B D LA LT S", "LA");
        if (c.R.None) yield break;
        // A null key falls back to layers.
        string kind = c.R.Key ?? "LA";
        yield return c.Text("tên phụ thuộc dạng xref|tên (nhiều tên cách dấu"
                            + " phẩy, dùng được * ?)",
                            xs[0].Name + "|*", true);
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        List<string> pats = c.R.Text.Split(',').Select(s => s.Trim())
            .Where(s => s.Length > 0).ToList();
        // Wildcards become an anchored, case-insensitive regex: "A*|WALL?" matches xref "A-PLAN"
        // and entry "wall1".
        Func<string, System.Text.RegularExpressions.Regex> rx =
            p => new System.Text.RegularExpressions.Regex("^"
                + System.Text.RegularExpressions.Regex.Escape(p)
                    .Replace("\\*", ".*").Replace("\\?", ".") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // There is one binder per xref name, matched case-insensitively, so several patterns that
        // hit the same xref share its Made, Undo and Redo lists.
        var binders = new Dictionary<string, XBinder>(StringComparer.OrdinalIgnoreCase);
        var says = new List<string>(); int done = 0;
        foreach (string pat in pats)
        {
            // A pattern with no '|' or with a leading '|' is reported and skipped.
            int bar = pat.IndexOf('|');
            if (bar <= 0) { says.Add(pat + " (thiếu \"xref|\")"); continue; }
            System.Text.RegularExpressions.Regex rxX = rx(pat.Substring(0, bar)),
                rxN = rx(pat.Substring(bar + 1));
            foreach (ACadSharp.Tables.BlockRecord br in xs.Where(b => rxX.IsMatch(b.Name)))
            {
                string fp = XrefCache.Resolve(doc, br);
                string err = null;
                CadDocument xdoc = fp != null ? XrefCache.Load(fp, out err) : null;
                // If the file path cannot be resolved or the file fails to load, the xref is noted
                // and skipped, so it gets no binder.
                if (xdoc == null) { says.Add(br.Name + " (không đọc được tệp" + (err != null ? ": " + err : "") + ")"); continue; }
                if (!binders.TryGetValue(br.Name, out XBinder bd))
                    binders[br.Name] = bd = new XBinder(doc, br.Name);
                // Candidates exclude anonymous "*" blocks, nested xrefs,
                // BYLAYER/BYBLOCK/CONTINUOUS linetypes, layer "0" and Defpoints, and are then
                // filtered by the name pattern.
                List<ACadSharp.Tables.TableEntry> items = (kind == "B"
                        ? xdoc.BlockRecords.Where(b => !b.Name.StartsWith("*") && !XrefCache.IsXref(b))
                             .Cast<ACadSharp.Tables.TableEntry>()
                        : kind == "D" ? xdoc.DimensionStyles.Cast<ACadSharp.Tables.TableEntry>()
                        : kind == "LT" ? xdoc.LineTypes.Where(l => !new[] { "BYLAYER", "BYBLOCK", "CONTINUOUS" }
                              .Contains((l.Name ?? "").ToUpperInvariant())).Cast<ACadSharp.Tables.TableEntry>()
                        : kind == "S" ? xdoc.TextStyles.Cast<ACadSharp.Tables.TableEntry>()
                        : xdoc.Layers.Where(l => l.Name != "0" && !l.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase))
                              .Cast<ACadSharp.Tables.TableEntry>())
                    .Where(t => rxN.IsMatch(t.Name)).ToList();
                if (items.Count == 0) { says.Add(pat + " (XREF " + br.Name + " không có)"); continue; }
                foreach (ACadSharp.Tables.TableEntry t in items)
                {
                    // done counts every matched entry handed to a binder, whether or not the
                    // binder adds anything.
                    done++;
                    if (t is ACadSharp.Tables.BlockRecord br2) bd.Block(br2);
                    else if (t is ACadSharp.Tables.DimensionStyle ds) bd.DimStyle(ds);
                    else if (t is ACadSharp.Tables.LineType lt) bd.Lt(lt);
                    else if (t is ACadSharp.Tables.TextStyle ts) bd.Style(ts);
                    else if (t is ACadSharp.Tables.Layer ly) bd.Layer(ly);
                }
            }
        }
        List<string> made = binders.Values.SelectMany(b => b.Made).ToList();
        bool any = binders.Values.Any(b => b.Undo.Count > 0);
        // Undo actions are reversed so later changes are undone first, while redo keeps the
        // original order.
        List<System.Action> undo = binders.Values.SelectMany(b => b.Undo).Reverse().ToList();
        List<System.Action> redo = binders.Values.SelectMany(b => b.Redo).ToList();
        if (!any)
        {
            c.Note("XBIND: không gắn thêm gì" + (made.Count > 0 ? " (" + string.Join(", ", made.Take(6)) + ")" : "")
                   + (says.Count > 0 ? " — " + string.Join("; ", says) : ""));
            yield break;
        }
        bool first = true;   // thực thi lần đầu để COALESCE vào chính dòng gõ lệnh
        // The binders have already changed the document, so the first call of the do-action
        // returns at once; later calls replay redo, and the undo action runs the reversed list.
        c.Ed.RunFn("XBIND", () => { if (first) { first = false; return; } foreach (System.Action a in redo) a(); },
                   () => { foreach (System.Action a in undo) a(); });
        // At most 12 names are listed, followed by the total count when there are more.
        c.Note("XBIND: " + done + " mục → " + string.Join(", ", made.Take(12))
               + (made.Count > 12 ? "… (" + made.Count + ")" : "")
               + (says.Count > 0 ? " — bỏ qua: " + string.Join("; ", says) : ""));
    }

    // === THAM CHIẾU NGOÀI: XATTACH (gắn chuẩn) / XREF (đầy đủ) / IMAGEATTACH (chèn ảnh) ===
    /// <summary>Các block tham chiếu ngoài (XREF) của bản vẽ.</summary>
    public static List<ACadSharp.Tables.BlockRecord> Xrefs(CadDocument doc) => doc.BlockRecords.Where(XrefCache.IsXref).ToList();

    /// <summary>Mọi bản chèn của block <paramref name="b"/>, trong mọi không gian và block.</summary>
    public static List<Insert> InsertsOf(CadDocument doc, ACadSharp.Tables.BlockRecord b) => InsertsNamed(doc, b.Name);

    /// <summary>
    /// Each call registers one external-reference or image command with its name, title, name list
    /// and coroutine.
    /// </summary>
    private static void RegXref()
    {
        Reg("XATTACH", "GẮN THAM CHIẾU NGOÀI", "XA XATTACH", XAttachCmd);
        Reg("XREF", "THAM CHIẾU NGOÀI", "XR XREF -XREF", XrefCmd);
        Reg("IMAGEATTACH", "CHÈN ẢNH", "IAT IMAGEATTACH CHENANH", ImageAttachCmd);
    }
}
