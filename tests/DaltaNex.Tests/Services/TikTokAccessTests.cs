/*
 * Tests how TikTok data is read: EpisodeFormats against video pages served on loopback, and
 * CatalogService against catalogue JSON passed through TestPage. ServeVideoPages points
 * TSD_TIKTOK_BASE at a local listener that answers each path with a page for the id in its last
 * segment. Dispose closes the listener and restores the variable. The catalogue tests use no
 * network: TestPage records each query and whether it was anonymous, and ParsePage and
 * ParseFilters run directly on JSON text.
 */
using System.Net;
using System.Text;
using DaltaNex.Services;

namespace DaltaNex.Tests;

/// <summary>
/// TikTok as the program reads it: an episode's video page and the drama catalogue's answers.
/// </summary>
[Collection(EngineHostCollection.Name)]
public sealed class TikTokAccessTests : IDisposable
{
    private const string EpisodeId = "7400000000000000001", RefusedId = "7400000000000000002", DramaId = "7312345678901234567";
    private HttpListener? _site;
    /// <summary>
    /// This is the value before the tests, which Dispose puts back; if the variable was unset,
    /// setting it to null removes it.
    /// </summary>
    private readonly string? _base = Environment.GetEnvironmentVariable("TSD_TIKTOK_BASE");

    public void Dispose()
    {
        _site?.Close();
        Environment.SetEnvironmentVariable("TSD_TIKTOK_BASE", _base);
    }

    /// <summary>A video page as TikTok writes it: a 1080p HEVC stream without sound, a 720p H.264
    /// one, a 1080p H.264 one on plain http, an H.266 one, and subtitles (English on https).</summary>
    private static string VideoPage(string id) => $$$"""
        <html><body><script id="__UNIVERSAL_DATA_FOR_REHYDRATION__" type="application/json">
        {"__DEFAULT_SCOPE__":{"webapp.video-detail":{"statusCode":0,"itemInfo":{"itemStruct":{"id":"{{{id}}}","dramaID":"{{{DramaId}}}",
         "video":{"bitrateInfo":[
          {"Bitrate":1500000,"CodecType":"h265_hvc1","PlayAddr":{"UrlKey":"v0_bytevc1_1080p_1500000","DataSize":25000000,
            "UrlList":["https://v16.example/video/media-video-hvc1/"]}},
          {"Bitrate":900000,"CodecType":"h264","PlayAddr":{"UrlKey":"v0_h264_720p_900000","DataSize":12000000,"UrlList":["https://v16.example/720.mp4"]}},
          {"Bitrate":2000000,"CodecType":"h264","PlayAddr":{"UrlKey":"v0_h264_1080p_2000000","UrlList":["http://v16.example/1080.mp4"]}},
          {"Bitrate":1000000,"CodecType":"h266","PlayAddr":{"UrlKey":"v0_bytevc2_1080p_1000000","UrlList":["https://v16.example/266.mp4"]}}],
         "subtitleInfos":[{"Url":"https://v16.example/en.vtt","LanguageCodeName":"eng-US","Format":"webvtt"},
          {"Url":"http://v16.example/fr.vtt","LanguageCodeName":"fra-FR","Format":"webvtt"}]} } } } } }
        </script></body></html>
        """;

    /// <summary>
    /// A nonzero statusCode with no item, which ReadPageAsync should report as Refused.
    /// </summary>
    private const string RefusedPage = """
        <script id="__UNIVERSAL_DATA_FOR_REHYDRATION__" type="application/json">{"__DEFAULT_SCOPE__":{"webapp.video-detail":{"statusCode":100004}}}</script>
        """;

