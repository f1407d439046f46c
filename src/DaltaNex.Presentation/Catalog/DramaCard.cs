namespace DaltaNex.Presentation.Catalog;

/// <summary>One row of the catalog, flattened to what the UI binds to.</summary>
public sealed record DramaCard
{
    /// <summary>
    /// Id and Title are the only required members. SavedLists.Load drops any card where either is
    /// empty.
    /// </summary>
    public required string Id { get; init; }
    public required string Title { get; init; }
    public int Episodes { get; init; }
    public string? CoverUrl { get; init; }
    public long Views { get; init; }
    /// <summary>
    /// Language, Creator, Description and Genre aren't required, so they stay null when no
    /// initializer sets them.
    /// </summary>
    public string Language { get; init; }
    public string Creator { get; init; }
    public bool IsLimitedFree { get; init; }
    public DateTimeOffset? FirstEpisodeAt { get; init; }
    public string Description { get; init; }

    public int? Hue { get; init; }

    public bool IsNew { get; init; }

    public bool IsHot { get; init; }

    public string Genre { get; init; }
}

/// <summary>Everything a catalog / search query shares, so every page has one call shape.</summary>
public sealed record CatalogRequest(
    Shelf Shelf,
    IReadOnlyList<string> OptionIds)
{
    /// <summary>
    /// The same shelf and the same option set, in any order, give the same key.
    /// </summary>
    public string Key => $"{Shelf}|{string.Join(',', OptionIds.Order(StringComparer.Ordinal))}";
}

/// <summary>One page of results with the cursor the next page needs.</summary>
public sealed record CatalogPage(
    IReadOnlyList<DramaCard> Dramas,
    string? NextCursor,
    bool HasMore)
{
    /// <summary>
    /// Set through an initializer, not the constructor, but still counted in record equality.
    /// </summary>
    public DateTimeOffset? UpdatedAt { get; init; }
}

/// <summary>One selectable value in a <see cref="FilterGroup"/>.</summary>
public sealed record FilterChoice(string Id, string Name);
