using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

/// <summary>Tờ Xưởng (shop kết cấu): số hiệu, tên và khung tên từng tờ đã dàn, và tờ danh mục.</summary>
public static class SheetShop
{
    /// <summary>Thông tin một tờ: số hiệu, tên, tỉ lệ; <see cref="S"/> là tờ đã dàn (null với tờ danh mục).</summary>
    public class Info
    {
        public string No, Title, Scale;
        public Sheet S;
    }

    /// <summary>Một khóa của dự án; trống hoặc không có → <paramref name="def"/>.</summary>
    public static string Get(Project prj, string k, string def) => prj != null && prj.S.TryGetValue(k, out var v) && !string.IsNullOrEmpty(v) ? v : def;

    public static Paper PaperOf(string name) => Paper.Of(name);

    /// <summary>Đánh số các tờ liền nhau từ <paramref name="start"/> sau tiền tố (SD-KC-01, SD-KC-02 …); tên tờ theo các hình trên tờ
    /// (nhóm của khung trang là loại cấu kiện, tên khung là tên cấu kiện: CHI TIẾT DẦM D1, D2).</summary>
    public static List<Info> Infos(List<Sheet> sheets, Paper p, Project prj, string prefix, int start)
    {
        var o = new List<Info>();
        for (int i = 0; i < sheets.Count; i++)
        {
            var s = sheets[i];
            s.Paper = p; s.No = prefix + (start + i).ToString("00"); s.Title = SheetPacker.TitleOf(new Sheet { Boxes = s.Boxes.Select(b => new SheetBox { Title = b.Title, Plan = b.Plan, Group = b.Group == "" ? "" : b.Group + "|" + b.Title }).ToList() });
            o.Add(new Info { No = s.No, Title = s.Title, Scale = SheetCmds.ScaleText(s), S = s });
        }
        return o;
    }

    /// <summary>Tờ danh mục của bộ <paramref name="setName"/>.</summary>
    public static Info IndexInfo(Paper p, Project prj, string no, string setName) => new Info { No = no, Title = "DANH MỤC " + setName, Scale = "" };

    /// <summary>Thang của tờ: thang chung của các hình trên tờ.</summary>
    public static double SheetK(Sheet s) => SheetCmds.SheetScale(s);

    /// <summary>Khung giấy (mm) của một tờ: mép giấy, khung, khung tên; tờ danh mục (<paramref name="infos"/> khác null) thêm bảng các tờ.</summary>
    public static Dwg Frame(Paper p, Info inf, Project prj, List<Info> infos, string setName)
    {
        var d = new Dwg(1);
        d.P(Dwg.Rect(0, 0, p.W, p.H), true, "BANG");
        d.P(Dwg.Rect(20, 10, p.W - 10, p.H - 10), true, "KHUNG");
        var o = SheetCmds.Load(prj ?? Project.Blank(), false);
        if (infos != null)
            SheetCmds.IndexTable(d, p, infos.Select(i => i.S ?? new Sheet { No = i.No, Title = i.Title, Paper = p }).ToList(), p.Name, inf.Title);
        SheetCmds.TitleBlock(d, p, inf.Title, inf.No, inf.Scale, o, infos?.Count ?? 0);
        return d;
    }
}
