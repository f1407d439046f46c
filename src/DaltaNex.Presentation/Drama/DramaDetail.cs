namespace DaltaNex.Presentation.Drama;

/// The payload behind the detail screen's hero.
///
/// What this adds to a list item is the part a viewer actually acts on: how many episodes
/// there are, who made it, whether browsing it costs anything, and the synopsis. There are
/// no seasons. A drama is the thing you have, and its size is a count of episodes.
public sealed record DramaDetail
{
    /// <summary>
    /// Id and Title are required, so this constructor still only compiles into an object
    /// initializer that sets both.
    /// </summary>
    public DramaDetail() { }

    public required string Id { get; init; }
    public required string Title { get; init; }
    public string CoverUrl { get; init; } = "";
    /// <summary>
    /// Null when there is no hue to tint with.
    /// </summary>
    public int? Hue { get; init; }

    /// How many episodes the drama has.
    public int Episodes { get; init; }

    /// How many times the drama has been viewed.
    public long Views { get; init; }

    public string Language { get; init; } = "";
    public string Creator { get; init; } = "";
    public string Synopsis { get; init; } = "";

    /// Whether browsing it is free at the moment.
    public bool IsLimitedFree { get; init; }

    /// The quality labels this drama comes in. Empty until they are known.
    public IReadOnlyList<string> Qualities { get; init; } = [];

    /// The subtitle languages on offer. Empty until they are known.
    public IReadOnlyList<string> SubtitleLanguages { get; init; } = [];
}

/// What the detail screen shows under the metadata row and the player can switch between.
///
/// Listed rather than enumerated: the quality rungs and the subtitle tracks are whatever
/// the server offers for the drama.
public sealed record DramaFormats(
    IReadOnlyList<string> Qualities,
    IReadOnlyList<string> SubtitleLanguages)
{
    /// <summary>
    /// Both lists start empty, the same state a detail's qualities and subtitle languages are in
    /// before they are known, so one shared instance can stand for a drama whose formats haven't
    /// arrived.
    /// </summary>
    public static DramaFormats Unknown { get; } = new([], []);
}

public interface IDramaDetails
{
    /// <summary>
    /// Formats are fetched apart from the detail, which is why the detail's own lists can sit empty
    /// while the screen is already showing.
    /// </summary>
    Task<DramaDetail> DetailAsync(string id, CancellationToken cancellationToken = default);
    Task<DramaFormats> FormatsAsync(string id, CancellationToken cancellationToken = default);

    /// Lets an implementation warm up a drama's details ahead of time. Does nothing by default.
    void Prefetch(string id) { }
}
