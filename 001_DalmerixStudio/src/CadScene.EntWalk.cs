using System.Collections.Generic;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>DWG-DXF 레이아웃과 기준 창의 2차원 이미지다.</summary>
public sealed partial class CadScene
{
    // =========================================================================
    //  재귀 변환(팬)
    // =========================================================================
    private float LwOf(Entity e, int depth)
    {
        // 엔티티 명시(스케일 불변 mm) > ByLayer: 블록(부모)이 조각(depth>0)에 LAYER 를 넘김 > 레이어 > BYBLOCK(= 이전 선가중치) > 기본 0.25.
        var lw = e.LineWeight; // ACadSharp BYLAYER(-1) 해석
        if (lw == LineWeightType.ByLayer)
        {
            // A layer-0 fragment inside a block takes the inherited layer line weight, but only
            // when one was passed down (a value of zero or more).
            if (depth > 0 && IsLayer0(e) && lwInhLayer >= 0) return lwInhLayer;
            var l = e.Layer == null ? (int)LineWeightType.Default : (int)e.Layer.LineWeight;
            // A layer whose value is itself ByLayer or ByBlock falls back to the default weight.
            lw = (l == (int)LineWeightType.ByLayer || l == (int)LineWeightType.ByBlock) ? LineWeightType.Default : (LineWeightType)l;
        }
        return lw == LineWeightType.ByBlock ? (depth > 0 && lwByBlock >= 0 ? lwByBlock : LwDefault) : LwOfType(lw);
    }

    private void Ent(Entity? e, Xf m, SKColor byBlock, int depth, int[]? parentChain, SKColor inhLayer, LineType? byBlockLt, LineType? inhLayerLt)
    {
        if (ProfEx is Dictionary<string, double[]> px)
        {
            var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // The parent's child-time accumulator is saved and reset so that nested calls only
            // count toward this entity's exclusive time.
            var kid0 = profChild; profChild = 0;
            try { Ent0(e, m, byBlock, depth, parentChain, inhLayer, byBlockLt, inhLayerLt); }
            finally
            {
                var ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                // e is dereferenced here even when Ent0 returned early on a null entity.
                if (!px.TryGetValue(e!.ObjectName, out var acc)) px[e.ObjectName] = acc = new double[2];
                // Each entry holds [0] the call count and [1] the exclusive milliseconds; the time
                // spent in nested Ent calls (profChild) is subtracted, then this call's total is
                // added back to the parent's child time.
                acc[0]++; acc[1] += ms - profChild; profChild = kid0 + ms;
            }
            return;
        }
        Ent0(e, m, byBlock, depth, parentChain, inhLayer, byBlockLt, inhLayerLt);
    }

    private void Ent0(Entity? e, Xf m, SKColor byBlock, int depth, int[]? parentChain, SKColor inhLayer, LineType? byBlockLt, LineType? inhLayerLt)
    {
        if (e == null || !m.Finite) return;
        // Hidden entities are drawn only at the top level and only when ShowHidden is set; nested
        // ones are always counted and skipped.
        if (e.IsInvisible && (!ShowHidden || depth != 0)) { Hidden++; return; } // 보이지 않음(HIDDEN) — 표시하지 않음(ShowHidden: 최상위는 그림)
        // 색/선가중치 약정: 엔티티 BYBLOCK 은 이전값(약정된 부모 = 블록 정의), 레이어는 전등. 조각(depth>0)의 블록 「ByLayer」 LAYER 지정은 부모 레이어로 덮어쓴다(ColorOf 와 같은 규칙).
        var aciSave = aciByBlock; var aciInh = aciInhLayer;
        var aci = AciOf(e, depth);
        // 플롯 스타일(팬 보강): 엔티티 명시 > BYBLOCK > 레이어(조각이 넘긴 값). psByBlock=이전 약정, aci(By)Layer 와 같은 분해.
        var psSave = psByBlock; var psInh = psInhLayer;
        var ps = PsOf(e, depth);
        // 투명도: aci 약정과 깊이 규칙 그대로(엔티티 BYBLOCK=이전 값, 레이어=전등 상속)
        var trSave = trByBlock; var trInh = trInhLayer; var trC = trCur;
        var inhA = depth > 0 && IsLayer0(e) ? trInh : LayerAlpha(e.Layer); var alpha = Alpha(e, depth, inhA);
        aciByBlock = aci; aciInhLayer = depth > 0 && IsLayer0(e) ? aciInh : LayerAci(e.Layer);
        // When plot styles are not named, the inherited layer plot style is reset to zero.
        psByBlock = ps; psInhLayer = namedPs == true ? (depth > 0 && IsLayer0(e) ? psInh : PsIndexOf(e.Layer?.PlotStyle)) : (short)0;
        trByBlock = alpha; trInhLayer = inhA; trCur = alpha;
        try { Ent1(e, m, byBlock, depth, parentChain, inhLayer, byBlockLt, inhLayerLt, aci, ps); }
        finally { aciByBlock = aciSave; aciInhLayer = aciInh; psByBlock = psSave; psInhLayer = psInh; trByBlock = trSave; trInhLayer = trInh; trCur = trC; }
    }
}
