using System.Collections.Concurrent;
using System.Net;
using System.Text;
using DaltaNex.Bridge;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Settings;
using DaltaNex.Services;

namespace DaltaNex.Tests;

/// <summary>
/// The engine host as the start builds it, on a UI thread of its own, with TikTok's video pages
/// served over loopback as <see cref="TikTokUrls.Base"/>.
/// </summary>
[Collection(EngineHostCollection.Name)]
public sealed class BridgeTests : IDisposable
{
    private const string Bride = "7423118450023410000", Rival = "7423118450031329000", Clip = "7500000000000000001";
    private readonly string _dir = Directory.CreateTempSubdirectory("daltanex-bridge-").FullName;
    private readonly string? _base = Environment.GetEnvironmentVariable("TSD_TIKTOK_BASE");
    private readonly HttpListener _site;
    private readonly UiLoop _loop = new();

    /// <summary>Every video page says its video is an episode of a drama.</summary>
    public BridgeTests()
    {
        _site = Loopback.Serve(_ => Encoding.UTF8.GetBytes("""<html><script id="__UNIVERSAL_DATA_FOR_REHYDRATION__" type="application/json">{"__DEFAULT_SCOPE__":{"webapp.video-detail":{"statusCode":0,"itemInfo":{"itemStruct":{"id":""" + $"\"{Clip}\",\"dramaID\":\"{Bride}\"" + ""","video":{"bitrateInfo":[{"Bitrate":900000,"CodecType":"h264","PlayAddr":{"UrlKey":"v0_h264_720p_900000","UrlList":["https://v16.example/720.mp4"]}}]}}}}}}</script></html>"""), out var site);
        Environment.SetEnvironmentVariable("TSD_TIKTOK_BASE", site);
    }

    public void Dispose()
    {
        _site.Close();
        _loop.Dispose();
        Environment.SetEnvironmentVariable("TSD_TIKTOK_BASE", _base);
        CookieStore.Clear();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>The host, built on the UI thread, saving into the test's folder.</summary>
    private EngineHost Start()
    {
        var store = AppSettingsStore.Load(Path.Combine(_dir, "app.json"));
        var host = EngineHost.Start(SynchronizationContextUiThread.ForCurrentThread(), store, new TestPage((_, _) => throw new NotSupportedException()));
        var save = Directory.CreateDirectory(Path.Combine(_dir, "videos")).FullName;
        host.Options.Update(options => options with { SaveFolder = save });
        return host;
    }

    [Fact]
    public Task ASingleVideoAddedWhileSignedInIsARowThatFollowsItsJob() => _loop.Run(async () =>
    {
        CookieStore.Save([new CookieStore.NetscapeCookie(".tiktok.com", "/", true, true, 0, "sessionid", "s1")]);
        File.SetLastWriteTimeUtc(CookieStore.StorePath, DateTime.UtcNow.AddMinutes(1));
        var host = Start();

        var added = await host.Queue.AddVideosAsync([new VideoCard(Clip, "maker", "Maker", "a clip", "https://c.example/v.jpeg", 12)]);

        Assert.Equal([Clip], added.Added);
        var row = Assert.Single(host.Queue.Items);
        Assert.Equal((Clip, DownloadKind.Video), (row.DramaId, row.Kind));
        // The video's page says it is a drama episode: the job fails with the engine's words, and so does the row.
        await Until(() => host.Queue.Items.Single().State == DownloadState.Failed);
        Assert.StartsWith("This video is an episode of a TikTok drama", host.Queue.Items.Single().ProblemText);
    });

    [Fact]
    public Task LibraryRowsComeFromTheSaveFolder() => _loop.Run(async () =>
    {
        var host = Start();
        await host.Library.RefreshAsync();   // the read the folder change started
        var drama = Directory.CreateDirectory(Path.Combine(host.Library.Folder!, "Married to My Rival")).FullName;
        foreach (var number in new[] { 1, 2, 4 })
            File.WriteAllBytes(Path.Combine(drama, EpisodeNames.Video(number)), new byte[number == 4 ? 1000 : 300_000]);
        File.WriteAllText(Path.Combine(drama, "_daltanex.json"), $$"""{"DramaId":"{{Rival}}","Name":"Married to My Rival","NumVideos":5}""");
        var loose = Directory.CreateDirectory(Path.Combine(host.Library.Folder!, "Holiday")).FullName;
        File.WriteAllBytes(Path.Combine(loose, EpisodeNames.Video(1)), new byte[300_000]);

        await host.Library.RefreshAsync();

        var rows = host.Library.Items.OrderBy(item => item.Title, StringComparer.Ordinal).ToList();
        Assert.Equal(2, rows.Count);
        Assert.Equal(("Holiday", false, 1, 1, "folder:" + loose), (rows[0].Title, rows[0].HasDrama, rows[0].Episodes, rows[0].EpisodesHave, rows[0].DramaId));
        Assert.Equal((Rival, 5, 2, drama), (rows[1].DramaId, rows[1].Episodes, rows[1].EpisodesHave, rows[1].Folder));
        Assert.Equal([3, 4, 5], rows[1].Missing);
    });

    private static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done(); waited += 20)
        {
            if (waited > 15_000) throw new TimeoutException("The state never came.");
            await Task.Delay(20);
        }
    }

    /// <summary>The program's UI thread: one thread running what is posted to it, in order.</summary>
    private sealed class UiLoop : SynchronizationContext, IDisposable
    {
        private readonly BlockingCollection<(SendOrPostCallback Call, object? State)> _posted = [];

        public UiLoop() => new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (call, state) in _posted.GetConsumingEnumerable()) call(state);
        }) { IsBackground = true }.Start();

        public override void Post(SendOrPostCallback d, object? state)
        {
            // Work posted once the test is over is dropped.
            try { _posted.Add((d, state)); } catch (InvalidOperationException) { }
        }

        /// <summary>Runs <paramref name="work"/> on the loop, its awaits coming back to it.</summary>
        public Task Run(Func<Task> work)
        {
            var done = new TaskCompletionSource();
            Post(async _ =>
            {
                try { await work(); done.SetResult(); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            return done.Task;
        }

        public void Dispose() => _posted.CompleteAdding();
    }
}
