/*
 * Replaces the user profile folder in a display path with an ellipsis and returns any other path
 * unchanged.
 */
namespace DaltaNex.Presentation;

public static class PathText
{
    /// Collapses the user profile folder to "…" and keeps the rest of the path.
    public static string Shorten(string path) =>
        Shorten(path, System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile));

    public static string Shorten(string path, string profile)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(profile);

        // The trailing backslash keeps a sibling folder with the same prefix from matching.
        if (profile.Length == 0 || !path.StartsWith(profile + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        // The profile's parent is kept, so profile C:\Users\me and path C:\Users\me\Videos\a.mp4
        // give C:\Users\…\Videos\a.mp4.
        return System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(profile) ?? "",
            "…",
            path[(profile.Length + 1)..]);
    }
}
