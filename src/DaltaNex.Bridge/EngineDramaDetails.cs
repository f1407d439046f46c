using System.Collections.Concurrent;
using DaltaNex.Models;
using DaltaNex.Presentation.Drama;
using DaltaNex.Presentation.Settings;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>
/// The adapter's <see cref="IDramaDetails"/>: a drama's shelf facts and the
/// qualities it comes in.
///
/// Qualities are surveyed on the drama's first episode: its own stream list
/// when that can be read, otherwise yt-dlp. An answer with qualities is kept
/// thirty minutes, and concurrent openers share one survey.
/// </summary>
public sealed class EngineDramaDetails : IDramaDetails
{
    private static readonly TimeSpan FormatsFreshFor = TimeSpan.FromMinutes(30);

    private readonly EpisodeLists _lists;
    private readonly DownloadEngine _engine;
    private readonly Action<string>? _log;

    // Surveys that found qualities, and when each was made.
    private readonly ConcurrentDictionary<string, (DramaFormats Qualities, DateTimeOffset Probed)> _formats = new(StringComparer.Ordinal);

    // One in-flight survey per drama. The Lazy is the correctness: GetOrAdd may
    // run its factory once per racing caller, so without it every racing opener
    // could pay for its own.
    private readonly ConcurrentDictionary<string, Lazy<Task<DramaFormats>>> _probing = new(StringComparer.Ordinal);

    public EngineDramaDetails(EpisodeLists lists, DownloadEngine engine, Action<string>? log = null)
    {
        _lists = lists;
        _engine = engine;
        _log = log;
    }

    /// <exception cref="DaltaNex.Presentation.Catalog.CatalogException">The drama's id is invalid, or its episode list cannot be read.</exception>
    public async Task<DramaDetail> DetailAsync(string id, CancellationToken cancellationToken = default)
    {
        Drama drama = await _lists.GetAsync(id, cancellationToken);
        return new DramaDetail
        {
            Id = id,
            Title = drama.Name,
            CoverUrl = drama.CoverUrl,
            Episodes = drama.Episodes.Count,
            Views = drama.NumWatched,
            Language = drama.Language.Length > 0 ? LanguageNames.Of(drama.Language) : "",
            Synopsis = drama.Description,
            IsLimitedFree = drama.IsLimitedFree,
        };
    }

    public async Task<DramaFormats> FormatsAsync(string id, CancellationToken cancellationToken = default)
    {
        if (_formats.TryGetValue(id, out var hit) && DateTimeOffset.UtcNow - hit.Probed < FormatsFreshFor)
            return hit.Qualities;

        // Lazy's Func constructor defaults to ExecutionAndPublication, so racing callers share one
        // ProbeAsync.
        return await _probing.GetOrAdd(
            id,
            static (key, self) => new Lazy<Task<DramaFormats>>(() => self!.ProbeAsync(key)),
            this).Value.WaitAsync(cancellationToken);
    }

    public void Prefetch(string id) => _lists.Prefetch(id);

    private async Task<DramaFormats> ProbeAsync(string id)
    {
        try
        {
            // No token here, because the survey is shared like the list load. Only the caller's
            // WaitAsync is cancellable.
            Drama drama = await _lists.GetAsync(id);
            // An empty episode list throws here and falls into the catch below, which returns
            // Unknown.
            string first = drama.Episodes[0].Id;

            // The first episode's own stream list answers when it can be read;
            // yt-dlp is asked only when it cannot.
            DramaFormats formats;
            // The stream list is tried first. A null offer means it could not be read, and only
            // then is yt-dlp started.
            EpisodeFormats.Offer? offer = await EpisodeFormats.ReadAsync(first, CancellationToken.None);
            if (offer is not null)
                formats = new DramaFormats(Steps(offer.Tiers), offer.SubtitleLanguages);
            else
                formats = await AskYtDlpAsync(id, first);

            // Only an answer with qualities is kept; an empty one is asked again.
            if (formats.Qualities.Count > 0)
                _formats[id] = (formats, DateTimeOffset.UtcNow);
            return formats;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log?.Invoke($"Formats for {id} failed ({e.GetType().Name}): {e.Message}");
            // Unknown has no qualities, so it is never kept; the next open surveys again.
            return DramaFormats.Unknown;
        }
        finally
        {
            // Removed in every outcome, so a failed or empty survey does not block the next one.
            _probing.TryRemove(id, out _);
        }
    }

    private async Task<DramaFormats> AskYtDlpAsync(string id, string episodeId)
    {
        // Both queries start before either is awaited, so they run side by side.
        var tiers = _engine.QueryTiersAsync(episodeId, CancellationToken.None);
        var subtitles = SubtitleService.GetLangsAsync(episodeId, CancellationToken.None);

        // Both awaited, and whichever fails only logs; its half of the answer
        // is then empty.
        try
        {
            await Task.WhenAll(tiers, subtitles);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log?.Invoke($"Formats for {id} failed in yt-dlp ({e.GetType().Name}): {e.Message}");
        }

        // IsCompletedSuccessfully guards .Result, so one failed half never rethrows here.
        IReadOnlyList<string> qualities = tiers.IsCompletedSuccessfully ? Steps(tiers.Result) : Array.Empty<string>();
        IReadOnlyList<string> subs = subtitles.IsCompletedSuccessfully ? subtitles.Result : new List<string>();
        return new DramaFormats(qualities, subs);
    }

    // The download options' qualities that some tier offers, in the options' order.
    private static IReadOnlyList<string> Steps(IReadOnlyList<DownloadEngine.QualityTier> tiers) =>
        [.. DownloadOptions.Qualities.Where(q => tiers.Any(tier => tier.Res == q))];
}
