using DaltaNex.Presentation.Catalog;

namespace DaltaNex.Presentation.Downloads;

/// <summary>What the user asked for: the whole Drama, or just these episodes</summary>
public sealed record DownloadRequest(DramaCard Drama, IReadOnlyList<int>? Episodes = null, string? Quality = null, string? Subtitles = null);

/// <summary>What came back from asking</summary>
public sealed record QueueAddResult(IReadOnlyList<string> Added, IReadOnlyList<string> AlreadyQueued)
{
    /// <summary>Turned away by the plan, one per Drama</summary>
    public IReadOnlyList<PlanRefusal> Refused { get; init; } = [];

    /// <summary>Used up, against how many. Null where nobody counts — a paid plan</summary>
    public FreeCount? Free { get; init; }

    /// <summary>
    /// Dramas the plan lets through again after an earlier refusal. Empty unless some were, never
    /// null.
    /// </summary>
    public IReadOnlyList<string> FreeAgain { get; init; } = [];

    /// <summary>
    /// Dramas that could not be queued for reasons other than the plan. Defaults to empty rather
    /// than null.
    /// </summary>
    public IReadOnlyList<string> Failed { get; init; } = [];

    /// <summary>Nothing added</summary>
    public static QueueAddResult None { get; } = new([], []);
}

/// <summary>One Drama turned away, and why</summary>
public sealed record PlanRefusal(string DramaId, string Reason, int FreeLimit);
