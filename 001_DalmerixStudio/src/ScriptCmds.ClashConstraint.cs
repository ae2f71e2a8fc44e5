/*
 * Implements two sets of script commands as iterators: each yields an Ask prompt and reads the
 * reply from c.R once the caller resumes it. The clash command briefly unhides the chosen groups
 * and builds the live 3D model. It runs KtClash between the two solid sets and turns each new hit
 * into a tagged markup. Markups of the same source that no longer clash are set to state 3. The
 * constraint commands collect entity parts as Refs through PickPart and hand each finished
 * constraint to AddCons, which checks it, solves the affected component and writes the result.
 * Earlier answers are kept in TorvoLia.UiMem or c.Mem and offered as defaults.
 */
using System.Diagnostics;
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

// Va chạm 3D (CLASHDETECT) giữa hai nhóm khối của mô hình 3D sống và nhóm lệnh ràng buộc.
public static partial class ScriptCmds {
    // KIỂM VA CHẠM — nhóm A × nhóm B, dung sai, lọc theo quy tắc; mỗi va chạm mới thành một markup, markup cũ không còn → Đã xong
    private static IEnumerable<Ask> ClashCmd(ScriptCtx c) {
        // After each yield, c.R holds the reply; R.None means the prompt was cancelled, so the
        // command stops before changing memory or the model.
        yield return c.Key("KIỂM VA CHẠM — nhóm A [KT kiến trúc / KC kết cấu / DN điện nước / IFC liên kết]",
            "KT KC DN IFC", TorvoLia.UiMem.Get("clash_a") ?? "DN");
        if (c.R.None) {
            yield break;
        }
        // An empty key (plain Enter) falls back to the remembered group, and then to "DN".
        string ga = !string.IsNullOrEmpty(c.R.Key) ? c.R.Key : TorvoLia.UiMem.Get("clash_a") ?? "DN";
        yield return c.Key("nhóm B [KT / KC / DN / IFC]", "KT KC DN IFC", TorvoLia.UiMem.Get("clash_b") ?? "KC");
        if (c.R.None) {
            yield break;
        }
        string gb = !string.IsNullOrEmpty(c.R.Key) ? c.R.Key : TorvoLia.UiMem.Get("clash_b") ?? "KC";
        // Both groups are stored only after both are answered, so cancelling at group B keeps the
        // previous pair in memory.
        TorvoLia.UiMem.Set("clash_a", ga);
        TorvoLia.UiMem.Set("clash_b", gb);
        yield return c.Number("dung sai (mm — chồng lấn mỏng hơn bỏ qua)", c.Mem("clash_tol", 5d), null, false, false, null);
        if (c.R.None) {
            yield break;
        }
        // A negative tolerance is replaced by 5; for example -2 becomes 5, while 0 is kept.
        double tol = c.R.Num >= 0 ? c.R.Num : 5;
        c.SetMem("clash_tol", tol);
        yield return c.Key("[L lọc theo quy tắc (bỏ bê tông liền khối, tường xây qua kết cấu, lỗ chờ điện nước) / A tất cả]",
            "L A", TorvoLia.UiMem.Get("clash_rule") ?? "L");
        if (c.R.None) {
            yield break;
        }
        string rule = !string.IsNullOrEmpty(c.R.Key) ? c.R.Key : TorvoLia.UiMem.Get("clash_rule") ?? "L";
        // Any answer other than "A" turns rule filtering on, and memory stores the normalized "L"
        // or "A".
        bool byRule = rule != "A";
        TorvoLia.UiMem.Set("clash_rule", byRule ? "L" : "A");

        // Dựng mô hình với các nhóm cần kiểm được hiện tạm, rồi trả lại tập ẩn cũ
        var groups = KtClash.Groups[ga].Concat(KtClash.Groups[gb]).Distinct().ToList();
        // Copy of the hidden set taken before any group is unhidden, so the finally block can
        // restore it even if Build throws.
        var hidden = new HashSet<string>(KtLive3D.Hidden);
        KtLive3D live;
        try {
            foreach (var g in groups) {
                KtLive3D.Hidden.Remove(g);
            }
            live = KtLive3D.Build(c.Doc);
        } finally {
            // Restores the shared set in place with Clear and Add rather than replacing it, so
            // every holder of KtLive3D.Hidden sees the original contents again.
            KtLive3D.Hidden.Clear();
            foreach (var g in hidden) {
                KtLive3D.Hidden.Add(g);
            }
        }
        try {
            // Items whose owner maps to 1 in the visibility map are removed from the model. A
            // failure here is swallowed, and the clash then runs on the unfiltered model.
            var vis = KtModelVis.Compute(c.Doc, null);
            if (vis != null) {
                live.Model.Items.RemoveAll(it => it.Owner != null && vis.TryGetValue(it.Owner, out var av) && av == 1);
            }
        } catch {
        }

        // The elapsed time shown in the final note covers solid extraction and the clash run only,
        // not the model build.
        var sw = Stopwatch.StartNew();
        var sa = KtClash.Solids(live.Model, KtClash.Groups[ga]);
        // When both groups are the same, the same solid list is reused for side B.
        var sb = ga == gb ? sa : KtClash.Solids(live.Model, KtClash.Groups[gb]);
        if (sa.Count == 0 || sb.Count == 0) {
            c.Note("Không có khối " + GroupTitle(sa.Count == 0 ? ga : gb) + " trong mô hình 3D sống");
            yield break;
        }
        // skipped receives the number of overlaps dropped by the rules; it appears in the note
        // only when it is above zero.
        var hits = KtClash.Run(sa, sb, tol, 1000, byRule, out int skipped, null);
        // The source key depends on group order, so DN×KC and KC×DN keep separate markup sets and
        // never close each other's markups.
        string src = "VACHAM:" + ga + "×" + gb;
        var marks = Markups(c.Doc);
        var old = marks.Where(m => m.Type == "Clash" && m.Source == src).ToDictionary(m => m.Id, m => m);
        // Numbering continues after the highest number among all markups of any type; for example,
        // with a maximum of 7 the first new clash becomes #8.
        int num = marks.Count == 0 ? 1 : marks.Max(m => m.Num) + 1;
        int added = 0, existing = 0, closed = 0;
        double th = MarkupH(c);
        // Half-width of the box drawn around each hit: 4 × text height, but never under 300. With
        // th = 100 this gives 400, so the box is 800 wide.
        double pad = Math.Max(4 * th, 300);
        var ents = new List<Entity>();
        var now = new HashSet<string>();
        var lines = new List<string>();
        var inv = CultureInfo.InvariantCulture;
        // Sorting by level and then by X keeps both the report and the new numbers in a stable
        // order: floor first, then left to right.
        foreach (var h in hits.OrderBy(q => q.Level).ThenBy(q => q.X)) {
            string id = "clash:" + h.Key;
            // Ids are cut to 200 characters, so two keys that share their first 200 characters
            // count as one clash.
            if (id.Length > 200) {
                id = id[..200];
            }
            // Every current hit is recorded, existing ones included, so the closing pass below
            // leaves them open.
            now.Add(id);
            // A level index outside the list gives null; the point then stays in model coordinates
            // and the report shows "—" as the level name.
            var lv = h.Level >= 0 && h.Level < live.Levels.Count ? live.Levels[h.Level] : null;
            double x = h.X - (lv != null ? lv.Dx : 0);
            double y = h.Y - (lv != null ? lv.Dy : 0);
            string what = KtClash.Name(h.A) + " × " + KtClash.Name(h.B);
            // Volume is divided by 1e6 to turn mm³ into dm³; 2,500,000 prints as "2.5".
            string info = "cao độ " + h.Z.ToString("0", inv)
                + (h.Vol > 0 ? ", V = " + (h.Vol / 1e6).ToString("0.###", inv) + " dm³" : "");
            lines.Add((lv != null ? lv.Name : "—") + ": " + what + " — tại " + x.ToString("0", inv) + ", " + y.ToString("0", inv) + ", " + info);
            // Hits that already have a markup are still listed in the report, but no new markup is
            // drawn for them.
            if (old.ContainsKey(id)) {
                existing++;
                continue;
            }
            var box = new[] { x - pad, y - pad, x + pad, y + pad };
            // Closed rectangle given as flat x,y pairs, with the first corner repeated at the end.
            var outline = new List<double[]> { new[] { box[0], box[1], box[2], box[1], box[2], box[3], box[0], box[3], box[0], box[1] } };
            var made = MarkupEnts(c.Doc, outline, box, true, new Color((short)1), "#" + num + " VA CHẠM: " + what + " (" + info + ")", th);
            foreach (var en in made) {
                // Every entity of one markup gets the same id, number and source, which lets
                // Markups find it again on the next run.
                TagMarkup(en, id, num, "Clash", what + " — " + info, "CLASHDETECT", DateTime.Now.ToString("yyyy-MM-dd HH:mm", inv), 0, src);
            }
            ents.AddRange(made);
            num++;
            added++;
        }
        // All new markups go to the editor in one call under a single label.
        if (ents.Count > 0) {
            c.Ed.AddEntities(ents, "Va chạm");
        }
        // ToList collects the candidates before SetMarkupState changes them. Markups already in
        // state 3 are skipped, so they are not counted again.
        foreach (var m in old.Values.Where(m => !now.Contains(m.Id) && m.State != 3).ToList()) {
            SetMarkupState(c.Ed, m, 3);
            closed++;
        }
        // The report is only produced when there are hits, but the summary note is always written.
        if (lines.Count > 0) {
            c.Report("Va chạm " + GroupTitle(ga) + " × " + GroupTitle(gb), string.Join("\n", lines));
        }
        c.Note("CLASHDETECT " + GroupTitle(ga) + " × " + GroupTitle(gb) + ": " + hits.Count + " va chạm (" + sa.Count + " × " + sb.Count + " khối, "
            + sw.ElapsedMilliseconds + " ms" + (skipped > 0 ? ", bỏ qua " + skipped + " chồng lấn theo quy tắc" : "") + ") — "
            + added + " mới, " + existing + " đã có" + (closed > 0 ? ", " + closed + " cũ đã hết → Đã xong" : "")
            + ". MARKUP N duyệt, S đổi trạng thái.");
    }

