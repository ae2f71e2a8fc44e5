using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Shared helpers of the in-window checks: number format, settling, screenshots, stall timing.</summary>
internal static partial class AvaTest
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    static string F(double v) => v.ToString("0.#", CI);
    /// <summary>Wait before a dialog handler acts, so the dialog has laid out and drawn once.</summary>
    const int WheelWait = 200;
    /// <summary>Folder for the dialog screenshots of a check; null = none.</summary>
    static string? shotDir;

    /// <summary>Waits until the drawing view has finished drawing, at most maxMs.</summary>
    static async Task Settle(MainWindow w, int maxMs)
    {
        var s0 = Stopwatch.StartNew();
        w.View.InvalidateVisual();
        while (s0.ElapsedMilliseconds < maxMs)
        {
            await Task.Delay(5);
            if (w.View.Settled) break;
        }
    }

    static Button? Btn(Window d, string name)
        => d.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Name == name);

    static void Press(Button? b) => b?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static void SavePng(SKBitmap bmp, string path)
    {
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        using var fs = File.Create(path);
        data.SaveTo(fs);
    }

    /// <summary>
    /// Share of the 8×8 cells holding ink in either image that hold ink in both; ink is any pixel
    /// away from the view background. 0 when an image is missing or the sizes differ.
    /// </summary>
    static double BlockMatch(SKBitmap? a, SKBitmap? b)
    {
        if (a == null || b == null || a.Width != b.Width || a.Height != b.Height) return 0;
        var bg = SceneRenderer.Background;
        bool Ink(SKBitmap m, int x0, int y0)
        {
            for (int y = y0; y < Math.Min(y0 + 8, m.Height); y++)
                for (int x = x0; x < Math.Min(x0 + 8, m.Width); x++)
                {
                    var p = m.GetPixel(x, y);
                    if (Math.Abs(p.Red - bg.Red) + Math.Abs(p.Green - bg.Green) + Math.Abs(p.Blue - bg.Blue) > 24) return true;
                }
            return false;
        }
        int any = 0, both = 0;
        for (int y = 0; y < a.Height; y += 8)
            for (int x = 0; x < a.Width; x += 8)
            {
                bool ia = Ink(a, x, y), ib = Ink(b, x, y);
                if (ia || ib) any++;
                if (ia && ib) both++;
            }
        return any == 0 ? 1 : (double)both / any;
    }

    /// <summary>
    /// The chain of fields from the window to the first object still alive, found by walking
    /// the window's object graph; tells what keeps a closed drawing in memory.
    /// </summary>
    static string LeakOf(WeakReference? doc, WeakReference? ed, WeakReference? cs, MainWindow w)
    {
        var targets = new[] { doc?.Target, ed?.Target, cs?.Target }.Where(t => t != null).ToList();
        if (targets.Count == 0) return "không còn gì sống";
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance) { w };
        var q = new Queue<Tuple<object, string>>();
        q.Enqueue(Tuple.Create((object)w, "MainWindow"));
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        while (q.Count > 0 && seen.Count < 1000000)
        {
            var (o, path) = q.Dequeue();
            if (targets.Any(t => ReferenceEquals(t, o))) return path + " (" + o.GetType().Name + ")";
            var kids = new List<Tuple<object?, string>>();
            if (o is Array arr)
            {
                if (arr.Rank != 1 || arr.GetType().GetElementType()!.IsPrimitive) continue;
                for (int i = 0; i < arr.Length; i++) kids.Add(Tuple.Create(arr.GetValue(i), "[" + i + "]"));
            }
            else
                for (var t = o.GetType(); t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(All | BindingFlags.DeclaredOnly))
                        if (!f.FieldType.IsPrimitive && !f.FieldType.IsPointer && f.FieldType != typeof(string))
                            kids.Add(Tuple.Create(f.GetValue(o), "." + f.Name));
            foreach (var (k, step) in kids)
                if (k != null && !(k is string) && !k.GetType().IsPrimitive && seen.Add(k))
                    q.Enqueue(Tuple.Create(k, path + step));
        }
        return "không tìm thấy đường giữ từ cửa sổ (" + seen.Count + " đối tượng đã duyệt)";
    }

    /// <summary>
    /// Measures how long the UI thread stood still: a 15 ms timer ticks on it, and every gap
    /// between ticks beyond the period is a stall. Max is the longest gap.
    /// </summary>
    sealed partial class Stall
    {
        volatile bool stopped;
        int samples;
        readonly Stopwatch sw = Stopwatch.StartNew();
        double last;
        readonly DispatcherTimer t;
        public double Max;
        public int Ticks;
        /// <summary>The gaps over 100 ms, as "from–to ms" after the start.</summary>
        public readonly List<string> Gaps = new();

        public Stall()
        {
            t = new DispatcherTimer(TimeSpan.FromMilliseconds(15), DispatcherPriority.Send, (_, _) => Tick());
            t.Start();
            StartSampler();
        }

        void Tick()
        {
            double now = sw.Elapsed.TotalMilliseconds, gap = now - last;
            if (gap > Max) Max = gap;
            if (gap > 100) Gaps.Add(F(last) + "–" + F(now) + " ms");
            Volatile.Write(ref last, now);
            Ticks++;
        }
    }

    /// <summary>The window and its settle step, shared by the steps of one check.</summary>
    sealed class WinScope
    {
        public MainWindow w = null!;
        public Task Settle(int maxMs) => AvaTest.Settle(w, maxMs);
    }

    /// <summary>
    /// Drives the BOMONSOAT dialog when it shows: times the first preview, assigning layer big
    /// to the structural class, and switching the preview to the architectural view, then cancels.
    /// r[n, 0] is the time of step n, r[n, 1] its longest stall; work[n] counts the previews drawn.
    /// </summary>
    sealed class DialogProbe
    {
        public WinScope scope = null!;
        public string big = "";
        public double tShown, stOpen;
        public double[,] r = new double[3, 2];
        public long[] work = new long[3];
        public string?[] info = new string?[3], pf = new string?[3];
        public volatile bool done;
        public Stopwatch sw = new();
        public Stall stall0 = null!;

        public async Task OnShown(Window d)
        {
            tShown = sw.Elapsed.TotalMilliseconds;
            stOpen = stall0.Stop();
            try
            {
                var img = d.GetVisualDescendants().OfType<Image>().FirstOrDefault(c => c.Name == "preview");
                var cap = (img?.Parent?.Parent as Panel)?.Children.OfType<TextBlock>().LastOrDefault();
                if (img == null) return;
                // Waits for the first new preview, then 200 ms more, counting each preview that lands.
                async Task Step(int n, Action act)
                {
                    var st = new Stall();
                    var s0 = Stopwatch.StartNew();
                    var src = img.Source;
                    act();
                    long until = 20000;
                    while (s0.ElapsedMilliseconds < until)
                    {
                        await Task.Delay(5);
                        if (img.Source == null || img.Source == src) continue;
                        src = img.Source;
                        if (work[n]++ == 0) { r[n, 0] = s0.Elapsed.TotalMilliseconds; until = s0.ElapsedMilliseconds + 200; }
                    }
                    if (work[n] == 0) r[n, 0] = s0.Elapsed.TotalMilliseconds;
                    await scope.Settle(2000);
                    r[n, 1] = st.Stop();
                    pf[n] = cap?.Text ?? "";
                    if (shotDir != null) Snap(d, Path.Combine(shotDir, "bomonui_" + n + ".png"));
                }
                await Step(0, () => { });
                var combo = d.GetVisualDescendants().OfType<ComboBox>().FirstOrDefault(c => c.Name == "cls_" + big);
                await Step(1, () => { if (combo != null) combo.SelectedIndex = Array.IndexOf(DisciplineView.ClassCodes, "KC"); });
                if (combo != null) info[1] = big + " → KC";
                var views = d.GetVisualDescendants().OfType<ListBox>().FirstOrDefault(c => c.Name == "views");
                await Step(2, () => { if (views != null) views.SelectedIndex = DisciplineView.MainView("KT"); });
                if (views != null) info[2] = "khung KT: " + pf[2];
            }
            finally
            {
                Press(Btn(d, "cancel"));
                if (d.IsVisible) d.Close();
                done = true;
            }
        }

        static void Snap(Window d, string path)
        {
            try
            {
                var px = new PixelSize((int)d.ClientSize.Width, (int)d.ClientSize.Height);
                if (px.Width < 2 || px.Height < 2) return;
                using var bmp = new RenderTargetBitmap(px);
                bmp.Render(d);
                bmp.Save(path);
            }
            catch { }
        }
    }
}
