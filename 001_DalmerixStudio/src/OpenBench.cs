/*
 * Benchmarks and cross-checks opening a large DWG file outside the UI. Run takes the output folder
 * from a[1], the drawing path from a[2] and an optional run count from a[3], and the
 * OPENBENCH_ONLY environment variable picks the mode. The modes dc, refs, rdump, boxprof, win,
 * vport and marks each return early. Every other value, including none, goes through one timed
 * loop: read the document, build the scene, then build the index and write a PNG, stopping after
 * whichever step the mode measures. DumpDoc gives each object one text line so a serial read can
 * be diffed against a parallel one. SceneDiff compares two built scenes with Same and returns a
 * description of the first difference, or null when they match.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using ACadSharp.IO;
using ACadSharp;

namespace Dalmerix.Studio;

/// <summary>Đo hai pha mở DWG lớn ngoài UI: đọc tệp (ACadSharp) rồi dựng cảnh. OPENBENCH_ONLY chọn
/// một phép đo riêng; tham số thứ tư là số lượt đo.</summary>
internal static class OpenBench
{
    /// <summary>Ghi nội dung mọi đối tượng của tài liệu (theo handle) ra văn bản, để so từng dòng
    /// bản đọc một luồng với bản đọc song song.</summary>
    private static void DumpDoc(CadDocument doc, System.IO.TextWriter tw)
    {
        // The builder holds one object's line at a time. It is written and cleared after each
        // object, so memory stays flat on large drawings.
        var sb = new StringBuilder();
        // Reaches the document's private `_cadObjects` dictionary through reflection. The `!`
        // operators mean that if the field is absent, the dump fails with a NullReferenceException
        // rather than writing an empty dump.
        var all = typeof(CadDocument).GetField("_cadObjects", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(doc)!;
        // Sorting by handle makes the line order independent of the order in which objects were
        // added. Without it, the serial and parallel dumps would not line up line for line.
        var objs = ((System.Collections.IDictionary)all).Values.Cast<object>().OfType<CadObject>()
            .OrderBy(o => o.Handle).ToList();
        // Invariant culture keeps the text the same under any system locale.
        var CI = System.Globalization.CultureInfo.InvariantCulture;
        // The "R" round-trip format prints every bit of a double, so even a last-digit difference
        // between two reads shows up. XYZ and XY points are printed component by component with
        // the same format.
        Func<object?, string> fmt = v =>
        {
            if (v == null) return "null";
            if (v is double d) return d.ToString("R", CI);
            if (v is CSMath.XYZ p) return p.X.ToString("R", CI) + "," + p.Y.ToString("R", CI)
                                          + "," + p.Z.ToString("R", CI);
            if (v is CSMath.XY q) return q.X.ToString("R", CI) + "," + q.Y.ToString("R", CI);
            if (v is IFormattable f) return f.ToString(null, CI);
            return v.ToString()!;
        };
        // Chỉ ghi thuộc tính giá trị đơn; thuộc tính tập hợp chỉ ghi số phần tử.
        var props = new Dictionary<Type, PropertyInfo[]>();
        foreach (var o in objs)
        {
            // Each line starts with the hex handle, the runtime type name and the owner's hex
            // handle, or "-" when there is no owner.
            sb.Append(o.Handle.ToString("X")).Append(' ').Append(o.GetType().Name).Append(" owner=")
              .Append(o.Owner?.Handle.ToString("X") ?? "-");
            if (o is ACadSharp.Entities.Entity en)
                sb.Append(" layer=").Append(en.Layer?.Name).Append(" lt=").Append(en.LineType?.Name)
                  .Append(" color=").Append(en.Color.ToString());
            // The property list is cached per runtime type. It keeps public, readable, non-indexed
            // properties and sorts them by name, so every line of a given type lists its fields in
            // the same order.
            if (!props.TryGetValue(o.GetType(), out var pis))
                props[o.GetType()] = pis = o.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Where(pr => pr.GetIndexParameters().Length == 0 && pr.CanRead).OrderBy(pr => pr.Name).ToArray();
            foreach (var pi in pis)
            {
                var pt = pi.PropertyType;
                // Only primitives, enums, strings, decimal and the two point types count as
                // scalars and are printed by value. Other reference-typed properties are skipped
                // unless they are collections.
                var scalar = pt.IsPrimitive || pt.IsEnum || pt == typeof(string)
                    || pt == typeof(CSMath.XYZ) || pt == typeof(CSMath.XY) || pt == typeof(decimal);
                // For collections only the element count is printed, as "#n". If the value is not
                // an ICollection at run time, -1 is printed instead.
                var coll = !scalar && typeof(System.Collections.ICollection).IsAssignableFrom(pt);
                if (!scalar && !coll) continue;
                // A throwing getter is recorded as "!" plus the exception type name, so one bad
                // property neither stops the dump nor hides the difference.
                object? v; try { v = pi.GetValue(o); } catch (Exception ex) { v = "!" + ex.GetType().Name; }
                sb.Append(' ').Append(pi.Name).Append('=');
                if (coll) sb.Append('#').Append((v as System.Collections.ICollection)?.Count ?? -1);
                else sb.Append(fmt(v));
            }
            // Each extended-data entry is written as its key name followed by code:value pairs
            // joined with "|". Raw values go through the same formatter.
            foreach (var kv in o.ExtendedData)
                sb.Append(" xd:").Append(kv.Key.Name).Append('=')
                  .Append(string.Join("|", kv.Value.Records.Select(r => r.Code + ":" + fmt(r.RawValue))));
            // Cả dải byte nguyên của đối tượng cũng vào dấu vân tay, để hai bản đọc khác nhau ở byte
            // không thể cho cùng một kết quả.
            if (o.DalmerixRawDwg is { } raw) sb.Append(" raw=").Append(raw.Length).Append(':')
                .Append(Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(raw)));
            // The line ends with a newline character rather than the platform line ending, so the
            // file content does not depend on the OS.
            sb.Append('\n');
            tw.Write(sb); sb.Clear();
        }
        // After the object lines, each block record lists its entity handles in the block's own
        // order. An ordering change inside a block therefore shows as a difference even when all
        // objects match.
        foreach (var br in doc.BlockRecords.OrderBy(b => b.Handle))
            tw.Write("B " + br.Name + ": "
                     + string.Join(",", br.Entities.Select(e => e.Handle.ToString("X"))) + "\n");
        tw.Write("orphans " + doc.DalmerixRawOrphans.Count + "\n");
    }

    /// <summary>
    /// Returns null when the scenes match, otherwise a short text naming the first mismatch. The
    /// checks run in this order: item count, per-item fields, snap points, Read statistics,
    /// extents, then counters.
    /// </summary>
    private static string? SceneDiff(CadScene a, CadScene b)
    {
        var A = a.Scene.Items; var B = b.Scene.Items;
        if (A.Count != B.Count)
        {
            // When the counts differ, items are grouped by owner. Up to 8 owners from A whose
            // count differs in B are listed. Example: an owner with 3 items in A and 2 in B prints
            // "… 3/2", and one missing from B prints "3/0". Owners that appear only in B are not
            // listed.
            var ga = A.GroupBy(p => p.Owner ?? "null").ToDictionary(g => g.Key, g => g.Count());
            var gb = B.GroupBy(p => p.Owner ?? "null").ToDictionary(g => g.Key, g => g.Count());
            return "số nét " + A.Count + " / " + B.Count + ": " + string.Join("; ",
                ga.Where(kv => !gb.TryGetValue(kv.Key, out var y) || y != kv.Value)
                  .Take(8).Select(kv => (kv.Key as ACadSharp.Entities.Entity)?.ObjectName + " "
                      + (kv.Key as ACadSharp.CadObject)?.Handle.ToString("X") + " "
                      + ((kv.Key as ACadSharp.Entities.Insert)?.Block?.Name
                         ?? (kv.Key as ACadSharp.Entities.Entity)?.Layer?.Name) + " "
                      + kv.Value + "/" + (gb.TryGetValue(kv.Key, out int z) ? z : 0)));
        }
        // Every public instance field of Prim except Stamp is compared for each pair of items at
        // the same index. Both scenes must therefore emit items in the same order.
        var fs = typeof(Prim).GetFields(BindingFlags.Instance | BindingFlags.Public)
            .Where(f => f.Name != "Stamp").ToArray();
        for (int i = 0; i < A.Count; i++) foreach (var f in fs)
        {
            var va = f.GetValue(A[i]); var vb = f.GetValue(B[i]);
            // Lay holds indices into each scene's own LayerNames table, so the indices are mapped
            // to names and joined with ">" before comparing. A field that is not an int[] compares
            // as an empty string.
            if (f.Name == "Lay")
            {
                // Tên lớp phải giống nhau, không chỉ chỉ số: mỗi cảnh có bảng tên lớp riêng.
                string na = va is int[] ka ? string.Join(">", ka.Select(k => a.LayerNames[k])) : "";
                string nb = vb is int[] kb ? string.Join(">", kb.Select(k => b.LayerNames[k])) : "";
                if (na != nb) return "nét " + i + " lớp " + na + " / " + nb;
            }
            else if (!Same(va, vb)) return "nét " + i + " (" + A[i].Owner?.GetType().Name + " "
                + (A[i].Owner as ACadSharp.CadObject)?.Handle.ToString("X") + ") trường " + f.Name
                + ": " + va + " / " + vb;
        }
        // Snap points must match in count and order. X and Y use Same's double tolerance, while K
        // must match exactly.
        var (xa, xb) = (a.Scene.AllSnaps(), b.Scene.AllSnaps());
        if (xa.Count != xb.Count) return "số điểm bắt " + xa.Count + " / " + xb.Count;
        for (int i = 0; i < xa.Count; i++)
            if (!Same(xa[i].X, xb[i].X) || !Same(xa[i].Y, xb[i].Y) || xa[i].K != xb[i].K)
                return "điểm bắt " + i;
        // Thống kê đọc cũng phải trùng, không thì bản song song có thể sai mà các nét vẫn cho trùng.
        if (string.Join(",", a.Read.Select(kv => kv.Key + kv.Value)) != string.Join(",", b.Read.Select(kv => kv.Key + kv.Value)))
            return "thống kê Read: " + string.Join(", ", a.Read.Keys.Union(b.Read.Keys)
                .Where(k => (a.Read.TryGetValue(k, out int x) ? x : 0) != (b.Read.TryGetValue(k, out int y) ? y : 0))
                .Take(6).Select(k => k + " " + (a.Read.TryGetValue(k, out int x) ? x : 0) + "/"
                    + (b.Read.TryGetValue(k, out int y) ? y : 0)));
        if (!Same(a.Scene.X0, b.Scene.X0) || !Same(a.Scene.Y1, b.Scene.Y1)) return "phạm vi";
        // Integer counters and flags are compared exactly, after everything else has matched.
        if (a.RegionCount != b.RegionCount || a.Xrefs != b.Xrefs || a.Hidden != b.Hidden
            || a.BuildErrors != b.BuildErrors || a.DimRebuilt != b.DimRebuilt) return "thống kê số";
        return null;
    }

    /// <summary>So theo nội dung: Prim là lớp nên Equals là so tham chiếu, không dùng được. Mảng và
    /// danh sách so từng phần tử (số thực dấu phẩy động cho sai lệch epsilon).</summary>
    private static bool Same(object? x, object? y)
    {
        // Two nulls are equal. A null against a non-null value is unequal.
        if (x == null || y == null) return x == null && y == null;
        // Arrays are compared by length and then element by element with the same rules,
        // recursively.
        if (x is Array xa && y is Array ya)
        {
            if (xa.Length != ya.Length) return false;
            for (int i = 0; i < xa.Length; i++) if (!Same(xa.GetValue(i), ya.GetValue(i))) return false;
            return true;
        }
        // Lists other than strings are compared element by element in index order.
        if (x is System.Collections.IList xl && y is System.Collections.IList yl && x is not string)
        {
            if (xl.Count != yl.Count) return false;
            for (int i = 0; i < xl.Count; i++) if (!Same(xl[i], yl[i])) return false;
            return true;
        }
        // Class instances from outside the System namespace are compared through all their public
        // instance fields, recursively. Properties and private fields are not looked at.
        if (x.GetType().IsClass && x is not string && x.GetType().Namespace != "System")
        {
            if (ReferenceEquals(x, y)) return true;
            if (x.GetType() != y.GetType()) return false;
            // Typeface và đối tượng CAD chỉ so tham chiếu; so theo giá trị sẽ đệ quy sâu vào trong.
            if (x is SkiaSharp.SKTypeface || x is ACadSharp.CadObject) return x == y;
            foreach (var f in x.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (!Same(f.GetValue(x), f.GetValue(y))) return false;
            return true;
        }
        // Doubles match when the difference is at most 1e-9 times the larger magnitude, with a
        // floor of 1. Example: 1000 and 1000.0000005 differ by 5e-7, under the bound 1e-6, so they
        // match. For values below 1 the bound is an absolute 1e-9. Float and struct values fall
        // through to Equals with no tolerance.
        if (x is double dx && y is double dy)
            return dx == dy || Math.Abs(dx - dy) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(dx), Math.Abs(dy)));
        return x.Equals(y);
    }

    public static int Run(string[] a)
    {
        // With fewer than four arguments, or a fourth that is not an integer, the run count is 2.
        // The dc mode reads a[3] as a name filter instead.
        string outDir = a[1]; string path = a[2];
        int runs = a.Length > 3 && int.TryParse(a[3], out int nRuns) ? nRuns : 2;
        Directory.CreateDirectory(outDir);
        // Ghi một lần ở cuối.
        var sb = new StringBuilder();
        // OPENBENCH_ONLY chọn một phép đo riêng.
        string? only = Environment.GetEnvironmentVariable("OPENBENCH_ONLY");
        // Lists every type in the scene's assembly whose name contains a[3], or the default
        // string, together with its public fields and its declared non-public instance methods.
        if (only == "dc")
        {
            // In các lớp có tên chứa chuỗi cho trước cùng trường và phương thức của chúng.
            foreach (var t in typeof(CadScene).Assembly.GetTypes()
                .Where(t => t.Name.Contains(a.Length > 3 ? a[3] : "DisplayClass164_0")))
                Console.WriteLine(t.FullName + ": "
                    + string.Join(", ", t.GetFields().Select(f => f.FieldType.Name + " " + f.Name))
                    + " | " + string.Join(", ", t.GetMethods(BindingFlags.Instance
                        | BindingFlags.DeclaredOnly | BindingFlags.NonPublic).Select(m => m.Name)));
            return 0;
        }
        // The document gets layers A, B and C and line type DASHX. Of the 300 lines, indices 0–199
        // go on A and 200–299 on B, and every third line (100 lines) uses DASHX. Each snap line
        // records the reference count per layer and line type name and a layer histogram of the
        // lines still in a document.
        if (only == "refs")
        {
            // Đếm tham chiếu của bảng lớp và bảng kiểu đường qua các lần gán, đổi tên, xóa và chép nét.
            var doc = DalmerixCad.NewDocument();
            var ls0 = doc.Layers;
            var sb2 = new StringBuilder();
            var A0 = new ACadSharp.Tables.Layer("A"); var B0 = new ACadSharp.Tables.Layer("B"); var C0 = new ACadSharp.Tables.Layer("C");
            ls0.Add(A0); ls0.Add(B0); ls0.Add(C0);
            var dash = new ACadSharp.Tables.LineType("DASHX"); doc.LineTypes.Add(dash);
            var lines = new List<ACadSharp.Entities.Line>();
            for (int i = 0; i < 300; i++)
            {
                var l = new ACadSharp.Entities.Line { StartPoint = new CSMath.XYZ(i, 0, 0), EndPoint = new CSMath.XYZ(i, 1, 0) };
                doc.Entities.Add(l);
                l.Layer = i < 200 ? A0 : B0;
                if (i % 3 == 0) l.LineType = dash;
                lines.Add(l);
            }
            // Counts are queried for both "B" and "BB", so the rename step shows whether
            // references follow the new name.
            Action<string> snap = tag => sb2.AppendLine(tag + ": A " + ls0.GetReferences("A").Count()
                + ", B " + ls0.GetReferences("B").Count() + ", C " + ls0.GetReferences("C").Count()
                + ", 0 " + ls0.GetReferences("0").Count()
                + ", BB " + ls0.GetReferences("BB").Count()
                + "; DASHX " + doc.LineTypes.GetReferences("DASHX").Count()
                + "; lớp đường: " + string.Join(",", lines.Where(l => l.Document != null)
                    .GroupBy(l => l.Layer.Name).OrderBy(g => g.Key).Select(g => g.Key + "=" + g.Count())));
            snap("đầu");
            for (int i = 0; i < 50; i++) lines[i].Layer = C0;
            snap("50 A→C");
            // Reassigning the same layer checks that references are not counted twice.
            for (int i = 0; i < 50; i++) lines[i].Layer = C0; // gán lại lớp đã có
            snap("gán lại C");
            B0.Name = "BB";
            snap("đổi tên B→BB");
            ls0.Remove("A");
            snap("xóa lớp A");
            // Nét chép vào: đếm tham chiếu phải tăng theo.
            var dup = (ACadSharp.Entities.Line)lines[60].Clone();
            doc.Entities.Add(dup); lines.Add(dup);
            snap("chép một đường lớp 0");
            var dup2 = (ACadSharp.Entities.Line)lines[250].Clone();
            doc.Entities.Add(dup2); lines.Add(dup2);
            snap("chép một đường BB");
            // Removing and then re-adding the same entity should bring the counts back to their
            // earlier values.
            doc.Entities.Remove(lines[251]);
            snap("xóa một đường BB");
            doc.Entities.Add(lines[251]);
            snap("thêm lại");
            doc.LineTypes.Remove("DASHX");
            snap("xóa kiểu đường DASHX");
            ls0.Remove("C");
            snap("xóa lớp C");
            // Every line still in a document is put on B0, which is named BB by this point.
            foreach (var l in lines.Where(q => q.Document != null)) l.Layer = B0;
            snap("tất cả → BB");
            Console.Write(sb2);
            // The same report goes to the console and to refs.txt.
            File.WriteAllText(Path.Combine(outDir, "refs.txt"), sb2.ToString());
            return 0;
        }
        if (only == "rdump")
        {
            // Đọc hai lần, một luồng rồi song song, ghi nội dung đối tượng và thông báo ra hai tệp
            // rồi so từng dòng.
            var dmp = new string[2]; var times = new double[2];
            // Pass 0 reads with ParallelObjects off and pass 1 with it on. Both write a dump in
            // the same format, so the two files can be compared line by line.
            for (int rep = 0; rep < 2; rep++)
            {
                ACadSharp.IO.DalmerixReadOptions.ParallelObjects = rep == 1;
                var notes = new StringBuilder();
                ACadSharp.IO.NotificationEventHandler onF = (o, e) =>
                {
                    // Messages starting with "Dalmerix phase: prefetch" or "Dalmerix phase: object
                    // walk" are kept out of the notes appended to the dump files, so they never
                    // count as a difference. All other notifications are appended after the object
                    // lines.
                    if (e != null && !(e.Message ?? "").StartsWith("Dalmerix phase: prefetch")
                        && !(e.Message ?? "").StartsWith("Dalmerix phase: object walk"))
                        notes.Append("N ").Append(e.NotificationType).Append(' ').Append(e.Message)
                             .Append(e.Exception != null ? " [" + e.Exception.GetType().Name + "]" : "").Append('\n');
                };
                // Collecting before each read keeps garbage left by the previous pass out of the
                // timing.
                GC.Collect();
                var st = Stopwatch.StartNew();
                // Keeping unknown entities, unknown objects and proxy graphics makes both reads
                // load everything, so the dumps cover those objects too.
                var doc = ACadSharp.IO.DwgReader.Read(path, new ACadSharp.IO.DwgReaderConfiguration
                    { KeepUnknownEntities = true, KeepUnknownNonGraphicalObjects = true, IgnoreProxyGraphics = false }, onF);
                times[rep] = st.Elapsed.TotalMilliseconds;
                dmp[rep] = Path.Combine(outDir, rep == 0 ? "rdump_serial.txt" : "rdump_par.txt");
                // The dump files are written as UTF-8 without a byte-order mark. The notes are
                // appended after the object and block lines.
                using (var sw = new StreamWriter(dmp[rep], false, new UTF8Encoding(false)))
                { DumpDoc(doc, sw); sw.Write(notes.ToString()); }
                // Dropping the document before the next pass lets its memory be reclaimed before
                // the second timing.
                doc = null!; GC.Collect();
            }
            // After both passes ParallelObjects is left on, whatever it was before.
            ACadSharp.IO.DalmerixReadOptions.ParallelObjects = true;
            // `dl` is the index of the first differing line, or -1 when the files match. `n`
            // counts the lines compared. When one file ends first, its side shows "(hết)".
            int dl = -1, n = 0; string? l0 = null, l1 = null;
            using (var x = new StreamReader(dmp[0])) using (var y = new StreamReader(dmp[1]))
                for (; ; n++)
                {
                    var u = x.ReadLine(); var v = y.ReadLine();
                    if (u == null && v == null) break;
                    if (u != v) { dl = n; l0 = u ?? "(hết)"; l1 = v ?? "(hết)"; break; }
                }
            string rline = Path.GetFileName(path) + ": một luồng " + times[0].ToString("0")
                + " ms, song song " + times[1].ToString("0") + " ms, " + n + " dòng — "
                + (dl < 0 ? "TRÙNG" : "KHÁC dòng " + dl + ":\n  < " + l0 + "\n  > " + l1);
            Console.WriteLine(rline);
            File.WriteAllText(Path.Combine(outDir, "openbench.txt"), rline + "\n");
            // Exit code 0 means the dumps match and 1 means they differ.
            return dl < 0 ? 0 : 1;
        }
        if (only == "boxprof")
        {
            // Phân bổ thời gian tính khung bao theo loại nét.
            var doc0 = DalmerixCad.Open(path);
            // Per-block results are shared across all QuickBox calls and keyed by reference, so
            // block work done for earlier entities is reused by later ones.
            var perBlk = new Dictionary<ACadSharp.Tables.BlockRecord, double[]>(ReferenceEqualityComparer.Instance);
            var perKind = new Dictionary<string, double[]>();
            var sw2 = new Stopwatch();
            foreach (var e0 in CadScene.DrawOrder(doc0.ModelSpace))
            {
                sw2.Restart();
                double[]? b = null;
                // An exception leaves `b` null, and the entity is then counted under its type name
                // with the "(không biết)" suffix.
                try { b = CadScene.QuickBox(e0, perBlk, 0, null); } catch { }
                string kind = e0.GetType().Name + (b == null ? " (không biết)" : "");
                if (!perKind.TryGetValue(kind, out var cur)) perKind[kind] = cur = new double[2];
                // cur[0] counts entities and cur[1] sums milliseconds for each kind. The report
                // shows the 15 kinds with the largest total time.
                cur[0]++; cur[1] += sw2.Elapsed.TotalMilliseconds;
            }
            foreach (var kv in perKind.OrderByDescending(x => x.Value[1]).Take(15))
                Console.WriteLine("  " + kv.Key + ": " + kv.Value[0] + " cái, " + kv.Value[1].ToString("0") + " ms");
            return 0;
        }
        if (only == "win")
        {
            // Mở theo vùng: dựng trước phần trong khung nhìn đã lưu (pha 1), rồi phần còn lại (pha 2);
            // so từng nét (SceneDiff) với bản dựng một lượt.
            var wdoc = DalmerixCad.Open(path);
            XrefCache.SetHost(wdoc, path);
            var view = OpenView.Saved(wdoc);
            var stW = Stopwatch.StartNew();
            // The full single-pass scene is the reference that the windowed build is diffed
            // against.
            var sFull = CadScene.From(wdoc, "a");
            double msFull = stW.Elapsed.TotalMilliseconds;
            stW.Restart();
            // Khung dựng = khung màn + 5 % mỗi phía.
            var winBox = view == null ? null : OpenView.ForView(view, 1.9491525423728813, 0.05);
            // Builds only what falls inside winBox and returns the remaining work in `pending`.
            // When there is no saved view, winBox is null.
            var sWin = CadScene.FromWindow(wdoc, "b", winBox, out var pending);
            double msWin = stW.Elapsed.TotalMilliseconds;
            int shown = sWin.Scene.Items.Count;
            if (view != null)
            {
                // Số nét chạm khung đã lưu và chạm khung pha 1.
                Func<double[], int> hitOf = w => sFull.Scene.Items.Count(q =>
                    q.Bx1 >= w[0] && q.Bx0 <= w[2] && q.By1 >= w[1] && q.By0 <= w[3]);
                Console.WriteLine("nét chạm khung đã lưu " + hitOf(view) + ", chạm khung pha 1 (tỉ lệ khung vẽ + 5 %) "
                    + hitOf(OpenView.ForView(view, 1.9491525423728813, 0.05))
                    + " / " + sFull.Scene.Items.Count);
            }
            // With OPENBENCH_TOP=1, the build box and the 12 entries returned by TopChunks are
            // also printed.
            if (Environment.GetEnvironmentVariable("OPENBENCH_TOP") == "1")
            {
                Console.WriteLine("khung " + string.Join(",", (winBox ?? Array.Empty<double>()).Select(v => v.ToString("0"))));
                foreach (var chunk in sWin.TopChunks(12)) Console.WriteLine("  " + chunk);
            }
            stW.Restart();
            // Phase 2 completes the windowed scene from `pending`. Only then can SceneDiff be
            // expected to match the full scene.
            sWin.FinishRest(pending);
            double msRest = stW.Elapsed.TotalMilliseconds;
            string? diff = SceneDiff(sFull, sWin);
            // The summary has three shapes: no saved view, `pending` null, or full timings for
            // phase 1 and phase 2.
            string line = Path.GetFileName(path) + ": một lượt " + msFull.ToString("0") + " ms; "
                + (view == null ? "xem hết (không chia)" : pending == null
                    ? "khung đã lưu phủ gần hết (không chia)"
                    : "pha 1 " + msWin.ToString("0") + " ms (khung bao " + pending.BoxMs.ToString("0") + " ms, "
                      + pending.Shown + " / " + pending.Total + " đối tượng, " + shown + " nét), "
                      + "pha 2 " + msRest.ToString("0") + " ms") + ", "
                + sFull.Scene.Items.Count + " nét — " + (diff == null ? "TRÙNG" : "KHÁC: " + diff);
            Console.WriteLine(line);
            File.WriteAllText(Path.Combine(outDir, "openbench.txt"), line + "\n");
            // Exit code 0 means the two-phase scene matches the single-pass one and 1 means it
            // differs.
            return diff == null ? 0 : 1;
        }
        if (only == "vport")
        {
            // Khung nhìn *Active đã lưu: phạm vi vẽ thường nhỏ hơn rất nhiều, và vẽ tràn ra ngoài
            // khung là vẽ thừa mỗi lần pan/zoom.
            var vdoc = DalmerixCad.Open(path);
            var vsc = CadScene.From(vdoc, "v").Scene;
            var active = vdoc.VPorts.FirstOrDefault(v => string.Equals(v.Name, "*Active",
                StringComparison.OrdinalIgnoreCase));
            vsc.VisibleExtents(out double vx0, out double vy0, out double vx1, out double vy1);
            string line = Path.GetFileName(path) + ": phạm vi " + (vx1 - vx0).ToString("0") + " × "
                + (vy1 - vy0).ToString("0");
            if (active != null)
            {
                // The *Active window is ViewHeight tall and ViewHeight × AspectRatio wide, centred
                // on Center. Example: a height of 100 with aspect 2 gives a width of 200.
                double h = active.ViewHeight, w = h * active.AspectRatio;
                double cx = active.Center.X, cy = active.Center.Y;
                double wx0 = Math.Max(vx0, cx - w / 2), wx1 = Math.Min(vx1, cx + w / 2);
                double wy0 = Math.Max(vy0, cy - h / 2), wy1 = Math.Min(vy1, cy + h / 2);
                // The window is clipped to the visible extents before its area is taken. Example:
                // extents of 1000 × 500 with a 200 × 100 window fully inside report 4.0 %. The
                // 1e-9 floor avoids dividing by zero when the extents are empty.
                double covered = Math.Max(0, wx1 - wx0) * Math.Max(0, wy1 - wy0);
                int inwin = 0;
                foreach (var p in vsc.Items)
                {
                    // Bounds fills [x0, y0, x1, y1], and an item counts when its box overlaps the
                    // window on both axes.
                    var b = new double[4]; p.Bounds(b);
                    if (b[2] >= cx - w / 2 && b[0] <= cx + w / 2 && b[3] >= cy - h / 2 && b[1] <= cy + h / 2) inwin++;
                }
                line += "; *Active tâm " + cx.ToString("0") + "," + cy.ToString("0") + " cao "
                    + h.ToString("0") + " tỉ " + active.AspectRatio.ToString("0.00")
                    + " target " + active.Target + " xoay " + active.TwistAngle.ToString("0.###")
                    + " hướng " + active.Direction + " → phủ "
                    + (100.0 * covered / Math.Max(1e-9, (vx1 - vx0) * (vy1 - vy0))).ToString("0.0")
                    + " % phạm vi, " + inwin + " / " + vsc.Items.Count + " nét";
            }
            else line += "; không có *Active";
            // Thêm khung nhìn đã lưu (OpenView.Saved) và EXTMIN/EXTMAX của bản vẽ.
            var sv = OpenView.Saved(vdoc);
            // The saved opening view `sv` is read as [x0, y0, x1, y1], and its coverage of the
            // scene extents is computed the same way as the *Active coverage.
            var emi = vdoc.Header.ModelSpaceExtMin; var ema = vdoc.Header.ModelSpaceExtMax;
            line += "\n    EXTMIN/MAX " + emi.X.ToString("0") + "," + emi.Y.ToString("0") + " / "
                    + ema.X.ToString("0") + "," + ema.Y.ToString("0") + " — khung mở: "
                    + (sv != null ? sv[0].ToString("0") + "," + sv[1].ToString("0") + " – "
                       + sv[2].ToString("0") + "," + sv[3].ToString("0") + " (phủ "
                       + (100.0 * Math.Max(0, Math.Min(vx1, sv[2]) - Math.Max(vx0, sv[0]))
                          * Math.Max(0, Math.Min(vy1, sv[3]) - Math.Max(vy0, sv[1]))
                          / Math.Max(1e-9, (vx1 - vx0) * (vy1 - vy0))).ToString("0.0") + " % phạm vi cảnh)"
                       : "XEM HẾT");
            Console.WriteLine(line);
            File.WriteAllText(Path.Combine(outDir, "openbench.txt"), line + "\n");
            return 0;
        }
        if (only == "marks")
        {
            // Đo pha bằng thông báo của trình đọc tại các cột mốc; mọi thông báo được đếm theo mẫu.
            for (int rep = 0; rep < runs; rep++)
            {
                GC.Collect();
                var swm = Stopwatch.StartNew(); long lastm = 0;
                var marks = new StringBuilder(); var kinds = new Dictionary<string, int>();
                int nAll = 0;
                ACadSharp.IO.NotificationEventHandler onm = (o, e) =>
                {
                    nAll++;                         // mọi thông báo, chỉ cột mốc mới in ra
                    // Runs of digits become "#", so messages that differ only in numbers share one
                    // key. Example: "read 12 of 40" and "read 13 of 40" both count under "read #
                    // of #".
                    var key = System.Text.RegularExpressions.Regex.Replace(e?.Message ?? "", @"\d+", "#");
                    kinds[key] = kinds.TryGetValue(key, out int c0) ? c0 + 1 : 1;
                    var now = swm.ElapsedMilliseconds;
                    // Mốc "Dalmerix phase" luôn in ra, dù cách mốc trước chưa tới 30 ms.
                    if (e != null && (now - lastm >= 30 || (e.Message ?? "").StartsWith("Dalmerix phase")))
                        marks.AppendLine("    " + now + " ms (+" + (now - lastm) + "): " + e.Message);
                    // `lastm` moves on every notification, including unprinted ones. The 30 ms gap
                    // is therefore measured from the previous notification of any kind, not from
                    // the last printed line.
                    lastm = now;
                };
                var doc = ACadSharp.IO.DwgReader.Read(path, new ACadSharp.IO.DwgReaderConfiguration
                    { KeepUnknownEntities = true, KeepUnknownNonGraphicalObjects = true, IgnoreProxyGraphics = false }, onm);
                long tRead = swm.ElapsedMilliseconds;
                // Signed is timed separately, from the end of the read.
                DalmerixCad.Signed(doc);
                long tSigned = swm.ElapsedMilliseconds;
                sb.AppendLine("lượt " + (rep + 1) + ": ACadSharp " + tRead + " ms, Signed "
                    + (tSigned - tRead) + " ms");
                // Milestones and message kinds are added only for the last run. The earlier runs
                // contribute just their timing lines.
                if (rep == runs - 1)
                {
                    sb.Append(marks);
                    sb.AppendLine("    " + nAll + " thông báo:");
                    foreach (var kv in kinds.OrderByDescending(x => x.Value).Take(12))
                        sb.AppendLine("      " + kv.Value + " × " + kv.Key);
                }
            }
            // This mode prints to the console only and writes no openbench.txt.
            Console.Write(sb);
            return 0;
        }
        ACadSharp.CadDocument? d = null;
        CadScene? s = null;
        for (int r = 0; r < runs; r++)
        {
            // A collect, a finalizer wait and a second collect start each run from a settled heap.
            // GetTotalAllocatedBytes(true) then gives an exact allocation baseline.
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            long alloc0 = GC.GetTotalAllocatedBytes(true);
            int g0 = GC.CollectionCount(0), g1 = GC.CollectionCount(1), g2 = GC.CollectionCount(2);

            var sw = Stopwatch.StartNew();
            // The document is reopened on every run only when the mode is unset or "doc". Other
            // modes reuse the document from the first run, so their runs do not repeat the read.
            d = only is null or "doc" || d == null ? DalmerixCad.Open(path) : d;
            // Đặt tệp chủ cho bộ đệm xref.
            XrefCache.SetHost(d, path);
            long tRead = sw.ElapsedMilliseconds;
            long allocRead = GC.GetTotalAllocatedBytes(true) - alloc0;
            // Shifting by 20 gives whole mebibytes. Example: 157,286,400 bytes prints as 150.
            if (only == "doc") { sb.AppendLine("lượt " + (r + 1) + ": đọc " + tRead + " ms, cấp phát " + (allocRead >> 20) + " MB"); continue; }

            // The scene is rebuilt on every run only when the mode is unset, "scene" or "post".
            // The par, zoom, clip and index modes reuse the scene from the first run.
            s = only is null or "scene" or "post" || s == null
                ? CadScene.From(d, Path.GetFileName(path)) : s;
            long tScene = sw.ElapsedMilliseconds;
            // The scene allocation subtracts the read's share, so each figure covers only its own
            // step.
            long allocScene = GC.GetTotalAllocatedBytes(true) - alloc0 - allocRead;
            if (only == "scene") { sb.AppendLine("lượt " + (r + 1) + ": cảnh " + (tScene - tRead) + " ms, cấp phát " + (allocScene >> 20) + " MB"); continue; }
            if (only == "post")
            {
                // Hai phần việc sau khi dựng cảnh: HatchFollow.Precompute và VisibleExtents.
                var swh = Stopwatch.StartNew();
                // Any exception from Precompute is swallowed, so the VisibleExtents timing is
                // still taken.
                try { HatchFollow.Precompute(d); } catch { }
                double ms1 = swh.Elapsed.TotalMilliseconds; swh.Restart();
                s.Scene.VisibleExtents(out _, out _, out _, out _);
                double ms2 = swh.Elapsed.TotalMilliseconds;
                sb.AppendLine("lượt " + (r + 1) + ": cảnh " + (tScene - tRead) + " ms, HatchFollow.Precompute "
                    + ms1.ToString("0") + " ms, VisibleExtents " + ms2.ToString("0") + " ms");
                s = null;   // mỗi lượt dựng lại cảnh từ đầu
                continue;
            }
            if (only == "par")
            {
                // So dựng một luồng với dựng song song trên cùng tài liệu, rồi REGEN song song.
                // OPENBENCH_NOCACHE=1 tắt bộ đệm khối.
                if (Environment.GetEnvironmentVariable("OPENBENCH_NOCACHE") == "1") CadScene.UseBlockCache = false;
                var sw3 = Stopwatch.StartNew();
                // Both builds use the same document, so any difference comes from the build
                // itself. Parallel stays on after this line.
                CadScene.Parallel = false; var sa = CadScene.From(d, "a"); double t1 = sw3.Elapsed.TotalMilliseconds; sw3.Restart();
                CadScene.Parallel = true;  var sb2 = CadScene.From(d, "b"); double t2 = sw3.Elapsed.TotalMilliseconds;
                string? diff = SceneDiff(sa, sb2);
                sb.AppendLine(Path.GetFileName(path) + " lượt " + (r + 1) + ": một luồng " + t1.ToString("0")
                    + " ms, song song " + t2.ToString("0") + " ms (" + sb2.ParallelUsed + " luồng; bộ đệm block "
                    + sa.BlockCacheHits + " / " + sb2.BlockCacheHits + "), " + sa.Scene.Items.Count
                    + " nét — " + (diff == null ? "TRÙNG" : "KHÁC: " + diff)
                    + (sb2.BuildError != null ? " — lỗi dựng: " + sb2.BuildError : ""));
                // After RegenAll, the parallel scene is diffed again against the serial scene from
                // before the regen.
                sw3.Restart(); sb2.RegenAll(); double t3 = sw3.Elapsed.TotalMilliseconds;
                string? diff2 = SceneDiff(sa, sb2);
                sb.AppendLine("    REGEN song song " + t3.ToString("0") + " ms — "
                    + (diff2 == null ? "TRÙNG" : "KHÁC: " + diff2));
                // Only a difference in the first comparison sets the exit code. A difference after
                // the regen is only reported.
                if (diff != null) Environment.ExitCode = 1;
                continue;
            }
            if (only == "zoom")
            {
                // Thời gian vẽ theo mức phóng, và ảnh vẽ có / không lọc lưới (RenderCull) phải trùng nhau.
                var view = new ViewXf { W = 2300, H = 1180 };
                // The base view fits the scene extents into a 2300 × 1180 frame. Each zoom factor
                // then multiplies its scale K.
                view.Fit(s.Scene.X0, s.Scene.Y0, s.Scene.X1, s.Scene.Y1);
                using var bmp = new SkiaSharp.SKBitmap(2300, 1180, false);
                foreach (double zf in new[] { 1.0, 4, 16, 64 })
                {
                    var v = new ViewXf { W = 2300, H = 1180, Cx = view.Cx, Cy = view.Cy, K = view.K * zf };
                    SceneRenderer.RenderBands(bmp, s.Scene.Items.Count,
                        c => SceneRenderer.Render(c, s.Scene, v, null, null, true, 1));    // nóng tay
                    var st = Stopwatch.StartNew();
                    for (int i = 0; i < 10; i++)
                        SceneRenderer.RenderBands(bmp, s.Scene.Items.Count,
                            c => SceneRenderer.Render(c, s.Scene, v, null, null, true, 1));
                    double ms = st.Elapsed.TotalMilliseconds / 10;
                    st.Restart();
                    for (int i = 0; i < 10; i++)
                        // Vùng cắt 1×1 điểm ảnh: chi phí duyệt cảnh mà gần như không tô.
                        SceneRenderer.RenderBands(bmp, s.Scene.Items.Count,
                            c => { c.ClipRect(new SkiaSharp.SKRect(0, 0, 1, 1)); SceneRenderer.Render(c, s.Scene, v, null, null, false, 1); });
                    // Hai lượt: tâm giữa khung và lệch 31 % phạm vi.
                    int diffN = 0;
                    foreach (double off in new[] { 0.0, 0.31 })
                    {
                        // The centre moves right by `off` times half the scene width and down by
                        // `off` times half its height. Example: with a width of 1000 and off 0.31,
                        // Cx moves by 155.
                        var v2 = new ViewXf { W = 2300, H = 1180, Cx = view.Cx + off * (s.Scene.X1 - s.Scene.X0) / 2,
                            Cy = view.Cy - off * (s.Scene.Y1 - s.Scene.Y0) / 2, K = view.K * zf };
                        using var m0 = new SkiaSharp.SKBitmap(2300, 1180, false);
                        using var m1 = new SkiaSharp.SKBitmap(2300, 1180, false);
                        bool on = RenderCull.On;
                        // The same view is rendered with RenderCull off and on, then the pixels
                        // are compared. The previous RenderCull setting is restored afterwards.
                        // diffN adds up the differences over both offsets.
                        RenderCull.On = false;
                        using (var c = new SkiaSharp.SKCanvas(m0)) SceneRenderer.Render(c, s.Scene, v2, null, null, true, 1);
                        RenderCull.On = true;
                        using (var c = new SkiaSharp.SKCanvas(m1)) SceneRenderer.Render(c, s.Scene, v2, null, null, true, 1);
                        RenderCull.On = on;
                        var q = m0.Pixels; var w = m1.Pixels;
                        for (int i = 0; i < q.Length; i++) if (q[i] != w[i]) diffN++;
                    }
                    sb.AppendLine("  phóng ×" + zf + ": vẽ " + ms.ToString("0.0") + " ms; ảnh có / không lưới khác " + diffN + " điểm ảnh");
                }
                continue;
            }
            if (only == "clip")
            {
                // Chi phí vẽ lại một ô 40 × 40 qua ClipRect.
                var view = new ViewXf { W = 2300, H = 1180 };
                view.Fit(s.Scene.X0, s.Scene.Y0, s.Scene.X1, s.Scene.Y1);
                using var bmp = new SkiaSharp.SKBitmap(2300, 1180, false);
                // A full render fills the bitmap first, so every repaint afterwards covers only
                // the clip area.
                using (var c = new SkiaSharp.SKCanvas(bmp)) SceneRenderer.Render(c, s.Scene, view, null, null, true, 1);
                var swc = Stopwatch.StartNew();
                // The repeat count comes from OPENBENCH_N and defaults to 30. A value that is not
                // an integer throws.
                int n = int.Parse(Environment.GetEnvironmentVariable("OPENBENCH_N") ?? "30");
                for (int i = 0; i < n; i++)
                    using (var c = new SkiaSharp.SKCanvas(bmp)) { c.ClipRect(new SkiaSharp.SKRect(1130, 570, 1170, 610)); c.Clear(SceneRenderer.Background); SceneRenderer.Render(c, s.Scene, view, null, null, false, 1); }
                sb.AppendLine("lượt " + (r + 1) + ": vẽ vùng 40 × 40 trung bình " + (swc.Elapsed.TotalMilliseconds / n).ToString("0.0") + " ms");
                continue;
            }
            var idx = new SceneIndex(s.Scene);
            long tIdx = sw.ElapsedMilliseconds;
            if (only == "index") { sb.AppendLine("lượt " + (r + 1) + ": chỉ mục " + (tIdx - tScene) + " ms"); continue; }
            // Vẽ toàn cảnh ra PNG 2300×1180.
            SceneRenderer.SavePng(s.Scene, Path.Combine(outDir, "openbench.png"), 2300, 1180, null);
            long tied = sw.ElapsedMilliseconds;
            sb.AppendLine(Path.GetFileName(path) + " lượt " + (r + 1) + ": đọc " + tRead + " ms ("
                + "cấp phát " + (allocRead >> 20) + " MB), cảnh " + (tScene - tRead) + " ms (" + (allocScene >> 20) + " MB, " + s.Scene.Items.Count
                + " nét), chỉ mục " + (tIdx - tScene) + " ms, vẽ " + (tied - tIdx) + " ms — tổng " + tied + " ms; "
                + "GC0/1/2 " + (GC.CollectionCount(0) - g0) + "/" + (GC.CollectionCount(1) - g1) + "/" + (GC.CollectionCount(2) - g2)
                + ", đỉnh " + (Process.GetCurrentProcess().PeakWorkingSet64 >> 20) + " MB, "
                + d.Entities.Count() + " đối tượng model");
            // Keeps the index reachable until after the PNG timing, so it is not collected during
            // the measured render.
            GC.KeepAlive(idx);
        }
        // This file is written as UTF-8 with a byte-order mark, unlike the rdump files.
        File.WriteAllText(Path.Combine(outDir, "openbench.txt"), sb.ToString(),
                          new System.Text.UTF8Encoding(true));
        Console.Write(sb);
        return 0;
    }
}
