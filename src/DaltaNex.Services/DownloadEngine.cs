using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using DaltaNex.Models;

namespace DaltaNex.Services;

public sealed class DownloadEngine
{
    const string ProgTag = "#PROG";

    static readonly HttpClient CoverHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    // Up to 8 downloads at a time. Each one also splits the download into
    // `FragmentConnections` parallel pieces.
    public int MaxConcurrent
    {
        get => _maxConcurrent;
        set { _maxConcurrent = Math.Clamp(value, 1, MaxConcurrentLimit); Pump(); }
    }

    public int MaxSeries
    {
        get => _maxSeries;
        set { _maxSeries = Math.Clamp(value, 1, MaxConcurrentLimit); Pump(); }
    }

    public const int MaxConcurrentLimit = 8;
    public const int TotalParallelLimit = 16;
    const int FragmentConnections = 8;

    internal const string NotVerifiedText = "Couldn't confirm this episode is part of this drama — press Retry";
    internal const string VideoIsEpisodeText = "This video is an episode of a TikTok drama — paste its link in Links to download the drama";
    public const string CheckingLicenceText = "Checking licence…";

    static readonly object FolderLock = new();
    const int MaxPathChars = 259;
    const int PathTailChars = 91;

    public string OutputRoot { get; set; }
    public bool Overwrite { get; set; }

    public ObservableCollection<DownloadJob> Jobs { get; } = new();
    public ObservableCollection<DownloadGroup> Groups { get; } = new();

    readonly IUiThread _ui;
    int _maxConcurrent = 4;
    int _maxSeries = 2;
    int _running;

    // Library tasks run one at a time.
    static readonly SemaphoreSlim LibraryGate = new(1, 1);
    Task _libraryTail = Task.CompletedTask;

    // A job being stopped by a pause, with what it should become once its
    // process has let go of the file.
    const byte EndPaused = 0, EndQueued = 1;
    readonly ConcurrentDictionary<DownloadJob, byte> _pausing = new();

    internal Func<string, CancellationToken, Task<EpisodeFormats.Offer>> ReadOffer { get; set; }
        = EpisodeFormats.ReadAsync;

    internal Func<string, CancellationToken, Task<EpisodeFormats.PageRead>> ReadPage { get; set; }
        = EpisodeFormats.ReadPageAsync;

    internal EpisodeOwnerCheck OwnerCheck { get; set; } = new();

    readonly Dictionary<string, bool> _entitled = new();
    readonly HashSet<string> _gateChecking = new();
    readonly HashSet<string> _adopted = new(StringComparer.OrdinalIgnoreCase);

    public DownloadEngine(IUiThread ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        _ui = ui;
        OutputRoot = DefaultOutputRoot;
        _ = Task.Run(() => Maintenance.SweepPreviews(null));
    }

    public static string DefaultOutputRoot
    {
        get
        {
            var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            var current = Path.Combine(videos, "DaltaNex");
            return Directory.Exists(current) ? current : Path.Combine(videos, "TikTok ShortDrama");
        }
    }

    public bool IsQueued(string episodeId, string quality)
        => Jobs.Any(j => j.IsDownload && j.EpisodeId == episodeId
                         && j.Status is not (DownloadStatus.Error or DownloadStatus.Canceled));

