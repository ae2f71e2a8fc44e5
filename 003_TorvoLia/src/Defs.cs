/*
 * Holds the static catalogue of part types and their parameters. It provides type-code tests and
 * lists, display labels and name prefixes, default numeric values (Def) and text values (DefT) for
 * each type, and grouped edit schemas (Sch) built from Grp and Fld. It also holds project-wide
 * defaults (ProjectN, ProjectS) with two project schemas, PSch and PSchDam. Def and Sch first ask
 * BodyDefs and use their own switch only when it returns null. Schema fields point at parameter
 * keys by string, so each key a schema shows must have a matching entry in the defaults or the
 * project dictionaries. Def, DefT, Sch and both PSch methods build new objects on each call, so
 * callers may change what they get back.
 */
using System;
using System.Collections.Generic;

namespace TorvoLia
{
    /// <summary>
    /// The 13 type codes are split into three disjoint lists: five foundation codes, one beam code
    /// and seven body codes. Label and Prefix are keyed by the same 13 codes, so a new type has to
    /// be added to its list, to both dictionaries, and to Def/Sch or BodyDefs.
    /// </summary>
    public static class Defs
    {
        /// <summary>
        /// Plain string equality: only the exact lower-case code "dam" matches, and null gives
        /// false.
        /// </summary>
        public static bool IsBeam(string t) { return t == "dam"; }
        /// <summary>
        /// Array.IndexOf returns -1 for any string not in BodyTypes, null included, because the
        /// list holds no nulls.
        /// </summary>
        public static bool IsBody(string t) { return Array.IndexOf(BodyTypes, t) >= 0; }
        public static bool IsFoundation(string t) { return Array.IndexOf(FoundationTypes, t) >= 0; }
        /// <summary>
        /// True for "dam" and the seven body codes, false for all five foundation codes and for
        /// unknown codes.
        /// </summary>
        public static bool UsesD(string t) { return IsBeam(t) || IsBody(t); }
        /// <summary>
        /// Ctx.Body is tested first, so while it is set the beams flag has no effect and the body
        /// list is returned. Otherwise true picks BeamTypes and false picks FoundationTypes. The
        /// shared array itself is returned, not a copy.
        /// </summary>
        public static string[] PartTypes(bool beams) { return Ctx.Body ? BodyTypes : (beams ? BeamTypes : FoundationTypes); }

        /// <summary>
        /// Twelve diameters in mm, in ascending order. Every default that a schema below marks
        /// "dia" is one of these values, for example 16 and 18 for the default top and bottom "dam"
        /// bars and 8 for the "don" ties.
        /// </summary>
        public static readonly double[] Dias = { 6, 8, 10, 12, 14, 16, 18, 20, 22, 25, 28, 32 };
        /// <summary>
        /// Display names keyed by type code. Indexing with a code that is missing throws
        /// KeyNotFoundException, so every code in the three type lists has an entry here.
        /// </summary>
        public static readonly Dictionary<string, string> Label = new Dictionary<string, string>
        { {"don","Móng đơn"},{"bang","Móng băng"},{"coc","Móng cọc"},{"giang","Giằng móng"},{"cocbt","Cọc BTCT"},
          {"dam","Dầm"},{"cot","Cột"},{"san","Sàn"},{"vach","Vách"},{"lanhto","Lanh tô"},{"ovang","Ô văng"},
          {"thang","Thang bộ"},{"be","Bể ngầm"} };
        /// <summary>
        /// Name prefixes keyed by the same codes. "cocbt" and "cot" both map to "C", so a prefix
        /// alone does not tell which type a name came from.
        /// </summary>
        public static readonly Dictionary<string, string> Prefix = new Dictionary<string, string>
        { {"don","M"},{"bang","MB"},{"coc","MC"},{"giang","GM"},{"cocbt","C"},{"dam","D"},{"cot","C"},
          {"san","S"},{"vach","V"},{"lanhto","LT"},{"ovang","OV"},{"thang","TB"},{"be","BE"} };
        /// <summary>
        /// Order in these arrays is the order PartTypes hands back to its callers.
        /// </summary>
        public static readonly string[] FoundationTypes = { "don", "bang", "coc", "giang", "cocbt" };
        public static readonly string[] BeamTypes = { "dam" };
        public static readonly string[] BodyTypes = { "cot", "san", "vach", "lanhto", "ovang", "thang", "be" };

