/*
 * Turns raw nested-list take-off data into two worksheet models: a detail sheet ("KL chi tiết")
 * with one calculation row per measured line, and a summary sheet ("Tổng hợp") whose totals are
 * SUMIF/SUMIFS formulas over the detail sheet. Items parses the raw lists into Item and Line
 * objects and caches each item's total. Build takes those items and writes a KT code into each of
 * them before laying out either sheet. Each detail line row carries its code in column J and its
 * storey or drawing in column K, and the summary formulas match on those columns. Each formula
 * also stores the total computed in C# as its value.
 */
namespace TorvoLia;
using System;
using System.Collections.Generic;
using System.Linq;
using static TorvoLia.Xlsx;

/// <summary>
/// Khối lượng QTO xuất Excel.
/// Sheet "KL chi tiết": bóc theo tầng ở dạng phép tính. Sheet "Tổng hợp": tổng SUMIF(S) từ KL chi tiết,
/// kèm cột "Ghi chú" để ai tra cũng biết khối lượng ở tầng/khu vực nào.
/// Mã KT01… dùng chung giữa hai sheet.
/// </summary>
public class KtXlsx {

        // —— KL CHI TIẾT ——
        const int T = 1, H = 2, N3 = 3, N2 = 4, N0 = 5;
        const int TITLE = 6, G = 7, GN3 = 8, NOTE = 9;
        // —— TỔNG HỢP ——
        const int C = 10;
        const int CODE = 12, SUB = 13, GC = 14, BC = 15;

        internal static bool Update;

        static readonly string[] RM = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII", "XIII", "XIV", "XV", "XVI", "XVII", "XVIII", "XIX", "XX" };

        static XC V( object v, int s ) => Xlsx.V( v, s );
        static XC Fm( string f, double v, int s ) => Xlsx.Fm( f, v, s );
        static XC[] Fill( int n, int s ) => Xlsx.Fill( n, s );
        static XC[] Row( params object[] parts ) => Xlsx.Row( parts );
        /// <summary>
        /// Index 0 gives "I"; past the twentieth entry it falls back to the 1-based number, so
        /// index 20 gives "21".
        /// </summary>
        static string Roman( int i ) => i < RM.Length ? RM[ i ] : ( i + 1 ).ToString();
        /// <summary>
        /// Only boxed doubles count as numbers; any other value, including an integer type, becomes
        /// null.
        /// </summary>
        static double? Num( object o ) => o is double d ? d : null;
        // Tên từ thư viện (JSON UTF-8) có thể mang \U+XXXX (ESCAPER) → giải thành chữ thật.
        static string Str( object o ) {
            // The pattern matches a literal backslash, "U+" and four hex digits, so the text
            // "\U+0041" becomes the single character with code 0x41.
            return o == null ? "" : System.Text.RegularExpressions.Regex.Replace(
                o.ToString(), "\\\\U\\+([0-9A-Fa-f]{4})",
                m => ( (char)System.Convert.ToInt32( m.Groups[ 1 ].Value, 16 ) ).ToString() );
        }

        // ── đọc holt QTO ──
        internal class Line {
            public string Name;
            public double? D, R, C, K, Kl;
        }
        internal class Item {
            public string Storey, Title, Unit, Code;
            public double Order, Sum;
            public List<Line> Lines = new List<Line>();
        }

