using System.IO;
using System.Collections.Concurrent;
using DaltaNex.Models;
using DaltaNex.Presentation.Player;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>
/// The real player's episodes, fetched through the same download engine and
/// episode lists the drama page uses.
/// </summary>
public sealed class EnginePlayerEpisodes : IPlayerEpisodes {
    /// <summary>
    /// How long the player waits before asking for the episode after the one it
    /// is on.
    /// </summary>
    internal static TimeSpan ReadAheadAfter { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Keyed by the final file path, case-insensitively, so a second start of the same episode
    /// finds the first fetch. An entry leaves only through a later start or Delete.
    /// </summary>
    private readonly ConcurrentDictionary<string, PlayerFetch> _fetches = new(StringComparer.OrdinalIgnoreCase);

    private EpisodeLists lists;
    private DownloadEngine engine;
    private DownloadTools tools;
    private readonly Action<string>? log;

    public EnginePlayerEpisodes(EpisodeLists lists, DownloadEngine engine,
        DownloadTools tools, Action<string>? log = null) {
        this.lists = lists;
        this.engine = engine;
        this.tools = tools;
        this.log = log;
    }

    public async Task<string> FetchAsync(string dramaId, int episode,
        IProgress<double> progress, CancellationToken cancellationToken) {
        string id = await EpisodeIdAsync(dramaId, episode, cancellationToken);
        try {
            string path = await engine.FetchEpisodeAsync(
                id, episode, progress, cancellationToken);
            log?.Invoke($"Player: episode {episode} of {dramaId} is ready.");
            return path;
        } catch (InvalidOperationException ex) {
            throw Problem(dramaId, episode, ex);
        }
    }

    /// <summary>
    /// The episode to play — begun coming now, finished coming in the background — its subtitles if
    /// TikTok offered any, and the next episode looked up before the viewer has asked for
    /// it. Every step failure comes out as the one that means the player's
    /// contract: DaltaNex.Presentation.Player.PlaybackException. Subtitles are
    /// the exception — losing one is worth a log line, not the episode.
    /// </summary>
    public async Task<PlayerEpisode> StartAsync(string dramaId, int episode,
        IProgress<double> progress, CancellationToken cancellationToken) {
        string episodeId = await EpisodeIdAsync(dramaId, episode, cancellationToken);
        PlayerFetch fetch;
        try {
            fetch = await engine.StartEpisodeAsync(
                episodeId, episode, progress, cancellationToken);
        } catch (InvalidOperationException ex) {
            throw Problem(dramaId, episode, ex);
        }
        // Not awaited: the read-ahead swallows its own failures, and the caller's token still
        // stops it.
        _ = ReadAheadAsync(dramaId, episode, cancellationToken);

        Task<IReadOnlyList<PlayerSubtitle>> subtitles =
            SubtitlesAsync(episodeId, fetch.FinalPath, episode, cancellationToken);
        // A finished file needs no growing reader and no tracked fetch.
        if (!fetch.IsEarly) {
            log?.Invoke($"Player: episode {episode} of {dramaId} is ready.");
            return new PlayerEpisode(fetch.FinalPath) { Subtitles = subtitles };
        }
        log?.Invoke($"Player: episode {episode} of {dramaId} can play while it comes.");
        // A fetch already held for this path is disposed before the new one takes its place, so a
        // restarted episode never leaves the old one open.
        if (_fetches.TryRemove(fetch.FinalPath, out PlayerFetch? previous)) previous.Dispose();
        _fetches[fetch.FinalPath] = fetch;
        return new PlayerEpisode(fetch.FinalPath) {
            OpenGrowing = fetch.OpenRead,
            Whole = WholeAsync(fetch, dramaId, episode),
            Subtitles = subtitles };
    }

    /// <summary>The episode's subtitles. A failure is worth a log line, not the episode.</summary>
    private async Task<IReadOnlyList<PlayerSubtitle>> SubtitlesAsync(string episodeId,
        string video, int episode, CancellationToken cancellationToken) {
        try {
            IReadOnlyList<(string Lang, string Path)> raw =
                await engine.FetchPlayerSubtitlesAsync(episodeId, video, cancellationToken);
            // Logged only when there are subtitles. An empty list is a normal answer.
            if (raw.Count > 0)
                log?.Invoke($"Player: episode {episode} has subtitles in {string.Join(", ", raw.Select(w => w.Lang))}.");
            return raw.Select(w => new PlayerSubtitle(w.Lang, w.Path)).ToList();
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            if (!cancellationToken.IsCancellationRequested)
                log?.Invoke($"Player: episode {episode}'s subtitles didn't come ({ex.GetType().Name}): {ex.Message}");
            return Array.Empty<PlayerSubtitle>();
        }
    }

    private async Task ReadAheadAsync(string dramaId, int episode,
        CancellationToken cancellationToken) {
        try {
            // A cancelled delay throws and is swallowed below, so leaving the episode within the
            // wait looks nothing up.
            await Task.Delay(ReadAheadAfter, cancellationToken);
            Drama drama = await lists.GetAsync(dramaId, cancellationToken);
            // Past the last episode, next is null and nothing is read.
            Episode? next = drama.Episodes.FirstOrDefault(e => e.Number == episode + 1);
            // Only the next episode's formats are read ahead here; nothing is downloaded.
            if (next != null) await EpisodeFormats.ReadAsync(next.Id, cancellationToken);
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
        }
    }

    private async Task WholeAsync(PlayerFetch fetch, string dramaId, int episode) {
        try {
            await fetch.Whole;
            log?.Invoke($"Player: episode {episode} of {dramaId} has all come.");
        } catch (InvalidOperationException ex) {
            throw Problem(dramaId, episode, ex);
        }
    }

    public void Delete(string path) {
        // Dispose before deleting, so an open tracked fetch is let go first.
        if (_fetches.TryRemove(path, out PlayerFetch? fetch)) fetch.Dispose();
        Maintenance.DeletePreview(path);
    }

    private async Task<string> EpisodeIdAsync(string dramaId, int episode,
        CancellationToken cancellationToken) {
        // Runs before any lookup, so missing tools fail with the same advice ProblemFor gives for
        // ToolErrorKind.ToolsMissing.
        if (!await tools.EnsureAsync())
            throw new PlaybackException(
                "The download tools (yt-dlp and ffmpeg) couldn't be fetched. " +
                "Check your connection, then try again.");
        Drama drama;
        try { drama = await lists.GetAsync(dramaId, cancellationToken); }
        catch (Exception ex) when (ex is not OperationCanceledException
            and not OutOfMemoryException) {
            throw new PlaybackException(
                $"Couldn't get episode {episode} ready. {ex.Message}".Trim(), ex);
        }
        Episode? found = drama.Episodes.FirstOrDefault(e => e.Number == episode);
        return found?.Id ??
            throw new PlaybackException($"Episode {episode} isn't listed for this drama on TikTok.");
    }

    /// <summary>
    /// Logs what the engine said about an <see cref="InvalidOperationException"/>
    /// and turns it into the viewer's message.
    /// </summary>
    private PlaybackException Problem(string dramaId, int episode, InvalidOperationException ex) {
        log?.Invoke($"Player: episode {episode} of {dramaId} couldn't be fetched: {ex.Message}");
        return new PlaybackException(ProblemFor(episode, ex.Message), ex);
    }

    /// <summary>
    /// The viewer's message for a failed fetch: what went wrong and what to do,
    /// sorted by ToolErrors.KindOf, with the cleaned engine text for anything else.
    /// </summary>
    public static string ProblemFor(int episode, string engineText) {
        // Invariant culture keeps the number free of locale digit grouping, e.g. 1200 rather than
        // "1,200".
        string n = episode.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return ToolErrors.KindOf(engineText) switch {
            ToolErrorKind.ToolsMissing =>
                "The download tools (yt-dlp and ffmpeg) couldn't be fetched. " +
                "Check your connection, then try again.",
            ToolErrorKind.SignIn =>
                $"TikTok wants you to log in again to watch episode {n}. " +
                "Log in from Account, then try again.",
            ToolErrorKind.NotAvailable =>
                $"Episode {n} isn't available on TikTok right now.",
            ToolErrorKind.RateLimited =>
                "TikTok is busy right now. Try again in a few minutes.",
            ToolErrorKind.Network =>
                "Couldn't reach TikTok. Check your connection, then try again.",
            ToolErrorKind.Disk =>
                $"Couldn't save episode {n} for the player. " +
                "Check the free space on your PC, then try again.",
            _ => "Couldn't get episode " + n + " ready." +
                (ToolErrors.Clean(engineText) is { Length: > 0 } text
                    ? $" {text}{(text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?') ? "" : ".")}"
                    : " Try again."),
        };
    }

}
