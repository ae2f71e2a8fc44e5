/*
 * Command-line coroutines for discipline views and for the electrical and plumbing workflow. Each
 * command yields Ask prompts built from ScriptCtx and reads the answer from c.R after each yield,
 * where c.R.None ends the current step. RegDn binds command names to these coroutines. Most
 * drawing edits go through DnRun, which wraps the work in one c.Ed.Begin/End session and flushes
 * its DnCtx, so a whole command undoes at once; DnKh instead opens one session per placed symbol.
 * DnAskFloors writes the floor filter into a shared DnPick, which DnBt and DnDd read only after
 * they have fully enumerated it.
 */
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>
/// Các lệnh dòng-lệnh, viết bằng kịch bản (mỗi lệnh = một coroutine nhả <see cref="Ask"/>).
/// </summary>
public static partial class ScriptCmds
{
    /// <summary>Sửa mẫu bộ môn: hiển thị lớp theo khung, gán bộ môn cho lớp hoặc cho tệp, xem phần đã sửa.</summary>
    static IEnumerable<Ask> DisciplineEditLineCmd(ScriptCtx c)
    {
        var vs = DisciplineView.Views;
        // The index of the current discipline view in Views supplies the default key for the first
        // prompt.
        int cur = c.Ed.Discipline;
        // Valid answers are every view key plus LOP, TEP and ?; pressing Enter returns the current
        // view's key.
        yield return c.Key("SỬA MẪU BỘ MÔN — khung [" + string.Join(" / ", vs.Select(v => v.Key)) + " / LOP gán bộ môn lớp / TEP bộ môn của tệp / ? phần đã sửa] <" + vs[cur].Key + ">",
            string.Join(" ", vs.Select(v => v.Key)) + " LOP TEP ?", vs[cur].Key);
        if (c.R.None) yield break;
        // These are the discipline codes accepted for layer assignment; X means drop the
        // assignment and fall back to automatic classification.
        string codes = "X AN KT KT.TAG KT.FURN KT.CEIL KT.FLOOR KT.LVL KC D C T W H N";
        if (c.R.Is("TEP"))
        {
            // When no automatic class can be derived this is null, and the prompt then omits the
            // "= class" hint.
            string? auto = DisciplineView.AutoFileClass(c.Doc);
            yield return c.Key("bộ môn của tệp [X tự động" + (auto != null ? " = " + auto : "") + " / KT / KC / D điện / C cấp / T thoát / W nước / H điều hòa / N điện nước]", "X KT KC D C T W H N", "X");
            if (c.R.None) yield break;
            var a = DisciplineView.Assigned(c.Doc);
            // A null key is treated as X, which is also the prompt default.
            string k = (c.R.Key ?? "X").ToUpperInvariant();
            // The "*" entry of the assignment map holds the discipline for the whole file, and
            // removing it lets the automatic class apply again.
            if (k == "X") a.Remove("*"); else a["*"] = k;
            DisciplineView.SetTemplates(c.Ed, a, null, "Bộ môn của tệp");
            c.Note("Bộ môn của tệp: " + (k == "X" ? "tự động (" + DisciplineView.ClassName(auto ?? "") + ")" : DisciplineView.ClassName(k)) + ".");
            yield break;
        }
        if (c.R.Is("LOP"))
        {
            yield return c.Text("lớp (danh sách, * ? đại diện)", "", false);
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            // The answer is a list of layer names that may contain * and ? wildcards; each
            // matching layer is processed below.
            var ls2 = LayersMatching(c.Doc, c.R.Text);
            if (ls2.Count == 0) { c.Note("Không có lớp khớp " + c.R.Text); yield break; }
            yield return c.Key("bộ môn [X tự động / AN chung / KT / KT.TAG / KT.FURN / KT.CEIL / KT.FLOOR / KT.LVL / KC / D / C / T / W / H / N]", codes, "X");
            if (c.R.None) yield break;
            var a = DisciplineView.Assigned(c.Doc);
            string k = (c.R.Key ?? "X").ToUpperInvariant();
            foreach (var l in ls2)
            {
                // X removes the layer's entry rather than storing "X", so that layer returns to
                // automatic classification.
                if (k == "X") a.Remove(l.Name); else a[l.Name] = k;
            }
            DisciplineView.SetTemplates(c.Ed, a, null, "Bộ môn của lớp");
            c.Note(ls2.Count + " lớp → " + (k == "X" ? "tự động" : DisciplineView.ClassName(k)) + ".");
            yield break;
        }
        if (c.R.Is("?"))
        {
            var sd = DisciplineView.Overrides(c.Doc);
            var asn = DisciplineView.Assigned(c.Doc);
            string? file = DisciplineView.AutoFileClass(c.Doc);
            // An explicit "*" assignment wins, then the automatic file class, and otherwise the
            // text reports the discipline as unknown.
            string tep = "Bộ môn của tệp: " + (asn.TryGetValue("*", out var fk) && fk != null ? DisciplineView.ClassName(fk) + " (gán)" : file != null ? DisciplineView.ClassName(file) + " (theo tên tệp)" : "không rõ") + "\n";
            // The report lists layer assignments (excluding "*") and then every per-view layer
            // override, mapping A to hidden, M to dimmed and any other value to shown.
            c.Report("Mẫu bộ môn — phần đã sửa", tep + (asn.Count(kv => kv.Key != "*") == 0 ? "Chưa gán bộ môn lớp nào.\n" : string.Join("\n", asn.Where(kv => kv.Key != "*").Select(kv => "Lớp " + kv.Key + " → " + DisciplineView.ClassName(kv.Value)))) + "\n" + (sd.Count == 0 ? "Chưa sửa khung nào (mọi khung theo mặc định)." :
                string.Join("\n", sd.SelectMany(kv => kv.Value.Select(l => DisciplineView.Title(DisciplineView.IndexOf(kv.Key)) + ": " + l.Key + " → " + (l.Value == 'A' ? "ẩn" : l.Value == 'M' ? "mờ" : "hiện"))))));
            yield break;
        }
        // An empty key means the current view; a key that matches no view gives -1 and the command
        // ends quietly.
        int v = DisciplineView.IndexOf(string.IsNullOrEmpty(c.R.Key) ? vs[cur].Key : c.R.Key);
        if (v < 0) yield break;
        yield return c.Text("lớp (danh sách, * ? đại diện)", "", false);
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        var ls = LayersMatching(c.Doc, c.R.Text);
        if (ls.Count == 0) { c.Note("Không có lớp khớp " + c.R.Text); yield break; }
        yield return c.Key("hiển thị ở khung " + DisciplineView.Title(v) + " [H hiện / M mờ (nửa tông) / A ẩn / X về mặc định]", "H M A X", "M");
        if (c.R.None) yield break;
        // Any answer other than H, A or X becomes M, which matches the prompt default.
        char val = c.R.Is("H") ? 'H' : c.R.Is("A") ? 'A' : c.R.Is("X") ? 'X' : 'M';
        DisciplineView.Overrides(c.Doc).TryGetValue(vs[v].Key, out var d);
        // The stored override map for this view is copied into a fresh case-insensitive
        // dictionary, or a new empty one is made, so edits reach the document only through
        // SetOverrides.
        d = d != null ? new(d, StringComparer.OrdinalIgnoreCase) : new(StringComparer.OrdinalIgnoreCase);
        foreach (var l in ls)
        {
            if (val == 'X') d.Remove(l.Name); else d[l.Name] = val;
        }
        // SetOverrides returns how many Layout viewports it updated, and that count is reported
        // only when it is positive.
        int n = DisciplineView.SetOverrides(c.Ed, vs[v].Key, d);
        c.Note("Mẫu " + DisciplineView.Title(v) + ": " + ls.Count + " lớp → " + (val == 'H' ? "hiện" : val == 'M' ? "mờ" : val == 'A' ? "ẩn" : "mặc định") + (n > 0 ? " (cập nhật " + n + " khung nhìn Layout)" : "") + ".");
    }

