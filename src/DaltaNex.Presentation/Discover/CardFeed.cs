using System.Collections.ObjectModel;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Library;

namespace DaltaNex.Presentation.Discover;

/// <summary>
/// A list of drama cards paged in from an <see cref="IPager"/>, with its loading, empty, error and end states.
/// </summary>
public sealed class CardFeed : ObservableObject
{
    /// <summary>How many pages in a row may bring no new cards before the feed stops asking.</summary>
    private const int PagesWithoutNewCards = 4;

    /// <summary>How many of the first cards are handed to <see cref="SaveFirst"/>.</summary>
    public const int SavedCards = 40;

    /// <summary>For how long loaded cards count as fresh.</summary>
    public static TimeSpan FreshFor { get; } = TimeSpan.FromMinutes(30);

    /// <summary>The waits between tries of a later page.</summary>
    public static IReadOnlyList<TimeSpan> MoreRetryWaits { get; } = new List<TimeSpan>
    {
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30),
    }.AsReadOnly();

    /// <summary>The waits between tries of the first page.</summary>
    public static IReadOnlyList<TimeSpan> FirstRetryWaits { get; } = new List<TimeSpan>
    {
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(15),
    }.AsReadOnly();
    private readonly IPager _pager;
    private readonly Func<DramaCard, int, CardModel> _map;
    private readonly Action<string>? _log;
    private readonly TimeProvider _clock;
    private readonly HashSet<string> _ids = new(StringComparer.Ordinal);
    private FeedState _state;
    private bool _hasMore;
    private bool _loadingMore;
    private bool _moreFailed;
    private string? _problem;
    private bool _needsSignIn;
    private DateTimeOffset? _loadedAt;
    private DateTimeOffset? _updatedAt;
    private bool _busy;
    private bool _provisional;
    // Whether the first cards have been given to <see cref="SaveFirst"/>; done once per load.
    private bool _savedThisLoad;
    // The load running now, or the last one.
    private Task _current = Task.CompletedTask;

    /// <summary>A feed that takes its pages from <paramref name="pager"/> and shapes each card with <paramref name="map"/>.</summary>
    public CardFeed(IPager pager, Func<DramaCard, int, CardModel> map, Action<string>? log = null, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(pager);
        ArgumentNullException.ThrowIfNull(map);
        _pager = pager;
        _map = map;
        _log = log;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>The cards on screen.</summary>
    public ObservableCollection<CardModel> Cards { get; } = new();

    /// <summary>What is on screen.</summary>
    public FeedState State
    {
        get => _state;
        private set
        {
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(AtEnd));
            }
        }
    }

    /// <summary>Whether more cards can be asked for at all.</summary>
    public bool HasMore
    {
        get => _hasMore;
        private set
        {
            if (SetProperty(ref _hasMore, value))
            {
                OnPropertyChanged(nameof(AtEnd));
            }
        }
    }

    /// <summary>Whether a later page is being asked for, right now.</summary>
    public bool LoadingMore
    {
        get => _loadingMore;
        private set => SetProperty(ref _loadingMore, value);
    }

    /// <summary>
    /// Whether the last ask for a later page failed. Separate from <see cref="State"/> because a failed
    /// later page leaves the cards on screen.
    /// </summary>
    public bool MoreFailed
    {
        get => _moreFailed;
        private set => SetProperty(ref _moreFailed, value);
    }

    /// <summary>What went wrong, if anything.</summary>
    public string? Problem
    {
        get => _problem;
        private set => SetProperty(ref _problem, value);
    }

    /// <summary>The catalog's message for a failed first page, for the reader.</summary>
    public string? ProblemForReader { get; private set; }

    /// <summary>Whether the reader has to sign in before trying again.</summary>
    public bool NeedsSignIn
    {
        get => _needsSignIn;
        private set => SetProperty(ref _needsSignIn, value);
    }
    /// <summary>When the shelf last told what it had.</summary>
    public DateTimeOffset? UpdatedAt
    {
        get => _updatedAt;
        private set => SetProperty(ref _updatedAt, value);
    }

    /// <summary>
    /// Takes the first cards once per load, so that they can be shown again at the next load.
    /// </summary>
    public Action<IReadOnlyList<DramaCard>>? SaveFirst { get; init; }

    /// <summary>Whether the cards on screen are saved ones, shown before the first page came.</summary>
    public bool IsProvisional => _provisional;

    /// <summary>Show cards saved from an earlier load until the first page comes.</summary>
    /// <param name="cards">What the last load kept.</param>
    public void ShowSaved(IReadOnlyList<DramaCard> cards)
    {
        ArgumentNullException.ThrowIfNull(cards);
        if (_state != FeedState.Idle || _busy || cards.Count == 0)
        {
            return;
        }

        Add(cards);
        if (Cards.Count == 0)
        {
            return;
        }

        _provisional = true;
        HasMore = true;
        State = FeedState.Ready;
    }

    /// <summary>Load the first page, unless it is already loaded or loading.</summary>
    public Task EnsureLoadedAsync() =>
        _state != FeedState.Idle && !_provisional || _busy
            ? _current
            : Run(FirstAsync);

    /// <summary>
    /// Load the feed again from the first page if it is stale, else the same as <see cref="EnsureLoadedAsync"/>.
    /// </summary>
    public Task EnsureFreshAsync() => IsStale ? ReloadAsync() : EnsureLoadedAsync();

    /// <summary>Load the next page, if there is one and nothing else is loading.</summary>
    public Task LoadMoreAsync() =>
        _state != FeedState.Ready || !_hasMore || _busy || _provisional
            ? _current
            : Run(MoreAsync);

    /// <summary>Try again what failed: the first page, or else a later one.</summary>
    public Task RetryAsync()
    {
        // A provisional feed retries its first page even while Ready, since its cards are only
        // saved ones.
        if (_state != FeedState.Error && !_provisional || _busy)
        {
            return _moreFailed ? LoadMoreAsync() : _current;
        }

        return Run(FirstAsync);
    }

    /// <summary>A feed with no pages of its own, filled through <see cref="Show"/>.</summary>
    public static CardFeed Held(Action<string>? log = null) =>
        new(NoPages.Instance, (card, index) => CardModel.From(card, CardContext.Browse, index, null), log);

    /// <summary>
    /// Whether the first page has come and there is nothing more to ask for.
    /// </summary>
    public bool AtEnd => _state == FeedState.Ready && !_hasMore;

    /// <summary>
    /// Whether the cards on screen were loaded at least <see cref="FreshFor"/> ago.
    /// </summary>
    public bool IsStale => _loadedAt is { } at
        && !_busy
        && _state is FeedState.Ready or FeedState.Empty
        && _clock.GetUtcNow() - at >= FreshFor;

    /// <summary>
    /// Say this feed is waiting for its first card, while there are no cards on screen.
    /// </summary>
    public void ShowLoading()
    {
        if (Cards.Count == 0)
        {
            State = FeedState.Loading;
        }
    }

    /// <summary>
    /// Show these cards as the whole feed.
    /// </summary>
    /// <param name="cards">The cards to show.</param>
    public void Show(IReadOnlyList<CardModel> cards)
    {
        ArgumentNullException.ThrowIfNull(cards);
        Replace(cards);
        HasMore = false;
        MoreFailed = false;
        Problem = null;
        ProblemForReader = null;
        NeedsSignIn = false;
        State = Cards.Count > 0 ? FeedState.Ready : FeedState.Empty;
    }

    /// <summary>
    /// Show a problem. The cards already here stay on screen; with none, the feed shows its error state.
    /// </summary>
    /// <param name="problem">What went wrong.</param>
    public void ShowError(string problem)
    {
        Problem = problem;
        if (Cards.Count == 0)
        {
            State = FeedState.Error;
        }
    }

    /// <summary>Forget what has loaded and load it again from the first part.</summary>
    public Task ReloadAsync()
    {
        if (_busy)
        {
            return _current;
        }

        Cards.Clear();
        _ids.Clear();
        _provisional = false;
        HasMore = false;
        MoreFailed = false;
        return Run(FirstAsync);
    }
    /// <summary>Run a load, with the feed busy until it ends.</summary>
    /// <param name="load">The load to run.</param>
    private Task Run(Func<Task> load)
    {
        // The flag is set before the load starts, since the load can run to its first await
        // synchronously and the entry points read it.
        _busy = true;
        _current = Guard(load);
        return _current;
    }

    /// <summary>Run a load and always release the guard, whatever the load did.</summary>
    private async Task Guard(Func<Task> load)
    {
        try
        {
            await load();
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task FirstAsync()
    {
        // With saved cards on screen the first page replaces them in place instead of clearing, so
        // the reader's position survives; the flag is read once because Replace and the catch
        // blocks below all branch on it.
        var replaces = _provisional;
        if (replaces)
        {
            // The saved cards stay where they are: only the divider at their end says that
            // something is coming.
            LoadingMore = true;
        }
        else
        {
            State = FeedState.Loading;
        }

        Problem = null;
        ProblemForReader = null;
        NeedsSignIn = false;
        MoreFailed = false;
        _savedThisLoad = false;
        try
        {
            var page = await WithRetriesAsync(_pager.FirstAsync, FirstRetryWaits);
            _loadedAt = _clock.GetUtcNow();
            UpdatedAt = page.UpdatedAt;

            var more = page.HasMore;
            if (replaces)
            {
                var live = new List<DramaCard>(Unique(page.Cards));
                var ids = new HashSet<string>(live.Select(card => card.Id), StringComparer.Ordinal);
                // Refilling aims at as many cards as were shown, capped at SavedCards: 60
                // saved-looking cards on screen want 40, 12 want 12.
                var want = Math.Min(Cards.Count, SavedCards);

                // At most two more pages, to get about as many cards as were on screen before.
                for (var brought = 0; brought < 2 && more && live.Count < want; brought++)
                {
                    PageResult next;
                    try
                    {
                        next = await _pager.NextAsync(CancellationToken.None);
                    }
                    catch (CatalogException failure)
                    {
                        // A failed extra page is not fatal here: the cards already gathered
                        // replace the saved ones and later pages load as usual through
                        // LoadMoreAsync.
                        _log?.Invoke($"A page after the first didn't come ({failure.Message}); the list goes on from there.");
                        break;
                    }

                    // The ids set filters across pages so a card repeated by a later page keeps
                    // its first position; Unique only removes repeats within one page.
                    live.AddRange(Unique(next.Cards).Where(card => ids.Add(card.Id)));
                    more = next.HasMore;
                }

                var fresh = new List<CardModel>();
                // Indexes are given afresh from zero, because the replaced list is laid out from
                // the start rather than appended.
                fresh.AddRange(live.Select((card, index) => _map(card, index)));
                Replace(fresh);
                _provisional = false;
            }
            else
            {
                Add(page.Cards);
            }

            HasMore = more;
            // A first page whose cards were all duplicates or had empty ids would leave the screen
            // empty though the list goes on; up to four further pages are asked for before showing
            // the empty state.
            for (var extra = 0; extra < PagesWithoutNewCards && Cards.Count == 0 && HasMore; extra++)
            {
                page = await WithRetriesAsync(_pager.NextAsync, FirstRetryWaits);
                Add(page.Cards);
                HasMore = page.HasMore;
            }

            State = Cards.Count > 0 ? FeedState.Ready : FeedState.Empty;
            KeepFirstCards();
        }
        catch (CatalogException failure)
        {
            _log?.Invoke("The first page failed: " + failure.Message);
            Problem = failure.Message;
            ProblemForReader = failure.Message;
            NeedsSignIn = failure.NeedsSignIn;
            // With saved cards still on screen the failure is shown like a failed later page, so
            // the cards stay and RetryAsync, seeing the feed still provisional, asks for the first
            // page again.
            if (replaces)
            {
                MoreFailed = true;
            }
            else
            {
                State = FeedState.Error;
            }
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            _log?.Invoke($"The first page failed unexpectedly ({failure.GetType().Name}): {failure.Message}");
            Problem = failure.Message;
            if (replaces)
            {
                MoreFailed = true;
            }
            else
            {
                State = FeedState.Error;
            }
        }
        finally
        {
            if (replaces)
            {
                LoadingMore = false;
            }
        }
    }

    private static IEnumerable<DramaCard> Unique(IReadOnlyList<DramaCard> cards)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var card in cards ?? Array.Empty<DramaCard>())
        {
            if (!string.IsNullOrEmpty(card.Id) && ids.Add(card.Id))
            {
                yield return card;
            }
        }
    }

    /// <summary>
    /// Hand the first cards to <see cref="SaveFirst"/>, once per load, as plain data it can put back the next time.
    /// </summary>
    private void KeepFirstCards()
    {
        if (SaveFirst is null || _savedThisLoad || _provisional ||
            _state != FeedState.Ready)
        {
            return;
        }

        // Wait until there are enough cards, or no more to come.
        if (Cards.Count < SavedCards && _hasMore)
        {
            return;
        }

        _savedThisLoad = true;
        // Only cards built from a DramaCard source can be saved; others are dropped, and nothing
        // is handed over when none remain.
        var kept = Cards.Take(SavedCards).Select(card => card.Source).OfType<DramaCard>().ToArray();
        if (kept.Length > 0)
        {
            SaveFirst(kept);
        }
    }

    /// <summary>
    /// Swap this card list's cards for <paramref name="cards"/>' in place,
    /// by id, so that what a reader was looking at does not disappear.
    /// A card that looks the same is kept as it is.
    /// </summary>
    private void Replace(IReadOnlyList<CardModel> cards)
    {
        var kept = new List<CardModel>(cards.Count);
        var fresh = new HashSet<string>(StringComparer.Ordinal);
        foreach (var card in cards)
        {
            if (fresh.Add(card.Id))
            {
                kept.Add(card);
            }
        }

        // Removing from the end keeps the earlier indexes valid while going through the list.
        for (var index = Cards.Count - 1; index >= 0; index--)
        {
            if (!fresh.Contains(Cards[index].Id))
            {
                Cards.RemoveAt(index);
            }
        }

        for (var index = 0; index < kept.Count; index++)
        {
            // Searching only from index on is enough: every earlier position already holds its
            // final card.
            var from = IndexOf(kept[index].Id, index);
            if (from < 0)
            {
                Cards.Insert(index, kept[index]);
                continue;
            }

            if (from != index)
            {
                Cards.Move(from, index);
            }

            // Swapping only changed cards keeps unchanged items as the same objects, so the view
            // does not redraw them.
            if (!LooksTheSame(Cards[index], kept[index]))
            {
                Cards[index] = kept[index];
            }
        }

        // The id set must match Cards after a replace, or Add would later refuse or duplicate
        // cards.
        _ids.Clear();
        _ids.UnionWith(fresh);
    }

    /// <summary>Ask for further pages until one brings a new card or the answer says the list is at its end.</summary>
    private async Task MoreAsync()
    {
        LoadingMore = true;
        MoreFailed = false;
        Problem = null;
        ProblemForReader = null;
        try
        {
            // Pages that bring only known cards are skipped quietly; after four in a row the list
            // is taken as ended, so a pager that keeps repeating itself cannot make the feed ask
            // forever.
            for (var attempt = 0; attempt < PagesWithoutNewCards; attempt++)
            {
                var page = await WithRetriesAsync(_pager.NextAsync, MoreRetryWaits);
                var added = Add(page.Cards);
                HasMore = page.HasMore;
                KeepFirstCards();
                if (added > 0 || !page.HasMore)
                {
                    return;
                }
            }

            _log?.Invoke($"{PagesWithoutNewCards} pages in a row brought no new dramas; stopping here.");
            HasMore = false;
        }
        catch (CatalogException failure)
        {
            _log?.Invoke("Loading more failed: " + failure.Message);
            Problem = failure.Message;
            MoreFailed = true;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            _log?.Invoke($"Loading more failed unexpectedly ({failure.GetType().Name}): {failure.Message}");
            Problem = failure.Message;
            MoreFailed = true;
        }
        finally
        {
            LoadingMore = false;
        }
    }

    /// <summary>
    /// Ask the same thing again while it fails with a catalog error that needs no sign-in, waiting
    /// <paramref name="waits"/> between tries; once they run out, the failure goes to the caller.
    /// </summary>
    private async Task<PageResult> WithRetriesAsync(Func<CancellationToken, Task<PageResult>> load, IReadOnlyList<TimeSpan> waits)
    {
        var attempt = 0;
        while (true)
        {
            try
            {
                return await load(CancellationToken.None);
            }
            catch (CatalogException failure) when (attempt < waits.Count && !failure.NeedsSignIn)
            {
                _log?.Invoke($"A page didn't come ({failure.Message}); asking again in {waits[attempt].TotalSeconds:0} s.");
                // The wait uses the feed's TimeProvider, so a test clock can skip through the
                // retries.
                await Task.Delay(waits[attempt], _clock);
            }

            // Reached only after a caught failure, since a success returns from inside the try.
            attempt++;
        }
    }
    /// <summary>The position a card with this id is already in, or -1: found from <paramref name="from"/> on.</summary>
    private int IndexOf(string id, int from)
    {
        for (var index = from; index < Cards.Count; index++)
        {
            if (Cards[index].Id == id)
            {
                return index;
            }
        }

        return -1;
    }
    /// <summary>Whether <paramref name="a"/> shows the same as <paramref name="b"/> on the screen.</summary>
    private static bool LooksTheSame(CardModel a, CardModel b) =>
        a.Title == b.Title
        && a.Episodes == b.Episodes
        && a.CoverUrl == b.CoverUrl
        && a.Meta == b.Meta
        && a.Views == b.Views
        && a.Rank == b.Rank
        && a.IsLimitedFree == b.IsLimitedFree
        && a.IsNew == b.IsNew
        && a.IsHot == b.IsHot
        && a.ShowsMarks == b.ShowsMarks
        && a.Folder == b.Folder
        && a.FolderOnly == b.FolderOnly
        && a.AccessibleName == b.AccessibleName;

    /// <summary>Add a page's cards that are not already there, shaped by this feed's mapping, and say how many went in.</summary>
    /// <param name="cards">What the page brought.</param>
    private int Add(IReadOnlyList<DramaCard> cards)
    {
        var added = 0;
        foreach (var card in cards ?? Array.Empty<DramaCard>())
        {
            // Cards with no id are dropped, as they could not be told apart when replacing or
            // skipping repeats.
            if (!string.IsNullOrEmpty(card.Id) && _ids.Add(card.Id))
            {
                // The index given to the mapping is the card's position in the list, counted
                // before it is added.
                Cards.Add(_map(card, Cards.Count));
                added++;
            }
        }

        return added;
    }
}

