using System;
using System.Linq;
using Avalonia.Controls;

namespace Dalmerix.Studio;

// Mặt bằng tầng (XEMMB, nút "Mặt bằng: …" và bảng Dự án): khung vẽ về vùng của một tầng, mặt bằng
// trần bật bộ môn Trần.
public sealed partial class MainWindow : Window
{
    /// <summary>Mở mặt bằng tầng name (ceil = mặt bằng trần); zoom = phóng vừa vùng tầng cả khi tâm
    /// khung đang ở trong vùng đó.</summary>
    public bool OpenPlan(string name, bool ceil, bool zoom = false)
    {
        if (Ed == null || CurLayout != null) return false;
        var st = PlanStoreys().FirstOrDefault(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase));
        if (st == null) { AddHistory(Lang.T("Không có mặt bằng tầng ") + name); return false; }
        bool was = PlanCeiling;
        View.Plan = new CadView.PlanView { Name = st.Name, Ceiling = ceil, Box = new[] { st.X0, st.Y0, st.X1, st.Y1 } };
        if (ceil) SetDiscipline(CeilView);
        else if (was && Ed.Discipline == CeilView) SetDiscipline(0);
        ApplyPlan();
        var v = View.View;
        if (zoom || !st.Contains(v.Cx, v.Cy)) View.ZoomExtents();
        return true;
    }

    public void ClosePlan()
    {
        if (View.Plan == null) return;
        bool ceil = View.Plan.Ceiling;
        View.Plan = null;
        if (ceil && Ed != null && Ed.Discipline == CeilView) SetDiscipline(0);
        ApplyPlan();
    }

    /// <summary>Áp trạng thái mặt bằng: nhãn nút, vẽ lại.</summary>
    void ApplyPlan()
    {
        UpdatePlanBtn();
        View.InvalidateScene();
    }

    /// <summary>Bản vẽ của thẻ t vừa đổi: tầng đang mở không còn thì về toàn bộ.</summary>
    void PlanFollow(DocTab t)
    {
        if (t != Cur) return;
        var sts = PlanStoreys(true);
        if (View.Plan != null && !sts.Any(q => q.HasRegion && q.Name == View.Plan.Name)) ClosePlan();
        else UpdatePlanBtn(sts);
    }
}
