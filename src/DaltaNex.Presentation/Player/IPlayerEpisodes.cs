namespace DaltaNex.Presentation.Player;

/// <summary>
/// How the player gets one episode kept on disk.
/// </summary>
public interface IPlayerEpisodes
{
    /// <summary>Fetches the episode to a file and returns its path; <paramref name="progress"/> reports
    /// on the fetch.</summary>
    Task<string> FetchAsync(
        string dramaId,
        int episode,
        IProgress<double> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Opens the episode for playback. By default the episode is fetched whole with <see cref="FetchAsync"/>
    /// and then opened with nothing left to wait for.
    /// </summary>
    async Task<PlayerEpisode> StartAsync(
        string dramaId, int episode, IProgress<double> progress, CancellationToken cancellationToken)
    {
        // The fetch is awaited in full before the episode is built, so the returned episode keeps
        // the default completed Whole and no OpenGrowing; implementations that can play while
        // downloading override this.
        return new PlayerEpisode(await FetchAsync(dramaId, episode, progress, cancellationToken));
    }

    /// <summary>
    /// Drops one episode file this plan was given (<see cref="FetchAsync"/>) once it played.
    /// </summary>
    void Delete(string path);
}
