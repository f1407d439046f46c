namespace DaltaNex.Presentation.Catalog;

/// <summary>The shelves the discover page has.</summary>
/// <remarks>
/// All is the box's /shelves/all ranking, Latest and NewReleases the panel's own
/// timestamps, Trending the /rank/recommend/shows chart. The first three are the shelf's
/// response shape; Trending is tiktokvm's chart shape.
/// </remarks>
public enum Shelf
{
    /// <summary>
    /// All, Latest and NewReleases share the shelf response shape. Trending uses the chart shape.
    /// </summary>
    All,
    Latest,
    Trending,
    NewReleases,
}