    /// <summary>Chọn khung xem bộ môn ở Mô hình — chỉ đổi cách xem, tờ in giữ nguyên.</summary>
    static IEnumerable<Ask> DisciplineCmd(ScriptCtx c)
    {
        int cur = c.Ed.Discipline;
        var vs = DisciplineView.Views;
        string keys = string.Join(" ", vs.Select(v => v.Key));
        // Each key is shown with its lowercased title; Array.IndexOf finds the view's position so
        // Title can be looked up.
        yield return c.Key("khung xem ở Mô hình [" + string.Join(" / ", vs.Select(v => v.Key + " " + DisciplineView.Title(Array.IndexOf(vs, v)).ToLowerInvariant())) + "] <" + vs[cur].Key + ">", keys, vs[cur].Key);
        if (c.R.None) yield break;
        int i = DisciplineView.IndexOf(string.IsNullOrEmpty(c.R.Key) ? vs[cur].Key : c.R.Key);
        // Unlike the edit command, an unknown key does not abort here but falls back to view 0.
        if (i < 0) i = 0;
        DisciplineView.Apply(c.Ed, i);
        c.Note("Bộ môn: " + DisciplineView.Title(i) + (i == 0 ? " (kết quả phân tích kết cấu ẩn — xem ở Kết cấu ▸ Nội lực / Kiểm thép)" : "") + " — chỉ đổi cách xem khung Mô hình, tờ in giữ nguyên.");
    }

