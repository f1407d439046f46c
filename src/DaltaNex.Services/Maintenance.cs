using System.IO;

namespace DaltaNex.Services;

/// <summary>
/// The app's own cache: episodes fetched for the preview player, under <c>cache\preview</c> in the
/// data folder.
/// </summary>
public static class Maintenance
{
    /// <summary>Where the player's episodes and their run folders go.</summary>
    public static string PreviewDir { get; } = Path.Combine(AppPaths.DataDir, "cache", "preview");

    /// <summary>Deletes previews last written more than <paramref name="olderThan"/> ago; all of them when null.</summary>
    public static void SweepPreviews(TimeSpan? olderThan = null)
    {
        if (!Directory.Exists(PreviewDir)) return;
        var before = DateTime.UtcNow - (olderThan ?? TimeSpan.Zero);
        foreach (var entry in new DirectoryInfo(PreviewDir).EnumerateFileSystemInfos())
            try
            {
                if (olderThan is not null && entry.LastWriteTimeUtc >= before) continue;
                if (entry is DirectoryInfo dir) dir.Delete(true);
                else entry.Delete();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Deletes one preview episode and the files beside it that share its name (subtitles).</summary>
    public static void DeletePreview(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        if (Path.GetDirectoryName(full) is not { } dir
            || !(dir + Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(PreviewDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(dir))
            return;
        foreach (var file in Directory.EnumerateFiles(dir, Path.GetFileNameWithoutExtension(full) + ".*"))
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Bytes the previews take.</summary>
    public static long CacheBytes()
    {
        try
        {
            return Directory.Exists(PreviewDir)
                ? new DirectoryInfo(PreviewDir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>Deletes every preview.</summary>
    public static void ClearCache() => SweepPreviews();
}
