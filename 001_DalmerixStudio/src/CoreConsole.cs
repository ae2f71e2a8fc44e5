/*
 * Runs drawings without a window, the way a console build of a CAD program does. Parse turns the
 * arguments into an Options object, and Run drives everything else. Script lines and /c commands
 * are expanded once, before any drawing opens: ;@ directives and ${…} parameters are resolved, and
 * the result is cut into a token list with a parallel list of "file:line" labels. Each drawing
 * then gets its own Ctx. RunTokens feeds it the tokens, handling save, export and script commands
 * itself and sending the rest to the edit controller. With /j, /timeout or /csv, each drawing runs
 * in a child process whose JSON result the parent reads back and merges into the reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Dalmerix.Studio
{
// ════════════════════════════════════════════════════════════════════════════
//  CHẾ ĐỘ CHẠY NGẦM ("AutoCAD Core Console" của Lorlefen — lệnh dcadcore).
//
//  Mở bản vẽ không cần hiện cửa sổ, chạy lệnh lấy từ kịch bản (.scr kiểu
//  AutoCAD), lưu, xuất PDF / DXF, nạp LISP. Dùng lõi xử lý lệnh chuỗi
//  (FileOps6.ScriptTokens + FileOps6.SubmitScriptToken); chế độ này tự làm
//  các lệnh cấp cao (lưu / xuất / nạp / thôi) và đưa mọi lần gõ còn lại
//  vào SubmitScriptToken, y như gõ vào dòng lệnh: lệnh gõ tắt AutoCAD
//  (-LAYER…) và lệnh thường đều chạy; lệnh chỉ có hộp thoại (FURN, HATCH…)
//  bị bỏ qua có ghi chú.
// ════════════════════════════════════════════════════════════════════════════
public static class CoreConsole
{
    /// <summary>
    /// Every number that is parsed or printed goes through the invariant culture, so the decimal
    /// point is always '.' whatever the machine locale. For example, "/timeout 2.5" parses, and 0.5
    /// seconds is printed as "0.5".
    /// </summary>
    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Printed by Execute after any parse error. Names in Flags that have no switch case ("?", "h",
    /// "help") reach the default branch, and Execute then shows this text with exit code 0.
    /// </summary>
    public const string Help =
"Lorlefen chạy ngầm (như AutoCAD Core Console) — mở bản vẽ không mở cửa sổ, chạy lệnh, lưu, thoát.\n" +
"\n" +
"  dcadcore /i <bản vẽ | thư mục | mẫu *.dwg> [/i …] | /new <bản_vẽ_mới.dwg> [/s kịch_bản.scr] [/lsp tệp.lsp] [/c \"lệnh …\"]\n" +
"           [/save] [/saveas 2018|2013|2010|2007|2004|2000|DXF] [/pdf [A|T|L|E]] [/dxf]\n" +
"           [/o thư_mục_ra] [/r] [/log nhật_ký.txt] [/force] [/acad] [/q]\n" +
"  (Windows: dcadcore.exe hoặc Dalmerix.Studio.exe --core …; macOS / Linux: dcadcore — cài vào PATH: <Lorlefen>/dcadcore --install; nhận cả -i, -s…)\n" +
"\n" +
"  /i      bản vẽ DWG / DXF; thư mục = mọi .dwg / .dxf trong đó (/r: cả thư mục con)\n" +
"  /new    tạo bản vẽ TRỐNG mới (như NEW: mm, kiểu chữ DALMERIX) rồi chạy kịch bản trên nó; tệp đã có → lỗi (/force: ghi đè)\n" +
"  /s      kịch bản .scr như AutoCAD: dấu cách / xuống dòng = Enter, \"…\" giữ dấu cách, ; chú thích, ^C thôi lệnh,\n" +
"          (biểu thức LISP) chạy bằng bộ AutoLISP của Lorlefen (lúc lệnh đang hỏi: kết quả đưa vào lời nhắc)\n" +
"  /lsp    nạp tệp AutoLISP trước kịch bản (lệnh C:TÊN gõ được trong kịch bản; S::STARTUP chạy)\n" +
"  /c      lệnh gõ thẳng (một dòng kịch bản), lặp được: /c \"-LAYER M MOI \" \" /c QSAVE\n" +
"  /save   lưu sau kịch bản nếu bản vẽ đã sửa (bản cũ → .bak)    /saveas  lưu bản sao phiên bản khác\n" +
"  /pdf    xuất PDF: A tự chọn (tờ ghép Dalmerix → Layout → toàn bộ), T tờ ghép, L Layout, E toàn bộ (A3 vừa khổ)\n" +
"  /dxf    xuất DXF 2018      /o  ghi kết quả vào thư mục này (không đụng tệp gốc)\n" +
"  /log    ghi nhật ký đủ vào tệp      /q  chỉ in lỗi + tổng kết      /acad  tên tắt kiểu AutoCAD (acad.pgp)\n" +
"  /j n    chạy n bản vẽ cùng lúc (mỗi bản vẽ một tiến trình con)     /timeout s  quá s giây → dừng bản vẽ đó, chạy tiếp bản khác\n" +
"  /mau    liệt kê kịch bản mẫu đi kèm Lorlefen (tham số + mặc định) — /s, /csv chỉ gõ tên thì tìm trong thư mục mẫu\n" +
"  /csv B  dựng HÀNG LOẠT: mỗi dòng bảng B (cột TEP / FILE = tệp .dwg mới, cột khác = tham số) chạy kịch bản mẫu /s trên bản vẽ mới; /j song song\n" +
"  /open   (với /csv) mỗi dòng bảng = bản vẽ CÓ SẴN (đường dẫn tính từ thư mục bảng) — chạy kịch bản với tham số của dòng trên nó (cập nhật khung tên, số tờ…);\n" +
"          lưu bằng QSAVE trong kịch bản hoặc /save; /o ghi bản sửa sang thư mục khác\n" +
"  /csvout F  bảng kết quả cho Excel (UTF-8, dấu ;): tệp, đạt, lỗi, cảnh báo, giây, số đối tượng trước / sau, Layout, tệp ra, thông báo (+ cột tham số khi /csv)\n" +
"  /kl F   BÓC KHỐI LƯỢNG mỗi bản vẽ sau kịch bản (-KHOILUONG: kiến trúc như THKL + kết cấu như -XKL, mã định mức) → F chi tiết (mỗi bản vẽ / tầng /\n" +
"          hạng mục một dòng) + F_tonghop.csv (cộng mọi bản vẽ theo hạng mục); dùng với /i thư mục, /csv, /j.\n" +
"          F .xlsx → MỘT tệp Excel: Tổng hợp (công thức SUMPRODUCT theo Chi tiết — sửa Chi tiết là tổng đổi theo) + Chi tiết\n" +
"  /klso G  (với /kl) SO VỚI LẦN BÓC TRƯỚC — G = bảng /kl cũ (.csv / .xlsx, chi tiết hoặc _tonghop; được trùng F: đọc trước khi ghi đè):\n" +
"          KL_CU / KL_MOI / CHENH / % theo hạng mục và theo bản vẽ · tầng; ĐỔI / MỚI / BỎ (Excel tô vàng / xanh / đỏ)\n" +
"          → F_sosanh.csv + F_sosanh_chitiet.csv, hoặc thêm trang So sánh / So sánh chi tiết trong F .xlsx\n" +
"  /dfile F  tham số từ tệp F (mỗi dòng TÊN=GIÁ_TRỊ; # chú thích) — /d thắng\n" +
"  ;@LAP BIẾN TỪ ĐẾN [BƯỚC] … ;@HET  lặp các dòng giữa (BIẾN dùng như tham số); ;@NEU biểu_thức … ;@HET  giữ khối khi ≠ 0 (dòng chú thích: AutoCAD bỏ qua)\n" +
"  /d T=V  tham số kịch bản: ${T} trong kịch bản / /c thay bằng V (${T:-mặc định} khi không truyền); LISP: (getenv \"T\"); lặp được;\n" +
"          ${= biểu thức} tính số: ${= RONG/2}, ${= (DAI-220)*0.5}, sqrt / sin / cos… như CAL\n" +
"  /png    ảnh xem nhanh phần Mô hình (tên.png) sau kịch bản\n" +
"  /dry    chạy KHÔ: in các lần gõ sau khi thay tham số / mở rộng khối (kèm tệp:dòng), báo thiếu tham số — không mở / tạo bản vẽ\n" +
"  ;@NEUBV biểu_thức … [;@KHAC …] ;@HET  xét LÚC CHẠY theo bản vẽ; ${@ biểu_thức} giá trị lúc chạy; ;@DATBV TÊN biểu_thức  gán lúc chạy —\n" +
"          hàm: DEM(\"lớp\") DEMLOAI(\"LINE,TEXT\") DEMBLOCK(\"tên\") LOP(\"tên\") LAYOUT(\"tên\") BLOCK(\"tên\") SOLAYOUT() BIEN(\"LTSCALE\") TEP(\"tệp\") TENBV() DADOI() LOI()\n" +
"          (mẫu * ? và a,b như AutoCAD).  ;@NEU … ;@KHAC … ;@HET cũng có nhánh khác\n" +
"  ;@DAT TÊN biểu_thức | \"chữ\"  gán biến giữa kịch bản (cộng dồn trong ;@LAP được)   ;@IN chữ ${…}  in ra lúc chạy   ;@LOI chữ  dừng: báo lỗi (kiểm tham số)\n" +
"  /stoponerror  lỗi đầu tiên → thôi kịch bản của bản vẽ đó (không chạy tiếp các lệnh sau)\n" +
"  /json   báo cáo kết quả dạng JSON (mỗi bản vẽ: ok, lỗi, cảnh báo, giây, tệp ra, các dòng lỗi) — cho công cụ khác đọc\n" +
"  /force  lưu cả khi mất đối tượng Lorlefen không ghi lại được (đối tượng lạ / proxy)\n" +
"\n" +
"Lệnh trong kịch bản do chế độ này làm: QSAVE, SAVEAS [phiên bản|DXF] [tệp], EXPORTPDF [A|T|L|E] [tệp.pdf],\n" +
"DXFOUT [tệp], APPLOAD <tệp.lsp>, QUIT / CLOSE [Y] (thôi bản vẽ, không lưu), SCRIPT <tệp.scr> (kịch bản con),\n" +
"CTAB <tên Layout | Model> / PSPACE / MSPACE (vẽ trên Layout / Mô hình), ETRANSMIT [tệp.zip], ^C (thôi lệnh đang chạy). Lệnh khác: như gõ ở dòng lệnh Lorlefen\n" +
"(bản dòng lệnh -LAYER, -PURGE…; lệnh chỉ có hộp thoại bị bỏ qua và tính là lỗi). PLOT / -PLOT: dùng EXPORTPDF.\n" +
"Mã thoát: 0 mọi bản vẽ đạt, 1 có bản vẽ lỗi, 2 tham số sai. Chế độ xem (chưa kích hoạt): đọc, đo, xuất PDF được; sửa / lưu bị chặn.";

    // dấu trong dãy lệnh: EchoMark = ;@IN của kịch bản; RtMark = lệnh xét lúc chạy
    const char RtMark = '\x2', EchoMark = '\x1';
    // trong ${@…} lúc chạy: dấu cách và dấu " được thay tạm
    const char RtSpace = '\x3', RtQMark = '\x4';
    /// <summary>
    /// OptName treats an argument as a switch only when its name is in this list. Any other
    /// argument starting with '/' or '-' falls through to the input list, as if it were a drawing
    /// path.
    /// </summary>
    static readonly string[] Flags = ["i", "new", "dry", "open", "csvout", "kl", "klso", "json", "d", "png", "dfile", "csv", "mau",
        "stoponerror", "j", "timeout", "child",
        "s", "c", "l", "lsp", "o", "out", "save", "saveas", "pdf", "dxf", "log", "r", "force", "q", "acad",
        "isolate", "?", "h", "help"];

    /// <summary>
    /// Matches ${NAME} and ${NAME:-default}. Group 1 is the name, group 2 succeeds only when ":-"
    /// is present, and group 3 is the default text, which may be empty. Example: "${W:-5000}" gives
    /// W and "5000".
    /// </summary>
    static readonly Regex DefRe = new Regex(@"\$\{([A-Za-z_][A-Za-z0-9_]*)(:-([^}]*))?\}");
    /// <summary>
    /// Matches ${= expr}, and group 1 is everything up to the first '}'. An expression therefore
    /// cannot contain '}' itself.
    /// </summary>
    static readonly Regex ExprRe = new Regex(@"\$\{=([^}]*)\}");
    /// <summary>
    /// Matches an identifier that is not followed by '(', so function names such as sqrt( are left
    /// alone while parameter names get replaced. Example: "(DAI-220)*0.5" with DAI=5000 becomes
    /// "((5000)-220)*0.5" once the caller wraps the value in parentheses.
    /// </summary>
    static readonly Regex IdRe = new Regex(@"\b[A-Za-z_][A-Za-z0-9_]*\b(?!\s*\()");
    /// <summary>
    /// Matches a runtime expression ${@ …}. Group 1 is its body, which RtProtect encodes during
    /// expansion and RtDecode restores at run time.
    /// </summary>
    static readonly Regex RtRe = new Regex(@"\$\{@([^}]*)\}");
    /// <summary>
    /// Matches a call with no argument or one quoted argument, in double or single quotes. Group 2
    /// holds the double-quoted text and group 3 the single-quoted text. Example: DEM("TUONG") gives
    /// DEM and TUONG. A call with an unquoted or second argument does not match and stays as plain
    /// text.
    /// </summary>
    static readonly Regex RtFn = new Regex(@"\b([A-Za-z_][A-Za-z0-9_]*)\s*\(\s*(?:""([^""]*)""|'([^']*)')?\s*\)");

    /// <summary>
    /// Holds the parsed command line for one Run. RunChildren rebuilds child arguments from these
    /// fields, so a new option that affects per-drawing work must also be forwarded there, or
    /// children will not see it.
    /// </summary>
    public sealed class Options
    {
        public string Script;                        // /s
        public readonly List<string> Inputs = [];    // /i
        public readonly List<string> NewFiles = [];  // /new = /i + trống trước khi chạy
        public readonly List<string> Commands = [];  // /c (lặp được)
        public readonly List<string> Lisp = [];      // /lsp (lặp được)
        public string OutDir;                        // /o
        public bool SaveAtEnd;                       // /save
        public bool Dxf;                             // /dxf
        public string SaveAsVer, PdfMode;            // /saveas, /pdf
        public string Log;                           // /log
        public bool Recursive;                       // /r
        public bool Force;                           // /force
        public bool Quiet;                           // /q
        public bool AcadAliases;                     // /acad
        public string Json;                          // /json
        public bool StopOnError;                     // /stoponerror
        public double Timeout;                       // /timeout (giây / bản vẽ)
        public bool Child;                           // tiến trình con ( /json )
        public bool Png;                             // /png: ảnh xem nhanh phần Mô hình sau kịch bản
        public string Csv, Kl;                       // /csv · /kl
        public string KlSo;                          // /klso: bảng khối lượng lần trước để so
        public string CsvOut;                        // /csvout: bảng CSV kết quả cho Excel
        public bool ListTemplates;                   // /mau: liệt kê kịch bản mẫu
        public bool CsvFromTemplates;                // /csv F tìm thấy trong kịch bản mẫu
        public bool Dry;                             // /dry: chỉ in lệnh, không mở bản vẽ
        public bool CsvOpen;                         // /open: bảng = bản vẽ có sẵn (sửa)
        /// <summary>
        /// Parse accepts only 1–64. Any value above 1, or any /timeout, makes Run start child
        /// processes instead of running drawings in-process.
        /// </summary>
        public int Jobs = 1;                         // /j
        /// <summary>
        /// Case-insensitive. It is filled by /d first; /dfile then adds only keys not yet present,
        /// so /d wins whatever the argument order. In /csv mode each row copies this and overrides
        /// it with its own non-empty cells.
        /// </summary>
        public readonly Dictionary<string, string> Defs = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> DFiles = [];
        /// <summary>
        /// When null, Run leaves the global license state as it is instead of installing a platform
        /// and turning enforcement on.
        /// </summary>
        public LorlefenLic.IPlatform License;            // bản quyền — null: không áp (test)
    }

    /// <summary>
    /// Returns the lower-case switch name for "/x", "-x" or "--x", because TrimStart drops every
    /// leading slash and dash. It returns null for anything shorter than two characters or not in
    /// Flags, so "/" alone or "/foo" is treated as a path.
    /// </summary>
    static string OptName(string a)
    {
        if (string.IsNullOrEmpty(a) || a.Length < 2 || (a[0] != '/' && a[0] != '-')) return null;
        string name = a.TrimStart('/', '-').ToLowerInvariant();
        return Flags.Contains(name) ? name : null;
    }

    /// <summary>Phân tích tham số. Trả null kèm lý do.</summary>
    public static Options Parse(IList<string> a, out string err)
    {
        // Arguments are scanned left to right. Later values of single-valued switches overwrite
        // earlier ones, while /i, /c, /lsp, /d and /dfile accumulate.
        var o = new Options();
        err = null;
        for (int i = 0; i < a.Count; i++)
        {
            string name = OptName(a[i]);
            // Advances the shared loop index, so a switch consumes its value. It returns null at
            // the end of the list, which every required-value case turns into an error.
            string next() => i + 1 < a.Count ? a[++i] : null;
            if (name == null) { o.Inputs.Add(a[i]); continue; }          // đối số không có cờ = bản vẽ
            switch (name)
            {
                case "isolate": break;                                   // thẻ nội bộ, bỏ qua
                case "i":
                    var v = next(); if (v == null) { err = "/i cần đường dẫn bản vẽ"; return null; }
                    o.Inputs.Add(v);
                    break;
                case "new":
                    var nf = next(); if (nf == null) { err = "/new cần đường dẫn bản vẽ mới (.dwg)"; return null; }
                    // A missing .dwg extension is added. The file also goes into Inputs, so once
                    // Run has created it empty, Expand finds it and it is opened like any /i
                    // drawing.
                    if (!nf.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) nf += ".dwg";
                    o.NewFiles.Add(nf); o.Inputs.Add(nf);
                    break;
                case "s":
                    o.Script = next(); if (o.Script == null) { err = "/s cần tệp kịch bản .scr"; return null; }
                    break;
                case "c":
                    var c = next(); if (c == null) { err = "/c cần chuỗi lệnh"; return null; }
                    o.Commands.Add(c);
                    break;
                // The value is always consumed, but it is kept only when it ends in .lsp. Anything
                // else is dropped without an error.
                case "l":                                                // tương thích phiên bản cũ (= /lsp)
                    var lo = next();
                    if (lo != null && lo.EndsWith(".lsp", StringComparison.OrdinalIgnoreCase)) o.Lisp.Add(lo);
                    break;
                case "lsp":
                    var lisp = next(); if (lisp == null) { err = "/lsp cần tệp .lsp"; return null; }
                    o.Lisp.Add(lisp);
                    break;
                case "out": case "o":
                    o.OutDir = next(); if (o.OutDir == null) { err = "/o cần thư mục"; return null; }
                    break;
                case "save": o.SaveAtEnd = true; break;
                case "saveas":
                    // ParseVer(null) returns null and IsDxfWord(null) returns false, so a missing
                    // value gets the same message as a bad one.
                    o.SaveAsVer = next(); if (ParseVer(o.SaveAsVer) == null && !IsDxfWord(o.SaveAsVer))
                    { err = "/saveas cần phiên bản: 2018 / 2013 / 2010 / 2007 / 2004 / 2000 / DXF"; return null; }
                    break;
                case "pdf":
                    // The mode value is optional. The next argument is consumed only when it is
                    // exactly one of the letters A, T, L or E, in either case. Example: "/pdf
                    // /save" keeps mode A and then parses /save normally.
                    o.PdfMode = "A";
                    if (i + 1 < a.Count && a[i + 1].Length == 1 && "ATLEatle".IndexOf(a[i + 1][0]) >= 0)
                        o.PdfMode = a[++i].ToUpperInvariant();
                    break;
                case "dxf": o.Dxf = true; break;
                case "stoponerror": o.StopOnError = true; break;
                case "png":        o.Png = true; break;
                case "dry":         o.Dry = true; break;
                case "open":        o.CsvOpen = true; break;
                case "kl":          o.Kl = next();      if (o.Kl == null) { err = "/kl cần tệp .csv hoặc .xlsx (bảng khối lượng)"; return null; } break;
                case "klso":        o.KlSo = next();    if (o.KlSo == null) { err = "/klso cần bảng khối lượng lần trước (.csv / .xlsx)"; return null; } break;
                case "csvout":      o.CsvOut = next();  if (o.CsvOut == null) { err = "/csvout cần tệp .csv"; return null; } break;
                case "dfile": { string fn = next(); if (fn == null) { err = "/dfile cần tệp tham số"; return null; } o.DFiles.Add(fn); break; }
                case "mau":         o.ListTemplates = true; break;
                case "csv":         o.Csv = next();     if (o.Csv == null) { err = "/csv cần tệp bảng .csv"; return null; } break;
                case "d":
                {
                    string kv = next();
                    // The key is the text before the first '=', and the value is everything after
                    // it, unchanged: it may be empty or contain further '='. "/d X=a=b" stores X →
                    // "a=b". An eq of 0 or -1 rejects an empty name or a missing '='.
                    int eq = kv == null ? -1 : kv.IndexOf('=');
                    if (eq <= 0) { err = "/d cần TÊN=GIÁ_TRỊ (vd /d RONG=5000)"; return null; }
                    string key = kv[..eq].Trim();
                    if (!Regex.IsMatch(key, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                    { err = "/d: tên tham số chỉ gồm chữ không dấu, số, _ (" + key + ")"; return null; }
                    o.Defs[key] = kv[(eq + 1)..];
                    break;
                }
                case "child": o.Child = true; break;
                case "j":
                {
                    string v2 = next();
                    if (v2 == null || !int.TryParse(v2, out int j) || j < 1 || j > 64) { err = "/j cần số tiến trình 1–64"; return null; }
                    o.Jobs = j; break;
                }
                case "timeout":
                {
                    string v2 = next();
                    // Because of the invariant culture and NumberStyles.Float, a comma decimal
                    // such as "1,5" fails to parse and is rejected with the error.
                    if (v2 == null || !double.TryParse(v2, System.Globalization.NumberStyles.Float, CI, out double s) || s <= 0) { err = "/timeout cần số giây > 0"; return null; }
                    o.Timeout = s; break;
                }
                case "json": o.Json = next(); if (o.Json == null) { err = "/json cần tệp"; return null; } break;
                case "log": o.Log = next(); if (o.Log == null) { err = "/log cần tệp"; return null; } break;
                case "r": o.Recursive = true; break;
                case "force": o.Force = true; break;
                case "q": o.Quiet = true; break;
                case "acad": o.AcadAliases = true; break;
                // The "?" marker tells Execute this was a help request and not a real error.
                default: err = "?"; return null;
            }
        }
        // /dfile files are read after all switches, so /d always wins. Across and within files,
        // the first value seen for a name is kept. A BOM is stripped, and lines starting with # or
        // ; are skipped. Any other line without a valid NAME= fails with the file name and line
        // number.
        foreach (string df in o.DFiles)
        {
            if (!File.Exists(df)) { err = "/dfile: không thấy " + df; return null; }
            int fln = 0;
            foreach (string ln in File.ReadAllLines(df))
            {
                fln++;
                string t = ln.Trim().TrimStart('\uFEFF');
                if (t.Length == 0 || t.StartsWith("#") || t.StartsWith(";")) continue;
                int eq = t.IndexOf('=');
                string k = eq > 0 ? t[..eq].Trim() : "";
                if (!Regex.IsMatch(k, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                { err = "/dfile " + Path.GetFileName(df) + " dòng " + fln + ": cần TÊN=GIÁ_TRỊ"; return null; }
                // Unlike /d, the value from a file is trimmed. "W = 5000 " stores "5000".
                if (!o.Defs.ContainsKey(k)) o.Defs[k] = t[(eq + 1)..].Trim();
            }
        }
        // ── mẫu dựng sẵn: /s, /csv chỉ gõ tên thì tìm trong thư mục mẫu đi kèm Lorlefen ──
        if (o.ListTemplates) return o;
        // A bare name such as "nha" can refer to a bundled template. FindTemplate returns the path
        // unchanged if no template matches, so a later File.Exists check still reports the missing
        // script.
        if (o.Script != null) o.Script = FindTemplate(o.Script, ".scr");
        // CsvFromTemplates is true only when the lookup changed the path, meaning the table came
        // from the template folder. RunCsv then writes the new drawings to the current directory
        // rather than beside the table.
        if (o.Csv != null) { string csvRaw = o.Csv; o.Csv = FindTemplate(o.Csv, ".csv"); o.CsvFromTemplates = !string.Equals(csvRaw, o.Csv, StringComparison.Ordinal); }
        if (o.KlSo != null && o.Kl == null) { err = "/klso dùng với /kl (so khối lượng lần này với bảng lần trước)"; return null; }
        if (o.CsvOpen && o.Csv == null) { err = "/open dùng với /csv (mỗi dòng bảng = một bản vẽ CÓ SẴN để sửa)"; return null; }
        if (o.Csv != null && o.Script == null && o.Commands.Count == 0) { err = "/csv cần kịch bản mẫu (/s tệp.scr hoặc /c)"; return null; }
        if (o.Inputs.Count == 0 && o.Csv == null) { err = "Chưa có bản vẽ (/i <tệp.dwg | thư mục | mẫu *.dwg> hoặc /new <bản_vẽ_mới.dwg> hoặc /csv <bảng.csv>)"; return null; }
        // When no action is requested, one empty command is added. That is a single Enter, so each
        // drawing is opened, reported and closed.
        if (o.Script == null && o.Commands.Count == 0 && o.Lisp.Count == 0 && !o.SaveAtEnd && o.SaveAsVer == null && o.PdfMode == null && !o.Dxf)
            o.Commands.Add("");   // không có hành động: chỉ mở bản vẽ rồi thoát
        return o;     // bản quyền kiểm khi chạy (Run)
    }

    /// <summary>
    /// Chạy ngầm. Nhận danh sách tham số <paramref name="args"/>; trả mã thoát.
    /// <paramref name="output"/> nhận nhật ký; tham số sai → in lỗi + hướng dẫn.
    /// </summary>
    public static int Execute(IList<string> args, TextWriter output, LorlefenLic.IPlatform license)
    {
        // An err of "?" means a help request, which exits with 0 after printing Help. Every other
        // parse error is printed first and exits with 2.
        var o = Parse(args, out string err);
        if (o == null)
        {
            if (err != "?") output.WriteLine("LỖI: " + err);
            output.WriteLine();
            output.WriteLine(Help);
            return err == "?" ? 0 : 2;
        }
        o.License = license;
        // The per-drawing results go unused here. Callers that need them call Run directly.
        return Run(o, output, out var results);
    }

    // ── mẫu dựng sẵn: MauBanVe/KichBan cạnh Lorlefen (.scr + bảng .csv) ──
    public static string TemplateDir()
    {
        // The application base directory is tried first, then the folder of the running
        // executable. The first one that contains MauBanVe/KichBan wins, and null means no
        // template folder exists.
        foreach (string b in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(Environment.ProcessPath ?? "") })
        {
            if (string.IsNullOrEmpty(b)) continue;
            string d = Path.Combine(b, "MauBanVe", "KichBan");
            if (Directory.Exists(d))
                return d;
        }
        return null;
    }

    /// <summary>Tên không có thư mục tìm trong thư mục mẫu (gõ thêm đuôi nếu thiếu).</summary>
    public static string FindTemplate(string path, string ext)
    {
        // An existing path, or an empty one, is returned unchanged. Only a bare file name with no
        // directory part is looked up in the template folder.
        if (string.IsNullOrEmpty(path) || File.Exists(path))
            return path;
        string dir = TemplateDir();
        if (dir == null || !string.IsNullOrEmpty(Path.GetDirectoryName(path)))
            return path;
        string name = Path.GetFileName(path);
        // The default extension is added only when the name has none. "nha" becomes "nha.scr",
        // while "nha.txt" is looked up as it is.
        if (Path.GetExtension(name).Length == 0)
            name += ext;
        string full = Path.Combine(dir, name);
        return File.Exists(full) ? full : path;
    }

    static void ListTemplates(TextWriter output)
    {
        string dir = TemplateDir();
        if (dir == null)
        {
            output.WriteLine("Không thấy thư mục kịch bản mẫu (MauBanVe/KichBan cạnh Lorlefen).");
            return;
        }
        output.WriteLine("Kịch bản mẫu đi kèm Lorlefen — " + dir);
        // Both .scr scripts and .csv tables are listed, sorted case-insensitively by full path.
        foreach (string f in Directory.GetFiles(dir).Where(x => x.EndsWith(".scr", StringComparison.OrdinalIgnoreCase)
            || x.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            var lines = ReadLines(f);
            output.WriteLine();
            if (f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                // For a table, the count is the non-blank lines minus the header, never below
                // zero, followed by the header line as written.
                output.WriteLine("  " + Path.GetFileName(f) + " — bảng dựng hàng loạt: "
                    + Math.Max(0, lines.Count(l => l.Trim().Length > 0) - 1) + " dòng, cột "
                    + (lines.Count > 0 ? lines[0] : ""));
                continue;
            }
            // The description is the first comment line that is not a ;@ directive. When there is
            // none, an empty description is printed.
            string note = lines.FirstOrDefault(l => l.TrimStart().StartsWith(";") && !l.TrimStart().StartsWith(";@"));
            output.WriteLine("  " + Path.GetFileName(f) + " — " + (note ?? "").Trim().TrimStart(';').Trim());
            var defs = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var need = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // For each name, the first ${X:-…} default found is shown. A name used only as ${X}
            // counts as required.
            foreach (string l in lines)                                      // ${X:-mặc định}: có mặc định; ${X}: bắt buộc
                foreach (Match m in DefRe.Matches(l ?? ""))
                    if (m.Groups[2].Success) { if (!defs.ContainsKey(m.Groups[1].Value)) defs[m.Groups[1].Value] = m.Groups[3].Value; }
                    else need.Add(m.Groups[1].Value);
            need.RemoveWhere(defs.ContainsKey);
            var looped = new HashSet<string>(from p in (from l in lines select (l ?? "").Trim()).Where(l => l.StartsWith(";@LAP", StringComparison.OrdinalIgnoreCase))
                                                        .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                                                        .Where(p => p.Length > 1) select p[1], StringComparer.OrdinalIgnoreCase);
            need.RemoveWhere(looped.Contains);                               // biến lặp ;@LAP không cần nhập
            // A name that the script itself assigns with ;@DAT is also dropped from the required
            // list. Such names come from DefRe, so they contain only identifier characters and
            // match literally in the pattern.
            need.RemoveWhere(n => lines.Any(l => System.Text.RegularExpressions.Regex.IsMatch((l ?? "").Trim(), "^;@DAT\\s+" + n + "\\b", RegexOptions.IgnoreCase)));
            if (defs.Count > 0) output.WriteLine("      tham số (mặc định): " + string.Join("  ", defs.Select(kv => kv.Key + "=" + kv.Value)));
            if (need.Count > 0) output.WriteLine("      tham số bắt buộc: " + string.Join(", ", need));
        }
        output.WriteLine();
        output.WriteLine("Dùng: dcadcore /new nha.dwg /s <mẫu.scr> /d TÊN=GIÁ_TRỊ …   |   dcadcore /csv <bảng.csv> /s <mẫu.scr> /j 4");
    }

    /// <summary>Mở rộng các tệp/thư mục/mẫu thành danh sách tệp + thư mục gốc (khi /r) để giữ cây con khi /o.</summary>
    public static List<KeyValuePair<string, string>> Expand(Options o, Action<string> warn)
    {
        // Each entry pairs a full path with a root. The root is the folder for folder or pattern
        // inputs, so RunOne and RunChildren can rebuild the same subfolders under /o; a single
        // file gets null and lands directly in /o.
        var files = new List<KeyValuePair<string, string>>();    // (tệp, thư mục gốc hoặc null)
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Duplicates are dropped by case-insensitive full path, and the first occurrence keeps its
        // root. Inputs keep their order, and files found in a folder are sorted by name.
        void add(string f, string root)
        {
            string key = Path.GetFullPath(f);
            if (seen.Add(key)) files.Add(new KeyValuePair<string, string>(key, root));
        }
        // /r applies to both folder inputs and wildcard patterns.
        var opt = o.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        foreach (string raw in o.Inputs)
        {
            if (Directory.Exists(raw))
            {
                string dir = Path.GetFullPath(raw);
                foreach (string f in Directory.GetFiles(dir, "*.*", opt).Where(IsDrawing).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    add(f, dir);
            }
            else if (File.Exists(raw))
                add(raw, null);
            else
            {
                string pat = Path.GetFileName(raw);
                string dir = Path.GetDirectoryName(raw);
                if (pat.IndexOfAny(new[] { '*', '?' }) >= 0)         // mẫu → xem như thư mục + mẫu tên
                {
                    // A relative pattern without a folder is searched in the current directory.
                    // Example: "*.dwg" lists the current folder, and "/r *.dwg" its whole subtree.
                    dir = string.IsNullOrEmpty(dir) ? Directory.GetCurrentDirectory() : dir;
                    if (Directory.Exists(dir))
                    {
                        var hits = Directory.GetFiles(dir, pat, opt).Where(IsDrawing).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                        foreach (string f in hits) add(f, Path.GetFullPath(dir));
                        if (hits.Count > 0) continue;
                    }
                }
                // This is reached for a missing path, a missing pattern folder, or a pattern with
                // no drawing hits. Run's warn callback logs it as an error and counts it as a
                // failure.
                warn("không thấy bản vẽ: " + raw);
            }
        }
        return files;
    }

    /// <summary>
    /// The extension test ignores case, but the temporary-file prefix test is ordinal and
    /// case-sensitive.
    /// </summary>
    static bool IsDrawing(string f)
    {
        // Temporary files starting with ".lorlefen_" are excluded, even when they match a pattern.
        string e = Path.GetExtension(f);
        // tệp tạm của Lorlefen (.lorlefen_…) — bỏ, đừng mở / chạy kịch bản lên chúng
        return (string.Equals(e, ".dwg", StringComparison.OrdinalIgnoreCase) || string.Equals(e, ".dxf", StringComparison.OrdinalIgnoreCase))
            && !Path.GetFileName(f).StartsWith(".lorlefen_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs the whole job and returns 0 when every drawing passed, 1 when any drawing or input
    /// failed, and 2 for setup errors such as a missing script, missing parameters or a bad /new.
    /// Steps run in a fixed order: log, saved globals, tokens, checks, dry run, /csv, /new,
    /// expansion, execution, then reports.
    /// </summary>
    public static int Run(Options o, TextWriter output, out List<FileResult> results)
    {
        if (o.ListTemplates)    // /mau: chỉ liệt kê kịch bản mẫu, không mở gì
        {
            results = new List<FileResult>();
            ListTemplates(output);
            return 0;
        }
        results = new List<FileResult>();
        // The log file is overwritten and written as UTF-8 with a BOM. If it cannot be opened, the
        // run returns 2 before any global state has been changed.
        var logw = (TextWriter)null;
        try
        {
            if (o.Log != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(o.Log)));
                logw = new StreamWriter(o.Log, false, new System.Text.UTF8Encoding(true));
            }
        }
        catch (Exception e) { output.WriteLine("LỖI: không ghi được nhật ký " + o.Log + " — " + e.Message); return 2; }
        // Info lines are hidden on the console under /q but still reach the log file. Errors and
        // summary lines always go to both.
        var w = new Out(output, logw, o.Quiet);
        // License, preview hook and alias flag are process-wide statics. They are saved here and
        // restored in finally, so a caller inside the running application gets its own settings
        // back after the run.
        var oldPlat = LorlefenLic.Platform;
        var oldEnf = LorlefenLic.Enforce;
        var oldDen = LorlefenLic.Denied;
        var oldPrev = DalmerixCad.PreviewOf;                  // ảnh xem trước (RunOne gắn vào bản vẽ đang mở)
        bool oldAcad = AcadPgp.On;
        int bad = 0;
        var wallOf = Stopwatch.StartNew();
        try
        {
            // Enforcement is switched on only when a license platform was supplied, and Reset is
            // called so the status is recomputed for it.
            if (o.License != null)
            {
                LorlefenLic.Platform = o.License;
                LorlefenLic.Enforce = true;
                LorlefenLic.Reset();
            }
            // Cleared on every run, whether or not a license was supplied.
            LorlefenLic.Denied = null;
            AcadPgp.On = o.AcadAliases;
            w.Info("Lorlefen chạy ngầm — " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CI));
            if (o.License != null)
            {
                var lic = LorlefenLic.Status(true);
                w.Info("Bản quyền: " + lic.Text + (lic.Ok ? "" : " → CHẾ ĐỘ XEM: đọc / đo / xuất PDF được, sửa / lưu bị chặn"));
            }

            // ── nguồn lệnh: /s rồi /c; tệp /lsp kiểm có trước khi chạy ──
            List<string> scr = null;
            // Reading the script and checking the /lsp files happens before any drawing is
            // touched, so a typo fails the whole run with 2.
            if (o.Script != null)
            {
                if (!File.Exists(o.Script)) { w.Error("không thấy kịch bản " + o.Script); return 2; }
                scr = ReadLines(o.Script);
            }
            foreach (string f in o.Lisp)
                if (!File.Exists(f)) { w.Error("không thấy tệp LISP " + f); return 2; }
            // toks and where stay parallel: where[i] is the "file:line" label for toks[i]. Script
            // tokens come first, then each /c string as a one-line script labelled "/c 1:", "/c
            // 2:" and so on.
            var toks = new List<string>();
            var where = new List<string>();                          // "tệp:dòng" cho token nguồn /s
            var unknown = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var bad3 = new List<string>();
            if (scr != null) AddTokens(toks, where, scr, o.Defs, unknown, bad3, Path.GetFileName(o.Script) + ":");
            for (int i = 0; i < o.Commands.Count; i++)
                AddTokens(toks, where, new List<string> { o.Commands[i] }, o.Defs, unknown, bad3, "/c " + (i + 1) + ":");
            // Both checks are skipped in /csv mode. Parameters there come per table row, and
            // RunCsv checks each row with its own values.
            if (bad3.Count > 0 && o.Csv == null)
            { w.Error("kịch bản không dựng được (biểu thức / khối sai hoặc ;@LOI): " + string.Join("; ", bad3)); return 2; }
            if (unknown.Count > 0 && o.Csv == null)
            { w.Error("kịch bản dùng tham số chưa truyền: " + string.Join(", ", unknown) + " — thêm /d TÊN=GIÁ_TRỊ hoặc viết ${TÊN:-mặc định}"); return 2; }
            // Each token is printed with its label. Echo tokens are marked "[in]", runtime markers
            // are turned back into their ;@ directive words, and an empty token is shown as ⏎
            // (Enter).
            if (o.Dry && o.Csv == null)    // chạy khô: in lệnh KHÔNG mở bản vẽ nào
            {
                w.Always("CHẠY KHÔ — " + toks.Count + " lần gõ (⏎ = Enter):");
                for (int i = 0; i < toks.Count; i++)
                    w.Always("  " + (i < where.Count ? where[i] : "").PadRight(22) + " "
                        + (IsEcho(toks[i]) ? "[in] " + (RtDecode(toks[i][1..]))
                          : toks[i].Length > 0 && toks[i][0] == RtMark ? "[lúc chạy] " + RtDecode(toks[i][1..])
                                .Replace("IF ", ";@NEUBV ").Replace("SET ", ";@DATBV ").Replace("ELSE", ";@KHAC").Replace("END", ";@HET")
                          : toks[i].Length == 0 ? "⏎" : toks[i].Replace("\n", "⏎")));
                return 0;
            }
            // ── biến kịch bản /d lên môi trường: kịch bản dùng ${TÊN}, LISP (getenv "TÊN") đọc được ──
            foreach (var kv in o.Defs) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            // ── /csv: dựng HÀNG LOẠT — mỗi dòng bảng = một bản vẽ mới (hoặc sửa bản có sẵn với /open) ──
            if (o.Csv != null && !o.Child) return RunCsv(o, scr, w, results);
            // ── /new: tạo bản vẽ trống TRƯỚC khi mở (kịch bản dựng bản vẽ mới trên nó ngay) ──
            foreach (string nf in o.NewFiles)
            {
                // The empty drawing is written before Expand runs, because Expand keeps only paths
                // that exist. An existing file without /force aborts the whole run with 2 rather
                // than overwriting.
                string np = Path.GetFullPath(nf);
                if (File.Exists(np) && !o.Force) { w.Error("/new: đã có tệp " + np + " — dùng /i để mở, hoặc thêm /force để tạo lại trống"); return 2; }
                try { string pd = Path.GetDirectoryName(np); if (!string.IsNullOrEmpty(pd)) Directory.CreateDirectory(pd);
                      DalmerixCad.Save(DalmerixCad.NewDocument(), np); w.Info("Đã tạo bản vẽ mới " + np); }
                catch (Exception e) { w.Error("/new: không tạo được " + np + " — " + e.Message); return 2; }
            }

            // ── bản vẽ ──
            var files = Expand(o, m => { w.Error(m); bad++; });
            // A run where every input was missing returns 1 rather than 2, since the arguments
            // themselves parsed correctly.
            if (files.Count == 0) { w.Error("không có bản vẽ nào để chạy"); return 1; }
            // A child never spawns further children. /timeout alone also forces child processes
            // even with /j 1, because only a separate process can be killed when time runs out.
            if (!o.Child && (o.Jobs > 1 || o.Timeout > 0))
            {
                results.AddRange(RunChildren(o, files, w));
                bad += results.Count(r => !r.Ok);
            }
            else foreach (var (src, root) in files)
            {
                // Drawings run one after another in this process with the same token lists. RunOne
                // copies them, because SCRIPT inserts tokens into its own list.
                var r = RunOne(o, src, root, toks, where, w);
                results.Add(r);
                if (!r.Ok) bad++;
            }

            int good = results.Count(r => r.Ok);
            // The JSON "ok" flag uses bad, which also counts missing-input warnings. It can
            // therefore be false even when every opened drawing passed.
            WriteJson(o, results, bad == 0, wallOf.Elapsed.TotalSeconds, w);
            WriteCsvOut(o, results, w);
            WriteKl(o, results, w);
            w.Always("");
            w.Always("TỔNG KẾT: " + results.Count + " bản vẽ — đạt " + good
                + (results.Count - good > 0 ? ", LỖI " + (results.Count - good) : "")
                + " — " + wallOf.Elapsed.TotalSeconds.ToString("0.0", CI) + " s");
            // One line per drawing follows the totals. These lines start with "  ĐẠT  " or "  LỖI
            // ", the prefixes RunChildren filters out of child output so they are not printed
            // twice.
            foreach (var r in results)
                w.Always((r.Ok ? "  ĐẠT  " : "  LỖI  ") + r.Path + "  (" + r.Seconds.ToString("0.0", CI) + " s"
                    + (r.Errors > 0 ? ", " + r.Errors + " lỗi" : "") + (r.Warnings > 0 ? ", " + r.Warnings + " cảnh báo" : "")
                    + (r.Outputs.Count > 0 ? "; ra: " + string.Join(", ", r.Outputs) : "") + ")");
            return bad > 0 ? 1 : 0;
        }
        finally
        {
            // Restoring happens even after an early return or an exception. Reset then recomputes
            // license status for the restored platform.
            LorlefenLic.Platform = oldPlat;
            LorlefenLic.Enforce = oldEnf;
            LorlefenLic.Denied = oldDen;
            LorlefenLic.Reset();
            DalmerixCad.PreviewOf = oldPrev;
            AcadPgp.On = oldAcad;
            if (logw != null) logw.Dispose();
            output.Flush();
        }
    }

    // ── /j n: mỗi bản vẽ một tiến trình con ──
    static List<FileResult> RunChildren(Options o, List<KeyValuePair<string, string>> files, Out w,
        Func<int, List<string>> itemArgs = null)
    {
        // Results are stored by index, so the returned list keeps the input order whatever order
        // the children finish in. itemArgs supplies each item's own arguments in /csv mode,
        // replacing the /i and /o built here.
        var res = new FileResult[files.Count];
        var gate = new object();
        // Each child writes its result JSON into this private temporary folder. The folder and
        // everything in it is deleted in finally.
        string tmp = Path.Combine(Path.GetTempPath(), "dcadcore_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        // The child is started from the same executable path as this process.
        string exe = Environment.ProcessPath ?? "";
        var pre = new List<string>();
        // Under the dotnet host, the entry assembly path and --core are passed first. An
        // executable named dcadcore takes the switches directly, and any other name gets --core so
        // it enters this mode.
        if (Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        { pre.Add(Assembly.GetEntryAssembly().Location); pre.Add("--core"); }
        else if (!Path.GetFileNameWithoutExtension(exe).Equals("dcadcore", StringComparison.OrdinalIgnoreCase))
            pre.Add("--core");
        // These switches are the same for every child. The log, /csvout, /kl target file, /csv, /j
        // and /timeout are not forwarded, because the parent alone writes reports and controls
        // time and parallelism.
        var common = new List<string>();        // giống nhau cho mọi bản vẽ
        foreach (string l in o.Lisp) { common.Add("/lsp"); common.Add(Path.GetFullPath(l)); }
        if (o.Script != null) { common.Add("/s"); common.Add(Path.GetFullPath(o.Script)); }
        foreach (string c in o.Commands) { common.Add("/c"); common.Add(c); }
        if (o.SaveAtEnd) common.Add("/save");
        if (o.SaveAsVer != null) { common.Add("/saveas"); common.Add(o.SaveAsVer); }
        if (o.PdfMode != null) { common.Add("/pdf"); common.Add(o.PdfMode); }
        if (o.Dxf) common.Add("/dxf");
        foreach (var kv in o.Defs) { common.Add("/d"); common.Add(kv.Key + "=" + kv.Value); }
        if (o.Png) common.Add("/png");
        if (o.Kl != null) { common.Add("/kl"); common.Add("con"); }   // tiến trình con: dòng bóc về qua /json — cha cộng vào một bảng
        if (o.Force) common.Add("/force");
        if (o.Quiet) common.Add("/q");
        if (o.AcadAliases) common.Add("/acad");
        if (o.StopOnError) common.Add("/stoponerror");
        common.Add("/child");    // con không ghi /csvout, /kl — cha ghi
        w.Info("Chạy " + files.Count + " bản vẽ — " + Math.Max(1, o.Jobs) + " tiến trình cùng lúc"
            + (o.Timeout > 0 ? ", tối đa " + o.Timeout.ToString("0.#", CI) + " s mỗi bản vẽ" : ""));
        try
        {
            // At most Jobs children run at once, with a minimum of one.
            Parallel.For(0, files.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, o.Jobs) }, k =>
            {
                var (src, root) = files[k];
                string json = Path.Combine(tmp, k + ".json");
                var sw = Stopwatch.StartNew();
                var p = new ProcessStartInfo(exe)
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
                };
                foreach (string x in pre) p.ArgumentList.Add(x);
                // In normal mode each child gets exactly one drawing. ReadChildJson relies on
                // that, since it reads only the first file entry.
                if (itemArgs == null) { p.ArgumentList.Add("/i"); p.ArgumentList.Add(src); }
                if (itemArgs == null && o.OutDir != null)
                {
                    // The output folder mirrors the drawing's path relative to its input root,
                    // just as RunOne does in-process. Example: root C:\p, file C:\p\a\b.dwg, /o
                    // D:\out gives D:\out\a.
                    string sub = root != null ? Path.GetDirectoryName(Path.GetRelativePath(root, src)) : "";
                    p.ArgumentList.Add("/o"); p.ArgumentList.Add(Path.GetFullPath(string.IsNullOrEmpty(sub) ? o.OutDir : Path.Combine(o.OutDir, sub)));
                }
                foreach (string x in common) p.ArgumentList.Add(x);
                if (itemArgs != null) foreach (string x in itemArgs(k)) p.ArgumentList.Add(x);
                // The JSON path is always passed last.
                p.ArgumentList.Add("/json"); p.ArgumentList.Add(json);
                var outSb = new StringBuilder();
                FileResult fr = null;
                bool killed = false;
                try
                {
                    using (var q = Process.Start(p))
                    {
                        // Standard output and standard error are both read asynchronously into one
                        // buffer. This keeps a chatty child from blocking on a full pipe, and the
                        // lock is needed because the two handlers can run at the same time.
                        q.OutputDataReceived += (_, e1) => { if (e1.Data != null) lock (outSb) outSb.AppendLine(e1.Data); };
                        q.ErrorDataReceived += (_, e1) => { if (e1.Data != null) lock (outSb) outSb.AppendLine(e1.Data); };
                        q.BeginOutputReadLine(); q.BeginErrorReadLine();
                        // The timeout in seconds becomes milliseconds, capped at int.MaxValue. For
                        // example, 2.5 becomes 2500, and no timeout waits with -1, meaning
                        // forever. The parameterless WaitForExit in the normal branch also waits
                        // for the async output handlers to finish.
                        if (!q.WaitForExit(o.Timeout > 0 ? (int)Math.Min(int.MaxValue, o.Timeout * 1000) : -1))
                        // /timeout: quá giờ → giết cây tiến trình con, ghi là lỗi, sang bản vẽ khác
                        { killed = true; try { q.Kill(true); } catch { } q.WaitForExit(5000); }
                        else q.WaitForExit();
                    }
                    // A killed child is not read, because its JSON may be missing or half written.
                    if (!killed) fr = ReadChildJson(json, src);
                }
                catch (Exception e) { fr = new FileResult { Path = src }; fr.Errors++; fr.Messages.Add("LỖI: không chạy được tiến trình con — " + e.Message); }
                // A timed-out drawing is marked opened but given an error, so it counts as failed
                // and the next drawing continues.
                if (killed)
                { fr = new FileResult { Path = src, Opened = true }; fr.Errors++; fr.Messages.Add("LỖI: quá " + o.Timeout.ToString("0.#", CI) + " s — đã dừng bản vẽ này"); }
                // A child that exits without a readable result is recorded as failed, so every
                // index gets a result.
                if (fr == null) { fr = new FileResult { Path = src }; fr.Errors++; fr.Messages.Add("LỖI: tiến trình con thoát không có kết quả"); }
                // The child's own timing is replaced by the parent's wall time, which includes
                // process start-up.
                fr.Seconds = sw.Elapsed.TotalSeconds;
                res[k] = fr;
                // The lock keeps each child's output together as one block. The child's banner,
                // license line and summary lines are dropped so only the parent's summary appears.
                // Lines starting with "LỖI" are printed even under /q.
                lock (gate)     // in nhật ký con liền một khối
                {
                    foreach (string l in outSb.ToString().Replace("\r", "").Split('\n'))
                        if (!l.StartsWith("TỔNG KẾT:") && !l.StartsWith("  ĐẠT  ") && !l.StartsWith("  LỖI  ")
                            && !l.StartsWith("Lorlefen chạy ngầm") && !l.StartsWith("Bản quyền:"))
                            if (l.StartsWith("LỖI")) w.Always(l); else if (l.Length > 0) w.Info(l);
                    if (killed) w.Always("LỖI: " + src + " — quá " + o.Timeout.ToString("0.#", CI) + " s, đã dừng");
                }
            });
        }
        finally { try { Directory.Delete(tmp, true); } catch { } }
        // Each slot is filled by the time Parallel.For returns, because every path above assigns
        // res[k].
        return res.ToList();
    }

    /// <summary>
    /// Writes a semicolon-separated file with CRLF line ends, as UTF-8 with a BOM. A field is
    /// quoted only when it contains ';', '"' or a line break, with inner quotes doubled. Parameter
    /// columns are added when given, and row i takes paramVals[i], padded with empty cells.
    /// </summary>
    static void WriteCsvOut(Options o, List<FileResult> results, Out w,
        string[] paramNames = null, List<string[]> paramVals = null)
    {
        // Children never write this file; the parent writes one table for all drawings.
        if (o.CsvOut == null || o.Child) return;
        try
        {
            string Field(string v) => (v ?? "").IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0 ? (v ?? "") : "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
            var sb = new StringBuilder();
            var header = new List<string> { "TEP", "DAT", "LOI", "CANH_BAO", "GIAY", "DOI_TUONG_TRUOC", "DOI_TUONG_SAU", "LAYOUT", "TEP_RA", "THONG_BAO" };
            if (paramNames != null) header.AddRange(paramNames);
            sb.Append(string.Join(";", header.Select(Field))).Append("\r\n");
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                // Seconds are written with a decimal comma, for example 12.3 s becomes "12,3".
                // Outputs and messages are each joined into one cell with " | ".
                var cells = new List<string> { r.Path, r.Ok ? "1" : "0", r.Errors.ToString(CI), r.Warnings.ToString(CI),
                    r.Seconds.ToString("0.0", CI).Replace('.', ','), r.EntitiesBefore.ToString(CI), r.EntitiesAfter.ToString(CI),
                    r.Layouts.ToString(CI), string.Join(" | ", r.Outputs), string.Join(" | ", r.Messages) };
                if (paramNames != null)
                {
                    string[] vals = paramVals != null && i < paramVals.Count ? paramVals[i] : Array.Empty<string>();
                    for (int k = 0; k < paramNames.Length; k++) cells.Add(k < vals.Length ? vals[k] : "");
                }
                sb.Append(string.Join(";", cells.Select(Field))).Append("\r\n");
            }
            string f = Path.GetFullPath(o.CsvOut);
            string d = Path.GetDirectoryName(f);
            if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
            File.WriteAllText(f, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception e) { w.Error("không ghi được /csvout " + o.CsvOut + " — " + e.Message); }
    }

    /// <summary>
    /// Merges every drawing's quantity rows into one detail list and builds the summary with KlSum.
    /// It then writes either one .xlsx workbook or a set of CSV files that share F's name.
    /// </summary>
    static void WriteKl(Options o, List<FileResult> results, Out w)
    {
        if (o.Kl == null || o.Child) return;
        try
        {
            string cwd = Directory.GetCurrentDirectory();
            // A path under the current directory becomes relative, and any other path stays full.
            // Example: cwd /p, /p/a/b.dwg gives "a/b.dwg", while /q/c.dwg stays as it is.
            Func<string, string> rel = p => { string v = Path.GetRelativePath(cwd, p); return v.StartsWith("..") || Path.IsPathRooted(v) ? p : v; };
            // Each row is cloned before column 0 is rewritten, so FileResult.Qty keeps the
            // original path.
            var all = results.SelectMany(r => r.Qty.Select(q => { var x = (string[])q.Clone(); x[0] = rel(r.Path); return x; })).ToList();
            var sum = ScriptCmds.KlSum(all);
            // ── so với bảng lần trước ──
            List<string[]> vsSum = null, vsDetail = null;
            // The old table is read before anything is written, which is why /klso may name the
            // same file as /kl. The summary is always compared; the detail is compared only when
            // the old table had detail rows.
            if (o.KlSo != null)
            {
                if (!ScriptCmds.KlReadTable(o.KlSo, out var oldDet, out var oldSum, out string se)) w.Error("/klso: " + se);
                else
                {
                    vsSum = ScriptCmds.KlCompare(oldSum, sum, ScriptCmds.KlSumKey, 5, false);
                    if (oldDet != null) vsDetail = ScriptCmds.KlCompare(oldDet, all, ScriptCmds.KlDetKey, 7, true);
                }
            }
            string full = Path.GetFullPath(o.Kl);
            string dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string stem = Path.Combine(Path.GetDirectoryName(full), Path.GetFileNameWithoutExtension(full));
            string extra = "";
            Action<string, string[], List<string[]>> wcsv = (f, head, list) =>
            {
                var s = new StringBuilder();
                s.Append(ScriptCmds.KlCsvLine(head)).Append("\r\n");
                foreach (var q in list) s.Append(ScriptCmds.KlCsvLine(q)).Append("\r\n");
                File.WriteAllText(f, s.ToString(), new UTF8Encoding(true));
            };
            if (full.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))   // MỘT bảng Excel: Tổng hợp + Chi tiết (+ So sánh)
            { ScriptCmds.KlWriteXlsx(full, all, sum, vsSum, vsDetail, o.KlSo); extra = " (Excel: Tổng hợp + Chi tiết" + (vsSum != null ? " + So sánh" + (vsDetail != null ? " + So sánh chi tiết" : "") : "") + ")"; }
            else
            { wcsv(full, ScriptCmds.KlCsvHeaders, all); wcsv(stem + "_tonghop.csv", ScriptCmds.KlSumHeaders, sum); extra = " ; tổng → " + stem + "_tonghop.csv";
              if (vsSum != null) wcsv(stem + "_sosanh.csv", ScriptCmds.KlCompareHeaders(ScriptCmds.KlSumHeaders, ScriptCmds.KlSumKey), vsSum);
              if (vsDetail != null) wcsv(stem + "_sosanh_chitiet.csv", ScriptCmds.KlCompareHeaders(ScriptCmds.KlCsvHeaders, ScriptCmds.KlDetKey), vsDetail); }
            w.Always("Khối lượng: " + all.Count + " dòng của " + results.Count(r => r.Qty.Count > 0) + " / " + results.Count
                + " bản vẽ, " + sum.Count + " hạng mục → " + full + extra);
            if (vsSum != null)
            {
                var cnt = ScriptCmds.KlCompareCount(vsSum);
                w.Always("So với " + o.KlSo + ": " + cnt[0] + " hạng mục đổi, " + cnt[1] + " mới, " + cnt[2] + " bỏ"
                    + (vsDetail != null ? " — " + vsDetail.Count + " dòng bản vẽ · tầng khác lần trước" : " (bảng cũ chỉ có tổng hợp)"));
                // At most 12 summary rows whose status is not "GIỮ" are printed. The full
                // comparison is only in the written files.
                foreach (var r in vsSum.Where(r => r[0] != "GIỮ").Take(12))
                    w.Always("  " + r[0] + "  " + r[3] + (r[4].Length > 0 ? " " + r[4] : "") + ": "
                        + r[6] + " → " + r[7] + " " + r[5] + (r[9].Length > 0 ? " (" + (r[8].StartsWith("-") ? "" : "+") + r[9] + " %)" : ""));
            }
        }
        catch (Exception e) { w.Error("không ghi được /kl " + o.Kl + " — " + e.Message); }
    }

    /// <summary>
    /// Writes the report that ReadChildJson reads back. Its field names must stay in step with that
    /// reader. It is written without a BOM, and relaxed escaping keeps non-ASCII text readable.
    /// </summary>
    static void WriteJson(Options o, List<FileResult> results, bool ok, double seconds, Out w)
    {
        if (o.Json == null) return;
        try
        {
            // code follows ok: 0 when ok, 1 otherwise. Parse errors never reach here.
            var root = new Dictionary<string, object>
            {
                ["ok"] = ok,
                ["code"] = ok ? 0 : 1,
                ["seconds"] = Math.Round(seconds, 3),
                ["files"] = results.Select(r => new Dictionary<string, object>
                {
                    ["path"] = r.Path, ["ok"] = r.Ok, ["opened"] = r.Opened,
                    ["errors"] = r.Errors, ["warnings"] = r.Warnings, ["tokens"] = r.Tokens,
                    ["seconds"] = Math.Round(r.Seconds, 3),
                    ["entitiesBefore"] = r.EntitiesBefore, ["entitiesAfter"] = r.EntitiesAfter,
                    ["layouts"] = r.Layouts, ["outputs"] = r.Outputs, ["messages"] = r.Messages,
                    ["qty"] = r.Qty,
                }).ToList()
            };
            string f = Path.GetFullPath(o.Json);
            string d = Path.GetDirectoryName(f);
            if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
            File.WriteAllText(f, JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), new UTF8Encoding(false));
        }
        catch (Exception e) { w.Error("không ghi được /json " + o.Json + " — " + e.Message); }
    }

    /// <summary>
    /// Returns null when the file is missing or lists no drawings, and RunChildren records that as
    /// a failure. The path comes from the parent. A missing required property throws, and
    /// RunChildren's catch turns that into an error.
    /// </summary>
    static FileResult ReadChildJson(string json, string path)
    {
        if (!File.Exists(json)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(json));
        var arr = doc.RootElement.GetProperty("files");
        if (arr.GetArrayLength() == 0) return null;
        var el = arr[0];
        var fr = new FileResult { Path = path };
        fr.Opened = el.GetProperty("opened").GetBoolean();
        fr.Errors = el.GetProperty("errors").GetInt32();
        fr.Warnings = el.GetProperty("warnings").GetInt32();
        fr.Tokens = el.GetProperty("tokens").GetInt32();
        fr.EntitiesBefore = el.GetProperty("entitiesBefore").GetInt32();
        fr.EntitiesAfter = el.GetProperty("entitiesAfter").GetInt32();
        fr.Layouts = el.GetProperty("layouts").GetInt32();
        foreach (var x in el.GetProperty("outputs").EnumerateArray()) fr.Outputs.Add(x.GetString());
        foreach (var x in el.GetProperty("messages").EnumerateArray()) fr.Messages.Add(x.GetString());
        // qty is optional, so a result without it still reads and simply carries no quantity rows.
        if (el.TryGetProperty("qty", out var qty))
            foreach (var row in qty.EnumerateArray())
                fr.Qty.Add(row.EnumerateArray().Select(c => c.GetString()).ToArray());
        return fr;
    }

    // ── /csv: bảng CSV — mỗi dòng = một bản vẽ. Cột TEP (hoặc FILE/DWG) = tên tệp .dwg mới;
    //   mỗi cột khác = một tham số kịch bản (${TÊN} thay trước khi chạy). ──
    public static List<string[]> ReadCsv(string path)
        => ScriptCmds.KlParseCsv(File.ReadAllText(path, Encoding.UTF8));

    /// <summary>
    /// Validates every table row, builds per-row /new or /i, /o and /d arguments, and always runs
    /// the rows as child processes, even with /j 1. It returns 2 for table-level problems, and 1
    /// when any row was skipped or any drawing failed.
    /// </summary>
    static int RunCsv(Options o, List<string> scr, Out w, List<FileResult> results)
    {
        if (!File.Exists(o.Csv)) { w.Error("không thấy bảng " + o.Csv); return 2; }
        List<string[]> rows;
        try { rows = ReadCsv(o.Csv); }
        catch (Exception e) { w.Error("không đọc được bảng " + o.Csv + " — " + e.Message); return 2; }
        // A table with only a header, or an empty one, is rejected with 2, since it would produce
        // nothing.
        if (rows.Count < 2) { w.Error("bảng " + o.Csv + " cần dòng tiêu đề + ít nhất một dòng"); return 2; }
        var head = rows[0].Select(h => h.Trim().TrimStart('\uFEFF')).ToArray();
        // The file column is found by its header name, ignoring case. Without a match the first
        // column is used. Every other header becomes a parameter name, so it must be a plain
        // identifier.
        int fileCol = Array.FindIndex(head, h => new[] { "TEP", "TỆP", "FILE", "DWG", "BANVE", "BẢN VẼ" }.Contains(h.ToUpperInvariant()));
        if (fileCol < 0) fileCol = 0;
        for (int c = 0; c < head.Length; c++)
            if (c != fileCol && !Regex.IsMatch(head[c], @"^[A-Za-z_][A-Za-z0-9_]*$"))
            { w.Error("bảng " + Path.GetFileName(o.Csv) + ": tên cột tham số \"" + head[c] + "\" chỉ gồm chữ không dấu, số, _"); return 2; }
        // With /o and no /open, new drawings go into /o. A table from the template folder sends
        // them to the current directory. Otherwise paths are relative to the table's own folder.
        // With /open, /o is passed per row instead.
        string baseDir = o.OutDir != null && !o.CsvOpen ? Path.GetFullPath(o.OutDir)
            : o.CsvFromTemplates ? Directory.GetCurrentDirectory()
            : Path.GetDirectoryName(Path.GetFullPath(o.Csv));   // mẫu nằm trong KichBan/, bản vẽ PHẢI ra ngoài thư mục mẫu
        var items = new List<KeyValuePair<string, string>>();   // (mới, null) cho RunChildren
        var args = new List<List<string>>();                    // đối số /i /new /open + tham số /d
        var rowParams = new List<string[]>();                   // tham số từng bản vẽ (kết quả /csvout)
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int fails = 0;
        for (int r2 = 1; r2 < rows.Count; r2++)                // từ dòng 2 (dòng 1 = tiêu đề)
        {
            var row = rows[r2];
            // Fully blank rows are skipped without counting as failures.
            if (row.All(x => string.IsNullOrWhiteSpace(x))) continue;
            // The label uses the 1-based line number including the header. Example: rows[1] is
            // reported as "dòng 2".
            string where = Path.GetFileName(o.Csv) + " dòng " + (r2 + 1);
            string file = (fileCol < row.Length ? row[fileCol] : "").Trim();
            if (file.Length == 0) { w.Error(where + ": thiếu tên tệp"); fails++; continue; }
            if (!file.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) file += ".dwg";
            string np = Path.GetFullPath(Path.Combine(baseDir, file));
            // Two rows naming the same resolved file fail from the second one onward, so no
            // drawing is built twice.
            if (!seen.Add(np)) { w.Error(where + ": trùng tệp " + file); fails++; continue; }
            if (o.CsvOpen && !File.Exists(np)) { w.Error(where + ": không thấy bản vẽ " + np); fails++; continue; }
            if (!o.CsvOpen && File.Exists(np) && !o.Force) { w.Error(where + ": đã có " + np + " — thêm /force để dựng lại (hoặc /open để sửa bản vẽ có sẵn)"); fails++; continue; }
            // Starts from /d values. A non-empty cell overrides them, while an empty cell leaves
            // the /d value or the script default in force.
            var eff = new Dictionary<string, string>(o.Defs, StringComparer.OrdinalIgnoreCase);   // cột bảng thắng /d
            var args1 = new List<string> { o.CsvOpen ? "/i" : "/new", np };
            if (o.CsvOpen && o.OutDir != null)
            { args1.Add("/o"); args1.Add(Path.GetFullPath(o.OutDir)); }  // sửa ra thư mục mới, giữ bản gốc
            for (int c = 0; c < head.Length; c++)
                if (c != fileCol && c < row.Length && row[c].Length > 0)
                { eff[head[c]] = row[c]; args1.Add("/d"); args1.Add(head[c] + "=" + row[c]); }
            // kiểm tham số thiếu ngay (trước khi mở bản vẽ): thiếu → báo dòng bảng
            var miss = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var bad2 = new List<string>();
            // The full expansion is run with this row's values only to collect missing names and
            // syntax errors before any child starts. Its output is thrown away.
            void probe(IEnumerable<string> ls) => Subst(ls.ToList(), eff, miss, bad2);
            if (scr != null) probe(scr);
            foreach (string cmd in o.Commands) probe(new[] { cmd });
            if (miss.Count > 0 || bad2.Count > 0)
            { w.Error(where + " (" + file + "): " + (miss.Count > 0 ? "thiếu tham số " + string.Join(", ", miss) : "")
                + (bad2.Count > 0 ? " " + string.Join("; ", bad2) : "")); fails++; continue; }
            items.Add(new KeyValuePair<string, string>(np, null));
            args.Add(args1);
            // Stores the full-width row with a blank at the file column. The file column is
            // filtered out again when /csvout columns are built.
            rowParams.Add(head.Select((h, c) => c != fileCol && c < row.Length ? row[c] : "").ToArray());
        }
        w.Info("Bảng " + o.Csv + ": " + items.Count + " bản vẽ sẽ dựng" + (fails > 0 ? ", " + fails + " dòng lỗi bỏ qua" : ""));
        // A dry run checks the table and prints each target path with its parameter values. It
        // does not start children, and it returns 1 if any row failed.
        if (o.Dry)    // chạy khô: chỉ kiểm bảng + tham số + in đường dẫn sẽ ra, không mở bản vẽ
        {
            w.Always("CHẠY KHÔ bảng " + Path.GetFileName(o.Csv) + ": "
                + items.Count + " bản vẽ hợp lệ" + (fails > 0 ? ", " + fails + " dòng lỗi" : ""));
            for (int k = 0; k < items.Count; k++)
                w.Always("  " + (o.CsvOpen ? "[sửa] " : "[mới] ") + items[k].Key + "  "
                    + string.Join(" ", args[k].Skip(2).Where(x => x != "/d" && x != "/o")));
            return fails > 0 ? 1 : 0;
        }
        // k indexes both items and args, so each child gets its own row's arguments.
        if (items.Count > 0) results.AddRange(RunChildren(o, items, w, k => args[k]));
        int good = results.Count(x => x.Ok);
        w.Always("");
        w.Always("TỔNG KẾT: " + results.Count + " bản vẽ — đạt " + good
            + (results.Count - good > 0 ? ", LỖI " + (results.Count - good) : "")
            + (fails > 0 ? ", " + fails + " dòng bảng lỗi" : ""));
        foreach (var r in results)
            w.Always((r.Ok ? "  ĐẠT  " : "  LỖI  ") + r.Path + "  (" + r.Seconds.ToString("0.0", CI) + " s"
                + (r.Errors > 0 ? ", " + r.Errors + " lỗi" : "") + ")");
        // ok requires no skipped rows and every drawing passing. Elapsed seconds are not tracked
        // on this path and are written as 0.
        WriteJson(o, results, fails == 0 && good == results.Count, 0, w);
        string[] paramNames = head.Where((h, c) => c != fileCol).ToArray();
        WriteKl(o, results, w);
        // Results are matched back to their rows by path, ignoring case. A result without a
        // matching row gets empty parameter cells.
        WriteCsvOut(o, results, w, paramNames, results.Select(r =>                    // tham số từng bản vẽ vào cột thêm của bảng kết quả
        {
            int k = items.FindIndex(it => string.Equals(it.Key, r.Path, StringComparison.OrdinalIgnoreCase));
            return k >= 0 ? rowParams[k].Where((x, c) => c != fileCol).ToArray() : Array.Empty<string>();
        }).ToList());
        return (fails <= 0 && good >= results.Count) ? 0 : 1;
    }

    static void AddTokens(List<string> toks, List<string> where, List<string> lines,
        Dictionary<string, string> defs, ISet<string> missing, IList<string> bad, string prefix)
    {
        var phys = Expand(lines, defs, missing, bad, out List<string> origin);
        var nos = new List<int>();
        toks.AddRange(FileOps6.ScriptTokens(phys, out _, nos));
        where.AddRange(nos.Select(n => prefix + (n >= 1 && n <= origin.Count ? origin[n - 1] : n.ToString(CI))));
    }

    /// <summary>Mở rộng kịch bản trước khi chạy lệnh nào: ;@LAP / ;@NEU (lồng nhau được),
    /// ;@DAT · ;@IN · ;@LOI, giá trị số ${=biểu_thức}, và tham số tại mỗi vòng lặp.
    /// Dòng ra giữ số dòng vật lý (để báo lỗi tệp:dòng). Tham số không có giá trị:
    /// dừng tại đó và ghi vào <paramref name="missing"/>. Cú pháp sai ghi vào <paramref name="bad"/> (hoặc
    /// vào missing khi bad = null).</summary>
    public static List<string> Subst(List<string> lines, Dictionary<string, string> defs, ISet<string> missing, IList<string> bad = null)
        => Expand(lines, defs, missing, bad, out _);
    public static List<string> Expand(List<string> lines, Dictionary<string, string> defs,
        ISet<string> missing, IList<string> bad, out List<string> origin)
    {
        var init = new Dictionary<string, string>(defs, StringComparer.OrdinalIgnoreCase);
        foreach (var l0 in lines)   // giá trị mặc định ${X:-văn bản} cũng chạy được (không truyền /d)
            if (l0 != null && l0.IndexOf("${", StringComparison.Ordinal) >= 0)
                foreach (Match m in DefRe.Matches(l0))
                    if (m.Groups[2].Success && !init.ContainsKey(m.Groups[1].Value))
                        init[m.Groups[1].Value] = m.Groups[3].Value;
        var outL = new List<string>();
        var org = new List<string>();
        // With no bad list, as the SCRIPT command calls it, syntax messages land in missing, where
        // they are reported as missing parameters.
        Action<string> fail = msg => { if (bad != null) bad.Add(msg); else missing.Add(msg); };
        // Returns the upper-cased directive word after ";@", null for a normal line, and "" for a
        // bare ";@". Example: "  ;@lap i 1 3" gives "LAP".
        Func<string, string> kind = l =>    // từ lệnh đứng đầu dòng (;@LAP …, ;@HET)
        {
            string t = (l ?? "").Trim();
            if (!t.StartsWith(";@")) return null;
            string[] p = t[2..].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return p.Length > 0 ? p[0].ToUpperInvariant() : "";
        };
        // LAP, NEU and NEUBV raise the nesting depth and HET lowers it. The ;@HET found at depth 0
        // closes the block, and null means it never closes.
        Func<int, int?> endOf = a =>        // dòng ;@HET đóng khối bắt đầu ở a
        {
            int d = 0;
            for (int i = a + 1; i < lines.Count; i++)
            {
                string k = kind(lines[i]);
                if (k == "LAP" || k == "NEU" || k == "NEUBV") d++;
                else if (k == "HET") { if (d == 0) return i; else d--; }
            }
            return null;
        };
        // Resolves ${…} first and then replaces bare identifiers with values from vars, such as
        // loop variables or ;@DAT names, before evaluating. Example: "RONG>3000" with RONG=5000
        // becomes "(5000)>3000", which gives 1. A missing parameter returns null after recording
        // the name.
        Func<string, Dictionary<string, string>, double?> num = (ex, vars) =>
        {
            var sub = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            string s = SubstLine(ex, vars, sub, fail);
            if (sub.Count > 0) { foreach (string m in sub) missing.Add(m); return null; }
            s = IdRe.Replace(s, id => vars.TryGetValue(id.Value, out var xv) ? "(" + xv + ")" : id.Value);
            double? v = Cond(s, out var er);
            if (v == null) fail("\"" + ex.Trim() + "\": " + er);
            return v;
        };
        // Finds a ;@KHAC that belongs to this block and not to a nested one, by ignoring any found
        // at nonzero depth.
        Func<int, int, int?> elseOf = (a, e) =>     // ;@KHAC trực tiếp trong khối a..e (sau ;@NEU / ;@NEUBV)
        {
            int d = 0;
            for (int i = a + 1; i < e; i++)
            {
                string k = kind(lines[i]);
                if (k == "LAP" || k == "NEU" || k == "NEUBV") d++;
                else if (k == "HET") d--;
                else if (k == "KHAC" && d == 0) return i;
            }
            return null;
        };
        // Once set, every nested emit call returns at once, so the first error ends expansion
        // everywhere.
        bool stop = false;
        Action<int, int, Dictionary<string, string>, string> emit = null;
        // The suffix is added to each origin entry, so a line emitted inside loops is labelled
        // with the current values, for example "12 I=3 J=1".
        emit = (a, b, vars, suffix) =>
        {
            for (int i = a; i < b && !stop; i++)
            {
                string k = kind(lines[i]);
                if (k == "LAP" || k == "NEU" || k == "NEUBV")
                {
                    int? e = endOf(i);
                    // The block must close before b, the end of the enclosing range. Otherwise a
                    // missing ;@HET inside a loop body could match a ;@HET that belongs to the
                    // outer block.
                    if (e == null || e >= b) { fail("dòng " + (i + 1) + ": ;@" + k + " thiếu ;@HET"); stop = true; return; }
                    // The expression is the text after ";@" and the directive word, trimmed. For
                    // ";@NEU A>1" it is "A>1".
                    string expr = lines[i].Trim()[(2 + k.Length)..].Trim();
                    var sub = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                    expr = SubstLine(expr, vars, sub, fail);
                    if (sub.Count > 0) { foreach (string m in sub) missing.Add(m); stop = true; return; }
                    int? el = k == "LAP" ? null : elseOf(i, e.Value);
                    if (k == "NEU")
                    {
                        var v = num(expr, vars);
                        if (v == null) { stop = true; return; }
                        // Any value other than 0, within 1e-12, is true. A false ;@NEU without
                        // ;@KHAC emits nothing.
                        if (Math.Abs(v.Value) > 1e-12) emit(i + 1, el ?? e.Value, vars, suffix);
                        else if (el != null) emit(el.Value + 1, e.Value, vars, suffix);
                    }
                    else if (k == "NEUBV")
                    {
                        // xét LÚC CHẠY theo bản vẽ đang mở — giữ dấu IF / ELSE / END cho bước chạy lệnh
                        outL.Add(RtMarker("IF " + RtProtect(expr))); org.Add((i + 1) + suffix);
                        // Both branches are emitted between IF, ELSE and END markers, and
                        // RunTokens picks one per drawing at run time. Markers take the line
                        // numbers of their directives, so errors point at ;@NEUBV, ;@KHAC or
                        // ;@HET.
                        emit(i + 1, el ?? e.Value, vars, suffix);
                        if (stop) return;
                        if (el != null) { outL.Add(RtMarker("ELSE")); org.Add((el.Value + 1) + suffix);
                            emit(el.Value + 1, e.Value, vars, suffix); if (stop) return; }
                        outL.Add(RtMarker("END")); org.Add((e.Value + 1) + suffix);
                    }
                    else
                    {
                        // Needs a variable name, a start and an end, each evaluated with num, plus
                        // an optional step that defaults to 1. Example: ";@LAP I 1 3" emits the
                        // body with I=1, 2, 3, and ";@LAP I 3 1 -1" counts down.
                        string[] p = expr.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (p.Length < 3 || !Regex.IsMatch(p[0], @"^[A-Za-z_][A-Za-z0-9_]*$"))
                        { fail("dòng " + (i + 1) + ": cần ;@LAP BIẾN TỪ ĐẾN [BƯỚC]"); stop = true; return; }
                        double? lo = num(p[1], vars), hi = num(p[2], vars), st = p.Length > 3 ? num(p[3], vars) : 1;
                        if (lo == null || hi == null || st == null) { stop = true; return; }
                        // A zero step, or more than 10000 steps, is rejected. Example: 0 to 100000
                        // with step 1 fails, while step 10 gives 10000 steps and passes.
                        if (Math.Abs(st.Value) < 1e-12 || Math.Abs((hi.Value - lo.Value) / st.Value) > 10000)
                        { fail("dòng " + (i + 1) + ": vòng lặp quá dài hoặc bước 0"); stop = true; return; }
                        bool had = vars.TryGetValue(p[0], out string was);
                        // The 1e-9 slack lets floating steps reach the end value: 0 to 1 step 0.1
                        // includes 1. The value is printed with up to six decimals, so
                        // 0.30000000000000004 becomes "0.3".
                        for (double v = lo.Value; st.Value > 0 ? v <= hi.Value + 1e-9 : v >= hi.Value - 1e-9; v += st.Value)
                        {
                            string vs = v.ToString("0.######", CI);
                            vars[p[0]] = vs;
                            emit(i + 1, e.Value, vars, suffix + " " + p[0] + "=" + vs);
                            if (stop) return;
                        }
                        // The loop variable gets back its outer value, or disappears, so it does
                        // not leak past ;@HET. ;@DAT assignments made in the body stay, which
                        // allows accumulation across iterations.
                        if (had) vars[p[0]] = was; else vars.Remove(p[0]);
                    }
                    // Jumps to the ;@HET line; the for loop's increment then continues after it.
                    i = e.Value;           // nhảy qua ;@HET
                }
                else if (k == "HET") { fail("dòng " + (i + 1) + ": ;@HET thừa"); stop = true; return; }
                else if (k == "KHAC") { fail("dòng " + (i + 1) + ": ;@KHAC ngoài khối ;@NEU / ;@NEUBV"); stop = true; return; }
                else if (k == "DATBV")   // giá trị tính LÚC CHẠY theo bản vẽ đang mở
                {
                    var sub = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The slice skips the seven characters of ";@DATBV". Static ${…} parameters
                    // inside are resolved now, while ${@…} and function calls wait for run time.
                    string expr = SubstLine(lines[i].Trim()[7..].Trim(), vars, sub, fail);
                    if (sub.Count > 0) { foreach (string m in sub) missing.Add(m); stop = true; return; }
                    // Requires a name, an optional '=', and a non-empty expression, as in ";@DATBV
                    // N DEM("TUONG")" or ";@DATBV N = 3".
                    if (!Regex.IsMatch(expr, @"^[A-Za-z_][A-Za-z0-9_]*\s*=?\s*\S"))
                    { fail("dòng " + (i + 1) + ": cần ;@DATBV TÊN biểu_thức"); stop = true; return; }
                    outL.Add(RtMarker("SET " + RtProtect(expr))); org.Add((i + 1) + suffix);
                }
                else if (k == "DAT" || k == "IN" || k == "LOI")
                {
                    string expr = lines[i].Trim()[(2 + k.Length)..].Trim();
                    if (k == "DAT")
                    {
                        // A quoted right side is stored as text after ${…} substitution. Anything
                        // else is evaluated as a number and stored with up to six decimals.
                        // Example: ";@DAT S N*2" with N=4 stores "8".
                        var m = Regex.Match(expr, @"^([A-Za-z_][A-Za-z0-9_]*)\s*=?\s*(.*)$");
                        if (!m.Success || m.Groups[2].Value.Trim().Length == 0)
                        { fail("dòng " + (i + 1) + ": cần ;@DAT TÊN biểu_thức"); stop = true; return; }
                        string rhs = m.Groups[2].Value.Trim();
                        // The rhs[^1] check also requires the closing quote, so an unmatched
                        // opening quote is evaluated as a number instead.
                        if (rhs.Length >= 2 && rhs[0] == '"' && rhs[^1] == '"')   // ;@DAT TEN "văn bản"
                        {
                            var subV = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                            string sv = SubstLine(rhs[1..^1], vars, subV, fail);
                            if (subV.Count > 0) { foreach (string xm in subV) missing.Add(xm); stop = true; return; }
                            vars[m.Groups[1].Value] = sv;
                        }
                        else
                        {
                            double? v = num(rhs, vars);
                            if (v == null) { stop = true; return; }
                            vars[m.Groups[1].Value] = v.Value.ToString("0.######", CI);
                        }
                    }
                    else
                    {
                        var sub = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                        expr = SubstLine(expr, vars, sub, fail);
                        if (sub.Count > 0) { foreach (string m in sub) missing.Add(m); stop = true; return; }
                        // ;@LOI stops expansion with its text and loop suffix as the message. In
                        // normal runs Run then exits with 2 before any drawing is opened.
                        if (k == "LOI")
                        { fail("dòng " + (i + 1) + suffix + ": " + (expr.Length > 0 ? expr : ";@LOI")); stop = true; return; }
                        // ;@IN becomes one quoted token starting with EchoMark. Inner double
                        // quotes become single quotes, so the tokenizer keeps it whole and
                        // RunTokens prints it instead of submitting it.
                        outL.Add("\"" + EchoMark + RtProtect(expr).Replace('"', '\'') + "\"");  // giống (princ): ghi vào NHẬT KÝ lúc chạy
                        org.Add((i + 1) + suffix);
                    }
                }
                else
                {
                    // Missing names go straight into missing without stopping, so every missing
                    // parameter of the script is collected in one pass. Runtime ${@…} is encoded
                    // so its spaces do not split tokens.
                    outL.Add(RtProtect(SubstLine(lines[i], vars, missing, fail)));
                    org.Add((i + 1) + suffix);
                    // Caps the expanded script at 200000 lines, which bounds nested loops that
                    // multiply each other.
                    if (outL.Count > 200000) { fail("kịch bản mở rộng quá 200 000 dòng"); stop = true; return; }
                }
            }
        };
        emit(0, lines.Count, init, "");
        origin = org;
        return outL;
    }

    // ── Biểu thức điều kiện (;@NEU, ;@NEUBV, ;@DAT) ──
    /// <summary>So sánh trả 1/0, ghép bằng ||/or và &amp;&amp;/and; còn lại tính số. Không tính được → null + lỗi.</summary>
    public static double? Cond(string t, out string err)
    {
        err = null; t = (t ?? "").Trim();
        // Splits t at the given operators, but only outside parentheses. The result always has at
        // least one part, and a single part means no split happened.
        Func<string[], List<string>> kv = ops =>     // tách ở cấp ngoài cùng theo toán tử ưu tiên
        {
            var r = new List<string>(); int d = 0, last = 0;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '(') d++; else if (c == ')') d--;
                if (d != 0) continue;
                // Symbol operators match anywhere at depth 0. Word operators ("or", "and") must
                // not start the text and need a space before and after. Example: "color>1" is not
                // split at its "or", while "A>1 or B>2" is.
                foreach (string o in ops)
                    if (string.Compare(t, i, o, 0, o.Length, StringComparison.OrdinalIgnoreCase) == 0
                        && !(char.IsLetter(o[0]) && i == 0 || char.IsLetter(o[0]) && (i == 0 || t[i - 1] != ' ') || char.IsLetter(o[0]) && (i + o.Length == t.Length || t[i + o.Length] != ' ')))
                    { r.Add(t[last..i]); last = i + o.Length; i = last - 1; break; }
            }
            // The last piece is added even when empty. "A>1 ||" therefore gives an empty part,
            // which fails when evaluated.
            r.Add(t[last..]); return r;
        };
        // || and "or" are split first, so && and "and" bind tighter. "A or B and C" is read as A
        // or (B and C).
        foreach (string[] ops in new[] { new[] { "||", "or" }, new[] { "&&", "and" } })
        {
            var pts = kv(ops);
            if (pts.Count < 2) continue;
            // Every part is evaluated, with no short-circuit, and any part that fails to evaluate
            // makes the whole condition null with that part's error.
            bool or = ops[0] == "||", ac = !or;
            foreach (string p in pts)
            {
                double? v = Cond(p, out err); if (v == null) return null;
                bool b = Math.Abs(v.Value) > 1e-12;
                ac = or ? ac | b : ac & b;
            }
            return ac ? 1 : 0;
        }
        // The lazy first group finds the first operator, and two-character operators are tried
        // before single ones, so ">=" is not read as ">". Balanced parentheses on the left make
        // sure the operator is not inside a call.
        var m = Regex.Match(t, @"^(.*?)(>=|<=|<>|!=|==|>|<|=)(.*)$");
        if (m.Success && m.Groups[1].Value.Count(c => c == '(') == m.Groups[1].Value.Count(c => c == ')'))
        {
            double? x = ScriptCmds.Evaluate(m.Groups[1].Value, out err); if (x == null) return null;
            double? y = ScriptCmds.Evaluate(m.Groups[3].Value, out err); if (y == null) return null;
            // The tolerance scales with the larger operand, with a minimum of 1e-9. Example:
            // 0.1+0.2 compared with 0.3 differs by about 5.5e-17, so "=" is true. For 1e6 the
            // tolerance is 0.001.
            double d = x.Value - y.Value, ep = 1e-9 * Math.Max(1, Math.Max(Math.Abs(x.Value), Math.Abs(y.Value)));
            // "=" and "==" both fall to the default equality branch. "<>" and "!=" are the same
            // test.
            bool r = m.Groups[2].Value switch { ">" => d > ep, "<" => d < -ep, ">=" => d >= -ep, "<=" => d <= ep, "<>" or "!=" => Math.Abs(d) > ep, _ => Math.Abs(d) <= ep };
            return r ? 1 : 0;
        }
        // With no comparison or logic operator, the value itself is the result, and callers treat
        // anything other than zero as true.
        return ScriptCmds.Evaluate(t, out err);       // 0 sai / khác 0 đúng
    }

    /// <summary>
    /// A marker becomes one quoted token starting with RtMark. Inner double quotes are swapped for
    /// RtQMark so they cannot end the token early.
    /// </summary>
    static string RtMarker(string m) => "\"" + RtMark + m.Replace("\"", RtQMark.ToString()) + "\"";
    static string RtDecode(string s) => s.Replace(RtSpace, ' ').Replace(RtQMark, '"');

    /// <summary>Giữ nguyên <c>${@EXPR}</c> đến lúc chạy; trong EXPR: khoảng trắng → \x3, " → \x4.</summary>
    static string RtProtect(string l)
    {
        // Only the body of each ${@…} is encoded. Its spaces and quotes would otherwise split or
        // end the token before run time.
        if (l == null || l.IndexOf("${@", StringComparison.Ordinal) < 0) return l;
        return RtRe.Replace(l, m => "${@" + m.Groups[1].Value.Replace(' ', RtSpace).Replace('"', RtQMark) + "}");
    }

    /// <summary>Thay <c>${@EXPR}</c> trong dòng bằng giá trị lúc chạy (không tính được: giữ nguyên).</summary>
    static string RtSubst(Ctx x, string t)
        => RtRe.Replace(t, m => RtValue(x, RtDecode(m.Groups[1].Value).Trim()) ?? m.Value);

    /// <summary>Bỏ qua từ dòng <paramref name="i"/> tới END ghép cặp (hoặc tới ELSE cùng cấp).</summary>
    static int RtSkip(List<string> toks, int i, bool toElse)
    {
        // Starts at the token after IF or ELSE. Nested IF markers raise the depth, and only an END
        // or ELSE at depth 0 counts. Without a matching END it returns toks.Count, which ends the
        // token loop.
        int d = 0;
        for (; i < toks.Count; i++)
        {
            string t = toks[i];
            if (t.Length == 0 || t[0] != RtMark) continue;
            string k = t[1..];
            if (k.StartsWith("IF ", StringComparison.Ordinal)) d++;
            else if (k == "END") { if (d == 0) return i + 1; d--; }
            else if (k == "ELSE" && d == 0 && toElse) return i + 1;
        }
        return i;
    }

    /// <summary>
    /// Comma-separated patterns, each anchored, with * and ? as wildcards, ignoring case. Example:
    /// "A-*,TEXT" matches "A-WALL" and "text". A null pattern becomes "^$", which matches only an
    /// empty name.
    /// </summary>
    static Regex Wild(string pat) => new Regex(string.Join("|", (pat ?? "").Split(',').Select(s => "^"
        + Regex.Escape(s.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$")),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Hàm đếm bản vẽ: <c>DEM("lớp")</c> <c>DEMLOAI("LINE,TEXT")</c> <c>DEMBLOCK("tên")</c>
    /// <c>LOP("tên")</c> (1/0) <c>LAYOUT("tên")</c> <c>BLOCK("tên")</c> <c>SOLAYOUT()</c> <c>BIEN("LTSCALE")</c>
    /// <c>TEP("tệp")</c> <c>TENBV()</c> <c>DADOI()</c> <c>LOI()</c>. Trả null = không phải hàm.</summary>
    static object RtCall(Ctx x, string fn, string a)
    {
        // Returns an int count or 1/0 flag, a string, or null for an unknown name. RtPrep and
        // RtValue leave an unknown call as written.
        var doc = x.Doc;
        switch (fn.ToUpperInvariant())
        {
            // An entity without a layer is counted as layer "0". With no argument, every entity is
            // counted.
            case "DEM": { var r = Wild(string.IsNullOrEmpty(a) ? "*" : a);
                return doc.Entities.Count(e => r.IsMatch(e.Layer != null ? e.Layer.Name : "0")); }
            case "DEMLOAI": { var r = Wild(string.IsNullOrEmpty(a) ? "*" : a);     // LINE,TEXT = đối tượng thuộc 1 trong các loại
                return doc.Entities.Count(e => r.IsMatch(e.ObjectName ?? "")); }
            case "DEMBLOCK": { var r = Wild(string.IsNullOrEmpty(a) ? "*" : a);    // khối chèn vào (DEM chỉ xét LỚP)
                return doc.Entities.OfType<ACadSharp.Entities.Insert>().Count(b => b.Block != null && r.IsMatch(b.Block.Name)); }
            // LOP, BLOCK and LAYOUT return 1 or 0. BLOCK ignores names starting with '*', and
            // LAYOUT and SOLAYOUT leave out the Model layout.
            case "LOP": return doc.Layers.Any(l => Wild(a).IsMatch(l.Name)) ? 1 : 0;
            case "BLOCK": return doc.BlockRecords.Any(b => !b.Name.StartsWith("*") && Wild(a).IsMatch(b.Name)) ? 1 : 0;
            case "LAYOUT": return doc.Layouts.Any(l => !string.Equals(l.Name, "Model", StringComparison.OrdinalIgnoreCase)
                && Wild(a).IsMatch(l.Name)) ? 1 : 0;
            case "SOLAYOUT": return doc.Layouts.Count(l => !string.Equals(l.Name, "Model", StringComparison.OrdinalIgnoreCase));
            case "BIEN":       // biến Lorlefen như LISP getvar; lỗi → ném (kịch bản báo lỗi)
                // Reads the variable through the LISP getvar path with a script context. Any
                // failure is rethrown as InvalidOperationException, which RtCond and RtValue turn
                // into a script error.
                try { return Lisp.LispCad.GetVar(new ScriptCtx(x.C, "CORE", "CORE"), a ?? "", false) ?? ""; }
                catch (Exception e) { throw new InvalidOperationException("BIEN(\"" + a + "\"): " + e.Message); }
            // A relative path is resolved against the target drawing's folder, which is the /o
            // folder when one is given. Either a file or a folder counts as present.
            case "TEP": { string p = Path.IsPathRooted(a ?? "") ? a : Path.Combine(Path.GetDirectoryName(x.Target) ?? "", a ?? "");
                return File.Exists(p) || Directory.Exists(p) ? 1 : 0; }
            case "TENBV": return Path.GetFileName(x.Target);
            case "DADOI": return x.Ed.Modified ? 1 : 0;
            case "LOI": return x.R.Errors;
            default: return null;
        }
    }

    /// <summary>Số ra chữ (chuỗi giữ nguyên).</summary>
    static string RtNum(object v) => v is string s ? s : Convert.ToDouble(v, CI).ToString("0.######", CI);

    /// <summary>Thay hàm bản vẽ + biến lúc chạy / tham số kịch bản trong biểu thức.</summary>
    static string RtPrep(Ctx x, string expr)
    {
        // Each recognised call is replaced by its value in parentheses. A string result is
        // accepted only when it parses as a number. Text such as TENBV() inside a comparison
        // throws, with the call quoted in the message.
        string s = RtFn.Replace(expr, m =>
        {
            object v = RtCall(x, m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : null);
            if (v == null) return m.Value;
            if (v is string sv)
            {
                if (double.TryParse(sv, System.Globalization.NumberStyles.Float, CI, out double d)) return "(" + RtNum(d) + ")";
                throw new InvalidOperationException(m.Value + " là chữ \"" + v + "\" — không so sánh số được");
            }
            return "(" + RtNum(v) + ")";
        });
        // Bare names take runtime ;@DATBV values first, then /d parameters. Unknown names stay,
        // and the evaluator then rejects them. Example: DEM("TUONG")>N with 14 walls and N=10
        // becomes "(14)>(10)".
        return IdRe.Replace(s, id => x.Rt.TryGetValue(id.Value, out string yv) || x.O.Defs.TryGetValue(id.Value, out yv)
            ? "(" + yv + ")" : id.Value);
    }

    /// <summary>Điều kiện lúc chạy — null + lý do khi sai / biến lạ.</summary>
    static double? RtCond(Ctx x, string expr, out string err)
    {
        err = null;
        // Errors thrown while preparing the expression come back as null plus a message, and
        // RunTokens treats that as false.
        try { return Cond(RtPrep(x, expr), out err); }
        catch (InvalidOperationException e) { err = e.Message; return null; }
    }

    /// <summary>${@EXPR} ra giá trị: "chuỗi" → chuỗi bỏ ngoặc; hàm bản vẽ → giá trị; biến → giá trị; còn lại → số.</summary>
    static string RtValue(Ctx x, string expr)
    {
        // Tried in order: a quoted literal, then a call that spans the whole expression (so text
        // results like TENBV() are allowed), then a plain variable name, and finally a numeric
        // evaluation. A failure is logged through Err and returns null, and callers keep the
        // original text.
        try
        {
            if (expr.Length >= 2 && expr[0] == '"' && expr[^1] == '"') return expr[1..^1];
            var m = RtFn.Match(expr);
            if (m.Success && m.Index == 0 && m.Length == expr.Length)
            {
                object v = RtCall(x, m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : null);
                if (v != null) return RtNum(v);
            }
            if (Regex.IsMatch(expr, @"^[A-Za-z_][A-Za-z0-9_]*$")
                && (x.Rt.TryGetValue(expr, out string tv) || x.O.Defs.TryGetValue(expr, out tv))) return tv;
            double? d = Cond(RtPrep(x, expr), out string er);       // so sánh (1/0), số, sqrt(…)…
            if (d == null) { x.Err("${@ " + expr + "}: " + er); return null; }
            return d.Value.ToString("0.######", CI);
        }
        catch (InvalidOperationException e) { x.Err("${@ " + expr + "}: " + e.Message); return null; }
    }

    static bool IsEcho(string t) => t != null && t.Length > 0 && t[0] == EchoMark;

    // ${= …}: giá trị số từ biểu thức dùng tham số kịch bản, ví dụ ${= (W-100)/2}; ${TÊN}: tham số.
    static string SubstLine(string l, Dictionary<string, string> eff, ISet<string> missing, Action<string> fail)
    {
        // Lines without "${" come back as the same string without any regex work.
        if (l == null || l.IndexOf("${", StringComparison.Ordinal) < 0) return l;
        // ${= …} is replaced first, then ${NAME}. A numeric expression can therefore use plain
        // names but not nested ${…}. Example: W=5000 makes "${= W/2}" into "2500".
        l = ExprRe.Replace(l, m =>
        {
            string expr = m.Groups[1].Value;
            string miss = null;
            string e = IdRe.Replace(expr, id =>
            {
                string t = id.Value;
                // pi, e and x are left for the evaluator and never treated as parameters.
                if (t.Equals("pi", StringComparison.OrdinalIgnoreCase) || t.Equals("e", StringComparison.OrdinalIgnoreCase)
                    || t.Equals("x", StringComparison.OrdinalIgnoreCase)) return t;
                if (eff.TryGetValue(t, out string vv)) return "(" + vv + ")";
                miss = t; missing.Add(t); return t;
            });
            // If any name is missing, the whole ${=…} is left untouched and the name is recorded,
            // so the caller can report it instead of evaluating a half-substituted expression.
            if (miss != null) return m.Value;
            double? v = ScriptCmds.Evaluate(e, out string er);
            if (v == null) { fail("${=" + expr + "}: " + er); return m.Value; }
            return v.Value.ToString("0.######", CI);
        });
        // A ${NAME:-d} is resolved through eff only. Its default works because Expand put it into
        // the values beforehand; otherwise the name is recorded as missing and the text is left
        // unchanged.
        return DefRe.Replace(l, m =>
        {
            if (eff.TryGetValue(m.Groups[1].Value, out string v)) return v;
            missing.Add(m.Groups[1].Value);
            return m.Value;
        });
    }

    // ── đọc tệp kịch bản: UTF-8 (bỏ BOM) hoặc bộ mã mặc định ──
    static List<string> ReadLines(string path)
    {
        // The bytes are decoded as strict UTF-8, and the system default encoding is used when that
        // fails. A leading BOM is dropped either way.
        byte[] raw = File.ReadAllBytes(path);
        string text;
        try
        {
            text = new UTF8Encoding(false, true).GetString(raw);
            if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
        }
        catch (DecoderFallbackException) { text = Encoding.Default.GetString(raw); }
        // CRLF becomes LF before splitting. A file ending in a newline does not produce a trailing
        // empty line, which would otherwise become an extra Enter.
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    /// <summary>
    /// Controller messages starting with these prefixes count as errors on the drawing. All other
    /// messages are logged as information.
    /// </summary>
    static bool IsErrorNote(string m) =>
        m.StartsWith("; lỗi", StringComparison.Ordinal)
        || m.StartsWith("Không biết lệnh", StringComparison.Ordinal)
        || m.StartsWith("Lệnh AutoCAD \"", StringComparison.Ordinal)
        || m.StartsWith("LỖI", StringComparison.Ordinal)
        || m.StartsWith("LISP: lỗi", StringComparison.Ordinal)
        || m.StartsWith("Lorlefen đang ở CHẾ ĐỘ XEM", StringComparison.Ordinal);

    /// <summary>
    /// Per-drawing state created in RunOne and shared by RunTokens, Core, Save and the export
    /// helpers. Stop ends the token loop and skips the end-of-run saves and exports.
    /// </summary>
    sealed class Ctx
    {
        public Options O;
        public Out W;
        public FileResult R;
        public string Src, Target, OutDir;
        public ACadSharp.CadDocument Doc;
        public CadEditor Ed;
        public EditController C;
        public bool Stop;
        /// <summary>
        /// Holds the last controller message already logged. RunTokens clears it before each token,
        /// so the same message from a later token is logged again.
        /// </summary>
        public string LastMsg = "";
        public string Where;            // "tệp:dòng" đang xử lý (lỗi, cảnh báo)
        /// <summary>
        /// Raised by each SCRIPT and lowered by its SCRIPTEND marker.
        /// </summary>
        public int Depth;               // SCRIPT lồng nhau
        public readonly Dictionary<string, string> Rt = new(StringComparer.OrdinalIgnoreCase);  // biến gán lúc chạy (;@DATBV)
        /// <summary>
        /// Every error is counted, stored and printed even under /q. The first error under
        /// /stoponerror also sets Stop, and the token loop checks Stop before the next token.
        /// </summary>
        public void Err(string s)
        {
            if (Where != null) s = s + " [" + Where + "]";
            R.Errors++; R.Messages.Add("LỖI: " + s); W.Always("LỖI: " + s);
            if (O != null && O.StopOnError && !Stop) { Stop = true; W.Always("(/stoponerror: thôi kịch bản của bản vẽ này)"); }
        }
        /// <summary>
        /// Warnings are counted and stored but do not make the drawing fail. On the console they
        /// are hidden under /q.
        /// </summary>
        public void Warn(string s)
        {
            if (Where != null) s = s + " [" + Where + "]";
            R.Warnings++; R.Messages.Add("CẢNH BÁO: " + s); W.Warn(s);
        }
    }

    /// <summary>
    /// Primary-constructor writer: c is the console, file the optional log, and q the /q flag. Info
    /// and Warn respect q on the console only, and the log receives everything.
    /// </summary>
    sealed class Out(TextWriter c, TextWriter file, bool q)
    {
        public void Info(string s) { if (!q) c.WriteLine(s); if (file != null) file.WriteLine(s); }
        public void Always(string s) { c.WriteLine(s); if (file != null) file.WriteLine(s); }
        public void Error(string s) => Always("LỖI: " + s);
        public void Warn(string s) => Info("CẢNH BÁO: " + s);
    }

    public sealed class FileResult
    {
        public string Path;
        public bool Opened;
        /// <summary>
        /// A drawing passes only when it was opened and has no errors. Warnings do not affect this.
        /// </summary>
        public bool Ok => Opened && Errors == 0;
        public int Errors, Warnings, Tokens;
        public double Seconds;
        public int EntitiesBefore, EntitiesAfter, Layouts;
        public readonly List<string> Outputs = [];
        public readonly List<string> Messages = [];
        public readonly List<string[]> Qty = [];   // các dòng bóc khối lượng của bản vẽ này
    }

    /// <summary>Mở một bản vẽ, nạp LISP, chạy dãy lệnh, rồi lưu / xuất theo tham số.</summary>
    static FileResult RunOne(Options o, string src, string root, List<string> toks, List<string> where, Out w)
    {
        // Opens one drawing, sets up a headless editor and controller, loads LISP, runs the
        // tokens, then does the requested PNG, saves, exports and quantity take-off. It always
        // returns a result, with failures recorded as errors.
        var r = new FileResult { Path = src };
        var total = Stopwatch.StartNew();
        var x = new Ctx { O = o, W = w, R = r, Src = src };
        w.Info("");
        w.Info("=== " + src);
        try
        {
            // Outputs go next to the source by default. With /o they go into the same relative
            // subfolder as in RunChildren.
            x.OutDir = Path.GetDirectoryName(src);
            if (o.OutDir != null)
            {
                string sub = root != null ? Path.GetDirectoryName(Path.GetRelativePath(root, src)) : "";
                x.OutDir = Path.GetFullPath(string.IsNullOrEmpty(sub) ? o.OutDir : Path.Combine(o.OutDir, sub));
            }
            // QSAVE and /save write here. Without /o this is the source file itself, which Save
            // first backs up as .bak.
            x.Target = Path.Combine(x.OutDir, Path.GetFileName(src));
            var sw = Stopwatch.StartNew();
            // If the drawing cannot be opened, the result is returned at once with Opened false,
            // so the drawing fails without running anything.
            try { x.Doc = DalmerixCad.Open(src); }
            catch (Exception e) { x.Err("không mở được: " + e.Message); return r; }
            r.Opened = true;
            r.EntitiesBefore = x.Doc.Entities.Count();
            XrefCache.SetHost(x.Doc, src);
            var cs = CadScene.From(x.Doc, Path.GetFileName(src));
            x.Ed = new CadEditor(x.Doc, cs) { AfterStep = KtLinkAuto.Run };
            // The view has a fixed 1600×1000 size and is fitted to the visible extents only when
            // the scene has any, so an empty drawing keeps the default view.
            var view = new ViewXf { W = 1600, H = 1000, K = 1 };
            if (cs.Scene != null && cs.Scene.VisibleExtents(out double vl, out double vb, out double vr, out double vt))
                view.Fit(vl, vb, vr, vt);
            x.C = new EditController();
            x.C.Attach(x.Ed, view);
            x.C.NoAssistant = true;
            var ed = x.Ed;
            // The preview hook returns a thumbnail only for this run's document and null for any
            // other. finally clears it again.
            DalmerixCad.PreviewOf = (d, small) => !ReferenceEquals(d, ed.Doc) ? null : Thumbs.PreviewPng(ed.ModelCs.Scene, small, 256, 160);
            w.Info("Đã mở: " + x.Doc.Entities.Count() + " đối tượng Model, "
                + x.Doc.Layouts.Count(l => !string.Equals(l.Name, "Model", StringComparison.OrdinalIgnoreCase)) + " Layout — "
                + sw.Elapsed.TotalSeconds.ToString("0.0", CI) + " s");
            // Event handlers are attached before LISP loading, so messages and dialog requests
            // raised while loading are logged too.
            Hook(x);
            foreach (string f in o.Lisp) LoadLisp(x, Path.GetFullPath(f));
            // Copies are passed because SCRIPT inserts tokens into the list it runs. The shared
            // lists must stay intact for the next drawing.
            RunTokens(x, new List<string>(toks), new List<string>(where));
            r.EntitiesAfter = x.Doc.Entities.Count();
            r.Layouts = x.Doc.Layouts.Count(l => !string.Equals(l.Name, "Model", StringComparison.OrdinalIgnoreCase));
            if (o.Png && !x.Stop)
            {
                string png = Path.Combine(x.OutDir, Path.GetFileNameWithoutExtension(x.Target) + ".png");
                try
                {
                    Directory.CreateDirectory(x.OutDir);
                    SceneRenderer.SavePng(x.Ed.ModelCs.Scene, png, 1600, 1000, null);
                    x.R.Outputs.Add(png);
                    w.Info("Đã ghi ảnh xem nhanh " + png);
                }
                catch (Exception e) { x.Err("PNG: " + e.Message); }
            }
            // A command still waiting for input is cancelled with a warning before any saving, so
            // the drawing is saved without a half-finished command.
            if (!x.C.IsIdle)
            {
                x.Warn("kịch bản hết khi lệnh còn chờ nhập (\"" + x.C.Prompt + "\") — thôi lệnh");
                Esc(x);
            }
            // End actions run in this order: SAVEAS copy, then /save (only if modified), then PDF,
            // then DXF. They are all skipped once Stop is set by QUIT, a stopping command, or
            // /stoponerror.
            if (!x.Stop)
            {
                if (o.SaveAsVer != null) SaveAs(x, o.SaveAsVer, null);
                if (o.SaveAtEnd)
                {
                    if (x.Ed.Modified) Save(x, x.Target, null);
                    else w.Info("Bản vẽ không đổi — không lưu");
                }
                if (o.PdfMode != null) ExportPdf(x, o.PdfMode, null);
                if (o.Dxf) SaveAs(x, "DXF", null);
            }
            if (x.Ed.Modified && !x.Stop && !o.SaveAtEnd && o.SaveAsVer == null)
                w.Info("(bản vẽ có thay đổi chưa lưu — thêm QSAVE vào kịch bản hoặc /save nếu cần lưu)");
            // Runs only when the script finished normally and the controller is idle.
            if (o.Kl != null && !x.Stop && x.C.IsIdle)      // /kl: bóc khối lượng ra tệp tạm rồi đọc lại
            {
                string kl = Path.Combine(Path.GetTempPath(), "dcadkl_" + Guid.NewGuid().ToString("N") + ".csv");
                try
                {
                    // Runs the take-off command with a temporary CSV path and the answer "T". Its
                    // header row is skipped, and column 0 of each kept row is set to the source
                    // path.
                    RunTokens(x, new List<string> { "-KHOILUONG", kl, "T" }, new List<string> { "/kl", "/kl", "/kl" });
                    if (File.Exists(kl))
                        foreach (var row in ScriptCmds.KlParseCsv(File.ReadAllText(kl, Encoding.UTF8)).Skip(1))
                        {
                            if (row.Length >= ScriptCmds.KlCsvHeaders.Length) { row[0] = src; r.Qty.Add(row); }
                            else x.Err("/kl: không có kết quả khối lượng");
                        }
                }
                finally { try { File.Delete(kl); } catch { } }
            }
        }
        catch (Exception e) { x.Err("dừng vì lỗi: " + e.GetType().Name + " — " + e.Message); }
        finally
        {
            r.Seconds = total.Elapsed.TotalSeconds;
            DalmerixCad.PreviewOf = null;
        }
        return r;
    }

    /// <summary>
    /// Connects controller events to the log: messages and reports are printed, and dialog requests
    /// that cannot be shown headlessly are logged as errors on the drawing.
    /// </summary>
    static void Hook(Ctx x)
    {
        var c = x.C;
        c.StateChanged += () =>
        {
            string m = c.Message ?? "";
            // StateChanged can fire several times with the same message. Only a change from the
            // last logged text is written.
            if (m == x.LastMsg) return;
            x.LastMsg = m;
            if (m.Length == 0) return;
            foreach (string ln in m.Replace("\r", "").Split('\n'))
                if (IsErrorNote(m)) x.Err(ln); else x.W.Info(ln);
        };
        c.ReportRequested += (title, text) =>
        {
            x.W.Info("--- " + title);
            foreach (string ln in (text ?? "").Replace("\r", "").Split('\n')) x.W.Info(ln);
        };
        // UI commands are handled by OnUi, which saves, stops, writes DXF, or logs them as
        // skipped.
        c.UiCommandRequested += id => OnUi(x, id, null);
        c.PlotDialogRequested += () => x.Err("PLOT cần hộp thoại — dùng EXPORTPDF [A|T|L|E] [tệp.pdf]");
        // A page export requested by a command inside the controller goes straight to PDF at the
        // default path.
        c.PdfPagesRequested += (pages, name) => ExportPages(x, pages, null);
        c.HatchDialogRequested += () => x.Err("HATCH: hộp chọn mẫu không có khi chạy ngầm — dùng -HATCH");
        c.FurnDialogRequested += () => x.Err("lệnh đồ đạc cần hộp thư viện — bỏ qua");
        c.DoorDialogRequested += k => x.Err("lệnh cửa cần hộp thư viện — bỏ qua");
    }

    /// <summary>Thôi lệnh đang chạy: Esc, lệnh còn chờ thì Esc lần nữa.</summary>
    static void Esc(Ctx x)
    {
        // A second Escape is sent only if the first left a prompt open. Errors from cancelling are
        // ignored so cleanup can go on.
        try { x.C.Escape(); if (!x.C.IsIdle) x.C.Escape(); }
        catch { }
    }

    /// <summary>APPLOAD: nạp tệp AutoLISP qua nhân LISP chung.</summary>
    static void LoadLisp(Ctx x, string path)
    {
        // The file is loaded through the shared LISP loader, run as a script command on the
        // controller, so its C: commands can then be typed as tokens.
        x.W.Info("APPLOAD " + path);
        var f = new List<string> { path };
        try { x.C.RunScript(new ScriptCmds.Def { Id = "APPLOAD", Label = "APPLOAD", Run = ctx => Lisp.LispRun.Load(ctx, f, false) }); }
        catch (Exception e) { x.Err("nạp " + Path.GetFileName(path) + ": " + e.Message); }
        // A LISP file that leaves a prompt open is cancelled with a warning, so the first script
        // token reaches the command prompt.
        if (!x.C.IsIdle) { x.Warn("tệp LISP còn chờ nhập khi nạp — thôi"); Esc(x); }
    }

    /// <summary>
    /// Walks the token list with one shared index, which next and peek let Core advance to consume
    /// arguments. Each token is checked in turn as cancel, runtime marker, ${@…} substitution,
    /// echo, built-in command, or a plain submission to the controller.
    /// </summary>
    static void RunTokens(Ctx x, List<string> toks, List<string> where)
    {
        int i = 0;
        Func<string> next = () => i < toks.Count ? toks[i++] : null;
        Func<string> peek = () => i < toks.Count ? toks[i] : null;
        while (i < toks.Count && !x.Stop)
        {
            x.Where = i < where.Count ? where[i] : null;
            x.LastMsg = "";
            string token = toks[i++];
            x.R.Tokens++;
            // ^C counts as a token but acts only while a command is running. At the command prompt
            // it is ignored.
            if (FileOps6.IsCancel(token))
            {
                if (!x.C.IsIdle) { x.W.Info((x.C.Prompt ?? "").TrimEnd() + " ^C"); Esc(x); x.W.Info("*Thôi*"); }
                continue;
            }
            if (token.Length > 0 && token[0] == RtMark)   // dấu lúc chạy: IF / ELSE / END / SET — xét theo bản vẽ đang mở
            {
                string cmd = RtDecode(token[1..]);
                if (cmd.StartsWith("SET ", StringComparison.Ordinal))    // ;@DATBV TÊN biểu_thức
                {
                    // Name and value are split the same way Expand checked them. A value that
                    // fails leaves any earlier value of the name unchanged.
                    var m = Regex.Match(cmd[4..].Trim(), @"^([A-Za-z_][A-Za-z0-9_]*)\s*=?\s*(.*)$");
                    string v = RtValue(x, m.Groups[2].Value.Trim());
                    if (v != null) { x.Rt[m.Groups[1].Value] = v; x.W.Info("(;@DATBV " + m.Groups[1].Value + " = " + v + ")"); }
                    continue;
                }
                if (cmd.StartsWith("IF ", StringComparison.Ordinal))
                {
                    // An expression that fails is logged as an error and taken as false, so the
                    // ;@NEUBV branch is skipped.
                    double? v = RtCond(x, cmd[3..].Trim(), out string er);
                    if (v == null) x.Err(";@NEUBV " + cmd[3..].Trim() + ": " + er + " — coi là sai");
                    bool ok = v != null && Math.Abs(v.Value) > 1e-12;
                    x.W.Info("(;@NEUBV " + cmd[3..].Trim() + " → " + (ok ? "đúng" : "sai") + ")");
                    // When false, execution resumes after the matching ;@KHAC (the ELSE branch) or
                    // after END. When true, execution continues, and reaching ELSE later skips to
                    // END.
                    if (!ok) i = RtSkip(toks, i, true);          // sai: nhảy tới ELSE / END — lệnh trong nhánh KHÔNG chạy
                }
                else if (cmd == "ELSE") i = RtSkip(toks, i, false);   // hết nhánh đúng: bỏ tới END của khối
                else if (cmd == "SCRIPTEND") x.Depth--;
                continue;
            }
            // Runtime values are substituted per token, just before use, so they reflect the
            // drawing as it is at that moment.
            if (token.IndexOf("${@", StringComparison.Ordinal) >= 0) token = RtSubst(x, token);   // ${@EXPR} trong lệnh thường
            if (IsEcho(token))
            {
                x.W.Always("» " + token[1..]);         // ;@IN …
                x.R.Messages.Add("IN: " + token[1..]);
                continue;
            }
            // Single-line text mode is cleared whenever a new command starts, so -TEXT affects
            // only the command it started.
            if (x.C.IsIdle) x.C.SingleLineText = false;
            string ptxt = x.C.IsIdle ? "Lệnh: " : (x.C.Prompt ?? "").TrimEnd() + " ";
            // lệnh do chế độ chạy ngầm tự làm (lưu, xuất, nạp, thôi…)
            if (x.C.IsIdle && !token.StartsWith("("))
            {
                // Built-in commands are recognised only at the command prompt, and never for LISP
                // expressions. A word such as SAVE typed as an answer to a prompt goes to the
                // running command.
                string ut0 = EditController.StripCmdPrefix(token.Trim());
                // Injected tokens go in at the current position, so a sub-script runs before the
                // rest of this one. The label list is inserted at the same place to keep it
                // parallel.
                if (Core(x, ut0.ToUpperInvariant(), next, peek, (l, wl) => { toks.InsertRange(i, l); where.InsertRange(Math.Min(i, where.Count), wl); })) continue;
            }
            x.W.Info(ptxt + token);
            try
            {
                // A non-null result is logged as a LISP error on the drawing.
                string misser = FileOps6.SubmitScriptToken(x.C, token);
                if (misser != null) x.Err("LISP: " + misser);
            }
            catch (ViewOnlyException ve) { x.Err(ve.Message); Esc(x); }
            catch (Exception e) { x.Err(e.GetType().Name + " — " + e.Message); Esc(x); }
        }
    }

    /// <summary>Lệnh Lorlefen do chế độ này làm. Trả true = đã xử lý (tiêu cả đối số).</summary>
    static bool Core(Ctx x, string u, Func<string> next, Func<string> peek, Action<List<string>, List<string>> inject)
    {
        // u is the upper-cased token after StripCmdPrefix. Arguments are taken from the following
        // tokens through next and peek, as if typed at later prompts.
        switch (u)
        {
            // Always saves to Target, even when nothing changed. Save itself checks view-only mode
            // and data loss.
            case "QSAVE": case "SAVE": case "LUU":
                x.W.Info("Lệnh: " + u);
                Save(x, x.Target, null);
                return true;

            case "SAVEAS": case "LUUTHANH":
            {
                string ver = next() ?? "";
                string fileArg = null;
                x.W.Info("Lệnh: SAVEAS " + ver);
                // A first argument that is neither a version nor DXF is taken as the file name.
                // Examples: "SAVEAS 2013 a.dwg" gives version 2013 and a.dwg; "SAVEAS a.dwg" gives
                // the current version and a.dwg.
                if (ParseVer(ver) == null && !IsDxfWord(ver) && ver.Length > 0) { fileArg = ver; ver = ""; }   // SAVEAS tệp không kèm phiên bản
                // A number after DXF is consumed and ignored, since DXF is always written as one
                // version. "SAVEAS DXF 2013 a.dxf" writes a.dxf.
                if (IsDxfWord(ver) && peek() != null && int.TryParse(peek(), out _)) next();                 // DXF [2013]
                // An empty file token, an Enter, gives an empty name, and SaveAs then picks its
                // default path.
                if (fileArg == null) fileArg = next() ?? "";   // AutoCAD: hỏi kiểu rồi tên tệp ở lần hỏi sau
                SaveAs(x, ver, fileArg);
                return true;
            }

            case "EXPORTPDF": case "XUATPDF":
            {
                string mode = "A";
                string p = peek() ?? "";
                // An optional one-letter mode comes first; an empty token (Enter) is consumed as
                // the default A. A following token is taken as the file name only if it ends in
                // .pdf.
                if (p.Length == 1 && "ATLEatle".IndexOf(p[0]) >= 0) { mode = p.ToUpperInvariant(); next(); }
                else if (p.Length == 0) next();
                string file = null;
                if (peek() != null && peek().EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) file = next();
                x.W.Info("Lệnh: EXPORTPDF " + mode + (file != null ? " " + file : ""));
                ExportPdf(x, mode, file);
                return true;
            }

            case "DXFOUT":
            {
                // DXFOUT [tên.dxf] [phiên bản]
                string file = peek() != null && peek().EndsWith(".dxf", StringComparison.OrdinalIgnoreCase) ? next() : null;
                // Without a .dxf name, one empty token (Enter) is consumed. A numeric version
                // after it is also consumed and ignored.
                if (file == null && peek() == "") next();     // mặc định: Enter
                if (peek() != null && int.TryParse(peek(), out _)) next();
                x.W.Info("Lệnh: DXFOUT" + (file != null ? " " + file : ""));
                SaveAs(x, "DXF", file);
                return true;
            }

            case "APPLOAD":
            {
                // Takes the next token, whatever it is, as the file. A relative name is resolved
                // against the output folder.
                string f = next();
                if (!string.IsNullOrEmpty(f)) LoadLisp(x, Resolve(x, f));
                else x.Err("APPLOAD cần tên tệp .lsp ở lần gõ sau");
                return true;
            }

            case "NEW": case "QNEW": case "OPEN": case "MO": case "CLOSEALL":
                x.Err(u + ": mỗi lần chạy ngầm làm trên bản vẽ đang mở — liệt kê bản vẽ bằng /i. Dừng kịch bản của bản vẽ này.");
                // Stop also skips the end-of-run saves for this drawing. Other drawings are not
                // affected.
                x.Stop = true;           // mở / đóng bản vẽ khác lúc chạy = phiên khác
                return true;

            case "CTAB":     // CTAB tên: chuyển việc vẽ sang Layout; Model trở về Mô hình
            case "PSPACE": case "PS": case "MSPACE": case "MS":
            {
                ACadSharp.Tables.BlockRecord want = null;
                string nm = null;
                if (u == "CTAB")
                {
                    // "Model" or "Mô hình" selects model space. Any other name must match a layout
                    // with its own block, ignoring case.
                    nm = (next() ?? "").Trim().Trim('"');
                    if (nm.Equals("Model", StringComparison.OrdinalIgnoreCase) || nm.Equals("Mô hình", StringComparison.OrdinalIgnoreCase))
                        want = x.Doc.ModelSpace;
                    else
                    {
                        var lo = x.Doc.Layouts.FirstOrDefault(q => string.Equals(q.Name, nm, StringComparison.OrdinalIgnoreCase) && q.AssociatedBlock != null);
                        if (lo != null) want = lo.AssociatedBlock;
                    }
                    if (want == null)
                    {
                        // An unknown layout is reported with the list of existing names, but the
                        // script continues in the current space.
                        x.Err("CTAB: không có Layout \"" + nm + "\" (có: " + string.Join(", ", x.Doc.Layouts.Select(q => q.Name)) + ")");
                        return true;
                    }
                }
                else if (u == "MSPACE" || u == "MS") want = x.Doc.ModelSpace;
                else
                {
                    // PSPACE: đang ở Layout thì giữ; ngược lại lấy Layout đầu tiên theo thứ tự thẻ
                    if (x.Ed.Space != null && x.Ed.Space != x.Doc.ModelSpace) want = x.Ed.Space;
                    else
                    {
                        // When already on a layout, PSPACE stays there. Otherwise it takes the
                        // layout with the lowest tab order.
                        var lo = x.Doc.Layouts.Where(q => q.AssociatedBlock != null && q.AssociatedBlock != x.Doc.ModelSpace)
                            .OrderBy(q => q.TabOrder).FirstOrDefault();
                        if (lo != null) want = lo.AssociatedBlock;
                    }
                    if (want == null) { x.Err("PSPACE: bản vẽ chưa có Layout"); return true; }
                }
                // After switching space, the view is refitted to the visible extents of the new
                // space, when it has any.
                x.Ed.SetSpace(want);
                // như chuyển Layout trong Lorlefen: vừa khung nhìn vào nội dung
                if (x.Ed.Cs.Scene != null && x.Ed.Cs.Scene.VisibleExtents(out double rl, out double rb, out double rr, out double rt))
                    x.C.View.Fit(rl, rb, rr, rt);
                string where = want == x.Doc.ModelSpace ? "Mô hình" : "Layout " + (x.Doc.Layouts.FirstOrDefault(q => q.AssociatedBlock == want)?.Name ?? want.Name);
                x.W.Info("Lệnh: " + u + (nm != null ? " " + nm : "") + " — đang làm trên " + where);
                return true;
            }

            case "QUIT": case "EXIT": case "CLOSE": case "THOAT": case "QQUIT":
            {
                // AutoCAD hỏi Y/N ở lần gõ sau: tiêu câu trả lời, thôi bản vẽ không lưu
                string q2 = peek();
                // A following Y, N or YES answer, with or without a leading underscore, is
                // consumed. Any answer ends the drawing without saving, and /save is skipped too
                // because Stop is set.
                if (q2 != null && (q2.TrimStart('_').Equals("Y", StringComparison.OrdinalIgnoreCase)
                    || q2.TrimStart('_').Equals("N", StringComparison.OrdinalIgnoreCase)
                    || q2.TrimStart('_').Equals("YES", StringComparison.OrdinalIgnoreCase))) next();
                x.W.Info("Lệnh: " + u + (x.Ed.Modified ? " — bỏ thay đổi chưa lưu" : ""));
                x.Stop = true;
                return true;
            }

            case "PLOT": case "-PLOT": case "EXPORT": case "PUBLISH": case "-PUBLISH":
            case "INBO": case "IN": case "-EXPORT": case "PDF":
                // Plot and export prompts cannot be answered headlessly. The drawing stops so
                // later commands do not run in a wrong state.
                x.Err(u + ": lời nhắc in của AutoCAD không giả lập được khi chạy ngầm — dùng EXPORTPDF [A|T|L|E] [tệp.pdf]. Dừng kịch bản của bản vẽ này.");
                x.Stop = true;
                return true;

            case "ETRANSMIT":
            {
                string zip = peek() != null && peek().EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? next() : null;
                // A given .zip name is resolved against the output folder. Without one, the
                // archive is named after the target drawing and placed in the output folder.
                string dest = zip != null ? Resolve(x, zip) : Path.Combine(x.OutDir, Path.GetFileNameWithoutExtension(x.Target) + ".zip");
                x.W.Info("Lệnh: ETRANSMIT " + dest);
                try
                {
                    var rep = FileOps6.Etransmit(x.Doc, x.Src, Path.GetFileNameWithoutExtension(x.Target), dest);
                    x.R.Outputs.Add(dest);
                    foreach (string ln in (rep ?? "").Replace("\r", "").Split('\n'))
                        if (ln.Length > 0) x.W.Info(ln);
                }
                catch (Exception e) { x.Err("ETRANSMIT: " + e.Message); }
                return true;
            }

            case "-SCRIPT":
            case "SCRIPT":
            case "SCR":
            {
                string f = next();
                x.W.Info("Lệnh: SCRIPT " + f);
                if (string.IsNullOrWhiteSpace(f)) { x.Err("SCRIPT cần tên tệp .scr ở lần gõ sau"); return true; }
                f = Resolve(x, f.Trim().Trim('"'));
                // ".scr" is added only when the name lacks it and does not exist as written. A
                // relative name is resolved against the output folder, not the main script's
                // folder.
                if (!f.EndsWith(".scr", StringComparison.OrdinalIgnoreCase) && !File.Exists(f)) f += ".scr";
                if (!File.Exists(f)) { x.Err("SCRIPT: không thấy " + f); return true; }
                // Depth is raised for each SCRIPT and lowered when its tokens end. More than 8
                // levels are refused, which stops a script from calling itself forever.
                if (++x.Depth > 8) { x.Depth--; x.Err("SCRIPT lồng quá 8 cấp — bỏ " + f); return true; }
                // The sub-script is expanded with /d values only; runtime ;@DATBV values are not
                // visible at this stage. Syntax errors land in missing and are reported in the
                // same message.
                var missing = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                var more = new List<string>();
                var moreW = new List<string>();
                AddTokens(more, moreW, ReadLines(f), x.O.Defs, missing, null, Path.GetFileName(f) + ":");
                if (missing.Count > 0) { x.Depth--; x.Err("SCRIPT " + Path.GetFileName(f) + " dùng tham số chưa truyền: " + string.Join(", ", missing)); return true; }
                // The SCRIPTEND marker lowers Depth once the injected tokens have run. Every path
                // that raised Depth without injecting has already lowered it again.
                more.Add(RtMark + "SCRIPTEND"); moreW.Add(Path.GetFileName(f) + ":");
                inject(more, moreW);
                return true;
            }

            case "-TEXT":
                x.W.Info("Lệnh: -TEXT");
                // The flag makes the controller take text on a single line, and RunTokens clears
                // it at the next command prompt.
                x.C.SingleLineText = true;
                {
                    string misser = FileOps6.SubmitScriptToken(x.C, "TEXT");
                    if (misser != null) x.Err(misser);
                }
                return true;
        }
        return false;
    }

    /// <summary>Nút / lệnh không có dòng lệnh: phần dùng được khi chạy ngầm.</summary>
    static void OnUi(Ctx x, string id, string arg)
    {
        // Saves, stops and DXF export work headlessly. A short list of view-only commands is only
        // warned about, and any other UI command is an error on the drawing.
        switch (id)
        {
            case "QSAVE": case "SAVE":
                Save(x, x.Target, null); break;
            case "CLOSE": case "EXIT": case "QUIT":
                x.W.Info(id + " — thôi bản vẽ"); x.Stop = true; break;
            case "DXFOUT":
                SaveAs(x, "DXF", null); break;
            case "LIVE3D": case "PAN": case "TEXTSCR": case "COPYHIST": case "CLEANSCREENON": case "BLOCKSPALETTE":
            case "CLEANSCREENOFF": case "PROJECTBROWSER": case "SECTIONBOX": case "DSETTINGS":
                x.Warn("\"" + id + "\" chỉ có nghĩa trong cửa sổ — bỏ qua"); break;
            default:
                x.Err("lệnh \"" + id + "\" cần hộp thoại / cửa sổ — bỏ qua khi chạy ngầm");
                break;
        }
    }

    /// <summary>Đường dẫn trong kịch bản: tương đối thì theo thư mục đầu ra (hoặc thư mục bản vẽ).</summary>
    static string Resolve(Ctx x, string f)
    {
        f = f.Trim();
        // A relative path is resolved against the output folder, which is the /o folder when given
        // and the drawing's own folder otherwise. An absolute path is kept as written.
        if (!Path.IsPathRooted(f)) return Path.GetFullPath(Path.Combine(x.OutDir, f));
        return f;
    }

    /// <summary>
    /// Accepts "DXF" or "_DXF" in any case, ignoring surrounding spaces.
    /// </summary>
    static bool IsDxfWord(string a) => a != null && a.Trim().TrimStart('_').Equals("DXF", StringComparison.OrdinalIgnoreCase);

    /// <summary>"2018"… → phiên bản DWG; null nếu không phải tên phiên bản.</summary>
    public static ACadSharp.ACadVersion? ParseVer(string a)
    {
        if (string.IsNullOrWhiteSpace(a)) return null;
        // Leading underscores, then an "LT" prefix, then an "R" prefix are stripped. Example:
        // "_R2013" becomes "2013", which matches a version label or enum name from the save-as
        // list.
        string s = a.Trim().TrimStart('_').ToUpperInvariant();
        if (s.StartsWith("LT")) s = s[2..];
        if (s.StartsWith("R")) s = s[1..];
        foreach (var v in DalmerixCad.SaveAsVersions)
            if (s == DalmerixCad.VersionLabel(v) || s == v.ToString()) return v;
        return s switch   // AutoCAD 2019–2026 ghi DWG AC1032 — Lorlefen lưu là 2018
        {
            "2019" or "2020" or "2021" or "2022" or "2023" or "2024" or "2025" or "2026"
                => ACadSharp.ACadVersion.AC1032,
            _ => null,
        };
    }

    /// <summary>
    /// DXF is always written as AC1032. A blank version means the drawing's current version. A
    /// version name that is not recognised is an error, and nothing is written.
    /// </summary>
    static void SaveAs(Ctx x, string ver, string file)
    {
        bool dxf = IsDxfWord(ver);
        var v = dxf ? (ACadSharp.ACadVersion?)ACadSharp.ACadVersion.AC1032 : ParseVer(ver);
        if (!dxf && !string.IsNullOrWhiteSpace(ver) && v == null)
        {
            x.Err("SAVEAS: phiên bản \"" + ver + "\" không có — 2018 / 2013 / 2010 / 2007 / 2004 / 2000 / DXF");
            return;
        }
        string path;
        // Without a file name: DXF goes to stem.dxf in the output folder. A different version
        // without /o goes to stem_LABEL.dwg, so the source is not replaced. Otherwise the file
        // goes to Target.
        if (string.IsNullOrWhiteSpace(file))
        {
            string stem = Path.GetFileNameWithoutExtension(x.Src);
            if (dxf) path = Path.Combine(x.OutDir, stem + ".dxf");
            else if (v.HasValue && v != x.Doc.Header.Version && x.O.OutDir == null)
                path = Path.Combine(x.OutDir, stem + "_" + DalmerixCad.VersionLabel(v.Value) + ".dwg");
            else path = x.Target;
        }
        else path = Resolve(x, file);
        // The extension is forced to match the format: "a" becomes "a.dwg", and "a.dwg" saved as
        // DXF becomes "a.dxf".
        if (dxf && !path.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)) path = Path.ChangeExtension(path, ".dxf");
        if (!dxf && !path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) path += ".dwg";
        Save(x, path, v);
    }

    /// <summary>
    /// Returns false without writing when view-only mode blocks it, or when data would be lost and
    /// /force is not set. Under /force the loss is written as a warning and the save goes ahead.
    /// </summary>
    static bool Save(Ctx x, string path, ACadSharp.ACadVersion? ver)
    {
        bool dxf = path.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase);
        var v = ver ?? x.Doc.Header.Version;
        if (LorlefenLic.ViewOnly && (x.Ed.RealEdits || x.Ed.ViewOnlyTainted))
        {
            x.Err("không lưu " + path + ": Lorlefen đang ở CHẾ ĐỘ XEM (" + LorlefenLic.Status(false).Text + ") — kích hoạt bản quyền để lưu bản vẽ đã sửa");
            return false;
        }
        var gone = new List<string>();
        // Content that cannot be written in the chosen format, plus any DWG version loss, is
        // collected first, so one message lists everything that would be lost.
        string why = DalmerixCad.UnwritableText(x.Doc, dxf, v);
        if (why != null) gone.Add(why + " không ghi lại được");
        if (!dxf) gone.AddRange(DalmerixCad.LossOnSave(x.Doc, v));
        if (gone.Count > 0)
        {
            if (!x.O.Force) { x.Err("không lưu " + path + ": lưu sẽ MẤT " + string.Join("; ", gone) + " — thêm /force nếu chấp nhận"); return false; }
            x.Warn("lưu với /force — mất " + string.Join("; ", gone));
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A .bak copy is made only when overwriting the source drawing itself, and never for a
            // file just created with /new.
            if (!x.O.NewFiles.Any(nf => string.Equals(Path.GetFullPath(nf), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                && File.Exists(path) && string.Equals(Path.GetFullPath(path), Path.GetFullPath(x.Src), StringComparison.OrdinalIgnoreCase))
                File.Copy(path, Path.ChangeExtension(path, ".bak"), true);
            var sw = Stopwatch.StartNew();
            DalmerixCad.Save(x.Doc, path, v);
            // The drawing counts as saved only when written to Target. Copies saved elsewhere
            // leave it modified, so a later /save still writes Target.
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(x.Target), StringComparison.OrdinalIgnoreCase))
                x.Ed.MarkSaved();
            x.R.Outputs.Add(path);
            x.W.Info("Đã lưu " + path + " (" + (dxf ? "DXF" : "DWG " + DalmerixCad.VersionLabel(v))
                + ", " + sw.Elapsed.TotalSeconds.ToString("0.0", CI) + " s)");
            return true;
        }
        catch (Exception e) { x.Err("không lưu được " + path + ": " + e.Message); return false; }
    }

    /// <summary>Xuất PDF không hộp thoại: A = tự chọn, T = Model (tờ ghép), L = Layout, E = Model (toàn bộ).</summary>
    static void ExportPdf(Ctx x, string mode, string file)
    {
        // Modes fall back in turn: A tries model sheets, then layouts, then the whole model. T, L
        // and E each try only their own source.
        List<PlotPage> pages = null;
        string what = null;
        if (mode == "A" || mode == "T")
        {
            pages = Plot.ModelSheets(x.Doc);                 // tờ ghép (khung Dalmerix trong Model)
            what = "tờ ghép Model";
        }
        if (pages == null || pages.Count == 0)
        {
            if (mode == "A" || mode == "L")
            {
                pages = Plot.LayoutPages(x.Doc);             // Layout của bản vẽ
                what = "Layout";
            }
        }
        if (pages == null || pages.Count == 0)
        {
            if (mode == "A" || mode == "E")
            {
                // không có tờ ghép / Layout: lấy toàn bộ hình, A3 vừa khổ
                pages = new List<PlotPage>();
                var scMdl = x.Ed.ModelCs.Scene;
                if (scMdl != null && scMdl.VisibleExtents(out double l, out double b, out double r, out double t))
                {
                    var p0 = Plot.Papers[2];                 // A3
                    // Orientation is chosen by comparing the height of the extents with their
                    // width, and the paper sides are swapped to match. An empty model adds no
                    // page, and the export then fails with "bản vẽ trống".
                    bool land = (t - b) > (r - l);
                    pages.Add(new PlotPage { Name = "Toàn bộ", X0 = l, Y0 = b, X1 = r, Y1 = t,
                        PW = land ? p0.Item3 : p0.Item2, PH = land ? p0.Item2 : p0.Item3, K = 0 });
                }
                what = "toàn bộ hình";
            }
        }
        if (pages == null || pages.Count == 0)
        { x.Err("EXPORTPDF " + mode + ": không có trang nào (" + (mode == "T" ? "không có tờ ghép" : mode == "L" ? "không có Layout có nội dung" : "bản vẽ trống") + ")"); return; }
        ExportPages(x, pages, file, what);
    }

    /// <summary>Xuất các trang đã cho ra PDF (EXPORTPDF và lệnh xuất trang của nhân dùng chung). <paramref name="what"/>: ghi chú trang cho nhật ký.</summary>
    static void ExportPages(Ctx x, List<PlotPage> pages, string file, string what = null)
    {
        // Without a file name, the PDF is named after the source drawing and placed in the output
        // folder. A given name is resolved like other script paths.
        string path = string.IsNullOrWhiteSpace(file) ? Path.Combine(x.OutDir, Path.GetFileNameWithoutExtension(x.Src) + ".pdf") : Resolve(x, file);
        // PDF đen trắng, không hộp thoại
        var opt = new PlotOpts { Mono = true, DwgDir = Path.GetDirectoryName(x.Src), DwgName = x.Src };
        // có trang Layout: xuất theo cảnh ModelCs; không thì theo cảnh đang làm
        var sc = pages.Any(p => p.Layout != null) ? x.Ed.ModelCs : x.Ed.Cs;
        // Layout pages are drawn from the model scene. Other pages use whichever space the script
        // switched to last.
        var sw = Stopwatch.StartNew();
        string misser;
        try { misser = Plot.Pdf(sc, pages, opt, path); }
        catch (Exception e) { misser = e.Message; }
        // A returned message, an exception, or a missing file after export all count as a failure,
        // and no output is recorded.
        if (misser != null || !File.Exists(path)) { x.Err("EXPORTPDF: " + (misser ?? "không tạo được tệp") + " — " + path); return; }
        x.R.Outputs.Add(path);
        x.W.Info("Đã xuất PDF " + path + " — " + pages.Count + " trang" + (what != null ? " (" + what + ")" : "")
            + ", " + sw.Elapsed.TotalSeconds.ToString("0.0", CI) + " s");
    }
}
}