/// <summary>
/// A pager with no pages: for a feed that is filled through <see cref="CardFeed.Show"/>.
/// </summary>
internal sealed class NoPages : IPager
{
    /// <summary>The one instance.</summary>
    public static NoPages Instance { get; } = new();
    private static readonly Task<PageResult> Nothing = Task.FromResult(
        new PageResult(Array.Empty<DramaCard>(), false, null));

    /// <inheritdoc />
    public Task<PageResult> FirstAsync(CancellationToken cancellationToken) => Nothing;

    /// <inheritdoc />
    public Task<PageResult> NextAsync(CancellationToken cancellationToken) => Nothing;
}

/// <summary>A catalog shelf, a page at a time.</summary>
public sealed class ShelfPager(ICatalogService service, CatalogRequest request) : IPager
{
    private readonly ICatalogService _service = service;
    private readonly CatalogRequest _request = request;
    private string? _cursor;

    /// <inheritdoc />
    public async Task<PageResult> FirstAsync(CancellationToken cancellationToken)
    {
        var page = await _service.GetPageAsync(_request, null, cancellationToken);
        _cursor = page.NextCursor;
        return new PageResult(
            page.Dramas,
            page.HasMore && !string.IsNullOrEmpty(page.NextCursor),
            page.UpdatedAt);
    }
    /// <inheritdoc />
    public async Task<PageResult> NextAsync(CancellationToken cancellationToken)
    {
        var asked = _cursor;
        var page = await _service.GetPageAsync(_request, asked, cancellationToken);
        _cursor = page.NextCursor;

        // A cursor that does not move ends the list.
        return new PageResult(page.Dramas, page.HasMore && !string.IsNullOrEmpty(page.NextCursor) && page.NextCursor != asked, null);
    }
}
/// <summary>Results for one query, a page at a time.</summary>
public sealed class SearchPager(ICatalogService service, string query) : IPager
{
    private readonly ICatalogService _service = service;
    private readonly string _query = query;
    private string? _cursor;

