using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using DaltaNex.Models;
using DaltaNex.Presentation;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Settings;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>
/// Turns the shared download engine into what the Downloads screen talks to.
///
/// The engine's views are observable collections a view renders from directly. Toolkit-neutral
/// screens hold plain data instead, and this is the one seam that produces it: every job and group
/// becomes a <see cref="DownloadItem"/>, and <see cref="Changed"/> fires when that set (or any one
/// item) changes.
///
/// <para>Job progress arrives many times a second while downloads run. Its flushes are forwarded
/// at most every <see cref="MinRedrawGap"/>. Added, removed or re-listed jobs and status changes
/// flush at once through <see cref="IUiThread.Post"/>. A change that lands while a flush is still
/// pending rides with it, so one flush covers however many groups changed meanwhile.</para>
/// </summary>
public sealed class EngineDownloadQueue : IDownloadQueue
{
    /// <summary>The least time between progress-driven redraws of the queue.</summary>
    internal static readonly TimeSpan MinRedrawGap = TimeSpan.FromMilliseconds(200);

    private readonly DownloadEngine _engine;
    private readonly IUiThread _ui;
    private readonly EpisodeLists _lists;
    private readonly IDownloadOptions _options;
    private readonly DownloadTools _tools;
    private readonly Action<string>? _log;
    private readonly TimeProvider _time;
    private readonly Stopwatch _window = Stopwatch.StartNew();

    // Group → the order it was first seen in. A display concern, so it lives here rather than on
    // the shared DownloadGroup.
    private long _clock;
    private readonly Dictionary<DownloadGroup, long> _order = [];

    // Last progress reading per drama, and when it was taken, for the time-left estimate. Kept for
    // the queue's whole life rather than per item — items are rebuilt on every flush.
    private readonly Dictionary<string, (double Progress, DateTimeOffset At)> _pace = new(StringComparer.Ordinal);

    // File sizes actually measured off the disc per drama; 0 while a measurement is still
    // running — enumerating and stat-ing an episode folder is I/O the UI thread has no business
    // doing, and Items is read from there.
    private readonly Dictionary<string, long> _doneBytes = new(StringComparer.Ordinal);

    // What each drama was like at the last flush, so completing one can be announced — see
    // DramaFinished. Survives items being rebuilt, like the rest of the display state kept here.
    private readonly Dictionary<string, DownloadState> _lastState = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _lastDone = new(StringComparer.Ordinal);

    // A drama the licence check refused, with the reason and the free limit it reported, so its
    // row can keep showing why it is held.
    private readonly ConcurrentDictionary<string, (string Reason, int Limit)> _holds = new(StringComparer.Ordinal);

    /// <summary>Jobs whose change notifications are being followed.</summary>
    private readonly HashSet<DownloadJob> _watched = [];

    private IReadOnlyList<DownloadItem>? _items;

    // Flush state, and counters measuring the UI work flushes cost, in Stopwatch ticks. A flush
    // runs on the UI thread, so they are unsynchronised.
    private bool _flushPosted;
    private bool _flushSoon;
    private int _jobEvents;
    private int _flushes;
    private long _flushTicks;
    private long _flushWorst;
    private bool _flushedOnce;
    private long _lastFlush;

    /// <summary>Whether TikTok has a signed-in session, reused from the API services rather than
    /// duplicated.</summary>
    internal Func<bool> SignedIn { get; set; } = CookieStore.IsLoggedIn;

    public EngineDownloadQueue(DownloadEngine engine, IUiThread ui, EpisodeLists lists,
        IDownloadOptions options, DownloadTools tools, Action<string>? log = null, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(ui);
        ArgumentNullException.ThrowIfNull(lists);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(tools);

        _engine = engine;
        _ui = ui;
        _lists = lists;
        _options = options;
        _tools = tools;
        _log = log;
        _time = time ?? TimeProvider.System;

        // Group changes are structural, so they redraw at once.
        engine.Groups.CollectionChanged += (_, _) => Touch(soon: true);
        engine.Jobs.CollectionChanged += OnJobsChanged;
        foreach (var job in engine.Jobs) Watch(job);

        engine.DramaBlocked += (id, _, result) =>
        {
            // Kept after the drama leaves the queue, so a row re-added later can still show why it
            // was held.
            _holds[id] = (result.Reason, result.FreeLimit);
            Touch(soon: true);
        };
    }

