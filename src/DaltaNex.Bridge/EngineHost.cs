using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Drama;
using DaltaNex.Presentation.Library;
using DaltaNex.Presentation.Player;
using DaltaNex.Presentation.Settings;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>
/// Everything the engine needs, built once per run by <see cref="Start"/>.
///
/// Building the host restores and resumes nothing: <see cref="RestoreQueue"/>
/// and <see cref="ResumeAll"/> are the caller's to call.
/// </summary>
public sealed class EngineHost
{
    private readonly DownloadEngine _engine;
    private readonly EngineDownloadOptions _options;
    private readonly Action<string>? _log;

    /// <summary>
    /// <paramref name="page"/> is the signed-in page; a null one is stood in
    /// by <see cref="StandInTikTokPage"/>.
    /// </summary>
    private EngineHost(IUiThread ui, AppSettingsStore appSettings, ITikTokPage? page, Action<string>? log)
    {
        _log = log;

        // This is marked before the engine is constructed, so the engine is built inside a started
        // lifetime.
        EngineLifetime.Starting();

        _engine = new(ui);

        EngineDownloadOptions options = new(appSettings, _engine);
        _options = options;
        EpisodeLists lists = new(log);
        CoverCache covers = new(Path.Combine(AppPaths.DataDir, "cache", "covers"));
        Tools = new DownloadTools(log);

        Options = options;
        Catalog = new EngineCatalog(page ?? new StandInTikTokPage(), hasPage: page is not null, covers, lists, log);
        Details = new EngineDramaDetails(lists, _engine, log);
        EngineDownloadQueue queue = new(_engine, ui, lists, options, Tools, log);
        EngineLibrary library = new(() => options.Current.SaveFolder, _engine, log);
        Queue = queue;
        Library = library;

        ListsFolder = Path.Combine(AppPaths.DataDir, "cache", "lists");
        // The cache clear covers only the cover and list folders, not the download folder.
        Cache = new EngineAppCache(covers.Folder, ListsFolder);
        Episodes = new EnginePlayerEpisodes(lists, _engine, Tools, log);

        // The Library is re-read whenever the options change.
        options.Changed += (_, _) => _ = library.RefreshAsync();

        // A finished drama refreshes the Library, then converts and merges its
        // folder as the options say.
        queue.DramaFinished += async (_, item) =>
        {
            // A video row has no episode folder to convert or merge.
            if (item.IsVideo) return;
            try
            {
                await library.RefreshAsync();
                string? folder = item.Folder;
                if (folder is null) return;
                DownloadOptions settings = options.Current;
                // Conversion is asked for before merging, so merging sees the converted folder
                // when both are set.
                if (settings.H264Copy) library.Convert([folder]);
                if (settings.Merge)
                    library.MergeAfterDownload(
                        folder, settings.DeleteAfterMerge,
                        () => ui.Post(() => _ = library.RefreshAsync()));
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Logged only.
                log?.Invoke($"After {item.Title} finished, the Library refresh or merge failed ({e.GetType().Name}): {e.Message}");
            }
        };
    }

    /// <summary>
    /// Attaches an <see cref="EngineLicence"/> to the engine and the queue:
    /// both ask it before a download, a licence that becomes active resumes
    /// the held dramas, and one that goes away makes licensed dramas ask again.
    /// </summary>
    public EngineLicence StartLicence(IUiThread ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        EngineLicence licence = new(ui, _log);

        // The engine and the queue share one gate, so a download is checked whichever path starts
        // it.
        _engine.DownloadGate = EngineLicence.CheckDownloadAsync;
        ((EngineDownloadQueue)Queue).Gate = EngineLicence.CheckDownloadAsync;

        // This captures the starting state. Only a real change between licensed and unlicensed
        // acts below; repeated Changed events with the same state are ignored.
        bool licensed = licence.Facts.Licensed;
        licence.Changed += (_, _) =>
        {
            bool now = licence.Facts.Licensed;
            if (now == licensed)
                return;
            licensed = now;
            _log?.Invoke(now
                ? "Licence: active; held dramas start."
                : "Licence: gone; licensed dramas ask again.");
            if (now) _engine.ResumeLicenceBlocked();
            else _engine.ForgetLicensedEntitlements();
        };

        // The event is raised on the engine's thread, as documented for DramaHeld.
        _engine.DramaBlocked += (dramaId, title, result) =>
            DramaHeld?.Invoke(this, new DramaHeldEventArgs(
                dramaId, title, result.Reason, result.FreeLimit));
        return licence;
    }

