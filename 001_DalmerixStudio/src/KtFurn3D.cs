/*
 * Turns furniture block inserts in a CAD document's model space into 3D items for a Model3D. A
 * tab-separated catalogue embedded in the assembly is parsed once into rows grouped by block name.
 * MatchOf picks the row that best fits an insert's dynamic properties and works out scale, mirror
 * and fit against the block's drawn outline. ModelOf loads that row's .glb from the folder
 * ModelDir finds, turns it Z-up and sizes it to the row's box, and Items places it through the
 * matrix from Place. Glass partitions, plants, gates or plain boxes are built from the block's
 * plan when no mesh is used, and AddTo drives the pass, keeping static caches so unchanged inserts
 * reuse their items on the next call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Matches furniture block inserts against the embedded catalogue (Furn3D.tsv) and adds their 3D models
/// to a <see cref="Model3D"/> - a .glb model when one is found in the model folder, otherwise a plain box,
/// a plant, a gate panel or a glass partition built from the block's own outline.
/// </summary>
public static class KtFurn3D
{
    /// <summary>
    /// All catalogue rows in file order; null until Load has run, and its becoming non-null is what
    /// marks loading as done.
    /// </summary>
    static List<Row> rows;
    /// <summary>
    /// Catalogue rows grouped by the NameKey of their block name, so lookups ignore case,
    /// surrounding spaces and Unicode composition form.
    /// </summary>
    static Dictionary<string, List<Row>> byBlock;
    /// <summary>
    /// Cached result of the ModelDir search. modelDirDone says whether the cache holds, so a null
    /// result is remembered too and the search is not repeated.
    /// </summary>
    static string modelDir;
    /// <summary>
    /// Set by ModelDir and SetModelDir; SetModelDir(null) clears it so the next ModelDir read
    /// searches again.
    /// </summary>
    static bool modelDirDone;

    public const int AluRgb = 0xB0B4BA;

    /// <summary>Draw matched models as plain boxes instead of their meshes.</summary>
    public static bool BoxOnly;
    /// <summary>
    /// BoxOnly as it was at the last AddTo call; a difference makes AddTo drop its reuse caches.
    /// </summary>
    static bool lastBoxOnly;

    public static IReadOnlyList<Row> Rows
    {
        get
        {
            // Load makes sure the catalogue is parsed first; an empty list means the resource was
            // missing or could not be read.
            Load();
            return rows;
        }
    }

    /// <summary>Lower-case letters and digits only, with Vietnamese diacritics removed.</summary>
    public static string Key(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Đ and đ have no Unicode decomposition, so they are mapped to D and d before FormD.
        // Accent marks then split off as non-spacing marks and are dropped, and spaces and
        // punctuation fall out as neither letters nor digits. For example "Bàn Đá-2" becomes
        // "banda2".
        string norm = s.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char ch in norm)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
                sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Looser key for block names: only trims the ends, composes to FormC and lower-cases, keeping
    /// inner spaces and punctuation, so a name stored in decomposed form still finds its catalogue
    /// bucket.
    /// </summary>
    static string NameKey(string s) => (s ?? "").Trim().Normalize(NormalizationForm.FormC).ToLowerInvariant();

    /// <summary>
    /// Parses the embedded catalogue once. Blank lines, lines starting with # and lines with fewer
    /// than 18 tab-separated columns are skipped, and numbers that fail to parse become 0. An
    /// exception stops parsing, but the rows read so far are still published, so a broken resource
    /// leaves a partial or empty catalogue that is not read again.
    /// </summary>
    static void Load()
    {
        if (rows != null) return;
        var list = new List<Row>();
        var map = new Dictionary<string, List<Row>>();
        try
        {
            string text = null;
            using (Stream stream = typeof(KtFurn3D).Assembly.GetManifestResourceStream("Dalmerix.Studio.Kt.Furn3D.tsv"))
            {
                if (stream != null)
                {
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    text = reader.ReadToEnd();
                }
            }
            foreach (string line in (text ?? "").Split('\n'))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                // The \r is trimmed after splitting on \n, so both Unix and Windows line endings
                // work.
                string[] cols = line.TrimEnd('\r').Split('\t');
                if (cols.Length < 18) continue;
                var row = new Row
                {
                    Id = cols[0],
                    Type = cols[1],
                    Block = cols[2],
                    State = cols[3],
                    Props = cols[4],
                    W = Num(cols[5]),
                    D = Num(cols[6]),
                    H = Num(cols[7]),
                    Fixed = cols[8] == "1",
                    Left = cols[9] == "1",
                    Box = new[] { Num(cols[10]), Num(cols[11]), Num(cols[12]), Num(cols[13]), Num(cols[14]), Num(cols[15]) },
                    OX = Num(cols[16]),
                    OY = Num(cols[17]),
                };
                // Props is a semicolon list: name=number pairs go to Nums under their Key,
                // anything else to Tokens. For example "W=1200; D = 600; oak" gives Nums {w:1200,
                // d:600} and Tokens {oak}. An entry starting with = or with a value that does not
                // parse is kept as a token.
                foreach (string raw in (row.Props ?? "").Split(';'))
                {
                    string p = raw.Trim();
                    if (p.Length == 0) continue;
                    int eq = p.IndexOf('=');
                    if (eq > 0 && double.TryParse(p.Substring(eq + 1).Trim(), NumberStyles.Float, CI, out double v))
                        row.Nums[Key(p.Substring(0, eq))] = v;
                    else
                        row.Tokens.Add(Key(p));
                }
                if (row.Nums.Count > 0)
                {
                    List<string> keys = row.Nums.Keys.ToList();
                    // WKey is the first parameter whose value lies within 1 of the row's W, DKey a
                    // different one within 1 of D; with W=1200, D=600 and the Nums above, WKey is
                    // w and DKey is d. If nothing matches W, WKey falls back to the first key
                    // other than DKey, and DKey falls back only when there are at least two keys,
                    // so the two never name the same key.
                    row.WKey = keys.FirstOrDefault(k => Math.Abs(row.Nums[k] - row.W) < 1);
                    row.DKey = keys.FirstOrDefault(k => k != row.WKey && Math.Abs(row.Nums[k] - row.D) < 1);
                    if (row.WKey == null)
                        row.WKey = keys.FirstOrDefault(k => k != row.DKey);
                    if (row.DKey == null && keys.Count >= 2)
                        row.DKey = keys.FirstOrDefault(k => k != row.WKey);
                }
                list.Add(row);
                // Rows that share a block name collect in one bucket in file order, and MatchOf
                // scores them against each other.
                string nameKey = NameKey(row.Block);
                if (!map.TryGetValue(nameKey, out var bucket))
                    map[nameKey] = bucket = new List<Row>();
                bucket.Add(row);
            }
        }
        catch { }
        // byBlock is assigned before rows because rows becoming non-null is the signal that
        // loading is finished.
        byBlock = map;
        rows = list;
    }

    /// <summary>
    /// Invariant culture, so a decimal point reads the same under any system locale; empty or bad
    /// text gives 0.
    /// </summary>
    static double Num(string s) =>
        double.TryParse(s, NumberStyles.Float, CI, out double v) ? v : 0;

    /// <summary>
    /// A folder counts only if it exists and directly holds at least one .glb file; subfolders are
    /// not searched.
    /// </summary>
    static bool HasModels(string dir) =>
        !string.IsNullOrEmpty(dir) && Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*.glb").Any();

    /// <summary>The folder holding the .glb models, or null when none is found.</summary>
    public static string ModelDir
    {
        get
        {
            // The search runs once, and its result, null included, is cached. Order: the
            // DALMERIX_MODELS3D variable, Library/Models3D and Models3D under the application
            // folder, a Models3D folder beside the one KtDoors.FindLibrary returns, then
            // Mobile/App/wwwroot/models under the application folder, the library or the current
            // folder or any of their parents. The first folder holding a .glb wins.
            if (modelDirDone) return modelDir;
            modelDirDone = true;
            try
            {
                string env = Environment.GetEnvironmentVariable("DALMERIX_MODELS3D");
                if (HasModels(env)) return modelDir = env;
                string baseDir = AppContext.BaseDirectory;
                foreach (string sub in new[] { Path.Combine("Library", "Models3D"), "Models3D" })
                {
                    string dir = Path.Combine(baseDir, sub);
                    if (HasModels(dir)) return modelDir = dir;
                }
                string library = KtDoors.FindLibrary();
                if (library != null)
                {
                    // Trailing separators are trimmed first, so GetDirectoryName returns the
                    // library folder's parent rather than the library folder itself.
                    string dir = Path.Combine(Path.GetDirectoryName(library.TrimEnd('\\', '/')) ?? "", "Models3D");
                    if (HasModels(dir)) return modelDir = dir;
                }
                foreach (string start in new[] { baseDir, library, Environment.CurrentDirectory })
                {
                    if (string.IsNullOrEmpty(start) || !Directory.Exists(start)) continue;
                    // Walks up to the root, so the layout is found from any depth below it.
                    for (var di = new DirectoryInfo(start); di != null; di = di.Parent)
                    {
                        string dir = Path.Combine(di.FullName, "Mobile", "App", "wwwroot", "models");
                        if (HasModels(dir)) return modelDir = dir;
                    }
                }
            }
            catch { }
            // Reached when no candidate holds models or the search threw; null is cached, and
            // ModelOf then returns null for every row.
            modelDir = null;
            return null;
        }
    }

    /// <summary>
    /// Overrides the model folder. Cached meshes, shared item lists and per-insert state are
    /// dropped because they may come from the old folder, and passing null makes the next ModelDir
    /// read search again.
    /// </summary>
    public static void SetModelDir(string dir)
    {
        modelDir = dir;
        modelDirDone = dir != null;
        models.Clear();
        inst.Clear();
        prev.Clear();
    }

    /// <summary>The row's .glb model, scaled so its width fills the row's box; null when there is none.</summary>
    public static Mdl ModelOf(Row r)
    {
        if (r == null) return null;
        // Failures are cached too, so a missing or unreadable .glb is tried once per Id until
        // SetModelDir clears the cache.
        if (models.TryGetValue(r.Id, out var cached)) return cached;
        Mdl mdl = null;
        try
        {
            string dir = ModelDir;
            string path = dir != null ? Path.Combine(dir, r.Id + ".glb") : null;
            if (path != null && File.Exists(path))
            {
                GlbMesh glb = GlbMesh.Read(path);
                // The first pass finds the extent after turning glTF's Y-up axes into this code's
                // Z-up ones: x stays, the new y is minus the file's z, and the new z is the file's
                // y. Only maxX is tracked because width alone sets the scale; the other axes need
                // just their minimum for placement.
                double minX = 1e300;
                double minY = 1e300;
                double minZ = 1e300;
                double maxX = -1e300;
                foreach (GlbMesh.Part part in glb.Parts)
                {
                    for (int i = 0; i + 2 < part.Positions.Length; i += 3)
                    {
                        double x = part.Positions[i];
                        double y = -part.Positions[i + 2];
                        double z = part.Positions[i + 1];
                        minX = Math.Min(minX, x);
                        maxX = Math.Max(maxX, x);
                        minY = Math.Min(minY, y);
                        minZ = Math.Min(minZ, z);
                    }
                }
                // A mesh with no width, because it has no vertices or all share one x, gets no
                // model, and AddTo treats the row as missing.
                if (maxX > minX)
                {
                    // One uniform scale from the row's box width Box[3], so depth and height keep
                    // the mesh's own proportions. A mesh 1 unit wide starting at x=-0.5 with
                    // Box[3]=1200 gets scale 1200, and a vertex at x=0 lands at Box[0]+600. The
                    // mesh's minimum corner lands on Box[0], Box[1], Box[2].
                    double scale = r.Box[3] / (maxX - minX);
                    mdl = new Mdl();
                    foreach (GlbMesh.Part part in glb.Parts)
                    {
                        var pts = new float[part.Positions.Length];
                        for (int i = 0; i + 2 < part.Positions.Length; i += 3)
                        {
                            pts[i] = (float)(r.Box[0] + (part.Positions[i] - minX) * scale);
                            pts[i + 1] = (float)(r.Box[1] + (-part.Positions[i + 2] - minY) * scale);
                            pts[i + 2] = (float)(r.Box[2] + (part.Positions[i + 1] - minZ) * scale);
                        }
                        // Glass parts are pulled 60 percent toward a fixed pale blue, so they read
                        // as glass whatever colour the file gives them.
                        SKColor col = part.Glass ? Blend(part.Color, new SKColor(196, 222, 236), 0.6) : part.Color;
                        mdl.Parts.Add(new Mdl.Part { C = col, Glass = part.Glass, P = pts, I = part.Indices });
                        // Triangle count from the index list; AddTo adds it to Stats.Tris for each
                        // placed model.
                        mdl.Tris += part.Indices.Length / 3;
                    }
                    // Edges are found once per mesh in catalogue coordinates; Items maps them for
                    // each insert.
                    mdl.Edges = FeatureEdges(mdl);
                }
            }
        }
        catch
        {
            mdl = null;
        }
        models[r.Id] = mdl;
        return mdl;
    }

    /// <summary>
    /// Linear mix per channel: t=0 gives a and t=1 gives b. With t=0.6 a red channel of 100 going
    /// toward 196 becomes 157.6, truncated to 157. The three-channel constructor makes the result
    /// opaque.
    /// </summary>
    static SKColor Blend(SKColor a, SKColor b, double t) =>
        new SKColor((byte)(a.Red + (b.Red - a.Red) * t), (byte)(a.Green + (b.Green - a.Green) * t), (byte)(a.Blue + (b.Blue - a.Blue) * t));

    /// <summary>Outline and crease edges (faces meeting at more than 40 degrees) as pairs of points.</summary>
    static float[] FeatureEdges(Mdl m)
    {
        var ids = new Dictionary<long, int>();
        var pts = new List<float>();
        // Weld snaps vertices to a half-unit grid (coordinate times 2, rounded) and gives every
        // point in the same cell one shared id across all parts, so duplicated vertices and seams
        // between parts count as shared edges. The three rounded values are packed 21 bits each
        // into one long key, and each id keeps the coordinates of the first vertex that fell in
        // its cell.
        int Weld(float x, float y, float z)
        {
            long qx = (long)Math.Round((double)(x * 2f));
            long qy = (long)Math.Round((double)(y * 2f));
            long qz = (long)Math.Round((double)(z * 2f));
            long key = qx & 0x1FFFFF | (qy & 0x1FFFFF) << 21 | (qz & 0x1FFFFF) << 42;
            if (!ids.TryGetValue(key, out int id))
            {
                id = pts.Count / 3;
                ids[key] = id;
                pts.Add(x);
                pts.Add(y);
                pts.Add(z);
            }
            return id;
        }

        var normalsByEdge = new Dictionary<long, List<float[]>>();
        foreach (Mdl.Part part in m.Parts)
        {
            for (int t = 0; t + 2 < part.I.Length; t += 3)
            {
                int i0 = part.I[t];
                int i1 = part.I[t + 1];
                int i2 = part.I[t + 2];
                int a = Weld(part.P[3 * i0], part.P[3 * i0 + 1], part.P[3 * i0 + 2]);
                int b = Weld(part.P[3 * i1], part.P[3 * i1 + 1], part.P[3 * i1 + 2]);
                int c = Weld(part.P[3 * i2], part.P[3 * i2 + 1], part.P[3 * i2 + 2]);
                // Triangles whose corners weld together are dropped, as are those with a near-zero
                // cross product below, since neither has a usable normal.
                if (a == b || b == c || a == c) continue;
                double ux = pts[3 * b] - pts[3 * a];
                double uy = pts[3 * b + 1] - pts[3 * a + 1];
                double uz = pts[3 * b + 2] - pts[3 * a + 2];
                double vx = pts[3 * c] - pts[3 * a];
                double vy = pts[3 * c + 1] - pts[3 * a + 1];
                double vz = pts[3 * c + 2] - pts[3 * a + 2];
                double nx = uy * vz - uz * vy;
                double ny = uz * vx - ux * vz;
                double nz = ux * vy - uy * vx;
                double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (len < 1e-9) continue;
                var normal = new[] { (float)(nx / len), (float)(ny / len), (float)(nz / len) };
                foreach (var (e0, e1) in new[] { (a, b), (b, c), (c, a) })
                {
                    // The smaller id goes in the high 32 bits, so edge a-b and edge b-a collect
                    // their face normals in the same list.
                    long key = e0 < e1 ? (long)e0 << 32 | (uint)e1 : (long)e1 << 32 | (uint)e0;
                    if (!normalsByEdge.TryGetValue(key, out var list))
                        normalsByEdge[key] = list = new List<float[]>(2);
                    list.Add(normal);
                }
            }
        }

        var lines = new List<float>();
        // Cosine of 40 degrees. An edge is kept when only one triangle borders it, which makes it
        // an outline, or when some face's normal makes an angle between 40 and 140 degrees with
        // the first one. Because of the absolute value, faces whose normals point nearly opposite,
        // as with flipped winding, still count as smooth.
        double cosLimit = Math.Cos(0.6981317007977318);
        foreach (var kv in normalsByEdge)
        {
            List<float[]> normals = kv.Value;
            bool sharp = normals.Count == 1;
            for (int k = 1; k < normals.Count && !sharp; k++)
            {
                if (Math.Abs((double)(normals[0][0] * normals[k][0] + normals[0][1] * normals[k][1] + normals[0][2] * normals[k][2])) < cosLimit)
                    sharp = true;
            }
            if (!sharp) continue;
            // The output is flat, six floats per edge: the welded coordinates of both end ids,
            // unpacked from the key.
            int from = (int)(kv.Key >> 32);
            int to = (int)(kv.Key & 0xFFFFFFFFL);
            lines.Add(pts[3 * from]);
            lines.Add(pts[3 * from + 1]);
            lines.Add(pts[3 * from + 2]);
            lines.Add(pts[3 * to]);
            lines.Add(pts[3 * to + 1]);
            lines.Add(pts[3 * to + 2]);
        }
        return lines.ToArray();
    }

    public static string BlockName(Insert ins)
    {
        // Prefers the name of the record DynBlock.Definition returns and falls back to the
        // insert's own block record; null only when neither exists.
        BlockRecord def = DynBlock.Definition(ins);
        if (def is not null) return def.Name;
        if (ins.Block is null) return null;
        return ins.Block.Name;
    }

    /// <summary>The catalogue row that best fits the insert's block, visibility state, flip and
    /// dimension parameters, with the scale, mirror and fit that line it up with the block's plan.</summary>
    public static Match MatchOf(Insert ins)
    {
        Load();
        if (ins?.Block is null || byBlock == null) return null;
        string name = BlockName(ins);
        if (string.IsNullOrEmpty(name)) return null;
        // The exact name is tried first, then the text before the first +, so "Sofa+2" can match
        // rows for "Sofa". A + at the very start gives no fallback.
        if (!byBlock.TryGetValue(NameKey(name), out var candidates) || candidates.Count == 0)
        {
            int plus = name.IndexOf('+');
            if (plus <= 0 || !byBlock.TryGetValue(NameKey(name.Substring(0, plus).Trim()), out candidates) || candidates.Count == 0)
                return null;
        }

        List<DynBlock.Prop> props;
        try
        {
            // If reading dynamic properties fails, the list is left empty, which still allows a
            // match on name alone.
            props = DynBlock.Props(ins);
        }
        catch
        {
            props = new List<DynBlock.Prop>();
        }
        // vis keeps the raw visibility state names, compared exactly with Row.State. states holds
        // keyed visibility and lookup states, which the row tokens are searched in.
        List<string> vis = props
            .Where(p => p.Kind == DynBlock.PropKind.Visibility && p.State != null)
            .Select(p => p.State)
            .ToList();
        List<string> states = props
            .Where(p => (p.Kind == DynBlock.PropKind.Visibility || p.Kind == DynBlock.PropKind.Lookup) && p.State != null)
            .Select(p => Key(p.State))
            .ToList();
        // The insert counts as flipped when any flip property is set.
        bool flipped = props.Any(p => p.Kind == DynBlock.PropKind.Flip && p.Flipped);
        var values = new Dictionary<string, double>();
        foreach (DynBlock.Prop prop in props)
        {
            if (prop.Kind == DynBlock.PropKind.Linear)
                values[Key(prop.Name)] = prop.Value;
        }

        List<Row> pool = candidates;
        // When the insert shows a visibility state, rows with exactly that State are preferred. If
        // none has it, matching fails unless some state key starts with matbang; in that case
        // every candidate stays in the pool.
        if (vis.Count > 0)
        {
            List<Row> byState = pool.Where(r => vis.Contains(r.State)).ToList();
            if (byState.Count > 0)
                pool = byState;
            else if (!vis.Any(s => Key(s).StartsWith("matbang")))
                return null;
        }
        // Only some groups have sided rows. There, rows whose Left flag equals the flip state are
        // preferred, and the whole pool is kept when none qualify.
        if (pool.Any(r => r.Left))
        {
            List<Row> sided = pool.Where(r => r.Left == flipped).ToList();
            if (sided.Count > 0) pool = sided;
        }

        // The lowest score wins, and a tie keeps the earlier row. A score adds the difference
        // between state diameters, and for each row parameter either its distance from the
        // insert's value or 1 when the insert lacks it, and 500 for each token found in no state
        // key. A row with Nums {w:1200} and token oak, against an insert with w=1400 and no such
        // state, scores 200+500=700.
        Row best = null;
        double bestScore = double.MaxValue;
        double visDia = Dia(vis.FirstOrDefault());
        foreach (Row row in pool)
        {
            double score = 0;
            double rowDia = Dia(row.State);
            if (visDia > 0 && rowDia > 0)
                score += Math.Abs(visDia - rowDia);
            foreach (var kv in row.Nums)
            {
                if (values.TryGetValue(kv.Key, out double v))
                    score += Math.Abs(v - kv.Value);
                else
                    score++;
            }
            foreach (string token in row.Tokens)
            {
                if (!states.Any(x => x == token || x.Contains(token)))
                    score += 500;
            }
            if (score < bestScore)
            {
                bestScore = score;
                best = row;
            }
        }
        if (best == null) return null;

        var match = new Match { Row = best, Score = bestScore, State = vis.FirstOrDefault() };
        // Width scale is the insert's value over the row's, clamped to 0.25..4, so w=1800 against
        // a row value of 1200 gives Sx 1.5. Fixed rows keep scale 1 unless the value differs by
        // more than 1. Row values of 1 or less are skipped, which keeps the divisor away from
        // zero.
        if (best.WKey != null && values.TryGetValue(best.WKey, out double width) && best.Nums[best.WKey] > 1)
        {
            if (!best.Fixed || Math.Abs(width - best.Nums[best.WKey]) > 1)
                match.Sx = Clamp(width / best.Nums[best.WKey]);
        }
        if (best.DKey != null && values.TryGetValue(best.DKey, out double depth) && best.Nums[best.DKey] > 1)
        {
            if (!best.Fixed || Math.Abs(depth - best.Nums[best.DKey]) > 1)
                match.Sy = Clamp(depth / best.Nums[best.DKey]);
        }
        // When the shown state names a diameter that differs from the chosen row's by more than 1,
        // both scales follow the ratio: Ø1200 against a row state of Ø1000 multiplies Sx and Sy by
        // 1.2. Otherwise a fixed, nearly square row whose state names no diameter is sized so its
        // box width equals the state's diameter.
        double matchDia = Dia(match.State);
        double bestDia = Dia(best.State);
        if (matchDia > 0 && bestDia > 0 && Math.Abs(matchDia - bestDia) > 1 && match.State != best.State)
        {
            match.Sx = Clamp(match.Sx * matchDia / bestDia);
            match.Sy = Clamp(match.Sy * matchDia / bestDia);
        }
        else if (matchDia > 0 && bestDia <= 0 && best.Fixed && best.Box[3] > 1 && Math.Abs(best.Box[3] - best.Box[4]) < 2)
        {
            double factor = Clamp(matchDia / best.Box[3]);
            match.Sx *= factor;
            match.Sy *= factor;
        }

        // The rest lines the model's footprint up with the block's drawn outline. When their
        // intersection over union is under 0.6, footprints mirrored about the outline's centre are
        // tried. The best one is kept only if it gains more than 0.2, and ties prefer mirroring in
        // X, then in Y, then both.
        match.Plan = PlanBox(ins);
        if (match.Plan != null)
        {
            double[] mb = ModelPlanBox(match);
            double x0 = mb[0];
            double y0 = mb[1];
            double x1 = mb[2];
            double y1 = mb[3];
            double cx = (match.Plan[0] + match.Plan[2]) / 2;
            double cy = (match.Plan[1] + match.Plan[3]) / 2;
            double cover = Cover(x0, y0, x1, y1, match.Plan);
            if (cover < 0.6)
            {
                // Mirroring about the centre maps x to 2*cx - x, so the ends of the interval swap.
                double mx0 = 2 * cx - x1;
                double mx1 = 2 * cx - x0;
                double my0 = 2 * cy - y1;
                double my1 = 2 * cy - y0;
                double coverX = Cover(mx0, y0, mx1, y1, match.Plan);
                double coverY = Cover(x0, my0, x1, my1, match.Plan);
                double coverXY = Cover(mx0, my0, mx1, my1, match.Plan);
                double bestCover = Math.Max(Math.Max(cover, coverX), Math.Max(coverY, coverXY));
                if (bestCover > cover + 0.2)
                {
                    if (bestCover == coverX)
                        match.MirrorX = true;
                    else if (bestCover == coverY)
                        match.MirrorY = true;
                    else
                        match.MirrorX = match.MirrorY = true;
                }
            }
            // Applies when the chosen row's State is none of the insert's visibility states and no
            // diameter is named. If under 85 percent of the footprint lies inside the outline, or
            // its width is outside 0.6 to 1.15 times the outline's, the model is stretched onto
            // the outline.
            if (vis.Count > 0 && !vis.Contains(best.State) && matchDia <= 0)
            {
                double[] fb = ModelPlanBox(match);
                double overlapW = Math.Max(0, Math.Min(fb[2], match.Plan[2]) - Math.Max(fb[0], match.Plan[0]));
                double overlapH = Math.Max(0, Math.Min(fb[3], match.Plan[3]) - Math.Max(fb[1], match.Plan[1]));
                double inside = overlapW * overlapH / Math.Max(1e-9, (fb[2] - fb[0]) * (fb[3] - fb[1]));
                double ratio = (fb[2] - fb[0]) / Math.Max(1e-9, match.Plan[2] - match.Plan[0]);
                if (inside < 0.85 || ratio < 0.6 || ratio > 1.15)
                {
                    bool keepX = match.MirrorX;
                    bool keepY = match.MirrorY;
                    // Mirrors are off while the stretch and offset are measured, then restored.
                    // The stretched footprint equals the outline, so mirroring it about the
                    // outline's centre leaves it in place. Stretch factors outside 0.25..4 are
                    // rejected, and the match keeps its earlier scale.
                    match.MirrorX = match.MirrorY = false;
                    double[] raw = ModelPlanBox(match);
                    double fx = (match.Plan[2] - match.Plan[0]) / Math.Max(1e-9, raw[2] - raw[0]);
                    double fy = (match.Plan[3] - match.Plan[1]) / Math.Max(1e-9, raw[3] - raw[1]);
                    if (fx > 0.25 && fx < 4 && fy > 0.25 && fy < 4)
                    {
                        match.Sx *= fx;
                        match.Sy *= fy;
                        double[] fit = ModelPlanBox(match);
                        // Tx and Ty shift the stretched footprint so its minimum corner sits on
                        // the outline's minimum corner.
                        match.Tx = match.Plan[0] - fit[0];
                        match.Ty = match.Plan[1] - fit[1];
                        match.Fit = true;
                    }
                    match.MirrorX = keepX;
                    match.MirrorY = keepY;
                }
            }
        }
        return match;
    }

    /// <summary>
    /// Limits every scale factor to 0.25..4, so one out-of-range parameter cannot shrink a model to
    /// a dot or blow it up.
    /// </summary>
    static double Clamp(double k) => Math.Max(0.25, Math.Min(4, k));

    /// <summary>The diameter written after Ø in a state name, or 0.</summary>
    static double Dia(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        // Accepts Ø, ø or ∅, optional spaces, and a number with . or , as the decimal mark: "Ø
        // 1200" gives 1200 and "ø80,5" gives 80.5. Only the first such number counts.
        var m = System.Text.RegularExpressions.Regex.Match(s, "[Øø∅]\\s*(\\d+(?:[.,]\\d+)?)");
        if (!m.Success || !double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CI, out double d))
            return 0;
        return d;
    }

    /// <summary>
    /// Maps a catalogue plan point to block coordinates: add the row offset OX, OY, scale, shift by
    /// Tx, Ty, then mirror about the outline's centre if asked. With OX=0, Sx=1.5, Tx=0 and an
    /// outline from 0 to 1000, x=100 goes to 150, or to 850 when mirrored in X.
    /// </summary>
    static void ToBlock(Match m, double x, double y, out double bx, out double by)
    {
        Row row = m.Row;
        bx = (row.OX + x) * m.Sx + m.Tx;
        by = (row.OY + y) * m.Sy + m.Ty;
        if (m.Plan != null)
        {
            if (m.MirrorX) bx = m.Plan[0] + m.Plan[2] - bx;
            if (m.MirrorY) by = m.Plan[1] + m.Plan[3] - by;
        }
    }

    /// <summary>The model's footprint in block coordinates: minX, minY, maxX, maxY.</summary>
    public static double[] ModelPlanBox(Match m)
    {
        Row row = m.Row;
        // Two opposite corners are mapped and then sorted, so a mirror or a negative scale still
        // yields min before max.
        ToBlock(m, row.Box[0], row.Box[1], out double ax, out double ay);
        ToBlock(m, row.Box[0] + row.Box[3], row.Box[1] + row.Box[4], out double bx, out double by);
        return new[] { Math.Min(ax, bx), Math.Min(ay, by), Math.Max(ax, bx), Math.Max(ay, by) };
    }

    /// <summary>Intersection over union of a rectangle and a box.</summary>
    static double Cover(double x0, double y0, double x1, double y1, double[] b)
    {
        // Returns 0 for a zero or invalid union, NaN included. Two equal boxes give 1; a 100 by
        // 100 box shifted 50 along x over an equal one gives 5000/15000, about 0.33.
        double w = Math.Max(0, Math.Min(x1, b[2]) - Math.Max(x0, b[0]));
        double h = Math.Max(0, Math.Min(y1, b[3]) - Math.Max(y0, b[1]));
        double inter = w * h;
        double union = (x1 - x0) * (y1 - y0) + (b[2] - b[0]) * (b[3] - b[1]) - inter;
        if (!(union > 1e-9)) return 0;
        return inter / union;
    }

    /// <summary>The drawn extent of the block relative to its base point, ignoring text, hatches,
    /// wipeouts, points and attribute definitions.</summary>
    public static double[] PlanBox(Insert ins)
    {
        if (ins?.Block is null) return null;
        // Extents are taken relative to the block's base point, the same origin the catalogue
        // offsets use and the point Place maps onto the insert point.
        XYZ basePt = ins.Block.BlockEntity is not null ? ins.Block.BlockEntity.BasePoint : XYZ.Zero;
        double minX = 1e300;
        double minY = 1e300;
        double maxX = -1e300;
        double maxY = -1e300;
        foreach (Entity ent in ins.Block.Entities)
        {
            if (ent is null || ent.IsInvisible || ent is TextEntity || ent is MText || ent is Hatch || ent is Wipeout || ent is ACadSharp.Entities.Point || ent is AttributeDefinition)
                continue;
            double[] box;
            try
            {
                box = KtDoors.EntBox(ent);
            }
            catch
            {
                box = null;
            }
            // Boxes that are missing, inverted, NaN or beyond 1e9 from the origin are skipped, so
            // one degenerate entity cannot stretch the outline.
            if (box == null || !(box[0] <= box[2]) || double.IsNaN(box[0]) || Math.Abs(box[0]) > 1e9) continue;
            minX = Math.Min(minX, box[0] - basePt.X);
            minY = Math.Min(minY, box[1] - basePt.Y);
            maxX = Math.Max(maxX, box[2] - basePt.X);
            maxY = Math.Max(maxY, box[3] - basePt.Y);
        }
        // A block with nothing measurable, or with an extent that is flat in either direction, has
        // no outline.
        if (!(maxX > minX) || !(maxY > minY)) return null;
        return new[] { minX, minY, maxX, maxY };
    }

    public static bool IsGlassBlock(string name)
    {
        // Tested on the Key form, so case, accents, spaces and punctuation in the block name make
        // no difference.
        string k = Key(name);
        return k.Contains("vachkinh") || k.Contains("vachtamkinh") || k.Contains("kinhcuongluc");
    }

    /// <summary>A glass partition from the block's closed polylines: thin long ones become glass panes,
    /// small ones posts, and medium ones a bottom and top rail.</summary>
    static List<Model3D.Item> GlassItems(Insert ins, double[] X)
    {
        var items = new List<Model3D.Item>();
        // Height defaults to 2000. A chieucao or caovach linear parameter above 100 replaces it,
        // and a failure while reading parameters keeps the default.
        double height = 2000;
        try
        {
            foreach (DynBlock.Prop prop in DynBlock.Props(ins))
            {
                if (prop.Kind != DynBlock.PropKind.Linear) continue;
                string k = Key(prop.Name);
                if ((k == "chieucao" || k == "caovach") && prop.Value > 100)
                    height = prop.Value;
            }
        }
        catch { }
        XYZ basePt = ins.Block.BlockEntity is not null ? ins.Block.BlockEntity.BasePoint : XYZ.Zero;

        // AddBox sends block-relative plan corners through the first two rows of X and puts z at
        // X[11] + z * X[10], so the parts stay vertical and only the insert's Z scale stretches
        // them. KtLive3D.BoxItems then gives the items for those corners and heights.
        void AddBox(double x0, double y0, double x1, double y1, double z0, double z1, SKColor col, bool glass)
        {
            var corners = new List<double[]>();
            foreach (double[] c in new[] { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } })
                corners.Add(new[] { X[0] * c[0] + X[1] * c[1] + X[3], X[4] * c[0] + X[5] * c[1] + X[7] });
            foreach (Model3D.Item item in KtLive3D.BoxItems(corners, X[11] + z0 * X[10], X[11] + z1 * X[10]))
            {
                item.C = col;
                item.Glass = glass;
                items.Add(item);
            }
        }

        var glassColor = new SKColor(178, 210, 226);
        var frameColor = new SKColor(176, 180, 186);
        foreach (Entity ent in ins.Block.Entities)
        {
            if (ent.IsInvisible) continue;
            // Only closed lightweight polylines with at least four vertices are read. Each is
            // sized by its bounding box, so a rotated rectangle counts as its axis-aligned extent.
            if (ent is not LwPolyline pl || !pl.IsClosed || pl.Vertices.Count < 4) continue;
            double[] box;
            try
            {
                box = KtDoors.EntBox(ent);
            }
            catch
            {
                continue;
            }
            if (box == null || !(box[2] > box[0])) continue;
            double left = box[0] - basePt.X;
            double bottom = box[1] - basePt.Y;
            double right = box[2] - basePt.X;
            double top = box[3] - basePt.Y;
            double w = right - left;
            double d = top - bottom;
            double thin = Math.Min(w, d);
            double longSide = Math.Max(w, d);
            // Shapes are sorted by bounding box. A thin side of at most 15 with a long side of at
            // least 100 is a full-height pane (10 by 1500). A long side of at most 60 is a
            // full-height post (50 by 50). A thin side up to 80 with a long side of at least 300
            // gets 30-high rails at floor and top (60 by 900). Anything else, such as 100 by 100,
            // adds nothing.
            if (thin <= 15 && longSide >= 100)
            {
                AddBox(left, bottom, right, top, 0, height, glassColor, true);
            }
            else if (longSide <= 60)
            {
                AddBox(left, bottom, right, top, 0, height, frameColor, false);
            }
            else if (thin <= 80 && longSide >= 300)
            {
                AddBox(left, bottom, right, top, 0, 30, frameColor, false);
                AddBox(left, bottom, right, top, height - 30, height, frameColor, false);
            }
        }
        return items;
    }

    static bool Candidate(Insert ins)
    {
        // Skips invisible inserts, inserts without a block record, inserts on layers that are off
        // or frozen, and inserts where Kx.Has is true for KT_OPENING or LORLEFEN_LEGENDCOMP.
        if (ins is null || ins.IsInvisible || ins.Block is null) return false;
        Layer layer = ins.Layer;
        if (layer is not null)
        {
            if (!layer.IsOn || (layer.Flags & LayerFlags.Frozen) != 0) return false;
        }
        if (Kx.Has(ins, "KT_OPENING")) return false;
        if (Kx.Has(ins, "LORLEFEN_LEGENDCOMP")) return false;
        return true;
    }

    /// <summary>Adds the 3D items of every furniture insert in model space to <paramref name="m"/>,
    /// reusing the items of inserts that have not changed since the last call.</summary>
    public static Stats AddTo(Model3D m, CadDocument doc, List<Level> levels, ICollection<object> skip, bool inPlaceOnly = false)
    {
        var sw = Stopwatch.StartNew();
        var stats = new Stats();
        if (doc is null) return stats;
        Load();
        // Prev entries remember whether a mesh or a box was built, so a BoxOnly change has to
        // empty them; otherwise unchanged inserts would keep showing the other form.
        if (BoxOnly != lastBoxOnly)
        {
            prev.Clear();
            inst.Clear();
            lastBoxOnly = BoxOnly;
        }
        // The next-pass caches fill as inserts are visited and replace inst and prev at the end,
        // so entries for deleted or changed inserts drop out after one call. For this call only,
        // known remembers per block record whether the block name is in the catalogue or names
        // glass.
        var nextInst = new Dictionary<string, List<Model3D.Item>>();
        var nextPrev = new Dictionary<Insert, Prev>(ReferenceEqualityComparer.Instance);
        var known = new Dictionary<BlockRecord, bool>(ReferenceEqualityComparer.Instance);

        foreach (Entity ent in doc.ModelSpace.Entities)
        {
            if (ent is not Insert ins || !Candidate(ins)) continue;
            if (skip != null && skip.Contains(ins)) continue;
            bool onFurnLayer = ins.Layer is not null && string.Equals(ins.Layer.Name, "KT-NOITHAT", StringComparison.OrdinalIgnoreCase);
            bool family = Kx.Has(ins, "LORLEFEN_FAM");
            // With inPlaceOnly, only family inserts that KtFamily.IsInPlace accepts are processed.
            // Otherwise inserts on KT-NOITHAT or tagged LORLEFEN_FAM are always considered, and
            // others only when their block is known.
            if (inPlaceOnly && !(family && KtFamily.IsInPlace(ins))) continue;
            if (!onFurnLayer && !family)
            {
                if (!known.TryGetValue(ins.Block, out bool isKnown))
                {
                    string bn = BlockName(ins);
                    isKnown = !string.IsNullOrEmpty(bn) && (byBlock != null && byBlock.ContainsKey(NameKey(bn)) || IsGlassBlock(bn));
                    known[ins.Block] = isKnown;
                }
                if (!isKnown) continue;
            }

            int level = -1;
            double dx = 0;
            double dy = 0;
            double z0 = 0;
            // The first level whose Box contains the insert point in plan, or whose Box is null,
            // claims the insert and supplies its offsets. When levels are given but none matches,
            // the insert is skipped; without levels the index stays -1 and no offset applies.
            if (levels != null && levels.Count > 0)
            {
                for (int li = 0; li < levels.Count; li++)
                {
                    double[] box = levels[li].Box;
                    if (box != null && !(ins.InsertPoint.X >= box[0] && ins.InsertPoint.X <= box[2] && ins.InsertPoint.Y >= box[1] && ins.InsertPoint.Y <= box[3]))
                        continue;
                    level = li;
                    break;
                }
                if (level < 0) continue;
                dx = levels[level].Dx;
                dy = levels[level].Dy;
                z0 = levels[level].Z0;
            }

            // Family inserts go to KtFamily.AddItems on every call, bypassing the caches here, and
            // count as one box when it reports items. Its errors are caught, so one failing family
            // does not stop the pass.
            if (family)
            {
                try
                {
                    if (KtFamily.AddItems(m, ins, level, dx, dy, z0) > 0)
                        stats.Boxes++;
                }
                catch { }
                continue;
            }

            // An insert whose placement, block, layer and level are unchanged reuses its previous
            // items and statistics without being matched again. Its instance key is carried
            // forward so the shared list survives the swap at the end.
            if (prev.TryGetValue(ins, out var old) && old.Same(ins, level, dx, dy, z0))
            {
                nextPrev[ins] = old;
                if (old.Key != null) nextInst[old.Key] = old.Items;
                if (old.Items.Count > 0) m.AddItems(old.Items, ins, level);
                old.Count(stats);
                continue;
            }

            var entry = new Prev(ins, level, dx, dy, z0);
            nextPrev[ins] = entry;
            Match match = null;
            if (byBlock != null && byBlock.Count > 0)
            {
                try
                {
                    match = MatchOf(ins);
                }
                catch
                {
                    match = null;
                }
            }
            // Glass is used only when no catalogue row matched. Inserts off KT-NOITHAT that
            // neither match nor look like glass add nothing.
            bool glass = match == null && IsGlassBlock(BlockName(ins));
            if (match == null && !onFurnLayer && !glass) continue;
            // X is the 3 by 4 block-to-world matrix with the level offsets applied; an insert that
            // cannot be placed is skipped.
            double[] X = Place(ins, dx, dy, z0);
            if (X == null) continue;
            Mdl model = match != null ? ModelOf(match.Row) : null;
            string key;
            List<Model3D.Item> items;

            if (glass)
            {
                key = "glass|" + ins.Block.Name + "|" + Fmt(X);
                // Item lists are shared between inserts with equal keys: a list from the previous
                // call or from earlier in this one is reused instead of rebuilt. The glass key is
                // the block name plus the rounded matrix.
                if (!inst.TryGetValue(key, out items) && !nextInst.TryGetValue(key, out items))
                    items = GlassItems(ins, X);
                nextInst[key] = items;
                entry.Key = key;
                entry.Items = items;
                entry.Kind = 3;
                if (items.Count != 0)
                {
                    m.AddItems(items, ins, level);
                    entry.Count(stats);
                }
                continue;
            }

            bool asBox = BoxOnly && model != null;
            if (model != null && !asBox)
            {
                // The model key holds everything Items depends on: row Id, matrix, scales, offset,
                // mirror flags and outline. Scales and offsets use round-trip formatting, so any
                // change to them gives a new key.
                key = match.Row.Id + "|" + Fmt(X) + "|" + match.Sx.ToString("R", CI) + "|" + match.Sy.ToString("R", CI) + "|"
                    + match.Tx.ToString("R", CI) + "," + match.Ty.ToString("R", CI) + "|"
                    + (match.MirrorX ? 1 : 0).ToString() + (match.MirrorY ? 1 : 0).ToString() + "|" + Fmt(match.Plan);
            }
            else
            {
                // Missing marks a matched row without a .glb. Inserts off KT-NOITHAT with no model
                // are skipped, and counted missing when they matched. Every other case here gets a
                // box built from the match's outline or the block's own.
                entry.Missing = match != null && model == null;
                if (!onFurnLayer && model == null)
                {
                    if (entry.Missing) stats.Missing++;
                    continue;
                }
                double[] plan = match?.Plan ?? PlanBox(ins);
                if (plan == null) continue;
                key = "box|" + Fmt(X) + "|" + Fmt(plan);
            }

            if (!inst.TryGetValue(key, out items) && !nextInst.TryGetValue(key, out items))
            {
                if (model == null || asBox)
                {
                    // Box height is the matched row's H, or for unmatched blocks the value
                    // BoxHeight picks from the block name.
                    double[] plan = match?.Plan ?? PlanBox(ins);
                    items = FallbackItems(plan, X, match != null ? match.Row.H : BoxHeight(BlockName(ins)), BlockName(ins));
                }
                else
                {
                    items = Items(model, match, X);
                }
            }
            nextInst[key] = items;
            entry.Key = key;
            entry.Items = items;
            // Kind tells Prev.Count what to tally: 1 for a model, 2 for a box, 3 for glass.
            entry.Kind = model != null && !asBox ? 1 : 2;
            entry.Tris = model != null && !asBox ? model.Tris : 0;
            if (items.Count != 0)
            {
                m.AddItems(items, ins, level);
                entry.Count(stats);
            }
        }
        inst = nextInst;
        prev = nextPrev;
        // Ms covers the whole pass, cache hits included.
        stats.Ms = sw.Elapsed.TotalMilliseconds;
        return stats;
    }

    static string Fmt(double[] values)
    {
        // Rounds to three decimals with invariant formatting and appends a comma after each value,
        // so keys do not change with floating noise or locale; {1, 0.12345} gives "1,0.123,". A
        // null array gives "-".
        if (values == null) return "-";
        var sb = new StringBuilder();
        foreach (double v in values)
            sb.Append(Math.Round(v, 3).ToString(CI)).Append(',');
        return sb.ToString();
    }

    /// <summary>The 3x4 block-to-world matrix of an insert, or null.</summary>
    public static double[] PlaceMatrix(Insert ins)
    {
        // No level offsets are added, so the matrix maps block coordinates to the insert's own
        // world position.
        if (ins?.Block is not null) return Place(ins, 0, 0, 0);
        return null;
    }

    /// <summary>
    /// Builds the row-major 3 by 4 matrix [R*S | t]: rotation about Z times the X, Y and Z scales,
    /// with t chosen so the block's base point lands on the insert point. For base point (100,0,0),
    /// rotation 90 degrees, unit scales and the insert at the origin, R*S maps the base to
    /// (0,100,0), so t is (0,-100,0).
    /// </summary>
    static double[] Place(Insert ins, double dx, double dy, double z0)
    {
        XYZ basePt = ins.Block.BlockEntity is not null ? ins.Block.BlockEntity.BasePoint : XYZ.Zero;
        double cos = Math.Cos(ins.Rotation);
        double sin = Math.Sin(ins.Rotation);
        double sx = ins.XScale;
        double sy = ins.YScale;
        double sz = ins.ZScale;
        double[] rs = { cos * sx, -sin * sy, 0, sin * sx, cos * sy, 0, 0, 0, sz };
        XYZ at = ins.InsertPoint;
        double tx = at.X - (rs[0] * basePt.X + rs[1] * basePt.Y + rs[2] * basePt.Z);
        double ty = at.Y - (rs[3] * basePt.X + rs[4] * basePt.Y + rs[5] * basePt.Z);
        double tz = at.Z - (rs[6] * basePt.X + rs[7] * basePt.Y + rs[8] * basePt.Z);
        double[] mtx = { rs[0], rs[1], rs[2], tx, rs[3], rs[4], rs[5], ty, rs[6], rs[7], rs[8], tz };

        XYZ n = ins.Normal;
        // Inserts whose normal is not +Z lie in an object coordinate system. A NaN normal also
        // takes this branch and is rejected by the final finite check.
        if (!(Math.Abs(n.X) < 1e-9) || !(Math.Abs(n.Y) < 1e-9) || !(n.Z > 0))
        {
            // Arbitrary axis algorithm: object coordinate system of the extrusion direction.
            double len = Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
            if (len < 1e-12) return null;
            double nx = n.X / len;
            double ny = n.Y / len;
            double nz = n.Z / len;
            double ax, ay, az;
            // When both x and y are below 1/64, the normal counts as near world Z and the X axis
            // is world Y crossed with N; otherwise it is world Z crossed with N. The Y axis is N
            // crossed with that X axis.
            if (Math.Abs(nx) < 1.0 / 64 && Math.Abs(ny) < 1.0 / 64)
            {
                ax = nz;
                ay = 0;
                az = -nx;
            }
            else
            {
                ax = -ny;
                ay = nx;
                az = 0;
            }
            double alen = Math.Sqrt(ax * ax + ay * ay + az * az);
            ax /= alen;
            ay /= alen;
            az /= alen;
            double bx = ny * az - nz * ay;
            double by = nz * ax - nx * az;
            double bz = nx * ay - ny * ax;
            // The columns of this matrix are the OCS axes. Multiplying it into the whole matrix
            // also turns the translation column, since the insert point is given in OCS.
            double[] ocs = { ax, bx, nx, ay, by, ny, az, bz, nz };
            var world = new double[12];
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    double sum = 0;
                    for (int k = 0; k < 3; k++)
                        sum += ocs[row * 3 + k] * mtx[k * 4 + col];
                    world[row * 4 + col] = sum;
                }
            }
            mtx = world;
        }
        // Level offsets are added last, in world coordinates.
        mtx[3] += dx;
        mtx[7] += dy;
        mtx[11] += z0;
        // Non-finite entries, from extreme scales or angles, leave the insert unplaced.
        foreach (double v in mtx)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return null;
        }
        return mtx;
    }

    /// <summary>
    /// Places a cached mesh: each vertex goes through the match's ToBlock mapping and then through
    /// the matrix X. Indexed triangles are expanded into flat lists of nine floats per triangle,
    /// one item per part, and parts without a complete triangle are dropped. Feature edges are
    /// mapped the same way and attached to the first item only, so each model's lines are drawn
    /// once.
    /// </summary>
    static List<Model3D.Item> Items(Mdl md, Match mt, double[] X)
    {
        float[] Map(float x, float y, float z)
        {
            ToBlock(mt, x, y, out double bx, out double by);
            // The match scales only x and y, so height comes straight from the mesh as sized by
            // its width.
            double bz = z;
            return new[]
            {
                (float)(X[0] * bx + X[1] * by + X[2] * bz + X[3]),
                (float)(X[4] * bx + X[5] * by + X[6] * bz + X[7]),
                (float)(X[8] * bx + X[9] * by + X[10] * bz + X[11]),
            };
        }

        var items = new List<Model3D.Item>();
        foreach (Mdl.Part part in md.Parts)
        {
            int count = part.P.Length / 3;
            var placed = new float[count * 3];
            for (int v = 0; v < count; v++)
            {
                float[] p = Map(part.P[3 * v], part.P[3 * v + 1], part.P[3 * v + 2]);
                placed[3 * v] = p[0];
                placed[3 * v + 1] = p[1];
                placed[3 * v + 2] = p[2];
            }
            var tris = new float[part.I.Length * 3];
            for (int t = 0; t < part.I.Length; t++)
            {
                int idx = part.I[t];
                tris[3 * t] = placed[3 * idx];
                tris[3 * t + 1] = placed[3 * idx + 1];
                tris[3 * t + 2] = placed[3 * idx + 2];
            }
            if (tris.Length >= 9)
                items.Add(new Model3D.Item { Face = true, P = tris, C = part.C, Glass = part.Glass });
        }
        if (items.Count > 0 && md.Edges.Length >= 6)
        {
            var edges = new List<float[]>(md.Edges.Length / 6);
            for (int e = 0; e + 5 < md.Edges.Length; e += 6)
            {
                float[] a = Map(md.Edges[e], md.Edges[e + 1], md.Edges[e + 2]);
                float[] b = Map(md.Edges[e + 3], md.Edges[e + 4], md.Edges[e + 5]);
                edges.Add(new[] { a[0], a[1], a[2], b[0], b[1], b[2] });
            }
            items[0].Edges = edges;
        }
        return items;
    }

    /// <summary>Height of the catalogue type whose name is the longest one contained in the block name; 800 if none.</summary>
    public static double BoxHeight(string block)
    {
        // The longest type key contained in the block key wins, and among equal lengths the first
        // row in file order. Type keys shorter than 3 characters are ignored so short chance
        // substrings do not match. For block "SOFA-3" (key "sofa3"), a row of type "Sofa" applies.
        // A chosen height of 50 or less, or no match, gives 800.
        Load();
        string k = Key(block);
        if (k.Length == 0 || rows == null) return 800;
        Row best = null;
        int bestLen = 0;
        foreach (Row row in rows)
        {
            string type = Key(row.Type);
            if (type.Length >= 3 && type.Length > bestLen && k.Contains(type))
            {
                best = row;
                bestLen = type.Length;
            }
        }
        if (best == null || !(best.H > 50)) return 800;
        return best.H;
    }

    static List<Model3D.Item> FallbackItems(double[] pb, double[] X, double h, string block)
    {
        string k = Key(block);
        // bush repeats the first half of IsPlantBlock's test: those names get a single rounded
        // shape, other plants a tree.
        bool bush = k.StartsWith("bui") || k.Contains("cattia") || k.Contains("bush");
        if (IsPlantBlock(block)) return PlantItems(pb, X, bush);
        // Gate names are keys containing gate, or keys starting with cong that also contain lua,
        // mo, sat, xep or rao, or equal cong. A gate is an 80-thick, 1600-high panel through the
        // outline's centre along its longer side; any other block is a plain box of height h.
        if (k.Contains("gate") || k.StartsWith("cong") && (k.Contains("lua") || k.Contains("mo") || k.Contains("sat") || k.Contains("xep") || k.Contains("rao") || k == "cong"))
        {
            if (pb == null) return new List<Model3D.Item>();
            double w = pb[2] - pb[0];
            double d = pb[3] - pb[1];
            double cx = (pb[0] + pb[2]) / 2;
            double cy = (pb[1] + pb[3]) / 2;
            double half = 40;
            List<Model3D.Item> gate = BoxItems(w >= d ? new[] { pb[0], cy - half, pb[2], cy + half } : new[] { cx - half, pb[1], cx + half, pb[3] }, X, 1600);
            foreach (Model3D.Item item in gate)
                item.C = new SKColor(84, 88, 94);
            return gate;
        }
        return BoxItems(pb, X, h);
    }

    public static bool IsPlantBlock(string block)
    {
        string k = Key(block);
        return k.StartsWith("bui") || k.Contains("cattia") || k.Contains("bush") || k.StartsWith("cay") || k.Contains("tree") || k.Contains("palm");
    }

    static List<Model3D.Item> PlantItems(double[] pb, double[] X, bool bush)
    {
        var items = new List<Model3D.Item>();
        if (pb == null) return items;
        double[] Map(double bx, double by, double bz) => new[]
        {
            X[0] * bx + X[1] * by + X[2] * bz + X[3],
            X[4] * bx + X[5] * by + X[6] * bz + X[7],
            X[8] * bx + X[9] * by + X[10] * bz + X[11],
        };
        double cx = (pb[0] + pb[2]) / 2;
        double cy = (pb[1] + pb[3]) / 2;
        // The radius is half the outline's shorter side, measured after X so the insert's scale
        // counts; under 50, nothing is drawn. Plants are built directly in world coordinates
        // around the mapped centre, so the block's rotation does not turn them.
        double half = Math.Min(pb[2] - pb[0], pb[3] - pb[1]) / 2;
        double[] center = Map(cx, cy, 0);
        double[] edge = Map(cx + half, cy, 0);
        double radius = Math.Sqrt((edge[0] - center[0]) * (edge[0] - center[0]) + (edge[1] - center[1]) * (edge[1] - center[1]));
        if (radius < 50) return items;
        double ground = center[2];
        if (bush)
        {
            items.Add(Blob(center[0], center[1], ground + 0.8 * radius, radius, 0.85 * radius, new SKColor(96, 140, 74), 1));
            return items;
        }
        // With radius 1000 the trunk is 1800 high plus 300 reaching into the crown and has radius
        // 70. The crown is centred 2550 above ground and spans 1750 to 3350.
        double trunkHeight = Math.Max(1800, 1.1 * radius);
        double trunkRadius = Math.Max(70, 0.07 * radius);
        var trunk = new List<float>();
        // The trunk is an eight-sided open prism with two triangles per side and no caps.
        const int segments = 8;
        for (int s = 0; s < segments; s++)
        {
            double a0 = 2 * Math.PI * s / segments;
            double a1 = 2 * Math.PI * (s + 1) / segments;
            double x0 = center[0] + trunkRadius * Math.Cos(a0);
            double y0 = center[1] + trunkRadius * Math.Sin(a0);
            double x1 = center[0] + trunkRadius * Math.Cos(a1);
            double y1 = center[1] + trunkRadius * Math.Sin(a1);
            double top = ground + trunkHeight + 0.3 * radius;
            foreach (double[] p in new[] { new[] { x0, y0, ground }, new[] { x1, y1, ground }, new[] { x1, y1, top }, new[] { x0, y0, ground }, new[] { x1, y1, top }, new[] { x0, y0, top } })
            {
                trunk.Add((float)p[0]);
                trunk.Add((float)p[1]);
                trunk.Add((float)p[2]);
            }
        }
        items.Add(new Model3D.Item { Face = true, P = trunk.ToArray(), C = new SKColor(112, 86, 62) });
        items.Add(Blob(center[0], center[1], ground + trunkHeight + 0.75 * radius, radius, 0.8 * radius, new SKColor(80, 126, 64), 2));
        return items;
    }

    /// <summary>A slightly lumpy ellipsoid, used for foliage.</summary>
    static Model3D.Item Blob(double cx, double cy, double cz, double r, double rz, SKColor col, int seed)
    {
        // A 20 by 12 longitude-latitude grid. Through i % lon the last column repeats the first,
        // so the surface closes. bump changes the radius by at most 11 percent and is 1 at the
        // poles, so the top and bottom points sit exactly at cz plus or minus rz. The seed shifts
        // the bumps so bush and crown differ, and the result is 480 triangles in one flat list.
        int lon = 20;
        int lat = 12;
        var grid = new double[lon + 1, lat + 1][];
        for (int i = 0; i <= lon; i++)
        {
            for (int j = 0; j <= lat; j++)
            {
                double theta = 2 * Math.PI * (i % lon) / lon;
                double phi = Math.PI * j / lat - Math.PI / 2;
                double bump = 1 + 0.07 * Math.Sin(3 * theta + seed) * Math.Cos(2 * phi) + 0.04 * Math.Sin(5 * theta + 2 * seed);
                if (j == 0 || j == lat) bump = 1;
                grid[i, j] = new[]
                {
                    cx + r * bump * Math.Cos(phi) * Math.Cos(theta),
                    cy + r * bump * Math.Cos(phi) * Math.Sin(theta),
                    cz + rz * bump * Math.Sin(phi),
                };
            }
        }
        var pts = new List<float>();
        for (int i = 0; i < lon; i++)
        {
            for (int j = 0; j < lat; j++)
            {
                foreach (double[] p in new[] { grid[i, j], grid[i + 1, j], grid[i + 1, j + 1], grid[i, j], grid[i + 1, j + 1], grid[i, j + 1] })
                {
                    pts.Add((float)p[0]);
                    pts.Add((float)p[1]);
                    pts.Add((float)p[2]);
                }
            }
        }
        return new Model3D.Item { Face = true, P = pts.ToArray(), C = col };
    }

    static List<Model3D.Item> BoxItems(double[] pb, double[] X, double h)
    {
        var items = new List<Model3D.Item>();
        if (pb == null) return items;
        // Non-positive heights fall back to 800, and a null outline yields no items.
        if (h <= 0) h = 800;
        float[] Map(double bx, double by, double bz) => new[]
        {
            (float)(X[0] * bx + X[1] * by + X[2] * bz + X[3]),
            (float)(X[4] * bx + X[5] * by + X[6] * bz + X[7]),
            (float)(X[8] * bx + X[9] * by + X[10] * bz + X[11]),
        };
        var corners = new float[8][];
        // Corner index bits pick the box: bit 0 the max x, bit 1 the max y, bit 2 the top, so
        // corner 7 is maxX, maxY at height h. Each of the six faces is a quad split into two
        // triangles, and the twelve edges go on the same item.
        for (int c = 0; c < 8; c++)
            corners[c] = Map((c & 1) == 0 ? pb[0] : pb[2], (c & 2) == 0 ? pb[1] : pb[3], (c & 4) == 0 ? 0 : h);
        int[][] faces =
        {
            new[] { 0, 2, 3, 1 },
            new[] { 4, 5, 7, 6 },
            new[] { 0, 1, 5, 4 },
            new[] { 2, 6, 7, 3 },
            new[] { 0, 4, 6, 2 },
            new[] { 1, 3, 7, 5 },
        };
        var tris = new List<float>();
        foreach (int[] f in faces)
        {
            foreach (int c in new[] { f[0], f[1], f[2], f[0], f[2], f[3] })
                tris.AddRange(corners[c]);
        }
        var edges = new List<float[]>();
        foreach (var (a, b) in new[] { (0, 1), (1, 3), (3, 2), (2, 0), (4, 5), (5, 7), (7, 6), (6, 4), (0, 4), (1, 5), (2, 6), (3, 7) })
            edges.Add(new[] { corners[a][0], corners[a][1], corners[a][2], corners[b][0], corners[b][1], corners[b][2] });
        items.Add(new Model3D.Item { Face = true, P = tris.ToArray(), C = BoxColor, Edges = edges });
        return items;
    }

    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Meshes by row Id, with failures stored as null; only SetModelDir clears them.
    /// </summary>
    static readonly Dictionary<string, Mdl> models = new Dictionary<string, Mdl>();
    /// <summary>
    /// Item lists by instance key from the last AddTo call, shared by every insert with the same
    /// key.
    /// </summary>
    static Dictionary<string, List<Model3D.Item>> inst = new Dictionary<string, List<Model3D.Item>>();
    /// <summary>
    /// Per-insert state from the last call, keyed by object identity, so inserts that look alike
    /// stay separate.
    /// </summary>
    static Dictionary<Insert, Prev> prev = new Dictionary<Insert, Prev>(ReferenceEqualityComparer.Instance);
    static readonly SKColor BoxColor = new SKColor(196, 170, 132);

    /// <summary>One catalogue line: model id, furniture type, block, visibility state, parameters and model box.</summary>
    public sealed class Row
    {
        public string Id;
        public string Type;
        public string Block;
        public string State;
        public string Props;
        public double W;
        public double D;
        public double H;
        /// <summary>
        /// Fixed rows keep their catalogue size unless a parameter differs by more than 1.
        /// </summary>
        public bool Fixed;
        /// <summary>
        /// Left rows are for flipped inserts; MatchOf pairs them with the insert's flip state.
        /// </summary>
        public bool Left;
        /// <summary>
        /// Box[0..2] is the model's minimum corner, and Box[3] and Box[4] are its width and depth
        /// in catalogue plan units; ModelOf scales the mesh to Box[3].
        /// </summary>
        public double[] Box;
        /// <summary>
        /// OX and OY shift catalogue points before the match's scale is applied in ToBlock.
        /// </summary>
        public double OX;
        public double OY;
        /// <summary>
        /// Names of the Nums entries that stand for width and depth, set by Load; null when none
        /// was found.
        /// </summary>
        public string WKey;
        public string DKey;
        public readonly Dictionary<string, double> Nums = new Dictionary<string, double>();
        public readonly List<string> Tokens = new List<string>();

        public override string ToString() => Block + " [" + State + "] " + Props;
    }

    public sealed class Mdl
    {
        public int Tris;
        public readonly List<Part> Parts = new List<Part>();
        /// <summary>
        /// Edge end points from FeatureEdges, six floats per edge.
        /// </summary>
        public float[] Edges = new float[0];

        public sealed class Part
        {
            public SKColor C;
            public bool Glass;
            public float[] P;
            public int[] I;
        }
    }

    public sealed class Match
    {
        public Row Row;
        public double Score;
        public bool MirrorX;
        public bool MirrorY;
        /// <summary>
        /// Offset added after scaling; set only when the model is stretched onto the outline.
        /// </summary>
        public double Tx;
        public double Ty;
        public bool Fit;
        /// <summary>
        /// The block's outline from PlanBox, relative to its base point; when it is null, no
        /// mirroring or fitting takes place.
        /// </summary>
        public double[] Plan;
        public string State;
        public double Sx = 1;
        public double Sy = 1;
    }

    public sealed class Level
    {
        public double Z0;
        /// <summary>
        /// World plan bounds minX, minY, maxX, maxY; null means the level takes every insert. Dx,
        /// Dy and Z0 are added to the placement.
        /// </summary>
        public double[] Box;
        public double Dx;
        public double Dy;
    }

    public sealed class Stats
    {
        /// <summary>
        /// Counts of drawn models, boxes and glass partitions, of inserts with a row but no .glb,
        /// and of triangles in drawn models; Ms is the duration of the pass.
        /// </summary>
        public int Models;
        public int Boxes;
        public int Glass;
        public int Missing;
        public int Tris;
        public double Ms;
    }

    /// <summary>What an insert looked like when its items were last built.</summary>
    sealed class Prev
    {
        readonly BlockRecord blk;
        readonly Layer ly;
        readonly double x;
        readonly double y;
        readonly double z;
        readonly double r;
        readonly double sx;
        readonly double sy;
        readonly double sz;
        readonly double nx;
        readonly double ny;
        readonly double nz;
        readonly double dx;
        readonly double dy;
        readonly double z0;
        readonly int lv;
        /// <summary>
        /// Instance key of the shared item list, or null when no list was built.
        /// </summary>
        public string Key;
        public int Kind;
        public int Tris;
        public bool Missing;
        public List<Model3D.Item> Items = new List<Model3D.Item>();

        public Prev(Insert i, int lv, double dx, double dy, double z0)
        {
            blk = i.Block;
            ly = i.Layer;
            x = i.InsertPoint.X;
            y = i.InsertPoint.Y;
            z = i.InsertPoint.Z;
            r = i.Rotation;
            sx = i.XScale;
            sy = i.YScale;
            sz = i.ZScale;
            nx = i.Normal.X;
            ny = i.Normal.Y;
            nz = i.Normal.Z;
            this.lv = lv;
            this.dx = dx;
            this.dy = dy;
            this.z0 = z0;
        }

        /// <summary>
        /// Values are compared exactly: any change to the insertion values, a different block or
        /// layer object, or a different level or offset forces a rebuild. Edits inside the same
        /// block record are not among these.
        /// </summary>
        public bool Same(Insert i, int lv2, double dx2, double dy2, double z02) =>
            ReferenceEquals(blk, i.Block) && ReferenceEquals(ly, i.Layer)
            && x == i.InsertPoint.X && y == i.InsertPoint.Y && z == i.InsertPoint.Z
            && r == i.Rotation && sx == i.XScale && sy == i.YScale && sz == i.ZScale
            && nx == i.Normal.X && ny == i.Normal.Y && nz == i.Normal.Z
            && lv == lv2 && dx == dx2 && dy == dy2 && z0 == z02;

        public void Count(Stats st)
        {
            // Missing counts even when nothing was drawn; the other tallies count once per insert
            // that has items.
            if (Missing) st.Missing++;
            if (Items.Count == 0) return;
            if (Kind == 1)
            {
                st.Models++;
                st.Tris += Tris;
                return;
            }
            if (Kind == 2)
            {
                st.Boxes++;
                return;
            }
            if (Kind == 3) st.Glass++;
        }
    }
}
