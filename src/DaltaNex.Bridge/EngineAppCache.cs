using DaltaNex.Presentation.Settings;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>
/// The Settings tab's cache clear: the maintenance cache plus the files
/// directly inside the given folders.
/// </summary>
public sealed class EngineAppCache : IAppCache
{
    // Only the files in these folders are counted and cleared.
    private string[] _folders;

    public EngineAppCache(params string[] folders) => _folders = folders;

    public long Size => Maintenance.CacheBytes() + _folders.Sum(FolderBytes);

    public void Clear()
    {
        Maintenance.ClearCache();
        // Each folder has its own try, so one failing folder does not stop the others. A failure
        // partway through a folder leaves that folder's remaining files in place.
        foreach (string folder in _folders)
            try
            {
                // A missing folder is skipped. Subfolders and their contents are never touched.
                if (Directory.Exists(folder))
                    foreach (string file in Directory.EnumerateFiles(folder))
                        File.Delete(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
    }

    private static long FolderBytes(string folder)
    {
        long bytes = 0;
        try
        {
            // Only top-level files are counted. After an error, the bytes summed so far are still
            // returned.
            if (Directory.Exists(folder))
                foreach (string file in Directory.EnumerateFiles(folder))
                    bytes += new FileInfo(file).Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return bytes;
    }
}
