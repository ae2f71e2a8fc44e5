using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Dàn trang kiến trúc (DTRKT, hồ sơ xin phép): các hình kiến trúc của bản vẽ thành hộp dàn trang —
/// mặt bằng từng tầng kiến trúc có vùng, rồi các hình đã lưu (mặt cắt, mặt đứng, chi tiết thang …) đặt tên theo
/// dòng tiêu đề trong hình; tên tờ; ghi số tờ vào các chỉ dẫn chi tiết.</summary>
public static class KtSheetArch
{
    /// <summary>Xếp theo thứ tự hồ sơ xin phép: mặt bằng, mặt đứng, mặt cắt, chi tiết, bảng.</summary>
    public static bool PermitOrder;

    static readonly string[] Kinds = { "MAT BANG", "MAT DUNG", "MAT CAT", "CHI TIET", "BANG" };
    static readonly double[] Scales = { 20, 25, 50, 75, 100, 125, 150, 200, 250, 300, 400, 500 };

    /// <summary>Bỏ dấu tiếng Việt, viết hoa, gộp khoảng trắng: "Mặt đứng trục 1-5" → "MAT DUNG TRUC 1-5".</summary>
    public static string Norm(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in (s ?? "").Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        return string.Join(" ", sb.ToString().ToUpperInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
    }

    static int Rank(string title)
    {
        var n = Norm(title);
        int i = Array.FindIndex(Kinds, k => n.StartsWith(k, StringComparison.Ordinal));
        return i < 0 ? Kinds.Length : i;
    }

    static string TextOf(Entity e) => e is TextEntity t ? CadScene.TextValue(t.Value, out _) : e is MText m ? CadScene.MTextPlain(m) : null;

    /// <summary>Các hộp hình kiến trúc (tờ điện nước: các hình điện nước); paper / port (khổ ngang / đứng) cho trước thì hình không vừa khổ ở tỉ lệ của nó
    /// được đổi sang tỉ lệ lớn hơn kế tiếp vừa khổ, ghi vào notes.</summary>
    public static List<SheetBox> Collect(CadEditor ed, Project prj, SheetCmds.Opt o, List<string> notes, Paper paper, Paper port)
    {
        var doc = ed.Doc;
        var r = new List<SheetBox>();
        if (o.Dn)
        {
            // Điện nước: các bản sao mặt bằng nền theo hệ (DNNEN, tên theo dòng tên của bản sao), rồi mỗi sơ đồ / bảng (SODO) một hình
            var x = new DnCtx(ed);
            double s = DnCmds.Scale(x);
            var tags = DnCad.Tagged(x).ToList();
            if (o.Plans)
                foreach (var c in DnCad.Copies(x))
                    r.Add(new SheetBox { X0 = c.X0 + c.Dx, Y0 = c.Y0 + c.Dy, X1 = c.X1 + c.Dx, Y1 = c.Y1 + c.Dy, Scale = s, Plan = true, Group = "",
                        Title = tags.Where(t => t.Item1 is TextEntity && t.Item2.Length > 2 && t.Item2[0] == "NEN" && t.Item2[1] == c.Sys && t.Item2[2] == c.Floor)
                            .Select(t => ((TextEntity)t.Item1).Value).FirstOrDefault() ?? "MẶT BẰNG " + DnCad.SysTitle(c.Sys).ToUpperInvariant() + " " + c.Floor });
            if (o.Details)
                foreach (var g in tags.Where(t => t.Item2[0] == "SODO" && t.Item2.Length > 1).GroupBy(t => t.Item2[1]))
                {
                    var bs = g.Select(t => x.Box(t.Item1)).Where(b => b != null).ToList();
                    if (bs.Count == 0) continue;
                    // the title is the group's highest line of text
                    var tt = g.Select(t => (E: t.Item1, T: TextOf(t.Item1))).Where(t => !string.IsNullOrWhiteSpace(t.T)).OrderByDescending(t => x.Box(t.E)?[3] ?? 0).FirstOrDefault();
                    r.Add(new SheetBox { X0 = bs.Min(b => b[0]), Y0 = bs.Min(b => b[1]), X1 = bs.Max(b => b[2]), Y1 = bs.Max(b => b[3]), Scale = s, Group = "",
                        Title = tt.T?.Trim().ToUpper(CultureInfo.CurrentCulture) ?? g.Key });
                }
        }
        if (o.Plans && !o.Dn)
        {
            double s = TorvoLia.Ctx.G("sLay") > 0 ? TorvoLia.Ctx.G("sLay") : 100;
            // The storeys marked as architectural, and the floor plans MBTD drew (its own storeys, unmarked as KC needs them).
            var own = KcCad.OwnStoreys(prj);
            foreach (var t in Storeys.Get(prj).Where(x => x.HasRegion && (x.Arch || own.Contains(KcCad.StoreySig(x)))).OrderBy(x => x.Elev))
                r.Add(new SheetBox { X0 = t.X0, Y0 = t.Y0, X1 = t.X1, Y1 = t.Y1, Scale = s, Plan = true, Group = "",
                    Title = "MẶT BẰNG " + t.Name.ToUpper(CultureInfo.CurrentCulture), Tag = t });
        }
        if (o.Details && !o.Dn)
        {
            var titles = doc.Entities.Select(e => (E: e, T: TextOf(e))).Where(x => x.T != null && Rank(x.T) < Kinds.Length).ToList();
            var plans = Storeys.Get(prj).Where(x => x.HasRegion).Select(x => new[] { x.X0, x.Y0, x.X1, x.Y1 }).ToList();
            foreach (var v in KtStair.All(doc))
            {
                // The view's picture: its own entities, less the marks it leaves on its source plans (its boxes; a stair has
                // none, and its plan drawn on a storey's plan stays there).
                var marks = v.Boxes.Count > 0 ? v.Boxes : plans;
                var bs = v.Handles.Select(h => doc.TryGetCadObject(h, out Entity e) ? KtDoors.EntBox(e) : null)
                    .Where(b => b != null && !marks.Any(s => b[0] <= s[2] && s[0] <= b[2] && b[1] <= s[3] && s[1] <= b[3])).ToList();
                if (bs.Count == 0) continue;
                double x0 = bs.Min(b => b[0]), y0 = bs.Min(b => b[1]), x1 = bs.Max(b => b[2]), y1 = bs.Max(b => b[3]);
                // The title is the first title line inside the view's box, its own lines first; without one the kind names it.
                var tt = titles.Where(x => KtDoors.EntBox(x.E) is { } b && b[0] >= x0 && b[2] <= x1 && b[1] >= y0 && b[3] <= y1)
                    .OrderBy(x => v.Handles.Contains(x.E.Handle) ? 0 : 1).FirstOrDefault();
                string title = tt.T != null ? tt.T.Trim().ToUpper(CultureInfo.CurrentCulture)
                    : v.Kind == "MCAT" ? "MẶT CẮT " + v.Id : v.Kind == "THANG" ? "CHI TIẾT CẦU THANG " + v.Id : v.Kind + " " + v.Id;
                if (!o.Tables && Rank(title) == 4) continue;
                r.Add(new SheetBox { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, Scale = v.Scale > 0 ? v.Scale : 100, Group = "", Title = title, Tag = v });
            }
        }
        if (paper != null)
            foreach (var b in r)
            {
                bool Fits(double s) => new[] { paper, port }.Any(p => p != null && (b.X1 - b.X0) / s <= p.W - 40 && (b.Y1 - b.Y0) / s <= p.H - 40);
                if (Fits(b.Scale)) continue;
                double s2 = Scales.FirstOrDefault(s => s > b.Scale && Fits(s));
                if (s2 > 0) { notes?.Add(b.Title + ": tỉ lệ 1/" + b.Scale.ToString("0", CultureInfo.InvariantCulture) + " → 1/" + s2.ToString("0", CultureInfo.InvariantCulture) + " cho vừa khổ"); b.Scale = s2; }
                else notes?.Add(b.Title + ": không vừa khổ " + paper.Name);
            }
        if (PermitOrder) r = r.Select((b, i) => (b, i)).OrderBy(x => Rank(x.b.Title)).ThenBy(x => x.i).Select(x => x.b).ToList();
        for (int i = 0; i < r.Count; i++) r[i].Order = i;
        return r;
    }

    /// <summary>Tên tờ: các mặt bằng ghép như tờ kết cấu; tờ khác ghép tên các hình (tối đa 90 ký tự).</summary>
    public static string TitleOf(Sheet s)
    {
        if (s.Boxes.Any(b => b.Plan)) return SheetPacker.TitleOf(s);
        var all = string.Join("; ", s.Boxes.Select(b => b.Title).Where(t => !string.IsNullOrEmpty(t)).Distinct());
        return all.Length <= 90 ? all : all.Substring(0, 87) + "…";
    }

    /// <summary>Chỉ dẫn chi tiết (VNM_CALLOUT): dòng "XEM BẢN VẼ …" nhận số tờ có hình mang tên chi tiết đó; trả số chỉ dẫn đã ghi.</summary>
    public static int FillCallouts(CadEditor ed, List<Sheet> sheets)
    {
        var doc = ed.Doc;
        var edits = new List<(TextEntity T, string V)>();
        foreach (var g in doc.Entities.OfType<TextEntity>().Where(t => Kx.Has(t, KtCallout.App))
                     .GroupBy(t => Convert.ToString(Kx.Values(t, KtCallout.App).FirstOrDefault(), CultureInfo.InvariantCulture) ?? ""))
        {
            string name = Norm(g.Key);
            if (name.Length == 0) continue;
            var sh = sheets.FirstOrDefault(s => s.Boxes.Any(b => Norm(b.Title).Contains(name)));
            var line = g.FirstOrDefault(t => Norm(t.Value).StartsWith("XEM", StringComparison.Ordinal));
            if (sh == null || line == null) continue;
            string v = "XEM BẢN VẼ " + sh.No;
            if (line.Value != v) edits.Add((line, v));
        }
        if (edits.Count > 0) ed.EditProps(edits.Select(x => (Entity)x.T).ToList(), e => ((TextEntity)e).Value = edits.First(x => x.T == e).V, "Ghi số tờ chỉ dẫn");
        return edits.Count;
    }
}
