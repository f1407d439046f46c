namespace DaltaNex.Presentation.Discover;

/// <summary>The one flag a drama card carries, if any.</summary>
public enum CardFlag
{
    /// <summary>
    /// A card carries at most one flag. None means no flag.
    /// </summary>
    None,
    Downloaded,
    Queued,
    New,
    Hot,
    FreeNow,
}
