using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SkiaSharp;

namespace Dalmerix.Studio {

// PDF pages for the Studio, turned into bitmaps whose white has been cut into alpha so that sheets
// can be laid over one another. The plain page comes from the external Renderer (and is cached as
// <hash>.png plus a <hash>.txt holding its size when CacheDir is set); a page with layers switched
// off is interpreted from its vector content (PdfVector) and drawn with SkiaSharp.
//
// Get() and GetLayered() never block unless Sync is set: they return null at once when the page has
// not been rendered yet, the caller draws the white backing, and once rendering completes Ready is
// raised so the viewer can redraw.
public static class PdfPages {

// Renders (path, page, max pixels) to PNG bytes plus the page size in inches and the page count.
public static Func<string, int, int, Tuple<byte[], double, double, int>> Renderer;
// Returns (path, page) → the page size in inches and the page count.
public static Func<string, int, Tuple<double, double, int>> Info;
// Directory for the rendered-page cache. Null disables it.
public static string CacheDir;
// Render on the calling thread instead of handing the work to a task — for scripted exports that
// must capture a freshly opened document. Ready is still raised when the page was rendered.
public static bool Sync;
// Raised whenever a page finishes rendering off-thread; the viewer subscribes and redraws.
public static event Action Ready;

// Rasterisation width cap for the rendered pages, in pixels.
public static int MaxPx = 3000;

public sealed class Page { public double WIn, HIn; public string ImgKey; public int Pages; }

static readonly Dictionary<string, Page> done = new Dictionary<string, Page>();
static readonly HashSet<string> pending = new HashSet<string>();
static readonly HashSet<string> failed = new HashSet<string>();
static readonly CultureInfo CI = CultureInfo.InvariantCulture;

static readonly Dictionary<string, Page> doneL = new Dictionary<string, Page>();
static readonly HashSet<string> pendingL = new HashSet<string>();
static readonly HashSet<string> failedL = new HashSet<string>();

public static void RaiseReady() {
  Ready?.Invoke(); }

// A page's key: the file, the page and the file's modification time, so an edited file renders anew.
private static string Key(string path, int page) {
  // If the modification time can't be read, ticks stays 0, so the key still forms but won't change
  // with edits.
  long ticks = 0;
  try { ticks = File.GetLastWriteTimeUtc(path).Ticks; } catch {}
  return path.ToLowerInvariant() + "|" + page.ToString() + "|" + ticks.ToString();
}

/// <summary>
/// Turns the arbitrary key into a fixed 40-hex-character name usable as a file name and image key.
/// </summary>
private static string Hash(string s) {
  using (var sha = SHA1.Create()) {
    var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
    var sb = new StringBuilder();
    foreach (var b in bytes) sb.Append(b.ToString("x2"));
    return sb.ToString();
  }
}

// Forgets the pages that failed to render, so that they are retried afterwards.
public static void ForgetFailures() {
  // failed is guarded by the lock on done, like pending.
  lock (done) failed.Clear(); }

// Renders (or fetches from cache) a page. Returns null until it is ready; the caller shows the
// white backing and redraws on Ready.
public static Page Get(string path, int page) {
  if (Renderer == null || string.IsNullOrEmpty(path) || page < 0) return null;
  bool exists;
  try { exists = File.Exists(path); } catch { exists = false; }
  if (!exists) return null;
  string k = Key(path, page);
  lock (done) {
    Page p;
    if (done.TryGetValue(k, out p)) return p;
    // A page in pending or failed returns null without starting another render. This means one
    // task per key, and failed pages are not retried on every paint.
    if (failed.Contains(k) || pending.Contains(k)) return null;
    pending.Add(k);
  }
  if (Sync) {
    Load(k, path, page);
    // Load has already moved the key into done or failed. Null here means the render failed.
    lock (done) { Page p; done.TryGetValue(k, out p); return p; }
  }
  // Ready is raised only on success. A failure stays silent until ForgetFailures.
  Task.Run(() => { if (Load(k, path, page)) Ready?.Invoke(); });
  return null;
}

/// <summary>
/// True while any plain-page render is still in flight. Layered renders are not counted.
/// </summary>
public static bool Busy { get { lock (done) return pending.Count > 0; } }

private static bool Load(string k, string path, int page) {
  Page back = null;
  try {
    var h = Hash(k);
    string png = CacheDir != null ? Path.Combine(CacheDir, h + ".png") : null;
    string meta = png != null ? Path.ChangeExtension(png, ".txt") : null;
    SKImage img = null; double wIn = 0, hIn = 0; int pages = 1;
    // Both files must exist. The .txt holds "width height pages" in invariant culture. A malformed
    // file throws, and the page is then marked failed.
    if (png != null && File.Exists(png) && File.Exists(meta)) {
      var p = File.ReadAllText(meta).Split(' ');
      wIn = double.Parse(p[0], CI); hIn = double.Parse(p[1], CI); pages = int.Parse(p[2], CI);
      // The cached PNG was written after the white cut, so it is used without cutting again.
      using (var bmp = SKBitmap.Decode(png)) if (bmp != null)
        img = SKImage.FromPixelCopy(bmp.Info, bmp.GetPixels(), bmp.RowBytes);
    }
    // Reached on a cache miss or when the cached PNG won't decode.
    if (img == null) {
      var r = Renderer(path, page, MaxPx);            // the heavy parse
      if (r != null && r.Item1 != null && r.Item2 > 0 && r.Item3 > 0) {
        wIn = r.Item2; hIn = r.Item3; pages = r.Item4;
        using (var bmp = WhiteToAlpha(r.Item1)) if (bmp != null) {
          img = SKImage.FromPixelCopy(bmp.Info, bmp.GetPixels(), bmp.RowBytes);
          // Cache write errors are swallowed. The page is still served from memory.
          if (png != null) { try {
            Directory.CreateDirectory(CacheDir);
            using (var d = img.Encode(SKEncodedImageFormat.Png, 90))
            using (var f = File.Create(png)) d.SaveTo(f);
            File.WriteAllText(meta, wIn.ToString("R", CI) + " " + hIn.ToString("R", CI) + " " + pages.ToString(CI));
          } catch {} }
        }
      }
    }
    if (img != null) {
      var imgKey = "mem:pdf:" + h;
      ImageCache.Put(imgKey, img);
      back = new Page { WIn = wIn, HIn = hIn, ImgKey = imgKey, Pages = pages };
    }
  } catch { back = null; }
  // Moving out of pending and into done or failed happens under one lock, so Get never sees the
  // key in neither.
  lock (done) { pending.Remove(k);
    if (back != null) done[k] = back;         // null = unrenderable: retried after ForgetFailures, not every paint
    else failed.Add(k); }
  return back != null;
}

// The page drawn with the given layers switched off, interpreted from its vector content and
// cached by the hidden set as well. Null until it has been drawn.
public static Page GetLayered(string path, int page, ICollection<string> off) {
  // With nothing hidden, the plain rendered page is used and shared with Get.
  if (off == null || off.Count == 0) return Get(path, page);
  if (string.IsNullOrEmpty(path) || page < 0) return null;
  bool exists;
  try { exists = File.Exists(path); } catch { exists = false; }
  if (!exists) return null;
  string k = Key(path, page) + "|" + PdfLayers.KeyOf(off);
  // Ordinal set for the per-shape visibility test. The cache key comes from PdfLayers.KeyOf.
  var offSet = new HashSet<string>(off, StringComparer.Ordinal);
  lock (doneL) {
    Page p;
    if (doneL.TryGetValue(k, out p)) return p;
    if (failedL.Contains(k) || pendingL.Contains(k)) return null;
    pendingL.Add(k);
  }
  Func<bool> load = () => {
    Page back = null;
    try {
      var vp = PdfVector.Read(path, page);
      if (vp != null && vp.Error == null && vp.W > 0 && vp.H > 0) {
        // Pixels per point. The longer side gets MaxPx, capped at 8 for tiny pages. For example, a
        // 612×792 pt page gives 3000/792 ≈ 3.79, which is 2319×3000 px.
        double scale = Math.Min(MaxPx / Math.Max(vp.W, vp.H), 8);
        int w = Math.Max(1, (int)Math.Ceiling(vp.W * scale));
        int h = Math.Max(1, (int)Math.Ceiling(vp.H * scale));
        byte[] bytes;
        using (var bmp = new SKBitmap(w, h, false))
        using (var cv = new SKCanvas(bmp)) {
          // Shapes without a layer are always drawn.
          DrawVec(cv, vp, scale, h, l => l == null || !offSet.Contains(l));
          using (var im = SKImage.FromBitmap(bmp))
          using (var d = im.Encode(SKEncodedImageFormat.Png, 90)) bytes = d.ToArray();
        }
        // The canvas was encoded to PNG only so that WhiteToAlpha can decode it again.
        using (var cut = WhiteToAlpha(bytes)) if (cut != null) {
          var img = SKImage.FromPixelCopy(cut.Info, cut.GetPixels(), cut.RowBytes);
          var imgKey = "mem:pdfl:" + Hash(k);
          ImageCache.Put(imgKey, img);
          // PDF units are points, 72 to the inch.
          back = new Page { WIn = vp.W / 72, HIn = vp.H / 72, ImgKey = imgKey, Pages = vp.Pages };
        }
      }
    } catch { back = null; }
    lock (doneL) { pendingL.Remove(k);
      if (back != null) doneL[k] = back;
      else failedL.Add(k); }
    return back != null;
  };
  if (Sync) {
    load();
    lock (doneL) { Page p; doneL.TryGetValue(k, out p); return p; }
  }
  Task.Run(() => { if (load()) Ready?.Invoke(); });
  return null;
}

// Draws an interpreted page onto a white canvas of height H at k pixels per point; `visible' says
// which layers to draw (null = all).
public static void DrawVec(SKCanvas cv, PdfVecPage vp, double k, int H, Func<string, bool> visible) {
  // The white background is later cut to transparency by WhiteToAlpha, just as for rendered pages.
  cv.Clear(SKColors.White);
  foreach (var s in vp.Shapes) {
    if (visible != null && !visible(s.Layer)) continue;
    using (var path = new SKPath { FillType = s.EvenOdd ? SKPathFillType.EvenOdd : SKPathFillType.Winding }) {
      for (int i = 0; i < s.Subs.Count; i++) {
        var sub = s.Subs[i];
        if (sub.Count == 0) continue;
        // PDF y grows upward, so every y is flipped against the canvas height H.
        path.MoveTo((float)(sub[0].Ax * k), (float)(H - sub[0].Ay * k));
        foreach (var g in sub) {
          if (g.K == 0) path.LineTo((float)(g.Dx * k), (float)(H - g.Dy * k));
          else path.CubicTo((float)(g.Bx * k), (float)(H - g.By * k), (float)(g.Cx * k), (float)(H - g.Cy * k), (float)(g.Dx * k), (float)(H - g.Dy * k));
        }
        if (s.Closed[i]) path.Close();
      }
      if (s.Fill)
        using (var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = new SKColor(s.FillRgb | 0xFF000000u) })
          cv.DrawPath(path, p);
      if (s.Stroke)
        using (var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)Math.Max(1, s.Width * k), Color = new SKColor(s.StrokeRgb | 0xFF000000u) })
          cv.DrawPath(path, p);
    }
  }
  foreach (var pic in vp.Pictures) {
    if (visible != null && !visible(pic.Layer)) continue;
    if (pic.Data == null || pic.Corners == null || pic.Corners.Length < 8) continue;
    byte[] data;
    try { data = pic.Data(); } catch { continue; }
    using (var bmp = data != null ? SKBitmap.Decode(data) : null) {
      if (bmp == null) continue;
      var c = pic.Corners;
      float x0 = (float)(c[0] * k), y0 = (float)(H - c[1] * k);
      float ux = (float)((c[2] - c[0]) * k), uy = (float)(-(c[3] - c[1]) * k);
      float vx = (float)((c[6] - c[0]) * k), vy = (float)(-(c[7] - c[1]) * k);
      // Maps bitmap pixels onto the page quad. Corners 0-1 are the origin, 2-3 the end of the u
      // edge and 6-7 the end of the v edge. Bitmap row 0 lands at origin + v and the last row at
      // the origin, because image rows run downward while PDF y runs up.
      var m = new SKMatrix(ux / bmp.Width, -vx / bmp.Height, x0 + vx, uy / bmp.Width, -vy / bmp.Height, y0 + vy, 0, 0, 1);
      cv.Save();
      cv.Concat(ref m);
      using (var p = new SKPaint { FilterQuality = SKFilterQuality.Medium }) cv.DrawBitmap(bmp, 0, 0, p);
      cv.Restore();
    }
  }
  using (var font = new SKFont(SKTypeface.FromFamilyName("Arial"), 12, 1, 0))
  using (var p = new SKPaint { IsAntialias = true }) {
    foreach (var t in vp.Texts) {
      if (visible != null && !visible(t.Layer)) continue;
      font.Size = (float)Math.Max(1, t.Size * k);
      p.Color = new SKColor(t.Rgb | 0xFF000000u);
      cv.Save();
      cv.Translate((float)(t.X * k), (float)(H - t.Y * k));
      // Negated because the y flip mirrors the direction of rotation.
      cv.RotateDegrees((float)(-t.Angle * 180 / Math.PI));
      // Stretches the text horizontally so the substitute font covers the same advance as in the
      // PDF. An empty measurement leaves it unscaled.
      if (t.Advance > 0) {
        float measured = font.MeasureText(t.Text, (SKPaint)null);
        if (measured > 0) cv.Scale((float)(t.Advance * k / measured), 1);
      }
      cv.DrawText(t.Text, 0, 0, SKTextAlign.Left, font, p);
      cv.Restore();
    }
  }
}

