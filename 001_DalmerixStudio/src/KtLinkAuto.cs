using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

// Liên kết tự động: sau mỗi bước sửa (CadEditor.AfterStep), vẽ lại các hình liên kết với đối tượng
// vừa đổi bằng các hàm Follow sẵn có. Khi bị hoãn, các đối tượng đổi được gom lại theo từng editor
// và vẽ lại khi Flush.
public static class KtLinkAuto
{
    public static bool On = true;

    // Đối tượng đã đổi nhưng chưa vẽ lại hình liên kết, theo từng editor.
    static readonly ConditionalWeakTable<CadEditor, HashSet<Entity>> pending = new();

    /// <summary>Hoãn vẽ lại cho editor này (cửa sổ bật khi hình liên kết nằm ngoài màn hình).</summary>
    public static Func<CadEditor, bool> Defer;

    /// <summary>Handler AfterStep: vẽ lại ngay, hoặc hẹn lại khi đang hoãn.</summary>
    public static void Run(CadEditor ed, HashSet<Entity> touched)
    {
        if (!On || ed == null || touched == null || touched.Count == 0) return;
        if (Defer != null && Defer(ed))
        {
            pending.GetOrCreateValue(ed).UnionWith(touched);
            return;
        }
        Follow(ed, touched);
    }

    /// <summary>Số đối tượng đã đổi còn chờ vẽ lại hình liên kết.</summary>
    public static int PendingCount(CadEditor ed)
        => ed != null && pending.TryGetValue(ed, out var p) ? p.Count : 0;

    /// <summary>Vẽ lại các hình đang hoãn, tối đa max đối tượng; ownStep gom các lần vẽ lại vào một
    /// bước hoàn tác riêng; force chạy cả khi liên kết tự động đang tắt.</summary>
    public static int Flush(CadEditor ed, bool ownStep, int max, bool force)
    {
        if (ed == null || !pending.TryGetValue(ed, out var p) || p.Count == 0) return 0;
        if (!On && !force) return 0;
        var batch = new HashSet<Entity>(p.Take(Math.Max(0, max)));
        p.ExceptWith(batch);
        // Đối tượng đã rời bản vẽ vẫn đưa vào: các Follow dọn hình mồ côi của chúng.
        if (!ownStep) { Follow(ed, batch); return batch.Count; }
        ed.Begin("Vẽ lại hình liên kết");
        try { Follow(ed, batch); } finally { ed.End(); }
        return batch.Count;
    }

    static void Follow(CadEditor ed, HashSet<Entity> touched)
    {
        KtArch2.Follow(ed, touched);
        KtCurtainEmbed.Follow(ed, touched);
        KtRoofJoin.Follow(ed, touched);
        KtDormer.Follow(ed, touched);
        KcMembers.Follow(ed, touched);
        CenterAssoc.Follow(ed, touched);
        KtSchedules.Follow(ed, touched);
        KtSchedDef.Follow(ed, touched);
        KtRevisions.Follow(ed, touched);
        KtPerspAuto.Follow(ed, touched);
    }
}
