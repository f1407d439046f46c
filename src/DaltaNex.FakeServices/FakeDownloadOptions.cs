using DaltaNex.Presentation.Settings;

namespace DaltaNex.FakeServices;

/// <summary>
/// The download options for a demo run — they live in memory and die with the app, starting from the
/// demo's <see cref="SampleLibraryData.SaveFolder"/>.
/// </summary>
public sealed class FakeDownloadOptions : IDownloadOptions
{
    /// <summary>
    /// Normalized here so even the starting options pass the same rules as every update.
    /// </summary>
    private DownloadOptions _current = new DownloadOptions { SaveFolder = SampleLibraryData.SaveFolder }.Normalized();

    public DownloadOptions Current => _current;

    public event EventHandler? Changed;

    public void Update(Func<DownloadOptions, DownloadOptions> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        var next = change(_current).Normalized();
        // Record equality after normalizing means an update that changes nothing raises no Changed
        // event.
        if (next == _current)
            return;
        _current = next;
        // Changed is raised after the new options are stored, so handlers reading Current see
        // them.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
