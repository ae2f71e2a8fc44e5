using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorvoLia
{
    /// <summary>Chuỗi thông số cầu thang "Tên=giá trị;…" (StairP.Spec) đọc ngược lại thành StairP.</summary>
    public static class StairShopCmds
    {
        /// <summary>Đọc spec: mỗi "Tên=giá trị" gán vào trường cùng tên của StairP (bool 1/0); tên lạ hoặc
        /// giá trị không đọc được thì bỏ qua; tên lặp lại thì giá trị sau thắng. Chuỗi rỗng = mặc định.</summary>
        public static StairP ParseSpec(string spec)
        {
            var p = new StairP();
            foreach (var tk in (spec ?? "").Split(';'))
            {
                int e = tk.IndexOf('=');
                if (e <= 0) continue;
                var f = typeof(StairP).GetField(tk.Substring(0, e).Trim());
                if (f == null || f.IsStatic || f.IsInitOnly) continue;
                string v = tk.Substring(e + 1).Trim();
                double d;
                bool num = double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                if (f.FieldType == typeof(string)) f.SetValue(p, v);
                else if (!num) continue;
                else if (f.FieldType == typeof(double)) f.SetValue(p, d);
                else if (f.FieldType == typeof(int)) f.SetValue(p, (int)Math.Round(d));
                else if (f.FieldType == typeof(bool)) f.SetValue(p, d != 0);
            }
            return p;
        }

        /// <summary>Chuỗi trong ngoặc kép đầu tiên của một dòng dạng Lisp (\\ và \" được bỏ thoát); null khi không có.</summary>
        public static string FirstString(string s)
        {
            int q1 = (s ?? "").IndexOf('"');
            if (q1 < 0) return null;
            var sb = new StringBuilder();
            for (int i = q1 + 1; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length) { sb.Append(s[++i]); continue; }
                if (s[i] == '"') return sb.ToString();
                sb.Append(s[i]);
            }
            return null;
        }
    }
}
