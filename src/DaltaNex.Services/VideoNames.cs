using System.Globalization;
using System.IO;
using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>
/// How single TikTok videos are named on disk: the counterpart of <see cref="EpisodeNames"/>.
/// Videos live in one folder under the save folder, <c>TikTok Videos</c>; a creator's videos in
/// <c>TikTok Videos\@handle</c>, each named <c>{number:000} - {title}.mp4</c>.
/// </summary>
public static class VideoNames
{
    private const string FolderName = "TikTok Videos";
    private const int MaxPathChars = 259;
    // Room kept for a " [123456]" tag and the working suffixes (".f137.mp4.part").
    private const int TailChars = 24;

    /// <summary>The name of a video job's file: the one it claimed, or "" before it has.</summary>
    public static string File(DownloadJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        return job.VideoFile ?? "";
    }

    /// <summary>The folder of single videos under the save folder <paramref name="root"/>.</summary>
    public static string Root(string root) => Path.Combine(root, FolderName);

    /// <summary>The folder of one creator's videos.</summary>
    public static string ProfileFolder(string root, string handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        return Path.Combine(Root(root), SafeNames.Component("@" + handle.Trim().TrimStart('@'), 100));
    }

    /// <summary>True when <paramref name="dir"/> is the videos folder, not a drama's.</summary>
    public static bool IsVideosFolder(string dir) =>
        string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(dir)), FolderName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The number part of a file name; empty for a video that has no number.</summary>
    public static string Prefix(int number) =>
        number > 0 ? number.ToString("000", CultureInfo.InvariantCulture) + " - " : "";

    /// <summary>How many characters a title may take in <paramref name="dir"/> after <paramref name="prefix"/>.</summary>
    public static int TitleRoom(string dir, string prefix) =>
        Math.Clamp(MaxPathChars - dir.Length - 1 - prefix.Length - ".mp4".Length - TailChars, 16, 80);

    /// <summary>A file title from the video's caption, or its id when the caption is blank.</summary>
    public static string Title(string desc, string id, int room) =>
        string.IsNullOrWhiteSpace(desc) ? id : SafeNames.Component(desc, room);

    /// <summary>The output template handed to yt-dlp for the file <paramref name="name"/>.</summary>
    public static string OutputTemplate(string folder, string name) =>
        Path.Combine(folder, (name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name) + ".%(ext)s");
}