    /// <inheritdoc />
    public Task<PageResult> FirstAsync(CancellationToken cancellationToken)
    {
        // The cursor is reset so that a reload starts the search from the beginning instead of
        // where the last load stopped.
        _cursor = null;
        return NextAsync(cancellationToken);
    }
    /// <inheritdoc />
    public async Task<PageResult> NextAsync(CancellationToken cancellationToken)
    {
        var asked = _cursor;
        var page = await _service.SearchPageAsync(_query, asked, cancellationToken);
        _cursor = page.NextCursor;

        // A cursor that does not move ends the list.
        return new PageResult(page.Dramas, page.HasMore && !string.IsNullOrEmpty(page.NextCursor) && page.NextCursor != asked, null);
    }
}

/// <summary>
/// One list that is loaded whole, as a single page. There is nothing to go onto the end of it.
/// </summary>
/// <param name="load">
/// The load behind the list.
/// </param>
public sealed class ListPager(Func<CancellationToken, Task<IReadOnlyList<DramaCard>>> load) : IPager
{
    private readonly Func<CancellationToken, Task<IReadOnlyList<DramaCard>>> _load = load;

    /// <inheritdoc />
    public async Task<PageResult> FirstAsync(CancellationToken cancellationToken) =>
        new(await _load(cancellationToken), false, null);
    /// <inheritdoc />
    public Task<PageResult> NextAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new PageResult(Array.Empty<DramaCard>(), false, null));
}
/// <summary>
/// <see cref="ICardMarks"/> against the library and the downloads list,
/// raising <see cref="Changed"/> when a mark changes so
/// the feed's cards catch up without each refreshing themselves.</summary>
public sealed class CardMarks : ICardMarks
{
    private readonly LibraryViewModel _library;
    private readonly DownloadsViewModel _downloads;

    /// <summary>Marks against the library and the downloads list.</summary>
    public CardMarks(LibraryViewModel library, DownloadsViewModel downloads)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(downloads);
        _library = library;
        _downloads = downloads;
        // Both sources raise one Changed event, so a card needs only one handler for either mark.
        library.MarksChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        downloads.BusyChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>When some mark on a card changes.</summary>
    public event EventHandler? Changed;
    /// <summary>Whether the whole drama is on the device.</summary>
    public bool IsDownloaded(string dramaId) => _library.IsDownloaded(dramaId);
    /// <summary>Whether a save or removal of it is still going.</summary>
    public bool IsQueued(string dramaId) => _downloads.IsBusy(dramaId);
}
