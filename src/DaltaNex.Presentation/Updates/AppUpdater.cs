using System.Runtime.CompilerServices;

namespace DaltaNex.Presentation.Updates;

/// <summary>
/// The one-click update inside the app: a check, a silent background download, and a
/// restart that puts the new version on — driven through the update engine.
///
/// <para>
/// Update decisions — schedule, notes, offer, percent, restart-on-quit — are this class's.
/// The App decides when to start it, shows the pieces this raises, and says whether
/// playback is busy.
/// </para>
/// </summary>
public sealed class AppUpdater : ObservableObject, IDisposable
{
    /// <summary>A check no newer than this is not repeated.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    /// <summary>Quiet for a few seconds after launch, so a check never competes with opening.</summary>
    public static readonly TimeSpan LaunchCheckDelay = TimeSpan.FromSeconds(5);

    /// <summary>How often a waiting restart asks whether the streaming queue is free again.</summary>
    public static readonly TimeSpan BusyPollInterval = TimeSpan.FromSeconds(2);

    /// <summary>One wait never sleeps longer than this, so a clock change or a suspend is
    /// noticed within the hour.</summary>
    public static readonly TimeSpan LongestWait = TimeSpan.FromHours(1);

    private readonly IUpdateEngine _engine;
    private readonly TimeProvider _clock;
    private readonly Func<bool> _isBusy;
    private readonly Action _requestQuit;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _life = new();

    private CancellationTokenSource? _schedule;
    private UpdateState _state;
    private UpdateOffer? _offer;
    private UpdateOffer? _ready;
    private DateTimeOffset? _lastAttempt;
    private bool _started;
    private bool _restartRequested;
    private bool _handedOver;
    private bool _disposed;

    public AppUpdater(
        IUpdateEngine engine,
        TimeProvider clock,
        string versionText,
        Func<bool> isBusy,
        Action requestQuit,
        Action<string>? log = null)
        : this(versionText, log, clock, isBusy, requestQuit)
    {
        ArgumentNullException.ThrowIfNull(engine);

        // The one call here that can throw of its own accord. The updater is advisory: a copy
        // that can't find out about updates runs exactly as well as one that can, so the throw
        // turns updates off instead of costing the player their window.
        bool installed;
        // Everything before this point is set by the private constructor, so a throw here leaves
        // the updater in state Off with a working log and no engine.
        try
        {
            installed = engine.IsInstalled;
        }
        catch (Exception ex)
        {
            _log($"Updates: off (the installer couldn't say whether this copy is installed: {ex.GetType().Name}).");
            // Returning before _engine is set keeps it null, which every public method treats as
            // "no updates".
            return;
        }

        _engine = engine;

        if (installed)
        {
            _state = UpdateState.Idle;
            _log("Updates: on.");
        }
        else
        {
            // A portable or source run: there's nothing to install into.
            _state = UpdateState.NotInstalled;
            _log("Updates: this copy wasn't installed by Setup, so it doesn't update itself.");
        }
    }

    private AppUpdater(string versionText, Action<string>? log, TimeProvider? clock = null,
        Func<bool>? isBusy = null, Action? requestQuit = null)
    {
        ArgumentNullException.ThrowIfNull(versionText);

        VersionText = versionText;
        _log = log ?? delegate { };
        _clock = clock ?? TimeProvider.System;
        _isBusy = isBusy ?? (() => false);
        _requestQuit = requestQuit ?? delegate { };
        _state = UpdateState.Off;
    }

    /// <summary>
    /// A runtime with nothing to update and no window to warn about it — tests, or a caller
    /// with no UI. Checks nothing, shows nothing.
    /// </summary>
    public static AppUpdater Off(string versionText) => new(versionText, log: null);

    /// <summary>Raised once when an update has been found and its download has begun.</summary>
    public event EventHandler? UpdateFound;

    /// <summary>Raised once when the new version is fully downloaded.</summary>
    public event EventHandler? UpdateReady;

    /// <summary>The answer to a "Check now" that found nothing — the scheduled checks stay silent.</summary>
    public event EventHandler? ManualCheckUpToDate;

    /// <summary>The answer to a "Check now" that couldn't reach an answer.</summary>
    public event EventHandler? ManualCheckFailed;

    /// <summary>Raised when the player asks for the notes of the offered update.</summary>
    public event EventHandler? OfferRequested;

    /// <summary>Where the update is. <see cref="UpdateState.NotInstalled"/> means this copy has
    /// no installer to update through at all.</summary>
    public UpdateState State => _state;

    /// <summary>The version this copy is running, as the header writes it — "1.0.0" or "1.0.0-beta.1".</summary>
    public string VersionText { get; }

