/*
 * Reads an IFC STEP file into triangle meshes grouped by product. Read loads the whole text, and
 * Parse fills E, a table from entity id to type name and argument list, using the recursive reader
 * Val. Build takes the length unit from IFCSIUNIT (MILLI gives 1, CENTI 10, anything else 1000),
 * maps styled items to colours and elements to storey names, then turns every Body or Facetation
 * item of each shaped product into flat x, y, z triangle lists in mm. Matrices are 3×4 row-major
 * arrays whose columns are the X, Y and Z axes and the origin.
 */
using System.Globalization;
using System.Text;
using Clipper2Lib;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Đọc tệp IFC (STEP P21, IFC2X3 / IFC4) thành các sản phẩm có lưới tam giác (mm, Z lên):
/// vị trí theo chuỗi IFCLOCALPLACEMENT, hình khối mặt (FACETEDBREP, SHELLBASEDSURFACEMODEL, TRIANGULATEDFACESET),
/// khối đùn (EXTRUDEDAREASOLID: chữ nhật, đa giác, tròn), màu theo IFCSTYLEDITEM, tầng theo IFCRELCONTAINEDINSPATIALSTRUCTURE.</summary>
public sealed class IfcImport
{
    /// <summary>
    /// Error stays null on success. Read sets it from any exception, or when no product has
    /// geometry.
    /// </summary>
    public string Error, Schema = "IFC";
    public readonly List<IfcProd> Products = new();
    /// <summary>Số mm của một đơn vị độ dài trong tệp.</summary>
    public double ToMm = 1;
    public int Entities, Triangles;
    public double Ms;
    /// <summary>
    /// The bounds start inverted so the first vertex sets them. They stay inverted when nothing is
    /// built.
    /// </summary>
    public double X0 = double.MaxValue, Y0 = double.MaxValue, Z0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue, Z1 = double.MinValue;

    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    static readonly SKColor Gray = new(200, 200, 196);
    /// <summary>
    /// Entity table filled by Parse. A later record with the same id overwrites the earlier one.
    /// </summary>
    Dictionary<int, (string T, List<object> A)> E;

