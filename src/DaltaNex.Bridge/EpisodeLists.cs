using System.Collections.Concurrent;
using System.Text.Json;
using DaltaNex.Models;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>
/// Episode lists shared by the catalogue, the detail panel, the download queue
/// and the player, once fetched.
///
/// Lists are held in memory only, for the run. Every concurrent caller awaits
/// the one in-flight load, so a drama's page is fetched once however many asked.
/// </summary>
public sealed class EpisodeLists
{
    /// <summary>
    /// How long a finished episode list counts as known.
    /// </summary>
    private static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(10);

    private readonly Action<string>? _log;
    private readonly Resolver _resolver = new();

    // Finished lists and the time each was fetched.
    private readonly ConcurrentDictionary<string, (Drama Drama, DateTimeOffset Fetched)> _known = new(StringComparer.Ordinal);

    // Loads ride a Lazy: ConcurrentDictionary.GetOrAdd's factory may run once per
    // racing caller. The Lazy constructor does not run the delegate, so GetOrAdd
    // publishes one Lazy and exactly one caller evaluates its Value.
    private readonly ConcurrentDictionary<string, Lazy<Task<Drama>>> _loading = new(StringComparer.Ordinal);

    public EpisodeLists(Action<string>? log = null) => _log = log;

    /// <summary>
    /// <paramref name="cancellationToken"/> covers the wait only, never the
    /// load itself (see <see cref="LoadAsync"/>): the load is shared with
    /// every other caller for this drama, so the first caller cancelling must
    /// not take it down for the one still awaiting its episode list.
    /// </summary>
    /// <exception cref="CatalogException">
    /// The drama has no valid id, or its episode list cannot be read.
    /// </exception>
    public async Task<Drama> GetAsync(string dramaId, CancellationToken cancellationToken = default)
    {
        if (!DownloadJob.IsValidId(dramaId))
            throw new CatalogException("This drama has no TikTok id.");
        var fresh = Fresh(dramaId);
        if (fresh is not null) return fresh;

        // The static lambda gets this through the state argument, so nothing is captured per call.
        // ExecutionAndPublication lets only one thread run LoadAsync for the Lazy that GetOrAdd
        // publishes.
        Lazy<Task<Drama>> loading = _loading.GetOrAdd(
            dramaId,
            static (id, self) => new Lazy<Task<Drama>>(() => self!.LoadAsync(id), LazyThreadSafetyMode.ExecutionAndPublication),
            this);

        // WaitAsync drops only this caller's wait when it cancels. The shared load keeps running
        // for the others.
        return await loading.Value.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Start loading a drama's episode list in the background, so that opening
    /// the player afterwards is instant.
    ///
    /// An invalid id is ignored rather than passed to the resolver. A fresh or
    /// already-loading id is also skipped: prefetch never waits on its result,
    /// and every awaiting path re-enters GetAsync. A failed prefetch still
    /// self-heals — the failure is observed and _loading is cleared (LoadAsync's
    /// finally), so the next Prefetch or GetAsync retries.
    /// </summary>
    public void Prefetch(string dramaId)
    {
        if (!DownloadJob.IsValidId(dramaId)) return;
        // A _loading key is a drama whose load is in flight; LoadAsync's finally removes it.
        if (Fresh(dramaId) is not null || _loading.ContainsKey(dramaId)) return;
        // Reading t.Exception marks a failed prefetch as observed, so it is not reported as an
        // unobserved task exception. Nobody awaits the result.
        _ = GetAsync(dramaId).ContinueWith(
            static t => t.Exception,
            TaskScheduler.Default);
    }

    // The known list while it is younger than FreshFor, else null.
    private Drama? Fresh(string dramaId) =>
        _known.TryGetValue(dramaId, out var known) && DateTimeOffset.UtcNow - known.Fetched < FreshFor
            ? known.Drama
            : null;

    // Network and parse failures come out as a CatalogException with the
    // player's wording; a drama that lists no episodes is refused as well.
    private async Task<Drama> LoadAsync(string dramaId)
    {
        try
        {
            Drama drama;
            try
            {
                // CancellationToken.None keeps the shared load independent of any one caller,
                // which is the promise GetAsync makes.
                drama = await _resolver.ResolveAsync(dramaId, null, CancellationToken.None);
            }
            catch (Exception e) when (e is HttpRequestException or JsonException or InvalidOperationException or TaskCanceledException or TikTokPageStoppedException)
            {
                _log?.Invoke($"Episode list for {dramaId} failed ({e.GetType().Name}): {e.Message}");
                throw new CatalogException("Couldn't load the episode list. Check your connection, then try again.", e);
            }

            // An empty list is thrown before it is stored, so the next call fetches again rather
            // than caching nothing for ten minutes.
            if (drama.Episodes.Count == 0)
                throw new CatalogException("TikTok listed no episodes for this drama.");

            // The list is stored before the finally removes the _loading entry. A caller arriving
            // in between still finds either the fresh list or the in-flight load, never neither.
            _known[dramaId] = (drama, DateTimeOffset.UtcNow);
            return drama;
        }
        finally
        {
            // This runs on success and on failure. A failed load is therefore never handed out
            // again, and the next request retries.
            _loading.TryRemove(dramaId, out _);
        }
    }

    /// <summary>
    /// Store a drama found by a path other than <see cref="GetAsync"/>.
    /// </summary>
    internal void Remember(Drama drama) => _known[drama.DramaId] = (drama, DateTimeOffset.UtcNow);
}
