using System.ComponentModel;
using DaltaNex.Presentation.Account;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Settings;

namespace DaltaNex.Presentation.Discover;

/// <summary>One filter shown as a tappable pill: the row's current <paramref name="Value"/>,
/// whether it narrows anything (<paramref name="IsSet"/>), and the menu <paramref name="Options"/>
/// behind the tap.</summary>
public sealed record FilterPill(string Type, string Name, string Value, bool IsSet, IReadOnlyList<FilterOption> Options);

/// <summary>
/// Discover's whole-catalogue surface. With no query it pages TikTok's library for one selection
/// of filters: <see cref="Pick"/> applies a row the moment it's chosen — no Apply step — and
/// remembers the choice with the preferences. Text in the search box instead finds titles that
/// match, whatever the rows say, and clearing it hands Browse back as it was left.
/// </summary>
public sealed class BrowseViewModel : ObservableObject
{
    /// <summary>
    /// How many choices keep their shelf loaded, so coming back to an earlier one still opens
    /// on what it loaded before.
    /// </summary>
    private const int RememberedChoices = 12;

    /// <summary>The name <see cref="SavedLists"/> keeps the unfiltered shelf under.</summary>
    public const string SavedName = "browse-all";
    public const string SavedRowsName = "browse-rows";

    private readonly ICatalogService _service;
    private readonly AppSettingsStore _settings;
    private readonly SavedLists? _saved;
    private readonly Action<string>? _log;
    private readonly TimeSpan _searchDelay;
    private readonly TimeProvider _clock;
    private readonly Dictionary<string, string> _chosen;
    private Task? _loadingFilters;
    private readonly SignInGate _gate;
    private CancellationTokenSource? _pendingQuery;
    private string? _refused;
    private CardFeed _feed;

    public BrowseViewModel(ICatalogService service, AppSettingsStore settings,
        Action<string>? log = null, TimeSpan? searchDelay = null, TimeProvider? clock = null,
        SignInGate? gate = null, SavedLists? saved = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(settings);
        _service = service;
        _settings = settings;
        _saved = saved;
        _log = log;
        _searchDelay = searchDelay ?? TimeSpan.FromMilliseconds(400);
        _clock = clock ?? TimeProvider.System;
        _gate = gate ?? SignInGate.Open;
        // Any change at the gate retries a refused search, so signing in runs the query the person
        // already typed.
        _gate.Changed += delegate { SearchRefused(); };
        // Starts from the remembered filters, copied so that changes here reach the settings only
        // through FiltersChanged.
        _chosen = new Dictionary<string, string>(settings.Current.Filters, StringComparer.Ordinal);
        _feed = CatalogFeed();
        _feed.PropertyChanged += OnFeedChanged;
        // Rows stay empty until filter groups arrive, either from saved rows or from
        // LoadFiltersAsync.
        UpdateRows();
    }

