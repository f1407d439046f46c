namespace DaltaNex.Models;

/// <summary>One drama folder in the save folder, as the library scan sees it.</summary>
public sealed class LibrarySeries
{
    public string DramaId { get; init; } = "";
    public string Name { get; init; } = "";
    public string FolderPath { get; init; } = "";
    public int DownloadedCount { get; init; }
    public int TotalEpisodes { get; init; }
    public long TotalBytes { get; init; }
    public long NumWatched { get; init; }
    public long CreateTime { get; init; }
    public string? CoverPath { get; init; }
    public string? PlayPath { get; init; }
    public bool HasMerged { get; init; }
}

/// <summary>One numbered episode file in a drama folder.</summary>
public sealed record LibraryEpisodeFile
{
    public int Number { get; init; }
    public string Path { get; init; } = "";
    public long Bytes { get; init; }
    public bool Healthy { get; init; }
}

/// <summary>The drama facts kept in a folder's <c>_daltanex.json</c>.</summary>
public sealed class SeriesMeta
{
    public string? DramaId { get; set; }
    public string? Name { get; set; }
    public int NumVideos { get; set; }
    public long NumWatched { get; set; }
    public string? Language { get; set; }
    public long CreateTime { get; set; }
}