    // ----- Điện nước trên tầng: chọn tầng → bố trí → sửa tay → đi dây lại.
    // Thân lệnh chạy giữa c.Ed.Begin/End để hoàn tác cả lệnh một lần.
    static void RegDn()
    {
        // Bố trí → sửa tay (thêm ổ/đèn, xóa, dời — lệnh DNKH) → đi dây lại (DNDD)
        Reg("DNBT", "BỐ TRÍ ĐIỆN TỰ ĐỘNG", "DNBT", DnBt);
        Reg("DNDD", "ĐI DÂY LẠI", "DNDD", DnDd);                 // chia lộ + đi dây lại sau khi sửa tay
        Reg("DNKH", "CHÈN KÝ HIỆU ĐIỆN", "DNKH", DnKh);           // chèn tay ký hiệu vào mặt bằng điện
        // Water supply and drainage share DnWater, and the system code "C" or "T" selects both the
        // drawing and the command name.
        Reg("DNCN", "CẤP NƯỚC", "DNCN", c => DnWater(c, "C"));
        Reg("DNTN", "THOÁT NƯỚC", "DNTN", c => DnWater(c, "T"));
        // Sơ đồ / bảng điện nước: chèn ở điểm bấm (Enter: tự đặt nếu có vị trí)
        Reg("DNSD", "SƠ ĐỒ NGUYÊN LÝ ĐIỆN", "DNSD", c => DnSheetCmd(c, "DIEN", "sơ đồ nguyên lý điện", (x, at) => DnSheet.ElecDiagram(x, at)));
        Reg("DNSN", "SƠ ĐỒ CẤP THOÁT NƯỚC", "DNSN", c => DnSheetCmd(c, "NUOC", "sơ đồ cấp thoát nước", (x, at) => DnSheet.WaterDiagram(x, at)));
        Reg("DNTK", "THỐNG KÊ VẬT TƯ ĐIỆN NƯỚC", "DNTK", c => DnSheetCmd(c, "THONGKE", "bảng thống kê vật tư", (x, at) => DnSheet.Boq(x, at)));
        Reg("DNCT", "CHÚ THÍCH KÝ HIỆU ĐIỆN NƯỚC", "DNCT", c => DnSheetCmd(c, "CHUTHICH", "bảng chú thích ký hiệu", (x, at) => DnSheet.Legend(x, at)));
        Reg("DNTM", "THUYẾT MINH ĐIỆN NƯỚC", "DNTM", c => DnSheetCmd(c, "TM", "thuyết minh tính toán", (x, at) => DnSheet.Report(x, at)));
        // Mặt bằng nền tham chiếu
        Reg("DNNEN", "MẶT BẰNG NỀN ĐIỆN NƯỚC", "DNNEN", DnNen);
        Reg("DNOPT", "TÙY CHỌN ĐIỆN NƯỚC", "DNOPT BLVDN", DnOptCmd);
    }

    /// <summary>
    /// Prints the first line and a line count on the command line; the full text opens in a report
    /// only with more than two lines and a UI. For example, a three-line result gives "first … (3
    /// dòng)" plus a report, while a two-line result gives only the note.
    /// </summary>
    static void DnSay(ScriptCtx c, string title, string msg)
    {
        var ls = (msg ?? "").Split('\n');
        c.Note(ls.Length > 1 ? ls[0] + " … (" + ls.Length + " dòng)" : msg);
        if (ls.Length > 2 && Dlg.HasUi) c.Report(title, msg);
    }