    /// <summary>The choice on screen: its options ordered by their rows' ids.</summary>
    private CatalogRequest Request()
    {
        var optionIds = _chosen.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => pair.Value)
            .ToList();
        return new CatalogRequest(default, new ReadOnlyListView<string>(optionIds));
    }

    /// <summary>
    /// Library order is the one mix TikTok defines: there is nothing else to rank what it
    /// returns by. Every choice keeps its shelf loaded while it's something to return to
    /// (<see cref="RememberedChoices"/>), and with nothing picked <see cref="SavedName"/>
    /// holds what it last loaded.
    /// </summary>
    private CardFeed CatalogFeed()
    {
        // Feeds are keyed by request.Key, so coming back to a choice reuses its loaded feed and
        // keeps its scroll. Which choice that is comes from the options ordered by row id, so
        // picking the same rows in another order finds the same feed.
        var request = Request();
        if (_catalog.TryGetValue(request.Key, out var remembered))
        {
            // Moves the choice to the front of _recent so the oldest one is the first to be
            // dropped; _recent and _catalog always hold the same keys.
            _recent.Remove(request.Key);
            _recent.AddFirst(request.Key);
            return remembered; // Kept as it was loaded; the caller re-checks its age.
        }

        // Only the unfiltered shelf is saved and shown from storage; a filtered choice always
        // starts empty and loads from the service.
        var plain = _saved is not null && request.OptionIds.Count == 0;
        var feed = new CardFeed(new ShelfPager(_service, request),
            (card, index) => CardModel.From(card, CardContext.Browse, index),
            _log, _clock)
        {
            SaveFirst =
                plain ? cards => _ = _saved!.SaveAsync(SavedName, cards) : null,
        };
        if (plain) feed.ShowSaved(_saved!.Load(SavedName));
        _catalog[request.Key] = feed;
        _recent.AddFirst(request.Key);
        // Keeps at most RememberedChoices feeds; the thirteenth distinct choice drops the least
        // recently shown one, which then loads again from scratch.
        while (_recent.Count > RememberedChoices)
        {
            _catalog.Remove(_recent.Last!.Value);
            _recent.RemoveLast();
        }
        return feed;
    }

    // One feed per choice kept loaded; CatalogFeed keeps them as they were last left, and
    // a search's feeds aren't kept at all — they go when the search is cleared.
    private readonly Dictionary<string, CardFeed> _catalog = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _recent = [];
    private IReadOnlyList<FilterGroup> _groups = Array.Empty<FilterGroup>();

    public CardFeed Feed => _feed;

    public IReadOnlyList<FilterPill> Rows { get; private set; } = Array.Empty<FilterPill>();

    /// <summary><c>String.Empty</c> until there's a search.</summary>
    public string Query { get; private set; } = "";

    /// <summary>
    /// Whether the query now on screen was applied after the search bar's pause rather than
    /// at once.
    /// </summary>
    public bool QueryAppliedOnPause { get; private set; }

    public bool IsSearching => Query.Length > 0 && !LinkText.LooksLikeLink(Query);

    public bool ShowsLinkHint => Query.Length > 0 && LinkText.LooksLikeLink(Query);

    /// <summary>A caption above the grid; the heading in the header is fixed.</summary>
    public string Title => IsSearching ? "Results for “" + Query + "”" : "Browse";

    /// <summary>Asks the app to sign in — run by the message's "Log in" action.</summary>
    public Action? SignIn { get; set; }

    /// <summary>What to show when <see cref="Feed"/> has nothing to show.</summary>
    public GridMessage Message => IsSearching
        ? Feed.State switch
        {
            FeedState.Error => GridMessage.Failed("Couldn't search", Feed),
            FeedState.Empty when Feed.HasMore => new GridMessage(
                "Nothing found for “" + Query + "” yet",
                "Only part of TikTok's catalogue has been looked through. Keep looking, or check the title.",
                "Keep looking"),
            _ => new GridMessage("No results for “" + Query + "”",
                "Check the title, or paste a TikTok link instead.", "Clear search"),
        }
        : Feed.State == FeedState.Error ? GridMessage.Failed("Couldn't load dramas", Feed)
        : !AnyFilterSet
            ? new GridMessage("Nothing to show right now", "Try again in a moment.", "Retry")
            : new GridMessage("No dramas match", "Try another setting or story, or reset the filters.", "Reset filters");

    public Task ActivateAsync()
    {
        // The refresh starts before the filters load; only the refresh is returned, so awaiting
        // activation doesn't wait on the filter list.
        var refresh = Feed.EnsureFreshAsync();
        // The filter list loads once per view model; a failed load clears _loadingFilters so a
        // later activation tries again.
        _loadingFilters ??= LoadFiltersAsync();
        return refresh;
    }

    /// <summary>Sets (or clears, with null) one filter and applies at once — no step before it takes effect.</summary>
    public void Pick(string type, string? id)
    {
        // With a null id, removing a filter that isn't set is no change; with an id, picking the
        // value already chosen is no change. Either way nothing is saved and the feed stays.
        if (id is null
            ? !_chosen.Remove(type)
            : _chosen.TryGetValue(type, out var current) && current == id) return; // No change wanted.
        if (id is not null) _chosen[type] = id;
        FiltersChanged();
    }

    public void ResetFilters()
    {
        if (!AnyFilterSet) return;
        _chosen.Clear();
        FiltersChanged();
    }

    public void SetQuery(string text, bool now = false)
    {
        // A null text counts as empty, which clears the search at once.
        var searched = (text ?? "").Trim();
        // Any new text cancels a pending delayed query, so only the last text typed within the
        // pause is applied.
        _pendingQuery?.Cancel();
        _pendingQuery = null;
        // Clearing, a link, a zero delay or an explicit request applies at once; only ordinary
        // search text waits out the pause.
        if (now || searched.Length == 0 || _searchDelay <= TimeSpan.Zero || LinkText.LooksLikeLink(searched))
        {
            ApplyQuery(searched);
            return;
        }
        var pending = new CancellationTokenSource();
        _pendingQuery = pending;
        _ = ApplyLaterAsync(searched, pending);
    }

    public void ClearSearch() => SetQuery("", now: true);

    public Task RunMessageActionAsync()
    {
        switch (Message.ActionLabel)
        {
            case "Clear search":
                ClearSearch();
                return Task.CompletedTask;
            case "Keep looking":
                return Feed.ReloadAsync();
            case "Reset filters":
                ResetFilters();
                return Task.CompletedTask;
            case "Log in":
                SignIn?.Invoke();
                return Task.CompletedTask;
            default:
                return Feed.State == FeedState.Error ? Feed.RetryAsync() : Feed.ReloadAsync();
        }
    }

    /// <summary>The query arrives once its moment has passed — unless replaced meanwhile.</summary>
    private async Task ApplyLaterAsync(string query, CancellationTokenSource pending)
    {
        try { await Task.Delay(_searchDelay, _clock, pending.Token); }
        catch (OperationCanceledException) { return; }
        // Checking that this is still the pending source covers text that replaced it after the
        // delay ended but before this ran.
        if (!pending.IsCancellationRequested && pending == _pendingQuery)
        {
            _pendingQuery = null;
            ApplyQuery(query, onPause: true);
        }
    }

    private void ApplyQuery(string query, bool onPause = false)
    {
        // Applying the same query again only drops a refused one, so the feed on screen isn't
        // replaced and keeps its scroll.
        if (query == Query) { _refused = null; return; }
        // A search needs the gate's leave; a refused one clears any search on screen and is
        // kept to run once the gate allows it.
        if (query.Length > 0 && !LinkText.LooksLikeLink(query) && !_gate.Allows())
        {
            // Clearing the search on screen goes back through ApplyQuery so Browse's feed and
            // properties are restored. The refused text is stored afterwards, because the inner
            // call sets _refused to null.
            if (Query.Length > 0) ApplyQuery("", onPause: false);
            _refused = query;
            return;
        }
        _refused = null;
        Query = query;
        QueryAppliedOnPause = onPause;
        OnPropertyChanged(nameof(Query));
        OnPropertyChanged(nameof(IsSearching));
        OnPropertyChanged(nameof(ShowsLinkHint));
        OnPropertyChanged(nameof(Title));
        if (IsSearching)
        {
            // A search feed is new each time and is never put in _catalog, so retyping a query
            // loads it again.
            Show(new CardFeed(new SearchPager(_service, query),
                (card, index) => CardModel.From(card, CardContext.Browse, index),
                _log, _clock));
        }
        else Show(CatalogFeed());
    }

    /// <summary>
    /// A refused search waits until the gate is signed in; the moment it is, the search
    /// happens — no retyping needed.
    /// </summary>
    private void SearchRefused()
    {
        var word = _refused;
        // Only sign-in runs the refused search; other gate changes leave it waiting.
        if (word is null || !_gate.IsSignedIn) return;
        _refused = null;
        ApplyQuery(word);
    }

    private void FiltersChanged()
    {
        // Saves a copy, so later picks don't change the stored settings until they are saved too.
        _settings.Update(s => s with { Filters = new Dictionary<string, string>(_chosen, StringComparer.Ordinal) });
        UpdateRows();
        OnPropertyChanged(nameof(AnyFilterSet));
        // The filter choice is still saved and the rows still update during a search, so clearing
        // the search shows the new choice.
        if (!IsSearching) Show(CatalogFeed()); // A search stays where it is until it is cleared.
    }

    public bool AnyFilterSet => _chosen.Count > 0;

    // The same feed is already on screen, and keeps its scroll. Feed changes hand the grid
    // a new source, which resets it to the top.
    private void Show(CardFeed feed)
    {
        if (feed != Feed)
        {
            Feed.PropertyChanged -= OnFeedChanged;
            _feed = feed;
            Feed.PropertyChanged += OnFeedChanged;
            OnPropertyChanged(nameof(Feed));
            OnPropertyChanged(nameof(Message));
            OnPropertyChanged(nameof(SearchNote));
        }
        // Runs for a reused feed too, so a remembered shelf gets a chance to reload if it is out
        // of date.
        Feed.EnsureFreshAsync();
    }

    private void OnFeedChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CardFeed.State)) OnPropertyChanged(nameof(Message));
        if (e.PropertyName is nameof(CardFeed.State) or nameof(CardFeed.LoadingMore)
            or nameof(CardFeed.HasMore)) OnPropertyChanged(nameof(SearchNote));
    }

    /// <summary>
    /// Why a search keeps going: it looks through the catalogue by title while the feed is
    /// loading or has more to find.
    /// </summary>
    public string? SearchNote => IsSearching
        && (Feed.State == FeedState.Loading || Feed.LoadingMore
            || (Feed.State == FeedState.Ready && Feed.HasMore))
        ? "Looking through TikTok's Short dramas by title — more appear as they're found." : null;

    private async Task LoadFiltersAsync()
    {
        // Saved rows are shown only before any groups are known, so they never overwrite a list
        // already loaded.
        if (_groups.Count == 0
            && _saved?.LoadRows(SavedRowsName) is { Count: > 0 } savedRows) // What it loaded last, until it reloads.
        {
            _groups = savedRows;
            UpdateRows();
        }
        try
        {
            var groups = await _service.GetFiltersAsync();
            // An empty list is no answer: the rows shown and the remembered choices stay.
            if (groups.Count == 0) return;
            // An empty list from the service isn't saved, so the last good rows stay for the next
            // launch.
            if (_saved is not null && groups.Count > 0) _ = _saved.SaveRowsAsync(SavedRowsName, groups);
            _groups = groups;
            // Works out the stale choices before UpdateRows so the rows are built from the new
            // groups. The choice is then pruned and saved through FiltersChanged, which rebuilds
            // the rows again.
            var stale = _chosen
                .Where(pair => !groups.Any(g => g.Id == pair.Key && g.Choices.Any(c => c.Id == pair.Value)))
                .Select(pair => pair.Key)
                .ToArray();
            UpdateRows();

            // A remembered choice the catalogue no longer offers: drop just that one — the
            // rest of a person's choices stay as chosen.
            if (stale.Length == 0) return;
            _log?.Invoke("Saved filters no longer offered, dropped: " + string.Join(", ", stale));
            foreach (var type in stale) _chosen.Remove(type);
            FiltersChanged();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) // A dead catalogue shouldn't keep a rerun from trying the list again.
        {
            _log?.Invoke("Browse's filters couldn't load: " + ex.Message);
            // A load that failed at once would be stored by ActivateAsync after this; waiting a
            // turn lets the clearing come last.
            await Task.Yield();
            _loadingFilters = null;
        }
    }

    private void UpdateRows()
    {
        Rows = new ReadOnlyListView<FilterPill>(_groups.Select(group =>
        {
            _chosen.TryGetValue(group.Id, out var chosen);
            var picked = group.Choices.FirstOrDefault(c => c.Id == chosen);
            // The "any" option comes first and is marked when nothing valid is chosen, which
            // includes a chosen id the group doesn't offer.
            var options = new List<FilterOption> { new(null, group.AnyLabel, picked is null) };
            options.AddRange(group.Choices.Select(c => new FilterOption(c.Id, c.Name, c.Id == chosen)));
            return new FilterPill(group.Id, group.Name, picked?.Name ?? group.AnyLabel, picked is not null,
                new ReadOnlyListView<FilterOption>(options));
        }).ToList());
        OnPropertyChanged(nameof(Rows));
    }
}

public sealed record PageResult(IReadOnlyList<DramaCard> Cards, bool HasMore, DateTimeOffset? UpdatedAt = null);