// Decodes a PNG and cuts its white into alpha: each pixel, as seen on white, becomes the colour
// of least opacity that gives the same result on white.
public static SKBitmap WhiteToAlpha(byte[] png) {
  var src = SKBitmap.Decode(png);
  if (src == null) return null;
  var dst = new SKBitmap(new SKImageInfo(src.Width, src.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
  if (!src.CopyTo(dst, SKColorType.Rgba8888))
    using (var cv = new SKCanvas(dst)) cv.DrawBitmap(src, 0, 0);
  src.Dispose();
  int n = dst.ByteCount;
  var px = new byte[n];
  IntPtr ptr = dst.GetPixels();
  Marshal.Copy(ptr, px, 0, n);
  // Each pixel is first flattened onto white (r = 1 - a + a*c), then re-expressed as the
  // least-opaque colour giving that same result. The new alpha is the darkest channel's distance
  // from white ("ink"), and each channel becomes 1 - (1 - r)/ink. For example, opaque grey 128
  // gives r ≈ 0.502 and ink ≈ 0.498, which becomes black at alpha 127.
  for (int i = 0; i + 3 < n; i += 4) {
    double a = px[i + 3] / 255.0;
    if (a <= 0) continue;
    double r = 1 - a + a * px[i] / 255.0;
    double g = 1 - a + a * px[i + 1] / 255.0;
    double b = 1 - a + a * px[i + 2] / 255.0;
    double ink = Math.Max(1 - r, Math.Max(1 - g, 1 - b));
    // Anything within 1.5/255 of white goes fully transparent. This also keeps the division by ink
    // below away from near-zero values.
    if (ink < 1.5 / 255) {
      px[i] = px[i + 1] = px[i + 2] = 0;
      px[i + 3] = 0;
    } else {
      px[i] = (byte)Math.Round(255 * Clamp(1 - (1 - r) / ink));
      px[i + 1] = (byte)Math.Round(255 * Clamp(1 - (1 - g) / ink));
      px[i + 2] = (byte)Math.Round(255 * Clamp(1 - (1 - b) / ink));
      px[i + 3] = (byte)Math.Round(255 * ink);
    }
  }
  Marshal.Copy(px, 0, ptr, n);
  dst.NotifyPixelsChanged();
  return dst;
}

private static double Clamp(double v) {
  return v < 0 ? 0 : v > 1 ? 1 : v; }
}

public sealed class PdfShape {
  public bool Stroke, Fill, EvenOdd;
  public uint StrokeRgb, FillRgb;
  public double Width;
  public string Layer;
  public readonly List<List<PdfSeg>> Subs = new List<List<PdfSeg>>();
  public readonly List<bool> Closed = new List<bool>();
}

public sealed class PdfText {
  public string Text;
  public double X, Y, Angle, Size, Advance;
  public uint Rgb;
  public string Font;
  public string Layer;
}

public sealed class PdfImage {
  public double[] Corners;
  public int W, H;
  public string Layer;
  public Func<byte[]> Data;
  public string Ext = ".png";
}

public sealed class PdfVecPage {
  public double W, H;
  public int Rotate;
  public int Pages;
  public double VpUnits;
  public string Error;
  public int Segs { get { return Shapes.Sum(s => s.Subs.Sum(q => q.Count)); } }
  public readonly List<PdfShape> Shapes = new List<PdfShape>();
  public readonly List<PdfText> Texts = new List<PdfText>();
  public readonly List<double[]> Images = new List<double[]>();
  public readonly List<PdfImage> Pictures = new List<PdfImage>();
  public readonly List<string> Layers = new List<string>();
}
}
