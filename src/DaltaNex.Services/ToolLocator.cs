namespace DaltaNex.Services;

/// <summary>Finds the tools: a copy in the app's own tools folder first, then the per-user one that
/// ToolBootstrapper downloads into. Off Windows, the system's own on PATH.</summary>
public static partial class ToolLocator
{
    /// <summary>Smaller than this, a yt-dlp.exe is taken as a broken or stub download.</summary>
    private const long MinYtDlpBytes = 1_000_000;

    /// <summary>
    /// The per-user tools folder, fixed for the life of the process.
    /// </summary>
    public static string ToolsDir { get; } = Path.Combine(CookieStore.DataDir, "tools");

    /// <summary>Where the folder build of yt-dlp is installed.</summary>
    public static string YtDlpFolderDir => Path.Combine(ToolsDir, "yt-dlp");

    /// <summary>The best yt-dlp on this machine — a current folder build if present, else the single exe.</summary>
    public static string YtDlpPath => FolderBuild() ?? SingleYtDlp;

    /// <summary>The single-file yt-dlp.</summary>
    public static string SingleYtDlp => Find("yt-dlp.exe", MinYtDlpBytes);

    public static string FfmpegPath => Find("ffmpeg.exe");
    /// <summary>The tools folder shipped beside the app; searched before the per-user one.</summary>
    private static readonly string AppToolsDir = Path.Combine(AppContext.BaseDirectory, "tools");

    /// <summary>
    /// The first directory with an acceptable file wins, so the app's bundled copy shadows the
    /// downloaded one. Returns null when neither has it.
    /// </summary>
    internal static string Find(string exe, long minBytes = 0)
    {
        // Off Windows the tools come from the system's packages: on PATH, no ".exe", no size floor.
        if (!OperatingSystem.IsWindows()) return OnPath(Path.GetFileNameWithoutExtension(exe));
        // The order is app folder, then per-user folder.
        foreach (var dir in new[] { AppToolsDir, ToolsDir })
        {
            var path = Path.Combine(dir, exe);
            if (Ok(path, minBytes)) return path;
        }
        return null;
    }

    /// <summary>The folder build, in the app folder or the per-user one. `current` rejects one older
    /// than the single-file yt-dlp.</summary>
    private static string FolderBuild(bool current = true)
    {
        foreach (var dir in new[] { Path.Combine(AppToolsDir, "yt-dlp"), YtDlpFolderDir })
        {
            var path = Path.Combine(dir, "yt-dlp.exe");
            // A folder build's exe is no use without its _internal folder beside it.
            if (!Ok(path, MinYtDlpBytes) || !Directory.Exists(Path.Combine(dir, "_internal"))) continue;
            // Rejects a folder build older than the single exe. If either version is unknown, the
            // comparison isn't true, so the folder build is skipped.
            if (current && SingleYtDlp is { } single && !(VersionOf(path) >= VersionOf(single))) continue;
            return path;
        }
        return null;
    }

    /// <summary>A real file, no smaller than the given minimum.</summary>
    private static bool Ok(string path, long minBytes)
    {
        // Any I/O error counts as "not there" rather than throwing.
        try { return File.Exists(path) && (minBytes <= 0 || new FileInfo(path).Length >= minBytes); }
        catch { return false; }
    }

    /// <summary>ffmpeg's folder, or null when there's no ffmpeg.</summary>
    public static string FfmpegDir
        => FfmpegPath is { } p ? Path.GetDirectoryName(p) : null;

    /// <summary>
    /// Caches versions by path, case-insensitively, to match Windows paths.
    /// </summary>
    private static readonly Dictionary<string, (DateTime seen, Version version)> Versions
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether each tool was found; Ready when both were.</summary>
    public static bool HasYtDlp => YtDlpPath is not null;
    public static bool HasFfmpeg => FfmpegPath is not null;
    public static bool Ready => HasYtDlp && HasFfmpeg;

    /// <summary>Whether a folder build is on this machine that is no older than the single-file yt-dlp.</summary>
    public static bool HasCurrentFolderBuild => FolderBuild(current: true) is not null;
}
