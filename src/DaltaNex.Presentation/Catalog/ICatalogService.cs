namespace DaltaNex.Presentation.Catalog;

/// <summary>
/// Failures reaching the server surface as CatalogException; check NeedsSignIn before showing a
/// plain error.
/// </summary>
public interface ICatalogService
{
    /// <summary>The filter groups the catalog offers.</summary>
    Task<IReadOnlyList<FilterGroup>> GetFiltersAsync(CancellationToken cancellationToken = default);

    /// <summary>One page of the catalog.</summary>
    /// <param name="request">What the catalog page is filtered and sorted by.</param>
    /// <param name="cursor">Where the previous page of this same request stopped.</param>
    /// <param name="cancellationToken"></param>
    Task<CatalogPage> GetPageAsync(CatalogRequest request, string? cursor, CancellationToken cancellationToken = default);

    /// <summary>Dramas matching the query.</summary>
    Task<IReadOnlyList<DramaCard>> SearchAsync(string query, CancellationToken cancellationToken = default);

    /// <summary>
    /// One page of the search <see cref="SearchAsync"/> returns the opening page
    /// of. Unless overridden, only the first page (no cursor) holds results, and
    /// any later page is empty.
    /// </summary>
    async Task<CatalogPage> SearchPageAsync(string query, string? cursor, CancellationToken cancellationToken = default) =>
        cursor is null
            ? new CatalogPage(await SearchAsync(query, cancellationToken), null, false)
            : new CatalogPage([], null, false);

    /// <summary>
    /// The link box: every link pasted into it, read back as what each one
    /// names. What cannot be fetched is counted, not dropped.
    /// </summary>
    Task<LinkResults> FindLinksAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>A cover image for the given URL.</summary>
    Task<string> CoverAsync(string url, CancellationToken cancellationToken = default);
}