    /// <summary>Hỏi phạm vi tầng: tất cả / chọn bấm nhiều tầng (Enter xong). Kết quả vào p.F (null = tất cả);
    /// không chọn tầng nào thì p.Cancel.</summary>
    static IEnumerable<Ask> DnAskFloors(ScriptCtx c, string msg, DnPick pk)
    {
        // Any answer other than Chon, including the Enter default TatCa, leaves pk untouched,
        // which means all floors.
        yield return c.Key(msg + " [TatCa/Chon]", "TatCa Chon", "TatCa");
        if (!c.R.Is("Chon")) yield break;
        var mk = new DnCtx(c.Ed);
        // Floors and plan copies are read once, before the click loop, so every click is tested
        // against the same snapshot.
        var floors = DnCad.ReadFloors(mk, out _);
        var copies = DnCad.Copies(mk);
        var pick = new HashSet<string>();
        while (true)
        {
            yield return c.Point("bấm vào mặt bằng tầng (Enter: xong)");
            if (c.R.None) break;
            var pt = new DnPt(c.R.X, c.R.Y);
            // A click matches the first floor whose rectangle contains it, edges included.
            var fl = floors.FirstOrDefault(q => pt.X >= q.X0 && pt.X <= q.X1 && pt.Y >= q.Y0 && pt.Y <= q.Y1);
            if (fl == null)
            {
                // A copy's box is its source floor's box shifted by Dx, Dy.
                var cp = copies.FirstOrDefault(q => pt.X >= q.X0 + q.Dx && pt.X <= q.X1 + q.Dx && pt.Y >= q.Y0 + q.Dy && pt.Y <= q.Y1 + q.Dy);
                // A copy counts as its source floor, matched by floor code, so clicking a copied plan
                // picks the real floor.
                if (cp != null) fl = floors.FirstOrDefault(q => q.Code == cp.Floor);
            }
            // A miss only prints a note, and the loop keeps asking for points until Enter.
            if (fl == null) { c.Note("Không thuộc tầng nào."); continue; }
            // The HashSet keeps each floor once even if it is clicked repeatedly.
            pick.Add(fl.Name);
            c.Note("+ " + fl.Name);
        }
        // Pressing Enter without picking any floor cancels the caller.
        if (pick.Count == 0) { pk.Cancel = true; yield break; }
        pk.F = f => pick.Contains(f.Name);
    }

    /// <summary>
    /// The tag array is read as [kind, system, ...]; the length check ensures both positions exist.
    /// </summary>
    static bool DnHas(ScriptCtx c, string sys, string kind) =>
        DnCad.Tagged(new DnCtx(c.Ed)).Any(t => t.Item2.Length > 1 && t.Item2[0] == kind && t.Item2[1] == sys);

    /// <summary>
    /// As an iterator, none of this runs until the caller enumerates it. The work runs once inside
    /// a Begin/End session; an exception is logged and turned into the result message, and the
    /// DnCtx is flushed before End closes the session.
    /// </summary>
    static IEnumerable<Ask> DnRun(ScriptCtx c, string name, Func<DnCtx, string> work, string title, string? tail)
    {
        var x = new DnCtx(c.Ed);
        c.Ed.Begin(name);
        string res;
        try { res = work(x); }
        catch (Exception ex) { RibbonUi.Log(name + ": " + ex); res = name + ": lỗi " + ex.Message; }
        finally { x.Flush(); c.Ed.End(); }
        DnSay(c, title, res + (tail != null ? "\n" + tail : ""));
        yield break;
    }

    static IEnumerable<Ask> DnBt(ScriptCtx c)
    {
        var pk = new DnPick();
        // Forwarding the floor prompts is necessary, because pk is filled only once this
        // enumeration has finished.
        foreach (var a in DnAskFloors(c, "bố trí điện cho tầng", pk)) yield return a;
        if (pk.Cancel) yield break;
        bool redo = true;
        // The question appears only when some electrical system already has DEV-tagged devices.
        if (DnCad.ElecSys.Any(s => DnHas(c, s, "DEV")))
        {
            yield return c.Key("bố trí điện đã có [Lamlai (giữ thiết bị thêm tay)/Huy]", "Lamlai Huy", "Lamlai");
            // Huy does not abort: DoElec still runs, with redo false.
            redo = !c.R.Is("Huy");
        }
        foreach (var a in DnRun(c, "DNBT", x => DnCmds.DoElec(x, pk.F, redo), "Bố trí điện (DNBT)", "Sửa tay (thêm / xóa / dời thiết bị, DNKH) rồi DNDD để đi dây lại; DNSD: sơ đồ nguyên lý + bảng phụ tải.")) yield return a;
    }

