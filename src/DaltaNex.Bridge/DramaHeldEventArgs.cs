namespace DaltaNex.Bridge;

/// <summary>A drama whose download the licence check held: which one, and what the check said.</summary>
public sealed class DramaHeldEventArgs(string dramaId, string title, string reason, int freeLimit) : EventArgs
{
    public string DramaId { get; } = dramaId;

    public string Title { get; } = title;

    /// <summary>The check's reason, such as <c>offline</c> or <c>limit</c>.</summary>
    public string Reason { get; } = reason;

    /// <summary>How many new dramas a day the free plan allows.</summary>
    public int FreeLimit { get; } = freeLimit;
}
