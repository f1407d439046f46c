/*
 * Checks a shelf's paged card list and the shared cover loader against the demo catalogue wrapped
 * in ShiftingCatalog, which pulls each page's next cursor back so pages overlap or stop moving.
 * Feed builds the chain each test reads: a ShelfPager asking for one shelf with no filters, and a
 * mapping from each card and its index to a CardModel. Tests call EnsureLoadedAsync before any
 * LoadMoreAsync, then check Cards, AtEnd and the catalogue's page count.
 */
using DaltaNex.FakeServices;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Discover;

namespace DaltaNex.Tests;

/// <summary>A shelf's infinite scroll: CardFeed over a ShelfPager over the demo catalogue; the covers its cards load.</summary>
public sealed class CardFeedTests
{
    private static CardFeed Feed(ICatalogService catalog, Shelf shelf, CardContext context) =>
        new(new ShelfPager(catalog, new CatalogRequest(shelf, [])), (card, index) => CardModel.From(card, context, index));

    [Fact]
    public async Task Overlapping_pages_show_each_drama_once_where_it_first_came_ranked_across_pages()
    {
        // A step back of 4 makes each later page start with the last 4 dramas of the page before,
        // and the feed has to drop those repeats.
        var feed = Feed(new ShiftingCatalog(back: 4), Shelf.Trending, CardContext.Ranking);

        await feed.EnsureLoadedAsync();
        await feed.LoadMoreAsync();
        await feed.LoadMoreAsync();

        Assert.True(feed.AtEnd);
        Assert.Equal(SampleDramas.All.OrderBy(d => d.Rank).Select(d => d.Id), feed.Cards.Select(c => c.Id));
        // Ranks must run from 1 to the number of demo dramas with no gaps, so a repeated drama
        // neither took a second rank nor left a hole.
        Assert.Equal(Enumerable.Range(1, SampleDramas.All.Count), feed.Cards.Select(c => c.Rank ?? 0));
    }

    [Fact]
    public async Task A_cursor_that_does_not_move_ends_the_list()
    {
        // Stepping back a whole page hands back a cursor that has not moved, so the feed must
        // stop: the third LoadMoreAsync asks nothing, and the repeated page adds no cards.
        var catalog = new ShiftingCatalog(back: FakeCatalog.PageSize);
        var feed = Feed(catalog, Shelf.All, CardContext.Browse);

        await feed.EnsureLoadedAsync();
        await feed.LoadMoreAsync();
        await feed.LoadMoreAsync();

        Assert.True(feed.AtEnd);
        Assert.Equal(FakeCatalog.PageSize, feed.Cards.Count);
        Assert.Equal(2, catalog.PagesAsked);
    }

    [Fact]
    public async Task A_cover_two_cards_share_still_comes_when_the_first_stops_waiting_for_it()
    {
        var file = Path.GetTempFileName();
        var slot = new TaskCompletionSource<string>();
        // With one parallel slot held by busy.jpeg, both requests for a.jpeg wait behind it.
        var loader = new CoverLoader(new ShiftingCatalog(back: 0) { Covers = url => url.EndsWith("busy.jpeg") ? slot.Task : Task.FromResult(file) }, parallel: 1);
        _ = loader.GetAsync("https://c.example/busy.jpeg");   // holds the one slot
        using var scrolledAway = new CancellationTokenSource();
        _ = loader.GetAsync("https://c.example/a.jpeg", scrolledAway.Token);
        var second = loader.GetAsync("https://c.example/a.jpeg");

        // Cancelling the first waiter before the slot frees must not cancel the load the second
        // caller still awaits.
        scrolledAway.Cancel();
        slot.SetResult(file);

        Assert.Equal(file, await second);
        File.Delete(file);
    }

    /// <summary>The demo catalogue, its next cursor stepped <paramref name="back"/> dramas, as a shelf that moves while read.</summary>
    private sealed class ShiftingCatalog(int back) : ICatalogService
    {
        private readonly ICatalogService _inner = new FakeCatalog(TimeSpan.Zero);

        public int PagesAsked { get; private set; }
        public Func<string, Task<string>>? Covers { get; init; }

        public async Task<CatalogPage> GetPageAsync(CatalogRequest request, string? cursor, CancellationToken cancellationToken = default)
        {
            PagesAsked++;
            var page = await _inner.GetPageAsync(request, cursor, cancellationToken);
            // Only a page with a next cursor is shifted; for example, "20" with back 4 becomes
            // "16". A last page keeps its null cursor.
            return page.NextCursor is { } next ? page with { NextCursor = (int.Parse(next) - back).ToString() } : page;
        }

        public Task<IReadOnlyList<FilterGroup>> GetFiltersAsync(CancellationToken cancellationToken = default) => _inner.GetFiltersAsync(cancellationToken);
        public Task<IReadOnlyList<DramaCard>> SearchAsync(string query, CancellationToken cancellationToken = default) => _inner.SearchAsync(query, cancellationToken);
        public Task<LinkResults> FindLinksAsync(string text, CancellationToken cancellationToken = default) => _inner.FindLinksAsync(text, cancellationToken);
        /// <summary>
        /// When Covers is set it answers every cover URL, and the demo catalogue is not asked.
        /// </summary>
        public Task<string> CoverAsync(string url, CancellationToken cancellationToken = default) => Covers?.Invoke(url) ?? _inner.CoverAsync(url, cancellationToken);
    }
}
