/*
 * Mirrors a download queue as one row per drama id and keeps a filtered, newest-first observable
 * list of those rows for display. It also turns user actions into queue calls, with toasts as
 * feedback. The queue's Changed event drives Refresh, which reconciles the row dictionary with the
 * queue's items, updates sign-in expiry marks and rebuilds the visible list in place. Refresh
 * raises BusyChanged only when the set of active ids differs from the last one. Adding, retrying
 * and most resumes go through the sign-in gate, and queue errors become toasts, except
 * cancellation and out-of-memory, which propagate.
 */
using System.Collections.ObjectModel;
using DaltaNex.Presentation.Account;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Licensing;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Downloads;

public sealed class DownloadsViewModel : ObservableObject
{
    private readonly IDownloadQueue _queue;
    private readonly ToastViewModel _toasts;
    /// <summary>
    /// Optional log sink; when null, logging is skipped through the null-conditional invoke.
    /// </summary>
    private readonly Action<string>? _log;
    /// <summary>
    /// Never null after construction: it falls back to SignInGate.Open, so later calls need no null
    /// checks.
    /// </summary>
    private readonly SignInGate _gate;

    // Every drama the queue has told us about
    private readonly Dictionary<string, DownloadRow> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only the rows of _rows that pass the current filter, newest first; Rebuild edits it
    /// with removes, inserts and moves rather than replacing it.
    /// </summary>
    public ObservableCollection<DownloadRow> Rows { get; } = [];
    /// <summary>
    /// Raised from Refresh only when the set of active drama ids changes, not on every queue
    /// change.
    /// </summary>
    public event EventHandler? BusyChanged;

    /// <summary>Jumps to the Downloads page</summary>
    public Action? ShowPage { get; set; }
    /// <summary>Signs in...</summary>
    public Action? SignIn { get; set; }
    /// <summary>Looks at plans.</summary>
    public Action? SeePlans { get; set; }
    /// <summary>Opens a downloaded drama's folder, with the message to show.</summary>
    public Action<string, string>? OpenFolder { get; set; }

    /// <summary>
    /// Snapshot of the active ids at the last Refresh, read by IsBusy; Refresh replaces the whole
    /// set rather than mutating it.
    /// </summary>
    private HashSet<string> _busy = new(StringComparer.Ordinal);
    // For dramas that failed because the sign-in expired: the sign-in count at that time
    private readonly Dictionary<string, int> _expiredAt = new(StringComparer.Ordinal);

    /// <summary>
    /// Starts at the enum's default value; Shows treats any value other than Active, Done or Failed
    /// as showing every row.
    /// </summary>
    private DownloadFilter _filter;

    public DownloadsViewModel(IDownloadQueue queue, ToastViewModel toasts,
        Action<string>? log = null, SignInGate? gate = null)
    {
        ArgumentNullException.ThrowIfNull(queue);
        ArgumentNullException.ThrowIfNull(toasts);

        _queue = queue;
        _toasts = toasts;
        _log = log;
        _gate = gate ?? SignInGate.Open;
        queue.Changed += (_, _) => Refresh();
        // Subscribes only to a gate that was passed in; with the Open fallback, FollowSignIns runs
        // only from Refresh.
        gate?.SignedIn += (_, _) => FollowSignIns();

        // Builds rows for items that are already in the queue before any Changed event arrives.
        Refresh();
    }

