/*
 * Holds one floor's program as yes/no flags plus bedroom, WC and parking counts, and round-trips
 * it through a comma-separated string. Save writes the keys of set flags in a fixed order, then pn
 * and wc, then xe only when Park is above zero. Parse trims and lowercases each token, ignores
 * unknown ones, and clamps numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>Công năng một tầng. Chuỗi lưu: các cờ (khach, bep, beprieng, tho, shc, bancong, giat,
    /// kho, sthuong, nonbo, khepkin, tum) rồi pn:n, wc:n, xe:0|1|2, cách nhau bằng dấu phẩy.</summary>
    public class PgLevel
    {
        public bool Living, Kitchen, KitchenSep, Worship, Family, Balcony, Laundry, Store, Terrace, Garden, Ensuite, Tum;
        public bool NoEns;             // bỏ WC riêng khi nới chương trình
        public int Beds, Wcs, Park;    // Park: 0 không · 1 xe máy · 2 gara ô tô

        public PgLevel Clone() => (PgLevel)MemberwiseClone();

        /// <summary>
        /// Keys and Flags are paired by index in Save, so a new flag needs an entry at the same
        /// position in both arrays and a case in Parse.
        /// </summary>
        string[] Keys => new[] { "khach", "bep", "beprieng", "tho", "shc", "bancong", "giat", "kho", "sthuong", "nonbo", "khepkin", "tum" };
        bool[] Flags => new[] { Living, Kitchen, KitchenSep, Worship, Family, Balcony, Laundry, Store, Terrace, Garden, Ensuite, Tum };

        public string Save()
        {
            var s = Keys.Where((k, i) => Flags[i]).ToList();
            s.Add("pn:" + Beds); s.Add("wc:" + Wcs);
            // Park 0 is left out; Parse then keeps the default 0, so the round trip still holds.
            if (Park > 0) s.Add("xe:" + Park);
            return string.Join(",", s);
        }

        public static PgLevel Parse(string s)
        {
            var l = new PgLevel();
            foreach (var t in (s ?? "").Split(',').Select(x => x.Trim().ToLowerInvariant()))
            {
                int c = t.IndexOf(':');
                // The key is the text before the colon. "pn:-2" and "pn:x" both give 0, and
                // "khach:1" still sets Living.
                int n = c > 0 && int.TryParse(t.Substring(c + 1), out var v) ? Math.Max(0, v) : 0;
                switch (c > 0 ? t.Substring(0, c) : t)
                {
                    case "khach": l.Living = true; break;
                    case "bep": l.Kitchen = true; break;
                    case "beprieng": l.KitchenSep = true; break;
                    case "tho": l.Worship = true; break;
                    case "shc": l.Family = true; break;
                    case "bancong": l.Balcony = true; break;
                    case "giat": l.Laundry = true; break;
                    case "kho": l.Store = true; break;
                    case "sthuong": l.Terrace = true; break;
                    case "nonbo": l.Garden = true; break;
                    case "khepkin": l.Ensuite = true; break;
                    case "tum": l.Tum = true; break;
                    case "pn": l.Beds = n; break;
                    case "wc": l.Wcs = n; break;
                    // Values above 2 are capped, so "xe:5" gives 2.
                    case "xe": l.Park = Math.Min(2, n); break;
                }
            }
            return l;
        }
    }
}
