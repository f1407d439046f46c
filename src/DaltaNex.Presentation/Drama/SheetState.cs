namespace DaltaNex.Presentation.Drama;

/// <summary>Where the open detail sheet is.</summary>
public enum SheetState
{
    /// <summary>Nothing is open.</summary>
    Closed,

    /// <summary>Opened from the card, the episode list still arriving.</summary>
    Loading,

    /// <summary>The list is in, whether from the card or fetched for a search result.</summary>
    Ready,

    /// <summary>The fetch failed, from empty or already on screen.</summary>
    Error,
}
