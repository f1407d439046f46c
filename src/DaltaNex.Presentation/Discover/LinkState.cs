namespace DaltaNex.Presentation.Discover;

/// <summary>Where a pasted link's lookup is.</summary>
public enum LinkState
{
    /// <summary>
    /// Where a pasted link's lookup is. Error is separate from Idle.
    /// </summary>
    Idle,
    Finding,
    Done,
    Error,
}
