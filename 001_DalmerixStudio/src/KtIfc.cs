/*
 * Writes an IFC 2x3 or IFC4 STEP file from a CAD document. It rebuilds the 3D model, groups its
 * face items into products by owner, category and level, welds each colour group into an indexed
 * mesh, and writes that mesh as faceted Brep or surface-model geometry. Every entity goes through
 * W, which returns its entity number, so the spatial tree and the products are written first.
 * Openings, systems, ports, spaces, containment, materials, property sets and quantities come
 * later and refer back to those numbers. Global ids are MD5 hashes of a per-drawing seed plus a
 * fixed key, so exporting the same drawing again gives the same ids.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Xuất IFC 2x3 (CoordinationView 2.0) hoặc IFC4 (ReferenceView 1.2), tệp STEP. Mỗi lần xuất dựng lại mô hình 3D, tạm tháo ẩn của khung nhìn.
/// Hình: tam giác gộp theo đỉnh làm tròn 0.1 mm, tam giác đồng phẳng gộp thành mặt; khối kín thành IfcFacetedBrep, hở thành IfcShellBasedSurfaceModel.
/// Cấu kiện gộp theo (phần tử nguồn, loại, tầng). Kèm tầng, phòng, lỗ mở, hệ MEP, cổng nối, vật liệu, thuộc tính và khối lượng.
/// </summary>
public static class KtIfc
{
    /// <summary>
    /// STEP needs '.' as the decimal separator whatever the machine locale is, so every number is
    /// formatted and parsed with the invariant culture.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// Quotes a string as a STEP literal. Null becomes "$", the unset marker. Printable ASCII is
    /// copied as is, except that a quote is doubled and a backslash is doubled. Each run of other
    /// characters goes into one \X2\…\X0\ block with four hex digits per UTF-16 unit. For example
    /// "Tường" becomes 'T\X2\01B01EDD\X0\ng'.
    /// </summary>
    public static string S(string s)
    {
        if (s == null) return "$";
        var sb = new StringBuilder("'");
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (c >= 32 && c <= 126)
            {
                if (c == '\'') sb.Append("''");
                else if (c == '\\') sb.Append("\\\\");
                else sb.Append(c);
                i++;
            }
            else
            {
                sb.Append("\\X2\\");
                // The inner loop keeps consecutive non-ASCII characters in the same block. A
                // character outside the BMP is written as its two surrogate units.
                while (i < s.Length && (s[i] < 32 || s[i] > 126))
                    sb.Append(((int)s[i++]).ToString("X4", IC));
                sb.Append("\\X0\\");
            }
        }
        return sb.Append('\'').ToString();
    }

    /// <summary>
    /// Formats a STEP REAL. NaN and infinity become 0. At most six decimals are kept, and a
    /// trailing '.' is added when there is no decimal point, because STEP reals need one: 1200 →
    /// "1200.", 2.5 → "2.5", 0.1234567 → "0.123457".
    /// </summary>
    public static string R(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
        // A value that would round to zero at six decimals is written directly as "0.", which also
        // avoids a signed "-0".
        if (Math.Abs(v) < 0.0000005) return "0.";
        string t = v.ToString("0.######", IC);
        return t.Contains('.') ? t : t + ".";
    }

    /// <summary>
    /// Builds a STEP reference list such as "(#4,#9)". An empty sequence gives "()".
    /// </summary>
    static string Refs(IEnumerable<int> ids) => "(" + string.Join(",", ids.Select(i => "#" + i)) + ")";

    /// <summary>22 ký tự gọn của GUID — dùng trong IfcGloballyUniqueId.</summary>
    public static string Compress(System.Guid g)
    {
        // Guid.ToByteArray stores the first three GUID fields little-endian, so those bytes are
        // swapped back to get the 128-bit value in canonical order. The value is then held as two
        // 64-bit halves.
        byte[] b = g.ToByteArray();
        var bytes = new byte[16];
        bytes[0] = b[3]; bytes[1] = b[2]; bytes[2] = b[1]; bytes[3] = b[0];
        bytes[4] = b[5]; bytes[5] = b[4];
        bytes[6] = b[7]; bytes[7] = b[6];
        Array.Copy(b, 8, bytes, 8, 8);
        // This is the 64-character alphabet used for IFC GlobalIds. Each output character encodes
        // six bits.
        const string map = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        var sb = new char[22];
        ulong hi = 0, lo = 0;
        for (int i = 0; i < 8; i++) hi = (hi << 8) | bytes[i];
        for (int i = 8; i < 16; i++) lo = (lo << 8) | bytes[i];
        // Produces 22 digits from the low end. 22 × 6 = 132 bits, so the first character carries
        // only the top two bits and is always one of 0–3.
        for (int i = 21; i >= 0; i--)
        {
            int v = (int)(lo & 0x3F);
            // Shifts the 128-bit value right by six. The low six bits of hi move into the top of
            // lo.
            lo = (lo >> 6) | ((hi & 0x3F) << (64 - 6));
            hi >>= 6;
            sb[i] = map[v];
        }
        return new string(sb);
    }

    /// <summary>
    /// Turns any seed into a 22-character GlobalId through a 16-byte MD5 hash. Equal seeds always
    /// give equal ids, so every caller appends a distinct key (kind, handle, entity number) to the
    /// drawing seed.
    /// </summary>
    static string Gid(string seed)
    {
        using var md5 = MD5.Create();
        return Compress(new System.Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(seed))));
    }

    /// <summary>Loại IFC theo loại Lorlefen.</summary>
    static string IfcType(string cat, object owner)
    {
        // Maps the category code to an IFC 2x3 class name. Doors and windows share the code "CUA"
        // and are told apart only by the KT-CUA-SO layer. The four MEP codes are delegated to
        // KtDn3D. Unknown codes become a building element proxy.
        switch (cat)
        {
            case "TUONG": return "IFCWALL";
            case "CUA": return owner is Entity fe && fe.Layer != null && fe.Layer.Name.Equals("KT-CUA-SO", StringComparison.OrdinalIgnoreCase) ? "IFCWINDOW" : "IFCDOOR";
            case "COT": return "IFCCOLUMN";
            case "SAN": return "IFCSLAB";
            case "TRAN": return "IFCCOVERING";
            case "MAI": return "IFCROOF";
            case "THANG": return "IFCSTAIR";
            case "LANCAN": return "IFCRAILING";
            case "DAM": return "IFCBEAM";
            case "VACHKINH": return "IFCCURTAINWALL";
            case "DOC": return "IFCRAMP";
            case "MONG": return "IFCFOOTING";
            case "NOITHAT": return "IFCFURNISHINGELEMENT";
            case "DEN": return "IFCFLOWTERMINAL";
            case "DIEN": case "ONGGIO": case "CAPNUOC": case "THOATNUOC": return KtDn3D.IfcType(owner);
            case "THEP": case "THEPDAI": return "IFCREINFORCINGBAR";
            default: return "IFCBUILDINGELEMENTPROXY";
        }
    }

    /// <summary>IFC4 tách các loại MEP chung của IFC2x3 theo hệ.</summary>
    static string Ifc4Mep(string t, string cat, object owner)
    {
        // The MEP symbol code is element 3 of the DnCad data. When it is present, its group letter
        // decides whether an electrical terminal is a light fixture ('L') or an outlet.
        var dc = owner is Entity e ? DnCad.Get(e) : null;
        string code = dc != null && dc.Length > 3 ? dc[3] : "";
        var sym = code.Length > 0 ? TorvoLia.DnSym.Of(code) : null;
        // Guarded arms are tried in order before the unguarded arm for the same type. For example,
        // an IFCFLOWSEGMENT in "ONGGIO" becomes IFCDUCTSEGMENT, and any other category falls
        // through to IFCPIPESEGMENT. Types that are not listed are returned unchanged.
        return t switch
        {
            "IFCFLOWSEGMENT" when cat == "DIEN" => "IFCCABLECARRIERSEGMENT",
            "IFCFLOWSEGMENT" when cat == "ONGGIO" => "IFCDUCTSEGMENT",
            "IFCFLOWSEGMENT" => "IFCPIPESEGMENT",
            "IFCFLOWTERMINAL" when cat == "DEN" => "IFCLIGHTFIXTURE",
            "IFCFLOWTERMINAL" when cat == "DIEN" => sym != null && sym.Grp == 'L' ? "IFCLIGHTFIXTURE" : "IFCOUTLET",
            "IFCFLOWTERMINAL" when cat == "ONGGIO" => "IFCAIRTERMINAL",
            "IFCFLOWTERMINAL" => "IFCSANITARYTERMINAL",
            "IFCFLOWCONTROLLER" when cat == "ONGGIO" => "IFCDAMPER",
            "IFCFLOWCONTROLLER" when cat == "DIEN" => "IFCSWITCHINGDEVICE",
            "IFCFLOWCONTROLLER" => "IFCVALVE",
            "IFCENERGYCONVERSIONDEVICE" => "IFCUNITARYEQUIPMENT",
            "IFCFLOWFITTING" when cat == "ONGGIO" => "IFCDUCTFITTING",
            "IFCFLOWFITTING" => "IFCPIPEFITTING",
            "IFCFURNISHINGELEMENT" => "IFCFURNITURE",
            _ => t
        };
    }
    /// <summary>
    /// Converts with the invariant culture and turns null into "", so callers can test the result
    /// with string methods without null checks.
    /// </summary>
    static string Str(object o) => o is null ? "" : Convert.ToString(o, IC) ?? "";
    /// <summary>
    /// Boxed double, int and short values are taken directly. Anything else is parsed as invariant
    /// text, and a failed parse gives NaN, which callers test with IsNaN rather than catching
    /// exceptions.
    /// </summary>
    static double Num(object o)
    {
        if (o is double d) return d;
        if (o is int i) return i;
        if (o is short sh) return sh;
        return double.TryParse(Str(o), NumberStyles.Float, IC, out double x) ? x : double.NaN;
    }

    /// <summary>
    /// Name and property data collected for one product. W, H and T start as NaN to mean unknown.
    /// Props holds name/value pairs that later become one property set, with empty values dropped
    /// at write time.
    /// </summary>
    sealed class Info
    {
        public string Name, Tag, Material, Layer;
        public double W = double.NaN, H = double.NaN, T = double.NaN;
        public readonly List<string[]> Props = new();
    }

    /// <summary>
    /// Builds the product's Info by owner kind, checking in this order: duct fitting, non-entity
    /// owner, MEP entity, wall with quantity data, door, block insert, and anything else. The level
    /// name is used only as a name suffix when there is no better name.
    /// </summary>
    static Info InfoOf(object owner, string cat, string levelName)
    {
        var inf = new Info();
        var e = owner as Entity;
        // A null category counts as "KHAC". A code missing from CatVi falls back to the generic
        // 3D-block label.
        CatVi.TryGetValue(cat ?? "KHAC", out var tv);
        tv ??= "Khối 3D";
        if (owner is KtDuctNet.Fitting fit)
        {
            // Cút, tê, côn của mạng ống gió.
            inf.Name = fit.Name;
            // Fitting kinds other than BEND and JUNCTION are labelled as reducers.
            inf.Props.Add(new[] { "Loại phụ kiện", fit.Kind == "BEND" ? "cút" : fit.Kind == "JUNCTION" ? "tê / chữ thập" : "côn" });
            // Distinct() collapses equal connection sizes, so a reducer lists two sizes and a
            // same-size bend lists one.
            inf.Props.Add(new[] { "Kích thước (mm)", string.Join(" / ", fit.Ds.Select(KtDuctNet.SizeText).Distinct()) });
            if (fit.Kind == "BEND") inf.Props.Add(new[] { "Góc (°)", fit.Angle.ToString("0", IC) });
            return inf;
        }
        // Owners that are not CAD entities, including a null owner, get only a name and no
        // properties.
        if (e == null) { inf.Name = tv + (string.IsNullOrEmpty(levelName) ? "" : " " + levelName); return inf; }
        // The handle in hex is the default Tag. A door mark replaces it in the door branch.
        inf.Tag = e.Handle.ToString("X");
        inf.Layer = e.Layer != null ? e.Layer.Name : "";
        inf.Props.Add(new[] { "Lớp", inf.Layer });
        inf.Props.Add(new[] { "Handle", inf.Tag });
        if (KtDn3D.IsDn(cat))
        {
            // Điện — cấp thoát nước — ống gió.
            inf.Name = KtDn3D.Describe(e, inf.Props);
            return inf;
        }
        // KT_QTY is a positional list. For walls, index 1 holds the thickness, optionally prefixed
        // with "T"; index 3 holds the material code; index 4 holds the height. For example, "T200"
        // gives T = 200 and the name "Tường 200" followed by the material text.
        var qty = Kx.Values(e, "KT_QTY");
        if (cat == "TUONG" && qty.Count >= 4)
        {
            string mat = KtTables.MatText(Str(qty[3]));
            inf.Material = string.IsNullOrEmpty(mat) ? null : mat;
            string ts = Str(qty[1]); if (ts.StartsWith("T")) ts = ts[1..];
            inf.T = Num(ts);
            if (qty.Count >= 5) inf.H = Num(qty[4]);
            inf.Name = "Tường" + (!double.IsNaN(inf.T) ? " " + inf.T.ToString("0", IC) : "") + (inf.Material != null ? " " + inf.Material : "");
            if (!double.IsNaN(inf.T)) inf.Props.Add(new[] { "Dày (mm)", inf.T.ToString("0", IC) });
            if (!double.IsNaN(inf.H) && inf.H > 0) inf.Props.Add(new[] { "Cao (mm)", inf.H.ToString("0", IC) });
        }
        else if (cat == "CUA")
        {
            var dr = Kx.Values(e, "KT_DOOR");
            // The door mark is taken from KT_DOOR[0], then from KT_QTY[1], then left empty.
            string mark = dr.Count >= 1 ? Str(dr[0]) : qty.Count >= 2 ? Str(qty[1]) : "";
            // Width and height are read from KT_DOOR only when at least three values exist. A
            // missing or non-positive height then falls back to KT_QTY[4].
            if (dr.Count >= 3) { inf.W = Num(dr[1]); inf.H = Num(dr[2]); }
            if ((double.IsNaN(inf.H) || inf.H <= 0) && qty.Count >= 5) inf.H = Num(qty[4]);
            string mat = dr.Count >= 4 ? KtSchedules.DoorText(Str(dr[3])) : qty.Count >= 4 ? KtSchedules.DoorText(Str(qty[3])) : "";
            inf.Material = string.IsNullOrEmpty(mat) ? null : mat;
            string typ = dr.Count >= 5 ? KtSchedules.DoorText(Str(dr[4])) : "";
            // The name is the mark, otherwise the type text, otherwise "Cửa". When both sizes are
            // positive, "WxH" is appended, for example "D1 900x2100".
            inf.Name = (string.IsNullOrEmpty(mark) ? (string.IsNullOrEmpty(typ) ? "Cửa" : typ) : mark)
                       + (!double.IsNaN(inf.W) && !double.IsNaN(inf.H) && inf.W > 0 && inf.H > 0
                          ? " " + inf.W.ToString("0", IC) + "x" + inf.H.ToString("0", IC) : "");
            if (!string.IsNullOrEmpty(mark)) { inf.Props.Add(new[] { "Mã", mark }); inf.Tag = mark; }
            if (!string.IsNullOrEmpty(typ)) inf.Props.Add(new[] { "Loại", typ });
            // Cửa là insert có gia đình/kiểu thì tên lấy từ gia đình/kiểu.
            var fi = e is Insert fin ? KtFamily.InstanceOf(fin) : null;
            if (fi != null) { inf.Name = fi.Family + (string.IsNullOrEmpty(fi.Type) ? "" : " : " + fi.Type); inf.Props.Add(new[] { "Family", fi.Family }); if (!string.IsNullOrEmpty(fi.Type)) inf.Props.Add(new[] { "Kiểu", fi.Type }); }
            if (!double.IsNaN(inf.W)) inf.Props.Add(new[] { "Rộng (mm)", inf.W.ToString("0", IC) });
            if (!double.IsNaN(inf.H)) inf.Props.Add(new[] { "Cao (mm)", inf.H.ToString("0", IC) });
        }
        else if (e is Insert ins && ins.Block != null)
        {
            // Furniture takes its display name from KtFurn3D. An empty result falls back to the
            // block name.
            string bn = cat == "NOITHAT" ? KtFurn3D.BlockName(ins) : ins.Block.Name;
            if (string.IsNullOrEmpty(bn)) bn = ins.Block!.Name;
            var fi = KtFamily.InstanceOf(ins);
            if (fi != null) { bn = fi.Family + (string.IsNullOrEmpty(fi.Type) ? "" : " : " + fi.Type); inf.Props.Add(new[] { "Family", fi.Family }); if (!string.IsNullOrEmpty(fi.Type)) inf.Props.Add(new[] { "Kiểu", fi.Type }); }
            // Furniture and family instances use the bare name. Other inserts get the category
            // label in front, for example "Cột" followed by the block name.
            inf.Name = (cat == "NOITHAT" || fi != null) ? bn : (tv + " " + bn);
            inf.Props.Add(new[] { "Block", ins.Block.Name });
        }
        else inf.Name = tv + (string.IsNullOrEmpty(levelName) ? "" : " " + levelName);
        // Material goes last so it follows the branch-specific properties.
        if (inf.Material != null) inf.Props.Add(new[] { "Vật liệu", inf.Material });
        return inf;
    }

    /// <summary>Khối lượng cơ sở theo loại IFC: kích thước từ hộp bao, thể tích (m³) chỉ khi khối kín.</summary>
    static Tuple<string, List<string[]>> Quantities(string type, object owner, Info inf, List<Model3D.Item> items, List<Geo> geos)
    {
        // Volume uses the divergence theorem: each triangle adds the signed volume of the
        // tetrahedron it forms with the origin, which is the triple product divided by 6. The sum
        // is the enclosed volume only for closed meshes, so closed gates every volume-based value.
        double vol = 0;
        bool closed = geos.Count > 0 && geos.All(g => g.Closed);
        foreach (var g in geos)
            foreach (var t in g.Tris)
            {
                double[] p = g.Pts[t[0]], q = g.Pts[t[1]], r = g.Pts[t[2]];
                vol += (p[0] * (q[1] * r[2] - q[2] * r[1]) - p[1] * (q[0] * r[2] - q[2] * r[0]) + p[2] * (q[0] * r[1] - q[1] * r[0])) / 6;
            }
        // Coordinates are in millimetres, so dividing by 1e9 gives m³.
        vol = Math.Abs(vol) / 1e9; // mm³ → m³
        double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
        double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
        // The bounding box uses the raw item coordinates rather than the welded meshes. Its
        // extents lx, ly and lz are in millimetres.
        foreach (var it in items)
            for (int k = 0; k + 2 < it.P.Length; k += 3)
            {
                x0 = Math.Min(x0, it.P[k]); x1 = Math.Max(x1, it.P[k]);
                y0 = Math.Min(y0, it.P[k + 1]); y1 = Math.Max(y1, it.P[k + 1]);
                z0 = Math.Min(z0, it.P[k + 2]); z1 = Math.Max(z1, it.P[k + 2]);
            }
        double lx = x1 - x0, ly = y1 - y0, lz = z1 - z0;
        var list = new List<string[]>();
        // Skips NaN, infinite and non-positive values, so a missing dimension simply leaves its
        // quantity out. Values are stored already formatted by R.
        void Add(string kind, string name, double v)
        {
            if (!double.IsNaN(v) && !double.IsInfinity(v) && v > 0) list.Add(new[] { kind, name, R(v) });
        }
        void Vol() { if (closed) Add("V", "NetVolume", vol); }
        switch (type)
        {
            case "IFCWALL":
            case "IFCWALLSTANDARDCASE":
            {
                double len = double.NaN, th = inf.T;
                if (owner is Entity we)
                {
                    // Wall length is the sum of the axis segments from the wall source. An open
                    // axis counts n−1 segments; a closed one also counts the closing segment. For
                    // example, (0,0)→(4000,0)→(4000,3000) gives 7000.
                    var axes = KtWallTypes.ReadAxes(KtDoors.SourceOf(we.Document, we) ?? we);
                    if (axes.Count > 0)
                    {
                        len = 0;
                        foreach (var wc in axes)
                            for (int i = 0; i + 1 < wc.Pts.Count || wc.Closed && i < wc.Pts.Count; i++)
                            {
                                var a = wc.Pts[i];
                                var b = wc.Pts[(i + 1) % wc.Pts.Count];
                                len += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                            }
                    }
                    // The thickness comes from Info, then from KT_QTY[5], and finally from the
                    // smaller plan extent of the bounding box. The length falls back to the larger
                    // plan extent.
                    if (double.IsNaN(th))
                    {
                        var qv = Kx.Values(we, "KT_QTY");
                        if (qv.Count >= 6) th = Num(qv[5]);
                    }
                }
                if (double.IsNaN(th) || th <= 0) th = Math.Min(lx, ly);
                if (double.IsNaN(len) || len <= 0) len = Math.Max(lx, ly);
                Add("L", "Length", len);
                Add("L", "Width", th);
                Add("L", "Height", lz);
                // Side area is volume divided by thickness, converted back through mm³ and mm² to
                // m². For example, a 5000 × 200 × 3000 wall has 3 m³, so 3e9 / 200 / 1e6 = 15 m².
                if (closed && th > 0) Add("A", "NetSideArea", vol * 1e9 / th / 1e6);
                Vol();
                return Tuple.Create("Qto_WallBaseQuantities", list);
            }
            case "IFCSLAB":
                // For slabs, the vertical extent is taken as the thickness, and the net area is
                // volume divided by that thickness.
                Add("L", "Width", lz);
                if (closed && lz > 0) Add("A", "NetArea", vol * 1e9 / lz / 1e6);
                Vol();
                return Tuple.Create("Qto_SlabBaseQuantities", list);
            case "IFCCOLUMN":
                Add("L", "Length", lz);
                if (closed && lz > 0) Add("A", "CrossSectionArea", vol * 1e9 / lz / 1e6);
                Vol();
                return Tuple.Create("Qto_ColumnBaseQuantities", list);
            case "IFCBEAM":
            {
                // A beam's length is the larger plan extent, and its cross-section is volume
                // divided by that length.
                double len = Math.Max(lx, ly);
                Add("L", "Length", len);
                if (closed && len > 0) Add("A", "CrossSectionArea", vol * 1e9 / len / 1e6);
                Vol();
                return Tuple.Create("Qto_BeamBaseQuantities", list);
            }
            case "IFCDOOR":
            case "IFCWINDOW":
                Add("L", "Width", inf.W);
                Add("L", "Height", inf.H);
                // Door and window sizes come only from Info, not from geometry. The area is W × H
                // mm² divided by 1e6, so 900 × 2100 gives 1.89 m².
                if (inf.W > 0 && inf.H > 0) Add("A", "Area", inf.W * inf.H / 1e6);
                // A door or window with no usable size gets no quantity set (null). Footing, roof,
                // stair and ramp likewise return null when the mesh is open, because then they
                // have no volume.
                return list.Count > 0 ? Tuple.Create(type == "IFCDOOR" ? "Qto_DoorBaseQuantities" : "Qto_WindowBaseQuantities", list) : null;
            case "IFCFOOTING":
                Vol();
                return list.Count > 0 ? Tuple.Create("Qto_FootingBaseQuantities", list) : null;
            case "IFCROOF":
                Vol();
                return list.Count > 0 ? Tuple.Create("Qto_RoofBaseQuantities", list) : null;
            case "IFCSTAIR":
                Vol();
                return list.Count > 0 ? Tuple.Create("Qto_StairBaseQuantities", list) : null;
            case "IFCRAMP":
                Vol();
                return list.Count > 0 ? Tuple.Create("Qto_RampBaseQuantities", list) : null;
            case "IFCRAILING":
                Add("L", "Length", Math.Max(lx, ly));
                // A railing gets its set even when empty. Empty sets are skipped when quantities
                // are written.
                return Tuple.Create("Qto_RailingBaseQuantities", list);
            default:
                return null;
        }
    }

    /// <summary>Gộp tam giác về chung đỉnh (làm tròn 0.1 mm, Z tính từ cao độ tầng); bỏ tam giác suy biến; kín khi mọi cạnh có đúng một cạnh ngược.</summary>
    static Geo Mesh(List<Model3D.Item> items, double z0)
    {
        // Welds triangle corners into shared vertices. The result feeds PlanarFaces and the
        // Brep/shell decision in Export.
        var g = new Geo();
        var idx = new Dictionary<long, int>();
        int Vx(double x, double y, double z)
        {
            // Rounds each coordinate to 0.1 mm as integer tenths, with Z taken relative to the
            // storey elevation z0. For example, x = 1234.56 becomes 12346, which is stored as
            // 1234.6.
            long ix = (long)Math.Round(x * 10), iy = (long)Math.Round(y * 10), iz = (long)Math.Round((z - z0) * 10);
            // The three tenths are mixed into one long key. On a key hit whose stored point
            // differs, the key is re-probed with h*31+7 until a matching point or a free slot is
            // found, so different points never share an index.
            long h = ix * 73856093L ^ iy * 19349663L ^ iz * 83492791L;
            while (idx.TryGetValue(h, out int k))
            {
                var p = g.Pts[k];
                if (Math.Abs(p[0] - ix / 10.0) < 1e-9 && Math.Abs(p[1] - iy / 10.0) < 1e-9 && Math.Abs(p[2] - iz / 10.0) < 1e-9) return k;
                h = h * 31 + 7;
            }
            int n = g.Pts.Count;
            // Points are stored already rounded, so the written geometry uses these 0.1 mm values,
            // not the input values.
            g.Pts.Add(new[] { ix / 10.0, iy / 10.0, iz / 10.0 });
            idx[h] = n;
            return n;
        }
        foreach (var it in items)
        {
            var f = it.P;
            if (!it.Face || f == null) continue;
            for (int a = 0; a + 8 < f.Length; a += 9)
            {
                int i0 = Vx(f[a], f[a + 1], f[a + 2]);
                int i1 = Vx(f[a + 3], f[a + 4], f[a + 5]);
                int i2 = Vx(f[a + 6], f[a + 7], f[a + 8]);
                // Triangles whose corners weld to the same vertex, or whose cross product has
                // squared length below 1e-6 (area under 0.0005 mm²), are dropped as degenerate.
                if (i0 == i1 || i1 == i2 || i0 == i2) continue;
                double[] p0 = g.Pts[i0], p1 = g.Pts[i1], p2 = g.Pts[i2];
                double ux = p1[0] - p0[0], uy = p1[1] - p0[1], uz = p1[2] - p0[2];
                double vx = p2[0] - p0[0], vy = p2[1] - p0[1], vz = p2[2] - p0[2];
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                if (nx * nx + ny * ny + nz * nz < 1e-6) continue;
                g.Tris.Add(new[] { i0, i1, i2 });
            }
        }
        var edges = new Dictionary<long, int>();
        // A closed solid needs at least four triangles. The edge key packs the two vertex indices
        // of a directed edge into one long.
        bool closed = g.Tris.Count >= 4;
        foreach (var t in g.Tris)
            for (int k = 0; k < 3 & closed; k++)
            {
                long key = (long)t[k] << 32 | (uint)t[(k + 1) % 3];
                edges.TryGetValue(key, out int c);
                // A directed edge used twice means inconsistent winding or a non-manifold edge, so
                // the mesh is not closed.
                if (c > 0) closed = false;
                edges[key] = c + 1;
            }
        if (closed)
            foreach (var kv in edges)
                if (!edges.ContainsKey((kv.Key & 0xFFFFFFFFL) << 32 | kv.Key >> 32)) { closed = false; break; }
        g.Closed = closed;
        return g;
    }

    /// <summary>Gộp tam giác kề nhau cùng mặt phẳng thành mặt (vòng ngoài + lỗ); cạnh trùng hướng hoặc LORLEFEN_IFC_TRI=1 thì giữ từng tam giác.</summary>
    static List<List<int[]>> PlanarFaces(Geo g)
    {
        // Each face is a list of vertex loops, with the outer loop first and holes after it. A
        // single triangle is a one-loop face.
        var faces = new List<List<int[]>>();
        int n = g.Tris.Count;
        var nrm = new double[n][];
        var area = new double[n];
        var fat = new double[n];
        for (int i = 0; i < n; i++)
        {
            int[] t = g.Tris[i];
            double[] p = g.Pts[t[0]], q = g.Pts[t[1]], r = g.Pts[t[2]];
            double ux = q[0] - p[0], uy = q[1] - p[1], uz = q[2] - p[2];
            double vx = r[0] - p[0], vy = r[1] - p[1], vz = r[2] - p[2];
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // The cross product's length is twice the triangle area, and dividing by it gives the
            // unit normal. A zero-length cross product leaves a zero normal, which never passes
            // the angle test below.
            area[i] = len / 2;
            nrm[i] = len > 0 ? new[] { nx / len, ny / len, nz / len } : new double[3];
            double e2 = Math.Max(ux * ux + uy * uy + uz * uz, Math.Max(vx * vx + vy * vy + vz * vz,
                (r[0] - q[0]) * (r[0] - q[0]) + (r[1] - q[1]) * (r[1] - q[1]) + (r[2] - q[2]) * (r[2] - q[2])));
            // fat is the cross product's length over the longest edge, which equals the altitude
            // onto the longest edge in mm. Slivers get small values and therefore a looser normal
            // tolerance.
            fat[i] = e2 > 0 ? len / Math.Sqrt(e2) : 0;
        }
        var edge = new Dictionary<long, int>(n * 3);
        bool dup = false;
        for (int i = 0; i < n; i++)
            for (int k = 0; k < 3; k++)
            {
                int[] t = g.Tris[i];
                // Maps each directed edge to its triangle. If an edge appears twice, neighbours
                // cannot be found unambiguously, so every triangle is emitted as its own face.
                if (!edge.TryAdd((long)t[k] << 32 | (uint)t[(k + 1) % 3], i)) dup = true;
            }
        if (dup || NoMerge)
        {
            foreach (var t in g.Tris) faces.Add(new List<int[]> { t });
            return faces;
        }
        var grp = new int[n];
        for (int i = 0; i < n; i++) grp[i] = -1;
        // Seeding from the largest triangle first gives each group a well-conditioned reference
        // normal and plane.
        var byArea = Enumerable.Range(0, n).OrderByDescending(i => area[i]).ToList();
        var queue = new Queue<int>();
        var mem = new List<int>();
        int gid = 0;
        foreach (int first in byArea)
        {
            if (grp[first] >= 0) continue;
            double[] ns = nrm[first];
            double[] p0 = g.Pts[g.Tris[first][0]];
            double d0 = ns[0] * p0[0] + ns[1] * p0[1] + ns[2] * p0[2];
            mem.Clear();
            grp[first] = gid;
            mem.Add(first);
            queue.Enqueue(first);
            while (queue.Count > 0)
            {
                int[] t = g.Tris[queue.Dequeue()];
                for (int k = 0; k < 3; k++)
                {
                    // A neighbour across edge a→b is the triangle owning b→a. Triangles that are
                    // already grouped are skipped, so each triangle joins exactly one group.
                    if (!edge.TryGetValue((long)t[(k + 1) % 3] << 32 | (uint)t[k], out int nb) || grp[nb] >= 0) continue;
                    double[] nn = nrm[nb];
                    // The angle tolerance in radians is 0.0035 plus 0.1 divided by each triangle's
                    // altitude, capped at 0.5. For example, altitudes of 100 mm for both give
                    // 0.0055 rad, about 0.32°, while a 0.5 mm sliver adds 0.2.
                    double tol = Math.Min(0.5, 0.0035 + (fat[nb] > 0 ? 0.1 / fat[nb] : 1) + (fat[first] > 0 ? 0.1 / fat[first] : 1));
                    if (nn[0] * ns[0] + nn[1] * ns[1] + nn[2] * ns[2] < Math.Cos(tol)) continue;
                    bool onPlane = true;
                    foreach (int vi in g.Tris[nb])
                    {
                        double[] v = g.Pts[vi];
                        // Every vertex of the candidate must lie within 0.1 mm of the seed's
                        // plane. Comparing against the seed rather than the last-added triangle
                        // stops a group drifting across gently curved surfaces.
                        if (Math.Abs(ns[0] * v[0] + ns[1] * v[1] + ns[2] * v[2] - d0) > 0.1) { onPlane = false; break; }
                    }
                    if (!onPlane) continue;
                    grp[nb] = gid;
                    mem.Add(nb);
                    queue.Enqueue(nb);
                }
            }
            // A group of one triangle, or a group whose boundary Loops rejects, is written
            // triangle by triangle, so no geometry is lost.
            var loops = mem.Count > 1 ? Loops(g, mem, grp, gid, ns) : null;
            if (loops != null) faces.Add(loops);
            else foreach (int ti in mem) faces.Add(new List<int[]> { g.Tris[ti] });
            gid++;
        }
        return faces;
    }

    /// <summary>Vòng biên của một nhóm tam giác: vòng ngoài đầu tiên, sau đó các lỗ; null khi biên không hợp lệ.</summary>
    static List<int[]> Loops(Geo g, List<int> mem, int[] grp, int gid, double[] ns)
    {
        // Boundary edges are the group's directed edges whose reverse is not in the group. next
        // maps the start vertex of each boundary edge to its end.
        var next = new Dictionary<int, int>();
        var inner = new HashSet<long>();
        foreach (int ti in mem)
        {
            int[] t = g.Tris[ti];
            for (int k = 0; k < 3; k++) inner.Add((long)t[k] << 32 | (uint)t[(k + 1) % 3]);
        }
        foreach (int ti in mem)
        {
            int[] t = g.Tris[ti];
            for (int k = 0; k < 3; k++)
            {
                int a = t[k], b = t[(k + 1) % 3];
                // If a vertex starts two boundary edges, the boundary pinches at that point and
                // cannot be traced as simple loops, so the whole group is rejected.
                if (!inner.Contains((long)b << 32 | (uint)a) && !next.TryAdd(a, b)) return null;
            }
        }
        if (next.Count < 3) return null;
        var holes = new List<int[]>();
        var outer = new List<int[]>();
        int total = next.Count;
        // Traces loops by following next until the start returns. A missing link, or a loop longer
        // than the total number of boundary edges, rejects the group.
        while (next.Count > 0)
        {
            int start = next.Keys.First(), cur = start;
            var loop = new List<int>();
            do
            {
                if (!next.TryGetValue(cur, out int nx)) return null;
                next.Remove(cur);
                loop.Add(cur);
                cur = nx;
                if (loop.Count > total) return null;
            } while (cur != start);
            if (loop.Count < 3) return null;
            // Newell's method gives twice the loop's area vector. Projecting it on the group
            // normal gives a signed area: positive for the counter-clockwise outer loop and
            // negative for holes.
            double sx = 0, sy = 0, sz = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                double[] p = g.Pts[loop[i]], q = g.Pts[loop[(i + 1) % loop.Count]];
                sx += (p[1] - q[1]) * (p[2] + q[2]);
                sy += (p[2] - q[2]) * (p[0] + q[0]);
                sz += (p[0] - q[0]) * (p[1] + q[1]);
            }
            double ar = (sx * ns[0] + sy * ns[1] + sz * ns[2]) / 2;
            // A loop under 0.001 mm² cannot be classified as outer or hole, so the group is
            // rejected.
            if (Math.Abs(ar) < 0.001) return null;
            if (ar > 0) outer.Add(loop.ToArray());
            else holes.Add(loop.ToArray());
        }
        // Exactly one outer loop is accepted. It is put first because Export writes the first
        // bound as IfcFaceOuterBound.
        if (outer.Count != 1) return null;
        holes.Insert(0, outer[0]);
        return holes;
    }

    /// <summary>
    /// Read once at type load. Setting LORLEFEN_IFC_TRI=1 writes every triangle as its own face,
    /// skipping the coplanar merge.
    /// </summary>
    static readonly bool NoMerge = System.Environment.GetEnvironmentVariable("LORLEFEN_IFC_TRI") == "1";

    /// <summary>
    /// Category code to the display label used in product names, the ObjectType attribute, and the
    /// generic-name fallback in InfoOf.
    /// </summary>
    static readonly Dictionary<string, string> CatVi = new()
    {
        ["TUONG"] = "Tường", ["CUA"] = "Cửa", ["COT"] = "Cột", ["SAN"] = "Sàn", ["TRAN"] = "Trần",
        ["MAI"] = "Mái", ["THANG"] = "Cầu thang", ["LANCAN"] = "Lan can", ["DAM"] = "Dầm",
        ["VACHKINH"] = "Vách kính", ["DOC"] = "Đường dốc", ["MONG"] = "Móng", ["NOITHAT"] = "Nội thất",
        ["DEN"] = "Đèn", ["KHAC"] = "Khối 3D", ["DIEN"] = "Điện", ["CAPNUOC"] = "Cấp nước",
        ["THOATNUOC"] = "Thoát nước", ["ONGGIO"] = "Ống gió", ["THEP"] = "Thép dọc", ["THEPDAI"] = "Thép đai",
    };

    // Hệ MEP: tên hệ và PredefinedType của IfcDistributionSystem (IFC4).
    static readonly Dictionary<string, string[]> MepSys = new()
    {
        ["CAPNUOC"] = new[] { "Hệ cấp nước", "WATERSUPPLY" },
        ["THOATNUOC"] = new[] { "Hệ thoát nước", "DRAINAGE" },
        ["DIEN"] = new[] { "Hệ điện", "ELECTRICAL" },
        ["ONGGIO"] = new[] { "Hệ thông gió — điều hòa", "VENTILATION" },
    };

    /// <summary>
    /// Counters and warnings filled by Export. Summary reads the written file's size, so it must
    /// only be called after Export has returned.
    /// </summary>
    public sealed class Report
    {
        public string File;
        public string Schema = "IFC2X3";
        public double Ms;
        public int Elements, Storeys, Spaces, Triangles, Faces, Points, Breps, Surfaces, Openings, Systems, Ports, Quantities;
        public readonly SortedDictionary<string, int> ByType = new(StringComparer.Ordinal);
        public readonly List<string> Warn = new();

        /// <summary>
        /// Optional sections (openings, systems, ports, quantities) appear only when their count is
        /// above zero. Per-type counts are listed in ordinal key order.
        /// </summary>
        public string Summary() => Schema + ": " + Elements + " cấu kiện (" + string.Join(", ", ByType.Select(kv => kv.Key.Replace("IFC", "Ifc") + " " + kv.Value)) + "), "
            + Storeys + " tầng, " + Spaces + " phòng, " + (Openings > 0 ? Openings + " lỗ mở, " : "")
            + (Systems > 0 ? Systems + " hệ thống, " : "") + (Ports > 0 ? Ports + " cặp cổng nối, " : "")
            + (Quantities > 0 ? Quantities + " số đo khối lượng, " : "")
            + Triangles + " tam giác (" + Faces + " mặt) — " + Path.GetFileName(File)
            + " " + (new FileInfo(File).Length / 1024.0 / 1024.0).ToString("0.0", IC) + " MB, " + (Ms / 1000.0).ToString("0.0", IC) + " s";
    }

    /// <summary>
    /// Runs the whole export. It builds the model, writes header entities and the spatial tree,
    /// then products, then the relations and data that refer to products, and finally the STEP
    /// header and the file.
    /// </summary>
    public static Report Export(ACadSharp.CadDocument doc, string path, string projectName = null, bool ifc4 = false)
    {
        var sw = Stopwatch.StartNew();
        var rep = new Report { File = path, Schema = ifc4 ? "IFC4" : "IFC2X3" };
        // Xuất IFC không theo ẩn đang xem 3D — tạm tháo ẩn rồi trả lại.
        var savedHide = new List<string>(KtLive3D.Hidden); KtLive3D.Hidden.Clear();
        // Build runs inside try/finally so the hidden set the viewer had is restored even when
        // Build throws.
        KtLive3D e; try { e = KtLive3D.Build(doc); } finally { foreach (var hh in savedHide) KtLive3D.Hidden.Add(hh); }
        rep.Warn.AddRange(e.Warn);
        // FilterModel removes faces that the current view hides by phase, option or workset. The
        // number removed is reported as a warning.
        int cutHide = KtModelVis.FilterModel(doc, e.Model);
        if (cutHide > 0) rep.Warn.Add("Bỏ " + cutHide + " mặt của đối tượng đang ẩn theo giai đoạn / phương án / nhóm làm việc của khung nhìn (GIAIDOAN, PHUONGAN, NHOMLV).");
        Model3D m = e.Model;
        var hcad = doc.Header;
        // All GlobalIds hash this seed, so using the drawing's fingerprint GUID keeps ids stable
        // across exports of the same drawing. Without it, every drawing shares one fixed seed.
        string seed = hcad != null && !string.IsNullOrEmpty(hcad.FingerPrintGuid) ? hcad.FingerPrintGuid : "lorlefen";
        if (string.IsNullOrWhiteSpace(projectName))
        {
            // A failing project-settings read is ignored. The file name without extension is the
            // final fallback.
            try { var p = KcCad.Load(doc); if (p != null && p.S.TryGetValue("name", out var nm) && !string.IsNullOrWhiteSpace(nm)) projectName = nm; } catch { }
            if (string.IsNullOrWhiteSpace(projectName)) projectName = Path.GetFileNameWithoutExtension(path);
        }

        // W numbers entities from 1 in the order they are added. Every later "#n" reference is a
        // number W returned earlier.
        var w = new W();
        int person = w.Add("IFCPERSON($,$," + S("Lorlefen") + ",$,$,$,$,$)");
        int org = w.Add("IFCORGANIZATION($," + S("Dalmerix") + "," + S("dalmerix.example") + ",$,$)");
        int pao = w.Add("IFCPERSONANDORGANIZATION(#" + person + ",#" + org + ",$)");
        string ver = Assembly.GetExecutingAssembly().GetName().Version is { } asmVer ? asmVer.ToString() : "1.0";
        int app = w.Add("IFCAPPLICATION(#" + org + "," + S(ver) + "," + S("Lorlefen") + "," + S("Lorlefen") + ")");
        // Owner history creation date in seconds since the Unix epoch, UTC.
        long stamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        int oh = w.Add("IFCOWNERHISTORY(#" + pao + ",#" + app + ",$,.ADDED.,$,$,$," + stamp + ")");
        string OH = "#" + oh;
        // Length is millimetres, matching the model coordinates, while areas are m² and volumes
        // m³. This is why Quantities divides by 1e6 and 1e9.
        int uLen = w.Add("IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.)");
        int uArea = w.Add("IFCSIUNIT(*,.AREAUNIT.,$,.SQUARE_METRE.)");
        int uVol = w.Add("IFCSIUNIT(*,.VOLUMEUNIT.,$,.CUBIC_METRE.)");
        int uAng = w.Add("IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.)");
        int units = w.Add("IFCUNITASSIGNMENT(" + Refs(new[] { uLen, uArea, uVol, uAng }) + ")");
        // These origin and axis entities are shared by every placement, extrusion and space
        // written below.
        int l0 = w.Add("IFCCARTESIANPOINT((0.,0.,0.))");
        int dz = w.Add("IFCDIRECTION((0.,0.,1.))");
        int dx = w.Add("IFCDIRECTION((1.,0.,0.))");
        int wcs = w.Add("IFCAXIS2PLACEMENT3D(#" + l0 + ",$,$)");
        // Two-dimensional +Y direction passed as the context's true north.
        var dn = w.Add("IFCDIRECTION((0.,1.))");
        int rep_ctx = w.Add("IFCGEOMETRICREPRESENTATIONCONTEXT($," + S("Model") + ",3,1.E-05,#" + wcs + ",#" + dn + ")");
        int project = w.Add("IFCPROJECT(" + S(Gid(seed + "|project")) + "," + OH + "," + S(projectName) + ",$,$,$,$,(#" + rep_ctx + "),#" + units + ")");
        // The placement chain is site absolute, building relative to site, storeys relative to
        // building, and products, openings, spaces and ports relative to their storey.
        int siteLp = w.Add("IFCLOCALPLACEMENT($,#" + wcs + ")");
        int site = w.Add("IFCSITE(" + S(Gid(seed + "|site")) + "," + OH + "," + S("Khu đất") + ",$,$,#" + siteLp + ",$,$,.ELEMENT.,$,$,$,$,$)");
        int bldLp = w.Add("IFCLOCALPLACEMENT(#" + siteLp + ",#" + wcs + ")");
        int building = w.Add("IFCBUILDING(" + S(Gid(seed + "|building")) + "," + OH + "," + S(projectName) + ",$,$,#" + bldLp + ",$,$,.ELEMENT.,$,$,$)");
        w.Add("IFCRELAGGREGATES(" + S(Gid(seed + "|agg-project")) + "," + OH + ",$,$,#" + project + ",(#" + site + "))");
        w.Add("IFCRELAGGREGATES(" + S(Gid(seed + "|agg-site")) + "," + OH + ",$,$,#" + site + ",(#" + building + "))");

        // With no levels in the model, one storey spanning 0 to 3300 mm is assumed, so every index
        // below stays valid.
        var levels = e.Levels.Count > 0 ? e.Levels : new List<KtLive3D.Level> { new() { Name = "Tầng 1", Z0 = 0, Z1 = 3300 } };
        var storeys = new int[levels.Count];
        var stPl = new int[levels.Count];
        // Creates a new identity placement under storey i on each call. Since Mesh subtracts the
        // storey Z0, geometry placed this way returns to its absolute height.
        Func<int, int> PlaceStorey = i => w.Add("IFCLOCALPLACEMENT(#" + stPl[i] + ",#" + wcs + ")"); // mỗi sản phẩm một placement riêng, tương đối với tầng
        for (int i = 0; i < levels.Count; i++)
        {
            var lv = levels[i];
            // The storey's placement is raised to Z0, which is also written as its Elevation.
            int pt = w.Add("IFCCARTESIANPOINT((0.,0.," + R(lv.Z0) + "))");
            int ax = w.Add("IFCAXIS2PLACEMENT3D(#" + pt + ",$,$)");
            stPl[i] = w.Add("IFCLOCALPLACEMENT(#" + bldLp + ",#" + ax + ")");
            storeys[i] = w.Add("IFCBUILDINGSTOREY(" + S(Gid(seed + "|storey|" + i + "|" + lv.Name)) + "," + OH + "," + S(lv.Name) + ",$,$,#" + stPl[i] + ",$,$,.ELEMENT.," + R(lv.Z0) + ")");
        }
        w.Add("IFCRELAGGREGATES(" + S(Gid(seed + "|agg-building")) + "," + OH + ",$,$,#" + building + "," + Refs(storeys) + ")");
        rep.Storeys = levels.Count;

        // Returns the last level, in list order, whose Z0 is at or below z + 1 mm, with 0 when
        // none qualifies. For levels at 0, 3300 and 6600, z = 3299.5 gives index 1 thanks to the 1
        // mm tolerance.
        Func<double, int> LevelOf = z => { int r = 0; for (int i = 0; i < levels.Count; i++) if (levels[i].Z0 <= z + 1) r = i; return r; };

        // Gộp theo (cấu kiện, loại, tầng)
        var groups = new Dictionary<string, List<Model3D.Item>>();
        var ownerOf = new Dictionary<string, object>();
        var catOf = new Dictionary<string, string>();
        var lvlOf = new Dictionary<string, int>();
        var order = new List<string>();
        var idOf = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
        foreach (var it in m.Items)
        {
            // Only face items with at least one triangle (9 coordinates) are exported. Items of
            // category "IFC" and linked-drawing references are skipped.
            if (!it.Face || it.P == null || it.P.Length < 9) continue;
            if (it.Cat == "IFC") continue;
            if (it.Owner is DwgLinkRef) continue;
            string a = it.Cat ?? "KHAC";
            int lv = it.Level;
            // Items without a valid level are assigned by their lowest Z.
            if (lv < 0 || lv >= levels.Count)
            {
                double miz = double.MaxValue;
                for (int i = 2; i < it.P.Length; i += 3) miz = Math.Min(miz, it.P[i]);
                lv = LevelOf(miz);
            }
            string oid = "-";
            // Owners are identified by reference, so two distinct objects never merge. CAD objects
            // use their hex handle, and other owners get "O" plus a running number. Ownerless
            // items use "-".
            if (it.Owner != null && !idOf.TryGetValue(it.Owner, out oid)) idOf[it.Owner] = oid = it.Owner is ACadSharp.CadObject co && co.Handle != 0 ? "H" + co.Handle.ToString("X") : "O" + idOf.Count;
            // The level goes into the key only for ownerless items. All pieces of one owner and
            // category form one product, for example "H2A|TUONG|", while loose geometry splits per
            // level, for example "-|KHAC|1".
            string key = oid + "|" + a + "|" + (it.Owner != null ? "" : lv.ToString(IC));
            // order keeps first-seen order, so products, and therefore entity numbers, come out in
            // a repeatable sequence.
            if (!groups.TryGetValue(key, out var gl)) { groups[key] = gl = new List<Model3D.Item>(); ownerOf[key] = it.Owner; catOf[key] = a; lvlOf[key] = lv; order.Add(key); }
            gl.Add(it);
        }
        var styles = new Dictionary<string, int>();
        var memberOf = new Dictionary<int, List<int>>();
        var byMat = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var psetQ = new List<Tuple<int, Info>>();
        var qtoQ = new List<Tuple<int, string, List<string[]>>>();
        var hostOpen = new Dictionary<object, Tuple<int, int>>(ReferenceEqualityComparer.Instance);
        var sysOf = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        // Returns one style per colour and glass flag, cached by key so identical colours share a
        // single style entity. Glass is written with 0.5 transparency.
        int sty(SKColor c, bool glass)
        {
            string key = c.Red + "," + c.Green + "," + c.Blue + (glass ? "g" : "");
            if (styles.TryGetValue(key, out int sId)) return sId;
            int col = w.Add("IFCCOLOURRGB($," + R(c.Red / 255.0) + "," + R(c.Green / 255.0) + "," + R(c.Blue / 255.0) + ")");
            int rend = w.Add("IFCSURFACESTYLERENDERING(#" + col + "," + (glass ? "0.5" : "0.") + ",$,$,$,$,$,$,." + (glass ? "GLASS" : "FLAT") + ".)");
            int ss = w.Add("IFCSURFACESTYLE(" + S((glass ? "Kính " : "Màu ") + key) + ",.BOTH.,(#" + rend + "))");
            int entRef = ifc4 ? ss : w.Add("IFCPRESENTATIONSTYLEASSIGNMENT((#" + ss + "))"); // IFC2x3 bọc kiểu trong PRESENTATIONSTYLEASSIGNMENT, IFC4 trỏ thẳng IFCSURFACESTYLE
            styles[key] = entRef; return entRef;
        }
        foreach (string key in order)
        {
            var items = groups[key];
            object own = ownerOf[key];
            string a = catOf[key];
            int lvlIdx = lvlOf[key];
            if (own != null)
            {
                // The product's storey comes from the first piece with a valid level, so all
                // pieces of one owner land in one IfcBuildingStorey.
                var any = items.FirstOrDefault(i => i.Level >= 0 && i.Level < levels.Count);
                if (any != null) lvlIdx = any.Level; // mọi mảnh của một cấu kiện cùng một IfcBuildingStorey
            }
            double sew = levels[lvlIdx].Z0;
            // Items are split by colour and glass. The key packs RGB into 24 bits, doubles it and
            // adds the glass bit, so pure red is 33423360 plain and 33423361 glass.
            var geos = items.GroupBy(i => (i.C.Red << 16 | i.C.Green << 8 | i.C.Blue) * 2 + (i.Glass ? 1 : 0)).Select(gp => gp.ToList()).ToList();
            var mesh = new List<Geo>();
            foreach (var gl in geos)
            {
                var g = Mesh(gl, sew);
                if (g.Tris.Count == 0) continue;
                g.C = gl[0].C; g.Glass = gl[0].Glass;
                mesh.Add(g);
            }
            // Products whose pieces all degenerate to no triangles are not written at all.
            if (mesh.Count == 0) continue;
            {
                // The product is written as Brep only if every colour mesh is closed. Otherwise
                // all its meshes go out as surface models, because one Body shape carries a single
                // representation type.
                bool closed = mesh.All(g => g.Closed);
                var rI = new List<int>();
                foreach (Geo g in mesh)
                {
                    // pid holds each point's entity number, with 0 meaning not written yet, since
                    // W numbers from 1. Only points used by faces are written, each once per mesh.
                    var pid = new int[g.Pts.Count];
                    Func<int, int> pf = i => pid[i] == 0 ? pid[i] = w.Add("IFCCARTESIANPOINT((" + R(g.Pts[i][0]) + "," + R(g.Pts[i][1]) + "," + R(g.Pts[i][2]) + "))") : pid[i];
                    // Tam giác đồng phẳng gộp thành mặt.
                    var faces = PlanarFaces(g);
                    var fRefs = new List<int>(faces.Count);
                    foreach (var face in faces)
                    {
                        var bRefs = new List<int>(face.Count);
                        for (int bi = 0; bi < face.Count; bi++)
                        {
                            int pl = w.Add("IFCPOLYLOOP(" + Refs(face[bi].Select(pf)) + ")");
                            // The first loop of a face becomes the outer bound and the rest become
                            // holes, matching the order Loops returns.
                            bRefs.Add(w.Add((bi == 0 ? "IFCFACEOUTERBOUND(#" : "IFCFACEBOUND(#") + pl + ",.T.)"));
                        }
                        fRefs.Add(w.Add("IFCFACE(" + Refs(bRefs) + ")"));
                    }
                    rep.Faces += faces.Count;
                    int item;
                    if (closed)
                    {
                        int cs = w.Add("IFCCLOSEDSHELL(" + Refs(fRefs) + ")");
                        item = w.Add("IFCFACETEDBREP(#" + cs + ")");
                        rep.Breps++;
                    }
                    else
                    {
                        int sh = w.Add("IFCOPENSHELL(" + Refs(fRefs) + ")");
                        item = w.Add("IFCSHELLBASEDSURFACEMODEL((#" + sh + "))");
                        rep.Surfaces++;
                    }
                    // Colour and glass are attached to each geometry item through a styled item.
                    w.Add("IFCSTYLEDITEM(#" + item + ",(#" + sty(g.C, g.Glass) + "),$)");
                    rI.Add(item);
                    rep.Triangles += g.Tris.Count;
                    rep.Points += pid.Count(x => x != 0);
                }
                int shape = w.Add("IFCSHAPEREPRESENTATION(#" + rep_ctx + "," + S("Body") + "," + S(closed ? "Brep" : "SurfaceModel") + "," + Refs(rI) + ")");
                int prodShape = w.Add("IFCPRODUCTDEFINITIONSHAPE($,$,(#" + shape + "))");
                var ii = InfoOf(own, a, levels[lvlIdx].Name);
                string cls = IfcType(a, own);
                if (ifc4) cls = Ifc4Mep(cls, a, own);
                // The id seed combines the group key with the storey index.
                string id = S(Gid(seed + "|" + key + "|" + lvlIdx));
                // The product header holds GlobalId, owner history, name, description ($),
                // category label as ObjectType, storey placement, shape and Tag. Each class then
                // appends its own trailing attributes.
                string hdr = id + "," + OH + "," + S(ii.Name) + ",$," + S(CatVi.TryGetValue(a, out var vi) ? vi : a)
                             + ",#" + PlaceStorey(lvlIdx) + ",#" + prodShape + "," + S(ii.Tag);
                // IFC4 adds a PredefinedType to the default form. Doors and windows write
                // OverallHeight before OverallWidth, with $ when unknown. A rebar writes grade,
                // diameter, cross-section πd²/4 (d = 16 gives about 201.06193), its role (MAIN or
                // LIGATURE for stirrups) and TEXTURED surface.
                string entline = cls switch
                {
                    "IFCSLAB" => cls + "(" + hdr + ",.FLOOR.)",
                    "IFCFOOTING" or "IFCROOF" or "IFCRAMP" or "IFCRAILING" or "IFCSTAIR"
                        => cls + "(" + hdr + ",.NOTDEFINED.)",
                    "IFCCOVERING" => cls + "(" + hdr + ",.CEILING.)",
                    "IFCWINDOW" or "IFCDOOR"
                        => cls + "(" + hdr + "," + (double.IsNaN(ii.H) || ii.H <= 0 ? "$" : R(ii.H)) + "," + (double.IsNaN(ii.W) || ii.W <= 0 ? "$" : R(ii.W)) + (ifc4 ? ",$,$,$" : "") + ")",
                    "IFCBUILDINGELEMENTPROXY" => cls + "(" + hdr + ",$)",
                    "IFCDUCTFITTING" => cls + "(" + hdr + ",." + (own is KtDuctNet.Fitting df ? df.Kind : "NOTDEFINED") + ".)",
                    "IFCAIRTERMINAL" => cls + "(" + hdr + "," + ((own is Entity dv ? KtDuctNet.TermOf(dv) : null) is { } tm ? (tm.Kind == "CAP" ? ".DIFFUSER." : ".GRILLE.") : "$") + ")",
                    "IFCREINFORCINGBAR"
                        => cls + "(" + hdr + "," + S(KtRebar3D.Grade(doc, a == "THEPDAI")) + "," + R(KtRebar3D.DiaOf(items[0].Sub)) + "," + R(Math.PI * KtRebar3D.DiaOf(items[0].Sub) * KtRebar3D.DiaOf(items[0].Sub) / 4) + ",$," + (a == "THEPDAI" ? ".LIGATURE." : ".MAIN.") + ",.TEXTURED.)",
                    _ => cls + "(" + hdr + (ifc4 ? ",$" : "") + ")"
                };
                int prod = w.Add(entline);
                // Products are collected per storey for the containment relations written after
                // spaces.
                if (!memberOf.TryGetValue(lvlIdx, out var mem)) memberOf[lvlIdx] = mem = new List<int>();
                mem.Add(prod);
                rep.ByType.TryGetValue(cls, out int cnt); rep.ByType[cls] = cnt + 1;
                rep.Elements++;
                if (ii.Material != null)
                {
                    if (!byMat.TryGetValue(ii.Material, out var lm)) byMat[ii.Material] = lm = new List<int>();
                    lm.Add(prod);
                }
                if (ii.Props.Count > 0) psetQ.Add(Tuple.Create(prod, ii));
                // A failure while computing quantities drops only that product's quantity set and
                // does not stop the export.
                try
                {
                    var qset = Quantities(cls, own, ii, items, mesh);
                    if (qset != null) qtoQ.Add(Tuple.Create(prod, qset.Item1, qset.Item2));
                }
                catch { }
                // The first product written for each owner is remembered together with its storey.
                // Openings and ports look products up here.
                if (own != null && !hostOpen.ContainsKey(own)) hostOpen[own] = Tuple.Create(prod, lvlIdx);
                if (MepSys.ContainsKey(a))
                {
                    if (!sysOf.TryGetValue(a, out var sm)) sysOf[a] = sm = new List<int>();
                    sm.Add(prod);
                }
            }
        }
        // Tường chủ theo handle để gắn lỗ mở.
        var hostWall = new Dictionary<ulong, int>();
        foreach (var kv in hostOpen)
        {
            if (kv.Key is not Entity he || !KtModel.IsWall(he)) continue;
            ulong hh = Kx.Handle(he, "KT_HOSTW");
            if (hh == 0) hh = he.Handle;
            if (!hostWall.ContainsKey(hh)) hostWall[hh] = kv.Value.Item1;
        }
        // Lỗ mở: IfcOpeningElement, IfcRelVoidsElement nối vào tường chủ, IfcRelFillsElement cắm cửa vào lỗ.
        foreach (var kv in hostOpen)
        {
            // Only inserts carrying KT_OPENING whose KT_HOST handle names an exported wall get an
            // opening. The door or window product itself is what fills it.
            if (kv.Key is not Insert op || !Kx.Has(op, "KT_OPENING")) continue;
            ulong hk = Kx.Handle(op, "KT_HOST");
            if (hk == 0 || !hostWall.TryGetValue(hk, out int wid)) continue;
            // The footprint must supply at least four plan corners, eight numbers. Only the first
            // four are used, and the polyline is closed by repeating the first point reference.
            var geo = KtEdit.Footprint(op, 0, out _);
            if (geo == null || geo.Length < 8) continue;
            int lv = kv.Value.Item2;
            var lev = levels[lv];
            bool win = op.Layer != null && op.Layer.Name.Equals("KT-CUA-SO", StringComparison.OrdinalIgnoreCase);
            var qv = Kx.Values(op, "KT_QTY").OfType<double>().ToList();
            // The opening box starts H above the storey and rises llen. With no data, a window
            // runs from 900 to 2300 mm and a door from 0 to 2200 mm.
            double H = qv.Count >= 2 && (!win || qv[1] > 0) ? qv[1] : (win ? 900 : 0);
            double llen = qv.Count >= 1 && qv[0] > 0 ? qv[0] : (win ? 1400 : 2200);
            var pr = new List<int>();
            // Footprint corners are shifted by the level's Dx/Dy offset.
            for (int i2 = 0; i2 < 4; i2++) pr.Add(w.Add("IFCCARTESIANPOINT((" + R(geo[2 * i2] + lev.Dx) + "," + R(geo[2 * i2 + 1] + lev.Dy) + "))"));
            pr.Add(pr[0]);
            int pl = w.Add("IFCPOLYLINE(" + Refs(pr) + ")");
            int ap = w.Add("IFCARBITRARYCLOSEDPROFILEDEF(.AREA.,$,#" + pl + ")");
            var pt = w.Add("IFCCARTESIANPOINT((0.,0.," + R(H) + "))");
            int ax = w.Add("IFCAXIS2PLACEMENT3D(#" + pt + ",$,$)");
            int sld = w.Add("IFCEXTRUDEDAREASOLID(#" + ap + ",#" + ax + ",#" + dz + "," + R(llen) + ")");
            int shp = w.Add("IFCSHAPEREPRESENTATION(#" + rep_ctx + "," + S("Body") + "," + S("SweptSolid") + ",(#" + sld + "))");
            int ps = w.Add("IFCPRODUCTDEFINITIONSHAPE($,$,(#" + shp + "))");
            string gid = Gid(seed + "|opening|" + op.Handle.ToString("X"));
            // The opening uses a new storey placement. IFC4 adds the .OPENING. predefined type.
            int oe = w.Add("IFCOPENINGELEMENT(" + S(gid) + "," + OH + "," + S("Lỗ mở " + (win ? "cửa sổ" : "cửa")) + ",$," + S("Opening") + ",#" + PlaceStorey(lv) + ",#" + ps + ",$" + (ifc4 ? ",.OPENING." : "") + ")");
            // The void relation cuts the opening from its host wall, and the fill relation puts
            // the door or window product into that opening.
            w.Add("IFCRELVOIDSELEMENT(" + S(Gid(seed + "|voids|" + op.Handle.ToString("X"))) + "," + OH + ",$,$,#" + wid + ",#" + oe + ")");
            w.Add("IFCRELFILLSELEMENT(" + S(Gid(seed + "|fills|" + op.Handle.ToString("X"))) + "," + OH + ",$,$,#" + oe + ",#" + kv.Value.Item1 + ")");
            rep.Openings++;
        }
        // Hệ thống MEP.
        foreach (var kv in sysOf)
        {
            var sm = MepSys[kv.Key];
            // IFC4 writes a distribution system with the predefined type from MepSys, while IFC
            // 2x3 writes a plain IfcSystem. Each system groups all products of its category and
            // serves the building.
            int sy = ifc4 ? w.Add("IFCDISTRIBUTIONSYSTEM(" + S(Gid(seed + "|system|" + kv.Key)) + "," + OH + "," + S(sm[0]) + ",$,$,$,." + sm[1] + ".)")
                          : w.Add("IFCSYSTEM(" + S(Gid(seed + "|system|" + kv.Key)) + "," + OH + "," + S(sm[0]) + ",$,$)");
            w.Add("IFCRELASSIGNSTOGROUP(" + S(Gid(seed + "|sysgroup|" + kv.Key)) + "," + OH + ",$,$," + Refs(kv.Value) + ",$,#" + sy + ")");
            w.Add("IFCRELSERVICESBUILDINGS(" + S(Gid(seed + "|sysbld|" + kv.Key)) + "," + OH + ",$,$,#" + sy + ",(#" + building + "))");
            rep.Systems++;
        }

        // Cổng nối giữa hai cấu kiện MEP khác nhau: IFC4 lồng cổng vào cấu kiện (IfcRelNests), IFC2x3 dùng IfcRelConnectsPortToElement.
        var nests = new Dictionary<int, List<int>>();
        int npo = 0;
        foreach (var p in e.Dn.Ports)
        {
            // A port pair is written only when both ends are exported products and they are
            // different products.
            if (p.A == null || p.B == null || !hostOpen.TryGetValue(p.A, out var ha) || !hostOpen.TryGetValue(p.B, out var hb) || ha.Item1 == hb.Item1) continue;
            // The port's level is clamped into range, and its Z is made relative to that storey.
            int plv = Math.Max(0, Math.Min(levels.Count - 1, p.Level));
            double pz0 = levels[plv].Z0;
            // npo numbers the pairs, which keeps the port GlobalId seeds distinct.
            npo++;
            Func<int, bool, int> port = (el, src) =>
            {
                int pt = w.Add("IFCCARTESIANPOINT((" + R(p.X) + "," + R(p.Y) + "," + R(p.Z - pz0) + "))");
                int ax = w.Add("IFCAXIS2PLACEMENT3D(#" + pt + ",$,$)");
                int lp = w.Add("IFCLOCALPLACEMENT(#" + stPl[plv] + ",#" + ax + ")");
                // A flowing pair writes A as SOURCE and B as SINK, otherwise both are
                // SOURCEANDSINK. In IFC4 every port also carries .DUCT. and .VENTILATION. as its
                // last two attributes.
                int dp = w.Add("IFCDISTRIBUTIONPORT(" + S(Gid(seed + "|port|" + npo + "|" + (src ? "a" : "b"))) + "," + OH + "," + S(src ? "Cổng ra" : "Cổng vào") + ",$,$,#" + lp + ",$," + (p.Flow ? src ? ".SOURCE." : ".SINK." : ".SOURCEANDSINK.") + (ifc4 ? ",.DUCT.,.VENTILATION." : "") + ")");
                if (ifc4)
                {
                    if (!nests.TryGetValue(el, out var nl)) nests[el] = nl = new List<int>();
                    nl.Add(dp);
                }
                else
                    w.Add("IFCRELCONNECTSPORTTOELEMENT(" + S(Gid(seed + "|portel|" + npo + "|" + (src ? "a" : "b"))) + "," + OH + ",$,$,#" + dp + ",#" + el + ")");
                return dp;
            };
            // The first argument is always end A with the source role, so the connection runs from
            // A to B.
            int ia = port(ha.Item1, true), ib = port(hb.Item1, false);
            w.Add("IFCRELCONNECTSPORTS(" + S(Gid(seed + "|portcon|" + npo)) + "," + OH + ",$,$,#" + ia + ",#" + ib + ",$)");
            rep.Ports++;
        }
        // Ports are collected per element during the loop so that each element gets one
        // IfcRelNests listing all of its ports.
        foreach (var kv in nests)
            w.Add("IFCRELNESTS(" + S(Gid(seed + "|nests|" + kv.Key)) + "," + OH + ",$,$,#" + kv.Key + "," + Refs(kv.Value) + ")");

        // IfcSpace: phòng vẽ bằng LwPolyline + nhãn MText (KT_ROOM: handle, mã, tên, vật liệu sàn). Cao theo tầng trừ dày sàn.
        var spacesOf = new Dictionary<int, List<int>>();
        foreach (var tx in doc.Entities.OfType<MText>())
        {
            // KT_ROOM holds the room polyline's handle as a ulong first, then text values: number,
            // name and floor material code.
            var vals = Kx.Values(tx, "KT_ROOM");
            if (vals.Count < 1) continue;
            ulong h = vals[0] is ulong x0 ? x0 : 0UL;
            if (h == 0 || !doc.TryGetCadObject<ACadSharp.CadObject>(h, out var host) || host is not LwPolyline plh || plh.Vertices.Count < 3) continue;
            var txt = vals.Skip(1).OfType<string>().ToList();
            string num = txt.Count > 0 ? txt[0] : "", name = txt.Count > 1 ? txt[1] : "Phòng";
            double acx = plh.Vertices.Average(q => q.Location.X), acy = plh.Vertices.Average(q => q.Location.Y);
            int fl = 0;
            // When any level has a plan box, the room goes to the first level whose box contains
            // the average of its vertices, and rooms outside every box are skipped. Without boxes,
            // every room goes to level 0.
            if (levels.Any(L => L.Box != null)) { fl = -1; for (int i = 0; i < levels.Count; i++) { var q = levels[i].Box; if (q != null && acx >= q[0] && acx <= q[2] && acy >= q[1] && acy <= q[3]) { fl = i; break; } } if (fl < 0) continue; }
            var lv = levels[fl];
            // Room height is the storey height minus the slab thickness when the storey is over
            // 100 mm tall, otherwise 3000, with 2700 replacing anything below 500. For example,
            // 0–3300 with a 150 slab gives 3150.
            double dh = lv.Z1 > lv.Z0 + 100 ? lv.Z1 - lv.Z0 - e.Slab : 3000; if (dh < 500) dh = 2700;
            var rp = new List<int>();
            foreach (var q in plh.Vertices) rp.Add(w.Add("IFCCARTESIANPOINT((" + R(q.Location.X + lv.Dx) + "," + R(q.Location.Y + lv.Dy) + "))"));
            rp.Add(rp[0]);
            int pol = w.Add("IFCPOLYLINE(" + Refs(rp) + ")");
            int ap = w.Add("IFCARBITRARYCLOSEDPROFILEDEF(.AREA.," + S(name) + ",#" + pol + ")");
            // The profile is extruded from the storey placement's origin straight up by the room
            // height.
            int sld = w.Add("IFCEXTRUDEDAREASOLID(#" + ap + ",#" + wcs + ",#" + dz + "," + R(dh) + ")");
            int shp = w.Add("IFCSHAPEREPRESENTATION(#" + rep_ctx + "," + S("Body") + "," + S("SweptSolid") + ",(#" + sld + "))");
            int ps = w.Add("IFCPRODUCTDEFINITIONSHAPE($,$,(#" + shp + "))");
            // Name is the room number, or the name when no number exists. LongName is the room
            // name.
            int sp = w.Add("IFCSPACE(" + S(Gid(seed + "|space|" + h.ToString("X"))) + "," + OH + "," + S(string.IsNullOrEmpty(num) ? name : num) + ",$," + S("Phòng") + ",#" + PlaceStorey(fl) + ",#" + ps + "," + S(name) + ",.ELEMENT.,.INTERNAL.,$)");
            if (!spacesOf.TryGetValue(fl, out var spc)) spacesOf[fl] = spc = new List<int>();
            spc.Add(sp);
            rep.Spaces++;
            // Area comes from KtRooms. Without it, the area property and the whole quantity set
            // are left out.
            var ar = KtRooms.Area(plh);
            var iiS = new Info();
            iiS.Props.Add(new[] { "Mã phòng", num }); iiS.Props.Add(new[] { "Tên phòng", name });
            if (ar != null) iiS.Props.Add(new[] { "Diện tích (m²)", ar.Value.ToString("0.00", IC) });
            if (txt.Count > 2 && !string.IsNullOrEmpty(txt[2])) iiS.Props.Add(new[] { "Vật liệu sàn", KtTables.MatText(txt[2]) });
            psetQ.Add(Tuple.Create(sp, iiS));
            if (ar != null) qtoQ.Add(Tuple.Create(sp, "Qto_SpaceBaseQuantities", new List<string[]>
            {
                new[] { "L", "Height", R(dh) },
                new[] { "A", "NetFloorArea", R(ar.Value) },
                new[] { "V", "NetVolume", R(ar.Value * dh / 1000.0) } // mm³ → m³

            }));
        }
        foreach (var kv in spacesOf)
        {
            // Spaces are aggregated under their storey, while products are contained in it by the
            // relation below.
            w.Add("IFCRELAGGREGATES(" + S(Gid(seed + "|agg-spaces|" + kv.Key)) + "," + OH + ",$,$,#" + storeys[kv.Key] + "," + Refs(kv.Value) + ")");
        }

        foreach (var kv in memberOf)
            w.Add("IFCRELCONTAINEDINSPATIALSTRUCTURE(" + S(Gid(seed + "|contain|" + kv.Key)) + "," + OH + ",$,$," + Refs(kv.Value) + ",#" + storeys[kv.Key] + ")");
        // Vật liệu.
        foreach (var kv in byMat)
        {
            // One material per distinct material text, shared by all products using it. IFC4 adds
            // two extra material attributes.
            int mat = w.Add("IFCMATERIAL(" + S(kv.Key) + (ifc4 ? ",$,$" : "") + ")");
            w.Add("IFCRELASSOCIATESMATERIAL(" + S(Gid(seed + "|mat|" + kv.Key)) + "," + OH + ",$,$," + Refs(kv.Value) + ",#" + mat + ")");
        }
        // Thuộc tính: một IfcPropertySet "Lorlefen" cho mỗi cấu kiện/phòng.
        foreach (var q in psetQ)
        {
            var props = new List<int>();
            foreach (var p in q.Item2.Props)
            {
                // Properties with empty values are dropped, and a product left with none gets no
                // property set.
                if (string.IsNullOrEmpty(p[1])) continue;
                props.Add(w.Add("IFCPROPERTYSINGLEVALUE(" + S(p[0]) + ",$,IFCLABEL(" + S(p[1]) + "),$)"));
            }
            if (props.Count == 0) continue;
            // The set's GlobalId is seeded by the product's entity number, which stays the same
            // for the same input because entities are written in a fixed order.
            int ps = w.Add("IFCPROPERTYSET(" + S(Gid(seed + "|pset|" + q.Item1)) + "," + OH + "," + S("Lorlefen") + ",$," + Refs(props) + ")");
            w.Add("IFCRELDEFINESBYPROPERTIES(" + S(Gid(seed + "|rdp|" + q.Item1)) + "," + OH + ",$,$,(#" + q.Item1 + "),#" + ps + ")");
        }
        // Khối lượng: IfcElementQuantity.
        foreach (var q in qtoQ)
        {
            var quantities = new List<int>();
            foreach (var x in q.Item3)
            {
                // Kind code L, A or V selects the quantity class. The value text was already
                // formatted by R, and IFC4 adds one more attribute.
                string kind = x[0] == "L" ? "IFCQUANTITYLENGTH" : x[0] == "A" ? "IFCQUANTITYAREA" : "IFCQUANTITYVOLUME";
                quantities.Add(w.Add(kind + "(" + S(x[1]) + ",$,$," + x[2] + (ifc4 ? ",$" : "") + ")"));
            }
            if (quantities.Count == 0) continue;
            int qto = w.Add("IFCELEMENTQUANTITY(" + S(Gid(seed + "|qto|" + q.Item1)) + "," + OH + "," + S(q.Item2) + ",$," + S("BaseQuantities") + "," + Refs(quantities) + ")");
            w.Add("IFCRELDEFINESBYPROPERTIES(" + S(Gid(seed + "|rdq|" + q.Item1)) + "," + OH + ",$,$,(#" + q.Item1 + "),#" + qto + ")");
            rep.Quantities += quantities.Count;
        }

        // Preallocates roughly 90 characters per model item plus fixed room for the header.
        var sb = new StringBuilder(m.Items.Count * 90 + 100000);
        sb.Append("ISO-10303-21;\nHEADER;\n");
        // The view definition in FILE_DESCRIPTION follows the schema: CoordinationView 2.0 for
        // 2x3, ReferenceView 1.2 for IFC4.
        sb.Append(ifc4 ? "FILE_DESCRIPTION(('ViewDefinition [ReferenceView_V1.2]'),'2;1');\n" : "FILE_DESCRIPTION(('ViewDefinition [CoordinationView_V2.0]'),'2;1');\n");
        // FILE_NAME records the output file name and the local time of writing.
        sb.Append("FILE_NAME(" + S(Path.GetFileName(path)) + "," + S(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", IC)) + ",(" + S("Lorlefen") + "),(" + S("Dalmerix") + ")," + S("Lorlefen IFC") + "," + S("Lorlefen " + ver) + ",'');\n");
        sb.Append("FILE_SCHEMA(('" + (ifc4 ? "IFC4" : "IFC2X3") + "'));\nENDSEC;\nDATA;\n");
        sb.Append(w.ToString());
        sb.Append("ENDSEC;\nEND-ISO-10303-21;\n");
        // Creates the output folder if it is missing. Every string in the file has passed through
        // S, so the BOM-less UTF-8 output contains only ASCII.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        // Elapsed time covers the model rebuild as well as the writing.
        rep.Ms = sw.Elapsed.TotalMilliseconds;
        return rep;
    }

    /// <summary>Ghi thực thể STEP, đánh số tăng dần.</summary>
    sealed class W
    {
        /// <summary>
        /// n starts at 0, so Add returns 1 first. Export relies on 0 never being a valid entity
        /// number when it marks unwritten points.
        /// </summary>
        readonly StringBuilder sb = new(1 << 20);
        int n;
        public int Add(string ent) { n++; sb.Append('#').Append(n).Append('='). Append(ent).Append(";\n"); return n; }
        public override string ToString() => sb.ToString();
    }

    /// <summary>Lưới tam giác của một nhóm cùng màu: đỉnh làm tròn 0.1 mm, Z tính từ cao độ tầng.</summary>
    sealed class Geo
    {
        /// <summary>
        /// Pts holds welded coordinates rounded to 0.1 mm, with Z relative to the storey, and Tris
        /// holds index triples into Pts. Mesh sets Closed, and Export sets C and Glass from the
        /// first item of the colour group.
        /// </summary>
        public readonly List<double[]> Pts = new();
        public readonly List<int[]> Tris = new();
        public bool Closed;
        public SKColor C;
        public bool Glass;
    }
}
