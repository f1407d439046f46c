namespace DaltaNex.Presentation.Licensing;

/// <summary>Where the list of plans on offer is.</summary>
public enum PlansStep
{
    /// <summary>
    /// Failed and Loaded are both end states of a load attempt.
    /// </summary>
    NotLoaded,
    Loading,
    Failed,
    Loaded,
}