    public static IfcImport Read(string path)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var m = new IfcImport();
        // Any exception from reading, Parse or Build ends up in Error. Products built before the
        // failure stay in the list.
        try { m.Parse(File.ReadAllText(path, Encoding.UTF8)); m.Build(); }
        catch (Exception ex) { m.Error = ex.Message; }
        m.Ms = sw.Elapsed.TotalMilliseconds;
        if (m.Error == null && m.Products.Count == 0) m.Error = "không có cấu kiện có hình";
        return m;
    }

    // ---------- STEP ----------
    void Parse(string s)
    {
        int h = s.IndexOf("FILE_SCHEMA", StringComparison.Ordinal);
        // Schema is the text between the first two single quotes after FILE_SCHEMA, so
        // FILE_SCHEMA(('IFC4')) gives IFC4.
        if (h >= 0) { int q = s.IndexOf('\'', h), q2 = q < 0 ? -1 : s.IndexOf('\'', q + 1); if (q2 > q) Schema = s[(q + 1)..q2]; }
        int d = s.IndexOf("DATA;", StringComparison.Ordinal);
        if (d < 0) throw new InvalidDataException("không có phần DATA của tệp STEP");
        E = new();
        int p = d + 5;
        while (true)
        {
            int hash = s.IndexOf('#', p); if (hash < 0) break;
            int eq = s.IndexOf('=', hash); if (eq < 0) break;
            // When the text between '#' and '=' is not an integer id, scanning resumes one
            // character after that '#'.
            if (!int.TryParse(s.AsSpan(hash + 1, eq - hash - 1).Trim(), NumberStyles.Integer, IC, out int id)) { p = hash + 1; continue; }
            // The type name is the text between '=' and the first '('. Val then reads the whole
            // bracketed argument list starting at that bracket.
            int lp = s.IndexOf('(', eq); string type = s[(eq + 1)..lp].Trim().ToUpperInvariant();
            int i = lp; var args = (List<object>)Val(s, ref i);
            E[id] = (type, args);
            // The next record starts after the ';' that follows the arguments. With no ';',
            // IndexOf gives −1, p becomes 0 and the loop ends.
            p = s.IndexOf(';', i) + 1; if (p <= 0) break;
            if (s.AsSpan(p).TrimStart().StartsWith("ENDSEC")) break;
        }
    }

    /// <summary>
    /// Reads one STEP value starting at i and leaves i just past it. A bracket list becomes a
    /// List&lt;object&gt;, a quoted string or .ENUM. becomes a string, and #n becomes a Ref. $ and
    /// * give null, a number gives a double, and a typed value such as IFCLABEL('x') gives its
    /// first inner value.
    /// </summary>
    static object Val(string s, ref int i)
    {
        while (char.IsWhiteSpace(s[i])) i++;
        char c = s[i];
        if (c == '(')
        {
            var l = new List<object>(); i++;
            while (true)
            {
                while (char.IsWhiteSpace(s[i])) i++;
                if (s[i] == ')') { i++; return l; }
                l.Add(Val(s, ref i));
                while (char.IsWhiteSpace(s[i])) i++;
                // A comma after an element is skipped if present, so the loop ends only at the
                // closing bracket.
                if (s[i] == ',') i++;
            }
        }
        if (c == '\'')
        {
            var b = new StringBuilder(); i++;
            // A doubled quote is an escaped quote, so 'it''s' reads as it's.
            while (true) { if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') { b.Append('\''); i += 2; continue; } i++; break; } b.Append(s[i++]); }
            return Decode(b.ToString());
        }
        if (c == '#') { int j = i + 1; while (char.IsDigit(s[j])) j++; int r = int.Parse(s.AsSpan(i + 1, j - i - 1), IC); i = j; return new Ref(r); }
        if (c == '$' || c == '*') { i++; return null; }
        // Enumerations keep only the text between the dots. For example, .F. becomes "F", which
        // Shell tests for reversed loops.
        if (c == '.') { int e = s.IndexOf('.', i + 1); var w = s[(i + 1)..e]; i = e + 1; return w; }
        if (char.IsLetter(c))
        {   // giá trị có kiểu, như IFCLABEL('...'): lấy phần trong ngoặc
            while (s[i] != '(') i++;
            var inner = (List<object>)Val(s, ref i); return inner.Count > 0 ? inner[0] : null;
        }
        // A number is any run of digits, signs, points and exponent letters. Integers also come
        // back as double, and text that does not parse gives null.
        int k = i; while ("0123456789+-.eE".IndexOf(s[k]) >= 0) k++;
        var t = s[i..k]; i = k;
        return double.TryParse(t, NumberStyles.Float, IC, out var v) ? v : null;
    }

    /// <summary>Chuỗi STEP: \X2\hhhh…\X0\ (UTF-16), \X\hh (ISO 8859-1).</summary>
    static string Decode(string s)
    {
        if (!s.Contains('\\')) return s;
        var b = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s.AsSpan(i).StartsWith("\\X2\\"))
            {
                int e = s.IndexOf("\\X0\\", i + 4, StringComparison.Ordinal); if (e < 0) break;
                // Each group of four hex digits is one UTF-16 code unit. i then lands on the last
                // character of the \X0\ terminator, and the loop increment steps past it. With no
                // terminator, the rest of the string is dropped.
                for (int k = i + 4; k + 3 < e; k += 4) b.Append((char)Convert.ToInt32(s.Substring(k, 4), 16));
                i = e + 3; continue;
            }
            // One hex byte is read as a Latin-1 character. Adding 4 to i, plus the loop increment,
            // skips all five characters of \X\hh.
            if (s.AsSpan(i).StartsWith("\\X\\") && i + 5 <= s.Length) { b.Append((char)Convert.ToInt32(s.Substring(i + 3, 2), 16)); i += 4; continue; }
            b.Append(s[i]);
        }
        return b.ToString();
    }

    sealed record Ref(int Id);
    (string T, List<object> A) Get(object r) => r is Ref x && E.TryGetValue(x.Id, out var e) ? e : (null, null);
    /// <summary>
    /// D treats any non-number as 0, and L treats any non-list as an empty list, so missing
    /// arguments read as zero or empty.
    /// </summary>
    static double D(object o) => o is double v ? v : 0;
    static List<object> L(object o) => o as List<object> ?? new();

    // ---------- dựng ----------
    void Build()
    {
        // đơn vị độ dài
        foreach (var e in E.Values)
            if (e.T == "IFCSIUNIT" && e.A.Count >= 4 && e.A[1] as string == "LENGTHUNIT")
                ToMm = e.A[2] as string == "MILLI" ? 1 : e.A[2] as string == "CENTI" ? 10 : 1000;
        // màu theo hình
        var style = new Dictionary<int, (SKColor C, bool Glass)>();
        // Colours are keyed by the id of the styled representation item, which is how each item's
        // colour is looked up below.
        foreach (var e in E.Values)
            if (e.T == "IFCSTYLEDITEM" && e.A.Count >= 2 && e.A[0] is Ref item && Colour(e.A[1], out var c, out bool g)) style[item.Id] = (c, g);
        // tầng chứa
        var storeyOf = new Dictionary<int, string>();
        // Every element in argument 4 of a containment relation maps to the Name of the structure
        // in argument 5. An element named by several relations keeps the last one read.
        foreach (var e in E.Values)
            if (e.T == "IFCRELCONTAINEDINSPATIALSTRUCTURE" && e.A.Count >= 6)
                foreach (var r in L(e.A[4])) if (r is Ref pr) storeyOf[pr.Id] = Get(e.A[5]).A is { } st && st.Count > 2 ? st[2] as string : null;
        // Entities are visited in ascending id order, so Products follows file-id order.
        foreach (var kv in E.OrderBy(k => k.Key))
        {
            var (t, a) = kv.Value;
            // A product needs argument 6 to be an IFCPRODUCTDEFINITIONSHAPE. Openings and every
            // type starting with IFCSPACE are left out.
            if (a.Count < 7 || a[6] is not Ref rep || Get(rep).T != "IFCPRODUCTDEFINITIONSHAPE" || t == "IFCOPENINGELEMENT" || t.StartsWith("IFCSPACE")) continue;
            var m = Placement(a[5]);
            // Argument 0 is the GlobalId and argument 2 the Name, which falls back to the type
            // name.
            var prod = new IfcProd { Id = kv.Key, Type = t, Name = a[2] as string ?? t, Gid = a[0] as string, Storey = storeyOf.GetValueOrDefault(kv.Key), Cat = Cat(t) };
            foreach (var sr in L(Get(rep).A[2]))
            {
                var srep = Get(sr);
                if (srep.T != "IFCSHAPEREPRESENTATION" || srep.A.Count < 4) continue;
                // Representations identified as anything other than Body or Facetation are
                // skipped. Those with no identifier are kept.
                if (srep.A[1] is string id && id != "Body" && id != "Facetation") continue;
                foreach (var it in L(srep.A[3]))
                {
                    var tri = new List<double>();
                    Item(it, m, tri);
                    // Fewer than nine numbers means not even one whole triangle.
                    if (tri.Count < 9) continue;
                    var st = it is Ref ir && style.TryGetValue(ir.Id, out var s0) ? s0 : (Gray, false);
                    var p = new float[tri.Count];
                    for (int k = 0; k < tri.Count; k += 3)
                    {
                        // Coordinates are scaled to mm before being narrowed to float, while the
                        // bounds are kept in double.
                        double x = tri[k] * ToMm, y = tri[k + 1] * ToMm, z = tri[k + 2] * ToMm;
                        p[k] = (float)x; p[k + 1] = (float)y; p[k + 2] = (float)z;
                        X0 = Math.Min(X0, x); X1 = Math.Max(X1, x); Y0 = Math.Min(Y0, y); Y1 = Math.Max(Y1, y); Z0 = Math.Min(Z0, z); Z1 = Math.Max(Z1, z);
                    }
                    Triangles += p.Length / 9;
                    prod.Items.Add(new Model3D.Item { Face = true, P = p, C = st.Item1, Glass = st.Item2, Sub = t });
                }
            }
            // Products whose items produced no triangles are dropped.
            if (prod.Items.Count > 0) Products.Add(prod);
        }
        Entities = E.Count;
    }

    /// <summary>
    /// Types not listed here fall into KHAC.
    /// </summary>
    static string Cat(string t) => t switch
    {
        "IFCWALL" or "IFCWALLSTANDARDCASE" => "TUONG", "IFCSLAB" => "SAN", "IFCCOLUMN" => "COT", "IFCBEAM" => "DAM",
        "IFCDOOR" => "CUA", "IFCWINDOW" => "CUASO", "IFCSTAIR" or "IFCSTAIRFLIGHT" => "THANG", "IFCROOF" => "MAI",
        "IFCRAILING" => "LANCAN", "IFCFOOTING" => "MONG", "IFCREINFORCINGBAR" => "THEP", _ => "KHAC",
    };

    /// <summary>
    /// Returns the first IFCCOLOURRGB found under the rendering or shading entry of a surface
    /// style, searching style assignments recursively. The 0–1 components scale to bytes, so 0.5
    /// becomes 128. glass is set when that entry has a positive second argument. On false, c is
    /// gray.
    /// </summary>
    bool Colour(object styles, out SKColor c, out bool glass)
    {
        c = Gray; glass = false;
        foreach (var s in L(styles))
        {
            var e = Get(s);
            if (e.T == "IFCPRESENTATIONSTYLEASSIGNMENT") { if (Colour(e.A[0], out c, out glass)) return true; continue; }
            if (e.T != "IFCSURFACESTYLE") continue;
            foreach (var r in L(e.A[2]))
            {
                var re = Get(r);
                if ((re.T != "IFCSURFACESTYLERENDERING" && re.T != "IFCSURFACESTYLESHADING") || re.A.Count < 1) continue;
                var col = Get(re.A[0]);
                if (col.T != "IFCCOLOURRGB") continue;
                c = new SKColor((byte)Math.Round(D(col.A[1]) * 255), (byte)Math.Round(D(col.A[2]) * 255), (byte)Math.Round(D(col.A[3]) * 255));
                glass = re.A.Count > 1 && D(re.A[1]) > 0;
                return true;
            }
        }
        return false;
    }

    // ---------- vị trí (ma trận 3×4, hàng) ----------
    double[] Placement(object r)
    {
        var e = Get(r);
        // Anything other than a local placement, including a missing one, is treated as the
        // identity.
        if (e.T != "IFCLOCALPLACEMENT") return Ident();
        var parent = e.A[0] == null ? Ident() : Placement(e.A[0]);
        // The parent chain is resolved recursively, so the result is the parent matrix times the
        // local one.
        return Mul(parent, Axis(e.A[1]));
    }
    double[] Axis(object r)
    {
        var e = Get(r);
        if (e.T == null) return Ident();
        var o = Pt(e.A[0]);
        // In a 3D placement, argument 1 is the Z axis and argument 2 the X axis, defaulting to +Z
        // and +X.
        double[] z = e.A.Count > 1 && e.A[1] != null ? Dir(e.A[1]) : new[] { 0.0, 0, 1 }, x = e.A.Count > 2 && e.A[2] != null ? Dir(e.A[2]) : new[] { 1.0, 0, 0 };
        // A 2D placement has only a reference X direction, and Z is always up.
        if (e.T == "IFCAXIS2PLACEMENT2D") { x = e.A.Count > 1 && e.A[1] != null ? Dir(e.A[1]) : new[] { 1.0, 0, 0 }; z = new[] { 0.0, 0, 1 }; }
        // X is made perpendicular to Z, and Y = Z × X. For example, Z = (0, 0, 1) with X = (1, 1,
        // 0) gives X ≈ (0.707, 0.707, 0) and Y ≈ (−0.707, 0.707, 0).
        z = Unit(z); double dx = Dot(x, z); x = Unit(new[] { x[0] - z[0] * dx, x[1] - z[1] * dx, x[2] - z[2] * dx }); var y = Cross(z, x);
        return new[] { x[0], y[0], z[0], o[0], x[1], y[1], z[1], o[1], x[2], y[2], z[2], o[2] };
    }
    /// <summary>
    /// Reads the coordinate list of the first argument and fills missing coordinates with 0.
    /// Directions have the same layout, so Dir reuses it.
    /// </summary>
    double[] Pt(object r) { var c = L(Get(r).A?.FirstOrDefault()); return new[] { c.Count > 0 ? D(c[0]) : 0, c.Count > 1 ? D(c[1]) : 0, c.Count > 2 ? D(c[2]) : 0 }; }
    double[] Dir(object r) => Pt(r);
    static double[] Ident() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };
    /// <summary>
    /// Composes two affine matrices so the result applies b first and then a. The rotation parts
    /// multiply, and the translation is a's rotation of b's origin plus a's origin.
    /// </summary>
    static double[] Mul(double[] a, double[] b)
    {
        var o = new double[12];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++) o[4 * i + j] = a[4 * i] * b[j] + a[4 * i + 1] * b[4 + j] + a[4 * i + 2] * b[8 + j];
            o[4 * i + 3] = a[4 * i] * b[3] + a[4 * i + 1] * b[7] + a[4 * i + 2] * b[11] + a[4 * i + 3];
        }
        return o;
    }
    /// <summary>
    /// Transforms point p by m and appends its x, y and z to the flat triangle list.
    /// </summary>
    static void Add(List<double> tri, double[] m, double[] p) { for (int i = 0; i < 3; i++) tri.Add(m[4 * i] * p[0] + m[4 * i + 1] * p[1] + m[4 * i + 2] * p[2] + m[4 * i + 3]); }

    // ---------- hình ----------
    void Item(object r, double[] m, List<double> tri)
    {
        var (t, a) = Get(r);
        switch (t)
        {
            case "IFCFACETEDBREP": Shell(a[0], m, tri); break;
            case "IFCSHELLBASEDSURFACEMODEL": case "IFCFACEBASEDSURFACEMODEL": foreach (var s in L(a[0])) Shell(s, m, tri); break;
            // Only argument 1 of a boolean result is drawn; the other operand is not used.
            case "IFCBOOLEANCLIPPINGRESULT": case "IFCBOOLEANRESULT": Item(a[1], m, tri); break;
            case "IFCMAPPEDITEM":
            {
                var src = Get(a[0]); var tr = Get(a[1]);
                // The mapped geometry passes through the map's origin placement, then the item's
                // transformation operator, then the outer matrix m. Its representation items
                // (argument 3) are drawn recursively.
                var mm = Mul(m, Mul(Operator(tr), Axis(src.A[0])));
                foreach (var it in L(Get(src.A[1]).A?[3])) Item(it, mm, tri);
                break;
            }
            case "IFCTRIANGULATEDFACESET":
            {
                var pts = L(Get(a[0]).A?[0]);
                foreach (var f in L(a[3]))
                {
                    var ix = L(f); if (ix.Count < 3) continue;
                    // Indices are 1-based, and only the first three of each entry are used. 2D
                    // coordinates get z = 0.
                    foreach (var k in ix.Take(3)) { var c = L(pts[(int)D(k) - 1]); Add(tri, m, new[] { D(c[0]), D(c[1]), c.Count > 2 ? D(c[2]) : 0 }); }
                }
                break;
            }
            case "IFCEXTRUDEDAREASOLID":
            {
                var mm = Mul(m, Axis(a[1]));
                var loops = Profile(a[0]); if (loops.Count == 0) break;
                var d = Unit(Dir(a[2])); double h = D(a[3]);
                // top is the extrusion vector: the unit direction times the depth.
                var top = new[] { d[0] * h, d[1] * h, d[2] * h };
                var paths = new PathsD(loops.Select(l => new PathD(l.Select(p => new PointD(p[0], p[1])))));
                foreach (var tr in Acis3D.Triangulate(paths))
                {
                    // The bottom cap uses vertex order 0, 2, 1 and the top cap 0, 1, 2, so the two
                    // caps are wound opposite ways.
                    Add(tri, mm, new[] { tr[0].x, tr[0].y, 0 }); Add(tri, mm, new[] { tr[2].x, tr[2].y, 0 }); Add(tri, mm, new[] { tr[1].x, tr[1].y, 0 });
                    foreach (var q in tr) Add(tri, mm, new[] { q.x + top[0], q.y + top[1], top[2] });
                }
                foreach (var l in loops)
                    for (int k = 0; k < l.Count; k++)
                    {
                        var p = l[k]; var q = l[(k + 1) % l.Count];
                        double[] a0 = { p[0], p[1], 0 }, b0 = { q[0], q[1], 0 }, a1 = { p[0] + top[0], p[1] + top[1], top[2] }, b1 = { q[0] + top[0], q[1] + top[1], top[2] };
                        // Each profile edge p→q, including the closing edge back to the first
                        // point, becomes two side triangles between the base and the top.
                        Add(tri, mm, a0); Add(tri, mm, b0); Add(tri, mm, b1); Add(tri, mm, a0); Add(tri, mm, b1); Add(tri, mm, a1);
                    }
                break;
            }
        }
    }

    /// <summary>
    /// Builds the 3×4 matrix of a transformation operator. Axes 1 and 2 default to +X and +Y,
    /// argument 2 is the origin, and argument 3 is a uniform scale defaulting to 1. Axis 3 defaults
    /// to axis 1 × axis 2.
    /// </summary>
    double[] Operator(( string T, List<object> A) e)
    {
        if (e.T == null) return Ident();
        double[] x = e.A[0] != null ? Unit(Dir(e.A[0])) : new[] { 1.0, 0, 0 }, y = e.A[1] != null ? Unit(Dir(e.A[1])) : new[] { 0.0, 1, 0 };
        var o = Pt(e.A[2]); double s = e.A.Count > 3 && e.A[3] is double sc ? sc : 1;
        double[] z = e.A.Count > 4 && e.A[4] != null ? Unit(Dir(e.A[4])) : Cross(x, y);
        return new[] { x[0] * s, y[0] * s, z[0] * s, o[0], x[1] * s, y[1] * s, z[1] * s, o[1], x[2] * s, y[2] * s, z[2] * s, o[2] };
    }

    /// <summary>Vòng của mặt cắt đùn (toạ độ 2D trong hệ của mặt cắt).</summary>
    List<List<double[]>> Profile(object r)
    {
        var (t, a) = Get(r); var o = new List<List<double[]>>();
        // IFCPOLYLINE gives its points, and IFCINDEXEDPOLYCURVE gives its point list in order
        // without reading segments. Other curves give an empty loop.
        List<double[]> Poly(object c) { var pl = Get(c); return pl.T == "IFCPOLYLINE" ? L(pl.A[0]).Select(Pt).ToList() : pl.T == "IFCINDEXEDPOLYCURVE" ? L(Get(pl.A[0]).A?[0]).Select(x => new[] { D(L(x)[0]), D(L(x)[1]), 0 }).ToList() : new(); }
        // Only the 2D part of the position matrix is applied, and z is set to 0.
        List<double[]> Place(List<double[]> l, object pos) { var m = Axis(pos); return l.Select(p => new[] { m[0] * p[0] + m[1] * p[1] + m[3], m[4] * p[0] + m[5] * p[1] + m[7], 0 }).ToList(); }
        switch (t)
        {
            case "IFCARBITRARYCLOSEDPROFILEDEF": o.Add(Poly(a[2])); break;
            // The outer curve comes first, and each void follows as a further loop.
            case "IFCARBITRARYPROFILEDEFWITHVOIDS": o.Add(Poly(a[2])); foreach (var v in L(a[3])) o.Add(Poly(v)); break;
            case "IFCRECTANGLEPROFILEDEF":
            {
                // Example: an X dimension of 200 and a Y dimension of 100 give corners at (±100,
                // ±50) before placement.
                double w = D(a[3]) / 2, h = D(a[4]) / 2;
                o.Add(Place(new() { new[] { -w, -h, 0 }, new[] { w, -h, 0 }, new[] { w, h, 0 }, new[] { -w, h, 0 } }, a[2])); break;
            }
            case "IFCCIRCLEPROFILEDEF":
            {
                double rr = D(a[3]);
                // The circle becomes 48 points, 7.5° apart.
                o.Add(Place(Enumerable.Range(0, 48).Select(k => new[] { rr * Math.Cos(k * Math.PI / 24), rr * Math.Sin(k * Math.PI / 24), 0 }).ToList(), a[2])); break;
            }
        }
        // A repeated closing point is removed so each vertex appears once. Loops left with fewer
        // than three points are then dropped.
        foreach (var l in o) if (l.Count > 1 && Math.Abs(l[0][0] - l[^1][0]) < 1e-9 && Math.Abs(l[0][1] - l[^1][1]) < 1e-9) l.RemoveAt(l.Count - 1);
        return o.Where(l => l.Count >= 3).ToList();
    }

    /// <summary>Vỏ mặt: mỗi IFCFACE chiếu lên mặt phẳng Newell của biên ngoài, chia tam giác cả lỗ, giữ chiều của biên ngoài.</summary>
    void Shell(object r, double[] m, List<double> tri)
    {
        foreach (var f in L(Get(r).A?[0]))
        {
            var bounds = L(Get(f).A?[0]).Select(Get).Where(b => b.T != null).ToList();
            var loops = new List<List<double[]>>();
            // The outer bound is sorted first and the others keep their order. When no bound is
            // marked outer, the first one listed is used as the outer loop.
            foreach (var b in bounds.OrderBy(b => b.T == "IFCFACEOUTERBOUND" ? 0 : 1))
            {
                var pl = Get(b.A[0]); if (pl.T != "IFCPOLYLOOP") continue;
                var pts = L(pl.A[0]).Select(Pt).ToList();
                if (b.A.Count > 1 && b.A[1] as string == "F") pts.Reverse();
                if (pts.Count >= 3) loops.Add(pts);
            }
            if (loops.Count == 0) continue;
            var o = loops[0];
            double[] n = new double[3];
            // Newell's method on the outer loop. The square (0,0,0), (1,0,0), (1,1,0), (0,1,0)
            // sums to (0, 0, 2), which becomes (0, 0, 1).
            for (int i = 0; i < o.Count; i++) { var a = o[i]; var b = o[(i + 1) % o.Count]; n[0] += (a[1] - b[1]) * (a[2] + b[2]); n[1] += (a[2] - b[2]) * (a[0] + b[0]); n[2] += (a[0] - b[0]) * (a[1] + b[1]); }
            n = Unit(n);
            // u is a direction perpendicular to n, crossed with +Y instead of +X when n is close
            // to ±X. v = n × u completes the plane basis.
            var u = Unit(Math.Abs(n[0]) < 0.9 ? Cross(n, new[] { 1.0, 0, 0 }) : Cross(n, new[] { 0.0, 1, 0 })); var v = Cross(n, u);
            var paths = new PathsD(loops.Select(l => new PathD(l.Select(p => new PointD(Dot(p, u), Dot(p, v))))));
            // Every triangle is placed on the plane through the outer loop's first point, so
            // points off that plane are flattened onto it.
            double off = Dot(o[0], n);
            foreach (var t in Acis3D.Triangulate(paths))
                foreach (var q in t) Add(tri, m, new[] { u[0] * q.x + v[0] * q.y + n[0] * off, u[1] * q.x + v[1] * q.y + n[1] * off, u[2] * q.x + v[2] * q.y + n[2] * off });
        }
    }

    static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    /// <summary>
    /// A near-zero vector returns +Z instead of dividing by zero.
    /// </summary>
    static double[] Unit(double[] a) { double l = Math.Sqrt(Dot(a, a)); return l < 1e-15 ? new[] { 0.0, 0, 1 } : new[] { a[0] / l, a[1] / l, a[2] / l }; }
    static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
}