    /// <summary>
    /// Parses the expression text with CalcExpr and returns its evaluated value.
    /// </summary>
    internal static double CalcValue(string s) => new CalcExpr(s).Run();

    // ==================== RÀNG BUỘC ====================

    // Đăng ký các lệnh ràng buộc hình học, kích thước, tham số, bỏ / tự ràng buộc và hiện / ẩn ký hiệu
    private static void RegConstraint() {
        // Reg receives the command name, a title, and its aliases separated by spaces.
        Reg("GEOMCONSTRAINT", "RÀNG BUỘC HÌNH HỌC", "GEOMCONSTRAINT GCON RBHH", c => GeoConsCmd(c, null));
        foreach (var t in GeoTypes) {
            // Each table row gives the constraint type in t[0], the command in t[1] and the title
            // in t[2]. Each lambda captures the type of its own row.
            var type = t[0];
            Reg(t[1], t[2], t[1], c => GeoConsCmd(c, type));
        }
        Reg("DIMCONSTRAINT", "RÀNG BUỘC KÍCH THƯỚC", "DIMCONSTRAINT DCON RBKT", c => DimConsCmd(c, null));
        foreach (var t in DimTypes) {
            var type = t[0];
            Reg(t[1], t[2], t[1], c => DimConsCmd(c, type));
        }
        Reg("PARAMETERS", "THAM SỐ RÀNG BUỘC", "PARAMETERS PARAMETERSMANAGER -PARAMETERS THAMSO", ParametersCmd);
        Reg("DELCONSTRAINT", "BỎ RÀNG BUỘC", "DELCONSTRAINT DELCON BORANGBUOC", DelConsCmd);
        Reg("AUTOCONSTRAIN", "TỰ RÀNG BUỘC", "AUTOCONSTRAIN TURANGBUOC", AutoConsCmd);
        // Both display toggles share ConsShowCmd and differ only in their memory key and label.
        Reg("CONSTRAINTBAR", "HIỆN / ẨN KÝ HIỆU RÀNG BUỘC", "CONSTRAINTBAR CBAR", c => ConsShowCmd(c, "rb_show", "ký hiệu ràng buộc hình học"));
        Reg("DCDISPLAY", "HIỆN / ẨN RÀNG BUỘC KÍCH THƯỚC", "DCDISPLAY", c => ConsShowCmd(c, "rb_dim", "ràng buộc kích thước"));
    }