        /// <summary>
        /// Each raw entry must be a list of at least five elements (storey, order, title, unit,
        /// list of lines), and each line a list of at least six (name, D, R, C, K, Kl); shorter or
        /// non-list entries are skipped silently.
        /// </summary>
        internal static List<Item> Items( List<object> raw ) {
            var list = new List<Item>();
            foreach( var o in raw ) {
                if( !( o is List<object> m ) || m.Count < 5 ) continue;
                var it = new Item {
                    Storey = Str( m[ 0 ] ), Order = Num( m[ 1 ] ) ?? 0,
                    Title = Str( m[ 2 ] ), Unit = Str( m[ 3 ] ),
                };
                if( m[ 4 ] is List<object> ls )
                    foreach( var lo in ls ) {
                        if( !( lo is List<object> l ) || l.Count < 6 ) continue;
                        var ln = new Line {
                            Name = Str( l[ 0 ] ), D = Num( l[ 1 ] ), R = Num( l[ 2 ] ),
                            C = Num( l[ 3 ] ), K = Num( l[ 4 ] ), Kl = Num( l[ 5 ] ),
                        };
                        it.Lines.Add( ln );
                        // Sum is the cached total that Build later writes as the value of the SUM
                        // and SUMIF formulas.
                        it.Sum += Value( ln );
                    }
                // An item whose lines were all skipped, or which had none, is dropped, so every
                // item in the result has at least one line.
                if( it.Lines.Count > 0 ) list.Add( it );
            }
            return list;
        }

        /// <summary>
        /// A given Kl wins outright; otherwise the non-null factors are multiplied starting from 1,
        /// so a line with no numbers at all counts as 1. For D=2, C=3, K=4 this gives 24, matching
        /// the detail sheet's C×G.
        /// </summary>
        internal static double Value( Line l ) => l.Kl ?? ( new[] { l.D, l.R, l.C, l.K }
            .Where( v => v.HasValue ).Aggregate( 1d, ( a, v ) => a * v.Value ) );

        /// <summary>Single-unit items (cái/cửa/bộ) keep integers; everything else uses three decimals (QTO convention).</summary>
        static int NumStyle( string unit ) =>
            unit == "bộ" || unit == "cái" || unit == "cửa" ? N0 : N3;

