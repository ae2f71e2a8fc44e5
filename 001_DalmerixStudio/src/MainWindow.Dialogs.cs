/*
 * Drives an external ffmpeg process that encodes an H.264 MP4, either from raw frames piped into
 * its stdin or from a screen region it captures itself. Both factory methods go through Start,
 * which launches the process, collects its stderr in the background and starts the clock. Callers
 * push frames with Write while recording, then call Stop once, which ends input, waits for ffmpeg
 * to exit and returns either null or an error text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Dalmerix;
using ACadSharp;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;

namespace Dalmerix.Studio;

sealed class StudioRec
{
    public Process? P;
    public Stream? In;
    public string? Path, Err;
    public int W, H, Fps;
    public long Frames;
    public bool Screen, Stepped;
    public readonly Stopwatch Clock = new();
    readonly System.Text.StringBuilder log = new();

    static string Ffmpeg()
    {
        // The environment variable is used only when it names an existing file; otherwise the bare
        // name is resolved through PATH.
        var e = Environment.GetEnvironmentVariable("LORLEFEN_FFMPEG");
        return !string.IsNullOrEmpty(e) && File.Exists(e) ? e : "ffmpeg";
    }

    /// <summary>
    /// Wraps the path in double quotes and backslash-escapes any embedded quotes so it stays a
    /// single argument.
    /// </summary>
    static string Quote(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";

    static StudioRec? Start(string args, string path, out string? err)
    {
        err = null;
        var r = new StudioRec { Path = path };
        try
        {
            var psi = new ProcessStartInfo(Ffmpeg(), args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardError = true };
            r.P = Process.Start(psi)!;
            // Stderr lines arrive on another thread, hence the lock; once the log reaches 4000
            // characters later lines are dropped, though the last appended line may push it past
            // that.
            r.P.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (r.log) { if (r.log.Length < 4000) r.log.AppendLine(e.Data); } };
            r.P.BeginErrorReadLine();
            r.In = r.P.StandardInput.BaseStream;
            r.Clock.Start();
            return r;
        }
        catch (Exception x) { err = "không chạy được ffmpeg (" + x.Message + ") — cài ffmpeg vào PATH hoặc đặt biến môi trường LORLEFEN_FFMPEG"; return null; }
    }

    /// <summary>
    /// pix is the pixel format of the raw frames, and every buffer later passed to Write must hold
    /// exactly one w×h frame in it; the pad filter rounds odd sizes up because yuv420p needs even
    /// dimensions, e.g. 1001×600 becomes 1002×600.
    /// </summary>
    public static StudioRec? StartPipe(string path, int w, int h, int fps, string pix, out string? err)
    {
        // raw stdin video → libx264; pad to even dims
        var a = $"-v error -nostats -y -f rawvideo -pix_fmt {pix} -s {w}x{h} -r {fps} -i -"
              + $" -an -vf \"pad=ceil(iw/2)*2:ceil(ih/2)*2\" -c:v libx264 -preset veryfast -crf 14 -pix_fmt yuv420p -movflags +faststart {Quote(path)}";
        var r = Start(a, path, out err);
        if (r != null) { r.W = w; r.H = h; r.Fps = fps; }
        return r;
    }

    public static StudioRec? StartScreen(string path, int x, int y, int w, int h, int fps, out string? err)
    {
        // screen grab via ddagrab, cursor included
        var a = $"-v error -nostats -y -f lavfi -i \"ddagrab=framerate={fps}:video_size={w}x{h}:offset_x={x}:offset_y={y}:draw_mouse=1,hwdownload,format=bgra\""
              + $" -an -c:v libx264 -preset ultrafast -crf 12 -pix_fmt yuv420p -movflags +faststart {Quote(path)}";
        var r = Start(a, path, out err);
        if (r != null) { r.W = w; r.H = h; r.Fps = fps; r.Screen = true; }
        return r;
    }

    /// <summary>
    /// Writes the same frame buffer times times, so one image fills several frame periods; returns
    /// false with Err set if ffmpeg has exited or the write throws, leaving Frames unchanged.
    /// </summary>
    public bool Write(byte[] buf, int times)
    {
        try
        {
            if (P!.HasExited) { Err = Tail(); return false; }
            for (int i = 0; i < times; i++) In!.Write(buf, 0, buf.Length);
            Frames += times;
            return true;
        }
        catch (Exception x) { Err = x.Message + " " + Tail(); return false; }
    }

    string Tail() { lock (log) return log.ToString().Trim(); }

    public string? Stop()
    {
        Clock.Stop();
        try
        {
            if (Screen)
            {
                // screen capture reads no frames from stdin → send 'q' so ffmpeg finalises the file
                try { In!.Write(new byte[] { 0x71 }, 0, 1); In.Flush(); } catch { }
            }
            try { In!.Close(); } catch { }
            // Screen capture gets 10 s to finish and piped encoding 60 s to flush queued frames;
            // on timeout the process is killed and a message returned.
            if (!P!.WaitForExit(Screen ? 10000 : 60000)) { try { P.Kill(); } catch { } return "ffmpeg không kết thúc — đã buộc dừng (tệp có thể hỏng)"; }
            // The parameterless wait also lets the redirected stderr handlers finish, so Tail sees
            // the complete log.
            P.WaitForExit();
            string t = Tail();
            return P.ExitCode == 0 ? null : "ffmpeg mã " + P.ExitCode + (t.Length > 0 ? ": " + t : "");
        }
        catch (Exception x) { return x.Message; }
    }
}
