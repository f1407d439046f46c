namespace DaltaNex.Services;

public static class AppPaths
{
    public const string ProductName = "TikTok ShortDrama Downloader";
    public const string DisplayName = "DaltaNex";
    private const string OldFolder = "DaltaNex";

    static string Resolve()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var path = System.IO.Path.Combine(local, ProductName);
        var legacy = System.IO.Path.Combine(local, OldFolder);

        // migrate the old per-user data dir the first time the new one is used
        if (!System.IO.Directory.Exists(path) && System.IO.Directory.Exists(legacy))
        {
            try { System.IO.Directory.Move(legacy, path); }
            catch { return legacy; } // can't move (locked etc) → keep using the old dir this run
        }
        System.IO.Directory.CreateDirectory(path);
        return path;
    }

    public static string DataDir { get; } = Resolve();
}