    // Chọn một phần của hình — kind: "seg" đoạn thẳng, "circ" đường tròn / cung, "pt" điểm gần chỗ bấm, khác = đoạn hoặc tròn. Phần chọn được thêm vào outRefs
    private static IEnumerable<Ask> PickPart(ScriptCtx c, string prompt, string kind, List<Constraints.Ref> outRefs, string? keys = null, string? def = null) {
        // The validator returns a rejection message, or null to accept the picked entity.
        yield return c.Pick(prompt, e =>
            !Constraints.Supported(e) ? "chỉ đường, đa tuyến, tròn, cung"
            : e is Circle && kind == "seg" ? "cần đoạn thẳng (đường / đa tuyến)"
            : e is not Circle && kind == "circ" ? "cần đường tròn / cung"
            : null, keys, def);
        if (c.R.None || c.R.Ent is null) {
            yield break;
        }
        var e0 = c.R.Ent;
        // The sub code is built as follows: "pt" gives the nearest point index, a circle always
        // gives 3000, and anything else gives the nearest segment index. A negative value means
        // nothing was found near the click.
        int sub = kind == "pt" ? Constraints.NearestPoint(e0, c.R.X, c.R.Y)
            : e0 is Circle ? 3000 : Constraints.NearestSeg(e0, c.R.X, c.R.Y);
        if (sub < 0) {
            c.Note("Không có đoạn thẳng gần điểm bấm");
            yield break;
        }
        // The part is stored by entity handle, so the Ref stays valid after the solver moves the
        // geometry.
        outRefs.Add(new Constraints.Ref(e0.Handle, sub));
    }

