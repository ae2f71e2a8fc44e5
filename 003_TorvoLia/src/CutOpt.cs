/*
 * Plans how to cut the required bar lengths from stock bars of one fixed length. Solve first
 * splits each piece into whole stock lengths plus a remainder. It then packs the remainders,
 * longest first, into the open bar with the least leftover space that still fits, using a list of
 * open bars kept sorted by leftover. Each whole length gets its own bar. Bars with identical
 * contents are merged into one pattern with a count, and any leftover of at least reuseMin is
 * recorded once per bar. Describe renders one pattern as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public class CutPiece { public int Len; public string Label; }

    public class CutPattern
    {
        public List<CutPiece> Pieces = new List<CutPiece>();
        public int Count;
        public int Used { get { return Pieces.Sum(p => p.Len); } }
    }

    public class CutResult
    {
        public int D, Stock, Bars;
        public double Need;
        public double Buy { get { return (double)Bars * Stock; } }
        /// <summary>
        /// Waste is the fraction of bought length that is not needed, for example 3 bars × 11700 =
        /// 35100 bought with Need 30000 gives 5100/35100 ≈ 0.145; it is 0 when no bars are bought.
        /// </summary>
        public double Waste { get { return Buy > 0 ? (Buy - Need) / Buy : 0; } }
        public List<CutPattern> Patterns = new List<CutPattern>();
        public List<int> Remnants = new List<int>();    // đoạn thừa tái dùng được (mm), mỗi thanh 1 mục
    }

    public static class CutOpt
    {
        // BFD: xếp các đoạn (giảm dần) vào thanh đang sót ít nhất đủ chỗ, rồi mở thanh mới.
        // Mẫu trùng nhau được gộp (mỗi mẫu 1 lần kèm số thanh). ĐOẠN NGUYÊN thành thanh riêng.
        public static CutResult Solve(int d, int stock, IEnumerable<CutPiece> pieces, int reuseMin = 1000)
        {
            var r = new CutResult { D = d, Stock = stock };
            var frags = new List<CutPiece>();
            var whole = new List<CutPiece>();
            foreach (var p in pieces)
            {
                if (p.Len <= 0) continue;
                r.Need += p.Len;
                // stock must be non-zero or this division throws. For example, Len 25000 with
                // stock 11700 gives w = 2 and rem = 1600. An exact multiple leaves rem = 0, so no
                // fragment is added.
                int w = p.Len / stock, rem = p.Len - w * stock;
                for (int i = 0; i < w; i++) whole.Add(new CutPiece { Len = stock, Label = p.Label + " (đoạn nguyên)" });
                if (rem > 0) frags.Add(new CutPiece { Len = rem, Label = p.Label + (w > 0 ? " (đoạn cuối)" : "") });
            }
            var bins = new List<List<CutPiece>>();
            // Value indexes into bins; the list stays sorted ascending by Key so the search below
            // works.
            var rem2 = new List<KeyValuePair<int, int>>();        // (sót, chỉ số thanh) — sắp theo sót tăng dần
            foreach (var f in frags.OrderByDescending(q => q.Len))
            {
                int lo = 0, hi = rem2.Count;                  // tìm thanh còn sót ít nhất ≥ f.Len
                // Lower-bound search for the first bar whose leftover is at least f.Len, which is
                // the tightest fit; lo == rem2.Count means no open bar fits.
                while (lo < hi) { int m = (lo + hi) / 2; if (rem2[m].Key < f.Len) lo = m + 1; else hi = m; }
                int bi;
                if (lo < rem2.Count)
                {
                    bi = rem2[lo].Value; int left = rem2[lo].Key - f.Len;
                    // The entry is removed and reinserted because its leftover shrank, which keeps
                    // rem2 sorted.
                    rem2.RemoveAt(lo); Insert(rem2, left, bi);
                }
                else
                {
                    bins.Add(new List<CutPiece>()); bi = bins.Count - 1;
                    Insert(rem2, stock - f.Len, bi);
                }
                bins[bi].Add(f);
            }
            foreach (var w in whole) bins.Add(new List<CutPiece> { w });
            r.Bars = bins.Count;
            // The key lists pieces in a fixed order, so bars holding the same pieces in a
            // different order fall into the same pattern.
            foreach (var g in bins.GroupBy(b => string.Join("|", b.OrderByDescending(q => q.Len).ThenBy(q => q.Label).Select(q => q.Len + ":" + q.Label))))
            {
                var pat = new CutPattern { Count = g.Count() };
                pat.Pieces.AddRange(g.First().OrderByDescending(q => q.Len));
                r.Patterns.Add(pat);
                int left = stock - pat.Used;
                if (left >= reuseMin) for (int i = 0; i < pat.Count; i++) r.Remnants.Add(left);
            }
            // The most repeated patterns come first, and ties are broken by the most used length.
            r.Patterns = r.Patterns.OrderByDescending(p => p.Count).ThenByDescending(p => p.Used).ToList();
            return r;
        }
        static void Insert(List<KeyValuePair<int, int>> rem, int key, int idx)
        {
            int lo = 0, hi = rem.Count;
            while (lo < hi) { int m = (lo + hi) / 2; if (rem[m].Key < key) lo = m + 1; else hi = m; }
            rem.Insert(lo, new KeyValuePair<int, int>(key, idx));
        }

        public static string Describe(CutPattern p)
        {
            // Identical pieces are merged, so two 1600 pieces with label X become "1600 (X) × 2".
            return string.Join(" + ", p.Pieces.GroupBy(q => q.Len + "|" + q.Label)
                .Select(g => g.First().Len + " (" + g.First().Label + ")" + (g.Count() > 1 ? " × " + g.Count() : "")));
        }
    }

    // ======== Định mức (hệ số quy đổi k + mã hiệu)
    public class DmRow { public string Key, Code, Name, Unit; public double K = 1; }
}
