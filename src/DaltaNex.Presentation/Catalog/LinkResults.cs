namespace DaltaNex.Presentation.Catalog;

/// <summary>A show a link produced, and where it came from.</summary>
public sealed record FoundDrama(DramaCard Card, LinkSource Source);

/// <summary>What a link produced.</summary>
/// <remarks>
/// The shows, videos and profiles found among the pasted links, with counts of
/// the links that failed, that were not TikTok links, and that were duplicates.
/// </remarks>
public sealed record LinkResults(
    IReadOnlyList<FoundDrama> Found,
    int Failed,
    int NotTikTok,
    string? NotTikTokHost,
    int Duplicates)
{
    /// <summary>
    /// Never null when not set: a result built without videos gets an empty list, so callers can
    /// enumerate it without a check.
    /// </summary>
    public IReadOnlyList<VideoCard> Videos { get; init; } = Array.Empty<VideoCard>();

    /// <summary>
    /// Defaults to empty for the same reason as Videos; only profile-shaped links fill it.
    /// </summary>
    public IReadOnlyList<ProfileCard> Profiles { get; init; } = Array.Empty<ProfileCard>();

    /// <summary>Nothing fetched, so nothing failed.</summary>
    public static LinkResults None { get; } = new(Array.Empty<FoundDrama>(), 0, 0, null, 0);
}
