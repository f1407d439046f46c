using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaNex.Presentation.Settings;

/// <summary>Theme choice persisted in the desktop settings.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ThemeMode>))]
public enum ThemeMode
{
    /// <summary>Follow the operating system theme.</summary>
    System,

    /// <summary>Always use the light theme.</summary>
    Light,

    /// <summary>Always use the dark theme.</summary>
    Dark,
}

/// <summary>Persisted main-window placement. Null until a placement has been saved.</summary>
public sealed record WindowPlacement(int Left, int Top, int Right, int Bottom, bool Maximized)
{
    /// <summary>Bounds <c>width = right − left</c>; not written to the settings file.</summary>
    [JsonIgnore]
    public int Width => Right - Left;

    /// <summary>Bounds <c>height = bottom − top</c>; not written to the settings file.</summary>
    [JsonIgnore]
    public int Height => Bottom - Top;
}

/// <summary>
/// Desktop preferences persisted as JSON: last shown page, window placement, filters, theme, update checks, download
/// options and player preferences. Every property has a default used when a value is absent.
/// </summary>
public sealed record AppSettings
{
    /// <summary>Schema version of the settings file.</summary>
    public int Version { get; init; } = CurrentVersion;

    /// <summary>Theme choice; <see cref="ThemeMode.System"/> follows the operating system.</summary>
    public ThemeMode Theme { get; init; } = ThemeMode.System;

    /// <summary>Route of the last shown page (for example <c>/search</c>), replayed on next launch.</summary>
    public string LastPage { get; init; } = "browse";

    /// <summary>Main-window bounds; <see langword="null"/> when none have been saved yet.</summary>
    public WindowPlacement? Window { get; init; }

    /// <summary>
    /// Last-used filter values restored into the matching page when it opens. Keys are camelCase field names
    /// (<c>query</c>, <c>country</c>, …).
    /// </summary>
    public IReadOnlyDictionary<string, string> Filters { get; init; } = new Dictionary<string, string>();

    /// <summary>Check for an update automatically.</summary>
    public bool CheckUpdatesAutomatically { get; init; } = true;

    /// <summary>When an automatic update check last ran, whether or not it found anything.</summary>
    public DateTimeOffset? LastUpdateCheck { get; init; }

    /// <summary>Player preference: soft subtitles on.</summary>
    public bool Subtitles { get; init; } = true;

    /// <summary>Download page — merge fan-out into one MP4 after download.</summary>
    public bool MergeAfterDownload { get; init; }

    /// <summary>Download page — delete fan-out after a successful merge.</summary>
    public bool DeleteAfterMerge { get; init; }

    /// <summary>Download page — stream-copy to H.264/AAC instead of re-encoding.</summary>
    public bool H264Copy { get; init; }

    /// <summary>Download page — re-download every file even when present with matching size.</summary>
    public bool Overwrite { get; init; } = false;

    /// <summary>Player preference — volume.</summary>
    public int PlayerVolume { get; init; } = 100;

    /// <summary>Player preference — muted.</summary>
    public bool PlayerMuted { get; init; } = false;

    /// <summary>Player preference — playback rate.</summary>
    public double PlayerRate { get; init; } = 1.0;

    /// <summary>Player preference — last soft-subtitle language the user picked, for example <c>eng</c>.</summary>
    public string PlayerSubtitles { get; init; } = string.Empty;

    /// <summary>Player preference — free drama IDs.</summary>
    public IReadOnlyList<string> PlayerFreeDramas { get; init; } = [];

    /// <summary>The settings schema version this build writes, taken from the assembly's major version.</summary>
    public static int CurrentVersion { get; } = typeof(AppSettings).Assembly.GetName().Version!.Major;
}

/// <summary>
/// Source-generated JSON metadata for <see cref="AppSettings"/>, supplying property order and converter metadata at
/// build time instead of runtime reflection.
/// </summary>
[JsonSerializable(typeof(AppSettings))]
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    WriteIndented = true,
    UseStringEnumConverter = true)]
internal sealed partial class AppSettingsJsonContext : JsonSerializerContext;