    public HashSet<string> QueuedEpisodeIds()
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var j in Jobs)
            if (j.IsDownload && j.Status is not (DownloadStatus.Error or DownloadStatus.Canceled))
                ids.Add(j.EpisodeId);
        return ids;
    }

    public void Enqueue(DownloadJob job)
    {
        Add(job);
        Pump();
    }

    public void EnqueueRange(IEnumerable<DownloadJob> jobs)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        foreach (var job in jobs) Add(job);
        Pump();
    }

    void Add(DownloadJob job)
    {
        job.AttachUi(_ui);
        ReplaceStoppedTwin(job);
        Jobs.Add(job);
        var g = Groups.FirstOrDefault(g => g.DramaId == job.DramaId);
        if (g == null) { g = new DownloadGroup(job); Groups.Add(g); }
        g.Add(job);
    }

    // A failed or canceled entry for the same episode makes way for the new one.
    void ReplaceStoppedTwin(DownloadJob job)
    {
        if (!job.IsDownload) return;
        foreach (var old in Jobs.Where(j =>
                               j.IsDownload && j.Kind == job.Kind
                               && j.EpisodeId == job.EpisodeId && j.DramaId == job.DramaId
                               && j.Status is DownloadStatus.Error or DownloadStatus.Canceled).ToList())
        {
            _pausing.TryRemove(old, out _);
            Jobs.Remove(old);
            Groups.FirstOrDefault(g => g.DramaId == old.DramaId)?.Jobs.Remove(old);
        }
    }

    // Put a paused job from an earlier session back in the list, unless the
    // same episode is already there.
    public void RestorePaused(DownloadJob job)
    {
        if (job.IsDownload && Jobs.Any(j => j.IsDownload && j.Kind == job.Kind
                && j.EpisodeId == job.EpisodeId && j.DramaId == job.DramaId
                && j.Status is not (DownloadStatus.Error or DownloadStatus.Canceled)))
            return;

        job.AttachUi(_ui);
        if (job.IsDownload && job.Codec == "auto")
        {
            var saved = QueueStore.SavedCodec(job.EpisodeId);
            if (saved != null) job.RestoreCodec(saved);
        }
        job.Status = DownloadStatus.Paused;
        job.StatusText = "Paused";
        ReplaceStoppedTwin(job);
        Jobs.Add(job);
        var g = Groups.FirstOrDefault(g => g.DramaId == job.DramaId);
        if (g == null) { g = new DownloadGroup(job); Groups.Add(g); }
        g.Add(job);
    }

    // ---- Control ----------------------------------------------------------

    // Put the paused ones back in the line. The ones still going are untouched.
    public void ResumeAll()
    {
        foreach (var j in Jobs)
            if (j.Status == DownloadStatus.Paused)
            {
                j.Status = DownloadStatus.Queued;
                j.StatusText = "Queued";
            }
        Pump();
    }

    // Is there anything that has been paused but not taken up again?
    public bool HasPaused => Jobs.Any(j => j.Status == DownloadStatus.Paused);

    // Take the paused ones out of the list altogether.
    public void RemovePaused()
    {
        for (int i = Jobs.Count - 1; i >= 0; i--)
            if (Jobs[i].Status == DownloadStatus.Paused)
                Jobs.RemoveAt(i);
        PruneGroups();
    }

    public void Cancel(DownloadJob job)
    {
        // A download still waiting, paused or held back by the licence check
        // has nothing running yet, so it is simply taken off the line.
        if (job.Status is DownloadStatus.Queued or DownloadStatus.Paused || IsLicenceBlocked(job))
        {
            job.BlockedByLicence = false;
            job.Status = DownloadStatus.Canceled;
            job.StatusText = "Canceled";
            try { job.Cts?.Cancel(); } catch { }
            return;
        }

        try { job.Cts?.Cancel(); } catch { }
    }

    public void Retry(DownloadJob job)
    {
        if (!job.CanRetry || !job.IsDownload) return;
        job.BlockedByLicence = false;
        job.Progress = 0; job.Speed = ""; job.Eta = "";
        job.StatusText = "Queued";
        job.Status = DownloadStatus.Queued;
        Pump();
    }

    public void ClearFinished()
    {
        for (int i = Jobs.Count - 1; i >= 0; i--)
            if (Jobs[i].Status is DownloadStatus.Done or DownloadStatus.Canceled)
                Jobs.RemoveAt(i);
        PruneGroups();
    }

    static bool IsLicenceBlocked(DownloadJob job)
        => job.BlockedByLicence && job.Status == DownloadStatus.Error;

    public void CancelAll()
    {
        foreach (var j in Jobs.ToList()) if (j.CanCancel || IsLicenceBlocked(j)) Cancel(j);
    }

    // Stop everything and empty the list entirely.
    public void ClearAll()
    {
        CancelAll();
        Jobs.Clear();
        Groups.Clear();
    }

    public void CancelGroup(DownloadGroup group)
    {
        foreach (var j in group.Jobs.ToList()) if (j.CanCancel || IsLicenceBlocked(j)) Cancel(j);
    }

    public void RetryGroup(DownloadGroup group)
    {
        foreach (var j in group.Jobs.ToList()) if (j.CanRetry) Retry(j);
    }

    // Pause a whole drama. A queued episode is simply held back; one that is
    // downloading is stopped and ends up paused.
    public void PauseGroup(DownloadGroup group)
    {
        foreach (var j in group.Jobs.ToList())
        {
            if (!j.IsDownload) continue;
            if (j.Status == DownloadStatus.Queued)
            {
                j.Status = DownloadStatus.Paused;
                j.StatusText = "Paused";
            }
            else if (j.Status == DownloadStatus.Downloading && j.Cts is { } cts)
            {
                _pausing[j] = EndPaused;
                try { cts.Cancel(); } catch { }
            }
        }
    }

    // Put a drama's paused episodes back in the line. One still stopping after
    // a pause is marked to be queued again once it has let go.
    public void ResumeGroup(DownloadGroup group)
    {
        foreach (var j in group.Jobs)
        {
            if (j.Status == DownloadStatus.Downloading && _pausing.ContainsKey(j))
                _pausing[j] = EndQueued;
            else if (j.Status == DownloadStatus.Paused)
            {
                _pausing.TryRemove(j, out _);
                j.Status = DownloadStatus.Queued;
                j.StatusText = "Queued";
            }
        }
        Pump();
    }

    public void RemoveGroup(DownloadGroup group)
    {
        CancelGroup(group);
        foreach (var j in group.Jobs)
        {
            _pausing.TryRemove(j, out _);
            Jobs.Remove(j);
        }
        Groups.Remove(group);
    }

    // A stopped job has let go: back in line, paused or canceled.
    void EndStopped(DownloadJob job)
    {
        if (_pausing.TryRemove(job, out var how))
        {
            job.Speed = ""; job.Eta = "";
            if (how == EndQueued)
            {
                job.Status = DownloadStatus.Queued;
                job.StatusText = "Queued";
            }
            else
            {
                job.Status = DownloadStatus.Paused;
                job.StatusText = "Paused";
            }
            return;
        }
        job.Status = DownloadStatus.Canceled;
        job.StatusText = "Canceled";
    }

    // Jobs taken out of the list leave their group too; a group left empty goes.
    void PruneGroups()
    {
        for (int i = Groups.Count - 1; i >= 0; i--)
        {
            Groups[i].Jobs.RemoveAll(j => !Jobs.Contains(j));
            if (Groups[i].Jobs.Count == 0) Groups.RemoveAt(i);
        }
    }

    internal static void CleanUp(string run)
    {
        if (TryDeleteFolder(run)) return;
        // Antivirus or the search index can hold the temporary files for a
        // moment after a run, so deleting is retried in the background.
        _ = Task.Run(async () =>
        {
            for (int i = 0; i < 10 && !TryDeleteFolder(run); i++)
                await Task.Delay(500);
        });
    }

    static bool TryDeleteFolder(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    // ---- Player ------------------------------------------------------------

    public const string PlayerQuality = "1080p";

    // How far past the end of the MP4 index the growing file must reach
    // before the player starts on it.
    internal const long EarlyLead = 256 * 1024;

    // Get an episode for the preview player and wait until the whole file is there.
    public async Task<string> FetchEpisodeAsync(string episodeId, int number,
        IProgress<double> progress, CancellationToken ct)
    {
        using var fetch = await StartEpisodeAsync(episodeId, number, progress, ct, false);
        return await fetch.Whole;
    }

    public async Task<PlayerFetch> StartEpisodeAsync(string episodeId, int number,
        IProgress<double> progress, CancellationToken ct, bool early = true)
    {
        if (!DownloadJob.IsValidId(episodeId))
            throw new InvalidOperationException("This episode has no valid id.");

        // Preview files older than an hour are cleared first.
        var root = Maintenance.PreviewDir;
        Directory.CreateDirectory(root);
        Maintenance.SweepPreviews(TimeSpan.FromHours(1));

        // A clip that has already been fetched plays straight away.
        var done = Path.Combine(root, EpisodeNames.Stem(number) + "-" + episodeId + ".mp4");
        if (File.Exists(done))
            return new PlayerFetch(done, Task.FromResult(done), null, 0);

        // Each fetch works in its own folder, so leftovers of an earlier one
        // never get mixed in.
        string run = Path.Combine(root, "fetch-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(run);

        // Signed in, the episode is read straight from its page; otherwise,
        // or when that fails, yt-dlp fetches it.
        EpisodeFormats.Offer directOffer = null;
        try
        {
            if (CookieStore.IsLoggedIn()) directOffer = await ReadOffer(episodeId, ct);
            if (directOffer != null)
            {
                var direct = await DirectEpisode.StartAsync(directOffer, number,
                    Path.Combine(run, EpisodeNames.Video(number) + ".part"), done, progress, early, ct);
                if (direct != null) return direct;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        { }

        var ytdlp = ToolLocator.YtDlpPath;
        if (ytdlp == null)
        {
            CleanUp(run);
            throw new InvalidOperationException("yt-dlp.exe not found.");
        }

        var ready = new TaskCompletionSource<PlayerFetch>(TaskCreationOptions.RunContinuationsAsynchronously);
        var whole = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        _ = Task.Run(() => RunPlayerFetchAsync(ytdlp, episodeId, number, run, done,
            progress, early, ready, whole, ct));

        return await ready.Task;
    }

    // The player's subtitle tracks, read straight from the episode's page.
    // Empty when not signed in or the episode has none.
    public async Task<IReadOnlyList<(string Lang, string Path)>> FetchPlayerSubtitlesAsync(
        string episodeId, string videoPath, CancellationToken ct)
    {
        if (!DownloadJob.IsValidId(episodeId) || !CookieStore.IsLoggedIn()
            || Path.GetDirectoryName(videoPath) is not { } folder)
            return Array.Empty<(string, string)>();

        var offer = await ReadOffer(episodeId, ct);
        if (offer?.SubtitleTracks is not { Count: > 0 })
            return Array.Empty<(string, string)>();

        Directory.CreateDirectory(folder);
        return await DirectEpisode.SubtitlesAsync(offer, ".*",
            Path.Combine(folder, Path.GetFileNameWithoutExtension(videoPath)), ct);
    }

    async Task RunPlayerFetchAsync(string ytdlp, string episodeId, int number,
        string run, string done, IProgress<double> progress, bool early,
        TaskCompletionSource<PlayerFetch> ready, TaskCompletionSource<string> whole,
        CancellationToken ct)
    {
        var job = new DownloadJob { DramaId = "", DramaName = "", Number = number,
            EpisodeId = episodeId, Quality = PlayerQuality, Codec = "hevc" };
        var clock = Stopwatch.StartNew();
        try
        {
            int attempt = 0;
            for (;;)
            {
                ProcessStartInfo psi = MediaTools.Psi(ytdlp);
                string errText;
                int exitCode;
                try
                {
                    using var cookies = CookieStore.ForTool();
                    foreach (var a in BuildArgs(job, run, cookies?.Path, true)) psi.ArgumentList.Add(a);

                    using var proc = new Process { StartInfo = psi };
                    var err = new StringBuilder();
                    var meter = new FetchMeter(progress);
                    ChildProcessJob.Start(proc);

                    var outTask = PumpAsync(proc.StandardOutput, meter.Line);
                    var errTask = PumpAsync(proc.StandardError, line =>
                    { lock (err) err.AppendLine(line); });

                    using var watching = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var watch = early && !ready.Task.IsCompleted
                        ? WatchForEarlyAsync(run, number, meter, done, whole.Task, ready, clock, watching.Token)
                        : Task.CompletedTask;

                    using (ct.Register(() =>
                    {
                        try { if (!proc.HasExited) proc.Kill(true); } catch { }
                    }))
                        await proc.WaitForExitAsync(CancellationToken.None);

                    watching.Cancel();
                    try { await Task.WhenAll(outTask, errTask, watch); }
                    catch { }

                    ct.ThrowIfCancellationRequested();

                    var produced = Path.Combine(run, EpisodeNames.Video(number));
                    if (proc.ExitCode == 0 && File.Exists(produced))
                    {
                        File.Move(produced, done, true);
                        progress?.Report(1);
                        CleanUp(run);
                        whole.TrySetResult(done);
                        ready.TrySetResult(new PlayerFetch(done, whole.Task, null, 0));
                        return;
                    }

                    lock (err) errText = err.ToString();
                    exitCode = proc.ExitCode;
                }
                finally
                {
                    MediaTools.EndRunTemp(psi);
                }

                var why = ExtractError(errText, errText, exitCode);
                var wait = WaitBeforeAskingAgain(why, attempt, PlayerRefusalWaits);
                if (wait is not { } pause) throw new InvalidOperationException(why);
                // TikTok sometimes refuses an episode, then gives it when tried
                // again a moment later.
                await Task.Delay(pause, ct);
                attempt++;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            CleanUp(run);
            whole.TrySetCanceled(ct);
            ready.TrySetCanceled(ct);
        }
        catch (Exception ex)
        {
            CleanUp(run);
            whole.TrySetException(ex);
            ready.TrySetException(ex);
        }
    }

    // Watch the file yt-dlp is writing and hand it to the player as soon as
    // its index and a lead beyond it are on disk.
    static async Task WatchForEarlyAsync(string run, int number, FetchMeter meter, string done,
        Task<string> whole, TaskCompletionSource<PlayerFetch> ready, Stopwatch clock,
        CancellationToken ct)
    {
        var growing = Path.Combine(run, EpisodeNames.Video(number) + ".part");
        SafeFileHandle file = null;
        try
        {
            while (!ready.Task.IsCompleted)
            {
                await Task.Delay(60, ct);
                if (meter.Streams > 1) return;

                long total = meter.ExactTotal;
                if (total <= 0) continue;

                if (file == null)
                {
                    if (!File.Exists(growing))
                    {
                        // Separate video and sound streams are merged only at
                        // the end, so there is nothing to play early.
                        if (Directory.EnumerateFiles(run, EpisodeNames.Stem(number) + ".f*").Any()) return;
                        continue;
                    }
                    try
                    {
                        file = File.OpenHandle(growing, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { continue; }
                }

                // Measured from the handle, so only what is really written counts.
                long length = RandomAccess.GetLength(file);

                long end = Mp4Index.End(file, length);
                if (end == -2) return;
                if (end > 0 && length >= Math.Min(total, end + EarlyLead))
                {
                    if (ready.TrySetResult(new PlayerFetch(done, whole, file, total))) file = null;
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally { file?.Dispose(); }
    }

    // The highest video height and its codec, as a label like "up to 1080p · HEVC".
    public async Task<string> QueryBestLabelAsync(string episodeId, CancellationToken ct)
    {
        var ytdlp = ToolLocator.YtDlpPath;
        if (ytdlp == null || !DownloadJob.IsValidId(episodeId)) return null;

        var psi = MediaTools.Psi(ytdlp);
        foreach (var a in new[] { "--ignore-config", "--no-plugin-dirs",
                            TikTokUrls.Base + "/@_/video/" + episodeId, "--no-playlist", "--no-warnings",
                            "--simulate", "-S", "res,br", "-f", "bv*+ba/b",
                            "--print", "%(height)s|%(vcodec)s" })
            psi.ArgumentList.Add(a);

        var cookies = CookieStore.ForTool();
        try
        {
            if (cookies != null) { psi.ArgumentList.Add("--cookies"); psi.ArgumentList.Add(cookies.Path); }

            try
            {
                var (_, stdout, _) = await MediaTools.RunAsync(psi, ct);
                var line = stdout.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Contains('|'));
                if (line == null) return null;
                var parts = line.Split('|');
                if (!int.TryParse(parts[0], out int h)) return null;
                string vcodec = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
                string res = h >= 1800 ? "1080p" : h >= 1200 ? "720p" : h >= 900 ? "540p" : $"{h}p";
                string codec = vcodec.Contains("hev") || vcodec.Contains("265") ? "HEVC"
                             : vcodec.Contains("264") || vcodec.Contains("avc") ? "H.264" : vcodec.ToUpperInvariant();
                return codec.Length > 0 ? $"up to {res} · {codec}" : $"up to {res}";
            }
            catch { return null; }
        }
        finally { cookies?.Dispose(); }
    }

    // ---- Licence checks ----------------------------------------------------

    // Decides whether a drama may be downloaded; null when there is no gate.
    public Func<string, Task<GateResult>> DownloadGate { get; set; }
    // Raised on the UI thread when the gate refuses a drama, with the drama's
    // id, its name and the gate's answer.
    public event Action<string, string, GateResult> DramaBlocked;

    // A drama already decided passes at once; any other one starts a check and
    // waits for it.
    bool Entitled(string dramaId)
    {
        if (DownloadGate == null || _entitled.ContainsKey(dramaId)) return true;
        StartGateCheck(dramaId);
        return false;
    }

    // Record a drama's licence state from outside, without a gate check.
    public void Entitle(string dramaId, bool licensed)
    {
        if (DownloadGate == null || !DownloadJob.IsValidId(dramaId)) return;
        _entitled[dramaId] = licensed;
    }

    void StartGateCheck(string dramaId)
    {
        if (!_gateChecking.Add(dramaId)) return;
        foreach (var j in Jobs)
            if (j.DramaId == dramaId && j.Kind == JobKind.Episode && j.Status == DownloadStatus.Queued)
                j.StatusText = CheckingLicenceText;
        _ = RunGateAsync(dramaId);
    }

    async Task RunGateAsync(string dramaId)
    {
        GateResult r;
        try { r = await DownloadGate(dramaId); }
        catch { r = new GateResult(false, false, "offline", 0, 2); }

        _ui.Post(() =>
        {
            _gateChecking.Remove(dramaId);
            var waiting = Jobs.Where(j => j.DramaId == dramaId && j.Kind == JobKind.Episode
                && j.Status == DownloadStatus.Queued).ToList();
            if (r.Allowed)
            {
                _entitled[dramaId] = r.Licensed;
                foreach (var j in waiting) j.StatusText = "Queued";
                PumpCore();
                return;
            }
            string msg = r.Reason == "offline" ? "Can't reach the licence server"
                : r.Reason.StartsWith("offline_", StringComparison.Ordinal) ? "Can't check your licence right now"
                : "Free daily limit reached";
            foreach (var j in waiting)
            {
                j.BlockedByLicence = true;
                j.Status = DownloadStatus.Error;
                j.StatusText = msg;
            }
            if (waiting.Count > 0) DramaBlocked?.Invoke(dramaId, waiting[0].DramaName, r);
        });
    }

    // Put the jobs held back by the licence check back in line, forgetting the
    // dramas found unlicensed so they are asked about again.
    public void ResumeLicenceBlocked()
    {
        foreach (var drama in _entitled.Where(kv => !kv.Value).Select(kv => kv.Key).ToList())
            _entitled.Remove(drama);

        var resumed = false;
        foreach (var j in Jobs)
            if (j.BlockedByLicence && j.Status == DownloadStatus.Error)
            {
                j.BlockedByLicence = false;
                j.Progress = 0;
                j.Status = DownloadStatus.Queued;
                j.StatusText = "Queued";
                resumed = true;
            }
        if (resumed) Pump();
    }

    // Forget the dramas found licensed, so the next job for each asks again.
    public void ForgetLicensedEntitlements()
    {
        foreach (var drama in _entitled.Where(kv => kv.Value).Select(kv => kv.Key).ToList())
            _entitled.Remove(drama);
    }

    void Pump()
    {
        if (_ui.HasThreadAccess) { PumpCore(); return; }
        _ui.Post(PumpCore);
    }

    void PumpCore()
    {
        // Per series up to MaxConcurrent, up to MaxSeries series, and never
        // more than TotalParallelLimit in all.
        int total = Math.Min(_maxSeries * _maxConcurrent, TotalParallelLimit);
        if (_running >= total) return;

        // How many are running per slot, counted once and kept up to date as
        // new ones start.
        var active = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var j in Jobs)
            if (j.IsDownload && j.Status is DownloadStatus.Downloading or DownloadStatus.Merging)
                active[SlotOf(j)] = active.GetValueOrDefault(SlotOf(j)) + 1;

        foreach (var job in Jobs)
        {
            if (_running >= total) break;
            if (!(job.IsDownload && job.Status == DownloadStatus.Queued)) continue;
            if (job.Kind == JobKind.Episode && !Entitled(job.DramaId)) continue;
            string slot = SlotOf(job);
            if (!(active.TryGetValue(slot, out int used) ? used < _maxConcurrent : active.Count < _maxSeries)) continue;

            active[slot] = used + 1;
            _running++;
            job.Status = DownloadStatus.Downloading;
            job.StatusText = "Starting…";
            var toRun = job;
            // A drama found unlicensed is downloaded on the free plan.
            bool freePlan = job.Kind == JobKind.Episode && DownloadGate != null
                && _entitled.TryGetValue(job.DramaId, out var ok) && !ok;
            var jobToken = new CancellationTokenSource();
            job.Cts = jobToken;
            _ = Task.Run(() => RunJobAsync(toRun, jobToken, freePlan));
        }
    }

    // Videos share one slot; every series has its own.
    static string SlotOf(DownloadJob job) => job.Kind == JobKind.Video ? "videos" : job.DramaId;

    // A job's file name: the episode's number for a drama, the video's own
    // name for a video.
    public static string FileOf(DownloadJob job) => job.Kind != JobKind.Video
        ? EpisodeNames.Video(job.Number)
        : VideoNames.File(job);

    public Dictionary<string, int> NumberProfileVideos(string handle,
        System.Collections.Generic.IEnumerable<(string Id, long Create)> posts)
        => VideoIndex.Number(VideoNames.ProfileFolder(OutputRoot, handle), posts);

    internal static async Task<string> DetectActualQualityAsync(string dir, DownloadJob job)
    {
        try
        {
            var path = Path.Combine(dir, FileOf(job));
            if (!File.Exists(path) && job.Kind != JobKind.Video)
            {
                // The episode may have been saved under another EPxx name;
                // partials still being merged are skipped.
                path = EpisodeNames.FilesOf(dir, job.Number).FirstOrDefault(LibraryService.IsFinalVideo);
            }
            if (path == null || !File.Exists(path)) return "";

            var probe = await MediaTools.ProbeAsync(path, CancellationToken.None);
            return probe == null ? "" : DownloadJob.TierFor(probe.Width, probe.Height);
        }
        catch { return ""; }
    }

    // A check or fix on a file already downloaded, shown in the same list as
    // the downloads. Library tasks run one after another.
    public void EnqueueLibraryTask(DownloadJob job,
        Func<IProgress<string>, IProgress<double>, CancellationToken, Task<string>> work)
    {
        job.AttachUi(_ui);
        Jobs.Add(job);
        var g = Groups.FirstOrDefault(g => g.DramaId == job.DramaId);
        if (g == null) { g = new DownloadGroup(job); Groups.Add(g); }
        g.Add(job);
        var before = _libraryTail;
        _libraryTail = RunLibraryTaskAsync(job, work, before);
    }

    async Task RunLibraryTaskAsync(DownloadJob job,
        Func<IProgress<string>, IProgress<double>, CancellationToken, Task<string>> work,
        Task before)
    {
        var cts = new CancellationTokenSource();
        job.Cts = cts;
        job.StatusText = "Waiting…";
        await before.ConfigureAwait(false);
        await LibraryGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (cts.IsCancellationRequested || job.Status == DownloadStatus.Canceled)
            {
                job.Status = DownloadStatus.Canceled;
                job.StatusText = "Canceled";
                return;
            }
            job.Status = DownloadStatus.Downloading;
            job.StatusText = "Starting…";

            var log = new Progress<string>(m => job.StatusText = m);
            var pct = new Progress<double>(v => job.Progress = Math.Clamp(v, 0, 100));
            var msg = await Task.Run(() => work(log, pct, cts.Token)).ConfigureAwait(false);
            job.Progress = 100;
            job.Status = DownloadStatus.Done;
            job.StatusText = msg;
        }
        catch (OperationCanceledException)
        {
            job.Status = DownloadStatus.Canceled;
            job.StatusText = "Canceled";
        }
        catch (Exception ex)
        {
            job.Status = DownloadStatus.Error;
            job.StatusText = ex.Message;
        }
        finally
        {
            Interlocked.CompareExchange(ref job.Cts, null, cts);
            cts.Dispose();
            LibraryGate.Release();
        }
    }

    // A finished job frees its slot and lets the next one start.
    void JobFinished()
    {
        _ui.Post(() => { _running = Math.Max(0, _running - 1); PumpCore(); });
    }

    async Task RunJobAsync(DownloadJob job, CancellationTokenSource cts, bool freePlan)
    {
        var err = new StringBuilder();
        var full = new StringBuilder();   // everything, for the log
        try
        {
            cts.Token.ThrowIfCancellationRequested();

            bool video = job.Kind == JobKind.Video;
            var outDir = video ? VideoFolderFor(job) : SeriesFolderFor(job);
            if (video) job.VideoFile = ClaimVideoFile(outDir, job);

            // Already have it? Leave it alone - but only when what is there is
            // a complete file.
            if (!Overwrite &&
                (video ? HealthyVideoFile(outDir, job)
                       : LibraryService.HealthyEpisodeFile(outDir, job.Number)) != null)
            {
                job.Progress = 100; job.Speed = ""; job.Eta = "";
                job.OutputPath = outDir;
                job.Status = DownloadStatus.Done;
                job.StatusText = "Already downloaded";
                return;
            }

            // On the free plan an episode first has to be confirmed as part of
            // this drama.
            if (freePlan)
            {
                job.StatusText = "Checking episode…";
                var belongs = await OwnerCheck.BelongsAsync(
                    job.DramaId, job.EpisodeId, cts.Token);
                if (!belongs)
                {
                    throw new InvalidOperationException(NotVerifiedText);
                }

                job.StatusText = "Starting…";
            }

            if (!video) await SaveSeriesMetaAsync(job, outDir, cts.Token);

            cts.Token.ThrowIfCancellationRequested();

            if (!DownloadJob.IsValidId(job.EpisodeId))
                throw new InvalidOperationException(
                    "This episode has no valid id — add the drama again.");

            bool direct = CookieStore.IsLoggedIn();
            string? ytdlp = null;
            int attempt = 0;
            for (;;)
            {
                if (direct)
                {
                    var outcome = await DownloadDirectAsync(job, outDir, cts.Token);
                    if (outcome == DirectOutcome.Done)
                    {
                        SweepLeftovers(outDir, job);
                        job.Progress = 100; job.Speed = ""; job.Eta = "";
                        job.OutputPath = outDir;
                        job.Status = DownloadStatus.Done;
                        job.StatusText = job.QualityNote.Length > 0
                            ? "Done · " + job.QualityNote : "Done";
                        break;
                    }
                    if (outcome == DirectOutcome.Refused)
                    {
                        // TikTok refused the episode; ask again after a wait.
                        var why = $@"ERROR: [TikTok] {job.EpisodeId}: Video not available, status code {EpisodeFormats.Refused}";
                        var wait = WaitBeforeAskingAgain(why, attempt, RefusalWaits);
                        if (wait is not { } pause)
                        {
                            job.Status = DownloadStatus.Error;
                            job.StatusText = why;
                            break;
                        }

                        job.Progress = 0; job.Speed = ""; job.Eta = "";
                        job.StatusText = $@"TikTok is busy · trying again in {pause.TotalSeconds:0} s";
                        await Task.Delay(pause, cts.Token);
                        job.StatusText = "Starting…";
                        attempt++;
                        continue;
                    }
                    // Nothing usable on the direct path: yt-dlp takes over.
                    direct = false;
                }

                ytdlp ??= ToolLocator.YtDlpPath
                    ?? throw new InvalidOperationException(
                        "yt-dlp.exe not found — add it in Settings.");

                DeleteBrokenFinal(outDir, job);
                err.Clear(); full.Clear();
                var (code, psi) = await RunToolOnceAsync(job, ytdlp, outDir, cts, err, full);
                if (cts.IsCancellationRequested || code != 0 && ChildProcessJob.Ending)
                {
                    EndStopped(job);
                    return;
                }

                if (code == 0)
                {
                    SweepLeftovers(outDir, job);
                    job.Progress = 100; job.Speed = ""; job.Eta = "";
                    job.OutputPath = outDir;
                    job.Status = DownloadStatus.Done;
                    job.ActualQuality =
                        await DetectActualQualityAsync(outDir, job);
                    job.StatusText = job.QualityNote.Length > 0
                        ? "Done · " + job.QualityNote : "Done";
                    break;
                }

                var why2 = ExtractError(err.ToString(), full.ToString(), code);
                var wait2 = WaitBeforeAskingAgain(why2, attempt, RefusalWaits);
                if (wait2 is { } pause2)
                {
                    job.Progress = 0; job.Speed = ""; job.Eta = "";
                    job.StatusText = $@"TikTok is busy · trying again in {pause2.TotalSeconds:0} s";
                    await Task.Delay(pause2, cts.Token);
                    job.StatusText = "Starting…";
                }
                else
                {
                    var logPath = WriteLog(job, psi, full.ToString(), code);
                    job.Status = DownloadStatus.Error;
                    job.StatusText = ExtractError(err.ToString(), full.ToString(),
                        code, logPath);
                    break;
                }
                attempt++;
            }
        }
        catch (Exception ex)
        {
            if (cts.IsCancellationRequested) { EndStopped(job); return; }
            job.Status = DownloadStatus.Error;
            job.StatusText = ex.Message;
        }
        finally
        {
            Interlocked.CompareExchange(ref job.Cts, null, cts);
            cts.Dispose();
            JobFinished();
        }
    }

    // Delete the partial and extra files a drama episode's download left
    // beside its final file.
    internal static void SweepLeftovers(string dir, DownloadJob job)
    {
        if (job.Kind != JobKind.Episode) return;
        try
        {
            foreach (var file in EpisodeNames.FilesOf(dir, job.Number).ToList())
            {
                if (!EpisodeNames.IsLeftover(Path.GetFileName(file))) continue;
                try { File.Delete(file); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // A small final file that is not a complete one is deleted, so the next
    // run starts afresh.
    internal static void DeleteBrokenFinal(string dir, DownloadJob job)
    {
        try
        {
            var name = FileOf(job);
            var final = Path.Combine(dir, name);
            if (name.Length == 0 || !File.Exists(final)) return;
            bool proper = job.Kind == JobKind.Video
                ? HealthyVideoFile(dir, job) != null
                : LibraryService.HealthyEpisodeFile(dir, job.Number) != null;
            if (!proper && new FileInfo(final).Length < EarlyLead)
                File.Delete(final);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // How the direct download from the episode's page went.
    enum DirectOutcome { Done, Refused, NotThisWay }

    async Task<DirectOutcome> DownloadDirectAsync(DownloadJob job, string outDir, CancellationToken ct)
    {
        EpisodeFormats.PageRead read;
        try { read = await ReadPage(job.EpisodeId, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        { return DirectOutcome.NotThisWay; }
        if (read.Status == EpisodeFormats.Refused) return DirectOutcome.Refused;

        if (job.Kind == JobKind.Video)
        {
            // A single video that is really a drama episode belongs in Links.
            if (read.Offer?.DramaId is { Length: > 0 })
                throw new InvalidOperationException(VideoIsEpisodeText);
        }

        if (read.Offer is not { } offer
            || EpisodeFormats.ForDirectDownload(offer.Renditions, job.Quality, job.Codec) is not { } pick)
            return DirectOutcome.NotThisWay;

        var final = Path.Combine(outDir, FileOf(job));
        var clock = Stopwatch.StartNew();
        try
        {
            var done = await DirectEpisode.DownloadAsync(offer, pick, final,
                (received, total) => ShowProgress(job, received, total, clock.Elapsed), ct);
            if (!done) return DirectOutcome.NotThisWay;
        }
        catch (InvalidOperationException) { return DirectOutcome.NotThisWay; }

        if (job.Kind == JobKind.Episode && !string.IsNullOrWhiteSpace(job.SubLangs))
        {
            var tracks = await DirectEpisode.SubtitlesAsync(offer, job.SubLangs,
                Path.Combine(outDir, EpisodeNames.Stem(job.Number)), ct);
            if (tracks.Count > 0) await MediaTools.EmbedSubtitlesAsync(final, tracks, ct);
        }

        job.ActualQuality = $"{pick.Resolution}p";
        return DirectOutcome.Done;
    }

    static void ShowProgress(DownloadJob job, long received, long total, TimeSpan elapsed)
    {
        job.Progress = Math.Clamp(received * 100.0 / total, 0, 100);
        job.StatusText = FormatBytes(received) + " / " + FormatBytes(total);
        double rate = elapsed.TotalSeconds > 0.2 ? received / elapsed.TotalSeconds : 0;
        job.Speed = rate > 0 ? FormatBytes((long)rate) + "/s" : "";
        job.Eta = rate > 0 && received < total
            ? FormatEta((long)Math.Ceiling((total - received) / rate)) : "";
    }

    // ---- yt-dlp ------------------------------------------------------------

    async Task<(int Code, ProcessStartInfo Psi)> RunToolOnceAsync(DownloadJob job, string ytdlp, string outDir,
        CancellationTokenSource cts, StringBuilder err, StringBuilder full)
    {
        var psi = MediaTools.Psi(ytdlp);
        // The signed-in cookies go along when there are any.
        var cookies = CookieStore.ForTool();
        try
        {
            foreach (var a in BuildArgs(job, outDir, cookies?.Path))
                psi.ArgumentList.Add(a);

            using var proc = new Process { StartInfo = psi };
            ChildProcessJob.Start(proc);

            var sync = new object();
            var outTask = PumpAsync(proc.StandardOutput, line =>
            {
                lock (sync) if (!line.Contains(ProgTag, StringComparison.Ordinal))
                    full.AppendLine(line);
                HandleLine(job, line);
            });
            var errTask = PumpAsync(proc.StandardError, line =>
            {
                lock (sync) { err.AppendLine(line); full.AppendLine("! " + line); }
                HandleLine(job, line);
            });

            using (cts.Token.Register(() =>
            {
                try { if (!proc.HasExited) proc.Kill(true); } catch { }
            }))
                await proc.WaitForExitAsync(CancellationToken.None);
            try { await Task.WhenAll(outTask, errTask); } catch { }

            MediaTools.EndRunTemp(psi);
            return (proc.ExitCode, psi);
        }
        finally { cookies?.Dispose(); }
    }

    // Waits between tries when TikTok refuses a download.
    public static IReadOnlyList<TimeSpan> RefusalWaits { get; } =
        [.. new[] { 5, 15, 30, 60, 120 }.Select(seconds => TimeSpan.FromSeconds(seconds))];

    // Shorter waits for the player, where someone is waiting to watch.
    public static IReadOnlyList<TimeSpan> PlayerRefusalWaits { get; } =
        [.. new[] { 2, 5, 12 }.Select(seconds => TimeSpan.FromSeconds(seconds))];

    // How long to wait before asking again, or null when the error is no
    // refusal or the waits are used up.
    internal static TimeSpan? WaitBeforeAskingAgain(string why, int attempt, IReadOnlyList<TimeSpan> waits)
        => ToolErrors.IsRefusal(why) && attempt >= 0 && attempt < waits.Count
            ? waits[attempt] * (1 + Random.Shared.NextDouble() / 5) : null;   // up to 20 % over

    // A video goes into its profile's folder, or into the general videos folder.
    internal string VideoFolderFor(DownloadJob job)
    {
        var root = job.FromProfile ? VideoNames.ProfileFolder(OutputRoot, job.Author)
                                   : VideoNames.Root(OutputRoot);
        Directory.CreateDirectory(root);
        return root;
    }

    // Reserve the video's file name in its folder.
    static string ClaimVideoFile(string dir, DownloadJob job)
    {
        var number = job.FromProfile ? job.Number : 0;
        var title = VideoNames.Title(job.Desc, job.EpisodeId,
            VideoNames.TitleRoom(dir, VideoNames.Prefix(number)));
        return VideoIndex.Claim(dir, job.EpisodeId, number, title);
    }

    // The video's file when it is there in full, else null.
    static string HealthyVideoFile(string dir, DownloadJob job)
    {
        try
        {
            if (string.IsNullOrEmpty(job.VideoFile)) return null;
            var path = Path.Combine(dir, job.VideoFile);
            if (!File.Exists(path) || File.Exists(path + ".part")) return null;
            return new FileInfo(path).Length >= 64 * 1024 ? path : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    internal string SeriesFolderFor(DownloadJob job)
    {
        // Several jobs of one drama can ask at once, so the folder is chosen
        // under a lock.
        lock (FolderLock)
        {
        var id = SafeNames.IdForPath(job.DramaId);
        string tag = " [" + (id.Length > 6 ? id[^6..] : id) + "]";

        // The name is shortened so the whole path stays under Windows' 260-character limit.
        int budget = Math.Clamp(MaxPathChars - OutputRoot.Length - PathTailChars,
            16, 120);
        var name = SafeNames.Component(job.DramaName, budget);

        // A folder under the older naming is reused when it exists.
        var legacy = SafeNames.Legacy(job.DramaName);
        if (legacy != name && !SafeNames.IsReserved(legacy)
            && !legacy.EndsWith(' ') && !legacy.EndsWith('.')
            && (Directory.Exists(Path.Combine(OutputRoot, legacy))
                || Directory.Exists(Path.Combine(OutputRoot, legacy + tag))))
            name = legacy;

        var dir = Path.Combine(OutputRoot, name);
        var tagged = dir + tag;

        // A drama named like the videos folder gets its id tag.
        if (VideoNames.IsVideosFolder(dir)) dir = tagged;

        // A folder owned by another drama makes this one take the tagged name.
        string target = null;
        if (Directory.Exists(tagged))
        {
            var occupant = ReadFolderOwner(tagged);
            if (occupant.Known && occupant.Id == job.DramaId) target = tagged;
        }
        if (target == null)
        {
            var owner = ReadFolderOwner(dir);
            target = !owner.Exists || (owner.Known && (owner.Id == null || owner.Id == job.DramaId))
                ? dir : tagged;
        }

        Directory.CreateDirectory(target);

        // Bring episode files under older names up to date, once per folder.
        if (_adopted.Add(target)) EpisodeNames.AdoptOldNames(target);

        var metaPath = Path.Combine(target, "_daltanex.json");
        if (!File.Exists(metaPath))
        {
            try
            {
                var meta = new SeriesMeta
                {
                    DramaId = job.DramaId, Name = job.DramaName,
                    NumVideos = job.DramaNumVideos, NumWatched = job.DramaNumWatched,
                    Language = job.DramaLanguage, CreateTime = job.DramaCreateTime
                };
                File.WriteAllText(metaPath, JsonSerializer.Serialize(meta));
            }
            catch { }
        }
        return target;
        }
    }

    // Which drama a folder belongs to, read from its metadata file.
    static FolderOwner ReadFolderOwner(string dir)
    {
        var metaPath = Path.Combine(dir, "_daltanex.json");
        if (!File.Exists(metaPath))
            return new FolderOwner(Exists: false, Known: true, Id: null);
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var text = File.ReadAllText(metaPath);
                var id = JsonSerializer.Deserialize<SeriesMeta>(text)?.DramaId;
                return new FolderOwner(Exists: true, Known: true,
                    Id: string.IsNullOrEmpty(id) ? null : id);
            }
            catch (IOException) when (attempt == 0)  { Thread.Sleep(100); }
            catch                                    { break; }
        }
        return new FolderOwner(Exists: true, Known: false, Id: null);
    }

    readonly record struct FolderOwner(bool Exists, bool Known, string Id);

    // Write the drama's metadata and cover once per folder.
    static async Task SaveSeriesMetaAsync(DownloadJob job, string outDir, CancellationToken ct)
    {
        try
        {
            var metaPath = Path.Combine(outDir, "_daltanex.json");
            if (!File.Exists(metaPath))
            {
                var meta = new SeriesMeta
                {
                    DramaId = job.DramaId, Name = job.DramaName,
                    NumVideos = job.DramaNumVideos, NumWatched = job.DramaNumWatched,
                    Language = job.DramaLanguage, CreateTime = job.DramaCreateTime
                };
                await File.WriteAllTextAsync(metaPath, JsonSerializer.Serialize(meta));
            }

            var coverPath = Path.Combine(outDir, "_cover.jpg");
            if (!File.Exists(coverPath) && !string.IsNullOrEmpty(job.CoverUrl))
            {
                var data = await CoverHttp.GetByteArrayAsync(job.CoverUrl, ct);
                await File.WriteAllBytesAsync(coverPath, data, CancellationToken.None);
            }
        }
        catch { }
    }

    internal IEnumerable<string> BuildArgs(DownloadJob job, string outDir,
        string cookiesFile = null, bool oneFile = false)
    {
        string format = BuildFormatSelector(job.Quality, job.Codec, oneFile);

        // Videos are named after their claimed file, episodes after their number.
        string template = job.Kind == JobKind.Video
            ? VideoNames.OutputTemplate(outDir, job.VideoFile ?? job.EpisodeId)
            : EpisodeNames.OutputTemplate(outDir, job.Number);

        var list = new List<string>
        {
            // No user configuration or plugins.
            "--ignore-config",
            "--no-plugin-dirs",
            // A clean address built from the id.
            TikTokUrls.Base + "/@_/video/" + job.EpisodeId,
            "--no-playlist", "--newline", "--no-color", "--no-warnings",
            "--retries", "3", "--fragment-retries", "3",
            "--concurrent-fragments", FragmentConnections.ToString(),
            "-S", "res,br",
            "-f", format,
            "--merge-output-format", "mp4",
            "-o", template,
            "--progress-template",
            "download:#PROG %(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s|%(progress.speed)s|%(progress.eta)s"
        };

        if (Overwrite) list.Add("--force-overwrites");

        if (!string.IsNullOrWhiteSpace(job.SubLangs))
        {
            list.Add("--write-subs");
            list.Add("--sub-langs"); list.Add(job.SubLangs);
            list.Add("--embed-subs");
        }

        // The signed-in cookie copy, when there is one.
        if (cookiesFile != null) { list.Add("--cookies"); list.Add(cookiesFile); }

        var ff = ToolLocator.FfmpegDir;
        if (ff != null) { list.Add("--ffmpeg-location"); list.Add(ff); }

        return list;
    }

    static string BuildFormatSelector(string quality, string codec,
        bool oneFile = false)
    {
        string ceiling = quality switch
        {
            "1080p" => "[height<=2048]",
            "720p"  => "[height<=1440]",
            "540p"  => "[height<=1152]",
            _       => ""
        };
        string wanted = codec switch
        {
            "hevc" => "[vcodec*=265]",
            "h264" => "[vcodec^=h264]",
            _      => ""                 // no preference: yt-dlp's own choice
        };

        // The wanted codec under the ceiling first, then any codec under the
        // ceiling, then the wanted codec at any height, then anything.
        string format = $"bv*{ceiling}{wanted}+ba/b{ceiling}{wanted}";
        if (ceiling.Length > 0)
            format += $"/bv*{ceiling}+ba/b{ceiling}";
        if (wanted.Length > 0)
            format += $"/bv*{wanted}+ba/b{wanted}";
        format += "/bv*+ba/b";

        if (!oneFile) return format;
        // A single combined file is tried first.
        return $"b{ceiling}{wanted}/b{ceiling}/{format}";
    }

    // One height an episode is offered in, with the codecs found at it.
    public sealed record QualityTier(string Res, int Height, bool Hevc, bool H264);

    // Every height the episode is listed in, highest first, with whether HEVC
    // (bytevc1) and H.264 copies exist at it.
    public async Task<List<QualityTier>> QueryTiersAsync(string episodeId,
        CancellationToken ct)
    {
        var result = new List<QualityTier>();
        var ytdlp = ToolLocator.YtDlpPath;
        if (ytdlp == null || !DownloadJob.IsValidId(episodeId)) return result;

        var psi = MediaTools.Psi(ytdlp);
        foreach (var a in new[] { "--ignore-config", "--no-plugin-dirs",
                TikTokUrls.Base + "/@_/video/" + episodeId, "--no-playlist",
                "--no-warnings", "-F" })
            psi.ArgumentList.Add(a);
        var cookies = CookieStore.ForTool();
        try
        {
            if (cookies != null) { psi.ArgumentList.Add("--cookies"); psi.ArgumentList.Add(cookies.Path); }

            try
            {
                var (_, stdout, _) = await MediaTools.RunAsync(psi, ct);

                var byHeight = new Dictionary<int, (bool Hevc, bool H264)>();
                foreach (System.Text.RegularExpressions.Match m in
                             System.Text.RegularExpressions.Regex.Matches(stdout,
                                 @"\b(h264|bytevc1)_(\d+)p(?![a-zA-Z0-9])"))
                {
                    int h = int.Parse(m.Groups[2].Value);
                    bool hevc = m.Groups[1].Value == "bytevc1";
                    byHeight.TryGetValue(h, out var seen);
                    byHeight[h] = (seen.Hevc || hevc, seen.H264 || !hevc);
                }

                foreach (int h in byHeight.Keys.OrderByDescending(height => height))
                    result.Add(new QualityTier($"{h}p", h,
                        byHeight[h].Hevc,
                        byHeight[h].H264));
            }
            catch { }
            return result;
        }
        finally { cookies?.Dispose(); }
    }

    static async Task PumpAsync(StreamReader reader, Action<string> onLine)
    {
        var sb = new StringBuilder();
        var buf = new char[2048];
        int n;
        while ((n = await reader.ReadAsync(buf, 0, buf.Length)) > 0)
        {
            for (int i = 0; i < n; i++)
            {
                char c = buf[i];
                if (c == '\n' || c == '\r')
                {
                    if (sb.Length > 0) { onLine(sb.ToString()); sb.Clear(); }
                }
                else sb.Append(c);
            }
        }
        if (sb.Length > 0) onLine(sb.ToString());
    }

    static void HandleLine(DownloadJob job, string line)
    {
        line = line.Trim();
        if (line.Length == 0) return;

        if (line.StartsWith(ProgTag, StringComparison.Ordinal))
        {
            ParseProgress(job, line.Substring(ProgTag.Length).Trim());
            if (job.Status != DownloadStatus.Downloading && job.Status != DownloadStatus.Merging)
                job.Status = DownloadStatus.Downloading;
            return;
        }
        if (line.Contains("[Merger]", StringComparison.Ordinal) ||
            line.Contains("Merging formats", StringComparison.Ordinal))
        {
            job.Status = DownloadStatus.Merging;
            job.StatusText = "Merging…";
            job.Speed = ""; job.Eta = "";
            return;
        }
        if (line.Contains("has already been downloaded", StringComparison.Ordinal))
        {
            job.Progress = 100;
            job.StatusText = "Already downloaded";
        }
    }

    static void ParseProgress(DownloadJob job, string payload)
    {
        var parts = payload.Split('|');
        if (parts.Length < 5) return;

        long done = ParseLong(parts[0]);
        // yt-dlp can report "None" for the total; the estimate stands in then.
        long total = ParseLong(parts[1]);
        if (total <= 0) total = ParseLong(parts[2]);
        double rate = ParseDouble(parts[3]);
        long secs = ParseLong(parts[4]);

        if (total > 0 && done >= 0)
        {
            job.Progress = Math.Clamp(done * 100.0 / total, 0, 100);
            job.StatusText = FormatBytes(done) + " / " + FormatBytes(total);
        }
        else if (done > 0)
        {
            job.StatusText = FormatBytes(done);
        }

        job.Speed = rate > 0 ? FormatBytes((long)rate) + "/s" : "";
        job.Eta = secs > 0 ? FormatEta(secs) : "";
    }

    static long ParseLong(string s) =>
        long.TryParse(s, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : -1;
    static double ParseDouble(string s) =>
        double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : -1;

    static string FormatBytes(long b)
    {
        if (b < 0) return "";
        string[] units = { "B", "KB", "MB", "GB" };
        double v = b; int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {units[i]}";
    }

    static string FormatEta(long secs)
    {
        var ts = TimeSpan.FromSeconds(secs);
        return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}h{ts.Minutes:00}m" : $"{ts.Minutes}:{ts.Seconds:00}";
    }

    // ---- A very short failure explanation for the task list ---------------

    static string ExtractError(string stderr, string full, int exitCode,
        string? logPath = null)
    {
        string Trunc(string s) => s.Length > 180 ? s[..180] + "…" : s;

        // The last ERROR line, else the last line of stderr, else the last
        // line of the whole output.
        var lines = stderr.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var err = lines.LastOrDefault(l => l.StartsWith("ERROR:", StringComparison.Ordinal));
        if (err != null) return Trunc(err);
        if (lines.Count > 0) return Trunc(lines[^1]);

        string fullLine = full.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) is { Length: > 0 } f
            ? Trunc(f) : null;
        if (fullLine != null) return fullLine;

        string logNote = logPath != null ? " — see " + logPath : "";
        return $"Failed (exit {exitCode}), no output{logNote}";
    }

    // Write the whole run to a log file in the app's data folder.
    internal static string? WriteLog(DownloadJob job, ProcessStartInfo psi, string output, int exitCode)
    {
        try
        {
            var dir = Path.Combine(CookieStore.DataDir, "logs");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"EP{job.Number:00}-{SafeNames.IdForPath(job.DramaId)}.log");

            var sb = new StringBuilder();
            sb.AppendLine($"# {DateTime.Now:yyyy-MM-dd HH:mm:ss}  exit={exitCode}");
            sb.AppendLine($"# {psi.FileName}");
            foreach (var a in psi.ArgumentList) sb.AppendLine("#   " + a);
            sb.AppendLine("# signed in: " + CookieStore.IsLoggedIn());
            sb.AppendLine("# ffmpeg: " + (ToolLocator.FfmpegPath ?? "(none)"));
            sb.AppendLine("----- output -----");
            sb.Append(output);
            File.WriteAllText(path, sb.ToString());
            return path;
        }
        catch { return null; }
    }

    // Turns yt-dlp's progress lines into one player progress value, and tells
    // how many streams the run has fetched so far.
    sealed class FetchMeter
    {
        readonly IProgress<double> _progress;
        long _last = -1;
        int _stream;
        double _shown;
        long _exactTotal;
        int _streams;

        public FetchMeter(IProgress<double> progress) => _progress = progress;

        public long ExactTotal => Interlocked.Read(in _exactTotal);
        public int Streams => Volatile.Read(in _streams);

        public void Line(string line)
        {
            line = line.Trim();
            if (!line.StartsWith(ProgTag, StringComparison.Ordinal)) return;
            var parts = line.Substring(ProgTag.Length).Trim().Split('|');
            if (parts.Length < 3) return;

            long done = ParseLong(parts[0]);
            long exact = ParseLong(parts[1]);
            long total = exact > 0 ? exact : ParseLong(parts[2]);
            if (done < 0 || total <= 0) return;

            // A count far below the last one means the next stream has begun.
            if (_last >= 0 && done < _last / 2) _stream++;
            _last = done;
            Volatile.Write(ref _streams, _stream + 1);
            if (_stream == 0) Interlocked.Exchange(ref _exactTotal, Math.Max(exact, 0));

            // The first stream fills 95 %, any later ones the rest.
            double share = Math.Clamp((double)done / total, 0, 1);
            double shown = _stream == 0 ? share * 0.95 : 0.95 + share * 0.05;
            if (_progress == null || shown <= _shown) return;
            _shown = shown;
            _progress.Report(shown);
        }
    }
}
