using DaltaNex.Models;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>
/// The catalogue's titles for search, read page by page from the All shelf only as a search needs
/// more. Within one generation the titles only grow, so a position in them stays valid; a search
/// starting afresh once the index is older than <see cref="FreshFor"/> opens a new generation that
/// reads the catalogue again from its first page.
/// </summary>
public sealed class CatalogIndex
{
    /// <summary>How long what has been read serves new searches.</summary>
    public static TimeSpan FreshFor { get; } = TimeSpan.FromMinutes(30);

    private const int PageSize = 50;
    private readonly CatalogService _catalog;
    private readonly Action<string>? _log;
    private readonly Lock _lock = new();
    private readonly SemaphoreSlim _reading = new(1, 1);
    private readonly List<(CartDrama Drama, IReadOnlyList<string> Words)> _titles = [];
    private readonly HashSet<string> _ids = new(StringComparer.Ordinal);
    private int _generation;
    private string? _cursor;
    private bool _hasMore = true;
    private DateTimeOffset _started = DateTimeOffset.UtcNow;

    public CatalogIndex(CatalogService catalog, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        _catalog = catalog;
        _log = log;
    }

    /// <summary>What one look through the index found.</summary>
    /// <param name="Generation">The generation looked in.</param>
    /// <param name="End">Where the next look in that generation resumes.</param>
    /// <param name="Complete">Every title of the catalogue has been looked at.</param>
    public sealed record Look(IReadOnlyList<CartDrama> Matches, int Generation, int End, bool Complete);

    /// <summary>
    /// The titles read so far, from position <paramref name="from"/> of generation
    /// <paramref name="generation"/>, that hold a word starting with each of <paramref name="words"/>.
    /// Any other generation (a fresh search passes -1) starts from the first title.
    /// </summary>
    public Look Find(IReadOnlyList<string> words, int generation, int from)
    {
        ArgumentNullException.ThrowIfNull(words);
        lock (_lock)
        {
            if (generation < 0 && !_hasMore && DateTimeOffset.UtcNow - _started >= FreshFor)
            {
                _generation++;
                _titles.Clear();
                _ids.Clear();
                _cursor = null;
                _hasMore = true;
                _started = DateTimeOffset.UtcNow;
            }
            if (generation != _generation) from = 0;
            var matches = new List<CartDrama>();
            for (var i = Math.Min(from, _titles.Count); i < _titles.Count; i++)
            {
                var title = _titles[i].Words;
                if (words.All(word => title.Any(part => part.StartsWith(word, StringComparison.Ordinal))))
                    matches.Add(_titles[i].Drama);
            }
            return new Look(matches, _generation, _titles.Count, !_hasMore);
        }
    }

    /// <summary>Reads the next catalogue page into the index and returns how many new titles it held.</summary>
    public async Task<int> ReadMoreAsync(CancellationToken cancellationToken)
    {
        await _reading.WaitAsync(cancellationToken);
        try
        {
            int generation;
            string? cursor;
            lock (_lock)
            {
                if (!_hasMore) return 0;
                generation = _generation;
                cursor = _cursor;
            }
            var page = await _catalog.GetPageAsync(new CatalogQuery(CatalogShelf.All, "auto", [], 0), cursor, cancellationToken, PageSize);
            lock (_lock)
            {
                // A page read for a generation that has since ended is dropped.
                if (generation != _generation) return 0;
                var added = 0;
                foreach (var drama in page.Dramas)
                {
                    if (!_ids.Add(drama.DramaId)) continue;
                    _titles.Add((drama, TitleWords.Of(drama.Name)));
                    added++;
                }
                _cursor = page.NextCursor;
                _hasMore = page.HasMore && !string.IsNullOrEmpty(page.NextCursor);
                _log?.Invoke($"Search: read {added} more title(s), {_titles.Count} in all{(_hasMore ? "" : ", the whole catalogue")}.");
                return added;
            }
        }
        finally
        {
            _reading.Release();
        }
    }
}
