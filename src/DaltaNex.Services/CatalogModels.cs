/*
 * Immutable records carry a catalog request, one page of dramas with its next cursor and
 * more-flag, and a titled group of filter options.
 */
using DaltaNex.Models;

namespace DaltaNex.Services;

public sealed record CatalogQuery(
    CatalogShelf Shelf,
    string StoreRegion,
    IReadOnlyList<string> TagIds,
    int DateType);

public sealed record CatalogPage(
    IReadOnlyList<CartDrama> Dramas,
    string? NextCursor,
    bool HasMore,
    DateTimeOffset? UpdatedAt = null);

public sealed record CatalogFilterGroup(
    string Title,
    bool IsRelease,
    IReadOnlyList<CatalogFilter> Options);
