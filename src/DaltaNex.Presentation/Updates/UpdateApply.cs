using System.Text;

namespace DaltaNex.Presentation.Updates;

/// <summary>What checking for updates believed about a release.</summary>
/// <remarks>
/// <para>
/// A deliberate value, not <see langword="null"/>: "this is the newest version" (<see cref="UpToDate"/>)
/// and "the check could not be made" (<see cref="Failed"/>) are kept apart through <see cref="IsFailure"/>.
/// </para>
/// <para>
/// <see cref="Found"/> carries the single offer the release can be reached by.
/// </para>
/// </remarks>
public sealed record UpdateCheck
{
    private readonly UpdateOffer? offer;
    private readonly bool failed;

    private UpdateCheck(UpdateOffer? offer, bool failed)
    {
        this.offer = offer;
        this.failed = failed;
    }

    /// <summary>
    /// A release the installer brings this install to. Requires an offer, because an entry with no
    /// route to the new build is no entry at all.
    /// </summary>
    public static UpdateCheck Found(UpdateOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        return new UpdateCheck(offer, failed: false);
    }

    /// <summary>No release the site can offer this install.</summary>
    public static UpdateCheck UpToDate { get; } = new(offer: null, failed: false);

    /// <summary>
    /// The check could not reach anything it could reason about. Not <see cref="UpToDate"/>:
    /// "no updates" and "couldn't look" are kept apart.
    /// </summary>
    public static UpdateCheck Failed { get; } = new(offer: null, failed: true);

    /// <summary>The release on offer, or <see langword="null"/> when there is no update.</summary>
    public UpdateOffer? Offer => offer;

    /// <summary>
    /// The check could not reach anything it could reason about. <see cref="Offer"/> is
    /// <see langword="null"/> in this case too; this is how the two are told apart.
    /// </summary>
    public bool IsFailure => failed;
}

/// <summary>
/// Checks for, downloads and applies releases.
/// </summary>
public interface IUpdateEngine
{
    /// <summary>Whether this process runs from an install that can update itself.</summary>
    bool IsInstalled { get; }

    /// <summary>A newer release on the website, reachable in this process.</summary>
    Task<UpdateCheck> CheckAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Downloads what an earlier check offered.
    /// </summary>
    /// <returns>Whether the download completed. <see langword="false"/> after cancellation.</returns>
    Task<bool> DownloadAsync(UpdateOffer offer, CancellationToken cancellationToken);

    /// <summary>
    /// Prepares the download to be applied when the process exits — relaunching afterwards when
    /// <paramref name="restart"/> is set.
    /// </summary>
    /// <returns>Whether anything is waiting on exit.</returns>
    bool ApplyOnExit(UpdateOffer offer, bool restart);

    /// <summary>
    /// Reports whole percent as the download proceeds. The default ignores the progress and
    /// completes the download.
    /// </summary>
    Task<bool> DownloadAsync(UpdateOffer offer, Action<int> progress, CancellationToken cancellationToken)
        => DownloadAsync(offer, cancellationToken);
}

/// <summary>
/// Telling the old installer's install apart on the way past it, so the update can run the old
/// one's own uninstaller silently.
///
/// Everything here is pure — the shortcut bytes and the paths are parsed without touching the
/// Start menu or the disk, so the tests can pin it.
/// </summary>
public static class OldInstallRules
{
    /// <summary>
    /// Inno Setup's uninstall registry key: the application id with <c>_is1</c> on it.
    /// </summary>
    public const string UninstallKeyName = "DaltaNex_is1";

    /// <summary>
    /// How the old uninstaller is raised: silently, with no message boxes and no restart.
    /// </summary>
    public const string SilentArguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";

