namespace DaltaNex.Presentation.Discover;

/// <summary>Where the discover feed is.</summary>
public enum FeedState
{
    /// <summary>
    /// Where the feed is. Empty is a successful load with nothing in it, not an error.
    /// </summary>
    Idle,
    Loading,
    Ready,
    Empty,
    Error,
}
