using DaltaNex.Presentation.Discover;
using DaltaNex.Presentation.Licensing;

namespace DaltaNex.Presentation.Downloads;

/// <summary>
/// One job as the list draws it.
/// </summary>
public sealed class DownloadRow : ObservableObject
{
    // Rows are reused while a job keeps its place.
    DownloadItem _item;
    bool _signedInAgain;

    internal DownloadRow(DownloadItem item)
    {
        // The id is taken once from the first item. Update never changes it, so Hue falls back to
        // the same colour for the row's whole life.
        DramaId = item.DramaId;
        _item = item;
    }

    // Not settable: a row is built for one job.
    public string DramaId { get; }

    public DownloadItem Item => _item;

    /// <summary>
    /// The picture's colour, and nothing else, until the cover file has been looked at.
    /// </summary>
    public int Hue => _item.Hue ?? CardModel.HueOf(DramaId);

    public DownloadState State => _item.State;

    /// <summary>True for Waiting, Downloading and Paused: it will finish on its own.</summary>
    public bool IsActive => State is DownloadState.Waiting or DownloadState.Downloading or DownloadState.Paused
                                or DownloadState.Held or DownloadState.Merging or DownloadState.Converting;

    /// <summary>
    /// Whether this row is still part of something in progress.
    ///
    /// Held counts: a job parked on a licence decision or a sandbox limit must not detach
    /// itself from the free-download limit while it keeps consuming it.
    /// </summary>
    public bool CountsAsActive => State is DownloadState.Waiting or DownloadState.Downloading or DownloadState.Paused
                                      or DownloadState.Held;

    public string Title => _item.Title;
    public string Quality => _item.Quality;

    /// <summary>The picture's address, or null when there is none.</summary>
    public string? CoverUrl => string.IsNullOrWhiteSpace(_item.CoverUrl) ? null : _item.CoverUrl;

    public string? Folder => _item.Folder;

    /// <summary>The bar is there while something will finish; Done and Failed end with the number.</summary>
    public bool ShowBar => State is DownloadState.Waiting or DownloadState.Downloading or DownloadState.Paused
                                 or DownloadState.Merging or DownloadState.Converting;

    public bool BarDimmed => State is DownloadState.Waiting or DownloadState.Paused;

    /// <summary>
    /// Progress outside 0 to 1 is clamped, so 1.2 shows 100 and -0.1 shows 0.
    /// </summary>
    public double Percent => Math.Clamp(_item.Progress, 0d, 1d) * 100d;

    /// <summary>How far through a video is. Videos have no episode count to say instead.</summary>
    public string Sub
    {
        get
        {
            // Videos are handled first because they have no episode count to report.
            if (_item.Kind == DownloadKind.Video)
            {
                return State switch
                {
                    DownloadState.Waiting => "Waiting · TikTok video · free",
                    DownloadState.Downloading => "TikTok video · free",
                    DownloadState.Paused => "Paused · TikTok video",
                    DownloadState.Done => "Done · TikTok video" + SizeOrNothing,
                    _ => _item.Problem == DownloadProblem.SignInExpired ? ExpiredLine
                        : !string.IsNullOrWhiteSpace(_item.ProblemText) ? _item.ProblemText!.Trim()
                        : "This video couldn't be downloaded",
                };
            }

            // Profiles count videos and dramas count episodes, but Merging and Converting always
            // say "episode".
            var unit = _item.Kind == DownloadKind.Profile ? "video" : "episode";
            // Invariant culture keeps the digits the same whatever the user's locale.
            var progress = _item.EpisodesDone.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of " + Units.Count(_item.Episodes, unit);

            return State switch
            {
                DownloadState.Waiting => _item.WaitingForLicence ? "Waiting for licence · " + progress
                    : _item.Episodes > 0 ? "Waiting · " + Units.Count(_item.Episodes, unit) : "Waiting",
                DownloadState.Downloading => progress,
                DownloadState.Merging => "Merging " + Units.Count(_item.Episodes, "episode") + "…",
                DownloadState.Converting => "Making H.264 copies of " + Units.Count(_item.Episodes, "episode") + "…",
                DownloadState.Paused => "Paused · " + progress,
                DownloadState.Held => HeldOffline ? "Can't check your plan while offline"
                    : HeldForLimit ? $"Needs a plan · today's {_item.FreeLimit.ToString(System.Globalization.CultureInfo.InvariantCulture)} free dramas are used"
                    : LicenceWords.KeyProblem(_item.HoldReason),
                DownloadState.Done => "Done · " + Units.Count(_item.EpisodesDone, unit) + SizeOrNothing,
                _ => FailedLine(unit),
            };
        }
    }

    /// <summary>
    /// A size of zero or less is left out rather than shown as "0 B".
    /// </summary>
    string SizeOrNothing => _item.Bytes > 0 ? " · " + Units.Size(_item.Bytes) : "";