    // Biến thứ i của hình có thuộc phần sub hay không
    private static bool VarOfPart(Entity e, int i, int sub) {
        // Codes 1000–1999 select a vertex. On a polyline, variable pair (i/2) must equal sub −
        // 1000; sub 1002 selects variables 4 and 5. Other entities use their first two variables.
        if (sub >= 1000 && sub < 2000) {
            return e is LwPolyline ? i / 2 == sub - 1000 : i < 2;
        }
        if (sub is 2000 or 3000) {
            return i < 2;
        }
        // For an arc, the first three variables belong to every part, plus variable 3 + sub.
        // Otherwise sub picks the pair i/2, so sub 1 means variables 2 and 3.
        return e is Arc ? (i < 3 || i == 3 + sub) : i / 2 == sub;
    }

    // Giữ nguyên hình của phần thứ nhất; khi các phần cùng một hình, chỉ giữ các biến của phần thứ nhất
    private static Func<Entity, int, bool>? HeavyFirst(List<Constraints.Ref> refs) {
        // Expects at least one ref; refs[0] is the part that stays where it is.
        var r0 = refs[0];
        bool same = refs.Count > 1 && refs.Skip(1).Any(r => r.H == r0.H);
        // The returned predicate marks which variables the solver holds fixed. When a later ref
        // lies on the same entity, only the first part's variables are fixed, so the other part of
        // that entity can still move.
        return (e, i) => e.Handle == r0.H && (!same || VarOfPart(e, i, r0.Sub));
    }