    /// <summary>
    /// For each row that failed with an expired sign-in, this stores the gate's sign-in count and
    /// flags the row once the count has risen past it. Example: the row is first seen with SignIns
    /// at 3, so the mark is 3; after a sign-in, SignIns is 4 &gt; 3 and the row is flagged. Every
    /// other row loses its mark, so a later expiry starts a fresh one.
    /// </summary>
    private void FollowSignIns()
    {
        foreach (var row in _rows.Values)
        {
            if (row.State != DownloadState.Failed
                || row.Item.Problem != DownloadProblem.SignInExpired)
            {
                // If we're not blocked we don't need it
                _expiredAt.Remove(row.DramaId);
                row.SetSignedInAgain(false);
                continue;
            }

            if (!_expiredAt.TryGetValue(row.DramaId, out var mark))
            {
                // The mark is taken when this method first sees the failure, so only sign-ins
                // after that point set the flag.
                _expiredAt[row.DramaId] = mark = _gate.SignIns;
            }
            row.SetSignedInAgain(_gate.SignIns > mark);
        }

        // Drops marks for dramas no longer listed; ToList is needed because removing keys while
        // enumerating them would throw.
        foreach (var gone in _expiredAt.Keys.Where(id => !_rows.ContainsKey(id)).ToList())
        {
            _expiredAt.Remove(gone);
        }
    }

    public DownloadFilter Filter => _filter;

    // The counts behind the filter tabs
    public int AllCount => _rows.Count;

    /// <summary>What the Active tab has on it.</summary>
    public int ActiveTabCount => _rows.Values.Count(row => row.IsActive);

    /// <summary>What this promises to have on it</summary>
    public int ActiveCount => _rows.Values.Count(row => row.CountsAsActive);

    /// <summary>Queued or in progress.</summary>
    public int TransferringCount => _rows.Values.Count(row => row.State is
        DownloadState.Waiting or DownloadState.Converting or DownloadState.Downloading or DownloadState.Merging);
    public int DoneCount => _rows.Values.Count(row => row.State == DownloadState.Done);
    public int FailedCount => _rows.Values.Count(row => row.State == DownloadState.Failed);

    /// <summary>
    /// Choosing the current filter does nothing; otherwise Rebuild re-filters Rows and re-raises
    /// the count notifications.
    /// </summary>
    public void Choose(DownloadFilter filter)
    {
        if (_filter == filter)
        {
            return;
        }
        _filter = filter;
        OnPropertyChanged(nameof(Filter));
        Rebuild();
    }

    /// <summary>Whether this drama is in the queue and still active.</summary>
    public bool IsBusy(string dramaId) => _busy.Contains(dramaId);

    /// <summary>Adds the requests to the queue, telling the user when that fails.</summary>
    public async Task<QueueAddResult> AddAsync(
        IReadOnlyList<DownloadRequest> requests,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requests);
        // An empty request list returns None without consulting the gate or the queue.
        if (requests.Count == 0)
        {
            return QueueAddResult.None;
        }
        // The gate is checked only when at least one requested drama is not already active; when
        // it refuses, this returns None without a toast.
        if (requests.Any(request => !IsBusy(request.Drama.Id)) && !_gate.Allows())
        {
            return QueueAddResult.None;
        }

