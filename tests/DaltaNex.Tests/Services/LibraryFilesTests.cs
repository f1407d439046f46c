/*
 * Covers the saved download queue and how the library reads drama folders. The queue test saves
 * jobs with QueueStore, loads episodes and videos separately, restores them paused into a new
 * DownloadEngine, and checks that each field came back. The folder tests build drama folders under
 * a temp root, then read them with LibraryService.Scan, ListEpisodeFiles and
 * RecycleMergedEpisodes, together with MergedRecord.
 */
using DaltaNex.Models;
using DaltaNex.Services;

namespace DaltaNex.Tests;

[Collection(EngineHostCollection.Name)]   // the saved queue is the program's, as the App tests' quit saves it
public sealed class LibraryFilesTests : IDisposable
{
    private const string DramaId = "7312345678901234567";
    private readonly string _root = Directory.CreateTempSubdirectory("daltanex-lib-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The engine runs its UI-thread work on a plain SynchronizationContext.
    /// </summary>
    private static DownloadEngine NewEngine() => new(new SynchronizationContextUiThread(new SynchronizationContext()));

    [Fact]
    public void A_saved_queue_comes_back_paused_with_its_fields()
    {
        var episode = new DownloadJob
        {
            DramaId = DramaId, DramaName = "Love at Dawn", Number = 3, EpisodeId = "7312345678901234570",
            Desc = "Ep 3", Quality = "720p", Codec = "h264", SubLangs = "en,fr", CoverUrl = "https://example.org/c.jpg",
            DramaNumVideos = 60, DramaNumWatched = 1234, DramaLanguage = "en", DramaCreateTime = 1700000000,
        };
        episode.Status = DownloadStatus.Downloading;
        var video = new DownloadJob
        {
            Kind = JobKind.Video, FromProfile = true, DramaId = "6812345678", DramaName = "@maker", Number = 2,
            EpisodeId = "7400000000000000001", Desc = "a caption", Author = "maker", Quality = "1080p", Codec = "hevc",
            DramaNumVideos = 5,
        };
        video.Status = DownloadStatus.Error;
        var done = new DownloadJob { DramaId = DramaId, DramaName = "Love at Dawn", Number = 4, EpisodeId = "7312345678901234571" };
        done.Status = DownloadStatus.Done;

        // Three jobs are saved, but the finished one is not expected back: two jobs come out, one
        // per group.
        QueueStore.Save([episode, video, done]);
        var engine = NewEngine();
        foreach (var saved in QueueStore.Load()) engine.RestorePaused(saved.ToJob());
        foreach (var saved in QueueStore.LoadVideos()) engine.RestorePaused(saved.ToJob());

        // Jobs saved as Downloading or Error both come back as Paused.
        Assert.All(engine.Jobs, j => Assert.Equal(DownloadStatus.Paused, j.Status));
        Assert.Equal(2, engine.Jobs.Count);
        // The episode and the video have different drama ids, so they form two groups.
        Assert.Equal(2, engine.Groups.Count);
        var e = Assert.Single(engine.Jobs, j => j.Kind == JobKind.Episode);
        Assert.Equal((DramaId, "Love at Dawn", 3, "7312345678901234570", "Ep 3", "720p", "h264", "en,fr"),
            (e.DramaId, e.DramaName, e.Number, e.EpisodeId, e.Desc, e.Quality, e.Codec, e.SubLangs));
        Assert.Equal(("https://example.org/c.jpg", 60, 1234L, "en", 1700000000L),
            (e.CoverUrl, e.DramaNumVideos, e.DramaNumWatched, e.DramaLanguage, e.DramaCreateTime));
        var v = Assert.Single(engine.Jobs, j => j.Kind == JobKind.Video);
        Assert.Equal((true, "6812345678", "@maker", 2, "7400000000000000001", "a caption", "maker", "hevc", 5),
            (v.FromProfile, v.DramaId, v.DramaName, v.Number, v.EpisodeId, v.Desc, v.Author, v.Codec, v.DramaNumVideos));

        // Taking the paused ones out leaves the drama's queued episode, alone in its group.
        var queued = new DownloadJob { DramaId = DramaId, DramaName = "Love at Dawn", Number = 5, EpisodeId = "7312345678901234572" };
        // This job joins the drama's group while paused, then is set to Queued. RemovePaused
        // therefore keeps it, removes both restored jobs, and leaves a single group.
        engine.RestorePaused(queued);
        queued.Status = DownloadStatus.Queued;
        engine.RemovePaused();
        Assert.Equal([queued], Assert.Single(engine.Groups).Jobs);
    }

    [Fact]
    public void Scan_reads_a_drama_folder_and_skips_the_videos_folder()
    {
        var dir = Directory.CreateDirectory(Path.Combine(_root, "Love at Dawn [234567]")).FullName;
        // Two finished episodes of 300,000 and 200,000 bytes give the 500,000-byte total checked
        // below.
        File.WriteAllBytes(Path.Combine(dir, EpisodeNames.Video(1)), new byte[300_000]);
        File.WriteAllBytes(Path.Combine(dir, EpisodeNames.Video(2)), new byte[200_000]);
        File.WriteAllBytes(Path.Combine(dir, "S1EP003.f137.mp4"), new byte[1000]);   // a run's working file
        File.WriteAllBytes(Path.Combine(dir, "_cover.jpg"), [1]);
        File.WriteAllText(Path.Combine(dir, "_daltanex.json"),
            $$"""{"DramaId":"{{DramaId}}","Name":"Love at Dawn","NumVideos":60,"NumWatched":1234,"Language":"en","CreateTime":1700000000}""");
        // The videos folder sits under the same root, yet Scan still returns only one series.
        var videos = Directory.CreateDirectory(VideoNames.Root(_root)).FullName;
        File.WriteAllBytes(Path.Combine(videos, "a clip.mp4"), new byte[1000]);

        var s = Assert.Single(LibraryService.Scan(_root));

        Assert.Equal((DramaId, "Love at Dawn", dir, 2, 60, 500_000L, 1234L, 1700000000L),
            (s.DramaId, s.Name, s.FolderPath, s.DownloadedCount, s.TotalEpisodes, s.TotalBytes, s.NumWatched, s.CreateTime));
        // PlayPath is the first episode, and with no merged film present, HasMerged is false.
        Assert.Equal((Path.Combine(dir, "_cover.jpg"), Path.Combine(dir, "S1EP001.mp4"), false), (s.CoverPath, s.PlayPath, s.HasMerged));
        Assert.Equal([1, 2], LibraryService.ListEpisodeFiles(dir).Select(f => f.Number));
    }

    [Fact]
    public void The_merged_record_names_the_episodes_the_film_holds()
    {
        var dir = Directory.CreateDirectory(Path.Combine(_root, "Love at Dawn")).FullName;
        File.WriteAllText(Path.Combine(dir, "_daltanex.json"), $$"""{"DramaId":"{{DramaId}}","NumVideos":3}""");
        var episodes = Enumerable.Range(1, 3).Select(n => Path.Combine(dir, EpisodeNames.Video(n))).ToList();
        foreach (var f in episodes) File.WriteAllBytes(f, new byte[300_000]);
        var film = Path.Combine(dir, "Love at Dawn" + LibraryService.MergedSuffix);
        File.WriteAllBytes(film, new byte[1000]);
        var outcome = new LibraryService.MergeOutcome(film, episodes, "Merged 3 episodes (lossless).");
        var recycled = new List<string>();

        // The record names 1 and 2 but the outcome lists three episodes, so nothing is recycled
        // and the message says so.
        MergedRecord.Write(film, [1, 2]);
        Assert.Contains("couldn't be noted", LibraryService.RecycleMergedEpisodes(dir, outcome, f => { recycled.Add(f); return true; }, _ => true));
        Assert.Empty(recycled);

        // Order in the record does not matter: 3, 1, 2 covers every episode, so all three reach
        // the callback in the outcome's order.
        MergedRecord.Write(film, [3, 1, 2]);
        Assert.Equal("the episodes went to the Recycle Bin",
            LibraryService.RecycleMergedEpisodes(dir, outcome, f => { recycled.Add(f); return true; }, _ => true));
        Assert.Equal(episodes, recycled);
        var (path, eps) = Assert.NotNull(MergedRecord.Read(dir));
        Assert.Equal(film, path);
        // Read gives the numbers back sorted, although they were written as 3, 1, 2.
        Assert.Equal([1, 2, 3], eps);
    }
}