    public event EventHandler? Changed;

    /// <summary>Fires when a drama turns finished and at least one more of its episodes completed
    /// since the last flush. Raised during a flush, i.e. on the UI thread and just before
    /// <see cref="Changed"/>.</summary>
    public event EventHandler<DownloadItem>? DramaFinished;

    public IReadOnlyList<DownloadItem> Items => _items ?? (_items = Build());

    public async Task<QueueAddResult> AddAsync(IReadOnlyList<DownloadRequest>? requests,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requests);

        var added = new List<string>();
        var already = new List<string>();
        var freeAgain = new List<string>();
        var refused = new List<PlanRefusal>();
        FreeCount? free = null;
        foreach (var request in requests)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A new planner is made for each request; the drama's id and episodes come from its
            // details or seed.
            var drama = await new DownloadPlanner(_lists).DetailsOrSeedAsync(
                request.Drama, _engine.OutputRoot, cancellationToken);

            // The refusal is per drama, so one refused drama does not turn away the rest of the
            // selection: they are enqueued as usual and the drama is listed among those held.
            if (Gate is { } gate)
            {
                var gated = await gate(drama.Id);
                if (!gated.Allowed)
                {
                    refused.Add(new PlanRefusal(drama.Id, gated.Reason, gated.FreeLimit));
                    continue;
                }

                if (gated.Reason == "free") free = new FreeCount(gated.FreeUsed, gated.FreeLimit);
                else if (gated.Reason == "already") freeAgain.Add(drama.Id);
            }

