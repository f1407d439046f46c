namespace DaltaNex.Presentation.Updates;

/// <summary>Where the in-app update checker is.</summary>
public enum UpdateState
{
    /// <summary>No checking at all.</summary>
    Off,

    /// <summary>The app is not installed, so it cannot update itself.</summary>
    NotInstalled,

    /// <summary>Nothing is running and nothing is pending.</summary>
    Idle,

    /// <summary>A check is running right now.</summary>
    Checking,

    /// <summary>The newest check found nothing to do.</summary>
    UpToDate,

    /// <summary>The check or the update failed.</summary>
    Failed,

    /// <summary>A check found a new version.</summary>
    Found,

    /// <summary>An update is downloading right now.</summary>
    Downloading,

    /// <summary>A new version is ready and the only thing left is the restart.</summary>
    Ready,

    /// <summary>A new version is ready; the restart waits for downloads to finish.</summary>
    ReadyWaitingForDownloads,

    /// <summary>Applying the update and reopening.</summary>
    Restarting
}
