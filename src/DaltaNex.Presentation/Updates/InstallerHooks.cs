namespace DaltaNex.Presentation.Updates;

/// <summary>
/// The installer's startup hooks and the "was this installed" probe, answered without
/// referencing Velopack itself.
///
/// <para>
/// Two questions, because they have two costs. A hook call must run its hook and exit —
/// nothing else; <see cref="ShouldRun"/> asks that question. A probe only answers "is this a
/// Setup-installed copy" — it must never spawn, never throw, never write
/// (<see cref="LooksInstalled"/>).
/// </para>
/// </summary>
public static class InstallerHooks
{
    /// <summary>
    /// The first arguments a hook call carries, in both spellings: <c>--veloapp-*</c> and
    /// <c>--squirrel-*</c>.
    /// </summary>
    public static readonly IReadOnlyList<string> HookArguments =
    [
        "--veloapp-install", "--veloapp-updated", "--veloapp-obsolete", "--veloapp-uninstall",
        "--squirrel-install", "--squirrel-updated", "--squirrel-obsolete", "--squirrel-uninstall",
    ];

    /// <summary>The name the pack gives the updater, one level above the appdir.</summary>
    public const string UpdateExeName = "Update.exe";

    /// <summary>The manifest that sits inside an installed appdir.</summary>
    public const string VelopackManifestName = "sq.version";

    /// <summary>
    /// Should this launch run a startup hook and exit? Yes for a hook call (see
    /// <see cref="IsHookCall"/>) that the updater could have launched — one with an
    /// <see cref="UpdateExeName"/> one level up.
    /// </summary>
    public static bool ShouldRun(
        IReadOnlyList<string> args,
        string appDirectory,
        Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(appDirectory);
        ArgumentNullException.ThrowIfNull(fileExists);

        if (!IsHookCall(args))
            return false;

        // An empty directory would resolve to the current directory, so it is refused before
        // GetFullPath.
        if (appDirectory.Length == 0)
            return false;

        try
        {
            // The parent of the version directory; trimmed first, so the answer doesn't
            // depend on how the caller spelt the path. A root directory has no parent and
            // can't be beside an updater.
            var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDirectory)));
            // Only the parent's Update.exe is consulted here, unlike LooksInstalled, which also
            // needs the manifest inside the directory.
            return parent is not null && fileExists(Path.Combine(parent, UpdateExeName));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
            or PathTooLongException or IOException or UnauthorizedAccessException)
        {
            // Not a usable path shape, so not an install. The caller runs normally.
            return false;
        }
    }

    /// <summary>
    /// Is this copy installed by the updater? Two files say so: <see cref="UpdateExeName"/>
    /// one level up, and the <see cref="VelopackManifestName"/> manifest inside the appdir.
    ///
    /// <para>
    /// This stays total and side-effect-free — no process spawn, no throw, no write.
    /// False whenever the question can't be answered.
    /// </para>
    /// </summary>
    public static bool LooksInstalled(string appDirectory, Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(appDirectory);
        ArgumentNullException.ThrowIfNull(fileExists);

        if (appDirectory.Length == 0)
            return false;

        try
        {
            // Trimming the separator first makes "C:\app\current\" and "C:\app\current" give the
            // same parent.
            var trimmed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDirectory));
            var parent = Path.GetDirectoryName(trimmed);

            // Both files must exist; the updater beside the directory alone is not enough to call
            // the copy installed.
            return parent is not null
                && fileExists(Path.Combine(parent, UpdateExeName))
                && fileExists(Path.Combine(trimmed, VelopackManifestName));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
            or PathTooLongException or IOException or UnauthorizedAccessException)
        {
            // Not a usable path shape, so not an install — same answer as ShouldRun.
            return false;
        }
    }

    /// <summary>
    /// Is this launch a startup-hook call — the name check alone.
    /// <c>ShouldRun</c> is this plus the locality check.
    /// </summary>
    public static bool IsHookCall(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // A hook call carries the hook name first and the version second; names compare
        // case-insensitively. A lone hook name doesn't qualify.
        return args.Count >= 2
            && HookArguments.Contains(args[0], StringComparer.OrdinalIgnoreCase);
    }
}