    /// <summary>The version being offered: set once a check has found one.</summary>
    public string? OfferedVersion => _offer?.Version;

    /// <summary>The notes of the version being offered — markdown, as the feed's releases carry it.</summary>
    public string OfferedNotes => _offer?.NotesMarkdown ?? string.Empty;

    /// <summary>The download percentage, bound by the tray row's header while downloading.</summary>
    public int DownloadPercent { get; private set; }

    /// <summary>The version the row offers to restart into once it's <see cref="UpdateState.Ready"/>.</summary>
    public string? ReadyVersion { get; private set; }

    /// <summary>The notes of the version the row offers to restart into.</summary>
    public string ReadyNotes { get; private set; } = string.Empty;

    /// <summary>
    /// Whether a check happens now at all — only <see cref="UpdateState.Idle"/>,
    /// <see cref="UpdateState.UpToDate"/> and <see cref="UpdateState.Failed"/>, started, and
    /// before disposal. Bound by the menu, so the item dims for the whole of a download or a restart.
    /// </summary>
    public bool CanCheckNow
        => _started
           && !_disposed
           && _engine is not null
           && (_state is UpdateState.Idle or UpdateState.UpToDate or UpdateState.Failed);

    /// <summary>Whether automatic checks are on — the menu item's own switch.</summary>
    public bool ChecksAutomatically { get; private set; } = true;

    /// <summary>When a check last reached an answer — the preference is persisted through this.</summary>
    public DateTimeOffset? LastCheck { get; private set; }

    /// <summary>
    /// Put the last two choices back, before the schedule looks at them: the setting and
    /// when the last check ran. Logs nothing — the choices were the player's, not news.
    /// </summary>
    public void Restore(bool checksAutomatically, DateTimeOffset? lastCheck)
    {
        // A restore after Start() would change a schedule that is already running.
        if (_started) return;

        ChecksAutomatically = checksAutomatically;
        LastCheck = lastCheck;
    }

    /// <summary>Begin the automatic checks — called once the window is up and the log exists.</summary>
    public void Start()
    {
        if (_started || _disposed) return;
        _started = true;

        // _started is set even when updates are off, so a later Restore is still refused and a
        // second Start does nothing.
        if (_engine is null || _state != UpdateState.Idle)
            return;

        // Until here CanCheckNow was false for want of _started.
        OnPropertyChanged(nameof(CanCheckNow));

        // A restored check no older than CheckInterval is not repeated; else the launch quiet is
        // waited out.
        if (ChecksAutomatically)
        {
            var soonest = _clock.GetUtcNow() + LaunchCheckDelay;
            Schedule(LastCheck + CheckInterval is { } due && due > soonest ? due : soonest);
        }
    }

    /// <summary>
    /// Turns the automatic checks on or off. Turning them off cancels the scheduled check;
    /// turning them on schedules the next one.
    /// </summary>
    public void SetChecksAutomatically(bool on)
    {
        if (ChecksAutomatically == on || _disposed) return;

        ChecksAutomatically = on;
        OnPropertyChanged(nameof(ChecksAutomatically));
        _log(on ? "Updates: automatic checks on." : "Updates: automatic checks off.");

        // Only settled states reschedule; during a check, download or restart, the flag is
        // recorded and Finish applies it once the cycle ends.
        if (!_started || _engine is null
            || _state is not UpdateState.UpToDate and not UpdateState.Failed and not UpdateState.Idle)
            return;

        if (!on)
        {
            CancelSchedule();
            return;
        }

        // 24h since the last attempt, else the restored last check — or, with none to remember,
        // just after the launch quiet — and never in the past.
        var now = _clock.GetUtcNow();
        // Example: last attempt at 09:00 and now 10:00 gives a due of 09:00 next day; a due
        // already past becomes now plus five seconds.
        var due = (_lastAttempt ?? LastCheck) is { } last ? last + CheckInterval : now + LaunchCheckDelay;
        Schedule(due > now ? due : now + LaunchCheckDelay);
    }

    /// <summary>
    /// A check the player asked for: it happens now, and its answer is said out loud —
    /// "You're up to date", or the update that was found.
    ///
    /// <para>
    /// A check is only run when no other is running and no download is under way;
    /// otherwise nothing happens and nothing is said.
    /// </para>
    /// </summary>
    public Task CheckNowAsync()
    {
        if (!CanCheckNow) return Task.CompletedTask;

        return RunCheckAsync(manual: true);
    }