    // Cùng loại và cùng tập phần, không phụ thuộc thứ tự chọn
    private static bool SameCons(Constraints.Cons a, Constraints.Cons b) {
        if (a.Type != b.Type || a.Refs.Count != b.Refs.Count) {
            return false;
        }
        // Keys are sorted, so picking the same parts in another order still counts as a duplicate;
        // for example A:1,B:0 equals B:0,A:1.
        var ka = a.Refs.Select(r => $"{r.H}:{r.Sub}").OrderBy(s => s).ToList();
        var kb = b.Refs.Select(r => $"{r.H}:{r.Sub}").OrderBy(s => s).ToList();
        return ka.SequenceEqual(kb);
    }
    /// <summary>Thêm ràng buộc: kiểm trùng và biểu thức → Component → Solve → Put + Apply. Trả null khi thành công, ngược lại là lý do.</summary>
    private static string? AddCons(ScriptCtx c, Constraints.Cons k, Func<Entity, int, bool>? heavy) {
        var db = c.Doc;
        var all = Constraints.Load(db);
        if (all.Exists(o => SameCons(o, k))) {
            return "đã có ràng buộc này";
        }
        var body = all.Concat(new[] { k }).ToList();
        // Expressions are evaluated over the whole set, including the new constraint, but an
        // expression error blocks only dimensional constraints.
        var expr = Constraints.EvalExprs(body);
        if (expr != null && k.IsDim) {
            return "biểu thức: " + expr;
        }
        // Only the component connected to k is solved, so constraints that have nothing to do with
        // it are not recomputed.
        var comp = Constraints.Component(body, new[] { k });
        var res = Constraints.Solve(db, comp, heavy);
        if (!res.Ok) {
            return res.Why;
        }
        // The constraint is stored first and then the solved geometry is applied, as two separate
        // editor actions.
        Constraints.Put(c.Ed, new List<Constraints.Cons> { k }, null, "Ràng buộc " + Constraints.Names[k.Type]);
        Constraints.Apply(c.Ed, res, "Hình theo ràng buộc");
        return null;
    }

