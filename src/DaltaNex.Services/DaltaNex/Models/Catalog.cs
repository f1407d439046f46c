namespace DaltaNex.Models;

/// <summary>One episode of a <see cref="Drama"/>.</summary>
public sealed record Episode(string Id, int Number, string Desc);

/// <summary>A drama's complete roster, as the resolver reads it.</summary>
public sealed class Drama
{
    public string DramaId { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyList<Episode> Episodes { get; init; } = [];
    public string? CoverUrl { get; init; }
    public int NumVideos { get; init; }
    public long NumWatched { get; init; }
    public string Language { get; init; } = "";
    public long CreateTime { get; init; }
    public string Description { get; init; } = "";
    public bool IsLimitedFree { get; init; }
}

/// <summary>A single (non-drama) TikTok video found by a link or a profile scan.</summary>
public sealed record TikTokVideo(string Id, string Author, string AuthorName, string Description,
    string CoverUrl, int DurationSeconds, long Plays, long CreateTime);

/// <summary>The creator a profile scan found.</summary>
public sealed record TikTokCreator(string Id, string Handle, string Name, string AvatarUrl);

/// <summary>One drama entry of TikTok's catalogue API.</summary>
public sealed class CartDrama
{
    public string DramaId { get; init; } = "";
    public string Name { get; init; } = "";
    public int NumVideos { get; init; }
    public long NumWatched { get; init; }
    public string Description { get; init; } = "";
    public bool IsLimitedFree { get; init; }
    public bool LabelNew { get; init; }
    public bool LabelHot { get; init; }
    public IReadOnlyList<string> ThemeTagIds { get; init; } = [];
    public string FirstThemeKey { get; init; } = "";
    public long CreateTime { get; init; }
    public string? CoverUrl { get; init; }
    public string? ThumbUrl { get; init; }
    public string AuthorUid { get; set; } = "";
    public string AuthorHandle { get; init; } = "";
    public string FirstEpisodeId { get; init; } = "";
    public string Language { get; init; } = "";

    /// <summary>The picture for the grid: the thumbnail, else the full cover, else "".</summary>
    public string GridCoverUrl => ThumbUrl ?? CoverUrl ?? "";
}
