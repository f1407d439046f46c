using System;
using DaltaNex.Presentation.Settings;
using DaltaNex.Services;
using AppSettings = DaltaNex.Presentation.Settings.AppSettings;

namespace DaltaNex.Bridge;

/// <summary>
/// The Settings → Downloads page's <see cref="IDownloadOptions"/>, backed by the shared
/// <see cref="Services.AppSettings"/> file, the <see cref="AppSettingsStore"/> baseline, and the
/// <see cref="DownloadEngine"/> tunables (<c>OutputRoot</c>/<c>MaxSeries</c>/<c>MaxConcurrent</c>/<c>Overwrite</c>).
/// A batch started after a Settings change therefore picks up the new values.
/// </summary>
public sealed class EngineDownloadOptions : IDownloadOptions
{
    private readonly AppSettingsStore _app;
    private readonly DownloadEngine _engine;
    private DownloadOptions _current;

    public EngineDownloadOptions(AppSettingsStore app, DownloadEngine engine)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(engine);
        _app = app;
        _engine = engine;
        // Apply runs here so the engine holds the saved values before any batch starts.
        _current = Read(app.Current);
        Apply(_current);
    }

    public event EventHandler? Changed;

    public DownloadOptions Current => _current;

    /// <summary>
    /// Applies a change: when the normalized value differs from <see cref="Current"/>, it is
    /// written to the shared settings file and the settings store, pushed into the live engine,
    /// and <see cref="Changed"/> is raised. A change that normalizes back to the current value
    /// does nothing.
    /// </summary>
    public void Update(Func<DownloadOptions, DownloadOptions> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // The delegate sees the current value; normalizing before the comparison means a change
        // that only alters values normalization would undo counts as no change.
        DownloadOptions next = change(_current).Normalized();
        if (next == _current) return;
        DownloadOptions prev = _current;
        _current = next;
        Services.Settings shared = Services.AppSettings.Current;
        // The folder is written only when it changed, so a blank stored root that Read replaced
        // with the engine default is not persisted as that default.
        if (next.SaveFolder != prev.SaveFolder) shared.DownloadRoot = next.SaveFolder;
        shared.PreferredQuality = next.Quality;
        // The codec always follows the quality: 540p maps to h264 and every other quality to hevc.
        shared.PreferredCodec = CodecFor(next.Quality);
        shared.MaxSeries = next.DramasAtOnce;
        shared.MaxConcurrent = next.EpisodesAtOnce;
        // The shared file is saved before the store update and the engine push, so listeners
        // raised below see both sources already holding the new values.
        Services.AppSettings.Save();
        _app.Update(a => a with
        {
            Subtitles = next.Subtitles, MergeAfterDownload = next.Merge,
            DeleteAfterMerge = next.DeleteAfterMerge, H264Copy = next.H264Copy, Overwrite = next.Overwrite
        });
        Apply(next);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Re-reads the config after an external change (another page writing the shared settings).
    /// </summary>
    public void Reload()
    {
        DownloadOptions fresh = Read(_app.Current);
        // Reload compares normalized snapshots, so an external write that normalizes to the same
        // options pushes nothing to the engine and raises no event.
        if (fresh == _current) return;
        _current = fresh;
        Apply(fresh);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The one mapping, shared with the onboarding screen's save.</summary>
    public static string CodecFor(string quality) => quality == "540p" ? "h264" : "hevc";

    /// <summary>
    /// The in-session baseline: the shared saved config combined with the store's settings,
    /// normalized the same way every downloads-page write is.
    /// </summary>
    internal static DownloadOptions Read(AppSettings app)
    {
        // Reads the shared settings directly; only the post-processing flags come from the store
        // argument.
        Services.Settings loaded = Services.AppSettings.Current;
        return new DownloadOptions
        {
            SaveFolder = string.IsNullOrWhiteSpace(loaded.DownloadRoot) ? DownloadEngine.DefaultOutputRoot : loaded.DownloadRoot,
            Quality = loaded.PreferredQuality, DramasAtOnce = loaded.MaxSeries,
            EpisodesAtOnce = loaded.MaxConcurrent, Subtitles = app.Subtitles, Merge = app.MergeAfterDownload,
            DeleteAfterMerge = app.DeleteAfterMerge, H264Copy = app.H264Copy, Overwrite = app.Overwrite
        }.Normalized();
    }

    /// <summary>Pushes the options into the live download engine.</summary>
    private void Apply(DownloadOptions options)
    {
        _engine.OutputRoot = options.SaveFolder;
        _engine.MaxSeries = options.DramasAtOnce;
        _engine.MaxConcurrent = options.EpisodesAtOnce;
        _engine.Overwrite = options.Overwrite;
    }
}