    // RÀNG BUỘC HÌNH HỌC — H ngang / V đứng / PA song song / PE vuông góc / C trùng nhau / COL thẳng hàng / EQ bằng nhau / CON đồng tâm / T tiếp xúc / F cố định / SY đối xứng
    private static IEnumerable<Ask> GeoConsCmd(ScriptCtx c, string? type) {
        if (type is null) {
            yield return c.Key("RÀNG BUỘC HÌNH HỌC [H ngang / V đứng / PA song song / PE vuông góc / C trùng điểm / COL thẳng hàng / EQ bằng nhau / CON đồng tâm / T tiếp xúc / F cố định / SY đối xứng]",
                "H V PA PE C COL EQ CON T F SY", TorvoLia.UiMem.Get("rb_geo") ?? "H");
            if (c.R.None) {
                yield break;
            }
            // Unlike the clash prompts, a plain Enter here ends the command instead of using the
            // remembered type.
            if (string.IsNullOrEmpty(c.R.Key)) {
                yield break;
            }
            type = c.R.Key;
            TorvoLia.UiMem.Set("rb_geo", type);
        }
        var nm = Constraints.Names[type];
        // Repeats picking so several constraints can be added in a row; it ends when the picks
        // come back with fewer refs than needed.
        while (true) {
            var refs = new List<Constraints.Ref>();
            var k = new Constraints.Cons { Type = type };
            switch (type) {
                case "H" or "V":
                    foreach (var v in PickPart(c, $"{nm.ToUpperInvariant()}: chọn đoạn thẳng (Enter = xong)", "seg", refs)) {
                        yield return v;
                    }
                    break;
                case "PA" or "PE" or "COL":
                    foreach (var v in PickPart(c, $"{nm.ToUpperInvariant()}: chọn đoạn thứ nhất (giữ nguyên) (Enter = xong)", "seg", refs)) {
                        yield return v;
                    }
                    // A cancelled first pick leaves no refs; the switch exits, and the count check
                    // below ends the loop.
                    if (refs.Count != 1) {
                        break;
                    }
                    foreach (var v in PickPart(c, "chọn đoạn thứ hai (đổi theo)", "seg", refs)) {
                        yield return v;
                    }
                    break;
                case "C":
                    foreach (var v in PickPart(c, "TRÙNG ĐIỂM: bấm gần điểm thứ nhất trên đối tượng (giữ nguyên) (Enter = xong)", "pt", refs)) {
                        yield return v;
                    }
                    if (refs.Count != 1) {
                        break;
                    }
                    foreach (var v in PickPart(c, "bấm gần điểm thứ hai (đổi theo)", "pt", refs)) {
                        yield return v;
                    }
                    break;
                case "EQ":
                    foreach (var v in PickPart(c, "BẰNG NHAU: chọn đoạn / tròn thứ nhất (Enter = xong)", "segcirc", refs)) {
                        yield return v;
                    }
                    if (refs.Count != 1) {
                        break;
                    }
                    // The second part must be of the same kind as the first: circle with circle,
                    // segment with segment.
                    foreach (var v in PickPart(c, "chọn đối tượng thứ hai cùng loại", refs[0].Sub == 3000 ? "circ" : "seg", refs)) {
                        yield return v;
                    }
                    break;
                case "CON":
                    foreach (var v in PickPart(c, "ĐỒNG TÂM: chọn tròn / cung thứ nhất (Enter = xong)", "circ", refs)) {
                        yield return v;
                    }
                    if (refs.Count != 1) {
                        break;
                    }
                    foreach (var v in PickPart(c, "chọn tròn / cung thứ hai", "circ", refs)) {
                        yield return v;
                    }
                    break;
                case "T":
                    foreach (var v in PickPart(c, "TIẾP XÚC: chọn đối tượng thứ nhất (Enter = xong)", "segcirc", refs)) {
                        yield return v;
                    }
                    if (refs.Count == 1) {
                        // When the first part is a segment, the second must be a circle; a circle
                        // first allows either kind.
                        foreach (var v in PickPart(c, "chọn đối tượng thứ hai", refs[0].Sub == 3000 ? "segcirc" : "circ", refs)) {
                            yield return v;
                        }
                    }
                    // For two circles, V = 1 means outer tangency and −1 means inner, whichever is
                    // nearer now. With ra = 5, rb = 3 and dd = 8.1, |8.1−8| = 0.1 < |8.1−2| = 6.1,
                    // so V = 1.
                    if (refs.Count == 2 && refs[0].Sub == 3000 && refs[1].Sub == 3000) {
                        // Ngoài/Trong: giữ đúng bên đang tiếp xúc
                        var pa = Constraints.PointOf(c.Doc, refs[0])!.Value;
                        var pb = Constraints.PointOf(c.Doc, refs[1])!.Value;
                        double dd = Math.Sqrt(((pa.X - pb.X) * (pa.X - pb.X)) + ((pa.Y - pb.Y) * (pa.Y - pb.Y)));
                        double ra = Constraints.RadiusOf(c.Doc, refs[0].H), rb = Constraints.RadiusOf(c.Doc, refs[1].H);
                        k.V = Math.Abs(dd - (ra + rb)) <= Math.Abs(dd - Math.Abs(ra - rb)) ? 1 : -1;
                    }
                    break;
                case "F":
                    foreach (var v in PickPart(c, "CỐ ĐỊNH: bấm gần điểm cần cố định (Enter = xong)", "pt", refs)) {
                        yield return v;
                    }
                    if (refs.Count != 1) {
                        break;
                    }
                    // A fixed constraint stores the point's current coordinates in V and V2 as its
                    // target.
                    var pf = Constraints.PointOf(c.Doc, refs[0])!.Value;
                    (k.V, k.V2) = (pf.X, pf.Y);
                    break;
                case "SY":
                    yield return c.Key("ĐỐI XỨNG: [O hai đối tượng / P hai điểm] (Enter = xong)",
                        "O P", TorvoLia.UiMem.Get("rb_sym") ?? "O");
                    if (c.R.None) {
                        yield break;
                    }
                    var sym = !string.IsNullOrEmpty(c.R.Key) ? c.R.Key : TorvoLia.UiMem.Get("rb_sym") ?? "O";
                    TorvoLia.UiMem.Set("rb_sym", sym);
                    // In point mode both picks are points. In object mode the second pick must be
                    // the same kind as the first.
                    string psk = sym == "P" ? "pt" : "segcirc";
                    foreach (var v in PickPart(c, sym == "P" ? "bấm gần điểm thứ nhất (giữ nguyên)" : "chọn đối tượng thứ nhất (giữ nguyên)", psk, refs)) {
                        yield return v;
                    }
                    if (refs.Count == 1) {
                        foreach (var v in PickPart(c, sym == "P" ? "bấm gần điểm thứ hai (đổi theo)" : "chọn đối tượng thứ hai (đổi theo)",
                            sym == "P" ? "pt" : (refs[0].Sub == 3000 ? "circ" : "seg"), refs)) {
                            yield return v;
                        }
                    }
                    if (refs.Count == 2) {
                        foreach (var v in PickPart(c, "chọn đường đối xứng (trục)", "seg", refs)) {
                            yield return v;
                        }
                    }
                    if (refs.Count == 3) {
                        // The pairing from SymPairing is stored in V, and only once all three
                        // parts are chosen.
                        k.V = Constraints.SymPairing(c.Doc, refs[0], refs[1], refs[2]);
                    }
                    break;
            }
            // H, V and F need one part, SY needs two parts plus an axis, and every other type
            // needs two parts.
            int need = type is "H" or "V" or "F" ? 1 : type == "SY" ? 3 : 2;
            if (refs.Count < need) {
                break;
            }
            // Picking the same part twice is rejected, and the loop asks again without adding
            // anything.
            if (need == 2 && refs[0].H == refs[1].H && refs[0].Sub == refs[1].Sub) {
                c.Note("Hai phần trùng nhau — chọn lại");
                continue;
            }
            k.Refs = refs;
            // Đối xứng: giữ nguyên hình thứ nhất và trục
            var heavy = HeavyFirst(refs.Take(2).ToList());
            // F gets no fixed variables. SY fixes the first part and the axis entity, except when
            // the axis is the second object itself.
            string? err = AddCons(c, k, type == "F" ? null
                : type == "SY" ? ((e, i) => heavy(e, i) || (e.Handle == refs[2].H && e.Handle != refs[1].H)) : HeavyFirst(refs));
            // The loop continues whether or not the constraint was added; the note tells which
            // happened.
            c.Note(err != null ? $"Chưa thêm ràng buộc {nm}: {err}" : $"Đã thêm ràng buộc {nm.ToLowerInvariant()} — chọn tiếp hoặc Enter");
        }
    }

    // Tên tham số mới prefix1, prefix2… — tên đầu tiên chưa có (không phân biệt hoa thường)
    private static string NextParName(List<Constraints.Cons> all, string prefix) {
        // Tries prefix1, prefix2 and so on, with no upper limit; names are compared ignoring case,
        // so with d1 and D2 present, prefix "d" yields "d3".
        for (int m = 1; ; m++) {
            var cand = prefix + m;
            if (!all.Any(k => string.Equals(k.Name, cand, StringComparison.OrdinalIgnoreCase))) {
                return cand;
            }
        }
    }
}
