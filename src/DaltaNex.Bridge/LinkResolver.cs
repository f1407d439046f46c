using System.Text.Json;
using System.Text.RegularExpressions;
using DaltaNex.Models;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>
/// What one pasted line points at, asked of the signed-in page: a bare id is a drama when TikTok
/// knows it as one and a video otherwise; a video or share link gives its drama when the video is
/// an episode, else the video itself; a creator's link gives the creator's scan and dramas. Links
/// to other sites are counted, not followed.
/// </summary>
public sealed partial class LinkResolver
{
    private readonly ITikTokPage _page;

    public LinkResolver(ITikTokPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        _page = page;
    }

    /// <summary>What a line held. <paramref name="Failed"/> counts the ids and links that led nowhere.</summary>
    public sealed record ExpandResult(
        IReadOnlyList<CartDrama> Dramas,
        IReadOnlyList<TikTokVideo> Videos,
        IReadOnlyList<ProfileScan> Profiles,
        int NotTikTok,
        string? NotTikTokHost,
        int Failed);

    /// <summary>Everything <paramref name="line"/> names. A page call that fails throws.</summary>
    public async Task<ExpandResult> ExpandAsync(string line, IProgress<string>? log, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(line);
        var dramas = new List<CartDrama>();
        var videos = new List<TikTokVideo>();
        var profiles = new List<ProfileScan>();
        var notTikTok = 0;
        var failed = 0;
        string? otherHost = null;
        var text = line.Trim();
        if (DownloadJob.IsValidId(text))
        {
            if (await DramaAsync(text, ct) is { } drama) dramas.Add(drama);
            else if (!await AddVideoAsync(text, $"{TikTokUrls.Base}/@_/video/{text}", dramas, videos, ct)) failed++;
            return new(dramas, videos, profiles, 0, null, failed);
        }

        var links = Link().Matches(text);
        if (links.Count == 0) failed++;
        foreach (Match link in links)
        {
            var address = link.Value.TrimEnd('.', ',', ';', ')', '!', '?', '"', '\'');
            if (!address.Contains("://", StringComparison.Ordinal)) address = "https://" + address;
            if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)) { failed++; continue; }
            if (!TikTokUrls.IsTikTok(uri))
            {
                notTikTok++;
                otherHost ??= uri.Host;
                continue;
            }
            var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts is [{ Length: > 1 } handle] && handle[0] == '@')
            {
                log?.Report($"Reading {handle}…");
                var scan = await _page.ScanProfileAsync(handle[1..], log, ct);
                if (scan.Creator is null) { failed++; continue; }
                profiles.Add(scan);
                dramas.AddRange(scan.Dramas);
                continue;
            }
            // A short link is followed to the video it stands for.
            var canonical = VideoId().IsMatch(uri.AbsolutePath) ? uri.AbsoluteUri
                : (await _page.NavResolveVideoAsync(uri.AbsoluteUri, ct)).CanonicalUrl;
            var id = VideoId().Match(canonical);
            if (!id.Success || !await AddVideoAsync(id.Groups[1].Value, canonical, dramas, videos, ct)) failed++;
        }
        return new(dramas, videos, profiles, notTikTok, otherHost, failed);
    }

    /// <summary>The drama TikTok's detail answer knows by <paramref name="id"/>; null when it knows none.</summary>
    private async Task<CartDrama?> DramaAsync(string id, CancellationToken ct)
    {
        var body = await _page.DramaApiAsync("/api/drama/detail/", new Dictionary<string, string> { ["dramaID"] = id }, ct);
        if (string.IsNullOrWhiteSpace(body)) return null;
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || Number(root, "statusCode") != 0
            || !root.TryGetProperty("dramaInfo", out var info) || info.ValueKind != JsonValueKind.Object)
            return null;
        // A detail answer holding only the author still names a drama; the catalogue fills its card.
        return CatalogService.ParseDrama(info) ?? new CartDrama { DramaId = id };
    }

    /// <summary>Adds the drama the video is an episode of, or else the video; false when the page knows neither.</summary>
    private async Task<bool> AddVideoAsync(string videoId, string url, List<CartDrama> dramas, List<TikTokVideo> videos,
        CancellationToken ct)
    {
        if (await _page.VideoToDramaIdAsync(videoId, url, ct) is { } dramaId && DownloadJob.IsValidId(dramaId))
        {
            dramas.Add(await DramaAsync(dramaId, ct) ?? new CartDrama { DramaId = dramaId });
            return true;
        }
        var video = VideoOf(await _page.FetchAsync(url, ct), videoId);
        if (video is not null) videos.Add(video);
        return video is not null;
    }

    /// <summary>The video in a video page's rehydration data; null when the page holds none.</summary>
    private static TikTokVideo? VideoOf(string html, string videoId)
    {
        var data = Rehydration().Match(html);
        if (!data.Success) return null;
        using var doc = JsonDocument.Parse(data.Groups[1].Value);
        if (!doc.RootElement.TryGetProperty("__DEFAULT_SCOPE__", out var scope)
            || !scope.TryGetProperty("webapp.video-detail", out var detail) || Number(detail, "statusCode") != 0
            || !detail.TryGetProperty("itemInfo", out var info) || !info.TryGetProperty("itemStruct", out var item)
            || item.ValueKind != JsonValueKind.Object)
            return null;
        var author = item.TryGetProperty("author", out var a) ? a : default;
        var handle = author.ValueKind == JsonValueKind.Object ? Text(author, "uniqueId") : "";
        var name = author.ValueKind == JsonValueKind.Object ? Text(author, "nickname") : "";
        var video = item.TryGetProperty("video", out var v) && v.ValueKind == JsonValueKind.Object ? v : default;
        var stats = item.TryGetProperty("stats", out var s) && s.ValueKind == JsonValueKind.Object ? s : default;
        var id = Text(item, "id");
        return new TikTokVideo(id.Length > 0 ? id : videoId, handle, name.Length > 0 ? name : handle, Text(item, "desc"),
            video.ValueKind == JsonValueKind.Object ? Text(video, "cover") : "",
            video.ValueKind == JsonValueKind.Object ? (int)Number(video, "duration") : 0,
            stats.ValueKind == JsonValueKind.Object ? Number(stats, "playCount") : 0,
            Number(item, "createTime"));
    }

    // Strings, or numbers as their raw text; anything else reads as "".
    private static string Text(JsonElement o, string name)
        => !o.TryGetProperty(name, out var v) ? ""
            : v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
            : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "";

    // Numbers, or numeric strings; anything else reads as 0.
    private static long Number(JsonElement o, string name)
        => long.TryParse(Text(o, name), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;

    [GeneratedRegex(@"https?://\S+|\b(?:[\w-]+\.)+[a-z]{2,}/\S*", RegexOptions.IgnoreCase)]
    private static partial Regex Link();

    [GeneratedRegex(@"/video/(\d{6,25})(?:[/?#]|$)")]
    private static partial Regex VideoId();

    [GeneratedRegex(@"<script[^>]+id=""__UNIVERSAL_DATA_FOR_REHYDRATION__""[^>]*>(.*?)</script>", RegexOptions.Singleline)]
    private static partial Regex Rehydration();
}