    /// <summary>
    /// The uninstaller the old registry key names, refused when it is any other file.
    ///
    /// Parsed rather than prefix-matched — Inno may quote the path and may append the silence flags —
    /// and the accepted shape is Inno's own: <c>unins</c>, three digits, <c>.exe</c>, written into
    /// the install directory that the same key names.
    /// </summary>
    public static string? Uninstaller(string? uninstallString, string? installLocation, Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(fileExists);
        if (string.IsNullOrWhiteSpace(uninstallString))
        {
            return null;
        }

        string command = uninstallString.Trim();
        string executable;
        if (command[0] == '"')
        {
            int close = command.IndexOf('"', 1);
            // The opening quote alone, or an empty pair of quotes, leaves close below 2 and is
            // refused rather than read as an empty path.
            if (close < 2)
            {
                return null;
            }

            executable = command[1..close];
        }
        else
        {
            // Unquoted, the path runs up to the first " /", where Inno's flags begin; a path that
            // itself contains " /" is cut there and then fails the checks below.
            int arguments = command.IndexOf(" /", StringComparison.Ordinal);
            executable = arguments > 0 ? command[..arguments] : command;
        }

        executable = executable.Trim();
        // Only a fully qualified path is accepted, so a bare name or relative path cannot resolve
        // against the current directory.
        if (executable.Length == 0 || !Path.IsPathFullyQualified(executable))
        {
            return null;
        }

        string filename = Path.GetFileName(executable);
        // Exactly twelve characters, "unins" plus three ASCII digits plus ".exe": "unins000.exe"
        // and "UNINS123.EXE" pass, "unins1.exe" and "uninstall.exe" fail.
        if (filename.Length != "unins000.exe".Length ||
            !filename.StartsWith("unins", StringComparison.OrdinalIgnoreCase) ||
            !filename.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            !filename[5..8].All(char.IsAsciiDigit))
        {
            return null;
        }

        // This holds the full path of the uninstaller file, and that file path is
        // what is returned.
        string uninstaller = Path.GetFullPath(executable);
        // With no install location recorded, the directory check is skipped and only the file name
        // shape and existence decide.
        if (!string.IsNullOrWhiteSpace(installLocation))
        {
            // Written with a trailing separator sometimes and not others, as every Inno install path is.
            string declared = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installLocation.Trim()));
            if (!string.Equals(Path.GetDirectoryName(uninstaller), declared, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        // Existence is checked last through the injected probe, so the parsing above stays free of
        // disk access.
        return fileExists(uninstaller) ? uninstaller : null;
    }

    /// <summary>
    /// Whether a shortcut's bytes contain <paramref name="mark"/> — the old install's path — as
    /// UTF-16 or as single-byte text. The name is not the marker: shortcuts of the new install are
    /// named after the same app, and would be matched too.
    ///
    /// Caveat — a .lnk may store the target as an ItemID list rather than a readable path; such a
    /// shortcut reads as not pointing at the install.
    /// </summary>
    public static bool ShortcutPointsInto(byte[] shortcut, string mark)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        // Fewer than four bytes cannot hold even two UTF-16 characters; an empty mark would match
        // every shortcut, so it is refused.
        if (string.IsNullOrEmpty(mark) || shortcut.Length < 4)
        {
            return false;
        }

        // Decoded as UTF-16 from offsets 0 and 1, so a path at either byte alignment is found,
        // and as Latin-1 for a single-byte path.
        string even = Encoding.Unicode.GetString(shortcut);
        // Dropping the first byte shifts the pairing by one, so a path stored at an odd offset
        // decodes cleanly here.
        string odd = Encoding.Unicode.GetString(shortcut, 1, shortcut.Length - 1);
        return even.Contains(mark, StringComparison.OrdinalIgnoreCase) ||
               odd.Contains(mark, StringComparison.OrdinalIgnoreCase) ||
               Encoding.Latin1.GetString(shortcut).Contains(mark, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A running copy of the app is only the install's business when it runs under one of the old
    /// process names and its executable is directly in the install folder.
    /// </summary>
    public static bool IsOldApp(string? processName, string? exePath, string? installFolder)
    {
        // Contains with a null name and this comparer returns false, so a process with no name is
        // rejected here.
        if (!ProcessNames.Contains(processName, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(exePath) || string.IsNullOrWhiteSpace(installFolder))
        {
            return false;
        }

        // The folder is normalised and stripped of a trailing separator so "C:\App\" and "C:\App"
        // compare equal to the exe's directory; only a direct child matches, not a subfolder.
        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installFolder));
        return string.Equals(Path.GetDirectoryName(Path.GetFullPath(exePath)), folder,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The process names the old app ran under.
    /// </summary>
    public static IReadOnlyList<string> ProcessNames { get; } = ["TikTokSytaNor", "DaltaNex"];
}
