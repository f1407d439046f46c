/*
 * Derives the app's storage locations from one root folder; the settings file and logs folder are
 * recomputed from Root on each read.
 */
namespace DaltaNex.Presentation;

public sealed class AppPaths
{
    public const string FolderName = "TikTok ShortDrama Downloader";

    public AppPaths(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = root;
    }

    /// <summary>
    /// Places the root under the current user's local application data folder.
    /// </summary>
    public static AppPaths ForCurrentUser() =>
        new(System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            FolderName));

    public string Root { get; }

    public string SettingsFile => System.IO.Path.Combine(Root, "app.json");

    public string LogsFolder => System.IO.Path.Combine(Root, "logs");
}
