/*
 * Supplies the data for a component input form, keyed by a short type string: Def returns a new
 * dictionary of default numeric values, and Sch returns an array of titled field groups for the
 * same type. Both switch on the same seven keys ("cot", "san", "vach", "lanhto", "ovang", "thang",
 * "be") and return null for any other string, so callers must check for null before use. Sch
 * fields name their values with the same keys that Def fills, such as "b" and "h" for "cot",
 * though a Def dictionary can hold keys that no field shows, such as "kS1" and "cTop" for "cot".
 * Neither method keeps state, and each call builds fresh objects, so the methods can be called in
 * any order.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

/// <summary>Dữ liệu form nhập liệu cấu kiện.</summary>
public static class BodyDefs
{
    /// <summary>
    /// Short builder for one form field that keeps the long Sch tables readable: most fields are
    /// millimetre numbers, so unit defaults to "mm" and kind to "num", and only the odd ones pass
    /// more arguments. The kinds used in Sch are "num", "int", "sel", "bool", "dia" and "m".
    /// Selects and diameters pass an empty unit, and "sel" fields get their option values and
    /// labels from Opt, which is chained onto the returned Fld.
    /// </summary>
    private static Fld F(string k, string l, string u = "mm", string t = "num")
        => new(k, l, u, t);

    private static Dictionary<string, double> D(params object[] kv)
    {
        // A new dictionary on every call with the default string comparer, which is ordinal and
        // case-sensitive. This keeps "H" (storey height) and "h" (section side) as separate
        // entries in the "cot" defaults.
        var d = new Dictionary<string, double>();
        // Steps two at a time, and i + 1 < kv.Length stops before a key that has no value, so an
        // odd-length list silently drops its last element. Example: D("b", 220, "h", 300) sets
        // d["b"] = 220.0 at i = 0 and d["h"] = 300.0 at i = 2, then stops at i = 4 because 5 < 4
        // is false. A null key casts to null and makes the indexer throw ArgumentNullException.
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = System.Convert.ToDouble(kv[i + 1]);
        // The caller owns the returned dictionary. Def is an expression-bodied switch that calls D
        // again on each call, so a caller that edits the defaults it got does not change what
        // later Def calls return.
        return d;
    }

    /// <summary>Giá trị mặc định của một cấu kiện trong form nhập liệu (null nếu không có loại).</summary>
    public static Dictionary<string, double> Def(string type) => type switch
    {
        "cot"    => D("b", 220, "h", 300, "nt", 1, "H1", 0, "H", 3300, "hd", 400,
                      "cotChan", 0.0, "a", 25, "nB", 2, "nH", 3, "dM", 16, "top", 0,
                      "dd", 6, "s1", 100, "s2", 200, "lz", 0, "moc", 0, "kNoi", 0, "kKhe", 10,
                      "sm", 300,
                      "chan", 0, "hdChan", 0, "dCho", 0, "kS1", 1, "kS5", 5, "cTop", 70,
                      "rau", 0, "hsTren", 0, "hinh", 0, "tb", 0, "th", 0),
        "san"    => D("kieu", 0, "Lx", 3600, "Ly", 4200, "t", 100, "bd", 220, "hdam", 400, "a", 20,
                      "neo", 900,   // neo ban công: neo thép lớp trên vào sàn trong (từ trục gối)
                      "d1", 8, "s1", 200, "d2", 8, "s2", 200, "dm", 8, "sm", 200, "kM", 0.25, "dp", 6,
                      "sp", 250, "lop", 0, "d3", 8, "s3", 200, "d4", 8, "s4", 200),
        "vach"   => D("L", 2000, "t", 200, "H", 3300, "hd", 400, "cotChan", 0.0, "a", 20,
                      "dv", 12, "sv", 200, "dn", 10, "sn", 200, "dc", 6, "ac", 400,
                      "bien", 1, "lb", 400, "nbN", 6, "db", 16, "dbd", 8, "sbd", 150,
                      "dv2", 0, "sv2", 0, "dt", 0, "st", 0, "ht", 1200,
                      "hGM", 600, "aGM", 50, "tSH", 250, "hGo", 100, "moc", 200, "chan", 200,
                      "dTop", 100, "kNoi", 0, "goc", 500, "cho", 1),
        "lanhto" => D("L", 1200, "g", 200, "b", 220, "h", 200, "a", 20,
                      "n1", 2, "d1", 12, "n2", 2, "d2", 10, "dd", 6, "sd", 150,
                      "dmoc", 0),
        "ovang"  => D("L", 1500, "B", 600, "t1", 100, "t2", 80, "bd", 220, "hd", 300, "a", 30,
                      "d1", 8, "s1", 150, "neo", 600, "d2", 6, "s2", 200,
                      "go", 0, "hg", 150, "bg", 80,
                      "goc", 0, "hr", 0, "d3", 0, "s3", 200, "nd", 0, "ts", 140, "ngoai", 0,
                      "vom", 0, "he", 0, "ov", 450, "hip1", 1, "hip2", 1, "tw", 150, "vong", 0),
        "thang"  => D("kieu", 0, "nb", 10, "nb2", 0, "khe", 100, "hb", 165, "bb", 270,
                      "B", 1100, "t", 120, "Lcn", 1200, "a", 20, "d1", 10, "s1", 150, "dm", 8, "sm", 200,
                      "kM", 0.25, "dp", 6, "sp", 250, "loai", 3, "quay", 0, "chieu", 0,
                      "nT", 21, "Ht", 3600, "k90", 3, "k180", 5, "lw", 1600, "ld", 1600, "lt", 200,
                      "Rn", 1200, "R0", 150, "goc", 330, "bac", 0, "gt", 110, "cn2", 1,
                      "dc", 8, "sc", 200, "bd", 220, "hd", 350, "gd", 200,
                      "nDb", 2, "dDb", 14, "nDt", 2, "dDt", 12, "dd", 6, "sd", 150,
                      "ntru", 6, "dtru", 16, "dtd", 8, "stru", 150, "tb", 120, "nbac", 3, "db", 12),
        "be"     => D("kieu", 0, "L", 2400, "B", 1400, "H", 1500, "cotNap", 0.0, "tw", 200, "tb", 200, "tc", 120,
                      "ext", 100, "tl", 100, "a", 30, "nv", 0, "L1", 1200, "L2", 600, "tv", 150, "mh", 600,
                      "d1", 12, "s1", 200, "d2", 12, "s2", 200, "d3", 12, "s3", 200,
                      "d4", 10, "s4", 200, "d5", 10, "s5", 150, "nt", 0, "d6", 8, "s6", 200, "dg", 12, "ng", 2),
        _        => null,
    };

    /// <summary>Sơ đồ form nhập liệu theo loại cấu kiện (null nếu không có loại).</summary>
    public static Grp[] Sch(string type) => type switch
    {
        "cot" => new[]
        {
            new Grp("Tiết diện, chiều cao", new[]
            {
                F("hinh", "Hình tiết diện", "", "sel").Opt(new[] { 0.0, 1, 2 }, ColShape.Names),
                F("b", "Cạnh b (phương X) · tròn: đường kính D · chữ L: cạnh ngoài b", "mm"),
                F("h", "Cạnh h (phương Y) · tròn: bỏ qua · chữ L: cạnh ngoài h", "mm"),
                F("tb", "Chữ L: dày nhánh đứng (0 = b/2)", "mm"),
                F("th", "Chữ L: dày nhánh ngang (0 = h/2)", "mm"),
                F("hd", "Chiều cao dầm / sàn đỉnh cột", "mm"),
                F("a", "Lớp BT bảo vệ (tới mép đai)", "mm"),
            }),
            new Grp("Các tầng", new[]
            {
                F("nt", "Số tầng cột đi qua", "tầng", "int"),
                F("H1", "Chiều cao tầng 1 (0 = bằng tầng điển hình)", "mm"),
                F("H", "Chiều cao tầng điển hình (sàn đến sàn)", "mm"),
                F("cotChan", "Cốt chân cột tầng 1", "m", "m"),
            }),
            new Grp("Thép dọc", new[]
            {
                F("nB", "Số thanh cạnh b (kể cả góc) · tròn: tổng số thanh (≥ 6)", "thanh", "int"),
                F("nH", "Số thanh cạnh h (kể cả góc)", "thanh", "int"),
                F("dM", "Ø thép dọc", "", "dia"),
                F("top", "Đầu thép dọc tầng trên cùng", "", "sel").Opt(new[] { 0.0, 1 }, "Nối chồng lên tầng trên", "Bẻ neo vào dầm (mái)"),
            }),
            new Grp("Thép đai", new[]
            {
                F("dd", "Ø đai", "", "dia"),
                F("s1", "Bước đai vùng đầu cột, nút khung", "mm"),
                F("s2", "Bước đai giữa cột", "mm"),
                F("lz", "Vùng đai dày mỗi đầu (0 = tự động)", "mm"),
                F("moc", "Đai móc giữ thanh giữa", "", "bool"),
            }),
        },
        "san" => new[]
        {
            new Grp("Ô sàn", new[]
            {
                F("kieu", "Kiểu sàn", "", "sel").Opt(new[] { 0.0, 1, 2 }, "Kê 4 cạnh (hai phương)", "Bản loại dầm (một phương)", "Công xôn / ban công"),
                F("Lx", "Nhịp X (trục đến trục) · công xôn: vươn ra từ trục gối", "mm"),
                F("Ly", "Nhịp Y (trục đến trục) · công xôn: dài dọc gối", "mm"),
                F("t", "Chiều dày sàn", "mm"),
                F("bd", "Bề rộng dầm quanh ô sàn", "mm"),
                F("hdam", "Chiều cao dầm (vẽ mặt cắt)", "mm"),
                F("a", "Lớp BT bảo vệ", "mm"),
            }),
            new Grp("Thép lớp dưới", new[]
            {
                F("d1", "Ø thép phương X", "", "dia"),
                F("s1", "Khoảng cách a", "mm"),
                F("d2", "Ø thép phương Y", "", "dia"),
                F("s2", "Khoảng cách a", "mm"),
            }),
            new Grp("Thép lớp trên", new[]
            {
                F("lop", "Thép lớp trên", "", "sel").Opt(new[] { 0.0, 1 }, "Thép mũ tại gối", "Lưới 2 lớp chạy suốt (không thép mũ)"),
                F("d3", "Lưới 2 lớp: Ø lớp trên phương X", "", "dia"),
                F("s3", "Khoảng cách a", "mm"),
                F("d4", "Lưới 2 lớp: Ø lớp trên phương Y", "", "dia"),
                F("s4", "Khoảng cách a", "mm"),
            }),
            new Grp("Thép mũ (lớp trên, tại gối)", new[]
            {
                F("dm", "Ø thép mũ", "", "dia"),
                F("sm", "Khoảng cách a", "mm"),
                F("kM", "Vươn ra từ mép dầm (× Ln)", "", "m"),
                F("dp", "Ø thép phân bố dưới mũ", "", "dia"),
                F("sp", "Khoảng cách a", "mm"),
            }),
            new Grp("Sàn công xôn (kiểu Công xôn)", new[]
            {
                F("neo", "Neo thép chịu lực vào sàn trong (từ trục gối)", "mm"),
            }),
        },
        "vach" => new[]
        {
            new Grp("Kích thước", new[]
            {
                F("L", "Chiều dài vách", "mm"),
                F("t", "Chiều dày vách", "mm"),
                F("H", "Chiều cao tầng", "mm"),
                F("hd", "Chiều cao dầm / sàn đỉnh vách", "mm"),
                F("cotChan", "Cốt chân vách", "m", "m"),
                F("a", "Lớp BT bảo vệ", "mm"),
            }),
            new Grp("Thép thân vách (2 lớp)", new[]
            {
                F("dv", "Ø thép đứng", "", "dia"),
                F("sv", "Khoảng cách a", "mm"),
                F("dn", "Ø thép ngang", "", "dia"),
                F("sn", "Khoảng cách a", "mm"),
                F("dc", "Ø thép móc (đai C)", "", "dia"),
                F("ac", "Bước thép móc hai phương", "mm"),
            }),
            new Grp("Cấu kiện biên (hai đầu vách)", new[]
            {
                F("bien", "Có cấu kiện biên", "", "bool"),
                F("lb", "Chiều dài vùng biên", "mm"),
                F("nbN", "Số thanh dọc mỗi đầu", "thanh", "int"),
                F("db", "Ø thép dọc biên", "", "dia"),
                F("dbd", "Ø đai biên", "", "dia"),
                F("sbd", "Bước đai biên", "mm"),
            }),
            new Grp("Vách tầng hầm theo mặt bằng (tệp dữ liệu nguon; thép đứng mặt trong = Ø đứng / a)", new[]
            {
                F("dv2", "Ø thép đứng mặt ngoài (0 = như mặt trong)", "", "dia"),
                F("sv2", "Khoảng cách a mặt ngoài (0 = như mặt trong)", "mm"),
                F("dt", "Ø thép tăng cường chân vách mặt ngoài (0 = không)", "", "dia"),
                F("st", "Khoảng cách a (0 = như mặt ngoài)", "mm"),
                F("ht", "Tăng cường lên trên mặt sàn hầm", "mm"),
                F("cho", "Thép chờ trong dầm móng (nối chồng phía trên mạch ngừng)", "", "bool"),
                F("kNoi", "Đoạn nối (bội số d, 0 = TCVN)", "d"),
                F("hGM", "Dầm móng sâu dưới mặt sàn hầm", "mm"),
                F("aGM", "Chân thép chờ cách đáy dầm móng", "mm"),
                F("tSH", "Sàn hầm dày (vẽ mặt cắt)", "mm"),
                F("hGo", "Gờ vách (mạch ngừng dưới / trên)", "mm"),
                F("dTop", "Đỉnh thép đứng dưới đỉnh dầm", "mm"),
                F("moc", "Móc đỉnh thép đứng", "mm"),
                F("chan", "Chân thép chờ", "mm"),
                F("goc", "Chân thanh góc vách", "mm"),
            }),
        },
        "lanhto" => new[]
        {
            new Grp("Kích thước", new[]
            {
                F("L", "Nhịp ô cửa (thông thủy)", "mm"),
                F("g", "Gối kê lên tường mỗi bên", "mm"),
                F("b", "Bề rộng (theo tường)", "mm"),
                F("h", "Chiều cao", "mm"),
                F("a", "Lớp BT bảo vệ", "mm"),
            }),
            new Grp("Thép dọc", new[]
            {
                F("n1", "Số thanh dưới", "thanh", "int"),
                F("d1", "Ø thép dưới", "", "dia"),
                F("n2", "Số thanh trên", "thanh", "int"),
                F("d2", "Ø thép trên", "", "dia"),
            }),
            new Grp("Thép đai", new[]
            {
                F("dd", "Ø đai", "", "dia"),
                F("sd", "Khoảng cách đai", "mm"),
                F("dmoc", "Đai móc một nhánh ngang (lanh tô một lớp thép)", "", "bool"),
            }),
        },
        "ovang" => new[]
        {
            new Grp("Kích thước", new[]
            {
                F("L", "Chiều dài dọc tường", "mm"),
                F("B", "Chiều vươn ra", "mm"),
                F("t1", "Dày tại ngàm", "mm"),
                F("t2", "Dày tại mép ngoài", "mm"),
                F("bd", "Bề rộng dầm / lanh tô đỡ", "mm"),
                F("hd", "Chiều cao dầm / lanh tô đỡ", "mm"),
                F("a", "Lớp BT bảo vệ", "mm"),
            }),
            new Grp("Cốt thép", new[]
            {
                F("d1", "Ø thép chịu lực (lớp trên)", "", "dia"),
                F("s1", "Khoảng cách a", "mm"),
                F("neo", "Đoạn neo vào dầm / sàn", "mm"),
                F("d2", "Ø thép phân bố", "", "dia"),
                F("s2", "Khoảng cách a", "mm"),
            }),
            new Grp("Gờ mép ngoài", new[]
            {
                F("go", "Có gờ", "", "bool"),
                F("hg", "Chiều cao gờ (trên mặt ô văng)", "mm"),
                F("bg", "Dày gờ", "mm"),
            }),
        },
        "thang" => new[]
        {
            new Grp("Kiểu thang (như thang kiến trúc; KCTB lấy từ thang đã vẽ)", new[]
            {
                F("loai", "Kiểu thang", "", "sel").Opt(new[] { -1.0, 0, 1, 2, 3, 4, 5, 6 },
                    new[] { "Kiểu cũ (nhập số bậc từng vế)" }.Concat(StairP.Kinds).ToArray()),
                F("quay", "Chỗ quay", "", "sel").Opt(new[] { 0.0, 1 }, StairP.Turns),
                F("chieu", "Chiều quay", "", "sel").Opt(new[] { 0.0, 1 }, StairP.Dirs),
            }),
            new Grp("Kích thước", new[]
            {
                F("Ht", "Cao tầng (sàn → sàn)", "mm"),
                F("nT", "Tổng số bậc (lẻ)", "bậc", "int"),
                F("bb", "Mặt bậc", "mm"),
                F("B", "Bề rộng vế", "mm"),
                F("Lcn", "Chiếu nghỉ (sâu) · kiểu cũ: chiếu nghỉ đầu vế, 0 = không", "mm"),
                F("khe", "Giếng thang (khe giữa hai vế)", "mm"),
            }),
            new Grp("Bậc quạt, quanh thang máy, thang tròn", new[]
            {
                F("k90", "Số bậc quạt góc 90°", "bậc", "int"),
                F("k180", "Số bậc quạt quay 180°", "bậc", "int"),
                F("lw", "Lòng giếng thang máy rộng", "mm"),
                F("ld", "Lòng giếng thang máy sâu", "mm"),
                F("lt", "Tường giếng thang máy", "mm"),
                F("Rn", "Thang tròn: bán kính ngoài", "mm"),
                F("R0", "Thang tròn: bán kính trụ", "mm"),
                F("goc", "Thang tròn: góc quay", "°"),
            }),
            new Grp("Bản thang, chiếu nghỉ", new[]
            {
                F("t", "Chiều dày bản thang, chiếu nghỉ", "mm"),
                F("a", "Lớp BT bảo vệ", "mm"),
                F("bac", "Bậc", "", "sel").Opt(new[] { 0.0, 1 }, "Xây gạch trên bản", "BTCT liền bản"),
                F("gt", "Gối bản lên tường bao (0 = mép tự do)", "mm"),
                F("cn2", "Chiếu nghỉ có lưới thép lớp trên", "", "bool"),
            }),
            new Grp("Cốt thép", new[]
            {
                F("d1", "Ø thép chịu lực (lớp dưới)", "", "dia"),
                F("s1", "Khoảng cách a", "mm"),
                F("dm", "Ø thép mũ hai đầu vế", "", "dia"),
                F("sm", "Khoảng cách a", "mm"),
                F("kM", "Mũ vươn vào vế (× chiều dài vế)", "", "m"),
                F("dp", "Ø thép phân bố", "", "dia"),
                F("sp", "Khoảng cách a", "mm"),
                F("dc", "Ø thép chiếu nghỉ (2 phương)", "", "dia"),
                F("sc", "Khoảng cách a", "mm"),
            }),
            new Grp("Dầm chiếu nghỉ DCN (bề rộng, cao: cả dầm chiếu tới vẽ kèm)", new[]
            {
                F("bd", "Bề rộng dầm", "mm"),
                F("hd", "Chiều cao dầm (gồm bản)", "mm"),
                F("gd", "Gối dầm vào tường / cột mỗi đầu", "mm"),
                F("nDb", "Số thanh dưới", "thanh", "int"),
                F("dDb", "Ø thép dưới", "", "dia"),
                F("nDt", "Số thanh trên", "thanh", "int"),
                F("dDt", "Ø thép trên", "", "dia"),
                F("dd", "Ø đai", "", "dia"),
                F("sd", "Bước đai", "mm"),
            }),
            new Grp("Thang tròn: trụ giữa, bậc công xôn", new[]
            {
                F("ntru", "Số thanh dọc trụ", "thanh", "int"),
                F("dtru", "Ø thép dọc trụ", "", "dia"),
                F("dtd", "Ø đai tròn trụ", "", "dia"),
                F("stru", "Bước đai trụ", "mm"),
                F("tb", "Bậc dày", "mm"),
                F("nbac", "Số thanh lớp trên mỗi bậc", "thanh", "int"),
                F("db", "Ø thép lớp trên bậc", "", "dia"),
            }),
            new Grp("Kiểu cũ (Kiểu thang = Kiểu cũ)", new[]
            {
                F("kieu", "Kiểu", "", "sel").Opt(new[] { 0.0, 1 }, "Một vế thẳng", "Hai vế chữ U (chiếu nghỉ giữa)"),
                F("nb", "Số bậc vế 1 (bậc đứng)", "bậc", "int"),
                F("nb2", "Số bậc vế 2 (0 = bằng vế 1)", "bậc", "int"),
                F("hb", "Chiều cao bậc", "mm"),
            }),
        },
        // Bể nước mái: nhập lòng bể, số vách ngăn, chiều dày thành/đáy/nắp, lỗ thăm,
        // thép đáy/thành/nắp
        "be" => new[]
        {
            new Grp("Kiểu bể, kích thước lòng", new[]
            {
                F("kieu", "Kết cấu thành bể", "", "sel").Opt(new[] { 0.0, 1 }, "Thành BTCT đổ liền đáy, nắp", "Thành xây gạch (đáy + nắp BTCT)"),
                F("L", "Chiều dài lòng bể", "mm"),
                F("B", "Chiều rộng lòng bể", "mm"),
                F("H", "Chiều cao lòng (mặt đáy → đáy nắp)", "mm"),
                F("cotNap", "Cốt mặt nắp bể", "m", "m"),
            }),
            new Grp("Chiều dày", new[]
            {
                F("tw", "Thành bể dày", "mm"),
                F("tb", "Đáy bể dày", "mm"),
                F("tc", "Nắp bể dày", "mm"),
                F("ext", "Đáy mở rộng ra ngoài thành", "mm"),
                F("tl", "Bê tông lót dày", "mm"),
                F("a", "Lớp BT bảo vệ", "mm"),
            }),
            new Grp("Vách ngăn, lỗ thăm", new[]
            {
                F("nv", "Số vách ngăn (0–2)", "vách", "int"),
                F("L1", "Lòng ngăn 1 (theo chiều dài)", "mm"),
                F("L2", "Lòng ngăn 2 (khi có 2 vách)", "mm"),
                F("tv", "Vách ngăn dày", "mm"),
                F("mh", "Cạnh lỗ thăm vuông, mỗi ngăn 1 lỗ (0 = không)", "mm"),
            }),
            new Grp("Thép đáy bể", new[]
            {
                F("d1", "Ø lớp dưới (2 phương)", "", "dia"),
                F("s1", "Khoảng cách a", "mm"),
                F("d2", "Ø lớp trên (2 phương)", "", "dia"),
                F("s2", "Khoảng cách a", "mm"),
            }),
            new Grp("Thép thành, vách ngăn BTCT (2 lớp)", new[]
            {
                F("d3", "Ø thép đứng", "", "dia"),
                F("s3", "Khoảng cách a", "mm"),
                F("d4", "Ø thép ngang (vòng kín)", "", "dia"),
                F("s4", "Khoảng cách a", "mm"),
            }),
            new Grp("Thép nắp bể", new[]
            {
                F("d5", "Ø lớp dưới (2 phương)", "", "dia"),
                F("s5", "Khoảng cách a", "mm"),
                F("nt", "Có lớp thép trên", "", "bool"),
                F("d6", "Ø lớp trên", "", "dia"),
                F("s6", "Khoảng cách a", "mm"),
                F("dg", "Ø thép gia cường lỗ thăm", "", "dia"),
                F("ng", "Số thanh gia cường mỗi cạnh lỗ", "thanh", "int"),
            }),
        },
        _ => null,
    };
}