    static IEnumerable<Ask> DnDd(ScriptCtx c)
    {
        var pk = new DnPick();
        foreach (var a in DnAskFloors(c, "đi dây lại cho tầng", pk)) yield return a;
        if (pk.Cancel) yield break;
        foreach (var a in DnRun(c, "DNDD", x => DnCmds.DoRewire(x, pk.F), "Đi dây lại (DNDD)", null)) yield return a;
    }

    static IEnumerable<Ask> DnWater(ScriptCtx c, string sys)
    {
        bool redo = true;
        // The question appears only when this system already has ONG-tagged pipes, and Huy again
        // only sets redo to false.
        if (DnHas(c, sys, "ONG"))
        {
            yield return c.Key("bản vẽ " + (sys == "C" ? "cấp" : "thoát") + " nước đã có [Lamlai/Huy]", "Lamlai Huy", "Lamlai");
            redo = !c.R.Is("Huy");
        }
        string tc = sys == "C" ? "Dời ký hiệu trục (TC…) rồi chạy lại DNCN để đi ống theo vị trí mới." : "Dời ký hiệu trục (TX, TR…) rồi chạy lại DNTN để đi ống theo vị trí mới.";
        foreach (var a in DnRun(c, sys == "C" ? "DNCN" : "DNTN", x => DnCmds.DoWater(x, sys, redo), sys == "C" ? "Cấp nước (DNCN)" : "Thoát nước (DNTN)", tc)) yield return a;
    }

    /// <summary>Lệnh sheet điện nước: chọn điểm đặt (Enter: tự đặt nếu có vị trí), chạy DnSheet trong phiên sửa.</summary>
    static IEnumerable<Ask> DnSheetCmd(ScriptCtx c, string kind, string what, Func<DnCtx, XY, string> work)
    {
        // The automatic point is computed before the prompt so the prompt can offer Enter only
        // when one exists.
        XY? auto = DnSheetAuto(c.Ed, kind);
        yield return c.Point("điểm đặt " + what + (auto.HasValue ? " (Enter: tự đặt)" : ""));
        XY at;
        // A clicked point wins; Enter uses the automatic point, and Enter with none ends the
        // command without editing.
        if (!c.R.None) at = new XY(c.R.X, c.R.Y);
        else if (auto.HasValue) at = auto.Value;
        else yield break;
        foreach (var a in DnRun(c, "DN" + kind, x => work(x, at), "Điện nước — " + what, null)) yield return a;
    }

