using System;
using System.Threading;

namespace Dalmerix.Studio;

/// <summary>Serialises all drawing to the shared SKSurface.</summary>
public static class RenderGate
{
    private static readonly object lk = new();

    /// <summary>Generation: bumped on each Write and each Bump. A reader that
    /// sees it change between rendering and presenting holds a stale image.</summary>
    private static int gen;
    public static int Gen => Volatile.Read(ref gen);
    public static void Bump() => Interlocked.Increment(ref gen);
    public static object Lock => lk;
    public struct Releaser : IDisposable
    {
        public void Dispose()
        {
            // Releaser holds no state. Dispose it exactly once, on the thread that called Write,
            // because Monitor.Exit requires the owning thread.
            Monitor.Exit(lk);
        }
    }
    /// <summary>Exclusive, re-entrant. Use wherever the canvas is drawn to or
    /// composited.</summary>
    public static Releaser Write()
    {
        // The count rises before the lock is taken, so a reader holding the lock sees Gen change
        // as soon as a writer is waiting.
        Interlocked.Increment(ref gen);
        Monitor.Enter(lk);
        return default;
    }
}
