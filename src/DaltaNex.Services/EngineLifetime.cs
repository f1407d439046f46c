namespace DaltaNex.Services;

/// <summary>Owns cross-subsystem lifecycle that isn't attributable to one domain:
/// the process Job's reason to exist is terminating descendants, so it belongs to
/// the engine (Program), not to a subsystem.</summary>
public static class EngineLifetime
{
    /// <summary>Clear run files and tool temp files left by an unclean prior exit.
    /// <see cref="CookieStore.SweepRunFiles"/> runs its startup sweep here: only the run
    /// folders of processes no longer running, so a concurrent instance keeps its files.</summary>
    public static void Starting()
    {
        ChildProcessJob.Begin();
        CookieStore.SweepRunFiles(false);
        MediaTools.SweepToolTemp();
    }

    /// <summary>Last-chance cleanup on graceful engine exit: this process's own run
    /// files, tool temp and previews.</summary>
    public static void Exiting()
    {
        // Child tools are ended first so none is still writing temp or token files while the
        // sweeps below delete them; the three-second wait bounds how long exit can stall.
        ChildProcessJob.EndAll(System.TimeSpan.FromSeconds(3));
        MediaTools.SweepToolTemp(System.TimeSpan.FromSeconds(4));
        // Only this process's own cookie files and run folder: another instance may still be running.
        CookieStore.SweepRunFiles(ownOnly: true);
        Maintenance.SweepPreviews();
    }
}