            // Only unfinished download jobs count as queued; a finished drama can be added again
            // for episodes it doesn't have yet.
            if (InQueue(drama.Id)) { already.Add(drama.Id); continue; }
            var wanted = request.Episodes?.ToHashSet();
            var listed = Listed(drama.Id).Select(job => job.EpisodeId).ToHashSet(StringComparer.Ordinal);
            var available = drama.Episodes
                .Where(episode => (wanted is null || wanted.Contains(episode.Number)) && !listed.Contains(episode.Id))
                .ToArray();
            // When nothing new is wanted and the drama already has video jobs, it is reported as
            // already queued instead of enqueued again.
            if (available.Length == 0 && Listed(drama.Id).Count > 0) already.Add(drama.Id);
            else
            {
                // One job per episode, with the request's quality and subtitles, else the options'.
                var quality = request.Quality ?? _options.Current.Quality;
                var subtitles = request.Subtitles ?? (_options.Current.Subtitles ? ".*" : "");
                var facts = drama.Drama;
                _engine.EnqueueRange(available.Select(episode => new DownloadJob
                {
                    Kind = JobKind.Episode,
                    DramaId = drama.Id,
                    DramaName = facts.Name.Length > 0 ? facts.Name : request.Drama.Title,
                    Number = episode.Number,
                    EpisodeId = episode.Id,
                    Desc = episode.Desc,
                    Quality = quality,
                    Codec = EngineDownloadOptions.CodecFor(quality),
                    SubLangs = subtitles,
                    CoverUrl = facts.CoverUrl ?? request.Drama.CoverUrl,
                    DramaNumVideos = facts.NumVideos > 0 ? facts.NumVideos : drama.Episodes.Count,
                    DramaNumWatched = facts.NumWatched,
                    DramaLanguage = facts.Language,
                    DramaCreateTime = facts.CreateTime,
                }));
                added.Add(drama.Id);
            }
        }
        return new(added, already) { Refused = refused, Free = free, FreeAgain = freeAgain };
    }

    /// <summary>
    /// Queues single videos, each as its own one-file download. Videos already listed get their
    /// failed jobs retried instead, or are reported as already queued.
    /// </summary>
    public async Task<QueueAddResult> AddVideosAsync(IReadOnlyList<VideoCard>? videos,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(videos);

        var unique = videos.Where(video => DownloadJob.IsValidId(video.Id))
            .DistinctBy(video => video.Id).ToList();
        // When every video is already listed, no sign-in or tools check is needed; failed ones are
        // retried.
        if (unique.All(video => Listed(video.Id).Count > 0))
            return RetryOrAlready(unique.Select(video => video.Id));
        // An empty selection passes the check above as well and returns an empty result.
        if (!SignedIn())
            throw new CatalogException("TikTok sign-in needed") { NeedsSignIn = true };
        if (!await _tools.EnsureAsync())
            throw new CatalogException("The download tools (yt-dlp and ffmpeg) couldn't be fetched. Check your connection, then try again.");

        cancellationToken.ThrowIfCancellationRequested();
        var added = new List<string>();
        var already = new List<string>();
        var jobs = new List<DownloadJob>();
        var quality = _options.Current.Quality;
        foreach (var video in unique)
        {
            if (Listed(video.Id).Count > 0)
            {
                var retried = RetryOrAlready([video.Id]);
                added.AddRange(retried.Added);
                already.AddRange(retried.AlreadyQueued);
            }
            else
            {
                jobs.Add(new DownloadJob
                {
                    Kind = JobKind.Video,
                    DramaId = video.Id,
                    DramaName = video.Title,
                    Number = 1,
                    EpisodeId = video.Id,
                    Desc = video.Description,
                    Author = video.Author,
                    Quality = quality,
                    Codec = EngineDownloadOptions.CodecFor(quality),
                    CoverUrl = video.CoverUrl is { } cover
                        && Uri.TryCreate(cover, UriKind.Absolute, out var coverUri) && coverUri.Scheme == Uri.UriSchemeHttps
                        ? cover : null,
                    DramaNumVideos = 1,
                });
                added.Add(video.Id);
            }
        }
        _engine.EnqueueRange(jobs);
        return new(added, already);
    }

    /// <summary>Video jobs listed under <paramref name="group"/> that have not been removed.</summary>
    private List<DownloadJob> Listed(string group) => _engine.Jobs
        .Where(job => job.Kind == JobKind.Video && job.DramaId == group && job.Status != DownloadStatus.Canceled)
        .ToList();

    /// <summary>
    /// What a caller about to be told "this is already in your downloads" gets instead: a group's
    /// failed, retryable jobs restart and the group counts as added; a group with none counts as
    /// already queued. Nothing else is disturbed.
    /// </summary>
    private QueueAddResult RetryOrAlready(IEnumerable<string> groups)
    {
        var added = new List<string>();
        var already = new List<string>();
        foreach (var group in groups)
        {
            var failed = Listed(group).Where(job => job.Status == DownloadStatus.Error && job.CanRetry).ToList();
            // Retry is called while walking a copied list, since retrying changes job statuses.
            foreach (var job in failed) _engine.Retry(job);
            (failed.Count > 0 ? added : already).Add(group);
        }
        return new(added, already);
    }

    /// <summary>The key the licence gate knows a profile by.</summary>
    internal static string ProfileSeries(string profileId) => "user:" + profileId;

    /// <summary>
    /// Lists a user's videos for download under the profile's own group, so that adding the same
    /// profile later grows this same download. Each video gets the number the engine allocates for
    /// that user, and already-listed videos are left out of the work.
    /// </summary>
    public async Task<QueueAddResult> AddProfileAsync(ProfileCard? profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var videos = profile.Videos.Where(video => DownloadJob.IsValidId(video.Id))
            .DistinctBy(video => video.Id).ToList();
        // A profile with an unusable id, a blank handle or no valid videos is ignored without
        // error.
        if (!DownloadJob.IsValidId(profile.Id) || profile.Handle.Trim().TrimStart('@').Length == 0 || videos.Count == 0)
            return QueueAddResult.None;
        if (InQueue(profile.Id)) return new([], [profile.Id]);

        // One already fully listed needs no preflight at all: everything below would change nothing.
        if (videos.All(video => ListedInProfile(profile.Id, video.Id)))
            return RetryOrAlready([profile.Id]);
        if (!SignedIn())
            throw new CatalogException("TikTok sign-in needed") { NeedsSignIn = true };
        if (!await _tools.EnsureAsync())
            throw new CatalogException("The download tools (yt-dlp and ffmpeg) couldn't be fetched. Check your connection, then try again.");

        // Everything that changes the numbering or adds a queue entry waits until the gate has
        // been passed — its answer is what says whether the profile may proceed at all.
        FreeCount? free = null;
        var freeAgain = new List<string>();
        if (Gate is { } gate)
        {
            var gated = await gate(ProfileSeries(profile.Id));
            if (!gated.Allowed) return new([], []) { Refused = [new(profile.Id, gated.Reason, gated.FreeLimit)] };
            if (gated.Reason == "free") free = new FreeCount(gated.FreeUsed, gated.FreeLimit);
            else if (gated.Reason == "already") freeAgain.Add(profile.Id);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Checked again after the awaits above, because the same profile may have been queued
        // meanwhile.
        if (InQueue(profile.Id)) return new([], [profile.Id]);

        var handle = profile.Handle.Trim().TrimStart('@');

        // Numbered only once the gate has let it through. Videos already listed keep their jobs;
        // their failed ones are retried.
        var numbers = _engine.NumberProfileVideos(handle, videos.Select(video => (video.Id, video.CreateTime)));
        // Its result is ignored: whatever was retried, this call still reports the profile as
        // added.
        RetryOrAlready([profile.Id]);
        videos = videos.Where(video => !ListedInProfile(profile.Id, video.Id)).ToList();

        var quality = _options.Current.Quality;

        // Only an https avatar is used as the cover.
        var avatar = profile.AvatarUrl is { } url
            && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? url : null;

        // Enqueued in the order of their numbers.
        var jobs = videos.OrderBy(video => numbers[video.Id]).Select(video => new DownloadJob
        {
            Kind = JobKind.Video,
            FromProfile = true,
            DramaId = profile.Id,
            DramaName = "@" + handle,
            Number = numbers[video.Id],
            EpisodeId = video.Id,
            Desc = video.Description,
            Author = handle,
            Quality = quality,
            Codec = EngineDownloadOptions.CodecFor(quality),
            CoverUrl = avatar,
            DramaNumVideos = videos.Count,
        }).ToList();
        _engine.EnqueueRange(jobs);
        return new([profile.Id], []) { Free = free, FreeAgain = freeAgain };
    }

    private bool ListedInProfile(string profile, string post) => Listed(profile).Any(job => job.EpisodeId == post);

    /// <inheritdoc />
    public Func<string, Task<GateResult>>? Gate { get; set; }

    public void Pause(string dramaId) { if (GroupOf(dramaId) is { } group) _engine.PauseGroup(group); }
    public void Resume(string dramaId) { if (GroupOf(dramaId) is { } group) _engine.ResumeGroup(group); }
    public void Cancel(string dramaId) => Remove(dramaId);
    public void Remove(string dramaId) { if (GroupOf(dramaId) is { } group) _engine.RemoveGroup(group); }
    /// <summary>
    /// Fire and forget; a failure inside RetryAsync is not seen by the caller.
    /// </summary>
    public void Retry(string dramaId) => _ = RetryAsync(dramaId);

    private async Task RetryAsync(string dramaId)
    {
        // Fails are usually what a missing tool caused, so fetch it before restarting the work.
        if (!await _tools.EnsureAsync())
            _log?.Invoke($"Retrying {dramaId} without the download tools.");
        if (GroupOf(dramaId) is { } group) _engine.RetryGroup(group);
    }

    // Copied first: removals fire events that rebuild the list being walked.
    public void ClearFinished()
    {
        foreach (var group in _engine.Groups.ToList())
        {
            // ItemOf builds its own job snapshot here, and a group it turns into no row is
            // skipped.
            if (ItemOf(group) is { State: DownloadState.Done }) _engine.RemoveGroup(group);
        }
    }

    /// <summary>Takes down whatever has not finished: waiting, running and paused downloads all go.
    /// A group with no unfinished job keeps its queue entry.</summary>
    public void StopAll()
    {
        foreach (var group in _engine.Groups.ToList())
        {
            if (group.Jobs.Any(IsUnfinished)) _engine.RemoveGroup(group);
        }
    }

    /// <summary>Not saved yet: pending, running, waiting, paused, or failed only because the
    /// licence check held it.</summary>
    private static bool IsUnfinished(DownloadJob job) =>
        job.Status is DownloadStatus.Queued or DownloadStatus.Downloading or DownloadStatus.Paused or DownloadStatus.Merging
            || (job.BlockedByLicence && job.Status == DownloadStatus.Error);

    private DownloadGroup? GroupOf(string dramaId) => _engine.Groups.FirstOrDefault(group => group.DramaId == dramaId);

    /// <summary>Whether the drama's group still has an unfinished download job.</summary>
    private bool InQueue(string dramaId) =>
        GroupOf(dramaId) is { } group && group.Jobs.Any(job => job.IsDownload && IsUnfinished(job));

    // Live job progress arrives on arbitrary background threads. Every read of either collection,
    // and everything raised here, is UI-thread work, so handlers only schedule a refresh.
    private void OnJobsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // A Reset carries no old items, so every followed job is unhooked here.
            foreach (var job in _watched) job.PropertyChanged -= OnJobChanged;
            _watched.Clear();
            // No usable old items on a reset (OldItems is null or empty);
            // the remaining jobs are re-attached right here instead.
            foreach (var job in _engine.Jobs) Watch(job);
        }
        else
        {
            foreach (var job in e.OldItems?.OfType<DownloadJob>() ?? [])
                if (_watched.Remove(job)) job.PropertyChanged -= OnJobChanged;
            foreach (var job in e.NewItems?.OfType<DownloadJob>() ?? []) Watch(job);
        }

        // Jobs added or removed are what the user is waiting on, so this flushes at once.
        Touch(soon: true);
    }

    private void Watch(DownloadJob job)
    {
        // Guards against subscribing twice, because the constructor and the handlers can both
        // reach the same job.
        if (!_watched.Add(job)) return;
        job.PropertyChanged += OnJobChanged;
    }

    // Job progress/speed/status arrive on background threads. Every read of the engine's live
    // collections happens inside the flush this schedules. An update arriving while a flush is
    // still pending is left to ride with it, which also coalesces bursts of progress ticks into
    // one rebuild.
    private void OnJobChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Counted only for the per-window statistics; it is reset with them every ten seconds.
        _jobEvents++;

        // Only "Status" (pending → running → paused → failed …) moves a group's state, so other
        // properties ride along with the deferred flush — per-byte progress ticks included.
        Touch(soon: e.PropertyName == nameof(DownloadJob.Status));
    }

    /// <summary>
    /// Re-reads the queue. <paramref name="soon"/> forwards it straight away, for what the user is
    /// waiting on — added, paused, resumed, removed. Otherwise it waits out the rest of
    /// <see cref="MinRedrawGap"/> since the last flush; a flush already pending carries it.
    /// </summary>
    private void Touch(bool soon = false)
    {
        _items = null;
        // A pending urgent flush already covers any change, and a pending deferred one covers
        // another deferred change; only an urgent change can upgrade a deferred flush.
        if (_flushPosted && (_flushSoon || !soon)) return;

        // The first change ever, or one arriving a full MinRedrawGap after the last flush, goes
        // out at once even when not asked to. For example, 250 ms after a flush a progress tick
        // flushes immediately; 50 ms after, it waits the remaining 150 ms.
        soon = soon || !_flushedOnce || _time.GetElapsedTime(_lastFlush) >= MinRedrawGap;

        // Reached only when a deferred flush is pending and this change is urgent; the flag flip
        // below makes the deferred callback skip itself.
        if (_flushPosted && !soon) return;   // an urgent one is going; an ordinary one rides with it
        _flushPosted = true;
        _flushSoon = soon;

        if (soon) _ui.Post(Flush);
        else _ = FlushLaterAsync(MinRedrawGap - _time.GetElapsedTime(_lastFlush));
    }

    /// <summary>Waits, then flushes unless an urgent flush has run meanwhile.</summary>
    private async Task FlushLaterAsync(TimeSpan wait)
    {
        if (wait > TimeSpan.Zero) await Task.Delay(wait, _time);
        // By the time this runs an urgent flush may have cleared _flushPosted or set _flushSoon,
        // so the check keeps the deferred flush from running twice.
        _ui.Post(() => { if (_flushPosted && !_flushSoon) Flush(); });
    }

    /// <summary>Re-reads the queue and says so — all of it, list and detail screen alike.</summary>
    private void Flush()
    {
        // Cleared before the work so a change raised during the flush schedules a fresh one rather
        // than being absorbed by this one.
        _flushSoon = false;
        _flushedOnce = true;
        _lastFlush = _time.GetTimestamp();

        var timed = Stopwatch.GetTimestamp();
        FlushCore();
        var elapsed = Stopwatch.GetTimestamp() - timed;

        _flushes++;
        _flushTicks += elapsed;
        _flushWorst = Math.Max(_flushWorst, elapsed);

        // The counters cover a ten-second window at a time.
        if (_window.ElapsedMilliseconds >= 10_000)
        {
            _jobEvents = _flushes = 0;
            _flushTicks = _flushWorst = 0;
            _window.Restart();
        }
    }

    /// <summary>Stopwatch ticks as milliseconds.</summary>
    internal static double Milliseconds(long ticks) => ticks * 1000d / Stopwatch.Frequency;

    private void FlushCore()
    {
        // Cleared before Items is read, so a Touch from a DramaFinished or Changed handler posts a
        // new flush instead of being dropped.
        _flushPosted = false;

        var items = Items;

        // Reported before Changed, so whatever subscribes to both sees the milestone on the same
        // change that produced it.
        foreach (var item in items)
        {
            var wasState = _lastState.TryGetValue(item.DramaId, out var previousState);
            // A drama seen for the first time defaults to its current count, so it cannot look as
            // if episodes completed since the last flush.
            var wasDone = _lastDone.GetValueOrDefault(item.DramaId, item.EpisodesDone);
            _lastState[item.DramaId] = item.State;
            _lastDone[item.DramaId] = item.EpisodesDone;
            // Needs both a prior state and a transition into Finished plus newly completed
            // episodes; a drama already finished when the queue starts, or one re-listed with
            // nothing new done, raises nothing.
            if (item.State == DownloadState.Done && wasState && previousState != DownloadState.Done
                && item.EpisodesDone > wasDone)
                DramaFinished?.Invoke(this, item);
        }
        // Materialised first because the loop removes from the dictionary whose keys it walks.
        foreach (var gone in _lastState.Keys.Except(items.Select(item => item.DramaId)).ToList())
        {
            _lastState.Remove(gone);
            _lastDone.Remove(gone);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private List<DownloadItem> Build()
    {
        var live = new HashSet<DownloadJob>();
        // The live jobs are read once per build and shared with every group's row.
        foreach (var job in _engine.Jobs) live.Add(job);
        var items = new List<DownloadItem>();
        foreach (var group in _engine.Groups)
        {
            // Each group keeps the number it first got, so AddedAt ordering survives rebuilds.
            if (!_order.ContainsKey(group))
                _order[group] = ++_clock;

            if (ItemOf(group, live) is { } item) items.Add(item);
        }

        // Forgets order for removed groups, so a long-running app handling
        // many drama ids per session doesn't accumulate dead entries here.
        foreach (var gone in _order.Keys.Except(_engine.Groups).ToList())
            _order.Remove(gone);
        return items;
    }

    /// <param name="live">Live jobs for the flush's own passes to look up against, so a build
    /// snapshots the engine's jobs once rather than once per group. Standalone calls pass null
    /// and each build their own.</param>
    private DownloadItem? ItemOf(DownloadGroup group, HashSet<DownloadJob>? live = null)
    {
        live ??= [.. _engine.Jobs];
        // Only jobs still in the engine's job list count, so a job already dropped from Jobs but
        // still held by its group doesn't affect the row.
        var jobs = group.Jobs.Where(live.Contains).ToList();
        // Returns null for a group with no live jobs, so it gets no row; Build skips it.
        if (jobs.Count == 0 || jobs.All(job => job.Status == DownloadStatus.Canceled)) return null;
        var items = jobs.Where(job => job.IsDownload && job.Status != DownloadStatus.Canceled).ToList();
        // The info job is any non-download job still pending or running; the last one wins when
        // several are listed.
        var info = jobs.LastOrDefault(job => !job.IsDownload && job.Status is DownloadStatus.Queued or DownloadStatus.Downloading);

        var downloads = !jobs.Any(job => job.Kind == JobKind.Video) ? DownloadKind.Drama
            : jobs.Any(job => job.FromProfile) ? DownloadKind.Profile : DownloadKind.Video;

        var done = items.Count(job => job.Status == DownloadStatus.Done);
        var refused = items.Count(job => job.BlockedByLicence && job.Status == DownloadStatus.Error);
        var failed = items.Count(job => job.Status == DownloadStatus.Error && !job.BlockedByLicence);
        // The order sets precedence: any running download beats merging or preparing, then
        // waiting, paused, licence-held, failed, and Finished only when none of those apply. A
        // drama with one running and one failed job shows Running.
        var state = items.Any(job => job.Status is DownloadStatus.Downloading or DownloadStatus.Merging) ? DownloadState.Downloading
            : info is { Status: DownloadStatus.Downloading }
                ? info.Kind == JobKind.Merge ? DownloadState.Merging : DownloadState.Converting
            : items.Any(job => job.Status == DownloadStatus.Queued) || info is not null ? DownloadState.Waiting
            : items.Any(job => job.Status == DownloadStatus.Paused) ? DownloadState.Paused
            : refused > 0 ? DownloadState.Held
            : failed > 0 ? DownloadState.Failed : DownloadState.Done;

        // Until the episodes are listed, the info job's count stands in.
        var total = items.Count > 0 ? items.Count : info?.DramaNumVideos ?? 0;

        var progress = state is DownloadState.Merging or DownloadState.Converting
            ? (info?.Progress ?? 0) / 100
            : items.Count > 0 ? items.Average(job => job.Status == DownloadStatus.Done ? 100 : job.Progress) / 100 : 0;

        var folder = group.OutputPath;
        // Forgetting the measured size once a drama leaves Finished makes it measured again after
        // a retry completes.
        if (state != DownloadState.Done) _doneBytes.Remove(group.DramaId);
        var problem = items.FirstOrDefault(job => job.Status == DownloadStatus.Error && !job.BlockedByLicence);
        var (failure, problemText) = problem is null ? (DownloadProblem.None, null)
            : ProblemOf(problem, failed, total, SignedIn(), downloads);
        var quality = items.FirstOrDefault()?.Quality ?? "";
        return new DownloadItem
        {
            DramaId = group.DramaId,
            Title = group.Name,
            CoverUrl = group.CoverUrl,
            Hue = null,
            Quality = quality is "best" or "" ? "Best" : quality,   // the engine calls the top tier "best"; users expect "Best"
            State = state,
            Episodes = total,
            EpisodesDone = done,
            EpisodesFailed = failed,
            Progress = Math.Clamp(progress, 0, 1),
            BytesPerSecond = items.Where(job => job.Status == DownloadStatus.Downloading).Sum(job => ParseSpeed(job.Speed)),
            MinutesLeft = MinutesLeft(group.DramaId, state, progress),
            Bytes = state != DownloadState.Done ? 0
                : DoneBytes(group.DramaId, folder,
                    downloads != DownloadKind.Drama ? [.. items.Select(job => job.VideoFile).OfType<string>()] : null),
            Folder = folder,
            Problem = failure,
            ProblemText = problemText,
            HoldReason = state == DownloadState.Held
                ? _holds.TryGetValue(group.DramaId, out var hold) ? hold.Reason : "limit" : null,
            WaitingForLicence = state == DownloadState.Waiting
                && items.Any(job => job.Status == DownloadStatus.Queued && job.StatusText == DownloadEngine.CheckingLicenceText),
            FreeLimit = _holds.TryGetValue(group.DramaId, out var limitHold) && limitHold.Limit > 0 ? limitHold.Limit : 2,
            AddedAt = _order.GetValueOrDefault(group),
            Kind = downloads,
        };
    }

    /// <summary>The problem a failed job shows, and the text that explains it.</summary>
    internal static (DownloadProblem, string?) ProblemOf(DownloadJob failed, int failedCount, int count, bool signedIn,
        DownloadKind downloads = DownloadKind.Drama)
    {
        var text = failed.StatusText.Trim();
        var kind = ToolErrors.KindOf(text);

        // Without a session, "No video formats found" is treated as the video being unavailable
        // rather than as a tool fault.
        if (kind == ToolErrorKind.NotAvailable || !signedIn && text.Contains("No video formats found", StringComparison.OrdinalIgnoreCase))
            return (DownloadProblem.Other, null);

        // A single video needs no count.
        var single = downloads == DownloadKind.Video;
        var prefix = single ? ""
            : $"{failedCount.ToString(CultureInfo.InvariantCulture)} of {Units.Count(count, downloads == DownloadKind.Profile ? "video" : "episode")} failed";

        // TikTok errors read as raw tool output. A known infrastructure kind gets a plain reason
        // instead; the other kinds keep ToolErrors.Clean's truncated form, in case the detail is
        // what someone needs to report why something did fail.
        var plain = kind switch
        {
            ToolErrorKind.ToolsMissing => "the download tools are missing. Retry fetches them.",
            ToolErrorKind.SignIn => "not available on TikTok right now",
            ToolErrorKind.RateLimited => "TikTok is busy. Retry in a few minutes.",
            ToolErrorKind.Network => "TikTok couldn't be reached. Check your connection, then retry.",
            ToolErrorKind.Disk => "the files couldn't be saved. Check the folder and its free space.",
            _ => null,
        };
        if (plain is { } reason)
            return (DownloadProblem.Other, single ? char.ToUpperInvariant(reason[0]) + reason[1..] : $"{prefix} · {reason}");

        var details = ToolErrors.Clean(text);
        // Cut at 90 characters with an ellipsis so a long tool message doesn't overflow the row.
        if (details.Length > 90) details = details[..90].TrimEnd() + "…";
        if (single) return (DownloadProblem.Other, details.Length > 0 ? details : null);
        return (DownloadProblem.Other, details.Length > 0 ? $"{prefix} · {details}" : prefix);
    }

    /// <summary>"1.5 MB/s" → bytes per second. 0 for a reading that isn't one.</summary>
    internal static long ParseSpeed(string? speed)
    {
        if (string.IsNullOrWhiteSpace(speed)) return 0;
        // For example, "1.5 MB/s" splits into "1.5" and "MB", giving 1.5 × 1048576 = 1572864. An
        // unknown unit counts the number as plain bytes.
        var parts = speed.Replace("/s", "", StringComparison.Ordinal).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return 0;
        var unit = parts[1] switch { "KB" => 1024d, "MB" => 1024d * 1024, "GB" => 1024d * 1024 * 1024, _ => 1d };
        // The cast truncates; a reading like "512.9 B" gives 512.
        return (long)(value * unit);
    }

    // Minutes left for a running drama: progress since its first running reading over the time
    // it took, against what's left. Nothing until at least 20 seconds have been measured and
    // progress was made; the reading is dropped once the drama stops running.
    private int? MinutesLeft(string dramaId, DownloadState state, double progress)
    {
        if (state != DownloadState.Downloading) { _pace.Remove(dramaId); return null; }

        var now = _time.GetUtcNow();
        // The first running reading only sets the baseline; the baseline is never moved
        // afterwards, so the estimate averages over the whole run.
        if (!_pace.TryGetValue(dramaId, out var last)) { _pace[dramaId] = (progress, now); return null; }

        var seconds = (now - last.At).TotalSeconds;
        var gained = progress - last.Progress;
        // For example, progress 0.2 at the baseline and 0.5 after 60 s gains 0.005 per second; the
        // 0.5 left takes 100 s, which rounds up to 2 minutes. The result is never below 1.
        return seconds < 20 || gained <= 0 ? null : Math.Max(1, (int)Math.Ceiling((1 - progress) / (gained / seconds) / 60));
    }

    /// <summary>
    /// What a finished drama's files on disc add up to. Measured once in the background; until
    /// then it reads 0, and the queue is re-read when the figure arrives.
    /// </summary>
    /// <param name="files">The files to count, relative to <paramref name="folder"/>, when the
    /// download's own files are known; otherwise every file directly in the folder counts.</param>
    private long DoneBytes(string dramaId, string? folder, IReadOnlyList<string>? files = null)
    {
        if (_doneBytes.TryGetValue(dramaId, out var known)) return known;
        // Recorded before the background work starts, so builds while it runs return 0 rather than
        // starting another measurement.
        _doneBytes[dramaId] = 0;   // pending, so Items never re-enumerates the disc underneath it
        // A drama with no folder stays at 0 for good, since the entry written above is never
        // replaced.
        if (folder is null) return 0;

        _ = Task.Run(() =>
        {
            long total = 0;
            try
            {
                if (files is not null)
                {
                    foreach (var name in files)
                    {
                        var info = new FileInfo(Path.Combine(folder, name));
                        // Files that are already gone are skipped rather than failing the sum.
                        if (info.Exists) total += info.Length;
                    }
                }
                else
                {
                    foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
                        total += new FileInfo(file).Length;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Read failure — the count stays at what was summed so far.
                _log?.Invoke($"Downloads: couldn't size {folder}: {ex.Message}");
            }

            // The dictionary is only touched on the UI thread, so the result is written back there
            // instead of from the worker.
            _ui.Post(() =>
            {
                _doneBytes[dramaId] = total;
                // A deferred Touch; the size shows on the next throttled redraw.
                Touch();   // re-reads, so the real figure shows
            });
        });
        return 0;
    }
}
