using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>Bộ nhớ tạm từ các đối tượng của src: bản clone, handle gốc và giá trị block động
    /// (cùng chỉ số); skipped = số đối tượng không chép được.</summary>
    static ClipData ClipOf(CadDocument src, IEnumerable<Entity> ents, out int skipped)
    {
        var cd = new ClipData { Src = src };
        skipped = 0;
        foreach (var e in ents)
        {
            Entity copy;
            Tuple<BlockRecord, DynValues> dyn = null;
            try
            {
                copy = CadEditor.Detach(e);
                if (e is Insert ins && DynBlock.Definition(ins) is BlockRecord def)
                    dyn = Tuple.Create(def, DynBlock.Values(ins));
            }
            catch { skipped++; continue; }
            cd.Ents.Add(copy);
            cd.Handles.Add(e.Handle);
            cd.Dyn.Add(dyn);
        }
        return cd;
    }

    /// <summary>Bản dán thứ i vào target, dời (dx,dy): block động dựng lại từ định nghĩa cùng tên
    /// trong target với giá trị đã chép; null để dán bản clone thường.</summary>
    static Entity DynPaste(CadDocument target, ClipData cd, int i, double dx, double dy)
    {
        var d = i < cd.Dyn.Count ? cd.Dyn[i] : null;
        if (d == null || cd.Ents[i] is not Insert src) return null;
        if (!target.BlockRecords.TryGetValue(d.Item1.Name, out var def)) return null;
        var dd = DynDef.Of(def);
        if (dd == null) return null;
        Insert ins;
        try { ins = DynBlock.NewInsert(target, dd, d.Item2.Clone()); }
        catch (InvalidOperationException) { return null; }
        ins.InsertPoint = new CSMath.XYZ(src.InsertPoint.X + dx, src.InsertPoint.Y + dy, src.InsertPoint.Z);
        ins.Rotation = src.Rotation; ins.Normal = src.Normal;
        ins.XScale = src.XScale; ins.YScale = src.YScale; ins.ZScale = src.ZScale;
        ins.Color = src.Color; ins.LineWeight = src.LineWeight;
        if (src.Layer != null && target.Layers.TryGetValue(src.Layer.Name, out Layer l)) ins.Layer = l;
        CadEditor.PlaceAttributes(ins);
        foreach (var a in ins.Attributes)
            a.Value = src.Attributes.FirstOrDefault(x => x.Tag == a.Tag)?.Value ?? a.Value;
        return ins;
    }
}
