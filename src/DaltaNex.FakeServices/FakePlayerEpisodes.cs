using DaltaNex.Presentation.Player;

namespace DaltaNex.FakeServices;

/// <summary>
/// The sample's answer to an episode fetch. It reports four simulated 125 ms progress steps, then
/// returns a caller-supplied video file or the one named by TSD_SAMPLE_VIDEO. Without either, the
/// fetch fails with a message that says how to get one. No network, nothing written, cancellable.
///
/// <para><see cref="Fetched"/> records "drama:episode" for every call.</para>
/// </summary>
public sealed class FakePlayerEpisodes : IPlayerEpisodes
{
    private readonly string? _video;

    /// <param name="video">Overrides <see cref="SampleVideo"/>.</param>
    public FakePlayerEpisodes(string? video = null)
    {
        _video = video;
    }

    /// <summary>TSD_SAMPLE_VIDEO, if it names an existing file. Otherwise null.</summary>
    public static string? SampleVideo
    {
        get
        {
            string? env = Environment.GetEnvironmentVariable("TSD_SAMPLE_VIDEO");
            // The variable is read again and the file is checked again on every access, so a
            // change takes effect without a restart.
            return env is { Length: > 0 } && File.Exists(env) ? env : null;
        }
    }

    public List<string> Fetched { get; } = [];

    public async Task<string> FetchAsync(string dramaId, int episode, IProgress<double> progress, CancellationToken cancellationToken)
    {
        // The call is recorded before any delay, so cancelled and failing fetches appear in
        // Fetched too.
        Fetched.Add(dramaId + ":" + episode);
        for (int step = 1; step <= 4; step++)
        {
            // Cancellation throws between steps. Otherwise progress reaches 0.25, 0.5, 0.75 and
            // then 1.0, about 500 ms in all.
            await Task.Delay(125, cancellationToken);
            progress?.Report(step / 4.0);
        }
        // A constructor video wins over TSD_SAMPLE_VIDEO. The missing-video failure comes only
        // after the full simulated progress.
        return _video ?? SampleVideo ?? throw new PlaybackException("The sample has no video. Set TSD_SAMPLE_VIDEO to a video file to try the player.");
    }

    public void Delete(string path) { }
}
