namespace DaltaNex.Presentation.Downloads;

/// <summary>Where a queue item is.</summary>
public enum DownloadState
{
    /// <summary>
    /// Held is a separate state from Paused.
    /// </summary>
    Waiting,
    Downloading,
    Merging,
    Converting,
    Paused,
    Held,
    Done,
    Failed,
}
