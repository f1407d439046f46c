using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using DaltaNex.Bridge;
using DaltaNex.Models;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Discover;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Settings;
using DaltaNex.Services;

namespace DaltaNex.Tests;

/// <summary>These tests change process-wide things (the TikTok base, the saved session), so they run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EngineHostCollection
{
    public const string Name = "Engine host";

    /// <summary>The program's data folder (settings, cookies, licence) is a temp folder for the whole run.</summary>
    [ModuleInitializer]
    internal static void KeepDataAside()
    {
        if (!(Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? "").StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("daltanex-data-").FullName);
    }
}

/// <summary>
/// The engine host as the start builds it, on a UI thread of its own, with TikTok's side answered
/// from the test's data: drama API calls through the page, video pages and episode lists over
/// loopback as <see cref="TikTokUrls.Base"/>.
/// </summary>
[Collection(EngineHostCollection.Name)]
public sealed class BridgeTests : IDisposable
{
    private const string Bride = "7423118450023410000", Rival = "7423118450031329000", Clip = "7500000000000000001";
    private readonly string _dir = Directory.CreateTempSubdirectory("daltanex-bridge-").FullName;
    private readonly string? _base = Environment.GetEnvironmentVariable("TSD_TIKTOK_BASE");
    private readonly HttpListener _site = new();
    private readonly UiLoop _loop = new();
    private readonly TestPage _page = new();

    public BridgeTests() => Serve();

