using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>Tìm đường tham chiếu giữ một đối tượng sống: duyệt theo chiều rộng qua các trường, bắt đầu từ mọi trường
/// tĩnh của các assembly đã nạp và các gốc thêm.</summary>
internal static class LeakPath
{
    /// <summary>Kiểu không cần đi vào: kiểu nguyên thuỷ, enum, con trỏ, chuỗi, vài struct cơ bản và đối tượng reflection.</summary>
    private static bool Leaf(Type t)
        => t.IsPrimitive || t.IsEnum || t.IsPointer || t == typeof(string) || t == typeof(nint) || t == typeof(nuint)
        || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(Guid)
        || typeof(MemberInfo).IsAssignableFrom(t) || typeof(Assembly).IsAssignableFrom(t) || typeof(Module).IsAssignableFrom(t);

    /// <summary>Nhớ đệm các trường thể hiện (kể cả của lớp cha) cần duyệt theo kiểu.</summary>
    private static readonly Dictionary<Type, FieldInfo[]> fieldsOf = new();

    /// <summary>
    /// Collects instance fields up through the base types, leaving out Leaf-typed fields, which can
    /// never lead to a reference.
    /// </summary>
    private static FieldInfo[] Fields(Type t)
    {
        if (fieldsOf.TryGetValue(t, out var f)) return f;
        var list = new List<FieldInfo>();
        for (var tt = t; tt != null && tt != typeof(object); tt = tt.BaseType)
            foreach (var fi in tt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!Leaf(fi.FieldType)) list.Add(fi);
        f = list.ToArray();
        fieldsOf[t] = f;
        return f;
    }

    /// <summary>Trả về chuỗi mô tả đường từ gốc tới đối tượng đầu tiên là <paramref name="target"/> hoặc thoả
    /// <paramref name="isTarget"/>; null nếu không thấy trong <paramref name="maxObj"/> đối tượng.</summary>
    public static string? Find(object target, Func<object, bool> isTarget, IEnumerable<object> extraRoots, int maxObj = 30000000)
    {
        var parent = new Dictionary<object, KeyValuePair<object, string>>(ReferenceEqualityComparer.Instance);
        var q = new Queue<object>();
        void Push(object? o, object from, string how)
        {
            if (o == null) return;
            var t = o.GetType();
            if (Leaf(t)) return;
            // Reference objects are visited once. Boxed value types are always queued, because
            // their boxes have different identities.
            if (!t.IsValueType && parent.ContainsKey(o)) return;
            if (!t.IsValueType) parent[o] = new(from, how);
            else { parent[o] = new(from, how); }
            q.Enqueue(o);
        }
        // A private sentinel marks every root as a parent, and the path walk stops when it reaches
        // it.
        var root = new object();
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = a.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(x => x != null).ToArray()!; }
            catch { continue; }
            foreach (var tp in types)
            {
                // Open generic types have no static storage to read.
                if (tp.ContainsGenericParameters) continue;
                FieldInfo[] fs;
                try { fs = tp.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
                catch { continue; }
                foreach (var f in fs)
                {
                    // Constants have no field storage, and GetValue on them adds nothing.
                    if (Leaf(f.FieldType) || f.IsLiteral) continue;
                    object? v;
                    try { v = f.GetValue(null); } catch { continue; }
                    Push(v, root, "[tĩnh] " + tp.FullName + "." + f.Name);
                }
            }
        }
        int ri = 0;
        foreach (var r in extraRoots) Push(r, root, "[gốc " + ri++ + "] " + (r == null ? "null" : r.GetType().Name));
        int seen = 0;
        object? hit = null;
        while (q.Count > 0 && seen < maxObj)
        {
            var o = q.Dequeue();
            seen++;
            if (o == target || isTarget(o)) { hit = o; break; }
            // Không đi sâu vào đối tượng và bản vẽ ACadSharp.
            if (o is ACadSharp.CadObject or ACadSharp.CadDocument) continue;
            var t = o.GetType();
            if (t.IsArray)
            {
                var et = t.GetElementType()!;
                if (Leaf(et)) continue;
                var arr = (Array)o;
                // Only one-dimensional arrays are walked.
                if (arr.Rank != 1) continue;
                for (int i = 0, n = arr.Length; i < n; i++)
                {
                    object? v;
                    try { v = arr.GetValue(i); } catch { continue; }
                    Push(v, o, "[" + i + "]");
                }
            }
            else
            {
                foreach (var f in Fields(t))
                {
                    object? v;
                    try { v = f.GetValue(o); } catch { continue; }
                    Push(v, o, f.Name);
                }
            }
        }
        if (hit == null) return null;
        var path = new List<string>();
        var cur = hit;
        // The cap of 400 steps bounds the walk back up the parent chain.
        for (int guard = 0; guard < 400; guard++)
        {
            if (!parent.TryGetValue(cur, out var kv)) break;
            path.Add(kv.Value + " (" + Short(cur.GetType()) + ")");
            if (ReferenceEquals(kv.Key, root)) break;
            cur = kv.Key;
        }
        path.Reverse();
        return "đã duyệt " + seen + " đối tượng; đường: " + string.Join(" → ", path);
    }

    /// <summary>
    /// Writes a generic type like Dictionary`2 as Dictionary&lt;String,Object&gt;.
    /// </summary>
    private static string Short(Type t) => t.IsGenericType
        ? t.Name.Split('`')[0] + "<" + string.Join(",", t.GetGenericArguments().Select(Short)) + ">" : t.Name;
}
