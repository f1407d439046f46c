using System.Globalization;

namespace DaltaNex.Presentation.Updates;

/// <summary>
/// The strings the update surface works with, in one place so the toast, the section and the
/// prompt agree on them.
/// </summary>
public static class UpdateText
{
    /// <summary>The application's own name.</summary>
    public const string AppName = "DaltaNex";

    /// <summary>Worded rather than just the verb: "Restart" alone could be read as this machine.</summary>
    public const string RestartNowLabel = "Restart now";

    /// <summary>Said when a download finishes.</summary>
    public const string ReadyToast = "A new version is ready";

    public const string UpToDateToast = "DaltaNex is up to date";

    public const string CheckFailedToast = "Updates aren't available right now";

    public const string UpdateFromWebsiteToast = "Couldn't get the update in the app";

    public const string WebsiteLabel = "Download from the website";

    public const string DownloadPage = "https://tiktok.vendor.example/download/";

    public const string RestartWhenFreeToast =
        "Restarts to update when your downloads are done";

    /// <summary>While a download runs, naming the version.</summary>
    public static string DownloadingStatus(string version)
        => $"Downloading version {version}…";

    public const string OffStatus = "Updates are off in development builds";

    public const string NotInstalledStatus = "Install DaltaNex so it can update itself";

    /// <summary>Before the first background check has reported in.</summary>
    public const string NotCheckedStatus = "Not checked yet";

    public const string CheckingStatus = "Checking for updates…";

    /// <summary>Said the same whether the check could not reach the site or the install could not take the file.</summary>
    public const string FailedStatus = "Updates aren't available right now";

    public const string ReadyStatus = "Update ready — restart to finish updating";

    /// <summary>A ready update waiting for the app's own downloads to finish before it restarts.</summary>
    public const string ReadyWhenFreeStatus = "Update ready — restarts when your downloads are done";

    public const string RestartingStatus = "Restarting to finish updating…";

    /// <summary>The opening line of the update window — broad-audience copy, no release jargon.</summary>
    public const string PromptTitle = "Update available";

    /// <summary>
    /// One line, present tense, nothing decided about this machine.
    /// </summary>
    public const string PromptLine = "A newer version of DaltaNex is available.";

    /// <summary>The heading over the notes.</summary>
    public const string WhatsNew = "What's new";

    /// <summary>Said in place of an empty space when the release brought no notes.</summary>
    public const string NoNotes = "This version has no notes.";

    public const string UpdateNowLabel = "Update now";

    public const string LaterLabel = "Later";

    public const string TryAgainLabel = "Try again";

    public const string DownloadFailedLine =
        "The update couldn't download. Check your connection, then try again.";

    public const string WaitingForDownloadsLine =
        "Restarts to update when your downloads are done";

    public const string RestartingLine = "Restarting to update…";

    /// <summary>The notes heading naming a version.</summary>
    public static string WhatsNewIn(string version) => $"What's new in {version}";

    /// <summary>The offer button's label.</summary>
    public static string UpdateTo(string version) => $"Update to {version}";

    /// <summary>One line under the notes while the download runs — real whole percent, no time estimate.</summary>
    public static string DownloadingLine(int percent)
        => "Downloading the update… " + percent.ToString(CultureInfo.InvariantCulture) + " %";

    /// <summary>Relative to the machine's own day: today, yesterday, or the date.</summary>
    public static string LastChecked(DateTimeOffset at, DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);

        // The local wall-clock time is kept as a DateTime so its date compares directly with
        // today's date in the same zone.
        DateTime local = TimeZoneInfo.ConvertTime(at, zone).DateTime;
        DateTime today = TimeZoneInfo.ConvertTime(now, zone).Date;
        string time = local.ToString("HH:mm", CultureInfo.InvariantCulture);

        if (local.Date == today)
        {
            return $"Last checked today at {time}";
        }

        // Calendar days in the given zone: a check at 23:50 seen at 00:10 reads as yesterday.
        if (local.Date == today.AddDays(-1))
        {
            return $"Last checked yesterday at {time}";
        }

        // Older checks show only month and day, in invariant culture, for example "Last checked on
        // Mar 4".
        return "Last checked on " + local.ToString("MMM d", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One sentence for the whole section: the running version, then what the updater last
    /// reported, or when it last checked.
    /// </summary>
    public static string Status(AppUpdater updater, DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(updater);

        string status = updater.State switch
        {
            UpdateState.Off => OffStatus,
            UpdateState.NotInstalled => NotInstalledStatus,
            UpdateState.Checking => CheckingStatus,
            UpdateState.Failed => FailedStatus,
            UpdateState.Downloading => DownloadingStatus(updater.ReadyVersion ?? updater.OfferedVersion ?? string.Empty),
            UpdateState.Ready => ReadyStatus,
            UpdateState.ReadyWaitingForDownloads => ReadyWhenFreeStatus,
            UpdateState.Restarting => RestartingStatus,
            _ => updater.LastCheck is { } at ? LastChecked(at, now, zone) : NotCheckedStatus,
        };

        return updater.VersionText + " · " + status;
    }
}