        // ──────────────────────────────────────────────────────────────────
        internal static XSheet[] Build( List<Item> items, string scope, string grp, string name, XOld old ) {

            bool byDwg = grp != "";
            string gUp = byDwg ? grp : "TẦNG / KHU VỰC";

            // Mã KT: gộp cùng công việc + cùng đơn vị ở mọi tầng → mỗi dòng tổng hợp cộng về đúng ngăn chi tiết.
            var codes = new Dictionary<string, string>();
            int seq = 0;
            var uniq = new List<Item>();
            // Codes are handed out in Order-then-Title order, and the key is title plus unit, so
            // the same work in another unit gets its own code. Only the first item seen per key
            // enters uniq, which fixes the row order of the summary tables.
            foreach( var it in items.OrderBy( i => i.Order ).ThenBy( i => i.Title, StringComparer.CurrentCulture ) ) {
                string kd = it.Title + "|" + it.Unit;
                if( !codes.TryGetValue( kd, out string code ) ) {
                    // The "00" format pads to two digits only; the hundredth code becomes "KT100".
                    code = "KT" + ( ++seq ).ToString( "00" );
                    codes[ kd ] = code;
                    uniq.Add( it );
                }
                it.Code = code;
            }

            // Grouped by drawing, storeys keep their first-seen order; otherwise they are sorted
            // by name in the current culture.
            var storeys = byDwg ? items.Select( i => i.Storey ).Distinct().ToList()
                                : items.Select( i => i.Storey ).Distinct().OrderBy( s => s, StringComparer.CurrentCulture ).ToList();
            string meta = "Công trình: " + name + ( scope != "" ? " — " + scope : "" )
                        + " — xuất lúc " + DateTime.Now.ToString( "dd/MM/yyyy HH:mm" );

            // ── sheet 1: TÍNH CHI TIẾT (mọi công thức nằm ở đây) ──
            var det = new XSheet { Name = "KL chi tiết", Cols = new double[] { 7, 54, 8, 10, 10, 10, 12, 13, 7, 6, byDwg ? 34 : 10 }, Freeze = 4 };
            // Base comes from old for a sheet of the same name when old is given, otherwise 0.
            det.Base = old?.BaseFor( det.Name ) ?? 0;
            int r = det.Add( V( "", 6 ) );
            det.Merges.Add( "A" + r + ":K" + r );
            r = det.Add( V( meta, SUB ) );
            det.Merges.Add( "A" + r + ":K" + r );
            det.Add();   // hàng trống (frozen 4 dòng đầu)
            det.Add( new[] { "STT", "Tên công việc, diễn giải", "Hệ số / số CK", "Dài (m)", "Rộng (m)", "Cao (m)",
                "KL 1 CK", "Tổng KL", "Đơn vị", "Mã", byDwg ? "Bản vẽ" : "Tầng" }.Select( v => V( v, H ) ).ToArray() );

            for( int s = 0; s < storeys.Count; s++ ) {
                string st = storeys[ s ];
                // The group row's label spans B to K, leaving the Roman numeral alone in A.
                int rs = det.Add( Row( V( Roman( s ), GC ), V( gUp + ": " + st, G ), Fill( 9, G ) ) );
                det.Merges.Add( "B" + rs + ":K" + rs );

                var rows = items.Where( i => i.Storey == st ).OrderBy( i => i.Order ).ThenBy( i => i.Title, StringComparer.CurrentCulture ).ToList();
                for( int j = 0; j < rows.Count; j++ ) {
                    var it = rows[ j ];
                    int ns = NumStyle( it.Unit );   // single-unit items are integer counts
                    // first is the item's header row and its lines fill first+1 to last, so the
                    // header's SUM covers exactly this item's H cells. Two lines starting at row
                    // 10 give SUM(H11:H12).
                    int first = det.Next, g1 = first + 1, last = first + it.Lines.Count;
                    det.Add( Row(
                        V( j + 1, BC ),
                        V( it.Title.ToUpper( System.Globalization.CultureInfo.CurrentCulture ), G ), Fill( 5, G ),
                        Fm( "SUM(H" + g1 + ":H" + last + ")", it.Sum, GN3 ),
                        V( it.Unit, GC ), new XC { S = G }, new XC { S = G } ) );

                    foreach( var l in it.Lines ) {
                        int rr = det.Next;
                        bool dims = l.D.HasValue || l.R.HasValue || l.C.HasValue;
                        // Missing dimensions count as 1 only when at least one dimension exists;
                        // with none, the one-unit value is 1 and the count alone carries the
                        // quantity.
                        double kl = l.Kl ?? ( dims ? ( l.D ?? 1 ) * ( l.R ?? 1 ) * ( l.C ?? 1 ) : 1 );
                        // When Kl is given it already is the full quantity, so the count is forced
                        // to 1 and the K factor is ignored, keeping C×G equal to Value.
                        double qty = l.Kl.HasValue ? 1 : ( l.K ?? 1 );
                        det.Add(
                            V( null, C ),
                            V( l.Name, T ),
                            V( qty, Math.Abs( qty - Math.Round( qty ) ) < 1e-9 ? N0 : N2 ),
                            V( l.D, N3 ), V( l.R, N3 ), V( l.C, N3 ),
                            ( !l.Kl.HasValue && dims ) ? Fm( "PRODUCT(D" + rr + ":F" + rr + ")", kl, N3 ) : V( kl, N3 ),
                            Fm( "C" + rr + "*G" + rr, qty * kl, ns ),
                            V( it.Unit, C ),
                            V( it.Code, CODE ),
                            V( st, CODE )
                        );
                    }
                    // Column A is merged over the header and all line rows, so the item number
                    // shows once per item.
                    det.Merges.Add( "A" + first + ":A" + last );
                }
            }
            det.Add();
            det.Add( V( "", NOTE ) );
            det.Add( V( "Cột \"Mã\" (KT01, KT02…) và \"" + ( byDwg ? "Bản vẽ" : "Tầng" ) + "\" dùng cho công thức ở sheet Tổng hợp. Mã ID tường (TG01…) trùng với nhãn ID trên bản vẽ (layer KT-KL-ID).", NOTE ) );

            // ── sheet 2: TỔNG HỢP (tham chiếu KL chi tiết + ghi chú tầng) ──
            var sum = new XSheet { Name = "Tổng hợp", Cols = new double[] { 7, 58, 9, 14, 34 }, Freeze = 4 };
            sum.Base = old?.BaseFor( sum.Name ) ?? 0;
            // C→K tham chiếu sheet chi tiết
            Func<string, string> KR = c => "'KL chi tiết'!" + c + det.First + ":" + c + det.Last;

            r = sum.Add( V( "", 6 ) );
            sum.Merges.Add( "A" + r + ":E" + r );
            r = sum.Add( V( meta, SUB ) );
            sum.Merges.Add( "A" + r + ":E" + r );
            sum.Add();
            sum.Add( new[] { "STT", "Nội dung công việc", "Đơn vị", "Khối lượng", "Ghi chú" }.Select( v => V( v, H ) ).ToArray() );

            // Group items by code (KL columns across the detail sheet are summed into total rows).
            void table( string head, List<Item> list, string storey ) {
                if( head != null ) {
                    int rh = sum.Add( Row( V( head, G ), Fill( 4, G ) ) );
                    sum.Merges.Add( "A" + rh + ":E" + rh );
                }
                int i = 0;
                foreach( var it in list ) {
                    // The cached total repeats the formula's logic in C#, summing the item Sums
                    // with the same code, and also the same storey for a per-storey table.
                    double total = storey == null
                        ? items.Where( x => x.Code == it.Code ).Sum( x => x.Sum )
                        : items.Where( x => x.Code == it.Code && x.Storey == storey ).Sum( x => x.Sum );
                    // Double quotes inside a storey name are doubled because the name sits inside
                    // an Excel string literal; codes are not escaped.
                    string f = storey == null
                        ? "SUMIF(" + KR( "J" ) + ",\"" + it.Code + "\"," + KR( "H" ) + ")"
                        : "SUMIFS(" + KR( "H" ) + "," + KR( "J" ) + ",\"" + it.Code + "\"," + KR( "K" ) + ",\""
                          + storey.Replace( "\"", "\"\"" ) + "\")";
                    // Only the whole-building table gets a note: the single storey's name when
                    // there is one, otherwise a "sum of storeys" or "sum of drawings" label.
                    string note = storey == null
                        ? ( storeys.Count == 1 ? storeys[ 0 ]
                            : ( byDwg ? "Cộng các bản vẽ" : "Cộng các tầng / khu vực" ) )
                        : "";
                    sum.Add(
                        V( ++i, N0 ), V( it.Title, T ), V( it.Unit, C ),
                        Fm( f, total, NumStyle( it.Unit ) ),
                        V( note, T ) );
                }
            }

            if( storeys.Count > 1 ) {
                // tổng từng tầng trước; tầng nào không có gì thì bỏ cho đỡ rối
                for( int s = 0; s < storeys.Count; s++ ) {
                    string st = storeys[ s ];
                    // A storey's table lists only codes that occur on that storey, in uniq order,
                    // so empty rows are left out.
                    var g = uniq.Where( c => items.Any( i => i.Code == c.Code && i.Storey == st ) ).ToList();
                    table( Roman( s ) + ". " + gUp + ": " + st, g, st );
                }
                // The whole-building heading takes the numeral after the last storey, so with
                // three storeys it is "IV".
                table( Roman( storeys.Count ) + ". TOÀN NHÀ", uniq, null );
            } else {
                table( null, uniq, null );   // toàn nhà chỉ có một vùng thì khỏi chia chương
            }

            sum.Add();
            sum.Add( V( "", NOTE ) );

            // The summary sheet comes first in the returned array and the detail sheet second.
            return new[] { sum, det };
        }
}
