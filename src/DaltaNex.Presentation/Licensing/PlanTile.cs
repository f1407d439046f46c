namespace DaltaNex.Presentation.Licensing;

/// <summary>How the plan tile describes the current plan.</summary>
public enum PlanTile
{
    /// <summary>
    /// None and Unknown are separate values.
    /// </summary>
    None,
    Renewing,
    Ending,
    PastDue,
    Lifetime,
    Offline,
    Ended,
    Unknown,
}