    /// <summary>
    /// Any problem other than sign-in or episode list shows its own text when it has some.
    /// Otherwise it falls back to a failed-episode count such as "3 of 12 episodes failed".
    /// </summary>
    string FailedLine(string unit) => _item.Problem switch
    {
        DownloadProblem.SignInExpired => ExpiredLine,
        DownloadProblem.EpisodeList => "Couldn't load the episode list",
        _ => !string.IsNullOrWhiteSpace(_item.ProblemText) ? _item.ProblemText!.Trim()
            : _item.EpisodesFailed.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of " + Units.Count(_item.Episodes, unit) + " failed",
    };

    /// <summary>Danger on a failure so it cannot be mistaken for progress.</summary>
    public Tone SubTone => State switch
    {
        DownloadState.Done => Tone.Success,
        DownloadState.Held or DownloadState.Failed => Tone.Danger,
        _ => Tone.Normal,
    };

    /// <summary>
    /// Speed and minutes left are shown only while downloading. BytesPerSecond reads as 0 in every
    /// other state.
    /// </summary>
    public bool IsRunning => State == DownloadState.Downloading;

    /// <summary>"842 KB/s".</summary>
    public string Speed => Units.Speed(_item.BytesPerSecond);

    /// <summary>The figure beside the arrow — there is no rate unit to decide.</summary>
    public long BytesPerSecond => IsRunning ? _item.BytesPerSecond : 0;

    /// <summary>
    /// The whole minutes still to come, only while the figure will keep updating.
    /// </summary>
    public string? MinutesLeft => IsRunning && _item.MinutesLeft is { } minutes
        ? Math.Max(1, minutes).ToString(System.Globalization.CultureInfo.InvariantCulture)
        : null;

    /// <summary>
    /// This is null unless the job is running and has an estimate. An estimate of 0 shows as "1".
    /// </summary>
    public bool ShowMinutesLeft => MinutesLeft is not null;

    // The folder can only be opened once the files are there.
    public bool CanOpenFolder => State == DownloadState.Done && !string.IsNullOrWhiteSpace(_item.Folder);

    // What to offer besides Remove.
    public RowAction Action => State switch
    {
        DownloadState.Held => HeldForLimit ? RowAction.SeePlans : RowAction.Retry,
        DownloadState.Failed => _item.Problem == DownloadProblem.SignInExpired && !_signedInAgain ? RowAction.LogIn : RowAction.Retry,
        _ => RowAction.None,
    };

    /// <summary>
    /// This is a prefix match, so any reason beginning with "offline" counts, whatever follows. Sub
    /// checks it before the limit.
    /// </summary>
    bool HeldOffline => State == DownloadState.Held && (_item.HoldReason ?? "").StartsWith("offline", StringComparison.Ordinal);
    /// <summary>
    /// A hold with no reason, or the reason "limit", is the free-download limit and offers See
    /// plans. Every other hold reason offers Retry and takes its text from LicenceWords.KeyProblem.
    /// </summary>
    bool HeldForLimit => State == DownloadState.Held && (_item.HoldReason is null or "limit");

    /// <summary>
    /// Whether a sign-in has finished since the job stopped.
    /// </summary>
    public bool SignedInAgain => _signedInAgain;

    string ExpiredLine => _signedInAgain ? "TikTok sign-in expired · signed in again" : "TikTok sign-in expired";

    /// <summary>
    /// Asks to be drawn only when the answer changes.
    /// </summary>
    internal void SetSignedInAgain(bool again)
    {
        // Setting the same value again returns without a notice, so repeated sign-in events don't
        // redraw every row.
        if (again == _signedInAgain) return;
        _signedInAgain = again;
        // An empty property name tells bindings that every property may have changed. Action,
        // ActionLabel, Sub and the icon flags all derive from this flag, so one notice redraws
        // them all.
        OnPropertyChanged(string.Empty);
    }

    public bool ShowAction => Action != RowAction.None;

    public string ActionLabel => Action switch
    {
        RowAction.LogIn => "Log in",
        RowAction.SeePlans => "See plans",
        _ => "Retry",
    };

    public bool ShowsRetryIcon => Action == RowAction.Retry;

    /// <summary>
    /// Retry carries the title so it names its job; Log in and See plans use the bare label.
    /// </summary>
    public string ActionName => Action == RowAction.Retry ? "Retry " + Title : ActionLabel;
    public bool ShowPause => State is DownloadState.Downloading or DownloadState.Paused;
    public bool IsPaused => State == DownloadState.Paused;
    public string PauseLabel => (IsPaused ? "Resume " : "Pause ") + Title;
    /// <summary>
    /// Held, Merging and Converting rows count as active here, so they are offered Cancel rather
    /// than Remove.
    /// </summary>
    public string RemoveLabel => (IsActive ? "Cancel " : "Remove from list: ") + Title;
    public string OpenFolderLabel => "Open folder: " + Title;

    public long AddedAt => _item.AddedAt;

    internal void Update(DownloadItem item)
    {
        // Never with someone else's id: being in a map under the wrong key would leave that
        // job's own row pointing at this one's job forever.
        if (item == _item) return;
        _item = item;
        // Every displayed value is computed from the item, so one all-properties notice replaces
        // naming each one.
        OnPropertyChanged(string.Empty);
    }
}
