using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class KtQty
{
    /// <summary>Vị trí của một mảnh tường X / Y theo lưới trục chung (đường trục DALMERIX_GRID): " / truc A (1-3)" khi tim tường
    /// nằm trên trục A (lệch không quá nửa dày) và hai đầu chạm trục 1 và 3; thiếu trục đầu hoặc cuối thì " / truc A / chua du";
    /// không trên trục nào thì chuỗi rỗng. index: số thứ tự mảnh, không đổi kết quả.</summary>
    public static string Location(Ctx c, Rect r, double thick, int index)
    {
        var axes = c.Doc.Entities.OfType<Line>().Where(l => Kx.Has(l, KtDatum.App)).Select(l =>
        {
            var v = Kx.Values(l, KtDatum.App).Select(o => Convert.ToString(o, CI) ?? "").ToList();
            return (L: l, Ok: v.Count > 3 && v[1] == "AX", Name: v.Count > 3 ? v[3] : "");
        }).Where(a => a.Ok).ToList();
        bool alongX = r.X1 - r.X0 >= r.Y1 - r.Y0;
        double tol = Math.Max(thick, 1) / 2 + 1;
        // A wall along X lies on a horizontal axis; its ends are found on vertical axes, and the other way round.
        bool Hor(Line l) => Math.Abs(l.EndPoint.Y - l.StartPoint.Y) < 1e-6;
        bool Ver(Line l) => Math.Abs(l.EndPoint.X - l.StartPoint.X) < 1e-6;
        double mid = alongX ? (r.Y0 + r.Y1) / 2 : (r.X0 + r.X1) / 2;
        var on = axes.FirstOrDefault(a => alongX ? Hor(a.L) && Math.Abs(a.L.StartPoint.Y - mid) <= tol : Ver(a.L) && Math.Abs(a.L.StartPoint.X - mid) <= tol);
        if (on.L == null) return "";
        string End(double at) => axes.Where(a => alongX ? Ver(a.L) && Math.Abs(a.L.StartPoint.X - at) <= tol : Hor(a.L) && Math.Abs(a.L.StartPoint.Y - at) <= tol)
            .Select(a => a.Name).FirstOrDefault();
        string a0 = alongX ? End(r.X0 + thick / 2) ?? End(r.X0) : End(r.Y0 + thick / 2) ?? End(r.Y0);
        string a1 = alongX ? End(r.X1 - thick / 2) ?? End(r.X1) : End(r.Y1 - thick / 2) ?? End(r.Y1);
        return " / truc " + on.Name + (a0 != null && a1 != null ? " (" + a0 + "-" + a1 + ")" : " / chua du");
    }
}
