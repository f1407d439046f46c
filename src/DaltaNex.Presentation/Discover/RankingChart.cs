namespace DaltaNex.Presentation.Discover;

/// <summary>The charts the ranking view can show.</summary>
public enum RankingChart
{
    /// <summary>
    /// The charts the ranking view can switch between.
    /// </summary>
    Trending,
    NewReleases,
}