    public void Dispose()
    {
        _site.Close();
        _loop.Dispose();
        Environment.SetEnvironmentVariable("TSD_TIKTOK_BASE", _base);
        CookieStore.Clear();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>The host, built on the UI thread with the test's page, saving into the test's folder.</summary>
    private EngineHost Start(out SynchronizationContextUiThread ui)
    {
        ui = SynchronizationContextUiThread.ForCurrentThread();
        var store = AppSettingsStore.Load(Path.Combine(_dir, "app.json"));
        var host = EngineHost.Start(ui, store, _page);
        var save = Directory.CreateDirectory(Path.Combine(_dir, "videos")).FullName;
        host.Options.Update(options => options with { SaveFolder = save });
        return host;
    }

    [Fact]
    public Task ABrowsePageWithAFilterAsksForItAndShowsWhatMatches() => _loop.Run(async () =>
    {
        var host = Start(out _);
        var browse = new BrowseViewModel(host.Catalog, AppSettingsStore.CreateInMemory());
        await browse.ActivateAsync();
        await Until(() => browse.Rows.Count == 2);

        var genres = browse.Rows.Single(row => row.Name == "Genres");
        var released = browse.Rows.Single(row => row.Name == "Released");
        browse.Pick(genres.Type, genres.Options.Single(option => option.Label == "Romance").Id);
        browse.Pick(released.Type, released.Options.Single(option => option.Label == "Last 30 days").Id);
        await browse.Feed.EnsureLoadedAsync();

        var asked = _page.Shelves[^1];
        Assert.Equal(("10", "101", "2"), (asked["themeType"], asked["tagIDList"], asked["categoryDateType"]));
        Assert.Equal(["The CEO's Secret Bride"], browse.Feed.Cards.Select(card => card.Title));
    });

    [Fact]
    public Task ADramaAddedWithoutTheLicenceServerIsRefusedOfflineAndNothingQueues() => _loop.Run(async () =>
    {
        var host = Start(out var ui);
        host.StartLicence(ui);

        var result = await host.Queue.AddAsync([new DownloadRequest(new DramaCard { Id = Bride, Title = "The CEO's Secret Bride" })]);

        var refusal = Assert.Single(result.Refused);
        Assert.Equal((Bride, "offline"), (refusal.DramaId, refusal.Reason));
        Assert.Empty(result.Added);
        Assert.Empty(host.Queue.Items);
    });

    [Fact]
    public Task ASingleVideoAddedWhileSignedInIsARowThatFollowsItsJob() => _loop.Run(async () =>
    {
        CookieStore.Save([new CookieStore.NetscapeCookie(".tiktok.com", "/", true, true, 0, "sessionid", "s1")]);
        File.SetLastWriteTimeUtc(CookieStore.StorePath, DateTime.UtcNow.AddMinutes(1));
        var host = Start(out _);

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
        var host = Start(out _);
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

    /// <summary>TikTok's web side on loopback: episode lists, and video pages of drama episodes.</summary>
    private void Serve()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        _site.Prefixes.Add($"http://127.0.0.1:{port}/");
        _site.Start();
        Environment.SetEnvironmentVariable("TSD_TIKTOK_BASE", $"http://127.0.0.1:{port}");
        _ = Task.Run(async () =>
        {
            while (_site.IsListening)
            {
                HttpListenerContext context;
                try { context = await _site.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                var body = context.Request.Url!.AbsolutePath.StartsWith("/api/drama/episode_list/", StringComparison.Ordinal)
                    ? $$"""{"statusCode":0,"dramaInfo":{"dramaID":"{{Bride}}","dramaName":"The CEO's Secret Bride","numVideos":2},"episodeList":[{"itemID":"7423118450023410001","episodeNumber":1,"desc":"1"},{"itemID":"7423118450023410002","episodeNumber":2,"desc":"2"}],"cursor":"2","hasMore":false}"""
                    : """<html><script id="__UNIVERSAL_DATA_FOR_REHYDRATION__" type="application/json">{"__DEFAULT_SCOPE__":{"webapp.video-detail":{"statusCode":0,"itemInfo":{"itemStruct":{"id":""" + $"\"{Clip}\",\"dramaID\":\"{Bride}\"" + ""","video":{"bitrateInfo":[{"Bitrate":900000,"CodecType":"h264","PlayAddr":{"UrlKey":"v0_h264_720p_900000","UrlList":["https://v16.example/720.mp4"]}}]}}}}}}</script></html>""";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    /// <summary>The drama API from the test's catalogue: two genres, two release periods, three dramas.</summary>
    private sealed class TestPage : ITikTokPage
    {
        private static readonly (string Id, string Name, string Tag, int Age)[] Catalogue =
            [(Bride, "The CEO's Secret Bride", "101", 2), (Rival, "Married to My Rival", "102", 5), ("7423118450039248000", "Moonlit Alpha", "101", 40)];

        public List<IReadOnlyDictionary<string, string>> Shelves { get; } = [];

        public Task<string> DramaApiAsync(string path, IReadOnlyDictionary<string, string> query, CancellationToken ct = default, bool anonymous = false)
        {
            if (path == "/api/drama/filter/category_list/")
                return Task.FromResult("""
                    {"statusCode":0,"dramaCategoryLists":[
                     {"dramaCategories":[{"name":"All genres","categoryFilterType":1},{"name":"Romance","categoryFilterType":2,"categoryID":"101"},{"name":"Revenge","categoryFilterType":2,"categoryID":"102"}]},
                     {"dramaCategories":[{"name":"All","categoryFilterType":1},{"name":"Last 7 days","categoryFilterType":3},{"name":"Last 30 days","categoryFilterType":3}]}]}
                    """);
            Shelves.Add(query);
            var tag = query.GetValueOrDefault("tagIDList", "0");
            var days = query.GetValueOrDefault("categoryDateType") switch { "1" => 7, "2" => 30, _ => int.MaxValue };
            var shown = Catalogue.Where(drama => (tag == "0" || drama.Tag == tag) && drama.Age <= days)
                .Select(drama => $$"""{"dramaID":"{{drama.Id}}","dramaName":"{{drama.Name}}","numVideos":2}""");
            return Task.FromResult($$"""{"statusCode":0,"cursor":"","hasMore":false,"dramaList":[{{string.Join(",", shown)}}]}""");
        }

        public Task<string> FetchAsync(string url, CancellationToken ct = default) => Task.FromResult("");
        public Task<(string CanonicalUrl, string? RedirectedFrom)> NavResolveVideoAsync(string url, CancellationToken ct = default) => Task.FromResult<(string, string?)>((url, null));
        public Task<string?> VideoToDramaIdAsync(string videoId, string fullUrl, CancellationToken ct = default) => Task.FromResult<string?>(null);
        public Task<ProfileScan> ScanProfileAsync(string handle, IProgress<string>? log = null, CancellationToken ct = default) => Task.FromResult(ProfileScan.Empty);
        public Task<TikTokProfile?> CaptureProfileAsync(CancellationToken ct = default) => Task.FromResult<TikTokProfile?>(null);
        public Task ReloadAsync() => Task.CompletedTask;
        public Task SignOutAndShutdownAsync() => Task.CompletedTask;
        public void EndSignOut() { }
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