    /// <summary>Serves video pages on loopback, as TikTokUrls.Base.</summary>
    private void ServeVideoPages()
    {
        _site = Loopback.Serve(context =>
        {
            var id = context.Request.Url!.AbsolutePath.Split('/')[^1];
            // One cookie is for the TikTok domain and one is for another domain, and only the
            // first is expected in PageCookies.
            context.Response.Headers.Add("Set-Cookie", "tt_chain_token=chain1; Domain=.tiktok.com; Path=/");
            context.Response.Headers.Add("Set-Cookie", "other=x; Domain=example.com; Path=/");
            return Encoding.UTF8.GetBytes(id == RefusedId ? RefusedPage : VideoPage(id));
        }, out var site);
        // Setting the variable makes TikTokUrls.Base the local site, as the PageUrl assert
        // confirms.
        Environment.SetEnvironmentVariable("TSD_TIKTOK_BASE", site);
    }

    [Fact]
    public async Task AVideoPageGivesItsRenditionsSubtitlesAndCookies()
    {
        ServeVideoPages();

        var offer = await EpisodeFormats.ReadAsync(EpisodeId);
        var refused = await EpisodeFormats.ReadPageAsync(RefusedId);

        Assert.NotNull(offer);
        Assert.Equal(DramaId, offer.DramaId);
        Assert.Equal(TikTokUrls.Base + "/@_/video/" + EpisodeId, offer.PageUrl);
        Assert.Equal(new Dictionary<string, string> { ["tt_chain_token"] = "chain1" }, offer.PageCookies);
        // The H.266 stream is left out; the plain-http one lists no address and is never picked.
        Assert.Equal(3, offer.Renditions.Count);
        // Asking for 1080p HEVC gets the 1080p HEVC stream. Asking for 1080p H.264 gets 720p,
        // because the 1080p H.264 stream can't be picked. Asking for 540p, which is below every
        // stream, still gets 720p.
        Assert.Equal((1080, true), Pick(EpisodeFormats.ForDownload(offer.Renditions, "1080p", "hevc")));
        Assert.Equal((720, false), Pick(EpisodeFormats.ForDownload(offer.Renditions, "1080p", "h264")));
        Assert.Equal((720, false), Pick(EpisodeFormats.ForDownload(offer.Renditions, "540p", "h264")));
        // The player and the direct download want sound: the silent 1080p is not swapped for a lower file.
        Assert.Equal((720, false), Pick(EpisodeFormats.ForPlayer(offer.Renditions)));
        // This returns null rather than the 720p H.264 stream.
        Assert.Null(EpisodeFormats.ForDirectDownload(offer.Renditions, "1080p", "hevc"));
        // Both languages are listed, but only the English https track becomes a SubtitleTrack,
        // with its format given as vtt.
        Assert.Equal(["eng-US", "fra-FR"], offer.SubtitleLanguages);
        Assert.Equal([new EpisodeFormats.SubtitleTrack("eng-US", "https://v16.example/en.vtt", "vtt")], offer.SubtitleTracks);
        // A refusal comes back as a PageRead with a null first field and the Refused reason, not
        // as an exception.
        Assert.Equal(new EpisodeFormats.PageRead(null, EpisodeFormats.Refused), refused);
    }

    /// <summary>
    /// Reduces a rendition to its height and HEVC flag so the asserts can compare tuples; null
    /// stays null.
    /// </summary>
    private static (int, bool)? Pick(EpisodeFormats.Rendition? r) => r is null ? null : (r.Resolution, r.Hevc);

    /// <summary>
    /// The name is padded with spaces, numVideos is given as text, four cover sizes are offered,
    /// the first id appears twice, and the last drama's name is blank.
    /// </summary>
    private const string Dramas = """
        {"statusCode":0,"cursor":20,"hasMore":true,"dramaList":[
         {"dramaID":"7312345678901234567","dramaName":" Cold CEO ","numVideos":"60","themes":[{"tagKey":"tag_x","tagID":"101"}],
          "zoomCover":{"240":"https://c.example/a.jpeg","480":"https://c.example/b.jpeg?x=1","720":"https://c.example/c.webp","960":"https://c.example/d.jpg"}},
         {"dramaID":"7312345678901234567","dramaName":"Repeat"},
         {"dramaID":"7312345678901234999","dramaName":"  "}]}
        """;

