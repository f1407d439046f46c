using System.Text.Json;
using System.Text.RegularExpressions;
using DaltaNex.Models;
using DaltaNex.Services;

namespace DaltaNex.App;

/// <summary>
/// The signed-in TikTok page without a browser. Pages and API answers are GETs on
/// <see cref="TikTokUrls.Base"/> through <see cref="Resolver.GetTikTokAsync"/>, which carries the
/// session of <see cref="CookieStore"/>; an anonymous call and a redirect follow go out on
/// <see cref="Http"/>, which carries no cookies. There is no rendered page to reload.
/// </summary>
public sealed partial class HttpTikTokPage : ITikTokPage
{
    /// <summary>No cookies and no automatic redirects: the reply's own Location and Set-Cookie are read.</summary>
    internal static readonly HttpClient Http = new(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private const string Html = "text/html,application/xhtml+xml,*/*;q=0.8";

    public async Task<string> FetchAsync(string url, CancellationToken ct = default)
        => await Resolver.GetTikTokAsync(url, Html, ct: ct) ?? "";

    public async Task<string> DramaApiAsync(string path, IReadOnlyDictionary<string, string> query,
        CancellationToken ct = default, bool anonymous = false)
    {
        ArgumentNullException.ThrowIfNull(query);
        var url = TikTokUrls.Base + path + (query.Count == 0 ? ""
            : "?" + string.Join('&', query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))));
        if (!anonymous) return await Resolver.GetTikTokAsync(url, ct: ct) ?? "";
        using var reply = await Http.GetAsync(url, ct);
        return reply.IsSuccessStatusCode ? await reply.Content.ReadAsStringAsync(ct) : "";
    }

    /// <summary>Follows the redirects a short link answers with, up to the video page they end on.</summary>
    public async Task<(string CanonicalUrl, string? RedirectedFrom)> NavResolveVideoAsync(string url, CancellationToken ct = default)
    {
        var asked = new Uri(url);
        var at = asked;
        for (var hop = 0; hop < 10; hop++)
        {
            using var reply = await Http.GetAsync(at, HttpCompletionOption.ResponseHeadersRead, ct);
            if ((int)reply.StatusCode is < 300 or > 399 || reply.Headers.Location is not { } next) break;
            at = new Uri(at, next);
        }
        return (at.AbsoluteUri, at == asked ? null : url);
    }

    public Task<string?> VideoToDramaIdAsync(string videoId, string fullUrl, CancellationToken ct = default)
        => Resolver.AwemeToDramaIdAsync(videoId, ct);

    /// <summary>The creator page's user, then every post and every drama of theirs, page by page.</summary>
    public async Task<ProfileScan> ScanProfileAsync(string handle, IProgress<string>? log = null, CancellationToken ct = default)
    {
        var page = Rehydration().Match(await FetchAsync($"{TikTokUrls.Base}/@{Uri.EscapeDataString(handle)}", ct));
        if (!page.Success) return ProfileScan.Empty;
        using var doc = JsonDocument.Parse(page.Groups[1].Value);
        if (!doc.RootElement.TryGetProperty("__DEFAULT_SCOPE__", out var scope)
            || !scope.TryGetProperty("webapp.user-detail", out var detail)
            || detail.Deserialize<UserDetail>(Json) is not { StatusCode: 0, UserInfo.User: { } user })
            return ProfileScan.Empty;
        var creator = new TikTokCreator(user.Id, user.UniqueId, user.Nickname, user.AvatarLarger ?? "");

        var videos = new List<TikTokVideo>();
        for (var cursor = "0"; ;)
        {
            var posts = Read<Posts>(await DramaApiAsync("/api/post/item_list/",
                new Dictionary<string, string> { ["uniqueId"] = creator.Handle, ["cursor"] = cursor, ["count"] = "30" }, ct));
            if (posts is not { StatusCode: 0, ItemList: { Count: > 0 } items }) break;
            videos.AddRange(items.Select(i => new TikTokVideo(i.Id, i.Author?.UniqueId ?? creator.Handle,
                i.Author?.Nickname ?? creator.Name, i.Desc, i.Video?.Cover ?? "", i.Video?.Duration ?? 0,
                i.Stats?.PlayCount ?? 0, i.CreateTime)));
            log?.Report($"Read {videos.Count} video(s) of @{creator.Handle}…");
            if (!posts.HasMore || posts.Cursor is not { Length: > 0 } next) break;
            cursor = next;
        }

        var dramas = new List<CartDrama>();
        for (var cursor = "0"; ;)
        {
            var shelf = CatalogService.ParsePage(await DramaApiAsync("/api/drama/author/drama_list/",
                new Dictionary<string, string> { ["authorUID"] = creator.Id, ["cursor"] = cursor, ["count"] = "30" }, ct));
            dramas.AddRange(shelf.Dramas);
            if (!shelf.HasMore || shelf.NextCursor is not { Length: > 0 } next) break;
            cursor = next;
        }
        return new ProfileScan(creator, dramas, videos);
    }

    /// <summary>The signed-in user, or null when the session signs in no one.</summary>
    public async Task<TikTokProfile?> CaptureProfileAsync(CancellationToken ct = default)
    {
        var body = await Resolver.GetTikTokAsync($"{TikTokUrls.Base}/api/user/detail/self/", ct: ct);
        return Read<UserDetail>(body) is { StatusCode: 0, UserInfo.User: { } user }
            ? new TikTokProfile(user.Id, user.UniqueId, user.Nickname, user.AvatarThumb ?? user.AvatarLarger ?? "")
            : null;
    }

    /// <summary>A reply as <typeparamref name="T"/>; default when TikTok sent nothing.</summary>
    private static T? Read<T>(string? body) => string.IsNullOrEmpty(body) ? default : JsonSerializer.Deserialize<T>(body, Json);

    public Task ReloadAsync() => Task.CompletedTask;

    /// <summary>Drops the session: the cookie jar is cleared.</summary>
    public Task SignOutAndShutdownAsync()
    {
        CookieStore.Clear();
        return Task.CompletedTask;
    }

    /// <summary>Nothing is left running once the jar is cleared.</summary>
    public void EndSignOut() { }

    private sealed record UserDetail(int StatusCode, UserInfo? UserInfo);

    private sealed record UserInfo(User? User);

    private sealed record User(string Id, string UniqueId, string Nickname, string? AvatarLarger, string? AvatarThumb);

    private sealed record Posts(int StatusCode, List<Post>? ItemList, string? Cursor, bool HasMore);

    private sealed record Post(string Id, string Desc, long CreateTime, User? Author, PostVideo? Video, PostStats? Stats);

    private sealed record PostVideo(int Duration, string? Cover);

    private sealed record PostStats(long PlayCount);

    [GeneratedRegex(@"<script[^>]+id=""__UNIVERSAL_DATA_FOR_REHYDRATION__""[^>]*>(.*?)</script>", RegexOptions.Singleline)]
    private static partial Regex Rehydration();
}
