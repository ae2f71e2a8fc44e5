using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Collections;

namespace Dalmerix.Studio;

/// <summary>
/// Group (nhóm đối tượng) của bản vẽ. Nhóm được gắn vào <c>doc.Groups</c> và thành viên
/// được thêm bằng <c>g.Add(entity)</c>; tạo/bỏ nhóm đi qua <c>CadEditor.RunFn</c> để có undo/redo.
/// </summary>
public static class GroupOps
{
    public static GroupCollection Of(CadDocument doc)
    {
        if (doc.Groups == null)
        {
            // Groups can be null on a fresh document; this call fills the collections so callers
            // always get a non-null Groups.
            doc.UpdateCollections(true, false);
        }

        return doc.Groups;
    }

    /// <summary>
    /// Tên mới <c>NHOM{n}</c> chưa dùng.
    /// </summary>
    public static string NextName(CadDocument doc)
    {
        var c = Of(doc);
        int i = 1;
        // The search scans upward from 1, so a gap is reused: with NHOM1 and NHOM3 present the
        // result is NHOM2.
        while (c.ContainsKey("NHOM" + i))
        {
            i++;
        }

        return "NHOM" + i;
    }

    /// <summary>
    /// Mọi nhóm chứa <paramref name="e"/> (một đối tượng có thể thuộc nhiều nhóm).
    /// </summary>
    public static List<Group> Containing(CadDocument doc, Entity e)
    {
        var res = new List<Group>();
        if (doc == null || doc.Groups == null || e == null)
        {
            return res;
        }

        foreach (Group grp in doc.Groups)
        {
            if (grp.Entities.Contains(e))
            {
                res.Add(grp);
            }
        }

        return res;
    }

    /// <summary>
    /// Mở rộng tập chọn theo nhóm: mỗi nhóm <b>selectable</b> có thành viên nằm trong tập chọn
    /// thì thêm các thành viên còn lại thuộc bản vẽ và cùng bố mẹ với thành viên đầu tiên đã
    /// chọn (giữ nguyên thứ tự, tránh trùng). Không có nhóm selectable → trả nguyên tập vào.
    /// </summary>
    public static IEnumerable<Entity> Expand(CadDocument doc, IEnumerable<Entity> es)
    {
        if (doc == null || doc.Groups == null)
        {
            return es;
        }

        IList<Entity> set = es as IList<Entity> ?? es.ToList();
        if (set.Count == 0)
        {
            return set;
        }

        var groups = doc.Groups.Where(g => g.Selectable).ToList();
        if (groups.Count == 0)
        {
            return set;
        }

        var extra = new List<Entity>(set);
        // Reference equality stops an overridden Equals from merging distinct entities; the set
        // also blocks an entity from being added twice when it is in several groups.
        var seen = new HashSet<Entity>(set, ReferenceEqualityComparer.Instance);
        foreach (Group grp in groups)
        {
            var mem = grp.Entities.ToList();
            if (!mem.Any(m => seen.Contains(m)))
            {
                continue;
            }
            // Members are added only when they share the owner of the first selected member, so a
            // group spread across several owners widens only within that one owner.
            IHandledCadObject parent = extra.First(m => mem.Contains(m)).Owner;
            foreach (Entity m in mem)
            {
                if (m.Document == doc && m.Owner == parent && seen.Add(m))
                {
                    extra.Add(m);
                }
            }
        }

        return extra;
    }

    /// <summary>
    /// Tạo nhóm <paramref name="name"/> chứa các đối tượng <paramref name="ents"/> thuộc bản vẽ
    /// (bỏ qua null và đối tượng ngoài bản vẽ), có undo. Trả null khi thành công, hoặc lý do
    /// (tên trống, tên đã có, không có đối tượng).
    /// </summary>
    public static string? Make(CadEditor ed, string name, IList<Entity> ents, string desc = "")
    {
        var doc = ed.Doc;
        var c = Of(doc);
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Tên nhóm trống";
        }

        if (c.ContainsKey(name))
        {
            return $"Đã có nhóm \"{name}\"";
        }

        // Nulls and objects of other drawings are dropped and duplicates merged, so a list of only
        // such items is rejected.
        var mem = ents.Where(e => e != null && e.Document == doc).Distinct().ToList();
        if (mem.Count == 0)
        {
            return "Không có đối tượng cho nhóm";
        }

        var g = new Group(name) { Description = desc ?? "" };
        ed.RunFn($"Tạo nhóm {name}", () => Attach(doc, g, mem), () => Detach(doc, g));
        return null;
    }

    /// <summary>Bỏ hẳn nhóm khỏi bản vẽ (thành viên giữ nguyên) — undo gắn lại cả tên lẫn thành viên.</summary>
    public static void Drop(CadEditor ed, IList<Group> gs)
    {
        var doc = ed.Doc;
        // Members are copied before removal so undo reattaches each group with the objects it had,
        // even if the live group changes later.
        var mem = gs.ToDictionary(g => g, g => g.Entities.ToList());
        ed.RunFn("Bỏ nhóm "
            + string.Join(", ", gs.Select(g => g.Name)),
            () => { foreach (Group g in gs) Detach(doc, g); },
            () => { foreach (Group g in gs) Attach(doc, g, mem[g]); });
    }

    private static void Attach(CadDocument doc, Group g, List<Entity> mem)
    {
        var c = Of(doc);
        // The name check makes redo and repeated attach calls harmless instead of adding the same
        // group name twice.
        if (!c.ContainsKey(g.Name))
        {
            c.Add(g);
        }

        foreach (Entity e in mem)
        {
            // Objects that have left the drawing since the group was made are skipped when
            // reattaching.
            if (e.Document == doc && !g.Entities.Contains(e))
            {
                g.Add(e);
            }
        }
    }

    private static void Detach(CadDocument doc, Group g)
    {
        if (doc.Groups != null && doc.Groups.ContainsKey(g.Name))
        {
            doc.Groups.Remove(g.Name);
        }
    }

    private static readonly System.Reflection.FieldInfo? MembersField
        = typeof(Group).GetField("_entities", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    /// <summary>
    /// Gỡ tạm khỏi <c>Group._entities</c> các thành viên không thuộc bản vẽ trước khi ghi.
    /// Trả <c>Action</c> khôi phục các danh sách đã gỡ (gọi trong <c>finally</c> sau ghi);
    /// no-op nếu bản vẽ không có nhóm.
    /// </summary>
    public static Action PruneForSave(CadDocument doc)
    {
        // Without the private member list there is nothing to prune, so saving proceeds unchanged
        // and the returned restore does nothing.
        if (doc.Groups == null || MembersField == null)
        {
            return () => { };
        }
        var gone = new List<KeyValuePair<List<Entity>, Entity[]>>();
        foreach (Group g in doc.Groups)
        {
            if (MembersField.GetValue(g) is List<Entity> li
                && !li.All(e => e.Document == doc))
            {
                // The snapshot keeps the full original order, so restoring clears the same list
                // object and refills it exactly as it was before the save.
                gone.Add(new KeyValuePair<List<Entity>, Entity[]>(li, li.ToArray()));
                // Members whose Document is another drawing are removed from the live list itself,
                // so the group only lists this drawing's objects while it is written.
                li.RemoveAll(e => e.Document != doc);
            }
        }
        return () =>
        {
            foreach (var kv in gone)
            {
                kv.Key.Clear();
                kv.Key.AddRange(kv.Value);
            }
        };
    }
}
