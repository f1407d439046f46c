namespace DaltaNex.Presentation.Discover;

/// <summary>Where a drama card is shown.</summary>
public enum CardContext
{
    /// <summary>
    /// Which surface a card is drawn on.
    /// </summary>
    Browse,
    Ranking,
    Latest,
    Links,
    New,
}
