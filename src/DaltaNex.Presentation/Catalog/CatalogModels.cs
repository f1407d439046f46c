using System.Globalization;

namespace DaltaNex.Presentation.Catalog;

/// <summary>One filter group as the server defines it.</summary>
public sealed record FilterGroup(string Id, string Name, string AnyLabel, IReadOnlyList<FilterChoice> Choices);

/// <summary>One video as a grid shows it.</summary>
public sealed record VideoCard(
    string Id,
    string Author,
    string AuthorName,
    string Description,
    string CoverUrl,
    int DurationSeconds)
{
    /// <summary>The video's id.</summary>
    public string Id { get; init; } = Id;

    /// <summary>Who posted it - an account's unique id.</summary>
    public string Author { get; init; } = Author;
    /// <summary>
    /// Shown beside the author; Author stays the unique id used to name the account.
    /// </summary>
    public string AuthorName { get; init; } = AuthorName;

    /// <summary>The caption, hashtags and all.</summary>
    public string Description { get; init; } = Description;
    /// <summary>
    /// Passed to CoverAsync to load the image rather than shown directly.
    /// </summary>
    public string CoverUrl { get; init; } = CoverUrl;

    /// <summary>How long the video runs, or 0 when unknown.</summary>
    public int DurationSeconds { get; init; } = DurationSeconds;

    /// <summary>How many times it has played.</summary>
    public long Plays { get; init; }

    /// <summary>When it was posted.</summary>
    public long CreateTime { get; init; }

    /// <summary>
    /// The caption's words with the hashtags cut out, or "@author's video" when
    /// nothing else is left.
    /// </summary>
    public string Title
    {
        // Computed on every read, not stored, so it always follows the current Description after a
        // with-copy.
        get
        {
            // Splitting on null separators breaks on any whitespace, so tabs and newlines in a
            // caption collapse to single spaces. A caption of "Part 2 #drama #fyp" gives "Part 2".
            var title = string.Join(' ', Description.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Where(word => !word.StartsWith('#')));
            // A caption made only of hashtags, or empty, falls back here, so Title is never empty.
            return title.Length > 0 ? title : $"@{Author}'s video";
        }
    }

    /// <summary>
    /// How long the video runs, as m:ss, or h:mm:ss from an hour on; empty when
    /// the length is unknown.
    /// </summary>
    public string Length
        => DurationSeconds > 0
            ? (DurationSeconds < 3600
                ? TimeSpan.FromSeconds(DurationSeconds).ToString("m\\:ss", CultureInfo.InvariantCulture)
                : TimeSpan.FromSeconds(DurationSeconds).ToString("h\\:mm\\:ss", CultureInfo.InvariantCulture))
            : "";
}

/// <summary>One account - what a profile-shaped link names.</summary>
public sealed record ProfileCard(
    string Id,
    string Handle,
    string Name,
    string AvatarUrl,
    IReadOnlyList<VideoCard> Videos)
{
    /// <summary>The account's unique id.</summary>
    public string Id { get; init; } = Id;

    /// <summary>The @name.</summary>
    public string Handle { get; init; } = Handle;

    /// <summary>The account's own display name.</summary>
    public string Name { get; init; } = Name;
    /// <summary>
    /// Loaded the same way as a video's cover.
    /// </summary>
    public string AvatarUrl { get; init; } = AvatarUrl;

    /// <summary>A card's title - the handle with its @.</summary>
    public string Title => $"@{Handle}";
}
