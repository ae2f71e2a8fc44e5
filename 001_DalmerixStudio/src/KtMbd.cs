using System;
using System.Collections.Generic;

namespace Dalmerix.Studio;

/// <summary>
/// Đọc dữ liệu mặt bằng dạng danh sách lồng (`List&lt;object&gt;` chứa số `double`, chuỗi và danh sách con).
/// </summary>
internal static class KtMbD
{
    public static List<object>? L(object? o) => o as List<object>;
    /// <summary>
    /// Anything that is not a double reads as 0.
    /// </summary>
    public static double D(object? o) => o is double d ? d : 0;
    public static bool IsNum(object? o) => o is double;
    public static object? At(List<object>? l, int i) => l == null || i < 0 || i >= l.Count ? null : l[i];

    public static double[]? P(object? o)
    {
        var l = L(o);
        // Null unless the first two items are both doubles. Extra items are ignored.
        return l == null || l.Count < 2 || l[0] is not double x || l[1] is not double y ? null : new[] { x, y };
    }

    /// <summary>Điểm 2D từ mảng {x1,y1,x2,y2,…} — phần tử lẻ cuối bị bỏ.</summary>
    public static List<double[]> Flat(object? o)
    {
        var l = L(o); var r = new List<double[]>();
        if (l == null) return r;
        for (int i = 0; i + 1 < l.Count; i += 2) r.Add(new[] { D(l[i]), D(l[i + 1]) });
        return r;
    }

    /// <summary>Cao độ tầng từ tên mặt bằng (fl[0] = "MẶT BẰNG 3.30" → "3.30").</summary>
    public static string Level(List<object>? fl)
    {
        string s = At(fl, 0) as string ?? "";
        int k = s.IndexOf("MẶT BẰNG ", StringComparison.Ordinal);
        // Only the first occurrence is removed. A name without the prefix is returned whole.
        return k < 0 ? s : s.Remove(k, "MẶT BẰNG ".Length);
    }
}
