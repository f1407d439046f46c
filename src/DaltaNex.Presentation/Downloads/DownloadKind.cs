namespace DaltaNex.Presentation.Downloads;

/// <summary>What a queue item downloads.</summary>
public enum DownloadKind
{
    /// <summary>
    /// What a queue item downloads. Profile items add the profile's videos.
    /// </summary>
    Drama,
    Video,
    Profile,
}
