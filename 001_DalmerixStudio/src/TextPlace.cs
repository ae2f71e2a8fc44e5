using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using System;

namespace Dalmerix.Studio;

// Vị trí khung chữ của một TextEntity theo hai quy tắc:
//   • có gốc (Left/Baseline) → chữ chạy từ InsertPoint;
//   • có điểm căn (Center/Middle/Right/…) → chữ đặt theo AlignmentPoint.
public static class TextPlace
{
    // Độ dịch khung chữ so với gốc chữ (toạ độ chữ, trước xoay ghi lại entity).
    public static void Offset(TextEntity t, out double dx, out double dy)
    {
        // Offsets are in the text's own unrotated frame; Fix rotates them by Rotation before
        // applying them to AlignmentPoint.
        double h = t.Height;
        string text = DimGen.DisplayText(t.Style, CadScene.TextValue(t.Value ?? "", out _));
        DimGen.TextInk(text, t.Style, h, out double iL, out double iR, out double iB, out double iT, out double adv);
        // Ink extents are scaled by the entity width factor relative to the style width, so a 0.8
        // factor on a 1.0 style shrinks horizontal extents to 0.8 of their measured size.
        double sf = (t.Style != null && t.Style.Width > 0) ? t.Style.Width : 1.0;
        double u = (t.WidthFactor > 0 ? t.WidthFactor : 1.0) / sf;
        iL *= u; iR *= u; adv *= u;
        var sh = DimGen.ShxOf(t.Style);
        // When the SHX font cannot draw the string, horizontal placement falls back to the advance
        // width instead of ink extents.
        bool okShx = sh != null && sh.CanDraw(text);

        TextHorizontalAlignment H = t.HorizontalAlignment;
        dx = H switch
        {
            TextHorizontalAlignment.Center or TextHorizontalAlignment.Middle => okShx ? (iL + iR) / 2 : adv / 2,
            TextHorizontalAlignment.Right => okShx ? iR : adv,
            _ => 0,
        };

        // Horizontal Middle centres on the ink box vertically and ignores VerticalAlignment.
        if (H == TextHorizontalAlignment.Middle) dy = (iB + iT) / 2;
        else switch (t.VerticalAlignment)
        {
            // Bottom alignment with a drawable SHX font drops the origin by the font's
            // below-to-above ratio; for Below 2 and Above 8 at height 4 that gives dy of -1.
            case TextVerticalAlignmentType.Bottom: dy = okShx ? -sh.Below * h / sh.Above : iB; break;
            case TextVerticalAlignmentType.Middle: dy = h / 2; break;
            case TextVerticalAlignmentType.Top: dy = h; break;
            default: dy = 0; break;
        }
    }

    // Tính lại các khung chữ đã xê dịch: văn bản trong mọi khối và thuộc tính
    // gắn vào khối. Trả về số entity đã dời.
    public static int FixAll(CadDocument doc)
    {
        int n = 0;
        foreach (var br in doc.BlockRecords)
            foreach (var e in br.Entities)
            {
                // Attributes are not listed among a block's entities, so they are reached through
                // each insert.
                if (e is TextEntity t && FixStale(t)) n++;
                if (e is Insert ins)
                    foreach (var a in ins.Attributes)
                        if (FixStale(a)) n++;
            }
        return n;
    }

    // Chỉ dời entity có InsertPoint lệch rõ rệt so với vị trí tính từ AlignmentPoint.
    private static bool FixStale(TextEntity t)
    {
        var H0 = t.HorizontalAlignment;
        // Aligned and Fit define their box by both points, so there is no single offset to check.
        if (H0 == TextHorizontalAlignment.Aligned || H0 == TextHorizontalAlignment.Fit) return false;
        if (H0 == TextHorizontalAlignment.Left && t.VerticalAlignment == TextVerticalAlignmentType.Baseline) return false;
        // Empty text or non-positive height gives no measurable box; a NaN height also fails this
        // test.
        if (string.IsNullOrEmpty(t.Value) || !(t.Height > 0)) return false;
        try
        {
            double iX = t.AlignmentPoint.X - t.InsertPoint.X, iY = t.AlignmentPoint.Y - t.InsertPoint.Y;
            var sh = DimGen.ShxOf(t.Style);
            string text = CadScene.TextValue(t.Value, out _);
            // Phông không đo được → chỉ sửa khi InsertPoint trùng AlignmentPoint.
            bool phong = DimGen.FontMissing(t.Style)
                || (DimGen.IsShx(t.Style) && (sh == null || !sh.CanDraw(text)));
            if (phong)
            {
                // Without a measurable font, only text whose two points coincide is repositioned,
                // since any other gap cannot be compared against an expected offset.
                if (iX != 0 || iY != 0) return false;
                Fix(t);
                return true;
            }
            double cos = System.Math.Cos(t.Rotation), sin = System.Math.Sin(t.Rotation);
            // The stored gap is rotated back into the text frame so it can be compared with
            // Offset.
            double dxp = iX * cos + iY * sin, dyp = -iX * sin + iY * cos;
            Offset(t, out double eX, out double eY);
            // SHX measurements are allowed 8% of the height before counting as drift, other fonts
            // 0.5%.
            if (System.Math.Max(System.Math.Abs(dxp - eX), System.Math.Abs(dyp - eY)) <= (sh != null ? 0.08 : 0.005) * t.Height) return false;
            Fix(t);
            return true;
        }
        catch { return false; }
    }

    // Dời InsertPoint cho khớp AlignmentPoint theo độ dịch khung chữ.
    public static void Fix(TextEntity t)
    {
        var H = t.HorizontalAlignment;
        if (H == TextHorizontalAlignment.Aligned || H == TextHorizontalAlignment.Fit) return; // giữ AlignmentPoint
        if (H == TextHorizontalAlignment.Left && t.VerticalAlignment == TextVerticalAlignmentType.Baseline) return; // giữ InsertPoint
        Offset(t, out double dx, out double dy);
        double cos = System.Math.Cos(t.Rotation), sin = System.Math.Sin(t.Rotation);
        // Rotating by +Rotation maps the text-frame offset into world axes; FixStale uses the
        // inverse rotation.
        double px = dx * cos - dy * sin, py = dx * sin + dy * cos;
        t.InsertPoint = new XYZ(t.AlignmentPoint.X - px, t.AlignmentPoint.Y - py, t.AlignmentPoint.Z);
    }
}