        try
        {
            return await _queue.AddAsync(requests, cancellationToken);
        }
        catch (CatalogException ex) when (ex.NeedsSignIn)
        {
            // SignIn may be null, in which case the toast's action does nothing.
            _toasts.ShowProblem("TikTok sign-in needed", "Log in", SignIn);
            return QueueAddResult.None;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // The exception filter lets cancellation and out-of-memory propagate to the caller;
            // every other error is logged and shown.
            _log?.Invoke($"Downloads: couldn't start {requests.Count} download(s): {ex.Message}");
            _toasts.ShowProblem($"Couldn't start the download. {ex.Message}");
            return QueueAddResult.None;
        }
    }

    /// <summary>
    /// Starts downloading one drama and tells the user, so that pressing a download
    /// button doesn't go unanswered.
    /// </summary>
    public async Task StartAsync(DownloadRequest request)
    {
        QueueAddResult result = await AddAsync([request]);
        var title = request.Drama.Title;
        // The number of episodes asked for, or the drama's total when the request names no
        // episodes.
        var asked = request.Episodes?.Count ?? request.Drama.Episodes;

        if (result.Added.Count > 0)
        {
            // Example: a drama id in FreeAgain reads "already counted, free again"; otherwise,
            // with a free quota of 2 used out of 3, it reads "2 of 3 free dramas today"; without a
            // quota it uses the episode count, or null when that is 0, which leaves only
            // "Downloading {title}".
            var how = !result.FreeAgain.Contains(request.Drama.Id)
                ? result.Free is { } free
                    ? $"{free.Used} of {free.Limit} free dramas today"
                    : asked > 0 ? Units.Count(asked, "episode") : null
                : "already counted, free again";
            _toasts.Show(how is null ? $"Downloading {title}" : $"Downloading {title} · {how}", "View", ShowPage);
        }
        else if (result.AlreadyQueued.Count > 0)
        {
            _toasts.Show($"{title} is already downloading", "View", ShowPage);
        }
        else
        {
            // The retry lambda discards StartAsync's Task. When nothing was refused either,
            // ExplainRefusals returns false and no toast appears.
            ExplainRefusals(result, 1, () => StartAsync(request));
        }
    }

    /// <summary>
    /// Tells the user why the licence refused dramas; false when nothing was refused.
    /// </summary>
    public bool ExplainRefusals(QueueAddResult result, int asked, Action retry)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Callers use false to decide whether to show their own outcome message.
        if (result.Refused.Count == 0)
        {
            return false;
        }

        var added = result.Added.Count;
        // A limit refusal wins over any other reason, wherever it sits in the list. Example: with
        // 5 asked, 3 added and 2 refused for the limit, the toast reads "Started 3 of 5 · Free
        // plan: {FreeLimit} new dramas a day".
        if (result.Refused.FirstOrDefault(refusal => refusal.Reason == "limit") is { } out_of)
        {
            _log?.Invoke($"Downloads: today's free dramas are used; {Units.Count(result.Refused.Count, "drama")} not started.");
            if (added > 0)
            {
                _toasts.ShowProblem($"Started {added} of {asked} · Free plan: {out_of.FreeLimit} new dramas a day",
                    "See plans", SeePlans);
            }
            else
            {
                _toasts.ShowProblem($"Today's {out_of.FreeLimit} free dramas are used", "See plans", SeePlans);
            }
            // Let the caller know that today's free dramas are used up
            OutOfFree?.Invoke();
            return true;
        }

        // Only the first refusal's reason picks the message; reasons starting with "offline" offer
        // a retry, and every other reason is worded by LicenceWords.KeyProblem.
        var reason = result.Refused[0].Reason;
        _log?.Invoke($"Downloads: the licence refused {Units.Count(result.Refused.Count, "drama")} ({reason}).");
        if (reason.StartsWith("offline", StringComparison.Ordinal))
        {
            _toasts.ShowProblem($"Free · today's free count can't be checked while offline",
                "Try again", retry);
        }
        else
        {
            _toasts.ShowProblem(LicenceWords.KeyProblem(reason));
        }
        return true;
    }

    /// <summary>
    /// Invoked after the toast for a used-up free limit.
    /// </summary>
    public Action? OutOfFree { get; set; }

    // Downloads a whole drama with the default options.
    public Task QuickAsync(DramaCard drama) =>
        StartAsync(new DownloadRequest(drama, null, null, null));

    public async Task DownloadAllAsync(IReadOnlyList<DramaCard> dramas)
    {
        // A single drama goes through QuickAsync so it gets the per-drama toast and retry.
        if (dramas.Count == 1)
        {
            await QuickAsync(dramas[0]);
            return;
        }
        var requests = new List<DownloadRequest>();
        requests.AddRange(dramas.Select(drama => new DownloadRequest(drama, null, null, null)));
        QueueAddResult r = await AddAsync(requests);

        // Refusals are explained against the full count asked, and the retry reruns the whole
        // batch; the failed-load count is not shown in that case.
        if (ExplainRefusals(r, dramas.Count, () => DownloadAllAsync(dramas)))
        {
            return;
        }

        var failed = r.Failed.Count == 0 ? "" : $" · {Units.Count(r.Failed.Count, "drama")} couldn't be loaded";
        // When nothing was added, queued or refused, no toast appears.
        if (r.Added.Count > 0)
        {
            _toasts.Show($"Downloading {Units.Count(r.Added.Count, "drama")}{failed}", "View", ShowPage);
        }
        else if (r.AlreadyQueued.Count > 0)
        {
            _toasts.Show($"These dramas are already downloading{failed}", "View", ShowPage);
        }
    }

    /// <summary>
    /// Uses the same gate and error handling as AddAsync, but checks busy state by video id and
    /// never explains refusals.
    /// </summary>
    public async Task DownloadVideosAsync(IReadOnlyList<VideoCard> videos)
    {
        ArgumentNullException.ThrowIfNull(videos);
        if (videos.Count == 0)
        {
            return;
        }
        if (videos.Any(video => !IsBusy(video.Id)) && !_gate.Allows())
        {
            return;
        }

        QueueAddResult r;
        try
        {
            r = await _queue.AddVideosAsync(videos);
        }
        catch (CatalogException ex) when (ex.NeedsSignIn)
        {
            _toasts.ShowProblem("TikTok sign-in needed", "Log in", SignIn);
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            _log?.Invoke($"Downloads: couldn't start {videos.Count} TikTok video(s): {ex.Message}");
            _toasts.ShowProblem($"Couldn't start the download. {ex.Message}");
            return;
        }

        if (r.Added.Count > 0)
        {
            var what = r.Added.Count == 1 ? "the TikTok video" : Units.Count(r.Added.Count, "TikTok video");
            _toasts.Show($"Downloading {what} · free", "View", ShowPage);
        }
        else if (r.AlreadyQueued.Count > 0)
        {
            // The wording follows how many videos were asked for, not how many were already
            // queued.
            _toasts.Show(videos.Count == 1 ? "This video is in Downloads already" : "These videos are in Downloads already",
                "View", ShowPage);
        }
    }

    public async Task DownloadProfileAsync(ProfileCard profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (profile.Videos.Count == 0)
        {
            return;
        }
        // The busy check uses the profile's id rather than the ids of its videos.
        if (!IsBusy(profile.Id) && !_gate.Allows())
        {
            return;
        }

        QueueAddResult result;
        try
        {
            result = await _queue.AddProfileAsync(profile);
        }
        catch (CatalogException ex) when (ex.NeedsSignIn)
        {
            _toasts.ShowProblem("TikTok sign-in needed", "Log in", SignIn);
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            _log?.Invoke($"Downloads: couldn't start the profile @{profile.Handle}: {ex.Message}");
            _toasts.ShowProblem($"Couldn't start the download. {ex.Message}");
            return;
        }

        if (result.Added.Count > 0)
        {
            // Works like StartAsync's choice, but falls back to the profile's video count, so the
            // toast always has a suffix.
            var how = !result.FreeAgain.Contains(profile.Id)
                ? result.Free is { } free
                    ? $"{free.Used} of {free.Limit} free dramas today"
                    : Units.Count(profile.Videos.Count, "video")
                : "already counted, free again";
            _toasts.Show($"Downloading {profile.Title} · {how}", "View", ShowPage);
        }
        else if (result.AlreadyQueued.Count > 0)
        {
            _toasts.Show($"{profile.Title} is in Downloads already", "View", ShowPage);
        }
        else
        {
            ExplainRefusals(result, 1, () => DownloadProfileAsync(profile));
        }
    }

    /// <summary>Pauses a running download or resumes a paused one; resuming goes through the sign-in gate.</summary>
    public void TogglePause(DownloadRow row)
    {
        // Paused rows resume only when the gate allows; among the rest, only Downloading rows
        // pause, and rows in any other state are left alone.
        if (row.IsPaused)
        {
            if (_gate.Allows())
            {
                _queue.Resume(row.DramaId);
            }
        }
        else if (row.State == DownloadState.Downloading)
        {
            _queue.Pause(row.DramaId);
        }
    }

    /// <summary>Removes this from the queue. Jobs that were active get cancelled and taken down.</summary>
    public void Remove(DownloadRow row)
    {
        // Neither branch touches _rows or Rows here; they change when Refresh next runs.
        if (row.IsActive)
        {
            _queue.Cancel(row.DramaId);
        }
        else
        {
            _queue.Remove(row.DramaId);
        }
    }

    /// <summary>
    /// Runs the action a row offers: retry (through the sign-in gate), log in or see plans.
    /// </summary>
    public void RunRowAction(DownloadRow row)
    {
        // A Retry that the gate refuses matches no case, so nothing happens, as with any other
        // action.
        switch (row.Action)
        {
            case RowAction.Retry when _gate.Allows():
                _queue.Retry(row.DramaId);
                break;
            case RowAction.LogIn:
                SignIn?.Invoke();
                break;
            case RowAction.SeePlans:
                SeePlans?.Invoke();
                break;
        }
    }

    public void ShowFolder(DownloadRow row)
    {
        // A null or empty folder does nothing.
        if (row.Folder is { Length: > 0 } folder)
        {
            OpenFolder?.Invoke(folder, $"Opened {row.Title} in File Explorer");
        }
    }

    // Pauses everything going, or resumes the paused ones in the order they were added.
    public void PauseAll()
    {
        // Whenever anything is waiting or downloading, this pauses instead of resuming. The gate
        // is consulted only when there is something to resume.
        if (AnyGoing)
        {
            PauseGoing();
            return;
        }

        if (!_rows.Values.Any(row => row.IsPaused) || !_gate.Allows())
        {
            return;
        }

        // Resumes oldest first; ToList keeps the loop independent of any change to _rows while
        // resuming.
        foreach (DownloadRow row in _rows.Values.Where(row => row.IsPaused).OrderBy(row => row.AddedAt).ToList())
        {
            _queue.Resume(row.DramaId);
        }
    }

    /// <summary>The ones still on the way</summary>
    public int GoingCount => _rows.Values.Count(row => row.State is DownloadState.Waiting or DownloadState.Downloading);

    private bool AnyGoing => _rows.Values.Any(row => row.State is DownloadState.Waiting or DownloadState.Downloading);

    public string PauseAllLabel => AnyGoing ? "Pause all" : "Resume all";
    public bool CanClearFinished => DoneCount > 0;
    /// <summary>
    /// Includes Paused, so the button stays visible as "Resume all" once everything is paused.
    /// </summary>
    public bool ShowPauseAll => _rows.Values.Any(row => row.State is DownloadState.Downloading or DownloadState.Waiting
        or DownloadState.Paused);
    public bool ShowStopAll => ActiveTabCount > 0;
    public string StopAllQuestion => $"Stop {Units.Count(ActiveTabCount, "download")}?";

    public string Speed => Units.Speed(_rows.Values.Sum(row => row.BytesPerSecond));

    /// <summary>
    /// Reflects the filtered Rows, so a filter with no matches reads as empty even when other
    /// downloads exist.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>Pauses what is queued or downloading and returns their ids, so they can be resumed later.</summary>
    public IReadOnlyList<string> PauseGoing()
    {
        // Ids are returned oldest first, which matches the order ResumeDramas will resume them in.
        var dramaIds = _rows.Values
            .Where(row => row.State is DownloadState.Waiting or DownloadState.Downloading)
            .OrderBy(row => row.AddedAt)
            .Select(row => row.DramaId)
            .ToList();
        foreach (var dramaId in dramaIds)
        {
            _queue.Pause(dramaId);
        }
        return dramaIds;
    }

    /// <summary>Resumes the given dramas that are still listed, when signed in.</summary>
    public void ResumeDramas(IReadOnlyList<string> dramaIds)
    {
        ArgumentNullException.ThrowIfNull(dramaIds);
        // Requires IsSignedIn rather than Allows, and does nothing silently when signed out.
        if (!_gate.IsSignedIn)
        {
            return;
        }

        foreach (var dramaId in dramaIds)
        {
            // Ids removed from the queue since pausing are skipped.
            if (_rows.ContainsKey(dramaId))
            {
                _queue.Resume(dramaId);
            }
        }
    }

    public bool AllowsResume() => _gate.Allows();

    public void StopAll() => _queue.StopAll();

    public void ClearFinished() => _queue.ClearFinished();

    private void Refresh()
    {
        var present = new HashSet<string>(StringComparer.Ordinal);
        foreach (DownloadItem item in _queue.Items)
        {
            // The first item for each id wins; items without an id and later duplicates are
            // ignored.
            if (string.IsNullOrEmpty(item.DramaId) || !present.Add(item.DramaId))
            {
                // No id, or this id was already seen.
                continue;
            }
            if (_rows.TryGetValue(item.DramaId, out var row))
            {
                // Updating in place keeps the same row object, so Rebuild can move it instead of
                // re-inserting it.
                row.Update(item);
            }
            else
            {
                _rows[item.DramaId] = new DownloadRow(item);
            }
        }

        foreach (var gone in _rows.Keys.Where(id => !present.Contains(id)).ToList())
        {
            _rows.Remove(gone);
        }

        // FollowSignIns runs after reconciliation so it sees current states and drops marks for
        // removed rows; the busy set is compared after Rebuild.
        FollowSignIns();
        Rebuild();

        var busy = new HashSet<string>(
            _rows.Values.Where(row => row.IsActive).Select(row => row.DramaId), StringComparer.Ordinal);
        if (busy.SetEquals(_busy))
        {
            return;
        }
        _busy = busy;
        BusyChanged?.Invoke(this, EventArgs.Empty);
    }

    private bool Shows(DownloadRow row) => _filter switch
    {
        DownloadFilter.Active => row.IsActive,
        DownloadFilter.Done => row.State == DownloadState.Done,
        DownloadFilter.Failed => row.State == DownloadState.Failed,
        _ => true
    };

    /// <summary>Keeps <see cref="Rows"/> in the order the rows belong in, without replacing anything</summary>
    private void Rebuild()
    {
        // Newest first, with ties broken by ordinal id so the order is stable between refreshes.
        var order = _rows.Values
            .Where(Shows)
            .OrderByDescending(row => row.AddedAt)
            .ThenBy(row => row.DramaId, StringComparer.Ordinal)
            .ToList();

        // Iterates backwards so removals don't shift the indices still to be visited.
        for (var i = Rows.Count - 1; i >= 0; i--)
        {
            if (!order.Contains(Rows[i]))
            {
                Rows.RemoveAt(i);
            }
        }
        // Example: Rows [A, B], with B filtered out and a new C: the first pass leaves [A]; at
        // i=0, C is missing and is inserted, giving [C, A]; at i=1, A is already in place.
        for (var i = 0; i < order.Count; i++)
        {
            var current = Rows.IndexOf(order[i]);
            if (current == i)
            {
                continue;
            }
            if (current < 0)
            {
                Rows.Insert(i, order[i]);
            }
            else
            {
                Rows.Move(current, i);
            }
        }

        // Every derived value may have changed with any refresh or filter change, so all of them
        // are re-announced.
        OnPropertyChanged(nameof(AllCount));
        OnPropertyChanged(nameof(ActiveTabCount));
        OnPropertyChanged(nameof(ActiveCount));
        OnPropertyChanged(nameof(GoingCount));
        OnPropertyChanged(nameof(DoneCount));
        OnPropertyChanged(nameof(FailedCount));
        OnPropertyChanged(nameof(Speed));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ShowPauseAll));
        OnPropertyChanged(nameof(PauseAllLabel));
        OnPropertyChanged(nameof(CanClearFinished));
        OnPropertyChanged(nameof(ShowStopAll));
        OnPropertyChanged(nameof(StopAllQuestion));
    }
}
