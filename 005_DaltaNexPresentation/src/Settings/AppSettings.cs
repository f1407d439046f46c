namespace DaltaNex.Presentation.Settings;

/// <summary>
/// Persisted desktop preferences.
/// </summary>
public sealed record AppSettings
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// Defaults to CurrentVersion, so a freshly constructed instance is always stamped with the
    /// schema this code writes; a loaded file may carry an older number.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;

    public ThemeMode Theme { get; init; }

    public string LastPage { get; init; } = "browse";

    public WindowPlacement Window { get; init; }

    /// <summary>
    /// Starts as an empty dictionary, not null, so readers can enumerate filters without a null
    /// check.
    /// </summary>
    public IReadOnlyDictionary<string, string> Filters { get; init; } =
        new Dictionary<string, string>();

    public bool CheckUpdatesAutomatically { get; init; } = true;

    public DateTimeOffset? LastUpdateCheck { get; init; }

    public bool Subtitles { get; init; } = true;

    public bool MergeAfterDownload { get; init; }

    public bool DeleteAfterMerge { get; init; }

    public bool H264Copy { get; init; }

    public bool Overwrite { get; init; }

    public int PlayerVolume { get; init; } = 100;

    public bool PlayerMuted { get; init; }

    public double PlayerRate { get; init; } = 1;

    public string PlayerSubtitles { get; init; } = string.Empty;

    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public IReadOnlyList<string> PlayerFreeDramas { get; init; } = Array.Empty<string>();
}
