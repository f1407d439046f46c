namespace DaltaNex.Services;

/// <summary>Owns cross-subsystem lifecycle that isn't attributable to one domain:
/// the process Job's reason to exist is terminating descendants, so it belongs to
/// the engine (Program), not to a subsystem.</summary>
public static class EngineLifetime
{
    /// <summary>Clear run files and tool temp files left by an unclean prior exit.
    /// <see cref="CookieStore.SweepRunFiles"/> passes force=false here: at startup
    /// a live recognizer may already own a token file.</summary>
    public static void Starting()
    {
        CookieStore.SweepRunFiles(false);
        MediaTools.SweepToolTemp();
    }

    /// <summary>Last-chance cleanup on graceful engine exit. This runs the FORCED
    /// sweeps, including the cookie token.</summary>
    public static void Exiting()
    {
        // Child tools are ended first so none is still writing temp or token files while the
        // sweeps below delete them; the three-second wait bounds how long exit can stall.
        ChildProcessJob.EndAll(System.TimeSpan.FromSeconds(3));
        MediaTools.SweepToolTemp(System.TimeSpan.FromSeconds(4));
        // Forced here, unlike at start, because no recognizer outlives exit.
        CookieStore.SweepRunFiles(force: true);
        Maintenance.SweepPreviews();
    }
}
