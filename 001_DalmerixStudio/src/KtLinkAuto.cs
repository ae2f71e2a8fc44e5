using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

// Liên kết tự động: sau mỗi bước sửa (CadEditor.AfterStep), vẽ lại các hình liên kết với đối tượng
// vừa đổi: mặt cắt / mặt đứng có vùng nguồn chạm đối tượng đó, mặt bằng cắt từ 3D của tầng chứa nó,
// và các hình do các hàm Follow sẵn có quản lý. Mặt cắt mà cửa sổ cho hoãn (Defer) được hẹn lại theo từng editor và vẽ khi Flush.
public static class KtLinkAuto
{
    public static bool On = true;

    /// <summary>Cửa sổ trả true để hoãn vẽ lại một hình liên kết (ví dụ khi hình nằm ngoài màn hình).</summary>
    public static Func<CadEditor, KtStair.ViewRec, bool> Defer;

    // Id các hình liên kết còn chờ vẽ lại, theo từng editor.
    static readonly ConditionalWeakTable<CadEditor, HashSet<string>> pending = new();

    /// <summary>Handler AfterStep.</summary>
    public static void Run(CadEditor ed, HashSet<Entity> touched)
    {
        if (!On || ed == null || touched == null || touched.Count == 0) return;
        KtAlign.Follow(ed, touched);
        KtDatum.Follow(ed, touched);
        foreach (var v in Affected(ed, touched))
        {
            if (Defer != null && Defer(ed, v)) pending.GetOrCreateValue(ed).Add(v.Id);
            else Rebuild(ed, v);
        }
        PlanCuts(ed, touched);
        KtArch2.Follow(ed, touched);
        KtCurtainEmbed.Follow(ed, touched);
        KtRoofJoin.Follow(ed, touched);
        KtDormer.Follow(ed, touched);
        KcMembers.Follow(ed, touched);
        CenterAssoc.Follow(ed, touched);
        KtAnno5.FollowSpots(ed, touched);
        KtAnno5.FollowTags(ed, touched);
        KtSchedules.Follow(ed, touched);
        KtSchedDef.Follow(ed, touched);
        KtRevisions.Follow(ed, touched);
        KtPerspAuto.Follow(ed, touched);
        ScriptCmds.ViewFollow(ed, touched);
        KtModelVis.Follow(ed, touched);
    }

    /// <summary>Số hình liên kết còn chờ vẽ lại.</summary>
    public static int PendingCount(CadEditor ed)
        => ed != null && pending.TryGetValue(ed, out var p) ? p.Count : 0;

    /// <summary>Vẽ lại tối đa max hình đang hoãn; ownStep ghép chúng vào bước hoàn tác vừa ghi;
    /// force vẽ cả khi liên kết tự động đang tắt. Trả số hình đã vẽ lại.</summary>
    public static int Flush(CadEditor ed, bool ownStep, int max, bool force)
    {
        if (ed == null || !pending.TryGetValue(ed, out var p) || p.Count == 0 || (!On && !force)) return 0;
        var ids = p.Take(Math.Max(0, max)).ToList();
        p.ExceptWith(ids);
        var views = KtStair.All(ed.Doc).Where(v => ids.Contains(v.Id)).ToList();
        if (ownStep) ed.BeginJoin("Vẽ lại hình liên kết");
        try { foreach (var v in views) Rebuild(ed, v); }
        finally { if (ownStep) ed.End(); }
        return views.Count;
    }

    // Hình liên kết có đối tượng nguồn bị đổi, hoặc có vùng nguồn chạm khung của đối tượng đã đổi.
    // Đối tượng của chính hình liên kết không tính, để vẽ lại không tự kích hoạt lại.
    static IEnumerable<KtStair.ViewRec> Affected(CadEditor ed, HashSet<Entity> touched)
    {
        var views = KtStair.All(ed.Doc).Where(v => v.Boxes.Count > 0 || v.Srcs.Count > 0).ToList();
        if (views.Count == 0) yield break;
        var own = new HashSet<ulong>(views.SelectMany(v => v.Handles));
        var boxes = new List<double[]>();
        var hs = new HashSet<ulong>();
        foreach (var e in touched)
        {
            // A linked view's own entities, also the ones its redraw just replaced, don't trigger it.
            if (own.Contains(e.Handle) || Kx.Has(e, KtStair.ViewApp)) continue;
            hs.Add(e.Handle);
            double[] b; try { b = ScriptCmds.EntBoxOf(e); } catch { b = null; }
            if (b != null) boxes.Add(b);
        }
        foreach (var v in views)
            if (v.Srcs.Any(hs.Contains)
                || v.Boxes.Any(s => boxes.Any(b => b[0] <= s[2] && s[0] <= b[2] && b[1] <= s[3] && s[1] <= b[3])))
                yield return v;
    }

    // Mặt bằng cắt từ 3D (MBCAT) của tầng có đối tượng vừa đổi: vẽ lại theo tham số đã lưu.
    static void PlanCuts(CadEditor ed, HashSet<Entity> touched)
    {
        var specs = KtPlan3D.Titles(ed.Doc).Select(KtPlan3D.SpecOf).Where(sp => sp != null).ToList();
        if (specs.Count == 0) return;
        var levels = KtArch2.Levels(ed.Doc);
        var boxes = new List<double[]>();
        foreach (var e in touched)
        {
            if (Kx.Has(e, KtPlan3D.App) || Kx.Has(e, KtPlan3D.TitleApp)) continue;
            double[] b; try { b = ScriptCmds.EntBoxOf(e); } catch { b = null; }
            if (b != null) boxes.Add(b);
        }
        foreach (var sp in specs)
            if (levels.FirstOrDefault(t => string.Equals(t.Name, sp.Storey, StringComparison.OrdinalIgnoreCase)) is { } st
                && boxes.Any(b => b[0] <= st.X1 && st.X0 <= b[2] && b[1] <= st.Y1 && st.Y0 <= b[3]))
                KtPlan3D.Place(ed, sp);
    }

    // Vẽ lại từ đầu vào đã lưu; hình không dựng được thì giữ hình cũ.
    static void Rebuild(CadEditor ed, KtStair.ViewRec v) => ScriptCmds.KtSectionRebuild(ed, v);
}