    /// <summary>Điểm đặt tự động: phía trên khối sơ đồ cùng loại đã có; nếu chưa có thì bên phải các bản sao
    /// mặt bằng (cách 30 lần tỉ lệ). null = phải bấm điểm.</summary>
    internal static XY? DnSheetAuto(CadEditor ed, string kind)
    {
        var x0 = new DnCtx(ed);
        // m is the drawing scale, and all offsets below are multiples of it.
        double m = DnCmds.Scale(x0);
        var tags = DnCad.Tagged(x0).Where(t => t.Item2[0] == "SODO" && t.Item2.Length > 1).ToList();
        // Builds the union of the entities' bounding boxes as [x0, y0, x1, y1], skipping entities
        // without a box, and returns null when none had one.
        double[]? Ext(IEnumerable<Tuple<ACadSharp.Entities.Entity, string[]>> es)
        {
            double x0_ = double.MaxValue, y0_ = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var t in es)
            {
                var b = x0.Box(t.Item1);
                if (b == null) continue;
                x0_ = Math.Min(x0_, b[0]); y0_ = Math.Min(y0_, b[1]); x1 = Math.Max(x1, b[2]); y1 = Math.Max(y1, b[3]);
            }
            return x0_ < double.MaxValue ? new[] { x0_, y0_, x1, y1 } : null;
        }
        double[]? own = Ext(tags.Where(t => t.Item2[1] == kind));
        // When a block of the same kind exists, x is its left edge and y is its top minus 12 m;
        // with m = 100 and a top of 5000, y = 3800.
        if (own != null) return new XY(own[0], own[3] - 12 * m);                       // lề dòng chữ phía trên
        var copies = DnCad.Copies(x0);
        if (copies.Count > 0)
        {
            // x sits 30 m to the right of the rightmost copy and y sits 12 m below the highest
            // copy top; with m = 50 and a right edge of 20000, x = 21500.
            double x = copies.Max(q => q.X1 + q.Dx) + 30 * m, y = copies.Max(q => q.Y1 + q.Dy) - 12 * m;
            var mep = Ext(tags);
            // If any sheet blocks exist, y is pushed down to at least 70 m below their lowest
            // edge.
            if (mep != null) y = Math.Min(y, mep[1] - 70 * m);                         // thoáng dưới khối sơ đồ
            return new XY(x, y);
        }
        // Without plan copies there is no reference position, so the user must click a point.
        return null;
    }

    static IEnumerable<Ask> DnKh(ScriptCtx c)
    {
        var x = new DnCtx(c.Ed);
        var floors = DnCad.ReadFloors(x, out var msg);
        // With no floors read, the reader's message is shown and nothing is asked.
        if (floors.Count == 0) { c.Note(msg); yield break; }
        string last = UiMem.Get("dn_kh");
        // The last keyword is remembered under "dn_kh" and falls back to "Ocam" when it is no
        // longer in DnKhList.
        if (!DnKhList.Any(k => k[0] == last)) last = "Ocam";
        yield return c.Key("ký hiệu [" + string.Join("/", DnKhList.Select(k => k[0])) + "]", string.Join(" ", DnKhList.Select(k => k[0])), last);
        // Enter or an unmatched answer reuses the remembered keyword; each DnKhList entry holds
        // the keyword at [0] and the symbol code at [1].
        string kw = DnKhList.FirstOrDefault(k => c.R.Is(k[0]))?[0] ?? last;
        UiMem.Set("dn_kh", kw);
        string code = DnKhList.First(k => k[0] == kw)[1];
        if (code == "DEN_AM" && DnCmds.Opt.Downlight == 90) code = "DEN_AM90";   // đèn âm trần cỡ 90
        var sym = DnSym.Of(code);
        string note = ""; double pw = sym.P, h = sym.H; bool ded = false;
        // A dedicated socket asks for the device name and overrides the symbol's power and height
        // with 2000 and 600.
        if (code == "OC_R")
        {
            yield return c.Text("thiết bị dùng ổ riêng (vd. Bếp từ, Lò nướng)", "Thiết bị", true);
            note = !c.R.None && !string.IsNullOrWhiteSpace(c.R.Text) ? c.R.Text.Trim() : "Thiết bị";
            pw = 2000; h = 600; ded = true;
        }
        if (code == "DH") note = "ĐH 12000BTU";
        if (code == "BNL") { note = "BNL 30L"; ded = true; }
        int n = 0;
        while (true)
        {
            yield return c.Point("điểm đặt " + sym.Name.ToLowerInvariant() + " trên mặt bằng điện (Enter: xong)");
            if (c.R.None) break;
            // Each point gets its own context and edit session, so every placed symbol is undone
            // on its own.
            var wx = new DnCtx(c.Ed);
            c.Ed.Begin("DNKH");
            string? er;
            try { er = DnCmds.PlaceManual(wx, floors, code, new DnPt(c.R.X, c.R.Y), note, pw, h, ded); }
            finally { wx.Flush(); c.Ed.End(); }
            // PlaceManual returns null on success and a message otherwise; only successes are
            // counted.
            if (er != null) c.Note(er); else n++;
        }
        if (n > 0) c.Note("Đã chèn " + n + " ký hiệu. DNDD để chia lộ + đi dây lại.");
    }

    /// <summary>Mặt bằng nền (DNNEN): dựng mặt bằng nền tham chiếu cho điện nước.</summary>
    static IEnumerable<Ask> DnNen(ScriptCtx c)
    {
        // Like the other DnRun commands, the background build runs only while this loop enumerates
        // DnRun.
        foreach (var a in DnRun(c, "DNNEN", x => DnCmds.DoBackground(x), "Mặt bằng nền (DNNEN)", null)) yield return a;
    }
}