    /// <summary>
    /// Raised when the licence check holds a drama's download. It fires on the
    /// engine's callback thread; marshalling onto a UI thread is the
    /// consumer's job.
    /// </summary>
    public event EventHandler<DramaHeldEventArgs>? DramaHeld;

    public IDownloadOptions Options { get; }

    public ICatalogService Catalog { get; }

    public IDramaDetails Details { get; }

    public IDownloadQueue Queue { get; }

    public ILibrary Library { get; }

    public IAppCache Cache { get; }

    public string ListsFolder { get; }

    public DownloadTools Tools { get; }

    public IPlayerEpisodes Episodes { get; }

    /// <summary>The download engine the adapters share, for the library repair.</summary>
    public DownloadEngine Engine => _engine;

    /// <summary>
    /// May this drama's episode play — the same check the download gate makes.
    /// </summary>
    public static async Task<PlayerUnlock> UnlockForPlayerAsync(string dramaId, CancellationToken cancellationToken)
    {
        // Cancellation is checked only before the check starts. The licence check itself takes no
        // token.
        cancellationToken.ThrowIfCancellationRequested();
        GateResult result = await EngineLicence.CheckDownloadAsync(dramaId);
        return new PlayerUnlock(result.Allowed, result.Reason);
    }

    /// <summary>The folder <c>library.json</c> lives under.</summary>
    public static string DataFolder => AppPaths.DataDir;

    /// <summary>
    /// The old client's theme, for one boot after an upgrade.
    ///
    /// <c>null</c> unless a <c>settings.json</c> is present in the data folder.
    /// </summary>
    public static string? OldTheme =>
        File.Exists(Path.Combine(AppPaths.DataDir, "settings.json"))
            ? Services.AppSettings.Current.Skin
            : null;

    /// <summary>
    /// Builds the host.
    /// <paramref name="ui"/> is the machine's UI thread.
    /// <paramref name="page"/> is the signed-in page; null stands it in.
    /// <paramref name="appSettings"/> is the settings store the options adapter
    /// reads from.
    ///
    /// Constructing starts nothing: <see cref="RestoreQueue"/> and
    /// <see cref="ResumeAll"/> are the launcher's to call.
    /// </summary>
    public static EngineHost Start(
        IUiThread ui,
        AppSettingsStore appSettings,
        ITikTokPage? page,
        Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ArgumentNullException.ThrowIfNull(appSettings);
        return new EngineHost(ui, appSettings, page, log);
    }

    // -- the settings reset ---------------------

    /// <summary>
    /// A fresh install's settings — the Settings tab's "Reset to defaults".
    ///
    /// Resets the shared store (<see cref="AppSettings.Reset"/>), then tells
    /// this host's options adapter to re-read it.
    /// </summary>
    public void ResetSettings()
    {
        Services.AppSettings.Reset();
        _options.Reload();
    }

    /// <summary>
    /// Reads the previous run's queue into the engine as <b>paused</b> jobs
    /// and returns the number of dramas and video rows restored.
    /// </summary>
    public int RestoreQueue()
    {
        var saved = QueueStore.Load();
        // Each job is added paused, so nothing downloads until ResumeAll is called.
        foreach (QueueStore.SavedJob job in saved)
            _engine.RestorePaused(job.ToJob());

        // Distinct dramas, not episodes.
        int dramas = saved.Select(job => job.DramaId).Distinct(StringComparer.Ordinal).Count();
        if (dramas > 0)
            _log?.Invoke($"Restored {saved.Count} queued episode(s) of {dramas} drama(s), paused.");

        // Videos are restored paused like episodes, counted by row.
        var savedVideos = QueueStore.LoadVideos();
        foreach (QueueStore.SavedVideo video in savedVideos)
            _engine.RestorePaused(video.ToJob());
        // Videos are counted by their Group, so several videos in one row count once.
        int groups = savedVideos.Select(video => video.Group).Distinct(StringComparer.Ordinal).Count();
        if (groups > 0)
            _log?.Invoke($"Restored {savedVideos.Count} TikTok video(s) in {groups} row(s), paused.");

        // Dramas and video rows are summed into one count of restored rows.
        return dramas + groups;
    }

    /// <summary>Resumes the engine's jobs.</summary>
    public void ResumeAll() => _engine.ResumeAll();

    /// <summary>Saves the queue, then marks the engine's lifetime as exiting.</summary>
    public void Shutdown()
    {
        // The queue is saved while the engine's jobs are still present, before the lifetime is
        // marked as exiting.
        QueueStore.Save(_engine.Jobs);
        EngineLifetime.Exiting();
    }
}
