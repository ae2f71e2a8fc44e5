/*
 * Captures stack samples of the running process on macOS when the gap since the timestamp in
 * `last` passes 250 ms, and reports the largest gap when stopped. A background thread polls the
 * stopwatch, runs `/usr/bin/sample` into the directory named by AVAPERF_SAMPLESTALL, then waits
 * for `last` to change before it can sample again. MemLic keeps license data in memory and reports
 * a fixed machine id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Anthropic;
using Anthropic.Models.Messages;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using ACadSharp;
using Dalmerix.Studio.Lisp;
using SkiaSharp;

namespace Dalmerix.Studio;

internal static partial class AvaTest
{
    sealed partial class Stall
    {
        void StartSampler()
        {
            // Sampling is opt-in: if the variable is unset or empty, or the system is not macOS,
            // no thread starts.
            string dir = Environment.GetEnvironmentVariable("AVAPERF_SAMPLESTALL");
            if (string.IsNullOrEmpty(dir) || !OperatingSystem.IsMacOS()) return;
            new Thread(() =>
            {
                // Each instance takes at most three samples, and `samples` is counted before the
                // attempt, so failed runs count too.
                while (!stopped && samples < 3)
                {
                    Thread.Sleep(20);
                    if (sw.Elapsed.TotalMilliseconds - Volatile.Read(ref last) > 250)
                    {
                        samples++;
                        // File names hold only seconds and milliseconds, so stalls in different
                        // minutes can produce the same name.
                        string file = Path.Combine(dir, "stall_" + DateTime.Now.ToString("ss.fff") + ".txt");
                        try
                        {
                            var psi = new ProcessStartInfo("/usr/bin/sample");
                            psi.ArgumentList.Add(Environment.ProcessId.ToString());
                            psi.ArgumentList.Add("1");
                            psi.ArgumentList.Add("1");
                            psi.ArgumentList.Add("-mayDie");
                            psi.ArgumentList.Add("-file");
                            psi.ArgumentList.Add(file);
                            using var p = Process.Start(psi);
                            // Waiting is capped at 20 seconds, and any error from starting or
                            // waiting on the tool is swallowed below.
                            p.WaitForExit(20000);
                        }
                        catch { }
                        // Blocks until `last` changes, so one long stall yields a single sample
                        // rather than one per poll.
                        double mark = Volatile.Read(ref last);
                        while (!stopped && Volatile.Read(ref last) == mark) Thread.Sleep(10);
                    }
                }
            }) { IsBackground = true, Name = "stall-sampler" }.Start();
        }

        public double Stop()
        {
            stopped = true;
            t.Stop();
            double now = sw.Elapsed.TotalMilliseconds;
            // Counts the gap still open at stop time: with last 1000, now 1400 and Max 300, Max
            // becomes 400.
            if (now - last > Max) Max = now - last;
            return Max;
        }
    }

    sealed class MemLic : LorlefenLic.IPlatform
    {
        /// <summary>
        /// The bytes are always 1 to 16, so every instance reports the same machine.
        /// </summary>
        public byte[] Machine() => Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        string code;
        public string LoadCode() => code;
        public void SaveCode(string c) { code = c; }
        string trial;
        /// <summary>
        /// Returns null rather than an empty array when no trial value has been saved.
        /// </summary>
        public string[] LoadTrial() => trial == null ? null : [trial];
        public void SaveTrial(string v) { trial = v; }
        readonly System.Collections.Generic.Dictionary<string, string> vals = new();
        public string LoadValue(string name) => vals.TryGetValue(name, out var v) ? v : null;
        public void SaveValue(string name, string v) => vals[name] = v;
    }
}
