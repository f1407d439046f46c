using DaltaNex.Presentation.Catalog;

namespace DaltaNex.Presentation.Downloads;

/// <summary>
/// The seam between the screens and the engine.
///
/// It turns drama into the requests the engine runs. Turning a request into episodes to
/// save, a transport ID to read each one, and a file name to save it under, is the part
/// that needs TikTok, so it lives in the host's queue, not here. This seam is the part
/// that is real right now: the queue, its states and what the user asked to happen.
/// </summary>
public interface IDownloadQueue
{
    /// <summary>True when something a screen shows just changed.</summary>
    event EventHandler? Changed;

    /// <summary>The queue, in the order it will run. Never includes clips.</summary>
    IReadOnlyList<DownloadItem> Items { get; }

    /// <summary>Adds dramas, skipping any that are already running or queued.</summary>
    Task<QueueAddResult> AddAsync(IReadOnlyList<DownloadRequest> requests,
        CancellationToken cancellationToken = default);

    /// <summary>Adds the chosen clips, one item per clip. Never clears the others.</summary>
    Task<QueueAddResult> AddVideosAsync(IReadOnlyList<VideoCard> videos,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a creator's profile: the person first, and then every video that person made.
    /// Never clears the others.
    /// </summary>
    Task<QueueAddResult> AddProfileAsync(ProfileCard profile,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Items are addressed by drama id, so the ids in the queue must be unique. AddAsync skips any
    /// drama already running or queued.
    /// </summary>
    void Pause(string dramaId);
    void Resume(string dramaId);

    /// <summary>Cancels and removes. Deleting a library file is a separate act and sits in the library seam.</summary>
    void Cancel(string dramaId);

    /// <summary>
    /// Remove is listed separately from Cancel. Cancel's own comment says it also removes, so the
    /// two are not interchangeable.
    /// </summary>
    void Remove(string dramaId);

    /// <summary>Puts a failed drama back in line. Its episodes already on disk are not downloaded again.</summary>
    void Retry(string dramaId);

    /// <summary>Takes done and failed items out of the list, so it comes back to what is actually in progress.</summary>
    void ClearFinished();

    /// <summary>Cancels everything and ends the queue. Used when the panel settings change under it.</summary>
    void StopAll();
}
