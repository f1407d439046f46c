using DaltaNex.Models;
using DaltaNex.Presentation.Library;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>
/// Bridges the shell's library view to the save folder and the engine queue. Items is replaced as a
/// whole after each scan, so a reader holding the old list never sees a half-built one.
/// </summary>
public sealed class EngineLibrary : ILibrary
{
    private readonly Func<string> _root;
    private readonly DownloadEngine _engine;
    private readonly Action<string>? _log;
    private IReadOnlyList<LibraryItem> _items = [];
    /// <summary>
    /// The scan in flight; while it is set, further refresh calls share it instead of starting a
    /// second scan.
    /// </summary>
    private Task? _refreshing;

    /// <summary>
    /// Swappable so tests can stand in for the Recycle Bin; the merge-then-delete path uses these,
    /// not the static calls directly.
    /// </summary>
    internal Func<string, bool> Recycle { get; set; } = RecycleBin.Delete;
    internal Func<string, bool> HasRecycleBin { get; set; } = LibraryService.HasRecycleBin;

    public EngineLibrary(Func<string> root, DownloadEngine engine, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(engine);
        _root = root;
        _engine = engine;
        _log = log;
    }

    public event EventHandler? Changed;

    public bool IsLoaded { get; private set; }

    public string Folder => _root();

    public IReadOnlyList<LibraryItem> Items => _items;

    private const string FolderIdPrefix = "folder:";

    /// <summary>
    /// Record-less series get a "folder:" + path id from Scan; this tells those apart from real
    /// drama ids.
    /// </summary>
    public static bool IsFolderId(string dramaId) =>
        dramaId.StartsWith(FolderIdPrefix, StringComparison.Ordinal);

    public bool IsOnNetwork(string folder)
    {
        try
        {
            // A UNC path is network by its shape alone, with no drive lookup needed.
            if (folder.StartsWith(@"\\", StringComparison.Ordinal)) return true;
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            return root is { Length: > 0 }
                && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException
            or NotSupportedException or UnauthorizedAccessException)
        {
            // A library folder can vanish between the pick and the check;
            // treat that as local and let the next scan surface its own state.
            return false;
        }
    }

    /// <summary>
    /// Every caller gets the same task until it finishes, because ReadAsync clears the field in its
    /// finally. The token is not passed to the scan.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default) =>
        _refreshing ??= ReadAsync();

    private async Task ReadAsync()
    {
        try
        {
            var root = Folder;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var items = await Task.Run(() => Scan(root));
            System.Diagnostics.Debug.WriteLine(
                $"Library.ReadAsync: background scan done in {sw.ElapsedMilliseconds} ms");
            // The first load always raises Changed, even when the folder is empty, so the view can
            // leave its loading state.
            var changed = !IsLoaded || !SameItems(items, _items);
            _items = items;
            IsLoaded = true;
            if (changed) Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.Invoke("Library: the save folder couldn't be read: " + ex.Message);
        }
        finally
        {
            // Cleared even on failure, so a later refresh can try again rather than awaiting a
            // finished task forever.
            _refreshing = null;
        }
    }

    public async Task<int> DeleteAsync(IReadOnlyList<string> folders,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(folders);
        // Only folders already listed in the library can be deleted. A path outside it, or a
        // duplicate match, is dropped here instead of being sent to the Recycle Bin.
        var known = new HashSet<string>(_items.Select(item => item.Folder),
            StringComparer.OrdinalIgnoreCase);
        var picked = folders.Where(known.Contains).ToArray();
        // The token only guards the start of the run; once moving has begun, every picked folder
        // is attempted.
        var gone = await Task.Run(() => picked.Count(RecycleBin.Delete), cancellationToken);
        if (gone < picked.Length)
            _log?.Invoke($"Library: {picked.Length - gone} of {picked.Length} folder(s) couldn't "
                + "be moved to the Recycle Bin.");
        // Rescans so the deleted cards drop out; a concurrent refresh is shared rather than
        // repeated.
        await RefreshAsync(cancellationToken);
        return gone;
    }

