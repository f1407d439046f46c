using System.Diagnostics;

namespace DaltaNex.Services;

/// <summary>The tools the app starts (yt-dlp, ffmpeg, ffprobe), kept so that they end with the app:
/// <see cref="EndAll"/> ends every one still running, with its own children.</summary>
public static class ChildProcessJob
{
    private static readonly List<Process> Children = [];

    /// <summary>True once the app has begun ending its tools; a tool that exits from then on was
    /// stopped, not failed.</summary>
    public static bool Ending { get; private set; }

    /// <summary>A new lifetime: tools started from now on run.</summary>
    public static void Begin() { lock (Children) Ending = false; }

    /// <summary>Starts the process and keeps it until it exits. One started while ending is ended at once.</summary>
    public static void Start(Process p)
    {
        ArgumentNullException.ThrowIfNull(p);
        lock (Children)
        {
            p.Start();
            // Finished ones are dropped here, so the list holds only what may still run.
            Children.RemoveAll(Gone);
            Children.Add(p);
            if (Ending) Kill(p);
        }
    }

    /// <summary>Ends every tool still running, with its whole process tree, and waits at most
    /// <paramref name="wait"/> for them to go.</summary>
    public static void EndAll(TimeSpan wait)
    {
        Process[] all;
        lock (Children) { Ending = true; all = [.. Children]; }
        foreach (var p in all) Kill(p);
        var until = DateTime.UtcNow + wait;
        foreach (var p in all)
        {
            // A process its caller has already disposed can't be waited on; it is taken as gone.
            try { p.WaitForExit(Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)); } catch { }
        }
    }

    private static void Kill(Process p)
    {
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
    }

    private static bool Gone(Process p)
    {
        try { return p.HasExited; } catch { return true; }
    }
}
