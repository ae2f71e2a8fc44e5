/*
 * Turns a route drawn on the plan into a walkthrough video. The route is stored as a delimited
 * string. PathOf lifts it into 3D on the level whose box holds the route's centroid, or on the
 * nearest level. Render then samples the route at evenly spaced distances. For each sample, Pose
 * gives a level eye and target, the camera is aimed, sky and ground are painted, the model is
 * drawn, and the frame is JPEG-encoded into the AVI writer. Length and Pose measure distance in
 * plan X,Y only and ignore Z.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Diagnostics;
using SkiaSharp;

namespace Dalmerix.Studio
{
    /// <summary>
    /// ĐI BỘ THEO LỘ TRÌNH trong mô hình 3D: lộ trình vẽ trên mặt bằng, xuất video AVI (MJPEG).
    /// </summary>
    public static class KtWalk
    {
        /// <summary>Khóa lưu lộ trình.</summary>
        public const string RouteKey = "dqLoTrinh";

        /// <summary>Chiều dài lộ trình trên mặt bằng (mm).</summary>
        public static double Length(List<double[]> pts){ double s=0; for(int i=1;i<pts.Count;i++) s+=Math.Sqrt(Math.Pow(pts[i][0]-pts[i-1][0],2)+Math.Pow(pts[i][1]-pts[i-1][1],2)); return s; }

        /// <summary>Chuỗi lưu lộ trình: mắt;tốc độ;x,y;x,y…</summary>
        public static string SaveRoute(List<double[]> plan, double eye, double speed)
        {
            // The "R" format with the invariant culture lets values reload exactly, and no decimal
            // comma can clash with the ';' and ',' separators. For example, eye 1600, speed 1.2
            // and points (0,0),(5000,0) give "1600;1.2;0,0;5000,0".
            var c=CultureInfo.InvariantCulture;
            return eye.ToString("R",c)+";"+speed.ToString("R",c)+";"+string.Join(";",plan.Select(q=>q[0].ToString("R",c)+","+q[1].ToString("R",c)));
        }

        public static bool LoadRoute(string s, out List<double[]> plan, out double eye, out double speed)
        {
            var c=CultureInfo.InvariantCulture; plan=null; eye=speed=0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var f=s.Split(';');
            // Malformed point pairs are skipped without error, but fewer than two valid points
            // rejects the whole string.
            if (f.Length < 4 || !double.TryParse(f[0],NumberStyles.Float,c,out eye) || !double.TryParse(f[1],NumberStyles.Float,c,out speed)) return false;
            var pts=new List<double[]>();
            for(int i=2;i<f.Length;i++){ var xy=f[i].Split(','); double x,y; if(xy.Length==2&&double.TryParse(xy[0],NumberStyles.Float,c,out x)&&double.TryParse(xy[1],NumberStyles.Float,c,out y)) pts.Add(new[]{x,y}); }
            if (pts.Count<2) return false;
            plan=pts; return true;
        }

        /// <summary>Chuyển lộ trình mặt bằng sang 3D theo tầng chứa nó (hoặc tầng gần nhất). Level &lt; 0 = không có.</summary>
        public static List<double[]> PathOf(KtLive3D L, IList<double[]> plan, double eye, out int level)
        {
            level=-1;
            if (plan.Count<2) return null;
            // The level is chosen by the plain average of the vertices (not weighted by length),
            // with 1 mm tolerance on the box edges.
            double cx=plan.Average(p=>p[0]), cy=plan.Average(p=>p[1]);
            int h = L.Levels.FindIndex(l => l.Box!=null && cx>=l.Box[0]-1 && cx<=l.Box[2]+1 && cy>=l.Box[1]-1 && cy<=l.Box[3]+1);
            if (h < 0)
            {
                double ah=double.MaxValue;
                for (int i=0;i<L.Levels.Count;i++)
                {
                    var b=L.Levels[i].Box; if(b==null)continue;
                    // The gap along an axis is zero inside the box span. Ties within 1e-6 go to
                    // the level whose Z0 is closer to zero. For example, centroid (-500,200) and
                    // box [0,0,1000,1000] give dx=500, dy=0, dd=250000.
                    double dx=Math.Max(0,Math.Max(b[0]-cx,cx-b[2])), dy=Math.Max(0,Math.Max(b[1]-cy,cy-b[3]));
                    double dd=dx*dx+dy*dy;
                    if(dd<ah-1e-6||(Math.Abs(dd-ah)<=1e-6 && h>=0 && Math.Abs(L.Levels[i].Z0)<Math.Abs(L.Levels[h].Z0))) { ah=dd;h=i; }
                }
            }
            // When no level has a box, the first boxless level is used, else index 0. With no
            // levels at all, a default Level supplies the offsets and Z0.
            if (h<0) h=L.Levels.FindIndex(l=>l.Box==null);
            if(h<0)h=0; level=h;
            var Lv=L.Levels.Count>0?L.Levels[h]:new KtLive3D.Level();
            return plan.Select(p=>new[]{p[0]+Lv.Dx,p[1]+Lv.Dy,Lv.Z0+eye}).ToList();
        }

        // Nội suy điểm trên lộ trình theo quãng đường s.
        static double[] At(List<double[]> pts, List<double> cum, double s)
        {
            if (s<=0) return pts[0];
            double tot=cum[cum.Count-1];
            if (s>=tot) return pts[pts.Count-1];
            // When the value is not found, ~i is the first larger entry, so ~i-1 is the segment
            // start, and clamping keeps i+1 valid. For example, cum {0,3000,5000} and s=4000 give
            // i=1 and t=0.5.
            int i=cum.BinarySearch(s); if(i<0)i=~i-1; i=Math.Max(0,Math.Min(pts.Count-2,i));
            // A zero-length segment from duplicate points gives t=0 instead of dividing by zero.
            double seg=cum[i+1]-cum[i], t=seg>0?(s-cum[i])/seg:0;
            var a=pts[i]; var b=pts[i+1];
            return new[]{a[0]+(b[0]-a[0])*t, a[1]+(b[1]-a[1])*t, a[2]+(b[2]-a[2])*t};
        }

        /// <summary>Mắt tại quãng đường s, đích nhìn trước một đoạn ahead, nhìn ngang.</summary>
        public static void Pose(List<double[]> pts, double s, double ahead, out double[] eye, out double[] target)
        {
            var cum = new List<double>{ 0 };
            // Cumulative distances are rebuilt on every call, so each frame costs O(points).
            for (int i=1;i<pts.Count;i++) cum.Add(cum[i-1] + Math.Sqrt(Math.Pow(pts[i][0]-pts[i-1][0],2)+Math.Pow(pts[i][1]-pts[i-1][1],2)));
            eye = At(pts, cum, s);
            double tot=cum[cum.Count-1];
            if (s+ahead <= tot) target = At(pts, cum, s+ahead);
            else
            {
                // cuối đường: nhìn theo hướng đoạn cuối.
                var a=pts[pts.Count-2]; var b=pts[pts.Count-1];
                // Past the end, the target runs on along the last segment so the camera keeps
                // facing forward.
                double ux=b[0]-a[0], uy=b[1]-a[1], den=Math.Max(1e-9,Math.Sqrt(ux*ux+uy*uy));
                var p0=At(pts,cum,s);
                target=new[]{p0[0]+ux/den*ahead, p0[1]+uy/den*ahead, p0[2]};
            }
            // If the target nearly coincides with the eye in plan (under 1 mm), the camera looks
            // along +Y so the view direction is never degenerate.
            if (Math.Abs(target[0]-eye[0]) + Math.Abs(target[1]-eye[1]) < 1)
                target = new[]{ eye[0], eye[1]+ahead, eye[2] };
            target = new[]{ target[0], target[1], eye[2] }; // nhìn ngang
        }

        /// <summary>Nền trời (nửa trên) và mặt đất (nửa dưới) dạng dải màu.</summary>
        internal static void Sky(SKCanvas c, int W, int H)
        {
            // The horizon at H/2 matches the level camera that Pose produces.
            using (var pSky=new SKPaint{ Shader = SKShader.CreateLinearGradient(new SKPoint(0,0),new SKPoint(0,H/2f),
                new[]{ new SKColor(118,168,222), new SKColor(214,230,244) }, SKShaderTileMode.Clamp)})
                c.DrawRect(0,0,W,H/2f,pSky);
            using (var pGr=new SKPaint{ Shader = SKShader.CreateLinearGradient(new SKPoint(0,H/2f),new SKPoint(0,H),
                new[]{ new SKColor(196,200,186), new SKColor(150,160,132) }, SKShaderTileMode.Clamp)})
                c.DrawRect(0,H/2f,W,H/2f,pGr);
        }

        /// <summary>
        /// Eye and Ahead are in mm, Speed is in m/s, and FovDeg is in degrees.
        /// </summary>
        public sealed class Opts { public double Eye=1600, Speed=1.2, Ahead=2000;
            public int W=1280, H=720, Fps=25, Quality=85; public double FovDeg=55; public VisualStyle3D Style=VisualStyle3D.Realistic;
            /// <summary>Chặn số khung (an toàn treo).</summary>
            public int MaxFrames=4500; }

        public sealed class Result
        {
            /// <summary>
            /// Length is in metres, Seconds is video time and Ms is wall-clock time.
            /// </summary>
            public string File, Error; public int Frames; public double Length, Seconds, Ms;
            public long Bytes; public double[] First, Last;
            public int Level = -1;
        }

        /// <summary>Đi bộ trong mô hình — xuất AVI (MJPEG).</summary>
        public static Result Render(KtLive3D L, List<double[]> pts, Opts o, string file, Func<int,int,bool> progress = null)
        {
            var sw = Stopwatch.StartNew();
            var res = new Result { File = file };
            double len = Length(pts);
            res.Length = len/1000.0;
            if (len < 100) { res.Error = "đường đi quá ngắn"; return res; }
            // Frames = ceil(metres / speed × fps) + 1, clamped to 2..MaxFrames. For example, 12 m
            // at 1.2 m/s and 25 fps gives 251 frames, or 10.04 s.
            int n = Math.Max(2, Math.Min(o.MaxFrames, (int)Math.Ceiling(len/1000.0/ Math.Max(0.05,o.Speed)*o.Fps)+1));
            res.Frames = n; res.Seconds = n/(double)o.Fps;
            var cam = new Camera3D { W=o.W, H=o.H, Fov=o.FovDeg*Math.PI/180.0, Near=150 };
            using (var avi = new AviMjpeg(file, o.W, o.H, o.Fps))
            using (var bmp = new SKBitmap(new SKImageInfo(o.W,o.H, SKColorType.Bgra8888, SKAlphaType.Premul)))
            {
                for (int i=0;i<n;i++)
                {
                    // Dividing by n-1 puts the first frame exactly at the start and the last
                    // exactly at the end.
                    double s = len * i / (double)(n-1);
                    Pose(pts, s, o.Ahead, out var eye, out var tgt);
                    if (i==0) res.First=eye; if (i==n-1) res.Last=eye;
                    cam.LookFrom(eye[0],eye[1],eye[2], tgt[0],tgt[1],tgt[2]);
                    // One bitmap is reused for every frame; the sky paint overwrites the previous
                    // frame before the model is drawn.
                    using (var cv = new SKCanvas(bmp))
                    {
                        Sky(cv, o.W, o.H);
                        Render3D.Draw(cv, cam, L.Model, null, o.Style, null, null, false, null, false);
                    }
                    using (var im = SKImage.FromBitmap(bmp))
                    using (var jpg = im.Encode(SKEncodedImageFormat.Jpeg, o.Quality))
                        avi.Add(jpg.ToArray());
                    // The callback gets frames done and the total. Returning false keeps the
                    // partial count, and the AVI is still finished.
                    if (progress != null && !progress(i+1,n)) { res.Frames = i+1; break; }
                }
                avi.Finish();
            }
            // The file size is read only after the writer is disposed.
            res.Bytes = new FileInfo(file).Length;
            res.Ms = sw.Elapsed.TotalMilliseconds;
            return res;
        }
    }
}
