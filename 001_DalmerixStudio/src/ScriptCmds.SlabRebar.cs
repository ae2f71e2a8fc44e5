/*
 * Two interactive commands run as iterators: each `yield return` hands a prompt to the caller, and
 * the answer is read from `c.R` straight after, so every read of `c.R` belongs to the yield just
 * before it. SlabPlanRebar gathers the slab panels placed in a region and groups them by storey.
 * For each group it builds one continuous rebar plan with `SlabRun.Build` and stores that plan as
 * a "san" item whose "nguon" starts with "@". StairFromArch reads the spec linked to an
 * architectural stair and creates or updates a "thang" item from it. Both commands save the
 * project and can then place a detail drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        // MBTS : gộp các ô sàn đã đặt (DSAN / SANTD) thành MẶT BẰNG thép
        // sàn liền mạch — mỗi tầng một mặt bằng; vẽ lại chi tiết cũ, rồi
        // hỏi chỗ đặt chi tiết của các mặt bằng mới.
        static IEnumerable<Ask> SlabPlanRebar(ScriptCtx c)
        {
            var prj = KcCad.Open(c.Ed);
            HashSet<Entity> scope;
            if (c.Ed.Selection.Count > 0)
                scope = new HashSet<Entity>(c.Ed.Selection, ReferenceEqualityComparer.Instance);
            else
            {
                yield return c.Select("chọn vùng các ô sàn (DSAN / SANTD) cần bố trí thép liền mạch theo mặt bằng rồi Enter (Enter ngay = cả bản vẽ)");
                // Pressing Enter with nothing selected leaves `Sel` null or empty, and then every
                // entity in the document is in scope.
                IEnumerable<Entity> pool = c.R.Sel != null && c.R.Sel.Count > 0 ? c.R.Sel : c.Doc.Entities.ToList();
                scope = new HashSet<Entity>(pool, ReferenceEqualityComparer.Instance);
            }
            Dictionary<string, int> counts;
            List<StripInst> insts;
            using (Ctx.BodyMode(true)) KcCad.CountPlacements(c.Doc, prj, out counts, out insts, scope);
            // Only placement instances flagged `Panel` take part; other strip instances from the
            // count are ignored.
            var panels = insts.Where(s => s.Panel).ToList();
            if (panels.Count == 0)
            {
                c.Note("Không có ô sàn nào trong vùng chọn (đặt ô sàn bằng DSAN / SANTD trước).");
                yield break;
            }
            var sts = Storeys.Get(prj);
            var changed = new HashSet<string>();
            var added = new List<Mong>();
            List<Tuple<double, double, string>> cov;
            // Each tuple is the X and Y of a panel already covered by a plan, plus that plan's
            // name.
            using (Ctx.BodyMode(true)) cov = SlabShop.Covered(prj);
            // Panels outside every storey get the key "". The ordinal sort puts that group first
            // and keeps the order of the prompts stable.
            foreach (var g in panels.GroupBy(s => Storeys.At(sts, s.X, s.Y)?.Name ?? "").OrderBy(g => g.Key).ToList())
            {
                var st = g.Key == "" ? null : sts.First(x => x.Name == g.Key);
                // Each panel is matched to a covered entry within 1 unit in both X and Y. The plan
                // name that covers the most panels wins. Example: three panels in plan A and one
                // in B suggest A.
                var most = g.Select(s => cov.FirstOrDefault(q => Math.Abs(q.Item1 - s.X) < 1 && Math.Abs(q.Item2 - s.Y) < 1))
                    .Where(q => q != null).GroupBy(q => q.Item3).OrderByDescending(x => x.Count()).FirstOrDefault();
                Func<string, bool> free = nm => !prj.Items.Any(i => string.Equals(i.Name, nm, StringComparison.OrdinalIgnoreCase));
                // The default name is chosen in this order: the plan already covering most panels,
                // then the upper-cased storey name, then "MBS1".
                string defName = most != null ? most.Key : st != null ? Acad.SafeName(st.Name.ToUpper(CultureInfo.CurrentCulture)) : "MBS1";
                // Runs only when no existing plan is being reused and the name is taken. It probes
                // until a name is free: for storey "T2" it tries "SÀN T2", then "SÀN T2 2", "SÀN
                // T2 3"; with no storey it tries "MBS2", "MBS3".
                if (most == null && !free(defName))
                {
                    string stem = st != null ? "SÀN " + defName : "MBS";
                    for (int k = st != null ? 1 : 2; ; k++)
                    {
                        defName = st != null && k == 1 ? stem : stem + (st != null ? " " : "") + k;
                        if (free(defName)) break;
                    }
                }
                yield return c.Text("tên mặt bằng thép sàn" + (st == null ? " (" + g.Count() + " ô)" : " (" + st.Name + ", " + g.Count() + " ô)") + " <" + defName + ">", defName, true);
                // Enter or a blank answer keeps the default. Any typed name passes through
                // `SafeName` as well.
                string name = Acad.SafeName(c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? defName : c.R.Text.Trim());
                var plan = prj.Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                // A name may be reused only by a "san" item whose source starts with "@", which is
                // the marker written further down. Any other clash skips this group and moves on
                // to the next.
                if (plan != null && (plan.Type != "san" || !plan.TS("nguon").StartsWith("@")))
                {
                    c.Note("Tên " + name + " đã dùng cho cấu kiện khác — chạy lại với tên khác.");
                    continue;
                }
                // Lists other plans that already cover panels in this group. They are only
                // reported; those panels are not removed from them.
                var others = g.Select(s => cov.FirstOrDefault(q => Math.Abs(q.Item1 - s.X) < 1 && Math.Abs(q.Item2 - s.Y) < 1))
                    .Where(q => q != null && !string.Equals(q.Item3, name, StringComparison.OrdinalIgnoreCase))
                    .Select(q => q.Item3).Distinct().ToList();
                if (others.Count > 0)
                    c.Note("Lưu ý: có ô đã thuộc mặt bằng " + string.Join(", ", others) + " — thép các ô đó sẽ tính hai lần; chạy lại MBTS cho " + string.Join(", ", others) + " không chọn các ô này.");
                // A stored `mbLop` of 1, 0 or -1 maps back to HAILOP, MU or THEOSAN through the
                // ±0.5 thresholds. A new plan defaults to THEOSAN.
                double lop0 = plan != null && plan.P.ContainsKey("mbLop") ? plan.P["mbLop"] : -1;
                string defLop = lop0 > 0.5 ? "HAILOP" : lop0 > -0.5 ? "MU" : "THEOSAN";
                yield return c.Key("thép lớp trên [Theosan = theo từng loại sàn / Mu = thép mũ tại gối / Hailop = lưới 2 lớp chạy suốt, không thép mũ] <" + defLop + ">", "THEOSAN MU HAILOP", defLop);
                string lopKey = c.R.None || c.R.Key == null ? defLop : c.R.Key;
                double lop = lopKey == "HAILOP" ? 1 : lopKey == "MU" ? 0 : -1;
                var pans = new List<SlabRun.Pan>();
                foreach (var s in g)
                {
                    // Each instance is matched by name to its "san" item; an instance with no item
                    // is left out.
                    var it = prj.Items.FirstOrDefault(i => i.Type == "san" && string.Equals(i.Name, s.Name, StringComparison.OrdinalIgnoreCase));
                    if (it == null) continue;
                    // The item's parameters are copied, so the overrides below change only this
                    // panel's entry. `lop` is forced only for MU and HAILOP; THEOSAN keeps each
                    // slab's own value.
                    var p = new Dictionary<string, double>(it.P);
                    p["Lx"] = Math.Round(s.L);
                    p["Ly"] = Math.Round(s.W);
                    if (lop >= 0) p["lop"] = lop;
                    pans.Add(new SlabRun.Pan { Item = it.Name, P = p, X = s.X, Y = s.Y, Rot = s.Rot, L = s.L, W = s.W });
                }
                // If no panel in the group had an item, nothing is built for it.
                if (pans.Count == 0) continue;
                List<SlabRun.Axis> axX = null, axY = null;
                // `&&` binds tighter than `||`: a storey with a region, or else a project origin,
                // is enough.
                bool hasOrigin = st != null && st.HasRegion || prj.HasOrigin;
                // The `SlabAxes` hook takes precedence and is asked only when there is a storey.
                // With no hook result and no origin, both axis lists stay null.
                var custom = st != null && SlabAxes != null ? SlabAxes(st) : null;
                if (custom != null) { axX = custom.Item1; axY = custom.Item2; }
                else if (hasOrigin)
                {
                    // Axes accumulate from the origin. Example: origin 0 with spacings [3000,
                    // 4000] gives X axes at 0, 3000 and 7000, named `AxisNum(0)` to `AxisNum(2)`.
                    double x0 = st != null && st.HasRegion ? st.Ox : prj.OriginX;
                    double y0 = st != null && st.HasRegion ? st.Oy : prj.OriginY;
                    double atX = x0;
                    axX = new List<SlabRun.Axis> { new SlabRun.Axis { Name = Views.AxisNum(0), At = atX } };
                    double[] spX = Views.ParseSp(prj.GridX);
                    for (int i = 0; i < spX.Length; i++)
                    {
                        atX += spX[i];
                        axX.Add(new SlabRun.Axis { Name = Views.AxisNum(i + 1), At = atX });
                    }
                    double atY = y0;
                    axY = new List<SlabRun.Axis> { new SlabRun.Axis { Name = Views.AxisChu(0), At = atY } };
                    double[] spY = Views.ParseSp(prj.GridY);
                    for (int i = 0; i < spY.Length; i++)
                    {
                        atY += spY[i];
                        axY.Add(new SlabRun.Axis { Name = Views.AxisChu(i + 1), At = atY });
                    }
                }
                SlabRun.Result res;
                using (Ctx.BodyMode(true))
                    res = SlabRun.Build(pans, st != null ? st.Name : name, axX, axY, Views.AxisNum, Views.AxisChu, st != null ? st.Elev : double.NaN);
                // When no panel was used, the builder's message is shown and no plan item is
                // created.
                if (res.Used == 0)
                {
                    c.Note(name + ": " + res.Msg + ".");
                    continue;
                }
                if (plan == null)
                {
                    // A new plan takes its parameters from the first panel's item, leaving out
                    // `mbId` and `_qa`.
                    var src = prj.Items.First(i => i.Type == "san" && string.Equals(i.Name, pans[0].Item, StringComparison.OrdinalIgnoreCase));
                    plan = Project.NewItem("san", name);
                    foreach (var kv in src.P)
                        if (kv.Key != "mbId" && kv.Key != "_qa") plan.P[kv.Key] = kv.Value;
                    prj.Items.Add(plan);
                    added.Add(plan);
                }
                // The previous source is read before it is overwritten. If it named a different
                // plan, that plan's embedded lines are cleared by saving null.
                string oldSrc = plan.TS("nguon");
                plan.T["nguon"] = "@" + name;
                Calc.SyncSpans(plan);
                // The plan always counts as exactly one unit, with `kieu` reset to 0.
                plan.QtyAuto = false;
                plan.Qty = 1;
                plan.P["kieu"] = 0;
                plan.P["mbLop"] = lop;
                // 64-bit FNV-1a over every character of every line, so `mbV` changes whenever the
                // built lines change. The modulo keeps the value small enough for a double to hold
                // it exactly.
                ulong hash = 14695981039346656037UL;
                foreach (string ln in res.Lines)
                    foreach (char ch in ln) { hash ^= ch; hash *= 1099511628211UL; }
                plan.P["mbV"] = hash % 1000000007UL;
                KcCad.SaveEmb(c.Ed, name, res.Lines);
                if (oldSrc.StartsWith("@") && !string.Equals(oldSrc.Substring(1), name, StringComparison.OrdinalIgnoreCase))
                    KcCad.SaveEmb(c.Ed, oldSrc.Substring(1), null);
                // The project is saved once per group, before the next group's prompts.
                KcCad.Save(c.Ed, prj);
                // The plan and every panel item it merged are marked, so the redraw below
                // refreshes all of their details.
                changed.Add(plan.Id);
                foreach (string pn in pans.Select(q => q.Item).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var pi = prj.Items.FirstOrDefault(i => i.Type == "san" && string.Equals(i.Name, pn, StringComparison.OrdinalIgnoreCase));
                    if (pi != null) changed.Add(pi.Id);
                }
                c.Note(name + ": gộp " + res.Used + " ô sàn" + (res.Skipped > 0 ? " (bỏ " + res.Skipped + " ô công xôn / chồng nhau)" : "") + " → " + res.Msg + ".");
            }
            // If no group produced a plan, there is no redraw and no placement prompt.
            if (changed.Count == 0) yield break;
            int redrawn = 0;
            try
            {
                // A redraw failure is only reported; placement of the new plans still goes ahead.
                using (KcMode(2)) redrawn = KcCad.RefreshDrawn(c.Ed, prj, changed, null, true);
            }
            catch (Exception ex)
            {
                c.Note("MBTS: không vẽ lại được chi tiết cũ — " + ex.Message);
            }
            if (redrawn > 0) c.Note("Đã vẽ lại " + redrawn + " chi tiết thép sàn theo mặt bằng mới.");
            // Only plans created in this run are offered placement; reused plans are covered by
            // the redraw above.
            foreach (var plan in added)
            {
                yield return c.Point("góc trên bên trái đặt mặt bằng thép sàn " + plan.Name + " <Enter: không vẽ — vẽ sau bằng CTTH>", null, null, null);
                if (c.R.None) continue;
                string err = null;
                try
                {
                    // A drawing error is caught per plan, so one failure does not stop the
                    // remaining placements.
                    using (KcMode(2)) KcCad.DrawDetail(c.Ed, prj, plan, c.R.X, c.R.Y);
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
                if (err != null) c.Note("Lỗi vẽ chi tiết " + plan.Name + ": " + err);
            }
            c.Note("Thống kê thép (TKTH / KLTH): các ô sàn đã gộp chỉ còn bê tông, ván khuôn — thép tính theo mặt bằng.");
        }

        // Thang bộ KẾT CẤU từ cầu thang kiến trúc (THANG / MBTD): tạo mới
        // hoặc cập nhật hình học thang đã có (giữ thép), rồi đặt chi tiết.
        static IEnumerable<Ask> StairFromArch(ScriptCtx c)
        {
            yield return c.Pick("chọn cầu thang kiến trúc (vẽ bằng THANG hoặc MBTD)", null, null, null);
            if (c.R.None || c.R.Ent == null) yield break;
            Entity ent = c.R.Ent;
            // A null result means the entity carries no stair link.
            string spec = KcArchSpec(c.Doc, ent);
            if (spec == null)
            {
                c.Note("Đối tượng không thuộc cầu thang vẽ bằng lệnh THANG / MBTD (không có liên kết thang).");
                yield break;
            }
            var sp = StairShopCmds.ParseSpec(spec);
            var prj = KcCad.Open(c.Ed);
            // The snapshot taken before any change lets `Changed` later find exactly which drawn
            // details need redrawing.
            var snap = Cmds.Snapshot(prj);
            var snapSet = Cmds.SnapSettings(prj);
            string defName = prj.NextName("thang");
            yield return c.Text("tên thang bộ kết cấu (tên đã có: cập nhật hình học thang đó, giữ thép)", defName, true);
            // Enter or null text gives "", which then falls back to the default name.
            string name = Acad.SafeName(!c.R.None ? c.R.Text ?? "" : "");
            if (name == "") name = defName;
            var item = prj.Find(name);
            bool exists = item != null;
            // A name held by a non-stair item stops the command before anything is changed.
            if (exists && item.Type != "thang")
            {
                c.Note("Đã có cấu kiện " + name + " không phải thang bộ.");
                yield break;
            }
            string msg;
            using (KcMode(2))
            {
                if (!exists)
                {
                    item = Project.NewItem("thang", name);
                    prj.Items.Add(item);
                }
                // `!exists` tells `FromP` whether the stair is being created or updated.
                StairShop.FromP(item.P, sp, !exists);
                prj.Sel = item.Id;
                try
                {
                    // The storey lookup is best effort: any exception is swallowed and "tang"
                    // keeps its previous value.
                    var rec = KtStair.Get(c.Doc, ent);
                    if (rec != null && KtStair.ParseInput(rec.Input, out _, out double ox, out double oy, out _, out _, out _))
                    {
                        var st = Storeys.At(Storeys.Get(prj), ox, oy);
                        if (st != null) item.T["tang"] = st.Name;
                    }
                }
                catch { }
                // `hd` is only ever raised to the required height, never lowered. Example: 300
                // with a need of 350 becomes 350 and adds a note.
                double need = StairShop.NeedHd(item.P);
                double hd = item.P["hd"];
                string extra = "";
                if (hd < need)
                {
                    item.P["hd"] = need;
                    extra = " Dầm chiếu nghỉ / chiếu tới cao " + Calc.I(hd) + " → " + Calc.I(need) + " (đỡ được đáy bản thang ở chỗ nối).";
                }
                KcCad.Save(c.Ed, prj);
                // A failure to sync blocks is ignored; the project has already been saved.
                try { KcCad.SyncBlocks(c.Ed, prj); } catch { }
                int redrawn = 0;
                // Only an updated stair is redrawn, and only the items that differ from the
                // snapshot.
                if (exists)
                {
                    var diff = Cmds.Changed(prj, snap, snapSet);
                    if (diff.Count > 0) redrawn = KcCad.RefreshDrawn(c.Ed, prj, diff, true, true);
                }
                var k = sp.Checked(new List<string>());
                // The step count shown is always odd: N = 20 reports 21. The turn direction is
                // named only for kinds 2 to 5.
                msg = (exists ? "Đã cập nhật" : "Đã tạo") + " thang bộ " + name + ": " + StairP.Kinds[k.Kind]
                    + (k.Kind >= 2 && k.Kind <= 5 ? " (" + StairP.Turns[k.Turn].ToLower(CultureInfo.CurrentCulture) + ")" : "")
                    + ", cao tầng " + k.H.ToString("0", SIC) + ", " + (k.N % 2 == 0 ? k.N + 1 : k.N) + " bậc, vế rộng " + k.W.ToString("0", SIC)
                    + ", bản dày " + item.P["t"].ToString("0", SIC) + "." + extra + (redrawn > 0 ? " Tự vẽ lại " + redrawn + " chi tiết." : "");
                var warns = Calc.Warnings(item);
                if (warns.Count > 0) msg = msg + " Lưu ý: " + string.Join("; ", warns) + ".";
            }
            c.Note(msg);
            // Enter skips the drawing; the stair item stays saved either way.
            yield return c.Point("góc trên trái đặt chi tiết kết cấu thang " + name + " (Enter = không vẽ)", null, null, null);
            if (c.R.None) yield break;
            using (KcMode(2)) KcCad.DrawDetail(c.Ed, prj, item, c.R.X, c.R.Y);
            c.Note("Đã vẽ chi tiết thang bộ " + name + ".");
        }
    }
}
