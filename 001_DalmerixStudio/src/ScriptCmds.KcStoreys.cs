using TorvoLia;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>Quản lý tầng bằng dòng lệnh (-TANG; DNTANG khi không có giao diện, arch = tầng kiến trúc):
    /// THEM tên + cao độ m (tên đã có = sửa cao độ), VUNG tên + hai góc + gốc (Enter = góc dưới trái),
    /// CHEP tầng nguồn → tầng đích (có / không chép cấu kiện kết cấu), XOA tên; Enter = lưu như hộp TANG.</summary>
    static IEnumerable<Ask> KcStoreysLine(ScriptCtx c, bool arch)
    {
        var prj = KcCad.Open(c.Ed);
        var before = Storeys.Get(prj);
        var list = before.Select(t => t.Clone()).ToList();
        bool changed = false;
        Storey Named(string s) => list.FirstOrDefault(t => string.Equals(t.Name, (s ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        while (true)
        {
            yield return c.Key("TẦNG (" + string.Join(", ", list.OrderBy(t => t.Elev).Select(t => t.Name)) + ") [THEM / VUNG / CHEP / XOA] (Enter = lưu)", "THEM VUNG CHEP XOA");
            if (c.R.None || c.R.Key == null) break;
            var k = c.R.Key.ToUpperInvariant();
            yield return c.Text(k == "CHEP" ? "tầng nguồn" : "tên tầng", null, true);
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) continue;
            var name = c.R.Text.Trim();
            var t = Named(name);
            if (k == "THEM")
            {
                yield return c.Number("cao độ sàn " + name + " (m)", t?.Elev ?? (list.Count > 0 ? list.Max(q => q.Elev) + 3.3 : 0));
                if (c.R.None) continue;
                if (t == null) list.Add(t = new Storey { Name = name, Arch = arch });
                t.Elev = c.R.Num;
                changed = true;
                continue;
            }
            if (t == null) { c.Note("Không có tầng " + name + "."); continue; }
            if (k == "XOA") { list.Remove(t); changed = true; continue; }
            if (k == "VUNG") { foreach (var a in KcStoreyRegion(c, t, () => changed = true)) yield return a; continue; }
            // CHEP: nguồn cần có vùng mặt bằng; đích chưa có vùng thì đặt bên phải các tầng.
            if (!t.HasRegion) { c.Note("Tầng " + t.Name + " chưa có vùng mặt bằng (VUNG)."); continue; }
            yield return c.Text("tầng đích", null, true);
            var dst = c.R.None ? null : Named(c.R.Text);
            if (dst == null || dst == t) { c.Note("Tầng đích phải là một tầng khác đã có."); continue; }
            yield return c.Key("chép cả cấu kiện kết cấu [CO / KHONG]", "CO KHONG", "KHONG");
            int n = KcCad.CopyStorey(c.Ed, prj, list, t, dst, c.R.Is("CO"));
            changed = true;
            c.Note("Đã chép " + n + " đối tượng từ " + t.Name + " sang " + dst.Name + ".");
        }
        if (!changed) { c.Note("Không thay đổi tầng."); yield break; }
        if (KtDatum.AutoPlans)
        {
            // Như hộp TANG: tầng mới chưa có vùng nhận mặt bằng tự động.
            bool none = !before.Any(b => b.HasRegion);
            var names = list.Where(t => !t.HasRegion && (none || !before.Any(b => string.Equals(b.Name, t.Name, StringComparison.OrdinalIgnoreCase))))
                .Select(t => t.Name).ToList();
            if (names.Count > 0) KtDatum.AssignPlans(list, names, KtDatum.Content(c.Ed), arch || KtDatum.ArchWorkspace());
        }
        Storeys.Set(prj, list);
        KcCad.Save(c.Ed, prj);
        string result;
        try { result = "Đã lưu " + list.Count + " tầng; cập nhật khung mặt bằng, " + KcCad.StoreyRefresh(c.Ed, prj) + " cột đi qua tầng trên."; }
        catch (Exception e) { result = "Không cập nhật được khung tầng: " + e.Message; }
        try { var extra = KtDatum.AfterStoreys(c.Ed, prj, before); if (extra.Length > 0) result += " " + extra; }
        catch (Exception e) { result += " Lưới trục / mặt cắt: " + e.Message; }
        c.Note(result);
    }

    /// <summary>Vùng mặt bằng của tầng t: hai góc rồi điểm gốc đối chiếu (Enter = góc dưới trái); done khi xong.</summary>
    static IEnumerable<Ask> KcStoreyRegion(ScriptCtx c, Storey t, Action done)
    {
        yield return c.Point("góc thứ nhất vùng mặt bằng " + t.Name);
        if (c.R.None) yield break;
        var p1 = c.R.P;
        var ask = c.Point("góc đối diện", p1);
        ask.Rubber = (x, y) => RectSegs(new[] { p1, new CSMath.XY(x, p1.Y), new CSMath.XY(x, y), new CSMath.XY(p1.X, y) });
        yield return ask;
        if (c.R.None) yield break;
        var p2 = c.R.P;
        // The two corners are normalised so X0 is at most X1 and Y0 at most Y1, whichever way the
        // box was dragged.
        t.X0 = Math.Min(p1.X, p2.X); t.X1 = Math.Max(p1.X, p2.X);
        t.Y0 = Math.Min(p1.Y, p2.Y); t.Y1 = Math.Max(p1.Y, p2.Y);
        t.HasRegion = true;
        yield return c.Point("điểm gốc để đối chiếu giữa các tầng (giao trục 1-A) (Enter = góc dưới trái)");
        if (!c.R.None) { t.Ox = c.R.X; t.Oy = c.R.Y; }
        else { t.Ox = t.X0; t.Oy = t.Y0; }
        done();
    }
}
