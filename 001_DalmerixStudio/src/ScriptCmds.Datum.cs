/*
 * Provides the command handlers for the shared axis grid, storey levels and storey plans, and
 * registers them under their command names. Each handler is an iterator: it yields an Ask when it
 * needs input from the user, then reads the answer from c.R once it resumes. Most handlers follow
 * the same order: open or load the project data, change it in memory through KtDatum or Storeys,
 * store it, save with KcCad.Save, then redraw the dependent grid, sections or plans. Some UI work
 * goes through the OpenPlanHook and PlanChangedHook callbacks, scheduled with c.Later. MBNEN
 * stores its choice in UiMem under "mb_nen", encoded as a keyword, "=name" or "~low|high".
 */
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // ============ lưới trục chung — QLTRUC ============

    static IEnumerable<Ask> DatumGridCmd(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        // The shared grid is drawn at the origin of each storey that has a plan region, so without
        // at least one such storey there is nowhere to draw it.
        if (Storeys.Get(prj).Count(t => t.HasRegion) == 0)
        {
            c.Note("QLTRUC: chưa khai báo tầng có vùng mặt bằng (TANG) — lưới chung vẽ tại gốc từng tầng.");
            yield break;
        }
        var g = KtDatum.LoadGrid(prj);
        List<Entity> adoptOld = null;
        Dictionary<string, bool> adoptKt = null;
        string adoptNote = null;
        // An old, pre-shared grid is only looked for while no storey carries the shared grid yet.
        // If none is found, adoptOld is cleared, so below it is non-null only when an old grid was
        // actually adopted into g.
        if (KtDatum.GridStoreys(c.Doc).Count == 0)
        {
            var old = KtDatum.DetectOldGrid(c.Doc, prj, out adoptOld, out adoptKt, out adoptNote);
            if (old != null) g = old;
            else adoptOld = null;
        }
        // The UiMem entries are built from g, which may be the adopted old grid. Both the
        // command-line path and the form path then use these same values as defaults.
        UiMem.Set("qltruc_sx", GridSp(g.X)); UiMem.Set("qltruc_nx", string.Join(", ", g.NX));
        UiMem.Set("qltruc_sy", GridSp(g.Y)); UiMem.Set("qltruc_ny", string.Join(", ", g.NY));
        UiMem.Set("qltruc_hide", HideText(g));
        SimpleForm.Values v;
        if (CliOnly)
        {
            // -QLTRUC: the form's fields asked on the command line (Enter = as now); lengths per storey are kept.
            v = new SimpleForm.Values();
            // Each tuple gives the answer key, the prompt and the default. The loop yields one
            // text prompt per tuple and stores the answer, or the default on an empty reply, in
            // v.V under that key.
            foreach (var (k, ask, def) in new[] { ("sx", "khoảng cách trục số 1, 2, 3… (mm, vd 5000 3x3600)", GridSp(g.X)),
                ("nx", "tên trục số (cách nhau dấu phẩy)", string.Join(", ", g.NX)), ("sy", "khoảng cách trục chữ A, B, C… (mm)", GridSp(g.Y)),
                ("ny", "tên trục chữ (cách nhau dấu phẩy)", string.Join(", ", g.NY)), ("hide", "ẩn bóng đầu trục (vd 1:B 4:B A:R)", HideText(g)) })
            {
                yield return c.Text(ask + " <" + def + ">", def, true);
                v.V[k] = DAns(c, def);
            }
            yield return c.Key("vẽ trên [M mọi tầng có vùng mặt bằng / C chỉ các tầng đã có lưới chung]", "M C", "M");
            // The answer C is mapped to "1" and anything else to "0", which matches the index
            // order of the form's "scope" pick list.
            v.V["scope"] = c.R.Is("C") ? "1" : "0";
        }
        else v = SimpleForm.Ask("Quản lý lưới trục (QLTRUC)", "qltruc",
            new[]
            {
                SimpleForm.Field.Text("sx", "Khoảng cách trục số 1, 2, 3… (mm, vd 5000 3x3600)", GridSp(g.X)),
                SimpleForm.Field.Text("nx", "Tên trục số (cách nhau dấu phẩy, trống = 1, 2, 3…)", string.Join(", ", g.NX)),
                SimpleForm.Field.Text("sy", "Khoảng cách trục chữ A, B, C… (mm)", GridSp(g.Y)),
                SimpleForm.Field.Text("ny", "Tên trục chữ (cách nhau dấu phẩy, trống = A, B, C…)", string.Join(", ", g.NY)),
                SimpleForm.Field.Text("hide", "Ẩn bóng đầu trục (tên:đầu T trên / B dưới / L trái / R phải, vd 1:B 4:B A:R)", HideText(g)),
                SimpleForm.Field.Pick("scope", "Vẽ trên", 0, "Mọi tầng có vùng mặt bằng", "Chỉ các tầng đã có lưới chung"),
                SimpleForm.Field.Pick("ext", "Độ dài trục riêng từng tầng (kéo đầu trục)", 0, "Giữ", "Đặt lại như nhau mọi tầng"),
            },
            (adoptNote != null ? adoptNote + " " : "") + "Lưới trục DÙNG CHUNG như Grid của Revit: một bộ cho mọi tầng (tại gốc tầng TANG). Dời / xóa đường trục, sửa chữ trong bóng trục ở tầng bất kỳ → mọi tầng, mặt cắt, mặt đứng cập nhật; kéo đầu trục = độ dài riêng tầng đó; TRUC trong vùng tầng thêm trục lẻ vào lưới chung.",
            "Áp dụng");
        // A null form result ends the command before any selection, deletion or apply step runs.
        if (v == null) yield break;
        // Hand-drawn grids are offered for deletion only in the interactive path, and only when
        // there is neither an existing shared grid nor an adopted old one. Viewports are filtered
        // out of the selection so they are never deleted.
        if (KtDatum.GridStoreys(c.Doc).Count == 0 && adoptOld == null && !CliOnly)
        {
            yield return c.Select("chọn lưới trục cũ (vẽ trước khi có lưới chung) để thay rồi Enter — Enter ngay = giữ");
            var stale = (c.R.Sel ?? []).Where(e => e is not Viewport).ToList();
            if (stale.Count > 0) c.Ed.Delete(stale);
        }
        // Scope 0 means every storey with a plan region. The adopted grid and its entities are
        // passed only when an old grid was taken over, and ext 1 asks to reset per-storey axis
        // lengths.
        var msg = DatumGridApply(c, prj, v.S("sx"), v.S("nx"), v.S("sy"), v.S("ny"), v.S("hide"),
            DatumScope(c, prj, v.I("scope") == 0), out var reported, adoptOld != null ? g : null, adoptOld, adoptKt, v.I("ext") == 1);
        // The adoption note is prepended here only if DatumGridApply did not already report it
        // through the reported flag.
        c.Note((adoptNote != null && !reported ? adoptNote + " " : "") + msg);
    }

    static string DAns(ScriptCtx c, string def)
    {
        // Returns def when c.R.None is set or the reply text is null or blank; otherwise it
        // returns the trimmed reply.
        return c.R.None || c.R.Text == null || c.R.Text.Trim() == "" ? def : c.R.Text.Trim();
    }

    // — ẩn / hiện bóng đầu trục —
    static IEnumerable<Ask> DatumBubbleCmd(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        if (KtDatum.GridStoreys(c.Doc).Count == 0)
        {
            c.Note("TRUCBONG: bản vẽ chưa có lưới trục chung (LUOI / -LUOI đặt trong vùng tầng TANG, hoặc QLTRUC).");
            yield break;
        }
        // The filter accepts only entities that carry DALMERIX_GRID data whose second value is AX,
        // BUB or TXT. Any other pick gets the returned message instead of being accepted.
        yield return c.Pick("chọn bóng trục hoặc gần đầu đường trục cần ẩn / hiện bóng", e =>
        {
            if (!Kx.Has(e, "DALMERIX_GRID")) return "không phải lưới trục chung";
            var t = Convert.ToString(Kx.Values(e, "DALMERIX_GRID").ElementAtOrDefault(1), DIC);
            return t is "AX" or "BUB" or "TXT" ? null : "chọn đường trục hoặc bóng trục";
        }, null, null);
        if (c.R.None || c.R.Ent == null) yield break;
        var vals = Kx.Values(c.R.Ent, "DALMERIX_GRID").Select(o => Convert.ToString(o, DIC) ?? "").ToList();
        // Values are read by position: index 1 is the kind, 2 the axis, 3 the name and 4 the end.
        // A missing position yields null, which the check below turns into a stop.
        string kind = vals.ElementAtOrDefault(1), axis = vals.ElementAtOrDefault(2), name = vals.ElementAtOrDefault(3), end = vals.ElementAtOrDefault(4);
        if (kind == "AX" && c.R.Ent is Line ln)
        {
            // For a picked axis line, the end is chosen by the smaller sum of X and Y distances
            // from the pick point. Example: for a line from (0,0) to (0,10000) picked at (0,9500),
            // the start is 9500 away and the end is 500 away, so the end point is the near one.
            bool atStart = Math.Abs(ln.StartPoint.X - c.R.X) + Math.Abs(ln.StartPoint.Y - c.R.Y) < Math.Abs(ln.EndPoint.X - c.R.X) + Math.Abs(ln.EndPoint.Y - c.R.Y);
            XYZ near = atStart ? ln.StartPoint : ln.EndPoint;
            XYZ far = atStart ? ln.EndPoint : ln.StartPoint;
            // An E axis uses A for the start and B for the end. An X axis uses T when the near end
            // is higher in Y, else B. Any other axis uses R when the near end is further right in
            // X, else L. In the example above the axis is X and the near Y of 10000 exceeds 0,
            // giving T.
            end = axis == "E" ? (atStart ? "A" : "B") : axis == "X" ? (near.Y > far.Y ? "T" : "B") : (near.X > far.X ? "R" : "L");
        }
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(end))
        {
            c.Note("Không xác định được đầu trục.");
            yield break;
        }
        var g = KtDatum.LoadGrid(prj);
        var key = name + ":" + end;
        // Membership of name:end in Hide means that bubble is hidden now, so the toggle removes
        // the key and reports it as shown.
        bool shown = g.Hide.Contains(key);
        var extra = axis == "E" ? g.E.FirstOrDefault(q => q.Name == name) : null;
        // For an E axis whose Both flag is off, picking the B end turns Both on and clears any
        // hide key. The bubble is then reported as shown, not toggled.
        if (extra != null && end == "B" && !extra.Both)
        {
            extra.Both = true;
            g.Hide.Remove(key);
            shown = true;
        }
        else if (shown) g.Hide.Remove(key);
        else g.Hide.Add(key);
        // If storing the grid fails, the command stops before KcCad.Save and before any redraw.
        var err = KtDatum.StoreGrid(prj, g);
        if (err != null)
        {
            c.Note("TRUCBONG: " + err);
            yield break;
        }
        KcCad.Save(c.Ed, prj);
        // The grid is redrawn on every storey that already carries it, and the returned count is
        // reported as the number of storeys.
        int n = KtDatum.RegenGrid(c.Ed, prj, g, KtDatum.GridStoreys(c.Doc), null, null, null);
        // The side word follows the end codes from above: A/B for E axes, and T/B/L/R for the
        // others.
        var side = axis == "E" ? (end == "A" ? "đầu" : "cuối") : end == "T" ? "trên" : end == "B" ? "dưới" : end == "L" ? "trái" : "phải";
        c.Note((shown ? "Đã hiện" : "Đã ẩn") + " bóng trục " + name + " đầu " + side + " trên " + n + " tầng.");
    }

    // ============ cao độ tầng — CAODO ============

    static IEnumerable<Ask> DatumLevelDialog(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        var before = Storeys.Get(prj);
        string sel = null;
        try
        {
            // The name of the first selected level marker, taken from its first DALMERIX_LEVEL
            // value, is passed to the dialog. Any exception while reading the selection is
            // swallowed and leaves sel null.
            var lv = c.Ed?.Selection?.FirstOrDefault(e => Kx.Has(e, "DALMERIX_LEVEL"));
            if (lv != null) sel = Convert.ToString(Kx.Values(lv, "DALMERIX_LEVEL").ElementAtOrDefault(0), DIC);
        }
        catch { }
        List<Storey> res;
        try
        {
            // The hook receives Clone() results of the storeys, while before is kept for the
            // comparisons made by AutoPlans and AfterStoreys below.
            res = LevelDialogHook(before.Select(t => t.Clone()).ToList(), sel);
        }
        catch (Exception ex)
        {
            c.Note("CAODO: " + ex.Message);
            yield break;
        }
        // A null result from the dialog is treated as no change, and nothing is stored.
        if (res == null)
        {
            c.Note("Không thay đổi cao độ.");
            yield break;
        }
        // The edited list is sorted by ascending elevation before it is stored.
        res = res.OrderBy(t => t.Elev).ToList();
        if (KtDatum.AutoPlans)
        {
            bool none = !before.Any(b => b.HasRegion);
            // When no storey had a region before, every region-less storey gets a plan. Otherwise
            // only region-less storeys whose names, compared case-insensitively, are new get one.
            // Example: before {T1 with region, T2 without}, result {T1, T2, T3 without} gives add
            // = [T3].
            var add = res.Where(t => !t.HasRegion && (none || !before.Any(b => string.Equals(b.Name, t.Name, StringComparison.OrdinalIgnoreCase)))).Select(t => t.Name).ToList();
            if (add.Count > 0) KtDatum.AssignPlans(res, add, KtDatum.Content(c.Ed), KtDatum.ArchWorkspace());
        }
        Storeys.Set(prj, res);
        KcCad.Save(c.Ed, prj);
        var msg = "Đã lưu " + res.Count + " cao độ: " + string.Join(", ", res.Select(t => t.Name + " " + TorvoLia.Dwg.FmtElev(t.Elev))) + ".";
        // The plan-frame refresh and the AfterStoreys update each catch their own exceptions and
        // append the message. The levels stay saved even if either step fails.
        if (res.Any(t => t.HasRegion))
        {
            try { KcCad.StoreyRefresh(c.Ed, prj); }
            catch (Exception ex) { msg += " Khung mặt bằng: " + ex.Message; }
        }
        try
        {
            var more = KtDatum.AfterStoreys(c.Ed, prj, before);
            if (more.Length > 0) msg += " " + more;
        }
        catch (Exception ex) { msg += " Lưới trục / mặt cắt: " + ex.Message; }
        c.Note(msg);
    }

    static IEnumerable<Ask> DatumLevelCmd(ScriptCtx c)
    {
        // The dialog is used only when the hook exists, a UI is present and the command-line mode
        // is off. Otherwise the command falls back to prompting.
        if (LevelDialogHook != null && Dlg.HasUi && !CliOnly)
        {
            foreach (var a in DatumLevelDialog(c)) yield return a;
            yield break;
        }
        var prj = KcCad.Open(c.Ed);
        yield return c.Pick("chọn ký hiệu cao độ tầng trên mặt cắt / mặt đứng hoặc [T thêm cao độ / D danh sách]",
            e => Kx.Has(e, "DALMERIX_LEVEL") ? null : "không phải ký hiệu cao độ tầng (mặt cắt / mặt đứng vẽ theo TANG — vẽ lại bằng CNMC nếu là hình cũ)", "T D", null);
        if (c.R.Is("D"))
        {
            var sb = new StringBuilder();
            foreach (var t in Storeys.Get(prj))
                sb.AppendLine(string.Format(DIC, "  {0,-14} {1,9}  {2}", t.Name, TorvoLia.Dwg.FmtElev(t.Elev), t.HasRegion ? "có mặt bằng" : "(chưa có vùng mặt bằng)"));
            c.Report("Cao độ tầng", sb.Length > 0 ? sb.ToString() : "(chưa có tầng — TANG / CAODO T)");
            yield break;
        }
        if (c.R.Is("T"))
        {
            foreach (var a in DatumAddLevel(c, prj)) yield return a;
            yield break;
        }
        if (c.R.None || c.R.Ent == null) yield break;
        var vals = Kx.Values(c.R.Ent, "DALMERIX_LEVEL");
        var name = Convert.ToString(vals.ElementAtOrDefault(0), DIC);
        // The storey is found by the marker's first value, compared case-insensitively. A marker
        // whose storey has since been removed only gets a note.
        var cur = Storeys.Get(prj).FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        if (cur == null)
        {
            c.Note("Không còn tầng " + name + " trong TANG.");
            yield break;
        }
        yield return c.Number("cao độ mới của " + name + " (m)", cur.Elev, null, false, false, null);
        if (c.R.None) yield break;
        // The answer is in metres and is multiplied by 1000 before SetLevel. Example: 3.3 gives mm
        // = 3300.
        double was = cur.Elev, mm = c.R.Num * 1000;
        // The storey list is read before SetLevel so StairsFollow can compare the old levels with
        // the new ones.
        var before = Storeys.Get(prj);
        var err = KtDatum.SetLevel(prj, name, mm);
        if (err != null)
        {
            c.Note("CAODO: " + err);
            yield break;
        }
        KcCad.Save(c.Ed, prj);
        var stairs = KtDatum.StairsFollow(c.Ed, prj, before);
        var warn = new List<string>();
        // Sections and elevations are rebuilt only when KtLinkAuto.On is set; otherwise the
        // reported count is 0.
        int n = KtLinkAuto.On ? KtDatum.RebuildViews(c.Ed, warn) : 0;
        // The new value is shown as round(mm)/1000, so an entry of 3.3004 gives 3300.4, which
        // rounds to 3300 and is shown as 3.3.
        c.Note("Đã đổi cao độ " + name + ": " + TorvoLia.Dwg.FmtElev(was) + " → " + TorvoLia.Dwg.FmtElev(Math.Round(mm) / 1000) + "; vẽ lại " + n + " mặt cắt / mặt đứng"
            + (warn.Count > 0 ? " (" + string.Join("; ", warn) + ")" : "") + "; khung 3D theo cao độ mới." + (stairs.Length > 0 ? " " + stairs : ""));
    }

    // ============ mặt bằng tầng — MBTANG / XEMMB / MBNEN ============

    static IEnumerable<Ask> DatumPlans(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        var miss = Storeys.Get(prj).Where(t => !t.HasRegion).ToList();
        if (Storeys.Get(prj).Count == 0)
        {
            c.Note("MBTANG: chưa có cao độ nào — tạo bằng TANG (Tạo mẫu) hoặc CAODO; tạo cao độ là có mặt bằng.");
            yield break;
        }
        var auto = KtDatum.AutoPlans ? "đang bật" : "đang tắt";
        yield return c.Key((miss.Count > 0 ? "tạo mặt bằng cho " + miss.Count + " cao độ chưa có (" + string.Join(", ", miss.Select(t => t.Name)) + ")" : "mọi cao độ đã có mặt bằng")
            + " [Co/Khong/Tudong — tự tạo khi thêm cao độ " + auto + "]", "CO KHONG TUDONG C K T", miss.Count > 0 ? "CO" : "KHONG");
        // Only the first letter decides, so CO and C both give C, and TUDONG and T both give T. An
        // empty key defaults to C when plans are missing, else K.
        var k = c.R.Key == null ? (miss.Count > 0 ? "C" : "K") : c.R.Key.Substring(0, 1);
        if (k == "T")
        {
            KtDatum.AutoPlans = !KtDatum.AutoPlans;
            c.Note("Tạo cao độ thì tạo luôn mặt bằng tầng: " + (KtDatum.AutoPlans ? "BẬT" : "TẮT") + ".");
            yield break;
        }
        // Plans are created only for C with at least one storey missing a plan. K while plans are
        // missing ends silently.
        if (k != "C" || miss.Count == 0)
        {
            if (miss.Count == 0) c.Note("Mọi cao độ đã có mặt bằng tầng.");
            yield break;
        }
        c.Note(KtDatum.CreatePlans(c.Ed, prj, null, KtDatum.ArchWorkspace(), out _));
    }

    static IEnumerable<Ask> DatumOpenPlan(ScriptCtx c)
    {
        var sts = Storeys.Get(KcCad.Load(c.Doc, null)).Where(t => t.HasRegion).ToList();
        if (sts.Count == 0)
        {
            c.Note("XEMMB: chưa có mặt bằng tầng — MBTANG tạo mặt bằng cho các cao độ.");
            yield break;
        }
        // An empty answer opens the whole model. A name followed by " trần" opens that storey's
        // ceiling plan.
        yield return c.Text("mặt bằng tầng (" + string.Join(", ", sts.Select(t => t.Name)) + "; thêm \" trần\" = mặt bằng trần; Enter = toàn bộ mô hình)", "", true);
        var n = DAns(c, "");
        if (OpenPlanHook == null)
        {
            c.Note("XEMMB: mở mặt bằng như khung nhìn cần cửa sổ Lorlefen.");
            yield break;
        }
        if (n.Length == 0)
        {
            c.Later(() => OpenPlanHook(null, false));
            yield break;
        }
        bool ceil = false;
        // The first matching suffix, checked case-insensitively, sets ceil and is cut off.
        // Example: "Tầng 2 trần" becomes "Tầng 2" with ceil true.
        foreach (var suf in new[] { " trần", " tran", " TRẦN", " TRAN" })
        {
            if (n.EndsWith(suf, StringComparison.OrdinalIgnoreCase))
            {
                ceil = true;
                n = n.Substring(0, n.Length - suf.Length).Trim();
                break;
            }
        }
        // An exact case-insensitive name match wins. Otherwise the first region storey, in stored
        // order, whose name starts with the input is used.
        var st = sts.FirstOrDefault(q => string.Equals(q.Name, n, StringComparison.OrdinalIgnoreCase))
            ?? sts.FirstOrDefault(q => q.Name.StartsWith(n, StringComparison.OrdinalIgnoreCase));
        if (st == null)
        {
            c.Note("XEMMB: không có mặt bằng tầng \"" + n + "\".");
            yield break;
        }
        var nm = st.Name;
        // The hook call is deferred through c.Later, with the storey name and the ceiling flag
        // captured in the closure.
        c.Later(() => OpenPlanHook(nm, ceil));
    }

    static IEnumerable<Ask> DatumUnderlay(ScriptCtx c)
    {
        var cur = UiMem.Get("mb_nen") ?? "";
        // An empty stored value or "1" reads as duoi, and "0" reads as khong. Any other stored
        // value is kept as it is.
        if (cur == "" || cur == "1") cur = "duoi";
        else if (cur == "0") cur = "khong";
        yield return c.Key("tầng nền của mặt bằng (đang: " + UnderText(cur) + ") [Duoi/Tren/Moi/Khong/Ten/Pham vi hai tầng]", "DUOI TREN MOI KHONG TEN PHAMVI D T M K N P", null);
        if (c.R.Key == null) yield break;
        var k = c.R.Key;
        // D, "T" or anything starting with TR, M and K map to the fixed modes. TEN, N and P leave
        // mode null, so they go to the name or range prompts below.
        var mode = k.StartsWith("D") ? "duoi" : k == "T" || k.StartsWith("TR") ? "tren" : k.StartsWith("M") ? "moi" : k.StartsWith("K") ? "khong" : null;
        if (k.StartsWith("P"))
        {
            var sts = Storeys.Get(KcCad.Load(c.Doc, null)).Where(t => t.HasRegion).OrderBy(t => t.Elev).ToList();
            // A range needs at least two region storeys, sorted by elevation so that the defaults
            // are the lowest and the highest.
            if (sts.Count < 2)
            {
                c.Note("MBNEN: cần ít nhất hai mặt bằng tầng.");
                yield break;
            }
            var list = string.Join(", ", sts.Select(t => t.Name));
            yield return c.Text("tầng DƯỚI của khoảng (" + list + "; Enter = " + sts[0].Name + ")", sts[0].Name, true);
            var n1 = DAns(c, sts[0].Name);
            var lo = sts.FirstOrDefault(q => string.Equals(q.Name, n1, StringComparison.OrdinalIgnoreCase));
            if (lo == null)
            {
                c.Note("MBNEN: không có mặt bằng tầng \"" + n1 + "\".");
                yield break;
            }
            var top = sts[sts.Count - 1].Name;
            yield return c.Text("tầng TRÊN của khoảng (Enter = " + top + ")", top, true);
            var n2 = DAns(c, top);
            var hi = sts.FirstOrDefault(q => string.Equals(q.Name, n2, StringComparison.OrdinalIgnoreCase));
            if (hi == null)
            {
                c.Note("MBNEN: không có mặt bằng tầng \"" + n2 + "\".");
                yield break;
            }
            // The two names are swapped when entered in the wrong order, so the stored range
            // always runs from the lower elevation to the higher.
            if (lo.Elev > hi.Elev) (lo, hi) = (hi, lo);
            mode = "~" + lo.Name + "|" + hi.Name;
        }
        else if (mode == null)
        {
            var sts = Storeys.Get(KcCad.Load(c.Doc, null)).Where(t => t.HasRegion).ToList();
            yield return c.Text("tên tầng làm nền (" + string.Join(", ", sts.Select(t => t.Name)) + ")", "", true);
            var n = DAns(c, "");
            var st = sts.FirstOrDefault(q => string.Equals(q.Name, n, StringComparison.OrdinalIgnoreCase));
            if (st == null)
            {
                c.Note("MBNEN: không có mặt bằng tầng \"" + n + "\".");
                yield break;
            }
            mode = "=" + st.Name;
        }
        // The chosen mode is stored before the note, and the plan refresh is deferred through
        // c.Later only when PlanChangedHook is set.
        UiMem.Set("mb_nen", mode);
        c.Note("Tầng nền của mặt bằng: " + UnderText(mode) + ".");
        if (PlanChangedHook != null) c.Later(PlanChangedHook);
    }

    static string UnderText(string v)
    {
        // Decodes the stored mode for display. Example: "~T1|T3" gives "các tầng từ T1 tới T3",
        // and a range without the bar shows "?" for the upper storey. Any unlisted value, duoi
        // included, falls to the default label.
        if (v.StartsWith("=")) return v.Substring(1);
        if (v.StartsWith("~"))
        {
            var a = v.Substring(1).Split('|');
            return "các tầng từ " + a[0] + " tới " + (a.Length > 1 ? a[1] : "?");
        }
        return v switch
        {
            "tren" => "tầng ngay trên (nhìn lên)",
            "moi" => "mọi tầng dưới",
            "khong" => "không",
            _ => "tầng ngay dưới",
        };
    }

    static void RegDatum()
    {
        // The dash variants share their handlers with the plain names; the handlers themselves
        // branch on CliOnly.
        Reg("QLTRUC", "LƯỚI TRỤC CHUNG", "QLTRUC", DatumGridCmd);
        Reg("TRUCBONG", "ẨN / HIỆN BÓNG TRỤC", "TRUCBONG", DatumBubbleCmd);
        Reg("CAODO", "CAO ĐỘ TẦNG", "CAODO", DatumLevelCmd);
        Reg("-QLTRUC", "LƯỚI TRỤC CHUNG (DÒNG LỆNH)", "-QLTRUC", DatumGridCmd);
        Reg("-CAODO", "CAO ĐỘ TẦNG (DÒNG LỆNH)", "-CAODO", DatumLevelCmd);
        Reg("MBTANG", "MẶT BẰNG TẦNG", "MBTANG", DatumPlans);
        Reg("XEMMB", "XEM MẶT BẰNG TẦNG", "XEMMB", DatumOpenPlan);
        Reg("MBNEN", "TẦNG NỀN CỦA MẶT BẰNG", "MBNEN", DatumUnderlay);
        Reg("KHOANGNHIN", "KHOẢNG NHÌN", "KHOANGNHIN", DatumViewRange);
    }
}
