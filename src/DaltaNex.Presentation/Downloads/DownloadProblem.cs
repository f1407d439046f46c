namespace DaltaNex.Presentation.Downloads;

/// <summary>Why a queue item stopped, when it did.</summary>
public enum DownloadProblem
{
    /// <summary>
    /// Why an item stopped. None means it has not stopped.
    /// </summary>
    None,
    SignInExpired,
    EpisodeList,
    Other,
}
