using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using TorvoLia;

namespace Dalmerix.Studio
{
    /// <summary>
    /// Xem thử khung đúng như bản vẽ kết cấu nhưng vẽ trên dalmerix: cùng dữ liệu (TorvoLia) cùng luật (Calc/Cmds/Views) và cùng đường vẽ Scene → ViewXf → SceneRenderer như màn chiếu & PDF → không chênh.
    /// </summary>
    public static class KcPreview
    {
        /// <summary>Số cấu kiện thực tế đang bố trí: bệ kê cọc đếm theo tổng số cọc cùng đường kính; dầm, bảng ván khuôn và chuỗi đếm theo đoạn; còn lại theo số đếm của tên.</summary>
        public static int Placed(Project prj, Mong it, Dictionary<string, int> counts, List<StripInst> strips)
        {
            // Null counts or strips are treated as empty, so every branch returns 0 instead of
            // throwing.
            counts = counts ?? new Dictionary<string, int>();
            strips = strips ?? new List<StripInst>();
            // One pile cap per placed pile of shape 0 whose Dc is within 1 of this cap's D, e.g. 3
            // counted piles with 4 positions each give 12.
            if (it.Type == "cocbt") // bệ kê cọc: mỗi cọc (shape 0, cùng đường kính với bệ) cần một bệ kê
                return prj.Items.Where(m => m.Type == "coc" && m.V("shape") == 0 && Math.Abs(m.V("Dc") - it.V("D")) < 1)
                               .Sum(m => m.CountFor(counts.TryGetValue((m.OrigName ?? m.Name).ToUpperInvariant(), out var cq) ? cq : 0) * Calc.PilePos(m.P).Count);
            if (Defs.IsBeam(it.Type)) return strips.Count(s => s.Spans != null && string.Equals(s.Name, it.OrigName ?? it.Name, StringComparison.OrdinalIgnoreCase));       // mỗi đoạn dầm = 1 bản vẽ riêng
            if (Defs.IsPanel(it.Type)) return strips.Count(s => s.Panel && string.Equals(s.Name, it.OrigName ?? it.Name, StringComparison.OrdinalIgnoreCase));            // mỗi bảng ván khuôn = 1 bản vẽ riêng
            if (Defs.IsLinear(it.Type)) return strips.Count(s => s.Spans == null && !s.Panel && string.Equals(s.Name, it.OrigName ?? it.Name, StringComparison.OrdinalIgnoreCase));
            // Names are looked up upper-cased; a name missing from counts gives 0.
            counts.TryGetValue((it.OrigName ?? it.Name).ToUpperInvariant(), out var c0);
            return c0;
        }

        /// <summary>Vẽ hình + thông tin khối lượng và cảnh báo.</summary>
        public static void Draw(SKCanvas cv, int w, int h, Project prj, Mong it, Dictionary<string, int> counts,
                                List<StripInst> strips, int view, out List<string> names, out string info, out string warn)
        {
            names = new List<string>(); info = ""; warn = "";
            // The background is cleared first, so a null member or a failed build leaves an empty
            // sheet.
            cv.Clear(new SKColor(30, 36, 43));
            if (it == null) return;
            try
            {
                int placed = Placed(prj, it, counts, strips);
                int cnt = it.CountFor(placed);
                // chuỗi ở dạng tách — mỗi đoạn ra một bản vẽ riêng (giống PDF)
                Cmds.LinearMode(it, strips ?? new List<StripInst>(), out int dt);
                // In the split linear mode each segment is its own drawing, so the segment count
                // from LinearMode replaces the placed count.
                if (dt > 0) cnt = dt;
                // A "giang" with automatic quantity that is actually placed counts as one set,
                // matching the quantity table in the PDF.
                if (it.Type == "giang" && it.QtyAuto && placed > 0) cnt = 1; // gối đầu: đặt thật → 1 bộ (khớp bảng KL trong PDF)
                // Views.Detail gets at least 1, so a member with no placed copies still draws one
                // detail.
                List<View> views = Views.Detail(Cmds.ForDetail(it, strips ?? new List<StripInst>()), Math.Max(1, cnt), out Res r);
                names = views.Select(v => v.Title).ToList();
                // The requested sheet index is clamped to the available views, so an out-of-range
                // view shows the first or last sheet instead of throwing.
                Dwg d = views[Math.Max(0, Math.Min(views.Count - 1, view))].D;
                // cùng đường vẽ với màn chiếu & PDF: Scene → ViewXf → SceneRenderer
                var sc = DalmerixScene.Build(new[] { Tuple.Create(d, 0.0, 0.0) }, names.Count > 0 ? names[Math.Max(0, Math.Min(names.Count - 1, view))] : "");
                var xf = new ViewXf { W = w, H = h };
                xf.Fit(sc);
                SceneRenderer.Render(cv, sc, xf, null, null, true, 1.0);
                // Codes starting with BT and VK are summed, but BTL and VKL are left out of the
                // per-member concrete and formwork totals.
                double bt = r.Parts.Where(p => p.Code.StartsWith("BT") && p.Code != "BTL").Sum(p => p.V), vk = r.Parts.Where(p => p.Code.StartsWith("VK") && p.Code != "VKL").Sum(p => p.V);
                info = string.Format("1 cấu kiện: bê tông {0:0.000} m³ · ván khuôn {1:0.00} m² · thép {2:0.0} kg  |  {3} cấu kiện: bê tông {4:0.000} m³ · thép {5:0.0} kg",
                                     bt, vk, r.Kg, cnt, bt * cnt, r.Kg * cnt);
                var w2 = Calc.Warnings(it);
                warn = w2.Count > 0 ? "⚠ " + string.Join("   ⚠ ", w2) : "";
            }
            catch (Exception ex) { warn = "Không dựng được hình: " + ex.Message; }
        }

        public static string SavePng(string path, int w, int h, Project prj, Mong it, int view)
        {
            using var bmp = new SKBitmap(w, h);
            using var cv = new SKCanvas(bmp);
            // Passing null counts and strips means beams, panels and linear members count 0 placed
            // here.
            Draw(cv, w, h, prj, it, null, null, view, out var names, out var info, out var warn);
            using (var img = SKImage.FromBitmap(bmp))
            using (var data = img.Encode(SKEncodedImageFormat.Png, 90))
            using (var f = File.Create(path))
                data.SaveTo(f);
            // The result joins the sheet titles, the quantity line and the warnings (if any) for a
            // status message.
            return string.Join(" / ", names) + " | " + info + (warn != "" ? " | " + warn : "");
        }
    }
}
