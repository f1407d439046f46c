namespace DaltaNex.Presentation.Settings;

/// <summary>
/// The panel's download preferences, readable and writable over CEF's own channel.
/// Setting has to go through the box backend because the preference lives on disk
/// rather than in this App's state.
/// </summary>
public interface IDownloadOptions
{
    /// <summary>
    /// This is a snapshot. Update should build the new value from the one passed to it, not from a
    /// copy of Current read earlier.
    /// </summary>
    DownloadOptions Current { get; }

    /// <summary>
    /// Reads the current preferences, applies the change, and tells the box, so a second
    /// open earlier sender's value cannot tread on the one that just arrived.
    /// </summary>
    void Update(Func<DownloadOptions, DownloadOptions> change);

    /// <summary>
    /// Raised after a change, including one made elsewhere, so a settings screen can read Current
    /// again.
    /// </summary>
    event EventHandler? Changed;
}
