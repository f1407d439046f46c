namespace DaltaNex.Presentation.Downloads;

/// <summary>One Drama as the downloader sees it.</summary>
public sealed record DownloadItem
{
    public required string DramaId { get; init; }
    public required string Title { get; init; }
    public string? CoverUrl { get; init; }
    public int? Hue { get; init; }

    /// <summary>
    /// Defaults to 1080p when nothing else is set, but an init may still set it to null.
    /// </summary>
    public string? Quality { get; init; } = "1080p";

    public DownloadState State { get; init; }

    /// <summary>Episodes in the Drama</summary>
    public int Episodes { get; init; }

    /// <summary>Episodes fully downloaded</summary>
    public int EpisodesDone { get; init; }

    /// <summary>Episodes that failed</summary>
    public int EpisodesFailed { get; init; }

    /// <summary>
    /// Progress comes with no stated range, so check the writer before assuming zero to one or a
    /// percent.
    /// </summary>
    public double Progress { get; init; }
    public long BytesPerSecond { get; init; }
    public long Bytes { get; init; }

    /// <summary>Minutes left when it is still moving; null when nothing is moving</summary>
    public int? MinutesLeft { get; init; }
    public string? Folder { get; init; }
    public DownloadProblem? Problem { get; init; }

    public string? ProblemText { get; init; }

    public string? HoldReason { get; init; }

    /// <summary>
    /// Defaults to 2, the same shape as FreeLimit on PlanRefusal; a refused item carries its own
    /// value.
    /// </summary>
    public int FreeLimit { get; init; } = 2;

    public bool WaitingForLicence { get; init; }

    public long AddedAt { get; init; }

    public DownloadKind Kind { get; init; }
    /// <summary>
    /// True for every Kind except the enum's default, so a zero or unset Kind never counts as
    /// video.
    /// </summary>
    public bool IsVideo => Kind != default(DownloadKind);
}
