using DaltaNex.Presentation.Updates;
using DaltaNex.Services;
using Velopack;
using Velopack.Locators;

namespace DaltaNex.App;

/// <summary>
/// The update engine over Velopack: reads the release feed, downloads the newer package (Velopack
/// checks its size and hash before keeping it), and hands it to Velopack's updater at exit.
/// </summary>
public sealed class VelopackUpdateEngine : IUpdateEngine
{
    /// <summary>The id the releases are packed under.</summary>
    private const string AppId = "DaltaNex";

    private readonly UpdateManager _manager;
    private readonly Action<string> _log;

    private VelopackUpdateEngine(UpdateManager manager, Action<string> log)
    {
        _manager = manager;
        _log = log;
    }

    /// <summary>
    /// Velopack's startup hook, first thing in Main: an installer call (<c>--veloapp-*</c>) runs its
    /// hook and exits here; a normal launch goes on.
    /// </summary>
    public static void RunStartupHooks() => VelopackApp.Build().Run();

    /// <summary>
    /// The engine of this process: the feed is <see cref="UpdateFeed.Release"/>, or
    /// <c>TSD_UPDATE_FEED</c> when <see cref="UpdateFeed.TryParse"/> accepts it.
    /// </summary>
    public static IUpdateEngine? Create(string version, Action<string> log)
    {
        string feed = UpdateFeed.TryParse(Environment.GetEnvironmentVariable("TSD_UPDATE_FEED"), out var set)
            ? set
            : UpdateFeed.Release;
        return Create(feed, version, Path.Combine(AppPaths.DataDir, "packages"), log);
    }

    /// <summary>
    /// The engine over <paramref name="feed"/>, or <see langword="null"/> where Velopack can't run.
    /// With a loopback feed the install is stood in by Velopack's <see cref="TestVelopackLocator"/>:
    /// this copy counts as installed at <paramref name="version"/> on the feed's "win" channel, keeps
    /// packages in <paramref name="packagesDir"/>, and looks for the updater where an install has it,
    /// one level above the app, so applying needs that updater.
    /// </summary>
    public static IUpdateEngine? Create(string feed, string version, string packagesDir, Action<string> log)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(log);
        try
        {
            IVelopackLocator? locator = null;
            if (UpdateFeed.IsLocal(feed))
            {
                Directory.CreateDirectory(packagesDir);
                string app = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
                string root = Path.GetDirectoryName(app)!;
                locator = new TestVelopackLocator(AppId, version, packagesDir, app, root,
                    Path.Combine(root, InstallerHooks.UpdateExeName), "win", processPath: Environment.ProcessPath!);
            }

            return new VelopackUpdateEngine(new UpdateManager(feed, null, locator), log);
        }
        catch (Exception ex)
        {
            log($"Updates: Velopack can't run here ({ex.Message}).");
            return null;
        }
    }

    public bool IsInstalled => _manager.IsInstalled;

    public async Task<UpdateCheck> CheckAsync(CancellationToken cancellationToken)
    {
        UpdateInfo? info;
        try
        {
            info = await _manager.CheckForUpdatesAsync().WaitAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log($"Updates: the feed couldn't be read ({ex.Message}).");
            return UpdateCheck.Failed;
        }

        if (info is null)
            return UpdateCheck.UpToDate;

        var release = info.TargetFullRelease;
        return UpdateCheck.Found(new UpdateOffer(release.Version.ToString(), release.NotesMarkdown ?? string.Empty, info));
    }

    public Task<bool> DownloadAsync(UpdateOffer offer, CancellationToken cancellationToken)
        => DownloadAsync(offer, _ => { }, cancellationToken);

    public async Task<bool> DownloadAsync(UpdateOffer offer, Action<int> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(offer);
        try
        {
            await _manager.DownloadUpdatesAsync((UpdateInfo)offer.Handle!, progress, cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            _log($"Updates: the download of {offer.Version} failed ({ex.Message}).");
            return false;
        }
    }

    /// <summary>
    /// Starts Velopack's updater, which waits for this process to exit, applies the package and
    /// relaunches the app when <paramref name="restart"/> is set.
    /// </summary>
    public bool ApplyOnExit(UpdateOffer offer, bool restart)
    {
        ArgumentNullException.ThrowIfNull(offer);
        _manager.WaitExitThenApplyUpdates(((UpdateInfo)offer.Handle!).TargetFullRelease, silent: false, restart);
        return true;
    }
}
