using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio
{
    // ==================== Bảng thống kê động ====================

    /// <summary>Trường của bảng: khóa dữ liệu + nhãn tiêu đề + định dạng giá trị.</summary>
    public sealed class SchedField
    {
        public string Key;          // khóa dữ liệu của trường
        public string Label;        // tiêu đề cột
        public bool Num, Sum;       // cột số / cho Σ
        public int Dec;             // số thập phân
        public bool Hide;           // ẩn khỏi cột bảng
        public double K = 1.0;      // hệ số nhân
        public string Sym = "";     // ký hiệu nối trước giá trị
        public string Align = "";   // L/C/R
        public string Header { get { return Label; } }   // tiêu đề cột = nhãn
        /// <summary>
        /// Shallow copy is enough here because every field is a value type or a string.
        /// </summary>
        public SchedField Copy() { return (SchedField)MemberwiseClone(); }
    }

    /// <summary>Định dạng ghi đè cho một trường của bảng; mặc định (không ghi đè gì) thì không lưu.</summary>
    public sealed class SchedFmt
    {
        public string Key = "", Head = "", Align = "", Unit = "";   // Unit rỗng ⇒ dùng đơn vị của trường
        /// <summary>
        /// A format counts as default only when every override is empty, negative or false; such
        /// entries are never stored or encoded.
        /// </summary>
        public bool IsDefault { get { return string.IsNullOrEmpty(Head) && string.IsNullOrEmpty(Align) && string.IsNullOrEmpty(Unit) && Dec < 0 && Sum < 0 && !Sym && !Hide; } }
        public int Dec = -1;        // -1 = kế thừa trường
        public int Sum = -1;        // -1 = kế thừa trường, 1 = có tổng, 0 = không
        public bool Sym;            // thêm ký hiệu vào cột giá trị
        public bool Hide;           // ẩn cột khỏi bảng
    }

    /// <summary>Lọc: trường, toán tử, giá trị.</summary>
    public sealed class SchedFilter
    {
        public string Field = "", Op = "=", Value = "";
    }

    /// <summary>Cột tính: khóa, tiêu đề, biểu thức, số thập phân, có tổng hay không.</summary>
    public sealed class SchedCalc
    {
        public string Key = "C1";     // khóa cột
        public string Label = "";     // tiêu đề cột
        public string Expr = "";      // biểu thức tính
        public int Dec = 2;
        public bool Sum;              // có tổng
    }

    /// <summary>Thứ tự sắp xếp (hỗ trợ nhiều cấp).</summary>
    public sealed class SchedSort
    {
        public string Field = "";
        public bool Desc;
    }

    /// <summary>Định nghĩa bảng động: loại đối tượng, tiêu đề, trường, lọc, sắp xếp, cột tính, định dạng; mã hoá thành chuỗi "v1|...".</summary>
    public sealed class SchedDef
    {
        public string Cat = "CUA", Title = "";
        public List<string> Fields = new List<string>();
        public List<SchedFilter> Filters = new List<SchedFilter>();
        public List<SchedSort> Sorts = new List<SchedSort>();
        public List<SchedCalc> Calcs = new List<SchedCalc>();
        public List<SchedFmt> Fmts = new List<SchedFmt>();
        public bool Group = true, Total = true, Stt = true;
        public bool Sub, Links;

        public SchedFmt FmtOf(string key)
        {
            // A missing key yields a new default entry that is not added to the list.
            return Fmts.FirstOrDefault(f => f.Key == key) ?? new SchedFmt { Key = key ?? "" };
        }

        public void SetFmt(SchedFmt f)
        {
            if (f == null || string.IsNullOrEmpty(f.Key)) return;
            // Removing first keeps at most one entry per key; passing a default format thus clears
            // any stored override.
            Fmts.RemoveAll(q => q.Key == f.Key);
            if (!f.IsDefault) Fmts.Add(f);
        }

        /// <summary>
        /// Percent is escaped first so the escapes added afterwards are not escaped twice; these
        /// are exactly the separators used by Encode.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("%", "%25").Replace("|", "%7C").Replace("=", "%3D").Replace(";", "%3B").Replace(",", "%2C").Replace("~", "%7E"); }
        /// <summary>
        /// Reverses Esc with percent decoded last, so a literal "%7C" in the text survives a round
        /// trip.
        /// </summary>
        static string Unesc(string s) { return (s ?? "").Replace("%7E", "~").Replace("%2C", ",").Replace("%3B", ";").Replace("%3D", "=").Replace("%7C", "|").Replace("%25", "%"); }
        public string Encode()
        {
            var P = "v1";
            P += "|cat=" + Esc(Cat) + "|title=" + Esc(Title);
            P += "|f=" + string.Join(",", Fields.Select(Esc));
            P += "|flt=" + string.Join(";", Filters.Where(f => !string.IsNullOrEmpty(f.Field)).Select(f => Esc(f.Field) + "~" + Esc(f.Op) + "~" + Esc(f.Value)));
            // A trailing minus marks descending order; since a literal minus is not escaped, a
            // field name ending in "-" would be read back as descending.
            P += "|sort=" + string.Join(",", Sorts.Where(s => !string.IsNullOrEmpty(s.Field)).Select(s => Esc(s.Field) + (s.Desc ? "-" : "")));
            P += "|grp=" + (Group ? 1 : 0) + "|sub=" + (Sub ? 1 : 0) + "|tot=" + (Total ? 1 : 0) + "|stt=" + (Stt ? 1 : 0);
            // Written only when set, so strings without it decode to false.
            if (Links) P += "|lk=1";
            if (Calcs.Count > 0) P += "|calc=" + string.Join(";", Calcs.Select(c => Esc(c.Key) + "~" + Esc(c.Label) + "~" + Esc(c.Expr) + "~" + c.Dec + "~" + (c.Sum ? 1 : 0)));
            var fm = Fmts.Where(f => f != null && !string.IsNullOrEmpty(f.Key) && !f.IsDefault).ToList();
            // Fmt items keep a fixed field order; Decode reads them by position, so new fields
            // must be appended at the end.
            if (fm.Count > 0) P += "|fmt=" + string.Join(";", fm.Select(f => Esc(f.Key) + "~" + Esc(f.Head) + "~" + Esc(f.Align) + "~" + f.Dec + "~" + Esc(f.Unit) + "~" + (f.Sym ? 1 : 0) + "~" + (f.Hide ? 1 : 0) + "~" + f.Sum));
            return P;
        }

        public static SchedDef Decode(string s)
        {
            // Only strings starting with the version tag are accepted; anything else returns null,
            // not an empty definition.
            if (string.IsNullOrEmpty(s) || !s.StartsWith("v1")) return null;
            var D = new SchedDef();
            foreach (var part in s.Split('|').Skip(1))
            {
                int i = part.IndexOf('=');
                // Parts without "=" and unknown keys are silently ignored, so older readers skip
                // newer keys.
                if (i < 0) continue;
                string k = part.Substring(0, i), v = part.Substring(i + 1);
                switch (k)
                {
                    case "cat": D.Cat = Unesc(v); break;
                    case "title": D.Title = Unesc(v); break;
                    // Empty entries are dropped, so an empty field name cannot be restored.
                    case "f": D.Fields = v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Unesc).ToList(); break;
                    case "flt":
                        foreach (var t in v.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        { var p = t.Split('~'); if (p.Length == 3) D.Filters.Add(new SchedFilter { Field = Unesc(p[0]), Op = Unesc(p[1]), Value = Unesc(p[2]) }); }
                        break;
                    case "sort":
                        foreach (var t in v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string tt = t; bool desc = tt.EndsWith("-");
                            D.Sorts.Add(new SchedSort { Field = Unesc(desc ? tt.TrimEnd('-') : tt), Desc = desc });
                        }
                        break;
                    case "grp": D.Group = v == "1"; break;
                    case "sub": D.Sub = v == "1"; break;
                    case "tot": D.Total = v == "1"; break;
                    case "stt": D.Stt = v == "1"; break;
                    case "lk": D.Links = v == "1"; break;
                    case "calc":
                        foreach (var t in v.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var p = t.Split('~');
                            // Decimals default to 2 when missing or not numeric; Sum is true only
                            // for exactly "1".
                            if (p.Length >= 3) D.Calcs.Add(new SchedCalc { Key = Unesc(p[0]), Label = Unesc(p[1]), Expr = Unesc(p[2]), Dec = p.Length > 3 && int.TryParse(p[3], out int x) ? x : 2, Sum = p.Length > 4 && p[4] == "1" });
                        }
                        break;
                    case "fmt":
                        foreach (var t in v.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var p = t.Split('~'); if (p.Length < 1 || p[0].Length == 0) continue;
                            var f = new SchedFmt
                            {
                                Key = Unesc(p[0]), Head = p.Length > 1 ? Unesc(p[1]) : "",
                                Align = p.Length > 2 ? Unesc(p[2]).ToUpperInvariant() : "",
                                Dec = p.Length > 3 && int.TryParse(p[3], out int x) ? Math.Max(-1, Math.Min(6, x)) : -1,
                                Unit = p.Length > 4 ? Unesc(p[4]) : "",
                                Sym = p.Length > 5 && p[5] == "1",
                                Hide = p.Length > 6 && p[6] == "1",
                                Sum = p.Length > 7 && int.TryParse(p[7], out int x7) ? Math.Max(-1, Math.Min(1, x7)) : -1
                            };
                            // Any alignment other than L, C or R is cleared to inherit.
                            if (f.Align != "L" && f.Align != "C" && f.Align != "R") f.Align = "";
                            // Goes through SetFmt so duplicate keys keep the last entry and
                            // default entries are discarded.
                            D.SetFmt(f);
                        }
                        break;
                }
            }
            return D;
        }

        /// <summary>Bản sao độc lập qua mã hoá rồi giải mã.</summary>
        public SchedDef Clone() { return Decode(Encode()); }
    }
}
