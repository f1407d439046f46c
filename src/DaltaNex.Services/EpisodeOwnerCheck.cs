using System.Collections.Concurrent;
using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>
/// Decides whether an episode really belongs to the series it's said to.
///
/// <para>The verdict comes first from a complete listing of the series' episodes; the per-episode
/// owner lookup is the <i>confirm</i> for ids the listing missed, since a listing can leave out
/// episodes that are nonetheless the series' own.</para>
///
/// <para>Established owners are remembered per episode id; listings are reused for a short window
/// per series, and a failed listing is not reused.</para>
///
/// <para>The lookups are injectable so the decision stays testable without the network — same
/// reasoning as <see cref="DownloadEngine"/>'s resolver delegates.</para>
/// </summary>
internal sealed class EpisodeOwnerCheck
{
    // The check's own reuse window for a series listing. Its job is to stop one more quick rescan
    // paying for a listing that was just fetched.
    private static readonly TimeSpan ListTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Episode id to the series id its owner was established as; entries are never evicted.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _owner = new();
    // When a series' listing was added to the cache and the single-flight task producing it. A listing
    // is a snapshot of the SERIES, not of any one moment, so concurrent callers can share it — and
    // must, or a scan of a hundred files costs a hundred walks. Holding the Task (not the finished
    // set) also single-flights checks that arrive together.
    private readonly Dictionary<string, (DateTime At, Task<HashSet<string>?> Task)> _lists = new();
    // Per-id owner lookups, bounded on their own footing, separately from the listings.
    private readonly SemaphoreSlim _pageLookups = new(PageLookupMax, PageLookupMax);

    /// <summary>
    /// Owner lookups in flight at once, across every series. Bounded rather than serial because a
    /// pass's confirms are mutually independent.
    /// </summary>
    private const int PageLookupMax = 2;

    /// <summary>
    /// Defaults go to the network; init-only properties let a test replace both.
    /// </summary>
    public EpisodeOwnerCheck()
    {
        ListEpisodes = DefaultListAsync;
        OwnerOf = Resolver.AwemeToDramaIdAsync;
    }

    private static async Task<IReadOnlyCollection<string>?> DefaultListAsync(string dramaId, CancellationToken ct)
    {
        var drama = await new Resolver().ResolveAsync(dramaId, null, ct);
        // An empty series gives an empty list, which FetchListAsync turns into null.
        return drama.Episodes.Select(e => e.Id).ToList();
    }

    /// <summary>A series' complete episode ids, or null when that can't be established. Injectable
    /// so the policy is testable without the network.</summary>
    public Func<string, CancellationToken, Task<IReadOnlyCollection<string>?>> ListEpisodes { get; init; }

    /// <summary>Resolves an episode id to the series TikTok says owns it.</summary>
    public Func<string, CancellationToken, Task<string?>> OwnerOf { get; init; }

    /// <summary>
    /// True when <paramref name="dramaId"/> is a series whose roster really contains
    /// <paramref name="episodeId"/>. False for invalid ids and for anything that can't be
    /// established as theirs: the failure direction is always "show it as not yours", never
    /// "serve someone else's download under this title".
    /// </summary>
    public async Task<bool> BelongsAsync(string dramaId, string episodeId, CancellationToken ct)
    {
        if (!DownloadJob.IsValidId(dramaId) || !DownloadJob.IsValidId(episodeId)) return false;

        // A remembered owner answers without any network call, whether or not it matches.
        if (_owner.TryGetValue(episodeId, out var known)) return known == dramaId;

        // The listing first. A walk that fails or returns nothing is null, never a partial set:
        // a partial set would make a pagination stall read as "these episodes aren't yours".
        var set = await ListFor(dramaId).WaitAsync(ct);

        // A null listing falls through to the per-episode lookup rather than deciding anything.
        if (set != null && set.Contains(episodeId))
        {
            _owner[episodeId] = dramaId;
            return true;
        }

        // Not in the listing — confirm with the per-episode lookup, bounded across all callers.
        await _pageLookups.WaitAsync(ct);

        // Release sits in finally so a cancelled or failed lookup never leaks a slot.
        try
        {
            // Re-check once admitted: another lookup may have resolved this same id while we
            // waited, and a repeat request costs more than the memoisation saves us.
            if (_owner.TryGetValue(episodeId, out known)) return known == dramaId;

            string? owner;
            // Only the caller's own cancellation propagates; any other failure reads as no owner.
            try { owner = await OwnerOf(episodeId, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { owner = null; } // can't establish → not established as belonging (see above)

            // Anything that is not a valid id is not an answer, and is not remembered.
            if (!DownloadJob.IsValidId(owner)) return false;

            // A valid answer is remembered even when it names another series, so later checks of
            // this id skip the lookup.
            _owner[episodeId] = owner!;
            return owner == dramaId;
        }
        finally
        {
            _pageLookups.Release();
        }
    }

    /// <summary>Walk the series at most once per <see cref="ListTtl"/> — per series, across all
    /// callers. Failed walks yield null, and a null never claims ownership of anything — it only
    /// declines to establish it.</summary>
    private Task<HashSet<string>?> ListFor(string dramaId)
    {
        // The lock covers only choosing or starting a task, never awaiting one.
        lock (_lists)
        {
            // Reading Result here never blocks, because it is only reached once the task has
            // completed.
            if (_lists.TryGetValue(dramaId, out var entry)
                && DateTime.UtcNow - entry.At < ListTtl
                // A cached FAILURE is not shared: the next caller retries within the window.
                // Successes and walks still in flight stay shared.
                && (!entry.Task.IsCompleted || entry.Task.Result is not null))
            {
                return entry.Task;
            }

            // The entry is replaced with a new timestamp, so a retried failure starts a fresh
            // ten-minute window.
            var fresh = FetchListAsync(dramaId);
            _lists[dramaId] = (DateTime.UtcNow, fresh);
            return fresh;
        }
    }

    private async Task<HashSet<string>?> FetchListAsync(string dramaId)
    {
        try
        {
            // Off the caller's thread: the walk runs synchronously up to its first await, and
            // without this that part would run on the caller's thread, in the callers' order.
            await Task.Yield();

            // No caller's token is passed: the task is shared, and one caller cancelling must not
            // fail the listing for the others, who stop waiting through WaitAsync instead.
            var ids = await ListEpisodes(dramaId, CancellationToken.None);

            // An empty listing becomes null, the same as a failure, so it can't be read as
            // "nothing is theirs".
            return ids is { Count: > 0 } ? new HashSet<string>(ids) : null;
        }
        catch
        {
            return null;
        }
    }
}
