/*
 * Stores user-defined parametric families as JSON records in the drawing and places and updates
 * the block references that draw them. Each definition is JSON split into 240-character chunks of
 * code-300 entries in an XRecord under Root; All and Get read them back, and Put and Remove write
 * them. To place a family, Eval produces a Result, PlanEnts turns it into plan entities, and Hash
 * and BlockName name a hidden block that BlockFor reuses or creates before Place or PlaceDoor
 * inserts it. Tag writes the family, type and "name=value" pairs onto the insert, and InstanceOf
 * reads them back. Edits go through SetParam and SetType to Regen, or through SaveAndRegen for
 * changes to the definition, and every change runs as a do/undo pair in ed.RunFn inside a
 * Begin/End group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Cửa là family parametric NGƯỜI DÙNG định nghĩa (Lorlefen) — không còn bảng cửa cứng. Một cửa
/// đặt vào bản vẽ = một INSERT trỏ BlockRecord ẩn <c>FAM_&lt;TÊN&gt;_&lt;hash8&gt;</c> + XData
/// <see cref="Kx"/> "LORLEFEN_FAM" = {tên, kiểu, p1, p2, …}. Type catalog = hàng cấu hình trong
/// NonGraphicalObjects (key F_&lt;base64(tên)&gt;, XRECORD entry 300 = JSON, cắt khối 240 ký tự).
/// Đổi định nghĩa vẽ ra block MỚI (tên block chứa hash định nghĩa).
/// </summary>
public static partial class KtFamily
{
    /// <summary>Tất cả type trong bản vẽ, theo tên tăng dần.</summary>
    public static List<Def> All(CadDocument doc)
    {
        var res = new List<Def>();
        // With create set to false there may be no root yet, and then the result is an empty list.
        var root = Root(doc, false);
        if (root == null) return res;
        foreach (var o in root)
        {
            if (o is not XRecord rec) continue;
            var sb = new StringBuilder();
            // Appends the code-300 entries in stored order, which rejoins the 240-character chunks
            // that Put wrote.
            foreach (var e in rec.Entries) if (e.Code == 300) sb.Append(Convert.ToString(e.Value, IC));
            // A record whose JSON does not parse is skipped without an error. Doc is set so the
            // definition stays linked to this drawing.
            try { var fd = FromJson(sb.ToString()); fd.Doc = doc; res.Add(fd); } catch { }
        }
        return res.OrderBy(x => x.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// Every call reads and parses all records again, and names match case-insensitively.
    /// </summary>
    public static Def? Get(CadDocument doc, string name)
        => All(doc).FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The key is the Base64 of the UTF-8 name with '/' changed to '_', '+' changed to '-' and the
    /// '=' padding removed. For example, "A" gives "QQ==", and the key becomes "F_QQ".
    /// </summary>
    private static string Key(string name) => "F_" + Convert.ToBase64String(Encoding.UTF8.GetBytes(name ?? ""))
        .Replace('/', '_').Replace('+', '-').TrimEnd('=');

    /// <summary>Create/replace family (CadObject dictionary = một Undo bước).</summary>
    public static void Put(CadEditor ed, Def d)
    {
        var doc = ed.Doc; var key = Key(d.Name); var json = ToJson(d);
        XRecord? old = null; var root = Root(doc, false);
        if (root != null) root.TryGetEntry(key, out old);
        string? oldJson = null;
        // Takes the current JSON before the change so that undo can write it back.
        if (old != null) { var sb = new StringBuilder(); foreach (var e in old.Entries) if (e.Code == 300) sb.Append(Convert.ToString(e.Value, IC)); oldJson = sb.ToString(); }
        // Write removes any entry under the key before adding, so each key holds one record. A
        // null js only deletes, which is how undo works for a family that did not exist before.
        void Write(string? js)
        {
            var r = Root(doc, true);
            if (r.TryGetEntry(key, out XRecord? ex)) r.Remove(key); // cùng key
            if (js == null) return;
            var rec = new XRecord(key);
            // A 500-character JSON is stored as chunks of 240, 240 and 20.
            for (int i = 0; i < js.Length; i += 240) rec.CreateEntry(300, js.Substring(i, Math.Min(240, js.Length - i)));
            // An empty JSON still gets one entry, so the record is never empty.
            if (js.Length == 0) rec.CreateEntry(300, "");
            r.Add(rec);
        }
        // Do writes the new JSON. Undo writes the old JSON back, or removes the record when there
        // was none.
        ed.RunFn("Lưu family " + d.Name, () => Write(json), () => Write(oldJson));
    }

    public static void Remove(CadEditor ed, string name)
    {
        // An unknown name does nothing and adds no undo step.
        var doc = ed.Doc; var d = Get(doc, name); if (d == null) return;
        // Builds the key from the stored name and takes a JSON snapshot, so undo can rebuild the
        // record in the same chunked form as Put.
        var key = Key(d.Name); var json = ToJson(d);
        ed.RunFn("Xóa family " + name, () =>
        {
            var r = Root(doc, false); if (r != null && r.TryGetEntry(key, out XRecord? _)) r.Remove(key);
        }, () =>
        {
            var r = Root(doc, true); var rec = new XRecord(key);
            for (int i = 0; i < json.Length; i += 240) rec.CreateEntry(300, json.Substring(i, Math.Min(240, json.Length - i)));
            r.Add(rec);
        });
    }

    /// <summary>INSERT có tag family. Null cho INSERT thường.</summary>
    public static Inst? InstanceOf(Insert? ins)
    {
        if (ins == null) return null;
        var v = Kx.Values(ins, App);
        // An insert with no values under App is an ordinary insert, not a family instance.
        if (v.Count < 1) return null;
        // The first value is the family name and the second is the type, or "" if it is missing.
        var inf = new Inst { Family = Convert.ToString(v[0], IC)!, Type = v.Count > 1 ? Convert.ToString(v[1], IC)! : "" };
        // Each later value must be "name=number". Items with no '=' after the first character, or
        // with a number that does not parse, are dropped. For example, "W=900" gives Vals["W"] =
        // 900.
        for (int i = 2; i < v.Count; i++)
        {
            var s = Convert.ToString(v[i], IC)!; int eq = s.IndexOf('=');
            if (eq > 0 && double.TryParse(s.Substring(eq + 1), NumberStyles.Float, IC, out var dv)) inf.Vals[s.Substring(0, eq)] = dv;
        }
        return inf;
    }

    /// <summary>
    /// Writes the layout that InstanceOf reads. The "R" format writes each double so it parses back
    /// to the same value.
    /// </summary>
    private static void Tag(Insert ins, Inst inf)
    {
        var l = new List<object> { inf.Family, inf.Type ?? "" };
        foreach (var kv in inf.Vals) l.Add(kv.Key + "=" + kv.Value.ToString("R", IC));
        Kx.Set(ins, App, l.ToArray());
    }

    /// <summary>
    /// Any category other than the three listed goes to KT-NOITHAT.
    /// </summary>
    public static string LayerOf(string cat) => cat == "CUA" ? "KT-CUA-DI" : cat == "CUASO" ? "KT-CUA-SO" : cat == "TAICHO" ? InPlaceLayer : "KT-NOITHAT";

    /// <summary>
    /// Needs both the in-place layer name and the App tag, so a plain insert on that layer does not
    /// count.
    /// </summary>
    public static bool IsInPlace(Insert? ins) => ins != null && ins.Layer != null
        && string.Equals(ins.Layer.Name, InPlaceLayer, StringComparison.OrdinalIgnoreCase) && Kx.Has(ins, App);

    /// <summary>Hình mặt bằng trong không gian cục bộ family → entity CAD.</summary>
    private static List<Entity> PlanEnts(Result r)
    {
        var ents = new List<Entity>();
        // Rect adds a closed four-vertex polyline with corners (x0,y0) and (x1,y1).
        void Rect(double x0, double y0, double x1, double y1)
        {
            var p = new LwPolyline { IsClosed = true };
            foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) }) p.Vertices.Add(new LwPolyline.Vertex(new XY(x, y)));
            ents.Add(p);
        }
        foreach (var b in r.Boxes.Where(b => b.Plan)) Rect(b.X0, b.Y0, b.X1, b.Y1);
        // Only solids marked Plan are drawn. Each outline is a flat x,y array.
        foreach (var s in r.Solids.Where(s => s.Plan))
            foreach (var poly in KtFamGeo.PlanOutline(s.T))
            {
                var p = new LwPolyline { IsClosed = true };
                // Reads the values in x,y pairs, and a single trailing value is ignored.
                for (int i = 0; i + 1 < poly.Length; i += 2) p.Vertices.Add(new LwPolyline.Vertex(new XY(poly[i], poly[i + 1])));
                ents.Add(p);
            }
        // What V holds depends on Kind. RECT gives two corners, LINE gives two endpoints, and ARC
        // gives centre, radius and start and end angles in degrees, which are converted to
        // radians. Other kinds are not drawn.
        foreach (var g in r.Lines)
        {
            if (g.Kind == "RECT") Rect(g.V[0], g.V[1], g.V[2], g.V[3]);
            else if (g.Kind == "LINE") ents.Add(new Line { StartPoint = new XYZ(g.V[0], g.V[1], 0), EndPoint = new XYZ(g.V[2], g.V[3], 0) });
            else if (g.Kind == "ARC") ents.Add(new Arc { Center = new XYZ(g.V[0], g.V[1], 0), Radius = g.V[2], StartAngle = g.V[3] * Math.PI / 180, EndAngle = g.V[4] * Math.PI / 180 });
        }
        if (ents.Count == 0) ents.Add(new Point { Location = new XYZ(0, 0, 0) }); // tránh block rỗng
        return ents;
    }

    /// <summary>Hash định nghĩa — đổi block khi ĐỊNH NGHĨA đổi (tham số/hình), không vì giá trị instance.</summary>
    private static string Hash(Def d, Result r)
    {
        // Covers the name and the evaluated geometry. Instances whose values give the same
        // geometry share a block, and different geometry gives a different block.
        var sb = new StringBuilder(d.Name);
        foreach (var b in r.Boxes) sb.Append('|').Append(F(b.X0)).Append(',').Append(F(b.X1)).Append(',').Append(F(b.Y0)).Append(',').Append(F(b.Y1)).Append(',').Append(b.Plan ? 1 : 0);
        foreach (var g in r.Lines) { sb.Append('|').Append(g.Kind); foreach (var v in g.V) sb.Append(',').Append(F(v)); }
        foreach (var s in r.Solids)
        {
            sb.Append("|S").Append(s.T.Count).Append(s.Plan ? 'p' : 'n');
            // Every value of each solid's data is included, rounded to 0.1, so a change anywhere in a
            // solid changes the hash, and therefore the block.
            for (int i = 0; i < s.T.Count; i++) sb.Append(',').Append(Math.Round(s.T[i], 1).ToString(IC));
        }
        // Mixes each UTF-16 character with an xor followed by a multiply.
        ulong h = 1469598103934665603;
        foreach (var c in sb.ToString()) { h ^= c; h *= 1099511628211; }
        // Keeps the first 8 of the 16 hex digits, so the block name carries the high 32 bits of
        // the hash.
        return h.ToString("X16").Substring(0, 8);
    }

    public static string BlockName(Def d, Result r)
    {
        var sb = new StringBuilder();
        // Any character that is not a letter or digit becomes '_'. If Plain gives "door-a", the
        // name becomes "FAM_DOOR_A_" plus the 8-digit hash.
        var baseN = KtIds.Plain(d.Name).ToUpperInvariant();
        foreach (var c in baseN) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
        return "FAM_" + sb + "_" + Hash(d, r);
    }

    /// <summary>Block ẩn cho (def, hình hiện tại) — tìm cái đã có theo tên (def không đổi ⇒ hash không đổi ⇒ tái dùng).</summary>
    private static ACadSharp.Tables.BlockRecord BlockFor(CadEditor ed, Def d, Result r)
    {
        var doc = ed.Doc; var name = BlockName(d, r);
        // Same definition and geometry give the same name, so an existing block is returned
        // without being rebuilt.
        if (doc.BlockRecords.TryGetValue(name, out var br)) return br;
        br = new ACadSharp.Tables.BlockRecord(name);
        foreach (var e in PlanEnts(r))
        {
            e.Layer = KtWalls.EnsureLayer(doc, "0"); // layer trong block ẩn không quan trọng; ByBlock = ra theo INSERT
            e.Color = ACadSharp.Color.ByBlock;
            br.Entities.Add(e);
        }
        var nb = br;
        // Undo does nothing here, so the block stays after undo. The Contains check stops a second
        // add when the step is run again.
        ed.RunFn("Block family " + name, () => { if (!doc.BlockRecords.Contains(nb.Name)) doc.BlockRecords.Add(nb); }, () => { });
        return br;
    }

    /// <summary>Đặt family vào điểm. Null = OK.</summary>
    public static string? Place(CadEditor ed, Def d, string type, Dictionary<string, double>? inst, double x, double y, double rot, out Insert? made)
    {
        made = null;
        var r = Eval(d, type, inst);
        // If evaluation fails, the errors are returned joined and nothing is created.
        if (!r.Ok) return string.Join("; ", r.Errors);
        // Block creation and the insert form one undo group. The finally block closes the group
        // even if an exception is thrown.
        ed.Begin("Đặt " + d.Name);
        try
        {
            var block = BlockFor(ed, d, r);
            var ins = CadEditor.InsertOf(block);
            ins.InsertPoint = new XYZ(x, y, 0);
            ins.Rotation = rot;
            ins.Layer = KtWalls.EnsureLayer(ed.Doc, LayerOf(d.Category));
            ins.Color = ACadSharp.Color.ByLayer;
            // The tag stores only the values the caller passed, not the defaults that Eval filled
            // in.
            var inf = new Inst { Family = d.Name, Type = type ?? "" };
            if (inst != null) foreach (var kv in inst) inf.Vals[kv.Key] = kv.Value;
            Tag(ins, inf);
            ed.AddEntities(new List<Entity> { ins }, "Đặt " + d.Name);
            made = ins;
            return null;
        }
        finally { ed.End(); }
    }

    /// <summary>
    /// Đặt cửa family vào tường: INSERT + XDATA KT_OPENING {offset, width, depth}, KT_DOOR, KT_QTY
    /// và KT_HOST (handle tường). Tham số instance "T" mặc định = độ dày tường, bội 10. Null = OK.
    /// </summary>
    public static string? PlaceDoor(CadEditor ed, Def d, string type, Dictionary<string, double>? inst,
        ACadSharp.Entities.Entity wall, double px, double py, string? floor, out Insert? made)
    {
        made = null;
        var doc = ed.Doc;
        // If the pick does not fall on a usable wall segment, WallPick's message is returned.
        var hit = KtDoors.WallPick(doc, wall, px, py, out var err);
        if (hit == null) return err;
        // Copies the values into a case-insensitive map, so the caller's dictionary is never
        // changed.
        var ip = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (inst != null) foreach (var kv in inst) ip[kv.Key] = kv.Value;
        // Rounds to the nearest multiple of 10. A depth of 224 gives 220, and 225 gives 230.
        double doorT = 10 * Math.Floor(hit.Depth / 10.0 + 0.5); // mặc định bằng độ dày tường, bội 10
        // Applies only when T is an instance parameter, and then it replaces any T the caller
        // passed.
        if (d.P("T") is { Instance: true }) ip["T"] = doorT;
        var r0 = Eval(d, type, ip);
        if (!r0.Ok) return string.Join("; ", r0.Errors);
        var w = r0.Get("W", 900); var h = r0.Get("H", 2100);
        // The sill height defaults to 900 for category CUASO and to 0 for every other category.
        var sill = d.Category == "CUASO" ? r0.Get("Sill", 900) : r0.Get("Sill", 0);
        double offset = hit.PickX;
        // The opening must fit inside the segment, with a tolerance of 0.5. For Len 3000 and w
        // 900, PickX must lie between 449.5 and 2550.5.
        if (offset - w / 2 < -0.5 || offset + w / 2 > hit.Len + 0.5)
            return "Ô cửa vượt đầu đoạn / góc tường — bấm xa góc hơn hoặc giảm bề rộng.";
        double a = hit.A, dir = Math.Cos(a), dirY = Math.Sin(a);
        // Moves PickX along the wall direction (cos a, sin a), then half the wall depth along the
        // normal (-sin a, cos a), on the side given by YSign.
        var ix = hit.OrgX + dir * offset - dirY * (hit.YSign * hit.Depth / 2);
        var iy = hit.OrgY + dirY * offset + dir * (hit.YSign * hit.Depth / 2);
        ed.Begin("Đặt " + d.Name);
        try
        {
            var br = BlockFor(ed, d, r0);
            var ins = CadEditor.InsertOf(br);
            ins.InsertPoint = new XYZ(ix, iy, 0); ins.Rotation = a;
            // A negative dot product means the pick lies on the negative side of the wall normal,
            // so the block is mirrored across its local X axis.
            if ((px - ix) * -dirY + (py - iy) * dir < 0) ins.YScale = -1;
            ins.Layer = KtWalls.EnsureLayer(doc, LayerOf(d.Category));
            ins.Color = ACadSharp.Color.ByLayer;
            var inf = new Inst { Family = d.Name, Type = type ?? "" };
            foreach (var kv in ip) inf.Vals[kv.Key] = kv.Value;
            Tag(ins, inf);
            // The opening starts half its width before the insert point and is doorT deep.
            Kx.Set(ins, "KT_OPENING", -w / 2, w, doorT);
            Kx.Set(ins, "KT_FOOT", 0.0, 0.0, 0.0);
            var kind = d.Category == "CUASO" ? "CUA SO" : "CUA DI";
            var mat = MaterialOf(d, r0);
            // If no door code can be made, the method returns before the insert is added to the
            // drawing.
            if (KtDoors.Code(doc, "AUTO", Math.Round(w), h, mat, kind, out err) is not { } code) return err;
            Kx.Set(ins, "KT_DOOR", code, Math.Round(w), h, mat, kind);
            Kx.Set(ins, "KT_QTY", "D", code, floor ?? "", mat, h, sill);
            if (KtDoors.Source(ed, wall, out err) is not { } host) return err;
            Kx.Set(ins, "KT_HOST", host.Handle);
            ed.AddEntities(new List<Entity> { ins }, "Đặt " + d.Name);
            // Rebuilds the host wall so it takes the new opening into account.
            KtEdit.RebuildHosts(ed, new[] { host.Handle });
            // Errors from syncing the label are ignored, and the door stays placed.
            try { KtDoors.LabelSync(ed, ins, true); } catch { }
            made = ins;
            return null;
        }
        finally { ed.End(); }
    }

    private static string MaterialOf(Def d, Result r)
    {
        // A text parameter named "Vật liệu" gives the material through its Note. Otherwise the
        // definition's Note is searched for "nhôm" to choose between "NHOM KINH" and "GO".
        var m = d.Params.FirstOrDefault(q => q.Kind == "T" && q.Name.Equals("Vật liệu", StringComparison.OrdinalIgnoreCase));
        return m != null ? m.Note : (d.Note.IndexOf("nhôm", StringComparison.OrdinalIgnoreCase) >= 0 ? "NHOM KINH" : "GO");
    }

    /// <summary>Đổi block theo instance hiện tại (chỉ BlockRef + XData của cửa).</summary>
    public static string? Regen(CadEditor ed, Insert ins, Def d, Inst inf)
    {
        // An empty type is passed as null, which means the definition's default values.
        var r = Eval(d, string.IsNullOrEmpty(inf.Type) ? null : inf.Type, inf.Vals);
        if (!r.Ok) return string.Join("; ", r.Errors);
        var br = BlockFor(ed, d, r);
        var oldB = ins.Block;
        // Takes all values before the change so that undo can restore them exactly.
        var oldX = Kx.Values(ins, App); // undo fidelity: capture values
        var oldOp = Kx.Values(ins, "KT_OPENING");
        var oldDoor = Kx.Values(ins, "KT_DOOR");
        var oldQ = Kx.Values(ins, "KT_QTY");
        // An insert counts as a door when it has KT_OPENING, and then its wall and label are
        // updated as well.
        bool door = Kx.Has(ins, "KT_OPENING"); // cửa: tường host + nhãn đi theo
        double w = r.Get("W", 900), h = r.Get("H", 2100);
        double sill = d.Category == "CUASO" ? r.Get("Sill", 900) : r.Get("Sill", 0);
        double depth = r.Get("T", 0);
        ed.Begin("Cập nhật " + d.Name);
        try
        {
            ed.RunFn("Cập nhật " + d.Name, () =>
            {
                DynBlock.InsBlock.SetValue(ins, br);
                Tag(ins, inf);
                if (door)
                {
                    // Uses the evaluated T when it is positive. Otherwise it falls back to the old
                    // opening depth, then to 220.
                    var dp2 = depth > 0 ? depth : (oldOp.Count >= 3 ? Convert.ToDouble(oldOp[2], IC) : 220.0);
                    Kx.Set(ins, "KT_OPENING", -w / 2, w, dp2);
                    // Keeps the old code, material and kind, and updates only width and height. It
                    // is skipped if the old record has fewer than 5 values.
                    if (oldDoor.Count >= 5) Kx.Set(ins, "KT_DOOR", oldDoor[0], Math.Round(w), h, oldDoor[3], oldDoor[4]);
                    if (oldQ.Count >= 6) Kx.Set(ins, "KT_QTY", oldQ[0], oldQ[1], oldQ[2], oldQ[3], h, sill);
                }
            }, () =>
            {
                DynBlock.InsBlock.SetValue(ins, oldB);
                Kx.Set(ins, App, oldX.ToArray());
                if (door)
                {
                    Kx.Set(ins, "KT_OPENING", oldOp.ToArray());
                    if (oldDoor.Count > 0) Kx.Set(ins, "KT_DOOR", oldDoor.ToArray());
                    if (oldQ.Count > 0) Kx.Set(ins, "KT_QTY", oldQ.ToArray());
                }
            }, new List<Entity> { ins });
            // Runs after RunFn but inside the same Begin/End group, so the wall rebuild and label
            // sync undo together with the change.
            if (door)
            {
                var host = KtTempDims.HostSource(ed.Doc, ins);
                if (host != null) KtEdit.RebuildHosts(ed, new[] { host.Handle });
                try { KtDoors.LabelSync(ed, ins, true); } catch { }
            }
        }
        finally { ed.End(); }
        return null;
    }

    /// <summary>
    /// Lưu family + regen TẤT CẢ instance dùng nó (theo tên mới hoặc tên cũ khi đổi tên).
    /// Một Undo bước (gom nhóm Begin/End).
    /// <paramref name="oldName"/> khác rỗng khi đổi tên: xóa key cũ.
    /// </summary>
    public static int SaveAndRegen(CadEditor ed, Def d, string? oldName, List<string> errs)
    {
        int n = 0;
        ed.Begin("Sửa family " + d.Name);
        try
        {
            // The comparison is ordinal, so renaming with only a change of letter case still
            // removes the old key, since the Base64 of the old name differs.
            if (!string.IsNullOrEmpty(oldName) && !string.Equals(oldName, d.Name, StringComparison.Ordinal))
                Remove(ed, oldName!);
            Put(ed, d);
            // ToList takes a snapshot because Regen changes inserts during the loop.
            foreach (var ins in ed.Doc.Entities.OfType<Insert>().ToList())
            {
                var inf = InstanceOf(ins);
                if (inf == null) continue;
                // Matches inserts tagged with either the new name or the old name, ignoring case.
                if (!string.Equals(inf.Family, d.Name, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(inf.Family, oldName ?? "", StringComparison.OrdinalIgnoreCase)) continue;
                inf.Family = d.Name;
                // Kiểu cũ bị xóa ⇒ rơi về kiểu đầu của def
                if (!string.IsNullOrEmpty(inf.Type) && d.T(inf.Type) == null)
                    inf.Type = d.Types.Count > 0 ? d.Types[0].Name : "";
                var e = Regen(ed, ins, d, inf);
                // Errors are keyed by the insert handle in hex, and n counts only the inserts that
                // were regenerated.
                if (e != null) errs.Add(ins.Handle.ToString("X") + ": " + e); else n++;
            }
        }
        finally { ed.End(); }
        return n;
    }

    /// <summary>Sửa tham số instance / tham số kiểu của ins.</summary>
    public static string? SetParam(CadEditor ed, Insert ins, string name, double v)
    {
        var inf = InstanceOf(ins); if (inf == null) return "Không phải bản chèn family";
        var d = Get(ed.Doc, inf.Family); if (d == null) return "Bản vẽ không còn định nghĩa family " + inf.Family;
        var p = d.P(name); if (p == null) return "Không có tham số " + name;
        // A parameter with a formula cannot be set directly.
        if (!string.IsNullOrWhiteSpace(p.Formula)) return p.Name + " tính theo công thức " + p.Formula + " — sửa công thức trong FAMILY";
        if (p.Instance)
        {
            // Builds a new Inst and checks it with Eval before Regen, so a bad value leaves the
            // insert unchanged.
            var ni = new Inst { Family = inf.Family, Type = inf.Type };
            foreach (var kv in inf.Vals) ni.Vals[kv.Key] = kv.Value;
            ni.Vals[p.Name] = v;
            var r2 = Eval(d, string.IsNullOrEmpty(ni.Type) ? null : ni.Type, ni.Vals);
            if (!r2.Ok) return string.Join("; ", r2.Errors);
            return Regen(ed, ins, d, ni);
        }
        // tham số kiểu ⇒ def mới, lưu, regen mọi instance (xem SaveAndRegen)
        var nd = Clone(d);
        var t = string.IsNullOrEmpty(inf.Type) ? null : nd.T(inf.Type);
        // With no type, the new value becomes the parameter's default. With a type, it is stored
        // in that type's Values.
        if (t == null) nd.P(p.Name)!.Value = v; else t.Values[p.Name] = v;
        var r = Eval(nd, t?.Name, inf.Vals);
        if (!r.Ok) return string.Join("; ", r.Errors);
        // Passes the same name as oldName, so nothing is renamed and every instance of the family
        // is regenerated.
        var errs = new List<string>(); SaveAndRegen(ed, nd, d.Name, errs);
        return errs.Count > 0 ? string.Join("; ", errs) : null;
    }

    /// <summary>Đổi kiểu — một Undo bước (Regen có group Cập nhật).</summary>
    public static string? SetType(CadEditor ed, Insert ins, string type)
    {
        var inf = InstanceOf(ins); if (inf == null) return "Không phải bản chèn family";
        var d = Get(ed.Doc, inf.Family); if (d == null) return "Bản vẽ không còn định nghĩa family " + inf.Family;
        if (d.T(type) == null) return "Không có kiểu " + type;
        // Uses the definition's own spelling of the type name, and the instance values are carried
        // over.
        var ni = new Inst { Family = inf.Family, Type = d.T(type)!.Name };
        foreach (var kv in inf.Vals) ni.Vals[kv.Key] = kv.Value;
        return Regen(ed, ins, d, ni);
    }

    /// <summary>Xuất hàng Lorlefen vào bảng PropGrid của Properties.</summary>
    public static void Rows(CadEditor ed, Insert ins, List<PropRow> o)
    {
        var inf = InstanceOf(ins); var d = inf != null ? Get(ed.Doc, inf.Family) : null;
        // If the definition is missing, a single row is shown.
        if (d == null) { o.Add(new PropRow { Group = "Family (Lorlefen)", Name = "Family", Value = (inf?.Family ?? "?") + " (không còn định nghĩa)" }); return; }
        var r = Eval(d, string.IsNullOrEmpty(inf!.Type) ? null : inf.Type, inf.Vals);
        o.Add(new PropRow { Group = "Family (Lorlefen)", Name = "Family", Value = d.Name });
        if (d.Types.Count > 0)
            o.Add(new PropRow { Group = "Family (Lorlefen)", Name = "Kiểu", Value = string.IsNullOrEmpty(inf.Type) ? "(mặc định)" : inf.Type!,
                Edit = PropEdit.Choice, Choices = d.Types.Select(t => t.Name).ToList(), Set = s => SetType(ed, ins, s) });
        // Counts every insert in the drawing tagged with this family, ignoring case.
        o.Add(new PropRow { Group = "Family (Lorlefen)", Name = "Cùng family",
            Value = ed.Doc.Entities.OfType<Insert>().Count(x => { var i = InstanceOf(x); return i != null && string.Equals(i.Family, d.Name, StringComparison.OrdinalIgnoreCase); }).ToString(IC) + (Lang.En ? " instances" : " bản") });
        foreach (var p in d.Params)
        {
            // A name missing from the evaluated values shows as 0.
            r.P.TryGetValue(p.Name, out var v);
            var n = p.Name + (p.Instance ? "" : " (kiểu)");
            // Rows for parameters with a formula have no editor, so they are read-only.
            if (!string.IsNullOrWhiteSpace(p.Formula)) o.Add(new PropRow { Group = "Family (Lorlefen)", Name = n, Value = F(v) + "  = " + p.Formula });
            else if (p.Kind == "B")
            {
                // A boolean parameter shows as Có or Không and is saved as 1 or 0.
                var pn = p.Name; o.Add(new PropRow { Group = "Family (Lorlefen)", Name = n, Value = v != 0 ? "Có" : "Không", Edit = PropEdit.Choice, Choices = new() { "Có", "Không" }, Set = s => SetParam(ed, ins, pn, s == "Có" ? 1 : 0) });
            }
            else { var pn = p.Name; o.Add(new PropRow { Group = "Family (Lorlefen)", Name = n, Value = F(v), Edit = PropEdit.Text, Set = s => PropModel.Num(s, out var nv) ? SetParam(ed, ins, pn, nv) : "Cần số" }); }
        }
        // Evaluation errors are shown as a row of their own.
        if (!r.Ok) o.Add(new PropRow { Group = "Family (Lorlefen)", Name = "Lỗi", Value = string.Join("; ", r.Errors) });
    }
}