    [Fact]
    public async Task AFilteredPageIsAskedWithItsFiltersAndReadsItsDramas()
    {
        // The signed-in page refuses; the anonymous one answers.
        var page = new TestPage((_, anonymous) => anonymous ? Dramas : """{"statusCode":10101}""");
        var catalog = new CatalogService(page);

        var result = await catalog.GetPageAsync(new CatalogQuery(CatalogShelf.All, "auto", ["101", "0"], 2), null);

        // The signed-in call comes first, and only after its refusal does the service ask
        // anonymously.
        Assert.Equal([false, true], page.Asked.Select(a => a.Anonymous));
        Assert.Equal("101,0", page.Asked[1].Query["tagIDList"]);
        Assert.Equal("2", page.Asked[1].Query["categoryDateType"]);
        Assert.Equal("10", page.Asked[1].Query["themeType"]);
        // The repeated id and the blank name are dropped, and the remaining name is trimmed.
        var drama = Assert.Single(result.Dramas);
        // The 960 cover becomes CoverUrl and the 480 one becomes ThumbUrl, with its query string
        // kept.
        Assert.Equal(("Cold CEO", 60, "https://c.example/d.jpg", "https://c.example/b.jpeg?x=1"),
            (drama.Name, drama.NumVideos, drama.CoverUrl, drama.ThumbUrl));
        Assert.Equal(("20", true), (result.NextCursor, result.HasMore));
    }

    [Fact]
    public void EmptyListsAndRefusalsAreToldApart()
    {
        // An empty list with statusCode 0 is a final page: HasMore is false even though the JSON
        // says true.
        var empty = CatalogService.ParsePage("""{"statusCode":0,"dramaList":[],"cursor":"0","hasMore":true}""");
        Assert.Equal((0, false), (empty.Dramas.Count, empty.HasMore));
        // Without mustHaveDramas a refusal gives an empty page; with it, the same JSON throws.
        Assert.Empty(CatalogService.ParsePage("""{"statusCode":10101}""").Dramas);
        Assert.Throws<CatalogService.CatalogException>(() => CatalogService.ParsePage("""{"statusCode":10101}""", mustHaveDramas: true));
        // The snake_case status_code, given here as text, is read too, and its value appears in
        // the message.
        Assert.Contains("code 10204", Assert.Throws<CatalogService.CatalogException>(() => CatalogService.ParsePage("""{"status_code":"10204"}""")).Message);
        Assert.Throws<CatalogService.CatalogException>(() => CatalogService.ParseFilters("""{"statusCode":10101,"dramaCategoryLists":[]}"""));
    }

    [Fact]
    public void FiltersAreReadIntoTitledGroups()
    {
        var groups = CatalogService.ParseFilters("""
            {"statusCode":0,"categoryLists":[
             {"dramaCategories":[{"name":"All genres","categoryFilterType":1},{"name":"Romance","categoryFilterType":2,"categoryID":"101"},
                                 {"name":"No id","categoryFilterType":2}]},
             {"dramaCategories":[{"name":"All","categoryFilterType":1}]},
             {"dramaCategories":[{"name":"Any time","categoryFilterType":1},{"name":"Last 7 days","categoryFilterType":3},
                                 {"name":"Last 30 days","categoryFilterType":3}]}]}
            """);

        // The list with only an All option and the genre without a categoryID are dropped.
        Assert.Equal([("Genres", false, 2), ("Released", true, 3)], groups.Select(g => (g.Title, g.IsRelease, g.Options.Count)));
        Assert.Equal("101", groups[0].Options[1].Id);
        // Date options are numbered in order from 0, counting the All option.
        Assert.Equal([0, 1, 2], groups[1].Options.Select(o => o.DateType));
    }
}