    public void Merge(IReadOnlyList<string> folders)
    {
        ArgumentNullException.ThrowIfNull(folders);
        // One merge job per matching library item; folders not in the current item list are
        // ignored.
        foreach (var item in _items.Where(item => folders.Contains(item.Folder, StringComparer.OrdinalIgnoreCase)))
        {
            var series = SeriesOf(item);
            _engine.EnqueueLibraryTask(new DownloadJob
            {
                DramaId = IsFolderId(item.DramaId) ? item.Folder : item.DramaId,
                DramaName = item.Title,
                Number = 0,
                EpisodeId = "Merge",
                Kind = JobKind.Merge,
                CoverUrl = item.CoverUrl,
                DramaNumVideos = item.EpisodesHave
            }, (log, pct, ct) => LibraryService.MergeAsync(series, log, ct, pct: pct));
        }
    }

    /// <summary>Merge one folder's episodes, then (optionally) move the episode files it
    /// just folded in to the Recycle Bin. Runs on the engine queue like every other
    /// library task.</summary>
    public void MergeAfterDownload(string folder, bool deleteEpisodes, Action? whenDone = null)
    {
        ArgumentNullException.ThrowIfNull(folder);
        var item = _items.FirstOrDefault(item =>
            string.Equals(item.Folder, folder, StringComparison.OrdinalIgnoreCase));
        // An unknown folder still runs the callback, so a caller waiting on it isn't left hanging.
        if (item is null)
        {
            whenDone?.Invoke();
            return;
        }

        var series = SeriesOf(item);
        _engine.EnqueueLibraryTask(new DownloadJob
        {
            DramaId = IsFolderId(item.DramaId) ? item.Folder : item.DramaId,
            DramaName = item.Title,
            Number = 0,
            EpisodeId = "Merge",
            Kind = JobKind.Merge,
            CoverUrl = item.CoverUrl,
            DramaNumVideos = item.EpisodesHave
        }, async (log, pct, ct) =>
        {
            try
            {
                var outcome = await LibraryService.MergeDramaAsync(
                    series, log, ct, pct: pct);
                // Without deletion the source episodes stay on disk; the merged record then
                // decides what FilesIn serves.
                if (!deleteEpisodes) return outcome.Message;

                var sweep = LibraryService.RecycleMergedEpisodes(
                    series.FolderPath, outcome, Recycle, HasRecycleBin);
                _log?.Invoke($"Library: merged {series.Name}; {sweep}.");
                // Capitalises the first letter of the sweep summary so it reads as its own
                // sentence. This assumes the sweep text is not empty.
                return $"{outcome.Message} · {char.ToUpperInvariant(sweep[0])}{sweep[1..]}.";
            }
            finally
            {
                // The library view reloads on transfer events, but a merge writes no
                // episode file a refresh would pick up on its own; tell it we're done.
                whenDone?.Invoke();
            }
        }
        );
    }

    public void Convert(IReadOnlyList<string> folders)
    {
        ArgumentNullException.ThrowIfNull(folders);
        // Same per-item queueing as Merge; each folder becomes its own convert job.
        foreach (var item in _items.Where(item => folders.Contains(item.Folder, StringComparer.OrdinalIgnoreCase)))
        {
            var series = SeriesOf(item);
            _engine.EnqueueLibraryTask(new DownloadJob
            {
                DramaId = IsFolderId(item.DramaId) ? item.Folder : item.DramaId,
                DramaName = item.Title,
                Number = 0,
                EpisodeId = "Convert",
                Kind = JobKind.Convert,
                CoverUrl = item.CoverUrl,
                DramaNumVideos = item.EpisodesHave
            }, (log, pct, ct) => LibraryService.ConvertToH264Async(
                series, "quality", "auto", log, ct, pct));
        }
    }

    public Task<EpisodeFiles> EpisodeFilesAsync(LibraryItem item,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        var folder = item.Folder;
        return Task.Run(() => FilesIn(folder), cancellationToken);
    }

    // The library scan's own view of one folder: the healthy episode files by number,
    // or the merged "<name> (merged).mp4" the editor treats as episode 1. Internal so
    // the file locations can be pinned in tests ("…(2).mp4" duplicates, folders whose
    // record names a merged file) without binding a whole editor.
    internal static EpisodeFiles FilesIn(string folder)
    {
        var files = new Dictionary<int, string>();
        foreach (var file in LibraryService.ListEpisodeFiles(folder))
            if (file.Healthy) files.TryAdd(file.Number, file.Path);

        // Checked before the episode files, so a merged record outranks whatever loose episode
        // files remain.
        var record = MergedRecord.Read(folder);
        // A merged record names the episodes folded into it, and those files only exist
        // physically until the optional Recycle Bin pass runs. A record episode whose own
        // file is gone therefore marks a merged download and is served by the merged
        // stand-in, even when the source files are still on disk; otherwise opening a
        // merged folder would mix its merged playlist with the forgotten episodes.
        if (record is (var mergedPath, var episodes) && episodes.Any(number => !files.ContainsKey(number)))
            return new EpisodeFiles(new Dictionary<int, string> { [1] = mergedPath },
                Merged: true);
        // With no record and no healthy episodes, fall back to any file matching the merged name
        // pattern.
        if (files.Count > 0) return new EpisodeFiles(files, Merged: false);

        var merged = MergedFileIn(folder);
        return merged is null
            ? EpisodeFiles.None
            : new EpisodeFiles(new Dictionary<int, string> { [1] = merged }, Merged: true);
    }

