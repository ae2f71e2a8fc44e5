using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using System.Runtime.CompilerServices;

namespace Dalmerix.Studio;

/// <summary>
/// Chế độ theo dõi thiết lập lớp trước/hiện tại. Mỗi thay đổi thiết lập lớp được lưu vào một ngăn xếp để LAYERP trả
/// về.
/// </summary>
public static class LayerPrev
{
    /// <summary>
    /// Keyed weakly by document, so a closed drawing's history is dropped with it and no entry
    /// keeps it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<CadDocument, Hist> map = new();

    /// <summary>Thiết lập lớp tại một thời điểm.</summary>
    private sealed class St
    {
        public bool On;
        public LayerFlags Flags;
        public Color Color;
        public LineType Lt;
        public LineWeightType Lw;
        public bool Plot;
        public int Tr;
    }

    /// <summary>Một ảnh chụp: lớp hiện hành + từng lớp + chuỗi định danh để so sánh nhanh.</summary>
    private sealed class Snap
    {
        public string Cur;
        public string Sig;
        /// <summary>
        /// Keyed by layer identity, not name, so a renamed layer still maps to its earlier
        /// settings.
        /// </summary>
        public Dictionary<Layer, St> L = new(ReferenceEqualityComparer.Instance);
    }

    private sealed class Hist
    {
        public List<Snap> Stack = new();
        public Snap Last;
        public bool Off;                         // LAYERPMODE=0
        public bool Skip;                        // bỏ qua lần quan sát tiếp theo (thay đổi đến từ LAYERP)
    }

    /// <summary>
    /// The signature joins the current layer name and every layer's settings, so comparing two
    /// strings detects any change between snapshots.
    /// </summary>
    private static Snap Take(CadDocument doc)
    {
        var s = new Snap { Cur = doc.Header.CurrentLayerName };
        var sb = new System.Text.StringBuilder(s.Cur ?? "");
        foreach (Layer l in doc.Layers)
        {
            var t = new St
            {
                On = l.IsOn, Flags = l.Flags, Color = l.Color, Lt = l.LineType, Lw = l.LineWeight,
                Plot = l.PlotFlag, Tr = LayerTools.Transparency(l),
            };
            s.L[l] = t;
            sb.Append('|').Append(l.Name).Append(t.On ? '1' : '0').Append((int)t.Flags).Append(',')
              .Append(t.Color.GetHashCode()).Append(',').Append(t.Lt?.Name).Append(',')
              .Append((short)t.Lw).Append(t.Plot ? 'p' : 'n').Append(t.Tr);
        }
        s.Sig = sb.ToString();
        return s;
    }

    /// <summary>Ghi nhớ thiết lập lớp vừa bị đổi so với lần quan sát trước.</summary>
    public static void Track(CadDocument doc)
    {
        try
        {
            // Any failure while observing is swallowed so tracking never interrupts the edit that
            // triggered it.
            Hist h = map.GetValue(doc, _ => new Hist());
            if (h.Off)
            {
                return;
            }
            Snap now = Take(doc);
            // The change just made came from LAYERP itself; adopt it as the baseline without
            // pushing a history entry.
            if (h.Skip)
            {
                h.Skip = false;
                h.Last = now;
                return;
            }
            // Push only the state before a real change; the first observation, with no baseline,
            // only records one.
            if (h.Last != null && now.Sig != h.Last.Sig)
            {
                h.Stack.Add(h.Last);
                // History is capped at 50; the oldest entry is dropped first.
                if (h.Stack.Count > 50)
                {
                    h.Stack.RemoveAt(0);
                }
            }
            h.Last = now;
        }
        catch
        {
        }
    }

    /// <summary>Ghi nhớ ảnh chụp làm mốc khởi đầu cho tài liệu — không tạo mục lưu trước.</summary>
    public static void Seen(CadDocument doc)
    {
        try
        {
            Hist h = map.GetValue(doc, _ => new Hist());
            // Only sets a baseline if none exists, so calling it repeatedly never overwrites
            // tracked state.
            if (h.Last == null)
            {
                h.Last = Take(doc);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A document never seen counts as on, since a new history starts with Off false.
    /// </summary>
    public static bool On(CadDocument doc) => !map.TryGetValue(doc, out Hist h) || !h.Off;

    public static void SetOn(CadDocument doc, bool on)
    {
        Hist h = map.GetValue(doc, _ => new Hist());
        h.Off = !on;
        if (!on)
        {
            // Turning the mode off discards history; turning it on restarts from the current
            // state.
            h.Stack.Clear();
        }
        h.Last = Take(doc);
    }

    /// <summary>Trả thiết lập lớp; đăng ký một thao tác hoàn tác để LAYERP cũng hoàn tác được.</summary>
    public static string Previous(CadEditor ed)
    {
        CadDocument doc = ed.Doc;
        Hist h = map.GetValue(doc, _ => new Hist());
        if (h.Off)
        {
            return "LAYERPMODE đang tắt";
        }
        if (h.Stack.Count == 0)
        {
            return "Không còn thiết lập lớp trước";
        }
        Snap prev = h.Stack[^1];
        h.Stack.RemoveAt(h.Stack.Count - 1);
        Snap cur = Take(doc);
        void apply(Snap s)
        {
            foreach (KeyValuePair<Layer, St> e in s.L)
            {
                Layer l = e.Key;
                // Layers deleted or moved out of this document since the snapshot are skipped
                // rather than restored.
                if (l.Document != doc)
                {
                    continue;
                }
                St t = e.Value;
                l.IsOn = t.On;
                l.Flags = t.Flags;
                l.Color = t.Color;
                if (t.Lt != null && t.Lt.Document == doc)
                {
                    l.LineType = t.Lt;
                }
                l.LineWeight = t.Lw;
                l.PlotFlag = t.Plot;
                if (LayerTools.Transparency(l) != t.Tr)
                {
                    LayerTools.SetTransparency(l, t.Tr);
                }
            }
            if (s.Cur != null && doc.Layers.Contains(s.Cur))
            {
                doc.Header.CurrentLayerName = s.Cur;
            }
        }
        // Counts only layers present in both snapshots whose settings differ, for the status
        // message.
        int changed = prev.L.Keys.Count(l => l.Document == doc && cur.L.TryGetValue(l, out St a) &&
            (a.On != prev.L[l].On || a.Flags != prev.L[l].Flags || !a.Color.Equals(prev.L[l].Color)
             || !ReferenceEquals(a.Lt, prev.L[l].Lt) || a.Lw != prev.L[l].Lw || a.Plot != prev.L[l].Plot
             || a.Tr != prev.L[l].Tr));
        h.Skip = true;                                   // đừng tính việc áp dụng này là thay đổi mới
        // Applying prev redoes forward and applying cur undoes, so undo returns exactly to the
        // state before LAYERP.
        ed.RunFn("LAYERP", () => apply(prev), () => apply(cur), new());
        // Rebaselines after applying, so the restored state is not later counted as a new change.
        h.Last = Take(doc);
        ed.Regen();
        return $"Đã trả thiết lập lớp trước ({changed} lớp" +
               (prev.Cur != cur.Cur ? $", lớp hiện hành {prev.Cur}" : "") + ")";
    }
}