    /// <summary>
    /// What the player said yes to — ask the App to show the update's notes.
    /// Nothing happens while there's no offer.
    /// </summary>
    public void RequestOffer()
    {
        if (_disposed || _offer is null)
            return;

        OfferRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Put the new version on: now if the player is free, otherwise once the downloads have
    /// ended. Asked again while waiting, it restarts regardless.
    /// </summary>
    public void RestartNow()
    {
        if (_disposed) return;

        switch (_state)
        {
            case UpdateState.Ready:
                // The busy callback belongs to the App; it is asked only here and in the watcher's
                // polls, never while checking or downloading.
                if (_isBusy())
                {
                    // The watcher below restarts once the queue is free again.
                    SetState(UpdateState.ReadyWaitingForDownloads);
                    // Not awaited: the watcher runs on its own and ends on disposal through _life,
                    // or when the state leaves ReadyWaitingForDownloads.
                    RestartWhenFreeAsync(_life.Token);
                }
                else
                {
                    Restart();
                }
                return;

            case UpdateState.ReadyWaitingForDownloads:
            // A second request while waiting, or while a restart is already under way, asks the
            // App to quit again without waiting for the queue.
            case UpdateState.Restarting:
                Restart();
                return;
        }
    }

    /// <summary>
    /// Called at quit time: the downloaded update goes to the installer now rather than at
    /// the next launch.
    /// </summary>
    public void FinishOnQuit()
    {
        // Hands over at most once and only a fully downloaded offer; an offer still downloading at
        // quit is dropped.
        if (_engine is null || _ready is not { } offer || _handedOver)
            return;

        _handedOver = true;

        try
        {
            // _restartRequested tells the engine whether to relaunch after installing; false means
            // install only, the app stays closed.
            if (!_engine.ApplyOnExit(offer, _restartRequested))
                return;

            // Logged, never shown: the window is already gone.
            _log(_restartRequested
                ? $"Updates: {offer.Version} handed to the installer; the app restarts into it."
                : $"Updates: {offer.Version} handed to the installer; it's installed now that the app has quit.");
        }
        catch (Exception ex)
        {
            _log($"Updates: the update couldn't be handed to the installer ({ex.GetType().Name}).");
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        CancelSchedule();
        // Cancelling _life ends a running check, download or busy watcher; their cancellation
        // branches return without changing state.
        _life.Cancel();

        (_engine as IDisposable)?.Dispose();
    }

    private void Schedule(DateTimeOffset due)
    {
        // At most one pending check: a new schedule always cancels the one before it.
        CancelSchedule();

        var cancel = new CancellationTokenSource();
        _schedule = cancel;

        // The task is discarded; CheckWhenDueAsync catches its own cancellation, so nothing is
        // left unobserved from the wait.
        _ = CheckWhenDueAsync(due, cancel.Token);
    }

    private void CancelSchedule()
    {
        if (_schedule is null) return;

        _schedule.Cancel();
        _schedule.Dispose();
        _schedule = null;
    }

    // Nobody awaits this task: a cancelled schedule simply ends it.
    private async Task CheckWhenDueAsync(DateTimeOffset due, CancellationToken ct)
    {
        try
        {
            // Delay against the injected clock, re-measuring until due, so a machine that
            // suspends through the interval is due soon after it wakes.
            var remaining = due - _clock.GetUtcNow();
            while (remaining > TimeSpan.Zero)
            {
                // The wait is capped at an hour and re-measured, so a clock jump shifts the check
                // by at most an hour.
                await Task.Delay(remaining < LongestWait ? remaining : LongestWait,
                    _clock, ct);
                remaining = due - _clock.GetUtcNow();
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Task.Delay may finish just as the schedule is cancelled; this drops a check that lost
        // that race.
        if (ct.IsCancellationRequested) return;

        await RunCheckAsync(manual: false);
    }

    private async Task RunCheckAsync(bool manual)
    {
        // Checked again because a scheduled check may fire after a manual one took over, or after
        // disposal.
        if (!CanCheckNow) return;

        var engine = _engine!;

        // A manual check replaces the pending scheduled one; Finish books the next from this
        // attempt.
        CancelSchedule();
        var ct = _life.Token;
        // The attempt time is taken before the call, so a failed check still pushes the next one
        // 24 hours on.
        _lastAttempt = _clock.GetUtcNow();
        SetState(UpdateState.Checking);

        UpdateCheck check;
        bool downloaded;

        try
        {
            check = await engine.CheckAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation comes only from disposal here, so the state is left as it is and no
            // answer is raised.
            return;
        }
        catch (Exception ex)
        {
            _log($"Updates: the check failed ({ex.GetType().Name}).");
            check = UpdateCheck.Failed;
        }

        // Disposal during the awaited call: no state change, no events, no reschedule.
        if (_disposed) return;

        if (check.IsFailure)
        {
            Finish(UpdateState.Failed, manual ? ManualCheckFailed : null);
            return;
        }

        // Only a check that reached an answer counts as the last check.
        LastCheck = _clock.GetUtcNow();
        OnPropertyChanged(nameof(LastCheck));

        if (check.Offer is not { } offer)
        {
            Finish(UpdateState.UpToDate, manual ? ManualCheckUpToDate : null);
            return;
        }

        _offer = offer;
        DownloadPercent = 0;
        SetState(UpdateState.Downloading);
        OnPropertyChanged(nameof(OfferedVersion));
        OnPropertyChanged(nameof(OfferedNotes));
        OnPropertyChanged(nameof(DownloadPercent));
        UpdateFound?.Invoke(this, EventArgs.Empty);

        // Progress arrives on the downloader's own schedule, not this task's: it is posted back
        // to the context this check started on, or shown inline when there is none.
        var context = SynchronizationContext.Current;

        try
        {
            // The progress callback may run on another thread; each call is marshalled so property
            // changes reach bindings on the check's context.
            downloaded = await engine.DownloadAsync(offer,
                percent =>
                {
                    if (context is null)
                        ShowPercent(percent);
                    else
                        context.Post(_ => ShowPercent(percent), null);
                }, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _log($"Updates: the download failed ({ex.GetType().Name}).");
            downloaded = false;
        }

        if (_disposed) return;

        if (!downloaded)
        {
            Finish(UpdateState.Failed, manual ? ManualCheckFailed : null);
            return;
        }

        // _ready is set only after a successful download; FinishOnQuit relies on it to hand over
        // nothing half-downloaded.
        _ready = offer;
        ReadyVersion = offer.Version;
        ReadyNotes = offer.NotesMarkdown;
        OnPropertyChanged(nameof(ReadyVersion));
        OnPropertyChanged(nameof(ReadyNotes));
        // The final 100 is forced because the engine may stop reporting below it.
        ShowPercent(100);
        SetState(UpdateState.Ready);
        UpdateReady?.Invoke(this, EventArgs.Empty);
    }

    private void ShowPercent(int percent)
    {
        var clamped = Math.Clamp(percent, 0, 100);
        // Unchanged values raise no change, so repeated reports from the engine don't flood the
        // bindings.
        if (_disposed || clamped == DownloadPercent) return;

        DownloadPercent = clamped;
        OnPropertyChanged(nameof(DownloadPercent));
    }

    private void Finish(UpdateState state, EventHandler? answer)
    {
        SetState(state);

        if (answer is not null)
            answer(this, EventArgs.Empty);

        // The next check is booked 24 hours from the attempt, not from the answer, so a slow check
        // doesn't drift the schedule.
        if (!_disposed && ChecksAutomatically && _lastAttempt is { } attempted)
            Schedule(attempted + CheckInterval);
    }

    private async Task RestartWhenFreeAsync(CancellationToken ct)
    {
        while (_state == UpdateState.ReadyWaitingForDownloads)
        {
            try
            {
                // Delay uses the injected clock, so tests can advance time to drive the poll.
                await Task.Delay(BusyPollInterval, _clock, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // A second RestartNow changes the state to Restarting; this stops the watcher from
            // restarting again.
            if (_state != UpdateState.ReadyWaitingForDownloads || _disposed)
                return;

            if (!_isBusy())
            {
                Restart();
                return;
            }
        }
    }

    private void Restart()
    {
        // Set before the quit request so FinishOnQuit, run during shutdown, tells the engine to
        // relaunch.
        _restartRequested = true;
        SetState(UpdateState.Restarting);

        try
        {
            _requestQuit();
        }
        catch (Exception ex)
        {
            _log($"Updates: the app couldn't be asked to close ({ex.GetType().Name}).");
        }
    }

    private void SetState(UpdateState state)
    {
        // A repeated state is a no-op, so it raises no change notices and writes no log line.
        if (_state == state) return;

        _state = state;
        OnPropertyChanged(nameof(State));
        // CanCheckNow depends on the state, so every transition must announce it too.
        OnPropertyChanged(nameof(CanCheckNow));

        // The transitions are the trail a bug leaves.
        _log(state switch
        {
            UpdateState.Checking => "Updates: checking.",
            UpdateState.UpToDate => $"Updates: up to date ({VersionText}).",
            UpdateState.Failed => "Updates: no update this time; the next check is in 24 hours.",
            UpdateState.Downloading => $"Updates: downloading {_offer?.Version}.",
            UpdateState.Ready => $"Updates: {_ready?.Version} is downloaded and checked; a restart installs it.",
            UpdateState.ReadyWaitingForDownloads => "Updates: restart asked; waiting for the downloads to finish.",
            UpdateState.Restarting => $"Updates: closing the app to install {_ready?.Version}.",
            _ => $"Updates: {state}.",
        });
    }
}