    private static string? MergedFileIn(string folder)
    {
        try
        {
            // First in ordinal name order, not whatever order the filesystem happened
            // to enumerate: a series that somehow still holds two merged files shows
            // the same one every time rather than flipping between refreshes.
            return Directory.EnumerateFiles(folder, "* (merged).mp4")
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException)
        {
            // An unreadable or vanished folder reads as having no merged file, and FilesIn returns
            // None.
            return null;
        }
    }

    private static LibrarySeries SeriesOf(LibraryItem item) => new()
    {
        // A record-less folder has no series identity; it must stay empty so the editor
        // doesn't write an identity for a show that never had one.
        DramaId = IsFolderId(item.DramaId) ? "" : item.DramaId,
        Name = item.Title,
        FolderPath = item.Folder,
        DownloadedCount = item.EpisodesHave,
        TotalEpisodes = item.Episodes,
        TotalBytes = item.Bytes,
        CoverPath = item.CoverUrl
    };

    internal static List<LibraryItem> Scan(string root)
    {
        var items = new List<LibraryItem>();
        foreach (var series in LibraryService.Scan(root))
        {
            // Count only healthy episode files as present. A damaged file,
            // or an interrupted download's "Episode x.mp4", must stay missing until a
            // resume finishes replacing it, or the grid would show a finished drama
            // over an episode that won't play.
            var files = LibraryService.ListEpisodeFiles(series.FolderPath);
            // Duplicate files for one episode number count once, because the numbers go into a
            // set.
            var healthy = files.Where(file => file.Healthy).Select(file => file.Number)
                .ToHashSet();
            // A merged folder's whole story is one file, so its episodes must read as
            // present even if every source file is gone (the Recycle Bin sweep after a
            // merge makes that the normal state), or the grid would flag a finished
            // drama as missing its every episode.
            healthy.UnionWith(MergedRecord.EpisodesIn(series.FolderPath));
            // The total is never below the highest episode present, so an episode beyond the
            // recorded total still shows. For example, a total of 10 with episode 12 on disk gives
            // 12, and episode 11 is listed as missing.
            var episodes = Math.Max(series.TotalEpisodes,
                healthy.Count == 0 ? 0 : healthy.Max());
            var missing = Enumerable.Range(1, Math.Max(0, episodes))
                .Where(number => !healthy.Contains(number))
                .ToArray();
            // Zero stands for an unknown change time when the folder can't be read.
            long changedAt = 0;
            try { changedAt = Directory.GetLastWriteTimeUtc(series.FolderPath).Ticks; }
            catch (IOException) { /* the folder vanished mid-scan; the next scan settles it */ }
            items.Add(new LibraryItem
            {
                // A series downloaded into this library records its drama id in the
                // series file; one that did not keeps folder identity.
                DramaId = series.DramaId.Length > 0 ? series.DramaId : FolderIdPrefix + series.FolderPath,
                HasDrama = series.DramaId.Length > 0,
                Title = series.Name,
                CoverUrl = series.CoverPath,
                Episodes = episodes,
                EpisodesHave = healthy.Count,
                Missing = missing,
                Bytes = series.TotalBytes,
                Folder = series.FolderPath,
                ChangedAt = changedAt
            });
        }

        return items;
    }

    // Cards and their order, as the grid renders them; the missing episodes are
    // compared by content rather than by list reference.
    private static bool SameItems(IReadOnlyList<LibraryItem> a, IReadOnlyList<LibraryItem> b) =>
        a.Count == b.Count
        && a.Zip(b).All(pair => pair.First with { Missing = [] } == pair.Second with { Missing = [] }
            && pair.First.Missing.SequenceEqual(pair.Second.Missing));
}
