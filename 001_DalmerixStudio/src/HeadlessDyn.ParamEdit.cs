/*
 * Runs a headless check of dynamic-block parameter editing on one drawing and writes a log, a
 * saved DWG and two sidecar files. It picks inserts, builds new parameter values for each, and
 * applies them through the app's CadEditor. It then checks the values, geometry and attribute
 * placement, undoes every step, redoes them, and confirms each state. Finally it saves the
 * document, reads the DWG back by handle and checks it again. A shared failure counter, fed
 * through a local reporting delegate, decides the exit code.
 */
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Kiểm động block hai đường: SỬA tham số qua đúng editor của app (trả về đúng giá trị, hình đúng,
/// thuộc tính đi theo định nghĩa, undo/redo sạch), rồi ghi DWG → đọc lại đúng.
/// Mặc định chỉ lấy insert trong bản vẽ chính; chạy tổng = export DYNEDIT_ALL=1.</summary>
public static partial class HeadlessDyn
{
    /// <summary>
    /// Returns 0 when no check failed and 1 otherwise; creates dir if it is absent and writes
    /// stem_dyn.dwg, stem_dyn.list and stem_dyn.expect into it.
    /// </summary>
    public static int EditRun(string input, string dir, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        string stem = Path.GetFileNameWithoutExtension(input);
        CadDocument doc = DalmerixCad.Open(input);
        var scene = CadScene.From(doc, stem);
        var editor = new CadEditor(doc, scene);
        int bad = 0;
        // Failures are always logged with "LOI" and counted in bad; passing checks are logged only
        // when their text starts with "*", which is then stripped, so the summary lines show while
        // passing per-insert lines stay quiet.
        Action<string, bool> say = (what, ok) =>
        {
            if (!ok || what.StartsWith("*")) log.AppendLine((ok ? "ok   " : "LOI  ") + what.TrimStart('*'));
            if (!ok) bad++;
        };

        // With DYNEDIT_ALL=1, inserts come from all named blocks plus *Model and *Paper layouts,
        // skipping other "*"-named anonymous blocks; otherwise only doc.Entities is scanned.
        var inserts = Environment.GetEnvironmentVariable("DYNEDIT_ALL") == "1"
            ? doc.BlockRecords.Where(b => !b.Name.StartsWith("*") || b.Name.StartsWith("*Model", StringComparison.OrdinalIgnoreCase) || b.Name.StartsWith("*Paper", StringComparison.OrdinalIgnoreCase))
                .SelectMany(b => b.Entities.OfType<Insert>()).ToList()
            : doc.Entities.OfType<Insert>().ToList();
        // Keeps inserts whose definition resolves, is supported and is not the insert's current
        // block, then takes at most three per definition, so ten inserts of one definition yield
        // three picks.
        var picks = inserts.Select(i => (i, d: DynDef.Of(DynBlock.Definition(i))))
            .Where(x => x.d != null && x.d.Unsupported == null && !ReferenceEquals(x.d.Block, x.i.Block))
            .GroupBy(x => x.d).SelectMany(g => g.Take(3)).Select(x => x.i).ToList();
        // Snapshots each pick's block reference and values so the undo pass can compare against
        // them.
        var before = picks.Select(i => (blk: i.Block, v: DynBlock.Values(i))).ToList();

        // attribute offsets before editing
        var attBefore = picks.Select(AttOffsets).ToList();

        // build desired values
        var want = new List<DynValues>();
        // k is the pick index; its parity and remainder mod 3 choose which edits each insert gets,
        // and the n counters feed the summary line.
        int k = 0, nLin = 0, nFlp = 0, nVis = 0, nPt = 0, nRot = 0;
        foreach (var i in picks)
        {
            var v = DynBlock.Values(i).Clone();
            foreach (var p in DynBlock.Props(i))
                switch (p.Kind)
                {
                    case DynBlock.PropKind.Linear:
                        // Step size is the larger of three increments (0 when Inc is not positive)
                        // and 30 / p.K, and its sign alternates by pick; for example Inc=2 and K=1
                        // give 30 for even k and -30 for odd k.
                        double delta = Math.Max(p.Inc > 0 ? p.Inc * 3 : 0, 30 / p.K) * (k % 2 == 0 ? 1 : -1);
                        double nv = p.Snap(p.Value + delta);
                        // If snapping cancels the step or lands at zero or below, the opposite
                        // direction is tried.
                        if (Math.Abs(nv - p.Value) < 1e-9 || nv <= 1e-9) nv = p.Snap(p.Value - delta);
                        // If both directions fail, the value stays put and the check at the next
                        // line records no edit.
                        if (nv <= 1e-9) nv = p.Value;
                        if (Math.Abs(nv - p.Value) > 1e-9) { v.Lin[p.Id] = nv; nLin++; }
                        break;
                    case DynBlock.PropKind.Flip:
                        // Only odd picks toggle flips, so even picks also exercise inserts that
                        // keep their flip state.
                        if (k % 2 == 1) { v.Flip[p.Id] = !p.Flipped; nFlp++; }
                        break;
                    case DynBlock.PropKind.Visibility:
                        // Every third pick advances to the next visibility state, wrapping from
                        // the last state back to the first.
                        if (k % 3 == 2 && p.States.Count > 1)
                        { v.Vis[p.Id] = p.States[(p.States.IndexOf(p.State) + 1) % p.States.Count]; nVis++; }
                        break;
                    case DynBlock.PropKind.Point:
                        // Point parameters always move, by (+3.5, +1.25) on even picks and (-2.25,
                        // +1.25) on odd ones.
                        v.Pt[p.Id] = new XY(p.Pt.X + (k % 2 == 0 ? 3.5 : -2.25), p.Pt.Y + 1.25); nPt++;
                        break;
                    case DynBlock.PropKind.Angle:
                        // Adds 0.6 or 2.2 radians and wraps modulo 2π before snapping; a result
                        // equal to the current angle records no edit.
                        double nr = p.Snap((p.Value + (k % 2 == 0 ? 0.6 : 2.2)) % (2 * Math.PI));
                        if (Math.Abs(nr - p.Value) > 1e-9) { v.Rot[p.Id] = nr; nRot++; }
                        break;
                }
            // Each Apply goes through the editor with its own undo label, which the later undo and
            // redo loops depend on; a non-null return is the error text.
            string serr = DynBlock.Apply(editor, i, v, "Sửa tham số block động");
            say("đặt tham số " + i.Handle.ToString("X") + " " + DynBlock.Definition(i).Name + (serr != null ? ": " + serr : ""), serr == null);
            want.Add(v);
            k++;
        }
        log.AppendLine("Đổi tham số " + picks.Count + " insert (" + picks.Select(i => DynBlock.Definition(i).Name).Distinct().Count() + " định nghĩa): "
            + nLin + " Linear, " + nFlp + " Flip, " + nVis + " Visibility, " + nPt + " Point, " + nRot + " Rotation");

        // read back through the same Values API + compare to what was written
        int geoMis = 0;
        int mismatch = 0;
        for (int i = 0; i < picks.Count; i++)
        {
            // The expected values are compared with a fresh read through the same Values API; on
            // mismatch only Linear and Point entries that differ by more than 1e-7 are listed,
            // with "-" when a key is missing.
            if (!SameVals(want[i], DynBlock.Values(picks[i]), DynDef.Of(DynBlock.Definition(picks[i]))))
            {
                mismatch++;
                var got = DynBlock.Values(picks[i]);
                say("giá trị đọc lại " + picks[i].Handle.ToString("X") + ": " + string.Join(" ",
                    want[i].Lin.Where(kv => !got.Lin.TryGetValue(kv.Key, out var g) || Math.Abs(g - kv.Value) > 1e-7).Select(kv => "L" + kv.Key + " " + F(kv.Value) + "→" + (got.Lin.TryGetValue(kv.Key, out var g2) ? F(g2) : "-"))
                    .Concat(want[i].Pt.Where(kv => !got.Pt.TryGetValue(kv.Key, out var g) || Math.Abs(g.X - kv.Value.X) > 1e-7 || Math.Abs(g.Y - kv.Value.Y) > 1e-7).Select(kv => "P" + kv.Key + " " + P(kv.Value) + "→" + (got.Pt.TryGetValue(kv.Key, out var g2) ? P(g2) : "-")))), false);
            }
            string geoBad = GeomCheck(picks[i]);
            if (geoBad != null) { geoMis++; say("hình " + picks[i].Handle.ToString("X") + ": " + geoBad, false); }
            string attBad = AttCheck(picks[i]);
            if (attBad != null) { geoMis++; say("thuộc tính " + picks[i].Handle.ToString("X") + ": " + attBad, false); }
            // attributes must follow the definition: offsets unchanged
            var now = AttOffsets(picks[i]);
            // Attributes present both before and after must keep their offsets within Tol;
            // attributes that appeared or vanished are not compared here.
            foreach (var kv in attBefore[i])
                if (now.TryGetValue(kv.Key, out var n) && (Math.Abs(n.X - kv.Value.X) > Tol || Math.Abs(n.Y - kv.Value.Y) > Tol))
                { geoMis++; say("thuộc tính " + picks[i].Handle.ToString("X") + " '" + kv.Key + "' không đi theo định nghĩa: lệch " + P(kv.Value) + " → " + P(n), false); }
        }
        // geoMis counts every geometry and attribute failure, so one insert can add more than one.
        say("*sau khi đặt: giá trị đọc lại đúng " + (picks.Count - mismatch) + "/" + picks.Count + ", hình *U = hình tính " + (picks.Count - geoMis) + "/" + picks.Count, mismatch == 0 && geoMis == 0);

        // undo all → blocks restored (reference identity)
        int undos = 0; while (editor.CanUndo) { editor.Undo(); undos++; }
        // Counts picks that did not return to their original block reference or original values
        // after all undos.
        int restored = Enumerable.Range(0, picks.Count).Count(i => !ReferenceEquals(picks[i].Block, before[i].blk) || !SameVals(before[i].v, DynBlock.Values(picks[i]), DynDef.Of(DynBlock.Definition(picks[i]))));
        say("*hoàn tác " + undos + " bước: block + giá trị trả về như cũ " + (picks.Count - restored) + "/" + picks.Count, restored == 0);
        // redo all → desired back
        while (editor.CanRedo) editor.Redo();
        // After redoing everything, each pick must match the values and pass the geometry check
        // again.
        int redone = Enumerable.Range(0, picks.Count).Count(i => !SameVals(want[i], DynBlock.Values(picks[i]), DynDef.Of(DynBlock.Definition(picks[i]))) || GeomCheck(picks[i]) != null);
        say("*làm lại: giá trị + hình đúng " + (picks.Count - redone) + "/" + picks.Count, redone == 0);

        // save desired state; re-read
        string stem2 = Path.Combine(dir, stem + "_dyn.dwg");
        DalmerixCad.Save(doc, stem2);
        // Reads the saved file into a separate document, so the checks below see only what the DWG
        // carried.
        var reread = ACadSharp.IO.DwgReader.Read(stem2, new ACadSharp.IO.DwgReaderConfiguration(), null);
        int reMis = 0;
        var expect = new StringBuilder(); var list = new StringBuilder();
        for (int i = 0; i < picks.Count; i++)
        {
            var ri = reread.GetCadObject(picks[i].Handle) as Insert;
            // Handles must survive the save; a missing insert, values that differ (a null read
            // compares as empty values) or failed geometry counts as a reread failure, with the
            // definition still taken from the in-memory insert.
            string geo = ri == null ? "mất insert" : (!SameVals(want[i], DynBlock.Values(ri) ?? new DynValues(), DynDef.Of(DynBlock.Definition(picks[i]))) ? "giá trị" : GeomCheck(ri));
            if (geo != null) { reMis++; say("đọc lại DWG " + picks[i].Handle.ToString("X") + ": " + geo, false); }
            list.AppendLine(picks[i].Handle.ToString("X"));
            expect.AppendLine(picks[i].Handle.ToString("X") + " | " + Expect(picks[i]));
        }
        say("*ghi DWG + đọc lại: giá trị + hình đúng " + (picks.Count - reMis) + "/" + picks.Count + " → " + Path.GetFileName(stem2), reMis == 0);
        File.WriteAllText(Path.Combine(dir, stem + "_dyn.list"), list.ToString());
        // The expect file is written as UTF-8 without a byte-order mark; each line is the hex
        // handle, " | " and Expect's text.
        File.WriteAllText(Path.Combine(dir, stem + "_dyn.expect"), expect.ToString(), new UTF8Encoding(false));
        log.AppendLine(bad == 0 ? "ĐẠT" : "LỖI " + bad);
        return bad == 0 ? 0 : 1;
    }

    /// <summary>
    /// ModelerGeometry with ACIS data takes the absolute area of its outline; any other entity sums
    /// the areas of its loops and returns the absolute total.
    /// </summary>
    static double WallArea(Entity w)
    {
        double s = 0;
        if (w is ModelerGeometry mg && mg.AcisData != null)
            return Math.Abs(AcisOutline.From(mg.AcisData, mg.IsBinaryAcisData).Area);
        foreach (var b in KtEdit.Loops(w)) s += KtWalls.Area(b);
        return Math.Abs(s);
    }

    /// <summary>
    /// With no source entity this falls back to the given wall's own area; otherwise it sums
    /// WallArea over every entity the freshly built model links to src under "KT_HOSTW".
    /// </summary>
    static double VisibleArea(CadDocument doc, Entity? src, Entity wallIfUnlinked) =>
        src == null ? WallArea(wallIfUnlinked) : KtModel.Build(doc).RefsTo(src, "KT_HOSTW").Sum(WallArea);
}
