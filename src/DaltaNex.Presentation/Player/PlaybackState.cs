using System.Threading.Tasks;

namespace DaltaNex.Presentation.Player;

/// <summary>
/// One playback attempt: which drama and episode the player is asked to show, plus the values it
/// already knows and keeps rather than asking the server again.
/// </summary>
/// <param name="DramaId">Server id of the drama.</param>
/// <param name="Title">Drama title, used while the real one is still loading.</param>
/// <param name="CoverUrl">Cover thumbnail; empty when there is none.</param>
/// <param name="EpisodeCount">Episodes the catalogue knows.</param>
/// <param name="Episode">Episode to play first.</param>
public sealed record PlayRequest(string DramaId, string Title, string CoverUrl, int EpisodeCount, int Episode)
{
    /// <summary>
    /// Null when there is no placeholder hue to use; set only when the cover could not be shown, so
    /// a present cover leaves it unset.
    /// </summary>
    public int? Hue { get; init; } // hue of the cover placeholder, when the cover failed

    // What is already on this device: episode number → file, a whole file per episode.
    public IReadOnlyDictionary<int, string>? LocalFiles { get; init; }

    // One episode reported a stream but never delivered its bytes.
    public bool StreamMissing { get; init; }

    // A non-default play mode: watch the episodes on this device as one continuous film, not episode by episode.
    public bool Merged { get; init; }
}

/// <summary>
/// One episode the player can play: <see cref="Path"/> is the file to open now.
///
/// <see cref="Path"/> alone constructs the completed-already episode: open that file, no waiting.
/// </summary>
public sealed record PlayerEpisode(string Path)
{
    /// <summary>
    /// Opens a file that is still being written for reading, while <see cref="Whole"/> has not finished.
    /// </summary>
    public Func<Stream>? OpenGrowing { get; init; }

    /// <summary>
    /// The rest of the episode when it opens while still filling; already complete for a finished file.
    /// </summary>
    public Task Whole { get; init; } = Task.CompletedTask;

    /// <summary>Subtitle tracks; null while they are still being prepared.</summary>
    public Task<IReadOnlyList<PlayerSubtitle>>? Subtitles { get; init; }
}

/// <summary>The episode after the one now playing, for the player to fetch while this one watches.</summary>
public sealed record NextEpisode(int Number, string Path);