        /// <summary>
        /// Text-valued defaults, kept apart from the numeric ones in Def. They are returned as a
        /// new dictionary per call, and an unknown code gets an empty one.
        /// </summary>
        public static Dictionary<string, string> DefT(string type)
        {
            // "spans" holds three space-separated values (4200 + 3600 + 4200 = 12000 in total).
            // The other keys start empty; the schema labels for the text fields state that an
            // empty value means it is derived automatically.
            if (type == "dam") return new Dictionary<string, string>
            { { "spans", "4200 3600 4200" }, { "truc", "" }, { "cotgoi", "" }, { "them", "" }, { "daigoi", "" },
              { "goidam", "" }, { "hsp", "" }, { "daigc", "" }, { "botsp", "" }, { "hadinh", "" }, { "vaibo", "" }, { "dcat", "" } };
            // "cot" text keys start empty. Sch here has no "cot" case, so its fields come from
            // BodyDefs.Sch.
            if (type == "cot") return new Dictionary<string, string> { { "tang", "" }, { "giang", "" }, { "cho", "" }, { "nhom", "" }, { "nhomCho", "" } };
            if (type == "san") return new Dictionary<string, string> { { "nguon", "" } };
            if (type == "vach") return new Dictionary<string, string> { { "nguon", "" } };
            // Foundation codes and most body codes fall here, because their schemas here hold no
            // "txt" or "spans" fields.
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// A set of five codes drawn from both the foundation list ("bang", "giang") and the body
        /// list. "dam" is not among them, and IsPanel matches only "san".
        /// </summary>
        public static bool IsLinear(string t) { return t == "bang" || t == "giang" || t == "vach" || t == "lanhto" || t == "ovang"; }
        public static bool IsPanel(string t) { return t == "san"; }

        /// <summary>
        /// Numeric defaults for a type, as a new dictionary per call. Lengths are in mm (the F
        /// default unit), while the level keys whose schema unit is "m" (for example cotDay -1.5)
        /// hold metres.
        /// </summary>
        public static Dictionary<string, double> Def(string type)
        {
            // BodyDefs gets first say, so a body code it knows never reaches the switch below. A
            // non-null result is returned as is.
            var b = BodyDefs.Def(type); if (b != null) return b;
            switch (type)
            {
                // The keys cover every numeric field of the "dam" schema. Select defaults lie
                // inside their option sets (vt 0, lTop/lBot 1, nh 2). kG 0.25 and kN 0.75 are
                // ratios; the schema labels them as multiples of Ln, so for Ln = 4000 they give
                // lengths of 1000 and 3000.
                case "dam":
                    return new Dictionary<string, double>
                    { { "b", 220 }, { "h", 400 }, { "hs", 100 }, { "bc", 220 }, { "hcot", 220 }, { "cL", 0 }, { "cR", 0 },
                      { "cotPelroro", 3.3 },
                      { "nTop", 2 }, { "dTop", 16 }, { "nBot", 2 }, { "dBot", 18 },
                      { "nG1", 1 }, { "dG1", 16 }, { "kG", 0.25 }, { "nN1", 1 }, { "dN1", 16 }, { "kN", 0.75 },
                      { "nGia", 0 }, { "dGia", 12 }, { "daiGia", 0 }, { "neo", 0 }, { "dd", 6 },
                      { "s1", 100 }, { "s2", 200 }, { "nh", 2 }, { "vt", 0 }, { "lTop", 1 }, { "lBot", 1 },
                      { "keoL", 0 }, { "keoR", 0 }, { "botNeo", 0 }, { "ctren", 0 } };
                // cotPelroro -0.05 and cotDat -0.45 are metre levels. lot 1 is a 0/1 flag shown as
                // "bool", and goiG 0 is the first of its four select values.
                case "giang":
                    return new Dictionary<string, double>
                    { { "L", 4000 }, { "b", 220 }, { "h", 300 }, { "tru", 150 }, { "cotPelroro", -0.05 }, { "cotDat", -0.45 }, { "lot", 1 },
                      { "n1", 2 }, { "d1", 16 }, { "n2", 2 }, { "d2", 16 }, { "nG", 0 }, { "dG", 12 }, { "neo", 0 },
                      { "dd", 6 }, { "s1", 100 }, { "s2", 200 }, { "kd", 0 }, { "goiG", 0 } };
                // Lc 12 is in metres, as its schema field has unit "m"; the other lengths are in
                // mm. nMain 4 is one of the two allowed select values, 4 and 8.
                case "cocbt":
                    return new Dictionary<string, double>
                    { { "D", 300 }, { "Lc", 12 }, { "nDoan", 2 }, { "lMui", 450 },
                      { "nMain", 4 }, { "dM", 16 }, { "dd", 6 }, { "s1", 50 }, { "s2", 150 }, { "ldc", 1000 },
                      { "dL", 6 }, { "aL", 50 }, { "nL", 3 }, { "dMui", 20 }, { "tBM", 8 }, { "hBM", 100 } };
                // The three levels cotDay/cotDat/cotCo are metres. top 0 keeps the "bool" field
                // off by default.
                case "don":
                    return new Dictionary<string, double>
                    { { "A", 2000 }, { "B", 1800 }, { "h", 500 }, { "h1", 300 }, { "dv", 50 },
                      { "bc", 300 }, { "hc", 300 }, { "ex", 0 }, { "ey", 0 },
                      { "cotDay", -1.5 }, { "cotDat", -0.45 }, { "cotCo", -0.05 },
                      { "d1", 12 }, { "s1", 150 }, { "d2", 12 }, { "s2", 150 }, { "moc", 150 },
                      { "top", 0 }, { "d3", 10 }, { "s3", 200 }, { "mocT", 150 },
                      { "nX", 3 }, { "nY", 3 }, { "dc", 16 }, { "chan", 250 }, { "dd", 8 }, { "sd", 200 } };
                // bs is a width field whose schema label gives 0 a special meaning. nh 2 matches
                // the first of its select values, 2 and 4.
                case "bang":
                    return new Dictionary<string, double>
                    { { "L", 12000 }, { "B", 1600 }, { "h1", 250 }, { "h2", 350 }, { "bs", 400 }, { "es", 0 }, { "H", 900 }, { "ext", 800 },
                      { "cotDay", -1.5 }, { "cotDat", -0.45 },
                      { "d1", 12 }, { "s1", 150 }, { "moc", 120 }, { "d2", 10 }, { "s2", 200 },
                      { "n3", 4 }, { "d3", 20 }, { "n4", 4 }, { "d4", 20 }, { "nG", 2 }, { "dG", 12 }, { "neo", 0 },
                      { "dd", 8 }, { "sd", 150 }, { "nh", 2 } };
                // Any code that is not matched above and that BodyDefs does not know lands here,
                // so a misspelled code quietly gets "coc" defaults instead of an error. The last
                // two rows back the fields of the second-column group; c2 0 leaves that group off.
                default: // coc
                    return new Dictionary<string, double>
                    { { "A", 1500 }, { "B", 1500 }, { "H", 800 }, { "pat", 0 }, { "nx", 2 }, { "ny", 2 }, { "sx", 900 }, { "sy", 900 },
                      { "Dc", 300 }, { "shape", 0 }, { "Lc", 12 }, { "ngam", 100 }, { "dap", 400 },
                      { "bc", 300 }, { "hc", 300 }, { "ex", 0 }, { "ey", 0 },
                      { "cotDay", -1.8 }, { "cotDat", -0.45 }, { "cotCo", -0.05 },
                      { "aDay", 150 }, { "d1", 16 }, { "s1", 150 }, { "d2", 16 }, { "s2", 150 }, { "moc", 300 },
                      { "top", 1 }, { "d3", 12 }, { "s3", 200 }, { "mocT", 150 },
                      { "nS", 0 }, { "dS", 12 },
                      { "nX", 3 }, { "nY", 3 }, { "dc", 18 }, { "chan", 300 }, { "dd", 8 }, { "sd", 200 },
                      { "vx", 0 }, { "vy", 0 }, { "hsan", 0 }, { "kKhe", 0 }, { "hCho", 0 },
                      { "c2", 0 }, { "bc2", 250 }, { "hc2", 500 }, { "ex2", 0 }, { "ey2", 0 }, { "rot2", 0 },
                      { "nX2", 2 }, { "nY2", 3 }, { "dc2", 20 } };
            }
        }

        /// <summary>
        /// Fld factory whose defaults make a plain F(key, label) a numeric field in mm. Callers
        /// pass "" as the unit for select, diameter, bool and text fields.
        /// </summary>
        private static Fld F(string k, string l, string u = "mm", string t = "num") { return new Fld(k, l, u, t); }

        /// <summary>
        /// Builds the grouped field layout for a type. Group order and field order within each
        /// group follow the order written here. Each Fld key must match a Def key, or a DefT key
        /// for the "txt"/"spans" fields of "dam".
        /// </summary>
        public static Grp[] Sch(string type)
        {
            // As in Def, BodyDefs decides first; the switch serves only codes it returns null for.
            var b = BodyDefs.Sch(type); if (b != null) return b;
            switch (type)
            {
                // The numeric fields read Def("dam"), while the last group, together with "spans",
                // reads text keys from DefT("dam"). The .Opt calls pair values with labels by
                // position, so both arrays must have the same length.
                case "dam":
                    return new[] {
                        new Grp("Tiết diện, nhịp", F("b","Bề rộng dầm b"), F("h","Chiều cao dầm h"), F("hs","Dày sàn (0 = không sàn)"),
                            F("vt","Vị trí dầm","","sel").Opt(new double[]{0,1,2},new[]{"Tự động theo mặt bằng","Dầm giữa (sàn 2 bên)","Dầm biên (sàn 1 bên)"}),
                            F("spans","Các nhịp dầm (tính từ trục đến trục)","","spans"), F("bc","Bề rộng cột theo phương dầm"), F("hcot","Cạnh cột còn lại (vẽ mặt bằng)"),
                            F("cL","Công xôn trái (từ trục)"), F("cR","Công xôn phải (từ trục)"), F("cotPelroro","Cốt đỉnh dầm","m","m")),
                        new Grp("Thép chủ chạy suốt",
                            F("nTop","Số thanh trên","thanh","int"), F("dTop","Ø thép trên","","dia"), F("lTop","Bố trí thép trên","","sel").Opt(new double[]{1,2},new[]{"1 lớp","2 lớp"}),
                            F("nBot","Số thanh dưới","thanh","int"), F("dBot","Ø thép dưới","","dia"), F("lBot","Bố trí thép dưới","","sel").Opt(new double[]{1,2},new[]{"1 lớp","2 lớp"}),
                            F("neo","Đoạn bẻ neo vào cột biên (0 = theo TCVN)")),
                        new Grp("Thép gia cường",
                            F("nG1","Mũ gối: số thanh","thanh","int"), F("dG1","Mũ gối: Ø","","dia"), F("kG","Mũ gối vươn ra (× Ln)","","m"),
                            F("nN1","Gia cường nhịp: số thanh","thanh","int"), F("dN1","Gia cường nhịp: Ø","","dia"), F("kN","Gia cường nhịp dài (× Ln)","","m"),
                            F("nGia","Thép giá (tổng)","thanh","int"), F("dGia","Ø thép giá","","dia"), F("daiGia","Đai móc giữ thép giá: bước (0 = không)")),
                        new Grp("Thép đai",
                            F("dd","Ø đai","","dia"), F("s1","Khoảng cách đai vùng gối (Ln/4)"), F("s2","Khoảng cách đai giữa nhịp"),
                            F("nh","Số nhánh đai","","sel").Opt(new double[]{1,2,4},new[]{"1 nhánh (đai móc, dầm 1 thanh trên / dưới)","2 nhánh","4 nhánh"}),
                            F("ctren","Lớp BT bảo vệ mặt trên (tới mép đai; 0 = tự tính — thép sàn, dầm phụ đặt trên thép dầm)")),
                        new Grp("Khai báo theo bản vẽ thiết kế (để trống = tự tính)",
                            F("truc","Tên các trục gối, từ trái sang (vd D E F; trống = 1, 2, 3…)","","txt"),
                            F("cotgoi","Cột tại các gối: trái/phải tính từ trục, mỗi gối một cặp (vd 0/800 290/610 800/0)","","txt"), F("them","Thép bổ sung theo vị trí, tọa độ tính từ trục đầu (vd T1x20:120:2550 B2x22:650:5730:2) — có khai báo thì bỏ qua mũ gối, gia cường nhịp","","txt"),
                            F("daigoi","Vùng đai dày từng nhịp: trái/phải, thêm @bước nếu khác s1 (vd 1350/1350 1050@100/1050)","","txt"),
                            F("goidam","Gối là dầm (dầm phụ gác lên dầm chính): chiều cao dầm đỡ tại từng gối, 0 = cột (vd 500 0 0)","","txt"),
                            F("keoL","Thép chủ trên đầu trái kéo thẳng qua gối vào sàn, tính từ mép ngoài gối (công-xôn ngàm vào dầm biên; 0 = bẻ neo trong gối)"),
                            F("keoR","Thép chủ trên đầu phải kéo thẳng qua gối vào sàn, tính từ mép ngoài gối (0 = bẻ neo trong gối)"),
                            F("daigc","Đai gia cường tại dầm phụ / trụ gác lên: tâm/bề rộng/số đai mỗi bên[/tên], tọa độ từ trục đầu (vd 3503/220/5/D5-P1)","","txt"),
                            F("botsp","Thép chủ dưới từng nhịp: số thanh x Ø mỗi nhịp (vd 3x16 3x20 3x20 3x16) — có khai báo thì thép dưới cắt theo nhịp","","txt"), F("botNeo","Thép dưới theo nhịp neo thẳng vào gối (× d; 0 = qua hết gối rồi bẻ neo) — giằng móng qua đài: 40"),
                            F("hadinh","Đỉnh dầm hạ cục bộ (sàn WC, lô gia hạ cốt): x đầu/x cuối/độ hạ[/đoạn uốn thép trên], tọa độ từ trục đầu; x ngoài đầu dầm = tới đầu dầm (vd 3495/7100/50/210)","","txt"),
                            F("vaibo","Thép vai bò (thép treo chữ V dưới dầm phụ gác lên): tâm/bề rộng dầm phụ/số thanh x Ø[/đoạn ngang trên][/đoạn xiên đo ngang], tọa độ từ trục đầu (vd 2395/210/2x16/300/192)","","txt"),
                            F("dcat","Dầm phụ / dầm giao cắt ngang dầm: vẽ mặt cắt (gạch) trên khai triển — tâm/bề rộng/chiều cao[/hạ đỉnh], tọa độ từ trục đầu (vd 0/210/400 3390/210/400); trống = không vẽ","","txt")),
                    };
                // Four groups whose keys match Def("giang") one for one. goiG encodes no end,
                // left, right and both ends as 0 to 3.
                case "giang":
                    return new[] {
                        new Grp("Kích thước", F("b","Bề rộng b"), F("h","Chiều cao h"), F("L","Chiều dài L (khi chưa đặt)"), F("tru","Trừ mỗi đầu khi đặt (nửa cổ cột)")),
                        new Grp("Cao độ", F("cotPelroro","Cốt đỉnh giằng","m","m"), F("cotDat","Cốt mặt đất tự nhiên","m","m"), F("lot","Có bê tông lót","","bool")),
                        new Grp("Thép dọc", F("n1","Số thanh trên","thanh","int"), F("d1","Ø thép trên","","dia"), F("n2","Số thanh dưới","thanh","int"), F("d2","Ø thép dưới","","dia"),
                            F("nG","Số thanh giá (tổng)","thanh","int"), F("dG","Ø thép giá","","dia"), F("neo","Neo vào cổ móng mỗi đầu (0 = theo TCVN)"),
                            F("goiG","Đầu gối lên giằng khác (thép bẻ móc neo trong giằng đỡ)","","sel").Opt(new double[]{0,1,2,3},new[]{"Không (gối cổ móng / đài)","Đầu trái","Đầu phải","Cả hai đầu"})),
                        new Grp("Thép đai", F("dd","Ø đai","","dia"), F("s1","Khoảng cách đai vùng gối"), F("s2","Khoảng cách đai giữa nhịp"), F("kd","Vùng đai dày mỗi đầu (0 = L/4)")),
                    };
                // nMain is limited to the two select values 4 and 8; the other counts are free
                // integers.
                case "cocbt":
                    return new[] {
                        new Grp("Cọc", F("D","Cạnh cọc D"), F("Lc","Chiều dài cọc","m","m"), F("nDoan","Số đoạn cọc","đoạn","int"), F("lMui","Chiều dài mũi cọc")),
                        new Grp("Thép dọc", F("nMain","Số thanh thép dọc","","sel").Opt(new double[]{4,8},new[]{"4 thanh","8 thanh"}), F("dM","Ø thép dọc","","dia")),
                        new Grp("Thép đai", F("dd","Ø đai","","dia"), F("s1","Khoảng cách đai vùng đầu cọc"), F("s2","Khoảng cách đai giữa đoạn"), F("ldc","Vùng đai dày mỗi đầu")),
                        new Grp("Lưới thép đầu cọc", F("dL","Ø thép lưới","","dia"), F("aL","Khoảng cách a"), F("nL","Số lớp lưới mỗi đầu","lớp","int")),
                        new Grp("Mũi cọc, nối cọc", F("dMui","Ø thép mũi cọc","","dia"), F("tBM","Dày bản mã"), F("hBM","Cao bản mã")),
                    };
                // Every key here has a default in Def("don"), and the two lists have the same 27
                // keys.
                case "don":
                    return new[] {
                        new Grp("Kích thước đế móng", F("A","Cạnh A (phương X)"), F("B","Cạnh B (phương Y)"), F("h","Chiều cao đế tại cổ h"),
                            F("h1","Chiều cao mép đế h1"), F("dv","Mép vát cách cổ móng")),
                        new Grp("Cổ móng, lệch tâm", F("bc","Cạnh cổ bc (X)"), F("hc","Cạnh cổ hc (Y)"),
                            F("ex","Lệch tâm cổ theo X (+ sang phải)"), F("ey","Lệch tâm cổ theo Y (+ lên trên)")),
                        new Grp("Cao độ", F("cotDay","Cốt đáy móng","m","m"), F("cotDat","Cốt mặt đất tự nhiên","m","m"), F("cotCo","Cốt đỉnh cổ móng","m","m")),
                        new Grp("Lưới thép đáy", F("d1","Ø thép phương X","","dia"), F("s1","Khoảng cách a"), F("d2","Ø thép phương Y","","dia"), F("s2","Khoảng cách a"),
                            F("moc","Đoạn bẻ móc lên")),
                        new Grp("Lưới thép trên", F("top","Có lưới thép trên","","bool"), F("d3","Ø thép","","dia"), F("s3","Khoảng cách a"), F("mocT","Đoạn bẻ móc xuống")),
                        new Grp("Thép cổ móng", F("nX","Số thanh cạnh bc","thanh","int"), F("nY","Số thanh cạnh hc","thanh","int"), F("dc","Ø thép dọc","","dia"),
                            F("chan","Chân bẻ ngang"), F("dd","Ø thép đai","","dia"), F("sd","Khoảng cách đai")),
                    };
                // Matches the 25 keys of Def("bang"). nh offers only 2 or 4 here, while "dam" also
                // offers 1.
                case "bang":
                    return new[] {
                        new Grp("Kích thước", F("L","Chiều dài L (khi chưa đặt)"), F("B","Bề rộng bản B"), F("h1","Dày mép bản h1"), F("h2","Dày bản tại sườn h2"),
                            F("bs","Rộng sườn bs (0 = không sườn)"), F("es","Lệch tâm sườn (+ sang phải)"), F("H","Chiều cao sườn H"), F("ext","Đầu thừa qua trục")),
                        new Grp("Cao độ", F("cotDay","Cốt đáy móng","m","m"), F("cotDat","Cốt mặt đất tự nhiên","m","m")),
                        new Grp("Thép bản móng", F("d1","Ø thép ngang (chịu lực)","","dia"), F("s1","Khoảng cách a"), F("moc","Đoạn bẻ móc lên"), F("d2","Ø thép dọc phân bố","","dia"), F("s2","Khoảng cách a")),
                        new Grp("Thép sườn móng", F("n3","Số thanh dưới","thanh","int"), F("d3","Ø thép dưới","","dia"), F("n4","Số thanh trên","thanh","int"), F("d4","Ø thép trên","","dia"),
                            F("nG","Số thanh giá (tổng)","thanh","int"), F("dG","Ø thép giá","","dia"), F("neo","Đoạn bẻ neo đầu sườn (0 = theo TCVN)")),
                        new Grp("Thép đai sườn", F("dd","Ø đai","","dia"), F("sd","Khoảng cách đai"),
                            F("nh","Số nhánh đai","","sel").Opt(new double[]{2,4},new[]{"2 nhánh","4 nhánh"})),
                    };
                // Reached by "coc" and by any unknown code, just like Def. pat selects grid,
                // three-pile or five-pile layouts, and whether nx/ny still count under the other
                // two is not decided here. rot2 is the only field with the "°" unit.
                default: // coc
                    return new[] {
                        new Grp("Đài cọc", F("A","Cạnh A (phương X)"), F("B","Cạnh B (phương Y)"), F("H","Chiều cao đài H"),
                            F("vx","Vát hai góc phía +Y: cạnh vát theo X (0 = không vát)"), F("vy","Vát hai góc phía +Y: cạnh vát theo Y"),
                            F("hsan","Sàn liền trên đỉnh đài: dày (0 = không có sàn)")),
                        new Grp("Cọc", F("pat","Sơ đồ bố trí","","sel").Opt(new double[]{0,1,2},new[]{"Lưới nx × ny","3 cọc tam giác","5 cọc (4 góc + tâm)"}),
                            F("nx","Số cọc phương X","cọc","int"), F("ny","Số cọc phương Y","cọc","int"), F("sx","Khoảng cách cọc X"), F("sy","Khoảng cách cọc Y"),
                            F("shape","Tiết diện cọc","","sel").Opt(new double[]{0,1},new[]{"Vuông","Tròn"}),
                            F("Dc","Cạnh / đường kính cọc"), F("Lc","Chiều dài cọc","m","m"), F("ngam","Cọc ngàm vào đài"), F("dap","Đập đầu cọc lấy thép")),
                        new Grp("Cổ móng, lệch tâm", F("bc","Cạnh cổ bc (X)"), F("hc","Cạnh cổ hc (Y)"),
                            F("ex","Lệch tâm cổ theo X (+ sang phải)"), F("ey","Lệch tâm cổ theo Y (+ lên trên)")),
                        new Grp("Cao độ", F("cotDay","Cốt đáy đài","m","m"), F("cotDat","Cốt mặt đất tự nhiên","m","m"), F("cotCo","Cốt đỉnh cổ móng","m","m")),
                        new Grp("Lưới thép đáy", F("aDay","Đáy đài đến lưới đáy"), F("d1","Ø thép phương X","","dia"), F("s1","Khoảng cách a"), F("d2","Ø thép phương Y","","dia"),
                            F("s2","Khoảng cách a"), F("moc","Đoạn bẻ móc lên")),
                        new Grp("Lưới thép trên", F("top","Có lưới thép trên","","bool"), F("d3","Ø thép","","dia"), F("s3","Khoảng cách a"), F("mocT","Đoạn bẻ móc xuống")),
                        new Grp("Thép cấu tạo mặt bên", F("nS","Số vòng thép","vòng","int"), F("dS","Ø thép","","dia")),
                        new Grp("Thép cổ móng", F("nX","Số thanh cạnh bc","thanh","int"), F("nY","Số thanh cạnh hc","thanh","int"), F("dc","Ø thép dọc","","dia"),
                            F("chan","Chân bẻ ngang"), F("dd","Ø thép đai","","dia"), F("sd","Khoảng cách đai"), F("kKhe","Khe giữa hai đợt nối thép chờ (× d; 0 = so le 1,3 Llap)"),
                            F("hCho","Thép chờ: đoạn thẳng trên cốt đỉnh cổ móng trước đoạn nối (nối giữa tầng; 0 = nối ngay trên cổ móng)")),
                        new Grp("Cột thứ hai trong đài (thép chờ)", F("c2","Có cột thứ hai","","bool"),
                            F("bc2","Cạnh bc2 (X của cột)"), F("hc2","Cạnh hc2 (Y của cột)"), F("ex2","Tâm cột 2 theo X (từ tâm đài)"),
                            F("ey2","Tâm cột 2 theo Y (từ tâm đài)"), F("rot2","Góc xoay cột 2 (độ, ngược chiều kim đồng hồ)","°"),
                            F("nX2","Số thanh cạnh bc2","thanh","int"), F("nY2","Số thanh cạnh hc2","thanh","int"), F("dc2","Ø thép dọc cột 2","","dia")),
                    };
            }
        }

        /// <summary>
        /// Numeric project settings. Keys ending in D (kLapD, LmaxD, sDetD, sLayD, truGiaoD) sit
        /// beside unsuffixed twins with the same defaults: PSch edits the unsuffixed ones and
        /// PSchDam the suffixed ones, so each can be set on its own. noiCot and moiTruong have no
        /// twin and are shown by both schemas. The keys starting with g, kc and dtr appear in
        /// neither schema.
        /// </summary>
        public static readonly Dictionary<string, double> ProjectN = new Dictionary<string, double>
        { { "a", 50 }, { "c", 40 }, { "tl", 100 }, { "el", 100 }, { "kLap", 0 }, { "noiCot", 0 }, { "moiTruong", 0 }, { "Lmax", 11700 }, { "vkVat", 0 }, { "vkLot", 0 }, { "truGiao", 1 },
           { "gBT", 1 }, { "gBB", 1 }, { "gBL", 1 }, { "gBR", 1 }, { "gDimC", 1 }, { "gDimT", 1 }, { "gDim", 1 }, { "gDmT", 1 }, { "gDmB", 1 }, { "gDmL", 1 }, { "gDmR", 1 },
           { "gExt", 0 }, { "gExtT", 0 }, { "gExtB", 0 }, { "gExtL", 0 }, { "gExtR", 0 }, { "gDia", 10 }, { "gGap", 0.6 }, { "gTick", 3 }, { "gTxt", 3.5 },
           { "sDet", 25 }, { "sLay", 100 }, { "cD", 25 }, { "cDs", 0 }, { "kLapD", 0 }, { "LmaxD", 11700 }, { "truGiaoD", 1 }, { "sDetD", 25 }, { "sLayD", 100 }, { "soHieuD", 1 }, { "neoMinD", 0 }, { "detD", 1 }, { "tkGhiChu", 1 }, { "uonHdD", 6 }, { "cotKtD", 0 }, { "vbNeoD", 20 },
           { "kcNhanCot", 0 }, { "kcMocH", 0 }, { "kcMcVt", 0 }, { "kcBoKtDam", 0 }, { "kcGiaH", 0 }, { "kcTlMc", 0 }, { "kcMoiNoi", 0 }, { "kcGcSan", 0 }, { "kcMongNhan", 0 }, { "kcGiangKd", 0 }, { "kcBangTach", 0 }, { "kcThepTH", 0 }, { "kcGhiChuChung", 0 },
           { "dtrGopLoai", 0 }, { "dtrTbR", 0 } };

        /// <summary>
        /// Text project settings. thep1/thep2 and thep1D/thep2D are pairs split across the two
        /// schemas, while name, layPre and xlDir are shared by both. An empty xlDir has its meaning
        /// given in the schema label. The sd* and tk* keys appear in neither schema.
        /// </summary>
        public static readonly Dictionary<string, string> ProjectS = new Dictionary<string, string>
        { { "name", "Công trình" }, { "btLot", "B7.5 (M100) đá 4x6" }, { "btMong", "B20 (M250) đá 1x2" }, { "thep1", "CB240-T" }, { "thep2", "CB400-V" }, { "layPre", "KC-" }, { "gLay", "KC" }, { "btCoc", "B25 (M350) đá 1x2" }, { "btDam", "B20 (M250) đá 1x2" }, { "gN0", "1" }, { "gL0", "A" },
           { "thep1D", "CB240-T" }, { "thep2D", "CB400-V" }, { "xlDir", "" }, { "btThan", "B20 (M250) đá 1x2" }, { "sdNhaThau", "" }, { "sdCdt", "" }, { "sdDuAn", "" }, { "sdHangMuc", "" }, { "sdTk", "" }, { "sdCanCu", "" }, { "sdVe", "" }, { "sdKt", "" }, { "sdDuyet", "" }, { "sdRevs", "" }, { "sdNgay", "" },
           { "sdPaper", "A1" }, { "sdPrefix", "" }, { "sdBo", "" }, { "sdGhiChu", "" }, { "sdXepKin", "" }, { "tkDiaDiem", "" }, { "tkDvDiaChi", "" }, { "tkGiamDoc", "" }, { "tkChuNhiem", "" }, { "tkChuTri", "" }, { "tkChuTriKC", "" }, { "tkChuTriDN", "" }, { "tkKiem", "" }, { "tkLoaiHS", "" }, { "tkNgay", "" } };

        /// <summary>
        /// Project schema that reads the unsuffixed keys. Every key it names exists in ProjectN or
        /// ProjectS, numbers and flags in the first and "txt"/"dir" fields in the second.
        /// </summary>
        public static Grp[] PSch()
        {
            return new[] {
                new Grp("Công trình, vật liệu",
                    F("name","Tên công trình","","txt"), F("btLot","Bê tông lót","","txt"), F("btMong","Bê tông móng","","txt"),
                    F("thep1","Thép Ø ≤ 10","","txt"), F("thep2","Thép Ø > 10","","txt"), F("btCoc","Bê tông cọc","","txt"), F("btDam","Bê tông dầm","","txt"), F("layPre","Tiền tố tên layer (vd KC-)","","txt")),
                new Grp("Cấu tạo",
                    F("a","Lớp BT bảo vệ đáy, thành móng"), F("c","Lớp BT bảo vệ cổ, sườn móng, giằng, cọc"), F("tl","Chiều dày bê tông lót"), F("el","Lót mở rộng mỗi bên"),
                    F("kLap","Neo / nối thép (× d; 0 = theo TCVN 5574:2018)","","int"),
                    F("noiCot","Nối thép cột, vách","","sel").Opt(new double[]{0,1,2},new[]{"So le 2 đợt (1,2 L0)","100 % một tiết diện (2,0 L0)","Chỉ chịu nén (0,9 L0)"}),
                    F("moiTruong","Môi trường (lớp bảo vệ)","","sel").Opt(new double[]{0,1,2},new[]{"Trong nhà (20)","Ẩm > 75 % (25)","Ngoài trời (30)"}),
                    F("Lmax","Chiều dài cây thép")),
                new Grp("Khối lượng",
                    F("vkVat","Tính ván khuôn mặt vát","","bool"), F("vkLot","Tính ván khuôn bê tông lót","","bool"),
                    F("truGiao","Trừ phần giao nhau móng băng","","bool")),
                new Grp("Tỉ lệ bản vẽ", F("sDet","Chi tiết móng 1 :","","int"), F("sLay","Mặt bằng móng 1 :","","int")),
                new Grp("Xuất file", F("xlDir","Thư mục lưu file khối lượng (trống = thư mục bản vẽ)","","dir")),
            };
        }

        /// <summary>
        /// Project schema that reads the D-suffixed keys plus btThan, cD and cDs. Because name,
        /// layPre, noiCot, moiTruong and xlDir are the same keys that PSch uses, a change made
        /// through either schema shows in the other. The soHieuD and detD option lists are not in
        /// ascending order, and their defaults (1 and 1) are the first entry of each.
        /// </summary>
        public static Grp[] PSchDam()
        {
            return new[] {
                new Grp("Công trình, vật liệu",
                    F("name","Tên công trình","","txt"), F("btDam","Bê tông dầm","","txt"), F("btThan","Bê tông cột, sàn, vách, thang","","txt"),
                    F("thep1D","Thép Ø ≤ 10","","txt"), F("thep2D","Thép Ø > 10","","txt"), F("layPre","Tiền tố tên layer (vd KC-)","","txt")),
                new Grp("Cấu tạo dầm",
                    F("cD","Lớp BT bảo vệ dầm (tới mép đai)"), F("cDs","Lớp BT bảo vệ mặt trên dầm có sàn (tới mép đai; 0 = lớp bảo vệ + Ø 2 lớp thép trên của sàn cùng bề dày — thép sàn đặt trên thép dầm)"), F("kLapD","Neo / nối thép (× d; 0 = theo TCVN 5574:2018)","","int"),
                    F("noiCot","Nối thép cột, vách","","sel").Opt(new double[]{0,1,2},new[]{"So le 2 đợt (1,2 L0)","100 % một tiết diện (2,0 L0)","Chỉ chịu nén (0,9 L0)"}),
                    F("moiTruong","Môi trường (lớp bảo vệ)","","sel").Opt(new double[]{0,1,2},new[]{"Trong nhà (20)","Ẩm > 75 % (25)","Ngoài trời (30)"}), F("LmaxD","Chiều dài cây thép"),
                    F("soHieuD","Số hiệu thép dầm","","sel").Opt(new double[]{1,0},new[]{"Liên tục 1, 2, 3… (dưới → trên → đai)","1, 2, 1A, 2A… (kiểu cũ)"}),
                    F("neoMinD","Neo thép dầm chịu kéo tối thiểu theo chỉ dẫn thiết kế (× Ø; 0 = chỉ theo TCVN)","d","int"),
                    F("detD","Chi tiết thép (chia đoạn theo cây thép, nối so le)","","sel").Opt(new double[]{1,2,0},new[]{"Khi có thanh dài hơn cây thép","Mọi dầm","Không (thanh dài ghi số mối nối)"}),
                    F("tkGhiChu","Ghi chú chung dưới bảng thống kê thép (tắt khi ghi chú đặt ở khung tên shop — sdGhiChu)","","bool"),
                    F("uonHdD","Đỉnh dầm hạ cục bộ (hadinh): đoạn uốn thép trên mặc định, × độ hạ (dầm khai báo /lc thì theo khai báo)","","int"),
                    F("vbNeoD","Thép vai bò (vaibo): đoạn ngang trên mặc định, × Ø (dầm khai báo thì theo khai báo)","d","int")),
                new Grp("Khối lượng", F("truGiaoD","Trừ phần giao nhau giữa các dầm (theo mặt bằng)","","bool")),
                new Grp("Tỉ lệ bản vẽ",
                    F("sDetD","Chi tiết dầm 1 :","","int"), F("sLayD","Mặt bằng dầm 1 :","","int"),
                    F("cotKtD","Khai triển dầm: đoạn cột cụt trên / dưới tối thiểu, mm giấy (0 = theo chiều cao dầm, ≥ 500 mm thật; khai triển 1:50 nên đặt 20)","","int")),
                new Grp("Xuất file", F("xlDir","Thư mục lưu file khối lượng (trống = thư mục bản vẽ)","","dir")),
            };
        }
    }
}
